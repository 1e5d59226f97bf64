/*
 * Checks the plug-in's start-up against the shared fixture: the config file it writes, the
 * distinct codes of its networked events, that each Harmony patch class sits on its targets, the
 * prefab bake, and the hook that fills valuable presets late. Targets finds a patch class's target
 * methods in the ways Harmony accepts them: a TargetMethods method, a TargetMethod method, or the
 * HarmonyPatch attributes alone. The load test can then read each target's patch info and look for
 * a patch method declared by that class.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Cats;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

public class PluginTests : GameTest
{
    [Fact]
    public void LoadBindsEverySettingRegistersEventsAndAppliesEveryPatch()
    {
        // The file read here is the one the plug-in saved after binding, so it holds defaults,
        // range notes and descriptions as well as the values the fixture wrote.
        string cfg = File.ReadAllText(World.ConfigPath);
        Assert.Contains("Spawn Count = 3", cfg);
        Assert.Contains("Speed Multiplier = 1.8", cfg);
        Assert.Contains("# Acceptable value range: From 0 to 20", cfg);
        Assert.Contains("## Peak vignette darkness.", cfg);
        // Only the text from the Cat Names section onward is searched, so the same name under
        // another section cannot satisfy the check.
        string names = cfg.Substring(cfg.IndexOf("[Cat Names]"));
        foreach (string cat in new[] { "Alien Cat", "Black Cat", "Calico", "Pallas Cat", "Photosynthesis Cat", "White Cat" })
            Assert.Contains(cat + " = ", names);
        Assert.Equal(2f, CatsPlugin.BananipJoltInterval.Value);   // written before the load
        Assert.Equal(100, CatsPlugin.CommonWeight.Value);         // 500 written, kept in range

        var events = new[] { CatsPlugin.ShareNamesEvent, CatsPlugin.AssignNamesEvent, CatsPlugin.RequestConfigsEvent,
            CatsPlugin.AssignVariantsEvent, CatsPlugin.HidePropSwitchEvent };
        // Five events with five distinct codes, so one kind of message is never handled as
        // another.
        Assert.Equal(5, events.Select(e => e.EventCode).Distinct().Count());

        var patchClasses = typeof(CatsPlugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()).ToList();
        // This count must change whenever a patch class is added or removed.
        Assert.Equal(23, patchClasses.Count);
        foreach (var type in patchClasses)
            foreach (MethodBase target in Targets(type))
            {
                var info = Harmony.GetPatchInfo(target);
                // A class counts as applied when any prefix, postfix or finalizer on the target is
                // declared by that class.
                Assert.True(info != null && info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers).Any(p => p.PatchMethod.DeclaringType == type),
                    $"{type.Name} is not on {target.DeclaringType.Name}.{target.Name}");
            }
    }

    /// <summary>
    /// Checks TargetMethods, then TargetMethod, then falls back to the attributes. These are static
    /// methods that may be private, which is why the binding flags include non-public.
    /// </summary>
    private static MethodBase[] Targets(System.Type type)
    {
        const BindingFlags all = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        if (type.GetMethod("TargetMethods", all) is MethodInfo many) return ((System.Collections.Generic.IEnumerable<MethodBase>)many.Invoke(null, null)).ToArray();
        if (type.GetMethod("TargetMethod", all) is MethodInfo one) return new[] { (MethodBase)one.Invoke(null, null) };
        // Merges the class's HarmonyPatch attribute infos into one, which yields the declaring
        // type and method name used for the lookup.
        var patch = HarmonyMethod.Merge(type.GetCustomAttributes<HarmonyPatch>().Select(a => a.info).ToList());
        return new[] { (MethodBase)AccessTools.Method(patch.declaringType, patch.methodName) };
    }

    [Fact]
    public void BakeGivesCatPrefabsAttributesAndNameSettingsAndRegistersExtraPrefabs()
    {
        GameObject Prefab(string name) => NetworkPrefabs.Prefabs["Valuables/" + name];
        foreach (string cat in new[] { "Calico", "Void Cat", "Skeleton Cat", "Tuxedo" })
            Assert.NotNull(Prefab(cat).GetComponent<ItemAttributes>());
        // The Genesis prefab is left without attributes and IsCat rejects its clone name.
        Assert.Null(Prefab("Genesis").GetComponent<ItemAttributes>());   // zalretix.genesis is loaded
        Assert.False(CatsPlugin.IsCat("Genesis(Clone)"));

        string cfg = File.ReadAllText(World.ConfigPath);
        Assert.Contains("Void Cat = ", cfg);                 // not among the 19: gets an entry
        Assert.DoesNotContain("Skeleton Cat =", cfg);        // default name: no entry
        Assert.DoesNotContain("Tuxedo =", cfg);              // default name: loses the one it had
        // Spawned items still carry the default name, even though no config entry is kept for it.
        Assert.Equal("Sir Tux", World.Spawn("Tuxedo", Vector3.zero).GetComponent<ItemAttributes>().item.itemName);

        Assert.Same(Host.Bundle.LoadAsset<GameObject>("Cat Staff Fight Cloud"), NetworkPrefabs.Prefabs["Cat Staff Fight Cloud"]);
        Assert.Same(Host.Bundle.LoadAsset<GameObject>("Blue Orb Impact"), NetworkPrefabs.Prefabs["Blue Orb Impact"]);
        // The method is private, so it is called by reflection; a name found in no bundle is
        // logged and nothing is registered.
        AccessTools.Method(typeof(CatsPlugin), "RegisterNetworkPrefabByName").Invoke(null, new object[] { "Missing Prefab" });
        Assert.True(World.Logged("Missing Prefab not found in any loaded bundle"));
        Assert.False(NetworkPrefabs.Prefabs.ContainsKey("Missing Prefab"));
    }

    [Fact]
    public void LatePresetIsFilledWhenItsLevelRegisters()
    {
        // A valuable is registered to a preset under a level name that no level has yet.
        var vase = Host.Prefab("Late Vase");
        vase.AddComponent<ValuableObject>();
        PrefabRef vaseRef = Host.Register(vase, Host.Preset, "Valuables - Late");
        Assert.Contains(vaseRef, ValuablePresets.AllValuablePresets[Host.Preset].valuables);
        // The valuable is already in the shared preset, and its late preset entry waits in
        // LatePresetPatch.Waiting.
        Assert.True(LatePresetPatch.Waiting.ContainsKey(vaseRef));

        // Once a level listing that preset registers, the valuable is added to it and the waiting
        // entry is removed.
        Levels.RegisterLevel(Host.Level("Level - Late", "Valuables - Late"));
        Assert.Contains(vaseRef, ValuablePresets.AllValuablePresets["Valuables - Late"].valuables);
        Assert.False(LatePresetPatch.Waiting.ContainsKey(vaseRef));
    }
}
