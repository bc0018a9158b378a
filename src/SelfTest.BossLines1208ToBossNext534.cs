/*
 * Runs two in-game checks as coroutines on a live player, each counting failed assertions and
 * logged errors between an ErrStart and ErrStop pair. The first compares the old and current boss
 * sigil tables, builds gear with sigils set in old and new ways, then wears each piece in turn and
 * reads the resulting stats or damage splits against expected numbers. The second switches on
 * enemy scaling, rarity and icon mode, spawns a boss with two modifiers and measures whether every
 * modifier icon sits below every health bar in its HUD. Each check restores what it changed and
 * prints one summary line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Loot;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Checks boss sigil lines across table versions 1 and 3 and what worn gear gives. Each
        /// piece is equipped, read after a short wait, and unequipped before the next, so every
        /// read sees only one sigil item.
        /// </summary>
        private static IEnumerator BossLines1208Step(Player p)
        {
            ErrStart();
            // Only Ac adds to acBad, so resetting it here makes the final line count just this
            // step's failures.
            acBad = 0;

            // Strips the player's gear and stat rows first, so the numbers read later come only
            // from items this step equips.
            Clear(p);
            Rows();
            yield return W(0.2f);

            // Every other sigil kind keeps its line and its values.
            LootCatalog.Ensure();
            var elem = new[] {
                "PT_SigilOfFire", "PT_SigilOfFrost", "PT_SigilOfLightning", "PT_SigilOfPoison", "PT_SigilOfSpirit"
            };
            var kinds = new HashSet<string>();
            foreach (var id in elem) foreach (var l in BossSigils.LinesOf(id))
                foreach (var m in BossSigils.ModsOf(l, 1f).Concat(BossSigils.LocalModsOf(l, 1f)))
                    kinds.Add(KindOf(m));

            // Only sigils that ItemSockets.IsBoss accepts are kept, and Distinct collapses a sigil
            // with several slot lines to one entry, so the count of 12 is per sigil.
            var bosses = BossSigils.Lines.Select(l => l.Sigil).Distinct().Where(s => ItemSockets.IsBoss(s)).ToList();
            // The argument is the table version, as in the LineFor calls below: version 1 must
            // still hold elemental-kind boss lines and version 3 none.
            var oldE = Elemental(1);
            var nowE = Elemental(3);
            Ac(bosses.Count == 12, bosses.Count + " boss sigils");
            Ac(oldE.Count > 0, "the old table had boss lines of elemental kinds: " + string.Join(AgComma, oldE));
            Ac(nowE.Count == 0, "the current table has none: " + (nowE.Count == 0 ? "-" : string.Join(AgComma, nowE)));
            // Table versions kept: no sigil gained or lost a line from 08.12.
            foreach (var s in bosses) foreach (var slot in BossSigils.Order)
            {
                // LineFor is asked per sigil and per slot in both versions, so a slot that is
                // empty in one version and filled in the other fails.
                var oldL = BossSigils.LineFor(s, slot, 1);
                var nowL = BossSigils.LineFor(s, slot, 3);
                // Identical line objects are skipped silently. A changed line is printed as old
                // text and new text with line breaks flattened to " / ", but it is not a failure.
                if ((oldL == null) != (nowL == null))
                    Ac(false, s + " " + slot + ": a slot lost or gained a line (" + (oldL?.Id) + " -> " + (nowL?.Id) + ")");
                else if (oldL != null && (object)oldL != nowL)
                    Line("  " + s + " " + slot + ": " + Plain(BossSigils.Text(oldL, 1f, false)).Replace("\n", " / ")
                        + "  ->  " + Plain(BossSigils.Text(nowL, 1f, false)).Replace("\n", " / "));
            }

            // A helmet snapshot: the set line (none before, the new one after) and the read.
            var helmetOld = Make("HelmetBronze", "PT_SigilFrostWing");
            // Three helmets: one with the bare sigil id, one with a staged id already in socket
            // form, and one left empty so the new setting path can fill it.
            var helmetVersioned = Make("HelmetBronze", "PT_SigilFrostWing#Undying");
            var helmet = Make("HelmetBronze", null);
            // Insert is given the item id with an underscore stage. The check below expects the
            // stored entry to become the "#" stage form plus the current table version, e.g.
            // "PT_SigilFrostWing#Undying#3".
            bool setNew = ItemSockets.Insert(helmet, "PT_SigilFrostWing_Undying");
            string staged = ItemSockets.Contents(helmet)[0];
            Ac(NameOf(helmetOld) == "frost-wing.helmet", "a sigil set before the stages reads the old line: " + NameOf(helmetOld));
            Ac(NameOf(helmetVersioned) == "frost-wing.helmet", "a staged sigil set before 08.12 reads the old line: " + NameOf(helmetVersioned));
            Ac(setNew && staged == "PT_SigilFrostWing#Undying#" + 3
                && NameOf(helmet) == "frost-wing.helmet.v2",
                "a new setting carries the table version (" + staged + ") and reads the new line: " + NameOf(helmet));
            // The versioned entry must still decode to the Undying stage power and to the same
            // staged item id that IdOf builds, so the appended version must not break stage
            // parsing.
            Ac(SigilStages.InSocket(staged) == SigilStages.Of(BossEssences.Stage.Undying)
                && SigilStages.ItemOf(staged) == SigilStages.IdOf("PT_SigilFrostWing", BossEssences.Stage.Undying),
                "the versioned entry keeps its stage: power " + SigilStages.InSocket(staged)
                + ", item " + SigilStages.ItemOf(staged) + ", name " + ItemSockets.NameOf(staged));

            // The rarity card and the setting hover read the new line.
            string helmLabel = BossSigils.SlotName(BossSigils.Slot.Helmet);
            // Describe returns key and value pairs, and the helmet line is picked by a key
            // containing the slot label. If no key matches, the default pair's null value falls
            // back to "".
            string afterCard = BossSigils.Describe("PT_SigilFrostWing_Undying", false, false).FirstOrDefault(kv => kv.Key.Contains(helmLabel)).Value ?? "";
            string afterHover = BossSigils.Describe("PT_SigilFrostWing#Undying", false, true).FirstOrDefault(kv => kv.Key.Contains(helmLabel)).Value ?? "";
            Ac(afterCard.Contains("effect of chill") && afterHover.Contains("build-up"), "the sigil's card shows the new line (" + Plain(afterCard) + "), the hover of a set old one the old (" + Plain(afterHover) + ")");

            // Worn: the old line gives its old numbers, the new line its new ones.
            yield return Wield(p, helmetVersioned, 4f);
            yield return W(0.4f);
            // Mod reads the chill build-up and effect rows. The old line must give 0.5 build-up
            // and no effect.
            float oldBuild = Mod(Stat.AilmentBuildPct, Subject.Chill), oldEff = Mod(Stat.AilmentEffectPct, Subject.Chill);
            Ac(Mathf.Abs(oldBuild - 0.5f) < 0.001f && Mathf.Abs(oldEff) < 0.001f, "worn old helmet keeps its numbers: chill build-up " + oldBuild.ToString("0.###") + " (want 0.5), chill effect " + oldEff.ToString("0.###"));
            p.UnequipItem(helmetVersioned, true);
            yield return W(0.2f);
            yield return Wield(p, helmet, 4f);
            yield return W(0.4f);
            float newBuild = Mod(Stat.AilmentBuildPct, Subject.Chill);
            // The new line's chill effect is read through ElementalBonuses.ReadInc instead of Mod
            // and must equal ArenaBumpsMax. Duration must be 0.2 and build-up 0.
            float newEff = ElementalBonuses.ReadInc(p, Stat.AilmentEffectPct, Subject.Chill);
            float newDur = Mod(Stat.AilmentDurationPct, Subject.Chill);
            Ac(Mathf.Abs(newBuild) < 0.001f && Mathf.Abs(newEff - ArenaBumpsMax) < 0.001f && Mathf.Abs(newDur - 0.2f) < 0.001f,
                "worn new helmet (Moder): chill effect " + newEff.ToString("0.###")
                + " (0.30), chill duration " + newDur.ToString("0.###") + " (0.20), build-up " + newBuild.ToString("0.###") + " (0)");
            p.UnequipItem(helmet, true);
            yield return W(0.2f);

            // The same cape without a sigil, then with the Eikthyr sigil: the absolutes.
            var capeBog = Make("CapeDeerHide", null);
            yield return Wield(p, capeBog, 4f);
            yield return W(0.4f);
            float bogRes = Mod(Stat.ResistancePct, Subject.Lightning), bogArea = Mod(Stat.AreaPct, Subject.Aura);
            float bogRecoup = Mod(Stat.Recoup, Subject.Lightning);
            p.UnequipItem(capeBog, true);
            yield return W(0.2f);

            var capeEik = MakeSet("CapeDeerHide", "PT_SigilFirstStorm");
            yield return Wield(p, capeEik, 4f);
            yield return W(0.4f);
            float eikRes = Mod(Stat.ResistancePct, Subject.Lightning);
            float eikArea = Mod(Stat.AreaPct, Subject.Aura);
            float eikRecoup = Mod(Stat.Recoup, Subject.Lightning);
            // The sigil must add 0.085 lightning recoup and 0.15 aura area and leave lightning
            // resistance unchanged. For example, a baseline area of 0.1 must read 0.25 with the
            // sigil.
            Ac(Mathf.Abs(eikRecoup - bogRecoup - 0.085f) < 0.001f && Mathf.Abs(eikRes - bogRes) < 0.001f && Mathf.Abs(eikArea - bogArea - 0.15f) < 0.001f,
                "Eikthyr cape (against the same cape without the sigil): lightning recovered +" + (eikRecoup - bogRecoup).ToString("0.###") + " (0.085), aura area +" + (eikArea - bogArea).ToString("0.###") + " (0.15), lightning resistance +" + (eikRes - bogRes).ToString("0.###") + " (0)");
            p.UnequipItem(capeEik, true);
            yield return W(0.2f);

            // The Eikthyr helmet: the absolute shock effect.
            float shockBase = ShockAilment.EffectInc(p, null);
            var eikHat = MakeSet("HelmetBronze", "PT_SigilFirstStorm");
            yield return Wield(p, eikHat, 4f);
            yield return W(0.4f);
            float shockNow = ShockAilment.EffectInc(p, null);
            Ac(Mathf.Abs(shockNow - shockBase - 0.28f) < 0.001f && Mathf.Abs(Mod(Stat.AilmentBuildPct, Subject.Shock)) < 0.001f,
                "Eikthyr helmet: shock effect " + shockBase.ToString("0.###") + " -> " + shockNow.ToString("0.###")
                + " (+0.28), shock build-up " + Mod(Stat.AilmentBuildPct, Subject.Shock).ToString("0.###") + " (0)");
            p.UnequipItem(eikHat, true);
            yield return W(0.2f);

            // Bonemass shield: damage taken falls with the wearer's health.
            var shield = MakeSet("ShieldWood", "PT_SigilGraveMire");
            yield return Wield(p, shield, 4f);
            yield return W(0.4f);
            // Health is set to full, then to 20%, and damage taken is read after a wait each time.
            // The low reading must sit 0.12 × the shield's slot multiplier below the full one;
            // with a multiplier of 1, 0.05 becomes -0.07.
            p.SetHealth(p.GetMaxHealth());
            yield return W(0.6f);
            float dtFull = Progress.Current.Stats.Get(Stat.DamageTakenPct);
            p.SetHealth(p.GetMaxHealth() * 0.2f);
            yield return W(0.6f);
            float dtLow = Progress.Current.Stats.Get(Stat.DamageTakenPct);
            // Restores full health after the low-health reading, so the later checks start from
            // full health.
            p.SetHealth(p.GetMaxHealth());
            float gmShield = LootRoller.SlotMult(ItemTags.Of(shield));
            Ac(Mathf.Abs(dtLow - dtFull + 0.12f * gmShield) < 0.001f && Mathf.Abs(Mod(Stat.ResistancePct, Subject.Poison)) < 0.001f,
                "Bonemass shield: damage taken " + dtFull.ToString("0.###") + " on full health, " + dtLow.ToString("0.###") + " on low (-0.12 x" + gmShield + "), poison resistance " + Mod(Stat.ResistancePct, Subject.Poison).ToString("0.###") + " (0)");
            p.UnequipItem(shield, true);
            yield return W(0.2f);

            // Yagluth chest: 15% of what is left of a hit, taken as a further fire hit.
            var chest = MakeSet("ArmorBronzeChest", "PT_SigilAshenCrown");
            yield return Wield(p, chest, 4f);
            yield return W(0.4f);
            // A pure 100 blunt hit goes through ConvertTaken with the worn chest's stats and must
            // come out as 85 blunt plus 15 fire. The maximum fire resistance row must stay 0.
            var dmg = new HitData.DamageTypes { m_blunt = 100f };
            UniqueOps.ConvertTaken(ref dmg, Progress.Current.Stats);
            Ac(Mathf.Abs(dmg.m_fire - 15f) < 0.05f && Mathf.Abs(dmg.m_blunt - 85f) < 0.05f && Mathf.Abs(Mod(Stat.ResistanceCap, Subject.Fire)) < 0.001f,
                "Yagluth chest: a 100 blunt hit taken as " + dmg.m_blunt.ToString("0.#") + " blunt + " + dmg.m_fire.ToString("0.#") + " fire (85 + 15), maximum fire resistance row " + Mod(Stat.ResistanceCap, Subject.Fire).ToString("0.###") + " (0)");
            p.UnequipItem(chest, true);
            yield return W(0.2f);

            // Yagluth sword: 7.5% x slot multiplier of a hit's physical, added as local fire.
            var pristine = Give(p, "SwordIron");
            pristine.GetDamage();
            var sword = MakeSet("SwordIron", "PT_SigilAshenCrown");
            var hdSword = sword.GetDamage();
            // LocalGains works on the sword's own damage, passed by ref. Slot 3 of the returned
            // array is read as the fire gain, and a null array counts as no gain.
            float[] gSword = ItemAffixes.LocalGains(sword, ref hdSword);
            float physSword = hdSword.m_blunt + hdSword.m_slash + hdSword.m_pierce, fireSword = gSword != null ? gSword[3] : 0f;
            float gm1 = LootRoller.SlotMult(ItemTags.Of(sword));
            // A one-handed sword must have slot multiplier 0.70, so it gains 7.5% × 0.70 = 5.25%
            // of its physical damage as fire; 100 physical gives 5.25 fire.
            Ac(physSword > 0f && Mathf.Abs(gm1 - 0.70f) < 0.001f
                && Mathf.Abs(fireSword - physSword * 0.075f * gm1) < 0.05f,
                "Yagluth sword (one-handed x" + gm1 + "): a hit gains " + fireSword.ToString("0.##") + " fire from " + physSword.ToString("0.#") + " physical (7.5% x grip)");
            // Two-handed: larger multiplier.
            var axe = MakeSet("Battleaxe", "PT_SigilAshenCrown");
            // The battleaxe check runs only when MakeSet returns an item. Its multiplier of 1.50
            // gives 7.5% × 1.50 = 11.25%.
            if (axe != null)
            {
                var hd2 = axe.GetDamage();
                float[] g2 = ItemAffixes.LocalGains(axe, ref hd2);
                float phys2 = hd2.m_blunt + hd2.m_slash + hd2.m_pierce;
                float gm2 = LootRoller.SlotMult(ItemTags.Of(axe));
                Ac(Mathf.Abs(gm2 - 1.50f) < 0.001f && g2 != null && Mathf.Abs(g2[3] - phys2 * 0.075f * 1.50f) < 0.05f,
                    "Yagluth battleaxe (two-handed x" + gm2 + "): +" + (g2 != null ? g2[3] : 0f).ToString("0.##") + " fire from " + phys2.ToString("0.#") + " physical (11.25%)");
            }
            // The set before the change keeps its old line.
            var swordOld = Make("SwordIron", "PT_SigilAshenCrown#Raging");
            var hdOld = swordOld.GetDamage();
            float[] gOld = ItemAffixes.LocalGains(swordOld, ref hdOld);
            // An entry set under the old table must add no local fire; either a null gains array
            // or a near-zero slot 3 passes.
            Ac(gOld == null || gOld[3] < 0.001f,
                "an Ashen Crown set into a sword before reads its old weapon line (no extra fire): " + (gOld != null ? gOld[3] : 0f).ToString());
            // Raging fire sigil: 15 x 0.85 when set before, 37 x the stage power when set now.
            var fireSwordOld = Make("SwordIron", "PT_SigilOfFire#Raging");
            var fireSwordNew = Make("SwordIron", null);
            ItemSockets.Insert(fireSwordNew, "PT_SigilOfFire_Raging");
            // FirePct must give 15 × 0.85 = 0.1275 for the fire sigil set before, and 0.37 × the
            // Raging stage power when set now.
            float oldFire = FirePct(fireSwordOld);
            float newFire = FirePct(fireSwordNew);
            Ac(Mathf.Abs(oldFire - 0.1275f) < 0.001f && Mathf.Abs(newFire - 0.37f * SigilStages.Of(BossEssences.Stage.Raging)) < 0.001f,
                "Raging fire sigil: set before " + (oldFire * 100f).ToString("0.##") + "% (15 x 0.85), set now " + (newFire * 100f).ToString("0.##") + "% (37 x " + SigilStages.Of(BossEssences.Stage.Raging) + ")");
            yield return Wield(p, sword, 4f);
            yield return W(0.4f);
            // The sword's own sigil is a local weapon row: the character gets no fire increase
            // of it, whatever the affix is worth.
            Ac(Mathf.Abs(Mod(Stat.DamagePct, Subject.Fire, Subject.VsBurning)) < 0.001f,
                "Yagluth sword gives the character no fire damage increase: " + Mod(Stat.DamagePct, Subject.Fire, Subject.VsBurning).ToString("0.###"));
            p.UnequipItem(sword, true);
            yield return W(0.2f);

            // Fader chest: 10% more fire damage while burning.
            var lf = MakeSet("ArmorBronzeChest", "PT_SigilLastFlame");
            yield return Wield(p, lf, 4f);
            yield return W(0.4f);
            // MulOf reads a multiplier, not an increase: it must be 1 before burning and 1.10
            // while burning. The additive fire row must stay 0.
            float fireNotBurning = Progress.Current.Stats.MulOf(Stat.DamagePct, Subjects.Of(Subject.Fire).Slotted());
            // Burning is added directly, and after a wait its presence is confirmed, so a failed
            // application shows as burning False rather than a wrong number.
            p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectBurning, true, 0, 0f, -1);
            yield return W(0.8f);
            bool burning = p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning);
            float fireBurning = Progress.Current.Stats.MulOf(Stat.DamagePct, Subjects.Of(Subject.Fire).Slotted());
            // Burning is removed before the check so it cannot carry over into the closing
            // cleanup.
            p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
            Ac(burning && Mathf.Abs(fireNotBurning - 1f) < 0.001f && Mathf.Abs(fireBurning - 1.10f) < 0.001f
                && Mathf.Abs(Mod(Stat.DamagePct, Subject.Fire)) < 0.001f,
                "Fader chest: fire damage ×" + fireNotBurning.ToString("0.###") + " not burning, ×" + fireBurning.ToString("0.###")
                + " burning (×1.10), burning " + burning + ", increased fire " + Mod(Stat.DamagePct, Subject.Fire).ToString("0.###") + " (0)");
            p.UnequipItem(lf, true);
            // Clears gear and rows again, so later steps start from the same empty state as this
            // one.
            Clear(p);
            Rows();
            yield return W(0.1f);

            // Prints OK or the failure count, followed by whatever ErrStop collected.
            Line("  bosslines1208: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        // Proves the actual dynamic boss HUD keeps its
        // persistent boss modifier row physically under the health bars.
        private static IEnumerator BossNext534Step(Player p)
        {
            // Records four config values before forcing them on, so the restore block at the end
            // can put the user's settings back.
            ErrStart();
            var R = new RcResult();
            bool oldNormalScaling = EnemyDifficulty.SystemEnabled.Value;
            bool oldRare = RarityRoll.Enabled.Value;
            RarityHud.Show oldRarityMode = RarityHud.Mode.Value;
            string oldDeny = BossStars.ModsOff.Value;
            EnemyDifficulty.SystemEnabled.Value = true;
            RarityRoll.Enabled.Value = true;
            RarityHud.Mode.Value = RarityHud.Show.Icons;
            // An empty deny list leaves no boss modifier switched off, so both modifiers set below
            // can show.
            BossStars.ModsOff.Value = "";
            // Spawns the boss six units in front of the player, facing the player, and waits
            // before setting its modifiers.
            Character boss = RcSpawn("Eikthyr",
                p.transform.position + p.transform.forward * 6f, -p.transform.forward);
            boss.SetLevel(2);
            yield return W(0.6f);
            RarityMods.Set(boss, RarityMods.Mod.Burning | RarityMods.Mod.Shocking);
            // Need reports through R, and R.bad gives the problem count in the summary.
            Need(RarityMods.On(boss) == (RarityMods.Mod.Burning | RarityMods.Mod.Shocking),
                "t1856 two real boss modifiers enabled in icon mode", ref R);
            // A 1-point blunt hit credited to the player, followed by a one-second wait, comes
            // before the boss's entry in EnemyHud's table is looked up.
            var hit = new HitData();
            hit.m_damage.m_blunt = 1f;
            hit.SetAttacker(p);
            boss.Damage(hit);
            yield return W(1f);
            if (EnemyHud.instance.m_huds.TryGetValue(boss, out EnemyHud.HudData hud))
            {
                RectTransform row = FindDeep(hud.m_gui.transform, "PT_RarityModifiers") as RectTransform;
                Need(row != null, "t1856 actual boss modifier row exists", ref R);
                if (row != null)
                {
                    var corners = new Vector3[4];
                    // Starts at positive infinity and drops to the lowest world-space corner among
                    // the active health bars; inactive or missing bars are skipped.
                    float barBottom = float.PositiveInfinity;
                    foreach (GuiBar bar in new[] { hud.m_healthFast, hud.m_healthSlow, hud.m_healthFastFriendly })
                    {
                        RectTransform tr = bar?.transform as RectTransform;
                        if (tr == null || !tr.gameObject.activeInHierarchy)
                            continue;
                        tr.GetWorldCorners(corners);
                        foreach (Vector3 corner in corners)
                            barBottom = Mathf.Min(barBottom, corner.y);
                    }
                    UnityEngine.UI.Image[] icons = row.GetComponentsInChildren<UnityEngine.UI.Image>()
                        .Where(i => i.enabled && i.gameObject.activeInHierarchy).ToArray();
                    // At least two icons are required, one per modifier set above, so an empty or
                    // partial row cannot pass.
                    bool strictlyBelow = icons.Length >= 2;
                    foreach (UnityEngine.UI.Image icon in icons)
                    {
                        icon.rectTransform.GetWorldCorners(corners);
                        foreach (Vector3 corner in corners)
                            strictlyBelow &= corner.y < barBottom;
                    }
                    Need(strictlyBelow, "t1856 every actual boss icon lies below every health bar", ref R);
                    yield return Shot("boss-modifiers", 0.2f);
                }
            }
            else Need(false, "t1856 actual boss HUD created", ref R);
            // Destroys the boss and restores the four saved settings before reporting, whether the
            // HUD checks passed or not.
            ZNetScene.instance.Destroy(boss.gameObject);
            EnemyDifficulty.SystemEnabled.Value = oldNormalScaling;
            RarityRoll.Enabled.Value = oldRare;
            RarityHud.Mode.Value = oldRarityMode;
            BossStars.ModsOff.Value = oldDeny;
            Line("  bossnext534: " + (R.bad == 0 ? "OK" : R.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
