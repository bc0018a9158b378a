/*
 * Runs one coroutine that checks four skill-tree behaviours in the live game and records each
 * result on a shared Tally. Every section resets the player's mod rows, spawns what it needs along
 * one direction from the player, waits real time for the game to react, checks the outcome and
 * then tears its setup down. The shield section installs Harmony probes that report into a shared
 * reading. The gate section pairs placed portals by tag. The Eye section socketts a jewel and
 * reads the tree window. The run ends with a count of failed checks and any errors logged since it
 * began.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Bug 1.0.23 ("a")
        //   t1553: a shield bash may only fire its extra damage after a real parry;
        //   the probe checks there is none without one, and some after one.
        //   t1528: a ram with Reverse Impulse pulls a fuling back toward the player,
        //   never past it.
        //   T.1564: a gate named like a portal pairs with it; an unnamed gate stays
        //   out of the name pairing.
        //   T.1538: the Eye, hovered over its rift, draws one link fewer than the
        //   portals shown, and the other rifts stay hidden.
        private static IEnumerator Bugs1023aStep(Player p)
        {
            // The Tally carries the player and the failure count through the whole run, and the
            // final summary reads that count.
            var tally = new Tally { p = p };
            // Paired with ErrStop at the very end, whose result is printed as the error line of
            // the summary.
            ErrStart();
            tally.bad = 0;
            // Collects the portals and gates placed for the gate check so the cleanup loop at the
            // end can destroy them.
            var pit = new List<GameObject>();
            // Every spawn and placement below is offset along this direction from the player.
            var d = RcOpen(tally.p, 16f);

            {
                var rig = new ShieldRig { tally = tally };
                // Starts from an empty loadout and no extra rows, so mods from earlier steps
                // cannot affect the bash readings.
                Clear(rig.tally.p);
                RcRelease();
                Rows();
                yield return RcWait(0.5f);

                rig.sh = GiveRaw(rig.tally.p, "ShieldBronzeBuckler");
                rig.sword = GiveRaw(rig.tally.p, "SwordIron");
                yield return Wield(rig.tally.p, rig.sword, 4f);
                yield return Wield(rig.tally.p, rig.sh, 4f);
                // Built once and reused by every case. Its gate on the next hit after a parry is
                // the rule under test.
                var gain = new Mod(Stat.GainAsExtra, 0.27f, false)
                    { Form = Form.Inc, Gates = new[] { new Gate(Condition.NextHitAfterParry) },
                      Overs = new[] { Subject.Blunt, Subject.Fire } };
                // The Damage prefix and Setup postfix report the extra damage into shFire. They
                // are removed in the finally block once the block finishes or an exception leaves
                // it.
                var harmony = new Harmony("pov.selftest.bugs1023a");
                harmony.Patch(
                    AccessTools.Method(typeof(Character), nameof(Character.Damage)),
                    prefix: new HarmonyMethod(typeof(SelfTest), nameof(ShieldsFireProbe)));
                harmony.Patch(
                    AccessTools.Method(typeof(Projectile), nameof(Projectile.Setup)),
                    postfix: new HarmonyMethod(typeof(SelfTest), nameof(ShieldsLaunchProbe)));
                // Placed 1.4 m ahead and turned back toward the player (-d), so a bash lands on
                // it.
                rig.gd = RcSpawn("Greydwarf",
                    rig.tally.p.transform.position + d * 1.4f, -d);
                try
                {
                    if (rig.gd == null)
                        rig.tally.Check(false, "t1553 no Greydwarf");
                    else
                    {
                        // With its AI off it stays in place, and the large health pool keeps it
                        // alive through every case and the throw.
                        var gai = rig.gd.GetComponent<MonsterAI>();
                        if (gai != null) gai.enabled = false;
                        rig.gd.SetMaxHealth(50000f);
                        rig.gd.SetHealth(50000f);
                        // Each case adds other parry effects. The gated gain must stay at zero
                        // before a parry and appear after a parry in every case.
                        var cases = new[]
                        {
                            ("plain parry", new Mod[0]),
                            ("parry with shield reflect", new[] { new Mod(Stat.ReflectPct, 0.5f, false) }),
                            ("parry with stun burst and thorns", new[] { new Mod(Stat.ParryStunArea, 1f, false), new Mod(Stat.ParryThorns, 1f, false) }),
                            ("parry with Ready Answer (charged next attack)", new[] { new Mod(Stat.ChargeNextAttack, 1f, false) { Gates = new[] { Gate.On(Trigger.Parry) } } })
                        };
                        foreach (var (label, extra) in cases)
                        {
                            // Rebuilt for each case, so one case's extra mods never carry into the
                            // next.
                            var rows = new List<Mod> { new Mod(Stat.MasteryBlock2, 1f, false), gain };
                            rows.AddRange(extra);
                            Rows(rows.ToArray());
                            yield return RcWait(0.4f);
                            // -1 means no reading. The check counts anything up to 0.01 as no
                            // extra damage, so an unparried bash must read no more than 0.01 and a
                            // bash after the parry must read above 0.
                            shFire = -1f;
                            yield return rig.Bash();
                            var unparried = shFire;
                            yield return rig.Parry(label);
                            shFire = -1f;
                            yield return rig.Bash();
                            var fire = shFire;
                            rig.tally.Check(unparried >= 0f && unparried <= 0.01f && fire > 0f, string.Format("t1553 shield bash, {0}: fire without a parry {1:0.#}, after a real parry {2:0.#} (expected 0, > 0)", label, unparried, fire));
                        }
                        // Repeats the check for a thrown shield. The Setup probe is in place for
                        // this projectile path.
                        Rows(new Mod(Stat.ShieldThrow, 1f, false), gain);
                        yield return RcWait(0.5f);
                        yield return rig.Ready();
                        // The sword is taken off both before and after the parry, so it is not
                        // equipped when the attack starts.
                        if (rig.sword != null && rig.tally.p.IsItemEquiped(rig.sword)) rig.tally.p.UnequipItem(rig.sword, false);
                        yield return RcWait(0.4f);
                        yield return rig.Parry("throw");
                        if (rig.sword != null && rig.tally.p.IsItemEquiped(rig.sword)) rig.tally.p.UnequipItem(rig.sword, false);
                        // Turns the player flat toward the target's centre. The following frame
                        // lets the turn apply before the attack.
                        RcLook(rig.tally.p, RcFlat(rig.gd.GetCenterPoint() - rig.tally.p.transform.position));
                        yield return null;
                        shFire = -1f;
                        // Full stamina keeps the attack from failing for lack of it.
                        rig.tally.p.AddStamina(999f);
                        var started = rig.tally.p.StartAttack(null, false);
                        // Polls every 0.05 s for at most 2 s, about 40 polls, and stops as soon as
                        // a probe has written a reading.
                        for (var t = 0f; t < 2f && shFire < 0f; t += 0.05f)
                            yield return RcWait(0.05f);
                        rig.tally.Check(started && shFire > 0f, string.Format("t1553 thrown shield after a real parry: started {0}, fire {1:0.#} (expected > 0)", started, shFire));
                        // Gives the throw time to finish before the patches are removed and the
                        // target is destroyed.
                        yield return RcWait(2.5f);
                    }
                }
                finally
                {
                    harmony.UnpatchSelf();
                    if (rig.gd != null) ZNetScene.instance.Destroy(rig.gd.gameObject);
                }
            }
            Clear(tally.p); RcRelease(); Rows();
            yield return RcWait(0.4f);

            // t1528 -- the ram, in the air, away from the player
            var buckler = GiveRaw(tally.p, "ShieldBronzeBuckler");
            yield return Wield(tally.p, buckler, 4f);
            // Inverts knockback and raises it by a large Inc amount, which the report calls +900%.
            Rows(new Mod(Stat.KnockbackInvert, 1f, false),
                 new Mod(Stat.KnockbackPct, 9f, false) { Form = Form.Inc });
            yield return RcWait(0.4f);
            // Tests the ram at two starting distances, 2.5 m and 5 m.
            foreach (var at in new[] { 2.5f, 5f })
            {
                var fuling = RcSpawn("Goblin", tally.p.transform.position + d * at, -d);
                if (fuling == null) { tally.Check(false, "t1528 no fuling"); continue; }
                var fai = fuling.GetComponent<MonsterAI>();
                if (fai != null) fai.enabled = false;
                yield return RcWait(0.8f);
                // Puts the fuling back at the exact distance and facing after it has settled,
                // because it may have moved while spawning.
                RcPut(fuling, tally.p.transform.position + d * at);
                fuling.transform.rotation = Quaternion.LookRotation(-d);
                yield return RcWait(0.2f);
                fuling.SetMaxHealth(100000f);
                fuling.SetHealth(100000f);
                var origin = tally.p.transform.position;
                // Distance along d from where the player stands, which is the axis the pull must
                // shorten.
                var start = Vector3.Dot(fuling.transform.position - origin, d);
                // LastPull is read straight after the blow is built and is only used in the
                // report.
                var hit = ShieldOps.TestRamBlow(tally.p, fuling, out _);
                var pull = MovementOps.LastPull;
                if (hit == null) { tally.Check(false, "t1528 no ram hit"); ZNetScene.instance.Destroy(fuling.gameObject); continue; }
                // Cosine between the blow's direction and the direction toward the player. It must
                // exceed LumShare to count as a pull inward.
                var inward = Vector3.Dot(hit.m_dir, -d);
                fuling.Damage(hit);
                // Sample across the whole blow, not one instant: the least far
                // at any point of the blow counts.
                var nearest = start;
                for (var t = 0f; t < 2f; t += 0.05f)
                {
                    yield return RcWait(0.05f);
                    nearest = Mathf.Min(nearest, Vector3.Dot(fuling.transform.position - origin, d));
                }
                var rest = Vector3.Dot(fuling.transform.position - origin, d);
                // Worked example: radii of 0.5 and 0.6 give a contact distance of 1.1, so the
                // nearest sampled point must stay beyond 0.5 m. The resting point must also end at
                // least ArenaBumpsMax closer than the start.
                var contact = tally.p.GetRadius() + fuling.GetRadius();
                tally.Check(inward > LumShare
                    && nearest > contact - 0.6f && rest < start - ArenaBumpsMax,
                    string.Format("t1528 ram with Reverse Impulse and +900% knockback, fuling at {0:0.0} m: pulled toward the player {1} ({2}); nearest {3:0.00} m, rests at {4:0.00} m, contact distance {5:0.00} m (expected pulled in, never past the player)", start, inward > LumShare, pull, nearest, rest, contact));
                ZNetScene.instance.Destroy(fuling.gameObject);
                // Lets the destroyed fuling and its knockback clear before the next distance
                // spawns.
                yield return RcWait(ArenaBumpsMax);
            }
            Rows();

            // T.1564 -- an orphaned gate must not be adopted by a portal's name
            ZNetScene ns = ZNetScene.instance;
            var portalPrefab = ns.GetPrefab("portal_wood");
            var gatePrefab = ns.GetPrefab("PT_GoldlightGate");
            if (portalPrefab == null || gatePrefab == null)
                tally.Check(false, string.Format("t1564 prefabs: portal_wood {0}, gate {1}", portalPrefab != null, gatePrefab != null));
            else
            {
                // Horizontal vector at right angles to d. The tagged pair stands 8 m ahead, 4 m to
                // either side. The untagged gate and portal stand 14 m ahead, 6 m apart.
                var side = Vector3.Cross(Vector3.up, d);
                var namedPortal = UnityEngine.Object.Instantiate(portalPrefab,
                    tally.p.transform.position + d * 8f + side * 4f, Quaternion.LookRotation(-d));
                pit.Add(namedPortal);
                var namedGate = UnityEngine.Object.Instantiate(gatePrefab,
                    tally.p.transform.position + d * 8f - side * 4f, Quaternion.LookRotation(-d));
                pit.Add(namedGate);
                var unnamedGate = UnityEngine.Object.Instantiate(gatePrefab,
                    tally.p.transform.position + d * 14f, Quaternion.LookRotation(-d));
                pit.Add(unnamedGate);
                var unnamedPortal = UnityEngine.Object.Instantiate(portalPrefab,
                    tally.p.transform.position + d * 14f + side * 6f, Quaternion.LookRotation(-d));
                pit.Add(unnamedPortal);
                // Waits for the placed objects to have network views whose ZDOs can be read.
                yield return RcWait(1f);
                var portalZdo = namedPortal.GetComponent<ZNetView>().GetZDO();
                var gateZdo = namedGate.GetComponent<ZNetView>().GetZDO();
                var unnamedGateZdo = unnamedGate.GetComponent<ZNetView>().GetZDO();
                var unnamedPortalZdo = unnamedPortal.GetComponent<ZNetView>().GetZDO();
                // A random tag from 1000 to 9998 makes it unlikely that another portal in the
                // world shares it. Only this portal and gate get it.
                var tag = $"pov-t1564-{UnityEngine.Random.Range(1000, 9999)}";
                portalZdo.Set(ZDOVars.s_tag, tag);
                gateZdo.Set(ZDOVars.s_tag, tag);
                // Both untagged objects get an explicit empty tag. The untagged gate must still
                // stay unconnected even though an untagged portal stands next to it.
                unnamedGateZdo.Set(ZDOVars.s_tag, "");
                unnamedPortalZdo.Set(ZDOVars.s_tag, "");
                // Runs the name pairing pass and then waits for its results.
                Game.instance.ConnectPortals();
                yield return RcWait(0.5f);

                var portalLink = portalZdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                var gateLink = gateZdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                var unnamedLink = unnamedGateZdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                var gateTeleport = namedGate.GetComponent<TeleportWorld>();
                // Requires the link in both directions, a found target on the gate's
                // TeleportWorld, and the gate's own paired state.
                tally.Check(portalLink == gateZdo.m_uid && gateLink == portalZdo.m_uid
                    && gateTeleport != null && gateTeleport.TargetFound() && GoldlightGate.Paired(gateZdo),
                    $"t1564 gate and portal named «{tag}»: portal -> gate {portalLink == gateZdo.m_uid}, gate -> portal {gateLink == portalZdo.m_uid}, gate target found {(bool?)gateTeleport?.TargetFound()}, paired {GoldlightGate.Paired(gateZdo)} (expected all True)");
                tally.Check(unnamedLink.IsNone(), $"t1564 an unnamed gate stays out of the name pairing: connection {(unnamedLink.IsNone() ? AgNone : unnamedLink.ToString())} (expected none)");
                // Clears the test tag from the portal so it no longer matches by name.
                portalZdo.Set(ZDOVars.s_tag, "");
            }

            // T.1538 -- the Eye, hovered over its rift, counts this player's
            // rifts: the beams drawn must be one fewer than the portals shown
            // (the rift the view is already on draws none).
            var progress = Progress.Current;
            // The rift list is taken before the Eye is socketed. The rifts other than the Eye's
            // own must be hidden afterwards.
            var rifts = Rifts.Targets();
            var eye = Give(tally.p, "PT_Jewel_EyeBetweenWorlds");
            if (eye == null)
                tally.Check(false, "t1538 no Eye item");
            else
            {
                var filter = new RiftFilter();
                // Unique rarity and rolled affixes supply the rift row. Its Ref becomes the
                // filter's target, which is null when no rift row rolled.
                Rarity.Set(eye, ItemRarity.Unique);
                LootAffixes.EnsureRolled(eye);
                List<LootAffixes.Rolled> rolled = LootAffixes.Of(eye);
                filter.target = rolled.FirstOrDefault(r => r.Id == LootAffixes.JewelRiftTo.Id)?.Ref;
                // The lowest-Id jewel socket, so every run uses the same socket.
                var socket = Tree.Nodes.Values.Where(k => k.Size == NodeSize.Socket).OrderBy(k => k.Id).FirstOrDefault();
                if (socket == null || filter.target == null)
                    tally.Check(false, "t1538 no socket or no rift row");
                else
                {
                    // Remembered so the cleanup removes the allocation only when the test added
                    // it.
                    var wasAllocated = progress.Allocated.Contains(socket.Id);
                    progress.Allocated.Add(socket.Id);
                    var gem = Jewels.Gem.Of(eye);
                    // The gem is taken from the item first, and then the item leaves the inventory
                    // before the gem is placed.
                    tally.p.GetInventory().RemoveItem(eye);
                    Jewels.Place(tally.p, socket.Id, gem, true);
                    JewelReveal.AfterSocketChange();
                    yield return RcWait(0.5f);
                    var riftNode = Tree.Nodes.Values.FirstOrDefault(IsEyeRift);
                    TreeWindow.Ensure();
                    if (!TreeWindow.IsOpen)
                        TreeWindow.Instance.Toggle();
                    yield return RcWait(1.5f);
                    var shown = Tree.Portals.Count(IsShownPortal);
                    // -1 when no rift node was found, which fails the check. Worked example: 4
                    // portals shown must give 3 beam lines, since the rift under the view draws
                    // none.
                    var links = riftNode == null ? -1 : TreeWindow.Instance.BeamLinesForTest(riftNode.Id);
                    var others = rifts.Where(filter.IsOther).ToList();
                    tally.Check(riftNode != null && links == shown - 1 && others.All(IsHiddenRift),
                        string.Format("t1538 hover over the Eye's rift: rune links drawn {0}, portals shown {1}, all portals {2}, other rifts hidden {3} (expected links = shown - 1)", links, shown, Tree.Portals.Count, others.All(IsHiddenRift)));
                    // Centres the view on the rift, or on the socket when no rift was found, for
                    // the screenshot.
                    TreeWindow.Instance.ShowAt(riftNode == null ? socket.Pos : riftNode.Pos, 0.35f);
                    yield return RcWait(ArenaBumpsMax);
                    TreeWindow.Instance.BeamLinesForTest(riftNode?.Id);
                    yield return Shot("bugs1023a-eye-links", 1.5f);
                    TreeWindow.Instance.Toggle();
                    Jewels.TakeOut(tally.p, socket.Id);
                    JewelReveal.AfterSocketChange();
                    // Undoes the socket allocation only if it was not allocated before, then lets
                    // the progress state react.
                    if (!wasAllocated) progress.Allocated.Remove(socket.Id);
                    progress.AfterChange();
                }
            }

            // Destroys the placed portals and gates. Missing or invalid views are skipped, and
            // ownership is claimed before destroying.
            foreach (var spawned in pit)
            {
                if (spawned == null) continue;
                var view = spawned.GetComponent<ZNetView>();
                if (view != null && view.IsValid()) { view.ClaimOwnership(); ZNetScene.instance.Destroy(spawned); }
            }
            Clear(tally.p);
            Rows();
            Line("  bugs1023a: " + (tally.bad != 0 ? tally.bad + " problem(s)" : "OK"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>The tree node the Eye turned into its rift (JewelReveal names it Rifts.RiftName).</summary>
        private static bool IsEyeRift(Node n) => n.Name == Rifts.RiftName;

        /// <summary>A portal the tree window draws beams for: known and not concealed, as TickBeams counts it.</summary>
        private static bool IsShownPortal(string id) => Tree.Nodes.TryGetValue(id, out Node n) && !JewelReveal.Concealed(n);

        private static bool IsHiddenRift(string id) => !IsShownPortal(id);

        private sealed partial class ShieldRig
        {
            /// <summary>
            /// The same Tally as the enclosing step, so shield failures add to the one summary.
            /// </summary>
            public Tally tally;
            public ItemDrop.ItemData sh;
            public ItemDrop.ItemData sword;
            public Character gd;

            /// <summary>Waits for the player to be free, re-wields sword and shield, and tops up stamina.</summary>
            internal IEnumerator Ready()
            {
                // The wait is capped at 3 seconds (30 steps), so a player stuck in a state cannot
                // stall the test.
                for (float t = 0f; t < 3f && (tally.p.InAttack() || tally.p.InDodge() || !tally.p.CanMove() || tally.p.IsStaggering()); t += 0.1f)
                    yield return RcWait(0.1f);
                if (sword is not null && !tally.p.IsItemEquiped(sword)) yield return Wield(tally.p, sword, 4f);
                if (sh is not null && !tally.p.IsItemEquiped(sh)) yield return Wield(tally.p, sh, 4f);
                yield return RcWait(0.2f);
                tally.p.AddStamina(999f);
            }

            /// <summary>Lands a blockable hit inside the parry window and logs the parry count and token.</summary>
            internal IEnumerator Parry(string label)
            {
                yield return Ready();
                int parries0 = Combat.ParryCount;
                tally.p.SetGodMode(false);
                tally.p.m_blocking = true;
                // m_blockTimer is set through Traverse to a just-started value, so the hit arrives
                // inside the parry window instead of as a plain block.
                Traverse.Create(tally.p).Field("m_blockTimer").SetValue(0.05f);
                tally.p.AddStamina(999f);
                var hit = new HitData
                {
                    m_point = tally.p.GetCenterPoint(), m_dir = -tally.p.transform.forward,
                    m_hitType = HitData.HitType.EnemyHit, m_blockable = true, m_dodgeable = false
                };
                hit.m_damage.m_blunt = 5f;
                hit.SetAttacker(gd);
                tally.p.Damage(hit);
                // Blocking and god mode stay on for one frame, so the damage is handled while the
                // player is still blocking.
                yield return null;
                tally.p.m_blocking = false;
                tally.p.SetGodMode(true);
                Line(string.Format("    {0}: parried {1}, token right after: {2}", label, Combat.ParryCount - parries0, Tokens.ParryState));
                // The token is read twice: once right after the parry and once 0.3 seconds later, to
                // show whether it survives until the next attack.
                yield return RcWait(0.3f);
                Line("    " + label + ": token before the next attack: " + Tokens.ParryState);
            }

            /// <summary>Faces the target and starts a shield bash, waiting until it triggers.</summary>
            internal IEnumerator Bash()
            {
                yield return Ready();
                RcLook(tally.p, RcFlat(gd.GetCenterPoint() - tally.p.transform.position));
                yield return null;
                int trig0 = ShieldOps.BashTriggers;
                tally.p.StartAttack(null, true);
                // The wait lasts up to 2.5 seconds and ends as soon as the bash trigger count changes.
                for (float t = 0f; t < 2.5f && ShieldOps.BashTriggers == trig0; t += 0.05f)
                    yield return RcWait(0.05f);
                yield return RcWait(0.3f);
            }
        }

        private sealed partial class RiftFilter
        {
            /// <summary>
            /// Ref of the Eye's rift row, or null when none rolled. IsOther compares the world's
            /// rifts against it.
            /// </summary>
            public string target;

            internal bool IsOther(string rift) => rift != target;
        }

        /// <summary>A hit the player lands on someone else records its fire and blunt.</summary>
        private static void ShieldsFireProbe(Character __instance, HitData hit)
        {
            if (hit == null || hit.GetAttacker() != Player.m_localPlayer || __instance == Player.m_localPlayer)
            {
                return;
            }

            // Max keeps the strongest hit seen, so later weak hits don't hide it.
            shFire  = Mathf.Max(shFire,  hit.m_damage.m_fire);
            shBlunt = Mathf.Max(shBlunt, hit.m_damage.m_blunt);
        }

        /// <summary>And so does a projectile the player launches: the hit it carries is recorded.</summary>
        private static void ShieldsLaunchProbe(Projectile __instance, Character owner, HitData hitData)
        {
            if (owner == Player.m_localPlayer && hitData != null)
            {
                shFire = Mathf.Max(shFire, hitData.m_damage.m_fire);
            }
        }
    }

}
