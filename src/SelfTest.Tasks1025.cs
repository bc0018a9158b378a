/*
 * Runs a scripted in-game check as a coroutine on the given player and prints one ok/FAIL line per
 * assertion, then a total and the errors that were captured. Each section first resets the player
 * with Clear and Rows, then sets up items, stat rows or world objects, yields so the game can
 * react, and reads the result back. A local counter is shared by every check through the ok
 * helper. The map section keeps its spawned chests, marker keys and changed settings in a
 * try/finally, so they are undone even if the coroutine stops early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        static IEnumerator Tasks1025Step(Player p)
        {
            // Failure count, read only by the closing summary line.
            int bad = 0;
            // Records one assertion: a failed pass raises bad, and either way a single indented
            // result line is printed.
            void ok(bool pass, string what)
            {
                if (!pass) bad++;
                Line((pass ? "  ok    " : "  FAIL  ") + what);
            }
            // Paired with the ErrStop call at the end, whose result becomes the final "errors"
            // line.
            ErrStart();
            Clear(p); Rows();
            p.SetGodMode(true);
            yield return ToArena(p);

            // Builds a one-affix envelope, a T4 suffix giving +0.21 increased fire resistance, and
            // writes it onto the raw ring item.
            var ring = GiveRaw(p, "PT_Ring_Lightning");
            var env = new PassiveTree.Loot.GearEnvelope();
            env.Affixes.Add(new PassiveTree.Loot.GearEnvelope.Affix
            {
                Def = "selftest-ring", Rev = 1, Tier = "T4",
                Place = Loot.LootCatalog.Place.Suffix, Target = Loot.LootCatalog.Target.Character,
                Mods = new List<PassiveTree.Loot.GearEnvelope.RawMod> {
                    new PassiveTree.Loot.GearEnvelope.RawMod { Stat=(int)Stat.ResistancePct, Form=(int)Form.Inc, Value=0.21f, Overs=new[]{(int)Subject.Fire} }}
            });
            env.Write(ring);
            // Baseline taken before equipping, so each later check compares deltas and ignores
            // resistance from other sources.
            float firstFire = Progress.Current.Stats.Get(Stat.ResistancePct, Subjects.Of(Subject.Fire));
            bool equipped = Gear.UtilitySlots.PutRing(p, ring);
            yield return W(.6f);
            // Later steps rewrite the item that is actually in the ring slot, so it is read back
            // from the slots instead of reusing the local.
            ring = Gear.UtilitySlots.Rings(p).FirstOrDefault();
            float equippedFire = Progress.Current.Stats.Get(Stat.ResistancePct, Subjects.Of(Subject.Fire));
            // The delta must be 0.21 within 0.001. For example, a baseline of 0.10 must become
            // 0.31.
            ok(equipped && Mathf.Abs(equippedFire - firstFire - .21f) < .001f,
                "t1795 ring equipped: fire resistance delta=" + (equippedFire - firstFire));
            // Same envelope and same ring, value changed to 0.27. The expected delta is 0.27, not
            // 0.21 + 0.27, so a rewrite must replace the earlier bonus rather than stack on it.
            env.Affixes[0].Mods[0].Value = .27f;
            env.Write(ring);
            // Marks the inventory as changed so the new saved value is picked up without
            // re-equipping.
            p.GetInventory().Changed();
            yield return W(.6f);
            float updatedFire = Progress.Current.Stats.Get(Stat.ResistancePct, Subjects.Of(Subject.Fire));
            ok(Mathf.Abs(updatedFire - firstFire - .27f) < .001f,
                "t1795 same ring instance, saved property updated: delta=" + (updatedFire - firstFire));
            PassiveTree.UI.TreeWindow.Ensure(); var win = PassiveTree.UI.TreeWindow.Instance; win.Open();
            yield return W(4);
            while (win.Building) yield return W(.5f);
            var bonusRows = win.BonusLinesForTest();
            ok(bonusRows.Any(l => l.Contains("dps") && l.Contains("life") && l.Contains("stam")),
                "t1795 visible character summary: " + string.Join(" | ", bonusRows.Where(l => l.Contains("%"))));
            // FindIndex gives -1 for a missing line. The resist row must come after the Defence
            // heading and, only when a Limits heading exists, before it.
            int defenceHeading = bonusRows.FindIndex(l => l.StartsWith("Defence", System.StringComparison.Ordinal));
            int rulesHeading = bonusRows.FindIndex(l => l.StartsWith("Limits", System.StringComparison.Ordinal));
            int resistRow = bonusRows.FindIndex(l => l.StartsWith("Resist  +27%", System.StringComparison.Ordinal));
            ok(defenceHeading >= 0 && resistRow > defenceHeading && (rulesHeading < 0 || resistRow < rulesHeading),
                "t1795 resistance is listed in Defence: heading=" + defenceHeading + ", row=" + resistRow + ", rules=" + rulesHeading);
            yield return Shot("t1795-ring-bonuses", ArenaBumpsMax);

            win.Close();
            // A second PutRing with the ring already equipped is expected to take it off, so fire
            // resistance must return to the baseline.
            PassiveTree.Gear.UtilitySlots.PutRing(p, ring);
            yield return W(.5f);
            var restoredFire = Progress.Current.Stats.Get(Stat.ResistancePct, Subjects.Of(Subject.Fire));
            ok(Mathf.Abs(restoredFire - firstFire) < .001f, "t1795 ring removal clears resistance");

            Clear(p); Rows();
            var bowProbe = GiveRaw(p, "ArrowWood");
            var boltProbe = GiveRaw(p, "BoltBone");
            var bowWeapon = GiveRaw(p, "Bow");
            // An empty stat set gives the unmodified damage used as the divisor in the ratio
            // checks.
            var none = new StatSet();
            float baseArrow = Preview.Typed(bowProbe, none).GetTotalDamage();
            float baseBolt = Preview.Typed(boltProbe, none).GetTotalDamage();
            float baseBow = Preview.Typed(bowWeapon, none).GetTotalDamage();
            var typed = new StatSet();
            // Arrows match both mods, so 1 + 0.5 + 0.25 = 1.75 times base. Bolts match only the
            // Projectile one, giving 1.5. The bow itself must stay at its base damage.
            typed.AddAll(new[] {
                new Mod(Stat.DamagePct, .5f) { Overs = new[] { Subject.Projectile } },
                new Mod(Stat.DamagePct, .25f) { Overs = new[] { Subject.Projectile, Subject.Bows } }});
            float arrow = Preview.Typed(bowProbe, typed).GetTotalDamage();
            float bolt = Preview.Typed(boltProbe, typed).GetTotalDamage();
            ok(Mathf.Abs(arrow / baseArrow - 1.75f) < .001f && Mathf.Abs(bolt / baseBolt - 1.5f) < .001f,
                "t1811 arrow/bolt projectile bonuses: " + arrow / baseArrow + " / " + bolt / baseBolt);
            ok(Mathf.Abs(Preview.Typed(bowWeapon, typed).GetTotalDamage() - baseBow) < .001f,
                "t1811 projectile increase does not inflate bow base");
            // Puts the projectile bonus on the live player rows so the real tooltip text can be
            // printed for inspection.
            Rows(new Mod(Stat.DamagePct, .5f) { Overs = new[] { Subject.Projectile } });
            yield return W(ArenaBumpsMax);
            Line("  t1811 actual item tooltip: " + UI.ItemTooltip.DamageProbe(bowProbe));

            // Large shot bonuses are active while every item using the Bows skill is checked.
            // Projectile count and velocity must be unchanged after ApplyShotBonuses, and
            // FiresProjectile must be false.
            Rows(new Mod(Stat.ExtraProjectiles, 3), new Mod(Stat.ProjectileBounce, 2),
                new Mod(Stat.ProjectileChain, 2), new Mod(Stat.ProjectileSpeedPct, 1));
            var bows = ObjectDB.instance.m_items.Where(i =>
                i.GetComponent<ItemDrop>().m_itemData.m_shared.m_skillType == Skills.SkillType.Bows).ToArray();
            foreach (var prefab in bows) {
                var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                var attack = item.m_shared.m_attack.Clone();
                attack.m_weapon = item; attack.m_character = p;
                int projectiles = attack.m_projectiles; float velocity = attack.m_projectileVel;
                ProjectileMods.ApplyShotBonuses(attack, Progress.Current.Stats);
                ok(attack.m_projectiles == projectiles && attack.m_projectileVel == velocity &&
                    !ProjectileMods.FiresProjectile(attack, item), "t1810 utility shot unchanged: " + prefab.name);
                // Items that have a projectile prefab also spawn one 3 m above the player with a
                // 1-pierce hit. It must end up without a ProjMods component and is destroyed right
                // away.
                var projectile = attack.m_attackProjectile?.GetComponent<Projectile>();
                if (projectile != null) {
                    var shot = UnityEngine.Object.Instantiate(attack.m_attackProjectile,
                        p.transform.position + Vector3.up * 3, Quaternion.identity);
                    var instance = shot.GetComponent<Projectile>();
                    var hit = new HitData();
                    hit.m_damage.m_pierce = 1f;
                    instance.Setup(p, Vector3.forward * 10, 0f, hit, item, null);
                    ok(shot.GetComponent<ProjMods>() == null,
                        "t1810 native projectile setup has no combat modifiers: " + prefab.name);
                    ZNetScene.instance.Destroy(shot);
                }
            }
            Clear(p); Rows();
            var harpoon = GiveRaw(p, "SpearChitin");
            // The shared data is replaced by one that carries only the grappling-hook name and a
            // cloned attack, so recognition can rely on nothing but the name.
            harpoon.m_shared = new ItemDrop.ItemData.SharedData {
                m_name = "$item_grapplinghook", m_attack = harpoon.m_shared.m_attack.Clone()};
            // The cloned attack must point back at the modified item, which is the item
            // IsUtilityProjectile and Setup inspect.
            harpoon.m_shared.m_attack.m_weapon = harpoon;
            ok(ProjectileMods.IsUtilityProjectile(harpoon.m_shared.m_attack, harpoon),
                "t1810 name-only grappling hook recognized without a harpoon effect");
            ProjectileMods.ApplyShotBonuses(harpoon.m_shared.m_attack, Progress.Current.Stats);
            var hookShot = UnityEngine.Object.Instantiate(harpoon.m_shared.m_attack.m_attackProjectile,
                p.transform.position + Vector3.up * 3, Quaternion.identity);
            var hookHit = new HitData(); hookHit.m_damage.m_pierce = 1f;
            hookShot.GetComponent<Projectile>().Setup(p, Vector3.forward * 10, 0f, hookHit, harpoon, null);
            ok(hookShot.GetComponent<ProjMods>() == null,
                "t1810 name-only hook projectile receives no bounce, chain or pierce component");
            ZNetScene.instance.Destroy(hookShot);

            // Four runs: with and without free evasion (CostPct -1 on Evade), each with and
            // without the keystone.
            var feetModes = new[]{false, true};
            for (int mode = 0; mode < feetModes.Length; mode++) {
                bool walk = feetModes[mode];
                foreach (var keystone in new[] { false, true }) {
                    // The huge rating is there so TryEvade is expected to succeed. The extra max
                    // stamina plus AddStamina(9999) leaves room for any cost.
                    var rows = new List<Mod> {new Mod(Stat.EvasionRating, 1000000f),
                        new Mod(Stat.MaxStaminaFlat, 500f) { Form = PassiveTree.Form.Flat }};
                    if (walk) rows.Add(new Mod(Stat.CostPct, -1, true) { Overs = new[] { Subject.Evade } });
                    if (keystone) rows.Add(new Mod(Stat.UninterruptedEvasion, 1));
                    Rows(rows.ToArray()); Effects.RecomputeFood(p); p.AddStamina(9999);
                    var attacker = RcSpawn("Greyling", p.transform.position + Vector3.forward * 10, -Vector3.forward);
                    yield return W(.2f);
                    var hit = new HitData(); hit.m_damage.m_blunt = 10; hit.SetAttacker(attacker);
                    // -2 is a marker value. With the keystone it must stay exactly -2; without it,
                    // the evade must push the timer to at least the regen delay.
                    p.m_staminaRegenTimer = -2;
                    float before = p.GetStamina();
                    bool evaded = Evasion.TryEvade(p, hit, attacker, Progress.Current.Stats);
                    ok(evaded && (keystone ? p.m_staminaRegenTimer == -2f : p.m_staminaRegenTimer >= p.m_staminaRegenDelay),
                        "t1813 free=" + walk + ", keystone=" + keystone + ", evaded=" + evaded +
                        ", regen timer=" + p.m_staminaRegenTimer + ", stamina spent=" + (before - p.GetStamina()));
                    ZNetScene.instance.Destroy(attacker.gameObject);
                }
            }
            // The shipped tree node with this id must carry both effects: UninterruptedEvasion 1,
            // and a +1 increased CostPct on Evade.
            ok(Tree.Nodes.TryGetValue("own13786", out Node keystoneNode) &&
                keystoneNode.Mods.Any(m => m.Key == Stat.UninterruptedEvasion && m.Value == 1) &&
                keystoneNode.Mods.Any(m => m.Key == Stat.CostPct && m.Form == Form.Inc && m.Value == 1 &&
                m.Overs.Any(o => o == Subject.Evade)), "t1813 actual dev keystone loaded with both effects");
            typed = new StatSet();
            // Expected 1000 × (1 + 1) × (1 - 0.3) = 1400. The +100% is treated as additive and the
            // -0.3 flagged true as a separate factor.
            typed.AddAll(new[] { new Mod(Stat.EvasionRating, 1000), new Mod(Stat.EvasionRatingPct, 1), new Mod(Stat.EvasionRatingPct, -.3f, true) });
            ok(Mathf.Abs(typed.Apply(Stat.EvasionRatingPct, 0) - 1400) < .01f,
                "t1813 keystone rating multiplier: " + typed.Apply(Stat.EvasionRatingPct, 0));
            // WikiOf is called through Harmony's AccessTools reflection, and the evasion stat key
            // must map to the "evade" article.
            ok((string)HarmonyLib.AccessTools.Method(typeof(PassiveTree.UI.ItemTooltip), "WikiOf").Invoke(null, new object[] { "pov_evasion" }) == "evade",
                "t1813 equipment rating explicitly links to evasion article");
            Clear(p); Rows();

            var map = Minimap.instance;
            // Previous snap distance and map mode, restored in the finally block.
            float oldDistance = Plugin.MapSnapDistance.Value;
            var oldMode = map.m_mode;
            var spawned = new List<GameObject>();
            var markers = new List<string>();
            try {
            // With an 8 unit snap distance, two chests placed 2 units apart must fall into one
            // group.
            Plugin.MapSnapDistance.Value = 8f;
            var sunkPosition = p.transform.position;
            // Scans z offsets -6 to 6 for a spot where neither chest key has been dismissed
            // before, since hidden keys would give no pins. If none is free, the player's z is
            // kept.
            for (int offset = -6; offset <= 6; offset++) {
                var candidate = new Vector3(Mathf.Round(p.transform.position.x + 2f), 0, Mathf.Round(p.transform.position.z + offset));
                string firstKey = "c:pov_sunk_" + Mathf.RoundToInt(candidate.x) + "_" + Mathf.RoundToInt(candidate.z);
                string secondKey = "c:pov_sunk_" + Mathf.RoundToInt(candidate.x + 2f) + "_" + Mathf.RoundToInt(candidate.z);
                if (!MapForget.Hidden(firstKey) && !MapForget.Hidden(secondKey)) {
                    sunkPosition.z = candidate.z;
                    break;
                }
            }
            for (int index = 0; index < 2; index++) {
                // Chests go 2 and 4 units east on rounded coordinates, matching the keys built in
                // the scan above.
                var position = sunkPosition + Vector3.right * (2 + index * 2);
                position.x = Mathf.Round(position.x); position.z = Mathf.Round(position.z);
                var node = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), position, Quaternion.identity);
                spawned.Add(node);
                var container = node.GetComponent<Container>();
                container.GetInventory().AddItem("Wood", 1, 1, 0, 0, "", false, false);
                SalvageFloat.MarkSunk(container, position);
                // The same "pov_sunk_x_z" text is used to match pin names by prefix and to remove
                // world keys afterwards.
                markers.Add("pov_sunk_" + Mathf.RoundToInt(position.x) + "_" + Mathf.RoundToInt(position.z));
            }
            map.SetMapMode(Minimap.MapMode.Large); UI.MapSnap.Refresh();
            yield return W(4);
            var members = SalvageFloat.Pins.Where(pin => markers.Any(key => pin.m_name.StartsWith(key))).ToArray();
            // The group passes only with exactly two member pins, a display pin that differs from
            // the member itself, and a group that reports two members.
            var grouped = members.Length > 0 ? UI.MapSnap.DisplayOf(members[0]) : null;
            bool group = members.Length == 2 && grouped != members[0] && UI.MapSnap.MembersOf(grouped).Count() == 2;
            ok(group, "t1812 real sunken pins grouped: members=" + members.Length + ", group=" + grouped?.m_name + ", visible=" + (grouped?.m_uiElement != null));
            if (group) {
                // Snapshot of the regroup counter. While nothing changes for 3.5 s, at most one
                // more pass is allowed.
                int passes = UI.MapSnap.Passes;
                yield return W(3.5f);
                ok(UI.MapSnap.DisplayOf(members[0]) == grouped && UI.MapSnap.Passes - passes <= 1,
                    "perf: quiet map keeps its group without regrouping every second: passes=" + (UI.MapSnap.Passes - passes));
                // An ordinary pin 0.1 units from the group centre. ForgetNear at its position must
                // return false and leave the group alone.
                var closer = map.AddPin(grouped.m_pos + Vector3.right * .1f, Minimap.PinType.Icon0,
                    "test normal pin", true, false, 0, new Splatform.PlatformUserID());
                yield return W(ArenaBumpsMax);
                ok(!MapForget.ForgetNear(map, closer.m_pos, 5f), "t1812 closer ordinary pin wins over automatic group");
                map.RemovePin(closer);
                // Forgetting at the group position must succeed, record every source marker as a
                // key, and remove the group pin.
                ok(MapForget.ForgetNear(map, grouped.m_pos, 5f) && markers.All(k => MapForget.Hidden("c:" + k)) &&
                    !map.m_pins.Contains(grouped), "t1812 group removal dismisses every source key");
                // After another refresh the dismissed chests must not produce pins again.
                yield return W(4);
                ok(!SalvageFloat.Pins.Any(pin => markers.Any(key => pin.m_name.StartsWith(key))),
                    "t1812 dismissed group stays removed after source refresh");
            }
            } finally {
                // Runs both when the iterator finishes and when it is disposed early. Chests that
                // were already destroyed fail Unity's bool check and are skipped.
                foreach (var key in markers) WorldKeys.Remove(key);
                foreach (var node in spawned) if (node) ZNetScene.instance.Destroy(node);
                Plugin.MapSnapDistance.Value = oldDistance;
                map.SetMapMode(oldMode); UI.MapSnap.Refresh();
            }
            Clear(p); Rows();
            // Reports the failure count gathered by ok, or OK when it is zero.
            Line("  tasks1025: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
