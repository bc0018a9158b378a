using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems;

/// <summary>The aura role: aura gems that affect the bearer and the allied players near him, pulsed on a fixed
/// cadence, with the buffs sent to allies over the network.</summary>
public static class GemAuras
{
    /// <summary>Pulses fired, applied or not. Whether an aura reached anyone else is <c>BuffsSent</c>.</summary>
    public static int Pulses;

    /// <summary>Buffs delivered to an ally over the network.</summary>
    public static int BuffsSent;
    public static int CurseTicks;
    public static int PoisonTicks;
    public static int AirBolts;
    public static int RetortTicks;
    private static float nextPulse;
    [ThreadStatic] private static int selfDepth;

    private const string BuffRpc = "PT_GemBuff";
    private const int Window = 32;

    private static StatSet S => Progress.Current?.Stats;
    private static Player Me => Player.m_localPlayer;

    /// <summary>A changed scheme redraws the ground at the next pulse, not half a second late.</summary>
    public static void SchemeChanged()
    {
        nextPulse = 0;
    }

    /// <summary>The aura gems that work on the current scheme.</summary>
    private static IEnumerable<Node> Working()
    {
        foreach (Node n in GemPlayer.Scheme.Nodes.Values)
            if (n.Works && n.Def.Role == Role.Aura) yield return n;
    }

    public static bool Has(string id)
    {
        foreach (Node n in Working())
            if (n.Def.Id == id) return true;
        return false;
    }

    private static Node Find(string id)
    {
        foreach (Node n in Working())
            if (n.Def.Id == id) return n;
        return null;
    }

    /// <summary>An aura's radius: the gem's value at its rank, scaled by its supports, never below half a metre.</summary>
    public static float Radius(Node a)
    {
        return Mathf.Max(0.5f, GemCast.Radius(a, GemCatalog.Value(a.Def, "radius", a.Gem.Rank)));
    }

    /// <summary>What the aura is worth right now: its own power, its increased effect and its rank.
    /// <see cref="Pulse"/> spends this exact number.</summary>
    public static float Strength(Node a)
    {
        return Auras.Strength(GemCast.With(a)) * (1 + a.Mods.EffectInc) * GemCatalog.Rank(1f, a.Gem.Rank);
    }

    /// <summary>An aura set to reach only its bearer.</summary>
    public static bool BearerOnly(Node a) => a.Mods.SelfOnly;

