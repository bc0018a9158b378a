/*
 * Runs in-game self-test steps as coroutines and tallies each step's failed checks in acBad, which
 * every step zeroes first and prints as OK or FAIL at the end. The ward step equips each ward item
 * in turn and checks that it gets its own mesh and textures. The magma step casts the burst and
 * patch at two radii and checks the molten ground appears and is later gone. The item-making step
 * checks rarities, named affixes, sockets, stacks and gem levels, then ten descriptions that must
 * be refused, and finally Give. OldValues, OldN and OldName turn a map affix into rounded numbers
 * and a display name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using PassiveTree.Gems;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Finds a CraftMasteries option by name through reflection and tells whether it is
        // set to MagicPurse.
        private static bool CraftMasteriesOption(string name)
        {
            // Any exception from reading the fields is swallowed, so a failed lookup gives false,
            // the same as a name no section holds.
            try
            {
                // Only static fields are read, so GetValue(null) needs no instance.
                foreach (var field in typeof(CraftMasteries).GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static))
                {
                    // Fields that are not a string-to-Stat dictionary, or that lack the name, are
                    // skipped without failing the search.
                    if (!(field.GetValue(null) is Dictionary<string, Stat> section) || !section.TryGetValue(name, out var stat))
                    {
                        continue;
                    }
                    // The first section holding the name decides; a later section with the same
                    // name is never looked at.
                    return stat == Stat.MagicPurse;
                }
            }
            catch
            {
            }
            return false;
        }

        // The eight ward items. Equipping each puts its own child mesh in the hand with its
        // own textures, and taking the ward off again.
        private static IEnumerator MagicWardArt(Player player)
        {
            ErrStart();
            // The last line of this step reads acBad, so it is zeroed here to count only this
            // step's failed checks.
            acBad = 0;
            Clear(player);
            player.SetGodMode(true);
            yield return W(0.5f);
            foreach (string baseName in new[]
            {
                "Amber",
                "ElderEye",
                "Mire",
                "Crystal",
                "Briar",
                "Seeker",
                "Ember",
                "Norn"
            })
            {
                // Each item id is the base name wrapped as PT_<name>Ward, so "Ember" gives
                // "PT_EmberWard".
                string id = "PT_" + baseName + "Ward";
                ItemDrop.ItemData item = GiveRaw(player, id);
                if (item == null)
                {
                    // A ward that cannot be given counts as one failed check, and its equip,
                    // camera shots and unequip are skipped.
                    Ac(false, id + " item");
                    continue;
                }
                player.EquipItem(item);
                yield return W(ArenaFlat);
                // The mesh must sit on a child named PoV_MagicShieldArt and carry the item id as
                // its mesh name, so a shared or leftover mesh from another ward does not match.
                MeshFilter mesh = player.GetComponentsInChildren<MeshFilter>().FirstOrDefault(f => f.name == "PoV_MagicShieldArt" && f.sharedMesh?.name == id);
                Material mat = mesh?.GetComponent<MeshRenderer>()?.sharedMaterial;
                // One check covers the left-hand slot, the mesh, a material whose shader the GPU
                // supports, and a metallic-gloss texture; any one missing fails the ward.
                Ac(player.m_leftItem == item && mesh != null && mat != null && mat.shader.isSupported && mat.GetTexture("_MetallicGlossMap") != null, id + " equipped with its custom mesh and textures");
                if (mesh != null)
                {
                    Transform t = mesh.transform;
                    Vector3 worldUp = Vector3.up;
                    // These two must stand upright in the hand.
                    if (baseName == "Mire" || baseName == "Ember")
                    {
                        // A dot product above 0.15 means the mesh's up axis is within about 81
                        // degrees of world up; a ward lying flat or upside down gives 0 or less.
                        Ac(Vector3.Dot(t.up, worldUp) > 0.15f, id + " is upright on the equipped hand");
                    }
                    // The camera target is offset from the mesh's own axes, so the shot follows
                    // the ward whichever way the hand holds it.
                    yield return AgCam(t.position + t.forward * 2.15f + t.right * 0.65f + worldUp * 0.32f, t.position + worldUp * 0.19f, "ward-" + baseName, 0.4f);
                    yield return AgCam(t.position + t.forward * 1.25f + t.right * LumShare + worldUp * 0.2f, t.position, "ward-side-" + baseName, ArenaBumpsMax);
                }
                // Unequipping before the next ward frees the left hand, so the next mesh search
                // cannot find the previous ward.
                player.UnequipItem(item);
            }
            Line("magicwardart: " + (acBad == 0 ? "OK" : "FAIL " + acBad) + "; errors: " + ErrStop());
        }

        // The magma spell: the burst and the molten ground it leaves, looked at from several
        // angles, and the ground gone again after its time.
        private static IEnumerator MagmaLook1204Step(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows(Array.Empty<Mod>());
            p.SetGodMode(true);
            yield return ToArena(p);
            yield return GbOpenGround(p);
            yield return AuditSpot(p);
            // Forward is flattened to the ground plane and normalized, so a player looking up or
            // down still places both spots at ground distance.
            Vector3 fwd = p.transform.forward;
            fwd.y = 0;
            fwd.Normalize();
            // Crossing world up with the flat forward gives the player's right in Unity's
            // left-handed axes, for example (0,0,1) gives (1,0,0).
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            // Two radii, one to each side.
            int side = 0;
            foreach (float radius in new[]
            {
                2.5f,
                4.5f
            })
            {
                // Radius 2.5 goes 7 m ahead and 3 m to the left, radius 4.5 goes 7 m ahead and 4 m
                // to the right, so the two burns do not overlap.
                Vector3 at = p.transform.position + fwd * 7f + right * (side == 0 ? -3f : 4f);
                side++;
                // When the ground height is known the spot is put on it; otherwise the player's
                // own height stays.
                if (ZoneSystem.instance.GetGroundHeight(at, out var g))
                {
                    at.y = g;
                }
                yield return W(0.6f);
                // The blast itself and the burn directly.
                SpellLooks.Play(SpellLooks.Look.MagmaBurst, at + Vector3.up * 0.2f, Vector3.up, radius, SpellLooks.Tone.Fire);
                // The burn is started straight after the burst with a time of 3, the same 3 s the
                // last check of this loop waits for.
                SpellLooks.Play(SpellLooks.Look.MagmaPatch, at, Vector3.up, radius, SpellLooks.Tone.Fire, null, 3f);
                yield return W(0.6f);
                // Only a PT_MagmaGround within 1 m of the spot counts (squared distance below 1),
                // so ground from the other radius is not taken.
                GameObject ground = UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name == "PT_MagmaGround" && (t.position - at).sqrMagnitude < 1f).Select(t => t.gameObject).FirstOrDefault();
                // A missing ground counts as zero renderers showing.
                int shows = ground != null ? ground.GetComponentsInChildren<MeshRenderer>().Count(r => r.enabled) : 0;
                // The material and shader names of the molten ground go into the report.
                System.Collections.Generic.IEnumerable<string> matNames = ground != null
                    ? ground.GetComponentsInChildren<MeshRenderer>().Take(1).SelectMany(r => r.sharedMaterials).Select(m => m != null ? m.name + "/" + m.shader.name : "null")
                    : new string[0];
                // The pass needs the ground found, MagmaPools.LastCount between 4 and 7 puddles,
                // and at least one enabled renderer.
                Ac(ground != null && MagmaPools.LastCount >= 4 && MagmaPools.LastCount <= 7 && shows >= 1,
                    "radius " + radius + ": " + MagmaPools.LastCount + " puddles laid, " + shows + " showing at 0.6 s, spread " + MagmaPools.LastSpread.ToString("0.00") + " radii; materials " + string.Join(AgComma, matNames));
                // The tag carries the radius with one decimal, so the shots are named magma-r2.5
                // and magma-r4.5.
                string tag = "magma-r" + radius.ToString("0.0");
                yield return MkCamAt(at - fwd * 3.5f + Vector3.up * 3.5f, at, tag + "-burn-high", 0.1f);
                yield return MkCamAt(at - fwd * 5f + Vector3.up * 1.7f, at, tag + "-burn-low", 0.25f);
                // The top shot rises with the radius, 7.5 m up for 2.5 and 11.9 m up for 4.5, so
                // the whole patch stays in view.
                yield return MkCamAt(at - fwd * 0.6f + Vector3.up * (radius * 2.2f + 2f), at, tag + "-top", 0.25f);
                yield return W(Mathf.Max(0f, 0.9499999f));
                yield return MkCamAt(at - fwd * 3.5f + Vector3.up * 3.5f, at, tag + "-cooling", 0.05f);
                yield return W(1f);
                // ground was found earlier; Unity's == null also holds once the object is
                // destroyed, so this passes only if the ground was removed after its time.
                Ac(ground == null, "radius " + radius + ": the molten ground gone after its 3 s");
            }
            // The step's failed-check count and the text from ErrStop make one summary line.
            Line("  magmalook1204: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        // The bonus and danger values of a map affix at its tier and roll, rounded to one decimal.
        private static (float low, float high) OldValues(Encounters.HallMaps.MapAffix a)
        {
            // An affix whose id has no definition gives zero for both values.
            Encounters.HallMaps.MapAffixDef d = Encounters.HallMaps.MapAffixes.Get(a.Id);
            if (d == null)
            {
                return (0f, 0f);
            }
            // The tier is turned into an index from 0 to 4: tier 1 gives 4, tier 5 gives 0, and
            // tier 6 or higher also gives 0.
            int i = UnityEngine.Mathf.Clamp(6 - a.Tier - 1, 0, 4);
            // The roll moves between two neighbouring entries: roll 0 gives the next entry, roll 1
            // gives the entry at the index.
            float Lerp(float[] v)
            {
                if (v == null || v.Length == 0)
                {
                    return 0f;
                }
                float came = v[Mathf.Min(i, v.Length - 1)];
                float next = v[Mathf.Min(i + 1, v.Length - 1)];
                // Past the end of the array there is no next entry, so 80 % of the last value is
                // used; with 5 entries and index 4, 10 blends toward 8, and roll 0.5 gives 9.
                if (i + 1 >= v.Length)
                {
                    next = came * 0.8f;
                }
                return next + (came - next) * Mathf.Clamp01(a.Roll);
            }
            float[] bonusB = d.Bonus;
            // The arrays are reversed before indexing, so {10,20,30,40,50} becomes
            // {50,40,30,20,10} and tier 3 (index 2) at roll 0.5 gives 25.
            float[] bonus = bonusB == null ? null : bonusB.Reverse().ToArray();
            float[] dangerD = d.Danger;
            float[] danger = dangerD == null ? null : dangerD.Reverse().ToArray();
            float lo = Lerp(bonus);
            float dl = Lerp(danger);
            if (d.Family == "racks" || d.Family == "veins")
            {
                // The count only becomes a count once it is rounded.
                lo = Mathf.Round(lo);
            }
            if (d.Family == "stars" || d.Family == "boss-stars" || d.Family == "extra-bosses" || d.Family == "unique-sure")
            {
                // These take the tier's own value, not a blend.
                lo = bonus[Mathf.Clamp(i, 0, bonus.Length - 1)];
            }
            // Only the danger value is rounded to a whole number here; for racks and veins this
            // also rounds the bonus, while gold keeps its bonus blended.
            if (d.Family == "racks" || d.Family == "veins" || d.Family == "gold")
            {
                dl = Mathf.Round(dl);
            }
            // Both values are rounded to one decimal by scaling by 10; Unity's Mathf.Round sends a
            // .5 to the even whole number.
            return (Mathf.Round(lo * 10f) / 10f, Mathf.Round(dl * 10f) / 10f);
        }

        /// <summary>
        /// Whole values print with no decimals and others with at most one, using the invariant
        /// culture so 3 prints "3" and 2.5 prints "2.5" on any locale.
        /// </summary>
        private static string OldN(float f)
        {
            return f.ToString(f == Mathf.Round(f) ? "0" : "0.#", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Each known id passes its key and a default text to L.Id; any other id comes back
        /// unchanged as its name.
        /// </summary>
        private static string OldName(Encounters.HallMaps.MapAffixDef d)
        {
            switch (d.Id)
            {
                case "racks-elites":
                    return L.Id("enc.hmap.affix.racks-elites", "Armed Watch");
                case "chests-health":
                    return L.Id("enc.hmap.affix.chests-health", "Heavy Coffers");
                case "rarity-damage":
                    return L.Id("enc.hmap.affix.rarity-damage", "Gilded Peril");
                case "veins-rockfall":
                    return L.Id("enc.hmap.affix.veins-rockfall", "Restless Stone");
                case "extra-undead":
                    return L.Id("enc.hmap.affix.extra-undead", "Grave Spoils");
                case "gold-mines":
                    return L.Id("enc.hmap.affix.gold-mines", "Runed Hoard");
                case "stars-all":
                    return L.Id("enc.hmap.affix.stars-all", "Rising Host");
                case "boss-stars":
                    return L.Id("enc.hmap.affix.boss-stars", "Crowned Guardian");
                case "kill-loot":
                    return L.Id("enc.hmap.affix.kill-loot", "Spoils of the Fallen");
                case "extra-bosses":
                    return L.Id("enc.hmap.affix.extra-bosses", "Twin Thrones");
                case "unique-sure":
                    return L.Id("enc.hmap.affix.unique-sure", "Fated Treasure");
                default:
                    return d.Id;
            }
        }

        // `Selnotix.Api.Loot.Make(ItemSpec)` makes an item from a description: rarities,
        // named affixes, sockets, stacks, gem levels, and descriptions it refuses.
        private static IEnumerator MakeApi1201Step(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows(Array.Empty<Mod>());
            yield return ToArena(p);
            // The feature must report loot.make before the rest of the step relies on it.
            Ac(Selnotix.Api.Pov.Has("loot.make"), "the feature loot.make is there");
            // A rare, a common and a magic one of a real base at an exact level.
            ItemDrop.ItemData rare = Selnotix.Api.Loot.Make(new Selnotix.Api.ItemSpec { Item = "SwordIron", Level = 60, Rarity = Selnotix.Api.MakeRarity.Rare });
            ItemDrop.ItemData common = Selnotix.Api.Loot.Make(new Selnotix.Api.ItemSpec { Item = "SwordIron", Level = 60, Rarity = Selnotix.Api.MakeRarity.Common });
            ItemDrop.ItemData magicOne = Selnotix.Api.Loot.Make(new Selnotix.Api.ItemSpec { Item = "SwordIron", Level = 60, Rarity = Selnotix.Api.MakeRarity.Magic });
            // A rare needs at least three affixes, a common none and a magic one or two, and the
            // rare must keep item level 60.
            Ac(rare != null && Rarity.Of(rare) == ItemRarity.Rare && Selnotix.Api.Items.ItemLevel(rare) == 60
                && Selnotix.Api.Items.Affixes(rare).Count >= 3 && common != null && Rarity.Of(common) == ItemRarity.Common
                && Selnotix.Api.Items.Affixes(common).Count == 0
                && magicOne != null && Rarity.Of(magicOne) == ItemRarity.Magic
                && Selnotix.Api.Items.Affixes(magicOne).Count >= 1 && Selnotix.Api.Items.Affixes(magicOne).Count <= 2,
                string.Format("a rare, a common and a magic iron sword of level 60: {0}, {1} and {2} affixes, item level {3}",
                    Selnotix.Api.Items.Affixes(rare).Count, Selnotix.Api.Items.Affixes(common).Count,
                    Selnotix.Api.Items.Affixes(magicOne).Count, Selnotix.Api.Items.ItemLevel(rare)));
            // Affixes that can roll on the base at this level, with at least one ordinary tier.
            System.Collections.Generic.List<Selnotix.Api.AffixDefinition> rollable = Selnotix.Api.AffixCatalog.RollableOn(common, 60).Where(d => d.Tiers.Any(t => !t.Special && !t.Endgame)).ToList();
            // The ordinary affixes are split by place so a prefix and a suffix can be named.
            System.Collections.Generic.List<Selnotix.Api.AffixDefinition> rollablePrefixes = rollable.Where(d => d.Place == Selnotix.Api.AffixPlace.Prefix).ToList();
            System.Collections.Generic.List<Selnotix.Api.AffixDefinition> rollableSuffixes = rollable.Where(d => d.Place == Selnotix.Api.AffixPlace.Suffix).ToList();
            // At least two distinct prefixes and one suffix must be rollable here; with fewer,
            // these lookups throw and the step stops.
            Selnotix.Api.AffixDefinition pfx = rollablePrefixes[0];
            Selnotix.Api.AffixDefinition pfx2 = rollablePrefixes.First(d => d.Id != pfx.Id);
            Selnotix.Api.AffixDefinition sfx = rollableSuffixes[0];
            // The last ordinary tier of the first prefix is named, so the check also proves a tier
            // chosen by id is kept.
            string tier = pfx.Tiers.Last(t => !t.Special && !t.Endgame).Id;
            // With Fill off nothing is rolled beyond what is named, so the magic item should hold
            // exactly the one prefix.
            ItemDrop.ItemData named = Selnotix.Api.Loot.Make(new Selnotix.Api.ItemSpec
            {
                Item = "SwordIron", Level = 60, Rarity = Selnotix.Api.MakeRarity.Magic, Fill = false,
                Affixes = { new Selnotix.Api.AffixPick(pfx.Id, tier) }
            });
            // The list is read only when the item exists, so a refused item fails the check
            // instead of throwing.
            System.Collections.Generic.IReadOnlyList<Selnotix.Api.AffixInfo> namedAffixes = named != null ? Selnotix.Api.Items.Affixes(named) : null;
            Ac(named != null && namedAffixes.Count == 1 && namedAffixes[0].Id == pfx.Id
                && namedAffixes[0].Tier == tier && Rarity.Of(named) == ItemRarity.Magic,
                "one named affix at a named tier, nothing else: " + pfx.Id + " " + tier + " -> " + Describe(named));
            // A rare of exactly two named affixes, a prefix and a suffix, stays as ordered.
            ItemDrop.ItemData sfxOnly = Selnotix.Api.Loot.Make(new Selnotix.Api.ItemSpec
            {
                Item = "SwordIron", Level = 60, Rarity = Selnotix.Api.MakeRarity.Rare, Fill = false,
                Affixes = { new Selnotix.Api.AffixPick(pfx.Id, null), new Selnotix.Api.AffixPick(sfx.Id, null) }
            });
            // A null tier lets the tier be chosen; only the ids, the count of two and the rare
            // rarity are checked.
            Ac(sfxOnly != null && Selnotix.Api.Items.Affixes(sfxOnly).Count == 2
                && Rarity.Of(sfxOnly) == ItemRarity.Rare
                && Selnotix.Api.Items.Affixes(sfxOnly).Any(a => a.Id == pfx.Id)
                && Selnotix.Api.Items.Affixes(sfxOnly).Any(a => a.Id == sfx.Id),
                "a rare with exactly two named affixes stays as ordered: " + Describe(sfxOnly));
            // A named affix and the rest rolled: the named one comes back once.
            ItemDrop.ItemData stays = Selnotix.Api.Loot.Make(new Selnotix.Api.ItemSpec
            {
                Item = "SwordIron", Level = 60, Rarity = Selnotix.Api.MakeRarity.Rare,
                Affixes = { new Selnotix.Api.AffixPick(pfx.Id, null) }
            });
            // Fill is left as it stands, so the rest is rolled; the named prefix must appear
            // exactly once among at least three affixes.
            Ac(stays != null && Selnotix.Api.Items.Affixes(stays).Count >= 3
                && Selnotix.Api.Items.Affixes(stays).Count(a => a.Id == pfx.Id) == 1,
                string.Format("a named affix and the rest rolled: {0} affixes, the named one once",
                    Selnotix.Api.Items.Affixes(stays).Count));
            // No rarity given and two named prefixes: the item becomes a rare.
            ItemDrop.ItemData twoPrefix = Selnotix.Api.Loot.Make(new Selnotix.Api.ItemSpec
            {
                Item = "SwordIron", Level = 60, Fill = false,
                Affixes = { new Selnotix.Api.AffixPick(pfx.Id, null), new Selnotix.Api.AffixPick(pfx2.Id, null) }
            });
            // With no rarity given, two named prefixes must lead to a rare holding just those two.
            Ac(twoPrefix != null && Rarity.Of(twoPrefix) == ItemRarity.Rare
                && Selnotix.Api.Items.Affixes(twoPrefix).Count == 2,
                "a rolled rarity makes room for two named prefixes: " + Rarity.Of(twoPrefix));
            // Sockets, corruption and custom data.
            ItemDrop.ItemData ring = Selnotix.Api.Loot.Make(new Selnotix.Api.ItemSpec { Item = "SwordIron", Level = 60, Rarity = Selnotix.Api.MakeRarity.Rare, Sockets = 2 });
            // Asking for zero sockets must give an item with none.
            ItemDrop.ItemData neck0 = Selnotix.Api.Loot.Make(new Selnotix.Api.ItemSpec { Item = "SwordIron", Level = 60, Rarity = Selnotix.Api.MakeRarity.Rare, Sockets = 0 });
            // The Data entry must end up in the item's custom data under the same key.
            ItemDrop.ItemData corrupted = Selnotix.Api.Loot.Make(new Selnotix.Api.ItemSpec { Item = "SwordIron", Level = 60, Rarity = Selnotix.Api.MakeRarity.Rare, Corrupted = true, Data = { { "selftest.api.mark", "1" } } });
            Ac(ItemSockets.Count(ring) == 2 && ItemSockets.Count(neck0) == 0
                && corrupted != null && Selnotix.Api.Items.IsCorrupted(corrupted) && corrupted.m_customData["selftest.api.mark"] == "1",
                string.Format("sockets as ordered ({0} and {1}); a corrupted one is corrupted and whole; custom data is written",
                    ItemSockets.Count(ring), ItemSockets.Count(neck0)));
            // The same id twice makes the same item.
            ItemDrop.ItemData sameOne = Selnotix.Api.Loot.Make(new Selnotix.Api.ItemSpec { Item = "SwordIron", Level = 60, Id = "makeapi-same" });
            // Two calls with the same Id must give items whose Describe text matches.
            ItemDrop.ItemData sameTwo = Selnotix.Api.Loot.Make(new Selnotix.Api.ItemSpec { Item = "SwordIron", Level = 60, Id = "makeapi-same" });
            Ac(sameOne != null && Describe(sameOne) == Describe(sameTwo), "the same id makes the same item: " + Describe(sameOne));
            // A base by type, a unique by type, and a plain stack.
            ItemDrop.ItemData byType = Selnotix.Api.Loot.Make(new Selnotix.Api.ItemSpec { Type = "weapons", Level = 60, Rarity = Selnotix.Api.MakeRarity.Magic });
            // A unique is asked for by type alone, at level 100.
            ItemDrop.ItemData byKind = Selnotix.Api.Loot.Make(new Selnotix.Api.ItemSpec { Type = "unique", Level = 100 });
            // Thunderstone is given only an item and a stack size, so this is a plain stack.
            ItemDrop.ItemData stack = Selnotix.Api.Loot.Make(new Selnotix.Api.ItemSpec { Item = "Thunderstone", Stack = 5 });
            bool movesBase = byType != null && byType.IsWeapon() && Rarity.Of(byType) == ItemRarity.Magic
                && byKind != null && Rarity.Of(byKind) == ItemRarity.Unique && stack != null && stack.m_stack == 5;
            Ac(movesBase, string.Format("a base by type: a magic {0}; a unique by type: {1}; a plain stack of {2}",
                byType != null ? byType.m_dropPrefab?.name : null, byKind != null ? byKind.m_dropPrefab?.name : null,
                stack?.m_stack));
            // A skill gem made at an exact level keeps it.
            Gems.GemDef spell = Gems.GemCatalog.All.FirstOrDefault(g => g.IsSpell && !g.Rankless && ObjectDB.instance.GetItemPrefab(g.PrefabId) != null);
            // Only a spell gem with ranks and a real prefab is used; if none exists the gem stays
            // null and the check fails.
            ItemDrop.ItemData gemM = spell != null ? Selnotix.Api.Loot.Make(new Selnotix.Api.ItemSpec { Item = spell.PrefabId, GemLevel = 7 }) : null;
            // The made gem must report rank 7, the GemLevel asked for.
            Ac(gemM != null && Gems.GemItems.RankOf(gemM) == 7,
                string.Format("a skill gem of an ordered level: {0} level {1}", spell?.Id, gemM != null ? Gems.GemItems.RankOf(gemM) : 0));
            // Descriptions that must be refused, each with a reason.
            bool ok = true;
            // why gathers a text per refusal, joined with " | " into the result line.
            System.Collections.Generic.List<string> why = new System.Collections.Generic.List<string>();
            // &= on bools evaluates every call, so all ten descriptions are tried even after one
            // fails.
            ok &= AptCheck(why,
                new Selnotix.Api.ItemSpec { Item = "NoSuchItem" });
            // An item and a type given together.
            ok &= AptCheck(why,
                new Selnotix.Api.ItemSpec { Item = "SwordIron", Type = "weapons" });
            ok &= AptCheck(why,
                new Selnotix.Api.ItemSpec { Type = "spoons" });
            // An affix id that does not exist.
            ok &= AptCheck(why,
                new Selnotix.Api.ItemSpec { Item = "SwordIron", Affixes = { new Selnotix.Api.AffixPick("no-such-affix", null) } });
            // A real prefix with a tier id T99.
            ok &= AptCheck(why,
                new Selnotix.Api.ItemSpec { Item = "SwordIron", Affixes = { new Selnotix.Api.AffixPick(pfx.Id, "T99") } });
            // A common asked to carry an affix.
            ok &= AptCheck(why,
                new Selnotix.Api.ItemSpec { Item = "SwordIron", Rarity = Selnotix.Api.MakeRarity.Common, Affixes = { new Selnotix.Api.AffixPick(pfx.Id, null) } });
            // The same two prefixes that made a rare above, here forced to magic.
            ok &= AptCheck(why,
                new Selnotix.Api.ItemSpec { Item = "SwordIron", Level = 60, Rarity = Selnotix.Api.MakeRarity.Magic, Fill = false,
                    Affixes = { new Selnotix.Api.AffixPick(pfx.Id, null), new Selnotix.Api.AffixPick(pfx2.Id, null) } });
            // The same prefix named twice on a rare.
            ok &= AptCheck(why,
                new Selnotix.Api.ItemSpec { Item = "SwordIron", Level = 60, Rarity = Selnotix.Api.MakeRarity.Rare,
                    Affixes = { new Selnotix.Api.AffixPick(pfx.Id, null), new Selnotix.Api.AffixPick(pfx.Id, null) } });
            // A unique rarity asked of the plain SwordIron base.
            ok &= AptCheck(why,
                new Selnotix.Api.ItemSpec { Item = "SwordIron", Rarity = Selnotix.Api.MakeRarity.Unique });
            // A rare rarity asked of the Thunderstone stack item.
            ok &= AptCheck(why,
                new Selnotix.Api.ItemSpec { Item = "Thunderstone", Rarity = Selnotix.Api.MakeRarity.Rare });
            Ac(ok, "refused with a reason: " + string.Join(" | ", why.ToArray()));
            // Give puts the made stack into the player's inventory.
            int thDundit = p.GetInventory().CountItems("$item_thunderstone", -1, true);
            Selnotix.Api.Loot.Give(p, new[] { stack });
            // Give must add exactly the five Thunderstones of the made stack.
            Ac(p.GetInventory().CountItems("$item_thunderstone", -1, true) == thDundit + 5,
                "Give puts a made item into the player's inventory");
            // The player is cleared again after Give, so what this step added does not carry into
            // later steps.
            Clear(p);
            Rows(Array.Empty<Mod>());
            Line("  makeapi1201: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
