/*
 * Runs the minion self-test as a coroutine over a live player, checking eitr reservation, staff
 * lifetimes, the extra-minion limit, the deathless keystone and the skeleton raiser. Each stage
 * sets a row of mods, yields a wait so the stats settle, acts on the player, then reads back the
 * minions, reservation total and player pools. Each stage unsummons its minions before the next,
 * so counts from Mine and MinionReserve.Total start from empty. The local Check tallies failures
 * in bad, and the closing lines restore the vanilla-summons setting, skills and equipment before
 * printing the summary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator Minions1025Step(Player p)
        {
            // Error capture starts here and is read back by ErrStop in the last line, so every
            // stage's errors count toward this run.
            ErrStart();
            var bad = 0;

            // Logs one result per call and counts failures, so the summary reports how many checks
            // failed rather than stopping at the first.
            void Check(bool ok, string what)
            {
                if (!ok) bad++;
                Line((ok ? "  ok    " : "  FAIL  ") + what);
            }

            Clear(p);
            // The setting is read before being forced off, so the same value can be written back
            // at the end.
            var keepVanilla = StarterStaves.VanillaSummons;
            if (StarterStaves.VanillaSummonsSetting != null) StarterStaves.VanillaSummonsSetting.Value = false;

            // 1. Eitr reservation efficiency over Minion for Bone Call: +100%, then twenty percent less.
            var maxEitr = new Mod(Stat.MaxEitrFlat, 2500) { Form = Form.Flat };
            var maxStamina = new Mod(Stat.MaxStaminaFlat, 500) { Form = Form.Flat };
            var deathless = new Mod(Stat.Deathless, 1) { Form = Form.Flat };
            // Cost with no stats is the baseline that the later ratios divide against.
            var boneCost = StarterStaves.ReserveOf(StarterStaves.BaseReserve("PT_StaffBoneCall"), null, 1);
            Rows(maxEitr, ReserveEfficiency(1f));
            yield return W(0.5f);
            var plain = StarterStaves.ReserveOf(StarterStaves.BaseReserve("PT_StaffBoneCall"), Progress.Current?.Stats, 1);
            Rows(maxEitr, ReserveEfficiency(-0.2f));
            yield return W(0.5f);
            var saving = StarterStaves.ReserveOf(StarterStaves.BaseReserve("PT_StaffBoneCall"), Progress.Current?.Stats, 1);
            // Efficiency divides the base cost by one plus the bonus: a cost of 10 becomes 10 / 2
            // = 5 at +100% and 10 / 0.8 = 12.5 at -20%, within 0.05 either way.
            Check(Mathf.Abs(plain - boneCost / 2f) < 0.05f && Mathf.Abs(saving - boneCost / 0.8f) < 0.05f,
                $"reservation efficiency over Minion: Bone Call holds {boneCost:0.##} eitr, +100% -> {plain:0.##} (expected {boneCost / 2f:0.##}), "
                + $"-20% -> {saving:0.##} (expected {boneCost / 0.8f:0.##})");

            // 2. Lifetimes rise from staff to staff in this order.
            var del = new[] { "PT_StaffBoneCall", "PT_StaffGraveCall", "PT_StaffBarrowCall",
                              "PT_StaffFrostboneCall", "PT_StaffWarboneCall", "StaffSkeleton",
                              "StaffGreenRoots", "StaffRedTroll", "StaffSpiritCaller" };
            var lives = del.Select(id =>
            {
                var s = StarterStaves.CallOf(id);
                // A staff with neither a custom nor a vanilla entry gets 0, which fails the rising
                // check for anything after it.
                return s != null ? s.Life : StarterStaves.VanillaOf(id)?.Life ?? 0f;
            }).ToArray();
            var rising = true;
            // The comparison is strict, so two staves with equal lifetimes also fail.
            for (var i = 1; i < lives.Length; i++) if (lives[i] <= lives[i - 1]) rising = false;
            Check(rising, "lifetimes by staff: " + string.Join(AgComma, del.Select((id, i) => $"{id.Replace("PT_Staff", "")} {lives[i]:0}")));

            // 3. Two extra thralls of the same sort at the same eitr cost, nothing else changed.
            Rows(maxEitr, maxStamina, MinionLimit(2f));
            yield return W(0.5f);
            ErrSetBase();
            var staff = Give(p, "PT_StaffBoneCall");
            yield return Wield(p, staff, 4f);
            yield return W(1.0f);
            ErrSetBase();
            var sower0 = StarterStaves.PerCast(Progress.Current?.Stats);
            var stam0 = p.GetStamina();
            yield return CastOnce(p);
            var sower = Mine(p);
            // One cast should give 1 + 2 = 3 thralls and hold three times the single cost.
            Check(sower0 == 3 && sower.Count == 3 && Mathf.Abs(MinionReserve.Total - boneCost * 3f) < 1f,
                $"Limit +2, Bone Call, one cast: {sower.Count} thralls (expected 3, per cast {sower0}), eitr held {MinionReserve.Total:0.#} (expected {boneCost * 3f:0.#}), stamina {stam0:0} -> {p.GetStamina():0}");
            Unsummon(sower);
            yield return W(1.5f);

            // 3b. Eitr can run out first.
            Rows(maxEitr, maxStamina, MinionLimit(2f));
            yield return W(0.6f);
            Effects.RecomputeFood(p);
            // Filling both pools first makes the drain below leave a known amount.
            p.AddEitr(99999f);
            p.AddStamina(999f);
            // Leaves 2.5 thralls' worth of eitr, for example 25 when a thrall costs 10; Max keeps
            // the amount used from going negative if the pool holds less.
            p.UseEitr(Mathf.Max(0f, p.GetEitr() - boneCost * 2.5f));
            var eitrFree = p.GetEitr();
            yield return CastOnce(p);
            sower = Mine(p);
            // With 2.5 costs free, floor(2.5) gives 2 expected thralls; the small addend keeps a
            // ratio that lands just under a whole number from rounding down one short.
            var fits = Mathf.Min(3, Mathf.FloorToInt(eitrFree / boneCost + 0.0001f));
            Check(sower.Count == fits && sower.Count < 3,
                $"Limit +2 with {eitrFree:0} free eitr ({boneCost:0.#} per thrall): {sower.Count} thralls (expected {fits})");
            Unsummon(sower);
            yield return W(1.5f);

            // 3c. Stamina can run out first.
            Rows(maxEitr, maxStamina, MinionLimit(2f));
            yield return W(0.5f);
            ErrSetBase();
            var perAttack = 0f;
            var attack = staff.m_shared.m_attack;
            if (attack != null) perAttack = attack.m_attackStamina;
            // Leaves stamina for about one and a half attacks, so a second summon in the same cast
            // should not be paid for.
            p.UseStamina(Mathf.Max(0f, p.GetStamina() - perAttack * 1.5f));
            var attackStamina = p.GetStamina();
            // Starts the attack directly instead of through CastOnce, so the attack's own stamina
            // cost applies.
            p.StartAttack(null, false);
            yield return W(4.0f);
            sower = Mine(p);
            // A staff whose attack costs no stamina passes, since nothing can run out.
            Check(perAttack <= 0f || sower.Count < 3,
                $"Limit +2 with stamina for ~1.5 casts ({attackStamina:0}, cast {perAttack:0}): {sower.Count} thralls (expected fewer than 3)");
            Unsummon(sower);
            yield return W(1.5f);

            // 4. Deathless: the tooltip, then a thrall that outlives its lifetime.
            Rows(maxEitr, deathless, ReserveEfficiency(-0.2f));
            yield return W(0.5f);
            ErrSetBase();
            var bones = StarterStaves.TooltipLines(staff);
            Check(bones.Any(l => l.Contains("never withers")), "Deathless tooltip: " + string.Join(" | ", bones));
            // Max eitr before the cast; its drop afterwards is the eitr held by the thralls.
            var keptEitr = p.GetMaxEitr();
            yield return CastOnce(p);
            sower = Mine(p);
            var immortal = sower.FirstOrDefault();
            var mortality = immortal != null ? immortal.GetComponent<MinionLife>() : null;
            Check(immortal != null && mortality != null && mortality.Endless,
                $"Deathless: thrall {immortal != null}, endless {mortality != null && mortality.Endless}, lifetime {(mortality != null ? mortality.Life : 0f):0}");
            if (immortal != null)
            {
                var before = immortal.GetHealth();
                yield return W(20f);
                // The thrall must outlive Bone Call's 15-second lifetime without losing more than
                // 1 health, and the held eitr must match the -20% cost times the thrall count.
                Check(immortal != null && !immortal.IsDead() && immortal.GetHealth() >= before - 1f
                    && Mathf.Abs(keptEitr - p.GetMaxEitr() - saving * sower.Count) < 1f,
                    $"Deathless after 20 s (Bone Call lives 15): alive {immortal != null && !immortal.IsDead()}, health {before:0} -> {(immortal != null ? immortal.GetHealth() : 0):0}, "
                    + $"eitr held {keptEitr - p.GetMaxEitr():0.#} (expected {saving * sower.Count:0.#})");

                // 5. Taking the keystone away gives the standing thrall a fresh lifetime.
                Rows(maxEitr);
                // Rows without the deathless mod; after this wait a restarted lifetime shows
                // Elapsed under 4 seconds rather than the 20 already passed.
                yield return W(2.5f);
                Check(immortal != null && mortality != null && !mortality.Endless && mortality.Life > 1f && mortality.Elapsed < 4f,
                    $"keystone taken away: endless {mortality != null && mortality.Endless}, lifetime {(mortality != null ? mortality.Life : 0f):0} s, elapsed {(mortality != null ? mortality.Elapsed : 0f):0.#} s (expected a fresh lifetime)");
            }
            Unsummon(Mine(p));
            yield return W(1.5f);

            // 6. Dead Raiser: at Blood Magic 100 with Limit +2 the skeleton staff raises three
            // level-one skeletons, each holding its own reserve.
            p.UnequipItem(staff, false);
            // Blood Magic 100 is part of the expected raise of three level-one skeletons; it is
            // reset at the end.
            p.GetSkills().CheatRaiseSkill("bloodmagic", 100f, false);
            Rows(maxEitr, maxStamina, MinionLimit(2f));
            yield return W(0.5f);
            ErrSetBase();
            staff = Give(p, "StaffSkeleton");
            yield return Wield(p, staff, 4f);
            yield return W(1.0f);
            ErrSetBase();
            yield return CastOnce(p);
            yield return W(8.0f);
            // Raised skeletons are found by component, not through Mine, since this staff's
            // summons are looked up differently.
            var dead = Character.GetAllCharacters().Where(c => c.GetComponent<RaisedDead>() != null && c.GetComponent<MinionLife>() != null).ToList();
            var reserves = StarterStaves.ReserveOf(StarterStaves.BaseReserve("StaffSkeleton"), Progress.Current?.Stats, 1);
            var sowerNote = $"    sower: {StarterStaves.LastCount}";
            Line(sowerNote);
            var nv = dead.Select(c => c.GetComponent<ZNetView>()?.GetZDO()).Where(z => z != null).ToList();
            // When no ZDO is found, -1 is used for instances, skill factor and level, so the check
            // fails instead of passing on empty data.
            var inst = nv.Count > 0 ? nv.Max(z => z.GetInt(ZDOVars.s_maxInstances, 0)) : -1;
            var factor = nv.Count > 0 ? nv.Max(z => z.GetFloat(ZDOVars.s_randomSkillFactor, 1f)) : -1f;
            var level = dead.Count > 0 ? dead.Max(c => c.GetLevel()) : -1;
            Check(dead.Count == 3 && level == 1 && inst == 0 && Mathf.Approximately(factor, 1f)
                && Mathf.Abs(MinionReserve.Total - reserves * 3f) < 1f,
                $"Dead Raiser, Blood Magic 100, Limit +2: {dead.Count} skeletons (expected 3), level {level} (expected 1), MaxInstances {inst} (expected 0), skill factor {factor:0.##} (expected 1), "
                + $"eitr held {MinionReserve.Total:0} (expected {reserves * 3f:0})");
            foreach (var d in dead)
            {
                // Issues a command to each skeleton; the check below only requires them to stay
                // alive.
                d.GetComponent<Tameable>()?.Command(p, false);
            }
            yield return W(1.5f);
            // For a destroyed Character, Unity's overloaded null comparison returns true, so
            // destroyed skeletons are not counted.
            var stayed = dead.Count(c => c != null && !c.IsDead());
            Check(stayed == dead.Count, $"Dead Raiser follow command: {stayed}/{dead.Count} skeletons stay");

            Unsummon(dead);
            yield return W(1.5f);

            p.GetSkills().CheatResetSkill("bloodmagic");
            p.UnequipItem(staff, false);
            // Restores the value saved at the start only when the setting exists, mirroring the
            // guard that changed it.
            if (StarterStaves.VanillaSummonsSetting != null) StarterStaves.VanillaSummonsSetting.Value = keepVanilla;
            Clear(p);
            Rows();
            Line("  minions1025: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
