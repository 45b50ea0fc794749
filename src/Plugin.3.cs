/*
 * Awake binds all settings, applies Harmony patches, builds the enemy prefab and registers it with
 * REPOLib through an EnemySetup whose draw weight comes from PoolWeight. Each frame, Update runs
 * the bonus-copy check, the debug key and Lang.Tick. The bonus check is host-only and waits until
 * a level is generated. It rolls once per level and spawns at a point away from players found by
 * TryQuietPoint. The bonus check and the debug key share handledLevel, which marks a level as
 * already dealt with, so a debug spawn also ends that level's bonus roll.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Audio;
using Photon.Pun;
using ExitGames.Client.Photon;
using REPOLib;
using REPOLib.Objects.Sdk;

namespace Wendigo
{
    // Plugin entry: binds the config, builds and registers the enemy, rolls an optional bonus
    // copy per level and handles the debug spawn key.
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id in Awake.
        /// </summary>
        public const string GUID = "zenmelia.repo.wendigo";
        public const string NAME = "Wendigo";
        public const string VERSION = "1.0.0";

        /// <summary>
        /// Default for the DifficultyTier setting, which accepts 1 to 3.
        /// </summary>
        internal const int DefaultTier = 3;
        internal const KeyCode DefaultKey = KeyCode.F6;

        // Config (values below are the shipped defaults).
        internal static ConfigEntry<int> CfgHealth, CfgBite, CfgIceHits;
        internal static ConfigEntry<float> CfgSpeed, CfgSense;
        internal static ConfigEntry<float> CfgFrostRange, CfgFillFar, CfgFillNear, CfgDecay, CfgSlow, CfgFreezeTime;
        internal static ConfigEntry<float> CfgStunTime, CfgHeavyMass, CfgHeavySpeed;
        internal static ConfigEntry<float> CfgDimRange, CfgDim;      // atmosphere: dim nearby lights
        internal static ConfigEntry<float> CfgIceHitSpeed;          // min speed of a teammate's object hit on the ice

        /// <summary>
        /// Both are set first thing in Awake, so static code can log through Log afterwards.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        internal static ConfigEntry<int> CfgPoolWeight;
        internal static ConfigEntry<int> CfgSpawnChance;
        internal static ConfigEntry<int> CfgDifficulty;
        internal static ConfigEntry<bool> CfgDebugSpawn;
        internal static ConfigEntry<KeyCode> CfgDebugSpawnKey;

        /// <summary>
        /// TryQuietPoint rejects points closer than this to any player who is not disabled, except
        /// during its last tries.
        /// </summary>
        internal const float MinPlayerDistance = 15f;

        /// <summary>
        /// Stays null if the build throws before Register runs; both spawn paths in Update then
        /// return at once, so nothing is spawned.
        /// </summary>
        internal static EnemySetup Setup;
        /// <summary>
        /// Lang.Tick writes the localized name into this prefab's EnemyParent once a second.
        /// </summary>
        internal static GameObject Prefab;

        /// <summary>
        /// Each value is limited by its AcceptableValueRange, and values outside it are clamped by
        /// BepInEx.
        /// </summary>
        static void BindModConfig(ConfigFile c)
        {
            CfgHealth = c.Bind(NAME, "Health", 350, new ConfigDescription("Hit points.", new AcceptableValueRange<int>(10, 3000)));
            CfgSpeed  = c.Bind(NAME, "Speed",  2f,  new ConfigDescription("Walking speed (m/s). It never runs.", new AcceptableValueRange<float>(0.5f, 8f)));
            CfgSense  = c.Bind(NAME, "SenseRange", 20f, new ConfigDescription("Senses the nearest player through walls within this range (m).", new AcceptableValueRange<float>(5f, 80f)));
            CfgBite   = c.Bind(NAME, "BiteDamage", 45, new ConfigDescription("Damage of its bite.", new AcceptableValueRange<int>(0, 200)));
            CfgFrostRange = c.Bind("Frost", "Range", 10f, new ConfigDescription("Your frost gauge fills while it sees you within this range (m)...", new AcceptableValueRange<float>(2f, 40f)));
            CfgFillFar    = c.Bind("Frost", "FillTimeFar", 12f, new ConfigDescription("...in this time at the edge of the range (s)...", new AcceptableValueRange<float>(1f, 60f)));
            CfgFillNear   = c.Bind("Frost", "FillTimeNear", 4f, new ConfigDescription("...and in this time at 2 m (s).", new AcceptableValueRange<float>(0.5f, 60f)));
            CfgDecay      = c.Bind("Frost", "DecayTime", 5f, new ConfigDescription("A full gauge empties in this time once out of its sight (s).", new AcceptableValueRange<float>(0.5f, 60f)));
            CfgSlow       = c.Bind("Frost", "SlowFromHalf", 0.7f, new ConfigDescription("Speed multiplier once the gauge is half full.", new AcceptableValueRange<float>(0.1f, 1f)));
            CfgFreezeTime = c.Bind("Frost", "FreezeTime", 5f, new ConfigDescription("A full gauge traps you in ice this long (s).", new AcceptableValueRange<float>(0.5f, 30f)));
            CfgIceHits    = c.Bind("Frost", "IceHits", 2, new ConfigDescription("Hits with an object (thrown or swung) a teammate needs to break the ice.", new AcceptableValueRange<int>(1, 10)));
            CfgIceHitSpeed= c.Bind("Frost", "IceHitSpeed", 2.5f, new ConfigDescription("Minimum speed of the object for a hit on the ice (m/s).", new AcceptableValueRange<float>(0.5f, 20f)));
            CfgDimRange   = c.Bind("Atmosphere", "LightDimRange", 7f, new ConfigDescription("Lights within this range of it dim (m, 0 = off).", new AcceptableValueRange<float>(0f, 30f)));
            CfgDim        = c.Bind("Atmosphere", "LightDimMin", 0.2f, new ConfigDescription("Brightness left to the lights right next to it (0-1).", new AcceptableValueRange<float>(0f, 1f)));
            CfgStunTime   = c.Bind("Counterplay", "StunTime", 5f, new ConfigDescription("A heavy hit stuns it this long (s).", new AcceptableValueRange<float>(0f, 30f)));
            CfgHeavyMass  = c.Bind("Counterplay", "HeavyMass", 2f, new ConfigDescription("A heavy hit = a thrown or swung object of at least this mass (kg)...", new AcceptableValueRange<float>(0.1f, 50f)));
            CfgHeavySpeed = c.Bind("Counterplay", "HeavySpeed", 4f, new ConfigDescription("...hitting it at least this fast (m/s).", new AcceptableValueRange<float>(0.5f, 30f)));
            // The heavy-hit thresholds are copied into HeavyImpact once, here. This line does not
            // follow later edits of the two settings.
            HeavyImpact.MinMass = CfgHeavyMass.Value;
            HeavyImpact.MinSpeed = CfgHeavySpeed.Value;
        }

        /// <summary>
        /// Binding comes before building because Register reads CfgPoolWeight, and Update reads
        /// CfgDebugSpawn and Lang's setting. Harmony patches are applied outside the try, so they
        /// stay active even when the build fails.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Log = Logger;
            // With the default of 0, the roll in BonusSpawnTick never succeeds, so no bonus copy
            // appears.
            CfgSpawnChance = Config.Bind("Spawn", "BonusChance", 0, new ConfigDescription(
                "Optional extra copy ON TOP of the level's monsters: chance (%) per level, only if the normal draw did not pick it. 0 = off.",
                new AcceptableValueRange<int>(0, 100)));
            CfgPoolWeight = Config.Bind("Spawn", "PoolWeight", 100, new ConfigDescription(
                "Weight in the game's normal monster draw: it takes the place of a vanilla pick, never adds one. 100 = as likely as a standard vanilla monster, 0 = never drawn. Needs a restart.",
                new AcceptableValueRange<int>(0, 300)));
            CfgDifficulty = Config.Bind("Spawn", "DifficultyTier", DefaultTier, new ConfigDescription(
                "Enemy tier (1-3): size of the orb it drops. Needs a restart.",
                new AcceptableValueRange<int>(1, 3)));
            CfgDebugSpawn = Config.Bind("Debug", "EnableSpawnKey", false, "Host only: the key brings the Wendigo 4 m in front of you (or spawns it).");
            CfgDebugSpawnKey = Config.Bind("Debug", "SpawnKey", DefaultKey, "Debug spawn key.");
            BindModConfig(Config);
            Lang.Bind(Config);
            harmony = new Harmony(GUID);
            harmony.PatchAll(typeof(Plugin).Assembly);
            // If Kit.Init or PrefabBuilder.Build throws, Register never runs and the error is only
            // logged.
            try
            {
                Kit.Init();
                Prefab = PrefabBuilder.Build();
                Register();
                Log.LogInfo(NAME + " v" + VERSION + " loaded: enemy prefab built and registered with REPOLib.");
            }
            catch (Exception ex)
            {
                Log.LogError("Failed to build/register the Wendigo: " + ex);
            }
        }


        /// <summary>
        /// The setup places no limit on levels completed, carries a rarity preset weighted by
        /// PoolWeight, and is wrapped in an EnemyContent whose private fields are filled by
        /// reflection. DontUnloadUnusedAsset keeps these runtime-made assets from being unloaded
        /// between scenes.
        /// </summary>
        static void Register()
        {
            Setup = ScriptableObject.CreateInstance<EnemySetup>();
            Setup.name = "Enemy - " + NAME;
            Setup.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Setup.status = EnemySetup.Status.Normal;
            Setup.spawnObjects = new List<PrefabRef>();
            Setup.levelsCompletedCondition = false;
            Setup.levelsCompletedMin = 0;
            Setup.levelsCompletedMax = 10;
            var preset = ScriptableObject.CreateInstance<RarityPreset>();
            preset.name = "Wendigo Rarity";
            // PoolWeight is read only here, which is why changing it needs a restart.
            preset.chance = CfgPoolWeight.Value;
            preset.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Setup.rarityPreset = preset;
            var enemy = ScriptableObject.CreateInstance<EnemyContent>();
            enemy.name = NAME;
            enemy.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // AccessTools.Field returns null when no field has this name, and SetValue then
            // throws; the catch in Awake logs it.
            AccessTools.Field(typeof(EnemyContent), "_setup").SetValue(enemy, Setup);
            AccessTools.Field(typeof(EnemyContent), "_spawnObjects").SetValue(enemy, new List<GameObject> { Prefab });
            REPOLib.Modules.Enemies.RegisterEnemy(enemy);
        }


        // Permanently inactive holder that survives scene loads.
        internal static GameObject Holder
        {
            get
            {
                // Unity's overloaded == makes a destroyed holder count as null, so it is rebuilt
                // on the next access. Because the holder is inactive, objects parented under it
                // stay inactive.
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
        static GameObject holder;

        void Update() { BonusSpawnTick(); DebugKeyTick(); Lang.Tick(); }

        /// <summary>
        /// Per-level state: levelReadyTime of -1 means the level has not been seen generated yet.
        /// Every path that finishes an attempt stores the current LevelGenerator in handledLevel,
        /// which stops further checks until the level changes.
        /// </summary>
        void BonusSpawnTick()
        {
            if (Setup == null) return;
            LevelGenerator level = LevelGenerator.Instance;
            if (level == null || !level.Generated) { levelReadyTime = -1f; return; }
            if (level == handledLevel) return;
            try
            {
                // Clients and non-level scenes mark the level as handled at once, so the check
                // stops for that level.
                if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) { handledLevel = level; return; }
                // The first frame after generation only records the time and resets the roll and
                // retry timer for the new level.
                if (levelReadyTime < 0f) { levelReadyTime = Time.time; rolled = false; nextSpawnTry = 0f; return; }
                float since = Time.time - levelReadyTime;
                // Waits 4 s after generation, then tries at most once a second. For example,
                // generated at t=10 means tries at 14, 15, 16 and so on.
                if (since < 4f || Time.time < nextSpawnTry) return;
                nextSpawnTry = Time.time + 1f;
                // A Wendigo already present, from the normal draw or the debug key, cancels the
                // bonus.
                if (WendigoAI.Existing() != null) { handledLevel = level; return; }  // one is already in the level
                if (!rolled)
                {
                    rolled = true;
                    // Range(0, 100) gives 0 to 99, so a chance of 25 spawns on rolls 0 to 24, 25
                    // times in 100. Because rolled is set, later retries in the same level do not
                    // roll again.
                    if (UnityEngine.Random.Range(0, 100) >= CfgSpawnChance.Value) { handledLevel = level; return; }
                }
                Vector3 pos;
                // Passing Vector3.zero as the origin turns off the distance band, so 0 and 999 are
                // never checked.
                if (!TryQuietPoint(Vector3.zero, 0f, 999f, out pos))
                {
                    // since counts from generation, so tries run from about 4 s to 29 s, roughly
                    // 25 at one a second, before the level is given up.
                    if (since < 29f) return;   // retry for ~30 s until the level paths are up
                    handledLevel = level; return;
                }
                handledLevel = level;
                WendigoAI.SkipTeleportUntil = Time.time + 5f;
                // Faces a random direction around the vertical axis.
                REPOLib.Modules.Enemies.SpawnEnemy(Setup, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), false);
                Log.LogInfo("[" + NAME + "] Bonus copy spawned at " + pos + ".");
            }
            catch (Exception e) { handledLevel = level; Log.LogError("[" + NAME + "] Level spawn failed: " + e); }
        }

        // A random level point at least MinPlayerDistance away from every living player (and,
        // when 'from' is given, between minD and maxD from it). After 45 tries any valid point will do.
        internal static bool TryQuietPoint(Vector3 from, float minD, float maxD, out Vector3 pos)
        {
            // Makes 60 random draws, with repeats possible. Null and truck points still use up a
            // draw. From draw 45 on, the player-distance check is ignored but the band still
            // applies. If every draw fails, or there are no path points, it returns false. The
            // result is lifted 0.1 m above the point.
            pos = Vector3.zero;
            List<LevelPoint> points = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
            if (points == null || points.Count == 0) return false;
            List<PlayerAvatar> players = SemiFunc.PlayerGetList();
            for (int i = 0; i < 60; i++)
            {
                LevelPoint lp = points[UnityEngine.Random.Range(0, points.Count)];
                if (!lp || lp.Truck) continue;
                Vector3 p = lp.transform.position;
                // An origin of exactly Vector3.zero is treated as no origin, so a real origin at
                // the world centre also skips the band check.
                if (from != Vector3.zero)
                {
                    float d = Vector3.Distance(from, p);
                    if (d < minD || d > maxD) continue;
                }
                bool quiet = true;
                if (players != null)
                    foreach (PlayerAvatar pl in players)
                        if (pl && !pl.isDisabled && Vector3.Distance(pl.transform.position, p) < MinPlayerDistance) { quiet = false; break; }
                // A point too close to a player is still accepted on draws 45 to 59, as long as it
                // passes the band.
                if (quiet || i >= 45)
                {
                    pos = p + Vector3.up * 0.1f;
                    return true;
                }
            }
            return false;
        }

        // Debug key (host only): brings the Wendigo in front of you, or spawns it there.
        void DebugKeyTick()
        {
            // Does nothing unless the setting is on, the enemy was registered and the key went
            // down this frame.
            if (!CfgDebugSpawn.Value || Setup == null || !Input.GetKeyDown(CfgDebugSpawnKey.Value)) return;
            // A 0.75 s debounce on unscaled time, so it also works while the game is paused with a
            // time scale of 0. It counts before the host check, so a client's refused press also
            // restarts it.
            if (Time.unscaledTime - lastDebugSpawn < 0.75f) return;
            lastDebugSpawn = Time.unscaledTime;
            try
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer()) { Log.LogInfo("[Debug] Only the host can spawn the Wendigo."); return; }
                if (!SemiFunc.RunIsLevel() || PlayerAvatar.instance == null) { Log.LogInfo("[Debug] Spawn key only works inside a level."); return; }
                Transform cam = PlayerAvatar.instance.transform;
                // Flattening the facing direction onto the ground keeps the point 4 m ahead even
                // when the view points up or down.
                Vector3 fwd = Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized;
                Vector3 pos = cam.position + fwd * 4f + Vector3.up * 0.2f;
                NavMeshHit hit;
                // Snaps to the NavMesh within 3 m. If no NavMesh is found, the raw point ahead is
                // used.
                if (NavMesh.SamplePosition(pos, out hit, 3f, NavMesh.AllAreas)) pos = hit.position + Vector3.up * 0.1f;
                WendigoAI existing = WendigoAI.Existing();
                if (existing != null)
                {
                    existing.DebugBring(pos);
                    Log.LogInfo("[Debug] " + NAME + " brought to " + pos + ".");
                }
                else
                {
                    WendigoAI.SkipTeleportUntil = Time.time + 5f;
                    // LookRotation(-fwd) turns the new Wendigo to face the player.
                    REPOLib.Modules.Enemies.SpawnEnemy(Setup, pos, Quaternion.LookRotation(-fwd), false);
                    // Marks the level as handled, so the bonus roll cannot add a second copy
                    // afterwards.
                    handledLevel = LevelGenerator.Instance;
                    Log.LogInfo("[Debug] " + NAME + " spawned at " + pos + ".");
                }
            }
            catch (Exception e) { Log.LogError("[Debug] Spawn failed: " + e); }
        }
        /// <summary>
        /// Starts at -10 so the first press is never debounced.
        /// </summary>
        float lastDebugSpawn = -10f;

        Harmony harmony;
        LevelGenerator handledLevel;       // level handled by the bonus-copy roll
        /// <summary>
        /// Earliest Time.time for the next bonus spawn try, spacing tries one second apart.
        /// </summary>
        float nextSpawnTry;
        /// <summary>
        /// True once this level's bonus chance has been rolled, so a failed placement retry does
        /// not roll again.
        /// </summary>
        bool rolled;
        /// <summary>
        /// Time.time when the current level was first seen generated, or -1 while none is.
        /// </summary>
        float levelReadyTime = -1f;
    }
}
