using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace QuakeLoader.Unity {

    // Turns off known post-processing components on every camera while that is wanted, and turns them back
    // on afterwards. They are found by type name along each component's inheritance chain, so no reference
    // to their assemblies is needed.
    public sealed class PostFxSuppressor {

        // Matched against the FullName of each type in the component's inheritance chain.
        private static readonly HashSet<string> Targets = new HashSet<string>(StringComparer.Ordinal) {
            "AmplifyColorBase", "AmplifyBloom.AmplifyBloomBase",
            "UnityEngine.Rendering.PostProcessing.PostProcessLayer",
        };

        private readonly ManualLogSource _log;
        /// <summary>
        /// Holds only components this class turned off. Ones already disabled are never listed, so
        /// Restore leaves them off.
        /// </summary>
        private readonly List<Behaviour> _disabled = new List<Behaviour>();
        private float _nextScan;

        public PostFxSuppressor(ManualLogSource log) { _log = log; }

        // True while suppression is wanted. The cameras are scanned again each second, so cameras that appear
        // later are caught too.
        public bool Active { get; private set; }

        public void Tick(bool wantSuppressed) {
            // Restores only once per suppression period, since Restore clears Active.
            if (!wantSuppressed) { if (Active) Restore(); return; }
            Active = true;
            // Unscaled time, so scans continue while the time scale is zero.
            if (Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + 1f;
            foreach (Camera c in Camera.allCameras) {
                foreach (Behaviour b in c.GetComponents<Behaviour>()) {
                    // If the game re-enables a component, the next scan lists it again. Enabling
                    // it twice in Restore changes nothing further.
                    if (b == null || !b.enabled || !IsTarget(b.GetType())) continue;
                    b.enabled = false;
                    _disabled.Add(b);
                    _log.LogInfo("Post-FX off while in Quake: " + b.GetType().Name + " on " + c.name);
                }
            }
        }

        public void Restore() {
            foreach (Behaviour b in _disabled) {
                // Destroyed components compare equal to null in Unity and are skipped.
                if (b != null) b.enabled = true;
            }
            if (_disabled.Count > 0) _log.LogInfo("Post-FX restored (" + _disabled.Count + " components).");
            _disabled.Clear();
            // _nextScan is kept, so re-activating within a second of the last scan waits out the
            // remainder.
            Active = false;
        }

        private static bool IsTarget(Type t) {
            // Walking base types lets subclasses of a target match. A target name without a dot
            // matches only a type in no namespace.
            for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType) {
                if (Targets.Contains(t.FullName)) return true;
            }
            return false;
        }
    }
}
