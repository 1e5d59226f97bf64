/*
 * Covers where cats appear. The controlled spawn removes naturally spawned cats and fills free
 * volumes by rarity weight and level, and is checked along with the cases where it does nothing.
 * The tests also cover the volume filter, the uncontrolled path that waits for the valuable count
 * to settle before naming cats, and the client-side handling of the message that hides a prop
 * switch. Each test builds volumes and obstacles through the fixture, plays a level with
 * Host.Play, and reads back the CatRarity objects, log lines and outgoing events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cats;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Volume = ValuableVolume.Type;

public class SpawningTests : GameTest
{
    [Fact]
    public void ControlledSpawnRemovesNaturalCatsAndUsesOnlyFreeVolumes()
    {
        // Joined as actor 1, which the tests treat as the host.
        PhotonNetwork.JoinRoom("host room", 1, 1, 1, 2);
        CatsPlugin.ControlledSpawning.Value = true;
        // The custom weight is 0, and the rare cats spawn only on the Museum level, so on the
        // Manor only Calico and Black Cat can be rolled.
        World.SetWeights(50, 50, 50, 0);
        Host.Volume(new Vector3(0, 0, 0), Volume.Small);
        Host.Volume(new Vector3(5, 0, 0), Volume.Small);
        ValuablePropSwitch fridge = Host.PropSwitch(new Vector3(10, 0, 0), Volume.Small);
        Host.Volume(new Vector3(15, 0, 0), Volume.Small);
        // The collider half a unit above and beside the volume at x 15 blocks that spot.
        new GameObject("Wall").AddComponent<Collider>().transform.position = new Vector3(15, 0.5f, 0.5f);
        Host.Volume(new Vector3(20, 0, 0), Volume.Small);
        // The vase half a unit from x 20 marks that spot as occupied.
        new GameObject("Vase").AddComponent<ValuableObject>().transform.position = new Vector3(20.5f, 0, 0);
        // A medium volume is set at x 25, and the spawn count is 3 while only three small spots
        // are free.
        Host.Volume(new Vector3(25, 0, 0), Volume.Medium);
        RunManager.instance.levelCurrent = World.Manor;
        GameObject natural = World.Spawn("Calico", new Vector3(30, 0, 0));

        Host.Play(World.Manor, 3f);

        // The Calico spawned before play has been destroyed; Unity's bool conversion is false for
        // a destroyed object.
        Assert.False(natural);
        CatRarity[] cats = World.Cats();
        // Free spots 0, 5 and 10 are used, and 15, 20 and 25 stay empty, so the prop-switch spot
        // counts as free.
        Assert.Equal(new float[] { 0, 5, 10 }, cats.Select(c => c.transform.position.x).OrderBy(x => x));
        Assert.All(cats, c => Assert.Contains(c.name, new[] { "Calico(Clone)", "Black Cat(Clone)" }));
        // The switch whose spot a cat took is hidden, and its position goes out to other players
        // as x,y,z text.
        Assert.False(fridge.PropParent.activeSelf);
        Assert.Equal("10,0,0", World.Sent(CatsPlugin.HidePropSwitchEvent));
        World.HandIn(CatsPlugin.ShareNamesEvent, 2, "");   // lets the naming pass finish
    }

    [Fact]
    public void ControlledSpawnDoesNothingWithZeroWeightsInMenusOrOnAClient()
    {
        CatsPlugin.ControlledSpawning.Value = true;
        Host.Volume(Vector3.zero, Volume.Small);
        World.SetWeights(0, 0, 0, 0);
        Host.Play(World.NewLevel(), 3f);
        // With every weight at 0 nothing spawns and the reason is logged.
        Assert.True(World.Logged("all weights are 0"));
        Assert.Empty(World.Cats());

        World.SetWeights(100, 0, 0, 0);
        // The lobby gets no cats even with a nonzero weight.
        Host.Play(Host.Lobby, 3f);
        Assert.Empty(World.Cats());

        PhotonNetwork.JoinRoom("client room", 2, 1, 1, 2);
        // As actor 2, a client, the controlled spawn places nothing.
        Host.Play(World.NewLevel(), 3f);
        Assert.Empty(World.Cats());
    }

    [Fact]
    public void RarityRollStaysInsideTheWeightsAndLevelFilter()
    {
        CatsPlugin.ControlledSpawning.Value = true;
        for (int i = 0; i < 4; i++) Host.Volume(new Vector3(i * 3, 0, 0), Volume.Small);
        Host.Volume(new Vector3(0, 0, 9), Volume.Medium);

        World.SetWeights(0, 1, 0, 0);
        Host.Play(World.NewLevel(), 3f);
        // Three cats for four small volumes: the count follows the spawn count of 3, and every cat
        // is a Black Cat.
        Assert.Equal(3, World.Cats().Length);
        Assert.All(World.Cats(), c => Assert.Equal("Black Cat(Clone)", c.name));

        // Fresh resets the toggle to false, so it is set again after each reset.
        World.Fresh();
        CatsPlugin.ControlledSpawning.Value = true;
        Host.Volume(new Vector3(0, 0, 0), Volume.Small);
        Host.Volume(new Vector3(0, 0, 9), Volume.Medium);
        World.SetWeights(0, 0, 1, 0);
        Host.Play(World.NewLevel("Level - Museum"), 3f);   // Siamese and Tuxedo only spawn here
        // Two cats, one for each volume, the medium one taking Siamese, with no duplicate.
        Assert.Equal(new[] { "Siamese(Clone)", "Tuxedo(Clone)" }, World.Cats().Select(c => c.name).OrderBy(n => n));

        World.Fresh();
        CatsPlugin.ControlledSpawning.Value = true;
        Host.Volume(Vector3.zero, Volume.Small);
        var noPrefab = new PrefabRef("Void Cat", "Valuables/Void Cat", null);   // the pool keeps a cat whose prefab is null
        REPOLib.Modules.Valuables._registered.Add(noPrefab);
        // The finally block removes the entry again, so the shared registry does not carry it into
        // later tests.
        try { Host.Play(World.NewLevel(), 3f); }
        finally { REPOLib.Modules.Valuables._registered.Remove(noPrefab); }
        // The null-prefab entry does not stop the single small volume from getting a cat.
        Assert.Single(World.Cats());
    }

    [Fact]
    public void FilterVolumesDropsOccupiedAndBlockedSpotsButLetsPropSwitchesThrough()
    {
        var volumes = new Dictionary<Volume, List<Tuple<Vector3, Quaternion>>>
        {
            [Volume.Small] = new[] { 0f, 5f, 10f, 15f, 20f }.Select(x => Tuple.Create(new Vector3(x, 0, 0), Quaternion.identity)).ToList(),
        };
        var vase = new GameObject("Vase").AddComponent<ValuableObject>();
        // The vase blocks spot 0.
        vase.transform.position = new Vector3(0.9f, 0, 0);                                   // within 1 unit of 0
        // The collider just above spot 5 blocks it.
        new GameObject("Wall").AddComponent<Collider>().transform.position = new Vector3(5, 0.5f, 0);
        var glass = new GameObject("Glass") { layer = LayerMask.NameToLayer("Glass") };      // not on Default
        // A collider on the Glass layer does not block spot 10.
        glass.AddComponent<Collider>().transform.position = new Vector3(10, 0.5f, 0);
        new GameObject("Prop").AddComponent<Collider>().transform.position = new Vector3(15, 0.5f, 0);

        // The predicate marks x 15 as a prop-switch spot, so the collider above it is ignored
        // there.
        SpawnPatch.FilterVolumes(volumes, new[] { vase }, p => p.x == 15f);

        // The filter changes the dictionary in place, leaving 10, 15 and 20.
        Assert.Equal(new float[] { 10, 15, 20 }, volumes[Volume.Small].Select(v => v.Item1.x));
    }

    [Fact]
    public void UncontrolledSpawnWaitsForTheValuableCountToSettleThenNames()
    {
        RunManager.instance.levelCurrent = World.NewLevel();
        GameObject calico = World.Spawn("Calico", Vector3.zero);
        // The Calico is in the scene before the director's host setup starts the count.
        new GameObject("Level Generator").AddComponent<ValuableDirector>().SetupHost();
        Engine.Run(0.5f);
        // A second valuable appears at 0.5 s, so the count changes after the check has begun.
        World.Spawn("Black Cat", new Vector3(3, 0, 0));
        Engine.Run(0.6f);
        // The check is still open 0.6 s after that change.
        Assert.False(World.Logged("stability check done"));
        Engine.Run(0.4f);
        // The check ends between 0.6 and 1.0 s after the last change, and it counts the two cats.
        Assert.True(World.Logged("stability check done — 2 valuables in scene"));
        Engine.Run(0.1f);
        // Naming runs a moment after the check; the Calico's name comes from the fixture's list
        // "Tom, ,Kit", and the blank entry is not among the expected names.
        Assert.Contains(CatsPlugin.AssignedNames[calico.GetComponent<PhotonView>().ViewID], new[] { "Tom", "Kit" });
    }

    [Fact]
    public void PropSwitchMessageHidesTheSwitchAtThatSpotOnAClient()
    {
        PhotonNetwork.JoinRoom("switch room", 2, 1, 1, 2);
        ValuablePropSwitch first = Host.PropSwitch(new Vector3(1, 2, 3), Volume.Small);
        // The message is 0.05 off the switch's x, yet the switch is still found.
        World.HandIn(CatsPlugin.HidePropSwitchEvent, 1, "1.05,2,3");
        Assert.False(first.PropParent.activeSelf);

        ValuablePropSwitch later = Host.PropSwitch(new Vector3(-4.5f, 0, 2), Volume.Small);
        // Negative and fractional coordinates parse too, and a switch made later is found by the
        // same search.
        World.HandIn(CatsPlugin.HidePropSwitchEvent, 1, "-4.5,0,2");
        Assert.False(later.PropParent.activeSelf);

        World.HandIn(CatsPlugin.HidePropSwitchEvent, 1, "1,2");
        World.HandIn(CatsPlugin.HidePropSwitchEvent, 1, "50,50,50");
        // A message with only two numbers logs no "no switch found" line; only the far-off
        // position does.
        Assert.Single(BepInEx.Logging.ManualLogSource.History, l => l.Contains("no switch found"));
        Assert.True(World.Logged("no switch found at 50,50,50"));
    }
}
