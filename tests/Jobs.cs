/*
 * Integration tests that run the plugin through the Host helpers and check the text those helpers
 * capture. They cover the load log, the exact set of methods the plugin patches, and a won
 * battle's printed reward with scaling on, with scaling off, and on a coop client versus server.
 */
using System.Linq;
using BetterRiskRewardLoot;
using HarmonyLib;
using Xunit;

public class Jobs
{
    [Fact]
    public void LoadHooksAllNineTargets()
    {
        Assert.Contains("9/9 alvos, 2/2 chamadas", Host.LoadOutput);
        // Only methods whose patch info lists Plugin.Guid as an owner count, so patches from other
        // Harmony instances do not change the list.
        var hooked = Harmony.GetAllPatchedMethods().Where(method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.Guid));
        // Names are sorted before comparing. GetRollResult appears twice, so two distinct patched
        // methods share that name, giving the nine targets the load log reports.
        Assert.Equal(new[] { "AddToSkillSelectionQueue", "ChanceAt", "ExecutePostBattleMenuSequence", "GetGuaranteedWorldLoot",
            "GetRollResult", "GetRollResult", "InitBattleAndStart", "OpenSkillSelectWindow", "PopulateItemChoices" },
            hooked.Select(method => method.Name).OrderBy(name => name));
    }

    [Fact]
    public void WonBattleScalesTheReward()
    {
        string output = Host.Battle();
        // 4 affixes: Common and Uncommon x0.8, Rare x1.8, Legendary x2.6, Mythic x3.4.
        foreach (var roll in new[] { "Global Mythic: 3.4%", "Global Legendary: 10.4%", "Global Rare: 27%",
            "Global Uncommon: 24%", "Global Common: 40%", "Boss Crown: 18.2%", "Boss Cloak: 36%" })
            Assert.Contains("roll " + roll, output);
        // Weights use the same rank factors as the rolls. Legendary 10.4 and Mythic 3.4 equal
        // their rolled chances, while the other ranks start from different base weights.
        Assert.Contains("weights: Common 48, Uncommon 20, Rare 18, Legendary 10.4, Mythic 3.4", output);
        // A scaled battle must not also print the unscaled reward.
        Assert.DoesNotContain(Host.Native, output);
    }

    [Fact]
    public void SettingsTurnScalingOffAndLogTheCount()
    {
        // Settings persist between tests, so the finally block restores Enabled and Verbose even
        // when an assertion fails.
        try
        {
            Host.Set("Verbose", true);
            string output = Host.Battle();
            Assert.Contains("BRRL: victoria com afixos=4", output);
            Assert.Contains("BRRL: recompensa com afixos=4", output);
            Host.Set("Enabled", false);
            output = Host.Battle();
            Assert.Contains(Host.Native, output);
            Assert.DoesNotContain(Host.Scaled, output);
            // Verbose is still on here, so the missing affix lines show that counting stops along
            // with scaling.
            Assert.DoesNotContain("afixos", output);
        }
        finally { Host.Set("Enabled", true); Host.Set("Verbose", false); }
    }

    [Fact]
    public void CoopClientScalesAnUnseenBattle()
    {
        // A client scales a battle it has not seen, while the server running the same unseen
        // sequence keeps the native reward.
        Assert.Contains(Host.Scaled, Host.Capture(() => Host.Run(Host.Won(server: false, seen: false).Sequence)));
        string server = Host.Capture(() => Host.Run(Host.Won(server: true, seen: false).Sequence));
        Assert.Contains(Host.Native, server);
        Assert.DoesNotContain(Host.Scaled, server);
    }
}
