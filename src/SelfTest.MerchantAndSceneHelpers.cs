/*
 * Holds small helper objects for the self-test coroutines. Each one stores a test's state in
 * public fields: the player, spawned creatures, baseline counter values, and lists captured before
 * an action. Its methods serve as predicates or as callbacks shaped as (code, entry list). The
 * usual order is to fill the baseline fields first, act, and then poll a predicate that compares a
 * live static counter or list against that baseline. The Check methods count failures in `bad` and
 * write an indented line tagged "! FAIL". The scene classes spawn and freeze creatures and keep
 * enough state for ClearFoes or Restore to undo their changes.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Utils;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace PassiveTree;

public static partial class SelfTest
{
    private sealed partial class PortalTrip
    {
        public Vector3 home;
        public bool bosses;
        public TeleportWorld ta;

        /// <summary>
        /// Sets both config flags, brings the player back to `home` if needed, and tries `ta`. It
        /// passes only when the trip happened exactly as expected and the inventory still holds
        /// exactly 10 iron and 10 silver ore afterwards. For example, noBoss false, carry false and
        /// bosses false give expect false, so the player must stay put.
        /// </summary>
        internal IEnumerator Run(bool noBoss, bool carry)
        {
            Plugin.PortalOreAnyTime.Value = noBoss;
            Plugin.PortalAnything.Value = carry;
            Player me = Player.m_localPlayer;
            // Returns the player to `home` only when they are more than 5 m from it. The poll is
            // capped at 40 passes, so a stuck teleport cannot hang the test.
            if (Vector3.Distance(me.transform.position, home) > 5f)
            {
                me.TeleportTo(home, me.transform.rotation, false);
                for (int i = 0; i < 40 && me.IsTeleporting(); i++)
                {
                    yield return W(0.25f);
                }
            }
            yield return W(2.5f);
            bool expect = noBoss | carry | bosses;
            // `bag` records the inventory's own teleportability verdict for the log line only. It
            // does not affect the pass condition.
            bool bag = me.GetInventory().IsTeleportable(false);
            ta.Teleport(me);
            bool went = me.IsTeleporting();
            // Because of `& expect`, a refused trip is retried only when one is expected. In that
            // case there are up to 3 more attempts, each after W(1.5f). When no trip is expected,
            // the first refusal stands.
            for (int i = 0; (i < 3 && !went) & expect; i++)
            {
                yield return W(1.5f);
                ta.Teleport(me);
                went = me.IsTeleporting();
            }
            // Polls until the teleport ends, at most 60 passes, so the ore is counted after the
            // trip rather than during it.
            for (int i = 0; i < 60 && me.IsTeleporting(); i++)
            {
                yield return W(0.25f);
            }
            int iron = me.GetInventory().CountItems("$item_ironore", -1, true);
            int silver = me.GetInventory().CountItems("$item_silverore", -1, true);
            Ac(went == expect && iron == 10 && silver == 10, string.Format("t2766 no boss required {0}, carry anything {1}: bag passes {2}, went {3} (expected {4}), iron {5}, silver {6}", noBoss, carry, bag, went, expect, iron, silver));
        }
    }

    private sealed class SearchText
    {
        public string Text;

        internal void Capture(string s)
        {
            Text = s;
        }

        /// <summary>
        /// Finds "key=&lt;digits and dots&gt;" in the captured text and parses it with the
        /// invariant culture, so "12.5" reads as 12.5 in any locale. For example, with Text
        /// "hit=12.5 crit=1", Read("hit") returns 12.5. A key that is not present returns -1, which
        /// keeps it distinct from a real 0.
        /// </summary>
        internal float Read(string key)
        {
            Match match = Regex.Match(Text, key + "=([0-9.]+)");
            if (!match.Success)
            {
                return -1f;
            }
            return float.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        }
    }

    private sealed class ArenaScene
    {
        public Player p;
        public List<Character> foes;
        public Vector3 anchor;

        /// <summary>
        /// Cross(up, fwd) is the horizontal right-hand direction. For example, fwd (0,0,1) gives
        /// right (1,0,0), so ahead 3 and side 2 place the Draugr at player + (2,0,3). The creature
        /// gets 20000 health so hits can be measured without killing it, and its AI is disabled so
        /// it stays where it was placed. A null spawn is returned but not tracked.
        /// </summary>
        internal Character Spawn(Vector3 fwd, float ahead, float side = 0f)
        {
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            Character foe = RcSpawn("Draugr", p.transform.position + fwd * ahead + right * side, -fwd);
            if (foe != null)
            {
                foe.SetMaxHealth(20000f);
                foe.SetHealth(20000f);
                BaseAI ai = foe.GetBaseAI();
                if (ai != null)
                {
                    ai.enabled = false;
                }
                foes.Add(foe);
            }
            return foe;
        }

        /// <summary>
        /// Destroys every tracked foe that still exists and empties the list, so the next round
        /// starts with no leftovers.
        /// </summary>
        internal void ClearFoes()
        {
            foreach (Character foe in foes)
            {
                if (foe != null)
                {
                    ZNetScene.instance.Destroy(foe.gameObject);
                }
            }
            foes.Clear();
        }

        /// <summary>
        /// Waits while the player is attacking, capped at 3 s, then always yields W(ArenaBumpsMax)
        /// before returning.
        /// </summary>
        internal IEnumerator WaitAttackEnd()
        {
            float t0 = Time.time;
            while (p.InAttack() && Time.time - t0 < 3f)
            {
                yield return null;
            }
            yield return W(ArenaBumpsMax);
        }

        /// <summary>
        /// Drops the vertical part of the player's facing so spawn offsets stay level. If the
        /// player faces straight up or down, the result is the zero vector.
        /// </summary>
        internal Vector3 Forward()
        {
            Vector3 forward = p.transform.forward;
            forward.y = 0f;
            return forward.normalized;
        }

        /// <summary>
        /// Writes the transform and every look field touched here to the same direction, so all of
        /// them agree on fwd.
        /// </summary>
        internal void Face(Vector3 fwd)
        {
            p.transform.rotation = Quaternion.LookRotation(fwd);
            p.m_lookDir = fwd;
            p.SetLookDir(fwd, 0f);
            p.m_lookYaw = Quaternion.LookRotation(fwd);
        }

        /// <summary>
        /// Moves the player back to `anchor` before turning, so each round starts from the same
        /// spot and heading.
        /// </summary>
        internal IEnumerator Reset(Vector3 f)
        {
            Move(p, anchor);
            Face(f);
            yield return W(0.25f);
        }

        /// <summary>
        /// Example output: "Draugr hp 19875 at 3.1 m, dy +0.25, dead False, owner True". A null
        /// creature returns AgNone.
        /// </summary>
        internal string Describe(Character c)
        {
            if (c != null)
            {
                return string.Format("{0} hp {1:0} at {2:0.#} m, dy {3:+0.##}, dead {4}, owner {5}", c.m_name, c.GetHealth(), Vector3.Distance(p.transform.position, c.transform.position), c.transform.position.y - p.transform.position.y, c.IsDead(), c.m_nview?.IsOwner());
            }
            return AgNone;
        }
    }

    private sealed class PlantCheck
    {
        public int bad;
        public HashSet<Plant> oldPlants;
        public GameObject crop;

        /// <summary>
        /// Counts a failure in `bad` and logs the text indented by two spaces. Failing lines get "
        /// ! FAIL" appended.
        /// </summary>
        internal void Check(bool ok, string text)
        {
            if (!ok)
            {
                bad++;
            }
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        /// <summary>
        /// Scans the whole scene on every call. It keeps only plants with a valid net view that
        /// were not in `oldPlants` and are not the `crop` object itself, so `oldPlants` must be
        /// filled before planting.
        /// </summary>
        internal List<Plant> NewPlants()
        {
            return UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None)
                .Where(x => x.m_nview != null && x.m_nview.IsValid() && !oldPlants.Contains(x) && x.gameObject != crop)
                .ToList();
        }
    }

    private sealed class BedGrid
    {
        public Quaternion inv;
        public Vector3 centre;
        public float step;
        public float shown;

        /// <summary>
        /// Rotates the plant's offset into the bed's frame with `inv`, then requires local x and z
        /// to lie within 0.01 steps of a whole multiple of `step`. For example, step 0.5 and local
        /// x 1.004 give 2.008, which is 0.008 off and passes. Height is ignored.
        /// </summary>
        internal bool OnGrid(Plant x)
        {
            Vector3 local = inv * (x.transform.position - centre);
            return Mathf.Abs(local.x / step - Mathf.Round(local.x / step)) < 0.01f && Mathf.Abs(local.z / step - Mathf.Round(local.z / step)) < 0.01f;
        }

        internal bool FacesShown(Plant x)
        {
            // A plant without a stored angle reads -999. DeltaAngle handles wrap-around, so
            // 359.995 against 0 differs by only 0.005 and passes.
            return Mathf.Abs(Mathf.DeltaAngle(x.m_nview.GetZDO().GetFloat("PT_BedAngle", -999f), shown)) < 0.01f;
        }
    }

    private sealed class FoeRing
    {
        public Player p;
        public List<Character> foes;

        /// <summary>
        /// Passes ArFoe the unit direction of the combined offset and its length. For example,
        /// ahead 3 and side 4 give a distance of 5. Unlike ArenaScene, health and AI are left as
        /// ArFoe returns them.
        /// </summary>
        internal Character Spawn(Vector3 fwd, float ahead, float side = 0f)
        {
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            Character foe = ArFoe(p, (fwd * ahead + right * side).normalized, Mathf.Sqrt(ahead * ahead + side * side));
            if (foe != null)
            {
                foes.Add(foe);
            }
            return foe;
        }

        internal void ClearFoes()
        {
            foreach (Character foe in foes)
            {
                if (foe != null)
                {
                    ZNetScene.instance.Destroy(foe.gameObject);
                }
            }
            foes.Clear();
        }

        internal Vector3 Forward()
        {
            Vector3 forward = p.transform.forward;
            forward.y = 0f;
            return forward.normalized;
        }

        /// <summary>
        /// Also zeroes the pitch, so the player looks level as well as along `dir`.
        /// </summary>
        internal void Face(Vector3 dir)
        {
            p.transform.rotation = Quaternion.LookRotation(dir);
            p.SetLookDir(dir, 0f);
            p.m_lookYaw = Quaternion.LookRotation(dir);
            p.m_lookPitch = 0f;
        }

        internal bool NotAttacking()
        {
            return !p.InAttack();
        }

        internal bool NotAttackingLater()
        {
            return !p.InAttack();
        }
    }

    /// <summary>
    /// Holds baseline values that the caller fills before an action. Each predicate becomes true
    /// once the matching live static counter rises above its baseline, so any number of new events
    /// counts as a pass.
    /// </summary>
    private sealed class SkillCounters
    {
        public int q0;
        public int e0;
        public float[] h0;
        public int r0;
        public int sh0;
        public int sw0;
        public int g0;
        public int st0;
        public int jb0;
        public int hop0;

        internal bool Quaked()
        {
            return ClubSkills.Quakes > q0;
        }

        internal bool Erupted()
        {
            return Aftershock.Erupted > e0;
        }

        /// <summary>
        /// Health lost since the snapshot in h0[i], rounded to a whole number. For example, 20000 -
        /// 19875.4 prints "125".
        /// </summary>
        internal string Damage(Character f, int i)
        {
            return (h0[i] - f.GetHealth()).ToString("0");
        }

        internal bool RidgeRan()
        {
            return ClubSkills.RidgesRun > r0;
        }

        internal bool Shattered()
        {
            return ClubSkills.Shatters > sh0;
        }

        internal bool Swept()
        {
            return PolearmSkills.Polevault.Sweeps > sw0;
        }

        internal bool Gusted()
        {
            return PolearmSkills.Gusts > g0;
        }

        internal bool Stuck()
        {
            return SpearSkills.Sticks > st0;
        }

        internal bool JavelinBurst()
        {
            return SpearSkills.JavelinBursts > jb0;
        }

        internal bool Hopped()
        {
            return SpearSkills.Shoves.Hops > hop0;
        }
    }

    private sealed class NewLoot
    {
        public List<ItemDrop.ItemData> before;

        /// <summary>
        /// An item counts as new when it is absent from `before` and its drop prefab is not named
        /// "Coins". An item with no drop prefab therefore counts as new.
        /// </summary>
        internal bool IsNew(ItemDrop.ItemData x)
        {
            if (!before.Contains(x))
            {
                return x.m_dropPrefab?.name != "Coins";
            }
            return false;
        }
    }

    private sealed class MerchantAnswers
    {
        public List<Encounters.Merchants.Entry> answers;
        public List<ItemDrop.ItemData> before;

        /// <summary>
        /// Collect and CollectAgain add the entries identically and ignore a null list.
        /// </summary>
        internal void Collect(Encounters.Merchants.Code c, List<Encounters.Merchants.Entry> l)
        {
            if (l != null)
            {
                answers.AddRange(l);
            }
        }

        internal void CollectAgain(Encounters.Merchants.Code c, List<Encounters.Merchants.Entry> l)
        {
            if (l != null)
            {
                answers.AddRange(l);
            }
        }

        /// <summary>
        /// Counts entries, not calls, so a single reply carrying two entries already satisfies it.
        /// </summary>
        internal bool HasTwo()
        {
            return answers.Count >= 2;
        }

        internal bool IsNew(ItemDrop.ItemData x)
        {
            if (!before.Contains(x))
            {
                return x.m_dropPrefab?.name != "Coins";
            }
            return false;
        }
    }

    private sealed class MerchantReply
    {
        public List<Encounters.Merchants.Entry> answers;

        internal void Collect(Encounters.Merchants.Code c, List<Encounters.Merchants.Entry> l)
        {
            if (l != null)
            {
                answers.AddRange(l);
            }
        }

        internal bool Any()
        {
            return answers.Count > 0;
        }
    }

    private sealed class FindsPeriod
    {
        public ZDO hz;
        public int period;

        /// <summary>
        /// Both conditions must hold: the stored period exceeds the recorded one, and the merchant
        /// UI shows at least 6 rows. A missing key reads -1.
        /// </summary>
        internal bool Advanced()
        {
            return hz.GetInt("pt.finds.period", -1) > period && !(Encounters.MerchantsUi.RowCount < 6);
        }
    }

    private sealed class MerchantRounds
    {
        public Encounters.Merchants.Code second;
        public bool back;
        public List<Encounters.Merchants.Code> codes;
        public List<Encounters.Merchants.Entry> won;

        /// <summary>
        /// Only the code is kept and the `back` flag is raised. The entry list is ignored.
        /// </summary>
        internal void OnSecond(Encounters.Merchants.Code c, List<Encounters.Merchants.Entry> l)
        {
            second = c;
            back = true;
        }

        internal bool IsBack()
        {
            return back;
        }

        /// <summary>
        /// Records the code on every call, even when the list is null. HasTwo therefore counts
        /// replies, unlike MerchantAnswers, which counts entries.
        /// </summary>
        internal void Collect(Encounters.Merchants.Code c, List<Encounters.Merchants.Entry> l)
        {
            codes.Add(c);
            if (l != null)
            {
                won.AddRange(l);
            }
        }

        internal void CollectAgain(Encounters.Merchants.Code c, List<Encounters.Merchants.Entry> l)
        {
            codes.Add(c);
            if (l != null)
            {
                won.AddRange(l);
            }
        }

        internal bool HasTwo()
        {
            return codes.Count >= 2;
        }
    }

    private sealed class SaleCheck
    {
        public Player p;
        public Vector2i pinAt;
        public ItemDrop.ItemData worn;
        public ItemDrop.ItemData pinned;

        /// <summary>
        /// The check fails when no quote is returned, and the log shows "nothing" in place of the
        /// total.
        /// </summary>
        internal void ExpectPays(ItemDrop.ItemData it, int want, string what)
        {
            Encounters.MerchantSale.Quote quote = Encounters.MerchantSale.Of(p, it);
            Ac(quote != null && quote.Total == want, string.Format("{0}: pays {1} (want {2})", what, quote != null ? quote.Total.ToString() : "nothing", want));
        }

        /// <summary>
        /// The player argument is ignored. Only the slot is compared with `pinAt`.
        /// </summary>
        internal bool IsPinned(Player pl, Vector2i at)
        {
            return at == pinAt;
        }

        /// <summary>
        /// A row counts as "other" when its item is neither the worn item nor the pinned one.
        /// </summary>
        internal bool IsOther(int i)
        {
            return Encounters.MerchantsUi.RowItem(i) != worn && !(Encounters.MerchantsUi.RowItem(i) == pinned);
        }
    }

    private sealed class CodeLog
    {
        public List<Encounters.Merchants.Code> codes;

        /// <summary>
        /// Both Add and AddAgain record only the code, so HasTwo counts calls regardless of
        /// entries.
        /// </summary>
        internal void Add(Encounters.Merchants.Code c, List<Encounters.Merchants.Entry> l)
        {
            codes.Add(c);
        }

        internal void AddAgain(Encounters.Merchants.Code c, List<Encounters.Merchants.Entry> l)
        {
            codes.Add(c);
        }

        internal bool HasTwo()
        {
            return codes.Count >= 2;
        }
    }

    private sealed class AnswerLog
    {
        public List<Encounters.Merchants.Entry> ans;

        internal void Collect(Encounters.Merchants.Code c, List<Encounters.Merchants.Entry> l)
        {
            if (l != null)
            {
                ans.AddRange(l);
            }
        }

        internal void CollectAgain(Encounters.Merchants.Code c, List<Encounters.Merchants.Entry> l)
        {
            if (l != null)
            {
                ans.AddRange(l);
            }
        }

        /// <summary>
        /// Counts accumulated entries. Null lists add nothing.
        /// </summary>
        internal bool HasTwo()
        {
            return ans.Count >= 2;
        }
    }

    private sealed class EntryCapture
    {
        public Encounters.Merchants.Entry entry;

        /// <summary>
        /// Keeps only the most recent entry; earlier ones are overwritten.
        /// </summary>
        internal void Capture(Encounters.Merchants.Code c, Encounters.Merchants.Entry e)
        {
            entry = e;
        }
    }

    private sealed class SigridMatch
    {
        public ZDO sz;

        internal bool Matches(Encounters.Sigrid x)
        {
            // Compares by ZDO id rather than by object, so any component backed by the same
            // networked object matches. A null object, a missing view or an invalid view never
            // matches.
            return x != null && x.View != null && x.View.IsValid() && x.View.GetZDO().m_uid == sz.m_uid;
        }
    }

    private sealed class CastCounter
    {
        public int hc0;

        internal bool Cast()
        {
            return Gems.SpellGems.HandCasts > hc0;
        }
    }

    private sealed class FailCount
    {
        public int bad;

        /// <summary>
        /// Same logging as the other Check methods, but with two spaces before "! FAIL".
        /// </summary>
        internal void Check(bool ok, string s)
        {
            if (!ok)
            {
                bad++;
            }
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }
    }

    private sealed partial class RecipeMatch
    {
        public StarterStaves.Call c;

        /// <summary>
        /// Matches a recipe whose item prefab name equals the call's Id. A null recipe or a null
        /// item never matches.
        /// </summary>
        internal bool Matches(Recipe r)
        {
            return r != null && r.m_item != null && r.m_item.name == c.Id;
        }
    }

    private sealed class JewelCheck
    {
        public int bad;
        public Player p;
        public Progress pr;

        internal void Check(bool ok, string text)
        {
            if (!ok)
            {
                bad++;
            }
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        internal string JewelOf(Node n)
        {
            // Jewels are stored in the player's custom data under "pt.jewel." plus the node id. A
            // socket with no jewel returns null.
            if (!p.m_customData.TryGetValue("pt.jewel." + n.Id, out string jewel))
            {
                return null;
            }
            return jewel;
        }

        internal bool IsAllocated(Node n)
        {
            return pr.Allocated.Contains(n.Id);
        }

        internal bool HasJewel(Node n)
        {
            return p.m_customData.ContainsKey("pt.jewel." + n.Id);
        }

        internal bool HasJewelAgain(Node n)
        {
            return p.m_customData.ContainsKey("pt.jewel." + n.Id);
        }
    }

    private sealed partial class TextMatch
    {
        public string want;

        /// <summary>
        /// Exact, case-sensitive comparison of the whole label text.
        /// </summary>
        internal bool Matches(TextMeshProUGUI t)
        {
            return t.text == want;
        }
    }

    private sealed class StaffCheck
    {
        public int bad;
        public Player p;
        public float[] lives;

        internal void Check(bool ok, string s)
        {
            if (!ok)
            {
                bad++;
            }
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// Recomputes food effects and then adds large amounts of eitr and stamina, so casting can
        /// continue between checks.
        /// </summary>
        internal void Refill()
        {
            Effects.RecomputeFood(p);
            p.AddEitr(99999f);
            p.AddStamina(999f);
        }

        /// <summary>
        /// "PT_Staff" is stripped before "Staff". In the other order, "PT_StaffFire" would leave
        /// "PT_Fire" instead of "Fire". With lives[i] 30 the result is "Fire 30 s".
        /// </summary>
        internal string Life(string id, int i)
        {
            return id.Replace("PT_Staff", "").Replace("Staff", "") + " " + lives[i].ToString() + " s";
        }

        /// <summary>
        /// A live friendly skeleton counts only within 40 m, since 1600 is 40 squared.
        /// </summary>
        internal bool IsNearSkeleton(Character c)
        {
            if (c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == "Skeleton_Friendly")
            {
                return (c.transform.position - p.transform.position).sqrMagnitude < 1600f;
            }
            return false;
        }
    }

    private sealed partial class MeadJarlScene
    {
        public int bad;
        public int[] mark;
        public Player p;
        public ItemDrop.ItemData axe;
        public Vector3 fwd;
        public List<Renderer> hidden;
        public Quaternion face;
        public GameCamera cam0;
        public bool hud0;
        public float dist0;
        public Dictionary<Character, Vector3> placed;

        internal void Check(bool ok, string s)
        {
            if (!ok)
            {
                bad++;
            }
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// Snapshots each cue's Shown count and empties every Seen set. It must run before the
        /// action that ExpectCues later judges.
        /// </summary>
        internal void Mark()
        {
            for (int i = 0; i < mark.Length; i++)
            {
                mark[i] = MeadJarlFx.Shown[i];
            }
            foreach (HashSet<string> seen in MeadJarlFx.Seen)
            {
                seen.Clear();
            }
        }

        /// <summary>
        /// Each cue passes only if its Shown count rose above the mark and at least one piece was
        /// recorded since Mark. The log lists the recorded pieces.
        /// </summary>
        internal void ExpectCues(string notable, params MeadJarlFx.Cue[] cues)
        {
            foreach (MeadJarlFx.Cue cue in cues)
            {
                HashSet<string> seen = MeadJarlFx.Seen[(int)cue];
                Check(MeadJarlFx.Shown[(int)cue] > mark[(int)cue] && seen.Count > 0, string.Format("{0} look/sound {1}: shown {2}, pieces [{3}] (expected 1+: drawn piece and a vanilla prefab)", notable, cue, MeadJarlFx.Shown[(int)cue] - mark[(int)cue], string.Join(AgComma, seen)));
            }
        }

        /// <summary>
        /// Empties the inventory, equips the helmet, chest and legs given here, then wields the
        /// axe, capped at 4 s, and looks along `fwd`. Items that fail to appear are skipped.
        /// </summary>
        internal IEnumerator Gear()
        {
            Clear(p);
            foreach (string prefab in new string[] { "HelmetIron", "ArmorIronChest", "ArmorIronLegs" })
            {
                ItemDrop.ItemData item = GiveRaw(p, prefab);
                if (item != null)
                {
                    p.EquipItem(item, true);
                }
            }
            axe = GiveRaw(p, "AxeIron");
            if (axe != null)
            {
                yield return Wield(p, axe, 4f);
            }
            RcLook(p, fwd);
        }

        /// <summary>
        /// Returns the first inventory item of that prefab, because given items may merge into one
        /// stack. It falls back to the last item given, or null if none were given.
        /// </summary>
        internal ItemDrop.ItemData GiveMany(string prefab, int n)
        {
            ItemDrop.ItemData last = null;
            for (int i = 0; i < n; i++)
            {
                last = GiveRaw(p, prefab) ?? last;
            }
            return p.GetInventory().GetAllItems().FirstOrDefault(x => MeadJarl.PrefabOf(x) == prefab) ?? last;
        }

        /// <summary>
        /// Sums stack sizes, so the total is the number of units rather than the number of slots.
        /// </summary>
        internal int CountOf(string prefab)
        {
            return p.GetInventory().GetAllItems().Where(x => MeadJarl.PrefabOf(x) == prefab).Sum(x => x.m_stack);
        }

        /// <summary>
        /// Only renderers that are currently visible are hidden and recorded, so Restore turns back
        /// on just those.
        /// </summary>
        internal void HideRavens()
        {
            foreach (Raven raven in UnityEngine.Object.FindObjectsByType<Raven>(FindObjectsSortMode.None))
            {
                foreach (Renderer renderer in raven.GetComponentsInChildren<Renderer>())
                {
                    if (renderer.enabled)
                    {
                        renderer.enabled = false;
                        hidden.Add(renderer);
                    }
                }
            }
        }

        /// <summary>
        /// Turns the body toward `at` and rotates the look direction by `side` degrees around the
        /// vertical, tilted down by 0.2. The camera therefore views the scene from an angle at
        /// `dist`. When the target is within 0.1 m horizontally, the current facing is used.
        /// </summary>
        internal IEnumerator Frame(Vector3 at, float side = -55f, float dist = 3.4f)
        {
            HideRavens();
            Vector3 toward = at - p.transform.position;
            toward.y = 0f;
            if (toward.sqrMagnitude < 0.01f)
            {
                toward = p.transform.forward;
            }
            toward.Normalize();
            face = Quaternion.LookRotation(toward);
            Vector3 look = Quaternion.Euler(0f, side, 0f) * toward;
            look.y = -0.2f;
            p.SetLookDir(look.normalized, 0f);
            p.transform.rotation = face;
            if (p.m_body != null)
            {
                p.m_body.rotation = face;
            }
            if (cam0 != null)
            {
                cam0.m_distance = dist;
            }
            if (Hud.instance != null)
            {
                Hud.instance.m_userHidden = true;
            }
            yield return W(0.5f);
            // Sets the body rotation again after the pause, so the frame keeps the `face` heading
            // computed above.
            p.transform.rotation = face;
            if (p.m_body != null)
            {
                p.m_body.rotation = face;
            }
        }

        /// <summary>
        /// Reapplies `face` right before each shot, so every image in a sequence shares the same
        /// heading.
        /// </summary>
        internal IEnumerator Shoot(string name)
        {
            p.transform.rotation = face;
            if (p.m_body != null)
            {
                p.m_body.rotation = face;
            }
            yield return Shot("meadjarl-" + name, 0.04f);
        }

        /// <summary>
        /// Puts back the HUD flag and camera distance from `hud0` and `dist0`, which must hold the
        /// values from before Frame. It also re-enables the hidden ravens and forgets them, so a
        /// second Restore changes nothing.
        /// </summary>
        internal void Restore()
        {
            if (Hud.instance != null)
            {
                Hud.instance.m_userHidden = hud0;
            }
            if (cam0 != null)
            {
                cam0.m_distance = dist0;
            }
            foreach (Renderer renderer in hidden)
            {
                if (renderer != null)
                {
                    renderer.enabled = true;
                }
            }
            hidden.Clear();
        }

        /// <summary>
        /// Example output: "Boar 0.4 m from where placed, +1.2 m above the thrower, listed True,
        /// colliders 2". A creature whose view is gone is reported as "&lt;name&gt; gone".
        /// </summary>
        internal string Describe(Character c)
        {
            if (c == null)
            {
                return "no creature";
            }
            if (c.m_nview == null || !c.m_nview.IsValid())
            {
                return c.m_name + " gone";
            }
            string where = placed.TryGetValue(c, out Vector3 spot) ? string.Format("{0:0.#} m from where placed", (c.transform.position - spot).magnitude) : "not placed here";
            return string.Format("{0} {1}, {2:+0.#;-0.#;0} m above the thrower{3}, listed {4}, colliders {5}", c.m_name, where, c.transform.position.y - p.transform.position.y, c.IsDead() ? ", dead" : "", Character.GetAllCharacters().Contains(c), c.GetComponentsInChildren<Collider>().Count(x => x.enabled));
        }

        /// <summary>
        /// Records the spot so Describe can report drift, disables the AI so the creature stays
        /// put, and sets 5000 health so it survives repeated hits.
        /// </summary>
        internal Character PlaceMob(Vector3 at, string prefab = "Boar")
        {
            Character mob = Mob(p, prefab, at);
            if (mob == null)
            {
                return null;
            }
            placed[mob] = at;
            MonsterAI ai = mob.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.enabled = false;
            }
            mob.SetMaxHealth(5000f);
            mob.SetHealth(5000f);
            return mob;
        }

        /// <summary>
        /// Tames the wolf and disables its AI. Unlike PlaceMob, its health is left unchanged.
        /// </summary>
        internal Character PlaceWolf(Vector3 at)
        {
            Character wolf = Mob(p, "Wolf", at);
            if (wolf == null)
            {
                return null;
            }
            placed[wolf] = at;
            wolf.SetTamed(true);
            MonsterAI ai = wolf.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.enabled = false;
            }
            return wolf;
        }
    }
}
