using GladiatorArena.Data;
using GladiatorArena.Game;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GladiatorArena.UI
{
    /// <summary>
    /// The payout denomination: a disk coloured by tier, edge-lit, with a
    /// stack of up to five offset discs behind it and the tier number on its
    /// face. On change it turns — a horizontal squash through zero, swap, and
    /// an EaseOutBack re-bounce — followed by a pop and a sheen sweep. Built
    /// in code; absolutely placed by its owner.
    /// </summary>
    internal sealed class TierCoin
    {
        public RectTransform Root;                  // position/size/pop owner
        private RectTransform _flip;                // squashes horizontally on a turn
        private RectTransform _sheen;               // on the face, masked with it
        private Image _edge, _face, _rim, _inner, _sheenImg;
        private readonly Image[] _stack = new Image[5];
        private TextMeshProUGUI _glyph;
        private RewardTier _tier = (RewardTier)(-1); // forces the first SetTier through
        private float _size;
        private const int _stackMax = 5;

        /// <summary>Tier → coin colour, the same map for the reward stack and
        /// the payout morph so they can never disagree. Extreme and Insane
        /// share the gold coin, Legendary is a paler gold, and anything else
        /// is a neutral grey.</summary>
        public static Color ColorFor(RewardTier t)
        {
            switch (t)
            {
                case RewardTier.Low: return GladiatorColors.CoinGreen;
                case RewardTier.Medium: return GladiatorColors.CoinBlue;
                case RewardTier.High: return GladiatorColors.CoinPurple;
                case RewardTier.Extreme:
                case RewardTier.Insane: return GladiatorColors.CoinGold;
                case RewardTier.Legendary: return Color.Lerp(GladiatorColors.CoinGold, Color.white, 0.3f);
                default: return new Color(0.32f, 0.32f, 0.34f, 1f);
            }
        }

        public static TierCoin Build(Transform parent, string name, float size)
        {
            var c = new TierCoin { _size = size };
            c.Root = UiKit.MakeRect(name, parent);
            c.Root.sizeDelta = new Vector2(size, size);
            c._flip = UiKit.MakeRect("Flip", c.Root);
            UiKit.Stretch(c._flip, 0f);
            // Stack: offset discs behind the face, tinted darker per depth.
            for (var i = 0; i < _stackMax; i++)
            {
                c._stack[i] = UiKit.MakeImage(c._flip, "Stack" + i, UiKit.Circle, Color.black, false);
                // Stack0 has the largest offset (0.35 × size) and is created first, so it sits
                // deepest. Stack4 is offset 0.07 × size, just behind the face.
                var off = size * 0.07f * (_stackMax - i); // faintly offset discs read as a stack
                UiKit.Place(c._stack[i].rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(off, off), new Vector2(size, size));
            }
            c._edge = UiKit.MakeImage(c._flip, "Edge", UiKit.Circle, Color.black, false);
            // Creation order is draw order. The edge disc peeks out 9% of size below the face and
            // reads as the coin's thickness.
            UiKit.Place(c._edge.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -size * 0.09f), new Vector2(size, size));
            c._face = UiKit.MakeImage(c._flip, "Face", UiKit.Circle, Color.white, false);
            UiKit.Stretch(c._face.rectTransform, 0f);
            c._rim = UiKit.MakeImage(c._flip, "Rim", UiKit.Ring, Color.black, false);
            UiKit.Stretch(c._rim.rectTransform, 0f);
            c._inner = UiKit.MakeImage(c._flip, "Inner", UiKit.Ring, Color.white, false);
            // The inner ring is inset 17% of size on every side.
            UiKit.Stretch(c._inner.rectTransform, size * 0.17f);
            c._glyph = UiKit.MakeText(c._flip, "Glyph", "", size * 0.46f, Color.white, TextAlignmentOptions.Center, FontStyles.Bold);
            UiKit.Stretch(c._glyph.rectTransform, 0f);
            // The gloss slants across the turn, so it's masked to the face.
            var mask = c._face.gameObject.AddComponent<Mask>();
            // Showing the mask graphic keeps the face visible while it clips the sheen child to
            // the face's shape.
            mask.showMaskGraphic = true;
            c._sheen = UiKit.MakeRect("Sheen", c._face.transform);
            c._sheenImg = UiKit.MakeImage(c._sheen, "Img", UiKit.Glow, new Color(1f, 1f, 1f, 0f), false);
            UiKit.Stretch(c._sheenImg.rectTransform, 0f);
            // The sheen starts one coin-width left of centre, off the face, and is fully
            // transparent.
            UiKit.Place(c._sheen, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-size, 0f), new Vector2(size * 0.55f, size * 1.6f));
            c._sheen.localEulerAngles = new Vector3(0, 0, -25f);
            // _tier stays at its sentinel, so a first SetTier(None) still repaints.
            c.Paint(RewardTier.None);
            return c;
        }

        /// <summary>Colour the edge/face/rim/glyph and stack for a tier;
        /// None paints a grey coin with no stack and no number.</summary>
        private void Paint(RewardTier t)
        {
            var c = ColorFor(t);
            _face.color = c;
            _edge.color = Color.Lerp(c, Color.black, 0.55f);
            _rim.color = Color.Lerp(c, Color.black, 0.35f);
            _inner.color = Color.Lerp(c, Color.white, 0.45f);
            // Disc count is the tier value minus one. A tier valued 3 shows the two nearest discs
            // (i = 3 and 4), and values of 6 or more show all five.
            int pips = t == RewardTier.None ? 0 : (int)t - 1;
            for (var i = 0; i < _stackMax; i++)
            {
                _stack[i].gameObject.SetActive(_stackMax - i <= pips);
                // Deeper discs are darker: 55% black for Stack0, down to 35% for Stack4.
                _stack[i].color = Color.Lerp(c, Color.black, 0.30f + 0.05f * (_stackMax - i));
            }
            _glyph.text = t == RewardTier.None ? "" : ((int)t).ToString();
            _glyph.color = Color.Lerp(c, Color.white, 0.85f);
        }

        /// <summary>Flip to a new tier: squash to a line, repaint at the seam,
        /// re-inflate past 1.0 and settle, then pop and shine. Without
        /// animation (or without the engine) it repaints at once.</summary>
        public void SetTier(RewardTier t, bool animate)
        {
            if (t == _tier)
                return;
            // Recorded before animating, so asking for the same tier again mid-flip is ignored.
            _tier = t;
            var anim = GladiatorAnimationEngine.Instance;
            if (!animate || anim == null)
            {
                Paint(t);
                // An empty tween on the flip's key cancels a running flip, so its end can't repaint
                // the old tier. Then full width is restored in case it had left the coin squashed.
                anim?.Tween(_flip, "flip", 0f, GladiatorAnimationEngine.Linear, _ => { });
                _flip.localScale = Vector3.one;
                return;
            }
            var flip = _flip;
            // Both halves use the "flip" key on the same rect. The repaint happens at zero width,
            // so the colour swap is never seen.
            anim.Tween(flip, "flip", 0.14f, GladiatorAnimationEngine.EaseInCubic,
                k => flip.localScale = new Vector3(1f - k, 1f, 1f),
                () =>
                {
                    Paint(t);
                    anim.Tween(flip, "flip", 0.32f, GladiatorAnimationEngine.EaseOutBack,
                        k => flip.localScale = new Vector3(k, 1f, 1f),
                        () => { anim.PunchScale(Root, 1.35f, 0.3f); Shine(); });
                });
        }

        /// <summary>Gloss slash sweeping across the face, fading in and out.</summary>
        public void Shine()
        {
            var anim = GladiatorAnimationEngine.Instance;
            if (anim == null)
                return;
            var size = _size;
            anim.Tween(_sheen, "sheen", 0.5f, GladiatorAnimationEngine.EaseOutCubic,
                k =>
                {
                    // Travels from -size to +size, past both edges of a face that is size wide.
                    _sheen.anchoredPosition = new Vector2(Mathf.Lerp(-size, size, k), 0f);
                    // sin(πk) is 0 at both ends and peaks at 0.85 alpha halfway through.
                    _sheenImg.color = new Color(1f, 1f, 1f, Mathf.Sin(Mathf.PI * k) * 0.85f);
                });
        }
    }
}
