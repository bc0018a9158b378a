/*
 * Checks a two-item list (one Rare, one Unique of the same kind) and collects the Unique's
 * properties that the Rare can take, then forges a Legendary copy of the Rare carrying some of
 * them. Read fills Base, Donor, Choices and Error; Forge depends on that state and returns null
 * while Error is set or its arguments fall outside Choices. Carried rolls how many properties come
 * over, and Odds and OddsLine compute the same taper for display. Every tunable goes through K at
 * the moment it is needed. The developer helpers roll real loot drops and accept a pair only when
 * Read accepts it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters.Mirror;

/// <summary>
/// The anvil. A Rare item and a Unique of the same kind (weapon and weapon,
/// helm and helm, ring and ring) come in; out comes a third item that is the
/// Rare plus the named properties the Unique holds.
/// </summary>
internal sealed class ReflectionRecipe
{
    // ----- tunables --------------------------------------------------------

    internal static readonly Tunables.Knob[] Knobs =
    {
        new Tunables.Knob("mirror.great.chance", Stat.ItemQuantityPct,
            "Great Looking-Glass: chance that a Looking-Glass of the world turns into one when a player first comes near", 0.15f, true, ""),
        new Tunables.Knob("mirror.great.seconds", Stat.ItemQuantityPct,
            "Great Looking-Glass: how long the anvil's trial lasts", 60f, false, "s"),
        new Tunables.Knob("mirror.great.potential", Stat.ItemQuantityPct,
            "Great Looking-Glass: least potential of the Rare item laid on the anvil", 50f, false, ""),
        new Tunables.Knob("mirror.great.over", Stat.ItemQuantityPct,
            "Great Looking-Glass: level multiplier for the biome and the highest-level participant in the anvil trial", 1.25f, false, "x"),
        new Tunables.Knob("mirror.great.more", Stat.ItemQuantityPct,
            "Great Looking-Glass: a wave grows by this for every property asked for beyond the first", 0.5f, true, ""),
        new Tunables.Knob("mirror.great.faster", Stat.ItemQuantityPct,
            "Great Looking-Glass: waves come this much faster for every property asked for beyond the first", 0.12f, true, ""),
        new Tunables.Knob("mirror.great.next", Stat.ItemQuantityPct,
            "Great Looking-Glass: chance that a second property comes over beside the chosen one, when more than one is asked for",
            0.4f, true, ""),
        new Tunables.Knob("mirror.great.fade", Stat.ItemQuantityPct,
            "Great Looking-Glass: the chance of every further property is this share of the chance before it", 0.4f, true, ""),
        new Tunables.Knob("mirror.great.returns", Stat.ItemQuantityPct,
            "Great Looking-Glass: 1 - a failed trial gives both items back where the mirror stood, 0 - they are lost",
            0f, false, "")
    };

    /// <summary>
    /// Every read goes through Tunables.Of, and nothing is cached here, so a changed knob takes
    /// effect the next time it is read.
    /// </summary>
    internal static float K(string id) => Tunables.Of(id);

    /// <summary>The Rare side's least potential, read every time it is asked.</summary>
    public static int MinPotential => Mathf.Max(0, Mathf.RoundToInt(K("mirror.great.potential")));

    // ----- what is on the anvil --------------------------------------------

    public ItemDrop.ItemData Base;
    /// <summary>
    /// Read sets Donor (the Unique) and Base (the Rare) before any check, so either may be set even
    /// when the pair is refused.
    /// </summary>
    public ItemDrop.ItemData Donor;
    /// <summary>
    /// Filled only when every check in Read passes. The order follows Rows(Donor), with envelope
    /// affixes first and older ledger rows after them, and Forge's chosen argument is an index into
    /// this list.
    /// </summary>
    public readonly List<Property> Choices = new();
    /// <summary>
    /// Null means the pair is accepted; otherwise this holds a player-facing refusal text, and
    /// Forge returns null.
    /// </summary>
    public string Error;

    /// <summary>A property offered to the player: a row of the gear envelope, or a row of the item's older affix ledger.</summary>
    public sealed class Property
    {
        /// <summary>What the property is when it came off a gear-envelope item; it carries the tier's rolled numbers.</summary>
        public GearEnvelope.Affix Gear;
        /// <summary>What the property is when it came off the item's older affix ledger.</summary>
        public LootAffixes.Rolled Legacy;

        /// <summary>Two properties are the same one only when everything the player chose was the same.</summary>
        public string Key => Gear != null ? KeyOf(Gear) : KeyOf(Legacy);

        /// <summary>
        /// Gear rows give "g/def/tier/target-number/rolled values joined by commas"; a tier-2 row
        /// with rolls 12.5 and 3 ends in "/2/&lt;target&gt;/12.5,3". The round-trip "R" format with
        /// the invariant culture keeps every digit and gives the same text on every locale. A
        /// Property with neither Gear nor Legacy set gets a null key.
        /// </summary>
        public static string KeyOf(object row)
        {
            switch (row)
            {
                case GearEnvelope.Affix a:
                    return "g/" + a.Def + "/" + a.Tier + "/" + ((int)a.Target) + "/"
                        + string.Join(",", a.Mods.Select(m => m.Rolled.ToString("R", CultureInfo.InvariantCulture)));
                case LootAffixes.Rolled r:
                    return "l/" + r.Id + "/" + r.Ref + "/" + r.Value.ToString("R", CultureInfo.InvariantCulture);
                default:
                    return null;
            }
        }

        public string Label(ItemDrop.ItemData item)
        {
            if (Legacy != null)
                return LootAffixes.Describe(item, Legacy, false);

            // A definition that builds its own text describes each of its
            // numbers; otherwise the first rolled value is put into the
            // definition's shown text.
            var d = Gear.Definition;
            if (d.AutoText)
                return string.Join(", ", Enumerable.Range(0, Gear.Mods.Count).Select(i => StatText.DescribeMod(Gear.ModAt(i))));
            var shown = d?.Shown;
            // With "0.##", up to two decimals are kept: 12.345 shows as 12.35, and 3.0 shows as 3.
            // No culture is passed, so the current one applies.
            var value = Gear.Mods.FirstOrDefault()?.Rolled.ToString("0.##") ?? "";
            return string.Format(shown, value);
        }

        /// <summary>The groups this property belongs to: two properties of the same group cannot be on one item together.</summary>
        public IEnumerable<string> Groups()
        {
            // A gear row yields its group key and then one stat key per mod. Read treats any
            // shared key as a conflict, so a row conflicts with the Rare both through its group
            // and through any single stat it changes.
            if (Gear != null)
            {
                // The definition's group, then every stat the property changes.
                yield return "group/" + (Gear.Definition?.Group ?? Gear.Def);
                for (var i = 0; i < Gear.Mods.Count; i++)
                    yield return Attribute(Gear.ModAt(i));
                yield break;
            }

            // The older rows are grouped by the stat they change when they
            // refer to a mod, else by their own id and reference.
            yield return Legacy.Def.ModRef ? Attribute(LootAffixes.ModOf(Legacy)) : ("legacy/" + Legacy.Id + "/" + Legacy.Ref);
        }

        private static string Attribute(Mod m)
        {
            // Only the normalised key (Item1) is used. The subjects other than Subject.Item are
            // sorted, so two mods that list the same subjects in a different order give the same
            // key.
            var s = Attrs.Normalize(m.Key, m.Form);
            return "stat/" + s.Item1 + "/" + string.Join(",",
                (m.Overs ?? Array.Empty<Subject>()).Where(o => o != Subject.Item).OrderBy(o => o));
        }
    }

    /// <summary>The item's kind: its tag family, or for a weapon its kind tags plus its skill, else its item type.</summary>
    internal static string Kind(ItemDrop.ItemData it)
    {
        // The rigid families are checked in array order, so an item tagged both ring and shield
        // counts as a ring.
        var t = ItemTags.Of(it);
        // Rings, belts, quivers, trinkets and shields stand alone in their tag
        // family; a weapon is its kind tags plus the skill it uses, so a spear
        // is not an axe.
        foreach (var rigid in new[] { "ring", "belt", "quiver", "trinket", "shield" })
            if (t.Has(rigid)) return rigid;

        // An item tagged kind.two-handed and kind.axe that uses skill S gives
        // "kind.axe/kind.two-handed/S". The tags are sorted, so their order on the item does not
        // matter.
        if (t.Has("weapon"))
            return string.Join("/", t.All.Where(s => s.StartsWith("kind.")).OrderBy(s => s)) + "/"
                   + it.m_shared.m_skillType;
        // Anything else is compared by its item type's enum name, so a helmet matches any other
        // helmet.
        return it.m_shared.m_itemType.ToString();
    }

    /// <summary>The item's level: the envelope's, else the unique's, else the crafted one; never below 1.</summary>
    internal static int ItemLevel(ItemDrop.ItemData item)
        => item == null ? 1 : Mathf.Max(1,
            GearEnvelope.Of(item)?.ItemLevel
            ?? (UniqueLevel.Of(item) is var u && u > 0 ? u : CraftLevel.Of(item)));

    internal static int TrialLevel(int sum, int strongest, int biomeLevel)
    {
        // The biome and the character weigh in too: a high level standing in
        // Swamp trials the anvil as Swamp gear, which is exactly the intent.
        float over = Mathf.Max(1.0f, K("mirror.great.over"));
        // over is never below 1. With strongest 40, biome 35 and over 1.25, pull is ceil(40 ×
        // 1.25) = 50.
        int pull = Mathf.CeilToInt(Mathf.Max(strongest, biomeLevel) * over);
        // The trial is never weaker than the pair's summed level: sum 30 against pull 50 gives 50,
        // and sum 60 against pull 50 gives 60.
        return Mathf.Max(sum, pull);
    }

    /// <summary>
    /// Each side counts at least 1 even when it is null, so this is at least 2.
    /// </summary>
    public int Levels => ItemLevel(Base) + ItemLevel(Donor);

    /// <summary>
    /// Both orders — either item may be picked up and laid on the anvil first.
    /// </summary>
    public static ReflectionRecipe Read(Inventory inventory) => Read(inventory.GetAllItems());

    /// <summary>
    /// Read what is laid on the anvil. The rarities decide the roles, there is
    /// no slot to put the wrong side in: a Rare item and a Unique of the same
    /// kind, both identified, and nothing else. Separate from the inventory so
    /// the reading can be checked without building one.
    /// </summary>
    public static ReflectionRecipe Read(List<ItemDrop.ItemData> items)
    {
        var r = new ReflectionRecipe();
        // FirstOrDefault takes the first item of each rarity, so the order in the list does not
        // matter.
        r.Base = items.FirstOrDefault(i => Rarity.Of(i) == ItemRarity.Rare);
        r.Donor = items.FirstOrDefault(i => Rarity.Of(i) == ItemRarity.Unique);
        // With two Rares, Donor is null and this branch refuses the pair. The checks below run in
        // this order, and only the first failure is reported.
        if (items.Count != 2 || r.Base == null || r.Donor == null
            || items.Any(i => i.m_stack != 1))
            r.Error = GreatText.Pair;
        // Jewels are not kit to forge, and the Rare must be able to hold
        // potential.
        else if (Jewels.Is(r.Base) || Jewels.Is(r.Donor) || !RunicCraft.Potential.Eligible(r.Base))
            r.Error = GreatText.Gear;
        else if (Identify.Unidentified(r.Base) || Identify.Unidentified(r.Donor))
            r.Error = GreatText.Identify;
        else if (ItemCorruption.Is(r.Base) || ItemCorruption.Is(r.Donor))
            r.Error = GreatText.Corrupted;
        else if (ItemReflected.Is(r.Base))
            r.Error = ItemLock.Why(r.Base);
        else if (Kind(r.Base) != Kind(r.Donor))
            r.Error = GreatText.Kind;
        else if (RunicCraft.Potential.Current(r.Base) < MinPotential)
            r.Error = string.Format(GreatText.Potential, MinPotential, RunicCraft.Potential.Current(r.Base));
        else
        {
            // A property already on the Rare side closes its whole group.
            var claimed = new HashSet<string>(Rows(r.Base).SelectMany(a => a.Groups()));
            // Only the Rare's groups are claimed, never those of earlier Unique rows, so two
            // Unique rows of one group can both be offered.
            foreach (var row in Rows(r.Donor))
            {
                // A gear row is offered only when its definition and all its
                // numbers are known.
                if (row.Gear != null && (row.Gear.Definition == null
                        || !row.Gear.Mods.All(m => m.Known)))
                    continue;
                // If the Rare holds a row keyed "stat/X/", a Unique row that also changes stat X
                // is skipped, even when its definition group differs.
                if (!row.Groups().Any(claimed.Contains))
                    r.Choices.Add(row);
            }

            // Reached when every row was skipped, or when the Unique had no rows at all.
            if (r.Choices.Count == 0)
                r.Error = GreatText.Conflict;
        }
        return r;
    }

    /// <summary>
    /// Yields envelope affixes first and then the older ledger rows; an item can contribute both
    /// kinds.
    /// </summary>
    private static IEnumerable<Property> Rows(ItemDrop.ItemData item)
    {
        var g = GearEnvelope.Of(item);
        if (g != null)
            foreach (var a in g.Affixes)
                yield return new Property { Gear = a };
        foreach (var legacy in LootAffixes.Raw(item))
            yield return new Property { Legacy = legacy };
    }

    /// <summary>How many properties come over: the one taken, plus a chance for every extra the player asked for.</summary>
    internal static int Carried(int most, System.Random rng)
    {
        // The chosen property always comes, so the result is 1 whenever most is 1 or less.
        int n = 1;
        float next = Mathf.Clamp01(K("mirror.great.next"));
        float fade = Mathf.Clamp01(K("mirror.great.fade"));
        // With most 3, next 0.4 and fade 0.4: a second property comes with chance 0.4, and after
        // that a third with chance 0.16. The first failed roll ends the loop.
        while (n < most && rng.NextDouble() < next)
        {
            n++;
            next *= fade;
        }
        return n;
    }

    /// <summary>Chance that a given number of properties comes over — the taken one is always first.</summary>
    internal static float Odds(int many)
    {
        // Gives the chance that at least many properties come, as the product of Carried's step
        // chances. With the defaults, Odds(2) = 0.4 and Odds(3) = 0.4 × 0.16 = 0.064; Odds(1) or
        // less is 1.
        float chance = 1f;
        float next = Mathf.Clamp01(K("mirror.great.next"));
        float fade = Mathf.Clamp01(K("mirror.great.fade"));
        for (int n = 2; n <= many; n++)
        {
            chance *= next;
            next *= fade;
        }
        return chance;
    }

    /// <summary>The chances for two properties and more, by the same taper the roll uses, so the panel and the forge cannot disagree.</summary>
    internal static string OddsLine(int most)
    {
        // Starts at 2 because one property always comes; for most below 2 the line is empty.
        var lines = new List<string>();
        for (int n = 2; n <= most; n++)
        {
            float p = Odds(n) * 100f;
            // Values of 10% and above show as whole numbers, values from 1% show one decimal, and
            // smaller values show two. With most 3 and the defaults, the line is "2: 40%  ·  3:
            // 6.4%".
            lines.Add(n + ": " + (p < 0.01f ? "<0.01" : p.ToString(p >= 10f ? "0" : p >= 1f ? "0.#" : "0.##",
                System.Globalization.CultureInfo.InvariantCulture)) + "%");
        }
        return string.Join("  ·  ", lines);
    }

    /// <summary>
    /// The copy the trial's chosen stage produces, for the forge to put into
    /// the pedestal's slot. Null when the pick is missing or unusable.
    /// </summary>
    public ItemDrop.ItemData Forge(int chosen, int count, System.Random rng)
    {
        // Because count is at most Choices.Count and Carried never returns more than it is given,
        // the draw loop below never runs out of pool.
        if (Error != null || chosen < 0 || chosen >= Choices.Count || count < 1 || count > Choices.Count)
            return null;

        // The count asked for is the most; how many actually come over is
        // its own roll.
        count = Carried(count, rng);

        // The clone is made from Base, so the copy keeps the Rare's rows, and the reflected rows
        // are added beside them.
        var copy = Base.Clone();
        // The copy gets its own custom data, not the Rare's.
        copy.m_customData = Base.m_customData != null
            ? new Dictionary<string, string>(Base.m_customData) : new Dictionary<string, string>();
        // Reads the envelope from the copied data, or starts a new one with the Rare's level, a
        // fresh id and origin "mirror".
        var env = GearEnvelope.Of(copy) ?? new GearEnvelope { ItemLevel = ItemLevel(Base), Guid = Guid.NewGuid().ToString("N"), Origin = "mirror" };
        // The draw works on a copy, so Choices itself stays intact.
        var pool = new List<Property>(Choices);
        var legacy = new List<LootAffixes.Rolled>();
        for (int i = 0; i < count; i++)
        {
            // The taken one first, the rest as drawn; each comes off the pool
            // once, so a trial cannot carry the same property twice.
            int at = i == 0 ? chosen : rng.Next(pool.Count);
            var property = pool[at];
            pool.RemoveAt(at);
            if (property.Gear != null)
            {
                var a = property.Gear;
                // Place.Reflected marks these rows, and Reflected counts them by that mark later.
                env.Affixes.Add(new GearEnvelope.Affix { Def = a.Def, Rev = a.Rev, Tier = a.Tier,
                    Target = a.Target, Place = LootCatalog.Place.Reflected, Mods = a.Mods });
            }
            else
                legacy.Add(property.Legacy);
        }
        // The envelope is written once, after the loop, and only gear rows are in it; legacy rows
        // go to their own key below.
        env.Write(copy);
        // Properties from the Unique's older ledger are kept on the copy under
        // the reflection key.
        if (legacy.Count > 0)
            copy.m_customData["pt.loot.reflection"] = LootAffixes.Encode(legacy);
        // A reflected copy is Legendary.
        Rarity.Set(copy, ItemRarity.Legendary);
        // The copy starts without the Rare's potential.
        copy.m_customData.Remove("pt.potential");
        // A clone of an equipped Rare would otherwise come out marked as equipped.
        copy.m_equipped = false;
        copy.m_stack = 1;
        // Runs last, after every change to the copy's custom data.
        ItemAffixes.Invalidate(copy);
        return copy;
    }

    // ----- the developer recipe --------------------------------------------

    /// <summary>
    /// Build the anvil's inputs through the same loot drops as everything
    /// else, then read them through <see cref="Read(List{ItemDrop.ItemData})"/>
    /// so a pair only counts when the real recipe's own checks agree. Returns
    /// null when no pair is found; <paramref name="tried"/> says what was
    /// rolled and where it fell, so a table change that breaks the craft shows
    /// up in the chat instead of in silence.
    /// </summary>
    internal static ReflectionRecipe DevPair(Player p, int level, System.Random rng, out string tried)
    {
        // Each failure appends "id(reason) " to tried; if there is no scene, null comes back with
        // tried still empty.
        tried = "";
        var scene = ZNetScene.instance;
        if (scene == null) return null;

        // The comfort ring pair first.
        var ring = DevRings(p, level, rng, out var why);
        // When the ring pair works, the per-unique search below is skipped.
        if (ring != null) return ring;
        tried += "rings(" + why + ") ";

        // EventId gets a fresh random suffix on every call, so each call is a separate drop event.
        var ctx = new LootDrops.Context
        {
            Source = "creature", EventId = "great-pair:" + rng.Next(), Pos = p.transform.position,
            Level = Mathf.Max(1, level), Gate = p,
            Biome = Heightmap.FindBiome(p.transform.position).ToString()
        };

        // One unique at a time, so a failure names the one that failed.
        foreach (var d in UniqueGear.All.OrderBy(d => d.Id))
        {
            var u = scene.GetPrefab(d.Id);
            var g = scene.GetPrefab(d.Donor);
            // A pair needs both the unique's own prefab (d.Id) and the gear prefab it is based on
            // (d.Donor).
            if (u == null || g == null) { tried += d.Id + "(no prefab) "; continue; }

            var unique = LootDrops.Materialize(ctx, new List<LootDrops.Reward>
            {
                new LootDrops.Reward { Prefab = u, Unique = true, Rarity = ItemRarity.Unique }
            }, rng).FirstOrDefault();
            var donor = LootDrops.Materialize(ctx, new List<LootDrops.Reward>
            {
                new LootDrops.Reward { Prefab = g, Gear = true, Rarity = ItemRarity.Rare }
            }, rng).FirstOrDefault();
            // A drop can come out at another rarity than the one asked for, so both rarities are
            // checked again here.
            if (unique == null || donor == null || Rarity.Of(unique) != ItemRarity.Unique || Rarity.Of(donor) != ItemRarity.Rare)
            {
                tried += d.Id + "(no pair: " + (unique == null ? "no unique" : Rarity.Of(unique).ToString())
                         + "/" + (donor == null ? "no rare" : Rarity.Of(donor).ToString()) + ") ";
                continue;
            }

            // Development only: identify both and give the Rare enough
            // potential.
            foreach (var item in new[] { unique, donor }) if (Identify.Unidentified(item)) item.m_customData.Remove("pt.unid");
            // 65 covers the default minimum of 50; if the knob is set above 65, Read refuses with
            // the Potential text. In this method, donor is the Rare item, which Read places in
            // Base.
            RunicCraft.Potential.Set(donor, 65, 65);
            var c = Read(new List<ItemDrop.ItemData> { donor, unique });
            // A pair that refuses every row is not a candidate: the order has
            // to accept some choice or the page has nothing to show.
            if (c.Error == null && c.Choices.Count > 0) return c;
            // Adds Read's refusal text, or "no choices", to tried.
            tried += d.Id + "(" + (c.Error ?? "no choices") + ") ";
        }
        return null;
    }


    internal const string ComfortRing = "PT_Unique_RingComfort";
    internal const string ComfortRow = "unique.comfort";
    private static readonly string[] RingRows =
        { "ring.max-health", "ring.max-stamina", "ring.rune-shield",
          "ring.fire-resist", "ring.frost-resist", "ring.poison-resist" };

    /// <summary>
    /// The comfort ring and a rare ring rolled with the ring rows, both
    /// identified and read through the recipe. The unique's comfort row is
    /// rolled at the top of its tier.
    /// </summary>
    internal static ReflectionRecipe DevRings(Player p, int level, System.Random rng, out string why)
    {
        why = null;
        var scene = ZNetScene.instance;
        // Ensures the loot catalogue is loaded before the ring definitions are looked up.
        LootCatalog.Ensure();
        var def = UniqueGear.All.FirstOrDefault(d => d.Id == ComfortRing);
        var u = scene != null ? scene.GetPrefab(ComfortRing) : null;
        var donor = def != null && scene != null ? scene.GetPrefab(def.Donor) : null;
        // The unique definition, its prefab and the base ring prefab must all exist.
        if (def == null || u == null || donor == null)
        {
            why = "no comfort ring in this catalogue";
            return null;
        }

        // The level is at least 43.
        level = Mathf.Max(43, level);

        // Uses the same context shape as DevPair, but with the level raised to at least 43.
        var ctx = new LootDrops.Context
        {
            Source = "creature", EventId = "great-rings:" + rng.Next(), Pos = p.transform.position,
            Level = level, Gate = p, Biome = Heightmap.FindBiome(p.transform.position).ToString()
        };
        var unique = LootDrops.Materialize(ctx, new List<LootDrops.Reward>
        {
            new LootDrops.Reward { Prefab = u, Unique = true, Rarity = ItemRarity.Unique }
        }, rng).FirstOrDefault();
        if (unique == null || Rarity.Of(unique) != ItemRarity.Unique)
        {
            why = "the unique ring did not come";
            return null;
        }

        // Re-roll the comfort row at the top of its tier.
        var env = GearEnvelope.Of(unique);
        var comfortDef = LootCatalog.Find(ComfortRow);
        // ci is -1 when the ring has no envelope or no comfort row, and the method stops in that
        // case.
        int ci = env != null ? env.Affixes.FindIndex(a => a.Def == ComfortRow) : -1;
        if (ci < 0 || comfortDef == null)
        {
            why = "the unique ring has no comfort row";
            return null;
        }
        float before = LootRoller.MaxRoll;
        // MaxRoll is shared static state: it is set to 1 so the row rolls at the top of its tier,
        // and the finally block restores it even if the re-roll throws.
        LootRoller.MaxRoll = 1f;
        try
        {
            var row = env.Affixes[ci];
            var tier = comfortDef.Tier(row.Tier);
            // If the row's tier is not in the definition, the row is left as it was rolled, and
            // the method goes on.
            if (tier != null)
            {
                var top = LootRoller.Rematerialize(comfortDef, tier, ItemTags.Of(unique), rng);
                // The new roll keeps the old row's place, target and revision, so only its numbers
                // change.
                top.Place = row.Place;
                top.Target = row.Target;
                top.Rev = row.Rev;
                env.Affixes[ci] = top;
                env.Write(unique);
                ItemAffixes.Invalidate(unique);
            }
        }
        finally
        {
            LootRoller.MaxRoll = before;
        }

        // The rare ring off the donor prefab, rolled with the ring rows.
        var rare = donor.GetComponent<ItemDrop>().m_itemData.Clone();
        rare.m_dropPrefab = donor;
        rare.m_stack = 1;
        rare.m_customData = new Dictionary<string, string>();
        // Every ring row that exists in the catalogue is requested with a null tier; ids that are
        // not found are skipped.
        var questions = new List<KeyValuePair<LootCatalog.AffixDef, LootCatalog.TierDef>>();
        foreach (var k in RingRows)
        {
            var d = LootCatalog.Find(k);
            if (d != null) questions.Add(new KeyValuePair<LootCatalog.AffixDef, LootCatalog.TierDef>(d, null));
        }
        // When the roll fails, why holds the reason given by GenerateWith.
        if (!LootRoller.GenerateWith(rare, level, ItemRarity.Rare, questions, false, 0f, rng, "mirror", out why))
            return null;

        // An item on the anvil is an identified one; development only.
        foreach (var i in new[] { unique, rare }) if (Identify.Unidentified(i)) i.m_customData.Remove("pt.unid");
        // Sets both potential values to 65, the same as DevPair does, so the default minimum
        // passes.
        RunicCraft.Potential.Set(rare, 65, 65);
        var c = Read(new List<ItemDrop.ItemData> { rare, unique });
        // The pair must pass the same Read as a real anvil, with at least one choice.
        if (c.Error != null || c.Choices.Count == 0)
        {
            why = c.Error ?? "no choices";
            return null;
        }
        return c;
    }

    /// <summary>
    /// How many properties have been reflected into this item.
    /// </summary>
    public static int Reflected(ItemDrop.ItemData item)
    {
        // Counts gear rows marked Reflected, then adds every row decoded from the legacy
        // reflection key; a copy with 2 gear rows and 1 legacy row gives 3.
        int n = GearEnvelope.Of(item)?.Count(LootCatalog.Place.Reflected) ?? 0;
        if (item?.m_customData != null && item.m_customData.TryGetValue("pt.loot.reflection", out var v))
            n += LootAffixes.Decode(v).Count;
        return n;
    }
}
