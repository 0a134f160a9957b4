/*
 * Grants cosmetic tokens after a round. On the host, HostRoll turns the reward tier earned by the
 * kills into a wheel size and a token count, marks that many random fields, and picks a target
 * field. Apply shows that wheel locally, and SendCosmetic sends the same numbers to the other
 * players. A hit hands GrantToken to the UI as a callback, or runs it at once without a UI. The
 * MVP path is a separate coin flip, and only the named actor's client keeps its token.
 */
namespace GladiatorArena.Game;

using System.Collections.Generic;
using System.Reflection;
using GladiatorArena.Data;
using GladiatorArena.UI;
using HarmonyLib;
using UnityEngine;

/// <summary>Cosmetic rolls: the host rolls fields + a hit for a round taker or the MVP, and every client builds the
/// wheel from the locked numbers.</summary>
internal static class GladiatorCosmeticManager
{
    /// <summary>
    /// Used only when the token cannot be added through CosmeticTokenAdd.
    /// </summary>
    private static readonly AccessTools.FieldRef<MetaManager, List<int>> TokensRef =
        AccessTools.FieldRefAccess<MetaManager, List<int>>("cosmeticTokens");
    /// <summary>
    /// Looked up by name, so it may be null, and GrantToken checks for that.
    /// </summary>
    private static readonly MethodInfo TokenAdd = AccessTools.Method(typeof(MetaManager), "CosmeticTokenAdd");

    /// <summary>
    /// Extreme and any tier whose enum value is above it give 3, High gives 2, Medium gives 1 and
    /// anything else gives 0.
    /// </summary>
    public static int RarityFor(RewardTier t) => t switch
    {
        >= RewardTier.Extreme => 3, RewardTier.High => 2, _ => t == RewardTier.Medium ? 1 : 0,
    };

    public static int TokensFor(RewardTier t) => t == RewardTier.Legendary ? 2 : 1;

    public static string RarityName(RewardTier t) => t switch
    {
        >= RewardTier.Extreme => "Ultra Rare", RewardTier.High => "Rare", _ => t == RewardTier.Medium ? "Uncommon" : "Common",
    };

    public static void HostRoll(RoundSetup s)
    {
        if (s == null || !GladiatorConfig.CosmeticDropEnabled.Value || !SemiFunc.IsMasterClientOrSingleplayer())
            return;
        RewardTier tier = s.Reward.TierFor(s.Kills);
        if (tier == RewardTier.None) return;

        int fields, tokens;
        // Legendary fills all three fields, so it always hits. Insane marks 2 of 3 fields and
        // Extreme 2 of 4.
        if (tier == RewardTier.Legendary) { fields = 3; tokens = 3; }
        else if (tier == RewardTier.Insane) { fields = 3; tokens = 2; }
        else if (tier == RewardTier.Extreme) { fields = 4; tokens = 2; }
        else if (GladiatorConfig.CosmeticRandomOdds.Value)
        {
            // A roll of 0 to 4 gives 1 of 4, 5 to 7 gives 1 of 3, and 8 or 9 gives 2 of 4. High is
            // raised to at least 5, so it never gets the 1-in-4 wheel.
            int roll = Random.Range(0, 10);
            if (tier == RewardTier.High) roll = Mathf.Max(roll, 5);
            if (roll < 5) { fields = 4; tokens = 1; }
            else if (roll < 8) { fields = 3; tokens = 1; }
            else { fields = 4; tokens = 2; }
        }
        else
        {
            // One token on 2 to 6 fields, so the chance is one in the clamped config value.
            fields = Mathf.Clamp(GladiatorConfig.CosmeticDropChanceOneIn.Value, 2, 6);
            tokens = 1;
        }

        // This loop ends because no branch above sets more tokens than fields.
        int mask = 0;
        while (CountBits(mask) < tokens) mask |= 1 << Random.Range(0, fields);
        int target = Random.Range(0, fields);
        bool hit = (mask & (1 << target)) != 0;
        Plugin.Log.LogInfo($"Gladiator Arena: cosmetic roll {Odds(fields, tokens)} -> {(hit ? $"drop, {RarityName(tier)} token" : "no drop")}");

        Apply(s.RoundId, tier, fields, mask, target);
        GladiatorNetworkSync.SendCosmetic(s.RoundId, tier, fields, mask, target);
    }

    private static int CountBits(int m) { int n = 0; for (; m != 0; m >>= 1) n += m & 1; return n; }

    /// <summary>"a in b" with the fraction reduced.</summary>
    public static string Odds(int fields, int tokens)
    {
        int b = tokens, a = fields;
        while (b != 0) (a, b) = (b, a % b);
        // Euclid leaves the greatest common divisor in a. With 4 fields and 2 tokens, a becomes 2,
        // giving "1 in 2".
        return $"{tokens / a} in {fields / a}";
    }

    public static void Apply(int roundId, RewardTier tier, int fields, int mask, int target)
    {
        // Clamping keeps target inside the wheel, so mask bits past fields are never read.
        fields = Mathf.Clamp(fields, 2, 6);
        target = Mathf.Clamp(target, 0, fields - 1);
        bool hit = (mask & (1 << target)) != 0;
        GladiatorUIManager ui = GladiatorUIManager.Instance;
        // A hit grants TokensFor(tier) tokens. A miss passes null, so nothing is granted.
        System.Action grant = hit ? (() => { for (int i = 0; i < TokensFor(tier); i++) GrantToken(tier); }) : (System.Action)null;
        if (ui != null)
            ui.ShowCosmeticRoll(tier, fields, mask, target, grant);
        else
            grant?.Invoke();                                            // no UI, the token just lands
    }

    public static void HostMvpRoll(int actor, string name, RewardTier tier)
    {
        if (!GladiatorConfig.CosmeticDropEnabled.Value || !GladiatorConfig.MvpBonusRoll.Value || tier == RewardTier.None)
            return;
        // Random.value lies in 0 to 1, so the bonus lands about half the time.
        if (Random.value >= 0.5f)
        {
            ArenaTwists.Announce($"MVP {name}: bonus roll missed", GladiatorColors.TextDim);
            return;
        }
        ArenaTwists.Announce($"MVP {name}: +1 {RarityName(tier)} token", TierCoin.ColorFor(tier));
        // The host runs the receive path too, which grants only when actor is the local player.
        ReceiveMvpToken(actor, tier);
        GladiatorNetworkSync.SendMvp(actor, tier);
    }

    public static void ReceiveMvpToken(int actor, RewardTier tier)
    {
        if (actor == NetTime.LocalActor) GrantToken(tier);
    }

    private static void GrantToken(RewardTier tier)
    {
        try
        {
            MetaManager m = MetaManager.instance;
            if (m == null) return;
            int idx = RarityFor(tier);
            // idx is converted to the enum type of CosmeticTokenAdd's first parameter before the
            // call.
            if (CosmeticTokenUI.instance != null && TokenAdd != null)
                TokenAdd.Invoke(m, new object[] { System.Enum.ToObject(TokenAdd.GetParameters()[0].ParameterType, idx) });
            else
            {
                TokensRef(m)?.Add(idx);                                  // no UI to call, so put the token in directly
                m.Save();
            }
        }
        catch (System.Exception e) { Plugin.Log.LogError($"Gladiator Arena: adding the cosmetic token failed: {e.Message}"); }
    }
}
