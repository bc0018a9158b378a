/*
 * Runs a two-client self-test of the great mirror trial from client A, sending commands to peer B
 * and checking B's text replies against A's own view. GreatNetRecord finds the nearest mirror,
 * GreatNetState packs its flags into space-separated key=value fields, and GreatNetInt reads one
 * field back, so both sides report in the same format. GreatNetStep runs the trial in a fixed
 * order: wait for B, spawn the mirror and make it great, cross both players, strike the anvil,
 * check waves and creatures, have B die, clear the trial, then check the Legendary. Its finally
 * block leaves the room and destroys the mirror at whatever step the run stopped. HmDeepMap and
 * HmAskEnter build an eight-row hall map and ask a run to enter it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    #region GREAT MIRROR NETWORK
    /// <summary>
    /// Returns the mirror nearest p on the ground plane, but only one strictly closer than 80;
    /// otherwise null. With mirrors at 30 and 50, the one at 30 wins. A mirror at exactly 80 is
    /// never picked.
    /// </summary>
    static PassiveTree.Encounters.Mirror.MirrorEncounter GreatNetRecord(Player p)
    {
        PassiveTree.Encounters.Mirror.MirrorEncounter best = null;
        float bd = 80f;
        foreach (PassiveTree.Encounters.Mirror.MirrorEncounter m in PassiveTree.Encounters.Mirror.MirrorEncounter.All)
        {
            // Skips entries whose Unity object has already been destroyed.
            if (!m) continue;
            float d = Utils.DistanceXZ(m.transform.position, p.transform.position);
            if (d < bd) { bd = d; best = m; }
        }
        return best;
    }
    // the mirror's trial state, as A and B each see it, in one line for the compare.
    static string GreatNetState(Player p)
    {
        // Flags become 1 or 0, so every field parses as an int in GreatNetInt.
        int B(bool v) => v ? 1 : 0;
        PassiveTree.Encounters.Mirror.MirrorEncounter r = p != null ? GreatNetRecord(p) : null;
        if (r == null) return "no mirror";
        PassiveTree.Encounters.Mirror.GreatPortal gate = UnityEngine.Object.FindObjectOfType<PassiveTree.Encounters.Mirror.GreatPortal>();
        bool lying = false;
        // The legendary flag is set when any Legendary drop lies within 6 of the forge position.
        foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            if (d && Rarity.Of(d.m_itemData) == ItemRarity.Legendary && Utils.DistanceXZ(d.transform.position, r.ForgePosition) < 6f) lying = true;
        // Fields are split by single spaces, and no value holds a space, so Split(' ') recovers
        // them. The "no mirror" reply has no fields, so every key read from it gives -1.
        return $"great={B(r.Great)} ready={B(r.VariantReady)} gate={B(gate != null && gate.Stood && gate.Round)} room={B(PassiveTree.Encounters.Mirror.MirrorRoom.Active != null)} "
            + $"anvil={B(UnityEngine.Object.FindObjectOfType<PassiveTree.Encounters.Mirror.GreatAnvil>() != null)} running={B(r.Running)} closed={B(r.Closed)} cleared={B(r.Cleared)} "
            + $"inside={r.InsideCount} attackers={r.AttackersNow} barred={B(r.Barred(p))} legendary={B(lying)} level={r.Level}";
    }

    /// <summary>
    /// Matches on key plus "=", so a key only matches a whole field name. It returns -1 when the
    /// key is missing or not an integer, so a 0 or 1 check on it fails rather than passes. For
    /// "inside=2 attackers=5", key "attackers" gives 5.
    /// </summary>
    static int GreatNetInt(string state, string key)
    {
        foreach (string f in state.Split(' '))
            if (f.StartsWith(key + "=") && int.TryParse(f.Substring(key.Length + 1), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int v)) return v;
        return -1;
    }

    /// <summary>
    /// Coroutine that takes p through the nearest mirror's own glass and then waits 3 s. It ends at
    /// once when there is no mirror, glass or passage.
    /// </summary>
    static IEnumerator GreatNetCross(Player p)
    {
        PassiveTree.Encounters.Mirror.MirrorEncounter r = GreatNetRecord(p);
        PassiveTree.Encounters.Mirror.MirrorGlass g = r != null ? r.OwnGlass : null;
        PassiveTree.Encounters.Mirror.MirrorPassage mp = g != null ? g.GetComponent<PassiveTree.Encounters.Mirror.MirrorPassage>() : null;
        if (mp == null) yield break;
        if (PassiveTree.Encounters.Mirror.MirrorRoom.Active == null)
        {
            // only a player at the glass is pulled over.
            Move(p, r.transform.position + r.transform.forward * 2f + r.transform.right * 0.9f);
            Physics.SyncTransforms();
            yield return W(0.5f);
        }
        mp.Cross(p);
        yield return W(3f);
    }

    static IEnumerator GreatNetStep(Player p)
    {
        // acBad is reset so the summary at the end counts only this run's failed checks.
        ErrStart();
        acBad = 0;
        HmNetRegister();
        // The peer is cleared so the wait below ends only on a fresh answer from B.
        hmNetPeer = 0;
        Clear(p);
        p.SetGodMode(true);
        yield return ToArena(p);

        PassiveTree.Encounters.Mirror.MirrorEncounter rec = null;
        ZNetScene scene = ZNetScene.instance;
        // The fixed seed makes the ring recipe the same on every run.
        System.Random rng = new System.Random(1205);
        string sB = "";
        try
        {
            // ---------- B ANSWERS ----------
            for (float w = 0f; w < 180f && (hmNetPeer == 0 || Time.time - hmNetHeard > 5f); w += 0.5f) yield return W(0.5f);
            Ac(hmNetPeer != 0, $"client B answers: {hmNetName} player {hmNetPid}");
            if (hmNetPeer == 0) goto end;

            // ---------- A makes a GREAT mirror at a place both can stand ----------
            p = Player.m_localPlayer;
            // Removes every mirror within 120, so the 80 lookup on both clients can find only the
            // new one. It walks a copy of All because entries may vanish while they are destroyed.
            // Ownership is claimed so that this client may destroy each one.
            foreach (PassiveTree.Encounters.Mirror.MirrorEncounter m in PassiveTree.Encounters.Mirror.MirrorEncounter.All.ToArray())
                if (m && Utils.DistanceXZ(m.transform.position, p.transform.position) <= 120f)
                {
                    ZNetView v = m.GetComponent<ZNetView>();
                    if (v != null && v.IsValid()) { v.ClaimOwnership(); scene.Destroy(m.gameObject); }
                }
            yield return W(1f);
            Vector3 fwd = Fw(p);
            // The mirror stands 8 m ahead on the ground and faces back toward A.
            Vector3 at = p.transform.position + fwd * 8f;
            if (ZoneSystem.instance.GetGroundHeight(at, out float gh)) at.y = gh;
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            rec = PassiveTree.Encounters.Mirror.MirrorEncounter.SpawnAt(at, Quaternion.LookRotation(-fwd).eulerAngles.y);
            Ac(rec != null, "a Looking-Glass stands");
            if (rec == null) goto end;
            // A facing +z from the origin puts the mirror at z 8, and side is (1,0,0). That gives
            // B's spot at (2.5, A's height + 0.3, 3), in front of the glass beside A.
            Vector3 field = at - fwd * 5f + side * 2.5f; field.y = p.transform.position.y + 0.3f;
            // Invariant culture keeps '.' as the decimal point whatever B's locale is.
            yield return HmNetCmd(string.Format(System.Globalization.CultureInfo.InvariantCulture, "goto {0:0.00} {1:0.00} {2:0.00}", field.x, field.y, field.z), s => sB = s, 90f);
            yield return W(1f);
            rec.MakeGreat();
            PassiveTree.Encounters.Mirror.GreatPortal gate = null;
            // The gate is kept once found, and the wait lasts up to 16 s for it to stand with the
            // round glass.
            yield return Until(() => { gate = gate != null ? gate : UnityEngine.Object.FindObjectOfType<PassiveTree.Encounters.Mirror.GreatPortal>(); return gate != null && gate.Stood && gate.Round; }, 16f);
            Ac(gate != null && gate.Stood && gate.Round && rec.Great, "A: the mirror is Great, its gate stands with the round glass");
            yield return W(1.5f);
            yield return HmNetCmd("gstate", s => sB = s, 90f);
            Ac(GreatNetInt(sB, "great") == 1 && GreatNetInt(sB, "gate") == 1 && GreatNetInt(sB, "ready") == 1, "B: sees the same mirror Great, the gate standing with the round glass");

            // ---------- THROUGH: BOTH stand in it, and the host counts both ----------
            PassiveTree.Encounters.Mirror.MirrorPassage pass = rec.OwnGlass != null ? rec.OwnGlass.GetComponent<PassiveTree.Encounters.Mirror.MirrorPassage>() : null;
            if (pass != null)
            {
                // Puts A 2 m in front of the mirror on the glass side. SyncTransforms lets physics
                // see the move before the crossing.
                Move(p, at - fwd * 2f);
                Physics.SyncTransforms();
                yield return W(0.5f);
                pass.Cross(p);
            }
            yield return Until(() => PassiveTree.Encounters.Mirror.MirrorRoom.Active != null, 8f);
            Ac(PassiveTree.Encounters.Mirror.MirrorRoom.Active != null, "A: stepped through to the far side");
            if (PassiveTree.Encounters.Mirror.MirrorRoom.Active == null) goto end;
            yield return HmNetCmd("gcross", s => sB = s, 90f);
            Ac(GreatNetInt(sB, "room") == 1 && GreatNetInt(sB, "anvil") == 1, "B: stepped through too, the anvil stands on B's far side");
            // The host must count both players inside, not just the two clients' own views.
            yield return Until(() => rec.InsideCount == 2, 6f);
            Ac(rec.InsideCount == 2, $"the mirror counts both inside ({rec.InsideCount})");

            // ---------- THE ANVIL ACCEPTS A PAIR OF RINGS, and opens the way ----------
            string reason;
            PassiveTree.Encounters.Mirror.ReflectionRecipe recipe = PassiveTree.Encounters.Mirror.ReflectionRecipe.DevRings(p, 60, rng, out reason);
            Ac(recipe != null, "the pair of rings is made" + (recipe == null ? ": " + reason : ""));
            if (recipe == null) goto end;
            yield return W(1.5f);
            PassiveTree.Encounters.Mirror.GreatAnvil anvil = UnityEngine.Object.FindObjectOfType<PassiveTree.Encounters.Mirror.GreatAnvil>();
            // Stands A 2.2 m from the forge, along the line from the forge to A.
            Move(p, rec.ForgePosition + (p.transform.position - rec.ForgePosition).normalized * 2.2f);
            Physics.SyncTransforms();
            yield return W(0.3f);
            Ac(anvil != null && anvil.Interact(p, false, false), "A: the anvil opens");
            yield return Until(() => InventoryGui.IsVisible() && InventoryGui.instance.m_currentContainer == rec.ForgeChest, 6f);
            // The recipe is two bases, so the donor goes into a cell as well.
            Inventory cells = rec.ForgeChest.GetInventory();
            // The chest is emptied first, so Read sees only the base and the donor.
            cells.RemoveAll();
            cells.AddItem(recipe.Base);
            cells.AddItem(recipe.Donor);
            yield return W(0.6f);
            if (anvil != null) anvil.ShowOffering();
            yield return W(0.8f);
            PassiveTree.Encounters.Mirror.ReflectionRecipe read = PassiveTree.Encounters.Mirror.ReflectionRecipe.Read(cells);
            // Asks for at most two choices, fewer if fewer are offered. FindIndex gives -1 when no
            // comfort choice exists, and Max turns that into 0, the first choice.
            int want = Mathf.Min(2, read.Choices.Count);
            int comfort = Mathf.Max(0, read.Choices.FindIndex(c => c.Gear != null && c.Gear.Def == "unique.comfort"));
            // The biome and want feed PackFor below to give the expected wave size.
            Heightmap.Biome land = Heightmap.FindBiome(rec.transform.position);
            bool struck = anvil != null && anvil.TestStrike(comfort, want);
            Ac(struck && rec.Running, $"A: the anvil is struck, the trial runs");
            if (!struck) goto end;

            // The player moves off the anvil before the waves are read.
            Move(p, rec.ForgePosition + (p.transform.position - rec.ForgePosition).normalized * 6f);
            Physics.SyncTransforms();
            yield return W(1.5f);
            Ac(rec.Closed, "A: the way out is sealed");
            // The party size sizes the wave.
            Ac(rec.PackNow == PassiveTree.Encounters.Mirror.MirrorEncounter.PackFor(land, want, 2)
                && rec.PackNow > PassiveTree.Encounters.Mirror.MirrorEncounter.PackFor(land, want, 1),
                $"the waves are sized for two ({rec.PackNow} in a wave; one player would get {PassiveTree.Encounters.Mirror.MirrorEncounter.PackFor(land, want, 1)})");
            yield return HmNetCmd("gstate", s => sB = s, 90f);
            Ac(GreatNetInt(sB, "running") == 1 && GreatNetInt(sB, "closed") == 1 && GreatNetInt(sB, "level") == rec.Level,
                $"B: sees the trial running and the way out sealed, the same level ({rec.Level})");
            yield return HmNetCmd("gcross", s => sB = s, 90f);
            Ac(GreatNetInt(sB, "room") == 1, "B: the sealed glass lets nobody out");

            // ---------- BOTH SEE THE TRIAL'S CREATURES ----------
            // A reads her own view of the same trial, and B is asked the same thing right after.
            int mostA = 0, mostB = 0;
            // Takes up to 8 samples 1.5 s apart and stops once both sides have seen creatures.
            // Maxima are kept because the counts change between samples.
            for (int i = 0; i < 8 && (mostA == 0 || mostB == 0); i++)
            {
                yield return W(1.5f);
                mostA = Mathf.Max(mostA, rec.AttackersNow);
                yield return HmNetCmd("gstate", s => sB = s, 90f);
                mostB = Mathf.Max(mostB, GreatNetInt(sB, "attackers"));
            }
            Ac(mostA > 0 && mostB > 0, $"both see the trial's creatures (A {mostA}, B {mostB})");

            // ---------- B FALLS: CAST OUT ALIVE, BARRED ----------
            yield return HmNetCmd("die", s => sB = s, 120f);
            yield return W(1f);
            yield return HmNetCmd("gstate", s => sB = s, 90f);
            // A fallen B must be outside the room and barred from it.
            Ac(GreatNetInt(sB, "room") == 0 && GreatNetInt(sB, "barred") == 1, "B: fallen inside - cast out alive and barred");
            yield return Until(() => rec.InsideCount == 1, 6f);
            Ac(rec.InsideCount == 1 && rec.Running && rec.Closed, $"A: one left inside ({rec.InsideCount}), the trial goes on");
            // Then waits up to 30 s for Cleared.
            rec.TestShorten(6f);
            yield return Until(() => rec.Cleared, 30f);
            Ac(rec.Cleared, "A: held out, the trial is over");
            yield return W(3.5f);
            // The Legendary carries the comfort affix on its reflected side.
            ItemDrop lyingA = null;
            // When several Legendaries lie near the forge, the last one found is used.
            foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                if (d && Rarity.Of(d.m_itemData) == ItemRarity.Legendary && Utils.DistanceXZ(d.transform.position, rec.ForgePosition) < 6f) lyingA = d;
            // Picked up already? then it is in A's pack, and that is where the read goes.
            ItemDrop.ItemData forged = lyingA != null ? lyingA.m_itemData
                : p.GetInventory().GetAllItems().FirstOrDefault(i => Rarity.Of(i) == ItemRarity.Legendary);
            PassiveTree.Loot.GearEnvelope.Affix comfortA = forged != null && PassiveTree.Loot.GearEnvelope.Of(forged) is { } fe
                ? fe.Affixes.FirstOrDefault(a => a.Place == PassiveTree.Loot.LootCatalog.Place.Reflected && a.Def == "unique.comfort") : null;
            Ac(forged != null && Rarity.Of(forged) == ItemRarity.Legendary && comfortA != null,
                $"A: the Legendary ring is given with its comfort ({(lyingA != null ? "lying" : "picked up")}, {(forged != null ? PassiveTree.Encounters.Mirror.ReflectionRecipe.Reflected(forged) : 0)} reflected)");
            yield return HmNetCmd("gstate", s => sB = s, 90f);
            // The legendary flag is only checked while the item is still lying. Once A picks it
            // up, B has no drop to see.
            Ac(GreatNetInt(sB, "cleared") == 1 && GreatNetInt(sB, "closed") == 0 && (lyingA == null || GreatNetInt(sB, "legendary") == 1),
                $"B: sees the trial over, the way open and the item lying where the anvil stood");
            yield return HmNetCmd("gcross", s => sB = s, 90f);
            Ac(GreatNetInt(sB, "room") == 0, "B: the mirror does not take the fallen again");

            // consume A's forged Legendary wherever it landed.
            if (lyingA != null)
            {
                ZNetView fv = lyingA.GetComponent<ZNetView>();
                if (fv != null && fv.IsValid()) { fv.ClaimOwnership(); scene.Destroy(lyingA.gameObject); }
            }
            else if (forged != null) p.GetInventory().RemoveItem(forged);
            Line("  leaving: " + PassiveTree.Encounters.Mirror.MirrorRoom.Leave());
            yield return W(1f);
        }
        finally
        {
            // Runs however the try ends, including every early exit. It leaves the room,
            // destroys the mirror after claiming it, and clears p.
            if (PassiveTree.Encounters.Mirror.MirrorRoom.Active != null) PassiveTree.Encounters.Mirror.MirrorRoom.Leave();
            if (rec != null)
            {
                ZNetView v = rec.GetComponent<ZNetView>();
                if (v != null && v.IsValid()) { v.ClaimOwnership(); scene.Destroy(rec.gameObject); }
            }
            Clear(p);
        }
        // Tells B the test is over, and only when B answered at the start.
        end:
        if (hmNetPeer != 0) yield return HmNetCmd("done", _ => { }, 10f);
        Line("  netgreat: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }

    static PassiveTree.Encounters.HallMaps.HallMap HmDeepMap()
    {
        // Starts from a demo forest map and makes it eight rows tall. It fills Mask with every
        // cell, using bit R*W+C; with W 5, row 7 column 4 is bit 39. It puts Armory rooms in the
        // boss column at rows 5 and 6 and the boss room in row 7. The boss key comes from the top
        // room's definition, or is empty when that room has none.
        PassiveTree.Encounters.HallMaps.HallMap m = PassiveTree.Encounters.HallMaps.HallMapDemo.Make(PassiveTree.Encounters.Halls.Theme.Forest, 200, 0);
        m.H = 8;
        m.Mask = 0ul;
        for (int R = 0; R < m.H; R++)
            for (int C = 0; C < m.W; C++)
                m.Mask |= 1UL << (R * m.W + C);
        foreach (int R in new[] { 5, 6 })
            m.Cells.Add(new PassiveTree.Encounters.HallMaps.MapCell { C = m.BossC, R = R, Room = "PT_HallRoom_Armory_Forest" });
        m.Cells.Add(new PassiveTree.Encounters.HallMaps.MapCell { C = m.BossC, R = m.H - 1, Room = "PT_HallRoom_BossRoom_Forest" });
        m.Boss = PassiveTree.Encounters.HallMaps.HallMapDefs.Get(m.TopRoom)?.BossKey ?? "";
        return m;
    }

    /// <summary>
    /// Asks the run to Enter at 0, 0 and waits up to 6 s for the reply. got receives "yes" or "no"
    /// plus the reason, or "no answer" on timeout.
    /// </summary>
    static IEnumerator HmAskEnter(PassiveTree.Encounters.HallMaps.HallMapRun run, Action<string> got)
    {
        string said = null;
        run.Ask(PassiveTree.Encounters.HallMaps.HallMapRun.Act.Enter, 0, 0, (ok, why) => said = (ok ? "yes " : "no ") + why);
        yield return Until(() => said != null, 6f);
        got(said ?? "no answer");
    }
    #endregion
}
