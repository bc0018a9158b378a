/*
 * Runs the local player's support gems during combat. Harmony hooks on hits, projectile launches
 * and impacts, blocks, stamina costs and deaths turn game events into GemEvent records and pass
 * them to Fire. Fire walks the engaged scheme's support nodes that match the event kind, screens
 * each node by swing, cooldown and chance, then hands every working effect to Run, which branches
 * on the effect definition's id. Heart fire adds fire damage to an effect and queues a share
 * against the wielder, and PaySelf deals that share after the effect's hits. Cooldowns, per-swing
 * records and the last shot's prefab and weapon live in static fields, and the ZNet shutdown hook
 * clears them. A kill scored by another player is forwarded to that player through a routed RPC,
 * which is registered when the local player spawns.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems;

// Everything the gems do in a fight.
public static class GemRuntime
{
    /// <summary>
    /// Triggered counts support nodes that passed every check in Fire. Fired counts effects whose
    /// Run returned without throwing.
    /// </summary>
    public static int Fired, Triggered;
    /// <summary>
    /// When set, Fire ignores the per-swing record and the cooldown, and treats every chance as 1.
    /// </summary>
    public static bool ForceProc;
    /// <summary>
    /// Skips only the cooldown test. Fire still writes a new ready time.
    /// </summary>
    public static bool NoRest;
    /// <summary>
    /// Shoot raises Shots for every projectile it launches. LastShotDamage is the built hit's
    /// total, and LastShotCarried is what the projectile holds after Setup.
    /// </summary>
    public static int Shots;
    public static float LastShotDamage;
    [System.ThreadStatic] static int selfDepth;   // the feedback hit is not a cast
    /// <summary>
    /// True while PaySelf is dealing damage. Excluded reads it so the wielder's own heart fire
    /// can't set off hit supports. The counter is thread-static, so each thread keeps its own.
    /// </summary>
    public static bool SelfHit => selfDepth > 0;
    public static int LastPierce;
    public static float LastShotCarried;

    /// <summary>
    /// Scratch buffer reused by EnemiesNear. It is cleared before and after each use, so no
    /// Character references stay in it.
    /// </summary>
    static readonly List<Character> near = new();
    /// <summary>
    /// Keyed by gem instance id. Holds the Time.time at which that support may fire again.
    /// </summary>
    static readonly Dictionary<string, float> ready = new();
    /// <summary>
    /// Keyed by gem instance id. Holds the last action id the support fired on or rolled on, so a
    /// swing that strikes several enemies gets one chance.
    /// </summary>
    static readonly Dictionary<string, int> lastAction = new();

    // Tell everything that reads gems that the set changed, and have the stats
    // worked out again.
    public static void SchemeChanged()
    {
        // Auras are refreshed before the stats are recomputed. With no current progress, only the
        // auras are refreshed.
        GemAuras.SchemeChanged();
        Progress.Current?.RecomputeStats();
    }

    /// <summary>
    /// Last holds "effect id &lt;- event kind" for the effect Run handled most recently.
    /// LastShotFlight and LastShards hold text summaries of the latest shot and shard volley.
    /// </summary>
    public static string Last = "";
    public static string LastShotFlight = "";
    public static string LastShards = "";

    // The stat sheet of the engaged set.
    static StatSet S => Progress.Current?.Stats;
    static Player Me => Player.m_localPlayer;

    /// <summary>
    /// Returns false for null, dead or self. A player counts only when both sides have PvP on, and
    /// tamed creatures and minions never count. Everything else is left to BaseAI.IsEnemy.
    /// </summary>
    public static bool Enemy(Character c, Player me)
    {
        if (c == null || me == null || ReferenceEquals(c, me) || c.IsDead()) return false;
        if (c is Player p) return me.IsPVPEnabled() && p.IsPVPEnabled();
        if (c.IsTamed() || CreatureTags.Minion(c)) return false;
        return BaseAI.IsEnemy(me, c);
    }

    /// <summary>
    /// Returns a new list on every call, so the next call's reuse of the scratch buffer can't
    /// disturb a list a caller is still iterating.
    /// </summary>
    public static List<Character> EnemiesNear(Vector3 at, float radius, Player me)
    {
        near.Clear();
        AreaReach.InRange(at, radius, near);
        var list = new List<Character>();
        foreach (var c in near)
            if (Enemy(c, me)) list.Add(c);
        near.Clear();
        return list;
    }

    /// <summary>
    /// Sums the weapon's eight damage types, with a floor of 5. It falls back to the current
    /// weapon, and returns 10 when there is none or the weapon is tamed-only. Example: 20 slash
    /// plus 8 fire gives 28, and a lone 3 pierce gives 5.
    /// </summary>
    public static float WeaponBase(Player p, ItemDrop.ItemData w)
    {
        w ??= p?.GetCurrentWeapon();
        if (w == null || w.m_shared.m_tamedOnly) return 10f;
        var d = w.GetDamage();
        float t = d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
        return Mathf.Max(5, t);
    }

    /// <summary>
    /// Adds max health times HeartLifeShare as fire damage and queues beat times HeartSelfShare for
    /// PaySelf. Example: 200 max health and a share of 0.1 add 20 fire, and a self share of 0.5
    /// queues 10. The caller must call PaySelf with the same list afterwards.
    /// </summary>
    static void Heart(ref HitData.DamageTypes d, SupportMods m, Player me, List<float> selfFire)
    {
        if (m.HeartLifeShare <= 0 || me == null) return;
        float beat = me.GetMaxHealth() * m.HeartLifeShare;
        d.m_fire += beat;
        selfFire.Add(beat * m.HeartSelfShare);
    }

    // The wielder's share of the heart fire is dealt to himself once the
    // effect is done.
    static void PaySelf(Player me, List<float> selfFire)
    {
        float total = 0f;
        foreach (var f in selfFire) total += f;
        // Nothing is dealt when the queued total is zero or the wielder is gone or dead.
        if (total <= 0 || me == null || me.IsDead()) return;
        var h = new HitData();
        h.m_damage.m_fire = total;
        h.m_point = me.GetCenterPoint();
        h.m_dir = Vector3.up;
        h.m_skill = Skills.SkillType.None;
        // The Echo mark, together with skill None, makes Excluded and the death hook ignore this
        // hit. Turning off block and dodge means neither can stop it.
        Combat.Echo.Mark(h);
        h.m_blockable = h.m_dodgeable = false;
        // The depth is raised around Damage so the nested Character.Damage hooks see SelfHit as
        // true. The finally keeps the count balanced if Damage throws.
        selfDepth++;
        try { me.Damage(h); } finally { selfDepth--; }
    }

    /// <summary>
    /// Entry point for every trigger. Each support node is screened by event kind, per-swing
    /// record, cooldown and chance, and its cooldown is set before any of its effects run.
    /// </summary>
    public static void Fire(GemEvent ev)
    {
        var me = Me;
        if (me == null || me.IsDead() || ev == null) return;
        var scheme = GemPlayer.Scheme;
        // While the scheme is over capacity, no support fires at all.
        if (scheme.OverCapacity) return;
        foreach (var node in scheme.Nodes.Values)
        {
            if (!node.Works || node.Def.Role != GemRole.Support) continue;
            // A Block support also answers a Parry event. A Parry support does not answer a Block
            // event.
            if (node.Def.Event != ev.Kind
                && !(node.Def.Event == TriggerEvent.Block && ev.Kind == TriggerEvent.Parry)) continue;
            string key = node.Gem.Iid;
            // Action 0 means no swing id (blocks use it), so those events are never screened here.
            // Example: a sweep with action 42 hits three enemies. The first hit records 42, and
            // the other two are skipped for this gem.
            if (!ForceProc && ev.Action != 0 && lastAction.TryGetValue(key, out int n) && n == ev.Action) continue;
            if (!ForceProc && !NoRest && ready.TryGetValue(key, out float t) && Time.time < t) continue;
            int rank = node.Gem.Rank;
            float chance = ForceProc ? 1f : GemCatalog.Value(node.Def, "chance", rank);
            // A failed roll still records the action, so the swing's later hits don't roll again.
            // Example: at chance 0.25, a Random.value of 0.6 fails.
            if (chance < 1f && Random.value >= chance) { if (ev.Action != 0) lastAction[key] = ev.Action; continue; }
            // A more multiplier waiting on a cooldown stretches it.
            float more = 1f;
            // The largest CooldownMore among the node's effects stretches the cooldown, and it is
            // never below 1. Example: a 4 s base with a 1.5 more gives 6 before Cooldowns.Of.
            foreach (var e in node.Effects) more = Mathf.Max(more, e.Mods.CooldownMore);
            // The cooldown is written before the effects run, so it holds even when an effect
            // throws.
            ready[key] = Time.time + Cooldowns.Of(GemCatalog.Value(node.Def, "cooldown", rank) * more, Subject.PassiveEffect);
            if (ev.Action != 0) lastAction[key] = ev.Action;
            Triggered++;
            foreach (var eff in node.Effects)
            {
                if (!eff.Works) continue;
                // Each effect has its own try/catch, so one failing effect doesn't stop the others
                // or the remaining nodes.
                try { Run(eff, ev, me); Fired++; }
                catch (System.Exception ex) { Guard.Report("gems: effect " + eff.Def.Id, ex); }
            }
        }
    }

    /// <summary>
    /// Builds and deals one effect's hits by definition id. Any heart fire the branches queue is
    /// paid once at the end.
    /// </summary>
    static void Run(Node e, GemEvent ev, Player me)
    {
        var d = e.Def; var m = e.Mods; int rank = e.Gem.Rank;
        // V reads the definition's value for key k at the gem's rank.
        float V(string k) => GemCatalog.Value(d, k, rank);
        float wb = WeaponBase(me, ev.Weapon);
        // Every early return in the switch comes before Heart is called, so nothing queued here is
        // skipped by PaySelf.
        var selfFire = new List<float>();
        Last = d.Id + " <- " + ev.Kind;
        switch (d.Id)
        {
            case "storm-proc":
            {
                // The struck target is used if it is hostile; otherwise the nearest hostile within
                // range of the event position.
                var first = ev.Target != null && Enemy(ev.Target, me) ? ev.Target : Nearest(ev.Pos, d.P("range"), me, null);
                if (first == null) return;
                int n = GemCast.ChainTargets(e, Mathf.RoundToInt(d.P("targets")), true);
                var dmg = new HitData.DamageTypes { m_lightning = wb * V("share") };
                Heart(ref dmg, m, me, selfFire);
                // Without a struck target the bolt falls on the first one from above.
                Chain(first, me, dmg, n, d.P("range"), e, ev.Target == null ? first.GetCenterPoint() + Vector3.up * 14f : null);
                break;
            }
            case "bat-proc":
                GemSummons.Bats(me, e, wb);
                break;
            case "ice-on-adrenaline":
            {
                float range = GemCast.Radius(e, d.P("radius"));
                // Example: a weapon base of 40, a share of 0.5 and a 1.2 more give 24 frost.
                var dmg = new HitData.DamageTypes { m_frost = wb * V("share") * m.DamageMore };
                Heart(ref dmg, m, me, selfFire);
                // The wave is centered on the player, not on the event position.
                var origin = me.transform.position;
                WaveFx.Area(WaveFx.Cue.GemFrostWave, origin, Vector3.up, range);
                foreach (var c in EnemiesNear(origin, range, me))
                    GemHits.Deal(c, me, dmg, origin, e, d.P("push"), true);
                break;
            }
            case "parry-heal":
            {
                var castMods = GemCast.With(e);
                // Example: 300 max health, a heal of 0.1 and an EffectInc of 0.5 give 45. A
                // HealingEffectPct of 0.2 then makes it 54. The Max keeps the multiplier from
                // dropping below zero.
                float heal = me.GetMaxHealth() * V("heal") * (1f + m.EffectInc);
                heal *= Mathf.Max(0f, 1f + (castMods?.Get(Stat.HealingEffectPct) ?? 0f));
                me.Heal(heal, true);
                WaveFx.Play(WaveFx.Cue.Heal, me.transform.position, Vector3.up, 0.8f);
                break;
            }
            case "mirror":
            {
                // Needs a recorded incoming hit and a hostile attacker. The reflected damage is
                // sent from the player's center.
                if (!ev.HasIncoming || ev.Attacker == null || !Enemy(ev.Attacker, me)) return;
                // The blocked damage goes back as it came.
                var dmg = ev.Incoming;
                dmg.Modify(V("share") * m.DamageMore);
                WaveFx.Play(WaveFx.Cue.GemMirror, ev.Attacker.GetCenterPoint(), Vector3.up, 0.8f);
                GemHits.Deal(ev.Attacker, me, dmg, me.GetCenterPoint(), e, 0f, false);
                break;
            }
            case "echo":
            {
                // Only a projectile hit on a living target is echoed.
                if (!ev.Projectile || !ev.HasHit || ev.Target == null || ev.Target.IsDead()) return;
                Echo(e, ev, me, V("share") * m.DamageMore);
                break;
            }
            case "ice-shards":
                Shards(e, ev, me, wb);
                break;
            case "effect-fire":
            {
                // The burst is centered on the living target if there is one, otherwise on the
                // event position.
                var origin = ev.Target != null && !ev.Target.IsDead() ? ev.Target.transform.position : ev.Pos;
                float range = GemCast.Radius(e, d.P("radius"));
                var dmg = new HitData.DamageTypes { m_fire = wb * V("share") * m.DamageMore };
                Heart(ref dmg, m, me, selfFire);
                WaveFx.Area(WaveFx.Cue.GemFireBurst, origin + Vector3.up * 0.6f, Vector3.up, range);
                foreach (var c in EnemiesNear(origin, range, me))
                    GemHits.Deal(c, me, dmg, origin, e, d.P("push"), true);
                break;
            }
            case "effect-death-fire":
            {
                // DeathMaxHp is only set by Killed, so events from other sources leave it at zero
                // and stop here.
                if (ev.DeathMaxHp <= 0) return;
                float range = GemCast.Radius(e, d.P("radius"));
                // Example: an enemy with 500 max health and a share of 0.1 gives 50 fire when it
                // is not a boss, scaled by DamageMore.
                var dmg = new HitData.DamageTypes { m_fire = ev.DeathMaxHp * V("share") * (ev.Boss ? d.P("boss") : 1f) * m.DamageMore };
                Heart(ref dmg, m, me, selfFire);
                WaveFx.Area(WaveFx.Cue.GemCorpseFire, ev.Pos, Vector3.up, range);
                foreach (var c in EnemiesNear(ev.Pos, range, me))
                    GemHits.Deal(c, me, dmg, ev.Pos, e, 0f, true);
                break;
            }
            case "effect-death-bleed":
            {
                if (ev.BleedLeft <= 0) return;
                float range = GemCast.Radius(e, d.P("radius"));
                // The damage is the bleed left on the corpse times the share. No heart fire is
                // added here.
                var dmg = new HitData.DamageTypes { m_slash = ev.BleedLeft * V("share") * m.DamageMore };
                WaveFx.Area(WaveFx.Cue.BleedPool, ev.Pos, Vector3.up, range);
                foreach (var c in EnemiesNear(ev.Pos, range, me))
                    GemHits.Deal(c, me, dmg, ev.Pos, e, 0f, true);
                break;
            }
            case "effect-target-life":
            {
                var t = ev.Target;
                if (t == null || !Enemy(t, me)) return;
                float share = V("share") * (t.IsBoss() ? d.P("boss") : 1f) * m.DamageMore;
                // Without a hit, a basis of 1 blunt stands in for the hit damage passed to
                // HealthHit.
                var basis = ev.HasHit ? ev.HitDamage : new HitData.DamageTypes { m_blunt = 1f };
                var dmg = BossSigilPowers.HealthHit(t, basis, share);
                Heart(ref dmg, m, me, selfFire);
                WaveFx.Play(WaveFx.Cue.GemRend, t.GetCenterPoint(), Vector3.up, 0.8f);
                GemHits.Deal(t, me, dmg, me.GetCenterPoint(), e, 0f, false);
                break;
            }
            default:
            {
                // Curses land on the struck target, or else on the attacker.
                if (!d.IsCurse) break;
                // The struck target is preferred if hostile, then a hostile attacker. With
                // neither, no curse is cast.
                Character victim = ev.Target != null && Enemy(ev.Target, me) ? ev.Target
                    : ev.Attacker != null && Enemy(ev.Attacker, me) ? ev.Attacker : null;
                if (victim != null)
                    Curses.Cast(me, victim, e.Gem, m, Curses.Mode.Timed, 0f, GemCast.Own(e));
                break;
            }
        }
        // Self-fire is paid only after every hit of the effect has been dealt.
        PaySelf(me, selfFire);
    }

    /// <summary>
    /// Starts from range squared and compares strictly, so only enemies closer than range are
    /// chosen. Those in skip are passed over.
    /// </summary>
    static Character Nearest(Vector3 at, float range, Player me, HashSet<Character> skip)
    {
        Character best = null; float bd = range * range;
        foreach (var c in EnemiesNear(at, range, me))
        {
            if (skip != null && skip.Contains(c)) continue;
            float dd = (c.transform.position - at).sqrMagnitude;
            if (dd < bd) { bd = dd; best = c; }
        }
        return best;
    }

    /// <summary>
    /// Chains a hit from one enemy to the next. Each hop searches from the last enemy struck, and
    /// no enemy is hit twice.
    /// </summary>
    public static void Chain(Character first, Player me, HitData.DamageTypes dmg, int targets,
                             float range, Node e, Vector3? from)
    {
        var done = new HashSet<Character>();
        var cur = first;
        if (from.HasValue) GemBolts.Show(from.Value, first.GetCenterPoint());
        // The first hit comes from the given point if there is one, otherwise from the player's
        // center.
        GemHits.Deal(first, me, dmg, from ?? me.GetCenterPoint(), e, 0f, false);
        done.Add(first);
        // Every leap after the first hits with the chain's more multiplier.
        dmg.Modify(e.Mods.DamageMore);
        // targets includes the first hit, so 3 allows up to two hops and 1 or less allows none.
        // The chain stops early when no unhit enemy is within range.
        for (int n = 1; n < targets; n++)
        {
            var next = Nearest(cur.transform.position, range, me, done);
            if (next == null) break;
            GemBolts.Show(cur.GetCenterPoint(), next.GetCenterPoint());
            GemHits.Deal(next, me, dmg, cur.GetCenterPoint(), e, 0f, false);
            done.Add(next);
            cur = next;
        }
    }

    // Fire the projectile that hit again, at the same mark, from the caster.
    // The echo carries a share of what the first shot hit for.
    static void Echo(Node e, GemEvent ev, Player me, float share)
    {
        // The prefab is looked up by the name of the shot that struck. Echo gives up if the name
        // is missing or doesn't resolve to a projectile.
        var prefab = ev.ShotPrefab != null ? ZNetScene.instance?.GetPrefab(ev.ShotPrefab) : null;
        if (prefab == null || prefab.GetComponent<Projectile>() == null) return;
        // The echo carries the first hit's damage scaled by share.
        var dmg = ev.HitDamage; dmg.Modify(share);
        // One shot plus however many extra projectiles the cast grants.
        int n = 1 + GemCast.Projectiles(e);
        var origin = me.GetCenterPoint() + Vector3.up * 0.4f;
        var aim = (ev.Target.GetCenterPoint() - origin).normalized;
        WaveFx.Play(WaveFx.Cue.GemEcho, origin + aim * 0.6f, aim, 0.7f);
        // A single built hit is shared by every shot of the echo.
        var snap = GemCast.Copy(e, me, dmg, origin, aim, true);
        for (int i = 0; i < n; i++)
        {
            // The shots fan out evenly over 16 degrees. Example: 3 shots go at -8, 0 and 8
            // degrees, and a single shot goes straight.
            float off = n > 1 ? Mathf.Lerp(-8f, 8f, i / (float)(n - 1)) : 0f;
            Shoot(prefab, me, origin, Quaternion.AngleAxis(off, Vector3.up) * aim, e.Def.P("speed"), snap, e, null);
        }
    }

    /// <summary>
    /// Spawns one projectile, registers it as a gem shot, launches it with the given hit and adds
    /// pierce or an ignored object when needed.
    /// </summary>
    static void Shoot(GameObject prefab, Player me, Vector3 origin, Vector3 dir, float speed, HitData h, Node e, GameObject ignore)
    {
        var prev = e.Mods;
        // The shot spawns 0.4 ahead of origin along its direction.
        var go = Object.Instantiate(prefab, origin + dir * 0.4f, Quaternion.LookRotation(dir));
        var p = go.GetComponent<Projectile>();
        if (p == null) { Object.Destroy(go); return; }
        // The shot's burst takes the ailment burst's radius, scaled by the cast's area.
        float burstRadius = GemCatalog.Find("ailment-burst").P("radius") * Blasts.AreaFactor(GemCast.With(e), Subjects.Of(Subject.Projectile, Subject.Area))
            * (1f + StatText.Clamp(Stat.BlastRadiusPct, GemCast.With(e)?.Get(Stat.BlastRadiusPct) ?? 0f));
        // Registering in GemHits.echoes before Setup lets the ShotSetup postfix recognize this
        // shot and leave lastShot and lastShotWeapon untouched.
        GemHits.echoes.Add(p, new GemHits.EchoShot { BurstShare = prev.BurstShare, BurstRadius = burstRadius, Mods = prev });
        p.m_respawnItemOnHit = false;
        p.m_spawnItem = null;
        p.m_doOwnerRaytest = false;
        p.m_onlySpawnedProjectilesDealDamage = false;
        // Speed mores ride on the launch velocity.
        p.Setup(me, dir * speed * GemCast.ShotSpeed(e), -1f, h, null, null);
        // The diagnostic fields are overwritten by every shot, so they describe only the latest
        // one.
        Shots++;
        LastShotDamage = h.m_damage.GetTotalDamage();
        LastShotCarried = p.m_damage.GetTotalDamage();
        LastShotFlight = $"{go.name} at {origin} vel {p.m_vel.magnitude:0.#} ttl {p.m_ttl:0.##} owner {(p.m_owner != null ? p.m_owner.name : "none")}";
        int pierce = GemCast.Pierces(e);
        // ProjMods is added only when there is pierce or an object to ignore, and an existing one
        // is reused.
        if (pierce > 0 || ignore != null)
        {
            var mods = go.GetComponent<ProjMods>() ?? go.AddComponent<ProjMods>();
            if (pierce > 0) mods.Pierce += pierce;
            if (ignore != null) mods.Ignore = ignore;
        }
        LastPierce = pierce;
    }

    /// <summary>
    /// Caches the ice shard prefab once it is found.
    /// </summary>
    static GameObject iceShard;
    static GameObject IceShard()
    {
        if (iceShard != null) return iceShard;
        // Tries the ice staff's attack projectile first, then the prefab by name. A null result
        // isn't cached, so later calls try again.
        iceShard = ObjectDB.instance?.GetItemPrefab("StaffIceShards")?.GetComponent<ItemDrop>()
            ?.m_itemData?.m_shared?.m_attack?.m_attackProjectile
            ?? ZNetScene.instance?.GetPrefab("staff_iceshard_projectile");
        return iceShard;
    }

    // The shards are the ice staff's own projectile, fired from the struck enemy
    // at the nearest others.
    static void Shards(Node e, GemEvent ev, Player me, float baseDmg)
    {
        var prefab = IceShard();
        if (prefab == null) return;
        var d = e.Def; var m = e.Mods; int rank = e.Gem.Rank;
        // The hub is the struck target while it is alive.
        var hub = ev.Target != null && !ev.Target.IsDead() ? ev.Target : null;
        // Shards start just above the hub's center, or above the event position when there is no
        // hub.
        var origin = (hub != null ? hub.GetCenterPoint() : ev.Pos + Vector3.up) + Vector3.up * 0.3f;
        // Example: a count of 3 plus 2 extra projectiles gives 5. It is never less than 1.
        int count = Mathf.Max(1, Mathf.RoundToInt(d.P("count")) + GemCast.Projectiles(e));
        var dmg = new HitData.DamageTypes { m_frost = baseDmg * GemCatalog.Value(d, "share", rank) * m.DamageMore };
        var selfFire = new List<float>();
        Heart(ref dmg, m, me, selfFire);
        // Each shard aims at its own foe, nearest first; the rest fan out forward.
        var dirs = new List<Vector3>();
        var foes = EnemiesNear(origin, d.P("range"), me);
        // The hub is not a target of its own shards. When hub is null, this removes nothing.
        foes.Remove(hub);
        foes.Sort((a, b) => {
            var oa = a.transform.position - origin; var ob = b.transform.position - origin;
            return oa.sqrMagnitude.CompareTo(ob.sqrMagnitude);
        });
        // The nearest enemies each take one direction, up to count.
        foreach (var f in foes)
            if (dirs.Count < count) dirs.Add((f.GetCenterPoint() - origin).normalized);
        var forward = origin - me.GetCenterPoint();
        forward.y = 0;
        // The horizontal line from the player to the origin is the forward direction. When it is
        // under 0.1 m long, the player's facing is used.
        forward = forward.sqrMagnitude > 0.01f ? forward.normalized : me.transform.forward;
        // Filler indices run over the whole count. Example: with 5 shards and 2 aimed, i = 2, 3, 4
        // give 0, 15 and 30 degrees.
        for (int i = dirs.Count; i < count; i++)
        {
            float off = count > 1 ? Mathf.Lerp(-30f, 30f, i / (float)(count - 1)) : 0f;
            dirs.Add(Quaternion.AngleAxis(off, Vector3.up) * forward);
        }
        WaveFx.Play(WaveFx.Cue.CrystalShatter, origin, Vector3.up, 0.6f);
        // Every shard carries the same hit.
        var h = GemCast.Build(e, me, null, dmg, origin, dirs.Count > 0 ? dirs[0] : forward, 0f, true, false);
        // Records how many foes were found and how many shards were aimed, for readout.
        LastShards = $"foes {foes.Count}, aims {dirs.Count} of {count}, base {baseDmg:0.#}, frost {dmg.m_frost:0.#}, built {h.m_damage.GetTotalDamage():0.#}, prefab {prefab.name}";
        // Shards launched from a hub start past its radius, and Shoot is told to ignore the hub's
        // object.
        float start = hub != null ? hub.GetRadius() + 0.5f : 0.3f;
        foreach (var dir in dirs)
            Shoot(prefab, me, origin + dir * start, dir, d.P("speed"), h, e, hub != null ? hub.gameObject : null);
        // Heart fire is paid after the volley is launched.
        PaySelf(me, selfFire);
    }

    // Projectile hits read the weapon the shot was fired with.
    public static ItemDrop.ItemData HitWeapon(HitData hit, Player me)
        => CriticalHits.IsProjectile(hit) ? flyingWeapon ?? lastShotWeapon : me?.GetCurrentWeapon();

    /// <summary>
    /// Set by the ShotHit prefix for the projectile whose OnHit is running, and restored
    /// afterwards. HitWeapon and OnHit fall back to lastShotWeapon when these are empty.
    /// </summary>
    [System.ThreadStatic] static ItemDrop.ItemData flyingWeapon;
    [System.ThreadStatic] static string flyingPrefab;
    [System.ThreadStatic] static Vector3 flyingDir;
    /// <summary>
    /// Prefab name and weapon of the local player's latest non-gem shot, recorded in the Setup
    /// postfix.
    /// </summary>
    static string lastShot;
    static ItemDrop.ItemData lastShotWeapon;
    /// <summary>
    /// Marks that the block surcharge has already been charged for the current block.
    /// </summary>
    [System.ThreadStatic] static bool blockPaid;

    /// <summary>
    /// Leaves out hits made by gem code and the other listed systems, the wielder's heart fire,
    /// Echo-marked, thorns and phantom hits, and any hit with skill None.
    /// </summary>
    static bool Excluded(HitData hit)
        => GemHits.Ours || SelfHit || ChainLightning.Ours || BossSigilPowers.Ours
           || Immobilize.Ours || Combat.Echo.Is(hit) || Combat.Thorns.IsHit(hit) || Phantoms.Is(hit)
           || hit.m_skill == Skills.SkillType.None;

    /// <summary>
    /// Name of the routed RPC that carries kills to the killer's peer.
    /// </summary>
    const string KillRpc = "PT_GemKill";
    /// <summary>
    /// The ZRoutedRpc instance the handler was registered on. A new instance after a reconnect gets
    /// registered again.
    /// </summary>
    static ZRoutedRpc registered;

    static void Register()
    {
        if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
        registered = ZRoutedRpc.instance;
        // The handler drops the sender and passes the kill to Killed.
        ZRoutedRpc.instance.Register<Vector3, float, bool, float, bool>(KillRpc,
            (_, pos, maxHp, burning, bleed, boss) => Killed(pos, maxHp, burning, bleed, boss));
    }

    /// <summary>
    /// A single death can fire both the burning kill event and the bleeding kill event.
    /// </summary>
    internal static void Killed(Vector3 pos, float maxHp, bool burning, float bleed, bool boss)
    {
        if (Me == null) return;
        if (burning) Fire(new GemEvent { Kind = TriggerEvent.KillBurning, Pos = pos, DeathMaxHp = maxHp, Boss = boss, Weapon = Me.GetCurrentWeapon() });
        if (bleed > 0) Fire(new GemEvent { Kind = TriggerEvent.KillBleeding, Pos = pos, DeathMaxHp = maxHp, BleedLeft = bleed, Boss = boss, Weapon = Me.GetCurrentWeapon() });
    }

    // ===== hooks ==========================================================

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    static class ShotSetup
    {
        // Remember the local player's own shot, so its hits can be traced back
        // to the weapon. The gems' own shots are left out.
        static void Postfix(Projectile __instance, Character owner, ItemDrop.ItemData item)
        {
            if (owner == null || owner != Player.m_localPlayer || __instance == null) return;
            // Gem shots are already in GemHits.echoes and don't overwrite the record.
            if (GemHits.echoes.TryGetValue(__instance, out _)) return;
            // "(Clone)" is stripped so the name can be looked up with GetPrefab in Echo.
            lastShot = __instance.gameObject.name.Replace("(Clone)", "").Trim();
            lastShotWeapon = item;
        }
    }

    /// <summary>
    /// Exposes the impacting projectile's weapon, prefab and velocity while its OnHit runs, so the
    /// Damage hooks can read them.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    static class ShotHit
    {
        /// <summary>
        /// High priority sets the fields before other prefixes run.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        static void Prefix(Projectile __instance, out (ItemDrop.ItemData weapon, string prefab, Vector3 dir) __state)
        {
            // The previous values are saved, so an OnHit nested inside another gets them back. The
            // finalizer restores them even when OnHit throws.
            __state = (flyingWeapon, flyingPrefab, flyingDir);
            if (__instance == null) return;
            flyingWeapon = __instance.m_weapon;
            flyingPrefab = __instance.gameObject.name.Replace("(Clone)", "").Trim();
            flyingDir = __instance.m_vel;
        }

        static void Finalizer((ItemDrop.ItemData weapon, string prefab, Vector3 dir) __state)
        {
            flyingWeapon = __state.weapon;
            flyingPrefab = __state.prefab;
            flyingDir = __state.dir;
        }
    }

    // A hit of the local player's on an enemy fires the hit supports, and a
    // critical one the crit supports as well.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static class OnHit
    {
        /// <summary>
        /// Low priority makes this postfix run after most others.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        static void Postfix(Character __instance, HitData hit)
        {
            try
            {
                Player me = GemRuntime.Me;
                if (me == null || hit == null || hit.GetAttacker() != me) return;
                if (GemRuntime.Excluded(hit) || !Enemy(__instance, me)) return;
                // A scheme with no gems fires nothing.
                if (GemPlayer.Scheme.Nodes.Count == 0) return;
                bool proj = CriticalHits.IsProjectile(hit);
                var ev = new GemEvent
                {
                    Kind = TriggerEvent.Hit, Target = __instance, Pos = hit.m_point,
                    Projectile = proj, HitDamage = hit.m_damage.Clone(), HasHit = true,
                    Weapon = proj ? flyingWeapon ?? lastShotWeapon : me.GetCurrentWeapon(),
                    Action = CriticalHits.AttackOf(hit),
                    ShotPrefab = proj ? flyingPrefab ?? lastShot : null,
                    Crit = CriticalHits.CritOf(hit, out _),
                    Boss = __instance.IsBoss(),
                };
                // Hits with no attack id share the frame number as their action, so they are
                // screened as one swing.
                if (ev.Action == 0) ev.Action = Time.frameCount;
                GemRuntime.Fire(ev);
                // The same event is fired again as a Crit, reaching the crit supports.
                if (ev.Crit) { ev.Kind = TriggerEvent.Crit; GemRuntime.Fire(ev); }
            }
            catch (System.Exception ex) { Guard.Report("gems: on hit", ex); }
        }
    }

    // The weapon's ailment build-up affixes are added to the hit.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static class ItemBuildup
    {
        /// <summary>
        /// Last priority places this prefix after the other prefixes.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Prefix(HitData hit)
        {
            try
            {
                Player me = GemRuntime.Me;
                if (me == null || hit == null || hit.GetAttacker() != me || GemRuntime.Excluded(hit)) return;
                var w = GemRuntime.HitWeapon(hit, me);
                if (w == null) return;
                // Every ailment kind with a nonzero build-up bonus on the weapon is added to the
                // hit.
                foreach (var kind in CrossAilments.Kinds)
                {
                    float pct = ItemAffixes.Bonus(w, Stat.AilmentBuildPct, kind);
                    if (pct != 0f) CrossAilments.Add(hit, Stat.AilmentBuildPct, kind, pct);
                }
            }
            catch (System.Exception e) { Guard.Report("gems: item build-up", e); }
        }
    }

    // Raising a shield is the block gem's trigger.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
    static class Block
    {
        // Tell a parry from a block before the block resolves.
        [HarmonyPriority(Priority.High)]
        static void Prefix(Humanoid __instance, HitData hit, out BlockState __state)
        {
            // Cleared at the start of every block, so BlockCost may charge once for it.
            blockPaid = false;
            if (__instance != Player.m_localPlayer || hit == null) { __state = default; return; }
            // The parry is judged and the incoming damage copied before BlockAttack runs.
            __state = new BlockState { Mine = true, Parry = Combat.IsParry((Player)__instance, hit), Incoming = hit.m_damage.Clone() };
        }
        static void Postfix(Humanoid __instance, HitData hit, Character attacker, bool __result, BlockState __state)
        {
            blockPaid = false;
            // Fires only for the local player's blocks that succeed.
            if (!__state.Mine || !__result) return;
            try
            {
                var me = (Player)__instance;
                GemRuntime.Fire(new GemEvent
                {
                    Kind = __state.Parry ? TriggerEvent.Parry : TriggerEvent.Block,
                    Attacker = attacker, Target = attacker,
                    Pos = attacker != null ? attacker.transform.position : me.transform.position,
                    Incoming = __state.Incoming, HasIncoming = true,
                    Weapon = me.GetCurrentWeapon(),
                    Action = 0,   // every raised block is its own event
                });
            }
            catch (System.Exception ex) { Guard.Report("gems: on block", ex); }
        }
        /// <summary>
        /// Carries from Prefix to Postfix whether the block was the local player's, whether it was
        /// a parry, and the incoming damage.
        /// </summary>
        struct BlockState { public bool Mine; public bool Parry; public HitData.DamageTypes Incoming; }
    }

    // A support gem adds a surcharge to the stamina a block costs, charged
    // once per block.
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyBlockStaminaUsage))]
    static class BlockCost
    {
        /// <summary>
        /// Last priority applies the surcharge to the value other postfixes have already set.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(SEMan __instance, ref float staminaUse)
        {
            // Only the first call within a block is surcharged. Example: 10 stamina with a 0.25
            // surcharge becomes 12.5.
            if (blockPaid || staminaUse <= 0) return;
            if (__instance?.m_character != Player.m_localPlayer) return;
            float pct = GemPlayer.Scheme.BlockSurcharge;
            if (pct <= 0) return;
            staminaUse *= 1f + pct;
            blockPaid = true;
        }
    }

    // The same surcharge on the stamina an attack costs.
    [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackStamina))]
    static class AttackCost
    {
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Attack __instance, ref float __result)
        {
            // Unlike the block cost, this applies to every call, with no once-per-attack flag.
            if (__result <= 0) return;
            if (__instance?.m_character == null || __instance.m_character != Player.m_localPlayer) return;
            float pct = GemPlayer.Scheme.AttackSurcharge;
            if (pct <= 0) return;
            __result *= 1f + pct;
        }
    }

    // Killing a burning or bleeding enemy fires the kill supports; a kill by
    // another player is sent on to that player.
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    static class OnDeath
    {
        /// <summary>
        /// The prefix runs before death handling, while the last hit is still readable.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        static void Prefix(Character __instance)
        {
            try
            {
                if (__instance == null || __instance.IsPlayer()) return;
                // Only the peer that owns the dying creature reports the kill, so it is counted
                // once.
                if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
                var attacker = __instance.m_lastHit?.GetAttacker() as Player;
                // Last hits with skill None or an Echo mark don't count as kills by the player.
                if (attacker == null || __instance.m_lastHit.m_skill == Skills.SkillType.None
                    || Combat.Echo.Is(__instance.m_lastHit)) return;
                bool burning = DamageNet.Has(__instance, SEMan.s_statusEffectBurning);
                float bleed = Combat.BleedLeft(__instance);
                if (!burning && bleed <= 0) return;
                var pos = __instance.GetCenterPoint();
                float max = __instance.GetMaxHealth();
                bool boss = __instance.IsBoss();
                // A local killer is handled directly. Any other killer is sent the kill through
                // the RPC.
                if (attacker == Player.m_localPlayer)
                    GemRuntime.Killed(pos, max, burning, bleed, boss);
                else
                {
                    Register();
                    // An owner of 0 means no valid network view, and nothing is sent.
                    long owner = attacker.m_nview != null && attacker.m_nview.IsValid() ? attacker.m_nview.GetZDO().GetOwner() : 0;
                    if (owner != 0) ZRoutedRpc.instance?.InvokeRoutedRPC(owner, KillRpc, pos, max, burning, bleed, boss);
                }
            }
            catch (System.Exception e) { Guard.Report("gems: on kill", e); }
        }
    }

    // Listen for kills sent by other players once the local player is in.
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    static class Spawn
    {
        static void Postfix(Player __instance)
        {
            // Registers the kill RPC and calls GemText.EnsureTerms once the local player spawns.
            if (__instance == Player.m_localPlayer) { Register(); GemText.EnsureTerms(); }
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    static class Exit
    {
        static void Prefix()
        {
            // Clearing registered makes the next session register the RPC again. Cooldowns, swing
            // records and the last shot are reset too.
            registered = null;
            ready.Clear();
            lastAction.Clear();
            lastShot = null;
            lastShotWeapon = null;
        }
    }
}
