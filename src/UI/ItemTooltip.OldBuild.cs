using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace PassiveTree.UI
{
    public static partial class ItemTooltip
    {
        // The item's implicit rows, as the API lists them. A name that opens with a colour tag
        // keeps that colour; the rest read white.
        internal static void ApiImplicits(
            ItemDrop.ItemData item,
            System.Collections.Generic.List<Selnotix.Api.AffixRow> rows
        )
        {
            System.Collections.Generic.List<Affix> list = Build(item).Implicits;
            foreach (Affix f in list)
            {
                // Pull the colour out of the name when it opens with one.
                string n = f.Name ?? "";
                // Only a tag at the very start counts, with 6 to 8 hex digits after the '#'. A
                // colour tag later in the name leaves the row white.
                Match m = Regex.Match(n, "^<color=(#[0-9A-Fa-f]{6,8})>");
                Color col = Color.white;
                if (m.Success && ColorUtility.TryParseHtmlString(m.Groups[1].Value, out Color parsed))
                {
                    col = parsed;
                }
                // The name goes in whole, opening tag and all. The parsed colour only sets the row
                // colour and does not take the tag out of the text.
                rows.Add(new Selnotix.Api.AffixRow(n, "", col, null, false, false));
            }
        }

        // A card may be built while another is being built (a listed tip reads the rune-perk
        // pool, which checks each perk against the item), so the outer card's state is put
        // back once the inner one is done.
        private static Model Build(ItemDrop.ItemData item)
        {
            // Both fields are saved before they are overwritten, so a nested Build can put the
            // outer card's values back.
            bool wasAllShown = allShown;
            ItemDrop.ItemData wasTipItem = tipItem;
            // This is true only for an item with shared data that is not equipment. A null item or
            // one without m_shared reads false.
            allShown = item?.m_shared != null && !Equipment(item);
            tipItem = item;
            try
            {
                return BuildCore(item);
            }
            finally
            {
                // The finally block runs on a throw as well, so a failing inner card still leaves
                // the outer card's state as it was.
                allShown = wasAllShown;
                tipItem = wasTipItem;
            }
        }

        private static StatSet TipStats
        {
            get
            {
                // This reads tipItem, which only holds the hovered item while Build is running.
                // Outside a build it holds whatever was there before.
                return AsIfWorn(tipItem);
            }
        }

        // The stats read the way the game reads them with this item in her hands instead of
        // what's there now. A piece she's wearing, or one not held in the hands, gets the answer
        // as things are. The answer is kept for a short while for the same item.
        private static StatSet AsIfWorn(ItemDrop.ItemData item)
        {
            Progress prog = Progress.Current;
            Player p = Player.m_localPlayer;
            // Any of these cases gives the current stats unchanged. With no Progress this is null,
            // so callers must accept a null StatSet.
            if (prog == null || p == null || item?.m_shared == null || item.m_equipped || !HandHeld(item.m_shared.m_itemType))
            {
                return prog?.Stats;
            }
            // A cached answer is reused only for the same object reference, with no recompute
            // since it was taken, and within 2 seconds of unscaled time, so a pause does not keep
            // it alive. If it was taken at 10.0 s, a hover at 11.5 s reuses it and one at 12.1 s
            // builds it again.
            if (
                wornSet != null
                && object.ReferenceEquals(wornItem, item)
                && wornCount == Progress.RecomputeCount
                && Time.unscaledTime - wornAt < 2f
            )
            {
                return wornSet;
            }
            // The set is built with the items this one would push out of her hands, as TakesOff
            // lists them.
            wornSet = prog.StatsAsIfWorn(item, TakesOff(p, item));
            wornItem = item;
            wornCount = Progress.RecomputeCount;
            wornAt = Time.unscaledTime;
            return wornSet;
        }

        // What goes in her hands: weapons, bows, shields and torches.
        internal static bool HandHeld(ItemDrop.ItemData.ItemType t)
        {
            return t is ItemDrop.ItemData.ItemType.OneHandedWeapon
                or ItemDrop.ItemData.ItemType.TwoHandedWeapon
                or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                or ItemDrop.ItemData.ItemType.Bow
                or ItemDrop.ItemData.ItemType.Shield
                or ItemDrop.ItemData.ItemType.Torch
            ;
        }

        // What wearing this frees her hands of: a shield takes the off hand, and a two-hander
        // beside it; a two-hander or a bow takes both hands; anything else its own hand, and the
        // other too if a two-hander or a bow fills it.
        internal static List<ItemDrop.ItemData> TakesOff(Player p, ItemDrop.ItemData item)
        {
            List<ItemDrop.ItemData> off = new List<ItemDrop.ItemData>();
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            ItemDrop.ItemData held = p.m_rightItem;
            ItemDrop.ItemData offHand = p.m_leftItem;
            // Both-hands types are TwoHandedWeapon, TwoHandedWeaponLeft and Bow. A shield or a
            // one-hander is not among them.
            bool two =
                type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                || type == ItemDrop.ItemData.ItemType.Bow;
            // In the left hand, only a left-held two-hander or a bow counts as filling both hands.
            bool offHandTwo =
                offHand != null
                && (
                    offHand.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                    || offHand.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow
                );
            // In the right hand, only TwoHandedWeapon counts as two-handed. A one-hander there is
            // left on when a shield goes on.
            bool heldTwo = held != null && held.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            // A shield never takes off a one-hander in the right hand. It replaces whatever is in
            // the left, and a right-hand two-hander as well.
            if (type == ItemDrop.ItemData.ItemType.Shield)
            {
                if (offHand != null)
                    off.Add(offHand);
                if (heldTwo)
                    off.Add(held);
            }
            else if (two)
            {
                if (held != null)
                    off.Add(held);
                if (offHand != null)
                    off.Add(offHand);
            }
            else
            {
                // Everything else, torches included, is taken to go in the right hand, so whatever
                // is held there always comes off.
                if (held != null)
                    off.Add(held);
                if (offHandTwo)
                    off.Add(offHand);
            }
            // The list may be empty, when her hands are free. It never holds nulls.
            return off;
        }

        private static Model BuildCore(ItemDrop.ItemData item)
        {
            Model m = new Model();
            ItemDrop.ItemData.SharedData s = item.m_shared;
            int quality = item.m_quality;
            float world = item.m_worldLevel;

            List<Line> lines = Collect(item, quality, world);

            // What the card is of, decided once — the facts line, the stats and the lists after
            // it all read this one word, so a weapon is the same kind of card everywhere.
            Sort sort = SortOf(item);
            m.Sort = sort;

            // Every block builds on its own lines, and a throw inside one — the line shapes here
            // track the game, so a future build can come short of what they are written against —
            // would lose the whole card to the plain tooltip. It does not: the block dies and the
            // rest still show, and what it cost goes to the log once, with its error behind it,
            // so a hover that keeps coming up short points at the line that needs the change.
            Safe(
                "head",
                () =>
                {
                    Head(m, item, quality, lines, sort);
                }
            );
            // Durability is set only when the max is above zero and the current value is finite.
            // Otherwise both fields keep their defaults and the card shows no durability. An
            // out-of-range value is clamped, so 130 against a max of 100 shows 100.
            if (s.m_useDurability)
            {
                float mx = item.GetMaxDurability(quality);
                if (mx > 0f && !float.IsNaN(item.m_durability) && !float.IsInfinity(item.m_durability))
                {
                    m.MaxDurability = mx;
                    m.Durability = Mathf.Clamp(item.m_durability, 0f, mx);
                }
            }
            Safe(
                "main",
                () =>
                {
                    MainStats(m, item, quality, world, sort);
                }
            );
            // The food and mead-throw blocks run only for food, combat, projectile and tags only
            // for weapons, and defence only for shields and armour.
            if (sort == Sort.Food)
                Safe(
                    "food",
                    () =>
                    {
                        ConsumableFacts(m, item);
                    }
                );
            if (sort == Sort.Food)
                Safe(
                    "mead throw",
                    () =>
                    {
                        MeadThrow(m, item);
                    }
                );
            if (sort == Sort.Weapon)
                Safe(
                    "combat",
                    () =>
                    {
                        Combat(m, item, quality);
                    }
                );
            if (sort == Sort.Weapon)
                Safe(
                    "projectile",
                    () =>
                    {
                        Projectile(m, item, lines);
                    }
                );
            if (sort == Sort.Weapon && Details)
                Safe(
                    "tags",
                    () =>
                    {
                        Tags(m, item);
                    }
                );
            if (sort == Sort.Shield || sort == Sort.Armor)
                Safe(
                    "defence",
                    () =>
                    {
                        Defence(m, lines);
                    }
                );
            // Weapons never get the modifiers block. Every other sort does.
            if (sort != Sort.Weapon)
                Safe(
                    "modifiers",
                    () =>
                    {
                        Modifiers(m, item, lines);
                    }
                );
            Safe(
                "own resistances",
                () =>
                {
                    OwnResists(m, item);
                }
            );
            Safe(
                "property rows",
                () =>
                {
                    PropertyRowsOf(m, item);
                }
            );
            if (Details)
                Safe(
                    "influence",
                    () =>
                    {
                        Influence(m, item);
                    }
                );
            Safe(
                "implicits",
                () =>
                {
                    ImplicitRows(m, item, lines);
                }
            );
            Safe(
                "affixes",
                () =>
                {
                    Affixes(m, item, quality);
                }
            );
            Safe(
                "epic loot",
                () =>
                {
                    Loot(m, item, lines);
                }
            );
            Safe(
                "meta",
                () =>
                {
                    Meta(m, lines);
                }
            );
            // Only lines not yet taken by a block are checked here, so this step must come after
            // all the blocks have run.
            m.UseHint = UseHintOf(item);
            // Lines whose token the card already knows count as read.
            foreach (Line l in lines)
            {
                if (l.Taken)
                    continue;
                string tk = TokenOf(l.Text);
                if (tk != null && ByToken.ContainsKey(tk))
                    l.Taken = true;
            }
            // Stat lines nobody read become small, unlabelled rows under the card rather than
            // being left out.
            foreach (Line l in lines)
            {
                // A line that is empty after translating and stripping its tags is dropped instead
                // of showing as a blank row.
                if (!l.Taken && StripTags(T(l.Text ?? "")).Trim().Length > 0)
                    m.Unknown.Add(l.Text);
            }
            return m;
        }

        // Builds one block on its own. A throw inside it loses that block only; the other
        // blocks still go. What it cost goes to the log once, with its error behind it, so a
        // hover that keeps coming up short points at the line that needs the change.
        private static void Safe(string block, Action build)
        {
            try
            {
                build();
            }
            catch (Exception ex)
            {
                LogOnce.Say("[Item card] " + block, ex.ToString(), true);
            }
        }

        // Worn pieces: no weapon profile is read for them.
        private static bool Wearable(ItemDrop.ItemData.ItemType t)
        {
            return t == ItemDrop.ItemData.ItemType.Helmet
                || t == ItemDrop.ItemData.ItemType.Chest
                || t == ItemDrop.ItemData.ItemType.Legs
                || t == ItemDrop.ItemData.ItemType.Shoulder
                || t == ItemDrop.ItemData.ItemType.Utility
                || t == ItemDrop.ItemData.ItemType.Trinket
                || t == ItemDrop.ItemData.ItemType.Customization
                || t == ItemDrop.ItemData.ItemType.Hands
            ;
        }

        // The tags the card heads with: what the weapon fights as and the damage types it
        // carries, read as a matching perk reads them. A piece with none names its type instead.
        private static string TagsOf(ItemDrop.ItemData item)
        {
            Subjects pool = default;
            ItemDrop.ItemData.SharedData s = item.m_shared;
            // Wearables and items without shared data get the default profile. Only a profile
            // whose Kind is not None adds fighting subjects.
            WeaponProfile w = (s == null || Wearable(s.m_itemType)) ? default : WeaponAffixes.For(item);
            if (w.Kind != WeaponKind.None)
                pool.AddAll(Subjects.Fighting(w));
            if (s != null)
                pool.AddAll(Subjects.TypesOn(s.m_damages));
            List<string> words = new List<string>();
            // Words come out in the order the Subject values are declared. A word two subjects
            // share is added once.
            foreach (Subject sub in Enum.GetValues(typeof(Subject)))
            {
                if (sub == Subject.None)
                    continue;
                if (!pool.Fits(sub))
                    continue;
                string w2 = SubjectText.Adjective(sub);
                // When a subject has no adjective, its plain name stands in. A subject with
                // neither adds nothing.
                if (string.IsNullOrEmpty(w2))
                    w2 = SubjectText.Say(sub);
                if (!string.IsNullOrEmpty(w2) && !words.Contains(w2))
                    words.Add(w2);
            }
            // The type word is used only when no subject gave a word, so a tagged weapon never
            // names its type here.
            if (words.Count == 0)
            {
                string t2 = TypeWord(item);
                if (!string.IsNullOrEmpty(t2))
                    words.Add(t2);
            }
            // Every word is non-empty by now, so indexing [0] cannot fail.
            for (int i = 0; i < words.Count; i++)
                words[i] = char.ToUpperInvariant(words[i][0]) + words[i].Substring(1);
            return string.Join(", ", words);
        }

        // The type word under its key; the key is remembered for the card's colour markup.
        private static string Word(string key, string fallback)
        {
            // This is a side effect that TypeWord relies on. Any call through here overwrites the
            // key that Head reads back after TypeWord.
            lastTypeKey = key;
            return L.Id(key, fallback);
        }

        // The rarity name in the form the type word's ".g" key asks for; the plain name where
        // the key gives none or the default.
        internal static string RarityFor(Rarity.Style st, string typeKey)
        {
            // The ".g" key gives the grammatical form. If it is missing or says "m", the plain
            // Shown name is used and no per-form key is looked up.
            string f = string.IsNullOrEmpty(typeKey) ? "m" : L.Id(typeKey + ".g", "m");
            return f == "m" ? st.Shown : L.Id("rarity." + st.Id + "." + f, st.Shown);
        }

        // A type word after the rarity name, lower-cased where the language asks for it.
        internal static string TypeAfterRarity(string word)
        {
            // The first letter is lowered only when the language key reads exactly "1". Any other
            // value, or a missing key, keeps the word as it is.
            return string.IsNullOrEmpty(word) || L.Id("ui.item.rarity-type.lower", "0") != "1"
                ? word
                : char.ToLowerInvariant(word[0]) + word.Substring(1);
        }

        // The item type a card says. The mod's own kinds are checked first, then the game's
        // item type.
        private static string TypeWord(ItemDrop.ItemData item)
        {
            // The key is cleared first, so a gem word (which does not go through Word) or an
            // unlisted type leaves it null rather than stale.
            lastTypeKey = null;
            // The mod's own kinds come first because their items may carry any game item type.
            // Moving them below the switch would name them by that type instead.
            if (Jewels.Is(item))
                return Word("ui.item.type.jewel", "Jewel");
            if (Gems.GemItems.Any(item))
                return Gems.GemText.TypeWord(item);
            if (Runes.IsCurrency(item))
                return Word("ui.item.type.currency", "Currency");
            if (Runes.IsTrophy(item))
                return Word("ui.item.type.trophy", "Trophy");
            if (RuneVein.ChiselOf(item) != null)
                return Word("ui.item.type.chisel", "Chisel");
            if (Belts.Is(item))
                return Word("ui.item.type.belt", "Belt");
            if (Rings.Is(item))
                return Word("ui.item.type.ring", "Ring");
            if (Trinkets.Is(item))
                return Word("ui.item.type.trinket", "Trinket");
            ItemDrop.ItemData.SharedData s = item.m_shared;
            switch (s.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Bow:
                {
                    // A sceptre first, by its weapon kind; any other weapon is told apart by
                    // its skill.
                    if (
                        WeaponAffixes.For(item).Kind == WeaponKind.Scepters
                        || WeaponAffixes.RegisteredKind(item.m_dropPrefab?.name) == WeaponKind.Scepters
                    )
                        return Word("ui.item.type.sceptre", "Sceptre");
                    switch (s.m_skillType)
                    {
                        case Skills.SkillType.Swords:
                            return Word("ui.item.type.sword", "Sword");
                        case Skills.SkillType.Axes:
                            return Word("ui.item.type.axe", "Axe");
                        case Skills.SkillType.Clubs:
                            return Word("ui.item.type.club", "Club");
                        case Skills.SkillType.Knives:
                            return Word("ui.item.type.knife", "Knife");
                        case Skills.SkillType.Spears:
                            return Word("ui.item.type.spear", "Spear");
                        case Skills.SkillType.Polearms:
                            return Word("ui.item.type.polearm", "Polearm");
                        case Skills.SkillType.Bows:
                            return Word("ui.item.type.bow", "Bow");
                        case Skills.SkillType.Crossbows:
                            return Word("ui.item.type.crossbow", "Crossbow");
                        case Skills.SkillType.ElementalMagic:
                        case Skills.SkillType.BloodMagic:
                            return Word("ui.item.type.staff", "Staff");
                        case Skills.SkillType.Pickaxes:
                            return Word("ui.item.type.pickaxe", "Pickaxe");
                        case Skills.SkillType.Unarmed:
                            return Word("ui.item.type.fist", "Fist weapon");
                        default:
                            return Word("ui.item.type.weapon", "Weapon");
                    }
                }
                case ItemDrop.ItemData.ItemType.Shield:
                    return Word("ui.item.type.shield", "Shield");
                case ItemDrop.ItemData.ItemType.Helmet:
                    return Word("ui.item.type.helmet", "Helmet");
                case ItemDrop.ItemData.ItemType.Chest:
                    return Word("ui.item.type.chest", "Chest armour");
                case ItemDrop.ItemData.ItemType.Legs:
                    return Word("ui.item.type.legs", "Leg armour");
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return Word("ui.item.type.cape", "Cape");
                case ItemDrop.ItemData.ItemType.Utility:
                    return Word("ui.item.type.accessory", "Accessory");
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return Word("ui.item.type.ammo", "Ammo");
                case ItemDrop.ItemData.ItemType.Torch:
                    return Word("ui.item.type.torch", "Torch");
                case ItemDrop.ItemData.ItemType.Tool:
                    return Word("ui.item.type.tool", "Tool");
                case ItemDrop.ItemData.ItemType.Consumable:
                    return Word("ui.item.type.consumable", "Consumable");
                case ItemDrop.ItemData.ItemType.Material:
                    return Word("ui.item.type.material", "Material");
                case ItemDrop.ItemData.ItemType.Trophy:
                    return Word("ui.item.type.trophy", "Trophy");
                case ItemDrop.ItemData.ItemType.Fish:
                    return Word("ui.item.type.fish", "Fish");
                // Types not listed here give null, and Head then has no type word or key.
                default:
                    return null;
            }
        }

        // The tags each of the weapon's attacks carries, the way a matching perk reads them:
        // the primary attack, and the secondary one as it stands with her current stats.
        private static void Tags(Model m, ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData s = item.m_shared;
            // The damage types are read once and shared by both rows. A slam swaps in its own
            // types inside AttackTags.
            Subjects damage = Subjects.TypesOn(item.GetDamage());
            if (s.m_attack != null && s.m_attack.m_attackType != Attack.AttackType.None)
                AddTagRow(
                    m,
                    TagRow(L.Id("ui.item.tags.primary", "Primary attack"), AttackTags(item, s.m_attack, false, damage))
                );
            // The alternative attack follows her current stats, not the as-if-worn set, and falls
            // back to the item's own secondary when none is in effect.
            Attack alt = AltAttacks.Effective(item, Progress.Current?.Stats) ?? s.m_secondaryAttack;
            // A secondary with no animation name gets no row, even when its attack type is set.
            if (alt != null && alt.m_attackType != Attack.AttackType.None && !string.IsNullOrEmpty(alt.m_attackAnimation))
                AddTagRow(
                    m,
                    TagRow(L.Id("ui.item.tags.secondary", "Secondary attack"), AttackTags(item, alt, true, damage))
                );
        }

        // The subjects one attack fits: a slam is a slam and an area hit with the slam's damage
        // types, a melee swing a strike, and a sceptre's attack a spell striking an area.
        private static List<Subject> AttackTags(ItemDrop.ItemData item, Attack a, bool secondary, Subjects damage)
        {
            bool projectile = ProjectileMods.IsProjectileAttack(a);
            WeaponProfile w = WeaponAffixes.For(item, projectile, false, Player.m_localPlayer);
            bool slam = Slams.IsSlam(a);
            bool sceptre = w.Kind == WeaponKind.Scepters;
            HitTag hit = HitTag.None;
            // A slam is never also a strike. A sceptre adds Strike and Area on top of whatever the
            // swing gave.
            if (slam)
                hit |= HitTag.Slam | HitTag.Area;
            else if (w.Combat == CombatCategory.Melee && !sceptre && Strikes.IsStrikeSwing(a.m_attackType))
                hit |= HitTag.Strike;
            if (sceptre)
                hit |= HitTag.Strike | HitTag.Area;
            HitSource source = w.Combat == CombatCategory.Spell ? HitSource.Spell : HitSource.Attack;
            Subjects tags = HitContext.Of(w, source, secondary, projectile, false, hit);
            if (sceptre)
                tags.Add(Subject.Spell);
            // For a slam, the slam's own damage types replace the item's types.
            if (slam)
                damage = Slams.TypesOf(item.GetDamage());
            tags.AddAll(damage);
            List<Subject> list = new List<Subject>();
            foreach (Subject sub in Enum.GetValues(typeof(Subject)))
            {
                // These subjects are left out of the rows, so the list shows only subjects that
                // are not about handedness or attack slot.
                if (
                    sub == Subject.None
                    || sub == Subject.TwoHandedMelee
                    || sub == Subject.PrimaryAttack
                    || sub == Subject.AltAttack
                )
                    continue;
                if (tags.Fits(sub))
                    list.Add(sub);
            }
            return list;
        }

        private static void Influence(Model m, ItemDrop.ItemData item)
        {
            // What the maps wrote onto the card. One line each, in the colour of its influence.
            List<Influences.Def> tooltip = Influences.Of(item);
            // An item with no influences gets no section at all, not an empty one.
            if (tooltip.Count == 0)
                return;
            Section sec = new Section { Title = L.Id("ui.item.influence", "INFLUENCE") };
            foreach (Influences.Def d in tooltip)
                sec.Rows.Add(
                    new Row(
                        null,
                        "<color=#" + ColorUtility.ToHtmlStringRGB(d.Color) + ">" + d.Shown + "</color>",
                        "",
                        d.Color
                    )
                );
            m.Sections.Add(sec);
        }

        private static void Head(
            Model m,
            ItemDrop.ItemData item,
            int quality,
            List<Line> lines,
            Sort sort
        )
        {
            ItemDrop.ItemData.SharedData s = item.m_shared;
            StringBuilder kind = new StringBuilder();
            // The kind row opens with the jewellery group word and the sextant's class line.
            m.Tags = TagsOf(item);
            if (Jewellery.Is(item))
                kind.Append(L.Id("ui.item.group.jewellery", "Jewellery"));
            string sextantLine = Encounters.HallMaps.HallMapItems.BaseLine(item);
            if (sextantLine != null)
                kind.Append(sextantLine);
            // How many of this kind a build may wear — the family's limit where it has one.
            Jewels.Kind jewel = item?.m_dropPrefab != null ? Jewels.Find(item.m_dropPrefab.name) : null;
            // The limit is read from the gem even when no jewel kind matches. It only shows when
            // both a jewel kind and a positive limit exist.
            int limit = Jewels.LimitFor(Jewels.Gem.Of(item));
            if (jewel != null && limit > 0)
            {
                if (kind.Length > 0)
                    kind.Append("  ·  ");
                kind.Append(
                    string.Format(
                        jewel.FamilyLimit > 0
                            ? L.Id("ui.item.family-limit", "Family limit: {0}")
                            : L.Id("ui.item.limit", "Limit: {0}"),
                        limit
                    )
                );
            }
            // The level a piece is written at: epic-loot gear carries it on its envelope, a
            // unique the tier it rolled off, and other gear below unique the level it was
            // crafted at.
            PassiveTree.Loot.GearEnvelope gear = Details ? PassiveTree.Loot.GearEnvelope.Of(item) : null;
            int uniqueLevel = Details ? PassiveTree.Loot.UniqueLevel.Of(item) : 0;
            // The first source that applies wins: the envelope, then the unique level, then the
            // craft level. The craft level applies only with Details on, to an item that can have
            // rarity, below Unique and not a jewel. Anything else gives 0 and no line.
            int itemLevel =
                gear != null ? gear.ItemLevel
                : uniqueLevel > 0 ? uniqueLevel
                : Details
                && Rarity.CanHave(item)
                && Rarity.Of(item) < ItemRarity.Unique
                && Jewels.Find(item?.m_dropPrefab?.name) == null
                    ? PassiveTree.Loot.CraftLevel.Of(item)
                    : 0;
            if (itemLevel > 0)
            {
                if (kind.Length > 0)
                    kind.Append("  ·  ");
                kind.Append(string.Format(L.Id("ui.item.item-level", "Item level {0}"), itemLevel));
            }

            // Potential — the live roll's points over its cap. One line, only where it applies.
            if (PassiveTree.RunicCraft.Potential.Eligible(item))
            {
                // The value shows blue while shown is above zero and red at zero or below, for
                // example "0 / 12".
                PassiveTree.RunicCraft.Potential.Of(item, out int shown, out int cap);
                if (kind.Length > 0)
                    kind.Append("  ·  ");
                // Tinted by headroom — hot when the budget is gone. Carried in the value,
                // not by recolouring the label.
                kind.Append(
                    string.Format(
                        L.Id("ui.item.potential", "Potential {0}"),
                        (
                            shown > 0 ? "<color=#9fd8ff>" : "<color=#ff8070>"
                        )
                        + shown + " / " + cap + "</color>"
                    )
                );
            }
            // The radius a jewel with a zone draws to: its fixed radius, "Variable" where a
            // radius roll sits on it, else the base radius. A ring roll names it a ring.
            if (jewel != null && jewel.Zone > 0f)
            {
                bool hasJewelRoll = false,
                    hasRingRoll = false;
                foreach (LootAffixes.Rolled rr in LootAffixes.Of(item))
                {
                    if (rr.Id == LootAffixes.JewelRadius.Id)
                        hasJewelRoll = true;
                    if (rr.Id == LootAffixes.RingRadius.Id)
                        hasRingRoll = true;
                }
                // A fixed radius of zero or more always wins over a roll. Without one, a jewel or
                // ring roll gives "Variable", and otherwise the base radius of 2 is shown.
                string cap = jewel.FixedRadius >= 0
                    ? LootAffixes.RadiusShown(jewel.FixedRadius)
                    : hasJewelRoll || hasRingRoll
                        ? L.Id("ui.item.radius-variable", "Variable")
                        : LootAffixes.RadiusShown(2f);
                // The radius goes on its own line, not after a dot separator like the other facts.
                if (kind.Length > 0)
                    kind.Append('\n');
                kind.Append(
                    string.Format(
                        hasRingRoll ? L.Id("ui.item.ring", "Ring: {0}") : L.Id("ui.item.radius",
                            "Radius: {0}"
                        ),
                        "<color=#FFFFFF>" + cap + "</color>"
                    )
                );
            }
            m.Kind = kind.ToString();
            if (Details)
            {
                // A stack of 10 at 0.5 each reads "0.5  (5.0)". A single item shows only its own
                // weight.
                bool stacked = s.m_maxStackSize > 1;
                // A stack reads "each  (total)".
                m.Weight = stacked
                    ? item.GetNonStackedWeight().ToString("0.0") + "  (" + item.GetWeight(-1).ToString("0.0") + ")"
                    : item.GetWeight(-1).ToString("0.0");
            }
            m.Desc = CraftItems.IsWhet(item?.m_dropPrefab?.name) ? Wiki.Live(s.m_description) : s.m_description;
            // The type word and the key it was read under, for the colour markup.
            m.TypeWord = TypeWord(item);
            m.TypeKey = lastTypeKey;
            m.Corrupted = ItemCorruption.Is(item);
            m.Legacy = !Identify.Unidentified(item) && LootAffixes.Legacy(item);
            // The fixed rarity found here is not used; only whether one exists matters.
            m.NoRarity = !Rarity.CanHave(item) && !Rarity.Fixed(item, out ItemRarity r);
            // A unique or better tints its lore in its rarity's colour; the rest read dim.
            m.LoreTint = Rarity.Of(item) >= ItemRarity.Unique ? Rarity.Of(Rarity.Of(item)).Name : Dim;
            m.Name = T(s.m_name);
            // The number after the name: the piece's quality with any bonus the loot adds.
            int plusQuality = quality + PassiveTree.Loot.ItemQuality.Bonus(item);
            // The plus shows for an upgradeable piece above quality 1, or whenever the loot bonus
            // is positive. Quality 1 with a bonus of 2 shows " +3".
            if ((s.m_maxQuality > 1 && quality > 1) || plusQuality > quality)
                m.Plus = " +" + plusQuality;
            m.Rare = Rarity.Of(item);

            // Single words that the card itself already says as a word or a footer tile,
            // so the catch-all list does not render them a second time as a free-text line.
            Take(lines, "$item_onehanded");
            Take(lines, "$item_twohanded");
            Take(lines, "$item_quality");
            Take(lines, "$item_weight");
            Take(lines, "$item_durability");
        }

        private static void MainStats(
            Model m,
            ItemDrop.ItemData item,
            int quality,
            float world,
            Sort sort
        )
        {
            ItemDrop.ItemData.SharedData s = item.m_shared;
            if (
                s.m_itemType == ItemDrop.ItemData.ItemType.Helmet
                || s.m_itemType == ItemDrop.ItemData.ItemType.Chest
                || s.m_itemType == ItemDrop.ItemData.ItemType.Legs
                || s.m_itemType == ItemDrop.ItemData.ItemType.Shoulder
            )
            {
                // Armour, evasion and rune shield the piece gives on its own, as the
                // character sheet counts them.
                DefenceValues own = EquipmentDefences.Own(item, quality, world);
                float armo = own.Armour;
                if (armo > 0f)
                {
                    m.Main.Add(
                        new Core
                        {
                            Token = "$item_armor",
                            Label = LabelOf("$item_armor"),
                            Value = armo.ToString("0.#"),
                        }
                    );
                }
                if (own.Evasion > 0f)
                    m.Main.Add(
                        new Core
                        {
                            Token = "pov_evasion",
                            Label = L.Id("ui.item.evasion-rating", "Evasion rating"),
                            Value = own.Evasion.ToString("0.#"),
                        }
                    );
                if (own.RuneShield > 0f)
                    m.Main.Add(
                        new Core
                        {
                            Token = "pov_shield",
                            Label = L.Id("ui.item.rune-shield", "Rune shield"),
                            Value = own.RuneShield.ToString("0.#"),
                        }
                    );
            }
            else
            if (s.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            {
                // The local block percentage is a fraction. 0.2 gives a factor of 1.2, so a base
                // of 40 shows 48, and the tooltip figure is scaled the same way.
                float gradeF = 1f + PassiveTree.Loot.GearEvaluator.Local(item, Stat.BlockPowerPct);
                float shown = item.GetBaseBlockPower(quality) * gradeF;
                // A block power of 1 or less is not shown.
                if (shown > 1f)
                {
                    m.Main.Add(
                        new Core
                        {
                            Token = "$item_blockarmor",
                            Label = LabelOf("$item_blockarmor"),
                            Value = Delta(shown, Preview.Block(item, quality, TipStats), "0", "", "", false),
                            Second = "(" + (item.GetBlockPowerTooltip(quality) * gradeF).ToString("0") + ")",
                        }
                    );
                }
                float deflection = item.GetDeflectionForce(quality);
                if (deflection > 1f)
                    m.Main.Add(
                        new Core
                        {
                            Token = "$item_blockforce",
                            Label = LabelOf("$item_blockforce"),
                            Value = deflection.ToString("0"),
                        }
                    );
                if (s.m_timedBlockBonus > 1f)
                    m.Main.Add(
                        new Core
                        {
                            Token = "$item_parrybonus",
                            Label = LabelOf("$item_parrybonus"),
                            Value = FactorDelta(s.m_timedBlockBonus, Preview.Parry(item, TipStats)),
                        }
                    );
                // A shield returns here, so it never gets food or attack-cost rows, whatever its
                // sort.
                return;
            }
            else
            if (sort == Sort.Weapon)
            {
                Damage(m, item, quality, world);
                MinionStats(m, item);
            }

            // Food's own figures, scaled by the base food mastery multiplier, then how long it
            // lasts and how fast it heals.
            if (sort == Sort.Food && s.m_food > 0f)
            {
                // The base figure is scaled the same way for health, stamina and eitr. With a
                // multiplier of 1.2, 50 health shows 60.
                float masteryFood = s.m_food * FoodMasteries.BaseMultiplier;
                m.Main.Add(
                    new Core
                    {
                        Token = "$item_food_health",
                        Label = LabelOf("$item_food_health"),
                        Value = masteryFood.ToString("0"),
                    }
                );
            }

            if (sort == Sort.Food && s.m_foodStamina > 0f)
            {
                float masteryStam = s.m_foodStamina * FoodMasteries.BaseMultiplier;
                m.Main.Add(
                    new Core
                    {
                        Token = "$item_food_stamina",
                        Label = LabelOf("$item_food_stamina"),
                        Value = masteryStam.ToString("0"),
                    }
                );
            }

            if (sort == Sort.Food && s.m_foodEitr > 0f)
            {
                float masteryEitr = s.m_foodEitr * FoodMasteries.BaseMultiplier;
                m.Main.Add(
                    new Core
                    {
                        Token = "$item_food_eitr",
                        Label = LabelOf("$item_food_eitr"),
                        Value = masteryEitr.ToString("0"),
                    }
                );
            }

            // Duration and regen appear only when at least one food figure was added above.
            if (sort == Sort.Food && m.Main.Count > 0)
            {
                // The burn time is in seconds and is shown as whole minutes, so 1800 shows
                // "30:00".
                int dur = Mathf.RoundToInt(s.m_foodBurnTime / 60f);
                m.Facts.Add(
                    new Core
                    {
                        Token = "$item_food_duration",
                        Label = LabelOf("$item_food_duration"),
                        Value = dur.ToString() + ":00",
                    }
                );
                if (s.m_foodRegen > 0f)
                    m.Facts.Add(
                        new Core
                        {
                            Token = "$item_food_regen",
                            Label = LabelOf("$item_food_regen"),
                            Value = s.m_foodRegen.ToString("0.#"),
                        }
                    );
            }

            // What a weapon's swing costs and how hard it knocks back, against what it would be
            // with the item in her hands.
            Attack attack = sort == Sort.Weapon ? s.m_attack : null;
            if (attack != null)
            {
                StatSet stats = TipStats;
                // The cost factor scales both sides of the stamina delta. Eitr and health costs
                // are shown without it.
                float costF = ItemAffixes.Factor(item, Stat.CostPct, Subject.Attack);
                if (attack.m_attackStamina > 0f)
                {
                    m.Usage.Add(
                        new Core
                        {
                            Token = "$item_staminause",
                            Label = LabelOf("$item_staminause"),
                            Value = Delta(
                                attack.m_attackStamina * costF,
                                Preview.Stamina(item, stats, null) * costF,
                                "0.#",
                                "",
                                "",
                                true
                            ),
                        }
                    );
                }
                // The true at the end of these deltas marks a cost, where lower reads better.
                // Damage, health and knockback pass false.
                if (attack.m_attackEitr > 0f)
                {
                    m.Usage.Add(
                        new Core
                        {
                            Token = "$item_eitruse",
                            Label = LabelOf("$item_eitruse"),
                            Value = Delta(attack.m_attackEitr, Preview.Eitr(item, stats, null), "0.#", "", "", true),
                        }
                    );
                }
                if (attack.m_attackHealth > 0f)
                {
                    m.Usage.Add(
                        new Core
                        {
                            Token = "$item_healthuse",
                            Label = LabelOf("$item_healthuse"),
                            Value = attack.m_attackHealth.ToString("0.#"),
                        }
                    );
                }
                if (attack.m_drawStaminaDrain > 0f)
                {
                    // Hold-draw cost reads per second.
                    m.Usage.Add(
                        new Core
                        {
                            Token = "$item_staminahold",
                            Label = LabelOf("$item_staminahold"),
                            Value = Delta(attack.m_drawStaminaDrain, Preview.DrawStamina(item, stats), "0.#", "", "/s", true),
                        }
                    );
                }
            }

            if (sort == Sort.Weapon && s.m_attackForce > 0f)
            {
                m.Usage.Add(
                    new Core
                    {
                        Token = "$item_knockback",
                        Label = LabelOf("$item_knockback"),
                        Value = Delta(s.m_attackForce, Preview.Knockback(item, TipStats), "0", "", "", false),
                    }
                );
            }
        }

        // A staff that raises minions. One that sows a root shows the root's damage and health;
        // any other shows its minions' health, damage and lifetime, the eitr each holds, and
        // its alternative cast.
        private static void MinionStats(Model m, ItemDrop.ItemData item)
        {
            // A staff that sows a root shows only the root rows and returns, even if it also has a
            // minion sheet.
            StarterStaves.MinionSheet own = StarterStaves.SownSheet(item, TipStats);
            if (own != null)
            {
                m.Main.Add(
                    new Core
                    {
                        Token = "pov_root_damage",
                        Label = L.Id("ui.item.root-damage", "Root damage"),
                        Value = Delta(own.Damage, own.DamageFull, "0", "", "", false),
                    }
                );
                m.Main.Add(
                    new Core
                    {
                        Token = "pov_root_health",
                        Label = L.Id("ui.item.root-health", "Root health"),
                        Value = Delta(own.Health, own.HealthFull, "0", "", "", false),
                    }
                );
                return;
            }
            StarterStaves.MinionSheet s = StarterStaves.SheetOf(item, TipStats);
            // A staff with neither a root sheet nor a minion sheet adds no rows.
            if (s == null)
                return;
            m.Main.Add(
                new Core
                {
                    Token = "pov_minion_health",
                    Label = L.Id("ui.item.minion-health", "Minion health"),
                    Value = Delta(s.Health, s.HealthFull, "0", "", "", false),
                }
            );
            m.Main.Add(
                new Core
                {
                    Token = "pov_minion_damage",
                    Label = L.Id("ui.item.minion-damage", "Minion damage"),
                    Value = Delta(s.Damage, s.DamageFull, "0", "", "", false),
                }
            );
            m.Main.Add(
                new Core
                {
                    Token = "pov_minion_life",
                    Label = L.Id("ui.item.minion-life", "Minion lifetime"),
                    Value = s.Endless
                        ? L.Id("ui.item.minion-endless", "Endless")
                        : Delta(s.Life, s.LifeFull, "0", "", " s", false),
                }
            );
            m.Usage.Add(
                new Core
                {
                    Token = "pov_minion_reserve",
                    Label = L.Id("ui.item.minion-reserve", "Eitr held per minion"),
                    Value = Delta(s.Reserve, s.ReserveFull, "0.#", "", "", true),
                }
            );
            // Every staff with a minion sheet lists the sacrifice cast. The sheet itself is not
            // read for this row.
            m.Usage.Add(
                new Core
                {
                    Token = "pov_minion_sacrifice",
                    Label = L.Id("ui.item.alt-cast", "Alternative cast"),
                    Value = L.Id("ui.item.minion-sacrifice", "Sacrifice a minion"),
                }
            );
        }
    }
}
