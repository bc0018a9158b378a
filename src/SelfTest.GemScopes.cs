/*
 * Puts the test arena into a known start state and records baseline attacks, then keeps the shared
 * values that the gem self-test steps use. The arena helper removes nearby non-player characters
 * and reapplies the modifier rows. It also loads a fully unlocked gem board, restocks ammo and
 * restores the player's pose. Baselines are cached as one GaRun per weapon prefab and attack
 * index. Each small scope class carries the values one test needs, such as a gem definition, a
 * board, a player or a cost factor, and exposes predicates or coroutines over them, so LINQ
 * queries and yielded steps read the same state. Every helper that changes the board follows
 * GemPlayer.TestSet with Invalidate and SchemeChanged before reading GemPlayer.Scheme.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PassiveTree.Gems;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// In-game verifier for the gem system.
    /// </summary>
    public static partial class SelfTest {
        private sealed partial class GemArenaScope {
            public GemArena gemArena;
            public Vector3 fwd;
            public Dictionary<string, GaRun> baseline = new Dictionary<string, GaRun>();

            /// <summary>The arena foe for the weapon, set out in front of the player along fwd.</summary>
            Character PlaceFoe(GaRep rep) => new GemArenaFoe { Fwd = fwd, Baseline = baseline, Arena = gemArena }.PlaceFoe(rep);

            /// <summary>
            /// Returns the player to gemArena.Home facing fwd with zero pitch. The transform rotation,
            /// m_lookYaw, m_lookPitch and SetLookDir are all set, so body rotation and look state
            /// agree before the next attack.
            /// </summary>
            internal void ResetPose() {
                SelfTest.Move(gemArena.P, gemArena.Home);
                gemArena.P.transform.rotation = Quaternion.LookRotation(fwd);
                ((Character)gemArena.P).m_lookYaw = Quaternion.LookRotation(fwd);
                gemArena.P.m_lookPitch = 0f;
                ((Character)gemArena.P).SetLookDir(fwd, 0f);
            }

            /// <summary>
            /// Rebuilds the arena between tests, so callers should expect no earlier board, rows,
            /// skill buttons or spawned characters to survive it. Rows receives gemArena.Rows followed
            /// by extra, so an empty extra list restores only the standing rows.
            /// </summary>
            internal IEnumerator ResetArena(List<Mod> extra) {
                SpellGems.TestEndSkin();
                // The character list is copied with ToList, so the loop walks a snapshot while
                // characters are being destroyed.
                foreach (Character c in Character.GetAllCharacters().ToList()) {
                    // Only non-players within 80 units of home are removed; the player and
                    // anything farther away are left alone.
                    if (c != null && !c.IsPlayer() && Vector3.Distance(c.transform.position, gemArena.Home) < 80f) {
                        // A missing ZNetView gives null, which ?? turns into false, so such
                        // characters are skipped rather than destroyed.
                        if (c.GetComponent<ZNetView>()?.IsValid() ?? false) {
                            ZNetScene.instance.Destroy(c.gameObject);
                        }
                    }
                }
                SkillButtons.TestClear();
                SelfTest.Clear(gemArena.P);
                SelfTest.Rows(gemArena.Rows.Concat(extra).ToArray());
                // Starts from BoardState.Fresh and unlocks every cell in GemBoard.Cells, so no
                // placement test runs into a locked cell.
                BoardState board = BoardState.Fresh();
                foreach (Cell cell in GemBoard.Cells) {
                    board.Unlocked.Add(cell.Id);
                }
                GemPlayer.TestSet(board);
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                ItemGrants.Forget();
                // Adds 100 of each ammo prefab and pins them to grid slots (2,3) and (3,3); when
                // AddItem returns null, the positioning is skipped.
                foreach (string ammo in new[] { "ArrowWood", "BoltBone" }) {
                    ItemDrop.ItemData item = gemArena.P.GetInventory().AddItem(ammo, 100, 1, 0, 0L, "", false, false);
                    if (item != null) {
                        item.m_gridPos = new Vector2i(ammo == "ArrowWood" ? 2 : 3, 3);
                    }
                }
                // The pose is reset last, after all inventory and board changes.
                ResetPose();
                yield return SelfTest.W(0.2f);
            }

            /// <summary>
            /// Runs attack k of rep.Prefab once in a clean arena and stores the resulting GaRun in
            /// baseline under Prefab#k; for example, prefab X with k = 2 gives the key "X#2". A
            /// second call with the same key returns at once, so each baseline is measured only
            /// once.
            /// </summary>
            internal IEnumerator RecordBaseline(SelfTest.GaRep rep, int k) {
                string key = rep.Prefab + "#" + k;
                if (baseline.ContainsKey(key)) {
                    yield break;
                }
                // The empty extra list means the baseline carries only the standing gemArena.Rows and
                // none of a test's own modifiers.
                yield return ResetArena(new List<Mod>());
                ItemDrop.ItemData weapon = SelfTest.GaGive(gemArena.P, rep.Prefab, new Vector2i(0, 0));
                yield return SelfTest.Wield(gemArena.P, weapon, 4f);
                yield return SelfTest.W(0.4f);
                // SpWait gets the condition that the player has left any minor action, with a
                // limit of 6f, before the foe is made and the attack starts.
                yield return SelfTest.SpWait(() => !gemArena.P.InMinorAction(), 6f);
                Character foe = PlaceFoe(rep);
                yield return SelfTest.W(0.4f);
                SelfTest.GaRun run = new SelfTest.GaRun();
                // acdl receives k, the foe, null and run. Afterwards the foe and every non-null
                // character in run.BornList are destroyed, so the next test starts without them.
                yield return gemArena.Run(k, foe, null, run);
                if (foe != null) {
                    ZNetScene.instance.Destroy(foe.gameObject);
                }
                foreach (Character c in run.BornList) {
                    if (c != null) {
                        ZNetScene.instance.Destroy(c.gameObject);
                    }
                }
                // The run is stored only after cleanup, so if the coroutine is stopped earlier no
                // entry is written and the next call records it again.
                baseline[key] = run;
            }
        }
        private sealed class DefScope {
            public GemDef d;
            public GemArenaScope arena;
            public DefScope() {
            }
            /// <summary>
            /// Compares defs by reference. A null GemInstance gives null through ?., which counts
            /// as holding d only when d is itself null.
            /// </summary>
            internal bool HoldsDef(KeyValuePair<string, GemInstance> kv) {
                return kv.Value?.Def == d;
            }
        }
        private sealed class FitScope {
            public bool blockNative;
            public DefScope defScope;
            public FitScope() {
            }
            /// <summary>
            /// A prefab fits when GaClone returns an item and either SkillButtons.Fits accepts
            /// defScope.d for the arena player and that item, or blockNative is set and the prefab
            /// is one-handed. Because &amp;&amp; binds tighter than ||, blockNative &amp;&amp;
            /// r.OneHand is a separate alternative.
            /// </summary>
            internal bool Fits(SelfTest.GaRep r) {
                ItemDrop.ItemData item = SelfTest.GaClone(r.Prefab);
                return item != null && (SkillButtons.Fits(defScope.d, defScope.arena.gemArena.P, item) || blockNative && r.OneHand);
            }
        }
        private sealed class KindScope {
            public SelfTest.GaRep r;
            public KindScope() {
            }
            internal bool SameKind(SelfTest.GaRep x) {
                return x.Kind == r.Kind;
            }
        }
        private sealed class StartBoardScope {
            public BoardState st0;
            public StartBoardScope() {
            }
            /// <summary>
            /// A cell is free only when st0 reports it open and no gem sits at it; a locked empty
            /// cell is not free.
            /// </summary>
            internal bool IsFree(Cell x) {
                return st0.IsOpen(x.Id) && st0.At(x.Id) == null;
            }
        }
        private sealed partial class BoardScope {
            public BoardState st;
            public BoardScope() {
            }
            /// <summary>
            /// Applies the same rule as StartBoardScope.IsFree, but against st.
            /// </summary>
            internal bool IsFree(Cell x) {
                return st.IsOpen(x.Id) && st.At(x.Id) == null;
            }
        }
        /// <summary>
        /// Holds the player, weapon, two cells, a scale factor k and a reflected stamina getter,
        /// plus three results that the SetS setters fill.
        /// </summary>
        private sealed partial class CostScope {
            public Player p;
            public float k;
            public Cell c0;
            public Cell c1;
            public float s1;
            public float s15;
            public float s20;
            public CostScope() {
            }
            /// <summary>
            /// Linear level scale that equals 1 at level 1 and rises by k per level. With k = 0.05,
            /// level 5 gives 1.2 and level 20 gives 1.95; level 0 gives 1 - k.
            /// </summary>
            internal float Scale(int lv) {
                return 1f + k * (lv - 1);
            }
            /// <summary>
            /// Builds a board with storm-proc at c1; when meta is set, it also puts activate-hit at
            /// c0. It then reads the computed scheme. reserve is the trigger node's Reserve, and it
            /// is 0 when meta is false or c0 produced no node. The method returns SpellGems.Cost
            /// for the storm node, or -1 as a sentinel when c1 produced no node.
            /// </summary>
            internal float StormCost(int rank, bool meta, out float reserve) {
                BoardState board = meta
                    ? SelfTest.GbBoard(new[] { (c0.Id, "activate-hit"), (c1.Id, "storm-proc") })
                    : SelfTest.GbBoard(new[] { (c1.Id, "storm-proc") });
                // The rank is written after GbBoard builds the board and before TestSet, so the
                // scheme is computed at that rank.
                board.Cells[c1.Id].Rank = rank;
                GemPlayer.TestSet(board);
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                Scheme scheme = GemPlayer.Scheme;
                // TryGetValue leaves storm null when the key is missing, and the -1 check below
                // relies on that.
                scheme.Nodes.TryGetValue(c1.Id, out Gems.Node storm);
                Gems.Node trigger = null;
                if (meta) {
                    scheme.Nodes.TryGetValue(c0.Id, out trigger);
                }
                reserve = trigger != null ? trigger.Reserve : 0f;
                if (storm == null) {
                    return -1f;
                }
                return SpellGems.Cost(storm);
            }
            /// <summary>
            /// Places tech-cyclone alone at c0 at the given rank and recomputes stats when a
            /// Progress is current. After SelfTest.W(0.5f) it reads the sword attack's stamina
            /// through getStamina. The value is delivered through got because this is a coroutine.
            /// got receives -1 when the sword has no attack or the attack was not made by
            /// Cyclone.Provider.
            /// </summary>
            internal IEnumerator CycloneStamina(int rank, Action<float> got) {
                BoardState board = SelfTest.GbBoard(new[] { (c0.Id, "tech-cyclone") });
                board.Cells[c0.Id].Rank = rank;
                GemPlayer.TestSet(board);
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                Progress.Current?.RecomputeStats();
                yield return SelfTest.W(0.5f);
                Attack attack = sword?.m_shared?.m_attack;
                if (attack == null || AltAttacks.MadeBy(attack) != Cyclone.Provider) {
                    got(-1f);
                    yield break;
                }
                // The character and weapon are set on the shared attack before the reflected call,
                // so the getter reads this player and sword.
                attack.m_character = p;
                attack.m_weapon = sword;
                got((float)getStamina.Invoke(attack, null));
            }
            /// <summary>
            /// SetS1, SetS15 and SetS20 match Action&lt;float&gt;, so they can be passed directly
            /// as the got callback of CycloneStamina.
            /// </summary>
            internal void SetS1(float v) {
                s1 = v;
            }
            internal void SetS15(float v) {
                s15 = v;
            }
            internal void SetS20(float v) {
                s20 = v;
            }
        }
        private sealed class PierceScope {
            public GemDef pierce;
            public GemDef shards;
            public PierceScope() {
            }
            /// <summary>
            /// A stat key counts as untouched when it appears neither in pierce.Counts nor in
            /// pierce.Drawbacks.
            /// </summary>
            internal bool IsUntouched(string k) {
                return !pierce.Counts.ContainsKey(k) && !pierce.Drawbacks.Contains(k);
            }
            /// <summary>
            /// GrantedAt and LevelOfTier wrap the shards lookups as int-to-int functions, so they
            /// can be mapped over lists of levels or tiers.
            /// </summary>
            internal int GrantedAt(int l) {
                return GemLevels.Granted(shards, l);
            }
            internal int LevelOfTier(int t) {
                return GemItems.LevelOfTier(shards, t);
            }
        }
        private sealed class HitScope {
            public Player p;
            public ItemDrop.ItemData club;
            public int act;
            public Character foe;
            public HitScope() {
            }
            /// <summary>
            /// Sends a synthetic Hit event to GemRuntime carrying 10 blunt damage from club. Each
            /// call pre-increments act, so hits from a zero start carry actions 1, 2, 3 and every
            /// hit has a distinct action number. Without a foe, the position falls back to 3 units
            /// in front of the player.
            /// </summary>
            internal void FireHit(Character foe) {
                GemEvent ev = new GemEvent { Kind = TriggerEvent.Hit, Target = foe };
                ev.Pos = foe != null ? foe.GetCenterPoint() : p.transform.position + p.transform.forward * 3f;
                ev.Weapon = club;
                ev.Action = ++act;
                ev.HasHit = true;
                ev.HitDamage = new HitData.DamageTypes { m_blunt = 10f };
                GemRuntime.Fire(ev);
            }
        }
        private sealed class DamageScope {
            public Dictionary<string, float> dmg;
            public HitScope hit;
            public DamageScope() {
            }
            /// <summary>
            /// Applies rows, zeroes GemCast.LastDamage, fires one hit at hit.foe and stores
            /// LastDamage under key, overwriting any earlier entry. Zeroing first means a hit that
            /// deals nothing reads as 0 rather than as an older value. The foe is set back to 2000
            /// health so repeated measurements start from the same health.
            /// </summary>
            internal IEnumerator Measure(string key, params Mod[] rows) {
                SelfTest.Rows(rows);
                yield return SelfTest.W(ArenaBumpsMax);
                GemCast.LastDamage = 0f;
                hit.FireHit(hit.foe);
                dmg[key] = GemCast.LastDamage;
                hit.foe.SetHealth(2000f);
                yield return SelfTest.W(0.1f);
            }
        }
        private sealed class TripleCountScope {
            public int baseCount;
            public TripleCountScope() {
            }
            /// <summary>
            /// True only for exactly baseCount + 3, so both fewer and more fail.
            /// </summary>
            internal bool IsThreeMore(int c) {
                return c == baseCount + 3;
            }
        }
        private sealed class GrowthScope {
            public GemDef g;
            public GrowthScope() {
            }
            /// <summary>
            /// A stat grows when its level 1 and level 5 values differ by more than 1e-5; capacity
            /// is excluded whatever its values. For example, 0.1 then 0.15 counts as growth, while
            /// 0.1 at both levels does not.
            /// </summary>
            internal bool Grows(KeyValuePair<string, float> k) {
                return k.Key != "capacity" && Mathf.Abs(GemCatalog.Value(g, k.Key, 1) - GemCatalog.Value(g, k.Key, 5)) > 1e-05f;
            }
            internal string Describe(KeyValuePair<string, float> k) {
                // Formats a line such as "key 0.1->0.15" with up to three decimals, using values
                // recomputed from GemCatalog.
                return string.Format("{0} {1:0.###}->{2:0.###}", k.Key, GemCatalog.Value(g, k.Key, 1), GemCatalog.Value(g, k.Key, 5));
            }
        }
        private sealed class PairCountScope {
            public int baseCount;
            public PairCountScope() {
            }
            /// <summary>
            /// True only for exactly baseCount + 2.
            /// </summary>
            internal bool IsTwoMore(int n) {
                return n == baseCount + 2;
            }
        }
        private sealed class CopyScope {
            public Player p;
            public CopyScope() {
            }
            /// <summary>
            /// Totals every copy of instance iid: inventory items whose pt.gem.iid custom data
            /// equals iid, plus board cells holding that iid. A single gem moved between bag and
            /// board should total 1 whichever side holds it.
            /// </summary>
            internal int Copies(string iid) {
                return p.GetInventory().GetAllItems().Count(i => i.m_customData != null && i.m_customData.TryGetValue("pt.gem.iid", out string value) && value == iid)
                    + GemPlayer.State.Cells.Values.Count(g => g.Iid == iid);
            }
        }
        private sealed class AllBoardScope {
            public BoardState all;
            public AllBoardScope() {
            }
            internal bool IsClosed(string id) {
                return !all.IsOpen(id);
            }
        }
        private sealed class LostScope {
            public string[] gone;
            public string iidA;
            public CopyScope copies;
            public LostScope() {
            }
            internal bool MentionsGone(string r) {
                // Tags are stripped before the substring test, so markup inside r cannot split a
                // name from gone.
                return gone.Any(g => ItemTooltip.StripTags(r).Contains(g));
            }
            /// <summary>
            /// The four HasIidA variants share one test. A non-gem item gives a null iid, which
            /// matches only when iidA is null.
            /// </summary>
            internal bool HasIidA(ItemDrop.ItemData i) {
                return GemItems.InstanceOf(i)?.Iid == iidA;
            }
            internal bool HasIidA2(ItemDrop.ItemData i) {
                return GemItems.InstanceOf(i)?.Iid == iidA;
            }
            internal bool HasIidA3(ItemDrop.ItemData i) {
                return GemItems.InstanceOf(i)?.Iid == iidA;
            }
            internal bool HasIidA4(ItemDrop.ItemData i) {
                return GemItems.InstanceOf(i)?.Iid == iidA;
            }
            /// <summary>
            /// True only for a world drop holding iidA that lies within 6 units of the player in
            /// copies; null drops and other gems give false.
            /// </summary>
            internal bool IsDroppedNear(ItemDrop d) {
                if (d != null) {
                    if (GemItems.InstanceOf(d.m_itemData)?.Iid == iidA) {
                        return Vector3.Distance(d.transform.position, copies.p.transform.position) < 6f;
                    }
                }
                return false;
            }
        }
        private sealed class PickScope {
            public GemDef pick;
            public PickScope() {
            }
            internal bool IsPick(ItemDrop.ItemData i) {
                return GemItems.DefOf(i) == pick;
            }
        }
        private sealed class CatScope {
            public List<GemDef> all;
            public CatScope() {
            }
            /// <summary>
            /// For one tab tuple (category, label, count), true when the count equals the number of
            /// defs in all that GemCutWindow.In places in that category.
            /// </summary>
            internal bool CountMatches((GemCutWindow.Cat, string, int) c) {
                return c.Item3 == all.Count(g => GemCutWindow.In(g, c.Item1));
            }
            internal bool IsAllTab((GemCutWindow.Cat, string, int) c) {
                // Only the All tab with a count of exactly all.Count passes.
                return c.Item1 == GemCutWindow.Cat.All && c.Item3 == all.Count;
            }
        }
        private sealed class RotationScope {
            public List<Cell> start;
            public RotationScope() {
            }
            /// <summary>
            /// Rotates axial hex coordinates with (q, r) -&gt; (-q-r, q), a cyclic shift of cube
            /// coordinates that turns the board by 120 degrees, then looks for the result in start.
            /// For example, (1,0) maps to (-1,1) and (0,0) maps to itself.
            /// </summary>
            internal bool HasRotated(Cell c) {
                int q2 = -c.Q - c.R;
                int r2 = c.Q;
                return start.Any(o => o.Q == q2 && o.R == r2);
            }
        }
        private sealed class WaitScope {
            public HashSet<string> waiting;
            public WaitScope() {
            }
            internal bool IsGemKey(string k) {
                // Matches keys carrying a PT_Gem_ or gemhex: prefix for the tech, granted, spell
                // or meta groups. It also matches keys ending in a waited id, either as written or
                // as PT_Gem_ plus the id with dashes turned to underscores; for example, id tech-x
                // matches a key ending PT_Gem_tech_x.
                return k.Contains("PT_Gem_tech_") || k.StartsWith("gemhex:tech-")
                    || k.Contains("PT_Gem_granted_") || k.StartsWith("gemhex:granted-")
                    || k.Contains("PT_Gem_spell_") || k.StartsWith("gemhex:spell-")
                    || k.Contains("PT_Gem_meta_") || k.StartsWith("gemhex:meta-")
                    || waiting.Any(id => k.EndsWith(id) || k.EndsWith("PT_Gem_" + id.Replace('-', '_')));
            }
        }
        private sealed class AttackWaitScope {
            public Player p;
            public AttackWaitScope() {
            }
            /// <summary>
            /// Yields one frame at a time while the player is attacking or Cyclone.Spinning is set.
            /// It gives up after 3 seconds of Time.time even if either is still true, so a stuck
            /// flag cannot hold the test forever.
            /// </summary>
            internal IEnumerator WaitAttackEnd() {
                float t = Time.time;
                while ((p.InAttack() || Cyclone.Spinning) && Time.time - t < 3f) {
                    yield return null;
                }
            }
        }
        private sealed class LeapScope {
            public GemDef leap;
            public GemDef wide;
            public GemDef deep;
            public LeapScope() {
            }
            /// <summary>
            /// Moves the leap gem from its home cell to c through GemPlayer.Move, which returns a
            /// non-null reason when it refuses. The reason is passed to SelfTest.Ac only after
            /// Invalidate and AltAttacks.Refresh have run, so both steps happen whether or not the
            /// move succeeded.
            /// </summary>
            internal IEnumerator PlaceLeap(Cell c) {
                yield return SelfTest.W(ArenaBumpsMax);
                string why = GemPlayer.Move(GemBoard.HomeOf(leap), c.Id);
                yield return SelfTest.W(ArenaBumpsMax);
                GemPlayer.Invalidate();
                AltAttacks.Refresh();
                yield return SelfTest.W(0.2f);
                if (why != null) {
                    SelfTest.Ac(false, "Leap Slam onto the board: " + why);
                }
            }
            /// <summary>
            /// The numbered IsWide and IsDeep copies each compare a scheme node's Def by reference
            /// with wide or deep.
            /// </summary>
            internal bool IsWide(Gems.Node s) {
                return s.Def == wide;
            }
            internal bool IsWide2(Gems.Node s) {
                return s.Def == wide;
            }
            internal bool IsDeep(Gems.Node s) {
                return s.Def == deep;
            }
            internal bool IsDeep2(Gems.Node s) {
                return s.Def == deep;
            }
            internal bool IsWide3(Gems.Node s) {
                return s.Def == wide;
            }
            internal bool IsWide4(Gems.Node s) {
                return s.Def == wide;
            }
        }
        private sealed class SingleCellScope {
            public Cell c0;
            public SingleCellScope() {
            }
            /// <summary>
            /// Replaces the whole board with one holding only gem id at c0, so anything placed
            /// earlier is dropped.
            /// </summary>
            internal IEnumerator SetOnly(string id) {
                GemPlayer.TestSet(SelfTest.GbBoard(new[] { (c0.Id, id) }));
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                yield return SelfTest.W(0.25f);
            }
        }
        private sealed class RightClickScope {
            public MethodInfo rightClick;
            public InventoryGui gui;
            public Inventory inv;
            public ItemDrop.ItemData sword;
            public RightClickScope() {
            }
            internal void RightClick(ItemDrop.ItemData it) {
                // Invokes the inventory GUI's right-click handler by reflection, passing the
                // player grid, the item and its own grid position.
                rightClick.Invoke(gui, new object[] { gui.m_playerGrid, it, it.m_gridPos });
            }
            internal bool IsFreeOrSword(int i) {
                // True when top-row slot i is empty or holds sword.
                return inv.GetItemAt(i, 0) == null || inv.GetItemAt(i, 0) == sword;
            }
        }
        private sealed class SupportScope {
            public GemDef pick;
            public BoardState st;
            public GemDef sup;
            public SupportScope() {
            }
            internal bool IsPick(ItemDrop.ItemData i) {
                return GemItems.DefOf(i) == pick;
            }
            /// <summary>
            /// A cell qualifies when it is free itself (not a home cell, open and empty) and at
            /// least one neighbour passes the same test, which gives a pair of adjacent free cells.
            /// </summary>
            internal bool HasFreeNeighbour(Cell c) {
                if (!GemBoard.IsHome(c.Id) && st.IsOpen(c.Id) && st.At(c.Id) == null) {
                    return GemBoard.Neighbours(c).Any(IsFreeNeighbour);
                }
                return false;
            }
            internal bool IsFreeNeighbour(Cell n) {
                return !GemBoard.IsHome(n.Id) && st.IsOpen(n.Id) && st.At(n.Id) == null;
            }
            internal bool IsPickSet((string, List<string>) s) {
                // Matches an entry whose first item is pick's id; the list is not inspected.
                return s.Item1 == pick.Id;
            }
            internal bool IsSup(ItemDrop.ItemData i) {
                return GemItems.DefOf(i) == sup;
            }
            internal bool IsFreeCell(Cell n) {
                return !GemBoard.IsHome(n.Id) && st.IsOpen(n.Id) && st.At(n.Id) == null;
            }
        }
        private struct byv { public InventoryGrid grid; }

        private sealed class GridScope {
            public int w;
            public Rect? rect;
            public GridScope() {
            }
            internal InventoryElement ElementOf(ItemDrop.ItemData it, ref SelfTest.byv scope) {
                // Row-major index y * w + x; for example, (3,1) with w = 8 gives 11. Positions
                // outside the element list return null instead of throwing.
                int index = it.m_gridPos.y * w + it.m_gridPos.x;
                if (index < 0 || index >= scope.grid.m_elements.Count) {
                    return null;
                }
                return scope.grid.m_elements[index];
            }
            internal bool FrameInRect(int f) {
                // Reads rect.Value, so rect must be set before this is called.
                return SelfTest.ity(rect.Value, InfluenceSlotFx.GlassUv(f));
            }
        }
        private sealed class LeapItemScope {
            public GemDef leap;
            public LeapItemScope() {
            }
            internal bool IsLeap(ItemDrop.ItemData i) {
                return GemItems.DefOf(i) == leap;
            }
        }
        private sealed class GuardScope {
            public GemDef guard;
            public GuardScope() {
            }
            internal bool IsGuard(ItemDrop.ItemData i) {
                return GemItems.DefOf(i) == guard;
            }
        }
        private sealed class InventoryScope {
            public Player p;
            public Inventory inv;
            public InventoryScope() {
            }
            internal bool IsEmpty(int x) {
                // True when top-row slot x is empty.
                return inv.GetItemAt(x, 0) == null;
            }
        }
        private sealed class GrantScope {
            public GemDef gem;
            public List<string> iids;
            public Cell[] cells;
            public Scheme sc;
            public Character foe;
            public List<ItemDrop.ItemData> sc5;
            public InventoryScope owner;
            public GrantScope() {
            }
            internal string IidOf(string u) {
                return ItemGrants.Iid(u, gem);
            }
            internal string CellOf(int i) {
                // When no cell holds iids[i], FirstOrDefault yields a default pair whose Key is
                // null, and CellOrDash shows that as "-".
                return GemPlayer.State.Cells.FirstOrDefault(kv => kv.Value.Iid == iids[i]).Key;
            }
            internal int CountPlaced() {
                return GemPlayer.State.Cells.Values.Count(g => g.Def == gem);
            }
            internal bool AtOwnCell(int i) {
                return CellOf(i) == cells[i].Id;
            }
            internal string CellOrDash(int i) {
                return CellOf(i) ?? "-";
            }
            /// <summary>
            /// All four IsDormant copies test whether scheme sc lists the cell's id among its
            /// dormant entries.
            /// </summary>
            internal bool IsDormant(Cell c) {
                return sc.Dormant.ContainsKey(c.Id);
            }
            internal bool IsDormant2(Cell c) {
                return sc.Dormant.ContainsKey(c.Id);
            }
            internal bool IsDormant3(Cell c) {
                return sc.Dormant.ContainsKey(c.Id);
            }
            internal bool IsDormant4(Cell c) {
                return sc.Dormant.ContainsKey(c.Id);
            }
            internal string Energies() {
                // Lists each iid's MetaEnergy with no decimals, space-separated and in iids order,
                // for example "30 0 12".
                return string.Join(" ", iids.Select(x => MetaEnergy.OfIid(x).ToString("0")));
            }
            internal void Strike(ItemDrop.ItemData s) {
                // SmiteGem.Strike receives the owner's player, item s, and a callback that casts
                // Smite from that player at foe alone.
                SmiteGem.Strike(owner.p, s, () => Smite.Cast(owner.p, s, new List<Character> { foe }));
            }
            internal string CellId(int i) {
                return cells[i].Id;
            }
            internal bool IsFirstTwo(ItemDrop.ItemData x) {
                // Compares by reference with the first two entries of sc5, so sc5 must hold at
                // least two items.
                return x == sc5[0] || x == sc5[1];
            }
            internal bool IsGem(KeyValuePair<string, GemInstance> kv) {
                return kv.Value.Def == gem;
            }
            internal string Describe(KeyValuePair<string, GemInstance> kv) {
                // Shows a cell as key=own when it holds iids[0], and as key=iid otherwise.
                return kv.Key + "=" + (kv.Value.Iid == iids[0] ? "own" : kv.Value.Iid);
            }
        }
        private sealed class UidScope {
            public string u0;
            public UidScope() {
            }
            /// <summary>
            /// Both FromFirst copies match instances whose granting uid from ItemGrants.UidOf
            /// equals u0.
            /// </summary>
            internal bool FromFirst(GemInstance g) {
                return ItemGrants.UidOf(g) == u0;
            }
            internal bool FromFirst2(GemInstance g) {
                return ItemGrants.UidOf(g) == u0;
            }
        }
        private sealed class ShellScope {
            public Player p;
            public GemDef shellDef;
            public GemDef steel;
            public ShellScope() {
            }
            /// <summary>
            /// Looks the item up again by gem definition in the current inventory and falls back to
            /// was when nothing matches. The first item of that def wins, so two gems of one def
            /// are not told apart.
            /// </summary>
            internal ItemDrop.ItemData Refetch(ItemDrop.ItemData was) {
                GemDef d = GemItems.DefOf(was);
                return p.GetInventory().GetAllItems().FirstOrDefault(i => GemItems.DefOf(i) == d) ?? was;
            }
            internal ItemDrop.ItemData AddShell() {
                // Creates a rank 1 shellDef instance with a fresh iid and Rev 3, turns it into an
                // item and adds that same item to the inventory.
                ItemDrop.ItemData item = GemItems.ItemOf(new GemInstance { Def = shellDef, Iid = GemInstance.NewIid(), Rank = 1, Rev = 3 });
                p.GetInventory().AddItem(item);
                return item;
            }
            internal bool IsPlacedSteel(KeyValuePair<string, GemInstance> kv) {
                // A placed steel gem sits on a non-home cell and has def steel.
                return !GemBoard.IsHome(kv.Key) && kv.Value.Def == steel;
            }
        }
        private sealed partial class bzi {
            public Player p;
            public List<Character> boars;
            public Character wolf;
            public Character mob;
            public bzi() {
            }
        }
    }
}
