/*
 * Turns a round's kill count into a reward tier and a payout per player, in thousands. FromConfig
 * builds a table from settings, forcing the thresholds to increase. ToArray and FromArray carry
 * the table inside the round setup, and TierFor and NextTierAt walk the Tops thresholds in order.
 */
using UnityEngine;

namespace GladiatorArena.Game
{
    /// <summary>
    /// The order is the contract: TierFor maps Tops index i to tier i + 1, RarityFor compares with
    /// Extreme, TierCoin shows (int)t - 1 discs, and the wire sends (int)tier.
    /// </summary>
    internal enum RewardTier { None, Low, Medium, High, Extreme, Insane, Legendary }

    /// <summary>One round's paid reward, as PayReward settles it and the reward event carries it.</summary>
    internal sealed class RewardPayout
    {
        public RewardTier Tier;
        /// <summary>
        /// PerPlayerK and TotalK are in thousands, the unit Money formats.
        /// </summary>
        public int PerPlayerK;
        public int Players;
        public int TotalK;
        public int Kills;
        public bool AtVictory;
    }

    internal sealed class RewardRules
    {
        /// <summary>
        /// Each MaxKills is the inclusive top of its tier. With the defaults: 1-5 Low, 6-15 Medium,
        /// 16-29 High, 30-49 Extreme, 50-79 Insane, and 80 or more Legendary.
        /// </summary>
        public int LowMaxKills = 5;
        public int MediumMaxKills = 15;
        public int HighMaxKills = 29;
        public int ExtremeMaxKills = 49;
        public int InsaneMaxKills = 79;
        public int LowK = 50;
        public int MediumK = 100;
        public int HighK = 200;
        public int ExtremeK = 350;
        public int InsaneK = 600;
        public int LegendaryK = 1000;

        public static RewardRules FromConfig()
        {
            // Each threshold is raised to at least one above the one before, so tiers never
            // overlap or vanish. A configured Low of 5 and Medium of 3 gives a Medium of 6.
            int low = Mathf.Max(1, GladiatorConfig.RewardLowMaxKills.Value);
            int med = Mathf.Max(low + 1, GladiatorConfig.RewardMediumMaxKills.Value);
            int high = Mathf.Max(med + 1, GladiatorConfig.RewardHighMaxKills.Value);
            int extreme = Mathf.Max(high + 1, GladiatorConfig.RewardExtremeMaxKills.Value);
            int insane = Mathf.Max(extreme + 1, GladiatorConfig.RewardInsaneMaxKills.Value);
            return new RewardRules
            {
                LowMaxKills = low, MediumMaxKills = med, HighMaxKills = high,
                ExtremeMaxKills = extreme, InsaneMaxKills = insane,
                LowK = Mathf.Max(0, GladiatorConfig.RewardLowPerPlayer.Value),
                MediumK = Mathf.Max(0, GladiatorConfig.RewardMediumPerPlayer.Value),
                HighK = Mathf.Max(0, GladiatorConfig.RewardHighPerPlayer.Value),
                ExtremeK = Mathf.Max(0, GladiatorConfig.RewardExtremePerPlayer.Value),
                InsaneK = Mathf.Max(0, GladiatorConfig.RewardInsanePerPlayer.Value),
                LegendaryK = Mathf.Max(0, GladiatorConfig.RewardLegendaryPerPlayer.Value)
            };
        }

        public int[] ToArray()
        {
            // The index order is not the field order, and FromArray reads these exact indexes, so
            // both methods must change together.
            return new[] { LowMaxKills, MediumMaxKills, LowK, MediumK, HighK,
                           HighMaxKills, ExtremeK, ExtremeMaxKills, InsaneMaxKills,
                           InsaneK, LegendaryK };
        }

        public static RewardRules FromArray(int[] a)
        {
            // Under 5 elements, the defaults are used. 5 or 6 elements fill only the first five
            // fields, 7 to 10 also set HighMaxKills and ExtremeK, and 11 or more set all. Values
            // are taken as given, without the FromConfig clamps.
            if (a == null || a.Length < 5) return new RewardRules();
            var r = new RewardRules { LowMaxKills = a[0], MediumMaxKills = a[1], LowK = a[2], MediumK = a[3], HighK = a[4] };
            if (a.Length >= 7) { r.HighMaxKills = a[5]; r.ExtremeK = a[6]; }
            if (a.Length >= 11)
            {
                r.ExtremeMaxKills = a[7]; r.InsaneMaxKills = a[8];
                r.InsaneK = a[9]; r.LegendaryK = a[10];
            }
            return r;
        }

        /// <summary>
        /// Builds a new array on each read, in tier order.
        /// </summary>
        public int[] Tops { get { return new[] { LowMaxKills, MediumMaxKills, HighMaxKills, ExtremeMaxKills, InsaneMaxKills }; } }

        public RewardTier TierFor(int kills)
        {
            // With the defaults, 20 kills passes 5 and 15 and stops at 29 (i = 2), which gives
            // High. Zero or fewer kills gives None.
            if (kills <= 0) return RewardTier.None;
            int[] t = Tops;
            for (int i = 0; i < t.Length; i++)
                if (kills <= t[i]) return (RewardTier)(i + 1);
            return RewardTier.Legendary;
        }

        public int PerPlayerK(RewardTier t)
        {
            // None and any value outside the listed tiers pay 0.
            switch (t)
            {
                case RewardTier.Low: return LowK;
                case RewardTier.Medium: return MediumK;
                case RewardTier.High: return HighK;
                case RewardTier.Extreme: return ExtremeK;
                case RewardTier.Insane: return InsaneK;
                case RewardTier.Legendary: return LegendaryK;
                default: return 0;
            }
        }

        /// <summary>Kill count at which next tier starts.</summary>
        public int NextTierAt(int kills)
        {
            // With the defaults, 0 kills gives 1, 20 kills gives 30, and 80 or more gives 0.
            if (kills <= 0) return 1;
            foreach (int t in Tops)
                if (kills <= t) return t + 1;
            return 0; // already Legendary
        }

        public static string Name(RewardTier t)
        {
            switch (t)
            {
                case RewardTier.Legendary: return "Jackpot";
                case RewardTier.None: return "None";
                default: return t.ToString();
            }
        }
        /// <summary>
        /// Below 1000 it prints "$350K"; from 1000 up it divides into millions with at most one
        /// decimal, so 1500 gives "$1.5M" and 1000 gives "$1M".
        /// </summary>
        public static string Money(int k) { return k < 1000 ? "$" + k + "K" : "$" + (k / 1000f).ToString("0.#") + "M"; }
    }
}
