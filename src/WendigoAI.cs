/*
 * Runs the enemy as a state machine (Spawn, Roam, Stalk, Bite, Stunned) inside MasterLogic, which
 * executes only where U.Master holds, and drives movement, targeting and bites. Perceive, InReach
 * and CanBite feed the Stalk and Roam branches, and SetState copies each state change to the other
 * clients through WendigoStateRPC; sounds and jaw snaps go to every client through
 * WendigoEventRPC. Freezes live in frozenUntil and iceHits: WendigoFrozenRPC starts one, IceHit
 * counts blows, Unfreeze ends it, and WendigoIceRPC creates or destroys the ice prop on every
 * client. Every client runs Animate, which builds joint angles from the synced state, stateTime
 * and the body's real motion, so no poses are sent over the network. If Awake cannot find the full
 * hierarchy, ready stays false and Update, LateUpdate and FixedUpdate do nothing.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace Wendigo
{
    // A stalking enemy: it roams, notices players by sight or sound, hunts and bites them.
    // Players frozen in ice are tracked on the master until the ice melts or is broken.
    public class WendigoAI : MonoBehaviour, IHeavyHit
    {
        /// <summary>
        /// WendigoStateRPC sends states as their int values, so every client must share this member
        /// order.
        /// </summary>
        public enum State { Spawn, Roam, Stalk, Bite, Stunned }

        /// <summary>
        /// Awake adds every instance here, even one that is not ready, and OnDestroy removes it;
        /// Existing also prunes destroyed entries.
        /// </summary>
        internal static readonly List<WendigoAI> All = new List<WendigoAI>();

        // Set before a deliberate spawn so OnSpawn keeps the position.
        internal static float SkipTeleportUntil;

        // Model joints by name.
        private readonly Dictionary<string, Transform> J = new Dictionary<string, Transform>();

        private Enemy enemy;
        private PhotonView photonView;
        private EnemyHealth health;
        private EnemyRigidbody erb;
        private Transform visuals;
        private Transform model;
        private Transform particles;
        private Light eyeLight;
        private Sound wind;
        private AudioSource windSrc;
        private int losMask;
        /// <summary>
        /// False when the model, rigidbody or joints are missing; the update methods return early
        /// while it is false.
        /// </summary>
        private bool ready;

        /// <summary>
        /// stateImpulse is true until the current state's branch has run its one-time entry block;
        /// ApplyState sets it again on every change.
        /// </summary>
        public State state = State.Spawn;
        private bool stateImpulse = true;

        /// <summary>
        /// RemoveAll with a == null drops components Unity has destroyed but that are still listed,
        /// so the first remaining entry is live.
        /// </summary>
        internal static WendigoAI Existing()
        {
            All.RemoveAll(a => a == null);
            return All.Count > 0 ? All[0] : null;
        }
        /// <summary>
        /// stateTimer counts down and only Spawn uses it. stateTime counts up from the last
        /// ApplyState: MasterLogic advances it where U.Master holds, and Animate advances it
        /// everywhere else.
        /// </summary>
        private float stateTimer;
        private float stateTime;
        private PlayerAvatar target;          // who it is fixed on
        private bool bitSomeone;              // whether the current bite landed
        private bool awayFrom;                // roaming away from the last bite
        private Vector3 spareFrom;            // where that was: later find the furthest point
        /// <summary>
        /// Counts down to the next re-path in GoTo, which happens every 0.4 s.
        /// </summary>
        private float pathTimer;
        /// <summary>
        /// Absolute Time.time; the Bite branch sets it whether or not the bite lands.
        /// </summary>
        private float biteReady;              // when it may bite again
        /// <summary>
        /// Seconds left before Roam picks a new point (25 s per pick).
        /// </summary>
        private float roamTimer;
        /// <summary>
        /// Seconds left before the next growl while stalking: 3 to 7 s at the start, then 6 to 12
        /// s.
        /// </summary>
        private float growlTimer;
        /// <summary>
        /// Perception interval, 0.4 s in Roam and 0.25 s in Stalk. It is not reset on a state
        /// change, so a leftover count carries over.
        /// </summary>
        private float pickTimer;
        /// <summary>
        /// How long the body has been held without a break; GrabTick breaks grabs once it reaches
        /// 0.5 s.
        /// </summary>
        private float grabTime;
        /// <summary>
        /// Seconds without a valid target in Stalk; reaching CfgGiveUp ends the hunt.
        /// </summary>
        private float lostTime;
        private float searchTime;              // time spent searching at the last known spot
        private float unreachT;               // it is close to them, but it can't get at them
        private bool bitDone;                 // the bite of this state has been resolved

        // Ice lives on the master: who is frozen, and until when.
        private readonly Dictionary<int, float> frozenUntil = new Dictionary<int, float>();
        /// <summary>
        /// Blows each frozen player's ice has taken; it is compared with CfgIceHits.
        /// </summary>
        private readonly Dictionary<int, int> iceHits = new Dictionary<int, int>();
        /// <summary>
        /// Player view id to the Time.time until which Perceive skips that player. A bite sets
        /// CfgSpare seconds and an unreachable target sets 8 s; frozen players ignore it.
        /// </summary>
        private readonly Dictionary<int, float> ignoreUntil = new Dictionary<int, float>();
        /// <summary>
        /// Ice props on this client, keyed by victim view id. WendigoIceRPC fills it on every
        /// client, unlike frozenUntil.
        /// </summary>
        private readonly Dictionary<int, GameObject> ice = new Dictionary<int, GameObject>();
        /// <summary>
        /// Smoothed eye brightness factor; Animate eases it toward a per-state goal.
        /// </summary>
        private float eyeGlow = 1f;

        private Vector3 roamPoint;
        private Vector3 lastKnown;
        /// <summary>
        /// Seconds since this enemy started updating; it drives the idle sines and the Perlin
        /// flicker.
        /// </summary>
        private float t;
        /// <summary>
        /// Phase in radians, advanced by the distance actually travelled rather than by time.
        /// </summary>
        private float walkPhase;
        private float bodySpeed;
        /// <summary>
        /// Last stride sine; a sign change against it triggers a footstep.
        /// </summary>
        private float lastStepSin;
        private float headYaw;
        private float headPitch;
        private float jaw;
        /// <summary>
        /// Body position in the previous Animate, used to measure real speed.
        /// </summary>
        private Vector3 lastVisPos;

        /// <summary>
        /// Euler angles per joint name, cleared and rebuilt on every Animate.
        /// </summary>
        private readonly Dictionary<string, Vector3> pose = new Dictionary<string, Vector3>();

        /// <summary>
        /// Event codes sent through WendigoEventRPC; they must match its switch cases.
        /// </summary>
        private const int EV_GROWL = 1;
        private const int EV_BITE = 2;
        private const int EV_CRACK = 3;

        // ---------------------------------------------------------------- awake
        private void Awake()
        {
            enemy = GetComponent<Enemy>();
            OrbRescue.Attach(enemy);
            photonView = GetComponent<PhotonView>();
            health = GetComponent<EnemyHealth>();

            // The component sits under a parent that also holds the Rigidbody and Visuals
            // children; Particles sits one level higher.
            Transform root = transform.parent;
            erb = root.Find("Rigidbody").GetComponent<EnemyRigidbody>();
            visuals = root.Find("Visuals");
            model = visuals ? visuals.Find("WendigoModel") : null;
            particles = root.parent.Find("Particles");

            if (model)
            {
                // Only transforms whose names appear in ModelLayout.Parts are kept. A repeated
                // name overwrites the earlier one, so the last transform found wins.
                foreach (Transform tr in model.GetComponentsInChildren<Transform>(true))
                    if (Array.IndexOf(ModelLayout.Parts, tr.name) >= 0) J[tr.name] = tr;
                eyeLight = model.GetComponentInChildren<Light>(true);
                Transform windT = model.Find("Wendigo Wind");
                windSrc = windT ? windT.GetComponent<AudioSource>() : null;
                wind = Snd.Loop(Sounds.Wind, windSrc, 0.5f);
            }

            // Gives this instance to the rigidbody's HeavyImpact component.
            HeavyImpact hi = erb.GetComponent<HeavyImpact>();
            if (hi) hi.ai = this;
            EnemyStateSpawn spawn = GetComponent<EnemyStateSpawn>();
            // Every spawn, including a respawn, runs OnSpawn to place the enemy and restart the
            // Spawn state.
            if (spawn) spawn.OnSpawn.AddListener(OnSpawn);
            if (health)
            {
                health.onHurt.AddListener(OnHurt);
                health.onDeath.AddListener(OnDeath);
            }

            int ignore = 1 << erb.gameObject.layer;
            foreach (Collider col in erb.GetComponentsInChildren<Collider>(true)) ignore |= 1 << col.gameObject.layer;
            losMask = SemiFunc.LayerMaskGetVisionObstruct().value & ~(ignore & ~LayerMask.GetMask("Default"))
                      & ~LayerMask.GetMask("Player", "PhysGrabObject", "Enemy");

            // At least 16 named joints are required. Animate indexes J["head"] directly.
            ready = model && erb && J.Count >= 16;
            if (!ready) Plugin.Log.LogError("WendigoAI: hierarchy incomplete, behaviour disabled.");
            All.Add(this);
        }

        private void Start() { Snd.Route(windSrc); }

        /// <summary>
        /// Resetting lastVisPos stops the first Animate after re-enabling from treating the jump as
        /// walking.
        /// </summary>
        private void OnEnable()
        {
            if (erb) lastVisPos = erb.transform.position;
        }

        private void OnDisable()
        {
            // Removes this client's ice and forgets every freeze, so a re-enabled enemy starts
            // with nobody frozen.
            Frost.Release(this);
            foreach (KeyValuePair<int, GameObject> kv in ice) if (kv.Value) Destroy(kv.Value);
            ice.Clear();
            frozenUntil.Clear();
        }

        private void OnDestroy()
        {
            All.Remove(this);
            Frost.Release(this);
        }

        // ----------------------------------------------------------------- main
        private void Update()
        {
            if (!ready) return;
            float dt = Time.deltaTime;
            t += dt;

            // Only this branch runs decisions. Other clients follow through the RPCs and only
            // animate and play sounds.
            if (U.Master) MasterLogic(dt);

            // Frost.Tick and the wind loop run on every client. The wind is silent while spawning
            // or dead.
            Frost.Tick(this, dt);
            Snd.PlayLoop(wind, state != State.Spawn && !health.dead, 2f, 2f,
                         state == State.Stalk ? 1f : 0.9f, 1f);
        }

        // Runs late so the visuals follow the body before the pose is applied.
        private void LateUpdate()
        {
            if (!ready) return;
            // The model follows the physics body every frame, and Animate then poses the joints
            // relative to it.
            visuals.position = erb.transform.position;
            visuals.rotation = erb.transform.rotation;
            Animate(Time.deltaTime);

            // Keep each ice block on its frozen player.
            foreach (KeyValuePair<int, GameObject> kv in ice)
            {
                // Ice whose player cannot be found stays where it last was.
                PlayerAvatar p = U.Find(kv.Key);
                if (kv.Value && p) kv.Value.transform.position = p.transform.position;
            }
        }

        // Keep the upright pose under physics.
        private void FixedUpdate()
        {
            // Skipped when kinematic, stunned or grabbed, so in those cases the body can tumble
            // freely.
            if (!ready || !U.Master) return;
            Rigidbody rb = erb.rb;
            if (!rb || rb.isKinematic || enemy.IsStunned() || erb.physGrabObject.playerGrabbing.Count > 0) return;
            // Cross(up, worldUp) points along the axis that rights the body, with a length equal
            // to the sine of the tilt. A 30° lean gives 0.5 × 60 = 30 rad/s² of correction, while
            // the x/z spin is damped at 10 and yaw is left free.
            Vector3 torque = Vector3.Cross(rb.transform.up, Vector3.up) * 60f - new Vector3(rb.angularVelocity.x, 0f, rb.angularVelocity.z) * 10f;
            rb.AddTorque(torque, ForceMode.Acceleration);
        }

        /// <summary>
        /// The stun check comes first so a stun from any source interrupts every state. FrozenTick
        /// runs before the switch, so an expired freeze no longer counts for Perceive or CanBite
        /// this frame.
        /// </summary>
        private void MasterLogic(float dt)
        {
            stateTime += dt;

            // Stunned from outside: switch to the stunned state.
            if (enemy.IsStunned() && state != State.Stunned) SetState(State.Stunned);

            FrozenTick();
            GrabTick(dt);

            switch (state)
            {
                case State.Spawn:
                    // Stands still for 2 s, then roams. OnSpawn resets stateImpulse when already
                    // in Spawn, which restarts this timer.
                    if (stateImpulse) { stateImpulse = false; stateTimer = 2f; }
                    Halt();
                    if ((stateTimer -= dt) <= 0f) SetState(State.Roam);
                    break;

                case State.Roam:
                    // A zero roamTimer makes Roam pick a fresh point on the first frame. After a
                    // bite, Bite has already zeroed it and set awayFrom, so that first pick moves
                    // away from spareFrom.
                    if (stateImpulse) { stateImpulse = false; if (!awayFrom) roamTimer = 0f; target = null; SyncState(); }
                    if ((pickTimer -= dt) <= 0f)
                    {
                        pickTimer = 0.4f;
                        // The break skips Roam this frame; Stalk's entry block runs on the next
                        // frame.
                        PlayerAvatar p = Perceive(out string how, out float d);
                        if (p) { target = p; lastKnown = p.transform.position; Plugin.Log.LogInfo($"[Wendigo] Noticed {p.playerName} ({how}, {d:0.0} m)."); SetState(State.Stalk); break; }
                    }
                    Roam(dt);
                    break;

                case State.Stalk:
                    if (stateImpulse) { stateImpulse = false; growlTimer = UnityEngine.Random.Range(3f, 7f); lostTime = 0f; searchTime = 0f; }
                    if ((pickTimer -= dt) <= 0f)
                    {
                        pickTimer = 0.25f;
                        PlayerAvatar p = Perceive(out _, out _);
                        if (p)
                        {
                            // A new target is synced so other clients' head tracking switches to
                            // them; an unchanged target sends nothing.
                            if (p != target) { target = p; SyncState(); }
                            lastKnown = p.transform.position; lostTime = 0f; searchTime = 0f;
                        }
                        else if (target)
                        {
                            // Stalk keeps running with a null target and heads for lastKnown in
                            // the else branch below.
                            Plugin.Log.LogInfo($"[Wendigo] Lost {target.playerName}: going to where it last noticed them.");
                            target = null; SyncState();
                        }
                    }

                    if (U.Valid(target))
                    {
                        GoTo(target.transform.position, dt, Plugin.CfgSpeed.Value);
                        FaceMove(dt);
                        // Triggers at 1.35 m. Bite then checks again at 1.9 m, so a target that
                        // steps back during the wind-up can still be hit.
                        if (Time.time >= biteReady && InReach(target, 1.35f)) { SetState(State.Bite); break; }
                        // It is close to them but can't get at them.
                        bool closeToNav = U.Flat(target.transform.position - erb.transform.position).magnitude < 3f;
                        // Counts only for unfrozen players within 3 m on the flat whom CanBite
                        // cannot reach; any other frame resets the count. After 3 s the player is
                        // ignored for 8 s and it roams.
                        if (!frozenUntil.ContainsKey(U.Id(target)) && closeToNav && !CanBite(target, 1.35f)) unreachT += dt; else unreachT = 0f;
                        if (unreachT > 3f)
                        {
                            unreachT = 0f;
                            ignoreUntil[U.Id(target)] = Time.time + 8f;
                            Plugin.Log.LogInfo($"[Wendigo] Can't reach {target.playerName}: gives up on them.");
                            SetState(State.Roam);
                            break;
                        }
                    }
                    else
                    {
                        lostTime += dt;
                        float d = U.Flat(lastKnown - erb.transform.position).magnitude;
                        // It walks until within 1.5 m of lastKnown, or until lostTime reaches
                        // CfgGiveUp, and then stands and searches.
                        if (d > 1.5f && lostTime < Plugin.CfgGiveUp.Value)
                        {
                            GoTo(lastKnown, dt, Plugin.CfgSpeed.Value * 1.0f);
                            FaceMove(dt);
                        }
                        else
                        {
                            Halt();
                            // Nobody at the last known spot: search.
                            searchTime += dt;
                            // The goal is the current forward rotated by 70·dt degrees, so the
                            // slerp never arrives and keeps turning. At 60 fps, 1.17° × 0.28 ≈
                            // 0.33° per frame, or about 20°/s.
                            Face(Quaternion.Euler(0f, 70f * dt, 0f) * transform.forward, dt, 20f);   // sweeps the room
                        }
                        // It gives up when either total lost time or time spent searching at the
                        // spot runs out.
                        if (lostTime >= Plugin.CfgGiveUp.Value || searchTime >= Plugin.CfgSearch.Value) { Plugin.Log.LogInfo("[Wendigo] Gave up the hunt."); SetState(State.Roam); break; }
                    }
                    if ((growlTimer -= dt) <= 0f)
                    {
                        growlTimer = UnityEngine.Random.Range(6f, 12f);
                        // Sent to all clients with view id -1, because a growl concerns no player.
                        Event(EV_GROWL, -1);
                    }
                    break;

                case State.Bite:
                    // Entry resets the one-shot flags. The bite resolves once at 0.38 s and the
                    // state ends at 0.95 s, which matches the lunge curve in Animate.
                    if (stateImpulse) { stateImpulse = false; bitDone = false; bitSomeone = false; }
                    Halt();
                    if (U.Valid(target)) Face(target.transform.position - erb.transform.position, dt, 14f);
                    if (!bitDone && stateTime >= 0.38f)
                    {
                        bitDone = true;
                        biteReady = Time.time + Plugin.CfgBiteCooldown.Value;
                        if (U.Valid(target) && InReach(target, 1.9f))
                        {
                            U.Hurt(target, Plugin.CfgBite.Value, enemy);
                            // Knock-back is 3 units horizontally away from the enemy plus 1
                            // upward.
                            target.ForceImpulse(U.Flat(target.transform.position - erb.transform.position).normalized * 3.0f + Vector3.up * 1.0f);
                            Plugin.Log.LogInfo($"[Wendigo] Bit {target.playerName} ({Plugin.CfgBite.Value}).");
                            Event(EV_BITE, U.Id(target));
                            // Biting a frozen player ends the freeze.
                            if (frozenUntil.ContainsKey(U.Id(target))) Unfreeze(U.Id(target));
                            // Spare the bitten player for a while and wander off.
                            ignoreUntil[U.Id(target)] = Time.time + Plugin.CfgSpare.Value;
                            // Roam's away pick uses this position to choose the level point
                            // farthest from the victim.
                            spareFrom = target.transform.position;
                            bitSomeone = true;
                        }
                    }
                    // A hit clears the target and flees through Roam. A miss returns to Stalk with
                    // the same target, and the cooldown set above still applies.
                    if (stateTime >= 0.95f) { if (bitSomeone) { target = null; roamTimer = 0f; awayFrom = true; SetState(State.Roam); break; } SetState(State.Stalk); }
                    break;

                case State.Stunned:
                    if (stateImpulse) stateImpulse = false;
                    Halt();
                    if (!enemy.IsStunned())
                    {
                        // It resumes at the target's current position, not the older lastKnown.
                        if (target) { lastKnown = target.transform.position; SetState(State.Stalk); }
                        else SetState(State.Roam);
                    }
                    break;
            }
        }

        // ------------------------------------------------------------- senses
        private PlayerAvatar Perceive(out string how, out float dist)
        {
            // Lower score wins. Frozen players within 20 m get −1000 and beat everyone. A heard
            // player gets +100, so any touched or seen player within about 100 m wins: seen at 12
            // m scores 12, heard sprinting at 4 m scores 104.
            how = null; dist = 0f;
            Vector3 eye = erb.transform.position;
            Vector3 sens = J.TryGetValue("head", out Transform head) ? head.position : eye + Vector3.up * 1.6f;
            Vector3 fwd = U.Flat(visuals ? visuals.forward : transform.forward);

            PlayerAvatar best = null;
            float bestScore = float.MaxValue;
            foreach (PlayerAvatar p in U.Players())
            {
                if (!U.Valid(p)) continue;
                bool froz = frozenUntil.ContainsKey(U.Id(p));   // a frozen player is always a candidate
                // Skip players it is sparing.
                if (!froz && ignoreUntil.TryGetValue(U.Id(p), out float spare) && Time.time < spare) continue;
                // Distances use the head position (sens), but the hearing height check uses the
                // rigidbody position (eye).
                Vector3 body = U.Body(p);
                float d = Vector3.Distance(body, sens);
                string h = null;
                float score = d;
                // The cases are exclusive in this order: frozen, then touch under 1.5 m, then
                // sight inside the half-angle cone with a clear line, then hearing.
                if (froz && d < 20f)
                {
                    h = "frozen"; score -= 1000f;
                }
                else if (d < 1.5f) h = "touch";
                else if (d <= Plugin.CfgSightRange.Value
                         && Vector3.Angle(fwd, U.Flat(body - sens)) <= Plugin.CfgSightAngle.Value * 0.5f
                         && Reach.Sees(sens, p))
                    h = "seen";
                else
                {
                    // A standing player makes no sound. Hearing range depends on gait and is
                    // halved when the height difference exceeds 3 m. A crouching player is
                    // labelled "heard walking".
                    float hear = !p.isMoving ? 0f : p.isCrouching ? Plugin.CfgHearCrouch.Value : p.isSprinting ? Plugin.CfgHearSprint.Value : Plugin.CfgHearWalk.Value;
                    if (Mathf.Abs(body.y - eye.y) > 3f) hear *= 0.5f;
                    if (d <= hear) { h = p.isSprinting ? "heard sprinting" : "heard walking"; score += 100f; }
                }
                if (h == null || score >= bestScore) continue;
                bestScore = score; best = p; how = h; dist = d;
            }
            return best;
        }

        // Reach is limited vertically as well as horizontally.
        private bool InReach(PlayerAvatar p, float range)
        {
            // d.y + 0.5 must lie within ±1.6, so the player's feet may be 2.1 m below to 1.1 m
            // above the body: 1.0 m above passes (1.5), 1.2 m above fails (1.7).
            Vector3 d = p.transform.position - erb.transform.position;
            return Mathf.Abs(d.y + 0.5f) < 1.6f && U.Flat(d).magnitude < range && CanBite(p, range);
        }

        /// <summary>
        /// The strike test starts 1 m above the body and allows 0.8 m more than the range it is
        /// given.
        /// </summary>
        private bool CanBite(PlayerAvatar p, float range)
        {
            // A frozen player can always be bitten.
            return frozenUntil.ContainsKey(U.Id(p)) || Reach.CanStrike(erb.transform.position + Vector3.up * 1.0f, p, range + 0.8f);
        }

        // ---------------------------------------------------------- locomotion
        private void Roam(float dt)
        {
            // A new point is chosen when the timer runs out or within 1.5 m of the point.
            // roamPoint starts at the current position, so if no candidate qualifies it is already
            // within 1.5 m and retries next frame.
            if ((roamTimer -= dt) <= 0f || (U.Flat(roamPoint - erb.transform.position)).magnitude < 1.5f)
            {
                roamTimer = 25f;
                roamPoint = erb.transform.position;
                List<LevelPoint> pts = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
                // After a bite, it picks the point farthest from the victim rather than wandering back.
                float bestD = float.MinValue;
                // Ordinary roaming takes the first of up to 10 random points that is not Truck and
                // is more than 8 m away. After a bite it samples 16 and keeps the one farthest
                // from spareFrom.
                if (pts != null && pts.Count > 0)
                    for (int i = 0; i < (awayFrom ? 16 : 10); i++)
                    {
                        // Picks are random, so the same point can come up more than once.
                        LevelPoint lp = pts[UnityEngine.Random.Range(0, pts.Count)];
                        if (!lp || lp.Truck || Vector3.Distance(lp.transform.position, erb.transform.position) <= 8f) continue;
                        if (!awayFrom) { roamPoint = lp.transform.position; break; }
                        float d = Vector3.Distance(lp.transform.position, spareFrom);
                        if (d > bestD) { bestD = d; roamPoint = lp.transform.position; }
                    }
                awayFrom = false;
            }
            GoTo(roamPoint, dt, Plugin.CfgSpeed.Value * 0.7f);
            FaceMove(dt);
        }

        /// <summary>
        /// Re-paths at most every 0.4 s and snaps the goal to the NavMesh within 2 m. If that fails
        /// the raw point is used. The speed override is applied every frame.
        /// </summary>
        private void GoTo(Vector3 p, float dt, float speed)
        {
            if ((pathTimer -= dt) <= 0f)
            {
                pathTimer = 0.4f;
                if (NavMesh.SamplePosition(p, out NavMeshHit hit, 2f, NavMesh.AllAreas)) p = hit.position;
                enemy.NavMeshAgent.SetDestination(p);
            }
            enemy.NavMeshAgent.OverrideAgent(speed, 6f, 0.5f);
        }

        /// <summary>
        /// Called every frame by the states that stand still.
        /// </summary>
        private void Halt() { enemy.NavMeshAgent.Stop(0.2f); }

        // Turn to face the way it moves.
        private void FaceMove(float dt)
        {
            // 0.04 squared means 0.2 m/s; slower movement keeps the current heading.
            Vector3 v = enemy.NavMeshAgent.AgentVelocity;
            if (v.sqrMagnitude > 0.04f) Face(v, dt, 5f);
        }

        /// <summary>
        /// The blend 1 − e^(−speed·dt) makes turning roughly frame-rate independent: speed 5 at dt
        /// 0.02 covers about 9.5% of the remaining angle.
        /// </summary>
        private void Face(Vector3 dir, float dt, float speed)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude < 1e-4f) return;
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir.normalized, Vector3.up), 1f - Mathf.Exp(-speed * dt));
        }

        // Breaks players' grabs after a short hold and turns on the grabber.
        private void GrabTick(float dt)
        {
            // Only a grab held without interruption counts; release or stun resets it.
            if (erb.physGrabObject.playerGrabbing.Count == 0 || enemy.IsStunned())
            { grabTime = 0f; return; }
            if ((grabTime += dt) < 0.5f) return;
            grabTime = 0f;
            PlayerAvatar grabber = U.BreakGrabs(erb.physGrabObject);
            Event(EV_GROWL, -1);
            // Hunt the grabber, unless in the middle of a bite.
            if (grabber && state != State.Bite) { target = grabber; SyncState(); if (state != State.Stalk) SetState(State.Stalk); }
        }

        // --------------------------------------------------------------- hurt
        public void HeavyHit(PhysGrabObject by, float speed, Vector3 point)
        {
            // Ignored without a stunned state, while already stunned, while spawning, or when
            // CfgStunTime is 0 or less. MasterLogic then sees IsStunned and switches state.
            if (!enemy.HasStateStunned || enemy.IsStunned() || state == State.Spawn || Plugin.CfgStunTime.Value <= 0f) return;
            enemy.StateStunned.Set(Plugin.CfgStunTime.Value);
            Plugin.Log.LogInfo($"[Wendigo] Stunned by {by.name} ({by.rb.mass:0.0} kg at {speed:0.0} m/s).");
        }

        // ---------------------------------------------------------- frozen ice
        private void FrozenTick()
        {
            // Ids are collected first because Unfreeze removes entries, and changing a dictionary
            // while enumerating it throws.
            if (frozenUntil.Count == 0) return;
            List<int> done = null;
            // A freeze ends when its time passes or the player is no longer valid.
            foreach (KeyValuePair<int, float> kv in frozenUntil)
                if (Time.time > kv.Value || !U.Valid(U.Find(kv.Key))) (done ??= new List<int>()).Add(kv.Key);
            if (done != null) foreach (int id in done) Unfreeze(id);
        }

        // The local player reports being frozen.
        internal void ReportFrozen(PlayerAvatar me)
        {
            // The local client reports only to the master, which owns the freeze bookkeeping.
            if (U.MP) photonView.RPC("WendigoFrozenRPC", RpcTarget.MasterClient, U.Id(me));
            else WendigoFrozenRPC(U.Id(me));
        }

        /// <summary>
        /// Runs only where U.Master holds. In multiplayer the sender must own the player's view, so
        /// a client can report only itself. A repeat report while frozen is ignored and does not
        /// extend the timer.
        /// </summary>
        [PunRPC]
        private void WendigoFrozenRPC(int viewId, PhotonMessageInfo info = default)
        {
            if (!U.Master) return;
            PlayerAvatar p = U.Find(viewId);
            if (!U.Valid(p)) return;
            if (U.MP && (p.photonView.Owner == null || info.Sender == null || p.photonView.Owner.ActorNumber != info.Sender.ActorNumber)) return;
            if (frozenUntil.ContainsKey(viewId)) return;
            frozenUntil[viewId] = Time.time + Plugin.CfgFreezeTime.Value;
            iceHits[viewId] = 0;
            Plugin.Log.LogInfo($"[Wendigo] {p.playerName} is frozen.");
            if (U.MP) photonView.RPC("WendigoIceRPC", RpcTarget.All, viewId, true);
            else WendigoIceRPC(viewId, true);
        }

        /// <summary>
        /// With CfgIceHits at 3, hits 1 and 2 send a crack and hit 3 shatters. A value of 1 or less
        /// shatters on the first hit.
        /// </summary>
        internal void IceHit(int viewId)
        {
            if (!frozenUntil.ContainsKey(viewId)) return;
            int hits = (iceHits.TryGetValue(viewId, out int h) ? h : 0) + 1; iceHits[viewId] = hits;
            Plugin.Log.LogInfo($"[Wendigo] Ice hit {hits}/{Plugin.CfgIceHits.Value}.");
            if (hits >= Plugin.CfgIceHits.Value) Unfreeze(viewId);
            else Event(EV_CRACK, viewId);
        }

        /// <summary>
        /// Clears the master's records and tells every client to remove the ice.
        /// </summary>
        private void Unfreeze(int viewId)
        {
            frozenUntil.Remove(viewId); iceHits.Remove(viewId);
            if (U.MP) photonView.RPC("WendigoIceRPC", RpcTarget.All, viewId, false);
            else WendigoIceRPC(viewId, false);
        }

        /// <summary>
        /// Runs only when SemiFunc.MasterOnlyRPC accepts the sender. Old ice is destroyed first, so
        /// a repeated "on" never stacks two blocks.
        /// </summary>
        [PunRPC]
        private void WendigoIceRPC(int viewId, bool on, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            PlayerAvatar p = U.Find(viewId);
            if (ice.TryGetValue(viewId, out GameObject old) && old) Destroy(old);
            ice.Remove(viewId);
            Vector3 pos = p ? p.transform.position : erb.transform.position;
            if (on)
            {
                Snd.Play(Sounds.Freeze, pos + Vector3.up, 1f, 1f);
                if (PrefabBuilder.IcePart.Mesh != null)
                {
                    GameObject iceGo = Kit.Prop("Wendigo Ice", PrefabBuilder.IcePart, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), 1.15f);
                    BoxCollider box = iceGo.AddComponent<BoxCollider>();
                    // The trigger is 0.95 × 1.9 × 0.95 and centred 0.95 m up, so its base sits at
                    // the player's feet.
                    box.isTrigger = true; box.size = new Vector3(0.95f, 1.9f, 0.95f); box.center = new Vector3(0f, 0.95f, 0f);
                    IceBlock ib = iceGo.AddComponent<IceBlock>();
                    ib.ai = this; ib.victimId = viewId;
                    ice[viewId] = iceGo;
                }
                if (p && p.isLocal) Frost.FreezeLocal(Plugin.CfgFreezeTime.Value);
            }
            else
            {
                Snd.Play(Sounds.Shatter, pos + Vector3.up, 1f, 1f);
                if (p && p.isLocal) Frost.UnfreezeLocal();
            }
        }

        // --------------------------------------------------------- networking
        private void SetState(State s)
        {
            // Does nothing for the current state, so entry blocks do not rerun. OnSpawn restarts
            // Spawn by hand for that reason.
            if (s == state) return;
            ApplyState(s);
            SyncState();
        }

        /// <summary>
        /// Sends to the others only, because the master has already applied the change. It also
        /// carries the target so clients can track it.
        /// </summary>
        private void SyncState()
        {
            if (U.MP) photonView.RPC("WendigoStateRPC", RpcTarget.Others, (int)state, U.Id(target));
        }

        /// <summary>
        /// The state is applied only when it differs, so a target-only update does not reset
        /// stateTime or replay the entry sound.
        /// </summary>
        [PunRPC]
        private void WendigoStateRPC(int s, int targetId, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            target = U.Find(targetId);
            if (s != (int)state) ApplyState((State)s);
        }

        /// <summary>
        /// Runs on every client, so the entry sounds play locally everywhere. The Stalk growl plays
        /// only when coming from Roam, so coming back from Bite or Stunned is silent.
        /// </summary>
        private void ApplyState(State s)
        {
            State old = state;
            state = s;
            stateImpulse = true;
            stateTimer = 0f; stateTime = 0f;
            if (U.Master) Plugin.Log.LogInfo($"[Wendigo] {old} -> {s}");

            Vector3 at = erb.transform.position + Vector3.up * 1.2f;
            switch (s)
            {
                case State.Stunned: Snd.Play(Sounds.Stun, at, 1f, 1f); break;
                case State.Bite: Snd.Play(Sounds.Growl, at, 0.7f, 1.2f); break;
                case State.Stalk: if (old == State.Roam) Snd.Play(Sounds.Growl, at, 0.8f, 1.0f); break;
            }
        }

        /// <summary>
        /// Goes to all clients including this one; offline it is called directly.
        /// </summary>
        private void Event(int ev, int viewId)
        {
            if (U.MP) photonView.RPC("WendigoEventRPC", RpcTarget.All, ev, viewId);
            else WendigoEventRPC(ev, viewId);
        }

        /// <summary>
        /// jaw = 1 opens the mouth, and Animate lets it close over about 0.83 s. Only the bitten
        /// local player gets the shake and Frost.SpareUntil.
        /// </summary>
        [PunRPC]
        private void WendigoEventRPC(int ev, int viewId, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            Vector3 at = erb.transform.position + Vector3.up * 1.6f;
            switch (ev)
            {
                case EV_GROWL: Snd.Play(Sounds.Growl, at, 0.9f, 1.0f); jaw = 1f; break;
                case EV_BITE:
                    Snd.Play(Sounds.Bite, at, 1f, 1f); jaw = 1f;
                    PlayerAvatar v = U.Find(viewId);
                    if (v && v.isLocal) { U.Shake(v.transform.position, 6f, 0.4f, 0f, 5f); Frost.SpareUntil = Time.time + Plugin.CfgSpare.Value; }
                    break;
                case EV_CRACK:
                    PlayerAvatar w = U.Find(viewId);
                    Snd.Play(Sounds.Crack, (w ? w.transform.position : at) + Vector3.up, 1f, 1f);
                    // Each crack shrinks the ice by 6%, so two cracks leave 0.8836 of its size.
                    if (ice.TryGetValue(viewId, out GameObject b) && b) b.transform.localScale *= 0.94f;
                    break;
            }
        }

        // ------------------------------------------------------ world events
        private void OnSpawn()
        {
            // Every client resets the footstep baseline and calls Frost.RefreshLights; only the
            // master places the enemy.
            if (erb) lastVisPos = erb.transform.position;
            Frost.RefreshLights();
            if (!U.Master) return;
            // Brought in on purpose: stay put.
            bool keep = Time.time < SkipTeleportUntil;
            // DebugBring's 5 s window is used up by the first spawn inside it.
            if (keep)
            {
                SkipTeleportUntil = 0f;
            }
            else
            {
                if (Plugin.TryQuietPoint(Vector3.zero, 0f, 999f, out Vector3 quiet))
                {
                    enemy.EnemyTeleported(quiet);
                    keep = true;
                }
                else
                {
                    // If this spawn fails, keep is false and the state is left unchanged.
                    keep = SemiFunc.EnemySpawn(enemy);
                }
            }
            if (!keep) return;
            target = null;
            Plugin.Log.LogInfo($"[Wendigo] Spawned at {erb.transform.position}");
            if (state == State.Spawn) { stateImpulse = true; stateTimer = 0f; stateTime = 0f; SyncState(); }
            else SetState(State.Spawn);
        }

        /// <summary>
        /// When the parent is not spawned, the 5 s window makes OnSpawn keep the position given
        /// here instead of choosing a spawn point.
        /// </summary>
        internal void DebugBring(Vector3 pos)
        {
            EnemyParent ep = enemy.EnemyParent;
            if (ep && !ep.Spawned) { SkipTeleportUntil = Time.time + 5f; ep.Spawn(); }
            enemy.EnemyTeleported(pos);
            target = null;
            SetState(State.Spawn);
        }

        private void OnHurt()
        {
            Snd.Play(Sounds.Hurt, erb.transform.position + Vector3.up * 1.4f, 0.9f, 1f);
        }

        /// <summary>
        /// Effects play on every client. The master then ends all freezes, iterating a copy because
        /// Unfreeze changes frozenUntil, and despawns.
        /// </summary>
        private void OnDeath()
        {
            Vector3 at = erb.transform.position;
            Snd.Play(Sounds.Death, at + Vector3.up, 1f, 1f);
            if (particles)
            {
                particles.position = at + Vector3.up * 0.8f;
                foreach (ParticleSystem ps in particles.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
            }
            if (!U.Master) return;
            foreach (int id in new List<int>(frozenUntil.Keys)) Unfreeze(id);
            enemy.EnemyParent.Despawn();
        }

        // ----------------------------------------------------------- external
        internal bool SeesLocal(Vector3 cam, float range, out float dist)
        {
            // Returns false with dist 999 while spawning, stunned or dead. The eye point sits 0.15
            // m ahead of the head.
            dist = 999f;
            if (state == State.Spawn || state == State.Stunned || health.dead || !J.TryGetValue("head", out Transform head)) return false;
            Vector3 eye = head.position + visuals.forward * 0.15f;
            dist = Vector3.Distance(eye, cam);
            if (dist > range) return false;
            Vector3 face = Quaternion.AngleAxis(headYaw, Vector3.up) * U.Flat(visuals.forward);
            // The gaze cone follows the head's yaw on top of the body heading, and is skipped
            // within 1.5 m.
            if (dist > 1.5f && Vector3.Angle(face, U.Flat(cam - eye)) > Plugin.CfgGazeAngle.Value * 0.5f) return false;
            return !Reach.Solid(eye, cam);
        }

        /// <summary>
        /// Falls back to this transform when the rigidbody reference is missing.
        /// </summary>
        internal Vector3 Position { get { return erb ? erb.transform.position : transform.position; } }
        internal Light EyeLight { get { return eyeLight; } }

        // ------------------------------------------------------- animation
        private void P(string j, float x, float y = 0f, float z = 0f) { pose[j] = new Vector3(x, y, z); }
        /// <summary>
        /// P overwrites a joint's angles, while Blend lerps from its current angles, or from zero
        /// when the joint is unset, by weight w.
        /// </summary>
        private void Blend(string j, float x, float y, float z, float w)
        {
            Vector3 cur = pose.TryGetValue(j, out Vector3 v) ? v : Vector3.zero;
            pose[j] = Vector3.Lerp(cur, new Vector3(x, y, z), w);
        }

        /// <summary>
        /// Non-master clients advance stateTime here because MasterLogic does not run for them; a
        /// state RPC resets it through ApplyState.
        /// </summary>
        private void Animate(float dt)
        {
            if (dt <= 0f) return;
            if (!U.Master) stateTime += dt;

            // Footsteps follow where the body really moved.
            Vector3 pos = erb.transform.position;
            // Speed over 15 m/s counts as a teleport and adds no stride. walk reaches 1 at 1.6
            // m/s.
            Vector3 dv = U.Flat(pos - lastVisPos);
            lastVisPos = pos;
            float v = dv.magnitude / dt;
            if (v > 15f) { v = 0f; dv = Vector3.zero; } // a teleport
            bodySpeed = U.Damp(bodySpeed, v, 6f, dt);
            float walk = Mathf.Clamp01(bodySpeed / 1.6f);
            // One full stride cycle covers 1.9 m. The sine changes sign every π, which gives two
            // footsteps per cycle (0.95 m each), heard only when walk > 0.2.
            walkPhase += dv.magnitude / 1.9f * Mathf.PI * 2f;
            float stride = Mathf.Sin(walkPhase);
            float recover = Mathf.Cos(walkPhase);

            // A footfall whenever a foot crosses the middle of its stride.
            if (walk > 0.2f && Mathf.Sign(stride) != Mathf.Sign(lastStepSin))
                Snd.Play(Sounds.Step, pos - Vector3.up * 0.45f, 0.55f, UnityEngine.Random.Range(0.85f, 1.1f));
            // Kept even when no step plays, so a step fires only on a fresh crossing.
            lastStepSin = stride;

            pose.Clear();
            float brood = Mathf.Sin(t * 1.7f);

            // Hunched base pose with the walk cycle on top.
            P("pelvis", 12f, 6f * walk * stride, 0f);
            // Set after pelvis and before meta, because meta reads the thigh values just written.
            P("torso", 30f + 2f * brood, -8f * walk * stride, 4f);
            P("thigh_l", -18f - 22f * walk * stride, 0f, 0f);
            P("thigh_r", -18f + 22f * walk * stride, 0f, 0f);
            P("shin_l", 36f + 22f * walk * Mathf.Max(0f, recover), 0f, 0f);
            P("shin_r", 36f + 22f * walk * Mathf.Max(0f, -recover), 0f, 0f);
            // This counteracts the thigh swing: with walk 1 and stride 1, thigh_l is −40 and
            // meta_l is −26 − 0.6 × (−22) = −12.8.
            P("meta_l", -26f - 0.6f * (pose["thigh_l"].x + 18f), 0f, 0f);
            P("meta_r", -26f - 0.6f * (pose["thigh_r"].x + 18f), 0f, 0f);
            P("upperarm_l", -24f + 16f * walk * stride, 0f, 10f);
            P("forearm_l", -30f - 8f * brood, 0f, 0f);
            P("hand_l", -12f, 0f, 0f);
            P("upperarm_r", -36f - 16f * walk * stride, 0f, -8f);
            P("forearm_r", -36f - 8f * brood, 0f, 0f);
            P("hand_r", -18f, 0f, 0f);
            float yaw = 0f, pitch = -36f;
            // Head aim is measured in the model's local frame, clamped to ±60° yaw and −75° to 10°
            // pitch around the −36° rest.
            if (U.Valid(target))
            {
                if (state == State.Stalk || state == State.Bite)
                {
                    Vector3 toT = visuals.InverseTransformDirection(U.Body(target) + Vector3.up * 0.5f - J["head"].position);
                    yaw = Mathf.Clamp(Mathf.Atan2(toT.x, toT.z) * Mathf.Rad2Deg, -60f, 60f);
                    pitch = Mathf.Clamp(-36f - Mathf.Atan2(toT.y, new Vector2(toT.x, toT.z).magnitude) * Mathf.Rad2Deg, -75f, 10f);
                }
            }
            // In Roam and Spawn, and in Stalk with no target, an idle sweep replaces target
            // tracking.
            if (state == State.Roam || state == State.Spawn) yaw = 35f * Mathf.Sin(t * 0.6f);
            else if (state == State.Stalk && !U.Valid(target)) yaw = 55f * Mathf.Sin(t * 1.3f); // looking about for it
            headYaw = U.Damp(headYaw, yaw, 4f, dt);
            headPitch = U.Damp(headPitch, pitch, 4f, dt);
            P("head", headPitch + 3f * Mathf.Sin(t * 3.1f), headYaw, -6f);
            // Decays 1.2 per second, so the jaw opens 8° plus up to 30° after an event.
            jaw = Mathf.Max(0f, jaw - dt * 1.2f);
            float snapJaw = 8f + 30f * Mathf.Clamp01(jaw);

            float st = stateTime;
            switch (state)
            {
                case State.Bite:
                    // Ramps in over 0.10–0.38 s to peak when the bite resolves, and out over
                    // 0.5–0.9 s before the state ends at 0.95 s. The jaw opens toward 48° and
                    // snaps to 4° at 0.36 s.
                    float lunge = U.Smooth(0.10f, 0.38f, st) * (1f - U.Smooth(0.5f, 0.9f, st));
                    Blend("torso", 55f, 0f, 0f, lunge);
                    Blend("pelvis", 20f, 0f, 0f, lunge);
                    Blend("upperarm_l", -85f, 0f, +20f, lunge);
                    Blend("upperarm_r", -85f, 0f, -20f, lunge);
                    Blend("forearm_l", -50f, 0f, 0f, lunge);
                    Blend("forearm_r", -50f, 0f, 0f, lunge);
                    snapJaw = Mathf.Lerp(snapJaw, st < 0.36f ? 48f : 4f, U.Smooth(0.05f, 0.30f, st));
                    break;

                case State.Stunned:
                    // The slump blends in over 0.4 s while the sines wobble the torso and head.
                    float slump = U.Smooth(0f, 0.4f, st);
                    Blend("torso", 50f, 10f * Mathf.Sin(t * 4f), 8f * Mathf.Sin(t * 3f), slump);
                    Blend("head", -10f + 15f * Mathf.Sin(t * 6f), 25f * Mathf.Sin(t * 2.5f), 15f * Mathf.Sin(t * 5f), slump);
                    Blend("thigh_l", -40f, 0f, 0f, slump);
                    Blend("thigh_r", -40f, 0f, 0f, slump);
                    Blend("shin_l", 75f, 0f, 0f, slump);
                    Blend("shin_r", 75f, 0f, 0f, slump);
                    Blend("upperarm_l", 5f, 0f, 15f, slump);
                    Blend("upperarm_r", 5f, 0f, -15f, slump);
                    snapJaw = 25f;
                    break;

                case State.Spawn:
                    // The hunched spawn pose fades out between 0.6 and 2 s, matching the 2 s Spawn
                    // timer.
                    float hunch = 1f - U.Smooth(0.6f, 2f, st);
                    Blend("torso", 70f, 0f, 0f, hunch);
                    Blend("head", 20f, 0f, 0f, hunch);
                    break;
            }

            // Set last so the state cases' jaw values count. Joints not found in J are skipped.
            P("jaw", snapJaw, 0f, 0f);
            foreach (KeyValuePair<string, Vector3> kv in pose)
                if (J.TryGetValue(kv.Key, out Transform tr)) tr.localRotation = Quaternion.Euler(kv.Value);

            // The model sits 0.6 m below the body and dips up to 2.5 cm more with each stride.
            model.localPosition = new Vector3(0f, -0.6f - 0.025f * walk * Mathf.Abs(recover), 0f);

            float glow = state == State.Stunned
                ? (Mathf.PerlinNoise(t * 12f, 0f) > 0.5f ? 0.6f : 0.1f)     // flickers while stunned
                : state == State.Stalk || state == State.Bite ? 1.3f : 0.9f;   // brighter while hunting
            // Spawn overrides the state glow and ramps it up between 0.3 and 1.8 s.
            if (state == State.Spawn) glow = U.Smooth(0.3f, 1.8f, st);
            eyeGlow = U.Damp(eyeGlow, glow, 6f, dt);
            // Base intensity is 1.2, so hunting (1.3) gives 1.56.
            if (eyeLight) eyeLight.intensity = 1.2f * eyeGlow;
        }

        }
}
