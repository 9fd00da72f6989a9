using System;
using System.Collections.Generic;

namespace QuakeLoader.Quake
{
    /// <summary>The 256-entry palette lump. Indices from 224 up are the fullbright colours.</summary>
    public sealed class QuakePalette
    {
        public const int FirstFullbright = 224;
        public readonly byte[] Rgb = new byte[768];

        public QuakePalette(byte[] lmp)
        {
            if (lmp == null || lmp.Length < 768)
                throw new ArgumentException("gfx/palette.lmp missing or too short");
            // Only the first 768 bytes (256 × RGB) are used. Any trailing bytes are ignored.
            Buffer.BlockCopy(lmp, 0, Rgb, 0, 768);
        }

        /// <summary>Greyscale fallback palette.</summary>
        public static QuakePalette Grey()
        {
            var lmp = new byte[768];
            // Index i maps to (i, i, i), e.g. 128 becomes mid grey.
            for (int i = 0; i < 256; i++) lmp[i * 3] = lmp[i * 3 + 1] = lmp[i * 3 + 2] = (byte)i;
            return new QuakePalette(lmp);
        }
    }

    /// <summary>gfx.wad holds the status-bar / menu pictures, stored as
    /// <c>int width, int height</c> followed by row-major rows.</summary>
    public sealed class GfxWad
    {
        public sealed class Lump
        {
            public string Name;
            public int Offset;
            public int Size;
            public int Type;
        }

        public readonly Dictionary<string, Lump> Lumps = new Dictionary<string, Lump>(StringComparer.OrdinalIgnoreCase);
        private byte[] _d;

        public static GfxWad Load(byte[] d)
        {
            // The 12-byte header is the four-byte magic, the lump count at offset 4 and the
            // directory offset at offset 8.
            if (d == null || d.Length < 12 || d[0] != 'W' || d[1] != 'A' || d[2] != 'D' || d[3] != '2')
                throw new FormatException("not a WAD2");
            var w = new GfxWad { _d = d };
            int n = BitConverter.ToInt32(d, 4), dir = BitConverter.ToInt32(d, 8);

            for (int i = 0; i < n; i++)
            {
                // Each directory entry is 32 bytes: offset at +0, size at +8, type byte at +12 and
                // a 16-byte name at +16. Bytes +4..+7 and +13..+15 are not read.
                int e = dir + i * 32;
                if (e + 32 > d.Length) throw new FormatException("WAD2 directory runs past the end");
                var l = new Lump { Offset = BitConverter.ToInt32(d, e), Size = BitConverter.ToInt32(d, e + 8), Type = d[e + 12], Name = Bytes.CString(d, e + 16, 16) };
                // Entries whose data falls outside the file are skipped instead of failing the
                // load. A later entry with the same name, in any case, replaces an earlier one.
                if (l.Offset >= 0 && l.Offset + l.Size <= d.Length) w.Lumps[l.Name] = l;
            }
            return w;
        }

        /// <summary>Width/height lump: `conchars` (128×128, fixed) or the int,int pair of everything else.</summary>
        public bool TryPic(string name, out int width, out int height, out byte[] pixels)
        {
            width = height = 0; pixels = null;
            if (!Lumps.TryGetValue(name, out Lump l)) return false;

            // conchars has no width/height header. It is a bare 128×128 block of palette indices.
            if (string.Equals(name, "conchars", StringComparison.OrdinalIgnoreCase))
            {
                if (l.Size < 128 * 128) return false;
                width = height = 128;
                pixels = new byte[128 * 128];
                Buffer.BlockCopy(_d, l.Offset, pixels, 0, pixels.Length);
                return true;
            }
            if (l.Size < 8) return false;
            width = BitConverter.ToInt32(_d, l.Offset);
            height = BitConverter.ToInt32(_d, l.Offset + 4);
            // The header plus width×height pixels must fit inside the lump. A 24×24 pic needs at
            // least 584 bytes.
            if (width <= 0 || height <= 0 || 8 + width * height > l.Size) return false;
            pixels = new byte[width * height];
            Buffer.BlockCopy(_d, l.Offset + 8, pixels, 0, pixels.Length);
            return true;
        }

