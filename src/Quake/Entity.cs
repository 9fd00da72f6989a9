/*
 * One entity of the entity lump: its key/value pairs (filled by EntityParser) and typed readers.
 */
using System.Collections.Generic;
using System.Globalization;

namespace QuakeLoader.Quake
{
    /// <summary>
    /// Every typed reader goes through Get, so a missing key reads as "" and then falls back to the
    /// reader's default.
    /// </summary>
    public sealed class Entity
    {
        public int Index;
        public Dictionary<string, string> Fields = new Dictionary<string, string>();

        public string ClassName { get { return Get("classname"); } }
        public Vec3 Origin { get { return Vector("origin", default(Vec3)); } }
        /// <summary>
        /// Parsed as a float and then truncated, so "1.5" gives 1 and no key gives 0.
        /// </summary>
        public int SpawnFlags { get { return (int)Float("spawnflags", 0); } }

        /// <summary>"*N" gives N; no model or a file model gives 0.</summary>
        public int BrushModel
        {
            get
            {
                string m = Get("model");
                int n;
                // Get gives "" when there is no model, so StartsWith fails and the result is 0.
                // "*3" gives 3, while "*x" or a file path gives 0.
                return m.StartsWith("*") && int.TryParse(m.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
            }
        }

        /// <summary>The value of key, "" when absent.</summary>
        public string Get(string key)
        {
            string v;
            // A key that is present but holds null counts as absent.
            return Fields.TryGetValue(key, out v) && v != null ? v : "";
        }

        public float Float(string key, float def)
        {
            float f;
            return float.TryParse(Get(key).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? f : def;
        }

        public int Int(string key, int def)
        {
            float f;
            // The value is parsed as a float and then cast, so "2.9" gives 2, "-1.5" gives -1 and
            // "1e2" gives 100.
            return float.TryParse(Get(key).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? (int)f : def;
        }

        /// <summary>Three numbers separated by spaces, or def when absent or unparsable.</summary>
        public Vec3 Vector(string key, Vec3 def)
        {
            // Tabs and repeated spaces both separate, so "0  64\t-8" parses. Two or four numbers
            // give def.
            var p = Get(key).Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
            float x, y, z;
            var c = CultureInfo.InvariantCulture;
            if (p.Length == 3 && float.TryParse(p[0], NumberStyles.Float, c, out x) && float.TryParse(p[1], NumberStyles.Float, c, out y)
                && float.TryParse(p[2], NumberStyles.Float, c, out z))
                return new Vec3(x, y, z);
            return def;
        }

        public override string ToString()
        {
            // The origin is shown only when the key exists, since an absent origin reads as 0 0 0.
            return "#" + Index + " " + ClassName + (Fields.ContainsKey("origin") ? " at " + Origin : "");
        }
    }
}
