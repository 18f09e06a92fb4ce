using System.IO;
using BepInEx;
using BepInEx.Logging;
using LethalLib.Modules;
using UnityEngine;

namespace EvilTimKeyboard
{
    /// <summary>
    /// The BepInEx plugin. Awake builds the whole enemy in code and registers it through
    /// LethalLib.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "EvilTimKeyboard";
        public const string Name = "EvilTimKeyboard";
        public const string Version = "1.0.0";

        public const string BundleName = "eviltimekeyboardassets";

        /// <summary>Spawn weight of the keyboard on every level.</summary>
        private const int Rarity = 30;

        internal static ManualLogSource Log;
        internal static PluginConfig Cfg;
        internal static EnemyType KeyboardEnemyType;
        internal static TerminalNode BestiaryNode;

        private void Awake()
        {
            Log = Logger;
            Cfg = new PluginConfig(Config);

            string pluginDirectory = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            string bundlePath = Path.Combine(pluginDirectory, BundleName);
            AssetBundle bundle = File.Exists(bundlePath) ? AssetBundle.LoadFromFile(bundlePath) : null;

            // The sounds and the model come first: the prefab and the EnemyType keep references
            // to both when they are built.
            AudioLibrary.Load(pluginDirectory, bundle);
            KeyboardModel.Build();

            GameObject prefab = EnemyPrefabFactory.CreatePrefab();
            KeyboardEnemyType = EnemyPrefabFactory.CreateEnemyType(prefab, Cfg);
            BestiaryNode = EnemyPrefabFactory.CreateBestiaryNode();

            Enemies.RegisterEnemy(KeyboardEnemyType, Rarity, Levels.LevelTypes.All, BestiaryNode);
            Log.LogInfo($"Evil Tim Keyboard registered: {AudioLibrary.LoadedCount} of 5 sounds, "
                        + $"up to {KeyboardEnemyType.MaxCount} at once, bestiary file {BestiaryNode.creatureFileID}.");
        }

        internal static void Debug(string message)
        {
            Log.LogDebug(message);
        }
    }
}
