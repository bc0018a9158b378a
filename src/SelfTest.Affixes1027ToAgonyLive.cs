/*
 * Runs two in-game checks as coroutines; failures are reported as text lines rather than thrown.
 * Affixes1027Step first inspects the loaded loot catalogue: each ground affix id must be present,
 * render without raw tokens and be able to roll, and each test item must admit exactly the wanted
 * rows and none of the forbidden ones. It then spawns a creature, puts burning and shock on it,
 * makes a remembered ground and reads that ground's layers for owners and strength. AgonyLive runs
 * AgonyCase with different modifier sets and compares hit damage and burn between cases as ratios,
 * ending with a pair of cases that wield a sledge. Both expect a live Player and yield waits so
 * the game can apply effects between steps.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>A row of another item family (ring or jewel rows), which no weapon may take.</summary>
        private static bool IsOtherFamilyRow(string id) => id.StartsWith("ring.") || id.StartsWith("jewel.");

        private static IEnumerator Affixes1027Step(Player p)
        {
            var bad = 0;
            // Records a failure without stopping, so one run reports every problem; the final
            // summary reads the bad count.
            void check(bool ok, string what) { if (!ok) { bad++; Line("  FAIL " + what); } }
            // Builds the list of catalogue affixes whose UsableOn accepts the item's tags, then
            // checks both directions: every wanted id must be in that list, and no id in it may
            // match the forbidden predicate.
            void checkAffixes(string item, string[] wanted, System.Func<string, bool> forbidden)
            {
                var it = Template(item);
                // A missing item counts as one failure and skips the affix checks for that item.
                if (it == null) { check(false, item + ": no item"); return; }
                var tags = PassiveTree.Loot.ItemTags.Of(it);
                var usable = new List<string>();
                foreach (var d in PassiveTree.Loot.LootCatalog.Affixes)
                {
                    if (d.UsableOn(tags)) { usable.Add(d.Id); }
                }
                foreach (var id in wanted)
                {
                    check(usable.Contains(id), item + ": " + id + " does not apply");
                }
                foreach (var id in usable)
                {
                    check(!forbidden(id), item + ": " + id + " must not apply");
                }
            }
            ErrStart();
            PassiveTree.Loot.LootCatalog.Ensure();
            // Fragments that would show up in a rendered line only if a stat or subject name, a
            // template brace or an unknown value leaked through unformatted.
            var banned = new[] { "GroundEffect", "InfusedCast", "DamageOverTime", "AbsorptionRate", "OnBurningGround", "OnChilledGround", "OnShockedGround", "OnPoisonedGround", "{", "Unknown" };
            foreach (var id in GroundAffixIds)
            {
                var d = PassiveTree.Loot.LootCatalog.Find(id);
                if (d == null) { check(false, id + ": not in the loaded catalogue" + Problem(id)); continue; }
                var line = DescribeAffix(d);
                var bad2 = Enumerable.FirstOrDefault(banned, (r) => line.Contains(r));
                // A line passes only when it has more than 6 characters, contains none of the
                // banned fragments and its affix has Generation set; the first banned fragment
                // found is added to the message.
                check(line.Length > 6 && bad2 == null && d.Generation, id + ": «" + line + "»" + (bad2 != null ? " (raw '" + bad2 + "')" : ""));
            }
            // For the fire staff the physical damage-over-time row is forbidden on top of whatever
            // IsOtherFamilyRow rejects; the sword on the next lines is the mirror case, where caster rows and
            // the fire row are forbidden.
            checkAffixes("StaffFireball", new[] { "caster.ground-damage", "caster.ground-area", "caster.infusion-potency", "caster.infusion-absorption", "caster.dot-multiplier", "weapon.fire-dot-multiplier" }, (id) => IsOtherFamilyRow(id) || id == "weapon.physical-dot-multiplier");
            checkAffixes("StaffLightning", new[] { "caster.ground-build", "weapon.lightning-dot-multiplier", "weapon.shock-effect" }, (id) => IsOtherFamilyRow(id));
            checkAffixes("SwordIron", new[] { "weapon.physical-dot-multiplier" }, (id) => IsOtherFamilyRow(id) || id.StartsWith("caster.") || id == "weapon.fire-dot-multiplier");
            checkAffixes("BowFineWood", new string[] { }, (id) => IsOtherFamilyRow(id) || id.StartsWith("caster."));
            checkAffixes("PT_SceptrePious", new[] { "caster.ground-damage", "caster.ground-area", "caster.ground-duration", "caster.ground-build", "caster.dot-multiplier", "caster.infusion-potency", "caster.infusion-absorption" }, (id) => IsOtherFamilyRow(id));
            // Rings and jewels may only take rows from their own prefix family, so any id outside
            // "ring." or "jewel." is forbidden.
            checkAffixes("PT_Ring_Fire", new[] { "ring.dot-multiplier", "ring.fire-dot-multiplier", "ring.infusion-potency", "ring.on-fire-ground", "ring.on-frost-ground", "ring.on-lightning-ground", "ring.on-poison-ground" }, (id) => !id.StartsWith("ring."));
            checkAffixes("PT_Jewel_StormKnot", new[] { "jewel.dot-multiplier", "jewel.infusion-potency", "jewel.ground-area", "jewel.shock-effect", "jewel.fire-dot-multiplier" }, (id) => !id.StartsWith("jewel."));
            // This jewel accepts only part of the jewel family, so three named jewel rows are
            // forbidden along with every non-jewel row.
            checkAffixes("PT_Jewel_BloodSeal", new[] { "jewel.dot-multiplier" }, (id) => !id.StartsWith("jewel.") || id == "jewel.infusion-potency" || id == "jewel.ground-area" || id == "jewel.shock-effect");
            // Two probe affixes built in memory and never added to the catalogue: one carries a
            // ground-effect area row and one an absorption row, and both allow every "weapon" tag,
            // so only UsableOn's own filtering decides the results checked below.
            var shock = new PassiveTree.Loot.LootCatalog.AffixDef { Id = "probe.ground", AllowAll = new[] { "weapon" } };
            shock.Mods.Add(new PassiveTree.Loot.LootCatalog.ModTemplate { Stat = Stat.AreaPct, Overs = new[] { Subject.GroundEffect } });
            var diotMul = new PassiveTree.Loot.LootCatalog.AffixDef { Id = "probe.absorb", AllowAll = new[] { "weapon" } };
            diotMul.Mods.Add(new PassiveTree.Loot.LootCatalog.ModTemplate { Stat = Stat.AbsorptionRatePct });
            var cSword = Template("SwordIron");
            var cStaf = Template("StaffFireball");
            var cSceptre = Template("PT_SceptrePious");
            if (cSword != null && cStaf != null)
            {
                var isw = PassiveTree.Loot.ItemTags.Of(cSword);
                var ist = PassiveTree.Loot.ItemTags.Of(cStaf);
                // When the sceptre item is missing, this part of the check counts as passed
                // instead of failing.
                var scowok = cSceptre == null || shock.UsableOn(PassiveTree.Loot.ItemTags.Of(cSceptre));
                // Expected results: both probes rejected on the sword and accepted on the staff,
                // and the ground probe accepted on the sceptre; the message prints the actual
                // values in that order.
                check(!shock.UsableOn(isw) && shock.UsableOn(ist) && !diotMul.UsableOn(isw) && diotMul.UsableOn(ist) && scowok,
                    "UsableOn: ground row sword " + shock.UsableOn(isw) + ", staff " + shock.UsableOn(ist)
                    + ", sceptre " + scowok + "; absorption sword " + diotMul.UsableOn(isw) + ", staff " + diotMul.UsableOn(ist) + " (expected F T T F T)");
            }
            // Keeps affixes with at least one mod where every mod is Inert; the subjects passed
            // are the shape's Overs when a shape with a non-empty Overs exists, otherwise the
            // template's own Overs.
            var rows = new List<PassiveTree.Loot.LootCatalog.AffixDef>(Enumerable.Where(PassiveTree.Loot.LootCatalog.Affixes,
                (d) => d.Mods.Count > 0 && d.Mods.TrueForAll((t) => PassiveTree.Loot.LootCatalog.Inert(t.Stat, t.Form, t.HasShape && t.Shape.Overs != null && t.Shape.Overs.Length > 0 ? t.Shape.Overs : t.Overs)
            )));
            // Ids of the inert rows that can still roll; any entry here fails the check.
            var flat = string.Join(AgComma, Enumerable.Select(Enumerable.Where(rows, (d) => d.Generation), (d) => d.Id));
            // Inert must tell the cases apart: increased shock and flat burning must not count as
            // inert, while flat shock must. flatOrd becomes true only if all three hold, because
            // each later probe runs only after the earlier one has been found not inert.
            var flatMod = new Mod(Stat.AilmentDamagePct, 0.2f, false) { Form = Form.Inc, Overs = new[] { Subject.Shock } };
            var flatOrd = false;
            if (!PassiveTree.Loot.LootCatalog.Inert(flatMod))
            {
                flatMod = new Mod(Stat.AilmentDamagePct, 4f, false) { Form = Form.Flat, Overs = new[] { Subject.Burning } };
                if (!PassiveTree.Loot.LootCatalog.Inert(flatMod))
                {
                    flatMod = new Mod(Stat.AilmentDamagePct, 4f, false) { Form = Form.Flat, Overs = new[] { Subject.Shock } };
                    flatOrd = PassiveTree.Loot.LootCatalog.Inert(flatMod);
                }
            }
            check(flat.Length == 0 && flatOrd, "flat shock rows: " + rows.Count + " in the catalogue (" + string.Join(AgComma, Enumerable.Select(rows, (PassiveTree.Loot.LootCatalog.AffixDef d) => d.Id))
                + "), still rolling: " + (flat.Length > 0 ? flat : AgNone) + "; increased shock and flat burning are not inert " + flatOrd);
            Clear(p);
            Rows();
            // The W waits let the game settle before the spawn and again before the spawned
            // creature is used.
            yield return W(0.2f);
            var victim = Mob(p, "Greyling", p.transform.position + p.transform.forward * 2f);
            yield return W(0.6f);
            if (victim == null)
            {
                Line("  Earth Remembers: SKIP, no Greyling");
            }
            else
            {
                // The creature's AI is switched off and its health raised to 5000 so it stays in
                // place and survives everything applied to it.
                var zai = victim.GetComponent<MonsterAI>();
                if (zai != null) { zai.enabled = false; }
                victim.SetMaxHealth(5000f);
                victim.SetHealth(5000f);
                // Burning is given with the owner id 424242, which differs from the player's, so
                // the check below can tell whether the remembered ground kept the ailment's
                // original owner or took its own Owner.
                DamagingAilments.GiveFrom(Subject.Burning, victim, null, 424242L, 400f);
                ShockAilment.Apply(victim, p, ArenaBumpsMax, 6f, -1);
                yield return W(0.2f);
                JotunHeir.RememberProbe(p, victim.transform.position, 3f);
                GroundPatch mine = null;
                // Several remembered grounds can exist at once, so the one with the highest Seq is
                // taken as the ground this probe made; invalid, null and other-source patches are
                // skipped.
                foreach (var g in GroundEffects.All)
                {
                    if (g == null || !g.Valid || g.Source != GroundSource.EarthMemory) { continue; }
                    if (mine == null || g.Seq > mine.Seq) { mine = g; }
                }
                if (mine == null) { check(false, "Earth Remembers: no ground made"); }
                else
                {
                    var firedOwner = -1L;
                    var lightOwner = -1L;
                    var lightStrength = 0f;
                    // Only a non-Control fire layer and a Control lightning layer are read; if
                    // several match, the last one wins, and -1 stays when none is found.
                    for (var i = 0; i < mine.LayerCount; i++)
                    {
                        var L = mine.Layers[i];
                        if (L.Type == GroundType.Fire && !L.Control) { firedOwner = L.AilmentOwner; }
                        if (L.Type == GroundType.Lightning && L.Control) { lightOwner = L.AilmentOwner; lightStrength = L.Effect; }
                    }
                    check(firedOwner == 424242L, "Earth Remembers: fire layer owner " + firedOwner + " (expected the original " + 424242L + ", not the slammer " + mine.Owner + ")");
                    // The shock layer must keep the strength ArenaBumpsMax to within 0.01 and name
                    // the player as owner; the message states the expected strength as 0.3.
                    check(Mathf.Abs(lightStrength - ArenaBumpsMax) < 0.01f && lightOwner == p.GetPlayerID(), "Earth Remembers: shock layer strength " + lightStrength.ToString("0.###") + " owner " + lightOwner + " (expected 0.3, " + p.GetPlayerID() + ")");
                    // Shock and the lightning status are removed from the creature first, so any
                    // shock it has after the wait must come from standing on the ground.
                    ShockAilment.Clear(victim);
                    victim.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectLightning, true);
                    yield return W(0.6f);
                    var atFoot = ShockAilment.Current(victim);
                    // 0.29 allows a small tolerance below the expected 0.3.
                    check(atFoot > 0.29f, "Earth Remembers: shock on the creature standing on it " + atFoot.ToString("0.###") + " (expected 0.3)");
                }
                // The creature is destroyed through ZNetScene rather than left alive for later
                // tests.
                ZNetScene.instance.Destroy(victim.gameObject);
                victim = null;
            }
            Line("  affixes1027: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
        private static IEnumerator AgonyLive(Player p)
        {
            // Shared modifier objects reused across the cases; each case receives an array of them
            // and writes its result into st at the given index.
            var crit = new Mod(Stat.AilmentBuildPct, 50f, false) { Form = Form.Inc };
            var flatBurn = SelfTest.AcFlat(Subject.Burning, 1f);
            var alwaysCrit = new Mod(Stat.CritChance, 1f, false);
            var neverCrit = new Mod(Stat.CritChance, -1f, false);
            var keystone = new Mod(Stat.CritNoBonus, 1f, false);
            var asDot = new Mod(Stat.CritMultiplierAsDot, 1f, false);
            var onlyCrits = new Mod(Stat.OnlyCritsAfflict, 1f, false);
            var dmgDot = new Mod(Stat.CritDamagePct, 1f, false);
            var st = new SelfTest.AgonyResult[6];
            // Case order matters for the index reads below: 0 plain non-crit, 1 crit with
            // CritNoBonus, 2 and 3 the full keystone set without and with crit, 4 the keystone
            // crit with +1 CritDamagePct, 5 an ordinary crit.
            yield return SelfTest.AgonyCase(p, st, 0, new[] { crit, flatBurn, neverCrit });
            yield return SelfTest.AgonyCase(p, st, 1, new[] { crit, flatBurn, alwaysCrit, keystone });
            yield return SelfTest.AgonyCase(p, st, 2, new[] { crit, flatBurn, neverCrit, keystone, asDot, onlyCrits });
            yield return SelfTest.AgonyCase(p, st, 3, new[] { crit, flatBurn, alwaysCrit, keystone, asDot, onlyCrits });
            yield return SelfTest.AgonyCase(p, st, 4, new[] { crit, flatBurn, alwaysCrit, keystone, asDot, onlyCrits, dmgDot });
            yield return SelfTest.AgonyCase(p, st, 5, new[] { crit, flatBurn, alwaysCrit });
            SelfTest.Rows();
            // Any case with Ok false means its dummy did not spawn; one failure is reported and
            // the comparisons are skipped, since they would divide or compare zeros.
            for (var i = 0; i < st.Length; i++)
            {
                if (!st[i].Ok)
                {
                    SelfTest.Agony(false, "a dummy did not spawn");
                    yield break;
                }
            }
            SelfTest.Line("  hp loss / burn left / ignite / chill: plain " + st[0].HpLoss.ToString("0.#") + "/" + st[0].Burn.ToString("0.#") + "/"
                + st[0].Ignite.ToString("0.##") + "/" + st[0].Chill.ToString("0.##") + "; " +
                "crit+noBonus " + st[1].HpLoss.ToString("0.#") + "/" + st[1].Burn.ToString("0.#") + "; " +
                "keystone non-crit " + st[2].HpLoss.ToString("0.#") + "/" + st[2].Burn.ToString("0.#") + "/" + st[2].Ignite.ToString("0.##") + "/" + st[2].Chill.ToString("0.##") + "; " +
                "keystone crit " + st[3].HpLoss.ToString("0.#") + "/" + st[3].Burn.ToString("0.#") + "; " +
                "+100% crit " + st[4].HpLoss.ToString("0.#") + "/" + st[4].Burn.ToString("0.#") + "; " +
                "ordinary crit " + st[5].HpLoss.ToString("0.#") + "/" + st[5].Burn.ToString("0.#"));
            SelfTest.Agony(st[0].Burn > 0f && st[0].Ignite > 0f && st[0].Chill > 0f, "without the keystone a non-crit ignites and chills: " + "burn " + st[0].Burn.ToString("0.#") + ", ignite " + st[0].Ignite.ToString("0.##") + ", chill " + st[0].Chill.ToString("0.##"));
            SelfTest.Agony(st[2].Burn == 0f && st[2].Ignite == 0f && st[2].Chill == 0f && st[2].HpLoss > 0f, "keystone: a non-crit inflicts no ailment and still hits: " + "burn " + st[2].Burn.ToString("0.#") + ", ignite " + st[2].Ignite.ToString("0.##") + ", chill " + st[2].Chill.ToString("0.##") + ", hp loss " + st[2].HpLoss.ToString("0.#"));
            // Hit damage counts as unchanged when it is within 3% of the plain case; an ordinary
            // crit must instead exceed 1.3 times the plain hit.
            SelfTest.Agony(Mathf.Abs(st[2].HpLoss - st[0].HpLoss) <= st[0].HpLoss * 0.03f, "keystone non-crit hit damage unchanged: " + st[2].HpLoss.ToString("0.#") + " vs " + st[0].HpLoss.ToString("0.#"));
            SelfTest.Agony(Mathf.Abs(st[3].HpLoss - st[0].HpLoss) <= st[0].HpLoss * 0.03f && st[5].HpLoss > st[0].HpLoss * 1.3f,
                "keystone crit deals no extra hit damage: " + st[3].HpLoss.ToString("0.#") + " vs non-crit " + st[0].HpLoss.ToString("0.#") +
                " (ordinary crit " + st[5].HpLoss.ToString("0.#") + ")");
            SelfTest.Agony(st[1].Burn > 0f && Mathf.Abs(st[1].Burn - st[0].Burn) <= st[0].Burn * 0.03f, "without the keystone a crit's burn is the ordinary one: " + st[1].Burn.ToString("0.#") + " vs " + st[0].Burn.ToString("0.#"));
            // Both ratios use case 1 as the base, a crit whose burn equals the ordinary one; when
            // case 1 has no burn, both ratios drop to 0 and the checks fail.
            var burnStrength = st[1].Burn > 0f ? st[3].Burn / st[1].Burn : 0f;
            var burnAdded = st[1].Burn > 0f ? st[4].Burn / st[1].Burn : 0f;
            SelfTest.Agony(burnStrength >= 1.45f, "keystone crit: burn × crit multiplier = ×" + burnStrength.ToString("0.###") + " (base multiplier 1.5 + crit damage rows)");
            // Adding +1 crit damage should raise the burn factor by exactly 1: for example ×1.5
            // becomes ×2.5, a difference of 1 within 0.05.
            SelfTest.Agony(Mathf.Abs(burnAdded - burnStrength - 1f) <= 0.05f, "+100% crit multiplier adds ×1 to the burn: ×" + burnStrength.ToString("0.###") + " -> ×" + burnAdded.ToString("0.###"));
            var sledge = SelfTest.GiveRaw(p, "SledgeIron");
            if (sledge == null) { SelfTest.Agony(false, "no SledgeIron"); yield break; }
            // The sledge is wielded before these cases, and its skill type is passed to AgonyCase
            // so the hits count as two-handed.
            yield return SelfTest.Wield(p, sledge, 4f);
            var thThird = new Mod(Stat.CritDamagePct, 1f, false) { Overs = new[] { Subject.TwoHanded } };
            var duo = new SelfTest.AgonyResult[2];
            var mine = sledge.m_shared.m_skillType;
            yield return SelfTest.AgonyCase(p, duo, 0, mine, new[] { crit, flatBurn, alwaysCrit, keystone, asDot, onlyCrits });
            yield return SelfTest.AgonyCase(p, duo, 1, mine, new[] { crit, flatBurn, alwaysCrit, keystone, asDot, onlyCrits, thThird });
            SelfTest.Rows();
            SelfTest.Clear(p);
            // The two-handed row adds +1 to the crit multiplier only for two-handed hits, so if
            // that multiplier goes from 1.5 to 2.5 the burn ratio is 2.5 / 1.5 = 5/3, while hit
            // damage must stay within 3%.
            var thStrength = duo[0].Burn > 0f ? duo[1].Burn / duo[0].Burn : 0f;
            SelfTest.Agony(duo[0].Ok && duo[1].Ok && Mathf.Abs(duo[1].HpLoss - duo[0].HpLoss) <= duo[0].HpLoss * 0.03f && Mathf.Abs(thStrength - 5f / 3f) <= 0.05f,
                "two-handed crit damage +100% with a sledge: burn " + duo[0].Burn.ToString("0.#") + " -> " + duo[1].Burn.ToString("0.#") + " (×" + thStrength.ToString("0.###") + ", expected ×" + (5f / 3f).ToString("0.###") + "), hit " + duo[0].HpLoss.ToString("0.#") + " -> " + duo[1].HpLoss.ToString("0.#"));
        }
    }
}
