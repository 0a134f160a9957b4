using UnityEngine;

namespace GladiatorArena.UI
{
    /// <summary>
    /// Raster badges for the wheel's special slots (×2–×5, mystery). Each
    /// badge is painted from signed distance fields once and then cached.
    /// </summary>
    internal static class SpecialIcons
    {
        /// <summary>
        /// Pixels are centred on 80 in Build, which is Size / 2; change both together. A disc
        /// radius of 78 leaves a 2 px margin for the anti-aliased rim.
        /// </summary>
        private const int Size = 160;
        private static Texture2D _double;
        private static Texture2D _triple;
        private static Texture2D _quad;
        private static Texture2D _quint;
        private static Texture2D _mystery;
        private static readonly Color Violet = new Color(0.7f, 0.2f, 1f);
        private static readonly Color Ice = new Color(0.17f, 0.9f, 1f);
        private static readonly Color Orange = new Color(1f, 0.48f, 0.1f);
        private static readonly Color Blood = new Color(0.88f, 0.08f, 0.12f);
        private static readonly Color Ink = new Color(0.07f, 0.05f, 0.05f);
        private static readonly Color Gold = new Color(1f, 0.78f, 0.2f);
        private static readonly Color Clear = new Color(0f, 0f, 0f, 0f);

        private delegate Color Painter(Vector2 p);

        /// <summary>Badge for a special id; null for regular sectors. Built on
        /// first request and cached.</summary>
        public static Texture2D For(string id)
        {
            switch (id)
            {
                // Built on first request per id and kept for the process; later calls return the
                // same texture.
                case "!double": return _double ?? (_double = Build(DrawDouble));
                case "!triple": return _triple ?? (_triple = Build(DrawTriple));
                case "!quad": return _quad ?? (_quad = Build(DrawQuad));
                case "!quint": return _quint ?? (_quint = Build(DrawQuint));
                case "!mystery": return _mystery ?? (_mystery = Build(DrawMystery));
                default: return null;
            }
        }

        private static Texture2D Build(Painter paint)
        {
            // No mipmaps. Clamp keeps bilinear sampling at the border from blending in the
            // opposite edge.
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = "GladiatorSpecialIcon" };
            var px = new Color[Size * Size];
            for (var y = 0; y < Size; y++)
                for (var x = 0; x < Size; x++)
                    px[y * Size + x] = paint(new Vector2(x + 0.5f - 80f, y + 0.5f - 80f));
            tex.SetPixels(px);
            // The second argument drops the CPU copy, so the texture can't be read back or
            // repainted after this.
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>Dark amber disc with an orange ring, two tilted dice
        /// (four and six pips) and an ink "2X" on an orange ribbon.</summary>
        private static Color DrawDouble(Vector2 p)
        {
            var d = Circle(p, Vector2.zero, 78f);
            // The radial gradient runs from centre to rim; Lerp clamps t, so pixels beyond 78 keep
            // the outer colour.
            var c = Over(Clear, Color.Lerp(new Color(0.16f, 0.07f, 0.02f), new Color(0.05f, 0.03f, 0.02f), p.magnitude / 78f), Fill(d));
            // The glow hugs the rim but only inside the disc, since Fill(d + 2) is zero outside
            // it.
            c = Add(c, Orange, 0.35f * Glow(Mathf.Abs(d), 6f) * Fill(d + 2f));
            // |d + 3| - 2.2 is a band about 4.4 px wide, centred 3 px inside the rim.
            c = Over(c, Orange, Fill(Mathf.Abs(d + 3f) - 2.2f));
            // The second die is painted over the first where they overlap.
            c = Die(Die(c, p, new Vector2(-15f, 10f), -16f, 4), p, new Vector2(17f, -8f), 21f, 6);
            var ribbon = RoundBox(p, new Vector2(30f, -46f), new Vector2(24f, 13f), 12f, 0f);
            c = Add(c, Orange, 0.5f * Glow(ribbon, 5f));
            c = Over(c, Orange, Fill(ribbon));
            c = Over(c, Ink, Fill(Text(p, "2X", new Vector2(14f, -55f), 14f, 18f, 3.2f)));
            // Clip everything to the disc's anti-aliased rim.
            return Mask(c, d);
        }

