/*
 * On Explosion, plays each listed particle system at the object's position, using the material
 * that matches the variant index chosen in a child MaterialVariants.
 */
using UnityEngine;

namespace Cats;

public class ScriptYarnString : MonoBehaviour
{
    public ParticleSystem[] particles;
    public Material[] particleMaterials;

    public void Explosion()
    {
        Material chosenMaterial = null;
        MaterialVariants variants = GetComponentInChildren<MaterialVariants>();
        if (variants != null && particleMaterials != null && variants.currentVariant < particleMaterials.Length)
        {
            chosenMaterial = particleMaterials[variants.currentVariant];
        }

        foreach (ParticleSystem ps in particles)
        {
            if (ps == null) continue;
            ps.transform.position = transform.position;
            // Unparented so the effect stays where it is and outlives this object if the object is
            // destroyed.
            ps.transform.SetParent(null);
            ps.gameObject.SetActive(true);

            if (chosenMaterial != null)
            {
                ParticleSystemRenderer psr = ps.GetComponent<ParticleSystemRenderer>();
                psr.material = chosenMaterial;
            }

            // Stopping with children first restarts a system that is already playing from the
            // beginning.
            ps.Stop(true);
            ps.Play();
        }
    }
}
