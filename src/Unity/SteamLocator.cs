using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using QuakeLoader.Quake;

namespace QuakeLoader.Unity
{
    // Finds Quake (Steam app 2310) in the user's Steam libraries, so a Steam owner needs no QuakeDir.
    public static class SteamLocator
    {
        public const string QuakeAppId = "2310";

        /// <summary>
        /// The folder holding Quake's id1 with PAKs in it, or null; reason says where it was found or why
        /// nothing was. Steam roots are tried in order: the registry's, the Steam library above the game's
        /// own install, the default install folders. Each root's libraries come from its
        /// steamapps/libraryfolders.vdf, the root itself first.
        /// </summary>
        public static string FindQuake(out string reason)
        {
            var roots = new List<string>();
            AddRegistry(roots, @"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath");
            AddRegistry(roots, @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath");
            AddRegistry(roots, @"HKEY_LOCAL_MACHINE\SOFTWARE\Valve\Steam", "InstallPath");
            // The game sits in <library>/steamapps/common/<game>, with BepInEx/config inside it.
            string game = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(Paths.ConfigPath)));
            for (string d = game; d != null; d = Path.GetDirectoryName(d))
            {
                if (Directory.Exists(Path.Combine(d, "steamapps"))) { Add(roots, d); break; }
            }
            foreach (string v in new[] { "ProgramFiles(x86)", "ProgramFiles" })
            {
                string pf = Environment.GetEnvironmentVariable(v);
                if (!string.IsNullOrEmpty(pf)) Add(roots, Path.Combine(pf, "Steam"));
            }
            Add(roots, @"C:\Program Files (x86)\Steam");

            var libraries = new List<string>();
            foreach (string root in roots)
            {
                if (!Directory.Exists(root)) continue;
                Add(libraries, root);
                string vdf = Path.Combine(Path.Combine(root, "steamapps"), "libraryfolders.vdf");
                if (File.Exists(vdf))
                    foreach (string lib in LibraryFolders(File.ReadAllText(vdf))) Add(libraries, lib);
            }
            if (libraries.Count == 0)
            {
                reason = "no Steam install found";
                return null;
            }
            foreach (string lib in libraries)
            {
                string apps = Path.Combine(lib, "steamapps");
                string manifest = Path.Combine(apps, "appmanifest_" + QuakeAppId + ".acf");
                string installDir = File.Exists(manifest) ? InstallDir(File.ReadAllText(manifest)) : null;
                string dir = Path.Combine(Path.Combine(apps, "common"), string.IsNullOrEmpty(installDir) ? "Quake" : installDir);
                string g = QuakeFs.FindGameDir(dir, "id1");
                if (g != null && QuakeFs.PakFiles(g).Count > 0)
                {
                    reason = "Steam library " + lib + (installDir != null ? ", app " + QuakeAppId : "");
                    return dir;
                }
            }
            reason = "Quake (app " + QuakeAppId + ") isn't in the Steam libraries " + string.Join(", ", libraries.ToArray());
            return null;
        }

        /// <summary>
        /// The library paths in a libraryfolders.vdf: the old form's numbered values ("1" "D:\\Lib") at
        /// the top level, or the new form's "path" inside each numbered block.
        /// </summary>
        public static List<string> LibraryFolders(string vdf)
        {
            var found = new List<string>();
            List<string> tokens = Tokens(vdf);
            int depth = 0;
            for (int i = 0; i < tokens.Count; i++)
            {
                string t = tokens[i];
                if (t == "{") { depth++; continue; }
                if (t == "}") { depth--; continue; }
                // A key followed by a string value; a key followed by "{" opens a block.
                if (i + 1 >= tokens.Count || tokens[i + 1] == "{" || tokens[i + 1] == "}") continue;
                string key = t.Substring(1), value = tokens[i + 1].Substring(1);
                i++;
                if ((depth == 1 && IsNumber(key)) || (depth == 2 && key.Equals("path", StringComparison.OrdinalIgnoreCase)))
                    found.Add(value);
            }
            return found;
        }

        /// <summary>The "installdir" value of an appmanifest .acf, or null.</summary>
        public static string InstallDir(string acf)
        {
            List<string> tokens = Tokens(acf);
            for (int i = 0; i + 1 < tokens.Count; i++)
                if (tokens[i].Equals("\"installdir", StringComparison.OrdinalIgnoreCase) && tokens[i + 1].StartsWith("\""))
                    return tokens[i + 1].Substring(1);
            return null;
        }

        /// <summary>Valve's KeyValues text as tokens: "{", "}", and each quoted string with its escapes
        /// undone, kept with a leading quote so a string "{" is no brace. // comments are skipped.</summary>
        private static List<string> Tokens(string s)
        {
            var tokens = new List<string>();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '{' || c == '}') tokens.Add(c.ToString());
                else if (c == '/' && i + 1 < s.Length && s[i + 1] == '/') { while (i < s.Length && s[i] != '\n') i++; }
                else if (c == '"')
                {
                    var b = new StringBuilder("\"");
                    for (i++; i < s.Length && s[i] != '"'; i++)
                    {
                        if (s[i] == '\\' && i + 1 < s.Length) i++;
                        b.Append(s[i]);
                    }
                    tokens.Add(b.ToString());
                }
            }
            return tokens;
        }

        private static bool IsNumber(string s)
        {
            if (s.Length == 0) return false;
            foreach (char c in s) if (c < '0' || c > '9') return false;
            return true;
        }

        /// <summary>Adds a folder once, compared by full path without case.</summary>
        private static void Add(List<string> list, string dir)
        {
            if (string.IsNullOrEmpty(dir)) return;
            try { dir = Path.GetFullPath(dir.Trim()).TrimEnd('/', '\\'); }
            catch (Exception) { return; }
            foreach (string d in list) if (d.Equals(dir, StringComparison.OrdinalIgnoreCase)) return;
            list.Add(dir);
        }

        /// <summary>A Steam root from the Windows registry; where there is no registry this throws and
        /// adds nothing.</summary>
        private static void AddRegistry(List<string> roots, string key, string name)
        {
            try { Add(roots, Microsoft.Win32.Registry.GetValue(key, name, null) as string); }
            catch (Exception) { }
        }
    }
}
