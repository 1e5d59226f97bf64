/*
 * Tests the mod's item components, built on bare GameObjects and driven by stepping frames. It
 * covers the gun's charge glow, the fight cloud's limbs and pull, billboards, the duct-taped yarn
 * ball that spawns child grenades, and its strings' particles and slowdown. Components go through
 * With so their fields are set before Awake, as on a prefab. Engine.Step or Engine.Run then drives
 * Start and Update. The yarn helpers build a thrower with view ID 7 and a kinematic grenade prefab
 * that both explosion tests reuse.
 */
using System.Collections.Generic;
using System.Linq;
using Cats;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

public class ItemTests : GameTest
{
    // Added while inactive, so that fields are set before Awake, as a prefab's are.
    private static T With<T>(GameObject go, System.Action<T> setup) where T : Component, new()
    {
        // The previous active state is restored, so an object passed in inactive comes back
        // inactive.
        bool active = go.activeSelf;
        go.SetActive(false);
        T c = go.AddComponent<T>();
        setup(c);
        go.SetActive(active);
        return c;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        // A zero local position puts the child exactly on its parent, so a body's colliders sit at
        // the body's own position.
        go.transform.localPosition = Vector3.zero;
        return go;
    }

    [Fact]
    public void ChargeGlowFollowsTheGunsCharge()
    {
        var gun = new GameObject("Gun").AddComponent<ItemGun>();
        var shared = new Material("Glow");
        var part = Child(gun.gameObject, "Part").AddComponent<MeshRenderer>();
        part.sharedMaterial = shared;
        // ChargeGlow is expected to swap the shared material for its own copy and enable emission
        // only on that copy, leaving the shared one untouched.
        ChargeGlow glow = With<ChargeGlow>(gun.gameObject, g => g.glowRenderers = new Renderer[] { part });
        Material own = part.sharedMaterial;
        Assert.NotSame(shared, own);
        Assert.True(own.IsKeywordEnabled("_EMISSION"));
        Assert.False(shared.IsKeywordEnabled("_EMISSION"));
        int id = Shader.PropertyToID("_EmissionColor");
        Color full = glow.chargingColor;

        (ItemGun.State, float, float, float)[] cases =
            { (ItemGun.State.Buildup, 0.5f, 2f, 0.25f), (ItemGun.State.Buildup, 0.5f, 0f, 1f), (ItemGun.State.Idle, 0f, 0f, 0f), (ItemGun.State.Shooting, 0f, 0f, 1f) };
        // Each case is state, timer, max and the expected fraction of chargingColor. Buildup gives
        // timer ÷ max, e.g. 0.5 ÷ 2 = 0.25, while a zero max gives 1 and not a division by zero.
        // Idle gives 0 and shooting gives 1.
        foreach (var (state, timer, max, t) in cases)
        {
            gun.stateCurrent = state;
            gun.stateTimer = timer;
            gun.stateTimeMax = max;
            Engine.Step();
            Assert.Equal(full.b * t, own.GetColor(id).b, 4);
        }
        // With the charge unchanged, the next frame must not write the colour again, so the black
        // set here must survive.
        own.SetColor(id, Color.black);
        Engine.Step();
        Assert.Equal(0f, own.GetColor(id).b);   // unchanged charge: no new colour
    }

    [Fact]
    public void FightCloudLimbsPopOutAndRetractAgainAndAgain()
    {
        var cloud = new GameObject("Fight Cloud");
        GameObject arm = Child(cloud, "Arm"), leg = Child(cloud, "Leg");
        arm.transform.localPosition = new Vector3(2, 0, 0);
        // The arm starts at x 2, and the first frame is expected to pull every limb back to zero.
        With<FightCloud>(cloud, f => f.limbs = new[] { arm, leg });
        Engine.Step();
        Assert.Equal(Vector3.zero, arm.transform.localPosition);
        var seen = new List<(Vector3 arm, Vector3 leg)>();
        for (int i = 0; i < 200; i++) { Engine.Step(); seen.Add((arm.transform.localPosition, leg.transform.localPosition)); }
        // Counts frames where a limb enters its popped offset from somewhere else, so a pop counts
        // once however long it stays out; two or more pops show it retracts and pops again.
        int Pops(IEnumerable<Vector3> p, Vector3 popped) => p.Zip(p.Skip(1)).Count(s => !s.First.Equals(popped) && s.Second.Equals(popped));
        Assert.True(Pops(seen.Select(s => s.arm), new Vector3(0.5f, 0, 0)) >= 2);
        Assert.True(Pops(seen.Select(s => s.leg), new Vector3(0, 0.5f, 0)) >= 2);
        Assert.Contains(seen, s => s.arm.Equals(Vector3.zero));
    }

