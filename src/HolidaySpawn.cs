/*
 * Settings for guaranteeing a valuable during a holiday, plus the season test. InSeason compares
 * the current month with a fixed month for each holiday or, for Easter, with the month computed
 * for the current year. Any other holiday value is never in season.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Cats;

// Place on a valuable prefab that should be GUARANTEED to show up during its holiday season.
public class HolidaySpawn : MonoBehaviour
{
    [Tooltip("The guarantee only applies during this holiday's month (host's clock).")]
    public Holiday holiday;

    [Tooltip("Levels the guarantee applies on. None = every level.")]
    public SpawnLevel levels;

    [Tooltip("At least this many of this valuable will be in every qualifying level.")]
    [Range(1, 10)]
    public int minimumCount = 1;

    [Tooltip("Chance (0-1) the guarantee applies on a given level. 1 = every level.")]
    [Range(0f, 1f)]
    public float chance = 1f;

    [Tooltip("First level of a run the guarantee applies on (1 = the very first level).")]
    [Min(1)]
    public int startLevel = 1;

    [Tooltip("Count copies the game already spawned naturally toward the minimum. Off = always spawn minimumCount extra.")]
    public bool countNaturalSpawns = true;

    [Tooltip("Lower numbers get first pick of free volumes when several guaranteed valuables compete.")]
    public int priority;

    [Tooltip("If no free volume of this valuable's own size is left, allow it to use a bigger one.")]
    public bool allowLargerVolumes = true;

    internal static bool InSeason(Holiday h)
    {
        // DateTime.Now is the local time of the machine running this code, so players can get
        // different answers near a month boundary.
        DateTime now = DateTime.Now;
        switch (h)
        {
            // Each holiday counts as in season for its whole month, not just its day.
            case Holiday.Valentines: return now.Month == 2;
            case Holiday.StPatricks: return now.Month == 3;
            case Holiday.Easter: return now.Month == EasterMonth(now.Year);
            case Holiday.Halloween: return now.Month == 10;
            case Holiday.Thanksgiving: return now.Month == 11;
            case Holiday.Christmas: return now.Month == 12;
            default: return false;
        }
    }

    // Anonymous Gregorian algorithm (Meeus/Jones/Butcher); returns the month of Easter Sunday.
    private static int EasterMonth(int y)
    {
        int a = y % 19;
        int b = y / 100;
        int c = y % 100;
        int d = b / 4;
        int e = b % 4;
        int f = (b + 8) / 25;
        int g = (b - f + 1) / 3;
        int h = (19 * a + b - d - g + 15) % 30;
        int i = c / 4;
        int l = c % 4;
        int k = (32 + 2 * e + 2 * i - h - l) % 7;
        int m = (a + 11 * h + 22 * k) / 451;
        // Every step uses integer division, and the final division by 31 turns the sum into 3 for
        // March or 4 for April.
        return (h + k - 7 * m + 114) / 31;
    }
}
