/*
 * Tests cat names and skins in single player, as host and as client. Names come from per-cat
 * settings entries such as Calico=Tom,Kit. In a room the host requests every player's settings,
 * merges the answers and sends one name per cat view ID, timing out if players never answer. Skins
 * are picked so two cats in a level differ and a new level avoids the last level's picks. The host
 * sends view ID and variant pairs for clients to apply, and item icons are rendered and cached per
 * skin.
 */
using System.IO;
using System.Linq;
using Cats;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

public class NamesSkinsTests : GameTest
{
    private static ItemAttributes Cat(string name, float x = 0) => World.Spawn(name, new Vector3(x, 0, 0)).GetComponent<ItemAttributes>();
    private static int View(Component c) => c.GetComponent<PhotonView>().ViewID;

    [Fact]
    public void SinglePlayerNamesComeFromTheSettingsOrTheDefaultAndShowInThePrompt()
    {
        RunManager.instance.levelCurrent = World.NewLevel();
        var calicos = Enumerable.Range(0, 12).Select(i => Cat("Calico", i)).ToList();
        // Twelve calicos use only the default Tom and Kit; Black Cat has no default names and
        // stays blank.
        Assert.Equal(new[] { "Kit", "Tom" }, calicos.Select(c => c.item.itemName).Distinct().OrderBy(n => n));
        Assert.Equal("", Cat("Black Cat").item.itemName);
        ItemAttributes bones = Cat("Skeleton Cat");
        Assert.Equal("Mr. Bones", bones.item.itemName);
        bones.ShowingInfo();
        Assert.Equal("Mr. Bones", bones.promptName);
    }

    [Fact]
    public void HostCollectsEveryonesSettingsAndSendsOneNamePerCat()
    {
        PhotonNetwork.JoinRoom("names room", 1, 1, 1, 2, 3);
        RunManager.instance.levelCurrent = World.NewLevel();
        ItemAttributes calico = Cat("Calico"), black = Cat("Black Cat", 3), voidCat = Cat("Void Cat", 6);
        new GameObject("Level Generator").AddComponent<ValuableDirector>().SetupHost();
        // After 1.5 seconds the host has sent its request with an empty payload. Players 2 and 3
        // then answer, and two frames later the names go out.
        Engine.Run(1.5f);
        Assert.Equal("", World.Sent(CatsPlugin.RequestConfigsEvent));
        World.HandIn(CatsPlugin.ShareNamesEvent, 2, "Calico=Bob|Black Cat=Ann");
        World.HandIn(CatsPlugin.ShareNamesEvent, 3, "Calico=Cy|Black Cat=");
        Engine.Step(2);

        var names = World.Sent(CatsPlugin.AssignNamesEvent).Split('|').ToDictionary(p => int.Parse(p.Split('=')[0]), p => p.Split('=')[1]);
        Assert.Contains(names[View(calico)], new[] { "Tom", "Kit", "Bob", "Cy" });
        // Player 3's blank Black Cat list adds nothing, so Ann from player 2 is the only choice;
        // nobody names Void Cat, so it gets no entry.
        Assert.Equal("Ann", names[View(black)]);
        Assert.Equal("Ann", black.item.itemName);
        Assert.False(names.ContainsKey(View(voidCat)));
        Assert.False(World.Logged("timed out"));

        World.Fresh();
        PhotonNetwork.JoinRoom("names room", 1, 1, 1, 2, 3);
        RunManager.instance.levelCurrent = World.NewLevel("Level - Arena Race");
        black = Cat("Black Cat");
        new GameObject("Level Generator").AddComponent<ValuableDirector>().SetupHost();
        Engine.Run(1.5f);
        World.HandIn(CatsPlugin.ShareNamesEvent, 3, "Black Cat=Zoe");
        // Only player 3 answers, which with the host makes 2 of 3. Nothing is sent by 8.5 seconds,
        // the timeout is logged by 9.6, and the host's cat still takes the name it got.
        Engine.Run(7f);
        Assert.Null(World.Sent(CatsPlugin.AssignNamesEvent));
        Engine.Run(1.1f);
        Assert.True(World.Logged("timed out waiting for name configs (2/3)"));
        Assert.Equal("Zoe", black.item.itemName);
    }

    [Fact]
    public void ClientAnswersConfigRequestsAndTakesAssignedNames()
    {
        PhotonNetwork.JoinRoom("client room", 2, 1, 1, 2);
        RunManager.instance.levelCurrent = World.NewLevel();
        ItemAttributes calico = Cat("Calico");
        World.HandIn(CatsPlugin.RequestConfigsEvent, 1, "");
        string config = World.Sent(CatsPlugin.ShareNamesEvent);
        // The client answers only the master with its raw settings, untrimmed, including empty
        // lists such as Void Cat=.
        Assert.Contains("Calico=Tom, ,Kit", config.Split('|'));
        Assert.Contains("Void Cat=", config.Split('|'));
        Assert.Equal("MasterClient", PhotonNetwork.Outbox.Last().To);

        // A Photon view ID is the actor number × 1000 plus a counter, so this is the ID of the
        // next object spawned here; e.g. actor 2 with last ID 5 gives 2006.
        int later = PhotonNetwork.LocalPlayer.ActorNumber * 1000 + AccessTools.StaticFieldRefAccess<int>(typeof(PhotonNetwork), "_lastViewId") + 1;
        // Each entry splits at its first '=' only, so a name keeps later '=' signs. An unparsable
        // ID is logged and skipped. A name for an ID not yet spawned is applied when the Black Cat
        // spawns with that ID.
        World.HandIn(CatsPlugin.AssignNamesEvent, 1, $"{View(calico)}=Felix=the Cat|oops=Nope|{later}=Luna");
        Assert.Equal("Felix=the Cat", calico.item.itemName);
        Assert.True(World.Logged("couldn't parse viewID: oops=Nope"));
        Assert.Equal("Luna", Cat("Black Cat", 3).item.itemName);
    }

