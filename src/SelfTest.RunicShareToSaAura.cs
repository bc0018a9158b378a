/*
 * Runs three in-world self-test coroutines that report to the log through Line, bracketed by
 * ErrStart and ErrStop. RunicShareStep builds a forging anvil and plays two sessions against it by
 * switching the ZDO owner: it checks viewing, waiting, forging and hand-over. RunicVeinsStep waits
 * for the vein world key, then counts the mod's vein ZDOs and vanilla ore per biome over the
 * generated zones. SaAura measures a support gem linked to a buff aura by comparing stat snapshots
 * from an empty board, the aura alone and the aura with the support.
 */
using System.Linq;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
public static partial class SelfTest
{
    private static IEnumerator RunicShareStep(Player p)
    {
        ErrStart();
        int bad = 0;
        // Each failure adds to bad and is logged, and the step keeps running, so one run can
        // report several problems.
        void Check(bool ok, string what) { if (ok) return; bad++; Line("  FAIL " + what); }
        yield return ToArena(p);
        Clear(p);
        // Spawns the anvil 2.2 m in front of the player, turned to face them.
        var anvil = UnityEngine.Object.Instantiate(RunicCraft.Anvil.Prefab, p.transform.position + p.transform.forward * 2.2f, Quaternion.LookRotation(-p.transform.forward));
        yield return W(1f);
        var c = anvil.GetComponent<Container>();
        var zdo = c.m_nview.GetZDO();
        var myStore = c.GetComponent<RunicCraft.Anvil.Store>();
        long mine = ZDOMan.GetSessionID(), other = 7770777L;
        c.Interact(p, false, false);
        yield return W(0.6f);
        // While the local session owns the anvil, the window must open without taking the
        // container's one-user lock.
        Check(RunicCraft.Anvil.Viewing(c) && RunicCraft.Anvil.Open(c) && !c.IsInUse(), "opened without the one-session lock (in use " + c.IsInUse() + ")");
        // Handing the ZDO to another session id makes the local player a viewer, who keeps the
        // window, while Open turns false.
        zdo.SetOwner(other);
        Check(RunicCraft.Anvil.Viewing(c) && !RunicCraft.Anvil.Open(c), "a viewer who does not own the anvil keeps the window");
        // Give it something worth seeing through: an item, the other player's stock and the chosen alloy.
        var inv = new Inventory("x", null, 1, 1);
        // Works on a clone of the prefab's item data. The drop prefab is set so that Target's
        // m_dropPrefab name resolves to "SwordIron".
        var ia = ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>().m_itemData.Clone();
        ia.m_dropPrefab = ObjectDB.instance.GetItemPrefab("SwordIron");
        ia.m_stack = 1;
        inv.AddItem(ia);
        var inv2 = new ZPackage();
        inv.Save(inv2);
        // Writes the serialized inventory, stock and alloy slot straight into the ZDO, as the
        // owning session would, so the viewer must pick them up from sync alone.
        zdo.Set(ZDOVars.s_items, inv2.GetArray());
        zdo.Set("pt.anvil.stock.v1", "PT_AzuriteDust=100;PT_AlloyThunderCopper=3");
        zdo.Set("pt.anvil.slots", "PT_AlloyThunderCopper");
        yield return W(0.25f);
        Check(RunicCraft.Anvil.Target(c)?.m_dropPrefab?.name == "SwordIron", "the viewer sees the other player's item within 0.25 s (owner now " + (zdo.GetOwner() == mine ? "me" : "other") + ")");
        Check(myStore.Count("PT_AlloyThunderCopper") == 3 && RunicCraft.Anvil.Slots(c)[0] == "PT_AlloyThunderCopper", "the viewer sees the stock and the chosen alloy");
        Check(UI.RunicAnvilWindow.Visible, "the anvil window stays shown for the viewer");
        yield return Shot("share-viewer", 0.4f);
        // The viewer's Forge waits its turn.
        zdo.SetOwner(other);
        // Calls the window's private OnForge through reflection, as the button press would.
        AccessTools.Method(typeof(UI.RunicAnvilWindow), "OnForge").Invoke(null, null);
        Check(RunicCraft.Anvil.Waiting(c), "the viewer's Forge waits for the anvil");
        // Once the other one has let go the Forge takes place with the sender's own stock.
        zdo.SetOwner(mine);
        yield return W(0.4f);
        var it = RunicCraft.Anvil.Target(c);
        Check(!RunicCraft.Anvil.Waiting(c) && it != null && Rarity.Of(it) == ItemRarity.Rare && myStore.Count("PT_AzuriteDust") == 65 && myStore.Count("PT_AlloyThunderCopper") == 2, "forged once the anvil came: " + (it != null ? Rarity.Of(it).ToString() : "-") + ", dust " + myStore.Count("PT_AzuriteDust") + ", ember " + myStore.Count("PT_AlloyThunderCopper"));
        // The hand-over: none right after the owner's own action, granted on request after a pause.
        var rpcClaim = AccessTools.Method(typeof(RunicCraft.Anvil.Store), "RPC_Claim");
        // A claim made right after the owner's own forge must be refused. The same claim after a
        // 1.4 s pause must be granted.
        rpcClaim.Invoke(myStore, new object[] { other });
        Check(zdo.GetOwner() == mine, "no hand-over right after the owner's own action");
        yield return W(1.4f);
        rpcClaim.Invoke(myStore, new object[] { other });
        Check(zdo.GetOwner() == other, "hand-over on request after the pause");
        zdo.SetOwner(mine);
        yield return W(0.2f);
        RunicCraft.Anvil.Strike(c, 1);
        yield return W(ArenaBumpsMax);
        InventoryGui.instance.Hide();
        yield return W(ArenaBumpsMax);
        ZNetScene.instance.Destroy(anvil);
        yield return W(0.5f);
        // Removes item drops within 8 m of the player, such as anything the strike left, so later
        // steps start from a clean arena.
        foreach (var di in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            if (Vector3.Distance(di.transform.position, p.transform.position) < 8f) ZNetScene.instance.Destroy(di.gameObject);
        yield return W(0.1f);
        Line("  runicshare: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        // Reports the errors gathered since ErrStart at the top of the step.
        Line("  errors: " + ErrStop());
    }
    private static IEnumerator RunicVeinsStep(Player p)
    {
        ErrStart();
        int bad = 0;
        void Check(bool ok, string what) { if (ok) return; bad++; Line("  FAIL " + what); }

        float w = 0;
        // Polls once per real-time second, up to 90 tries, until the vein layer has marked the
        // world.
        while (w < 90f && !WorldKeys.Has("pov_runic_veins_v1")) { yield return new WaitForSecondsRealtime(1f); w++; }
        Check(WorldKeys.Has("pov_runic_veins_v1"), "world key of the vein layer set");
        int n = 0;
        foreach (var def in RunicCraft.Veins.All)
        {
            var got = new List<ZDO>();
            // The iterative lookup returns false until it has walked all ZDOs; gi carries its
            // position between calls and got accumulates matches.
            int gi = 0; while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(def.Id, got, ref gi)) { }
            n += got.Count;
            // With no matches the nearest position falls back to Vector3.zero, so the printed
            // distance is then the player's distance from the world origin.
            var near = got.Count > 0 ? got.OrderBy(z => Vector3.Distance(z.GetPosition(), p.transform.position)).First().GetPosition() : Vector3.zero;
            string biomes = string.Join(",", got.GroupBy(z => WorldGenerator.instance.GetBiome(z.GetPosition())).Select(g => g.Key + " " + g.Count()));
            Line("  " + def.Id + ": " + got.Count + " (" + biomes + "), nearest " + (near - p.transform.position).magnitude.ToString("0") + " m");
        }
        Check(n > 100, "veins in the world: " + n);

        // The density: vanilla ore against veins, per open biome.
        var genSet = HarmonyLib.Traverse.Create(ZoneSystem.instance).Field("m_generatedZones").GetValue<HashSet<Vector2s>>();
        var biomeZones = new Dictionary<Heightmap.Biome, int>();
        var cnt = new Dictionary<Heightmap.Biome, int>();
        var depCnt = new Dictionary<Heightmap.Biome, int>();
        var wg = WorldGenerator.instance;
        if (genSet != null) foreach (var zone in genSet)
        {
            var zp = ZoneSystem.GetZonePos(zone);
            // Each zone is assigned the biome at its centre, so a zone that spans two biomes
            // counts toward one of them.
            var b = wg.GetBiome(zp.x, zp.z, LumClipMax, false);
            biomeZones.TryGetValue(b, out int bn); biomeZones[b] = bn + 1;
        }
        var mineHashes = new HashSet<int>();
        foreach (var s in new[] { "rock4_copper", "MineRock_Tin", "mudpile", "mudpile2", "silvervein", "MineRock_Obsidian", "MineRock_Meteorite", "giant_brain" })
            mineHashes.Add(StringExtensionMethods.GetStableHashCode(s));
        var veinHashes = new HashSet<int>();
        foreach (var def in RunicCraft.Veins.All) veinHashes.Add(StringExtensionMethods.GetStableHashCode(def.Id));
        var cntBy = new Dictionary<string, int>();
        foreach (var z in ZDOMan.instance.m_objectsByID.Values)
        {
            if (z == null) continue;
            int pre = z.GetPrefab();
            bool vein = mineHashes.Contains(pre), dep = veinHashes.Contains(pre);
            if (!vein && !dep) continue;
            var pos = z.GetPosition();
            // Only objects inside generated zones count, so the numerators match the area used in
            // the densities below.
            if (genSet == null || !genSet.Contains(ZoneSystem.GetZone(pos))) continue;
            var b = wg.GetBiome(pos.x, pos.z, LumClipMax, false);
            var dict = vein ? cnt : depCnt;
            dict.TryGetValue(b, out int cn); dict[b] = cn + 1;
            if (vein)
            {
                string by = b + " " + (ZNetScene.instance.GetPrefab(pre)?.name ?? "?");
                cntBy.TryGetValue(by, out int bn); cntBy[by] = bn + 1;
            }
        }
        foreach (var kv in cntBy.OrderBy(k => k.Key)) Line("  open vanilla " + kv.Key + ": " + kv.Value);
        foreach (var kv in biomeZones.OrderByDescending(k => k.Value))
        {
            // A zone is 64 m square. For example, 250 zones × 4096 m² = 1,024,000 m², which is
            // 1.024 km².
            float km2 = kv.Value * 64f * 64f / 1_000_000f;
            cnt.TryGetValue(kv.Key, out int vr); depCnt.TryGetValue(kv.Key, out int vn);
            // A biome with zones but no ore of a kind keeps the default 0 from TryGetValue and
            // prints 0.0/km².
            Line("  open " + kv.Key + ": " + kv.Value + " zones (" + km2.ToString("F1") + " km²), vanilla ore " + (vr / km2).ToString("F1") + "/km², own veins " + (vn / km2).ToString("F1") + "/km²");
        }

        // A dry run of the layout on the live zones: what this seed would lay.
        Line("  dry layout of this seed: " + RunicCraft.Veins.Lay(wg, ZoneSystem.instance, true));

        yield return W(0.1f);
        Line("  runicveins: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
    private static IEnumerator SaAura(Player p, Gems.GemDef s, List<string> table,
        Func<List<Mod>, IEnumerator> fresh, SaPlaceFn place, Func<string, Gems.Node> nodeAt, Action<int> count)
    {
        // Chooses a support gem that has an Aura keyword mod, preferring "rune-aura", otherwise
        // the ordinal-first id. When none exists the check is skipped.
        var pick = Gems.GemCatalog.All.Where(a => a.Role == Gems.Role.Aura && (a.Tags & Gems.Tag.BuffAura) != 0)
            .OrderBy(a => a.Id == "rune-aura" ? 0 : 1).ThenBy(a => a.Id, StringComparer.Ordinal).FirstOrDefault();
        // The count callback receives 0 for PASS, 1 for FAIL and 2 for SKIP or WARN.
        if (pick == null) { table.Add("| " + s.Id + " | - | - | SKIP | links no buff aura |"); count(2); yield break; }
        var on = new List<(Stat, float)>[] { new List<(Stat, float)>(), new List<(Stat, float)>() };
        var sums = new float[2][];
        var souls = s.RowsAt(1, true).ToList();
        var eon = new float[] { 0, 0 };
        var tips = new string[] { null, null };
        // Distinct drops enum names that alias the same value. reads, none2 and each on[i] share
        // this order, so index i refers to the same stat in all of them.
        var reads = ((Stat[])Enum.GetValues(typeof(Stat))).Distinct().ToArray();
        yield return fresh(new List<Mod>());
        yield return W(ArenaBumpsMax);
        // The baseline is taken with an empty board, before either pass places anything.
        var none = Progress.Current?.Stats;
        var none2 = reads.Select(st => (st, none.Get(st))).ToList();
        // Pass 0 places only the aura gem. Pass 1 also places s linked to it, so the gap between
        // the passes is the support's effect.
        for (int i = 0; i < 2; i++)
        {
            yield return fresh(new List<Mod>());
            // Waits for about two and a half aura pulses plus 0.8 s; a pulse of 2 s gives 5.8 s.
            yield return W(Tunables.Of("gem.board.aura-pulse") * 2.5f + 0.8f);
            var lit = place(pick, null, out string whyNot1);
            // A refused placement records the board's reason and skips the pass. Any recorded
            // reason later turns the row into FAIL.
            if (lit == null) { tips[i] = whyNot1; continue; }
            if (i == 1 && place(s, lit, out string whyNot2) == null) { tips[i] = whyNot2; continue; }
            Gems.GemPlayer.Toggle(lit);
            Gems.GemPlayer.Invalidate();
            // After the toggle, the cached player state is invalidated and both runtimes are told
            // the scheme changed, so the 2.5 s wait measures the new layout.
            Gems.GemRuntime.SchemeChanged();
            Gems.GemAuras.SchemeChanged();
            yield return W(2.5f);
            var st2 = Progress.Current?.Stats;
            eon[i] = Gems.GemPlayer.ReservedNow;
            if (st2 != null) foreach (var st in reads) on[i].Add((st, st2.Get(st)));
            // sums follows the order of souls. It stays null when no stats exist, and the row
            // comparison below then adds nothing.
            if (st2 != null) sums[i] = souls.Select(so => st2.Get(so.Key)).ToArray();
        }
        string head = s.Id + " | " + pick.Id + " | -", chk = head;
        if (tips[0] != null || tips[1] != null)
        {
            table.Add("| " + chk + " | FAIL | the board refused: " + (tips[0] ?? tips[1]) + " |");
            count(1);
            yield break;
        }
        var note = new List<string>();
        bool bad = false;
        if (s.Id == "aura-self")
        {
            // The proof is the bearer's rows themselves, compared with the baseline.
            var grew = new List<string>();
            for (int i = 0; i < reads.Length; i++)
            {
                // a1 is the aura's gain over baseline without the support and a2 the gain with it.
                // For a1 = 10 and a2 = 12 the ratio is 1.2, which passes the 1.05 floor.
                float a1 = on[0][i].Item2 - none2[i].Item2, a2 = on[1][i].Item2 - none2[i].Item2;
                if (Mathf.Abs(a1) < 0.0001f) continue;
                float rt = a2 / a1;
                grew.Add(reads[i] + " ×" + SaN(rt));
                if (rt < 1.05f) bad = true;
            }
            if (grew.Count == 0) { note.Add("the aura gives its bearer no row to compare"); table.Add("| " + chk + " | WARN | " + string.Join("; ", note) + " |"); count(2); yield break; }
            note.Add("the aura's rows on its bearer: " + string.Join(AgComma, grew));
        }
        else
        {
        for (int i = 0; i < souls.Count; i++)
        {
            var so = souls[i];
            if (sums[0] != null && sums[1] != null)
            {
                float a = sums[0][i], b = sums[1][i], d = b - a;
                note.Add(so.Key + (so.Overs != null && so.Overs.Length > 0 ? "[" + string.Join("+", so.Overs) + "]" : "")
                    + ": " + SaN(a) + " -> " + SaN(b) + " (the row " + SaN(so.Value) + (so.From != AffixSource.None ? " per " + so.From : "") + ")");
                // A flat row must move the stat by at least half its value. A row of 20 that
                // changes the stat by only 8 (under 10) fails.
                if (so.From == AffixSource.None && Mathf.Abs(d) < Mathf.Abs(so.Value) * 0.5f) bad = true;
                // A row scaled per subject only has to change the stat at all.
                if (so.From != AffixSource.None && Mathf.Abs(d) < 0.0001f) bad = true;
            }
        }
        }
        // A zero reserve on the first pass gives a multiplier of 0 rather than a division by zero.
        float mult = eon[0] > 0 ? eon[1] / eon[0] : 0;
        note.Add("reserved eitr " + SaN(eon[0]) + " -> " + SaN(eon[1]) + " ×" + SaN(mult));
        table.Add("| " + chk + " | " + (bad ? "FAIL" : "PASS") + " | " + string.Join("; ", note) + " |");
        // acBad is a shared failure tally outside this method, and only failing rows are echoed to
        // the log.
        if (bad) { acBad++; Line("  FAIL " + chk + ": " + string.Join("; ", note)); }
        count(bad ? 1 : 0);
    }
}
}
