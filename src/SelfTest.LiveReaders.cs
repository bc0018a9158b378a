/*
 * Static helpers for the self-test, which read live game state, drive it, and print one indented
 * verdict line per check. Each Check overload takes a pass flag and a message, adds one to the bad
 * count of the struct the caller passes by ref, and prints the line through Line. Verdict and
 * FxVerdict count into the shared qbad instead, and the ratio checks hand their verdict to Ac.
 * Other helpers read characters by network id, rock and piece health, stat totals, gem schemes and
 * ballistas, or act on the world by killing, moving, placing pieces and hardening rocks.
 * AwaitPosition and WaitUntil are coroutines that poll until a time limit, so callers must run
 * them as coroutines and read the world again afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gems;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Everything that can be checked without a character: the data files, the arithmetic, the rules
    /// as they bear on unlocking talents. Run with <c>povselftest</c>.</summary>
    public static partial class SelfTest
    {
        // Closure state of the local checks below, as the decompiler split them out.
        private class bjf { public Player p; }
        private struct azi { public int bad; }
        private struct azy { public int bad; }
        private struct bat { public int bad; }
        private struct bfs { public int bad; }
        private struct bfx { public int bad; }
        private struct bgj { public int bad; }
        private struct bgn { public int bad; }
        private struct bgp { public Player p; }
        private struct bgs { public int bad; public ZoneSystem zs; public Player p; public Rigidbody body; }
        private struct bhb { public Player p; public ItemDrop.ItemData xbow; public Piece piece; }
        private class bhj { public int open; }
        private struct bhm { public GameObject pf; }
        private struct bis { public float total; }
        private struct biy { public int bad; }
        private struct biz { public Player p; public Cell cF; }
        private struct bja { public GemInstance fireball; }
        private struct bjg { public Cell c0, c1; public ItemDrop.ItemData staff; }
        private struct bjh { public int bad; }
        private struct bjk { public System.Text.StringBuilder sb; }
        private struct bkk { public ZNetScene scene; public GameObject pole; }
        private struct bkl { public ZNetView view; }
        private struct bkv { public BuildCode.Build b; }
        private struct blq { public CraftingStation bench; public List<Container> list; public Container near, far; }
        private sealed partial class blp { public int bad; }
        private struct bly { public int bad; }
        private struct bma { public int bad; public StatSet s; }
        internal static Character CharacterOf(ZDOID id)
        {
            // ZDOID.None returns null without touching the scene, and Unity's bool conversion on
            // the found object turns a destroyed instance into null too.
            GameObject m = id != ZDOID.None ? ZNetScene.instance.FindInstance(id) : null;
            return m ? m.GetComponent<Character>() : null;
        }


        /// <summary>
        /// Polls every 0.1 s until the character exists and, when res.At is not zero, stands near
        /// it. A zero At means only existence is awaited. It never counts a failure; it only prints
        /// where each side has the body and how long the wait took.
        /// </summary>
        internal static IEnumerator AwaitPosition(NetQAResult res)
        {
            var c = CharacterOf(res.Id);
            // t0 is taken once, so the printed time covers the whole wait, including the first
            // lookup.
            float t0 = Time.time;
            // wait up to six seconds for the body to turn up within 0.6 m of where B has it
            while (Time.time - t0 < 6f && (c == null || (res.At != Vector3.zero && Vector3.Distance(c.transform.position, res.At) > 0.6f)))
            { yield return W(0.1f); c = CharacterOf(res.Id); }
            // Prints "nowhere" when the body never arrived within the limit.
            Line($"  {res.Id}: B has it at {res.At.ToString("F1")}, this client at "
                 + $"{(c != null ? c.transform.position.ToString("F1") : "nowhere")} after {Time.time - t0:0.0} s");
        }

        /// <summary>
        /// The Unity bool check makes a destroyed last target read "none" as well as an unset one.
        /// </summary>
        internal static string LastSpearTarget() => ArenaSpearman.LastTarget ? $"{ArenaSpearman.LastTarget.m_name} {ArenaSpearman.LastTarget.GetZDOID()}" : "none";

        /// <summary>
        /// A false ok raises a.bad through the ref, so the caller sees the new count after the call
        /// returns. The line is printed either way, with the fail marker appended only on failure.
        /// </summary>
        private static void Check(bool ok, string text, ref SelfTest.azi a)
        {
            if (!ok) a.bad = a.bad + 1;
            Line($"  {text}{(ok ? "" : " ! FAIL")}");
        }

        private static void Check(bool ok, string s, ref SelfTest.azy a)
        {
            if (!ok) a.bad = a.bad + 1;
            Line($"  {s}{(ok ? "" : "  ! FAIL")}");
        }

        /// <summary>One verdict line. A failure is counted as well as printed.</summary>
        private static void Check(bool ok, string s, ref SelfTest.bat a)
        {
            if (!ok) a.bad = a.bad + 1;
            Line($"  {s}{(ok ? "" : "  ! FAIL")}");
        }

        /// <summary>The combat damage of an item prefab's base damages, as Ascension counts it.</summary>
        internal static float AscendedDamage(string id) =>
            Loot.ItemAscension.CombatDamage(ObjectDB.instance.GetItemPrefab(id).GetComponent<ItemDrop>().m_itemData.m_shared.m_damages);

        /// <summary>
        /// Verdict and FxVerdict both add into the one static qbad, so their failures share a
        /// single total, unlike the per-test structs of Check.
        /// </summary>
        internal static void Verdict(bool ok, string s) { if (!ok) qbad++; Line($"  {s}{(ok ? "" : "  ! FAIL")}"); }
        internal static void FxVerdict(bool ok, string s) { if (!ok) qbad++; Line($"  {s}{(ok ? "" : "  ! FAIL")}"); }

        /// <summary>After <paramref name="from"/>, the recorder saw one of the expected effects; either way
        /// what was expected and what was seen are spelled out.</summary>
        internal static void ExpectFx(string what, int from, params string[] expect)
        {
            // Since(from) gives the effect names recorded after the mark. A pass needs some seen
            // name to start with some expected prefix: an expected "slam" matches a seen
            // "slam_large".
            List<string> seen = AscFxRec.Since(from);
            // Only the first 14 seen names go into the message, but the match looks at all of
            // them.
            FxVerdict(expect.Any(e => seen.Any(n => n.StartsWith(e))),
                what + ": fx expected one of [" + string.Join(", ", expect) + "], seen [" + string.Join(", ", seen.Take(14)) + "]; sizes: " + AscFxRec.Sizes(from));
        }

        private static void Check(bool ok, string t, ref SelfTest.bfs a)
        {
            if (!ok) a.bad = a.bad + 1;
            Line($"  {t}{(ok ? "" : "  ! FAIL")}");
        }

        private static void Check(bool ok, string t, ref SelfTest.bfx a)
        {
            if (!ok) a.bad = a.bad + 1;
            Line($"  {t}{(ok ? "" : "  ! FAIL")}");
        }

        private static void Check(bool ok, string text, ref SelfTest.bgj a)
        {
            if (!ok) a.bad = a.bad + 1;
            Line($"  {text}{(ok ? "" : " ! FAIL")}");
        }

        /// <summary>The child named `New` if there is one, else the transform itself.</summary>
        internal static Transform ModelRoot(Transform t) => !t ? null : t.Find("New") ?? t;

        /// <summary>
        /// Unlike the other overloads, this one puts PASS or FAIL in front of the text instead of
        /// appending a marker.
        /// </summary>
        private static void Check(bool ok, string s, ref SelfTest.bgn a)
        {
            if (!ok) a.bad = a.bad + 1;
            Line("  " + (ok ? "PASS " : "FAIL ") + s);
        }

        /// <summary>
        /// The order is: install the board, invalidate the cached gem data, call GetMaxEitr on the
        /// player with its result discarded, and only then tell the auras the scheme changed.
        /// </summary>
        private static void SetGems(string[] gems, ref SelfTest.bgp a)
        {
            GemPlayer.TestSet(SelfTest.AfBoard(gems));
            GemPlayer.Invalidate();
            a.p.GetMaxEitr();
            GemAuras.SchemeChanged();
        }

        private static void Check(bool ok, string s, ref SelfTest.bgs a)
        {
            if (!ok) a.bad = a.bad + 1;
            Line($"  {s}{(ok ? "" : "  ! FAIL")}");
        }

        private static void MoveTo(Vector3 at, ref SelfTest.bgs a)
        {
            // When the ground height is found, the player goes 5 cm above it; otherwise the given
            // y is kept. The rigidbody is moved too and its velocity zeroed, so it doesn't carry
            // the old motion.
            if (a.zs.GetGroundHeight(at, out float g)) at.y = g + 0.05f;
            a.p.transform.position = at;
            if (a.body != null) { a.body.position = at; a.body.velocity = Vector3.zero; }
        }

        /// <summary>The rarity mods a character carries, by id, in applying order.</summary>
        internal static string RarityIds(Character c) =>
            string.Join(",", RarityMods.Each(RarityMods.On(c)).Select(b => RarityMods.IdOf(b)).ToArray());

        /// <summary>
        /// Each call asks Ballista.Take afresh for the holder's crossbow, with null as the third
        /// argument.
        /// </summary>
        private static float BallistaLifetime(ref SelfTest.bhb a) => Ballista.Take(a.p, a.xbow, null).Lifetime;

        private static float BallistaDurability(ref SelfTest.bhb a) => Ballista.Take(a.p, a.xbow, null).Durability;

        /// <summary>Place one piece four metres in front of the holder, the way the game itself places them,
        /// and find its script by where it landed.</summary>
        private static BallistaPiece PlaceBallista(ref SelfTest.bhb a)
        {
            // The spot is 4 m along the player's facing, passed through Ground, and the piece is
            // rotated to face the same way as the player.
            Vector3 at = SelfTest.Ground(a.p.transform.position + a.p.transform.forward * 4f);
            a.p.PlacePiece(a.piece, at, Quaternion.LookRotation(a.p.transform.forward), false, false);
            // The script is found by position: the last registered piece whose squared distance
            // from the spot is under 2, about 1.41 m. If none landed that close, the result is
            // null.
            return BallistaPiece.All.LastOrDefault(x => x != null && (x.transform.position - at).sqrMagnitude < 2f);
        }

        internal static int BallistaLimit()
        {
            // With no current Progress, Limit receives null stats.
            return Ballista.Limit(Progress.Current?.Stats);
        }

        private static bool OpenAbove(Vector3 at, ref SelfTest.bhj a)  // nothing in the way from 0.5 m up to 15.5 m
        {
            // A sphere of radius 0.6 is swept only against the a.open mask, with triggers ignored,
            // and any hit counts as blocked.
            return !Physics.SphereCast(at + Vector3.up * .5f, .6f, Vector3.up, out var _, 15f, a.open, QueryTriggerInteraction.Ignore);
        }

        /// <summary>A guide's child cube that is 0.15 deep, or null.</summary>
        internal static Transform GuideCube(UnityEngine.Component g)
        {
            // Only direct children are checked, in hierarchy order. The depth test accepts a z
            // scale strictly between 0.14 and 0.16.
            foreach (Transform t in g.transform)
                if (t.name.StartsWith("Cube") && Mathf.Abs(t.localScale.z - .15f) < .01f) return t;
            return null;
        }

        /// <summary>Whether the guide has a child named `glow`.</summary>
        internal static bool HasGlow(UnityEngine.Component g)
        {
            foreach (Transform t in g.transform) if (t.name == "glow") return true;
            return false;
        }

        private static ItemDrop.ItemData OneOf(ref SelfTest.bhm a)
        {
            // The prefab's item data is cloned, and only the clone is given the prefab as its drop
            // prefab and a stack of one.
            var it = a.pf.GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = a.pf; it.m_stack = 1; return it;
        }

        private static void CheckBee(string what, bool ok, string got, ref SelfTest.BeekeeperTally a)
        {
            // Counts like Check, but the line names the beekeeper field and shows the value got.
            if (!ok) a.bad = a.bad + 1;
            Line($"  beekeeper {what}: {got}{(ok ? "" : "  ! FAIL")}");
        }

        internal static float TunableOf(string id) => Tunables.Of(id);
        internal static float TunableFor(string id) => Tunables.Of(id);

        /// <summary>Two counts from the same process: the mist's multiplier against what it brought, and a
        /// per-kill chance against the times it rolled.</summary>
        internal static void CheckRatio(string what, int was, int now, float inc)
        {
            // The expected ratio is 1 + inc, and a pass needs at least 40 before and a ratio
            // within 20% of expected. With inc 0.5, was 100 and now 140, r is 1.40 against 1.50,
            // off by 0.10 within 0.30, so it passes. With was 0, r is 0 and the count test fails
            // anyway.
            float e = 1 + inc, r = was > 0 ? (float)now / was : 0;
            Ac(was >= 40 && Mathf.Abs(r - e) <= .20f * e, $"{what}: {was} -> {now} in the mist, x{r:0.00} (x{e:0.00} expected)");
        }
        internal static void CheckRate(string what, int got, float chance)
        {
            // Expects chance × 30000 hits, with a tolerance of the larger of 20% and three times
            // the square root of the expected count. For chance 0.001, e is 30 and the tolerance
            // is max(6, 16.4), so 14 to 46 pass. A zero chance always fails.
            float e = chance * 30000f;
            Ac(e > 0 && Mathf.Abs(got - e) <= Mathf.Max(.20f * e, 3 * Mathf.Sqrt(e)), $"{what}: {got} in {30000} kills, {got / 30000f:0.####} per kill ({chance:0.####} expected)");
        }

        /// <summary>
        /// Holds when got is within 1% of the total plus 0.05 of k × a.total, strictly. With total
        /// 200 and k 0.25, it wants 50 within 2.05.
        /// </summary>
        private static bool Share(float got, float k, ref SelfTest.bis a) => Mathf.Abs(got - a.total * k) < .01f * a.total + .05f;

        /// <summary>The kill experience of a character with the blight-kill tunable armed at 1, disarmed after.</summary>
        internal static float BlightKillXp(Character c)
        {
            Tunables.TestSet("xp.blight-kill", 1f);
            float k = XpSources.KillXp(c);
            Tunables.TestSet("xp.blight-kill", null);  // disarm

            return k;
        }

        /// <summary>The kills category off the ledger — an absent key reading 0.</summary>
        internal static float KillsLedger() => Progress.Current != null && Progress.Current.XpBy.TryGetValue("убийства", out float a) ? a : 0;

        private static void Check(bool ok, string s, ref SelfTest.biy a)
        {
            if (!ok) a.bad = a.bad + 1;
            Line($"  {s}{(ok ? "" : "  ! FAIL")}");
        }

        /// <summary>Forget the gem data, read it again from the player and return the scheme.</summary>
        private static Gems.Scheme ReloadScheme(ref SelfTest.biz a)
        {
            // TestForget(true) drops the held gem data before TestDataRead reads the player's
            // again, and Scheme is read only after both.
            GemPlayer.TestForget(true); GemPlayer.TestDataRead(a.p);
            return GemPlayer.Scheme;
        }

        /// <summary>What a node's effects cost, added by hand, with 25% on top.</summary>
        internal static float EffectsCost(Gems.Node t) => t.Effects.Sum(e => SpellGems.Cost(e)) * 1.25f;

        /// <summary>What each effect costs, by name.</summary>
        internal static string EffectBills(Gems.Node t) => string.Join(", ", t.Effects.Select(e => e.Def.Id + " " + SpellGems.Cost(e).ToString("0.#")).ToArray());

        private static Gems.BoardState BoardWith(System.ValueTuple<string, string>[] put, ref SelfTest.biz a, ref SelfTest.bja b)
        {
            // Starts from the board GbBoard builds from the pairs, then puts b.fireball in a.cF's
            // cell, overriding anything a pair put there. With no fireball the board stays as
            // built.
            var b0 = SelfTest.GbBoard(put);
            if (b.fireball != null) b0.Cells[a.cF.Id] = b.fireball;
            return b0;
        }

        /// <summary>The base damage of the fireball with one support beside it; <paramref name="support"/>
        /// null is the fireball alone.</summary>
        private static HitData.DamageTypes FireballBase(string support, ref SelfTest.bjf a, ref SelfTest.bjg b)
        {
            // A null support builds a one-gem board; otherwise the support sits in cell c1 beside
            // the fireball in c0.
            GemPlayer.TestSet(support == null
                ? SelfTest.GbBoard(new[] { (b.c0.Id, "spell-fireball") })
                : SelfTest.GbBoard(new[] { (b.c0.Id, "spell-fireball"), (b.c1.Id, support) }));
            // Invalidating and notifying the runtime before Scheme is read makes the node come
            // from this new board.
            GemPlayer.Invalidate();
            GemRuntime.SchemeChanged();
            // When no node is found at c0, the type's default value is returned instead of a base.
            Gems.Node f = GemPlayer.Scheme.Nodes.TryGetValue(b.c0.Id, out var fb) ? fb : null; if (f == null) return default;
            return SpellGems.Base(f, b.staff, a.p);
        }

        /// <summary>The total left of a cast's damage when only one type is kept.</summary>
        internal static float KeptDamage(HitData.DamageTypes d, HitData.DamageType t)
        {
            // Keep takes the local p by ref, and the total is read from p after it.
            var p = d; StaffSpells.Keep(ref p, t);
            return p.GetTotalDamage();
        }

        private static void Check(bool ok, string s, ref SelfTest.bjh a)
        {
            if (!ok) a.bad = a.bad + 1;
            Line($"  {s}{(ok ? "" : "  ! FAIL")}");
        }

        /// <summary>
        /// Joins the stat key, " more" for More-form mods, and the sorted subject names without
        /// Item, with null Overs read as none. A More mod on Item and Slam reads "&lt;key&gt;
        /// more/Slam".
        /// </summary>
        internal static string ModKey(Mod m) => m.Key + (m.Form == Form.More ? " more" : "") + "/" + string.Join("+", (m.Overs ?? new Subject[0]).Where(s => s != Subject.Item).Select(s => s.ToString()).OrderBy(s => s));

        /// <summary>The id of the first boss sigil line on an item, or null.</summary>
        internal static string SigilLine(ItemDrop.ItemData it)
        {
            // Returns on the first entry, taking the Id of its third element, which may itself be
            // null.
            foreach (var e in BossSigils.In(it)) return e.Item3?.Id;
            return null;
        }

        /// <summary>The character-wide total of a stat for the given subjects.</summary>
        internal static float StatTotal(Stat st, params Subject[] c) => Progress.Current.Stats.Get(st, Subjects.Of(c).Slotted());
        /// <summary>
        /// Sums only the DamagePct values among the item's local sigil mods.
        /// </summary>
        internal static float SigilDamage(ItemDrop.ItemData it) => BossSigils.LocalMods(it).Where(m => m.Key == Stat.DamagePct).Sum(m => m.Value);

        /// <summary>
        /// Each line goes both into the shared builder and to Say.
        /// </summary>
        private static void Report(string s, ref SelfTest.bjk a) { a.sb.AppendLine(s); Say(s); }

        internal static IEnumerator WaitUntil(System.Func<bool> done, float seconds)
        {
            // The deadline is fixed at the start, and done is tested first on each pass, so a
            // condition that is already true ends without yielding a frame.
            var until = Time.time + seconds;
            while (!done() && Time.time < until) yield return null;
        }

        private static GameObject Prefab(string id, ref SelfTest.bkk a) => a.scene.GetPrefab(id);
        /// <summary>
        /// Returns -1 without a pole or a valid view; otherwise the health stored in the ZDO, with
        /// 0 when none is stored.
        /// </summary>
        private static float PoleHealth(ref SelfTest.bkk a, ref SelfTest.bkl b) => a.pole != null && b.view.IsValid() ? b.view.GetZDO().GetFloat(ZDOVars.s_health, 0) : -1;

        /// <summary>Whether a dropped item still has a valid network view.</summary>
        internal static bool Alive(ItemDrop d) => d ? d.GetComponent<ZNetView>()?.IsValid() == true : false;

        private static bool SameBuild(string text, string name, string author, ref SelfTest.bkv a)
        {
            // A code TryRead rejects counts as different. Otherwise path, class and class nodes,
            // in order, must match a.b, name and author must match the arguments, and the unpacked
            // text must split into exactly 10 '|' fields.
            if (!BuildCode.TryRead(text, out BuildCode.Build b, out string why)) return false;
            return b.Path == a.b.Path && b.Class == a.b.Class && b.ClassNodes.SequenceEqual(a.b.ClassNodes)
                && b.Name == name && b.Author == author && SelfTest.Unpack(text).Split('|').Length == 10;
        }

        /// <summary>A line's number the way the card shows it, independent of the runtime's own culture.</summary>
        internal static string Whole(float v) => v.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Tenths drops a zero tenth, so 2.0 shows "2" and 2.5 shows "2.5", always with a dot
        /// whatever the culture.
        /// </summary>
        internal static string Tenths(float v) => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

        private static void Check(bool ok, string s, ref SelfTest.blp a)
        {
            if (!ok) a.bad = a.bad + 1;
            Line($"  {s}{(ok ? "" : "  ! FAIL")}");
        }

        /// <summary>How many of the two probes around the bench, near and far, a reach finds.</summary>
        private static int InReach(float reach, ref SelfTest.blq a)
        {
            // Around fills a.list for the reach around the bench, and the result counts whether
            // each of the near and far probes is in it, giving 0, 1 or 2.
            Conveniences.Around(a.bench.transform.position, reach, a.list);
            return (a.list.Contains(a.near) ? 1 : 0) + (a.list.Contains(a.far) ? 1 : 0);
        }

        internal static Vector3 Solid(Vector3 at)
        {
            // Keeps x and z and replaces only y; when no solid height is found, the point comes
            // back unchanged.
            return ZoneSystem.instance.GetSolidHeight(at, out float y, 1000) ? new Vector3(at.x, y, at.z) : at;
        }

        /// <summary>Remaining health of a rock or destructible piece: the hit areas of a MineRock5, the stored
        /// health of a Destructible, the stored health of each area of a MineRock; 0 without a valid view.</summary>
        internal static float PieceHealth(UnityEngine.Component c)
        {
            if (!c) return 0;
            // A MineRock5 is read from its in-memory hit areas before any view check, so it needs
            // no valid view.
            if (c is MineRock5 r) return r.m_hitAreas == null ? -1 : r.m_hitAreas.Sum(a => Mathf.Max(0f, a.m_health));
            var nv = c.GetComponent<ZNetView>();
            if (!nv || !nv.IsValid()) return 0;
            if (c is Destructible d) return nv.GetZDO().GetFloat(ZDOVars.s_health, d.m_health);
            // A MineRock sums one ZDO float per hit area, keyed "Health" plus the area index, with
            // m_health for any area not stored.
            if (c is MineRock m) { float s = 0; for (int k = 0; k < (m.m_hitAreas?.Length ?? 0); k++) s += nv.GetZDO().GetFloat("Health" + k, m.m_health); return s; }
            // Any other component type reads -1.
            return -1;
        }

        /// <summary>
        /// False when no catalog entry has that id, as well as when the tags don't fit.
        /// </summary>
        internal static bool Fits(string id, ItemDrop.ItemData it) =>
            LootCatalog.Find(id)?.FitsTags(ItemTags.Of(it)) == true;

        /// <summary>The highest-magnitude usable tier of a pile: never a special one, never a reserved id.</summary>
        internal static LootCatalog.TierDef TopTier(string id) =>
            LootCatalog.Find(id).Tiers.Where(t => !t.Special && !TierNames.Reserved(t.Id 
            )).OrderBy(t => Mathf.Abs(t.Max)).Last();

        /// <summary>
        /// Returns -1 for a missing or destroyed rock or one without hit areas, and clamps each
        /// area at zero as RockHealth does.
        /// </summary>
        internal static float RockLeft(MineRock5 r) => !r || r.m_hitAreas == null ? -1 : r.m_hitAreas.Sum(a => Mathf.Max(0, a.m_health));

        /// <summary>Give every hit area of a rock a health no single hit can take, and save it.</summary>
        internal static void Harden(MineRock5 r)
        {
            // Null areas are skipped, and SaveHealth runs after the loop so the raised values are
            // saved as well as set in memory.
            foreach (var b in r.m_hitAreas) if (b != null) b.m_health = 100000;
            r.SaveHealth();
        }

        private static void Check(bool ok, string text, ref SelfTest.bly a)
        {
            if (!ok) a.bad = a.bad + 1;
            Line($"  {text}{(ok ? "" : " ! FAIL")}");
        }

        private static void Check(bool ok, string s, ref SelfTest.bma a)
        {
            if (!ok) a.bad = a.bad + 1;
            Line($"  {s}{(ok ? "" : "  ! FAIL")}");
        }
        /// <summary>The increased damage a weapon's affixes give, read for an item prefab; -1 if there is no such item.</summary>
        private static float WeaponDamagePct(string id, ref SelfTest.bma a)
        {
            // An unknown id or a prefab without ItemDrop ends in null here, and the method returns
            // -1.
            ItemDrop.ItemData it = ObjectDB.instance.GetItemPrefab(id)?.GetComponent<ItemDrop>()?.m_itemData;
            if (it is null) return -1;
            // An item whose attack type is Projectile is treated as a staff when its affixes are
            // asked for.
            bool staff = it.m_shared.m_attack != null && it.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile;
            return a.s.Get(Stat.DamagePct, Subjects.Weapon(WeaponAffixes.For(it, staff, false, null), false).Slotted());
        }

        internal static bool Immobilized(Character ch) => ch && ch.GetSEMan().HaveStatusEffect(Immobilize.Hash);
        /// <summary>
        /// Returns 0 when the character, its status manager or the effect is missing.
        /// </summary>
        internal static float ImmobilizeLeft(Character ch) => ch?.GetSEMan()?.GetStatusEffect(Immobilize.Hash) is StatusEffect se ? se.GetRemaningTime() : 0;
        /// <summary>
        /// Compares horizontal distance only, under 0.6 m, with height ignored.
        /// </summary>
        internal static bool StandsAt(Vector3 v, Character c) => c && Utils.DistanceXZ(c.transform.position, v) < .6f;
    }
}
