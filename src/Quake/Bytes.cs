/*
 * Small readers for the fixed-size strings in Quake's binary files.
 */
using System;
using System.Text;

namespace QuakeLoader.Quake
{
    public static class Bytes
    {
        /// <summary>The ASCII text at offset, up to the first NUL or maxLen bytes.</summary>
        public static string CString(byte[] data, int offset, int maxLen)
        {
            var sb = new StringBuilder();
            int end = Math.Min(offset + maxLen, data.Length);
            for (int i = offset; i < end && data[i] != 0; i++) sb.Append((char)data[i]);
            return sb.ToString();
        }
    }

    /// <summary>Leaf contents as PointContents returns them.</summary>
    public static class QContents
    {
        public const int Empty = -1, Water = -3, Slime = -4, Lava = -5;
    }
}
