/*
 * Runs a coroutine self-test of the Retort power on a socketed chest piece. It feeds the power
 * fire from a direct hit, the burning status, the always-burning keystone, a campfire and a direct
 * OnFireTaken call, and for each source prints the change in the BossSigilPowers counters beside
 * the expected value. God mode and repeated health resets keep the player alive through every
 * phase. A second phase fixes the weather to clear noon and pulls the camera back. It then probes
 * and screenshots the burning ground after set delays, after a step, under area and duration
 * modifiers, and at midnight. Each phase's finally block puts back what it changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest {
    // ---- Torment: Socketed Retort, through the socket pipeline the character sheet uses

    private static IEnumerator SgRetort(Player p) {
        var e = SgSocketed(p, "ArmorLeatherChest", "PT_SigilAshenCrown", 'r');
        yield return Wield(p, e, 4.0f);
        yield return W(0.4f);
        Line($"  fire materials: {RetortFx.Materials} (expected a flame material from the game)");
        p.SetGodMode(true);
        try {
            // Retorts only ever accumulates, so each phase stores it first and reports the
            // difference.
            int before = BossSigilPowers.Retorts;
            // The hit comes from in front of the player, travelling back along the negative of the
            // forward vector.
            var hit = new HitData { m_point = p.GetCenterPoint(), m_dir = -Fw(p), m_hitType = HitData.HitType.EnemyHit };
            hit.m_damage.m_fire = 20f;
            p.Damage(hit);
            yield return W(ArenaBumpsMax);
            Line($"  from a fire hit: triggers +{BossSigilPowers.Retorts - before}, dps {F(BossSigilPowers.LastRetortDps)} (expected >= 1, about half of the fire taken)");
            yield return W(1.5f);

            // Burning: every tick refreshes, so the aura stays up while it burns.
            var sem = p.GetSEMan(); before = BossSigilPowers.Retorts;
            // The pattern match skips the extra fire damage when the returned effect is null or
            // not SE_Burning; the tick count can then come out at zero.
            if (sem.AddStatusEffect(SEMan.s_statusEffectBurning, true) is SE_Burning burning)
                burning.AddFireDamage(30f);
            // Five half-second waits cover 2.5 s of ticks, and health is refilled each time so the
            // burn never drains the player.
            for (int i = 0; i < 5; i++) { yield return W(0.5f); p.SetHealth(p.GetMaxHealth()); }
            Line($"  from burning ticks: triggers +{BossSigilPowers.Retorts - before}, aura active {B(BossSigilPowers.RetortActive)} (expected >= 2 - every tick refreshes, True while burning)");
            sem.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
            yield return W(1.5f);

            // Eternal Burning: the keystone keeps the player burning.
            before = BossSigilPowers.Retorts;
            PassiveTree.Gems.GemGrants.RowsAlone = true;
            // The keystone is applied as a single modifier row, and the empty array that follows
            // clears it again.
            Rows(new[] { new Mod(Stat.AlwaysBurning, 1f, false) });
            for (int i = 0; i < 6; i++) { yield return W(0.5f); p.SetHealth(p.GetMaxHealth()); }
            Line($"  from the Eternal Burning keystone: triggers +{BossSigilPowers.Retorts - before} (expected >= 2)");
            Rows(Array.Empty<Mod>());
            // Burning is removed by hand because clearing the row may not end a status that is
            // already running.
            sem.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
            yield return W(1.5f);

            // A campfire under the player: only counts while it burns the player.
            before = BossSigilPowers.Retorts;
            var fireme = ZNetScene.instance.GetPrefab("fire_pit");
            GameObject pit = null;
            // Without the prefab, pit stays null: the phase still waits, the printout flags the
            // missing prefab, and the Destroy call is skipped.
            if (fireme != null) pit = UnityEngine.Object.Instantiate(fireme, p.transform.position, Quaternion.identity);
            for (int i = 0; i < 6; i++) { yield return W(0.5f); p.SetHealth(p.GetMaxHealth()); }
            Line($"  standing in a campfire: triggers +{BossSigilPowers.Retorts - before} (expected >= 1 when the fire burns the player{(fireme == null ? "; ! no fire_pit prefab" : "")})");
            if (pit != null) ZNetScene.instance.Destroy(pit);
            sem.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
            yield return W(1.6f);

            // The self-trigger check: the aura ticks on a boar, and that aura damage cannot set
            // off another trigger.
            var boar = SgBoar(p, 2f, 0f, 10000f);
            var pets = new List<Character> { boar };
            yield return W(0.8f);
            Calm(pets);
            // The trigger is fired before the baseline is read, so it is excluded and only
            // triggers from the next second are counted; aura damage on the boar should add none.
            BossSigilPowers.OnFireTaken(40f);
            before = BossSigilPowers.Retorts;
            var ticks = BossSigilPowers.RetortTicks;
            yield return W(1f);
            Line($"  self-trigger check: aura ticks on the boar +{BossSigilPowers.RetortTicks - ticks}, new triggers {BossSigilPowers.Retorts - before} (expected > 0, 0)");
            Gone(pets);
        } finally {
            p.SetGodMode(false);
            p.SetHealth(p.GetMaxHealth());
        }

        // How the burning ground looks around the player, at noon and at midnight.
        var env = EnvMan.instance;
        // The debug time, weather and flag are saved before the override so the finally block can
        // restore them.
        bool debugTimeOfDay = env != null ? env.m_debugTimeOfDay : false;
        float debugTime = env != null ? env.m_debugTime : 0.5f;
        string debugEnv = env != null ? env.m_debugEnv : "";
        if (env != null) {
            env.m_debugTimeOfDay = true;
            env.m_debugTime = 0.5f;
            env.m_debugEnv = "Clear";
        }
        if (GameCamera.instance != null) GameCamera.instance.m_distance = 9f;
        var fw = Fw(p);
        // Pitches the view down using forward x and z with y of -1; a forward of (0,0,1)
        // normalizes to (0,-0.707,0.707), a 45-degree downward look.
        p.SetLookDir(new Vector3(fw.x, -1f, fw.z).normalized, 0f);
        try {
            yield return W(2f);
            // A baseline frame with no burning ground, for comparison with the later shots.
            yield return Shot("retort-ground-none", 0.01f);
            BossSigilPowers.OnFireTaken(40f);
            yield return W(0.2f);
            Line($"  burning ground at 0.2 s: flames {RetortFx.ProbeFlames(p)}, radius {F(RetortFx.ProbeRadius(p))}, alpha {F(RetortFx.ProbeAlpha(p))} (expected 4, rising)");
            yield return Shot("retort-ground-02", 0.01f);
            yield return W(0.6f);
            Line($"  burning ground at 0.8 s: radius {F(RetortFx.ProbeRadius(p))}, alpha {F(RetortFx.ProbeAlpha(p))} (expected 4, about 1 then fading)");
            yield return Shot("retort-ground-08", 0.01f);

            BossSigilPowers.OnFireTaken(40f);
            var at = p.transform.position;
            // Teleports the player 3 m forward, and the probe shortly after checks that the ground
            // centre moved with them.
            p.transform.position = at + Fw(p) * 3f;
            yield return W(0.15f);
            var away = RetortFx.ProbeCentre(p) - p.transform.position;
            Line($"  after a 3 m step: ground centre {F(away.magnitude)} m from the player (expected about 0.06 - it follows)");
            yield return Shot("retort-ground-moved", 0.01f);
            yield return W(1.6f);

            // 0.5 means 50% increased, applied only to auras, so the 4 m radius should become 4 ×
            // 1.5 = 6 m.
            var area = new Mod(Stat.AreaPct, 0.5f, false);
            area.Overs = new[] { Subject.Aura };
            Rows(new[] { area });
            yield return W(ArenaBumpsMax);
            BossSigilPowers.OnFireTaken(40f);
            yield return W(ArenaBumpsMax);
            Line($"  with 50% increased aura area: radius {F(RetortFx.ProbeRadius(p))} (expected 6)");
            yield return Shot("retort-ground-area", 0.01f);
            // Three seconds lets the aura expire, after which the probes report a radius of -1 and
            // zero flames.
            yield return W(3f);
            Line($"  after the aura ends: ground radius {F(RetortFx.ProbeRadius(p))}, flames {RetortFx.ProbeFlames(p)} (expected -1, 0 - gone)");

            var duration = new Mod(Stat.EffectDurationPct, 5f, false);
            duration.Overs = new[] { Subject.Aura };
            // This row replaces the area row, so the disc returns to 4 m, while the longer
            // duration keeps it up past the 1.15 s diagnosis and the screenshots.
            Rows(new[] { duration });
            yield return W(ArenaBumpsMax);
            p.SetLookDir(new Vector3(fw.x, -1f, fw.z).normalized, 0f);
            BossSigilPowers.OnFireTaken(40f);
            yield return W(0.15f);
            Line($"  disc after 0.15 s: {RetortFx.Diagnose(p)}");
            yield return W(1f);
            Line($"  disc after 1.15 s: {RetortFx.Diagnose(p)} (expected edge 34 copies at 4 m (40 at 6 m) x ~16 particles, inside 2 x ~10, sparks 6 x a few; shader supported)");
            yield return Shot("retort-ground-day", 0.01f);

            // 0.5 was noon, so 0 gives the midnight frame under the same clear weather.
            if (env != null) env.m_debugTime = 0f;
            BossSigilPowers.OnFireTaken(40f);
            yield return W(1f);
            yield return Shot("retort-ground-night", 0.01f);
        } finally {
            if (env != null) {
                env.m_debugTimeOfDay = debugTimeOfDay;
                env.m_debugTime = debugTime;
                env.m_debugEnv = debugEnv;
            }
            if (GameCamera.instance != null) GameCamera.instance.m_distance = 4f;
            // Clears the last modifier row so the duration bonus does not outlast the test.
            Rows(Array.Empty<Mod>());
        }
    }
}
