/*
 * Turns a count of enemy affixes into a multiplier for each loot rank. It applies that multiplier
 * either to an uncapped weight or to a percentage roll capped at 100. It also maps world-roll
 * message strings to ranks.
 */
using System;

namespace BetterRiskRewardLoot.Core
{
    /// Scales rarity chances by the eligible affixes on slain enemies.
    /// Downward scaling is capped at -50%; upward is uncapped.
    internal static class AffixCurve
    {
        static double Factor(LootRank rarity, long affixes)
        {
            // Negative counts act as zero. Example: Rare with 3 affixes gives 1 + 0.6 = 1.6, and
            // Common with 12 gives max(0.5, 0.4) = 0.5.
            long n = Math.Max(0, affixes);
            switch (rarity)
            {
                case LootRank.Common: case LootRank.Uncommon:
                    return Math.Max(0.5, 1d - 0.05d * n);
                case LootRank.Rare: return 1d + 0.20d * n;
                case LootRank.Legendary: return 1d + 0.40d * n;
                case LootRank.Mythic: return 1d + 0.60d * n;
                default: return 1d;
            }
        }

        internal static float Weight(LootRank rarity, float native, long affixes) =>
            Scale(rarity, native, affixes, float.MaxValue);

        // Keep World's clamp after scaling so the score cannot bypass it.
        internal static float Roll(LootRank rarity, float native, long affixes) =>
            Scale(rarity, native, affixes, 100f);

        static float Scale(LootRank rarity, float native, long affixes, float ceiling)
        {
            // NaN, zero, negative and infinite inputs pass through unchanged. A factor of exactly
            // 1 also returns the input untouched, so no ceiling is applied to it.
            if (!(native > 0f) || float.IsInfinity(native)) return native;
            double factor = Factor(rarity, affixes);
            return factor == 1d ? native : (float)Math.Min(ceiling, native * factor);
        }

        internal static bool TryWorldRank(string message, out LootRank rarity)
        {
            switch (message)
            {
                case "Global Common": rarity = LootRank.Common; return true;
                case "Global Uncommon": rarity = LootRank.Uncommon; return true;
                case "Global Rare": rarity = LootRank.Rare; return true;
                case "Global Legendary": rarity = LootRank.Legendary; return true;
                case "Global Mythic": rarity = LootRank.Mythic; return true;
                // Unknown messages report false, and the Common value is only a placeholder for
                // the out parameter.
                default: rarity = LootRank.Common; return false;
            }
        }
    }
}