        /// <summary>Dark rounded die, rotated by deg, with an orange glow and
        /// border and bone-coloured pips.</summary>
        private static Color Die(Color c, Vector2 p, Vector2 center, float deg, int pips)
        {
            var frame = RoundBox(p, center, new Vector2(23f, 23f), 7f, deg);
            c = Add(c, Orange, 0.45f * Glow(frame, 7f));
            c = Over(c, new Color(0.12f, 0.06f, 0.03f), Fill(frame));
            c = Over(c, Orange, Fill(Mathf.Abs(frame + 2f) - 2.3f));
            // Same -deg rotation as the frame in RoundBox, so the pips turn with the die.
            var r = Rotate(p - center, -deg);
            var best = float.MaxValue;
            foreach (var pip in PipLayout(pips))
                best = Mathf.Min(best, (r - pip * 12f).magnitude - 4.2f);
            // Bone-coloured pips.
            return Over(c, new Color(1f, 0.85f, 0.65f), Fill(best));
        }

        /// <summary>Pip offsets in die-local units: four pips, otherwise six.</summary>
        private static Vector2[] PipLayout(int n)
        {
            switch (n)
            {
                case 4: return new[] { new Vector2(-1f, -1f), new Vector2(1f, -1f), new Vector2(-1f, 1f), new Vector2(1f, 1f) };
                default: return new[] { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(-1, 0), new Vector2(1, 0), new Vector2(-1, 1), new Vector2(1, 1) };
            }
        }

        /// <summary>Dark crimson disc with a blood/gold segmented rim, three
        /// skulls and a white "3X" on a gold-edged blood ribbon.</summary>
        private static Color DrawTriple(Vector2 p)
        {
            var d = Circle(p, Vector2.zero, 78f);
            var c = Over(Clear, Color.Lerp(new Color(0.2f, 0.02f, 0.03f), new Color(0.05f, 0.01f, 0.01f), p.magnitude / 78f), Fill(d));
            var rim = Mathf.Abs(d + 5f) - 4f;
            var rimGold = new Color(1f, 0.78f, 0.24f);
            // Atan2 gives -180..180, so +360 keeps Repeat's input positive. A 30° period gives 12
            // segments, half blood and half gold. For example, -10° becomes 350, and 350 mod 30 =
            // 20, so that pixel is gold.
            var bloodSegment = Mathf.Repeat(Mathf.Atan2(p.y, p.x) * Mathf.Rad2Deg + 360f, 30f) < 15f;
            c = Over(c, bloodSegment ? Blood : rimGold, Fill(rim));
            c = Skull(c, p, new Vector2(-33f, 0f), 0.68f);
            c = Skull(c, p, new Vector2(33f, 0f), 0.68f);
            // The large centre skull comes last so it overlaps the two side skulls.
            c = Skull(c, p, new Vector2(0f, 10f), 1.0f);
            var ribbon = RoundBox(p, new Vector2(0f, -50f), new Vector2(23f, 12f), 3f, 0f);
            c = Add(c, Blood, 0.6f * Glow(ribbon, 5f));
            c = Over(c, Blood, Fill(ribbon));
            c = Over(c, rimGold, Fill(Mathf.Abs(ribbon + 1.5f) - 1.3f));
            c = Over(c, Color.white, Fill(Text(p, "3X", new Vector2(-15f, -58f), 14f, 16f, 3f)));
            return Mask(c, d);
        }

