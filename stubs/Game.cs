// Stand-in for the game's own classes (the run, levels, valuables and items), which can't be had
// here. Plain: each method does the plain thing its name says, so that a patch's change shows, and
// records what it was asked. Members the plug-in reaches by reflection keep their exact names and
// types. Players, enemies and effects are in GamePlayers.cs.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
    public static bool IsMasterClient() => IsMultiplayer() && PhotonNetwork.IsMasterClient;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool RunIsShop() => RunManager.instance.levelCurrent == RunManager.instance.levelShop;
    public static bool RunIsLevel()
    {
        RunManager run = RunManager.instance;
        Level level = run.levelCurrent;
        return level != null && level != run.levelMainMenu && level != run.levelLobbyMenu && level != run.levelLobby && level != run.levelShop;
    }
    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int photonID) =>
        GameDirector.instance.PlayerList.Find(p => p.photonView != null && p.photonView.ViewID == photonID);
}

public class RunManager
{
    public static RunManager instance;
    public Level levelCurrent, levelMainMenu, levelLobbyMenu, levelLobby, levelShop;
    internal int levelsCompleted;
}

public class Level : ScriptableObject
{
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();
}

// A valuable preset of the game: the valuables a level may roll.
public class LevelValuables : ScriptableObject
{
    public List<PrefabRef> valuables = new List<PrefabRef>();
}

public class GameDirector
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
}

public class StatsManager
{
    public static StatsManager instance;
    public List<string> removedItems = new List<string>();
    public void ItemRemove(string instanceName) => removedItems.Add(instanceName);
}

public class ItemManager
{
    public static ItemManager instance;
    public List<ItemAttributes> spawnedItems = new List<ItemAttributes>();
}

public class Item : ScriptableObject
{
    public string itemName;
    public Value value;
}

public class Value : ScriptableObject { }

public class ValuableObject : MonoBehaviour
{
    public ValuableVolume.Type volumeType;
    public bool started;
    public void Start() => started = true;
}

public class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }
    public Type VolumeType;
}

public class ValuablePropSwitch : MonoBehaviour
{
    public GameObject PropParent, ValuableParent;
    public void SetValuableActive(bool _active)
    {
        if (PropParent != null) PropParent.SetActive(!_active);
        if (ValuableParent != null) ValuableParent.SetActive(_active);
    }
}

public class ValuableDirector : MonoBehaviour
{
    public bool setupDone;
    // The game's own valuable roll; here the host's part places the natural valuables itself.
    public void SetupHost() => setupDone = true;
}

// The game's prefab pool: an inactive copy of a prefab the game holds, or null for any other id.
public class MultiplayerPool : IPunPrefabPool
{
    public static Dictionary<string, GameObject> Prefabs { get; } = new Dictionary<string, GameObject>();

    public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
    {
        if (!Prefabs.TryGetValue(prefabId, out GameObject prefab)) return null;
        bool wasActive = prefab.activeSelf;
        prefab.SetActive(false);
        GameObject copy = Object.Instantiate(prefab, position, rotation);
        prefab.SetActive(wasActive);
        return copy;
    }
}

public class LocalizedAsset : ScriptableObject
{
    public Dictionary<string, string> strings = new Dictionary<string, string>();
    // Throws for a key it doesn't hold.
    public string GetLocalizedString(string key) => strings[key];
}

public class ItemAttributes : MonoBehaviour
{
    internal enum IconState { None, NeedsToBeGenerated, GeneratedIconDone }
    public Item item;
    public Sprite icon;
    internal IconState iconState;
    internal Sprite generatedIcon;
    internal static Dictionary<string, Sprite> iconCache = new Dictionary<string, Sprite>();
    internal string instanceName;
    internal string promptName;

    public void Awake()
    {
        instanceName = gameObject.name;
        if (icon == null) iconState = IconState.NeedsToBeGenerated;
    }

    private void OnEnable()
    {
        if (iconState == IconState.NeedsToBeGenerated) StartCoroutine(GenerateIcon());
    }

    public void Start()
    {
        if (ItemManager.instance != null) ItemManager.instance.spawnedItems.Add(this);
    }

    public void ShowingInfo() => promptName = item != null ? item.name : "";

