// The stand-in game's small world: the game's singletons, item, station, creature and effect
// prefabs (under an inactive prefab root, registered in ObjectDB and ZNetScene), recipes, the
// local player and creatures spawned in front of it, each with the capsule collider that casts
// hit. Built with the Valheim stand-in's members.
using UnityEngine;

namespace StandInGame
{
    public static class World
    {
        private static GameObject s_prefabRoot;

        /// <summary>Creates the singletons and every prefab and recipe of the world.</summary>
        public static void Build()
        {
            Localization.Initialize();
            new ZDOMan();
            new ZRoutedRpc();
            new GameObject("_GameMain", typeof(Game));
            ObjectDB objectDB = new GameObject("ObjectDB", typeof(ObjectDB)).GetComponent<ObjectDB>();
            ZNetScene scene = new GameObject("ZNetScene", typeof(ZNetScene)).GetComponent<ZNetScene>();
            new GameObject("GameCamera", typeof(GameCamera));
            RectTransform hudRect = new GameObject("Hud", typeof(RectTransform), typeof(Hud)).GetComponent<RectTransform>();
            hudRect.anchorMin = Vector2.zero;
            hudRect.anchorMax = Vector2.one;
            hudRect.sizeDelta = Vector2.zero;
            EpicLoot.EpicLoot.Initialize();
            InventoryGui inventoryGui = new GameObject("InventoryGui", typeof(InventoryGui)).GetComponent<InventoryGui>();
            GameObject textsDialog = new GameObject("TextsDialog", typeof(TextsDialog));
            textsDialog.transform.SetParent(inventoryGui.transform);
            inventoryGui.m_textsDialog = textsDialog.GetComponent<TextsDialog>();
            new GameObject("Chat", typeof(Chat));
            new GameObject("Menu", typeof(Menu));
            new GameObject("Minimap", typeof(Minimap));
            new GameObject("TextInput", typeof(TextInput));

            s_prefabRoot = new GameObject("_Prefabs");
            s_prefabRoot.SetActive(false);

            CraftingStation forge = AddStation(scene, "forge", "$piece_forge");
            CraftingStation workbench = AddStation(scene, "piece_workbench", "$piece_workbench");

            ItemDrop helmet = AddItem(objectDB, scene, "HelmetBronze", "$item_helmetbronze", ItemDrop.ItemData.ItemType.Helmet, 200f);
            helmet.m_itemData.m_shared.m_armor = 8f;
            helmet.m_itemData.m_shared.m_armorPerLevel = 2f;
            ItemDrop chest = AddItem(objectDB, scene, "ArmorBronzeChest", "$item_chest_bronze", ItemDrop.ItemData.ItemType.Chest, 200f);
            chest.m_itemData.m_shared.m_armor = 8f;
            chest.m_itemData.m_shared.m_armorPerLevel = 2f;
            ItemDrop legs = AddItem(objectDB, scene, "ArmorBronzeLegs", "$item_legs_bronze", ItemDrop.ItemData.ItemType.Legs, 200f);
            legs.m_itemData.m_shared.m_armor = 8f;
            legs.m_itemData.m_shared.m_armorPerLevel = 2f;
            foreach (ItemDrop piece in new[] { helmet, chest, legs })
            {
                // The bronze armour is one of the game's own (mundane) sets.
                piece.m_itemData.m_shared.m_setName = "bronze";
                piece.m_itemData.m_shared.m_setSize = 3;
            }

            ItemDrop cape = AddItem(objectDB, scene, "CapeDeerHide", "$item_cape_deerhide", ItemDrop.ItemData.ItemType.Shoulder, 400f);
            cape.m_itemData.m_shared.m_armor = 1f;
            cape.m_itemData.m_shared.m_armorPerLevel = 1f;
            ItemDrop sword = AddItem(objectDB, scene, "SwordBronze", "$item_sword_bronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, 100f);
            sword.m_itemData.m_shared.m_skillType = Skills.SkillType.Swords;
            sword.m_itemData.m_shared.m_damages.m_slash = 35f;
            sword.m_itemData.m_shared.m_damagesPerLevel.m_slash = 6f;
            sword.m_itemData.m_shared.m_blockPower = 10f;
            sword.m_itemData.m_shared.m_blockPowerPerLevel = 1f;
            sword.m_itemData.m_shared.m_deflectionForce = 20f;
            ItemDrop sledge = AddItem(objectDB, scene, "SledgeIron", "$item_sledge_iron", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 200f);
            sledge.m_itemData.m_shared.m_skillType = Skills.SkillType.Clubs;
            sledge.m_itemData.m_shared.m_damages.m_blunt = 35f;
            sledge.m_itemData.m_shared.m_damages.m_lightning = 10f;
            sledge.m_itemData.m_shared.m_damagesPerLevel.m_blunt = 6f;
            sledge.m_itemData.m_shared.m_blockPower = 30f;
            sledge.m_itemData.m_shared.m_blockPowerPerLevel = 1f;
            sledge.m_itemData.m_shared.m_deflectionForce = 50f;
            ItemDrop shield = AddItem(objectDB, scene, "ShieldWood", "$item_shield_wood", ItemDrop.ItemData.ItemType.Shield, 100f);
            shield.m_itemData.m_shared.m_skillType = Skills.SkillType.Blocking;
            shield.m_itemData.m_shared.m_blockPower = 10f;
            shield.m_itemData.m_shared.m_blockPowerPerLevel = 5f;
            shield.m_itemData.m_shared.m_deflectionForce = 20f;
            shield.m_itemData.m_shared.m_deflectionForcePerLevel = 5f;
            ItemDrop quiver = AddItem(objectDB, scene, "QuiverLeather", "$item_quiver_leather", ItemDrop.ItemData.ItemType.Utility, 0f);

            AddRecipe(objectDB, helmet, forge, 1);
            AddRecipe(objectDB, chest, forge, 1);
            AddRecipe(objectDB, legs, forge, 1);
            AddRecipe(objectDB, sword, forge, 1);
            AddRecipe(objectDB, sledge, forge, 2);
            AddRecipe(objectDB, cape, workbench, 2);
            AddRecipe(objectDB, shield, workbench, 1);
            AddRecipe(objectDB, quiver, workbench, 2);

            AddCreature(scene, "Boar", "$enemy_boar", Character.Faction.AnimalsVeg, 10f, 5f, 0.4f).gameObject.AddComponent<Tameable>();
            AddCreature(scene, "Troll", "$enemy_troll", Character.Faction.ForestMonsters, 600f, 20f, 1f);
            AddCreature(scene, "Eikthyr", "$enemy_eikthyr", Character.Faction.Boss, 500f, 15f, 1f);
            AddCreature(scene, "Ent", "$enemy_ent", Character.Faction.ForestMonsters, 300f, 20f, 0.8f);
            AddCreature(scene, "Abomination", "$enemy_abomination", Character.Faction.ForestMonsters, 800f, 30f, 1f);
            AddCreature(scene, "ElakingMole", "$enemy_elakingmole", Character.Faction.MistlandsMonsters, 400f, 25f, 0.5f);
            AddCreature(scene, "FallenValkyrie", "$enemy_fallenvalkyrie", Character.Faction.Undead, 1000f, 30f, 0.4f);
            AddCreature(scene, "Charred_Melee_Dyrnwyn", "$enemy_charred_dyrnwyn", Character.Faction.Demon, 700f, 25f, 0.2f);

            AddEffect(scene, "vfx_StaffSkeleton", 5f);
            AddEffect(scene, "fx_DvergerMage_Support", 5f);
        }

        /// <summary>Creates the local player at the origin facing +Z, with a Skills component, and sets Player.m_localPlayer.</summary>
        public static Player SpawnPlayer()
        {
            GameObject playerObject = new GameObject("Player");
            playerObject.SetActive(false);
            playerObject.AddComponent<ZNetView>();
            Player player = playerObject.AddComponent<Player>();
            AddCollider(playerObject, 0.2f);
            player.m_name = "Player";
            player.m_faction = Character.Faction.Players;
            player.m_health = 100f;
            player.m_maxStamina = 100f;
            player.m_maxEitr = 100f;
            Skills skills = playerObject.AddComponent<Skills>();
            foreach (Skills.SkillType type in System.Enum.GetValues(typeof(Skills.SkillType)))
            {
                if (type != Skills.SkillType.None)
                {
                    skills.m_skills.Add(new Skills.SkillDef { m_skill = type, m_increseStep = 1f });
                }
            }

            playerObject.transform.position = Vector3.zero;
            playerObject.transform.rotation = Quaternion.LookRotation(Vector3.forward);
            Player.m_localPlayer = player;
            playerObject.SetActive(true);
            player.AddKnownText("$lore_start_topic", "$lore_start_text");
            if (GameCamera.instance != null)
            {
                GameCamera.instance.transform.position = player.GetEyePoint();
                GameCamera.instance.transform.rotation = player.transform.rotation;
            }

            return player;
        }

        /// <summary>Places a creature of the given prefab and level distanceInFront metres in front of the local player, facing it.</summary>
        public static Character Spawn(string prefabName, int level, float distanceInFront)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null || prefab.GetComponent<Character>() == null)
            {
                return null;
            }

