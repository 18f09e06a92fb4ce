// Stand-in for LethalLib (LethalLib.Modules), which no registry serves. It holds only what the
// plugin, the example and the tests call: network prefabs kept out of the scene, and the enemies
// registered for the game with their rarity, levels and bestiary node.
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        private static GameObject container;

        /// <summary>A GameObject with a NetworkObject, kept as a network prefab under an inactive parent so it never runs itself.</summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            if (container == null)
            {
                container = new GameObject("NetworkPrefabs");
                container.SetActive(false);
            }
            var prefab = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave };
            prefab.transform.SetParent(container.transform, false);
            prefab.AddComponent<NetworkObject>();
            return prefab;
        }
    }

    public class Levels
    {
        [Flags]
        public enum LevelTypes { None = 1, All = ~0 }
    }

    public static class Enemies
    {
        public class SpawnableEnemy
        {
            public EnemyType enemy;
            public int rarity;
            public Levels.LevelTypes spawnLevels;
            public TerminalNode terminalNode;
        }

        public static readonly List<SpawnableEnemy> spawnableEnemies = new List<SpawnableEnemy>();

        /// <summary>Keeps the enemy for the game; its bestiary node gets the next free creatureFileID.</summary>
        public static void RegisterEnemy(EnemyType enemy, int rarity, Levels.LevelTypes levelFlags, TerminalNode infoNode = null)
        {
            if (infoNode != null)
            {
                infoNode.creatureFileID = 0;
                foreach (SpawnableEnemy other in spawnableEnemies)
                {
                    if (other.terminalNode != null) infoNode.creatureFileID = Math.Max(infoNode.creatureFileID, other.terminalNode.creatureFileID + 1);
                }
            }
            spawnableEnemies.Add(new SpawnableEnemy { enemy = enemy, rarity = rarity, spawnLevels = levelFlags, terminalNode = infoNode });
        }
    }
}
