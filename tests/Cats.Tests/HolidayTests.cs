/*
 * Tests holiday valuables that are guaranteed a minimum count while in season. The Holiday helper
 * registers a Christmas prefab with a volume type, level mask, minimum, priority and whether it
 * may take larger volumes. Tests then place volumes, run GuaranteedSpawns or a whole level, and
 * count the clones by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cats;
using UnityEngine;
using Xunit;
using Volume = ValuableVolume.Type;

public class HolidayTests : GameTest
{
    private static HolidaySpawn Holiday(string name, Volume volume, SpawnLevel levels, int minimum = 1, int priority = 0, bool larger = true)
    {
        GameObject go = Host.Prefab(name);
        go.AddComponent<ValuableObject>().volumeType = volume;
        go.AddComponent<Photon.Pun.PhotonView>();
        HolidaySpawn hs = go.AddComponent<HolidaySpawn>();
        hs.holiday = global::Cats.Holiday.Christmas;
        hs.levels = levels;
        hs.minimumCount = minimum;
        hs.priority = priority;
        hs.allowLargerVolumes = larger;
        Host.Register(go);
        return hs;
    }

    /// <summary>
    /// Only clones are counted, since their names end in (Clone), so the registered prefabs
    /// themselves never add to the count.
    /// </summary>
    private static int Count(string name) => UnityEngine.Object.FindObjectsOfType<ValuableObject>().Count(v => v.name == name + "(Clone)");

    [Fact]
    public void InSeasonHolidayValuablesFillUpToTheirMinimumByPriority()
    {
        World.Now = new DateTime(2026, 12, 20);
        Holiday("Ornament", Volume.Small, SpawnLevel.Arctic, minimum: 2, priority: 1);
        Holiday("Star", Volume.Tiny, SpawnLevel.Arctic, priority: 0);
        Holiday("Bell", Volume.Small, SpawnLevel.Arctic, priority: 2, larger: false);
        Level arctic = World.NewLevel("Level - Arctic");
        RunManager.instance.levelCurrent = arctic;
        World.Spawn("Ornament", new Vector3(50, 0, 0));                   // a natural one counts
        Host.Volume(new Vector3(0, 0, 0), Volume.Small);
        Host.Volume(new Vector3(5, 0, 0), Volume.Small);
        Host.Volume(new Vector3(10, 0, 0), Volume.Medium);

        // Lowest priority goes first. Star (0) finds no Tiny volume and takes a Small one.
        // Ornament (1) already has one natural copy and takes the other Small to reach 2. Bell (2)
        // finds no Small left and may not use the Medium, so the Medium at x 10 stays empty.
        Host.Play(arctic, 3f);

        Assert.Equal(2, Count("Ornament"));
        Assert.Equal(1, Count("Star"));                                   // no Tiny spot: the smallest larger one
        Assert.Equal(0, Count("Bell"));                                   // last by priority, may not go larger
        Assert.True(World.Logged("no free volume left for guaranteed Bell"));
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<ValuableObject>(), v => v.transform.position.x == 10);
    }

    [Fact]
    public void NothingOutOfSeasonOffLevelBeforeStartLevelOrWhenTheChanceFails()
    {
        HolidaySpawn candle = Holiday("Candle", Volume.Small, SpawnLevel.Desert);
        var volumes = new Dictionary<Volume, List<Tuple<Vector3, Quaternion>>>();
        int Run(string level)
        {
            RunManager.instance.levelCurrent = World.NewLevel(level);
            // Each run offers one Small volume at x = 3 × the current candle count, so a new
            // candle never lands on an earlier one.
            volumes[Volume.Small] = new List<Tuple<Vector3, Quaternion>> { Tuple.Create(new Vector3(Count("Candle") * 3, 0, 0), Quaternion.identity) };
            GuaranteedSpawns.Ensure(volumes);
            return Count("Candle");
        }

        Assert.Equal(0, Run("Level - Desert"));                          // June
        World.Now = new DateTime(2026, 12, 1);
        Assert.Equal(0, Run("Level - Manor"));
        // With no level completed, startLevel 2 blocks the spawn; after one completed level it no
        // longer does, and only the chance decides.
        candle.startLevel = 2;
        Assert.Equal(0, Run("Level - Desert"));
        RunManager.instance.levelsCompleted = 1;
        candle.chance = 0f;
        Assert.Equal(0, Run("Level - Desert"));
        candle.chance = 1f;
        Assert.Equal(1, Run("Level - Desert"));
        RunManager.instance.levelsCompleted = 0;
    }

    [Fact]
    public void EasterFollowsTheYear()
    {
        // The same day is in season in one year and out of season in the next, so the Easter
        // window is worked out per year.
        World.Now = new DateTime(2024, 3, 20);
        Assert.True(HolidaySpawn.InSeason(global::Cats.Holiday.Easter));
        World.Now = new DateTime(2025, 3, 20);
        Assert.False(HolidaySpawn.InSeason(global::Cats.Holiday.Easter));
        World.Now = new DateTime(2025, 4, 20);
        Assert.True(HolidaySpawn.InSeason(global::Cats.Holiday.Easter));
    }
}
