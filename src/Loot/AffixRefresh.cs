/*
 * Recomputes the rolled property values stored on saved items whenever the loot catalogue stamp
 * differs from the one recorded on the item. Refresh reads the item's envelope, matches each saved
 * property to its catalogue row and tier, and recovers the step the value was rolled from by
 * dividing out the old multiplier and the corruption factor. It then rebuilds the value with the
 * current multiplier and writes the envelope back. Harmony patches run it on every item after
 * either Inventory.Load overload, and on each item before Inventory.AddItem.
 */
using System;
using HarmonyLib;
using PassiveTree.RunicCraft;
using UnityEngine;

namespace PassiveTree.Loot
{
    /// <summary>
    /// Rolled values of the same catalogue version stay bit-exact; a catalogue change replays every rule
    /// on the saved item.
    /// </summary>
    public static class AffixRefresh
    {
        /// <summary>
        /// Counts only items whose values, target or revision actually changed; nothing in this
        /// class resets it.
        /// </summary>
        public static int Refreshed;

        public static bool Refresh(ItemDrop.ItemData item)
        {
            // Items for which Identify.Current is false are left as saved.
            if (!Identify.Current(item)) return false;

            var env = GearEnvelope.Of(item);
            if (env == null || env.Affixes.Count == 0) return false;

            var stamp = LootCatalog.Stamp;
            // Extensions[1] holds the stamp the item was last refreshed against, so a matching
            // stamp makes the call a no-op.
            if (string.IsNullOrEmpty(stamp) || env.Extensions[1] == stamp) return false;

            ItemTags tags = null;
            bool changed = false;

            foreach (var a in env.Affixes)
            {
                var def = LootCatalog.Find(a.Def);
                var tier = def?.Tier(a.Tier);
                if (def == null || tier == null || tier.Step <= 0f) continue;
                if (def.Mods.Count != a.Mods.Count) continue;   // a changed shape is received, not guessed at
                // When the saved revision differs from the row, these ids keep their saved values.
                if (a.Rev != def.Rev && (def.Id.StartsWith("weapon.gem-level-", StringComparison.Ordinal) || def.Id.StartsWith("jewel.", StringComparison.Ordinal) || def.Id == "weapon.local-attack-speed")) continue;
                // a rune property only changes through another rune
                if (Enchants.Is(item, a)) continue;
                bool same = true;
                // The shapes match only if every stat matches and every form matches; two
                // different leech stats count as the same stat.
                for (int i = 0; i < def.Mods.Count && same; i++)
                    same = (a.Mods[i].Stat == (int)def.Mods[i].Stat || (Leech.IsLeech((Stat)a.Mods[i].Stat) && Leech.IsLeech(def.Mods[i].Stat)))
                        && a.Mods[i].Form == (int)def.Mods[i].Form;
                if (!same) continue;

                if (tags == null) tags = ItemTags.Of(item);
                var mult = LootRoller.MultFor(def, tags, a.Target);
                var rev = a.Rev != def.Rev ? a.Definition : null;   // the row this save was made from
                // When the revision is unchanged, the current multiplier is also the one the value
                // was rolled with.
                var oldMult = rev == null ? mult : LootRoller.MultFor(rev, tags, a.Target);
                var dmg = ItemCorruption.AffixFactor(item, a);
                // Highest step index; for example, Min 5, Max 15 and Step 2 give 5, so steps run
                // 0..5.
                int max = Mathf.Max(0, Mathf.RoundToInt((tier.Max - tier.Min) / tier.Step));

                for (int i = 0; i < def.Mods.Count; i++)
                {
                    var raw = a.Mods[i];
                    // the rolled value before the multiplier and the corruption factor
                    float pulse = Mathf.Approximately(oldMult, 1f) || Mathf.Approximately(oldMult, 0f) ? raw.Rolled : raw.Rolled / oldMult;
                    if (!Mathf.Approximately(dmg, 1f)) pulse /= dmg;
                    // For trinket pulses, the relative position in the old tier range is carried
                    // over: old 10..20 with a pulse of 15 gives 0.5, which becomes 30 on a new
                    // 20..40 range.
                    var was = def.TrinketPulse ? rev?.Tier(a.Tier) : null;
                    if (was != null && was.Max > was.Min)
                        pulse = Mathf.Lerp(tier.Min, tier.Max, Mathf.InverseLerp(was.Min, was.Max, pulse));
                    // the step it was made from, clamped to the new range
                    int step = Mathf.Clamp(Mathf.RoundToInt((pulse - tier.Min) / tier.Step), 0, max);
                    float rolled = LootRoller.Final(tier.Min + tier.Step * step, mult, tier.Step) * dmg;
                    float value = rolled * def.Mods[i].Scale;
                    // The tolerances keep float noise from counting as a change.
                    if (Mathf.Abs(rolled - raw.Rolled) > 0.0001f || Mathf.Abs(value - raw.Value) > 0.000001f)
                    {
                        raw.Rolled = rolled;
                        raw.Value = value;
                        changed = true;
                    }
                }

                if (def.TrinketPulse && a.Target != def.Target)
                {
                    a.Target = def.Target;
                    changed = true;
                }

                // The revision is updated last, so the next refresh treats the current row as the
                // one these values came from.
                if (a.Rev != def.Rev)
                {
                    a.Rev = def.Rev;
                    changed = true;
                }
            }

            // The stamp is written and the envelope saved even when nothing changed, so the item
            // is skipped until the catalogue changes again.
            env.Extensions[1] = stamp;
            env.Write(item);
            if (changed) Refreshed++;
            return changed;
        }

        private static void Pass(Inventory inv)
        {
            // Does nothing until the catalogue is loaded.
            if (inv?.m_inventory == null || !LootCatalog.Loaded) return;
            foreach (ItemDrop.ItemData item in inv.m_inventory)
                if (item != null) Refresh(item);
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), typeof(ZPackage))]
        private static class OnLoad { private static void Postfix(Inventory __instance) => Pass(__instance); }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), typeof(ZPackage), typeof(bool))]
        private static class OnLoadFlag { private static void Postfix(Inventory __instance) => Pass(__instance); }

        /// <summary>
        /// A prefix, so the item is up to date before the inventory stores it.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData))]
        private static class OnAdd { private static void Prefix(ItemDrop.ItemData item) { if (item != null && LootCatalog.Loaded) Refresh(item); } }
    }
}