    private static void Pulse(Player me)
    {
        // Over capacity has no auras, and the ground is cleared rather than frozen.
        if (GemPlayer.Scheme.OverCapacity) { AuraLooks.Begin(); AuraLooks.Commit(me); return; }
        // The cadence is kept at 0.1 seconds or more, so a zero or negative tunable cannot make
        // the aura pulse every frame.
        float cadence = Mathf.Max(0.1f, Tunables.Of("gem.board.aura-pulse"));
        // Holds last two and a half pulses, so a single late pulse does not drop a buff. With a
        // one second cadence the hold is 2.5 seconds.
        float hold = cadence * 2.5f;
        // Only auras that reach beyond their bearer are drawn on the ground; Commit clears what is no longer here.
        AuraLooks.Begin();
        foreach (Node g in Working())
            if (!BearerOnly(g)) AuraLooks.Set(g.Def.Id, Radius(g));
        AuraLooks.Commit(me);
        foreach (Node a in Working())
        {
            Pulses++;
            float r = Radius(a);
            float s = Strength(a);
            OwnStatus(a.Def, hold);
            switch (a.Def.Id)
            {
                case "rune-aura":  // everyone near, me included, gets the shield.
                    Buff(me, a, r, hold, new Mod(Stat.ShieldFlat, a.Def.P("shield") * s));
                    break;
                case "renewal-aura":  // healing for the bearer and the allies near him.
                    HealPulse(me, a, r, hold, a.Def.P("regen") * s, cadence);
                    break;
                case "endurance-aura":  // the pack gets the being-hit penalty shrunk.
                    Buff(me, a, r, hold, new Mod(Stat.SteadfastReductionPct, a.Def.P("more") * s, false) { Form = Form.Inc });
                    break;
                case "activate-aura":  // sends its supporters' mods on, rank-weighted.
                {
                    List<Mod> sent = new();
                    foreach (Node sp in a.Supports) sent.AddRange(Projection(sp.Gem, s));
                    if (sent.Count > 0) Buff(me, a, r, hold, sent.ToArray());
                    break;
                }
                case "poison-aura":
                {
                    // Every close enemy is poisoned for this pulse's share.
                    HitData.DamageTypes pd = new() { m_poison = a.Def.P("dps") * cadence * s };
                    GemCast.Periodic(ref pd, a);
                    foreach (Character c in GemRuntime.EnemiesNear(me.transform.position, r, me))
                    {
                        GemHits.DealPeriodic(c, me, pd, HitData.HitType.Poisoned);
                        PoisonTicks++;
                    }

                    // And the bearer pays his own poison toll.
                    SelfPoison(me, a.Def.P("dps") * cadence * GemCatalog.Value(a.Def, "self", a.Gem.Rank));
                    break;
                }
                case "aura-curses":  // casts each attached curse on the enemies near the bearer.
                {
                    foreach (Character c in GemRuntime.EnemiesNear(me.transform.position, r, me))
                        foreach (Node cu in a.Curses)
                        {
                            if (!cu.Works) continue;
                            SupportMods m = new();
                            // The curse is cast with the curse's own supports combined with those
                            // of the aura carrying it.
                            m.Add(cu.Mods); m.Add(a.Mods);
                            Curses.Cast(me, c, cu.Gem, m, Curses.Mode.Maintained, hold, GemCast.Own(cu));
                            CurseTicks++;
                        }
                    break;
                }
            }
        }
    }

    /// <summary>Marks the bearer's own aura in his status list for as long as the pulse holds.</summary>
    private static void OwnStatus(GemDef d, float hold)
    {
        TimedStatus.Show("GemAura.own." + d.Id, GemCatalog.Name(d),
            string.Format(L.Id("ui.aura.own", "{0} is on: it reserves eitr while it works."), GemCatalog.Name(d)),
            GemArt.StatusKey(d), hold);
    }

    /// <summary>The self-poison toll of a poison aura, dealt to the bearer as an unblockable, undodgeable hit that is
    /// marked so it is not echoed, and that the retort does not answer.</summary>
    private static void SelfPoison(Player me, float amount)
    {
        if (amount <= 0) return;
        HitData h = new();
        h.m_damage.m_poison = amount;
        h.m_point = me.GetCenterPoint();
        h.m_dir = Vector3.up;
        h.m_blockable = false;
        h.m_dodgeable = false;
        Combat.Echo.Mark(h);
        // The depth counter is raised around the bearer's own hit so that FireTaken, reached while
        // this damage resolves, ignores it.
        selfDepth++;
        try { me.Damage(h); }
        finally { selfDepth--; }
    }

    /// <summary>Registers the buff RPC once per routed-RPC instance.</summary>
    private static void Register()
    {
        // Registration is repeated only when the routed-RPC instance is new, as happens after a
        // reconnect; Exit clears the marker for that.
        if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
        registered = ZRoutedRpc.instance;
        ZRoutedRpc.instance.Register<long, string, string, float>(BuffRpc,
            (long sender, long source, string key, string payload, float seconds) =>
                Received(source, key, payload, seconds));
    }

    private static ZRoutedRpc registered;

    private static readonly List<Character> near = new();