            Transform origin = Player.m_localPlayer != null ? Player.m_localPlayer.transform : null;
            Vector3 forward = origin != null ? origin.forward : Vector3.forward;
            Vector3 position = (origin != null ? origin.position : Vector3.zero) + forward * distanceInFront;
            GameObject creature = Object.Instantiate(prefab, position, Quaternion.LookRotation(-forward));
            Character character = creature.GetComponent<Character>();
            character.SetLevel(level);
            return character;
        }

        private static GameObject CreatePrefab(string name)
        {
            GameObject prefab = new GameObject(name);
            prefab.transform.SetParent(s_prefabRoot.transform);
            return prefab;
        }

        private static CraftingStation AddStation(ZNetScene scene, string prefabName, string name)
        {
            GameObject prefab = CreatePrefab(prefabName);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Piece>();
            CraftingStation station = prefab.AddComponent<CraftingStation>();
            station.m_name = name;
            station.m_canRepair = true;
            scene.m_prefabs.Add(prefab);
            return station;
        }

        private static ItemDrop AddItem(ObjectDB objectDB, ZNetScene scene, string prefabName, string name, ItemDrop.ItemData.ItemType type, float durability)
        {
            GameObject prefab = CreatePrefab(prefabName);
            prefab.AddComponent<ZNetView>();
            ItemDrop itemDrop = prefab.AddComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData.m_shared;
            shared.m_name = name;
            shared.m_itemType = type;
            shared.m_maxQuality = 4;
            shared.m_useDurability = durability > 0f;
            shared.m_maxDurability = durability;
            shared.m_durabilityPerLevel = durability > 0f ? 50f : 0f;
            Texture2D texture = new Texture2D(1, 1);
            texture.name = prefabName;
            shared.m_icons = new[] { Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f)) };
            itemDrop.m_itemData.m_durability = durability;
            itemDrop.m_itemData.m_dropPrefab = prefab;
            objectDB.m_items.Add(prefab);
            scene.m_prefabs.Add(prefab);
            return itemDrop;
        }

        private static void AddRecipe(ObjectDB objectDB, ItemDrop item, CraftingStation station, int minStationLevel)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item.gameObject.name;
            recipe.m_item = item;
            recipe.m_craftingStation = station;
            recipe.m_minStationLevel = minStationLevel;
            objectDB.m_recipes.Add(recipe);
        }

        private static Character AddCreature(ZNetScene scene, string prefabName, string name, Character.Faction faction, float health, float attackDamage, float radius)
        {
            GameObject prefab = CreatePrefab(prefabName);
            prefab.AddComponent<ZNetView>();
            Character character = prefab.AddComponent<Character>();
            AddCollider(prefab, radius);
            character.m_name = name;
            character.m_faction = faction;
            character.m_health = health;
            MonsterAI ai = prefab.AddComponent<MonsterAI>();
            ai.m_attackDamage = attackDamage;
            scene.m_prefabs.Add(prefab);
            return character;
        }

        /// <summary>Gives a character the upright capsule of its girth that casts hit, two metres tall on its feet.</summary>
        private static void AddCollider(GameObject character, float radius)
        {
            CapsuleCollider collider = character.AddComponent<CapsuleCollider>();
            collider.center = Vector3.up;
            collider.radius = radius;
        }

        private static void AddEffect(ZNetScene scene, string prefabName, float timeout)
        {
            GameObject prefab = CreatePrefab(prefabName);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<TimedDestruction>().m_timeout = timeout;
            scene.m_prefabs.Add(prefab);
        }
    }
}
