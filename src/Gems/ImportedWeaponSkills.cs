/*
 * Turns the special and alternate attacks of add-on weapons into hidden technique gems, one per
 * slot, and routes each attack through AltAttacks only while its gem's node works. Harmony
 * prefixes on ObjectDB first snapshot the stock item names, and only a snapshot taken before the
 * catalogue has anything added counts. DiscoverAll then reads the stock alternate shapes per
 * weapon kind and runs Import over every prefab. Import picks the slots from per-item options,
 * kind options and heuristics, and ImportSlot registers each gem. The primary and secondary maps
 * keyed by prefab name make repeat scans return early and answer the lookups used elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Selnotix.Api;

namespace PassiveTree.Gems;

internal static class ImportedWeaponSkills
{
    /// <summary>
    /// Per-slot overrides for one item or weapon kind; each null member falls back to the next
    /// source in ImportSlot's precedence.
    /// </summary>
    internal sealed class Options
    {
        internal bool? Enabled;
        internal string? Name;
        internal string? Description;
        internal Tag Add;
        internal Tag Remove;
        internal Sprite? Icon;
        internal Sprite? BoardIcon;
        internal Func<TechniqueUse, bool>? OnPress;

        /// <summary>
        /// Returns an error text and leaves options null when a tag word list fails to parse; a
        /// null config gives no error and null options.
        /// </summary>
        internal static string? Parse(WeaponSkillGem? config, out Options? options)
        {
            options = null;
            if (config is null) return null;
            string? bad = Selnotix.Api.Gems.Words(config.AddTags, "added weapon gem tag", out Tag add);
            if (bad is not null) return bad;
            bad = Selnotix.Api.Gems.Words(config.RemoveTags, "removed weapon gem tag", out Tag remove);
            if (bad is not null) return bad;
            options = new Options
            {
                Enabled = config.Enabled,
                Name = config.Name,
                Description = config.Description,
                Add = add,
                Remove = remove,
                Icon = config.Icon,
                BoardIcon = config.BoardIcon,
                OnPress = config.OnPress
            };
            return null;
        }

        /// <summary>
        /// Remove wins over Add: for Attack|Melee with Add Projectile and Remove Melee, the result
        /// is Attack|Projectile.
        /// </summary>
        internal Tag Apply(Tag tags) => (tags | Add) & ~Remove;
    }

    internal static void SetOptions(
        string prefab, Options? primary, Options? alternate)
    {
        // Setting both slots to null leaves any earlier entry for the prefab in place rather than
        // clearing it.
        if (primary is not null || alternate is not null)
            optionsByPrefab[prefab] = (primary, alternate);
    }

    /// <summary>
    /// Per-item overrides, which take precedence over a kind's options when Import decides and
    /// builds slots.
    /// </summary>
    private static readonly Dictionary<string, (Options? Primary, Options? Secondary)> optionsByPrefab =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Stock prefab names captured once by RememberVanilla; empty, with vanillaCaptured false,
    /// until a DB containing a prefab named Club is seen.
    /// </summary>
    private static readonly HashSet<string> vanilla = new(StringComparer.Ordinal);
    private static bool vanillaCaptured;
    private static readonly Dictionary<string, Skill> primary = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, Skill> secondary = new(StringComparer.Ordinal);
    /// <summary>
    /// For each weapon kind, the Shape strings of stock alternate attacks, rebuilt on every
    /// ReadStock.
    /// </summary>
    private static readonly Dictionary<WeaponKind, HashSet<string>> stockSeconds = new();

    // Add-on item only: never a stock item or this mod's own gear.
    internal static bool IsAddonItem(GameObject? prefab)
    {
        // Returns false until the stock snapshot exists, so nothing is treated as an add-on item
        // before then.
        if (!vanillaCaptured || prefab == null || vanilla.Contains(prefab.name) || Content.OwnsItem(prefab)) return false;
        return Jotunn.Managers.ItemManager.Instance.GetItem(prefab.name)?.SourceMod?.GUID != "prirazo.pathofselnotix";
    }

    private static Skill? Of(Dictionary<string, Skill> map, ItemDrop.ItemData? it) =>
        it?.m_dropPrefab != null && map.TryGetValue(it.m_dropPrefab.name, out Skill? skill) ? skill : null;

    internal static Skill? PrimaryOf(ItemDrop.ItemData? it) => Of(primary, it);

    /// <summary>
    /// True when the item has an imported alternate, no imported primary, and its own primary is a
    /// horizontal or vertical swing.
    /// </summary>
    internal static bool HasNativeMelee(ItemDrop.ItemData it) =>
        Of(secondary, it) is not null && IsMelee(AltAttacks.OwnPrimary(it.m_shared)) && PrimaryOf(it) is null;

    internal static void AddGrants(ItemDrop.ItemData it, List<GemDef> into)
    {
        if (PrimaryOf(it) is { } first) into.Add(first.Def);
        if (Of(secondary, it) is { } second) into.Add(second.Def);
    }

    private static bool IsMelee(Attack? a) =>
        a is not null && (a.m_attackType == Attack.AttackType.Horizontal || a.m_attackType == Attack.AttackType.Vertical);

    /// <summary>
    /// A primary counts as special when it is ranged, area, trigger or typeless, spawns something,
    /// or costs eitr or health; plain swings are left alone.
    /// </summary>
    private static bool IsSpecialPrimary(Attack a) =>
        a.m_attackType is Attack.AttackType.Projectile or Attack.AttackType.Area or Attack.AttackType.TriggerProjectile or Attack.AttackType.None ||
        a.m_attackProjectile != null || a.m_spawnOnTrigger != null || a.m_attackEitr > 0f ||
        a.m_attackHealth > 0f || a.m_attackHealthPercentage > 0f;

    /// <summary>
    /// Two attacks share a shape when animation and type both match, e.g. "swing|Horizontal".
    /// </summary>
    private static string Shape(Attack a) => a.m_attackAnimation + "|" + a.m_attackType;

    private static void ReadStock(ObjectDB db)
    {
        if (!vanillaCaptured || db?.m_items is null) return;
        stockSeconds.Clear();
        foreach (GameObject? prefab in db.m_items)
        {
            if (prefab == null || !vanilla.Contains(prefab.name)) continue;
            ItemDrop.ItemData? it = prefab.GetComponent<ItemDrop>()?.m_itemData;
            if (it?.m_shared is null || !it.IsWeapon()) continue;
            Attack? own = AltAttacks.Own(it.m_shared);
            // An empty animation counts as no alternate attack here, as it does in Ordinary and
            // ImportSlot.
            if (own is null || string.IsNullOrEmpty(own.m_attackAnimation)) continue;
            // The item data may point at another drop prefab; a clone re-pointed at this prefab
            // lets WeaponAffixes.For judge this prefab.
            if (it.m_dropPrefab != prefab)
            {
                it = it.Clone();
                it.m_dropPrefab = prefab;
            }
            WeaponKind kind = WeaponAffixes.For(it).Kind;
            if (kind == WeaponKind.None) continue;
            if (!stockSeconds.TryGetValue(kind, out HashSet<string>? seen))
                stockSeconds[kind] = seen = new HashSet<string>(StringComparer.Ordinal);
            seen.Add(Shape(own));
        }
    }

    /// <summary>
    /// An alternate is ordinary, and so not imported by default, when it has no eitr or health
    /// cost, no trigger spawn and no custom kind, and its shape matches a stock alternate of the
    /// same weapon kind.
    /// </summary>
    internal static bool Ordinary(ItemDrop.ItemData it, Attack? a) =>
        a is not null && !string.IsNullOrEmpty(a.m_attackAnimation) && CustomKinds.Of(it) is null &&
        a.m_attackEitr <= 0f && a.m_attackHealth <= 0f && a.m_attackHealthPercentage <= 0f &&
        a.m_spawnOnTrigger == null &&
        stockSeconds.TryGetValue(WeaponAffixes.For(it).Kind, out HashSet<string>? shapes) && shapes.Contains(Shape(a));

    private static bool IsStaff(ItemDrop.ItemData it) =>
        SpellGems.Staff(it) || it.m_shared.m_skillType == Skills.SkillType.ElementalMagic ||
        it.m_shared.m_skillType == Skills.SkillType.BloodMagic;

    /// <summary>
    /// Hashes the prefab name so the ID stays stable across loads: the first 12 SHA-256 bytes
    /// become 24 lowercase hex digits, giving "addon-weapon-&lt;hex&gt;-attack" or "-alternate".
    /// </summary>
    private static string Id(string prefab, bool main)
    {
        using SHA256 sha = SHA256.Create();
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(prefab));
        return "addon-weapon-" + BitConverter.ToString(hash, 0, 12).Replace("-", "").ToLowerInvariant() +
               (main ? "-attack" : "-alternate");
    }

    // Import one item's attacks.
    private static bool Import(GameObject prefab)
    {
        if (prefab == null) return false;
        ItemDrop.ItemData? it = prefab.GetComponent<ItemDrop>()?.m_itemData;
        if (it?.m_shared is null || !it.IsWeapon()) return false;
        if (it.m_dropPrefab != prefab)
        {
            it = it.Clone();
            it.m_dropPrefab = prefab;
        }
        CustomKinds.Def? kind = CustomKinds.Of(it);
        // A staff is already the staff gem, an inventory-only item has no skill node to teach, and our
        // item/table/locked gems already have their own kind skill gem.
        if (StaffSpells.Of(it) is not null || ItemGrants.RowOf(it) is not null || Content.OwnsItem(prefab))
            return false;
        // Stock items go on only when their custom kind opts in with ExtractSkillGems.
        if (Jotunn.Managers.ItemManager.Instance.GetItem(prefab.name)?.SourceMod?.GUID == "prirazo.pathofselnotix" ||
            (vanilla.Contains(prefab.name) && kind?.ExtractSkillGems != true))
            return false;
        bool staff = IsStaff(it);
        optionsByPrefab.TryGetValue(prefab.name, out (Options? Primary, Options? Secondary) config);
        Options? primaryConfig = kind?.PrimarySkillGem;
        Options? alternateConfig = kind?.AlternateSkillGem;
        // Enabled is taken from the item's options, then the kind's options, then the kind's
        // ExtractPrimarySkillGem; only when all are null does the default apply: staffs, spell
        // kinds that extract, or a configured OnPress.
        bool importPrimary = config.Primary?.Enabled ?? primaryConfig?.Enabled ?? kind?.ExtractPrimarySkillGem ??
            (staff || (kind is not null && kind.ExtractSkillGems && kind.Combat == CombatCategory.Spell) ||
             config.Primary?.OnPress is not null || primaryConfig?.OnPress is not null);
        bool added = importPrimary && ImportSlot(it, kind, staff, true, primary, primaryConfig, config.Primary);
        // By default an alternate is imported when it has an OnPress, belongs to a stock item
        // (reached only if its kind opted in), or is not Ordinary.
        bool importSecondary = config.Secondary?.Enabled ?? alternateConfig?.Enabled ??
            (config.Secondary?.OnPress is not null || alternateConfig?.OnPress is not null ||
             vanilla.Contains(prefab.name) || !Ordinary(it, AltAttacks.Own(it.m_shared)));
        // A non-short-circuit OR, so the result is true if either slot was added.
        return (importSecondary && ImportSlot(it, kind, staff, false, secondary, alternateConfig, config.Secondary)) | added;
    }

    private static bool ImportSlot(ItemDrop.ItemData it, CustomKinds.Def? kind, bool staff, bool main,
        Dictionary<string, Skill> map, Options? type, Options? item)
    {
        string prefab = it.m_dropPrefab.name;
        // A prefab already in the map is skipped, which makes repeat scans on later loads do
        // nothing for it.
        if (map.ContainsKey(prefab)) return false;
        Attack? own = main ? AltAttacks.OwnPrimary(it.m_shared) : AltAttacks.Own(it.m_shared);
        Func<TechniqueUse, bool>? press = item?.OnPress ?? type?.OnPress;
        bool hasAttack = own is not null && !string.IsNullOrEmpty(own.m_attackAnimation);
        // Without an OnPress the slot needs a real attack, and a primary must also be special;
        // ordinary swings stay with the weapon.
        if (press is null && (!hasAttack || (main && !IsSpecialPrimary(own!)))) return false;
        var skill = new Skill
        {
            Prefab = prefab,
            ItemName = string.IsNullOrEmpty(it.m_shared.m_name) ? prefab : it.m_shared.m_name,
            Primary = main,
            CustomName = item?.Name ?? type?.Name,
            CustomDescription = item?.Description ?? type?.Description,
            Stamina = hasAttack ? own!.m_attackStamina : 0f,
            Eitr = hasAttack ? own!.m_attackEitr : 0f,
            DamageShare = hasAttack ? own!.m_damageMultiplier : 0f
        };
        bool spell = staff || kind?.Combat == CombatCategory.Spell;
        bool projectile = hasAttack && own!.m_attackType == Attack.AttackType.Projectile;
        bool area = hasAttack && own!.m_attackType == Attack.AttackType.Area;
        bool melee = hasAttack && IsMelee(own);
        bool hit = melee || projectile || area;
        // Tags are built from the attack, then adjusted by the kind's options and last by the
        // item's, so item Add and Remove win.
        Tag tags = spell ? Tag.Spell : Tag.Attack;
        if (projectile) tags |= Tag.Projectile;
        if (area) tags |= Tag.Area;
        if (melee && !spell) tags |= Tag.Melee;
        if (hit) tags |= Tag.Hit;
        // Damage is added only to hitting attacks on weapons whose base damages total above zero.
        if (hit && it.m_shared.m_damages.GetTotalDamage() > 0f) tags |= Tag.Damage;
        if (type is not null) tags = type.Apply(tags);
        if (item is not null) tags = item.Apply(tags);
        WeaponSkillGemArt? art = null;
        kind?.SkillGemArtByItem.TryGetValue(prefab, out art);
        GemDef def = new()
        {
            Id = Id(prefab, main), Name = prefab, Role = Role.Technique, Hidden = true, ImportedSkill = skill,
            Tags = tags, Replaces = main ? ActionSlot.Attack : ActionSlot.AltAttack,
            Chips = new[] { Subject.PrimaryAttack },
            OnKinds = new[] { kind?.Subject ?? Subjects.OfKind(WeaponAffixes.For(it).Kind) },
            Icon = item?.Icon ?? art?.ItemFor(main) ?? type?.Icon ?? kind?.SkillGemArt?.ItemFor(main),
            HexIcon = item?.BoardIcon ?? art?.BoardFor(main) ?? type?.BoardIcon ?? kind?.SkillGemArt?.BoardFor(main),
        };
        skill.Def = def;
        // The press handler runs only when this gem's node is working for the held weapon;
        // otherwise TechPress returns false without calling it.
        if (press is not null)
            def.TechPress = (node, player, weapon) => skill.WorkingNode(weapon) == node &&
                press(new TechniqueUse { node = node, Bearer = player, Item = weapon });
        // On a failed registration the prefab is not mapped, so a later scan tries it again.
        if (!GemCatalog.Register(def, out string bad))
        {
            Plugin.Log?.LogWarning("[Gems] Could not import " + prefab + ": " + bad);
            return false;
        }
        map.Add(prefab, skill);
        Plugin.Log?.LogInfo("[Gems] Imported " + prefab + (main ? " primary" : " alternate") + " as " + def.Id);
        // Press-only gems without a native attack get no attack provider.
        if (hasAttack)
            AltAttacks.AddFirst(new AltAttacks.Provider
            {
                Id = def.Id, GemId = def.Id, Primary = main, Spell = spell,
                // Provide only the active line's native attack. A new skill on a familiar weapon does
                // not borrow another skill's identity, animation or tags.
                Applies = (weapon, _) => skill.WorkingNode(weapon) != null,
                Make = (_, own) => own?.Clone(), Name = () => GemCatalog.Name(def)
            }, false);
        return true;
    }

    /// <summary>
    /// Fallback for items with an imported alternate: it clones the native alternate but blanks the
    /// animation, which the attack checks in this class treat as no attack.
    /// </summary>
    internal static readonly AltAttacks.Provider LockedAlternate = new()
    {
        Id = "addon-weapon-locked-alternate", Fallback = true,
        Applies = (it, _) => Of(secondary, it) is not null,
        Make = (_, own) =>
        {
            Attack copy = own?.Clone() ?? new Attack();
            copy.m_attackAnimation = "";
            return copy;
        }
    };

    private static void Finish(bool added)
    {
        // The fallback provider and late gem items are set up only by a scan that added at least
        // one gem.
        if (!added) return;
        AltAttacks.Add(LockedAlternate, false);
        GemItems.MakeLate();
    }

    private static void Scan(Action run)
    {
        // Failures are reported through Guard rather than thrown to the Harmony caller.
        try { run(); }
        catch (Exception ex) { Guard.Report("weapon skill gems", ex); }
    }

    /// <summary>
    /// Gem runtime data for one imported slot; Stamina, Eitr and DamageShare are copied from the
    /// native attack at import, or 0 for press-only gems.
    /// </summary>
    internal sealed class Skill
    {
        internal string Prefab = "";
        internal string ItemName = "";
        internal string? CustomName;
        internal string? CustomDescription;
        internal bool Primary;
        internal float Stamina;
        internal float Eitr;
        internal float DamageShare;
        internal GemDef Def = null!;

        internal bool Matches(ItemDrop.ItemData? it) =>
            it?.m_dropPrefab != null && it.m_dropPrefab.name == Prefab;

        private static string? Localize(string? text) => Localization.instance is null ? text : Localization.instance.Localize(text);
        internal string WeaponName => Localize(ItemName)!;
        /// <summary>
        /// Without a custom name the default text is formatted with the localized weapon name, e.g.
        /// "Sword" gives "Sword Skill" or "Sword Second Skill".
        /// </summary>
        internal string Name => string.IsNullOrWhiteSpace(CustomName)
            ? string.Format(Primary ? L.Id("gem.imported.primary-name", "{0} Skill") : L.Id("gem.imported.secondary-name", "{0} Second Skill"), WeaponName)
            : Localize(CustomName)!;
        internal string Description => string.IsNullOrWhiteSpace(CustomDescription)
            ? Primary ? L.Id("gem.imported.primary-action", "Uses the weapon's special attack.") : L.Id("gem.imported.secondary-action", "Uses the weapon's special second attack.")
            : Localize(CustomDescription)!;

        /// <summary>
        /// Returns the node only for the local player's current weapon of this prefab, when the
        /// scheme holds a working node with this gem's Def that SkillButtons.Displaced does not
        /// report.
        /// </summary>
        internal Node? WorkingNode(ItemDrop.ItemData it)
        {
            if (!Matches(it) || Player.m_localPlayer == null ||
                Player.m_localPlayer.GetCurrentWeapon() != it) return null;
            Node? node = ItemGrants.NodeOf(GemPlayer.Scheme, it, n => n.Works && n.Def == Def);
            return node is null || SkillButtons.Displaced(node) ? null : node;
        }
    }

    // Keep Valheim and item-add-on gear vanilla. Capture every own DB ID before this mod adds anything,
    // including ObjectDB copies used while loading a server world or another client's character.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class DatabaseAwake
    {
        /// <summary>
        /// Very high priority puts the snapshot ahead of other patches' prefixes on Awake.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        private static void Prefix(ObjectDB __instance) => RememberVanilla(__instance);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    private static class PlayerLoad
    {
        /// <summary>
        /// Discovery runs before the player's data loads.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        private static void Prefix() => DiscoverAll(ObjectDB.instance);
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    private static class DatabaseCopy
    {
        /// <summary>
        /// The source DB of a copy is snapshotted too, since it may be the first populated DB seen.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        private static void Prefix(ObjectDB other) => RememberVanilla(other);
    }

    // Post-startup discovery and save/world loads each enumerate; unchanged IDs are idempotent.
    internal static void DiscoverAll(ObjectDB? db)
    {
        // The loop walks a copy of m_items, so a change to the list during import does not break
        // it; each item has its own catch, so one failure does not stop the rest.
        if (db == null || db.m_items is null) return;
        Scan(() =>
        {
            bool added = false;
            ReadStock(db);
            foreach (GameObject? item in db.m_items.ToArray())
            {
                try { added |= Import(item!); }
                catch (Exception ex) { Guard.Report("weapon skill gem: " + item?.name, ex); }
            }
            Finish(added);
        });
    }

    private static void RememberVanilla(ObjectDB? db)
    {
        // At the first DB awake this mod has added none; on later copied DBs it has already captured
        // the vanilla snapshot.
        if (vanillaCaptured || db?.m_items is null ||
            !db.m_items.Any(prefab => prefab != null && prefab.name == "Club")) return;
        // Names known to Jotunn's ItemManager are add-on items and stay out of the snapshot, as do
        // items this mod owns.
        var items = Jotunn.Managers.ItemManager.Instance;
        foreach (GameObject? prefab in db.m_items)
            if (prefab != null && items.GetItem(prefab.name) is null && !Content.OwnsItem(prefab))
                vanilla.Add(prefab.name);
        vanillaCaptured = true;
    }
}