    /// <summary>Sends the caster's mods to every allied player near them, themselves included. An ally stepping away
    /// is no longer refreshed, and the hold runs out a moment later.</summary>
    private static void Buff(Player me, Node a, float radius, float hold, params Mod[] mods)
    {
        string payload = Encode(mods);
        string key = a.Def.Id;
        // A bearer-only aura skips the range search and the network, and is applied straight to
        // the local store.
        if (BearerOnly(a)) { Received(me.GetPlayerID(), key, payload, hold); return; }
        near.Clear();
        Character.GetCharactersInRange(me.transform.position, radius, near);
        foreach (Character c in near)
        {
            if (c is not Player p || !Auras.Allied(me, p)) continue;
            if (p == me) { Received(me.GetPlayerID(), key, payload, hold); continue; }
            ZNetView view = p.m_nview;
            if (view == null || !view.IsValid()) continue;
            Register();
            // The RPC goes to the peer that owns the ally's object, with this player's id as the
            // source, so the receiver can key it by caster.
            ZRoutedRpc.instance?.InvokeRoutedRPC(view.GetZDO().GetOwner(), BuffRpc, me.GetPlayerID(), key, payload, hold);
            BuffsSent++;
        }
        near.Clear();
    }

    /// <summary>Mends the bearer, then the allies near him, by this pulse's share.</summary>
    private static void HealPulse(Player me, Node a, float radius, float hold, float perSecond, float pulse)
    {
        float amount = perSecond * pulse;
        // Buff is called with no mods, so the heal still leaves a held entry and status for each
        // ally in reach.
        Buff(me, a, radius, hold);
        if (amount <= 0) return;
        if (BearerOnly(a)) { Mend(me, me, amount); return; }
        near.Clear();
        Character.GetCharactersInRange(me.transform.position, radius, near);
        foreach (Character c in near)
            if (Auras.Allied(me, c)) Mend(me, c, amount);
        near.Clear();
    }

    public static int AuraHeals;
    public static float LastBearerHeal;

    private static void Mend(Player me, Character c, float amount)
    {
        // Dead characters and those already at full health are skipped, and so are not counted in
        // AuraHeals.
        if (c == null || c.IsDead() || c.GetHealth() >= c.GetMaxHealth()) return;
        c.Heal(amount, true);
        AuraHeals++;
        if (c == me) LastBearerHeal = amount;
    }

    /// <summary>Records the payload under the caster's id, which makes repeats idempotent: a refresh restates the mods with a
    /// new expiry and triggers no recompute, while a change recomputes once.</summary>
    private static void Received(long source, string key, string payload, float seconds)
    {
        if (Me == null || string.IsNullOrEmpty(key)) return;
        // A sender's hold is capped at ten seconds, so one message cannot keep mods on this player
        // for long after its refreshes stop.
        seconds = Mathf.Clamp(seconds, 0f, 10f);
        // The key joins caster and gem, so the same aura from two allies is held twice, while one
        // caster's repeats overwrite each other.
        string k = source.ToString(CultureInfo.InvariantCulture) + ":" + key;
        // A repeat with the same payload only pushes the expiry and the ally's status; the stored
        // mods are kept, no decode runs and nothing is flagged for recompute.
        if (held.TryGetValue(k, out Held prev) && prev.Payload == payload)
        {
            prev.Until = Time.time + seconds;
            if (GemCatalog.Find(key) is { } same && source != Me.GetPlayerID())
                TimedStatus.Show("GemAura." + k, GemCatalog.Name(same), string.Format(L.Id("ui.aura.under", "Under {0}: an ally's aura is on you."), GemCatalog.Name(same)), GemArt.StatusKey(same), seconds);
            return;
        }
        held[k] = new Held { Payload = payload, Mods = Decode(payload), Until = Time.time + seconds };
        heldChanged = true;
        // An ally's aura is shown in the status list when it arrives or changes.
        if (GemCatalog.Find(key) is { } gem && source != Me.GetPlayerID())
            TimedStatus.Show("GemAura." + k, GemCatalog.Name(gem), string.Format(L.Id("ui.aura.under", "Under {0}: an ally's aura is on you."), GemCatalog.Name(gem)), GemArt.StatusKey(gem), seconds);
    }

    private static bool heldChanged;
    private static float nextRecompute;

