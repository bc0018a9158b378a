/*
 * Test benches for an in-game self-test. Small nested classes hold the state that test lambdas and
 * coroutines share, such as the player, a failure counter or a value to compare against. The
 * coroutine tests follow one pattern: they apply stat rows with Rows and wait with W so the game
 * can take them in. Then they spawn or prepare targets, measure hits, kills, throws or builds, and
 * pass each result with a readable message to Check. Each bench's Check counts a failure in bad
 * and logs an indented line, marking a failure with "! FAIL". The Storm tests restore what they
 * changed before calling Finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    private sealed partial class StormBench
    {
        /// <summary>Mantle of Rain: a wet enemy inside the presence hits for less, and the cut joins
        /// the damage-taken sum instead of multiplying on top of it.</summary>
        internal IEnumerator MantleOfRain()
        {
            // The 2000 flat health keeps the player standing once god mode is switched off for the
            // measured hits below.
            Rows(new[] { Grant(Stat.RainWard), new Mod(Stat.MaxHealthFlat, 2000f, false) { Form = Form.Flat } });
            StormLord.Reset();
            Effects.RecomputeFood(p);
            yield return W(0.3f);

            // The mobs travel in one RainMobs value that Struck receives by ref, so Struck may
            // update or replace them between measurements.
            RainMobs mobs = default;
            mobs.wetM = Spawn(home + fwd * 3f, true);
            // The dry mob stands 2 units to the side of the wet one, so both are 3 units ahead and
            // inside the presence.
            mobs.dryM = Spawn(home + fwd * 3f + right * 2f, false);
            // The far mob is placed 5 units beyond the presence radius, for example 15 units ahead
            // when Presence returns 10.
            var far = Spawn(home + fwd * (StormLord.Presence(LocalPlayer()) + 5f), true);
            yield return W(0.5f);

            // Armour would blur the comparison, so it comes off for the test.
            var worn = p.GetInventory().GetAllItems().Where(i => i.m_equipped && i.m_shared.m_armor > 0f).ToList();
            // The removed items go into wornOut as well as the local list. The end of the test
            // re-equips from the local list and then clears wornOut.
            wornOut.AddRange(worn);
            foreach (var h in worn) p.UnequipItem(h, false);
            yield return W(0.2f);

            // The glancing setting is saved in glanceWas and switched off, then restored only if
            // it was saved.
            glanceWas = Plugin.GlancingEnabled.Value;
            Plugin.GlancingEnabled.Value = false;
            p.SetGodMode(false);
            p.SetHealth(p.GetMaxHealth());
            StormLord.Probe = true;
            // The player is made wet before the probe hits.
            p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true, 0, 0f, -1);
            float nearWet = ProbeHit(mobs.wetM);
            float nearDry = ProbeHit(mobs.dryM);
            float farWet = ProbeHit(far);
            // Probe hits are exact enough for tight tolerances. With a cut of 0.3 and a dry near
            // hit of 100, the wet near hit must be 70 within 0.5, and the wet far hit must equal
            // the dry one within 0.01.
            Check(Mathf.Abs(nearWet - nearDry * (1f - Tune("storm.ward-reduction"))) < 0.5f && Mathf.Abs(farWet - nearDry) < 0.01f,
                string.Format("Mantle of Rain in the damage-taken sum: 100 from a wet enemy near -> {0:0.#}, dry near {1:0.#}, wet far {2:0.#} (expected {3:0.#}, {4:0.#}, {5:0.#})",
                    nearWet, nearDry, farWet, nearDry * (1f - Tune("storm.ward-reduction")), nearDry, nearDry));
            // The dry enemy's hit is the baseline that every later ratio and difference is
            // measured against.
            float dry = Struck(mobs.dryM, true, ref mobs);
            // The camera is framed on the wet mob before the snapshot and released with Unframe
            // before the next measured hit.
            yield return Frame(mobs.wetM.GetCenterPoint(), 3.6f, -0.22f);

            Unframe();
            // Warded is read after the dry hit. Only the wet near hit and the two hits after it
            // count toward the single expected ward.
            int warded0 = StormLord.Warded;
            float wet = Struck(mobs.wetM, true, ref mobs);
            yield return Snap("mantle-of-rain", 0.06f);

            // The same wet mob strikes with Struck's second argument false, the case reported as
            // "you dry". It must match the dry baseline within 0.5.
            float youDry = Struck(mobs.wetM, false, ref mobs);
            float outside = Struck(far, true, ref mobs);
            float cut = Tune("storm.ward-reduction");
            // For a hit to count as warded, wet/dry must be within 0.04 of 1 - cut, for example
            // 35/50 = 0.7 with a cut of 0.3. The other two hits must be within 0.5 of the
            // baseline, and Warded must have risen by exactly 1.
            Check(StormLord.Warded - warded0 == 1 && dry > 0f && Mathf.Abs(wet / dry - (1f - cut)) < 0.04f
                  && Mathf.Abs(youDry - dry) < 0.5f && Mathf.Abs(outside - dry) < 0.5f,
                string.Format("Mantle of Rain: dry enemy {0:0.#}, wet enemy near {1:0.#} (x{2:0.##}), you dry {3:0.#}, wet enemy outside presence {4:0.#}; warded {5} (expected x{6:0.##} once, the rest unchanged)",
                    dry, wet, wet / Mathf.Max(0.01f, dry), youDry, outside, StormLord.Warded - warded0, 1f - cut));
            // The ward must have played its Ward cue.
            CheckCues("Mantle of Rain", new[] { StormLordFx.Cue.Ward });
            // The first direct Ward call's result is discarded. The player is made wet again
            // before the second call, whose result must be positive in the scaling check.
            StormLord.Ward(p, mobs.wetM);
            p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true, 0, 0f, -1);
            float ward = StormLord.Ward(p, mobs.wetM);
            // The row list repeats the grant and the health and adds 20% less damage taken. A wait
            // follows so the new rows take effect before the next hit.
            Rows(new[]
            {
                Grant(Stat.RainWard), new Mod(Stat.MaxHealthFlat, 2000f, false) { Form = Form.Flat },
                Bonus(Stat.DamageTakenPct, -0.2f)
            });
            yield return W(0.3f);

            p.SetHealth(p.GetMaxHealth());
            float scaled = Struck(mobs.wetM, true, ref mobs);
            // This check is what separates adding from multiplying. With a cut of 0.3 the additive
            // sum gives x0.5 and the product gives x0.56. The 0.05 tolerance accepts only the
            // first.
            Check(ward > 0f && Mathf.Abs(scaled / dry - (1f - cut - 0.2f)) < 0.05f,
                string.Format("Mantle of Rain scaling: with 20% reduced damage taken a warded hit is x{0:0.##} (expected x{1:0.##} - one sum, not x{2:0.##})",
                    scaled / Mathf.Max(0.01f, dry), 1f - cut - 0.2f, (1f - cut) * 0.8f));
            StormLord.Probe = false;
            // The setting is restored only if this test saved it. glanceWas is then cleared so it
            // is not restored twice.
            if (glanceWas.HasValue)
            {
                Plugin.GlancingEnabled.Value = glanceWas.Value;
                glanceWas = null;
            }
            // Cleanup puts back god mode and the removed armour before Finish.
            p.SetGodMode(true);
            foreach (var m in worn) p.EquipItem(m, false);
            wornOut.Clear();
            Finish();
        }

        /// <summary>Thunder of Victory: killing a shocked enemy grants adrenaline, an unshocked kill
        /// grants none, and adrenaline gain scales the amount.</summary>
        internal IEnumerator ThunderOfVictory()
        {
            Rows(new[] { Grant(Stat.ThunderVictory) });
            StormLord.Reset();
            yield return W(0.3f);

            // The adrenaline bar must have room, or no gain could be measured.
            Check(p.GetMaxAdrenaline() > 0f,
                string.Format("Thunder of Victory: a trinket worn, adrenaline bar {0:0}", p.GetMaxAdrenaline()));
            // kills and bar are written by the local Kill coroutine after each kill and read here
            // between calls.
            int kills = 0;
            float bar = 0f;
            yield return Frame(home + fwd * 3f, 3.6f, -0.22f);

            Unframe();
            // The shocked kill also takes a snapshot. The unshocked kill that follows does not.
            yield return Kill(true, true);

            int shockedKills = kills;
            float shockedBar = bar;
            yield return Kill(false, false);

            int plainKills = kills;
            float plainBar = bar;
            float baseGain = Tune("storm.victory-adrenaline");
            // The shocked kill must register exactly one victory with some adrenaline. The
            // unshocked kill must register none and report a zero bar.
            Check(shockedKills == 1 && shockedBar > 0f && plainKills == 0 && plainBar == 0f,
                string.Format("Thunder of Victory: shocked kill -> {0} gain of {1:0.##} adrenaline (base {2:0.#} before gain and the game's rate); unshocked -> {3}, {4:0.##} (expected 1, > 0, 0, 0)",
                    shockedKills, shockedBar, baseGain, plainKills, plainBar));
            CheckCues("Thunder of Victory", new[] { StormLordFx.Cue.Victory });
            // The rows are replaced with the grant plus 50% more adrenaline gain, then a wait lets
            // them apply.
            Rows(new[] { Grant(Stat.ThunderVictory), Bonus(Stat.AdrenalineGainPct, 0.5f) });
            yield return W(0.3f);

            yield return Kill(true, false);

            float boosted = bar;
            // The boosted gain must be 1.5 times the first within 5% plus 0.01. For example, a
            // gain of 2 must come out as 3 give or take 0.11.
            Check(Mathf.Abs(boosted - shockedBar * 1.5f) < shockedBar * 0.05f + 0.01f,
                string.Format("Thunder of Victory scaling: {0:0.##} -> {1:0.##} with +50% adrenaline gain (expected x1.5)", shockedBar, boosted));
            // The bar is emptied so the granted adrenaline does not carry into later tests.
            p.m_adrenaline = 0f;
            yield return W(0.5f);

            Finish();

            IEnumerator Kill(bool shock, bool snap)
            {
                // Each kill spawns a fresh mob at a random sideways offset of up to 1 unit, 3
                // units ahead.
                var m = Spawn(home + fwd * 3f + right * UnityEngine.Random.Range(-1f, 1f), false);
                // The mob gets 30 health so the 9999 blunt hit below always kills it in one blow.
                m.SetMaxHealth(30f);
                m.SetHealth(30f);
                yield return W(0.2f);
                if (shock) ShockAilment.Apply(m, p, 0.3f, 8f, -1);
                yield return W(0.1f);
                // Adrenaline is zeroed just before the killing blow, and the victory count is
                // snapshotted, so only this kill is measured.
                p.m_adrenaline = 0f;
                int v0 = StormLord.Victories;
                var hit = new HitData { m_point = m.GetCenterPoint(), m_hitType = HitData.HitType.PlayerHit };
                hit.m_damage.m_blunt = 9999f;
                hit.SetAttacker(p);
                m.Damage(hit);
                if (snap) yield return Snap("thunder-of-victory", 0.05f);
                yield return W(0.6f);
                // kills is the change in the victory count. bar reads LastAdrenaline only when a
                // victory was added, otherwise 0.
                kills = StormLord.Victories - v0;
                bar = StormLord.Victories > v0 ? StormLord.LastAdrenaline : 0f;
            }
        }
    }

    private sealed class WearDistance
    {
        public Player p;

        /// <summary>
        /// The squared distance avoids a square root and still orders pieces the same way as true
        /// distance.
        /// </summary>
        internal float DistanceTo(WearNTear x) => (x.transform.position - p.transform.position).sqrMagnitude;
    }

    private sealed class BallistaSpot
    {
        public Vector3 at;

        /// <summary>
        /// A null piece is never near. Otherwise the piece must lie within 2 units of at (squared
        /// distance under 4).
        /// </summary>
        internal bool IsNear(BallistaPiece x) => x != null && (x.transform.position - at).sqrMagnitude < 4f;
    }

    private sealed class MistZone
    {
        /// <summary>
        /// The zone uid is matched against the zone string stored on each mob's ZDO.
        /// </summary>
        public string uid;

        /// <summary>Living mist mobs that belong to this zone.</summary>
        internal int LiveMobs() => Character.GetAllCharacters().Count(c => c != null && !c.IsDead() && c.m_nview != null
            && c.m_nview.IsValid() && c.m_nview.GetZDO().GetBool(BlightMist.MobKey, false)
            && c.m_nview.GetZDO().GetString(BlightMist.ZoneKey, "") == uid);
    }

    private sealed class MasteryBench
    {
        public int bad;
        public Progress pr;
        public TreeWindow w;

        /// <summary>
        /// A failure increments bad before the line is logged.
        /// </summary>
        internal void Check(bool ok, string s)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>An unallocated travel mastery the window can queue, with at least two open options.</summary>
        internal bool IsOpenMastery(Node n) => n.Size == NodeSize.Travel && n.IsMastery && !n.Broken
            && !pr.Allocated.Contains(n.Id) && w.CanQueue(n) && n.Options.Count(o => !o.Closed) >= 2;
    }

    private sealed class SecondTier
    {
        public int t2auto;
        public Node t2;

        /// <summary>
        /// This selects an open option other than the one at index t2auto on t2.
        /// </summary>
        internal bool IsOtherOpen(int i) => i != t2auto && !t2.Options[i].Closed;
    }

    private sealed class ThrowBench
    {
        public int bad;
        public Player p;
        public int nThrown;
        public float used;

        internal void Check(bool ok, string s)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>Throws up to n ooze bombs, re-equipping the next stack when one runs out, and reports
        /// how many were thrown and how many items each throw used up.</summary>
        internal IEnumerator Throw(int n, Action<int, float> done)
        {
            // Each throw run starts from a cleared inventory with a single stack of ooze bombs.
            Clear(p);
            var b = GiveRaw(p, "BombOoze");
            // If no bomb could be given, the callback still runs, with zero throws and zero use,
            // before the coroutine ends.
            if (b is null)
            {
                done(0, 0f);
                yield break;
            }
            // The stack holds five spares beyond n, so the first stack should not run out before n
            // throws.
            b.m_stack = n + 5;
            p.EquipItem(b, true);
            yield return W(0.6f);
            // Bombs are counted by shared name across the inventory before and after, so the
            // difference covers every stack that was used.
            int before = p.GetInventory().CountItems(b.m_shared.m_name, -1, true);
            int thrown = 0;
            float fastest = 0f;
            for (int i = 0; i < n; i++)
            {
                // When the equipped stack is gone, another item with the same name is equipped. If
                // none is left, the loop stops early.
                if (!p.IsItemEquiped(b))
                {
                    var next = p.GetInventory().GetAllItems().FirstOrDefault(x => x.m_shared.m_name == b.m_shared.m_name);
                    if (next is null) break;
                    b = next;
                    p.EquipItem(b, true);
                    yield return W(0.3f);
                }
                // A throw counts only when StartAttack reports that it started.
                if (p.StartAttack(null, false)) thrown++;
                // Each throw is watched for 1.6 seconds in 0.05-second steps. The highest animator
                // speed seen during the attack is kept.
                for (float t = 0f; t < 1.6f; t += 0.05f)
                {
                    if (p.InAttack() && p.m_animator != null) fastest = Mathf.Max(fastest, p.m_animator.speed);
                    yield return W(0.05f);
                }
            }
            // A final second lets the last throw resolve before the bombs are counted again.
            yield return W(1f);
            int after = p.GetInventory().CountItems(b.m_shared.m_name, -1, true);
            // Use per throw is the drop in count divided by throws, for example (15 - 10) / 5 = 1.
            // It is 0 when nothing was thrown.
            done(thrown, thrown > 0 ? (float)(before - after) / thrown : 0f);
            lastFastest = fastest;
        }

        /// <summary>
        /// Record is shaped to be passed as Throw's done callback and stores its results on the
        /// bench.
        /// </summary>
        internal void Record(int n, float u)
        {
            nThrown = n;
            used = u;
        }

        internal void RecordAgain(int n, float u)
        {
            nThrown = n;
            used = u;
        }

        /// <summary>
        /// All minor healing mead stacks are summed by prefab, whatever their slot.
        /// </summary>
        internal int MinorMeads() => p.GetInventory().GetAllItems()
            .Where(x => MeadJarl.PrefabOf(x) == "MeadHealthMinor").Sum(x => x.m_stack);

        internal void RecordMead(int n, float u)
        {
            nThrown = n;
            used = u;
        }
    }

    private sealed class ParryBench
    {
        public int bad;
        public Player p;

        internal void Check(bool ok, string s)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }
    }

    private sealed class ParryRig
    {
        public ItemDrop.ItemData sword;
        public ItemDrop.ItemData sh;
        public Character gd;
        public ParryBench bench;

        /// <summary>Waits for the player to be free, re-wields sword and shield, and tops up stamina.</summary>
        internal IEnumerator Ready()
        {
            // Waits up to 3 seconds in 0.1-second steps while the player is attacking, dodging,
            // staggering or unable to move.
            for (float t = 0f; t < 3f && (bench.p.InAttack() || bench.p.InDodge() || !bench.p.CanMove() || bench.p.IsStaggering()); t += 0.1f)
                yield return RcWait(0.1f);
            // The sword and shield are re-wielded only if they exist and have been unequipped,
            // with 4 seconds allowed for each.
            if (sword is not null && !bench.p.IsItemEquiped(sword)) yield return Wield(bench.p, sword, 4f);
            if (sh is not null && !bench.p.IsItemEquiped(sh)) yield return Wield(bench.p, sh, 4f);
            yield return RcWait(0.2f);
            bench.p.AddStamina(999f);
        }

        /// <summary>Lands a blockable hit inside the parry window and logs the parry count and token.</summary>
        internal IEnumerator Parry(string label)
        {
            yield return Ready();
            int parries0 = Combat.ParryCount;
            // God mode is switched off for the blocked hit and switched back on after one frame.
            bench.p.SetGodMode(false);
            bench.p.m_blocking = true;
            // m_blockTimer is private. It is set through Harmony's Traverse so the block looks as
            // if it began 0.05 seconds ago.
            Traverse.Create(bench.p).Field("m_blockTimer").SetValue(0.05f);
            bench.p.AddStamina(999f);
            // The hit comes from straight ahead, against the player's facing, and can be blocked
            // but not dodged.
            var hit = new HitData
            {
                m_point = bench.p.GetCenterPoint(), m_dir = -bench.p.transform.forward,
                m_hitType = HitData.HitType.EnemyHit, m_blockable = true, m_dodgeable = false
            };
            hit.m_damage.m_blunt = 5f;
            hit.SetAttacker(gd);
            bench.p.Damage(hit);
            // One frame is enough for the hit to resolve before blocking stops. The token is
            // logged right away and again 0.3 seconds later.
            yield return null;
            bench.p.m_blocking = false;
            bench.p.SetGodMode(true);
            Line(string.Format("    {0}: parried {1}, token right after: {2}", label, Combat.ParryCount - parries0, Tokens.ParryState));
            yield return RcWait(0.3f);
            Line("    " + label + ": token before the next attack: " + Tokens.ParryState);
        }

        /// <summary>Faces the target and starts a shield bash, waiting until it triggers.</summary>
        internal IEnumerator Bash()
        {
            yield return Ready();
            // The player is turned toward the target along a flattened direction before the bash
            // starts.
            RcLook(bench.p, RcFlat(gd.GetCenterPoint() - bench.p.transform.position));
            yield return null;
            int trig0 = ShieldOps.BashTriggers;
            bench.p.StartAttack(null, true);
            // Waits up to 2.5 seconds for the bash trigger count to change, then 0.3 seconds more.
            for (float t = 0f; t < 2.5f && ShieldOps.BashTriggers == trig0; t += 0.05f)
                yield return RcWait(0.05f);
            yield return RcWait(0.3f);
        }
    }

    private sealed class OtherThan
    {
        public string target;

        internal bool Differs(string t) => t != target;
    }

    private sealed class KeyBench
    {
        public int bad;
        public Player p;

        internal void Check(bool ok, string s)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }
    }

    private sealed class KeyScan
    {
        public ZoneSystem zs;
        public HashSet<string> own0;
        public KeyBench bench;

        /// <summary>A key that is neither global, nor held by the player, nor owned at the start.</summary>
        internal bool IsNew(string k) => !zs.GetGlobalKey(k) && !bench.p.HaveUniqueKey(k) && !own0.Contains(k);
    }

    private sealed class ClassBench
    {
        public int bad;
        public ClassTrees.Def c;
        public TreeWindow tw;
        public Player p;
        public Subclasses.Def jotun;
        public Subclasses.Def ber;
        public ClassTrees.Def cb;

        internal void Check(bool ok, string s)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// The result is the number of steps c.PathTo returns for the node's local id.
        /// </summary>
        internal int PathLength(ClassTrees.ClassNode n) => c.PathTo(n.Local).Count;

        internal bool IsStart(string x) => c.Local(x).Start;

        internal bool IsPhantom(string x) => tw.IsClassPhantom(c, x);

        /// <summary>Saved path, active subclass and both subclass saves, "-" where missing.</summary>
        internal string Saved() =>
            (p.m_customData.TryGetValue("pt.path", out var path) ? path : "-") + "/"
            + (p.m_customData.TryGetValue("pt.sub.active", out var active) ? active : "-") + "/"
            + (p.m_customData.TryGetValue(ClassTrees.SaveKey(jotun.Key), out var jotunSave) ? jotunSave : "-") + "/"
            + (p.m_customData.TryGetValue(ClassTrees.SaveKey(ber.Key), out var berSave) ? berSave : "-");

        /// <summary>
        /// A start node is excluded even when it borders another start node.
        /// </summary>
        internal bool NextToStart(ClassTrees.ClassNode n) => !n.Start && cb.Neighbours(n).Any(o => o.Start);

        internal int PathLengthAgain(ClassTrees.ClassNode n) => c.PathTo(n.Local).Count;
    }

    private sealed class BuildBench
    {
        public int bad;
        public Inventory inv;
        public Player p;

        internal void Check(bool ok, string s)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        internal int Wood() => inv.CountItems("$item_wood", -1, true);

        /// <summary>Builds a piece with the given rows, removes it again, picks up what it drops and
        /// checks that the paid wood equals the refund bill.</summary>
        internal IEnumerator BuildAndRefund(string label, string prefab, params Mod[] mods)
        {
            // Each build starts from a cleared inventory with the given rows applied and 30 wood
            // added.
            Clear(p);
            Rows(mods);
            yield return W(0.4f);
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 30);
            var pp = ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>();
            // The prefab's listed wood cost is only reported. The check compares the paid wood
            // against the refund bill instead.
            int cost = pp.m_resources.Where(r => r.m_resItem.name == "Wood").Sum(r => r.m_amount);
            int w0 = Wood();
            var at = p.transform.position + p.transform.forward * 3f + Vector3.up * 0.2f;
            // The existing pieces are captured first so the newly placed piece can be told apart
            // from them afterwards.
            var old = UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).ToList();
            // InPlacement is set only around placing and paying. The finally block clears it even
            // if placement throws.
            Effects.InPlacement = true;
            try
            {
                p.PlacePiece(pp, at, Quaternion.identity, false, false);
                p.ConsumeResources(pp.m_resources, 0, -1, 1);
            }
            finally
            {
                Effects.InPlacement = false;
            }
            yield return W(0.5f);
            int w1 = Wood();
            // The new piece is the unseen piece of this prefab closest to the spot where it was
            // placed.
            var piece = UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
                .Where(x => x != null && !old.Contains(x) && Utils.GetPrefabName(x.gameObject) == prefab)
                .OrderBy(x => (x.transform.position - at).sqrMagnitude)
                .FirstOrDefault();
            bool placed = piece != null;
            // The bill is the wood in the piece's paid requirements, or -1 when nothing was
            // placed.
            int bill = piece != null
                ? BuildingEconomy.PaidRequirements(piece).Where(r => r?.m_resItem?.name == "Wood").Sum(r => r.m_amount)
                : -1;
            var before = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).ToList();
            var wear = piece ? piece.GetComponent<WearNTear>() : null;
            // A piece with WearNTear is removed through it. Otherwise its resources are dropped
            // and the piece destroyed by hand.
            if (wear)
            {
                wear.Remove(false);
            }
            else if (piece)
            {
                piece.DropResources(null);
                ZNetScene.instance.Destroy(piece.gameObject);
            }
            yield return W(0.8f);
            int dropped = 0;
            int picked = 0;
            // Only drops that were not there before removal are scanned. Each wood drop is picked
            // up and counted as it arrives.
            foreach (var f in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d != null && !before.Contains(d)))
            {
                if (f.m_itemData.m_shared.m_name != "$item_wood") continue;
                dropped += f.m_itemData.m_stack;
                int had = Wood();
                p.Pickup(f.gameObject, false, false);
                picked += Wood() - had;
            }
            yield return W(0.4f);
            int end = Wood();
            bool again = p.HaveRequirements(pp, Player.RequirementMode.CanBuild);
            // The check passes when the paid wood equals the bill and the piece can be built
            // again. For example, with 30 wood at the start and 4 paid, the end must show 30
            // again.
            Check(placed && w0 - w1 == bill && again && end == w0,
                string.Format("{0}: {1} wood cost {2}, placed {3}, wood {4} -> {5} after building (paid {6}), refund bill {7}, ",
                    label, prefab, cost, placed, w0, w1, w0 - w1, bill)
                + string.Format("dropped {0}, picked up {1}, wood {2} at the end, can build again {3} (expected paid = bill, end = start)",
                    dropped, picked, end, again));
            // A piece that is still alive after the check is destroyed so it cannot affect the
            // next build.
            if (piece) ZNetScene.instance.Destroy(piece.gameObject);
        }
    }

    private sealed class GateBench
    {
        public int bad;
        public string gate;
        public string next;

        internal void Check(bool ok, string s)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>A mastery that is neither the gate nor the next node, and linked to neither.</summary>
        internal bool IsFarMastery(Node n) => n.IsMastery && n.Id != gate && n.Id != next
            && !n.Links.Contains(gate) && !n.Links.Contains(next);
    }

    private sealed partial class StoneBench
    {
        public int bad;
        public Inventory inv;
        public Player p;

        internal void Check(bool ok, string s)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>Fills every empty slot of the visible rows with a full stack of stone and returns
        /// how many slots were filled.</summary>
        internal int FillWithStone()
        {
            int filled = 0;
            var stone = ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>().m_itemData;
            // Only the rows that EquipRows.Visible reports are filled. The width comes from the
            // inventory.
            for (int y = 0; y < PassiveTree.Gear.EquipRows.Visible(inv); y++)
            {
                for (int x = 0; x < inv.m_width; x++)
                {
                    // Occupied slots are skipped, so existing items stay where they are.
                    if (inv.GetItemAt(x, y) != null) continue;
                    var e = stone.Clone();
                    e.m_stack = e.m_shared.m_maxStackSize;
                    e.m_dropPrefab = ObjectDB.instance.GetItemPrefab("Stone");
                    // A slot is counted only if AddItem succeeds and the slot then actually holds
                    // an item.
                    if (inv.AddItem(e, new Vector2i(x, y)) && inv.GetItemAt(x, y) != null) filled++;
                }
            }
            return filled;
        }
    }
}
