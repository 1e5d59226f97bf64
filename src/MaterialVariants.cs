/*
 * Holds an object's alternative materials and the index of the active one.
 */
using UnityEngine;

namespace Cats;

public class MaterialVariants : MonoBehaviour
{
    public Material[] variants;

    [HideInInspector]
    public int currentVariant;
}