        /// <summary>Violet disc with a violet/blood segmented rim, four skulls
        /// and a white "4X" on a violet ribbon.</summary>
        private static Color DrawQuad(Vector2 p)
        {
            var d = Circle(p, Vector2.zero, 78f);
            var disc = Over(Clear, Color.Lerp(new Color(0.14f, 0.03f, 0.2f), new Color(0.03f, 0.01f, 0.05f), p.magnitude / 78f), Fill(d));
            var rim = Mathf.Abs(d + 5f) - 4f;
            var ang = Mathf.Atan2(p.y, p.x) * Mathf.Rad2Deg;
            // A 24° period gives 15 violet/blood pairs around the rim.
            var c = Over(disc, Mathf.Repeat(ang + 360f, 24f) < 12f ? Violet : Blood, Fill(rim));
            c = Skull(c, p, new Vector2(-34f, 18f), 0.6f);
            c = Skull(c, p, new Vector2(34f, 18f), 0.6f);
            c = Skull(c, p, new Vector2(-18f, -6f), 0.6f);
            c = Skull(c, p, new Vector2(18f, -6f), 0.6f);
            var ribbon = RoundBox(p, new Vector2(0f, -50f), new Vector2(23f, 12f), 3f, 0f);
            c = Add(c, Violet, 0.7f * Glow(ribbon, 6f));
            c = Over(c, Violet, Fill(ribbon));
            c = Over(c, Color.white, Fill(Text(p, "4X", new Vector2(-15f, -58f), 14f, 16f, 3f)));
            return Mask(c, d);
        }

        /// <summary>Dark amber disc with a gold/blood segmented rim, five skulls
        /// in a ring and an ink "5X" on a gold plate.</summary>
        private static Color DrawQuint(Vector2 p)
        {
            // Five skulls ring the centre at radius 38 of the 78 disc.
            var d = Circle(p, Vector2.zero, 78f);
            var disc = Clear;
            // The plate is centred at y = -4 so it frames the "5X" laid out from (-15, -12). The
            // glyphs span x -15..17 and y -12..4, inside the plate's -23..23 by -16..8.
            var plate = RoundBox(p, new Vector2(0f, -4f), new Vector2(23f, 12f), 3f, 0f);
            disc = Over(disc, Color.Lerp(new Color(0.2f, 0.12f, 0.02f), new Color(0.05f, 0.03f, 0.01f), p.magnitude / 78f), Fill(d));
            var rim = Mathf.Abs(d + 5f) - 4f;
            var ang = Mathf.Atan2(p.y, p.x) * Mathf.Rad2Deg;
            disc = Over(disc, Mathf.Repeat(ang + 360f, 24f) < 12f ? Gold : Blood, Fill(rim));
            for (var i = 0; i < 5; i++)
            {
                // Five skulls 72° apart, starting at the top. The +6 lifts the whole ring
                // slightly.
                var a = (90f + i * 72f) * Mathf.Deg2Rad;
                disc = Skull(disc, p, new Vector2(Mathf.Cos(a) * 38f, Mathf.Sin(a) * 38f + 6f), 0.5f);
            }
            disc = Add(disc, Gold, 0.7f * Glow(plate, 6f));
            disc = Over(disc, Gold, Fill(plate));
            disc = Over(disc, Ink, Fill(Text(p, "5X", new Vector2(-15f, -12f), 14f, 16f, 3f)));
            return Mask(disc, d);
        }

