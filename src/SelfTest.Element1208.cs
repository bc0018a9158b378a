/*
 * Runs in-game self-check steps as coroutines against the player and the loaded tree and loot
 * data, and writes each result as a line of text. Element1208Step checks the elemental essence
 * items, stage weights, crafting, drops and creature modifiers. Emptied1025Step uses PathTo to
 * build a road of allocated nodes and checks how empty nodes on it are refunded. EncCleanStep
 * clears encounter objects, test beds, workbenches and loose items from the arena. Each step opens
 * with ErrStart and ends by printing ErrStop, and the steps that use the shared acBad counter
 * reset it first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Element1208: the elemental essences - items, icons, stack sizes, level weights, crafting and drops.
        private static IEnumerator Element1208Step(Player p)
        {
            ErrStart();
            // Reset so the verdict printed at the end counts only this step's failures.
            acBad = 0;
            Clear(p);
            yield return W(0.1f);
            // Called before any catalogue lookup, including the currency list read below.
            LootCatalog.Ensure();

            // Only a missing prefab fails the check; a missing icon is just reported, and ownIcons
            // appears only in the message.
            int items = 0, ownIcons = 0, total = 0;
            foreach (PassiveTree.Loot.ElementalEssences.Element fam in PassiveTree.Loot.ElementalEssences.All)
            {
                foreach (PassiveTree.Loot.BossEssences.Stage stage in PassiveTree.Loot.BossEssences.All)
                {
                    total++;
                    string id = PassiveTree.Loot.ElementalEssences.IdOf(fam, stage);
                    if (ObjectDB.instance?.GetItemPrefab(id) != null) items++;
                    else Line("  missing prefab " + id);
                    if (UiKit.LoadSprite("PassiveTree.item." + id + ".png") != null) ownIcons++;
                    else Line("  no own icon yet " + id);
                    // Round trip: the id built from a family and a stage must parse back to that
                    // same pair.
                    Ac(PassiveTree.Loot.ElementalEssences.Parse(id, out PassiveTree.Loot.ElementalEssences.Element pf, out PassiveTree.Loot.BossEssences.Stage ps)
                       && pf == fam && ps == stage, $"{id} parses to {fam.Family} {stage}");
                }
            }
            Ac(items == total, $"elemental stage items {items}/{total} (own icons {ownIcons}/{total})");
            Ac(!LootCatalog.Currency.Any(c => PassiveTree.Loot.ElementalEssences.Is(c.Id)), "no elemental essence left in the currency rolls");
            List<string> bad = new List<string>();
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                // Prefabs with no matching Runes kind or no ItemDrop shared data are skipped, not
                // counted as mismatches.
                if (go == null || !go.name.StartsWith("PT_EssenceOf")) continue;
                Runes.Kind kind = Runes.All.Find(x => x.Id == go.name);
                ItemDrop.ItemData.SharedData sh = go.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                // Each mismatch is recorded as name, prefab stack size, "≠" and the Kind's stack.
                if (kind != null && sh != null && sh.m_maxStackSize != kind.Stack) bad.Add(go.name + " " + sh.m_maxStackSize + "≠" + kind.Stack);
            }
            Ac(bad.Count == 0, "every essence prefab stacks as its Kind: " + (bad.Count == 0 ? "yes" : string.Join(AgComma, bad)));

            // The weights: no stage above the level, and each stage rarer than the one before it.
            System.Random rng = new System.Random(812);
            int[] lvls = { 1, 42, 43, 129, 130, 245, 246, 400 };
            for (int i = 0; i < lvls.Length; i++)
            {
                int lvl = lvls[i];
                Dictionary<BossEssences.Stage, int> cnt = new Dictionary<BossEssences.Stage, int>();
                // 4000 rolls per level, so every allowed stage should appear at least once.
                for (int rep = 0; rep < 4000; rep++)
                {
                    BossEssences.Stage s = PassiveTree.Loot.ElementalEssences.RollStage(lvl, rng);
                    // The first roll of a stage stores 1; later rolls add one.
                    cnt[s] = cnt.TryGetValue(s, out int c) ? c + 1 : 1;
                }
                bool noneAbove = cnt.Keys.All(s => PassiveTree.Loot.BossEssences.From(s) <= lvl);
                // The counts follow the order of BossEssences.All, with 0 for an allowed stage
                // that never rolled.
                List<int> counts = PassiveTree.Loot.BossEssences.All
                    .Where(s => PassiveTree.Loot.BossEssences.From(s) <= lvl).Select(s => cnt.TryGetValue(s, out int a) ? a : 0).ToList();
                // Each neighbouring pair must strictly fall: [3000, 800, 200] gives true, [3000,
                // 200, 800] gives false. With one allowed stage, Zip yields nothing and All
                // returns true.
                bool tapers = counts.Zip(counts.Skip(1), (a, b) => a > b).All(x => x);
                Ac(noneAbove && tapers && counts.All(c => c > 0),
                   $"level {lvl}: " + string.Join(" ", PassiveTree.Loot.BossEssences.All.Select(s => $"{s}={(cnt.TryGetValue(s, out int a) ? a : 0)}")));
            }

            // A rare axe given each stage: every tier it rolls is one of that stage's tiers.
            foreach (BossEssences.Stage st in PassiveTree.Loot.BossEssences.All)
            {
                // Collects the tiers seen over 60 fresh axes for this stage.
                HashSet<string> got = new HashSet<string>();
                for (int i = 0; i < 60; i++)
                {
                    ItemDrop.ItemData it = Give(p, "AxeFlint");
                    // If the axe can't be given the loop stops, and an empty set then fails the
                    // check below.
                    if (it == null) break;
                    Rarity.Set(it, ItemRarity.Rare);
                    // The gear envelope with item level 1 is written before the essence is added.
                    new GearEnvelope { Guid = Guid.NewGuid().ToString("N"), ItemLevel = 1, Origin = "selftest" }.Write(it);
                    // A success with no readable essence affix records "?", which no stage's tier
                    // list holds, so the check fails.
                    if (PassiveTree.Loot.LootRoller.AddEssence(it, "fire", st, rng, out _)) got.Add(PassiveTree.Loot.LootRoller.EssenceAffix(it)?.Tier ?? "?");
                    ((Humanoid)p).GetInventory().RemoveItem(it);
                }
                Ac(got.Count > 0 && got.All(t => PassiveTree.Loot.BossEssences.Tiers(st).Contains(t)),
                   $"fire {st} on a level-1 axe: tiers {string.Join(" ", got.OrderBy(x => x))}");
            }

            // Consuming one of another family replaces the first essence and keeps the property count.
            ItemDrop.ItemData ax = Give(p, "AxeFlint");
            if (ax != null)
            {
                Rarity.Set(ax, ItemRarity.Rare);
                new GearEnvelope { Guid = Guid.NewGuid().ToString("N"), ItemLevel = 1, Origin = "selftest" }.Write(ax);
                // The first essence is applied, then its affix def and the affix count are read
                // before the second one.
                bool fi = PassiveTree.Loot.RuneActions.Apply("PT_EssenceOfFire_Raging", ax, out string m1, out _, null);
                string first = PassiveTree.Loot.LootRoller.EssenceAffix(ax)?.Def;
                int propsBefore = GearEnvelope.Of(ax)?.Affixes.Count ?? 0;
                bool fr = PassiveTree.Loot.RuneActions.Apply("PT_EssenceOfFrost", ax, out string m2, out _, null);
                string second = PassiveTree.Loot.LootRoller.EssenceAffix(ax)?.Def;
                GearEnvelope env = GearEnvelope.Of(ax);
                // Replacement means both applies succeed, the essence def changes, the affix count
                // stays the same and the first def is gone.
                Ac(fi && fr && first != null && second != null && first != second
                   && env.Affixes.Count == propsBefore && !env.Affixes.Any(x => x.Def == first),
                   $"Raging fire ({first}) then Faded frost replaces it ({second}), properties {propsBefore}->{env?.Affixes.Count} {m1}{m2}");

                // A normal item takes one and becomes magic.
                ItemDrop.ItemData n = Give(p, "AxeFlint");
                // The && chain skips Apply when the axe wasn't given.
                bool ok = n != null && PassiveTree.Loot.RuneActions.Apply("PT_EssenceOfPoison_Undying", n, out string m3, out _, null)
                    && Rarity.Of(n) == ItemRarity.Magic;
                Ac(ok, "a normal item takes an elemental essence and turns magic");
            }

            // The chance itself at level 300: a frost kill carries exactly one frost essence, often above Faded;
            // the same kill without an element carries none.
            int sawFrost = 0, frostHigher = 0, none = 0;
            // Each repetition uses the same key for two kills, so the only difference between them
            // is the element argument, frost or null.
            for (int rep = 0; rep < 20; rep++)
            {
                List<ItemDrop.ItemData> list = LootDrops.KillItems("creature", "selftest:el:" + rep, p.transform.position, 300, 0, "Greyling", 0f, false, true, false, null, "frost", out LootDrops.Context ctx);
                List<ItemDrop.ItemData> frost = list?.Where(x => x != null && x.m_dropPrefab != null && PassiveTree.Loot.ElementalEssences.Parse(x.m_dropPrefab.name, out PassiveTree.Loot.ElementalEssences.Element f, out PassiveTree.Loot.BossEssences.Stage _) && f.Family == "frost").ToList();
                // Only exactly one frost essence counts; zero or two don't.
                if (frost != null && frost.Count == 1)
                {
                    sawFrost++;
                    // The bare PT_EssenceOfFrost is the one the messages call Faded, so any other
                    // name is a higher stage.
                    if (frost[0].m_dropPrefab.name != "PT_EssenceOfFrost") frostHigher++;
                }
                List<ItemDrop.ItemData> again = LootDrops.KillItems("creature", "selftest:el:" + rep, p.transform.position, 300, 0, "Greyling", 0f, false, true, false, null, null, out ctx);
                // An essence of any family in the element-less kill counts against it.
                bool elsewhere = again != null && again.Any(x => x != null && x.m_dropPrefab != null && PassiveTree.Loot.ElementalEssences.Is(x.m_dropPrefab.name));
                if (!elsewhere) none++;
            }
            // All 20 frost kills and all 20 plain kills must pass, and at least one frost essence
            // must be above Faded.
            Ac(sawFrost == 20 && frostHigher > 0 && none == 20,
               $"frost kills at level 300: essence {sawFrost}/20 (above Faded {frostHigher}); plain kills without one {none}/20");

            // A creature's own family: a Shocking one fights with lightning.
            Player pl = Player.m_localPlayer;
            // The dummy is placed 4 units ahead of the local player, facing back toward them.
            Character foe = GhostDummy(pl.transform.position + pl.transform.forward * 4f, -pl.transform.forward);
            yield return W(0.5f);
            if (foe != null)
            {
                foe.SetLevel(2);
                CreatureRarity.Set(foe, ItemRarity.Magic);
                RarityMods.Set(foe, RarityMods.Mod.Shocking);
                // Waits before reading the modifier back from the creature's ZDO.
                yield return W(0.5f);
                RarityMods.Mod got = RarityMods.Read(foe.m_nview?.GetZDO());
                // When creature rarity is off, only a note is printed and nothing counts as a
                // failure.
                if (!CreatureRarity.Working) Line($"  (creature rarity is off in this world: no modifiers, no elemental drops) stored {got}");
                else
                    Ac(PassiveTree.Loot.ElementalEssences.Of(foe)?.Family == "lightning",
                       $"a Shocking creature fights with lightning: {PassiveTree.Loot.ElementalEssences.Of(foe)?.Family} (stored {got}, worn {RarityMods.On(foe)})");
                Gone(foe);
            }

            // Clears again so the next step starts from the same state.
            Clear(p);
            yield return W(0.1f);
            Line("  element1208: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        // The first rolled value of an item's enchant affix, NaN when it has none.
        private static float EV(ItemDrop.ItemData it)
        {
            (string, string)? e = PassiveTree.RunicCraft.Enchants.Of(it);
            // Item1 of the enchant pair is matched against each affix Def, and the first match is
            // used.
            GearEnvelope.Affix a = e.HasValue ? GearEnvelope.Of(it).Affixes.FirstOrDefault(x => x.Def == e.Value.Item1) : null;
            // NaN covers three cases: no enchant, no matching affix, or an affix with no mods.
            return a != null && a.Mods.Count > 0 ? a.Mods[0].Rolled : float.NaN;
        }
    }
}
