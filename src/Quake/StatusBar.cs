// Quake's status bar (the sbar with the ibar above it), composed from gfx.wad's pictures into palette indices.
using System;
using System.Collections.Generic;

namespace QuakeLoader.Quake
{
    /// <summary>What the status bar shows; the pouch fills it and hands it to <see cref="StatusBar.Draw"/>.</summary>
    public sealed class StatusBarState
    {
        public int Health, Armor;
        /// <summary>0.3 green, 0.6 yellow, 0.8 red; 0 shows no armour icon.</summary>
        public float ArmorType;
        /// <summary>Owned weapon bits (QuakePlayer.ItShotgun ..), and the bit of the weapon in use (0 for none).</summary>
        public int Weapons, ActiveWeapon;
        /// <summary>The ammo kind of the weapon in use (QAmmo as an int), -1 for none.</summary>
        public int AmmoIcon = -1;
        public int CurrentAmmo;
        /// <summary>The sigils, bits 1/2/4/8.</summary>
        public int Runes;
        public readonly int[] Ammo = new int[4];
        /// <summary>Seconds since each of the seven weapons was picked up; under a second it flashes.</summary>
        public readonly float[] WeaponAge = new float[7];
        public bool SilverKey, GoldKey, Quad, Pent, Ring, Suit;
        /// <summary>Just took damage: the face winces.</summary>
        public bool Hurt;
    }

    /// <summary>Composes Quake's 320x48 status bar: the ibar (weapons, ammo counts, keys, powerups,
    /// sigils) on rows 0-23 and the sbar (armour, face, health, ammo) on rows 24-47, with Quake's own
    /// layout. Index 255 of a pic is transparent, as for <see cref="IntermissionScreen"/>; conchars
    /// keeps Quake's 0.</summary>
    public sealed class StatusBar
    {
        public const int Width = 320, Height = 48;
        /// <summary>Every pixel is set on each Draw; what no pic covers is palette index 0.</summary>
        public readonly byte[] Pixels = new byte[Width * Height];
        /// <summary>The pic names gfx.wad lacks, for the log.</summary>
        public readonly List<string> Missing = new List<string>();
        private readonly Dictionary<string, Pic> _pics = new Dictionary<string, Pic>(StringComparer.OrdinalIgnoreCase);
        private Pic _chars;

        /// <summary>The inventory pics in weapon-bit order.</summary>
        private static readonly string[] WeaponNames = { "shotgun", "sshotgun", "nailgun", "snailgun", "rlaunch", "srlaunch", "lightng" };
        /// <summary>Frame 0 owned, 1 in use, 2-6 the pickup flash.</summary>
        private static readonly string[] WeaponFrames = { "inv_", "inv2_", "inva1_", "inva2_", "inva3_", "inva4_", "inva5_" };
        private static readonly string[] AmmoIcons = { "sb_shells", "sb_nails", "sb_rocket", "sb_cells" };

        public StatusBar(GfxWad wad)
        {
            var names = new List<string> { "sbar", "ibar", "disc", "sb_armor1", "sb_armor2", "sb_armor3",
                "sb_key1", "sb_key2", "sb_invis", "sb_invuln", "sb_suit", "sb_quad",
                "face_invis", "face_invul2", "face_inv2", "face_quad" };
            names.AddRange(AmmoIcons);
            for (int i = 0; i < 10; i++) { names.Add("num_" + i); names.Add("anum_" + i); }
            for (int i = 1; i <= 5; i++) { names.Add("face" + i); names.Add("face_p" + i); }
            for (int i = 1; i <= 4; i++) names.Add("sb_sigil" + i);
            foreach (string f in WeaponFrames)
                foreach (string w in WeaponNames) names.Add(f + w);
            foreach (string n in names)
            {
                Pic p = null;
                if (wad != null && wad.TryPic(n, out int w, out int h, out byte[] px))
                    p = new Pic { W = w, H = h, Px = px, Clear = 255 };
                _pics[n] = p;
                if (p == null) Missing.Add(n);
            }
            if (wad != null && wad.TryPic("conchars", out int cw, out int ch, out byte[] cpx))
                _chars = new Pic { W = cw, H = ch, Px = cpx, Clear = 0 };
            else
                Missing.Add("conchars");
        }

        /// <summary>The sbar itself and the big digits: enough for a bar worth showing.</summary>
        public bool Usable => Has("sbar") && Has("num_0");

        private bool Has(string n) => _pics.TryGetValue(n, out Pic p) && p != null;

