// Stand-in for the game's Assembly-CSharp: only what the plug-in and its host call. It plays a
// Roguelike battle and its level-up reward plainly, printing every rarity roll. The nine methods
// that the plug-in patches hold no exception handler (no try, using, lock, nor foreach over a List).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Burst2Flame
{
    /// Counts as the plug-in's LootRank counts.
    public enum Rarity { Common = 0, Uncommon, Rare, Legendary, Mythic }

    public enum CharacterType { Player, NonPlayer }

    public class NetworkingManager
    {
        public static NetworkingManager Instance;
        public NetworkManager NetworkManager;
        public int SessionGeneration;
        public bool IsServer;
    }

    public class NetworkManager
    {
        public Root Root;
    }

    public class Root
    {
        public bool PlayingRoguelike, BattleCurrentlyActive, FledBattle, LastBattleWasVictory;
        /// The running quest.
        public object ObservableQuestData;
    }

    public class Battle
    {
        public readonly List<Character> Slain = new List<Character>();
    }

    public class GameLogic
    {
        public static GameLogic instance;
        public Battle CurrentBattle;

        static Root Root => NetworkingManager.Instance.NetworkManager.Root;

        public void InitBattleAndStart()
        {
            CurrentBattle = new Battle();
            Root.BattleCurrentlyActive = true;
        }

        /// CurrentBattle stays until the next start.
        public void EndBattle(bool victory, bool fled)
        {
            Root.BattleCurrentlyActive = false;
            Root.LastBattleWasVictory = victory;
            Root.FledBattle = fled;
        }

        public IEnumerable<Character> RewardedKills() =>
            CurrentBattle == null ? Enumerable.Empty<Character>() : CurrentBattle.Slain;
    }

    public class EnemyMod
    {
        public Guid Guid;
    }

    public class Character
    {
        public string Name;
        public int TeamIndex, Level = 1;
        public bool IsSummon, Owned, IsRoguelikeCharacter;
        public CharacterType CharacterType;
        public List<EnemyMod> EnemyMods = new List<EnemyMod>();
        /// Set on a boss only.
        public CharacterInfo Info;
    }

    public class CharacterInfo
    {
        public bool IsBoss;
        public List<ItemLootChance> PersonalLoot = new List<ItemLootChance>();
    }

    public class ItemInfo
    {
        public string Name;
        public Rarity Rarity;
        /// One item of each rarity.
        public static readonly List<ItemInfo> World = Enum.GetValues<Rarity>()
            .Select(rarity => new ItemInfo { Name = rarity + " relic", Rarity = rarity }).ToList();
    }

    public class Item
    {
        public ItemInfo Info;
    }

    public class ItemLootChance
    {
        public ItemInfo ItemInfo;
        public float BaseChance, ChancePerLevel;
        public float ChanceAt(int level) => BaseChance + ChancePerLevel * level;
    }

    public class LootRestrictions { }

    public class ChanceByQuality
    {
        public Rarity rarity;
        public float weight;
        public override string ToString() => rarity.ToString();
    }

    public static class LootTable
    {
        static readonly List<ChanceByQuality> Qualities = new List<ChanceByQuality>
        {
            new ChanceByQuality { rarity = Rarity.Common, weight = 60 },
            new ChanceByQuality { rarity = Rarity.Uncommon, weight = 25 },
            new ChanceByQuality { rarity = Rarity.Rare, weight = 10 },
            new ChanceByQuality { rarity = Rarity.Legendary, weight = 4 },
            new ChanceByQuality { rarity = Rarity.Mythic, weight = 1 },
        };

        /// Picks a rarity by weight, then the pool's item of that rarity.
        public static ItemInfo GetGuaranteedWorldLoot(int level, LootRestrictions restrictions, System.Random random, List<ItemInfo> pool)
        {
            var quality = Game.RandomBasedOnWeight(Qualities, chance => chance.weight, random);
            return pool.Find(item => item.Rarity == quality.rarity);
        }
    }

    public static class Game
    {
        /// The game's one generator; a fixed seed makes runs comparable.
        public static System.Random Random = new System.Random();

        /// Picks an item with a chance in proportion to its weight, and prints the weights.
        public static T RandomBasedOnWeight<T>(List<T> items, Func<T, float> getWeight, System.Random rand)
        {
            var weights = items.Select(getWeight).ToArray();
            Console.WriteLine("  weights: " + string.Join(", ", items.Select((item, i) => item + " " + weights[i])));
            double pick = rand.NextDouble() * weights.Sum();
            for (int i = 0; i < items.Count - 1; i++)
                if ((pick -= weights[i]) < 0) return items[i];
            return items[items.Count - 1];
        }
    }

    public static class PercentageRoller
    {
        /// Prints the message, the percentage and whether it hit.
        public static bool GetRollResult(float percentage, string message)
        {
            bool hit = Game.Random.NextDouble() * 100 < percentage;
            Console.WriteLine($"  roll {message}: {percentage}% {(hit ? "hit" : "miss")}");
            return hit;
        }

        /// Rolls with the given generator through the overload above.
        public static bool GetRollResult(System.Random random, float percentage, string message)
        {
            var shared = Game.Random;
            Game.Random = random;
            bool hit = GetRollResult(percentage, message);
            Game.Random = shared;
            return hit;
        }
    }

    public class CharacterLevelUpInfo
    {
        public Character Character;
        public bool IsReroll;
        public int Level;
        public List<Item> ItemChoices;
    }

    public class RoguelikeManager
    {
        public static RoguelikeManager Instance = new RoguelikeManager();
        public List<CharacterLevelUpInfo> CharactersWaitingForLevelUp = new List<CharacterLevelUpInfo>();

        public void AddToSkillSelectionQueue(Character character, bool isReroll, int forcedTier, int level, bool immediateShow)
        {
            var entry = new CharacterLevelUpInfo { Character = character, IsReroll = isReroll, Level = level };
            CharactersWaitingForLevelUp.Add(entry);
            if (immediateShow) OpenSkillSelectWindow(entry, false);
        }

        /// The boss is one slain in the last battle, or null.
        public void OpenSkillSelectWindow(CharacterLevelUpInfo characterLevelUpInfo, bool fromQueue)
        {
            var boss = GameLogic.instance.RewardedKills().Select(kill => kill.Info).FirstOrDefault(info => info != null && info.IsBoss);
            Console.WriteLine($" {characterLevelUpInfo.Character.Name}, level {characterLevelUpInfo.Level}:");
            characterLevelUpInfo.ItemChoices = PopulateItemChoices(characterLevelUpInfo.Level, characterLevelUpInfo.Character, boss);
        }

        public List<Item> PopulateItemChoices(int level, Character character, CharacterInfo boss) =>
            GetItemChoices(level, character, boss);

        static readonly (string Message, float Chance, Rarity Rarity)[] WorldRolls =
        {
            ("Global Mythic", 1, Rarity.Mythic), ("Global Legendary", 4, Rarity.Legendary),
            ("Global Rare", 15, Rarity.Rare), ("Global Uncommon", 30, Rarity.Uncommon),
            ("Global Common", 50, Rarity.Common),
        };

        /// Three world items, each from the first world roll that hits, else from the guaranteed
        /// loot; then each of the boss's personal items that its own roll hits.
        public List<Item> GetItemChoices(int level, Character character, CharacterInfo boss)
        {
            var choices = new List<Item>();
            for (int i = 0; i < 3; i++)
            {
                var roll = Array.Find(WorldRolls, world => PercentageRoller.GetRollResult(world.Chance, world.Message));
                var info = roll.Message != null ? ItemInfo.World[(int)roll.Rarity]
                    : LootTable.GetGuaranteedWorldLoot(level, new LootRestrictions(), Game.Random, ItemInfo.World);
                choices.Add(new Item { Info = info });
            }
            foreach (var lootChance in boss?.PersonalLoot ?? new List<ItemLootChance>())
                if (PercentageRoller.GetRollResult(Game.Random, lootChance.ChanceAt(level), "Boss " + lootChance.ItemInfo.Name))
                    choices.Add(new Item { Info = lootChance.ItemInfo });
            return choices;
        }
    }

    public class PostBattleManager
    {
        /// Queues each character to level, then opens the window of each waiting entry, one per step.
        public IEnumerator ExecutePostBattleMenuSequence(bool victory, float experience, float gold, List<Item> loot, List<Character> roguelikeCharactersToLevel, bool fled, float delay)
        {
            var manager = RoguelikeManager.Instance;
            for (int i = 0; roguelikeCharactersToLevel != null && i < roguelikeCharactersToLevel.Count; i++)
            {
                var character = roguelikeCharactersToLevel[i];
                manager.AddToSkillSelectionQueue(character, false, -1, ++character.Level, false);
                yield return null;
            }
            for (int i = 0; i < manager.CharactersWaitingForLevelUp.Count; i++)
            {
                manager.OpenSkillSelectWindow(manager.CharactersWaitingForLevelUp[i], true);
                yield return null;
            }
        }
    }
}
