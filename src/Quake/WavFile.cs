// A RIFF WAV sound as Quake's sound/ files store it: uncompressed PCM, 8-bit unsigned or 16-bit signed.
using System;
using System.Text;

namespace QuakeLoader.Quake
{
    public sealed class WavFile
    {
        public int Channels, Rate;
        /// <summary>Interleaved samples from -1 to 1; Samples.Length / Channels frames.</summary>
        public float[] Samples;

        public int Frames => Samples.Length / Channels;

        /// <summary>The sound in d, or null when it is no RIFF WAVE of 8- or 16-bit PCM. A data chunk
        /// that claims more than the file holds is cut to what is there.</summary>
        public static WavFile Decode(byte[] d)
        {
            if (d == null || d.Length < 12 || Tag(d, 0) != "RIFF" || Tag(d, 8) != "WAVE") return null;
            int format = 0, channels = 0, rate = 0, bits = 0;
            int pos = 12;
            while (pos + 8 <= d.Length)
            {
                string id = Tag(d, pos);
                int size = BitConverter.ToInt32(d, pos + 4), body = pos + 8;
                if (size < 0) return null;
                if (id == "fmt " && size >= 16 && body + 16 <= d.Length)
                {
                    format = BitConverter.ToInt16(d, body);
                    channels = BitConverter.ToInt16(d, body + 2);
                    rate = BitConverter.ToInt32(d, body + 4);
                    bits = BitConverter.ToInt16(d, body + 14);
                }
                else if (id == "data")
                {
                    if (format != 1 || channels <= 0 || rate <= 0 || (bits != 8 && bits != 16)) return null;
                    int bytes = bits / 8;
                    int n = Math.Min(size, d.Length - body) / (bytes * channels) * channels;
                    var s = new float[n];
                    for (int i = 0; i < n; i++)
                        s[i] = bits == 8 ? (d[body + i] - 128) / 128f : BitConverter.ToInt16(d, body + i * 2) / 32768f;
                    return new WavFile { Channels = channels, Rate = rate, Samples = s };
                }
                // Chunks are padded to an even length.
                pos = (int)Math.Min((long)body + size + (size & 1), d.Length);
            }
            return null;
        }

        private static string Tag(byte[] d, int at) => Encoding.ASCII.GetString(d, at, 4);
    }
}
