/*
 * Self-test coroutines for a game mod that set up the player, spawn boars, measure what happens
 * and write report lines through Line. Tasks1016Step prints which items can carry a rarity and how
 * their durability scales, runs one drop table twice under a temporary loot filter, and compares a
 * shield bash against a plain club swing. ChargeStep holds block to trigger a shield charge and
 * measures travel, stamina, rams, steering, a ram hit with no stamina and the restart threshold.
 * NpcShot uses NpcBlockers to pick the least obstructed camera spot around an NPC before taking a
 * screenshot. The steps change shared static state such as LootFilter, ShieldOps.TestHold, RagnCam
 * and god mode, and set parts of it back afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Encounters;
using PassiveTree.UI;
namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// Task 1016 checks: which items can carry a rarity, their scaled durability, a drop table filtered only for the
        /// source player, the marked affix line, and the shield bash's damage next to a plain swing.
        static IEnumerator Tasks1016Step(Player p)
        {
            // Yields null when the prefab is missing or has no ItemDrop, so the loops below just
            // skip that name.
            ItemDrop.ItemData gbdItem(string name) => ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData;
            foreach (var nm in new[] { "Tankard", "TankardAnniversary", "FishingRod", "SwordIron", "StaffSkeleton", "Club" })
            {
                var it = gbdItem(nm); if (it != null) Line($"  t1039 {nm}: can have rarity {Rarity.CanHave(it)} (type {it.m_shared.m_itemType}, skill {it.m_shared.m_skillType}, damage {it.m_shared.m_damages.GetTotalDamage():0})");
            }
            foreach (var nm in new[] { "SwordIron", "ArmorBronzeChest", "ShieldWood", "PickaxeBronze", "Hammer" })
            {
                // The divisor is at least 1, so a zero base cannot divide by zero; for example,
                // base 200 and max 260 prints x1.30.
                var it = gbdItem(nm); if (it != null) { var basePart = it.m_shared.m_maxDurability; Line($"  t1037 {nm}: max durability {it.GetMaxDurability():0} of base {basePart:0} (x{it.GetMaxDurability() / Mathf.Max(1f, basePart):0.00}; gear x1.30, tools x1.00)"); }
            }
            // The filter state is saved here so it can be put back after the test.
            var wasNoDrop = LootFilter.NoDrop;
            var wasResin = LootFilter.OfPrefab("Resin");
            LootFilter.Set("Resin", LootFilter.Group.Ignore);
            LootFilter.NoDrop = true;
            // With both drop counts set to 2, chance 1 and one-of-each, the two equally weighted
            // entries should both drop, unless the filter removes Resin.
            DropTable table = new DropTable { m_dropMin = 2, m_dropMax = 2, m_dropChance = 1f, m_oneOfEach = true };
            table.m_drops = new List<DropTable.DropData>
                { new DropTable.DropData { m_item = ObjectDB.instance.GetItemPrefab("Resin"), m_stackMin = 1, m_stackMax = 1, m_weight = 1f },
                  new DropTable.DropData { m_item = ObjectDB.instance.GetItemPrefab("Wood"), m_stackMin = 1, m_stackMax = 1, m_weight = 1f } };
            // The source flag has to be switched off before the second roll, or the list for
            // another player would be filtered too.
            DropBlocker.TestMine(true);
            var forSource = table.GetDropList().Select(g => g.name).ToList();
            DropBlocker.TestMine(false);
            var forOther = table.GetDropList().Select(g => g.name).ToList();
            Line($"  t1035 drop table as the source: [{string.Join(AgComma, forSource.ToArray())}] (expected no Resin); another player's: [{string.Join(AgComma, forOther.ToArray())}]");
            LootFilter.NoDrop = wasNoDrop;
            LootFilter.Set("Resin", wasResin);
            Line("  t1034 affix line: " + Wiki.Mark("10% increased burning damage, 6% increased critical strike chance"));
            Clear(p); Rows(new Mod(Stat.MasteryBlock2));
            var shield = Give(p, "ShieldBronzeBuckler"); p.EquipItem(shield, true);
            var club = Give(p, "Club"); p.EquipItem(club, true);
            var fwd = p.transform.forward; fwd.y = 0; fwd.Normalize();
            // The boar is placed 1.6 m ahead on the flattened facing, and its 10000 health lets it
            // survive both hits, so each health drop measures one attack's damage.
            var boar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), p.transform.position + fwd * 1.6f, Quaternion.identity).GetComponent<Character>();
            boar.SetMaxHealth(10000f); boar.SetHealth(10000f);
            yield return new WaitForSecondsRealtime(1f);
            Calm(new List<Character> { boar });
            // God mode is turned off for the attacks and turned back on once both have been
            // measured.
            p.SetLookDir(fwd, 0f); p.SetGodMode(false); p.AddStamina(p.GetMaxStamina());
            var wep = p.GetCurrentWeapon();
            // Prints each state that could keep StartAttack from starting, so a false result on
            // the next call can be traced.
            Line($"  t1038 state: weapon {wep?.m_shared.m_name}, secondary {wep?.m_shared.m_secondaryAttack?.m_attackType}, can move {p.CanMove()}, staggering {p.IsStaggering()}, blocking {p.IsBlocking()}, in place mode {p.InPlaceMode()}, encumbered {p.IsEncumbered()}, stamina {p.GetStamina():0}, dead {p.IsDead()}, teleporting {p.IsTeleporting()}");
            var h0 = boar.GetHealth();
            // True asks for the secondary attack (the bash); the later call with false is the
            // plain swing.
            var started = p.StartAttack(boar, true);
            Line($"  t1038 alt attack started {started}, in attack {p.InAttack()}, anim {p.m_currentAttack?.m_attackAnimation}, boar at {Vector3.Distance(p.transform.position, boar.transform.position):0.0} m, right {p.GetRightItem()?.m_shared.m_name}, left {p.GetLeftItem()?.m_shared.m_name}");
            yield return new WaitForSecondsRealtime(1.8f);
            var bash = h0 - boar.GetHealth();
            // Stamina is refilled and the baseline health taken again, so the swing starts from
            // the same footing as the bash.
            p.AddStamina(p.GetMaxStamina()); h0 = boar.GetHealth();
            p.StartAttack(boar, false);
            yield return new WaitForSecondsRealtime(1.8f);
            var plain = h0 - boar.GetHealth();
            p.SetGodMode(true);
            // Block power and the bash.damage multiplier are printed so the bash damage can be
            // checked against their product.
            Line($"  t1038 shield bash (alt attack) dealt {bash:0.0}, plain swing {plain:0.0}; shield block power {shield.GetBaseBlockPower(shield.m_quality):0} x bash.damage {Tunables.Of("bash.damage"):0.##}");
            ZNetScene.instance.Destroy(boar.gameObject);
        }

        /// The shield charge: distance, stamina, rams, steering, the ram push without stamina and the restart threshold.
        static IEnumerator ChargeStep(Player p)
        {
            Clear(p); Rows(new Mod(Stat.MasteryBlock1));
            var shield = Give(p, "ShieldBronzeBuckler"); p.EquipItem(shield, true);
            var club = Give(p, "Club"); p.EquipItem(club, true);
            yield return new WaitForSecondsRealtime(0.4f);
            var boarPrefab = ZNetScene.instance.GetPrefab("Boar");
            var boars = new List<Character>();
            var fwd = p.transform.forward; fwd.y = 0; fwd.Normalize();
            // Three boars face the player at 4, 6.5 and 9 m along the charge path.
            foreach (var dist in new[] { 4f, 6.5f, 9f })
                boars.Add(UnityEngine.Object.Instantiate(boarPrefab, p.transform.position + fwd * dist, Quaternion.LookRotation(-fwd)).GetComponent<Character>());
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Calm(boars);
            p.SetLookDir(fwd, 0f);
            var start = p.transform.position;
            var stamina = p.GetStamina();
            // Rammed is a running counter, so only its rise during this step is reported.
            var rammed = ShieldOps.Rammed;
            var hp = boars.Select(b => b.GetHealth()).ToList();
            // The blocking flag together with TestHold stands in for holding block, which starts
            // the charge.
            p.m_blocking = true;
            ShieldOps.TestHold = true;
            yield return new WaitForSecondsRealtime(0.2f);
            var ops = Traverse.Create(typeof(ShieldOps));
            // Reflection reaches the private Wants method and the fields below; Stats is passed as
            // null when there is no current Progress.
            var wants = (bool)AccessTools.Method(typeof(ShieldOps), "Wants").Invoke(null, new object[] { p, Progress.Current?.Stats });
            Line("  charge diag: wants " + wants + ", charging " + ops.Field<bool>("charging").Value + ", exhausted " + ops.Field<bool>("exhausted").Value + ", locked until " + ops.Field<float>("lockedUntil").Value.ToString("0.0") + " now " + Time.time.ToString("0.0") + ", cost/s " + Tunables.Of("charge.stamina") + ", restart " + Tunables.Of("charge.restart") + ", speed " + Tunables.Of("charge.speed") + ", has option " + (Progress.Current?.Stats?.Has(Stat.MasteryBlock1) ?? false));
            yield return Shot("shield-charge", 0.7f);
            Line("  conditions: blocking flag " + p.m_blocking + ", IsBlocking " + p.IsBlocking() + ", on ground " + p.IsOnGround() + ", in attack " + p.InAttack() + ", blocker " + p.GetCurrentBlocker()?.m_dropPrefab?.name + ", option " + Progress.Current.Stats.Has(Stat.MasteryBlock1) + ", stamina " + p.GetStamina().ToString("0") + ", speed " + p.GetVelocity().magnitude.ToString("0.0"));
            yield return new WaitForSecondsRealtime(1.3f);
            // Turns the look direction 90° right about the vertical axis; at the 120°/s limit, 0.5
            // s should give about 60°.
            var right = Quaternion.Euler(0f, 90f, 0f) * fwd;
            p.SetLookDir(right, 0f);
            var before = p.transform.forward; before.y = 0;
            yield return new WaitForSecondsRealtime(0.5f);
            var after = p.transform.forward; after.y = 0;
            // Releasing the hold ends the charge input, and the wait lets movement settle before
            // distance and stamina are read.
            ShieldOps.TestHold = false;
            p.m_blocking = false;
            yield return new WaitForSecondsRealtime(0.5f);
            // Boars that were destroyed fail the Unity null check and print "dead".
            Line("  travelled " + Vector3.Distance(start, p.transform.position).ToString("0.0") + " m, stamina " + stamina.ToString("0") + " -> " + p.GetStamina().ToString("0") + ", rammed +" + (ShieldOps.Rammed - rammed) + "; boars: " + string.Join(AgComma, boars.Select((b, i) => hp[i].ToString("0") + "->" + (b != null ? b.GetHealth().ToString("0") : "dead"))));
            // The player is healed under god mode for one frame, then left with no stamina, so any
            // health change from the ram hit stands out.
            p.SetGodMode(true);
            p.SetHealth(p.GetMaxHealth());
            yield return null;
            p.SetGodMode(false);
            p.UseStamina(p.GetMaxStamina());
            var hpRam = p.GetHealth();
            // Falls back to the player as the ram source when every boar is gone.
            ShieldOps.TestRamHit(p, boars.FirstOrDefault(b => b != null) ?? p, 20f);
            yield return new WaitForSecondsRealtime(0.3f);
            Line("  ram push with no stamina: health " + hpRam.ToString("0.0") + " -> " + p.GetHealth().ToString("0.0") + " (expected unchanged)");
            p.SetGodMode(true);
            Line("  steering: aimed 90° right, turned " + Vector3.Angle(before, after).ToString("0") + "° in 0.5 s (limit 120°/s)");
            yield return new WaitForSecondsRealtime(0.3f);
            // Charging is judged by speed above the run speed times LumShare.
            Line("  after lowering the shield: still charging " + (p.GetVelocity().magnitude > p.m_runSpeed * LumShare));
            p.UseStamina(p.GetMaxStamina());
            // Draining and adding 3 leaves exactly 3 stamina, below the restart threshold, so no
            // new charge should start.
            p.AddStamina(3f);
            p.m_blocking = true;
            ShieldOps.TestHold = true;
            yield return new WaitForSecondsRealtime(0.6f);
            Line($"  with {p.GetStamina():0} stamina (restart needs {Tunables.Of("charge.restart"):0}): charging {p.GetVelocity().magnitude > p.m_runSpeed * LumShare} (expected False)");
            ShieldOps.TestHold = false;
            p.m_blocking = false;
            // Removes the boars spawned for this step.
            Gone(boars);
        }

        /// What stands between a point and the NPC at each of the given heights.
        static List<string> NpcBlockers(Transform npc, Vector3 from, float[] heights)
        {
            var blockers = new List<string>();
            foreach (var height in heights)
            {
                // Aims at a point the given height above the NPC's origin; the cast stops 0.25 m
                // short of it, hits every layer and ignores triggers.
                var ray = npc.position + Vector3.up * height - from;
                foreach (var hit in Physics.RaycastAll(from, ray.normalized, ray.magnitude - 0.25f, -1, QueryTriggerInteraction.Ignore))
                {
                    var t = hit.collider.transform;
                    // The NPC's own colliders and any player's are not counted as blockers.
                    if (t == npc || t.IsChildOf(npc) || hit.collider.GetComponentInParent<Player>() != null) continue;
                    // Each collider hit adds an entry for each height, so the count weighs objects
                    // that block several rays.
                    blockers.Add($"{t.root.name}/{hit.collider.name}@{height:0.0}");
                }
            }
            return blockers;
        }

        /// Places the camera at the clearest of the given distances from the NPC and takes a picture.
        static IEnumerator NpcShot(Player p, Transform npc, Transform faceOf, string name, float angle, float eye, float[] dists, float aimY, float behind, float[] see)
        {
            // The offset direction starts from faceOf's flattened facing, so an angle of 0 puts
            // the camera in front of it.
            var facing = faceOf.forward; facing.y = 0; facing.Normalize();
            var dir = Quaternion.Euler(0f, angle, 0f) * facing;
            var best = Vector3.zero;
            List<string> bestBad = null;
            // Tries each distance in order at eye height, 0.3 m higher and 0.15 m lower, and keeps
            // the spot with the fewest blockers; earlier spots win ties and the search stops at
            // the first clear one.
            foreach (var dist in dists)
            {
                foreach (var lift in new[] { 0f, 0.3f, -0.15f })
                {
                    var cam = npc.position + dir * dist + Vector3.up * (eye + lift);
                    var bad = NpcBlockers(npc, cam, see);
                    if (bestBad == null || bad.Count < bestBad.Count) { best = cam; bestBad = bad; }
                    if (bad.Count == 0) break;
                }
                if (bestBad != null && bestBad.Count == 0) break;
            }
            // The player stands a further behind metres out along the same line, at the NPC's
            // height unless solid ground within 5 m of it is found.
            var stand = best + (best - npc.position).normalized * behind;
            stand.y = npc.position.y;
            if (ZoneSystem.instance.GetSolidHeight(stand, out var ground, 1000) && Mathf.Abs(ground - npc.position.y) < 5f) stand.y = ground;
            Move(p, stand + Vector3.up * 0.1f);
            p.m_body?.Sleep();
            p.SetLookDir((npc.position - stand).normalized, 0f);
            // The camera is placed at the chosen spot, aimed at aimY above the NPC, before the
            // wait and the picture.
            RagnCam.Shoulder = false;
            RagnCam.At = best;
            RagnCam.Look = npc.position + Vector3.up * aimY;
            RagnCam.On = true;
            yield return W(LumShare);
            yield return Shot(name, 0.2f);
            var rig = npc.GetComponentInChildren<NpcRig>();
            Line($"  {name}: camera {Vector3.Distance(best, npc.position):0.0} m at {best.y - npc.position.y:0.00} m, {(bestBad.Count == 0 ? "clear sight" : "blocked by " + string.Join(AgComma, bestBad.Distinct()))}; {(rig != null ? rig.Info() : "-")}");
        }
    }
}
