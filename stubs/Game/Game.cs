// Stand-in for the game's API (global namespace of its Assembly-CSharp): the level, the players,
// grabbable objects, the enemy's parts, enemy setups, sounds, camera shake and the enemy orb.
// Plain: each keeps what it is told and does the small part of the game the plug-in relies on.
using System.Collections.Generic;
using Photon.Pun;
using StandIn;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;

public static class SemiFunc
{
    public static bool IsMasterClientOrSingleplayer() => !Host.Multiplayer || Host.Master;
    public static bool IsMultiplayer() => Host.Multiplayer;
    public static bool RunIsLevel() => Host.LevelRun && LevelGenerator.Instance && LevelGenerator.Instance.Generated;
    public static List<PlayerAvatar> PlayerGetList() => new List<PlayerAvatar>(Object.FindObjectsOfType<PlayerAvatar>());
    public static PlayerAvatar PlayerAvatarLocal() => PlayerAvatar.instance;
    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "Player", "PhysGrabObject", "Enemy");
    /// Offline anything goes; online only what the master sent.
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !Host.Multiplayer || (info.Sender == Host.LocalPlayer && Host.Master);

    /// Places the enemy at a random level point that is not a truck point.
    public static bool EnemySpawn(Enemy enemy)
    {
        var points = new List<LevelPoint>();
        if (LevelGenerator.Instance) foreach (var p in LevelGenerator.Instance.LevelPathPoints) if (p && !p.Truck) points.Add(p);
        if (points.Count == 0) return false;
        enemy.EnemyTeleported(points[Random.Range(0, points.Count)].transform.position);
        return true;
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
}

public class LevelPoint : MonoBehaviour
{
    public bool Truck;
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public CameraShake CameraShake;
    public AudioMixerGroup SoundEffects;
}

public class CameraShake : MonoBehaviour
{
    public float Strength;
    public float Until;

    /// Full strength within minDistance of the local player, none past maxDistance.
    public void ShakeDistance(float strength, float minDistance, float maxDistance, Vector3 position, float time)
    {
        // This stub only records the strongest recent strength and an end time and moves no
        // camera; the game's CameraShake shakes the view.
        if (!PlayerAvatar.instance) return;
        var d = Vector3.Distance(PlayerAvatar.instance.transform.position, position);
        var k = d <= minDistance ? 1f : Mathf.Clamp01(1f - (d - minDistance) / Mathf.Max(0.01f, maxDistance - minDistance));
        if (k <= 0f) return;
        Strength = Mathf.Max(Time.time < Until ? Strength : 0f, strength * k);
        Until = Time.time + time;
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public bool isLocal, isDisabled, isMoving, isCrouching, isSprinting;
    public string playerName;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;
    /// The impulses the game was asked to push this player with.
    public Vector3 impulse;

    public void ForceImpulse(Vector3 force) => impulse += force;
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    /// <summary>
    /// Health just stops at zero here; in the game, health reaching zero kills the player.
    /// </summary>
    public void Hurt(int damage, bool savingGrace) => health = Mathf.Max(0, health - damage);
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public float InputDisableUntil;
    public float SpeedMultiplier = 1f;
    public float SpeedOverrideUntil;

    public void InputDisable(float time) => InputDisableUntil = Time.time + time;
    public void OverrideSpeed(float multiplier, float time, int layer)
    {
        SpeedMultiplier = multiplier;
        SpeedOverrideUntil = Time.time + time;
    }
}

public class PlayerTumble : MonoBehaviour { }

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    private void Awake() { if (!rb) rb = GetComponent<Rigidbody>(); }
}

public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject grabbedPhysGrabObject;

    public void ReleaseObject()
    {
        if (grabbedPhysGrabObject) grabbedPhysGrabObject.playerGrabbing.Remove(this);
        grabbedPhysGrabObject = null;
    }
}

public enum EnemyType { VeryLight, Light, Medium, Heavy, VeryHeavy }

public class Enemy : MonoBehaviour
{
    public EnemyType Type;
    public EnemyParent EnemyParent;
    public EnemyNavMeshAgent NavMeshAgent;
    public bool HasStateStunned;
    public EnemyStateStunned StateStunned;

    private void Awake()
    {
        if (!EnemyParent) EnemyParent = GetComponentInParent<EnemyParent>(true);
        if (!NavMeshAgent) NavMeshAgent = GetComponent<EnemyNavMeshAgent>();
        if (!StateStunned) StateStunned = GetComponent<EnemyStateStunned>();
        HasStateStunned = StateStunned;
    }

    public bool IsStunned() => StateStunned && StateStunned.stunTimer > 0f;

    /// Moves the controller and its body to the position at once.
    public void EnemyTeleported(Vector3 position)
    {
        transform.position = position;
        var body = transform.parent ? transform.parent.GetComponentInChildren<EnemyRigidbody>(true) : null;
        if (body) body.transform.position = position;
    }
}

