/*
 * Unit tests for the core logic: the curve that scales loot chances by affix count, the per-enemy
 * affix counter, the flow that turns a won battle into a victory bound to one hero and entry, and
 * the per-thread scope stack. The last test drives whole reward sequences and checks that anything
 * short of a clean victory leaves the reward native.
 */
using System;
using System.Collections;
using System.Threading;
using BetterRiskRewardLoot.Core;
using Burst2Flame;
using Xunit;

public class Rules
{
    [Fact]
    public void AffixCurveRules()
    {
        // Each result is the base chance times the rank factor at 4 affixes: 50 x 0.8 = 40, 30 x
        // 0.8 = 24, 15 x 1.8 = 27, 4 x 2.6 = 10.4, and 1 x 3.4 = 3.4.
        Assert.Equal(40f, AffixCurve.Roll(LootRank.Common, 50, 4), 3);
        Assert.Equal(24f, AffixCurve.Roll(LootRank.Uncommon, 30, 4), 3);
        Assert.Equal(27f, AffixCurve.Roll(LootRank.Rare, 15, 4), 3);
        Assert.Equal(10.4f, AffixCurve.Roll(LootRank.Legendary, 4, 4), 3);
        Assert.Equal(3.4f, AffixCurve.Roll(LootRank.Mythic, 1, 4), 3);
        // At 30 affixes a Common chance of 50 drops to 25, and a negative count leaves a Rare
        // chance of 15 unchanged.
        Assert.Equal(25f, AffixCurve.Roll(LootRank.Common, 50, 30));
        Assert.Equal(15f, AffixCurve.Roll(LootRank.Rare, 15, -3));
        // Roll caps the result at 100, while Weight keeps the uncapped 60 x 1.8 = 108.
        Assert.Equal(100f, AffixCurve.Roll(LootRank.Rare, 60, 4));
        Assert.Equal(108f, AffixCurve.Weight(LootRank.Rare, 60, 4), 3);
        // Zero, negative, NaN and infinite chances pass through unchanged.
        foreach (var chance in new[] { 0f, -5f, float.NaN, float.PositiveInfinity })
            Assert.Equal(chance, AffixCurve.Roll(LootRank.Mythic, chance, 4));
        Assert.True(AffixCurve.TryWorldRank("Global Legendary", out var rank));
        Assert.Equal(LootRank.Legendary, rank);
        // Matching is exact, so a different case, a trailing space, a non-Global message and null
        // all fail.
        foreach (var message in new[] { "global legendary", "Global Legendary ", "Boss Crown", null })
            Assert.False(AffixCurve.TryWorldRank(message, out _));
    }

    [Fact]
    public void AffixCounterRules()
    {
        var counter = new AffixCounter();
        object enemy = new object();
        var affix = Guid.NewGuid();
        // The total ends at 2 because the repeated affix counts once and Guid.Empty is skipped.
        // The second Add for the same enemy, the null enemy and the null list add nothing.
        counter.Add(enemy, new[] { affix, affix, Guid.Empty, Guid.NewGuid() });
        counter.Add(enemy, new[] { Guid.NewGuid() });
        counter.Add(null, new[] { Guid.NewGuid() });
        counter.Add(new object(), null);
        Assert.Equal(2, counter.Total);
    }

