/*
 * Turns the local player into a flying flock while jump is held, and charges eitr and stamina for
 * it. Each frame, the `Player.Update` postfix checks that a flock gift is granted and working,
 * waits for the hold delay, takes an up-front payment, calls `Begin`, and then charges costs in
 * quarter-second slices until `End`. The physics postfix steers the body's velocity between a
 * floor over ground or water and a ceiling some jump heights above it. Static state (`on`, `node`,
 * `greater`, `vel`, `nextPay`) links these patches, and `Begin` and `End` also publish the form on
 * the player's ZDO. While the form is on, other patches block sprint and attacks, and the greater
 * gift tears through enemies and turns off collision with them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;
using static PassiveTree.Gems.GemCatalog;
namespace PassiveTree.Ravens;
using Node = PassiveTree.Gems.Node;

public static class RavenForm {
    public const string Lesser = "granted-raven-form";
    public const string Greater = "granted-raven-form-greater";

    internal static IEnumerable<GemDef> GrantedGems() {
        yield return Grant(Lesser, "Flock Form", Role.Gift, Stat.FlockForm, ActionSlot.None, null,
            Tag.Movement | Tag.Raven | Tag.Transformation,
            new[] { Subject.Transformation, Subject.Raven }, "v2:asc-node-ravens-shadow-raven-transformation",
            "Hold jump: you become a flock of ravens and fly low over the ground, up to {raven.form-height-jumps} times your jump height, at {raven.form-speed} of your run speed - raven fly speed makes it faster." +
                " Fly forward looking up to climb and looking down to dive; hold crouch to sink. Flight costs {raven.form-eitr} eitr per second and {raven.form-sprint-cost} of your sprint stamina drain, even while hovering." +
                " Release jump or run out of either resource to leave the flock. In the form you count as one more raven circling." +
                " You cannot use weapon attacks in flock form. Over water, flight height is measured from the surface.",
            Array.Empty<Mod>());
        // The greater definition is kept in a variable so its damage types and its supersede link
        // to the lesser stat can be set before it is yielded.
        GemDef def = Grant(Greater, "Greater Flock Form", Role.Gift, Stat.FlockFormGreater, ActionSlot.None, null,
            Tag.Damage | Tag.Hit | Tag.Physical | Tag.Movement | Tag.Raven | Tag.Transformation,
            new[] { Subject.Transformation, Subject.Raven }, "v2:asc-node-ravens-shadow-raven-flythrough",
            "Hold jump: you become a flock of ravens and fly low over the ground, up to {raven.form-height-jumps} times your jump height, at {raven.form-speed} of your run speed - raven fly speed makes it faster." +
                " Fly forward looking up to climb and looking down to dive; hold crouch to sink." +
                " The flock tears through the enemies it passes for {raven.form-pass} of your weapon’s whole damage, dealt as physical damage, each enemy once every {raven.form-pass-every} s." +
                " Flight costs {raven.form-eitr} eitr per second and {raven.form-sprint-cost} of your sprint stamina drain, even while hovering." +
                " Release jump or run out of either resource to leave the flock. In the form you count as one more raven circling." +
                " You cannot use weapon attacks in flock form. Over water, flight height is measured from the surface.",
            Array.Empty<Mod>());
        def.Takes = HitData.DamageType.Blunt | HitData.DamageType.Slash | HitData.DamageType.Pierce;
        def.Supersedes = Stat.FlockForm;
        yield return def;
    }

    /// <summary>
    /// Calls `Tunables.Of` on every use, so every cost, speed and height below is looked up each
    /// time it is needed.
    /// </summary>
    private static float T(string id) { return Tunables.Of(id); }

    public static bool On { get { return on; } }
    /// <summary>
    /// Hash key for the in-form flag stored on the player's ZDO.
    /// </summary>
    private static readonly int ZdoForm = "pt.raven.form".GetStableHashCode();

    private static Node node;
    private static bool greater;
    /// <summary>
    /// -1 means no hold is being timed; otherwise it is the time the current jump hold began.
    /// </summary>
    private static float holdSince = -1f;
    /// <summary>
    /// `exhausted` is set by a failed payment and stays set until jump is released, so holding the
    /// button cannot restart the form.
    /// </summary>
    private static bool on, exhausted;
    private static float nextHide;
    private static float nextPay;
    /// <summary>
    /// Smoothed flight velocity carried across physics steps; `Begin` seeds it from the body so
    /// take-off keeps momentum.
    /// </summary>
    private static Vector3 vel;
    // test hooks: hold jump without the key, or hold crouch to sink.
    internal static bool TestHold, TestSink;

    public static int Forms, Torn;
    // why the last flight ended - "" while flying.
    public static string LastWhy = "";
    public static float Flown;

    /// <summary>
    /// Prefers the greater gift and sets `greater` as a side effect, falls back to the lesser one,
    /// and returns null when neither works. It runs every frame, so losing the gift mid-flight ends
    /// the form as "gone".
    /// </summary>
    private static Node Working() {
        greater = false;
        Node best = GemGrants.NodeOf(Stat.FlockFormGreater);
        if (best != null && GemGrants.Working(Stat.FlockFormGreater)) {
            greater = true;
            return best;
        }
        best = GemGrants.NodeOf(Stat.FlockForm);
        return best != null && GemGrants.Working(Stat.FlockForm) ? best : null;
    }
    private static bool Held() { return TestHold || JumpInput.Held(); }

    // the ground under the flock, cast from 0.5 above the position
    internal static float FlightFloor(Vector3 position) { return FlightFloor(position, RavenPool.WaterSurface(position)); }
    /// <summary>
    /// A water value above -1000 counts as water being present: the cast is capped at the surface
    /// and the result is never below it. For example, with a surface at 30, the floor is at least
    /// 30.
    /// </summary>
    internal static float FlightFloor(Vector3 position, float water) {
        Vector3 p = position + Vector3.up * 0.5f;
        // Over water the cast would hit the bottom instead of the surface.
        // Anything solid above the surface still counts.
        float sky = water > -1000f ? water : p.y;
        return Mathf.Max(water, Floor.Under(p, 1f, 40f, sky).y);
    }
    // the jump the player could actually make
    private static float JumpHeight(Player p) {
        // Returns v²/2g: force 8 with `JumpPct` 0.25 gives 10, and 100/19.62 is about 5.1 m. The
        // 0.1 floor keeps the multiplier positive, and the gravity term of at least 1 avoids a
        // divide by zero.
        float jump = p.m_jumpForce;
        float floor = .1f;
        float force = jump * Mathf.Max(floor, 1f + (Progress.Current?.Stats?.Get(Stat.JumpPct) ?? 0f));
        return force * force / (2f * Mathf.Max(1f, -Physics.gravity.y));
    }
    // the raven pool's fly speed, divided back by the base raven speed
    private static float Speed(Player p) {
        // Fly-speed bonuses scale the flight in proportion: run 7 × 0.8 × pool speed 12 / base 10
        // gives 6.72.
        return p.m_runSpeed * T("raven.form-speed") * RavenPool.Speed(Progress.Current?.Stats)
            / Mathf.Max(1f, T("raven.speed"));
    }
    /// <summary>
    /// Follows the run drain: skill cuts it by up to half, then equipment and status effects adjust
    /// it. With no move input it uses the facing, so hovering still costs. The result is a
    /// per-second rate.
    /// </summary>
    private static float FlightStamina(Player p) {
        float drain = p.m_runStaminaDrain
            * Mathf.Lerp(1f, .5f, p.GetSkillFactor(Skills.SkillType.Run));
        drain *= 1f - p.GetEquipmentMovementModifier();
        drain *= 1f + p.GetEquipmentRunStaminaModifier();
        Vector3 move = p.m_moveDir.sqrMagnitude > 0f ? p.m_moveDir : p.transform.forward;
        p.GetSEMan().ModifyRunStaminaDrain(drain, ref drain, move, true);
        return Mathf.Max(0f, drain * Game.m_moveStaminaRate * T("raven.form-sprint-cost"));
    }
    /// <summary>
    /// Checks eitr first. On failure it flashes the bar, stores the reason in `LastWhy` and latches
    /// `exhausted`. Stamina is compared after the same `m_staminaRate` scaling that the pay step
    /// uses.
    /// </summary>
    private static bool CanPay(Player p, float eitr, float stamina) {
        if (eitr > 0f && !p.HaveEitr(eitr)) {
            Hud.instance?.EitrBarEmptyFlash();
            LastWhy = "eitr";
        } else if (stamina * Game.m_staminaRate > p.GetStamina()) {
            Hud.instance?.StaminaBarEmptyFlash();
            LastWhy = "stamina";
        } else { return true; }
        exhausted = true; return false;
    }

    // The form takes control of the body: held attacks stop, bows stop
    // drawing, staves stop charging.
    private static void Begin(Player p) {
        on = true;
        Forms++;
        LastWhy = "";
        // Makes the first slice due at once; `Watch` falls straight through to the pay step in the
        // same frame.
        nextPay = Time.time;
        // Counts the player as one more circling raven while flying.
        RavenPool.FormBonus = 1;
        vel = p.m_body.linearVelocity;
        p.m_currentAttack?.Stop();
        p.m_currentAttack = null;
        p.m_queuedAttackTimer = p.m_queuedSecondAttackTimer = 0f;
        p.m_attackDrawTime = -1f;
        // clear the draw animation so a started draw does not go on in flight
        string draw = p.GetCurrentWeapon()?.m_shared?.m_attack?.m_drawAnimationState;
        if (!string.IsNullOrEmpty(draw)) { p.m_zanim.SetBool(draw, false); }
        p.m_body.useGravity = false;
        Mark(p, true);
        // a bright colour cloud where the flock is taking off
        RavenLooks.Play(RavenLooks.Look.FlightStart, p.transform.position + Vector3.up, p.transform.forward, 1f, p, 0.4f, p.transform.position + Vector3.up * 2f, 8f);
    }
    private static void End(Player p, string why) {
        // Returns at once when the form is off, so repeated calls do nothing.
        if (!on) { return; }
        on = false;
        LastWhy = why ?? "";
        RavenPool.FormBonus = 0;
        holdSince = -1f;
        // restore the colliders we disabled so the player is solid to enemies again
        foreach (var p2 in ignoredBodies) {
            if (p2.Item1 && p2.Item2) { Physics.IgnoreCollision(p2.Item1, p2.Item2, false); }
        }
        ignoredBodies.Clear();
        // `p` can be null at shutdown; the state above is reset either way.
        if (p != null) {
            if (p.m_body != null) { p.m_body.useGravity = true; }
            Mark(p, false);
            RavenLooks.Play(RavenLooks.Look.Hide, p.transform.position, Vector3.up, 1f, p, 0f, default, 0f);
            RavenLooks.Play(RavenLooks.Look.FlightEnd, p.transform.position + Vector3.up * .5f, Vector3.up, 1f, null, 0f, default, 0f);
        }
    }
    private static void Mark(Player p, bool v) {
        // Only the owner of the player object writes the flag.
        ZDO o = p != null && p.m_nview && p.m_nview.IsValid() && p.m_nview.IsOwner()
            ? p.m_nview.GetZDO() : null;
        if (o != null) { o.Set(ZdoForm, v); }
    }
    public static bool Shown(Player p) {
        // Reads the flag from any player's ZDO, not just the local one.
        return p != null && p.m_nview && p.m_nview.IsValid() && p.m_nview.GetZDO().GetBool(ZdoForm, false);
    }

    // tears through the enemies the flock passes for 'raven.form-pass' x
    // the weapon's whole damage, each enemy at most once every
    // 'raven.form-pass-every' seconds.
    private static void Tear(Player p) {
        if (node == null) { return; }
        HitData.DamageTypes d = RavenGems.WeaponDamage(node, p, T("raven.form-pass"), null);
        // Skips when the scaled weapon damage comes to nothing.
        if (d.GetTotalDamage() * node.Mods.DamageMore <= 0f) { return; }
        float reach = T("raven.form-pass-radius");
        Vector3 center = p.GetCenterPoint();
        // Searches widely (pass radius, plus the full flight height, plus the player height, plus
        // 2), then filters each enemy exactly below.
        foreach (Character enemy in Gems.GemRuntime.EnemiesNear(center, reach + T("raven.form-height-jumps") * JumpHeight(p) + p.GetHeight() + 2f, p)) {
            Vector3 across = enemy.GetCenterPoint() - center; across.y = 0f;
            // Only horizontal distance counts against the pass radius.
            if (across.magnitude > reach + enemy.GetRadius()) { continue; }
            float belly = enemy.transform.position.y, top = belly + Mathf.Max(1f, enemy.GetHeight());
            // Skips enemies the player is above by more than the flight height plus 0.5, or whose
            // feet are more than 0.5 above the player's center.
            if (p.transform.position.y > top + T("raven.form-height-jumps") * JumpHeight(p) + .5f
                || center.y < belly - 0.5f) { continue; } // low over the ground
            // the per-enemy cooldown
            if (lastPass.TryGetValue(enemy, out float at)
                && Time.time - at < T("raven.form-pass-every")) { continue; }
            // The cooldown is stamped before the hit lands.
            lastPass[enemy] = Time.time;
            // Past 64 entries, drops destroyed enemies and entries older than 10 s so the map
            // stays small.
            if (lastPass.Count > 64) {
                foreach (Character c in new List<Character>(lastPass.Keys)) {
                    if (c == null || Time.time - lastPass[c] > 10f) { lastPass.Remove(c); }
                }
            }
            RavenLooks.Play(RavenLooks.Look.FlockTear, enemy.GetCenterPoint(), p.m_body.linearVelocity);
            RavenGems.Blow(node, p, enemy, d, p.GetCenterPoint(), 0f, false);
            Torn++;
        }
    }
    private static readonly Dictionary<Character, float> lastPass = new Dictionary<Character, float>();
    // Collider pairs whose collision with the player we disabled while flocking,
    // so we can restore on form end.
    private static readonly HashSet<(Collider, Collider)> ignoredBodies = new HashSet<(Collider, Collider)>();

    // the jump button toggles the form: held, the player becomes the
    // flock; let go, they land.
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    private static class Watch {
        /// <summary>
        /// Only the local player's update drives the form.
        /// </summary>
        private static void Postfix(Player __instance) {
            if (__instance != Player.m_localPlayer) { return; }
            try {
                Player p = __instance;
                bool hold = Held();
                // Letting go of jump clears the exhaustion latch, so a fresh press can start the
                // form again.
                if (!hold) { exhausted = false; }
                node = Working();
                // These conditions end a flight that is under way; place mode is only checked
                // before take-off.
                if (on && (node == null || p.IsDead() || p.IsAttached()
                    || p.IsTeleporting() || Carry.Active)) { End(p, "gone"); return; }
                if (!on) {
                    if (node == null || p.IsDead() || p.IsAttached() || Carry.Active
                        || p.InPlaceMode()) { holdSince = -1f; return; }
                    // either resource at empty keeps the form down until
                    // the button is let go and pressed afresh
                    if (!hold || exhausted) { holdSince = -1f; return; }
                    if (holdSince < 0f) { holdSince = Time.time; }
                    // The form starts only after jump has been held for `raven.form-hold` seconds.
                    if (Time.time - holdSince < T("raven.form-hold")) { return; }
                    // Take-off needs a quarter-second of both costs to be affordable, but nothing
                    // is spent here.
                    if (!CanPay(p, T("raven.form-eitr") * 0.25f, FlightStamina(p) * 0.25f)) { return; }
                    Begin(p);
                }
                if (!hold) { End(p, "released"); return; }
                // eitr and stamina leak away while it is carried
                if (Time.time >= nextPay) {
                    // Charges the quarter second plus any lateness, then sets the next slice due
                    // 0.25 s after now. For example, with `nextPay` 10.0 and the time at 10.05,
                    // the span is 0.30, the next slice is due at 10.30, and an eitr rate of 2
                    // costs 0.6.
                    float span = 0.25f + (Time.time - nextPay); nextPay += span;
                    float eitr = T("raven.form-eitr") * span;
                    float stamina = FlightStamina(p) * span;
                    // Passes on the reason `CanPay` recorded.
                    if (!CanPay(p, eitr, stamina)) { End(p, LastWhy); return; }
                    p.UseEitr(eitr);
                    if (stamina * Game.m_staminaRate > 0f) { p.UseStamina(stamina); }
                }
                if (Time.time >= nextHide) {
                    // Repeats the hide look every 0.4 s while flying.
                    nextHide = Time.time + 0.4f;
                    RavenLooks.Play(RavenLooks.Look.Hide, p.transform.position, Vector3.up, 1f, p, 0.7f);
                }
                Flown += Time.deltaTime;
                // Enemy tearing runs in `Update`, once per frame, not in the physics step.
                if (greater) { Tear(p); }
            } catch (Exception e) { Guard.Report("ravens: form", e); }
        }
    }

    // sprinting is off while flying
    [HarmonyPatch(typeof(Player), nameof(Player.CheckRun))]
    private static class GroundSprint {
        private static bool Prefix(Player __instance, ref bool __result) {
            if (!On || __instance != Player.m_localPlayer) { return true; }
            // Reports not running for the flying local player and skips the original.
            __result = false; return false;
        }
    }

    // attack input is ignored while flying, primary and secondary.
    [HarmonyPatch(typeof(Player), nameof(Player.PlayerAttackInput))]
    private static class AttackInput {
        /// <summary>
        /// Priority 800 puts this prefix ahead of lower-priority prefixes; returning false skips
        /// the original attack input.
        /// </summary>
        [HarmonyPriority(800)]
        private static bool Prefix(Player __instance) {
            return !On || __instance != Player.m_localPlayer;
        }
    }
    // Every weapon attack starts here as well, so the gate sits here too.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static class WeaponAttack {
        [HarmonyPriority(800)]
        private static bool Prefix(Humanoid __instance) {
            return !On || __instance != Player.m_localPlayer;
        }
    }

    // the flying itself: the body's velocity follows the move input,
    // climbing or diving with the pitch of the view.
    [HarmonyPatch(typeof(Character), nameof(Character.CustomFixedUpdate))]
    private static class Fly {
        private static void Postfix(Character __instance, float dt) {
            if (!On || __instance != Player.m_localPlayer) { return; }
            Player p = (Player)(object)__instance;
            if (p.m_body == null) { return; }
            try {
                float speed = Speed(p);
                // The greater flock passes through enemies: collision is turned off for colliders
                // within 4 m plus one step of travel, and each pair is recorded for `End`.
                if (greater && p.m_collider != null) {
                    foreach (Character enemy in Gems.GemRuntime.EnemiesNear(p.GetCenterPoint(), 4f + speed * dt, p)) {
                        CapsuleCollider col = enemy.m_collider;
                        if (col == null || !col.enabled) { continue; }
                        // Pairs that are already ignored are skipped, so `End` never re-enables
                        // collisions that other code turned off.
                        if (Physics.GetIgnoreCollision(p.m_collider, col)) { continue; }
                        Physics.IgnoreCollision(p.m_collider, col, true);
                        ignoredBodies.Add((p.m_collider, col));
                    }
                }
                Vector3 input = p.m_moveDir;
                input.y = 0f;
                Vector3 flat = input * speed;
                // the vertical share comes from the view's pitch, scaled by how
                // far the input points along the view.
                Vector3 look = GameCamera.instance != null ? GameCamera.instance.transform.forward : p.GetLookDir();
                Vector3 lookFlat = new Vector3(look.x, 0f, look.z);
                // Pitch steering applies only when both the input and the view have a horizontal
                // part.
                if (input.sqrMagnitude > .01f && lookFlat.sqrMagnitude > .01f) {
                    // `heading` is the cosine between input and view, with negatives clamped so
                    // backing away never climbs. `pitch` is the slope of the view. For example,
                    // looking up 30° gives 0.577, and at speed 6 with full forward input the climb
                    // is about 3.46.
                    float heading = Mathf.Max(0f, Vector3.Dot(input.normalized, lookFlat.normalized));
                    float pitch = Mathf.Clamp(look.y / Mathf.Max(.2f, lookFlat.magnitude), -1.5f, 1.5f);
                    flat.y = pitch * heading * input.magnitude * speed;
                }
                // Crouch replaces any pitch climb with a fixed sink at 70% of flight speed.
                if ((TestSink || (p.TakeInput() && (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch")))))
                    flat.y = -0.7f * speed;
                Vector3 pos = p.transform.position;
                float floor = FlightFloor(pos);
                float floorAt = floor + T("raven.form-floor");
                float ceiling = floor + T("raven.form-height-jumps") * JumpHeight(p);
                // a sink bottoms out at the floor, a climb at the ceiling
                if (pos.y <= floorAt) { flat.y = Mathf.Max(flat.y, Mathf.Min(8f, (floorAt - pos.y) * 4f)); }
                // Above the ceiling it is pulled down at up to 8; below it, a climb slows as it
                // nears the ceiling.
                if (pos.y > ceiling) { flat.y = Mathf.Min(flat.y, Mathf.Max(-8f, (ceiling - pos.y) * 4f)); }
                else if (flat.y > 0f) { flat.y = Mathf.Min(flat.y, (ceiling - pos.y) * 4f); }
                // A dive slows down as it approaches the floor margin.
                if (flat.y < 0f && pos.y > floorAt) { flat.y = Mathf.Max(flat.y, (floorAt - pos.y) * 4f); }
                // the body chases the wanted velocity, so stepping off an
                // edge isn't a dead stop
                vel = Vector3.Lerp(vel, flat, 1f - Mathf.Exp(-8f * Mathf.Max(1e-3f, dt)));
                // The spring lags the wanted velocity, so where the floor rises
                // the flock could still be sinking into it. Never sink while
                // under the floor.
                if (vel.y < 0f) {
                    // Above the floor, the fall is capped so one step cannot pass the floor
                    // margin; at or below it, `vel.y` cannot be negative.
                    vel.y = Mathf.Max(vel.y, Mathf.Min(0f, floorAt - pos.y) / Mathf.Max(dt, 1e-3f));
                }
                p.m_body.useGravity = false;
                p.m_body.linearVelocity = vel;
                // Resets the highest airborne point each step, so a landing counts its fall only
                // from the last flight height.
                p.m_maxAirAltitude = pos.y; // no fall damage for flying
            } catch (Exception e) { Guard.Report("ravens: form flight", e); End(p, "error"); }
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    private static class Exit {
        private static void Prefix() {
            // Ends the flight before the world closes, and clears the cooldown map because its
            // enemy keys belong to that world.
            if (On) { End(Player.m_localPlayer, "exit"); }
            lastPass.Clear();
        }
    }
}
