/*
 * Tops up holiday props after the level's own valuables are placed, so that each in-season prop
 * with a HolidaySpawn component reaches its minimum count. Ensure filters the registered valuables
 * by season, level mask, run depth and a chance roll. It orders them by priority, counts what is
 * already present by name, then draws free volume slots from the caller's dictionary through
 * TryTakeVolume. Each slot taken is removed from that dictionary, so the caller's state changes
 * and no later prop can reuse it. The return value reports whether any cat prefab was placed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Cats
{
    /// <summary>
    /// Forced spawns for holiday props the level generator may never pick on a given run.
    /// Places whatever's missing using volumes nobody claimed.
    /// </summary>
    internal static class GuaranteedSpawns
    {
        // levelsCompleted is private
        private static readonly FieldInfo _levelsCompleted = AccessTools.Field(typeof(RunManager), "levelsCompleted");

        // "Item_Cat_Call(Clone)" -> "Item_Cat_Call"
        private static string StripClone(string n) => n.Replace("(Clone)", "").Trim();

        internal static bool Ensure(Dictionary<ValuableVolume.Type, List<System.Tuple<Vector3, Quaternion>>> volumesByType)
        {
            // Only the host or a single player places props, and only during an actual level;
            // otherwise nothing spawns and false is returned.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return false;
            if (!SemiFunc.RunIsLevel()) return false;

            var level = CatsPlugin.CurrentSpawnLevel();
            // Stays 1 if the levelsCompleted field or the RunManager instance is missing.
            int levelNum = 1;
            if (_levelsCompleted != null && RunManager.instance != null)
                levelNum = (int)_levelsCompleted.GetValue(RunManager.instance) + 1;

            // Gather eligible guaranteed spawns.
            var eligible = new List<System.Tuple<PrefabRef, HolidaySpawn>>();
            var seen = new HashSet<string>();
            foreach (var prefab in REPOLib.Modules.Valuables.RegisteredValuables)
            {
                if (prefab == null || prefab.Prefab == null) continue;
                if (!seen.Add(prefab.PrefabName)) continue;  // same prefab may be registered twice
                var hs = prefab.Prefab.GetComponent<HolidaySpawn>();
                if (hs == null || !HolidaySpawn.InSeason(hs.holiday)) continue;
                // A mask of None means any level; otherwise the current level must share at least
                // one bit with the mask.
                if (hs.levels != SpawnLevel.None && (hs.levels & level) == 0) continue;
                if (levelNum < hs.startLevel) continue;
                // A chance of 1 or more skips the roll. With 0.25, a roll of 0.25 or higher skips
                // the prop, so it is placed on roughly one level in four.
                if (hs.chance < 1f && Random.value >= hs.chance)
                {
                    CatsPlugin.Log.LogDebug($"[Cats] guaranteed {prefab.PrefabName} skipped this level (chance {hs.chance:P0})");
                    continue;
                }
                eligible.Add(System.Tuple.Create(prefab, hs));
            }
            if (eligible.Count == 0) return false;

            // Lower priority value is placed first.
            eligible.Sort((a, b) => a.Item2.priority.CompareTo(b.Item2.priority));

            // Count what is already placed in the level.
            var natural = Object.FindObjectsOfType<ValuableObject>();
            var naturalCount = new Dictionary<string, int>();
            foreach (var v in natural)
            {
                // Keyed by the name without the clone suffix so it can match PrefabName below.
                var name = StripClone(v.gameObject.name);
                naturalCount.TryGetValue(name, out var c);
                naturalCount[name] = c + 1;
            }

            // Called after counting and before any slot is taken for guaranteed props.
            SpawnPatch.FilterVolumes(volumesByType, natural, null);

            bool catPlaced = false;
            foreach (var pair in eligible)
            {
                var prefab = pair.Item1;
                var hs = pair.Item2;
                var valuable = prefab.Prefab.GetComponent<ValuableObject>();
                if (valuable == null)
                {
                    CatsPlugin.Log.LogWarning($"[Cats] {prefab.PrefabName} has HolidaySpawn but no ValuableObject - skipping");
                    continue;
                }

                int have = 0;
                // Without countNaturalSpawns, have stays 0 and the full minimum is placed. With
                // minimumCount 3 and one already present, need is 2.
                if (hs.countNaturalSpawns) naturalCount.TryGetValue(prefab.PrefabName, out have);
                int need = hs.minimumCount - have;
                if (need <= 0)
                {
                    CatsPlugin.Log.LogDebug($"[Cats] guaranteed {prefab.PrefabName} already has {have}/{hs.minimumCount}");
                    continue;
                }

                int placed = 0;
                for (int i = 0; i < need; i++)
                {
                    if (!TryTakeVolume(volumesByType, valuable.volumeType, hs.allowLargerVolumes, out var pos, out var rot))
                    {
                        CatsPlugin.Log.LogWarning($"[Cats] no free volume left for guaranteed {prefab.PrefabName} (type {valuable.volumeType}) - placed {placed}/{need}");
                        // Stops only this prop; later props in priority order still try their own
                        // volume types.
                        break;
                    }
                    REPOLib.Modules.Valuables.SpawnValuable(prefab, pos, rot);
                    placed++;
                }
                if (placed > 0)
                {
                    CatsPlugin.Log.LogInfo($"[Cats] guaranteed spawn: {prefab.PrefabName} x{placed} (had {have}, min {hs.minimumCount})");
                    if (CatsPlugin.CatPrefabNames.Contains(prefab.PrefabName)) catPlaced = true;
                }
            }
            // True only if at least one instance of a name in CatPrefabNames was placed here;
            // natural spawns alone do not count.
            return catPlaced;
        }

        /// <summary>
        /// Exact type first, then each larger type from SpawnPatch's sizes (smallest first)
        /// if the prop is allowed to sit in a bigger spot. Takes a random free volume of the
        /// first type that has one and returns its position and rotation.
        /// </summary>
        private static bool TryTakeVolume(Dictionary<ValuableVolume.Type, List<System.Tuple<Vector3, Quaternion>>> volumesByType,
            ValuableVolume.Type type, bool allowLarger, out Vector3 pos, out Quaternion rot)
        {
            pos = Vector3.zero; rot = Quaternion.identity;
            var order = new List<ValuableVolume.Type> { type };
            // Larger types must fit the needed size on all three axes and are tried in order of
            // volume. For example, when 1x1x1 is needed, 2x1x1 (volume 2) comes before 2x2x2
            // (volume 8).
            if (allowLarger && SpawnPatch.VolSizes.TryGetValue(type, out var need))
                order.AddRange(SpawnPatch.VolSizes
                    .Where(kv => kv.Key != type && kv.Value.x >= need.x && kv.Value.y >= need.y && kv.Value.z >= need.z)
                    .OrderBy(kv => kv.Value.x * kv.Value.y * kv.Value.z)
                    .Select(kv => kv.Key));

            foreach (var t in order)
            {
                if (!volumesByType.TryGetValue(t, out var list) || list.Count == 0) continue;
                int idx = Random.Range(0, list.Count);
                pos = list[idx].Item1; rot = list[idx].Item2;
                // Removing the slot keeps it from being handed out twice.
                list.RemoveAt(idx);
                return true;
            }
            // Every candidate list was empty or missing, so pos and rot keep their defaults.
            return false;
        }
    }
}