    /// <summary>Drops the payloads whose refresh stopped, and recomputes when that (or a change received) left something to change.</summary>
    private static void Expire(Player me)
    {
        if (held.Count > 0)
        {
            List<string> gone = null;
            foreach (KeyValuePair<string, Held> e in held)
                if (Time.time > e.Value.Until) (gone ??= new()).Add(e.Key);
            if (gone != null)
            {
                foreach (string k in gone)
                {
                    held.Remove(k);
                    TimedStatus.Hide("GemAura." + k);
                }
                heldChanged = true;
            }
        }
        // Recomputes are throttled to one per half second; a change arriving inside that gap stays
        // flagged and is handled on a later frame.
        if (heldChanged && Time.time >= nextRecompute)
        {
            heldChanged = false;
            nextRecompute = Time.time + 0.5f;
            Progress.Current?.RecomputeStats();
        }
    }

    /// <summary>Adds the held auras' mods to the local player's result stat set.</summary>
    public static void AddStats(StatSet target, Player p)
    {
        if (target == null || p == null || p != Me || held.Count == 0) return;
        foreach (Held h in held.Values)
            if (Time.time <= h.Until + 0.6f && h.Mods != null) target.AddAll(h.Mods);
    }

    /// <summary>How many auras reach this player now.</summary>
    public static int HeldCount => held.Count;

    /// <summary>The projected mods a gem gets while the bearer's own projecting aura holds: the mods of the supports
    /// it shares with that aura, at the aura's strength.</summary>
    internal static IEnumerable<Mod> OwnProjected(Node e)
    {
        Player me = Me;
        if (me == null || e == null || e.Def.Gifts) yield break;
        if (e.Supports.Count == 0) yield break;
        // Own projection applies only while the bearer's own activate-aura payload is held, with
        // the same 0.6 second grace as the stat pass.
        if (!held.TryGetValue(me.GetPlayerID().ToString(CultureInfo.InvariantCulture) + ":activate-aura",
            out Held h) || Time.time > h.Until + 0.6f) yield break;
        foreach (Node a in Working())
        {
            if (!a.Def.Gifts) continue;
            float k = Strength(a);
            foreach (Node s in a.Supports)
                if (e.Supports.Contains(s))
                    foreach (Mod m in Projection(s.Gem, k)) yield return m;
        }
    }

    private static string Encode(Mod[] mods)
    {
        StringBuilder sb = new();
        foreach (Mod m in mods)
        {
            if (sb.Length > 0) sb.Append(';');
            // Entries are separated by ';' and fields by '|', with overs joined by '.'; Decode
            // reads the same layout. Invariant culture keeps the decimal point the same on every
            // client.
            sb.Append((int)m.Key).Append('|').Append((int)m.Form).Append('|')
              .Append(m.Value.ToString("0.#####", CultureInfo.InvariantCulture)).Append('|');
            if (m.Overs != null) for (int i = 0; i < m.Overs.Length; i++)
            {
                if (i > 0) sb.Append('.');
                sb.Append((int)m.Overs[i]);
            }
        }
        return sb.ToString();
    }

    /// <summary>Parses a payload, skipping any entry that is malformed or out of range: the payload comes off
    /// the network.</summary>
    private static Mod[] Decode(string raw)
    {
        List<Mod> mods = new();
        if (string.IsNullOrEmpty(raw)) return mods.ToArray();
        foreach (string part in raw.Split(';'))
        {
            string[] f = part.Split('|');
            // An entry is dropped if it has fewer than four fields, a number that will not parse,
            // a NaN, a size over 1000, or a stat this build does not define.
            if (f.Length < 4
                || !int.TryParse(f[0], out int key) || !int.TryParse(f[1], out int form)
                || !float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                || float.IsNaN(value) || Mathf.Abs(value) > 1000f
                || !Enum.IsDefined(typeof(Stat), key)) continue;
            // An out-of-range form is clamped into 0 to 3, not rejected.
            Mod m = new((Stat)key, value) { Form = (Form)Mathf.Clamp(form, 0, 3) };
            if (f[3].Length > 0)
            {
                List<Subject> overs = new();
                foreach (string o in f[3].Split('.'))
                    if (int.TryParse(o, out int s) && Enum.IsDefined(typeof(Subject), s)) overs.Add((Subject)s);
                if (overs.Count > 0) m.Overs = overs.ToArray();
            }
            mods.Add(m);
        }
        return mods.ToArray();
    }