        /// <summary>Dark teal disc with an ice ring and a glowing ice question mark.</summary>
        private static Color DrawMystery(Vector2 p)
        {
            var d = Circle(p, Vector2.zero, 78f);
            var c = Over(Over(Clear, Color.Lerp(new Color(0.02f, 0.1f, 0.13f), new Color(0.01f, 0.03f, 0.04f), p.magnitude / 78f), Fill(d)), Ice, Fill(Mathf.Abs(d + 3f) - 2.2f));
            // Hook: arc of radius 24 starting at the stem's top and sweeping up
            // over and back down, keeping its open mouth to the bottom-left.
            var h = p - new Vector2(0f, 20f);
            var ang = Mathf.Atan2(h.y, h.x) * Mathf.Rad2Deg;
            // Angles outside -90..165 are excluded from the hook with MaxValue, so the arc ends
            // are cut flat. At -90 the arc meets the stem's top at (0, -4).
            var hook = ang >= -90f && ang <= 165f ? Mathf.Abs(h.magnitude - 24f) - 7f : float.MaxValue;
            var stem = Segment(p, new Vector2(0f, -4f), new Vector2(0f, -20f)) - 7f;
            var dot = Circle(p, new Vector2(0f, -42f), 8f);
            var m = Mathf.Min(hook, Mathf.Min(stem, dot));
            return Mask(Over(Add(c, Ice, 0.6f * Glow(m, 7f)), Ice, Fill(m)), d);
        }

        /// <summary>Blood-red skull with a lighter rim, dark sockets, nose and
        /// teeth, and golden eye glints, dropped at o with scale s on c.</summary>
        private static Color Skull(Color c, Vector2 p, Vector2 o, float s)
        {
            // Work in skull-local units, then multiply distances by s to get back to pixels, so
            // Fill keeps a one-pixel edge at every scale.
            var q = (p - o) / s;
            var head = Circle(q, new Vector2(0, 6), 21f);
            var jaw = RoundBox(q, new Vector2(0, -15), new Vector2(12, 8), 4, 0f);
            var skull = Mathf.Min(head, jaw) * s;
            // Skull filled deep red with a brighter rim so it reads as blood.
            c = Add(c, Blood, 0.55f * Glow(skull, 8f * s));
            c = Over(c, Blood, Fill(skull));
            // A 2 px lighter band sits 1.5 px inside the outline.
            c = Over(c, Color.Lerp(Blood, Color.white, 0.35f), Fill(Mathf.Abs(skull + 1.5f) - 1f));
            var sockets = Mathf.Min(Circle(q, new Vector2(-8, 3), 6.2f), Circle(q, new Vector2(8, 3), 6.2f)) * s;
            var nose = RoundBox(q, new Vector2(0, -6), new Vector2(2, 3), 1.5f, 0f) * s;
            var teeth = Mathf.Min(RoundBox(q, new Vector2(-5, -18), new Vector2(1.2f, 4), 1, 0f), RoundBox(q, new Vector2(5, -18), new Vector2(1.2f, 4), 1, 0f)) * s;
            var features = Mathf.Min(Mathf.Min(sockets, nose), teeth);
            c = Over(c, new Color(0.06f, 0f, 0f), Fill(features));
            var eyes = Mathf.Min(Circle(q, new Vector2(-8, 3), 2.2f), Circle(q, new Vector2(8, 3), 2.2f)) * s;
            // The glints share the socket centres and have a smaller radius (2.2 against 6.2), so
            // they sit inside the dark sockets.
            return Over(c, new Color(1f, 0.85f, 0.4f), Fill(eyes));
        }

        /// <summary>Distance to the stroked polyline glyphs of text, laid out
        /// left to right from origin in w × h cells.</summary>
        private static float Text(Vector2 p, string text, Vector2 origin, float w, float h, float stroke)
        {
            var dist = float.MaxValue;
            for (var i = 0; i < text.Length; i++)
            {
                var segs = Glyph(text[i]);
                // Each character advances by w + 4; with w = 14, that is 18 px per character.
                var o = origin + new Vector2(i * (w + 4f), 0);
                foreach (var run in segs)
                    for (var e = 0; e + 1 < run.Length; e++)
                        dist = Mathf.Min(dist, Segment(p, o + Vector2.Scale(run[e], new Vector2(w, h)), o + Vector2.Scale(run[e + 1], new Vector2(w, h))) - stroke * 0.5f);
            }
            return dist;
        }

