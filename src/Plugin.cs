using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using REPOLib.Objects.Sdk;
namespace Wendigo
{
    /// <summary>
    /// WENDIGO: an enemy registered through REPOLib. Binds its settings, builds and registers its
    /// prefab, spawns an optional bonus copy per level and offers the host a debug spawn key.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "zenmelia.repo.wendigo";
        public const string NAME = "Wendigo";
        public const string VERSION = "1.1.1";

        internal const int DefaultTier = 3;
        internal const KeyCode DefaultKey = KeyCode.F6;
        // ---- Configuration -----------------------------------------------------------------
        internal static ConfigEntry<int> CfgHealth;
        internal static ConfigEntry<int> CfgBite;
        internal static ConfigEntry<int> CfgIceHits;
        internal static ConfigEntry<float> CfgSpare, CfgBiteCooldown;
        // ---- Balance revisions -------------------------------------------------------------
        // A value still sitting on an old default moves to the new one; a value somebody edited
        // is kept. One bump per revision, edits or not.
        private static ConfigEntry<int> balance;
        private const int BalanceVersion = 2;
        internal static ConfigEntry<float> CfgSpeed, CfgSightRange, CfgSightAngle,
            CfgHearSprint, CfgHearWalk, CfgHearCrouch, CfgGiveUp, CfgSearch;
        internal static ConfigEntry<float> CfgFrostRange, CfgGazeAngle, CfgFillFar, CfgFillNear,
            CfgDecay, CfgSlow;
        internal static ConfigEntry<float> CfgFreezeTime, CfgStunTime, CfgHeavyMass, CfgHeavySpeed,
            CfgDimRange, CfgDim;
        internal static ConfigEntry<float> CfgIceHitSpeed;
        private static void BindModConfig(ConfigFile c)
        {
            CfgHealth = c.Bind(NAME, "Health", 300, new ConfigDescription(
                "Hit points.", new AcceptableValueRange<int>(10, 3000)));
            CfgSpeed = c.Bind(NAME, "Speed", 2f, new ConfigDescription(
                "Walking speed (m/s). It never runs.", new AcceptableValueRange<float>(0.5f, 8f)));
            CfgBite = c.Bind(NAME, "BiteDamage", 30, new ConfigDescription(
                "Damage of its bite.", new AcceptableValueRange<int>(0, 200)));
            CfgSightRange = c.Bind("Senses", "SightRange", 14f, new ConfigDescription(
                "Sees a player in front of it (field of view below, clear line of sight) within this range (m).",
                new AcceptableValueRange<float>(2f, 60f)));
            CfgSightAngle = c.Bind("Senses", "SightAngle", 100f, new ConfigDescription(
                "Width of its field of view (degrees).",
                new AcceptableValueRange<float>(20f, 360f)));
            CfgHearSprint = c.Bind("Senses", "HearSprint", 10f, new ConfigDescription(
                "Hears a sprinting player through walls within this range (m).",
                new AcceptableValueRange<float>(0f, 60f)));
            CfgHearWalk = c.Bind("Senses", "HearWalk", 4f, new ConfigDescription(
                "Hears a walking player through walls within this range (m).",
                new AcceptableValueRange<float>(0f, 60f)));
            CfgHearCrouch = c.Bind("Senses", "HearCrouch", 1.5f, new ConfigDescription(
                "Hears a player moving crouched within this range (m). A player standing still makes no noise.",
                new AcceptableValueRange<float>(0f, 60f)));
            CfgGiveUp = c.Bind("Senses", "GiveUpTime", 5f, new ConfigDescription(
                "Once it neither sees nor hears its prey, it walks to the last place it noticed it and gives up after this long (s)...",
                new AcceptableValueRange<float>(1f, 60f)));
            CfgSearch = c.Bind("Senses", "SearchTime", 4f, new ConfigDescription(
                "...or after looking around there for this long (s).",
                new AcceptableValueRange<float>(0f, 60f)));

            CfgFrostRange = c.Bind("Gaze", "Range", 6f, new ConfigDescription(
                "Your frost gauge fills while it looks at you (within the angle below, clear line of sight) within this range (m)...",
                new AcceptableValueRange<float>(1f, 40f)));
            CfgGazeAngle = c.Bind("Gaze", "Angle", 70f, new ConfigDescription(
                "...inside this cone around the direction its head faces (degrees)...",
                new AcceptableValueRange<float>(10f, 360f)));
            CfgFillFar = c.Bind("Gaze", "FillTimeFar", 15f, new ConfigDescription(
                "...in this time at the edge of the range (s)...",
                new AcceptableValueRange<float>(1f, 60f)));
            CfgFillNear = c.Bind("Gaze", "FillTimeNear", 7f, new ConfigDescription(
                "...and in this time at 2 m (s).",
                new AcceptableValueRange<float>(0.5f, 60f)));
            CfgDecay = c.Bind("Gaze", "DecayTime", 2.5f, new ConfigDescription(
                "A full gauge empties in this time once it no longer looks at you (s).",
                new AcceptableValueRange<float>(0.5f, 60f)));
            CfgSlow = c.Bind("Gaze", "SlowFromHalf", 0.8f, new ConfigDescription(
                "Speed multiplier once the gauge is half full.", new AcceptableValueRange<float>(0.1f, 1f)));
            CfgFreezeTime = c.Bind("Frost", "FreezeTime", 4f, new ConfigDescription(
                "A full gauge traps you in ice this long (s).",
                new AcceptableValueRange<float>(0.5f, 30f)));
            CfgIceHits = c.Bind("Frost", "IceHits", 2, new ConfigDescription(
                "Hits with an object (thrown or swung) a teammate needs to break the ice.",
                new AcceptableValueRange<int>(1, 10)));
            CfgIceHitSpeed = c.Bind("Frost", "IceHitSpeed", 2.5f, new ConfigDescription(
                "Minimum speed of the object for a hit on the ice (m/s).",
                new AcceptableValueRange<float>(0.5f, 20f)));
            CfgDimRange = c.Bind("Atmosphere", "LightDimRange", 7f, new ConfigDescription(
                "Lights within this range of it dim (m, 0 = off).",
                new AcceptableValueRange<float>(0f, 30f)));
            CfgDim = c.Bind("Atmosphere", "LightDimMin", 0.2f, new ConfigDescription(
                "Brightness left to the lights right next to it (0-1).",
                new AcceptableValueRange<float>(0f, 1f)));
            CfgStunTime = c.Bind("Counterplay", "StunTime", 5f, new ConfigDescription(
                "A heavy hit stuns it this long (s).", new AcceptableValueRange<float>(0f, 30f)));
            CfgHeavyMass = c.Bind("Counterplay", "HeavyMass", 2f, new ConfigDescription(
                "A heavy hit = a thrown or swung object of at least this mass (kg)...",
                new AcceptableValueRange<float>(0.1f, 50f)));
            CfgHeavySpeed = c.Bind("Counterplay", "HeavySpeed", 4f, new ConfigDescription(
                "...hitting it at least this fast (m/s).", new AcceptableValueRange<float>(0.5f, 30f)));
            CfgBiteCooldown = c.Bind(NAME, "BiteCooldown", 3f, new ConfigDescription(
                "Time between two bites (s).", new AcceptableValueRange<float>(0.5f, 30f)));
            CfgSpare = c.Bind(NAME, "SpareTime", 10f, new ConfigDescription(
                "After biting someone it leaves them alone this long: it walks away and its gaze no longer freezes them (s).",
                new AcceptableValueRange<float>(0f, 120f)));

            balance = c.Bind("Internal", "BalanceVersion", 0, new ConfigDescription(
                "Do not edit: lets an update move the values you never changed to its new defaults."));
            if (balance.Value < BalanceVersion)
            {
                // First move: these values were still at the generation-1 defaults.
                Rebalance(CfgHealth, 350);
                Rebalance(CfgBite, 45);
                Rebalance(CfgSightRange, 16f);
                Rebalance(CfgSightAngle, 110f);
                Rebalance(CfgHearSprint, 12f);
                Rebalance(CfgHearWalk, 6f);
                Rebalance(CfgHearCrouch, 2f);
                Rebalance(CfgGiveUp, 6f);
                Rebalance(CfgFrostRange, 7f);
                Rebalance(CfgFillFar, 12f);
                Rebalance(CfgFillNear, 5f);
                Rebalance(CfgDecay, 3f);
                Rebalance(CfgSlow, 0.7f);
                Rebalance(CfgFreezeTime, 5f);
                balance.Value = BalanceVersion;
            }
            HeavyImpact.MinMass = CfgHeavyMass.Value;
            HeavyImpact.MinSpeed = CfgHeavySpeed.Value;
        }

