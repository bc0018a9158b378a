/*
 * Holds the helpers that the self-test passes call while they check game systems. Each small
 * struct carries one pass's state, mostly a failure counter `bad` plus the objects that pass works
 * on. Callers fill these fields first and then hand the struct by `ref` to the helpers, so a
 * failure counted inside a helper shows up in the caller's copy. The `Check` overloads print a
 * line through `Line` with a "! FAIL" mark on failure. The other helpers build test items and
 * creatures, take measurements such as health lost, durability lost, stamina ratios and hit
 * outcomes, and pull numbers out of tooltip text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using BepInEx;
using HarmonyLib;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace PassiveTree;

public static partial class SelfTest
{
        // Closure state of the local checks below.
        private struct BeekeeperPass { public int bad; }
        private struct CorruptionPass { public int bad; public System.Random rng; }
        private struct CostPass { public Player p; }
        private struct CraftSearchPass { public int bad; }
        private struct DummyPass { public int bad; }
        private struct DurabilityPass { public int bad; }
        private struct DustPass { public int bad; }
        private struct HoldPass { public int bad; }
        private struct LayoutPass { public int bad; }
        private struct PickupPass { public int bad; }
        private struct RollPass { public int bad; public Player p; public System.Random rng; }
        private struct ScorePass { public int bad; }
        private struct ShieldPass { public int bad; }
        private struct TallyPass { public int bad; }
        private struct ReportPass { public System.Text.StringBuilder sb; }
        private struct BuildCodePass { public BuildCode.Build b; }
        /// <summary>
        /// `InReach` refills `list` at each call, while `bench`, `near` and `far` stay fixed for
        /// the whole pass.
        /// </summary>
        private struct ReachPass { public CraftingStation bench; public List<Container> list; public Container near, far; }
        private struct WeaponPass { public int bad; public StatSet s; }
        private struct ShotPass { public Character shooter; public GameObject shotPrefab; }
        private struct DomeScope { public Collider shell; }
        private struct BareCostScope { public ItemDrop.ItemData bow; public float[] bare; }
        private struct ThrowPass { public Mod throwRow; }
        private struct OddsPass { public Dictionary<ItemCorruption.Outcome, int> counts; }
        /// <summary>
        /// `materialize` is invoked statically with a definition, a tier, `rng` and a factor of 1,
        /// so it must be set before `Make` is called.
        /// </summary>
        private struct AffixPass { public int bad; public System.Reflection.MethodInfo materialize; public System.Random rng; }
        private struct MinePass { public int bad; public Player p; public ItemDrop.ItemData bomb; public GameObject flight; public Vector3 fwd; public List<Character> made; }
        private struct DisenchantPass { public int tested; public List<string> fails; public Inventory inv; public Player p; }
        private struct HarmPass { public int bad; public Player p; }
        private struct ChestScope { public ItemDrop.ItemData chest; }
    /// <summary>
    /// The line is printed on every call, and only a false `ok` bumps the counter.
    /// </summary>
    private static void Bee(string what, bool ok, string got, ref BeekeeperPass a)
    {
        if (!ok)
            a.bad++;
        Line("  beekeeper " + what + ": " + got + (ok ? "" : "  ! FAIL"));
    }

    /// <summary>
    /// Each pass struct has its own overload, so a failure is counted only in the struct the caller
    /// passed. The `LayoutPass` and `AffixPass` overloads put one space before "! FAIL", and the
    /// others put two.
    /// </summary>
    private static void Check(bool ok, string s, ref TallyPass a)
    {
        if (!ok)
            a.bad++;
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }

    private static void Check(bool ok, string s, ref ScorePass a)
    {
        if (!ok)
            a.bad++;
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }

    /// <summary>
    /// `sb` must already exist. Each line goes into the report and is also passed to `Say`.
    /// </summary>
    private static void Note(string s, ref ReportPass a)
    {
        a.sb.AppendLine(s);
        Say(s);
    }

    internal static string Pack(string text)
    {
        // Reaches `BuildCode.Pack` through reflection and prefixes the result with "POV1-", which
        // `Unpack` removes again.
        return "POV1-" + (string)HarmonyLib.AccessTools.Method(typeof(BuildCode), "Pack").Invoke(null, [text]);
    }

    internal static string Unpack(string code)
    {
        // Drops the first five characters without checking them, so it expects a code made by
        // `Pack`.
        return (string)HarmonyLib.AccessTools.Method(typeof(BuildCode), "Unpack").Invoke(null, [code.Substring("POV1-".Length)]);
    }

    private static bool RoundTrips(string text, string name, string author, ref BuildCodePass a)
    {
        if (!BuildCode.TryRead(text, out var b, out _))
            return false;

        // A round trip passes only when path, class, the ordered class nodes, name and author all
        // match the expected build, and the unpacked payload has exactly ten '|' fields, which
        // means nine separators.
        return b.Path == a.b.Path && b.Class == a.b.Class
                                  && b.ClassNodes.SequenceEqual(a.b.ClassNodes)
                                  && b.Name == name && b.Author == author
               && Unpack(text).Split('|').Length == 10;
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal mark whatever the machine locale is.
    /// </summary>
    internal static string C0(float v) => v.ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// At most one decimal place, with a trailing zero dropped. For example, 3.14 gives "3.1" and
    /// 3.0 gives "3".
    /// </summary>
    internal static string C1(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);

    private static void Check(bool ok, string text, ref PickupPass a)
    {
        if (!ok)
            a.bad++;
        Line("  " + text + (ok ? "" : "  ! FAIL"));
    }

    private static int InReach(float reach, ref ReachPass a)
    {
        Conveniences.Around(a.bench.transform.position, reach, a.list);
        // The result is 0, 1 or 2, one point for each of `near` and `far` found in the list.
        return (a.list.Contains(a.near) ? 1 : 0) + (a.list.Contains(a.far) ? 1 : 0);
    }

    internal static Vector3 OnGround(Vector3 at)
    {
        // Leaves the point unchanged when the height probe fails.
        return ZoneSystem.instance.GetSolidHeight(at, out var g, 1000) ? at with { y = g } : at;
    }

    internal static float Hp(Component c)
    {
        if (c == null)
            return 0f;
        // `MineRock5` is tested before the network view check, so it needs no valid view. Each
        // area's health is clamped at zero before summing, and a missing area array gives -1.
        if (c is MineRock5 ore)
            return ore.m_hitAreas == null ? -1f : ore.m_hitAreas.Sum(a => Mathf.Max(0f, a.m_health));
        var view = c.GetComponent<ZNetView>();
        if (view == null || !view.IsValid())
            return 0f;
        // A stored health value wins, and the prefab's `m_health` is the default when none is
        // stored.
        if (c is Destructible wood) return view.GetZDO().GetFloat(ZDOVars.s_health, wood.m_health);
        if (c is MineRock rock)
        {
            var n = 0f;
            // Each area keeps its own "Health" + index key. For example, three unhit areas with
            // `m_health` 50 add up to 150.
            for (var i = 0; i < (rock.m_hitAreas?.Length ?? 0); i++)
                n += view.GetZDO().GetFloat("Health" + i, rock.m_health);
            return n;
        }

        // Any other component type gives -1, which is distinct from 0 for no valid view.
        return -1f;
    }

    private static void Check(bool ok, string text, ref LayoutPass a)
    {
        if (!ok)
            a.bad++;
        Line("  " + text + (ok ? "" : " ! FAIL"));
    }

    private static void Check(bool ok, string s, ref WeaponPass a)
    {
        if (!ok)
            a.bad++;
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }

    /// <summary>The damage share the stats give a weapon prefab, or -1 where there is no such item.</summary>
    private static float WeaponDamage(string id, ref WeaponPass a)
    {
        var it = ObjectDB.instance.GetItemPrefab(id)?.GetComponent<ItemDrop>()?.m_itemData;
        if (it == null)
            return -1f;
        // Only a projectile attack counts as ranged, and that flag picks the affix subjects whose
        // damage share is read.
        var ranged = it.m_shared.m_attack != null && it.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile;
        return a.s.Get(Stat.DamagePct, Subjects.Weapon(WeaponAffixes.For(it, ranged, false, null), false).Slotted());
    }

    private static void Check(bool ok, string s, ref HoldPass a)
    {
        if (!ok)
            a.bad++;
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }

    internal static bool Held(Character ch)
    {
        return ch != null && ch.GetSEMan().HaveStatusEffect(Immobilize.Hash);
    }

    internal static float HeldFor(Character ch)
    {
        var se = ch?.GetSEMan()?.GetStatusEffect(Immobilize.Hash);
        // Gives 0 when the character, its status manager or the effect is missing.
        return se != null ? se.GetRemaningTime() : 0f;
    }

    internal static bool StillAt(Vector3 v, Character c)
    {
        // Compares horizontal distance only, so a fall or a jump on the spot still counts as
        // staying.
        return c != null && Utils.DistanceXZ(c.transform.position, v) < 0.6f;
    }

    /// <summary>The whole number written right after <paramref name="key"/> and a space, or -1.</summary>
    internal static int Number(string probe, string key)
    {
        // Uses the first ordinal match of the key plus a space. For example, Number("tier 12 of
        // 20", "tier") gives 12, and Number("tier x", "tier") gives -1.
        var start = probe.IndexOf(key + " ", StringComparison.Ordinal);
        if (start < 0)
            return -1;
        start += key.Length + 1;
        var end = start;
        while (end < probe.Length && char.IsDigit(probe[end]))
            end++;
        // A digit run too long for an int makes `int.Parse` throw.
        return end <= start ? -1 : int.Parse(probe.Substring(start, end - start));
    }

    /// <summary>The two ends of a "(lo–hi)" range in the text, or -1 for both.</summary>
    internal static (int, int) MinMax(string probe)
    {
        var open = probe.IndexOf('(');
        // Looks for an en dash, so a plain hyphen never matches.
        var dash = probe.IndexOf('–');
        var close = probe.IndexOf(')');
        if (open < 0 || dash < open || close < dash)
            return (-1, -1);
        // A side that does not parse becomes 0, so "(a–7)" gives (0, 7).
        int.TryParse(probe.Substring(open + 1, dash - open - 1), out var lo);
        int.TryParse(probe.Substring(dash + 1, close - dash - 1), out var hi);
        return (lo, hi);
    }

    internal static string Label(string probe)
    {
        // Needs a '(' in the text, and the result keeps any trailing space, as in "Fire (3–7)"
        // giving "Fire ".
        return probe.Substring(0, probe.IndexOf('('));
    }

    internal static float Mean(List<float> l)
    {
        var sum = 0f;
        foreach (var v in l)
            sum += v;
        // An empty list gives 0 instead of dividing by zero.
        return l.Count > 0 ? sum / l.Count : 0f;
    }

    /// <summary>Whether a shot fired from <paramref name="ownerAt"/> counts as a hit on the shell at <paramref name="hitAt"/>.</summary>
    private static bool Hits(Vector3 ownerAt, Vector3 hitAt, Vector3 vdir, ref ShotPass a, ref DomeScope b)
    {
        // The owner is placed both through `RcPut` and by setting its transform directly before
        // the shot is spawned.
        RcPut(a.shooter, ownerAt);
        a.shooter.transform.position = ownerAt;
        // The projectile starts half a unit back along the direction, so the shell point lies just
        // ahead of it.
        var go = Object.Instantiate(a.shotPrefab, hitAt - vdir * 0.5f, Quaternion.LookRotation(vdir));
        var shot = go.GetComponent<Projectile>();
        shot.Setup(a.shooter, vdir * SweepRadius, 0f, new HitData(), null, null);
        // `OnHit` is called directly on the shell instead of waiting for physics, and `m_didHit`
        // is read before the object is destroyed.
        shot.OnHit(b.shell, hitAt, false, -vdir);
        var hit = shot.m_didHit;
        ZNetScene.instance.Destroy(go);
        return hit;
    }

    private static float[] Costs(ref CostPass a, ref BareCostScope b)
    {
        // The order is levitate drain, bow draw stamina, then evasion cost. `Ratio` indexes this
        // array and the `bare` array by the same positions.
        return new[]
        {
            Levitate.DrainPerSecond(Progress.Current.Stats, false),
            ProjectileMods.DrawStaminaPerSecond(a.p, b.bow),
            Evasion.StaminaCost(a.p, Progress.Current.Stats)
        };
    }

    private static float Ratio(float[] now, int i, ref BareCostScope b)
    {
        // The floor of 0.0001 keeps a zero bare cost from dividing by zero. For example, now 3 and
        // bare 2 give 1.5.
        return now[i] / Mathf.Max(0.0001f, b.bare[i]);
    }

    private static StatSet With(Mod[] extra, ref ThrowPass a)
    {
        // Each call builds a fresh set with the throw row first, and the extra mods are added only
        // when there are any.
        var set = new StatSet();
        set.AddAll(new Mod[] { a.throwRow });
        if (extra.Length != 0)
            set.AddAll(extra);
        return set;
    }

    /// <summary>The sorted names of every mesh under <paramref name="root"/>.</summary>
    internal static string Meshes(Transform root)
    {
        if (root == null)
            return "-";
        // Inactive children are included and meshless filters are skipped. Sorting keeps the
        // string independent of hierarchy order.
        return string.Join(",", root.GetComponentsInChildren<MeshFilter>(true)
            .Where(f => f.sharedMesh != null)
            .Select(f => f.sharedMesh.name)
            .OrderBy(n => n)
            .ToArray());
    }

    internal static string Resists(Character c)
    {
        var m = c.GetDamageModifiers(null);
        return $"blunt {m.m_blunt}, slash {m.m_slash}, pierce {m.m_pierce}";
    }

    internal static void Freeze(Character c)
    {
        if (c == null) return;
        // Zeroes all three speeds at once. The AI is turned off only when a `MonsterAI` is
        // present.
        c.m_speed = c.m_runSpeed = c.m_walkSpeed = 0f;
        var ai = c.GetComponent<MonsterAI>();
        if (ai != null)
            ai.enabled = false;
    }

    /// <summary>
    /// `Subject.Construct` always leads the `Overs` list, and any extra subjects follow it in the
    /// order given.
    /// </summary>
    internal static Mod Inc(Stat stat, float v, Form f = Form.Inc, params Subject[] more) => new(stat, v, false)
        { Form = f, Overs = new[] { Subject.Construct }.Concat(more).ToArray() };

    /// <summary>A blank blow run through the crit seam under the context derived from the given tag.</summary>
    internal static HitData Crit(HitTag tag)
    {
        var blow = new HitData();
        var made = HitContext.Derive(tag);
        // `finally` pops the derived context even when `NoCrit` throws, so no context is left on
        // the stack.
        try { CriticalHits.NoCrit(blow); }
        finally { HitContext.Pop(made); }
        return blow;
    }

    private static void Check(bool ok, string s, ref RollPass a)
    {
        if (!ok)
            a.bad++;
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }

    private static ItemDrop.ItemData Rolled(ref RollPass a, string prefab = "SwordIron")
    {
        // Gives null when `Give` returns no item. Otherwise the item is rolled in place with fixed
        // arguments and the pass's `rng`.
        var it = Give(a.p, prefab);
        if (it == null)
            return null;
        LootRoller.Generate(it, 150, ItemRarity.Rare, 0f, a.rng, "selftest", out _);
        return it;
    }

    /// <summary>The affixes of a piece as one line, or a dash where it has none.</summary>
    internal static string Fingerprint(ItemDrop.ItemData it)
    {
        var env = GearEnvelope.Of(it);
        // Each affix reads as "Def:Tier=v1/v2", and affixes are joined by ", ". For example, one
        // affix with mods 5 and 2.5 becomes "…=5/2.5".
        return env == null
            ? "-"
            : string.Join(", ",
                from a in env.Affixes select a.Def + ":" + a.Tier + "=" + string.Join("/", from m in a.Mods select m.Value.ToString("0.##")));
    }

    internal static bool Corrupt(ItemDrop.ItemData it, ItemCorruption.Outcome o, ItemCorruption.Imp imp = ItemCorruption.Imp.None)
    {
        // The forced outcome and imp stay set after the call, so a later roll sees them unless
        // they are reset.
        ItemCorruption.Forced = o;
        ItemCorruption.ForcedImp = imp;
        return RuneActions.Apply("PT_RuneOfCorruption", it, out _, out _, null);
    }

    private static void Check(bool ok, string s, ref CorruptionPass a)
    {
        if (!ok)
            a.bad++;
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }

    internal static int Affixes(ItemDrop.ItemData it)
    {
        var env = GearEnvelope.Of(it);
        return env == null ? 0 : env.Affixes.Count;
    }

    internal static string Prefab(ItemDrop.ItemData it)
    {
        // Uses Unity's object truth test, so a destroyed prefab also gives "?".
        return it?.m_dropPrefab ? it.m_dropPrefab.name : "?";
    }

    private static ItemCorruption.Outcome Roll(ItemDrop.ItemData it, ItemCorruption.Outcome o, ref CorruptionPass a)
    {
        ItemCorruption.Forced = o;
        return ItemCorruption.Corrupt(it, a.rng, true);
    }

    private static float Pct(ItemCorruption.Outcome o, ref OddsPass a)
    {
        // The denominator is fixed at 4000 rolls, so 1000 counts give 25. An outcome that never
        // came up gives 0.
        return (a.counts.TryGetValue(o, out var c) ? c : 0) * 100f / 4000f;
    }

    internal static Vector3 ToGround(Vector3 at)
    {
        return ZoneSystem.instance.GetSolidHeight(at, out var g, 1000) ? at with { y = g } : at;
    }

    private static void Check(bool ok, string text, ref CraftSearchPass a)
    {
        if (!ok)
            a.bad++;
        Line("  " + text + (ok ? "" : "  ! FAIL"));
    }

    internal static IEnumerator ShotOf(string name)
    {
        ScreenCapture.CaptureScreenshot(SelfTest.ntBase + "-craftsearch-" + name + ".png");
        // Waits in real time so that a scaled game clock does not change the delay.
        yield return new WaitForSecondsRealtime(0.6f);
    }

    internal static float Top(RectTransform rt)
    {
        var b = new Vector3[4];
        rt.GetWorldCorners(b);
        // `GetWorldCorners` fills corners as bottom-left, top-left, top-right, bottom-right, so
        // index 1 is the top and index 0 in `Bottom` is the bottom, both in world space.
        return b[1].y;
    }

    internal static float Bottom(RectTransform rt)
    {
        var b = new Vector3[4];
        rt.GetWorldCorners(b);
        return b[0].y;
    }

    internal static IEnumerator TypeSearch(string text)
    {
        CraftCategories.TestField.text = text;
        // Gives the search field 0.2 real seconds to act on the new text before the caller checks
        // it.
        yield return new WaitForSecondsRealtime(0.2f);
    }

    private static void Check(bool ok, string text, ref AffixPass a)
    {
        if (!ok)
            a.bad++;
        Line("  " + text + (ok ? "" : " ! FAIL"));
    }

    private static GearEnvelope.Affix Make(LootCatalog.AffixDef d, string tier, ref AffixPass a)
    {
        return (GearEnvelope.Affix)a.materialize.Invoke(null, [d, d.Tier(tier), a.rng, 1f]);
    }

    internal static float Cap()
    {
        return EnergyShield.Max;
    }

    private static void Check(bool ok, string s, ref ShieldPass a)
    {
        if (!ok)
            a.bad++;
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }

    private static void Check(bool ok, string s, ref MinePass a)
    {
        if (!ok)
            a.bad++;
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }

    private static Vector3 At(ref MinePass a)
    {
        // Falls back to 1.6 units above the feet when the player has no eye transform.
        return a.p.m_eye != null ? a.p.m_eye.position : a.p.transform.position + Vector3.up * 1.6f;
    }

    /// <summary>A mine thrown straight down at the floor under the given spot.</summary>
    private static Projectile Bomb(Vector3 at, ref MinePass a)
    {
        // Fires from `ArenaFlat` above the ground height at the spot, moving straight down at 6
        // units per second.
        at.y = RcGround(at);
        var eye = at + Vector3.up * ArenaFlat;
        return Shoot(a.p, a.bomb, null, a.flight, eye, Vector3.down * 6f);
    }

    /// <summary>A stationary target for the blast.</summary>
    private static Character BlastDummy(Vector3 at, ref MinePass a)
    {
        // Faces back along `-fwd`. With its AI off and 50000 health, it stays in place and
        // survives the blasts being measured.
        var m = RcSpawn("Greyling", at, -a.fwd);
        if (m == null)
            return null;
        var ai = m.GetComponent<MonsterAI>();
        if (ai != null)
            ai.enabled = false;
        m.SetMaxHealth(50000f);
        m.SetHealth(50000f);
        a.made.Add(m);
        return m;
    }

    private static void Clear(ref MinePass a)
    {
        // Only characters with a valid network view are destroyed, but the list is cleared either
        // way.
        foreach (var c in a.made)
            if (c != null && c.m_nview != null && c.m_nview.IsValid())
                ZNetScene.instance.Destroy(c.gameObject);
        a.made.Clear();
        // Loops over a copy, so changes to `Mines.All` during destruction cannot disturb the loop.
        foreach (var m in Mines.All.ToList())
            if (m != null && m.P != null && m.P.m_nview != null && m.P.m_nview.IsValid())
                ZNetScene.instance.Destroy(m.P.gameObject);
    }

    internal static ItemDrop.ItemData LikeFound(GameObject go)
    {
        var it = go.GetComponent<ItemDrop>().m_itemData.Clone();
        it.m_dropPrefab = go;
        it.m_stack = 1;
        // Gives the copy its own dictionary built from the clone's entries, so later writes stay
        // on this item.
        it.m_customData = new Dictionary<string, string>(it.m_customData ?? new Dictionary<string, string>());
        it.m_durability = it.GetMaxDurability();
        return it;
    }

    private static void One(ItemDrop.ItemData it, string what, ref DisenchantPass a)
    {
        // The item counts as tested before any step can fail, and each failure adds one entry and
        // returns early.
        a.tested++;
        var yes = Disenchant.Can(it);
        Disenchant.Returns(it, out var core, out var shards);
        if (!yes) {
            a.fails.Add($"{it.m_dropPrefab.name} [{what}]: Can false (rarity {Rarity.Of(it)}, CanHave {Rarity.CanHave(it)}, stack {it.m_shared.m_maxStackSize}, type {it.m_shared.m_itemType})");
            return;
        }
        if (core + shards <= 0) {
            a.fails.Add(it.m_dropPrefab.name + " [" + what + "]: no dust");
            return;
        }
        if (!a.inv.AddItem(it))
        {
            a.fails.Add(it.m_dropPrefab.name + " [" + what + "]: no room in the bag");
            return;
        }
        // An item that landed in row 0 is moved to the first free cell, scanning rows from 1 left
        // to right. If none is free it goes to (0, 1).
        if (it.m_gridPos.y == 0) {
            var spot = new Vector2i(0, 1);
            var found = false;
            for (var y = 1; y < a.inv.GetHeight() && !found; y++)
            for (var x = 0; x < a.inv.GetWidth(); x++)
                if (a.inv.GetItemAt(x, y) == null) { spot = new Vector2i(x, y); found = true; break; }
            it.m_gridPos = spot;
        }
        var listed = !CraftSalvage.InUse(a.p, it) && Disenchant.Can(it);
        var dust = 0;
        // The callback sums only non-null results with a positive count, so zero or empty returns
        // add no dust.
        var done = Disenchant.Do(a.p, a.inv, it, (res, n) => {
            if (res != null && n > 0)
                dust += n;
        });
        if (!listed || !done || dust <= 0)
            a.fails.Add($"{it.m_dropPrefab.name} [{what}]: listed {listed}, dusted {done}, dust {dust}");
        // Takes the item out of the bag if it is still there, so the next piece starts from the
        // same inventory.
        if (a.inv.ContainsItem(it)) a.inv.RemoveItem(it);
    }

    private static void Check(bool ok, string s, ref DustPass a)
    {
        if (!ok)
            a.bad++;
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }

    /// <summary>The durability multiplier a piece carries over the stock one.</summary>
    internal static float Mult(ItemDrop.ItemData x)
    {
        // The bonuses add to a base of 1. For example, 0.2 from affixes and 0.1 from the maker
        // give 1.3.
        return 1f + DurabilityAffixes.Increased(x) + Crafting.MakersDurability(x);
    }

    private static void Check(bool ok, string s, ref DurabilityPass a)
    {
        if (!ok)
            a.bad++;
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }

    private static void Check(bool ok, string s, ref HarmPass a)
    {
        if (!ok)
            a.bad++;
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }

    /// <summary>What one blow takes off the player's health, a poison tick or a plain hit.</summary>
    private static float Drop(bool tick, bool below, ref HarmPass a)
    {
        var before = ((Character)a.p).GetHealth();
        var blow = new HitData { m_point = ((Character)a.p).GetCenterPoint(), m_dodgeable = false, m_blockable = false };
        // A poison tick goes through `ApplyDamage` with 40 poison, while a plain hit goes through
        // `Damage` with 40 pierce. Both are marked not dodgeable and not blockable.
        if (tick)
        {
            blow.m_hitType = HitData.HitType.Poisoned;
            blow.m_damage.m_poison = 40f;
            ((Character)a.p).ApplyDamage(blow, false, false, HitData.DamageModifier.Normal);
        }
        else
        {
            blow.m_hitType = HitData.HitType.EnemyHit;
            blow.m_damage.m_pierce = 40f;
            ((Character)a.p).Damage(blow);
        }

        return before - ((Character)a.p).GetHealth();
    }

    private static float Rust(ref HarmPass a, ref ChestScope b)
    {
        // Starts from half of the maximum, so the loss from one 100-blunt hit is measured from a
        // known level.
        b.chest.m_durability = b.chest.GetMaxDurability() * 0.5f;
        var was = b.chest.m_durability;
        var hit = new HitData();
        hit.m_damage.m_blunt = 100f;
        a.p.DamageArmorDurability(hit);
        return was - b.chest.m_durability;
    }

    /// <summary>Strikes <paramref name="victim"/> through its own <c>Character.Damage</c> seam and measures
    /// what actually landed, after every hook the mod has put in that path.</summary>
    internal static float Land(Character victim, float amount, Character by, Vector3? dir = null)
    {
        var before = victim.GetHealth();
        var hit = new HitData { m_point = victim.GetCenterPoint(), m_dir = dir ?? Vector3.down };
        hit.m_damage.m_blunt = amount;
        if (by != null)
            hit.SetAttacker(by);
        victim.Damage(hit);
        // Health lost through the whole damage path, including the mod's hooks, for a blunt blow
        // of `amount`. The attacker is set only when `by` is given.
        return before - victim.GetHealth();
    }

    /// <summary>Gives a dummy a deep pool of health.</summary>
    internal static void Tough(Character c)
    {
        if (c == null) return;
        // Sets the scaled maximum before the health, so the 5000 health fits under the new
        // maximum.
        EnemyDifficulty.SetScaledMaxHealth(c, 5000f);
        c.SetHealth(5000f);
    }

    /// <summary>Destroys a fabricated character, claiming it first.</summary>
    internal static void Dispose(Character c)
    {
        if (c == null) return;
        var zdo = c.m_nview;
        if (zdo != null && zdo.IsValid())
        {
            // Ownership is claimed before the destroy call. A missing or invalid network view
            // means nothing happens.
            zdo.ClaimOwnership();
            ZNetScene.instance.Destroy(c.gameObject);
        }
    }

    /// <summary>Sets a character's health to a share of its maximum.</summary>
    internal static void Set(Character c, float share)
    {
        // Writes the value straight into the stored health. For example, a maximum of 200 with
        // share 0.25 stores 50.
        c.m_nview.GetZDO().Set(ZDOVars.s_health, c.GetMaxHealth() * share);
    }

    private static void Check(bool ok, string s, ref DummyPass a)
    {
        if (!ok)
            a.bad++;
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }
}
