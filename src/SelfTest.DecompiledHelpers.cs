using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Gems;
using PassiveTree.Loot;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PassiveTree;

public static partial class SelfTest
{
        // Closure state of the local checks below, as the decompiler split them out.
        private struct ake { public int bad; }
        private struct akq { public int bad; }
        private struct akv { public int bad; }
        private struct akz { public int bad; }
        private struct ald { public int bad; }
        private struct alk { public int bad; }
        private struct als { public int bad; }
        private struct alu { public int bad; }
        private struct alv { public int bad; }
        private struct anr { public int bad; }
        private struct aji { public Player p; public Vector3 fwd; public List<GameObject> made; public Character sunderer; }
        private struct akf { public int bad; public Player p; }
        private struct akp { public int bad; public StatSet s; public int axe, pick, seen; }
        private struct akr { public Player p; public Container c; public Rings.Kind kind; public System.Random rng; }
        private struct akt { public Traverse rested; }
        private struct akw { public WeaponProfile profile; public System.Reflection.MethodInfo derive; }
        private struct akx { public int bad; public Player p; }
        private struct alw { public Player p; }
        private struct amg { public int bad; public ZoneSystem zs; public ZNetScene scene; public Vector3 fw; }
        private struct amm { public Player p; public List<GameObject> made; public string runeName; }
        private struct amr { public int bad; public Player p; public Vector3 fwd, right; public int n; public List<GameObject> made; }
        private struct ams { public int bad; public TeleportWorld tw; public ZDO gz; }
        private struct ann { public int bad; public Player p; public InventoryGui gui; public System.Reflection.MethodInfo rightClick; }
        private struct ant { public int bad; public Player p; public WeaponProfile staff; public int impact; }
    /// <summary>A Greydwarf spawned at <paramref name="pos"/> with its AI switched off.</summary>
    static Character frg(Vector3 pos, ref aji ctx)
    {
        var rat = RcSpawn("Greydwarf", pos, ctx.fwd);
        // Spawning can fail, so the caller gets null and nothing is recorded.
        if (rat == null) { return null; }
        // Record the spawn so cleanup can remove it later.
        ctx.made.Add(rat.gameObject);
        // Stop the AI wandering off - the test measures damage, not pathing.
        var ai = rat.GetBaseAI();
        if (ai != null) { ai.enabled = false; }
        return rat;
    }
    /// <summary>Removes a target a check spawned for this check alone, so the next check starts against exactly one creature, not the pile.</summary>
    internal static void frh(Character c)
    {
        if (c == null) { return; }
        var nv = c.m_nview;
        if (nv != null && nv.IsValid())
        {
            // Claim ownership before destroying, because the network destroy acts through the
            // owner; a copy owned by another peer would otherwise stay in the world.
            nv.ClaimOwnership();
            ZNetScene.instance.Destroy(c.gameObject);
        }
    }
    /// <summary>A one-point blunt hit on the player from the sunderer, delivered through Character.Damage.</summary>
    static void fri(ref aji ctx)
    {
        var hit = new HitData();
        hit.m_point = ctx.p.GetCenterPoint();
        hit.m_dir = ctx.fwd;
        hit.m_hitType = HitData.HitType.EnemyHit;
        hit.m_damage.m_blunt = 1f;
        hit.SetAttacker(ctx.sunderer);
        ctx.p.Damage(hit);
    }
    /// <summary>The point lifted to one unit above the creature ground beneath it.</summary>
    internal static Vector3 frj(Vector3 at)
    {
        // One unit above the ground keeps a spawn from starting inside the terrain.
        at.y = CreatureGround(at) + 1f;
        return at;
    }
    /// <summary>Sets a spawn's stored health to the given share of its maximum.</summary>
    internal static void frk(Character c, float share)
    {
        // Writing to the ZDO changes the networked health that the creature reads, not only a
        // local field.
        c.m_nview.GetZDO().Set(ZDOVars.s_health, c.GetMaxHealth() * share);
    }
    /// <summary>The first tombstone in the world that is not in <paramref name="olds"/>.</summary>
    internal static TombStone frl(List<TombStone> olds)
    {
        foreach (TombStone t in Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
        {
            // The list is taken before the event, so the first stone missing from it is the newly
            // made one.
            if (!olds.Contains(t)) { return t; }
        }
        return null;
    }
    internal static TombStone frm(List<TombStone> olds)
    {
        foreach (TombStone t in Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
        {
            // The list is taken before the event, so the first stone missing from it is the newly
            // made one.
            if (!olds.Contains(t)) { return t; }
        }
        return null;
    }
    /// <summary>A copy of a piece of gear with its own shared data, renamed, optionally carrying an equip effect that adds carry weight.</summary>
    internal static ItemDrop.ItemData frn(ItemDrop.ItemData from, string name, float carry)
    {
        var it = from.Clone();
        it.m_dropPrefab = null;
        // Clone leaves m_shared pointing at the source's shared data, so this copies that too;
        // otherwise the rename and equip effect below would change every item that uses the same
        // shared data.
        it.m_shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone", null, null).Invoke(from.m_shared, null);
        it.m_shared.m_name = name;
        it.m_shared.m_equipStatusEffect = null;
        if (carry > 0f)
        {
            var se = ScriptableObject.CreateInstance<SE_Stats>();
            se.m_addMaxCarryWeight = carry;
            it.m_shared.m_equipStatusEffect = se;
        }
        return it;
    }
    static void fro(bool ok, string text, ref ake ctx)
    {
        // Each failed check adds to the run's failure count, and the line is still logged either
        // way.
        if (!ok) { ctx.bad++; }
        Line("  " + text + (ok ? "" : "  ! FAIL"));
    }
    static void frp(bool ok, string text, ref akf ctx)
    {
        if (!ok) { ctx.bad++; }
        Line("  " + text + (ok ? "" : " ! FAIL"));
    }
    /// <summary>A blockable blunt hit from <paramref name="foe"/> aimed at the player's centre.</summary>
    static HitData frq(Character foe, [Optional, DefaultParameterValue(10f)] float damage, ref akf ctx)
    {
        var h = new HitData();
        h.m_hitType = HitData.HitType.EnemyHit;
        h.m_point = ctx.p.GetCenterPoint();
        h.m_dir = -ctx.p.transform.forward;
        h.m_blockable = true;
        h.m_damage.m_blunt = damage;
        h.SetAttacker(foe);
        return h;
    }

    internal static void frr()
    {
        // Snapshot with ToArray first, because Remove changes the collection being walked.
        foreach (var g in GroundEffects.All.ToArray())
        {
            if (g != null)
            {
                GroundEffects.Remove(g);
            }
        }
    }
    static void frs(bool ok, string s, ref akp ctx)
    {
        if (!ok) { ctx.bad++; }
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }
    static void frt(Component c, string kind, ref akp ctx)
    {
        var col = c != null ? c.GetComponentInChildren<Collider>() : null;
        // Only the first twelve colliders are checked, which keeps the log short on large scenes.
        if (col == null || ctx.seen >= 12) { return; }
        ctx.seen++;
        var tier = FistTool.TierFor(ctx.s, col);
        var cap = FistTool.CapFor(col);
        // A pass needs the fist tier to equal the collider's cap and to stay at or below the
        // better of the axe and pickaxe tiers.
        frs(tier <= Mathf.Max(ctx.axe, ctx.pick) && tier == cap,
            $"{kind} {c.name}: fist tier {tier}, cap {cap} (never above {Mathf.Max(ctx.axe, ctx.pick)})", ref ctx);
    }
    static void fru(bool ok, string s, ref akq ctx)
    {
        if (!ok) { ctx.bad++; }
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }
    static ItemDrop.ItemData frv(ref akr ctx)
    {
        var it = GiveRaw(ctx.p, ctx.kind.Id);
        if (it == null) { return null; }
        LootRoller.Generate(it, 30, ItemRarity.Common, 0f, ctx.rng, "selftest", out _);
        ((Humanoid)ctx.p).GetInventory().RemoveItem(it);
        ctx.c.GetInventory().AddItem(it);
        // Save writes the chest contents into its ZDO, which is what the reload reads back.
        ctx.c.Save();
        return it;
    }
    /// <summary>Reloads the chest's saved items from its ZDO and returns the rarity of whatever sits in the same grid slot.</summary>
    static ItemRarity? frw(ItemDrop.ItemData it, ref akr ctx)
    {
        var raw = ctx.c.m_nview.GetZDO().GetByteArray(ZDOVars.s_items, null);
        if (raw == null) { return null; }
        // Use the chest's own width and height so the saved grid positions land in the same cells.
        var inv = new Inventory("t", null, ctx.c.m_width, ctx.c.m_height);
        inv.Load(new ZPackage(raw));
        // Look the item up by its grid slot, because the reloaded item is a new object and cannot
        // be matched by reference.
        var back = inv.GetItemAt(it.m_gridPos.x, it.m_gridPos.y);
        return back == null ? (ItemRarity?)null : Rarity.Of(back);
    }
    /// <summary>Runs the mod's own conversion over a blunt/slash hit with the current stats.</summary>
    internal static HitData.DamageTypes frx(float blunt, float slash)
    {
        var d = new HitData.DamageTypes { m_blunt = blunt, m_slash = slash };
        Conversion.Hit(ref d, Progress.Current?.Stats);
        return d;
    }
    internal static string fry(HitData.DamageTypes d)
        => "blunt " + d.m_blunt.ToString("0.#") + ", slash " + d.m_slash.ToString("0.#")
         + ", fire " + d.m_fire.ToString("0.#");
    /// <summary>Sets the rested tracker's stack count and marks it as seen now.</summary>
    static void frz(int n, ref akt ctx)
    {
        ctx.rested.Field("stacks").SetValue(n);
        // Stamping the current time marks the stacks as just seen.
        ctx.rested.Field("seen").SetValue(Time.time);
    }
    static void fsa(string what, bool ok, string detail, ref akv ctx)
    {
        if (!ok) { ctx.bad++; }
        Line($"  fix1265 {what}: {detail}" + (ok ? "" : "  ! FAIL"));
    }
    /// <summary>What a 100-point slash hit against a building becomes after conversion and damage increases.</summary>
    static HitData.DamageTypes fsb(ref akw ctx)
    {
        var ds = new HitData.DamageTypes { m_slash = 100f };
        var note = new Conversion.Converted();
        var s = Progress.Current.Stats;
        Conversion.Hit(ref ds, s, HitContext.Building(ctx.profile, false, false, false, HitTag.None), note, false);
        DamageModel.Increase(ref ds, s, 0f, note);
        return ds;
    }
    static void fsc(bool ok, string text, ref akx ctx)
    {
        if (!ok) { ctx.bad++; }
        Line("  " + text + (ok ? "" : "  ! FAIL"));
    }
    /// <summary>Lists a fish's baits with their chances.</summary>
    internal static string fsd(Fish f)
        => string.Join(AgComma, f.m_baits.Select(x => (x?.m_bait != null ? x.m_bait.name : "?") + " " + (x?.m_chance ?? 0f).ToString("0.##")));
    static FishingFloat fse(ref akx ctx)
    {
        foreach (var ff in FishingFloat.GetAllInstances())
        {
            // Only a float owned by this player counts, so floats belonging to others are ignored.
            if (ff != null && ff.m_nview != null && ff.m_nview.GetZDO() != null && ff.GetOwner() == ctx.p)
            {
                return ff;
            }
        }
        return null;
    }
    static void fsf(bool ok, string s, ref akz ctx)
    {
        if (!ok) { ctx.bad++; }
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }
    /// <summary>The total stack count of items from the given prefab in an inventory.</summary>
    internal static int fsg(Inventory inv, string prefab)
        => inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);
    static void fsh(bool ok, string s, ref ald ctx)
    {
        if (!ok) { ctx.bad++; }
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }
    static void fsi(bool ok, string s, ref alk ctx)
    {
        if (!ok) { ctx.bad++; }
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }
    /// <summary>A flat mod of one on a stat.</summary>
    internal static Mod fsj(Stat st)
        => new Mod(st, 1f) { Form = Form.Flat };
    static void fsk(bool ok, string s, ref als ctx)
    {
        if (!ok) { ctx.bad++; }
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }
    /// <summary>How many spore targets are registered.</summary>
    internal static int fsl()
        => CreatedTargets.All.Count(c => c != null && c.Kind == CreatedKind.Spore);
    static void fsm(bool ok, string s, ref alu ctx)
    {
        if (!ok) { ctx.bad++; }
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }
    static void fsn(bool ok, string text, ref alv ctx)
    {
        if (!ok) { ctx.bad++; }
        Line("  " + text + (ok ? "" : " ! FAIL"));
    }
    /// <summary>Drops the item in front of the player, removes the drop again, and returns the dropped copy's data.</summary>
    static ItemDrop.ItemData fso(ItemDrop.ItemData it, ref alw ctx)
    {
        // Drop one unit ahead of and one unit above the player, clear of their collider.
        var drop = ItemDrop.DropItem(it, 1, ctx.p.transform.position + ctx.p.transform.forward + Vector3.up, Quaternion.identity);
        var back = drop.m_itemData;
        // The drop object is destroyed while its item data is kept for the caller.
        ZNetScene.instance.Destroy(drop.gameObject);
        return back;
    }
    /// <summary>The nearest canvas at or above a widget that overrides sorting or is a root canvas.</summary>
    internal static Canvas fsp(Transform t)
    {
        for (var q = t; q != null; q = q.parent)
        {
            var c = q.GetComponent<Canvas>();
            // Stop at the first canvas that sets its own draw order, because that canvas decides
            // what is drawn over what.
            if (c != null && (c.overrideSorting || c.isRootCanvas))
            {
                return c;
            }
        }
        return null;
    }
    /// <summary>The current total crafting experience.</summary>
    internal static double fsq()
        => Progress.Current.Craft.TotalXp;
    // Closure state of the local checks, as the decompiler split them out: the failures counted.
    private struct amd { public int bad; }
    static void fsr(bool ok, string s, ref amd ctx)
    {
        if (!ok) { ctx.bad++; }
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }
    static void fss(bool ok, string s, ref ame ctx)
    {
        if (!ok) { ctx.bad++; }
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }
    static void fst(bool ok, string text, ref amg ctx)
    {
        if (!ok) { ctx.bad++; }
        Line("  " + text + (ok ? "" : "  ! FAIL"));
    }
    /// <summary>Where a widget lands on the screen.</summary>
    internal static Rect fsu(RectTransform rt)
        => ScreenRectOf(rt);
    /// <summary>Whether two rects share their corner and width within two pixels.</summary>
    internal static bool fsv(Rect a, Rect b)
        => Mathf.Abs(a.xMin - b.xMin) < 2f && Mathf.Abs(a.yMin - b.yMin) < 2f && Mathf.Abs(a.width - b.width) < 2f;
    /// <summary>The first canvas at or above a widget that overrides sorting or is a root canvas.</summary>
    internal static Canvas fsw(Transform t)
    {
        Canvas stop = null;
        for (var q = t; q != null; q = q.parent)
        {
            var c = q.GetComponent<Canvas>();
            // Stop at the first canvas that sets its own draw order, because that canvas decides
            // what is drawn over what.
            if (c != null && (c.overrideSorting || c.isRootCanvas))
            {
                stop = c;
                break;
            }
        }
        return stop;
    }
    static int fsx(ref amm ctx) => ((Humanoid)ctx.p).GetInventory().CountItems(ctx.runeName);
    static ItemDrop.ItemData fsy(ref amm ctx)
        => ((Humanoid)ctx.p).GetInventory().GetAllItems()
            .FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "PT_GreatRuneOfAwakening");
    static GameObject fsz(string prefab, Vector3 at, ref amm ctx)
    {
        var pf = ZNetScene.instance.GetPrefab(prefab);
        // A missing prefab is logged and gives null, so callers must check the result.
        if (pf == null) { Line($"  ! no prefab {prefab}"); return null; }
        var go = Object.Instantiate(pf, at, Quaternion.identity);
        ctx.made.Add(go);
        return go;
    }
    static void fta(GameObject go, ref amm ctx)
    {
        var p = go != null ? go.GetComponent<Piece>() : null;
        if (p != null)
        {
            // The creator is set on both the component and the ZDO, so the live object and
            // anything reloaded from the ZDO agree.
            p.m_creator = ctx.p.GetPlayerID();
            p.m_nview.GetZDO().Set(ZDOVars.s_creator, ctx.p.GetPlayerID());
        }
    }
    internal static ZDOID ftb(GameObject go)
        => go != null && go.GetComponent<ZNetView>() != null ? go.GetComponent<ZNetView>().GetZDO().m_uid : ZDOID.None;
    static void ftc(bool ok, string s, ref amr ctx)
    {
        if (!ok) { ctx.bad++; }
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }
    /// <summary>Spawns a portal in a grid of four per row ahead of the player, tags it, and returns its ZDO.</summary>
    static ZDO ftd(GameObject pf, string tag, ref amr ctx)
    {
        // Four portals per row, five units apart. For n = 5 the row is 5/4 = 1, giving 6 + 5 = 11
        // ahead, and the column is 5%4 = 1, giving -7.5 + 5 = -2.5 to the side. The columns sit at
        // -7.5, -2.5, 2.5 and 7.5, centred on the player, and each portal faces back toward the
        // player.
        var go = Object.Instantiate(pf, ctx.p.transform.position + ctx.fwd * (6f + 5f * (ctx.n / 4)) + ctx.right * (-7.5f + 5f * (ctx.n % 4)),
                                    Quaternion.LookRotation(-ctx.fwd));
        // Bump the counter after placing, so the next portal gets the next free grid cell.
        ctx.n++;
        ctx.made.Add(go);
        var z = go.GetComponent<ZNetView>().GetZDO();
        z.Set(ZDOVars.s_tag, tag);
        return z;
    }
    /// <summary>The tag a portal's ZDO carries.</summary>
    internal static string fte(ZDO z)
        => z.GetString(ZDOVars.s_tag, "");
    /// <summary>The portal a ZDO is connected to.</summary>
    internal static ZDOID ftf(ZDO z)
        => z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
    // Links two portal ZDOs to each other, both ways.
    internal static void ftg(ZDO a, ZDO b)
    {
        a.SetConnection(ZDOExtraData.ConnectionType.Portal, b.m_uid);
        b.SetConnection(ZDOExtraData.ConnectionType.Portal, a.m_uid);
    }
    // Alternates the gate's check with the game's portal pairing twice, waiting between steps.
    internal static IEnumerator fth()
    {
        // The gate check and the game's pairing take turns twice, with a wait after each, so each
        // one sees the other's result from the step before.
        GoldlightGate.CheckNow();
        yield return RcWait(0.4f);
        Game.instance.ConnectPortals();
        yield return RcWait(0.4f);
        GoldlightGate.CheckNow();
        yield return RcWait(0.4f);
        Game.instance.ConnectPortals();
        yield return RcWait(0.4f);
    }
    static void fti(bool ok, string text, ref ams ctx)
    {
        if (!ok) { ctx.bad++; }
        Line("  " + text + (ok ? "" : " ! FAIL"));
    }
    /// <summary>Sets the gate's travel latch, then invokes the travel RPC on ourselves.</summary>
    static void ftj(ref ams ctx)
    {
        // The latch fields must hold the source and the time before the RPC goes out, since the
        // travel handler runs against whatever they contain at that moment.
        AccessTools.Field(typeof(GoldlightGate), "travelFrom").SetValue(null, ctx.tw);
        AccessTools.Field(typeof(GoldlightGate), "travelAt").SetValue(null, Time.unscaledTime);
        // The RPC is sent to our own peer id, so it runs locally without a second client.
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.m_id, "PT_GoldGateTravel", ctx.gz.m_uid, false);
    }
    internal static bool ftk(string id, ItemDrop.ItemData it)
        => LootCatalog.Find(id)?.FitsTags(ItemTags.Of(it)) ?? false;
    internal static int ftl(string prefab, string[] ids, int n, int seed)
    {
        int hit = 0;
        // A fixed seed keeps the hit count repeatable between runs.
        var rng = new System.Random(seed);
        for (int i = 0; i < n; i++)
        {
            var it = RcFresh(prefab);
            LootRoller.Generate(it, 100, ItemRarity.Rare, 0f, rng, "creature", out _);
            var env = GearEnvelope.Of(it);
            // Each item counts once, no matter how many of its affixes match.
            if (env != null && env.Affixes.Any(af => ids.Contains(af.Def))) { hit++; }
        }
        return hit;
    }
    /// <summary>The ordinary tier with the largest magnitude of a catalog entry.</summary>
    internal static LootCatalog.TierDef ftm(string id)
        => LootCatalog.Find(id).Tiers.Where(t => !t.Special && !TierNames.Reserved(t.Id))
                        .OrderBy(t => Mathf.Abs(t.Max)).Last();
    /// <summary>Enchants the item with an entry's top tier and returns the first value of the last affix.</summary>
    internal static float ftn(ItemDrop.ItemData it, string id)
    {
        // Seeding with the id length makes each entry roll the same way on every run.
        var env = LootRoller.Enchant(it, LootCatalog.Find(id), ftm(id), new System.Random(id.Length), out var why);
        if (env == null) { Line($"  {id} not applied: {why}"); return 0f; }
        env.Write(it);
        ItemAffixes.Invalidate(it);
        // Read the newest affix, which is the one just applied, and its first mod only.
        return env.Affixes.Last().Mods[0].Value;
    }
    /// <summary>Puts a fixed gem board in place of the player's own and waits a moment.</summary>
    internal static IEnumerator fto(params (string At, string Gem)[] put)
    {
        GemPlayer.TestSet(GbBoard(put));
        GemPlayer.Invalidate();
        yield return W(0.2f);
    }
    internal static Gems.Node ftp(Cell c)
    {
        // Returns null when the cell has no node in the scheme.
        GemPlayer.Scheme.Nodes.TryGetValue(c.Id, out var n);
        return n;
    }
    /// <summary>A single-stack clone of a vanilla item prefab's data, pointing back at its prefab.</summary>
    internal static ItemDrop.ItemData ftq(string id)
    {
        var pf = ObjectDB.instance.GetItemPrefab(id);
        var it = pf.GetComponent<ItemDrop>().m_itemData.Clone();
        it.m_dropPrefab = pf;
        // Force one item in the stack whatever the prefab's data holds.
        it.m_stack = 1;
        return it;
    }
    static void ftr(ItemDrop.ItemData it, ref ann ctx) => ctx.rightClick.Invoke(ctx.gui, new object[] { ctx.gui.m_playerGrid, it, it.m_gridPos });
    static void fts(bool ok, string s, ref anr ctx)
    {
        if (!ok) { ctx.bad++; }
        Line("  " + s + (ok ? "" : " ! FAIL"));
    }
    static void ftt(bool ok, string s, ref ant ctx)
    {
        if (!ok) { ctx.bad++; }
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }
    /// <summary>A point ahead of and beside the player, slightly above their feet.</summary>
    static Vector3 ftu(float fwd, float side, ref ant ctx)
        => ctx.p.transform.position + Fwd(ctx.p) * fwd + Right(ctx.p) * side + Vector3.up * 0.4f;
    internal static HitData.DamageTypes ftv(float fire, float frost = 0f)
        => new HitData.DamageTypes { m_fire = fire, m_frost = frost };
    internal static void ftw()
    {
        // Snapshot first; Remove changes All while it is being looped over.
        foreach (var g in GroundEffects.All.ToArray())
        {
            if (g != null) { GroundEffects.Remove(g); }
        }
    }
    internal static bool ftx(GroundPatch g)
        => g != null && g.Live(GroundEffects.Now);
    static GroundPatch fty(Vector3 at, HitData.DamageTypes d, ref ant ctx)
        => GroundEffects.FromSpell(ctx.p, at, d, null, ctx.staff, ctx.impact, ctx.impact++, true);
    /// <summary>What a patch of strength ten owes over five seconds, summed in ticks of the given length.</summary>
    internal static float ftz(float tick)
    {
        float sum = 0f;
        // Steps run from 0 up to just under 5 seconds with the sum kept in double. With tick 0.5
        // that is ten windows, all read against a patch living from 0.05 to 4.05.
        for (double at = 0.0; at < 5.0; at += tick)
        {
            sum += GroundEffects.Owed(10f, at, at + tick, 0.05, 4.05);
        }
        return sum;
    }
    /// <summary>A flat CreateGround mod over spells of one element.</summary>
    internal static Mod fua(Subject el)
        => new Mod(Stat.CreateGround, 1f) { Form = Form.Flat, Overs = new[] { Subject.Spell, el } };
    /// <summary>A payload with only fire — and optionally frost/light/poison — in it, for the mixed-damage reads.</summary>
    internal static HitData.DamageTypes fub(float fire = 0f, float frost = 0f, float light = 0f, float poison = 0f)
        => new HitData.DamageTypes { m_fire = fire, m_frost = frost, m_lightning = light, m_poison = poison };
    internal static void fuc()
    {
        // Snapshot first; Remove changes All while it is being looped over.
        foreach (var g in GroundEffects.All.ToArray())
        {
            if (g != null)
            {
                GroundEffects.Remove(g);
            }
        }
    }
}
