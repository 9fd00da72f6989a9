using System.Collections.Generic;
using QuakeLoader.Quake;
using UnityEngine;

namespace QuakeLoader.Unity
{
    // Quake's sound effects: sound/<sample> from the mounted PAKs, decoded once into an AudioClip and
    // played in 3D where it happens, fading out linearly over Quake's 1000 units.
    public static class QuakeSfx
    {
        /// <summary>Set by the loader with each level; scales the fall-off distances.</summary>
        public static float MetersPerUnit = 0.0254f;

        /// <summary>Quake's normal attenuation: silent at 1000 units.</summary>
        private const float FadeUnits = 1000f;
        /// <summary>Full volume up to about a player's height, so the player's own sounds, played at his
        /// centre, are not quieter at his head.</summary>
        private const float FullUnits = 32f;

        private static QuakeFs _fs;
        /// <summary>Decoded clips by sample name; null for a sample that is missing or unreadable, so it
        /// is warned about once.</summary>
        private static readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();

        /// <summary>Called on every map load; a new file system drops the clips of the old one.</summary>
        public static void Load(QuakeFs fs)
        {
            if (fs == _fs) return;
            _fs = fs;
            _clips.Clear();
        }

        public static void Play(string sample, Vector3 worldPos, float volume)
        {
            if (_fs == null || string.IsNullOrEmpty(sample)) return;
            AudioClip clip = Clip(sample);
            if (clip == null) return;
            GameObject go = new GameObject("QuakeSfx " + sample);
            go.transform.position = worldPos;
            AudioSource src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.clip = clip;
            src.volume = volume;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = FullUnits * MetersPerUnit;
            src.maxDistance = FadeUnits * MetersPerUnit;
            src.Play();
            Object.Destroy(go, clip.length + 0.1f);
        }

        private static AudioClip Clip(string sample)
        {
            AudioClip clip;
            if (_clips.TryGetValue(sample, out clip)) return clip;
            WavFile wav = WavFile.Decode(_fs.Read("sound/" + sample));
            if (wav != null && wav.Frames > 0)
            {
                clip = AudioClip.Create(sample, wav.Frames, wav.Channels, wav.Rate, false);
                clip.SetData(wav.Samples, 0);
            }
            else
            {
                Debug.LogWarning("Quake sound missing or not 8/16-bit PCM: sound/" + sample);
            }
            _clips[sample] = clip;
            return clip;
        }
    }
}