    private static Rigidbody Body(Vector3 at, int colliders = 1)
    {
        var go = new GameObject("Body");
        go.transform.position = at;
        // Extra colliders let the crate show that a body with several colliders is still pulled
        // only once.
        for (int i = 0; i < colliders; i++) Child(go, "Collider").AddComponent<Collider>();
        return go.AddComponent<Rigidbody>();
    }

    [Fact]
    public void FightPullPullsBodiesAndEnemiesToItsCentreOncePerBody()
    {
        new GameObject("Cloud").AddComponent<FightPull>();
        // The cloud sits at the origin: the crate at x 2 is outside the 0.3 dead zone and near at
        // x 0.2 is inside it.
        Rigidbody crate = Body(new Vector3(2, 0, 0), colliders: 2), near = Body(new Vector3(0.2f, 0, 0));
        crate.isKinematic = true;
        near.velocity = new Vector3(1, 0, 0);
        var enemy = new GameObject("Enemy").AddComponent<Enemy>();
        // The enemy is found through its hitbox collider at z 2, and the pull acts on its
        // EnemyRigidbody at the same z, hence the negative z velocity.
        Child(enemy.gameObject, "Hitbox").AddComponent<Collider>().center = new Vector3(0, 0, 2);
        var enemyBody = new GameObject("Enemy Body").AddComponent<EnemyRigidbody>();
        enemyBody.rb = enemyBody.gameObject.AddComponent<Rigidbody>();
        enemyBody.transform.position = new Vector3(0, 0, 2);
        enemy.HasRigidbody = true;
        enemy.Rigidbody = enemyBody;

        Engine.Step();
        Assert.False(crate.isKinematic);
        Assert.Equal(-0.18f, crate.velocity.x, 4);      // pulled (10 × 0.02) once, then damped by 10%
        Assert.Equal(0.9f, near.velocity.x, 4);         // inside 0.3: damped only
        Assert.Equal(-0.18f, enemyBody.rb.velocity.z, 4);
        Assert.Equal(0.2f, enemyBody.disableFollowPositionTimer);
    }

    [Fact]
    public void BillboardFacesTheCameraAndLivesItsLifetime()
    {
        var cam = new GameObject("Camera").AddComponent<Camera>();
        cam.transform.rotation = Quaternion.Euler(0, 90, 0);
        // brief gets a 0.5 second lifetime before Awake, while kept has the default and must
        // outlive it.
        Billboard brief = With<Billboard>(new GameObject("Impact"), b => b.lifetime = 0.5f), kept = new GameObject("Sign").AddComponent<Billboard>();
        Engine.Step();
        Assert.Equal(cam.transform.rotation, brief.transform.rotation);
        // brief still exists at 0.4 seconds and is destroyed by 0.55, so it ends between the two.
        Engine.Run(0.4f);
        Assert.True(brief);
        Engine.Run(0.15f);
        Assert.False(brief);
        Assert.True(kept);
    }

