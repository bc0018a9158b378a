/*
 * Runs two batches of live-world checks for the talent tree mod and prints a pass or fail line for
 * each, plus a summary per batch. Each batch zeroes acBad, brackets its run with ErrStart and
 * ErrStop, and before every check calls Clear, Rows with no arguments, SetGodMode and ToArena in
 * the same order, then runs the check through Safe under its label. The checks spawn real prefabs
 * near the player and add stat rows through Rows with Mod entries. They then call into the mod's
 * own classes (WaterCombat, Companions, CraftSaddle, ShipCrate, XpSources, CraftDraft) and pass a
 * condition and a message to Ac. Most checks destroy what they spawned and remove what they added
 * to the bag before returning.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Splatform;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// 1.10.4's triage bugs as direct checks: each one runs in a fresh arena with god mode on, and the
        /// step ends with its fail count and the errors logged meanwhile.
        /// </summary>
        private static IEnumerator Triage1104Step(Player p)
        {
            // ErrStart here and ErrStop in the summary bracket the whole batch, so the error text
            // reported covers all eight checks together rather than one.
            ErrStart();
            // Zeroed per batch so the summary's OK or FAIL count reflects only this batch; a count
            // left from an earlier step would report failures here.
            acBad = 0;
            // The cast on each entry gives every tuple the same element type so they fit one
            // array; a new check is added as one more row with its label.
            foreach (var step in new[]
            {
                (n: "t2009 fish catch once", run: (Func<Player, IEnumerator>)T2009Fish),
                (n: "t2003 shields in water", run: (Func<Player, IEnumerator>)T2003Shields),
                (n: "t2021 burn kill credit", run: (Func<Player, IEnumerator>)T2021Burn),
                (n: "t2026/t2039 companion follow", run: (Func<Player, IEnumerator>)T2026Companion),
                (n: "t2013/t2014 saddle", run: (Func<Player, IEnumerator>)T2013Saddle),
                (n: "t2023 drakkar crate", run: (Func<Player, IEnumerator>)T2023Drakkar),
                (n: "t2018 portal crate", run: (Func<Player, IEnumerator>)T2018Portal),
                (n: "t2006 nearby chests", run: (Func<Player, IEnumerator>)T2006Chests),
            })
            {
                // These four steps run before every check, not once per batch, so each check
                // starts from the same setup whatever the previous check left behind.
                Clear(p);
                Rows();
                p.SetGodMode(true);
                // Yielding the ToArena coroutine means the check below starts only after it has
                // finished.
                yield return ToArena(p);
                // step.run(p) only builds the coroutine; its body runs as Safe iterates it, with
                // the label passed alongside.
                yield return Safe(step.n, step.run(p));
            }

            // With acBad at 2, for example, this prints "  triage1104: 2 FAIL(s); errors: "
            // followed by whatever ErrStop returns.
            Line("  triage1104: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>
        /// Probes for something solid from 1.5 m above the point, so a point slightly below a
        /// surface still finds it. It falls back to the zone system's ground height, and returns
        /// the point unchanged when neither succeeds; only y is ever changed.
        /// </summary>
        private static Vector3 Ground(Vector3 at)
        {
            if (Levitate.SolidBelow(at + Vector3.up * 1.5f, out var g)) at.y = g;
            else if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out g)) at.y = g;
            return at;
        }

        /// <summary>Spawn a creature for a non-peer check at the (grounded, nudged-up) point facing «face».</summary>
        private static Character TrSpawn(string prefab, Vector3 at, Vector3 face)
        {
            // An unknown prefab name prints a line and returns null; every caller tests for null
            // and fails its own check.
            GameObject pf = ZNetScene.instance.GetPrefab(prefab);
            if (pf == null) { Line("  ! no prefab " + prefab); return null; }
            // The creature is placed 0.2 m above the grounded point.
            at = Ground(at) + Vector3.up * 0.2f;
            Vector3 f = face;
            // Flattening removes pitch so the creature stands level. A face that is zero or
            // straight up, such as (0,1,0), flattens to (0,0,0) with sqrMagnitude 0, below 0.001,
            // so Vector3.forward is used instead of giving LookRotation no direction.
            f.y = 0f;
            if (f.sqrMagnitude < 0.001f) f = Vector3.forward;
            // GetComponent<Character> yields null for a prefab without one, so callers see null
            // here as well.
            return UnityEngine.Object.Instantiate(pf, at, Quaternion.LookRotation(f)).GetComponent<Character>();
        }

        private static string Above(Player p, Component c)
        {
            // The three format sections cover positive, negative and zero gaps. A creature at y
            // 12.34 with the player at y 10 gives "+2.3 m above the player", a gap of -0.5 gives
            // "-0.5 m", and exactly 0 gives "0 m". A null component gives AgNone.
            return c == null ? AgNone : $"{c.transform.position.y - p.transform.position.y:+0.0;-0.0;0} m above the player";
        }

        // The first pickup of a landed fish is a catch and marks the fish in the bag; dropping that fish
        // and picking it up again is no new catch and gives no bonus.
        private static IEnumerator T2009Fish(Player p)
        {
            var inv = p.GetInventory();
            GameObject pf = ZNetScene.instance.GetPrefab("Fish1");
            if (pf == null) { Ac(false, "t2009 no Fish1 prefab"); yield break; }
            // The fish is spawned 1.5 m ahead of the player, grounded and lifted 0.2 m.
            var go = UnityEngine.Object.Instantiate(pf, Ground(p.transform.position + p.transform.forward * 1.5f) + Vector3.up * 0.2f, Quaternion.identity);
            yield return W(1.5f);
            var f = go.GetComponent<Fish>();
            // Counting by the shared item name includes any fish already in the bag, so only the
            // change from n0 matters.
            int n0 = inv.CountItems(pf.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            // Read before Interact, so it reflects the fish as it lay before the pickup.
            bool outOfWater = f.IsOutOfWater();
            f.Interact(p, false, false);
            yield return W(1.0f);
            // Events.Since gives seconds since the last catch trigger; a value under 1.5 s right
            // after the pickup ties the trigger to this pickup.
            float since = Events.Since(Trigger.Catch);
            int n1 = inv.CountItems(pf.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            Ac(outOfWater && since < 1.5f && n1 == n0 + 1,
               $"t2009 first pickup of a landed fish is a catch: out of water {outOfWater}, «on catch» {since:0.0} s ago, fish {n0}->{n1}");
            // The bag item is matched by drop prefab name rather than shared name; caught stays
            // null if none matches, and the mark check then fails instead of throwing.
            var caught = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Fish1");
            Ac(caught?.m_customData != null && caught.m_customData.ContainsKey("pt.fish.caught"), "t2009 the fish in the bag carries the catch mark");
            if (caught == null) yield break;
            // Only one fish from the stack is dropped.
            p.DropItem(inv, caught, 1);
            yield return W(2.5f);
            // The dropped fish is taken as the nearest Fish within 6 m of the player; any other
            // fish lying nearer would be chosen instead.
            Fish dropped = UnityEngine.Object.FindObjectsByType<Fish>(FindObjectsSortMode.None)
                .Where(x => x != null && Vector3.Distance(x.transform.position, p.transform.position) < 6f)
                .OrderBy(x => Vector3.Distance(x.transform.position, p.transform.position)).FirstOrDefault();
            if (dropped == null) { Ac(false, "t2009 dropped fish not found"); yield break; }
            dropped.Interact(p, false, false);
            yield return W(1.0f);
            // The first catch was under 1.5 s old at its reading, and 2.5 s plus 1.0 s more have
            // been yielded since. A value above 2 s therefore means the second pickup fired no new
            // trigger, while a fresh one would read about 1 s.
            float again = Events.Since(Trigger.Catch);
            int n2 = inv.CountItems(pf.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            Ac(again > 2f && n2 == n1,
               $"t2009 dropped and picked up again is no new catch: «on catch» {again:0.0} s ago (>2 expected), fish {n1}->{n2} (no bonus)");
            // Removes up to 99 fish by shared name, including any that were in the bag before the
            // check.
            inv.RemoveItem(pf.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, 99);
        }

        private static IEnumerator T2003Shields(Player p)
        {
            var inv = p.GetInventory();
            // The shield is added at quality 1, variant 0, crafted by the player.
            var shield = inv.AddItem("ShieldWood", 1, 1, 0, p.GetPlayerID(), p.GetPlayerName());
            // Unequipping first leaves the shield as the only equipped item when
            // ShouldHideForSwimming is read.
            p.UnequipAllItems();
            yield return W(0.3f);
            p.EquipItem(shield);
            yield return W(0.3f);
            // before is read with no WaterMelee row; the Flat WaterMelee row is then added and
            // with is read again, and the check expects true then false.
            bool before = WaterCombat.ShouldHideForSwimming(true, p);
            Rows(new Mod(Stat.WaterMelee, 1f) { Form = Form.Flat });
            yield return W(0.3f);
            bool with = WaterCombat.ShouldHideForSwimming(true, p);
            // Passes when the shield has no attack, or when WaterCombat.AllowsAttack accepts its
            // attack; AllowsAttack is called first either way.
            bool attack = WaterCombat.AllowsAttack(shield.m_shared.m_attack, shield) || shield.m_shared.m_attack == null;
            p.UnequipAllItems();
            yield return W(0.2f);
            // With empty hands the expected answer is still true, so the row changes only the
            // shield case.
            bool empty = WaterCombat.ShouldHideForSwimming(true, p);
            // a shield alone hides while swimming, the node keeps it, and empty hands still hide
            Ac(before && !with && empty, $"t2003 shield only, swimming: hidden without the node {before}, kept with Fray Amid Waves {!with}, empty hands still 'hide' {empty}");
            Ac(attack, "t2003 a shield's melee attack is allowed in water");
            inv.RemoveItem(shield);
        }

        /// <summary>The BURN tick’s kill must be counted for the KEEPER with the minion gone by then,
        /// and must answer «own blow no».</summary>
        private static IEnumerator T2021Burn(Player p)
        {
            Vector3 fwd = p.transform.forward;
            // The minion is spawned 3 m ahead facing the player; StaffRootPrefab is tried only if
            // the first prefab gives null.
            var minion = RcSpawn("Skeleton_Friendly", p.transform.position + fwd * 3f, -fwd);
            if (minion == null) minion = RcSpawn(StaffRootPrefab, p.transform.position + fwd * 3f, -fwd);
            if (minion == null) { Ac(false, "t2021 no minion spawned"); yield break; }
            // MinionLife is added only when the spawned prefab lacks it, so it is never doubled.
            if (minion.GetComponent<MinionLife>() == null) minion.gameObject.AddComponent<MinionLife>();
            // Born time comes from ZNet time ticks, life is 120, and both keeper and tamer are the
            // player's id; the check later expects credit to reach this keeper.
            var z = minion.m_nview.GetZDO();
            z.Set("pt_minion_born", ZNet.instance.GetTime().Ticks);
            z.Set("pt_minion_life", 120f);
            z.Set("pt_minion_q", 1);
            z.Set("pt_minion_keeper", p.GetPlayerID());
            z.Set("pt_tamer", p.GetPlayerID());
            // The target stands 6 m ahead, 3 m beyond the minion, facing away from the player.
            var t = RcSpawn("Greydwarf", p.transform.position + fwd * 6f, fwd);
            if (t == null) { Ac(false, "t2021 no target"); yield break; }
            Calm(new List<Character> { t, minion });
            yield return W(0.5f);
            // This first hit deals 1 fire with the minion as attacker. The later tick sets no
            // attacker, so the check passes only if credit reaches the keeper without one on the
            // killing hit.
            var h = new HitData();
            h.m_damage.m_fire = 1f;
            h.m_point = t.GetCenterPoint();
            h.m_dir = fwd;
            h.m_hitType = HitData.HitType.EnemyHit;
            h.SetAttacker(minion);
            t.Damage(h);
            yield return W(0.4f);
            // gone before the burn ticks: this is the DoT case, not the direct blow
            ZNetScene.instance.Destroy(minion.gameObject);
            yield return W(0.5f);
            // Read while the target is alive; XpSources.LastCredited must equal this id
            // afterwards.
            var id = t.GetZDOID();
            var tick = new HitData { m_point = t.GetCenterPoint(), m_hitType = HitData.HitType.Burning };
            // A Burning-type hit of 1e6 fire with no attacker, so the kill comes from the tick and
            // not from the first hit.
            tick.m_damage.m_fire = 1e6f;
            t.ApplyDamage(tick, true, false);
            yield return W(1.2f);
            Ac(XpSources.LastCredited == id && !XpSources.LastCreditedOwnBlow,
               $"t2021 burn tick after the minion is gone: credited to the keeper {XpSources.LastCredited == id} (own blow {XpSources.LastCreditedOwnBlow})");
            // Destroys the target only if it still exists after the kill.
            if (t != null) ZNetScene.instance.Destroy(t.gameObject);
        }

        /// <summary>
        /// The companion settings: a tame wolf follows its owner by the game's own follow record, a cart finds
        /// it as a draft animal, and Wait holds it against that record.
        /// </summary>
        private static IEnumerator T2026Companion(Player p)
        {
            // a real minion on the ground, following this test process’s player
            Vector3 fwd = p.transform.forward;
            // The wolf is spawned 4 m ahead facing the player.
            var wolf = TrSpawn("Wolf", p.transform.position + fwd * 4f, -fwd);
            if (wolf == null) { Ac(false, "t2026 no wolf"); yield break; }
            wolf.SetTamed(true);
            yield return W(0.3f);
            var z = wolf.m_nview.GetZDO();
            z.Set("pt.comp.owner", p.GetPlayerID());
            z.Set("pt.comp.name", "Selftest");
            // Command 0 is the following state; 1, set further down, is Wait.
            z.Set("pt.comp.cmd", 0);
            // the game's «follow» record carries the OWNER’S NAME
            z.Set(ZDOVars.s_follow, p.GetPlayerName());
            // An existing Brain is reused, otherwise one is added. Apply runs after every key
            // above is written, so it sees owner, command and follow record together.
            var brain = wolf.GetComponent<Companions.Brain>() ?? wolf.gameObject.AddComponent<Companions.Brain>();
            brain.Apply(true);
            yield return W(0.6f);
            var ai = wolf.GetComponent<MonsterAI>();
            // Both must hold: the AI's follow target is the player object, and the record still
            // holds the player's name.
            bool follows = ai.GetFollowTarget() == p.gameObject && z.GetString(ZDOVars.s_follow, "") == p.GetPlayerName();
            Ac(follows && Companions.Follows(wolf, p),
               $"t2026 follow: the game's record names the owner {follows}, Follows {Companions.Follows(wolf, p)}");

            // The cart is placed 3 m to the player's right, grounded and 0.3 m up, and its Vagon
            // is looked up among child objects.
            var cart = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Cart"), Ground(p.transform.position + p.transform.right * 3f) + Vector3.up * 0.3f, Quaternion.identity);
            yield return W(0.6f);
            var v = cart.GetComponentInChildren<Vagon>();
            // CraftDraft.Animal is asked only when a Vagon exists; the check requires it to return
            // this very wolf.
            var pulled = v != null ? CraftDraft.Animal(v, p) : null;
            Ac(pulled == wolf,
               "t2039 Draft Animals finds the following companion: " + (pulled != null ? pulled.m_name : AgNone)
               + " (wolf " + Above(p, wolf) + ", cart " + Above(p, v)
               + AgComma + $"{(v != null ? Vector3.Distance(wolf.transform.position, v.transform.position) : -1):0.0} m from the wolf, tamed {wolf.IsTamed()}, body {wolf.m_body != null}, follows {Companions.Follows(wolf, p)})");

            // Wait: follow target AND the game's «follow» record both nulled, held for 2.5 s
            z.Set("pt.comp.cmd", 1);
            // Apply runs again after the command changes to 1, with the follow record still set
            // from before.
            brain.Apply(true);
            yield return W(2.5f);
            // All three must hold after 2.5 s: no follow target, an empty follow record, and
            // Follows false.
            bool waiting = ai.GetFollowTarget() == null && z.GetString(ZDOVars.s_follow, "") == "" && !Companions.Follows(wolf, p);
            Ac(waiting,
               $"t2026 Wait holds 2.5 s against the game's follow record: follow target {(ai.GetFollowTarget() != null ? ai.GetFollowTarget().name : AgNone)}, record '{z.GetString(ZDOVars.s_follow, "")}'");

            ZNetScene.instance.Destroy(cart);
            ZNetScene.instance.Destroy(wolf.gameObject);
        }

        /// <summary>
        /// The saddle: Any Saddle’s seat bone and the rider-attack ask, both reaching real code.
        /// </summary>
        private static IEnumerator T2013Saddle(Player p)
        {
            // Bjorn must carry the seat; for Wolf and Boar a missing seat passes, since Ac
            // receives mount != "Bjorn".
            foreach (string mount in new[] { "Bjorn", "Wolf", "Boar" })
            {
                var pf = ZNetScene.instance.GetPrefab(mount);
                var tg = pf?.GetComponent<Tameable>();
                var sa = tg?.m_saddle;
                if (sa == null || sa.name != "PT_AnySaddle")
                { Ac(mount != "Bjorn", $"t2013 {mount}: no Any Saddle seat"); continue; }
                // The seat's bone is the attach point's parent, and its name must contain "spine"
                // in any case. up is measured from the prefab root, or is -1 when there is no
                // attach point.
                var pt = sa.m_attachPoint;
                var bone = pt != null ? pt.parent : null;
                float up = pt != null ? pt.position.y - pf.transform.position.y : -1f;
                Ac(bone != null && bone.name.ToLowerInvariant().Contains("spine"),
                   $"t2013 {mount}: seat on bone '{(bone != null ? bone.name : AgNone)}', {up:0.00} m above the root");
            }

            // a tame wolf calm in front of the player, asked to strike by the rider's request
            yield return W(0.2f);
            Vector3 fwd = p.transform.forward;
            var wolf = TrSpawn("Wolf", p.transform.position + fwd * 4f, -fwd);
            if (wolf == null) { Ac(false, "t2014 no wolf"); yield break; }
            wolf.SetTamed(true);
            Calm(new List<Character> { wolf });
            yield return W(0.5f);
            // the rider's attack request is an RPC; the saddle records whether the game started the attack
            CraftSaddle.LastStrike = false;
            wolf.m_nview.InvokeRPC("PT_SaddleStrike", new object[] { false });
            yield return W(0.25f);
            Ac(CraftSaddle.LastStrike, $"t2014 the mount strikes on the rider's attack request: the game started its attack {CraftSaddle.LastStrike} (wolf {Above(p, wolf)}, in attack now {wolf.InAttack()}, weapon {((Humanoid)wolf).GetCurrentWeapon()?.m_shared.m_name ?? AgNone})");
            // the guard: only a creature that CAN fight is asked
            var deer = TrSpawn("Deer", p.transform.position + fwd * 4f + p.transform.right * 3f, -fwd);
            // A null deer also fails this check.
            Ac(deer != null && !Companions.CanFight(deer), "t2014 a deer cannot fight (the rider is told so)");
            ZNetScene.instance.Destroy(wolf.gameObject);
            if (deer != null) ZNetScene.instance.Destroy(deer.gameObject);
        }

        /// <summary>
        /// The drakkar crate: both longship hulls are packed into a crate, and the crate in hand offers the
        /// packed ship as a buildable piece with its requirements met.
        /// </summary>
        private static IEnumerator T2023Drakkar(Player p)
        {
            // The ShipRemoveAnywhere row is added once and covers both hulls.
            Rows(new Mod(Stat.ShipRemoveAnywhere, 1f) { Form = Form.Flat });
            foreach (string shipName in new[] { "VikingShip_Ashlands", "VikingShip" })
            {
                // Each hull is placed 14 m ahead, grounded and lifted 1 m.
                var at = Ground(p.transform.position + p.transform.forward * 14f) + Vector3.up * 1f;
                var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(shipName), at, Quaternion.identity);
                var piece = go.GetComponent<Piece>();
                var ship = go.GetComponentInChildren<Ship>();
                // The player is set as creator before packing.
                piece.SetCreator(p.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                yield return W(0.4f);
                // Pack is reached by name through Traverse with the arguments p, piece and ship,
                // so its name and parameters must match; a mismatch shows only at run time.
                bool packed = HarmonyLib.Traverse.Create(typeof(ShipCrate)).Method("Pack", p, piece, ship).GetValue<bool>();
                yield return W(0.4f);

                // Matched by drop prefab name, for example "PT_PackedShip_VikingShip" for the
                // second hull.
                var crate = p.GetInventory().GetAllItems().FirstOrDefault(x => x.m_dropPrefab != null && x.m_dropPrefab.name == "PT_PackedShip_" + shipName);
                // On failure the hull is destroyed and the loop moves on to the next one.
                if (!packed || crate == null)
                { Ac(false, $"t2023 {shipName}: packed {packed}, crate {crate != null}"); if (go != null) ZNetScene.instance.Destroy(go); continue; }

                // rehearse the place: equip the crate, ask its build piece and whether its requirements are met
                p.EquipItem(crate);
                yield return W(0.4f);
                var pt = crate.m_shared.m_buildPieces;
                // The crate's first build piece is taken as the placeable ship; built stays null
                // when the crate has no build pieces.
                var built = pt?.m_pieces != null ? pt.m_pieces.FirstOrDefault()?.GetComponent<Piece>() : null;
                bool met = built != null && p.HaveRequirements(built, Player.RequirementMode.CanBuild);
                Ac(met && ShipCrate.Packed(p, built),
                   $"t2023 {shipName}: crate in hand, table piece {(built != null ? built.name : AgNone)}, requirements met {met}, packed match {ShipCrate.Packed(p, built)}");
                // Unequipping and removing the crate means the next hull starts without one in the
                // bag.
                p.UnequipItem(crate);
                p.GetInventory().RemoveItem(crate);
            }
        }

        /// <summary>
        /// The portal crate: a Field Portal away from a bench is packed into a Portal Crate on removal, with
        /// the no-build check lifted for the test.
        /// </summary>
        private static IEnumerator T2018Portal(Player p)
        {
            // Both rows are needed: one for the Field Portal, one for removal anywhere.
            Rows(new Mod(Stat.FieldPortal, 1f) { Form = Form.Flat },
                 new Mod(Stat.PortalRemoveAnywhere, 1f) { Form = Form.Flat });
            var at = Ground(p.transform.position + p.transform.forward * 3f);
            // A wood portal is placed 3 m ahead, facing the player.
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("portal_wood"), at, Quaternion.LookRotation(-p.transform.forward));
            yield return W(0.8f);
            var piece = go.GetComponent<Piece>();
            piece.SetCreator(p.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            // bench is true only when the portal's station is in build range of the player; the
            // check expects false.
            bool bench = piece.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, p.transform.position) != null;

            // the order the hooks run in, from Harmony's patch list
            var pi = HarmonyLib.Harmony.GetPatchInfo(HarmonyLib.AccessTools.Method(typeof(Player), "RemovePiece"));
            // Prefixes are sorted by descending priority and printed as TypeName(priority); this
            // line is information only and adds no pass or fail.
            Line("  info t2018 RemovePiece prefixes in order: " + (pi == null ? AgNone : string.Join(AgComma, pi.Prefixes.OrderByDescending(x => x.priority).Select(x => $"{x.PatchMethod.DeclaringType?.Name}({x.priority})"))));

            // Counts existing portal crates so only the increase is judged.
            int before = p.GetInventory().GetAllItems().Count(x => x.m_dropPrefab != null && x.m_dropPrefab.name.StartsWith("PT_PackedPortal_"));
            // a throwaway patch lifts the no-build check while the crate is packed
            var g = new HarmonyLib.Harmony("pov.selftest.t2018");
            g.Patch(HarmonyLib.AccessTools.Method(typeof(Location), "IsInsideNoBuildLocation"),
                prefix: new HarmonyLib.HarmonyMethod(typeof(SelfTest), nameof(NoBuildOff)));
            bool packed;
            // The finally removes the throwaway patch even if PackOnRemoveForTest throws; without
            // it, the no-build check would stay lifted after the test.
            try { packed = ShipCrate.PackOnRemoveForTest(p, piece); }
            finally { g.UnpatchSelf(); }
            yield return W(1f);
            int after = p.GetInventory().GetAllItems().Count(x => x.m_dropPrefab != null && x.m_dropPrefab.name.StartsWith("PT_PackedPortal_"));
            // Gone when Unity reports the object destroyed or its ZNetView is no longer valid.
            bool gone = go == null || !go.GetComponent<ZNetView>().IsValid();
            Ac(!bench && packed && after == before + 1 && gone,
               $"t2018 Field Portal + Portal Crate away from a bench (bench in range {bench}): packed {packed}, crate {before}->{after}, portal gone {gone}");
            // ToList copies the matches first, so items are removed from the bag without changing
            // the list being iterated.
            foreach (var m in p.GetInventory().GetAllItems().Where(x => x.m_dropPrefab != null && x.m_dropPrefab.name.StartsWith("PT_PackedPortal_")).ToList()) p.GetInventory().RemoveItem(m);
            if (go != null) ZNetScene.instance.Destroy(go);
        }

        /// <summary>
        /// Crafting from nearby chests: with an empty bag, the Club's Wood is taken from a chest beside the player.
        /// </summary>
        private static IEnumerator T2006Chests(Player p)
        {
            Rows(new Mod(Stat.ChestsWeapons, 1f) { Form = Form.Flat });
            // Removes up to 999 wood so the bag cannot supply any.
            p.GetInventory().RemoveItem("$item_wood", 999);
            var box = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), Ground(p.transform.position + p.transform.right * 2f), Quaternion.identity);
            yield return W(0.8f);
            var c = box.GetComponent<Container>();
            // The chest gets 20 wood and is saved before the recipe is read.
            c.GetInventory().AddItem("Wood", 20, 1, 0, 0, "", false, false);
            c.Save();
            yield return W(0.5f);
            var recipe = ObjectDB.instance.GetRecipe(ObjectDB.instance.GetItemPrefab("Club").GetComponent<ItemDrop>().m_itemData);
            var ui = InventoryGui.instance;
            // The current recipe is kept so the finally can restore it together with clearing
            // Crafting.crafting.
            var saved = ui.m_craftRecipe;
            ui.m_craftRecipe = recipe;
            Crafting.crafting = true;
            // the recipe's own Wood lines are what the chest must give
            int need = recipe.m_resources.Where(r => r.m_resItem.name == "Wood").Sum(r => r.m_amount);
            // Asked before consuming, so can reports whether the chest made the recipe craftable.
            bool can = p.HaveRequirements(recipe, false, 1, 1);
            try { p.ConsumeResources(recipe.m_resources, 1, -1, 1); }
            finally { Crafting.crafting = false; ui.m_craftRecipe = saved; }
            yield return W(0.5f);
            int chestAfter = c.GetInventory().CountItems("$item_wood");
            // If the Club needed 6 wood, for example, the chest must hold 14 afterwards.
            Ac(can && chestAfter == 20 - need, $"t2006 Club ({need} wood) with an empty bag and 20 wood in a chest: craftable {can}, chest {20}->{chestAfter}");
            ZNetScene.instance.Destroy(box);
        }

        /// <summary>
        /// A second batch with the same per-check setup and summary format under its own label; it
        /// also zeroes acBad, so its count stands apart from the first batch.
        /// </summary>
        private static IEnumerator Triage1104bStep(Player p)
        {
            ErrStart();
            acBad = 0;
            foreach (var step in new[]
            {
                (n: "t1974 sight rpc", run: (Func<Player, IEnumerator>)T1974Rpc),
                (n: "t1924 ward poison", run: (Func<Player, IEnumerator>)T1924Ward),
                (n: "t1997 careful builder", run: (Func<Player, IEnumerator>)T1997Careful),
                (n: "t1999 door shut", run: (Func<Player, IEnumerator>)T1999Door),
                (n: "t1950 ram finds dummy", run: (Func<Player, IEnumerator>)T1950Dummy),
                (n: "t1994 pair stance", run: (Func<Player, IEnumerator>)T1994Stance),
                (n: "t1787 ring worn for others", run: (Func<Player, IEnumerator>)T1787Ring),
                (n: "t1989 loading shelter", run: (Func<Player, IEnumerator>)T1989Grace),
            })
            {
                Clear(p);
                Rows();
                p.SetGodMode(true);
                yield return ToArena(p);
                yield return Safe(step.n, step.run(p));
            }
            Line("  triage1104b: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        private static IEnumerator T1974Rpc(Player p)
        {
            // Reads ZRoutedRpc's m_functions field by reflection as an IDictionary whose keys are
            // the stable hash codes of RPC names; if the field cannot be read, both results are
            // false.
            var fn = HarmonyLib.Traverse.Create(ZRoutedRpc.instance).Field("m_functions").GetValue() as IDictionary;
            bool open = fn != null && fn.Contains(StringExtensionMethods.GetStableHashCode("PT_SightAsk"));
            bool comp = fn != null && fn.Contains(StringExtensionMethods.GetStableHashCode("PT_CompMsg"));
            Ac(open && comp, $"t1974 answers registered from the world's start without the mastery: map sight {open}, companions {comp}");
            // The check needs no frames; yield break just lets it run as a coroutine like the
            // others.
            yield break;
        }
    }
}
