using System.Linq;
using PassiveTree.Gems;
using PassiveTree.Loot;
using UnityEngine;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>A boss's first-kill table, as the kill handler rolls it for the player beside the death.</summary>
public class FirstKillTests
{
    static Player Me { get { Game.Start(); return Player.m_localPlayer; } }

    const string Spent = FirstKillGifts.Key + "eikthyr-first";

    // Eikthyr dies beside the player by the player's hit; the uncut blanks left for that player, by name.
    static string[] KillEikthyr()
    {
        var go = new GameObject("Eikthyr");
        go.transform.position = Me.transform.position + Vector3.forward * 3f;
        go.AddComponent<ZNetView>();
        var boss = go.AddComponent<Character>();
        boss.m_boss = true;
        boss.m_faction = Character.Faction.Boss;
        boss.m_defeatSetGlobalKey = "defeated_eikthyr";
        var drop = go.AddComponent<CharacterDrop>();
        drop.m_character = boss;
        boss.m_lastHit = new HitData();
        boss.m_lastHit.SetAttacker(Me);
        try
        {
            drop.OnDeath();
            var mine = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => GemItems.IsUncut(d.m_itemData) && PersonalDrops.Owner(d.m_itemData) == Me.GetPlayerID()).ToList();
            foreach (var d in mine) Object.Destroy(d.gameObject);
            return mine.Select(d => d.m_itemData.m_dropPrefab.name).OrderBy(n => n).ToArray();
        }
        finally { Object.Destroy(go); Game.Frame(); }
    }

    // G20: the first death leaves Eikthyr's support and trigger blanks for the player; the second leaves none.
    [Fact]
    public void BossFirstKillLeavesItsBlanksOnce()
    {
        Me.RemoveUniqueKey(Spent);
        try
        {
            Assert.Equal(new[] { "PT_GemUncutSupport", "PT_GemUncutTrigger" }, KillEikthyr());
            Assert.Empty(KillEikthyr());
        }
        finally { Me.RemoveUniqueKey(Spent); }
    }
}
