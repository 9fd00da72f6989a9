/*
 * Decides whether an item has a hand pose by reading pose-set JSON files from Folder into a
 * case-insensitive set of posed item IDs. Refresh rebuilds that set, the auto copy sources and the
 * per-item cache whenever the folder's stamp changes, then reads the loader config for auto copy
 * and its threshold. HasPose answers from the cache, or on a miss from the set and then a
 * similarity score over IDs and display names. Until Refresh has loaded something, HasPose returns
 * false for every item, and every rebuild clears the cache so no answer outlives a reload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using FistVR;
using UnityEngine;

namespace QuakeLoader.Unity {

    // PoseKit pose sets, read from one folder under the config path. Each set names the item IDs it poses;
    // optionally, firearms similar enough to a posed one count as posed too.
    public static class PoseKitPoses {

        // ---- per-model poses -------------------------------------------------------------

        public static string Folder { get { return Path.Combine(Paths.ConfigPath, "GlovesTan3Poses"); } }
        /// <summary>
        /// The number of distinct posed IDs, compared without case, not the number of pose sets.
        /// </summary>
        public static int Count { get { return Posed.Count; } }

        // Bumped whenever the folder's contents change.
        public static int Version { get; private set; }

        // The folder is re-read only when its stamp (file count and latest write time) changes.
        public static void Refresh(ManualLogSource log) {
            // _stamp starts null, so the first call with a missing folder still clears everything,
            // bumps Version and warns once; later calls see "none" and return quietly.
            string dir = Folder;
            if (!Directory.Exists(dir)) {
                if (_stamp != "none") {
                    Posed.Clear(); AutoCopySources.Clear(); Cache.Clear(); _stamp = "none"; Version++;
                    log.LogWarning("PoseKit pose folder not found: " + dir);
                }
                return;
            }
            string[] files = Directory.GetFiles(dir, "*.json");
            long ticks = 0;
            // The stamp takes the newest write time over the JSON files and the loader config, so
            // editing either one triggers a full reload.
            foreach (string f in files) ticks = Math.Max(ticks, File.GetLastWriteTimeUtc(f).Ticks);
            string cfg = Path.Combine(Paths.ConfigPath, "gt3posekit.loader.cfg");
            if (File.Exists(cfg)) ticks = Math.Max(ticks, File.GetLastWriteTimeUtc(cfg).Ticks);
            // For example, three files whose newest write is at tick T give the stamp "3:T".
            string stamp = files.Length + ":" + ticks;
            if (stamp == _stamp) return;
            _stamp = stamp;
            Version++;
            Posed.Clear();
            AutoCopySources.Clear();
            Cache.Clear();
            int sets = 0;
            foreach (string f in files) {
                // A file named rig.json, in any case, is never read as a pose set.
                if (Path.GetFileName(f).Equals("rig.json", StringComparison.OrdinalIgnoreCase)) continue;
                try {
                    PoseFile set = JsonUtility.FromJson<PoseFile>(File.ReadAllText(f));
                    // A file must declare format gt3poses and list item IDs, or it is skipped
                    // without a warning; JsonUtility leaves absent fields at their defaults.
                    if (set == null || set.format != "gt3poses" || set.match == null || set.match.itemIds == null) continue;
                    bool hasPoses = HasPoses(set.poses);
                    bool hasParts = set.parts != null && set.parts.Length != 0;
                    bool hasPump = set.pump != null && HasPoses(set.pump.poses);
                    // A set counts when it has a pose with joints, any part at all, or a pump pose
                    // with joints; parts are not checked for joints.
                    if (!hasPoses && !hasParts && !hasPump) continue;
                    sets++;
                    foreach (string id in set.match.itemIds) {
                        // Blank IDs are skipped and the rest are trimmed, so " ABC" and "abc"
                        // become one entry in the case-insensitive set.
                        if (string.IsNullOrEmpty(id) || id.Trim().Length == 0) continue;
                        Posed.Add(id.Trim());
                        // Sets marked noAutoCopy, or holding only a pump, do not seed similarity matches.
                        if (!set.noAutoCopy && (hasPoses || hasParts)) AutoCopySources.Add(id.Trim());
                    }
                } catch (Exception e) {
                    // A bad file is logged and skipped while the others still load; the stamp is
                    // already set, so the file is not tried again until the folder or config
                    // changes.
                    log.LogWarning("PoseKit file unreadable, skipped: " + Path.GetFileName(f) + " (" + e.Message + ")");
                }
            }
            // The config is read after the sets, so the log line reports the fresh auto copy
            // setting and threshold.
            ReadLoaderConfig(cfg);
            log.LogInfo("PoseKit poses: " + Posed.Count + " posed item IDs from " + sets + " pose sets"
                + (_autoCopy ? " (auto copy to similar guns on, similarity " + _threshold.ToString("0.00") + ")" : "") + ".");
        }

        // ---- Json mirrors, read with UnityEngine.JsonUtility ------------------------------

        [Serializable] private class Joint { public float[] p; }
        [Serializable] private class Pose { public string slot; public Joint[] joints; }
        [Serializable] private class Match { public string[] itemIds; public string[] objectNames; }
        [Serializable] private class Part { public string name; public Pose[] poses; }
        [Serializable] private class Pump { public Pose[] poses; }
        /// <summary>
        /// Field names must match the JSON keys exactly for JsonUtility to fill them.
        /// </summary>
        [Serializable] private class PoseFile {
            public string format, name;
            public Match match;
            public Pose[] poses;
            public Part[] parts;
            public Pump pump;
            public bool noAutoCopy;
        }

        /// <summary>
        /// True when at least one pose has a non-empty joints array; null arrays, null poses and
        /// empty joints all count as no pose.
        /// </summary>
        private static bool HasPoses(Pose[] poses) {
            if (poses == null) return false;
            foreach (var p in poses) if (p != null && p.joints != null && p.joints.Length > 0) return true;
            return false;
        }

        // Reads InGameFallback and MinimumSimilarity from "key = value" lines; lines starting with # are skipped.
        private static void ReadLoaderConfig(string cfg) {
            // Defaults are restored first, so removing a key or the whole config turns auto copy
            // off and resets the threshold to 0.8.
            _autoCopy = false;
            _threshold = 0.8f;
            if (!File.Exists(cfg)) return;
            foreach (string raw in File.ReadAllLines(cfg)) {
                string line = raw.Trim();
                if (line.StartsWith("#") || !line.Contains("=")) continue;
                string key = line.Substring(0, line.IndexOf('=')).Trim();
                // Only the first '=' splits the key from the value, so a value may itself contain
                // '='.
                string val = line.Substring(line.IndexOf('=') + 1).Trim();
                // Any value other than true, in any case, turns auto copy off.
                if (key == "InGameFallback") { _autoCopy = val.Equals("true", StringComparison.OrdinalIgnoreCase); continue; }
                float t;
                // The invariant culture makes "0.75" parse the same on every locale; an unparsable
                // value keeps the default threshold.
                if (key == "MinimumSimilarity" && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out t)) _threshold = t;
            }
        }

        // ---- similarity, and the pool check -----------------------------------------------

        // An item is posed when its ID is listed, or, with auto copy on, when it is a firearm whose ID or
        // display name is similar enough to a listed one.
        public static bool HasPose(FVRObject o) {
            // An object without an ID is never posed and is never cached.
            if (o == null || string.IsNullOrEmpty(o.ItemID)) return false;
            bool hit;
            // Answers, negative ones included, are cached by ID until the next reload, so the
            // similarity loop runs at most once per ID.
            if (Cache.TryGetValue(o.ItemID, out hit)) return hit;
            hit = Posed.Contains(o.ItemID);
            // Only firearms are matched by similarity, and only against IDs from sets that allow
            // auto copy.
            if (!hit && _autoCopy && o.Category == FVRObject.ObjectCategory.Firearm) {
                foreach (string src in AutoCopySources) {
                    float s = Score(o.ItemID, src);
                    // Display names are compared too, and the better score counts.
                    FVRObject sObj;
                    // When the source ID yields an object and both display names are present, the
                    // display names are scored as well; otherwise only the ID score counts.
                    if (IM.OD != null && IM.OD.TryGetValue(src, out sObj) && sObj != null
                        && !string.IsNullOrEmpty(o.DisplayName) && !string.IsNullOrEmpty(sObj.DisplayName)) {
                        s = Math.Max(s, Score(o.DisplayName, sObj.DisplayName));
                    }
                    // The first source at or above the threshold ends the search: with the default
                    // of 0.8, a 0.85 prefix match counts and a 0.5 edit-distance score does not.
                    if (s >= _threshold) { hit = true; break; }
                }
            }
            Cache[o.ItemID] = hit;
            return hit;
        }

        /// <summary>
        /// Scores two names from 0 to 1 in stages: equal normalized text gives 1, different leading
        /// letter tokens give 0, differences only in numbers give 0.9, a token prefix gives 0.85,
        /// and anything else gets one minus the edit distance over the longer length.
        /// </summary>
        private static float Score(string a, string b) {
            string x = Normalize(a), y = Normalize(b);
            if (x.Length == 0 || y.Length == 0) return 0f;
            if (x == y) return 1f;
            var tx = Tokens(x);
            var ty = Tokens(y);
            if (tx.Count == 0 || ty.Count == 0) return 0f;
            if (FirstAlpha(tx) != FirstAlpha(ty)) return 0f;         // different leading names never match
            // Same token sequence except for numbers at most two apart.
            if (tx.Count == ty.Count) {
                // For "ak47" against "ak48", the tokens [ak,47] and [ak,48] differ only by numbers
                // one apart, giving 0.9; "ak74" differs by 27, falls through, and scores 1 - 2/4 =
                // 0.5.
                bool onlyDigits = true, anyDigit = false;
                for (int i = 0; i < tx.Count; i++) {
                    if (tx[i] == ty[i]) continue;
                    anyDigit = true;
                    int da, db;
                    if (!int.TryParse(tx[i], out da) || !int.TryParse(ty[i], out db) || Math.Abs(da - db) > 2) { onlyDigits = false; break; }
                }
                if (anyDigit && onlyDigits) return 0.9f;
            }
            // One token sequence of at least two tokens continued by the other.
            List<string> shorter = tx.Count < ty.Count ? tx : ty, longer = tx.Count < ty.Count ? ty : tx;
            // The shorter sequence needs at least two tokens: "m4a1" [m,4,a,1] is a prefix of
            // "m4a1s" and scores 0.85, but "ak" against "ak47" has one token and scores 1 - 2/4 =
            // 0.5.
            if (shorter.Count != longer.Count && shorter.Count >= 2) {
                bool prefix = true;
                for (int i = 0; i < shorter.Count; i++) if (shorter[i] != longer[i]) { prefix = false; break; }
                if (prefix) return 0.85f;
            }
            int d = Levenshtein(x, y);
            // Both strings are non-empty here, so the divisor is at least 1.
            return 1f - (float)d / Math.Max(x.Length, y.Length);
        }

        /// <summary>
        /// Lower-cases with the invariant culture and keeps only letters and digits, so "M1911-A1"
        /// becomes "m1911a1".
        /// </summary>
        private static string Normalize(string s) {
            if (string.IsNullOrEmpty(s)) return "";
            var b = new System.Text.StringBuilder();
            string lower = s.ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++) { char c = lower[i]; if (char.IsLetterOrDigit(c)) b.Append(c); }
            return b.ToString();
        }

        /// <summary>
        /// Splits the text into runs of letters and runs of digits, so "m1911a1" gives
        /// [m,1911,a,1].
        /// </summary>
        private static List<string> Tokens(string s) {
            var t = new List<string>();
            var sb = new System.Text.StringBuilder();
            int mode = -1;                      // -1 start, 0 letters, 1 digits
            foreach (char c in s) {
                int m = char.IsDigit(c) ? 1 : 0;
                if (m != mode) {
                    if (sb.Length > 0) t.Add(sb.ToString());
                    sb.Length = 0;
                    mode = m;
                }
                sb.Append(c);
            }
            if (sb.Length > 0) t.Add(sb.ToString());
            // Leading zeros are stripped from digit runs so that "007" and "7" compare equal, and
            // an all-zero run becomes "0".
            for (int i = 0; i < t.Count; i++) if (char.IsDigit(t[i][0])) { string v = t[i].TrimStart('0'); t[i] = v.Length == 0 ? "0" : v; }
            return t;
        }

        /// <summary>
        /// Returns the first letter token, or empty when every token is a number, so two all-number
        /// names pass the leading-name check.
        /// </summary>
        private static string FirstAlpha(List<string> t) {
            foreach (string s in t) if (!char.IsDigit(s[0])) return s;
            return "";
        }

        /// <summary>
        /// Edit distance kept in two rolling rows; the arrays swap after each row, so the finished
        /// row ends up in prev.
        /// </summary>
        private static int Levenshtein(string a, string b) {
            int[] prev = new int[b.Length + 1], cur = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) prev[j] = j;
            for (int i = 1; i <= a.Length; i++) {
                cur[0] = i;
                for (int j = 1; j <= b.Length; j++) cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
                int[] tmp = prev; prev = cur; cur = tmp;
            }
            return prev[b.Length];
        }

        /// <summary>
        /// These three collections compare IDs without case, which matches the trimmed IDs read
        /// from the files.
        /// </summary>
        private static readonly HashSet<string> Posed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> AutoCopySources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, bool> Cache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private static bool _autoCopy;
        private static float _threshold = 0.8f;
        /// <summary>
        /// Null until the first Refresh, so the first call always reads the folder.
        /// </summary>
        private static string _stamp;
    }
}
