/*
 * Checks what Plugin's start sets up. This covers the registered enemy and its bestiary node, the
 * MaxCount derived from the settings, and the settings reaching the keyboard's speed and hover. It
 * also covers the order in which AudioLibrary looks for sound files, and the generated keyboard
 * and map-dot meshes. The sound tests build a temporary folder of generated .wav files plus a zip
 * at the bundle's path, call AudioLibrary.Load directly, and capture console output with Logged to
 * check its warnings.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using LethalLib.Modules;
using UnityEngine;
using Xunit;

namespace EvilTimKeyboard.Tests
{
    /// <summary>The start, the settings, the sounds and the model, as Plugin's Awake joins them.</summary>
    public class PluginTests
    {
        [Fact]
        public void Start_RegistersTheEnemyWithItsBestiaryFileAndLoadsTheSounds()
        {
            World.Start();

            // Start registers this enemy last, so it is taken from the end of the list.
            Enemies.SpawnableEnemy registered = Enemies.spawnableEnemies[^1];
            Assert.Same(Plugin.KeyboardEnemyType, registered.enemy);
            Assert.Same(registered.enemy, registered.enemy.enemyPrefab.GetComponent<EvilTimKeyboardAI>().enemyType);
            Assert.Equal(2, registered.enemy.MaxCount);
            Assert.Same(Plugin.BestiaryNode, registered.terminalNode);
            Assert.True(registered.terminalNode.creatureFileID >= 0);
            // Five sounds load by default: three clacks, the angry clack and the attack.
            Assert.Equal(5, AudioLibrary.LoadedCount);
            Assert.Same(AudioLibrary.Attack, registered.enemy.deathSFX);
        }

        [Theory]
        [InlineData("[Spawning]\nEnemyEnabled = false\nMaxSpawnCount = 5", 0)]
        [InlineData("[Spawning]\nMaxSpawnCount = -3", 0)]
        [InlineData("[Spawning]\nMaxSpawnCount = 5", 5)]
        public void Settings_EnemyEnabledAndMaxSpawnCountGiveMaxCount(string cfg, int maxCount)
        {
            World.Start(cfg);

            Assert.Equal(maxCount, Plugin.KeyboardEnemyType.MaxCount);
        }

        [Fact]
        public void Settings_DriveTheKeyboard()
        {
            // A range of 20 and a 360 degree view let the keyboard see Alice 15 units behind it. A
            // chase multiplier of 2 gives 4.6 times 2, which is 9.2.
            World.Start("[Movement]\nChaseSpeedMultiplier = 2\nHoverHeight = 1.5\n[Detection]\nDetectionRange = 20\nDetectionFOV = 360");
            World.Player("Alice", 0f, -15f); // behind it and beyond the default range
            EvilTimKeyboardAI keyboard = World.Spawn();

            World.RunUntil(() => keyboard.CurrentState == EvilTimKeyboardAI.KeyboardState.Chasing, 1f);
            Frames.Run(0.2f);

            Assert.Equal(4.6f * 2f, keyboard.agent.speed, 3);
            Assert.InRange(keyboard.modelRoot.localPosition.y, 1.4f, 1.6f);
        }

        [Fact]
        public void Sounds_ComeFromTheBundleFirstThenAudioThenThePluginFolderThenBelowIt()
        {
            World.Start();
            string mod = World.TempDirectory("EvilTimKeyboard");
            Directory.CreateDirectory(Path.Combine(mod, "Audio"));
            Directory.CreateDirectory(Path.Combine(mod, "sounds", "old"));
            // Each clack exists in several places with a distinct sample count, so the count shows
            // which copy won.
            File.WriteAllBytes(Path.Combine(mod, "Audio", "keyboardclack1.wav"), Wav(200));
            File.WriteAllBytes(Path.Combine(mod, "Audio", "keyboardclack2.wav"), Wav(300));
            File.WriteAllBytes(Path.Combine(mod, "keyboardclack2.wav"), Wav(400));
            // Found only two folders down and in upper case, clack3 shows that the deeper search
            // ignores case and that the clip name comes out in lower case.
            File.WriteAllBytes(Path.Combine(mod, "sounds", "old", "KEYBOARDCLACK3.WAV"), Wav(500));
            // Five bytes cannot be decoded as audio, so the angry clip stays null and a warning is
            // logged.
            File.WriteAllBytes(Path.Combine(mod, "keyboardclackAngry.ogg"), new byte[] { 1, 2, 3, 4, 5 });
            string bundlePath = Path.Combine(mod, Plugin.BundleName);
            using (ZipArchive zip = ZipFile.Open(bundlePath, ZipArchiveMode.Create))
            using (Stream entry = zip.CreateEntry("keyboardclack1.wav").Open())
                entry.Write(Wav(100));

            string log = Logged(() => AudioLibrary.Load(mod, AssetBundle.LoadFromFile(bundlePath)));

            // clack1 comes from the bundle (100, not 200) and clack2 from Audio (300, not 400).
            // clack3 comes from the deepest folder (500).
            Assert.Equal(new[] { 100, 300, 500 }, AudioLibrary.Clacks.Select(c => c.samples));
            Assert.Equal(new[] { "keyboardclack1", "keyboardclack2", "keyboardclack3" }, AudioLibrary.Clacks.Select(c => c.name));
            Assert.Null(AudioLibrary.Angry);
            Assert.Null(AudioLibrary.Attack);
            Assert.Equal(3, AudioLibrary.LoadedCount);
            Assert.Contains("keyboardclackAngry.ogg could not be decoded", log);
            // The attack sound exists nowhere, so it stays null and its absence is logged.
            Assert.Contains("Sound 'Keyboardattack' was not found", log);
        }

        [Fact]
        public void Sounds_AreNotSearchedBelowAFolderNamedPlugins()
        {
            World.Start();
            string plugins = World.TempDirectory("plugins");
            Directory.CreateDirectory(Path.Combine(plugins, "OtherMod"));
            // A file in a subfolder of a folder named plugins is never found, but a file placed
            // directly in that folder is found.
            File.WriteAllBytes(Path.Combine(plugins, "OtherMod", "keyboardclack1.wav"), Wav(100));
            File.WriteAllBytes(Path.Combine(plugins, "Keyboardattack.wav"), Wav(100));

            Logged(() => AudioLibrary.Load(plugins, null));

            Assert.Null(AudioLibrary.Clacks[0]);
            Assert.NotNull(AudioLibrary.Attack);
            Assert.Equal(1, AudioLibrary.LoadedCount);
        }

        [Fact]
        public void Model_ThePrefabCarriesTheKeyboardAndItsMapDot()
        {
            World.Start();
            Transform prefab = Plugin.KeyboardEnemyType.enemyPrefab.transform;

            // The keyboard mesh must sit under ModelRoot, and the map dot must sit directly under
            // the prefab.
            Transform body = prefab.Find("ModelRoot").Find("KeyboardMesh");
            Assert.Same(KeyboardModel.KeyboardMesh, body.GetComponent<MeshFilter>().sharedMesh);
            Assert.Same(KeyboardModel.KeyboardMaterial, body.GetComponent<MeshRenderer>().sharedMaterial);
            Transform dot = prefab.Find("MapDot");
            Assert.Same(KeyboardModel.MapDotMesh, dot.GetComponent<MeshFilter>().sharedMesh);
            Assert.Same(KeyboardModel.MapDotMaterial, dot.GetComponent<MeshRenderer>().sharedMaterial);

            Vector3[] vertices = KeyboardModel.KeyboardMesh.vertices;
            // The keyboard mesh spans exactly Height vertically, while the map dot is flat at y 0.
            Assert.Equal(KeyboardModel.Height, vertices.Max(v => v.y) - vertices.Min(v => v.y), 4);
            Assert.All(KeyboardModel.MapDotMesh.vertices, v => Assert.Equal(0f, v.y));
            foreach (Mesh mesh in new[] { KeyboardModel.KeyboardMesh, KeyboardModel.MapDotMesh })
            {
                for (int i = 0; i < mesh.triangles.Length; i += 3)
                {
                    // The index list is read three at a time. The stored normal of a face's first
                    // corner stands for the whole face.
                    Vector3 a = mesh.vertices[mesh.triangles[i]], b = mesh.vertices[mesh.triangles[i + 1]], c = mesh.vertices[mesh.triangles[i + 2]];
                    // Unity shows a triangle from the side where its corners run clockwise: the normal's side.
                    Assert.True(Vector3.Dot(Vector3.Cross(b - a, c - a), mesh.normals[mesh.triangles[i]]) > 0f);
                }
            }
        }

        private static string Logged(Action action)
        {
            // Console.Out is swapped for a StringWriter so that logged text can be read back. The
            // finally block restores it even if the action throws.
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }

        /// <summary>A silent 16-bit mono .wav of that many samples.</summary>
        private static byte[] Wav(int samples)
        {
            // This writes a 44-byte header followed by zeroed samples.
            var data = new MemoryStream();
            var writer = new BinaryWriter(data);
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size is 36 plus the data bytes, so 100 samples give 236.
            writer.Write(36 + samples * 2);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // The fmt chunk is 16 bytes long, with format 1 (PCM) and one channel.
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(22050);
            // The byte rate is 44100, which is 22050 samples per second times 2 bytes. The block
            // align is 2, and there are 16 bits per sample.
            writer.Write(44100);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            // The data chunk holds two bytes per sample, all zero.
            writer.Write(samples * 2);
            writer.Write(new byte[samples * 2]);
            return data.ToArray();
        }
    }
}