    /// <summary>The auras received, keyed by caster id and gem id.</summary>
    private static readonly Dictionary<string, Held> held = new();

    /// <summary>The projection of one supporter, by its rank and by the strength of the aura that projects it. A
    /// support this does not name gives nothing.</summary>
    public static Mod[] Projection(GemInstance sp, float strength)
    {
        // Benefits scale with the aura strength and the support's rank, while costs only soften
        // with rank and ignore strength.
        float k = strength * GemCatalog.Rank(1f, sp.Rank), soft = GemCatalog.Soften(1f, sp.Rank);
        static Mod inc(Stat s, float v, Subject[] o, float k) =>
            new(s, v * k) { Form = Form.Inc, Overs = o.Length > 0 ? o : null };
        static Mod less(Stat s, float v, Subject[] o, float soft) =>
            new(s, v * soft) { Form = Form.Inc, Overs = o.Length > 0 ? o : null };
        static Mod flat(Stat s, float v, Subject[] o) =>
            new(s, v) { Form = Form.Flat, Overs = o.Length > 0 ? o : null };
        // The sign is flipped, so a positive cost becomes a negative More modifier.
        static Mod more(Stat s, float v, Subject[] o, float soft) =>
            new(s, -v * soft) { Form = Form.More, Overs = o.Length > 0 ? o : null };
        Subject[] none = [];

        // Each support gives its benefit and, where it has one, its cost.
        return sp.Def.Id switch
        {
            "extra-projectile" => [flat(Stat.AdditionalProjectileChance, GemCatalog.CountChance(1f, sp.Rank), none), more(Stat.DamagePct, 0.15f, [Subject.Projectile], soft)],
            "chain" => [flat(Stat.ProjectileChainChance, GemCatalog.CountChance(1f, sp.Rank), new[] { Subject.ChainLightning }), more(Stat.DamagePct, 0.05f, [Subject.ChainLightning], soft)],
            "pierce" => [flat(Stat.ProjectilePierceChance, GemCatalog.CountChance(1f, sp.Rank), none), more(Stat.DamagePct, 0.05f, [Subject.Projectile], soft)],
            "wide" => [inc(Stat.AreaPct, 0.15f, none, k), more(Stat.DamagePct, 0.05f, [Subject.Area], soft)],
            "duration" => [inc(Stat.EffectDurationPct, 0.15f, none, k), less(Stat.CostPct, 0.05f, none, soft)],
            "buildup" => [inc(Stat.AilmentBuildPct, 0.15f, none, k), more(Stat.DamagePct, 0.05f, none, soft)],
            "economy" => [inc(Stat.CostPct, -0.1f, none, k), less(Stat.AttackSpeedPct, -0.04f, none, soft)],
            "minion-life" => [inc(Stat.MaxHealthPct, 0.2f, [Subject.Minion], k), more(Stat.MinionDamagePct, 0.05f, none, soft)],
            "knockback" => [inc(Stat.KnockbackPct, 0.3f, none, k), less(Stat.AttackSpeedPct, -0.03f, none, soft)],
            "aura-self" => [inc(Stat.AuraEffectPct, 0.12f, none, k)],
            "ailment-burst" => [inc(Stat.BlastRadiusPct, 0.15f, none, k), more(Stat.DamagePct, 0.05f, [Subject.Projectile], soft)],
            "support-shock" => [inc(Stat.AilmentBuildPct, 0.25f, [Subject.Shock], k)],
            "support-heart" => [inc(Stat.DamagePct, 0.12f, [Subject.Fire], k), less(Stat.FireResistPct, -0.05f, none, soft)],
            "support-curse-power" => [inc(Stat.AilmentEffectPct, 0.10f, [Subject.Curse], k), less(Stat.EffectDurationPct, -0.10f, [Subject.Curse], soft)],
            _ => [],
        };
    }

