/*
 * Runs a long in-game check of the ballista piece and its crossbow as one coroutine with the live
 * player p, waiting with W after every change so derived stats settle before they are read. The
 * first part compares Ballista.Snapshot values for damage, fire rate, reload, bolt save and
 * durability against numbers worked out locally. The second part places a real piece, spawns
 * boars, and checks shots, wear, repair, ammunition, the limit, the builder's range, a kept
 * snapshot and removal, then ailment resistance, boss subjects and shared stamina. Every result
 * goes through the local Check, which counts failures in bad. Later steps reuse model, iron and
 * placed, so their order matters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // An item for a report line: its prefab name, or none.
        private static string ItemLabel(ItemDrop.ItemData it) =>
            it == null ? AgNone : (it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name);

        // What a turret draws when armed: its armed body when it has one, else the piece itself.
        private static Transform ArmedDraw(Transform piece)
        {
            Turret turret = piece != null ? piece.GetComponentInChildren<Turret>(true) : null;
            return turret != null && turret.m_turretBodyArmed != null ? turret.m_turretBodyArmed.transform : piece;
        }

////////////////////////////////
// The ballista piece and its crossbow: siege hammer recipe, own build
// table, allies hold fire, the crossbow must come from the hotbar, ammo
// follows the game's ammunition, the AtlasGaps rows shape the shot,
// the builder must stay near, kill credit goes to the builder, hammer
// repair
        private static System.Collections.IEnumerator AtlasGapsStep(Player p)
        {
            // ErrStart opens the error capture that ErrStop closes and prints; the early exit
            // after a failed placement also calls ErrStop, so the two always stay paired.
            ErrStart();
            // bad is captured by the local Check function, so every Check call below adds to this
            // one count, and the final summary reads it.
            int bad = 0;
            // iron is declared up front because the local Loaded function reads
            // iron.m_shared.m_name; Loaded must not run before iron is first assigned from the
            // inventory.
            ItemDrop.ItemData iron = null;
            Vector3 at = Vector3.zero;
            // placed, ev, rep and until are shared across the steps below: the standing piece, the
            // Placed event count, the Repaired event count and the fight's end time.
            BallistaPiece placed = null;
            int ev = 0;
            int rep = 0;
            float until = 0f;
            // Rows with no arguments replaces the current rows with none, as the later snapshot
            // checks rely on; each Rows call drops whatever the previous call set.
            Clear(p);
            Rows();
            yield return W(ArenaBumpsMax);

            // The piece, its build-table slot and the hammer recipe.
            InventoryGui inv = InventoryGui.instance;
            // Placeable prefabs come from ZNetScene and items from ObjectDB; the null-conditional
            // chain leaves hammerTable null if the hammer, its ItemDrop or its shared data is
            // missing, and that fails the next check.
            GameObject ballistaPrefab = ZNetScene.instance.GetPrefab("PT_Ballista");
            GameObject hammerPrefab = ObjectDB.instance.GetItemPrefab("PT_SiegeHammer");
            PieceTable hammerTable = hammerPrefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
            // The piece must carry both BallistaPiece and the game's Turret; the message prints
            // each part separately, so a failure shows which one is absent.
            Check(ballistaPrefab != null && ballistaPrefab.GetComponent<BallistaPiece>() != null
                     && ballistaPrefab.GetComponent<Turret>() != null,
                     "ballista piece registered: prefab " + (ballistaPrefab != null) + ", BallistaPiece " + (ballistaPrefab?.GetComponent<BallistaPiece>() != null) + ", Turret " + (ballistaPrefab?.GetComponent<Turret>() != null) + " (want all True)");
            // The hammer's table must hold the ballista prefab and a piece named piece_repair;
            // null entries are skipped when the names are listed.
            Check(hammerPrefab != null && hammerTable != null && hammerTable.m_pieces.Contains(ballistaPrefab)
                     && hammerTable.m_pieces.Any(x => x != null && x.name == "piece_repair"),
                     "siege hammer: own table [" + (hammerTable != null ? string.Join(AgComma, hammerTable.m_pieces.Where(x => x != null).Select(x => x.name)) : AgNone) + "] (want piece_repair, PT_Ballista)");
            // Any passes with one or more recipes whose item object is named PT_SiegeHammer; the
            // message prints the exact count.
            Check(ObjectDB.instance.m_recipes.Any(r => r != null && r.m_item != null
                     && r.m_item.gameObject.name == "PT_SiegeHammer"),
                     "siege hammer recipe: " + ObjectDB.instance.m_recipes.Count(r => r != null && r.m_item != null && r.m_item.gameObject.name == "PT_SiegeHammer") + " (want 1)");

            // Allies never become targets.
            Turret allyCheck = ballistaPrefab?.GetComponent<Turret>();
            // The flags are read from the prefab's Turret; if the component is missing, allyCheck
            // is null and the check fails while ?. leaves blanks in the message.
            Check(allyCheck != null && !allyCheck.m_targetPlayers && !allyCheck.m_targetTamed,
                     "allies are never targets: target players " + allyCheck?.m_targetPlayers + ", tamed " + allyCheck?.m_targetTamed + " (want False, False)");

            // The arbalest Give returns is kept in model, first for the gear-slot checks and then
            // as the hotbar source.
            ItemDrop.ItemData model = Give(p, "CrossbowArbalest");
            Give(p, "SwordBronze");
            // Both gear slots, SiegeCrossbow and BoltMagazine, must refuse the crossbow for this
            // check to pass.
            Check(!Gear.State.Accepts(Gear.Slot.SiegeCrossbow, model)
                     && !Gear.State.Accepts(Gear.Slot.BoltMagazine, model),
                     "the retired cells take nothing: siege crossbow " + Gear.State.Accepts(Gear.Slot.SiegeCrossbow, model) + ", magazine " + Gear.State.Accepts(Gear.Slot.BoltMagazine, model) + " (want False, False)");

            // Take down what an earlier step left, then the limit counts
            // what remains.
            int takenDown = BallistaPiece.All.Count(b => b);
            // ToList copies the live pieces first, so destroying them does not change the set
            // being looped over.
            foreach (BallistaPiece stray in BallistaPiece.All.Where(b => b).ToList())
            {
                ZNetView szv = stray.GetComponent<ZNetView>();
                if (szv != null && szv.IsValid())
                {
                    // Ownership is claimed before the destroy call, so this client owns the
                    // piece's ZDO when it removes it.
                    if (!szv.IsOwner()) szv.ClaimOwnership();
                    ZNetScene.instance.Destroy(stray.gameObject);
                }
            }
            // Refresh(true) and a 1.5 s wait let the limit count settle; the count printed next is
            // information only, not a Check.
            Ballista.Refresh(true);
            yield return W(1.5f);
            Line("  ballistas left from earlier steps: " + takenDown + " taken down; the limit now counts " + Ballista.Count(p) + " (want 0)");

            // The source: only a crossbow on the hotbar can be set up.
            foreach (ItemDrop.ItemData stale in Ballista.HotbarCrossbows(p))
                OffHotbar(p, stale);
            OffHotbar(p, model);
            yield return W(.1f);
            // Both conditions must hold: no source crossbow, and a non-null refusal text from
            // CantPlace; ?? AgNone keeps the message readable when there is no refusal.
            Check(Ballista.SourceCrossbow(p) == null && Ballista.CantPlace(p) != null,
                     "crossbow only in the backpack: source " + ItemLabel(Ballista.SourceCrossbow(p)) + ", refusal «" + (Ballista.CantPlace(p) ?? AgNone) + "» (want null and a refusal)");
            // This crossbow is removed so the hotbar test that follows starts from a freshly given
            // one.
            p.GetInventory().RemoveItem(model);
            yield return W(.1f);

            // From here on model refers to the item Kit returns, and the placed piece's source is
            // later compared against it.
            model = Kit(Give(p, "CrossbowArbalest"));
            // onHotbar records whether the move succeeded; the check also needs SourceCrossbow to
            // return this very instance and CantPlace to give no refusal.
            bool onHotbar = OnHotbar(p, model);
            yield return W(.2f);
            ItemDrop.ItemData source = Ballista.SourceCrossbow(p);
            Check(onHotbar && source == model && Ballista.CantPlace(p) == null,
                     "a crossbow on the hotbar: placed " + onHotbar + " at " + model.m_gridPos + ", source " + ItemLabel(source) + ", refusal «" + (Ballista.CantPlace(p) ?? AgNone) + "» (want True, the same crossbow, none)");

            // The active bolts follow the game's equipped ammunition.
            foreach (ItemDrop.ItemData old in p.GetInventory().GetAllItems()
                .Where(i => i.m_shared.m_ammoType == "$ammo_bolts").ToList())
            {
                // The equipped ammo is unequipped before its stack is removed, so GetAmmoItem is
                // not left pointing at a removed stack.
                if (p.GetAmmoItem() == old) p.UnequipItem(old, false);
                p.GetInventory().RemoveItem(old);
            }
            // 100 iron and 40 bone bolts are added; the iron stack is kept in iron because Loaded
            // counts bolts by its shared name.
            iron = p.GetInventory().AddItem("BoltIron", 100, 1, 0, 0L, "", false, false);
            ItemDrop.ItemData bone = p.GetInventory().AddItem("BoltBone", 40, 1, 0, 0L, "", false, false);
            // Equipping bone and then iron checks that ActiveBolt follows the game's ammo item:
            // bone is compared by BoltId, iron by instance.
            p.EquipItem(bone, true);
            yield return W(.1f);
            Check(Ballista.BoltId(Ballista.ActiveBolt(p, null)) == "BoltBone",
                     "active bolts follow the game's ammunition: " + ItemLabel(Ballista.ActiveBolt(p, null)) + " (want BoltBone)");
            p.EquipItem(iron, true);
            yield return W(.1f);
            Check(Ballista.ActiveBolt(p, null) == iron,
                     "another kind activated: " + ItemLabel(Ballista.ActiveBolt(p, null)) + " (want BoltIron)");
            // Iron stays the equipped ammunition until placement, so the placed piece's snapshot
            // must name BoltIron.
            string wantBolt = "BoltIron";

            // The old magazine: stepping out gives the bolts back.
            ItemDrop.ItemData loose = p.GetInventory().AddItem("BoltBlackmetal", 25, 1, 0, 0L, "", false, false);
            // All 25 blackmetal bolts must go in. Only the difference in held count before and
            // after RetireNow is checked, so the totals do not matter: for example, 0 held before
            // and 25 after passes.
            int fed = BallistaMagazine.Deposit(p, loose, loose.m_stack);
            int heldBefore = p.GetInventory().CountItems(loose.m_shared.m_name);
            // RetireNow must return false while the magazine Total still drops to zero and the
            // bolts come back.
            bool retired = BallistaMagazine.RetireNow(p);
            int heldAfter = p.GetInventory().CountItems(loose.m_shared.m_name);
            Check(fed == 25 && !retired && BallistaMagazine.Total(p) == 0
                     && heldAfter - heldBefore == 25,
                     "the old magazine hands its bolts back: " + fed + " put, " + (heldAfter - heldBefore) + " back, " + BallistaMagazine.Total(p) + " left (want 25, 25, 0)");
            // Up to 999 blackmetal bolts are removed by name, so later bolt counts see only iron.
            p.GetInventory().RemoveItem(loose.m_shared.m_name, 999);
            // The inventory is shown with the ammo row open for the screenshot; inv.Hide closes it
            // again before the limit step.
            inv.Show(null);
            Gear.Module.AmmoRowOpen = true;
            yield return Shot("atlasgaps-cells", .8f);

            // The limit: Ballista and Construct rows count, others do not.
            inv.Hide();
            Rows();
            yield return W(ArenaBumpsMax);
            // With no rows, the limit must be the tunable under AgLimKey, floored to a whole
            // number.
            Check(Ballista.Limit(Progress.Current.Stats) == Mathf.FloorToInt(Tunables.Of(AgLimKey)),
                     "base limit " + Ballista.Limit(Progress.Current.Stats) + " (want " + Mathf.FloorToInt(Tunables.Of(AgLimKey)) + ")");
            // The three rows are +1 Ballista, +1 Construct and +5 Spore; only the first two may
            // count, so the expected limit is base + 2, for example 5 on a base of 3.
            Rows(new Mod(Stat.Limit, 1) { Overs = new[] { Subject.Ballista } },
                 new Mod(Stat.Limit, 1) { Overs = new[] { Subject.Construct } },
                 new Mod(Stat.Limit, 5) { Overs = new[] { Subject.Spore } });
            yield return W(ArenaBumpsMax);
            Check(Ballista.Limit(Progress.Current.Stats) == Mathf.FloorToInt(Tunables.Of(AgLimKey)) + 2,
                     "Limit + Ballista and + Construct both count, a spore limit does not: " + Ballista.Limit(Progress.Current.Stats) + " (want " + (Mathf.FloorToInt(Tunables.Of(AgLimKey)) + 2) + ")");

            // Damage rows for the crossbow, the ballista and the share.
            ItemDrop.ItemData arrow = iron;
            Rows();
            yield return W(.2f);
            // Take reads the current stats, the crossbow and the bolt into a Snapshot; plain,
            // taken with no rows, is the reference for the comparisons below.
            Ballista.Snapshot plain = Ballista.Take(p, model, arrow);

            // Because each Rows call replaces the last, archer holds only the crossbow row and
            // mortar only the ballista row.
            Rows(new Mod(Stat.DamagePct, .50f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } });
            yield return W(.2f);
            Ballista.Snapshot archer = Ballista.Take(p, model, arrow);
            Rows(new Mod(Stat.DamagePct, .50f) { Form = Form.Inc, Overs = new[] { Subject.Ballista } });
            yield return W(.2f);
            Ballista.Snapshot mortar = Ballista.Take(p, model, arrow);
            // transfer adds a flat +0.50 ModifierTransferPct on Ballista and DamageBonuses to the
            // crossbow row, which Factor models by passing share + 0.50 as the inheritance.
            Rows(new Mod(Stat.DamagePct, .50f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } },
                 new Mod(Stat.ModifierTransferPct, .50f) { Form = Form.Flat, Overs = new[] { Subject.Ballista, Subject.DamageBonuses } });
            yield return W(.2f);
            Ballista.Snapshot transfer = Ballista.Take(p, model, arrow);

            // Damage: the builder's crossbow bonus flows at the inherited
            // share, its own counts in full.
            int pierceLayer = 2;
            float share = Tunables.Of("ballista.inherit-damage");
            Rows();
            yield return W(.2f);
            // The message labels the four parts: Item1 and Item2 are the inherited increased and
            // more parts, Item3 and Item4 the ballista's own; the local Factor combines them.
            var pc = Ballista.PierceLayerForTest(Progress.Current.Stats, model);
            // With a zero baseline and a share of 0.5: no rows give 1.0, +50% crossbow gives 1 +
            // 0.5 × 0.5 = 1.25, +50% ballista gives 1.5, and the crossbow row with the share
            // raised to 1.0 gives 1.5.
            float basePierce = Factor(0f, 0f, share);
            float archeredPierce = Factor(.50f, 0f, share);
            float mortarPierce = Factor(0f, .50f, share);
            float bothPierce = Factor(.50f, 0f, share + .50f);
            Line("  baseline of the character: inherited " + pc.Item1.ToString("+0.###;-0.###;0")
                 + " increased, ×" + (1 + pc.Item2).ToString("0.###") + " more; own " + pc.Item3.ToString("+0.###;-0.###;0")
                 + " increased, ×" + (1 + pc.Item4).ToString("0.###") + " more; share " + share.ToString("0.##"));
            Line("  pierce factor: none " + plain.Factor[pierceLayer].ToString("0.000") + " (want " + basePierce.ToString("0.000")
                 + "), +50% crossbow " + archer.Factor[pierceLayer].ToString("0.000") + " (want " + archeredPierce.ToString("0.000")
                 + "), +50% ballista " + mortar.Factor[pierceLayer].ToString("0.000") + " (want " + mortarPierce.ToString("0.000")
                 + "), +50% crossbow with +50% share " + transfer.Factor[pierceLayer].ToString("0.000") + " (want " + bothPierce.ToString("0.000") + ")");
            // Each of the four pierce factors must match its expected value within 0.01.
            Check(Mathf.Abs(plain.Factor[pierceLayer] - basePierce) < .01f
                     && Mathf.Abs(archer.Factor[pierceLayer] - archeredPierce) < .01f
                     && Mathf.Abs(mortar.Factor[pierceLayer] - mortarPierce) < .01f
                     && Mathf.Abs(transfer.Factor[pierceLayer] - bothPierce) < .01f,
                     "damage: the builder's crossbow bonus at the inherited share, the ballista's own at full, the share raised by ModifierTransferPct + Ballista + DamageBonuses (numbers above)");

            // Fire rate flows at the inherited share, the ballista's own
            // reload counts in full.
            Rows(new Mod(Stat.FireRatePct, .50f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } });
            yield return W(.2f);
            Ballista.Snapshot faster = Ballista.Take(p, model, arrow);
            Rows(new Mod(Stat.ReloadSpeedPct, .50f) { Form = Form.Inc, Overs = new[] { Subject.Ballista } });
            yield return W(.2f);
            Ballista.Snapshot sure = Ballista.Take(p, model, arrow);
            Line("  interval " + plain.Interval.ToString("0.000") + "s -> " + faster.Interval.ToString("0.000")
                 + "s with +50% crossbow fire rate (want " + (plain.Interval / (1f + .50f * Tunables.Of("ballista.inherit-firerate"))).ToString("0.000")
                 + "); reload " + plain.Reload.ToString("0.00") + "s -> " + sure.Reload.ToString("0.00")
                 + "s with +50% ballista reload (want " + (plain.Reload / (1f + .50f)).ToString("0.00") + ")");
            // The tolerances differ: the interval must match within 0.01, the reload within
            // LumClipMax.
            Check(Mathf.Abs(faster.Interval - plain.Interval / (1f + .50f * Tunables.Of("ballista.inherit-firerate"))) < .01f
                     && Mathf.Abs(sure.Reload - plain.Reload / (1f + .50f)) < LumClipMax,
                     "fire rate and reload: separate phases, each scaled once (numbers above)");

            // Ballista rows: bolt save and the extra durability.
            Rows(new Mod(Stat.RefundChance, ArenaBumpsMax) { Overs = new[] { Subject.Ballista } },
                 new Mod(Stat.CraftDurabilityPct, .50f) { Overs = new[] { Subject.Ballista } });
            yield return W(.2f);
            Ballista.Snapshot thrifty = Ballista.Take(p, model, arrow);
            Check(Mathf.Abs(thrifty.Save - ArenaBumpsMax) < .01f && Mathf.Abs(thrifty.HealthFactor - 1.5f) < .01f,
                     "bolt save " + thrifty.Save.ToString("0.00") + " and durability ×" + thrifty.HealthFactor.ToString("0.00") + " from ballista rows");

            // Base shot for the report.
            float damage = plain.Damage(arrow).GetTotalDamage();
            Line("  base shot: crossbow q" + model.m_quality + " " + model.GetDamage().GetTotalDamage().ToString("0.0") + " + bolt "
                + arrow.GetDamage().GetTotalDamage().ToString("0.0") + " -> " + damage.ToString("0.0") + " (×"
                + Tunables.Of("ballista.damage").ToString("0.00") + "), " + plain.Magazine + " shots "
                + plain.Interval.ToString("0.00") + "s apart, reload " + plain.Reload.ToString("0.00") + "s, "
                + plain.ShotsPerSecond.ToString("0.00") + " shots/s");
            // Rows are cleared before the arena, so the placed piece snapshots the character with
            // no rows.
            Rows();
            yield return W(ArenaBumpsMax);
            yield return ToArena(p);

            // ---- the piece: set up from the hotbar crossbow ----
            p.SetGodMode(true);
            Vector3 facing = Fw(p);
            // The piece goes on the ground 4 m ahead along the player's facing, and faces the same
            // way.
            at = Ground(p.transform.position + facing * 4f);
            placed = null;
            ev = 0;
            // ev counts Placed events; the handler is removed right after PlacePiece, so only this
            // placement counts and exactly one event is wanted.
            System.Action<BallistaPiece, Player> onPlaced = (_, __) => ev++;
            Ballista.Placed += onPlaced;
            Line("  the crossbow before set-up: at " + model.m_gridPos + ", in the inventory " + p.GetInventory().ContainsItem(model)
                 + ", equipped " + model.m_equipped + ", hotbar crossbows " + Ballista.HotbarCrossbows(p).Count);
            // If an earlier step left model out of the inventory, a new one is given and put on
            // the hotbar, so set-up has a source.
            if (!p.GetInventory().ContainsItem(model))
                model = Kit(Give(p, "CrossbowArbalest"));
            OnHotbar(p, model);
            yield return W(.1f);
            Check(Ballista.CantPlace(p) == null, "set-up allowed: refusal «" + (Ballista.CantPlace(p) ?? AgNone) + "» (want none)");
            p.PlacePiece(ballistaPrefab.GetComponent<Piece>(), at,
                            Quaternion.LookRotation(facing), false, false);
            Ballista.Placed -= onPlaced;
            yield return W(1f);
            // LastOrDefault over unbroken live pieces takes the newest standing one; with no
            // piece, the code after this cannot run.
            placed = BallistaPiece.All.LastOrDefault(b => b && !b.Broken);
            Check(placed != null && placed.Snapshot != null && ev == 1,
                     "ballista stands: found " + (placed != null) + ", snapshot " + (placed?.Snapshot != null) + ", Placed events " + ev + " (want True, True, 1)");
            // Without a piece, the tally and the errors are printed and the coroutine ends,
            // leaving the remaining checks unrun.
            if (placed == null)
            {
                Line("  atlasgaps: " + bad + " problem(s)");
                Line("  errors: " + ErrStop());
                yield break;
            }
            Check(placed.Snapshot.Bolt == wantBolt && placed.Snapshot.Crossbow == "CrossbowArbalest",
                     "it shows bolt «" + placed.Snapshot.Bolt + "» (want «" + wantBolt + "») and copied crossbow " + placed.Snapshot.Crossbow + " (want CrossbowArbalest)");
            // The builder must equal the player's ID, and the piece's ZDO must be owned by this
            // client.
            Check(placed.Builder == p.GetPlayerID() && placed.GetComponent<ZNetView>().IsOwner(),
                     "builder " + placed.Builder + " (want " + p.GetPlayerID() + "), ZDO owned here " + placed.GetComponent<ZNetView>().IsOwner() + " (want True)");
            // the equipped crossbow copy, seated above the matched frame
            Transform mount = placed.transform.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(x => x.name == "PT_BallistaCrossbow");
            // Passes if the copy exists with its length within 0.05 m of mount-length, or if
            // mount-crossbow is below 0.5.
            Check(mount != null && Mathf.Abs(placed.MountLength - Tunables.Of("ballista.mount-length")) < .05f
                     || Tunables.Of("ballista.mount-crossbow") < .5f,
                "the crossbow copy rides the frame: length " + placed.MountLength.ToString("0.00") + " m (want "
                + Tunables.Of("ballista.mount-length").ToString("0.00") + "), renderer bounds " + (mount != null ? Bounds(mount) : 0f).ToString("0.00") + " m");

            // Also in the world: the matched frame, and the crossbow ridden in it.
            float frameSize = Mathf.Max(.6f, 2.2f * Tunables.Of("ballista.size"));
            yield return AgCam(at - facing * 1.5f + Vector3.Cross(Vector3.up, facing) * 2f + Vector3.up * (frameSize + .5f),
                               at + Vector3.up * frameSize * .6f, "atlasgaps-ballista-34", ArenaFlat);
            yield return AgCam(at + Vector3.Cross(Vector3.up, facing) * 1.8f + Vector3.up * (frameSize + .2f),
                               at + Vector3.up * frameSize * .7f, "atlasgaps-ballista-side", .4f);

            // The hover, and the frame matched to the game's own turret.
            string hover = placed.Turret.GetHoverText();
            Line("  hover: " + hover.Replace("\n", " | "));
            GameObject turretPrefab = ZNetScene.instance.GetPrefab("piece_turret");
            // baseSize is the bounds diagonal of the game's piece_turret; it is zero if that
            // prefab is missing, and then the check fails.
            float baseSize = turretPrefab != null
                ? BallistaPiece.LocalBounds(turretPrefab.transform, ArmedDraw(turretPrefab.transform), null).size.magnitude : 0f;
            Bounds baseBox = BallistaPiece.LocalBounds(placed.transform, ArmedDraw(placed.transform), mount);
            // frameWorld is the placed piece's bounds diagonal with the mount left out, times its
            // world x scale. For example, a 2.0 m frame against a 4.0 m turret is ×0.5, which must
            // lie within 0.03 of ballista.size.
            float frameWorld = baseBox.size.magnitude * placed.transform.lossyScale.x;
            float wanted = Tunables.Of("ballista.size");
            Check(baseSize > 0 && Mathf.Abs(frameWorld / baseSize - wanted) < .03f,
                     "frame size " + frameWorld.ToString("0.00") + " m vs the game's turret " + baseSize.ToString("0.00")
                     + " m: ×" + (baseSize > 0 ? frameWorld / baseSize : 0f).ToString("0.000") + " (want ×" + wanted.ToString("0.000") + ")");

            // The crossbow keeps its own size in the world: the frame grew,
            // the copy did not, and rides seated on top of it.
            float mountWorld = mount != null ? placed.MountLength * mount.lossyScale.x : 0f;
            Check(mount != null && Mathf.Abs(mountWorld - Tunables.Of("ballista.mount-length")) < .05f,
                     "crossbow keeps its size on the small frame: " + mountWorld.ToString("0.00")
                     + " m long in the world (want " + Tunables.Of("ballista.mount-length").ToString("0.00") + ")");
            if (mount != null)
            {
                // The muzzle is taken half a MountLength forward of the mount's origin; the
                // turret's eye must sit within 0.25 m of it.
                Vector3 muzzle = mount.TransformPoint(Vector3.forward * placed.MountLength * .5f);
                float distance = Vector3.Distance(placed.Turret.m_eye.transform.position, muzzle);
                Check(distance < .25f, "bolts leave from the crossbow's muzzle: eye " + distance.ToString("0.00")
                    + " m from the copy's front (want < 0.25)");
                // armedTop is the highest point of the armed body, measured in the turret body's
                // frame and scaled by its world x scale; it is zero when there is no armed body.
                float armedTop = placed.Turret.m_turretBodyArmed != null
                    ? BallistaPiece.LocalBounds(placed.Turret.m_turretBody.transform, placed.Turret.m_turretBodyArmed.transform, mount).max.y
                      * placed.Turret.m_turretBody.transform.lossyScale.x : 0f;
                // The underside in the turret body's own frame.
                float spin = BallistaPiece.LocalBounds(placed.Turret.m_turretBody.transform, mount, null).min.y
                             * placed.Turret.m_turretBody.transform.lossyScale.x;
                float wantedUp = Tunables.Of("ballista.mount-up");
                Check(Mathf.Abs(spin - armedTop - wantedUp) < .06f,
                    "crossbow seated on the frame: its underside " + spin.ToString("0.00") + " m, frame top " + armedTop.ToString("0.00")
                    + " m over the pivot (want a gap of " + wantedUp.ToString("0.00") + " m)");
            }

            // no loading on this, no hotbar use, no trophy targeting
            Check(hover.IndexOf("$KEY_Use", StringComparison.Ordinal) < 0
                     && hover.IndexOf("KEY_HotbarUse", StringComparison.Ordinal) < 0
                     && !hover.Contains(Localization.instance.Localize("$piece_turret_target_set")),
                     "hover offers no loading and no trophy targeting");
            // bolts0 is read before 10 iron bolts are added; if no interaction takes any, Loaded
            // reads exactly bolts0 + 10 afterwards.
            int bolts0 = Loaded();
            ItemDrop.ItemData feed = p.GetInventory().AddItem("BoltIron", 10, 1, 0, 0L, "", false, false);
            ItemDrop.ItemData trophy = p.GetInventory().AddItem("TrophyBoar", 1, 1, 0, 0L, "", false, false);
            // Interact and both UseItem calls must return false, and the trophy must still be in
            // the inventory.
            bool used = placed.Turret.Interact(p, false, false);
            bool fedIron = placed.Turret.UseItem(p, feed);
            bool fedTrophy = placed.Turret.UseItem(p, trophy);
            Check(!used && !fedIron && !fedTrophy
                     && Loaded() == bolts0 + 10 && p.GetInventory().ContainsItem(trophy),
                "use / bolts / trophy on the ballista: " + used + "/" + fedIron + "/" + fedTrophy + " (want False/False/False), iron bolts " + bolts0 + " -> " + Loaded()
                + " (want +10, nothing taken), trophy kept " + p.GetInventory().ContainsItem(trophy));
            // The turret must have no configured target kinds and a maximum of zero.
            Check(placed.Turret.m_configTargets.Count == 0 && placed.Turret.m_maxConfigTargets == 0,
                "no trophy targets: " + placed.Turret.m_configTargets.Count + " kinds, max " + placed.Turret.m_maxConfigTargets + " (want 0, 0)");
            // Exactly the 10 added iron bolts and the trophy are removed, so Loaded returns to its
            // count before this check.
            p.GetInventory().RemoveItem(iron.m_shared.m_name, 10, -1, true);
            p.GetInventory().RemoveItem(trophy);

            // boars ahead
            p.transform.position = at - facing * 2f + Vector3.Cross(Vector3.up, facing) * 2f;
            List<Character> boars = new List<Character>();
            GameObject boarPrefab = ZNetScene.instance.GetPrefab("Boar");
            for (int i = 0; i < 3; i++)
            {
                // For i = 0, 1, 2 the boars stand 14, 16 and 18 m ahead, offset −2.5, 0 and +2.5 m
                // sideways, 0.2 m above the ground, facing the piece.
                Vector3 a = at + facing * (14f + i * 2f) + Vector3.Cross(Vector3.up, facing) * (i - 1) * 2.5f;
                a = Ground(a) + Vector3.up * .2f;
                boars.Add(UnityEngine.Object.Instantiate(boarPrefab, a,
                    Quaternion.LookRotation(-facing)).GetComponent<Character>());
            }
            Calm(boars);
            yield return W(.5f);
            Turret turret = placed.Turret;
            Vector3 eye0 = turret.m_eye.transform.position;
            // Information only: for each boar it prints distance, eye height over the boar, and
            // the first collider on the eye-to-center line across terrain, static, default and
            // piece layers, with triggers ignored.
            foreach (Character boar in boars.Where(x => x != null))
            {
                Vector3 center = boar.GetCenterPoint();
                bool blocked = Physics.Linecast(eye0, center, out RaycastHit lcHit, LayerMask.GetMask("terrain", "static_solid", "Default", "piece"), QueryTriggerInteraction.Ignore);
                Line("  info sight to a boar: " + Vector3.Distance(eye0, center).ToString("0.0") + " m (view " + turret.m_viewDistance.ToString("0") + "), eye " + (eye0.y - center.y).ToString("+0.0;-0.0") + " m over it, blocked by " + (blocked ? lcHit.collider.name + " " + lcHit.point.ToString("F1") : "nothing"));
            }
            // The game's own closest-creature search runs from the eye with the turret's target
            // flags, for comparison with what the piece picks.
            Character aimedBase = BaseAI.FindClosestCreature(turret.transform, eye0, 0f, turret.m_viewDistance,
                turret.m_horizontalAngle, false, false, true, turret.m_targetPlayers, turret.m_targetTamed,
                turret.m_targetEnemies, turret.m_targetCharacters);
            Line("  info the game's search from the eye finds: " + (aimedBase != null ? aimedBase.m_name : AgNone) + " (enemies " + turret.m_targetEnemies + ", angle " + turret.m_horizontalAngle.ToString("0") + "), state " + placed.CurrentState + ", has ammo " + turret.HasAmmo());
            // Health, loaded bolts, durability, shot counts and landed damage are taken before the
            // fight, so the report and checks below use differences.
            float bodyHealth = boars.Sum(b => b.GetHealth());
            int paid = Loaded();
            float durability0 = placed.Health;
            int shots0 = placed.ShotsFired, landed0 = Ballista.Landed, landedRpc0 = Ballista.LandedRpc;
            float damage0 = Ballista.LandedDamage;
            HashSet<string> sfxNear = new HashSet<string>();
            // The loop ends after GbClear seconds or once every boar is dead or destroyed, polling
            // every 0.1 s.
            until = Time.time + GbClear;
            bool shooterSeenShot = false;
            while (Time.time < until && boars.Any(b => b != null && !b.IsDead()))
            {
                // shooterSeenShot limits the camera capture to the first shot the piece fires.
                if (!shooterSeenShot && placed.ShotsFired > shots0)
                {
                    shooterSeenShot = true;
                    Character aimed = boars.FirstOrDefault(b => b != null && !b.IsDead());
                    yield return AgCam(at - facing * 2.2f + Vector3.Cross(Vector3.up, facing) * 2.6f + Vector3.up * 1.6f,
                                       aimed != null ? Vector3.Lerp(at, aimed.transform.position, .45f) + Vector3.up : at + facing * 6f, "atlasgaps-ballista-shot", .05f);
                }
                // Names of sound effects within 4 m of the piece (16 is 4 squared) are collected,
                // with the Clone suffix stripped.
                foreach (ZSFX z in UnityEngine.Object.FindObjectsByType<ZSFX>(FindObjectsSortMode.None))
                        if (z != null && (z.transform.position - at).sqrMagnitude < 16f)
                            sfxNear.Add(z.name.Replace("(Clone)", ""));
                yield return W(.1f);
            }
            int shots = placed.ShotsFired - shots0;
            int spent = paid - Loaded();
            // Destroyed boars are skipped and dead ones count as zero health.
            float bodyAfter = boars.Where(b => b != null).Sum(b => b.IsDead() ? 0f : b.GetHealth());
            Line("  fight: " + shots + " shots, " + spent + " bolts paid, boar health " + bodyHealth.ToString("0") + " -> " + bodyAfter.ToString("0")
                + ", durability " + durability0.ToString("0") + " -> " + placed.Health.ToString("0") + "/" + placed.MaxHealth.ToString("0")
                + ", sounds near it: " + string.Join(AgComma, sfxNear));
            // With no save rows set, every shot must pay exactly one bolt.
            Check(shots > 0 && spent == shots, "it shoots and pays the active bolts from the inventory: " + shots + " shots, " + spent + " paid (want > 0 and equal: no save rows)");
            // Pitch is the arcsine of the normalized velocity's y in degrees; aim error is the
            // angle between the velocity and the line from the shot's start to the target.
            foreach (Ballista.ShotRecord rec in Ballista.ShotLog.Where(r => r.Target.Contains("Boar")))
                Line("  shot at " + rec.Target + " " + rec.TargetAt.x.ToString("0.0") + "," + rec.TargetAt.y.ToString("0.0")
                     + "," + rec.TargetAt.z.ToString("0.0") + " from " + rec.From.x.ToString("0.0") + "," + rec.From.y.ToString("0.0")
                     + "," + rec.From.z.ToString("0.0") + ", speed " + rec.Velocity.magnitude.ToString("0") + " m/s, pitch "
                     + (Mathf.Asin(Mathf.Clamp(rec.Velocity.normalized.y, -1f, 1f)) * Mathf.Rad2Deg).ToString("0.0") + "°, aim error "
                     + Vector3.Angle(rec.Velocity, rec.TargetAt - rec.From).ToString("0.0") + "°, ttl "
                     + rec.Ttl.ToString("0.0") + "s -> " + rec.Struck);
            Line("  ballista target now: " + (placed.Target != null ? placed.Target.m_name : AgNone) + ", last refusal: " + (placed.LastRefusal ?? AgNone));
            Line("  ballista bolts that struck a creature: " + (Ballista.Landed - landed0) + " (damage carried " + (Ballista.LandedDamage - damage0).ToString("0")
                 + "), hits the target owner saw as a ballista's: " + (Ballista.LandedRpc - landedRpc0) + ", last bolt struck: " + Ballista.LastStruck);
            Check(bodyAfter < bodyHealth - 1f && Ballista.Landed > landed0,
                     "its bolts hurt the boars: health " + bodyHealth.ToString("0") + " -> " + bodyAfter.ToString("0")
                     + " (want lower), hits landed " + (Ballista.Landed - landed0) + " (want > 0)");
            // Expected wear is MaxHealth × wear-per-shot × shots, allowed off by 35% plus 1; for
            // example, 1000 × 0.01 × 5 = 50, with 18.5 tolerance. The check is skipped when the
            // tunable is zero or less.
            float wear = placed.MaxHealth * Tunables.Of("ballista.wear-per-shot") * shots;
            Check(Tunables.Of("ballista.wear-per-shot") <= 0 || Mathf.Abs(durability0 - placed.Health - wear) <= wear * .35f + 1f,
                "each shot wears it (" + (durability0 - placed.Health).ToString("0.0") + " spent, want ~" + wear.ToString("0.0") + ")");
            HitData hit = placed.LastHit;
            // The last hit must be a Turret hit with no attacking character.
            Check(hit != null && hit.m_hitType == HitData.HitType.Turret && hit.GetAttacker() == null,
                     "its hit: type " + (hit?.m_hitType) + " (want Turret), attacker character " + (hit?.GetAttacker() != null ? hit.GetAttacker().m_name : AgNone) + " (want none)");
            // A fresh Turret hit marked with the piece's Id must resolve kill credit to the
            // builder through KillCredit.
            HitData stranger = new HitData { m_hitType = HitData.HitType.Turret };
            Ballista.Mark(stranger, placed.Id);
            Check(KillCredit.Of(stranger) == p,
                "kill credit: " + (KillCredit.Of(stranger) != null ? KillCredit.Of(stranger).GetPlayerName() : AgNobody) + " (want " + p.GetPlayerName() + ")");

            // a tamed boar in front: ignored
            Gone(boars);
            Character ally = UnityEngine.Object.Instantiate(boarPrefab, at + facing * 8f + Vector3.up * ArenaBumpsMax,
                Quaternion.LookRotation(-facing)).GetComponent<Character>();
            ally.GetComponent<Tameable>()?.Tame();
            Calm(new List<Character> { ally });
            int shots1 = placed.ShotsFired;
            bool targeted = false;
            // For 4 s in 0.1 s steps, any sample where the piece targets the tamed boar fails the
            // check, as does any shot.
            for (float t = 0; t < 4f; t += .1f)
            {
                if (placed.Target == ally) targeted = true;
                yield return W(.1f);
            }
            Check(ally.IsTamed() && !targeted && placed.ShotsFired == shots1, "a tamed boar in front: tamed " + ally.IsTamed()
                     + ", targeted " + targeted + ", shots " + (placed.ShotsFired - shots1) + " (want True, False, 0)");
            ZNetScene.instance.Destroy(ally.gameObject);

            // hammer repair: Repaired fires once
            rep = 0;
            System.Action<BallistaPiece, Player> onRepaired = (_, __) => rep++;
            Ballista.Repaired += onRepaired;
            WearNTear wnt = placed.GetComponent<WearNTear>();
            // && short-circuits, so Repair is only tried when the piece is worn; first must be
            // true, the repeat on a whole piece false, and Repaired must fire once.
            bool first = placed.Health < placed.MaxHealth && wnt.Repair();
            yield return W(ArenaFlat);
            bool second = wnt.Repair();
            Ballista.Repaired -= onRepaired;
            Check(first && !second && rep == 1 && Mathf.Abs(placed.Health - placed.MaxHealth) < .5f,
                     "hammer repair: first " + first + ", on a whole frame " + second + ", Repaired events " + rep
                     + ", durability " + placed.Health.ToString("0") + "/" + placed.MaxHealth.ToString("0") + " (want True, False, 1, full)");
            // Up to 9999 iron bolts are removed, leaving no active ammunition.
            p.GetInventory().RemoveItem(iron.m_shared.m_name, 9999, -1, true);
            yield return W(.6f);

            // no active bolts: not loaded, not firing
            Check(Ballista.ActiveBolt(p, null) == null && placed.CurrentState == BallistaPiece.State.NoBolts,
                     "active bolts gone: active " + ItemLabel(Ballista.ActiveBolt(p, null)) + ", state " + placed.CurrentState + " (want null, NoBolts)");
            int shotsEmpty = placed.ShotsFired;
            yield return W(2f);
            Check(placed.ShotsFired == shotsEmpty, "without active bolts it never shoots: " + (placed.ShotsFired - shotsEmpty) + " shots in 2 s (want 0)");
            // 60 iron bolts are added and equipped; iron now refers to this new stack, which
            // Loaded and later checks count.
            iron = p.GetInventory().AddItem("BoltIron", 60, 1, 0, 0L, "", false, false);
            p.EquipItem(iron);
            yield return W(.6f);
            Check(Ballista.ActiveBolt(p, null) == iron && placed.CurrentState == BallistaPiece.State.Ready,
                     "bolts activated again: " + Loaded() + " iron bolts active, state " + placed.CurrentState + " (want Ready)");

            // over the limit
            Rows(new Mod(Stat.Limit, -Tunables.Of(AgLimKey)) { Overs = new[] { Subject.Ballista } });
            Ballista.Refresh(true);
            yield return W(1.5f);
            Check(placed.CurrentState == BallistaPiece.State.OverLimit && Ballista.CantPlace(p) != null,
                     "limit 0: state " + placed.CurrentState + " (want OverLimit), refusal «" + (Ballista.CantPlace(p) ?? AgNone) + "» (want a refusal)");
            Rows();
            yield return W(.6f);

            // the builder must be near: far away -> idle
            Vector3 fromp = p.transform.position;
            Vector3 outof = at + facing * (Tunables.Of("ballista.owner-range") + 10f);
            outof = Ground(outof) + Vector3.up * ArenaBumpsMax;
            p.m_body.position = outof;
            p.transform.position = outof;
            p.m_body.velocity = Vector3.zero;
            yield return W(.8f);
            float apart = Vector3.Distance(p.transform.position, placed.transform.position);
            Check(placed.CurrentState == BallistaPiece.State.BuilderAway, "builder away -> idle: " + apart.ToString("0") + " m away (range "
                + Tunables.Of("ballista.owner-range").ToString("0") + "), state " + placed.CurrentState + " (want BuilderAway)");
            // The player returns to the saved position so later steps run near the piece.
            p.m_body.position = fromp;
            p.transform.position = fromp;
            p.m_body.velocity = Vector3.zero;
            yield return W(.6f);

            // a standing ballista keeps its snapshot when stats change
            float pierceBefore = placed.Snapshot.Factor[pierceLayer];
            Rows(new Mod(Stat.DamagePct, 1f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } });
            yield return W(.5f);
            Check(Mathf.Abs(placed.Snapshot.Factor[pierceLayer] - pierceBefore) < .0001f,
                "a standing ballista keeps its snapshot: pierce factor " + pierceBefore.ToString("0.000")
                + " -> " + placed.Snapshot.Factor[pierceLayer].ToString("0.000") + " after +100% crossbow damage (want unchanged)");
            Rows();

            // removal: the crossbow returns, the bolts stay
            placed.GetComponent<WearNTear>().Remove();
            yield return W(.6f);
            ItemDrop.ItemData given = Ballista.SourceCrossbow(p);
            int boltsLeft = Loaded();
            Check(given != null && ItemLabel(given) == ItemLabel(model) && p.GetInventory().ContainsItem(given)
                     && boltsLeft > 0 && BallistaPiece.All.All(b => !b),
                "taking it down leaves the crossbow and the bolts: crossbow " + ItemLabel(given) + " (want " + ItemLabel(model) + "), iron bolts " + boltsLeft + " (want > 0)");

            // Ailment resistance: a plain row cuts every ailment, a burning
            // row only ignite.
            Rows(new Mod(Stat.AilmentResistPct, .40f));
            yield return W(.2f);
            float igniteIn = AilmentOps.Incoming(p, AilmentGauges.Kind.Ignite, .5f, 10f);
            float chillIn = AilmentOps.Incoming(p, AilmentGauges.Kind.Chill, .5f, 10f);
            Rows(new Mod(Stat.AilmentResistPct, .40f) { Overs = new[] { Subject.Burning } });
            yield return W(.2f);
            float igniteHalved = AilmentOps.Incoming(p, AilmentGauges.Kind.Ignite, .5f, 10f);
            float chillCounted = AilmentOps.Incoming(p, AilmentGauges.Kind.Chill, .5f, 10f);
            Line("  ailment build-up 0.50 with 40% resistance: ignite " + igniteIn.ToString("0.00") + ", chill " + chillIn.ToString("0.00")
                 + "; with 40% burning resistance: ignite " + igniteHalved.ToString("0.00") + ", chill " + chillCounted.ToString("0.00"));
            // The plain row must cut both ailments to the same value; the Burning row must cut
            // ignite alike while chill stays at 0.5.
            Check(Mathf.Abs(igniteIn - ArenaBumpsMax) < .01f && Mathf.Abs(chillIn - ArenaBumpsMax) < .01f
                     && Mathf.Abs(igniteHalved - ArenaBumpsMax) < .01f && Mathf.Abs(chillCounted - .5f) < .01f,
                "ailment resistance cuts incoming build-up of every ailment (want 0.30, 0.30, 0.30, 0.50)");
            Rows();

            // the boss variants credit "against rare or unique enemies"
            GameObject elitePrefab = ZNetScene.instance.GetPrefab("Eikthyr");
            if (elitePrefab != null)
            {
                Character boss = UnityEngine.Object.Instantiate(elitePrefab,
                    p.transform.position + facing * 25f, Quaternion.identity).GetComponent<Character>();
                yield return W(ArenaBumpsMax);
                Subjects eliteMods = TargetSubjects.Of(boss, null);
                Check(eliteMods.Fits(Subject.VsRareOrUnique) && eliteMods.Fits(Subject.VsBoss),
                    "a boss counts for «against rare or unique enemies»: rare-or-unique " + eliteMods.Fits(Subject.VsRareOrUnique)
                    + ", boss " + eliteMods.Fits(Subject.VsBoss) + " (want True, True)");
                ZNetScene.instance.Destroy(boss.gameObject);
                boss = null;
            }

            // a linked stamina packet lands through the shared restorers
            p.GetStamina();
            p.UseStamina(30f);
            float sBefore = p.GetStamina();
            Shares.Received(Shares.Kind.Stamina, 10f, 0);
            Check(p.GetStamina() > sBefore + 9f,
                     "a linked stamina packet lands (" + sBefore.ToString("0") + " -> " + p.GetStamina().ToString("0") + ")");

            // Rows are cleared at the end, and the summary prints OK when bad is zero.
            Clear(p);
            Rows();
            Line("  atlasgaps: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());

            // Local function: a false result adds one to bad, and every result prints as an ok or
            // FAIL line.
            void Check(bool ok, string what)
            {
                if (!ok) bad++;
                Line((ok ? "  ok    " : "  FAIL  ") + what);
            }

            // Counts every iron stack in the inventory by shared name, not just the stack iron
            // points to.
            int Loaded() => p.GetInventory().CountItems(iron.m_shared.m_name);

            // Expected factor: (1 + (Item1 + crossbowInc) × inherit + Item3 + ballistaInc) × (1 +
            // Item2 × inherit) × (1 + Item4). Only the inherited parts are scaled by inherit.
            float Factor(float crossbowInc, float ballistaInc, float inherit)
                => (1f + (pc.Item1 + crossbowInc) * inherit + pc.Item3 + ballistaInc)
                   * (1f + pc.Item2 * inherit) * (1f + pc.Item4);
        }
    }
}
