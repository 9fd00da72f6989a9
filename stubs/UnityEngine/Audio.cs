// Stand-in for the Unity 5.6 engine, which can't be had here: audio clips, audio sources and WWW.
// Nothing is heard: clips keep their samples, sources keep their settings and play state; WWW reads file:// URLs from disk.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioType { OGGVORBIS = 14, WAV = 20 }
    public enum AudioRolloffMode { Linear }

    public sealed class AudioClip : Object
    {
        float[] _data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }
        public AudioDataLoadState loadState { get; internal set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels], loadState = AudioDataLoadState.Loaded };
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }

        // RIFF WAV, 8-bit unsigned or 16-bit signed PCM; null when it isn't one
        internal static AudioClip FromWav(byte[] b)
        {
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return null;
            int ch = 0, rate = 0, bits = 0;
            for (int p = 12; p + 8 <= b.Length;)
            {
                string id = Encoding.ASCII.GetString(b, p, 4);
                int len = BitConverter.ToInt32(b, p + 4), at = p + 8;
                if (id == "fmt " && len >= 16)
                {
                    if (BitConverter.ToInt16(b, at) != 1) return null;
                    ch = BitConverter.ToInt16(b, at + 2); rate = BitConverter.ToInt32(b, at + 4); bits = BitConverter.ToInt16(b, at + 14);
                }
                else if (id == "data" && ch > 0 && (bits == 8 || bits == 16))
                {
                    len = Math.Min(len, b.Length - at);
                    var s = new float[len / (bits / 8)];
                    for (int i = 0; i < s.Length; i++) s[i] = bits == 8 ? (b[at + i] - 128) / 128f : BitConverter.ToInt16(b, at + i * 2) / 32768f;
                    AudioClip c = Create("", s.Length / ch, ch, rate, false);
                    c.SetData(s, 0);
                    return c;
                }
                p = at + len + (len & 1);
            }
            return null;
        }

        // Ogg Vorbis isn't decoded: the clip gets the channels, rate and length from the headers, and silence
        internal static AudioClip FromOgg(byte[] b)
        {
            int h = b.Length > 27 ? 27 + b[26] : 0;
            if (b.Length < h + 16 || Encoding.ASCII.GetString(b, 0, 4) != "OggS" || Encoding.ASCII.GetString(b, h + 1, 6) != "vorbis") return null;
            int ch = b[h + 11], rate = BitConverter.ToInt32(b, h + 12);
            long last = 0;
            for (int p = b.Length - 27; p >= 0; p--)
                if (b[p] == 'O' && b[p + 1] == 'g' && b[p + 2] == 'g' && b[p + 3] == 'S') { last = BitConverter.ToInt64(b, p + 6); break; }
            return ch > 0 && rate > 0 ? Create("", (int)Math.Max(last, 0), ch, rate, true) : null;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        bool _playing, _paused;
        float _start;
        public AudioClip clip { get; set; }
        public float volume { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; }
        public float spatialBlend { get; set; }
        public int priority { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public float minDistance { get; set; }
        public float maxDistance { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioSource() { volume = 1f; playOnAwake = true; priority = 128; minDistance = 1f; maxDistance = 500f; }

        /// <summary>Playing from Play until Stop, or until the clip has run out unless it loops; paused counts as not playing.</summary>
        public bool isPlaying
        {
            get { return _playing && !_paused && clip != null && (loop || Time.time - _start < clip.length); }
        }
        public void Play() { _playing = clip != null; _paused = false; _start = Time.time; }
        public void Stop() { _playing = _paused = false; }
        public void Pause() { if (_playing && !_paused) { _paused = true; _start -= Time.time; } }
        public void UnPause() { if (_paused) { _paused = false; _start += Time.time; } }
    }

    /// <summary>Reads a file:// URL from disk when made; done at once.</summary>
    public sealed class WWW : CustomYieldInstruction, IDisposable
    {
        readonly string _url;
        readonly byte[] _bytes;
        public string error { get; private set; }
        public override bool keepWaiting { get { return false; } }

        public WWW(string url)
        {
            _url = url;
            try { _bytes = File.ReadAllBytes(new Uri(url).LocalPath); }
            catch (Exception e) { error = e.Message; _bytes = new byte[0]; }
        }

        /// <summary>WAV is decoded (8/16-bit PCM); Ogg Vorbis gives a silent clip of the right length; anything else a Failed clip.</summary>
        public AudioClip GetAudioClip(bool threeD, bool stream, AudioType type)
        {
            AudioClip c = type == AudioType.WAV ? AudioClip.FromWav(_bytes) : type == AudioType.OGGVORBIS ? AudioClip.FromOgg(_bytes) : null;
            if (c == null) c = new AudioClip { loadState = AudioDataLoadState.Failed };
            c.name = Path.GetFileNameWithoutExtension(new Uri(_url).LocalPath);
            return c;
        }
        public void Dispose() { }
    }
}
