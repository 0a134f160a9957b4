using System;
using GladiatorArena.Data;
using GladiatorArena.Game;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GladiatorArena.UI
{
    /// <summary>Right-side live counter: kill ring + tier payout + six-segment zone bar + coin.</summary>
    internal sealed class RewardMeter
    {
        public const float Width = 300f;
        // The zone block + labels live INSIDE the body (anchored at its top) and the coin sits in the
        // empty lower-left beside the TIER payout - so total height is Body only, no footer add.
        public const float Height = 168f;

        private const int Zones = 6;
        private const float Gap = 5f;
        /// <summary>
        /// Six equal blocks with five gaps fill the width exactly: (300 - 5*5) / 6 = 275 / 6, about
        /// 45.83 per block.
        /// </summary>
        private const float BlockW = (Width - Gap * (Zones - 1)) / Zones;

        static readonly string[] Labels = { "LOW", "MID", "HIGH", "EXTREME", "INSANE", "JACKPOT" };

        public static readonly Color Money = new Color32(76, 240, 90, 255);

        public RectTransform Root;

        readonly Image[] _zones = new Image[Zones];
        readonly Image[] _backs = new Image[Zones];
        readonly TextMeshProUGUI[] _labels = new TextMeshProUGUI[Zones];
        readonly float[] _zoneFrom = new float[Zones];
        readonly float[] _zoneTo = new float[Zones];
        TextMeshProUGUI _kills, _payout, _hint;
        CanvasGroup _group;
        RectTransform _body;
        RectTransform _shine;
        Image _shineImg, _flash;
        RewardRules _rules;
        TierCoin _coin;
        int _killsTarget;
        int _shownKills = -1;
        public int Total;
        RewardTier _tier;

        /// <summary>Same colour as this tier's card - for '+ Pct' lines elsewhere in the UI.</summary>
        public static Color TierColor(RewardTier t) => t == RewardTier.None ? GladiatorColors.TextDim : TierCoin.ColorFor(t);

        public static RewardMeter Build(Transform parent, RewardRules rules)
        {
            var m = new RewardMeter { _rules = rules };

            m.Root = UiKit.MakeRect("RewardMeter", parent);
            m.Root.sizeDelta = new Vector2(Width, Height);
            // The panel starts fully transparent and only appears once Enter fades it in.
            m._group = m.Root.gameObject.AddComponent<CanvasGroup>();
            m._group.alpha = 0f;

            // Everything slides in as one unit.
            m._body = UiKit.MakeRect("Body", m.Root);
            UiKit.Stretch(m._body);

            // Backdrop drawn BIG so the soft Glow sprite's dark falloff sits past the body edge - a flat
            // dark rect then reads as a distinct panel instead of blending into the soft glow edges.
            UiKit.Place(UiKit.MakeImage(m._body, "Shade", UiKit.Glow, new Color(0f, 0f, 0f, 0.7f)).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(30f, 0f),
                new Vector2(Width * 1.6f, Height * 1.7f));

            // Tier-up gold flash, laid over the whole panel.
            m._flash = UiKit.MakeImage(m._body, "Flash", UiKit.Glow, new Color(1f, 1f, 1f, 0f));
            UiKit.Place(m._flash.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(Width * 1.3f, Height * 1.3f));

            // Kills - fixed layout: KILLS label, then the abbr tiers, then the payout/hint/coin
            // (each with its own height + surrounding gap). Balanced around the panel midline, no overlaps.
            m._kills = UiKit.MakeText(m._body, "Kills", "", 54f, GladiatorColors.Orange, TextAlignmentOptions.TopRight, FontStyles.Bold);
            UiKit.Place(m._kills.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(0f, 4f), new Vector2(Width, 60f));
            var kl = UiKit.MakeText(m._body, "KillsLabel", "KILLS", 12f, GladiatorColors.Orange, TextAlignmentOptions.TopRight, FontStyles.Bold);
            UiKit.Place(kl.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(0f, -56f), new Vector2(Width, 16f));
            kl.characterSpacing = 6f;

            var tops = rules.Tops;
            float acc = 0f;
            for (int i = 0; i < Zones; i++)
            {
                float x = i * (BlockW + Gap);

                var backRect = UiKit.MakeImage(m._body, "Zone" + i, UiKit.White, new Color(1f, 1f, 1f, 0.1f)).rectTransform;
                UiKit.Place(backRect, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, -78f), new Vector2(BlockW, 7f));

                var fill = UiKit.MakeImage(backRect, "Fill", UiKit.White, TierColor((RewardTier)(i + 1)));
                UiKit.Stretch(fill.rectTransform);
                fill.type = Image.Type.Filled;
                fill.fillMethod = Image.FillMethod.Horizontal;
                fill.fillAmount = 0f;
                m._zones[i] = fill;
                m._backs[i] = backRect.GetComponent<Image>();

                m._zoneFrom[i] = acc;
                // Zones beyond the rules' Tops are extended by the larger of 8 kills or 15% of the
                // running top. For example, if Tops ends at 60 after four entries, zone 4 spans
                // 60-69 and zone 5 spans 69-79.35.
                m._zoneTo[i] = i < tops.Length ? tops[i] : acc + Mathf.Max(8f, acc * 0.15f);
                acc = m._zoneTo[i];

                var letter = UiKit.MakeText(m._body, "Label" + i, Labels[i], 10f, GladiatorColors.TextDim, TextAlignmentOptions.Center, FontStyles.Bold);
                UiKit.Place(letter.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(x, -88f), new Vector2(BlockW, 14f));
                // Long names (JACKPOT/EXTREME) shrink to fit their block instead of spilling under the next.
                letter.enableAutoSizing = true;
                letter.fontSizeMin = 7f;
                letter.fontSizeMax = 10f;
                m._labels[i] = letter;
            }

            // Tier payout - beside the coin (bottom-right).
            m._payout = UiKit.MakeText(m._body, "Payout", "", 38f, Money, TextAlignmentOptions.BottomRight, FontStyles.Bold);
            UiKit.Place(m._payout.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(0f, 20f), new Vector2(Width - 44f, 46f));

            // Tier coin, bottom-LEFT.
            m._coin = TierCoin.Build(m._body, "Coin", 28f);
            // The pivot is centred, so (22, 40) is the coin's centre measured from the bottom-left
            // corner.
            UiKit.Place(m._coin.Root, new Vector2(0f, 0f), new Vector2(0.5f, 0.5f), new Vector2(22f, 40f), new Vector2(28f, 28f));

            // Hint line under the payout - tight, kept well inside the coin's band.
            m._hint = UiKit.MakeText(m._body, "Hint", "", 11f, GladiatorColors.TextDim, TextAlignmentOptions.BottomRight, FontStyles.Bold);
            UiKit.Place(m._hint.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(0f, 0f), new Vector2(Width, 20f));
            m._hint.characterSpacing = 2f;

            m._shine = UiKit.MakeRect("Shine", m._body);
            m._shineImg = UiKit.MakeImage(m._shine, "Img", UiKit.Glow, new Color(1f, 1f, 1f, 0f));
            UiKit.Stretch(m._shineImg.rectTransform);
            // The shine sits at the zone bar's height, and the TierUp tween keeps that same y of
            // -81.
            UiKit.Place(m._shine, new Vector2(0f, 1f), new Vector2(0.5f, 0.5f), new Vector2(0f, -81f), new Vector2(70f, 24f));

            // Initial paint. Because _shownKills is still -1, SetKills skips its unchanged-value
            // early return and fills in the hint, payout and labels.
            m.SetKills(0, false);
            return m;
        }

        /// <summary>Small dim 'CHALLENGE' label at the top-left, the challenge title with its '+Pct%' bonus under it.</summary>
        public void SetChallenge(string title, int bonusPct, Color color)
        {
            var lab = UiKit.MakeText(_body, "ChallengeLabel", "CHALLENGE", 9f, GladiatorColors.TextDim, TextAlignmentOptions.TopLeft, FontStyles.Bold);
            UiKit.Place(lab.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, -8f), new Vector2(140f, 12f));
            lab.characterSpacing = 4f;

            // This hex colour is the same as Money (76, 240, 90), so keep the two in sync.
            var t = UiKit.MakeText(_body, "Challenge", bonusPct > 0 ? $"{title}  <color=#4CF05A>+{bonusPct}%</color>" : title, 13f, color, TextAlignmentOptions.TopLeft, FontStyles.Bold);
            UiKit.Place(t.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, -21f), new Vector2(150f, 32f));
            t.enableAutoSizing = true;
            t.fontSizeMin = 9f;
            t.fontSizeMax = 13f;
            GladiatorAnimationEngine.Instance?.PunchScale(t.rectTransform, 1.25f, 0.35f);
        }

        public void Enter(float delay)
        {
            var e = GladiatorAnimationEngine.Instance;
            // Without the animation engine the panel just appears in place, with no slide and no
            // delay.
            if (e == null) { _group.alpha = 1f; return; }

            _body.anchoredPosition = new Vector2(340f, 0f);
            e.Tween(_body, "enter", 0.6f, GladiatorAnimationEngine.EaseOutBack, t =>
            {
                // EaseOutBack overshoots past 1, so the body briefly slides a little left of its
                // rest position before settling at 0.
                _body.anchoredPosition = new Vector2((1f - t) * 340f, 0f);
            }, null, delay);
            e.Fade(_group, 1f, 0.35f, GladiatorAnimationEngine.SmoothStep, null, delay);
        }

        public void SetKills(int kills, bool animate)
        {
            kills = Mathf.Max(0, kills);
            // Repeating the same count is a no-op. This only applies once something has been
            // shown, because _shownKills starts at -1.
            if (kills == _killsTarget && _shownKills >= 0) return;

            // On the first call nothing has been shown yet, so the count-up starts from 0.
            int from = Mathf.Max(_shownKills, 0);
            _killsTarget = kills;

            var e = GladiatorAnimationEngine.Instance;

            for (int i = 0; i < Zones; i++)
            {
                // This is the fraction of zone i covered. For example, 15 kills in a 10-20 zone
                // gives 0.5. The Max(1) keeps a zero-width zone (duplicate tops) from dividing by
                // zero.
                float fill = Mathf.Clamp01((kills - _zoneFrom[i]) / Mathf.Max(1f, _zoneTo[i] - _zoneFrom[i]));
                if (animate && e != null)
                    e.SmoothFill(_zones[i], fill);
                else
                    _zones[i].fillAmount = fill;
            }

            // Big number: counts up fast (0.35s), zone bars glide to match (0.5s).
            if (animate && e != null && kills > from)
            {
                e.Tween(_kills, "count", 0.35f, GladiatorAnimationEngine.EaseOutCubic, t =>
                {
                    ShowKills(Mathf.RoundToInt(Mathf.Lerp(from, kills, t)));
                });
                e.PunchScale(_kills.rectTransform, 1.12f, 0.22f);
            }
            else
            {
                ShowKills(kills);
            }

            var tier = _rules.TierFor(kills);
            // The tier only goes up on a strictly higher enum value. _tier starts at the enum's
            // default.
            bool tierUp = tier > _tier;
            _tier = tier;

            var tierColor = TierColor(tier);

            int perP = _rules.PerPlayerK(tier);
            _payout.text = RewardRules.Money(perP) + "<size=34%><color=#9A9690> /PLAYER</color></size>";

            for (int i = 0; i < Zones; i++)
            {
                // Zone i belongs to tier i + 1. The current tier's label is gold, passed tiers use
                // faded gold, and later tiers stay dim.
                bool hit = tier == (RewardTier)(i + 1);
                _labels[i].color = hit ? GladiatorColors.Gold : tier > (RewardTier)(i + 1) ? GladiatorColors.A(GladiatorColors.Gold, 0.55f) : GladiatorColors.TextDim;
                _backs[i].color = hit ? GladiatorColors.A(GladiatorColors.Gold, 0.22f) : new Color(1f, 1f, 1f, 0.1f);
            }

            // The code here treats a return of 0 as meaning there is no higher tier left.
            int next = _rules.NextTierAt(kills);
            _hint.text = kills == 0
                ? "KILL TO START"
                : next == 0
                    ? "JACKPOT REACHED"
                    : $"{next - kills} MORE FOR {RewardRules.Name(_rules.TierFor(next)).ToUpperInvariant()}";

            _coin.SetTier(tier, tierUp && animate);

            if (tierUp && animate && e != null) TierUp(tierColor, tier);
        }

        void ShowKills(int k)
        {
            _shownKills = k;
            // Show kills out of the agreed total when it's set.
            _kills.text = Total > 0
                ? $"{k}<size=42%><color=#9A9690> /{Total}</color></size>"
                : k.ToString();
        }

        void TierUp(Color c, RewardTier tier)
        {
            var e = GladiatorAnimationEngine.Instance;
            if (tier == RewardTier.Legendary) GladiatorAudio.Instance?.Jackpot();
            else GladiatorAudio.Instance?.TierUp();

            // The money slams in huge, then settles - the whole point of hitting a tier is seeing that number grow.
            var pay = _payout.rectTransform;
            e.Tween(pay, "slam", 0.5f, GladiatorAnimationEngine.EaseOutBack, t =>
            {
                // LerpUnclamped lets EaseOutBack's overshoot carry the scale slightly below 1
                // before it settles.
                float s = Mathf.LerpUnclamped(1.75f, 1f, t);
                pay.localScale = new Vector3(s, s, 1f);
            });
            e.FlashColor(_payout, Color.white, Money, 0.6f);

            // A gold wash across the panel, then a slow sheen over the newly-lit zone.
            e.Tween(_flash, "tierflash", 0.9f, GladiatorAnimationEngine.EaseOutCubic, t =>
            {
                _flash.color = GladiatorColors.A(c, 0.5f * (1f - t));
            });

            // The clamp keeps any tier value outside 1-6 from indexing past the zone arrays.
            int zone = Mathf.Clamp((int)tier - 1, 0, Zones - 1);
            float x0 = zone * (BlockW + Gap);
            e.Tween(_shine, "shine", 0.6f, GladiatorAnimationEngine.EaseOutCubic, t =>
            {
                _shine.anchoredPosition = new Vector2(x0 + BlockW * t, -81f);
                _shineImg.color = new Color(1f, 1f, 1f, Mathf.Sin(t * Mathf.PI) * 0.9f);
            });

            e.PunchScale(_labels[zone].rectTransform, 1.5f, 0.35f);
            // Legendary shakes over twice as hard as the other tier-ups.
            e.ShakeRect(_body, tier == RewardTier.Legendary ? 14f : 6f, 0.3f);
        }
    }
}
