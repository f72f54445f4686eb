// Stand-in for REPOLib's REPOLib.Objects.Sdk.EnemyContent (library stand-in, not the real library):
// an enemy's setup and the prefabs it spawns.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Objects.Sdk
{
    public class EnemyContent : ScriptableObject
    {
        [SerializeField] private EnemySetup _setup;
        [SerializeField] private List<GameObject> _spawnObjects = new List<GameObject>();

        public EnemySetup Setup { get { return _setup; } }
        public IReadOnlyList<GameObject> SpawnObjects { get { return _spawnObjects; } }
    }
}
