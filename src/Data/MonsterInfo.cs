/*
 * Describes a monster that can appear on the wheel, and holds the HUD palette. A monster's accent
 * colour is not stored. It is worked out from its Tier through GladiatorColors.Tier on each read.
 */
using UnityEngine;

namespace GladiatorArena.Data
{
    /// <summary>
    /// A monster eligible on the wheel. Match holds the enemy-name strings
    /// it matches; Tier mirrors the game's own difficulty groupings
    /// (1 = weakest, 3 = strongest).
    /// </summary>
    internal sealed class MonsterInfo
    {
        public string Id;
        public string Name;
        public int Tier;
        public string[] Match;
        public EnemySetup Setup;

        /// <summary>
        /// Read fresh on every access, so changing Tier changes the accent at once, with nothing
        /// cached to keep in sync.
        /// </summary>
        public Color Accent { get { return GladiatorColors.Tier(Tier); } }
    }

    /// <summary>HUD palette.</summary>
    internal static class GladiatorColors
    {
        public static readonly Color Panel = new Color32(14, 16, 20, 216);
        public static readonly Color PanelEdge = new Color32(58, 63, 72, 255);
        public static readonly Color Orange = new Color32(255, 122, 26, 255);
        public static readonly Color Cyan = new Color32(44, 230, 255, 255);
        public static readonly Color Blood = new Color32(224, 20, 30, 255);
        public static readonly Color Gold = new Color32(255, 200, 61, 255);
        public static readonly Color Green = new Color32(61, 255, 122, 255);
        public static readonly Color Text = new Color32(242, 237, 228, 255);
        public static readonly Color TextDim = new Color32(154, 150, 144, 255);
        // REPO material economy colors
        public static readonly Color CoinGreen = new Color32(51, 204, 51, 255);
        public static readonly Color CoinBlue = new Color32(51, 153, 255, 255);
        public static readonly Color CoinPurple = new Color32(179, 51, 255, 255);
        public static readonly Color CoinGold = new Color32(255, 204, 0, 255);
        public static readonly Color CoinRed = new Color32(255, 59, 31, 255);
        // Jackpot sheen
        public static readonly Color CoinPrism = new Color32(127, 247, 255, 255);

        /// <summary>
        /// Tier 3 or above gives Blood, exactly 2 gives Orange, and every other value gives Cyan,
        /// including 1, 0 and negatives. For example, Tier 5 gives Blood and Tier 0 gives Cyan.
        /// </summary>
        public static Color Tier(int tier)
        {
            if (tier >= 3) return Blood;
            return tier == 2 ? Orange : Cyan;
        }

        /// <summary>
        /// Returns a new Color with the same r, g and b and the given alpha; for example, A(Panel,
        /// 0.5f) is the panel tint at half opacity.
        /// </summary>
        public static Color A(Color c, float a) { return new Color(c.r, c.g, c.b, a); }
    }
}
