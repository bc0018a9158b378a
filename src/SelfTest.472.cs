/*
 * Two coroutine steps run live in-game checks and write each result and a closing summary to the
 * log through Check and Line; ErrStart and ErrStop bracket each step so its last line can report
 * the errors logged meanwhile. The kindling step reads the staff's shared data and recipe from
 * ObjectDB and records a baseline of the vanilla fireball. It then casts at three greydwarfs while
 * a temporary Harmony postfix on Aoe.Awake collects every explosion, and re-reads the baseline
 * afterwards to show the vanilla prefab kept its values. The Steel Ablaze step runs fixed
 * 100-blunt hits through Conversion for each hit tag, then builds swing, ram and thorns hits
 * against a spawned greydwarf. Both steps install modifier rows with Rows(...) and clear them with
 * Rows().
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    private static IEnumerator T1223Step(Player p)
    {
        ErrStart();
        int bad = 0;

        // Task 1223: Kindling Staff - a starter fire staff: blunt 6, fire 7, 3 eitr a cast. It shoots the
        // vanilla StaffFireball; only the live explosion it spawns is shrunk.
        ObjectDB odb = ObjectDB.instance;
        GameObject sgo = odb.GetItemPrefab("PT_StaffKindling");
        // The null-conditional chain turns a missing prefab or a missing ItemDrop into a null s,
        // so the check below fails instead of throwing.
        ItemDrop.ItemData.SharedData s = sgo != null ? sgo.GetComponent<ItemDrop>()?.m_itemData.m_shared : null;
        Check("item exists", s != null, $"{"PT_StaffKindling"} in ObjectDB {sgo != null}, name '{(s != null ? Localization.instance.Localize(s.m_name) : "-")}'");
        // Every later check reads s, so the step stops here; the errors line is still written so
        // each ErrStart gets its ErrStop.
        if (s == null) { Line("  errors: " + ErrStop()); yield break; }

        // It is a staff: ElementalMagic skill and the Spell category.
        Check("staff category", s.m_skillType == Skills.SkillType.ElementalMagic && CombatCategories.For(s.m_skillType, true) == CombatCategory.Spell, $"skill {s.m_skillType}, type {s.m_itemType}, max quality {s.m_maxQuality} (expected ElementalMagic, spell)");
        // The floats are compared with Approximately; per-level damage and stamina are printed for
        // context but are not part of the pass condition.
        Check("numbers", Mathf.Approximately(s.m_damages.m_fire, 7f) && Mathf.Approximately(s.m_damages.m_blunt, 6f) && Mathf.Approximately(s.m_attack.m_attackEitr, 3f), $"q1 {T1223Dmg(s.m_damages)}; per level {T1223Dmg(s.m_damagesPerLevel)}; eitr {s.m_attack.m_attackEitr:0.#}, stamina {s.m_attack.m_attackStamina:0.#}" + $" (expected blunt {6f}, fire {7f}, eitr {3f})");
        // The Spark Staff is only logged for comparison and is skipped silently if absent.
        ItemDrop.ItemData.SharedData sp = odb.GetItemPrefab("PT_StaffSpark")?.GetComponent<ItemDrop>()?.m_itemData.m_shared; if (sp != null) Line($"  t1223 for scale - Spark Staff: {T1223Dmg(sp.m_damages)}, eitr {sp.m_attack.m_attackEitr:0.#}");

        // Components: Wood x8, Resin x6, Flint x2 at the workbench, level 1.
        Recipe rec = odb.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.gameObject.name == "PT_StaffKindling");
        // The materials string is used only in the message, and is "-" when no recipe matched.
        string mats = rec != null ? string.Join(AgComma, rec.m_resources.Select(r => $"{r.m_resItem.gameObject.name} x{r.m_amount} (+{r.m_amountPerLevel}/lvl)")) : "-";
        // Names are compared position by position against StarterStaves.KindlingMats, so both
        // count and order must match; the amounts appear only in the message.
        bool matsOk = rec != null && rec.m_resources.Length == StarterStaves.KindlingMats.Length
            && StarterStaves.KindlingMats.Select((name, i) => rec.m_resources[i].m_resItem.gameObject.name == name).All(b => b);
        Check("recipe", rec != null && rec.m_craftingStation != null && rec.m_craftingStation.m_name == "$piece_workbench" && rec.m_minStationLevel == 1 && matsOk, $"station {rec?.m_craftingStation?.m_name}, level {rec?.m_minStationLevel}, {mats} (expected $piece_workbench, 1, Wood x8, Resin x6, Flint x2)");
        // Item level: no higher than Meadows.
        int kindlingLevel = PassiveTree.Loot.CraftLevel.Of(sgo.GetComponent<ItemDrop>().m_itemData);
        // Passes when the craft level is at or below the Meadows biome level.
        Check("item level", kindlingLevel <= BiomeLevels.Of(Heightmap.Biome.Meadows), $"craft level {kindlingLevel} (expected Meadows {BiomeLevels.Of(Heightmap.Biome.Meadows)})");

        // What the fireball does now (the baseline the new explosion has to fit inside): the shared
        // vanilla projectile, so what it says here is what it said before any change.
        (float vArea, float vExploRadius, float vDamage, float vEitr, string vAoeName) = T1223Vanilla();
        // The baseline is read before any cast so the closing check has something to compare
        // against.
        Line($"  t1223 vanilla StaffFireball before: damage {vDamage:0.#}, eitr {vEitr:0.#}, projectile {vAoeName} aoe {vArea:0.##}, explosion radius {vExploRadius:0.##}");

        // The kindling staff shoots the SAME projectile as the default staff; only the live instance it
        // spawned gets shrunk, without touching the vanilla prefab.
        Check("same native projectile", s.m_attack.m_attackProjectile != null && s.m_attack.m_attackProjectile.name == vAoeName, $"kindling shoots {s.m_attack.m_attackProjectile?.name} (expected the vanilla {vAoeName}; only the live instance is shrunk)");

        // The explosion radius (Aoe m_radius) is read off the live explosion: a Harmony postfix on
        // Aoe.Awake records each one while the test runs.
        float vanillaR = Mathf.Max(vExploRadius, vArea);
        // For example, a vanilla radius of 3 m gives a 0.5 m probe step.
        float probeStep = vanillaR / 6; // the small blast's radius
        // A Harmony instance with its own id lets UnpatchSelf remove only this patch;
        // Priority.Last lets the postfix see the radius after other postfixes have run.
        Harmony th = new("pt.selftest.t1223");
        th.Patch(AccessTools.Method(typeof(Aoe), "Awake"),
            postfix: new HarmonyMethod(typeof(SelfTest), nameof(T1223AoePost)) { priority = Priority.Last });
        // Clearing the list drops blasts from an earlier run, and the flag makes the postfix
        // record only during this step.
        t1223Blasts.Clear();
        t1223On = true;
        List<Character> dummies = new();
        try
        {
            // The max-eitr row makes room for the 100 eitr added below.
            Clear(p); RcRelease(); Rows(new Mod(Stat.MaxEitrFlat, 100f));
            ItemDrop.ItemData I1223 = Give(p, "PT_StaffKindling");
            yield return Wield(p, I1223, 4f); // damage scales with level; four is enough to see it
            yield return RcWait(0.5f);
            p.AddEitr(100f); // the cast costs 3
            Vector3 fwd = RcOpen(p, 16); // the clear ride: nothing but the dummies to hit
            Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized;
            Vector3 spot = p.transform.position + fwd * 6f;
            // With a vanilla radius of 3 m, probeStep is 0.5 and probeFar is max(2.1, 2.4) = 2.4
            // m. The target sits inside the vanilla blast but well outside the small one.
            float probeFar = Mathf.Max(probeStep + 1.6f, vanillaR * 0.8f); // vanilla target, outside the small blast
            var target = RcSpawn("Greydwarf", spot, -fwd);
            // The two neighbours stand on opposite sides of the target: nbrA just past the small
            // radius on the right, nbrB at probeFar on the left.
            var nbrA = RcSpawn("Greydwarf", spot + right * (probeStep + ArenaBumpsMax), -fwd);
            var nbrB = RcSpawn("Greydwarf", spot - right * probeFar, -fwd);
            // Leaving the iterator here still runs the finally block, which removes the patch and
            // clears the rows.
            if (target == null || nbrA == null || nbrB == null) { Line("  t1223 SKIP: no greydwarf"); yield break; }
            else
            {
                dummies.AddRange(new[] { target, nbrA, nbrB });
                yield return RcWait(ArenaFlat);
                // After the settling wait, the dummies are frozen and put back on their exact
                // spots, because spawning may have moved them.
                Still(dummies); RcPut(target, spot); RcPut(nbrA, spot + right * (probeStep + ArenaBumpsMax)); RcPut(nbrB, spot - right * probeFar);
                yield return RcWait(ArenaBumpsMax);
                // Health and eitr are taken just before the cast, so each later difference is what
                // the cast alone did.
                float hbT = target.GetHealth(), hbA = nbrA.GetHealth(), hbB = nbrB.GetHealth(); float eb = p.GetEitr();
                RcLook(p, target.GetCenterPoint() - p.GetEyePoint());
                // Whether the attack started is only logged; the health checks decide the result.
                bool started = p.StartAttack(null, false);
                yield return RcWait(2.5f); // the fireball, then its blast
                float dT = hbT - target.GetHealth(), dA = hbA - nbrA.GetHealth(), dB = hbB - nbrB.GetHealth();
                // Blast positions are printed relative to spot, so a blast centred on the target
                // reads (0,0).
                string blasts = t1223Blasts.Count == 0 ? AgNone : string.Join("; ", t1223Blasts.Select(b => $"({b.Item1.x - spot.x:0.#},{b.Item1.z - spot.z:0.#}) radius {b.Item2:0.##} m"));
                Line($"  t1223 cast started {started}, eitr {eb:0.#} -> {p.GetEitr():0.#} (spent {eb - p.GetEitr():0.#}, expected about {3f}); explosions: {blasts}");
                // Passes when at least one explosion was recorded and none is larger than the
                // vanilla radius plus 0.01 m.
                Check("explosion is small", t1223Blasts.Count > 0 && t1223Blasts.All(b => b.Item2 <= vanillaR + 0.01f), $"radius {(t1223Blasts.Count > 0 ? t1223Blasts.Max(b => b.Item2).ToString("0.##") : "-")} vs vanilla {vanillaR:0.##} (expected <= {probeStep:0.##})");
                Check("target hit", dT > 0, $"target -{dT:0.#} hp");
                Check("neighbour in the small radius hit", dA > 0, $"neighbour {probeStep + ArenaBumpsMax:0.##} m beside the target -{dA:0.#} hp (expected > 0)");
                // A 0.01 hp tolerance keeps rounding noise from counting as a hit.
                Check("far one untouched", dB <= 0.01f, $"greydwarf {probeFar:0.##} m beside (inside vanilla {vanillaR:0.##}, outside {probeStep:0.##}) -{dB:0.#} hp (expected 0)");
                yield return Shot("t1223-kindling", 0.05f);
            }
        }
        finally
        {
            // Runs on a normal finish and on the early exit alike: recording stops, the patch
            // comes off, the dummies are removed and the rows are cleared.
            t1223On = false;
            th.UnpatchSelf();
            Gone(dummies);
            Rows();
        }
        var post = T1223Vanilla();
        // All four baseline values must match after the cast.
        Check("vanilla StaffFireball unchanged", Mathf.Approximately(vArea, post.Item1) && Mathf.Approximately(vExploRadius, post.Item2) && Mathf.Approximately(vDamage, post.Item3) && Mathf.Approximately(vEitr, post.Item4), $"after: damage {post.Item3:0.#}, eitr {post.Item4:0.#}, projectile aoe {post.Item1:0.##}, explosion radius {post.Item2:0.##}");

        Line("  t1223 kindling staff: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }

    // ---- Task 1224: Steel Ablaze ----

    private static IEnumerator T1224Step(Player p)
    {
        ErrStart();
        Clear(p); RcRelease();
        int bad = 0;

        // The modifier: 50% of blunt converted to fire on attacks.
        Mod steelAblaze = new(Stat.Conversion, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Blunt, Subject.Fire, Subject.Attack } };

        // A bronze buckler and a club, with the block mastery row.
        ItemDrop.ItemData shield = RcEquip(p, "ShieldBronzeBuckler");
        ItemDrop.ItemData wpn = RcEquip(p, "Club");
        // The wait after setting the rows comes before Stats is read, so set reflects the block
        // mastery and the conversion.
        Rows(new Mod(Stat.MasteryBlock1, 1f), steelAblaze);
        yield return RcWait(0.4f);
        StatSet set = Progress.Current.Stats;
        if (wpn == null) { Line("  t1224 SKIP: no club"); yield break; }
        WeaponProfile prof = WeaponAffixes.For(wpn);

        // (1) The conversion itself, per hit tag.
        foreach ((string name, HitTag src, float pct) in new (string, HitTag, float)[]
        {
            ("club swing (attack)", HitTag.None, 50f),
            ("strike of the swing", HitTag.Strike, 50f),
            ("slam (attack)", HitTag.Slam, 50f),
            ("aftershock", HitTag.Aftershock, 0f),
            ("phantom strike", HitTag.Phantom, 0f),
            ("melee blast", HitTag.Area | HitTag.Blast, 0f),
        })
        {
            // With the 50% conversion, 100 blunt becomes blunt 50 and fire 50; a tag expected at 0
            // stays 100/0. Each comparison allows 0.5 either way.
            HitData.DamageTypes dt = new() { m_blunt = 100f };
            Conversion.Hit(ref dt, set, HitContext.Building(prof, false, false, false, src));
            Check("Conversion.Hit 100 blunt, " + name, Mathf.Abs(dt.m_fire - pct) < 0.5f && Mathf.Abs(dt.m_blunt - (100f - pct)) < 0.5f,
                $"blunt {dt.m_blunt:0.#}, fire {dt.m_fire:0.#} (expected blunt {100f - pct:0}, fire {pct:0})");
        }
        // No action, and the native thorns.
        HitData.DamageTypes genDbl = new() { m_blunt = 100f };
        // A null hit context stands for a hit that has no attack behind it.
        Conversion.Hit(ref genDbl, set, null);
        Check("Conversion.Hit 100 blunt, no action (non-attack source)", genDbl.m_fire < 0.01f,
            $"blunt {genDbl.m_blunt:0.#}, fire {genDbl.m_fire:0.#} (expected 100 / 0)");
        // Thorns builds its own damage types from a raw amount; a fire value of 0 shows the
        // conversion stayed off.
        HitData.DamageTypes th = Conversion.Thorns(100f, set);
        Check("Conversion.Thorns(100)", th.m_fire < 0.01f,
            $"pierce {th.m_pierce:0.#}, blunt {th.m_blunt:0.#}, fire {th.m_fire:0.#} (expected fire 0 - thorns are not an attack)");

        // (2) A greydwarf in front to take the hits, kept tough and calm.
        Vector3 fwd = RcOpen(p, 16);
        // At 2.2 m in front, the greydwarf is a fixed target for the hits built below.
        var g = RcSpawn("Greydwarf", p.transform.position + fwd * 2.2f, -fwd);
        if (g == null) { Line("  t1224 SKIP: no greydwarf"); yield break; }
        List<Character> baddies = new() { g };
        yield return RcWait(ArenaFlat);
        // The greydwarf is made tough and calm, then put back in place, so it stays where the hits
        // are aimed.
        Tough(baddies); Calm(baddies);
        RcPut(g, p.transform.position + fwd * 2.2f);
        RcLook(p, fwd);

        // (3) A club swing, then a vanilla-style hit run through SEMan.ModifyAttack.
        Attack atk = wpn.m_shared.m_attack.Clone();
        atk.m_character = p; atk.m_weapon = wpn;
        HitData swing = Hit(HitTag.None);
        // A share of 0.50 means fire equals blunt; the 0.03 tolerance absorbs rounding.
        Check("club swing hit", Mathf.Abs(T1224Share(swing) - 0.5f) < 0.03f, $"{D(swing)}, fire share {T1224Share(swing):0.00} (expected fire = blunt, share 0.50)");
        HitData vanillaSwing = new() { m_hitType = HitData.HitType.PlayerHit, m_skill = Skills.SkillType.Clubs, m_point = g.GetCenterPoint(), m_dir = fwd, m_hitCollider = g.GetComponent<Collider>() };
        // 40 blunt at a 0.50 share should come out as 20 blunt and 20 fire.
        vanillaSwing.m_damage.m_blunt = 40f;
        vanillaSwing.SetAttacker(p);
        p.GetSEMan().ModifyAttack(Skills.SkillType.Clubs, ref vanillaSwing);
        Check("vanilla-style swing (SEMan.ModifyAttack, 40 blunt)", Mathf.Abs(T1224Share(vanillaSwing) - 0.5f) < 0.03f, $"{D(vanillaSwing)}, fire share {T1224Share(vanillaSwing):0.00} (expected 0.50)");

        // (4) Not an attack on anyone: aftershock, melee blasts (HitTag.Area + HitTag.Blast).
        HitData aft = Hit(HitTag.Aftershock);
        // The blunt > 0 condition keeps an empty hit from passing as "no fire".
        Check("aftershock hit", T1224Share(aft) < 0.01f && aft.m_damage.m_blunt > 0, D(aft) + " (expected fire 0 - not an attack hit)");
        HitData blast = Hit(HitTag.Area | HitTag.Blast);
        Check("melee blast hit", T1224Share(blast) < 0.01f && blast.m_damage.m_blunt > 0, D(blast) + " (expected fire 0 - not an attack hit)");

        // (5) The shield ram strike.
        HitData ram = ShieldOps.TestRamBlow(p, g, out var ramRaw);
        // A null ram hit fails the check; ramRaw is only reported.
        Check("shield ram", ram != null && Mathf.Abs(T1224Share(ram) - 0.5f) < 0.03f,
            $"raw blunt {ramRaw:0.#}; sent {D(ram)}, fire share {T1224Share(ram):0.00} (expected fire = blunt, share 0.50)");

        // (6) The thorns hit the native path sends.
        Rows(new Mod(Stat.MasteryBlock1, 1f), steelAblaze, new Mod(Stat.Thorns, 100f) { Form = Form.Flat });
        // The wait lets the thorns row take effect, and set is read again so the amount below
        // includes it.
        yield return RcWait(ArenaBumpsMax);
        set = Progress.Current.Stats;
        // Fill gets both the thorns amount and the stat set, so the conversion could apply at this
        // point if it wrongly treated thorns as an attack.
        HitData thr = new(); Combat.Thorns.Fill(thr, Combat.Thorns.Amount(set), set);
        Check("thorns hit", thr.m_damage.m_fire < 0.01f && !HitKinds.IsAttackHit(thr),
            $"blunt {thr.m_damage.m_blunt:0.#}, pierce {thr.m_damage.m_pierce:0.#}, fire {thr.m_damage.m_fire:0.#}, IsAttackHit {HitKinds.IsAttackHit(thr)} (expected fire 0, False)");

        // (7) Without the mod row a swing is all blunt.
        Rows(new Mod(Stat.MasteryBlock1, 1f));
        // With only the mastery row left, the same untagged swing must carry no fire.
        yield return RcWait(ArenaBumpsMax);
        HitData after = Hit(HitTag.None);
        Check("club swing without the row", T1224Share(after) < 0.01f, D(after) + " (expected fire 0)");
        // Cleanup clears the rows, removes the greydwarf and unequips both items only after the
        // last check.
        Rows();
        Gone(baddies);

        RcRelease();
        if (wpn != null) p.UnequipItem(wpn, true);
        if (shield != null) p.UnequipItem(shield, true);
        // The summary line reports the failed-check count together with the errors logged since
        // ErrStart.
        Line($"  t1224 Steel Ablaze: {bad} failed check(s); errors in log: {ErrStop()}");
    }
}
