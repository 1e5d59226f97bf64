/*
 * Pulls every rigidbody near the object toward its centre on each physics step and damps its
 * velocity. Enemies are reached through their own private rigidbody via reflection, and their
 * follow timer is bumped so the pull is not undone. A set of bodies already seen this step makes
 * sure each body is handled once, even when several of its colliders overlap the sphere.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Cats;

public class FightPull : MonoBehaviour
{
    public float radius = 3f;
    public float pullForce = 10f;
    public float damping = 5f;
    private static readonly FieldInfo _hasRigidbody = AccessTools.Field(typeof(Enemy), "HasRigidbody");
    private static readonly FieldInfo _enemyRigidbody = AccessTools.Field(typeof(Enemy), "Rigidbody");
    private static readonly FieldInfo _rb = AccessTools.Field(typeof(EnemyRigidbody), "rb");
    private static readonly FieldInfo _disableFollowPositionTimer = AccessTools.Field(typeof(EnemyRigidbody), "disableFollowPositionTimer");

    private readonly Collider[] _hits = new Collider[64];
    private readonly HashSet<Rigidbody> _seen = new HashSet<Rigidbody>();

    private void FixedUpdate()
    {
        // Results are capped at the 64-slot buffer, and any further colliders are ignored for this
        // step.
        int count = Physics.OverlapSphereNonAlloc(transform.position, radius, _hits);
        _seen.Clear();

        for (int i = 0; i < count; i++)
        {
            Collider col = _hits[i];
            Rigidbody rb = col.attachedRigidbody;

            Enemy enemy = col.GetComponentInParent<Enemy>();
            if (enemy != null && (bool)_hasRigidbody.GetValue(enemy))
            {
                object enemyRb = _enemyRigidbody.GetValue(enemy);
                rb = (Rigidbody)_rb.GetValue(enemyRb);
                _disableFollowPositionTimer.SetValue(enemyRb, 0.2f); // stop SemiFunc.FixedUpdateFollow overriding position
            }

            if (rb == null || !_seen.Add(rb)) continue;
            // Kinematic bodies ignore forces, so they are switched to dynamic first.
            if (rb.isKinematic) rb.isKinematic = false;

            Vector3 toCenter = transform.position - rb.position;
            // Within 0.3 units only the damping acts. With damping 5 and a 0.02 s step, each step
            // removes 10% of the velocity.
            if (toCenter.magnitude > 0.3f)
            {
                rb.AddForce(toCenter.normalized * pullForce, ForceMode.Force);
            }
            // damping regardless of distance
            rb.velocity = Vector3.Lerp(rb.velocity, Vector3.zero, damping * Time.fixedDeltaTime);
        }
    }
}
