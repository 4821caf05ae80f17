// Stand-in for Epic Loot's abilities: ability definitions from baseconfig/abilities.json, the
// ability a player has while an effect gives it (with its cooldown), and the ability bar of HUD icons.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot.Abilities
{
    public class AbilityDefinition
    {
        public string ID;
        /// <summary>The name of the sprite registered through API.RegisterAsset.</summary>
        public string IconAsset;
        /// <summary>Seconds before the ability can be used again.</summary>
        public float Cooldown;
    }

    public static class AbilityDefinitions
    {
        private static readonly Dictionary<string, AbilityDefinition> Definitions =
            new Dictionary<string, AbilityDefinition>(StringComparer.OrdinalIgnoreCase);

        public static AbilityDefinition Get(string id)
        {
            EpicLoot.EnsureLoaded();
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            return Definitions.TryGetValue(id, out AbilityDefinition definition) ? definition : null;
        }

        internal static void Load(string path)
        {
            Definitions.Clear();
            if (!File.Exists(path))
            {
                return;
            }

            AbilityFile file = JsonConvert.DeserializeObject<AbilityFile>(File.ReadAllText(path));
            if (file == null || file.Abilities == null)
            {
                return;
            }

            foreach (AbilityDefinition definition in file.Abilities)
            {
                if (definition != null && !string.IsNullOrEmpty(definition.ID) && !Definitions.ContainsKey(definition.ID))
                {
                    Definitions[definition.ID] = definition;
                }
            }
        }

        private class AbilityFile
        {
            public List<AbilityDefinition> Abilities;
        }
    }

    public partial class Ability
    {
        private float _cooldownEndTime = float.MinValue;

        public Ability(Player player, AbilityDefinition abilityDef)
        {
            Player = player;
            AbilityDef = abilityDef;
        }

        public Player Player { get; }

        public AbilityDefinition AbilityDef { get; }

        public bool IsOnCooldown()
        {
            return Time.time < _cooldownEndTime;
        }

        /// <summary>The owner lives and the cooldown is over.</summary>
        public bool CanActivate()
        {
            return AbilityDef != null && Player != null && !Player.IsDead() && !IsOnCooldown();
        }

        /// <summary>Uses the ability: its cooldown starts now.</summary>
        protected virtual void Activate()
        {
            _cooldownEndTime = Time.time + (AbilityDef != null ? Mathf.Max(0f, AbilityDef.Cooldown) : 0f);
        }
    }

    public partial class AbilityIcon : MonoBehaviour
    {
        public Image Icon;

        /// <summary>Shows the ability's registered icon, greyed while it cools down.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refresh(Ability ability)
        {
            if (Icon == null)
            {
                return;
            }

            if (ability == null || ability.AbilityDef == null)
            {
                Icon.sprite = null;
                return;
            }

            Icon.sprite = API.GetAsset<Sprite>(ability.AbilityDef.IconAsset);
            Icon.color = ability.IsOnCooldown() ? new Color(0.5f, 0.5f, 0.5f, 1f) : Color.white;
        }
    }

    /// <summary>Epic Loot's ability bar on the Hud: one AbilityIcon for each ability the local player has, refreshed every frame.</summary>
    public class AbilityBar : MonoBehaviour
    {
        private readonly List<AbilityIcon> _icons = new List<AbilityIcon>();

        internal static void AddTo(Hud hud)
        {
            if (hud != null)
            {
                new GameObject("EpicLootAbilityBar", typeof(RectTransform), typeof(AbilityBar)).transform.SetParent(hud.transform, false);
            }
        }

        private void Update()
        {
            List<Ability> abilities = new List<Ability>();
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                foreach (MagicItemEffect effect in player.GetAllActiveMagicEffects())
                {
                    Ability ability = player.GetAbility(MagicItemEffectDefinitions.Get(effect.EffectType)?.Ability);
                    if (ability != null && !abilities.Contains(ability))
                    {
                        abilities.Add(ability);
                    }
                }
            }

            while (_icons.Count > abilities.Count)
            {
                Destroy(_icons[_icons.Count - 1].gameObject);
                _icons.RemoveAt(_icons.Count - 1);
            }

            while (_icons.Count < abilities.Count)
            {
                GameObject iconObject = new GameObject("AbilityIcon", typeof(RectTransform), typeof(Image), typeof(AbilityIcon));
                iconObject.transform.SetParent(transform, false);
                AbilityIcon icon = iconObject.GetComponent<AbilityIcon>();
                icon.Icon = iconObject.GetComponent<Image>();
                _icons.Add(icon);
            }

            for (int i = 0; i < abilities.Count; i++)
            {
                _icons[i].Refresh(abilities[i]);
            }
        }
    }
}
