// The shared fixture: the plug-in started once for the whole run through the example's host part,
// with the cats registered before the bake; each test then starts from an empty level.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Cats;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Static state that every test shares: the plug-in instance, the Manor level, the clock that
/// DateTime.Now returns, and helpers that set settings, spawn valuables and read logs and network
/// traffic.
/// </summary>
public static class World
{
    public static readonly CatsPlugin Plugin;
    public static readonly Level Manor;
    /// <summary>
    /// The patched DateTime.Now returns this, so code that depends on the date sees a fixed day;
    /// Fresh sets it back.
    /// </summary>
    public static DateTime Now = new DateTime(2026, 6, 15);
    public static readonly string ConfigPath = Path.Combine("BepInEx", "config", "zalretix.cats.cfg");

    static World()
    {
        // Persistent data left by an earlier run is deleted so that stored state cannot leak into
        // this one.
        if (Directory.Exists(Application.persistentDataPath)) Directory.Delete(Application.persistentDataPath, true);
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        // Written before the plug-in starts, so binding reads these values. Common Weight is 500,
        // which the plug-in test expects to be kept in range. Tuxedo's entry is its only name, and
        // the bake test expects that entry to be removed.
        File.WriteAllText(ConfigPath, "[Controlled Spawning]\nCommon Weight = 500\n[Bananip]\nJolt Interval = 2\n[Cat Names]\nCalico = Tom, ,Kit\nTuxedo = Tuxy\n");
        // The prefix replaces the DateTime.Now getter for the whole process.
        new Harmony("tests.clock").Patch(AccessTools.PropertyGetter(typeof(DateTime), nameof(DateTime.Now)),
            prefix: new HarmonyMethod(typeof(World), nameof(ClockPrefix)));
        // Registering a plug-in info under this GUID makes the plug-in see that plug-in as loaded,
        // which is why Genesis is not baked as a cat.
        Chainloader.PluginInfos["zalretix.genesis"] = new BepInEx.PluginInfo();
        Plugin = Host.Start();
        Manor = Host.Level("Level - Manor", Host.Preset);
        REPOLib.Modules.Levels.RegisterLevel(Manor);
        Host.Register(Host.Cat("Calico", Rarity.Common));
        Host.Register(Host.Cat("Black Cat", Rarity.Uncommon, skins: 2));
        Host.Register(Host.Cat("Siamese", Rarity.Rare, ValuableVolume.Type.Medium, levels: SpawnLevel.Museum));
        Host.Register(Host.Cat("Void Cat", Rarity.Custom));
        Host.Register(Host.Cat("Skeleton Cat", Rarity.Custom, defaultName: "Mr. Bones"));
        Host.Register(Host.Cat("Tuxedo", Rarity.Rare, defaultName: "Sir Tux", levels: SpawnLevel.Museum));
        Host.Register(Host.Cat("Genesis", Rarity.Common));
        Host.Prefab("Cat Staff Fight Cloud");
        Host.Prefab("Blue Orb Impact");
        // Running one second lets the plug-in finish the start-up work that the plug-in tests
        // check.
        Engine.Run(1f);
    }

    /// <summary>
    /// Returning false from a Harmony prefix skips the original getter, so __result is all the
    /// caller gets.
    /// </summary>
    private static bool ClockPrefix(ref DateTime __result)
    {
        __result = Now;
        return false;
    }

    // An empty scene, offline, in the menu, default settings and a fixed random seed.
    public static void Fresh()
    {
        // Destroys root objects only; children go with their parents. The plug-in and the enemy
        // director are kept because the tests read them across tests.
        foreach (var go in Engine.objects.Where(g => g.InScene && g.transform.parent == null && g != Plugin.gameObject && !g.GetComponent<EnemyDirector>()))
            UnityEngine.Object.Destroy(go);
        Engine.Step();
        PhotonNetwork.StartOffline();
        PhotonNetwork.Outbox.Clear();
        ManualLogSource.History.Clear();
        EnemyDirector.instance.investigations.Clear();
        GameDirector.instance.PlayerList.Clear();
        ItemManager.instance.spawnedItems.Clear();
        ItemAttributes.iconCache.Clear();
        // Called twice so that both the current level and the one it rolled over from are levels
        // the plug-in has not seen.
        NextLevel();
        NextLevel();
        RunManager.instance.levelCurrent = Host.Menu;
        CatsPlugin.ControlledSpawning.Value = false;
        CatsPlugin.SpawnCount.Value = 3;
        SetWeights(100, 60, 20, 50);
        Now = new DateTime(2026, 6, 15);
        // A fixed seed makes the rarity rolls and name choices repeat from run to run.
        UnityEngine.Random.InitState(7);
    }

    // A level the plug-in hasn't seen: names, skins and configs of the last one roll over.
    public static void NextLevel()
    {
        // A fresh GUID in the name ensures that no earlier level matches it.
        RunManager.instance.levelCurrent = Host.Level("Level - " + Guid.NewGuid());
        CatsPlugin.TrySendConfig();
    }

    public static void SetWeights(int common, int uncommon, int rare, int custom)
    {
        CatsPlugin.CommonWeight.Value = common;
        CatsPlugin.UncommonWeight.Value = uncommon;
        CatsPlugin.RareWeight.Value = rare;
        CatsPlugin.CustomWeight.Value = custom;
    }

    public static CatRarity[] Cats() => UnityEngine.Object.FindObjectsOfType<CatRarity>();

    public static Level NewLevel(string name = "Level - Manor") => Host.Level(name, Host.Preset);

    /// <summary>
    /// First throws if no registered valuable has that prefab name.
    /// </summary>
    public static GameObject Spawn(string prefabName, Vector3 at) =>
        REPOLib.Modules.Valuables.SpawnValuable(REPOLib.Modules.Valuables.RegisteredValuables.First(v => v.PrefabName == prefabName), at, Quaternion.identity);

    /// <summary>
    /// Searches the whole log since the last Fresh, not just the latest line.
    /// </summary>
    public static bool Logged(string text) => ManualLogSource.History.Any(l => l.Contains(text));

    // The pairs of the last event with this code that left for other players.
    public static string Sent(NetworkedEvent e) => PhotonNetwork.Outbox.LastOrDefault(s => s.Method == null && s.Code == e.EventCode)?.Data as string;

    /// <summary>
    /// Feeds the event in as if another player had sent it, with the given actor number as sender.
    /// </summary>
    public static void HandIn(NetworkedEvent e, int sender, string data) =>
        PhotonNetwork.HandIn(new ExitGames.Client.Photon.EventData { Code = e.EventCode, Sender = sender, CustomData = data });
}

/// <summary>
/// xUnit makes a new instance for each test, so this constructor resets the world before every
/// test, and parallel runs are turned off because the state is shared.
/// </summary>
public abstract class GameTest
{
    protected GameTest() => World.Fresh();
}
