using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using EvilTimKeyboard;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

// The game's singletons and the plugin's statics are shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvilTimKeyboard.Tests
{
    /// <summary>Starts the plugin as BepInEx does and a round as the game does, for each test.</summary>
    internal static class World
    {
        /// <summary>Every clip played since the last Start, by name.</summary>
        public static readonly List<string> Sounds = new List<string>();

        static World()
        {
            AudioSource.Played += (source, clip) => Sounds.Add(clip.name);
        }

        /// <summary>A fresh scene, the plugin created with the given .cfg text (none: the defaults), and a hosted round.</summary>
        public static StartOfRound Start(string cfg = null)
        {
            Frames.Reset();
            Sounds.Clear();
            Paths.ConfigPath = TempDirectory("config");
            if (cfg != null) File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), cfg);
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            UnityEngine.Random.InitState(3);
            return StartOfRound.HostRound();
        }

        public static EvilTimKeyboardAI Spawn(float x = 0f, float z = 0f) =>
            (EvilTimKeyboardAI)RoundManager.Instance.SpawnEnemy(Plugin.KeyboardEnemyType, new Vector3(x, 0f, z));

        /// <summary>A keyboard that stands still at the origin facing +z: its agent is off.</summary>
        public static EvilTimKeyboardAI SpawnStanding()
        {
            EvilTimKeyboardAI keyboard = Spawn();
            keyboard.agent.enabled = false;
            return keyboard;
        }

        public static PlayerControllerB Player(string name, float x, float z) =>
            StartOfRound.Instance.AddPlayer(name, new Vector3(x, 0f, z));

        /// <summary>Runs frames until the condition holds; fails after the given seconds.</summary>
        public static void RunUntil(Func<bool> condition, float seconds = 5f)
        {
            for (float t = 0f; !condition(); t += Frames.Step)
            {
                Assert.True(t < seconds, "condition not reached in time");
                Frames.Run(Frames.Step);
            }
        }

        public static Color Tint(EvilTimKeyboardAI keyboard)
        {
            var block = new MaterialPropertyBlock();
            keyboard.keyboardRenderer.GetPropertyBlock(block);
            return block.GetColor(KeyboardModel.BaseColorId);
        }

        public static string TempDirectory(string name)
        {
            string path = Path.Combine(Path.GetTempPath(), "etk-" + Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
