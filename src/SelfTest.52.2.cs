using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using static PassiveTree.Util;
namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Buys the gate, puts a wood portal 120 metres away, checks that the pairing list hides the gate
        /// and what the map lists, inscribes the far end, checks the link, walks through the gate and
        /// checks where the character lands, then destroys the far portal and waits for the check to drop
        /// the link.
        /// </summary>
        static IEnumerator GoldGateStep(Player p)
        {
            // Buys the gate first, so the prefab lookup and the placement below run with the skill
            // owned.
            Progress.Current.Stats.Add(Stat.GoldlightGate, 1f);
            var prefab = ZNetScene.instance.GetPrefab("PT_GoldlightGate");
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            Line("  prefab " + (prefab != null) + ", in portal hashes " + Game.instance.PortalPrefabHash.Contains(GoldlightGate.Hash)
                + ", faces " + (prefab != null ? prefab.GetComponentsInChildren<GoldlightGate.Face>(true).Length : 0)
                + ", cost " + (piece != null ? string.Join(", ", piece.m_resources.Select(r => r.m_resItem.name + " x" + r.m_amount).ToArray()) : "-"));

            var fwd = p.transform.forward;
            // The vertical part of the facing is dropped before normalising, so looking up or down
            // does not move the gate closer or into the ground.
            fwd.y = 0f;
            fwd.Normalize();
            var gp = p.transform.position + fwd * 5f;
            ZoneSystem.instance.GetGroundHeight(gp, out var gh);
            gp.y = gh;
            // The gate is rotated to face back toward the player, five metres ahead at ground
            // height.
            var go = UnityEngine.Object.Instantiate(prefab, gp, Quaternion.LookRotation(-fwd));
            var gate = go.GetComponent<TeleportWorld>();
            go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tag, "Gold");
            // The far portal is set 120 metres to the player's right, so the walk-through check
            // below can tell a real teleport from standing near the gate.
            var far = p.transform.position + p.transform.right * 120f;
            ZoneSystem.instance.GetGroundHeight(far, out var fh);
            far.y = fh;
            var woodGo = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("portal_wood"), far, Quaternion.identity);
            var woodZdo = woodGo.GetComponent<ZNetView>().GetZDO();
            woodZdo.Set(ZDOVars.s_tag, "Far Meadow");
            var gateZdo = go.GetComponent<ZNetView>().GetZDO();
            // Gives the newly created objects time to register before the portal list is read.
            yield return new WaitForSecondsRealtime(1.5f);
            // The pairing list should hold the wood portal but not the gate; both halves are
            // printed so either failure shows.
            Line("  pairing list hides the gate: " + !ZDOMan.instance.GetPortalList().Contains(gateZdo)
                + "; wood portal listed " + ZDOMan.instance.GetPortalList().Contains(woodZdo));
            Line("  listed for the map: " + string.Join(", ", GoldlightGate.Local().Select(g => (g.Gold ? "gate " : "") + g.Tag).ToArray()));
            var face = go.GetComponentInChildren<GoldlightGate.Face>();
            Line("  hover: " + (face != null ? face.GetHoverText().Replace("\n", " | ") : "no face"));

            Look(go, "gate");
            Look(woodGo, "vanilla");
            yield return Shot("goldgate-look", 0.6f);

            GoldlightGateMap.Open(gate);
            yield return new WaitForSecondsRealtime(1f);
            yield return Shot("goldgate-map-empty", 0.3f);
            // Links the gate to the wood portal by their ZDO ids. The tags set above become the
            // names that LinkOf reports.
            GoldlightGate.Inscribe(gateZdo.m_uid, woodZdo.m_uid);
            yield return new WaitForSecondsRealtime(1.5f);
            var link = GoldlightGate.LinkOf(gateZdo);
            // The expected values come from the setup: the name is the wood portal's tag and the
            // position is the spot where it was placed.
            Line("  inscribed: valid " + link.Valid + ", name '" + link.Name + "', at "
                + Vector3.Distance(link.Pos, far).ToString("0.00") + " m from the portal (expected True, 'Far Meadow', 0), target found " + gate.TargetFound());
            yield return Shot("goldgate-map-linked", 0.8f);
            // Switching the map back to small mode should also close the gate's map view, which
            // the next line checks.
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            yield return new WaitForSecondsRealtime(0.5f);
            Line("  map closed: " + !GoldlightGateMap.IsOpen);

            gate.Teleport(p);
            // The wait covers the teleport and the loading of the area around the far portal.
            // Under 4 metres counts as arriving at the portal.
            yield return new WaitForSecondsRealtime(4f);
            Line("  walked through: " + Vector3.Distance(p.transform.position, far).ToString("0.0")
                + " m from the far portal (expected under 4)");

            // If the object has already been unloaded, its ZDO is destroyed directly so the link
            // check still sees the portal gone.
            if (woodGo != null) ZNetScene.instance.Destroy(woodGo); else ZDOMan.instance.DestroyZDO(woodZdo);
            // Forces a link check now instead of waiting for the next scheduled one; the link is
            // then expected to read as invalid.
            GoldlightGate.CheckNow();
            yield return new WaitForSecondsRealtime(1.5f);
            Line("  far portal destroyed: link valid " + GoldlightGate.LinkOf(gateZdo).Valid + " (expected False)");
            ZNetScene.instance.Destroy(go);
        }

        /// <summary>
        /// Lists, for every item, the status effects and the prefabs its hits, attacks and
        /// projectiles spawn.
        /// </summary>
        static void SpawnDump()
        {
            Line("== spawn on hit");
            foreach (var go in ObjectDB.instance.m_items)
            {
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                var shared = drop.m_itemData.m_shared;
                var name = go.name;
                var found = new List<string>();
                // Chances are stored as fractions and printed as percentages, for example 0.25
                // becomes "25%".
                if (shared.m_attackStatusEffect != null)
                    found.Add("status on hit " + (shared.m_attackStatusEffectChance * 100f).ToString("0.#") + "% " + shared.m_attackStatusEffect.name);
                if (shared.m_spawnOnHit != null)
                    found.Add("item spawnOnHit " + Describe(shared.m_spawnOnHit));
                if (shared.m_spawnOnHitTerrain != null)
                    found.Add("item spawnOnHitTerrain " + Describe(shared.m_spawnOnHitTerrain));
                foreach (var (label, atk) in new[] { ("primary", shared.m_attack), ("secondary", shared.m_secondaryAttack) })
                {
                    if (atk == null) continue;
                    // A spawn-on-hit prefab on an attack is listed only when its chance is above
                    // zero.
                    if (atk.m_spawnOnHit != null && atk.m_spawnOnHitChance > 0f)
                        found.Add(label + " attack spawnOnHit " + (atk.m_spawnOnHitChance * 100f).ToString("0.#") + "% " + Describe(atk.m_spawnOnHit));
                    if (atk.m_spawnOnTrigger != null)
                        found.Add(label + " attack spawnOnTrigger " + Describe(atk.m_spawnOnTrigger));
                    var proj = atk.m_attackProjectile != null ? atk.m_attackProjectile.GetComponent<Projectile>() : null;
                    // An attack without a projectile component has nothing further to list, so the
                    // loop moves on to the other attack.
                    if (proj == null) continue;
                    if (proj.m_spawnOnHit != null)
                        found.Add(label + " projectile " + atk.m_attackProjectile.name + " spawnOnHit " + (proj.m_spawnOnHitChance * 100f).ToString("0.#") + "%"
                            + (proj.m_spawnOnTtl ? " (also on ttl)" : "") + " " + Describe(proj.m_spawnOnHit));
                    if (proj.m_randomSpawnOnHit != null && proj.m_randomSpawnOnHit.Count > 0)
                        found.Add(label + " projectile " + atk.m_attackProjectile.name + " randomSpawnOnHit "
                            + string.Join(AgComma, proj.m_randomSpawnOnHit.Where(g => g != null).Select(g => Describe(g))));
                }
                // Items with no findings print nothing. Each finding becomes one pipe-separated
                // "SPAWN" line that is easy to filter.
                foreach (var s in found) Line("SPAWN|" + name + "|" + s);
            }
        }

        /// <summary>
        /// Checks which subject filters on an ailment build-up row reach the stagger of a club hit.
        /// Each case is measured as the rise over a baseline taken with no rows.
        /// </summary>
        static IEnumerator StaggerStep(Player p)
        {
            Clear(p);
            var club = Give(p, "Club");
            p.EquipItem(club);
            var prof = WeaponAffixes.For(club, false, false);
            var dmg = new HitData.DamageTypes { m_blunt = 10f };
            (string Label, Mod[] Mods, float Expect)[] cases =
            {
                ("build-up with clubs", new[] { new Mod(Stat.AilmentBuildPct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Clubs } } }, 0.5f),
                ("build-up, no chip", new[] { new Mod(Stat.AilmentBuildPct, 0.5f) { Form = Form.Inc } }, 0.5f),
                ("ailment build-up with clubs", new[] { new Mod(Stat.AilmentBuildPct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Clubs, Subject.Ailment } } }, 0f),
                ("ailment build-up", new[] { new Mod(Stat.AilmentBuildPct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Ailment } } }, 0f),
                ("bleed build-up", new[] { new Mod(Stat.AilmentBuildPct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Bleeding } } }, 0f),
                ("stagger build-up with clubs", new[] { new Mod(Stat.AilmentBuildPct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Clubs, Subject.Staggering } } }, 0.5f),
                ("stagger build-up + axes row", new[] { new Mod(Stat.AilmentBuildPct, 0.3f) { Form = Form.Inc, Overs = new[] { Subject.Staggering } }, new Mod(Stat.AilmentBuildPct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Axes, Subject.Staggering } } }, 0.3f),
            };
            Rows();
            yield return new WaitForSecondsRealtime(0.3f);
            // The baseline is taken after clearing the rows, so any stagger bonus that comes from
            // outside these rows cancels out of each case.
            var base0 = Effects.StaggerInc(prof, Progress.Current.Stats, false, dmg);
            foreach (var c in cases)
            {
                Rows(c.Mods);
                yield return new WaitForSecondsRealtime(0.3f);
                // Results are compared against the expected values with a tolerance of 0.001 to
                // allow for float rounding.
                var got = Effects.StaggerInc(prof, Progress.Current.Stats, false, dmg) - base0;
                Line("  " + c.Label + ": stagger +" + (got * 100f).ToString("0") + "% (expected " + (c.Expect * 100f).ToString("0") + "%)"
                    + (Mathf.Abs(got - c.Expect) < 1e-3f ? "" : "  ! MISMATCH"));
            }
            Rows(new[] { new Mod(Stat.AilmentBuildPct, 0.4f) { Form = Form.Inc, Overs = new[] { Subject.Ailment } } });
            yield return new WaitForSecondsRealtime(0.3f);
            // A row scoped to Ailment should reach both bleed and shock; 0.4 in each case is shown
            // as 40%.
            var bl = Progress.Current.Stats.Get(Stat.AilmentBuildPct, Subjects.Of(Subject.Bleeding).Slotted());
            var sh = Progress.Current.Stats.Get(Stat.AilmentBuildPct, Subjects.Of(Subject.Shock).Slotted());
            Line("  ailment chip: bleed +" + (bl * 100f).ToString("0") + "%, shock +" + (sh * 100f).ToString("0")
                + "% (expected 40 / 40)" + (Mathf.Abs(bl - 0.4f) < 1e-3f && Mathf.Abs(sh - 0.4f) < 1e-3f ? "" : "  ! MISMATCH"));
            Line("  group of Staggering: " + SubjectGroups.Name(SubjectGroups.Of(Subject.Staggering))
                + "; of Bleeding: " + SubjectGroups.Name(SubjectGroups.Of(Subject.Bleeding)));
            Rows();
        }

        /// <summary>
        /// Corrosion build-up that grows with the target's impale stacks, aftershocks from swings at
        /// intact and at broken armour, and a slam whose aftershocks are repeated.
        /// </summary>
        static IEnumerator WeaponMixStep(Player p)
        {
            Clear(p);
            // The row adds 0.25 per target impale stack, so 0 stacks gives 0 and 4 stacks gives
            // 1.0, shown as 100%.
            Rows(new[] { new Mod(Stat.AilmentBuildPct, 0.25f) { Form = Form.Inc, Overs = new[] { Subject.Corrosion }, From = AffixSource.TargetImpaleStacks, Per = 1f } });
            yield return new WaitForSecondsRealtime(0.3f);
            var stats = Progress.Current.Stats;
            var c = Subjects.Of(Subject.Corrosion).Slotted();
            var none = stats.Get(Stat.AilmentBuildPct, c);
            AffixSources.HitTargetImpales = 4;
            var four = stats.Get(Stat.AilmentBuildPct, c);
            // The impale count is reset right away so it does not carry into the later checks.
            AffixSources.HitTargetImpales = 0;
            Line("  wedge: armour-break build-up with 0 impales " + (none * 100f).ToString("0") + "%, with 4 impales " + (four * 100f).ToString("0") + "% (expected 0 / 100)");

            // The aftershock row applies only to attacks against targets whose armour is broken,
            // so the first swing at intact armour is expected to give none.
            Rows(new[] { new Mod(Stat.AftershockChance, 1f) { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Hit, 3f) }, Overs = new[] { Subject.Attack, Subject.VsArmourBroken } } });
            var sword = Give(p, "SwordIron");
            p.EquipItem(sword);
            var boars = Boars(p, 3, 1.5f, 0.9f);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Calm(boars);
            Face(p, boars[1]);
            foreach (var b in boars)
                if (b != null) { b.SetMaxHealth(5000f); b.SetHealth(5000f); var ai = b.GetComponent<MonsterAI>(); if (ai != null) ai.enabled = false; }
            var e0 = Aftershock.Erupted;
            if (boars[1] != null) Face(p, boars[1]);
            p.AddStamina(999f);
            p.StartAttack(null, false);
            yield return new WaitForSecondsRealtime(1.4f);
            Line("  echo, intact armour: aftershocks +" + (Aftershock.Erupted - e0) + " (expected 0); boars hp " + string.Join(",", boars.Select(b => b != null ? b.GetHealth().ToString("0") : "-").ToArray()) + "; last: " + Aftershock.Last);
            // Breaks the armour on every boar before the second swing.
            foreach (var b in boars) if (b != null) Corrosion.Break(b, 1f, 8f);
            e0 = Aftershock.Erupted;
            if (boars[1] != null) Face(p, boars[1]);
            p.AddStamina(999f);
            p.StartAttack(null, false);
            yield return new WaitForSecondsRealtime(1.4f);
            Line("  echo, one swing at broken armour (" + boars.Count(b => b != null).ToString() + " boars): aftershocks +" + (Aftershock.Erupted - e0) + " (expected 1); broken " + string.Join(",", boars.Select(b => b != null ? Corrosion.On(b).ToString("0.##") : "-").ToArray()) + "; last: " + Aftershock.Last);
            e0 = Aftershock.Erupted;
            if (boars[1] != null) Face(p, boars[1]);
            p.AddStamina(999f);
            p.StartAttack(null, false);
            yield return new WaitForSecondsRealtime(1.4f);
            // A third swing checks that a swing at broken armour keeps giving one aftershock.
            Line("  echo, next swing: aftershocks +" + (Aftershock.Erupted - e0) + " (expected 1)");
            Gone(boars);
            Clear(p);

            // A full chance of aftershock and of repeating it. The expected result of 2
            // aftershocks and 1 repeat means a repeat does not set off another repeat.
            Rows(new[] { new Mod(Stat.AftershockChance, 1f), new Mod(Stat.RepeatChance, 1f) { Form = Form.Flat, Overs = new[] { Subject.Aftershock } }, new Mod(Stat.DamagePct, -0.5f) { Form = Form.More, Overs = new[] { Subject.Aftershock, Subject.Repeated } } });
            var sledge = Give(p, "SledgeIron");
            p.EquipItem(sledge);
            boars = Boars(p, 2, 1.8f, 1.2f);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Calm(boars);
            e0 = Aftershock.Erupted; var r0 = Aftershock.Repeated;
            p.AddStamina(999f);
            yield return new WaitForSecondsRealtime(0.5f);
            var go = p.StartAttack(null, false);
            Line("  slam started " + go + ", stamina " + p.GetStamina().ToString("0"));
            yield return Shot("weaponmix-slam", 0.5f);
            yield return new WaitForSecondsRealtime(2.4f);
            Line("  rumble, one slam: aftershocks +" + (Aftershock.Erupted - e0) + " (expected 2), repeats +" + (Aftershock.Repeated - r0) + " (expected 1, no chain); weapon " + (p.GetCurrentWeapon()?.m_dropPrefab?.name) + "; last: " + Aftershock.Last);
            Gone(boars);
            Rows();
        }

        /// <summary>
        /// Five swings at the ground, turning between them, and a count of the spores they create.
        /// </summary>
        static IEnumerator SporesStep(Player p)
        {
            Clear(p);
            Rows(new[] { new Mod(Stat.SporeOnImpact, 1f) });
            var sword = Give(p, "SwordIron");
            p.EquipItem(sword);
            var before = CreatedTargets.All.Count();
            for (int i = 0; i < 5; i++)
            {
                // Turns by SweepRadius before each swing, so the five ground hits land in
                // different places.
                p.transform.rotation = Quaternion.Euler(0f, p.transform.eulerAngles.y + SweepRadius, 0f);
                // Tilting the aim down by 0.8 makes the swings strike the ground.
                var aim = p.transform.forward - Vector3.up * 0.8f;
                p.SetLookDir((aim).normalized, 0f);
                p.StartAttack(null, false);
                yield return new WaitForSecondsRealtime(1.3f);
            }
            // The number created is counted separately from the number still alive, so any cap on
            // live spores shows up as a difference between them.
            var alive = CreatedTargets.All.Count(c => c != null && c.Kind == CreatedKind.Spore);
            Line("  spores after five ground swings: " + (CreatedTargets.All.Count() - before) + " created, " + alive + " alive (limit " + CreatedTargets.Limit(CreatedKind.Spore, p) + ")");
            yield return Shot("spores", 0.2f);
        }

        /// <summary>
        /// Rage gained on hit over five swings at a boar, then how fast it drains after a hold.
        /// </summary>
        static IEnumerator RageStep(Player p)
        {
            Clear(p);
            Rows(new[] { new Mod(Stat.RageGain, 10f) { Gates = new[] { new Gate { After = Trigger.Hit } } } });
            Rage.Reset();
            var sword = Give(p, "SwordIron");
            p.EquipItem(sword);
            var boars = Boars(p, 1, 1.5f, 1.4f);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Calm(boars);
            Face(p, boars[0]);
            Line("  max rage " + Rage.Max.ToString("0"));
            for (int i = 0; i < 5; i++) { p.StartAttack(null, false); yield return new WaitForSecondsRealtime(0.9f); }
            var full = Rage.Current;
            Line("  after five hits: " + full.ToString("0.#") + " (cap " + Rage.Max.ToString("0") + ")");
            yield return Shot("rage", 0.1f);
            // Waits out the hold before the drain starts. The drain is then measured over one
            // second against game time, with the divisor kept at least 0.01.
            yield return new WaitForSecondsRealtime(4.2f);
            var drained1 = Rage.Current;
            var t1 = Time.time;
            yield return new WaitForSecondsRealtime(1f);
            // Dividing by game time rather than real time keeps the rate right if the time scale
            // is not 1.
            var perSec = (drained1 - Rage.Current) / Mathf.Max(0.01f, Time.time - t1);
            Line("  after the hold: " + drained1.ToString("0.#") + ", drain rate " + perSec.ToString("0.0") + " per game second (expected 5)");
            Gone(boars);
        }

        /// <summary>
        /// Starts the test aura with a reservation efficiency row and reports what it reserves.
        /// </summary>
        static IEnumerator AuraStep(Player p)
        {
            Clear(p);
            Rows(new[] { new Mod(Stat.ReservationEfficiencyPct, 0.25f) });
            Auras.EnsureTest();
            var maxBefore = p.GetMaxEitr();
            var ok = Auras.Start("test", out var why);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            // With 25% efficiency, a base reservation of 0.5 becomes 0.5/1.25 = 0.4, shown as 40%.
            Line("  started " + ok + (why != null ? " (" + why + ")" : "") + ", reserved " + (Auras.Reserved * 100f).ToString("0.#")
                + "% (expected 0.5/1.25 = 40%), max eitr " + maxBefore.ToString("0")
                + ", status " + p.GetSEMan().GetStatusEffects().Any(se => se.name == "PT_AuraTest"));
            yield return Shot("aura", 0.2f);
            Auras.Stop("test");
        }

        static void OnLog(string msg, string stack, LogType t)
        {
            // Warnings and plain logs are ignored; only Error and Exception entries count as
            // engine errors.
            if (t != LogType.Error && t != LogType.Exception) return;
            errCount++;
            // Only the first six errors keep their text, each cut to 220 characters with newlines
            // flattened so a report entry stays on one line; every later error still adds to the
            // count.
            if (errSeen.Count < 6) errSeen.Add((msg + " @ " + stack).Replace("\n", " ").Substring(0, Mathf.Min(220, (msg + " @ " + stack).Length)));
        }
        /// <summary>
        /// The count and the kept messages are reset before subscribing, so each ErrStart/ErrStop
        /// pair reports only the errors logged between the two calls.
        /// </summary>
        static void ErrStart() { errCount = 0; errSeen.Clear(); Application.logMessageReceived += OnLog; }
        /// <summary>
        /// Unsubscribes before building the text, so nothing logged after this point is counted.
        /// With no errors the result is just "0".
        /// </summary>
        static string ErrStop() { Application.logMessageReceived -= OnLog; return errCount + (errSeen.Count > 0 ? " [" + string.Join(" || ", errSeen.ToArray()) + "]" : ""); }
    }
}
