/*
 * Holds the state and small helpers that the self-test routines share with their lambdas and
 * coroutines. Each class bundles what one test sets up (a player, spawned objects, saved settings,
 * counters) with the predicates, checks and cleanup that work on it. Several classes keep a `bad`
 * count that their check method raises on each failed check while printing the line, so the
 * routine can read `bad` at the end for its summary. The rg coroutines drive a phantom-ascendancy
 * probe: clear the last recorded readings, trigger a hit, poll until Phantoms.Made changes or a
 * timeout runs out, then frame a camera shot. ro gathers everything a shop-encounter test creates,
 * so that pzb can undo all of it in one place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Gear;
using PassiveTree.Loot;
using UnityEngine;
using UnityEngine.SceneManagement;
using PassiveTree.RunicCraft;
using WarpCoin = PassiveTree.Encounters.EncounterTeam.WarpCoin;

namespace PassiveTree;

public static partial class SelfTest
{
    private sealed partial class rg
    {
        /// <summary>
        /// Moves `at` 1.6 units along fwd from p's position, clears every recorded reading,
        /// triggers the hit, and stores in hitMade how many phantoms appeared.
        /// </summary>
        internal IEnumerator pyg(Character at)
        {
            PutAt(at, p.transform.position + fwd * 1.6f);
            yield return W(0.3f);
            // Setting the readings to -1 lets a later check tell whether this hit wrote them,
            // rather than one left over from an earlier step.
            PhantomAsc.LastFactor = -1f;
            PhantomAsc.LastOwnInc = -1f;
            PhantomAsc.LastDealt = -1f;
            // Each ailment feed slot gets the same -1 marker.
            for (var a = 0; a < AilmentGauges.LastFeed.Length; a++)
            {
                AilmentGauges.LastFeed[a] = -1f;
            }

            // Takes the count before the hit. The loop polls once per frame and stops when the
            // count changes or when about 1.8 seconds of Time.deltaTime have added up, so a hit
            // that makes nothing costs at most that window.
            var m0 = Phantoms.Made;
            yield return pyf(at, 0f);
            for (var t = 0f; t < 1.8f && Phantoms.Made == m0; t += Time.deltaTime)
            {
                yield return null;
            }

            // Gives 0 when nothing appeared within the window, or 2 when two phantoms came in the
            // same frame.
            hitMade = Phantoms.Made - m0;
            yield return W(0.6f);
        }

        /// <summary>Forget what was shown and what was named, ready for one notable to answer with them all.</summary>
        internal void pyh()
        {
            // Keeps the current Shown counts as the baseline that pyi compares against. pyh must
            // therefore run before the notable fires and pyi after it.
            for (var a = 0; a < mark.Length; a++)
            {
                mark[a] = PhantomAscFx.Shown[a];
            }

            // Empties every Seen collection, so the pieces that pyi lists come only from this
            // notable.
            foreach (var d in PhantomAscFx.Seen)
            {
                d.Clear();
            }
        }

        /// <summary>What one notable left behind since <c>pyh</c>: a drawn thing that came with a sound, the pieces named.</summary>
        internal void pyi(string notable, params PhantomAscFx.Cue[] cues)
        {
            foreach (var c in cues)
            {
                // A cue passes only when its Shown count rose above the mark and Seen holds at
                // least one piece. For example, mark 3, Shown 4 and Seen {flash, sound} passes and
                // reports "shown 1". The cue's int value indexes Shown, mark and Seen, so it must
                // lie within all three.
                var d = PhantomAscFx.Seen[(int) c];
                pyc(PhantomAscFx.Shown[(int) c] > mark[(int) c] && d.Count > 0,
                    string.Format("{0} look/sound {1}: shown {2}, pieces [{3}] (expected 1+: drawn flash/ring and a sound)",
                        notable, c, PhantomAscFx.Shown[(int) c] - mark[(int) c], string.Join(AgComma, d)));
            }
        }

        /// <summary>Hold the camera on one piece for the screenshot.</summary>
        internal IEnumerator pyj(Vector3 at)
        {
            // pyk aims its shot between the position and this focus, so pyj has to run before it.
            focus = at;
            yield return W(0.3f);
        }

        internal IEnumerator pyk(string name, float delay = 0.15f)
        {
            var pos = p.transform.position;
            // Flattens the view direction to the horizontal plane. If focus lies within 0.1 units
            // of the position (squared length under 0.01), it falls back to fwd, which keeps
            // Normalize away from a near-zero vector.
            var look = (focus - pos);
            look.y = 0;
            if (look.sqrMagnitude < 0.01f)
            {
                look = fwd;
            }

            look.Normalize();
            // Horizontal direction at right angles to the view, used to step the camera out to the
            // side.
            var side = Vector3.Cross(Vector3.up, look).normalized;
            var mid = (pos + focus) * 0.5f;
            mid.y = pos.y + 1f;
            // The span is floored at 1.6, so a very close target still gets a usable framing
            // distance.
            var span = Mathf.Max(1.6f, Vector3.Distance(pos, focus));
            // Offsets the camera sideways by 2.2 + 0.6·span and back by 1 + 0.3·span, then raises
            // it by LumShare. For a focus 4 units away this gives 4.6 sideways and 2.2 back.
            var cam = mid + side * (2.2f + span * 0.6f) - look * (1f + span * 0.3f) + Vector3.up * LumShare;
            // The shot name gets the "phantomasc-" prefix, and the delay is floored at 0.15.
            yield return MkCamAt(cam, mid, "phantomasc-" + name, Mathf.Max(0.15f, delay));
        }

        internal IEnumerator pyl(Character at, string name, float peak = .5f)
        {
            // Aims at the target's center point before the hit, so the framing is already set when
            // the effect shows.
            yield return pyj(at.GetCenterPoint());
            var m0 = Phantoms.Made;
            yield return pyf(at, 0f);
            // Waits up to 1.5 seconds of frames for a new phantom, ending early on the first
            // change.
            for (var t = 0f; t < 1.5f && Phantoms.Made == m0; t += Time.deltaTime)
            {
                yield return null;
            }

            // The shot delay is peak minus 0.45, floored at 0.15. The default peak of 0.5 gives
            // 0.05, which becomes 0.15.
            yield return pyk(name, Mathf.Max(0.15f, peak - 0.45f));
            yield return W(.8f);
        }
    }

    /// <summary>
    /// Everything a shop-encounter test creates or overrides: spawned objects, ZDOs it made, the
    /// key values saved before the test, and the codes the callbacks received.
    /// </summary>
    private sealed class ro
    {
        public Vector3 fw;
        public List<GameObject> spawned;
        public long me;
        public Player p;
        public Vector3 home;
        public ZDOID zid;
        public List<ItemDrop.ItemData> stock;
        public int[] prices;
        public EncounterDesk.Code c1, c2, c3, c4;
        public bool a1, a2;
        public string item0;
        public List<ZDOID> made;
        public string kVisit, kDay, kWait, kOwed, kSerial;
        public Func<Sigrid, bool> pyq;

        /// <summary>
        /// Spawns a bed facing fw and returns it, or returns null when no "bed" prefab is
        /// registered. When claimed is true, it writes this player's id and name as the owner.
        /// </summary>
        internal GameObject pyr(Vector3 at, bool claimed)
        {
            var bed = ZNetScene.instance.GetPrefab("bed");
            if (bed == null)
            {
                return null;
            }

            // Snaps the bed to the solid height found there. If none is found, the given y stays.
            if (ZoneSystem.instance.GetSolidHeight(at, out var h, 1000))
            {
                at.y = h;
            }

            var o = UnityEngine.Object.Instantiate(bed, at, Quaternion.LookRotation(fw));
            // The bed is recorded before any ownership is written, so pzb removes it even if a
            // later step fails.
            spawned.Add(o);
            var zdo = o.GetComponent<ZNetView>()?.GetZDO();
            // The claim is skipped when the object has no ZNetView or no ZDO.
            if (zdo != null && claimed)
            {
                zdo.Set(ZDOVars.s_owner, me);
                zdo.Set(ZDOVars.s_ownerName, p.GetPlayerName());
            }

            return o;
        }

        internal bool pys(Base b)
        {
            // A base counts only when me is among its owners and its center lies within
            // SweepRadius of home on the XZ plane.
            return b.Owners.Contains(me) && Utils.DistanceXZ(b.Center, home) < SweepRadius;
        }

        internal int pyt(Base b)
        {
            // Bases farther than 60 units on the XZ plane contribute 0 beds, so summing over all
            // bases counts only the nearby ones.
            return Utils.DistanceXZ(b.Center, home) < 60f ? b.Beds : 0;
        }

        internal bool pyu(Sigrid x)
        {
            // Matches a Sigrid by ZDO uid against zid. A null or invalid view never matches.
            return x != null && x.View != null && x.View.IsValid() && x.View.GetZDO().m_uid == zid;
        }

        internal bool pyv(int i)
        {
            // A slot passes when it is empty or when it carries a positive price. A stocked slot
            // priced 0 or less fails.
            return stock[i] == null || prices[i] > 0;
        }

        /// <summary>
        /// The index is ignored. The code goes to c1, and a1 marks that this callback fired.
        /// </summary>
        internal void pyw(EncounterDesk.Code c, int i)
        {
            c1 = c;
            a1 = true;
        }

        /// <summary>
        /// Same as pyw, but for c2 and a2.
        /// </summary>
        internal void pyx(EncounterDesk.Code c, int i)
        {
            c2 = c;
            a2 = true;
        }

        internal bool pyy(ItemDrop.ItemData i)
        {
            // Matches by drop prefab name against item0. Items without a drop prefab never match.
            return i.m_dropPrefab != null && i.m_dropPrefab.name == item0;
        }

        /// <summary>
        /// Unlike pyw and pyx, these two store the code without raising a flag.
        /// </summary>
        internal void pyz(EncounterDesk.Code c, int i)
        {
            c3 = c;
        }

        internal void pza(EncounterDesk.Code c, int i)
        {
            c4 = c;
        }

        /// <summary>R1213-q5: close the shop, destroy every drop, put the settings back.  One place, so a refusal between the spawn and the ledger cannot leave them behind.</summary>
        internal void pzb()
        {
            // Closes the window first, then destroys the ZDOs in made that still exist. Ids that
            // no longer resolve are skipped.
            HallMapShopWindow.Close();
            foreach (var id in made)
            {
                var d = ZDOMan.instance.GetZDO(id);
                if (d != null)
                {
                    EncounterWorld.Destroy(d);
                }
            }

            // Spawned objects that are already gone are skipped.
            foreach (var o in spawned)
            {
                if (o != null)
                {
                    ZNetScene.instance.Destroy(o);
                }
            }

            // Puts back each of the five keys to the value saved before the test.
            KeyBack("pov_sig_visit", kVisit);
            KeyBack("pov_sig_day", kDay);
            KeyBack("pov_sig_wait", kWait);
            KeyBack("pov_sig_owed", kOwed);
            KeyBack("pov_sig_serial", kSerial);
            // Hands null to TestSet for sigrid.chance, then clears p and lets SigridDirector run
            // again.
            Tunables.TestSet("sigrid.chance", null);
            Clear(p);
            SigridDirector.Paused = false;
        }
    }

    private sealed class rp
    {
        public string m;
        public Func<ItemDrop.ItemData, bool> pzc;

        internal bool pzd(ItemDrop.ItemData i)
        {
            // Matches items by drop prefab name m. Items with no drop prefab are never counted.
            return i.m_dropPrefab != null && i.m_dropPrefab.name == m;
        }
    }

    private sealed class rq
    {
        public int bad;
        public Player p;
        public List<Character> made;
        public Character foe;
        public Vector3 fwd;

        /// <summary>
        /// Counts a failure and prints the line, with "! FAIL" appended only on failure.
        /// </summary>
        internal void pze(bool ok, string s)
        {
            if (!ok)
            {
                bad++;
            }

            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>R1020-f6: any free socket where none of mine went — never a specific node id (R1020-f2).</summary>
        internal bool pzf(Node n)
        {
            // Accepts socket-sized nodes where Jewels reports no gem for p.
            return n.Size == NodeSize.Socket && Jewels.GemIn(p, n.Id) == null;
        }

        internal Character pzg(string call)
        {
            // Summons one unit 2 units to p's right. Only a non-null result goes into made, and
            // the caller can still get null back.
            var c = StarterStaves.CallOf(call);
            StarterStaves.Summon(p, c, 1, p.transform.position + p.transform.right * 2f, out var h);
            if (h != null)
            {
                made.Add(h);
            }

            return h;
        }

        internal float pzh()
        {
            // Returns -1 when there is no foe or it is dead, which tells that case apart from a
            // real health reading.
            return foe != null && !foe.IsDead() ? foe.GetHealth() : -1;
        }

        internal void pzi()
        {
            // Removes the previous foe if it is alive, so only one test target exists at a time.
            if (foe != null && !foe.IsDead())
            {
                ZNetScene.instance.Destroy(foe.gameObject);
            }

            // Spawns the new Greydwarf 9 units ahead, facing back toward p. It is set to level 1
            // with hunting off, so it stands as a fixed target.
            foe = RcSpawn("Greydwarf", p.transform.position + fwd * 9f, -fwd);
            if (foe != null)
            {
                foe.SetLevel(1);
                foe.GetComponent<BaseAI>()?.SetHuntPlayer(false);
            }
        }
    }

    private sealed class sd
    {
        public HashSet<string> said;
        public Player p;
        public HashSet<string> done;
        public bool deepMine;
        public Func<Character, float> pzl;

        internal void pzm(string what, Exception e)
        {
            // HashSet.Add returns false for a repeat, so each distinct `what` is reported only
            // once, however often it throws.
            if (said.Add(what))
            {
                Line("  ! " + what + " threw " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>Client transform and, where there is a rigidbody, its simulated position — the body is what the next sync writes back.</summary>
        internal void pzn(Vector3 at)
        {
            p.transform.position = at;
            if (p.m_body != null)
            {
                p.m_body.position = at;
                // Zeroing the velocity keeps the body from carrying its old motion away from the
                // new spot.
                p.m_body.velocity = Vector3.zero;
            }
        }

        internal bool pzo(string k)
        {
            // True only the first time a key is seen.
            return done.Add(k);
        }

        internal float pzp(Character f)
        {
            return Vector3.Distance(f.transform.position, p.transform.position);
        }

        internal bool pzq(SoakMinute m, int i)
        {
            // With deepMine set, only minutes whose index i gives i·60 < 360 pass, which means
            // indices 0 to 5. Otherwise every minute passes.
            return !deepMine || i * 60f < 360f;
        }
    }

    private sealed class sj
    {
        public int bad;
        public GameObject arrowPrefab;
        public Player p;

        internal void pzr(bool ok, string s)
        {
            if (!ok)
            {
                bad++;
            }

            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        internal bool pzs(ItemDrop.ItemData i)
        {
            // Compares prefab references, not names.
            return i.m_dropPrefab == arrowPrefab;
        }

        internal bool pzt(ItemDrop.ItemData i)
        {
            // Keeps items whose grid position is not one of the equipment-row cells.
            return !EquipRows.IsCell(p, i.m_gridPos);
        }
    }

    private sealed class sn
    {
        public int want;
        public ItemDrop.ItemData big;

        internal bool pzu(ItemDrop.ItemData i)
        {
            // Same prefab as big, any stack size.
            return i.m_dropPrefab == big.m_dropPrefab;
        }

        internal bool pzv(ItemDrop.ItemData i)
        {
            // Also requires the stack to equal want. With want 50, a stack of 49 of the same
            // prefab fails.
            return i.m_dropPrefab == big.m_dropPrefab && i.m_stack == want;
        }
    }

    private sealed class so
    {
        /// <summary>
        /// Sample points projected onto three axes. hi and lo hold the largest and smallest
        /// projection per axis.
        /// </summary>
        public Vector3[] axes;
        public float[] hi, lo;
        public List<Vector3> pts;
        public int ax;
        public float band;

        internal float pzw(int a)
        {
            // Extent of the samples along axis a.
            return hi[a] - lo[a];
        }

        /// <summary>The spread across the other two axes, from the samples in one slice along this one.</summary>
        internal float pzx(Func<float, bool> inBand)
        {
            // Keeps the samples whose projection on axes[ax] satisfies inBand. For each of the
            // other two axes it takes max minus min and returns the larger. With no samples in the
            // slice it returns 0.
            var slab = pts.Where(q => inBand(Vector3.Dot(q, axes[ax]))).ToList();
            if (slab.Count == 0)
            {
                return 0;
            }

            var spread = 0f;
            for (var a = 0; a < 3; a++)
            {
                if (a != ax)
                {
                    spread = Mathf.Max(spread, slab.Max(q => Vector3.Dot(q, axes[a])) - slab.Min(q => Vector3.Dot(q, axes[a])));
                }
            }

            return spread;
        }

        internal bool pzy(float t)
        {
            // Accepts projections within `band` of the top along ax. For example, hi 2 and band
            // 0.3 accept values above 1.7.
            return t > hi[ax] - band;
        }

        internal bool pzz(float t)
        {
            // The mirror of pzy for the bottom: values below lo + band.
            return t < lo[ax] + band;
        }
    }

    private sealed class sq
    {
        public int a;
        public so qaa;

        internal float qab(Vector3 q)
        {
            // Projection of q onto axis a of qaa. qac computes the same thing.
            return Vector3.Dot(q, qaa.axes[a]);
        }

        internal float qac(Vector3 q)
        {
            return Vector3.Dot(q, qaa.axes[a]);
        }
    }

    private sealed class td
    {
        public string want;
        public Vector3 spot;

        internal bool qaj(Character c)
        {
            // Matches by prefab name against want. Null characters never match.
            return c != null && Utils.GetPrefabName(c.gameObject) == want;
        }

        internal float qak(Character c)
        {
            // Squared distance to spot. It keeps the same ordering as the true distance, so it
            // works for picking the nearest match.
            return (c.transform.position - spot).sqrMagnitude;
        }
    }

    private sealed class tf
    {
        public Player p;
        public GameObject go;
        public InventoryGui gui;

        internal int qal()
        {
            // Counts SwordIron entries in p's inventory by drop prefab name. Each entry counts
            // once, whatever its stack size.
            return p.GetInventory().GetAllItems().Count(i =>
                i.m_dropPrefab != null && i.m_dropPrefab.name == "SwordIron");
        }

        internal int qam()
        {
            var n = 0;
            foreach (var h in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                // Counts only loose SwordIron drops that have a valid network view and lie within
                // 12 units of p.
                if (h != null && h.m_itemData?.m_dropPrefab != null
                    && h.m_itemData.m_dropPrefab.name == "SwordIron"
                    && h.m_nview != null && h.m_nview.IsValid()
                    && Vector3.Distance(h.transform.position, p.transform.position) < 12f)
                {
                    n++;
                }
            }

            return n;
        }

        internal IEnumerator qan()
        {
            // Places the anvil 2 units ahead of p, facing back toward p, and keeps it in go.
            go = UnityEngine.Object.Instantiate(Anvil.Prefab,
                p.transform.position + p.transform.forward * 2f, Quaternion.LookRotation(-p.transform.forward));
            yield return W(1.3f);
        }

        internal void qao(Container c)
        {
            var inv = p.GetInventory();
            // Uses a SwordIron already held. If none is held, it gives one first, so there is
            // always an item to move into the container.
            var item = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab?.name == "SwordIron") ?? Give(p, "SwordIron");
            c.GetInventory().MoveItemToThis(inv, item);
        }

        internal IEnumerator qap(Container c)
        {
            gui.Show(c, 1);
            yield return W(0.5f);
        }
    }

    private sealed class tg
    {
        public bool vertical;

        /// <summary>
        /// Keeps hits whose Strike tag presence equals vertical. With vertical true only Strike
        /// hits pass, and with it false only hits without Strike pass.
        /// </summary>
        internal bool qaq(RaHit x)
        {
            return ((x.Tags & HitTag.Strike) != 0) == vertical;
        }
    }

    private sealed class tj
    {
        public List<RaHit> orig;

        internal bool qar(Character c)
        {
            // True for characters that do not appear in any of the original hits.
            return !orig.Any(x => x.C == c);
        }
    }

    private sealed class tm
    {
        public int bad;
        public int[] levels;

        /// <summary>
        /// Counts a failure and prints the line, with "! FAIL" appended only on failure.
        /// </summary>
        internal void qat(bool ok, string s)
        {
            if (!ok)
            {
                bad++;
            }

            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }
    }

    private sealed class tn
    {
        public ItemTags tags;
        public tm qau;

        internal bool qav(LootCatalog.AffixDef d)
        {
            // An affix passes if it fits the tags at any of the listed levels. An empty level list
            // rejects every affix.
            return qau.levels.Any(l => d.Fits(tags, l));
        }
    }

    private sealed class tq
    {
        public List<Row> rows;
        public Player p;
        public Character foe;

        internal bool qay(string id)
        {
            var r = rows.FirstOrDefault(x => x.Def.Id == id);
            // True when the row is missing, its sixth tier is empty, or that tier's owner id does
            // not start with "enchant.t0.". A null owner also counts as true. Tiers and Owners
            // need at least six entries.
            return r == null || r.Tiers[5] == null || r.Owners[5]?.Id.StartsWith("enchant.t0.") != true;
        }

        internal float qaz(HitData.DamageTypes d, HitData.HitType type = HitData.HitType.EnemyHit, bool ranged = false)
        {
            // Healing to full first keeps the loss from being capped by low health. For example,
            // full at 100 and left at 73 returns 27.
            p.SetHealth(p.GetMaxHealth());
            var before = p.GetHealth();
            var hit = new HitData { m_damage = d, m_hitType = type, m_ranged = ranged, m_point = p.GetCenterPoint() };
            hit.SetAttacker(foe);
            p.ApplyDamage(hit, false, false, HitData.DamageModifier.Normal);
            return before - p.GetHealth();
        }

        internal float qba(ref ty a)
        {
            // Sets the liquid depth to 1, then invokes resist with 5. The value is read back from
            // the argument array, where reflection writes back a by-reference parameter.
            p.m_cashedInLiquidDepth = 1.0f;
            var args = new object[] { 5f };
            a.resist.Invoke(p, args);
            return (float)args[0];
        }
    }

    private sealed class ub
    {
        public string[] ingredients;
        public Container chest;
        public string name, resultName;
        public CraftingStation station;
        public string saved;
        public Func<ItemDrop.ItemData, bool> qbd;
        public Func<ItemDrop.ItemData, bool> qbe;

        internal bool qbf(ItemDrop.ItemData i)
        {
            // qbm makes the same name test on the shared item name.
            return ingredients.Contains(i.m_shared.m_name);
        }

        internal int qbg()
        {
            return chest.GetInventory().CountItems(name, -1, true);
        }

        internal int qbh(ref tz a)
        {
            return a.p.GetInventory().CountItems(name, -1, true);
        }

        internal int qbi(ref tz a)
        {
            return a.p.GetInventory().CountItems(resultName, -1, true);
        }

        /// <summary>Station at hand, the finished page clicked, one tick left to run; the failure text, or null when the craft started.</summary>
        internal string qbj(ref tz a, ref ua b)
        {
            // Sets timer to -1 before pressing, so a value of 0 or more afterwards shows this
            // press started the craft. A reflection exception is unwrapped to its inner cause for
            // the message.
            a.p.SetCraftingStation(station);
            a.gui.m_selectedRecipe = new InventoryGui.RecipeDataPair(b.recipe, null, null, true);
            a.gui.m_craftTimer = -1f;
            try
            {
                a.press.Invoke(a.gui, null);
            }
            catch (Exception e)
            {
                return (e.InnerException ?? e).GetType().Name + ": " + (e.InnerException ?? e).Message;
            }

            if (!(a.gui.m_craftTimer >= 0))
            {
                return "craft did not start (timer " + a.gui.m_craftTimer + ")";
            }

            return null;
        }

        internal void qbk(ref tz a)
        {
            a.p.SetCraftingStation(station);
            a.gui.m_multiCrafting = false;
            // Runs the craft for p with multi-crafting off, then resets the timer.
            a.craft.Invoke(a.gui, [a.p]);
            a.gui.m_craftTimer = -1f;
        }

        internal int qbl(ref uc a)
        {
            var n = 0;
            if (a.queue != null)
            {
                foreach (var e in a.queue)
                {
                    // Counts queue entries whose private m_text contains saved. Null text counts
                    // as empty, and a null queue gives 0.
                    if ((Traverse.Create(e).Field("m_text").GetValue<string>() ?? "").Contains(saved))
                    {
                        n++;
                    }
                }
            }

            return n;
        }

        internal bool qbm(ItemDrop.ItemData i)
        {
            return ingredients.Contains(i.m_shared.m_name);
        }
    }

    private sealed class ud
    {
        public int bad;
        public List<Character> made;
        public Vector3 at;
        public string key;
        public string place;
        public Player p;

        internal void qbn(bool ok, string text)
        {
            if (!ok)
            {
                bad++;
            }

            // Prints PASS or FAIL at the start of the line and counts each FAIL.
            Line("  " + (ok ? "PASS " : "FAIL ") + text);
        }

        internal void qbo()
        {
            // Walks a copy of the character list, so destroying characters does not touch the list
            // being walked. It skips players, characters it made, guards tagged with this key,
            // halves, and anything farther than 70 units.
            foreach (var c in Character.GetAllCharacters().ToArray())
            {
                if (c == null || c.IsPlayer() || made.Contains(c) || c.m_nview == null || !c.m_nview.IsValid() ||
                    Vector3.Distance(c.transform.position, at) > 70 || c.m_nview.GetZDO().GetString("pt_mono_at", "") == key ||
                    RarityMods2.IsHalf(c))
                {
                    continue;
                }

                // Takes ownership before destroying the character.
                c.m_nview.ClaimOwnership();
                ZNetScene.instance.Destroy(c.gameObject);
            }
        }

        internal void qbp()
        {
            foreach (var c in Character.GetAllCharacters())
            {
                if (c != null && !c.IsPlayer() && Vector3.Distance(c.transform.position, at) < 70)
                {
                    // Calms every non-player character within 70 units of at.
                    Calm([c]);
                }
            }
        }

        internal bool qbq(string k)
        {
            // Accepts keys starting with "pt.mono." plus the place, or with the key that
            // MonolithGuards builds for at. Null keys are rejected.
            return k != null && (k.StartsWith("pt.mono." + place) || k.StartsWith(MonolithGuards.KeyAt(at)));
        }

        internal void qbr()
        {
            Clear(p);
            // Reports OK when nothing failed, otherwise the number of problems, followed by the
            // ErrStop result.
            Line("  t1027b-c: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }

    private sealed class ue
    {
        public Vector3 splitAt;
        public List<ZDOID> ids;
        public string parentId;

        internal bool qbs(Character c)
        {
            // Live halves within 6 units of where the split happened.
            return c != null && !c.IsDead() && RarityMods2.IsHalf(c)
                   && Vector3.Distance(c.transform.position, splitAt) < 6;
        }

        internal bool qbt(Character c)
        {
            // Characters whose ZDO id is in ids. An invalid view is rejected first.
            return c != null && c.m_nview != null && c.m_nview.IsValid() && ids.Contains(c.GetZDOID());
        }

        internal bool qbu(Character c)
        {
            // Live PT_Runic_Seeker units within 6 units of the split point.
            return c != null && !c.IsDead()
                   && Utils.GetPrefabName(c.gameObject) == "PT_Runic_Seeker"
                   && Vector3.Distance(c.transform.position, splitAt) < 6;
        }

        internal bool qbv(Character c)
        {
            // Live characters of the parent prefab that BlightMist reports as blighted.
            return !c.IsDead()
                   && Utils.GetPrefabName(c.gameObject) == parentId
                   && BlightMist.IsBlighted(c);
        }
    }

    private sealed class uf
    {
        public int bad;
        public string place;
        public Vector3 at;
        public Player p;
        public string runeName;
        public ZoneSystem.LocationInstance best;

        internal void qbw(bool ok, string text)
        {
            if (!ok)
            {
                bad++;
            }

            Line("  " + (ok ? "PASS " : "FAIL ") + text);
        }

        internal bool qbx(string k)
        {
            // Same key test as qbq, for this class's place and at.
            return k != null && (k.StartsWith("pt.mono." + place) || k.StartsWith(MonolithGuards.KeyAt(at)));
        }

        internal int qby()
        {
            return p.GetInventory().CountItems(runeName, -1, true);
        }

        internal ItemDrop.ItemData qbz()
        {
            // The first Great Rune of Awakening in p's inventory, or null if there is none.
            return p.GetInventory().GetAllItems()
                .FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "PT_GreatRuneOfAwakening");
        }

        internal float qca(Teleport t)
        {
            // Squared distance from a teleport to the chosen location, used to rank teleports by
            // nearness.
            return (t.transform.position - best.m_position).sqrMagnitude;
        }
    }

    private sealed class uh
    {
        public int bad;
        public List<string> sent;

        internal void qcc(bool ok, string text)
        {
            if (!ok)
            {
                bad++;
            }

            Line("  " + (ok ? "PASS " : "FAIL ") + text);
        }

        internal void qcd(string s)
        {
            // Collects every string passed in, in order, so the test can inspect them afterwards.
            sent.Add(s);
        }
    }

    private sealed class ui
    {
        public int bad;
        public Player p;

        internal void qce(bool ok, string s)
        {
            if (!ok)
            {
                bad++;
            }

            Line("  " + (ok ? "PASS " : "FAIL ") + s);
        }

        internal bool qcf((string, string) b)
        {
            // Whether the boss named in the first tuple item is slain for p. qcg prints it as
            // name=value.
            return Dungeons.BossSlain(p, b.Item1);
        }

        internal string qcg((string, string) b)
        {
            return b.Item1 + "=" + Dungeons.BossSlain(p, b.Item1);
        }

        internal void qch()
        {
            // Seeds the two defeated bosses and a copy of world keys under a fixed id, with one
            // rune key set to 1.
            p.m_customData["pt.bosses"] = "defeated_rungard,defeated_morgrim";
            WorldKeys.TestPutCopy(p, "9102700001", ["pov_dng_91103_-91103", "pov_rune_91104_-91104"],
                "pov_rune_91104_-91104=" + 1);
        }

        internal Dictionary<string, string> qci()
        {
            // Snapshot of the boss list and every pt.wk. and pt.wkn. entry from custom data, for
            // comparison after a reload.
            return p.m_customData
                .Where(kv => kv.Key == "pt.bosses" || kv.Key.StartsWith("pt.wk.") || kv.Key.StartsWith("pt.wkn."))
                .ToDictionary(kv => kv.Key, kv => kv.Value);
        }
    }

    private sealed class uo
    {
        public Progress cur;
        public Func<string, bool> qcr;

        internal bool qcs(string n)
        {
            // A node passes only when it can be allocated, is not a two-step node, and is not a
            // mastery.
            return cur.CanAllocate(n) && !Progress.TwoStep(Tree.Nodes[n]) && !Tree.Nodes[n].IsMastery;
        }
    }

    private sealed partial class uy
    {
        public int bad;
        public Player p;
        public Inventory bag;
        public List<GameObject> made;
        /// <summary>
        /// Reflection handles for the save and load calls, plus an item reference held for
        /// comparison across them.
        /// </summary>
        public MethodInfo save, load;
        public ItemDrop.ItemData stale;
    }
}