    // After a frame: the icon from the cache, else from the icon file, else rendered new and
    // stored in both.
    public IEnumerator GenerateIcon()
    {
        yield return null;
        string key = gameObject.name.Replace("(Clone)", "");
        string file = Path.Combine(Application.persistentDataPath, "Cache", "Icons", "Items", key.ToLowerInvariant() + ".png");
        if (!iconCache.TryGetValue(key, out Sprite sprite))
        {
            if (File.Exists(file)) sprite = new Sprite { name = key + " (from file)" };
            else
            {
                sprite = new Sprite { name = key + " (rendered)" };
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, sprite.name);
            }
            iconCache[key] = sprite;
        }
        icon = generatedIcon = sprite;
        iconState = IconState.GeneratedIconDone;
    }
}

public class ItemLight : MonoBehaviour
{
    public List<MeshRenderer> meshRenderers = new List<MeshRenderer>();
}

public class ItemToggle : MonoBehaviour
{
    public bool toggleState, disabled;
    internal int playerTogglePhotonID;
    public void ToggleDisable(bool _disable) => disabled = _disable;
    public void ToggleItem(bool toggle, int player = -1)
    {
        if (disabled) return;
        playerTogglePhotonID = player;
        ToggleItemLogic(toggle);
    }
    public void ToggleItemLogic(bool toggle) => toggleState = toggle;
}

public class ItemHealthPack : MonoBehaviour
{
    public int healAmount = 25;
    internal bool used;
    internal ItemToggle itemToggle;

    private void Awake() => itemToggle = GetComponent<ItemToggle>();

    // The host heals whoever toggled the pack on; a player at full health is refused.
    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || itemToggle == null || !itemToggle.toggleState || used) return;
        PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID);
        if (player == null) return;
        if (player.playerHealth.health >= player.playerHealth.maxHealth)
        {
            itemToggle.ToggleItem(false);
            return;
        }
        player.playerHealth.HealOther(healAmount);
        StatsManager.instance.ItemRemove(GetComponent<ItemAttributes>().instanceName);
        if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC("UsedRPC", RpcTarget.All);
        else UsedRPC(new PhotonMessageInfo());
        itemToggle.ToggleDisable(true);
    }

    public void UsedRPC(PhotonMessageInfo _info) => used = true;
}

public class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
    public int batteryBars = 10;
    internal BatteryVisualLogic batteryVisualLogic;
    internal bool isCharging;

    private void Awake() => batteryVisualLogic = GetComponentInChildren<BatteryVisualLogic>(true);
    public void RemoveFullBar(int _bars) => batteryLife = Mathf.Max(0f, batteryLife - _bars * (100f / batteryBars));
    public void BatteryChargeStartRPC() => isCharging = true;
}

public class BatteryVisualLogic : MonoBehaviour
{
    public GameObject batteryBarPrefab;
    public List<GameObject> bars = new List<GameObject>();
    // Builds the display's bars from the bar prefab; fails without one.
    public void BatteryBarsSet()
    {
        for (int i = 0; i < 10; i++) bars.Add(Instantiate(batteryBarPrefab, transform.position, Quaternion.identity));
    }
}

public class ItemGun : MonoBehaviour
{
    public enum State { Idle, OutOfAmmo, Buildup, Shooting, Reloading }
    internal State stateCurrent;
    internal float stateTimer, stateTimeMax;
}

public class ItemGunLaser : MonoBehaviour
{
    public Sound soundBuildup;
    public bool started;
    public void Start() => started = true;
}

public class ItemGrenade : MonoBehaviour
{
    internal PlayerAvatar activatorPlayerAvatar;
    internal bool isSpawnedGrenade;
    internal float tickTime;
    internal void SetActivator(PlayerAvatar _player) => activatorPlayerAvatar = _player;
}

public class ParticleScriptExplosion : MonoBehaviour
{
    internal PlayerAvatar playerCausingHurtOverride;
    internal bool playerHitFullRuckusOverride;
    public List<Vector3> spawnedAt = new List<Vector3>();
    public void Spawn(Vector3 position, float size, int damage, int enemyDamage, float forceMulti, bool onlyParticleEffect, bool disableSound, float shakeMultiplier, float hurtColliderRadius) =>
        spawnedAt.Add(position);
}

public class Sound
{
    public int plays;
    public bool playing;
    public float pitch = 1f;
    public void Play(Vector3 position) => plays++;
    public void PlayLoop(bool playing, float fadeInSpeed, float fadeOutSpeed, float pitchMultiplier = 1f)
    {
        this.playing = playing;
        pitch = pitchMultiplier;
    }
}
