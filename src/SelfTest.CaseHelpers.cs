/*
 * Shared helpers for the in-game checks. They stage gem boards by calling GemPlayer.TestSet before
 * the invalidation and refresh calls, copy items from prefabs, build HitData for damage and tool
 * blows, run damage-over-time packets to their end, and read damage numbers from tooltip probes.
 * Results go out through Line. Each case-specific Report overload adds a FAIL tag and increments
 * the bad count of a case struct passed by ref, so the caller's tally changes in place. The
 * waiting helpers are coroutines the caller must yield. They poll static counters such as the
 * raven pool or the spearman's series count until a time limit passes.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PassiveTree.Gems;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
        // Closure state of the local checks below.
        private struct ArenaCase { public int bad; }
        private struct AuraCase { public int bad; }
        private struct Bn { public int bad; public System.Random rng; }
        private struct BoardCase { public int bad; }
        private struct ChestCase { public int bad; }
        private struct ClutterCase { public int bad; }
        private struct CrowdCase { public int bad; }
        private struct DropCase { public int bad; }
        private struct ForgeCase { public int bad; }
        private struct GemCase { public int bad; }
        private struct HitCase { public int bad; }
        private struct HoverCase { public int bad; }
        private struct LootCase { public int bad; }
        private struct MinionCase { public int bad; }
        private struct PieceCase { public int bad; }
        private struct PreviewCase { public int bad; }
        private struct RavenCase { public int bad; }
        private struct ShapeCase { public int bad; }
        private struct ShedCase { public int bad; }
        private struct SpearCase { public int bad; }
        private struct SpeedCase { public int bad; }
        private struct SpellCase { public int bad; }
        private struct TableCase { public int bad; }
        private struct TerrainCase { public int bad; }
        private struct TierCase { public int bad; }
        private struct TurretCase { public int bad; }
        private struct RollCase { public int bad; public int topSeen; public System.Random rng; }
        private struct TrollCase { public int bad; public Character troll; }
        private struct StaggerCase { public HarmonyLib.AccessTools.FieldRef<Character, float> stag; }
        private struct WearCase { public int bad; public GameObject obj; }
        private struct Wd { public ZDO zdo; public WearNTear wear; }
        private struct Cw { public int bad; public Player p; public List<GameObject> made; }
        private struct Rp { public GameObject root; }
        private struct Rd { public Player p; }
        private struct DropsCase { public CharacterDrop cd; }
        private struct Cst { public (string, string) pair; }
        private struct Cu { public GameObject pf; }
        private struct Aw { public Vector3 at; public float r2; }
    /// <summary>Put one board in play: the gem under test, plus an optional support gem. An Aura gem is toggled on.</summary>
    internal static System.Collections.IEnumerator Apply(string id, string support = null)
    {
        // Each tuple pairs the id of a node returned by GbAt with the gem placed there; the tested
        // gem always takes the (0, 0) node and a support, when given, takes (1, 0).
        BoardState b = support == null
            ? GbBoard((GbAt(0, 0).Id, id))
            : GbBoard((GbAt(0, 0).Id, id), (GbAt(1, 0).Id, support));
        // A gem id the catalog does not know yields null here, so the board is still installed but
        // nothing is toggled on.
        if (GemCatalog.Find(id)?.Role == Role.Aura) b.On.Add(GbAt(0, 0).Id);
        // Board uses the same order: install the board first, then the Invalidate and
        // SchemeChanged calls; Apply also refreshes AltAttacks.
        GemPlayer.TestSet(b);
        GemPlayer.Invalidate();
        GemRuntime.SchemeChanged();
        AltAttacks.Refresh();
        // The board is already installed before this wait, so the wait only delays when the
        // caller's coroutine resumes.
        yield return W(ArenaBumpsMax);
    }

    /// <summary>The board node an entry sits on.</summary>
    internal static Gems.Node NodeOf(string id) => GemPlayer.Scheme.Nodes.Values.FirstOrDefault(n => n.Def.Id == id);

    /// <summary>Wait until no raven is away, at most a raven round trip plus eight seconds.</summary>
    internal static System.Collections.IEnumerator Settled()
    {
        // Time.time is scaled game time, so the limit counts game seconds; for example, a round
        // trip of 4 gives a 12-second cap.
        float t0 = Time.time;
        // The loop ends silently either way, so a caller that needs to know must check Away itself
        // afterwards.
        while (Ravens.RavenPool.Away > 0 && Time.time - t0 < Ravens.RavenPool.CloakRoundTrip + 8f)
            yield return null;
    }

    /// <summary>
    /// Unlike the Report overloads, this one changes no count itself; it returns 1 on a failure
    /// for the caller to add.
    /// </summary>
    internal static int Ok(bool ok, string s) { Line("  " + s + (ok ? "" : "  ! FAIL")); return ok ? 0 : 1; }

    /// <summary>Pass- or fail-tagged check line; failures bump the run's bad count.</summary>
    private static void Check(bool ok, string s, ref BoardCase run) { if (!ok) run.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

    /// <summary>Resolve the character a net round trip reported; null when it is not found.</summary>
    internal static Character Resolve(NetQAResult r)
    {
        // ZDOID.None short-circuits to null without a scene lookup; an object found without a
        // Character component also gives null.
        GameObject go = r.Id == ZDOID.None ? null : ZNetScene.instance.FindInstance(r.Id);
        return go != null ? go.GetComponent<Character>() : null;
    }

    /// <summary>One board: exactly these gems.</summary>
    internal static System.Collections.IEnumerator Board(params (string Gem, string Parent)[] gems)
    {
        // This replaces the whole board with exactly the given pairs, so a gem from an earlier
        // board does not carry over.
        GemPlayer.TestSet(GbBoard(gems));
        GemPlayer.Invalidate();
        GemRuntime.SchemeChanged();
        // WaitForSeconds uses scaled time, so the half second stretches if the game's time scale
        // is lowered.
        yield return new WaitForSeconds(0.5f);
    }

    /// <summary>Pass- or fail-tagged raven-count line.</summary>
    internal static void Expect(string label, int expected)
        => Line(string.Format("  {0}: {1} ravens (expected {2})", label, Ravens.RavenPool.Total, expected)
            + (Ravens.RavenPool.Total == expected ? "" : "  ! FAIL"));

    /// <summary>Run a step's spell effect with 20 lightning damage: the tar barrel through NewSpells, everything else through DropSpells.</summary>
    // The state the spell and forge helpers below read: the player, the step's skill, the spell event, the rock struck.
    private struct DropEnv { public Player p; }
    private struct Step { public string skill; }
    private struct StepCtx { public PassiveTree.Gems.Node effect; public GemEvent ev; }
    private struct Rc { public GameObject rock; public Player p; }

    private static void Drop(ref DropEnv e, ref Step step, ref StepCtx sc)
    {
        // Both branches get the same 20 lightning damage and use the event's own position as the
        // target point.
        var dt = new HitData.DamageTypes { m_lightning = 20f };
        // The match on the skill id is exact and case-sensitive; any other id, including a near
        // spelling, goes to DropSpells.
        if (step.skill == "spell-tar-barrel") NewSpells.Run(sc.effect, sc.ev, e.p, true, dt, sc.ev.Pos);
        else DropSpells.Run(sc.effect, sc.ev, e.p, true, dt, sc.ev.Pos);
    }

    /// <summary>
    /// GetComponentsInChildren also returns colliders on e.rock itself, and only enabled ones on
    /// active objects are counted.
    /// </summary>
    private static int Colliders(ref Rc e)
        => e.rock.GetComponentsInChildren<Collider>().Count(c => c.enabled && c.gameObject.activeInHierarchy);

    /// <summary>A pickaxe hit on the given collider: 30 pickaxe damage at tool tier 4, dealt by the test's player.</summary>
    private static HitData ForgeBlow(Collider c, ref Rc e)
    {
        // Aiming at the collider's bounds centre ties the hit point to that specific collider, and
        // m_hitCollider names it.
        var h = new HitData { m_point = c.bounds.center, m_hitCollider = c };
        h.m_damage.m_pickaxe = 30f;
        h.m_toolTier = 4;
        h.SetAttacker(e.p);
        return h;
    }

    /// <summary>World point to the root's local space.</summary>
    private static Vector3 LocalOf(Vector3 w, ref Rp e)
        => e.root.transform.InverseTransformPoint(w);

    /// <summary>
    /// Unlike the other overloads, this one marks a pass with " OK" as well as tagging a failure.
    /// </summary>
    private static void Report(bool ok, string text, ref PieceCase run)
    {
        if (!ok) run.bad++;
        Line("  " + text + (ok ? " OK" : " ! FAIL"));
    }

    /// <summary>The passive's status effect as it currently stands, or null if none is applied.</summary>
    private static SE_Stats Effect(ref Rd e) => e.p.GetSEMan()?.GetStatusEffect(SE_PassiveTree.Hash) as SE_Stats;

    /// <summary>The gems a copy of the prefab's item grants.</summary>
    internal static List<GemDef> GrantedGems(GameObject obj)
    {
        // The prefab's item data is cloned, so the test hands GemsOf a separate ItemData and does
        // not change the prefab's own item data object.
        var item = obj.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = obj;
        return ItemGrants.GemsOf(item);
    }

    /// <summary>
    /// This and the Report and Ok overloads that follow share one pattern: count a failure into
    /// run.bad, then print the indented line with the FAIL tag.
    /// </summary>
    private static void Report(bool ok, string text, ref GemCase run)
    {
        if (!ok) run.bad++;
        Line("  " + text + (ok ? "" : " ! FAIL"));
    }

    private static void Report(bool ok, string text, ref DropCase run)
    {
        if (!ok) run.bad++;
        Line("  " + text + (ok ? "" : " ! FAIL"));
    }

    private static void Report(bool ok, string text, ref WearCase run)
    {
        if (!ok) run.bad++;
        Line("  " + text + (ok ? "" : " ! FAIL"));
    }

    /// <summary>
    /// Health is read from the zdo; when the health key is absent, the component's own m_health is
    /// the fallback.
    /// </summary>
    private static float Hp(ref Wd e) => e.zdo.GetFloat(ZDOVars.s_health, e.wear.m_health);

    private static HitData Blow(Character who, ref WearCase e)
    {
        // The blow deals 10 generic damage at the object's position with tool tier 100 and is
        // attributed to who.
        var h = new HitData { m_point = e.obj.transform.position, m_toolTier = 100 };
        h.m_damage.m_damage = 10f;
        h.SetAttacker(who);
        return h;
    }

    private static void Report(bool ok, string s, ref HitCase run)
    {
        if (!ok) run.bad++;
        Line("  " + s + (ok ? "" : " ! FAIL"));
    }

    /// <summary>Wood held in all live, active registered chests.</summary>
    internal static int WoodInStore()
    {
        // Registry.Live fills a new list on each call; null entries and inactive objects are
        // skipped.
        int n = 0;
        foreach (var c in Registry.Live(Registry.Chests, new List<Container>()).Where(c => c != null && c.gameObject.activeInHierarchy))
            n += c.GetInventory()?.CountItems("$item_wood", -1, true) ?? 0;
        return n;
    }

    private static void Report(bool ok, string text, ref ChestCase run)
    {
        if (!ok) run.bad++;
        Line("  " + text + (ok ? "" : " ! FAIL"));
    }

    /// <summary>
    /// Each drop becomes name:min:max:chance:levelMultiplier joined by ';', so two tables compare
    /// equal only with the same entries in the same order; the floats are formatted in the current
    /// culture.
    /// </summary>
    private static string List(ref DropsCase e)
        => string.Join(";", e.cd.m_drops.Select(d => $"{d.m_prefab.name}:{d.m_amountMin}:{d.m_amountMax}:{d.m_chance}:{d.m_levelMultiplier}"));

    private static void Ok(bool ok, string text, ref LootCase run)
    {
        if (!ok) run.bad++;
        Line("  " + text + (ok ? "" : " ! FAIL"));
    }

    private static void Report(bool ok, string text, ref TableCase run)
    {
        if (!ok) run.bad++;
        Line("  " + text + (ok ? "" : " ! FAIL"));
    }

    private static void Report(bool ok, string s, ref Cw run)
    {
        if (!ok) run.bad++;
        Line("  " + s + (ok ? "" : " ! FAIL"));
    }

    private static GameObject Spawn(string id, float x, ref Cw e)
    {
        var prefab = ZNetScene.instance.GetPrefab(id);
        // The offset uses world axes, not the player's facing: 8 units along world forward,
        // shifted x along world right.
        var go = Object.Instantiate(prefab, e.p.transform.position + Vector3.forward * 8f + Vector3.right * x, Quaternion.identity);
        // Each spawned object is recorded in e.made, so the caller has a list of what it created.
        e.made.Add(go);
        return go;
    }

    private static void Report(bool ok, string text, ref AuraCase run)
    {
        if (!ok) run.bad++;
        Line("  " + text + (ok ? "" : " ! FAIL"));
    }

    private static void Report(bool ok, string text, ref RavenCase run)
    {
        if (!ok) run.bad++;
        Line("  " + text + (ok ? "" : " ! FAIL"));
    }

    private static void Report(bool ok, string text, ref SpellCase run)
    {
        if (!ok) run.bad++;
        Line("  " + text + (ok ? "" : " ! FAIL"));
    }

    private static void Report(bool ok, string s, ref MinionCase run)
    {
        if (!ok) run.bad++;
        Line("  " + s + (ok ? "" : " ! FAIL"));
    }

    private static void Report(bool ok, string text, ref ArenaCase run)
    {
        if (!ok) run.bad++;
        Line("  " + text + (ok ? "" : " ! FAIL"));
    }

    private static void Report(bool ok, string text, ref ShedCase run)
    {
        if (!ok) run.bad++;
        Line("  " + text + (ok ? "" : " ! FAIL"));
    }

    private static void Report(bool ok, string text, ref SpearCase run)
    {
        if (!ok) run.bad++;
        Line("  " + text + (ok ? "" : " ! FAIL"));
    }

    /// <summary>The vector with its vertical component dropped.</summary>
    internal static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

    private static void Report(bool ok, string text, ref TerrainCase run)
    {
        if (!ok) run.bad++;
        Line("  " + text + (ok ? "" : " ! FAIL"));
    }

    private static void Report(bool ok, string s, ref ClutterCase run)
    {
        if (!ok) run.bad++;
        Line("  " + s + (ok ? "" : " ! FAIL"));
    }

    private static void Report(bool ok, string s, ref CrowdCase run)
    {
        if (!ok) run.bad++;
        Line("  " + s + (ok ? "" : " ! FAIL"));
    }

    private static void Report(bool ok, string text, ref Bn run)
    {
        if (!ok) run.bad++;
        Line("  " + text + (ok ? "" : " ! FAIL"));
    }

    /// <summary>Pin one affix onto the item at its T5 tier, or its first tier when there is no T5.</summary>
    private static GearEnvelope.Affix Pin(ItemDrop.ItemData item, string id, ref Bn env)
    {
        // Find's result is used without a null check, so the id must exist in the catalog and have
        // at least one tier.
        var d = LootCatalog.Find(id);
        var tier = d.Tiers.Find(t => t.Id == "T5") ?? d.Tiers[0];
        var a = LootRoller.Rematerialize(d, tier, ItemTags.Of(item), env.rng);
        // The written envelope lists only this one affix, at item level 200, with a fixed guid and
        // origin.
        new GearEnvelope { Guid = "speed-test", Origin = "selftest", ItemLevel = 200, Affixes = { a } }.Write(item);
        return a;
    }

    private static void Report(bool ok, string text, ref SpeedCase run)
    {
        if (!ok) run.bad++;
        Line("  " + text + (ok ? "" : " ! FAIL"));
    }

    /// <summary>A stack of two of the prefab's item; the bonus variant carries the pair's custom-data key set to "0.3".</summary>
    private static ItemDrop.ItemData BonusPair(bool bonus, ref Cst env, ref Cu c)
    {
        var item = c.pf.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = c.pf;
        // The stack is set to two whether or not the bonus key is written, so the two variants
        // differ only in custom data.
        item.m_stack = 2;
        if (bonus) item.m_customData[env.pair.Item2] = "0.3";
        return item;
    }

    private static void Report(bool ok, string s, ref TurretCase run)
    {
        if (!ok) run.bad++;
        Line("  " + s + (ok ? "" : " ! FAIL"));
    }

    private static void Report(bool ok, string text, ref HoverCase run)
    {
        if (!ok) run.bad++;
        Line("  " + text + (ok ? "" : " ! FAIL"));
    }

    /// <summary>
    /// This overload puts the verdict first as a fixed-width prefix instead of tagging the end of
    /// the line.
    /// </summary>
    private static void Report(bool ok, string what, ref TierCase run)
    {
        if (!ok) run.bad++;
        Line("  " + (ok ? "OK   " : "FAIL ") + what);
    }

    /// <summary>Run one damage-over-time packet to its end in 0.05s steps; returns the damage dealt and the time it took.</summary>
    internal static float Drain(float dps, float seconds, out float ticks)
    {
        // Only Dps and Left are set on the packet; the rest keep their defaults.
        var packet = new DamagingAilments.Packet { Dps = dps, Left = seconds };
        float total = 0f;
        ticks = 0f;
        // The 10000-step limit caps the run at 500 simulated seconds, even if Left never reaches
        // zero.
        for (int i = 0; i < 10000 && packet.Left > 0f; i++)
        {
            DamagingAilments.Accrue(packet, 0.05f, 1f);
            // Owed is collected and then zeroed at each step, so damage from one step is never
            // counted again at the next.
            total += packet.Owed;
            packet.Owed = 0f;
            // ticks counts simulated time, not steps; for example, a packet that runs out after 60
            // steps reports 3 seconds, give or take float rounding.
            ticks += 0.05f;
        }
        return total;
    }

    /// <summary>A copy of an item prefab with empty custom data. Null when absent.</summary>
    internal static ItemDrop.ItemData Item(string id)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(id);
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        // A missing prefab and a prefab without an ItemDrop both return null.
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        // Replacing the dictionary drops any custom data the prefab carried; Donor and ItemCopy
        // keep it.
        item.m_customData = new Dictionary<string, string>();
        return item;
    }

    /// <summary>The hover text of an affix's mods at its T3 tier's maximum (first tier when there is no T3, 10 without tiers).</summary>
    internal static string PinnedHover(LootCatalog.AffixDef def)
    {
        // A def with no tiers leaves tier null, which makes the base value 10 below.
        var tier = def.Tiers.FirstOrDefault(t => t.Id == "T3") ?? def.Tiers.FirstOrDefault();
        var lines = new List<string>();
        foreach (var m in def.Mods)
        {
            // The base value is the tier maximum times the template's scale; for example, a
            // maximum of 20 and a scale of 0.5 give 10.
            var mod = new Mod(m.Stat, (tier?.Max ?? 10f) * m.Scale, false) { Form = m.Form, Overs = m.Overs };
            if (m.HasShape)
            {
                var sh = m.Shape;
                mod.Gates = sh.Gates;
                mod.From = sh.From;
                mod.Source = sh.Source;
                mod.Per = sh.Per;
                mod.Count = sh.Count;
                mod.Cooldown = sh.Cooldown;
                mod.Cap = sh.Cap;
                // The shape's subjects are used only when the template gives none of its own, so
                // the template's own list takes precedence.
                if (mod.Overs == null || mod.Overs.Length == 0) mod.Overs = sh.Overs;
            }
            lines.Add(StatText.DescribeMod(mod));
        }
        // The mods appear in the def's order, joined by a comma and a space.
        return string.Join(", ", lines.ToArray());
    }

    /// <summary>A copy of an item prefab, custom data as the prefab has it. Null when absent.</summary>
    internal static ItemDrop.ItemData Donor(string id)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(id);
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        return item;
    }

    /// <summary>False for ids in the "caster." and "weapon." families.</summary>
    internal static bool Castable(string id) => !id.StartsWith("caster.") && !id.StartsWith("weapon.");

    /// <summary>
    /// Up to four decimals in invariant culture: 2 gives "2", 1.5 gives "1.5", and 0.123456 gives
    /// "0.1235".
    /// </summary>
    internal static string F(float v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>A copy of an item prefab. Null when absent.</summary>
    internal static ItemDrop.ItemData ItemCopy(string id)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(id);
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        return item;
    }

    /// <summary>Number of distinct groups among the affixes of one place.</summary>
    internal static int DepthOf(IEnumerable<LootCatalog.AffixDef> list, LootCatalog.Place pl)
        => list.Where(d => d.Place == pl).Select(d => d.Group).Distinct().Count();

    /// <summary>
    /// A template counts as a minion mod when Subject.Minion appears in its own subjects or in its
    /// shape's subjects.
    /// </summary>
    internal static bool Minion(LootCatalog.ModTemplate m)
        => (m.Overs != null && System.Array.IndexOf(m.Overs, Subject.Minion) >= 0)
            || (m.HasShape && m.Shape.Overs != null && System.Array.IndexOf(m.Shape.Overs, Subject.Minion) >= 0);

    private static void Report(bool ok, string s, ref ShapeCase run)
    {
        if (!ok) run.bad++;
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }

    /// <summary>Whether the catalog's tier of an affix has exactly this min and max.</summary>
    internal static bool TierIs(string id, string tier, float min, float max)
    {
        // An unknown affix or tier gives null and so false; Approximately allows only float
        // rounding error, not a tolerance.
        var t = LootCatalog.Find(id)?.Tier(tier);
        return t != null && Mathf.Approximately(t.Min, min) && Mathf.Approximately(t.Max, max);
    }

    /// <summary>A single copy of an item prefab with empty custom data.</summary>
    internal static ItemDrop.ItemData FreshCopy(string prefab)
    {
        var obj = ObjectDB.instance.GetItemPrefab(prefab);
        // Unlike Item, there is no branch for an absent prefab; the prefab must exist.
        var item = obj.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = obj;
        item.m_stack = 1;
        item.m_customData = new Dictionary<string, string>();
        return item;
    }

    /// <summary>Go through an item's affixes: count those on a reserved tier, and fail and print each closed one.</summary>
    private static void Audit(ItemDrop.ItemData it, string how, ref RollCase run)
    {
        var env = GearEnvelope.Of(it);
        // An item without an envelope adds nothing to either count.
        if (env == null) return;
        foreach (var affix in env.Affixes)
        {
            // Affixes on a reserved tier are counted without failing; only affixes that Closed
            // reports count as bad.
            if (TierNames.Reserved(affix.Tier)) run.topSeen++;
            if (Closed(affix))
            {
                run.bad++;
                Line("    " + how + " gave " + affix.Def + ":" + affix.Tier);
            }
        }
    }

    /// <summary>Give the item an empty level-9999 envelope and the given rarity.</summary>
    private static void Stamp(ItemDrop.ItemData it, ItemRarity r, ref RollCase run)
    {
        // The guid draws on run.rng, so each stamped item gets its own id within a run.
        new GearEnvelope { Guid = "at" + run.rng.Next().ToString(), Origin = "selftest", ItemLevel = 9999 }.Write(it);
        // The envelope is written first and the rarity is set after it, on the same item.
        Rarity.Set(it, r);
    }

    private static void Report(bool ok, string s, ref TrollCase run)
    {
        if (!ok) run.bad++;
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }

    /// <summary>
    /// The bound is inclusive, unlike Near, whose check is strict.
    /// </summary>
    internal static bool Within(float a, float b, float eps) => Mathf.Abs(a - b) <= eps;

    internal static DamagingAilments.Packet MakePacket(long from, Subject k, float dps, float left)
        => new DamagingAilments.Packet { FromId = from, Kind = k, Dps = dps, Left = left };

    /// <summary>Heal the troll, clear its stagger, then deal 20 poison (a tick) or 20 blunt (a hit); returns the health lost and the stagger built up.</summary>
    private static (float, float) Stagger(bool tick, ref TrollCase run, ref StaggerCase s)
    {
        // Full health and zero stagger before the hit mean the returned pair measures this one hit
        // alone.
        run.troll.SetHealth(run.troll.GetMaxHealth());
        s.stag(run.troll) = 0f;
        float before = run.troll.GetHealth();
        var hit = new HitData
        {
            m_point = run.troll.GetCenterPoint(),
            m_staggerMultiplier = 1f,
            m_hitType = tick ? HitData.HitType.Poisoned : HitData.HitType.PlayerHit
        };
        if (tick) hit.m_damage.m_poison = 20f;
        else hit.m_damage.m_blunt = 20f;
        // The hit goes through ApplyDamage with the Normal damage modifier.
        run.troll.ApplyDamage(hit, false, false, HitData.DamageModifier.Normal);
        // For example, a troll at 1000 left at 985 with stagger 12 gives (15, 12).
        return (before - run.troll.GetHealth(), s.stag(run.troll));
    }

    private static void Report(bool ok, string text, ref PreviewCase run)
    {
        if (!ok) run.bad++;
        Line("  " + text + (ok ? "" : "  ! FAIL"));
    }

    private static void Report(bool ok, string text, ref ForgeCase run)
    {
        if (!ok) run.bad++;
        Line("  " + text + (ok ? "" : " ! FAIL"));
    }

    /// <summary>
    /// The localized name is what preview lines carry, so raw token names would never match.
    /// </summary>
    internal static string NameOf(ItemDrop.ItemData it) => Localization.instance.Localize(it.m_shared.m_name);

    /// <summary>How many plain preview lines name this item.</summary>
    internal static int PreviewCount(ItemDrop.ItemData it)
        => Preview.Lines.Count(l => l.Rows == null && !l.Note && l.Name == NameOf(it));

    /// <summary>Parse a damage probe into its base number and signed slot modifier; (-1, 0) when it states no damage.</summary>
    internal static (int, int) DamageProbe(string probe)
    {
        // The first pattern requires the probe to start with "total N", optionally followed by a
        // space, a plus or a Unicode minus sign, and a second number.
        System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(
            probe ?? "",
            @"^total (\d+)(?: ([+−])(\d+))?");
        if (!m.Success)
            m = System.Text.RegularExpressions.Regex.Match(probe ?? "", @"\| \w+ (\d+)(?: ([+−])(\d+))?");
        if (!m.Success) return (-1, 0);
        // A suffix written with an ASCII hyphen does not match the sign group, so that part is
        // ignored and the modifier is 0; "total 45 −3" gives (45, −3), "| Slash 30 +5" gives (30,
        // 5), and null gives (−1, 0).
        int slot = m.Groups[3].Success
            ? int.Parse(m.Groups[3].Value) * (m.Groups[2].Value == "+" ? 1 : -1)
            : 0;
        return (int.Parse(m.Groups[1].Value), slot);
    }

    /// <summary>An item's probed damage (base plus slot) scaled by its skill's centre; -1 when the item states no damage.</summary>
    internal static float BaseHover(ItemDrop.ItemData it)
    {
        var (b, slot) = DamageProbe(UI.ItemTooltip.DamageProbe(it));
        // The base plus the slot is multiplied by the skill's centre; for example, (45, −3) with a
        // centre of 1.2 gives 50.4. With no current progress, null stats are passed.
        return b >= 0 ? (b + slot) * StatText.SkillCenter(it.m_shared.m_skillType, Progress.Current?.Stats, it) : -1f;
    }

    /// <summary>
    /// The bound is inclusive, the same as Within.
    /// </summary>
    internal static bool Eq(float a, float b, float d) => Mathf.Abs(a - b) <= d;

    /// <summary>
    /// Only the squared length after RcFlat is compared with e.r2, so e.r2 must hold the radius
    /// squared.
    /// </summary>
    private static bool Near(Vector3 v, ref Aw e) => RcFlat(v - e.at).sqrMagnitude <= e.r2;

    /// <summary>Destroy a character through the scene, when it has a valid net view.</summary>
    internal static void Despawn(Character c)
    {
        // Null characters and characters without a valid net view are left alone, so calling this
        // twice is harmless.
        if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return;
        ZNetScene.instance.Destroy(c.gameObject);
    }

    /// <summary>Wait until the spearman's next series has fired, or give up after 1.5 seconds.</summary>
    internal static System.Collections.IEnumerator AwaitSeries(int before)
    {
        // Time adds up from Time.deltaTime; the wait ends as soon as SeriesMade differs from the
        // count the caller passed.
        for (float t = 0; t < 1.5f && ArenaSpearman.SeriesMade == before; t += Time.deltaTime) yield return null;
    }

    /// <summary>The distinct entries recorded for one cue, comma-joined; empty when none.</summary>
    internal static string Cues(EchoFx.Cue c) => EchoFx.Seen.TryGetValue(c, out var v) && v.Count > 0 ? string.Join(",", v.Distinct()) : "";

    /// <summary>Clear the cue recording.</summary>
    internal static void Reset() => EchoFx.Seen.Clear();

    /// <summary>Mean damage per hit the spearman has taken.</summary>
    internal static float MeanHit() => ArenaSpearman.DamageHits > 0 ? ArenaSpearman.DamageSum / ArenaSpearman.DamageHits : 0f;
}
