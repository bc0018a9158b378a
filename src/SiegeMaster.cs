/*
 * Gives the local player's ballistas assembly delays, packing, staggering, repair effects and
 * marked-target salvos. It hooks the Ballista placement, repair, snapshot and shot events and
 * keeps each ballista's state in that ballista's ZDO under hashed keys, so the owner and every
 * client read the same values. A crossbow hit by the local player stores the marked enemy on the
 * player's ZDO, and it may also set staggered next-shot times on ready ballistas. Each fired
 * projectile is mapped to a ShotInfo in a weak table, which the projectile-hit and damage patches
 * use to add salvo damage and ailment build-up. Packing writes a ballista to a string in the
 * player's custom data, and the next "PT_Ballista" placement takes the last packed entry.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

#nullable enable

namespace PassiveTree
{
    // The Siege Master: ballistas that assemble, pack and take orders. A placed ballista needs time to assemble before it shoots;
    // packed ballistas are carried and set up again with their stats. A crossbow hit marks the enemy for every own ballista, and may
    // call a salvo on it. Repairing one may speed up its shots and its ailment build-up, pass the builder's infusion on as runes,
    // or charge its next shot. A heavy blow staggers one, unless it braces.
    public static class SiegeMaster
    {
        public const string Key = "asc-ballista-master";

        /// <summary>
        /// Set in BeforeShot from the charge, then added to the next OnShot's ShotInfo and zeroed
        /// there, so it carries one value from the shot's setup to its projectile.
        /// </summary>
        static float pendingBuild;           // the ailment build-up the charged shot is loaded with
        /// <summary>
        /// Diagnostic copies of the last charged shot's extra elemental damage, build-up and crit
        /// chance, written in BeforeShot.
        /// </summary>
        public static float LastChargeExtra;
        public static float LastChargeBuild;
        public static float LastChargeCrit;
        /// <summary>
        /// Plain string ZDO keys, unlike the hashed ints below: Next holds the earliest shot time
        /// in network milliseconds, and Left holds the shots left in the magazine.
        /// </summary>
        const string Next = "pt_bal_next", Left = "pt_bal_left";
        /// <summary>
        /// Key on the player's ZDO for the marked enemy's ZDOID, read by the Tick patch to find the
        /// mark again.
        /// </summary>
        internal const string KMark = "pov.siege.mk";
        const string RushKey = "siege.rush", RushBuildKey = "siege.rushb", RunesKey = "siege.runes";
        /// <summary>
        /// Null while no progress is loaded, so every caller checks it before reading stats.
        /// </summary>
        static StatSet? S => Progress.Current?.Stats;
        // A tunable this mechanic names.
        static float Knob(string id) => Tunables.Of(id);
        /// <summary>
        /// Subject set for stats that apply to ballistas, used by the work speed, aim speed and
        /// damage lookups.
        /// </summary>
        static Subjects Rows => Subjects.Of(Subject.Ballista).Slotted();
        /// <summary>
        /// Describes a crossbow bolt attack of the player. OnPlaced uses it to read how much the
        /// builder's own crossbow damage is increased.
        /// </summary>
        static Subjects Shot(Player p)
        {
            Subjects shot = Subjects.Fighting(WeaponAffixes.Creation(p, Skills.SkillType.Crossbows, true));
            shot.Add(Subject.Projectile);
            shot.Add(Subject.Bolt);
            shot.Add(Subject.Shooting);
            shot.Add(Subject.Attack);
            return shot;
        }
        /// <summary>
        /// Network time in milliseconds, and 0 without a ZNet instance, so ready and expiry stamps
        /// then compare against zero.
        /// </summary>
        public static long NowMs => ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : 0L;
        /// <summary>
        /// Hashed once with GetStableHashCode so every client derives the same ZDO keys. KBrace
        /// holds a 0..1 bracing share, KInc the damage increase, and KReady the millisecond at
        /// which assembly ends.
        /// </summary>
        internal static readonly int KWork = H("pov.siege.wi"), KBrace = H("pov.siege.br"), KInc = H("pov.siege.inc"), KReady = H("pov.siege.rd");
        internal static readonly int KCharge = H("pov.siege.ch");
        internal static readonly int KRushLook = H("pov.siege.ru"), KRunesLook = H("pov.siege.nu"), KRunesElement = H("pov.siege.ne");
        internal static readonly int KChargeCrit = H("pov.siege.cc"), KChargeCritDmg = H("pov.siege.cd"), KChargeBuild = H("pov.siege.cb");
        /// <summary>
        /// Parallel by index with KChargeExtra: BeforeShot reads slots 0 to 3 as fire, frost,
        /// lightning and poison, in this order.
        /// </summary>
        static readonly Subject[] ChargeElements = { Subject.Fire, Subject.Frost, Subject.Lightning, Subject.Poison };
        internal static readonly int[] KChargeExtra = { H("pov.siege.cx0"), H("pov.siege.cx1"), H("pov.siege.cx2"), H("pov.siege.cx3") };
        /// <summary>
        /// Millisecond expiry of the mark on the player's ZDO; 0 means no mark is active.
        /// </summary>
        internal static readonly int KMarkUntil = H("pov.siege.mt");

        // telemetry
        public static int Placed, Shots, Marks, Ordered, Salvos, SalvoHits, Staggers, Braced, Packs, Unpacks, Repairs, RushGiven, RunesGiven, ChargesGiven, ChargesRefused, ChargedShots, RunedShots;
        public static int Credited, JerksSeen; // blows credited to a ballista's builder / jerks a ballista answered
        /// <summary>
        /// Holds either the size and spacing of the last salvo or the states and distances of the
        /// own ballistas that were skipped.
        /// </summary>
        public static string LastSalvo = "";
        public static string LastTargetNote = "";
        public static float LastReady, LastStaggerDelay, LastKnock, LastCharge, LastHitBuild, LastRunes, LastShotFire, LastInterval, LastTurn, LastChargeFactor, LastRushInterval;
        public static int RushedShots;
        public static int TargetHits;
        public static float LastTargetSent, LastTargetLost;

        /// <summary>
        /// Keeps Hook from adding its handlers again when the player spawns more than once.
        /// </summary>
        static bool hooked;
        /// <summary>
        /// Set by the Arm prefix or ArmUnpack, and cleared by Arm's finalizer, by OnPlaced and by
        /// Reset.
        /// </summary>
        static bool unpackNext;                    // a placement is in flight and a packed ballista waits
        /// <summary>
        /// The last 32 shot times in Time.time, trimmed from the front in OnShot.
        /// </summary>
        public static readonly List<float> ShotTimes = new List<float>();
        /// <summary>
        /// Used as a stack: OnPlaced takes the last element. Each change is mirrored into the
        /// player's custom data through SavePacked.
        /// </summary>
        public static readonly List<PackedBallista> Packed = new List<PackedBallista>();
        /// <summary>
        /// A ballista's snapshot plus the ZDO values it had when packed (health, work, brace,
        /// damage increase, charge, seconds until its next shot, shots left), which Apply writes
        /// back.
        /// </summary>
        public sealed class PackedBallista
        {
            public Ballista.Snapshot Snap = null!;
            public float Health, Work, Brace, Inc, Charge, NextLeft;
            public int ShotsLeft;

            /// <summary>
            /// Decode accepts versions 1 to 3. Durability and Lifetime are read only from version 2
            /// on, and ReloadFull, Regen and Ailments only from version 3, each at the end of the
            /// stream.
            /// </summary>
            const int Version = 3;

            /// <summary>
            /// Writes the fields in a fixed order that Decode reads back in the same order. Null
            /// strings are written as "", and the result is base64 text.
            /// </summary>
            public string Encode()
            {
                ZPackage pkg = new ZPackage();
                var s = Snap;
                pkg.Write(Version);
                pkg.Write(s.Crossbow ?? "");
                pkg.Write(s.Quality); pkg.Write(s.Variant);
                pkg.Write(s.Base.Length);
                // Base and Factor are written as pairs after their count, so Decode can read any
                // count.
                for (int i = 0; i < s.Base.Length; i++) { pkg.Write(s.Base[i]); pkg.Write(s.Factor[i]); }
                pkg.Write(s.Interval); pkg.Write(s.Reload); pkg.Write(s.Range); pkg.Write(s.TurnRate);
                pkg.Write(s.Save); pkg.Write(s.HealthFactor); pkg.Write(s.Push); pkg.Write(s.Stagger);
                pkg.Write(s.Backstab); pkg.Write(s.Accuracy); pkg.Write(s.SpeedFactor); pkg.Write(s.Magazine);
                pkg.Write(s.ShareDamage); pkg.Write(s.ShareFireRate); pkg.Write(s.ShareReload);
                pkg.Write(s.Bolt ?? "");
                pkg.Write(s.PlacedAt);
                pkg.Write(Health); pkg.Write(Work); pkg.Write(Brace); pkg.Write(Inc); pkg.Write(Charge); pkg.Write(NextLeft); pkg.Write(ShotsLeft);
                pkg.Write(s.Durability); pkg.Write(s.Lifetime);
                pkg.Write(s.ReloadFull); pkg.Write(s.Regen);
                pkg.Write(Ballista.Snapshot.PackAilments(s.Ailments));
                return pkg.GetBase64();
            }
            /// <summary>
            /// Returns null for a version outside 1 to 3 or on any read failure, so a damaged entry
            /// is dropped instead of stopping the load.
            /// </summary>
            public static PackedBallista? Decode(string b64)
            {
                try
                {
                    ZPackage pkg = new ZPackage(b64);
                    int v = pkg.ReadInt(); if (v < 1 || v > Version) return null;
                    var s = new Ballista.Snapshot();
                    s.Crossbow = pkg.ReadString();
                    s.Quality = pkg.ReadInt(); s.Variant = pkg.ReadInt();
                    // The stored count may differ from Base.Length. Extra pairs are still read so
                    // later fields stay aligned, and missing ones keep their defaults. For
                    // example, n = 5 with Base.Length 4 reads five pairs and keeps four.
                    int n = pkg.ReadInt();
                    for (int i = 0; i < n; i++)
                    {
                        float a = pkg.ReadSingle(), f = pkg.ReadSingle();
                        if (i < s.Base.Length) { s.Base[i] = a; s.Factor[i] = f; }
                    }
                    s.Interval = pkg.ReadSingle(); s.Reload = pkg.ReadSingle(); s.Range = pkg.ReadSingle(); s.TurnRate = pkg.ReadSingle();
                    s.Save = pkg.ReadSingle(); s.HealthFactor = pkg.ReadSingle(); s.Push = pkg.ReadSingle(); s.Stagger = pkg.ReadSingle();
                    s.Backstab = pkg.ReadSingle(); s.Accuracy = pkg.ReadSingle(); s.SpeedFactor = pkg.ReadSingle(); s.Magazine = pkg.ReadInt();
                    s.ShareDamage = pkg.ReadSingle(); s.ShareFireRate = pkg.ReadSingle(); s.ShareReload = pkg.ReadSingle();
                    s.Bolt = pkg.ReadString();
                    s.PlacedAt = pkg.ReadLong();
                    // The runtime values follow PlacedAt in Encode, so they are read before the
                    // version-gated fields.
                    var p = new PackedBallista { Snap = s, Health = pkg.ReadSingle(), Work = pkg.ReadSingle(), Brace = pkg.ReadSingle(),
                        Inc = pkg.ReadSingle(), Charge = pkg.ReadSingle(), NextLeft = pkg.ReadSingle(), ShotsLeft = pkg.ReadInt() };
                    if (v >= 2) { s.Durability = pkg.ReadSingle(); s.Lifetime = pkg.ReadSingle(); }
                    if (v >= 3) { s.ReloadFull = pkg.ReadSingle(); s.Regen = pkg.ReadSingle(); s.Ailments = Ballista.Snapshot.UnpackAilments(pkg.ReadString()); }
                    return p;
                }
                catch { return null; }
            }

            // Write the packed stats onto the freshly placed ballista; its health is capped by its full durability, and it
            // needs the transfer time (or the wait it still had) before it shoots.
            public void Apply(BallistaPiece b, ZDO z, long now)
            {
                // A placement time already on the new ZDO takes precedence over the packed one.
                long placedAt = z.GetLong("pt_bal_t", Snap.PlacedAt);
                var snap = Snap; snap.PlacedAt = placedAt;
                snap.Write(z);
                var w = b.GetComponent<WearNTear>();
                // The base health comes from the ballista prefab, then from this piece, then falls
                // back to 1.
                float payload = Ballista.PiecePrefab != null ? Ballista.PiecePrefab.GetComponent<WearNTear>().m_health
                    : w != null ? w.m_health : 1f;
                // A positive Durability is used as is. Otherwise the base health is scaled by
                // HealthFactor, floored at 0.1: a base of 400 with HealthFactor 1.5 gives 600.
                float full = snap.Durability > 0f ? snap.Durability : payload * Mathf.Max(0.1f, snap.HealthFactor);
                if (w != null) w.m_health = full;
                // Health is clamped to 1..full, so a packed ballista never comes back at zero or
                // above its new maximum.
                z.Set(ZDOVars.s_health, Mathf.Clamp(Health, 1f, full));
                z.Set("pt_bal_drain", now);
                // Clamped to at least one shot: ShotsLeft 0 with Magazine 6 stores 1.
                z.Set(Left, Mathf.Clamp(ShotsLeft, 1, Mathf.Max(1, snap.Magazine)));
                z.Set(SiegeMaster.KWork, Work);
                z.Set(SiegeMaster.KBrace, Brace);
                z.Set(SiegeMaster.KInc, Inc);
                // A zero charge leaves the key as it was on the new ZDO.
                if (Charge > 0f)
                    z.Set(SiegeMaster.KCharge, Charge);
                // The transfer time is divided by 1 + work, with the divisor floored at 0.1, and
                // the result is never shorter than the wait that was left. Transfer 6 s with work
                // 0.5 gives 4 s; a NextLeft of 5 s raises it to 5 s.
                float wait = Mathf.Max(Mathf.Max(0f, Knob("siege.transfer-seconds")) / Mathf.Max(0.1f, 1f + Work), NextLeft);
                long ready = now + (long)(wait * 1000f);
                z.Set(SiegeMaster.KReady, ready);
                // Next is set directly rather than through PushNext, so the packed wait replaces
                // any later value.
                z.Set(Next, ready);
                SiegeMaster.LastReady = wait;
            }
        }
        /// <summary>
        /// Custom-data key for the packed list; entries are joined with '|' and restored by
        /// LoadPacked.
        /// </summary>
        const string PackedKey = "pov.siege.packed";
        /// <summary>
        /// Replaces the in-memory list with what the player's custom data holds. Undecodable
        /// entries are skipped, so the next SavePacked drops them.
        /// </summary>
        static void LoadPacked(Player? p)
        {
            Packed.Clear();
            if (p == null || !p.m_customData.TryGetValue(PackedKey, out string v) || string.IsNullOrEmpty(v)) return;
            foreach (string part in v.Split('|'))
            {
                var one = PackedBallista.Decode(part);
                if (one != null) Packed.Add(one);
            }
        }
        /// <summary>
        /// Removes the key when nothing is packed, so an empty pack leaves no entry behind.
        /// </summary>
        static void SavePacked(Player? p)
        {
            if (p == null) return;
            if (Packed.Count == 0) { p.m_customData.Remove(PackedKey); return; }
            var list = new List<string>();
            foreach (var one in Packed) list.Add(one.Encode());
            p.m_customData[PackedKey] = string.Join("|", list);
        }
        // A ballista placed while some are packed is opened from the pack rather than built.
        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        static class Arm
        {
            /// <summary>
            /// Harmony applies this patch unconditionally.
            /// </summary>
            static bool Prepare() { return true; }
            /// <summary>
            /// Runs after other prefixes. Only the local player placing "PT_Ballista" with
            /// something packed sets the flag, and the finalizer clears it even when the placement
            /// throws. OnPlaced therefore sees the flag only during this call.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            static void Prefix(Player __instance, Piece piece) { if (__instance == Player.m_localPlayer && piece != null && piece.gameObject.name == "PT_Ballista") unpackNext = Packed.Count > 0; }
            static void Finalizer() { unpackNext = false; }
        }
        /// <summary>
        /// Sets the same flag outside TryPlacePiece. It stays set until OnPlaced, Reset or the next
        /// Arm finalizer clears it.
        /// </summary>
        internal static void ArmUnpack() { unpackNext = Packed.Count > 0; }
        // Pack an owned ballista: the next one you place is this one, its stats and its own bolt in it
        internal static bool PackOwn(Player p, BallistaPiece b)
        {
            // Returns false without a ZDO or snapshot, and the Pack patch then lets the removal go
            // ahead. NextLeft turns the milliseconds until Next into seconds, floored at 0. A
            // missing Left counts as a full magazine.
            ZDO? z = Zdo(b);
            if (z == null || b.Snapshot == null) return false;
            long now = NowMs;
            var one = new PackedBallista
            {
                Snap = b.Snapshot, Health = b.Health,
                Work = z.GetFloat(KWork), Brace = z.GetFloat(KBrace), Inc = z.GetFloat(KInc), Charge = z.GetFloat(KCharge),
                NextLeft = Mathf.Max(0f, (z.GetLong(Next) - now) / 1000f),
                ShotsLeft = z.GetInt(Left, b.Snapshot.Magazine)
            };
            Packed.Add(one);
            SavePacked(p); // survives a crash or a death
            Packs++;
            Link.Count("asc.siege.pack");
            // the owner of the ballista takes it down
            b.Turret.m_nview.InvokeRPC(PackRpc);
            SiegeFx.Play(SiegeFx.Cue.Pack, Eye(b), Vector3.up);
            p.Message(MessageHud.MessageType.TopLeft, string.Format(L.Id("siege.packed", "Ballista packed: set up a ballista to raise it again ({0} packed)"), Packed.Count));
            ShowPacked(p);
            return true;
        }
        const string PackRpc = "PT_SiegePack";
        // the owner's half: the ballista is taken down
        static void PackHere(BallistaPiece b)
        {
            // Only the owner removes the piece. The packing flag makes the Pack prefix let this
            // Remove through instead of packing again, and the finally block clears it even if
            // Remove throws.
            var w = b != null ? b.GetComponent<WearNTear>() : null;
            if (w == null || b!.Turret == null || !b.Turret.m_nview.IsOwner()) return;
            packing = true;
            try { w.Remove(true); } finally { packing = false; }
        }
        /// <summary>
        /// Shows a persistent status with the packed count and hides it when the count reaches 0.
        /// </summary>
        static void ShowPacked(Player? p)
        {
            int n = Packed.Count;
            if (n == 0) { TimedStatus.Hide("SiegePacked"); return; }
            TimedStatus.Show("SiegePacked", "Field Forge", "Packed ballistas: the next ballista you set up is one of them.", "v2:asc-node-ballista-transfer", 0, false, n.ToString(), persistent: true, source: StatusIcons.Stats(Stat.FieldForge));
        }
        /// <summary>
        /// Keyed weakly by projectile, so an entry goes away with its projectile. It carries the
        /// builder's ballista, the build-up and any salvo target to the hit.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Projectile, ShotInfo> shots = new System.Runtime.CompilerServices.ConditionalWeakTable<Projectile, ShotInfo>();
        /// <summary>
        /// One Salvo per ballista, created on first use in MarkIt and kept while the ballista
        /// object lives.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<BallistaPiece, Salvo> salvo = new System.Runtime.CompilerServices.ConditionalWeakTable<BallistaPiece, Salvo>();
        /// <summary>
        /// Reused list of ballistas lined up by MarkIt, cleared on each salvo.
        /// </summary>
        static readonly List<BallistaPiece> line = new List<BallistaPiece>();
        /// <summary>
        /// Buffer for Blocker's raycast, which records at most 16 hits.
        /// </summary>
        static readonly RaycastHit[] hits = new RaycastHit[16];

        /// <summary>
        /// Registers the snapshot and shot hooks and the placed, repaired and shot events only
        /// once.
        /// </summary>
        static void Hook()
        {
            if (hooked) return;
            hooked = true;
            Ballista.SnapshotHooks.Add(OnSnapshot);
            Ballista.ShotHooks.Add(BeforeShot);
            Ballista.Placed += OnPlaced;
            Ballista.Repaired += OnRepaired;
            Ballista.Shot += OnShot;
        }
        // the turning of the ballista follows the tree's aim speed
        static void OnSnapshot(Ballista.Snapshot snap, Player p, ItemDrop.ItemData? xbow)
        {
            // Scales the snapshot's turn rate by the tree's aim speed for ballistas and keeps the
            // result for diagnostics.
            var s = S;
            if (s == null) return;
            snap.TurnRate = s.Apply(Stat.AimSpeedPct, snap.TurnRate, Rows);
            LastTurn = snap.TurnRate;
        }

        // A fresh ballista either opens the last packed one, or starts assembling with the builder's work speed, bracing and damage.
        static void OnPlaced(BallistaPiece b, Player p)
        {
            ZDO? z = Zdo(b);
            if (z == null) return;
            var s = S;
            long now = NowMs;
            // This branch returns early, so an unpacked ballista keeps its stored work, brace and
            // damage increase rather than the builder's current ones.
            if (unpackNext && Packed.Count > 0)
            {
                unpackNext = false;
                var p0 = Packed[Packed.Count - 1];
                Packed.RemoveAt(Packed.Count - 1);
                SavePacked(p);
                p0.Apply(b, z, now);
                Unpacks++;
                Link.Count("asc.siege.unpack");
                SiegeFx.Play(SiegeFx.Cue.Unpack, b.transform.position + Vector3.up * 0.6f, Vector3.up);
                p.Message(MessageHud.MessageType.TopLeft, string.Format(L.Id("siege.unpacked", "Ballista unpacked ({0} still packed)"), Packed.Count));
                return;
            }
            unpackNext = false;
            // Without stats the work speed is 0, so assembly takes the full configured time.
            float work = s != null ? s.Get(Stat.WorkSpeedPct, Rows) : 0f;
            float brace = 0f;
            if (s != null && s.Has(Stat.IronFooting))
            {
                // Only the health factor above 1 plus the build durability bonus counts, floored
                // at 0. HealthFactor 1.2 with a bonus of 0.3 gives 0.5, and the brace is then
                // clamped between 0 and brace-max, itself limited to 0..1.
                float strong = Mathf.Max(0f, (b.Snapshot?.HealthFactor ?? 1f) - 1f + s.Get(Stat.BuildDurabilityPct));
                brace = Mathf.Clamp(Knob("siege.brace-base") + Knob("siege.brace-per-durability") * strong, 0f, Mathf.Clamp01(Knob("siege.brace-max")));
            }
            // the builder's own crossbow damage, in the share the ballista takes of it
            float share = b.Snapshot?.ShareDamage ?? 0f;
            // The crossbow increase counts at the ballista's share, and the ballista increase
            // counts in full. A share of 0.5, crossbow +0.4 and ballista +0.2 give 0.4.
            float inc = s != null ? share * s.Get(Stat.DamagePct, Shot(p)) + s.Get(Stat.DamagePct, Rows) : 0f;
            z.Set(KWork, work);
            z.Set(KBrace, brace);
            z.Set(KInc, inc);
            // Assembly seconds are divided by 1 + work, with the divisor floored at 0.1: 10 s with
            // work 0.25 gives 8 s.
            float rest = Mathf.Max(0f, Knob("siege.assemble-seconds")) / Mathf.Max(0.1f, 1f + work);
            long ready = now + (long)(rest * 1000f);
            z.Set(KReady, ready);
            // Only moves the next shot later, so a Next already beyond the ready time stays.
            PushNext(z, ready);
            LastReady = rest;
            Placed++;
            Link.Count("asc.siege.place");
            SiegeFx.Play(SiegeFx.Cue.Placed, Eye(b), Vector3.up);
        }

        /// <summary>
        /// Falls back from the turret's eye to a point 1 m above the piece, then to the world
        /// origin.
        /// </summary>
        static Vector3 Eye(BallistaPiece b) => b?.Turret?.m_eye != null ? b.Turret.m_eye.transform.position : b != null ? b.transform.position + Vector3.up : Vector3.zero;
        /// <summary>
        /// Null unless the turret has a valid network view; every caller checks for null.
        /// </summary>
        static ZDO? Zdo(BallistaPiece b)
        {
            var nv = b?.Turret != null ? b.Turret.m_nview : null;
            return nv != null && nv.IsValid() ? nv.GetZDO() : null;
        }
        // the next shot never comes earlier than this
        static void PushNext(ZDO z, long at)
        {
            // Ignores a null ZDO; a missing Next reads as 0, so any real time is later.
            if (z != null && z.GetLong(Next) < at)
                z.Set(Next, at);
        }

        // built by the local player
        static bool Mine(BallistaPiece b)
        {
            // True when the local player's ID matches the ballista's builder.
            var p = Player.m_localPlayer;
            return b != null && p != null && b.Builder == p.GetPlayerID();
        }
        /// <summary>
        /// Called on the ballista's owner after it takes damage. The base threshold is
        /// stagger-share of full health (at least 0.001), and bracing raises it by dividing by 1 -
        /// brace, with brace capped at 0.95.
        /// </summary>
        internal static void Stagger(BallistaPiece b, WearNTear w, float damage)
        {
            ZDO? z = Zdo(b);
            float max = w.m_health;
            if (z == null || max <= 0f || b.Health <= 0f) return;
            float part = Mathf.Max(0.001f, Knob("siege.stagger-share"));
            float brace = Mathf.Clamp(z.GetFloat(KBrace), 0f, 0.95f);
            // only a blow of a big enough share of the ballista's health staggers it
            bool shapeOver = damage >= max * part;
            if (!shapeOver) return;
            // Blows between the two thresholds are braced. With 1000 health, share 0.2 and brace
            // 0.5, a blow of 200 to 399 is braced and one of 400 or more staggers.
            if (damage < max * part / Mathf.Max(0.05f, 1f - brace))
            {
                Braced++;
                if (Mine(b)) Link.Count("asc.siege.braced");
                SiegeFx.Play(SiegeFx.Cue.Braced, Eye(b), Vector3.up);
                return; // the bracing holds: the aim stays undisturbed
            }
            // Both the delay and the turret jerk shrink by 1 - brace, and the jerk direction is a
            // coin flip: a 2 s delay with brace 0.5 becomes 1 s.
            float delay = Mathf.Max(0f, Knob("siege.stagger-delay")) * (1f - brace);
            float knock = Knob("siege.stagger-knock") * (1f - brace) * (Random.value < 0.5f ? -1f : 1f);
            PushNext(z, NowMs + (long)(delay * 1000f));
            Staggers++;
            if (Mine(b)) Link.Count("asc.siege.stagger");
            LastStaggerDelay = delay;
            LastKnock = Mathf.Abs(knock);
            // every copy of the ballista shows the jerk
            b.Turret.m_nview.InvokeRPC(ZNetView.Everybody, JerkRpc, knock);
            SiegeFx.Play(SiegeFx.Cue.Stagger, Eye(b), Vector3.up);
        }
        const string JerkRpc = "PT_SiegeJerk";

        /// <summary>
        /// Stable hash, so keys built from these strings agree across clients.
        /// </summary>
        static int H(string s) => s.GetStableHashCode();

        // A repair by the builder may fit the mounts: rapid work, runes out of the builder's infusion, or a charged next shot.
        static void OnRepaired(BallistaPiece b, Player p)
        {
            // Every repair delays the next shot by repair-pause. Only the builder's own repair,
            // with stats loaded, goes on to the mounts, and each mount is scaled by one shared
            // factor.
            ZDO? z = Zdo(b);
            if (z == null) return;
            Repairs++;
            if (Mine(b)) Link.Count("asc.siege.repair");
            long now = NowMs;
            PushNext(z, now + (long)(Mathf.Max(0f, Knob("siege.repair-pause")) * 1000f));
            SiegeFx.Play(SiegeFx.Cue.Repair, b.transform.position + Vector3.up * 0.7f, Vector3.up);
            // only the builder's own repair carries his mounts
            var s = S;
            if (s == null || !Mine(b)) return;
            // One plus the repair effectiveness, floored at 0: +0.3 scales every mount by 1.3.
            float scale = Mathf.Max(0f, 1f + s.Get(Stat.EffectivenessPct, Subjects.Of(Subject.Repair, Subject.Ballista).Slotted()));
            Vector3 at = Eye(b);
            if (s.Has(Stat.RatchetBlow))
            {
                // Ratchet Strike - this ballista shoots and builds up ailments faster for a while
                float r = Mathf.Max(0f, Knob("siege.rush-seconds"));
                // Both buffs last the same time. OnShot reads RushKey for the shorter wait, and
                // RushBuildKey for the projectile's build-up.
                b.SendBuff(RushKey, r, Knob("siege.rush-firerate") * scale);
                b.SendBuff(RushBuildKey, r, Knob("siege.rush-buildup") * scale);
                // This stamp drives only the light and the hover line; the buff itself comes from
                // SendBuff.
                z.Set(KRushLook, now + (long)(r * 1000f));
                RushGiven++;
                Link.Count("asc.siege.repair.rush");
                SiegeFx.Play(SiegeFx.Cue.RepairRush, at, Vector3.up);
                TimedStatus.Show("SiegeRatchet", "Ratchet Strike", "The repaired ballista shoots faster and builds up ailments faster.", "v2:asc-node-ballista-repair-rush", r, false, persistent: false, source: StatusIcons.Stats(Stat.RatchetBlow));
            }
            if (s.Has(Stat.FrameRunes))
            {
                float carry = Mathf.Max(0f, Knob("siege.runes-share")) * scale, seconds = Mathf.Max(0f, Knob("siege.runes-seconds"));
                float sum = 0f;
                int peak = 0; float peakShare = 0f;
                // Covers ground types 0 to 4, and each is sent even when zero, with a duration of
                // 0. BeforeShot adds slots 0 to 3 as fire, frost, lightning and poison, and slot 4
                // as pierce. A strict > keeps the first index on a tie.
                for (int g = 0; g < 5; g++)
                {
                    float v = Infusion.BonusOf((GroundType)g) * carry;
                    sum += v;
                    b.SendBuff($"{RunesKey}{g}", v > 0f ? seconds : 0f, v);
                    if (v > peakShare) { peakShare = v; peak = g; }
                }
                // With no infusion at all nothing is stamped, and the player gets a message
                // instead.
                if (sum > 0f)
                {
                    RunesGiven++;
                    Link.Count("asc.siege.repair.rune");
                    LastRunes = sum;
                    z.Set(KRunesLook, now + (long)(seconds * 1000f));
                    z.Set(KRunesElement, peak);
                    SiegeFx.Play(SiegeFx.Cue.RepairRunes, at, Vector3.up, 1f, peak);
                    TimedStatus.Show("SiegeRunes", "Runes on the Frame", "The repaired ballista's shots carry your infusion.", "v2:asc-node-ballista-repair-infusion", seconds, false, persistent: false, source: StatusIcons.Stats(Stat.FrameRunes));
                }
                else p.Message(MessageHud.MessageType.TopLeft, L.Id("siege.no-infusion", "Runes on the Frame: you carry no infusion to pass on"));
            }
            // Wound to the Limit - charges the next shot, unless it is already charged or the player's cooldown still runs
            if (s.Has(Stat.TautCharge))
            {
                // A charge is refused while the previous one is unspent or the per-client cooldown
                // runs. Because this is the last block, the return skips nothing else.
                if (z.GetFloat(KCharge) > 0f || Time.timeAsDouble < chargeNext)
                {
                    ChargesRefused++;
                    return;
                }
                // A flat 0.25 plus the charged-attack damage bonus, times scale: 0.15 with scale
                // 1.2 gives 0.48.
                float added = (0.25f + s.Get(Stat.DamagePct, Subjects.Of(Subject.ChargedAttack).Slotted())) * scale;
                z.Set(KCharge, added);
                LastCharge = added;
                ChargesGiven++;
                Link.Count("asc.siege.charge.give");
                var chargedName = Subjects.Of(Subject.ChargedAttack).Require(Subject.ChargedAttack, Subject.None);
                // For each element, the share of physical damage gained as that element on a
                // charged attack, stored in the matching KChargeExtra slot.
                for (int i = 0; i < ChargeElements.Length; i++)
                    z.Set(KChargeExtra[i], s.Get(Stat.GainAsExtra, Subjects.Of(Subject.ChargedAttack, Subject.Physical, ChargeElements[i]).Require(Subject.ChargedAttack, Subject.None)) * scale);
                z.Set(KChargeCrit, s.Get(Stat.CritChance, chargedName) * scale);
                z.Set(KChargeCritDmg, s.Get(Stat.CritDamagePct, chargedName) * scale);
                z.Set(KChargeBuild, s.Get(Stat.AilmentBuildPct, chargedName) * scale);
                // chargeNext is a single value per client, so the cooldown covers all of this
                // player's ballistas together.
                chargeNext = Time.timeAsDouble + Mathf.Max(0f, Knob("siege.charge-cooldown"));
                SiegeFx.Play(SiegeFx.Cue.RepairCharge, at, Vector3.up);
                TimedStatus.Show("SiegeCharge", "Wound to the Limit", "A repair can charge a ballista again when this ends.", "v2:asc-node-ballista-repair-charge", Knob("siege.charge-cooldown"), false, persistent: false, source: StatusIcons.Stats(Stat.TautCharge));
            }
        }
        /// <summary>
        /// Measured on the local Time.timeAsDouble clock, unlike the network millisecond stamps in
        /// the ZDO.
        /// </summary>
        static double chargeNext;
        /// <summary>
        /// Changes the shot's HitData before it leaves. A charge is used up by one shot: it and
        /// every extra it carries are zeroed here.
        /// </summary>
        static void BeforeShot(BallistaPiece b, HitData hd)
        {
            ZDO? z = Zdo(b);
            if (z == null || hd == null) return;
            float charge = z.GetFloat(KCharge);
            if (charge > 0f)
            {
                float inc = z.GetFloat(KInc);
                // the charge is added to the ballista's own damage increase
                float factor = Mathf.Max(0f, 1f + inc + charge) / Mathf.Max(0.05f, 1f + inc);
                hd.m_damage.Modify(factor);
                z.Set(KCharge, 0f);
                ChargedShots++;
                if (Mine(b)) Link.Count("asc.siege.charge.shot");
                LastChargeFactor = factor;
                // part of the physical damage is gained as extra elemental damage
                float wound = hd.m_damage.m_blunt + hd.m_damage.m_slash + hd.m_damage.m_pierce;
                float fe = z.GetFloat(KChargeExtra[0]), fr = z.GetFloat(KChargeExtra[1]), fl = z.GetFloat(KChargeExtra[2]), fp = z.GetFloat(KChargeExtra[3]);
                hd.m_damage.m_fire += wound * fe;
                hd.m_damage.m_frost += wound * fr;
                hd.m_damage.m_lightning += wound * fl;
                hd.m_damage.m_poison += wound * fp;
                LastChargeExtra = wound * (fe + fr + fl + fp);
                foreach (int slot in KChargeExtra) z.Set(slot, 0f);
                // the crit is rolled here; the extra ailment build-up rides the projectile to the hit
                LastChargeCrit = z.GetFloat(KChargeCrit);
                // The crit multiplier is 1.5 plus the crit damage bonus, never below 1: +0.3 gives
                // ×1.8.
                if (LastChargeCrit > 0f && Random.value < LastChargeCrit)
                    hd.m_damage.Modify(Mathf.Max(1f, 1.5f + z.GetFloat(KChargeCritDmg)));
                // The build-up cannot travel on the HitData, so it is passed to OnShot through
                // pendingBuild.
                pendingBuild = z.GetFloat(KChargeBuild);
                LastChargeBuild = pendingBuild;
                z.Set(KChargeCrit, 0f);
                z.Set(KChargeCritDmg, 0f);
                z.Set(KChargeBuild, 0f);
                SiegeFx.Play(SiegeFx.Cue.ChargedShot, Eye(b), b.Turret.m_eye.transform.forward);
            }
            // the runes add their elements to every shot while they last
            float fire = b.Buff(RunesKey + 0), frost = b.Buff(RunesKey + 1), lightning = b.Buff(RunesKey + 2), poison = b.Buff(RunesKey + 3), spirit = b.Buff(RunesKey + 4);
            if (fire + frost + lightning + poison + spirit > 0f)
            {
                hd.m_damage.m_fire += fire; hd.m_damage.m_frost += frost; hd.m_damage.m_lightning += lightning; hd.m_damage.m_poison += poison; hd.m_damage.m_pierce += spirit;
                RunedShots++;
                LastShotFire = hd.m_damage.m_fire;
                SiegeFx.Play(SiegeFx.Cue.RunedShot, Eye(b), b.Turret.m_eye.transform.forward, 1f, z.GetInt(KRunesElement));
            }
            else
                LastShotFire = hd.m_damage.m_fire;
        }
        // After a shot: a rapid strike shortens the wait for the next one (not a reload), and the projectile is remembered with
        // its ailment build-up and, inside a salvo, its target.
        static void OnShot(BallistaPiece b, Projectile pr, HitData hd)
        {
            // Counts every shot and trims ShotTimes to 32. A rapid strike only changes the wait
            // between shots, and the projectile gets its ShotInfo only when it exists.
            ZDO? z = Zdo(b);
            if (z == null) return;
            Shots++;
            if (Mine(b)) Link.Count("asc.siege.shot");
            ShotTimes.Add(Time.time);
            if (ShotTimes.Count > 32) ShotTimes.RemoveAt(0);
            var snap = b.Snapshot;
            long now = NowMs;
            float rush = b.Buff(RushKey);
            // reloads is true when Left is not below Magazine (a missing Left counts as full).
            // Only waits that are not reloads are shortened.
            bool reloads = snap != null && !(z.GetInt(Left, snap.Magazine) < snap.Magazine);
            if (rush > 0f && snap != null && !reloads)
            {
                float baseInterval = BaseInterval(snap);
                float now2 = baseInterval / Mathf.Max(0.05f, snap.Interval);
                // Since snap.Interval × now2 equals the base interval, net = base / (now2 + rush).
                // With base 2 s, Interval 2 s and rush 0.5, net = 2 / 1.5 ≈ 1.33 s.
                float net = snap.Interval * now2 / Mathf.Max(0.05f, now2 + rush);
                // Set directly, so the shortened wait replaces whatever Next held.
                z.Set(Next, now + (long)(net * 1000f));
                LastInterval = net;
                LastRushInterval = net;
                RushedShots++;
            }
            else if (snap != null) LastInterval = reloads ? snap.Reload : snap.Interval;
            if (pr == null) return;
            // The build-up adds the rapid-strike buff and any charged-shot build-up; pendingBuild
            // is cleared so it rides only this projectile.
            var info = new ShotInfo { B = b, Build = b.Buff(RushBuildKey) + pendingBuild };
            pendingBuild = 0f;
            // The salvo target is attached only while the turret is aiming at it and this
            // ballista's boosted salvo hit has not landed yet.
            if (salvo.TryGetValue(b, out Salvo sv) && sv.Target != null && b.Turret.m_target == sv.Target && sv.HitDone != sv.Stamp)
            {
                info.Target = sv.Target;
                info.Stamp = sv.Stamp;
            }
            // ConditionalWeakTable.Add throws on an existing key, so any earlier entry is removed
            // first.
            shots.Remove(pr);
            shots.Add(pr, info);
        }
        /// <summary>
        /// Stamp 0 and a null Target mark a shot that is not part of a salvo.
        /// </summary>
        public sealed class ShotInfo { public BallistaPiece B = null!; public float Build; public Character? Target; public long Stamp; }
        // the crossbow's own reload, scaled to a ballista's shot interval
        static float BaseInterval(Ballista.Snapshot snap)
        {
            // Uses the crossbow prefab's reload time, or 3.5 s when it has none, times
            // ballista.interval-share and floored at 0.15. 2.5 s with a share of 0.8 gives 2 s.
            const float fallback = 3.5f;
            float ownReload = ObjectDB.instance?.GetItemPrefab(snap.Crossbow)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack is { } a && a.m_reloadTime > 0f ? a.m_reloadTime : fallback;
            return Mathf.Max(0.15f, ownReload * Tunables.Of("ballista.interval-share"));
        }

        // Siege Order: a crossbow hit marks the enemy, and every own ballista takes it first. Siege Thunder lines the fighting
        // ballistas within reach up into a salvo, one shot after the other.
        internal static void MarkIt(Player p, StatSet s, Character c)
        {
            // Needs the player's ZDO, where the mark and its expiry are kept.
            ZDO? z = p.m_nview?.GetZDO();
            if (z == null) return;
            long now = NowMs;
            float seconds = Mathf.Max(0.5f, Knob("siege.mark-seconds"));
            // The mark is fresh when the enemy differs or the old mark has expired. Hitting a
            // still-marked enemy again only renews the timers and the forced targeting, and it
            // skips the count, the effect and the salvo.
            bool fresh = z.GetZDOID(KMark) != c.GetZDOID() || !(z.GetLong(KMarkUntil) > now);
            z.Set(KMark, c.GetZDOID());
            z.Set(KMarkUntil, now + (long)(seconds * 1000f));
            // Every own ballista is forced onto the enemy, at any range; range is checked only for
            // the salvo.
            foreach (BallistaPiece one in BallistaPiece.All)
            {
                if (Mine(one))
                {
                    one.ForceTarget(c, seconds);
                    Ordered++;
                }
            }
            TimedStatus.Show("SiegeOrder", "Siege Order", "Your ballistas take the marked enemy first while they can reach it.", "v2:asc-node-ballista-mark", seconds, false, persistent: false, source: StatusIcons.Stats(Stat.SiegeOrder));
            if (!fresh) return;
            Marks++;
            Link.Count("asc.siege.mark");
            SiegeFx.Play(SiegeFx.Cue.Mark, c.GetCenterPoint() + Vector3.up * 0.4f, Vector3.up);
            // A salvo needs Siege Thunder and a finished cooldown, counted on the local clock.
            if (!s.Has(Stat.SiegeSalvo) || Time.timeAsDouble < salvoNext) return;
            line.Clear();
            var skipped = new StringBuilder();
            foreach (BallistaPiece one in BallistaPiece.All)
            {
                ZDO? oz = Zdo(one);
                // A ballista joins only if it is own, has a ZDO, is in the Ready state and has the
                // enemy within view distance of its eye. Skipped own ballistas add their state and
                // distance to the note.
                if (!Mine(one) || oz == null || one.CurrentState != BallistaPiece.State.Ready || one.Turret == null || (c.GetCenterPoint() - Eye(one)).magnitude > one.Turret.m_viewDistance)
                    skipped.Append(one != null && Mine(one) ? string.Format(" [{0}, {1:0.0} m]", one.CurrentState, (c.GetCenterPoint() - Eye(one)).magnitude) : "");
                else
                    line.Add(one);
            }
            if (line.Count == 0)
            {
                LastSalvo = "no ballista of yours is fighting within range:" + skipped.ToString();
                return;
            }
            // The cooldown starts only once at least one ballista is lined up.
            salvoNext = Time.timeAsDouble + Mathf.Max(0f, Knob("siege.salvo-cooldown"));
            Salvos++;
            Link.Count("asc.siege.salvo.cast");
            // the one ready first shoots first
            line.Sort((x, y) =>
            {
                // Ordered by next shot time, with ties broken by ZDOID ID so the order is the same
                // every time.
                long nx = Zdo(x)!.GetLong(Next), ny = Zdo(y)!.GetLong(Next);
                return nx == ny ? x.Id.ID.CompareTo(y.Id.ID) : nx.CompareTo(ny);
            });
            float gap = Mathf.Max(0f, Knob("siege.salvo-gap"));
            // Starting one gap before now lets the first ballista keep max(its Next, now).
            long at = now - (long)(gap * 1000f);
            for (int i = 0; i < line.Count; i++)
            {
                // Creates the ballista's Salvo on first use. Stamp identifies this salvo and is
                // compared with HitDone at the hit.
                Salvo sv = salvo.GetValue(line[i], _ => new Salvo());
                sv.Stamp = now;
                sv.Target = c;
                ZDO lz = Zdo(line[i])!;
                // Each ballista fires no earlier than its own Next or the previous slot plus the
                // gap. With a gap of 0.4 s and Next values of now-1000, now+100 and now+200, the
                // slots are now, now+400 and now+800 ms.
                at = System.Math.Max(lz.GetLong(Next), at + (long)(gap * 1000f));
                lz.Set(Next, at);
            }
            LastSalvo = string.Format("{0} ballista(s), {1:0.00} s apart", line.Count, gap);
            SiegeFx.Play(SiegeFx.Cue.SalvoCall, p.GetCenterPoint() + Vector3.up * 0.5f, c.GetCenterPoint() - p.GetCenterPoint());
            TimedStatus.Show("SiegeSalvo", "Siege Thunder", "A salvo can be called again when this ends.", "v2:asc-node-ballista-salvo", Knob("siege.salvo-cooldown"), false, persistent: false, source: StatusIcons.Stats(Stat.SiegeSalvo));
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        static class Hit
        {
            static bool Prepare() => true;

            /// <summary>
            /// Exposes the shot as hitting for the Delivered patch. Only a salvo shot whose
            /// collider belongs to its target, before this ballista's salvo hit has landed, is
            /// boosted. Setting HitDone to the Stamp stops later shots of the same salvo from this
            /// ballista.
            /// </summary>
            static void Prefix(Projectile __instance, Collider collider, out float __state)
            {
                __state = 1f;
                hitting = null;
                if (!shots.TryGetValue(__instance, out ShotInfo si))
                    return;
                hitting = si;
                // the first hit of a salvo shot on its target hits harder
                if (si.Stamp == 0 || si.Target == null || si.B == null || collider == null || !salvo.TryGetValue(si.B, out Salvo sv) || sv.HitDone == si.Stamp)
                    return;
                if (collider.GetComponentInParent<Character>() != si.Target)
                    return;
                sv.HitDone = si.Stamp;
                SalvoHits++;
                Link.Count("asc.siege.salvo.hit");
                // salvo-more 0.5 multiplies the projectile's damage by 1.5, and the finalizer
                // divides it back.
                __state = 1f + Mathf.Max(0f, Knob("siege.salvo-more"));
                __instance.m_damage.Modify(__state);
                SiegeFx.Play(SiegeFx.Cue.SalvoHit, si.Target.GetCenterPoint(), -__instance.transform.forward);
            }

            /// <summary>
            /// Runs even if OnHit throws. It clears hitting and undoes the boost, so the
            /// projectile's damage returns to what it was.
            /// </summary>
            static void Finalizer(Projectile __instance, float __state)
            {
                hitting = null;
                if (__state != 1f && __state > 0f)
                    __instance.m_damage.Modify(1f / __state);
            }
        }

        // the ballista shot whose hit is being delivered right now
        [System.ThreadStatic] static ShotInfo? hitting;

        /// <summary>
        /// The salvo cooldown, measured on the local Time.timeAsDouble clock.
        /// </summary>
        static double salvoNext;
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        static class Delivered
        {
            static bool Prepare() => true;
            /// <summary>
            /// Inside a ballista projectile hit, it adds the shot's build-up to the HitData and
            /// returns, so such hits never mark. Otherwise it marks the enemy when the local player
            /// hits it with a ranged crossbow shot that is not a turret or echo hit, the enemy is a
            /// hostile, living non-player, and Siege Order is held. A failure in MarkIt is
            /// reported, and the damage still goes ahead.
            /// </summary>
            static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null) return;
                var charged = hitting;
                if (charged != null)
                {
                    if (charged.Build > 0f)
                    {
                        // Adds to any bonus the hit already carries.
                        ChargedAilments.Set(hit, ChargedAilments.Bonus(hit) + charged.Build);
                        LastHitBuild = charged.Build;
                    }
                    return;
                }
                var p = Player.m_localPlayer;
                if (p == null || hit.m_skill != Skills.SkillType.Crossbows || !hit.m_ranged || hit.m_hitType == HitData.HitType.Turret
                    || __instance.IsPlayer() || __instance.IsDead() || Combat.Echo.Is(hit)
                    || hit.GetAttacker() != p || !HitBuilder.Hostile(p, __instance)) return;
                var s = S;
                if (s == null || !s.Has(Stat.SiegeOrder)) return;
                try { MarkIt(p, s, __instance); }
                catch (System.Exception e) { Guard.Report("мастер осады: метка", e); }
            }
        }

        // A ballista's hit is credited to its builder, so his ailments count it.
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        static class Credit
        {
            static bool Prepare() => true;

            /// <summary>
            /// Handles turret hits only. It keeps the target's health in __state (-1 means skip)
            /// and credits the ballista's builder through Ailments. Credited counts only when
            /// Ailments then reports that builder as the source.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            static void Prefix(Character __instance, HitData hit, out float __state)
            {
                __state = -1f;
                if (hit == null || hit.m_hitType != HitData.HitType.Turret) return;
                __state = __instance != null ? __instance.GetHealth() : -1f;
                TargetHits++; LastTargetSent = hit.GetTotalDamage();
                var b = Ballista.BuilderOf(hit);
                if (b == null) { LastTargetNote = "no builder found for the hit"; return; }
                Ailments.Credit(b);
                if (Ailments.Source == b) Credited++;
            }

            /// <summary>
            /// Records how much health the turret hit took, for diagnostics.
            /// </summary>
            static void Postfix(Character __instance, HitData hit, float __state)
            {
                if (__state < 0f || __instance == null) return;
                LastTargetLost = __state - __instance.GetHealth();
                LastTargetNote = $"ballista hits here {TargetHits}, last carried {LastTargetSent:0.0}, lost {LastTargetLost:0.0}, credited {Credited}";
            }
        }

        /// <summary>
        /// Stamp is the salvo's start in network milliseconds. HitDone is the stamp of the salvo
        /// whose boosted hit has landed.
        /// </summary>
        sealed class Salvo { public long Stamp, HitDone; public Character? Target; }

        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.ApplyDamage))]
        static class Staggered
        {
            static bool Prepare() => true;
            /// <summary>
            /// Reacts only on the ballista's owner and only to a successful, positive hit. Errors
            /// are reported, so they do not break the damage call.
            /// </summary>
            static void Postfix(WearNTear __instance, float damage, bool __result)
            {
                if (!__result || damage <= 0f) return;
                var b = __instance.GetComponent<BallistaPiece>();
                if (b == null || b.Turret == null || !b.Turret.m_nview.IsOwner()) return;
                try { Stagger(b, __instance, damage); }
                catch (System.Exception e) { Guard.Report("мастер осады: оглушение", e); }
            }
        }

        // Each client's own look for a ballista: dust and hammering while it assembles, and a light for a charged shot,
        // runes or a rapid strike.
        public sealed class SiegeLook : MonoBehaviour
        {
            /// <summary>
            /// light is made on first use and then reused. nextLook and nextDust throttle the
            /// updates, and wasAssembling lets the end of assembly be caught once.
            /// </summary>
            BallistaPiece b = null!;
            Light? light;
            float nextLook, nextDust;
            bool wasAssembling;

            /// <summary>
            /// Each copy registers both RPCs. Without a ZDO, nothing is registered.
            /// </summary>
            public void Init(BallistaPiece piece)
            {
                b = piece;
                var nv = piece.GetComponent<ZNetView>();
                if (nv == null || nv.GetZDO() == null) return;
                // the owner takes a packed ballista down; every copy shows a stagger
                nv.Register(PackRpc, (long sender) => { try { PackHere(b); } catch (System.Exception e) { Guard.Report("мастер осады: свёртка у владельца", e); } });
                nv.Register(JerkRpc, (long sender, float deg) => Jerk(deg));
            }

            // The stagger turns the turret body away and clears the aim, so the ballista has to aim again.
            public void Jerk(float degrees)
            {
                // Turns the body about the vertical axis by the given degrees and tilts it by
                // -0.35 of that: 10° gives 10° of yaw and -3.5° of pitch. Jerks under 0.5° are
                // ignored. Setting m_aimDiffToTarget to -1 forces a new aim.
                var t = b?.Turret;
                if (t == null || t.m_turretBody == null || Mathf.Abs(degrees) < 0.5f) return;
                JerksSeen++;
                var tr = t.m_turretBody.transform;
                tr.rotation = Quaternion.AngleAxis(degrees, Vector3.up) * Quaternion.AngleAxis(-degrees * 0.35f, tr.right) * tr.rotation;
                t.m_aimDiffToTarget = -1f;
            }

            /// <summary>
            /// Runs every 0.2 s and never headless. While KReady lies ahead it raises dust and a
            /// softened hammer sound every 0.7 s, and it plays the reload effect once when assembly
            /// ends.
            /// </summary>
            void Update()
            {
                if (Time.time < nextLook || b == null || Env.Headless) return;
                nextLook = Time.time + 0.2f;
                ZDO? z = Zdo(b);
                if (z == null) return;
                long now = NowMs;
                bool assembling = z.GetLong(KReady, 0) > now;
                if (assembling && Time.time >= nextDust)
                {
                    nextDust = Time.time + 0.7f;
                    SiegeFx.Glint(transform.position + Vector3.up * 0.35f, SiegeFx.Gold, 0.1f, 6, Vector3.up);
                    var hammer = WaveFx.Resolve("sfx_build_hammer_wood");
                    if (hammer != null)
                    {
                        var beat = Fx.Local(hammer, transform.position, Quaternion.identity);
                        if (beat != null)
                            foreach (var z0 in beat.GetComponentsInChildren<ZSFX>(true)) z0.SetVolumeModifier(0.45f);
                    }
                }
                if (wasAssembling && !assembling)
                {
                    var built = WaveFx.Resolve("fx_turret_reload");
                    if (built != null) Fx.Local(built, Eye(b), Quaternion.identity);
                }
                wasAssembling = assembling;
                bool charged = z.GetFloat(KCharge) > 0f;
                bool runed = z.GetLong(KRunesLook, 0) > now, rushed = z.GetLong(KRushLook, 0) > now;
                // The states are ranked charged, then runes, then rapid strike, so only one colour
                // shows at a time.
                Color? state = charged ? SiegeFx.Charge : (runed ? SiegeFx.RuneOf(z.GetInt(KRunesElement)) : (rushed ? SiegeFx.Ratchet : (Color?)null));
                if (state != null)
                {
                    // one light for the one state the ballista holds, so the reads never collide
                    var t = b.Turret;
                    if (light == null) light = SiegeFx.StateLight(t != null && t.m_turretBody != null ? t.m_turretBody.transform : transform,
                        Vector3.up * 0.3f);
                    // Intensity pulses between 0.5 and 1.0 of the base, which is 1.6 when charged
                    // and 1.2 otherwise.
                    if (light != null) { light.enabled = true; light.color = state.GetValueOrDefault(); light.intensity = (charged ? 1.6f : 1.2f) * (0.75f + 0.25f * Mathf.Sin(Time.time * 6f)); }
                    // There is a 45% chance per 0.2 s tick of a glint in the rune or rapid-strike
                    // colour.
                    if ((rushed || runed) && Random.value < 0.45f)
                        SiegeFx.Glint(Eye(b) + Random.insideUnitSphere * 0.2f, runed ? SiegeFx.RuneOf(z.GetInt(KRunesElement)) : SiegeFx.Ratchet, 0.07f, 5, Vector3.up);
                }
                else if (light != null && light.enabled) light.enabled = false;
            }
        }

        [HarmonyPatch(typeof(BallistaPiece), "Awake")]
        static class Attach
        {
            static bool Prepare() => true;
            /// <summary>
            /// A failure here is reported, so the ballista's Awake is not stopped.
            /// </summary>
            static void Postfix(BallistaPiece __instance)
            {
                try
                {
                    // every ballista gets its look and its RPCs once
                    if (__instance.GetComponent<SiegeLook>() == null)
                        __instance.gameObject.AddComponent<SiegeLook>().Init(__instance);
                }
                catch (System.Exception e) { Guard.Report("мастер осады: баллиста", e); }
            }
        }

        // the hover shows the assembling time, the mounts, the charge and the bracing
        [HarmonyPatch(typeof(Turret), nameof(Turret.GetHoverText))]
        static class Hover
        {
            static bool Prepare() => true;
            /// <summary>
            /// Runs after other postfixes and appends only when the turret already produced text.
            /// Remaining times are shown in seconds from the millisecond stamps, and the brace as a
            /// percentage.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            static void Postfix(Turret __instance, ref string __result)
            {
                var b = __instance.GetComponent<BallistaPiece>();
                ZDO? z = Zdo(b);
                if (z == null || string.IsNullOrEmpty(__result)) return;
                long now = NowMs;
                var lines = new System.Text.StringBuilder(__result);
                long ready = z.GetLong(KReady, 0);
                if (ready > now) lines.Append("\n<color=#e8c070>").Append(string.Format(L.Id("siege.hover.assembling", "Assembling: {0:0.0} s"), (ready - now) / 1000f)).Append("</color>");
                long rRush = z.GetLong(KRushLook, 0), rRunes = z.GetLong(KRunesLook, 0);
                if (rRush > now) lines.Append("\n<color=#ff9a3c>").Append(string.Format(L.Id("siege.hover.ratchet", "Ratchet Strike: {0:0.0} s"), (rRush - now) / 1000f)).Append("</color>");
                if (rRunes > now) lines.Append("\n<color=#b8e0ff>").Append(string.Format(L.Id("siege.hover.runes", "Runes on the Frame: {0:0.0} s"), (rRunes - now) / 1000f)).Append("</color>");
                if (z.GetFloat(KCharge) > 0f) lines.Append("\n<color=#a8d2ff>").Append(L.Id("siege.hover.charged", "Next shot charged")).Append("</color>");
                float brace = z.GetFloat(KBrace);
                if (brace > 0f) lines.Append("\n<size=85%><color=#c8c0a8>").Append(string.Format(L.Id("siege.hover.brace", "Iron Footing: {0:0%} stagger resistance"), brace)).Append("</color></size>");
                __result = lines.ToString();
            }
        }

        static int blockMask;
        static int BlockMask => blockMask == 0 ? blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle") : blockMask;

        /// <summary>
        /// Builds a one-line report on why a ballista is or is not shooting at the character:
        /// state, refusal, target, ammo, cooldown, aim, distance, arc, sight, reach, blocker, bolt
        /// count and ownership.
        /// </summary>
        public static string Why(BallistaPiece b, Character c)
        {
            var t = b?.Turret;
            if (t == null || c == null) return "no ballista or target";
            ZDO? z = Zdo(b!);
            long now = NowMs;
            var eye = t.m_eye.transform.position;
            Vector3 to = c.GetCenterPoint() - eye, flat = to; flat.y = 0f;
            var fwd = t.transform.forward; fwd.y = 0f;
            Collider? blocker = Blocker(t, c);
            return
                $"state {b!.CurrentState} (rank {Ballista.Rank(b)}/{Ballista.Limit(Progress.Current?.Stats)}), refusal {b.LastRefusal ?? "none"}, target {(t.m_target != null ? t.m_target.m_name : "none")}, forced {(b.Forced != null ? b.Forced.m_name : "none")}, " +
                $"has ammo {t.HasAmmo()}, cooling {t.IsCoolingDown()} (next in {(((z?.GetLong(Next) ?? 0) - now) / 1000f):0.0} s), aim {t.m_aimDiffToTarget:0.0000}/{t.m_shootWhenAimDiff:0.0000}, " +
                $"dist {to.magnitude:0.0}/{t.m_viewDistance:0}, arc {Vector3.Angle(fwd, flat):0}/{t.m_horizontalAngle:0}, eye y {eye.y - b.transform.position.y:0.00}, sees {Sees(b, c)}, reach {Reach(b, c)}, ground in the way {(blocker != null ? blocker.name : "none")}, " +
                $"bolts {Ballista.ActiveBolt(Player.m_localPlayer, null)?.m_stack ?? 0}, shots {b.ShotsFired}, owner {t.m_nview.IsOwner()}";
        }
        /// <summary>
        /// True when the target is alive, between 0.1 m and view distance from the eye, and within
        /// the horizontal arc, with no terrain or static solid in between. A negative arc, or a
        /// target straight above or below, skips the arc test. With an arc of 60°, a target 70° off
        /// is refused.
        /// </summary>
        public static bool Reach(BallistaPiece b, Character c)
        {
            var t = b?.Turret;
            if (t == null || c == null || c.IsDead() || t.m_eye == null) return false;
            Vector3 eye = t.m_eye.transform.position;
            Vector3 to = c.GetCenterPoint() - eye;
            float dist = to.magnitude;
            if (dist > t.m_viewDistance || dist < 0.1f) return false;
            Vector3 flat = to; flat.y = 0f;
            Vector3 fwd = t.transform.forward; fwd.y = 0f;
            if (t.m_horizontalAngle >= 0f && flat.sqrMagnitude > 0.0001f && Vector3.Angle(fwd, flat) > t.m_horizontalAngle) return false;
            return Blocker(t, c) == null;
        }
        /// <summary>
        /// Asks the game's BaseAI sensing with the turret's eye, view distance and arc.
        /// </summary>
        static bool Sees(BallistaPiece b, Character c)
        {
            var t = b?.Turret;
            return t != null && c != null && t.m_eye != null
                && BaseAI.CanSenseTarget(t.transform, t.m_eye.transform.position, 0f, t.m_viewDistance, t.m_horizontalAngle, false, false, c, true, false);
        }
        /// <summary>
        /// Computed once, on first use, and cached; 0 means not yet computed.
        /// </summary>
        static int groundMask;
        static int GroundMask => groundMask == 0 ? groundMask = LayerMask.GetMask("terrain", "static_solid") : groundMask;
        /// <summary>
        /// Casts from the eye toward the target against terrain and static solids only. Colliders
        /// of the turret or of the target are ignored, and the nearest remaining one is returned,
        /// among at most 16 hits.
        /// </summary>
        static Collider? Blocker(Turret t, Character c)
        {
            Vector3 eye = t.m_eye.transform.position, to = c.GetCenterPoint() - eye;
            var ray = new Ray(eye, to / Mathf.Max(0.01f, to.magnitude));
            int hit = Physics.RaycastNonAlloc(ray, hits, to.magnitude, GroundMask, QueryTriggerInteraction.Ignore);
            Collider? nearest = null;
            float along = float.MaxValue;
            for (int i = 0; i < hit; i++)
            {
                var col = hits[i].collider;
                if (col == null || col.transform.IsChildOf(t.transform) || col.transform.IsChildOf(c.transform)) continue;
                if (hits[i].distance < along) { along = hits[i].distance; nearest = col; }
            }
            return nearest;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        static class Tick
        {
            /// <summary>
            /// Next check time for the local player, on a 0.5 s interval.
            /// </summary>
            static float next;
            static bool Prepare() => true;
            /// <summary>
            /// Clears the mark and hides Siege Order once the expiry passes or the marked enemy is
            /// dead or not found among loaded instances.
            /// </summary>
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || Time.time < next) return;
                next = Time.time + 0.5f;
                ZDO? z = __instance.m_nview?.GetZDO();
                if (z == null || z.GetLong(KMarkUntil) <= 0) return;
                GameObject? go = ZNetScene.instance?.FindInstance(z.GetZDOID(KMark));
                Character? mark = go != null ? go.GetComponent<Character>() : null;
                if (z.GetLong(KMarkUntil) <= NowMs || mark == null || mark.IsDead())
                {
                    z.Set(KMarkUntil, 0L);
                    TimedStatus.Hide("SiegeOrder");
                }
            }
        }

        /// <summary>
        /// Clears the remove, pack and placement flags and the hit in progress. With a player, it
        /// reloads the pack from custom data, replacing the in-memory list, and drops any mark.
        /// </summary>
        static void Reset(Player? p)
        {
            packing = removing = unpackNext = false;
            hitting = null;
            if (p != null)
            {
                LoadPacked(p);
                ShowPacked(p);
                ZDO? z = p.m_nview?.GetZDO();
                if (z != null && z.GetLong(KMarkUntil) > 0) { z.Set(KMarkUntil, 0L); }
                TimedStatus.Hide("SiegeOrder");
            }
        }
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        static class Spawn
        {
            static bool Prepare() => true;
            /// <summary>
            /// For the local player only, it installs the hooks once and then restores the pack and
            /// clears the mark.
            /// </summary>
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                Hook();
                Reset(__instance);
            }
        }
        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        static class Death
        {
            static bool Prepare() => true;
            /// <summary>
            /// Drops the mark at death. The pack stays, because it is saved in custom data.
            /// </summary>
            static void Prefix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                ZDO? z = __instance.m_nview?.GetZDO();
                if (z != null) { z.Set(KMarkUntil, 0L); }
                TimedStatus.Hide("SiegeOrder");
            }
        }
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        static class Exit
        {
            static bool Prepare() => true;
            /// <summary>
            /// Reset(null) clears only the flags, so the list is emptied here; the next spawn
            /// reloads it from custom data.
            /// </summary>
            static void Prefix() { Reset(null); Packed.Clear(); }
        }

        // With the Field Forge, removing an own ballista packs it instead of tearing it down.
        [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
        static class Removing
        {
            static bool Prepare() => true;
            /// <summary>
            /// The flag marks the span of the local player's RemovePiece call, and the finalizer
            /// clears it even on an exception.
            /// </summary>
            static void Prefix(Player __instance) { removing = __instance == Player.m_localPlayer; }
            static void Finalizer() => removing = false;
        }
        [HarmonyPatch(typeof(Player), nameof(Player.CheckCanRemovePiece))]
        static class FieldStation
        {
            static bool Prepare() => true;
            /// <summary>
            /// During the local player's removal, it allows removing an own ballista that would
            /// otherwise be refused, when Field Forge is held.
            /// </summary>
            static void Postfix(Player __instance, Piece piece, ref bool __result)
            {
                if (__result || !removing) return;
                if (__instance != Player.m_localPlayer || piece == null || piece.GetComponent<BallistaPiece>() == null || piece.GetCreator() != __instance.GetPlayerID()) return;
                if (!(S?.Has(Stat.FieldForge) ?? false)) return;
                __result = true;
            }
        }
        /// <summary>
        /// removing spans a RemovePiece call, and packing spans the owner's own Remove in PackHere.
        /// </summary>
        static bool removing, packing;
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Remove))]
        static class Pack
        {
            static bool Prepare() => true;
            /// <summary>
            /// Returning false skips the original Remove. A successful pack leaves the teardown to
            /// the owner's RPC, and a failed pack or an exception falls back to a normal removal. A
            /// Remove during PackHere, or outside a local removal, goes through unchanged.
            /// </summary>
            static bool Prefix(WearNTear __instance)
            {
                if (!removing || packing) return true;
                var p = Player.m_localPlayer;
                var b = __instance.GetComponent<BallistaPiece>();
                if (p == null || !Mine(b)) return true;
                if (!(S?.Has(Stat.FieldForge) ?? false)) return true;
                try { return !PackOwn(p, b); }
                catch (System.Exception e) { Guard.Report("мастер осады: перенос", e); return true; }
            }
        }
    }
}
