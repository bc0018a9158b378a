/*
 * Runs one coroutine step that puts the player in a test arena and checks nine melee techniques
 * one after another. The player gets extra stamina and eitr, god mode and a pinned skill roll.
 * Each technique follows the same pattern: TestKit loads it alone, the code confirms which weapon
 * attack it has taken over, dummies are placed along a cleared facing, and an attack is started.
 * The technique's static counters are then polled frame by frame and compared with snapshots taken
 * just before the attack. Heal closes each section, and the finally block restores the controller,
 * dev affixes, skill roll and gem board.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using PassiveTree.Gems;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Must be driven as a Unity coroutine, because it yields waits and arena moves between
        /// checks. acBad is zeroed at the start and printed in the final line as the failure count,
        /// so a nonzero value there means at least one check failed.
        /// </summary>
        private static IEnumerator MeleeA1121Step(Player p)
        {
            // Paired with ErrStop in the last line, whose result is printed after the failure
            // count.
            ErrStart();
            acBad = 0;
            Clear(p);
            // The extra 500 stamina and 200 eitr keep repeated attacks from stalling on resources.
            // The step ends with a call to Rows() with no mods.
            Rows(new Mod(Stat.MaxStaminaFlat, 500f), new Mod(Stat.MaxEitrFlat, 200f));
            p.SetGodMode(true);
            // This first move takes no facing. Every later section calls ToArena again with the
            // chosen facing, so each technique starts from the same spot.
            yield return ToArena(p);
            // Paired with UnpinSkillRoll in the finally block, so the pin is lifted even when a
            // check throws.
            PinSkillRoll();
            // The raw gem board is saved here and written back in the finally block. If it was
            // null, a fresh board is used instead.
            var before = GemPlayer.Raw;
            var foes = new List<Character>();
            var anchor = p.transform.position;

            // In a C# iterator the finally runs on normal completion, on an exception, or when the
            // iterator is disposed while suspended at a yield. Every restore that must always
            // happen therefore sits there.
            try
            {
                var facing = aim(p);
                // Sweeps a full circle in 16 steps of 22.5° from the current aim; for example, i =
                // 4 turns the aim 90° about the vertical. It takes the first direction where rays
                // at heights ArenaFlat and ArenaBumpsMax hit no solid within 14 m. If no direction
                // is clear, facing keeps the starting aim.
                for (int i = 0; i < 16; i++)
                {
                    var d = Quaternion.AngleAxis(22.5f * i, Vector3.up) * aim(p);
                    if (Physics.Raycast(p.transform.position + Vector3.up * ArenaFlat, d, 14f, RecallThrow.Solids)) continue;
                    if (Physics.Raycast(p.transform.position + Vector3.up * ArenaBumpsMax, d, 14f, RecallThrow.Solids)) continue;
                    facing = d;
                    break;
                }
                // All dummies below are placed relative to this facing, so the whole step depends
                // on this line of sight.
                face(p, facing);
                var pc = p.GetComponent<PlayerController>();
                // Disabling the controller keeps live input from moving or turning the player
                // during the scripted attacks. The finally block re-enables it.
                if (pc != null) pc.enabled = false;

                // === the catalogue =====================================================
                Ac(new[] { "tech-crossing-cuts", "tech-flurry-of-steel", "tech-steel-splinters",
                           "tech-fan-of-knives", "tech-blade-dash", "tech-viper-fang", "tech-cleave",
                           "tech-haul", "tech-rage-whirl" }.All(id =>
                        GemCatalog.Find(id)?.Role == Role.Technique && !GemCatalog.Find(id).Rankless
                        && GemCatalog.Find(id).Own.Length > 0 && GemCatalog.Find(id).Chips.Length > 0),
                    "nine melee-A techniques in the catalogue, each with levels, chips and its own affixes");
                // blow is dereferenced without a null check, so a missing catalogue entry throws
                // here and control goes straight to the finally block. The catalogue check above
                // uses ?. on its first Find and short-circuits instead.
                var blow = GemCatalog.Find("tech-dominating-blow");
                Ac(blow.Replaces == Slot.None && !GemGrants.Clash(blow, GemCatalog.Find("tech-cleave"))
                   && !GemGrants.Clash(blow, GemCatalog.Find("tech-cyclone")) && !SkillButtons.Bindable(blow),
                    $"Dominating Blow takes no button: {blow.Replaces}, no clash with Cleave or Cyclone, no skill button takes it");
                // Covers three pairings: Crossing Cuts against the other sword alternative,
                // against the sword's attack, and against the knife's alternative. None of them
                // may clash.
                Ac(!GemGrants.Clash(GemCatalog.Find("tech-crossing-cuts"), GemCatalog.Find("tech-steel-splinters"))
                   && !GemGrants.Clash(GemCatalog.Find("tech-crossing-cuts"), GemCatalog.Find("tech-flurry-of-steel"))
                   && !GemGrants.Clash(GemCatalog.Find("tech-crossing-cuts"), GemCatalog.Find("tech-blade-dash")),
                    "active skills never clash (the skill buttons, owner 09.12.2026): two sword alternative attacks, an attack and an alternative attack, a sword's and a knife's");
                // The four weapons are created once and reused in every section; Wield only
                // switches which one is in hand.
                var sword = Give(p, "SwordIron");
                var knife = Give(p, "KnifeCopper");
                var axe = Give(p, "AxeIron");
                var battleaxe = Give(p, "Battleaxe");
                yield return Wield(p, sword, 4f);

                // === Crossing Cuts: the sword's alternative attack =====================
                yield return TestKit(new[] { "tech-crossing-cuts" });
                // AltAttacks.MadeBy returning null is taken to mean that slot still holds the
                // weapon's own attack. Only the slot the technique replaced should report a maker.
                Ac(CrossingCuts.Is(sword.m_shared.m_secondaryAttack) && AltAttacks.MadeBy(sword.m_shared.m_attack) == null
                   && AltAttacks.MadeBy(knife.m_shared.m_secondaryAttack) == null
                   && AltAttacks.MadeBy(axe.m_shared.m_secondaryAttack) == null,
                    "Crossing Cuts is the sword's alternative attack (" + AltAttacks.MadeBy(sword.m_shared.m_secondaryAttack)?.Id
                    + "), the sword's attack and the knife's and axe's alternatives are their own");
                // Requires a damage multiplier of 0.7 within ±0.01 and a cone no narrower than
                // CrossingCuts.Angle minus a 1° tolerance.
                Ac(Mathf.Abs(sword.m_shared.m_secondaryAttack.m_damageMultiplier - 0.7f) < 0.01f
                   && sword.m_shared.m_secondaryAttack.m_attackAngle >= CrossingCuts.Angle - 1f,
                    string.Format("its share of the weapon's damage {0:0.##}, cone {1}°",
                        sword.m_shared.m_secondaryAttack.m_damageMultiplier, sword.m_shared.m_secondaryAttack.m_attackAngle));
                yield return ToArena(p, facing);
                // The dummies stand 2.3 m and 2.8 m ahead, 0.6 m to one side and 0.7 m to the
                // other. This spacing lets both cuts reach both of them.
                var ca = bag(p, facing, 2.3f, -0.6f);
                var cb = bag(p, facing, 2.8f, 0.7f);
                yield return W(0.5f);
                // Health is read only after the half-second wait, so the damage measured below
                // comes from the attack alone.
                var hpA = ca.GetHealth(); var hpB = cb.GetHealth();
                // These counters are running totals, so each check uses the difference from these
                // snapshots rather than the raw values.
                var cuts0 = CrossingCuts.Cuts; var both0 = CrossingCuts.Doubles;
                var arcs0 = SkillArcFx.Shown[0];
                // The true flag is used for every alternative attack in this step and false for
                // the primary ones.
                p.StartAttack(null, true);
                var t0 = Time.time; bool snapped = false;
                // Waits at most 2.5 s. As soon as the second cut is counted, it yields one more
                // frame so the cut is on screen, then takes the snapshot and leaves the loop.
                while (Time.time - t0 < 2.5f)
                {
                    if (!snapped && CrossingCuts.Cuts - cuts0 >= 2)
                    {
                        snapped = true;
                        yield return null;
                        Snap("skill-crossing-cuts"); break;
                    }
                    yield return null;
                }
                yield return Settle(p);
                // Passes only with exactly two cuts, at least one dummy caught by both, damage on
                // each dummy and at least two arcs drawn. A third cut fails the check.
                Ac(CrossingCuts.Cuts - cuts0 == 2 && CrossingCuts.Doubles - both0 >= 1
                   && ca.GetHealth() < hpA && cb.GetHealth() < hpB && SkillArcFx.Shown[0] - arcs0 >= 2,
                    $"two cuts ({CrossingCuts.Cuts - cuts0}), {CrossingCuts.Doubles - both0} enemies caught in both, "
                    + $"damage {hpA - ca.GetHealth():0} / {hpB - cb.GetHealth():0}, arcs drawn {SkillArcFx.Shown[0] - arcs0}");
                // its affixes reach the mode: ailment build-up only on the cut, not on the plain sword
                var inCuts = HitContext.Of(WeaponAffixes.For(sword), HitSource.Attack, true, false, false, HitTag.Area);
                // Adding Bleeding as a subject lets bleed-conditioned modifiers count. The
                // area-tagged context must then show more than 0.25 build-up, while the plain
                // sword context must stay within 0.001 of zero.
                inCuts.Add(Subject.Bleeding);
                var inSword = HitContext.Of(WeaponAffixes.For(sword), HitSource.Attack, false);
                inSword.Add(Subject.Bleeding);
                Ac(Board().Get(Stat.AilmentBuildPct, inCuts) > 0.25f
                   && Mathf.Abs(Board().Get(Stat.AilmentBuildPct, inSword)) < 0.001f,
                    string.Format("its own affix - bleed build-up - reaches the cuts ({0:0.##}) and not the sword's plain attack ({1:0.##})",
                        Board().Get(Stat.AilmentBuildPct, inCuts), Board().Get(Stat.AilmentBuildPct, inSword)));
                Heal(p);

                // === Flurry of Steel: the sword's attack ===============================
                yield return TestKit(new[] { "tech-flurry-of-steel" });
                Ac(FlurryOfSteel.Is(sword.m_shared.m_attack) && AltAttacks.MadeBy(sword.m_shared.m_secondaryAttack) == null
                   && AltAttacks.MadeBy(axe.m_shared.m_attack) == null,
                    "Flurry of Steel is the sword's attack (" + AltAttacks.MadeBy(sword.m_shared.m_attack)?.Id
                    + "), its alternative and the axe's attack are their own");
                yield return ToArena(p, facing);
                var fa = bag(p, facing, 2f, 0f);
                yield return W(0.5f);
                var fhp = fa.GetHealth();
                var slash0 = FlurryOfSteel.Slashes; var rel0 = FlurryOfSteel.Releases;
                p.AddStamina(1000f);       // the hold needs the weapon's release stamina
                // With the controller disabled, TestHold stands in for holding the button. It is
                // cleared below to trigger the release, and again in the finally block in case an
                // exception leaves it set.
                FlurryOfSteel.TestHold = true;
                p.StartAttack(null, false);
                // peakPace keeps the highest animator speed seen while attacking. It must exceed
                // 1.3, so the clip has to speed up as stages build.
                var peakPace = 0f;
                t0 = Time.time; var cuedLet = false;
                while (Time.time - t0 < 2.6f)
                {
                    if (p.InAttack()) peakPace = Mathf.Max(peakPace, p.m_animator.speed);
                    // The snapshot is taken once at three stages, but there is no break, so the
                    // hold always lasts the full 2.6 s window.
                    if (!cuedLet && FlurryOfSteel.Stages >= 3)
                    {
                        cuedLet = true;
                        Snap("skill-flurry-of-steel");
                    }
                    yield return null;
                }

                // Stages are captured before TestHold is cleared, so the release can be compared
                // against exactly what was held.
                var heldStages = FlurryOfSteel.Stages;
                // glints may be null; it is only printed and never checked.
                var glints = p.GetComponent<FlurryOfSteel.Glints>();
                Ac(FlurryOfSteel.Slashes - slash0 >= 3 && heldStages >= 3 && peakPace > 1.3f && fa.GetHealth() < fhp,
                    $"held: {FlurryOfSteel.Slashes - slash0} slashes, {heldStages} stages, clip pace up to {peakPace:0.##}, "
                    + $"damage {fhp - fa.GetHealth():0}; glints {glints?.Shown}");
                FlurryOfSteel.TestHold = false;
                // Watches for up to 2 s after letting go and grabs a shot at the first release. It
                // does not stop early, so a second release would still be counted.
                t0 = Time.time; bool released = false;
                while (Time.time - t0 < 2f)
                {
                    if (!released && FlurryOfSteel.Releases > rel0) { released = true; yield return Shot("skill-flurry-release", 0.1f); }
                    yield return null;
                }
                yield return Settle(p);

                // Requires exactly one release that carried every held stage, and Stages back at
                // zero afterwards.
                Ac(FlurryOfSteel.Releases - rel0 == 1 && FlurryOfSteel.LastReleaseStages == heldStages
                   && FlurryOfSteel.Stages == 0,
                    $"let go: one release with {FlurryOfSteel.LastReleaseStages} stages (held {heldStages}), stages spent");
                Heal(p);

                // === Steel Splinters: the one-hand sword's alternative attack ==========
                yield return TestKit(new[] { "tech-steel-splinters" });
                // Checks by reference identity against the provider instance, not by id, plus a
                // projectile attack type on the replaced slot.
                Ac(ReferenceEquals(AltAttacks.MadeBy(sword.m_shared.m_secondaryAttack), SkillVolleys.SplintersProvider)
                   && sword.m_shared.m_secondaryAttack.m_attackType == Attack.AttackType.Projectile
                   && AltAttacks.MadeBy(knife.m_shared.m_secondaryAttack) == null,
                    "Steel Splinters is the one-handed sword's alternative attack - a projectile attack; the knife's is its own");
                yield return ToArena(p, facing);
                // A single dummy 6 m straight ahead, far enough that only projectiles can reach
                // it.
                var sa = bag(p, facing, 6f, 0f);
                yield return W(0.5f);
                var shp = sa.GetHealth();
                // Both counters are snapshotted so this volley's fan count and any extra stamina
                // can be isolated.
                var fan0 = SkillVolleys.Fanned; var stam0 = ProjectileMods.ExtraStaminaPaid;
                p.StartAttack(null, true);
                t0 = Time.time; snapped = false;
                while (Time.time - t0 < 1.5f)
                {
                    // The snapshot waits for three splinters plus 0.05 s. The loop still runs the
                    // full 1.5 s, so late splinters are counted too.
                    if (!snapped && SkillVolleys.Fanned - fan0 >= 3)
                    {
                        snapped = true;
                        yield return W(0.05f); Snap("skill-steel-splinters");
                    }
                    yield return null;
                }
                yield return Settle(p);
                // Needs at least the rounded knob plus one from the technique's own affix. For
                // example, with splinters.count at 4, at least 5 splinters must be fanned.
                Ac(SkillVolleys.Fanned - fan0 >= Mathf.RoundToInt(Tunables.Of("splinters.count")) + 1 && sa.GetHealth() < shp,
                    $"splinters fanned: {SkillVolleys.Fanned - fan0} (the knob {Tunables.Of("splinters.count"):0} + 1 of its own affix), "
                    + $"damage {shp - sa.GetHealth():0}; foe {Desc(sa)}");
                // Passes only if less than 0.01 extra stamina was paid during the volley.
                Ac(ProjectileMods.ExtraStaminaPaid - stam0 < 0.01f,
                    $"the splinters paid no stamina of their own: {ProjectileMods.ExtraStaminaPaid - stam0:0.##}");
                Heal(p);
                // The next three sections, Fan of Knives, Blade Dash and Viper Fang, all use the
                // knife.
                yield return Wield(p, knife, 4f);

                // === Fan of Knives: the knife's alternative attack =====================
                yield return TestKit(new[] { "tech-fan-of-knives" });
                // The animation name must match the string exactly, and m_consumeItem must be
                // false so the throw does not use up the knife.
                Ac(ReferenceEquals(AltAttacks.MadeBy(knife.m_shared.m_secondaryAttack), SkillVolleys.FanProvider)
                   && knife.m_shared.m_secondaryAttack.m_attackAnimation == "throw_bomb"
                   && !knife.m_shared.m_secondaryAttack.m_consumeItem
                   && AltAttacks.MadeBy(sword.m_shared.m_secondaryAttack) == null,
                    "Fan of Knives is the knife's alternative attack - the overhand flick, the knife not consumed; the sword's is its own");
                yield return ToArena(p, facing);
                var ka = bag(p, facing, 6f, 0f);
                yield return W(0.5f);
                var khp = ka.GetHealth();
                // fan0 is re-read because the splinter volley above has already raised the running
                // total.
                fan0 = SkillVolleys.Fanned;
                var full0 = SkillVolleys.FanFull; var ghost0 = SkillVolleys.FanGhosts;
                var stamK0 = ProjectileMods.ExtraStaminaPaid;
                p.StartAttack(null, true);
                t0 = Time.time; snapped = false;
                while (Time.time - t0 < 1.5f)
                {
                    if (!snapped && SkillVolleys.Fanned - fan0 >= 5) { snapped = true; yield return W(0.05f); Snap("skill-fan-of-knives"); }
                    yield return null;
                }
                yield return Settle(p);
                // Needs the rounded knob plus two. IsItemEquiped confirms the knife was not thrown
                // away with the fan.
                Ac(SkillVolleys.Fanned - fan0 >= Mathf.RoundToInt(Tunables.Of("fanknives.count")) + 2 && ka.GetHealth() < khp
                   && p.IsItemEquiped(knife),
                    $"knives fanned: {SkillVolleys.Fanned - fan0} (the knob {Tunables.Of("fanknives.count"):0} + 2 of its own affix), "
                    + $"damage {khp - ka.GetHealth():0}, the knife still in hand {p.IsItemEquiped(knife)}; foe {Desc(ka)}");
                // Exactly one full knife, with every other knife ethereal. For example, 6 fanned
                // means 1 full knife and 5 ghosts.
                Ac(SkillVolleys.FanFull - full0 == 1 && SkillVolleys.FanGhosts - ghost0 == SkillVolleys.Fanned - fan0 - 1,
                    $"the fan: {SkillVolleys.FanFull - full0} full knife (1), {SkillVolleys.FanGhosts - ghost0} ethereal ({SkillVolleys.Fanned - fan0 - 1})");
                Ac(ProjectileMods.ExtraStaminaPaid - stamK0 < 0.01f,
                    $"the fan's ethereal knives paid no stamina: {ProjectileMods.ExtraStaminaPaid - stamK0:0.##}");
                Heal(p);

                // === Blade Dash: the knife's alternative attack ========================
                yield return TestKit(new[] { "tech-blade-dash" });
                // The knife's alternative is checked through BladeDash.Is, and its primary must
                // still report no maker.
                Ac(BladeDash.Is(knife.m_shared.m_secondaryAttack) && AltAttacks.MadeBy(knife.m_shared.m_attack) == null,
                    "Blade Dash is the knife's alternative attack; the knife's attack is its own");
                // The same affix set is evaluated for the knife's and the sword's alternative
                // attack. The range affix must be present on the knife and stay within 0.001 of
                // zero on the sword.
                var range0 = HitContext.Of(WeaponAffixes.For(knife), HitSource.Attack, true);
                var range0Sword = HitContext.Of(WeaponAffixes.For(sword), HitSource.Attack, true);
                Ac(Board().Get(Stat.RangePct, range0) > ArenaBumpsMax && Mathf.Abs(Board().Get(Stat.RangePct, range0Sword)) < 0.001f,
                    string.Format("its own range affix: {0:0.##} on the knife's alternative attack, {1:0.##} on a sword's",
                        Board().Get(Stat.RangePct, range0), Board().Get(Stat.RangePct, range0Sword)));

                yield return ToArena(p, facing);
                // The dummies stand 2.2 m and 4.5 m ahead, close to the dash line, so exactly two
                // should be struck on the way.
                var da = bag(p, facing, 2.2f, 0f);
                var dc = bag(p, facing, 4.5f, 0.4f);
                yield return W(0.5f);
                // The start position is kept to measure how far the dash actually moved the
                // player.
                var pos0 = p.transform.position;
                var dash0 = BladeDash.Dashes; var hit0 = BladeDash.Struck;
                p.StartAttack(null, true);
                t0 = Time.time; snapped = false;
                // Runs for ArenaFlat seconds. The snapshot is taken only while the dash is active
                // and at least 0.12 s in.
                while (Time.time - t0 < ArenaFlat)
                {
                    if (!snapped && BladeDash.Active && Time.time - t0 > 0.12f) { snapped = true; Snap("skill-blade-dash"); }
                    yield return null;
                }
                yield return Settle(p);
                {
                    // Requires one dash, exactly two enemies struck, more than 4 m travelled, and
                    // an asked distance longer than Range0 of the base range.
                    var dist = Vector3.Distance(pos0, p.transform.position);
                    Ac(BladeDash.Dashes - dash0 == 1 && BladeDash.Struck - hit0 == 2 && dist > 4f
                       && BladeDash.LastDistance > Range0(BladeDash.Range),
                        $"dashed {dist:0.#} m (asked {BladeDash.LastDistance:0.#} m with +{Tunables.Of("bladedash.range") * 0.33f:0.#} of the affix), "
                        + $"struck {BladeDash.Struck - hit0} enemies on the way; foes {Desc(da)} / {Desc(dc)}");
                }
                Heal(p);

                // === Viper Fang: the knife's attack ====================================
                yield return TestKit(new[] { "tech-viper-fang" });
                // The chain must keep all 3 levels, and the damage share must be 0.75 within
                // ±0.01.
                Ac(ViperFang.Is(knife.m_shared.m_attack) && knife.m_shared.m_attack.m_attackChainLevels == 3
                   && Mathf.Abs(knife.m_shared.m_attack.m_damageMultiplier - 0.75f) < 0.01f
                   && AltAttacks.MadeBy(knife.m_shared.m_secondaryAttack) == null,
                    $"Viper Fang is the knife's attack: the chain kept ({knife.m_shared.m_attack.m_attackChainLevels}), "
                    + $"share {knife.m_shared.m_attack.m_damageMultiplier:0.##}; the alternative is its own");

                yield return ToArena(p, facing);
                // At 1.6 m ahead, every stab of the chain can reach the dummy.
                var va = bag(p, facing, 1.6f, 0f);
                yield return W(0.6f);
                // The venom component must already be present and dripping before any stab is
                // made.
                var drip = p.GetComponent<ViperFang.Drip>();
                Ac(drip != null && drip.Dripping, $"the blade drips venom while the gem works: {drip?.Dripping}");
                var fang0 = ViperFang.Fangs; var vhp = va.GetHealth();
                bool cued = false;
                var log = new List<string>();
                // seen holds the attack object that was current before the loop. A stab counts as
                // started only when m_currentAttack becomes a different, non-null object.
                Attack seen = p.m_currentAttack;
                // Three stabs are driven without input. For each one, the queue timer is refreshed
                // every frame until a new attack appears, for up to 2.5 s. The code then waits
                // while attacking for up to 2 s; on the third stab it also stops as soon as a fang
                // registers.
                for (int i = 0; i < 3; i++)
                {
                    t0 = Time.time;
                    while (Time.time - t0 < 2.5f && (ReferenceEquals(p.m_currentAttack, null) || ReferenceEquals(p.m_currentAttack, seen)))
                    {
                        p.m_queuedAttackTimer = 0.5f;
                        yield return null;
                    }
                    // Clearing the queue right away keeps the timer from starting another stab
                    // beyond the one just seen.
                    p.m_queuedAttackTimer = 0f;
                    seen = p.m_currentAttack;
                    log.Add($"{p.m_currentAttack?.m_currentAttackCainLevel}/{p.m_currentAttack?.m_attackChainLevels} mine {ViperFang.Is(p.m_currentAttack)}");
                    t0 = Time.time;
                    while (p.InAttack() && Time.time - t0 < 2f && (i < 2 || ViperFang.Fangs == fang0)) yield return null;
                    // The snapshot is taken only when the third stab actually produced a fang.
                    if (i == 2 && ViperFang.Fangs > fang0) { cued = true; yield return null; Snap("skill-viper-fang"); }
                }
                yield return Settle(p);
                // Exactly one fang across all three stabs, so only the chain's end may deliver it.
                Ac(ViperFang.Fangs - fang0 == 1 && va.GetHealth() < vhp,
                    $"three stabs: {ViperFang.Fangs - fang0} fang, damage {vhp - va.GetHealth():0}; stabs [{string.Join("; ", log)}]; foe {Desc(va)}");
                // the poison rides only the chain's last blow
                var lastBlow = HitContext.Of(WeaponAffixes.For(knife), HitSource.Attack, false, false, false, HitTag.Finisher);
                // The finisher-tagged context must multiply poison build-up by more than 2.4. A
                // multiplier of 1 within 0.001 on the plain context means no change there.
                lastBlow.Add(Subject.Poisoning); lastBlow.Add(Subject.Poison);
                var firstBlow = HitContext.Of(WeaponAffixes.For(knife), HitSource.Attack, false);
                firstBlow.Add(Subject.Poisoning); firstBlow.Add(Subject.Poison);
                Ac(Board().MulOf(Stat.AilmentBuildPct, lastBlow.Slotted()) > 2.4f
                   && Mathf.Abs(Board().MulOf(Stat.AilmentBuildPct, firstBlow.Slotted()) - 1f) < 0.001f,
                    string.Format("the venom: ×{0:0.##} poison build-up on the chain's last blow, ×{1:0.##} on the others",
                        Board().MulOf(Stat.AilmentBuildPct, lastBlow.Slotted()),
                        Board().MulOf(Stat.AilmentBuildPct, firstBlow.Slotted())));
                Heal(p);

                // === Cleave: the one-handed axe's attack ===============================
                yield return Wield(p, axe, 4f);
                yield return TestKit(new[] { "tech-cleave" });
                // Cleave must take both the one-handed axe's and the sword's attack, but neither
                // the battleaxe's nor the knife's, and its swing must cover at least 179°.
                Ac(Cleave.Is(axe.m_shared.m_attack) && Cleave.Is(sword.m_shared.m_attack)
                   && AltAttacks.MadeBy(battleaxe.m_shared.m_attack) == null
                   && AltAttacks.MadeBy(knife.m_shared.m_attack) == null
                   && axe.m_shared.m_attack.m_attackAngle >= 179f,
                    "Cleave is the one-handed axe's and the sword's attack (" + axe.m_shared.m_attack.m_attackAngle
                    + "°), not the battleaxe's nor the knife's");
                yield return ToArena(p, facing);
                // Dummies at 1.8 m to the left, centre and 1.8 m to the right test that one swing
                // covers the whole arc.
                var ya = bag(p, facing, 2.2f, -1.8f);
                var yb = bag(p, facing, 2.4f, 0f);
                var yc = bag(p, facing, 2.2f, 1.8f);
                yield return W(0.5f);
                var ha = ya.GetHealth(); var hb = yb.GetHealth(); var hct = yc.GetHealth();
                var sw0 = Cleave.Swings;
                p.StartAttack(null, false);
                t0 = Time.time; snapped = false;
                while (Time.time - t0 < 1.5f)
                {
                    if (!snapped && Cleave.Swings > sw0) { snapped = true; Snap("skill-cleave"); }
                    yield return null;
                }
                yield return Settle(p);
                Ac(Cleave.Swings - sw0 >= 1 && ya.GetHealth() < ha && yb.GetHealth() < hb && yc.GetHealth() < hct,
                    $"one cleave struck left, middle and right: {ha - ya.GetHealth():0} / {hb - yb.GetHealth():0} / {hct - yc.GetHealth():0}, "
                    + $"reach {Cleave.LastReach:0.##} m (base {AltAttacks.OwnPrimary(axe.m_shared).m_attackRange + Cleave.Reach:0.##} x area affix); "
                    + $"struck by the swing {Blasts.Struck.Count()}; foes {Desc(ya)} / {Desc(yb)} / {Desc(yc)}");
                // After Settle the current attack may already be over, so the previous attack is
                // preferred and the current one is the fallback.
                var swing = p.m_previousAttack ?? p.m_currentAttack;
                // The same swing is scored against the middle dummy at the kit's rank. It is
                // scored again below at rank 15, so only the rank differs between the two values.
                var cleaveBlow = BlowDamage(yb, swing, facing, HitTag.Area);
                yield return W(0.1f);
                // Builds a board holding just this technique at rank 15. It then applies it with
                // the same three calls the finally block uses (TestSet, Invalidate, SchemeChanged)
                // and waits 0.4 s for the change to take effect.
                var board15 = GbBoard((GbAt(0, 0).Id, "tech-cleave"));
                board15.Cells[GbAt(0, 0).Id].Rank = 15;
                PassiveTree.Gems.GemPlayer.TestSet(board15);
                PassiveTree.Gems.GemPlayer.Invalidate();
                PassiveTree.Gems.GemRuntime.SchemeChanged();
                yield return W(0.4f);
                // The ratio to the earlier blow must be 1.7 within ±0.05. For example, a blow of
                // 100 must become 165 to 175.
                var cleaveBlow15 = BlowDamage(yb, swing, facing, HitTag.Area);
                yield return W(0.1f);
                // the blow at level 15 is the attack share times the knowledge factor; the
                // alternative attack's own blows carry no knowledge
                float own0;
                // Assume is set only around this one call and reset to null in a finally, so a
                // throwing BlowDamage cannot leave it set.
                SecondaryAttacks.Assume = true;
                try
                {
                    own0 = BlowDamage(yb, swing, facing, HitTag.None);
                }
                finally
                {
                    SecondaryAttacks.Assume = null;
                }
                // own0 must stay below 0.7 of the rank-15 blow. For example, if cleaveBlow15 is
                // 170, own0 must be under 119.
                Ac(cleaveBlow > 0 && Mathf.Abs(cleaveBlow15 / cleaveBlow - 1.7f) < 0.05f
                   && own0 < cleaveBlow15 * 0.7f,
                    $"level 15: a blow {cleaveBlow:0.#} -> {cleaveBlow15:0.#} before the target's armour (x{cleaveBlow15 / cleaveBlow:0.##}); "
                    + $"the alternative attack's blow {own0:0.#} (no level on it)");
                Heal(p);

                // === Haul: the axes' alternative attack ================================
                yield return TestKit(new[] { "tech-haul" });
                // Haul must replace the alternative attack on both axes while leaving the
                // one-handed axe's primary as its own.
                Ac(Haul.Is(axe.m_shared.m_secondaryAttack) && Haul.Is(battleaxe.m_shared.m_secondaryAttack)
                   && AltAttacks.MadeBy(axe.m_shared.m_attack) == null,
                    "Haul is the axes' alternative attack (one- and two-handed); the axe's attack is its own");
                yield return ToArena(p, facing);
                // The dummy stands at 7 m, so it must be pulled more than 3 m to pass.
                var hb1 = bag(p, facing, 7f, 0f);
                yield return W(0.6f);
                // The player is turned toward the dummy, then the resulting aim is applied as the
                // facing before d0 is measured.
                Face(p, hb1, true);
                face(p, aim(p));
                var bhp = hb1.GetHealth();
                var d0 = Vector3.Distance(p.transform.position, hb1.transform.position);
                var thrown0 = Haul.Thrown; var bites0 = Haul.Bites; var arrived0 = Haul.Arrived;
                p.StartAttack(null, true);
                t0 = Time.time;
                snapped = false;
                bool bitten = false;
                // Waits at most 3 s. The loop ends early only when the target has arrived and more
                // than 1 s has passed, and the bite shot is taken on the first bite.
                while (Time.time - t0 < 3f)
                {
                    if (!snapped && Haul.Thrown > thrown0 && Time.time - t0 > 0.05f) { snapped = true; Snap("skill-haul-throw"); }
                    if (!bitten && Haul.Bites > bites0)
                    {
                        bitten = true;
                        yield return Shot("skill-haul", 0.45f);
                    }
                    if (Haul.Arrived > arrived0 && Time.time - t0 > 1f) break;
                    yield return null;
                }
                // The extra 0.4 s lets the drag finish before d1 is taken. For example, starting
                // from 7 m the dummy must end up closer than 4 m.
                yield return W(0.4f);
                var d1 = Vector3.Distance(p.transform.position, hb1.transform.position);
                // LastTarget must be the aimed dummy itself, with exactly one throw and one bite.
                Ac(Haul.Thrown - thrown0 == 1 && Haul.LastTarget == hb1
                   && Haul.Bites - bites0 == 1 && hb1.GetHealth() < bhp && d1 < d0 - 3f,
                    $"hook thrown at the aimed enemy, bit ({bhp - hb1.GetHealth():0} damage), dragged from {d0:0.#} m to {d1:0.#} m "
                    + $"(arrived {Haul.Arrived - arrived0}); the bite {Haul.LastBiteDamage:0.#} damage; foe {Desc(hb1)}");
                Heal(p);

                // === Rage Whirl: the two-handed axe's alternative attack ===============
                yield return Wield(p, battleaxe, 4f);
                yield return TestKit(new[] { "tech-rage-whirl" });
                Ac(RageWhirl.Is(battleaxe.m_shared.m_secondaryAttack) && AltAttacks.MadeBy(axe.m_shared.m_secondaryAttack) == null
                   && AltAttacks.MadeBy(battleaxe.m_shared.m_attack) == null,
                    "Rage Whirl is the two-handed axe's alternative attack, not the one-handed axe's; the battleaxe's attack is its own");
                // RageGain 2 is added alongside the stamina row ahead of banking rage.
                Rows(new Mod(Stat.MaxStaminaFlat, 500f), new Mod(Stat.RageGain, 2f));
                yield return W(ArenaBumpsMax);       // the row tick folds the rows before the rage is banked
                // Exactly 20 rage is banked. The checks below expect LastRage near 20 and derive
                // both the radius and the factor from this amount.
                Rage.Gain(20f);
                yield return ToArena(p, facing);
                // Two dummies 1.8 m ahead, 1 m to either side, so the vortex can reach both.
                var wa = bag(p, facing, 1.8f, -1f);
                var wc = bag(p, facing, 1.8f, 1f);
                yield return W(0.5f);
                var wa0 = wa.GetHealth(); var wc0 = wc.GetHealth();
                var vort0 = RageWhirl.Vortices; var tick0 = RageWhirl.Ticks; var blows0 = RageWhirl.Blows;
                p.StartAttack(null, true);
                t0 = Time.time; snapped = false;
                while (Time.time - t0 < 2.8f)
                {
                    if (!snapped && RageWhirl.Ticks - tick0 >= 2) { snapped = true; Snap("skill-rage-whirl"); }
                    yield return null;
                }
                yield return Settle(p);
                // Requires one vortex that spent about 20 rage (within 0.5), leaving less than was
                // spent. It also needs at least four ticks and four blows, and more than 100
                // damage on at least one dummy.
                Ac(RageWhirl.Vortices - vort0 == 1 && Mathf.Abs(RageWhirl.LastRage - 20f) < 0.5f
                   && Rage.Current < RageWhirl.LastRage && RageWhirl.Ticks - tick0 >= 4
                   && RageWhirl.Blows - blows0 >= 4 && (wa0 - wa.GetHealth() > 100f || wc0 - wc.GetHealth() > 100f),
                    $"one vortex, {RageWhirl.LastRage:0} rage spent (left {Rage.Current:0}), radius {RageWhirl.LastRadius:0.##} m, "
                    + $"factor x{RageWhirl.LastFactor:0.##}, {RageWhirl.Ticks - tick0} ticks, {RageWhirl.Blows - blows0} blows: "
                    + $"{wa0 - wa.GetHealth():0} / {wc0 - wc.GetHealth():0}");
                // The radius must equal Radius + PerRage × 20 within 0.05. The factor must equal 1
                // + 20 × DamagePerRage / 0.4; for example, a DamagePerRage of 0.01 gives 1.5,
                // which is 0.6 of the weapon.
                Ac(Mathf.Abs(RageWhirl.LastRadius - (RageWhirl.Radius + RageWhirl.PerRage * 20f)) < 0.05f
                   && Mathf.Abs(RageWhirl.LastFactor - (1f + 20f * RageWhirl.DamagePerRage / 0.4f)) < LumClipMax,
                    $"the rage's share: radius {RageWhirl.Radius:0.##} + {RageWhirl.PerRage * 20f:0.##}, "
                    + $"each strike x{RageWhirl.LastFactor:0.##} of the attack's blow (= {0.4f * RageWhirl.LastFactor:0.##} of the weapon)");
                Heal(p);

                // === the dev kit: the sword set ============================================
                Rows(new Mod(Stat.MaxStaminaFlat, 500f));
                // The kit command text it returns is appended to the message, and the 1.5 s wait
                // lets the kit equip its items.
                var cmd = DevKits.RunKit(p, "meleea", "sword");
                yield return W(1.5f);
                // The sword is looked up by drop prefab name because the kit may hand out a
                // different SwordIron item from the one given earlier.
                var held = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "SwordIron");
                Ac(held != null && p.IsItemEquiped(held) && GemTechniques.On("tech-crossing-cuts") && GemTechniques.On("tech-flurry-of-steel"),
                    "pt_kit meleea sword: sword in hand, Crossing Cuts and Flurry working\n" + cmd);
            }
            finally
            {
                // Cleared first, so an exception thrown mid-hold cannot leave the flag on for
                // later tests.
                FlurryOfSteel.TestHold = false;
                var controller = p.GetComponent<PlayerController>();
                if (controller != null) controller.enabled = true;
                Heal(p);
                Dummy.Clear();
                // The dev affixes are cleared and only then announced as changed, so listeners see
                // the empty set.
                Progress.DevAffixes.Clear();
                Progress.DevAffixesChanged();
                UnpinSkillRoll();
                // After the board is restored, Invalidate and SchemeChanged follow.
                // AltAttacks.Refresh runs last, once the restored board is in place.
                GemPlayer.TestSet(before != null ? BoardState.Parse(before) : BoardState.Fresh());
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                AltAttacks.Refresh();
            }

            // These two calls sit after the finally, so they run only when the step completes
            // without an exception.
            Clear(p);
            Rows();
            // Prints OK when no check failed, otherwise the number of failures, followed by
            // whatever ErrStop returns.
            Line("  meleea1121: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
