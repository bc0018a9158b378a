/*
 * Runs a series of coroutine self-tests that each take the local player, spawn game objects near
 * them and drive one mod feature directly. Each test waits between steps by yielding W, checks the
 * result by passing a condition and a message to Ac, and destroys what it spawned. Tests that need
 * a passive stat first call Rows with flat Mod values. RcSpawn, TrSpawn, Ground and Calm are
 * shared spawn and placement helpers; Harmony is used for reflection and for one temporary patch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// 2.0.21 #; 2.0.26 and #: the token ring's burn damage outlives the minion it was aimed with
        /// and is still credited to its keeper; a tamed animal follows its keeper and answers Wait.
        /// </summary>
        private static IEnumerator T2021Burn(Player p)
        {
            // The minion stands 3 m ahead of the player facing back, and the target 6 m ahead
            // facing away, so the minion sits between the player and its target.
            Vector3 fwd = p.transform.forward;
            Character minion = RcSpawn("Skeleton_Friendly", p.transform.position + fwd * 3f, -fwd);
            // If the friendly skeleton prefab yields nothing, the StaffRootPrefab minion is tried
            // at the same spot before the test gives up.
            if (minion == null) minion = RcSpawn(StaffRootPrefab, p.transform.position + fwd * 3f, -fwd);
            if (minion == null) { Ac(false, "t2021 no minion spawned"); yield break; }
            // Adds a MinionLife component if the spawned body lacks one, before the minion fields
            // are written to its ZDO.
            if (minion.GetComponent<MinionLife>() == null) minion.gameObject.AddComponent<MinionLife>();
            ZDO mz = minion.m_nview.GetZDO();
            // Born time is network time in ticks, with a life of 120, a q of 1, and both keeper
            // and tamer set to the player's ID.
            mz.Set("pt_minion_born", ZNet.instance.GetTime().Ticks);
            mz.Set("pt_minion_life", 120f);
            mz.Set("pt_minion_q", 1);
            mz.Set("pt_minion_keeper", p.GetPlayerID());
            mz.Set("pt_tamer", p.GetPlayerID());
            Character target = RcSpawn("Greydwarf", p.transform.position + fwd * 6f, fwd);
            if (target == null) { Ac(false, "t2021 no target"); yield break; }
            // Target and minion both go through Calm before any scripted hit.
            Calm(new List<Character> { target, minion });
            yield return W(0.5f);
            // A 1-point fire hit attributed to the minion, so the target's burn begins with the
            // minion as its attacker.
            HitData ignite = new HitData { m_point = target.GetCenterPoint(), m_dir = fwd, m_hitType = HitData.HitType.EnemyHit };
            ignite.m_damage.m_fire = 1f;
            ignite.SetAttacker(minion);
            target.Damage(ignite);
            yield return W(0.4f);
            // The minion is destroyed before the burn tick lands; this missing attacker is the
            // case under test.
            ZNetScene.instance.Destroy(minion.gameObject);
            yield return W(0.5f);
            ZDOID id = target.GetZDOID();
            // A Burning-type hit of 1e6 fire applied through ApplyDamage is far beyond a
            // greydwarf's health, so this single tick kills it and forces an XP credit.
            HitData burn = new HitData { m_point = target.GetCenterPoint(), m_hitType = HitData.HitType.Burning };
            burn.m_damage.m_fire = 1e6f;
            target.ApplyDamage(burn, true, false);
            yield return W(1.2f);
            // Passes only when the last credited id is this target's ZDOID and the credit was not
            // flagged as the player's own blow.
            Ac(XpSources.LastCredited == id && !XpSources.LastCreditedOwnBlow,
                $"t2021 burn tick after the minion is gone: credited to the keeper {XpSources.LastCredited == id} (own blow {XpSources.LastCreditedOwnBlow})");
            // A killed target may already be destroyed, and Unity's overloaded null comparison
            // then skips the second Destroy.
            if (target != null) ZNetScene.instance.Destroy(target.gameObject);
        }

        /// <summary>
        /// Checks that a tamed wolf marked as the player's companion follows them, is picked for a
        /// cart standing beside them, and stops following for 2.5 s once its command is set to 1.
        /// </summary>
        private static IEnumerator T2026Companion(Player p)
        {
            Vector3 fwd = p.transform.forward;
            Character wolf = TrSpawn("Wolf", p.transform.position + fwd * 4f, -fwd);
            if (wolf == null) { Ac(false, "t2026 no wolf"); yield break; }
            // Tamed before the companion fields are written and the Brain is applied.
            wolf.SetTamed(true);
            yield return W(0.3f);
            ZDO cz = wolf.m_nview.GetZDO();
            // Owner, name and command 0 go into the wolf's ZDO, and the game's own follow record
            // is set to the player's name.
            cz.Set("pt.comp.owner", p.GetPlayerID());
            cz.Set("pt.comp.name", "Selftest");
            cz.Set("pt.comp.cmd", 0);
            cz.Set(ZDOVars.s_follow, p.GetPlayerName());
            // An existing Brain is reused so a second one is never added.
            Companions.Brain brain = wolf.GetComponent<Companions.Brain>() ?? wolf.gameObject.AddComponent<Companions.Brain>();
            brain.Apply(true);
            yield return W(0.6f);
            MonsterAI ai = wolf.GetComponent<MonsterAI>();
            // Follow must hold in both places: MonsterAI's follow target and the follow string in
            // the ZDO.
            bool follow = ai.GetFollowTarget() == p.gameObject && cz.GetString(ZDOVars.s_follow, "") == p.GetPlayerName();
            Ac(follow && Companions.Follows(wolf, p), $"t2026 follow: the game's record names the owner {follow}, Follows {Companions.Follows(wolf, p)}");
            // Draft Animals finds it first, even with a cart standing at the keeper's side (2.0.39)
            GameObject cart = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Cart"), Ground(p.transform.position + p.transform.right * 3f) + Vector3.up * 0.3f, Quaternion.identity);
            yield return W(0.6f);
            Vagon cv = cart.GetComponentInChildren<Vagon>();
            // If the cart has no Vagon, pick stays null and the check below fails.
            Character pick = cv != null ? CraftDraft.Animal(cv, p) : null;
            // The message reports the distance from the wolf to the cart, or -1 when no Vagon was
            // found.
            Ac(pick == wolf, "t2039 Draft Animals finds the following companion: " + (pick != null ? pick.m_name : AgNone)
                + " (wolf " + Above(p, wolf) + ", cart " + Above(p, cv) + AgComma
                + $"{(cv != null ? Vector3.Distance(wolf.transform.position, cv.transform.position) : -1f):0.0} m from the wolf, tamed {wolf.IsTamed()}, body {wolf.m_body != null}, follows {Companions.Follows(wolf, p)})");
            // Command 1 is written and the Brain applied again; all three follow signals must then
            // be cleared after 2.5 s.
            cz.Set("pt.comp.cmd", 1);
            brain.Apply(true);
            yield return W(2.5f);
            Ac(ai.GetFollowTarget() == null && cz.GetString(ZDOVars.s_follow, "") == "" && !Companions.Follows(wolf, p),
                "t2026 Wait holds 2.5 s against the game's follow record: follow target "
                + (ai.GetFollowTarget() != null ? ai.GetFollowTarget().name : AgNone) + ", record '" + cz.GetString(ZDOVars.s_follow, "") + "'");
            // The cart is destroyed before the wolf.
            ZNetScene.instance.Destroy(cart);
            ZNetScene.instance.Destroy(wolf.gameObject);
        }

        private static IEnumerator T2013Saddle(Player p)
        {
            // Only Bjorn must carry the PT_AnySaddle saddle: a missing seat on Wolf or Boar still
            // passes, because the condition is kind != "Bjorn".
            foreach (string kind in new[] { "Bjorn", "Wolf", "Boar" })
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(kind);
                // A prefab with no Tameable gives a null saddle through the ?. chain.
                Sadle saddle = prefab != null ? prefab.GetComponent<Tameable>()?.m_saddle : null;
                if (saddle == null || saddle.name != "PT_AnySaddle")
                {
                    Ac(kind != "Bjorn", $"t2013 {kind}: no Any Saddle seat");
                    continue;
                }
                // The seat's bone is the attach point's parent, and its name must contain "spine"
                // in any case. Height is measured on the prefab asset against its root, or is -1
                // when there is no attach point.
                Transform attach = saddle.m_attachPoint != null ? saddle.m_attachPoint.parent : null;
                float height = saddle.m_attachPoint != null ? saddle.m_attachPoint.position.y - prefab.transform.position.y : -1f;
                Ac(attach != null && attach.name.ToLowerInvariant().Contains("spine"),
                    $"t2013 {kind}: seat on bone '{(attach != null ? attach.name : AgNone)}', {height:0.00} m above the root");
            }
            yield return W(0.2f);
            // 2.0.38: the mount fights the rider's enemy; a deer answers with the normal line
            Vector3 fwd = p.transform.forward;
            Character wolf = TrSpawn("Wolf", p.transform.position + fwd * 4f, -fwd);
            if (wolf == null) { Ac(false, "t2014 no wolf"); yield break; }
            wolf.SetTamed(true);
            Calm(new List<Character> { wolf });
            yield return W(0.5f);
            // The flag is cleared before the RPC, so a true value afterwards can come only from
            // this strike request.
            CraftSaddle.LastStrike = false;
            wolf.m_nview.InvokeRPC("PT_SaddleStrike", false);
            yield return W(0.25f);
            Ac(CraftSaddle.LastStrike, $"t2014 the mount strikes on the rider's attack request: the game started its attack {CraftSaddle.LastStrike} (wolf {Above(p, wolf)}, in attack now {wolf.InAttack()}, weapon {((Humanoid)wolf).GetCurrentWeapon()?.m_shared.m_name ?? AgNone})");
            // The deer stands 3 m to the right of the wolf's spot, and passes only if it spawned
            // and CanFight rejects it.
            Character deer = TrSpawn("Deer", p.transform.position + fwd * 4f + p.transform.right * 3f, -fwd);
            Ac(deer != null && !Companions.CanFight(deer), "t2014 a deer cannot fight (the rider is told so)");
            ZNetScene.instance.Destroy(wolf.gameObject);
            if (deer != null) ZNetScene.instance.Destroy(deer.gameObject);
        }

        private static IEnumerator T2023Drakkar(Player p)
        {
            Rows(new Mod(Stat.ShipRemoveAnywhere, 1f) { Form = Form.Flat });
            foreach (string shipName in new[] { "VikingShip_Ashlands", "VikingShip" })
            {
                // Each ship is placed 14 m ahead of the player and 1 m above the ground.
                Vector3 spot = Ground(p.transform.position + p.transform.forward * 14f) + Vector3.up;
                GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(shipName), spot, Quaternion.identity);
                Piece piece = go.GetComponent<Piece>();
                Ship ship = go.GetComponentInChildren<Ship>();
                // The player is made creator of the ship so the pack step treats it as theirs.
                piece.SetCreator(p.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                yield return W(0.4f);
                // pack the way the build menu would, then take the item back out of the bag
                bool packed = Traverse.Create(typeof(ShipCrate)).Method("Pack", p, piece, ship).GetValue<bool>();
                yield return W(0.4f);
                // The crate is found in the bag by its drop prefab name, "PT_PackedShip_" followed
                // by the ship prefab name.
                ItemDrop.ItemData crate = p.GetInventory().GetAllItems().FirstOrDefault(x => x.m_dropPrefab != null && x.m_dropPrefab.name == "PT_PackedShip_" + shipName);
                // On failure the ship is destroyed if it still exists and the next ship is tried,
                // skipping the equip checks.
                if (!packed || crate == null)
                {
                    Ac(false, $"t2023 {shipName}: packed {packed}, crate {crate != null}");
                    if (go != null) ZNetScene.instance.Destroy(go);
                    continue;
                }
                // carry it the way the player does, and ask the build menu about it: the table
                // (2.2.01's empty piece list passes HaveRequirements, since it counts only the
                // ingredients the piece lists) and the requirements of the single table piece
                p.EquipItem(crate, false);
                yield return W(0.4f);
                // Only the first piece of the crate's build table is examined.
                PieceTable table = crate.m_shared.m_buildPieces;
                Piece con = table?.m_pieces?.FirstOrDefault()?.GetComponent<Piece>();
                // cell is true only when that piece exists and the player meets its CanBuild
                // requirements.
                bool cell = con != null && p.HaveRequirements(con, Player.RequirementMode.CanBuild);
                Ac(cell && ShipCrate.Packed(p, con), $"t2023 {shipName}: crate in hand, table piece {(con != null ? con.name : AgNone)}, requirements met {cell}, packed match {ShipCrate.Packed(p, con)}");
                // Unequipped before removal so no crate from this ship is left in hand or in the
                // bag.
                p.UnequipItem(crate, false);
                p.GetInventory().RemoveItem(crate);
            }
        }

        private static IEnumerator T2018Portal(Player p)
        {
            Rows(new Mod(Stat.FieldPortal, 1f) { Form = Form.Flat }, new Mod(Stat.PortalRemoveAnywhere, 1f) { Form = Form.Flat });
            GameObject prefab = ZNetScene.instance.GetPrefab("portal_wood");
            // The portal stands 3 m ahead, facing the player.
            GameObject go = UnityEngine.Object.Instantiate(prefab, Ground(p.transform.position + p.transform.forward * 3f), Quaternion.LookRotation(-p.transform.forward));
            yield return W(0.8f);
            Piece piece = go.GetComponent<Piece>();
            piece.SetCreator(p.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            // the path under test: the portal is away from a bench
            bool bench = piece.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, p.transform.position) != null;
            Patches ri = Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "RemovePiece"));
            // Logs every prefix on Player.RemovePiece, highest priority first, as declaring type
            // with priority, or AgNone when the method has no patches.
            Line("  info t2018 RemovePiece prefixes in order: " + (ri == null ? AgNone : string.Join(AgComma, ri.Prefixes.OrderByDescending(x => x.priority).Select(x => $"{x.PatchMethod.DeclaringType?.Name}({x.priority})"))));
            // Counts packed-portal crates already held so that exactly one new crate can be
            // detected.
            int before = p.GetInventory().GetAllItems().Count(i => i.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith("PT_PackedPortal_"));
            // A separate Harmony instance adds the NoBuildOff prefix to
            // Location.IsInsideNoBuildLocation only around the pack call; the finally removes it
            // through UnpatchSelf even if packing throws.
            Harmony noRange = new Harmony("pov.selftest.t2018");
            noRange.Patch(AccessTools.Method(typeof(Location), nameof(Location.IsInsideNoBuildLocation)), prefix: new HarmonyMethod(typeof(SelfTest), nameof(NoBuildOff)));
            bool packed;
            try { packed = ShipCrate.PackOnRemoveForTest(p, piece); }
            finally { noRange.UnpatchSelf(); }
            yield return W(1f);
            int after = p.GetInventory().GetAllItems().Count(i => i.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith("PT_PackedPortal_"));
            // The portal counts as gone when Unity reports the object destroyed or its ZNetView is
            // no longer valid.
            bool gone = go == null || !go.GetComponent<ZNetView>().IsValid();
            Ac(!bench && packed && after == before + 1 && gone,
                $"t2018 Field Portal + Portal Crate away from a bench (bench in range {bench}): packed {packed}, crate {before}->{after}, portal gone {gone}");
            // ToList copies the matches before removal, so the inventory is not changed while it
            // is being enumerated.
            foreach (ItemDrop.ItemData stale in p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith("PT_PackedPortal_")).ToList())
                p.GetInventory().RemoveItem(stale);
            if (go != null) ZNetScene.instance.Destroy(go);
        }

        private static IEnumerator T2006Chests(Player p)
        {
            Rows(new Mod(Stat.ChestsWeapons, 1f) { Form = Form.Flat });
            // Removes up to 999 wood from the player's bag so the only wood within reach is in the
            // chest.
            p.GetInventory().RemoveItem("$item_wood", 999, -1, true);
            GameObject box = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), Ground(p.transform.position + p.transform.right * 2f), Quaternion.identity);
            yield return W(0.8f);
            Container cont = box.GetComponent<Container>();
            // 20 wood goes into a chest 2 m to the player's right, and Save stores the contents
            // before crafting is tried.
            cont.GetInventory().AddItem("Wood", 20, 1, 0, 0, "", false);
            cont.Save();
            yield return W(0.5f);
            Recipe recipe = ObjectDB.instance.GetRecipe(ObjectDB.instance.GetItemPrefab("Club").GetComponent<ItemDrop>().m_itemData);
            InventoryGui gui = InventoryGui.instance;
            // The craft recipe and the Crafting.crafting flag are set only for the requirement
            // check and the consume call. The finally restores both, even if consuming throws.
            Recipe was = gui.m_craftRecipe;
            gui.m_craftRecipe = recipe;
            Crafting.crafting = true;
            // need adds up every Wood entry in the Club recipe.
            int need = recipe.m_resources.Where(r => r.m_resItem.name == "Wood").Sum(r => r.m_amount);
            bool can = p.HaveRequirements(recipe, false, 1, 1);
            try { p.ConsumeResources(recipe.m_resources, 1); }
            finally { Crafting.crafting = false; gui.m_craftRecipe = was; }
            yield return W(0.5f);
            int left = cont.GetInventory().CountItems("$item_wood");
            // Example: if the recipe listed 6 wood, the chest must hold exactly 14 afterwards, and
            // the recipe must also count as craftable.
            Ac(can && left == 20 - need, $"t2006 Club ({need} wood) with an empty bag and 20 wood in a chest: craftable {can}, chest {20}->{left}");
            ZNetScene.instance.Destroy(box);
        }

        private static IEnumerator T1924Ward(Player p)
        {
            Vector3 fwd = p.transform.forward;
            Character foe = RcSpawn("Greydwarf", p.transform.position + fwd * 5f, -fwd);
            if (foe == null) { Ac(false, "t1924 no target"); yield break; }
            Calm(new List<Character> { foe });
            // The ward is given with 0.5 and read back after the wait.
            RuneWard.Give(foe, 0.5f);
            yield return W(0.4f);
            RuneWard ward = RuneWard.Of(foe);
            HitData hit = new HitData();
            hit.m_damage.m_poison = 30f;
            hit.m_damage.m_slash = 10f;
            // With no ward, Absorb is skipped and the ward != null condition fails the check.
            ward?.Absorb(hit);
            // Poison must come through unchanged within float tolerance, while slash must fall
            // below 10.
            Ac(ward != null && Mathf.Approximately(hit.m_damage.m_poison, 30f) && hit.m_damage.m_slash < 10f,
                $"t1924 poison passes the ward whole: poison {hit.m_damage.m_poison:0.#} (30), slash {hit.m_damage.m_slash:0.#} (eaten, <10)");
            ZNetScene.instance.Destroy(foe.gameObject);
        }

        private static IEnumerator T1997Careful(Player p)
        {
            Rows(new Mod(Stat.CarefulBuilder, 1f) { Form = Form.Flat });
            yield return W(0.3f);
            // A single hit with the player as attacker is reused for every piece.
            HitData hit = new HitData();
            hit.SetAttacker(p);
            // The cart and the battering ram are expected to stay unprotected, and the wooden wall
            // protected.
            foreach ((string name, bool protect) in new[] { ("Cart", false), ("BatteringRam", false), ("woodwall", true) })
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null) { Ac(false, "t1997 no " + name); continue; }
                GameObject go = UnityEngine.Object.Instantiate(prefab, Ground(p.transform.position + p.transform.forward * 6f), Quaternion.identity);
                go.GetComponent<Piece>().SetCreator(p.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                yield return W(0.3f);
                // Blocks is asked about the piece's WearNTear with that player hit.
                bool gotProtected = CarefulBuilder.Blocks(go.GetComponent<WearNTear>(), hit);
                Ac(gotProtected == protect, $"t1997 {name}: protected {gotProtected} (expected {protect})");
                ZNetScene.instance.Destroy(go);
            }
        }

        private static IEnumerator T1950Dummy(Player p)
        {
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_TrainingDummy"), Ground(p.transform.position + p.transform.forward * 2f), Quaternion.LookRotation(-p.transform.forward));
            yield return W(0.8f);
            Character dummy = go.GetComponentInChildren<Character>();
            List<Character> near = new List<Character>();
            // The search is centred 1.1 m in front of the player's centre point with 1.3 as its
            // size, and the dummy is placed 2 m ahead on the ground.
            Blasts.Touching(p.GetCenterPoint() + p.transform.forward * 1.1f, 1.3f, near, null);
            // Passes when the list of found bodies contains the dummy's Character.
            Ac(dummy != null && near.Contains(dummy), $"t1950 the ram's body search finds the training dummy: {near.Count} body(ies), dummy {dummy != null && near.Contains(dummy)}");
            ZNetScene.instance.Destroy(go);
        }

        private static IEnumerator T1994Stance(Player p)
        {
            Rows(new Mod(Stat.FreeDualWield, 1f) { Form = Form.Flat }, new Mod(Stat.HeavyGrip, 1f) { Form = Form.Flat });
            yield return W(0.3f);
            Inventory inv = p.GetInventory();
            // Everything is unequipped first so both axes are equipped into empty hands.
            p.UnequipAllItems();
            // Two separate battleaxes are added, owned by the player, and equipped one after the
            // other.
            ItemDrop.ItemData a = inv.AddItem("Battleaxe", 1, 1, 0, p.GetPlayerID(), p.GetPlayerName());
            ItemDrop.ItemData b = inv.AddItem("Battleaxe", 1, 1, 0, p.GetPlayerID(), p.GetPlayerName());
            p.EquipItem(a, false);
            yield return W(0.3f);
            p.EquipItem(b, false);
            yield return W(0.6f);
            bool pair = Grips.OffHand(p) != null;
            // The animator's "statei" integer must equal the DualAxes animation state.
            int stance = p.m_animator.GetInteger("statei");
            Ac(pair && stance == (int)ItemDrop.ItemData.AnimationState.DualAxes,
                $"t1994 two greataxes with Heavy Grip + Free Pair: pair {pair}, stance {(ItemDrop.ItemData.AnimationState)stance} (DualAxes)");
            // Both axes are unequipped and then removed from the bag.
            p.UnequipAllItems();
            inv.RemoveItem(a);
            inv.RemoveItem(b);
        }

        private static IEnumerator T1989Grace(Player p)
        {
            // God mode is turned off so the hits actually land, and health is filled to its
            // maximum.
            p.SetGodMode(false);
            p.SetHealth(p.GetMaxHealth());
            yield return W(0.3f);
            float before0 = p.GetHealth();
            // While Grace is active, a 10-point blunt hit must leave health unchanged.
            RuntimeDiagnostics.Grace.Begin(p);
            HitData fall = new HitData { m_point = p.GetCenterPoint() };
            fall.m_damage.m_blunt = 10f;
            p.Damage(fall);
            yield return W(0.3f);
            float before1 = p.GetHealth();
            // Grace.On is read before End, and only for the message.
            bool held = RuntimeDiagnostics.Grace.On;
            RuntimeDiagnostics.Grace.End();
            // The same 10-point hit repeated after End must lower health.
            p.Damage(fall);
            yield return W(0.3f);
            float after = p.GetHealth();
            // Example: 100 before, still 100 under Grace, then below 100 after it ends.
            Ac(Mathf.Approximately(before0, before1) && after < before1, $"t1989 after the stuck-teleport rescue: health {before0:0}->{before1:0} under the shelter (on {held}; ends at once on an arena that is loaded), then {after:0} after it ends");
            // God mode and full health are restored for the tests that follow.
            p.SetGodMode(true);
            p.SetHealth(p.GetMaxHealth());
        }
    }
}
