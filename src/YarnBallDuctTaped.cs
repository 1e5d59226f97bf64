/*
 * Turns a grenade's explosion into a cluster. Explosion spawns spawnCount yarn ball grenades
 * around it, gives each a short random fuse and the same activator, then plays its own blast and
 * sounds. In single player it instantiates grenadePrefab; in multiplayer only the master spawns,
 * through the network prefab path that Start looks up by name. Each spawned grenade is switched on
 * and flung outward over the next two frames by a coroutine on the plugin instance rather than on
 * this object, so destroying this object does not stop it.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace Cats;

public class YarnBallDuctTaped : MonoBehaviour
{
    public GameObject grenadePrefab;
    public int spawnCount = 3;
    public Sound soundExplosion;
    public Sound soundExplosionGlobal;

    private static readonly FieldInfo _activatorField = AccessTools.Field(typeof(ItemGrenade), "activatorPlayerAvatar");
    private static readonly FieldInfo _clientNonKinField = AccessTools.Field(typeof(PhysGrabObject), "clientNonKinematic");
    private static readonly FieldInfo _isSpawnedField = AccessTools.Field(typeof(ItemGrenade), "isSpawnedGrenade");
    private static readonly FieldInfo _tickTimeField = AccessTools.Field(typeof(ItemGrenade), "tickTime");
    private static readonly MethodInfo _setActivatorMethod = AccessTools.Method(typeof(ItemGrenade), "SetActivator");
    private static readonly FieldInfo _causingHurtField = AccessTools.Field(typeof(ParticleScriptExplosion), "playerCausingHurtOverride");
    private static readonly FieldInfo _fullRuckusField = AccessTools.Field(typeof(ParticleScriptExplosion), "playerHitFullRuckusOverride");
    private ParticleScriptExplosion particleScriptExplosion;

    private PhotonView photonView;
    private ItemGrenade itemGrenade;
    private string _networkPath;

    private void Start()
    {
        particleScriptExplosion = GetComponent<ParticleScriptExplosion>();
        photonView = GetComponent<PhotonView>();
        itemGrenade = GetComponent<ItemGrenade>();

        // The first registered prefab whose name contains "Yarn Ball Grenade" is used; if none
        // matches, _networkPath stays null and multiplayer spawns nothing.
        foreach (var kvp in NetworkPrefabs.Prefabs)
        {
            if (kvp.Value != null && kvp.Value.name.Contains("Yarn Ball Grenade"))
            {
                _networkPath = kvp.Key;
                return;
            }
        }
    }

    public void Explosion()
    {
        PlayerAvatar activator = itemGrenade != null ? _activatorField?.GetValue(itemGrenade) as PlayerAvatar : null;
        // Falls back to -1 when no activator is known, and this id is what ActivateNextFrame
        // passes to ToggleItem.
        int activatorViewId = activator != null ? activator.photonView.ViewID : -1;

        for (int i = 0; i < spawnCount; i++)
        {
            // Random horizontal scatter of up to 0.3 units, with each grenade stacked 0.2 higher
            // than the one before, so the third (i = 2) starts 0.4 above the centre.
            Vector3 offset = new Vector3(
                UnityEngine.Random.Range(-0.3f, 0.3f),
                0.2f * i,
                UnityEngine.Random.Range(-0.3f, 0.3f)
            );
            Vector3 spawnPos = transform.position + offset;
            GameObject spawned = null;

            if (!SemiFunc.IsMultiplayer())
            {
                if (grenadePrefab != null)
                    spawned = Instantiate(grenadePrefab, spawnPos, Quaternion.identity);
            }
            else
            {
                // only master spawns - otherwise every client would spawn its own copy
                if (SemiFunc.IsMasterClient() && _networkPath != null)
                    spawned = PhotonNetwork.Instantiate(_networkPath, spawnPos, Quaternion.identity);
            }

            if (spawned == null) continue;

            ItemGrenade grenade = spawned.GetComponent<ItemGrenade>();
            if (grenade != null)
            {
                _isSpawnedField?.SetValue(grenade, true);
                // Each spawned grenade gets its own fuse of 1.5 to 3 seconds, which spreads out
                // the follow-up blasts.
                _tickTimeField?.SetValue(grenade, UnityEngine.Random.Range(1.5f, 3f));
                if (activator != null)
                    _setActivatorMethod?.Invoke(grenade, new object[] { activator });
            }

            CatsPlugin.Instance.StartCoroutine(ActivateNextFrame(spawned, activatorViewId));
        }

        if (particleScriptExplosion != null)
        {
            if (activator != null)
                _causingHurtField?.SetValue(particleScriptExplosion, activator);
            _fullRuckusField?.SetValue(particleScriptExplosion, true);
            particleScriptExplosion.Spawn(transform.position, 0.6f, 30, 60, 2f, false, true, 1f, 0f);
        }
        soundExplosion.Play(transform.position);
        soundExplosionGlobal.Play(transform.position);
    }

    // instantiated with the default prefab state - ToggleItem must run on the next frame after Start is called
    private static System.Collections.IEnumerator ActivateNextFrame(GameObject go, int activatorViewId)
    {
        yield return null; // wait one frame

        if (go == null) yield break;

        ItemToggle itemToggle = go.GetComponent<ItemToggle>();
        if (itemToggle != null)
            itemToggle.ToggleItem(true, activatorViewId);

        yield return null; // second frame delay

        if (go == null) yield break;
        PhysGrabObject physGrabObject = go.GetComponent<PhysGrabObject>();
        if (physGrabObject != null)
            _clientNonKinField?.SetValue(physGrabObject, true);

        Rigidbody rb = go.GetComponent<Rigidbody>();
        if (rb != null)
        {
            rb.isKinematic = false;
            // The integer overload of Random.Range excludes its maximum, giving a pitch of -30 to
            // 29 degrees and a yaw of -180 to 179, so grenades fly out in every direction and up
            // to 30 degrees above or below horizontal.
            Vector3 radialVector = Quaternion.Euler(
                UnityEngine.Random.Range(-30, 30),
                UnityEngine.Random.Range(-180, 180),
                0f) * Vector3.forward;
            // Speed is 4-8 units per second along that direction, plus a spin of up to 6 radians
            // per second about a random axis.
            rb.velocity = radialVector * UnityEngine.Random.Range(4f, 8f);
            rb.angularVelocity = UnityEngine.Random.insideUnitSphere * UnityEngine.Random.Range(3f, 6f);
        }
    }
}
