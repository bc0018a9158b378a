/*
 * Supports the self-test suite: most helpers take a scope struct by reference and read from it or
 * update it, sharing its player, random generator, failure count and lists of spawned objects or
 * zones. The Expect overloads add to a scope's failure count and log an indented line through
 * Line. Spawn helpers record what they create in the scope so cleanup such as ClearMade can remove
 * it later. Corruption helpers set ItemCorruption's static forced fields before they roll. The
 * coroutines wait in real time so the UI or a screenshot can settle before the next step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Selnotix.Api;
using PassiveTree.Loot;

namespace PassiveTree;

public static partial class SelfTest
{
        // Closure state of the local checks below.
        private struct CorruptScope { public int bad; public System.Random rng; }
        private struct DrainPlayerScope { public Player p; }
        private struct DupScope { public int bad; }
        private struct ImplicitScope { public int bad; }
        private struct LevelCheckScope { public int bad; }
        private struct RollScope { public int bad; public Player p; public System.Random rng; }
        private struct SearchScope { public int bad; }
        private struct ShieldScope { public int bad; }
        private struct ShotScope { public Character shooter; public GameObject shotPrefab; }
        private struct DomeShellScope { public Collider shell; }
        private struct DrainScope { public ItemDrop.ItemData bow; public float[] bare; }
        private struct RiftScope { public Vector3 origin; public int slot; public List<GameObject> made; public List<string> zones; }
        private struct CorruptOddsScope { public Dictionary<ItemCorruption.Outcome, int> counts; }
        private struct MaterializeScope { public int bad; public System.Reflection.MethodInfo materialize; public System.Random rng; }
        private struct MineScope { public int bad; public Player p; public ItemDrop.ItemData bomb; public GameObject flight; public Vector3 fwd; public List<Character> made; }
        private struct DustScope { public int tested; public List<string> fails; public Inventory inv; public Player p; }
        private struct FoeScope { public Player p; public List<Character> foes; }
        private struct FacingScope { public Vector3 fwd; }
        private struct LevelScope { public Vector3 fwd; public List<Character> made; }
    /// <summary>
    /// Reads the digits right after the first "key " in the probe. For example, probe "lvl 12 x"
    /// with key "lvl" finds index 0, skips four characters and parses "12". It returns -1 when the
    /// key is absent or no digit follows, so "lvl -3" gives -1.
    /// </summary>
    internal static int NumberAfter(string probe, string key)
    {
        int i = probe.IndexOf(key + " ", StringComparison.Ordinal);
        if (i < 0) { return -1; }
        i += key.Length + 1;
        int j = i;
        while (j < probe.Length && char.IsDigit(probe[j])) { j++; }
        return j > i ? int.Parse(probe.Substring(i, j - i)) : -1;
    }

    /// <summary>
    /// Parses the first "(a–b)" span, which uses an en dash as the separator. For example, "dmg
    /// (3–7)" gives o=4, d=6, c=8 and returns (3, 7).
    /// </summary>
    internal static (int a, int b) RangeIn(string probe)
    {
        int o = probe.IndexOf('('), d = probe.IndexOf('–'),
            c = probe.IndexOf(')');
        // A missing marker or a wrong order yields (-1, -1). Because d<o and c<d, a missing dash
        // or a missing closing bracket also fails this check.
        if (o < 0 || d < o || c < d) { return (-1, -1); }
        // A part that isn't a number leaves its value at 0 instead of throwing.
        int.TryParse(probe.Substring(o + 1, d - o - 1), out int a);
        int.TryParse(probe.Substring(d + 1, c - d - 1), out int b);
        return (a, b);
    }
    internal static float Average(List<float> l)
    {
        float s = 0f;
        foreach (float v in l) { s += v; }
        // An empty list returns 0 rather than dividing by zero.
        return l.Count > 0 ? s / l.Count : 0f;
    }
    /// <summary>
    /// Tests projectile hit logic without physics flight. The shooter is placed at ownerAt, a
    /// projectile is made half a unit short of hitAt facing vdir, and OnHit is called directly on
    /// the target. The result is the projectile's own m_didHit, and the projectile is destroyed
    /// afterwards.
    /// </summary>
    private static bool ShotHits(Vector3 ownerAt, Vector3 hitAt, Vector3 vdir,
        ref ShotScope shot, ref DomeShellScope target)
    {
        RcPut(shot.shooter, ownerAt);
        shot.shooter.transform.position = ownerAt;
        var go = UnityEngine.Object.Instantiate(shot.shotPrefab,
            hitAt - vdir * 0.5f, Quaternion.LookRotation(vdir));
        Projectile pj = go.GetComponent<Projectile>();
        pj.Setup(shot.shooter, vdir * 40f, 0f, new HitData(), null, null);
        pj.OnHit(target.shell, hitAt, false, -vdir);
        bool hit = pj.m_didHit;
        ZNetScene.instance.Destroy(go);
        return hit;
    }
    private static float[] StaminaDrains(ref DrainPlayerScope who, ref DrainScope gear)
    {
        // The order is fixed as levitate, bow draw, then evasion, because DrainRatio indexes this
        // array against gear.bare in the same order.
        return new[]
        {
            Levitate.DrainPerSecond(Progress.Current.Stats, false),
            ProjectileMods.DrawStaminaPerSecond(who.p, gear.bow),
            Evasion.StaminaCost(who.p, Progress.Current.Stats)
        };
    }
    private static float DrainRatio(float[] a, int i, ref DrainScope gear)
    {
        // The divisor is floored at 1e-4 so a zero bare drain can't divide by zero. For example, 3
        // over 2 gives 1.5, while 3 over 0 gives 30000.
        return a[i] / Mathf.Max(1e-4f, gear.bare[i]);
    }
    private static StatSet ThrowStats(Mod[] extra, ref ThrowScope row)
    {
        var s = new StatSet();
        s.AddAll(new[] { row.throwRow });
        if (extra.Length != 0) { s.AddAll(extra); }
        return s;
    }

    // names of every mesh under the root, sorted
    internal static string MeshNames(Transform root)
    {
        // Includes inactive children and skips filters with no mesh, and keeps duplicate names. A
        // null root gives "-".
        return root == null ? "-" : string.Join(",",
            root.GetComponentsInChildren<MeshFilter>(true)
                .Where(f => f.sharedMesh != null)
                .Select(f => f.sharedMesh.name)
                .OrderBy(n => n).ToArray());
    }

    internal static string ResistText(Character c)
    {
        HitData.DamageModifiers dm = c.GetDamageModifiers();
        return $"blunt {dm.m_blunt}, slash {dm.m_slash}, pierce {dm.m_pierce}";
    }

    internal static void Pin(Character c)
    {
        if (c == null) { return; }
        // Zeroes every movement speed so the creature stays where it was placed. Only MonsterAI is
        // disabled, and a null character is ignored.
        c.m_speed = c.m_runSpeed = c.m_walkSpeed = 0f;
        MonsterAI ai = c.GetComponent<MonsterAI>();
        if (ai != null) { ai.enabled = false; }
    }

    /// <summary>The stats the tests read, or null without current progress.</summary>
    internal static StatSet StatsNow() { return Progress.Current?.Stats; }
    /// <summary>A mod aimed at the construct and any further subjects.</summary>
    internal static Mod ConstructMod(Stat st, float v, Form f = Form.Inc, params Subject[] more)
    {
        // The subject list always starts with Construct, and any extra subjects follow in the
        // order given.
        return new Mod(st, v, false)
        {
            Form = f,
            Overs = new[] { Subject.Construct }.Concat(more).ToArray()
        };
    }

    internal static HitData NoCritHit(HitTag tag)
    {
        var h = new HitData();
        // Derive returns the previous tag, and the finally block restores it with Pop even if
        // NoCrit throws, so the tag can't leak into later hits.
        HitTag prev = HitContext.Derive(tag);
        try
        {
            CriticalHits.NoCrit(h);
        }
        finally
        {
            HitContext.Pop(prev);
        }
        return h;
    }
    private static Vector3 NextSlot(ref RiftScope b)
    {
        // Lays spots out in rows of four, 14 apart, at x offsets -21, -7, 7 and 21, with rows
        // starting 10 ahead. For example, slot 5 gives column 1 and row 1, so x is -7 and z is 24.
        Vector3 p = b.origin + Vector3.right * (-21f + 14f * (b.slot % 4))
                             + Vector3.forward * (10f + 14f * (b.slot / 4));
        b.slot++;
        // Without a zone system or a ground height, the origin's height is kept. Otherwise the
        // spot sits half a unit above the ground.
        if (ZoneSystem.instance != null
            && ZoneSystem.instance.GetGroundHeight(p, out float h))
        {
            p.y = h + 0.5f;
        }
        return p;
    }
    private static Character SpawnDummy(Vector3 at, ref RiftScope b, int level = 1)
    {
        GameObject go = UnityEngine.Object.Instantiate(
            ZNetScene.instance.GetPrefab("Greydwarf"), at, Quaternion.identity);
        // The object is added to b.made before any other step, so it is always tracked for
        // cleanup.
        b.made.Add(go);
        Character c = go.GetComponent<Character>();
        var ai = go.GetComponent<BaseAI>();
        if (ai != null) { ai.enabled = false; }
        if (level > 1) { c.SetLevel(level); }
        return c;
    }
    private static bool AddRift(string id, Vector3 at, ContentRow[] rows, ref RiftScope b)
    {
        // The id is recorded whether or not AddZone succeeds.
        b.zones.Add(id);
        return Selnotix.Api.Content.AddZone(new ContentZone
        {
            Id = id,
            ContentId = "selftest.api.rifts",
            Center = at,
            Radius = 6f,
            Rows = rows.ToList()
        });
    }
    internal static int CountOf(List<ItemDrop.ItemData> l, string name)
    {
        // Sums stack sizes, so two stacks of five count as 10. Items with no drop prefab never
        // match.
        return l.Where(i => i.m_dropPrefab?.name == name).Sum(i => i.m_stack);
    }
    internal static string Packed(List<RolledAffix> l)
    {
        return Selnotix.Api.Content.Pack(l);
    }
    private static void Expect(bool ok, string s, ref RollScope r)
    {
        // Each Expect overload counts a failure on its own scope and logs the text indented,
        // adding a FAIL marker on failure.
        if (!ok) { r.bad++; }
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }
    private static ItemDrop.ItemData RareItem(ref RollScope b, string prefab = "SwordIron")
    {
        // Returns null when Give fails. Otherwise the item is rolled as Rare with the scope's
        // shared random generator, so each call advances the same sequence.
        var it = Give(b.p, prefab);
        if (it == null) { return null; }
        LootRoller.Generate(it, 150,
            ItemRarity.Rare, 0f, b.rng, "selftest", out _);
        return it;
    }
    internal static string AffixText(ItemDrop.ItemData it)
    {
        GearEnvelope e = GearEnvelope.Of(it);
        // Each affix is written as Def:Tier=v1/v2 with values to at most two decimals. An item
        // with no envelope gives "-".
        return e == null ? "-" : string.Join(AgComma, e.Affixes.Select(
            a => $"{a.Def}:{a.Tier}={string.Join("/", a.Mods.Select(m => m.Value.ToString("0.##")))}"));
    }
    internal static bool CorruptWith(ItemDrop.ItemData it, ItemCorruption.Outcome o,
        ItemCorruption.Imp imp = ItemCorruption.Imp.None)
    {
        // Steers the corruption outcome and imp through the static fields first, then applies the
        // corruption rune. The result is Apply's success.
        ItemCorruption.Forced = o; ItemCorruption.ForcedImp = imp;
        return RuneActions.Apply("PT_RuneOfCorruption",
            it, out _, out _, null);
    }
    private static void Expect(bool ok, string s, ref CorruptScope r)
    {
        if (!ok) { r.bad++; }
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }
    internal static int AffixCount(ItemDrop.ItemData it)
    {
        GearEnvelope e = GearEnvelope.Of(it);
        return e != null ? e.Affixes.Count : 0;
    }
    internal static string PrefabName(ItemDrop.ItemData it)
    {
        return it?.m_dropPrefab != null ? it.m_dropPrefab.name : "?";
    }
    private static ItemCorruption.Outcome ForceCorrupt(ItemDrop.ItemData it, ItemCorruption.Outcome o, ref CorruptScope b)
    {
        ItemCorruption.Forced = o;
        // Unlike CorruptWith, this rolls with the scope's random generator and calls Corrupt
        // directly instead of going through the rune.
        return ItemCorruption.Corrupt(it, b.rng, true, false);
    }
    private static float SharePct(ItemCorruption.Outcome o, ref CorruptOddsScope b)
    {
        // Divides by a fixed 4000 draws. For example, 1000 hits gives 25 percent, and an outcome
        // never seen gives 0.
        return (b.counts.TryGetValue(o, out int n) ? n : 0) * 100f / 4000f;
    }
    internal static string ImplicitText(ItemDrop.ItemData it)
    {
        return string.Join(" || ", UI.ItemTooltip.ImplicitProbe(it));
    }
    private static void Expect(bool ok, string s, ref ImplicitScope r)
    {
        if (!ok) { r.bad++; }
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }
    internal static float[] AffixValues(ItemDrop.ItemData it)
    {
        GearEnvelope e = GearEnvelope.Of(it);
        // Flattens every mod value in affix order. An item with no envelope gives an empty array
        // rather than null.
        return e == null ? Array.Empty<float>()
            : e.Affixes.SelectMany(a => a.Mods.Select(m => m.Value)).ToArray();
    }
    internal static string ValuesText(float[] v)
    {
        return "[" + string.Join(AgComma, v.Select(x => x.ToString("0.####"))) + "]";
    }
    /// <summary>
    /// Round-trips one item through Inventory.Save and Load on a 4-by-2 inventory, and returns the
    /// loaded item or null. With staleMark, the extension at index 1 is overwritten with "c-old" on
    /// the source item and again on the copy in the slot, because AddItem stores a clone.
    /// </summary>
    internal static ItemDrop.ItemData SaveAndLoad(ItemDrop.ItemData it, bool staleMark)
    {
        if (staleMark)
        {
            // Decoding the encoded envelope gives a separate envelope to edit, and Write puts the
            // edit back onto the item.
            GearEnvelope e = GearEnvelope.Decode(GearEnvelope.Of(it).Encode());
            e.Extensions[1] = "c-old";
            e.Write(it);
        }
        var inv = new Inventory("t2621", null, 4, 2);
        inv.AddItem(it.Clone());
        if (staleMark)
        {
            ItemDrop.ItemData inSlot = inv.m_inventory[0];
            GearEnvelope e = GearEnvelope.Decode(GearEnvelope.Of(inSlot).Encode());
            e.Extensions[1] = "c-old";
            e.Write(inSlot);
        }
        var pkg = new ZPackage();
        inv.Save(pkg);
        var back = new Inventory("t2621", null, 4, 2);
        // Loading reads from a new package built from the saved bytes, so it reads from the start
        // of that data.
        back.Load(new ZPackage(pkg.GetArray()));
        return back.m_inventory.FirstOrDefault();
    }
    internal static bool SameValues(float[] a, float[] b)
    {
        return a.Length == b.Length
            && a.Zip(b, (x, y) => Mathf.Abs(x - y) <= 1e-4f * Mathf.Max(1f, Mathf.Abs(x))).All(t => t);
    }
    internal static float SpiritDamageMul()
    {
        // Unlike Stats(), this and MaxHealthMul read Progress.Current without a null check.
        return Progress.Current.Stats.MulOf(Stat.DamagePct, Subjects.Of(Subject.Spirit));
    }
    internal static float MaxHealthMul()
    {
        return Progress.Current.Stats.MulOf(Stat.MaxHealthPct);
    }

    internal static Vector3 SolidGround(Vector3 at)
    {
        // Falls back to the given point when no solid height is found.
        return ZoneSystem.instance.GetSolidHeight(at, out float h, 1000)
            ? new Vector3(at.x, h, at.z) : at;
    }
    private static void Expect(bool ok, string text, ref SearchScope r)
    {
        if (!ok) { r.bad++; }
        Line("  " + text + (ok ? "" : "  ! FAIL"));
    }
    internal static IEnumerator Snap(string name)
    {
        ScreenCapture.CaptureScreenshot(ntBase + "-craftsearch-" + name + ".png");
        // The real-time wait ignores time scale and gives the capture time to be written before
        // the caller moves on.
        yield return new WaitForSecondsRealtime(0.6f);
    }
    internal static float TopOf(RectTransform rt)
    {
        var c = new Vector3[4];
        rt.GetWorldCorners(c);
        // GetWorldCorners fills bottom-left, top-left, top-right, then bottom-right, so index 1 is
        // the top and index 0, used by BottomOf, is the bottom.
        return c[1].y;
    }
    internal static float BottomOf(RectTransform rt)
    {
        var c = new Vector3[4];
        rt.GetWorldCorners(c);
        return c[0].y;
    }
    private static void Expect(bool ok, string text, ref MaterializeScope r)
    {
        if (!ok) { r.bad++; }
        Line("  " + text + (ok ? "" : " ! FAIL"));
    }
    private static GearEnvelope.Affix MakeAffix(LootCatalog.AffixDef d, string tier, ref MaterializeScope r)
    {
        // Calls the reflected static method with the def, the resolved tier, the scope's random
        // generator and 1f, then casts the result to an Affix.
        return (GearEnvelope.Affix)r.materialize.Invoke(
            null, new object[] { d, d.Tier(tier), r.rng, 1f });
    }
    internal static int CurseMarkCount(Character c)
    {
        var row = c.GetComponent<CurseMarks.Row>();
        // Returns 0 when the creature has no mark row.
        return row != null ? row.VisibleCount : 0;
    }
    private static void SetGems(string[] ids, ref GemScope r)
    {
        // The steps run in a fixed order: set the board, invalidate, read max eitr (its value is
        // discarded), then notify the auras.
        Gems.GemPlayer.TestSet(AfBoard(ids));
        Gems.GemPlayer.Invalidate();
        r.p.GetMaxEitr();
        Gems.GemAuras.SchemeChanged();
    }
    internal static void ExpectRatio(string what, float da, float dt, float want, float tol)
    {
        // A non-positive twin damage gives a ratio of 0 and always fails. For example, 30 over 20
        // gives x1.5, which passes against 1.5 with a tolerance of 0.05.
        float r = dt > 0f ? da / dt : 0f;
        Ac(dt > 0f && Mathf.Abs(r - want) <= tol,
            $"{what}: cursed took {da:0.#}, twin {dt:0.#} - x{r:0.##} (want x{want:0.##})");
    }
    /// <summary>The player's maximum energy shield.</summary>
    internal static float ShieldMax() { return EnergyShield.Max; }
    private static void Expect(bool ok, string s, ref ShieldScope r)
    {
        if (!ok) { r.bad++; }
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }
    private static void Expect(bool ok, string s, ref MineScope r)
    {
        if (!ok) { r.bad++; }
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }
    private static Vector3 EyeOf(ref MineScope b)
    {
        // Without an eye transform, falls back to 1.6 above the player's position.
        return b.p.m_eye != null ? b.p.m_eye.position : b.p.transform.position + Vector3.up * 1.6f;
    }
    private static Projectile DropBomb(Vector3 at, ref MineScope b)
    {
        // Snaps the point to the ground, then fires the bomb straight down from ArenaFlat above it
        // at speed 6.
        at.y = RcGround(at);
        Vector3 from = at + Vector3.up * ArenaFlat;
        return Shoot(b.p, b.bomb, null, b.flight, from, Vector3.down * 6f);
    }
    private static Character SpawnTarget(Vector3 at, ref MineScope b)
    {
        Character c = RcSpawn("Greyling", at, -b.fwd);
        if (c == null) { return null; }
        MonsterAI ai = c.GetComponent<MonsterAI>();
        if (ai != null) { ai.enabled = false; }
        // The high health lets the target take many hits in one test without dying.
        c.SetMaxHealth(50000f);
        c.SetHealth(50000f);
        b.made.Add(c);
        return c;
    }
    private static void ClearMade(ref MineScope b)
    {
        // Only objects whose net view is still valid are destroyed, but the list is cleared in
        // full either way.
        foreach (Character c in b.made)
          if (c != null && c.m_nview != null && c.m_nview.IsValid())
        {
            ZNetScene.instance.Destroy(c.gameObject);
        }
        b.made.Clear();
        // Iterates over a snapshot so destroying mines can't change the collection during the
        // loop.
        foreach (Mines.Mine m in Mines.All.ToList())
          if (m != null && m.P != null && m.P.m_nview != null && m.P.m_nview.IsValid())
        {
            ZNetScene.instance.Destroy(m.P.gameObject);
        }
    }
    internal static ItemDrop.ItemData FreshItem(GameObject go)
    {
        // Starts from a clone of the prefab's item data, then sets the prefab, a stack of 1 and
        // full durability.
        ItemDrop.ItemData d = go.GetComponent<ItemDrop>().m_itemData.Clone();
        d.m_dropPrefab = go;
        d.m_stack = 1;
        // Copies customData into a new dictionary so later edits to it don't touch the prefab's
        // dictionary. A null is replaced with an empty one.
        d.m_customData = new Dictionary<string, string>(d.m_customData ?? new Dictionary<string, string>());
        d.m_durability = d.GetMaxDurability();
        return d;
    }
    internal static bool IsUnique(string id)
    {
        // Checks three sources: unique loot affixes, unique belts and unique-rarity jewels.
        return LootAffixes.HasUnique(id)
            || Belts.All.Any(b => b.Unique && b.Id == id)
            || Jewels.All.Any(j => j.Id == id && j.Rarity == ItemRarity.Unique);
    }
    private static void TryDust(ItemDrop.ItemData it, string what, ref DustScope b)
    {
        b.tested++;
        bool can = Disenchant.Can(it);
        Disenchant.Returns(it, out int dust, out int ench);
        // Each failed check records a reason with the item name and stops, so later steps never
        // run on an item that failed.
        if (!can) { b.fails.Add($"{it.m_dropPrefab.name} [{what}]: Can false (rarity {Rarity.Of(it)}, CanHave {Rarity.CanHave(it)}, stack {it.m_shared.m_maxStackSize}, type {it.m_shared.m_itemType})"); return; }
        if (dust + ench <= 0) { b.fails.Add($"{it.m_dropPrefab.name} [{what}]: no dust"); return; }
        if (!b.inv.AddItem(it)) { b.fails.Add($"{it.m_dropPrefab.name} [{what}]: no room in the bag"); return; }
        // An item that landed in the top row has its grid position moved to a lower row, with
        // (0,1) as the default.
        if (it.m_gridPos.y == 0)
        {
            var slot = new Vector2i(0, 1);
            for (int y = 1; y < b.inv.GetHeight() && slot.y == 1; y++)
            {
                for (int x = 0; x < b.inv.GetWidth(); x++)
                {
                    if (b.inv.GetItemAt(x, y) == null) { slot = new Vector2i(x, y); break; }
                }
            }
            it.m_gridPos = slot;
        }
        // Counts as listed only when the item isn't in use and can still be disenchanted.
        bool listed = !CraftSalvage.InUse(b.p, it) && Disenchant.Can(it);
        int got = 0;
        // The callback adds up the counts from each non-null result.
        bool did = Disenchant.Do(b.p, b.inv, it, (res, n) => { if (res != null && n > 0) { got += n; } });
        if (!listed || !did || got <= 0) { b.fails.Add($"{it.m_dropPrefab.name} [{what}]: listed {listed}, dusted {did}, dust {got}"); }
        // Removes the item if it is still present, so the bag has room for the next item.
        if (b.inv.ContainsItem(it)) { b.inv.RemoveItem(it); }
    }
    private static Attack LastAttack(ref FoeScope b)
    {
        // Prefers the previous attack and falls back to the current one.
        return b.p.m_previousAttack ?? b.p.m_currentAttack;
    }
    private static void HitWithLast(Character f, float factor, ref FoeScope r, ref FacingScope g)
    {
        Attack atk = LastAttack(ref r);
        // Does nothing when there is no attack or no foe.
        if (atk == null || f == null) { return; }
        HitData h = HitBuilder.Make(atk, f, f.GetCenterPoint(), g.fwd, factor, HitTag.None);
        HitBuilder.Deliver(f, h, HitTag.None);
    }
    private static Character SpawnFoe(float ahead, int level, ref FoeScope r, ref FacingScope g)
    {
        // Placed ahead along g.fwd and facing back toward the player, with 30 health so only a few
        // hits are needed.
        Character f = RcSpawn("Greydwarf", r.p.transform.position + g.fwd * ahead, -g.fwd);
        if (f != null)
        {
            f.SetLevel(level);
            f.SetMaxHealth(30f);
            f.SetHealth(30f);
            BaseAI ai = f.GetBaseAI();
            if (ai != null) { ai.enabled = false; }
            r.foes.Add(f);
        }
        return f;
    }
    internal static float HealthOf(Character c)
    {
        // A null character reads as 0 health.
        return c != null ? c.GetHealth() : 0f;
    }
    private static void Expect(bool ok, string s, ref DupScope r)
    {
        if (!ok) { r.bad++; }
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }
    internal static bool IsGroundDamage(DupProbe.Row r)
    {
        // Needs an exact Kind of "Damage" and a case-sensitive "Ground" in the stack text.
        return r.Kind == "Damage" && r.Stack.Contains("Ground");
    }
    internal static float DurabilityMul(ItemDrop.ItemData x)
    {
        // For example, 0.2 increased plus 0.1 from the maker gives 1.3.
        return 1f + DurabilityAffixes.Increased(x) + Crafting.MakersDurability(x);
    }
    private static Character SpawnLeveled(Vector3 at, int level, ref LevelScope b)
    {
        Character c = RcSpawn("Greydwarf", at, -b.fwd);
        if (c == null) { return null; }
        b.made.Add(c);
        BaseAI ai = c.GetComponent<BaseAI>();
        if (ai != null) { ai.enabled = false; }
        // The creature is frozen in place with zero speed.
        c.m_speed = c.m_runSpeed = c.m_walkSpeed = 0f;
        // The ZDO flag is written before SetLevel is called.
        c.m_nview.GetZDO().Set("pt.crar.manual", true);
        c.SetLevel(level);
        return c;
    }
    private static void Expect(bool ok, string s, ref LevelCheckScope r)
    {
        if (!ok) { r.bad++; }
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }
}
