/*
 * Quake's file system: game folders of PAK files and loose files, searched as Quake does, where a
 * later mount (a mod) hides the same path in an earlier one.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace QuakeLoader.Quake
{
    public sealed class QuakeFs
    {
        // Where a file lives: a loose file (Pak null, Path its full path) or a PAK entry.
        sealed class Entry { public string Pak, Path; public int Offset, Size; }

        readonly Dictionary<string, Entry> _files = new Dictionary<string, Entry>();

        /// <summary>What was mounted, in order, for the log.</summary>
        public readonly List<string> Mounted = new List<string>();

        /// <summary>Distinct files visible.</summary>
        public int Count { get { return _files.Count; } }

        /// <summary>
        /// The game directory: dir's child named game (any case), else dir itself when it holds PAKs
        /// or a maps folder or is named game; null otherwise.
        /// </summary>
        public static string FindGameDir(string dir, string game)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
            foreach (var sub in Directory.GetDirectories(dir))
                if (Path.GetFileName(sub).Equals(game, StringComparison.OrdinalIgnoreCase)) return sub;
            if (PakFiles(dir).Count > 0 || Directory.Exists(Path.Combine(dir, "maps"))
                || Path.GetFileName(dir.TrimEnd('/', '\\')).Equals(game, StringComparison.OrdinalIgnoreCase)) return dir;
            return null;
        }

        /// <summary>Full paths of dir's pakN.pak files in numeric order; empty when there are none.</summary>
        public static List<string> PakFiles(string dir)
        {
            var found = new List<KeyValuePair<int, string>>();
            try
            {
                foreach (var f in Directory.GetFiles(dir))
                {
                    string name = Path.GetFileName(f).ToLowerInvariant();
                    int n;
                    if (name.StartsWith("pak") && name.EndsWith(".pak") && name.Length > 7
                        && int.TryParse(name.Substring(3, name.Length - 7), System.Globalization.NumberStyles.None, null, out n))
                        found.Add(new KeyValuePair<int, string>(n, f));
                }
            }
            catch (Exception) { }
            found.Sort((a, b) => a.Key.CompareTo(b.Key));
            return found.ConvertAll(kv => kv.Value);
        }

        /// <summary>
        /// Mounts dir's game directory and, when dir is not that directory itself (a data folder
        /// holding id1), the loose maps in dir/maps on top.
        /// </summary>
        public static QuakeFs OpenGameDir(string dir, string game)
        {
            var fs = new QuakeFs();
            string g = FindGameDir(dir, game);
            if (g != null) fs.MountGame(g);
            string maps = Path.Combine(dir, "maps");
            if (g != dir && Directory.Exists(maps)) fs.MountLoose(maps, "maps/");
            return fs;
        }

        /// <summary>
        /// Mounts a game folder over what is mounted already: its loose files, then its PAKs in
        /// numeric order, each hiding the same paths below it.
        /// </summary>
        public void MountGame(string dir)
        {
            MountLoose(dir, "");
            foreach (var pak in PakFiles(dir)) MountPak(pak);
        }

        void MountLoose(string dir, string prefix)
        {
            string root = Path.GetFullPath(dir).TrimEnd('/', '\\');
            var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
            foreach (var f in files)
                _files[Key(prefix + f.Substring(root.Length + 1))] = new Entry { Path = f };
            if (files.Length > 0) Mounted.Add(root + " (" + files.Length + " loose files)");
        }

        void MountPak(string pak)
        {
            using (var s = File.OpenRead(pak))
            {
                var h = ReadAt(s, 0, 12);
                if (h[0] != 'P' || h[1] != 'A' || h[2] != 'C' || h[3] != 'K') throw new InvalidDataException(pak + " is not a PAK file");
                int dirOfs = BitConverter.ToInt32(h, 4), dirLen = BitConverter.ToInt32(h, 8);
                if (dirOfs < 0 || dirLen < 0 || dirLen % 64 != 0 || (long)dirOfs + dirLen > s.Length)
                    throw new InvalidDataException(pak + " has a bad directory");
                var d = ReadAt(s, dirOfs, dirLen);
                for (int p = 0; p < dirLen; p += 64)
                {
                    var e = new Entry { Pak = pak, Offset = BitConverter.ToInt32(d, p + 56), Size = BitConverter.ToInt32(d, p + 60) };
                    if (e.Offset < 0 || e.Size < 0 || (long)e.Offset + e.Size > s.Length)
                        throw new InvalidDataException(pak + ": entry " + Bytes.CString(d, p, 56) + " out of range");
                    _files[Key(Bytes.CString(d, p, 56))] = e;
                }
            }
            Mounted.Add(pak);
        }

        static byte[] ReadAt(Stream s, long pos, int len)
        {
            var b = new byte[len];
            s.Position = pos;
            for (int got = 0, n; got < len; got += n)
                if ((n = s.Read(b, got, len - got)) <= 0) throw new EndOfStreamException();
            return b;
        }

        static string Key(string path) { return path.Replace('\\', '/').TrimStart('/').ToLowerInvariant(); }

        /// <summary>The file's bytes, or null when it isn't there (any case, \ or /).</summary>
        public byte[] Read(string path)
        {
            Entry e;
            if (path == null || !_files.TryGetValue(Key(path), out e)) return null;
            if (e.Pak == null) return File.ReadAllBytes(e.Path);
            using (var s = File.OpenRead(e.Pak)) return ReadAt(s, e.Offset, e.Size);
        }

        public bool Exists(string path) { return path != null && _files.ContainsKey(Key(path)); }

        /// <summary>Names of maps/*.bsp but the b_* item boxes, lower case, sorted.</summary>
        public List<string> MapNames()
        {
            var names = new List<string>();
            foreach (var k in _files.Keys)
                if (k.StartsWith("maps/") && k.EndsWith(".bsp") && k.IndexOf('/', 5) < 0 && !k.StartsWith("maps/b_")) names.Add(k.Substring(5, k.Length - 9));
            names.Sort(StringComparer.Ordinal);
            return names;
        }
    }
}
