/*
 * Animates a fight cloud by making each limb pop out from the centre and back again, forever.
 * Start takes each limb's outward direction from its authored position, moves the limb to the
 * centre and gives it its own coroutine. That coroutine waits a random delay, eases the limb out
 * to spawnRadius, holds it there, then eases it back.
 */
using System.Collections;
using UnityEngine;

namespace Cats;

public class FightCloud : MonoBehaviour
{
    public GameObject[] limbs; // drag all the decorative pieces in here
    public float popDuration = 0.08f;
    public float holdDuration = 0.28f;
    public float retractDuration = 0.07f;
    public float minDelay = 0.15f;
    public float maxDelay = 0.5f;
    public float spawnRadius = 0.5f;

    private void Start()
    {
        if (limbs == null) return;

        foreach (GameObject limb in limbs)
        {
            if (limb == null) continue;
            // A limb placed at the centre has no direction, so it pops straight up; a limb at
            // (2,0,0) with spawnRadius 0.5 pops to (0.5,0,0).
            Vector3 dir = limb.transform.localPosition.sqrMagnitude > 0.0001f
                ? limb.transform.localPosition.normalized : Vector3.up;
            limb.transform.localPosition = Vector3.zero;
            StartCoroutine(PopLoop(limb.transform, dir * spawnRadius));
        }
    }

    private IEnumerator PopLoop(Transform t, Vector3 poppedPos)
    {
        while (true)
        {
            yield return new WaitForSeconds(Random.Range(minDelay, maxDelay)); // staggered per limb

            float elapsed = 0f;
            while (elapsed < popDuration)
            {
                elapsed += Time.deltaTime;
                t.localPosition = Vector3.Lerp(Vector3.zero, poppedPos, elapsed / popDuration);
                yield return null;
            }
            // Setting the end point directly also covers a popDuration of zero, where the loop
            // never runs.
            t.localPosition = poppedPos;

            yield return new WaitForSeconds(holdDuration);

            elapsed = 0f;
            while (elapsed < retractDuration)
            {
                elapsed += Time.deltaTime;
                t.localPosition = Vector3.Lerp(poppedPos, Vector3.zero, elapsed / retractDuration);
                yield return null;
            }
            t.localPosition = Vector3.zero;
        }
    }
}
