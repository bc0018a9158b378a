/*
 * Runs as a coroutine that checks the enemy modifier system and yields short waits between steps
 * so the game can run in between. It first checks the modifier list, its sliders, the boss
 * defaults and the two-word storage in the ZDO. Then it spawns creatures in front of or beside the
 * player, usually with one modifier each, and measures each effect: damage ratios, counters, ZDO
 * flags, renderers and timings. All steps share one ModState: the player, the problem count, the
 * objects to remove, the slider values to restore, and the archer, totem master and projectile.
 * ErrStart comes first and ErrStop last, and at the end the sliders are restored, the objects in
 * made are removed and god mode comes back on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private partial class ModState
        {
            /// <summary>
            /// The player every step measures against and aims at.
            /// </summary>
            public Player p;
            /// <summary>
            /// Count of failed checks; zero is reported as OK on the last lines.
            /// </summary>
            public int bad;
            /// <summary>
            /// Objects removed at the end, after claiming ownership, if their ZNetView is still
            /// valid.
            /// </summary>
            public List<GameObject> made;
            /// <summary>
            /// Slider values that the end of the test writes back into each knob's Entry.
            /// </summary>
            public Dictionary<ModifierTuning.Knob, float> knobs;
            /// <summary>
            /// The ranged creature whose modifier is swapped between Volley, Ricochet and
            /// Detonating.
            /// </summary>
            public Character archer;
            /// <summary>
            /// The Totemic master, kept so the totem checks can refer to it after it raised its
            /// totems.
            /// </summary>
            public Character ward;
            /// <summary>
            /// The archer's projectile prefab, used for the Volley, Ricochet and Detonating shots.
            /// </summary>
            public GameObject shot;
        }

        /// <summary>
        /// Nothing runs until the returned enumerator is iterated, so the caller has to drive it as
        /// a coroutine for the waits to pass.
        /// </summary>
        public static IEnumerator EnemyMods(Player p)
        {
            // Opens the error count that ErrStop closes and prints on the last line.
            SelfTest.ErrStart();
            var a = new ModState { p = p, bad = 0, made = new List<GameObject>() };
            SelfTest.Clear(a.p);
            // God mode stays off for the whole run and is turned back on at the end, so blows such
            // as the slam and the magma burst can reach the player, with 4000 health as headroom.
            a.p.SetGodMode(false);
            a.p.SetMaxHealth(4000f, false);
            a.p.SetHealth(4000f);
            // Flattened facing: looking at (0, -0.5, 1) gives fwd (0, 0, 1), and the cross product
            // gives rgt (1, 0, 0), a horizontal axis at right angles to it.
            var fwd = Vector3.ProjectOnPlane(a.p.transform.forward, Vector3.up).normalized;
            var rgt = Vector3.Cross(Vector3.up, fwd);
            var at = a.p.transform.position;
            // Starts empty, and whatever it holds at the end is written back.
            a.knobs = new Dictionary<ModifierTuning.Knob, float>();
            var all = RarityMods.All();
            // The registry must hold exactly 46 modifiers, and no id may appear twice.
            a.Check(all.Count == 46, "modifiers listed: " + all.Count);
            a.Check(all.Select(m => m.Id).Distinct().Count() == all.Count, "ids are unique");
            // Each modifier whose bit is 1<<32 or above (the high word) must have at least one
            // slider. Totemic and the id "x" are left out here, and Totemic is checked by name on
            // the next check.
            foreach (var listed in all.Where(m => (long)m.Bit >= (1L << 32) && m.Bit != RarityMods.Mod.Totemic))
            {
                if (!ModifierTuning.Any(listed.Id) && listed.Id != "x")
                    a.Check(false, listed.Id + " has no sliders");
            }
            a.Check(ModifierTuning.Any("totemic") && ModifierTuning.Of("leader").Count >= 7, "new sliders are bound: leader " + ModifierTuning.Of("leader").Count);
            // Every slider of a high-word modifier must be bound to a setting, since the restore
            // at the end writes through that Entry.
            foreach (var m in all)
                if ((long)m.Bit >= (1L << 32))
                    foreach (var k in ModifierTuning.Of(m.Id))
                        if (k.Entry == null) { a.Check(false, m.Id + "." + k.Id + " has no setting"); }
            // For bosses, Totemic and Magmatic are expected silenced and Critical not.
            a.Check(BossStars.Silenced("totemic") && BossStars.Silenced("magmatic") && !BossStars.Silenced("critical"), "boss defaults: totem and magma off, critical on");

            // Quickened is a high-word modifier, which makes it the case for the split storage.
            var stored = a.Spawn("Greydwarf", at + fwd * 14f, RarityMods.Mod.Quickened, 2);
            if (stored != null)
            {
                var z = stored.m_nview.GetZDO();
                // The new modifier must show only in pt.crmod2, with pt.crmod left at 0.
                a.Check((RarityMods.On(stored) == RarityMods.Mod.Quickened) && z.GetInt("pt.crmod", 0) == 0 && z.GetInt("pt.crmod2", 0) != 0, "a new modifier lives in the high word, the low word stays as an older client reads it");
                // Writes an old-style record by hand (low word 1, high word 0), which must decode
                // as Swift both through the creature and straight from the ZDO.
                z.Set("pt.crmod", 1);
                z.Set("pt.crmod2", 0);
                a.Check(RarityMods.On(stored) == RarityMods.Mod.Swift, "a creature saved before 6.0 keeps its modifier: " + RarityMods.On(stored));
                a.Check(RarityMods.Read(z) == RarityMods.Mod.Swift, "read of the stored word");
                // A mask with two flags must come back whole from Read after Set.
                RarityMods.Set(stored, RarityMods.Mod.Swift | RarityMods.Mod.Stonecaller);
                a.Check(RarityMods.Read(z) == (RarityMods.Mod.Swift | RarityMods.Mod.Stonecaller), "both words written and read back");
                SelfTest.Despawn(stored);
                // Short pause after despawning so the creature is gone before the next spawns.
                yield return SelfTest.W(0.2f);
            }

            a.Check(RarityMods.Parse("deathward", out var parsed) && parsed == RarityMods.Mod.Deathward, "the word 'deathward' parses");
            // With a null creature the banned mask must be None.
            a.Check(RarityMods3.NotFor(null) == RarityMods.Mod.None, "no creature, nothing banned");
            a.archer = a.Spawn("Draugr_Ranged", at + fwd * 12f, RarityMods.Mod.Volley, 2);
            var boar = a.Spawn("Boar", at - fwd * 12f, RarityMods.Mod.Swift, 2);
            if (a.archer != null && boar != null)
            {
                // A shooter is told apart by its weapon: the ranged draugr counts, the boar does
                // not.
                a.Check(RarityMods3.Shooter(a.archer) && !RarityMods3.Shooter(boar), "shooters found by their weapon: Draugr_Ranged yes, Boar no");
                // Volley must be banned for the boar and allowed for the archer.
                a.Check((RarityMods3.NotFor(boar) & RarityMods.Mod.Volley) != 0 && (RarityMods3.NotFor(a.archer) & RarityMods.Mod.Volley) == 0, "shots banned for those without a bow");
                var u = (Humanoid)a.archer;
                a.shot = null;
                // In this first pass a later weapon with a projectile replaces an earlier one.
                foreach (var w in u.m_randomWeapon.Concat(u.m_defaultItems))
                {
                    // The null-conditional chain turns a missing ItemDrop, item data, shared data
                    // or attack into null instead of throwing.
                    var attack = w != null ? w.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack : null;
                    if (attack?.m_attackProjectile != null)
                        a.shot = attack.m_attackProjectile;
                }
                // Random sets are only a fallback: an item there is taken only while no projectile
                // has been found.
                if (u.m_randomSets != null)
                {
                    foreach (var set in u.m_randomSets)
                    {
                        foreach (var item in set.m_items)
                        {
                            var attack = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack : null;
                            if (a.shot == null && attack?.m_attackProjectile != null)
                                a.shot = attack.m_attackProjectile;
                        }
                    }
                }
                // AgNone stands in the message when no projectile was found.
                a.Check(a.shot != null, "a projectile of the archer: " + (a.shot != null ? a.shot.name : SelfTest.AgNone));
                if (a.shot != null)
                {
                    // Volley: each extra shot carries its share.
                    var fanned = RarityMods3.Fanned;
                    // One 30-damage shot from above the archer's center; 30 is the pierce value
                    // the share check below scales.
                    var first = a.Fire(a.archer.GetCenterPoint() + Vector3.up, rgt * SelfTest.SweepRadius + Vector3.up * SelfTest.SweepRadius, 30f);
                    yield return SelfTest.W(0.1f);
                    // The Fanned counter must grow by the slider rounded to whole shots: a
                    // VolleyShots of 3 means 3 extra projectiles from one shot.
                    a.Check(RarityMods3.Fanned - fanned == Mathf.RoundToInt(ModifierTuning.VolleyShots.Value), "Volley adds " + (RarityMods3.Fanned - fanned) + " shots to one shot");
                    // Every projectile in the scene except the first counts as an extra shot. With
                    // a VolleyShare of 0.5 each must carry 15 pierce, give or take 0.5.
                    var vs = UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Where(x => x != first).ToList();
                    a.Check(vs.Count > 0 && vs.All(x => Mathf.Abs(x.m_damage.m_pierce - 30f * ModifierTuning.VolleyShare.Value) < 0.5f), "an extra shot carries " + ModifierTuning.VolleyShare.Value + " of the damage");
                    // All the shots, the first one included, are removed before the next mode.
                    foreach (var s in vs.Append(first)) if (s != null) ZNetScene.instance.Destroy(s.gameObject);
                    yield return SelfTest.W(0.2f);

                    // Ricochet: a shot into the ground jumps on to the player, so it works alone too.
                    RarityMods.Set(a.archer, RarityMods.Mod.Ricochet);
                    RarityMods.Refresh(a.archer);
                    var hopped = RarityMods3.Hopped;
                    // A spot 5 m ahead on the ground; the shot starts 5 m above it and flies
                    // straight down, so it can only hit the ground.
                    var spot = at + fwd * (5f);
                    spot.y = SelfTest.CreatureGround(spot);
                    a.Fire(spot + Vector3.up * 5f, Vector3.down * 25f, 30f);
                    yield return SelfTest.W(1f);
                    // Passes only if the Hopped counter grew during the wait.
                    a.Check(RarityMods3.Hopped > hopped, "Ricochet: a shot into the ground jumps on to the player, so it works alone too: " + (RarityMods3.Hopped - hopped));

                    // Detonating: the ground burst strikes the player.
                    RarityMods.Set(a.archer, RarityMods.Mod.Detonating);
                    RarityMods.Refresh(a.archer);
                    var bursts = RarityMods3.Bursts;
                    // The player is healed so the burst is measured from full health.
                    a.p.SetHealth(a.p.GetMaxHealth());
                    var kspot = at + rgt * (SelfTest.ArenaFlat);
                    kspot.y = SelfTest.CreatureGround(kspot);
                    // A 60-damage shot straight into the ground at ArenaFlat to the side; the
                    // burst must fire and strike at least one player.
                    a.Fire(kspot + Vector3.up * 5f, Vector3.down * 25f, 60f);
                    yield return SelfTest.W(1f);
                    a.Check(RarityMods3.Bursts > bursts && !(RarityMods3.LastBurstStruck < 1), "Detonating: burst against the ground, players struck " + RarityMods3.LastBurstStruck);
                }
            }
            // Both are removed here whether or not the ranged checks ran.
            SelfTest.Despawn(a.archer);
            SelfTest.Despawn(boar);
            yield return SelfTest.W(0.3f);

            // Leader: calls its escort, a fallen minion comes back
            a.Tune(ModifierTuning.LeadRespawn, 3f);
            // The step runs only if the spawn succeeded.
            var leader = a.Spawn("Greydwarf", at + fwd * 10f, RarityMods.Mod.Leader, 2);
            if (leader != null)
            {
                a.Wake(leader);
                // Polls up to 16 times at 0.5 s, so at most 8 s, until the escort reaches the
                // rounded LeadCount.
                for (var n = 0; n < 16 && RarityMods3.MinionsOf(leader) < Mathf.RoundToInt(ModifierTuning.LeadCount.Value); n++)
                    yield return SelfTest.W(0.5f);
                var auto = RarityMods3.MinionsOf(leader);
                a.Check(auto == Mathf.RoundToInt(ModifierTuning.LeadCount.Value), "Leader calls his full escort: " + auto);
                // Every minion is added to made, so the cleanup at the end removes it even if it
                // outlives the leader step.
                var au = Character.GetAllCharacters().Where(RarityMods3.IsMinion).ToList();
                foreach (var c in au) a.made.Add(c.gameObject);
                var au2 = au.FirstOrDefault();
                if (au2 != null)
                {
                    // A minion must carry no modifier bits and Common rarity.
                    a.Check((long)RarityMods.On(au2) == 0 && CreatureRarity.Of(au2) == ItemRarity.Common, "a minion wears no rarity and no modifier");
                    // The hover name must contain the text returned for the key mod.tag.minion.
                    a.Check(au2.GetHoverName().Contains(L.Id("mod.tag.minion", "Minion")), "its name carries the tag: " + au2.GetHoverName());
                    a.Check(au2.GetComponent<CharacterDrop>() == null, "no drop table on a minion");
                    // The prefab's base health only feeds the message; the check itself asks only
                    // for health above zero.
                    var kind = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(au2.gameObject)).GetComponent<Character>();
                    a.Check(au2.GetMaxHealth() > 0f, "minion health " + (au2.GetMaxHealth().ToString("0.#")) + " (kind's base " + kind.m_health.ToString("0.#") + ")");
                    a.Check(au2.GetFaction() == leader.GetFaction(), "a minion stands on the leader's side");
                    // Experience, level and position are taken before the kill, so the checks
                    // below can compare against them.
                    var xp = Progress.Current.Xp;
                    var level = Progress.Current.Level;
                    var minionSpot = au2.transform.position;
                    SelfTest.TgKill(au2, a.p);
                    yield return SelfTest.W(1.5f);
                    // Counts item drops within 3 m of where the minion stood, 1.5 s after the
                    // kill.
                    var drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(d => d != null && Vector3.Distance(d.transform.position, minionSpot) < 3f);
                    a.Check(Mathf.Approximately(xp, Progress.Current.Xp) && level == Progress.Current.Level, "killing a minion pays no experience: " + xp + " -> " + Progress.Current.Xp);
                    a.Check(drops == 0, "and drops nothing: " + drops + " items");
                    a.Check(KillCredit.OfKill(au2) == null, "and counts as nobody's kill (quests, monoliths, loot)");
                    // After 4 s more the escort must be back to full count.
                    yield return SelfTest.W(4f);
                    a.Check(RarityMods3.MinionsOf(leader) == Mathf.RoundToInt(ModifierTuning.LeadCount.Value), "a fallen minion comes back: " + RarityMods3.MinionsOf(leader));
                }
                // Waits the leader's fear time plus 3.5 s: with a LeadFearFor of 5 that is 8.5 s
                // before counting living minions.
                SelfTest.TgKill(leader, a.p);
                yield return SelfTest.W(ModifierTuning.LeadFearFor.Value + 3.5f);
                var left = Character.GetAllCharacters().Count(ch => ch != null && !ch.IsDead() && RarityMods3.IsMinion(ch));
                a.Check(left == 0, "without its leader the escort dissolves: " + left);
            }

            // Totemic: the master raises its totems and its shell, and the totems stand well away
            a.ward = a.Spawn("Greydwarf", at + fwd * 8f, RarityMods.Mod.Totemic, 2);
            if (a.ward != null)
            {
                a.Wake(a.ward);
                // Polls up to 18 times at 0.5 s, so at most 9 s, for the first totem, then waits
                // 0.3 s more for the rest.
                for (var n = 0; n < 18 && RarityMods3.TotemsOf(a.ward) == 0; n++)
                    yield return SelfTest.W(0.5f);
                yield return SelfTest.W(0.3f);
                var zdo = a.ward.m_nview.GetZDO();
                var totems = RarityMods3.TotemsOf(a.ward);
                // Needs 2 to 4 totems and the shell flag set in the ZDO under the hashed key
                // pt.m3.shield.
                a.Check(totems >= 2 && totems <= 4 && zdo.GetBool("pt.m3.shield".GetStableHashCode(), false),
                    "Totemic raises its totems and its shell (for every client, in the ZDO): " + totems);
                // DefaultIfEmpty keeps Min from throwing on an empty list. With a TotemFar of 10
                // the nearest totem must stand at least 4 m away.
                var near = RarityMods3.Totem.All.Where(t => t != null).Select(t => Vector3.Distance(t.transform.position, a.ward.transform.position)).DefaultIfEmpty(0f).Min();
                a.Check(near >= ModifierTuning.TotemFar.Value * 0.4f, "a totem stands well away: nearest " + near.ToString("0.0") + " m");
                var standing = RarityMods3.Totem.All.Where(t => t != null).ToList();
                // With no walkable mesh where the master stands every totem counts as reachable.
                // Otherwise each totem needs a valid humanoid point within 2 m.
                var meshHere = Pathfinding.instance.FindValidPoint(out _, a.ward.transform.position, 2f, Pathfinding.AgentType.Humanoid);
                var reach = standing.Count(t => !meshHere || Pathfinding.instance.FindValidPoint(out _, t.transform.position, 2f, Pathfinding.AgentType.Humanoid));
                a.Check(reach == standing.Count, "t2119: totems within walking reach, not up a tree: " + reach + "/" + standing.Count);
                // Hurt returns the damage that landed; the shell must let through no more than
                // 0.01.
                a.Check(SelfTest.Hurt(a.ward, 50f, a.p) <= 0.01f, "the shell takes the whole blow");
                yield return SelfTest.Shot("em-totemic", 0.3f);

                var totem = RarityMods3.Totem.All[0];
                var victim = totem.GetComponent<Destructible>();
                // A 99999 blunt blow from the master itself must leave the totem and the totem
                // count unchanged.
                var hit = new HitData { m_point = totem.transform.position, m_dir = Vector3.down };
                hit.m_damage.m_blunt = 99999f;
                hit.SetAttacker(a.ward);
                victim.Damage(hit);
                yield return SelfTest.W(0.2f);
                a.Check(totem != null && RarityMods3.TotemsOf(a.ward) == totems, "a creature's blow does not break a totem");
                // Walks a snapshot of All, so the loop stays valid even if breaking a totem
                // changes the list.
                foreach (var t in RarityMods3.Totem.All.ToArray())
                {
                    var h2 = new HitData { m_point = t.transform.position, m_dir = Vector3.down };
                    h2.m_damage.m_blunt = 99999f;
                    // The blow is credited to the player, the case in which totems are expected to
                    // break.
                    h2.SetAttacker(a.p);
                    t.GetComponent<Destructible>().Damage(h2);
                }
                yield return SelfTest.W(0.6f);
                // Once every totem is down, the shell flag must be cleared and blows must land
                // again.
                a.Check(RarityMods3.TotemsOf(a.ward) == 0 && !zdo.GetBool("pt.m3.shield".GetStableHashCode(), false), "all broken: the shell is gone");
                a.Check(SelfTest.Hurt(a.ward, 10f, a.p) > 0.01f, "and blows land again");
                SelfTest.Despawn(a.ward);
                yield return SelfTest.W(0.3f);
            }

            // Unseen: cloaked, then back in full view after its time
            a.Tune(ModifierTuning.UnseenLasts, 2f);
            var sight = a.Spawn("Greydwarf", at + fwd * 6f, RarityMods.Mod.Unseen, 2);
            if (sight != null)
            {
                a.Wake(sight);
                yield return SelfTest.W(SelfTest.ArenaFlat);
                // Renderers whose name starts with PT_Rarity are left out, and inactive children
                // are included.
                var rs = sight.GetComponentsInChildren<Renderer>(true).Where(r => !r.gameObject.name.StartsWith("PT_Rarity")).ToList();
                a.Check(RarityMods3.Cloaked.Contains(sight), "Unseen: cloaked (the health bar hides on this)");
                a.Check(rs.Count > 0 && rs.All(r => r.forceRenderingOff), "its body is not drawn: " + rs.Count + " renderers");
                a.Check(sight.GetComponentsInChildren<Renderer>(true).Any(r => r.gameObject.name.Contains("Ghost")), "a faint outline stays");
                yield return SelfTest.Shot("em-unseen", 0f);
                yield return SelfTest.W(2.5f);
                // A renderer that no longer exists counts as drawn again.
                a.Check(!RarityMods3.Cloaked.Contains(sight) && rs.All(r => r == null || !r.forceRenderingOff), "after its time it is back in full view");
                SelfTest.Despawn(sight);
                yield return SelfTest.W(0.3f);
            }

            // Backstabber, Critical and Headsman against a pinned target
            var target = a.Spawn("Boar", at + rgt * 7f, RarityMods.Mod.Swift, 2);
            var stabber = a.Spawn("Greydwarf", at + rgt * 7f + fwd * 2f, RarityMods.Mod.Backstabber, 2);
            if (target != null && stabber != null)
            {
                SelfTest.Pin(target);
                // Flat facing of the target. A blow along it comes from behind, and a blow against
                // it comes from the front.
                var back = target.transform.forward;
                back.y = 0f;
                back.Normalize();
                var behind = SelfTest.Hurt(target, 20f, stabber, back);
                // Health is reset between blows, so a health-based modifier cannot skew the next
                // one.
                target.SetHealth(target.GetMaxHealth());
                var front = SelfTest.Hurt(target, 20f, stabber, -back);
                // The behind-to-front ratio must match the slider within 0.05: a BackstabBlow of
                // 1.5 with a front blow of 10 needs 15 from behind.
                a.Check(front > 0f && Mathf.Abs(behind / front - ModifierTuning.BackstabBlow.Value) < 0.05f, "Backstabber: from behind x" + (behind / Mathf.Max(0.01f, front)).ToString("0.00"));
                RarityMods.Set(stabber, RarityMods.Mod.Critical);
                RarityMods.Refresh(stabber);
                // Chance 1 forces a critical and chance 0 forbids it; 0.25 is set afterwards, and
                // the restore at the end writes back the stored values.
                a.Tune(ModifierTuning.CritChance, 1f);
                target.SetHealth(target.GetMaxHealth());
                var crit = SelfTest.Hurt(target, 20f, stabber, -back);
                a.Check(Mathf.Abs(crit / front - ModifierTuning.CritBlow.Value) < 0.05f, "Critical: at chance 1 the blow is x" + (crit / Mathf.Max(0.01f, front)).ToString("0.00"));
                a.Tune(ModifierTuning.CritChance, 0f);
                target.SetHealth(target.GetMaxHealth());
                a.Check(Mathf.Abs(SelfTest.Hurt(target, 20f, stabber, -back) / front - 1f) < 0.05f, "and at chance 0 it is a plain blow");
                a.Tune(ModifierTuning.CritChance, 0.25f);
                RarityMods.Set(stabber, RarityMods.Mod.Headsman);
                RarityMods.Refresh(stabber);
                // The blow is measured at 20% health and again at full, with only 2 damage so the
                // first blow cannot kill; a HeadsmanBlow of 2 turns 2 into 4.
                target.SetHealth(target.GetMaxHealth() * 0.2f);
                var wounded = SelfTest.Hurt(target, 2f, stabber, -back);
                target.SetHealth(target.GetMaxHealth());
                var whole = SelfTest.Hurt(target, 2f, stabber, -back);
                a.Check(Mathf.Abs(wounded / whole - ModifierTuning.HeadsmanBlow.Value) < 0.05f, "Headsman: wounded target x" + (wounded / Mathf.Max(0.01f, whole)).ToString("0.00"));
            }
            // The target stays for the caller steps below.
            SelfTest.Despawn(stabber);

            // Stonecaller: ally damage taken, windcaller: ally attack speed, warcaller: ally damage given
            if (target != null)
            {
                // The caller and its ally stand about half a metre apart next to the target, and
                // the outsider stands 25 m the other way.
                var th2 = a.Spawn("Greydwarf", target.transform.position + rgt * 3f, RarityMods.Mod.Stonecaller, 2);
                var outside = a.Spawn("Greydwarf", target.transform.position - rgt * 25f, RarityMods.Mod.Swift, 2);
                var ally2 = a.Spawn("Greydwarf", target.transform.position + rgt * 3.5f + fwd * 1f, RarityMods.Mod.Swift, 2);
                if (th2 != null && ally2 != null && outside != null)
                {
                    // The ally takes the caller's faction. The outsider is moved to the Boss
                    // faction and, being far away, serves as the bare reference and as the
                    // attacker later.
                    ally2.m_faction = th2.m_faction; outside.m_faction = Character.Faction.Boss;
                    SelfTest.Pin(ally2); SelfTest.Pin(outside);
                    yield return SelfTest.W(0.8f);
                    // Null attacker, so only the aura changes the result. A StoneTaken of 0.7
                    // means 14 against 20.
                    var bareHits = SelfTest.Hurt(outside, 20f, null);
                    var auraHits = SelfTest.Hurt(ally2, 20f, null);
                    a.Check(Mathf.Abs(auraHits / bareHits - ModifierTuning.StoneTaken.Value) < 0.05f, "Stonecaller: an ally under the aura takes x" + (auraHits / Mathf.Max(0.01f, bareHits)).ToString("0.00"));

                    RarityMods.Set(th2, RarityMods.Mod.Windcaller);
                    // Polls up to 12 times at 0.25 s, so at most 3 s, until the ally's attack rate
                    // rises above 1.
                    for (var i = 0; i < 12 && RarityMods3.AttackRate(ally2) <= 1f; i++)
                        yield return SelfTest.W(0.25f);
                    // The ally must reach WindPower and the outsider must stay at exactly 1.
                    a.Check(Mathf.Abs(RarityMods3.AttackRate(ally2) - ModifierTuning.WindPower.Value) < 0.01f && Mathf.Approximately(RarityMods3.AttackRate(outside), 1f),
                        "Windcaller: ally x" + RarityMods3.AttackRate(ally2).ToString("0.00") + ", outside x" + RarityMods3.AttackRate(outside).ToString("0.00"));

                    RarityMods.Set(th2, RarityMods.Mod.Warcaller);
                    yield return SelfTest.W(1f);
                    a.Check(Mathf.Abs(RarityMods3.Might(ally2) - ModifierTuning.WarPower.Value) < 0.01f, "Warcaller: ally damage x" + RarityMods3.Might(ally2).ToString("0.00"));

                    // Bloodcaller
                    RarityMods.Set(th2, RarityMods.Mod.Bloodcaller);
                    yield return SelfTest.W(1f);
                    var chance = 0f; var blow = 1f;
                    // Neutral starting values, chance 0 and blow 1, which CritAura changes in
                    // place through the refs.
                    RarityMods3.CritAura(ally2, ref chance, ref blow, false);
                    a.Check(Mathf.Abs(chance - ModifierTuning.BloodChance.Value) < 0.01f && Mathf.Abs(blow - ModifierTuning.BloodBlow.Value) < 0.01f, "Bloodcaller: ally chance " + chance.ToString("0.00") + ", blow x" + blow.ToString("0.00"));
                    // Moves every other non-player creature within DeathwardReach plus 8 m of the
                    // caller 45 m ahead, so the group holds only the caller and its ally.
                    foreach (var c in RarityMods2.Around(th2.transform.position, ModifierTuning.DeathwardReach.Value + 8f).ToArray())
                        if (c != th2 && c != ally2 && !(c is Player)) SelfTest.RcPut(c, at + fwd * 45f);

                    // Deathward: the group shares one limit
                    RarityMods.Set(th2, RarityMods.Mod.Deathward);
                    yield return SelfTest.W(1f);
                    // Both are put 4 m apart at one spot in front of the player for the
                    // screenshots.
                    SelfTest.RcPut(th2, at + fwd * 7f + rgt * 2f);
                    SelfTest.RcPut(ally2, at + fwd * 7f - rgt * 2f);
                    yield return SelfTest.Shot("em-deathward", 0.6f);
                    var gap = ModifierTuning.DeathwardGap.Value;
                    // Both start at full share. With a gap of 0.25 a huge blow on the ally must
                    // stop at 0.75, and the ally is then locked.
                    SelfTest.SetShare(th2, 1f);
                    SelfTest.SetShare(ally2, 1f);
                    yield return SelfTest.W(0.2f);
                    SelfTest.Hurt(ally2, 99999f, outside);
                    yield return SelfTest.W(0.3f);
                    a.Check(!ally2.IsDead() && Mathf.Abs(RarityMods3.Share(ally2) - (1f - gap)) < 0.01f, "Deathward: a huge blow stops at the gap, health " + RarityMods3.Share(ally2).ToString("0.00"));
                    a.Check(RarityMods3.WardLocked(ally2, false) && !RarityMods3.WardLocked(th2, false), "Deathward: the one at the limit is locked, the healthiest is not");
                    yield return SelfTest.Shot("em-deathward-locked", 0.6f);
                    // A locked creature must lose no health at all.
                    var was = ally2.GetHealth();
                    SelfTest.Hurt(ally2, 99999f, outside);
                    yield return SelfTest.W(0.3f);
                    a.Check(Mathf.Abs(ally2.GetHealth() - was) < 0.01f, "Deathward: locked, it loses nothing more");
                    // The caller is in the group too: its huge blow stops at 1 - 2 × gap, 0.5 with
                    // a gap of 0.25, which takes it below the ally and unlocks the ally.
                    SelfTest.Hurt(th2, 99999f, outside);
                    yield return SelfTest.W(0.3f);
                    a.Check(!th2.IsDead() && Mathf.Abs(RarityMods3.Share(th2) - (1f - 2f * gap)) < 0.01f, "Deathward: the bearer is in the group too, health " + RarityMods3.Share(th2).ToString("0.00"));
                    a.Check(!RarityMods3.WardLocked(ally2, false), "Deathward: the other has caught up, the first can be hit again");
                    // Both inside the last gap, 0.125 each with a gap of 0.25, where the floor
                    // must drop to zero or less.
                    SelfTest.SetShare(th2, gap * 0.5f);
                    SelfTest.SetShare(ally2, gap * 0.5f);
                    yield return SelfTest.W(0.2f);
                    a.Check(RarityMods3.WardFloor(ally2) <= 0f, "Deathward: within the gap at the end nothing holds them, they can die");
                    SelfTest.SetShare(th2, 1f);
                    SelfTest.SetShare(ally2, 1f);
                    yield return SelfTest.W(0.2f);
                    // With both creatures carrying Deathward, one at 2 health must die from a huge
                    // blow.
                    RarityMods.Set(ally2, RarityMods.Mod.Deathward);
                    yield return SelfTest.W(0.7f);
                    th2.SetHealth(2f);
                    SelfTest.Hurt(th2, 99999f, outside);
                    yield return SelfTest.W(0.4f);
                    a.Check(th2.IsDead() || th2.GetHealth() <= 0f, "two Deathward creatures do not hold each other up");
                    ally2.SetHealth(2f);
                    SelfTest.Hurt(ally2, 99999f, outside);
                    yield return SelfTest.W(0.4f);
                    a.Check(ally2.IsDead() || ally2.GetHealth() <= 0f, "with the bearer gone the blow kills");
                }
                SelfTest.Despawn(th2);
                SelfTest.Despawn(outside);
                SelfTest.Despawn(ally2);
            }
            SelfTest.Despawn(target);
            yield return SelfTest.W(0.3f);

            // Curser: a creature pulls a pending curse from its element.
            var curse = a.Spawn("Greydwarf", at + fwd * 6f, RarityMods.Mod.Curser, 2);
            if (curse != null)
            {
                a.Wake(curse);
                yield return SelfTest.W(SelfTest.ArenaFlat);
                a.Check(RarityMods3.CursesOnMe() >= 1, "Curser: a curse lies on the player: " + RarityMods3.CursesOnMe());
                // KinOf must map Burning combined with Curser, and Magmatic alone, to the fire
                // element.
                a.Check(RarityMods3.KinOf(RarityMods.Mod.Burning | RarityMods.Mod.Curser) == RarityMods2.Element.Fire && RarityMods3.KinOf(RarityMods.Mod.Magmatic) == RarityMods2.Element.Fire, "fire and magma pull fire curses");
                // 2000 draws each: the fire count must be more than twice the physical one, so 600
                // against 250 passes.
                var fire = 0; for (var i = 0; i < 2000; i++) if (RarityMods3.TestPick(RarityMods2.Element.Fire) == "cinders") fire++;
                var cold = 0; for (var i = 0; i < 2000; i++) if (RarityMods3.TestPick(RarityMods2.Element.Physical) == "cinders") cold++;
                a.Check(fire > cold * 2, "the Curse of Cinders from a fiery creature: " + fire + "/2000, from a plain one: " + cold + "/2000");
                SelfTest.Despawn(curse);
                yield return SelfTest.W(0.3f);
            }

            // Leaper: it rises, lands at the player and slams
            var leaper = a.Spawn("Greydwarf", at - rgt * 14f, RarityMods.Mod.Leaper, 2);
            if (leaper != null)
            {
                // The AI is enabled here before the creature is woken.
                leaper.GetComponent<BaseAI>().enabled = true;
                a.Wake(leaper);
                a.p.SetHealth(a.p.GetMaxHealth());
                // Reset to -1 so only a slam during this step can set it to 1.
                RarityMods3.LastBlowStruck = -1;
                var top = leaper.transform.position.y;
                var start = top;
                // Polls every frame for up to 4 s, keeping the highest height reached, and stops
                // once Leaping was seen and then cleared again.
                var until = Time.time + 4f;
                var leapt = false;
                while (Time.time < until)
                {
                    if (RarityMods3.Leaping.Contains(leaper)) leapt = true;
                    top = Mathf.Max(top, leaper.transform.position.y);
                    if (leapt && !RarityMods3.Leaping.Contains(leaper)) break;
                    yield return null;
                }
                // The rise must exceed 0.6 × LeapHeight: 3 m for a height of 5.
                a.Check(leapt && top - start > ModifierTuning.LeapHeight.Value * 0.6f, "Leaper: rose " + (top - start).ToString("0.0") + " m (said: " + RarityMods3.Presence.Of(leaper)?.LeapSaid + ")");
                var landed = Vector3.Distance(leaper.transform.position, a.p.transform.position);
                // The creature must land within LeapReach plus 1 m of the player.
                a.Check(landed <= ModifierTuning.LeapReach.Value + 1f, "and landed at the player: " + landed.ToString("0.0") + " m");
                a.Check(RarityMods3.LastBlowStruck == 1 && RarityMods3.LastBlowPower > 0f, "the slam struck the player for " + RarityMods3.LastBlowPower.ToString("0.0") + " (a rune shield may take it, health alone does not show it)");
                a.Check(!leaper.IsDead() && leaper.GetHealth() >= leaper.GetMaxHealth() - 0.1f, "no fall damage to itself");
                SelfTest.Despawn(leaper);
                yield return SelfTest.W(0.3f);
            }

            // Magmatic: the shell absorbs, the magma fills, the creature swells, then it bursts and stands bare.
            a.Tune(ModifierTuning.MagmaBare, 1.5f);
            a.Tune(ModifierTuning.MagmaCap, 1f);
            a.p.SetHealth(a.p.GetMaxHealth());
            var magma = a.Spawn("Greydwarf", at + fwd * 3f, RarityMods.Mod.Magmatic, 2);
            if (magma != null)
            {
                yield return SelfTest.W(0.5f);
                var zdo = magma.m_nview.GetZDO();
                // The stage lives in the ZDO under a hashed key: 1 for the shell, 2 for swelling,
                // 3 for bare, as the checks below read it.
                var stage = "pt.m3.magma".GetStableHashCode();
                a.Check(zdo.GetInt(stage, 0) == 1, "Magmatic: the shell stands");
                var through = SelfTest.Hurt(magma, 20f, a.p);
                // Only a sliver of a 20-damage blow may pass the shell.
                a.Check(through > 0f && through < 4f, "swallows the blow: took " + through.ToString("0.00") + " of 20");
                a.p.SetHealth(a.p.GetMaxHealth());
                // A blow sized as max health × MagmaFill × ArenaFlat fills the magma in one hit.
                SelfTest.Hurt(magma, magma.GetMaxHealth() * ModifierTuning.MagmaFill.Value * SelfTest.ArenaFlat, a.p);
                yield return SelfTest.W(0.3f);
                a.Check(zdo.GetInt(stage, 0) == 2, "full: it swells");
                a.Check(RarityMods3.Still.Contains(magma), "and stands still");
                yield return SelfTest.Shot("em-magma-swell", 0.3f);
                // Waits the fuse plus 0.4 s frame by frame, with the blow flag reset first.
                var fuse = Time.time + ModifierTuning.MagmaFuse.Value + 0.4f;
                RarityMods3.LastBlowStruck = -1;
                while (Time.time < fuse)
                    yield return null;
                a.Check(zdo.GetInt(stage, 0) == 3, "then bursts and stands bare");
                a.Check(RarityMods3.LastBlowStruck == 1 && RarityMods3.LastBlowPower > 0f, "the burst struck the player for " + RarityMods3.LastBlowPower.ToString("0.0") + " fire (capped here at one blow)");
                var bare = SelfTest.Hurt(magma, 20f, a.p);
                // A bare blow must exceed five times the shelled one: shelled 2 requires more than
                // 10.
                a.Check(bare > through * 5f, "while bare a blow lands in full: " + bare.ToString("0.0") + " against " + through.ToString("0.00") + " through the shell");
                // The bare window plus 0.3 s, 1.8 s here, after which the shell must be back.
                yield return SelfTest.W(ModifierTuning.MagmaBare.Value + 0.3f);
                a.Check(zdo.GetInt(stage, 0) == 1, "and the shell returns");
                SelfTest.Despawn(magma);
                yield return SelfTest.W(0.3f);
            }

            // Quickened and Blast
            var ad = a.Spawn("Greydwarf", at + fwd * 5f, RarityMods.Mod.Quickened, 2);
            if (ad != null)
            {
                // Quickened divides cooldowns by the rate: a QuickRate of 1.25 turns 10 s into 8
                // s.
                a.Check(Mathf.Abs(RarityMods3.Cd(ad, 10f) - 10f / ModifierTuning.QuickRate.Value) < 0.01f, "Quickened: a 10 s cooldown is " + RarityMods3.Cd(ad, 10f).ToString("0.0") + " s");
                SelfTest.Despawn(ad);
            }
            var blast = a.Spawn("Greydwarf", at + fwd * 8f, RarityMods.Mod.Blast, 2);
            if (blast != null)
            {
                yield return SelfTest.W(0.3f);
                SelfTest.TgKill(blast, a.p);
                // Waits for the blast delay plus 0.12 s after the kill, so the screenshot catches
                // the blast.
                yield return SelfTest.W(RarityMods2.BlastDelay + 0.12f);
                yield return SelfTest.Shot("em-blast", 0f);
            }

            // Each effect prefab is scaled for a 4 m blow; a prefab missing from the scene is
            // reported and skipped.
            var names = new[] { "fx_dynamite_explosion", "vfx_BombBlob_explode_lava", "fx_fireball_staff_explosion" };
            for (var i = 0; i < names.Length; i++)
            {
                var effect = names[i];
                var pr = ZNetScene.instance.GetPrefab(effect);
                if (pr == null) { SelfTest.Line("  ? no " + effect); continue; }
                // Sized is called twice, one frame apart; the first result is destroyed and only
                // the second is checked.
                var first = RarityMods2.Vfx.Sized(at, 4f, effect);
                yield return null;
                var sized = RarityMods2.Vfx.Sized(at, 4f, effect);
                if (first != null) UnityEngine.Object.Destroy(first);
                if (sized == null) { a.Check(false, effect + " did not start"); continue; }
                // All holds for an empty list, so an effect with no lights or particles passes.
                var noLights = sized.GetComponentsInChildren<Light>(true).All(l => !l.enabled);
                var noFlooding = sized.GetComponentsInChildren<ParticleSystem>(true).All(ps => !ps.gameObject.activeSelf || !RarityMods2.Vfx.Floods(ps.gameObject.name));
                a.Check(noLights && noFlooding, effect + ": natural reach " + RarityMods2.Vfx.Natural(pr).ToString("0.0") + " m, scale " + sized.transform.localScale.x.ToString("0.00") + " for a 4 m blow, no light, no flooding layer");
                UnityEngine.Object.Destroy(sized);
            }

            // restore the sliders to what they were before, and remove everything this test made
            foreach (var kv in a.knobs) kv.Key.Entry.Value = kv.Value;
            foreach (var o in a.made)
                if (o != null)
                {
                    var created = o.GetComponent<ZNetView>();
                    // Ownership is claimed first so this client may destroy the networked object.
                    if (created != null && created.IsValid()) { created.ClaimOwnership(); ZNetScene.instance.Destroy(o); }
                }
            a.p.SetGodMode(true);
            SelfTest.Line("  enemymods: " + (a.bad == 0 ? "OK" : a.bad + " problem(s)"));
            SelfTest.Line("  errors: " + SelfTest.ErrStop());
        }
    }
}
