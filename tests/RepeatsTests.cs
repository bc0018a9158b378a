using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>Members whose fuller copy is built after the repeats were merged: staves, runes, penetration, minion
/// reserve, thrown shields, alt attack stamina.</summary>
public class RepeatsTests
{
    // S3/G14: when a world's ObjectDB is filled from the game's staves and workbench recipes, the
    // elemental staves of the rung table and the summoning staves of the call table are registered.
    [Fact]
    public void StarterStavesRegisterElementalAndSummoningStaves()
    {
        Game.Start();
        var db = ObjectDB.instance;
        var items = new List<GameObject>(db.m_items);
        var recipes = new List<Recipe>(db.m_recipes);
        db.m_items.AddRange(new[] { Staff("StaffFireball", true), Staff("StaffShield", false), Staff("StaffSkeleton", false) });
        var atBench = ScriptableObject.CreateInstance<Recipe>();
        atBench.m_craftingStation = new GameObject("piece_workbench").AddComponent<CraftingStation>();
        atBench.m_craftingStation.m_name = "$piece_workbench";
        db.m_recipes.Add(atBench);
        try
        {
            db.CopyOtherDB(db);
            Assert.NotNull(db.GetItemPrefab("PT_StaffZap"));
            Assert.NotNull(db.GetItemPrefab(StarterStaves.BoneCall));
        }
        finally { db.m_items = items; db.m_recipes = recipes; db.UpdateRegisters(); }
    }

    // One of the game's staves: a two-handed weapon with a cast, an icon and a hand attach point.
    static GameObject Staff(string name, bool shoots)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        new GameObject("attach").transform.SetParent(go.transform);
        var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        go.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = go;
        shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
        shared.m_icons = new[] { Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero) };
        shared.m_attack.m_attackAnimation = "staff_cast";
        if (shoots)
        {
            shared.m_attack.m_attackType = Attack.AttackType.Projectile;
            shared.m_attack.m_attackProjectile = new GameObject(name + "_projectile", typeof(Projectile));
        }
        return go;
    }

    // The Rune of Guise, which the look changer asks for, is among the registered runes.
    [Fact]
    public void RuneOfGuiseIsRegistered()
    {
        Game.Start();
        Assert.NotNull(ObjectDB.instance.GetItemPrefab(Runes.RuneOfGuise));
    }

    // G6: a curse's shred on a resistant target is baked into the hit and shown as the tier it leaves.
    [Fact]
    public void CursedTargetResistanceIsRoutedThroughTheCurse()
    {
        Game.Start();
        var go = new GameObject("Boar");
        go.AddComponent<ZNetView>();
        var boar = go.AddComponent<Character>();
        boar.m_damageModifiers.m_fire = HitData.DamageModifier.Resistant;
        go.GetComponent<ZNetView>().GetZDO().Set(Gems.Curses.Key, "curse-elements,1,-0.3,99999,0,0");
        try
        {
            var hit = new HitData();
            hit.m_damage.m_fire = 100f;
            boar.RPC_Damage(0L, hit);
            Assert.Equal(80f, hit.m_damage.m_fire, 3);
            Assert.Equal(HitData.DamageModifier.SlightlyResistant,
                Penetration.Display(hit, HitData.DamageType.Fire, HitData.DamageModifier.Resistant));
        }
        finally { Object.Destroy(go); Game.Frame(); }
    }

    // G14: a minion's eitr reserve comes off the food totals once (one reserve postfix is joined).
    [Fact]
    public void MinionReserveComesOffTheEitrPoolOnce()
    {
        Game.Start();
        var p = Player.m_localPlayer;
        var id = new ZDOID(4242L, 7u);
        Progress.Current.Stats.Add(Stat.MaxEitrFlat, 100f);
        try
        {
            p.GetTotalFoodValue(out _, out _, out float full);
            MinionReserve.Hold(id, 30f, -1f, construct: true);
            p.GetTotalFoodValue(out _, out _, out float left);
            Assert.Equal(full - 30f, left, 3);
        }
        finally { MinionReserve.Drop(id); Progress.Current.Stats.Add(Stat.MaxEitrFlat, -100f); }
    }

    // G12: a thrown shield spins while it flies and stops once its flight is held still.
    [Fact]
    public void ThrownShieldStopsSpinningWhenHeldStill()
    {
        Game.Start();
        var go = new GameObject("PT_ThrownShield");
        var view = go.AddComponent<ZNetView>();
        var shot = go.AddComponent<Projectile>();
        shot.m_nview = view;
        var model = new GameObject("model").transform;
        model.SetParent(go.transform, false);
        try
        {
            ShieldFlightFx.Attach(shot, model.gameObject);
            var was = model.localRotation;
            Game.Frame();
            Assert.True(Quaternion.Angle(was, model.localRotation) > 1f);
            view.GetZDO().Set("pt.still", true);
            Game.Frame();
            was = model.localRotation;
            Game.Frame();
            Assert.Equal(0f, Quaternion.Angle(was, model.localRotation), 3);
        }
        finally { Object.Destroy(go); Game.Frame(); }
    }

    // The tree's choice preview prices an alt attack's stamina as the game's cost patch does: the
    // alt attack's own cost is a second factor on top of the additive sum.
    [Fact]
    public void PreviewAltAttackStaminaTakesTheAltAttackCost()
    {
        Game.Start();
        var sword = new ItemDrop.ItemData();
        sword.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        var alt = sword.m_shared.m_secondaryAttack;
        alt.m_attackStamina = 20f;
        var stats = new StatSet();
        stats.AddAll(new[] { new Mod(Stat.CostPct, -0.5f) { Overs = new[] { Subject.AltAttack } } });
        Assert.Equal(10f, Preview.Stamina(sword, stats, alt), 3);
    }
}
