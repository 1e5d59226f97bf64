/*
 * Harmony patches for the mod's cat valuables, plus a few guards on game code. When a cat's
 * ItemAttributes wakes up, it gets an item name and a material variant. The variant is chosen on
 * the host, stored in CatsPlugin.AssignedVariants under the PhotonView ID, and sent to other
 * clients by event. Icon generation briefly puts the variant into the object name so each variant
 * gets its own icon cache entry. Eating Meoffin or Catcake treats fills the TreatBuffs state,
 * which the footstep, landing and voice patches read through the shared HushRadiusPatch.Quiet flag
 * to shrink enemy investigate radii.
 */
using System.IO;
using REPOLib.Modules;
using Random = UnityEngine.Random;
using static UnityEngine.Application;
using Object = UnityEngine.Object;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Cats
{
    // Creates missing attributes first, since Start can run while they are still missing.
    [HarmonyPatch(typeof(ValuableObject), nameof(ValuableObject.Start))]
    internal static class AttributesPatch
    {
        /// <summary>
        /// Only cat objects without an ItemAttributes get one, so a prefab that already carries the
        /// component never ends up with two.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(ValuableObject __instance)
        {
            if (!CatsPlugin.IsCat(__instance.gameObject.name))
                return;
            if (__instance.gameObject.GetComponent<ItemAttributes>() != null)
                return;
            __instance.gameObject.AddComponent<ItemAttributes>();
        }
    }

    // Names and variants resolve here so the item script sees them before initialising.
    [HarmonyPatch(typeof(ItemAttributes), nameof(ItemAttributes.Awake))]
    internal static class AwakePatch
    {
        [HarmonyPrefix]
        private static void Prefix(ItemAttributes __instance)
        {
            // Runs the bake lazily, from the first ItemAttributes that wakes while CatPrefabNames
            // is still empty.
            if (CatsPlugin.CatPrefabNames.Count == 0)
                CatsPlugin.BakeItemAttributesIntoCatPrefabs();
            // A null type means the object is not a cat, so naming is skipped entirely.
            var type = CatsPlugin.GetCatType(__instance.gameObject.name);
            if (type == null)
                return;
            CatsPlugin.TrySendConfig();
            // Awake can run before any item is assigned, so an Item and its Value are created here
            // so the name below has somewhere to go.
            if (__instance.item == null)
            {
                __instance.item = ScriptableObject.CreateInstance<Item>();
                __instance.item.value = ScriptableObject.CreateInstance<Value>();
            }
            // Name priority is the name synced for this view ID, then the type's default name,
            // then a random pick from the configured comma list.
            var view = __instance.GetComponent<PhotonView>();
            if (view != null && CatsPlugin.AssignedNames.TryGetValue(view.ViewID, out var assigned))
                __instance.item.itemName = assigned;
            else if (CatsPlugin.DefaultNames.TryGetValue(type, out var defaultName))
                __instance.item.itemName = defaultName;
            else
            {
                // For example, "Tom, , Felix" gives ["Tom", "Felix"]. A missing config entry gives
                // "", which splits to one empty string that the Length filter removes, leaving no
                // names.
                var names = (CatsPlugin.DisplayNames.TryGetValue(type, out var c) ? c.Value : "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                // The int overload of Random.Range excludes its upper bound, so the index runs
                // from 0 to Length - 1. With no names the item name becomes "".
                __instance.item.itemName = names.Length > 0 ? names[Random.Range(0, names.Length)] : "";
            }
        }

        // Applies the synced material variant, or picks and broadcasts one on the host, then drops the cached icon for it.
        [HarmonyPostfix]
        private static void Postfix(ItemAttributes __instance)
        {
            // Non-cats are not filtered out here, so any object with a PhotonView and
            // MaterialVariants passes. For those, type is null and the prefab name is used as the
            // key for PickVariant.
            var type = CatsPlugin.GetCatType(__instance.gameObject.name);
            var view = __instance.GetComponent<PhotonView>();
            if (view == null)
                return;
            var variants = __instance.GetComponentInChildren<MaterialVariants>();
            if (variants == null || variants.variants == null || variants.variants.Length == 0)
                return;
            // Particle system renderers are left out so their materials are not replaced with the
            // variant material.
            var renderers = __instance.GetComponentsInChildren<Renderer>().Where(r => r is not ParticleSystemRenderer).ToArray();
            if (renderers.Length == 0)
                return;
            var applied = false;
            // Clients that already hold a synced index just apply it. The index is used directly,
            // so it must be within the variants array.
            if (CatsPlugin.AssignedVariants.TryGetValue(view.ViewID, out var v))
            {
                foreach (var r in renderers) r.material = variants.variants[v];
                applied = true;
            }
            else if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                // Only the host or a singleplayer game picks. A client without a synced value
                // leaves applied false and changes nothing.
                v = CatsPlugin.PickVariant(type ?? __instance.gameObject.name, variants.variants.Length);
                CatsPlugin.AssignedVariants[view.ViewID] = v;
                foreach (var r in renderers) r.material = variants.variants[v];
                // The payload is "viewID=variant", e.g. "1001=2", sent reliably to the other
                // clients. The host has already stored its own copy on the line above.
                CatsPlugin.AssignVariantsEvent.RaiseEvent($"{view.ViewID}={v}", NetworkingEvents.RaiseOthers, SendOptions.SendReliable);
                applied = true;
            }
            if (applied)
            {
                // currentVariant is only touched when a variant was actually applied, so it keeps
                // its prior value otherwise.
                variants.currentVariant = v;
                // The cache file name is the lowercase prefab name with "(Clone)" removed plus "#"
                // and the variant, e.g. "Cat(Clone)" variant 2 becomes "cat#2".
                var iconName = __instance.gameObject.name.Replace("(Clone)", "").ToLowerInvariant() + "#" + v;
                // Any existing png at this cache path is removed, so an icon made for this name
                // and variant earlier is not left behind.
                var iconPath = Path.Combine(persistentDataPath, "Cache", "Icons", "Items", iconName + ".png");
                if (File.Exists(iconPath))
                    File.Delete(iconPath);
            }
        }
    }

    // Swaps the icon's name for a suffixed cache entry unique to this variant.
    [HarmonyPatch(typeof(ItemAttributes), nameof(ItemAttributes.GenerateIcon))]
    internal static class IconVariantPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ItemAttributes __instance, ref IEnumerator __result)
        {
            // Only objects with MaterialVariants or a TrailRenderer (inactive ones included) get
            // the wrapper; the rest keep the original coroutine.
            if (__instance.GetComponentInChildren<MaterialVariants>() == null
                && __instance.GetComponentInChildren<TrailRenderer>(true) == null)
                return;
            // Replaces the returned coroutine, so the caller steps through Wrap, which in turn
            // steps through the original.
            __result = Wrap(__instance, __result);
        }

        /// <summary>
        /// Steps the inner coroutine one MoveNext at a time. During each step, the object name
        /// carries the "#variant" suffix and trails are hidden. For example, "Cat(Clone)" with
        /// variant 2 becomes "Cat(Clone)#2", matching the "cat#2" form that AwakePatch deletes.
        /// </summary>
        static IEnumerator Wrap(ItemAttributes ia, IEnumerator inner)
        {
            var go = ia.gameObject;
            var pv = ia.GetComponent<PhotonView>();
            var trails = ia.GetComponentsInChildren<TrailRenderer>(true);
            while (true)
            {
                var saved = go.name;
                // Without a PhotonView or a synced variant, the name stays unchanged and only the
                // trail hiding applies.
                if (pv != null && CatsPlugin.AssignedVariants.TryGetValue(pv.ViewID, out var icv))
                    go.name = saved + "#" + icv;
                // The Unity bool check skips trail renderers that have been destroyed since the
                // array was taken.
                foreach (var tr in trails) if (tr) tr.forceRenderingOff = true;
                bool more;
                try { more = inner.MoveNext(); }
                finally
                {
                    // The finally block restores the name and trails even if the inner step
                    // throws, so the object never keeps the suffixed name.
                    go.name = saved;
                    // Clear drops the trail points, so a trail does not show a streak after being
                    // hidden.
                    foreach (var tr in trails) if (tr) { tr.forceRenderingOff = false; tr.Clear(); }
                }
                if (!more) break;
                // Yields the inner coroutine's value unchanged, so whoever runs the coroutine sees
                // the same waits as before.
                yield return inner.Current;
            }
            // Runs after the inner coroutine has finished. Objects without a PhotonView skip
            // FixIcon.
            if (pv != null) CatsPlugin.FixIcon(ia);
        }
    }

    // Syncs config and gives cats an item before Start; afterwards keeps them out of the spawned item list.
    [HarmonyPatch(typeof(ItemAttributes), nameof(ItemAttributes.Start))]
    internal static class StartPatch
    {
        [HarmonyPrefix]
        private static void Prefix(ItemAttributes __instance)
        {
            // Non-cats are left to the original Start.
            if (CatsPlugin.GetCatType(__instance.gameObject.name) == null)
                return;
            CatsPlugin.TrySendConfig();
            // AwakePatch normally creates the item already. This covers cats that reach Start
            // without one, giving them an empty name.
            if (__instance.item != null)
                return;
            var item = ScriptableObject.CreateInstance<Item>();
            item.value = ScriptableObject.CreateInstance<Value>();
            item.itemName = "";
            __instance.item = item;
        }


        /// <summary>
        /// After Start has run, the cat is taken out of ItemManager's spawned item list.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(ItemAttributes __instance)
        {
            if (CatsPlugin.GetCatType(__instance.gameObject.name) == null)
                return;
            var im = ItemManager.instance;
            // ItemManager.instance may not exist, so the removal is skipped when it is null.
            if (im != null) im.spawnedItems.Remove(__instance);
        }
    }

    // Borrows the battery bar prefab from another battery display when this one has none.
    [HarmonyPatch(typeof(BatteryVisualLogic), nameof(BatteryVisualLogic.BatteryBarsSet))]
    internal static class BatteryBarsPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(BatteryVisualLogic __instance)
        {
            // Returning true runs the original BatteryBarsSet.
            if (__instance.batteryBarPrefab != null) return true;
            // FindObjectsOfType searches only active objects, and the first other display with a
            // prefab is used.
            foreach (var other in Object.FindObjectsOfType<BatteryVisualLogic>())
                if (other != __instance && other.batteryBarPrefab != null)
                {
                    __instance.batteryBarPrefab = other.batteryBarPrefab;
                    return true;
                }
            // With no prefab found anywhere, the original is skipped instead of being run with a
            // null prefab.
            return false;
        }
    }

    // Meoffin makes the eater quieter and Catcake makes them faster, for the current level or the next one.
    internal static class TreatBuffs
    {
        /// <summary>
        /// For example, an investigate radius of 10 becomes 5 for a quiet player.
        /// </summary>
        internal const float QuietRadiusMultiplier = 0.5f; // share of the investigate radius kept while quiet
        internal const float SpeedMultiplier = 1.5f;
        /// <summary>
        /// Sets of steam IDs: pending entries wait for the next level, and active entries apply to
        /// the current one.
        /// </summary>
        static readonly HashSet<string> _quietPending = [], _quietActive = [];
        static readonly FieldInfo _steamID = AccessTools.Field(typeof(PlayerAvatar), "steamID");
        static readonly FieldInfo _isLocal = AccessTools.Field(typeof(PlayerAvatar), "isLocal");
        static readonly FieldInfo _origMove = AccessTools.Field(typeof(PlayerController), "playerOriginalMoveSpeed");
        static readonly FieldInfo _origSprint = AccessTools.Field(typeof(PlayerController), "playerOriginalSprintSpeed");
        static readonly FieldInfo _origCrouch = AccessTools.Field(typeof(PlayerController), "playerOriginalCrouchSpeed");
        /// <summary>
        /// Speed state is only ever set for the local player, since it changes the local
        /// PlayerController.
        /// </summary>
        static bool _fastPending, _fastActive;
        /// <summary>
        /// The controller already boosted, kept so the same instance is never scaled twice.
        /// </summary>
        static PlayerController _boosted;

        /// <summary>
        /// Matches on the Item asset's name, not itemName. A name containing "Meoffin" counts as
        /// quiet and is checked first; "Catcake" counts as fast.
        /// </summary>
        internal static bool IsTreat(ItemHealthPack hp, out bool quiet)
        {
            var item = hp.GetComponent<ItemAttributes>()?.item;
            var name = item != null ? item.name : "";
            quiet = name.Contains("Meoffin");
            return quiet || name.Contains("Catcake");
        }

        /// <summary>
        /// A cheap check that lets the voice patch skip reflection when no one is quiet.
        /// </summary>
        internal static bool HasQuiet => _quietActive.Count > 0;
        internal static bool IsQuiet(PlayerAvatar pa) => _quietActive.Count > 0 && pa != null
            && _steamID.GetValue(pa) is string id && _quietActive.Contains(id);

        /// <summary>
        /// Quiet is tracked by steam ID for any player, while speed is granted only when the eater
        /// is the local avatar. A quiet treat with no readable ID stores nothing but is still
        /// logged.
        /// </summary>
        internal static void Grant(PlayerAvatar pa, bool quiet)
        {
            if (pa == null) return;
            // Eating during a level applies the buff now; eating anywhere else queues it for the
            // next level.
            var active = SemiFunc.RunIsLevel();
            var id = _steamID.GetValue(pa) as string;
            if (quiet) { if (id != null) (active ? _quietActive : _quietPending).Add(id); }
            else if ((bool)_isLocal.GetValue(pa))
            {
                if (active) { _fastActive = true; ApplySpeed(PlayerController.instance); }
                else _fastPending = true;
            }
            CatsPlugin.Log.LogInfo($"[Cats] {(quiet ? "Meoffin" : "Catcake")} eaten by {id} - {(active ? "active for this level" : "queued for next level")}");
        }

        /// <summary>
        /// Runs on every PlayerController.Start. Active buffs always end, and pending ones are
        /// promoted only when the new scene is a level.
        /// </summary>
        internal static void OnLevelStart(PlayerController pc)
        {
            _quietActive.Clear();
            _fastActive = false;
            // Outside a level, the pending buffs stay queued for a later level.
            if (!SemiFunc.RunIsLevel()) return;
            _quietActive.UnionWith(_quietPending);
            _quietPending.Clear();
            _fastActive = _fastPending;
            _fastPending = false;
            if (_fastActive) ApplySpeed(pc);
        }

        // Scales both the original and the current speeds, once per controller.
        static void ApplySpeed(PlayerController pc)
        {
            // A new controller instance in a later level is a different object, so it passes this
            // check and gets boosted again.
            if (pc == null || pc == _boosted) return;
            _boosted = pc;
            _origMove.SetValue(pc, (float)_origMove.GetValue(pc) * SpeedMultiplier);
            _origSprint.SetValue(pc, (float)_origSprint.GetValue(pc) * SpeedMultiplier);
            _origCrouch.SetValue(pc, (float)_origCrouch.GetValue(pc) * SpeedMultiplier);
            pc.MoveSpeed *= SpeedMultiplier;
            pc.SprintSpeed *= SpeedMultiplier;
            pc.CrouchSpeed *= SpeedMultiplier;
        }
    }

    // Each client decides for itself; the buffs live on the client too.
    [HarmonyPatch(typeof(ItemHealthPack), nameof(ItemHealthPack.UsedRPC))]
    internal static class TreatUsedPatch
    {
        static readonly FieldInfo _used = AccessTools.Field(typeof(ItemHealthPack), "used");
        static readonly FieldInfo _togglePlayer = AccessTools.Field(typeof(ItemToggle), "playerTogglePhotonID");

        [HarmonyPostfix]
        private static void Postfix(ItemHealthPack __instance)
        {
            // The postfix runs on every client that gets the RPC, and only acts once the used flag
            // is set.
            if (!(bool)_used.GetValue(__instance)) return;
            if (!TreatBuffs.IsTreat(__instance, out var quiet)) return;
            // Finds the avatar from the toggling player's Photon ID. Grant returns early if that
            // lookup gives null.
            TreatBuffs.Grant(SemiFunc.PlayerAvatarGetFromPhotonID((int)_togglePlayer.GetValue(__instance.GetComponent<ItemToggle>())), quiet);
        }
    }

    // Lets the host mark a treat as eaten when the player is already at full health.
    [HarmonyPatch(typeof(ItemHealthPack), "Update")]
    internal static class TreatFullHpPatch
    {
        static readonly AccessTools.FieldRef<ItemHealthPack, ItemToggle> _itemToggle = AccessTools.FieldRefAccess<ItemHealthPack, ItemToggle>("itemToggle");
        static readonly AccessTools.FieldRef<ItemHealthPack, bool> _used = AccessTools.FieldRefAccess<ItemHealthPack, bool>("used");
        static readonly FieldInfo _togglePlayer = AccessTools.Field(typeof(ItemToggle), "playerTogglePhotonID");
        static readonly FieldInfo _health = AccessTools.Field(typeof(PlayerHealth), "health");
        static readonly FieldInfo _maxHealth = AccessTools.Field(typeof(PlayerHealth), "maxHealth");
        static readonly FieldInfo _instanceName = AccessTools.Field(typeof(ItemAttributes), "instanceName");
        static readonly MethodInfo _usedRPC = AccessTools.Method(typeof(ItemHealthPack), nameof(ItemHealthPack.UsedRPC));

        [HarmonyPrefix]
        private static bool Prefix(ItemHealthPack __instance)
        {
            var toggle = _itemToggle.Invoke(__instance);
            // Let the original Update run unless the item is toggled on and not yet used.
            if (toggle == null || !toggle.toggleState || _used.Invoke(__instance))
                return true;
            // Only the host or singleplayer consumes the treat early, and never in the shop.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || SemiFunc.RunIsShop())
                return true;
            if (!TreatBuffs.IsTreat(__instance, out _))
                return true;
            var player = SemiFunc.PlayerAvatarGetFromPhotonID((int)_togglePlayer.GetValue(toggle));
            if (player == null)
                return true;
            // Below max health, the original Update handles the treat as it would any health pack.
            if ((int)_health.GetValue(player.playerHealth) < (int)_maxHealth.GetValue(player.playerHealth))
                return true;
            // At full health the treat is consumed here: it is removed from the saved items by its
            // instance name, then marked used.
            StatsManager.instance.ItemRemove((string)_instanceName.GetValue(__instance.GetComponent<ItemAttributes>()));
            if (SemiFunc.IsMultiplayer())
                __instance.GetComponent<PhotonView>().RPC("UsedRPC", RpcTarget.All);
            else
                _usedRPC.Invoke(__instance, [new PhotonMessageInfo()]);
            toggle.ToggleDisable(true);
            // Skips the original Update for this frame after the treat is consumed.
            return false;
        }
    }

    // Moves queued buffs into effect when a level starts.
    [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.Start))]
    internal static class TreatLevelPatch
    {
        [HarmonyPostfix]
        private static void Postfix(PlayerController __instance)
        {
            // PlayerController.Start serves as the level start signal for promoting queued buffs.
            TreatBuffs.OnLevelStart(__instance);
        }
    }

    // Shrinks the investigate radius while noise from a quiet player is handled.
    [HarmonyPatch(typeof(EnemyDirector), nameof(EnemyDirector.SetInvestigate))]
    internal static class HushRadiusPatch
    {
        /// <summary>
        /// A shared flag, set just before and cleared just after the footstep, landing and voice
        /// calls, so only SetInvestigate calls made inside them are shrunk.
        /// </summary>
        internal static bool Quiet;

        [HarmonyPrefix]
        private static void Prefix(ref float radius)
        {
            if (Quiet) radius *= TreatBuffs.QuietRadiusMultiplier;
        }
    }

    // Arms the quiet flag around each footstep.
    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.Footstep))]
    internal static class HushFootstepPatch
    {
        /// <summary>
        /// Sets the flag only for an avatar that is quiet in the current level.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(PlayerAvatar __instance) => HushRadiusPatch.Quiet = TreatBuffs.IsQuiet(__instance);

        [HarmonyPostfix]
        private static void Postfix() => HushRadiusPatch.Quiet = false;
    }

    // Landing can start an investigation too.
    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.LandRPC))]
    internal static class HushLandPatch
    {
        /// <summary>
        /// Same arming as the footstep patch, around the landing RPC.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(PlayerAvatar __instance) => HushRadiusPatch.Quiet = TreatBuffs.IsQuiet(__instance);

        [HarmonyPostfix]
        private static void Postfix() => HushRadiusPatch.Quiet = false;
    }

    // Voice noise is detected by enemies too. Host side only.
    [HarmonyPatch(typeof(PlayerVoiceChat), nameof(PlayerVoiceChat.Update))]
    internal static class HushVoicePatch
    {
        static readonly FieldInfo _playerAvatar = AccessTools.Field(typeof(PlayerVoiceChat), "playerAvatar");

        [HarmonyPrefix]
        private static void Prefix(PlayerVoiceChat __instance)
        {
            // On clients, or with no quiet players, the flag is left untouched.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !TreatBuffs.HasQuiet) return;
            // If the field holds no PlayerAvatar, IsQuiet returns false.
            HushRadiusPatch.Quiet = TreatBuffs.IsQuiet(_playerAvatar.GetValue(__instance) as PlayerAvatar);
        }

        [HarmonyPostfix]
        private static void Postfix() => HushRadiusPatch.Quiet = false;
    }

    // Stops charging a battery that has no battery display.
    [HarmonyPatch(typeof(ItemBattery), nameof(ItemBattery.BatteryChargeStartRPC))]
    internal static class ItemBatteryChargePatch
    {
        static readonly FieldInfo _bvl = AccessTools.Field(typeof(ItemBattery), "batteryVisualLogic");
        static readonly FieldInfo _isCharging = AccessTools.Field(typeof(ItemBattery), "isCharging");

        [HarmonyPostfix]
        private static void Postfix(ItemBattery __instance)
        {
            // Without a battery display, the charging flag that the RPC set is turned back off.
            if (_bvl.GetValue(__instance) == null)
                _isCharging.SetValue(__instance, false);
        }
    }

    // Instantiates the extra network prefabs directly, inactive, instead of through the pool.
    [HarmonyPatch]
    internal static class MultiplayerPoolFallbackPatch
    {
        /// <summary>
        /// Looks up the class by name, and picks the overload that takes a string, a Vector3 and a
        /// Quaternion.
        /// </summary>
        static MethodBase TargetMethod() =>
            AccessTools.Method(AccessTools.TypeByName("MultiplayerPool"), "Instantiate", [typeof(string), typeof(Vector3), typeof(Quaternion)]);

        [HarmonyPrefix]
        private static bool Prefix(string prefabId, Vector3 position, Quaternion rotation, ref GameObject __result)
        {
            // Prefab IDs not in the extra list go through the original pool.
            if (Array.IndexOf(CatsPlugin._extraNetworkPrefabNames, prefabId) < 0)
                return true;
            // An ID in the list that REPOLib has not registered, or has registered as null, also
            // falls back to the pool.
            if (!NetworkPrefabs.Prefabs.TryGetValue(prefabId, out var prefab) || prefab == null)
                return true;
            __result = Object.Instantiate(prefab, position, rotation);
            // The object is returned inactive and the pool is skipped.
            __result.SetActive(false);
            return false;
        }
    }

    // Swallows exceptions from localized string lookups and returns null instead.
    [HarmonyPatch]
    internal static class LocalizedAssetCrashGuard
    {
        /// <summary>
        /// Patches every declared overload named GetLocalizedString on LocalizedAsset.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods() =>
            AccessTools.GetDeclaredMethods(AccessTools.TypeByName("LocalizedAsset")).Where(m => m.Name == "GetLocalizedString");

        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception, ref string __result)
        {
            // Returning null from a Harmony finalizer suppresses the exception. A call that threw
            // then returns null, and normal calls keep their result.
            if (__exception == null) return null;
            __result = null;
            return null;
        }
    }

    // Remembers the buildup sounds of the cat laser pointer.
    [HarmonyPatch(typeof(ItemGunLaser), nameof(ItemGunLaser.Start))]
    internal static class CatGunSoundPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ItemGunLaser __instance)
        {
            // StartsWith also matches clones, such as "Lazer Pointer 9000(Clone)".
            if (__instance.gameObject.name.StartsWith("Lazer Pointer 9000"))
                BuildupSounds.Add(__instance.soundBuildup);
        }

        /// <summary>
        /// A HashSet, so a sound added twice is kept once. The code here only ever adds to it.
        /// </summary>
        internal static readonly HashSet<Sound> BuildupSounds = [];
    }

    /// <summary>
    /// Forces a pitch multiplier of 1 whenever a recorded laser pointer buildup sound starts
    /// looping, and leaves other sounds unchanged.
    /// </summary>
    [HarmonyPatch(typeof(Sound), nameof(Sound.PlayLoop))]
    internal static class CatGunPitchPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Sound __instance, ref float pitchMultiplier)
        {
            if (CatGunSoundPatch.BuildupSounds.Contains(__instance))
                pitchMultiplier = 1f;
        }
    }

    // Keeps promptName synced with the item when config changes the item name.
    [HarmonyPatch(typeof(ItemAttributes), nameof(ItemAttributes.ShowingInfo))]
    internal static class CatNamePatch
    {
        private static readonly FieldInfo _promptName = AccessTools.Field(typeof(ItemAttributes), "promptName");
        /// <summary>
        /// Caches the last instance and whether it is a cat, so repeated calls for the same item
        /// skip the name check.
        /// </summary>
        private static ItemAttributes _last;
        private static bool _lastIsCat;
        [HarmonyPostfix]
        private static void Postfix(ItemAttributes __instance)
        {
            if (__instance.item == null)
                return; // Start hasn't run yet
            if (__instance != _last)
            {
                _last = __instance;
                _lastIsCat = CatsPlugin.IsCat(__instance.gameObject.name);
            }
            // Copies the item name every call, so a name changed later shows in the prompt.
            if (_lastIsCat)
                _promptName.SetValue(__instance, __instance.item.itemName);
        }
    }
    
    // Plays the cat's sound when a locally held cat is toggled on.
    [HarmonyPatch(typeof(ItemToggle), nameof(ItemToggle.ToggleItemLogic))]
    internal static class SoundPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ItemToggle __instance, bool toggle)
        {
            // Only switching on plays the sound; switching off does nothing.
            if (!toggle) return;
            if (!CatsPlugin.IsCat(__instance.gameObject.name)) return;
            PhysGrabObject physgrab = __instance.GetComponent<PhysGrabObject>();
            // Only the client whose player is holding the cat plays the sound.
            if (physgrab == null || !physgrab.grabbedLocal) return;
            AudioSource audio = __instance.GetComponent<AudioSource>();
            // Plays the AudioSource on the cat's own GameObject, if it has one.
            if (audio != null) audio.Play();
        }
    }

}
