// Stand-in for the Unity 5.6 engine, which can't be had here: JsonUtility.
// A small JSON reader that fills the public fields of the target type: numbers, strings,
// bools, arrays, lists and nested serializable classes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default(T);
            int i = 0;
            object tree = Parse(json, ref i);
            Skip(json, ref i);
            if (i < json.Length) throw new ArgumentException("JSON parse error: text after the value at " + i);
            return (T)Convert(tree, typeof(T));
        }

        static object Convert(object v, Type t)
        {
            if (v == null) return t.IsValueType ? Activator.CreateInstance(t) : t == typeof(string) ? null : Empty(t);
            if (t == typeof(string)) return v as string ?? System.Convert.ToString(v, CultureInfo.InvariantCulture);
            if (t == typeof(bool)) return v is bool ? v : System.Convert.ToDouble(v, CultureInfo.InvariantCulture) != 0;
            if (t.IsPrimitive) return System.Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
            var list = v as List<object>;
            if (t.IsArray)
            {
                Array a = Array.CreateInstance(t.GetElementType(), list == null ? 0 : list.Count);
                for (int k = 0; k < a.Length; k++) a.SetValue(Convert(list[k], t.GetElementType()), k);
                return a;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)Activator.CreateInstance(t);
                if (list != null) foreach (object e in list) l.Add(Convert(e, t.GetGenericArguments()[0]));
                return l;
            }
            var obj = v as Dictionary<string, object>;
            // A class is filled whether or not it is marked Serializable, while Unity skips fields
            // whose type is not serializable.
            object o = Activator.CreateInstance(t, true);
            if (obj == null) return o;
            // Only public instance fields are read, while Unity also fills private fields marked
            // SerializeField.
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                object fv;
                if (!f.IsNotSerialized && obj.TryGetValue(f.Name, out fv))
                    f.SetValue(o, Convert(fv, f.FieldType));
            }
            return o;
        }

        // as in Unity, a missing array or class field comes out empty rather than null
        static object Empty(Type t)
        {
            if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
            return t.IsAbstract || t.IsInterface ? null : Activator.CreateInstance(t, true);
        }

        static void Skip(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
        static Exception Error(int i) { return new ArgumentException("JSON parse error at " + i); }

        // objects become dictionaries, arrays lists, numbers doubles
        static object Parse(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) throw Error(i);
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>();
                i++; Skip(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return d; }
                while (true)
                {
                    Skip(s, ref i);
                    if (i >= s.Length || s[i] != '"') throw Error(i);
                    string key = Str(s, ref i);
                    Skip(s, ref i);
                    if (i >= s.Length || s[i++] != ':') throw Error(i);
                    d[key] = Parse(s, ref i);
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; return d; }
                    throw Error(i);
                }
            }
            if (c == '[')
            {
                var l = new List<object>();
                i++; Skip(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(Parse(s, ref i));
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; return l; }
                    throw Error(i);
                }
            }
            if (c == '"') return Str(s, ref i);
            foreach (string w in new[] { "true", "false", "null" })
                if (string.CompareOrdinal(s, i, w, 0, w.Length) == 0) { i += w.Length; return w == "null" ? null : (object)(w == "true"); }
            int st = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            double num;
            if (i == st || !double.TryParse(s.Substring(st, i - st), NumberStyles.Float, CultureInfo.InvariantCulture, out num)) throw Error(st);
            return num;
        }

        static string Str(string s, ref int i)
        {
            var b = new StringBuilder();
            for (i++; i < s.Length && s[i] != '"'; i++)
            {
                if (s[i] != '\\') { b.Append(s[i]); continue; }
                char e = s[++i];
                if (e == 'u') { b.Append((char)int.Parse(s.Substring(i + 1, 4), NumberStyles.HexNumber)); i += 4; }
                else b.Append(e == 'n' ? '\n' : e == 't' ? '\t' : e == 'r' ? '\r' : e == 'b' ? '\b' : e == 'f' ? '\f' : e);
            }
            if (i >= s.Length) throw Error(i);
            i++;
            return b.ToString();
        }
    }
}
