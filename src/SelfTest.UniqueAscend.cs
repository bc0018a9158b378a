/*
 * Runs in-game checks from a static partial class whose fields are state shared by hook methods
 * and test steps. The damage hooks record only while u24Rec is set. Projectiles owned by the local
 * player are logged by name. A splinter's hit raises a depth counter that its end hook lowers, and
 * the local player's damaging hits on u24Target are kept only inside that window. UniqueAscendStep
 * is a coroutine that gives each unique, checks its land, then applies brands and compares numbers
 * before and after.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gear;
using PassiveTree.Loot;
using UnityEngine;
using UnityEngine.UI;
namespace PassiveTree
{
    /// <summary>Scripted scenario tests in an arena. Pilots the player, drives the tree, checks numbers.</summary>
    public static partial class SelfTest
    {
        /// <summary>
        /// Count of failed checks in the current step; the step reports OK only when it is still
        /// zero at the end.
        /// </summary>
        private static int acBad;
        private const string AgComma = ", ";
        // The key and the name that stand for "no attacker" or "no tag" in the damage tallies.
        private const string AgNone = "none";
        // The damage pilot: its target, the hits, the projectiles born and the splinter depth.
        private static Character u24Target; private static bool u24Rec;
        private static readonly List<(float dmg, bool proj)> u24Hits = new List<(float, bool)>();
        private static readonly List<string> u24Born = new List<string>();
        /// <summary>
        /// Nesting depth of splinter hits now running; above zero means a hit being recorded comes
        /// from a splinter.
        /// </summary>
        private static int u24Splinter;
        /// <summary>
        /// Counts the local player's damaging hits on the target that land while no splinter hit is
        /// running.
        /// </summary>
        private static int u24Other;
        private static void U24Damage(Character __instance, HitData hit)
        {
            // Goes on only while recording, when the victim is the target and the attacker is the
            // local player.
            if (!u24Rec || __instance == null || __instance != u24Target || hit == null || hit.GetAttacker() != Player.m_localPlayer) { return; }
            if (hit.GetTotalDamage() <= 0f) { return; }
            if (u24Splinter == 0) { u24Other++; return; } // a hit that is the pilot's, but not a splinter's
            u24Hits.Add((hit.GetTotalDamage(), CriticalHits.IsProjectile(hit)));
        }
        private static void U24OnHit(Projectile __instance, out bool __state)
        {
            // The name test is case-sensitive and matches any name that contains the word. __state
            // carries the decision to the end hook, so the depth goes down only when this call
            // raised it.
            __state = u24Rec && __instance != null && __instance.name.Contains("splinter");
            if (__state) { u24Splinter++; }
        }
        private static void U24OnHitEnd(bool __state) { if (__state) { u24Splinter--; } }
        /// <summary>
        /// While recording, returning false skips the original under Harmony and pins the result to
        /// 0.5, so recorded damage does not follow the player's own factor; otherwise the original
        /// runs.
        /// </summary>
        private static bool U24SkillFactor(ref float __result) { if (!u24Rec) { return true; } __result = 0.5f; return false; }
        private static void U24Setup(Projectile __instance, Character owner)
        {
            // Only projectiles whose owner is the local player are logged, and only while
            // recording.
            if (!u24Rec || __instance == null || owner != Player.m_localPlayer) { return; }
            u24Born.Add(__instance.name);
        }
        /// <summary>The Unique side of Item Ascension: each unique is of its level's land, and on an identified unique a lower brand is refused while a higher one raises its base numbers, keeping it unique with its rows.</summary>
        private static IEnumerator UniqueAscendStep(Player p)
        {
            ErrStart(); acBad = 0;
            Clear(p); Rows(Array.Empty<Mod>());
            yield return ToArena(p);
            Inventory inv = p.GetInventory();
            // Each unique is of the land of its own level.
            foreach (UniqueGear.Def d in UniqueGear.All.ToList())
            {
                // Waits one frame after giving the item before reading its land.
                ItemDrop.ItemData it = GiveRaw(p, d.Id); yield return null;
                if (it == null) { Ac(false, d.Id + ": no item"); continue; }
                Heightmap.Biome want = BiomeLevels.BiomeAt(d.Level);
                Ac(ItemAscension.BiomeOf(it) == want, $"{d.Id} L{d.Level} is of its level's land: {ItemAscension.BiomeOf(it)}");
                inv.RemoveItem(it);
            }
            // A lower and a higher brand on the same unique: the higher one climbs the item's numbers.
            foreach ((string id, string low, string high) in new[] { ("PT_Unique_Sword", "PT_BrandEikthyr", "PT_BrandFader"), ("PT_Unique_MageBody", "PT_BrandElder", "PT_BrandFader") })
            {
                ItemDrop.ItemData it = GiveRaw(p, id); yield return null;
                if (it == null) { Ac(false, id + ": no item"); continue; }
                // The ?. leaves an item without custom data untouched.
                it.m_customData?.Remove("pt.unid"); // identified
                // The refusal reason from lowBlock is carried into the check's message.
                Ac(!ItemAscension.CanApply(low, it, out string lowBlock), $"{id}: a lower brand is refused: {lowBlock}");
                // An item without an envelope counts as zero rows, and that same count is expected
                // after the brand.
                int before = GearEnvelope.Of(it)?.Affixes.Count ?? 0;
                // Both numbers are read with the same arguments before and after, so the
                // comparison is like for like.
                float dmgBefore = it.GetDamage().GetTotalDamage(), armorBefore = it.GetArmor(it.m_quality, 1f);
                Ac(RuneActions.CanTarget(high, it), $"{id}: the brand can be used on the identified unique");
                Ac(ItemAscension.Apply(high, it, out string msg), $"{id}: a higher brand applies {msg}");
                float dmgAfter = it.GetDamage().GetTotalDamage(), armorAfter = it.GetArmor(it.m_quality, 1f);
                // A rise in either number passes, so a weapon need only gain damage and a body
                // piece only armour.
                Ac(dmgAfter > dmgBefore || armorAfter > armorBefore, $"{id}: the base numbers rise: damage {dmgBefore:0} -> {dmgAfter:0}, armour {armorBefore:0} -> {armorAfter:0}");
                Ac((GearEnvelope.Of(it)?.Affixes.Count ?? 0) == before && Rarity.Of(it) == ItemRarity.Unique, $"{id}: stays unique with its {before} rows");
                inv.RemoveItem(it);
            }
            // Clears again so the next step starts from an empty state.
            Clear(p); Rows(Array.Empty<Mod>());
            Line("  uniqueascend: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }
        // ---- helpers -------------------------------------------------------
        private static Mod Row(string json)
        {
            // The JSON must be an object, because the parsed value is cast to a dictionary.
            TreeRemote.ParseMod((Dictionary<string, object>)MiniJson.Parse(json), out Mod m);
            return m;
        }

        /// <summary>A live boar pair - the test's own when they all still stand, a fresh one otherwise.</summary>
        private static List<Character> Alive(Player p, List<Character> boars)
        {
            // An empty list passes All and is returned as it is.
            if (boars.All(b => b != null && !b.IsDead())) { return boars; }
            Line("  test boars: " + string.Join(AgComma, boars.Select(b => b == null ? "gone" : b.IsDead() ? "dead" : "alive")) + " - a fresh pair");
            // Only boars that still exist are handed to Gone; null entries are dropped first.
            Gone(boars.Where(b => b != null).ToList());
            List<Character> fresh = Boars(p, 2, 3.2f, 1.4f);
            Calm(fresh);
            return fresh;
        }

        /// <summary>Leave the ring cells free: put back what is worn, then move out whatever still sits in a cell.</summary>
        private static void EmptyRingCells(Player p)
        {
            // The rings are copied to a list first, so PutRing does not change the sequence being
            // walked.
            foreach (ItemDrop.ItemData r in UtilitySlots.Rings(p).ToList()) { UtilitySlots.PutRing(p, r); }
            // Walks every Slot value from Ring0 through Ring1 inclusive and moves out whatever
            // still sits in a cell after the rings were put back.
            for (Slot s = Slot.Ring0; s <= Slot.Ring1; s++) { if (Cells.At(p, s) != null) { Cells.MoveOut(p, s); } }
        }

        /// <summary>A hit's damage modifier that is no weakness: Normal, Resistant, Very Resistant, Slightly Resistant, Immune or Ignore.</summary>
        private static bool WetInversionMultOk(HitData.DamageModPair m) =>
            m.m_modifier == HitData.DamageModifier.Immune || m.m_modifier == HitData.DamageModifier.Ignore
            || m.m_modifier == HitData.DamageModifier.Normal || m.m_modifier == HitData.DamageModifier.Resistant
            || m.m_modifier == HitData.DamageModifier.VeryResistant || m.m_modifier == HitData.DamageModifier.SlightlyResistant;
    }
}
