using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GladiatorArena.UI
{
    /// <summary>
    /// The building blocks every widget is made of: rect/text/image factories, two placement
    /// helpers, and a handful of sprites and textures painted in code. The plug-in ships no art,
    /// so each shape is painted once on first use and cached for the whole session.
    /// </summary>
    internal static class UiKit
    {
        static Sprite _white, _circle, _ring, _glow, _panel, _panelOutline, _pointer;
        static Texture2D _scanlines, _rim;
        static readonly Dictionary<string, Texture2D> Discs = new Dictionary<string, Texture2D>();

        // ------------------------------------------------------ factories

        public static RectTransform MakeRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            // false keeps the local layout as set: a UI child must not be shifted to preserve a
            // world position it never had.
            rt.SetParent(parent, false);
            return rt;
        }

        public static TextMeshProUGUI MakeText(Transform parent, string name, string text, float size, Color color,
                                               TextAlignmentOptions align, FontStyles style = FontStyles.Normal)
        {
            var t = MakeRect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            t.text = text;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.fontStyle = style;
            // Labels never take clicks, so they must not swallow them from the game underneath.
            t.raycastTarget = false;
            return t;
        }

        public static Image MakeImage(Transform parent, string name, Sprite sprite, Color color, bool raycast = false)
        {
            var img = MakeRect(name, parent).gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.color = color;
            img.raycastTarget = raycast;
            // The two panel sprites carry a 9-slice border; sliced they keep their corner radius
            // at any size instead of stretching into ovals.
            if (sprite != null && (sprite == Panel || sprite == PanelOutline)) img.type = Image.Type.Sliced;
            return img;
        }

        /// <summary><paramref name="texture"/> may be null, e.g. a portrait slot filled later.</summary>
        public static RawImage MakeRaw(Transform parent, string name, Texture texture, Color color)
        {
            var raw = MakeRect(name, parent).gameObject.AddComponent<RawImage>();
            raw.texture = texture;
            raw.color = color;
            raw.raycastTarget = false;
            return raw;
        }

        /// <summary>Pins a rect to one anchor point of its parent with a fixed size.</summary>
        public static void Place(RectTransform rt, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size)
        {
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
        }

        /// <summary>Fills the parent, inset on every side; a negative inset reaches past it.</summary>
        public static void Stretch(RectTransform rt, float inset = 0f)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
        }

        // -------------------------------------------------------- sprites

        public static Sprite White => _white ?? (_white = ToSprite(Paint("GA_White", 4, 4, (x, y) => Color.white), Vector4.zero));

        /// <summary>A filled disc, anti-aliased over one pixel at the rim.</summary>
        public static Sprite Circle => _circle ?? (_circle = ToSprite(Paint("GA_Circle", 128, 128, (x, y) =>
            Ink(Cover(Vector2.Distance(new Vector2(x, y), new Vector2(64f, 64f)) - 63f))), Vector4.zero));

        /// <summary>A 6 px circle outline just inside the edge.</summary>
        public static Sprite Ring => _ring ?? (_ring = ToSprite(Paint("GA_Ring", 128, 128, (x, y) =>
            Ink(Cover(Mathf.Abs(Vector2.Distance(new Vector2(x, y), new Vector2(64f, 64f)) - 60f) - 3f))), Vector4.zero));

        /// <summary>Soft radial falloff: full at the centre, squared down to nothing at the rim.</summary>
        public static Sprite Glow => _glow ?? (_glow = ToSprite(Paint("GA_Glow", 128, 128, (x, y) =>
        {
            float a = Mathf.Clamp01(1f - Vector2.Distance(new Vector2(x, y), new Vector2(64f, 64f)) / 64f);
            return Ink(a * a);
        }), Vector4.zero));

        // 32 px box with a 10 px corner radius; the 12 px border is wider than the radius, so the
        // sliced middle is always straight.
        public static Sprite Panel => _panel ?? (_panel = ToSprite(Paint("GA_Panel", 32, 32, (x, y) =>
            Ink(Cover(RoundBox(x, y)))), new Vector4(12f, 12f, 12f, 12f)));

        /// <summary>The same box's 2 px border, laid over a Panel as its edge.</summary>
        public static Sprite PanelOutline => _panelOutline ?? (_panelOutline = ToSprite(Paint("GA_PanelOutline", 32, 32, (x, y) =>
            Ink(Cover(Mathf.Abs(RoundBox(x, y) + 1f) - 1f))), new Vector4(12f, 12f, 12f, 12f)));

        /// <summary>
        /// A triangle pointing DOWN: the wheel sets it above its rim pointing in, and the card
        /// ring turns it 180° to point up at the cards from below.
        /// </summary>
        public static Sprite Pointer => _pointer ?? (_pointer = ToSprite(Paint("GA_Pointer", 64, 64, (x, y) =>
        {
            var p = new Vector2(x, y);
            // Counter-clockwise corners, so each edge's outward normal is (dy, -dx).
            var a = new Vector2(32f, 4f);
            var b = new Vector2(60f, 60f);
            var c = new Vector2(4f, 60f);
            return Ink(Cover(Mathf.Max(Side(p, a, b), Mathf.Max(Side(p, b, c), Side(p, c, a)))));
        }), Vector4.zero));

        // ------------------------------------------------------- textures

        /// <summary>
        /// One dark line every 3 px, 2 px wide; repeat wrap lets RespawnPanel tile it through its
        /// uvRect (one tile per 2 x 3 units).
        /// </summary>
        public static Texture2D Scanlines => _scanlines ?? (_scanlines = Paint("GA_Scanlines", 2, 3, (x, y) =>
            y < 1f ? new Color(0f, 0f, 0f, 0.35f) : new Color(0f, 0f, 0f, 0f), TextureWrapMode.Repeat));

        /// <summary>
        /// The wheel's metal ring: a band over the outer 8% of the radius, lit from above, so it
        /// covers the edge of the disc (which is 0.94 of the wheel).
        /// </summary>
        public static Texture2D Rim => _rim ?? (_rim = Paint("GA_Rim", 256, 256, (x, y) =>
        {
            var d = new Vector2(x - 128f, y - 128f);
            float r = d.magnitude;
            // Inside both edges: past 116 px and within 127 px.
            float cover = Mathf.Min(Cover(116f - r), Cover(r - 127f));
            if (cover <= 0f) return new Color(0f, 0f, 0f, 0f);
            float light = r > 0f ? (d.y / r + 1f) * 0.5f : 0.5f;
            // Brightest along the band's middle, darker toward both edges: a rounded bevel.
            float bevel = 1f - Mathf.Abs((r - 121.5f) / 5.5f) * 0.35f;
            float v = Mathf.Lerp(0.32f, 0.86f, light) * bevel;
            return new Color(v, v * 0.97f, v * 0.92f, cover);
        }));

        /// <summary>
        /// A disc of equal slices, slice i running clockwise from the top as WheelWidget places its
        /// wedges (centre at seg * (i + 0.5), x = sin, y = cos), so each wedge's badge sits on its
        /// own colour. Cached by <paramref name="key"/>: the caller names the pattern.
        /// </summary>
        public static Texture2D Disc(Color[] colors, string key)
        {
            if (Discs.TryGetValue(key, out var cached) && cached != null) return cached;
            int n = Mathf.Max(1, colors.Length);
            float seg = 360f / n;
            var tex = Paint("GA_Disc_" + key, 256, 256, (x, y) =>
            {
                float dx = x - 128f, dy = y - 128f;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                float edge = Cover(r - 127f);
                if (edge <= 0f) return new Color(0f, 0f, 0f, 0f);
                // Texture rows run bottom-up, so dy is already "up": atan2(x, y) is the angle
                // clockwise from the top.
                float ang = Mathf.Repeat(Mathf.Atan2(dx, dy) * Mathf.Rad2Deg, 360f);
                int i = Mathf.Clamp(Mathf.FloorToInt(ang / seg), 0, n - 1);
                var c = colors.Length > 0 ? colors[i] : Color.white;
                // A dark 2 px seam between slices (only when there is more than one), measured as
                // the arc distance to the nearest slice boundary.
                float toSeam = Mathf.Min(ang - i * seg, (i + 1) * seg - ang) * Mathf.Deg2Rad * r;
                float seam = n > 1 ? Cover(toSeam - 1f) : 0f;
                // Slightly darker toward the hub, which reads as a shallow dish.
                float shade = Mathf.Lerp(0.78f, 1f, r / 127f) * (1f - 0.55f * seam);
                return new Color(c.r * shade, c.g * shade, c.b * shade, c.a * edge);
            });
            Discs[key] = tex;
            return tex;
        }

        // -------------------------------------------------------- painting

        /// <summary>Paints every pixel from its centre (x + 0.5, y + 0.5), y counted up from the bottom.</summary>
        static Texture2D Paint(string name, int w, int h, Func<float, float, Color> pixel,
                               TextureWrapMode wrap = TextureWrapMode.Clamp)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                name = name,
                filterMode = FilterMode.Bilinear,
                // Clamp stops bilinear sampling from bleeding the opposite edge into a rim.
                wrapMode = wrap,
                // Kept across scene loads: the cache outlives every level.
                hideFlags = HideFlags.HideAndDontSave
            };
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = pixel(x + 0.5f, y + 0.5f);
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }

        static Sprite ToSprite(Texture2D tex, Vector4 border)
        {
            // FullRect: a tight mesh would break the 9-slice of the bordered sprites.
            var s = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f),
                                  100f, 0, SpriteMeshType.FullRect, border);
            s.name = tex.name;
            s.hideFlags = HideFlags.HideAndDontSave;
            return s;
        }

        /// <summary>Coverage of a pixel at signed distance d (negative inside): a one-pixel ramp.</summary>
        static float Cover(float d) => Mathf.Clamp01(0.5f - d);

        /// <summary>White at the given alpha: shapes are tinted by Graphic.color.</summary>
        static Color Ink(float a) => new Color(1f, 1f, 1f, a);

        /// <summary>Signed distance to the 32 px box with 10 px corners.</summary>
        static float RoundBox(float x, float y)
        {
            const float half = 16f, rad = 10f;
            float qx = Mathf.Abs(x - half) - (half - rad);
            float qy = Mathf.Abs(y - half) - (half - rad);
            float outside = new Vector2(Mathf.Max(qx, 0f), Mathf.Max(qy, 0f)).magnitude;
            return outside + Mathf.Min(Mathf.Max(qx, qy), 0f) - rad;
        }

        /// <summary>Signed distance to the line a-b, positive on the outer side of a CCW polygon.</summary>
        static float Side(Vector2 p, Vector2 a, Vector2 b)
        {
            var e = b - a;
            var n = new Vector2(e.y, -e.x).normalized;
            return Vector2.Dot(p - a, n);
        }
    }
}
