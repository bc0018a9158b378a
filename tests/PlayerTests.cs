using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>The local player's countdowns, charges and bonuses, and the altars the map reveals.</summary>
public class PlayerTests
{
    // The right to a mistake counts down every frame the player lives, not one frame per write.
    [Fact]
    public void MercyCountdownCountsEveryFrameBetweenWrites()
    {
        Game.Start();
        var p = Player.m_localPlayer;
        bool on = Permadeath.Enabled.Value, mercy = Permadeath.SecondChance.Value;
        p.m_customData ??= new Dictionary<string, string>();
        try
        {
            Permadeath.Enabled.Value = true;
            Permadeath.SecondChance.Value = true;
            p.m_customData["pov.perma.mercy"] = "100";
            // 12 s of play: the value is written at most every 5 s, so the last write comes at
            // least 6.5 s in, and it must take off all the time counted since the write before.
            for (int i = 0; i < 24; i++) Game.Capture(() => Stub.Frame(0.5f));
            Assert.InRange(Permadeath.MercyLeft(p), 83f, 94f);
        }
        finally
        {
            Permadeath.Enabled.Value = on;
            Permadeath.SecondChance.Value = mercy;
            p.m_customData.Remove("pov.perma.mercy");
            Game.Frame();
        }
    }

    // A charge bound by an attack outside any series (a spell) still counts as armed for that attack.
    [Fact]
    public void ChargeBoundOutsideASeriesStaysArmedForItsAttack()
    {
        Game.Start();
        var p = Player.m_localPlayer;
        var casting = typeof(Series).GetField("casting", BindingFlags.NonPublic | BindingFlags.Static);
        var bind = typeof(NextAttack).GetNestedType("Bind", BindingFlags.NonPublic)
            .GetMethod("Postfix", BindingFlags.NonPublic | BindingFlags.Static);
        object wasCasting = casting.GetValue(null);
        var dev = new List<Mod>(Progress.DevAffixes);
        try
        {
            NextAttack.Clear();
            Progress.DevAffixes.Clear();
            Progress.DevAffixes.Add(new Mod(Stat.RefundChance, 1f)
                { Gates = new[] { new Gate { When = Condition.NextAttackAfter, After = Trigger.Stagger } } });
            Progress.DevAffixesChanged();
            EventNet.Local(Trigger.Stagger, true, Subject.None, 0);
            Assert.True(NextAttack.Armed(Trigger.Stagger));
            casting.SetValue(null, true);
            Assert.Equal(0, Series.CurrentAttack);
            bind.Invoke(null, new object[] { p, true });
            Game.Frame();
            Assert.True(NextAttack.Armed(Trigger.Stagger));
        }
        finally
        {
            casting.SetValue(null, wasCasting);
            NextAttack.Clear();
            Progress.DevAffixes.Clear();
            Progress.DevAffixes.AddRange(dev);
            Progress.DevAffixesChanged();
            Game.Frame();
        }
    }

    // With the energy shield turned off in the config, a held staff gets no staff damage bonus.
    [Fact]
    public void StaffBonusIsOffWithTheShield()
    {
        Game.Start();
        var p = Player.m_localPlayer;
        var staff = new ItemDrop.ItemData();
        staff.m_shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
        staff.m_shared.m_skillType = Skills.SkillType.ElementalMagic;
        staff.m_shared.m_attack.m_attackAnimation = "staff_cast";
        var right = p.m_rightItem;
        bool shield = Plugin.ShieldEnabled.Value;
        Progress.Current.Stats.Add(Stat.StaffBaseDamagePct, 0.3f);
        try
        {
            p.m_rightItem = staff;
            Assert.True(Grips.IsStaff(staff));
            Plugin.ShieldEnabled.Value = true;
            Assert.Equal(0.3f, NornOracleShield.StaffBaseInc(staff), 3);
            Plugin.ShieldEnabled.Value = false;
            Assert.Equal(0f, NornOracleShield.StaffBaseInc(staff));
        }
        finally
        {
            Plugin.ShieldEnabled.Value = shield;
            p.m_rightItem = right;
            Progress.Current.Stats.Add(Stat.StaffBaseDamagePct, -0.3f);
        }
    }

    // A placement round on a world whose altar spots were already published still records the
    // spots of the altars it adds, so they can be revealed.
    [Fact]
    public void NewAltarsOfALaterRoundGetTheirMapKeys()
    {
        Game.Start();
        var publish = typeof(PowerAltar).GetMethod("Publish", BindingFlags.NonPublic | BindingFlags.Static);
        const string done = "pov_power_at_done_1", spot = "pov_power_at_1234_-4321";
        bool hadDone = WorldKeys.Has(done);
        try
        {
            WorldKeys.Set(done);
            publish.Invoke(null, new object[] { ZoneSystem.instance, new List<Vector3> { new Vector3(1234f, 0f, -4321f) } });
            Assert.True(WorldKeys.Has(spot));
        }
        finally
        {
            WorldKeys.Remove(spot);
            if (!hadDone) WorldKeys.Remove(done);
        }
    }
}
