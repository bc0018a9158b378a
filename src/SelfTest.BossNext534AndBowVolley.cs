/*
 * Two in-game coroutine checks. BossNext534Step forces difficulty, rarity rolls and icon HUD mode
 * on, spawns a level-2 Eikthyr and gives it two modifiers. It then checks that the boss HUD's
 * modifier icon row sits fully below its health bars, and restores the four settings. BowVolley
 * patches Player.SetControls and Character.Damage with Harmony and arms the player with a bow and
 * arrows. It fires three fully drawn shots at a ghost dummy at 3 m and 10 m, with and without two
 * extra arrows, compares the averages, writes the log to Out when set, and quits the application.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree;

/// <summary>Hidden in-game regression checks for the C# part of the project.</summary>
public static partial class SelfTest
{
    /// <summary>
    /// Each failed Check adds to bad and prints a FAIL line; ErrStart and ErrStop bracket the run,
    /// and the error report comes last.
    /// </summary>
    private static IEnumerator BossNext534Step(Player p)
    {
        ErrStart();
        int bad = 0;
        void Check(bool ok, string what)
        {
            if (ok) return;
            bad++;
            Line("  FAIL " + what);
        }

        // The current values of the four settings are kept here and written back after the boss is
        // destroyed.
        bool difficultyWas = EnemyDifficulty.SystemEnabled.Value;
        bool rarityWas = RarityRoll.Enabled.Value;
        RarityHud.Show hudWas = RarityHud.Mode.Value;
        string modsOffWas = BossStars.ModsOff.Value;
        EnemyDifficulty.SystemEnabled.Value = true;
        RarityRoll.Enabled.Value = true;
        RarityHud.Mode.Value = RarityHud.Show.Icons;
        BossStars.ModsOff.Value = "";
        Character boss = RcSpawn("Eikthyr", p.transform.position + p.transform.forward * 6f, -p.transform.forward);
        boss.SetLevel(2);
        yield return W(0.6f);

        RarityMods.Set(boss, RarityMods.Mod.Burning | RarityMods.Mod.Shocking);
        Check(RarityMods.On(boss) == (RarityMods.Mod.Burning | RarityMods.Mod.Shocking), "t1856 two real boss modifiers enabled in icon mode");
        HitData hit = new HitData();
        hit.m_damage.m_blunt = 1f;
        hit.SetAttacker(p);
        // A one-point blunt hit from the player comes before the one-second wait, after which the
        // boss is looked up in EnemyHud.m_huds.
        boss.Damage(hit);
        yield return W(1f);

        if (EnemyHud.instance.m_huds.TryGetValue(boss, out EnemyHud.HudData hud))
        {
            RectTransform row = FindDeep(hud.m_gui.transform, "PT_RarityModifiers") as RectTransform;
            Check(row != null, "t1856 actual boss modifier row exists");
            if (row != null)
            {
                Vector3[] corners = new Vector3[4];
                // barBottom starts at positive infinity and drops to the lowest world-space y of
                // any active health bar corner; missing or inactive bars are skipped.
                float barBottom = float.PositiveInfinity;
                foreach (GuiBar bar in new[] { hud.m_healthFast, hud.m_healthSlow, hud.m_healthFastFriendly })
                {
                    RectTransform rect = bar?.transform as RectTransform;
                    if (rect == null || !rect.gameObject.activeInHierarchy) continue;
                    rect.GetWorldCorners(corners);
                    foreach (Vector3 corner in corners)
                        barBottom = Mathf.Min(barBottom, corner.y);
                }

                Image[] icons = row.GetComponentsInChildren<Image>()
                    .Where(i => i.enabled && i.gameObject.activeInHierarchy)
                    .ToArray();
                // At least two visible icons are required, one per modifier set above, and every
                // corner of every icon must be strictly below barBottom. For example, bars
                // spanning y 500 to 520 give barBottom 500: an icon corner at 498 passes, one at
                // 500 fails.
                bool below = icons.Length >= 2;
                foreach (Image icon in icons)
                {
                    icon.rectTransform.GetWorldCorners(corners);
                    foreach (Vector3 corner in corners)
                        below &= corner.y < barBottom;
                }
                Check(below, "t1856 every actual boss icon lies below every health bar");
                yield return Shot("boss-modifiers", 0.2f);
            }
        }
        else
        {
            Check(false, "t1856 actual boss HUD created");
        }

        ZNetScene.instance.Destroy(boss.gameObject);
        EnemyDifficulty.SystemEnabled.Value = difficultyWas;
        RarityRoll.Enabled.Value = rarityWas;
        RarityHud.Mode.Value = hudWas;
        BossStars.ModsOff.Value = modsOffWas;
        Line("  bossnext534: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }

    private static IEnumerator BowVolley(Player p)
    {
        var sb = new StringBuilder();
        void Say(string s)
        {
            sb.AppendLine(s);
            Line(s);
        }

        int fails = 0;
        // God mode is attempted and any exception is ignored.
        try { p.SetGodMode(true); } catch { }
        nt = new StringBuilder();
        yield return ToArena(p);

        Player player = Player.m_localPlayer;
        var harmony = new Harmony("pov.selftest.bowvolley");
        // F18Ctl becomes a prefix on SetControls at priority 0, and BvCount a prefix on
        // Character.Damage; both stay active until UnpatchSelf at the end.
        harmony.Patch(AccessTools.Method(typeof(Player), "SetControls"), new HarmonyMethod(typeof(SelfTest), "F18Ctl") { priority = 0 });
        harmony.Patch(AccessTools.Method(typeof(Character), "Damage"), new HarmonyMethod(typeof(SelfTest), "BvCount"));
        // m_attackHold is set through reflection to hold and release the attack.
        FieldInfo attackHold = AccessTools.Field(typeof(Player), "m_attackHold");
        try { Clear(player); } catch { }
        ItemDrop.ItemData bow = Give(player, "BowFineWood");
        player.GetInventory().AddItem("ArrowWood", 200, 1, 0, 0L, "", false, false);
        yield return Wield(player, bow, 4f);

        Vector3 forward = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
        // Indexed as results[extra, range, metric]. Extra 0 has no bonus and 1 has +2 flat
        // ExtraArrows. Range 0 is 3 m and 1 is 10 m. Metric 0 is average hits per shot and 1 is
        // average health lost per shot.
        float[,,] results = new float[2, 2, 2];
        for (int extra = 0; extra < 2; extra++)
        {
            if (extra == 0)
                Rows(Array.Empty<Mod>());
            else
                Rows(new[] { new Mod(Stat.ExtraArrows, 2f, false) { Form = Form.Flat } });
            yield return new WaitForSecondsRealtime(0.5f);

            for (int range = 0; range < 2; range++)
            {
                float distance = range == 0 ? 3f : 10f;
                if (bvDummy != null)
                    ZNetScene.instance.Destroy(bvDummy.gameObject);
                // A fresh dummy is placed for each range along the horizontal forward, facing back
                // at the player.
                bvDummy = GhostDummy(player.transform.position + forward * distance, -forward);
                yield return new WaitForSecondsRealtime(0.8f);

                int hits = 0;
                float damage = 0f;
                for (int shot = 0; shot < 3; shot++)
                {
                    // The aim runs from the eye to the dummy's centre while the body faces the
                    // horizontal forward.
                    Vector3 aim = (bvDummy.GetCenterPoint() - player.GetEyePoint()).normalized;
                    player.transform.rotation = Quaternion.LookRotation(forward);
                    player.SetLookDir(aim, 0f);
                    player.AddStamina(999f);
                    bvHits = 0;
                    float healthBefore = bvDummy.GetHealth();
                    float start = Time.time;
                    // The hold is reapplied every fixed update until the draw reaches 99.9% or 8
                    // seconds pass; clearing the hold afterwards releases the shot.
                    while (Time.time - start < 8f)
                    {
                        player.SetLookDir(aim, 0f);
                        attackHold.SetValue(player, true);
                        f18Hold = true;
                        if (player.GetAttackDrawPercentage() >= 0.999f) break;
                        yield return new WaitForFixedUpdate();
                    }
                    attackHold.SetValue(player, false);
                    f18Hold = false;
                    // After the shot, 1.5 s passes before bvHits and the dummy's health drop are
                    // added to the totals.
                    yield return new WaitForSecondsRealtime(1.5f);
                    hits += bvHits;
                    damage += healthBefore - bvDummy.GetHealth();
                }

                results[extra, range, 0] = hits / 3f;
                results[extra, range, 1] = damage / 3f;
                Say(string.Format("  +{0} arrows at {1} m: {2:0.0} arrows on target, {3:0.0} health per shot",
                    extra * 2, distance, results[extra, range, 0], results[extra, range, 1]));
            }
        }

        // A pass needs more than 2.5 hits per shot at 3 m with +2 arrows, and more than 2.5 times
        // the single-arrow damage. For example, 10 health per single shot and 28 per volley gives
        // 2.8x, a pass; 24 gives 2.4x, a fail.
        bool ok = results[1, 0, 0] > 2.5f && results[1, 0, 1] > results[0, 0, 1] * 2.5f;
        if (!ok) fails++;
        // Mathf.Max keeps the ratio finite when a single arrow did no damage.
        Say(string.Format("bow +2 arrows at 3 m: {0:0.00}x the damage of one arrow (expected about 3) -> {1}",
            results[1, 0, 1] / Mathf.Max(0.01f, results[0, 0, 1]), ok ? "PASS" : "FAIL"));
        // Cleanup removes the patches, clears the hold flag, destroys the dummy and empties the
        // modifier rows.
        harmony.UnpatchSelf();
        f18Hold = false;
        if (bvDummy != null)
            ZNetScene.instance.Destroy(bvDummy.gameObject);
        Rows(Array.Empty<Mod>());
        Say(fails == 0 ? "ALL PASS" : fails + " FAIL");
        // The log file is written only when Out is non-empty, then the game quits after one
        // second.
        if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, sb.ToString());
        yield return new WaitForSecondsRealtime(1f);
        Application.Quit();
    }
}
