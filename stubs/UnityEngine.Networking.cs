// Stand-in for Unity's audio loading (UnityEngine.Networking's UnityWebRequest for audio, and
// AssetBundle), which no registry serves. A request reads its file and decodes it: .mp3 through
// NLayer, .ogg through NVorbis, .wav by its header. The asset bundle is the stand-in's own format:
// a zip of audio files, each named by its asset, decoded the same way.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using NLayer;
using NVorbis;

namespace UnityEngine
{
    public enum AudioType { MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public class AudioClip : Object
    {
        public int samples { get; internal set; }
        public int channels { get; internal set; }
        public int frequency { get; internal set; }
        public AudioDataLoadState loadState { get; internal set; }
    }

    /// <summary>
    /// Reads a zip of audio files rather than Unity's bundle format, so a real Unity bundle opens
    /// as null here.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly string path;

        private AssetBundle(string path) => this.path = path;

        /// <summary>Opens a bundle; null when the file is not one.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            try
            {
                ZipFile.OpenRead(path).Dispose();
                return new AssetBundle(path);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            using (ZipArchive zip = ZipFile.OpenRead(path))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    if (!string.Equals(Path.GetFileNameWithoutExtension(entry.Name), name, StringComparison.OrdinalIgnoreCase)) continue;
                    using (Stream stream = entry.Open())
                    using (var data = new MemoryStream())
                    {
                        stream.CopyTo(data);
                        byte[] bytes = data.ToArray();
                        string magic = Encoding.ASCII.GetString(bytes, 0, Math.Min(4, bytes.Length));
                        AudioType type = magic == "RIFF" ? AudioType.WAV : magic == "OggS" ? AudioType.OGGVORBIS : AudioType.MPEG;
                        AudioClip clip = AudioDecoder.Decode(bytes, type);
                        clip.name = name;
                        return clip as T;
                    }
                }
            }
            return null;
        }
    }

    internal static class AudioDecoder
    {
        /// <summary>Decodes the whole clip; a clip whose data does not decode comes back Failed.</summary>
        public static AudioClip Decode(byte[] data, AudioType type)
        {
            var clip = new AudioClip { loadState = AudioDataLoadState.Failed };
            try
            {
                if (type == AudioType.WAV)
                {
                    ReadWav(data, clip);
                }
                else if (type == AudioType.OGGVORBIS)
                {
                    using (var reader = new VorbisReader(new MemoryStream(data), true))
                        Count(clip, reader.Channels, reader.SampleRate, reader.ReadSamples);
                }
                else
                {
                    using (var reader = new MpegFile(new MemoryStream(data)))
                        Count(clip, reader.Channels, reader.SampleRate, reader.ReadSamples);
                }
            }
            catch (Exception)
            {
                clip.samples = 0;
            }
            if (clip.samples > 0) clip.loadState = AudioDataLoadState.Loaded;
            return clip;
        }

        private static void Count(AudioClip clip, int channels, int frequency, Func<float[], int, int, int> read)
        {
            var buffer = new float[4096];
            long total = 0;
            for (int n; (n = read(buffer, 0, buffer.Length)) > 0;) total += n;
            clip.channels = channels;
            clip.frequency = frequency;
            clip.samples = (int)(total / Math.Max(1, channels));
        }

        private static void ReadWav(byte[] data, AudioClip clip)
        {
            if (Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "WAVE") return;
            int bytesPerFrame = 0;
            for (int at = 12; at + 8 <= data.Length; at += 8 + BitConverter.ToInt32(data, at + 4))
            {
                string chunk = Encoding.ASCII.GetString(data, at, 4);
                if (chunk == "fmt ")
                {
                    int format = BitConverter.ToInt16(data, at + 8);
                    if (format != 1 && format != 3) return;
                    clip.channels = BitConverter.ToInt16(data, at + 10);
                    clip.frequency = BitConverter.ToInt32(data, at + 12);
                    bytesPerFrame = clip.channels * BitConverter.ToInt16(data, at + 22) / 8;
                }
                else if (chunk == "data" && bytesPerFrame > 0)
                {
                    clip.samples = Math.Min(BitConverter.ToInt32(data, at + 4), data.Length - at - 8) / bytesPerFrame;
                    return;
                }
            }
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly string uri;
        public DownloadHandler downloadHandler { get; }
        public Result result { get; private set; }
        public string error { get; private set; }

        internal UnityWebRequest(string uri, DownloadHandler downloadHandler)
        {
            this.uri = uri;
            this.downloadHandler = downloadHandler;
        }

        /// <summary>Reads the file at once; the operation is done when this returns.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Only local files are read, in full and at once, so the operation is already done on
            // return; Unity's request runs asynchronously and is polled until done.
            string file = new Uri(uri).LocalPath;
            if (File.Exists(file))
            {
                downloadHandler.Receive(File.ReadAllBytes(file));
                result = Result.Success;
            }
            else
            {
                result = Result.ConnectionError;
                error = "Cannot read " + file;
            }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        /// <summary>
        /// Does nothing here; Unity's Dispose releases the request's native resources.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public abstract class DownloadHandler
    {
        internal abstract void Receive(byte[] data);
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType type;
        private AudioClip clip;
        /// <summary>
        /// This is never read: the whole clip is always decoded on receipt, unlike Unity, which can
        /// stream it when this is set.
        /// </summary>
        public bool streamAudio;

        internal DownloadHandlerAudioClip(AudioType type) => this.type = type;

        internal override void Receive(byte[] data) => clip = AudioDecoder.Decode(data, type);

        public static AudioClip GetContent(UnityWebRequest www) => ((DownloadHandlerAudioClip)www.downloadHandler).clip;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, new DownloadHandlerAudioClip(audioType));
    }
}
