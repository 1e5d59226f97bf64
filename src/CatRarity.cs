/*
 * Plain data component holding a cat's rarity, spawn levels and naming options.
 */
using UnityEngine;

namespace Cats;

public class CatRarity : MonoBehaviour
{
    public Rarity rarity;
    public SpawnLevel spawnLevels;
    public bool noDisplayName;
    public string defaultName;
}
