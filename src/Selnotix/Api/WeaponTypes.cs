/*
 * Turns a weapon type that another mod describes into a tree definition and stores it under an id
 * built from the calling mod's plugin GUID and the type's key or name. Register finds that owner
 * and returns early when the id already exists. Otherwise Build checks the description field by
 * field, maps the public enums onto the tree's grip, group and combat values, and copies the
 * words, gem options and artwork. Only a definition that Build accepts is passed to
 * CustomKinds.Add. The read members look ids up in the same CustomKinds store, and the builtin
 * table links PovWeapon names to internal WeaponKind values in both directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using PassiveTree;
using PassiveTree.Compat;
using PassiveTree.Gems;

namespace Selnotix.Api {
    /// <summary>
    /// Build copies the words, artwork, items and gems out of this object into a new definition
    /// during Register. Changes made to those fields after registration do not reach the registered
    /// type.
    /// </summary>
    public sealed class WeaponType {
        /// <summary>The save id, the slugged name if this stays empty; never change it later.</summary>
        public string Key;
        /// <summary>The stat sector, the type cannot exist without it.</summary>
        public WeaponAttributes Attributes;
        /// <summary>Holding it, the type cannot exist without it.</summary>
        public WeaponGrip Grip;
        /// <summary>The kind of fight, the type cannot exist without it.</summary>
        public WeaponFight Fight;
        /// <summary>The way it strikes, magic, shots or a throw.</summary>
        public WeaponStyle Style;
        /// <summary>The English name, the type cannot exist without it.</summary>
        public string Name;
        /// <summary>The English single word, your name with a capitalized first letter if this stays empty.</summary>
        public string Single;
        /// <summary>The English adjective, your name if this stays empty.</summary>
        public string Adjective;
        /// <summary>The English phrase, "with your name" if this stays empty.</summary>
        public string With;
        /// <summary>Another language's words, by language code.</summary>
        public Dictionary<string, WeaponTypeWords> Languages = new Dictionary<string, WeaponTypeWords>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Whose skills it reaches.</summary>
        public PovWeapon SkillsFrom;
        /// <summary>What it reaches from the PoV ones.</summary>
        public PovWeapon BonusesFrom;
        /// <summary>Its own critical strike chance, 0 to 1.</summary>
        public float? BaseCritChance;
        /// <summary>Gems extracted from existing weapons.</summary>
        public bool ExtractSkillGems;
        /// <summary>The primary gem will be extracted.</summary>
        public bool? ExtractPrimarySkillGem;
        /// <summary>The primary active gem, turning it on or off.</summary>
        public WeaponSkillGem PrimarySkillGem;
        /// <summary>The alternate active gem, turning it on or off.</summary>
        public WeaponSkillGem AlternateSkillGem;
        /// <summary>The artwork for the skill gems if you have any.</summary>
        public WeaponSkillGemArt SkillGemArt;
        /// <summary>The artwork for the skill gems, by item.</summary>
        public Dictionary<string, WeaponSkillGemArt> SkillGemArtByItem = new Dictionary<string, WeaponSkillGemArt>(StringComparer.Ordinal);
        /// <summary>Export the vanilla items the type drops on.</summary>
        public List<string> Items = new List<string>();
        /// <summary>Export the vanilla gems the type drops on.</summary>
        public List<string> Gems = new List<string>();
    }

    /// <summary>
    /// Options for one active gem slot. Build passes each slot to
    /// ImportedWeaponSkills.Options.Parse, and a non-null message from Parse stops the registration
    /// with that text.
    /// </summary>
    public sealed class WeaponSkillGem {
        public bool? Enabled;
        public string Name;
        public string Description;
        public Sprite Icon;
        public Sprite BoardIcon;
        public Func<TechniqueUse, bool> OnPress;
        public List<string> AddTags = new List<string>();
        public List<string> RemoveTags = new List<string>();
    }

    /// <summary>
    /// Build stores a fresh holder made by CopyArt. The registered type keeps the sprites that were
    /// set at Register time, and later reassignments on this object are not seen.
    /// </summary>
    public sealed class WeaponSkillGemArt {
        /// <summary>Its gem icon.</summary>
        public Sprite Icon;
        /// <summary>The picture on a board.</summary>
        public Sprite BoardIcon;
        /// <summary>The gem icon of the second skill the item carries.</summary>
        public Sprite AlternateIcon;
        /// <summary>The picture on a board for that second skill.</summary>
        public Sprite AlternateBoardIcon;

        /// <summary>
        /// For the alternate skill this returns AlternateIcon when it is set and Icon otherwise;
        /// for the primary skill it always returns Icon. For example, primary false with
        /// AlternateIcon null and Icon set gives Icon, and the result is null when neither sprite
        /// is set.
        /// </summary>
        internal Sprite ItemFor(bool primary) { return !primary && AlternateIcon != null ? AlternateIcon : Icon != null ? Icon : null; }
        /// <summary>
        /// Follows the same rule as ItemFor, choosing between AlternateBoardIcon and BoardIcon.
        /// </summary>
        internal Sprite BoardFor(bool primary) { return !primary && AlternateBoardIcon != null ? AlternateBoardIcon : BoardIcon != null ? BoardIcon : null; }
    }

    /// <summary>A line an item is rolled with: the stat it hands out.</summary>
    public sealed class ItemImplicit {
        /// <summary>The stat to give to the item.</summary>
        public string Attribute;
        /// <summary>The stat's form, <c>native</c> by default.</summary>
        public string Form = "native";
        public List<string> Chips = new List<string>();
        /// <summary>The roll range.</summary>
        public int Min = 1, Max = 1;
    }

    public sealed class ItemBase {
        public WeaponSkillGem PrimarySkillGem;
        public WeaponSkillGem AlternateSkillGem;
        public string Item;
        public string WeaponType;
        public string Biome;
        public int Level;
        public string ImplicitsFrom;
        public List<ItemImplicit> Implicits = new List<ItemImplicit>();
        public bool AutomaticImplicits = true;
        public bool Drops = true;
    }

    /// <summary>Weapon types you register: the modifiers and bonuses a weapon of that type gets, like the built-in affixes.</summary>
    public static class WeaponTypes {
        /// <summary>
        /// Forward lookups from Build turn SkillsFrom and BonusesFrom into kinds, so any PovWeapon
        /// other than Any that is missing here is rejected. Of scans the table backwards, so a kind
        /// missing here gives "". Fists is paired with WeaponKind.Unarmed.
        /// </summary>
        static readonly Dictionary<PovWeapon, WeaponKind> builtin = new Dictionary<PovWeapon, WeaponKind> {
            { PovWeapon.Swords, WeaponKind.Swords }, { PovWeapon.Knives, WeaponKind.Knives },
            { PovWeapon.Clubs, WeaponKind.Clubs }, { PovWeapon.Polearms, WeaponKind.Polearms },
            { PovWeapon.Spears, WeaponKind.Spears }, { PovWeapon.Axes, WeaponKind.Axes },
            { PovWeapon.Bows, WeaponKind.Bows }, { PovWeapon.Crossbows, WeaponKind.Crossbows },
            { PovWeapon.ElementalMagic, WeaponKind.ElementalMagic }, { PovWeapon.BloodMagic, WeaponKind.BloodMagic },
            { PovWeapon.Scepters, WeaponKind.Scepters }, { PovWeapon.Pickaxes, WeaponKind.Pickaxes },
            { PovWeapon.Fists, WeaponKind.Unarmed }, { PovWeapon.Torch, WeaponKind.Torch },
        };

        /// <summary>The sector words, in <c>WeaponAttributes</c> order.</summary>
        static readonly string[] sectorWords = { "", "str", "dex", "int", "str-dex", "dex-int", "str-int" };

        /// <summary>Registers a weapon type; call from your <c>Awake</c>.</summary>
        /// <returns>The full id.</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string Register(WeaponType t) { return Register(t, Owner(Assembly.GetCallingAssembly())); }

        /// <summary>
        /// The id is the owner, a dot, and the slug of Key, or of Name when Key is null or empty.
        /// For example, owner "com-x" with Name "Great Hammer" gives "com-x.great-hammer". A null
        /// type leaves id null, skips the lookup, and lets Build report "no type". Every failure is
        /// logged and returns null.
        /// </summary>
        internal static string Register(WeaponType t, string owner) {
            string id = t == null ? null : owner + "." + Slug(string.IsNullOrEmpty(t.Key) ? t.Name : t.Key);
            // A re-run of the same call returns what it made.
            if (id != null && CustomKinds.Find(id) != null) return id;
            PassiveTree.CustomKinds.Def d;
            string error = Build(t, id, out d);
            // Add is reached only after Build succeeded. A non-null string from Add is treated as
            // a refusal, the same way as a Build error.
            string took = error != null ? error : CustomKinds.Add(d);
            if (took != null) { Plugin.Log?.LogWarning("[API] WeaponTypes " + (t?.Name ?? "?") + ": " + took); return null; }
            Pov.Mark("weapon-types");
            return id;
        }

        /// <summary>
        /// Uses the slugged GUID of the loaded plugin whose instance type lives in the calling
        /// assembly. When no plugin matches or reading the chainloader throws, it falls back to the
        /// assembly's simple name, and to "mod" when there is no assembly.
        /// </summary>
        static string Owner(Assembly asm) {
            try {
                foreach (BepInEx.PluginInfo p in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
                    if (p?.Instance != null && p.Instance.GetType().Assembly == asm) return Slug(p.Metadata.GUID);
            } catch (Exception) { }
            return Slug((asm != null ? asm.GetName().Name : null) ?? "mod");
        }

        /// <summary>
        /// Lowercases the text and keeps ASCII letters and digits plus '.', '_' and '-'; every
        /// other character becomes '-', including non-ASCII letters. Leading and trailing '-' and
        /// '.' are trimmed, and an empty result becomes "type". For example, " Ölaxt! " becomes
        /// "ölaxt!", then "-laxt-", then "laxt".
        /// </summary>
        static string Slug(string s) {
            StringBuilder b = new StringBuilder();
            foreach (char c in (s ?? "").Trim().ToLowerInvariant())
                b.Append(char.IsLetterOrDigit(c) && c < 128 || c == '.' || c == '_' || c == '-' ? c : '-');
            string w = b.ToString().Trim('-', '.');
            return w.Length > 0 ? w : "type";
        }

        /// <summary>Every custom type, as a full id: <c>"&lt;mod&gt;.&lt;Key&gt;"</c>.</summary>
        public static System.Collections.Generic.IReadOnlyList<string> Registered {
            // Builds a new list on each read, so the caller gets a snapshot.
            get { return PassiveTree.CustomKinds.All.Select(d => d.Id).ToList(); }
        }
        /// <summary>Whether a type id is one of your registered custom ones.</summary>
        public static bool IsRegistered(string id) { return PassiveTree.CustomKinds.Find(id) != null; }
        /// <summary>The stat sector a custom type leans into, <c>WeaponAttributes.Unset</c> for built-ins and unknown ids.</summary>
        public static WeaponAttributes AttributesOf(string id) {
            PassiveTree.CustomKinds.Def d = PassiveTree.CustomKinds.Find(id);
            // IndexOf gives 0 for the empty first word and -1 for an unknown sector; both become
            // Unset because only i > 0 is cast. This relies on enum values matching the array
            // indexes, which is also how Build writes the sector. For example, "dex-int" at index
            // 5 becomes (WeaponAttributes)5.
            int i = d == null ? -1 : System.Array.IndexOf(sectorWords, d.Sector);
            return i > 0 ? (WeaponAttributes)i : WeaponAttributes.Unset;
        }

        /// <summary>The weapon family of an item, a built-in (<c>PovWeapon</c> name) or a registered type's id, "" when it is none.</summary>
        public static string Of(ItemDrop.ItemData item) {
            // A registered custom type wins over the item's built-in affix kind.
            PassiveTree.CustomKinds.Def d = PassiveTree.CustomKinds.Of(item);
            if (d != null) return d.Id;
            if (item?.m_shared == null) return "";
            PassiveTree.WeaponKind k = WeaponAffixes.For(item).Kind;
            // The first PovWeapon whose kind matches gives its enum name, so WeaponKind.Unarmed
            // returns "Fists".
            foreach (KeyValuePair<PovWeapon, WeaponKind> e in builtin) if (e.Value == k) return e.Key.ToString();
            return "";
        }

        /// <summary>Turns a <c>WeaponType</c> into a tree definition; <c>string</c> is the error, null when it is fine.</summary>
        static string Build(WeaponType t, string id, out PassiveTree.CustomKinds.Def d) {
            // d is always assigned because out requires it. Register passes it on only when no
            // error comes back.
            d = new PassiveTree.CustomKinds.Def();
            if (t == null) return "no type";
            if (string.IsNullOrEmpty(t.Name)) return "no English name";
            // The checks run in field order and the first failure is returned. IsDefined also
            // rejects integers cast into the enum that name no member.
            if (t.Attributes == WeaponAttributes.Unset || !Enum.IsDefined(typeof(WeaponAttributes), t.Attributes)) return "no attributes: choose one of WeaponAttributes";
            if (t.Grip == 0 || !Enum.IsDefined(typeof(WeaponGrip), t.Grip)) return "no grip: choose one of WeaponGrip";
            if (t.Fight == 0 || !Enum.IsDefined(typeof(WeaponFight), t.Fight)) return "no kind of fight: choose one of WeaponFight";
            // Style has no zero check, so the default style passes here and maps to
            // WeaponGroup.None below.
            if (!Enum.IsDefined(typeof(WeaponStyle), t.Style)) return "unknown style " + t.Style;
            // The sector is what the attribute takes.
            d.Sector = sectorWords[(int)t.Attributes];
            d.Id = id;

            // Only null falls back to a default; an empty string is kept as given. For example,
            // Name "mace" gives Single "Mace", Adjective "mace" and With "with mace".
            string single = t.Single ?? Cap(t.Name);
            string adjective = t.Adjective ?? t.Name;
            string with = t.With ?? "with " + t.Name;
            d.Texts["english"] = new PassiveTree.CustomKinds.Words { Name = t.Name, Single = single, Adjective = adjective, With = with, Of = "" };
            // Language keys are lowercased, so a key "English" replaces the English words built
            // above. Entries with an empty key or null words are skipped, and missing words become
            // "".
            if (t.Languages != null) foreach (KeyValuePair<string, WeaponTypeWords> kv in t.Languages) {
                if (string.IsNullOrEmpty(kv.Key) || kv.Value == null) continue;
                WeaponTypeWords w = kv.Value;
                d.Texts[kv.Key.ToLowerInvariant()] = new PassiveTree.CustomKinds.Words { Name = w.Name ?? "", Single = w.Single ?? "", Adjective = w.Adjective ?? "", With = w.With ?? "", Of = w.Of ?? "" };
            }

            // Any means no source is used. Any other value must be in builtin, or the registration
            // fails.
            if (t.SkillsFrom != PovWeapon.Any) {
                WeaponKind src;
                if (!builtin.TryGetValue(t.SkillsFrom, out src)) return "unknown type to take skills from: " + t.SkillsFrom;
                d.SkillsFrom = src;
            }
            if (t.BonusesFrom != PovWeapon.Any) {
                WeaponKind src;
                if (!builtin.TryGetValue(t.BonusesFrom, out src)) return "unknown type to take bonuses from: " + t.BonusesFrom;
                d.BonusesFrom = src;
            }

            // Any grip other than OneHanded or TwoHanded maps to Ranged. Any fight other than
            // Melee or Ranged maps to All.
            d.Grip = t.Grip == WeaponGrip.OneHanded ? PassiveTree.WeaponGroup.OneHanded : t.Grip == WeaponGrip.TwoHanded ? PassiveTree.WeaponGroup.TwoHanded : PassiveTree.WeaponGroup.Shooting;
            d.Groups = t.Style == WeaponStyle.Shooting ? PassiveTree.WeaponGroup.Shooting : t.Style == WeaponStyle.Magical ? PassiveTree.WeaponGroup.Magical : t.Style == WeaponStyle.Throwing ? PassiveTree.WeaponGroup.Throwing : PassiveTree.WeaponGroup.None;
            d.Combat = t.Fight == WeaponFight.Melee ? PassiveTree.CombatCategory.Melee : t.Fight == WeaponFight.Ranged ? PassiveTree.CombatCategory.Ranged : PassiveTree.CombatCategory.Spell;
            d.Explicit = true;
            d.ExtractSkillGems = t.ExtractSkillGems;
            d.ExtractPrimarySkillGem = t.ExtractPrimarySkillGem;
            // The ?? stops at the first message, so the alternate gem is parsed only when the
            // primary gem parsed with no error.
            string gemError = ImportedWeaponSkills.Options.Parse(t.PrimarySkillGem, out d.PrimarySkillGem) ??
                ImportedWeaponSkills.Options.Parse(t.AlternateSkillGem, out d.AlternateSkillGem);
            if (gemError != null) return gemError;
            d.SkillGemArt = CopyArt(t.SkillGemArt);
            if (t.SkillGemArtByItem != null) foreach (KeyValuePair<string, WeaponSkillGemArt> art in t.SkillGemArtByItem) {
                if (!string.IsNullOrEmpty(art.Key) && art.Value != null) d.SkillGemArtByItem[art.Key] = CopyArt(art.Value);
            }
            // This check runs after gem parsing, so a gem error is reported ahead of a bad chance.
            // A null chance leaves BaseCrit null.
            if (t.BaseCritChance.HasValue && (t.BaseCritChance.Value < 0 || t.BaseCritChance.Value > 1)) return "the base critical strike chance is a share, 0 to 1";
            d.BaseCrit = t.BaseCritChance;

            // Null lists count as empty, and empty ids are skipped.
            foreach (string id0 in t.Items ?? new List<string>()) if (!string.IsNullOrEmpty(id0)) d.Prefabs.Add(id0);
            foreach (string id0 in t.Gems ?? new List<string>()) if (!string.IsNullOrEmpty(id0)) d.Gems.Add(id0);
            return null;
        }

        /// <summary>
        /// Makes a new holder that refers to the same sprites.
        /// </summary>
        static WeaponSkillGemArt CopyArt(WeaponSkillGemArt art) {
            return art == null ? null : new WeaponSkillGemArt {
                Icon = art.Icon, BoardIcon = art.BoardIcon,
                AlternateIcon = art.AlternateIcon, AlternateBoardIcon = art.AlternateBoardIcon,
            };
        }

        /// <summary>
        /// Uppercases only the first character, using invariant rules; null or empty input gives
        /// "".
        /// </summary>
        static string Cap(string s) { return string.IsNullOrEmpty(s) ? "" : char.ToUpperInvariant(s[0]) + s.Substring(1); }
    }
}
