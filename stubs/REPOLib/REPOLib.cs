// Stand-in for REPOLib (REPOLib.Modules.Enemies, REPOLib.Objects.Sdk.EnemyContent): registering an
// enemy puts its spawn objects into its setup and keeps the setup; spawning instantiates the
// setup's prefabs and spawns them.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Objects.Sdk
{
    public class EnemyContent : ScriptableObject
    {
        [SerializeField] private EnemySetup _setup = null;
        [SerializeField] private List<GameObject> _spawnObjects = new List<GameObject>();
        public EnemySetup Setup => _setup;
        public IReadOnlyList<GameObject> SpawnObjects => _spawnObjects;
    }
}

namespace REPOLib.Modules
{
    public static class Enemies
    {
        internal static readonly List<EnemySetup> Registered = new List<EnemySetup>();
        public static IReadOnlyList<EnemySetup> RegisteredEnemies => Registered;

        public static void RegisterEnemy(Objects.Sdk.EnemyContent enemyContent)
        {
            var setup = enemyContent.Setup;
            foreach (var prefab in enemyContent.SpawnObjects) setup.spawnObjects.Add(new PrefabRef { Prefab = prefab });
            if (!Registered.Contains(setup)) Registered.Add(setup);
        }

        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned = true)
        {
            var spawned = new List<EnemyParent>();
            foreach (var r in enemySetup.spawnObjects)
            {
                var parent = Object.Instantiate(r.Prefab, position, rotation).GetComponent<EnemyParent>();
                if (!parent) continue;
                if (spawnDespawned) parent.Despawn(); else parent.Spawn();
                spawned.Add(parent);
            }
            return spawned;
        }
    }
}
