using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Cats
{
    /// <summary>
    /// Runs after the host's valuable setup so the vanilla layout exists before the cats are
    /// placed.
    /// </summary>
    [HarmonyPatch(typeof(ValuableDirector), "SetupHost")]
    internal static class SpawnPatch
    {
        /// <summary>
        /// Written by the controlled spawn pass and read once it finishes to decide whether the
        /// naming pass runs.
        /// </summary>
        private static int _catsSpawned;

        /// <summary>
        /// Keyed by exact volume world position, so lookups that come from a float round trip need
        /// the tolerance in SwitchAt.
        /// </summary>
        private static Dictionary<Vector3, ValuablePropSwitch> _switchMap;

        [HarmonyPostfix]
        private static void Postfix(ValuableDirector __instance)
        {
            // An exception here would surface inside the game's own SetupHost flow, so it is
            // logged and swallowed instead.
            try { PostfixBody(__instance); }
            catch (Exception e) { CatsPlugin.Log.LogError($"[Cats] SpawnPatch failed: {e}"); }
        }

        private static void PostfixBody(ValuableDirector director)
        {
            // Only the host decides spawns, because clients receive the networked objects.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            RunManager runManager = RunManager.instance;
            Level currentLevel = runManager.levelCurrent;
            if (currentLevel == runManager.levelMainMenu
                || currentLevel == runManager.levelLobbyMenu
                || currentLevel == runManager.levelLobby)
            {
                return;
            }

            // Spawning and the config send both go through Photon and need a room.
            if (!PhotonNetwork.InRoom)
            {
                return;
            }
            CatsPlugin.TrySendConfig();

            // Capture volumes BEFORE the coroutine so we have a stable list even if
            // vanilla spawns stuff at the same spots in the meantime
            Dictionary<ValuableVolume.Type, List<Tuple<Vector3, Quaternion>>> volumesByType = new();
            foreach (ValuableVolume vol in GameObject.FindObjectsOfType<ValuableVolume>())
            {
                if (!volumesByType.ContainsKey(vol.VolumeType))
                {
                    volumesByType[vol.VolumeType] = new();
                }
                volumesByType[vol.VolumeType].Add(Tuple.Create(vol.transform.position, vol.transform.rotation));
            }
            CatsPlugin.Log.LogDebug($"[Cats] captured {volumesByType.Values.Sum(l => l.Count)} volumes across {volumesByType.Count} types");

            director.StartCoroutine(LevelSpawnFlow(director, volumesByType, CatsPlugin.ControlledSpawning.Value));
        }

        // Owns the whole "after the level/map settles" routine for this run:
        // spawn cats — either the plugin's own controlled roll, or (in uncontrolled
        // mode) just waiting for the game's own volume rolls to land — then run the
        // guaranteed-spawn pass and, if any cat came out of this run, apply the
        // cosmetic cat names.
        private static IEnumerator LevelSpawnFlow(
            ValuableDirector director,
            Dictionary<ValuableVolume.Type, List<Tuple<Vector3, Quaternion>>> volumesByType,
            bool controlled)
        {
            // Uncontrolled mode has no spawn count, so naming defaults to on.
            bool nameCats = !controlled;

            // controlled mode counts what it spawned itself; uncontrolled mode
            // has no convenient count, so it always applies names
            if (controlled)
            {
                // Reset per run because the field is static and would otherwise carry over from
                // the last level.
                _catsSpawned = 0;
                yield return SpawnCats(director, volumesByType);
                nameCats = _catsSpawned > 0;
            }
            else
            {
                yield return WaitForValuablesToSettle();
            }

            bool guaranteedCat = false;
            // A failure here must not skip the naming pass below, so it is caught on its own.
            try { guaranteedCat = GuaranteedSpawns.Ensure(volumesByType); }
            catch (Exception e) { CatsPlugin.Log.LogError($"[Cats] GuaranteedSpawns failed: {e}"); }
            // brief settle wait so the naming pass sees the guaranteed spawns
            if (guaranteedCat)
            {
                yield return new WaitForSeconds(0.2f);
            }

            if (nameCats || guaranteedCat)
            {
                yield return CatsPlugin.Instance.AssignCatNames();
            }
        }

        // waits until the number of ValuableObjects in the scene stops changing,
        // used so other plugins that are still spawning don't get missed entirely
        private static IEnumerator WaitForValuablesToSettle()
        {
            // Starts at -1 so the first sample, even a count of 0, counts as a change rather than
            // as stable.
            int prev = -1;
            int stable = 0;
            float waited = 0f;
            // Needs three matching samples in a row and at least 1 second waited; with 0.2 s steps
            // the minimum is five polls, the first of which always resets.
            while (stable < 3 || waited < 1f)
            {
                yield return new WaitForSeconds(0.2f);
                waited += 0.2f;
                int count = GameObject.FindObjectsOfType<ValuableObject>().Length;
                if (count == prev)
                {
                    stable++;
                }
                else
                {
                    stable = 0;
                    prev = count;
                }
            }

            CatsPlugin.Log.LogDebug($"[Cats] stability check done — {prev} valuables in scene");
        }

        /// <summary>
        /// Removes, in place, candidate spots that are already taken or blocked by level geometry.
        /// Volume types missing from VolSizes skip only the geometry check.
        /// </summary>
        internal static void FilterVolumes(
            Dictionary<ValuableVolume.Type, List<Tuple<Vector3, Quaternion>>> volumesByType,
            IEnumerable<ValuableObject> existing,
            Func<Vector3, bool> skipGeoCheck = null)
        {
            // snapshot occupied positions once up front instead of iterating
            // FindObjectsOfType<ValuableObject>() for every single candidate check
            List<Vector3> occupied = new List<Vector3>();
            foreach (ValuableObject vo in existing)
            {
                if (vo != null)
                {
                    occupied.Add(vo.transform.position);
                }
            }

            foreach (List<Tuple<Vector3, Quaternion>> lst in volumesByType.Values)
            {
                lst.RemoveAll(v =>
                {
                    Vector3 p = v.Item1;
                    for (int i = 0; i < occupied.Count; i++)
                    {
                        // Squared distance under 1 means within 1 unit of an existing valuable.
                        if ((occupied[i] - p).sqrMagnitude < 1f)
                        {
                            return true;
                        }
                    }
                    return false;
                });
            }

            // also skip any volume position that sits inside level geometry
            // (wall/ceiling/floor) on the "Default" layer
            int geoMask = LayerMask.GetMask("Default");
            // Only used for the debug log line below.
            int geoSkipped = 0;
            foreach (KeyValuePair<ValuableVolume.Type, List<Tuple<Vector3, Quaternion>>> kvp in volumesByType)
            {
                if (!VolSizes.TryGetValue(kvp.Key, out Vector3 size))
                {
                    continue;
                }
                kvp.Value.RemoveAll(v =>
                {
                    // a prop switch currently revealing a real prop gets a
                    // free pass past the geometry check, since that prop's
                    // own collider would otherwise always overlap its own
                    // volume's box
                    if (skipGeoCheck != null && skipGeoCheck(v.Item1))
                    {
                        return false;
                    }
                    // The volume's position sits at the bottom-back of its box, so the centre is
                    // moved half the depth forward and half the height up in the volume's own
                    // rotation, plus 0.01 so the floor it rests on is not counted. For a Small
                    // volume with no rotation that is about (0, 0.26, 0.25) from the spot.
                    Vector3 geoCenter = v.Item1
                        + v.Item2 * Vector3.forward * (size.z / 2f)
                        + v.Item2 * Vector3.up * (size.y / 2f)
                        + Vector3.up * 0.01f;
                    if (Physics.OverlapBox(geoCenter, size / 2f, v.Item2, geoMask, QueryTriggerInteraction.Ignore).Length > 0)
                    {
                        geoSkipped++;
                        return true;
                    }
                    return false;
                });
            }
            if (geoSkipped > 0)
            {
                CatsPlugin.Log.LogDebug($"[Cats] {geoSkipped} volumes blocked by geometry");
            }
        }


        /// <summary>
        /// Box extents per volume type used for the geometry overlap test; these are full sizes and
        /// are halved before the query.
        /// </summary>
        internal static readonly Dictionary<ValuableVolume.Type, Vector3> VolSizes = new()
        {
            { ValuableVolume.Type.Tiny,     new Vector3(0.25f,  0.25f, 0.25f) },
            { ValuableVolume.Type.Small,    new Vector3(0.5f,   0.5f,  0.5f)  },
            { ValuableVolume.Type.Medium,   new Vector3(0.826f, 1.0f,  0.826f) },
            { ValuableVolume.Type.Big,      new Vector3(1.25f,  1.5f,  1.25f) },
            { ValuableVolume.Type.Wide,     new Vector3(3f,     2.4f,  1.2f)  },
            { ValuableVolume.Type.Tall,     new Vector3(2.4f,   3f,    1.2f)  },
            { ValuableVolume.Type.VeryTall, new Vector3(1.25f,  3.5f,  1.25f) },
        };

        /// <summary>
        /// Includes inactive objects because a switch can hide its valuable volume until it is
        /// revealed.
        /// </summary>
        private static Dictionary<Vector3, ValuablePropSwitch> SwitchMap()
        {
            Dictionary<Vector3, ValuablePropSwitch> map = new();
            foreach (ValuableVolume vol in UnityEngine.Object.FindObjectsByType<ValuableVolume>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                ValuablePropSwitch sw = vol.GetComponentInParent<ValuablePropSwitch>(includeInactive: true);
                if (sw != null)
                {
                    map[vol.transform.position] = sw;
                }
            }
            return map;
        }

        /// <summary>
        /// Rebuilds the cache when it is missing, and always on the second pass, so switches
        /// created after the cache was built are still found; returns null only after both passes
        /// miss.
        /// </summary>
        internal static ValuablePropSwitch SwitchAt(Vector3 pos)
        {
            // cached — FindObjectsByType + GetComponentInParent on every volume is
            // O(volumes × ancestors). Rebuild once if the first lookup misses.
            for (int i = 0; i < 2; i++)
            {
                if (i == 1 || _switchMap == null)
                {
                    _switchMap = SwitchMap();
                }
                foreach (KeyValuePair<Vector3, ValuablePropSwitch> kvp in _switchMap)
                {
                    // Squared threshold of 0.01 means within 0.1 units.
                    if (kvp.Value != null && (kvp.Key - pos).sqrMagnitude < 0.01f)
                    {
                        return kvp.Value;
                    }
                }
            }
            return null;
        }

        private static bool IsAllowedOnLevel(CatRarity cr, SpawnLevel currentLevel)
        {
            // A cat with no levels set is allowed everywhere.
            return cr.spawnLevels == SpawnLevel.None || (cr.spawnLevels & currentLevel) != 0;
        }

        private static IEnumerator SpawnCats(ValuableDirector director, Dictionary<ValuableVolume.Type, List<Tuple<Vector3, Quaternion>>> volumesByType)
        {
            CatsPlugin.Log.LogDebug("[Cats] SpawnCats coroutine started");

            // lazy-init fallback in case the prefab names were not baked yet
            if (CatsPlugin.CatPrefabNames.Count == 0)
            {
                CatsPlugin.BakeItemAttributesIntoCatPrefabs();
            }

            // Lets other spawners finish first so their valuables count as occupied and the
            // natural cats below are all found.
            yield return WaitForValuablesToSettle();

            SpawnLevel currentLevel = CatsPlugin.CurrentSpawnLevel();

            // filter pool to the cats allowed on this level
            List<PrefabRef> pool = REPOLib.Modules.Valuables.RegisteredValuables
                .Where(v => CatsPlugin.CatPrefabNames.Contains(v.PrefabName)
                    && (v.Prefab == null || IsAllowedOnLevel(v.Prefab.GetComponent<CatRarity>(), currentLevel)))
                .ToList();

            if (pool.Count == 0)
            {
                CatsPlugin.Log.LogWarning("[Cats] cat pool is empty, nothing to spawn");
                yield break;
            }

            // Delete any cat the game's own volume roll already placed, so the
            // controlled roll below decides every cat
            ValuableObject[] existing = GameObject.FindObjectsOfType<ValuableObject>();

            int deleted = 0;
            foreach (ValuableObject vo in existing)
            {
                if (CatsPlugin.IsCat(vo.gameObject.name))
                {
                    // Networked destroy so the removal reaches every client.
                    PhotonNetwork.Destroy(vo.gameObject);
                    deleted++;
                }
            }
            if (deleted > 0)
            {
                CatsPlugin.Log.LogDebug($"[Cats] removed {deleted} naturally spawned cats");
                // A short wait so the destroyed objects have left the scene before it is scanned
                // again for occupied spots.
                yield return new WaitForSeconds(0.1f);
                existing = GameObject.FindObjectsOfType<ValuableObject>();
            }

            // Lookup here is by exact position, unlike SwitchAt.
            Dictionary<Vector3, ValuablePropSwitch> switches = SwitchMap();
            // only switches whose PropParent is actually active count as
            // revealing a real prop
            Func<Vector3, ValuablePropSwitch> propShowing = p =>
            {
                if (switches.TryGetValue(p, out ValuablePropSwitch sw)
                    && sw.PropParent != null && sw.PropParent.activeSelf)
                {
                    return sw;
                }
                return null;
            };
            // skipGeoCheck lets volumes under a switch revealing a real prop through
            // — that prop's own collider would otherwise overlap its own volume box
            FilterVolumes(volumesByType, existing, p => propShowing(p) != null);

            int total = CatsPlugin.CommonWeight.Value + CatsPlugin.UncommonWeight.Value + CatsPlugin.RareWeight.Value + CatsPlugin.CustomWeight.Value;
            // Range(0, total) needs a positive total; zero or negative weights would give an empty
            // or invalid range.
            if (total <= 0)
            {
                CatsPlugin.Log.LogWarning("[Cats] all weights are 0, nothing to spawn");
                yield break;
            }

            // bucket this level's allowed pool by rarity directly from each prefab's own CatRarity component
            List<PrefabRef> commons   = new List<PrefabRef>();
            List<PrefabRef> uncommons = new List<PrefabRef>();
            List<PrefabRef> rares     = new List<PrefabRef>();
            List<PrefabRef> customs   = new List<PrefabRef>();
            foreach (PrefabRef v in pool)
            {
                // A cat whose prefab is null, which the pool filter keeps, has no rarity to bucket by
                // and could not be spawned.
                if (v.Prefab == null) continue;
                switch (v.Prefab.GetComponent<CatRarity>().rarity)
                {
                    case Rarity.Common: commons.Add(v); break;
                    case Rarity.Uncommon: uncommons.Add(v); break;
                    case Rarity.Rare: rares.Add(v); break;
                    case Rarity.Custom: customs.Add(v); break;
                }
            }

            int spawns = CatsPlugin.SpawnCount.Value;
            int actuallySpawned = 0;
            int attempts = 0;
            // The attempt cap stops the loop when rolls keep hitting empty buckets or used-up
            // volume types, so fewer than SpawnCount cats may appear.
            while (actuallySpawned < spawns && attempts < 60)
            {
                attempts++;
                // Integer range is max-exclusive, so roll falls in 0..total-1. With weights
                // 60/30/10/0 a roll of 85 lands in Uncommon.
                int roll = UnityEngine.Random.Range(0, total);

                Rarity chosen;
                var wCommon   = CatsPlugin.CommonWeight.Value;
                var wUncommon = CatsPlugin.UncommonWeight.Value;
                var wRare     = CatsPlugin.RareWeight.Value;

                if (roll < wCommon)                        chosen = Rarity.Common;
                else if (roll < wCommon + wUncommon)       chosen = Rarity.Uncommon;
                else if (roll < wCommon + wUncommon + wRare) chosen = Rarity.Rare;
                else                                       chosen = Rarity.Custom;

                List<PrefabRef> bucket = chosen == Rarity.Rare ? rares
                    : chosen == Rarity.Uncommon ? uncommons
                    : chosen == Rarity.Common ? commons
                    : customs;

                if (bucket.Count == 0)
                {
                    CatsPlugin.Log.LogDebug($"[Cats] rolled {chosen} but that pool is empty");
                    continue;
                }

                PrefabRef prefab = bucket[UnityEngine.Random.Range(0, bucket.Count)];
                ValuableObject valuableComponent = prefab.Prefab != null ? prefab.Prefab.GetComponent<ValuableObject>() : null;
                if (valuableComponent == null)
                {
                    continue;
                }

                // point to a random volume for the chosen cat's own valuableComponent size
                // so it fits its spot instead of being forced into a Tiny one
                if (!volumesByType.TryGetValue(valuableComponent.volumeType, out List<Tuple<Vector3, Quaternion>> volumes) || volumes.Count == 0)
                {
                    CatsPlugin.Log.LogDebug($"[Cats] no volumes left for {prefab.PrefabName} (type {valuableComponent.volumeType})");
                    continue;
                }
                int volumeIndex = UnityEngine.Random.Range(0, volumes.Count);
                CatsPlugin.Log.LogInfo($"[Cats] spawning {prefab.PrefabName} at volume slot {volumeIndex}");
                Vector3 spawnPos = volumes[volumeIndex].Item1;
                REPOLib.Modules.Valuables.SpawnValuable(prefab, spawnPos, volumes[volumeIndex].Item2);
                // Removing the spot stops two cats from being placed on the same volume.
                volumes.RemoveAt(volumeIndex);
                actuallySpawned++;

                // if this volume is mounted on a model prop (e.g. a fridge), reveal it
                // from under the prop at the exact moment the cat spawns
                ValuablePropSwitch sw = propShowing(spawnPos);
                if (sw != null)
                {
                    // Only switches already showing their prop are flipped here, so that the cat
                    // appears and the prop is hidden.
                    sw.SetValuableActive(true);
                    // propagate to every other client
                    CatsPlugin.HidePropSwitchEvent.RaiseEvent(
                        spawnPos.x.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "," + spawnPos.y.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "," + spawnPos.z.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                        REPOLib.Modules.NetworkingEvents.RaiseOthers, SendOptions.SendReliable);
                    CatsPlugin.Log.LogDebug($"[Cats] hid prop switch {sw.name} for {prefab.PrefabName}");
                }
            }

            CatsPlugin.Log.LogInfo($"[Cats] spawned {actuallySpawned}/{spawns} cats ({attempts} attempts)");
            _catsSpawned = actuallySpawned;
        }

    }
}