    [Fact]
    public void NameListsDropBlanksAndUseTheFirstMatchingPair()
    {
        var getNames = AccessTools.Method(typeof(CatsPlugin), "GetNames");
        // Keys must match exactly, so Cat does not match Calico. The first Calico pair wins over
        // Calico=Bob, and its names are trimmed with blanks dropped.
        Assert.Equal(new[] { "Tom", "Kit" }, (System.Collections.Generic.List<string>)getNames.Invoke(null, new object[] { "Black Cat=Ann|Cat=Max|Calico= Tom, ,Kit ,|Calico=Bob", "Calico" }));
        Assert.Equal(new[] { "Max" }, (System.Collections.Generic.List<string>)getNames.Invoke(null, new object[] { "Black Cat=Ann|Cat=Max", "Cat" }));
    }

    [Fact]
    public void HostGivesEachCatItsOwnSkinAvoidingThePreviousLevelAndMakesItsIcon()
    {
        PhotonNetwork.JoinRoom("skins room", 1, 1, 1, 2);
        string icons = Path.Combine(Application.persistentDataPath, "Cache", "Icons", "Items");
        Directory.CreateDirectory(icons);
        // Stale icon files for all three skins are written first, so reading the new content later
        // proves the file was rewritten.
        for (int i = 0; i < 3; i++) File.WriteAllText(Path.Combine(icons, $"calico#{i}.png"), "old");
        RunManager.instance.levelCurrent = World.NewLevel("Level - Wizard");
        ItemAttributes a = Cat("Calico"), b = Cat("Calico", 3);
        int skinA = a.GetComponent<MaterialVariants>().currentVariant, skinB = b.GetComponent<MaterialVariants>().currentVariant;
        Assert.NotEqual(skinA, skinB);
        Assert.Same(a.GetComponent<MaterialVariants>().variants[skinA], a.GetComponentInChildren<MeshRenderer>().sharedMaterial);
        Assert.Contains(PhotonNetwork.Outbox, s => s.Code == CatsPlugin.AssignVariantsEvent.EventCode && (string)s.Data == $"{View(b)}={skinB}");

        Engine.Step(2);
        // Two frames later the icon is rendered for the cat's skin and cached under Calico#n, and
        // the object keeps its own name.
        Assert.Equal($"Calico#{skinA} (rendered)", a.icon.name);
        Assert.Same(a.icon, ItemAttributes.iconCache[$"Calico#{skinA}"]);
        Assert.Equal("Calico(Clone)", a.name);
        Assert.Equal($"Calico#{skinB} (rendered)", File.ReadAllText(Path.Combine(icons, $"calico#{skinB}.png")));

        RunManager.instance.levelCurrent = World.NewLevel("Level - Desert");
        // With three skins, the new level's cat avoids both skins from the last level and takes
        // the third; e.g. skins 0 and 2 leave 3 − 0 − 2 = 1.
        Assert.Equal(3 - skinA - skinB, Cat("Calico", 6).GetComponent<MaterialVariants>().currentVariant);
    }

    [Fact]
    public void SkinPickFallsBackToAnySkinWhenAllAreUsed()
    {
        // With two skins, two picks in one level must differ and so sum to 1; a third pick falls
        // back to either skin.
        Assert.Equal(1, CatsPlugin.PickVariant("Test Cat", 2) + CatsPlugin.PickVariant("Test Cat", 2));
        Assert.InRange(CatsPlugin.PickVariant("Test Cat", 2), 0, 1);
        World.NextLevel();
        // The previous level used both 0 and 1, so with three skins only 2 is left.
        Assert.Equal(2, CatsPlugin.PickVariant("Test Cat", 3));
    }

    [Fact]
    public void ClientAppliesReceivedSkinsAndRedoesAWrongIcon()
    {
        PhotonNetwork.JoinRoom("client skins", 2, 1, 1, 2);
        RunManager.instance.levelCurrent = World.NewLevel();
        ItemAttributes cat = Cat("Calico"), other = Cat("Calico", 3);
        MeshRenderer body = cat.GetComponentInChildren<MeshRenderer>();
        Material before = other.GetComponentInChildren<MeshRenderer>().sharedMaterial;
        cat.gameObject.AddComponent<ItemLight>().meshRenderers.Add(body);
        MaterialVariants skins = cat.GetComponent<MaterialVariants>();
        skins.variants[1] = new Material("Plain skin");
        Engine.Step(2);
        // Before any skin arrives, the icon name has no #variant.
        Assert.StartsWith("Calico (", cat.icon.name);   // no skin yet

        // Variant 9 is out of range for other's skins, so its material stays as it was, but the
        // value is still recorded in AssignedVariants.
        World.HandIn(CatsPlugin.AssignVariantsEvent, 1, $"{View(cat)}=1|{View(other)}=9");
        Assert.Same(skins.variants[1], body.sharedMaterial);
        Assert.Equal(1, skins.currentVariant);                            // what the yarn string's particles follow
        Assert.Empty(cat.GetComponent<ItemLight>().meshRenderers);
        Assert.Same(before, other.GetComponentInChildren<MeshRenderer>().sharedMaterial);
        Assert.Equal(9, CatsPlugin.AssignedVariants[View(other)]);
        Engine.Step(2);
        Assert.StartsWith("Calico#1 (", cat.icon.name);
    }
}
