/*
 * Turns a stock Turret into a ballista run by the player who built it. When placed, it snapshots
 * the builder's crossbow and active bolt into the networked ZDO record. Every machine rebuilds its
 * view of the piece from that record whenever the record's data revision changes. The machine that
 * owns the record drains and mends durability against the shared ZDO clock. The builder's own
 * client claims the record when near, publishes state and bolt kind, and fires shots paid from its
 * inventory. Harmony patches point the stock Turret's ammo, cooldown, targeting, rotation, hover
 * and shooting calls at this component, so the game's turret loop still drives aiming.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // A turret piece set up as a ballista: it copies the builder's crossbow when
    // it is placed and shoots the builder's active bolts out of their inventory.
    // The snapshot of what it was built with travels with the object in the world.
    public sealed class BallistaPiece : MonoBehaviour, IPlaced
    {
        /// <summary>
        /// Every live piece adds itself in Awake and removes itself in OnDestroy, so other code can
        /// walk all ballistas, such as when ranking them against the limit.
        /// </summary>
        public static readonly List<BallistaPiece> All = new List<BallistaPiece>();

        /// <summary>
        /// Harmony field references into the Turret's private target and retarget timer. The
        /// patches below read the target and write the timer through these without reflection on
        /// each call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Turret, Character> targetRef =
            AccessTools.FieldRefAccess<Turret, Character>("m_target");
        private static readonly AccessTools.FieldRef<Turret, float> timerRef =
            AccessTools.FieldRefAccess<Turret, float>("m_updateTargetTimer");

        /// <summary>
        /// Sibling components, looked up once in Awake. Any of them may be missing, so most members
        /// check for null before use.
        /// </summary>
        private ZNetView nview;
        private Turret turret;
        private WearNTear wnt;
        private Piece piece;

        // ------------------------------------------------------------ snapshot

        private uint snapRevision = uint.MaxValue;
        /// <summary>
        /// The parsed record, null until a snapshot has been read; most members treat null as not
        /// set up. snapRevision starts at uint.MaxValue, and setting it back to that value later
        /// makes the next ReadSnapshot reparse the record.
        /// </summary>
        private Ballista.Snapshot snap;
        public Ballista.Snapshot Snapshot => snap;

        /// <summary>
        /// The creator id stored by the Piece component, or 0 without one. BuilderLocal compares it
        /// with the local player's id.
        /// </summary>
        public long Builder => piece != null ? piece.GetCreator() : 0L;
        /// <summary>
        /// The record's uid, handed to every launched bolt as its source, or ZDOID.None when the
        /// view has no record.
        /// </summary>
        public ZDOID Id => (nview != null && nview.GetZDO() != null) ? nview.GetZDO().m_uid : ZDOID.None;
        public long PlacedAt => snap?.PlacedAt ?? 0L;

        // the drain runs whoever holds the ZDO, which is not always the
        // builder's own machine - so the durability is read off the record,
        // never off the local WearNTear
        internal const string DrainKey = "pt_bal_drain";
        // the last loosing of a bolt, written by whichever machine fires, so the
        // mending can be held off while one is in flight
        internal const string ShotKey = "pt_bal_shot";
        // whether the magazine being fired was begun at full durability, which a
        // reload can be offered a quicker working for
        internal const string FullMagazineKey = "pt_bal_fm";
        /// <summary>
        /// Throttles: claimAt spaces ownership claims one second apart, and publishedAt spaces the
        /// builder's publishing a quarter second apart.
        /// </summary>
        private float claimAt, publishedAt;

        /// <summary>
        /// Reads health from the ZDO's shared health value, falling back to the local maximum when
        /// it is unset. A piece therefore reads as broken on every machine once whichever machine
        /// drains or damages it writes zero or less.
        /// </summary>
        public bool Broken => wnt != null && nview != null && nview.IsValid()
            && nview.GetZDO().GetFloat(ZDOVars.s_health, wnt.m_health) <= 0f;
        public Turret Turret => turret;
        public float Health => wnt != null && nview != null && nview.IsValid()
            ? nview.GetZDO().GetFloat(ZDOVars.s_health, wnt.m_health) : 0f;
        /// <summary>
        /// The maximum is the local WearNTear's m_health, which OnPlaced and the Durability patch
        /// set from the record.
        /// </summary>
        public float MaxHealth => wnt != null ? wnt.m_health : 0f;

        // fall apart time is the remaining durability read against the recorded
        // lifetime
        public float Lifetime => snap != null && snap.Lifetime > 0f
            ? snap.Lifetime
            : Mathf.Max(1f, Tunables.Of("ballista.lifetime"));
        /// <summary>
        /// Scales the remaining fraction of durability by the lifetime. For example, 300 of 600
        /// health with a 120 second lifetime leaves 0.5 × 120 = 60 seconds; negative health counts
        /// as zero.
        /// </summary>
        public float SecondsLeft => MaxHealth > 0f
            ? Mathf.Max(0f, Health) / MaxHealth * Lifetime : 0f;

        // comes from the record, so it holds on a watching machine too, and is
        // measured off the ZDO clock
        private const long restingAfterMs = 3000;
        /// <summary>
        /// True once three seconds or more have passed since the last ShotKey stamp. With no shot
        /// recorded the stamp reads 0, so a fresh piece rests as soon as the network clock is past
        /// three seconds.
        /// </summary>
        public bool Resting => nview != null && nview.IsValid()
            && Now - nview.GetZDO().GetLong(ShotKey, 0L) >= restingAfterMs;

        /// <summary>
        /// True only on the client of the player who placed the piece. Evaluating state, claiming
        /// the record, paying for bolts, firing and keeping buffs all hang on this.
        /// </summary>
        private bool BuilderLocal => Player.m_localPlayer != null && Builder != 0L
            && Builder == Player.m_localPlayer.GetPlayerID();

        /// <summary>
        /// Milliseconds of networked time, so a stamp written on one machine compares directly with
        /// another machine's clock. It is 0 before ZNet exists.
        /// </summary>
        private static long Now => ZNet.instance != null
            ? (long)(ZNet.instance.GetTimeSeconds() * 1000d) : 0L;

        /// <summary>
        /// drainAt paces Drain to at most twice a second. mendShownAt limits the mend effect to one
        /// cue every three seconds.
        /// </summary>
        private float drainAt, mendShownAt;

        /// <summary>
        /// Diagnostics. LastRefusal holds why the last Shoot call declined and is null after a
        /// shot. ShotsFired counts shots from this client, and LastHit is the HitData of the last
        /// one.
        /// </summary>
        public string LastRefusal { get; private set; }
        public int ShotsFired { get; private set; }
        public HitData LastHit { get; private set; }

        /// <summary>
        /// The cached aim-only copy of the bolt and the bolt|crossbow key it was built for. AimItem
        /// rebuilds the copy when the key changes.
        /// </summary>
        private ItemDrop.ItemData aimItem;
        private string aimFor;

        // a target this close counts as in the frame once the turret is
        // turned most of the way to it
        private const float CloseRange = 2.5f;
        /// <summary>
        /// Example: a target 2 m from the eye with the turret's aim dot at 0.95 counts as in the
        /// frame even when its angle is outside the aim cone.
        /// </summary>
        private const float CloseAim = 0.9f;

        /// <summary>
        /// The extra-bolt count of the most recent Launch by any piece, since the field is static.
        /// </summary>
        internal static int LastExtraShots;

        // the ordered target: which enemy to favour, and until when
        private Character forced;
        /// <summary>
        /// Time.time at which the order lapses. Forced returns null after that time, once the
        /// target dies, or when none was set.
        /// </summary>
        private float forcedUntil;

        // a bird to fire at when there is nothing else, cached between searches
        private Transform bird;
        /// <summary>
        /// The bird's last seen point and time, used to estimate its velocity between samples.
        /// birdLookAt is the earliest time the next full search may run.
        /// </summary>
        private Vector3 birdVelocity, birdSeen;
        private float birdSeenAt, birdLookAt;
        public const float BirdLookSeconds = 0.5f;

        /// <summary>
        /// Layer mask for the bird sight ray, built on first use and shared by all pieces; -1 means
        /// it is not yet built.
        /// </summary>
        private static int birdSight = -1;
        /// <summary>
        /// Shared hit buffer for RaycastNonAlloc, so at most 16 hits are looked at per ray.
        /// </summary>
        private static readonly RaycastHit[] birdHits = new RaycastHit[16];

        // the copied crossbow: a static copy of the builder's crossbow, posed on
        // the turret body so it swings with it
        private Transform mount;
        /// <summary>
        /// holder is the posed child that recoil moves, and holderHome is its rest position. kick
        /// is the recoil amount: a shot sets it to 1 and Recoil decays it.
        /// </summary>
        private Transform holder;
        private float kick;
        private Vector3 holderHome;

        /// <summary>
        /// The crossbow's length along its longest axis after the mount's scale is applied.
        /// </summary>
        public float MountLength { get; private set; }

        /// <summary>
        /// Holds the piece whose rotation is being updated during UpdateTurretRotation, so the
        /// cooldown patch can tell turning apart from firing.
        /// </summary>
        [ThreadStatic]
        private static BallistaPiece aiming;
        /// <summary>
        /// Holds the piece whose target search is running. PickFor sets it and the
        /// FindClosestCreature patch reads it.
        /// </summary>
        private static BallistaPiece picking;

        /// <summary>
        /// Timed buffs by key. Each pair holds the Time.time the buff expires and its value, and
        /// entries are only stored on the builder's client.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<float, float>> buffs =
            new Dictionary<string, KeyValuePair<float, float>>();
        /// <summary>
        /// Defence state handed to Constructs when the builder publishes and when a hit is
        /// answered.
        /// </summary>
        public readonly Constructs.Guard Defences = new Constructs.Guard();

        /// <summary>
        /// Negative seconds clamp to zero, which makes the order lapse at once. While the order
        /// lasts, the Order patch keeps the turret on this target.
        /// </summary>
        public void ForceTarget(Character c, float seconds)
        {
            forced = c;
            forcedUntil = Time.time + Mathf.Max(0f, seconds);
        }
        public Character Forced =>
            forced != null && !forced.IsDead() && Time.time < forcedUntil ? forced : null;

        // -------------------------------------------------------------- life

        private void Awake()
        {
            // Components are fetched before anything else touches them. The snapshot is read
            // later, in Start.
            nview = GetComponent<ZNetView>();
            turret = GetComponent<Turret>();
            wnt = GetComponent<WearNTear>();
            piece = GetComponent<Piece>();
            All.Add(this);
            if (nview != null && nview.GetZDO() != null)
            {
                // PT_BalShot tells every machine to play the shot effect and recoil. PT_BalBuff
                // carries a buff to the builder's client.
                nview.Register<bool>("PT_BalShot", RPC_Shot);
                nview.Register<string, float, float>("PT_BalBuff", RPC_Buff);
            }
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        private void Start()
        {
            ReadSnapshot();
        }

        /// <summary>
        /// Runs on the placing client and writes only while it owns the record. It writes the
        /// snapshot, full health, the drain stamp, a full magazine and the first shot time. The
        /// first shot waits the reload capped at 1.5 s: a 4 s reload waits 1.5 s, while a 1 s
        /// reload waits 1 s.
        /// </summary>
        public void OnPlaced()
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null || nview == null || !nview.IsValid() || !nview.IsOwner()) return;

                ItemDrop.ItemData xb = Ballista.SourceCrossbow(p);
                if (xb == null)
                {
                    // With no crossbow there is nothing to copy, so the piece is removed instead
                    // of being left unset.
                    wnt?.Remove(false);
                    return;
                }

                Ballista.Snapshot s = Ballista.Take(p, xb, Ballista.ActiveBolt(p, xb.m_shared.m_ammoType));
                ZDO z = nview.GetZDO();
                s.Write(z);
                if (wnt != null)
                {
                    // The snapshot's durability becomes both the maximum and the stored current
                    // health, so the piece starts full on every machine.
                    wnt.m_health = s.Durability;
                    z.Set(ZDOVars.s_health, wnt.m_health);
                }
                // Seeds the drain clock so that the first Drain measures from placement.
                z.Set(DrainKey, Now);
                z.Set("pt_bal_left", s.Magazine);
                z.Set("pt_bal_next", Now + (long)(Mathf.Min(1.5f, s.Reload) * 1000f));
                ReadSnapshot();
                // Clearing the target timer lets the turret pick a target without waiting out the
                // usual interval.
                if (turret != null) timerRef(turret) = 0f;
                Ballista.NotePlaced(z.m_uid);
                Ballista.RaisePlaced(this, p);
            }
            catch (Exception e) { Guard.Report("ballista set-up", e); }
        }

        /// <summary>
        /// Returns early while the revision is unchanged and a snapshot exists. Otherwise it parses
        /// the record and copies range and turn rate onto the turret and its marker. The mounted
        /// crossbow is rebuilt only when the crossbow prefab changes, so a new bolt kind does not
        /// rebuild meshes. A failed parse keeps the old snapshot but stores the revision, so once a
        /// snapshot exists that revision is not parsed again.
        /// </summary>
        private void ReadSnapshot()
        {
            if (nview == null || !nview.IsValid()) return;
            ZDO z = nview.GetZDO();
            if (z.DataRevision == snapRevision && snap != null) return;
            snapRevision = z.DataRevision;

            Ballista.Snapshot read = Ballista.Snapshot.Read(z);
            if (read == null) return;
            bool newCrossbow = snap == null || snap.Crossbow != read.Crossbow;
            snap = read;

            if (turret != null)
            {
                turret.m_viewDistance = read.Range;
                turret.m_turnRate = read.TurnRate;
                if (turret.m_marker != null) turret.m_marker.m_radius = read.Range;
            }
            if (newCrossbow) BuildMount();
        }

        // ------------------------------------------------------ building state

        public enum State { Ready, NoBolts, BuilderAway, OverLimit, Broken, Unset }

        /// <summary>
        /// Cached result of Evaluate on the builder's client; it stays Unset until the first
        /// evaluation.
        /// </summary>
        private State state = State.Unset;
        /// <summary>
        /// -1 forces a reevaluation on the next read. Shoot and Update reset it after anything that
        /// could change the answer.
        /// </summary>
        private float evaluatedAt = -1f;

        public State CurrentState
        {
            get
            {
                // the builder decides this and writes it, because the bolts
                // live on their machine and not the watcher's
                if (BuilderLocal)
                {
                    // Reevaluated at most every RetargetSeconds, which is 0.2 s.
                    if (Time.time - evaluatedAt > RetargetSeconds)
                    {
                        state = Evaluate(Player.m_localPlayer);
                        evaluatedAt = Time.time;
                    }
                    return state;
                }
                // A watcher reads the int that the builder publishes under pt_bal_state. With
                // nothing published yet it sees BuilderAway, and without a valid view it sees
                // Unset.
                return (nview != null && nview.IsValid())
                    ? (State)nview.GetZDO().GetInt("pt_bal_state", (int)State.BuilderAway) : State.Unset;
            }
        }
        public const float RetargetSeconds = 0.2f;

        /// <summary>
        /// Checks run in order, and the first that holds wins: no snapshot, broken, builder dead or
        /// out of owner range, over the limit, no bolts. So a broken piece reports Broken even
        /// while its builder is away.
        /// </summary>
        private State Evaluate(Player p)
        {
            if (snap == null) return State.Unset;
            if (Broken) return State.Broken;
            float range = Tunables.Of("ballista.owner-range");
            if (p == null || p.IsDead()
                || (p.transform.position - transform.position).sqrMagnitude > range * range)
                return State.BuilderAway;

            // A rank at or past the limit idles. With a limit of 2, ranks 0 and 1 can fire and
            // rank 2 stands idle; a negative rank skips the check.
            int rank = Ballista.Rank(this);
            if (rank >= 0 && rank >= Ballista.Limit(Progress.Current?.Stats)) return State.OverLimit;

            if (Bolts(p) == null) return State.NoBolts;
            return State.Ready;
        }

        /// <summary>
        /// On the builder's client this is the locally evaluated state. Elsewhere, only a machine
        /// that does not own the record and sees a published Ready counts. A machine that owns the
        /// record without being the builder therefore never reports ammo.
        /// </summary>
        private bool Ready()
        {
            if (BuilderLocal) return CurrentState == State.Ready;
            return nview != null && nview.IsValid() && !nview.IsOwner() && CurrentState == State.Ready;
        }

        /// <summary>
        /// Compares the shared next-shot stamp with the networked clock, so every machine agrees on
        /// whether the piece is reloading.
        /// </summary>
        private bool Cooling() =>
            nview != null && nview.IsValid() && Now < nview.GetZDO().GetLong("pt_bal_next", 0L);

        /// <summary>
        /// On every machine it rereads a changed record and plays recoil, and the owner drains. The
        /// rest runs only on the builder's client, which claims the record when in range and
        /// publishes state and bolt kind.
        /// </summary>
        private void Update()
        {
            if (nview == null || !nview.IsValid()) return;
            if (nview.GetZDO().DataRevision != snapRevision) ReadSnapshot();
            if (mount != null) Recoil();

            if (nview.IsOwner())
            {
                Drain();
                // Draining can destroy the piece, after which the view is invalid and nothing
                // further may use it.
                if (!nview.IsValid()) return;
            }
            if (!BuilderLocal) return;

            Player p = Player.m_localPlayer;
            Ballista.Refresh(false);

            // the builder near it claims the record, so the shots are fired
            // by the one whose bolts pay for them
            float range = Tunables.Of("ballista.owner-range");
            // While the builder is alive, within owner range, and someone else holds the record,
            // ownership is claimed at most once a second.
            if (!p.IsDead() && (p.transform.position - transform.position).sqrMagnitude <= range * range
                && !nview.IsOwner() && Time.time >= claimAt)
            {
                claimAt = Time.time + 1f;
                nview.ClaimOwnership();
            }

            // Four times a second the owning builder publishes defences, picks up a changed bolt
            // kind, and writes the current state when it differs from the stored one.
            if (nview.IsOwner() && Time.time - publishedAt > 0.25f)
            {
                publishedAt = Time.time;
                Constructs.Publish(nview.GetZDO(), Defences, p, Subject.Ballista);
                if (snap != null)
                {
                    string id = Ballista.BoltId(Bolts(p));
                    // An empty id leaves the recorded bolt kind as it is.
                    if (id.Length > 0 && id != snap.Bolt)
                    {
                        nview.GetZDO().Set("pt_bal_bolt", id);
                        // Resetting the revision makes ReadSnapshot reparse the record with the
                        // new bolt. Clearing evaluatedAt makes the state be checked again.
                        snapRevision = uint.MaxValue;
                        ReadSnapshot();
                        evaluatedAt = -1f;
                    }
                }
                int current = (int)CurrentState;
                if (nview.GetZDO().GetInt("pt_bal_state", -1) != current)
                    nview.GetZDO().Set("pt_bal_state", current);
            }
        }

        // Drains in real time off the ZDO clock rather than per frame, so it
        // does not depend on the machine doing it; mends while nothing has been
        // fired for a few seconds.
        private void Drain()
        {
            // Runs at most twice a second, and not at all while the test no-drain switch is on.
            if (Time.time < drainAt || snap == null || wnt == null || Ballista.TestNoDrain) return;
            drainAt = Time.time + 0.5f;
            ZDO z = nview.GetZDO();
            long now = Now;
            long was = z.GetLong(DrainKey, 0L);
            // An unset stamp is only seeded, and nothing drains this round. A clock that has not
            // moved forward also skips.
            if (was <= 0L) { z.Set(DrainKey, now); return; }
            if (now <= was) return;
            z.Set(DrainKey, now);

            float hp = Health;
            float elapsed = (now - was) / 1000f;
            if (hp <= 0f) return;

            // Mending can start only three seconds after the last shot stamp. Example: shot at 10
            // 000 ms, now at 14 000 ms, 0.5 s elapsed. Mending starts at 13 000, so mend =
            // clamp(1.0, 0, 0.5) = 0.5 s: the whole interval mends and none of it drains.
            const float sinceShot = 3000;
            long shot = z.GetLong(ShotKey, 0L) + (long)sinceShot;
            float mend = snap.Regen > 0f
                ? Mathf.Clamp((now - shot) / 1000f, 0f, elapsed) : 0f;

            // Constructs.After applies the drain over the seconds that did not mend. The mending
            // seconds then add Regen × MaxHealth per second, and the total is capped at MaxHealth.
            float target = Constructs.After(hp, MaxHealth, Lifetime, elapsed - mend);
            float healed = Mathf.Min(MaxHealth, target + MaxHealth * snap.Regen * mend);

            if (healed <= 0f)
            {
                // When nothing is left, damage one point above current health goes through
                // WearNTear's own damage handling rather than writing zero.
                wnt.ApplyDamage(hp + 1f, null);
                return;
            }
            z.Set(ZDOVars.s_health, healed);

            if (healed > hp && Time.time >= mendShownAt)
            {
                // not every half second
                mendShownAt = Time.time + 3f;
                WaveFx.Play(WaveFx.Cue.BallistaMend,
                    transform.position + Vector3.up * 0.6f, default, 1f);
            }
        }

        // what to hand to the shot - on the builder's own hotbar first, then
        // the prefab named in the record
        private ItemDrop.ItemData BoltTemplate()
        {
            // With no recorded bolt kind there is nothing to hand over.
            if (snap == null || string.IsNullOrEmpty(snap.Bolt)) return null;
            if (BuilderLocal)
            {
                var fromHotbar = Bolts(Player.m_localPlayer);
                if (fromHotbar != null) return fromHotbar;
            }
            // Only the part before the first pipe names the prefab, so a record of "A|B" looks up
            // A. A pipe at index 0 keeps the whole string.
            int pipe = snap.Bolt.IndexOf('|');
            var prefab = ObjectDB.instance?.GetItemPrefab(pipe > 0 ? snap.Bolt.Substring(0, pipe) : snap.Bolt);
            return prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
        }
        /// <summary>
        /// The active bolt that matches the copied crossbow's ammo type. It decides NoBolts and
        /// what Shoot pays.
        /// </summary>
        private ItemDrop.ItemData Bolts(Player p) =>
            Ballista.ActiveBolt(p, CrossbowTemplate()?.m_shared?.m_ammoType);

        /// <summary>
        /// Looks the recorded crossbow prefab up afresh on each call. It is null without a
        /// snapshot, without ObjectDB, or without the prefab.
        /// </summary>
        private ItemDrop.ItemData CrossbowTemplate()
        {
            GameObject prefab = snap != null ? ObjectDB.instance?.GetItemPrefab(snap.Crossbow) : null;
            return prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
        }

        // --------------------------------------------------------- what to kill

        private static Character TargetOf(Turret t)
        {
            // Any failure reading the private field yields null instead of an exception.
            try { return t != null ? targetRef(t) : null; } catch { return null; }
        }

        public Character Target => TargetOf(turret);

        // how fast a bolt leaves this crossbow - the bolt's own speed where it
        // has one, otherwise the crossbow's, otherwise 60, times
        // ballista.bolt-speed
        private static float BoltSpeed(ItemDrop.ItemData bolt, ItemDrop.ItemData xb)
        {
            // Example: a bolt with no velocity on a crossbow of 200, with a bolt-speed tunable of
            // 0.1, gives 200 × 0.2 = 40, because the multiplier is floored at 0.2.
            float raw = (bolt?.m_shared?.m_attack != null && bolt.m_shared.m_attack.m_projectileVel > 0f
                    ? bolt.m_shared.m_attack.m_projectileVel
                    : xb?.m_shared?.m_attack != null && xb.m_shared.m_attack.m_projectileVel > 0f
                        ? xb.m_shared.m_attack.m_projectileVel
                        : 60f)
                * Mathf.Max(0.2f, Tunables.Of("ballista.bolt-speed"));

            return raw;
        }

        /// <summary>
        /// Leads from the character's centre using its current velocity.
        /// </summary>
        internal static Vector3 AimAt(Vector3 from, Character c, float speed, float gravity) =>
            AimAt(from, c.GetCenterPoint(), c.GetVelocity(), speed, gravity);

        // Aims where a target will be rather than where it is, and lifts the
        // shot for the bolt's drop: the low of the two ballistic solutions.
        internal static Vector3 AimAt(Vector3 from, Vector3 to, Vector3 velocity, float speed, float gravity)
        {
            // The lead is a single pass using the transit time to the current position. For
            // example, 30 m at 60 m/s takes 0.5 s, so a target moving at 4 m/s is aimed 2 m ahead.
            // Speed is floored at 1.
            float transit = Vector3.Distance(from, to) / Mathf.Max(1f, speed);
            to += velocity * transit;
            Vector3 d = to - from;
            Vector3 flat = new Vector3(d.x, 0f, d.z);
            float dist = flat.magnitude;
            // With negligible gravity, or a point almost straight above or below, the shot goes
            // straight along the line.
            if (gravity <= 0.01f || dist < 0.1f) return d.normalized;

            float v2 = speed * speed;
            // This is the standard launch-angle formula, tan θ = (v² − √(v⁴ − g(g x² + 2 y v²))) /
            // (g x). A negative value under the root means the point is out of reach, and the shot
            // then goes straight at it.
            float root = v2 * v2 - gravity * (gravity * dist * dist + 2f * d.y * v2);
            if (root < 0f) return d.normalized;
            float tan = (v2 - Mathf.Sqrt(root)) / (gravity * dist);
            // The horizontal unit direction plus tan θ upward gives a vector at angle θ above the
            // horizontal.
            return (flat / dist + Vector3.up * tan).normalized;
        }

        // An aim-only copy of the bolt whose shot speed is the one it will
        // really leave at, so the turret's own lead matches the shot. The copy
        // shares everything else, and the stock object is never touched.
        private ItemDrop.ItemData AimItem()
        {
            ItemDrop.ItemData b = BoltTemplate();
            if (b == null) return null;
            // Keyed on the recorded bolt and crossbow text, so a change to either builds a new
            // copy.
            string key = snap?.Bolt + "|" + snap?.Crossbow;
            if (aimItem != null && aimFor == key) return aimItem;
            ItemDrop.ItemData shot = b.Clone();
            // MemberwiseClone is protected, hence the reflection. The copy is shallow, so only the
            // attack replaced below differs from the stock data.
            shot.m_shared = (ItemDrop.ItemData.SharedData)typeof(object)
                .GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(b.m_shared, null);
            shot.m_shared.m_attack = b.m_shared.m_attack != null
                ? b.m_shared.m_attack.Clone() : new Attack();
            shot.m_shared.m_attack.m_projectileVel = BoltSpeed(b, CrossbowTemplate());
            aimItem = shot;
            aimFor = key;
            return shot;
        }

        // ------------------------------------------------------------ the shot

        private void Shoot()
        {
            // Only the builder's client that holds the record fires. It pays from its inventory,
            // launches, then advances the shared magazine and timers. Every early return sets
            // LastRefusal to the reason and spends nothing.
            Player p = Player.m_localPlayer;
            if (!BuilderLocal || snap == null || !nview.IsOwner())
            {
                LastRefusal = !BuilderLocal ? "not the builder's client"
                    : snap == null ? "no snapshot" : "record owned elsewhere";
                return;
            }

            ItemDrop.ItemData bolt = Bolts(p);
            if (bolt == null)
            {
                // Forcing a reevaluation lets the state turn into NoBolts on the next read.
                evaluatedAt = -1f;
                LastRefusal = "no active bolts in the inventory";
                return;
            }
            ItemDrop.ItemData xb = CrossbowTemplate();
            GameObject prefab = bolt.m_shared.m_attack?.m_attackProjectile
                ?? xb?.m_shared?.m_attack?.m_attackProjectile;
            if (prefab == null) { LastRefusal = "no projectile on the bolt or the crossbow"; return; }

            Transform eye = turret.m_eye.transform;
            float speed = BoltSpeed(bolt, xb);
            Character target = TargetOf(turret);
            if (target != null && target.IsDead()) target = null;
            // A bird is used only when there is no living character target.
            Transform onBird = target == null ? Bird : null;
            if (target == null && onBird == null)
            {
                LastRefusal = "no living target";
                return;
            }

            float gravity = prefab.GetComponent<Projectile>()?.m_gravity ?? 0f;
            Vector3 at = target != null ? target.GetCenterPoint() : BirdPoint(onBird);
            Vector3 dir = target != null
                ? AimAt(eye.position, target, speed, gravity)
                : AimAt(eye.position, at, birdVelocity, speed, gravity);
            // The angle between where the eye faces and the computed shot. Beyond the aim-cone
            // tunable the shot waits, unless the close-range rule applies; a NaN angle always
            // waits.
            float off = Vector3.Angle(eye.forward, dir);
            bool close = Vector3.Distance(eye.position, at) <= CloseRange
                && turret.m_aimDiffToTarget >= CloseAim;
            if (float.IsNaN(off) || (off > Tunables.Of("ballista.aim-cone") && !close))
            {
                LastRefusal = string.Format("target {0:0}° off the frame", off);
                return;
            }

            // A roll under snap.Save fires without paying. With Save at 0.25, about one shot in
            // four is free.
            bool saved = snap.Save > 0f && UnityEngine.Random.value < snap.Save;
            if (!saved && !Ballista.PayBolt(p, bolt))
            {
                LastRefusal = "the inventory refused the payment";
                return;
            }
            LastRefusal = null;

            // Shot hooks see the main bolt's HitData before it is launched. Each hook is guarded
            // separately, so one failing hook does not stop the others.
            var (proj, hit) = Launch(snap, bolt, xb, prefab, eye.position, dir, speed,
                turret.m_hitNoise, Id, target, h =>
                {
                    foreach (Action<BallistaPiece, HitData> hook in Ballista.ShotHooks)
                    {
                        try { hook(this, h); }
                        catch (Exception e) { Guard.Report("ballista shot hook", e); }
                    }
                });

            ZDO z = nview.GetZDO();
            // Example with a Magazine of 5: at left 5, the full-durability flag is stored for this
            // magazine, left becomes 4, and the next shot waits Interval. At left 1, after is 0,
            // so the magazine refills to 5 and the next shot waits ReloadSeconds.
            int left = z.GetInt("pt_bal_left", snap.Magazine);
            int after = left - 1;
            if (left >= snap.Magazine)
                z.Set(FullMagazineKey, Levels.IsFull(Health, MaxHealth));
            bool reload = after <= 0;
            if (reload) after = snap.Magazine;
            z.Set("pt_bal_left", after);
            z.Set(ShotKey, Now);
            z.Set("pt_bal_next", Now + (long)((reload ? ReloadSeconds(z) : snap.Interval) * 1000f));
            // Every machine plays the shot effect and the recoil.
            nview.InvokeRPC(ZNetView.Everybody, "PT_BalShot", reload);

            ShotsFired++;
            LastHit = hit;
            float wear = Tunables.Of("ballista.wear-per-shot");
            // Wear per shot is a fraction of maximum health; 0.02 on 500 deals 10 damage.
            if (wear > 0f && wnt != null) wnt.ApplyDamage(wnt.m_health * wear, null);
            evaluatedAt = -1f;
            Ballista.RaiseShot(this, proj, hit);
        }

        /// <summary>
        /// The quicker reload applies only when one is set and the magazine was begun at full
        /// durability.
        /// </summary>
        private float ReloadSeconds(ZDO z) =>
            snap.ReloadFull > 0f && z.GetBool(FullMagazineKey, false) ? snap.ReloadFull : snap.Reload;

        // the shot and any extra bolts rolled for it, fanned out to either side
        internal static (Projectile, HitData) Launch(Ballista.Snapshot snap, ItemDrop.ItemData bolt,
            ItemDrop.ItemData xb, GameObject proj, Vector3 from, Vector3 dir, float vel, float noise,
            ZDOID fromId, Character target, Action<HitData> hooks)
        {
            // Only the first bolt runs the hooks, and only its projectile and hit are returned.
            var first = LaunchOne(snap, bolt, xb, proj, from, dir, vel, noise, fromId, target, hooks);
            // At most 8 extra bolts. Angles alternate sides and widen in 4° steps: i=0 is +4°, i=1
            // is −4°, i=2 is +8°, i=3 is −8°.
            int extra = Mathf.Min(Ballista.Snapshot.Roll(snap.Extra), 8);
            LastExtraShots = extra;
            for (int i = 0; i < extra; i++)
            {
                float angle = ((i & 1) == 0 ? 1f : -1f) * 4f * (i / 2 + 1);
                LaunchOne(snap, bolt, xb, proj, from, Quaternion.AngleAxis(angle, Vector3.up) * dir,
                    vel, noise, fromId, target, null);
            }
            return first;
        }

        private static (Projectile, HitData) LaunchOne(Ballista.Snapshot snap, ItemDrop.ItemData bolt,
            ItemDrop.ItemData xb, GameObject proj, Vector3 from, Vector3 dir, float vel, float noise,
            ZDOID fromId, Character target, Action<HitData> hooks)
        {
            // Each bolt wobbles by up to ±Accuracy degrees about the vertical and about its side
            // axis, so both yaw and pitch scatter.
            Vector3 side = Vector3.Cross(dir, Vector3.up);
            float spread = snap.Accuracy;
            dir = Quaternion.AngleAxis(UnityEngine.Random.Range(-spread, spread), Vector3.up)
                * (Quaternion.AngleAxis(UnityEngine.Random.Range(-spread, spread), side) * dir);

            // Damage is the snapshot applied to this bolt, and the tool tier below is the higher
            // of the bolt's and the crossbow's.
            var hit = new HitData
            {
                m_damage = snap.Damage(bolt),
                m_pushForce = snap.Push,
                m_backstabBonus = snap.Backstab,
                m_staggerMultiplier = snap.Stagger,
            };
            hit.m_toolTier = (short)Mathf.Max(bolt.m_shared.m_toolTier, xb?.m_shared?.m_toolTier ?? 0);
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.m_skill = Skills.SkillType.Crossbows;
            hit.m_itemWorldLevel = (byte)Game.m_worldLevel;
            hit.m_hitType = HitData.HitType.Turret;

            StatusEffect effect = bolt.m_shared.m_attackStatusEffect ?? xb?.m_shared?.m_attackStatusEffect;
            if (effect != null) hit.m_statusEffectHash = effect.NameHash();
            // A crit multiplies all damage by 1.5 + CritBonus, never by less than 1. A CritBonus
            // of 0.5 doubles the damage.
            if (snap.Crit > 0f && UnityEngine.Random.value < snap.Crit)
                hit.m_damage.Modify(Mathf.Max(1f, 1.5f + snap.CritBonus));
            // Hooks run after the crit roll and before ailments are attached and the projectile is
            // spawned.
            hooks?.Invoke(hit);
            CrossAilments.Put(hit, snap.Ailments);

            GameObject go = Instantiate(proj, from, Quaternion.LookRotation(dir));
            Projectile projectile = go.GetComponent<Projectile>();
            if (projectile != null)
            {
                // Item respawn and spawn-on-hit are turned off, so a fired bolt does not come back
                // as an item.
                projectile.m_respawnItemOnHit = false;
                projectile.m_spawnItem = null;
                projectile.m_noDamageFriendly = false;
                // A BallistaShot component carries the source piece id and the total damage along
                // with the projectile.
                var shot = go.AddComponent<Ballista.BallistaShot>();
                shot.From = fromId;
                shot.Damage = hit.GetTotalDamage();
            }
            // Setup gets no owner, the launch velocity, the noise, the hit and the bolt item.
            go.GetComponent<IProjectile>()?.Setup(null, dir * vel, noise, hit, null, bolt);

            // Pierce, chain and bounce are rolled again for each bolt. A ProjMods component is
            // attached or updated only when one of them is above zero.
            int pierce = Ballista.Snapshot.Roll(snap.Pierce);
            int chain = Ballista.Snapshot.Roll(snap.Chain);
            int bounce = Ballista.Snapshot.Roll(snap.Bounce);
            if (pierce > 0 || chain > 0 || bounce > 0)
            {
                ProjMods mods = go.GetComponent<ProjMods>() ?? go.AddComponent<ProjMods>();
                mods.Pierce = pierce;
                mods.Chain = chain;
                mods.Bounce = bounce;
                mods.Kind = WeaponKind.Crossbows;
            }
            Ballista.LogShot(go, from, dir * vel, target, projectile != null ? projectile.m_ttl : -1f);
            return (projectile, hit);
        }

        /// <summary>
        /// Gives other code the bolt speed without making BoltSpeed itself visible.
        /// </summary>
        internal static float SpeedOf(ItemDrop.ItemData bolt, ItemDrop.ItemData xb) => BoltSpeed(bolt, xb);

        private void RPC_Shot(long sender, bool reload)
        {
            // Runs on every machine: it plays the turret's shoot effect at the eye and starts the
            // recoil.
            if (turret == null) return;
            Transform eye = turret.m_eye.transform;
            turret.m_shootEffect.Create(eye.position, eye.rotation, null, 1f, -1, default(ZDOID));
            kick = 1f;
        }

        // ------------------------------------------------------------- buffs

        public void SendBuff(string key, float seconds, float value)
        {
            // On the builder's client the buff is stored directly. Elsewhere it is broadcast, and
            // only the builder's client keeps it, because RPC_Buff returns early everywhere else.
            if (nview == null || !nview.IsValid() || string.IsNullOrEmpty(key)) return;
            if (BuilderLocal)
            {
                RPC_Buff(0L, key, seconds, value);
                return;
            }
            nview.InvokeRPC(ZNetView.Everybody, "PT_BalBuff", key, seconds, value);
        }

        private void RPC_Buff(long sender, string key, float seconds, float value)
        {
            if (!BuilderLocal) return;
            // Duration is clamped to 0–600 s, and a later send for the same key replaces the
            // earlier one.
            buffs[key] = new KeyValuePair<float, float>(Time.time + Mathf.Clamp(seconds, 0f, 600f), value);
        }

        /// <summary>
        /// The value while the buff is unexpired, otherwise 0. Expired entries stay in the
        /// dictionary until cleared or replaced.
        /// </summary>
        public float Buff(string key) =>
            key != null && buffs.TryGetValue(key, out var b) && Time.time < b.Key ? b.Value : 0f;

        /// <summary>
        /// Seconds left before the buff expires, never negative, and 0 for an unknown key.
        /// </summary>
        public float BuffLeft(string key) =>
            key != null && buffs.TryGetValue(key, out var b) ? Mathf.Max(0f, b.Key - Time.time) : 0f;

        public void ClearBuff(string key)
        {
            if (key != null) buffs.Remove(key);
        }

        // ------------------------------------------------------------- sight

        // the eye, put at the turret eye's height over the piece's own position
        private Vector3 SightPoint => new Vector3(transform.position.x,
            turret.m_eye.transform.position.y, transform.position.z);

        // whether this piece would, on its own, find `c` - the game's own
        // question, asked of our eye
        private bool CanSee(Character c) => c != null && turret != null
            && BaseAI.CanSenseTarget(turret.transform, SightPoint, 0f, turret.m_viewDistance,
                turret.m_horizontalAngle, false, false, c, true, false);

        /// <summary>
        /// Exposes the sight test to test code.
        /// </summary>
        internal bool TestCanSee(Character c) => CanSee(c);

        /// <summary>
        /// The cached bird, returned only while its object is active.
        /// </summary>
        internal Transform Bird =>
            bird != null && bird.gameObject.activeInHierarchy ? bird : null;

        // aim at somewhere on the bird rather than at its root
        internal static Vector3 BirdPoint(Transform b)
        {
            var c = b != null ? b.GetComponentInChildren<Collider>() : null;
            return c != null ? c.bounds.center : (b != null ? b.position : Vector3.zero);
        }

        // whether nothing solid stands between the turret and the point
        private bool SeesPoint(Vector3 to)
        {
            // Built once and shared by all pieces.
            if (birdSight < 0)
                birdSight = LayerMask.GetMask("Default", "static_solid", "terrain", "piece",
                    "Default_small");
            Vector3 from = SightPoint;
            Vector3 d = to - from;
            float len = d.magnitude;
            if (len < 0.01f) return true;
            // The ray stops 0.3 m short of the point, and hits on this piece's own children are
            // ignored. Any other solid hit blocks the sight.
            int n = Physics.RaycastNonAlloc(from, d / len, birdHits, len - 0.3f,
                birdSight, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                if (!birdHits[i].collider.transform.IsChildOf(transform)) return false;
            }
            return true;
        }

        // the nearest bird in view, searched for at most every BirdLookSeconds
        internal void LookForBird(bool now = false)
        {
            if (!now && Time.time < birdLookAt)
            {
                TrackBird();
                return;
            }
            birdLookAt = Time.time + BirdLookSeconds;

            Transform best = null;
            float view = turret != null ? turret.m_viewDistance : 0f;
            // Only birds nearer than the view distance qualify, and each one must have a clear
            // line from the sight point.
            float bestSq = view * view;
            foreach (IMonoUpdater u in RandomFlyingBird.Instances)
            {
                var r = u as RandomFlyingBird;
                if (r == null || !r.isActiveAndEnabled) continue;
                Vector3 at = BirdPoint(r.transform);
                float sq = (at - SightPoint).sqrMagnitude;
                if (sq >= bestSq || !SeesPoint(at)) continue;
                bestSq = sq;
                best = r.transform;
            }
            // A different bird resets the velocity estimate, so the previous bird's motion is not
            // carried over.
            if (best != bird)
            {
                bird = best;
                birdSeenAt = 0f;
                birdVelocity = Vector3.zero;
            }
            TrackBird();
        }

        private void TrackBird()
        {
            Transform b = Bird;
            if (b == null) { bird = null; return; }
            Vector3 at = BirdPoint(b);
            // The velocity is a running average that blends each new sample in halfway. Starting
            // from 0 with a steady 10 m/s, it reads 5, then 7.5.
            if (birdSeenAt > 0f && Time.time - birdSeenAt > 0.01f)
                birdVelocity = Vector3.Lerp(birdVelocity,
                    (at - birdSeen) / (Time.time - birdSeenAt), 0.5f);
            birdSeen = at;
            birdSeenAt = Time.time;
        }

        internal void DropBird()
        {
            bird = null;
        }

        // turns the turret toward where the bird will be, the way the game's own
        // rotation turns toward a target
        private void TurnToBird()
        {
            Transform b = Bird;
            if (b == null || turret == null) return;
            Transform eye = turret.m_eye.transform;
            ItemDrop.ItemData item = AimItem();
            // The aim copy's velocity sets the lead time, falling back to 60 as BoltSpeed does.
            float speed = item?.m_shared?.m_attack != null && item.m_shared.m_attack.m_projectileVel > 0f
                ? item.m_shared.m_attack.m_projectileVel : 60f;
            Vector3 at = BirdPoint(b);
            // A single-pass lead on the estimated bird velocity, with no gravity lift.
            at += birdVelocity * (Vector3.Distance(eye.position, at) / speed);

            Vector3 toward = at - turret.m_turretBody.transform.position;
            if (toward.sqrMagnitude < 0.0001f) return;
            Quaternion want = Quaternion.LookRotation(toward.normalized, Vector3.up);
            // Uses the turret's own smoothing parameters, stepped by fixedDeltaTime at the turn
            // rate copied from the snapshot.
            Quaternion turned = Utils.RotateTorwardsSmooth(turret.m_turretBody.transform.rotation, want,
                turret.m_lastRotation, turret.m_turnRate * Time.fixedDeltaTime,
                turret.m_lookAcceleration, turret.m_lookDeacceleration, turret.m_lookMinDegreesDelta);
            turret.m_lastRotation = turret.m_turretBody.transform.rotation;
            turret.m_turretBody.transform.rotation = turret.m_baseBodyRotation * turned;
            Vector3 body = turret.m_turretBody.transform.rotation.eulerAngles;
            turret.m_turretNeck.transform.rotation = turret.m_baseNeckRotation
                * Quaternion.Euler(0f, body.y, body.z);
            // The dot between the turned and wanted rotations feeds the close-range check in
            // Shoot.
            turret.m_aimDiffToTarget = Quaternion.Dot(turned, want);
        }

        // the nearest awake enemy this piece can see
        private Character NearestEnemy()
        {
            Character best = null;
            float bestSq = float.MaxValue;
            foreach (Character c in Character.GetAllCharacters())
            {
                // Friends and sleeping creatures are skipped, and distance is checked before the
                // more costly sight test.
                if (c == null || c.IsDead() || Friendly(c)) continue;
                BaseAI ai = c.GetBaseAI();
                if (ai != null && ai.IsSleeping()) continue;

                float sq = (c.transform.position - transform.position).sqrMagnitude;
                if (sq >= bestSq || !CanSee(c)) continue;

                bestSq = sq;
                best = c;
            }
            return best;
        }

        // ----------------------------------------------------------- crossbow

        private void BuildMount()
        {
            // Any earlier mount is destroyed first. Nothing is built when headless, without a
            // snapshot or turret, or when the mount tunable is below 0.5.
            if (mount != null) { Destroy(mount.gameObject); mount = null; }
            if (Env.Headless || snap == null || turret == null
                || Tunables.Of("ballista.mount-crossbow") < 0.5f) return;

            GameObject prefab = ObjectDB.instance?.GetItemPrefab(snap.Crossbow);
            if (prefab == null) return;

            // Meshes are copied relative to the prefab's attach child when it has one.
            Transform src = prefab.transform.Find("attach") ?? prefab.transform;
            Transform body = turret.m_turretBody != null ? turret.m_turretBody.transform : transform;

            GameObject root = new GameObject("PT_BallistaCrossbow");
            root.layer = body.gameObject.layer;
            root.transform.SetParent(body, false);
            float bodyScale = Mathf.Max(0.05f, body.lossyScale.x);
            // The root cancels the body's scale, read from its x axis, so the mount is sized in
            // world units.
            root.transform.localScale = Vector3.one / bodyScale;

            GameObject hold = new GameObject("pose");
            hold.layer = root.layer;
            hold.transform.SetParent(root.transform, false);

            Bounds bounds = default; bool any = false;
            // Each enabled mesh becomes a plain MeshRenderer under the pose object, placed in the
            // attach frame. Its eight box corners grow the combined bounds. Skinned meshes go
            // through the same path as static ones.
            void Copy(Renderer r, Mesh mesh, Material[] mats)
            {
                Matrix4x4 m = src.worldToLocalMatrix * r.transform.localToWorldMatrix;
                var go = new GameObject(r.name) { layer = root.layer };
                go.transform.SetParent(hold.transform, false);
                go.transform.localPosition = m.GetColumn(3);
                go.transform.localRotation = m.rotation;
                go.transform.localScale = m.lossyScale;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                Renderer mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterials = mats;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

                Bounds b = mesh.bounds;
                for (int k = 0; k < 8; k++)
                {
                    Vector3 p = m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                        new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1)));
                    if (!any) { bounds = new Bounds(p, Vector3.zero); any = true; }
                    else bounds.Encapsulate(p);
                }
            }
            foreach (var r in src.GetComponentsInChildren<MeshRenderer>(true))
            {
                var mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null || !r.enabled) continue;
                Copy(r, mf.sharedMesh, r.sharedMaterials);
            }
            foreach (var skin in src.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (skin.sharedMesh == null || !skin.enabled) continue;
                Copy(skin, skin.sharedMesh, skin.sharedMaterials);
            }
            // With no copyable mesh there is no mount.
            if (!any) { Destroy(root); return; }

            // the longest axis is the crossbow's length, the middle one is laid
            // across the turret, the smallest is how high it stands
            Vector3 e = bounds.size;
            Vector3[] axis = { Vector3.right, Vector3.up, Vector3.forward };
            float[] extent = { e.x, e.y, e.z };
            int fwd = 0;
            // Example: bounds of 0.2 × 0.1 × 1.2 give fwd = z and up = x, the middle size, so the
            // thin axis is y.
            for (int i = 1; i < 3; i++) if (extent[i] > extent[fwd]) fwd = i;
            int up = -1;
            for (int i = 0; i < 3; i++) if (i != fwd && (up < 0 || extent[i] > extent[up])) up = i;
            // align points the longest axis forward with the middle axis across. Its inverse turns
            // the copy so that axis becomes local forward, and the flip tunable rolls it 180°.
            Quaternion align = Quaternion.LookRotation(axis[fwd], Vector3.Cross(axis[fwd], axis[up]));
            Quaternion pose = Quaternion.Euler(0f, 0f,
                Tunables.Of("ballista.mount-flip") >= 0.5f ? 180f : 0f)
                * Quaternion.Inverse(align);
            // The scale brings the longest axis to mount-length, floored at 0.3, times
            // mount-scale. A copy 1.2 long with a length of 0.9 and a scale of 1 gets 0.75.
            float scale = Mathf.Max(0.3f, Tunables.Of("ballista.mount-length"))
                / Mathf.Max(0.05f, extent[fwd])
                * Mathf.Max(0.1f, Tunables.Of("ballista.mount-scale"));
            MountLength = extent[fwd] * scale;
            hold.transform.localRotation = pose;
            hold.transform.localScale = Vector3.one * scale;
            // Shifts the pose so the centre of the posed bounds sits on the root.
            hold.transform.localPosition = -(pose * bounds.center) * scale;

            int thin = 3 - fwd - up;
            float halfHeight = extent[thin] * scale * 0.5f;
            float halfLength = extent[fwd] * scale * 0.5f;

            // sat on the deck, read off the body's own meshes in its own space
            Bounds shape = LocalBounds(body, turret.m_turretBodyArmed != null ? turret.m_turretBodyArmed.transform : body, root.transform);
            // The deck is the top of the body's or armed body's meshes, leaving out the mount
            // itself, or 0.3 when none are found. The mount sits half its height plus mount-up
            // above that deck.
            float deckHigh = shape.size.sqrMagnitude > 0f ? shape.max.y : 0.3f;
            root.transform.localPosition = new Vector3(shape.center.x,
                deckHigh + (halfHeight + Tunables.Of("ballista.mount-up")) / bodyScale,
                shape.center.z + Tunables.Of("ballista.mount-forward") / bodyScale);

            mount = root.transform;
            holder = hold.transform;
            holderHome = holder.localPosition;

            // the bolt leaves from the front of the mounted crossbow
            if (turret.m_eye != null)
                turret.m_eye.transform.position = root.transform.TransformPoint(
                    new Vector3(0f, halfHeight * 0.3f, halfLength + 0.08f));
        }

        // one crossbow, posed the same way as the mounted one, scaled to `length`
        internal static GameObject CrossbowCopy(GameObject prefab, int layer, float length)
        {
            // Uses the same copy and pose as BuildMount, flip included. The copy is returned
            // unparented and scaled only to the given length, and it is null when the prefab has
            // no copyable mesh.
            if (prefab == null) return null;
            Transform src = prefab.transform.Find("attach") ?? prefab.transform;
            var go = new GameObject("PT_CrossbowCopy");
            go.layer = layer;
            var hold = new GameObject("pose"); hold.layer = layer;
            hold.transform.SetParent(go.transform, false);
            Bounds bounds = default; bool any = false;
            void Copy(Renderer r, Mesh mesh, Material[] mats)
            {
                Matrix4x4 m = src.worldToLocalMatrix * r.transform.localToWorldMatrix;
                var c = new GameObject(r.name) { layer = layer };
                c.transform.SetParent(hold.transform, false);
                c.transform.localPosition = m.GetColumn(3);
                c.transform.localRotation = m.rotation;
                c.transform.localScale = m.lossyScale;
                c.AddComponent<MeshFilter>().sharedMesh = mesh;
                Renderer mr = c.AddComponent<MeshRenderer>();
                mr.sharedMaterials = mats;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                Bounds b = mesh.bounds;
                for (int k = 0; k < 8; k++)
                {
                    Vector3 p = m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                        new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1)));
                    if (!any) { bounds = new Bounds(p, Vector3.zero); any = true; }
                    else bounds.Encapsulate(p);
                }
            }
            foreach (var r in src.GetComponentsInChildren<MeshRenderer>(true))
            {
                var mf = r.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null && r.enabled) Copy(r, mf.sharedMesh, r.sharedMaterials);
            }
            foreach (var skin in src.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (skin.sharedMesh != null && skin.enabled) Copy(skin, skin.sharedMesh, skin.sharedMaterials);
            if (!any) { UnityEngine.Object.Destroy(go); return null; }
            Vector3 e = bounds.size;
            Vector3[] axis = { Vector3.right, Vector3.up, Vector3.forward };
            float[] extent = { e.x, e.y, e.z };
            int fwd = 0;
            for (int i = 1; i < 3; i++) if (extent[i] > extent[fwd]) fwd = i;
            int up = -1;
            for (int i = 0; i < 3; i++) if (i != fwd && (up < 0 || extent[i] > extent[up])) up = i;
            Quaternion align = Quaternion.LookRotation(axis[fwd], Vector3.Cross(axis[fwd], axis[up]));
            Quaternion pose = Quaternion.Euler(0f, 0f,
                Tunables.Of("ballista.mount-flip") >= 0.5f ? 180f : 0f)
                * Quaternion.Inverse(align);
            float scale = length / Mathf.Max(0.05f, extent[fwd]);
            hold.transform.localRotation = pose;
            hold.transform.localScale = Vector3.one * scale;
            hold.transform.localPosition = -(pose * bounds.center) * scale;
            return go;
        }

        // The extent of the meshes under `of`, expressed in `space`'s own frame,
        // leaving out anything under `skip`.
        internal static Bounds LocalBounds(Transform space, Transform of, Transform skip)
        {
            Bounds b = default; bool any = false;
            void Add(Transform t, Mesh mesh)
            {
                if (mesh == null || (skip != null && t.IsChildOf(skip))) return;
                Matrix4x4 m = space.worldToLocalMatrix * t.localToWorldMatrix;
                Bounds mb = mesh.bounds;
                for (int k = 0; k < 8; k++)
                {
                    Vector3 p = m.MultiplyPoint3x4(mb.center + Vector3.Scale(mb.extents,
                        new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1)));
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                    else b.Encapsulate(p);
                }
            }
            // With no source or no meshes, the result is default bounds of zero size at the
            // origin.
            if (of == null) return b;
            foreach (var mf in of.GetComponentsInChildren<MeshFilter>(true))
                Add(mf.transform, mf.sharedMesh);
            foreach (var skin in of.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                Add(skin.transform, skin.sharedMesh);
            return b;
        }

        private void Recoil()
        {
            if (holder == null || kick <= 0f) return;
            // The kick falls from 1 to 0 in about a sixth of a second, and squaring it eases the
            // return. At a kick of 0.5, the holder sits 0.035 m back and 0.0075 m up.
            kick = Mathf.Max(0f, kick - Time.deltaTime * 6f);
            float k = kick * kick;
            holder.localPosition = holderHome + Vector3.back * 0.14f * k + Vector3.up * 0.03f * k;
        }

        // ---------------------------------------------------------- hover text

        private string Hover()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(Localization.instance.Localize(piece != null ? piece.m_name : "$piece_turret"));

            // Players other than the builder see whose piece it is. Only the builder sees the bolt
            // count, the rank and the usage hint.
            var p = Player.GetPlayer(Builder);
            if (!BuilderLocal)
                sb.Append("  <color=#9aa5b1>(")
                  .Append(p != null ? p.GetPlayerName() : L.Id("ballista.someone", "another builder"))
                  .Append(")</color>");

            if (snap != null)
            {
                var xb = CrossbowTemplate();
                var bolt = BoltTemplate();

                sb.Append('\n').Append(xb != null ? Localization.instance.Localize(xb.m_shared.m_name) : snap.Crossbow);
                // the quality the crossbow was copied at
                if (snap.Quality > 1) sb.Append(" ★").Append(snap.Quality);
                sb.Append("  ·  ").Append(bolt != null
                    ? Localization.instance.Localize(bolt.m_shared.m_name)
                    : L.Id("ballista.no-kind", "no bolt kind yet"));
                // Counts items in the local inventory that share the bolt's name.
                if (BuilderLocal && bolt != null)
                    sb.Append(": ").Append(
                        Player.m_localPlayer.GetInventory().CountItems(bolt.m_shared.m_name));

                float perShot = bolt != null ? snap.Damage(bolt).GetTotalDamage() : 0f;
                sb.Append('\n').AppendFormat(L.Id("ballista.hover.numbers",
                    "{0:0} damage a shot · {1} shots, {2:0.0}s apart · reload {3:0.0}s"),
                    perShot, snap.Magazine, snap.Interval, snap.Reload);

                sb.Append('\n').AppendFormat(L.Id("ballista.hover.durability", "Durability {0:0}/{1:0}"),
                    Health, MaxHealth);
                if (Constructs.Shown(nview.GetZDO(), out float softNow, out float softMax))
                    sb.Append("  ·  ").AppendFormat(
                        L.Id("ballista.hover.shield", "Rune shield {0:0}/{1:0}"), softNow, softMax);
                // While resting with regeneration, the line shows the mend rate; otherwise it
                // shows the time left before the piece falls apart.
                if (snap.Regen > 0f && Resting)
                    sb.Append("  ·  ").AppendFormat(
                        L.Id("ballista.hover.resting", "resting: restores {0:0.#}% a second"),
                        snap.Regen * 100f);
                else
                    sb.Append("  ·  ").AppendFormat(
                        L.Id("ballista.hover.life", "falls apart in {0:0}s of {1:0.#}s"), SecondsLeft, Lifetime);

                // Shown only when the full-magazine reload is quicker by more than 0.005 s.
                if (snap.ReloadFull > 0f && snap.ReloadFull < snap.Reload - 0.005f)
                    sb.Append('\n').AppendFormat(
                        L.Id("ballista.hover.reload-full", "Magazine begun at full durability: reload {0:0.0}s"),
                        snap.ReloadFull);

                if (BuilderLocal)
                {
                    int rank = Ballista.Rank(this);
                    int limit = Ballista.Limit(Progress.Current?.Stats);
                    if (rank >= 0)
                        sb.AppendFormat(L.Id("ballista.hover.rank", "  ·  ballista {0} of {1}"), rank + 1, limit);
                }
            }

            string line = null;
            switch (CurrentState)
            {
                case State.NoBolts: line = L.Id("ballista.state.nobolts", "Idle: no active bolts"); break;
                case State.BuilderAway: line = L.Id("ballista.state.away", "Idle: its builder is not near"); break;
                case State.OverLimit: line = L.Id("ballista.state.limit", "Idle: over the ballista limit (the newest stand idle first)"); break;
                case State.Broken: line = L.Id("ballista.state.broken", "Broken"); break;
                case State.Unset: line = L.Id("ballista.state.unset", "Not set up"); break;
                case State.Ready:
                    // A ready piece gets a status line only while reloading or while under orders.
                    if (Cooling()) line = L.Id("ballista.state.reload", "Reloading");
                    else if (Forced != null) line = L.Id("ballista.state.ordered", "Ordered target");
                    break;
            }
            if (line != null) sb.Append("\n<color=#FFC34D>").Append(line).Append("</color>");

            if (BuilderLocal)
                sb.Append("\n<color=#9aa5b1>")
                  .Append(L.Id("ballista.hover.how", "Shoots your active bolts from your inventory; activate bolts and it fires again. Its crossbow was copied from your hotbar."))
                  .Append("</color>");

            return Localization.instance.Localize(sb.ToString());
        }

        // ------------------------------------------------------ turret patches

        private static BallistaPiece Of(Turret t) =>
            t != null ? t.GetComponent<BallistaPiece>() : null;

        /// <summary>
        /// Null, players, tamed creatures and minions are never treated as targets.
        /// </summary>
        public static bool Friendly(Character c) =>
            c == null || c is Player || c.IsTamed() || CreatureTags.Minion(c);

        [HarmonyPatch(typeof(Turret), "HasAmmo")]
        private static class HasAmmo
        {
            private static bool Prefix(Turret __instance, ref bool __result)
            {
                var b = Of(__instance);
                if (b == null) return true;
                // its own answer - the stock one looks in the turret's own ammo
                __result = b.Ready();
                return false;
            }
        }

        [HarmonyPatch(typeof(Turret), "IsCoolingDown")]
        private static class Cool
        {
            private static bool Prefix(Turret __instance, ref bool __result)
            {
                var b = Of(__instance);
                if (b == null) return true;
                // not a reload while the turret is only being turned
                __result = aiming != b && b.Cooling();
                return false;
            }
        }

        [HarmonyPatch(typeof(Turret), "GetAmmoItem")]
        private static class AmmoItem
        {
            private static bool Prefix(Turret __instance, ref ItemDrop.ItemData __result)
            {
                var b = Of(__instance);
                if (b == null) return true;
                // The aim-only copy gives the stock turret the real shot speed for its own lead.
                __result = b.AimItem();
                return false;
            }
        }

        [HarmonyPatch(typeof(Turret), "GetAmmoType")]
        private static class AmmoType
        {
            private static bool Prefix(Turret __instance, ref string __result)
            {
                var b = Of(__instance);
                if (b == null) return true;
                // Maps the recorded bolt name to a stock turret bolt name by substring. The checks
                // run in order, with TurretBolt as the fallback.
                string bolt = b.snap?.Bolt ?? "";
                __result =
                    bolt.IndexOf("Wood", StringComparison.OrdinalIgnoreCase) >= 0
                    || bolt.IndexOf("Bone", StringComparison.OrdinalIgnoreCase) >= 0 ? "TurretBoltWood"
                    : bolt.IndexOf("Flametal", StringComparison.OrdinalIgnoreCase) >= 0
                    || bolt.IndexOf("Charred", StringComparison.OrdinalIgnoreCase) >= 0 ? "TurretBoltFlametal"
                    : bolt.IndexOf("Blood", StringComparison.OrdinalIgnoreCase) >= 0 ? "TurretBoltBloodgold"
                    : "TurretBolt";
                return false;
            }
        }

        [HarmonyPatch(typeof(Turret), "UpdateAttack")]
        private static class FireWhenInCone
        {
            private static bool Prefix(Turret __instance)
            {
                var b = Of(__instance);
                if (b == null) return true;
                // Replaces the stock attack step. It fires when there is a living target, or no
                // target but a bird, and the ammo and cooldown checks pass; the aim cone is
                // checked in Shoot.
                Character c = TargetOf(__instance);
                if ((c != null && !c.IsDead()) || (c == null && b.Bird != null))
                {
                    if (__instance.HasAmmo() && !__instance.IsCoolingDown())
                        __instance.ShootProjectile();
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(Turret), "UpdateTurretRotation")]
        private static class IdleSweep
        {
            private static void Prefix(Turret __instance, out bool __state)
            {
                // While this piece has no target, the horizontal angle becomes the scan arc for
                // the rotation update. aiming is set for the duration of the call so the cooldown
                // patch can tell turning apart from firing.
                var b = Of(__instance);
                aiming = b;
                __state = b != null && TargetOf(__instance) == null;
                if (__state) __instance.m_horizontalAngle = Ballista.ScanArc;
            }

            private static void Finalizer(Turret __instance, bool __state)
            {
                // The finalizer runs even if the update throws, so the angle goes back to 180 and
                // aiming is cleared.
                aiming = null;
                if (__state) __instance.m_horizontalAngle = 180f;
            }
        }

        [HarmonyPatch(typeof(Turret), "UpdateTurretRotation")]
        private static class BirdAim
        {
            private static bool Prefix(Turret __instance)
            {
                // Takes over rotation only when there is a bird, no character target, and ammo. On
                // an error it falls back to the stock rotation.
                var b = Of(__instance);
                if (b == null || TargetOf(__instance) != null || b.Bird == null || !__instance.HasAmmo())
                    return true;
                try { b.TurnToBird(); }
                catch (Exception e)
                {
                    Guard.Report("ballista bird aim", e);
                    return true;
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(Turret), "UpdateTarget")]
        private static class BirdPick
        {
            private static void Postfix(Turret __instance, Character ___m_target)
            {
                var b = Of(__instance);
                if (b == null) return;
                try
                {
                    // The bird search runs only on the builder's client, when the piece is ready
                    // and nothing else is targeted; otherwise the cached bird is dropped.
                    if (___m_target == null && b.BuilderLocal && b.Ready()) b.LookForBird(false);
                    else b.DropBird();
                }
                catch (Exception e) { Guard.Report("ballista bird pick", e); }
            }
        }

        [HarmonyPatch(typeof(Turret), "ShootProjectile")]
        private static class ShootIt
        {
            private static bool Prefix(Turret __instance)
            {
                var b = Of(__instance);
                if (b == null) return true;
                // Errors are reported and swallowed so the turret loop keeps running.
                try { b.Shoot(); }
                catch (Exception e) { Guard.Report("ballista shot", e); }
                return false;
            }
        }

        // the ordered target wins while it is in sight
        [HarmonyPatch(typeof(Turret), "UpdateTarget")]
        private static class Order
        {
            private static bool Prefix(Turret __instance, ref Character ___m_target, ZNetView ___m_nview)
            {
                var b = Of(__instance);
                if (b == null) return true;
                Character c = b.Forced;
                // Falls back to the stock search when there is no order, or when the ordered
                // target is friendly, unseen, or the piece is not ready. Otherwise the search is
                // skipped and the order is sent to everyone as the target if it is not already
                // set.
                if (c == null || Friendly(c) || !b.CanSee(c) || !b.Ready()) return true;
                if (___m_target != c)
                    ___m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetTarget", c.GetZDOID());
                return false;
            }
        }

        [HarmonyPatch(typeof(Turret), "Interact")]
        private static class Interact
        {
            private static bool Prefix(Turret __instance, ref bool __result)
            {
                if (Of(__instance) == null) return true;
                // A ballista takes nothing by hand, since its bolts come from the builder's
                // inventory.
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Turret), "UseItem")]
        private static class UseIt
        {
            private static bool Prefix(Turret __instance, ref bool __result)
            {
                if (Of(__instance) == null) return true;
                __result = false;
                return false;
            }
        }

        // retargets quickly once the target is gone
        [HarmonyPatch(typeof(Turret), "UpdateTarget")]
        private static class PickFor
        {
            private static void Prefix(Turret __instance)
            {
                picking = Of(__instance);
                if (picking == null) return;
                // With no living target, the timer is cut to at most RetargetSeconds, so 2 s left
                // becomes 0.2 s.
                Character c = TargetOf(__instance);
                if (c == null || c.IsDead())
                    timerRef(__instance) = Mathf.Min(timerRef(__instance), RetargetSeconds);
            }

            private static void Finalizer()
            {
                // Cleared even if the search throws, so a later search by another caller is not
                // redirected.
                picking = null;
            }
        }

        // the game's search, asked from our eye, with friends swapped for the
        // nearest enemy
        [HarmonyPatch(typeof(BaseAI), "FindClosestCreature")]
        private static class PickEnemy
        {
            private static void Prefix(ref Vector3 __1)
            {
                // The second argument is the search origin, which moves to this piece's sight
                // point.
                if (picking != null) __1 = picking.SightPoint;
            }

            private static void Postfix(ref Character __result)
            {
                // A friendly pick is replaced by NearestEnemy, which may be null.
                if (picking != null && __result != null && Friendly(__result))
                    __result = picking.NearestEnemy();
            }
        }

        [HarmonyPatch(typeof(Turret), "UpdateTarget")]
        private static class EnemiesOnly
        {
            private static void Postfix(Turret __instance, Character ___m_target, ZNetView ___m_nview)
            {
                // After any search, a friendly target left on a ballista is cleared for everyone.
                if (Of(__instance) == null || ___m_target == null || !Friendly(___m_target)
                    || ___m_nview == null || !___m_nview.IsValid()) return;
                ___m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetTarget", ZDOID.None);
            }
        }

        // ---------------------------------------------------- wear and damage

        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        private static class TakesHit
        {
            [HarmonyPriority(Priority.High)]
            private static bool Prefix(WearNTear __instance, HitData hit, bool __runOriginal)
            {
                // Runs early and honours an earlier prefix that skipped the original. Only the
                // builder's client that owns an intact piece answers hits here.
                if (!__runOriginal || hit == null) return __runOriginal;
                var b = __instance.GetComponent<BallistaPiece>();
                if (b == null || b.nview == null || !b.nview.IsValid() || !b.nview.IsOwner()
                    || !b.BuilderLocal || b.Broken) return true;

                Player p = Player.m_localPlayer;
                if (p == null || p.IsDead() || !Constructs.AnswersHits(p, Subject.Ballista)) return true;

                HitData resisted = hit.Clone();
                // Resistance is applied to a copy only to size the hit; the original keeps its raw
                // damage.
                resisted.ApplyResistance(__instance.m_damages, out HitData.DamageModifier _);
                HitData.DamageTypes damage = resisted.m_damage;
                float total = Constructs.Sum(in damage, true);
                if (total <= 0f) return true;

                // If the defences absorb the whole hit it is dropped. Otherwise every damage type
                // is scaled by the remainder, capped by Constructs.Limit, over the resisted total;
                // 100 resisted with 40 left scales the hit to 0.4.
                if (Constructs.Defend(p, Subject.Ballista, b.Defences, hit, ref damage, true, null, out float left))
                    return false;
                hit.m_damage.Modify(Constructs.Limit(left, __instance.m_health, p, Subject.Ballista) / total);
                return true;
            }
        }

        [HarmonyPatch(typeof(Turret), "GetHoverText")]
        private static class HoverIt
        {
            private static void Postfix(Turret __instance, ref string __result)
            {
                var b = Of(__instance);
                if (b == null) return;
                // Replaces the stock hover text; on an error the stock text stays.
                try { __result = b.Hover(); }
                catch (Exception e) { Guard.Report("ballista hover", e); }
            }
        }

        // the durability the record was built with, before the piece reads it
        [HarmonyPatch(typeof(WearNTear), "Awake")]
        private static class Durability
        {
            private static void Prefix(WearNTear __instance)
            {
                if (__instance.GetComponent<BallistaPiece>() == null) return;
                ZDO z = __instance.GetComponent<ZNetView>()?.GetZDO();
                if (z == null) return;
                // A recorded hp wins outright. Otherwise a factor scales the prefab health, so 0.5
                // halves 400 to 200; a factor of 1 or less than or equal to 0 leaves it unchanged.
                float hp = z.GetFloat("pt_bal_hp", 0f);
                if (hp > 0f)
                {
                    __instance.m_health = hp;
                    return;
                }
                float factor = z.GetFloat("pt_bal_hpf", 1f);
                if (factor > 0f && !Mathf.Approximately(factor, 1f))
                    __instance.m_health *= factor;
            }
        }

        [HarmonyPatch(typeof(WearNTear), "Repair")]
        private static class Repair
        {
            private static void Postfix(WearNTear __instance, bool __result)
            {
                // Only a successful repair on a client with a local player raises the event, with
                // that player as the repairer.
                if (!__result || Player.m_localPlayer == null) return;
                var b = __instance.GetComponent<BallistaPiece>();
                if (b == null) return;
                Ballista.RaiseRepaired(b, Player.m_localPlayer);
            }
        }

        [HarmonyPatch(typeof(WearNTear), "Destroy")]
        private static class Broke
        {
            private static void Postfix(WearNTear __instance)
            {
                // A destroyed ballista triggers Refresh(true), unlike the per-frame Refresh(false)
                // called from Update.
                if (__instance.GetComponent<BallistaPiece>() != null) Ballista.Refresh(true);
            }
        }
    }
}
