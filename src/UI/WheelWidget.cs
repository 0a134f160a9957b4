using System;
using System.Collections.Generic;
using GladiatorArena.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GladiatorArena.UI
{
    /// <summary>
    /// A custom wheel made of three layers:
    ///
    ///   DISC    the wheel turns (wedges + a badge per wedge)
    ///   HUB     the fixed centre: the number for colour wheels, the
    ///           monster portrait for the monster wheel
    ///   POINTER stays put at the top and snaps when the wheel passes a
    ///           wedge boundary, harder the faster the wheel turns
    ///
    /// Ghost copies of the disc trail it while it spins fast. When it stops,
    /// a ring pulses out and a glow blooms behind the wheel.
    /// </summary>
    internal sealed class WheelWidget
    {
        public const float Tilt = 32f;

        public RectTransform Root;
        public bool Locked { get; private set; }
        public int ResultIndex { get; private set; }

        // Built wheel parts
        RectTransform _disc, _pointer, _flash;
        RawImage _ghostA, _ghostB;
        Image _glow;
        Image _flashImg;
        RawImage _hubPortrait;
        Image _hubBadge;
        TextMeshProUGUI _hubText;
        readonly List<RectTransform> _items = new List<RectTransform>();
        // Every graphic on the wedges, faded together while the wheel spins fast.
        readonly List<Graphic> _itemGraphics = new List<Graphic>();
        int _lastPeg = int.MinValue;
        int _hubShown = -1;

        string[] _labels;
        bool _monsters;
        int _n;
        float _seg;

        // base     -> where this spin began (the last resting angle, or 0 for a fresh spin)
        // final    -> where it will come to rest
        // start    -> the time the spin starts
        // duration -> how long it takes
        // Starting from the current angle is what makes a result change read
        // as "spun to the new spot", not "teleported back to the start".
        float _final, _start, _duration, _base;
        float _lastTickTime;

        // -------------------------------------------------------- build
        public static WheelWidget Build(Transform parent, string name, float size, string[] labels,
                                        bool monsters, Color[] bands, string discKey)
        {
            // labels must be non-empty: _seg divides 360 by its length, and every wedge, badge and
            // hub lookup indexes into it.
            var w = new WheelWidget { _labels = labels, _monsters = monsters, _n = labels.Length };
            w._seg = 360f / w._n;

            w.Root = UiKit.MakeRect(name, parent);
            w.Root.sizeDelta = new Vector2(size, size);

            // Created first so it draws behind everything, and 1.45x the wheel so the bloom spills
            // past the rim. Its resting alpha of 0.18 is what LockFlash settles back to.
            w._glow = UiKit.MakeImage(w.Root, "Glow", UiKit.Glow,
                                      GladiatorColors.A(GladiatorColors.Orange, 0.18f));
            UiKit.Place(w._glow.transform as RectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                        Vector2.zero, new Vector2(size * 1.45f, size * 1.45f));

            var tex = UiKit.Disc(bands, discKey);

            // Shadow underneath = depth.
            var shadow = UiKit.MakeRaw(w.Root, "Depth", tex, new Color(0.22f, 0.19f, 0.16f, 1f));
            UiKit.Place(shadow.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                        new Vector2(0, -size * 0.045f), new Vector2(size * 0.94f, size * 0.94f));

            // Ghosts sit behind the real disc and share its texture, staggered
            // in phase so they lag it during a spin.
            w._ghostB = UiKit.MakeRaw(w.Root, "GhostB", tex, new Color(1, 1, 1, 0));
            // GhostB is created before GhostA, so it draws underneath; GhostB also trails further
            // in SetAngle, so the fainter, farther copy is the back layer. Both start fully
            // transparent.
            w._ghostA = UiKit.MakeRaw(w.Root, "GhostA", tex, new Color(1, 1, 1, 0));
            foreach (var gh in new[] { w._ghostA, w._ghostB })
            {
                UiKit.Place(gh.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                            Vector2.zero, new Vector2(size * 0.94f, size * 0.94f));
            }

            var disc = UiKit.MakeRaw(w.Root, "Disc", tex, Color.white);
            w._disc = disc.rectTransform;
            UiKit.Place(w._disc, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                        Vector2.zero, new Vector2(size * 0.94f, size * 0.94f));

            // One badge per wedge, riding the inner half of the disc. Badges
            // are children of the DISC, so they spin with it, which is what
            // makes the monster wheel read as a ring of heads and the colour
            // wheel as ordinary spin labels.
            float radius = size * 0.47f * 0.67f;
            // The disc is 0.94 of size, so 0.47 is its radius and badges sit at 0.67 of it. The
            // badge diameter is 88% of the wedge chord at that radius, clamped to 4.5%-16% of
            // size. Example: size 400, 8 wedges gives radius ≈ 126, chord 2*126*sin 22.5° ≈ 96,
            // times 0.88 ≈ 85, which is clamped to 64.
            float badge = Mathf.Clamp(2f * radius * Mathf.Sin(w._seg * 0.5f * Mathf.Deg2Rad) * 0.88f,
                                      size * 0.045f, size * 0.16f);
            for (int i = 0; i < w._n; i++)
            {
                // Wedge i's centre is measured clockwise from the top (x = sin, y = cos).
                // Configure's target formula relies on this orientation.
                float local = w._seg * (i + 0.5f) * Mathf.Deg2Rad;
                var slot = UiKit.MakeRect("Seg" + i, w._disc);
                UiKit.Place(slot, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                            new Vector2(Mathf.Sin(local) * radius, Mathf.Cos(local) * radius),
                            new Vector2(badge, badge));

                if (monsters) w._itemGraphics.AddRange(BuildPortrait(slot, labels[i], badge, false));
                else
                {
                    var label = UiKit.MakeText(slot, "N", labels[i], badge * 0.78f, GladiatorColors.Text, TextAlignmentOptions.Center, FontStyles.Bold);
                    UiKit.Stretch(label.rectTransform);
                    w._itemGraphics.Add(label);
                }
                w._items.Add(slot);
            }

            // Thin metal rim above, then the hub in the centre of it.
            var rim = UiKit.MakeRaw(w.Root, "Rim", UiKit.Rim, Color.white);
            UiKit.Place(rim.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                        Vector2.zero, new Vector2(size, size));

            float hub = size * 0.34f;
            // Sibling order sets the draw order: the hub goes over the rim, then the flash, then
            // the pointer on top.
            var hubBg = UiKit.MakeImage(w.Root, "Hub", UiKit.Circle, new Color32(0x0B, 0x0C, 0x10, 0xFF));
            UiKit.Place(hubBg.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                        Vector2.zero, new Vector2(hub, hub));
            var hring = UiKit.MakeImage(hubBg.transform, "HubRing", UiKit.Ring, GladiatorColors.Orange);
            UiKit.Stretch(hring.rectTransform, -2f);

            if (monsters)
            {
                w._hubBadge = UiKit.MakeImage(hubBg.transform, "Badge", UiKit.Circle, Color.clear);
                UiKit.Stretch(w._hubBadge.rectTransform, hub * 0.08f);
                w._hubPortrait = UiKit.MakeRaw(hubBg.transform, "Portrait", null, Color.white);
                UiKit.Stretch(w._hubPortrait.rectTransform, hub * 0.06f);
                w._hubText = UiKit.MakeText(hubBg.transform, "Initials", "", hub * 0.34f,
                                            GladiatorColors.Text, TextAlignmentOptions.Center, FontStyles.Bold);
            }
            else
            {
                w._hubText = UiKit.MakeText(hubBg.transform, "Number", "", hub * 0.5f,
                                            GladiatorColors.Text, TextAlignmentOptions.Center, FontStyles.Bold);
            }
            UiKit.Stretch(w._hubText.rectTransform);

            // Lock flash: a ring expanding and fading, Geometry Dash style.
            w._flashImg = UiKit.MakeImage(w.Root, "Flash", UiKit.Ring, new Color(1, 1, 1, 0));
            w._flash = w._flashImg.rectTransform;
            UiKit.Place(w._flash, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                        Vector2.zero, new Vector2(size, size));

            // Pointer on top, outside the rim.
            var ptr = UiKit.MakeImage(w.Root, "Pointer", UiKit.Pointer, GladiatorColors.Orange);
            w._pointer = ptr.rectTransform;
            UiKit.Place(w._pointer, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                        new Vector2(0, size * 0.07f), new Vector2(size * 0.1f, size * 0.12f));

            // Draws the resting state once, so the hub shows wedge 0 and the ghosts stay hidden
            // before any Configure.
            w.SetAngle(0f, 0f);

            // Whole wheel tilted toward the viewer last.
            w.Root.localRotation = Quaternion.Euler(Tilt, 0f, 0f);

            return w;
        }

        /// <summary>
        /// Shape plus a coloured ring in the same accent. Monsters we ship art
        /// for get a circular crop of it; the rest get initials. Returned as a
        /// list so the wheel can fade the whole thing at once while it spins.
        /// </summary>
        public static List<Graphic> BuildPortrait(RectTransform parent, string monsterId, float size, bool clip = false)
        {
            var kids = new List<Graphic>();
            var m = MonsterDatabase.ById(monsterId);
            var c = m.Accent;
            bool special = MonsterDatabase.IsSpecial(monsterId);
            if (special) c = MonsterDatabase.SpecialColor(monsterId);

            var bg = UiKit.MakeImage(parent, "Bg", UiKit.Circle, new Color(c.r * 0.22f, c.g * 0.22f, c.b * 0.22f, 1f));
            UiKit.Stretch(bg.rectTransform);
            kids.Add(bg);

            var tex = PortraitCache.Get(monsterId);
            if (tex != null)
            {
                var img = UiKit.MakeRaw(parent, "Img", tex, Color.white);
                UiKit.Stretch(img.rectTransform, special ? -size * 0.04f : size * 0.04f);
                kids.Add(img);
            }
            else
            {
                var t = UiKit.MakeText(parent, "Ini", Initials(m.Name), size * (special ? 0.62f : 0.42f),
                                       special ? Color.white : Color.Lerp(c, Color.white, 0.35f),
                                       TextAlignmentOptions.Center, FontStyles.Bold);
                UiKit.Stretch(t.rectTransform);
                kids.Add(t);
            }

            // Coloured border in the accent.
            var ring = UiKit.MakeImage(parent, "Ring", UiKit.Ring, c);
            UiKit.Stretch(ring.rectTransform, -1f);
            kids.Add(ring);

            return kids;
        }

        /// <summary>
        /// Uses the first letters of the first two words, otherwise the first two characters,
        /// upper-cased: "Frost Giant" gives "FG" and "goblin" gives "GO". Only spaces split words,
        /// so a leading space leaves an empty first word and falls to the two-character form.
        /// </summary>
        public static string Initials(string name)
        {
            if (string.IsNullOrEmpty(name)) return "?";
            var words = name.Split(' ');
            if (words.Length >= 2 && words[0].Length > 0 && words[1].Length > 0)
                return (words[0].Substring(0, 1) + words[1].Substring(0, 1)).ToUpperInvariant();
            return name.Substring(0, Mathf.Min(2, name.Length)).ToUpperInvariant();
        }

        // --------------------------------------------------------- drive

        /// <summary>
        /// <paramref name="fromCurrent"/> false starts a fresh spin from zero,
        /// true spins on from where the last spin came to rest.
        /// </summary>
        public void Configure(int resultIndex, float jitter, int extraTurns, float start, float duration, bool fromCurrent = false)
        {
            ResultIndex = resultIndex;
            // This is the angle that brings wedge i's centre under the pointer. The disc turns by
            // -angle, so the centre at seg*(i+0.5) reaches the top at 360 minus that. jitter
            // shifts the stop in wedge units and stays inside the wedge only for |jitter| < 0.5.
            // Example: 8 wedges, index 2, no jitter gives 360 - 45*2.5 = 247.5.
            float target = 360f - _seg * (resultIndex + 0.5f) + jitter * _seg;
            _base = fromCurrent ? _final : 0f;
            // Always lands on target mod 360 and always moves forward: Repeat gives the 0-360 gap
            // from base, then whole extra turns are added. Example: base 247.5, target 67.5 and 3
            // turns give 247.5 + 1080 + 180 = 1507.5, which is 67.5 mod 360.
            _final = _base + extraTurns * 360f + Mathf.Repeat(target - _base, 360f);
            _start = start;
            _duration = duration;
            Locked = false;
        }

        /// <summary>
        /// Returns true the frame the spin finishes, so the caller can chain a
        /// flash without polling.
        /// </summary>
        public bool Tick(float t, float alpha)
        {
            // duration must be positive. Before start n stays 0, so the wheel holds at _base.
            float n = Mathf.Clamp01((t - _start) / _duration);
            float span = _final - _base;
            float angle = _base + span * GladiatorAnimationEngine.EaseOutQuart(n);

            // d(angle)/dt of the ease-out-quart curve.
            float speed = n > 0f && n < 1f ? span * 4f * Mathf.Pow(1f - n, 3f) / _duration : 0f;

            // A tiny settle bounce once it has come to rest.
            float after = t - (_start + _duration);
            // Pulls the wheel back by under 7% of a wedge and returns to rest 0.4 s after the end.
            // This also runs after Locked is set.
            if (after > 0f && after < 0.4f)
                angle -= _seg * 0.07f * Mathf.Sin(after / 0.4f * Mathf.PI) * (1f - after / 0.4f);

            SetAngle(angle, speed);

            // Tick on each wedge boundary while it is actually spinning.
            if (n > 0f && n < 1f)
            {
                int peg = Mathf.FloorToInt(angle / _seg);
                // A tick fires only when the boundary index changes, and at most once per 18 ms.
                // _lastPeg updates even when a tick is skipped, so missed boundaries are not
                // replayed.
                if (peg != _lastPeg && Time.unscaledTime - _lastTickTime > 0.018f)
                {
                    _lastTickTime = Time.unscaledTime;
                    GladiatorAudio.Instance?.Tick(n, /*pitchUp*/ !_monsters);
                }
                _lastPeg = peg;
            }

            // This is true exactly once per Configure; Locked stays set until the next Configure.
            if (!Locked && n >= 1f)
            {
                Locked = true;
                return true;
            }
            return false;
        }

        void SetAngle(float angle, float speed)
        {
            _disc.localEulerAngles = new Vector3(0f, 0f, -angle);
            // Each badge turns opposite to the disc, so labels and portraits stay upright while
            // they ride round.
            foreach (var s in _items) s.localEulerAngles = new Vector3(0f, 0f, angle);

            // Blur ramps from 0 at 200 deg/s to full at 1600 deg/s. Example: 900 deg/s gives 0.5.
            float blur = Mathf.Clamp01((speed - 200f) / 1400f);
            // The ghosts show where the disc was 10 ms and 22 ms earlier. At 1000 deg/s that is
            // 10° and 22° behind.
            _ghostA.rectTransform.localEulerAngles = new Vector3(0f, 0f, -(angle - speed * 0.010f));
            _ghostB.rectTransform.localEulerAngles = new Vector3(0f, 0f, -(angle - speed * 0.022f));
            _ghostA.color = new Color(1f, 1f, 1f, 0.38f * blur);
            _ghostB.color = new Color(1f, 1f, 1f, 0.20f * blur);

            // Motion blur on the faces: the portraits themselves lose
            // definition as it speeds up, which is what actually sells the
            // spinning more than the ghosts do at a distance.
            for (int i = 0; i < _itemGraphics.Count; i++)
            {
                var gr = _itemGraphics[i];
                var c = gr.color;
                // Alpha is rewritten every frame, down to 0.45 at full blur, so any alpha set on
                // these graphics elsewhere is overwritten.
                gr.color = new Color(c.r, c.g, c.b, 1f - 0.55f * blur);
            }

            // Pointer snaps as it crosses a boundary, then eases back within
            // the wedge. Peak scales with speed, so a fast part of the spin
            // looks livelier than a slow crawl.
            float within = Mathf.Repeat(angle / _seg, 1f);
            // snap is 1 right at a boundary and falls linearly to 0 by 28% through the wedge.
            // Speed is 0 once n reaches 1, so the settle bounce never flicks the pointer.
            float snap = speed > 1f && within < 0.28f ? 1f - (within / 0.28f) : 0f;
            // amp runs from 0.35 at rest to 1 at 500 deg/s, so the kick peaks at -24°.
            float amp = 0.35f + 0.65f * Mathf.Clamp01(speed / 500f);
            _pointer.localEulerAngles = new Vector3(0f, 0f, -24f * snap * amp);

            // Finds the wedge under the pointer, the inverse of Configure's target. Example: angle
            // 247.5 with 45° wedges gives 112.5/45 = 2.5, so wedge 2. The clamp stops float
            // rounding near 360 from indexing past the last wedge.
            int wedge = Mathf.Clamp(Mathf.FloorToInt(Mathf.Repeat(-angle, 360f) / _seg), 0, _n - 1);
            SetHub(wedge);
        }

        /// <summary>Hub refresh: only redraws when the wedge changes.</summary>
        void SetHub(int index)
        {
            // _hubShown starts at -1, so the first call always draws.
            if (index == _hubShown) return;
            _hubShown = index;

            if (!_monsters)
            {
                _hubText.text = _labels[index];
                return;
            }

            var m = MonsterDatabase.ById(_labels[index]);
            var tex = PortraitCache.Get(m.Id);
            _hubPortrait.texture = tex;
            _hubPortrait.enabled = tex != null;
            _hubText.text = tex != null ? "" : Initials(m.Name);
            _hubBadge.color = new Color(m.Accent.r * 0.25f, m.Accent.g * 0.25f, m.Accent.b * 0.25f, 1f);
        }

        /// <summary>
        /// The Geometry Dash beat: a ring expands and drops out while a soft
        /// glow blooms behind the wheel and settles back.
        /// </summary>
        public void LockFlash(Color color)
        {
            var anim = GladiatorAnimationEngine.Instance;
            // With no animation engine there is no flash; the wheel just stops.
            if (anim == null) return;

            anim.Tween(_flashImg, "lock", 0.55f, GladiatorAnimationEngine.EaseOutCubic, t =>
            {
                float s = 1f + 0.32f * t;
                _flash.localScale = new Vector3(s, s, 1f);
                _flashImg.color = GladiatorColors.A(color, 1f - t);
            });

            anim.Tween(_glow, "glow", 0.8f, GladiatorAnimationEngine.EaseOutCubic, t =>
            {
                // The glow starts at the lock colour with 0.55 alpha and settles to Orange at
                // 0.18, the value set in Build, so repeated flashes return to the same rest.
                _glow.color = GladiatorColors.A(Color.Lerp(color, GladiatorColors.Orange, t), Mathf.Lerp(0.55f, 0.18f, t));
            });

            anim.PunchScale(Root, 1.06f, 0.30f);
        }
    }
}
