// Stand-in host controls for the game's part (StandIn.Host): BepInEx loading a plug-in, the game
// generating a level, adding players, a player grabbing an object, and the game's monster draw.
using System.Collections.Generic;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Localization.Settings;

namespace StandIn
{
    public static partial class Host
    {
        /// Online or not, and whether this process is the master client.
        public static bool Multiplayer;
        public static bool Master = true;
        /// False for a run scene that is not a level (lobby, shop).
        public static bool LevelRun = true;
        public static readonly Player LocalPlayer = new Player { ActorNumber = 1 };
        private static int nextViewId = 1;

        /// As BepInEx does: the plug-in object gets its Config and Logger, then Awake runs.
        public static T LoadPlugin<T>() where T : BaseUnityPlugin
        {
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            return manager.AddComponent<T>();
        }

        /// A generated level with path points; the first truckPoints of them are truck points.
        public static LevelGenerator GenerateLevel(IEnumerable<Vector3> points, int truckPoints = 0, bool isLevel = true)
        {
            LevelRun = isLevel;
            var director = new GameObject("Game Director").AddComponent<GameDirector>();
            GameDirector.instance = director;
            director.CameraShake = director.gameObject.AddComponent<CameraShake>();
            director.SoundEffects = new AudioMixerGroup { name = "Sound Effects" };
            var level = new GameObject("Level Generator").AddComponent<LevelGenerator>();
            LevelGenerator.Instance = level;
            foreach (var p in points)
            {
                var point = new GameObject("Level Point").AddComponent<LevelPoint>();
                point.transform.position = p;
                point.Truck = truckPoints-- > 0;
                level.LevelPathPoints.Add(point);
            }
            level.Generated = true;
            return level;
        }

        /// A player at the position; the local one also gets the player controller.
        public static PlayerAvatar AddPlayer(string name, Vector3 position, bool local)
        {
            var go = new GameObject("Player " + name) { layer = LayerMask.NameToLayer("Player") };
            go.transform.position = position;
            var view = go.AddComponent<PhotonView>();
            view.ViewID = nextViewId++;
            view.Owner = local ? LocalPlayer : new Player { ActorNumber = view.ViewID + 1 };
            var player = go.AddComponent<PlayerAvatar>();
            player.isLocal = local;
            player.playerName = name;
            player.photonView = view;
            player.playerHealth = go.AddComponent<PlayerHealth>();
            player.physGrabber = go.AddComponent<PhysGrabber>();
            player.physGrabber.playerAvatar = player;
            if (local)
            {
                PlayerAvatar.instance = player;
                PlayerController.instance = go.AddComponent<PlayerController>();
            }
            return player;
        }

        public static void Grab(PlayerAvatar player, PhysGrabObject item)
        {
            player.physGrabber.grabbedPhysGrabObject = item;
            item.playerGrabbing.Add(player.physGrabber);
        }

        /// The game's monster draw: one of the registered setups, weighted by its rarity chance,
        /// spawned as the level's enemy.
        public static List<EnemyParent> DrawEnemy()
        {
            var total = 0f;
            foreach (var s in Enemies.RegisteredEnemies) total += s.rarityPreset ? s.rarityPreset.chance : 0f;
            var roll = Random.Range(0f, total);
            foreach (var s in Enemies.RegisteredEnemies)
            {
                var chance = s.rarityPreset ? s.rarityPreset.chance : 0f;
                if (roll < chance) return Enemies.SpawnEnemy(s, Vector3.zero, Quaternion.identity, false);
                roll -= chance;
            }
            return new List<EnemyParent>();
        }

        static partial void ResetGame()
        {
            Multiplayer = false;
            Master = true;
            LevelRun = true;
            nextViewId = 1;
            PlayerAvatar.instance = null;
            PlayerController.instance = null;
            LevelGenerator.Instance = null;
            GameDirector.instance = null;
            LocalizationSettings.SelectedLocale = null;
            Enemies.Registered.Clear();
        }
    }
}
