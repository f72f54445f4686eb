// Stand-in for REPOLib's REPOLib.Modules.Enemies (library stand-in, not the real library): registers
// an enemy's content with the game's enemy director and spawns enemies through it.
using System;
using System.Collections.Generic;
using REPOLib.Objects.Sdk;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class Enemies
    {
        public static void RegisterEnemy(EnemyContent enemyContent)
        {
            EnemySetup setup = enemyContent.Setup;
            string name = setup.name;
            foreach (GameObject prefab in enemyContent.SpawnObjects)
            {
                if (prefab == null) continue;
                setup.spawnObjects.Add(new PrefabRef { Prefab = prefab, PrefabName = prefab.name });
                var parent = prefab.GetComponentInChildren<EnemyParent>(true);
                if (parent != null) name = parent.enemyName;
            }
            EnemyDirector.instance.Register(setup);
            Console.WriteLine($"[game] REPOLib: registered enemy {name}");
        }

        // Spawns at the spot now, or (spawnDespawned) placed there but waiting out its despawn time.
        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned = true)
        {
            List<EnemyParent> spawned = EnemyDirector.instance.Spawn(enemySetup, position, rotation);
            if (spawnDespawned) foreach (EnemyParent ep in spawned) ep.Despawn();
            return spawned;
        }
    }
}
