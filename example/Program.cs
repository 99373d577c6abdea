// The host's part and no more: loads the plug-in as the mod loader and the engine do, then plays
// one won solo Roguelike battle on the game stand-in and prints each hero's item choices.
// dotnet run --project example -- [numbers…] [boss] [Enabled=false] [Verbose=true]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BetterRiskRewardLoot;
using Burst2Flame;

public static class Program
{
    public static void Main(string[] args)
    {
        var plugin = Load();
        // As a configuration manager does: the same section and key reach the plug-in's entry.
        foreach (var setting in args.Where(arg => arg.Contains('=')).Select(arg => arg.Split('=')))
            plugin.Config.Bind("General", setting[0], false, "").Value = bool.Parse(setting[1]);
        Game.Random = new System.Random(7);
        var heroes = StartRun(server: true);
        var kills = args.Where(arg => arg.All(char.IsDigit)).Select(arg => Enemy(int.Parse(arg))).ToList();
        if (args.Contains("boss")) kills.Add(Boss());
        Play(kills, heroes, victory: true);
        foreach (var entry in RoguelikeManager.Instance.CharactersWaitingForLevelUp)
            Console.WriteLine($"{entry.Character.Name}: " + string.Join(", ", entry.ItemChoices.Select(item => $"{item.Info.Name} ({item.Info.Rarity})")));
    }

    public static Plugin Load()
    {
        var plugin = new Plugin();
        typeof(Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
        return plugin;
    }

    /// A Roguelike run with two owned heroes; the server is this machine or another player's.
    public static List<Character> StartRun(bool server)
    {
        var root = new Root { PlayingRoguelike = true, ObservableQuestData = new object() };
        NetworkingManager.Instance = new NetworkingManager { NetworkManager = new NetworkManager { Root = root }, SessionGeneration = 1, IsServer = server };
        GameLogic.instance = new GameLogic();
        RoguelikeManager.Instance = new RoguelikeManager();
        return new List<Character> { Hero("Ayla"), Hero("Bram") };
    }

    static Character Hero(string name) =>
        new Character { Name = name, CharacterType = CharacterType.Player, Owned = true, IsRoguelikeCharacter = true };

    /// An enemy of team 1 with that many distinct affixes.
    public static Character Enemy(int affixes) => new Character
    {
        Name = "enemy", TeamIndex = 1, CharacterType = CharacterType.NonPlayer,
        EnemyMods = Enumerable.Range(0, affixes).Select(_ => new EnemyMod { Guid = Guid.NewGuid() }).ToList(),
    };

    /// A boss with no affixes of its own and a personal loot table.
    public static Character Boss()
    {
        var boss = Enemy(0);
        boss.Info = new CharacterInfo { IsBoss = true, PersonalLoot =
        {
            new ItemLootChance { ItemInfo = new ItemInfo { Name = "Crown", Rarity = Rarity.Legendary }, BaseChance = 5, ChancePerLevel = 1 },
            new ItemLootChance { ItemInfo = new ItemInfo { Name = "Cloak", Rarity = Rarity.Rare }, BaseChance = 20 },
        } };
        return boss;
    }

    /// Starts a battle, slays the kills, ends it, and runs the post-battle sequence to its end as the
    /// engine runs a coroutine.
    public static void Play(List<Character> kills, List<Character> heroes, bool victory, bool fled = false)
    {
        GameLogic.instance.InitBattleAndStart();
        GameLogic.instance.CurrentBattle.Slain.AddRange(kills);
        GameLogic.instance.EndBattle(victory, fled);
        var sequence = new PostBattleManager().ExecutePostBattleMenuSequence(victory, 0, 0, new List<Item>(), heroes, fled, 0);
        while (sequence.MoveNext()) { }
    }
}
