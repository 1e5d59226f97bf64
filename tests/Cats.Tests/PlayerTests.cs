/*
 * Exercises the plug-in's player-facing effects: treat items eaten through a toggle, their noise
 * and speed effects, the held Bananip's camera, post-processing and voice overrides, and the cart
 * device that heals. The helpers build avatars with the components these effects read, add them to
 * the game director's player list, and step the engine so the new objects get handled. Each test
 * then asserts on plain fields. Noise empties the enemy director's investigation list before it
 * runs the given actions, so its result holds only the radii those actions raised. The GameTest
 * base resets the world before each test, so nothing set here carries over.
 */
using System.Linq;
using Cats;
using Photon.Pun;
using UnityEngine;
using Xunit;

public class PlayerTests : GameTest
{
    /// <summary>
    /// The photon view ID is set to the actor number so that Toggle can name the eater by ViewID.
    /// Health starts at 50 so heals can be seen, and the tumble grab object's centre is put at the
    /// given spot, which the device test uses to place a player outside the cart. Each call adds to
    /// the director's player list, so players pile up within one test.
    /// </summary>
    private static PlayerAvatar Player(int actor, bool local, Vector3 at = default)
    {
        var go = new GameObject("Player " + actor);
        go.transform.position = at;
        PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
        avatar.photonView = go.AddComponent<PhotonView>();
        avatar.photonView.ViewID = actor;
        avatar.playerHealth = go.AddComponent<PlayerHealth>();
        avatar.playerHealth.health = 50;
        avatar.physGrabber = go.AddComponent<PhysGrabber>();
        avatar.physGrabber.playerAvatar = avatar;
        avatar.voiceChat = go.AddComponent<PlayerVoiceChat>();
        avatar.voiceChat.playerAvatar = avatar;
        avatar.tumble = go.AddComponent<PlayerTumble>();
        avatar.tumble.physGrabObject = go.AddComponent<PhysGrabObject>();
        avatar.tumble.physGrabObject.centerPoint = at;
        avatar.steamID = "steam" + actor;
        avatar.isLocal = local;
        // Only a local avatar gets a controller; tests read it back through
        // PlayerController.instance.
        if (local) Controller(avatar);
        GameDirector.instance.PlayerList.Add(avatar);
        return avatar;
    }

    /// <summary>
    /// Each call makes a new controller and steps once before returning it; the shop test calls it
    /// again on each new level and expects the treat speed on the new controller.
    /// </summary>
    private static PlayerController Controller(PlayerAvatar avatar)
    {
        var pc = new GameObject("Controller").AddComponent<PlayerController>();
        pc.playerAvatarScript = avatar;
        Engine.Step();
        return pc;
    }

    /// <summary>
    /// The treat effects are told apart by the Item asset's name, so that name is set to the given
    /// one. The item is toggled on with the eater's view ID and the engine steps once so the toggle
    /// is handled. The health-pack component is returned because tests read its used and itemToggle
    /// fields.
    /// </summary>
    private static ItemHealthPack Toggle(string itemName, PlayerAvatar by)
    {
        var go = new GameObject(itemName);
        go.AddComponent<PhotonView>();
        go.AddComponent<ItemAttributes>().item = ScriptableObject.CreateInstance<Item>();
        go.GetComponent<ItemAttributes>().item.name = itemName;
        go.AddComponent<ItemToggle>();
        ItemHealthPack pack = go.AddComponent<ItemHealthPack>();
        go.GetComponent<ItemToggle>().ToggleItem(true, by.photonView.ViewID);
        Engine.Step();
        return pack;
    }

    /// <summary>
    /// Returns radii in the order the investigations were added; callers sort where that order is
    /// not fixed.
    /// </summary>
    private static float[] Noise(params System.Action[] sounds)
    {
        EnemyDirector.instance.investigations.Clear();
        foreach (var sound in sounds) sound();
        return EnemyDirector.instance.investigations.Select(i => i.radius).ToArray();
    }

    [Fact]
    public void MeoffinQuietsItsEaterAndCatcakeSpeedsUpTheLocalPlayerForTheLevel()
    {
        RunManager.instance.levelCurrent = World.NewLevel();
        PlayerAvatar me = Player(1, true), other = Player(2, false);
        Assert.True(Toggle("Item Meoffin", other).used);
        // The eater's footstep gives 5, half of the 10 that the other player's untouched footstep
        // gives, and its landing gives 7.5, so the quieting applies only to whoever ate the
        // Meoffin.
        Assert.Equal(new[] { 5f, 7.5f, 10f }, Noise(other.Footstep, other.LandRPC, me.Footstep));
        other.voiceChat.isTalking = me.voiceChat.isTalking = true;
        // With both players talking, one step raises one investigation each, 10 for the eater and
        // 20 for the other; sorting removes any dependence on player order.
        Assert.Equal(new[] { 10f, 20f }, Noise(() => Engine.Step()).OrderBy(r => r));

        PlayerController pc = PlayerController.instance;
        // A Catcake eaten by the remote player leaves the local move speed at its base of 2.
        Toggle("Item Catcake", other);
        Assert.Equal(2f, pc.MoveSpeed);
        // Eating two gives the same 3 that one gives in the shop test, so the boost does not
        // stack; the original-speed fields are expected to hold the boosted values as well.
        Toggle("Item Catcake", me);
        Toggle("Item Catcake", me);
        Assert.Equal(new[] { 3f, 7.5f, 1.5f }, new[] { pc.MoveSpeed, pc.SprintSpeed, pc.CrouchSpeed });
        Assert.Equal(new[] { 3f, 7.5f, 1.5f }, new[] { pc.playerOriginalMoveSpeed, pc.playerOriginalSprintSpeed, pc.playerOriginalCrouchSpeed });
    }

