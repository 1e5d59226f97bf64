/*
 * Heals tumbling players whose body lies inside the cart's "In Cart" volume, and pays for each
 * heal with battery bars. Every healRate seconds the master client or single player checks each
 * tumbling player below max health. It finds the physics object of their tumble and tests that
 * object's centre point against a box built from the "In Cart" child. Each heal then removes bars,
 * either directly or, in multiplayer, through the RemoveBatteryBars RPC sent to the master client.
 */
using Photon.Pun;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Cats
{
    public class BestExtractingDevice : MonoBehaviour
    {
        [PunRPC]
        private void RemoveBatteryBars(int bars)
        {
            // Only the master or a single player changes the battery, so the call does nothing on
            // any other client.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            itemBattery.RemoveFullBar(bars);
        }

        public float healRate = 3f;
        public int healAmount = 5;
        public int batteryDrainPerHeal = 10;

        private static readonly FieldInfo _isTumbling = AccessTools.Field(typeof(PlayerAvatar), "isTumbling");
        private static readonly FieldInfo _tumble = AccessTools.Field(typeof(PlayerAvatar), "tumble");
        private static readonly FieldInfo _tumblePhysGrabObject = AccessTools.Field(typeof(PlayerTumble), "physGrabObject");
        private static readonly FieldInfo _health = AccessTools.Field(typeof(PlayerHealth), "health");
        private static readonly FieldInfo _maxHealth = AccessTools.Field(typeof(PlayerHealth), "maxHealth");
        private ItemBattery itemBattery;
        private PhotonView photonView;
        private Transform inCart;
        private float healTimer;

        private void Start()
        {
            itemBattery = GetComponent<ItemBattery>();
            photonView = GetComponent<PhotonView>();
            inCart = transform.Find("In Cart");
        }

        private void Update()
        {
            if (inCart == null || itemBattery == null || itemBattery.batteryLife <= 0f) return;

            healTimer += Time.deltaTime;
            if (healTimer < healRate) return;
            // The timer resets before the authority and shop checks, so clients and shop runs use
            // up each tick without healing.
            healTimer = 0f;

            if (!SemiFunc.IsMasterClientOrSingleplayer() || SemiFunc.RunIsShop()) return;

            // The box is centred on the child and takes its local scale as its size, so scaling
            // that child sets the heal zone.
            Bounds bounds = new Bounds(inCart.position, inCart.localScale);
            foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
            {
                if (!(bool)_isTumbling.GetValue(player)) continue;
                int currentHealth = (int)_health.GetValue(player.playerHealth);
                int maxHealth = (int)_maxHealth.GetValue(player.playerHealth);
                if (currentHealth >= maxHealth) continue;

                PlayerTumble tumble = (PlayerTumble)_tumble.GetValue(player);
                if (tumble == null) continue;
                PhysGrabObject physGrabObject = (PhysGrabObject)_tumblePhysGrabObject.GetValue(tumble);
                if (physGrabObject == null) continue;

                if (!bounds.Contains(physGrabObject.centerPoint)) continue;

                player.playerHealth.HealOther(healAmount);

                // batteryDrainPerHeal is a percentage of the whole battery, converted to bars.
                // With 10 bars each bar is 10%, so a drain of 10 costs 1 bar, and at least 1 bar
                // is always taken for each player healed.
                int bars = Mathf.Max(1, Mathf.RoundToInt(batteryDrainPerHeal / (100f / itemBattery.batteryBars)));
                if (SemiFunc.IsMultiplayer())
                    photonView.RPC("RemoveBatteryBars", RpcTarget.MasterClient, bars);
                else
                    itemBattery.RemoveFullBar(bars);
            }
        }
    }
}