    private static (YarnBallDuctTaped, PlayerAvatar) Yarn(GameObject grenade)
    {
        // View ID 7 is what each child grenade's ItemToggle is expected to record as the player
        // who toggled it.
        var thrower = new GameObject("Thrower").AddComponent<PlayerAvatar>();
        thrower.photonView = thrower.gameObject.AddComponent<PhotonView>();
        thrower.photonView.ViewID = 7;
        var go = new GameObject("Yarn Ball Duct Taped");
        go.transform.position = new Vector3(1, 1, 1);
        go.AddComponent<ParticleScriptExplosion>();
        go.AddComponent<ItemGrenade>().activatorPlayerAvatar = thrower;
        var yarn = With<YarnBallDuctTaped>(go, y => { y.grenadePrefab = grenade; y.soundExplosion = new Sound(); y.soundExplosionGlobal = new Sound(); });
        Engine.Step();
        return (yarn, thrower);
    }

    private static GameObject GrenadePrefab()
    {
        GameObject prefab = Host.Prefab("Yarn Ball Grenade");
        foreach (var t in new[] { typeof(ItemGrenade), typeof(ItemToggle), typeof(PhysGrabObject), typeof(Rigidbody), typeof(PhotonView) }) prefab.AddComponent(t);
        prefab.GetComponent<Rigidbody>().isKinematic = true;
        return prefab;
    }

    /// <summary>
    /// Only grenades flagged as spawned by the yarn ball count, which leaves out the prefab and the
    /// yarn ball's own ItemGrenade.
    /// </summary>
    private static ItemGrenade[] Children() => Object.FindObjectsOfType<ItemGrenade>().Where(g => g.isSpawnedGrenade).ToArray();

    [Fact]
    public void YarnGrenadeSpawnsArmsAndThrowsItsChildrenAndBlasts()
    {
        var (yarn, thrower) = Yarn(GrenadePrefab());
        yarn.Explosion();
        // One explosion is expected to spawn three children with fuses of 1.5 to 3 seconds, the
        // thrower as activator, each within 0.6 of the yarn ball. The blast goes off once at the
        // yarn ball's position, credited to the thrower, and each explosion sound plays once.
        ItemGrenade[] children = Children();
        Assert.Equal(3, children.Length);
        Assert.All(children, g => Assert.InRange(g.tickTime, 1.5f, 3f));
        Assert.All(children, g => Assert.Same(thrower, g.activatorPlayerAvatar));
        Assert.All(children, g => Assert.InRange((g.transform.position - yarn.transform.position).magnitude, 0f, 0.6f));
        var blast = yarn.GetComponent<ParticleScriptExplosion>();
        Assert.Equal(new[] { yarn.transform.position }, blast.spawnedAt);
        Assert.True(blast.playerHitFullRuckusOverride && blast.playerCausingHurtOverride == thrower);
        Assert.Equal((1, 1), (yarn.soundExplosion.plays, yarn.soundExplosionGlobal.plays));

        // On the first frame the children are toggled on for view 7 but stay kinematic. On the
        // second frame physics is released and each is thrown at 4 to 8 units per second.
        Engine.Step();
        Assert.All(children, g => Assert.Equal(7, g.GetComponent<ItemToggle>().playerTogglePhotonID));
        Assert.All(children, g => Assert.True(g.GetComponent<ItemToggle>().toggleState));
        Assert.All(children, g => Assert.True(g.GetComponent<Rigidbody>().isKinematic));
        Engine.Step();
        Assert.All(children, g => Assert.False(g.GetComponent<Rigidbody>().isKinematic));
        Assert.All(children, g => Assert.InRange(g.GetComponent<Rigidbody>().velocity.magnitude, 4f, 8f));
        Assert.All(children, g => Assert.True(g.GetComponent<PhysGrabObject>().clientNonKinematic));
    }