    /// <summary>Whether the bearer has been off the ground for at least <paramref name="after"/> seconds, measured from
    /// the first frame he was found airborne.</summary>
    internal static bool Flying(bool off, float now, float after)
    {
        // Touching the ground resets the clock, so every new time in the air has to build up to
        // the threshold again.
        if (!off) { airSince = -1f; return false; }
        if (airSince < 0f) airSince = now;
        return now - airSince >= after;
    }

    /// <summary>When the bearer left the ground; negative while he is on it.</summary>
    internal static float AirSince
    {
        get => airSince;
        set => airSince = value;
    }

    /// <summary>How long until the cadence lets the next strike through: negative when it has.</summary>
    internal static float AirReadyIn => nextAir - Time.time;
    private static float airSince = -1;

    /// <summary>Scratch list for the characters found around the bearer.</summary>
    private static readonly List<Character> skyNear = new();

    /// <summary>All the enemies within the radius; which one is struck is the caller's choice.</summary>
    private static List<Character> SkyTargets(Vector3 at, float radius, Player me)
    {
        skyNear.Clear();
        Character.GetCharactersInRange(at, radius, skyNear);
        List<Character> found = new();
        foreach (Character c in skyNear)
            if (GemRuntime.Enemy(c, me)) found.Add(c);
        skyNear.Clear();
        return found;
    }

    private static float nextAir;
    public static bool ForceAir;

    /// <summary>The air aura: while the bearer has been off the ground long enough, a chained lightning strike from
    /// above hits a random enemy in reach, on a cooldown.</summary>
    private static void Air(Player me)
    {
        // The player controller's own state.
        bool hey = !me.IsOnGround() && !me.IsSwimming() && !me.IsAttached();
        Node a = Find("activate-air-aura");
        // The airborne clock runs even without the aura, so taking the gem mid-flight counts the
        // time already spent in the air.
        bool up = Flying(hey, Time.time, a?.Def.P("after") ?? 0f);
        if (a == null) { AuraLooks.Aloft(me, false); AirStop = AirWhy.NoAura; return; }
        bool here = ForceAir || up;

        AuraLooks.Aloft(me, here);
        if (!here) { AirStop = AirWhy.Grounded; return; }
        if (Time.time < nextAir) { AirStop = AirWhy.Cooldown; return; }
        // The cooldown starts when a strike is tried, so a try with no enemy in reach still waits
        // out the full cooldown.
        nextAir = Time.time + Cooldowns.Of(a.Def.P("every") * a.Mods.CooldownMore, Subject.PassiveEffect);
        List<Character> lofted = SkyTargets(me.transform.position, Radius(a), me);
        AirFound = lofted.Count;
        if (lofted.Count == 0) { AirStop = AirWhy.NoEnemy; return; }
        AirStop = AirWhy.Struck;
        Character target = lofted[UnityEngine.Random.Range(0, lofted.Count)];

        HitData.DamageTypes d = new() { m_lightning = GemRuntime.WeaponBase(me) * GemCatalog.Value(a.Def, "share", a.Gem.Rank) * a.Mods.DamageMore };
        int targets = GemCast.ChainTargets(a, Mathf.RoundToInt(a.Def.P("targets")), true);
        // The strike is drawn from fourteen metres above the target.
        GemRuntime.Chain(target, me, d, targets, 8f, a, target.GetCenterPoint() + Vector3.up * 14f);
        AirBolts++;
    }

    /// <summary>What happened at the last air check, for the status tooltip.</summary>
    public static AirWhy AirStop;
    public static int AirFound;

    /// <summary>The retort's window: the fire damage the bearer took and when, in a ring of the latest hits.</summary>
    private static readonly float[] takenAt = new float[Window];
    private static readonly float[] takenFire = new float[Window];
    private static int takenNext;
    private static float retortDps;
    private static float retortUntil;
    private static float retortNext;
    private static float retortRadius;

