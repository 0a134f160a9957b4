using System.Collections.Generic;
using GladiatorArena.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GladiatorArena.UI
{
    // ───────────────────────── spinning monster ring ─────────────────────────

    // Monsters sit on an ellipse around a hub. A single rotation angle drives every position,
    // scale and depth, so the whole ring is one 2D primitive that reads as 3D: the card at the
    // bottom is large, low and fully lit; the card at the top is small, high and dim — no
    // perspective math needed, it's sold by the size/darkness ramp.
    internal sealed class CardRing
    {
        /// <summary>
        /// Per-card visuals that SetAngle rewrites every frame; Depth is the sort key for drawing
        /// order.
        /// </summary>
        private sealed class Card
        {
            public RectTransform Rt;
            public Image Edge, Shade, Glow;
            public Color Accent;
            public float Depth;
        }

        public RectTransform Root;
        public const float CardW = 76f, CardH = 104f;

        /// <summary>
        /// Index here is the slot index, so _cards[i] sits at angle _seg * i and matches ids[i] and
        /// ResultIndex.
        /// </summary>
        private readonly List<Card> _cards = new List<Card>();
        /// <summary>
        /// Same cards, re-sorted by Depth every frame to set sibling order; _cards itself is never
        /// reordered.
        /// </summary>
        private readonly List<Card> _order = new List<Card>();
        private RectTransform _cardLayer, _plate, _pointer;
        private Image _hubGlow;
        private float _rx, _ry, _seg, _final, _start, _duration;
        private int _n;
        private float _base, _lift, _lastTickTime;
        private int _under = -1; // card index under the bottom position, for crossing ticks
        public bool Locked { get; private set; }
        public int ResultIndex { get; private set; }

        /// <summary>
        /// Card i is placed at _seg * i degrees, so 8 ids give _seg = 45 and card 0 starts at the
        /// bottom slot.
        /// </summary>
        public static CardRing Build(Transform parent, string name, float rx, float ry, string[] ids)
        {
            var r = new CardRing { _rx = rx, _ry = ry, _n = ids.Length };
            r._seg = 360f / r._n;
            r.Root = UiKit.MakeRect(name, parent);
            r.Root.sizeDelta = new Vector2(rx * 2f + CardW, ry * 2f + 208f);

            // dark pool under the whole ring to ground it
            UiKit.Place(UiKit.MakeImage(r.Root, "FloorGlow", UiKit.Glow, GladiatorColors.A(GladiatorColors.Orange, 0.16f)).rectTransform,
                new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(rx * 2.7f, ry * 2.9f));

            var colors = new Color[r._n];
            // Disc slices cycle orange, bronze and blood every three cards, one slice per card.
            for (var i = 0; i < r._n; i++)
                colors[i] = i % 3 == 0 ? GladiatorColors.Orange : i % 3 == 1 ? new Color32(0x8a, 0x6a, 0x3a, 0xff) : GladiatorColors.Blood;
            var tex = UiKit.Disc(colors, "ring:" + r._n);
            // Scaling the round disc's Y by ry / rx squashes it onto the same ellipse the cards
            // travel, e.g. rx 200, ry 80 gives 0.4.
            float tilt = ry / rx;

            // Plate is wider than the card path so the cards stand inside its rim.
            float diam = rx * 2.25f;

            // darker copy of the disc dropped just below the plate gives it visible thickness
            var depth = UiKit.MakeRect("PlateDepth", r.Root);
            UiKit.Place(depth, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, -16f),
                new Vector2(diam, diam));
            depth.localScale = new Vector3(1f, tilt, 1f);
            UiKit.Stretch(UiKit.MakeRaw(depth, "Img", tex, new Color(.25f, .2f, .16f, 1f)).rectTransform, 0f);

            // the spinning plate the cards ride on, squashed into an ellipse by the tilt
            var plate = UiKit.MakeRect("Plate", r.Root);
            UiKit.Place(plate, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero,
                new Vector2(diam, diam));
            plate.localScale = new Vector3(1f, tilt, 1f);

            var img = UiKit.MakeRaw(plate, "Img", tex, Color.white);
            UiKit.Stretch(img.rectTransform, 0f);
            r._plate = img.rectTransform;

            // recessed pedestal face behind the cards
            UiKit.Stretch(UiKit.MakeImage(plate, "Inner", UiKit.Circle, new Color32(0x12, 0x11, 0x10, 0xf2)).rectTransform, diam * 0.08f);
            var hub = UiKit.MakeImage(plate, "Hub", UiKit.Circle, new Color32(0x05, 0x05, 0x06, 0xff));
            UiKit.Stretch(hub.rectTransform, diam * 0.33f);
            UiKit.Stretch(UiKit.MakeImage(hub.transform, "Ring", UiKit.Ring, GladiatorColors.A(GladiatorColors.Orange, 0.55f)).rectTransform, -3f);
            r._hubGlow = UiKit.MakeImage(r.Root, "HubGlow", UiKit.Glow, GladiatorColors.A(GladiatorColors.Orange, 0f));
            UiKit.Place(r._hubGlow.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(diam * .5f, diam * .5f * tilt));

            r._cardLayer = UiKit.MakeRect("Cards", r.Root);
            UiKit.Stretch(r._cardLayer, 0f);
            for (var i = 0; i < r._n; i++) r._cards.Add(BuildCard(r._cardLayer, ids[i]));
            r._order.AddRange(r._cards);

            // pointer sits just below the bottom of the ring, at the selection slot
            r._pointer = UiKit.MakeImage(r.Root, "Pointer", UiKit.Pointer, GladiatorColors.Orange).rectTransform;
            // Offset 30 below -ry, which is where the bottom card's anchor sits when its angle is
            // 0.
            UiKit.Place(r._pointer, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, -ry - 30f), new Vector2(34, 38));
            // SetAngle rewrites this rotation every frame around the same 180° base.
            r._pointer.localEulerAngles = new Vector3(0, 0, 180f);

            // Lays the cards out once so they are not stacked at the origin before the first Tick.
            r.SetAngle(0f, 0f);
            return r;
        }

        static Card BuildCard(Transform parent, string id)
        {
            var info = MonsterDatabase.ById(id);
            var special = MonsterDatabase.IsSpecial(id);
            var accent = special ? MonsterDatabase.SpecialColor(id) : info.Accent;
            var c = new Card { Accent = accent };
            c.Rt = UiKit.MakeRect("Card_" + id, parent);
            UiKit.Place(c.Rt, new Vector2(.5f, .5f), new Vector2(.5f, 0f), Vector2.zero, new Vector2(CardW, CardH));
            c.Glow = UiKit.MakeImage(c.Rt, "Glow", UiKit.Glow, GladiatorColors.A(accent, 0f));
            UiKit.Place(c.Glow.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(CardW * 2.2f, CardH * 1.9f));
            // Background is the accent darkened to 12% with a 0.06 floor, e.g. pure red becomes
            // (0.18, 0.06, 0.06).
            UiKit.Stretch(UiKit.MakeImage(c.Rt, "Bg", UiKit.Panel, new Color(accent.r * .12f + .06f, accent.g * .12f + .06f, accent.b * .12f + .06f, 1f), raycast: true).rectTransform, 0f);
            // top-lit face: a warm glow behind the portrait
            UiKit.Place(UiKit.MakeImage(c.Rt, "Face", UiKit.Glow, GladiatorColors.A(accent, 0.22f)).rectTransform,
                new Vector2(.5f, 1f), new Vector2(.5f, .5f), new Vector2(0, -40f), new Vector2(CardW * 1.3f, CardW * 1.1f));

            // round portrait, built by the same helper the wheel uses, clipped to the card
            var portraitRt = UiKit.MakeRect("Portrait", c.Rt);
            float p = CardW * .7f;
            UiKit.Place(portraitRt, new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0, -10f), new Vector2(p, p));
            WheelWidget.BuildPortrait(portraitRt, id, p, clip: true);

            var name = UiKit.MakeText(c.Rt, "Name", (info.Name ?? "?").ToUpperInvariant(), 12f, GladiatorColors.Text, TextAlignmentOptions.Center, FontStyles.Bold);
            UiKit.Place(name.rectTransform, new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(0, 19f), new Vector2(CardW - 8, 18f));
            name.enableAutoSizing = true; name.fontSizeMin = 7f; name.fontSizeMax = 12f;
            // Tier is clamped so the label is always "I", "II" or "III"; specials show "!!"
            // instead.
            var tierLabel = special ? "!!" : new string('I', Mathf.Clamp(info.Tier, 1, 3));
            UiKit.Place(UiKit.MakeText(c.Rt, "Danger", tierLabel, 11f, accent, TextAlignmentOptions.Center, FontStyles.Bold).rectTransform,
                new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(0, 4f), new Vector2(CardW, 14));

            c.Edge = UiKit.MakeImage(c.Rt, "Edge", UiKit.PanelOutline, accent, raycast: true); UiKit.Stretch(c.Edge.rectTransform, 0f);
            // Shade is added last so it covers the whole card; SetAngle sets its alpha to darken
            // cards toward the back.
            c.Shade = UiKit.MakeImage(c.Rt, "Shade", UiKit.Panel, new Color(0, 0, 0, 0), raycast: true); UiKit.Stretch(c.Shade.rectTransform, 0f);
            return c;
        }

        // ── angular speed model: fast → quartic decel onto card `resultIndex` ──
        public void Configure(int resultIndex, float jitter, int extraTurns, float start, float duration, bool fromCurrent = false)
        {
            ResultIndex = resultIndex;
            // Jitter moves the stop inside the card by 0.6 of a segment per unit, so the ring does
            // not always stop dead centre.
            var target = _seg * resultIndex + jitter * _seg * 0.6f;
            _base = fromCurrent ? _final : 0f;
            // Repeat keeps the remainder in [0, 360), so the ring only ever turns forward. With
            // _seg 45, index 3, no jitter and 4 turns from 0, this is 1440 + 135 = 1575.
            _final = _base + extraTurns * 360f + Mathf.Repeat(target - _base, 360f);
            _start = start;
            _duration = duration;
            Locked = false;
            // Drops the previous winner back into the ring before the next spin.
            _lift = 0f;
        }

        /// <returns>true on the frame the spin locks</returns>
        public bool Tick(float t)
        {
            // u runs 0 to 1 over the spin; duration must be above zero.
            var u = Mathf.Clamp01((t - _start) / _duration);
            var span = _final - _base;
            var angle = _base + span * GladiatorAnimationEngine.EaseOutQuart(u);
            // analytic speed of the quartic ease (d/dt 1-(1-u)^4 = 4(1-u)^3, dt = duration*du)
            var speed = u <= 0f || u >= 1f ? 0f : span * 4f * Mathf.Pow(1f - u, 3f) / _duration;

            // small settle recoil right at the stop
            var after = t - (_start + _duration);
            // Swings back up to 0.12 of a segment, damped, for 0.4 s after the stop, e.g. 0.06
            // segments at 0.2 s.
            if (after > 0f && after < 0.4f)
                angle -= _seg * 0.12f * Mathf.Sin(after / 0.4f * Mathf.PI) * (1f - after / 0.4f);

            // Lift only grows after the lock, reaching 1 in 0.25 unscaled seconds.
            if (Locked) _lift = Mathf.MoveTowards(_lift, 1f, Time.unscaledDeltaTime * 4f);
            SetAngle(angle, speed);

            // rising-edge tick each time the card under the bottom position changes
            var under = Mathf.RoundToInt(Mathf.Repeat(angle, 360f) / _seg) % _n;
            if (under != _under)
            {
                // debounce by time so two crossings in the same instant only tick once
                if (u > 0f && u < 1f && Time.unscaledTime - _lastTickTime > 0.018f)
                {
                    _lastTickTime = Time.unscaledTime;
                    GladiatorAudio.Instance?.Tick(u, false);
                }
                _under = under;
            }

            // Returns true once per Configure, because Locked stays set until the next Configure.
            if (!Locked && u >= 1f) { Locked = true; return true; }
            return false;
        }

        void SetAngle(float angle, float speed)
        {
            // Plate turns opposite to the card angle so its slices travel with the cards.
            _plate.localEulerAngles = new Vector3(0, 0, -angle);
            for (int i = 0; i < _n; i++)
            {
                var c = _cards[i];
                float a = (_seg * i - angle) * Mathf.Deg2Rad;
                float cos = Mathf.Cos(a);
                // front is 1 for the card at the bottom and 0 for the card at the top.
                float front = (cos + 1f) * .5f;
                // 1 at the bottom slot, falling to 0 once the card is 0.6 of a segment away;
                // DeltaAngle handles the wrap at 360.
                float near = Mathf.Clamp01(1f - Mathf.Abs(Mathf.DeltaAngle(0f, _seg * i - angle)) / (_seg * .6f));
                float lift = Locked && i == ResultIndex ? _lift : 0f;
                // Scale goes from 0.5 at the back to 1 at the front, plus 12% at the slot and 22%
                // for the lifted winner, so 1.34 at most.
                float s = Mathf.Lerp(.5f, 1f, front) * (1f + .12f * near + .22f * lift);
                c.Rt.anchoredPosition = new Vector2(Mathf.Sin(a) * _rx, -cos * _ry + 34f * lift);
                c.Rt.localScale = new Vector3(s, s, 1f);
                c.Shade.color = new Color(0, 0, 0, (1f - front) * .72f);
                c.Edge.color = Color.Lerp(GladiatorColors.A(c.Accent, 0.55f), Color.white, Mathf.Max(near * .5f, lift));
                c.Glow.color = GladiatorColors.A(c.Accent, Mathf.Max(near * .25f, lift * .85f));
                // Adding lift keeps the raised winner above its neighbours in the sort.
                c.Depth = cos + lift;
            }

            // far cards first, near cards on top
            _order.Sort((a, b) => a.Depth.CompareTo(b.Depth));
            // Only cards out of place are moved, so a still frame changes no sibling indices.
            for (int i = 0; i < _order.Count; i++)
                if (_order[i].Rt.GetSiblingIndex() != i) _order[i].Rt.SetSiblingIndex(i);

            // pointer kicks aside as a card edge passes it while spinning
            float under = Mathf.Repeat(angle / _seg + 0.5f, 1f);
            float spin = speed > 1f && under < 0.30f ? 1f - under / 0.30f : 0f;
            // Kick reaches 20° only at 300 deg/s or faster and is off below 1 deg/s.
            _pointer.localEulerAngles = new Vector3(0, 0, 180f + 20f * spin * Mathf.Clamp01(speed / 300f));
        }

        public void LockFlash(Color color)
        {
            var e = GladiatorAnimationEngine.Instance;
            // With no engine this does nothing.
            if (e == null) return;
            e.Tween(_hubGlow, "lock", .9f,
                GladiatorAnimationEngine.EaseOutCubic, v => _hubGlow.color = GladiatorColors.A(color, .7f * (1f - v)));
            // shake the whole winning card, not just its glow
            if (ResultIndex >= 0 && ResultIndex < _cards.Count)
                e.ShakeRect(_cards[ResultIndex].Rt, 6f, 0.25f);
        }
    }
}
