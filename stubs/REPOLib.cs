// Working replacement for REPOLib, the modding library the plug-in depends on, which can't be had
// here. Written from the plug-in's calls: valuable and network prefab registries, registration of
// valuables with the game's presets and prefab pool, spawning, and networked events over Photon.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Extensions;
using UnityEngine;

// A registered prefab: its name, the path it is spawned by over the network, and the prefab.
public class PrefabRef
{
    public string PrefabName { get; }
    public string ResourcePath { get; }
    public GameObject Prefab { get; }
    public PrefabRef(string prefabName, string resourcePath, GameObject prefab) { PrefabName = prefabName; ResourcePath = resourcePath; Prefab = prefab; }
}

namespace REPOLib.Modules
{
    public static class Valuables
    {
        // The preset names each valuable asked for.
        private static readonly Dictionary<PrefabRef, List<string>> _valuablesToRegister = new Dictionary<PrefabRef, List<string>>();
        internal static readonly List<PrefabRef> _registered = new List<PrefabRef>();
        public static IReadOnlyList<PrefabRef> RegisteredValuables => _registered;

        // What bundle loading does for a valuable: remember its presets, make it a network prefab
        // the game's pool can spawn, and register it with the game.
        public static PrefabRef RegisterValuable(GameObject prefab, List<string> presetNames)
        {
            var prefabRef = new PrefabRef(prefab.name, "Valuables/" + prefab.name, prefab);
            _valuablesToRegister[prefabRef] = presetNames;
            NetworkPrefabs.Prefabs[prefabRef.ResourcePath] = prefab;
            MultiplayerPool.Prefabs[prefabRef.ResourcePath] = prefab;
            _registered.Add(prefabRef);
            RegisterValuableWithGame(prefabRef);
            return prefabRef;
        }

        private static void RegisterValuableWithGame(PrefabRef prefabRef)
        {
            foreach (string presetName in _valuablesToRegister[prefabRef])
                if (presetName != null && ValuablePresets.AllValuablePresets.TryGetValue(presetName, out LevelValuables preset))
                    preset.AddValuable(prefabRef);
        }

        public static GameObject SpawnValuable(PrefabRef prefabRef, Vector3 position, Quaternion rotation) =>
            PhotonNetwork.Instantiate(prefabRef.ResourcePath, position, rotation);
    }

    public static class NetworkPrefabs
    {
        public static Dictionary<string, GameObject> Prefabs { get; } = new Dictionary<string, GameObject>();
        public static void RegisterNetworkPrefab(GameObject prefab) => Prefabs[prefab.name] = prefab;
    }

    public static class ValuablePresets
    {
        public static Dictionary<string, LevelValuables> AllValuablePresets { get; } = new Dictionary<string, LevelValuables>();
    }

    public static class Levels
    {
        public static void RegisterLevel(Level level) => RegisterLevelWithGame(level);

        // Makes the level's valuable presets known to the game.
        public static void RegisterLevelWithGame(Level level)
        {
            foreach (LevelValuables preset in level.ValuablePresets)
                if (!ValuablePresets.AllValuablePresets.ContainsKey(preset.name))
                    ValuablePresets.AllValuablePresets[preset.name] = preset;
        }
    }

    public static class NetworkingEvents
    {
        public static readonly RaiseEventOptions RaiseAll = new RaiseEventOptions { Receivers = ReceiverGroup.All };
        public static readonly RaiseEventOptions RaiseOthers = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
        public static readonly RaiseEventOptions RaiseMasterClient = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };
    }

    public class NetworkedEvent
    {
        private static byte _nextCode = 1;
        public string Name { get; }
        public byte EventCode { get; }
        private readonly Action<EventData> _eventAction;

        public NetworkedEvent(string name, Action<EventData> eventAction)
        {
            Name = name;
            EventCode = _nextCode++;
            _eventAction = eventAction;
            PhotonNetwork.EventReceived += e => { if (e.Code == EventCode) _eventAction(e); };
        }

        public void RaiseEvent(object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions) =>
            PhotonNetwork.RaiseEvent(EventCode, eventContent, raiseEventOptions, sendOptions);
    }
}

namespace REPOLib.Extensions
{
    public static class LevelValuablesExtensions
    {
        // Adds the valuable to the preset once; true when it was added.
        public static bool AddValuable(this LevelValuables levelValuables, PrefabRef prefabRef)
        {
            if (levelValuables.valuables.Contains(prefabRef)) return false;
            levelValuables.valuables.Add(prefabRef);
            return true;
        }
    }
}
