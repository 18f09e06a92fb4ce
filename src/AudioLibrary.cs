/*
 * Loads five sound clips into static fields: each is looked up in the asset bundle first, then as
 * a loose file whose base name matches and whose extension is .mp3, .ogg or .wav. A file is
 * decoded by a UnityWebRequest that the calling thread polls until it finishes. The fields stay
 * null until Load runs, and any clip that neither source yields also stays null after an error is
 * logged. EnemyPrefabFactory copies these references while it builds, so Load has to run first for
 * its objects to get sounds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;

namespace EvilTimKeyboard
{
    /// <summary>
    /// Loads the keyboard's sound effects.
    ///
    /// Each clip is looked up in the asset bundle first. If it is not there, a loose
    /// <c>.mp3</c>, <c>.ogg</c> or <c>.wav</c> file with the clip's name is searched for in
    /// the plugin's <c>Audio</c> folder and the plugin folder, and decoded through
    /// UnityWebRequestMultimedia.
    /// </summary>
    internal static class AudioLibrary
    {
        public const string Clack1Name = "keyboardclack1";
        public const string Clack2Name = "keyboardclack2";
        public const string Clack3Name = "keyboardclack3";
        public const string AngryName = "keyboardclackAngry";
        public const string AttackName = "Keyboardattack";

        /// <summary>
        /// Fixed at three slots, in the order of Clack1Name to Clack3Name; a slot stays null when
        /// its clip could not be loaded.
        /// </summary>
        public static readonly AudioClip[] Clacks = new AudioClip[3];
        public static AudioClip Angry;
        public static AudioClip Attack;

        private static readonly string[] Extensions = { ".mp3", ".ogg", ".wav" };

        /// <summary>
        /// Each call reloads all five clips and overwrites the previous references; a null bundle
        /// skips straight to the file search.
        /// </summary>
        public static void Load(string pluginDirectory, AssetBundle bundle)
        {
            Clacks[0] = LoadOne(Clack1Name, pluginDirectory, bundle);
            Clacks[1] = LoadOne(Clack2Name, pluginDirectory, bundle);
            Clacks[2] = LoadOne(Clack3Name, pluginDirectory, bundle);
            Angry = LoadOne(AngryName, pluginDirectory, bundle);
            Attack = LoadOne(AttackName, pluginDirectory, bundle);
        }

        /// <summary>
        /// Ranges from 0 to 5; for example, two clacks found plus Attack gives 3.
        /// </summary>
        public static int LoadedCount
        {
            get
            {
                int n = 0;
                foreach (AudioClip c in Clacks) if (c != null) n++;
                if (Angry != null) n++;
                if (Attack != null) n++;
                return n;
            }
        }

        /// <summary>
        /// Returns null only when neither source produced a clip, so callers must accept a missing
        /// sound.
        /// </summary>
        private static AudioClip LoadOne(string name, string pluginDirectory, AssetBundle bundle)
        {
            AudioClip clip = null;

            // 1. From the asset bundle.
            if (bundle != null)
            {
                // A failing bundle read is only logged, and the method falls through to the file
                // search.
                try
                {
                    clip = bundle.LoadAsset<AudioClip>(name);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Could not read '" + name + "' from the asset bundle: " + e.Message);
                }
                if (clip != null) Plugin.Debug("Sound '" + name + "' loaded from asset bundle.");
            }

            // 2. From loose audio files next to the plugin.
            if (clip == null)
            {
                // Null when no matching file exists or the search itself threw.
                string file = FindAudioFile(name, pluginDirectory);
                if (file != null)
                {
                    clip = LoadClipFromFile(file, name);
                    if (clip != null) Plugin.Debug("Sound '" + name + "' loaded from " + file);
                }
            }

            if (clip == null)
            {
                Plugin.Log.LogError("Sound '" + name + "' was not found. Expected it inside the '"
                                    + Plugin.BundleName + "' bundle or as '"
                                    + Path.Combine("Audio", name + ".mp3") + "' next to EvilTimKeyboard.dll. "
                                    + "The enemy will be silent for this sound.");
                return null;
            }

            // File names match case-insensitively, so a clip decoded from "KEYBOARDCLACK1.wav" is
            // renamed here to the exact lookup name.
            clip.name = name;
            // HideAndDontSave includes DontUnloadUnusedAsset, so an unused-asset sweep does not
            // free the clip while the static fields hold it.
            clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }

        /// <summary>
        /// Search order is the Audio subfolder, then the plugin folder itself, then every folder
        /// below the plugin folder; the first match wins. Any exception, such as a denied
        /// directory, is logged and ends the search with null.
        /// </summary>
        private static string FindAudioFile(string name, string pluginDirectory)
        {
            try
            {
                string[] candidateDirs = {
                    Path.Combine(pluginDirectory, "Audio"),
                    pluginDirectory
                };

                foreach (string dir in candidateDirs)
                {
                    string found = FindInDirectory(dir, name, SearchOption.TopDirectoryOnly);
                    if (found != null) return found;
                }

                // dll dropped inside its own mod folder - look a little deeper
                string folderName = new DirectoryInfo(pluginDirectory).Name;
                if (!string.Equals(folderName, "plugins", StringComparison.OrdinalIgnoreCase))
                {
                    string found = FindInDirectory(pluginDirectory, name, SearchOption.AllDirectories);
                    if (found != null) return found;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Error while searching for sound '" + name + "': " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Returns the first file in the order GetFiles yields that has an accepted extension and
        /// the wanted base name, ignoring case; if both x.mp3 and x.wav exist, either may be
        /// returned.
        /// </summary>
        private static string FindInDirectory(string directory, string name, SearchOption option)
        {
            if (!Directory.Exists(directory)) return null;

            foreach (string file in Directory.GetFiles(directory, "*", option))
            {
                string ext = Path.GetExtension(file);
                if (Array.FindIndex(Extensions, x => string.Equals(x, ext, StringComparison.OrdinalIgnoreCase)) < 0) continue;
                if (string.Equals(Path.GetFileNameWithoutExtension(file), name, StringComparison.OrdinalIgnoreCase))
                    return file;
            }
            return null;
        }

        /// <summary>
        /// Lower-casing lets ".WAV" map to WAV; any extension other than .ogg or .wav falls back to
        /// MPEG.
        /// </summary>
        private static AudioType AudioTypeFor(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".ogg": return AudioType.OGGVORBIS;
                case ".wav": return AudioType.WAV;
                default: return AudioType.MPEG; // .mp3
            }
        }

        /// <summary>
        /// Returns null on timeout, on a failed request, on a failed decode or on any exception,
        /// logging each case.
        /// </summary>
        private static AudioClip LoadClipFromFile(string file, string name)
        {
            try
            {
                // Turns an absolute path into an escaped file URI, so a space becomes %20.
                string uri = new Uri(file).AbsoluteUri;
                using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(uri, AudioTypeFor(file)))
                {
                    DownloadHandlerAudioClip handler = req.downloadHandler as DownloadHandlerAudioClip;
                    if (handler != null)
                    {
                        // With streaming off, the handler decodes the whole file, so the clip is
                        // complete when GetContent reads it.
                        handler.streamAudio = false;
                    }

                    UnityWebRequestAsyncOperation op = req.SendWebRequest();

                    // These are tiny clips. Wait on the calling thread instead of
                    // pulling in coroutine plumbing.
                    Stopwatch watch = Stopwatch.StartNew();
                    // Blocks the calling thread, polling every millisecond, for at most 8000 ms
                    // per file.
                    while (!op.isDone && watch.ElapsedMilliseconds < 8000)
                    {
                        Thread.Sleep(1);
                    }

                    if (!op.isDone)
                    {
                        Plugin.Log.LogError("Timed out while loading sound file " + file);
                        return null;
                    }
                    if (req.result != UnityWebRequest.Result.Success)
                    {
                        Plugin.Log.LogError("Failed to load sound file " + file + ": " + req.error);
                        return null;
                    }

                    AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                    // A clip object can still come back unusable, so its load state is checked as
                    // well.
                    if (clip == null || clip.loadState == AudioDataLoadState.Failed)
                    {
                        Plugin.Log.LogError("Sound file " + file + " could not be decoded.");
                        return null;
                    }
                    return clip;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Exception while loading sound '" + name + "' from " + file + ": " + e);
                return null;
            }
        }
    }
}
