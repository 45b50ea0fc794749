/*
 * Runs one networked creature enemy. Where U.Master holds, MasterLogic runs a state machine over
 * Spawn, Roam, Stalk, Bite and Stunned: it picks targets, steers the NavMesh agent, bites, and
 * freezes players who report themselves frozen. It sends state changes and one-shot events through
 * Photon RPCs, and every client replays them for sound and a procedural joint pose in Animate.
 * Frost is kept in three dictionaries keyed by player view id: frozenUntil and iceHits are filled
 * by the master, and ice holds the block each client builds in WendigoIceRPC. Awake must find the
 * expected hierarchy, or Update, LateUpdate and FixedUpdate all return at once.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace Wendigo
{
    public class WendigoAI : MonoBehaviour, IHeavyHit
    {
        /// <summary>
        /// Every instance adds itself in Awake and is removed in OnDestroy; Existing first prunes
        /// entries Unity reports as destroyed, then returns the first one left.
        /// </summary>
        internal static readonly List<WendigoAI> All = new List<WendigoAI>();

        public enum State { Spawn, Roam, Stalk, Bite, Stunned }
        /// <summary>
        /// Changed only inside ApplyState, which both SetState (master) and WendigoStateRPC (other
        /// clients) go through.
        /// </summary>
        public State state = State.Spawn;

        /// <summary>
        /// Event codes read by WendigoEventRPC; every client must use the same values.
        /// </summary>
        private const int EV_GROWL = 1, EV_BITE = 2, EV_CRACK = 3;

        private Enemy enemy;
        private PhotonView photonView;
        private EnemyHealth health;
        private EnemyRigidbody erb;
        private Transform visuals, model, particles;
        private Light eyeLight;
        private Sound wind;
        private AudioSource windSrc;
        private int losMask;
        private bool ready;

        /// <summary>
        /// stateTimer counts down inside Spawn, stateTime counts up from the last ApplyState, and
        /// stateImpulse is true until a state's case has run its one-time entry setup.
        /// </summary>
        private float stateTimer;
        private float stateTime;
        private bool stateImpulse = true;
        private PlayerAvatar target;
        private float pathTimer;
        /// <summary>
        /// Time.time before which Stalk may not start a new bite.
        /// </summary>
        private float biteReady;
        private float roamTimer;
        private float growlTimer;
        /// <summary>
        /// Shared by Roam and Stalk, so the 0.5 s re-pick rhythm carries across a change between
        /// them.
        /// </summary>
        private float pickTimer;
        private float grabTime;
        private bool bitDone;
        private Vector3 roamPoint;

        /// <summary>
        /// Filled only on the master: view id mapped to the Time.time at which that player's freeze
        /// ends.
        /// </summary>
        private readonly Dictionary<int, float> frozenUntil = new Dictionary<int, float>();
        private readonly Dictionary<int, int> iceHits = new Dictionary<int, int>();
        private readonly Dictionary<int, GameObject> ice = new Dictionary<int, GameObject>();

        private float t, walkPhase, bodySpeed, lastStepSin;
        private float headYaw, headPitch, jaw;
        private float eyeGlow = 1f;
        private Vector3 lastVisPos;
        /// <summary>
        /// J holds the model's joints whose names appear in ModelLayout.Parts; pose holds this
        /// frame's Euler angles per joint and is rebuilt from scratch in each Animate.
        /// </summary>
        private readonly Dictionary<string, Transform> J = new Dictionary<string, Transform>();
        private readonly Dictionary<string, Vector3> pose = new Dictionary<string, Vector3>();

        /// <summary>
        /// Static, so a window set by DebugBring on one instance also covers the next OnSpawn of
        /// any instance.
        /// </summary>
        internal static float SkipTeleportUntil;

        internal static WendigoAI Existing()
        {
            All.RemoveAll(a => a == null);
            return All.Count > 0 ? All[0] : null;
        }

        // ---------- setup ----------------------------------------------------

        private void Awake()
        {
            enemy = GetComponent<Enemy>();
            photonView = GetComponent<PhotonView>();
            health = GetComponent<EnemyHealth>();
            // Rigidbody and Visuals are looked up as siblings under the parent; Particles is
            // looked up one level above that.
            Transform root = transform.parent;
            erb = root.Find("Rigidbody").GetComponent<EnemyRigidbody>();
            visuals = root.Find("Visuals");
            model = visuals ? visuals.Find("WendigoModel") : null;
            particles = root.parent.Find("Particles");

            if (model)
            {
                // Inactive children are included; only names listed in ModelLayout.Parts are kept,
                // and a repeated name keeps the last transform found.
                foreach (Transform tr in model.GetComponentsInChildren<Transform>(true))
                    if (System.Array.IndexOf(ModelLayout.Parts, tr.name) >= 0) J[tr.name] = tr;
                eyeLight = model.GetComponentInChildren<Light>(true);
                Transform ws = model.Find("Wendigo Wind");
                windSrc = ws ? ws.GetComponent<AudioSource>() : null;
                wind = Snd.Loop(Sounds.Wind, windSrc, 0.5f);
            }

            // Gives HeavyImpact on the physics body this component, so heavy collisions reach
            // HeavyHit.
            HeavyImpact hi = erb.GetComponent<HeavyImpact>();
            if (hi) hi.ai = this;
            EnemyStateSpawn es = GetComponent<EnemyStateSpawn>();
            if (es) es.OnSpawn.AddListener(OnSpawn);
            if (health) { health.onHurt.AddListener(OnHurt); health.onDeath.AddListener(OnDeath); }

            // The body's own collider layers go into a bit mask. For example, layer 9 adds bit
            // 512. They are removed from the vision mask together with Player, PhysGrabObject and
            // Enemy, so the eye ray in SeesLocal is blocked only by the remaining obstruction
            // layers.
            int own = 1 << erb.gameObject.layer;
            foreach (Collider c in erb.GetComponentsInChildren<Collider>(true))
                own |= 1 << c.gameObject.layer;
            losMask = SemiFunc.LayerMaskGetVisionObstruct() & ~own & ~LayerMask.GetMask("Player", "PhysGrabObject", "Enemy");

            // Animate and SeesLocal read joints by name, so behaviour is enabled only when model,
            // body and at least 16 named joints were found.
            ready = model && erb && J.Count >= 16;
            if (!ready) Plugin.Log.LogError("WendigoAI: hierarchy incomplete, behaviour disabled.");
            // Registered even when not ready, so Existing can still return a disabled instance.
            All.Add(this);
        }

        private void Start() { Snd.Route(windSrc); }

        /// <summary>
        /// Resets the last visual position so the first Animate after re-enabling does not count
        /// the gap as a stride.
        /// </summary>
        private void OnEnable() { if (erb) lastVisPos = erb.transform.position; }

        private void OnDisable()
        {
            // Local cleanup only: destroys this client's ice blocks and forgets freeze timers.
            Frost.Release(this);
            foreach (KeyValuePair<int, GameObject> p in ice)
                if (p.Value) Destroy(p.Value);
            ice.Clear();
            frozenUntil.Clear();
        }

        private void OnDestroy() { All.Remove(this); Frost.Release(this); }

        private void Update()
        {
            if (!ready) return;
            float dt = Time.deltaTime;
            // t advances on every client and drives idle sway, head scanning and eye flicker; only
            // MasterLogic is limited to U.Master.
            t += dt;
            if (U.Master) MasterLogic(dt);
            Frost.Tick(this, dt);
            // The wind loop runs once spawned and while alive; its last argument is 1.0 while
            // stalking and 0.9 otherwise.
            Snd.PlayLoop(wind, state != State.Spawn && !health.dead,
                2.0f, 2.0f, state == State.Stalk ? 1.0f : 0.9f);
        }

        private void LateUpdate()
        {
            if (!ready) return;
            // Copies the physics body's pose after the frame's updates, then poses joints on top
            // of it.
            visuals.position = erb.transform.position;
            visuals.rotation = erb.transform.rotation;
            Animate(Time.deltaTime);

            // Each ice block is moved onto its victim every frame; blocks whose player is no
            // longer found stay where they are.
            foreach (KeyValuePair<int, GameObject> p in ice)
            {
                PlayerAvatar v = U.Find(p.Key);
                if (p.Value && v) p.Value.transform.position = v.transform.position;
            }
        }

        private void FixedUpdate()
        {
            // The body re-uprights itself.
            if (!ready || !U.Master) return;
            // Torque toward upright scales with the sine of the tilt: at 30° the cross product has
            // length 0.5, giving 30 rad/s² of acceleration. Horizontal spin is damped by 10× and
            // yaw is left alone. The method skips kinematic, stunned or held bodies so those can
            // tumble freely.
            Rigidbody rb = erb.rb;
            if (!rb || rb.isKinematic || enemy.IsStunned() || erb.physGrabObject.playerGrabbing.Count > 0) return;
            Vector3 axis = Vector3.Cross(rb.transform.up, Vector3.up);
            Vector3 w = rb.angularVelocity;
            rb.AddTorque(axis * 60f - new Vector3(w.x, 0f, w.z) * 10f, ForceMode.Acceleration);
        }

        // ---------- logic ----------------------------------------------------

        private void MasterLogic(float dt)
        {
            // On the master stateTime grows here; on other clients Animate grows it instead, so
            // timed animation lines up on both.
            stateTime += dt;

            // A stun applied from outside, for example by HeavyHit, becomes the Stunned state on
            // the next tick from any state.
            if (enemy.IsStunned() && state != State.Stunned) SetState(State.Stunned);
            // Frost expiry and grab handling run before the switch, so a target taken from a grab
            // is acted on in the same tick.
            FrozenTick();
            GrabTick(dt);

            switch (state)
            {
                case State.Spawn:
                    // Spawn holds still for 2 s, then hands over to Roam.
                    if (stateImpulse) { stateImpulse = false; stateTimer = 2f; }
                    Halt();
                    if ((stateTimer -= dt) <= 0f) SetState(State.Roam);
                    break;

                case State.Roam:
                    // roamTimer = 0 forces Roam to choose a fresh point on its first tick; the
                    // cleared target is sent to other clients.
                    if (stateImpulse) { stateImpulse = false; roamTimer = 0f; target = null; SyncState(); }
                    if ((pickTimer -= dt) <= 0f)
                    {
                        pickTimer = 0.5f;
                        PlayerAvatar p = PickTarget();
                        // Breaking out skips Roam movement on the tick a target is found.
                        if (p) { target = p; SetState(State.Stalk); break; }
                    }
                    Roam(dt);
                    break;

                case State.Stalk:
                    // The first growl comes 3–7 s into stalking; later ones come every 6–12 s.
                    if (stateImpulse) { stateImpulse = false; growlTimer = Random.Range(3f, 7f); }
                    if ((pickTimer -= dt) <= 0f)
                    {
                        pickTimer = 0.5f;
                        PlayerAvatar p = PickTarget();
                        if (!p) { SetState(State.Roam); break; }
                        // A new target in the same state is sent with SyncState, because SetState
                        // would not fire.
                        if (p != target) { target = p; SyncState(); }
                    }
                    // Catches a target that became invalid between the 0.5 s re-picks.
                    if (!U.Valid(target)) { SetState(State.Roam); break; }

                    GoTo(target.transform.position, dt, Plugin.CfgSpeed.Value);
                    FaceMove(dt);

                    if ((growlTimer -= dt) <= 0f)
                    {
                        growlTimer = Random.Range(6f, 12f);
                        Event(EV_GROWL, -1);
                    }
                    // Starting a bite needs 1.35 m of reach, while the hit at 0.38 s accepts 1.9
                    // m, so a player stepping back slightly is still caught.
                    if (Time.time >= biteReady && InReach(target, 1.35f)) SetState(State.Bite);
                    break;

                case State.Bite:
                    // Bite timeline: stand still and face the target, resolve the hit once at 0.38
                    // s, return to Stalk at 0.95 s. The lunge in Animate uses the same timings.
                    if (stateImpulse) { stateImpulse = false; bitDone = false; }
                    Halt();
                    if (U.Valid(target)) Face(target.transform.position - erb.transform.position, dt, 14f);
                    if (!bitDone && stateTime >= 0.38f)
                    {
                        bitDone = true;
                        // The 2.5 s cooldown starts at the bite moment whether or not it lands,
                        // which leaves about 1.55 s of stalking after Bite ends.
                        biteReady = Time.time + 2.5f;
                        if (U.Valid(target) && InReach(target, 1.9f))
                        {
                            U.Hurt(target, Plugin.CfgBite.Value, enemy);
                            // Knockback is 3 along the flat direction away from the creature plus
                            // 1 upward.
                            target.ForceImpulse(
                                U.Flat(target.transform.position - erb.transform.position).normalized * 3f + Vector3.up * 1f);
                            Plugin.Log.LogInfo($"[Wendigo] Bit {target.playerName} ({Plugin.CfgBite.Value}).");
                            Event(EV_BITE, U.Id(target));
                            // A bite that lands on a frozen player shatters their ice.
                            if (frozenUntil.ContainsKey(U.Id(target))) Unfreeze(U.Id(target));
                        }
                    }
                    if (stateTime >= 0.95f) SetState(State.Stalk);
                    break;

                case State.Stunned:
                    if (stateImpulse) stateImpulse = false;
                    Halt();
                    // Returns to Stalk if a target is still held, otherwise Roam.
                    if (!enemy.IsStunned()) SetState(target ? State.Stalk : State.Roam);
                    break;
            }
        }

        /// <summary>
        /// Two passes. Frozen players within 30 m win first, nearest one, even beyond CfgSense.
        /// Otherwise the nearest valid player closer than CfgSense is chosen. With CfgSense 20 and
        /// players at 12 m and 25 m, the one at 12 m is picked. If none qualifies the result is
        /// null, and Stalk falls back to Roam.
        /// </summary>
        private PlayerAvatar PickTarget()
        {
            Vector3 me = erb.transform.position;
            PlayerAvatar frozen = null;
            float best = float.MaxValue;
            foreach (PlayerAvatar p in U.Players())
            {
                if (!U.Valid(p) || !frozenUntil.ContainsKey(U.Id(p))) continue;
                float d = Vector3.Distance(p.transform.position, me);
                if (d < 30f && d < best) { best = d; frozen = p; }
            }
            if (frozen) return frozen;
            best = Plugin.CfgSense.Value;
            foreach (PlayerAvatar p in U.Players())
            {
                if (!U.Valid(p)) continue;
                float d = Vector3.Distance(p.transform.position, me);
                if (d < best) { best = d; frozen = p; }
            }
            return frozen;
        }

        private bool InReach(PlayerAvatar p, float range)
        {
            Vector3 d = p.transform.position - erb.transform.position;
            // The vertical window is d.y + 0.5 within ±1.6, that is, from 2.1 m below to 1.1 m
            // above the body. A player 1 m above passes (1.5); one 1.2 m above fails (1.7).
            return Mathf.Abs(d.y + 0.5f) < 1.6f && U.Flat(d).magnitude < range;
        }

        private void Roam(float dt)
        {
            // A new point is chosen when the 25 s timer runs out or the point is within 1.5 m
            // horizontally. There are up to ten random tries for a non-truck level point more than
            // 8 m away. If all fail, the current position is kept, which counts as reached and
            // forces a new try next tick.
            if ((roamTimer -= dt) <= 0f || U.Flat(roamPoint - erb.transform.position).magnitude < 1.5f)
            {
                roamTimer = 25f;
                roamPoint = erb.transform.position;
                List<LevelPoint> pts = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
                if (pts != null && pts.Count > 0)
                {
                    for (int i = 0; i < 10; i++)
                    {
                        LevelPoint lp = pts[Random.Range(0, pts.Count)];
                        if (lp && !lp.Truck && Vector3.Distance(lp.transform.position, erb.transform.position) > 8f)
                        { roamPoint = lp.transform.position; break; }
                    }
                }
            }
            // Roaming moves at 70% of the stalking speed.
            GoTo(roamPoint, dt, Plugin.CfgSpeed.Value * 0.7f);
            FaceMove(dt);
        }

        private void GoTo(Vector3 p, float dt, float speed)
        {
            // The destination is refreshed at most every 0.4 s and snapped to the NavMesh within 2
            // m when possible. The speed override is reapplied on every call. pathTimer is shared
            // between Roam and Stalk.
            if ((pathTimer -= dt) <= 0f)
            {
                pathTimer = 0.4f;
                if (NavMesh.SamplePosition(p, out NavMeshHit hit, 2f, NavMesh.AllAreas)) p = hit.position;
                enemy.NavMeshAgent.SetDestination(p);
            }
            enemy.NavMeshAgent.OverrideAgent(speed, 6f, 0.5f);
        }

        private void Halt() { enemy.NavMeshAgent.Stop(0.2f); }

        private void FaceMove(float dt)
        {
            Vector3 heading = enemy.NavMeshAgent.AgentVelocity;
            // 0.04 squared means the agent must move faster than 0.2 m/s before the body turns to
            // follow it.
            if (heading.sqrMagnitude > 0.04f) Face(heading, dt, 5f);
        }

        private void Face(Vector3 dir, float dt, float speed)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) return;
            // The blend 1 − e^(−speed·dt) keeps turning independent of frame rate. At speed 5 and
            // 60 fps, about 8% of the remaining angle is closed each frame.
            transform.rotation = Quaternion.Slerp(transform.rotation,
                Quaternion.LookRotation(dir.normalized, Vector3.up),
                1f - Mathf.Exp(-speed * dt));
        }

        // ---------- being grabbed by players ----------------------------------

        private void GrabTick(float dt)
        {
            // Grabs must last 0.5 s without a break. The timer resets on release or stun, so short
            // repeated grabs never trigger it. When it fires, grabs are broken, the creature
            // growls and retargets the grabber unless it is mid-bite.
            if (erb.physGrabObject.playerGrabbing.Count == 0 || enemy.IsStunned()) { grabTime = 0f; return; }
            if ((grabTime += dt) < 0.5f) return;
            grabTime = 0f;
            PlayerAvatar attacker = U.BreakGrabs(erb.physGrabObject);
            Event(EV_GROWL, -1);
            if (attacker && state != State.Bite)
            {
                target = attacker;
                SyncState();
                if (state != State.Stalk) SetState(State.Stalk);
            }
        }

        // ---------- stun by heavy hit (fed by HeavyImpact) --------------------

        public void HeavyHit(PhysGrabObject by, float speed, Vector3 point)
        {
            // Ignored without a stun state, while already stunned, during Spawn, or when the
            // configured stun time is zero or less. The Stunned state itself follows on the next
            // MasterLogic tick.
            if (!enemy.HasStateStunned || enemy.IsStunned() || state == State.Spawn || Plugin.CfgStunTime.Value <= 0f) return;
            enemy.StateStunned.Set(Plugin.CfgStunTime.Value);
            Plugin.Log.LogInfo($"[Wendigo] Stunned by {by.name} ({by.rb.mass:0.0} kg at {speed:0.0} m/s).");
        }

        // ---------- frost (synced to everyone) --------------------------------

        private void FrozenTick()
        {
            if (frozenUntil.Count == 0) return;
            List<int> gone = null;
            // Expired or invalid ids are collected first and unfrozen afterwards, because Unfreeze
            // removes entries from the dictionary being iterated.
            foreach (KeyValuePair<int, float> p in frozenUntil)
                if (Time.time > p.Value || !U.Valid(U.Find(p.Key)))
                    (gone ?? (gone = new List<int>())).Add(p.Key);
            if (gone != null) foreach (int id in gone) Unfreeze(id);
        }

        // Anyone may report that their own player is frozen; the master ignores
        // claims about other players and anyone already frozen.
        internal void ReportFrozen(PlayerAvatar me)
        {
            if (U.MP) photonView.RPC("WendigoFrozenRPC", RpcTarget.MasterClient, U.Id(me));
            else WendigoFrozenRPC(U.Id(me));
        }

        [PunRPC]
        private void WendigoFrozenRPC(int viewId, PhotonMessageInfo info = default)
        {
            if (!U.Master) return;
            PlayerAvatar p = U.Find(viewId);
            if (!U.Valid(p)) return;
            if (U.MP && (p.photonView.Owner == null || info.Sender == null || p.photonView.Owner.ActorNumber != info.Sender.ActorNumber)) return;
            // A repeated report does not extend a freeze already running.
            if (frozenUntil.ContainsKey(viewId)) return;
            // With CfgFreezeTime 8 at Time.time 100, FrozenTick releases the player once Time.time
            // passes 108.
            frozenUntil[viewId] = Time.time + Plugin.CfgFreezeTime.Value;
            iceHits[viewId] = 0;
            Plugin.Log.LogInfo($"[Wendigo] {p.playerName} is frozen.");
            // Sent to all, including the master, so every client builds the ice block.
            if (U.MP) photonView.RPC("WendigoIceRPC", RpcTarget.All, viewId, true);
            else WendigoIceRPC(viewId, true);
        }

        // Called by the ice block when somebody hits it.
        internal void IceHit(int viewId)
        {
            // Counts blows per victim. With CfgIceHits 3, hits one and two crack the block (scale
            // 0.94, then 0.8836) and hit three shatters it.
            if (!frozenUntil.ContainsKey(viewId)) return;
            iceHits.TryGetValue(viewId, out int n);
            iceHits[viewId] = ++n;
            Plugin.Log.LogInfo($"[Wendigo] Ice hit {n}/{Plugin.CfgIceHits.Value}.");
            if (n >= Plugin.CfgIceHits.Value) Unfreeze(viewId);
            else Event(EV_CRACK, viewId);
        }

        private void Unfreeze(int viewId)
        {
            // Clears master bookkeeping before telling every client to remove the block and
            // release the player.
            frozenUntil.Remove(viewId);
            iceHits.Remove(viewId);
            if (U.MP) photonView.RPC("WendigoIceRPC", RpcTarget.All, viewId, false);
            else WendigoIceRPC(viewId, false);
        }

        [PunRPC]
        private void WendigoIceRPC(int viewId, bool on, PhotonMessageInfo info = default)
        {
            // Accepted only from the master.
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            PlayerAvatar p = U.Find(viewId);
            // Any existing block is removed first, so a repeated freeze replaces the block and
            // never stacks blocks.
            if (ice.TryGetValue(viewId, out GameObject g) && g) Destroy(g);
            ice.Remove(viewId);

            // Falls back to the creature's position when the player is not found.
            Vector3 at = p ? p.transform.position : erb.transform.position;
            if (on)
            {
                Snd.Play(Sounds.Freeze, at + Vector3.up, 1f, 1f);
                // Without the ice mesh no block is built, but the sound and the local freeze still
                // happen.
                if (PrefabBuilder.IcePart.Mesh != null)
                {
                    GameObject block = Kit.Prop("Wendigo Ice", PrefabBuilder.IcePart, at,
                        Quaternion.Euler(0f, Random.Range(0f, 360f), 0f), 1.15f);
                    // The trigger box is 0.95 × 1.9 × 0.95 and rises from the feet, roughly around
                    // a standing player.
                    BoxCollider c = block.AddComponent<BoxCollider>();
                    c.isTrigger = true;
                    c.size = new Vector3(0.95f, 1.9f, 0.95f);
                    c.center = new Vector3(0f, 0.95f, 0f);
                    IceBlock b = block.AddComponent<IceBlock>();
                    b.ai = this;
                    b.victimId = viewId;
                    ice[viewId] = block;
                }
                // Only the frozen player's own client applies the freeze to itself.
                if (p && p.isLocal) Frost.FreezeLocal(Plugin.CfgFreezeTime.Value);
            }
            else
            {
                Snd.Play(Sounds.Shatter, at + Vector3.up, 1f, 1f);
                if (p && p.isLocal) Frost.UnfreezeLocal();
            }
        }

        // ---------- state sync, events, death, spawn, debug -------------------

        private void SetState(State s)
        {
            // Entering the current state again does nothing, so entry setup is not repeated;
            // OnSpawn restarts Spawn by hand.
            if (s == state) return;
            ApplyState(s);
            SyncState();
        }

        private void SyncState()
        {
            // Sent to others only, since the master has already applied the state itself.
            if (U.MP) photonView.RPC("WendigoStateRPC", RpcTarget.Others, (int)state, U.Id(target));
        }

        [PunRPC]
        private void WendigoStateRPC(int s, int targetId, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            target = U.Find(targetId);
            // The target is updated even when the state is unchanged, which is how retarget-only
            // syncs arrive.
            if (s != (int)state) ApplyState((State)s);
        }

        private void ApplyState(State s)
        {
            // Runs on master and clients alike: it resets the state timers, arms the entry setup
            // and plays the entry sound.
            State from = state;
            state = s;
            stateImpulse = true;
            stateTimer = 0f;
            stateTime = 0f;
            if (U.Master) Plugin.Log.LogInfo($"[Wendigo] {from} -> {s}");

            Vector3 at = erb.transform.position + Vector3.up * 1.2f;
            switch (s)
            {
                case State.Stunned: Snd.Play(Sounds.Stun, at, 1f, 1f); break;
                case State.Bite: Snd.Play(Sounds.Growl, at, 0.7f, 1.2f); break;
                // Growls only when coming from Roam, not when returning to Stalk from Bite or
                // Stunned.
                case State.Stalk: if (from == State.Roam) Snd.Play(Sounds.Growl, at, 0.8f, 1.0f); break;
            }
        }

        private void Event(int ev, int viewId)
        {
            if (U.MP) photonView.RPC("WendigoEventRPC", RpcTarget.All, ev, viewId);
            else WendigoEventRPC(ev, viewId);
        }

        [PunRPC]
        private void WendigoEventRPC(int ev, int viewId, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            Vector3 at = erb.transform.position + Vector3.up * 1.6f;
            switch (ev)
            {
                // jaw = 1 opens the mouth fully; Animate lowers it by 1.2 per second, so it closes
                // in about 0.83 s.
                case EV_GROWL: Snd.Play(Sounds.Growl, at, 0.9f, 1f); jaw = 1f; break;
                case EV_BITE:
                    Snd.Play(Sounds.Bite, at, 1f, 1f); jaw = 1f;
                    PlayerAvatar v = U.Find(viewId);
                    // Only the bitten player's own client shakes.
                    if (v && v.isLocal) U.Shake(v.transform.position, 6f, 0.4f, 0f, 5f);
                    break;
                case EV_CRACK:
                    PlayerAvatar w = U.Find(viewId);
                    Snd.Play(Sounds.Crack, (w ? w.transform.position : at) + Vector3.up, 1f, 1f);
                    // Each crack shrinks the ice block by 6% on every client.
                    if (ice.TryGetValue(viewId, out GameObject g) && g) g.transform.localScale *= 0.94f;
                    break;
            }
        }

        private void OnSpawn()
        {
            // Resets the stride origin so the spawn jump is not animated as walking.
            if (erb) lastVisPos = erb.transform.position;
            Frost.RefreshLights();
            if (!U.Master) return;

            // A spawn made by DebugBring keeps its position; any other spawn is moved
            // to a quiet point, or to a regular enemy spawn point.
            bool at = Time.time < SkipTeleportUntil;
            // The debug window is used once and then cleared.
            if (at) SkipTeleportUntil = 0f;
            if (!at && Plugin.TryQuietPoint(Vector3.zero, 0f, 999f, out Vector3 fresh))
            { enemy.EnemyTeleported(fresh); at = true; }
            if (!at) at = SemiFunc.EnemySpawn(enemy);
            // If no placement worked, target and state are left unchanged.
            if (!at) return;

            target = null;
            Plugin.Log.LogInfo($"[Wendigo] Spawned at {erb.transform.position}");
            if (state == State.Spawn)
            {
                // Already in the spawn state: restart it.
                stateImpulse = true;
                stateTimer = 0f;
                stateTime = 0f;
                // SetState would skip the same state, so the restart is done by hand and synced.
                SyncState();
            }
            else SetState(State.Spawn);
        }

        internal void DebugBring(Vector3 pos)
        {
            EnemyParent parent = enemy.EnemyParent;
            if (parent && !parent.Spawned)
            {
                // The window is set before Spawn so the OnSpawn it triggers keeps the given
                // position.
                SkipTeleportUntil = Time.time + 5f;
                parent.Spawn();
            }
            enemy.EnemyTeleported(pos);
            target = null;
            SetState(State.Spawn);
        }

        private void OnHurt() { Snd.Play(Sounds.Hurt, erb.transform.position + Vector3.up * 1.4f, 0.9f, 1f); }

        /// <summary>
        /// Sound and particles play on every client. Only the master releases every frozen player,
        /// copying the keys first because Unfreeze edits the dictionary, and then despawns.
        /// </summary>
        private void OnDeath()
        {
            Vector3 at = erb.transform.position;
            Snd.Play(Sounds.Death, at + Vector3.up, 1f, 1f);
            if (particles)
            {
                particles.position = at + Vector3.up * 0.8f;
                foreach (ParticleSystem ps in particles.GetComponentsInChildren<ParticleSystem>(true)) ps.Play();
            }
            if (!U.Master) return;
            foreach (int id in new List<int>(frozenUntil.Keys)) Unfreeze(id);
            enemy.EnemyParent.Despawn();
        }

        internal bool SeesLocal(Vector3 cam, float range, out float dist)
        {
            // dist stays 999 when the creature cannot see: during Spawn, while stunned, when dead,
            // or with no head joint.
            dist = 999f;
            if (state == State.Spawn || state == State.Stunned || health.dead) return false;
            if (!J.TryGetValue("head", out Transform head)) return false;
            // The eye is taken 0.15 m in front of the head along the body's facing.
            Vector3 eye = head.position + visuals.forward * 0.15f;
            dist = Vector3.Distance(eye, cam);
            return dist <= range && !U.Blocked(eye, cam, losMask);
        }

        internal Vector3 Position => erb ? erb.transform.position : transform.position;
        internal Light EyeLight => eyeLight;

        // ---------- animation -------------------------------------------------

        private void P(string j, float x, float y = 0f, float z = 0f) { pose[j] = new Vector3(x, y, z); }

        /// <summary>
        /// Moves a joint's angles toward a target by weight w: 0 keeps the base pose, 1 replaces
        /// it, and a missing joint starts from zero.
        /// </summary>
        private void Blend(string j, float x, float y, float z, float w)
        {
            Vector3 cur = pose.TryGetValue(j, out Vector3 c) ? c : Vector3.zero;
            pose[j] = Vector3.Lerp(cur, new Vector3(x, y, z), w);
        }

        private void Animate(float dt)
        {
            if (dt <= 0f) return;
            if (!U.Master) stateTime += dt;

            Vector3 pos = erb.transform.position;
            // Movement is measured from the visual position on the flat plane, so it works on
            // clients without the master's agent data.
            Vector3 vel = U.Flat(pos - lastVisPos);
            lastVisPos = pos;
            float speed = vel.magnitude / dt;
            // Jumps faster than 15 m/s, such as teleports, are treated as standing still.
            if (speed > 15f) { speed = 0f; vel = Vector3.zero; }
            bodySpeed = U.Damp(bodySpeed, speed, 6f, dt);
            // walk scales limb swing and is full at 1.6 m/s of smoothed speed.
            float walk = Mathf.Clamp01(bodySpeed / 1.6f);
            // The stride keeps pace with the real body speed (1.9 m per cycle).
            walkPhase += (vel.magnitude / 1.9f) * Mathf.PI * 2f;
            float lift = Mathf.Sin(walkPhase);
            float rise = Mathf.Cos(walkPhase);
            // The sine of the phase changes sign twice per cycle, so one step sound plays every
            // 0.95 m once walking passes 0.2.
            if (walk > 0.2f && Mathf.Sign(lift) != Mathf.Sign(lastStepSin))
                Snd.Play(Sounds.Step, pos - Vector3.up * 0.45f, 0.55f, Random.Range(0.85f, 1.1f));
            lastStepSin = lift;

            pose.Clear();
            float idle = Mathf.Sin(t * 1.7f);

            P("pelvis", 12f, 6f * walk * lift, 0f);
            P("torso", 30f + 2f * idle, -8f * walk * lift, 4f);
            P("thigh_l", -18f - 22f * walk * lift, 0f, 0f);
            P("thigh_r", -18f + 22f * walk * lift, 0f, 0f);
            P("shin_l", 36f + 22f * walk * Mathf.Max(0f, rise), 0f, 0f);
            P("shin_r", 36f + 22f * walk * Mathf.Max(0f, -rise), 0f, 0f);
            // Keep the hind feet planted against the ground.
            P("meta_l", -26f - 0.6f * (pose["thigh_l"].x + 18f), 0f, 0f);
            P("meta_r", -26f - 0.6f * (pose["thigh_r"].x + 18f), 0f, 0f);
            P("upperarm_l", -24f + 16f * walk * lift, 0f, 10f);
            P("forearm_l", -30f - 8f * idle, 0f, 0f);
            P("hand_l", -12f, 0f, 0f);
            P("upperarm_r", -36f - 16f * walk * lift, 0f, -8f);
            P("forearm_r", -36f - 8f * idle, 0f, 0f);
            P("hand_r", -18f, 0f, 0f);

            float yaw = 0f, pitch = -36f;
            if (U.Valid(target) && (state == State.Stalk || state == State.Bite))
            {
                // The head aims at the target in the body's local space. Yaw is clamped to ±60°,
                // and pitch starts from the resting −36° and is clamped to −75…10. A target
                // straight ahead at head height leaves pitch at −36.
                Vector3 d = visuals.InverseTransformDirection(U.Body(target) + Vector3.up * 0.5f - J["head"].position);
                yaw = Mathf.Clamp(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, -60f, 60f);
                pitch = Mathf.Clamp(-36f - Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg, -75f, 10f);
            }
            // Roaming or spawning overrides the aim with a slow ±35° look-around.
            if (state == State.Roam || state == State.Spawn) yaw = 35f * Mathf.Sin(t * 0.6f);
            headYaw = U.Damp(headYaw, yaw, 4f, dt);
            headPitch = U.Damp(headPitch, pitch, 4f, dt);
            P("head", headPitch + 3f * Mathf.Sin(t * 3.1f), headYaw, -6f);

            jaw = Mathf.Max(0f, jaw - dt * 1.2f);
            // The mouth opens from 8° at rest to 38° at jaw = 1; the cases below may override it.
            float mouth = 8f + 30f * Mathf.Clamp01(jaw);
            float u = stateTime;
            switch (state)
            {
                case State.Bite:
                    // The lunge weight is the product of two U.Smooth terms over 0.1–0.38 s and
                    // 0.5–0.9 s of stateTime. It peaks around the 0.38 s hit in MasterLogic and is
                    // gone by the 0.95 s exit.
                    float a = U.Smooth(0.1f, 0.38f, u) * (1f - U.Smooth(0.5f, 0.9f, u));
                    Blend("torso", 55f, 0f, 0f, a);
                    Blend("pelvis", 20f, 0f, 0f, a);
                    Blend("upperarm_l", -85f, 0f, 20f, a);
                    Blend("upperarm_r", -85f, 0f, -20f, a);
                    Blend("forearm_l", -50f, 0f, 0f, a);
                    Blend("forearm_r", -50f, 0f, 0f, a);
                    mouth = Mathf.Lerp(mouth, u < 0.36f ? 48f : 4f, U.Smooth(0.05f, 0.3f, u));
                    break;
                case State.Stunned:
                    float f = U.Smooth(0f, 0.4f, u);
                    Blend("torso", 50f, 10f * Mathf.Sin(t * 4f), 8f * Mathf.Sin(t * 3f), f);
                    Blend("head", -10f + 15f * Mathf.Sin(t * 6f), 25f * Mathf.Sin(t * 2.5f), 15f * Mathf.Sin(t * 5f), f);
                    Blend("thigh_l", -40f, 0f, 0f, f); Blend("thigh_r", -40f, 0f, 0f, f);
                    Blend("shin_l", 75f, 0f, 0f, f); Blend("shin_r", 75f, 0f, 0f, f);
                    Blend("upperarm_l", 5f, 0f, 15f, f); Blend("upperarm_r", 5f, 0f, -15f, f);
                    mouth = 25f;
                    break;
                case State.Spawn:
                    // The hunched spawn pose fades out between 0.6 s and 2 s into Spawn.
                    float r = 1f - U.Smooth(0.6f, 2f, u);
                    Blend("torso", 70f, 0f, 0f, r);
                    Blend("head", 20f, 0f, 0f, r);
                    break;
            }
            // The jaw is written after the switch so state overrides of mouth take effect.
            P("jaw", mouth, 0f, 0f);

            // Only joints present in J are posed; extra pose keys are ignored.
            foreach (KeyValuePair<string, Vector3> p in pose)
                if (J.TryGetValue(p.Key, out Transform tr)) tr.localRotation = Quaternion.Euler(p.Value);

            // The body dips by up to 2.5 cm with |cos| of the stride, twice per cycle.
            model.localPosition = new Vector3(0f, -0.6f - 0.025f * walk * Mathf.Abs(rise), 0f);

            // Stunned eyes flicker between 0.6 and 0.1 by Perlin noise; Stalk and Bite glow at
            // 1.3, other states at 0.9, and Spawn ramps in from 0.3 s to 1.8 s.
            float glow = state == State.Stunned
                ? (Mathf.PerlinNoise(t * 12f, 0f) > 0.5f ? 0.6f : 0.1f)
                : (state == State.Stalk || state == State.Bite ? 1.3f : 0.9f);
            if (state == State.Spawn) glow = U.Smooth(0.3f, 1.8f, u);
            eyeGlow = U.Damp(eyeGlow, glow, 6f, dt);
            // The eye light's intensity is 1.2 times the smoothed glow.
            if (eyeLight) eyeLight.intensity = 1.2f * eyeGlow;
        }
    }
}