        /// <summary>Polylines in a unit box (y up) per glyph for the specials.</summary>
        private static Vector2[][] Glyph(char ch)
        {
            switch (ch)
            {
                case '2': return new[] { new[] { V(0, 1), V(1, 1), V(1, .5f), V(0, .5f), V(0, 0), V(1, 0) } };
                case '4': return new[] { new[] { V(.8f, 0), V(.8f, 1), V(0, .35f), V(1, .35f) } };
                case '3': return new[] { new[] { V(0, 1), V(1, 1), V(1, 0), V(0, 0) }, new[] { V(.3f, .5f), V(1, .5f) } };
                case '5': return new[] { new[] { V(1, 1), V(0, 1), V(0, .5f), V(1, .5f), V(1, 0), V(0, 0) } };
                // Any other character, including 'X', gets the two diagonals of a cross.
                default: return new[] { new[] { V(0, 0), V(1, 1) }, new[] { V(0, 1), V(1, 0) } };
            }
        }

        private static Vector2 V(float x, float y) { return new Vector2(x, y); }

        // ---- SDF helpers (disc radius ~78 of Size/2) ----
        private static float Circle(Vector2 p, Vector2 c, float r) { return (p - c).magnitude - r; }
        private static float RoundBox(Vector2 p, Vector2 c, Vector2 half, float r, float deg)
        {
            var q = Rotate(p - c, -deg);
            var k = new Vector2(Mathf.Abs(q.x), Mathf.Abs(q.y)) - half + new Vector2(r, r);
            // The half-size includes the corner radius, so r must not exceed the smaller half
            // extent.
            return new Vector2(Mathf.Max(k.x, 0f), Mathf.Max(k.y, 0f)).magnitude + Mathf.Min(Mathf.Max(k.x, k.y), 0f) - r;
        }
        private static float Segment(Vector2 p, Vector2 a, Vector2 b)
        {
            // The Max guards against division by zero when a == b, which then gives the plain
            // distance to a.
            var ap = p - a; var ab = b - a; var h = Mathf.Clamp01(Vector2.Dot(ap, ab) / Mathf.Max(ab.sqrMagnitude, 1e-4f));
            return (ap - ab * h).magnitude;
        }
        private static Vector2 Rotate(Vector2 v, float deg) { var r = deg * Mathf.Deg2Rad; var ca = Mathf.Cos(r); var s = Mathf.Sin(r); return new Vector2(v.x * ca - v.y * s, v.x * s + v.y * ca); }
        /// <summary>
        /// One-pixel anti-aliasing: full coverage at d ≤ -0.5, none at d ≥ 0.5, and 0.5 exactly on
        /// the edge.
        /// </summary>
        private static float Fill(float d) { return Mathf.Clamp01(0.5f - d); }
        /// <summary>
        /// 1 inside the shape, falling to e^-1 (about 0.37) at one radius outside.
        /// </summary>
        private static float Glow(float d, float radius) { return Mathf.Exp(-Mathf.Max(d, 0f) / radius); }
        /// <summary>
        /// Straight-alpha "over": src with coverage a over dst. A zero coverage leaves dst
        /// untouched.
        /// </summary>
        private static Color Over(Color dst, Color src, float a)
        {
            if (a <= 0f) return dst;
            var oa = a + dst.a * (1f - a);
            if (oa <= 0f) return Clear;
            var c = (src * a + dst * (dst.a * (1f - a))) / oa;
            c.a = oa;
            return c;
        }
        /// <summary>
        /// Additive tint clamped to 1. Alpha rises to at least k, so a glow shows over transparent
        /// pixels until Mask trims it.
        /// </summary>
        private static Color Add(Color dst, Color src, float k) { return new Color(Mathf.Min(1f, dst.r + src.r * k), Mathf.Min(1f, dst.g + src.g * k), Mathf.Min(1f, dst.b + src.b * k), Mathf.Max(dst.a, Mathf.Clamp01(k))); }
        private static Color Mask(Color c, float disc) { c.a *= Fill(disc); return c; }
    }
}
