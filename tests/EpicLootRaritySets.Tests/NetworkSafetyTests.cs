/*
 * Checks that networked objects the plugin creates and removes, such as Helveig's pets and timed
 * effects, leave no stale ZNetScene entries. It also checks that the ZNetSceneSafety cleanup
 * prunes entries whose view is already destroyed. The constructor resets the cleanup's
 * once-per-process log flag and routes exceptions thrown during engine frames into a list, which
 * each test expects to stay empty; disposal unhooks that handler. The scene command's instances,
 * stale entries and ZDOs line is the main check, with one instance and one ZDO as the settled
 * baseline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Lorvirix.EpicLootRaritySets;
using UnityEngine;
using Xunit;

namespace EpicLootRaritySets.Tests
{
    public class NetworkSafetyTests : GameTest, IDisposable
    {
        private const string CleanupWarning = "Cleaned invalid ZNetScene entries before object removal.";

        private readonly List<Exception> _frameExceptions = new List<Exception>();

        public NetworkSafetyTests()
        {
            // The warning is logged once per process; each test starts as a fresh process would.
            AccessTools.Field(typeof(ZNetSceneSafety), "_loggedInstanceCleanup").SetValue(null, false);
            EngineLoop.ExceptionHandler = _frameExceptions.Add;
        }

        void IDisposable.Dispose()
        {
            EngineLoop.ExceptionHandler = null;
            // Dispose is implemented explicitly here, so this unqualified call reaches the
            // inherited Dispose, and the base test's teardown still runs after the handler is
            // cleared.
            Dispose();
        }

        private static GameObject SpawnEffect() =>
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("vfx_StaffSkeleton"), Vector3.zero, Quaternion.identity);

        /// <summary>A view destroyed without its destruction reaching the scene leaves its entry behind.</summary>
        private static void LeaveStaleEntry()
        {
            // The view is destroyed at once, then its ZDO is registered again against the
            // destroyed view, leaving one entry that points at nothing.
            ZNetView view = SpawnEffect().GetComponent<ZNetView>();
            ZDO zdo = view.GetZDO();
            UnityEngine.Object.DestroyImmediate(view.gameObject);
            ZNetScene.instance.AddInstance(zdo, view);
        }

        [Fact]
        public void HelveigPetsSummonedAndDismissedOverAMinuteLeaveNoStaleEntries()
        {
            EquipHelveigSet();

            Game.Run("hold Mouse1");
            Assert.Contains("[Message] Summon Monster: ", Game.Run("key F4"));
            Game.Run("release Mouse1");

            // Sixty-one seconds outlasts the summon, and unequipping the helmet breaks the set so
            // the bodyguard leaves too; the log of all three steps must lack the warning.
            string log = Game.Run("wait 61") + Game.Run("unequip HelmetBronze") + Game.Run("wait 3");

            Assert.Contains("No pets.", Game.Run("pets"));
            Assert.Contains("Networked instances: 1, stale entries: 0, ZDOs: 1.", Game.Run("scene"));
            Assert.DoesNotContain(CleanupWarning, log);
            Assert.Empty(_frameExceptions);
        }

        [Fact]
        public void StaleEntryIsPrunedBeforeRemoveObjectsAndLoggedOnce()
        {
            LeaveStaleEntry();
            Assert.Contains("stale entries: 1", Game.Run("scene"));

            // One short wait runs the cleanup, which prunes the entry and logs the warning.
            Assert.Contains(CleanupWarning, Game.Run("wait 0.05"));
            Assert.Contains("Networked instances: 1, stale entries: 0, ZDOs: 1.", Game.Run("scene"));

            LeaveStaleEntry();
            // A second stale entry is pruned as well, but silently, because the warning flag is
            // already set.
            Assert.DoesNotContain(CleanupWarning, Game.Run("wait 0.05"));
            Assert.Contains("stale entries: 0", Game.Run("scene"));
            Assert.Empty(_frameExceptions);
        }

        [Fact]
        public void PlainlyDestroyedNetworkedObjectLeavesNoEntryOrZdo()
        {
            UnityEngine.Object.Destroy(SpawnEffect());
            Assert.Contains("Networked instances: 2, stale entries: 0, ZDOs: 2.", Game.Run("scene"));

            // Unity's Destroy takes effect only at the end of a frame, so one frame must pass
            // before the count drops back.
            Game.Frame();

            Assert.Contains("Networked instances: 1, stale entries: 0, ZDOs: 1.", Game.Run("scene"));
        }

        [Fact]
        public void TimedDestroyOfANetworkedEffectFromTheGamePrefabsHappensAfterItsDelay()
        {
            // Without the Norse mod the effect comes from the game's prefabs; its own 5 s timed
            // destruction is switched off in favour of the requested 6 s.
            GameObject effect = NorseVisualEffectBridge.Spawn(Vector3.zero, Quaternion.identity, 6f, "Smoke", "Dark", "Spirit", "vfx_StaffSkeleton");
            Assert.Equal("vfx_StaffSkeleton", ZNetView.GetPrefabName(effect));

            Game.Wait(5.5f);
            Assert.True(effect != null);

            Game.Wait(1f);
            // The effect is gone only between 5.5 and 6.5 seconds, matching the requested 6.
            Assert.True(effect == null);
            Assert.Contains("Networked instances: 1, stale entries: 0, ZDOs: 1.", Game.Run("scene"));
        }

        [Fact]
        public void WithoutTheNorseModItsDamagePatchIsNotApplied()
        {
            Assert.Null(NorseDemigodsSuppression.FindNorseType("NorseDemigods.Abilities.AbilityBloodSlash"));
            // Gathers the declaring classes of every prefix, postfix and finalizer that any
            // Harmony instance applied; transpilers are not included.
            List<Type> patchClasses = Harmony.GetAllPatchedMethods()
                .Select(Harmony.GetPatchInfo)
                .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers))
                .Select(patch => patch.PatchMethod.DeclaringType)
                .ToList();

            Assert.Contains(typeof(ZNetViewOnDestroyPatch), patchClasses);
            Assert.DoesNotContain(typeof(NorseBloodSlashDamageSuppressionPatch), patchClasses);
            Assert.DoesNotContain("Could not apply patch", Game.StartupLog);
        }
    }
}