    [Fact]
    public void RewardFlowAndBattleIdentity()
    {
        var flow = new RewardFlow();
        object root = new object(), quest = new object(), first = new object(), second = new object();
        object hero = new object(), other = new object(), entry = new object();
        var identity = new BattleIdentity(root, quest, 1);
        // A default identity is ignored, so nothing is awaited for it.
        flow.Begin(default, first);
        Assert.False(flow.IsAwaiting(default, first));
        flow.Begin(identity, first);
        // Beginning twice for the same identity and battle is harmless.
        flow.Begin(identity, first);
        Assert.True(flow.IsAwaiting(identity, first));
        // A lost Finish yields no victory and ends the wait, so the winning Finish that follows
        // also returns null.
        Assert.Null(flow.Finish(identity, first, false, 4, new[] { hero }));
        Assert.Null(flow.Finish(identity, first, true, 4, new[] { hero }));
        // Zero affixes, a null recipient list, or a list holding only null each produce no
        // victory.
        foreach (var (affixes, recipients) in new[] { (0L, new[] { hero }), (4L, null), (4L, new object[] { null }) })
        {
            flow.Begin(identity, first);
            Assert.Null(flow.Finish(identity, first, true, affixes, recipients));
        }
        flow.Begin(identity, first);
        var stale = flow.Finish(identity, first, true, 4, new[] { hero });
        flow.Begin(identity, second);
        var victory = flow.Finish(identity, second, true, 5, new[] { hero, other });
        // After a later Begin and Finish for the same identity, the earlier victory can no longer
        // bind.
        Assert.False(flow.CanBind(identity, stale, hero));
        flow.Cancel(stale);
        // A victory binds one hero to one entry. Rebinding that hero to a new entry, or giving the
        // entry to another hero, fails.
        Assert.True(flow.Bind(identity, victory, hero, entry));
        Assert.False(flow.Bind(identity, victory, hero, new object()));
        Assert.False(flow.Bind(identity, victory, other, entry));
        // The count of 5 is returned only for the bound hero, entry and identity. Another hero or
        // another identity index gets 0, and cancelling the victory clears it.
        Assert.Equal(5, flow.CountFor(identity, hero, entry));
        Assert.Equal(0, flow.CountFor(identity, other, entry));
        Assert.Equal(0, flow.CountFor(new BattleIdentity(root, quest, 2), hero, entry));
        flow.Cancel(victory);
        Assert.Equal(0, flow.CountFor(identity, hero, entry));
    }

    [Fact]
    public void LocalScopeRules()
    {
        var outer = LocalScope<string>.Push("outer");
        var inner = LocalScope<string>.Push("inner");
        string elsewhere = "unread";
        // Current is per thread, so a new thread reads null despite the two pushes made here.
        var thread = new Thread(() => elsewhere = LocalScope<string>.Current);
        thread.Start();
        thread.Join();
        Assert.Null(elsewhere);
        inner.Dispose();
        Assert.Equal("outer", LocalScope<string>.Current);
        outer.Dispose();
        // Disposing inner a second time, after outer, does not bring any value back.
        inner.Dispose();
        Assert.Null(LocalScope<string>.Current);
    }

    [Fact]
    public void RewardSequenceStaysNativeOutsideACleanVictory()
    {
        foreach (var native in new[] { Host.Battle(victory: false), Host.Battle(fled: true) })
            Assert.DoesNotContain(Host.Scaled, native);
        // No tuple set on Variation may produce the scaled reward, and resetting it in finally
        // keeps later tests on the default battle.
        foreach (var variation in new[] { (true, -1, false), (false, 2, false), (false, -1, true) })
        {
            Host.Variation = variation;
            try { Assert.DoesNotContain(Host.Scaled, Host.Battle()); }
            finally { Host.Variation = null; }
        }
        // A step that throws (a null character to level), or a sequence disposed before its end,
        // leaves the windows opened later native.
        var thrown = Host.Won();
        thrown.Heroes.Add(null);
        Assert.Throws<NullReferenceException>(() => Host.Run(thrown.Sequence));
        Assert.Contains(Host.Native, FirstWindow());
        var disposed = Host.Won();
        // Advancing one step and then disposing abandons the sequence midway.
        disposed.Sequence.MoveNext();
        ((IDisposable)disposed.Sequence).Dispose();
        Assert.Contains(Host.Native, FirstWindow());
    }

    /// <summary>
    /// Opens the skill window for the first hero waiting to level up and returns what that call
    /// printed.
    /// </summary>
    static string FirstWindow()
    {
        var manager = RoguelikeManager.Instance;
        return Host.Capture(() => manager.OpenSkillSelectWindow(manager.CharactersWaitingForLevelUp[0], true));
    }
}
