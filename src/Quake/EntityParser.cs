/*
 * Turns entity-lump text into a list of Entity objects. Parse pulls tokens from Next one at a time
 * and runs a small state machine: "{" opens an entity, tokens then pair off as key and value, and
 * "}" closes it. Next skips whitespace and // line comments, and returns quoted strings, single
 * braces or bare words. Both methods share the scan position, which Next advances by reference.
 */
using System.Collections.Generic;
using System.Text;

namespace QuakeLoader.Quake
{
    /// <summary>Parses the entity lump: a list of {key value} brace blocks.</summary>
    public static class EntityParser
    {
        /// <summary>
        /// An empty or all-whitespace string yields an empty list. Each entity's Index is its
        /// position among the entities already kept.
        /// </summary>
        public static List<Entity> Parse(string text)
        {
            var ents = new List<Entity>();
            int i = 0;
            Entity cur = null;
            // Holds a key while its value is awaited, so tokens alternate key, value, key, value
            // inside a brace block.
            string pending = null;

            string tok;
            while ((tok = Next(text, ref i)) != null)
            {
                if (cur == null)
                {
                    if (tok == "{") { cur = new Entity { Index = ents.Count }; pending = null; }
                    continue; // stray tokens between entities are ignored
                }
                // "}" closes the entity only when no key is waiting. After a key, a "}" token is
                // stored as that key's value instead.
                if (tok == "}" && pending == null)
                {
                    ents.Add(cur);
                    cur = null;
                    continue;
                }
                if (pending == null) pending = tok;
                else
                {
                    cur.Fields[pending] = tok;
                    pending = null;
                }
            }
            // An entity still open at end of text is kept only if it has at least one field, so a
            // lone trailing "{" adds nothing.
            if (cur != null && cur.Fields.Count > 0) ents.Add(cur);
            return ents;
        }

        /// <summary>
        /// Returns null once only whitespace or comments remain. Any character at or below space
        /// counts as whitespace.
        /// </summary>
        private static string Next(string s, ref int i)
        {
            while (true)
            {
                while (i < s.Length && s[i] <= ' ') i++;
                if (i >= s.Length) return null;
                if (s[i] == '/' && i + 1 < s.Length && s[i + 1] == '/')
                {
                    while (i < s.Length && s[i] != '\n') i++;
                    continue;
                }
                break;
            }
            if (s[i] == '"')
            {
                // Quoted text is read as-is up to the next quote, with no escapes. If the closing
                // quote is missing, i ends past the end and the next call returns null.
                i++;
                var sb = new StringBuilder();
                while (i < s.Length && s[i] != '"') sb.Append(s[i++]);
                i++;
                return sb.ToString();
            }
            if (s[i] == '{' || s[i] == '}') return s[i++].ToString();

            // A bare word stops at whitespace, a quote or a brace, so "key{" yields "key" and then
            // "{".
            int start = i;
            while (i < s.Length && s[i] > ' ' && s[i] != '"' && s[i] != '{' && s[i] != '}') i++;
            return s.Substring(start, i - start);
        }
    }
}