        /// <summary>Row 0 of a Quake pic is at the top; flip to bottom-up rows so the
        /// caller can hand it straight to Texture2D.LoadRawTextureData.</summary>
        public static byte[] ToRgba(byte[] px, int w, int h, QuakePalette pal, int clear)
        {
            var o = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Destination row y reads source row h-1-y. For h = 24, output row 0 comes
                    // from source row 23.
                    int ci = px[(h - 1 - y) * w + x];
                    int o4 = (y * w + x) * 4;
                    o[o4] = pal.Rgb[ci * 3];
                    o[o4 + 1] = pal.Rgb[ci * 3 + 1];
                    o[o4 + 2] = pal.Rgb[ci * 3 + 2];
                    // Only the index equal to clear gets alpha 0. A value outside 0..255, such as
                    // -1, leaves every pixel opaque.
                    o[o4 + 3] = (byte)(ci == clear ? 0 : 255);
                }
            return o;
        }
    }

    // -----------------------------------------------------------------------
    //  Intermission composition — the classic `inter` layout
    // -----------------------------------------------------------------------

    /// <summary>Composes the classic <c>inter</c> screen — complete / time /
    /// secrets / kills — from complete.lmp, inter.lmp and the num_* digits in
    /// gfx.wad. Index 255 is treated as transparent.</summary>
    public sealed class IntermissionScreen
    {
        public const int Width = 320, Height = 176;
        /// <summary>
        /// 255 is both the transparent key of the source pics and the background fill of Pixels.
        /// </summary>
        public const byte Clear = 255;
        public readonly byte[] Pixels = new byte[Width * Height];
        public readonly List<string> Missing = new List<string>();
        private readonly Dictionary<string, Pic> _pics = new Dictionary<string, Pic>(StringComparer.OrdinalIgnoreCase);

        public IntermissionScreen(GfxWad wad, byte[] completeLmp, byte[] interLmp)
        {
            Add("complete", Lmp(completeLmp));
            Add("inter", Lmp(interLmp));
            // Every name is registered even when its pic fails. A null entry lands in Missing and
            // is skipped by DrawPic.
            if (wad != null)
            {
                var names = new List<string> { "num_colon", "num_slash" };
                for (int i = 0; i < 10; i++) names.Add("num_" + i);
                foreach (var n in names)
                {
                    Pic p = null;
                    if (wad.TryPic(n, out int w, out int h, out byte[] px))
                        p = new Pic { W = w, H = h, Px = px };
                    Add(n, p);
                }
            }
            else
            {
                // Without a WAD the digits are registered as null, which makes Usable false.
                for (int i = 0; i < 10; i++) Add("num_" + i, null);
            }
        }

        /// <summary>num_0 and at least one big lump: enough to draw a screen worth showing.</summary>
        public bool Usable =>
            _pics.ContainsKey("num_0") && _pics["num_0"] != null && (Has("complete") || Has("inter"));

        private bool Has(string n) => _pics.TryGetValue(n, out Pic p) && p != null;
        private void Add(string name, Pic p) { _pics[name] = p; if (p == null) Missing.Add(name); }

        /// <summary>A plain width+height lmp: the same two-int layout as a WAD2
        /// "pic" lump, with the pixels right behind them.</summary>
        public static bool TryLmp(byte[] d, out int w, out int h, out byte[] px)
        {
            w = h = 0; px = null;
            if (d == null || d.Length < 8) return false;
            w = BitConverter.ToInt32(d, 0);
            h = BitConverter.ToInt32(d, 4);
            // The 4096 limit keeps w*h at or below 16M, so the size check and the allocation
            // cannot overflow int.
            if (w <= 0 || h <= 0 || w > 4096 || h > 4096 || d.Length < 8 + w * h) return false;
            px = new byte[w * h];
            Buffer.BlockCopy(d, 8, px, 0, px.Length);
            return true;
        }

        private static Pic Lmp(byte[] d)
        {
            if (!TryLmp(d, out int w, out int h, out byte[] px)) return null;
            return new Pic { W = w, H = h, Px = px };
        }

        private void DrawPic(int x, int y, string name)
        {
            if (!_pics.TryGetValue(name, out Pic p) || p == null) return;
            for (int yy = 0; yy < p.H; yy++)
            {
                int dy = y + yy;
                if (dy < 0 || dy >= Height) continue;
                for (int xx = 0; xx < p.W; xx++)
                {
                    int dx = x + xx;
                    if (dx < 0 || dx >= Width) continue;
                    byte v = p.Px[yy * p.W + xx];
                    // Index 255 is skipped so whatever was drawn earlier shows through.
                    if (v != Clear) Pixels[dy * Width + dx] = v;
                }
            }
        }

        /// <summary>Right-aligned, `digits` wide, missing high digits left as blanks.</summary>
        private void DrawNum(int x, int y, int num, int digits)
        {
            // Negative values are drawn as 0.
            int n = Math.Max(0, num);
            string s = n.ToString();
            // Only the low digits are kept: 1234 at 3 digits draws "234".
            if (s.Length > digits) s = s.Substring(s.Length - digits);
            // Digit cells are 24 px wide. A single digit at 3 digits starts at x + 48.
            x += (digits - s.Length) * 24;
            foreach (char c in s)
            {
                DrawPic(x, y, "num_" + c);
                x += 24;
            }
        }

        /// <summary>Paint into <see cref="Pixels"/>. Clears first; the time is shown
        /// in whole seconds.</summary>
        public void Draw(float seconds, int secrets, int totalSecrets, int kills, int totalKills)
        {
            // The canvas must be cleared first because DrawPic never writes transparent pixels, so
            // the previous frame would show through.
            for (int i = 0; i < Pixels.Length; i++) Pixels[i] = Clear;

            DrawPic(64, 24, "complete");
            DrawPic(0, 56, "inter");

            // Fractions are truncated: 125.9 s shows as 2:05. Seconds always take two digit cells,
            // and minutes above 999 lose their high digits.
            int sec = Math.Max(0, (int)seconds);
            int m = sec / 60, s = sec % 60;
            DrawNum(160, 64, m, 3);
            DrawPic(234, 64, "num_colon");
            DrawPic(246, 64, "num_" + s / 10);
            DrawPic(266, 64, "num_" + s % 10);
            DrawNum(160, 104, secrets, 3);
            DrawPic(232, 104, "num_slash");
            DrawNum(240, 104, totalSecrets, 3);
            DrawNum(160, 144, kills, 3);
            DrawPic(232, 144, "num_slash");
            DrawNum(240, 144, totalKills, 3);
        }

        private sealed class Pic
        {
            public int W, H;
            public byte[] Px;
        }
    }

    // -----------------------------------------------------------------------
    //  Player quantities — the s_bar hud in miniature
    // -----------------------------------------------------------------------

    /// <summary>Per-player state: ammo pools, health, armour value/type, owned
    /// weapon bits, powerup timers and runes.
    ///
    /// Changes raise <see cref="Changed"/> instead of being polled.</summary>
    public sealed class QuakePlayer
    {
        /// <summary>
        /// Bit flags for Weapons. The axe sits apart at 4096.
        /// </summary>
        public const int ItShotgun = 1, ItSuperShotgun = 2, ItNailgun = 4, ItSuperNailgun = 8;
        public const int ItGrenadeLauncher = 16, ItRocketLauncher = 32, ItLightning = 64, ItAxe = 4096;
        public readonly int[] Ammo = new int[4];
        /// <summary>
        /// Indexed by (int)QAmmo, in the same order as AmmoNames.
        /// </summary>
        public static readonly int[] MaxAmmo = { 100, 200, 100, 100 };
        public static readonly string[] AmmoNames = { "shells", "nails", "rockets", "cells" };
        public float Health = 100, MaxHealth = 100;
        /// <summary>Set whenever health changes.</summary>
        public bool HealthChanged;
        /// <summary>Green 0.3 / Yellow 0.6 / Red 0.8.</summary>
        public float ArmorType, ArmorValue;
        public int Weapons;

        // Powerup expiry times in world seconds.
        public float QuadUntil, PentUntil, RingUntil, SuitUntil;
        public int Runes;                 // 1/2/4/8
        /// <summary>
        /// A negative _rotNext means no rot is scheduled. Tick acts only when it is at least 0.
        /// </summary>
        private const float NotScheduled = -1f;
        private float _rotNext = NotScheduled;   // Megahealth rot schedule

        /// <summary>Raised after every state change.</summary>
        public event Action Changed;
        public void Raise() { Changed?.Invoke(); }

        public void Reset()
        {
            Array.Clear(Ammo, 0, 4);
            // The player starts with 25 shells and no other ammo.
            Ammo[0] = 25;
            Health = 100; HealthChanged = true;
            ArmorType = 0; ArmorValue = 0;
            Weapons = ItShotgun | ItAxe;
            // Runes and MaxHealth are left unchanged by Reset.
            QuadUntil = PentUntil = RingUntil = SuitUntil = 0;
            _rotNext = NotScheduled;
            Raise();
        }

        /// <summary>Powerups expire across levels; health is clamped to 50..MaxHealth.</summary>
        public void NewLevel()
        {
            QuadUntil = PentUntil = RingUntil = SuitUntil = 0;
            // The cap is applied before the floor, so if MaxHealth were below 50 the result would
            // still be 50.
            if (Health > MaxHealth) { Health = MaxHealth; HealthChanged = true; }
            if (Health < 50) { Health = 50; HealthChanged = true; }
            _rotNext = NotScheduled;
            Raise();
        }

        /// <summary>Saved spawn parms: ammo, health clamped to 50..MaxHealth,
        /// armour and weapons, restored by <see cref="RestoreParms"/>.</summary>
        private readonly int[] _pAmmo = new int[4];
        private float _pHealth = 100;
        private float _pType, _pValue;
        private int _pWeapons;
        private bool _pSaved;
        public void SaveParms()
        {
            Array.Copy(Ammo, _pAmmo, 4);
            // With MaxHealth 100, health 30 is saved as 50 and health 180 as 100.
            _pHealth = Math.Max(50, Math.Min(MaxHealth, Health));
            _pType = ArmorType; _pValue = ArmorValue; _pWeapons = Weapons;
            _pSaved = true;
        }
        public void RestoreParms()
        {
            // Without an earlier SaveParms, restoring falls back to a full Reset.
            if (!_pSaved) { Reset(); return; }
            Array.Copy(_pAmmo, Ammo, 4);
            Health = _pHealth; HealthChanged = true;
            ArmorType = _pType; ArmorValue = _pValue; Weapons = _pWeapons;
            // Powerups and megahealth rot are never saved. They are always cleared on restore.
            QuadUntil = PentUntil = RingUntil = SuitUntil = 0; _rotNext = NotScheduled;
            Raise();
        }

        /// <summary>Returns the amount actually granted (0 at cap).</summary>
        public int Add(QAmmo t, int n)
        {
            // take is zero or negative when the pool is at or above its cap. For example, 190
            // nails plus 25 grants only 10.
            int i = (int)t, take = Math.Min(MaxAmmo[i] - Ammo[i], n);
            if (take <= 0) return 0;
            Ammo[i] += take; Raise(); return take;
        }

        /// <summary>Returns the amount actually paid (0 if the pool is empty).</summary>
        public int Take(QAmmo t, int n)
        {
            // A zero or negative n pays nothing and raises no event.
            int i = (int)t, take = Math.Min(n, Ammo[i]);
            if (take <= 0) return 0;
            Ammo[i] -= take; Raise(); return take;
        }

        public bool Has(QPowerup p, float time)
        {
            switch (p)
            {
                case QPowerup.Quad: return QuadUntil > time;
                case QPowerup.Pent: return PentUntil > time;
                case QPowerup.Ring: return RingUntil > time;
                case QPowerup.Suit: return SuitUntil > time;
            }
            return false;
        }

        /// <summary>Armour absorbs ceil(type * damage) in Q1 units, up to its value;
        /// returns the remaining damage.</summary>
        public float Absorb(float damage, float unitsPerPoint)
        {
            // Non-positive damage or scale is passed back unchanged.
            if (damage <= 0 || unitsPerPoint <= 0) return damage;
            float d = damage / unitsPerPoint;              // to Q1 units
            if (ArmorType <= 0 || ArmorValue <= 0) return damage;
            // Example with unitsPerPoint 1 and green armour (0.3, value 100) taking 10 damage:
            // save = ceil(3) = 3, armour drops to 97 and 7 damage is returned.
            float save = (float)Math.Ceiling(ArmorType * d);
            // If the save would use up the armour, it takes all that remains and the armour type
            // is cleared. With value 2, a save of 3 becomes 2 and 8 damage passes through.
            if (save >= ArmorValue) { save = ArmorValue; ArmorType = 0; }
            ArmorValue -= save;
            Raise();
            return Math.Max(0, d - save) * unitsPerPoint;
        }

        /// <summary>Health touch. `ignoreMax` is megahealth.
        /// Returns whether the effect applied (false = stay on map).</summary>
        public bool Heal(float amount, bool ignoreMax)
        {
            // A player at 0 health or below cannot be healed.
            if (Health <= 0) return false;
            if (!ignoreMax && Health >= MaxHealth) return false;
            // The amount is rounded up, so 14.2 heals 15.
            Health += (float)Math.Ceiling(amount);
            if (!ignoreMax && Health >= MaxHealth) Health = MaxHealth;
            // Megahealth can push health above MaxHealth, but never above 250.
            if (Health > 250) Health = 250;
            HealthChanged = true;
            Raise();
            return true;
        }

        /// <summary>
        /// Rot begins 5 s after the pickup. Each new megahealth restarts the delay.
        /// </summary>
        public void StartRot(float time) { _rotNext = time + 5.0f; }

        /// <summary>Megahealth rot: after a 5 s delay, 1 HP per second while over
        /// MaxHealth. Returns a powerup expiry warning, if any.</summary>
        public string Tick(float time, out string sound)
        {
            sound = null;
            if (_rotNext >= 0 && time >= _rotNext)
            {
                if (Health > MaxHealth)
                {
                    // The next step is set from the current time, not the last due time, so missed
                    // seconds are not caught up.
                    Health -= 1; HealthChanged = true; _rotNext = time + 1.0f;
                    Raise();
                }
                else _rotNext = NotScheduled;
            }
            string warn = null;
            // All four powerups are checked every tick. When several warn on the same tick, the
            // last one in this order supplies both text and sound.
            warn = Warn(QPowerup.Ring, RingUntil, time, "Ring of Shadows magic is fading", "items/inv2.wav", ref sound) ?? warn;
            warn = Warn(QPowerup.Pent, PentUntil, time, "Protection is almost burned out", "items/protect2.wav", ref sound) ?? warn;
            warn = Warn(QPowerup.Quad, QuadUntil, time, "Quad Damage is wearing off", "items/damage2.wav", ref sound) ?? warn;
            warn = Warn(QPowerup.Suit, SuitUntil, time, "Air supply in Biosuit expiring", "items/suit2.wav", ref sound) ?? warn;
            return warn;
        }

        /// <summary>
        /// Indexed by (int)QPowerup, which assumes its values are below 5.
        /// </summary>
        private readonly bool[] _warned = new bool[5];
        /// <summary>Each warning fires once within the last 3 seconds, re-arming when
        /// the powerup expires or its timer is set back above 3 seconds.</summary>
        private string Warn(QPowerup p, float until, float time, string text, string snd, ref string sound)
        {
            int k = (int)p;
            // Changed is raised on expiry only if a warning had fired. until > 0 skips powerups
            // that were never given.
            if (until <= time) { if (_warned[k] && until > 0) Raise(); _warned[k] = false; return null; }   // expired
            if (until - time > 3.0f) { _warned[k] = false; return null; }
            if (_warned[k]) return null;
            _warned[k] = true;
            sound = snd;
            return text;
        }

        /// <summary>Powerup pickups: 30 seconds of world time each.</summary>
        public void Give(QPowerup p, float time)
        {
            // A repeat pickup restarts the 30 s from now instead of adding to the time left.
            float t = time + 30f;
            switch (p)
            {
                case QPowerup.Quad: QuadUntil = t; break;
                case QPowerup.Pent: PentUntil = t; break;
                case QPowerup.Ring: RingUntil = t; break;
                case QPowerup.Suit: SuitUntil = t; break;
            }
            // Clearing the flag re-arms the warning for the new timer.
            _warned[(int)p] = false;
            Raise();
        }
    }
}
