/*
 * Holds the per-scenario state objects that SelfTest's coroutine checks use for layout bands,
 * creature rarity, ballista chill, resistances, the wanderer encounter, the wiki window, bushes,
 * portals, class trees and venom screenshots. Each object bundles the player, spawned objects and
 * a failure counter with the predicates, hit builders and coroutine steps its scenario needs. The
 * Check methods raise `bad` on a failed condition and log a line through SelfTest.Line, so a
 * caller can read `bad` at the end. Callers must fill the public fields before calling the
 * methods, and the Cleanup and Restore methods put back values that were saved into fields
 * earlier.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Loot;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Tests whether labelled boxes lie vertically inside `band` and formats the boxes for a
        /// log line.
        /// </summary>
        private sealed class BandCheck
        {
            public Rect band;
            public List<(string, Rect)> boxes;

            internal bool InBand((string, Rect) b)
            {
                // Only vertical extents are compared, with half a unit of slack on both edges: for
                // a band from 10 to 20, a box from 9.6 to 20.4 passes and one starting at 9.4
                // fails.
                return b.Item2.yMax <= band.yMax + 0.5f && b.Item2.yMin >= band.yMin - 0.5f;
            }

            internal string Describe()
            {
                // Each entry reads as label, top, then bottom, with at most one decimal, for
                // example "Title 20.4..9.6".
                return string.Join("; ", boxes.Select(b => string.Format("{0} {1:0.#}..{2:0.#}", b.Item1, b.Item2.yMax, b.Item2.yMin)).ToArray());
            }
        }

        /// <summary>
        /// Carries the fail count and a `made` list of spawned creatures so the caller can remove
        /// them afterwards.
        /// </summary>
        private sealed class UniqueBeltsRun
        {
            public int bad;
            public Player p;
            public List<Character> made;

            internal void Check(string what, bool ok, string got)
            {
                // Every check is logged, and a failed one gets a FAIL suffix as well as being
                // counted.
                if (!ok) bad++;
                SelfTest.Line("  uniquebelts " + what + ": " + got + (ok ? "" : "  ! FAIL"));
            }

            internal IEnumerator SpawnAndKill(ItemRarity tier, RarityMods.Mod mods)
            {
                // Spawns six units in front of the player; if the spawn returns null the coroutine
                // ends without recording anything.
                Character c = SelfTest.RaMob("Greydwarf", p.transform.position + SelfTest.Fw(p) * 6f, 30f);
                if (c == null) yield break;
                // Recorded before the first yield, so a caller cleaning up `made` still finds the
                // creature if the coroutine is stopped during a pause.
                made.Add(c);
                yield return SelfTest.W(0.5f);
                // Rare tier gets level 4 and every other tier gets level 2.
                int level = tier == ItemRarity.Rare ? 4 : 2;
                c.SetLevel(level);
                CreatureRarity.Set(c, tier);
                RarityMods.Set(c, mods);
                yield return SelfTest.W(0.6f);
                // Level, tier and mods are written a second time after the pause, so the values
                // read back in the log line are the ones that held after both writes.
                c.SetLevel(level);
                CreatureRarity.Set(c, tier);
                RarityMods.Set(c, mods);
                yield return SelfTest.W(0.3f);
                SelfTest.Line(string.Format("    spawned {0}: stars {1}, tier {2}, mods [{3}]",
                    c.m_name, CreatureStars.Of(c), CreatureRarity.Of(c), RarityMods.Names(RarityMods.On(c))));
                // Up to 30 hits of 100000 damage, each attributed to `p` as a player sword hit;
                // the loop stops early once the creature is null, dead or at zero health.
                for (int k = 0; k < 30 && c != null && !c.IsDead() && c.GetHealth() > 0f; k++)
                {
                    HitData hit = new HitData
                    {
                        m_point = c.GetCenterPoint(),
                        m_dir = SelfTest.Fw(p),
                        m_skill = Skills.SkillType.Swords,
                        m_hitType = HitData.HitType.PlayerHit
                    };
                    hit.m_damage.m_damage = 100000f;
                    hit.SetAttacker(p);
                    c.Damage(hit);
                    yield return SelfTest.W(0.1f);
                }
                // A final pause after the last hit, so the caller's next step runs only after it.
                yield return SelfTest.W(0.8f);
            }
        }

        private sealed partial class BallistaRun
        {
            public Player p;
            public ItemDrop.ItemData bolts;
            public Vector3 at;
            /// <summary>
            /// One chill reading per probe index, and -1 marks a probe whose spawn failed.
            /// </summary>
            public float[] fills;

            internal int BoltCount()
            {
                // Counts the player's items by the bolts' shared name.
                return p.GetInventory().CountItems(bolts.m_shared.m_name, -1, true);
            }

            internal bool IsOurs(BallistaPiece x)
            {
                if (x != null)
                    return (x.transform.position - at).sqrMagnitude < 4f;
                return false;
            }

            internal IEnumerator ChillProbe(HitData hit, int i)
            {
                // The target spawns three units ahead of the player, facing back toward them.
                Character t = SelfTest.RcSpawn("Greydwarf", p.transform.position + fwd * 3f, -fwd);
                if (t == null)
                {
                    fills[i] = -1f;
                    yield break;
                }
                SelfTest.Calm(new List<Character> { t });
                t.SetMaxHealth(3000f);
                t.SetHealth(3000f);
                // Health is raised to 3000 and the damage modifiers are replaced with the default
                // struct, so the small frost hit is not changed by the creature's own modifiers.
                t.m_damageModifiers = default(HitData.DamageModifiers);
                yield return SelfTest.W(0.3f);
                // The caller's HitData object is mutated in place: point, direction and frost are
                // set here, and every other field keeps whatever the caller put in.
                hit.m_point = t.GetCenterPoint();
                hit.m_dir = fwd;
                hit.m_damage.m_frost = 3f;
                t.Damage(hit);
                // The chill gauge is read straight after the hit and before the target is
                // destroyed.
                fills[i] = AilmentGauges.Level(t, AilmentGauges.Kind.Chill);
                ZNetScene.instance.Destroy(t.gameObject);
                yield return SelfTest.W(0.2f);
            }
        }

        private sealed class ResistRun
        {
            public int bad;
            public Player p;

            internal void Check(bool ok, string s)
            {
                if (!ok) bad++;
                SelfTest.Line("  " + s + (ok ? "" : "  ! FAIL"));
            }
        }

        /// <summary>
        /// Shared state for the resistance probes: `bare` and `rBare` hold a baseline damage and
        /// baseline resistance per damage type, and `took` holds the last measured damage.
        /// </summary>
        private sealed class ResistProbeState
        {
            public float took;
            public CharacterSheet view;
            public StatSet s;
            public Dictionary<HitData.DamageType, float> bare;
            public Dictionary<HitData.DamageType, float> rBare;
            public Character mob;
            public ResistRun run;

            internal IEnumerator TakeHit(HitData.DamageType t, float amount)
            {
                // Removes burning, poison and frost effects and refills health, so a lingering
                // effect from an earlier probe cannot add to this one.
                run.p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, false);
                run.p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectPoison, false);
                run.p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectFrost, false);
                run.p.SetHealth(run.p.GetMaxHealth());
                HitData hit = new HitData();
                hit.m_point = run.p.transform.position + Vector3.up;
                hit.m_dir = Vector3.forward;
                SelfTest.VrSet(ref hit.m_damage, t, amount);
                // -1 means "not yet reported". The loop waits up to 60 frames for `vrPost` to
                // become non-negative, and if nothing arrives `took` stays -1.
                SelfTest.vrPost = -1f;
                run.p.Damage(hit);
                for (int f = 0; f < 60 && SelfTest.vrPost < 0f; f++)
                    yield return null;
                took = SelfTest.vrPost;
            }

            internal string TileText(int i)
            {
                // The sheet is refreshed before each read, so the text reflects the player's
                // current stats.
                view.ForceRefresh(run.p);
                return view.TileValue("resist", i);
            }

            internal string RowText(HitData.DamageType t)
            {
                view.ForceRefresh(run.p);
                // The row key uses the enum name, for example "defence:resist.Fire".
                return view.RowValue("defence:resist." + t);
            }

            internal float RawResist(HitData.DamageType t)
            {
                // The elemental percentage adds to fire, frost and lightning only. Poison uses its
                // own stat alone, and every other type reads as 0.
                switch (t)
                {
                    case HitData.DamageType.Fire:
                        return s.Get(Stat.FireResistPct) + s.Get(Stat.ElementalResistPct);
                    case HitData.DamageType.Frost:
                        return s.Get(Stat.FrostResistPct) + s.Get(Stat.ElementalResistPct);
                    case HitData.DamageType.Lightning:
                        return s.Get(Stat.LightningResistPct) + s.Get(Stat.ElementalResistPct);
                    case HitData.DamageType.Poison:
                        return s.Get(Stat.PoisonResistPct);
                    default:
                        return 0f;
                }
            }

            internal float Effective(HitData.DamageType t, float extra)
            {
                return Resistances.Of(s, VanillaResists.SubjectOf(t), RawResist(t) + extra);
            }

            internal float Expected(HitData.DamageType t, float extra)
            {
                // Scales the baseline damage by how much the new effective resistance lets through
                // compared with the baseline resistance. For example, bare 100, rBare 0.2 and
                // effective 0.5 give 100 × 0.5 / 0.8 = 62.5. A type missing from either dictionary
                // throws.
                return bare[t] * (1f - Effective(t, extra)) / (1f - rBare[t]);
            }

            internal float FrostDamage(float hurt)
            {
                HitData hit = new HitData();
                hit.m_damage.m_frost = hurt;
                hit.m_point = mob.transform.position;
                hit.m_dir = Vector3.forward;
                // Returns the health lost to a pure frost hit on `mob`, measured before and after
                // the hit.
                float before = mob.GetHealth();
                mob.Damage(hit);
                return before - mob.GetHealth();
            }
        }

        private sealed class WeakMatch
        {
            public float k;

            internal bool Matches(string r)
            {
                // Needs the fire weakness label and "×" followed by `k` with up to two decimals in
                // invariant culture: k = 1.5 needs "×1.5" and k = 2 needs "×2".
                return r.Contains(VanillaResists.WeakLabel(HitData.DamageType.Fire))
                    && r.Contains("×" + k.ToString("0.##", CultureInfo.InvariantCulture));
            }
        }

        private sealed class ReekMatch
        {
            public Character reek;

            internal bool Follows(GroundTelegraph t)
            {
                // True only for a telegraph whose Follows points at `reek`.
                return t != null && t.Follows == reek;
            }
        }

        /// <summary>
        /// State for the wanderer scenario. The c1–c5 fields and their indices are filled by five
        /// callbacks, a1 and a2 show whether the first two fired, and kActive, kLast and kSerial
        /// hold saved key values that Cleanup writes back.
        /// </summary>
        private sealed class WandererRun
        {
            public ZDOID wid;
            public List<LootCatalog.EntryDef> testPool;
            public List<string> ids;
            public EncounterDesk.Code c1;
            public int i1;
            public bool a1;
            public EncounterDesk.Code c2;
            public int i2;
            public bool a2;
            public EncounterDesk.Code c3;
            public int i3;
            public string gift;
            public EncounterDesk.Code c4;
            public EncounterDesk.Code c5;
            public List<ZDOID> made;
            public List<LootCatalog.EntryDef> injected;
            public List<(LootCatalog.EntryDef, int)> lowered;
            public string kActive;
            public string kLast;
            public string kSerial;
            public Player p;

            internal bool IsOurs(Wanderer x)
            {
                // Identifies the wanderer by its ZDO uid, and only through a view that is present
                // and valid.
                return x != null && x.View != null && x.View.IsValid() && x.View.GetZDO().m_uid == wid;
            }

            internal bool InPool(string x)
            {
                return testPool.Exists(e => e.Id == x);
            }

            internal bool IsTestItem(ItemDrop.ItemData i)
            {
                // Items are matched by their drop prefab name, so an item without a prefab never
                // counts.
                return i.m_dropPrefab != null && ids.Contains(i.m_dropPrefab.name);
            }

            internal void OnFirst(EncounterDesk.Code c, int i)
            {
                c1 = c;
                i1 = i;
                a1 = true;
            }

            internal void OnSecond(EncounterDesk.Code c, int i)
            {
                c2 = c;
                i2 = i;
                a2 = true;
            }

            internal void OnThird(EncounterDesk.Code c, int i)
            {
                c3 = c;
                i3 = i;
            }

            internal bool IsGift(ItemDrop.ItemData i)
            {
                return i.m_dropPrefab != null && i.m_dropPrefab.name == gift;
            }

            internal void OnFourth(EncounterDesk.Code c, int i)
            {
                c4 = c;
            }

            internal void OnFifth(EncounterDesk.Code c, int i)
            {
                c5 = c;
            }

            /// <summary>
            /// The director is paused throughout teardown and resumed only at the end. Spawned ZDOs
            /// are destroyed, injected uniques are removed, and lowered entries get their previous
            /// minimum level back.
            /// </summary>
            internal void Cleanup()
            {
                Encounters.HallMaps.HallMapShopWindow.Close();
                WandererDirector.Paused = true;
                foreach (ZDOID id in made)
                    EncounterWorld.Destroy(ZDOMan.instance.GetZDO(id));
                foreach (LootCatalog.EntryDef def in injected)
                    LootCatalog.Uniques.Remove(def);
                // Each entry pairs a catalog definition with the MinLevel it had before the test
                // lowered it.
                foreach (var (def, level) in lowered)
                    def.MinLevel = level;
                // Writes back the three wanderer keys that were saved into kActive, kLast and
                // kSerial.
                SelfTest.KeyBack("pov_wand_at", kActive);
                SelfTest.KeyBack("pov_wand_last", kLast);
                SelfTest.KeyBack("pov_wand_serial", kSerial);
                // Passes null for the linger tunable.
                Tunables.TestSet("wanderer.linger", null);
                SelfTest.Clear(p);
                WandererDirector.Paused = false;
            }
        }

        private sealed class WikiRun
        {
            public int bad;
            public Transform root;
            public WikiWindow w;

            internal void Check(string what, bool ok, string detail)
            {
                if (!ok) bad++;
                SelfTest.Line("  wiki1109 " + what + ": " + detail + (ok ? "" : "  ! FAIL"));
            }

            internal IEnumerator RunLanguage(string lang, string articleKey, string searchWord, string expectKey)
            {
                // Switches language, hides the window, lets one frame pass, then toggles it open
                // again, so the checks run against a window opened after the switch.
                L.Force = lang;
                L.Reload();
                WikiWindow.Hide();
                yield return null;
                WikiWindow.Toggle(root);
                yield return SelfTest.W(0.4f);
                w = WikiWindow.Instance;
                w.SelectForTest(articleKey);
                yield return SelfTest.W(0.5f);
                Wiki.Term article = Wiki.Find(articleKey);
                // Passes only if the selection took, the body contains the article's shown title,
                // and the body is longer than 200 characters.
                Check(lang + " article",
                    w.Selected == articleKey && w.Body.text.Contains(article.Shown) && w.Body.text.Length > 200,
                    string.Format("{0}: body {1} chars", article.Shown, w.Body.text.Length));
                // Canvases and the text mesh are forced to update first, so `textInfo.linkCount`
                // is current when it is read.
                Canvas.ForceUpdateCanvases();
                w.Body.ForceMeshUpdate(false, false);
                int links = w.Body.textInfo.linkCount;
                Check(lang + " links in body", links > 0, string.Format("{0} links", links));
                yield return SelfTest.Shot("wiki-" + lang + "-article", 0.25f);

                // TextMeshPro's linkInfo array can be longer than linkCount, hence Take(links).
                // The first link whose ID resolves in the wiki is used.
                string firstLink = w.Body.textInfo.linkInfo.Take(links)
                    .Select(l => l.GetLinkID())
                    .FirstOrDefault(k => Wiki.Find(k) != null);
                if (firstLink != null)
                {
                    // The tip is placed at 55% of screen width and 70% of height. With no
                    // resolvable link, both the hover check and its screenshot are skipped.
                    TreeWindow.Instance.ShowWikiTip(firstLink, new Vector2(Screen.width * 0.55f, Screen.height * 0.7f));
                    yield return SelfTest.W(0.4f);
                    Transform tip = root.Find("WikiTip");
                    Check(lang + " hover", tip != null && tip.gameObject.activeSelf, firstLink + ": tip shown");
                    yield return SelfTest.Shot("wiki-" + lang + "-hover", 0.25f);
                    TreeWindow.Instance.HideWikiTip();
                    yield return SelfTest.W(0.5f);
                }

                // The "combat-dealing" section is folded for the screenshot and unfolded again, so
                // later steps see the normal layout.
                w.ToggleForTest("combat-dealing", false);
                yield return SelfTest.W(0.2f);
                yield return SelfTest.Shot("wiki-" + lang + "-fold", 0.25f);
                w.ToggleForTest("combat-dealing", true);

                // Focuses the search box and lets two frames pass before checking that typing is
                // detected and tree keys are blocked.
                EventSystem.current?.SetSelectedGameObject(w.SearchBox.gameObject);
                w.SearchBox.ActivateInputField();
                yield return null;
                yield return null;
                Check(lang + " typing blocks tree keys", WikiWindow.Typing && !Plugin.KeysFree(),
                    string.Format("Typing {0}, KeysFree {1}", WikiWindow.Typing, Plugin.KeysFree()));
                // The search word is typed in upper case, so the check also shows that matching
                // ignores case.
                w.SearchBox.text = searchWord.ToUpperInvariant();
                yield return SelfTest.W(0.3f);
                Check(lang + " search", w.ResultCount > 0 && w.FirstResultKey == expectKey,
                    string.Format("'{0}' -> {1} results, first {2}", searchWord, w.ResultCount, w.FirstResultKey));
                yield return SelfTest.Shot("wiki-" + lang + "-search", 0.25f);
                // Clears the query and the selection, so the next language starts from an empty
                // search.
                w.SearchBox.text = "";
                EventSystem.current?.SetSelectedGameObject(null);
                yield return null;
            }
        }

        private sealed class WikiSearchRun
        {
            public int bad;
            public Transform root;
            public WikiWindow w;
            public string Ink;

            internal void Check(string what, bool ok, string detail)
            {
                if (!ok) bad++;
                SelfTest.Line("  wikisearch " + what + ": " + detail + (ok ? "" : "  ! FAIL"));
            }

            /// <summary>
            /// Opens the window the same way RunLanguage does: force language, hide, wait a frame,
            /// toggle open.
            /// </summary>
            internal IEnumerator OpenIn(string lang)
            {
                L.Force = lang;
                L.Reload();
                WikiWindow.Hide();
                yield return null;
                WikiWindow.Toggle(root);
                yield return SelfTest.W(0.4f);
                w = WikiWindow.Instance;
            }

            internal bool HitsBurning((string, string, int) r)
            {
                // A result counts when its third item is positive and its second item contains
                // `Ink` + "burning", ignoring case.
                return r.Item3 > 0 && r.Item2.IndexOf(Ink + "burning", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        private sealed class RuneMatch
        {
            public string rune;

            /// <summary>
            /// Matches the rune by prefab name in any inventory row except row 0; OnTop matches
            /// only row 0.
            /// </summary>
            internal bool BelowTop(ItemDrop.ItemData i)
            {
                return i.m_dropPrefab != null && i.m_dropPrefab.name == rune && i.m_gridPos.y > 0;
            }

            internal bool OnTop(ItemDrop.ItemData i)
            {
                return i.m_dropPrefab != null && i.m_dropPrefab.name == rune && i.m_gridPos.y == 0;
            }
        }

        private sealed class StumpMatch
        {
            public Vector3 at;

            internal bool IsStump(Destructible d)
            {
                // A destructible within 2 units horizontally whose lower-cased name contains
                // "stub" or "stump".
                return d != null && Utils.DistanceXZ(d.transform.position, at) < 2f
                    && (d.name.ToLowerInvariant().Contains("stub") || d.name.ToLowerInvariant().Contains("stump"));
            }
        }

        /// <summary>
        /// Pairs a bush object with the direction used for hits on it.
        /// </summary>
        private struct ace { public GameObject bush; public Vector3 fw; }

        private sealed class BushRun
        {
            public int bad;
            public Player p;

            internal void Check(bool ok, string text)
            {
                if (!ok) bad++;
                SelfTest.Line("  " + (ok ? "OK   " : "FAIL ") + text);
            }

            /// <summary>
            /// Puts the same amount into chop, slash and blunt, with tool tier 100, aimed half a
            /// unit above the bush's origin and attributed to `p`.
            /// </summary>
            internal HitData Hit(float dmg, ref SelfTest.ace a)
            {
                HitData hit = new HitData();
                hit.m_damage.m_chop = dmg;
                hit.m_damage.m_slash = dmg;
                hit.m_damage.m_blunt = dmg;
                hit.m_toolTier = 100;
                hit.m_point = a.bush.transform.position + Vector3.up * 0.5f;
                hit.m_dir = a.fw;
                hit.SetAttacker(p);
                return hit;
            }

            /// <summary>
            /// Counts a failure without writing a log line, unlike Check.
            /// </summary>
            internal void Tally(bool ok)
            {
                if (!ok) bad++;
            }

            internal void TallyAgain(bool ok)
            {
                if (!ok) bad++;
            }
        }

        private sealed class ContainsMatch
        {
            public string want;

            internal bool Has(string x)
            {
                // Ordinal substring test; a null `x` throws.
                return x.Contains(want);
            }
        }

        private sealed partial class PortalRun
        {
            public int bad;
            /// <summary>
            /// Per-index health baselines that Hurt and Lost compare against.
            /// </summary>
            public float[] health;
            public Player p;

            internal void Check(bool ok, string text)
            {
                if (!ok) bad++;
                SelfTest.Line("  " + text + (ok ? "" : " ! FAIL"));
            }

            internal bool Hurt(Character c, int i)
            {
                return c.GetHealth() < health[i];
            }

            internal string Lost(Character c, int i)
            {
                // Health lost since the baseline, to one decimal: a baseline of 100 and current
                // health of 87.5 give "12.5".
                return (health[i] - c.GetHealth()).ToString("0.0");
            }

            internal float DistanceSq(Teleport t)
            {
                // Squared distance, which is enough for ranking portals by nearness.
                return (t.transform.position - p.transform.position).sqrMagnitude;
            }
        }

        private sealed class ClassRun
        {
            public int bad;
            public Player p;
            public Progress pr;
            public Character mob;
            public Character wolf;

            internal void Check(bool ok, string s)
            {
                if (!ok) bad++;
                SelfTest.Line("  " + s + (ok ? "" : "  ! FAIL"));
            }

            internal void ResetClasses()
            {
                // Keys are copied with ToList first, because removing entries while enumerating
                // the dictionary's own Keys would throw.
                foreach (string key in p.m_customData.Keys.Where(k => k.StartsWith("pt.class.")).ToList())
                    p.m_customData.Remove(key);
                p.m_customData.Remove("pt.sub.active");
                Progress.Current?.RecomputeStats();
            }

            internal void Allocate(string cls, params string[] nodes)
            {
                // Saves the requested nodes plus every node on a path back to a start node, so the
                // allocation is connected.
                ClassTrees.Def def = ClassTrees.Of(cls);
                HashSet<string> keep = new HashSet<string>(nodes);
                Dictionary<string, string> parent = new Dictionary<string, string>();
                Queue<ClassTrees.ClassNode> queue = new Queue<ClassTrees.ClassNode>();
                // Breadth-first search from all start nodes. Each reached node records the node it
                // was first reached from, and nodes next to a start get "" so the later walk stops
                // there.
                foreach (ClassTrees.ClassNode n in def.Nodes)
                {
                    if (n.Start) queue.Enqueue(n);
                }
                while (queue.Count > 0)
                {
                    ClassTrees.ClassNode from = queue.Dequeue();
                    foreach (ClassTrees.ClassNode next in def.Neighbours(from))
                    {
                        // Start nodes never get a parent entry, and the first parent found is
                        // kept, which gives a shortest path.
                        if (!next.Start && !parent.ContainsKey(next.Local))
                        {
                            parent[next.Local] = from.Start ? "" : from.Local;
                            queue.Enqueue(next);
                        }
                    }
                }
                foreach (string node in nodes)
                {
                    string step = node;
                    // Example: S → A → B gives parent[A] = "" and parent[B] = "A", so requesting B
                    // keeps B and A. A node missing from the map is kept as given, with nothing
                    // added for it.
                    while (!string.IsNullOrEmpty(step) && parent.TryGetValue(step, out string up))
                    {
                        keep.Add(step);
                        step = up;
                    }
                }
                p.m_customData["pt.sub.active"] = cls;
                // Saved as a comma-joined list under the class's key, with this class marked
                // active.
                p.m_customData[ClassTrees.SaveKey(cls)] = string.Join(",", keep);
                Progress.Current?.RecomputeStats();
            }

            internal bool IsOpenTravel(Node n)
            {
                // An unallocated, unbroken travel node that has at least one option.
                return n.Size == NodeSize.Travel && !n.Broken && n.Options != null && n.Options.Count > 0 && !pr.Allocated.Contains(n.Id);
            }

            internal HitData WolfHit()
            {
                // A 10-point slash hit on `mob`, attributed to `wolf` and marked as an enemy hit.
                HitData hit = new HitData
                {
                    m_point = mob.GetCenterPoint(),
                    m_dir = Vector3.forward,
                    m_hitType = HitData.HitType.EnemyHit
                };
                hit.m_damage.m_slash = 10f;
                hit.SetAttacker(wolf);
                return hit;
            }
        }

        private sealed partial class VenomRun
        {
            public int bad;
            public Player p;
            public EnvMan env;
            /// <summary>
            /// The fields named with "Was" or "0" hold values captured before the test;
            /// RestoreCamera and RestoreDaylight write them back.
            /// </summary>
            public bool dayWas;
            public float timeWas;
            public Camera eye;
            public GameCamera gc;
            public GameObject hudRoot;
            public bool gcWas;
            public float fov0;
            public bool hudWas;
            public float statusScale0;
            public Vector3 at;
            public long me;

            internal void Check(bool ok, string s)
            {
                if (!ok) bad++;
                SelfTest.Line("  " + s + (ok ? "" : "  ! FAIL"));
            }

            internal Character Dummy(Vector3 where)
            {
                Character mob = SelfTest.Mob(p, "Greyling", where);
                if (mob == null) return null;
                // The AI is switched off, and 5000 health keeps the dummy standing through the
                // test.
                MonsterAI ai = mob.GetComponent<MonsterAI>();
                if (ai != null) ai.enabled = false;
                mob.SetMaxHealth(5000f);
                mob.SetHealth(5000f);
                return mob;
            }

            internal void Daylight()
            {
                if (env != null)
                {
                    // Fixes the debug time at 0.5 and forces the "Clear" environment; this does
                    // nothing without an EnvMan.
                    env.m_debugTimeOfDay = true;
                    env.m_debugTime = 0.5f;
                    env.SetForceEnvironment("Clear");
                }
            }

            internal void RestoreDaylight()
            {
                if (env != null)
                {
                    env.m_debugTimeOfDay = dayWas;
                    env.m_debugTime = timeWas;
                    // An empty name is passed to clear the forced environment again.
                    env.SetForceEnvironment("");
                }
            }

            internal void Dress()
            {
                foreach (string name in new[] { "ArmorRootChest", "ArmorRootLegs", "HelmetRoot", "CapeTrollHide", "AxeJotunBane" })
                {
                    // Each of the five items is given and equipped, and any that comes back null
                    // is skipped.
                    ItemDrop.ItemData item = SelfTest.Kit(SelfTest.GiveRaw(p, name));
                    if (item != null) p.EquipItem(item, true);
                }
            }

            internal void Frame(Vector3 subject, float dist = 3.2f, bool hud = false, float fov = 50f)
            {
                Daylight();
                if (eye == null) return;
                // The game camera component is disabled so it does not move the camera back after
                // it is placed here.
                if (gc != null) gc.enabled = false;
                if (hudRoot != null) hudRoot.SetActive(hud);
                Vector3 chest = p.transform.position + Vector3.up * 1f;
                Vector3 toward = subject - chest;
                toward.y = 0f;
                // If the subject is within 0.2 units horizontally of the chest, the player's
                // facing is used, which avoids normalizing a near-zero vector.
                if (toward.sqrMagnitude < 0.04f) toward = p.transform.forward;
                toward.Normalize();
                Vector3 side = Vector3.Cross(Vector3.up, toward);
                Vector3 mid = Vector3.Lerp(chest, subject, 0.55f);
                eye.fieldOfView = fov;
                // Offsets scale with `dist`: at 3.2 the camera sits 2.56 units to the side, 1.28
                // back and 0.8 up from the point 55% of the way from chest to subject.
                eye.transform.position = mid + side * dist * 0.8f - toward * dist * 0.4f + Vector3.up * dist * 0.25f;
                eye.transform.LookAt(mid);
            }

            internal void FrameHud(Character c)
            {
                if (eye == null || c == null) return;
                Daylight();
                // Enemy status bars are scaled to 3 for the shot, and RestoreCamera resets them to
                // `statusScale0`.
                if (Plugin.EnemyStatusScale != null) Plugin.EnemyStatusScale.Value = 3f;
                Vector3 top = c.GetTopPoint();
                Vector3 head = p.transform.position + Vector3.up * 1.6f;
                Vector3 toward = top - head;
                toward.y = 0f;
                if (toward.sqrMagnitude < 0.04f) toward = p.transform.forward;
                toward.Normalize();
                if (gc != null) gc.enabled = false;
                if (hudRoot != null) hudRoot.SetActive(true);
                eye.fieldOfView = 28f;
                // A narrow 28° view placed 4 units back, 0.8 to the side and 0.5 above the
                // creature's top point.
                eye.transform.position = top - toward * 4f + Vector3.Cross(Vector3.up, toward) * 0.8f + Vector3.up * 0.5f;
                eye.transform.LookAt(top + Vector3.up * 0.1f);
            }

            internal void RestoreCamera()
            {
                if (gc != null) gc.enabled = gcWas;
                if (eye != null) eye.fieldOfView = fov0;
                if (hudRoot != null) hudRoot.SetActive(hudWas);
                if (Plugin.EnemyStatusScale != null) Plugin.EnemyStatusScale.Value = statusScale0;
                RestoreDaylight();
            }

            internal void CheckCues(string notable, params SerpentKeeper.Cue[] cues)
            {
                foreach (SerpentKeeper.Cue c in cues)
                {
                    // A cue passes if anything was spawned for it; the log shows the expected
                    // parts and the distinct names seen.
                    List<string> seen = SerpentKeeper.Spawned[(int)c];
                    Check(seen.Count > 0, string.Format("{0}: cue {1} expected [{2}], seen [{3}]",
                        notable, c, string.Join(" + ", SerpentKeeper.Expected(c)), string.Join(AgComma, seen.Distinct())));
                }
            }

            internal IEnumerator Shoot(string notable, Vector3 subject, float dist = 3.2f, Character near = null)
            {
                Frame(subject, dist, false, 50f);
                yield return SelfTest.W(0.09f);
                // Unity writes the capture at the end of the frame, so the pause before
                // RestoreCamera keeps the framed view in place while it is taken.
                ScreenCapture.CaptureScreenshot(SelfTest.ntBase + "-venom-" + notable + ".png");
                SelfTest.DumpFx(notable, near);
                yield return SelfTest.W(0.2f);
                RestoreCamera();
            }

            internal IEnumerator ShootHud(string notable, Character c)
            {
                FrameHud(c);
                yield return SelfTest.W(0.35f);
                Transform gui = null;
                Vector3 scale0 = Vector3.one;
                // The creature's HUD element, if it exists, is tripled in size for the shot, and
                // its original scale is restored after the capture.
                if (EnemyHud.instance != null && EnemyHud.instance.m_huds.TryGetValue(c, out EnemyHud.HudData hud))
                {
                    if (hud?.m_gui != null)
                    {
                        gui = hud.m_gui.transform;
                        scale0 = gui.localScale;
                        gui.localScale = scale0 * 3f;
                    }
                }
                yield return SelfTest.W(0.15f);
                ScreenCapture.CaptureScreenshot(SelfTest.ntBase + "-venom-" + notable + ".png");
                SelfTest.DumpFx(notable, c);
                yield return SelfTest.W(0.2f);
                if (gui != null) gui.localScale = scale0;
                RestoreCamera();
            }
        }
    }
}
