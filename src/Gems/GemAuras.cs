/*
 * Runs the local player's aura gems from a Harmony postfix on Player.Update. Each frame it ticks
 * the retort ring and the air bolt, runs a board pulse whenever the pulse timer falls due, and
 * then expires held buffs. A pulse walks the working aura nodes twice: once to publish visuals,
 * then to apply each gem's effect and collect buff-support offers. Share hands those offers out
 * strongest first. Buffs travel as a text payload from Encode, either straight into the local held
 * table through Received or over a routed RPC registered once per ZRoutedRpc instance. The held
 * table feeds AddStats, and ZNet shutdown clears it along with the timers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems
{
    // Auras you hold: every working aura gem on the board pulses its buff, ward or
    // damage field around you, and its buffs reach the allies in its radius.
    public static class GemAuras
    {
        /// <summary>
        /// Counters that only grow: Pulses rises once per working aura per pulse, and BuffsSent
        /// once per routed buff RPC.
        /// </summary>
        public static int Pulses, BuffsSent;
        public static int CurseTicks;
        public static int PoisonTicks;
        public static int AirBolts;
        public static int RetortTicks;
        public static int Shared;
        /// <summary>
        /// Time.time at which the next board pulse is due; setting it to 0 makes the next Update
        /// pulse at once.
        /// </summary>
        static float nextPulse;
        /// <summary>
        /// Raised only around SelfPoison's own Damage call, so FireTaken can tell the aura's
        /// self-drain from real incoming damage.
        /// </summary>
        [ThreadStatic] static int selfDepth;

        static StatSet S => Progress.Current?.Stats;
        static Player Me => Player.m_localPlayer;

        /// <summary>
        /// Zeroing the due time lets the next Update pulse the changed board at once instead of
        /// waiting out the current interval.
        /// </summary>
        public static void SchemeChanged()
        {
            nextPulse = 0f;
        }

        static IEnumerable<Node> Working()
        {
            // A lazy iterator: every caller re-walks the live board, so Has, Find and Pulse always
            // see the current Works state and only Aura-role nodes.
            foreach (Node b in GemPlayer.Scheme.Nodes.Values)
            {
                if (b.Works && b.Def.Role == Role.Aura)
                {
                    yield return b;
                }
            }
        }

        public static bool Has(string id)
        {
            // Linear scan that stops at the first working aura with this id.
            foreach (Node c in Working())
            {
                if (c.Def.Id == id)
                {
                    return true;
                }
            }

            return false;
        }

        static Node Find(string id)
        {
            // Returns the first working aura with this id, or null; the retort, rain and air code
            // treat null as the aura being off.
            foreach (Node b in Working())
            {
                if (b.Def.Id == id)
                {
                    return b;
                }
            }

            return null;
        }

        public static float Radius(Node a)
        {
            // The 0.5 floor keeps every aura's reach positive; if GemCast.Radius yields 0.2, the
            // aura still reaches 0.5.
            return Mathf.Max(0.5f, GemCast.Radius(a, GemCatalog.Value(a.Def, "radius", a.Rank)));
        }

        public static float Strength(Node a)
        {
            // Rank scaling is applied on top of EffectStrength; Retort uses EffectStrength alone
            // because its rate already comes from a rank value.
            return EffectStrength(a) * GemCatalog.Rank(1f, a.Rank);
        }

        static float EffectStrength(Node a)
        {
            // Multiplies the gem's aura strength by one plus its effect increase; an EffectInc of
            // 0.2 gives 1.2 times the strength.
            return Auras.Strength(GemCast.With(a)) * (1f + a.Mods.EffectInc);
        }

        public static Mod Bulwark(Node a)
        {
            // A More-form block power row taken from the gem's "more" value at its rank.
            return new Mod(Stat.BlockPowerPct, GemCatalog.Value(a.Def, "more", a.Rank), false) { Form = Form.More };
        }

        // An aura bound to its bearer serves the bearer and nobody else.
        public static bool BearerOnly(Node a)
        {
            // Callers turn a true result into a direct Received for the local player and skip
            // every range query and RPC.
            return a.Mods.SelfOnly;
        }

        // The next pulse is due one interval on; a tick that fell behind re-bases
        // instead of catching up.
        internal static float NextPulse(float due, float now, float pulse)
        {
            // With due 10, pulse 2 and now 11, the result is 12; with now 13 the tick fell behind,
            // so the result is 15 and only one pulse fires instead of a burst.
            float next = due + pulse;
            return next > now ? next : now + pulse;
        }

        static void Pulse(Player me)
        {
            // Over capacity no aura works: clearing the board commits the empty set.
            if (GemPlayer.Scheme.OverCapacity)
            {
                // Zero bits clear the board decal, and a Begin with no Set before Commit commits
                // an empty set of looks.
                AuraDecals.PublishBoard(me, 0);
                AuraLooks.Begin();
                AuraLooks.Commit(me);
                return;
            }
            // The same tunable and 0.1 floor as in Tick, so this pulse length matches the interval
            // that scheduled the pulse.
            float linger = Mathf.Max(0.1f, Tunables.Of("gem.board.aura-pulse"));
            // Buffs are held for 2.5 pulses so they outlast a late pulse; a 1 s pulse holds for
            // 2.5 s.
            float hold = linger * 2.5f;
            AuraLooks.Begin();
            // The board effect is replace-last: publish the visible stations'
            // union in the same pulse.
            int boardBits = 0;
            foreach (Node b in Working())
            {
                // A hidden gem leaves no board bit, but unless it is bearer-only it still sets its
                // radius look below.
                if (!GemLooks.IsHidden(b.Def.Id))
                {
                    boardBits |= AuraDecals.BoardBit(b.Def.Id);
                }
                // Bearer-only auras get no radius look, since their effect never reaches past the
                // bearer.
                if (BearerOnly(b))
                {
                    continue;
                }

                AuraLooks.Set(b.Def.Id, Radius(b));
            }
            AuraDecals.PublishBoard(me, boardBits);
            AuraLooks.Commit(me);
            // Collect appends to this shared table, so it must start empty for Share to compare
            // only this pulse's offers.
            offers.Clear();
            foreach (Node e in Working())
            {
                Pulses++;
                float r = Radius(e);
                float s = Strength(e);
                // Refreshed every pulse with the hold, so the bearer's status stays up while the
                // aura works and lapses soon after it stops.
                OwnStatus(e.Def, hold);
                GemDef gem = e.Def;
                int clvl = e.Rank;
                string gid = gem.Id;
                switch (gid)
                {
                    // Consecration: a ward of points.
                    case "rune-aura":
                        // Ward points scale linearly with strength: a shield value of 20 at
                        // strength 1.5 grants 30 flat shield.
                        Buff(me, e, r, hold, new Mod[] { new Mod(Stat.ShieldFlat, gem.P("shield") * s, false) });
                        break;
                    case "block-aura":
                        Buff(me, e, r, hold, new Mod[] { Bulwark(e) });
                        break;
                    case "endurance-aura":
                        Buff(me, e, r, hold, new Mod[]
                        {
                            new Mod(Stat.SteadfastReductionPct, gem.P("more") * s, false) { Form = Form.Inc }
                        });
                        break;
                    case "renewal-aura":
                        // The regen value is per second; HealPulse multiplies it by the pulse
                        // length to get each mend.
                        HealPulse(me, e, r, hold, gem.P("regen") * s, linger);
                        break;
                    // Activation: its supports project their own effects.
                    case "activate-aura":
                        // Every support's projection is pooled into one buff under this station's
                        // key; bySupport keeps each support's share by gem instance id so
                        // OwnProjected can pick it out later.
                        List<Mod> pooled = new List<Mod>();
                        Dictionary<string, Mod[]> bySupport = new Dictionary<string, Mod[]>();
                        foreach (Node sup in e.Supports)
                        {
                            if (sup.Gem == null) continue;
                            Mod[] own = Projection(sup.Gem, s);
                            pooled.AddRange(own);
                            // A support with no instance id still adds its rows to the pool but
                            // can never be matched in OwnProjected.
                            if (sup.Gem?.Iid != null)
                            {
                                bySupport[sup.Gem.Iid] = own;
                            }
                        }
                        // With no projected rows, no buff goes out and giftsSent keeps its
                        // previous value.
                        if (pooled.Count <= 0)
                        {
                            break;
                        }

                        Mod[] ask = pooled.ToArray();
                        // Recorded before Buff encodes the same rows, so the payload stored here
                        // equals the one the local player ends up holding.
                        giftsSent = new GiftsSent { Payload = Encode(ask), BySupport = bySupport };
                        Buff(me, e, r, hold, ask);
                        break;
                    // Desolation: poison over time to foes in your reach, and a slow
                    // self-drain; both tick at the pulse for the same seconds.
                    case "poison-aura":
                        // Poison per pulse is the per-second value times the pulse length times
                        // strength; 10 dps over a 1 s pulse at strength 1.5 gives 15, before
                        // GemCast.Periodic adjusts it.
                        HitData.DamageTypes pdmg = new HitData.DamageTypes { m_poison = gem.P("dps") * linger * s };
                        GemCast.Periodic(ref pdmg, e);
                        foreach (Character h in GemRuntime.EnemiesNear(me.transform.position, r, me))
                        {
                            GemHits.DealPeriodic(h, me, pdmg, HitData.HitType.Poisoned, e, false, true);
                            PoisonTicks++;
                        }

                        // The self-drain ignores strength: it uses the same dps and pulse length,
                        // scaled only by the gem's "self" value at its rank.
                        SelfPoison(me, gem.P("dps") * linger * GemCatalog.Value(gem, "self", clvl));
                        break;
                    // Curses: every maintained curse among its supports, to the
                    // whole field at once, reapplied each pulse.
                    case "aura-curses":
                        // Every enemy in reach takes every working curse, so CurseTicks counts
                        // enemy-curse pairs; three foes under two curses add six.
                        foreach (Character w in GemRuntime.EnemiesNear(me.transform.position, r, me))
                        {
                            foreach (Node cur in e.Curses)
                            {
                                // A depowered curse maintains nothing here.
                                if (!cur.Works) continue;
                                // A fresh SupportMods per cast merges the curse's own supports
                                // with the station's, so the curse carries both.
                                SupportMods om = new SupportMods();
                                om.Add(cur.Mods);
                                om.Add(e.Mods);
                                Curses.Cast(me, w, cur.Gem, om, Curses.Mode.Maintained, hold,
                                    GemCast.Own(cur));
                                CurseTicks++;
                            }
                        }

                        break;
                    default:
                        // An extension's pulse.
                        if (gem.Ext != null)
                        {
                            // The extension gets the radius, strength, pulse length and hold that
                            // the built-in cases use.
                            gem.Ext.Pulse(e, me, r, s, linger, hold);
                        }

                        break;
                }

                // Applied after the switch, so any buff-tagged station offers its supports
                // whatever its own case did.
                if ((gem.Tags & Tag.BuffAura) != 0)
                {
                    Collect(e, r, s);
                }
            }

            // Share runs after every station has collected, so the strongest offer of each support
            // can be chosen across stations.
            Share(me, hold);
        }

        // One buff projection's rows, carrying their own radius, and their
        // footprint's size (the sum of row magnitudes).
        sealed class Offer
        {
            /// <summary>
            /// Size is the sum of the rows' absolute values and is the only thing Share compares
            /// between offers.
            /// </summary>
            public Node Aura;
            public float Radius;
            public float Size;
            public Mod[] Mods;
        }

        /// <summary>
        /// Offers are keyed by support definition id; served holds the player ids already reached
        /// for the support id being shared.
        /// </summary>
        static readonly Dictionary<string, List<Offer>> offers = new Dictionary<string, List<Offer>>();
        static readonly HashSet<long> served = new HashSet<long>();

        // Collect: a buff support's rows at its rank, scaled by the station's strength,
        // offered per support id.
        static void Collect(Node station, float r, float k)
        {
            // Skips supports without a definition or not marked as aura supports. Each row is
            // scaled by the station strength: rows 0.1 and -0.05 at strength 2 become 0.2 and
            // -0.1, with size 0.3.
            foreach (Node e in station.Supports)
            {
                GemDef p = e.Gem?.Def;
                if (p == null || !p.IsAuraSupport)
                {
                    continue;
                }

                List<Mod> single = new List<Mod>();
                float size = 0f;
                foreach (Mod m in p.RowsAt(e.Gem.Rank, true))
                {
                    Mod mm = m;
                    mm.Value *= k;
                    single.Add(mm);
                    size += Mathf.Abs(mm.Value);
                }

                // A support with no rows at its rank makes no offer, so it cannot outrank a real
                // one.
                if (single.Count == 0)
                {
                    continue;
                }

                if (!offers.TryGetValue(p.Id, out List<Offer> o))
                {
                    // Each support id gets its list on its first offer.
                    offers[p.Id] = o = new List<Offer>();
                }

                o.Add(new Offer { Aura = station, Radius = r, Size = size, Mods = single.ToArray() });
            }
        }

        // Each ally in reach gets the strongest offer of each buff support once.
        static void Share(Player me, float hold)
        {
            // Offers are sorted largest first and served is reset per support id, so each player
            // receives at most one offer per support: the largest whose station reaches them.
            foreach (KeyValuePair<string, List<Offer>> kv in offers)
            {
                // Strongest first.
                kv.Value.Sort((x, y) => y.Size.CompareTo(x.Size));
                served.Clear();
                foreach (Offer o in kv.Value)
                {
                    string payload = Encode(o.Mods);
                    // A bearer-only offer takes the local player's slot for this support, so a
                    // smaller offer from another station no longer reaches the bearer.
                    if (BearerOnly(o.Aura))
                    {
                        // A bearer aura serves the local player and nobody else in reach.
                        if (served.Add(me.GetPlayerID()))
                        {
                            Received(me.GetPlayerID(), kv.Key, payload, hold);
                        }

                        Shared++;
                        continue;
                    }

                    near.Clear();
                    // Each offer uses its own station's radius, so a weaker offer can still reach
                    // allies that a stronger one's station cannot.
                    Character.GetCharactersInRange(me.transform.position, o.Radius, near);
                    foreach (Character c in near)
                    {
                        if (!(c is Player p))
                        {
                            continue;
                        }

                        if (Auras.Allied(me, p) && served.Add(p.GetPlayerID()))
                        {
                            Send(me, p, kv.Key, payload, hold);
                        }
                    }

                    near.Clear();
                    Shared++;
                }
            }

            // Emptied so the next pulse starts with no stale offers or served ids.
            offers.Clear();
            served.Clear();
        }

        /// <summary>
        /// Shared scratch list for the range queries in Share, BuffAround, Buff and HealPulse; each
        /// clears it before and after use, so nothing called while it is being walked may fill it.
        /// </summary>
        static readonly List<Character> near = new List<Character>();
        static void Send(Player me, Player p, string key, string payload, float hold)
        {
            // The local player never goes over the network; its buff lands in the held table
            // directly.
            if (p == me)
            {
                Received(me.GetPlayerID(), key, payload, hold);
                return;
            }

            ZNetView nv = p.m_nview;
            if (nv == null || !nv.IsValid())
            {
                return;
            }

            // Registering first means the handler exists on the current RPC instance before the
            // first routed buff goes out.
            Register();
            // Routed to the peer that owns the target player's ZDO, with the sender's player id as
            // the source; the argument types match the handler in Register.
            ZRoutedRpc.instance?.InvokeRoutedRPC(nv.GetZDO().GetOwner(), BuffRpc, me.GetPlayerID(), key, payload, hold);
            BuffsSent++;
        }

        // One extension buff to the allies in its radius.
        internal static void BuffFor(Player me, Node a, float radius, float hold, Mod[] mods)
        {
            // Null or empty input is dropped here, so extensions cannot send an empty buff.
            if (me == null || a == null || mods == null || mods.Length == 0)
            {
                return;
            }

            Buff(me, a, radius, hold, mods);
        }

        // The bearer's own status line for a working aura.
        static void OwnStatus(GemDef d, float hold)
        {
            // Keyed by gem id, so each aura has one own-status line that every pulse refreshes.
            TimedStatus.Show("GemAura.own." + d.Id, GemCatalog.Name(d),
                string.Format(L.Id("ui.aura.own", "{0} is on: it reserves eitr while it works."), GemCatalog.Name(d)),
                GemArt.StatusKey(d), hold);
        }

        // One station, aimed at a centre: its mods go to every allied player there.
        // Returns the receivers, with a status when I am among them.
        internal static int BuffAround(Player me, Node a, Vector3 centre, float radius, float hold,
            Mod[] mods)
        {
            // Unlike Buff, this ignores bearer-only, skips creatures and counts receivers. The
            // self status key matches Received's key format, so Expire hides it together with the
            // held entry.
            if (me == null || a == null || mods == null || mods.Length == 0)
            {
                return 0;
            }
            string payload = Encode(mods);
            string key = a.Def.Id;
            int n = 0;
            near.Clear();
            Character.GetCharactersInRange(centre, radius, near);
            foreach (Character c in near)
            {
                if (!(c is Player p) || !Auras.Allied(me, p))
                {
                    continue;
                }

                if (p == me)
                {
                    // Received shows no status for buffs from oneself, so the status line is shown
                    // here instead.
                    Received(me.GetPlayerID(), key, payload, hold);
                    n++;
                    TimedStatus.Show("GemAura." + me.GetPlayerID().ToString(CultureInfo.InvariantCulture) + ":" + key,
                        GemCatalog.Name(a.Def),
                        string.Format(L.Id("ui.aura.point", "Under {0}: you stand within its reach."), GemCatalog.Name(a.Def)),
                        GemArt.StatusKey(a.Def), hold);
                }
                else
                {
                    ZNetView nv = p.m_nview;
                    if (nv == null || !nv.IsValid())
                    {
                        continue;
                    }

                    Register();
                    ZRoutedRpc.instance?.InvokeRoutedRPC(nv.GetZDO().GetOwner(), BuffRpc, me.GetPlayerID(), key, payload, hold);
                    BuffsSent++;
                    n++;
                }
            }
            near.Clear();
            return n;
        }

        const string BuffRpc = "PT_GemBuff";
        /// <summary>
        /// The RPC instance the handler was registered on; a new instance after reconnecting
        /// differs from it and triggers a fresh registration.
        /// </summary>
        static ZRoutedRpc registered;
        // A creature's take on an aura gift: its owner holds the gift's payload.
        const string CreatureGiftsRpc = "PT_CircleGifts";

        static void Register()
        {
            // Registration happens once per ZRoutedRpc instance, so calling this before every send
            // costs only a comparison.
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance)
            {
                return;
            }

            registered = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<long, string, string, float>(BuffRpc,
                (long sender, long source, string key, string payload, float seconds) => ReceivedFrom(sender, source, key, payload, seconds));
        }

        // A buff over the wire counts only from a living allied player whose owner sent it.
        static void ReceivedFrom(long sender, long source, string key, string payload, float seconds)
        {
            // Finds the claimed source among known players and accepts the buff only if that
            // player is alive, allied and owned by the sending peer. An unknown source is ignored,
            // and the scan stops at the first id match either way.
            Player me = Me;
            if (me == null)
            {
                return;
            }

            foreach (Player from in Player.GetAllPlayers())
            {
                if (from == null || from == me || from.GetPlayerID() != source)
                {
                    continue;
                }

                if (!from.IsDead() && from.m_nview?.GetZDO()?.GetOwner() == sender && Auras.Allied(from, me))
                {
                    Received(source, key, payload, seconds);
                }

                return;
            }
        }

        static void Buff(Player me, Node a, float radius, float hold, Mod[] mods)
        {
            // The payload is encoded once and reused for every receiver in range.
            string payload = Encode(mods);
            string key = a.Def.Id;
            if (BearerOnly(a))
            {
                // A bearer-only aura is held by the bearer alone and never reaches allies.
                Received(me.GetPlayerID(), key, payload, hold);
                return;
            }

            near.Clear();
            Character.GetCharactersInRange(me.transform.position, radius, near);
            foreach (Character c in near)
            {
                // Allied players go through Send, including the bearer, who is usually within
                // their own radius.
                if (!Auras.Allied(me, c))
                {
                    continue;
                }

                if (c is Player p)
                {
                    Send(me, p, key, payload, hold);
                }
                else if (a.Def.Gifts && c.m_nview != null && c.m_nview.IsValid())
                {
                    // An allied creature takes the gift through whoever owns it right now.
                    if (c.m_nview.IsOwner()) TrinketCreatureEffects.HoldGifts(c, me.GetZDOID(), payload, hold);
                    else c.m_nview.InvokeRPC(GemAuras.CreatureGiftsRpc, me.GetZDOID(), payload, hold);
                }
            }

            near.Clear();
        }

        // Renewal: the aura's buff plus a mend of this pulse's share to every ally in reach.
        static void HealPulse(Player me, Node a, float radius, float hold, float perSecond, float pulse)
        {
            // With a regen of 6 per second and a 1 s pulse, each ally in reach mends by 6. The
            // empty-mods buff still refreshes a held entry and status for everyone in reach.
            float amount = perSecond * pulse;
            Buff(me, a, radius, hold, new Mod[0]);
            if (amount <= 0f)
            {
                return;
            }

            if (BearerOnly(a))
            {
                Mend(me, me, amount);
                return;
            }

            near.Clear();
            Character.GetCharactersInRange(me.transform.position, radius, near);
            foreach (Character c in near)
            {
                if (Auras.Allied(me, c))
                {
                    Mend(me, c, amount);
                }
            }

            near.Clear();
        }

        static void Mend(Player me, Character c, float amount)
        {
            // Dead or full-health characters are skipped, so AuraHeals counts only heals that were
            // actually applied.
            if (c == null || c.IsDead() || c.GetHealth() >= c.GetMaxHealth())
            {
                return;
            }

            c.Heal(amount, true);
            AuraHeals++;
            if (c == me)
            {
                // Kept only when the bearer heals themselves.
                LastBearerHeal = amount;
            }
        }

        static void SelfPoison(Player me, float amount)
        {
            // A zero or negative drain applies no hit at all.
            if (amount <= 0f)
            {
                return;
            }

            // Desolation's drain on its bearer: neither blockable nor dodgeable,
            // and while it lands FireTaken ignores the damage.
            HitData hit = new HitData();
            hit.m_damage.m_poison = amount;
            hit.m_point = me.GetCenterPoint();
            hit.m_dir = Vector3.up;
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            Combat.Echo.Mark(hit);
            // Raised inside try/finally, so an exception from Damage cannot leave FireTaken muted.
            selfDepth++;
            try
            {
                me.Damage(hit);
            }
            finally
            {
                selfDepth--;
            }
        }

        const string RetortStatus = "GemAura.retort";
        const int Window = 32;
        /// <summary>
        /// A ring buffer of 32 time and damage samples; once more than 32 hits land within a
        /// second, the oldest are overwritten and drop out of the sum.
        /// </summary>
        static readonly float[] takenAt = new float[Window];
        static readonly float[] takenFire = new float[Window];
        static int takenNext;
        // The ring: accrued fire, its damage per second, and its end.
        static float retortDps;
        /// <summary>
        /// Time.time at which the ring stops burning; each recorded hit pushes it out by the gem's
        /// duration.
        /// </summary>
        static float retortUntil;
        static float retortNext;
        static float retortRadius;

        // Retort's recorder: damage taken over the last second feeds the ring.
        public static void FireTaken(float damage)
        {
            // Nothing is recorded when retort is not working, the damage is not positive, or the
            // hit is the aura's own self-drain.
            Node g = Find("effect-retort");
            if (g == null || damage <= 0f || selfDepth > 0)
            {
                return;
            }

            takenAt[takenNext] = Time.time;
            takenFire[takenNext] = damage;
            takenNext = (takenNext + 1) % Window;

            // Sums only samples from the last second: hits of 20 and 30 with a share of 0.1 and
            // DamageMore 1 give a rate of 5 fire per second.
            float fire = 0;
            float floor = Time.time - 1f;
            for (int i = 0; i < Window; i++)
            {
                if (takenAt[i] > floor && takenAt[i] <= Time.time)
                {
                    fire += takenFire[i];
                }
            }

            retortDps = fire * GemCatalog.Value(g.Def, "share", g.Rank) * g.Mods.DamageMore;
            float hold = GemCast.Duration(g, g.Def.P("duration"), GemCast.Scope(g.Def));
            retortUntil = Time.time + hold;
            retortRadius = Radius(g);
            // An idle ring whose next tick lies in the past is re-based to now, so a fresh hit
            // burns on the next Update instead of releasing ticks it missed.
            if (retortNext < Time.time)
            {
                retortNext = Time.time;
            }

            if (!GemLooks.IsHidden(g.Def.Id))
            {
                RetortFx.Publish(Me, retortRadius, hold);
            }

            TimedStatus.Show(RetortStatus, GemCatalog.Name(g.Def),
                L.Id("status.GemAura.retort.tip", "<link=\"incoming-damage\">Incoming</link> fire or ignite damage feeds the burning ring around you."),
                GemArt.StatusKey(g.Def), hold);
        }

        // The ring burns foes around its bearer: a 0.25 s slot of the accrued rate.
        static void Retort(Player me)
        {
            // Ticks only while the ring is lit and its 0.25 s slot has come round.
            if (Time.time >= retortUntil || Time.time < retortNext)
            {
                return;
            }

            Node g = Find("effect-retort");
            if (g == null)
            {
                // With the gem gone the ring ends at once and its status is hidden.
                retortUntil = 0f;
                TimedStatus.Hide(RetortStatus);
                return;
            }

            retortNext = Time.time + 0.25f;
            HitData.DamageTypes d = new HitData.DamageTypes();
            // Each slot deals a quarter of the rate scaled by effect strength: 5 per second at
            // strength 1.2 deals 1.5 fire per tick.
            d.m_fire = retortDps * 0.25f * EffectStrength(g);
            GemCast.Periodic(ref d, g, HitData.HitType.Burning);
            foreach (Character h in GemRuntime.EnemiesNear(me.transform.position, retortRadius, me))
            {
                GemHits.DealPeriodic(h, me, d, HitData.HitType.Burning, g, true, true);
                RetortTicks++;
            }
        }

        // Rain reads the local player's rain aura through these hooks.
        static bool RainQuiet(Player p)
        {
            // Installed into AirRain by Spawn; true only for the local player whose rain aura is
            // hidden.
            if (p == Me)
            {
                Node g = Find("effect-rain");
                if (g != null)
                {
                    return GemLooks.IsHidden(g.Def.Id);
                }
            }

            return false;
        }

        static float RainRadius(Player p)
        {
            // Other players and a missing rain aura get radius 0.
            if (p != Me)
            {
                return 0f;
            }

            Node rain = Find("effect-rain");
            return rain == null ? 0f : Radius(rain);
        }

        /// <summary>
        /// Keys are "playerId:gemKey", so one source and gem hold one entry that newer payloads
        /// replace.
        /// </summary>
        static readonly Dictionary<string, Held> held = new Dictionary<string, Held>();
        sealed class Held { public string Payload; public Mod[] Mods; public float Until; }

        // Every held buff adds its mods to the local player's stats, with a short
        // grace past its hold.
        public static void AddStats(StatSet target, Player p)
        {
            // Only the local player's stats take held buffs, and entries count until 0.6 s past
            // their hold.
            if (target == null || p == null || p != Me || held.Count == 0)
            {
                return;
            }

            foreach (Held h in held.Values)
            {
                if (Time.time <= h.Until + 0.6f && h.Mods != null)
                {
                    target.AddAll(h.Mods);
                }
            }
        }

        static void Expire(Player me)
        {
            if (held.Count > 0)
            {
                // Expired keys are gathered first, because a Dictionary cannot be modified while
                // it is being enumerated.
                List<string> gone = null;
                foreach (KeyValuePair<string, Held> kv in held)
                {
                    if (Time.time > kv.Value.Until)
                    {
                        (gone ??= new List<string>()).Add(kv.Key);
                    }
                }

                if (gone != null)
                {
                    foreach (string k in gone)
                    {
                        held.Remove(k);
                        // The status key matches the one Received and BuffAround used for this
                        // entry.
                        TimedStatus.Hide("GemAura." + k);
                    }
                    heldChanged = true;
                }
            }

            // The stat recompute is heavy: coalesce changes behind a short cooldown.
            if (heldChanged && Time.time >= nextRecompute)
            {
                // A change made during the cooldown keeps heldChanged set, so it is applied when
                // the 0.5 s cooldown ends rather than lost.
                heldChanged = false;
                nextRecompute = Time.time + 0.5f;
                Progress.Current?.RecomputeStats();
            }
        }

        static bool heldChanged;
        static float nextRecompute;

        // A buff that reached me: held under its source and key for the given seconds.
        static void Received(long source, string key, string payload, float seconds)
        {
            if (Me == null || string.IsNullOrEmpty(key))
            {
                return;
            }

            // Holds are clamped to 0 to 60 s whatever the sender asked for.
            seconds = Mathf.Clamp(seconds, 0f, 60f);
            string k = source.ToString(CultureInfo.InvariantCulture) + ":" + key;
            // An unchanged payload only extends the hold and the status, which needs no decode and
            // no stat recompute.
            if (held.TryGetValue(k, out Held h) && h.Payload == payload)
            {
                h.Until = Time.time + seconds;
            }
            else
            {
                held[k] = new Held { Payload = payload, Mods = Decode(payload), Until = Time.time + seconds };
                heldChanged = true;
            }
            GemDef skill = GemCatalog.Find(key);
            // Statuses appear only for buffs from other players; spell gems use their spell
            // tooltip.
            if (skill != null && source != Me.GetPlayerID())
            {
                TimedStatus.Show("GemAura." + k, GemCatalog.Name(skill),
                    skill.IsSpell ? SpellGems.StatusTip(skill)
                        : string.Format(L.Id("ui.aura.under", "Under {0}: an ally's aura is on you."), GemCatalog.Name(skill)),
                    GemArt.StatusKey(skill), seconds);
            }
        }

        // A buff the local player holds on itself, under its own key.
        internal static void SelfBuff(Player me, string key, float hold, params Mod[] mods)
        {
            // Only the local player can hold a self-buff.
            if (me == null || me != Me || string.IsNullOrEmpty(key) || mods == null)
            {
                return;
            }

            string k = me.GetPlayerID().ToString(CultureInfo.InvariantCulture) + ":" + key;
            // The mods are stored as given, not decoded from their payload, and nextRecompute 0
            // lets the next Expire recompute at once.
            held[k] = new Held { Payload = Encode(mods), Mods = mods, Until = Time.time + Mathf.Max(0f, hold) };
            heldChanged = true;
            nextRecompute = 0f;
        }

        internal static void Drop(Player me, string key)
        {
            if (me == null || string.IsNullOrEmpty(key))
            {
                return;
            }

            string k = me.GetPlayerID().ToString(CultureInfo.InvariantCulture) + ":" + key;
            // Removing a key that is not held changes nothing and forces no recompute.
            if (held.Remove(k))
            {
                TimedStatus.Hide("GemAura." + k);
                heldChanged = true;
            }
        }

        // The last activation payload sent, with each support's own projection.
        static GiftsSent giftsSent;
        /// <summary>
        /// Overwritten by each activation pulse that sends rows; OwnProjected compares its payload
        /// with the one actually held.
        /// </summary>
        sealed class GiftsSent { public string Payload; public Dictionary<string, Mod[]> BySupport; }

        // The projection the station's supports hold on my own sheet right now,
        // as long as the sent payload is still the one held.
        internal static IEnumerable<Mod> OwnProjected(Node e)
        {
            // Lazy: the checks run on enumeration. It yields nothing for gifting gems, stations
            // without supports, a missing or stale held activation buff, or a held payload from a
            // different pulse.
            Player me = Me;
            GiftsSent sent = giftsSent;
            if (me == null || e == null || sent == null || e.Def.Gifts)
            {
                yield break;
            }

            if (e.Supports.Count == 0)
            {
                yield break;
            }

            // The key is the one Buff uses for the activation station when the bearer receives it,
            // with the same 0.6 s grace that AddStats allows.
            if (!held.TryGetValue(me.GetPlayerID().ToString(CultureInfo.InvariantCulture) + ":activate-aura", out Held gifted) || Time.time > gifted.Until + 0.6f)
            {
                yield break;
            }

            if (gifted.Payload != sent.Payload)
            {
                yield break;
            }

            foreach (Node sup in e.Supports)
            {
                if (sup.Gem?.Iid != null && sent.BySupport.TryGetValue(sup.Gem.Iid, out Mod[] own))
                {
                    foreach (Mod m in own)
                    {
                        yield return m;
                    }
                }
            }
        }

        public static int HeldCount => held.Count;

        // The wire for aura buffs: stat|form|value|overs[|from:per] entries,
        // ';'-separated, culture-invariant.
        static string Encode(Mod[] mods)
        {
            // A mod with stat 3, form 1, value 0.15, subjects 2 and 5 and no source encodes as
            // "3|1|0.15|2.5"; the field separator after the value is always written, so a mod
            // without subjects still has an empty fourth field.
            StringBuilder s = new StringBuilder();
            foreach (Mod m in mods)
            {
                if (s.Length > 0) s.Append(';');
                s.Append((int)m.Key).Append('|').Append((int)m.Form).Append('|')
                    .Append(m.Value.ToString("0.#####", CultureInfo.InvariantCulture)).Append('|');
                if (m.Overs != null)
                {
                    for (int i = 0; i < m.Overs.Length; i++)
                    {
                        if (i > 0) s.Append('.');
                        s.Append((int)m.Overs[i]);
                    }
                }
                if (m.From != AffixSource.None)
                    s.Append('|').Append((int)m.From).Append(':')
                        .Append(m.Per.ToString("0.#####", CultureInfo.InvariantCulture));
            }
            return s.ToString();
        }

        internal static Mod[] Decode(string raw)
        {
            List<Mod> mods = new List<Mod>();
            // A null or empty payload yields an empty array, which is how HealPulse's empty buff
            // decodes.
            if (string.IsNullOrEmpty(raw))
            {
                return mods.ToArray();
            }

            foreach (string part in raw.Split(';'))
            {
                string[] f = part.Split('|');
                // A malformed entry is skipped alone: it needs four fields, integer stat and form,
                // and a finite value within ±1000 for a defined stat.
                if (f.Length < 4 || !int.TryParse(f[0], out int t) || !int.TryParse(f[1], out int form) ||
                    !float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ||
                    float.IsNaN(v) || Mathf.Abs(v) > 1000f || !Enum.IsDefined(typeof(Stat), t))
                {
                    continue;
                }

                // Forms outside 0 to 3 are clamped, not rejected.
                Mod m = new Mod((Stat)t, v, false) { Form = (Form)Mathf.Clamp(form, 0, 3) };
                // Unknown subjects are dropped.
                if (f[3].Length > 0)
                {
                    List<Subject> shoots = new List<Subject>();
                    foreach (string p in f[3].Split('.'))
                    {
                        if (int.TryParse(p, out int o) && Enum.IsDefined(typeof(Subject), o))
                        {
                            shoots.Add((Subject)o);
                        }
                    }

                    // If every subject is unknown, Overs stays unset and the mod applies without
                    // subjects.
                    if (shoots.Count > 0)
                    {
                        m.Overs = shoots.ToArray();
                    }
                }

                if (f.Length >= 5)
                {
                    string[] j = f[4].Split(':');
                    // A fifth field must be "source:per" with a defined source and 0 < per < 1e6;
                    // otherwise the whole entry is dropped, and NaN fails the per test.
                    if (j.Length != 2 || !int.TryParse(j[0], out int joiner) || !Enum.IsDefined(typeof(AffixSource), joiner) ||
                        !float.TryParse(j[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float per) ||
                        !(per > 0f) || !(per < 1e6f))
                    {
                        continue;
                    }

                    m.From = (AffixSource)joiner;
                    m.Per = per;
                }

                mods.Add(m);
            }
            return mods.ToArray();
        }

        // A support's projection at a station's strength: its main line scaled by
        // the strength at the support's rank, its drawback by the softened rank.
        public static Mod[] Projection(GemInstance sp, float strength)
        {
            // The main line scales by strength times the support's rank factor, while drawbacks
            // use only the softened rank and never grow with strength.
            float k = strength * GemCatalog.Rank(1f, sp.Rank);
            float soft = GemCatalog.Soften(1f, sp.Rank);

            Mod Inc(Stat s, float v, params Subject[] o)
            {
                return new Mod(s, v * k, false) { Form = Form.Inc, Overs = o.Length != 0 ? o : null };
            }

            Mod SoftInc(Stat s, float v, params Subject[] o)
            {
                return new Mod(s, v * soft, false) { Form = Form.Inc, Overs = o.Length != 0 ? o : null };
            }

            Mod Chance(Stat s, float units, params Subject[] o)
            {
                // Chance rows depend on rank alone through CountChance, not on strength.
                return new Mod(s, GemCatalog.CountChance(units, sp.Rank), false) { Form = Form.Flat, Overs = o.Length != 0 ? o : null };
            }

            Mod Less(Stat s, float v, params Subject[] o)
            {
                // Less rows are negative More-form rows: 0.05 at a softened rank factor of 1.2
                // gives -0.06.
                return new Mod(s, -v * soft, false) { Form = Form.More, Overs = o.Length != 0 ? o : null };
            }

            // A borrowed-type gem: one damage line for its type's spells.
            int bi = BorrowedTypes.Row(sp.Def.Id);
            // Borrowed-type gems are matched before the id switch and give a damage increase for
            // spells of their type.
            if (bi >= 0)
            {
                return new Mod[] { Inc(Stat.DamagePct, 0.1f, BorrowedTypes.All[bi].Item3, Subject.Spell) };
            }
            switch (sp.Def.Id)
            {
                case "extra-projectile":
                    return new Mod[]
                    {
                        Chance(Stat.AdditionalProjectileChance, 1f),
                        Less(Stat.DamagePct, 0.15f, Subject.Projectile)
                    };
                case "chain":
                    return new Mod[]
                    {
                        Chance(Stat.ProjectileChainChance, 1f, Subject.ChainLightning),
                        Less(Stat.DamagePct, 0.05f, Subject.ChainLightning)
                    };
                case "pierce":
                    return new Mod[]
                    {
                        Chance(Stat.ProjectilePierceChance, 1f),
                        Less(Stat.DamagePct, 0.05f, Subject.Projectile)
                    };
                // At k 1.5 this gives 0.225 increased area and a softened 0.05 less area damage.
                case "wide":
                    return new Mod[]
                    {
                        Inc(Stat.AreaPct, 0.15f),
                        Less(Stat.DamagePct, 0.05f, Subject.Area)
                    };
                case "duration":
                    return new Mod[]
                    {
                        Inc(Stat.EffectDurationPct, 0.15f),
                        SoftInc(Stat.CostPct, 0.05f)
                    };
                case "buildup":
                    return new Mod[]
                    {
                        Inc(Stat.AilmentBuildPct, 0.15f),
                        Less(Stat.DamagePct, 0.05f)
                    };
                case "economy":
                    return new Mod[]
                    {
                        Inc(Stat.CostPct, -0.1f),
                        SoftInc(Stat.AttackSpeedPct, -0.04f)
                    };
                case "minion-life":
                    return new Mod[]
                    {
                        Inc(Stat.MaxHealthPct, 0.2f, Subject.Minion),
                        Less(Stat.MinionDamagePct, 0.05f)
                    };
                case "knockback":
                    return new Mod[]
                    {
                        Inc(Stat.KnockbackPct, 0.3f),
                        SoftInc(Stat.AttackSpeedPct, -0.03f)
                    };
                case "aura-self":
                    return new Mod[] { Inc(Stat.AuraEffectPct, 0.12f) };
                case "ailment-burst":
                    return new Mod[]
                    {
                        Inc(Stat.BlastRadiusPct, 0.15f),
                        Less(Stat.DamagePct, 0.05f, Subject.Projectile)
                    };
                case "support-shock":
                    return new Mod[] { Inc(Stat.AilmentBuildPct, 0.25f, Subject.Shock) };
                case "support-heart":
                    return new Mod[]
                    {
                        Inc(Stat.DamagePct, 0.12f, Subject.Fire),
                        SoftInc(Stat.FireResistPct, -0.05f)
                    };
                case "support-curse-power":
                    return new Mod[]
                    {
                        Inc(Stat.AilmentEffectPct, 0.1f, Subject.Curse),
                        SoftInc(Stat.EffectDurationPct, -0.1f, Subject.Curse)
                    };
                default:
                    // An extension's projection, leveled the same way
                    return sp.Def.Ext?.AuraForm(sp.Rank, strength) ?? new Mod[0];
            }
        }

        /// <summary>
        /// AuraHeals counts applied mends; LastBearerHeal is the bearer's latest mend amount.
        /// </summary>
        public static int AuraHeals;
        public static float LastBearerHeal;

        // The air aura: while the bearer has been airborne long enough, a
        // lightning bolt falls on a random foe in reach every cooldown.
        static float nextAir;
        /// <summary>
        /// -1 means not airborne; otherwise it is the Time.time at which the current flight began.
        /// </summary>
        static float airSince = -1f;
        public static bool ForceAir;
        /// <summary>
        /// Why the latest Air call struck or stopped, with AirFound as the latest target count.
        /// </summary>
        public static AirWhy AirStop;
        public static int AirFound;
        static readonly List<Character> skyNear = new List<Character>();

        public enum AirWhy
        {
            None = 0,
            NoAura = 1,
            Grounded = 2,
            Cooldown = 3,
            NoEnemy = 4,
            Struck = 5
        }

        internal static bool Flying(bool off, float now, float after)
        {
            if (!off)
            {
                // Touching ground resets the timer, so each flight has to build up the delay
                // again.
                airSince = -1f;
                return false;
            }

            if (airSince < 0f)
            {
                airSince = now;
            }

            // With a 1.5 s delay after leaving the ground at 10, this is true from 11.5 on.
            return now - airSince >= after;
        }

        internal static float AirSince
        {
            get { return airSince; }
            set { airSince = value; }
        }

        /// <summary>
        /// Negative once the bolt is off cooldown.
        /// </summary>
        internal static float AirReadyIn => nextAir - Time.time;

        static List<Character> SkyTargets(Vector3 at, float radius, Player me)
        {
            // Uses its own scratch list, apart from near, and returns a new list of enemies.
            skyNear.Clear();
            Character.GetCharactersInRange(at, radius, skyNear);
            List<Character> found = new List<Character>();
            foreach (Character c in skyNear)
            {
                if (GemRuntime.Enemy(c, me))
                {
                    found.Add(c);
                }
            }

            skyNear.Clear();
            return found;
        }

        static void Air(Player me)
        {
            bool off = !me.IsOnGround() && !me.IsSwimming() && !me.IsAttached();
            Node a = Find("activate-air-aura");
            // Flight time is tracked even without the aura, with a zero delay in that case.
            bool aloft = Flying(off, Time.time, a != null ? a.Def.P("after") : 0f);
            if (a == null)
            {
                AuraLooks.Aloft(me, false);
                AirStop = AirWhy.NoAura;
                return;
            }

            // ForceAir bypasses the flight-time check.
            bool up = ForceAir || aloft;
            AuraLooks.Aloft(me, up);
            if (!up)
            {
                AirStop = AirWhy.Grounded;
                return;
            }

            if (Time.time < nextAir)
            {
                AirStop = AirWhy.Cooldown;
                return;
            }

            // The cooldown starts before targets are sought, so an empty sky still costs a full
            // cooldown.
            nextAir = Time.time + Cooldowns.Of(a.Def.P("every") * a.Mods.CooldownMore, Subject.PassiveEffect);
            List<Character> targets = SkyTargets(me.transform.position, Radius(a), me);
            AirFound = targets.Count;
            if (targets.Count == 0)
            {
                AirStop = AirWhy.NoEnemy;
                return;
            }

            AirStop = AirWhy.Struck;
            // The first target is picked at random among enemies in reach.
            Character first = targets[UnityEngine.Random.Range(0, targets.Count)];
            HitData.DamageTypes bolt = new HitData.DamageTypes
            {
                m_lightning = GemRuntime.WeaponBase(me, null) * GemCatalog.Value(a.Def, "share", a.Rank) * a.Mods.DamageMore
            };
            int chain = GemCast.ChainTargets(a, Mathf.RoundToInt(a.Def.P("targets")), true);
            // The bolt is the weapon base times the gem's share and damage-more, chained over the
            // computed target count, starting 14 units above the first target.
            GemRuntime.Chain(first, me, bolt, chain, 8f, a, first.GetCenterPoint() + Vector3.up * 14f);
            AirBolts++;
        }

        [HarmonyPatch(typeof(Player), "Update")]
        static class Tick
        {
            /// <summary>
            /// Runs only for the living local player: the ring and bolt every frame, the board when
            /// due, then expiry. An exception is reported rather than rethrown, so the game's
            /// Update is not broken.
            /// </summary>
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || __instance.IsDead())
                {
                    return;
                }

                try
                {
                    Retort(__instance);
                    Air(__instance);
                    if (Time.time >= nextPulse)
                    {
                        // Scheduled before Pulse runs, so a failing pulse still waits a full
                        // interval before the next attempt.
                        nextPulse = NextPulse(nextPulse, Time.time, Mathf.Max(0.1f, Tunables.Of("gem.board.aura-pulse")));
                        Pulse(__instance);
                    }

                    Expire(__instance);
                }
                catch (Exception e)
                {
                    Guard.Report("gems: aura tick", e);
                }
            }
        }

        // Creatures take gifts only from a living allied player whose owner sent them.
        [HarmonyPatch(typeof(Character), "Awake")]
        static class CreatureGiftsReceiver
        {
            /// <summary>
            /// Every non-player character with a valid view registers the gift handler, so any
            /// creature can receive gifts once it is owned.
            /// </summary>
            static void Postfix(Character __instance)
            {
                ZNetView view = __instance.m_nview;
                if (__instance is Player || view == null || !view.IsValid())
                {
                    return;
                }

                view.Register<ZDOID, string, float>(CreatureGiftsRpc, (long sender, ZDOID source, string raw, float hold) =>
                {
                    // Only the current owner acts; empty payloads, payloads over 32768 characters,
                    // and holds outside (0, 60] or NaN are refused.
                    if (!view.IsOwner() || string.IsNullOrEmpty(raw) || raw.Length > 32768 || !(hold > 0f) || !(hold <= 60f))
                    {
                        return;
                    }

                    Player from = ZNetScene.instance?.FindInstance(source)?.GetComponent<Player>();
                    if (from == null || from.IsDead())
                    {
                        return;
                    }

                    // The RPC sender must own the source player's ZDO, and that player must be
                    // allied with the creature.
                    if (from.m_nview?.GetZDO()?.GetOwner() != sender || !Auras.Allied(from, __instance))
                    {
                        return;
                    }

                    TrinketCreatureEffects.HoldGifts(__instance, source, raw, hold);
                });
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        static class Spawn
        {
            /// <summary>
            /// Registers the buff RPC and installs the rain hooks once the local player spawns.
            /// </summary>
            static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                {
                    Register();
                    AirRain.Extra = RainRadius;
                    AirRain.ExtraQuiet = RainQuiet;
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        static class Exit
        {
            /// <summary>
            /// Shutdown forgets the RPC instance, held buffs, the pulse timer and the ring, so the
            /// next session registers again and starts clean.
            /// </summary>
            static void Prefix()
            {
                registered = null;
                held.Clear();
                nextPulse = 0f;
                retortUntil = 0f;
                AuraLooks.Reset();
            }
        }
    }
}
