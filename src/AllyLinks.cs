/*
 * Keeps the local player's bonds to allies, made by staff contact or by standing in a circle
 * around the player, and expires them and charges eitr for them each physics tick. It publishes
 * them as a versioned byte packet on the player's own ZDO. Every machine decodes other players'
 * packets, cached per ZDO data revision, to learn who is linked to whom and what share each donor
 * gives. Harmony patches on player update, heal and damage methods skim part of regeneration and
 * incoming damage and move it over the routed RPCs PT_LinkTake and PT_LinkGift. The bond list,
 * timers and regen accumulators are static state shared by all these paths and reset on spawn and
 * world shutdown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Bonds with allies linked by a staff beam, or standing inside the player's circle. Each player publishes one compact packet on their own ZDO;
    // other machines reconstruct the relationship from that packet instead of another network object.
    public static class AllyLinks
    {
        /// <summary>
        /// Staff and Circle are independent flags, so one bond can be held both ways at once. Until
        /// is the expiry deadline, and Tick enforces it only while Circle is false. Body resolves
        /// the target again on every read and is null once that instance is not loaded on this
        /// machine.
        /// </summary>
        public sealed class Bond { public ZDOID Target; public bool Staff, Circle; public float LastContact, Until; public Character Body { get { return ZNetScene.instance?.FindInstance(Target)?.GetComponent<Character>(); } } }
        /// <summary>
        /// Decoded form of a donor's published bytes. Efficiency and SpeedMore default to 1 and the
        /// gifts default to 0. A reader keeps that 0 for RegenGift when the packet ends before that
        /// field.
        /// </summary>
        public sealed class Packet { public float Efficiency = 1f, DamageShare, SpeedGift, SpeedMore = 1f, ComfortGift, RegenGift; public readonly List<ZDOID> Targets = new List<ZDOID>(); }
        /// <summary>
        /// Read-side memo holding the decoded packet, which may be null, together with the ZDO data
        /// revision it was decoded from.
        /// </summary>
        private sealed class Cached { public uint Revision; public Packet Value; }
        /// <summary>
        /// First int of every packet. Read yields null for any packet whose version differs.
        /// </summary>
        private const int Version = 1;
        private static readonly List<Bond> bonds = new List<Bond>();
        private static readonly List<Character> near = new List<Character>();
        public static IReadOnlyList<Bond> Bonds { get { return bonds; } }
        private static readonly int Key = "pt.links.v1".GetStableHashCode();
        private static readonly Dictionary<ZDOID, Cached> cache = ZdoSession.Forget(new Dictionary<ZDOID, Cached>());
        /// <summary>
        /// dirty forces a publish on the next tick. The three times are Time.time deadlines: a
        /// republish every second, a circle sweep every quarter second and a status refresh every
        /// half second.
        /// </summary>
        private static bool dirty; private static float nextPublish, nextCircle, nextStatus; private static bool statusShown;
        private static StatSet S { get { return Progress.Current?.Stats; } }
        public static bool Memory { get { return Dedications.Has("link-warden-memory") || S?.Has(Stat.LinkPersistence) == true; } }
        public static bool Circle { get { return Dedications.Has("link-warden-circle") || S?.Has(Stat.LinkNearby) == true; } }
        /// <summary>
        /// With LinkCeiling, the flat Limit stat alone is the cap, floored and never negative.
        /// Otherwise the cap is one link, plus the floored Limit slotted to linked allies, plus one
        /// for each of two dedications. For example, a slotted Limit of 1.7 with both dedications
        /// gives 1 + 1 + 1 + 1 = 4.
        /// </summary>
        public static int Limit { get { return S?.Has(Stat.LinkCeiling) == true ? Mathf.Max(0, Mathf.FloorToInt(S.Flat(Stat.Limit))) : 1 + Mathf.Max(0, Mathf.FloorToInt(S?.Flat(Stat.Limit, Subjects.Of(Subject.LinkedAlly).Slotted()) ?? 0)) + (Dedications.Has("link-warden-many") ? 1 : 0) + (Dedications.Has("link-warden-third") ? 1 : 0); } }
        /// <summary>
        /// Scales every gift. The circle-efficiency tunable applies only when the circle comes from
        /// the dedication alone, not when the LinkNearby stat is present.
        /// </summary>
        public static float Efficiency { get { return (S?.Apply(Stat.LinkTransferPct, 1f) ?? 1f) * ((Circle && S?.Has(Stat.LinkNearby) != true) ? Tunables.Of("link.circle-efficiency") : 1f); } }
        /// <summary>
        /// Memory duration is the base tunable seconds plus LinkGraceSeconds. That sum is then
        /// stretched by EffectDuration.Local of the summed buff and status duration percentages.
        /// </summary>
        public static float Retention(StatSet s) { return (Tunables.Of("link.memory-seconds") + (s?.Get(Stat.LinkGraceSeconds) ?? 0f)) * EffectDuration.Local((s?.Get(Stat.BuffDurationPct) ?? 0f) + (s?.Get(Stat.StatusDurationPct) ?? 0f)); }
        /// <summary>
        /// The radius grows with LinkRangePct and is clamped to zero when that percentage is -1 or
        /// lower.
        /// </summary>
        public static float CircleRadius(StatSet s) { return Tunables.Of("link.circle-radius") * Mathf.Max(0f, 1f + (s?.Get(Stat.LinkRangePct) ?? 0f)); }

        /// <summary>
        /// Other players qualify unless both have PvP enabled. Creatures qualify only when they are
        /// mine and a stat allows them. Sacrificed minions need the minion-slotted Linkable stat,
        /// and companions need MasteryLink2. Without a local stat set, no creature is eligible.
        /// </summary>
        public static bool Eligible(Player me, Character c)
        {
            if (me == null || c == null || ReferenceEquals(c, me) || c.IsDead() || c.IsTeleporting()) return false;
            Player p = c as Player;
            if (p != null) return !me.IsPVPEnabled() || !p.IsPVPEnabled();
            StatSet s = S; if (s == null) return false;
            if (s.Get(Stat.Linkable, Subjects.Of(Subject.Minion).Slotted()) > 0 && MinionSacrifice.Mine(c, me)) return true;
            return s.Has(Stat.MasteryLink2) && Companions.IsMine(c);
        }

        /// <summary>
        /// Called on staff contact with an ally. Before a new bond is added, if pure staff bonds
        /// are already at Limit, the one with the earliest Until is evicted. Bonds that are also
        /// circle-held neither count toward that limit nor get evicted. Until only ever moves
        /// later, so contact never shortens a window already granted.
        /// </summary>
        public static void Contact(Player me, Character ally)
        {
            ZDOID id = ally.GetZDOID();
            Bond b = bonds.Find(x => x.Target == id);
            StatSet s = S;
            if (b == null)
            {
                int staff = 0; foreach (Bond x in bonds) if (x.Staff && !x.Circle) staff++;
                if (staff >= Limit)
                {
                    // Eviction passes replaced=true, so no break effect plays for the bond that
                    // makes room.
                    Bond oldest = null; foreach (Bond x in bonds) if (x.Staff && !x.Circle && (oldest == null || x.Until < oldest.Until)) oldest = x;
                    if (oldest != null) Break(oldest, true);
                }
                b = new Bond { Target = id }; bonds.Add(b);
                WaveFx.Play(WaveFx.Cue.LinkStart, ally.GetCenterPoint(), Vector3.up, 0.7f);
            }
            b.Staff = true; b.LastContact = Time.time;
            // Without Memory, the window is the short contact tolerance, so the staff must keep
            // touching the ally to renew it. With Memory, the bond outlives contact by
            // Retention(s) seconds.
            b.Until = Math.Max(b.Until, Memory ? Time.time + Retention(s) : Time.time + Tunables.Of("link.contact-tolerance"));
            dirty = true;
        }

        /// <summary>
        /// Removes the bond and marks the packet dirty. The break cue plays only for natural
        /// breaks, and only if the body is still loaded.
        /// </summary>
        private static void Break(Bond b, bool replaced)
        {
            bonds.Remove(b); dirty = true;
            Character c = b.Body; if (c != null && !replaced) WaveFx.Play(WaveFx.Cue.LinkBreak, c.GetCenterPoint(), Vector3.up, 0.6f);
        }

        public static void Clear() { bonds.Clear(); dirty = true; }

        /// <summary>
        /// Runs from the FixedUpdate postfix for the local player. The order matters. Invalid or
        /// expired bonds are removed first, so eitr is charged only for survivors. The circle sweep
        /// then rebuilds circle flags, and status and packet are refreshed last from the final
        /// list.
        /// </summary>
        private static void Tick(Player me)
        {
            StatSet s = S;
            // Walks backwards because Break removes from the list being walked.
            for (int i = bonds.Count - 1; i >= 0; i--)
            {
                Bond b = bonds[i]; Character c = b.Body;
                bool gone = c == null || c.IsDead() || c.IsTeleporting() || !Eligible(me, c);
                // The break range scales with LinkRangePct the same way the circle radius does.
                // For example, if the tunable were 20, LinkRangePct 0.5 would give 30.
                bool tooFar = !gone && Vector3.Distance(me.transform.position, c.transform.position) > Tunables.Of("link.break-range") * Mathf.Max(0f, 1f + (s?.Get(Stat.LinkRangePct) ?? 0f));
                // Circle bonds ignore Until here. Once the sweep clears their flag, they fall back
                // to their Until deadline.
                if (gone || tooFar || (!b.Circle && Time.time > b.Until))
                { Plugin.Log?.LogInfo("[Link] break: " + (c == null ? "body gone" : gone ? "not eligible/dead" : tooFar ? "too far" : "expired")); Break(b, false); }
            }
            // Counts every staff bond for the drain, including those also held by the circle.
            int count = 0; foreach (Bond b in bonds) if (b.Staff) count++;
            if (count > 0 && !LinkStaves.Channeling)
            {
                // Outside channeling, held links drain eitr each tick; without enough eitr the staff links drop.
                float drain = Tunables.Of("link.hold-eitr") * count * Time.fixedDeltaTime;
                // The drain is per staff bond per fixed step. For example, a rate of 2 with three
                // bonds and a 0.02 s step costs 0.12 eitr per tick.
                if (me.HaveEitr(drain)) me.UseEitr(drain);
                else
                {
                    // Only pure staff bonds are dropped; bonds also held by the circle remain.
                    for (int i = bonds.Count - 1; i >= 0; i--) if (bonds[i].Staff && !bonds[i].Circle) Break(bonds[i], false);
                    me.Message(MessageHud.MessageType.TopLeft, L.Id("ui.link.no-eitr", "Not enough eitr to hold the link"), 0, null);
                }
            }
            // A cheap, bounded sweep; the packet then tells remote machines which bodies are circle-linked without another RPC.
            if (Time.time >= nextCircle)
            {
                nextCircle = Time.time + 0.25f;
                bool within = Circle;
                float limit = CircleRadius(s);
                // All circle flags are cleared before the sweep, so allies that left the radius
                // lose circle status and keep only their Until deadline.
                foreach (Bond b in bonds) if (b.Circle) b.Circle = false;
                if (within)
                {
                    // near is a reused static buffer and is cleared before each query.
                    near.Clear(); Character.GetCharactersInRange(me.transform.position, limit, near);
                    foreach (Character c in near)
                    {
                        if (!Eligible(me, c)) continue;
                        ZDOID id = c.GetZDOID();
                        Bond b = bonds.Find(x => x.Target == id);
                        if (b == null) { b = new Bond { Target = id }; bonds.Add(b); WaveFx.Play(WaveFx.Cue.LinkStart, c.GetCenterPoint(), Vector3.up, 0.5f); }
                        b.Circle = true;
                        b.Until = Math.Max(b.Until, Time.time + (Memory ? Retention(s) : Tunables.Of("link.contact-tolerance")));
                    }
                    // Marked dirty whenever the circle is active, even if nothing changed. Publish
                    // skips the ZDO write when the bytes match.
                    dirty = true;
                }
            }
            ShowStatus();
            // Besides publishing on change, this republishes at least once a second.
            if (dirty || Time.time >= nextPublish) Publish(me);
        }

        /// <summary>
        /// Lists inbound donors first, deduplicated by name, then outbound bond targets, which are
        /// not deduplicated. When both are empty, the status is hidden once and not hidden again
        /// until it has been shown.
        /// </summary>
        private static void ShowStatus()
        {
            if (Time.time < nextStatus) return; nextStatus = Time.time + 0.5f;
            List<string> names = new List<string>();
            Player me = Player.m_localPlayer;
            if (me != null) foreach ((Player donor, Packet _) in DonorsOf(me)) { string n = donor.GetPlayerName(); if (!names.Contains(n)) names.Add(n); }
            if (bonds.Count == 0 && names.Count == 0) { if (statusShown) { TimedStatus.Hide("Links"); statusShown = false; } return; }
            // Non-player bodies are listed by their localized character name.
            foreach (Bond b in bonds) { Character c = b.Body; if (c != null) names.Add(c is Player p5 ? p5.GetPlayerName() : Localization.instance.Localize(c.m_name)); }
            string tip = string.Format(L.Id("status.Links.tip", "Linked with: {0}. Effectiveness {1}%."), string.Join(", ", names), Mathf.RoundToInt(Efficiency * 100f));
            TimedStatus.Show("Links", L.Id("status.Links.name", "Links"), tip, "v2:link", 0f, false, names.Count.ToString(), true, false, StatusIcons.Stats(new[] { Stat.MasteryLink2, Stat.MasteryLink3, Stat.LinkNearby, Stat.LinkTransferPct, Stat.LinkRegenTransferPct, Stat.LinkPersistence, Stat.ModifierTransferPct })); statusShown = true;
        }

        /// <summary>
        /// Packet layout: version, bond count, then a ZDOID and a flag byte per bond (1 for staff,
        /// 2 for circle), then six floats. The floats are efficiency, damage share clamped to 0..1,
        /// speed gift, attack-speed multiplier, comfort gift and regen gift. The damage, speed,
        /// comfort and regen values are pre-scaled by efficiency, but the multiplier is not. Read
        /// must consume the fields in exactly this order.
        /// </summary>
        private static void Publish(Player me)
        {
            // Timers reset before the ownership check, so a player who does not own their ZDO
            // retries only after a second or on the next change.
            dirty = false; nextPublish = Time.time + 1f;
            ZDO z = me.m_nview != null && me.m_nview.IsValid() ? me.m_nview.GetZDO() : null; if (z == null || !me.m_nview.IsOwner()) return;
            StatSet s = S; ZPackage p = new ZPackage(); p.Write(Version); p.Write(bonds.Count);
            foreach (Bond b in bonds) { p.Write(b.Target); p.Write((byte)((b.Staff ? 1 : 0) | (b.Circle ? 2 : 0))); }
            float eta = Efficiency; p.Write(eta); p.Write(Mathf.Clamp01((s?.Get(Stat.LinkDamageTransferPct) ?? 0f) * eta));
            p.Write(SpeedGift(s) * eta); p.Write(s != null ? s.MulOf(Stat.AttackSpeedPct, Subjects.Of(Subject.LinkedAlly).Slotted()) : 1f);
            p.Write(Shares.ComfortGift(s) * eta); p.Write(s != null ? Mathf.Max(0f, s.Get(Stat.HealthRegenPct, Subjects.Of(Subject.LinkedAlly).Slotted())) * eta : 0f);
            byte[] value = p.GetArray(); byte[] old = z.GetByteArray(Key, null);
            // Skips the write when the bytes are identical, so an unchanged packet causes no ZDO
            // change.
            if (old == null || !Same(old, value)) z.Set(Key, value);
        }

        private static bool Same(byte[] a, byte[] b) { if (a.Length != b.Length) return false; for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false; return true; }
        /// <summary>
        /// Gives away the positive part of my attack speed, times the ModifierTransferPct slotted
        /// to attack-speed bonuses capped at 1. For example, 40% attack speed with a 0.5 share
        /// gifts 0.2 before efficiency.
        /// </summary>
        private static float SpeedGift(StatSet s)
        {
            if (s == null) return 0f; float share = s.Get(Stat.ModifierTransferPct, Subjects.Of(Subject.AttackSpeedBonuses).Slotted()); if (share <= 0f) return 0f;
            return Mathf.Max(0f, s.Get(Stat.AttackSpeedPct)) * Mathf.Clamp01(share);
        }

        /// <summary>
        /// Returns null for a missing ZDO, an absent or empty value, a version mismatch or
        /// malformed data. Every result, null included, is cached until the ZDO's data revision
        /// changes, so each revision is parsed at most once.
        /// </summary>
        public static Packet Read(Player donor)
        {
            ZDO z = donor != null && donor.m_nview != null && donor.m_nview.IsValid() ? donor.m_nview.GetZDO() : null; if (z == null) return null;
            ZDOID id = z.m_uid; Cached hit; if (cache.TryGetValue(id, out hit) && hit.Revision == z.DataRevision) return hit.Value;
            byte[] b = z.GetByteArray(Key, null); Packet p = null;
            if (b != null && b.Length > 0) try
            {
                ZPackage r = new ZPackage(b); if (r.ReadInt() == Version)
                {
                    // More than 16 targets counts as malformed. The exception is caught below and
                    // the packet reads as null.
                    p = new Packet(); int n = r.ReadInt(); if (n < 0 || n > 16) throw new InvalidDataException();
                    // The flag byte is skipped, so readers do not tell staff bonds from circle
                    // bonds.
                    for (int i = 0; i < n; i++) { p.Targets.Add(r.ReadZDOID()); r.ReadByte(); }
                    p.Efficiency = r.ReadSingle(); p.DamageShare = r.ReadSingle(); p.SpeedGift = r.ReadSingle(); p.SpeedMore = r.ReadSingle(); p.ComfortGift = r.ReadSingle();
                    // RegenGift is read only if bytes remain, so shorter packets of the same
                    // version still decode with a gift of 0.
                    if (r.GetPos() < r.Size()) p.RegenGift = r.ReadSingle();
                }
            }
            catch { p = null; }
            cache[id] = new Cached { Revision = z.DataRevision, Value = p }; return p;
        }

        /// <summary>
        /// Yields every other player whose current packet lists the target's ZDOID. Each call scans
        /// all players through Read, and the revision cache keeps repeated calls cheap.
        /// </summary>
        public static IEnumerable<(Player donor, Packet packet)> DonorsOf(Character target)
        {
            if (target == null) yield break; ZDOID id = target.GetZDOID();
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player == target) continue;
                Packet p = Read(player);
                if (p != null && p.Targets.Contains(id)) yield return (player, p);
            }
        }

        public static bool IsLinked(Character target) { foreach ((Player _, Packet _) in DonorsOf(target)) return true; return false; }
        /// <summary>
        /// Speed gifts add up across donors, while SpeedMore multipliers compound. For example,
        /// multipliers of 1.1 and 1.2 give more = 1.32.
        /// </summary>
        public static float ReceivedSpeed(Player me, out float more)
        {
            more = 1f; float gift = 0f; foreach ((Player _, Packet p) in DonorsOf(me)) { gift += p.SpeedGift; more *= Mathf.Max(0f, p.SpeedMore); }
            return gift;
        }
        public static float ReceivedRegen(Player me)
        {
            if (me == null) return 0f; float sum = 0f; foreach ((Player _, Packet p) in DonorsOf(me)) sum += p.RegenGift;
            return sum;
        }
        public static float ReceivedComfort(Player me)
        {
            // Comfort is not summed. Only donors whose first listed target is this player count,
            // and the largest of their gifts wins.
            float best = 0f; ZDOID self = me.GetZDOID();
            foreach ((Player _, Packet p) in DonorsOf(me)) if (p.Targets.Count > 0 && p.Targets[0] == self) best = Mathf.Max(best, p.ComfortGift);
            return best;
        }

        // Receiving part damage must not send it back, including through another link chain on this machine.
        private static readonly ConditionalWeakTable<HitData, object> transferred = new ConditionalWeakTable<HitData, object>();
        public static bool IsTransferred(HitData h) { object _; return h != null && transferred.TryGetValue(h, out _); }
        /// <summary>
        /// Checks IsTransferred first because ConditionalWeakTable.Add throws on a duplicate key.
        /// </summary>
        public static void MarkTransferred(HitData h) { if (h != null && !IsTransferred(h)) transferred.Add(h, null); }

        /// <summary>
        /// Remembers which ZRoutedRpc instance received the handlers, so a new instance gets them
        /// registered again.
        /// </summary>
        private static ZRoutedRpc registered;
        private static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            // A damage transfer is accepted only if the sending peer owns the claimed source ZDO.
            // Taken then also requires a bond to that source.
            ZRoutedRpc.instance.Register<float, ZDOID>("PT_LinkTake", (sender, amount, from) => { if (OwnedBy(from, sender)) Taken(amount, from); });
            // Gifts are accepted only from a peer that owns a player currently publishing this
            // player as a target.
            ZRoutedRpc.instance.Register<int, float, int>("PT_LinkGift", (sender, kind, value, extra) => { if (LinkedFrom(sender)) Shares.Received((Shares.Kind)kind, value, extra); });
            registered = ZRoutedRpc.instance;
        }
        private static bool OwnedBy(ZDOID id, long sender)
        {
            ZDO z = ZDOMan.instance?.GetZDO(id);
            return z != null && z.GetOwner() == sender;
        }
        private static bool LinkedFrom(long sender)
        {
            Player me = Player.m_localPlayer; if (me == null) return false;
            foreach ((Player donor, Packet _) in DonorsOf(me)) { ZDO z = donor.m_nview != null && donor.m_nview.IsValid() ? donor.m_nview.GetZDO() : null; if (z != null && z.GetOwner() == sender) return true; }
            return false;
        }
        /// <summary>
        /// Routes to whichever peer owns the donor's ZDO. It passes the local player's ZDOID so the
        /// donor can match it against its bonds.
        /// </summary>
        private static void Send(Player donor, string rpc, float amount)
        {
            Register(); ZDO z = donor.m_nview?.GetZDO(); if (z == null || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(z.GetOwner(), rpc, amount, Player.m_localPlayer.GetZDOID());
        }
        private static void Taken(float amount, ZDOID from)
        {
            // Ignores the transfer unless the source is still one of my bonds, so a donor who has
            // since dropped the link takes nothing.
            Player me = Player.m_localPlayer; if (me == null || me.IsDead() || amount <= 0f || bonds.Find(b => b.Target == from) == null) return;
            // The hit is marked as transferred before ApplyDamage, so the TakeForAlly prefix does
            // not share it onward again.
            HitData h = new HitData { m_point = me.GetCenterPoint(), m_hitType = HitData.HitType.Undefined }; h.m_damage.m_damage = amount; transferred.Add(h, null);
            me.ApplyDamage(h, true, false, HitData.DamageModifier.Normal);
            float reflect = S?.Get(Stat.Recoup, Subjects.Of(Subject.LinkedAlly).Slotted()) ?? 0f;
            // Recoup is capped at the full transferred amount.
            if (reflect > 0f) UniqueOps.Recoup(amount * Mathf.Min(1f, reflect));
        }

        /// <summary>
        /// Sends a share to each loaded bond target, up to max targets. Players receive it by
        /// routed RPC to their owner, and creatures get it locally through Shares.ToCreature.
        /// Unloaded targets are skipped and do not count toward max.
        /// </summary>
        public static void ToLinked(Shares.Kind kind, float value, int extra = 0, int max = 99)
        {
            Register(); if (ZRoutedRpc.instance == null) return; int sent = 0;
            foreach (Bond b in bonds)
            {
                Character c = b.Body; if (c == null || c.m_nview == null) continue; ZDO z = c.m_nview.GetZDO(); if (z == null) continue;
                if (c is Player) ZRoutedRpc.instance.InvokeRoutedRPC(z.GetOwner(), "PT_LinkGift", (int)kind, value, extra);
                else Shares.ToCreature(c, kind, value);
                if (++sent >= max) break;
            }
        }

        public static int Count { get { return bonds.Count; } }

        // Character.Heal is shared by weapon lifesteal, healing magic, companion repair, and regeneration. Only the regeneration tick lowers
        // this multiplier, so other healing stays whole while regeneration gives up the share sent to linked allies.
        [ThreadStatic] private static float regenKeep; private static float RegenShare(Subject res) { StatSet s = S; if (s == null || bonds.Count == 0) return 0f; return Mathf.Clamp01(s.Get(Stat.LinkRegenTransferPct, Subjects.Of(res).Slotted()) * Efficiency); }
        /// <summary>
        /// Before UpdateFood, on ticks where the food regen timer will fire, estimates this tick's
        /// heal from food regen, status-effect modifiers and pending flat health. It then sets
        /// regenKeep so the Heal prefix keeps 1 - share, and sends total * share split evenly over
        /// the bonds. For example, a 10 hp tick with share 0.3 and two bonds keeps 7 hp and sends
        /// 1.5 to each. The finalizer restores regenKeep to 1 even if UpdateFood throws.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdateFood")] private static class RegenTick { [HarmonyPriority(800)] private static void Prefix(Player __instance, float dt, bool forceUpdate) { regenKeep = 1f; if (forceUpdate || __instance != Player.m_localPlayer || bonds.Count == 0 || __instance.m_foodRegenTimer + dt < HealthRegenTicks.Interval(10f, __instance)) return; StatSet s = S; if (s == null) return; float share = Mathf.Clamp01(s.Get(Stat.LinkRegenTransferPct, Subjects.Of(Subject.OfHealth).Slotted()) * Efficiency); if (share <= 0f) return; float food = 0f; foreach (Player.Food f in __instance.GetFoods()) food += f.m_item.m_shared.m_foodRegen; float mult = 1f; __instance.GetSEMan().ModifyHealthRegen(ref mult); float total = (food * mult / HealthRegenTicks.Factor(__instance)) + Mechanics.PendingFlatHealth; if (total <= 0f) return; regenKeep = 1f - share; ToLinked(Shares.Kind.Heal, total * share / Mathf.Max(1, bonds.Count), 0, 99); } private static void Finalizer() { regenKeep = 1f; } }
        /// <summary>
        /// Takes the shield share off the shield at once and banks it in regenOwed[2] for the next
        /// batched send.
        /// </summary>
        internal static void ShieldRegenerated(float gained) { if (gained <= 0 || bonds.Count == 0) return; float s = RegenShare(Subject.OfShield); if (s <= 0) return; EnergyShield.Current = Mathf.Max(0, EnergyShield.Current - gained * s); regenOwed[2] += gained * s; }
        /// <summary>
        /// regenOwed holds stamina, eitr and shield owed, at indices 0, 1 and 2. regenSentAt limits
        /// sending to once a second.
        /// </summary>
        private static readonly float[] regenOwed = new float[3]; private static float regenSentAt;
        /// <summary>
        /// Snapshots stamina and eitr before UpdateStats and treats any rise afterwards as
        /// regeneration, removing the share from the player and banking it. Drops are ignored, so
        /// spending is never taxed. Once a second, each banked total above 0.01 is divided evenly
        /// over the bond count and sent. Then all three are reset, which also discards leftovers
        /// under the threshold.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdateStats", new Type[] { typeof(float) })] private static class StatRegen { private static void Prefix(Player __instance, float ___m_stamina, float ___m_eitr, out Vector2 __state) { __state = new Vector2(___m_stamina, ___m_eitr); } private static void Postfix(Player __instance, ref float ___m_stamina, ref float ___m_eitr, Vector2 __state) { if (__instance != Player.m_localPlayer || bonds.Count == 0 || __instance.IsDead()) return; float dS = ___m_stamina - __state.x; if (dS > 0) { float s = RegenShare(Subject.OfStamina); if (s > 0) { ___m_stamina -= dS * s; regenOwed[0] += dS * s; } } float dE = ___m_eitr - __state.y; if (dE > 0) { float s = RegenShare(Subject.OfEitr); if (s > 0) { ___m_eitr -= dE * s; regenOwed[1] += dE * s; } } if (Time.time - regenSentAt < 1f) return; regenSentAt = Time.time; int n = Mathf.Max(1, bonds.Count); if (regenOwed[0] > 0.01f) ToLinked(Shares.Kind.Stamina, regenOwed[0] / n, 0, 99); if (regenOwed[1] > 0.01f) ToLinked(Shares.Kind.Eitr, regenOwed[1] / n, 0, 99); if (regenOwed[2] > 0.01f) ToLinked(Shares.Kind.Shield, regenOwed[2] / n, 0, 99); regenOwed[0] = regenOwed[1] = regenOwed[2] = 0f; } }
        internal static float TestOwed(int i) { return regenOwed[i]; }

        /// <summary>
        /// Scales only the local player's heals, and only while RegenTick has lowered regenKeep.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Heal")] private static class RegenKeep { private static void Prefix(Character __instance, ref float hp) { if (regenKeep < 1f && ReferenceEquals(__instance, Player.m_localPlayer)) hp *= regenKeep; } }
        [HarmonyPatch(typeof(Character), "ApplyDamage")] private static class TakeForAlly
        {
            /// <summary>
            /// For a direct hit on the local player that is not itself a transfer, each live donor
            /// with a damage share takes its fraction. The fractions are bounded so that together
            /// they never exceed the link.damage-cap tunable. For example, with a cap of 0.5,
            /// donors offering 0.3 and 0.4 take 0.3 and 0.2 of the hit, and the player keeps 50%.
            /// </summary>
            [HarmonyPriority(100)] private static void Prefix(Character __instance, HitData hit)
            {
                if (__instance != Player.m_localPlayer || hit == null || IsTransferred(hit) || !HitKinds.IsDirect(hit)) return;
                float total = hit.GetTotalDamage(); if (total <= 0f) return;
                float shared = 0f;
                foreach ((Player donor, Packet p) in DonorsOf(__instance))
                {
                    if (p.DamageShare <= 0f || donor.IsDead()) continue;
                    float amount = Mathf.Min(p.DamageShare, Tunables.Of("link.damage-cap") - shared);
                    if (amount <= 0f) break;
                    shared += amount; Send(donor, "PT_LinkTake", total * amount);
                }
                // Applied once after the loop, so every donor's amount was computed from the
                // original total.
                if (shared > 0f) hit.m_damage.Modify(1f - shared);
            }
        }

        [HarmonyPatch(typeof(Player), "FixedUpdate")] private static class Upkeep
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                // While the player is dead or teleporting, bonds are dropped and a packet is
                // published at once, regardless of timers.
                if (__instance.IsDead() || __instance.IsTeleporting()) { if (bonds.Count > 0) Clear(); Publish(__instance); return; }
                Tick(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), "LateUpdate")] private static class Tethers
        {
            private static int frame;
            /// <summary>
            /// Runs once per frame even if LateUpdate fires for several players. It draws a tether
            /// from each publishing player to each loaded target, dimmer when efficiency is below
            /// 0.99, up to 12 tethers with ids from 1000 upward.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || frame == Time.frameCount) return; frame = Time.frameCount;
                int drawn = 0;
                foreach (Player owner in Player.GetAllPlayers())
                {
                    Packet p = Read(owner); if (p == null) continue;
                    bool firing = owner == Player.m_localPlayer ? LinkStaves.Channeling : owner.m_nview != null && owner.m_nview.IsValid() && LinkStaves.BeamFrom(owner.m_nview.GetZDO().GetOwner());
                    foreach (ZDOID id in p.Targets)
                    {
                        GameObject g = ZNetScene.instance?.FindInstance(id); Character c = g != null ? g.GetComponent<Character>() : null; if (c == null) continue;
                        // A remote player who is firing has all tethers skipped, since the staff
                        // beam already shows them. The local player skips only the target the
                        // staff currently holds.
                        if (firing && (owner != Player.m_localPlayer || c == LinkStaves.Held)) continue;
                        Vector3 from = owner.GetCenterPoint() + Vector3.up * 0.3f, to = c.GetCenterPoint() + Vector3.up * 0.3f;
                        BondFx.Draw(1000 + drawn++, from, to, BondFx.LinkColour, p.Efficiency < 0.99f ? 0.65f : 1f, 0.12f);
                        // The line pools are ticked on this early return too.
                        if (drawn >= 12) { Lines.Tick(); BondFx.Tick(); return; }
                    }
                }
                Lines.Tick(); BondFx.Tick();
            }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")] private static class ExitWorld
        {
            private static void Prefix()
            {
                bonds.Clear();
                // The cache is keyed by ZDO ids and data revisions, which can repeat in the next world.
                cache.Clear(); registered = null;
            }
        }
        /// <summary>
        /// Each spawn starts with no bonds and ensures the RPC handlers exist on the current
        /// ZRoutedRpc.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")] private static class Spawn { private static void Postfix(Player __instance) { if (__instance == Player.m_localPlayer) { bonds.Clear(); Register(); } } }
        /// <summary>
        /// Clearing the remembered instance makes the next Register call register the handlers
        /// again.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")] private static class Hook { private static void Postfix() { registered = null; } }
    }
}