        public void Draw(StatusBarState s)
        {
            for (int i = 0; i < Pixels.Length; i++) Pixels[i] = 0;

            // --- the ibar: owned weapons, flashing for a second after pickup
            DrawPic(0, 0, "ibar");
            for (int i = 0; i < 7; i++)
            {
                int bit = 1 << i;
                if ((s.Weapons & bit) == 0) continue;
                // Ten steps a second: the first second cycles frames 2-6, then frame 1 when in use, else 0.
                int flash = (int)(s.WeaponAge[i] * 10f);
                int frame = flash >= 10 || flash < 0 ? (s.ActiveWeapon == bit ? 1 : 0) : flash % 5 + 2;
                DrawPic(i * 24, 8, WeaponFrames[frame] + WeaponNames[i]);
            }
            // Ammo counts in the small conchars digits (18 + digit), three places each.
            for (int i = 0; i < 4; i++)
            {
                string num = Math.Min(999, Math.Max(0, s.Ammo[i])).ToString().PadLeft(3);
                for (int k = 0; k < 3; k++)
                    if (num[k] != ' ') DrawChar(48 * i + 10 + 8 * k, 0, 18 + num[k] - '0');
            }
            // Keys, then the ring, pentagram, suit and quad, 16 apart from x 192.
            bool[] items = { s.SilverKey, s.GoldKey, s.Ring, s.Pent, s.Suit, s.Quad };
            string[] itemPics = { "sb_key1", "sb_key2", "sb_invis", "sb_invuln", "sb_suit", "sb_quad" };
            for (int i = 0; i < 6; i++)
                if (items[i]) DrawPic(192 + i * 16, 8, itemPics[i]);
            for (int i = 0; i < 4; i++)
                if ((s.Runes & (1 << i)) != 0) DrawPic(288 + i * 8, 8, "sb_sigil" + (i + 1));

            // --- the sbar
            const int y = 24;
            DrawPic(0, y, "sbar");
            if (s.Pent)
            {
                // The pentagram shows 666 in red over the disc.
                DrawNum(24, y, 666, true);
                DrawPic(0, y, "disc");
            }
            else
            {
                DrawNum(24, y, s.Armor, s.Armor <= 25);
                if (s.ArmorType >= 0.8f) DrawPic(0, y, "sb_armor3");
                else if (s.ArmorType >= 0.6f) DrawPic(0, y, "sb_armor2");
                else if (s.ArmorType > 0f) DrawPic(0, y, "sb_armor1");
            }
            DrawPic(112, y, Face(s));
            DrawNum(136, y, s.Health, s.Health <= 25);
            if (s.AmmoIcon >= 0 && s.AmmoIcon < 4) DrawPic(224, y, AmmoIcons[s.AmmoIcon]);
            DrawNum(248, y, s.CurrentAmmo, s.CurrentAmmo <= 10);
        }

        /// <summary>Powerup faces first (ring and pentagram together, quad, ring, pentagram), else face5
        /// (near death) to face1 (100 and up) by health fifths, wincing when hurt.</summary>
        private static string Face(StatusBarState s)
        {
            if (s.Ring && s.Pent) return "face_inv2";
            if (s.Quad) return "face_quad";
            if (s.Ring) return "face_invis";
            if (s.Pent) return "face_invul2";
            int f = s.Health >= 100 ? 4 : Math.Max(0, s.Health) / 20;
            return (s.Hurt ? "face_p" : "face") + (5 - f);
        }

        /// <summary>Three big digits right-aligned from x, red (anum_) when alert; only the low three
        /// digits of a larger number are shown, a negative one as 0.</summary>
        private void DrawNum(int x, int y, int num, bool alert)
        {
            string str = Math.Max(0, num).ToString();
            if (str.Length > 3) str = str.Substring(str.Length - 3);
            x += (3 - str.Length) * 24;
            foreach (char c in str)
            {
                DrawPic(x, y, (alert ? "anum_" : "num_") + c);
                x += 24;
            }
        }

        private void DrawChar(int x, int y, int c)
        {
            if (_chars != null) Blit(_chars, (c & 15) * 8, (c >> 4) * 8, 8, 8, x, y);
        }

        private void DrawPic(int x, int y, string name)
        {
            if (_pics.TryGetValue(name, out Pic p) && p != null) Blit(p, 0, 0, p.W, p.H, x, y);
        }

        /// <summary>Copies a w by h block of the pic from (sx, sy) to (x, y), clipped to the bar, leaving
        /// the pic's transparent index out.</summary>
        private void Blit(Pic p, int sx, int sy, int w, int h, int x, int y)
        {
            for (int yy = 0; yy < h; yy++)
            {
                int dy = y + yy;
                if (dy < 0 || dy >= Height) continue;
                for (int xx = 0; xx < w; xx++)
                {
                    int dx = x + xx;
                    if (dx < 0 || dx >= Width) continue;
                    byte v = p.Px[(sy + yy) * p.W + sx + xx];
                    if (v != p.Clear) Pixels[dy * Width + dx] = v;
                }
            }
        }

        private sealed class Pic
        {
            public int W, H;
            public byte[] Px;
            public byte Clear;
        }
    }
}
