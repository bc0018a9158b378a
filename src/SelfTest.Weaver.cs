/*
 * Drives the elemental caster's class passives through one scripted coroutine and checks each
 * against its tunables. It first strips every "pt.class." entry and the active sub-class from the
 * player's custom data and recomputes stats, then pins the time to noon in clear weather. Each
 * section lists the full set of rows it needs with Rows, clears the static ElementWeaver state,
 * yields, then feeds hits and casts and reads counts, stats or resistances back. Every passive
 * gets a base check and a scaling check, both reported through Gate, and the run ends by restoring
 * the environment, clearing rows and logging the error count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Splatform;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // -------------------------------------------------------------------
        // The Weaver and the class passives end to end. Every check reports
        // its own message when it fails, the run completes in whatever it
        // finds, and leaves a log.
        // -------------------------------------------------------------------
        private static IEnumerator WeaverStep(Player p)
        {
            ErrStart();
            int bad = 0;

            // ToList takes a snapshot of the matching keys first, because removing entries from
            // the dictionary while enumerating its live key collection would throw.
            foreach (string k in p.m_customData.Keys
                .Where(k => k.StartsWith("pt.class.")).ToList())
            {
                p.m_customData.Remove(k);
            }
            p.m_customData.Remove("pt.sub.active");
            // The null-conditional skips the recompute when no progress object exists, so the
            // class keys removed above only stop counting once a recompute runs.
            Progress.Current?.RecomputeStats();
            int[] mark = new int[12];

            // Fixed target 2.5 m in front of the player and 1 m up; later sections aim at it and
            // play their release and hit effects there.
            Vector3 pt = p.transform.position + p.transform.forward * 2.5f + Vector3.up;
            GameCamera cam0 = GameCamera.instance;
            float dist0 = cam0 != null ? cam0.m_distance : 4f;
            bool hud0 = false;
            Quaternion face = p.transform.rotation;

            yield return Arena();

            // The readings are taken at noon in clear weather.
            EnvMan env = EnvMan.instance;
            // The current debug-time flag and time are saved so the end of the run can put them
            // back after forcing noon.
            bool days = env != null && env.m_debugTimeOfDay;
            float day = env != null ? env.m_debugTime : 0.5f;
            if (env != null)
            {
                env.m_debugTimeOfDay = true;
                env.m_debugTime = 0.5f;
                env.SetForceEnvironment("Clear");
            }
            yield return W(3f);

            Rows(Row(Stat.ResonanceCharges));
            ElementWeaver.Reset();
            yield return W(ArenaBumpsMax);

            // --- the dominant element, and three Voices ------------------------
            var seen = new HitData.DamageTypes { m_fire = 10f, m_lightning = 25f, m_slash = 40f };
            // The element indices used throughout are 0 fire, 1 cold and 2 lightning; with fire
            // 10, lightning 25 and slash 40 the expected answer is 2, so the larger slash share
            // must not count as an element.
            int dom = ElementWeaver.Dominant(seen);
            Mat();

            // Two hits of the same element are expected to leave only one charge, so a duplicate
            // element adds nothing.
            ElementWeaver.Hit(0);
            ElementWeaver.Hit(0);
            int oneCharge = ElementWeaver.Charges;
            ElementWeaver.Hit(1);
            yield return Aim(pt);
            ElementWeaver.Hit(dom);
            yield return Sh("three-voices");
            Gate(dom == 2 && oneCharge == 1 && ElementWeaver.Charges == 3,
                $"Three Voices: mixed hit -> element {dom}, two fire hits -> {oneCharge} charge, three elements -> {ElementWeaver.Charges} (expected 2, 1, 3)");
            Tell("Three Voices", WeaverFx.Cue.Charge, WeaverFx.Cue.Full);

            // Charge duration is read before and after a +50% buff-duration row, so a 10 s charge
            // is expected to become 15 s.
            float charge0 = ElementWeaver.Seconds("weaver.charge-seconds");
            Rows(Row(Stat.ResonanceCharges),
                 Row(Stat.BuffDurationPct, 0.5f));
            yield return W(ArenaBumpsMax);
            float charge1 = ElementWeaver.Seconds("weaver.charge-seconds");
            Gate(Mathf.Abs(charge1 - charge0 * 1.5f) < 0.05f,
                $"Three Voices scaling: charge lasts {charge0:0.#} s -> {charge1:0.#} s with +50% buff duration (expected x1.5)");

            // --- Concord -------------------------------------------------------
            Rows(Row(Stat.ResonanceCharges), Row(Stat.ResonanceConcord));
            ElementWeaver.Reset();
            yield return W(ArenaBumpsMax);

            // One hit of each element gives the three charges that the next cast is expected to
            // release all at once.
            ElementWeaver.Hit(0);
            ElementWeaver.Hit(1);
            ElementWeaver.Hit(2);
            int relBefore = ElementWeaver.Released;
            Mat();
            yield return Aim(pt);
            ElementWeaver.Cast(null, 0);
            yield return Sh("concord");

            var hit = new HitData.DamageTypes { m_fire = 100f };
            // ConcordExtra adds a share of the hit to the other elements through the ref argument;
            // with a share of 0.4, 100 fire gains 40, split as equal frost and lightning.
            float extra = ElementWeaver.ConcordExtra(ref hit);
            float share = Tunables.Of("weaver.concord-share");
            Gate(ElementWeaver.Released - relBefore == 1 && ElementWeaver.Charges == 0
                 && Mathf.Abs(extra - 100f * share) < 0.01f && Mathf.Abs(hit.m_frost - hit.m_lightning) < 0.01f,
                $"Concord: released {ElementWeaver.Released - relBefore}, charges left {ElementWeaver.Charges}, extra {extra:0.#} of 100 (expected 1, 0, {100f * share:0.#} split evenly)");
            WeaverFx.Play(WeaverFx.Cue.ConcordHit, -1, pt, -p.transform.forward, 0.6f);
            Tell("Concord", WeaverFx.Cue.Release, WeaverFx.Cue.ConcordHit);

            // The extra is expected to follow the hit linearly, so 150 fire should give 1.5 times
            // the extra that 100 fire gave.
            var hit2 = new HitData.DamageTypes { m_fire = 150f };          // 50% stronger
            float extra2 = ElementWeaver.ConcordExtra(ref hit2);
            Gate(Mathf.Abs(extra2 - extra * 1.5f) < 0.05f,
                $"Concord scaling: a hit 50% stronger (any damage increase or crit) gains {extra:0.#} -> {extra2:0.#} (expected x1.5)");

            // --- Single Voice ---------------------------------------------------
            Rows(Row(Stat.ResonanceCharges), Row(Stat.ResonanceConcord), Row(Stat.ElementAttunement));
            ElementWeaver.Reset();
            yield return W(ArenaBumpsMax);

            Mat();
            // Four fire casts build attunement before the fifth is captured; the gate expects five
            // casts to reach the tunable maximum.
            for (int i = 0; i < 4; i++)
            {
                ElementWeaver.Cast(null, 0);
                yield return W(ArenaBumpsMax);
            }
            yield return Aim(pt);
            ElementWeaver.Cast(null, 0);
            yield return Sh("single-voice");

            int stacks = ElementWeaver.Stacks;
            float buildup0 = Stats().Get(Stat.AilmentBuildPct, Subjects.Of(Subject.Burning).Slotted());

            // With three charges up, the next fire cast is a release, which is expected to leave
            // the stacks at the maximum; the cold cast after it must drop them to zero and switch
            // the attuned element to 1.
            ElementWeaver.Hit(0);
            ElementWeaver.Hit(1);
            ElementWeaver.Hit(2);
            ElementWeaver.Cast(null, 0);
            int after5 = ElementWeaver.Stacks;
            ElementWeaver.Cast(null, 1);          // a cold mote, not the chosen element
            int afterCold = ElementWeaver.Stacks;

            float perCast = Tunables.Of("weaver.attune-buildup");
            int max = Mathf.RoundToInt(Tunables.Of("weaver.attune-max"));
            Gate(stacks == max && Mathf.Abs(buildup0 - max * perCast) < 0.001f
                 && after5 == max && afterCold == 0 && ElementWeaver.Attuned == 1,
                $"Single Voice: 5 fire casts -> {stacks} stacks, burning build-up +{buildup0:P0}; release cast -> {after5}; a cold cast -> {afterCold}, attuned {ElementWeaver.Attuned} (expected {max}, +{max * perCast:P0}, {max}, 0, 1)");
            Tell("Single Voice", WeaverFx.Cue.Attune, WeaverFx.Cue.AttuneFull);

            Rows(Row(Stat.ResonanceCharges), Row(Stat.ElementAttunement), Row(Stat.AilmentBuildPct, 0.5f, Subject.Burning));
            ElementWeaver.Reset();
            yield return W(ArenaBumpsMax);

            // After a reset, three fire casts are expected to give two stacks; with a per-cast
            // value of 0.1 the burning build-up reads 0.5 + 0.2 = 0.7 beside the +50% row.
            for (int i = 0; i < 3; i++)
            {
                ElementWeaver.Cast(null, 0);
            }
            float buildup = Stats().Get(Stat.AilmentBuildPct, Subjects.Of(Subject.Burning).Slotted());
            Gate(Mathf.Abs(buildup - (0.5f + 2f * perCast)) < 0.001f,
                $"Single Voice scaling: burning build-up with a +50% row and 2 stacks {buildup:P0} (expected {0.5f + 2f * perCast:P0}, added, not multiplied)");

            // --- Elemental Mantle ----------------------------------------------
            Rows(Row(Stat.ResonanceCharges), Row(Stat.ElementAttunement), Row(Stat.ResonantMantle));
            ElementWeaver.Reset();
            yield return W(ArenaBumpsMax);

            // Six fire casts are meant to fill attunement before the three charges are added, so
            // fire is covered by both sources and cold only by its charge.
            for (int i = 0; i < 6; i++)
            {
                ElementWeaver.Cast(null, 0);
            }
            Mat();
            ElementWeaver.Hit(0);
            ElementWeaver.Hit(1);
            yield return Aim(pt);
            ElementWeaver.Hit(2);
            yield return Sh("mantle");

            StatSet set = Stats();
            float fire = Resistances.Of(set, Subject.Fire, 0f);
            float cold = Resistances.Of(set, Subject.Frost, 0f);
            float mantleCharge = Tunables.Of("weaver.mantle-charge");
            float mantleAttune = Tunables.Of("weaver.mantle-attune");
            // The fire check takes the larger of the attunement and charge values rather than
            // their sum; with 0.3 and 0.2 fire should read 30%, and cold 20%.
            Gate(Mathf.Abs(fire - Mathf.Max(mantleAttune, mantleCharge)) < 0.001f && Mathf.Abs(cold - mantleCharge) < 0.001f,
                $"Elemental Mantle: fire {fire:P0}, cold {cold:P0} (expected {Mathf.Max(mantleAttune, mantleCharge):P0} - not {mantleAttune + mantleCharge:P0} -, {mantleCharge:P0})");
            Tell("Elemental Mantle", WeaverFx.Cue.Mantle);

            // Flat rows of +20% cold and +70% fire are added on top of the mantle; cold must
            // simply add, while fire only has to stay within the cap that Resistances.Cap reports.
            Rows(Row(Stat.ResonanceCharges), Row(Stat.ElementAttunement), Row(Stat.ResonantMantle),
                 new Mod(Stat.ResistancePct, 0.2f, false) { Overs = new[] { Subject.Frost } },
                 new Mod(Stat.ResistancePct, 0.7f, false) { Overs = new[] { Subject.Fire } });
            yield return W(ArenaBumpsMax);
            set = Stats();
            float coldScaled = Resistances.Of(set, Subject.Frost, 0f);
            float fireScaled = Resistances.Of(set, Subject.Fire, 0f);
            Gate(Mathf.Abs(coldScaled - (0.2f + mantleCharge)) < 0.001f && fireScaled <= Resistances.Cap(set, Subject.Fire) + 0.0001f,
                $"Elemental Mantle scaling: cold with a +20% row {coldScaled:P0} (expected {0.2f + mantleCharge:P0}), fire with +70% {fireScaled:P0} (expected capped at {Resistances.Cap(set, Subject.Fire):P0})");

            // --- Pattern Shift --------------------------------------------------
            Rows(Row(Stat.ResonanceCharges), Row(Stat.PatternShift));
            ElementWeaver.Reset();
            yield return W(ArenaBumpsMax);

            ElementWeaver.Hit(0);
            ElementWeaver.Hit(1);
            ElementWeaver.Hit(2);
            Mat();
            // A lightning cast with three charges up releases them and is expected to set
            // ShiftReady.
            ElementWeaver.Cast(null, 2);
            bool ready = ElementWeaver.ShiftReady;
            yield return Aim(pt);
            // Begin with the same element as the releasing cast must not use the shift, a
            // different element must take it, and a further cast must find it already spent.
            bool sameTook = ElementWeaver.Begin(null, 2);
            bool otherTook = ElementWeaver.Begin(null, 0);
            bool secondTook = ElementWeaver.Begin(null, 1);
            yield return Sh("pattern-shift");
            Gate(ready && !sameTook && otherTook && !secondTook,
                $"Pattern Shift: ready {ready}, same element took it {sameTook}, another took it {otherTook}, a second cast {secondTook} (expected True, False, True, False)");
            Tell("Pattern Shift", WeaverFx.Cue.ShiftReady, WeaverFx.Cue.ShiftCast);

            Rows(Row(Stat.ResonanceCharges), Row(Stat.PatternShift), Row(Stat.CastSpeedPct, 0.5f));
            ElementWeaver.Reset();
            yield return W(ArenaBumpsMax);

            float speed0 = Stats().Get(Stat.CastSpeedPct);
            ElementWeaver.Hit(0);
            ElementWeaver.Hit(1);
            ElementWeaver.Hit(2);
            ElementWeaver.Cast(null, 2);
            // Eitr is topped up so that a real attack can start; the shifted fire cast has to be
            // running during the frame after the yield for the cast-speed reading to include the
            // bonus.
            p.AddEitr(999f);
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            bool started = p.StartAttack(null, false);
            yield return null;

            float speed1 = Stats().Get(Stat.CastSpeedPct);
            bool hastened = ElementWeaver.Hastening(p);
            float shiftSpeed = Tunables.Of("weaver.shift-speed");
            // The shift bonus must add to the +50% cast-speed row as one sum, so with a bonus of
            // 0.25 the reading should go from 50% to 75%.
            Gate(hastened && Mathf.Abs(speed1 - speed0 - shiftSpeed) < 0.001f,
                $"Pattern Shift scaling: cast speed {speed0:P0} -> {speed1:P0} while the shifted fire cast runs (cast started {started} with {weapon?.m_shared?.m_name ?? "nothing"}, eitr {p.GetEitr():0}/{p.GetMaxEitr():0}, shifted {hastened}) (expected +{shiftSpeed:P0} on top, one sum)");
            yield return W(2.5f);

            // By this check the bonus must be gone and cast speed back to its value before the
            // shifted cast.
            Gate(!ElementWeaver.Hastening(p) && Mathf.Abs(Stats().Get(Stat.CastSpeedPct) - speed0) < 0.001f,
                $"Pattern Shift: the bonus ends with that cast ({Stats().Get(Stat.CastSpeedPct):P0}, expected {speed0:P0})");
            // Dropping the references lets the weapon and, later, the mob and item be released
            // while the coroutine is still alive.
            weapon = null;

            // --- Thunder over Embers ---------------------------------------------
            Rows(Row(Stat.AilmentBuildPct, 0.5f, Subject.Shock, Subject.VsBurning));
            yield return W(ArenaBumpsMax);

            // The row counts only when both Shock and VsBurning are queried; a query for Shock
            // alone is expected to read exactly 0.
            float vsBurning = Stats().Get(Stat.AilmentBuildPct, Subjects.Of(Subject.Shock, Subject.VsBurning).Slotted());
            float otherwise = Stats().Get(Stat.AilmentBuildPct, Subjects.Of(Subject.Shock).Slotted());
            Gate(Mathf.Abs(vsBurning - 0.5f) < 0.001f && otherwise == 0f,
                $"Thunder over Embers: shock build-up vs burning {vsBurning:P0}, otherwise {otherwise:P0} (expected 50%, 0%)");

            // Two identical rows must add to 100% rather than compounding.
            Rows(Row(Stat.AilmentBuildPct, 0.5f, Subject.Shock, Subject.VsBurning),
                 Row(Stat.AilmentBuildPct, 0.5f, Subject.Shock, Subject.VsBurning));
            yield return W(ArenaBumpsMax);

            float twoRows = Stats().Get(Stat.AilmentBuildPct, Subjects.Of(Subject.Shock, Subject.VsBurning).Slotted());
            Gate(Mathf.Abs(twoRows - 1f) < 0.001f,
                $"Thunder over Embers scaling: two such rows {twoRows:P0} (expected 100%, one sum)");
            Mat();
            yield return Aim(pt);
            WeaverFx.Play(WeaverFx.Cue.ThunderEmbers, 2, pt, Vector3.up, 1f);
            yield return Sh("thunder-over-embers");
            Tell("Thunder over Embers", WeaverFx.Cue.ThunderEmbers);

            // --- Memory of Flame and Quiet Storm ----------------------------------
            Rows(Row(Stat.FlameMemory), Row(Stat.QuietStorm));
            yield return W(ArenaBumpsMax);

            // The Greyling is spawned 3 m ahead; if none appears, both Memory of Flame and Quiet
            // Storm are logged as SKIP instead of failing.
            Character mob = Mob(p, "Greyling", p.transform.position + p.transform.forward * 3f);
            yield return W(0.6f);

            if (mob == null)
            {
                Line("  Memory of Flame / Quiet Storm: SKIP, no Greyling");
            }
            else
            {
                MonsterAI ai = mob.GetComponent<MonsterAI>();
                if (ai != null)
                {
                    // Its AI is switched off and its health raised to 50000 so that it neither
                    // moves away nor dies while ailments and surges are applied to it.
                    ai.enabled = false;
                }
                mob.SetMaxHealth(50000f);
                mob.SetHealth(50000f);
                DamagingAilments.Apply(Subject.Burning, mob, p, 100f, null, -1);
                yield return W(0.2f);

                Mat();
                yield return Aim(mob.GetCenterPoint());
                float burnBefore = DamagingAilments.PacketsLeft(mob, Subject.Burning);
                // FlameRelease is given 4 s of chill; it is expected to return a positive surge
                // and leave more burning packets on the target than before.
                float surge = ElementWeaver.FlameRelease(mob, p, 4f);
                float burnAfter = DamagingAilments.PacketsLeft(mob, Subject.Burning);
                yield return Sh("memory-of-flame");
                Gate(surge > 0f && burnAfter > burnBefore,
                    $"Memory of Flame: burning left {burnBefore:0} -> {burnAfter:0}, surge {surge:0.#} from 4 s of chill (expected more)");
                Tell("Memory of Flame", WeaverFx.Cue.FlameSurge);

                Rows(Row(Stat.FlameMemory), Row(Stat.QuietStorm), Row(Stat.AilmentDamagePct, 0.5f, Subject.Burning));
                yield return W(0.4f);
                // Burning is applied again under the +50% burning-damage row, and the surge must
                // grow by 1.5 within 5% plus 0.1.
                DamagingAilments.Apply(Subject.Burning, mob, p, 100f, null, -1);
                yield return W(0.1f);
                float surge2 = ElementWeaver.FlameRelease(mob, p, 4f);
                Gate(Mathf.Abs(surge2 - surge * 1.5f) < surge * 0.05f + 0.1f,
                    $"Memory of Flame scaling: surge {surge:0.#} -> {surge2:0.#} with +50% burning damage (expected x1.5)");

                Rows(Row(Stat.FlameMemory), Row(Stat.QuietStorm));
                yield return W(0.4f);
                // The chill gauge is held and the frost effect added; before any shock is applied,
                // StormProlong must return 0.
                AilmentGauges.Hold(mob, AilmentGauges.Kind.Chill);
                mob.GetSEMan().AddStatusEffect(SEMan.s_statusEffectFrost, true, 0, 0f, -1);
                float unshocked = ElementWeaver.StormProlong(mob, p);
                ShockAilment.Apply(mob, p, ArenaBumpsMax, 8f, -1);
                yield return W(0.2f);

                bool shocked = DamageNet.Has(mob, SEMan.s_statusEffectLightning);
                float chill0 = AilmentGauges.LifeLeft(mob, AilmentGauges.Kind.Chill);
                Mat();
                yield return Aim(mob.GetCenterPoint());
                float first = ElementWeaver.StormProlong(mob, p);
                yield return Sh("quiet-storm");

                float total = first;
                // Twenty further prolongs after the first make the 21 hits in the message; chill
                // must grow but stay within storm-max, scaled by the duration factor, plus 4 s.
                for (int i = 0; i < 20; i++)
                {
                    total += ElementWeaver.StormProlong(mob, p);
                }
                float chill1 = AilmentGauges.LifeLeft(mob, AilmentGauges.Kind.Chill);
                // The factor combines the general ailment-duration bonus with the chill-specific
                // one, the same two sources that the scaling check below raises by 50%.
                float factor = EffectDuration.Factor(p, ElementalBonuses.Read(p, Stat.AilmentDurationPct) + ElementalBonuses.Read(p, Stat.AilmentDurationPct, Subject.Chill));
                float most = Tunables.Of("weaver.storm-max") * factor + 4f;
                Gate(unshocked == 0f && shocked && chill1 > chill0 && chill1 <= most + 0.1f,
                    $"Quiet Storm: unshocked {unshocked:0.#} s; shocked {shocked}, chill {chill0:0.#} -> {chill1:0.#} s after 21 hits (expected 0, True, longer, at most {most:0.#} = hold {Tunables.Of("weaver.storm-max") * factor:0.#} + melt)");
                Tell("Quiet Storm", WeaverFx.Cue.StormExtend);

                // The gauge is held again before each single extension, so the +50% chill-duration
                // row is expected to turn an extension of 1 s into 1.5 s.
                AilmentGauges.Hold(mob, AilmentGauges.Kind.Chill);
                float ext0 = ElementWeaver.StormProlong(mob, p);
                Rows(Row(Stat.FlameMemory), Row(Stat.QuietStorm), Row(Stat.AilmentDurationPct, 0.5f, Subject.Chill));
                yield return W(0.4f);
                AilmentGauges.Hold(mob, AilmentGauges.Kind.Chill);
                float ext1 = ElementWeaver.StormProlong(mob, p);
                Gate(Mathf.Abs(ext1 - ext0 * 1.5f) < 0.05f,
                    $"Quiet Storm scaling: one extension {ext0:0.##} s -> {ext1:0.##} s with +50% chill duration (expected x1.5)");
                // The mob is destroyed through ZNetScene so that the networked object is removed
                // along with it.
                ZNetScene.instance.Destroy(mob.gameObject);
            }
            mob = null;

            // --- previews -----------------------------------------------------
            Rows(Row(Stat.ResonanceCharges), Row(Stat.ResonantMantle));
            ElementWeaver.Reset();
            yield return W(ArenaBumpsMax);

            // With only charges and the mantle active, one cold hit must raise frost resistance by
            // exactly mantle-charge.
            float cold0 = Resistances.Of(Stats(), Subject.Frost, 0f);
            ElementWeaver.Hit(1);
            yield return null;

            float cold1 = Resistances.Of(Stats(), Subject.Frost, 0f);
            ItemDrop.ItemData item = GiveRaw(p, "HelmetLeather");
            // The preview of wearing a leather helmet must show the same cold value as the live
            // stats, and building it must leave the live value unchanged; if no helmet was given,
            // the preview part of the check is skipped.
            StatSet preview = item != null ? Progress.Current.StatsAsIfWorn(item, null) : null;
            float coldPreview = preview != null ? Resistances.Of(preview, Subject.Frost, 0f) : -1f;
            float coldLive = Resistances.Of(Stats(), Subject.Frost, 0f);
            // TestExpire(1) ends the cold charge, so cold resistance must fall back to its value
            // from before the hit.
            ElementWeaver.TestExpire(1);
            yield return null;

            float coldAfter = Resistances.Of(Stats(), Subject.Frost, 0f);
            float charge = Tunables.Of("weaver.mantle-charge");
            Gate(Mathf.Abs(cold1 - cold0 - charge) < 0.001f && Mathf.Abs(coldLive - cold1) < 0.001f
                 && Mathf.Abs(coldAfter - cold0) < 0.001f && (preview == null || Mathf.Abs(coldPreview - cold1) < 0.001f),
                $"previews: cold resistance {cold0:P0} -> {cold1:P0} with a charge, preview {coldPreview:P0}, live after the preview {coldLive:P0}, after the charge ends {coldAfter:P0} (expected +{charge:P0}, same in the preview, unchanged, back to {cold0:P0})");
            if (item != null)
            {
                p.GetInventory().RemoveItem(item);
            }
            item = null;
            preview = null;

            // --- live rows cost -------------------------------------------------
            Rows(Row(Stat.ResonanceCharges), Row(Stat.ElementAttunement), Row(Stat.ResonantMantle));
            ElementWeaver.Reset();
            yield return W(ArenaBumpsMax);

            float full, diff;
            // The difference update has to cost under a quarter of a full recompute, with a floor
            // of 0.5 ms: a 4 ms recompute allows 1 ms, and a 1 ms recompute still allows 0.5 ms.
            ElementWeaver.MeasureForTest(20, out full, out diff);
            int recomputes0 = ElementWeaver.FullRecomputes;
            // Thirty hits cycling fire, cold and lightning, one per frame, change the charges
            // repeatedly; the full recomputes they cause are only reported, not gated.
            for (int i = 0; i < 30; i++)
            {
                ElementWeaver.Hit(i % 3);
                yield return null;
            }
            Gate(diff < Mathf.Max(0.5f, full * 0.25f),
                $"live rows cost: full recompute {full:0.###} ms, difference update {diff:0.###} ms; {ElementWeaver.FullRecomputes - recomputes0} full recompute(s) in 30 charge changes (expected the update far cheaper)");

            // --- class tree -----------------------------------------------------
            for (float waited = 0f;
                 waited < 40f && (ClassTrees.Of("asc-elementalist") == null || ClassTrees.Of("asc-elementalist").Nodes.Count == 0);
                 waited++)
            {
                yield return W(1f);
            }
            ClassTrees.Def tree = ClassTrees.Of("asc-elementalist");
            int rows = tree == null ? 0 : tree.Nodes.Sum(n => n.Node.Mods.Count);
            Gate(tree != null && tree.Nodes.Count == 17,
                $"class tree: asc-elementalist {(tree != null ? tree.Nodes.Count : 0)} nodes, {rows} rows from {ClassTrees.Source} (expected 17 nodes)");

            // The saved debug-time values go back, and the forced environment is cleared with an
            // empty name.
            if (env != null)
            {
                env.m_debugTimeOfDay = days;
                env.m_debugTime = day;
                env.SetForceEnvironment("");
            }

            // Clear, a Rows call with no rows and a final reset leave no test rows or weaver
            // charges and stacks behind after the run.
            Clear(p);
            Rows();
            ElementWeaver.Reset();
            Line("  weaver: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());

            // Each failed check adds one to bad and is marked on its line.
            void Gate(bool ok, string what) => bad += Ok(ok, what);
        }
    }
}
