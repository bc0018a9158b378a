/*
 * Coroutine self-test that applies a fixed set of stat mods, spawns a boar in front of the player,
 * and compares the character sheet's Damage tab with what live attacks produce. With the sword it
 * reads pace, stamina, stagger and bleeding from the sheet, then holds attacks while a temporary
 * Harmony postfix on SE_PassiveTree.ModifyAttack records blows, and compares swing interval,
 * stamina, damage, stagger and the rolled bleeding chance. It then wields the bow, reopens the
 * sheet and checks the projectile, chain, pace and tooltip lines. The finally block unpatches,
 * hides the tooltip, clears the mod rows and destroys the boar. Each failed Check raises the
 * problem count reported at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Puts a set of sheet mods on the player, then checks the character sheet's numbers against
    /// live blows: first with a sword in hand, then with a bow.
    /// </summary>
    public static IEnumerator SheetLoadout2(Player p)
    {
        ErrStart();
        int bad = 0;
        // The sheet is read through Gear.Module, so the module is switched on and given a second
        // to set up before anything else runs.
        if (!Gear.Module.Enabled.Value)
        {
            Gear.Module.Enabled.Value = true;
            yield return W(1f);
        }

        Clear(p);
        List<Mod> mods = new List<Mod>();
        mods.Add(new Mod(Stat.AttackSpeedPct, 0.2f, false));
        mods.Add(new Mod(Stat.DamagePct, 0.4f, false));
        mods.Add(Scoped(Stat.StaggerPct, 0.5f, new[] { Subject.Staggering }));
        // Two bleeding build mods, one Inc and one Flat, both scoped to Bleeding through Overs;
        // the sheet's bleeding line they produce is later compared with the chance a live blow
        // rolls.
        mods.Add(new Mod(Stat.AilmentBuildPct, 1f, false) { Form = Form.Inc, Overs = new[] { Subject.Bleeding } });
        mods.Add(new Mod(Stat.AilmentBuildPct, 0.2f, false) { Form = Form.Flat, Overs = new[] { Subject.Bleeding } });
        mods.Add(Scoped(Stat.CostPct, -0.2f, new[] { Subject.Swords }));
        mods.Add(Scoped(Stat.AreaPct, 0.25f, new[] { Subject.Melee }));
        // One extra projectile plus a 50% chance of another should show on the sheet as "+1 · 50%"
        // and average 1.5 additional shots in the bow check.
        mods.Add(new Mod(Stat.ExtraProjectiles, 1f, false));
        mods.Add(new Mod(Stat.AdditionalProjectileChance, 0.5f, false));
        mods.Add(new Mod(Stat.ProjectileChain, 1f, false));

        Character target = null;
        // UnpatchSelf removes only patches made under this Harmony id, so the test can patch and
        // unpatch without touching other patches.
        Harmony harmony = new Harmony("pov.selftest.sheetloadout2");
        try
        {
            Rows(mods.ToArray());
            yield return W(0.4f);

            ItemDrop.ItemData sword = Give(p, "SwordIron");
            ItemDrop.ItemData bow = Give(p, "BowFineWood");
            Give(p, "ArrowWood");
            Progress.Current.RecomputeStats();
            yield return W(0.3f);

            StatSet stats = Progress.Current.Stats;
            Vector3 forward = p.transform.forward;
            // The boar is placed 1.6 units ahead and turned by -forward to face the player; its
            // health is raised to 1e6 so the attack loop cannot kill it.
            target = RcSpawn("Boar", p.transform.position + forward * 1.6f, -forward);
            if (target != null)
            {
                target.SetMaxHealth(1e+06f);
                target.SetHealth(1e+06f);
                Calm(new List<Character> { target });
            }
            yield return Wield(p, sword, 4f);
            yield return W(0.5f);

            InventoryGui inv = InventoryGui.instance;
            inv.Show(null, 1);
            yield return W(1.5f);

            Gear.Sheet sheet = Gear.Module.CurrentSheet;
            Check(sheet != null && sheet.Alive, "equipment window open", ref bad);
            // This early exit is still inside the try, so the finally block cleans up before the
            // coroutine ends.
            if (sheet == null)
            {
                Line("  sheetloadout2: " + (bad != 0 ? bad.ToString() + " problem(s)" : "OK"));
                Line("  errors: " + ErrStop());
                yield break;
            }
            sheet.LayerButton(true).onClick.Invoke();
            sheet.CharTabButtonOf(2).onClick.Invoke();
            yield return W(0.8f);

            var view = sheet.StatsSheet;
            view.SelectTab("Damage");
            view.ForceRefresh(p);
            yield return W(0.3f);

            Attack swing = sword.m_shared.m_attack;
            Line("  probe: " + SwingClips.Describe(swing) + ", bow " + SwingClips.Describe(bow.m_shared.m_attack)
                + ", fists " + SwingClips.Describe(p.m_unarmedWeapon?.m_itemData?.m_shared?.m_attack));
            // guessed is true when the swing time could not be measured; together with a "~"
            // prefix on the sheet's pace, the check demands both come from the animator.
            float swingTime = Preview.Swing(sword, stats, out bool guessed, null);
            string pace = Shown(view, "auto:AttackSpeedPct");
            Check(!guessed && !pace.StartsWith("~") && SwingClips.Interval(swing) > 0f,
                string.Format("sword: the pace {0} is read from the animator (swing {1:0.###} s, guessed {2})", pace, swingTime, guessed), ref bad);
            UI.CharacterSheet.Hand hand = UI.CharacterSheet.Hand.Of(p, stats);
            // factor is the speed multiplier for this swing; later the expected interval is the
            // clip interval divided by it, e.g. 1.2 s / 1.2 = 1.0 s.
            float factor = Effects.SwingFactor(p, stats, sword, hand.Profile, hand.Profile.Combat, false, false, Slams.IsSlam(swing), swing.m_harvest);
            float sheetStamina = 0f;
            // TryParse leaves 0 when the shown text is not a plain invariant number, so odd text
            // fails the later comparison instead of throwing.
            float.TryParse(Shown(view, "auto:CostPct:Swords"), NumberStyles.Float, CultureInfo.InvariantCulture, out sheetStamina);
            float sheetStagger = 0f;
            float.TryParse(Shown(view, "auto:AilmentBuildPct:Staggering"), NumberStyles.Float, CultureInfo.InvariantCulture, out sheetStagger);
            string sheetBleed = Shown(view, "auto:AilmentBuildPct:Bleeding");
            Line("  sheet with the sword: pace " + pace
                + ", damage " + Shown(view, "auto:DamagePct")
                + ", stagger " + Shown(view, "auto:AilmentBuildPct:Staggering")
                + ", bleeding " + sheetBleed
                + ", stamina " + Shown(view, "auto:CostPct:Swords")
                + ", melee area " + Shown(view, "auto:AreaPct:Melee"));
            yield return HoverShot(view, "auto:AilmentBuildPct:Bleeding", "sheetloadout2-sword");

            inv.Hide();
            yield return W(0.6f);

            if (target != null)
                Face(p, target);
            // CaptureBlowPostfix adds to liveBlows while the patch is active; clearing first keeps
            // only blows from this loop.
            liveBlows.Clear();
            harmony.Patch(AccessTools.Method(typeof(SE_PassiveTree), "ModifyAttack"),
                postfix: new HarmonyMethod(typeof(SelfTest), "CaptureBlowPostfix"));
            List<float> starts = new List<float>();
            Attack seen = null;
            float liveStamina = -1f;
            float began = Time.time;
            // Slot 2 is reset to -1 so a positive value afterwards proves a blow rolled during
            // this loop; it is the slot compared with the bleeding line.
            AilmentGauges.LastChance[2] = -1f;
            // Runs until 7 starts are recorded or 8 seconds pass, whichever is first.
            while (Time.time - began < 8f && starts.Count < 7)
            {
                // Keeping the queue timer at 0.5 each frame keeps the next attack queued so the
                // chain continues without pauses.
                p.m_queuedAttackTimer = 0.5f;
                if (!p.InAttack())
                    p.StartAttack(null, false);
                if (p.m_currentAttack != null && p.m_currentAttack != seen)
                {
                    // A new attack within 0.2 s of the last recorded start replaces that start, so
                    // one swing is not counted as two.
                    if (starts.Count > 0 && Time.time - starts[starts.Count - 1] < 0.2f)
                        starts.RemoveAt(starts.Count - 1);
                    seen = p.m_currentAttack;
                    starts.Add(Time.time);
                    // Stamina is taken from the first captured attack only.
                    if (liveStamina < 0f)
                        liveStamina = seen.GetAttackStamina();
                }
                yield return null;
            }
            p.m_queuedAttackTimer = 0f;
            yield return W(1f);

            harmony.UnpatchSelf();
            int chain = Mathf.Max(1, swing.m_attackChainLevels);
            // Average time per blow over one full chain; with a chain of 3 and starts at 0, 0.9,
            // 1.8, 2.7 s this is 2.7 / 3 = 0.9 s. Too few starts give -1, which fails the check.
            float live = starts.Count <= chain ? -1f : (starts[chain] - starts[0]) / chain;
            // Forget and a fresh Interval call re-probe the sword so Marks in the log line belong
            // to this swing.
            SwingClips.Forget();
            SwingClips.Interval(swing);
            Line("  probe marks: " + string.Join(AgComma, SwingClips.Marks.Select(MarkText))
                + "; live starts: " + string.Join(AgComma, starts.Select(t => SinceFirst(starts, t))));
            // The 0.05 floor keeps a zero or tiny factor from blowing up the division.
            float expected = SwingClips.Interval(swing) / Mathf.Max(0.05f, factor);
            Check(live > 0f && Mathf.Abs(live - expected) / expected < 0.05f,
                string.Format("sword held: {0} starts, a blow every {1:0.###} s live, the probe says {2:0.###} s (factor ×{3:0.##})", starts.Count, live, expected, factor), ref bad);
            Check(Mathf.Abs(liveStamina - sheetStamina) < 0.06f,
                string.Format("sword: stamina of a live attack {0:0.##} = the sheet's {1:0.##}", liveStamina, sheetStamina), ref bad);
            LiveBlow blow = liveBlows.FirstOrDefault(IsMeleeBlow);
            if (blow != null)
            {
                HitData shown = Effects.DryBlow(p, sword, null, stats, blow.Skill, true);
                float liveSum = Sum(blow.Damage);
                float shownSum = Sum(shown.m_damage);
                // Tolerance is the larger of 0.05 or 0.2% of the live sum, e.g. 0.2 for a
                // 100-damage blow.
                Check(Mathf.Abs(liveSum - shownSum) <= Mathf.Max(0.05f, liveSum * 0.002f),
                    string.Format("sword: a live blow {0:0.##} (skill ×{1:0.###}) = the shown blow {2:0.##}", liveSum, blow.Skill, shownSum), ref bad);
                // Stagger is total stagger damage times the blow's stagger multiplier; the sheet's
                // value is only logged, not checked.
                float liveStagger = blow.Damage.GetTotalStaggerDamage() * blow.Stagger;
                float shownStagger = shown.m_damage.GetTotalStaggerDamage() * shown.m_staggerMultiplier;
                Check(Mathf.Abs(liveStagger - shownStagger) <= Mathf.Max(0.05f, liveStagger * 0.002f),
                    string.Format("sword: live stagger {0:0.##} = shown {1:0.##}; the sheet's (skill centre) {2:0.##}", liveStagger, shownStagger, sheetStagger), ref bad);
            }
            else
            {
                Check(false, string.Format("no live melee blow captured ({0} blows)", liveBlows.Count), ref bad);
            }
            float rolled = AilmentGauges.LastChance[2];
            // The sheet text must equal the rolled chance passed through ChanceText exactly, so
            // formatting differences count as a failure.
            Check(rolled > 0f && sheetBleed == ChanceText(rolled),
                string.Format("sword: bleeding chance on the sheet {0}, a live blow rolled {1:0.###}", sheetBleed, rolled), ref bad);
            yield return Wield(p, bow, 4f);
            yield return W(0.4f);

            inv.Show(null, 1);
            yield return W(ArenaFlat);

            // The sheet is fetched again after reopening the inventory rather than reusing the
            // reference from before Hide.
            sheet = Gear.Module.CurrentSheet;
            sheet.LayerButton(true).onClick.Invoke();
            sheet.CharTabButtonOf(2).onClick.Invoke();
            yield return W(0.6f);

            view = sheet.StatsSheet;
            view.SelectTab("Damage");
            view.ForceRefresh(p);
            yield return W(0.3f);

            float shots = 0f;
            // 600 samples; the average must land within 0.1 of 1.5 for the check to pass.
            for (int x = 0; x < 600; x++)
                shots += ProjectileMods.AdditionalShots(WeaponKind.Bows, stats, null);
            string extra = Shown(view, "auto:ExtraProjectiles");
            string chainText = Shown(view, "auto:ProjectileChain");
            Check(extra == "+1 · 50%" && Mathf.Abs(shots / 600f - 1.5f) < 0.1f,
                string.Format("bow: additional projectiles on the sheet {0}; the shot rolls {1:0.##} on average over {2}", extra, shots / 600f, 600), ref bad);
            Check(chainText == "+1", "bow: chain " + chainText, ref bad);
            Check(!Shown(view, "auto:AttackSpeedPct").StartsWith("~"),
                "bow: pace " + Shown(view, "auto:AttackSpeedPct") + " (" + SwingClips.Describe(bow.m_shared.m_attack) + ")", ref bad);
            Check(ShownTip(view, "auto:AilmentBuildPct:Bleeding").Length > 0,
                "bow: bleeding line " + Shown(view, "auto:AilmentBuildPct:Bleeding") + " / " + ShownTip(view, "auto:AilmentBuildPct:Bleeding"), ref bad);
            string areaTip = ShownTip(view, "auto:AreaPct:Melee");
            string notHeld = L.Id("charsheet.loadout.not-held", "Only {0}. In hand now: {1}.");
            // Only the text before the first placeholder is compared, so the check holds whatever
            // fills {0} and {1}.
            Check(areaTip.Contains(notHeld.Split('{')[0].Trim()),
                "bow: the melee area line keeps its modifiers: " + Shown(view, "auto:AreaPct:Melee"), ref bad);
            yield return HoverShot(view, "auto:ExtraProjectiles", "sheetloadout2-bow");

            inv.Hide();
            yield return W(0.4f);
        }
        finally
        {
            // Covers paths that leave the try before the unpatch after the attack loop, so the
            // capture postfix does not stay on ModifyAttack.
            harmony.UnpatchSelf();
            UITooltip.HideTooltip();
            // An empty set of rows removes the test's mods from the player.
            Rows(Array.Empty<Mod>());
            if (target != null)
                ZNetScene.instance.Destroy(target.gameObject);
        }

        // Reached only after the try completes normally; the early exit reports on its own.
        Line("  sheetloadout2: " + (bad != 0 ? bad.ToString() + " problem(s)" : "OK"));
        Line("  errors: " + ErrStop());
    }
}
