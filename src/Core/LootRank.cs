/*
 * Orders loot ranks from Common at 0 upward, each one step above the last.
 */
namespace BetterRiskRewardLoot.Core {
    internal enum LootRank { Common = 0, Uncommon, Rare, Legendary, Mythic }
}
