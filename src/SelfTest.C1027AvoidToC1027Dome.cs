/*
 * Runs three in-game checks as coroutines that pause by yielding SelfTest.W waits and report each
 * verdict through C1027 as a pass flag with a message. Each check follows the same order: Clear
 * the player, call Rows with no arguments, wait, spawn a greydwarf or a dome, Calm the spawned
 * greydwarves, run its checks, and undo everything in a finally block. The hit checks switch the
 * player's dodge flag through the assignable c1027Dodge accessor and put its saved value back
 * afterwards. They turn evasion on by passing Rows a flat EvasionRatingPct mod of 1e6, then call
 * Rows again with no arguments to drop it. Outcomes are read from the IncomingHit, Evasion and
 * Combat counters, from C1027Carried and from the player's status effects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// A loaded blight hit from a greydwarf: dodged or evaded, it carries nothing, does not stagger and deals no
    /// damage; landed, it carries wet and blight bleeding and deals damage.
    /// </summary>
    private static IEnumerator C1027Avoid(Player p)
    {
        // Rows is called with no mods so no earlier build changes the outcome, and god mode is
        // turned off so the player's health can drop and the damage checks mean something.
        SelfTest.Clear(p);
        SelfTest.Rows();
        p.SetGodMode(false);
        p.SetHealth(p.GetMaxHealth());
        yield return SelfTest.W(0.2f);
        Vector3 at = p.transform.forward;
        // The greydwarf stands 3 m in front of the player and faces back toward them.
        Character gw = SelfTest.RcSpawn("Greydwarf", p.transform.position + at * 3f, -at);
        if (gw == null)
        {
            SelfTest.C1027(false, "no greydwarf");
            // God mode is restored here by hand because the finally block that normally restores
            // it only covers the else branch.
            p.SetGodMode(true);
        }
        else
        {
            SelfTest.Calm(new List<Character> { gw });
            gw.SetMaxHealth(3000f);
            gw.SetHealth(3000f);
            try
            {
                // C1027Clean runs after this wait, so anything that reached the player while the
                // greydwarf settled is cleared before the first hit.
                yield return SelfTest.W(ArenaBumpsMax);
                SelfTest.C1027Clean(p);
                yield return SelfTest.W(0.2f);

                // Dodged: the loaded hit carries nothing and deals no damage.
                gw.m_nview.GetZDO().Set(BlightMist.MobKey, true);
                // The health snapshot is compared with a 0.01 tolerance, so only a real loss of
                // health fails the no-damage check.
                float before = p.GetHealth();
                int dodgedBefore = IncomingHit.Dodged;
                // The saved dodge flag is restored in the finally block even if Damage throws, so
                // later hits are not dodged by mistake.
                bool dodge = SelfTest.c1027Dodge(p);
                SelfTest.c1027Dodge(p) = true;
                try { p.Damage(SelfTest.C1027Loaded(gw, p)); }
                finally { SelfTest.c1027Dodge(p) = dodge; }
                yield return SelfTest.W(0.4f);
                string carriedDodged = SelfTest.C1027Carried(p);
                // To pass, the Dodged counter must have grown, the carried text must be empty,
                // stagger must be zero and health must not fall below the snapshot.
                SelfTest.C1027(IncomingHit.Dodged > dodgedBefore && carriedDodged == "" && p.GetStaggerPercentage() == 0f && p.GetHealth() >= before - 0.01f,
                    $"dodged loaded hit (blight, fire, poison, wet, stagger, push): gate {IncomingHit.Dodged - dodgedBefore}, carried '{carriedDodged}', stagger {p.GetStaggerPercentage():0.##}, HP {before:0.#}->{p.GetHealth():0.#}");

                // Evasion rating maxed: an evaded loaded hit carries nothing either.
                SelfTest.Rows(new Mod(Stat.EvasionRatingPct, 1e6f, false) { Form = Form.Flat });
                yield return SelfTest.W(0.4f);
                bool evaded = false;
                // Hits are retried because the shown code does not rely on any single hit being
                // evaded. The loop stops at the first evasion or after 30 tries.
                for (int attempt = 0; attempt < 30 && !evaded; attempt++)
                {
                    // Each try starts clean, with full stamina and health, so an earlier hit that
                    // landed cannot affect the next one.
                    SelfTest.C1027Clean(p);
                    p.AddStamina(999f);
                    p.SetHealth(p.GetMaxHealth());
                    yield return SelfTest.W(0.05f);
                    before = p.GetHealth();
                    int evadedBefore = IncomingHit.Evaded;
                    p.Damage(SelfTest.C1027Loaded(gw, p));
                    yield return SelfTest.W(ArenaBumpsMax);

                    // A change in the Evaded counter marks this hit as evaded, and only that hit
                    // is checked. A hit that lands just moves the loop to its next try.
                    if (IncomingHit.Evaded != evadedBefore)
                    {
                        evaded = true;
                        string carried = SelfTest.C1027Carried(p);
                        SelfTest.C1027(carried == "" && p.GetStaggerPercentage() == 0f && p.GetHealth() >= before - 0.01f,
                            $"evaded loaded hit: carried '{carried}', stagger {p.GetStaggerPercentage():0.##}, HP {before:0.#}->{p.GetHealth():0.#}");
                        break;
                    }

                    // After every sixth try (attempts 5, 11, 17, 23, 29) the loop waits the
                    // evasion.decay-reset tunable plus 0.2 s before going on.
                    if (attempt % 6 == 5) { yield return SelfTest.W(Tunables.Of("evasion.decay-reset") + 0.2f); }
                }
                if (!evaded) { SelfTest.C1027(false, "no hit was evaded in 30 tries"); }
                // The evasion mod is dropped and health refilled so the next hit can land and its
                // health loss can be measured from full.
                SelfTest.Rows();
                SelfTest.C1027Clean(p);
                p.SetHealth(p.GetMaxHealth());
                yield return SelfTest.W(0.4f);

                // Landed: the hit carries wet and blight bleeding and deals damage.
                before = p.GetHealth();
                p.Damage(SelfTest.C1027Loaded(gw, p));
                yield return SelfTest.W(0.4f);
                string carriedLanded = SelfTest.C1027Carried(p);
                // Contains is used, so the carried text may list other effects as long as it
                // includes both wet and bleeding.
                SelfTest.C1027(carriedLanded.Contains("wet") && carriedLanded.Contains("bleeding") && p.GetHealth() < before,
                    $"landed loaded hit: carried '{carriedLanded}', stagger {p.GetStaggerPercentage():0.##}, HP {before:0.#}->{p.GetHealth():0.#} " +
                    "(expected wet, blight bleeding, damage)");
            }
            finally
            {
                // The finally block also runs when the coroutine stops early, so the greydwarf is
                // removed and the player gets god mode and full health back.
                SelfTest.C1027Clean(p);
                if (gw != null) { ZNetScene.instance.Destroy(gw.gameObject); }
                SelfTest.Rows();
                p.SetGodMode(true);
                p.SetHealth(p.GetMaxHealth());
            }
        }
    }

    /// <summary>
    /// A landed blight hit on the player opens a bleeding wound with its status; a dodged or evaded one does not,
    /// and neither does a ram push from a blight creature.
    /// </summary>
    private static IEnumerator C1027Bleed(Player p)
    {
        SelfTest.Clear(p);
        SelfTest.Rows();
        yield return SelfTest.W(0.2f);
        Vector3 at = p.transform.forward;
        Character gw = SelfTest.RcSpawn("Greydwarf", p.transform.position + at * 3f, -at);
        if (gw == null)
        {
            SelfTest.C1027(false, "no greydwarf");
        }
        else
        {
            SelfTest.Calm(new List<Character> { gw });
            // This check does not turn god mode off, unlike the one above.
            gw.SetMaxHealth(100000f);
            gw.SetHealth(100000f);
            // The blight flag is written to the greydwarf's ZDO, and the check two steps down
            // confirms that BlightMist.IsBlighted reads it back.
            gw.m_nview.GetZDO().Set(BlightMist.MobKey, true);
            // This hash is the key used to look up the Bleeding status effect in the player's
            // SEMan.
            int key = "PassiveTree_Bleeding".GetStableHashCode();
            try
            {
                yield return SelfTest.W(ArenaBumpsMax);
                SelfTest.C1027(BlightMist.IsBlighted(gw), "the attacker is a blight creature");
                SelfTest.C1027BleedReset(p);
                yield return SelfTest.W(0.2f);

                // A dodged blight hit opens no wound, even with a build spike sized to the player's health.
                bool dodge = SelfTest.c1027Dodge(p);
                SelfTest.c1027Dodge(p) = true;
                try
                {
                    // The extra build equals the player's max health times the
                    // monolith-boss.spike-bleed tunable. It is reset to zero in the finally block
                    // so it cannot carry over to later hits.
                    BlightBlood.Extra = p.GetMaxHealth() * Tunables.Of("monolith-boss.spike-bleed");
                    p.Damage(SelfTest.C1027BlightHit(gw, p));
                }
                finally
                {
                    SelfTest.c1027Dodge(p) = dodge;
                    BlightBlood.Extra = 0f;
                }
                yield return SelfTest.W(ArenaBumpsMax);
                // The wait of ArenaBumpsMax gives a wound time to appear before the player is
                // checked for bleeding.
                SelfTest.C1027(!Combat.Bleeding(p), $"dodged blight hit (+ spike build): no wound (bleeding {Combat.Bleeding(p)})");
                SelfTest.Rows(new Mod(Stat.EvasionRatingPct, 1e6f, false) { Form = Form.Flat });
                yield return SelfTest.W(0.4f);

                // Repeated hits with evasion maxed: an evaded one opens no wound, a landed one always does.
                int evaded = 0;
                int landed = 0;
                bool cleanWhenEvaded = true;
                bool oneWoundPerPh = true;
                // The loop runs until it has seen at least one evaded and one landed hit, or until
                // 40 tries.
                for (int attempt = 0; attempt < 40 && (evaded == 0 || landed == 0); attempt++)
                {
                    SelfTest.C1027BleedReset(p);
                    p.AddStamina(999f);
                    yield return SelfTest.W(0.05f);
                    // Evasion is judged by Evasion.Total growing across the Damage call itself,
                    // read before any wait.
                    int evadedBefore = Evasion.Total;
                    p.Damage(SelfTest.C1027BlightHit(gw, p));
                    bool wasEvaded = Evasion.Total > evadedBefore;
                    yield return SelfTest.W(0.05f);
                    // A single evaded hit that leaves the player bleeding clears cleanWhenEvaded.
                    // A single landed hit that leaves no wound clears oneWoundPerPh.
                    if (wasEvaded) { evaded++; if (Combat.Bleeding(p)) { cleanWhenEvaded = false; } }
                    else { landed++; if (!Combat.Bleeding(p)) { oneWoundPerPh = false; } }
                    // Every sixth try waits the evasion.decay-reset tunable plus 0.2 s, the same
                    // pacing as the evasion loop in C1027Avoid.
                    if (attempt % 6 == 5) { yield return SelfTest.W(Tunables.Of("evasion.decay-reset") + 0.2f); }
                }
                SelfTest.C1027(evaded > 0 && cleanWhenEvaded, $"evaded blight hits open no wound: {evaded} evaded, clean {cleanWhenEvaded}");
                SelfTest.C1027(landed > 0 && oneWoundPerPh, $"landed blight hits open a wound: {landed} landed, all wounded {oneWoundPerPh}");
                SelfTest.Rows();
                SelfTest.C1027BleedReset(p);
                yield return SelfTest.W(0.4f);

                // A single landed hit opens a wound and shows the Bleeding status.
                p.Damage(SelfTest.C1027BlightHit(gw, p));
                // This wait is longer than the others so the status effect has time to be added
                // before it is read.
                yield return SelfTest.W(0.6f);
                bool carried = Combat.Bleeding(p);
                StatusEffect se = p.GetSEMan().GetStatusEffect(key);
                SelfTest.C1027(carried,
                    $"landed hit without evasion opens a wound: {carried}, damage to come {Combat.BleedLeft(p):0.#}");
                // The status passes only if it exists, has a positive ttl and shows non-empty icon
                // text.
                SelfTest.C1027(se != null && se.m_ttl > 0f && !string.IsNullOrEmpty(se.GetIconText()),
                    $"Bleeding status on the player: {(se != null ? $"{se.m_name}, ttl {se.m_ttl:0.#} s, icon text '{se.GetIconText()}'" : AgNone)}");
                // Resetting the wound is expected to take the status away with it, which the check
                // after the wait confirms.
                SelfTest.C1027BleedReset(p);
                yield return SelfTest.W(0.5f);
                SelfTest.C1027(p.GetSEMan().GetStatusEffect(key) == null, "the status goes away with the wound");

                // A ram push from a blight creature opens no wound.
                SelfTest.C1027BleedReset(p);
                yield return SelfTest.W(0.2f);
                // The ram hit's size is five times the player's max health, yet the check still
                // expects no wound.
                ShieldOps.TestRamHit(p, gw, p.GetMaxHealth() * 5f);
                yield return SelfTest.W(0.4f);
                SelfTest.C1027(!Combat.Bleeding(p), $"t1908 ram push from a blight creature: no wound (bleeding {Combat.Bleeding(p)})");

                // The build from landed damage: a fully held block builds nothing, half landed builds 119.5.
                SelfTest.C1027(Mathf.Approximately(BlightBlood.BuildOf(300f, 0f, 0f, 0.33f, 0f), 0f) &&
                               Mathf.Approximately(BlightBlood.BuildOf(300f, 150f, 20f, 0.33f, 100f), 119.5f),
                    $"t1905 build from landed damage: held block {BlightBlood.BuildOf(300f, 0f, 0f, 0.33f, 0f):0.#}, half landed {BlightBlood.BuildOf(300f, 150f, 20f, 0.33f, 100f):0.#}");
            }
            finally
            {
                // Wound cleanup, removal of the greydwarf and the Rows reset run even if a check
                // throws or the coroutine is stopped.
                SelfTest.C1027BleedReset(p);
                if (gw != null) { ZNetScene.instance.Destroy(gw.gameObject); }
                SelfTest.Rows();
            }
        }
    }

    /// <summary>
    /// The shield dome: a wood arrow shot from inside the dome hits its shell; a greydwarf pressed to the rim just
    /// inside the shell is reached, one just outside the dome is shielded; an arrow flying in from outside hits the shell.
    /// </summary>
    private static IEnumerator C1027Dome(Player p)
    {
        SelfTest.Clear(p);
        SelfTest.Rows();
        yield return SelfTest.W(0.2f);
        Vector3 at = p.transform.forward;
        // The dome's center is 30 m ahead of the player, and RunicDome.SpawnAt is given a radius
        // of 18 m.
        Vector3 center = p.transform.position + at * 30f;

        string reason;
        GameObject dome = RunicDome.SpawnAt(center, 18f, out reason, false);
        if (dome == null)
        {
            SelfTest.C1027(false, $"dome not spawned: {reason}");
        }
        else
        {
            Character shooter = SelfTest.RcSpawn("Greydwarf", center, at);
            // The null-conditional chain leaves the arrow projectile null if any link is missing.
            // The fire pair of shooter and projectile then goes into the shot every Hits call takes.
            ItemDrop.ItemData wood = ObjectDB.instance.GetItemPrefab("ArrowWood")?.GetComponent<ItemDrop>()?.m_itemData;
            (Character, GameObject) fire = (shooter, wood != null ? wood.m_shared?.m_attack?.m_attackProjectile : null);
            try
            {
                yield return SelfTest.W(0.5f);

                DomeExit.Wall wall = dome.GetComponent<DomeExit.Wall>();
                Collider shell = dome.GetComponent<Collider>();
                // If any part of the setup is missing, the check fails once with a message showing
                // which parts were found.
                if (wall == null || shell == null || fire.Item1 == null || fire.Item2 == null)
                {
                    SelfTest.C1027(false, $"setup: wall {wall != null}, shell {shell != null}, shooter {fire.Item1 != null}, arrow {fire.Item2 != null}");
                }
                else
                {
                    SelfTest.Calm(new List<Character> { fire.Item1 });
                    Vector3 c = wall.Center;
                    // The aim direction is the player's forward vector with its height removed and
                    // rescaled to length 1, so every offset below stays level.
                    Vector3 he = at; he.y = 0f; he.Normalize();
                    ShotPass shot = new ShotPass { shooter = fire.Item1, shotPrefab = fire.Item2 };
                    DomeScope wallShell = new DomeScope { shell = shell };

                    // Where a chest-height ray outward from 16 m meets the shell, if it does.
                    bool towardShell = Physics.Raycast(c + he * 16f + Vector3.up * 1.4f, he, out RaycastHit probe, 2.5f, -1, QueryTriggerInteraction.Ignore)
                                       && probe.collider == shell;
                    // This line only prints where the probe met the shell, or "-" if it missed,
                    // and passes or fails nothing.
                    SelfTest.Line($"  info: chest-height ray from {16:0} m outward meets the shell at {(towardShell ? (probe.point - c).magnitude.ToString("0.##") + " m" : "-")} (ground radius {18f:0} m)");

                    // Shot A: from inside the dome, an arrow aimed at the shell hits it.
                    float reach = Mathf.Max(1.1f, 2.88f);
                    // This treats the shell as a sphere of radius 18 around c. For example,
                    // sqrt(324 − 4.28²) = sqrt(305.68) ≈ 17.48 m, which is where that sphere
                    // reaches the height of 4.28 m.
                    float depth = Mathf.Sqrt(18f * 18f - (1.4f + reach) * (1.4f + reach));
                    // The point where the probe hit the shell is used as the aim when there is
                    // one. Otherwise the computed point at chest height is used.
                    Vector3 aimA = towardShell ? probe.point : c + he * depth + Vector3.up * 1.4f;
                    Vector3 fromInside = c + he * 15.5f;
                    // The result of Hits is read as whether the arrow hit the shell. The shot
                    // starts at 15.5 m out, inside the 18 m radius.
                    bool hitInside = SelfTest.Hits(fromInside, aimA, he, ref shot, ref wallShell);
                    SelfTest.C1027(hitInside, $"chest-height shot from inside at {(aimA - c).magnitude:0.##} m, nothing behind the shell: blocked (hit shell {hitInside})");

                    // A greydwarf pressed to the rim is reached; moved just outside the dome, it is shielded.
                    Character rim = SelfTest.RcSpawn("Greydwarf", c + he * 17.75f, -he);
                    if (rim != null)
                    {
                        SelfTest.Calm(new List<Character> { rim });
                        yield return SelfTest.W(0.4f);
                        // It is put back at 17.75 m after the calming wait, so the shot meets it
                        // exactly where the check expects.
                        SelfTest.RcPut(rim, c + he * 17.75f);
                        yield return SelfTest.W(0.1f);
                        bool coneHit = SelfTest.Hits(fromInside, aimA, he, ref shot, ref wallShell);
                        SelfTest.C1027(!coneHit, $"enemy pressed to the rim right behind the shell: the arrow passes to it (hit shell {coneHit})");
                        // Moving it to 18.6 m puts it beyond the 18 m radius. The same shot is
                        // then expected to hit the shell.
                        SelfTest.RcPut(rim, c + he * 18.6f);
                        yield return SelfTest.W(0.1f);
                        bool outsideShieldHit = SelfTest.Hits(fromInside, aimA, he, ref shot, ref wallShell);
                        SelfTest.C1027(outsideShieldHit, $"enemy just outside the dome behind the shell: blocked (hit shell {outsideShieldHit})");
                        // The rim greydwarf is removed here, since the finally block below only
                        // removes the shooter and the dome.
                        ZNetScene.instance.Destroy(rim.gameObject);
                    }
                    else
                    {
                        SelfTest.C1027(false, "rim enemy not spawned");
                    }

                    // Shot B: from outside the dome, an arrow flying in hits the shell.
                    bool hitOutside = SelfTest.Hits(c + he * ArenaRadius, c + he * 17.9f + Vector3.up * 0.8f, -he, ref shot, ref wallShell);
                    SelfTest.C1027(hitOutside, $"shooter outside, arrow flying in: it hits the shell (hit shell {hitOutside})");
                }
            }
            finally
            {
                // Both the shooter and the dome are removed even when setup fails or a check
                // throws.
                if (shooter != null) { ZNetScene.instance.Destroy(shooter.gameObject); }
                RunicDome.Remove(dome);
            }
        }
    }
}
