/*
 * Two self-test coroutines that each set up a scene around the player, run checks and print an ok
 * or FAIL line per check, counting failures in a local bad. ablazeCoroutine checks the kindling
 * staff's data, recipe and craft level. It then casts it once at three spawned greydwarfs while a
 * temporary Harmony postfix on Aoe.Awake is active, and compares the recorded blast radii and
 * health losses with one sixth of the vanilla StaffFireball radius. steelAblazeCoroutine applies a
 * row that converts half of blunt to fire. It checks Conversion directly per hit tag, then checks
 * real hits built by swing, SEMan.ModifyAttack, shield ram and thorns, and finally checks again
 * with the row removed. Both wrap their work in ErrStart/ErrStop and undo rows, spawns and
 * equipment before they finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator ablazeCoroutine(Player p)
        {
            // ErrStart must be matched by ErrStop on the way out, so both the early exit below and
            // the end of the coroutine call ErrStop.
            ErrStart();
            int bad = 0;
            var db = ObjectDB.instance;

            // 1. the item
            var proto = db.GetItemPrefab("PT_StaffKindling");
            // shared is null if the prefab is missing or has no ItemDrop; every later step reads
            // it, so the coroutine stops at the next check in that case.
            var shared = proto != null ? proto.GetComponent<ItemDrop>()?.m_itemData.m_shared : null;
            Check("item exists", shared != null, $"{"PT_StaffKindling"} in ObjectDB {proto != null}, name '{(shared != null ? Localization.instance.Localize(shared.m_name) : "-")}'");
            if (shared == null)
            {
                Line("  errors: " + ErrStop());
                yield break;
            }
            Check("staff category", shared.m_skillType == Skills.SkillType.ElementalMagic && CombatCategories.For(shared.m_skillType, true) == CombatCategory.Spell,
                $"skill {shared.m_skillType}, type {shared.m_itemType}, max quality {shared.m_maxQuality}"
                + " (expected ElementalMagic, spell)");
            // Mathf.Approximately only tolerates float rounding, so these are exact expectations:
            // fire 7, blunt 6, eitr 3 at quality 1.
            Check("numbers", Mathf.Approximately(shared.m_damages.m_fire, 7f) && Mathf.Approximately(shared.m_damages.m_blunt, 6f) && Mathf.Approximately(shared.m_attack.m_attackEitr, 3f),
                $"q1 {T1223Dmg(shared.m_damages)}; per level {T1223Dmg(shared.m_damagesPerLevel)}; eitr {shared.m_attack.m_attackEitr:0.#}, stamina {shared.m_attack.m_attackStamina:0.#}"
                + $" (expected blunt {6f}, fire {7f}, eitr {3f})");
            // The Spark Staff line is a reference print only, with no check, and it is skipped
            // when that prefab is absent.
            var spark = db.GetItemPrefab("PT_StaffSpark")?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
            if (spark != null) Line($"  t1223 for scale - Spark Staff: {T1223Dmg(spark.m_damages)}, eitr {spark.m_attack.m_attackEitr:0.#}");

            // 2. the kindling recipe
            var rec = db.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.gameObject.name == "PT_StaffKindling");
            // One entry per resource, e.g. "Wood x8 (+0/lvl)", joined with AgComma; "-" when no
            // recipe was found.
            string mats = rec != null ? string.Join(AgComma, rec.m_resources.Select(r => r.m_resItem.gameObject.name + " x" + r.m_amount + " (+" + r.m_amountPerLevel + "/lvl)")) : "-";
            // Compared index by index with StarterStaves.KindlingMats, so the recipe must match in
            // both count and order; the same materials in another order fail.
            bool expected = rec != null && rec.m_resources.Length == StarterStaves.KindlingMats.Length
                && StarterStaves.KindlingMats.Select((name, i) => rec.m_resources[i].m_resItem != null && rec.m_resources[i].m_resItem.gameObject.name == name).All(b => b);
            Check("recipe", rec != null && rec.m_craftingStation != null && rec.m_craftingStation.m_name == "$piece_workbench" && rec.m_minStationLevel == 1 && expected,
                $"station {rec?.m_craftingStation?.m_name}, level {rec?.m_minStationLevel}, {mats} (expected $piece_workbench, 1, Wood x8, Resin x6, Flint x2)");
            // 3. the crafted item's level
            var lvlOf = PassiveTree.Loot.CraftLevel.Of(proto.GetComponent<ItemDrop>().m_itemData);
            // Passes for any craft level at or below the Meadows biome level.
            Check("item level", lvlOf <= BiomeLevels.Of(Heightmap.Biome.Meadows),
                "craft level " + lvlOf + " (expected Meadows " + BiomeLevels.Of(Heightmap.Biome.Meadows) + ")");

            // 4. the vanilla explosion, for the record
            var before = T1223Vanilla();
            Line($"  t1223 vanilla StaffFireball before: damage {before.Item3:0.#}, eitr {before.Item4:0.#}, projectile {before.Item5} aoe {before.Item1:0.##}, explosion radius {before.Item2:0.##}");
            Check("same native projectile", shared.m_attack.m_attackProjectile != null && shared.m_attack.m_attackProjectile.name == before.Item5,
                $"kindling shoots {shared.m_attack.m_attackProjectile?.name} (expected the vanilla {before.Item5}; only the live instance is shrunk)");
            // Uses the larger of the two vanilla radii as the reference, and the staff's blast
            // must stay within a sixth of it; e.g. radii 2 and 3 give vanillaR 3 and small 0.5.
            float vanillaR = Mathf.Max(before.Item2, before.Item1);
            float small = vanillaR / 6f;
            var patch = new Harmony("pt.selftest.t1223");
            // Priority.Last puts this postfix after other postfixes on Aoe.Awake, so it sees the
            // radius they leave; UnpatchSelf in the finally removes only patches made under this
            // Harmony id.
            patch.Patch(AccessTools.Method(typeof(Aoe), "Awake"), postfix: new HarmonyMethod(typeof(SelfTest), nameof(T1223AoePost)) { priority = Priority.Last });
            // Cleared before the flag is set so only blasts from this test's cast are counted.
            t1223Blasts.Clear();
            t1223On = true;

            var made = new List<Character>();
            try
            {
                Clear(p); RcRelease();
                // The flat eitr row raises the pool so the staff's cost can be paid, and AddEitr
                // below fills it once the row is active.
                Rows(new[] { new Mod(Stat.MaxEitrFlat, 100f) });
                var staff = Give(p, "PT_StaffKindling");
                yield return Wield(p, staff, 4f);
                yield return RcWait(0.5f);
                p.AddEitr(100f);
                var fwd0 = RcOpen(p, 16f);
                var sideD = Vector3.Cross(Vector3.up, fwd0).normalized;
                var center = p.transform.position + fwd0 * 6f;
                // The far greydwarf must sit inside the vanilla radius but outside the small one;
                // with vanillaR 3 and small 0.5 this is max(2.1, 2.4) = 2.4 m.
                float miss = Mathf.Max(small + 1.6f, vanillaR * 0.8f);
                var gd = RcSpawn("Greydwarf", center, -fwd0);
                // The near greydwarf stands small + 0.3 m to the side of the target; the far one
                // stands miss metres to the other side.
                var gnear = RcSpawn("Greydwarf", center + sideD * (small + 0.3f), -fwd0);
                var gfar = RcSpawn("Greydwarf", center - sideD * miss, -fwd0);
                if (gd == null || gnear == null || gfar == null) { Line("  t1223 SKIP: no greydwarf"); yield break; }
                made.AddRange(new[] { gd, gnear, gfar });
                yield return RcWait(ArenaFlat);
                Still(made);
                // Put back on their marks after the settling wait and Still, so the distances
                // above hold when the cast lands.
                RcPut(gd, center);
                RcPut(gnear, center + sideD * (small + 0.3f));
                RcPut(gfar, center - sideD * miss);
                yield return RcWait(0.3f);
                // Baselines are read after placement, so the differences below count only the
                // cast's damage.
                float hd0 = gd.GetHealth();
                float hn0 = gnear.GetHealth();
                float hf0 = gfar.GetHealth();
                float eitr0 = p.GetEitr();
                RcLook(p, gd.GetCenterPoint() - ((Character)p).GetEyePoint());
                // Casting is logged but not checked; the checks rely on the health losses and
                // recorded blasts instead.
                bool casting = ((Humanoid)p).StartAttack(null, false);
                // 2.5 s gives the projectile time to fly the 6 m and explode before health is read
                // again.
                yield return RcWait(2.5f);
                float dHd = hd0 - gd.GetHealth();
                float dHn = hn0 - gnear.GetHealth();
                float dHf = hf0 - gfar.GetHealth();
                string blasts = t1223Blasts.Count == 0 ? AgNone : string.Join("; ", t1223Blasts.Select(b => b.Item1.x.ToString("0.0") + "," + b.Item1.z.ToString("0.0") + " r=" + b.Item2.ToString("0.##")));
                Line($"  t1223 cast started {casting}, eitr {eitr0:0.#} -> {p.GetEitr():0.#} (spent {(eitr0 - p.GetEitr()):0.#}, expected about {3f}); explosions: {blasts}");
                // Every recorded blast must be within small (plus 0.001 for rounding), and at
                // least one must exist, or the check fails.
                Check("explosion is small", t1223Blasts.Count > 0 && t1223Blasts.All(b => b.Item2 <= small + 0.001f),
                    $"radius {(t1223Blasts.Count > 0 ? t1223Blasts.Max(b => b.Item2).ToString("0.##") : "-")} vs vanilla {vanillaR:0.##} (expected <= {small:0.##})");
                Check("target hit", dHd > 0f, $"target -{dHd:0.#} hp");
                Check("neighbour in the small radius hit", dHn > 0f, $"neighbour {(small + 0.3f):0.##} m beside the target -{dHn:0.#} hp (expected > 0)");
                // 0.01 hp allows for float noise while still requiring the far greydwarf to take
                // no real damage.
                Check("far one untouched", dHf <= 0.01f, $"greydwarf {miss:0.##} m beside (inside vanilla {vanillaR:0.##}, outside {small:0.##}) -{dHf:0.#} hp (expected 0)");
                yield return Shot("t1223-kindling", 0.05f);
            }
            finally
            {
                // The finally also runs on the SKIP exit inside the try, so the flag is cleared,
                // the patch removed, the spawns gone and the rows emptied on both paths.
                t1223On = false;
                patch.UnpatchSelf();
                Gone(made);
                Rows(Array.Empty<Mod>());
            }

            // Reading the vanilla numbers again after unpatching shows the test changed only the
            // live explosion, not the vanilla StaffFireball values.
            var after = T1223Vanilla();
            Check("vanilla StaffFireball unchanged", Mathf.Approximately(before.Item1, after.Item1) && Mathf.Approximately(before.Item2, after.Item2) && Mathf.Approximately(before.Item3, after.Item3) && Mathf.Approximately(before.Item4, after.Item4),
                $"after: damage {after.Item3:0.#}, eitr {after.Item4:0.#}, projectile aoe {after.Item1:0.##}, explosion radius {after.Item2:0.##}");

            Line("  t1223 kindling staff: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());

            // Local helper that adds to the enclosing bad on failure and prints one aligned result
            // line.
            void Check(string name, bool ok, string detail)
            {
                if (!ok) bad++;
                Line((ok ? "  ok   " : "  FAIL ") + name + ": " + detail);
            }
        }

        // --- the Steel Ablaze claim ---

        private static IEnumerator steelAblazeCoroutine(Player p)
        {
            ErrStart();
            // Starts from a cleared state before the rows and gear below are applied.
            Clear(p); RcRelease();
            int bad = 0;
            // The checks below expect this row to move 50 of 100 blunt into fire on swing, strike
            // and slam hits only, and to leave aftershock, phantom, blast, thorns and no-action
            // hits unconverted.
            var attackRow = new Mod(Stat.Conversion, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Blunt, Subject.Fire, Subject.Attack } };
            var buckler = RcEquip(p, "ShieldBronzeBuckler");
            var clubItem = RcEquip(p, "Club");
            // MasteryBlock1 stays in every Rows call below; only the conversion and thorns rows
            // change between steps.
            Rows(new[] { new Mod(Stat.MasteryBlock1, 1f), attackRow });
            // Waits for the rows to reach Progress.Current.Stats before they are read.
            yield return RcWait(0.4f);
            var st = Progress.Current.Stats;
            // Leaving here skips the cleanup at the end, so the rows, the buckler and the error
            // capture are undone here.
            if (clubItem == null)
            {
                Line("  t1224 SKIP: no club; errors in log: " + ErrStop());
                Rows(Array.Empty<Mod>());
                if (buckler != null) p.UnequipItem(buckler, true);
                yield break;
            }

            var profile = WeaponAffixes.For(clubItem, false, false, null);
            // Each case is a label, a hit tag and the fire expected from 100 blunt; blunt is
            // expected to fall by the same amount.
            var cases = new[]
            {
                ("club swing (attack)", HitTag.None, 50f),
                ("strike of the swing", HitTag.Strike, 50f),
                ("slam (attack)", HitTag.Slam, 50f),
                ("aftershock", HitTag.Aftershock, 0f),
                ("phantom strike", HitTag.Phantom, 0f),
                ("melee blast", HitTag.Area | HitTag.Blast, 0f),
            };
            foreach (var (label, tag, fire) in cases)
            {
                var dmg = new HitData.DamageTypes { m_blunt = 100f };
                Conversion.Hit(ref dmg, st, HitContext.Building(profile, false, false, false, tag));
                // A 0.5 tolerance on both parts, which also requires blunt plus fire to stay at
                // about 100.
                Check("Conversion.Hit 100 blunt, " + label, Mathf.Abs(dmg.m_fire - fire) < 0.5f && Mathf.Abs(dmg.m_blunt - (100f - fire)) < 0.5f,
                    $"blunt {dmg.m_blunt:0.#}, fire {dmg.m_fire:0.#} (expected blunt {100f - fire:0}, fire {fire:0})");
            }
            var plain = new HitData.DamageTypes { m_blunt = 100f };
            // A null context stands for a source with no action, which must get no fire.
            Conversion.Hit(ref plain, st, null);
            Check("Conversion.Hit 100 blunt, no action (non-attack source)", plain.m_fire < 0.01f, $"blunt {plain.m_blunt:0.#}, fire {plain.m_fire:0.#} (expected 100 / 0)");
            var thornDmg = Conversion.Thorns(100f, st);
            Check("Conversion.Thorns(100)", thornDmg.m_fire < 0.01f, $"pierce {thornDmg.m_pierce:0.#}, blunt {thornDmg.m_blunt:0.#}, fire {thornDmg.m_fire:0.#} (expected fire 0 - thorns are not an attack)");

            var fwd = RcOpen(p, 16f);
            // The greydwarf is spawned 2.2 m ahead, within reach of the club.
            var g = RcSpawn("Greydwarf", p.transform.position + fwd * 2.2f, -fwd);
            if (g == null)
            {
                Line("  t1224 SKIP: no greydwarf; errors in log: " + ErrStop());
                Rows(Array.Empty<Mod>()); RcRelease();
                p.UnequipItem(clubItem, true);
                if (buckler != null) p.UnequipItem(buckler, true);
                yield break;
            }
            var made = new List<Character> { g };
            yield return RcWait(ArenaFlat);
            Tough(made); Calm(made);
            RcPut(g, p.transform.position + fwd * 2.2f);
            RcLook(p, fwd);
            // A copy of the club's attack, given the player and weapon, so SwingHit can build hits
            // without changing the item's shared attack.
            var blow = clubItem.m_shared.m_attack.Clone();
            blow.m_character = p; blow.m_weapon = clubItem;
            var pure = Blow(HitTag.None);
            // A share of 0.50 means fire equals blunt, i.e. half the blunt was converted.
            Check("club swing hit", Mathf.Abs(T1224Share(pure) - 0.5f) < 0.03f, $"{D(pure)}, fire share {T1224Share(pure):0.00} (expected fire = blunt, share 0.50)");

            // the path the vanilla hits take: SEMan.ModifyAttack.
            var sweep = new HitData { m_hitType = HitData.HitType.PlayerHit, m_skill = Skills.SkillType.Clubs, m_point = g.GetCenterPoint(), m_dir = fwd, m_hitCollider = g.GetComponent<Collider>() };
            // This hit carries no HitTag and reaches conversion only through SEMan.ModifyAttack,
            // the route the vanilla hits take.
            sweep.m_damage.m_blunt = SweepRadius;
            sweep.SetAttacker(p);
            p.GetSEMan().ModifyAttack(Skills.SkillType.Clubs, ref sweep);
            Check("vanilla-style swing (SEMan.ModifyAttack, 40 blunt)", Mathf.Abs(T1224Share(sweep) - 0.5f) < 0.03f, $"{D(sweep)}, fire share {T1224Share(sweep):0.00} (expected 0.50)");

            var after = Blow(HitTag.Aftershock);
            Check("aftershock hit", T1224Share(after) < 0.01f && after.m_damage.m_blunt > 0f, D(after) + " (expected fire 0 - not an attack hit)");

            var blast = Blow(HitTag.Area | HitTag.Blast);
            Check("melee blast hit", T1224Share(blast) < 0.01f && blast.m_damage.m_blunt > 0f, D(blast) + " (expected fire 0 - not an attack hit)");

            float rawRam;
            // TestRamBlow returns the sent hit and gives the unconverted blunt through rawRam; a
            // null hit fails the check.
            var ram = ShieldOps.TestRamBlow(p, g, out rawRam);
            Check("shield ram", ram != null && Mathf.Abs(T1224Share(ram) - 0.5f) < 0.03f, $"raw blunt {rawRam:0.#}; sent {D(ram)}, fire share {T1224Share(ram):0.00} (expected fire = blunt, share 0.50)");

            // thorns: fire must never appear, and it is never an attack hit.
            Rows(new[] { new Mod(Stat.MasteryBlock1, 1f), attackRow, new Mod(Stat.Thorns, 100f) { Form = Form.Flat } });
            yield return RcWait(0.3f);
            // Stats are read again after the wait so the thorns row is included.
            st = Progress.Current.Stats;
            var th = new HitData();
            Combat.Thorns.Fill(th, Combat.Thorns.Amount(st), st);
            Check("thorns hit", th.m_damage.m_fire < 0.01f && !HitKinds.IsAttackHit(th),
                $"blunt {th.m_damage.m_blunt:0.#}, pierce {th.m_damage.m_pierce:0.#}, fire {th.m_damage.m_fire:0.#}, IsAttackHit {HitKinds.IsAttackHit(th)} (expected fire 0, False)");
            // Removing the conversion row must remove the fire, which shows the row was its only
            // source.
            Rows(new[] { new Mod(Stat.MasteryBlock1, 1f) });
            yield return RcWait(0.3f);
            var gone = Blow(HitTag.None);
            Check("club swing without the row", T1224Share(gone) < 0.01f, D(gone) + " (expected fire 0)");

            // Clean-up is the same as the SKIP branches above, plus removing the greydwarf.
            Rows(Array.Empty<Mod>()); Gone(made); RcRelease();
            if (clubItem != null) p.UnequipItem(clubItem, true);
            if (buckler != null) p.UnequipItem(buckler, true);
            Line($"  t1224 Steel Ablaze: {bad} failed check(s); errors in log: {ErrStop()}");

            void Check(string name, bool ok, string detail)
            {
                if (!ok) bad++;
                Line((ok ? "  ok   " : "  FAIL ") + name + ": " + detail);
            }

            // Each call builds a fresh hit from the copied attack against g along fwd, with the
            // given tag.
            HitData Blow(HitTag tag) => SwingHit(blow, g, fwd, tag);
        }
    }
}
