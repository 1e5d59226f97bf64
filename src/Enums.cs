/*
 * Declares the holidays, rarity tiers and level set that decide when and where props appear.
 * SpawnLevel values are single bits so they can be combined.
 */
using System;

namespace Cats
{
    public enum Holiday
    {
        Halloween    = 0,
        Christmas    = 1,
        Valentines   = 2,
        Easter       = 3,
        Thanksgiving = 4,
        StPatricks   = 5
    }

    public enum Rarity
    {
        Common   = 0,
        Uncommon = 1,
        Rare     = 2,
        Custom   = 3
    }

    /// <summary>
    /// Combined as a mask, for example Museum | Arctic is 17.
    /// </summary>
    [Flags]
    public enum SpawnLevel
    {
        None            = 0,
        Museum          = 1 << 0,
        ArenaRace       = 1 << 1,
        Wizard          = 1 << 2,
        Manor           = 1 << 3,
        Arctic          = 1 << 4,
        Desert          = 1 << 5,
        ScratchingPost  = 1 << 6
    }
}
