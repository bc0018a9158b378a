/*
 * Runs the unique-gear self-test as a coroutine and reports each check through Ac. The checks go
 * in order: the definition count, reviving definitions against an empty catalogue, then for each
 * unique its prefab, twenty drops, a save round trip, the tooltip, its catalogue placement and its
 * stats while worn. Wanderer pool sizes are printed, operator checks run inside an exception
 * guard, and each retextured unique is photographed front and side. Last, it checks that no unique
 * recipe is offered or craftable. The U3 helpers read a rolled value, give a rolled item, check a
 * tooltip exactly, read network time and drive blocked hits for other steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using PassiveTree.Encounters;
using PassiveTree.Gear;
using PassiveTree.Loot;
using PassiveTree.UI;
using Splatform;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator UniquesStep(Player p)
        {
            // ErrStart here and ErrStop in the closing line bracket the step, so the error count
            // reported covers only what ran in between.
            ErrStart();
            // acBad is zeroed here and read in the closing line, so the reported problem count
            // belongs to this step alone.
            acBad = 0;
            Clear(p);
            Rows();
            // God mode stays on through the wear, wield and camera checks and is turned off again
            // before the forge check.
            p.SetGodMode(true);
            var db = ObjectDB.instance;
            var inv = p.GetInventory();

            // --- the thirty-nine definitions: the 36 of the package, Oath of Embers, Circlet of Frozen Embers and Brow of the Long Grudge
            var all = UniqueGear.All.ToList();
            Ac(all.Count == 39, $"definitions: {all.Count} (expected 39: the 36 of the package + Oath of Embers + Circlet of Frozen Embers + Brow of the Long Grudge)");

            // --- the tombstones: read against an empty catalogue, every definition is revived from the ledger and none is in loot; reloading the catalogue puts them back
            var hadReveal = new List<string>();
            // With an empty dictionary no definition has a catalogue entry, so all 39 should come
            // back through Revived and none should be marked Loot.
            UniqueGear.Read(new Dictionary<string, object>(), hadReveal);
            var revived0 = UniqueGear.Revived.Count;
            var inloot0 = UniqueGear.All.Count(d => d.Loot);
            // Reloading restores the real catalogue; all is fetched again so the later checks use
            // the definitions as they stand after the reload.
            LootCatalog.Load();
            all = UniqueGear.All.ToList();
            Ac(revived0 == 39 && inloot0 == 0 && UniqueGear.Revived.Count == 0 && all.Count == 39,
                $"tombstones: {revived0} revived from the ledger with an empty catalogue, {inloot0} of them in loot (expected 39, 0); after reload {all.Count} definitions, {UniqueGear.Revived.Count} revived");

            // --- every drop carries a freshly assembled body: own shared data, rows in window, second roll clean
            var ctx = new LootDrops.Context { Source = "creature", Level = 150, Biome = "Mistlands", Creature = "Seeker",
                Pos = p.transform.position };
            // A fixed seed makes the drop rolls repeat identically from run to run.
            var rng = new System.Random(311);
            foreach (var d in all)
            {
                var prefab = db.GetItemPrefab(d.Id);
                var donor = db.GetItemPrefab(d.Donor);
                var it = prefab?.GetComponent<ItemDrop>()?.m_itemData;
                var src = donor?.GetComponent<ItemDrop>()?.m_itemData;
                // Without the prefab or the donor the check fails once and the rest of this
                // definition is skipped, including its drops and wear.
                if (it == null || src == null)
                {
                    Ac(false, $"{d.Id}: prefab {prefab != null}, donor {d.Donor} {donor != null}");
                    continue;
                }
                // The unique must hold its own shared data, and its own attack when it has one; a
                // shared reference would mean any change to the unique also changes the donor
                // item.
                var own = !ReferenceEquals(it.m_shared, src.m_shared)
                    && (it.m_shared.m_attack == null || !ReferenceEquals(it.m_shared.m_attack, src.m_shared.m_attack));
                // Besides type, rarity and icon, no recipe in the database may produce this
                // prefab.
                Ac(own && it.m_shared.m_itemType == src.m_shared.m_itemType && Rarity.Of(it) == ItemRarity.Unique
                    && it.GetIcon() != null && db.m_recipes.All(r => r == null || r.m_item?.gameObject != prefab),
                    $"{d.Id} on {d.Donor}: own shared data {own}, type {it.m_shared.m_itemType}, rarity {Rarity.Of(it)}, icon {it.GetIcon() != null}, no recipe");

                // dropped counts the drops that pass every check; why keeps the reason for the
                // last failure.
                var dropped = 0; string why = null;
                for (var n = 0; n < 20; n++)
                {
                    var dropsOut = LootDrops.Materialize(ctx, new List<LootDrops.Reward>
                        { new LootDrops.Reward { Prefab = prefab, Unique = true, Rarity = ItemRarity.Unique } }, rng);
                    var fresh = dropsOut.FirstOrDefault();
                    var env = GearEnvelope.Of(fresh);
                    if (env == null) { why = "no envelope"; continue; }
                    // The stored gear string is kept before a second roll, so the equality check
                    // below proves the rows were not rewritten.
                    var first = fresh.m_customData["pt.gear"];
                    // When UniqueGear.EnsureRolled reports a change, LootAffixes.EnsureRolled is
                    // not called; either change fails the drop.
                    var changed = UniqueGear.EnsureRolled(fresh) || LootAffixes.EnsureRolled(fresh, historical: false);
                    // Origin must be key and revision, e.g. key "crown" at revision 3 gives
                    // "unique:crown@3", and the guid must be non-empty.
                    var rows = env.Affixes.Count == d.Rows.Count && env.Origin == "unique:" + d.Key + "@" + d.Rev && env.Guid.Length > 0;
                    var inRange = env.Affixes.All(a =>
                    {
                        var tier = a.Definition?.Tier(a.Tier);
                        // Each affix must sit at the definition's tier, and its first rolled value
                        // must fall within that tier with 0.001 slack; a tier of 10 to 20 accepts
                        // 20.0005 but not 20.01.
                        return tier != null && a.Tier == d.TierId && a.Mods.Count > 0 && a.Mods[0].Rolled >= tier.Min - 0.001f && a.Mods[0].Rolled <= tier.Max + 0.001f;
                    });
                    if (rows && inRange && !changed && fresh.m_customData["pt.gear"] == first && !LootAffixes.Legacy(fresh)) dropped++;
                    else why = $"rows {env.Affixes.Count}/{d.Rows.Count} origin {env.Origin} within {inRange} rerolled {changed} legacy {LootAffixes.Legacy(fresh)}";
                }
                Ac(dropped == 20, $"{d.Id}: 20 drops with its {d.Rows.Count} rows in range, kept on a second roll ({dropped}/20){(why != null ? " - " + why : "")}");

                var item = Give(p, d.Id);
                if (item == null) continue;

                // --- it survives a save and a load: the rows and the implicit come back, and the shown rows come from the envelope
                var first2 = item.m_customData.TryGetValue("pt.gear", out var f1) ? f1 : "";
                var pkg = new ZPackage();
                inv.Save(pkg);
                // The saved bytes are loaded into a fresh inventory of the same size, leaving the
                // player's own inventory untouched.
                var roundTrip = new Inventory("rt", null, inv.GetWidth(), inv.GetHeight());
                roundTrip.Load(new ZPackage(pkg.GetArray()));
                // The reloaded item is found by drop-prefab identity; with several copies the
                // first one is taken.
                var back = roundTrip.GetAllItems().FirstOrDefault(x => ReferenceEquals(x.m_dropPrefab, prefab));
                var second2 = back != null && back.m_customData.TryGetValue("pt.gear", out var f2) ? f2 : null;
                Ac(second2 == first2 && Implicits.Of(back).Count == Implicits.Of(item).Count, $"{d.Id}: save round trip keeps rows and implicit");

                var probe = ItemTooltip.AffixProbe(item);
                var ip = ItemTooltip.ImplicitProbe(item);
                // The tooltip may show more lines than the definition has rows. An implicit line
                // is required only when the definition has an implicit, and any "Unknown property"
                // text fails the check.
                Ac(probe.Count >= d.Rows.Count && (d.Implicit == null || ip.Count > 0) && !probe.Any(l => l.Contains("Unknown property")),
                    $"{d.Id}: tooltip rows {probe.Count}/{d.Rows.Count}, implicits {ip.Count}: {string.Join(" | ", probe.Select(ItemTooltip.StripTags))} || {string.Join(" | ", ip.Select(ItemTooltip.StripTags))}");

                // --- the choice of the catalogue: in the loot or with a reason it is not
                var inLoot = LootCatalog.Uniques.Any(u => u.Id == d.Id) || LootCatalog.Tables.Any(t => t.Entries.Any(e => e.Id == d.Id));
                // A unique must be in loot exactly when its definition says so, and a looted one
                // must carry no Pending note.
                Ac(inLoot == d.Loot && (!d.Loot || string.IsNullOrEmpty(d.Pending)), $"{d.Id}: in loot {inLoot} (definition {d.Loot}){(string.IsNullOrEmpty(d.Pending) ? "" : "; pending: " + d.Pending)}");

                // --- worn, the rows are on the character, and come off again
                if (d.Kind == "ring") EmptyRingCells(p);
                var worn = d.Kind == "ring" ? UtilitySlots.PutRing(p, item) : p.EquipItem(item, true);
                yield return W(0.15f);
                // Stats are recomputed after the short wait so that they include the item just
                // worn.
                Progress.Current?.RecomputeStats();
                var s = Progress.Current?.Stats;
                var env2 = GearEnvelope.Of(item);
                // A known mod whose stat reads near zero on the character counts as missing; a
                // missing envelope or stats gives the single entry "no stats", which fails the
                // check.
                var miss = env2 != null && s != null
                    ? env2.Affixes.SelectMany(a => a.Mods).Where(m => m.Known && Math.Abs(s.Get((Stat)m.Stat)) < 0.001f).Select(m => ((Stat)m.Stat).ToString()).ToList()
                    : new List<string> { "no stats" };
                Ac(worn && miss.Count == 0, $"{d.Id}: worn {worn}, row stats on the character{(miss.Count > 0 ? " - missing " + string.Join(",", miss) : "")}");
                // A ring is taken out of whichever of the cells Ring0 to Ring7 holds it; the else
                // belongs to the if, so other kinds are simply unequipped.
                if (d.Kind == "ring") for (var slot = Slot.Ring0; (int)slot <= (int)Slot.Ring7; slot++) { if (ReferenceEquals(Cells.At(p, slot), item)) Cells.MoveOut(p, slot); }
                else p.UnequipItem(item, true);
                inv.RemoveItem(item);
                yield return W(0.1f);
            }

            // --- the wanderer pool at a few levels: does it hold its six?
            foreach (var l in new[] { 19, 43, 77, 80, 97, 130 })
                Line($"  wanderer pool at {l}: {Wanderer.Pool(l, Heightmap.Biome.Meadows).Count} (needs 6)");

            var opChecks = OpsChecks(p);
            // A yield return cannot sit in a try with a catch, so MoveNext is called inside the
            // try. A throw becomes one failed check carrying the first stack line, ends the
            // operator checks, and the step carries on.
            while (true)
            {
                object yv;
                try { if (!opChecks.MoveNext()) break; yv = opChecks.Current; }
                catch (Exception e) { Ac(false, "operator checks threw: " + e.GetType().Name + ": " + e.Message + " @ " + (e.StackTrace ?? "").Split('\n')[0].Trim()); break; }
                yield return yv;
            }

            // --- and on camera: each retextured unique, worn or held, from the front and from the side
            Rows();
            yield return ToArena(p);
            var cam = GameCamera.instance;
            // Only definitions with an albedo texture are checked on camera.
            foreach (var d in all.Where(x => !string.IsNullOrEmpty(x.Albedo)))
            {
                var prefab = db.GetItemPrefab(d.Id);
                var donor = db.GetItemPrefab(d.Donor);
                var tex = UniqueLook.Albedo(d.Albedo, null);
                UniqueLook.Swapped.TryGetValue(d.Id, out var swapped);
                swapped = swapped ?? new List<(string, Material, Material)>();
                // Every swapped slot needs a new material distinct from the one it had, carrying
                // the unique's texture as _MainTex. The old material must keep a texture whose
                // name starts with AlbedoSource, ignoring case.
                var own = swapped.Count > 0 && swapped.All(x => !ReferenceEquals(x.mine, x.shared) && ReferenceEquals(x.mine.GetTexture("_MainTex"), tex) && !ReferenceEquals(x.shared.GetTexture("_MainTex"), tex) && x.shared.GetTexture("_MainTex").name.StartsWith(d.AlbedoSource, StringComparison.OrdinalIgnoreCase));
                // The donor's renderer materials plus its armor material are gathered; intact
                // holds when none of them carries the unique's texture.
                var shared = donor.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).ToList();
                var dsh = donor.GetComponent<ItemDrop>().m_itemData.m_shared;
                if (dsh.m_armorMaterial != null) shared.Add(dsh.m_armorMaterial);
                var intact = !shared.Any(m => m != null && m.HasProperty("_MainTex") && ReferenceEquals(m.GetTexture("_MainTex"), tex));
                Ac(own && intact, $"{d.Id}: {swapped.Count} retextured slots [{string.Join(AgComma, swapped.Select(x => x.slot))}], own instances with the new _MainTex {own}, donor {d.Donor} untouched {intact}");

                // --- the glow slot: where the pack has one it carries the mask and nothing of the donor's, and a piece without one leaves the donor's alone
                var glow = UniqueLook.Emission(d.Albedo, null);
                // Emission is checked only when the pack has a mask for this albedo.
                if (glow != null)
                    Ac(swapped.Count > 0 && swapped.All(x => x.mine.HasProperty("_EmissionMap") && ReferenceEquals(x.mine.GetTexture("_EmissionMap"), glow) && !ReferenceEquals(x.shared.GetTexture("_EmissionMap"), glow))
                        && !shared.Any(m => m != null && m.HasProperty("_EmissionMap") && ReferenceEquals(m.GetTexture("_EmissionMap"), glow)),
                        $"{d.Id}: own emission mask on {swapped.Count} slot(s), donor's emission untouched");
                // For the magazine, both a Loaded and an Unloaded slot must appear among the
                // swapped ones.
                if (d.Key == "magazine") Ac(swapped.Any(x => x.slot.Contains("Loaded")) && swapped.Any(x => x.slot.Contains("Unloaded")), "magazine: Loaded and Unloaded both retextured, bolt kept");

                var item = Give(p, d.Id);
                yield return Wield(p, item);
                yield return W(0.4f);
                // The check passes when a renderer on the visible equipment uses one of the new
                // materials, or else when the donor has an armor material and that slot was
                // swapped.
                Ac(p.m_visEquipment.GetComponentsInChildren<Renderer>(true).Any(r => r.sharedMaterials.Any(m => swapped.Any(x => ReferenceEquals(x.mine, m)))) ||
                   (dsh.m_armorMaterial != null && swapped.Any(x => x.slot == "m_armorMaterial")), d.Id + ": the worn / held model draws our material");
                // A short camera distance frames the piece closely for the screenshots.
                if (cam != null) cam.m_distance = 2.4f;
                var fw = Fw(p);
                // The body is turned against fw while the look direction stays along fw, for the
                // front shot.
                p.transform.rotation = Quaternion.LookRotation(-fw);
                p.SetLookDir(fw);
                yield return W(0.4f);
                yield return Shot("unique-" + d.Key + "-front");
                // A 90-degree turn about the vertical axis gives the side view; the rotation is
                // set back to fw afterwards.
                p.transform.rotation = Quaternion.LookRotation(Quaternion.Euler(0f, 90f, 0f) * fw);
                yield return W(ArenaBumpsMax);
                yield return Shot("unique-" + d.Key + "-side");
                p.transform.rotation = Quaternion.LookRotation(fw);
                p.UnequipItem(item, true);
                inv.RemoveItem(item);
            }

            Clear(p);
            Rows();
            p.SetGodMode(false);

            // --- and they do not open in the forge
            var canBefore = new List<Recipe>();
            // GetAvailableRecipes fills canBefore with what the player could craft now.
            p.GetAvailableRecipes(ref canBefore);
            var leaked = UniqueNoCraft.RecipesInDb();
            var shown = canBefore.Count(UniqueNoCraft.IsUnique);
            var probe2 = ObjectDB.instance.m_recipes.FirstOrDefault(UniqueNoCraft.IsUnique);
            Line($"  recipes with a unique result: in the database {leaked}, offered to the player {shown}");
            Ac(shown == 0, "no unique recipe is offered to the player");

            // When the database still holds a unique recipe, crafting is forced through the
            // non-public DoCrafting by reflection. The count of items with that shared name must
            // not change, and the craft recipe is cleared afterwards.
            if (probe2 != null)
            {
                var gui = InventoryGui.instance;
                gui.m_craftRecipe = probe2;
                var before = p.GetInventory().CountItems(probe2.m_item.m_itemData.m_shared.m_name);
                AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(gui, new object[] { p });
                Ac(p.GetInventory().CountItems(probe2.m_item.m_itemData.m_shared.m_name) == before, "a direct craft of a unique is refused");
                gui.m_craftRecipe = null;
            }

            Line("  uniques: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }

        private static float U3Roll(ItemDrop.ItemData it, string def)
        {
            // The first affix with the given definition is used; its first mod's rolled value is
            // returned.
            var a = GearEnvelope.Of(it)?.Affixes.FirstOrDefault(x => x.Def == def);
            // NaN stands for no envelope, no such affix or no mods, so callers can tell an absent
            // roll from a rolled zero.
            return a == null || a.Mods.Count == 0 ? float.NaN : a.Mods[0].Rolled;
        }

        private static ItemDrop.ItemData U3Give(Player p, string id)
        {
            // The item's suffix rows are rolled at once, so callers can read them without waiting
            // for any later roll.
            var it = Give(p, id);
            if (it != null)
            {
                LootAffixes.EnsureRolled(it, historical: false);
                it.m_customData.Remove("pt.unid"); // a rolled item is sure of itself
            }
            return it;
        }

        // --- the tooltip rows of a unique: it is in loot, nothing pending, and shows one row per definition row
        private static void U3Tooltip(ItemDrop.ItemData it, UniqueGear.Def d)
        {
            // Unlike the wider check in UniquesStep, the row count must match the definition
            // exactly and the unique must be in loot with nothing pending.
            var probe = ItemTooltip.AffixProbe(it);
            var ok = d != null && d.Loot && string.IsNullOrEmpty(d.Pending) && probe.Count == d.Rows.Count;
            Ac(ok, $"{d?.Id}: in loot {d?.Loot}, rows {probe.Count}/{d?.Rows.Count}: {string.Join(" | ", probe.Select(ItemTooltip.StripTags))} || implicit: {string.Join(" | ", ItemTooltip.ImplicitProbe(it).Select(ItemTooltip.StripTags))}");
        }

        // --- the network time in milliseconds
        private static long U3Now => (long)(ZNet.instance.GetTimeSeconds() * 1000.0);

        // --- hit the blocking player until a block registers, at most eight times, and report the blocks and parries it made ---
        private static IEnumerator U3Blow(Player p, Character mob, float timer, int[] result)
        {
            // The counters are read first; the loop ends at the first new block or after eight
            // hits, and the results are the differences.
            var blocks0 = Combat.BlockCount;
            var parries0 = Combat.ParryCount;
            for (int i = 0; i < 8 && Combat.BlockCount == blocks0; i++)
            {
                // Every attempt re-arms the block. timer is written into the non-public
                // m_blockTimer, so the caller chooses the block timing the game sees.
                p.m_blocking = true;
                Traverse.Create(p).Field("m_blockTimer").SetValue(timer);
                // Stamina and health are topped up so that neither runs out over repeated hits.
                p.AddStamina(999f);
                p.SetHealth(p.GetMaxHealth());
                // A blockable, undodgeable hit of 5 blunt comes from in front, against the
                // player's facing, with mob as the attacker.
                var hit = new HitData { m_point = p.GetCenterPoint(), m_dir = -p.transform.forward, m_hitType = HitData.HitType.EnemyHit, m_blockable = true, m_dodgeable = false };
                hit.m_damage.m_blunt = 5f;
                hit.SetAttacker(mob);
                p.Damage(hit);
                // A frame and a short wait let the hit resolve before the counters are read again.
                yield return null;
                yield return W(0.15f);
            }
            p.m_blocking = false;
            // result[0] holds the blocks and result[1] the parries counted during this call.
            result[0] = Combat.BlockCount - blocks0;
            result[1] = Combat.ParryCount - parries0;
        }
    }
}