        private static void Rebalance<T>(ConfigEntry<T> e, T oldDefault)
        {
            if (EqualityComparer<T>.Default.Equals(e.Value, oldDefault))
                e.Value = (T)e.DefaultValue;
        }
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        // ---- Spawn --------------------------------------------------------------------------
        internal static ConfigEntry<int> CfgPoolWeight, CfgSpawnChance;
        internal static ConfigEntry<int> CfgDifficulty;
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // ---- Where the monster lives
            CfgSpawnChance = Config.Bind("Spawn", "BonusChance", 0, new ConfigDescription(
                "Optional extra copy ON TOP of the level's monsters: chance (%) per level, only if the normal draw did not pick it. 0 = off.",
                new AcceptableValueRange<int>(0, 100)));
            CfgPoolWeight = Config.Bind("Spawn", "PoolWeight", 100, new ConfigDescription(
                "Weight in the game's normal monster draw: it takes the place of a vanilla pick, never adds one. 100 = as likely as a standard vanilla monster, 0 = never drawn. Needs a restart.",
                new AcceptableValueRange<int>(0, 300)));
            CfgDifficulty = Config.Bind("Spawn", "DifficultyTier", DefaultTier, new ConfigDescription(
                "Enemy tier (1-3): size of the orb it drops. Needs a restart.",
                new AcceptableValueRange<int>(1, 3)));
            CfgDebugSpawn = Config.Bind("Debug", "EnableSpawnKey", false,
                "Host only: the key brings the Wendigo 4 m in front of you (or spawns it).");
            CfgDebugSpawnKey = Config.Bind("Debug", "SpawnKey", DefaultKey, "Debug spawn key.");
            BindModConfig(Config);
            Lang.Bind(Config);
            harmony = new Harmony(GUID);
            harmony.PatchAll(typeof(Plugin).Assembly);
            try
            {
                Kit.Init();
                Prefab = PrefabBuilder.Build();
                Register();
                Log.LogInfo($"Wendigo v{VERSION} loaded: enemy prefab built and registered with REPOLib.");
            }
            catch (Exception e)
            {
                Log.LogError("Failed to build/register the Wendigo: " + e);
            }
        }
        private Harmony harmony;

        internal const float MinPlayerDistance = 15f;
        internal static EnemySetup Setup;
        internal static GameObject Prefab;

        private static void Register()
        {
            Setup = ScriptableObject.CreateInstance<EnemySetup>();
            Setup.name = "Enemy - Wendigo";
            Setup.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Setup.status = EnemySetup.Status.Live;
            Setup.spawnObjects = new List<PrefabRef>();
            Setup.levelsCompletedCondition = false;
            Setup.levelsCompletedMin = 0;
            Setup.levelsCompletedMax = 10;
            var rarity = ScriptableObject.CreateInstance<RarityPreset>();
            rarity.name = "Wendigo Rarity";
            rarity.chance = CfgPoolWeight.Value;   // out of the sum of the level's monsters' chances (vanilla: 100 each)
            rarity.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Setup.rarityPreset = rarity;
            var content = ScriptableObject.CreateInstance<EnemyContent>();
            content.name = NAME;
            content.hideFlags = HideFlags.DontUnloadUnusedAsset;
            AccessTools.Field(typeof(EnemyContent), "_setup").SetValue(content, Setup);
            AccessTools.Field(typeof(EnemyContent), "_spawnObjects").SetValue(content, new List<GameObject> { Prefab });
            REPOLib.Modules.Enemies.RegisterEnemy(content);
        }

        private static GameObject holder;

        /// An inactive, hidden object kept across scenes.
        internal static GameObject Holder
        {
            get
            {
                if (holder == null)
                {
                    holder = new GameObject("WendigoPrefabHolder");
                    holder.SetActive(false);
                    holder.hideFlags = HideFlags.HideAndDontSave;
                    DontDestroyOnLoad(holder);
                }
                return holder;
            }
        }
        private float nextSpawnTry;
        private bool rolled;
        private LevelGenerator handledLevel;

        private void Update()
        {
            BonusSpawnTick();
            DebugKeyTick();
            Lang.Tick();
        }
        private float levelReadyTime = -1f;

        /// One host-side optional bonus copy per level, OFF by default (BonusChance). Waits 4 s
        /// after the level is generated, rolls once, and spawns only if no Wendigo exists yet.
        private void BonusSpawnTick()
        {
            if (Setup == null) return;
            var level = LevelGenerator.Instance;
            if (!level || !level.Generated) { levelReadyTime = -1f; return; }
            if (level == handledLevel) return;
            try
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) { handledLevel = level; return; }
                if (levelReadyTime < 0f)
                {
                    levelReadyTime = Time.time;
                    rolled = false;
                    nextSpawnTry = 0f;
                    return;
                }
                var waited = Time.time - levelReadyTime;
                if (waited < 4f || Time.time < nextSpawnTry) return;
                nextSpawnTry = Time.time + 1f;
                if (WendigoAI.Existing() != null) { handledLevel = level; return; }
                if (!rolled)
                {
                    rolled = true;
                    if (UnityEngine.Random.Range(0, 100) >= CfgSpawnChance.Value) { handledLevel = level; return; }
                }
                if (!TryQuietPoint(Vector3.zero, 0f, 999f, out var pos))
                {
                    if (waited >= 29f) handledLevel = level;
                    return;
                }
                handledLevel = level;
                WendigoAI.SkipTeleportUntil = Time.time + 5f;
                REPOLib.Modules.Enemies.SpawnEnemy(Setup, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), false);
                Log.LogInfo($"[{NAME}] Bonus copy spawned at {pos}.");
            }
            catch (Exception e)
            {
                handledLevel = level;
                Log.LogError("[Wendigo] Level spawn failed: " + e);
            }
        }

        /// A random level point at least MinPlayerDistance from every active player (after 45
        /// draws any point will do) and, when from is set, between minD and maxD of it.
        /// False if the level has no point list or no point fits.
        internal static bool TryQuietPoint(Vector3 from, float minD, float maxD, out Vector3 pos)
        {
            pos = Vector3.zero;
            var points = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
            if (points == null || points.Count == 0) return false;
            var players = SemiFunc.PlayerGetList();
            for (var attempt = 0; attempt < 60; attempt++)
            {
                var p = points[UnityEngine.Random.Range(0, points.Count)];
                if (!p || p.Truck) continue;
                var v = p.transform.position;
                if (from != Vector3.zero)
                {
                    var d = Vector3.Distance(from, v);
                    if (d < minD || d > maxD) continue;
                }
                var ok = true;
                if (players != null) foreach (var player in players)
                    { if (!player || player.isDisabled) continue;
                        if (Vector3.Distance(player.transform.position, v) < MinPlayerDistance) { ok = false; break; } }
                if (ok || attempt >= 45) { pos = v + Vector3.up * 0.1f; return true; }
            }
            return false;
        }

        // ---- Debug: spawn in front of the host ---------------------------------------------
        internal static ConfigEntry<bool> CfgDebugSpawn;
        internal static ConfigEntry<KeyCode> CfgDebugSpawnKey;
        private float lastDebugSpawn = -10f;
        private void DebugKeyTick()
        {
            if (!CfgDebugSpawn.Value || Setup == null) return;
            if (!Input.GetKeyDown(CfgDebugSpawnKey.Value)) return;
            if (Time.unscaledTime - lastDebugSpawn < 0.75f) return;
            lastDebugSpawn = Time.unscaledTime;
            try
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer()) { Log.LogInfo("[Debug] Only the host can spawn the Wendigo."); return; }
                if (!SemiFunc.RunIsLevel() || PlayerAvatar.instance == null) { Log.LogInfo("[Debug] Spawn key only works inside a level."); return; }
                var t = PlayerAvatar.instance.transform;
                // Feet on the ground, facing the host.
                var fwd = Vector3.ProjectOnPlane(t.forward, Vector3.up).normalized;
                var pos = t.position + fwd * 4f + Vector3.up * 0.2f;
                if (NavMesh.SamplePosition(pos, out var hit, 3f, NavMesh.AllAreas)) pos = hit.position + Vector3.up * 0.1f;
                var existing = WendigoAI.Existing();
                if (existing != null)
                {
                    existing.DebugBring(pos);
                    Log.LogInfo($"[Debug] {NAME} brought to {pos}.");
                }
                else
                {
                    WendigoAI.SkipTeleportUntil = Time.time + 5f;
                    REPOLib.Modules.Enemies.SpawnEnemy(Setup, pos, Quaternion.LookRotation(-fwd), false);
                    handledLevel = LevelGenerator.Instance;
                    Log.LogInfo($"[Debug] {NAME} spawned at {pos}.");
                }
            }
            catch (Exception e) { Log.LogError("[Debug] Spawn failed: " + e); }
        }
    }
}
