/*
 * Plays one looping background track at a time through a non-spatial AudioSource made in Awake.
 * Play searches Folders for the track's file, stops whatever was loaded and starts the Load
 * coroutine. Load fetches the file through WWW, waits for the streamed clip to load and plays it.
 * Update keeps the volume in step and pauses or resumes with Enabled. Stop releases the clip and
 * both WWW handles, and _file, _www and _held carry the state that Play, Load and Stop share.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using FistVR;
using HarmonyLib;
using QuakeLoader.Quake;

namespace QuakeLoader.Unity
{
    // plays background music from trackNN.ogg / trackNN.wav files found in the configured folders
    public class MusicPlayer : MonoBehaviour
    {
        public ManualLogSource Log;
        public bool Enabled = true;
        public float Volume = 0.5f;
        public List<string> Folders = new List<string>();

        private AudioSource _src;
        /// <summary>
        /// Non-null only while Load is in progress; once the clip plays it moves to _held.
        /// </summary>
        private WWW _www;
        private WWW _held;
        private string _file;
        private int _track;
        /// <summary>
        /// Keys are the track number plus the folder list, so a missing track is logged once per
        /// folder setup.
        /// </summary>
        private readonly HashSet<string> _warned = new HashSet<string>();

        private static readonly string[] Extensions = { ".ogg", ".wav" };

        private void Awake()
        {
            _src = gameObject.AddComponent<AudioSource>();
            _src.playOnAwake = false;
            _src.loop = true;
            _src.spatialBlend = 0f;
            _src.priority = 0;
            _src.bypassReverbZones = true;
            _src.bypassEffects = true;
        }

        private void Update()
        {
            if (_src == null) { return; }
            _src.volume = Volume;
            // Pause rather than Stop keeps the clip and its position. The next line resumes only
            // when a clip is in place and no load is running.
            if (!Enabled && _src.isPlaying) { _src.Pause(); return; }
            if (Enabled && _file != null && !_src.isPlaying && _src.clip != null && _www == null) { _src.UnPause(); }
        }

        public void Play(int track)
        {
            _track = track;
            // _track is kept even when nothing plays, so Refresh can retry the same track later.
            if (track <= 0) { Stop(); return; }
            string file = Find(track);
            if (file == null)
            {
                Stop();
                string key = track + "|" + string.Join(";", Folders.ToArray());
                if (_warned.Add(key)) { Log.LogInfo("Music: no track" + track.ToString("00") + ".ogg/.wav found. Looked in: " + string.Join(", ", Folders.ToArray()) + " (Music/MusicDir in the config can point at your own)."); }
                return;
            }
            // The same file already loading or loaded: returning here keeps the song from
            // restarting.
            if (file == _file && (_www != null || _src.clip != null)) { return; }
            // Stop must come before _file is set, because Stop clears _file and cancels any
            // running Load.
            Stop();
            _file = file;
            StartCoroutine(Load(file));
        }

        public void Stop()
        {
            // Cancelling an in-flight Load keeps it from attaching a clip after Stop.
            StopAllCoroutines();
            if (_src != null)
            {
                _src.Stop();
                AudioClip c = _src.clip;
                _src.clip = null;
                if (c != null) { Destroy(c); }
            }
            if (_www != null) { _www.Dispose(); _www = null; }
            if (_held != null) { _held.Dispose(); _held = null; }
            _file = null;
        }

        public void Refresh()
        {
            // Play returns early if the same file is already in place, so this restarts only when
            // the lookup gives a different file.
            if (_track > 0) { Play(_track); }
        }

        private string Find(int track)
        {
            foreach (string dir in Folders)
            {
                if (string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir)) { continue; }
                // For track 2 each folder is tried for track02.ogg, track02.wav, track2.ogg and
                // track2.wav in that order. The first folder with any match wins.
                string[] names = { "track" + track.ToString("00"), "track" + track.ToString() };
                foreach (string name in names)
                {
                    foreach (string ext in Extensions)
                    {
                        string p = System.IO.Path.Combine(dir, name + ext);
                        if (System.IO.File.Exists(p)) { return p; }
                    }
                }
            }
            return null;
        }

        private IEnumerator Load(string file)
        {
            AudioType type = file.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ? AudioType.WAV : AudioType.OGGVORBIS;
            // WWW is given a file URI built from the local path.
            _www = new WWW(new Uri(file).AbsoluteUri);
            yield return _www;
            if (!string.IsNullOrEmpty(_www.error))
            {
                Log.LogWarning("Music: couldn't read " + file + ": " + _www.error);
                _www.Dispose(); _www = null; _file = null;
                yield break;
            }
            AudioClip clip = _www.GetAudioClip(false, true, type);     // streamed
            if (clip == null)
            {
                Log.LogWarning("Music: couldn't decode " + file);
                _www.Dispose(); _www = null; _file = null;
                yield break;
            }
            // wait up to ten seconds for the clip to finish loading
            float giveUp = Time.realtimeSinceStartup + 10f;
            // The loop ends on Loaded, Failed or the timeout. A clip still loading after ten
            // seconds goes on to be played anyway.
            while (clip.loadState == AudioDataLoadState.Loading && Time.realtimeSinceStartup < giveUp) { yield return null; }
            if (clip.loadState == AudioDataLoadState.Failed)
            {
                Log.LogWarning("Music: couldn't decode " + file);
                Destroy(clip);
                _www.Dispose(); _www = null; _file = null;
                yield break;
            }
            clip.name = System.IO.Path.GetFileName(file);
            _src.clip = clip;
            _src.volume = Volume;
            _src.Play();
            // When music is off the clip is started and paused at once, so Update's UnPause can
            // resume it later.
            if (!Enabled) { _src.Pause(); }
            // the streamed clip reads from the WWW, so it is kept alive until the clip is dropped
            _held = _www;
            _www = null;
            Log.LogInfo("Music: " + file + (Enabled ? "" : " (music is off)"));
        }

        private void OnDestroy()
        {
            Stop();
        }
    }
}
