/*
 * Each test checks one fix in the cat mod's game code, using bare GameObjects on the test host.
 * The fixes cover battery displays and charging, network instantiation of extra prefabs, localized
 * lookups, laser buildup pitch, the held cat's toggle sound and how cat valuables become items.
 * Code is called directly, or Engine.Step advances a frame so that Start and Update run.
 */
using System;
using Cats;
using Photon.Pun;
using UnityEngine;
using Xunit;

public class FixesTests : GameTest
{
    [Fact]
    public void BatteryDisplayWithoutABarPrefabBorrowsOneOrSkips()
    {
        // A display with no bar prefab and no other display to borrow from is expected to build no
        // bars and not throw.
        var alone = new GameObject("Display").AddComponent<BatteryVisualLogic>();
        alone.BatteryBarsSet();
        Assert.Empty(alone.bars);
        // Once a second display has a prefab, the first display takes that same prefab object and
        // builds ten bars from it.
        var other = new GameObject("Other Display").AddComponent<BatteryVisualLogic>();
        other.batteryBarPrefab = new GameObject("Bar");
        alone.BatteryBarsSet();
        Assert.Same(other.batteryBarPrefab, alone.batteryBarPrefab);
        Assert.Equal(10, alone.bars.Count);
    }

    [Fact]
    public void ChargingStopsForABatteryWithoutADisplay()
    {
        var bare = new GameObject("Bare").AddComponent<ItemBattery>();
        var shown = new GameObject("Shown");
        // Only withDisplay has a display under its object, so bare is expected to stop charging
        // and withDisplay to keep charging.
        new GameObject("Display").AddComponent<BatteryVisualLogic>().transform.SetParent(shown.transform);
        ItemBattery withDisplay = shown.AddComponent<ItemBattery>();
        bare.BatteryChargeStartRPC();
        withDisplay.BatteryChargeStartRPC();
        Assert.False(bare.isCharging);
        Assert.True(withDisplay.isCharging);
    }

    [Fact]
    public void ExtraNetworkPrefabsBypassThePool()
    {
        // Known names are created at the given position and returned active, and the Valuables/
        // path still resolves; an unknown name returns null.
        GameObject cloud = PhotonNetwork.Instantiate("Cat Staff Fight Cloud", new Vector3(1, 2, 3), Quaternion.identity);
        Assert.Equal("Cat Staff Fight Cloud(Clone)", cloud.name);
        Assert.Equal(new Vector3(1, 2, 3), cloud.transform.position);
        Assert.True(cloud.activeSelf);
        Assert.Equal("Blue Orb Impact(Clone)", PhotonNetwork.Instantiate("Blue Orb Impact", Vector3.zero, Quaternion.identity).name);
        Assert.Equal("Calico(Clone)", PhotonNetwork.Instantiate("Valuables/Calico", Vector3.zero, Quaternion.identity).name);
        Assert.Null(PhotonNetwork.Instantiate("Unknown Prefab", Vector3.zero, Quaternion.identity));
    }

    [Fact]
    public void LocalizedLookupsThatThrowGiveNull()
    {
        var strings = ScriptableObject.CreateInstance<LocalizedAsset>();
        strings.strings["cat"] = "Katze";
        Assert.Equal("Katze", strings.GetLocalizedString("cat"));
        Assert.Null(strings.GetLocalizedString("dog"));
    }

    [Fact]
    public void CatLaserBuildupLoopKeepsNormalPitch()
    {
        Sound Laser(string name)
        {
            var go = new GameObject(name);
            // The component is added while inactive so soundBuildup is set before Awake runs.
            go.SetActive(false);
            go.AddComponent<ItemGunLaser>().soundBuildup = new Sound();
            go.SetActive(true);
            Engine.Step();
            go.GetComponent<ItemGunLaser>().soundBuildup.PlayLoop(true, 2f, 2f, 2.5f);
            return go.GetComponent<ItemGunLaser>().soundBuildup;
        }
        // PlayLoop asks for pitch 2.5: the Lazer Pointer object keeps pitch 1, while the Laser Gun
        // takes the requested value.
        Assert.Equal(1f, Laser("Lazer Pointer 9000(Clone)").pitch);
        Assert.Equal(2.5f, Laser("Laser Gun(Clone)").pitch);
    }

    [Fact]
    public void HeldCatPlaysItsSoundWhenToggledOn()
    {
        GameObject cat = World.Spawn("Calico", Vector3.zero);
        AudioSource audio = cat.AddComponent<AudioSource>();
        ItemToggle toggle = cat.AddComponent<ItemToggle>();
        PhysGrabObject grab = cat.AddComponent<PhysGrabObject>();
        // Sequence: on while not grabbed, off while grabbed, then on while grabbed; only the last
        // plays, so plays goes from 0 to 1.
        toggle.ToggleItem(true);
        grab.grabbedLocal = true;
        toggle.ToggleItem(false);
        Assert.Equal(0, audio.plays);
        toggle.ToggleItem(true);
        Assert.Equal(1, audio.plays);
    }

    [Fact]
    public void CatsLeaveTheSpawnedItemsAndGetAttributesOnStart()
    {
        GameObject cat = World.Spawn("Calico", Vector3.zero);
        var key = new GameObject("Key").AddComponent<ItemAttributes>();
        Engine.Step();
        Assert.DoesNotContain(cat.GetComponent<ItemAttributes>(), ItemManager.instance.spawnedItems);
        Assert.Contains(key, ItemManager.instance.spawnedItems);

        // After a frame, a ValuableObject named Calico gains ItemAttributes and one named Vase
        // does not.
        var natural = new GameObject("Calico").AddComponent<ValuableObject>();
        var vase = new GameObject("Vase").AddComponent<ValuableObject>();
        Engine.Step();
        Assert.NotNull(natural.GetComponent<ItemAttributes>());
        Assert.Null(vase.GetComponent<ItemAttributes>());
    }
}
