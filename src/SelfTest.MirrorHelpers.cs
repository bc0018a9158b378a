/*
 * Helpers that hold the shared state for the mirror self-test coroutines, polled by wait loops and
 * checks. ThrowScope does a full throw: it finds or gives the item, gets it into hand, puts moved
 * creatures back, aims, swings, waits for the release and the flight, and can take a screenshot.
 * Most other classes are small state holders whose predicates compare live game state against
 * fields set before polling, such as the reward and shard counts stored in paid0 and shards0.
 * Check methods add up failures in bad and log every result through Line. Brightness and Frame
 * reduce a screenshot to luminance figures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using PassiveTree.Encounters.Mirror;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;


namespace PassiveTree;

public static partial class SelfTest
{
    private sealed partial class ThrowScope
    {
        public Mod throwRow;
        public Player p;
        public Vector3 fwd;
        public Dictionary<Character, Vector3> placed = new Dictionary<Character, Vector3>();

        /// <summary>Takes the shot with no extra wait, so the when timing of ThrowAt holds.</summary>
        IEnumerator Snap(string name) => Shot("throw-" + name, 0f);

        /// <summary>A stack of n of the prefab in the player's bag; null when it cannot be given.</summary>
        ItemDrop.ItemData GiveItem(string prefab, int n)
        {
            ItemDrop.ItemData it = Give(p, prefab);
            if (it != null) it.m_stack = Mathf.Min(n, it.m_shared.m_maxStackSize);
            return it;
        }

        /// <summary>
        /// Each phase has a time limit, so nothing can hang: 3 s to take the item, 2 s to start the
        /// swing, 2 s for Throwing to clear, 4 s for Flying to reach zero. With when &gt;= 0 the
        /// snap comes that many seconds after release and before landing, so the default 0.12 gives
        /// a shot 0.12 s after Throwing clears. A negative when gives a shot after the flight wait
        /// instead.
        /// </summary>
        internal IEnumerator ThrowAt(string prefab, Vector3 at, string snap = null, float when = 0.12f, bool turnAway = false)
        {
            // An inventory item with the wanted prefab is reused if one exists; GiveItem with a
            // count of 3 runs only when none is found.
            ItemDrop.ItemData it = p.GetInventory().GetAllItems().FirstOrDefault(x => MeadJarl.PrefabOf(x) == prefab)
                ?? GiveItem(prefab, 3);
            // Taking is skipped when the held item already has the wanted prefab, so repeated
            // throws of one kind reuse the item in hand.
            if (MeadJarl.Held == null || MeadJarl.PrefabOf(MeadJarl.Held) != prefab)
            {
                bool took = false;
                // Take is retried once per frame, with t growing by Time.deltaTime, until it
                // succeeds or 3 s pass; a success leaves the loop without yielding.
                for (float t = 0; t < 3f && !took; t += Time.deltaTime)
                {
                    took = MeadJarl.Take(p, it);
                    if (!took)
                    {
                        yield return null;
                    }
                }
                // A failed take does not stop the run: the throw is still tried, and the log line
                // records the hand, attack and throwing state for diagnosis.
                if (!took)
                {
                    Line($"  ! could not take {prefab} in hand (held {MeadJarl.PrefabOf(MeadJarl.Held)}, in attack {p.InAttack()}, throwing {MeadJarl.Throwing})");
                }
            }
            yield return W(0.35f);
            // The entries are copied with ToList because placed is changed inside the loop, and
            // removing from a collection while enumerating it directly would throw.
            foreach (KeyValuePair<Character, Vector3> c in placed.ToList())
            {
                Character ch = c.Key;
                if (ch == null || ch.m_nview == null || !ch.m_nview.IsValid() || ch.IsDead())
                {
                    placed.Remove(ch);
                    continue;
                }
                float d = (ch.transform.position - c.Value).magnitude;
                // Drift up to 0.5 m is allowed; for example, a creature 1.2 m from its stored spot
                // is logged as "moved 1.2 m" and put back, while one 0.3 m off stays where it is.
                if (d > 0.5f)
                {
                    Line($"  (put back before the throw: {ch.m_name} had moved {d:0.#} m)");
                    PutAt(ch, c.Value);
                    // SyncTransforms sends the moved transforms to the physics scene at once, so
                    // the throw in this frame hits creatures at their restored spots.
                    UnityEngine.Physics.SyncTransforms();
                }
            }
            // The target stays in AimAt for the whole swing and flight and is cleared at the end
            // of the method.
            MeadJarl.AimAt = at;
            p.AddStamina(999f);
            // facing away from the target, so the swing has to turn - rather than the throw
            // inheriting whatever direction the player happened to be looking
            if (turnAway)
            {
                // A flat vector from the target to the player; looking along it turns the player's
                // back to the target. The 0.01 squared-length guard (0.1 m) avoids LookRotation on
                // a near-zero vector when the target is right under the player.
                Vector3 out0 = p.transform.position - at;
                out0.y = 0f;
                if (out0.sqrMagnitude > 0.01f)
                {
                    p.transform.rotation = Quaternion.LookRotation(out0.normalized);
                    UnityEngine.Physics.SyncTransforms();
                }
            }
            bool swung = false;
            // Same pattern as the take loop: Swing is retried each frame for up to 2 s.
            for (float t = 0; t < 2f && !swung; t += Time.deltaTime)
            {
                swung = MeadJarl.Swing(p);
                if (!swung)
                {
                    yield return null;
                }
            }
            if (!swung)
            {
                Line($"  ! the swing did not start (held {MeadJarl.Held != null}, in attack {p.InAttack()})");
            }
            // Waits until the release phase is over, which the Throwing flag marks, for at most 2
            // s.
            for (float t = 0; t < 2f && MeadJarl.Throwing; t += Time.deltaTime)
            {
                yield return null;
            }
            if (snap != null && when >= 0f)
            {
                yield return new WaitForSeconds(when);
                yield return Snap(snap);
            }
            // Waits up to 4 s for all items in flight to land; Flying counts them.
            for (float t = 0; t < 4f && MeadJarl.Flying > 0; t += Time.deltaTime)
            {
                yield return null;
            }
            if (snap != null && when < 0f)
            {
                yield return Snap(snap);
            }
            MeadJarl.AimAt = null;
        }

        /// <summary>
        /// Gives one item and consumes it from the inventory. If GiveItem returns null, nothing is
        /// drunk, but the ArenaBumpsMax wait still runs so callers keep the same timing.
        /// </summary>
        internal IEnumerator Drink(string prefab)
        {
            ItemDrop.ItemData item = GiveItem(prefab, 1);
            if (item != null)
            {
                p.ConsumeItem(p.GetInventory(), item, false);
            }
            yield return W(ArenaBumpsMax);
        }

        /// <summary>
        /// Cross(up, fwd) is the horizontal right of fwd, so a positive side offsets to the right.
        /// For example, with the player at the origin and fwd along +z, Ahead(5, 2) gives x 2, z 5,
        /// with y taken from CreatureGround.
        /// </summary>
        internal Vector3 Ahead(float d, float side = 0f)
        {
            Vector3 point = p.transform.position + fwd * d + Vector3.Cross(Vector3.up, fwd) * side;
            point.y = CreatureGround(point);
            return point;
        }
    }

    /// <summary>
    /// hp holds starting health values, indexed in step with mobs. WasHurt finds the slot through
    /// IndexOf, so m must be in mobs; DamageTaken takes the index directly and rounds to whole
    /// points, so 100 falling to 62.4 gives "38".
    /// </summary>
    private sealed class HurtCheck
    {
        public float[] hp;
        public List<Character> mobs;

        internal bool WasHurt(Character m)
        {
            return m.GetHealth() < hp[mobs.IndexOf(m)];
        }

        internal string DamageTaken(Character m, int i)
        {
            return (hp[i] - m.GetHealth()).ToString("0");
        }
    }

    /// <summary>
    /// Counts failed checks in bad; each check is logged whether or not it passes.
    /// </summary>
    private sealed class SkeletonCheck
    {
        public int bad;
        public Player p;
        public Func<Character, bool> isNearSkeleton;

        internal void Check(bool ok, string s)
        {
            if (!ok)
            {
                bad++;
            }
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// Food effects are recomputed first, then eitr and stamina get oversized amounts so the
        /// next cast or attack is not held back by either pool.
        /// </summary>
        internal void Refill()
        {
            Effects.RecomputeFood(p);
            p.AddEitr(99999f);
            p.AddStamina(999f);
        }

        /// <summary>
        /// The predicate delegate is made once and cached in isNearSkeleton; if a caller has
        /// already set that field, its delegate is used instead.
        /// </summary>
        internal int CountSkeletons()
        {
            return Character.GetAllCharacters().Count(isNearSkeleton ?? (isNearSkeleton = IsNearSkeleton));
        }

        internal bool IsNearSkeleton(Character c)
        {
            if (c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == "Skeleton_Friendly")
            {
                // 1600 is 40 m squared, so living friendly skeletons count only within 40 m of the
                // player.
                return (c.transform.position - p.transform.position).sqrMagnitude < 1600f;
            }
            return false;
        }
    }

    private sealed class CompanionRound
    {
        public Player p;
        public List<Character> made;
        public MirrorEncounter rec;
        public RarityMods.Mod deadly;

        /// <summary>
        /// The creature is set up to stay in place: its AI is disabled and pending invokes on its
        /// timed-destruction component are cancelled. The player's id is written under pt_tamer. It
        /// then becomes a companion, or is only tamed, and is recorded in made so HealMade can
        /// reach it later.
        /// </summary>
        internal Character Spawn(string id, Vector3 where, bool companion)
        {
            Character c = RcSpawn(id, where, p.transform.position - where);
            if (c == null)
            {
                return null;
            }
            BaseAI ai = c.GetBaseAI();
            if (ai != null)
            {
                ai.enabled = false;
            }
            c.GetComponent<CharacterTimedDestruction>()?.CancelInvoke();
            c.m_nview.GetZDO().Set("pt_tamer", p.GetPlayerID());
            if (companion)
            {
                Companions.MakeCompanion(c, "Glass test");
            }
            else if (!c.IsTamed())
            {
                c.SetTamed(true);
            }
            made.Add(c);
            return c;
        }

        internal int SentCount()
        {
            int count = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c != null && !c.IsDead() && MirrorRules.SentBy(c, rec))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// The sent count is taken once, then living sent creatures are slain in list order until
        /// the count reaches keep. For example, 5 sent with keep 2 slays the first three found. A
        /// copy of the list is walked so that slaying cannot disturb the loop.
        /// </summary>
        internal void TrimSent(int keep)
        {
            int count = SentCount();
            foreach (Character c in new List<Character>(Character.GetAllCharacters()))
            {
                if (count > keep && c != null && !c.IsDead() && MirrorRules.SentBy(c, rec))
                {
                    MirrorShowcase.Slay(c, p);
                    count--;
                }
            }
        }

        /// <summary>
        /// A bit-mask test: true when none of the deadly flags are stored on the creature. A null
        /// creature gives false.
        /// </summary>
        internal bool LacksDeadly(Character c)
        {
            return c != null && (RarityMods.Stored(c) & deadly) == 0;
        }

        internal void HealMade()
        {
            foreach (Character c in made)
            {
                if (c != null && !c.IsDead())
                {
                    c.SetHealth(c.GetMaxHealth());
                }
            }
        }

        /// <summary>
        /// Horizontal distance only. The creature must be alive and shown, and its far flag must
        /// equal far; the default reach is 6 m.
        /// </summary>
        internal bool IsNear(Character c, bool far, float within = 6f)
        {
            return c != null && !c.IsDead() && c.gameObject.activeSelf && MirrorRules.Far(c) == far
                && Utils.DistanceXZ(c.transform.position, p.transform.position) <= within;
        }

        /// <summary>
        /// Gives a one-line state summary for failure logs; "gone" stands for a null reference.
        /// </summary>
        internal string Describe(Character c)
        {
            if (c == null)
            {
                return "gone";
            }
            return $"{Utils.GetPrefabName(c.gameObject)}: {(c.IsDead() ? "dead" : "alive")}, shown {c.gameObject.activeSelf}, far {MirrorRules.Far(c)}, {Utils.DistanceXZ(c.transform.position, p.transform.position):0.0} m from the player, of the far side {MirrorRules.OfMirror(c)}";
        }

        /// <summary>
        /// Needs both stage 1 or later and at least one sent creature alive, so a stage change with
        /// nothing spawned yet does not count as started.
        /// </summary>
        internal bool HasStarted()
        {
            return rec.Stage >= 1 && SentCount() > 0;
        }

        internal bool IsSent(Character c)
        {
            return c != null && !c.IsDead() && MirrorRules.SentBy(c, rec);
        }

        /// <summary>
        /// rec is a Unity component, so this also becomes true once its object is destroyed.
        /// </summary>
        internal bool IsGone()
        {
            return rec == null;
        }
    }

    private sealed class CharredRagdollNear
    {
        public Vector3 at;

        internal bool IsCharredNear(Ragdoll r)
        {
            // The check is by name substring and horizontal distance under 30 m.
            return r != null && r.name.Contains("Charred") && Utils.DistanceXZ(r.transform.position, at) < 30f;
        }
    }

    private sealed class BossRound
    {
        public Func<Character> Reflection;
        public Player p;
        public ZNetScene scene;
        public Vector3 fwd;

        /// <summary>
        /// True once the teleport is over; ArrivedAgain is the same test for the second trip.
        /// </summary>
        internal bool Arrived()
        {
            return !p.IsTeleporting();
        }

        internal bool ArrivedAgain()
        {
            return !p.IsTeleporting();
        }
    }

    /// <summary>
    /// shards0 and paid0 hold the counter values taken before an action; ShardsFanned and Paid
    /// become true only once the live counters go past them. The Find methods store whatever they
    /// find in boss, so later predicates such as IsAlly use the latest reflection.
    /// </summary>
    private sealed class BossFight
    {
        public Character boss;
        public int lv;
        public Vector3 centre;
        public MirrorBossMind mind;
        public int shards0;
        public int paid0;
        public MirrorFloat fl;
        public Vector3 centreB;
        public MirrorFloat flB;
        public Vector3 here;
        public BossRound round;

        internal bool FindBoss()
        {
            return (boss = round.Reflection()) != null;
        }

        internal bool IsAtLevel(Character c)
        {
            return CreatureLevels.Of(c) == lv && CreatureLevels.Assigned(c);
        }

        internal bool IsAlly(Character c)
        {
            // An ally here means the creature and the boss are not enemies in either direction,
            // while the creature is an enemy of the player.
            return !BaseAI.IsEnemy(c, boss) && !BaseAI.IsEnemy(boss, c) && BaseAI.IsEnemy(c, round.p);
        }

        internal bool IsInRoom(Character c)
        {
            // The 2 m margin inside the room radius keeps creatures standing at the edge from
            // counting.
            return Utils.DistanceXZ(c.transform.position, centre) <= MirrorRoom.Radius - 2f;
        }

        internal bool DonePlanting()
        {
            return mind == null || !mind.Planting;
        }

        internal bool ShardsFanned()
        {
            return MirrorBoss.FanShards > shards0;
        }

        internal bool IsFarHere(MirrorRules.FarOnly f)
        {
            // The home position comes from the object's ZDO. The object must be shown, and its
            // home must be within 4 m horizontally of the fight centre.
            return MirrorRules.HomeOf(f.GetComponent<ZNetView>().GetZDO(), out Vector3 home, out float _)
                && Utils.DistanceXZ(home, centre) < 4f && f.Shown;
        }

        internal bool Paid()
        {
            return MirrorFight.Rewards > paid0;
        }

        internal bool FloatWhole()
        {
            return fl != null && fl.Whole;
        }

        internal bool FindBossAgain()
        {
            return (boss = round.Reflection()) != null;
        }

        internal bool IsHazeHere(MirrorHaze.Haze h)
        {
            return h != null && Utils.DistanceXZ(h.Centre, centreB) < MirrorRoom.Largest;
        }

        internal bool FloatBWhole()
        {
            // Unlike FloatWhole, this has no null guard, so flB must be set before polling.
            return flB.Whole;
        }

        internal bool IsSpikeHere(MirrorBoss.Spike sp)
        {
            return sp != null && Utils.DistanceXZ(sp.transform.position, here) < 7f;
        }

        /// <summary>
        /// The shard appears 2 m above here and 2 m ahead along fwd, or 3 m when unstamped, so the
        /// two kinds do not overlap. A stamped shard gets the second room's centre and base radius
        /// written to its ZDO. A projectile is set up with a tiny upward velocity; without one, the
        /// shard is returned as it is.
        /// </summary>
        internal GameObject DropShard(bool stamped)
        {
            GameObject prefab = round.scene.GetPrefab("PoV_MirrorBoss_Shard");
            if (prefab == null)
            {
                return null;
            }
            GameObject shard = UnityEngine.Object.Instantiate(prefab, here + Vector3.up * 2f + round.fwd * (stamped ? 2f : 3f), Quaternion.identity);
            ZNetView nv = shard.GetComponent<ZNetView>();
            if (stamped && nv != null && nv.IsValid())
            {
                nv.GetZDO().Set("pt.mirror.home", centreB);
                nv.GetZDO().Set("pt.mirror.reach", MirrorRoom.BaseRadius);
            }
            IProjectile projectile = shard.GetComponent<IProjectile>();
            if (projectile == null)
            {
                return shard;
            }
            projectile.Setup(round.p, Vector3.up * 0.01f, 0f, new HitData(), null, null);
            return shard;
        }

        internal bool FindBossOnceMore()
        {
            return (boss = round.Reflection()) != null;
        }
    }

    /// <summary>
    /// All the numbered callbacks do the same thing: each stores the latest status text in sB, so
    /// sB always holds the most recent message from whichever step fired.
    /// </summary>
    private sealed class PairRound
    {
        public string sB;
        public MirrorEncounter rec;
        public Player p;
        public Action<string> onStatus;

        internal void OnFirst(string s)
        {
            sB = s;
        }

        internal void OnSecond(string s)
        {
            sB = s;
        }

        internal void OnThird(string s)
        {
            sB = s;
        }

        internal bool BothInside()
        {
            // Exactly two occupants are needed; a third would also make this false.
            return rec.InsideCount == 2;
        }

        internal void OnFourth(string s)
        {
            sB = s;
        }

        internal void OnFifth(string s)
        {
            sB = s;
        }

        internal bool IsOther(Player x)
        {
            return x != null && x != p;
        }

        internal void OnSixth(string s)
        {
            sB = s;
        }

        internal void OnSeventh(string s)
        {
            sB = s;
        }

        internal void OnEighth(string s)
        {
            sB = s;
        }

        internal void OnNinth(string s)
        {
            sB = s;
        }

        internal void OnTenth(string s)
        {
            sB = s;
        }

        internal bool IsCleared()
        {
            return rec.Cleared;
        }

        internal void OnEleventh(string s)
        {
            sB = s;
        }

        internal void OnTwelfth(string s)
        {
            sB = s;
        }
    }

    private sealed class BossWait
    {
        public Character boss;
        public MirrorFloat fl;

        internal bool FindBoss()
        {
            // Scans all characters and keeps the first living one that MirrorBoss.Is accepts,
            // storing it in boss.
            return (boss = Character.GetAllCharacters().FirstOrDefault(c => c != null && !c.IsDead() && MirrorBoss.Is(c))) != null;
        }

        internal bool FloatWhole()
        {
            return fl != null && fl.Whole;
        }
    }

    private sealed class UniqueCount
    {
        public string id;
        public int seed;
        public Predicate<LootCatalog.EntryDef> isEntry;
        public Func<ItemDrop.ItemData, bool> isItem;
        public Func<LootDrops.Reward, bool> isReward;
        public Func<LootDrops.Reward, bool> isRewardAgain;

        internal bool HasEntry(LootCatalog.TableDef t)
        {
            return t.Entries.Exists(isEntry ?? (isEntry = IsEntry));
        }

        internal bool IsEntry(LootCatalog.EntryDef e)
        {
            return e.Id == id;
        }

        internal bool IsEntryAgain(LootCatalog.EntryDef e)
        {
            return e.Id == id;
        }

        /// <summary>
        /// Runs n simulated boss kills and counts drops whose prefab name equals id. The kill seed
        /// is i + seed * 100000, so seed 2 with n 3 uses 200000 to 200002; runs with different
        /// seeds do not overlap while n stays at or below 100000. The list is cleared each time so
        /// every kill is counted on its own.
        /// </summary>
        internal int CountDrops(string creature, int level, bool inside, int n)
        {
            int count = 0;
            List<ItemDrop.ItemData> drops = new List<ItemDrop.ItemData>();
            for (int i = 0; i < n; i++)
            {
                drops.Clear();
                MirrorShard.BossUniques(BossKill(creature, level, i + seed * 100000), drops, inside);
                count += drops.Count(isItem ?? (isItem = IsItem));
            }
            return count;
        }

        internal bool IsItem(ItemDrop.ItemData x)
        {
            return x.m_dropPrefab != null && x.m_dropPrefab.name == id;
        }

        internal bool IsReward(LootDrops.Reward r)
        {
            return r.Prefab != null && r.Prefab.name == id;
        }

        internal bool IsRewardAgain(LootDrops.Reward r)
        {
            return r.Prefab != null && r.Prefab.name == id;
        }
    }

    private sealed class TableCheck
    {
        public int bad;
        public string[] ids;
        public Func<ItemDrop.ItemData, bool> isListed;
        public Predicate<LootCatalog.EntryDef> isFirst;

        internal void Check(bool ok, string s)
        {
            if (!ok)
            {
                bad++;
            }
            Line("  " + s + (ok ? "" : " ! FAIL"));
        }

        internal bool IsListed(ItemDrop.ItemData x)
        {
            // A drop with no prefab is tested as the empty string, which matches only if ids
            // contains one.
            return ids.Contains(x.m_dropPrefab != null ? x.m_dropPrefab.name : "");
        }

        internal bool HasFirst(LootCatalog.TableDef t)
        {
            return t.Entries.Exists(isFirst ?? (isFirst = IsFirst));
        }

        internal bool IsFirst(LootCatalog.EntryDef e)
        {
            // ids must hold at least one entry; only the first is looked for in tables.
            return e.Id == ids[0];
        }
    }

    private sealed class Brightness
    {
        public float screen;

        /// <summary>
        /// Waiting for the end of the frame lets the capture hold the fully rendered frame. Every
        /// 37th pixel is weighted with 0.299, 0.587 and 0.114 for red, green and blue, scaled to
        /// 0..1, so white gives 1.0 and grey 128 gives about 0.50. screen stays -1 when no shot or
        /// no samples are available. The texture is destroyed afterwards to free its memory.
        /// </summary>
        internal IEnumerator Measure()
        {
            yield return new WaitForEndOfFrame();
            Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
            screen = -1f;
            if (shot == null)
            {
                yield break;
            }
            Color32[] pixels = shot.GetPixels32();
            double sum = 0d;
            int samples = 0;
            for (int i = 0; i < pixels.Length; i += 37)
            {
                Color32 px = pixels[i];
                sum += (0.299 * px.r + 0.587 * px.g + 0.114 * px.b) / 255d;
                samples++;
            }
            UnityEngine.Object.Destroy(shot);
            screen = samples > 0 ? (float)(sum / samples) : -1f;
        }
    }

    private sealed class TotemLevel
    {
        public MirrorEncounter bossMirror;

        internal bool IsBossLevel(ItemDrop.ItemData t)
        {
            return MirrorTotem.LevelOf(t) == bossMirror.Level;
        }
    }

    private sealed class VanillaWait
    {
        public Vector3 posW;

        internal bool AnyNear()
        {
            // Counts only within 5 m of posW.
            return VanillaNear(posW, 5f) > 0;
        }
    }

    private sealed class BossFind
    {
        public Character boss;

        internal bool FindBoss()
        {
            return (boss = Character.GetAllCharacters().FirstOrDefault(c => c != null && !c.IsDead() && MirrorBoss.Is(c))) != null;
        }
    }

    private sealed class PaidWait
    {
        public int paid0;

        internal bool Paid()
        {
            return MirrorFight.Rewards > paid0;
        }
    }

    private sealed class SameName
    {
        public ItemDrop.ItemData old;

        internal bool IsSame(ItemDrop.ItemData i)
        {
            // Compares the shared item name, so any copy of the same item type matches, not only
            // the same instance.
            return i.m_shared.m_name == old.m_shared.m_name;
        }
    }

    private sealed class SocketRound
    {
        public int bad;
        public Player p;
        public Jewels.Kind fk;
        public ItemDrop.ItemData facet;
        public ItemDrop.ItemData perfect;
        public List<Node> sockets;
        public Progress pr;

        internal void Check(bool ok, string s)
        {
            if (!ok)
            {
                bad++;
            }
            Line("  " + s + (ok ? "" : " ! FAIL"));
        }

        /// <summary>
        /// A socket counts as empty when it has socket size and the player has no gem in it.
        /// </summary>
        internal bool IsEmptySocket(Node n)
        {
            return n.Size == NodeSize.Socket && Jewels.GemIn(p, n.Id) == null;
        }

        /// <summary>
        /// The limit is read from the facet gem when k equals fk, otherwise from the perfect gem. A
        /// limit of 0 or less means no cap; otherwise the kind's count over the given ids must stay
        /// below it, so limit 1 fits at count 0 and not at count 1.
        /// </summary>
        internal bool Fits(Jewels.Kind k, int socket)
        {
            int limit = Jewels.LimitFor(Jewels.Gem.Of(k == fk ? facet : perfect));
            return limit <= 0 || Jewels.CountIn(k, new string[] { sockets[socket].Id, "" }) < limit;
        }

        /// <summary>
        /// The node is added to the allocated set before the gem is placed.
        /// </summary>
        internal void Place(int socket, ItemDrop.ItemData it)
        {
            pr.Allocated.Add(sockets[socket].Id);
            Jewels.Place(p, sockets[socket].Id, Jewels.Gem.Of(it), false);
        }

        /// <summary>
        /// Counts socketed gems whose kind id MirrorVow accepts, across everything Socketed returns
        /// for the progress.
        /// </summary>
        internal int MirrorVows()
        {
            return Jewels.Socketed(pr).Count(s => Jewels.IsMirrorVow(s.Item2.Kind.Id));
        }

        internal Jewels.Gem GemAt(Node s)
        {
            return Jewels.GemIn(p, s.Id);
        }
    }

    private sealed class TotemCapture
    {
        public Vector3 captureAt;
        public Vector3 at;
        public Func<ItemDrop, bool> isTotemNear;

        internal bool IsStandNear(MirrorTotemStand existing)
        {
            // Any stand within the totem radius plus GbClear of the capture point counts as in the
            // way.
            return existing != null && Utils.DistanceXZ(existing.transform.position, captureAt) < MirrorTotem.Radius + GbClear;
        }

        internal Character SpawnBoss(float x)
        {
            // Spawns an Eikthyr x metres along world +x from the capture point.
            return UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Eikthyr"), captureAt + Vector3.right * x, Quaternion.identity).GetComponent<Character>();
        }

        internal bool IsTotemNear(ItemDrop d)
        {
            return d != null && MirrorTotem.Any(d.m_itemData) && Utils.DistanceXZ(d.transform.position, captureAt) < GbClear;
        }
    }

    private sealed class GlassWait
    {
        public MirrorEncounter record;
        public MirrorGlass glass;
        public TotemCapture capture;

        internal bool Ready()
        {
            // The nearest glass is looked up again on every poll, and it must belong to this very
            // record, so a glass from another encounter near the point does not count.
            glass = MirrorGlass.Nearest(capture.at);
            return record != null && record.VariantReady && glass != null && MirrorEncounter.Of(glass) == record;
        }
    }

    private sealed class ShotFrame
    {
        public float mean;
        public float white;
        public float top;

        /// <summary>
        /// Saves the frame as a PNG in the config folder, ignoring write errors, and then samples
        /// every 29th pixel. mean is the average luminance, white is the share of samples above
        /// 0.93, and top is the brightest sample; for example, 30 of 1000 samples above 0.93 give
        /// white 0.03, logged as 3.0%. All three stay -1 when no shot is available.
        /// </summary>
        internal IEnumerator Capture(string name)
        {
            yield return new WaitForEndOfFrame();
            Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
            mean = white = top = -1f;
            if (shot == null)
            {
                yield break;
            }
            try
            {
                File.WriteAllBytes(Path.Combine(Paths.ConfigPath, "pov-mirrorpale-" + name + ".png"), ImageConversion.EncodeToPNG(shot));
            }
            catch
            {
            }
            Color32[] pixels = shot.GetPixels32();
            double sum = 0d;
            int samples = 0;
            int nearWhite = 0;
            float brightest = 0f;
            for (int i = 0; i < pixels.Length; i += 29)
            {
                Color32 px = pixels[i];
                float lum = (0.299f * px.r + 0.587f * px.g + 0.114f * px.b) / 255f;
                sum += lum;
                samples++;
                if (lum > 0.93f)
                {
                    nearWhite++;
                }
                if (lum > brightest)
                {
                    brightest = lum;
                }
            }
            UnityEngine.Object.Destroy(shot);
            mean = samples > 0 ? (float)(sum / samples) : -1f;
            white = samples > 0 ? (float)nearWhite / samples : -1f;
            top = brightest;
            Line($"  frame {name}: mean {mean:0.000}, near white {white * 100f:0.0}%, brightest {top:0.00}");
        }
    }

    private sealed class MapKey
    {
        public string key;

        internal bool HasIcon((string, string) b)
        {
            // Matches a pair whose first part is key and whose second part has a registered icon
            // under the "map:" prefix.
            return b.Item1 == key && IconRegistry.Maybe("map:" + b.Item2) != null;
        }

        internal bool IsOther(string s)
        {
            // The text is trimmed before comparing, so surrounding spaces do not make an entry
            // count as different.
            return s.Trim() != key;
        }

        internal bool Is(string k)
        {
            return k == key;
        }
    }

    private sealed class TotemWait
    {
        public MirrorEncounter rec;
        public int before;
        public Vector3 at;

        internal bool Gained()
        {
            // Also true when the encounter is gone, so the wait ends either when the totem count
            // rises above before or when the record disappears.
            return rec == null || MirrorEncounter.TotemsLeft > before;
        }

        internal bool IsTotemHere(ItemDrop d)
        {
            // Uses full 3D distance, within 6 m of at.
            return d != null && d.m_itemData != null && MirrorTotem.Is(d.m_itemData) && Vector3.Distance(d.transform.position, at) < 6f;
        }
    }

    private sealed class BossMirrorNear
    {
        public Vector3 aat;

        internal bool IsBossMirror(MirrorEncounter m)
        {
            // Only boss-only mirrors count, within 15 m in 3D.
            return m != null && m.BossOnly && Vector3.Distance(m.transform.position, aat) < 15f;
        }
    }

    private sealed partial class NewRecords
    {
        /// <summary>
        /// before holds the record ids taken earlier; Fresh returns the valid records whose ids are
        /// not in it, meaning the ones created since.
        /// </summary>
        public HashSet<ZDOID> before;

        internal List<ZDO> Fresh()
        {
            return MirrorRecords().Where(z => z != null && z.IsValid() && !before.Contains(z.m_uid)).ToList();
        }
    }
}
