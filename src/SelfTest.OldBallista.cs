/*
 * Coroutine that checks the ballista feature against a live player by observing the game directly:
 * registered prefabs and recipes, hotbar and inventory items, stat rows set through Rows, and a
 * placed ballista in the arena. Each step sets up items or rows, yields, reads values from
 * Ballista, BallistaPiece, BallistaMagazine and the turret, and passes a condition with a message
 * to Check, adding the result to one tally. The steps share state and must run in order: the
 * arbalest, the equipped iron bolts and the placed ballista from earlier steps are used by later
 * ones. The run is bracketed by ErrStart and ErrStop and ends with a summary line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// The ballista walked end to end: the piece and the siege hammer registered, the crossbow it
    /// copies found only on the hotbar, the bolts following the game's ammunition, the build limit,
    /// the damage, fire rate and reload snapshotted from the character's rows, the set-up in the
    /// arena, the fight against boars, a tamed boar in front never shot at, the hammer's repair,
    /// the idle states (no bolts, over the limit, builder away), the snapshot kept while standing,
    /// the take-down, ailment resistance, a boss as a rare target and a linked stamina packet.
    /// </summary>
    public static IEnumerator<object> Run(Player p)
    {
        // Begins error collection. ErrStop must close it on both exits: the early return when no
        // ballista stands and the normal end.
        ErrStart();
        // Sum of every Check result. The last line prints "OK" only when it stays 0.
        var bad = 0;

        // What is true before anything is decided: the game's own tools answering.
        Clear(p);
        // Called with no arguments before the base-limit check, which expects exactly the tunable.
        // Later steps call it again the same way before taking a new baseline.
        Rows();
        yield return W(0.3f);

        // Kept for the inventory screenshot further down.
        var ui = InventoryGui.instance;

        // The wiring the ballista depends on: the piece is in the hammer's own table and the hammer has one recipe.
        var ttkP = ZNetScene.instance.GetPrefab("PT_Ballista");
        // The null-conditional chain turns a missing prefab, ItemDrop or build table into a False
        // check instead of an exception.
        var ttkR = ObjectDB.instance.GetItemPrefab("PT_SiegeHammer");
        // The hammer's own build table. The check wants both the ballista prefab and the game's
        // "piece_repair" entry in it.
        var table = ttkR?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
        // All three parts must be present: the prefab, the BallistaPiece component and the game's
        // Turret component. The message prints each part on its own, so a failure shows which one
        // is missing.
        bad += Check(ttkP != null && ttkP.GetComponent<BallistaPiece>() != null && ttkP.GetComponent<Turret>() != null,
            "ballista piece registered: prefab " + (ttkP != null) + ", BallistaPiece " + (ttkP?.GetComponent<BallistaPiece>() != null) + ", Turret " + (ttkP?.GetComponent<Turret>() != null) + " (want all True)");
        // The && short-circuits on a null table before m_pieces is read. The message guards the
        // same null with AgNone.
        bad += Check(ttkR != null && table != null && table.m_pieces.Contains(ttkP) && table.m_pieces.Any(x => x != null && x.name == "piece_repair"),
            "siege hammer: own table [" + (table != null ? string.Join(AgComma, table.m_pieces.Where(x => x != null).Select(x => x.name)) : AgNone) + "] (want piece_repair, PT_Ballista)");
        // The condition uses Any, so two recipes would still pass. Only the count printed in the
        // message shows a duplicate.
        bad += Check(ObjectDB.instance.m_recipes.Any(r => r != null && r.m_item != null && r.m_item.gameObject.name == "PT_SiegeHammer"),
            "siege hammer recipe: " + ObjectDB.instance.m_recipes.Count(r => r != null && r.m_item != null && r.m_item.gameObject.name == "PT_SiegeHammer") + " (want 1)");

        // Allies are never part of it: not players, not tamed creatures.
        var turr = ttkP?.GetComponent<Turret>();
        // A null Turret fails this check instead of throwing. The message then prints empty values
        // for both flags.
        bad += Check(turr != null && !turr.m_targetPlayers && !turr.m_targetTamed,
            "allies are never targets: target players " + turr?.m_targetPlayers + ", tamed " + turr?.m_targetTamed + " (want False, False)");

        // The old cells hold nothing any more: the siege crossbow and the bolt magazine are retired.
        var ttkArbalest = Give(p, "CrossbowArbalest");
        Give(p, "SwordBronze");
        // Both retired slots are asked about the same arbalest, and both must refuse it.
        bad += Check(!PassiveTree.Gear.State.Accepts(PassiveTree.Gear.Slot.SiegeCrossbow, ttkArbalest) && !PassiveTree.Gear.State.Accepts(PassiveTree.Gear.Slot.BoltMagazine, ttkArbalest),
            "the retired cells take nothing: siege crossbow " + PassiveTree.Gear.State.Accepts(PassiveTree.Gear.Slot.SiegeCrossbow, ttkArbalest) + ", magazine " + PassiveTree.Gear.State.Accepts(PassiveTree.Gear.Slot.BoltMagazine, ttkArbalest) + " (want False, False)");

        // Ballistas this character left standing in the world.
        var others = BallistaPiece.All.Count(x => x != null && x.Builder == p.GetPlayerID());
        // ToList copies the matches first, so destroying them does not change BallistaPiece.All
        // while it is being enumerated.
        foreach (var o in BallistaPiece.All.Where(x => x != null && x.Builder == p.GetPlayerID()).ToList())
        {
            var zno = o.GetComponent<ZNetView>();
            if (zno != null && zno.IsValid())
            {
                // Ownership is claimed when held elsewhere, so the destroy is issued by the owner
                // of the object's network data.
                if (!zno.IsOwner()) zno.ClaimOwnership();
                ZNetScene.instance.Destroy(o.gameObject);
            }
        }
        // The refresh and the following yield let Ballista.Count drop to the 0 the next log line
        // expects.
        Ballista.Refresh(true);
        yield return W(1.5f);

        Line("  ballistas left from earlier steps: " + others + " taken down; the limit now counts " + Ballista.Count(p) + " (want 0)");
        // Every hotbar crossbow is moved off, and so is the new arbalest. After this, the only
        // crossbow left is in the backpack.
        foreach (var is_ in Ballista.HotbarCrossbows(p)) OffHotbar(p, is_);
        OffHotbar(p, ttkArbalest);
        yield return W(0.1f);

        // A crossbow only in the backpack is no source.
        bad += Check(Ballista.SourceCrossbow(p) == null && Ballista.CantPlace(p) != null,
            "crossbow only in the backpack: source " + Label(Ballista.SourceCrossbow(p)) + ", refusal «" + (Ballista.CantPlace(p) ?? AgNone) + "» (want null and a refusal)");
        p.GetInventory().RemoveItem(ttkArbalest);
        yield return W(0.1f);

        // The one on the hotbar is.
        ttkArbalest = Kit(Give(p, "CrossbowArbalest"));
        var ttkOn = OnHotbar(p, ttkArbalest);
        yield return W(0.2f);
        var src = Ballista.SourceCrossbow(p);
        // The source must be this same item instance, not just any crossbow.
        bad += Check(ttkOn && src == ttkArbalest && Ballista.CantPlace(p) == null,
            "a crossbow on the hotbar: placed " + ttkOn + " at " + ttkArbalest.m_gridPos + ", source " + Label(src) + ", refusal «" + (Ballista.CantPlace(p) ?? AgNone) + "» (want True, the same crossbow, none)");

        // The active bolts are the game's equipped ammunition.
        foreach (var old in p.GetInventory().GetAllItems().Where(i => i.m_shared.m_ammoType == "$ammo_bolts").ToList())
        {
            if (p.GetAmmoItem() == old) p.UnequipItem(old, false);
            p.GetInventory().RemoveItem(old);
        }
        var iron = p.GetInventory().AddItem("BoltIron", 100, 1, 0, 0L, "", false, false);
        var bone = p.GetInventory().AddItem("BoltBone", 40, 1, 0, 0L, "", false, false);
        // Bone is equipped first, so the check can show ActiveBolt following the equipped ammo.
        // Iron is then equipped to show it switching.
        p.EquipItem(bone, true);
        yield return W(0.1f);

        // Counts by shared name across the whole inventory. The local function captures the
        // variable iron, so once iron is reassigned later it reads the new stack's name.
        int IronBolts() => p.GetInventory().CountItems(iron.m_shared.m_name, -1, true);

        bad += Check(Ballista.BoltId(Ballista.ActiveBolt(p, null)) == "BoltBone",
            "active bolts follow the game's ammunition: " + Label(Ballista.ActiveBolt(p, null)) + " (want BoltBone)");
        p.EquipItem(iron, true);
        yield return W(0.1f);
        bad += Check(Ballista.ActiveBolt(p, null) == iron,
            "another kind activated: " + Label(Ballista.ActiveBolt(p, null)) + " (want BoltIron)");
        // Iron stays equipped from here through placement, so the placed snapshot is expected to
        // record "BoltIron".
        var wantBolt = "BoltIron";

        // The old magazine hands its bolts back.
        var blk = p.GetInventory().AddItem("BoltBlackmetal", 25, 1, 0, 0L, "", false, false);
        // Worked trace: 25 blackmetal bolts are added and Deposit should report 25 put. retInv is
        // the inventory count after the deposit and retLeft the count after RetireNow. A
        // difference of 25 means all of them came back, and Total must read 0.
        var retK = BallistaMagazine.Deposit(p, blk, blk.m_stack);
        var retInv = p.GetInventory().CountItems(blk.m_shared.m_name, -1, true);
        var ttkRet = BallistaMagazine.RetireNow(p);
        var retLeft = p.GetInventory().CountItems(blk.m_shared.m_name, -1, true);
        bad += Check(retK == 25 && !ttkRet && BallistaMagazine.Total(p) == 0 && retLeft - retInv == 25, "the old magazine hands its bolts back: " + retK + " put, " + (retLeft - retInv) + " back, " + BallistaMagazine.Total(p) + " left (want 25, 25, 0)");
        // Removes up to 999 blackmetal bolts, so they cannot affect the ammunition steps that
        // follow.
        p.GetInventory().RemoveItem(blk.m_shared.m_name, 999, -1, true);

        // Opens the inventory with the ammo row open for the "atlasgaps-cells" screenshot, then
        // hides it.
        ui.Show(null, 1);
        PassiveTree.Gear.Module.AmmoRowOpen = true;
        yield return Shot("atlasgaps-cells", 0.8f);
        ui.Hide();
        Rows();
        yield return W(0.3f);

        // The limit: Ballista and Construct rows count, a spore limit does not.
        bad += Check(Ballista.Limit(Progress.Current.Stats) == Mathf.FloorToInt(Tunables.Of(AgLimKey)),
            string.Format("base limit {0} (want {1})", Ballista.Limit(Progress.Current.Stats), Mathf.FloorToInt(Tunables.Of(AgLimKey))));
        // Worked example with a base of 3: the Ballista and Construct rows make the limit 5. If
        // the spore row counted as well, it would be 10.
        Rows(new Mod(Stat.Limit, 1f, false) { Overs = new[] { Subject.Ballista } },
            new Mod(Stat.Limit, 1f, false) { Overs = new[] { Subject.Construct } },
            new Mod(Stat.Limit, 5f, false) { Overs = new[] { Subject.Spore } });
        yield return W(0.3f);
        bad += Check(Ballista.Limit(Progress.Current.Stats) == Mathf.FloorToInt(Tunables.Of(AgLimKey)) + 2,
            string.Format("Limit + Ballista and + Construct both count, a spore limit does not: {0} (want {1})", Ballista.Limit(Progress.Current.Stats), Mathf.FloorToInt(Tunables.Of(AgLimKey)) + 2));
        // Used as the bolt for every Take snapshot below.
        var bolt = iron;
        Rows();
        yield return W(0.2f);

        // The snapshot: damage from the builder's crossbow rows at the inherited share, the ballista's own at full.
        var baseShot = Ballista.Take(p, ttkArbalest, bolt);
        Rows(new Mod(Stat.DamagePct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } });
        yield return W(0.2f);
        var crossbowShot = Ballista.Take(p, ttkArbalest, bolt);
        Rows(new Mod(Stat.DamagePct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Ballista } });
        yield return W(0.2f);
        var ballistaShot = Ballista.Take(p, ttkArbalest, bolt);
        // The flat ModifierTransferPct row over Ballista and DamageBonuses should raise the
        // inherited share by 0.5. That is why wantShared passes share + 0.5.
        Rows(new Mod(Stat.DamagePct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } },
            new Mod(Stat.ModifierTransferPct, 0.5f, false) { Form = Form.Flat, Overs = new[] { Subject.Ballista, Subject.DamageBonuses } });
        yield return W(0.2f);
        var sharedShot = Ballista.Take(p, ttkArbalest, bolt);
        // Factor is indexed at 2 here, the slot the messages call the pierce factor. The
        // snapshot-kept check later uses the same index.
        var pierce = 2;
        // Read while the test rows are still set, so it is compared as read here.
        var share = Tunables.Of("ballista.inherit-damage");
        Rows();
        yield return W(0.2f);

        // The four parts are, in order: inherited increased, inherited more, own increased and own
        // more. The baseline log line prints them in that order.
        var layer = Ballista.PierceLayerForTest(Progress.Current.Stats, ttkArbalest);
        // The crossbow increase joins the inherited increased sum and is scaled by the share. The
        // ballista increase joins the own sum at full. Worked numbers with all layer parts 0 and
        // share 0.5: base 1.0, crossbow +0.5 gives 1.25, ballista +0.5 gives 1.5, crossbow with
        // share 1.0 gives 1.5.
        float Expected(float crossbowInc, float ballistaInc, float withShare) =>
            (1f + (layer.Item1 + crossbowInc) * withShare) * (1f + layer.Item2) * (1f + layer.Item3 + ballistaInc) * (1f + layer.Item4);
        var wantBase = Expected(0f, 0f, share);
        var wantCrossbow = Expected(0.5f, 0f, share);
        var wantBallista = Expected(0f, 0.5f, share);
        var wantShared = Expected(0.5f, 0f, share + 0.5f);
        Line(string.Format("  baseline of the character: inherited {0:+0.###;-0.###;0} increased, ×{1:0.###} more; own {2:+0.###;-0.###;0} increased, ×{3:0.###} more; share {4:0.##}",
            layer.Item1, 1f + layer.Item2, layer.Item3, 1f + layer.Item4, share));
        Line(string.Format("  pierce factor: none {0:0.000} (want {1:0.000}), +50% crossbow {2:0.000} (want {3:0.000}), +50% ballista {4:0.000} (want {5:0.000}), +50% crossbow with +50% share {6:0.000} (want {7:0.000})",
            baseShot.Factor[pierce], wantBase, crossbowShot.Factor[pierce], wantCrossbow, ballistaShot.Factor[pierce], wantBallista, sharedShot.Factor[pierce], wantShared));
        // Each of the four factors must be within 0.01 of its expected value.
        bad += Check(Mathf.Abs(baseShot.Factor[pierce] - wantBase) < 0.01f && Mathf.Abs(crossbowShot.Factor[pierce] - wantCrossbow) < 0.01f
            && Mathf.Abs(ballistaShot.Factor[pierce] - wantBallista) < 0.01f && Mathf.Abs(sharedShot.Factor[pierce] - wantShared) < 0.01f,
            "damage: the builder's crossbow bonus at the inherited share, the ballista's own at full, the share raised by ModifierTransferPct + Ballista + DamageBonuses (numbers above)");

        // Fire rate and reload are separate phases.
        Rows(new Mod(Stat.FireRatePct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } });
        yield return W(0.2f);
        var fastShot = Ballista.Take(p, ttkArbalest, bolt);
        // Reload comes from a ballista row at full strength. Worked: a 3 s reload with +50% should
        // become 3 / 1.5 = 2 s.
        Rows(new Mod(Stat.ReloadSpeedPct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Ballista } });
        yield return W(0.2f);
        var reloadShot = Ballista.Take(p, ttkArbalest, bolt);
        var wantInterval = baseShot.Interval / (1f + 0.5f * Tunables.Of("ballista.inherit-firerate"));
        Line(string.Format("  interval {0:0.000}s -> {1:0.000}s with +50% crossbow fire rate (want {2:0.000}); reload {3:0.00}s -> {4:0.00}s with +50% ballista reload (want {5:0.00})",
            baseShot.Interval, fastShot.Interval, wantInterval, baseShot.Reload, reloadShot.Reload, baseShot.Reload / 1.5f));
        bad += Check(Mathf.Abs(fastShot.Interval - wantInterval) < 0.01f && Mathf.Abs(reloadShot.Reload - baseShot.Reload / 1.5f) < LumClipMax,
            "fire rate and reload: separate phases, each scaled once (numbers above)");

        // Bolt save and durability from ballista rows.
        Rows(new Mod(Stat.RefundChance, 0.3f, false) { Overs = new[] { Subject.Ballista } },
            new Mod(Stat.CraftDurabilityPct, 0.5f, false) { Overs = new[] { Subject.Ballista } });
        yield return W(0.2f);
        var savedShot = Ballista.Take(p, ttkArbalest, bolt);
        bad += Check(Mathf.Abs(savedShot.Save - 0.3f) < 0.01f && Mathf.Abs(savedShot.HealthFactor - 1.5f) < 0.01f,
            string.Format("bolt save {0:0.00} and durability ×{1:0.00} from ballista rows", savedShot.Save, savedShot.HealthFactor));
        // Used only in the log, which prints crossbow damage, bolt damage, the combined shot and
        // the ballista.damage multiplier side by side.
        var shotDamage = baseShot.Damage(bolt);
        Line(string.Format("  base shot: crossbow q{0} {1:0.0} + bolt {2:0.0} -> {3:0.0} (×{4:0.00}), {5} shots {6:0.00}s apart, reload {7:0.00}s, {8:0.00} shots/s",
            ttkArbalest.m_quality, ttkArbalest.GetDamage().GetTotalDamage(), bolt.GetDamage().GetTotalDamage(), shotDamage.GetTotalDamage(),
            Tunables.Of("ballista.damage"), baseShot.Magazine, baseShot.Interval, baseShot.Reload, baseShot.ShotsPerSecond));
        // With rows reset, no bolt-save row applies during the fight. The bolts-paid check relies
        // on that.
        Rows();
        yield return W(0.3f);

        // Set-up in the arena.
        yield return ToArena(p);
        // God mode keeps the player alive while boars are spawned nearby.
        p.SetGodMode(true);
        var fw = Fw(p);
        var at = Ground(p.transform.position + fw * 4f);
        BallistaPiece placed = null;
        var ev = 0;
        // Counts only Placed events raised for this player. The handler is removed right after
        // PlacePiece, so later events cannot raise the count above the 1 the check wants.
        Action<BallistaPiece, Player> onPlaced = (piece, by) => { if (by == p) ev++; };
        Ballista.Placed += onPlaced;
        Line(string.Format("  the crossbow before set-up: at {0}, in the inventory {1}, equipped {2}, hotbar crossbows {3}",
            ttkArbalest.m_gridPos, p.GetInventory().ContainsItem(ttkArbalest), ttkArbalest.m_equipped, Ballista.HotbarCrossbows(p).Count));
        // Earlier steps may have moved or removed the arbalest. If so, a fresh one is given so
        // placement has a hotbar source.
        if (!p.GetInventory().ContainsItem(ttkArbalest))
            ttkArbalest = Kit(Give(p, "CrossbowArbalest"));
        OnHotbar(p, ttkArbalest);
        yield return W(0.1f);

        bad += Check(Ballista.CantPlace(p) == null, "set-up allowed: refusal «" + (Ballista.CantPlace(p) ?? AgNone) + "» (want none)");
        // Placed about 4 m ahead on the ground, facing the same direction as the player.
        p.PlacePiece(ttkP.GetComponent<Piece>(), at, Quaternion.LookRotation(fw), false, false);
        Ballista.Placed -= onPlaced;
        yield return W(1f);

        // LastOrDefault takes the newest ballista by this builder. Earlier ones were destroyed at
        // the start.
        placed = BallistaPiece.All.LastOrDefault(x => x != null && x.Builder == p.GetPlayerID());
        bad += Check(placed != null && placed.Snapshot != null && ev == 1,
            "ballista stands: found " + (placed != null) + ", snapshot " + (placed?.Snapshot != null) + ", Placed events " + ev + " (want True, True, 1)");
        // Every later step reads placed, so without it the run reports the tally and closes error
        // collection early.
        if (placed == null)
        {
            Line("  atlasgaps: " + bad + " problem(s)");
            Line("  errors: " + ErrStop());
            yield break;
        }
        // The snapshot stores the bolt and crossbow ids as strings, compared with "BoltIron" and
        // "CrossbowArbalest".
        bad += Check(placed.Snapshot.Bolt == wantBolt && placed.Snapshot.Crossbow == "CrossbowArbalest",
            "it shows bolt «" + placed.Snapshot.Bolt + "» (want «" + wantBolt + "») and copied crossbow " + placed.Snapshot.Crossbow + " (want CrossbowArbalest)");
        bad += Check(placed.Builder == p.GetPlayerID() && placed.GetComponent<ZNetView>().IsOwner(),
            "builder " + placed.Builder + " (want " + p.GetPlayerID() + "), ZDO owned here " + placed.GetComponent<ZNetView>().IsOwner() + " (want True)");
        var mount = placed.transform.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == "PT_BallistaCrossbow");
        // && binds tighter than ||, so the check also passes whenever the mount-crossbow tunable
        // is below 0.5, whatever the mount and length.
        bad += Check(mount != null && Mathf.Abs(placed.MountLength - Tunables.Of("ballista.mount-length")) < 0.05f || Tunables.Of("ballista.mount-crossbow") < 0.5f,
            string.Format("the crossbow copy rides the frame: length {0:0.00} m (want {1:0.00}), renderer bounds {2:0.00} m",
                placed.MountLength, Tunables.Of("ballista.mount-length"), mount != null ? Bounds(mount) : 0f));
        // Camera height is at least 0.6 m, otherwise 2.2 times the size tunable. Worked: a size of
        // 0.5 gives 1.1.
        var height = Mathf.Max(0.6f, 2.2f * Tunables.Of("ballista.size"));
        yield return AgCam(at - fw * 1.5f + Vector3.Cross(Vector3.up, fw) * 2f + Vector3.up * (height + 0.5f), at + Vector3.up * height * 0.6f, "atlasgaps-ballista-34", ArenaFlat);
        yield return AgCam(at + Vector3.Cross(Vector3.up, fw) * 1.8f + Vector3.up * (height + 0.2f), at + Vector3.up * height * 0.7f, "atlasgaps-ballista-side", 0.4f);

        // Its size, the crossbow seated on it, and the hover.
        var hover = placed.Turret.GetHoverText();
        Line("  hover: " + hover.Replace("\n", " | "));
        var vanilla = ZNetScene.instance.GetPrefab("piece_turret");
        // Sizes are the magnitudes of the bounds diagonals. Worked: a game turret of 3.0 m and a
        // size tunable of 0.6 expect a frame near 1.8 m, within a ratio error of 0.03.
        var vanillaSize = vanilla != null ? BallistaPiece.LocalBounds(vanilla.transform, BodyOf(vanilla.transform), null).size.magnitude : 0f;
        var frameSize = BallistaPiece.LocalBounds(placed.transform, BodyOf(placed.transform), mount).size.magnitude * placed.transform.lossyScale.x;
        var wantSize = Tunables.Of("ballista.size");
        bad += Check(vanillaSize > 0f && Mathf.Abs(frameSize / vanillaSize - wantSize) < 0.03f,
            string.Format("frame size {0:0.00} m vs the game's turret {1:0.00} m: ×{2:0.000} (want ×{3:0.000})",
                frameSize, vanillaSize, vanillaSize > 0f ? frameSize / vanillaSize : 0f, wantSize));
        // Local MountLength times the mount's world scale. The frame may be scaled down, but the
        // copy is expected to keep its world length.
        var worldLength = mount != null ? placed.MountLength * mount.lossyScale.x : 0f;
        bad += Check(mount != null && Mathf.Abs(worldLength - Tunables.Of("ballista.mount-length")) < 0.05f,
            string.Format("crossbow keeps its size on the small frame: {0:0.00} m long in the world (want {1:0.00})", worldLength, Tunables.Of("ballista.mount-length")));
        if (mount != null)
        {
            // The muzzle is half the mount length forward in the mount's local space. The turret
            // eye must be within 0.25 m of it.
            var muzzle = mount.TransformPoint(Vector3.forward * placed.MountLength * 0.5f);
            var eyeGap = Vector3.Distance(placed.Turret.m_eye.transform.position, muzzle);
            bad += Check(eyeGap < 0.25f, string.Format("bolts leave from the crossbow's muzzle: eye {0:0.00} m from the copy's front (want < 0.25)", eyeGap));
            var body = placed.Turret.m_turretBody.transform;
            // The frame top is read from the armed body's bounds, or 0 when there is none. The gap
            // from it to the mount's underside, both in body space times its scale, must match
            // mount-up within 0.06 m.
            var frameTop = placed.Turret.m_turretBodyArmed != null
                ? BallistaPiece.LocalBounds(body, placed.Turret.m_turretBodyArmed.transform, mount).max.y * body.lossyScale.x
                : 0f;
            var underside = BallistaPiece.LocalBounds(body, mount, null).min.y * body.lossyScale.x;
            bad += Check(Mathf.Abs(underside - frameTop - Tunables.Of("ballista.mount-up")) < 0.06f,
                string.Format("crossbow seated on the frame: its underside {0:0.00} m, frame top {1:0.00} m over the pivot (want a gap of {2:0.00} m)", underside, frameTop, Tunables.Of("ballista.mount-up")));
        }
        // The raw "$KEY_Use" and "KEY_HotbarUse" tokens and the localized trophy-target prompt
        // must all be absent from the hover text.
        bad += Check(hover.IndexOf("$KEY_Use", StringComparison.Ordinal) < 0 && hover.IndexOf("KEY_HotbarUse", StringComparison.Ordinal) < 0
            && !hover.Contains(Localization.instance.Localize("$piece_turret_target_set")), "hover offers no loading and no trophy targeting");

        // Nothing is loaded into it by hand: no use, no bolts, no trophies.
        var ironBefore = IronBolts();
        var extra = p.GetInventory().AddItem("BoltIron", 10, 1, 0, 0L, "", false, false);
        var trophy = p.GetInventory().AddItem("TrophyBoar", 1, 1, 0, 0L, "", false, false);
        var used = placed.Turret.Interact(p, false, false);
        var fed = placed.Turret.UseItem(p, extra);
        var shown = placed.Turret.UseItem(p, trophy);
        bad += Check(!used && !fed && !shown && IronBolts() == ironBefore + 10 && p.GetInventory().ContainsItem(trophy),
            string.Format("use / bolts / trophy on the ballista: {0}/{1}/{2} (want False/False/False), iron bolts {3} -> {4} (want +10, nothing taken), trophy kept {5}",
                used, fed, shown, ironBefore, IronBolts(), p.GetInventory().ContainsItem(trophy)));
        bad += Check(placed.Turret.m_configTargets.Count == 0 && placed.Turret.m_maxConfigTargets == 0,
            "no trophy targets: " + placed.Turret.m_configTargets.Count + " kinds, max " + placed.Turret.m_maxConfigTargets + " (want 0, 0)");
        // Removes the ten extra bolts and the trophy, so the fight's bolt accounting starts clean.
        p.GetInventory().RemoveItem(iron.m_shared.m_name, 10, -1, true);
        p.GetInventory().RemoveItem(trophy);

        // The fight: three boars in front.
        p.transform.position = at - fw * 2f + Vector3.Cross(Vector3.up, fw) * 2f;
        var boars = new List<Character>();
        var boarPrefab = ZNetScene.instance.GetPrefab("Boar");
        for (var i = 0; i < 3; i++)
        {
            // Worked placement: boars sit 14, 16 and 18 m ahead, at -2.5, 0 and +2.5 m to the
            // side. Each is grounded and raised 0.2 m.
            var spot = at + fw * (14f + i * 2f) + Vector3.Cross(Vector3.up, fw) * (i - 1) * 2.5f;
            spot = Ground(spot) + Vector3.up * 0.2f;
            boars.Add(UnityEngine.Object.Instantiate(boarPrefab, spot, Quaternion.LookRotation(-fw)).GetComponent<Character>());
        }
        Calm(boars);
        yield return W(0.5f);

        var turret = placed.Turret;
        var eye = turret.m_eye.transform.position;
        // Diagnostic only: a linecast from the turret eye to each boar against terrain, static,
        // default and piece layers. It logs distance, view distance, height difference and any
        // blocker.
        foreach (var boar in boars.Where(x => x != null))
        {
            var point = boar.GetCenterPoint();
            var blocked = Physics.Linecast(eye, point, out var hit, LayerMask.GetMask("terrain", "static_solid", "Default", "piece"), QueryTriggerInteraction.Ignore);
            Line(string.Format("  info sight to a boar: {0:0.0} m (view {1:0}), eye {2:+0.0;-0.0} m over it, blocked by {3}",
                Vector3.Distance(eye, point), turret.m_viewDistance, eye.y - point.y, blocked ? hit.collider.name + " " + hit.point.ToString("F1") : "nothing"));
        }
        // Runs the game's own target search with the turret's own flags. The result is logged, not
        // checked.
        var found = BaseAI.FindClosestCreature(turret.transform, eye, 0f, turret.m_viewDistance, turret.m_horizontalAngle, false, false, true,
            turret.m_targetPlayers, turret.m_targetTamed, turret.m_targetEnemies, turret.m_targetCharacters);
        Line(string.Format("  info the game's search from the eye finds: {0} (enemies {1}, angle {2:0}), state {3}, has ammo {4}",
            found != null ? found.m_name : AgNone, turret.m_targetEnemies, turret.m_horizontalAngle, placed.CurrentState, turret.HasAmmo()));

        // Baselines taken before the fight. All fight results are differences from these values.
        var boarHealth0 = boars.Sum(b => b.GetHealth());
        var ironFight0 = IronBolts();
        var health0 = placed.Health;
        var shots0 = placed.ShotsFired;
        var landed0 = Ballista.Landed;
        var landedRpc0 = Ballista.LandedRpc;
        var landedDamage0 = Ballista.LandedDamage;
        var sounds = new HashSet<string>();
        // The loop ends after 12 s or when every boar is dead. The first time the shot count
        // rises, one screenshot is taken, guarded by shotCam.
        var until = Time.time + 12f;
        var shotCam = false;
        while (Time.time < until && boars.Any(b => b != null && !b.IsDead()))
        {
            if (!shotCam && placed.ShotsFired > shots0)
            {
                shotCam = true;
                var first = boars.FirstOrDefault(b => b != null && !b.IsDead());
                yield return AgCam(at - fw * 2.2f + Vector3.Cross(Vector3.up, fw) * 2.6f + Vector3.up * 1.6f,
                    first != null ? Vector3.Lerp(at, first.transform.position, 0.45f) + Vector3.up : at + fw * 6f,
                    "atlasgaps-ballista-shot", 0.05f);
            }
            foreach (var sfx in UnityEngine.Object.FindObjectsByType<ZSFX>(FindObjectsSortMode.None))
            {
                // Collects sound effect names within 4 m of the ballista (16 squared), with the
                // "(Clone)" suffix stripped.
                if (sfx != null && (sfx.transform.position - at).sqrMagnitude < 16f)
                    sounds.Add(sfx.name.Replace("(Clone)", ""));
            }
            yield return W(0.1f);
        }

        var shots = placed.ShotsFired - shots0;
        var paid = ironFight0 - IronBolts();
        var boarHealth1 = boars.Where(b => b != null).Sum(b => b.IsDead() ? 0f : b.GetHealth());
        Line(string.Format("  fight: {0} shots, {1} bolts paid, boar health {2:0} -> {3:0}, durability {4:0} -> {5:0}/{6:0}, sounds near it: {7}",
            shots, paid, boarHealth0, boarHealth1, health0, placed.Health, placed.MaxHealth, string.Join(AgComma, sounds)));
        // No save row is active, so every shot must consume exactly one iron bolt from the
        // inventory.
        bad += Check(shots > 0 && paid == shots,
            "it shoots and pays the active bolts from the inventory: " + shots + " shots, " + paid + " paid (want > 0 and equal: no save rows)");
        // Only logged shots starting within 5 m of this ballista are printed. Pitch is the arcsine
        // of the velocity's vertical part, and aim error is the angle between velocity and the
        // line to the target.
        foreach (var shot in Ballista.ShotLog.Where(s => (s.From - at).sqrMagnitude < 25f))
        {
            Line(string.Format("  shot at {0} {1:0.0},{2:0.0},{3:0.0} from {4:0.0},{5:0.0},{6:0.0}, speed {7:0} m/s, pitch {8:0.0}°, aim error {9:0.0}°, ttl {10:0.0}s -> {11}",
                shot.Target, shot.TargetAt.x, shot.TargetAt.y, shot.TargetAt.z, shot.From.x, shot.From.y, shot.From.z, shot.Velocity.magnitude,
                Mathf.Asin(Mathf.Clamp(shot.Velocity.normalized.y, -1f, 1f)) * Mathf.Rad2Deg, Vector3.Angle(shot.Velocity, shot.TargetAt - shot.From), shot.Ttl, shot.Struck));
        }
        Line("  ballista target now: " + (placed.Target != null ? placed.Target.m_name : AgNone) + ", last refusal: " + (placed.LastRefusal ?? AgNone));
        Line(string.Format("  ballista bolts that struck a creature: {0} (damage carried {1:0}), hits the target owner saw as a ballista's: {2}, last bolt struck: {3}",
            Ballista.Landed - landed0, Ballista.LandedDamage - landedDamage0, Ballista.LandedRpc - landedRpc0, Ballista.LastStruck));
        // Total boar health must drop by more than 1, and at least one bolt must have landed.
        bad += Check(boarHealth1 < boarHealth0 - 1f && Ballista.Landed > landed0,
            string.Format("its bolts hurt the boars: health {0:0} -> {1:0} (want lower), hits landed {2} (want > 0)", boarHealth0, boarHealth1, Ballista.Landed - landed0));
        // Worked: max health 400, wear 0.01 and 10 shots want 40 spent, accepted between 25 and 55
        // (35% + 1). The check passes outright when the wear tunable is 0 or below.
        var wantWear = placed.MaxHealth * Tunables.Of("ballista.wear-per-shot") * shots;
        bad += Check(Tunables.Of("ballista.wear-per-shot") <= 0f || Mathf.Abs(health0 - placed.Health - wantWear) <= wantWear * 0.35f + 1f,
            string.Format("each shot wears it ({0:0.0} spent, want ~{1:0.0})", health0 - placed.Health, wantWear));
        var lastHit = placed.LastHit;
        // A turret hit type with no attacking character is expected. Kill credit comes through
        // Mark below instead.
        bad += Check(lastHit != null && lastHit.m_hitType == HitData.HitType.Turret && lastHit.GetAttacker() == null,
            "its hit: type " + lastHit?.m_hitType + " (want Turret), attacker character " + (lastHit?.GetAttacker() != null ? lastHit.GetAttacker().m_name : AgNone) + " (want none)");
        // A fresh hit marked with this ballista's id must credit the builder.
        var marked = new HitData { m_hitType = HitData.HitType.Turret };
        Ballista.Mark(marked, placed.Id);
        bad += Check(KillCredit.Of(marked) == p,
            "kill credit: " + (KillCredit.Of(marked) != null ? KillCredit.Of(marked).GetPlayerName() : AgNobody) + " (want " + p.GetPlayerName() + ")");
        Gone(boars);

        // A tamed boar in front is never shot at.
        var tamed = UnityEngine.Object.Instantiate(boarPrefab, at + fw * 8f + Vector3.up * 0.3f, Quaternion.LookRotation(-fw)).GetComponent<Character>();
        tamed.GetComponent<Tameable>()?.Tame();
        Calm(new List<Character> { tamed });
        var tamedShots0 = placed.ShotsFired;
        var targeted = false;
        // Forty samples 0.1 s apart. Targeting at any sample fails the check, as does any new
        // shot.
        for (var waited = 0f; waited < 4f; waited += 0.1f)
        {
            if (placed.Target == tamed) targeted = true;
            yield return W(0.1f);
        }
        bad += Check(tamed.IsTamed() && !targeted && placed.ShotsFired == tamedShots0,
            "a tamed boar in front: tamed " + tamed.IsTamed() + ", targeted " + targeted + ", shots " + (placed.ShotsFired - tamedShots0) + " (want True, False, 0)");
        ZNetScene.instance.Destroy(tamed.gameObject);

        // The hammer's repair brings it back to full, once.
        var rep = 0;
        Action<BallistaPiece, Player> onRepaired = (piece, by) => { if (piece == placed) rep++; };
        Ballista.Repaired += onRepaired;
        var wearTear = placed.GetComponent<WearNTear>();
        // && short-circuits, so Repair is attempted only on a worn frame. The second Repair on a
        // full frame must return false, and the Repaired handler must count exactly 1.
        var firstRepair = placed.Health < placed.MaxHealth && wearTear.Repair();
        yield return W(ArenaFlat);
        var againRepair = wearTear.Repair();
        Ballista.Repaired -= onRepaired;
        bad += Check(firstRepair && !againRepair && rep == 1 && Mathf.Abs(placed.Health - placed.MaxHealth) < 0.5f,
            string.Format("hammer repair: first {0}, on a whole frame {1}, Repaired events {2}, durability {3:0}/{4:0} (want True, False, 1, full)",
                firstRepair, againRepair, rep, placed.Health, placed.MaxHealth));

        // Without active bolts it idles.
        p.GetInventory().RemoveItem(iron.m_shared.m_name, 9999, -1, true);
        yield return W(0.6f);
        bad += Check(Ballista.ActiveBolt(p, null) == null && placed.CurrentState == BallistaPiece.State.NoBolts,
            "active bolts gone: active " + Label(Ballista.ActiveBolt(p, null)) + ", state " + placed.CurrentState + " (want null, NoBolts)");
        var idleShots0 = placed.ShotsFired;
        yield return W(2f);
        bad += Check(placed.ShotsFired == idleShots0,
            "without active bolts it never shoots: " + (placed.ShotsFired - idleShots0) + " shots in 2 s (want 0)");
        // iron is reassigned to the new stack, which IronBolts reads from now on. Equipping it
        // must bring the state back to Ready.
        iron = p.GetInventory().AddItem("BoltIron", 60, 1, 0, 0L, "", false, false);
        p.EquipItem(iron, true);
        yield return W(0.6f);
        bad += Check(Ballista.ActiveBolt(p, null) == iron && placed.CurrentState == BallistaPiece.State.Ready,
            "bolts activated again: " + IronBolts() + " iron bolts active, state " + placed.CurrentState + " (want Ready)");

        // Over the limit.
        Rows(new Mod(Stat.Limit, -Tunables.Of(AgLimKey), false) { Overs = new[] { Subject.Ballista } });
        Ballista.Refresh(true);
        yield return W(1.5f);
        bad += Check(placed.CurrentState == BallistaPiece.State.OverLimit && Ballista.CantPlace(p) != null,
            "limit 0: state " + placed.CurrentState + " (want OverLimit), refusal «" + (Ballista.CantPlace(p) ?? AgNone) + "» (want a refusal)");
        Rows();
        yield return W(0.6f);

        // The builder away.
        var home = p.transform.position;
        // Teleports 10 m beyond the owner range ahead of the ballista. The rigidbody and the
        // transform are both set and velocity is zeroed, then restored the same way.
        var away = at + fw * (Tunables.Of("ballista.owner-range") + 10f);
        away = Ground(away) + Vector3.up * 0.3f;
        p.m_body.position = away;
        p.transform.position = away;
        p.m_body.velocity = Vector3.zero;
        yield return W(0.8f);
        var distance = Vector3.Distance(p.transform.position, placed.transform.position);
        bad += Check(placed.CurrentState == BallistaPiece.State.BuilderAway,
            string.Format("builder away -> idle: {0:0} m away (range {1:0}), state {2} (want BuilderAway)", distance, Tunables.Of("ballista.owner-range"), placed.CurrentState));
        p.m_body.position = home;
        p.transform.position = home;
        p.m_body.velocity = Vector3.zero;
        yield return W(0.6f);

        // A standing ballista keeps its snapshot.
        var kept = placed.Snapshot.Factor[pierce];
        Rows(new Mod(Stat.DamagePct, 1f, false) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } });
        yield return W(0.5f);
        bad += Check(Mathf.Abs(placed.Snapshot.Factor[pierce] - kept) < 0.0001f,
            string.Format("a standing ballista keeps its snapshot: pierce factor {0:0.000} -> {1:0.000} after +100% crossbow damage (want unchanged)", kept, placed.Snapshot.Factor[pierce]));
        Rows();

        // Taken down, the crossbow and the bolts stay.
        placed.GetComponent<WearNTear>().Remove(false);
        yield return W(0.6f);
        var left = Ballista.SourceCrossbow(p);
        var ironLeft = IronBolts();
        bad += Check(left != null && Label(left) == Label(ttkArbalest) && p.GetInventory().ContainsItem(left) && ironLeft > 0 && BallistaPiece.All.All(x => x != placed),
            "taking it down leaves the crossbow and the bolts: crossbow " + Label(left) + " (want " + Label(ttkArbalest) + "), iron bolts " + ironLeft + " (want > 0)");

        // Ailment resistance cuts incoming build-up.
        Rows(new Mod(Stat.AilmentResistPct, 0.4f, false));
        yield return W(0.2f);
        var igniteAll = AilmentOps.Incoming(p, AilmentGauges.Kind.Ignite, 0.5f, 10f);
        var chillAll = AilmentOps.Incoming(p, AilmentGauges.Kind.Chill, 0.5f, 10f);
        Rows(new Mod(Stat.AilmentResistPct, 0.4f, false) { Overs = new[] { Subject.Burning } });
        yield return W(0.2f);
        var igniteBurning = AilmentOps.Incoming(p, AilmentGauges.Kind.Ignite, 0.5f, 10f);
        var chillBurning = AilmentOps.Incoming(p, AilmentGauges.Kind.Chill, 0.5f, 10f);
        Line(string.Format("  ailment build-up 0.50 with 40% resistance: ignite {0:0.00}, chill {1:0.00}; with 40% burning resistance: ignite {2:0.00}, chill {3:0.00}",
            igniteAll, chillAll, igniteBurning, chillBurning));
        bad += Check(Mathf.Abs(igniteAll - 0.3f) < 0.01f && Mathf.Abs(chillAll - 0.3f) < 0.01f && Mathf.Abs(igniteBurning - 0.3f) < 0.01f && Mathf.Abs(chillBurning - 0.5f) < 0.01f,
            "ailment resistance cuts incoming build-up of every ailment (want 0.30, 0.30, 0.30, 0.50)");
        Rows();

        // A boss counts as a rare or unique enemy.
        var bossPrefab = ZNetScene.instance.GetPrefab("Eikthyr");
        if (bossPrefab != null)
        {
            var boss = UnityEngine.Object.Instantiate(bossPrefab, p.transform.position + fw * 25f, Quaternion.identity).GetComponent<Character>();
            yield return W(0.3f);
            var subjects = TargetSubjects.Of(boss, null);
            bad += Check(subjects.Fits(Subject.VsRareOrUnique) && subjects.Fits(Subject.VsBoss),
                "a boss counts for «against rare or unique enemies»: rare-or-unique " + subjects.Fits(Subject.VsRareOrUnique) + ", boss " + subjects.Fits(Subject.VsBoss) + " (want True, True)");
            ZNetScene.instance.Destroy(boss.gameObject);
        }

        // A linked stamina packet lands.
        p.UseStamina(30f);
        var stamina = p.GetStamina();
        Shares.Received(Shares.Kind.Stamina, 10f, 0);
        bad += Check(p.GetStamina() > stamina + 9f, string.Format("a linked stamina packet lands ({0:0} -> {1:0})", stamina, p.GetStamina()));

        // Resets items and rows before the summary, so later runs start from the same state.
        Clear(p);
        Rows();
        Line("  atlasgaps: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
}
