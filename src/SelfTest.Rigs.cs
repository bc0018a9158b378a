/*
 * Helper objects for the SelfTest routines: each rig holds the state its coroutines and predicate
 * callbacks share, such as the player, directions, spawned objects and a failure count. Most rigs
 * spawn a Greyling dummy with MonsterAI switched off and raised health, act on it (hits, ailments,
 * swings) and read back a number or flag. Check methods add one to `bad` for each failed condition
 * and print the result with Line, adding "! FAIL" on failure. Coroutines yield W waits so game
 * systems can run between steps. StormLordRig.Guard runs a step coroutine and then restores the
 * rig's shared settings whether the step finished or threw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;
#pragma warning disable CS0618, CS0109

namespace PassiveTree;

public static partial class SelfTest
{
        // Closure state of the local checks below.
        private struct MobRef { public Character mob; }
    // ---------- poison rig ----------
    private sealed partial class SerpentRig
    {
        /// <summary>
        /// Applies the given rows, spawns a dummy, poisons it for 100 from p and returns the Dps of
        /// the packet SerpentKeeper.Squeeze builds for it. Returns 0 when no dummy spawns or
        /// Squeeze gives no packet.
        /// </summary>
        internal float SqueezeDps(params Mod[] rows)
        {
            Rows(rows);
            Character mob = Dummy(at);
            if (mob == null) return 0f;
            DamagingAilments.Apply(Subject.Poisoning, mob, p, 100f, null, -1);
            DamagingAilments.Packet packet = SerpentKeeper.Squeeze(mob, me);
            float dps = packet != null ? packet.Dps : 0f;
            // The dummy is destroyed before returning, so each call measures a fresh mob.
            ZNetScene.instance.Destroy(mob.gameObject);
            return dps;
        }

        /// <summary>
        /// Takes the mob by ref through MobRef so repeated calls act on the caller's mob. The mark
        /// always has bit 1 and adds bit 4 when fang is set: fang true gives Bits 5, false gives 1.
        /// After Channel runs with that hit noted, the mob's current poison level is returned.
        /// </summary>
        internal float ChannelLevel(bool fang, float rows, ref MobRef target)
        {
            // DrainShare runs on the same mob before the channel, so the level read at the end
            // comes after this drain.
            AilmentGauges.DrainShare(target.mob, AilmentGauges.Kind.Poison, 1f);
            HitData hit = new HitData();
            hit.SetAttacker(p);
            SerpentKeeper.Set(hit, new SerpentKeeper.Mark { Bits = 1 | (fang ? 4 : 0) });
            Ailments.Note(target.mob, hit);
            // The finally pairs the Note above with Forget even when Channel throws.
            try { AilmentGauges.Channel(target.mob, AilmentGauges.Kind.Poison, 2f, 10f, rows, p); }
            finally { Ailments.Forget(); }
            return AilmentGauges.Level(target.mob, AilmentGauges.Kind.Poison);
        }

        /// <summary>
        /// Same set-up as SqueezeDps, but reads the first packet already on the mob and scales its
        /// Dps by SerpentKeeper.Fever; 0 when the mob has no packets.
        /// </summary>
        internal float FeverDps(params Mod[] rows)
        {
            Rows(rows);
            Character mob = Dummy(at);
            if (mob == null) return 0f;
            DamagingAilments.Apply(Subject.Poisoning, mob, p, 100f, null, -1);
            List<DamagingAilments.Packet> packets = PacketsOn(mob);
            float dps = packets.Count > 0 ? packets[0].Dps * SerpentKeeper.Fever(packets[0]) : 0f;
            ZNetScene.instance.Destroy(mob.gameObject);
            return dps;
        }
    }

    /// <summary>
    /// Tests whether Brood on one poisoned dummy raises poison on a second dummy placed beyond the
    /// set reach; the result is left in reached.
    /// </summary>
    private sealed class BroodRig
    {
        public bool reached;
        public float reach;
        public SerpentRig rig;

        internal IEnumerator Reach(params Mod[] rows)
        {
            // Reset first, so a caller reading reached after an early exit sees false.
            reached = false;
            Rows(rows);
            yield return W(0.3f);
            Character near = rig.Dummy(rig.at);
            // The far dummy sits 1.25 times reach to the player's right: with reach 4 it stands 5
            // units from the near one.
            Character far = rig.Dummy(rig.at + rig.p.transform.right * reach * 1.25f);
            if (near == null || far == null) yield break;
            AilmentOps.Give(near, AilmentGauges.Kind.Poison, 200f, rig.p);
            float before = PoisonOn(far);
            SerpentKeeper.Brood(near);
            yield return W(1.1f);
            // Passes only if the far dummy's poison rose during the 1.1 s wait after Brood.
            reached = PoisonOn(far) > before;
            ZNetScene.instance.Destroy(near.gameObject);
            ZNetScene.instance.Destroy(far.gameObject);
        }
    }

    // ---------- link warden rig ----------
    private sealed class LinkWardenRig
    {
        public Player p;
        public Vector3 fwd;
        public Character wolf;

        /// <summary>
        /// Tops up stamina, waits for any running attack to end, faces fwd and starts a primary or,
        /// with alt, secondary attack.
        /// </summary>
        internal IEnumerator Swing(bool alt = false)
        {
            p.AddStamina(999f);
            // Waits in 0.1 s steps, about twenty at most, while an attack is still playing, so
            // StartAttack below is not swallowed by it.
            for (float t = 0f; t < 2f && (p.InAttack() || p.m_currentAttack != null && !p.m_currentAttack.IsDone()); t += 0.1f)
                yield return W(0.1f);
            RcLook(p, fwd);
            // A weapon using another skill only logs a warning; the attack still starts.
            if (p.GetCurrentWeapon() == null || p.GetCurrentWeapon().m_shared.m_skillType != Skills.SkillType.Clubs)
                Line("  ! not holding a club/sledge: " + (p.GetCurrentWeapon()?.m_shared?.m_name ?? AgNone));
            p.StartAttack(null, alt);
        }

        /// <summary>
        /// Spawns a Greyling just above the ground (0.1 over it when a ground height is found),
        /// turns its AI off and gives it 20000 health so it stays put and survives.
        /// </summary>
        internal Character Dummy(Vector3 at)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float ground)) at.y = ground + 0.1f;
            Character mob = Mob(p, "Greyling", at);
            if (mob == null) return null;
            MonsterAI ai = mob.GetComponent<MonsterAI>();
            if (ai != null) ai.enabled = false;
            mob.SetMaxHealth(20000f);
            mob.SetHealth(20000f);
            return mob;
        }

        /// <summary>
        /// Returns only the change in LinkWardenLastThread.Paid caused by this single hit: Paid 10
        /// before and 14 after gives 4.
        /// </summary>
        internal float PaidFor(float dmg)
        {
            wolf.SetMaxHealth(500f);
            // With 3 health left, any dmg above 3 exceeds what the wolf has.
            wolf.SetHealth(3f);
            float before = LinkWardenLastThread.Paid;
            HitData hit = new HitData { m_point = wolf.GetCenterPoint(), m_hitType = HitData.HitType.EnemyHit };
            hit.m_damage.m_damage = dmg;
            wolf.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
            return LinkWardenLastThread.Paid - before;
        }
    }

    // ---------- hall map rig ----------
    private sealed class HallMapRig
    {
        /// <summary>
        /// Null until OnDone stores the result string; IsDone polls it.
        /// </summary>
        public string done;
        public HallMapProp altar;
        public HallMapRun run;

        internal void OnDone(string s) => done = s;

        internal bool IsDone() => done != null;

        /// <summary>
        /// Stores the first altar prop of the run in altar and reports whether one exists.
        /// </summary>
        internal bool FindAltar() => (altar = HmProps(run, HmKind.Altar).FirstOrDefault()) != null;
    }

    // ---------- class tree rig ----------
    private sealed class ClassRig
    {
        public bool offer;
        public Player p;
        public ClassTrees.Def def;

        /// <summary>
        /// OnOfferA to OnOfferD all store the offered flag the same way.
        /// </summary>
        internal void OnOfferA(bool o) => offer = o;

        internal void OnOfferB(bool o) => offer = o;

        internal void OnOfferC(bool o) => offer = o;

        /// <summary>
        /// Start nodes never count; any other node counts only when ClassTrees.Check returns Yes
        /// for this player and tree.
        /// </summary>
        internal bool CanTake(ClassTrees.ClassNode n) => !n.Start && ClassTrees.Check(p, def, n, null) == ClassTrees.Can.Yes;

        internal void OnOfferD(bool o) => offer = o;

        /// <summary>
        /// A null value removes the key instead of storing null.
        /// </summary>
        internal void SetData(string k, string v)
        {
            if (v != null) { p.m_customData[k] = v; return; }
            p.m_customData.Remove(k);
        }

        internal bool Arrived() => !p.IsTeleporting();
    }

    // ---------- swing rig ----------
    private sealed class SwingRig
    {
        public int bad;
        public float lastSwing;
        public Player p;

        /// <summary>
        /// Each false ok adds one to bad and marks the printed line.
        /// </summary>
        internal void Check(bool ok, string s)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// Moves the player next to the target if needed, faces it and starts one primary attack,
        /// then waits 1.3 s for it to land.
        /// </summary>
        internal IEnumerator SwingAt(Character target)
        {
            if (target == null) yield break;
            lastSwing = Time.time + 0.4f;
            Vector3 gap = target.transform.position - p.transform.position;
            gap.y = 0f;
            // Flat distance only; beyond 1.8 the player is placed 1.4 from the target on the line
            // between them, e.g. a target 5 units east ends with the player 1.4 west of it.
            if (gap.magnitude > 1.8f)
            {
                Vector3 stand = target.transform.position - gap.normalized * 1.4f;
                p.transform.position = stand;
                // Both the transform and the body are moved so they agree on the new position.
                p.m_body.position = stand;
                yield return W(0.2f);
            }
            Look(p, target.transform.position);
            p.AddStamina(999f);
            for (float t = 0f; t < 2f && p.InAttack(); t += 0.1f)
                yield return W(0.1f);
            p.StartAttack(null, false);
            yield return W(1.3f);
        }
    }

    // ---------- ballista rig ----------
    private sealed class BallistaRig
    {
        public int bad;
        public Player p;
        /// <summary>
        /// Four base values read by Expected as Item1 to Item4.
        /// </summary>
        public (float, float, float, float) b0;
        public int ev;
        public Vector3 at;
        public ItemDrop.ItemData iron;
        public float until;
        public int rep;
        public BallistaPiece placed;

        internal void Check(bool ok, string text)
        {
            if (!ok) bad++;
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        internal bool OwnedA(BallistaPiece b) => b != null && b.Builder == p.GetPlayerID();

        internal bool OwnedB(BallistaPiece b) => b != null && b.Builder == p.GetPlayerID();

        /// <summary>
        /// Product of three factors, each clamped at zero. With b0 (0.2, 0.1, 0.3, 0.5), dInherited
        /// 0, dOwn 0.1, sh 1: (1 + 0.3 + 0.1 + 0.2) × 1.5 × 1.1 = 2.64. With sh 0 the Item1, Item2
        /// and dInherited terms drop out.
        /// </summary>
        internal float Expected(float dInherited, float dOwn, float sh) =>
            Mathf.Max(0f, 1f + b0.Item3 + dOwn + sh * (b0.Item1 + dInherited)) * Mathf.Max(0f, 1f + b0.Item4) * Mathf.Max(0f, 1f + sh * b0.Item2);

        internal void OnEvent(BallistaPiece b, Player who) => ev++;

        internal bool NearAt(BallistaPiece b)
        {
            // Within 1 unit of at, compared on squared distance.
            if (b != null) return (b.transform.position - at).sqrMagnitude < 1f;
            return false;
        }

        internal int IronCount() => p.GetInventory().CountItems(iron.m_shared.m_name, -1, true);

        /// <summary>
        /// A shot counts when it was recorded no more than 12.5 s before until.
        /// </summary>
        internal bool Recent(Ballista.ShotRecord x) => x.At >= until - 12.5f;

        internal void OnRepair(BallistaPiece b, Player who) => rep++;

        /// <summary>
        /// True when the piece is destroyed, is no longer the one in placed, or is broken.
        /// </summary>
        internal bool Gone(BallistaPiece b) => b == null || b != placed || b.Broken;
    }

    // ---------- siege rig ----------
    private sealed class SiegeRig
    {
        public int bad;
        public Player p;
        public Piece piece;
        public Vector3 fwd;
        public List<GameObject> made;
        public Vector3 right;

        internal void Check(bool ok, string s)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// Passes when SiegeFx.Seen holds at least one prefab for the cue; the line also prints the
        /// Shown count and the distinct prefab names.
        /// </summary>
        internal void CheckCue(string notable, SiegeFx.Cue cue)
        {
            SiegeFx.Seen.TryGetValue(cue, out List<string> seen);
            Check(seen != null && seen.Count > 0,
                $"{notable}: cue {cue} shown {SiegeFx.Shown[(int)cue]}, prefabs seen [{(seen != null ? string.Join(AgComma, seen.Distinct()) : "")}] (expected at least one)");
        }

        /// <summary>
        /// Places the piece on the ground facing fwd, then finds the BallistaPiece it produced as
        /// the nearest one within 1 unit of the spot.
        /// </summary>
        internal BallistaPiece Place(Vector3 at, bool ready = true)
        {
            at = Ground(at);
            p.PlacePiece(piece, at, Quaternion.LookRotation(fwd), false, false);
            BallistaPiece found = null;
            // best starts at 1 squared, so a ballista farther than 1 unit is never picked.
            float best = 1f;
            foreach (BallistaPiece b in BallistaPiece.All)
            {
                if (b == null) continue;
                float d = (b.transform.position - at).sqrMagnitude;
                if (d < best) { best = d; found = b; }
            }
            if (found == null) { Line("  ! set-up ballista not found"); return null; }
            // Recorded so CleanUp can remove it later.
            made.Add(found.gameObject);
            if (ready)
            {
                // When ready is set, both stored timestamps are set to SiegeMaster.NowMs at
                // placement.
                ZDO zdo = found.Turret.m_nview.GetZDO();
                zdo.Set("pt_bal_next", SiegeMaster.NowMs);
                zdo.Set(SiegeMaster.KReady, SiegeMaster.NowMs);
            }
            return found;
        }

        internal IEnumerator CleanUp()
        {
            // Only objects whose ZNetView is still valid are destroyed; the list is emptied either
            // way.
            foreach (GameObject go in made)
                if (go != null && (go.GetComponent<ZNetView>()?.IsValid() ?? false)) ZNetScene.instance.Destroy(go);
            made.Clear();
            Ballista.Refresh(true);
            yield return W(1f);
        }

        /// <summary>
        /// Spawns a Greyling with AI off, zero move speeds and 100000 health, and stores its spawn
        /// position in a SiegeHold component.
        /// </summary>
        internal Character Target(Vector3 at)
        {
            Character mob = Mob(p, "Greyling", at);
            if (mob == null) return null;
            MonsterAI ai = mob.GetComponent<MonsterAI>();
            if (ai != null) ai.enabled = false;
            mob.SetMaxHealth(100000f);
            mob.SetHealth(100000f);
            mob.m_speed = mob.m_runSpeed = mob.m_walkSpeed = 0f;
            mob.gameObject.AddComponent<SiegeHold>().At = mob.transform.position;
            return mob;
        }

        /// <summary>
        /// Deals a ranged crossbow player hit of 5 pierce to c, aimed from the player towards it
        /// and attributed to p.
        /// </summary>
        internal void Hit(Character c)
        {
            HitData hit = new HitData
            {
                m_point = c.GetCenterPoint(),
                m_dir = (c.transform.position - p.transform.position).normalized,
                m_ranged = true,
                m_skill = Skills.SkillType.Crossbows,
                m_hitType = HitData.HitType.PlayerHit
            };
            hit.m_damage.m_pierce = 5f;
            hit.SetAttacker(p);
            c.Damage(hit);
        }

        internal IEnumerator Frame(BallistaPiece b, Vector3 focus, string name, float delay = 0.1f)
        {
            Vector3 from = b != null ? b.transform.position : p.transform.position;
            // The look point lies 35% of the way from 1.1 above the ballista (or player) towards
            // focus.
            Vector3 look = Vector3.Lerp(from + Vector3.up * 1.1f, focus, 0.35f);
            // The camera sits 3.6 behind along fwd, 3.2 to the right and 2.2 up from that origin.
            yield return MkCamAt(from - fwd * 3.6f + right * 3.2f + Vector3.up * 2.2f, look, "siege-" + name, delay);
        }
    }

    // ---------- timing rig ----------
    private sealed class TimingRig
    {
        public float t0;
        public List<float> times;
        public float gap;

        /// <summary>
        /// Keeps only times recorded at or after t0.
        /// </summary>
        internal bool Since(float x) => x >= t0;

        /// <summary>
        /// Needs i of at least 1; formats the difference from the previous time with two decimals.
        /// </summary>
        internal string GapText(int i) => (times[i] - times[i - 1]).ToString("0.00");

        /// <summary>
        /// A gap passes at 60% of the expected one or more: with gap 2 it needs at least 1.2.
        /// </summary>
        internal bool GapOk(int i) => times[i] - times[i - 1] >= gap * 0.6f;
    }

    // ---------- inventory rig ----------
    private sealed class InventoryRig
    {
        public Inventory inv;

        /// <summary>
        /// CountA and CountB count the requirement's item by shared name and give 0 when it has no
        /// resource item.
        /// </summary>
        internal int CountA(Piece.Requirement r) =>
            r.m_resItem != null ? inv.CountItems(r.m_resItem.m_itemData.m_shared.m_name, -1, true) : 0;

        internal int CountB(Piece.Requirement r) =>
            r.m_resItem != null ? inv.CountItems(r.m_resItem.m_itemData.m_shared.m_name, -1, true) : 0;
    }

    // ---------- mine rig ----------
    private sealed class MineRig
    {
        public int bad;
        public Player p;
        public Vector3 fwd;
        public MineRock5 spawned;

        internal void Check(bool ok, string s)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// Empties the inventory, equips the named tool if given, then deals 60 pickaxe damage at
        /// tier 0 to the first hit area that still has health and a collider.
        /// </summary>
        internal IEnumerator Pick(MineRock5 rock, string tool)
        {
            Clear(p);
            ItemDrop.ItemData item = Give(p, tool);
            if (item != null) p.EquipItem(item, false);
            yield return W(0.3f);
            // With no such area the hit falls back to the rock's position and no collider.
            MineRock5.HitArea area = rock.m_hitAreas.FirstOrDefault(h => h != null && h.m_health > 0f && h.m_collider != null);
            HitData hit = new HitData
            {
                m_point = area != null ? area.m_collider.bounds.center : rock.transform.position,
                m_dir = fwd,
                m_toolTier = 0
            };
            hit.m_damage.m_pickaxe = 60f;
            hit.m_hitCollider = area != null ? area.m_collider : null;
            hit.SetAttacker(p);
            rock.Damage(hit);
            yield return W(0.6f);
        }

        internal IEnumerator SpawnVein(int kind)
        {
            RuneVein.Spawn(p, "PT_AzuriteVein", false, kind);
            // RuneVein.Last is read right after Spawn, before the wait.
            GameObject go = RuneVein.Last;
            yield return W(ArenaFlat);
            // spawned stays null if nothing was spawned or it has no MineRock5.
            spawned = go != null ? go.GetComponent<MineRock5>() : null;
        }
    }

    // ---------- hydraulics rig ----------
    private sealed class HydraulicsRig
    {
        public int bad;
        public BallistaPiece ballista;

        internal void Check(bool ok, string s)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// Keeps the most recently placed ballista reported by the event.
        /// </summary>
        internal void OnPlaced(BallistaPiece x, Player who) => ballista = x;

        /// <summary>
        /// True once the ballista, its turret and a valid net view on it all exist.
        /// </summary>
        internal bool Ready() =>
            ballista != null && ballista.Turret != null && ballista.Turret.m_nview != null && ballista.Turret.m_nview.IsValid();
    }

    private sealed class CandidateRig
    {
        public Vector3 cand;

        /// <summary>
        /// Living non-player characters within 15 units of cand (225 is 15 squared), measured in
        /// 3D.
        /// </summary>
        internal bool Near(Character c)
        {
            if (c != null && !c.IsPlayer() && !c.IsDead())
                return (c.transform.position - cand).sqrMagnitude < 225f;
            return false;
        }
    }

    // ---------- levitate rig ----------
    private sealed class LevitateRig
    {
        public int bad;
        public Player p;

        internal void Check(bool ok, string s)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// Retries TeleportTo up to 40 times 0.25 s apart, then waits up to 80 × 0.5 s while
        /// teleporting; it does not report whether either succeeded.
        /// </summary>
        internal IEnumerator TeleportAndWait(Vector3 at, Quaternion rot, bool distant)
        {
            for (int i = 0; i < 40 && !p.TeleportTo(at, rot, distant); i++)
                yield return W(0.25f);
            for (int i = 0; i < 80 && p.IsTeleporting(); i++)
                yield return W(0.5f);
        }

        /// <summary>
        /// NaN when no solid surface is found below; any comparison with NaN is false, so a check
        /// on it fails.
        /// </summary>
        internal float HeightOverSolid()
        {
            Vector3 pos = p.transform.position;
            if (!Levitate.SolidBelow(pos, out float floor, p.transform)) return float.NaN;
            return pos.y - floor;
        }

        /// <summary>
        /// NaN when the zone system has no ground height here.
        /// </summary>
        internal float HeightOverGround()
        {
            Vector3 pos = p.transform.position;
            if (!ZoneSystem.instance.GetGroundHeight(pos, out float ground)) return float.NaN;
            return pos.y - ground;
        }
    }

    private sealed class BoxRig
    {
        public Bounds box;

        internal bool TeleportInBox(Teleport t) => t != null && box.Contains(t.transform.position);

        internal bool SpawnerInBox(CreatureSpawner s) => s != null && box.Contains(s.transform.position);
    }

    private sealed class SpawnerSort
    {
        public Vector3 at;

        /// <summary>
        /// Horizontal squared distance for ordering: a spawner at (3, 10, 4) from an origin at at
        /// gives 25.
        /// </summary>
        internal float FlatDistSq(CreatureSpawner s)
        {
            Vector3 d = s.transform.position - at;
            d.y = 0f;
            return d.sqrMagnitude;
        }
    }

    private sealed class ResinRig
    {
        public GameObject resin;

        /// <summary>
        /// Both predicates compare against the same stored object by reference.
        /// </summary>
        internal bool IsResin(GameObject g) => g == resin;

        internal bool IsResinToo(GameObject g) => g == resin;
    }

    // ---------- belts rig ----------
    private sealed class BeltRig
    {
        public int bad;
        public ObjectDB db;

        internal void Check(string what, bool ok, string got)
        {
            if (!ok) bad++;
            Line("  belts " + what + ": " + got + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// True when the prefab's item subtitle is the empty string.
        /// </summary>
        internal bool NoSubtitle(Belts.Kind k) =>
            db.GetItemPrefab(k.Id).GetComponent<ItemDrop>().m_itemData.m_shared.m_subtitle == "";
    }

    // ---------- storm lord rig ----------
    private sealed partial class StormLordRig
    {
        public int bad;
        public Player p;
        /// <summary>
        /// Holds the glancing setting before a step changed it; null means nothing to restore.
        /// </summary>
        public bool? glanceWas;
        /// <summary>
        /// Items taken off during a step; Guard puts back each that is no longer equipped.
        /// </summary>
        public List<ItemDrop.ItemData> wornOut;
        /// <summary>
        /// Per-cue Shown counts saved by MarkCues.
        /// </summary>
        public int[] mark;
        public List<Character> mobs;
        public Quaternion face;
        public GameCamera cam0;
        public bool hud0;
        public float dist0;
        public Vector3 home;
        public Vector3 fwd;
        public Vector3 right;
        public ItemDrop.ItemData staff;
        public float clear0;

        internal void Check(bool ok, string s)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        // Runs one step and always restores the shared state, even if the step crashes.
        internal IEnumerator Guard(string name, IEnumerator body)
        {
            // The loop drives body by hand because C# does not allow yield return inside a try
            // with a catch; only MoveNext sits in the try and the yield stays outside it.
            while (true)
            {
                object step;
                try
                {
                    if (!body.MoveNext()) break;
                    step = body.Current;
                }
                catch (Exception e)
                {
                    // A thrown step counts as one failure, prints its stack line by line, logs it
                    // and ends the step.
                    bad++;
                    Line("  ! " + name + " crashed: " + e.GetType().Name + ": " + e.Message);
                    foreach (string s in (e.StackTrace ?? "").Split('\n'))
                        if (s.Trim().Length > 0) Line("      " + s.Trim());
                    Debug.LogException(e);
                    break;
                }
                yield return step;
            }
            // Disposing runs any finally blocks left in body before the rig's settings are
            // restored.
            try { (body as IDisposable)?.Dispose(); }
            catch (Exception e) { Line("  ! " + name + " cleanup: " + e.Message); }
            // This restore runs after a normal end as well as after a crash.
            try
            {
                RcRelease();
                ClearMobs();
                p.SetGodMode(true);
                StormLord.Probe = false;
                if (glanceWas.HasValue)
                {
                    Plugin.GlancingEnabled.Value = glanceWas.Value;
                    glanceWas = null;
                }
                foreach (ItemDrop.ItemData item in wornOut)
                    if (item != null && !item.m_equipped) p.EquipItem(item, false);
                wornOut.Clear();
                StormLord.TestChance = -1f;
                StormLord.TestClearance = -1f;
            }
            catch (Exception e) { Line("  ! " + name + " cleanup: " + e.Message); }
        }

        /// <summary>
        /// Saves the current Shown count of every cue and empties the Seen sets, so CheckCues
        /// measures only what follows.
        /// </summary>
        internal void MarkCues()
        {
            for (int i = 0; i < mark.Length; i++) mark[i] = StormLordFx.Shown[i];
            foreach (HashSet<string> seen in StormLordFx.Seen) seen.Clear();
        }

        internal void CheckCues(string notable, params StormLordFx.Cue[] cues)
        {
            foreach (StormLordFx.Cue cue in cues)
            {
                HashSet<string> seen = StormLordFx.Seen[(int)cue];
                // Passes when the cue was shown since MarkCues and more than one piece was seen:
                // mark 3, shown 4 and a seen set of two entries passes.
                Check(StormLordFx.Shown[(int)cue] > mark[(int)cue] && seen.Count > 1,
                    $"{notable} look/sound {cue}: shown {StormLordFx.Shown[(int)cue] - mark[(int)cue]}, pieces [{string.Join(AgComma, seen)}] (expected 1+, a drawn piece and a sound)");
            }
        }

        /// <summary>
        /// Stationary Greyling with 50000 health, optionally wet; it is tracked in mobs so
        /// ClearMobs and Guard remove it.
        /// </summary>
        internal Character Target(Vector3 at, bool wet)
        {
            Character mob = Mob(p, "Greyling", GroundAt(at));
            if (mob == null) return null;
            MonsterAI ai = mob.GetComponent<MonsterAI>();
            if (ai != null) ai.enabled = false;
            mob.m_speed = mob.m_runSpeed = mob.m_walkSpeed = 0f;
            mob.SetMaxHealth(50000f);
            mob.SetHealth(50000f);
            if (wet) mob.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true, 0, 0f, -1);
            mobs.Add(mob);
            return mob;
        }

        internal void ClearMobs()
        {
            foreach (Character mob in mobs)
                if (mob != null) ZNetScene.instance.Destroy(mob.gameObject);
            mobs.Clear();
        }

        internal IEnumerator Frame(Vector3 at, float dist = 3.6f, float pitch = -0.22f)
        {
            Vector3 dir = at - p.transform.position;
            dir.y = 0f;
            // A target within 0.1 units gives no usable direction, so the player's forward is
            // used.
            if (dir.sqrMagnitude < 0.01f) dir = p.transform.forward;
            dir.Normalize();
            face = Quaternion.LookRotation(dir);
            // The view turns 55° to one side of the facing and tilts by pitch before normalising.
            Vector3 look = Quaternion.Euler(0f, -55f, 0f) * dir;
            look.y = pitch;
            p.SetLookDir(look.normalized, 0f);
            p.transform.rotation = face;
            if (p.m_body != null) p.m_body.rotation = face;
            if (cam0 != null) cam0.m_distance = dist;
            if (Hud.instance != null)
            {
                // Saves the HUD state for Snap to restore, so Snap expects a Frame before it.
                hud0 = Hud.instance.m_userHidden;
                Hud.instance.m_userHidden = true;
            }
            yield return W(0.5f);
            // Facing is set again after the wait, in case the player turned meanwhile.
            p.transform.rotation = face;
            if (p.m_body != null) p.m_body.rotation = face;
        }

        /// <summary>
        /// Re-applies the saved facing, takes the screenshot, then restores the HUD and the camera
        /// distance dist0.
        /// </summary>
        internal IEnumerator Snap(string name, float delay = 0.06f)
        {
            p.transform.rotation = face;
            if (p.m_body != null) p.m_body.rotation = face;
            yield return Shot("stormlord-" + name, delay);
            if (Hud.instance != null) Hud.instance.m_userHidden = hud0;
            if (cam0 != null) cam0.m_distance = dist0;
        }
    }
}
