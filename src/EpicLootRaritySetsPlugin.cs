/*
 * Reads player input for set abilities and pet commands, and keeps one shared pet command mode
 * (free, follow or attack) that is applied to every summoned pet. PetCommandController.Update,
 * given the local player, turns Ctrl plus a mouse button into a mode and a forced target. It
 * stamps the frame as consumed, so SetAbilityInput reports no attack, secondary attack or shortcut
 * press for the rest of that frame. ApplyToPet then pushes the mode onto each pet's AI, partly
 * through reflection on private AI members. ZNetSceneSafety prunes stale entries from the network
 * scene's instance table and sends destruction through the network scene when an object has a live
 * network view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Lorvirix.EpicLootRaritySets;

/// <summary>
/// Press checks here return false on any frame where a pet command has already used the input, so
/// one click cannot both command pets and fire an ability. The held checks (IsBlockHeld,
/// IsShortcutHeld) skip that test and stay true while the key is down.
/// </summary>
internal static class SetAbilityInput
{
    internal static bool IsSecondaryAttackDown()
    {
        if (PetCommandController.IsInputConsumedThisFrame())
        {
            return false;
        }

        // Any of several input names counts as a press. If ZInput throws for a name, the wrapper
        // reads it as not pressed. The raw middle mouse button is also accepted.
        return GetButtonDown("AltAttack")
            || GetButtonDown("SecondaryAttack")
            || GetButtonDown("SpecialAttack")
            || GetButtonDown("AttackSecondary")
            || Input.GetMouseButtonDown(2);
    }

    internal static bool IsAttackDown()
    {
        if (PetCommandController.IsInputConsumedThisFrame())
        {
            return false;
        }

        return GetButtonDown("Attack")
            || GetButtonDown("JoyAttack")
            || Input.GetMouseButtonDown(0);
    }

    internal static bool IsBlockHeld()
    {
        return GetButton("Block")
            || GetButton("JoyBlock")
            || Input.GetMouseButton(1);
    }

    /// <summary>
    /// Tries the shortcut's own IsDown first. The fallback accepts the main key going down this
    /// frame while every listed modifier is held, and it never checks for extra keys. For example,
    /// with Ctrl+G bound, pressing G while holding Ctrl and Shift still passes the fallback.
    /// </summary>
    internal static bool IsShortcutDown(ConfigEntry<KeyboardShortcut> shortcutEntry)
    {
        if (PetCommandController.IsInputConsumedThisFrame())
        {
            return false;
        }

        if (shortcutEntry == null)
        {
            return false;
        }

        KeyboardShortcut shortcut = shortcutEntry.Value;

        if (shortcut.IsDown())
        {
            return true;
        }

        KeyCode mainKey = shortcut.MainKey;

        // With no main key bound, nothing can count as a press, even when modifiers are listed.
        if (mainKey == KeyCode.None || !Input.GetKeyDown(mainKey))
        {
            return false;
        }

        // An empty modifier list skips this loop, so the main key alone is enough.
        foreach (KeyCode modifier in shortcut.Modifiers)
        {
            if (!Input.GetKey(modifier))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Same test as the fallback in IsShortcutDown, but it uses GetKey, so it stays true on every
    /// frame the combination is held. It ignores the consumed-frame flag, so holding still
    /// registers on a frame where a pet command fired.
    /// </summary>
    internal static bool IsShortcutHeld(ConfigEntry<KeyboardShortcut> shortcutEntry)
    {
        if (shortcutEntry == null)
        {
            return false;
        }

        KeyboardShortcut shortcut = shortcutEntry.Value;
        KeyCode mainKey = shortcut.MainKey;

        if (mainKey == KeyCode.None || !Input.GetKey(mainKey))
        {
            return false;
        }

        foreach (KeyCode modifier in shortcut.Modifiers)
        {
            if (!Input.GetKey(modifier))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Any exception from ZInput becomes "not pressed", so a missing or unusable input name cannot
    /// break the checks that chain these calls.
    /// </summary>
    private static bool GetButtonDown(string name)
    {
        try
        {
            return ZInput.GetButtonDown(name);
        }
        catch
        {
            return false;
        }
    }

    private static bool GetButton(string name)
    {
        try
        {
            return ZInput.GetButton(name);
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>
/// The mode and forced target are static, so one command governs the pets of all four ability
/// controllers at once. The mode stays until a new command arrives or the forced target stops being
/// valid.
/// </summary>
internal static class PetCommandController
{
    internal enum CommandMode
    {
        Default,
        ForceFollow,
        ForceAttack,
    }

    /// <summary>
    /// DirectAimRange is the length of the aim ray. The two assist values bound a cylinder around
    /// the aim line: up to 120 units ahead and up to 2.25 units off-axis.
    /// </summary>
    private const float DirectAimRange = 10000f;
    private const float AimAssistRange = 120f;
    private const float AimAssistRadius = 2.25f;

    private static readonly FieldInfo BaseAITargetCreatureField = AccessTools.Field(typeof(BaseAI), "m_targetCreature");
    private static readonly FieldInfo BaseAITargetStaticField = AccessTools.Field(typeof(BaseAI), "m_targetStatic");
    private static readonly FieldInfo BaseAIAlertedField = AccessTools.Field(typeof(BaseAI), "m_alerted");
    private static readonly MethodInfo BaseAISetTargetMethod = AccessTools.Method(typeof(BaseAI), "SetTarget", new[] { typeof(Character) });
    private static readonly MethodInfo MonsterAISetTargetMethod = AccessTools.Method(typeof(MonsterAI), "SetTarget", new[] { typeof(Character) });
    /// <summary>
    /// Starts at -1 so it cannot match Time.frameCount before any command has been issued.
    /// </summary>
    private static int _inputConsumedFrame = -1;
    private static CommandMode _mode;
    private static Character _forcedTarget;

    internal static bool HasActiveOverride => _mode != CommandMode.Default;

    internal static CommandMode CurrentMode => _mode;

    internal static bool HasActivePets => GetActivePetCount() > 0;

    internal static bool IsInputConsumedThisFrame()
    {
        return _inputConsumedFrame == Time.frameCount;
    }

    /// <summary>
    /// The invalid-target check runs before the input gate. A killed or tamed target therefore
    /// drops attack mode to follow even while a menu is open or Ctrl is up.
    /// </summary>
    internal static void Update(Player player, float dt)
    {
        if (player == null || player != Player.m_localPlayer)
        {
            return;
        }

        if (_mode == CommandMode.ForceAttack && !IsValidManualTarget(player, _forcedTarget))
        {
            _forcedTarget = null;
            _mode = CommandMode.ForceFollow;
            ShowMessage(player, "Mascotas: objetivo eliminado, seguidme.");
        }

        if (!CanReadInput(player) || !IsControlHeld())
        {
            return;
        }

        // Input is marked consumed before the command runs, so ability input ignores the click
        // even when the command fails for lack of pets or a target. The else-if chain allows at
        // most one command per frame.
        if (Input.GetKeyDown(KeyCode.Mouse4))
        {
            MarkInputConsumed();
            TryCommandAttack(player);
        }
        else if (Input.GetKeyDown(KeyCode.Mouse3))
        {
            MarkInputConsumed();
            CommandFollow(player);
        }
        else if (IsSecondaryAttackDownRaw())
        {
            MarkInputConsumed();
            CommandDefault(player);
        }
    }

    /// <summary>
    /// Returns true when the override took control of this pet. It returns false in free mode, for
    /// a missing or dead pet, or with no owner, leaving the caller's own AI handling in charge. A
    /// null predicate accepts any valid manual target.
    /// </summary>
    internal static bool ApplyToPet(Player owner, GameObject pet, Func<Character, bool> isValidTargetForPet)
    {
        if (owner == null || !TryGetLivingPetCharacter(pet, out _))
        {
            return false;
        }

        if (_mode == CommandMode.ForceFollow)
        {
            ForceFollow(owner, pet);
            return true;
        }

        if (_mode == CommandMode.ForceAttack)
        {
            if (IsValidManualTarget(owner, _forcedTarget)
                && (isValidTargetForPet == null || isValidTargetForPet(_forcedTarget)))
            {
                ForceAttack(pet, _forcedTarget);
                return true;
            }

            // A target rejected by this pet's predicate clears the global attack order, so every
            // pet switches to following, not only this one.
            _forcedTarget = null;
            _mode = CommandMode.ForceFollow;
            ForceFollow(owner, pet);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Clears following and any AI target and sets the AI unalerted, so the pet returns to its own
    /// behaviour with no leftover aggro from a forced command.
    /// </summary>
    internal static void ReleasePetFollow(GameObject pet)
    {
        if (pet == null)
        {
            return;
        }

        SetFollowTarget(pet, null);

        BaseAI baseAI = pet.GetComponent<BaseAI>() ?? pet.GetComponentInChildren<BaseAI>();
        ClearAITarget(baseAI);
    }

    /// <summary>
    /// True only while attack mode holds a valid target, and only for the pairing of a commanded
    /// pet with that exact target, in either argument order.
    /// </summary>
    internal static bool ShouldCommandedPetsTreatAsEnemy(Character first, Character second)
    {
        Player player = Player.m_localPlayer;
        if (player == null || _mode != CommandMode.ForceAttack || !IsValidManualTarget(player, _forcedTarget))
        {
            return false;
        }

        return IsCommandedPet(first) && second == _forcedTarget
            || IsCommandedPet(second) && first == _forcedTarget;
    }

    /// <summary>
    /// Only the first argument is checked as a pet, so argument order matters. In follow mode a pet
    /// ignores anything the player could order it to attack.
    /// </summary>
    internal static bool ShouldPassivePetIgnoreEnemy(Character first, Character second)
    {
        Player player = Player.m_localPlayer;
        return player != null
            && _mode == CommandMode.ForceFollow
            && IsCommandedPet(first)
            && IsValidManualTarget(player, second);
    }

    /// <summary>
    /// In follow mode every damage type from a commanded pet is scaled by zero, so following pets
    /// cannot hurt anything. Other modes leave the hit unchanged.
    /// </summary>
    internal static void ModifyCommandedPetOutgoingDamage(HitData hit)
    {
        if (_mode != CommandMode.ForceFollow || hit == null)
        {
            return;
        }

        Character attacker = GetAttacker(hit);

        if (IsCommandedPet(attacker))
        {
            hit.m_damage.Modify(0f);
        }
    }

    /// <summary>
    /// State changes only on success. With no pets or no aimed enemy, the previous mode and target
    /// stay in place.
    /// </summary>
    private static void TryCommandAttack(Player player)
    {
        if (GetActivePetCount() <= 0)
        {
            ShowMessage(player, "Mascotas: no hay mascotas activas.");
            return;
        }

        if (!TryFindAimedEnemy(player, out Character target))
        {
            ShowMessage(player, "Mascotas: no hay enemigo apuntado.");
            return;
        }

        _forcedTarget = target;
        _mode = CommandMode.ForceAttack;
        ShowMessage(player, "Mascotas: atacad " + GetTargetName(target) + ".");
    }

    private static void CommandFollow(Player player)
    {
        if (GetActivePetCount() <= 0)
        {
            ShowMessage(player, "Mascotas: no hay mascotas activas.");
            return;
        }

        _forcedTarget = null;
        _mode = CommandMode.ForceFollow;
        ShowMessage(player, "Mascotas: seguidme.");
    }

    /// <summary>
    /// Free mode makes ApplyToPet do nothing, so each controller's pets are released explicitly.
    /// Otherwise they would keep the follow target last set by a forced command.
    /// </summary>
    private static void CommandDefault(Player player)
    {
        if (GetActivePetCount() <= 0)
        {
            ShowMessage(player, "Mascotas: no hay mascotas activas.");
            return;
        }

        _forcedTarget = null;
        _mode = CommandMode.Default;
        HraesvelgrAbilityController.ReleasePetFollow(player);
        MoonveinAbilityController.ReleasePetFollow(player);
        HelveigAbilityController.ReleasePetFollow(player);
        SeidrAbilityController.ReleasePetFollow(player);
        ShowMessage(player, "Mascotas: modo libre.");
    }

    private static int GetActivePetCount()
    {
        return HraesvelgrAbilityController.GetActivePetCount()
            + MoonveinAbilityController.GetActivePetCount()
            + HelveigAbilityController.GetActivePetCount()
            + SeidrAbilityController.GetActivePetCount();
    }

    /// <summary>
    /// Follow sets the owner as the follow target and wipes the AI target, so the pet stops
    /// fighting and walks back.
    /// </summary>
    private static void ForceFollow(Player owner, GameObject pet)
    {
        SetFollowTarget(pet, owner);

        BaseAI baseAI = pet.GetComponent<BaseAI>() ?? pet.GetComponentInChildren<BaseAI>();
        ClearAITarget(baseAI);
    }

    /// <summary>
    /// Clearing the follow target first lets the AI chase the assigned target instead of being
    /// pulled back toward the owner.
    /// </summary>
    private static void ForceAttack(GameObject pet, Character target)
    {
        SetFollowTarget(pet, null);

        BaseAI baseAI = pet.GetComponent<BaseAI>() ?? pet.GetComponentInChildren<BaseAI>();
        AssignAITarget(baseAI, target);
    }

    /// <summary>
    /// MakeTame is called each time before setting the follow target. A null owner clears
    /// following.
    /// </summary>
    private static void SetFollowTarget(GameObject pet, Player owner)
    {
        MonsterAI monsterAI = pet != null
            ? (pet.GetComponent<MonsterAI>() ?? pet.GetComponentInChildren<MonsterAI>())
            : null;
        if (monsterAI == null)
        {
            return;
        }

        monsterAI.MakeTame();
        monsterAI.SetFollowTarget(owner != null ? owner.gameObject : null);
    }

    /// <summary>
    /// The SetTarget method is tried first, and the field is written directly only when no
    /// invocation succeeds. The static target is then cleared so the creature target takes
    /// priority, and the AI is marked alerted.
    /// </summary>
    private static void AssignAITarget(BaseAI baseAI, Character target)
    {
        if (baseAI == null || target == null)
        {
            return;
        }

        bool targetSet = TryInvokeSetTarget(baseAI, target);

        if (!targetSet)
        {
            SetTargetCreatureField(baseAI, target);
        }

        if (BaseAITargetStaticField != null)
        {
            try
            {
                BaseAITargetStaticField.SetValue(baseAI, null);
            }
            catch
            {
            }
        }

        SetAIAlerted(baseAI, true);
    }

    private static void ClearAITarget(BaseAI baseAI)
    {
        if (baseAI == null)
        {
            return;
        }

        // Unlike AssignAITarget, this writes the field even when the method call succeeded, so the
        // target is cleared either way.
        TryInvokeSetTarget(baseAI, null);
        SetTargetCreatureField(baseAI, null);

        if (BaseAITargetStaticField != null)
        {
            try
            {
                BaseAITargetStaticField.SetValue(baseAI, null);
            }
            catch
            {
            }
        }

        SetAIAlerted(baseAI, false);
    }

    private static bool TryInvokeSetTarget(BaseAI baseAI, Character target)
    {
        // The MonsterAI method comes first because a MonsterAI is also a BaseAI. IsInstanceOfType
        // skips a method declared on an AI type this instance is not. The loop stops at the first
        // call that does not throw, and an exception moves on to the next method.
        MethodInfo[] methods = { MonsterAISetTargetMethod, BaseAISetTargetMethod };
        foreach (MethodInfo method in methods)
        {
            if (method == null || baseAI == null || !method.DeclaringType.IsInstanceOfType(baseAI))
            {
                continue;
            }

            try
            {
                method.Invoke(baseAI, new object[] { target });
                return true;
            }
            catch
            {
            }
        }

        return false;
    }

    /// <summary>
    /// The field type is checked because it may hold either a Character or a GameObject. For any
    /// other type, nothing is written.
    /// </summary>
    private static void SetTargetCreatureField(BaseAI baseAI, Character target)
    {
        if (baseAI == null || BaseAITargetCreatureField == null)
        {
            return;
        }

        try
        {
            Type fieldType = BaseAITargetCreatureField.FieldType;
            if (typeof(Character).IsAssignableFrom(fieldType))
            {
                BaseAITargetCreatureField.SetValue(baseAI, target);
            }
            else if (typeof(GameObject).IsAssignableFrom(fieldType))
            {
                BaseAITargetCreatureField.SetValue(baseAI, target != null ? target.gameObject : null);
            }
        }
        catch
        {
        }
    }

    private static void SetAIAlerted(BaseAI baseAI, bool alerted)
    {
        if (baseAI == null || BaseAIAlertedField == null)
        {
            return;
        }

        try
        {
            BaseAIAlertedField.SetValue(baseAI, alerted);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs in two phases: a direct ray from the camera, then an aim-assist search through all
    /// characters. It uses the player's transform when there is no game camera.
    /// </summary>
    private static bool TryFindAimedEnemy(Player player, out Character target)
    {
        target = null;

        Transform aimTransform = GameCamera.instance != null
            ? GameCamera.instance.transform
            : player.transform;
        Vector3 origin = aimTransform.position;
        Vector3 direction = aimTransform.forward;

        RaycastHit[] hits = Physics.RaycastAll(origin, direction, DirectAimRange, -5, QueryTriggerInteraction.Ignore);
        // RaycastAll does not return hits in distance order, so they are sorted nearest first.
        Array.Sort(hits, (RaycastHit left, RaycastHit right) => left.distance.CompareTo(right.distance));
        foreach (RaycastHit hit in hits)
        {
            Character hitCharacter = hit.collider != null ? hit.collider.GetComponentInParent<Character>() : null;
            if (hitCharacter == player || IsCommandedPet(hitCharacter))
            {
                continue;
            }

            if (IsValidManualTarget(player, hitCharacter))
            {
                target = hitCharacter;
                return true;
            }

            // The first hit that is neither the player nor a commanded pet decides this phase. A
            // wall, a non-character or a non-hostile character ends it and falls through to the
            // assist, which does not check line of sight.
            break;
        }

        float bestScore = float.MaxValue;
        foreach (Character candidate in Character.GetAllCharacters())
        {
            if (!IsValidManualTarget(player, candidate))
            {
                continue;
            }

            Vector3 toCandidate = candidate.GetCenterPoint() - origin;
            float forwardDistance = Vector3.Dot(toCandidate, direction);
            // A negative dot product means the candidate is behind the aim origin.
            if (forwardDistance < 0f || forwardDistance > AimAssistRange)
            {
                continue;
            }

            Vector3 closestPoint = origin + direction * forwardDistance;
            float lateralDistance = (candidate.GetCenterPoint() - closestPoint).magnitude;
            if (lateralDistance > AimAssistRadius)
            {
                continue;
            }

            // Lateral offset is weighted eight times more heavily than distance. For example, an
            // enemy 20 ahead and 1 off scores 28, while one 10 ahead and 2 off scores 26 and is
            // chosen.
            float score = forwardDistance + lateralDistance * 8f;
            if (score < bestScore)
            {
                bestScore = score;
                target = candidate;
            }
        }

        return target != null;
    }

    /// <summary>
    /// Players are valid only when both sides have PvP on. Dead, tamed and commanded characters are
    /// always rejected.
    /// </summary>
    private static bool IsValidManualTarget(Player player, Character target)
    {
        return player != null
            && target != null
            && target != player
            && !CharacterTargeting.ShouldExcludeNonHostilePlayer(player, target)
            && !target.IsDead()
            && !target.IsTamed()
            && !IsCommandedPet(target);
    }

    private static bool IsCommandedPet(Character character)
    {
        return HraesvelgrAbilityController.IsSummonedBeast(character)
            || MoonveinAbilityController.IsSpiritWolfForPetCommand(character)
            || HelveigAbilityController.IsControlledUndeadForPetCommand(character)
            || SeidrAbilityController.IsStoneGolemForPetCommand(character);
    }

    private static Character GetAttacker(HitData hit)
    {
        if (hit == null)
        {
            return null;
        }

        try
        {
            return hit.GetAttacker();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Looks for the Character on the root object or its children. A dead pet is treated as absent.
    /// </summary>
    private static bool TryGetLivingPetCharacter(GameObject pet, out Character character)
    {
        character = pet != null
            ? (pet.GetComponent<Character>() ?? pet.GetComponentInChildren<Character>())
            : null;
        return character != null && !character.IsDead();
    }

    private static bool IsControlHeld()
    {
        return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
    }

    private static bool IsSecondaryAttackDownRaw()
    {
        return GetButtonDown("AltAttack")
            || GetButtonDown("SecondaryAttack")
            || GetButtonDown("SpecialAttack")
            || GetButtonDown("AttackSecondary")
            || Input.GetMouseButtonDown(2);
    }

    private static bool GetButtonDown(string name)
    {
        try
        {
            return ZInput.GetButtonDown(name);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Commands are read only while the player is alive, not teleporting, and has no inventory,
    /// menu, text input, chat or map open.
    /// </summary>
    private static bool CanReadInput(Player player)
    {
        return player != null
            && !player.IsDead()
            && !player.IsTeleporting()
            && !IsAnyMenuOpen();
    }

    private static bool IsAnyMenuOpen()
    {
        return (InventoryGui.instance != null && InventoryGui.IsVisible())
            || (Menu.instance != null && Menu.IsVisible())
            || (TextInput.instance != null && TextInput.IsVisible())
            || (Chat.instance != null && Chat.instance.HasFocus())
            || (Minimap.instance != null && Minimap.IsOpen());
    }

    /// <summary>
    /// Tries the localized hover name first. If that is empty or throws, it falls back to m_name
    /// and then to the object name.
    /// </summary>
    private static string GetTargetName(Character target)
    {
        if (target == null)
        {
            return "objetivo";
        }

        try
        {
            string hoverName = target.GetHoverName();
            if (!string.IsNullOrEmpty(hoverName))
            {
                return Localization.instance != null ? Localization.instance.Localize(hoverName) : hoverName;
            }
        }
        catch
        {
        }

        string name = !string.IsNullOrEmpty(target.m_name)
            ? target.m_name
            : target.gameObject.name;

        return Localization.instance != null ? Localization.instance.Localize(name) : name;
    }

    private static void MarkInputConsumed()
    {
        _inputConsumedFrame = Time.frameCount;
    }

    private static void ShowMessage(Player player, string message)
    {
        if (player != null)
        {
            player.Message(MessageHud.MessageType.Center, message);
        }
    }
}

/// <summary>
/// Only Player targets are ever excluded. A player counts as an enemy only when it is a different,
/// living player and both players have PvP enabled. If the PvP query throws, PvP reads as off, so
/// that player is excluded.
/// </summary>
internal static class CharacterTargeting
{
    internal static bool IsPlayerPvPEnemy(Player owner, Character target)
    {
        Player targetPlayer = target as Player;
        if (owner == null || targetPlayer == null || targetPlayer == owner || targetPlayer.IsDead())
        {
            return false;
        }

        return IsPvpEnabled(owner) && IsPvpEnabled(targetPlayer);
    }

    internal static bool ShouldExcludeNonHostilePlayer(Player owner, Character target)
    {
        return target is Player && !IsPlayerPvPEnemy(owner, target);
    }

    private static bool IsPvpEnabled(Player player)
    {
        if (player == null)
        {
            return false;
        }

        try
        {
            return player.IsPVPEnabled();
        }
        catch
        {
            return false;
        }
    }
}

internal static class CharacterControlEffects
{
    /// <summary>
    /// Found once, by name: the first declared Stagger overload whose first parameter is a Vector3.
    /// </summary>
    private static readonly MethodInfo CharacterStaggerMethod = AccessTools.GetDeclaredMethods(typeof(Character))
        .FirstOrDefault(method =>
        {
            if (method == null || !string.Equals(method.Name, "Stagger", StringComparison.Ordinal))
            {
                return false;
            }

            ParameterInfo[] parameters = method.GetParameters();
            return parameters.Length > 0 && parameters[0].ParameterType == typeof(Vector3);
        });

    internal static void TryStagger(Character target, Vector3 direction)
    {
        if (target == null || target.IsDead() || CharacterStaggerMethod == null)
        {
            return;
        }

        // A zero or near-zero direction cannot be normalized into a usable push, so the target's
        // own facing is used instead.
        if (direction.sqrMagnitude <= 0.001f)
        {
            direction = target.transform.forward;
        }

        ParameterInfo[] parameters = CharacterStaggerMethod.GetParameters();
        object[] args = new object[parameters.Length];
        args[0] = direction.normalized;

        // Every parameter after the direction is filled by type: floats get 1, bools get true,
        // other value types get their default, and reference types get null. For example,
        // Stagger(Vector3, float) is called with the direction and 1f.
        for (int i = 1; i < args.Length; i++)
        {
            Type parameterType = parameters[i].ParameterType;
            if (parameterType == typeof(float))
            {
                args[i] = 1f;
            }
            else if (parameterType == typeof(bool))
            {
                args[i] = true;
            }
            else
            {
                args[i] = parameterType.IsValueType ? Activator.CreateInstance(parameterType) : null;
            }
        }

        try
        {
            CharacterStaggerMethod.Invoke(target, args);
        }
        catch
        {
        }
    }
}

internal static class ZNetSceneSafety
{
    private static readonly FieldInfo ZNetSceneInstancesField = AccessTools.Field(typeof(ZNetScene), "m_instances");
    private static bool _loggedInstanceCleanup;
    private static bool _loggedRemoveObjectsRecovery;

    /// <summary>
    /// An object with a live network view and ZDO is removed through the network scene. Anything
    /// else is destroyed locally by Unity.
    /// </summary>
    internal static void Destroy(GameObject gameObject)
    {
        if (gameObject == null)
        {
            return;
        }

        if (ZNetScene.instance != null && HasLiveZNetView(gameObject))
        {
            ZNetScene.instance.Destroy(gameObject);
            return;
        }

        UnityEngine.Object.Destroy(gameObject);
    }

    /// <summary>
    /// Networked objects do not get Unity's timed Destroy. They get a component timer that later
    /// calls the immediate overload, so removal at expiry still goes through the network scene.
    /// </summary>
    internal static void Destroy(GameObject gameObject, float delay)
    {
        if (gameObject == null)
        {
            return;
        }

        if (delay <= 0f)
        {
            Destroy(gameObject);
            return;
        }

        if (HasLiveZNetView(gameObject))
        {
            DisableUnsafeTimedDestruction(gameObject);

            // An existing scheduler is reused, so a repeated call restarts the countdown with the
            // new delay instead of adding a second timer.
            ZNetSceneSafeTimedDestroy scheduler = gameObject.GetComponent<ZNetSceneSafeTimedDestroy>();
            if (scheduler == null)
            {
                scheduler = gameObject.AddComponent<ZNetSceneSafeTimedDestroy>();
            }

            scheduler.ResetTimer(delay);
            return;
        }

        UnityEngine.Object.Destroy(gameObject, delay);
    }

    private static void DisableUnsafeTimedDestruction(GameObject gameObject)
    {
        if (gameObject == null)
        {
            return;
        }

        MonoBehaviour[] behaviours = gameObject.GetComponentsInChildren<MonoBehaviour>(true);
        foreach (MonoBehaviour behaviour in behaviours)
        {
            if (behaviour == null)
            {
                continue;
            }

            string typeName = behaviour.GetType().Name;
            // Matched by type-name substring, ignoring case, across all children including
            // inactive ones. This keeps other timed destroyers from removing the object before the
            // scheduler does.
            if (typeName.IndexOf("TimedDestruction", StringComparison.OrdinalIgnoreCase) >= 0
                || typeName.IndexOf("TimedDestroy", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                behaviour.enabled = false;
            }
        }
    }

    /// <summary>
    /// Strips null ZDOs from both lists and invalid entries from the instance table. The warning is
    /// logged only the first time anything is removed, since the flag is static and never reset.
    /// </summary>
    internal static void PrepareRemoveObjects(
        ZNetScene scene,
        List<ZDO> currentNearObjects,
        List<ZDO> currentDistantObjects)
    {
        int removed = 0;
        removed += RemoveNullZdos(currentNearObjects);
        removed += RemoveNullZdos(currentDistantObjects);
        removed += CleanupInvalidInstances(scene);

        if (removed > 0 && !_loggedInstanceCleanup)
        {
            _loggedInstanceCleanup = true;
            EpicLootRaritySetsPlugin.Log.LogWarning(
                "Cleaned invalid ZNetScene entries before object removal. This prevents a Valheim ZNetScene.RemoveObjects null reference caused by stale networked objects.");
        }
    }

    /// <summary>
    /// Returns null to swallow the exception and returns any other exception unchanged. A
    /// NullReferenceException is always swallowed after a cleanup pass, even when that pass removed
    /// nothing, and the warning is logged once.
    /// </summary>
    internal static Exception RecoverRemoveObjects(ZNetScene scene, Exception exception)
    {
        if (exception == null)
        {
            return null;
        }

        if (!(exception is NullReferenceException))
        {
            return exception;
        }

        int removed = CleanupInvalidInstances(scene);
        if (!_loggedRemoveObjectsRecovery)
        {
            _loggedRemoveObjectsRecovery = true;
            EpicLootRaritySetsPlugin.Log.LogWarning(
                "Recovered from a Valheim ZNetScene.RemoveObjects null reference by pruning invalid networked object entries. Removed entries: "
                + removed
                + ".");
        }

        return null;
    }

    internal static void UnregisterDestroyedView(ZNetView view)
    {
        if (view == null || ZNetScene.instance == null || ZNetSceneInstancesField == null)
        {
            return;
        }

        ZDO zdo = null;
        try
        {
            zdo = view.GetZDO();
        }
        catch
        {
        }

        if (zdo == null)
        {
            return;
        }

        Dictionary<ZDO, ZNetView> instances = null;
        try
        {
            instances = ZNetSceneInstancesField.GetValue(ZNetScene.instance) as Dictionary<ZDO, ZNetView>;
        }
        catch
        {
        }

        if (instances == null)
        {
            return;
        }

        // Removes the entry only when it still maps to this exact view, so a different view
        // registered for the same ZDO stays.
        if (!instances.TryGetValue(zdo, out ZNetView current) || current != view)
        {
            return;
        }

        instances.Remove(zdo);
        DestroyOwnedZdo(zdo);
    }

    private static bool HasLiveZNetView(GameObject gameObject)
    {
        if (gameObject == null)
        {
            return false;
        }

        try
        {
            ZNetView view = gameObject.GetComponent<ZNetView>() ?? gameObject.GetComponentInChildren<ZNetView>(true);
            return view != null && view.GetZDO() != null;
        }
        catch
        {
            return false;
        }
    }

    private static int RemoveNullZdos(List<ZDO> zdos)
    {
        if (zdos == null)
        {
            return 0;
        }

        return zdos.RemoveAll(zdo => zdo == null);
    }

    private static int CleanupInvalidInstances(ZNetScene scene)
    {
        if (scene == null || ZNetSceneInstancesField == null)
        {
            return 0;
        }

        Dictionary<ZDO, ZNetView> instances = null;
        try
        {
            instances = ZNetSceneInstancesField.GetValue(scene) as Dictionary<ZDO, ZNetView>;
        }
        catch
        {
        }

        if (instances == null || instances.Count == 0)
        {
            return 0;
        }

        List<ZDO> invalidKeys = null;
        // Keys are collected first because removing entries from a Dictionary while enumerating it
        // throws.
        foreach (KeyValuePair<ZDO, ZNetView> pair in instances)
        {
            if (IsInvalidInstance(pair.Key, pair.Value))
            {
                if (invalidKeys == null)
                {
                    invalidKeys = new List<ZDO>();
                }

                invalidKeys.Add(pair.Key);
            }
        }

        if (invalidKeys == null)
        {
            return 0;
        }

        foreach (ZDO key in invalidKeys)
        {
            // The ZDO itself is destroyed only when this peer owns it. The table entry is removed
            // in any case.
            DestroyOwnedZdo(key);
            instances.Remove(key);
        }

        return invalidKeys.Count;
    }

    private static void DestroyOwnedZdo(ZDO zdo)
    {
        if (zdo == null || ZDOMan.instance == null)
        {
            return;
        }

        try
        {
            if (zdo.IsOwner())
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// An entry counts as invalid with a null key or view, a view without a ZDO, or a view whose
    /// GetZDO throws.
    /// </summary>
    private static bool IsInvalidInstance(ZDO key, ZNetView view)
    {
        if (key == null || view == null)
        {
            return true;
        }

        try
        {
            return view.GetZDO() == null;
        }
        catch
        {
            return true;
        }
    }
}

/// <summary>
/// Holds a countdown and calls ZNetSceneSafety.Destroy when it runs out. The delay has a floor of
/// 0.01, so ResetTimer(0) still waits for the next frame whose deltaTime reaches that value.
/// </summary>
internal sealed class ZNetSceneSafeTimedDestroy : MonoBehaviour
{
    private float _remaining;

    internal void ResetTimer(float delay)
    {
        _remaining = Mathf.Max(0.01f, delay);
        enabled = true;
    }

    private void Update()
    {
        _remaining -= Time.deltaTime;
        if (_remaining > 0f)
        {
            return;
        }

        // Disabling the component before destroying stops Update from firing Destroy again on
        // later frames if the object lingers.
        enabled = false;
        ZNetSceneSafety.Destroy(gameObject);
    }
}
