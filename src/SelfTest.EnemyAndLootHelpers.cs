/*
 * Helpers shared by the scripted self-test routines: they spawn and prepare enemies, chests and
 * items, build scripted hits, swap gem boards, roll loot and count the results. Each routine keeps
 * its own state struct and passes it by ref into these helpers. Its Check overload adds to that
 * struct's bad counter and prints one indented line, marked FAIL when the condition is false.
 * Spawn helpers record what they create in the struct's lists. Hit queries read the shared rsHits,
 * raHits and dHits records, and the coroutine helpers yield W waits so that game systems settle
 * before stats are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using PassiveTree.Gems;
using PassiveTree.Loot;
using Splatform;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    ///  Scripted checks, run from the console as `povselftest`.
    /// </summary>
    public static partial class SelfTest
    {
        // Closure state of the local checks below, as the decompiler split them out.
        private struct aic { public int bad; }
        private struct aig { public int bad; }
        private struct PermadeathTally { public int bad; }
        private struct aiw { public int bad; }
        private struct aiz { public int bad; }
        private struct ajn { public int bad; }
        private struct ajs { public int bad; }
        private struct ajt { public int bad; public System.Random rng; }
        private struct aku { public int bad; }
        private struct ale { public int bad; }
        private struct alg { public int bad; }
        private struct ama { public int bad; }
        private struct amc { public System.Type view; }
        private struct ame { public int bad; }
        private struct anl { public Player p; public Character foe; }
        private struct ahv { public Player p; public List<Character> list; }
        private struct ahw { public Vector3 fwd, right; public Character A, Bd, side; }
        private struct ahz { public Node t; public int a; }
        private struct aii { public int bad; public System.Runtime.CompilerServices.ConditionalWeakTable<Smelter, System.Runtime.CompilerServices.StrongBox<float>> deadlines; public Smelter sm; public MethodInfo feed; }
        private struct aik { public System.Text.StringBuilder sb; }
        private struct aiy { public int bad; public Player p; public List<GameObject> made; }
        private struct ajl { public Character dummy; public StarterStaves.Call call; public ItemDrop.ItemData chest; }
        private struct alb { public System.Text.StringBuilder sb; public int fails; }
        private struct alm { public int bad; public ObjectDB db; }
        private struct anb { public Harmony h; }
        /// <summary>
        /// Replaces the current foes. It spawns two Draugr_Elite 1.3 units ahead of the player and
        /// 0.7 to either side, plus a Draugr 2.6 ahead and 1.8 to the right, all turned along
        /// -b.fwd back toward the player.
        /// </summary>
        private static void SpawnFoes(bool frail, ref ahv a, ref ahw b)
        {
            // Gone receives the old list before Clear empties it, so the previous foes are still
            // in the list when it runs.
            Gone(a.list);
            a.list.Clear();
            p33Mine.Clear();
            b.A = RcSpawn("Draugr_Elite", a.p.transform.position + b.fwd * 1.3f - b.right * 0.7f, -b.fwd);
            b.Bd = RcSpawn("Draugr_Elite", a.p.transform.position + b.fwd * 1.3f + b.right * 0.7f, -b.fwd);
            b.side = RcSpawn("Draugr", a.p.transform.position + b.fwd * 2.6f + b.right * 1.8f, -b.fwd);
            foreach (var z in new[] {b.A, b.Bd, b.side})
            {
                // A failed spawn is skipped, so a.list and p33Mine hold only characters that
                // exist.
                if (z == null)
                    continue;
                a.list.Add(z);
                p33Mine.Add(z);
                // When frail is set, the two elites get 1 health so one hit should finish them.
                // The side Draugr, and every foe when frail is off, gets 100000. Example: frail
                // elite gives max Max(1,10)=10 and health 1.
                var hp = frail && z != b.side ? 1f : 100000f;
                z.SetMaxHealth(Mathf.Max(hp, 10f));
                z.SetHealth(hp);
            }

            // Calm runs once, after every surviving foe has been added to the list.
            Calm(a.list);
        }

        /// <summary>
        /// Builds a blockable, dodgeable hit from the front: 0.4 units ahead of the player's
        /// center, travelling along -b.fwd. It deals 40 slash plus 10 blunt with push force 20, and
        /// is attributed to `from`.
        /// </summary>
        private static HitData FrontHit(Character from, ref ahv a, ref ahw b)
        {
            var h = new HitData
            {
                m_point = a.p.GetCenterPoint() + b.fwd * 0.4f,
                m_dir = -b.fwd,
                m_blockable = true,
                m_dodgeable = true,
                m_hitType = HitData.HitType.EnemyHit,
                m_pushForce = 20f
            };
            h.m_damage.m_slash = 40f;
            h.m_damage.m_blunt = 10f;
            h.SetAttacker(from);
            return h;
        }

        /// <summary>
        /// Puts the player into a block facing b.fwd, so a FrontHit arrives head-on. Rotation and
        /// look direction are both set so that either facing reads the same direction.
        /// </summary>
        private static void RaiseBlock(ref ahv a, ref ahw b)
        {
            a.p.m_blocking = true;
            a.p.m_blockTimer = 0.01f;
            a.p.transform.rotation = Quaternion.LookRotation(b.fwd);
            a.p.SetLookDir(b.fwd);
        }

        private static string OptionTitle(int i, ref ahz a)
        {
            // An index below zero or at or past Options.Count yields "-" instead of throwing.
            return i < 0 || i >= a.t.Options.Count ? "-" : a.t.Options[i].Title;
        }

        /// <summary>
        /// Prints the line with a FAIL marker and counts the failure in a.bad; the other Check
        /// overloads do the same for their own state struct.
        /// </summary>
        private static void Check(bool ok, string s, ref aic a)
        {
            if (!ok)
                ++a.bad;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// Returns three options that each add 2 to one attribute, with ids built from the tag.
        /// Example: tag "x" gives xs, xd and xi.
        /// </summary>
        internal static List<NodeOption> AttributeOptions(string tag)
        {
            return new List<NodeOption>
            {
                new NodeOption {Name = "Strength", Id = tag + "s", Mods = {new Mod(Stat.AttrStrength, 2f)}},
                new NodeOption {Name = "Dexterity", Id = tag + "d", Mods = {new Mod(Stat.AttrDexterity, 2f)}},
                new NodeOption {Name = "Intelligence", Id = tag + "i", Mods = {new Mod(Stat.AttrIntelligence, 2f)}}
            };
        }

        private static void Check(bool ok, string s, ref aig a)
        {
            if (!ok)
                ++a.bad;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        private static void Check(bool ok, string s, ref PermadeathTally a)
        {
            if (!ok)
                ++a.bad;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        private static void Check(bool ok, string text, ref aii a)
        {
            if (!ok)
                ++a.bad;
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        private static void ExpireAndFeed(ref aii a)
        {
            // GetOrCreateValue adds an entry for a.sm if there is none. A deadline of 0 makes the
            // following feed call see it as already due.
            a.deadlines.GetOrCreateValue(a.sm).Value = 0f;
            // The null target means feed is invoked as a static method through reflection.
            a.feed.Invoke(null, new object[] {a.sm});
        }

        private static void Log(string s, ref aik a)
        {
            // Each line goes into the a.sb report and is also echoed through Say.
            a.sb.AppendLine(s);
            Say(s);
        }

        internal static bool IsPhantomMod(Mod m)
        {
            // True for either phantom-strike stat key, or for any mod whose Overs names
            // PhantomStrike. A null Overs counts as naming nothing.
            return m.Key == Stat.PhantomStrikeChance || m.Key == Stat.PhantomStrikeChain ||
                   m.Overs != null && Array.IndexOf(m.Overs, Subject.PhantomStrike) >= 0;
        }

        internal static string TextureInfo(Sprite s)
        {
            // Gives the texture name and size, for example "icon 64x64". A null sprite or texture
            // yields AgNone.
            return s != null && s.texture != null ? s.texture.name + " " + s.texture.width + "x" + s.texture.height : AgNone;
        }

        private static void Check(bool ok, string s, ref aiw a)
        {
            if (!ok)
                ++a.bad;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        private static void Check(bool ok, string s, ref aiy a)
        {
            if (!ok)
                ++a.bad;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        private static Container SpawnChest(Vector3 at, ref aiy a)
        {
            // The chest is added to a.made and its creator is set to the local player. The ?. lets
            // a prefab without a Piece still come through, and the returned Container is null if
            // the object has none.
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), at,
                Quaternion.identity);
            a.made.Add(go);
            go.GetComponent<Piece>()?.SetCreator(a.p.GetPlayerID(),
                PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            return go.GetComponent<Container>();
        }

        /// <summary>
        /// Writes the item straight into m_inventory at the given cell and stack size, instead of
        /// letting the inventory pick a slot. Changed is called afterwards to announce the edit.
        /// Returns null when Template knows no such prefab.
        /// </summary>
        internal static ItemDrop.ItemData PutAt(Inventory to, string prefab, int n, Vector2i at)
        {
            var it = Template(prefab);
            if (it == null)
                return null;
            it.m_dropPrefab = ObjectDB.instance.GetItemPrefab(prefab);
            it.m_stack = n;
            it.m_gridPos = at;
            to.m_inventory.Add(it);
            to.Changed(false, false);
            return it;
        }

        internal static void ClearChest(Container c)
        {
            c.GetInventory().RemoveAll();
        }

        private static void Check(bool ok, string s, ref aiz a)
        {
            if (!ok)
                ++a.bad;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// Deals an unblockable, undodgeable 40-blunt hit from `from` and returns how much health
        /// the dummy actually lost.
        /// </summary>
        private static float HitDummy(Character from, ref ajl a)
        {
            var before = a.dummy.GetHealth();
            var h = new HitData
            {
                m_point = a.dummy.GetCenterPoint(),
                m_dodgeable = false,
                m_blockable = false,
                m_hitType = HitData.HitType.EnemyHit,
                m_dir = Vector3.forward
            };
            h.m_damage.m_blunt = 40f;
            h.SetAttacker(from);
            a.dummy.Damage(h);
            return before - a.dummy.GetHealth();
        }

        private static void Check(bool ok, string s, ref ajn a)
        {
            if (!ok)
                ++a.bad;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        internal static bool Near(float v, float want, float tol = 0.12f)
        {
            // Tolerance is relative, with a floor of 0.001. Example: want 50 lets v range from 44
            // to 56, while want 0 needs |v| ≤ 0.001.
            return Mathf.Abs(v - want) <= Mathf.Max(0.001f, Mathf.Abs(want) * tol);
        }

        internal static StatSet CurrentStats()
        {
            return Progress.Current.Stats;
        }

        /// <summary>
        /// Installs the board, drops cached gem data and announces the scheme change. It waits
        /// W(0.4f) before refreshing alternate attacks, then W(0.2f) so the refresh can settle.
        /// </summary>
        internal static System.Collections.IEnumerator ApplyBoard(BoardState b)
        {
            GemPlayer.TestSet(b);
            GemPlayer.Invalidate();
            GemRuntime.SchemeChanged();
            yield return W(0.4f);
            AltAttacks.Refresh();
            yield return W(0.2f);
        }

        internal static float DamageTo(Character on)
        {
            var n = 0f;
            // Adds up the damage values recorded against `on`; the result is 0 when there is no
            // entry.
            foreach (var h in rsHits)
                if (h.Item1 == on)
                    n += h.Item2;
            return n;
        }

        // How many times `on` was handed to the handler at all.
        internal static int HitsOn(Character on)
        {
            return rsHits.Count(x => x.Item1 == on);
        }

        private static void Check(bool ok, string s, ref ajs a)
        {
            if (!ok)
                ++a.bad;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        private static void Check(bool ok, string s, ref ajt a)
        {
            if (!ok)
                ++a.bad;
            Line("  " + s + (ok ? "" : " ! FAIL"));
        }

        /// <summary>
        /// Clones the prefab's item data so the roll never touches the prefab's own copy.
        /// customData starts empty before LootRoller.Generate fills it from a.rng, and the roll's
        /// note is discarded.
        /// </summary>
        private static ItemDrop.ItemData RollItem(string name, ItemRarity r, ref ajt a)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(name);
            var it = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = prefab;
            it.m_customData = new Dictionary<string, string>();
            string note;
            LootRoller.Generate(it, 60, r, 0f, a.rng, "drop", out note);
            return it;
        }

        internal static int PrefixCount(ItemDrop.ItemData it)
        {
            // An item without a gear envelope counts as 0 prefixes; the same holds for suffixes
            // below.
            return GearEnvelope.Of(it)?.Count(LootCatalog.Place.Prefix) ?? 0;
        }

        internal static int SuffixCount(ItemDrop.ItemData it)
        {
            return GearEnvelope.Of(it)?.Count(LootCatalog.Place.Suffix) ?? 0;
        }

        /// <summary>
        /// Drops affixes from the end until n remain, keeping the first n in roll order, then
        /// writes the envelope back to the item.
        /// </summary>
        internal static void KeepAffixes(ItemDrop.ItemData it, int n)
        {
            var g = GearEnvelope.Of(it);
            while (g.Affixes.Count > n)
                g.Affixes.RemoveAt(g.Affixes.Count - 1);
            g.Write(it);
        }

        /// <summary>
        /// Puts the gem in board cell (0,0), and also switches that cell on when the gem is an
        /// aura. It refreshes alternate attacks right away, then waits W(ArenaBumpsMax).
        /// </summary>
        internal static System.Collections.IEnumerator EquipGem(string id)
        {
            var b = GbBoard((GbAt(0, 0).Id, id));
            if (GemCatalog.Find(id)?.Role == Role.Aura)
                b.On.Add(GbAt(0, 0).Id);
            GemPlayer.TestSet(b);
            GemPlayer.Invalidate();
            GemRuntime.SchemeChanged();
            AltAttacks.Refresh();
            yield return W(ArenaBumpsMax);
        }

        internal static Gems.Node GemNode(string id)
        {
            // Returns the first scheme node whose definition has this id, or null when the gem is
            // not on the board.
            return GemPlayer.Scheme.Nodes.Values.FirstOrDefault(n => n.Def.Id == id);
        }

        private static void Check(bool ok, string s, ref akp a)
        {
            if (!ok)
                ++a.bad;
            Line("  " + s + (ok ? "" : " ! FAIL"));
        }

        /// <summary>
        /// Two four-sigma checks on jewel splits. The shadow count must sit within 4·√(split/4) of
        /// split/2, and the total split within 4·√(rolls·p·(1−p)) of rolls·p; a split of zero
        /// always fails. Example: rolls 400 and p 0.25 expect 100 ± 34.6. A split of 100 then needs
        /// shadow in 30..70.
        /// </summary>
        private static bool CheckSplit(int light, int shadow, int rolls, double p, string what, ref akp a)
        {
            var split = light + shadow;
            var half = Math.Sqrt(split * 0.25);
            var sd = Math.Sqrt(rolls * p * (1 - p));
            var ok = split > 0 && Math.Abs(shadow - split / 2.0) <= 4 * half && Math.Abs(split - rolls * p) <= 4 * sd;
            Check(ok, $"{what}: {rolls} rolls -> {light} Name in Silence, {shadow} Answer from Mist (expected {rolls * p:0} halves, half each)",
                ref a);
            return ok;
        }

        internal static int LightCount(List<ItemDrop.ItemData> l)
        {
            return l.Count(it => it?.m_dropPrefab?.name == "PT_Jewel_ReflectionLight");
        }

        internal static int ShadowCount(List<ItemDrop.ItemData> l)
        {
            return l.Count(it => it?.m_dropPrefab?.name == "PT_Jewel_ReflectionShadow");
        }

        internal static void SetReflects(ItemDrop.ItemData it, string node)
        {
            // Replaces the whole pt.loot entry with a single reflects affix pointing at `node`,
            // discarding any affixes rolled before.
            it.m_customData["pt.loot"] = LootAffixes.Encode(new List<LootAffixes.Rolled>
            {
                new LootAffixes.Rolled {Id = LootAffixes.JewelReflects.Id, Ref = node}
            });
        }

        /// <summary>
        /// For each distinct stat key among the node's mods, writes key=total/more/flat/mentions
        /// with up to four decimals and joins the entries with ';'.
        /// </summary>
        internal static string StatDump(StatSet s, Node n)
        {
            return string.Join(";",
                n.Mods.Select(m => m.Key).Distinct()
                    .Select(k => k + "=" + s.Total(k).ToString("0.####") + "/" + s.Alt(k, Form.More).ToString("0.####") + "/" +
                                 s.Flat(k).ToString("0.####") + "/" + s.Mentions(k)));
        }

        internal static string TooltipProbe(ItemDrop.ItemData it)
        {
            return string.Join(" || ", PassiveTree.UI.ItemTooltip.EffectProbe(it));
        }

        internal static bool IsReflection(ItemDrop.ItemData it)
        {
            // Reads m_dropPrefab.name directly, so the item must carry its drop prefab, as
            // RollItem and MakeItem set it.
            return it.m_dropPrefab.name == "PT_Jewel_ReflectionLight" ||
                   it.m_dropPrefab.name == "PT_Jewel_ReflectionShadow";
        }

        internal static bool IsRenunciation(ItemDrop.ItemData it)
        {
            return it.m_dropPrefab.name.StartsWith("PT_Jewel_RenunciationOf");
        }

        private static void Check(bool ok, string text, ref aku a)
        {
            if (!ok)
                ++a.bad;
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        /// <summary>
        /// Starts from fixed attributes of 100 Strength, 80 Dexterity and 60 Intelligence,
        /// optionally adding all three renounce flags. It runs the reflected derive step on that
        /// set and returns the same set with derived values added.
        /// </summary>
        private static StatSet Derived(bool renounce, ref akw a)
        {
            var src = new StatSet();
            src.Add(Stat.AttrStrength, 100);
            src.Add(Stat.AttrDexterity, 80);
            src.Add(Stat.AttrIntelligence, 60);
            if (renounce)
            {
                src.Add(Stat.RenounceStrength, 1);
                src.Add(Stat.RenounceDexterity, 1);
                src.Add(Stat.RenounceIntelligence, 1);
            }

            a.derive.Invoke(null, new object[] {src});
            return src;
        }

        private static void Log(string s, ref alb a)
        {
            a.sb.AppendLine(s);
            Say(s);
        }

        /// <summary>
        /// Counts a failure in a.fails and logs "what: detail -&gt; PASS" or "-&gt; FAIL" into the
        /// report.
        /// </summary>
        private static void Verdict(string what, bool ok, string detail, ref alb a)
        {
            if (!ok)
                ++a.fails;
            Log(what + ": " + detail + " -> " + (ok ? "PASS" : "FAIL"), ref a);
        }

        private static void Check(bool ok, string text, ref ale a)
        {
            if (!ok)
                ++a.bad;
            Line("  " + text + (ok ? "" : "  ! FAIL"));
        }

        internal static void Skip(string s)
        {
            Line("  SKIP " + s);
        }

        private static void Check(bool ok, string s, ref alg a)
        {
            if (!ok)
                ++a.bad;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        private static void Check(bool ok, string s, ref alm a)
        {
            if (!ok)
                ++a.bad;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// Returns null when the prefab is missing or has no ItemDrop. Otherwise it clones the item
        /// data and links it back to the prefab so prefab-name checks work.
        /// </summary>
        private static ItemDrop.ItemData MakeItem(string id, ref alm a)
        {
            var pf = a.db.GetItemPrefab(id);
            var drop = pf != null ? pf.GetComponent<ItemDrop>() : null;
            if (drop == null)
                return null;
            var it = drop.m_itemData.Clone();
            it.m_dropPrefab = pf;
            return it;
        }

        internal static bool HasOver(LootCatalog.AffixDef a, Subject o)
        {
            // Null mods and mods without Overs are passed over.
            return a.Mods.Any(m => m?.Overs != null && m.Overs.Contains(o));
        }

        internal static string OverIds(List<LootCatalog.AffixDef> pool, params Subject[] no)
        {
            // Lists the ids of affixes that affect any of the given subjects, only the first six,
            // comma-joined; an empty string means none.
            return string.Join(", ", pool.Where(a => no.Any(o => HasOver(a, o))).Select(a => a.Id).Take(6));
        }

        private static void Check(bool ok, string s, ref ama a)
        {
            if (!ok)
                ++a.bad;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        private static int LitCount(ref amc a)
        {
            if (a.view == null)
                return -1;
            // Reads the view's private `lit` list through Harmony's Traverse. -1 means either no
            // view or no list.
            return Traverse.Create(a.view).Field("lit").GetValue<List<Container>>()?.Count ?? -1;
        }

        private static void Check(bool ok, string s, ref ame a)
        {
            if (!ok)
                ++a.bad;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        private static void Check(bool ok, string s, ref amg a)
        {
            if (!ok)
                ++a.bad;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        private static Vector3 Ground(Vector3 at, ref amg a)
        {
            if (a.zs.GetSolidHeight(at, out var y, 1000))
                at.y = y;
            return at;
        }

        /// <summary>
        /// Spawns the prefab on the ground facing -a.fw with its AI disabled, so it stands still
        /// for scripted hits. Returns null for an unknown prefab or an object without a Character.
        /// </summary>
        private static Character SpawnStill(string prefab, Vector3 at, ref amg a)
        {
            var pf = a.scene.GetPrefab(prefab);
            if (pf == null)
                return null;
            var go = UnityEngine.Object.Instantiate(pf, Ground(at, ref a), Quaternion.LookRotation(-a.fw));
            var c = go.GetComponent<Character>();
            var ai = c != null ? c.GetComponent<BaseAI>() : null;
            if (ai != null)
                ai.enabled = false;
            return c;
        }

        internal static bool WasSlammed(Character c)
        {
            // Counts only slam hits that are not tagged as aftershocks; WasAftershocked below
            // accepts any aftershock hit.
            return raHits.Any(x => x.C == c && (x.Tags & HitTag.Slam) != 0 && (x.Tags & HitTag.Aftershock) == 0);
        }

        internal static bool WasAftershocked(Character c)
        {
            return raHits.Any(x => x.C == c && (x.Tags & HitTag.Aftershock) != 0);
        }

        internal static string BonusText(Character c)
        {
            // Example: an increase of 0.25 and a health factor of 1.5 read "damage +25%, health
            // x1.50, …".
            return c == null
                ? "-"
                : $"damage +{CreatureBonuses.DamageIncrease(c) * 100f:0}%, health x{CreatureBonuses.HealthFactor(c):0.00}, taken x{CreatureBonuses.TakenFactor(c):0.00}";
        }

        /// <summary>
        /// A missing target prints a notice and skips the patch instead of throwing. The patch
        /// method is looked up by name on SelfTest and applied with the given priority; PatchPrefix
        /// works the same way.
        /// </summary>
        private static void PatchPostfix(MethodBase m, string fn, int prio, ref anb a)
        {
            if (m == null)
            {
                Line("  ! patch target missing for " + fn);
                return;
            }

            a.h.Patch(m, null, new HarmonyMethod(typeof(SelfTest), fn) {priority = prio});
        }

        private static void PatchPrefix(MethodBase m, string fn, int prio, ref anb a)
        {
            if (m == null)
            {
                Line("  ! patch target missing for " + fn);
                return;
            }

            a.h.Patch(m, new HarmonyMethod(typeof(SelfTest), fn) {priority = prio});
        }

        internal static string HitMark(Character c)
        {
            return dHits.Any(x => x.C == c) ? "hit" : "-";
        }

        private static HitData BlockableHit(ref anl a)
        {
            // An unblockable-by-dodge but blockable 15-blunt hit at the player's center,
            // travelling against the player's facing so it meets a raised block. It is attributed
            // to a.foe.
            var h = new HitData {m_point = a.p.GetCenterPoint(), m_dir = -Fw(a.p), m_hitType = HitData.HitType.EnemyHit};
            h.m_blockable = true;
            h.m_dodgeable = false;
            h.m_damage.m_blunt = 15f;
            h.SetAttacker(a.foe);
            return h;
        }

        internal static double StepCost(int n)
        {
            // Marginal cost of step n, that is Cost(n) minus Cost(n−1).
            return CraftProgressionModel.Cost(n) - CraftProgressionModel.Cost(n - 1);
        }

        internal static double ModelStep(int n)
        {
            // Adds Quadratic·(2n−1), the difference a term Quadratic·n² makes between n and n−1,
            // to a fixed per-step term. Example: n = 1 adds Quadratic once and n = 3 adds it five
            // times.
            return 243.42413633374196 + CraftProgressionModel.Quadratic * (2 * n - 1);
        }

        private static void Check(bool ok, string text, ref ann a)
        {
            if (!ok)
                ++a.bad;
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        private static float BluntTaken(ref ann a)
        {
            // Refills health first so every call starts from full, and the loss from the
            // 100-blunt, unblockable hit is not capped by earlier damage.
            a.p.SetHealth(a.p.GetMaxHealth());
            var before = a.p.GetHealth();
            a.p.Damage(new HitData {m_damage = new HitData.DamageTypes {m_blunt = 100f}, m_point = a.p.transform.position, m_blockable = false, m_dodgeable = false});
            return before - a.p.GetHealth();
        }
    }
}