    [Fact]
    public void TreatsEatenInTheShopWorkFromTheNextLevelForOneLevel()
    {
        RunManager.instance.levelCurrent = Host.Shop;
        PlayerAvatar me = Player(1, true);
        Toggle("Item Meoffin", me);
        Toggle("Item Catcake", me);
        // In the shop the treats do nothing yet: the footstep stays at 10 and the speed at 2.
        Assert.Equal(new[] { 10f }, Noise(me.Footstep));
        Assert.Equal(2f, PlayerController.instance.MoveSpeed);

        RunManager.instance.levelCurrent = World.NewLevel();
        // On the next level a new controller gets speed 3 and the footstep drops to 5.
        PlayerController next = Controller(me);
        Assert.Equal(new[] { 5f }, Noise(me.Footstep));
        Assert.Equal(3f, next.MoveSpeed);

        // One level later both are back to normal, so the effect lasts exactly one level.
        RunManager.instance.levelCurrent = World.NewLevel();
        Assert.Equal(2f, Controller(me).MoveSpeed);
        Assert.Equal(new[] { 10f }, Noise(me.Footstep));
    }

    [Fact]
    public void HostTakesOverOnlyForATreatAtFullHealthOutsideTheShop()
    {
        RunManager.instance.levelCurrent = World.NewLevel();
        PlayerAvatar me = Player(1, true);
        // Full health is what makes the health pack below refuse, while the treat is still taken.
        me.playerHealth.health = 100;
        ItemHealthPack treat = Toggle("Item Catcake", me), pack = Toggle("Item Health Pack", me);
        // A consumed treat is marked used, its toggle is disabled and its instance name is
        // recorded among the stats manager's removed items.
        Assert.True(treat.used && treat.itemToggle.disabled);
        Assert.Contains(treat.GetComponent<ItemAttributes>().instanceName, StatsManager.instance.removedItems);
        Assert.False(pack.used || pack.itemToggle.toggleState);                // refused as the game does

        // In the shop the treat is neither used nor toggled on, even at full health.
        RunManager.instance.levelCurrent = Host.Shop;
        treat = Toggle("Item Meoffin", me);
        Assert.False(treat.used || treat.itemToggle.toggleState);
        RunManager.instance.levelCurrent = World.NewLevel();
        // The room is joined with 2 as the second argument, as the client room in the spawning
        // tests is, and the treat is then not used.
        PhotonNetwork.JoinRoom("treat room", 2, 1, 1, 2);
        Assert.False(Toggle("Item Meoffin", me).used);
    }

    [Fact]
    public void BananipWhileHeldByTheLocalPlayer()
    {
        PlayerAvatar me = Player(1, true), other = Player(2, false);
        PlayerController pc = PlayerController.instance;
        Camera cam = new GameObject("Camera").AddComponent<Camera>();
        PostProcessing pp = new GameObject("Post").AddComponent<PostProcessing>();
        var bananip = new GameObject("Bananip").AddComponent<PhysGrabObject>();
        bananip.gameObject.AddComponent<BananipEffects>();

        // Held only by a remote player, the Bananip leaves the local speed and vignette alone.
        other.physGrabber.grabbedPhysGrabObject = bananip;
        Engine.Step();
        Assert.Equal(1f, pc.overrideSpeedMultiplier);
        Assert.False(pp.vignetteOverrideActive);

        me.physGrabber.grabbedPhysGrabObject = bananip;
        // 2.1 seconds passes the 2-second jolt interval the fixture writes to the config, so one
        // jolt has fired: a flat impulse of magnitude 15 with no vertical part.
        Engine.Run(2.1f);
        // 1.8 matches the Speed Multiplier default that the plug-in test finds in the config file.
        Assert.Equal(1.8f, pc.overrideSpeedMultiplier);
        Assert.Equal(3f, me.pupilSizeOverride);
        Assert.True(pp.vignetteOverrideActive);
        Assert.Equal(Color.black, pp.vignetteOverrideColor);
        Assert.InRange(pp.vignetteOverrideIntensity, 0.24f, 0.8f);
        Assert.InRange(pp.lensDistortionOverride, 0f, 1f);
        Assert.InRange(cam.fieldOfView, 40f, 80f);
        // The field of view must have moved away from 60, the value it returns to once the Bananip
        // is released.
        Assert.NotEqual(60f, cam.fieldOfView);
        Assert.Equal(15f, pc.VelocityImpulse.magnitude, 3);
        Assert.Equal(0f, pc.VelocityImpulse.y);

        // Letting go clears the vignette override and restores the field of view within one step.
        me.physGrabber.grabbedPhysGrabObject = null;
        Engine.Step();
        Assert.False(pp.vignetteOverrideActive);
        Assert.Equal(60f, cam.fieldOfView);
    }

