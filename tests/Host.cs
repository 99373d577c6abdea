using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BetterRiskRewardLoot;
using Burst2Flame;
using HarmonyLib;

// The jobs share the static game and plug-in state.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// The plug-in loaded once per process, as the example loads it, and battles played as it plays them.
static class Host
{
    internal static readonly Plugin Plugin;
    internal static readonly string LoadOutput;
    /// The world roll of Rare, at its native chance and scaled by the 4 affixes of Kills.
    internal const string Native = "roll Global Rare: 15%", Scaled = "roll Global Rare: 27%";
    /// Reroll, forced tier and immediate show, put into the native sequence's queue calls.
    internal static (bool Reroll, int Tier, bool Immediate)? Variation;

    static Host()
    {
        Plugin plugin = null;
        LoadOutput = Capture(() => plugin = Program.Load());
        Plugin = plugin;
        new Harmony("tests").Patch(AccessTools.Method(typeof(RoguelikeManager), "AddToSkillSelectionQueue"),
            new HarmonyMethod(typeof(Host), nameof(Vary)) { priority = Priority.First });
    }

    static void Vary(ref bool isReroll, ref int forcedTier, ref bool immediateShow)
    {
        if (Variation is { } variation) (isReroll, forcedTier, immediateShow) = variation;
    }

    internal static string Capture(Action action)
    {
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    internal static void Set(string key, bool value) => Plugin.Config.Bind("General", key, false, "").Value = value;

    /// 4 affixes: an enemy with 2 listed twice, one with 2 distinct among 3, a summon and a team-0
    /// character that don't count, and a boss with none.
    internal static List<Character> Kills()
    {
        var twice = Program.Enemy(2);
        var repeated = Program.Enemy(1);
        repeated.EnemyMods.Add(new EnemyMod { Guid = Guid.NewGuid() });
        repeated.EnemyMods.Add(repeated.EnemyMods[0]);
        var summon = Program.Enemy(3);
        summon.IsSummon = true;
        var ally = Program.Enemy(3);
        ally.TeamIndex = 0;
        return new List<Character> { twice, twice, repeated, summon, ally, Program.Boss() };
    }

    internal static string Battle(bool victory = true, bool fled = false) => Capture(() =>
    {
        Burst2Flame.Game.Random = new Random(7);
        Program.Play(Kills(), Program.StartRun(server: true), victory, fled);
    });

    /// A won battle, started here or, unseen, by another player's game; its sequence not yet run.
    internal static (List<Character> Heroes, IEnumerator Sequence) Won(bool server = true, bool seen = true)
    {
        var heroes = Program.StartRun(server);
        if (seen) GameLogic.instance.InitBattleAndStart();
        else GameLogic.instance.CurrentBattle = new Battle();
        GameLogic.instance.CurrentBattle.Slain.AddRange(Kills());
        GameLogic.instance.EndBattle(true, false);
        return (heroes, new PostBattleManager().ExecutePostBattleMenuSequence(true, 0, 0, null, heroes, false, 0));
    }

    internal static void Run(IEnumerator sequence) { while (sequence.MoveNext()) { } }
}
