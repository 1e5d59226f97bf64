// The host's part: what BepInEx, REPOLib's bundle loading and the game do around the plug-in,
// on the stand-ins in stubs/. Program.cs and the tests start the plug-in through it.
using System.Collections.Generic;
using BepInEx.Bootstrap;
using Cats;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

public static class Host
{
    public static CatsPlugin Plugin;
    public static AssetBundle Bundle;
    public static Level Menu, Lobby, Shop;
    public const string Preset = "Valuables - Generic";

    // The game's singletons, an offline room, then the plug-in as the chainloader loads it.
    public static CatsPlugin Start()
    {
        PhotonNetwork.StartOffline();
        PhotonNetwork.PrefabPool = new MultiplayerPool();
        Menu = Level("Level - Main Menu");
        Lobby = Level("Level - Lobby");
        Shop = Level("Level - Shop");
        RunManager.instance = new RunManager { levelMainMenu = Menu, levelLobbyMenu = Level("Level - Lobby Menu"), levelLobby = Lobby, levelShop = Shop, levelCurrent = Menu };
        GameDirector.instance = new GameDirector();
        StatsManager.instance = new StatsManager();
        ItemManager.instance = new ItemManager();
        new GameObject("Enemy Director").AddComponent<EnemyDirector>();
        Bundle = new AssetBundle("cats");
        return Plugin = Chainloader.Load<CatsPlugin>();
    }

    public static Level Level(string name, params string[] presets)
    {
        var level = ScriptableObject.CreateInstance<Level>();
        level.name = name;
        foreach (string preset in presets)
        {
            var lv = ScriptableObject.CreateInstance<LevelValuables>();
            lv.name = preset;
            level.ValuablePresets.Add(lv);
        }
        return level;
    }

    // A blank prefab in the loaded bundle, as REPOLib's bundle loading has it.
    public static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        Bundle.Add(go);
        return go;
    }

    // A placeholder cat valuable with skins that are blank materials.
    public static GameObject Cat(string name, Rarity rarity = Rarity.Common, ValuableVolume.Type volume = ValuableVolume.Type.Small,
        int skins = 3, string defaultName = null, SpawnLevel levels = SpawnLevel.None)
    {
        GameObject cat = Prefab(name);
        cat.AddComponent<ValuableObject>().volumeType = volume;
        CatRarity tag = cat.AddComponent<CatRarity>();
        tag.rarity = rarity;
        tag.defaultName = defaultName;
        tag.spawnLevels = levels;
        cat.AddComponent<PhotonView>();
        var body = new GameObject("Body");
        body.transform.SetParent(cat.transform);
        body.AddComponent<MeshRenderer>().sharedMaterial = new Material(name + " fur", "_FresnelScale");
        var variants = new Material[skins];
        for (int i = 0; i < skins; i++) variants[i] = new Material(name + " skin " + i, "_FresnelScale");
        cat.AddComponent<MaterialVariants>().variants = variants;
        return cat;
    }

    public static PrefabRef Register(GameObject prefab, params string[] presets) =>
        Valuables.RegisterValuable(prefab, new List<string>(presets.Length > 0 ? presets : new[] { Preset }));

    public static ValuableVolume Volume(Vector3 at, ValuableVolume.Type type, Transform parent = null)
    {
        var go = new GameObject("Valuable Volume " + type);
        if (parent != null) go.transform.SetParent(parent);
        go.transform.position = at;
        ValuableVolume volume = go.AddComponent<ValuableVolume>();
        volume.VolumeType = type;
        return volume;
    }

    // A prop switch showing its prop (with a collider), with a volume under it.
    public static ValuablePropSwitch PropSwitch(Vector3 at, ValuableVolume.Type type)
    {
        var sw = new GameObject("Prop Switch").AddComponent<ValuablePropSwitch>();
        sw.transform.position = at;
        sw.PropParent = new GameObject("Fridge");
        sw.PropParent.transform.SetParent(sw.transform);
        sw.PropParent.transform.localPosition = Vector3.zero;
        sw.PropParent.AddComponent<Collider>().center = new Vector3(0, 0.5f, 0);
        Volume(at, type, sw.transform);
        return sw;
    }

    // Enters a level and runs the game's valuable setup, then frames for the given seconds.
    public static ValuableDirector Play(Level level, float seconds)
    {
        RunManager.instance.levelCurrent = level;
        var director = new GameObject("Level Generator").AddComponent<ValuableDirector>();
        director.SetupHost();
        Engine.Run(seconds);
        return director;
    }
}
