/*
 * Each LateUpdate copies the main camera's rotation so the object faces the same way as the view,
 * and Start schedules self-destruction when lifetime is positive.
 */
using UnityEngine;

namespace Cats;

public class Billboard : MonoBehaviour
{
    public float lifetime; // auto-destroy after this many seconds (0 = never)

    private void Start()
    {
        if (lifetime > 0f)
        {
            Destroy(gameObject, lifetime);
        }
    }

    private void LateUpdate()
    {
        Camera cam = Camera.main;
        if (cam != null)
        {
            transform.rotation = cam.transform.rotation;
        }
    }
}