    [Fact]
    public void BananipOverridesTheVoiceOfEachHolderWhoseVoiceIsFetched()
    {
        PlayerAvatar a = Player(1, true), b = Player(2, false);
        var bananip = new GameObject("Bananip").AddComponent<PhysGrabObject>();
        bananip.gameObject.AddComponent<BananipEffects>();
        bananip.playerGrabbing.AddRange(new[] { a.physGrabber, b.physGrabber });
        // Only b has its voice fetched, so a's pitch stays at 1 while b's becomes 1.7 and b stops
        // hearing itself.
        b.voiceChatFetched = true;
        Engine.Step();
        Assert.Equal(new[] { 1f, 1.7f }, new[] { a.voiceChat.pitchOverride, b.voiceChat.pitchOverride });
        Assert.Equal(0f, b.voiceChat.hearSelfOverride);
    }

    /// <summary>
    /// The child named "In Cart" is scaled to 2, and the heal test treats a player at x 3 as
    /// outside it. drain is the percentage of the battery used per heal: the comments below trace 4
    /// as one bar of a 10-bar battery and 35 as four bars.
    /// </summary>
    private static (ItemBattery, BestExtractingDevice) Device(int drain = 10)
    {
        var go = new GameObject("Best Extracting Device");
        go.AddComponent<PhotonView>();
        ItemBattery battery = go.AddComponent<ItemBattery>();
        BestExtractingDevice device = go.AddComponent<BestExtractingDevice>();
        device.batteryDrainPerHeal = drain;
        var cart = new GameObject("In Cart");
        cart.transform.SetParent(go.transform);
        cart.transform.localScale = new Vector3(2, 2, 2);
        return (battery, device);
    }

    [Fact]
    public void BestExtractingDeviceHealsTumblingPlayersInTheCartAndDrainsBars()
    {
        RunManager.instance.levelCurrent = World.NewLevel();
        // Setting the level before the device exists lets it heal; the shop test shows the level
        // is also read later.
        var (battery, _) = Device();
        PlayerAvatar inside = Player(1, true), outside = Player(2, false, new Vector3(3, 0, 0)), upright = Player(3, false), full = Player(4, false);
        inside.isTumbling = outside.isTumbling = full.isTumbling = true;
        full.playerHealth.health = 100;
        Engine.Run(3.1f);
        // After 3.1 s only the tumbling, hurt player inside the cart gains 5 (50 to 55). The
        // outside, upright and full-health players are unchanged, and one heal costs one bar:
        // battery 100 to 90.
        Assert.Equal(new[] { 55, 50, 50, 100 }, new[] { inside, outside, upright, full }.Select(p => p.playerHealth.health));
        Assert.Equal(90f, battery.batteryLife);

        // Joining as actor 1 keeps the device healing: 3 more seconds give one more heal, to 60,
        // and one more bar, to 80.
        PhotonNetwork.JoinRoom("device room", 1, 1, 1, 2);
        Engine.Run(3f);
        Assert.Equal(60, inside.playerHealth.health);
        Assert.Equal(80f, battery.batteryLife, 3);

        // With the battery empty, no further heal happens.
        battery.batteryLife = 0f;
        Engine.Run(3f);
        Assert.Equal(60, inside.playerHealth.health);
    }

    [Fact]
    public void BestExtractingDeviceDoesNothingInTheShopOrOnAClientAndDrainsAtLeastOneBar()
    {
        RunManager.instance.levelCurrent = Host.Shop;
        var (battery, device) = Device(drain: 4);
        PlayerAvatar me = Player(1, true);
        me.isTumbling = true;
        // In the shop, and then as actor 2 on a level, the tumbling player stays at 50 health.
        Engine.Run(3.1f);
        PhotonNetwork.JoinRoom("device room", 2, 1, 1, 2);
        RunManager.instance.levelCurrent = World.NewLevel();
        Engine.Run(3f);
        Assert.Equal(50, me.playerHealth.health);

        // Back offline the device heals again, so the battery figures below come from these runs.
        PhotonNetwork.StartOffline();
        Engine.Run(3f);
        Assert.Equal(90f, battery.batteryLife, 3);          // 4% of a 10-bar battery: still one bar
        // 35 percent of 10 bars is 3.5, which rounds up to the four bars taken from 90.
        device.batteryDrainPerHeal = 35;
        Engine.Run(3f);
        Assert.Equal(50f, battery.batteryLife, 3);          // 35%: four bars
    }
}
