/*
 * Unity component that only holds data: an owning player, a weapon item and a flag, with no
 * behaviour of its own.
 */
using BepInEx;
using BepInEx.Configuration;
using EpicLoot;
using EpicLoot.CraftingV2;
using Newtonsoft.Json;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Lorvirix.EpicLootRaritySets
{
    internal sealed class SolomonKaneProjectileMarker : MonoBehaviour
    {
        internal Player Owner;
        internal ItemDrop.ItemData Weapon;
        /// <summary>
        /// False by default until other code sets it.
        /// </summary>
        internal bool InfusedBolt;
    }
}
