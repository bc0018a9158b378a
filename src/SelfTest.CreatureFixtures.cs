/*
 * Test helpers that spawn creatures with their minds switched off, give them fusions or modifier
 * sets, and level them to match. They build measured hits against creatures or against a.p, read
 * back health lost, cover, ground height and the icons on enemy health bars, and tidy up
 * afterwards. Most helpers take a caller's state struct by ref, adding what they spawn to its made
 * or spawned list and counting failed checks in its bad field. The creatures written to a.made are
 * the ones the removal helpers later take out of that list before Gone4 runs on them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters.Mirror;
using PassiveTree.Loot;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Closure state of the local checks below, as the decompiler split them out.
        private struct aci { public int bad; }
        private struct acp { public int bad; public System.Collections.Generic.List<UnityEngine.GameObject> made; }
        private struct zx { public Player p; public System.Collections.Generic.List<Character> spawned; }
        private struct aaw { public System.Collections.Generic.List<Character> made; public Player p; }
        private struct abc { public Vector3 fwd; public ZNetScene scene; public ZoneSystem zs; }
        private struct acb { public int bad; public Vector3 fwd, right; public System.Collections.Generic.List<UnityEngine.GameObject> made; }
        private struct acu { public int bad; public Player p; public Vector3 fwd, start; public System.Collections.Generic.List<UnityEngine.GameObject> made; }
        private struct acx { public Character c; }
        private struct adk { public int bad, spot; public Player p; public Vector3 fwd, right, start; public System.Collections.Generic.List<UnityEngine.GameObject> made; }
        private static Character jck(
            string id,
            Vector3 at,
            ref zx a)
        {
            // The creature is spawned facing the same way as a.p, and it is recorded in a.spawned
            // only when the spawn succeeded, so a null result leaves the list untouched.
            var c = RcSpawn(id, at, a.p.transform.forward);
            if (c != null)
            {
                var ai = c.GetBaseAI();
                if (ai != null)
                {
                    // With the AI disabled the creature stays where it was placed, so positions
                    // the test measures do not drift.
                    ai.enabled = false;
                }

                a.spawned.Add(c);
            }

            return c;
        }

        internal static LootDrops.Context jcm(
            string creature,
            int level,
            int i)
        {
            var c = new LootDrops.Context();
            c.Source = "elite";
            // The index keeps the id distinct across calls for the same creature and level:
            // ("Troll", 3, 0) gives "kill:mirrorboss:Troll:3:0", and i = 1 gives a different id.
            c.EventId = "kill:mirrorboss:" + creature + ":" + level + ":" + i;
            c.Level = level;
            c.Creature = creature;
            c.Quantity = 1f;
            return c;
        }

        /// <summary>
        /// Waits the given time, then until a key reading newer than the start has come
        /// back (or until enough time has passed for one to have failed).
        /// </summary>
        internal static IEnumerator jcn(
            float s)
        {
            // The start time is taken before the first wait, so a key reading that arrives during
            // that wait already counts as newer.
            var read = Time.unscaledTime;
            yield return W(s);
            // The s + 3 second cap ends the loop even if no newer reading ever arrives, so a
            // caller waits at most about three seconds past the requested time.
            while (MirrorRoom.KeyRead <= read
                && Time.unscaledTime - read < s + 3f)
            {
                yield return W(0.1f);
            }
        }

        internal static void jco(
            bool condition,
            string reason)
        {
            if (!condition)
            {
                // A false condition ends the caller's step with an exception that carries the
                // given reason as its message.
                throw new InvalidOperationException(reason);
            }
        }

        private static Character jcp(
            string id,
            Vector3 @where,
            ref aaw a)
        {
            // The facing vector runs from the spawn point toward a.p, so the creature is turned to
            // look at a.p.
            var c = RcSpawn(id, @where, a.p.transform.position - @where);
            if (c == null)
            {
                return null;
            }

            var ai = c.GetBaseAI();
            if (ai != null)
            {
                ai.enabled = false;
            }

            // A pool of 5000 health keeps test hits from killing the creature, and jcs can read
            // the damage taken straight off it.
            c.SetMaxHealth(5000f);
            c.SetHealth(5000f);
            a.made.Add(c);
            return c;
        }

        internal static HitData jcq(
            Character by,
            float amount)
        {
            var h = new HitData();
            // Only slash damage is set and the hit can be neither dodged nor blocked, so the
            // amount reaches the target's own damage handling whatever its defensive state; no
            // point or direction is given.
            h.m_damage.m_slash = amount;
            h.m_dodgeable = false;
            h.m_blockable = false;
            h.SetAttacker(by);
            return h;
        }

        /// <summary>
        /// A patch of ground of the kind the Ember Trail leaves, one physical layer deep.
        /// </summary>
        private static GroundPatch jcr(
            Vector3 @where,
            ref aaw a)
        {
            // The array has five slots, but only the first is filled and LayerCount is set to one
            // to match.
            var layers = new GroundLayer[5];
            layers[0] = new GroundLayer { Type = GroundType.Physical, Dps = 3f, Effect = 1f };
            return GroundEffects.Create(
                a.p,
                new GroundEffects.Spec
                {
                    At = @where,
                    Radius = 3f,
                    Life = 30f,
                    Source = GroundSource.EmberTrail,
                    Layers = layers,
                    LayerCount = 1,
                });
        }

        internal static float jcs(
            Character c)
        {
            // Damage taken is maximum minus current health: a creature at 4970 of 5000 gives 30,
            // and a null creature gives -1 so a missing target can be told apart from one that
            // took nothing.
            return c == null ? -1f : c.GetMaxHealth() - c.GetHealth();
        }

        internal static void jct(
            Character c)
        {
            // Dead creatures are skipped, so this only tops up living ones.
            if (c != null && !c.IsDead())
            {
                c.SetHealth(c.GetMaxHealth());
            }
        }

        internal static ItemDrop.ItemData jcu(
            ItemDrop.ItemData it)
        {
            // The custom data gets a dictionary of its own, so later changes to the copy's custom
            // data do not show up on the original; the drop prefab is copied across by reference.
            var c = it.Clone();
            c.m_dropPrefab = it.m_dropPrefab;
            c.m_customData = new Dictionary<string, string>(it.m_customData);
            return c;
        }

        private static MirrorEncounter jcv(Vector3 at, ref abc a)
        {
            // When a.zs is missing or finds no ground, the given height is used as it stands.
            if (a.zs != null && a.zs.GetGroundHeight(at, out var y))
            {
                at.y = y;
            }

            // The encounter is turned to face back along -a.fwd; only the yaw of that rotation is
            // passed on.
            return MirrorEncounter.SpawnAt(at, Quaternion.LookRotation(-a.fwd).eulerAngles.y);
        }

        private static void jcw(MirrorEncounter e, ref abc a)
        {
            if (e != null && a.scene != null)
            {
                // Ownership is claimed before Destroy, the same order jdq uses for creatures;
                // nothing happens when the encounter or a.scene is null.
                e.GetComponent<ZNetView>().ClaimOwnership();
                a.scene.Destroy(e.gameObject);
            }
        }

        internal static IEnumerator jcx()
        {
            if (MirrorRoom.Active != null)
            {
                // Leave is only called when a room is active, and its result is logged.
                Line("  leaving: " + MirrorRoom.Leave());
            }

            // The wait ends as soon as no room is active, or after eight seconds at most.
            yield return Until(() => MirrorRoom.Active == null, 8f);
        }

        internal static (float, bool) jcy(
            Vector3 at)
        {
            Cover.GetCoverForPoint(at, out var s, out var direct);
            return (s, direct);
        }

        internal static float jcz(
            string s)
        {
            // Reads the number before the first slash in invariant culture, so "12.5/True" gives
            // 12.5; a string with no slash or a first part that will not parse gives -1.
            return s != null && s.Contains("/")
                && float.TryParse(s.Split('/')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                    ? v
                    : -1f;
        }

        internal static bool jda(
            string s)
        {
            // True only when the part after the first slash is exactly "True": "12.5/True" is
            // true, while "12.5/true" and "12.5" are false.
            return s != null && s.Split('/').Length > 1 && s.Split('/')[1] == "True";
        }

        internal static Transform jdb(
            GameObject g)
        {
            // Any missing link in the chain (no Tameable, no saddle) makes the result null instead
            // of throwing.
            return g.GetComponent<Tameable>()?.m_saddle?.m_attachPoint;
        }

        internal static Vector3 jdc(
            Vector3 at)
        {
            if (ZoneSystem.instance.GetSolidHeight(at, out var y, 1000))
            {
                // If no solid height is found within the search, the point comes back with its
                // height unchanged.
                at.y = y;
            }

            return at;
        }

        private static void jdd(
            bool ok,
            string s,
            ref acb a)
        {
            if (!ok)
            {
                // The failure count goes up only on a false check; the line is printed either way,
                // marked when it failed.
                a.bad++;
            }

            Line("  " + s + (ok ? string.Empty : "  ! FAIL"));
        }

        internal static int jde(
            RarityMods.Mod mods,
            RarityMods.ModGroup g)
        {
            // Counts the listed modifiers whose bit is set in the mask and whose group is g; a
            // mask of None gives zero.
            return RarityMods.All().Count(
                m => (mods & m.Bit) != 0 && RarityMods.GroupOf(m.Bit) == g);
        }

        internal static int jdf(
            RarityMods.Mod mods)
        {
            // Counts against RarityMods.All, so a set bit that no listed modifier owns is not
            // counted, unlike the plain bit count in jdx.
            return RarityMods.All().Count(m => (mods & m.Bit) != 0);
        }

        internal static int jdg(
            string knob)
        {
            // Mathf.RoundToInt sends halves to the even integer, so a knob of 2.5 reads as 2 and
            // 3.5 as 4.
            return Mathf.RoundToInt(Tunables.Of(knob));
        }

        internal static void jdh(
            Vector3 at,
            float reach)
        {
            // The creatures near the point are copied into an array first, so the loop walks a
            // fixed list while Gone4 runs on each entry; players are never removed.
            foreach (var c in RarityMods2.Around(at, reach).ToArray())
            {
                if (c != null && !(c is Player))
                {
                    Gone4(c);
                }
            }
        }

        /// <summary>
        /// A greydwarf that stands still, with its mind off, set by hand to level 4.
        /// </summary>
        private static Character jdi(
            Vector3 at,
            ref acb a)
        {
            var c = RcSpawn("Greydwarf", at, a.fwd);
            if (c == null)
            {
                return null;
            }

            // The game object goes into a.made before any setup, so it is tracked even if a later
            // step throws.
            a.made.Add(c.gameObject);
            var ai = c.GetComponent<BaseAI>();
            if (ai != null)
            {
                ai.enabled = false;
            }

            c.m_speed = c.m_runSpeed = c.m_walkSpeed = 0f;
            // The manual flag is written before SetLevel, the same order jdp, jef and jdy use when
            // they set a level by hand.
            c.m_nview.GetZDO().Set("pt.crar.manual", true);
            c.SetLevel(4);
            return c;
        }

        private static List<Character> jdj(
            Vector3 at,
            int n,
            float radius,
            ref acb a)
        {
            var made = new List<Character>();
            for (var i = 0; i < n; i++)
            {
                // Each creature turns 2.399 radians further around and sits at radius times the
                // square root of (i + 0.5) / n, which spreads them over the disc's area instead of
                // bunching at the centre: with n = 4 and radius 4, the first sits about 1.41 out
                // and the last about 3.74.
                var angle = i * 2.399f;
                var d = radius * Mathf.Sqrt((i + 0.5f) / n);
                // Offsets are measured along a.fwd and a.right, so the pattern turns with the
                // caller's facing; a failed spawn is skipped and the list can come back shorter
                // than n.
                var c = jdi(at + a.fwd * (Mathf.Cos(angle) * d) + a.right * (Mathf.Sin(angle) * d), ref a);
                if (c != null)
                {
                    made.Add(c);
                }
            }

            return made;
        }

        /// <summary>
        /// Every modifier except the ones given, switched off — so a test watching one
        /// effect isn't running it against the whole board.
        /// </summary>
        internal static void jdk(
            IEnumerable<string> keep)
        {
            var k = new HashSet<string>(keep);
            // Every id not in keep is written into the off setting, joined with AgComma; an empty
            // keep switches off every modifier, and repeated ids in keep are harmless because they
            // collapse in the set.
            CreatureRarity.ModsOff.Value = string.Join(AgComma, RarityMods.All().Select(m => m.Id).Where(id => !k.Contains(id)));
        }

        private static void jdl(
            bool ok,
            string text,
            ref ach a)
        {
            if (!ok)
            {
                a.bad++;
            }

            Line("  " + text + (ok ? string.Empty : " ! FAIL"));
        }

        /// <summary>
        /// The icons an enemy health bar is drawn with right now — read back off the
        /// bar itself, which is where the icons land and where they are seen, so the
        /// check is on what the client is given to draw rather than on the fact that the
        /// code asked for one. Empty if the bar can't be reached.
        /// </summary>
        internal static string[] jdm(
            Character c)
        {
            // The bar is looked up in the enemy HUD by creature; if there is no entry, no GUI, or
            // DiscsOf gives null, an empty array is returned.
            return EnemyHud.instance.m_huds.TryGetValue(c, out var d)
                && d?.m_gui != null
                && RarityHud.DiscsOf(d.m_gui) is { } discs
                    ? discs.Where(x => x != null && x.gameObject.activeInHierarchy)
                        .Select(x => x.transform.GetChild(0).GetComponent<Image>())
                        .Select(i => i != null && i.enabled && i.sprite != null ? i.sprite.name : "-")
                        .ToArray()
                    : Array.Empty<string>();
        }

        private static void jdn(
            bool ok,
            string s,
            ref aci a)
        {
            if (!ok)
            {
                a.bad++;
            }

            Line("  " + s + (ok ? string.Empty : "  ! FAIL"));
        }

        internal static float jdo(
            Vector3 a,
            Vector3 b)
        {
            // The heights are zeroed first, so this is the distance across flat ground and ignores
            // height gaps.
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        internal static void jdp(
            Character c,
            RarityFusion.Fuse fuse)
        {
            var parts = 0;
            // The level is one more than the number of modifiers in the fusion's recipe, so a
            // two-part recipe gives level 3; an unknown fusion has no recipe and gives level 1.
            var recipe = RarityFusion.Of(fuse);
            if (recipe != null)
            {
                foreach (var p in RarityMods.Each(recipe.Parts))
                {
                    parts++;
                }
            }

            c.m_nview.GetZDO().Set("pt.crar.manual", true);
            c.SetLevel(parts + 1);
            // The rarity is set to Rare and stored modifiers are cleared before the fusion is
            // given, so the fusion is the only thing worn, and Refresh runs last once everything
            // has been written.
            CreatureRarity.Set(c, ItemRarity.Rare);
            RarityMods.Set(c, RarityMods.Mod.None);
            RarityFusion.Give(c, fuse);
            RarityMods.Refresh(c);
        }

        internal static void jdq(
            Character c)
        {
            if (c == null)
            {
                return;
            }

            var v = c.m_nview;
            // Destroy is only attempted when the network view exists and is valid; otherwise the
            // call quietly does nothing.
            if (v != null && v.IsValid())
            {
                v.ClaimOwnership();
                ZNetScene.instance.Destroy(c.gameObject);
            }
        }

        internal static void jdr(
            Character victim,
            float amount)
        {
            // Blunt damage coming straight down on the centre point, with no attacker set.
            var hit = new HitData
            {
                m_point = victim.GetCenterPoint(),
                m_dir = Vector3.down,
            };
            hit.m_damage.m_blunt = amount;
            victim.Damage(hit);
        }

        private static void jds(
            bool ok,
            string s,
            ref acp a)
        {
            if (!ok)
            {
                a.bad++;
            }

            Line("  " + s + (ok ? string.Empty : "  ! FAIL"));
        }

        internal static float jdt(
            Vector3 a,
            Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        internal static MonsterAI jdu(
            Character c)
        {
            return c == null ? null : c.GetBaseAI() as MonsterAI;
        }

        private static void jdv(
            Character c,
            ref acp a)
        {
            if (c != null)
            {
                a.made.Remove(c.gameObject);
                Gone4(c);
            }
        }

        internal static HitData jdw(
            Character from,
            Character at,
            Vector3 dir,
            float damage,
            bool ranged = false)
        {
            // Unlike jcq this hit can be blocked and dodged and carries a point and direction, so
            // it exercises the target's defences; the attacker is only set when one is given.
            var hit = new HitData
            {
                m_point = at.GetCenterPoint(),
                m_dir = dir,
                m_ranged = ranged,
                m_blockable = true,
                m_dodgeable = true,
            };
            hit.m_damage.m_slash = damage;
            if (from != null)
            {
                hit.SetAttacker(from);
            }

            return hit;
        }

        internal static int jdx(
            RarityMods.Mod m)
        {
            var n = 0;
            // Each pass clears the lowest set bit, so the loop runs once per set bit: a mask of
            // 0b1011 takes three passes and gives 3.
            for (var bits = (long)m; bits != 0; bits &= bits - 1)
            {
                n++;
            }

            return n;
        }

        internal static void jdy(
            Character c)
        {
            if (c == null)
            {
                return;
            }

            var zdo = c.m_nview.GetZDO();
            // Both flags are written to the creature's ZDO before the level change.
            zdo.Set("pt.crar.stars", true);
            zdo.Set("pt.crar.manual", true);
            // The level is the modifier count, but at least one, plus one: three modifiers give
            // level 4, and none gives level 2.
            c.SetLevel(Mathf.Max(1, jdx(RarityMods.Stored(c))) + 1);
        }

        private static Character jdz(
            string prefab,
            Vector3 at,
            Vector3 face,
            RarityMods.Mod mods,
            ref acp a)
        {
            var c = TgMob(a.made, prefab, at, face, mods);
            // Creatures with a single modifier or none keep whatever TgMob gave them; only larger
            // sets are levelled and then written again with RarityMods.Set after the level change.
            if (c != null && jdx(mods) > 1)
            {
                jdy(c);
                RarityMods.Set(c, mods);
            }

            return c;
        }

        internal static bool jea(
            Character c,
            RarityFusion.Fuse f)
        {
            // The fusion's success is reported even though the creature is levelled either way.
            var ok = RarityFusion.Give(c, f);
            jdy(c);
            return ok;
        }

        private static void jeb(
            bool ok,
            string s,
            ref acu a)
        {
            if (!ok)
            {
                a.bad++;
            }

            Line("  " + s + (ok ? string.Empty : "  ! FAIL"));
        }

        internal static float jec(
            Vector3 a,
            Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        internal static int jed(
            RarityMods4.Moves.Cue cue)
        {
            // Reads how many times the cue has been counted, indexed by the cue's numeric value.
            return RarityMods4.Moves.Seen[(int)cue];
        }

        /// <summary>
        /// Puts the player back where this section started, facing forward, with its
        /// health full.
        /// </summary>
        private static void jee(ref acu a)
        {
            // The null-forgiving marks assume a.p is set whenever this runs.
            RcPut(a.p!, a.start);
            a.p!.transform.rotation = Quaternion.LookRotation(a.fwd);
            a.p.SetHealth(a.p.GetMaxHealth());
        }

        private static Character jef(
            RarityFusion.Fuse fuse,
            Vector3 at,
            bool walks,
            ref acu a)
        {
            // The greydwarf is spawned facing back along -a.fwd.
            var c = RcSpawn("Greydwarf", at, -a.fwd);
            if (c == null)
            {
                return null;
            }

            a.made.Add(c.gameObject);
            c.m_nview.GetZDO().Set("pt.crar.manual", true);
            // As in jdp, the level is one more than the recipe's part count, and the rarity,
            // modifiers and fusion are then written in the same order.
            var cost = 0;
            var recipe = RarityFusion.Of(fuse);
            if (recipe != null)
            {
                foreach (var m in RarityMods.Each(recipe.Parts))
                {
                    cost++;
                }
            }

            c.SetLevel(cost + 1);
            CreatureRarity.Set(c, ItemRarity.Rare);
            RarityMods.Set(c, RarityMods.Mod.None);
            RarityFusion.Give(c, fuse);
            RarityMods.Refresh(c);
            var ai = c.GetComponent<MonsterAI>();
            // A creature that does not walk has its AI disabled and all speeds zeroed, so it stays
            // put.
            if (!walks)
            {
                if (ai != null)
                {
                    ai.enabled = false;
                }

                c.m_speed = c.m_runSpeed = c.m_walkSpeed = 0f;
            }

            // Even with its AI disabled, the creature still gets a.p as its target and is alerted.
            if (ai != null)
            {
                ai.m_targetCreature = a.p;
                ai.Alert();
            }

            return c;
        }

        private static void jeg(
            Character c,
            ref acu a)
        {
            // Every open gravity well is closed, even when c is null, so none carries over into
            // the next check.
            foreach (var w in RarityMods3.Gravity.Wells)
            {
                w.Close();
            }

            if (c != null)
            {
                // The creature is taken out of a.made before Gone4 runs, so later clean-up does
                // not meet it again.
                a.made.Remove(c.gameObject);
                Gone4(c);
            }
        }

        private static void jeh(
            Character c,
            ref acu a)
        {
            // A creature without a MonsterAI, or a null creature, is left alone.
            var ai = c != null ? c.GetComponent<MonsterAI>() : null;
            if (ai != null)
            {
                ai.m_targetCreature = a.p;
            }
        }

        internal static string jei(
            Character c)
        {
            if (c == null)
            {
                return "no creature";
            }

            // Harmony's Traverse reads the private m_moveDir field, which is not reachable
            // directly.
            var t = Traverse.Create(c);
            var ai = c.GetComponent<BaseAI>();
            return "on ground " + c.IsOnGround()
                + ", kinematic " + (c.m_body != null && c.m_body.isKinematic)
                + ", speed " + (c.m_body != null ? c.m_body.linearVelocity.magnitude.ToString("0.0") : "-")
                + ", mind " + (ai != null && ai.enabled)
                + ", move dir " + t.Field("m_moveDir").GetValue()
                + ", run speed " + c.m_runSpeed.ToString("0.0")
                + ", height above the ground " + (c.transform.position.y - CreatureGround(c.transform.position)).ToString("0.00")
                + ", attack " + c.InAttack()
                + ", stagger " + c.IsStaggering();
        }

        /// <summary>
        /// What the creature wears and is banned from, its target and distance, whether
        /// it is gathering or has a landing, whether the mesh behind the start is
        /// walkable, and whether it is indoors.
        /// </summary>
        private static string jej(
            Character c,
            ref acu a)
        {
            if (c == null)
            {
                return "no creature";
            }

            var ai = c.GetComponent<MonsterAI>();
            var land = RarityMods2.Habits.Landing(c, a.p!, out _);
            // The point checked is 1.6 units behind a.start, against the facing a.fwd.
            var floor = a.start - a.fwd * 1.6f;
            // False when the pathfinder or the MonsterAI is missing; otherwise it asks whether a
            // valid point for the creature's agent type lies within ArenaFlat of that spot.
            var behind = Pathfinding.instance != null && ai != null
                && Pathfinding.instance.FindValidPoint(out _, floor, ArenaFlat, ai.m_pathAgentType);
            return "worn " + RarityMods.On(c)
                + ", banned " + RarityMods.Banned(c)
                + ", target " + (ai?.GetTargetCreature() != null ? ai.GetTargetCreature()!.m_name : AgNone)
                + ", far " + jec(c.transform.position, a.p!.transform.position).ToString("0.0")
                + ", gathering " + RarityMods2.Habits.Gathering.Contains(c)
                + ", landing " + land
                + ", mesh behind " + behind
                + ", interior " + c.InInterior();
        }

        /// <summary>
        /// What an unblockable blow of 6 from the front leaves after the modifiers, as
        /// the blow watcher saw it, logged with the health it cost.
        /// </summary>
        private static float jek(
            ref acu a,
            ref acx b)
        {
            // a.p is healed first, so the health lost can be read as before minus after.
            a.p!.SetHealth(a.p.GetMaxHealth());
            var before = (float)a.p.GetHealth();
            var hit = new HitData
            {
                m_point = a.p.GetCenterPoint(),
                m_dir = -a.fwd,
                m_hitType = HitData.HitType.EnemyHit,
                m_blockable = false,
                m_dodgeable = false,
            };
            hit.m_damage.m_blunt = 6f;
            hit.SetAttacker(b.c!);
            // Last is reset to -1 before the hit, so if the watcher records nothing the function
            // returns -1; Watch is cleared straight afterwards so later hits are not recorded.
            MovesBlowSeen.Watch = a.p;
            MovesBlowSeen.Last = -1f;
            a.p.Damage(hit);
            MovesBlowSeen.Watch = null;
            Line("    a blow from the front: "
                + MovesBlowSeen.Last.ToString("0.00") + " after the modifiers, "
                + (before - a.p.GetHealth()).ToString("0.00") + " health");
            return MovesBlowSeen.Last;
        }

        internal static string jel(
            float v)
        {
            // Always two decimals: 1.5 gives "1.50".
            return v.ToString("0.00");
        }

        internal static void jem(
            Character c,
            float share)
        {
            // Health is set as a fraction of the maximum: a share of 0.25 on 400 gives 100.
            c.SetHealth(c.GetMaxHealth() * share);
        }

        internal static void jen(
            Character c,
            Character? at)
        {
            var ai = c.GetBaseAI() as MonsterAI;
            if (ai != null)
            {
                // Passing null clears the target; a creature without a MonsterAI is left
                // unchanged.
                ai.m_targetCreature = at;
            }
        }

        internal static int jeo(
            Character c)
        {
            return RarityMods3.MinionsOf(c);
        }

        internal static List<Character> jep(
            Character c)
        {
            // Lists the living minions whose master is c, leaving out roots; it is rebuilt from
            // every character on each call.
            return Character.GetAllCharacters()
                .Where(m => m != null && !m.IsDead()
                    && RarityMods3.IsMinion(m)
                    && !RarityMods3.IsRoot(m)
                    && RarityMods3.ForPacks.MasterOf(m) == c.GetZDOID())
                .ToList();
        }

        internal static void jeq(
            Character c)
        {
            var ai = c.GetBaseAI();
            if (ai != null)
            {
                ai.enabled = false;
            }

            // Disables the AI if there is one and zeroes all three speeds, the same freeze jef
            // applies to creatures that do not walk.
            c.m_speed = c.m_runSpeed = c.m_walkSpeed = 0f;
        }

        internal static List<Character> jer()
        {
            // Lists every living character that is a grove root, taken fresh from every character
            // on each call.
            return Character.GetAllCharacters()
                .Where(c => c != null && !c.IsDead() && RarityMods4.Packs.GroveRoot(c))
                .ToList();
        }

        private static void jes(
            bool ok,
            string s,
            ref adk a)
        {
            if (!ok)
            {
                a.bad++;
            }

            Line("  " + s + (ok ? string.Empty : "  ! FAIL"));
        }

        internal static string jeu(
            float v)
        {
            // Up to two decimals, with trailing zeros dropped: 1.5 gives "1.5" and 2 gives "2".
            return v.ToString("0.##");
        }

        /// <summary>
        /// A greydwarf ahead of the player — straight ahead, or set to one side in turn —
        /// given the fusion or the modifiers and levelled to them.
        /// </summary>
        private static Character jev(
            RarityFusion.Fuse fuse,
            RarityMods.Mod mods,
            float far,
            bool ahead,
            ref adk a)
        {
            // The slot counter goes up on every call, straight-ahead ones included, so they shift
            // the side offsets used by later calls.
            var slot = ++a.spot;
            // The side offset is (slot mod 7 minus 3) times 2.2, running from -6.6 to 6.6: slot 1
            // is 4.4 to the left of a.fwd, slot 4 is dead ahead, and slot 8 repeats slot 1.
            var spot = a.start + a.fwd * far + (ahead ? Vector3.zero : a.right * ((slot % 7 - 3) * 2.2f));
            var c = TgMob(a.made, "Greydwarf", spot, -a.fwd, RarityMods.Mod.None);
            if (c == null)
            {
                return null;
            }

            c.m_nview.GetZDO().Set("pt.crar.manual", true);
            // A fusion wins over the modifier set; the modifiers are only applied when the fusion
            // is None.
            if (fuse != RarityFusion.Fuse.None)
            {
                RarityFusion.Give(c, fuse);
            }
            else
            {
                RarityMods.Set(c, mods);
            }

            jew(c);
            RarityMods.Refresh(c);
            return c;
        }

        /// <summary>
        /// One star for each set of modifiers it wears (at least one), the way a worn
        /// creature is levelled.
        /// </summary>
        internal static void jew(
            Character c)
        {
            var n = 0;
            // Counts the set bits of the stored modifiers, the same bit count as jdx.
            for (var bits = (long)RarityMods.Stored(c); bits != 0; bits &= bits - 1)
            {
                n++;
            }

            // A missing or zero ModsPerStar setting counts as one modifier per star.
            var stars = Mathf.Max(1, RarityRoll.ModsPerStar?.Value ?? 1);
            // Stars are the modifier count divided by ModsPerStar, rounded up and at least one,
            // plus one for the level: five modifiers at two per star give 3 stars and level 4, and
            // none gives level 2.
            c.SetLevel(Mathf.Max(1, (n + stars - 1) / stars) + 1);
        }

        private static void jex(
            Character c,
            ref adk a)
        {
            if (c == null)
            {
                return;
            }

            a.made.Remove(c.gameObject);
            Gone4(c);
        }

        private static void jey(
            Character by,
            float dmg,
            ref adk a)
        {
            // The blow hits a.p's centre from the front along -a.fwd and can be blocked and
            // dodged.
            var hit = new HitData
            {
                m_point = a.p!.GetCenterPoint(),
                m_dir = -a.fwd,
                m_hitType = HitData.HitType.EnemyHit,
                m_blockable = true,
                m_dodgeable = true,
            };
            hit.m_damage.m_blunt = dmg;
            hit.SetAttacker(by);
            a.p!.Damage(hit);
        }

        /// <summary>
        /// A blow from the player at a creature turned to face it, so the hit lands
        /// from the front.
        /// </summary>
        private static void jez(
            Character c,
            Vector3 dir,
            float dmg,
            bool ranged,
            ref adk a)
        {
            // Both the transform and the look direction are turned, so the facing the hit is
            // judged against points back along -a.fwd.
            c.transform.rotation = Quaternion.LookRotation(-a.fwd);
            c.SetLookDir(-a.fwd);
            var hit = new HitData
            {
                m_point = c.GetCenterPoint(),
                m_dir = dir,
                m_ranged = ranged,
            };
            hit.m_damage.m_blunt = dmg;
            hit.SetAttacker(a.p!);
            c.Damage(hit);
        }
    }
}
