/*
 * Runs one coroutine of in-game checks that builds stat sets and real items, calls the mod's
 * formula and gear code directly, and counts each failed Check in bad. Steps that depend on live
 * player stats use Rows, then wait frames with W so the values can propagate; the rest read the
 * formulas at once. God mode is off only while the two armour hits are taken. Items, the spawned
 * target and a translation override are all cleaned up before the summary line.
 */
namespace PassiveTree;

using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class SelfTest {
  private static IEnumerator ReviewTasks534Step(Player p) {
    // ErrStart here pairs with ErrStop in the summary, so any errors logged in between are
    // reported with this run.
    ErrStart(); int bad = 0; Clear(p);
    // God mode stays on during setup so nothing in the arena can kill the player before the hit
    // tests.
    Rows(); p.SetGodMode(true); yield return ToArena(p);
    StatSet none = new();
    Check(Mathf.Abs(CreatureBonuses.MinionChance(null) - 0.05f) < 1e-5f && Mathf.Abs(CreatureBonuses.MinionChance(none) - 0.05f) < 1e-5f,
      "minions have 5% base critical chance without bonuses", ref bad);
    none.AddAll([new Mod(Stat.CritChance, ArenaBumpsMax) { Form = Form.Inc, Overs = [Subject.Minion] }]);
    // The 30% increase multiplies the 5% base: 0.05 × 1.3 = 0.065.
    Check(Mathf.Abs(CreatureBonuses.MinionChance(none) - 0.065f) < 1e-5f, "30% increased minion critical chance scales 5% to 6.5%", ref bad);
    none.AddAll([new Mod(Stat.CritChance, 1f) { Form = Form.Inc, Overs = [Subject.Bows] }]);
    Check(Mathf.Abs(CreatureBonuses.MinionChance(none) - 0.065f) < 1e-5f, "player bow critical bonuses do not affect minions", ref bad);
    Rows(new Mod(Stat.CritChance, ArenaBumpsMax) { Form = Form.Inc, Overs = [Subject.Minion] });
    // The wait gives the live stat rows time to be written to the player's ZDO before they are
    // read back.
    yield return W(ArenaFlat);
    // The default of -1 makes a missing key fail the check instead of matching by accident.
    Check(Mathf.Abs(p.m_nview.GetZDO().GetFloat("pt.cb.cc.m".GetStableHashCode(), -1f) - 0.065f) < 1e-5f,
      "minion critical chance published to native player ZDO for network owners", ref bad);
    Rows();

    // t1860 (task 534): configured range falloff landmarks.
    Check(Mathf.Abs(RangedFalloff.Factor(GbClear, 1f) - 1f) < 1e-4f && Mathf.Abs(RangedFalloff.Factor(18f, 1f) - .8f) < 1e-4f
      && Mathf.Abs(RangedFalloff.Factor(28f, 1f) - 0.2f) < 1e-4f && Mathf.Abs(RangedFalloff.Factor(50f, 1f) - 0.2f) < 1e-4f,
      "t1860 real configured range landmarks: ", ref bad);
    StatSet both = new();
    both.AddAll([new Mod(Stat.RangePct, 1f) { More = true, Overs = [Subject.Shooting, Subject.Falloff] }]); // audit rows (34/48): exact stored stat + scope
    float stretch = RangedFalloff.Stretch(both);
    // A 100% more range bonus doubles the stretch, so the 0.8 landmark moves from 18 to 36 units.
    Check(Mathf.Abs(stretch - 2f) < 1e-4f && Mathf.Abs(RangedFalloff.Factor(36f, stretch) - .8f) < 1e-4f,
      "audit 34/48 Shooting+Falloff works and stretches middle point", ref bad);
    var bow = Give(p, "BowFineWood"); var axe = Give(p, "AxeFlint");
    Attack bowRow = bow.m_shared.m_attack.Clone(); bowRow.m_weapon = bow; bowRow.m_character = p;
    Attack axeRow = axe.m_shared.m_attack.Clone(); axeRow.m_weapon = axe; axeRow.m_character = p;
    StatSet acc = new(); acc.AddAll([new Mod(Stat.AccuracyPct, .1f), new Mod(Stat.AccuracyPct, .4f) { Overs = [Subject.Bows] }]); // audit 1: shared, not ranged, scope
    // The bow sums the shared and bow-scoped values, 0.1 + 0.4 = 0.5. The axe gets only the shared
    // part.
    Check(Mathf.Abs(TamingHunting.AccuracyFactor(acc, bowRow) - .5f) < .001f && Mathf.Abs(TamingHunting.AccuracyFactor(acc, axeRow) - LumShare) < .001f,
      "audit 1 accuracy includes bow scope once and excludes it from other weapons", ref bad);
    Check(ProjectileMods.VolleySpread(acc, bowRow) < ProjectileMods.VolleySpread(acc, axeRow), "audit 1 additional projectiles use the same scoped accuracy", ref bad);

    StatSet immob = new(); immob.AddAll([new Mod(Stat.ImmobilizeChance, .2f), new Mod(Stat.AilmentBuildPct, .5f) { Overs = [Subject.Immobilize] }]);
    // The 50% increased build-up scales the 20% chance to 0.2 × 1.5 = 0.3.
    Check(Mathf.Abs(Immobilize.ChanceFor(null, false, immob, Subjects.None) - ArenaBumpsMax) < 1e-5f, "immobilize increased build-up scales application chance from 20% to 30%", ref bad);
    var raq = RcSpawn("Greydwarf", p.transform.position + p.transform.forward * 3f, -p.transform.forward);
    // The large health pool keeps the target alive, and Calm keeps it from interfering with the
    // checks.
    raq.SetMaxHealth(10000f); raq.SetHealth(10000f); Calm([raq]); p.EquipItem(bow, false);
    var hit = new HitData { m_skill = Skills.SkillType.Bows, m_ranged = true }; hit.m_damage.m_pierce = 100f;
    CriticalHits.Remember(hit, 1f, false);
    StatSet imp = new(); imp.AddAll([new Mod(Stat.AilmentBuildPct, .5f) { Overs = [Subject.Impale, Subject.Bows] }, new Mod(Stat.AilmentDamagePct, .5f) { Overs = [Subject.Impale, Subject.Bows] }]);
    float impBase = Impale.Chance(100f, raq, new StatSet(), false, 0f, hit), impRow = Impale.Chance(100f, raq, imp, false, 0f, hit);
    // Both bonuses are scoped to Impale and Bows, so they apply only because the hit carries the
    // bow skill. The per-stack damage is compared with a baseline that has no stats and no hit
    // context.
    Check(Mathf.Abs(impRow - impBase * 1.5f) < 1e-5f && Mathf.Abs(Impale.PerStack(imp, hit, raq) - Impale.PerStack(new StatSet(), null, null) * 1.5f) < 1e-5f,
      "impale build-up and damage read the actual bow hit context", ref bad);
    ZNetScene.instance.Destroy(raq.gameObject);
    var chest = Give(p, "ArmorIronChest"); p.EquipItem(chest, false); // apply t1859 to a real native iron chest
    // The extra 1500 health lets the player survive the real hits once god mode is turned off.
    Rows(new Mod(Stat.MaxHealthFlat, 1500f));
    yield return W(0.5f);
    // The armour shown before the effectiveness bonus is taken is the reference that the later
    // check expects to stay unchanged.
    float arenaArmor = p.GetBodyArmor();
    p.SetGodMode(false);
    float raw = TakeUnsyncedHit(ref bad);
    // The two identical 4% rows stack to an 8% increase for the second hit.
    yield return W(ArenaBumpsMax); Rows(new Mod(Stat.MaxHealthFlat, 1500f), new Mod(Stat.EffectivenessPct, .04f) { Overs = [Subject.ItemArmour] }, new Mod(Stat.EffectivenessPct, .04f) { Overs = [Subject.ItemArmour] });
    yield return W(0.5f);
    float effective = TakeUnsyncedHit(ref bad);
    p.SetGodMode(true);
    Check(Mathf.Abs(p.GetBodyArmor() - arenaArmor) < .001f && raw > 0f && effective > 0f && effective < raw,
      "t1859 native incoming hit mitigates more; displayed rating unchanged: " + raw + " -> " + effective + ", armour=" + arenaArmor, ref bad);
    // Additive stacking gives 1.08. Multiplying would give 1.04 × 1.04 = 1.0816, which falls
    // outside the tolerance.
    Check(Mathf.Abs(ArmorEffect.Factor(Progress.Current.Stats) / Tunables.Of("armor.effect") - 1.08f) < .001f,
      "t1859 increases add, not multiply each other", ref bad);
    var arAff = PassiveTree.Loot.LootCatalog.Find("body.armour-effectiveness");
    var colHelm = Give(p, "HelmetIron"); var nat = Give(p, "ArmorTrollLeatherChest");
    // The affix must fit only the iron chest, not the helmet or the troll leather chest. Its
    // non-reserved tiers must span 2 to 8.
    Check(arAff != null && arAff.Fits(PassiveTree.Loot.ItemTags.Of(chest), 100)
      && !arAff.Fits(PassiveTree.Loot.ItemTags.Of(colHelm), 100) && !arAff.Fits(PassiveTree.Loot.ItemTags.Of(nat), 100)
      && arAff.Tiers.Min(t => t.Min) == 2f
      && arAff.Tiers.Where(t => !PassiveTree.Loot.TierNames.Reserved(t.Id)).Max(t => t.Max) == 8f,
      "t1859 rare 2–8 property limited to pure strength body armour", ref bad);
    if (arAff != null && arAff.Tiers.Any(t => t.Id == "T5")) {
      var ar = PassiveTree.Loot.LootRoller.Rematerialize(arAff, arAff.Tiers.First(t => t.Id == "T5"), PassiveTree.Loot.ItemTags.Of(chest), new System.Random(1859));
      new PassiveTree.Loot.GearEnvelope { Guid = "review1859", Origin = "selftest", ItemLevel = 100, Affixes = { ar } }.Write(chest);
      // This is a snapshot of the stored string, so a later read that rewrote the gear data would
      // fail the check.
      string afterOpen = chest.m_customData["pt.gear"];
      var arMod = PassiveTree.Loot.GearEnvelope.Of(chest).Affixes[0].ModAt(0);
      // The value is expected as a fraction in the 0.06–0.08 range for tier T5.
      Check(arMod.Key == Stat.EffectivenessPct && arMod.Overs.Contains(Subject.ItemArmour) && arMod.Value >= .06f && arMod.Value <= .080001f
        && chest.m_customData["pt.gear"] == afterOpen,
        "t1859 native affix roll round-trips its stat, scope and stored value unchanged", ref bad);
    } else Check(false, "t1859 native affix roll round-trips its stat, scope and stored value unchanged", ref bad);

    // t1863 (task 534): one article for the Unarmed/BareHands scope and one for fists.
    Check(Wiki.Find("bare-hands") == Wiki.Find("unarmed") && Wiki.Find("unarmed") != Wiki.Find("fists"),
      "t1863 one unarmed article; fists remains distinct", ref bad);
    // Both weapon kinds map to the Fists subject, while the player's unarmed item still reports
    // the BareHands kind.
    Check(Subjects.OfKind(WeaponKind.Unarmed) == Subject.Fists && Subjects.OfKind(WeaponKind.BareHands) == Subject.Fists
      && WeaponAffixes.For(p.m_unarmedWeapon.m_itemData, false, true, p).Kind == WeaponKind.BareHands,
      "t1863 bare hands share fists scope and retain distinct bare-hand profile", ref bad);

    // t1864 (task 534): untranslated keystone names must not be localized through shared Name keys.
    var stoneskin = Tree.Nodes["own13707"]; string snKey = NodeNames.Key(stoneskin.Name);
    string prev = L.TestOverride(snKey, "Barbed Arrows");
    // The finally block restores the previous translation even if reading the title throws.
    try { Check(stoneskin.Title != "Barbed Arrows", "t1864 keystone title ignores a conflicting shared-name translation: " + stoneskin.Title, ref bad); }
    finally { L.TestOverride(snKey, prev); }
    // Clear and Rows reset the player, and the short wait lets the reset settle before the next
    // step.
    Clear(p); Rows(); Line("  reviewtasks534: " + (bad == 0 ? "OK" : bad + " problem(s)")); Line("  errors: " + ErrStop()); yield return W(.1f);
  }
}
