using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>The trades' deeds (src/Deeds.cs) as the character's spawn keeps and counts them.</summary>
public class DeedsTests
{
    // A miner who broke 200 scrap iron piles before the thresholds were raised keeps both halves of
    // the scrap tier (Iron of the swamp, tier 2), and the next tier gets none of them.
    [Fact]
    public void ScrapBrokenBeforeTheRaiseKeepsBothHalvesOfItsTier()
    {
        Game.Start();
        var me = Player.m_localPlayer;
        var kept = new Dictionary<string, string>(me.m_customData);
        try
        {
            foreach (var key in me.m_customData.Keys.Where(k => k.StartsWith(Deeds.Key)).ToList()) me.m_customData.Remove(key);
            me.m_customData[Deeds.Key + "miner.did.scrap"] = "200";
            Deeds.KeepEarnedRaised(me);
            var tiers = Deeds.Of("miner").ToList();
            Assert.Equal(2, Deeds.Halves(me, tiers[1]));
            Assert.Equal(0, Deeds.Halves(me, tiers[2]));
        }
        finally
        {
            me.m_customData.Clear();
            foreach (var kv in kept) me.m_customData[kv.Key] = kv.Value;
        }
    }
}
