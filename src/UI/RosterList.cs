/*
 * Builds a roster of rolled pools that starts as placeholder rows and reveals each row's monster,
 * then its count, as the round clock passes precomputed times. Build fixes each row's two reveal
 * times from its pool's phase start plus the spin length. Tick must then be called repeatedly with
 * the elapsed time on that same clock. Only the first eight pools get rows; any further pools
 * appear only in a "+N more" line and are never revealed.
 */
using System.Collections.Generic;
using GladiatorArena.Data;
using GladiatorArena.Game;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GladiatorArena.UI
{
    /// <summary>Left panel: everyone that was rolled, each with the badge that SPUN up and the big backing
    /// count that ticked in.</summary>
    internal sealed class RosterList
    {
        public const float Width = 270f;
        public const float RowH = 46f;
        /// <summary>
        /// Caps the rows; with eight rows at 46 apart, the overflow line lands at -26 - 8 * 46 =
        /// -394.
        /// </summary>
        private const int MaxRows = 8;

        public RectTransform Root;

        readonly List<Row> _rows = new();

        /// <summary>
        /// Per-row reveal schedule and state; Tick reads and updates it.
        /// </summary>
        sealed class Row
        {
            public Pool Pool;
            public float MonsterAt, CountAt;
            /// <summary>
            /// One-shot flags, so each reveal fires once even though Tick keeps seeing times past
            /// the threshold.
            /// </summary>
            public bool MonsterShown, CountShown;
            public RectTransform Badge;
            public TextMeshProUGUI Name, Count;
        }

        public static RosterList Build(Transform parent, RoundSetup s)
        {
            var l = new RosterList();

            // Not a panel - just a heading and bare rows floating on the backdrop.
            l.Root = UiKit.MakeRect("Roster", parent);

            var head = UiKit.MakeText(l.Root, "Head", "ARENA ROSTER", 12f, GladiatorColors.TextDim, TextAlignmentOptions.Left, FontStyles.Bold);
            UiKit.Place(head.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, new Vector2(Width, 18f));
            head.characterSpacing = 5f;

            // Cap the rows: only the first few fit on screen. The overflow row says how many more were drawn.
            int shown = Mathf.Min(s.Pools.Length, MaxRows);
            for (int i = 0; i < shown; i++)
            {
                var p = s.Pools[i];
                // The monster shows once its phase's spin ends, and the count 0.9s later; for
                // example, a phase start of 2 with a spin of 3 gives 5 and 5.9.
                var row = new Row { Pool = p, MonsterAt = s.PhaseStart(p.Phase) + s.Spin, CountAt = s.PhaseStart(p.Phase) + s.Spin + 0.9f };
                // The first row sits 26 below the top, clearing the 18-high heading, and each row
                // is 46 further down; rows are 38 tall, which leaves an 8-unit gap. Row 2 sits at
                // -118.
                float y = -26f - i * RowH;

                var rowRoot = UiKit.MakeRect("Row" + i, l.Root);
                UiKit.Place(rowRoot, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, y), new Vector2(Width, 38f));

                row.Badge = UiKit.MakeRect("Badge", rowRoot);
                UiKit.Place(row.Badge, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, new Vector2(38f, 38f));
                UiKit.Stretch(UiKit.MakeImage(row.Badge, "Ring", UiKit.Ring, GladiatorColors.A(GladiatorColors.TextDim, 0.7f)).rectTransform);
                UiKit.Stretch(UiKit.MakeText(row.Badge, "Q", "?", 18f, GladiatorColors.TextDim, TextAlignmentOptions.Center, FontStyles.Bold).rectTransform);

                row.Name = UiKit.MakeText(rowRoot, "Name", "NOT ROLLED", 17f, GladiatorColors.TextDim, TextAlignmentOptions.Left, FontStyles.Bold);
                UiKit.Place(row.Name.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(48f, 0f), new Vector2(160f, 22f));
                row.Name.enableAutoSizing = true;
                row.Name.fontSizeMin = 10f;
                row.Name.fontSizeMax = 17f;

                // The local player's own pool gets " (YOU)" and gold owner text.
                bool mineP = p.Owner == NetTime.LocalActor;
                // A null owner name becomes empty, and the 1-based phase number is added only when
                // there is more than one pick.
                string owner = (p.OwnerName ?? "").ToUpperInvariant() + (mineP ? " (YOU)" : "")
                               + (s.Picks > 1 ? $"  #{p.Phase + 1}" : "");
                var who = UiKit.MakeText(rowRoot, "Owner", owner, 11f, mineP ? GladiatorColors.Gold : GladiatorColors.TextDim, TextAlignmentOptions.Left, FontStyles.Normal);
                UiKit.Place(who.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(48f, 2f), new Vector2(160f, 14f));

                row.Count = UiKit.MakeText(rowRoot, "Count", "?", 22f, GladiatorColors.TextDim, TextAlignmentOptions.Right, FontStyles.Bold);
                UiKit.Place(row.Count.rectTransform, new Vector2(1f, 0.5f), new Vector2(1f, 0.5f), Vector2.zero, new Vector2(54f, 30f));

                l._rows.Add(row);
            }

            if (s.Pools.Length > MaxRows)
            {
                var more = UiKit.MakeText(l.Root, "More", $"+{s.Pools.Length - MaxRows} more", 12f, GladiatorColors.TextDim, TextAlignmentOptions.Left, FontStyles.Normal);
                UiKit.Place(more.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(48f, -26f - MaxRows * RowH), new Vector2(200f, 20f));
            }

            return l;
        }

        /// <summary>
        /// When the animation engine is absent, the punch and flash effects are skipped, but the
        /// text and colours still update.
        /// </summary>
        public void Tick(float t)
        {
            var e = GladiatorAnimationEngine.Instance;

            foreach (var r in _rows)
            {
                if (!r.MonsterShown && t >= r.MonsterAt)
                {
                    r.MonsterShown = true;

                    var p = r.Pool;
                    // Mystery pools look up the "!mystery" portrait, take their accent from
                    // SpecialColor and show "???" instead of the monster name.
                    string id = p.Mystery ? "!mystery" : p.MonsterId;
                    var info = MonsterDatabase.ById(id);
                    var accent = p.Mystery ? MonsterDatabase.SpecialColor(id) : info.Accent;

                    // Removes the placeholder ring and "?" before the portrait is built into the
                    // same badge.
                    for (int i = r.Badge.childCount - 1; i >= 0; i--)
                        Object.Destroy(r.Badge.GetChild(i).gameObject);

                    WheelWidget.BuildPortrait(r.Badge, id, 38f);
                    var label = r.Name;
                    label.text = (p.Mystery ? "???" : info.Name ?? "?").ToUpperInvariant()
                             + (p.Elite ? " <color=#FF7A1A>ELITE</color>" : "");
                    label.color = GladiatorColors.Text;

                    e?.PunchScale(r.Badge, 1.3f, 0.3f);
                    e?.FlashColor(r.Name, Color.white, GladiatorColors.Text, 0.5f);
                    // The count is tinted with the monster's accent while it still reads "?"; it
                    // turns orange when the number appears.
                    r.Count.color = accent;
                }

                // This check is separate from the monster reveal, so one Tick that passes both
                // times reveals the monster and then the count in the same call.
                if (!r.CountShown && t >= r.CountAt)
                {
                    r.CountShown = true;
                    r.Count.text = r.Pool.Total.ToString();
                    r.Count.color = GladiatorColors.Orange;
                    e?.PunchScale(r.Count.rectTransform, 1.4f, 0.3f);
                }
            }
        }
    }
}
