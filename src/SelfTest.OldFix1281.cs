/*
 * A coroutine self-test that runs three checks in turn on a live player and logs each result.
 * First it checks charged-attack source cooldowns (jump, crit, dodge, perfect dodge) and their
 * tooltip lines. Then it checks whether the Native Bait mod lets ocean bait draw Perch to a
 * fishing float. Last it checks the text and font size of a minimap area-level label. Failures add
 * to state.bad, either through Check1281 or directly, and mods installed with Rows are cleared
 * after each section. Error capture starts before the outer try and is stopped either at the
 * summary line or by the outer finally.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Waits on both frames and real time, so it must run as a Unity coroutine. The state local is
    /// set up from default and then has its fields assigned, so it is a struct, and Check1281
    /// updates it through ref.
    /// </summary>
    private static IEnumerator Fix1281(Player p)
    {
        Fix1281State state = default;
        state.p = p;
        ErrStart();
        bool errStopped = false;
        try
        {
        state.bad = 0;
        // Installs charge-next-attack mods on dodge and on crit for the cooldown checks. The inner
        // finally replaces them with an empty set.
        Rows(new Mod[]
        {
            OnEvent(Stat.ChargeNextAttack, 1f, Trigger.Dodge, Array.Empty<Subject>()),
            OnEvent(Stat.ChargeNextAttack, 1f, Trigger.Crit, Array.Empty<Subject>())
        });
        try
        {
            float jumpCooldown = ChargedAttacks.SourceCooldownOf(Trigger.Jump);
            float critCooldown = ChargedAttacks.SourceCooldownOf(Trigger.Crit);
            // Expects a jump cooldown of 2 s and a crit cooldown of 0.2 s, within 0.01. The shared
            // charge.cooldown tunable is only printed for diagnosis and is not checked.
            Check1281(Mathf.Abs(jumpCooldown - 2f) < 0.01f && Mathf.Abs(critCooldown - 0.2f) < 0.01f, string.Format("t1281 cooldown table: jump {0:0.##} s, crit {1:0.##} s, shared knob {2:0.##} s (expected 2, 0.2)", jumpCooldown, critCooldown, Tunables.Of("charge.cooldown")), ref state);

            // Each sub-check starts with ResetForTest so a cooldown left by the previous one
            // cannot refuse its first grant. The pattern is grant, spend, then grant again at
            // once: the second grant must be refused while the source cooldown runs, and about 2 s
            // must still be left.
            ChargedAttacks.ResetForTest();
            ChargedAttacks.GrantFrom(Trigger.Jump);
            bool jumpFirst = ChargedAttacks.Ready;
            ChargedAttacks.SpendForTest();
            ChargedAttacks.GrantFrom(Trigger.Jump);
            bool jumpAgain = ChargedAttacks.Ready;
            float jumpLeft = ChargedAttacks.SourceLeft(Trigger.Jump);
            Check1281(jumpFirst && !jumpAgain && jumpLeft > 1.5f, string.Format("t1281 jump: first {0}, again at once {1} (left {2:0.00} s) (expected True, False, ~2 s)", jumpFirst, jumpAgain, jumpLeft), ref state);
            ChargedAttacks.SpendForTest();

            ChargedAttacks.ResetForTest();
            ChargedAttacks.GrantFrom(Trigger.Crit);
            bool critFirst = ChargedAttacks.Ready;
            ChargedAttacks.SpendForTest();
            ChargedAttacks.GrantFrom(Trigger.Crit);
            bool critAgain = ChargedAttacks.Ready;
            float critLeft = ChargedAttacks.SourceLeft(Trigger.Crit);
            double critStart = Time.timeAsDouble;
            // Waits 0.25 s, which is longer than the 0.2 s crit cooldown, so the third crit grant
            // should succeed. The real elapsed time is printed because WaitForSeconds can
            // overshoot.
            yield return new WaitForSeconds(0.25f);

            ChargedAttacks.GrantFrom(Trigger.Crit);
            bool critLater = ChargedAttacks.Ready;
            ChargedAttacks.SpendForTest();
            Check1281(critFirst && !critAgain && critLater, string.Format("t1281 crit: first {0}, again at once {1} (left {2:0.00} s), after {3:0.00} s {4} (expected True, False, True)", critFirst, critAgain, critLeft, Time.timeAsDouble - critStart, critLater), ref state);

            // Shows that cooldowns are kept per source: the 2 s jump cooldown is running, yet a
            // crit grant 0.25 s later must still make a charge ready.
            ChargedAttacks.ResetForTest();
            ChargedAttacks.GrantFrom(Trigger.Jump);
            ChargedAttacks.SpendForTest();
            yield return new WaitForSeconds(0.25f);

            ChargedAttacks.GrantFrom(Trigger.Crit);
            bool critAfterJump = ChargedAttacks.Ready;
            ChargedAttacks.SpendForTest();
            Check1281(critAfterJump, string.Format("t1281 crit 0.25 s after a jump charge: {0} (expected True)", critAfterJump), ref state);

            ChargedAttacks.ResetForTest();
            ChargedAttacks.GrantFrom(Trigger.Dodge);
            bool dodgeFirst = ChargedAttacks.Ready;
            ChargedAttacks.SpendForTest();
            ChargedAttacks.GrantFrom(Trigger.Dodge);
            bool dodgeAgain = ChargedAttacks.Ready;
            float dodgeLeft = ChargedAttacks.SourceLeft(Trigger.Dodge);
            // Clears the flag and calls the private hit-while-dodging RPC through reflection, with
            // a sender of 0. A charge should come from this perfect dodge even though the dodge
            // cooldown is active. The flag is cleared again afterwards so the player is not left
            // marked as hit.
            p.m_beenHitWhileDodging = false;
            AccessTools.Method(typeof(Player), "RPC_HitWhileDodging").Invoke(p, new object[] { 0L });
            bool perfectDodge = ChargedAttacks.Ready;
            ChargedAttacks.SpendForTest();
            p.m_beenHitWhileDodging = false;
            Check1281(dodgeFirst && !dodgeAgain && dodgeLeft > 1.5f && perfectDodge, string.Format("t1281 dodge: first {0}, roll again at once {1} (left {2:0.00} s), perfect dodge during the cooldown {3} [{4}] (expected True, False, ~2 s, True)", dodgeFirst, dodgeAgain, dodgeLeft, perfectDodge, ChargedAttacks.LastPerfectDodge), ref state);

            string critText = MasteryPresentation.ChargeLine(OnEvent(Stat.ChargeNextAttack, 1f, Trigger.Crit, Array.Empty<Subject>()));
            string dodgeText = MasteryPresentation.ChargeLine(OnEvent(Stat.ChargeNextAttack, 1f, Trigger.Dodge, Array.Empty<Subject>()));
            string parryText = MasteryPresentation.ChargeLine(OnEvent(Stat.ChargeNextAttack, 1f, Trigger.Parry, Array.Empty<Subject>()));
            string jumpText = MasteryPresentation.ChargeLine(OnEvent(Stat.ChargeNextAttack, 1f, Trigger.Jump, Array.Empty<Subject>()));
            // Accepts both '.' and ',' in the crit line, so the check passes under locales that
            // use a comma as the decimal separator. The dodge line must also be longer than the
            // parry line.
            Check1281((critText.Contains("0.2") || critText.Contains("0,2")) && parryText.Contains("2") && jumpText.Contains("2") && dodgeText.Contains("2") && dodgeText.Length > parryText.Length, "t1281 texts: crit «" + critText + "», parry «" + parryText + "», jump «" + jumpText + "», dodge «" + dodgeText + "»", ref state);
        }
        finally
        {
            // Also runs if the coroutine is disposed while suspended at a yield inside the try, so
            // charges, the status icon and the mods are always reset.
            ChargedAttacks.ResetForTest();
            TimedStatus.Hide("ChargedAttack");
            Rows(Array.Empty<Mod>());
        }

        // Starts the fishing section with an emptied inventory, a rod and 10 ocean bait. Fish1 and
        // Fish8 are logged as Perch and Coral Cod, and the float comes from the rod's attack
        // projectile.
        Clear(p);
        ItemDrop.ItemData rod = Give(p, "FishingRod");
        p.GetInventory().AddItem("FishingBaitOcean", 10, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
        Fish perch = ZNetScene.instance.GetPrefab("Fish1")?.GetComponent<Fish>();
        Fish coralCod = ZNetScene.instance.GetPrefab("Fish8")?.GetComponent<Fish>();
        GameObject floatPrefab = rod?.m_shared?.m_attack?.m_attackProjectile;
        // If any prerequisite is missing, counts one failure and skips the whole fishing section.
        if (rod == null || perch == null || coralCod == null || floatPrefab == null)
        {
            state.bad++;
            Line(string.Format("  ! FAIL t1282 setup: rod {0}, Fish1 {1}, Fish8 {2}, float {3}", rod != null, perch != null, coralCod != null, floatPrefab != null));
        }
        else
        {
            Line("  t1282 Perch takes: " + BaitsOf1281(perch) + "; Coral Cod takes: " + BaitsOf1281(coralCod));
            // Logs which classes prefix Fish.TestBate, so the log shows which patches sit on the
            // bait test.
            Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(Fish), "TestBate"));
            Line(string.Format("  t1282 Fish.TestBate prefixes {0} [{1}]", patches == null ? 0 : patches.Prefixes.Count, patches == null ? "" : string.Join(AgComma, patches.Prefixes.Select(x => x.PatchMethod.DeclaringType?.FullName))));
            yield return Wield(p, rod, 4f);

            // Uses the registered network prefab with the same name when there is one, and the
            // rod's projectile object otherwise.
            GameObject floatSource = ZNetScene.instance.GetPrefab(floatPrefab.name) ?? floatPrefab;
            // Each array has two slots: index 0 is the pass without the mod and index 1 is the
            // pass with it.
            int[] perchBites = new int[2];
            int[] codBites = new int[2];
            bool[] free = new bool[2];
            bool[] hasZdo = new bool[2];
            for (int pass = 0; pass < 2; pass++)
            {
                bool withPerk = pass == 1;
                if (withPerk)
                {
                    Rows(new Mod[] { new Mod(Stat.NativeBait, 1f, false) });
                }
                else
                {
                    Rows(Array.Empty<Mod>());
                }
                // Leaves one frame between changing the mods and building the float.
                yield return null;

                // Removes a float left over from the previous pass or from a real cast, so
                // FindFloat1281 later finds only the new one.
                FishingFloat oldFloat = FindFloat1281(ref state);
                if (oldFloat != null)
                {
                    ZNetScene.instance.Destroy(oldFloat.gameObject);
                }
                int baitBefore = p.GetInventory().CountItems("$item_fishingbait_ocean", -1, true);
                string how = "instantiated";
                // Spawns the float 4 m in front of the player and 1 m up.
                GameObject floatObject = UnityEngine.Object.Instantiate(floatSource, p.transform.position + p.transform.forward * 4f + Vector3.up, Quaternion.identity);
                if (!floatObject.activeSelf)
                {
                    floatObject.SetActive(true);
                }
                FishingFloat fishingFloat = floatObject.GetComponent<FishingFloat>();
                // Takes the bait that CastBait picks for this rod, or failing that the ammo item
                // of the rod's ammo type.
                ItemDrop.ItemData bait = CraftFisher.CastBait(p, rod) ?? p.GetInventory().GetAmmoItem(rod.m_shared.m_ammoType, null);
                // Set-up needs a networked float and a bait. Without them it falls back to a real
                // cast and polls every 0.1 s, for up to 2.5 s, until a float appears.
                if (fishingFloat != null && fishingFloat.m_nview != null && fishingFloat.m_nview.GetZDO() != null && bait != null)
                {
                    fishingFloat.Setup(p, Vector3.zero, 0f, null, rod, bait);
                }
                else
                {
                    Line(string.Format("  t1282 {0} perk: instantiated float has no ZDO (float {1}, view {2}) - casting the rod", withPerk ? "with" : "without", fishingFloat != null, (fishingFloat != null ? fishingFloat.m_nview : null) != null));
                    ZNetScene.instance.Destroy(floatObject);
                    how = "cast";
                    p.StartAttack(null, false);
                    float deadline = Time.time + 2.5f;
                    fishingFloat = null;
                    while (fishingFloat == null && Time.time < deadline)
                    {
                        yield return new WaitForSeconds(0.1f);
                        fishingFloat = FindFloat1281(ref state);
                    }
                    floatObject = fishingFloat != null ? fishingFloat.gameObject : null;
                }

                ZDO zdo = fishingFloat != null ? fishingFloat.m_nview?.GetZDO() : null;
                hasZdo[pass] = zdo != null;
                free[pass] = CraftFisher.Free(fishingFloat);
                if (zdo != null)
                {
                    // Runs 40 bite tests per fish. A nonzero count shows the fish will take this
                    // float's bait.
                    for (int i = 0; i < 40; i++)
                    {
                        if (CraftFisher.Bites(perch, fishingFloat))
                        {
                            perchBites[pass]++;
                        }
                        if (CraftFisher.Bites(coralCod, fishingFloat))
                        {
                            codBites[pass]++;
                        }
                    }
                }
                // Bait counts before and after are logged, which shows whether building or casting
                // the float used up any ocean bait.
                int baitAfter = p.GetInventory().CountItems("$item_fishingbait_ocean", -1, true);
                Line(string.Format("  t1282 {0} Native Bait ({1}): zdo {2}, float bait «{3}», free {4}, ocean bait in bag {5} -> {6}; Perch bites {7}/40, Coral Cod bites {8}/40", withPerk ? "with" : "without", how, zdo != null, fishingFloat?.GetBait(), free[pass], baitBefore, baitAfter, perchBites[pass], codBites[pass]));
                if (floatObject != null)
                {
                    ZNetScene.instance.Destroy(floatObject);
                }
            }
            Line(string.Format("  t1282 read at cast: NativeBait {0:0.##}, rod skill {1}, ammo type «{2}», fish rod {3}", Progress.Current?.Stats?.Get(Stat.NativeBait), rod.m_shared.m_skillType, rod.m_shared.m_ammoType, ProjectileMods.IsFishingRod(null, rod)));
            // Passes only if both passes got a ZDO. Without the mod the float must not be free and
            // Perch must never bite; with the mod it must be free and both fish must bite at least
            // once. Coral Cod bites without the mod are logged but not checked.
            Check1281(hasZdo[0] && hasZdo[1] && !free[0] && perchBites[0] == 0 && free[1] && perchBites[1] > 0 && codBites[1] > 0, string.Format("t1282 only ocean bait in the bag: without Native Bait free {0}, Perch {1}/40; with it free {2}, Perch {3}/40, Coral Cod {4}/40 (expected False 0; True >0 >0)", free[0], perchBites[0], free[1], perchBites[1], codBites[1]), ref state);
        }

        Rows(Array.Empty<Mod>());
        Clear(p);

        // Accepts either the English or the Russian form of the level-12 label.
        string areaText = XpPenaltyLabel.AreaText(12);
        Check1281(areaText == "Lvl 12" || areaText == "Ур. 12", "t1285 minimap label text «" + areaText + "» (expected «Lvl 12» or «Ур. 12»)", ref state);
        // Polls every frame for up to 3 s until the label object has been built.
        float labelDeadline = Time.time + 3f;
        while (XpPenaltyLabel.AreaLabel == null && Time.time < labelDeadline)
        {
            yield return null;
        }
        TMP_Text label = XpPenaltyLabel.AreaLabel;
        TMP_Text biomeName = Minimap.instance?.m_biomeNameSmall;
        if (label == null || biomeName == null)
        {
            state.bad++;
            Line(string.Format("  ! FAIL t1285 label not built (label {0}, biome {1})", label != null, biomeName != null));
        }
        else
        {
            // Requires autosizing off and a font size equal to AreaFontSize of the biome name's
            // size, within 0.01, and also strictly smaller than that size.
            Check1281(!label.enableAutoSizing && Mathf.Abs(label.fontSize - XpPenaltyLabel.AreaFontSize(biomeName.fontSize)) < 0.01f && label.fontSize < biomeName.fontSize, string.Format("t1285 minimap label «{0}» font {1:0.#} vs biome name {2:0.#}, autosize {3} (expected {4:0.#}, smaller, False)", label.text, label.fontSize, biomeName.fontSize, label.enableAutoSizing, XpPenaltyLabel.AreaFontSize(biomeName.fontSize)), ref state);
        }
        Line("  fix1281: " + (state.bad == 0 ? "OK" : state.bad + " problem(s)"));
        // Set before ErrStop, so the outer finally never calls it a second time, even if this call
        // throws.
        errStopped = true;
        Line("  errors: " + ErrStop());
        }
        finally
        {
            // Stops the error capture if the run ended before the summary line.
            if (!errStopped)
            {
                ErrStop();
            }
        }
    }
}
