/*
 * Slows whatever the attached particle system hits. A player gets a speed multiplier for
 * slowDuration seconds; otherwise an enemy's nav mesh agent gets a lower speed for the same time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Cats;

public class StrungUp : MonoBehaviour
{
    public float slowMultiplier = 0.3f;
    public float slowDuration = 3f;
    public float enemySlowSpeed = 0.5f;

    private ParticleSystem _ps;
    private List<ParticleCollisionEvent> _events = new List<ParticleCollisionEvent>();

    private void Awake()
    {
        _ps = GetComponent<ParticleSystem>();
    }

    private void OnParticleCollision(GameObject other)
    {
        _ps.GetCollisionEvents(other, _events);

        PlayerController pc = other.GetComponentInParent<PlayerController>();
        // A hit on a player returns here, so the enemy lookup runs only for everything else.
        if (pc != null)
        {
            pc.OverrideSpeed(slowMultiplier, slowDuration);
            return;
        }

        EnemyNavMeshAgent agent = other.GetComponentInParent<EnemyNavMeshAgent>();
        if (agent == null)
        {
            // When no agent is found above the collider, the agent is looked up through the enemy
            // rigidbody's enemy instead.
            EnemyRigidbody rb = other.GetComponentInParent<EnemyRigidbody>();
            if (rb != null && rb.enemy != null)
                agent = rb.enemy.GetComponentInChildren<EnemyNavMeshAgent>();
        }
        if (agent != null)
        {
            agent.OverrideAgent(
                enemySlowSpeed,
                8f,
                slowDuration
            );
        }
    }
}
