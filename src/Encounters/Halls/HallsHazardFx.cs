/*
 * Turns encounter hazard events into warning marks, sounds and delayed damage on the local client.
 * Event queues each hazard as a timed Strike, a chasing Wisp or the single blizzard, all kept in
 * static state that one persistent runner object, created on first use by Ensure, advances in its
 * Update. Update detonates strikes when their delay ends, ticks lingering pools, steers wisps
 * toward their target and runs the blizzard, and it only ever hurts the local player. Local, given
 * a run and the local player, triggers nearby plates and mines and applies the blight and ember
 * trial damage. Forget drops everything belonging to one run.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree.Encounters.Halls;

public class HallsHazardFx : MonoBehaviour
{
    /// <summary>
    /// Single component instance whose Update drives every static list and timer below; it survives
    /// scene loads.
    /// </summary>
    private static HallsHazardFx runner;
    private static readonly List<Strike> strikes = new List<Strike>();
    private static readonly List<Wisp> wisps = new List<Wisp>();
    /// <summary>
    /// Step cooldowns keyed by run id plus prop kind plus prop index, holding the Time.time before
    /// which that prop cannot trigger again.
    /// </summary>
    private static readonly Dictionary<string, float> stepCool = new Dictionary<string, float>();
    /// <summary>
    /// blizzardFrom is when snow and damage begin, blizzardUntil when the blizzard ends, and
    /// blizzardTick the next time frost damage may be checked.
    /// </summary>
    private static float blizzardUntil, blizzardFrom, blizzardTick;
    /// <summary>
    /// Normalized direction taken from the blizzard event's vector; it sets the snow drift and the
    /// side the frost hit comes from.
    /// </summary>
    private static Vector3 wind;
    private static HallsRun blizzardRun;
    private static ParticleSystem snow;
    private static float blizzardDmg;
    /// <summary>
    /// Next Time.time at which ember lane and blight mist damage may apply; shared by all runs.
    /// </summary>
    private static float laneTick, mistTick;

    /// <summary>
    /// A hazard that goes off at time At, hurting within flat radius R of Pos; non-pool strikes
    /// resolve once and are removed.
    /// </summary>
    private sealed class Strike
    {
        public HallsRun Run;
        public float At;
        public Vector3 Pos;
        public float R;
        public string What;
        public HitKind Hit;
        public float Dmg;
        // Pools linger until Until, ticking once per second from NextTick.
        public float Until;
        public bool Pool;
        public float NextTick;
    }

    /// <summary>
    /// A glowing object that flies toward the player whose id is Target until Until, hurting on
    /// contact at most every half second.
    /// </summary>
    private sealed class Wisp
    {
        public HallsRun Run;
        public GameObject Go;
        public long Target;
        public float Until;
        public float Speed;
        public float R, NextTick;
        public float Dmg;
    }

    /// <summary>
    /// Unity's null check also treats a destroyed runner as missing, so a new one is created in
    /// that case.
    /// </summary>
    private static void Ensure()
    {
        if (runner == null)
        {
            var go = new GameObject("PT_HallsHazardFx");
            Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<HallsHazardFx>();
        }
    }

    /// <summary>Drop every live strike, wisp and the blizzard of a run without playing
    ///     any effect.</summary>
    public static void Forget(HallsRun run)
    {
        strikes.RemoveAll(s => s.Run == run);
        foreach (var w in wisps.Where(w => w.Run == run).ToList())
        {
            if (w.Go != null) Object.Destroy(w.Go);
            wisps.Remove(w);
        }
        if (blizzardRun == run) StopBlizzard();
        // Cooldown keys begin with the run id, so a prefix match finds every plate and mine entry
        // for this run.
        foreach (var k in stepCool.Keys.Where(k => k.StartsWith(run.Id)).ToList()) stepCool.Remove(k);
    }

    /// <summary>
    /// Names without a case, such as "slam" or "spikes", get the default red.
    /// </summary>
    private static Color ColourOf(string what) => what switch
    {
        "rock" => new Color(0.95f, 0.75f, 0.35f),
        "storm" => new Color(0.55f, 0.8f, 1f),
        "mine" or "ash" or "volley" => new Color(1f, 0.38f, 0.12f),
        "pool" => new Color(0.45f, 0.9f, 0.25f),
        "spawn" => new Color(0.75f, 0.85f, 1f, 0.8f),
        _ => new Color(1f, 0.25f, 0.2f),
    };

    /// <summary>One entry point for every encounter effect event.</summary>
    public static void Event(HallsRun run, HallsRun.FxKind kind, Vector3 at, float r,
                             float time, string text, int sub, double sent)
    {
        Ensure();
        switch (kind)
        {
            case HallsRun.FxKind.Mark:
                HallsMark.Show(at, r, ColourOf("spawn"), time);
                break;
            case HallsRun.FxKind.Darts:
            case HallsRun.FxKind.Tile:
                HallsTraps.Event(run, kind, at, r, time, text, sub);
                break;
            case HallsRun.FxKind.Strike:
            {
                var hk = (HitKind)sub; // sub carries the damage type
                // Damage multiplier by strike name: slam 1.1, volley 0.7, rock and storm 0.9, ash
                // and every other name 0.8.
                float mul = text == "slam" ? 1.1f : text == "volley" ? 0.7f
                          : text == "rock" ? 0.9f : text == "storm" ? 0.9f
                          : text == "ash" ? 0.8f : 0.8f;
                // Any strike name other than rock, storm or ash scales by the Grim Oath hazard (enemy damage).
                Hazard hz = text == "rock" ? Hazard.VaultWrath
                          : text == "storm" ? Hazard.StormRunes
                          : text == "ash" ? Hazard.AshRemains
                          : Hazard.GrimOath;
                // time is the warning delay: the mark below is shown for the same span, and the
                // strike resolves once Time.time reaches At.
                strikes.Add(new Strike
                {
                    Run = run,
                    At = Time.time + time,
                    Pos = at,
                    R = r,
                    What = text,
                    Hit = hk,
                    Dmg = run.HazardDamage(mul, hz),
                });
                HallsMark.Show(at, r, ColourOf(text), time);
                HallsRun.Fx(text == "storm" ? "sfx_StaffLightning_charge"
                            : text == "rock" ? "sfx_rock_hit"
                            : text == "slam" ? "sfx_stonegolem_wakeup" : "sfx_bomb_throw", at);
                break;
            }
            case HallsRun.FxKind.Pool:
            {
                // text = seconds the pool lingers
                float dur = float.TryParse(text, out var d) ? d : 8f;
                // The pool lands after time and lingers dur seconds more; for example time 1.5 and
                // text "6" land it at +1.5 and end it at +7.5, and unparsable text gives 8
                // seconds.
                strikes.Add(new Strike
                {
                    Run = run,
                    At = Time.time + time,
                    Pos = at,
                    R = r,
                    What = "pool",
                    Hit = HitKind.Poison,
                    Dmg = run.HazardDamage(0.25f, Hazard.RotGround),
                    Until = Time.time + time + dur,
                    Pool = true,
                });
                HallsMark.Show(at, r, ColourOf("pool"), time);
                HallsRun.Fx("sfx_Poison_Start", at);
                break;
            }
            case HallsRun.FxKind.Plate:
                // The plate prop shows warn at once, strike when the spikes land and rest 1.2
                // seconds later.
                HallsProp.Pulse(PropKind.Plate, at, ("warn", 0f), ("strike", time), ("rest", time + 1.2f));
                strikes.Add(new Strike { Run = run, At = Time.time + time, Pos = at, R = r,
                                         What = "spikes", Hit = HitKind.Pierce, Dmg = run.HazardDamage(0.8f, Hazard.StoneTeeth) });
                HallsMark.Show(at, r, ColourOf("spikes"), time);
                HallsRun.Fx("sfx_metal_blocked", at);
                break;
            case HallsRun.FxKind.Mine:
                // The mine prop shows armed at once, spent when it blows and idle 8 seconds after
                // that.
                HallsProp.Pulse(PropKind.Mine, at, ("armed", 0f), ("spent", time), ("idle", time + 8f));
                strikes.Add(new Strike { Run = run, At = Time.time + time, Pos = at, R = r,
                                         What = "mine", Hit = HitKind.Fire, Dmg = run.HazardDamage(1f, Hazard.SleepingEmbers) });
                HallsMark.Show(at, r, ColourOf("mine"), time);
                HallsRun.Fx("sfx_FireAddFuel", at);
                break;
            case HallsRun.FxKind.Blizzard:
            {
                // Here text is the lead-in delay and time the duration: text "3" with time 10
                // gives snow and damage from +3 to +13; unparsable text gives 3. Only one blizzard
                // exists, so a new event replaces the run and timers.
                float d = float.TryParse(text, out var dd) ? dd : 3f;
                blizzardRun = run;
                // For blizzards the vector is a wind direction, not a place; a zero vector
                // normalizes to zero and gives no drift.
                wind = at.normalized;
                blizzardFrom = Time.time + d; blizzardUntil = blizzardFrom + time;
                blizzardDmg = run.HazardDamage(0.15f, Hazard.WinterBreath);
                HallsUI.Say(run, "blizzard", true);
                HallsRun.Fx("sfx_frozenking_charge_whoosh",
                            Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : at);
                break;
            }
            case HallsRun.FxKind.Wisp:
            {
                // text = target player id
                long.TryParse(text, out long target);
                // An unparsable target id leaves target at 0.
                var go = new GameObject("PT_HallsWisp");
                go.transform.position = at;
                var lt = go.AddComponent<Light>();
                lt.type = LightType.Point; lt.color = new Color(1f, 0.45f, 0.15f);
                lt.range = 5f; lt.intensity = 2.2f;
                // Vanilla cinder fire so the wisp glows like the arena's; the little ember
                // cube stays if the stream is missing.
                if (Decor.Local("fx_CinderFire_Burn", go.transform, Vector3.zero,
                                Quaternion.identity, Vector3.one * 0.6f) == null)
                    HallsProp.Block(go.transform, Vector3.one * 0.4f, new Color(1f, 0.5f, 0.1f));
                // Speed is 1.9 units per second when sub is positive, otherwise 1.4.
                wisps.Add(new Wisp
                {
                    Run = run,
                    Go = go,
                    Target = target,
                    Until = Time.time + time,
                    Speed = sub > 0 ? 1.9f : 1.4f,
                    R = r,
                    Dmg = run.HazardDamage(0.3f, Hazard.ChasingFire),
                });
                HallsRun.Fx("sfx_imp_fireball_launch", at);
                break;
            }
        }
    }

    /// <summary>Applies hazard damage to the given player.</summary>
    public static void Hit(Player me, float dmg, HitKind k, Vector3 from, float push = 0f) => Hurt(me, dmg, k, from, push);

    /// <summary>
    /// Puts the whole amount into the one damage field matching k; Poison and any other kind
    /// without a case land in poison. The hit direction runs from the source to the player.
    /// </summary>
    private static void Hurt(Player me, float dmg, HitKind k, Vector3 from, float push = 0f)
    {
        // Dead or missing players and non-positive damage are skipped, so zero-damage hazards do
        // nothing.
        if (me == null || me.IsDead() || dmg <= 0f) return;
        var h = new HitData();
        h.m_point = me.transform.position;
        h.m_dir = (me.transform.position - from).normalized;
        h.m_pushForce = push;
        switch (k)
        {
            case HitKind.Blunt: h.m_damage.m_blunt = dmg; break;
            case HitKind.Pierce: h.m_damage.m_pierce = dmg; break;
            case HitKind.Fire: h.m_damage.m_fire = dmg; break;
            case HitKind.Frost: h.m_damage.m_frost = dmg; break;
            case HitKind.Lightning: h.m_damage.m_lightning = dmg; break;
            default: h.m_damage.m_poison = dmg; break;
        }
        me.Damage(h);
    }

    /// <summary>
    /// Plays impact effects by strike name; mine, ash, volley and any unknown name use the fireball
    /// explosion.
    /// </summary>
    private static void Burst(Strike s)
    {
        switch (s.What)
        {
            case "rock":
                HallsRun.Fx("vfx_RockDestroyed", s.Pos);
                HallsRun.Fx("sfx_rock_hit", s.Pos);
                break;
            case "storm":
                HallsRun.Fx("fx_chainlightning_hit", s.Pos);
                HallsRun.Fx("sfx_thunder", s.Pos);
                break;
            case "slam":
                HallsRun.Fx("vfx_troll_groundslam", s.Pos);
                HallsRun.Fx("sfx_gdking_stomp", s.Pos);
                break;
            case "spikes":
                HallsRun.Fx("vfx_HitSparks", s.Pos);
                HallsRun.Fx("sfx_spear_poke", s.Pos);
                break;
            case "pool":
                HallsRun.Fx("vfx_BombBlob_explode_poison", s.Pos);
                break;
            default:
                HallsRun.Fx("fx_fireball_staff_explosion", s.Pos);
                break;
        }
    }

    private void Update()
    {
        var me = Player.m_localPlayer;
        // Walking backwards lets RemoveAt drop the current entry without skipping the next one.
        for (int i = strikes.Count - 1; i >= 0; i--)
        {
            var s = strikes[i];
            if (s.Run == null) { strikes.RemoveAt(i); continue; }
            if (Time.time < s.At) continue;
            if (!s.Pool)
            {
                Burst(s);
                // A hit needs flat distance within R and less than 3 units of height difference;
                // slams also push with force 30.
                if (me != null && HallsRooms.Flat(me.transform.position, s.Pos) <= s.R
                    && Mathf.Abs(me.transform.position.y - s.Pos.y) < 3f)
                    Hurt(me, s.Dmg, s.Hit, s.Pos, s.What == "slam" ? 30f : 0f);
                strikes.RemoveAt(i);
                continue;
            }
            // Pool: bursts once when it lands, then hurts once a second until Until.
            if (s.NextTick == 0f)
            {
                Burst(s);
                // NextTick 0 marks a pool that has not landed yet; setting it to now makes the
                // first damage tick fire this same frame, and the mark then covers the pool's
                // remaining life.
                s.NextTick = Time.time;
                HallsMark.Show(s.Pos, s.R, ColourOf("pool"), s.Until - Time.time);
            }
            if (Time.time >= s.Until) { strikes.RemoveAt(i); continue; }
            if (Time.time >= s.NextTick)
            {
                s.NextTick = Time.time + 1f;
                // Pools use a tighter height window of 2 units than one-shot strikes.
                if (me != null && HallsRooms.Flat(me.transform.position, s.Pos) <= s.R
                    && Mathf.Abs(me.transform.position.y - s.Pos.y) < 2f)
                    Hurt(me, s.Dmg, s.Hit, s.Pos);
            }
        }
        for (int i = wisps.Count - 1; i >= 0; i--)
        {
            var w = wisps[i];
            // Wisps go when their object is gone, their time is up or their run is cleared, with a
            // small burst where they were.
            if (w.Go == null || Time.time > w.Until || w.Run == null)
            {
                if (w.Go != null) HallsRun.Fx("vfx_corpse_destruction_small", w.Go.transform.position);
                if (w.Go != null) Object.Destroy(w.Go);
                wisps.RemoveAt(i);
                continue;
            }
            var target = Player.GetPlayer(w.Target);
            if (target == null || target.IsDead() || !w.Run.InRoom(target.transform.position))
            {
                // the chased died/logged/left: the wisp burns out instead of hunting on
                w.Until = Mathf.Min(w.Until, Time.time + 0.5f);
                continue;
            }
            // The wisp aims one unit above the target's feet.
            var goal = target.transform.position + Vector3.up;
            var cur = w.Go.transform.position;
            // MoveTowards caps each step at Speed times the frame time, so the wisp never
            // overshoots its goal.
            w.Go.transform.position = Vector3.MoveTowards(cur, goal, w.Speed * Time.deltaTime);
            // Only the client whose player is the target applies damage, so each hit is dealt
            // once.
            if (target == me && Vector3.Distance(w.Go.transform.position, goal) < w.R + 0.4f
                && Time.time >= w.NextTick)
            {
                w.NextTick = Time.time + 0.5f;
                Hurt(me, w.Dmg, HitKind.Fire, w.Go.transform.position);
            }
        }
        if (blizzardRun != null) Blizzard(me);
    }

    private static void Blizzard(Player me)
    {
        // The blizzard ends when it expires or its run is invalid or no longer in the room phase;
        // StopBlizzard removes the snow.
        if (Time.time > blizzardUntil || blizzardRun == null || !blizzardRun.Valid
            || blizzardRun.Phase != HallsRun.PRoom)
        { StopBlizzard(); return; }
        // nothing happens before the blizzard starts
        if (Time.time < blizzardFrom || me == null) return;
        // Snow is built on the first active frame: 520 flakes a second living 2.2 seconds keeps
        // about 1144 alive, under the 1400 cap, in a 22 by 6 by 22 box drifting with the wind at 9
        // units a second and falling at 1.5.
        if (snow == null)
        {
            var go = new GameObject("PT_HallsSnow");
            snow = go.AddComponent<ParticleSystem>();
            var main = snow.main;
            main.startLifetime = 2.2f;
            main.startSpeed = 0f;
            main.startSize = 0.08f;
            main.maxParticles = 1400;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startColor = new Color(0.92f, 0.96f, 1f, 0.85f);
            var em = snow.emission;
            em.rateOverTime = 520f;
            var sh = snow.shape;
            sh.shapeType = ParticleSystemShapeType.Box;
            sh.scale = new Vector3(22f, 6f, 22f);
            var vel = snow.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(wind.x * 9f);
            vel.y = new ParticleSystem.MinMaxCurve(-1.5f);
            vel.z = new ParticleSystem.MinMaxCurve(wind.z * 9f);
            var rend = go.GetComponent<ParticleSystemRenderer>();
            if (rend != null) rend.sharedMaterial = HallsProp.Mat("PT halls snow", Color.white);
            HallsRun.Fx("sfx_frostcore_idle_loop", me.transform.position);
        }
        // The emitter follows the player 3 units overhead, so the snow always surrounds them.
        snow.transform.position = me.transform.position + Vector3.up * 3f;
        // Frost damage is checked once a second, not every frame.
        if (Time.time < blizzardTick) return;
        blizzardTick = Time.time + 1f;
        if (!blizzardRun.InRoom(me.transform.position)) return;
        // Being within 3.5 flat units of any shelter point avoids the damage.
        bool sheltered = blizzardRun.Shelters().Any(sh => HallsRooms.Flat(sh, me.transform.position) < 3.5f);
        if (!sheltered)
            Hurt(me, blizzardDmg, HitKind.Frost, me.transform.position - wind, push: 6f);
    }

    /// <summary>
    /// Clears the snow and the run but leaves the timers, which the next blizzard event overwrites.
    /// </summary>
    private static void StopBlizzard()
    {
        if (snow != null) Object.Destroy(snow.gameObject);
        snow = null; blizzardRun = null;
    }

    /// <summary>Every client, every live encounter: triggers plates and mines stepped on,
    ///     the blight mist away from sealed cores and the ember lanes.</summary>
    public static void Local(HallsRun run, Player me, float dt)
    {
        Ensure();
        // Nothing happens outside the room phase or when the player is not inside the room.
        if (run.Phase != HallsRun.PRoom || !run.InRoom(me.transform.position)) return;

        // Every HallsProp in the scene is scanned each call and filtered to this run's plates and
        // mines.
        foreach (var pr in Object.FindObjectsByType<HallsProp>(FindObjectsSortMode.None))
        {
            if (pr.Run != run) continue;
            if (pr.Kind != PropKind.Plate && pr.Kind != PropKind.Mine) continue;
            float d = HallsRooms.Flat(pr.transform.position, me.transform.position);
            bool plate = pr.Kind == PropKind.Plate;
            // Trigger radius is 0.9 for plates and 1.5 for mines.
            if (d > (plate ? 0.9f : 1.5f)) continue;
            string key = run.Id + pr.Kind + pr.Idx;
            if (stepCool.TryGetValue(key, out float until) && Time.time < until) continue;
            // The cooldown, 4 seconds for plates and 9 for mines, is set before broadcasting so
            // standing on a prop does not re-fire it each call; plates pass 1.4 and 0.8, mines 3
            // and 1.2.
            stepCool[key] = Time.time + (plate ? 4f : 9f);
            run.Broadcast(plate ? HallsRun.FxKind.Plate : HallsRun.FxKind.Mine,
                          pr.transform.position, plate ? 1.4f : 3f, plate ? 0.8f : 1.2f, "");
        }

        // Blight: standing away from every sealed core poisons.
        if (run.CurrentTrial == Trial.Blight && Time.time >= mistTick)
        {
            // Mist damage is checked every 2 seconds.
            mistTick = Time.time + 2f;
            List<Vector3> anchors = run.CoreAnchors();
            bool safe = false;
            for (int i = 0; i < anchors.Count; i++)
            {
                // Only a core whose seal state is 2 gives shelter, within 5 flat units of its
                // world position.
                if (run.SealState(i) == 2
                    && HallsRooms.Flat(run.World(HallsRun.RoomAt, anchors[i]), me.transform.position) < 5f)
                    safe = true;
            }
            if (!safe)
                Hurt(me, run.HazardDamage(0.12f, Hazard.RotGround), HitKind.Poison, me.transform.position);
        }

        // Embers: standing in an active lane burns.
        if (run.CurrentTrial == Trial.Embers && Time.time >= laneTick)
        {
            // Lanes are checked every half second; an ActiveLane result of 0 or more counts as
            // standing in a burning lane.
            laneTick = Time.time + 0.5f;
            if (run.ActiveLane(me.transform.position) >= 0)
                Hurt(me, run.HazardDamage(0.35f, Hazard.SleepingEmbers), HitKind.Fire,
                     me.transform.position + Vector3.down);
        }
    }
}
