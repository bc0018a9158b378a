/*
 * Runs two in-game test coroutines. The first patches Character.Damage and Player.SetControls with
 * Harmony for its whole run. For each row it resets the player, equips a staff or bomb, and spawns
 * a high-health dummy straight ahead. It then holds attack for 25 steps and keeps aiming for 50
 * more before it compares msHits with the row's minimum. The second removes the start key from the
 * player's shown-tutorial set and checks the raven text on a first spawn and on a second one; the
 * finally block restores the set.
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
    /// Staffs and bombs held against a dummy: each must land at least its minimum of hits.
    private static IEnumerator MultiStaffStep(Player p)
    {
        ErrStart();
        var bad = 0;
        // The Harmony id belongs only to this step, so UnpatchSelf at the end removes just these
        // two patches.
        var h = new HarmonyLib.Harmony("pov.selftest.multistaff");
        h.Patch(
            AccessTools.Method(typeof(Character), nameof(Character.Damage)),
            prefix: new HarmonyMethod(typeof(SelfTest), nameof(MsCount))
        );
        // Priority.Last makes this prefix run after any other prefixes on SetControls.
        h.Patch(
            AccessTools.Method(typeof(Player), nameof(Player.SetControls)),
            prefix: new HarmonyMethod(typeof(SelfTest), nameof(F18Ctl)) { priority = Priority.Last }
        );
        // m_attackHold is private, so it is written through reflection on every tick of the hold
        // loop.
        var attackHold = AccessTools.Field(typeof(Player), "m_attackHold");
        // Dropping y and normalizing keeps the dummy level with the player. For example, forward
        // (0, 0.6, 0.8) becomes (0, 0, 1), so a 7 m row puts the dummy 7 m away rather than 5.6 m
        // out and 4.2 m up.
        var aim = p.transform.forward;
        aim.y = 0;
        aim.Normalize();
        Rows(
            new Mod(Stat.MaxEitrFlat, 2000) { Form = Form.Flat },
            new Mod(Stat.MaxStaminaFlat, 500) { Form = Form.Flat }
        );
        yield return W(0.5f);
        (string Staff, float ExtraProj, int Minimum, float Dist)[] rows =
        [
            ("StaffLightning", 0, 3, 3f),
            ("StaffLightning", 0, 1, 7f),
            ("PT_StaffStorm", 0, 3, 7f),
            ("StaffClusterbomb", 0, 2, 7f),
            ("BombBile", 2, 3, 7f),
            ("BombOoze", 2, 3, 7f),
        ];
        // Each row holds an item prefab name, the extra projectiles, the minimum hits and the
        // distance in metres.
        foreach (var (staff, extraProj, minimum, dist) in rows)
        {
            Clear(p);
            yield return W(ArenaBumpsMax); // settle what the former case left behind
            // The mods are set again for every row because each row brings its own
            // ExtraProjectiles value: +2 for the bombs and 0 for the staffs.
            Rows(
                new Mod(Stat.MaxEitrFlat, 2000) { Form = Form.Flat },
                new Mod(Stat.MaxStaminaFlat, 500) { Form = Form.Flat },
                new Mod(Stat.ExtraProjectiles, extraProj) { Form = Form.Flat }
            );
            yield return W(0.4f);
            var it = Give(p, staff);
            // A missing item skips the row without raising bad.
            if (it is null)
            {
                Line("  " + staff + ": no item, skipped");
                continue;
            }
            // Only names that start with Bomb get a stack of 20.
            if (staff.StartsWith("Bomb"))
                it.m_stack = 20;
            yield return Wield(p, it, 4);
            yield return W(1f);
            Effects.RecomputeFood(p);
            // Eitr and stamina are refilled after RecomputeFood, so each row starts full.
            p.AddEitr(9999f);
            p.AddStamina(9999f);
            var rs = Implicits.Rows(it);
            // shotgun is used only in the check message.
            var shotgun = Progress.Current?.Stats?.Has(Stat.VolleyShotgun) == true;
            // Only one dummy exists at a time, and bvDummy is also destroyed after the loop.
            if (bvDummy is not null)
                ZNetScene.instance.Destroy(bvDummy.gameObject);
            // The dummy is turned to face back along -aim, toward the player.
            bvDummy = GhostDummy(p.transform.position + aim * dist, -aim);
            bvDummy.SetMaxHealth(1e6f);
            bvDummy.SetHealth(1e6f);
            yield return W(0.8f);
            // The eye-to-centre direction is worked out once, then applied again on every step of
            // both loops.
            var to = (bvDummy.GetCenterPoint() - p.GetEyePoint()).normalized;
            p.transform.rotation = Quaternion.LookRotation(aim);
            p.SetLookDir(to, 0);
            msHits = 0; // before the first swing: bolts may land during the hold
            f18Hold = true;
            for (float t = 0; t < 2.5f; t += 0.1f)
            {
                p.SetLookDir(to, 0);
                attackHold.SetValue(p, true);
                yield return W(0.1f);
            }
            f18Hold = false;
            attackHold.SetValue(p, false);
            // This second window lets shots that are still in flight land before msHits is read.
            for (float t = 0; t < 5f; t += 0.1f)
            {
                p.SetLookDir(to, 0);
                yield return W(0.1f);
            }
            Check(
                msHits >= minimum,
                $"{staff} at {dist:0} m: implicit [{string.Join(AgComma, rs.ConvertAll(r => r.Def.Id))}], "
                    + $"Shotgun active {shotgun}, extra projectiles +{extraProj:0}: {msHits} hits on the dummy (expected at least {minimum})",
                ref bad
            );
        }
        h.UnpatchSelf();
        if (bvDummy is not null)
            ZNetScene.instance.Destroy(bvDummy.gameObject);
        Clear(p);
        Rows(Array.Empty<Mod>());
        Line($"  multistaff: {(bad == 0 ? "OK" : bad + " problem(s)")}");
        Line("  errors: " + ErrStop());
    }

    /// Munin brings the start text once; a later spawn brings none.
    private static IEnumerator Munin1206Step(Player p)
    {
        ErrStart();
        acBad = 0;
        // This is the player's live set, so changes to it alter the player; hadMuninPart keeps the
        // original membership for the finally block.
        var shown = (HashSet<string>)AccessTools.Field(typeof(Player), "m_shownTutorials").GetValue(p);
        var hadMuninPart = shown.Contains("pt_munin_start");
        try
        {
            // Removing both the key and any queued text makes the first spawn behave as if the
            // text had never been heard.
            shown.Remove("pt_munin_start");
            Raven.m_tempTexts.RemoveAll(t => t.m_key == "pt_munin_start");
            Hugin.OnSpawned(p);
            // If nothing with the key turns up within the limit of 15, txt is null and both checks
            // below fail.
            yield return Until(() => Raven.m_tempTexts.Any(t => t.m_key == "pt_munin_start"), 15);
            var txt = Raven.m_tempTexts.FirstOrDefault(t => t.m_key == "pt_munin_start");
            Ac(
                txt is not null && txt.m_munin,
                $"a character in the world: Munin (the white raven) brings the start text - queued {txt != null}, white {txt?.m_munin}"
            );
            Ac(
                txt is not null
                    && !string.IsNullOrEmpty(txt.m_text)
                    && txt.m_text.Contains(L.Id("ui.oath.name", "Oath Witness")),
                $"the text names the Oath Witness: «{txt?.m_text}»"
            );
            // Clearing the first text and marking the key as seen means the second spawn tests
            // only the seen path.
            Raven.m_tempTexts.RemoveAll(t => t.m_key == "pt_munin_start");
            p.SetSeenTutorial("pt_munin_start");
            Hugin.OnSpawned(p); // the second visit must find nothing
            yield return W(6);
            Ac(
                !Raven.m_tempTexts.Any(t => t.m_key == "pt_munin_start"),
                "heard once: the next spawn brings no raven"
            );
        }
        finally
        {
            // The tutorial set goes back to its state before the step, whatever the checks found.
            Raven.m_tempTexts.RemoveAll(t => t.m_key == "pt_munin_start");
            if (hadMuninPart)
                shown.Add("pt_munin_start");
            else
                shown.Remove("pt_munin_start");
        }
        // acBad is zeroed at the start, so the summary counts failures from this step only.
        Line($"  munin1206: {(acBad == 0 ? "OK" : acBad + " FAIL(s)")}; errors: " + ErrStop());
    }
}
