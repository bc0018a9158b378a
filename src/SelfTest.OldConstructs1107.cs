/*
 * Runs one coroutine that checks how construct stat rows act in play. It covers lifetime, a
 * lifetime row aimed at one kind, slower decay, a ballista snapshot, a placed crystal's durability
 * and run-out, construct damage, ailment build-up and a built ballista's hit limit and inherited
 * defences. Each step sets its own rows, yields, then reads values and compares them with
 * multiples of baselines taken earlier. The helper object s carries the player, the dummy foe and
 * the stats across steps. acBad is zeroed first and reported in the closing line, and every
 * spawned object and given item is removed before that line.
 */
using BepInEx.Configuration;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// The steps run in a fixed order: later steps reuse the dummy in s.foe and the baselines
        /// read under empty rows.
        /// </summary>
        private static IEnumerator acY(Player p)
        {
            SelfTest.agw s = new SelfTest.agw();
            s.p = p;
            SelfTest.ErrStart();
            // Every step puts its own mods in. Starting with a clean slate keeps each reading
            // to exactly the mods the step wants.
            SelfTest.acBad = 0;
            SelfTest.Clear(p);
            // An empty array means no mods. The same pair of calls closes the test, so no rows
            // outlive it.
            SelfTest.Rows(Array.Empty<Mod>());
            yield return SelfTest.ToArena(p);

            p.SetGodMode(true);
            Vector3 forward = p.transform.forward;
            // This is where the crystal is placed later. The spot is worked out once, before the
            // player turns or moves.
            Vector3 crystalSpot = SelfTest.Ground(p.transform.position + forward * 5f);

            // The flat 50%.
            float sporeBase = s.qxl(CreatedKind.Spore);
            float crystalBase = s.qxl(CreatedKind.IceCrystal);
            float shardBase = s.qxl(CreatedKind.ArmourShard);
            SelfTest.Rows(new[] { SelfTest.fps(Stat.EffectDurationPct, 0.5f, Form.Inc) });
            yield return SelfTest.W(0.2f);
            float spore = s.qxl(CreatedKind.Spore);
            float crystal = s.qxl(CreatedKind.IceCrystal);
            float shard = s.qxl(CreatedKind.ArmourShard);
            SelfTest.Ac(SelfTest.fpr(spore, sporeBase * 1.5f, 0.06f) && SelfTest.fpr(crystal, crystalBase * 1.5f, 0.06f) && SelfTest.fpr(shard, shardBase * 1.5f, 0.06f), string.Format("+50% construct lifetime: spore {0:0.#}->{1:0.#}, crystal {2:0.#}->{3:0.#}, shard {4:0.#}->{5:0.#}", sporeBase, spore, crystalBase, crystal, shardBase, shard));

            // And the same, pointed at one kind only.
            SelfTest.Rows(new[] { new Mod(Stat.EffectDurationPct, 0.5f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.IceCrystal } } });
            yield return SelfTest.W(0.2f);
            SelfTest.Ac(SelfTest.fpr(s.qxl(CreatedKind.IceCrystal), crystalBase * 1.5f, 0.06f) && SelfTest.fpr(s.qxl(CreatedKind.Spore), sporeBase, 0.06f), string.Format("+50% for ice crystals only: crystal {0:0.#}, spore {1:0.#}", s.qxl(CreatedKind.IceCrystal), s.qxl(CreatedKind.Spore)));

            // Slower decay makes a construct last longer, and it stacks with the lifetime.
            SelfTest.Rows(new[] { SelfTest.fps(Stat.DurabilityLossPct, -0.5f, Form.Inc) });
            yield return SelfTest.W(0.2f);
            float slowDecay = s.qxl(CreatedKind.IceCrystal);
            SelfTest.Rows(new[] { SelfTest.fps(Stat.DurabilityLossPct, -0.5f, Form.Inc), SelfTest.fps(Stat.EffectDurationPct, 0.5f, Form.Inc) });
            yield return SelfTest.W(0.2f);
            float slowDecayLonger = s.qxl(CreatedKind.IceCrystal);
            SelfTest.Ac(SelfTest.fpr(slowDecay, crystalBase * 2f, 0.06f) && SelfTest.fpr(slowDecayLonger, crystalBase * 3f, 0.06f), string.Format("50% reduced decay doubles the time {0:0.#} (x2), with +50% lifetime it multiplies {1:0.#} (x3)", slowDecay, slowDecayLonger));

            // The weapon rows and their sign.
            ItemDrop.ItemData crossbow = SelfTest.Give(p, "CrossbowArbalest");
            yield return SelfTest.W(0.2f);
            if (crossbow != null)
            {
                SelfTest.Rows(Array.Empty<Mod>());
                yield return SelfTest.W(0.2f);
                Ballista.Snapshot before = Ballista.Take(p, crossbow, null);
                SelfTest.Rows(new[]
                {
                    SelfTest.fps(Stat.CraftDurabilityPct, 0.5f, Form.Inc),
                    SelfTest.fps(Stat.EffectDurationPct, 0.5f, Form.Inc),
                    SelfTest.fps(Stat.DurabilityLossPct, -0.5f, Form.Inc),
                });
                yield return SelfTest.W(0.2f);
                Ballista.Snapshot after = Ballista.Take(p, crossbow, null);
                // Durability gets only the +50% craft row, so it is expected at x1.5. Lifetime
                // combines +50% with halved decay, so it is expected at x3, as for the crystal.
                SelfTest.Ac(SelfTest.fpr(after.Durability, before.Durability * 1.5f, 0.6f) && SelfTest.fpr(after.Lifetime, before.Lifetime * 3f, 0.06f), string.Format("ballista with construct rows: durability {0:0}->{1:0}, lifetime {2:0.#}->{3:0.#}", before.Durability, after.Durability, before.Lifetime, after.Lifetime));
                p.GetInventory().RemoveItem(crossbow);
            }
            else
                SelfTest.Ac(false, "no crossbow");

            // A placed crystal really is sturdier.
            SelfTest.Rows(new[] { SelfTest.fps(Stat.CraftDurabilityPct, 0.5f, Form.Inc) });
            yield return SelfTest.W(0.2f);
            // The stored max on the placed crystal must be the tunable base times 1.5. Current
            // health may not exceed that max, apart from 0.01 of slack.
            float baseDurability = Tunables.Of("crystal.durability");
            CreatedTarget placed = CreatedTargets.Create(CreatedKind.IceCrystal, crystalSpot, 10f, p);
            yield return SelfTest.W(0.1f);
            ZDO placedZdo = placed.View.GetZDO();
            SelfTest.Ac(SelfTest.fpr(placedZdo.GetFloat("pt.ct.max", 0f), baseDurability * 1.5f, 0.1f) && placedZdo.GetFloat(ZDOVars.s_health, 0f) <= baseDurability * 1.5f + 0.01f, string.Format("crystal durability with +50%: {0:0.#}/{1:0.#} (base {2:0})", placedZdo.GetFloat(ZDOVars.s_health, 0f), placedZdo.GetFloat("pt.ct.max", 0f), baseDurability));

            // And it runs out, at its own time.
            float started = Time.time;
            yield return SelfTest.W(3f);
            // If placed is null, the -1 sentinel can never match a fraction between 0 and 1, so
            // the check fails.
            float left = placed != null ? placedZdo.GetFloat(ZDOVars.s_health, 0f) / placedZdo.GetFloat("pt.ct.max", 0f) : -1f;
            // Only the durability row is set here, so lifetime keeps its base. With a 10 s base,
            // after 3 s about 1 − 3/10 = 70% should be left even though the max is 1.5 times
            // larger.
            float expected = 1f - (Time.time - started) / crystalBase;
            SelfTest.Ac(SelfTest.fpr(left, expected, 0.1f), string.Format("it runs out: {0:P0} after {1:0.0} s (expected {2:P0})", left, Time.time - started, expected));
            if (placed != null)
                ZNetScene.instance.Destroy(placed.gameObject);
            yield return SelfTest.W(0.2f);

            // A construct's hits take the damage bonus.
            s.foe = SelfTest.C1029Dummy(p, 5f);
            yield return SelfTest.W(0.3f);
            if (s.foe != null)
            {
                SelfTest.agx dmgOut = new SelfTest.agx();
                // −70% lifetime turns a 10 s crystal into a 3 s one, so the burst comes quickly.
                SelfTest.Rows(new[] { SelfTest.fps(Stat.EffectDurationPct, -0.7f, Form.Inc) });
                yield return SelfTest.W(0.2f);

                dmgOut.plain = 0f;
                dmgOut.strong = 0f;
                // burstLife is read once under the first rows, and both runs use it, so they last
                // the same time and their totals compare fairly.
                float burstLife = s.qxl(CreatedKind.IceCrystal);
                yield return s.qxn(burstLife, dmgOut.qxp);
                SelfTest.Rows(new[] { SelfTest.fps(Stat.EffectDurationPct, -0.7f, Form.Inc), SelfTest.fps(Stat.DamagePct, 0.5f, Form.Inc) });
                yield return SelfTest.W(0.2f);
                yield return s.qxn(burstLife, dmgOut.qxq);
                // The ratio must be about 1.5. Mathf.Max keeps the division finite if plain stays
                // 0, and the plain > 0 test fails that case anyway.
                SelfTest.Ac(dmgOut.plain > 0f && SelfTest.fpr(dmgOut.strong / Mathf.Max(0.01f, dmgOut.plain), 1.5f, 0.12f), string.Format("burst at zero hits, construct damage counts: {0:0.#} -> {1:0.#} with +50% (x{2:0.##})", dmgOut.plain, dmgOut.strong, dmgOut.strong / Mathf.Max(0.01f, dmgOut.plain)));
            }
            else
                SelfTest.Ac(false, "no dummy");

            // A construct's ailment build-up rides the hits it lands, and only those.
            s.stats = Progress.Current?.Stats;
            SelfTest.Rows(new[] { SelfTest.fps(Stat.AilmentBuildPct, 0.5f, Form.Inc, Subject.Ailment) });
            yield return SelfTest.W(0.2f);
            // Stats are read again after the rows change. Only this second read feeds the captures
            // below.
            s.stats = Progress.Current?.Stats;
            // Burst hits, living-weapon hits and ballista hits must each pick up the +50%, even
            // though different ailments (Burning, Shock) are read. A plain HitData captured with
            // Subjects.None stands for the player's own blow and must show 0.
            float burstBuild = s.qxo(SelfTest.fpt(HitTag.Created));
            float livingBuild = s.qxo(SelfTest.fpt(HitTag.LivingSteel));
            HitData ownHit = new HitData();
            CrossAilments.Capture(s.foe, ownHit, s.stats, Subjects.None);
            float ownBuild = CrossAilments.Read(ownHit, Stat.AilmentBuildPct, Subject.Burning);
            HitData ballistaHit = new HitData();
            Ballista.CaptureAilments(s.foe, ballistaHit);
            float ballistaBuild = CrossAilments.Read(ballistaHit, Stat.AilmentBuildPct, Subject.Shock);
            SelfTest.Ac(
                SelfTest.fpr(burstBuild, 0.5f, 0.06f) && SelfTest.fpr(livingBuild, 0.5f, 0.06f) && SelfTest.fpr(ballistaBuild, 0.5f, 0.06f)
                    && SelfTest.fpr(ownBuild, 0f, 0.06f),
                string.Format(
                    "ailment build-up rides construct hits: burst {0:0.##}, living weapon {1:0.##}, ballista {2:0.##}, the player's own blow {3:0.##}",
                    burstBuild, livingBuild, ballistaBuild, ownBuild));
            // And so does the flat chance.
            SelfTest.Rows(new[] { SelfTest.fps(Stat.AilmentBuildPct, 0.04f, Form.Flat, Subject.Ailment) });
            yield return SelfTest.W(0.2f);
            s.stats = Progress.Current?.Stats;
            HitData flt = SelfTest.fpt(HitTag.Created);
            CrossAilments.Capture(s.foe, flt, s.stats, Subjects.None);
            SelfTest.Ac(SelfTest.fpr(CrossAilments.ReadFlat(flt, Subject.Bleeding), 0.04f, 0.005f), string.Format("flat ailment chance rides it too: {0:0.###}", CrossAilments.ReadFlat(flt, Subject.Bleeding)));

            // The ballista.
            SelfTest.agy bal = new SelfTest.agy();
            bal.qxr = s;
            ItemDrop.ItemData bo = SelfTest.Give(bal.qxr.p, "CrossbowArbalest");
            yield return SelfTest.W(0.2f);
            Ballista.TestNoDrain = true;
            // Any of the player's own are torn down first, so a stray one in the arena
            // cannot take the shot; nobody else's is.
            Piece ln = Ballista.PiecePrefab.GetComponent<Piece>();
            // The loop walks a copy from ToArray, so Destroy calls made during it cannot disturb
            // the enumeration. Only pieces whose Builder matches the player's ID are removed.
            foreach (BallistaPiece old in BallistaPiece.All.ToArray())
            {
                if (old != null && old.Builder == bal.qxr.p.GetPlayerID())
                    ZNetScene.instance.Destroy(old.gameObject);
            }
            yield return SelfTest.W(0.4f);
            bal.spot = SelfTest.Ground(bal.qxr.p.transform.position + bal.qxr.p.transform.forward * 4f);
            bal.qxr.p.PlacePiece(ln, bal.spot, Quaternion.LookRotation(bal.qxr.p.transform.forward), false, false);
            yield return SelfTest.W(0.3f);
            // The newest entry passing bal.qxs becomes the ballista under test. Without it, or
            // without a dummy, the step fails and cleans up.
            bal.bp = BallistaPiece.All.LastOrDefault(bal.qxs);
            if (bal.bp == null || bal.qxr.foe == null)
            {
                SelfTest.Ac(false, "no ballista set up");
                foreach (BallistaPiece gr in BallistaPiece.All.ToArray())
                {
                    if (gr != null && gr.Builder == bal.qxr.p.GetPlayerID())
                        ZNetScene.instance.Destroy(gr.gameObject);
                }
            }
            else
            {
                // d bundles the piece's WearNTear, its ZDO and its max health. It is passed by ref
                // to every damage probe below.
                SelfTest.agz d = default(SelfTest.agz);
                d.wnt = bal.bp.GetComponent<WearNTear>();
                d.zd = bal.bp.GetComponent<ZNetView>().GetZDO();
                d.max = bal.bp.MaxHealth;
                float smallTaken = bal.qxu(10f, ref d);
                float bigHit = d.max * LumShare;
                float bigTaken = bal.qxu(bigHit, ref d);
                // With no rows set, a hit of max × LumShare must take more than half the max. The
                // 10-point hit is kept as a reference for later.
                SelfTest.Ac(bigTaken > d.max * 0.5f, string.Format("ballista without the options: a {0:0} hit took {1:0.#} of {2:0} (the game's own damage, {3:0.#} from a 10 hit)", bigHit, bigTaken, d.max, smallTaken));

                // With the limit on it, the same hit is cut down to the limit.
                SelfTest.Rows(new[] { new Mod(Stat.MaxHitLoss, 1f, false) { Overs = new Subject[] { Subject.Construct } } });
                yield return SelfTest.W(0.3f);
                float limitedTaken = bal.qxu(bigHit, ref d);
                float limit = d.max * Tunables.Of("construct.hit-limit");
                SelfTest.Ac(SelfTest.fpr(limitedTaken, limit, 0.5f), string.Format("ballista with the limit: {0:0} took {1:0.#} (the limit {2:0.#})", bigHit, limitedTaken, limit));
                SelfTest.Ac(SelfTest.fpr(bal.qxu(10f, ref d), smallTaken, 0.05f), "ballista with the limit: a small hit is left alone");

                // The builder wears a body piece and a pair of legs, so both pieces count.
                ItemDrop.ItemData chest = SelfTest.Give(bal.qxr.p, "ArmorIronChest");
                if (chest != null)
                    bal.qxr.p.EquipItem(chest, false);
                ItemDrop.ItemData legs = SelfTest.Give(bal.qxr.p, "ArmorIronLegs");
                if (legs != null)
                    bal.qxr.p.EquipItem(legs, false);
                yield return SelfTest.W(0.3f);

                // Inherit-defences takes the builder's armour and shield pool as well.
                SelfTest.Rows(new[] { new Mod(Stat.InheritDefences, 1f, false) { Overs = new Subject[] { Subject.Construct } }, new Mod(Stat.ShieldFlat, 60f, false) { Form = Form.Flat } });
                yield return SelfTest.W(0.5f);
                float pool = EnergyShield.Max;
                float ownShield = EnergyShield.Current;
                // Fill runs before the expectation is built, so the piece already holds the
                // inherited values when it is hit.
                bal.bp.Defences.Fill(bal.bp);
                float armour = ArmorEffect.Against(bal.qxr.p, Progress.Current?.Stats, bal.qxr.foe);
                HitData fakeHit = new HitData();
                fakeHit.m_damage.m_blunt = 300f;
                HitData.DamageModifier modifier;
                // The expectation is built in the game's own order. First the piece's resistances,
                // then the builder's armour against the dummy, then the pool is subtracted, with a
                // floor of 0. For example, if armour leaves 120 and the pool is 60, 60 is
                // expected.
                fakeHit.ApplyResistance(d.wnt.m_damages, out modifier);
                float resisted = fakeHit.GetTotalDamage();
                float armoured = HitData.DamageTypes.ApplyArmor(resisted, armour);
                float taken = bal.qxu(300f, ref d);
                float expectedTaken = Mathf.Max(0f, armoured - pool);
                // The builder's EnergyShield.Current must not move, so the ballista's hit does not
                // draw from the builder's own shield.
                SelfTest.Ac(armour > 0f && pool > 0f
                    && SelfTest.fpr(taken, expectedTaken, 0.5f)
                    && SelfTest.fpr(EnergyShield.Current, ownShield, 0.01f),
                    string.Format(
                        "ballista with inherited defences: 300 raw, {0:0.#} after its resistances, {1:0.#} after armour {2:0.#}, pool {3:0.#}: took {4:0.#} (expected {5:0.#}); the builder's own shield {6:0.#} -> {7:0.#}",
                        resisted, armoured, armour, pool, taken, expectedTaken, ownShield, EnergyShield.Current));
                yield return SelfTest.W(0.5f);

                // What the world is handed: both bars through Constructs.Shown, and the hover.
                float shownHealth, shownShield;
                // Shown must return true with the shield near the pool, and the turret's hover
                // text must include "Rune shield".
                SelfTest.Ac(
                    Constructs.Shown(d.zd, out shownHealth, out shownShield) && SelfTest.fpr(shownShield, pool, 0.5f)
                        && bal.bp.Turret.GetHoverText().Contains("Rune shield"),
                    string.Format("ballista: the shield is published {0:0.#}/{1:0.#} and the hover shows it",
                        shownHealth, shownShield));

                // After the rows are cleared, the big hit must take what it took at the start, so
                // the options leave nothing behind on the piece.
                SelfTest.Rows(Array.Empty<Mod>());
                yield return SelfTest.W(0.5f);
                SelfTest.Ac(SelfTest.fpr(bal.qxu(bigHit, ref d), bigTaken, 0.5f), "ballista without the options again: nothing changes");

                // The builder's ballistas are torn down here, and the armour is taken off and
                // removed from the inventory.
                foreach (BallistaPiece gr in BallistaPiece.All.ToArray())
                {
                    if (gr != null && gr.Builder == bal.qxr.p.GetPlayerID())
                        ZNetScene.instance.Destroy(gr.gameObject);
                }
                if (chest != null)
                {
                    bal.qxr.p.UnequipItem(chest, false);
                    bal.qxr.p.GetInventory().RemoveItem(chest);
                }
                if (legs != null)
                {
                    bal.qxr.p.UnequipItem(legs, false);
                    bal.qxr.p.GetInventory().RemoveItem(legs);
                }
                yield return SelfTest.W(0.3f);
            }
            // The crossbow and the dummy are removed after either branch, since both were created
            // before the branch.
            if (bo != null)
                bal.qxr.p.GetInventory().RemoveItem(bo);
            if (s.foe != null)
                ZNetScene.instance.Destroy(s.foe.gameObject);

            // The player is cleared and the rows emptied before the summary, so the next test
            // starts from nothing. The line prints OK when acBad is 0, otherwise the failure
            // count.
            SelfTest.Clear(p);
            SelfTest.Rows(Array.Empty<Mod>());
            SelfTest.Line("  constructs1107: " + (SelfTest.acBad == 0 ? "OK" : SelfTest.acBad + " FAIL(s)") + "; errors: " + SelfTest.ErrStop());
        }
    }
}
