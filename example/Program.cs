// Starts the plug-in as BepInEx would, lets REPOLib register a few placeholder cats, then plays one
// level as the game does and prints what the plug-in did.
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Cats;
using HarmonyLib;
using UnityEngine;

bool firstRun = !File.Exists(Path.Combine("BepInEx", "config", "zalretix.cats.cfg"));
CatsPlugin plugin = Host.Start();
Console.WriteLine($"Cats started: {Harmony.GetAllPatchedMethods().Count()} game methods patched, settings in BepInEx/config/zalretix.cats.cfg");
if (firstRun)
{
    // As a user would edit the new settings file.
    CatsPlugin.ControlledSpawning.Value = true;
    // Binding an existing section and key returns that entry, and setting Value saves the file at
    // once, so the edit is there on the next run.
    plugin.Config.Bind("Cat Names", "Calico", "", "").Value = "Tom, Kit";
}

Level manor = Host.Level("Level - Manor", Host.Preset);
REPOLib.Modules.Levels.RegisterLevel(manor);
Host.Register(Host.Cat("Calico", Rarity.Common));
Host.Register(Host.Cat("Black Cat", Rarity.Uncommon));
Host.Register(Host.Cat("Siamese", Rarity.Rare, ValuableVolume.Type.Medium));
Host.Register(Host.Cat("Skeleton Cat", Rarity.Custom, defaultName: "Mr. Bones"));
Host.Prefab("Cat Staff Fight Cloud");
Host.Prefab("Blue Orb Impact");
Engine.Run(1f);
// Host.Cat adds no ItemAttributes, so only valuables that gained one after registering are listed.
Console.WriteLine($"Baked cats: {string.Join(", ", REPOLib.Modules.Valuables.RegisteredValuables.Where(v => v.Prefab.GetComponent<ItemAttributes>() != null).Select(v => v.PrefabName))}");

for (int i = 0; i < 4; i++) Host.Volume(new Vector3(i * 3, 0, 0), ValuableVolume.Type.Small);
for (int i = 0; i < 2; i++) Host.Volume(new Vector3(i * 3, 0, 5), ValuableVolume.Type.Medium);
ValuablePropSwitch fridge = Host.PropSwitch(new Vector3(0, 0, 10), ValuableVolume.Type.Small);
// A non-cat valuable at the spot of the second small volume; the listing below skips it, as it has
// no CatRarity.
var vase = new GameObject("Vase").AddComponent<ValuableObject>();
vase.transform.position = new Vector3(3, 0, 0);

Host.Play(manor, 3f);
Console.WriteLine($"Level {manor.name} (Controlled Spawning {CatsPlugin.ControlledSpawning.Value}):");
foreach (var cat in UnityEngine.Object.FindObjectsOfType<ValuableObject>().Where(v => v.GetComponent<CatRarity>() != null))
{
    var skin = cat.GetComponent<MaterialVariants>();
    Console.WriteLine($"  {cat.name} at {cat.transform.position}: name \"{cat.GetComponent<ItemAttributes>().item.itemName}\", skin {skin.currentVariant} ({cat.GetComponentInChildren<MeshRenderer>().sharedMaterial.name})");
}
// SetValuableActive(true) hides PropParent, so false here means the switch chose its valuable.
Console.WriteLine($"Fridge prop shown: {fridge.PropParent.activeSelf}");
