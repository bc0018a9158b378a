/*
 * Runs two in-game self-test coroutines and reports every check as an "ok" or "FAILED" line.
 * SanityThen checks the loot catalogue: hover text for ground affixes, the rows offered on sample
 * items, UsableOn on two probe affixes, and inert flat-shock rows. It then spawns a dummy, burns
 * and shocks it, fires the Earth Remembers probe, and inspects the ground patch that results.
 * PeakModsThen runs AgonyCase on several mod sets, then on a sledge, and compares hp loss, burn,
 * ignite and chill between the cases. SanityThen counts its failures in the shared field bad, and
 * PeakModsThen reports its failures only through Agony.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Counts failed Check calls since SanityThen last reset it to zero, and is printed in that
        /// method's closing summary line.
        /// </summary>
        static int bad;
        /// <summary>
        /// Set to 10, 40, 80 and 140 just before the CheckItem calls in SanityThen.
        /// </summary>
        static int[] levels;

        /// <summary>
        /// Prints the message in both cases. A false condition also increments bad and uses the
        /// FAILED prefix.
        /// </summary>
        static void Check(bool v, string what)
        {
            if (!v) bad++;
            Line((v ? "  ok: " : "  FAILED: ") + what);
        }

        /// <summary>
        /// Runs as a coroutine so the yielded waits let game frames pass between spawning, applying
        /// ailments and reading the results.
        /// </summary>
        public static IEnumerator SanityThen(Player p)
        {
            // Paired with ErrStop at the end, whose result fills the final "errors:" line.
            ErrStart();
            bad = 0;

            // Ensure runs before any Find or Affixes query below, because both read the loaded
            // catalogue.
            PassiveTree.Loot.LootCatalog.Ensure();
            // If any of these substrings appears in a rendered hover line, that affix fails and
            // the matched text is reported as raw. The "{" entry catches a format placeholder that
            // was left unfilled.
            string[] names = { "GroundEffect", "InfusedCast", "DamageOverTime", "AbsorptionRate",
                               "OnBurningGround", "OnChilledGround", "OnShockedGround", "OnPoisonedGround", "{", "Unknown" };
            foreach (string id in GroundAffixIds)
            {
                PassiveTree.Loot.LootCatalog.AffixDef d = PassiveTree.Loot.LootCatalog.Find(id);
                // An id missing from the catalogue fails with Problem's text attached, and the
                // hover check is skipped for it.
                if (d == null) { Check(false, id + ": not in the loaded catalogue" + Problem(id)); continue; }
                string line = PinnedHover(d);
                string raw = names.FirstOrDefault(r => line.Contains(r));
                // Passes only when the line is longer than 6 characters, contains none of the raw
                // fragments, and the affix has Generation set.
                Check(line.Length > 6 && raw == null && d.Generation, id + ": «" + line + "»" + (raw != null ? " (raw '" + raw + "')" : ""));
            }
            levels = new[] { 10, 40, 80, 140 };
            // Each call pairs an item with a list of row ids and a predicate over ids. For the
            // fire staff, the predicate also matches the physical DoT row.
            CheckItem("StaffFireball", new[] { "caster.ground-damage", "caster.ground-area", "caster.infusion-potency",
                "caster.infusion-absorption", "caster.dot-multiplier", "weapon.fire-dot-multiplier" },
                id => IsOtherFamilyRow(id) || id == "weapon.physical-dot-multiplier");
            CheckItem("StaffLightning", new[] { "caster.ground-build", "weapon.lightning-dot-multiplier", "weapon.shock-effect" },
                id => IsOtherFamilyRow(id));
            CheckItem("SwordIron", new[] { "weapon.physical-dot-multiplier" },
                id => IsOtherFamilyRow(id) || id.StartsWith("caster.") || id == "weapon.fire-dot-multiplier");
            CheckItem("BowFineWood", new string[0],
                id => IsOtherFamilyRow(id) || id.StartsWith("caster."));
            CheckItem("PT_SceptrePious", new[] { "caster.ground-damage", "caster.ground-area", "caster.ground-duration",
                "caster.ground-build", "caster.dot-multiplier", "caster.infusion-potency", "caster.infusion-absorption" },
                id => IsOtherFamilyRow(id));
            CheckItem("PT_Ring_Fire", new[] { "ring.dot-multiplier", "ring.fire-dot-multiplier", "ring.infusion-potency",
                "ring.on-fire-ground", "ring.on-frost-ground", "ring.on-lightning-ground", "ring.on-poison-ground" },
                id => !id.StartsWith("ring."));
            CheckItem("PT_Jewel_StormKnot", new[] { "jewel.dot-multiplier", "jewel.infusion-potency", "jewel.ground-area",
                "jewel.shock-effect", "jewel.fire-dot-multiplier" },
                id => !id.StartsWith("jewel."));
            CheckItem("PT_Jewel_BloodSeal", new[] { "jewel.dot-multiplier" },
                id => !id.StartsWith("jewel.") || id == "jewel.infusion-potency" || id == "jewel.ground-area" || id == "jewel.shock-effect");

            // These two probe affixes are built in memory and are not taken from the catalogue.
            // Both are limited to "weapon" through AllowAll, and they differ only in their single
            // mod.
            PassiveTree.Loot.LootCatalog.AffixDef fresh = new PassiveTree.Loot.LootCatalog.AffixDef
            {
                Id = "probe.ground",
                AllowAll = new[] { "weapon" }
            }, absorb = new PassiveTree.Loot.LootCatalog.AffixDef { Id = "probe.absorb", AllowAll = new[] { "weapon" } };
            fresh.Mods.Add(new PassiveTree.Loot.LootCatalog.ModTemplate { Stat = Stat.AreaPct, Overs = new[] { Subject.GroundEffect } });
            absorb.Mods.Add(new PassiveTree.Loot.LootCatalog.ModTemplate { Stat = Stat.AbsorptionRatePct });
            ItemDrop.ItemData sword = Item("SwordIron"), staff = Item("StaffFireball"), sceptre = Item("PT_SceptrePious");
            if (sword != null && staff != null)
            {
                PassiveTree.Loot.ItemTags swordTags = PassiveTree.Loot.ItemTags.Of(sword), staffTags = PassiveTree.Loot.ItemTags.Of(staff);
                // If PT_SceptrePious is absent, legacy counts as true, so a missing sceptre does
                // not fail the check.
                bool legacy = sceptre == null || fresh.UsableOn(PassiveTree.Loot.ItemTags.Of(sceptre));
                // Expected pattern: the ground row fails on the sword and passes on the staff and
                // sceptre, and the absorption row fails on the sword and passes on the staff.
                Check(!fresh.UsableOn(swordTags) && fresh.UsableOn(staffTags) && !absorb.UsableOn(swordTags) && absorb.UsableOn(staffTags) && legacy,
                    string.Format("UsableOn: ground row sword {0}, staff {1}, sceptre {2}; absorption sword {3}, staff {4} (expected F T T F T)",
                    fresh.UsableOn(swordTags), fresh.UsableOn(staffTags), legacy, absorb.UsableOn(swordTags), absorb.UsableOn(staffTags)));
            }

            // Collects affixes in which every mod template is inert. Each template is tested with
            // its Shape's Overs when the shape has a non-empty list, and with its own Overs
            // otherwise.
            List<PassiveTree.Loot.LootCatalog.AffixDef> inert = PassiveTree.Loot.LootCatalog.Affixes
                .Where(d => d.Mods.Count > 0 && d.Mods.TrueForAll(t => PassiveTree.Loot.LootCatalog.Inert(t.Stat, t.Form,
                    t.HasShape && t.Shape.Overs != null && t.Shape.Overs.Length > 0 ? t.Shape.Overs : t.Overs))).ToList();
            // Inert affixes must never roll, so this list of inert affixes still marked Generation
            // has to be empty.
            string roll = string.Join(AgComma, inert.Where(d => d.Generation).Select(d => d.Id));
            // Control cases for Inert: increased shock and flat burning must not be inert, while
            // flat shock must be.
            bool plain = !PassiveTree.Loot.LootCatalog.Inert(new Mod(Stat.AilmentDamagePct, 0.2f) { Form = Form.Inc, Overs = new[] { Subject.Shock } })
                && !PassiveTree.Loot.LootCatalog.Inert(new Mod(Stat.AilmentDamagePct, 4f) { Form = Form.Flat, Overs = new[] { Subject.Burning } })
                && PassiveTree.Loot.LootCatalog.Inert(new Mod(Stat.AilmentDamagePct, 4f) { Form = Form.Flat, Overs = new[] { Subject.Shock } });
            Check(roll.Length == 0 && plain,
                string.Format("flat shock rows: {0} in the catalogue ({1}), still rolling: {2}; increased shock and flat burning are not inert {3}",
                inert.Count, string.Join(AgComma, inert.Select(d => d.Id)), roll.Length > 0 ? roll : AgNone, plain));

            // Clears the player and prints the pending rows before the combat part starts.
            Clear(p);
            Rows();

            yield return W(0.2f);

            // Spawns the dummy 2 units in front of the player, then waits 0.6 s so it is fully in
            // the scene.
            Character dummy = Mob(p, "Greyling", p.transform.position + p.transform.forward * 2f);
            yield return W(0.6f);
            // A missing Greyling skips this whole section and does not add to bad.
            if (dummy == null) Line("  Earth Remembers: SKIP, no Greyling");
            else
            {
                // With AI disabled and 5000 health, the dummy stays in place and survives
                // everything applied to it.
                MonsterAI ai = dummy.GetComponent<MonsterAI>();
                if (ai != null) ai.enabled = false;
                dummy.SetMaxHealth(5000f); dummy.SetHealth(5000f);
                // The burn's owner, 424242, differs from the player's id. This lets the layer
                // check below tell the original owner apart from the player who makes the ground.
                DamagingAilments.GiveFrom(Subject.Burning, dummy, null, 424242L, 400f);
                ShockAilment.Apply(dummy, p, 0.3f, 6f, -1);
                yield return W(0.2f);

                // Several EarthMemory patches may already exist, so the loop below keeps the valid
                // one with the highest Seq as the newest.
                JotunHeir.RememberProbe(p, dummy.transform.position, 3f);
                GroundPatch remembered = null;
                foreach (GroundPatch g in GroundEffects.All)
                    if (g != null && g.Valid && g.Source == GroundSource.EarthMemory)
                        if (remembered == null || g.Seq > remembered.Seq) remembered = g;

                if (remembered == null) Check(false, "Earth Remembers: no ground made");
                else
                {
                    // Both owners start at -1, so a missing layer fails its owner check. The shock
                    // layer is the Lightning layer with Control set, and chillKind holds its
                    // Effect.
                    long fireOwner = -1, chillOwner = -1; float chillKind = 0f;
                    for (int j = 0; j < remembered.LayerCount; j++)
                    {
                        GroundLayer pl = remembered.Layers[j];
                        if (pl.Type == GroundType.Fire && !pl.Control) fireOwner = pl.AilmentOwner;
                        if (pl.Type == GroundType.Lightning && pl.Control) { chillOwner = pl.AilmentOwner; chillKind = pl.Effect; }
                    }
                    Check(fireOwner == 424242L, string.Format("Earth Remembers: fire layer owner {0} (expected the original {1}, not the slammer {2})",
                        fireOwner, 424242L, remembered.Owner));
                    Check(Mathf.Abs(chillKind - 0.3f) < 0.01f && chillOwner == p.GetPlayerID(),
                        string.Format("Earth Remembers: shock layer strength {0:0.###} owner {1} (expected 0.3, {2})", chillKind, chillOwner, p.GetPlayerID()));
                    // Removes the direct shock and the lightning status effect. The reading taken
                    // after the wait can then only come from the ground.
                    ShockAilment.Clear(dummy);
                    dummy.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectLightning, true);

                    yield return W(0.6f);
                    float chill = ShockAilment.Current(dummy);
                    // 0.290 allows slight decay below the 0.3 strength that was applied.
                    Check(chill > 0.290f, string.Format("Earth Remembers: shock on the creature standing on it {0:0.###} (expected 0.3)", chill));
                }

                // Removes the dummy whether the ground checks passed or not.
                ZNetScene.instance.Destroy(dummy.gameObject);
            }

            Line("  affixes1027: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Does not reset bad or call ErrStart. Every result goes through Agony.
        /// </summary>
        public static IEnumerator PeakModsThen(Player p)
        {
            // Relative tolerance: with a plain hp loss of 100, a compared hp loss must lie within
            // 3.
            const float eps = 0.03f;
            // These mods are shared by all cases, and the cases differ only in which of them are
            // listed.
            Mod stun = new Mod(Stat.AilmentBuildPct, 50f) { Form = Form.Inc };
            Mod burn = AcFlat(Subject.Burning, 1f), crit = new Mod(Stat.CritChance, 1f),
                noCrit = new Mod(Stat.CritChance, -1f), noBonus = new Mod(Stat.CritNoBonus, 1f),
                rate = new Mod(Stat.CritMultiplierAsDot, 1f), only = new Mod(Stat.OnlyCritsAfflict, 1f),
                dmg = new Mod(Stat.CritDamagePct, 1f);
            // AgonyCase writes each case's result into the slot given by its index.
            AgonyResult[] one = new AgonyResult[6];
            yield return AgonyCase(p, one, 0, new[] { stun, burn, noCrit });
            yield return AgonyCase(p, one, 1, new[] { stun, burn, crit, noBonus });
            yield return AgonyCase(p, one, 2, new[] { stun, burn, noCrit, noBonus, rate, only });
            yield return AgonyCase(p, one, 3, new[] { stun, burn, crit, noBonus, rate, only });
            yield return AgonyCase(p, one, 4, new[] { stun, burn, crit, noBonus, rate, only, dmg });
            yield return AgonyCase(p, one, 5, new[] { stun, burn, crit });
            // If any case's dummy failed to spawn, one failure is reported and the test stops
            // before any comparison.
            Rows(); foreach (AgonyResult r in one) if (!r.Ok) { Agony(false, "a dummy did not spawn"); yield break; }

            Line(string.Format("  hp loss / burn left / ignite / chill: plain {0:0.#}/{1:0.#}/{2:0.##}/{3:0.##}; ",
                one[0].HpLoss, one[0].Burn, one[0].Ignite, one[0].Chill)
                + string.Format("crit+noBonus {0:0.#}/{1:0.#}; keystone non-crit {2:0.#}/{3:0.#}/{4:0.##}/{5:0.##}; ",
                one[1].HpLoss, one[1].Burn, one[2].HpLoss, one[2].Burn, one[2].Ignite, one[2].Chill)
                + string.Format("keystone crit {0:0.#}/{1:0.#}; +100% crit {2:0.#}/{3:0.#}; ordinary crit {4:0.#}/{5:0.#}",
                one[3].HpLoss, one[3].Burn, one[4].HpLoss, one[4].Burn, one[5].HpLoss, one[5].Burn));

            Agony(one[0].Burn > 0 && one[0].Ignite > 0 && one[0].Chill > 0,
                string.Format("without the keystone a non-crit ignites and chills: burn {0:0.#}, ignite {1:0.##}, chill {2:0.##}",
                one[0].Burn, one[0].Ignite, one[0].Chill));
            Agony(one[2].Burn == 0 && one[2].Ignite == 0 && one[2].Chill == 0 && one[2].HpLoss > 0,
                string.Format("keystone: a non-crit inflicts no ailment and still hits: burn {0:0.#}, ignite {1:0.##}, chill {2:0.##}, hp loss {3:0.#}",
                one[2].Burn, one[2].Ignite, one[2].Chill, one[2].HpLoss));
            Agony(Mathf.Abs(one[2].HpLoss - one[0].HpLoss) <= one[0].HpLoss * eps,
                string.Format("keystone non-crit hit damage unchanged: {0:0.#} vs {1:0.#}", one[2].HpLoss, one[0].HpLoss));
            // The ordinary crit in case 5 must deal over 1.3 times the plain hit, which shows that
            // crits normally do add hit damage.
            Agony(Mathf.Abs(one[3].HpLoss - one[0].HpLoss) <= one[0].HpLoss * eps && one[5].HpLoss > one[0].HpLoss * 1.3f,
                string.Format("keystone crit deals no extra hit damage: {0:0.#} vs non-crit {1:0.#} (ordinary crit {2:0.#})",
                one[3].HpLoss, one[0].HpLoss, one[5].HpLoss));
            Agony(one[1].Burn > 0 && Mathf.Abs(one[1].Burn - one[0].Burn) <= one[0].Burn * eps,
                string.Format("without the keystone a crit's burn is the ordinary one: {0:0.#} vs {1:0.#}", one[1].Burn, one[0].Burn));
            // x and y are burn ratios against the crit with no keystone, and a zero base burn
            // gives 0 instead of dividing by zero.
            float x = one[1].Burn > 0 ? one[3].Burn / one[1].Burn : 0f, y = one[1].Burn > 0 ? one[4].Burn / one[1].Burn : 0f;
            Agony(x >= 1.45f, string.Format("keystone crit: burn × crit multiplier = ×{0:0.###} (base multiplier 1.5 + crit damage rows)", x));
            // If x is 1.5, then y must be about 2.5, because +100% crit damage adds 1 to the
            // multiplier.
            Agony(Mathf.Abs(y - x - 1) <= 0.05f, string.Format("+100% crit multiplier adds ×1 to the burn: ×{0:0.###} -> ×{1:0.###}", x, y));

            ItemDrop.ItemData sledge = GiveRaw(p, "SledgeIron");
            if (sledge == null) { Agony(false, "no SledgeIron"); yield break; }
            // Waits up to 4 s for the sledge to be wielded. The cases below pass its skill type.
            yield return Wield(p, sledge, 4f);
            // Gives +100% crit damage restricted to two-handed, so it should apply only while the
            // sledge is held.
            Mod grip = new Mod(Stat.CritDamagePct, 1f) { Overs = new[] { Subject.TwoHanded } };
            AgonyResult[] two = new AgonyResult[2];
            Skills.SkillType skill = sledge.m_shared.m_skillType;
            yield return AgonyCase(p, two, 0, skill, new[] { stun, burn, crit, noBonus, rate, only });
            yield return AgonyCase(p, two, 1, skill, new[] { stun, burn, crit, noBonus, rate, only, grip });
            Rows(); Clear(p);
            // The expected z of 5/3 is 2.5 / 1.5: the base multiplier of 1.5 goes up by 1 from the
            // grip row, while hit damage must stay within eps.
            float z = two[0].Burn > 0 ? two[1].Burn / two[0].Burn : 0f;
            Agony(two[0].Ok && two[1].Ok && Mathf.Abs(two[1].HpLoss - two[0].HpLoss) <= two[0].HpLoss * eps
                && Mathf.Abs(z - 5f / 3f) <= 0.05f,
                string.Format("two-handed crit damage +100% with a sledge: burn {0:0.#} -> {1:0.#} (×{2:0.###}, expected ×{3:0.###}), hit {4:0.#} -> {5:0.#}",
                two[0].Burn, two[1].Burn, z, 5f / 3f, two[0].HpLoss, two[1].HpLoss));
        }

    }
}