    /// <summary>The per-frame tick for the local player: the retort, the air aura, the pulse and the expiry.</summary>
    [HarmonyPatch(typeof(Player), "Update")] private static class Tick
    {
        private static void Postfix(Player __instance)
        {
            // Only the living local player ticks, so remote copies of players never pulse or
            // strike from this client.
            if (__instance != Player.m_localPlayer || __instance.IsDead()) return;
            try
            {
                Retort(__instance);
                Air(__instance);
                // The next pulse is scheduled before the pulse runs, so a pulse that throws still
                // leaves the cadence in place.
                if (Time.time >= nextPulse)
                {
                    nextPulse = Time.time + Mathf.Max(0.1f, Tunables.Of("gem.board.aura-pulse"));
                    Pulse(__instance);
                }
                Expire(__instance);
            }
            catch (Exception e) { Guard.Report("gems: aura tick", e); }
        }
    }

    /// <summary>The retort's strike: fire damage around the bearer for a share of the fire he took lately, struck
    /// every quarter second while its window lasts.</summary>
    private static void Retort(Player me)
    {
        if (Time.time >= retortUntil || Time.time < retortNext) return;
        Node r = Find("effect-retort");
        if (r == null) { retortUntil = 0; return; } // the gem went and the window with it
        retortNext = Time.time + 0.25f;
        // Each strike deals a quarter of the per-second figure because strikes come every 0.25
        // seconds.
        HitData.DamageTypes d = new() { m_fire = retortDps * 0.25f };
        GemCast.Periodic(ref d, r);
        foreach (Character c in GemRuntime.EnemiesNear(me.transform.position, retortRadius, me))
        {
            GemHits.DealPeriodic(c, me, d, HitData.HitType.Burning);
            RetortTicks++;
        }
    }

    /// <summary>Records fire damage the bearer took and opens or extends the retort's window.</summary>
    public static void FireTaken(float fire)
    {
        Node r = Find("effect-retort");
        // Ignored: no retort gem, a zero or negative amount, or a hit dealt while SelfPoison is
        // running.
        if (r == null || fire <= 0 || selfDepth > 0) return; // selfDepth: the bearer's own self-toll is not a hit to answer
        takenAt[takenNext] = Time.time;
        takenFire[takenNext] = fire;
        // The ring keeps only the latest 32 hits; older entries are overwritten, so a burst of
        // more than 32 hits within a second sums just the latest 32.
        takenNext = (takenNext + 1) % Window;
        float sum = 0;
        float cut = Time.time - 1f;
        // Only hits from the last second count; the upper bound skips stale stamps from a previous
        // world, since the ring is never cleared. Example: hits of 10 and 20 inside the second and
        // a share of 0.5 give a retortDps of 15.
        for (int i = 0; i < Window; i++) if (takenAt[i] > cut && takenAt[i] <= Time.time) sum += takenFire[i];
        retortDps = sum * GemCatalog.Value(r.Def, "share", r.Gem.Rank) * r.Mods.DamageMore;
        float lasting = GemCast.Duration(r, r.Def.P("duration"), GemCast.Scope(r.Def));
        retortUntil = Time.time + lasting;
        // The latest radius wins, not the first one recorded.
        retortRadius = Radius(r);
        // A window that was closed starts striking at once, instead of waiting out the time of its
        // last strike.
        if (retortNext < Time.time) retortNext = Time.time;
        RetortFx.Publish(Me, retortRadius, lasting);
    }

    /// <summary>The rain aura's radius for the local player; zero for anyone else or without the aura.</summary>
    private static float RainRadius(Player p) => p != Me ? 0 : Find("effect-rain") is { } r ? Radius(r) : 0;

    [HarmonyPatch(typeof(Player), "OnSpawned")] private static class Spawn
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                Register();
                AirRain.Extra = RainRadius;
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "Shutdown")] private static class Exit
    {
        private static void Prefix()
        {
            registered = null;
            held.Clear();
            nextPulse = 0;
            retortUntil = 0;
            // Held auras and timers are cleared on shutdown so nothing from one session carries
            // into the next.
            AuraLooks.Reset();   // a ground left behind by the last world must not reappear on the next one
        }
    }

    private sealed class Held
    {
        public string Payload;
        public Mod[] Mods;
        public float Until;
    }

    public enum AirWhy
    {
        None,
        NoAura,
        Grounded,
        Cooldown,
        NoEnemy,
        Struck,
    }
}