public class EnemyStateStunned : MonoBehaviour
{
    public float stunTimer;
    public void Set(float time) => stunTimer = time;
    private void Update() { if (stunTimer > 0f) stunTimer -= Time.deltaTime; }
}

public class EnemyStateSpawn : MonoBehaviour
{
    public UnityEvent OnSpawn = new UnityEvent();
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    public float DefaultSpeed = 3f;
    private Vector3 destination;
    private bool moving;
    private float speed, overrideUntil, stopUntil;
    public Vector3 AgentVelocity { get; private set; }

    public void SetDestination(Vector3 position) { destination = position; moving = true; }
    public void OverrideAgent(float speed, float acceleration, float time) { this.speed = speed; overrideUntil = Time.time + time; }
    public void Stop(float time) { stopUntil = Time.time + time; moving = false; AgentVelocity = Vector3.zero; }

    /// Walks straight to the destination, on the floor it stands on.
    private void Update()
    {
        AgentVelocity = Vector3.zero;
        if (!moving || Time.time < stopUntil || Time.deltaTime <= 0f) return;
        var to = destination - transform.position;
        to.y = 0f;
        // Moves at a fixed speed in a straight line, ignoring walls and acceleration; the game's
        // agent drives Unity's NavMeshAgent, which follows a path over the baked navmesh.
        var step = (Time.time < overrideUntil ? speed : DefaultSpeed) * Time.deltaTime;
        var move = to.magnitude <= step ? to : to.normalized * step;
        transform.position += move;
        AgentVelocity = move / Time.deltaTime;
        if (to.magnitude <= step) moving = false;
    }
}

public class EnemyRigidbody : MonoBehaviour
{
    public Rigidbody rb;
    public PhysGrabObject physGrabObject;
    public bool grabStun = true;
    public float positionSpeedIdle, positionSpeedChase, distanceWarpIdle, distanceWarpChase, rotationSpeedIdle, rotationSpeedChase;
    private Enemy enemy;

    private void Awake() { enemy = transform.parent.GetComponentInChildren<Enemy>(true); }

    /// The body follows the controller.
    private void FixedUpdate()
    {
        if (!enemy) return;
        transform.position = enemy.transform.position;
        transform.rotation = enemy.transform.rotation;
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent;
    public bool dead;
    public bool objectHurtStun = true;
    public Transform meshParent;
    public UnityEvent onHurt = new UnityEvent();
    public UnityEvent onDeath = new UnityEvent();

    private void Awake() { healthCurrent = health; }

    /// Damage from the game; at zero the enemy dies and, on the master, drops its orb.
    public void Hurt(int damage)
    {
        if (dead) return;
        healthCurrent -= damage;
        onHurt.Invoke();
        if (healthCurrent > 0) return;
        dead = true;
        var at = transform.position + Vector3.up * 0.5f;
        onDeath.Invoke();
        if (SemiFunc.IsMasterClientOrSingleplayer()) EnemyValuable.Drop(GetComponentInParent<EnemyParent>(true), at);
    }
}

/// The orb an enemy drops at death; its size follows the enemy's tier.
public class EnemyValuable : MonoBehaviour
{
    internal static EnemyValuable Drop(EnemyParent parent, Vector3 at)
    {
        var go = new GameObject("Enemy Valuable") { layer = LayerMask.NameToLayer("PhysGrabObject") };
        go.transform.position = at;
        go.transform.localScale = Vector3.one * (0.3f + 0.15f * (int)(parent ? parent.difficulty : 0));
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>();
        go.AddComponent<PhysGrabObject>();
        return go.AddComponent<EnemyValuable>();
    }
}

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }
    public string enemyName = "Enemy";
    public Difficulty difficulty;
    public float SpawnedTimeMin, SpawnedTimeMax, DespawnedTimeMin, DespawnedTimeMax;
    public bool Spawned;
    private GameObject enable;

    private void Awake() { enable = transform.Find("Enable")?.gameObject; }

    public void Spawn()
    {
        Spawned = true;
        if (enable) enable.SetActive(true);
        foreach (var s in GetComponentsInChildren<EnemyStateSpawn>(true)) s.OnSpawn.Invoke();
    }

    public void Despawn()
    {
        Spawned = false;
        if (enable) enable.SetActive(false);
    }
}

public class EnemySetup : ScriptableObject
{
    public enum Status { Live }
    public Status status;
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
    public bool levelsCompletedCondition;
    public int levelsCompletedMin, levelsCompletedMax;
    public RarityPreset rarityPreset;
}

public class RarityPreset : ScriptableObject
{
    public float chance;
}

public class PrefabRef
{
    public GameObject Prefab;
}

/// A sound of the game: its clips and how they play.
public class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];
    public float Volume = 0.5f;
    public float SpatialBlend = 1f;
    public float PitchRandom;
    public AudioSource Source;
}
