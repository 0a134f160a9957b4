using HarmonyLib;
using UnityEngine;

namespace GladiatorArena.Game
{
    /// <summary>
    /// Caps the completed-level count that SemiFunc.RunGetLevelsCompleted
    /// reports while a level is being generated, so Gladiator runs keep the
    /// level size of the configured band instead of growing every round.
    /// </summary>
    [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.RunGetLevelsCompleted))]
    internal static class LevelSizeCap
    {
        /// <summary>
        /// A cap of N reports at most N-1 completed levels, and only while a level is still
        /// generating. A cap of 0 or less, or Gladiator mode off, leaves the result untouched.
        /// Example: cap 3 turns 7 into 2.
        /// </summary>
        private static void Postfix(ref int __result)
        {
            int cap = GladiatorConfig.MaxLevelSizeLevel.Value;
            if (cap <= 0 || !GladiatorConfig.GladiatorModeEnabled.Value) return;
            LevelGenerator gen = LevelGenerator.Instance;
            if (gen == null || gen.Generated || !SemiFunc.RunIsLevel()) return;
            if (__result > cap - 1) __result = cap - 1;
        }
    }
}