    [Fact]
    public void InARoomOnlyTheMasterNetworkSpawnsYarnGrenades()
    {
        GameObject prefab = GrenadePrefab();
        // The prefab is registered under its network path, and this yarn ball has a null
        // grenadePrefab. Children can therefore only come from that path, and they carry non-zero
        // view IDs.
        NetworkPrefabs.Prefabs["Items/Yarn Ball Grenade"] = prefab;
        MultiplayerPool.Prefabs["Items/Yarn Ball Grenade"] = prefab;
        PhotonNetwork.JoinRoom("yarn room", 1, 1, 1, 2);
        Yarn(null).Item1.Explosion();
        Assert.Equal(3, Children().Length);
        Assert.All(Children(), g => Assert.NotEqual(0, g.GetComponent<PhotonView>().ViewID));

        World.Fresh();
        // After a fresh world the local player rejoins as actor 2 instead of the master, and
        // nothing spawns even though a prefab is set.
        PhotonNetwork.JoinRoom("yarn room", 2, 1, 1, 2);
        Yarn(prefab).Item1.Explosion();
        Assert.Empty(Children());
        NetworkPrefabs.Prefabs.Remove("Items/Yarn Ball Grenade");
    }

    [Fact]
    public void YarnStringPlaysItsParticlesInTheSkinsMaterial()
    {
        Material own = new Material("String"), skin1 = new Material("Skin 1 string");
        foreach (int variant in new[] { 1, 5 })
        {
            var yarn = new GameObject("Yarn");
            yarn.transform.position = new Vector3(1, 2, 3);
            yarn.AddComponent<MaterialVariants>().currentVariant = variant;
            GameObject strings = Child(yarn, "Strings");
            strings.transform.localPosition = new Vector3(0, 5, 0);
            strings.SetActive(false);
            var ps = strings.AddComponent<ParticleSystem>();
            strings.AddComponent<ParticleSystemRenderer>().sharedMaterial = own;
            var script = yarn.AddComponent<ScriptYarnString>();
            script.particles = new[] { ps };
            script.particleMaterials = new[] { new Material("Skin 0 string"), skin1 };
            // The strings start inactive at local offset (0, 5, 0), i.e. world (1, 7, 3). The
            // explosion is expected to unparent them, move them to the yarn ball at (1, 2, 3),
            // then activate and play them.
            script.Explosion();
            Assert.True(strings.activeInHierarchy && ps.isPlaying);
            Assert.Equal(new Vector3(1, 2, 3), strings.transform.position);
            Assert.Null(strings.transform.parent);
            // Variant 1 picks particleMaterials[1]; variant 5 has no entry, so the renderer keeps
            // its own material.
            Assert.Same(variant == 1 ? skin1 : own, strings.GetComponent<ParticleSystemRenderer>().sharedMaterial);
        }
    }

    [Fact]
    public void StringsSlowThePlayerOrEnemyTheyHit()
    {
        var strings = new GameObject("Strings");
        strings.AddComponent<ParticleSystem>();
        strings.AddComponent<StrungUp>();
        var player = new GameObject("Player").AddComponent<PlayerController>();
        var enemyA = new GameObject("Enemy A").AddComponent<EnemyNavMeshAgent>();
        var enemyB = new GameObject("Enemy B").AddComponent<Enemy>();
        var agentB = Child(enemyB.gameObject, "Nav").AddComponent<EnemyNavMeshAgent>();
        var bodyB = new GameObject("Enemy B Body").AddComponent<EnemyRigidbody>();
        bodyB.enemy = enemyB;
        // The hits are a child of the player, a child of an enemy's nav agent, an enemy body
        // linked to another enemy whose agent is a child of that enemy, and a rock that must
        // change nothing.
        foreach (var hit in new[] { Child(player.gameObject, "Leg"), Child(enemyA.gameObject, "Hitbox"), bodyB.gameObject, new GameObject("Rock") })
            strings.SendMessage("OnParticleCollision", hit);
        // The player is found through the hit's parent and slowed to 0.3 for 3 seconds. Both
        // enemies' agents are found through the parent or through the body's enemy and slowed to
        // 0.5 for 3 seconds.
        Assert.Equal((0.3f, 3f), (player.overrideSpeedMultiplier, player.overrideSpeedTimer));
        Assert.Equal((0.5f, 3f), (enemyA.overrideSpeed, enemyA.overrideTime));
        Assert.Equal((0.5f, 3f), (agentB.overrideSpeed, agentB.overrideTime));
    }
}
