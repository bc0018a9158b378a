/*
 * Runs live self-test steps as coroutines on the given player, printing each result with Line.
 * Each step grants temporary stats through Rows or the dev affixes of Progress, waits so the stats
 * can refresh, then drives real game objects and reads back what happened. The checked steps keep
 * a local Check that counts failures and write one OK-or-count summary at the end. ErrStart and
 * ErrStop bracket each checked step, and what ErrStop returns is printed as its errors line. Each
 * step clears the granted stats and any spawned objects before it returns, so later steps start
 * bare.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // the gathering keystone, live: fists that punch a beech, a tin vein and an obsidian
        // deposit, and the health of each going down
        private static IEnumerator FistToolStep(Player p)
        {
            // If the keystone is missing, the step logs it and ends before anything is unequipped
            // or granted.
            if (!Tree.Nodes.TryGetValue("own13705", out var ring))
            {
                Line("  keystone own13705 not in the tree");
                yield break;
            }

            Line("  keystone own13705 '" + ring.Name + "' " + ring.Size + ": "
                 + string.Join(AgComma, ring.Mods.Select(m => m.Key + "=" + m.Value).ToArray()));
            // The stats below are read through this reference after the affixes apply. The printed
            // tier is 2 plus the rounded UnarmedToolTier plus bosses slain; for example, a stat of
            // 1.4 and 3 bosses gives 2+1+3 = 6.
            var saved = Progress.Current;
            // Emptying the hands makes StartAttack below a bare-fisted swing.
            p.UnequipAllItems();
            yield return new WaitForSeconds(0.5f);

            // The keystone's mods only take effect after DevAffixesChanged, and the wait that
            // follows gives the stats time to refresh.
            foreach (var mod in ring.Mods) Progress.DevAffixes.Add(mod);
            Progress.DevAffixesChanged();
            yield return new WaitForSeconds(ArenaBumpsMax);
            Line("  with the keystone: gather " + saved.Stats.Has(Stat.UnarmedGather) + ", tool tier stat "
                 + saved.Stats.Get(Stat.UnarmedToolTier) + ", bosses slain " + Dungeons.BossesSlain
                 + " -> fist tool tier " + (2 + Mathf.RoundToInt(saved.Stats.Get(Stat.UnarmedToolTier)) + Dungeons.BossesSlain));

            foreach (var name in new[] { "Beech1", "MineRock_Tin", "MineRock_Obsidian" })
            {
                var prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null)
                {
                    Line("  " + name + ": no prefab");
                    continue;
                }

                // The target is placed 1.1 m ahead of the player so that it sits within punching
                // reach.
                var go = UnityEngine.Object.Instantiate(prefab, p.transform.position + p.transform.forward * 1.1f, Quaternion.identity);
                yield return new WaitForSeconds(1f);
                float before = HealthOf(go);
                int punches = 0;
                // At most 8 swings are made; the loop stops early once the target is destroyed,
                // because a destroyed Unity object compares equal to null.
                for (int i = 0; i < 8 && go != null; i++)
                {
                    // The player turns toward the target on the horizontal plane only, so the
                    // swing stays level even when the prefab's pivot is higher or lower.
                    p.transform.rotation = Quaternion.LookRotation(
                        Vector3.ProjectOnPlane(go.transform.position - p.transform.position, Vector3.up));
                    // Only attacks that actually start are counted; a refused swing, for example
                    // mid-animation, is not.
                    if (p.StartAttack(null, false)) punches++;
                    yield return new WaitForSeconds(ArenaFlat);
                }
                float after = HealthOf(go);
                Line("  " + name + ": " + punches + " punches, health " + before.ToString("0") + " -> "
                     + (go == null ? "destroyed" : after.ToString("0")) + " (expected lower or destroyed)");
                // A survivor is removed so the next prefab spawns on free ground.
                if (go != null) ZNetScene.instance.Destroy(go);
            }

            // This empties every dev affix, not only the keystone's.
            Progress.DevAffixes.Clear();
            Progress.DevAffixesChanged();
        }

        // the fists' tool tiers: the caps against the game's own database, the grown tier on
        // the node's stats, and every loaded target
        private static IEnumerator Fists1027Step(Player p)
        {
            ErrStart();
            int bad = 0;
            void Check(bool ok, string what)
            {
                if (!ok) bad++;
                Line((ok ? "  ok: " : "  FAIL: ") + what);
            }
            Clear(p);
            Rows();
            yield return W(ArenaBumpsMax);

            // the caps, against the game's own database: the best axe and the best pickaxe
            // decide each cap
            int axe = -1, pick = -1;
            string axeW = "-", pickW = "-";
            // Finds the highest tool tier among axes with chop damage and pickaxes with pickaxe
            // damage, skipping ammo and consumables. Strict > keeps the first item on a tie. If
            // none qualifies, the tier stays -1 and the cap check fails.
            foreach (var obj in ObjectDB.instance.m_items)
            {
                var s = obj?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                if (s == null || s.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                    || s.m_itemType == ItemDrop.ItemData.ItemType.Consumable) continue;
                if (s.m_skillType == Skills.SkillType.Axes && s.m_damages.m_chop > 0f
                    && s.m_toolTier > axe) { axe = s.m_toolTier; axeW = obj.name; }
                if (s.m_skillType == Skills.SkillType.Pickaxes && s.m_damages.m_pickaxe > 0f
                    && s.m_toolTier > pick) { pick = s.m_toolTier; pickW = obj.name; }
            }
            Check(FistTool.AxeCap == axe && axe >= 0,
                "axe cap " + FistTool.AxeCap + " = best ordinary axe " + axeW + " tier " + axe);
            Check(FistTool.PickCap == pick && pick >= 0,
                "pickaxe cap " + FistTool.PickCap + " = best ordinary pickaxe " + pickW + " tier " + pick);

            // Setting UnarmedToolTier to 40 makes the grown tier 2+40+bosses, far above any cap;
            // with caps of 4, for example, it is at least 42.
            Rows(new Mod(Stat.UnarmedGather, 1f), new Mod(Stat.UnarmedToolTier, 40f));
            yield return W(0.4f);
            var s0 = Progress.Current.Stats;
            Check(FistTool.Grown(s0) > Mathf.Max(axe, pick),
                "grown tier " + FistTool.Grown(s0) + " is past both caps (the test pushes it)");
            // With no target, the tier must equal the higher of the two caps, however far the
            // grown tier goes.
            Check(FistTool.TierFor(s0, null) == Mathf.Max(axe, pick),
                "no target: tier " + FistTool.TierFor(s0, null) + " (expected " + Mathf.Max(axe, pick) + ")");
            // a loaded target's tier: grown, clamped between its requirement and its cap
            int loaded = 0;
            void one(UnityEngine.Component c, string what)
            {
                if (c == null) return;
                loaded++;
                var hit = c.GetComponentInChildren<Collider>();
                int need = RequiredOf(c), got = FistTool.TierFor(s0, hit);
                // When the requirement is negative, the expected tier is the higher cap. Otherwise
                // the grown tier is clamped into [need, cap]; for example, need 2, grown 42 and
                // cap 4 give 4.
                int want = need < 0 ? Mathf.Max(axe, pick) : Mathf.Clamp(2 + Mathf.RoundToInt(s0.Get(Stat.UnarmedToolTier)) + Dungeons.BossesSlain, need, FistTool.CapFor(hit));
                Check(got == want, what + " requires " + need + ", the fists use tier " + got + " (expected " + want + ")");
            }
            // Every loaded tree, rock and building is checked, and a null component is skipped
            // without being counted.
            foreach (var t in UnityEngine.Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None)) one(t, "tree");
            foreach (var r in UnityEngine.Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None)) one(r, "rock");
            foreach (var w in UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None)) one(w, "building");
            Line("  " + loaded + " loaded targets checked");
            // Rows with no mods removes the node's stats, after which the tier must not exceed the
            // higher cap.
            Rows();
            yield return W(ArenaBumpsMax);
            Check(FistTool.TierFor(Progress.Current.Stats, null) <= Mathf.Max(axe, pick),
                "without the node: tier " + FistTool.TierFor(Progress.Current.Stats, null));

            Clear(p);
            Rows();
            Line("  fists1027: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // The tool tier a target asks for, from the first of its parts FistTool judges it by; -1
        // where it names none.
        private static int RequiredOf(Component c)
        {
            if (c.GetComponentInParent<TreeBase>() is TreeBase tb) return tb.m_minToolTier;
            if (c.GetComponentInParent<TreeLog>() is TreeLog tl) return tl.m_minToolTier;
            if (c.GetComponentInParent<MineRock5>() is MineRock5 r5) return r5.m_minToolTier;
            if (c.GetComponentInParent<MineRock>() is MineRock r4) return r4.m_minToolTier;
            if (c.GetComponentInParent<WearNTear>() is WearNTear wnt) return wnt.m_minToolTier;
            if (c.GetComponentInParent<Destructible>() is Destructible d) return d.m_minToolTier;
            return -1;
        }

        // A punched target's health: a tree's as its ZDO keeps it, a rock's or a destructible's as Hp
        // reads it.
        private static float HealthOf(GameObject go)
        {
            if (go == null) return 0f;
            var view = go.GetComponent<ZNetView>();
            if (go.GetComponent<TreeBase>() is TreeBase tree)
                return view != null && view.IsValid() ? view.GetZDO().GetFloat(ZDOVars.s_health, tree.m_health) : 0f;
            if (go.GetComponent<MineRock5>() is MineRock5 r5) return Hp(r5);
            if (go.GetComponent<MineRock>() is MineRock r4) return Hp(r4);
            return Hp(go.GetComponent<Destructible>());
        }

        // on the live game: shield absorption on a hit, Soul Vessel zeroing what is still left,
        // Native Return on a thrown weapon while another hand holds a shield, and the blight's
        // growing ring
        private static IEnumerator Fix1019dStep(Player p)
        {
            ErrStart();
            int bad = 0;
            void Check(bool ok, string what)
            {
                if (!ok) bad++;
                Line((ok ? "  ok: " : "  FAIL: ") + what);
            }
            Clear(p);
            Rows(new Mod(Stat.ShieldFlat, 200f) { Form = Form.Flat });
            yield return W(0.4f);
            // absorb: the shield takes the hit's slash, lets the poison through and spends what
            // it took
            EnergyShield.Current = EnergyShield.Max;
            var blow = new HitData();
            blow.m_damage.m_poison = 30f;
            blow.m_damage.m_slash = 20f;
            float before = EnergyShield.Current;
            EnergyShield.Absorb(blow);
            // Passes when the poison is untouched, the slash is at 0 and the shield fell by 20
            // within a 0.5 tolerance.
            Check(Mathf.Abs(blow.m_damage.m_poison - 30f) < 0.01f && blow.m_damage.m_slash < 0.01f
                && Mathf.Abs(before - EnergyShield.Current - 20f) < 0.5f,
                "t1394 30 poison + 20 slash on a " + before.ToString("0") + " shield: poison through "
                + blow.m_damage.m_poison.ToString("0.#") + ", slash through " + blow.m_damage.m_slash.ToString("0.#")
                + ", shield spent " + (before - EnergyShield.Current).ToString("0.#") + " (expected 30, 0, 20)");

            // Soul Vessel: a hit's poison and spirit leave nothing through the shield
            Rows(new Mod(Stat.ShieldFlat, 200f) { Form = Form.Flat }, new Mod(Stat.SoulVessel, 1f));
            yield return W(0.4f);
            var blow2 = new HitData();
            blow2.m_damage.m_poison = 30f;
            blow2.m_damage.m_spirit = 10f;
            // ApplyDamage is reached by reflection. The check then reads blow2 afterwards, so it
            // relies on the hit being changed in place.
            AccessTools.Method(typeof(Character), "ApplyDamage")
                .Invoke(p, new object[] { blow2, true, false, HitData.DamageModifier.Normal });
            Check(blow2.m_damage.m_poison < 0.01f && blow2.m_damage.m_spirit < 0.01f,
                "t1394 Soul Vessel: poison left " + blow2.m_damage.m_poison.ToString("0.#")
                + ", spirit left " + blow2.m_damage.m_spirit.ToString("0.#") + " (expected 0, 0)");
            Rows();
            // Emptying the shield and clearing the stats keeps the throw test from inheriting
            // them.
            EnergyShield.Current = 0f;
            Clear(p);

            // Native Return: an offence thrown while another hand holds a shield. A target is
            // planted and held still
            Rows(new Mod(Stat.ThrownReturnOnImpact, 1f), new Mod(Stat.KnifeAltThrow, 1f));
            yield return W(0.4f);
            var knife = GiveRaw(p, "KnifeFlint");
            var buckler = GiveRaw(p, "ShieldWood");
            // The throw test is skipped, with a log line, if either item could not be given.
            if (knife == null || buckler == null) Line("  t1388: SKIP, no knife or shield");
            else
            {
                // The knife is wielded first and the shield equipped second, so both hands are
                // held when the throw starts.
                yield return Wield(p, knife, 4f);
                p.EquipItem(buckler);
                yield return W(0.6f);
                bool worn0 = p.IsItemEquiped(buckler);
                var dir = RcOpen(p, GbClear);
                // The Greyling is spawned 6 m along an open direction, facing the player. It gets
                // 5000 health and its AI disabled so it survives the hit and stays in place.
                var pile = RcSpawn("Greyling", p.transform.position + dir * 6f, -dir);
                if (pile != null)
                {
                    pile.SetMaxHealth(5000f);
                    pile.SetHealth(5000f);
                    var monsterAi = pile.GetComponent<MonsterAI>();
                    if (monsterAi != null) monsterAi.enabled = false;
                }
                yield return W(0.4f);
                // Stamina is topped up so the throw cannot be refused for lack of it.
                p.AddStamina(999f);
                // the check: a throw started while a shield is worn never takes the shield off
                bool thrown = p.StartAttack(null, true);
                bool shieldGone = false;
                float t = 0f;
                // The player is polled every 0.1 s for 4 s; a single tick without the shield
                // latches shieldGone for good.
                while (t < 4f)
                {
                    yield return W(0.1f);
                    if (!p.IsItemEquiped(buckler)) shieldGone = true;
                    t += 0.1f;
                }
                // An extra second lets the knife come back. Whether it is back is only logged and
                // does not count toward the pass condition.
                yield return W(1f);
                Check(worn0 && thrown && !shieldGone && p.IsItemEquiped(buckler),
                    "t1388 knife thrown with a shield: shield worn before " + worn0
                    + ", throw started " + thrown + ", ever off during the flight " + shieldGone
                    + ", worn after " + p.IsItemEquiped(buckler) + ", knife back " + p.IsItemEquiped(knife)
                    + " (expected True, True, False, True)");
                if (pile != null) ZNetScene.instance.Destroy(pile.gameObject);
            }
            Rows();
            Clear(p);

            var recent = BlightSpawner.Recent();
            Line("  t1387 mists remembered: " + recent.Count + " ["
                + string.Join("; ", recent.Select(v => v.x.ToString("0") + "," + v.y.ToString("0")).ToArray()) + "]");
            // Only the step and the gap being positive are checked. The ring at week n starts at
            // lo + n*step; for example, lo 300 and step 50 put week 5 at 550 m.
            float lo = Tunables.Of("blight.spawn-min"), step = Tunables.Of("blight.spawn-step");
            Check(step > 0f && Tunables.Of("blight.spawn-gap") > 0f,
                "t1387 ring: week 0 from " + lo.ToString("0") + " m, week 5 from " + (lo + 5 * step).ToString("0")
                + " m, gap to recent mists " + Tunables.Of("blight.spawn-gap").ToString("0")
                + " m (expected growing ring, gap > 0)");
            Line("  fix1019d: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
