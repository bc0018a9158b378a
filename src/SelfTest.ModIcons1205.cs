/*
 * Runs as a coroutine that checks enemy-modifier icons across two packs, counting failed
 * expectations in a tally passed by ref to ModIcons1205Expect. It first checks the icon keys of
 * every listed modifier in both packs. It then saves the player's settings, forces the rarity
 * system and icon mode on, and spawns a modified Troll. After each pack switch it hits the troll
 * and waits before reading the badge sprite names. The saved settings are written back after the
 * troll branch, whether or not the spawn worked.
 */
using System;
using System.Collections;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private struct ModIcons1205Tally { public int bad; }

        private static void ModIcons1205Expect(bool ok, string what, ref ModIcons1205Tally tally)
        {
            if (!ok) tally.bad++;
            Line("  " + what + (ok ? "" : "  ! FAIL"));
        }

        // The sprite names of the modifier badges shown on the creature's health bar, left to right.
        private static string[] ModIcons1205Icons(Character c)
        {
            return EnemyHud.instance != null && EnemyHud.instance.m_huds.TryGetValue(c, out EnemyHud.HudData hud)
                && hud?.m_gui != null && RarityHud.DiscsOf(hud.m_gui) is Image[] discs
                ? discs.Where(d => d != null && d.gameObject.activeInHierarchy)
                    .Select(d => d.transform.GetChild(0).GetComponent<Image>())
                    .Select(i => i != null && i.enabled && i.sprite != null ? i.sprite.name : "-").ToArray()
                : Array.Empty<string>();
        }

        private static System.Collections.IEnumerator ModIcons1205Step(Player p)
        {
            ErrStart();
            ModIcons1205Tally tally = new ModIcons1205Tally();
            tally.bad = 0;
            ModIcons1205Expect(RarityHud.Pack!=null && RarityHud.Pack.DefaultValue is RarityHud.IconPack d && d==RarityHud.IconPack.New, "the default pack is New", ref tally);
            var packBefore = RarityHud.Pack.Value;
            Line("  pack in this config: "+packBefore);
            ModIcons1205Expect(L.Id("settings.mod-icons.new","?")!="?" && L.Id("settings.mod-icons.classic","?")!="?", "the pack names are text keys", ref tally);
            int newCount=0, classicCount=0, missingCount=0;
            foreach (RarityMods.Listed mod in RarityMods.All()) {
                // Both keys are resolved per modifier bit, so one modifier yields one key per pack
                // even when the two keys are the same.
                string newKey=RarityMods.IconIn(mod.Bit, RarityHud.IconPack.New), classicKey=RarityMods.IconIn(mod.Bit, RarityHud.IconPack.Classic);
                var newIcon=IconRegistry.Maybe(newKey); var classicIcon=IconRegistry.Maybe(classicKey);
                // A modifier missing either picture is counted once in missingCount and fails
                // once, with the message naming which side is missing.
                if (newIcon==null || classicIcon==null) { missingCount++; ModIcons1205Expect(false, mod.Id+": New "+newKey+" "+(newIcon!=null?"ok":"MISSING")+", Classic "+classicKey+" "+(classicIcon!=null?"ok":"MISSING"), ref tally); }
                else {
                    if (newKey.StartsWith("enemymod2:")) newCount++; else { classicCount++; Line("  "+mod.Id+": no New icon - Classic "+newKey); }
                    ModIcons1205Expect(classicKey.StartsWith("enemymod:"), mod.Id+": Classic is the old family ("+classicKey+")", ref tally);
                    // The stricter check applies only when a dedicated enemymod2 icon is
                    // registered: the New key must then be exactly that one, and its sprite name
                    // must differ from the Classic sprite.
                    if (IconRegistry.Has("enemymod2:"+mod.Id)) ModIcons1205Expect(newKey=="enemymod2:"+mod.Id && newIcon.name!=classicIcon.name, mod.Id+": New draws its own picture ("+newIcon.name+")", ref tally);
                }
            }
            Line($"  modifiers: {newCount} New, {classicCount} Classic stand-ins, {missingCount} without a picture");
            // For example, 46 New with none missing passes, while 45 New or a single missing
            // picture fails.
            ModIcons1205Expect(missingCount==0 && newCount>=46, "every modifier has a picture in both packs, the 46 New ones in use", ref tally);
            // The current values are kept here so they can be written back after the troll branch.
            bool difficultyBefore=EnemyDifficulty.SystemEnabled.Value, rollBefore=RarityRoll.Enabled.Value;
            RarityHud.Show modeBefore=RarityHud.Mode.Value;
            EnemyDifficulty.SystemEnabled.Value=true; RarityRoll.Enabled.Value=true; RarityHud.Mode.Value=RarityHud.Show.Icons;
            RarityHud.Pack.Value=RarityHud.IconPack.New;
            Clear(p); p.SetGodMode(true);
            // The troll is placed 9 units ahead of the player, facing back toward the player.
            var troll=RcSpawn("Troll", p.transform.position+p.transform.forward*9f, -p.transform.forward);
            if (troll!=null) {
                troll.SetLevel(4); yield return W(0.6f);
                RarityMods.Mod mods=RarityMods.Mod.Armored|RarityMods.Mod.Burning|RarityMods.Mod.Shocking;
                RarityMods.Set(troll, mods);
                // This is a 1-point blunt hit from the player; each pack change below is likewise
                // followed by this hit and a wait before the badges are read.
                var hit=new HitData(); hit.m_damage.m_blunt=1f; hit.SetAttacker(p); troll.Damage(hit);
                yield return W(ArenaFlat);
                string[] newIcons=ModIcons1205Icons(troll); Line("  New: "+string.Join(AgComma,newIcons));
                // Three modifiers were set, so at least three badges are expected.
                ModIcons1205Expect(newIcons.Length>=3 && newIcons.All(name=>name.StartsWith("PassiveTree.enemymod2.")), "the circles draw the New pack", ref tally);
                yield return Shot("modicons1205-new", ArenaBumpsMax);
                RarityHud.Pack.Value=RarityHud.IconPack.Classic;
                troll.Damage(hit); yield return W(1f);
                string[] classicIcons=ModIcons1205Icons(troll); Line("  Classic: "+string.Join(AgComma,classicIcons));
                // The Classic badge count must equal the New count, so a switch may not drop or
                // add badges.
                ModIcons1205Expect(classicIcons.Length==newIcons.Length && classicIcons.All(name=>name.StartsWith("PassiveTree.enemymod.")), "switched to Classic - the circles redraw with the old icons", ref tally);
                ModIcons1205Expect(RarityMods.Icon(RarityMods.Mod.Armored)=="enemymod:armored", "Classic: Icon(Armored) = enemymod:armored", ref tally);
                RarityHud.Pack.Value=RarityHud.IconPack.New;
                troll.Damage(hit); yield return W(1f);
                ModIcons1205Expect(ModIcons1205Icons(troll).All(name=>name.StartsWith("PassiveTree.enemymod2.")), "back to New - the New icons again", ref tally);
                ModIcons1205Expect(RarityMods.Icon(RarityMods.Mod.Armored)=="enemymod2:armored", "New: Icon(Armored) = enemymod2:armored", ref tally);
                ZNetScene.instance.Destroy(troll.gameObject);
            } else ModIcons1205Expect(false, "a troll spawned", ref tally);
            RarityHud.Pack.Value=packBefore;
            EnemyDifficulty.SystemEnabled.Value=difficultyBefore; RarityRoll.Enabled.Value=rollBefore; RarityHud.Mode.Value=modeBefore;
            p.SetGodMode(false);
            // Zero failed expectations prints OK; otherwise the number of failures is printed.
            Line("  modicons1205: "+(tally.bad==0 ? "OK" : tally.bad+" problem(s)"));
            Line("  errors: "+ErrStop());
        }
    }
}
