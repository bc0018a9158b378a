/*
 * Builds and checks test data inside a running world. ItDoc walks every registered item base and
 * records, for each stage it can reach, the roll range of each implicit row, together with its
 * tooltip card, crafting category and tags. ItShape reduces that document to a short fingerprint.
 * Two coroutine steps spawn a boar, an anvil, a ring and a wolf and record each check through Ac,
 * which counts failures in acBad. The remaining helpers log ring-slot moves with a stack trace,
 * search a transform hierarchy by name, and list the colliders between a point and a character.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>The stages, the item words and every registered base with its implicit rows per stage and its card.</summary>
    static Dictionary<string, object> ItDoc()
    {
        // Each stage index maps to a biome, and that biome's level is the item level used for
        // previews at that stage.
        var stages = PassiveTree.Loot.ItemAscension.StageBiomes;
        var biomes = new List<object>();
        for (var i = 0; i < stages.Length; i++)
            biomes.Add(new Dictionary<string, object> { { "name", EtPlain(PassiveTree.Loot.ItemAscension.BiomeName(stages[i])) }, { "level", BiomeLevels.Of(stages[i]) } });

        // An id whose localised text is missing or empty maps to an empty string instead of being
        // left out, so every word in ItWords appears as a key.
        var words = new Dictionary<string, object>();
        foreach (var word in ItWords)
            words[word] = L.TryId(word, out var text) && !string.IsNullOrEmpty(text) ? EtPlain(text) : "";

        var bases = new List<object>();
        // Ids are sorted ordinally so the export and its fingerprint come out in the same order
        // from run to run.
        foreach (var id in Implicits.Registered().OrderBy(x => x, StringComparer.Ordinal))
        {
            var prefab = ObjectDB.instance.GetItemPrefab(id);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // A prefab without an ItemDrop or shared data cannot be previewed, so it is skipped
            // silently.
            if (drop?.m_itemData?.m_shared == null) continue;
            var item = ItPreview(prefab, 0);
            var isFixed = false;
            // If Rarity.Fixed throws, the base is exported as not fixed instead of stopping the
            // export.
            try { isFixed = Rarity.Fixed(item, out _); } catch { }
            if (Jewels.IsSpecial(item) || Runes.IsCurrency(item)) continue;

            // The implicit rows are keyed from the level-0 preview. Later stages only add values
            // to these ids, and any row that appears only at a higher stage is dropped.
            var first = PassiveTree.Loot.ItemAscension.ImplicitStage(item);
            var tags = PassiveTree.Loot.ItemTags.Of(item);
            var defs = new List<Implicits.Def>();
            var rows = new Dictionary<string, List<object>>();
            foreach (var row in Implicits.Rows(item))
            {
                defs.Add(row.Item1);
                rows[row.Item1.Id] = new List<object>();
            }
            // The walk starts at the base's own first stage. For example, first = 2 with five
            // stages previews stages 2, 3 and 4, each at its biome's level.
            for (var stage = first; stage < stages.Length; stage++)
            {
                var preview = ItPreview(prefab, BiomeLevels.Of(stages[stage]));
                // A biome level that does not map back to its own stage is reported as a failure,
                // and no rows are taken from that stage.
                if (PassiveTree.Loot.ItemAscension.ImplicitStage(preview) != stage)
                {
                    Ac(false, $"{id}: item level {BiomeLevels.Of(stages[stage])} is not stage {stage}");
                    continue;
                }
                foreach (var row in Implicits.Rows(preview))
                    if (rows.TryGetValue(row.Item1.Id, out var list))
                        list.Add(new Dictionary<string, object> { { "stage", stage }, { "min", row.Item2 }, { "max", row.Item3 } });
            }
            var implicits = new List<object>();
            foreach (var def in defs)
                implicits.Add(new Dictionary<string, object> { { "def", def.Id }, { "line", EtPlain(Implicits.Line(def, "#")) }, { "rows", rows[def.Id] } });

            var card = PassiveTree.UI.ItemTooltip.CardProbe(item);
            // A localised name under "item.<id>.name" is preferred, and the card's name is the
            // fallback.
            var name = L.TryId("item." + id + ".name", out var named) && !string.IsNullOrEmpty(named) ? named : card.Name;
            var sub = PassiveTree.UI.CraftCategories.SubOf(item, id);
            var section = PassiveTree.UI.CraftCategories.SectionOf(item);
            // The checks run in order, so a base tagged both paired and two_handed is exported as
            // "paired".
            var grip = tags.Has("paired") ? "paired" : tags.Has("two_handed") ? "two" : tags.Has("one_handed") ? "one" : "";
            bases.Add(new Dictionary<string, object>
            {
                { "id", id },
                { "name", EtPlain(name) },
                { "fixed", isFixed },
                { "canHave", Rarity.CanHave(item) },
                { "recipe", ObjectDB.instance.GetRecipe(drop.m_itemData) != null },
                { "first", first },
                { "cat", section.Item2 },
                { "catOrder", section.Item1 },
                { "sub", EtPlain(sub.Item2) },
                { "subOrder", sub.Item1 },
                { "grip", grip },
                { "defence", EquipmentDefences.HasBase(item) && !tags.Has("shield") ? EquipmentDefences.Kind(item).ToString() : "" },
                { "shield", tags.Has("shield") ? EquipmentDefences.ShieldKindOf(item).ToString() : "" },
                { "kind", tags.Has("quiver") ? "quiver" : tags.Has("ring") ? "ring" : tags.Has("belt") ? "belt" : tags.Has("trinket") ? "trinket" : tags.Has("jewel") ? "jewel" : "" },
                { "tags", tags.ToString() },
                { "implicits", implicits },
                { "card", new Dictionary<string, object>
                    {
                        { "name", EtPlain(card.Name) },
                        { "rarity", card.Rare.ToString().ToLowerInvariant() },
                        { "typeOnly", card.NoRarity },
                        { "type", EtPlain(card.TypeWord) },
                        { "implicits", card.Implicits.Select(x => (object)EtPlain(x)).ToList() },
                    } },
            });
        }
        // The result has three keys, "biomes", "words" and "bases", which ItShape reads back
        // through casts.
        return new Dictionary<string, object> { { "biomes", biomes }, { "words", words }, { "bases", bases } };
    }

    /// <summary>A short fingerprint of the bases and their implicit rows: length and hash.</summary>
    static string ItShape(Dictionary<string, object> doc)
    {
        // Only ids, first stages, def ids and row ranges go into the string. Names, cards and
        // categories can change without changing the fingerprint.
        var sb = new StringBuilder();
        foreach (Dictionary<string, object> b in (List<object>)doc["bases"])
        {
            sb.Append(b["id"]).Append(b["first"]);
            foreach (Dictionary<string, object> imp in (List<object>)b["implicits"])
            {
                sb.Append('|').Append(imp["def"]);
                foreach (Dictionary<string, object> row in (List<object>)imp["rows"])
                    sb.Append(row["stage"]).Append(':').Append(row["min"]).Append('-').Append(row["max"]).Append(',');
            }
        }
        // The result is the string's length, then a colon, then its hash as eight lowercase hex
        // digits, for example "5120:0a3f9c12".
        return sb.Length + ":" + sb.ToString().GetHashCode().ToString("x8");
    }

    /// <summary>
    /// Searches depth first in pre-order: each child is tested, then its whole subtree, before the
    /// next sibling. The root itself is never compared, and null means no match.
    /// </summary>
    static Transform FindDeep(Transform t, string name)
    {
        foreach (Transform child in t)
        {
            if (child.name == name) return child;
            var d = FindDeep(child, name);
            if (d != null) return d;
        }
        return null;
    }

    static void RingTrapLog(string what)
    {
        // The full stack trace goes with each entry so the log shows which caller moved or freed a
        // ring cell.
        Plugin.Log?.LogInfo("[RingTrap] " + what + " at\n" + System.Environment.StackTrace);
    }

    static void RingTrapMoveOut(Gear.Slot slot)
    {
        // Only slots from Ring through Finger5, inclusive, are logged. All other slot moves are
        // ignored.
        if (slot >= Gear.Slot.Ring && slot <= Gear.Slot.Finger5) RingTrapLog("Cells.MoveOut " + slot);
    }

    static void RingTrapFree()
    {
        RingTrapLog("EquipRows.FreeCell");
    }

    static void RingTrapUnequip(ItemDrop.ItemData item)
    {
        // Null items and items that are not rings produce no log line.
        if (item == null || !Gear.State.IsRingItem(item)) return;
        RingTrapLog("UnequipItem " + Gear.State.Prefab(item));
    }

    static IEnumerator Inbox1117bStep(Player p)
    {
        // Error capture and the acBad count start fresh here, and the closing Line reports both.
        ErrStart();
        acBad = 0;
        Clear(p);
        Rows();
        p.SetGodMode(true);
        yield return W(0.2f);
        // The boar stands 3 m in front of the player with no rarity mod. If the spawn fails, only
        // one failure is recorded and the combat checks are skipped.
        var boar = TgMob(new List<GameObject>(), "Boar", p.transform.position + p.transform.forward * 3f, p.transform.forward, RarityMods.Mod.None);
        yield return W(0.3f);

        if (boar != null)
        {
            // This row lets Consume take a quarter of a Bleeding wound on a Knives crit, which is
            // where the 0.25 in the checks below comes from.
            Rows(Row("{\"stat\":\"Consume\",\"subjects\":[\"Bleeding\",\"Knives\"],\"after\":\"Crit\",\"value\":0.25}"));
            yield return W(0.1f);
            var ss = Progress.Current.Stats;
            Combat.OpenWound(boar, 400f, p);
            yield return W(0.2f);
            var wound = Combat.BleedLeft(boar);
            var hit = new HitData();
            hit.m_damage.m_pierce = 10f;
            hit.m_skill = Skills.SkillType.Knives;
            hit.SetAttacker(p);
            // The hit is marked as a crit and the Crit trigger fires before ConsumeOps.Hit, so the
            // row's "after": "Crit" condition is met.
            CriticalHits.TestMarkCrit(hit);
            Events.Mark(Trigger.Crit);
            ConsumeOps.Hit(boar, hit, ss);
            // Hit must leave the 10 pierce untouched. The consumed share is only added when Land
            // runs.
            Ac(Mathf.Abs(hit.m_damage.m_pierce - 10f) < 0.01f,
               $"t2305: the consumed wound waits for the end of the preparation (pierce {hit.m_damage.m_pierce:0.#} before Land)");
            var landed = ConsumeOps.Land(hit);
            // Worked example: a wound of 80 gives an expected share of 20 (tolerance 0.5), and the
            // pierce becomes 30.
            Ac(wound > 0f && Mathf.Abs(landed - wound * 0.25f) < 0.5f && Mathf.Abs(hit.m_damage.m_pierce - 10f - landed) < 0.01f,
               $"t2305: then lands as the wound's share: wound {wound:0.#}, landed {landed:0.#} (expected {wound * 0.25f:0.#})");

            HitVerdicts.Capture(boar, hit, ss, Subjects.None, landed);
            var spent = HitVerdicts.SpentOf(hit);
            // The share counts as spent for ailment build-up in proportion to its part of the
            // total damage. In the example, 20 of 30 gives 0.667.
            var ratio = landed / hit.m_damage.GetTotalDamage();
            Ac(spent > 0f && Mathf.Abs(spent - ratio) < 0.01f,
               $"t2305: the landed share builds no ailment: spent {spent:0.###} (expected {ratio:0.###})");

            // SetPos(0) rewinds the package between writing and reading, so the round trip shows
            // whether the spent share survives serialisation.
            var marks = new ZPackage();
            hit.Serialize(ref marks);
            marks.SetPos(0);
            var fooded = new HitData();
            fooded.Deserialize(ref marks);
            Ac(Mathf.Abs(HitVerdicts.SpentOf(fooded) - spent) < 0.001f, $"t2305: the share rides the hit to the target's owner: {HitVerdicts.SpentOf(fooded):0.###}");
            // A hit captured with 0 landed must report 0 spent, meaning no share is deducted from
            // its ailments.
            var nothing = new HitData();
            nothing.m_damage.m_pierce = 10f;
            nothing.SetAttacker(p);
            HitVerdicts.Capture(boar, nothing, ss, Subjects.None, 0f);
            Ac(HitVerdicts.SpentOf(nothing) == 0f, "t2305: a hit with nothing consumed builds ailments in full");
            Rows();
            yield return W(0.1f);
            Gone(new List<Character> { boar });
        }
        else Ac(false, "t2305: a boar to test on");

        var front = p.transform.forward;
        front.y = 0f;
        front.Normalize();
        // The anvil is placed 3 m behind the player on the level, facing the same way, and only
        // when the prefab exists.
        var anvilGo = PassiveTree.RunicCraft.Anvil.Prefab != null ? UnityEngine.Object.Instantiate(PassiveTree.RunicCraft.Anvil.Prefab, p.transform.position - front * 3f, Quaternion.LookRotation(front)) : null;
        yield return W(1.5f);
        var look = anvilGo != null ? anvilGo.GetComponent<PassiveTree.RunicCraft.AnvilLook>() : null;
        if (look != null)
        {
            var steady = look.Steady;
            // Twelve flashes, two frames apart, must not stack. The peak must stay below steady +
            // 2.5, just above one flash of 2.4, and after ArenaFlat the intensity must be back
            // within 0.01 of steady.
            for (var i = 0; i < 12; i++) { look.Flash(new Color(0.45f, 0.8f, 1f), 2.4f); yield return null; yield return null; }
            var during = look.Intensity;
            yield return W(ArenaFlat);
            Ac(during > steady && Mathf.Abs(look.Intensity - steady) < 0.01f && during < steady + 2.5f,
               $"t2304: twelve quick strikes flash and settle back: steady {steady:0.##}, during {during:0.##} (at most one flash high), after {look.Intensity:0.##}");
        }
        else Ac(false, "t2304: a runic anvil with its look stands");
        if (anvilGo != null)
        {
            // A valid networked anvil is removed through its ZNetView, and any other anvil through
            // Unity's Destroy.
            var nv = anvilGo.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) nv.Destroy();
            else UnityEngine.Object.Destroy(anvilGo);
        }

        // Ring cells are emptied first so that the baseline stats contain no ring.
        EmptyRingCells(p);
        yield return W(0.3f);
        var stats1 = Progress.Current.Stats;
        var restOff = Effects.RestedDurationFactor(stats1);
        var comfortOff = Effects.ComfortTotal(stats1, p, 10);
        var ring = Give(p, "PT_Unique_RingComfort");
        var worn = ring != null && Gear.UtilitySlots.PutRing(p, ring);
        yield return W(0.6f);
        var stats2 = Progress.Current.Stats;
        var restOn = Effects.RestedDurationFactor(stats2);
        var comfortOn = Effects.ComfortTotal(stats2, p, 10);
        var env = ring != null ? Loot.GearEnvelope.Of(ring) : null;
        var comfort = env?.Affixes.FirstOrDefault(a => a.Def == "unique.comfort")?.Mods.FirstOrDefault()?.Rolled ?? 0f;
        // The worn ring must scale rested duration by 0.8. For example, a factor of 1.5 becomes
        // 1.2.
        Ac(worn && restOff > 0f && Mathf.Abs(restOn / restOff - 0.8f) < 0.01f,
           $"t2312: Hearth in the Pocket worn shortens the rest ×{(restOff > 0f ? restOn / restOff : 0f):0.##} (expected ×0.8; {restOff:0.##} -> {restOn:0.##})");
        // Comfort must rise by exactly the rolled comfort affix, rounded to an integer.
        Ac(worn && comfort > 0f && comfortOn - comfortOff == Mathf.RoundToInt(comfort),
           $"t2312: and its comfort counts: {comfortOff} -> {comfortOn} (rolled +{comfort:0})");
        if (ring != null) { EmptyRingCells(p); p.GetInventory().RemoveItem(ring); yield return W(0.3f); }

        // The same ring kept only in the inventory must leave the factor at its ring-free
        // baseline.
        var bagOnly = Give(p, "PT_Unique_RingComfort");
        yield return W(0.6f);
        Ac(Mathf.Abs(Effects.RestedDurationFactor(Progress.Current.Stats) - restOff) < 0.01f,
           $"t2312: in the bag it does nothing: ×{Effects.RestedDurationFactor(Progress.Current.Stats) / restOff:0.##}");
        if (bagOnly != null) p.GetInventory().RemoveItem(bagOnly);
        Clear(p);
        yield return W(0.1f);
        Line("  inbox1117b: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
    }

    static bool NoEvade1119b(ref bool __result)
    {
        __result = false;
        return false;
    }

    /// <summary>Every world setting's default is the mod's own and a setting resets to it; a node of a class not usable now can be given back; a companion on follow comes through a portal with its owner.</summary>
    static IEnumerator Inbox1119dStep(Player p)
    {
        ErrStart();
        acBad = 0;
        Clear(p);
        Rows();
        yield return ToArena(p);

        // Every effective setting whose declared default differs from the factory default is
        // counted, and only the first one is named in the message.
        var stray = 0;
        string why = null;
        foreach (var e in RuntimeSettings.EffectiveEntries())
        {
            var key = e.Definition.Section + "/" + e.Definition.Key;
            var intervened = RuntimeSettings.FactoryDefault(key);
            if (Equals(e.DefaultValue, intervened)) continue;
            stray++;
            if (why == null) why = $"{key}: default {e.DefaultValue}, mod's own {intervened}";
        }
        Ac(stray == 0, $"t2386 every world setting's default is the mod's own: {stray} differ{(why != null ? " (" + why + ")" : "")}");

        {
            // The XP multiplier is raised to 5 and then reset to its default, one frame apart. The
            // value held before the test is restored afterwards.
            var xp = Plugin.XpMultiplier;
            var was = xp.Value;
            var def = (float)xp.DefaultValue;
            DifficultyAdmin.Set(xp, 5f);
            yield return null;
            var maxed = xp.Value;
            DifficultyAdmin.Set(xp, (float)xp.DefaultValue);
            yield return null;
            Ac(Mathf.Approximately(maxed, 5f) && Mathf.Approximately(xp.Value, def) && Mathf.Approximately(def, (float)RuntimeSettings.FactoryDefault(xp.Definition.Section + "/" + xp.Definition.Key)),
               $"t2386 Experience x5 -> reset -> {xp.Value} (mod's default {def})");
            DifficultyAdmin.Set(xp, was);
        }

        // The test needs a class with more than one node, a start node, and no current
        // playability. Without one it is reported as a skip, not a failure.
        var kit = ClassTrees.All.FirstOrDefault(x => x.Nodes.Count > 1 && !ClassTrees.Playable(x.Key) && x.Nodes.Any(n => n.Start));
        if (kit == null) { Line("  SKIP t2374: every class is usable for this character"); }
        else
        {
            var start = kit.Nodes.First(n => n.Start);
            var plain = kit.Neighbours(start).FirstOrDefault(n => !n.Start);
            var free = ClassTrees.TestFree;
            // TestFree and both customData keys are saved and then restored in the finally block.
            // A key that was absent before is removed again, not left empty.
            ClassTrees.TestFree = true;
            p.m_customData.TryGetValue("pt.sub.active", out var was);
            p.m_customData.TryGetValue(ClassTrees.SaveKey(kit.Key), out var had);
            try
            {
                p.m_customData["pt.sub.active"] = kit.Key;
                // Saving the neighbour node as the chosen one, and adding at least one coin for
                // the refund, sets up a bought node that Toggle can give back.
                p.m_customData[ClassTrees.SaveKey(kit.Key)] = plain.Local;
                p.GetInventory().AddItem("Coins", Mathf.Max(1, ClassTrees.RefundCost(1)), 1, 0, 0L, "", false, false);
                var bought = ClassTrees.Choices(p, kit).Contains(plain.Local);
                var refunded = ClassTrees.Toggle(kit, plain);
                Ac(bought && refunded && !ClassTrees.Choices(p, kit).Contains(plain.Local),
                   $"t2374 {kit.Key} (not usable now): right-click gives back {plain.Local}: taken {bought}, toggled {refunded}");
            }
            finally
            {
                ClassTrees.TestFree = free;
                if (was != null) p.m_customData["pt.sub.active"] = was; else p.m_customData.Remove("pt.sub.active");
                if (had != null) p.m_customData[ClassTrees.SaveKey(kit.Key)] = had; else p.m_customData.Remove(ClassTrees.SaveKey(kit.Key));
                // Stats are recomputed after the restore so that the temporary class choice leaves
                // nothing behind.
                Progress.Current?.RecomputeStats();
            }
        }

        Character wolf = null;
        {
            var pr = Progress.Current;
            // BeastPortal is raised for this test only. The finally block takes it back when the
            // coroutine completes or is disposed.
            pr.Stats.Add(Stat.BeastPortal, 1f);
            try
            {
                // The wolf spawns 25 m past herd range, so the portal check covers a following
                // companion that is outside that range.
                var beyond = Tunables.Of("herd.range") + 25f;
                wolf = Mob(p, "Wolf", GroundAt(p.transform.position + Fw(p) * beyond));
                yield return W(1.5f);
                if (wolf != null) { wolf.SetTamed(true); Companions.MakeCompanion(wolf, "Stuck"); yield return W(0.5f); }
                var followed = wolf != null && Companions.IsMine(wolf) && Companions.Follows(wolf, p);
                Ac(followed, $"t2396 a companion on follow stands {beyond:0} m away (herd range {Tunables.Of("herd.range"):0})");
                if (followed)
                {
                    var wid = wolf.GetZDOID();
                    // The player jumps 320 m to the right and lands 1 m above ground height when a
                    // world generator exists. The wait lasts up to 40 s in 0.25 s steps while
                    // teleporting, then 3 more seconds.
                    var spot = p.transform.position + Rt(p) * 320f;
                    spot.y = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(spot.x, spot.z) + 1f : spot.y;
                    p.TeleportTo(spot, p.transform.rotation, true);
                    for (var w = 0f; w < 40f && p.IsTeleporting(); w += 0.25f) yield return W(0.25f);
                    yield return W(3f);
                    // The companion is located through its stored ZDO, which still exists even
                    // when its object is not loaded, and it must be within 15 m of the player.
                    var z = ZDOMan.instance.GetZDO(wid);
                    var gap = z != null ? RcFlat(z.GetPosition() - p.transform.position).magnitude : -1f;
                    Ac(z != null && gap >= 0f && gap < 15f, $"t2396 after the portal the companion is beside its owner: {gap:0.0} m");
                    // The wolf reference is resolved again from its id, so the cleanup acts on the
                    // live instance, or on nothing if none is loaded.
                    var fresh = ZNetScene.instance.FindInstance(wid);
                    wolf = fresh != null ? fresh.GetComponent<Character>() : null;
                }
            }
            finally { pr.Stats.Add(Stat.BeastPortal, -1f); }
        }
        // Ownership is claimed before the networked destroy, and only when the view is valid.
        if (wolf != null && wolf.m_nview != null && wolf.m_nview.IsValid()) { wolf.m_nview.ClaimOwnership(); ZNetScene.instance.Destroy(wolf.gameObject); }
        yield return ToArena(p);
        Clear(p);
        Rows();
        Line("  inbox1119d: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }

    /// <summary>
    /// What is between the test point and the target's centre, hit by hit and nearest first,
    /// with each collider's layer, size, whether it belongs to a character and whether it is a prop.
    /// </summary>
    static string Blockers(Vector3 centre, Character c)
    {
        var aim = c.GetCenterPoint();
        var d = aim - centre;
        // The ray runs from the test point to the body centre and stops exactly at its length, so
        // colliders beyond the target are not listed. Trigger colliders are ignored.
        var hits = Physics.RaycastAll(centre, d.normalized, d.magnitude, AreaReach.Mask, QueryTriggerInteraction.Ignore);
        if (hits.Length == 0) return $"nothing between ({d.magnitude:0.0} m, centre {centre}, body {aim})";
        // The hits are sorted by distance because RaycastAll returns them in no guaranteed order.
        return string.Join("; ", hits.OrderBy(h => h.distance).Select(h => $"{h.collider.name}/{LayerMask.LayerToName(h.collider.gameObject.layer)} at {h.distance:0.0} m size {h.collider.bounds.size} body {h.collider.GetComponentInParent<Character>() != null} prop {AreaReach.Prop(h.collider)}"));
    }
}
