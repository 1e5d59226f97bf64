// Stand-in for the game's own classes (players, physics grabbing, enemies, post-processing), which
// can't be had here. Plain: each method does the plain thing its name says and records what it was
// asked. Members the plug-in reaches by reflection keep their exact names and types.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;
    internal string steamID;
    internal bool isLocal, isTumbling, voiceChatFetched;
    internal PlayerTumble tumble;
    internal PlayerVoiceChat voiceChat;
    public float pupilSizeOverride;

    public void OverridePupilSize(float _multiplier, int _prio, float _springSpeedIn, float _dampIn, float _springSpeedOut, float _dampOut, float _time) =>
        pupilSizeOverride = _multiplier;

    // Steps and landings make noise that enemies investigate.
    public void Footstep() => EnemyDirector.instance.SetInvestigate(transform.position, 10f);
    public void LandRPC() => EnemyDirector.instance.SetInvestigate(transform.position, 15f);
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public float MoveSpeed = 2f, SprintSpeed = 5f, CrouchSpeed = 1f;
    internal float playerOriginalMoveSpeed, playerOriginalSprintSpeed, playerOriginalCrouchSpeed;
    internal Vector3 VelocityImpulse;
    public float overrideSpeedMultiplier = 1f, overrideSpeedTimer;

    private void Awake() => instance = this;

    public void Start()
    {
        playerOriginalMoveSpeed = MoveSpeed;
        playerOriginalSprintSpeed = SprintSpeed;
        playerOriginalCrouchSpeed = CrouchSpeed;
    }

    private void Update()
    {
        if (overrideSpeedTimer > 0f && (overrideSpeedTimer -= Time.deltaTime) <= 0f) overrideSpeedMultiplier = 1f;
    }

    public void OverrideSpeed(float _speedMulti, float _time, float _priority = -1f)
    {
        overrideSpeedMultiplier = _speedMulti;
        overrideSpeedTimer = _time;
    }
}

public class PlayerHealth : MonoBehaviour
{
    internal int health = 100, maxHealth = 100;
    public void HealOther(int healAmount) => health = Mathf.Max(health, System.Math.Min(maxHealth, health + healAmount));
}

public class PlayerTumble : MonoBehaviour
{
    internal PhysGrabObject physGrabObject;
}

public class PlayerVoiceChat : MonoBehaviour
{
    internal PlayerAvatar playerAvatar;
    public bool isTalking;
    public float pitchOverride = 1f, hearSelfOverride = 1f;

    // Talking makes noise that enemies investigate.
    public void Update()
    {
        if (isTalking && playerAvatar != null) EnemyDirector.instance.SetInvestigate(playerAvatar.transform.position, 20f);
    }

    public void OverridePitch(float _multiplier, float _timeIn, float _timeOut, float _overrideTimer, float _oscillation, float _oscillationSpeed) =>
        pitchOverride = _multiplier;
    public void OverrideHearSelf(float _volume, float _time) => hearSelfOverride = _volume;
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public bool grabbedLocal;
    public Vector3 centerPoint;
    internal bool clientNonKinematic;
}

public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    internal PhysGrabObject grabbedPhysGrabObject;
}

public class PostProcessing : MonoBehaviour
{
    public static PostProcessing Instance;
    internal bool vignetteOverrideActive;
    internal float vignetteOverrideTimer, vignetteOverrideIntensity, vignetteOverrideSmoothness, vignetteOverrideLerp,
        vignetteOverrideSpeedIn, vignetteOverrideSpeedOut;
    internal Color vignetteOverrideColor;
    public float lensDistortionOverride;

    private void Awake() => Instance = this;
    public void LensDistortionOverride(float _amount, float _speedIn, float _speedOut, float _time, GameObject _obj) =>
        lensDistortionOverride = _amount;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<(Vector3 position, float radius)> investigations = new List<(Vector3, float)>();

    private void Awake() => instance = this;
    public void SetInvestigate(Vector3 position, float radius, bool pathfindOnly = false) => investigations.Add((position, radius));
}

public class Enemy : MonoBehaviour
{
    internal bool HasRigidbody;
    internal EnemyRigidbody Rigidbody;
}

public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    internal Rigidbody rb;
    internal float disableFollowPositionTimer;
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    public float overrideSpeed = -1f, overrideTime;
    public void OverrideAgent(float speed, float acceleration, float time)
    {
        overrideSpeed = speed;
        overrideTime = time;
    }
}
