/*
 * Sets up a BepInEx plugin for REPO cat valuables and keeps their names and skins in sync across a
 * Photon room. Awake binds the settings, creates the networked events, patches with Harmony and
 * starts a coroutine that bakes cat prefabs once REPOLib has valuables registered. Baking records
 * cat prefab names, which GetCatType then matches against live object names. Each level,
 * TrySendConfig resets the per-level maps, and the host gathers every player's name settings in
 * _receivedConfigs. AssignCatNames picks one name per cat from that pool and broadcasts it, and
 * variant assignments are applied to renderers and icons on receipt. LatePresetPatch records which
 * valuable presets are still unknown when REPOLib registers a valuable.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib;
using REPOLib.Modules;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Cats
{
    /// <summary>
    /// Plugin entry point; nearly all state is static so the event handlers and Harmony patches can
    /// reach it without an instance.
    /// </summary>
    [BepInPlugin("zalretix.cats", "Cats", "2.12.0")]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public class CatsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake; static methods use it for Config access and for starting coroutines.
        /// </summary>
        public static CatsPlugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// These entries are bound once in Awake and read through the static fields; the bound
        /// ranges clamp what the config file can hold.
        /// </summary>
        public static ConfigEntry<bool> ControlledSpawning;
        public static ConfigEntry<int> SpawnCount, CommonWeight, UncommonWeight, RareWeight, CustomWeight;
        public static ConfigEntry<float> BananipSpeedMultiplier, BananipVignetteIntensity, BananipLensDistortionIntensity,
            BananipFovPulseAmount, BananipFovPulseSpeed, BananipJoltInterval, BananipJoltStrength;

        /// <summary>
        /// Keyed by cat or prefab name; each value holds comma-separated names. PackConfig
        /// serialises exactly these entries, so whatever baking adds or removes here changes what
        /// gets sent to the host.
        /// </summary>
        internal static readonly Dictionary<string, ConfigEntry<string>> DisplayNames = new Dictionary<string, ConfigEntry<string>>();
        /// <summary>
        /// Prefabs whose CatRarity supplies a defaultName; these lose their name config entry
        /// during baking.
        /// </summary>
        internal static readonly Dictionary<string, string> DefaultNames = new Dictionary<string, string>();
        /// <summary>
        /// Bound in Awake before any prefab is known, so these entries exist in the config file
        /// from the first launch.
        /// </summary>
        private static readonly string[] _displayNameCats = { "Alien Cat", "Black Cat", "Blue Point", "Calico", "Cyberpunk Cat", "Galaxy Cat", "Gray Tabby",
            "Munchkin", "Orange Tabby", "Pallas Cat", "Photosynthesis Cat", "Pink Cat", "Russian Blue", "Scottish Fold", "Siamese", "Sphynx", "Tortoise", "Tuxedo", "White Cat" };

        // Prefabs that aren't valuables but still need to be registered as network prefabs.
        internal static readonly string[] _extraNetworkPrefabNames = { "Cat Staff Fight Cloud", "Blue Orb Impact" };
        /// <summary>
        /// Latches so the extra prefabs are registered at most once, even if baking runs again.
        /// </summary>
        private static bool _extraNetworkPrefabsRegistered;

        // Filled in BakeItemAttributesIntoCatPrefabs(), used to recognise cats by name
        internal static readonly HashSet<string> CatPrefabNames = new HashSet<string>();
        /// <summary>
        /// ViewID to chosen name. The host fills it in AssignCatNames, every peer fills it in
        /// OnAssignNames, and TrySendConfig clears it on a level change.
        /// </summary>
        internal static readonly Dictionary<int, string> AssignedNames = new Dictionary<int, string>();

        // viewID -> chosen skin index for this level, shared with everyone
        internal static readonly Dictionary<int, int> AssignedVariants = new Dictionary<int, int>();
        // skins used by this cat type on previous/current level — current moves to prev on every reshuffle,
        // so a single-level reshuffle (shop doors) never repeats the same skin twice either
        private static Dictionary<string, HashSet<int>> _prevLevelVariants = new Dictionary<string, HashSet<int>>();
        /// <summary>
        /// Only the host rotates these in TrySendConfig, so PickVariant's avoidance history is
        /// meaningful on the host.
        /// </summary>
        private static Dictionary<string, HashSet<int>> _thisLevelVariants = new Dictionary<string, HashSet<int>>();

        // Host's received configs, keyed by actor number
        private static readonly Dictionary<int, string> _receivedConfigs = new Dictionary<int, string>();

        // Clients uses these to know when to send their config
        private static bool _sentThisLevel = false;
        /// <summary>
        /// Holds level name plus room name; any change is treated as a new level.
        /// </summary>
        private static string _lastLevel = "";

        public static NetworkedEvent ShareNamesEvent;   // Clients -> host: here are my settings
        public static NetworkedEvent AssignNamesEvent;   // Host -> All: here are the assigned names
        public static NetworkedEvent RequestConfigsEvent; // Host asking everyone else to send their configs
        public static NetworkedEvent AssignVariantsEvent; // Host -> All: here are the assigned skins
        public static NetworkedEvent HidePropSwitchEvent; // Any client -> All: turn off the switch you spawned a cat from

        /// <summary>
        /// The events are created before PatchAll, and the bake coroutine is started so baking
        /// waits for REPOLib rather than running during Awake.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            ControlledSpawning = Config.Bind("Controlled Spawning", "Controlled Spawning", false,
                "Take over spawning. On = Control spawning using count/weight settings below; Off = let the game spawn cats normally.");
            SpawnCount = Config.Bind("Controlled Spawning", "Spawn Count", 3,
                new ConfigDescription("How many cats appear per level.", new AcceptableValueRange<int>(0, 20)));
            CommonWeight = Config.Bind("Controlled Spawning", "Common Weight", 90,
                new ConfigDescription("Relative spawn weight for Common rarity cats. Higher = more frequent.", new AcceptableValueRange<int>(0, 100)));
            UncommonWeight = Config.Bind("Controlled Spawning", "Uncommon Weight", 60,
                new ConfigDescription("Relative spawn weight for Uncommon rarity cats. Higher = more frequent.", new AcceptableValueRange<int>(0, 100)));
            RareWeight = Config.Bind("Controlled Spawning", "Rare Weight", 20,
                new ConfigDescription("Relative spawn weight for Rare rarity cats. Higher = more frequent.", new AcceptableValueRange<int>(0, 100)));
            CustomWeight = Config.Bind("Controlled Spawning", "Custom Weight", 50,
                new ConfigDescription("Relative spawn weight for Custom rarity cats. Higher = more frequent.", new AcceptableValueRange<int>(0, 100)));

            BananipSpeedMultiplier = Config.Bind("Bananip", "Speed Multiplier", 1.8f,
                new ConfigDescription("Movement speed multiplier while holding the Bananip.", new AcceptableValueRange<float>(1f, 5f)));
            BananipVignetteIntensity = Config.Bind("Bananip", "Vignette Intensity", 0.8f,
                new ConfigDescription("Peak vignette darkness.", new AcceptableValueRange<float>(0f, 1f)));
            BananipLensDistortionIntensity = Config.Bind("Bananip", "Lens Distortion Intensity", 1f,
                new ConfigDescription("Peak lens distortion amount.", new AcceptableValueRange<float>(0f, 1f)));
            BananipFovPulseAmount = Config.Bind("Bananip", "FOV Pulse Amount", 20f,
                new ConfigDescription("Degrees the FOV pulses up and down.", new AcceptableValueRange<float>(0f, 30f)));
            BananipFovPulseSpeed = Config.Bind("Bananip", "FOV Pulse Speed", 1.6f,
                new ConfigDescription("Oscillations per second for FOV and vignette pulse.", new AcceptableValueRange<float>(0.1f, 10f)));
            BananipJoltInterval = Config.Bind("Bananip", "Jolt Interval", 4f,
                new ConfigDescription("Seconds between random movement jolts.", new AcceptableValueRange<float>(0.5f, 30f)));
            BananipJoltStrength = Config.Bind("Bananip", "Jolt Strength", 15f,
                new ConfigDescription("Force applied per jolt.", new AcceptableValueRange<float>(0f, 50f)));

            // An empty default means no name, because GetNames drops blank entries and
            // AssignCatNames skips cats with no candidates.
            foreach (string catKey in _displayNameCats)
                DisplayNames[catKey] = Config.Bind("Cat Names", catKey, "",
                    "Name shown when holding " + catKey + ". Comma-separate for random pick: Bob, Bill. Leave blank for no name.");

            // Every peer must create events with the same string names for Photon messages to
            // reach the matching handler.
            ShareNamesEvent = new NetworkedEvent("ShareNames", OnShareNames);
            AssignNamesEvent = new NetworkedEvent("AssignNames", OnAssignNames);
            RequestConfigsEvent = new NetworkedEvent("RequestConfigs", OnRequestConfigs);
            AssignVariantsEvent = new NetworkedEvent("AssignVariants", OnAssignVariants);
            HidePropSwitchEvent = new NetworkedEvent("HidePropSwitch", OnHidePropSwitch);
            // Valuables register later — bake the cat prefabs once they show up
            Instance.StartCoroutine(BakeWhenReady());

            // PatchAll applies every HarmonyPatch class in this assembly, LatePresetPatch
            // included.
            var harmony = new Harmony("zalretix.cats");
            harmony.PatchAll();
        }

        /// <summary>
        /// Polls every half second until REPOLib reports at least one registered valuable, then
        /// bakes once.
        /// </summary>
        private static IEnumerator BakeWhenReady()
        {
            while (REPOLib.Modules.Valuables.RegisteredValuables.Count == 0)
                yield return new WaitForSeconds(0.5f);
            BakeItemAttributesIntoCatPrefabs();
        }

        private static void RegisterExtraNetworkPrefabs()
        {
            // Each name is looked up and registered on its own, so one failure does not stop the
            // others.
            foreach (string name in _extraNetworkPrefabNames)
                RegisterNetworkPrefabByName(name);
        }

        /// <summary>
        /// Searches the already loaded bundles first, then falls back to the first .repobundle file
        /// in the plugin's folder. Any exception is logged as a warning and swallowed, so a missing
        /// prefab never stops baking.
        /// </summary>
        private static void RegisterNetworkPrefabByName(string name)
        {
            Log.LogDebug("[Cats] RegisterNetworkPrefabByName(" + name + ") — searching loaded bundles");
            try
            {
                GameObject prefab = null;

                // Already in a loaded bundle?
                foreach (AssetBundle bundle in AssetBundle.GetAllLoadedAssetBundles())
                {
                    // LoadAsset returns null when the bundle has no asset with that name, so the
                    // loop simply moves on.
                    prefab = bundle.LoadAsset<GameObject>(name);
                    if (prefab != null)
                    {
                        Log.LogDebug("[Cats] found " + name + " in bundle: " + bundle.name);
                        break;
                    }
                }

                // Not there — load the .repobundle next to the plugin.
                if (prefab == null)
                {
                    // FirstOrDefault yields null when the folder has no .repobundle, and only the
                    // first match is tried.
                    string path = Directory.GetFiles(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "*.repobundle").FirstOrDefault();
                    if (path != null)
                    {
                        // LoadFromFile returns null if the file cannot be loaded as a bundle, and
                        // prefab then stays null.
                        AssetBundle fresh = AssetBundle.LoadFromFile(path);
                        if (fresh != null)
                            prefab = fresh.LoadAsset<GameObject>(name);
                        Log.LogDebug(string.Format("[Cats] loaded {0} fresh from disk, found {1}={2}", path, name, prefab != null));
                    }
                }

                // Reached when neither a loaded bundle nor the file on disk had the asset.
                if (prefab == null)
                {
                    Log.LogWarning("[Cats] " + name + " not found in any loaded bundle — rebuild the .repobundle in Unity");
                    return;
                }
                REPOLib.Modules.NetworkPrefabs.RegisterNetworkPrefab(prefab);
                Log.LogDebug("[Cats] registered " + name + " as network prefab");
            }
            catch (Exception e)
            {
                Log.LogWarning("[Cats] RegisterNetworkPrefabByName(" + name + ") threw: " + e.Message);
            }
        }

        // For each registered cat prefab (one carrying CatRarity), add ItemAttributes if it's missing and set up
        // its name config. Called once valuables have been registered.
        internal static void BakeItemAttributesIntoCatPrefabs()
        {
            // With the genesis mod loaded, its Genesis prefab is left alone.
            bool genesisLoaded = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("zalretix.genesis");
            // Valuables are iterated in REPOLib's registration order; each one goes through the
            // filters below before any change is made.
            foreach (PrefabRef valuable in REPOLib.Modules.Valuables.RegisteredValuables)
            {
                // Valuables whose resource path does not resolve to a network prefab are skipped.
                if (!REPOLib.Modules.NetworkPrefabs.Prefabs.TryGetValue(valuable.ResourcePath, out GameObject prefab) || prefab == null) continue;
                CatRarity tag = prefab.GetComponent<CatRarity>();
                // Only prefabs that carry CatRarity count as cats.
                if (tag == null) continue;

                if (genesisLoaded && valuable.PrefabName == "Genesis") continue;
                // HashSet.Add returns false on a repeat, so a prefab already baked is not
                // processed twice.
                if (!CatPrefabNames.Add(valuable.PrefabName)) continue;

                // Added only when missing, so later lookups of ItemAttributes on a cat find a
                // component.
                if (prefab.GetComponent<ItemAttributes>() == null) prefab.AddComponent<ItemAttributes>();
                if (!tag.noDisplayName)
                {
                    // A fixed default name replaces user naming: any existing config entry under
                    // this prefab name, including one bound from the fixed list in Awake, is
                    // removed from the config and from DisplayNames.
                    if (!string.IsNullOrEmpty(tag.defaultName))
                    {
                        DefaultNames[valuable.PrefabName] = tag.defaultName;
                        Instance.Config.Remove(new ConfigDefinition("Cat Names", valuable.PrefabName));
                        DisplayNames.Remove(valuable.PrefabName);
                    }
                    else
                        DisplayNames[valuable.PrefabName] = Instance.Config.Bind("Cat Names", valuable.PrefabName, "",
                            "Name shown when holding " + valuable.PrefabName + ". Comma-separate for random pick: Bob, Bill. Leave blank for no name.");
                }
                Log.LogDebug(string.Format("[Cats] baked {0} rarity={1}", valuable.PrefabName, tag.rarity));
            }

            // The extra prefabs are registered only once at least one cat has been baked.
            if (!_extraNetworkPrefabsRegistered && CatPrefabNames.Count > 0)
            {
                _extraNetworkPrefabsRegistered = true;
                RegisterExtraNetworkPrefabs();
            }
        }


        // Returns the cat prefab name if name belongs to one of our tracked cat prefabs, else null.
        // Uses Contains so PUN clone names ("Skeleton Cat #1") still match.
        internal static string GetCatType(string name)
        {
            // Iteration order of the HashSet is unspecified, so if an object name contains two
            // tracked prefab names, whichever comes first wins.
            foreach (string prefabName in CatPrefabNames)
                if (name.Contains(prefabName)) return prefabName;
            return null;
        }

        internal static bool IsCat(string name) => GetCatType(name) != null;

        /// <summary>
        /// Maps the current level's name to a SpawnLevel; any unlisted name gives None.
        /// </summary>
        internal static SpawnLevel CurrentSpawnLevel()
        {
            switch (RunManager.instance.levelCurrent.name)
            {
                case "Level - Museum":        return SpawnLevel.Museum;
                case "Level - Arena Race":    return SpawnLevel.ArenaRace;
                case "Level - Wizard":        return SpawnLevel.Wizard;
                case "Level - Manor":         return SpawnLevel.Manor;
                case "Level - Arctic":        return SpawnLevel.Arctic;
                case "Level - Desert":        return SpawnLevel.Desert;
                case "Level - Scratching Post": return SpawnLevel.ScratchingPost;
                default: return SpawnLevel.None; // any other level
            }
        }

        /// <summary>
        /// Picks a skin index in [0, count) and records it. For example, with count 4, previous
        /// level {1} and this level {2}, the candidates are {0, 3}. With count 2, previous {0} and
        /// this level {1}, the exclusion covers everything, so both 0 and 1 are allowed again.
        /// count must be at least 1.
        /// </summary>
        internal static int PickVariant(string typeKey, int count)
        {
            // skins from the previous level and from picks already made this level both get avoided
            HashSet<int> exclude = new HashSet<int>();
            if (_prevLevelVariants.TryGetValue(typeKey, out HashSet<int> prev)) exclude.UnionWith(prev);
            if (_thisLevelVariants.TryGetValue(typeKey, out HashSet<int> cur)) exclude.UnionWith(cur);

            // all avoided already? just allow anything
            int[] candidates = exclude.Count < count
                ? Enumerable.Range(0, count).Where(i => !exclude.Contains(i)).ToArray()
                : Enumerable.Range(0, count).ToArray();
            // Random.Range with integer bounds excludes the upper bound, so every index in
            // candidates can be chosen.
            int pick = candidates[UnityEngine.Random.Range(0, candidates.Length)];

            // Recording the pick makes the next cat of the same type this level avoid it.
            if (!_thisLevelVariants.TryGetValue(typeKey, out HashSet<int> set))
                _thisLevelVariants[typeKey] = set = new HashSet<int>();
            set.Add(pick);
            return pick;
        }

        /// <summary>
        /// Coroutine meant to run on the master client: it asks the others for configs, waits, then
        /// assigns names. It relies on the host's own config already sitting in _receivedConfigs.
        /// </summary>
        internal IEnumerator AssignCatNames()
        {
            yield return null; // one frame for late instantiations to land

            // Used only in the log line below.
            int others = PhotonNetwork.PlayerList.Length - 1; // everyone but the host
            Log.LogDebug(string.Format("[Cats] requesting configs from {0} other player(s)", others));
            // RaiseOthers keeps the host from answering itself; the host's own config is stored
            // directly by TrySendConfig.
            RequestConfigsEvent.RaiseEvent("", NetworkingEvents.RaiseOthers, SendOptions.SendReliable);

            // collect for up to 8 seconds or until everyone (host included) has a config
            float waited = 0f;
            // Includes the host. With three players, collection ends as soon as three configs are
            // stored.
            int expected = PhotonNetwork.PlayerList.Length;
            // The wait advances by each frame's deltaTime, so the timeout is real time, not a
            // frame count.
            while (_receivedConfigs.Count < expected && waited < 8f)
            {
                yield return null;
                waited += Time.deltaTime;
            }
            if (waited >= 8f)
                Log.LogWarning(string.Format("[Cats] timed out waiting for name configs ({0}/{1})", _receivedConfigs.Count, expected));

            // pick one random name per cat valuable and announce it; silence = game defaults
            StringBuilder sb = new StringBuilder();
            // FindObjectsOfType returns only active objects, so inactive cats get no name in this
            // pass.
            foreach (ValuableObject val in UnityEngine.Object.FindObjectsOfType<ValuableObject>())
            {
                string catType = GetCatType(val.gameObject.name);
                if (catType == null) continue;
                PhotonView pv = val.GetComponent<PhotonView>();
                if (pv == null) continue;

                // Names from all players are pooled, and duplicates weight the draw. If the host
                // has "Bob, Bill" and a client has "Bob", the pool is [Bob, Bill, Bob], so Bob
                // wins two times in three.
                List<string> candidates = new List<string>();
                foreach (string serialized in _receivedConfigs.Values)
                    candidates.AddRange(GetNames(serialized, catType));
                // With no names in the pool, the cat gets no entry and keeps its default name.
                if (candidates.Count == 0) continue;

                string pick = candidates[UnityEngine.Random.Range(0, candidates.Count)];
                AssignedNames[pv.ViewID] = pick; // host keeps its own too
                if (sb.Length > 0) sb.Append('|');
                // Builds "viewID=name|viewID=name", the format OnAssignNames parses.
                sb.Append(pv.ViewID).Append('=').Append(pick);
            }

            // RaiseAll includes the host, so OnAssignNames also runs locally. Nothing is sent when
            // no cat got a name.
            if (sb.Length > 0)
                AssignNamesEvent.RaiseEvent(sb.ToString(), NetworkingEvents.RaiseAll, SendOptions.SendReliable);
        }

        /// <summary>
        /// Stored per sender actor number, so a later message from the same player replaces the
        /// earlier one.
        /// </summary>
        private static void OnShareNames(EventData photonEvent)
        {
            // Sent to the host only
            string serialized = photonEvent.CustomData as string;
            if (serialized == null) return;
            _receivedConfigs[photonEvent.Sender] = serialized;
            Log.LogDebug(string.Format("[Cats] got config from actor {0} ({1} bytes)", photonEvent.Sender, serialized.Length));
        }

        /// <summary>
        /// Only non-host peers answer. A client may also have sent its config from TrySendConfig;
        /// the second copy just overwrites the first on the host.
        /// </summary>
        private static void OnRequestConfigs(EventData photonEvent)
        {
            Log.LogDebug(string.Format("[Cats] received config request (isMaster={0})", SemiFunc.IsMasterClientOrSingleplayer()));
            if (SemiFunc.IsMasterClientOrSingleplayer()) return;
            ShareNamesEvent.RaiseEvent(PackConfig(), NetworkingEvents.RaiseMasterClient, SendOptions.SendReliable);
            Log.LogDebug("[Cats] replied with config");
        }

        /// <summary>
        /// Applies "viewID=name|..." pairs. The split happens at the first '=', so a name may
        /// itself contain '='. Pairs without '=' are ignored.
        /// </summary>
        private static void OnAssignNames(EventData photonEvent)
        {
            string serialized = photonEvent.CustomData as string;
            if (serialized == null) return;
            foreach (string pair in serialized.Split('|'))
            {
                int eq = pair.IndexOf('=');
                if (eq < 0) continue;
                if (!int.TryParse(pair.Substring(0, eq), out int viewId)) { Log.LogWarning("[Cats] couldn't parse viewID: " + pair); continue; }
                string name = pair.Substring(eq + 1);
                AssignedNames[viewId] = name;

                // if the valuable already instantiated, fix it up; otherwise the postfix does it later
                PhotonView view = PhotonView.Find(viewId);
                // The name is already stored in AssignedNames, so a view that does not exist yet
                // is skipped without losing it.
                if (view == null) continue;
                ItemAttributes ia = view.GetComponent<ItemAttributes>();
                // Sets the name on the ItemAttributes' item object only when both the component
                // and its item exist.
                if (ia != null && ia.item != null) ia.item.itemName = name;
            }
        }

        /// <summary>
        /// Expects "x,y,z" in invariant-culture numbers. A sender using a comma decimal separator
        /// would produce more than three parts, and the message would be dropped silently.
        /// </summary>
        private static void OnHidePropSwitch(EventData photonEvent)
        {
            string serialized = photonEvent.CustomData as string;
            if (serialized == null) return;
            string[] parts = serialized.Split(',');
            if (parts.Length != 3
                || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)) return;

            // The parsed position is the only key used to find the switch.
            ValuablePropSwitch sw = SpawnPatch.SwitchAt(new Vector3(x, y, z));
            if (sw != null)
                sw.SetValuableActive(true);
            else
                Log.LogWarning("[Cats] HidePropSwitch: no switch found at " + serialized);
        }

        /// <summary>
        /// Applies "viewID=skinIndex|..." pairs: it stores each index, then swaps the cat's
        /// materials and refreshes its icon. Pairs with non-numeric parts are skipped.
        /// </summary>
        private static void OnAssignVariants(EventData photonEvent)
        {
            string serialized = photonEvent.CustomData as string;
            if (serialized == null) return;
            foreach (string pair in serialized.Split('|'))
            {
                int eq = pair.IndexOf('=');
                if (eq < 0) continue;
                if (!int.TryParse(pair.Substring(0, eq), out int viewId) || !int.TryParse(pair.Substring(eq + 1), out int idx)) continue;
                AssignedVariants[viewId] = idx;

                // put the chosen skin material on every non-particle renderer of the cat
                PhotonView pv = PhotonView.Find(viewId);
                if (pv == null) continue;
                ItemAttributes ia = pv.GetComponent<ItemAttributes>();
                if (ia == null) continue;
                MaterialVariants mv = ia.GetComponentInChildren<MaterialVariants>();
                // Indices at or beyond the variant array's length are kept in AssignedVariants but
                // not applied.
                if (mv == null || mv.variants == null || idx >= mv.variants.Length) continue;
                // Particle renderers are left out so effects keep their own materials.
                Renderer[] renderers = ia.GetComponentsInChildren<Renderer>()
                    .Where(r => !(r is ParticleSystemRenderer)).ToArray();
                if (renderers.Length == 0) continue;
                // Assigning Renderer.material gives each renderer its own material instance based
                // on the variant.
                foreach (Renderer r in renderers)
                    r.material = mv.variants[idx];
                mv.currentVariant = idx;

                // skins without _FresnelScale are taken out of ItemLight's mesh renderers
                if (!mv.variants[idx].HasProperty("_FresnelScale"))
                    foreach (ItemLight light in ia.GetComponentsInChildren<ItemLight>())
                        foreach (Renderer r in renderers)
                            if (r is MeshRenderer mr) light.meshRenderers.Remove(mr);

                // After a skin change, the previously generated icon may still show the old skin.
                FixIcon(ia);
            }
        }

        // Regenerates the item's generated icon when it doesn't match the assigned skin
        internal static void FixIcon(ItemAttributes ia)
        {
            // Leaves the icon alone unless icon generation has finished.
            if (Convert.ToInt32(Traverse.Create(ia).Field("iconState").GetValue()) != 2) return; // 2 = GeneratedIconDone
            if (ia.icon == null || ia.icon != Traverse.Create(ia).Field("generatedIcon").GetValue<Sprite>()) return; // overridden by another mod
            // Cats without an assigned variant are left as they are.
            if (!AssignedVariants.TryGetValue(ia.GetComponent<PhotonView>().ViewID, out int idx)) return;

            // If the icon cache key already names the assigned skin, it's right.
            string key = ia.gameObject.name.Replace("(Clone)", "") + "#" + idx;
            // The key comes from the object name without "(Clone)" plus the skin index, so "Black
            // Cat(Clone)" with skin 2 looks up "Black Cat#2" in the shared static cache. A hit
            // identical to the current icon means nothing needs redoing.
            if (Traverse.Create<ItemAttributes>().Field("iconCache").GetValue<Dictionary<string, Sprite>>().TryGetValue(key, out Sprite hit) && hit == ia.icon)
                return;

            Log.LogDebug(string.Format("[Cats] icon for {0} isn't skin {1}, redoing it", ia.gameObject.name, idx));
            // The icon, the generated icon and the state are all reset so the component treats the
            // icon as not yet generated.
            ia.icon = null;
            Traverse.Create(ia).Field("generatedIcon").SetValue(null);
            // The field's type is an enum, so the value is converted with Enum.ToObject rather
            // than set as a plain int.
            Traverse.Create(ia).Field("iconState").SetValue(Enum.ToObject(AccessTools.Field(typeof(ItemAttributes), "iconState").FieldType, 1)); // 1 = NeedsToBeGenerated
            // OnEnable is invoked only while the object is active in the hierarchy.
            if (ia.gameObject.activeInHierarchy)
                Traverse.Create(ia).Method("OnEnable").GetValue();
        }

        /// <summary>
        /// Produces "Key=names|Key=names" from DisplayNames; GetNames reads it back by key prefix.
        /// </summary>
        private static string PackConfig() =>
            string.Join("|", DisplayNames.Select(kvp => kvp.Key + "=" + kvp.Value.Value));

        // Sends this client's config to the host once per level
        internal static void TrySendConfig()
        {
            // Includes the room name, so the same level in a different room still counts as new.
            string currentLevel = (RunManager.instance?.levelCurrent?.name ?? "") + "|" + PhotonNetwork.CurrentRoom?.Name;

            // Runs only when the level key changes: per-level state is reset, and on the host the
            // variant history is rotated.
            if (currentLevel != _lastLevel)
            {
                _lastLevel = currentLevel;
                _sentThisLevel = false; // new level — allow resending
                AssignedNames.Clear();
                AssignedVariants.Clear();
                if (SemiFunc.IsMasterClientOrSingleplayer())
                {
                    _receivedConfigs.Clear(); // host: new level — discard stale configs
                    // Skins used this level become the ones to avoid next level. If Black Cat used
                    // {0, 2} on one level, PickVariant steers away from them on the next.
                    _prevLevelVariants = _thisLevelVariants;
                    _thisLevelVariants = new Dictionary<string, HashSet<int>>();
                }
            }

            // After the first send on a level, later calls return here until the level key
            // changes.
            if (_sentThisLevel) return;
            // Returns before latching, so a call made outside a room is retried on a later call.
            if (!PhotonNetwork.InRoom) return;
            _sentThisLevel = true; // latch regardless

            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                // Host stores its own config directly
                _receivedConfigs[PhotonNetwork.LocalPlayer.ActorNumber] = PackConfig();
                Log.LogDebug("[Cats] host stored own config");
            }
            else
            {
                // Sent only to the master client, where OnShareNames stores it under this client's
                // actor number.
                ShareNamesEvent.RaiseEvent(PackConfig(), NetworkingEvents.RaiseMasterClient, SendOptions.SendReliable);
                Log.LogDebug("[Cats] client sent config to master");
            }
        }

        // catType + '=' is unambiguous — "Cat" alone isn't, because pair names contain "Cat" (e.g. "Black Cat")
        private static List<string> GetNames(string serialized, string catType)
        {
            // For "Black Cat=Bob, Bill|Calico=" and catType "Black Cat", this returns [Bob, Bill];
            // for Calico it returns an empty list.
            List<string> names = new List<string>();
            string prefix = catType + "=";
            foreach (string pair in serialized.Split('|'))
            {
                if (!pair.StartsWith(prefix)) continue;
                foreach (string n in pair.Substring(prefix.Length).Split(','))
                {
                    string trimmed = n.Trim();
                    // Blank entries, such as from "Bob,,Bill" or an empty setting, are dropped.
                    if (trimmed.Length > 0) names.Add(trimmed);
                }
                // Only the first pair matching the prefix is read.
                break;
            }
            return names;
        }
    }

    // Before REPOLib registers a valuable with the game, remember which of its presets aren't known yet.
    [HarmonyPatch(typeof(REPOLib.Modules.Valuables), "RegisterValuableWithGame")]
    internal static class LatePresetPatch
    {
        /// <summary>
        /// Reads REPOLib's non-public static map from each pending prefab to its preset names.
        /// </summary>
        private static readonly FieldInfo _toRegister = AccessTools.Field(typeof(REPOLib.Modules.Valuables), "_valuablesToRegister");
        internal static readonly Dictionary<PrefabRef, List<string>> Waiting = new Dictionary<PrefabRef, List<string>>();

        [HarmonyPrefix]
        private static void Prefix(PrefabRef prefabRef)
        {
            // A prefab with no pending entry leaves Waiting unchanged.
            if (!((Dictionary<PrefabRef, List<string>>)_toRegister.GetValue(null)).TryGetValue(prefabRef, out var presets)) return;
            // Null preset names are ignored rather than counted as missing.
            var missing = presets.Where(n => n != null && !ValuablePresets.AllValuablePresets.ContainsKey(n)).ToList();
            // An existing entry for the same prefab is replaced only when something is missing;
            // otherwise it stays as it was.
            if (missing.Count > 0) Waiting[prefabRef] = missing;
        }
    }
}
