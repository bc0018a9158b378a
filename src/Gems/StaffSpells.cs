/*
 * Turns the starting staves' own casts into gem-driven casts. A static table of spells is indexed
 * by staff prefab and by alt-attack provider, and GrantedGems registers each spell as a gem
 * definition with cost, share and trigger callbacks. When a provider applies, Make clones the
 * staff's attack at the gem's eitr cost and damage share, or borrows the attack of the staff the
 * gem is bound to. Harmony patches on Attack, Projectile, Aoe and SEMan set the thread-static
 * casting, castingLevel and castingNode for the span of a cast, strip the untaken damage types and
 * mark shots with a SpellMark so that later hits and bursts recover the spell; finalizers restore
 * the prior values. Triggered casts and casts of another staff's gem save and restore the same
 * state themselves, while Player.Update ends stale laid effects and FixedUpdate drives the Frost
 * Orbs' seeking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace PassiveTree.Gems
{
    /// <summary>
    /// The start-game staves' spells, as gems. Each occupies its staff's own gem space and turns the staff's cast into a
    /// bought, costed cast. Damage casts put the gem's share of the weapon's damage in the shot, keeping only the damage
    /// types it takes (<see cref="Spell.Takes"/>). Utility casts (the ward, the calls, the link beam) beside a meta gem are
    /// triggered instead, with any weapon, from the weapon's kind, and the meta gem reserves their eitr.
    /// </summary>
    public static class StaffSpells
    {
        // ------------------------------------------------------------------------------------------------ the data

        private const HitData.DamageType Blunt = HitData.DamageType.Blunt, Pierce = HitData.DamageType.Pierce,
            Fire = HitData.DamageType.Fire, Frost = HitData.DamageType.Frost,
            Lightning = HitData.DamageType.Lightning, Poison = HitData.DamageType.Poison;

        /// <summary>
        /// The tags every damage spell starts from; each damage row in All ORs its area, element
        /// and ailment tags onto these three.
        /// </summary>
        private const Tag D = Tag.Damage | Tag.Hit | Tag.Spell;

        /// <summary>Plain chips - a spell gem rides the wheel free, like a minion gem.</summary>
        private static readonly Subject[] SpellChips = { Subject.SpellGem };

        /// <summary>The form of a cast. A 0 in <see cref="Spell.Takes"/> means the gem is a utility cast, not a damage cast.</summary>
        public enum Shape { Projectile, Ward, Summon, Beam }

        /// <summary>
        /// Passed to GemCatalog.Grant as the weapons text for every spell gem, whatever the spell's
        /// own Weapons list says.
        /// </summary>
        public const string CastersWord = "Staves and sceptres";

        /// <summary>
        /// One row of the spell table: fixed data, plus Def and Provider, which are only set later
        /// by GrantedGems and the static constructor.
        /// </summary>
        public sealed class Spell
        {
            /// <summary>
            /// Id feeds the provider ids and is compared directly against "spell-frost-orbs" in
            /// several places. Text may hold {share} and {eitr} placeholders for the gem numbers
            /// that GrantedGems registers.
            /// </summary>
            public string Id, Name, Weapons, Text, Glyph;
            /// <summary>
            /// Registered against every prefab in Staves through ItemGrants.Register, and passed to
            /// the gem grant as its row.
            /// </summary>
            public Stat Row;
            /// <summary>
            /// Drop-prefab names: each one maps to this spell in byStaff, and the first one that
            /// resolves in ObjectDB is the fallback staff in StaffOf and CallFor.
            /// </summary>
            public string[] Staves;
            /// <summary>
            /// The mask Keep filters hit damage against; the spells of shape Ward, Summon and Beam
            /// leave it at 0, which makes Damage false.
            /// </summary>
            public HitData.DamageType Takes;
            public bool Damage => Takes != 0;
            public Tag Tags;
            public Subject[] Chips;
            public Shape Shape;
            // the theme the projectile's flight paints, and the own landing radius of the bolt, or 0
            public DangerTheme Theme;
            /// <summary>
            /// The fallback landing radius. Radius and the Shot postfix use it only when neither
            /// the projectile's m_aoe nor its landing Aoe gives a positive radius.
            /// </summary>
            public float Reach;
            // the persistent modifiers the gem carries
            public Mod[] Own = new Mod[0];
            // the per-level growth of the gem
            public Mod[] Level = new Mod[0];
            // how much broader than the projectile's own area this cast's area is
            public float AreaBase = 1f;
            /// <summary>
            /// Null until GrantedGems reaches this spell; Make, Applies, Grow, OnBoard and NodeOf
            /// all return early on a null Def.
            /// </summary>
            public GemDef Def;
            /// <summary>
            /// The primary provider only; the sceptre-style provider lives in byProvider and
            /// SceptreProviders but not here.
            /// </summary>
            public AltAttacks.Provider Provider;
        }

        /// <summary>
        /// With no subjects given, Overs is null rather than an empty array, so the modifier is not
        /// narrowed to any subject.
        /// </summary>
        private static Mod Inc(Stat s, float v, params Subject[] over) =>
            new Mod(s, v) { Form = Form.Inc, Overs = over.Length == 0 ? null : over };

        private static Mod Flat(Stat s, float v, params Subject[] over) =>
            new Mod(s, v) { Form = Form.Flat, Overs = over.Length == 0 ? null : over };

        /// <summary>
        /// In the interpolated first part, the doubled braces leave a literal {share}; the second
        /// part is not interpolated, so {eitr} stays literal as well.
        /// </summary>
        private static string Cast(string what, string types) =>
            $"Casts {what}: {{share}} of the weapon's {types} damage as a spell, its other damage types left out. "
            + "Costs {eitr} of the weapon's eitr.";

        /// <summary>Whether the weapon casts the spell as its offhand-style cast: a sceptre, or a current blood magic weapon
        /// that is no minion staff.</summary>
        public static bool OnAlt(ItemDrop.ItemData it) =>
            it?.m_shared != null && (SpellGems.Sceptre(it) || it.m_shared.m_skillType == Skills.SkillType.BloodMagic && Identify.Current(it) && !MinionSacrifice.Staff(it));

        /// <summary>
        /// The order matters: Providers follows it, GrantedGems yields gems in it, and Of(GemDef)
        /// searches it front to back.
        /// </summary>
        public static readonly Spell[] All =
        {
            new Spell
            {
                // AreaBase 1.15 widens the shot's m_aoe in the Shot prefix and its bursts through
                // Blasts.Grow; a bolt m_aoe of 2 becomes 2.3.
                Id = "spell-fireball", Name = "Fireball", Row = Stat.Fireball, Glyph = "v2:fire", Theme = DangerTheme.Fire, Reach = 3f, AreaBase = 1.15f,
                Staves = new[] { "PT_StaffKindling", "PT_StaffSpark", "PT_StaffCinder", "StaffFireball" },
                Weapons = "Kindling, Spark and Cinder staves, Staff of Embers",
                Takes = Fire | Blunt, Tags = D | Tag.Area | Tag.Projectile | Tag.Ailment | Tag.Fire | Tag.Physical,
                Chips = SpellChips,
                Text = Cast("a fireball that bursts where it lands", "fire and blunt"),
                Own = new[] { Inc(Stat.AilmentBuildPct, 0.2f, Subject.Burning) },
            },
            new Spell
            {
                Id = "spell-rime-volley", Name = "Rime Volley", Row = Stat.RimeVolley, Glyph = "v2:ice-crystals", Theme = DangerTheme.Frost,
                Staves = new[] { "PT_StaffRime", "StaffIceShards" },
                Weapons = "Rimestaff, Staff of Frost",
                Takes = Frost | Pierce, Tags = D | Tag.Projectile | Tag.Ailment | Tag.Cold | Tag.Physical | Tag.Channeling,
                Chips = SpellChips,
                Text = "While held, looses bursts of rime shards: {share} of the weapon's frost and pierce damage as a spell, "
                    + "its other damage types left out. Each burst costs {eitr} of the weapon's eitr.",
                Own = new[] { Inc(Stat.AilmentEffectPct, 0.2f, Subject.Chill), Flat(Stat.AdditionalProjectileChance, 1) },
            },
            new Spell
            {
                Id = "spell-thunder-scatter", Name = "Thunder Scatter", Row = Stat.ThunderScatter, Glyph = "v2:shock", Theme = DangerTheme.Lightning,
                Staves = new[] { "PT_StaffStorm", "StaffLightning" },
                Weapons = "Stormstaff, Dundr",
                Takes = Lightning, Tags = D | Tag.Projectile | Tag.Ailment | Tag.Lightning,
                Chips = SpellChips,
                Text = Cast("a spread of lightning bolts", "lightning"),
                Own = new[] { Inc(Stat.AilmentEffectPct, 0.2f, Subject.Shock), Flat(Stat.ProjectileChainChance, 1) },
            },
            new Spell
            {
                Id = "spell-wild-roots", Name = "Wild Roots", Row = Stat.WildRoots, Glyph = "v2:poison", Theme = DangerTheme.Poison, Reach = 3f,
                Staves = new[] { "PT_StaffRot", "StaffGreenRoots" },
                Weapons = "Rotstaff, Staff of the Wild",
                Takes = Poison | Blunt, Tags = D | Tag.Area | Tag.Projectile | Tag.Duration | Tag.Ailment | Tag.Physical | Tag.Poison,
                Chips = SpellChips,
                Text = Cast("a knot that bursts where it lands and raises a writhing root that keeps striking", "poison and blunt"),
                Own = new[] { Inc(Stat.EffectDurationPct, 0.25f, Subject.Construct), Inc(Stat.AilmentBuildPct, 0.2f, Subject.Poisoning) },
            },
            new Spell
            {
                Id = "spell-fracture", Name = "Fracture", Row = Stat.Fracture, Glyph = "v2:bombs", Theme = DangerTheme.Fire, Reach = 2.5f,
                Staves = new[] { "StaffClusterbomb" },
                Weapons = "Staff of Fracturing",
                Takes = Fire | Blunt, Tags = D | Tag.Area | Tag.Projectile | Tag.Ailment | Tag.Fire | Tag.Physical,
                Chips = SpellChips,
                Text = Cast("a bomb that bursts into a cloud of bouncing splinters", "blunt and fire"),
                Own = new[] { Inc(Stat.AilmentBuildPct, 0.2f, Subject.Staggering), Inc(Stat.AreaPct, 0.15f) },
            },
            new Spell
            {
                Id = "spell-frost-orbs", Name = "Frost Orbs", Row = Stat.NorthernOrbs, Glyph = "v2:cold", Theme = DangerTheme.Frost,
                Staves = new[] { "StaffFrostOrbs" },
                Weapons = "Northern Vengeance",
                Takes = Frost, Tags = D | Tag.Projectile | Tag.Duration | Tag.Ailment | Tag.Cold,
                Chips = SpellChips,
                Text = Cast("frost orbs that circle you for a while and seek the enemies near you", "frost"),
                // the orb's reach is what its Range work moves; its lifetime is its own Duration
                Own = new[] { Inc(Stat.EffectDurationPct, 0.25f), Inc(Stat.RangePct, 0.3f) },
            },
            new Spell
            {
                Id = "spell-thunderfall", Name = "Thunderfall", Row = Stat.Thunderfall, Glyph = "v2:air", Theme = DangerTheme.Lightning, Reach = 3f,
                Staves = new[] { "StaffThunderBlood" },
                Weapons = "Lightning Strike",
                Takes = Lightning, Tags = D | Tag.Area | Tag.Projectile | Tag.Ailment | Tag.Lightning,
                Chips = SpellChips,
                Text = Cast("a lobbed charge; where it lands, red lightning strikes the ground around it", "lightning"),
                Own = new[] { Inc(Stat.AreaPct, 0.15f), Inc(Stat.AilmentBuildPct, 0.2f, Subject.Shock) },
            },
            new Spell
            {
                Id = "spell-echo-spike", Name = "Echo Spike", Row = Stat.EchoSpike, Glyph = "v2:elemental", Theme = DangerTheme.Frost,
                Staves = new[] { "StaffOrbofAhri" },
                Weapons = "Echo Spike",
                Takes = Fire | Frost, Tags = D | Tag.Projectile | Tag.Ailment | Tag.Fire | Tag.Cold,
                Chips = SpellChips,
                Text = Cast("an orb thrust out along your aim and back into your hand, striking both ways", "fire and frost"),
                Own = new[] { Inc(Stat.ProjectileSpeedPct, 0.2f), Inc(Stat.AilmentBuildPct, 0.15f) },
            },
            new Spell
            {
                Id = "spell-blood-ward", Name = "Blood Ward", Row = Stat.BloodWard, Glyph = "v2:rune-shield", Theme = DangerTheme.Spirit,
                Shape = Shape.Ward,
                Staves = new[] { "PT_StaffBloodSeal", "StaffShield" },
                Weapons = "Blood Seal Staff, Staff of Protection",
                Tags = Tag.Area | Tag.Duration | Tag.BuffAura | Tag.Spell,
                Chips = SpellChips,
                Text = "Casts a ward: a shield on you and the allies near you for a while. Its strength grows with Blood "
                    + "Magic and with the gem's level; yours lasts its time, put the staff away or not, and ends early only when "
                    + "the gem leaves the board. Costs {eitr} of the weapon's eitr.",
                Own = new[] { Inc(Stat.EffectDurationPct, 0.25f, Subject.OfShield), Inc(Stat.AreaPct, 0.15f) },
            },
            new Spell
            {
                Id = "spell-swarm-call", Name = "Swarm Call", Row = Stat.SwarmCall, Glyph = "v2:minions", Theme = DangerTheme.Poison,
                Shape = Shape.Summon,
                Staves = new[] { "PT_StaffBoneCall", "PT_StaffBarrowCall", "PT_StaffWarboneCall", "StaffSkeleton" },
                Weapons = "Bone, Barrow and Warbone Call staves, Dead Raiser",
                Tags = Tag.Duration | Tag.Minion | Tag.Spell,
                Chips = new[] { Subject.Minion },
                Text = "Calls thralls of the weapon's kind - cheap ones, many at once while your eitr holds them. The gem's level makes them "
                    + "tougher and harder-hitting. Costs {eitr} of the weapon's eitr.",
                Own = new[] { Inc(Stat.MoveSpeedPct, 0.15f), Inc(Stat.EffectDurationPct, 0.2f) },
                Level = new[] { Inc(Stat.MaxHealthPct, 1f), Inc(Stat.DamagePct, 1f) },
            },
            new Spell
            {
                Id = "spell-champion-call", Name = "Champion Call", Row = Stat.ChampionCall, Glyph = "v2:minions", Theme = DangerTheme.Physical,
                Shape = Shape.Summon,
                Staves = new[] { "PT_StaffGraveCall", "PT_StaffFrostboneCall", "StaffRedTroll", "StaffSpiritCaller" },
                Weapons = "Grave and Frostbone Call staves, Trollstav, Spirit Caller",
                Tags = Tag.Duration | Tag.Minion | Tag.Spell,
                Chips = new[] { Subject.Minion },
                Text = "Calls one strong creature of the weapon's kind; it holds a large share of your eitr while it lives. The "
                    + "gem's level makes it tougher and harder-hitting. Costs {eitr} of the weapon's eitr.",
                Own = new[] { Inc(Stat.MaxHealthPct, 0.2f), Inc(Stat.DamagePct, 0.15f) },
                Level = new[] { Inc(Stat.MaxHealthPct, 1f), Inc(Stat.DamagePct, 1f) },
            },
            new Spell
            {
                Id = "spell-bond-beam", Name = "Bond Beam", Row = Stat.BondBeam, Glyph = "v2:link", Theme = DangerTheme.Spirit,
                Shape = Shape.Beam,
                Staves = new[] { "pov_staff_link_wood", "pov_staff_link_runic" },
                Weapons = "Staff of Bonds, Runic Staff of Bonds",
                Tags = Tag.Spell | Tag.Channeling | Tag.Link,
                Chips = new[] { Subject.Channeling },
                Text = "While held, channels a beam from the weapon: touching an ally links you, and what your links carry passes "
                    + "between you while the beam holds. It never harms anyone. The gem's level reaches farther; the channel costs "
                    + "eitr while held.",
                Own = new[] { Inc(Stat.LinkRangePct, 0.15f) },
                Level = new[] { Inc(Stat.LinkRangePct, 0.5f) },
            },
        };

        /// <summary>
        /// Ordinal keys on drop-prefab names, filled once in the static constructor; a prefab
        /// listed by two spells belongs to the later one.
        /// </summary>
        private static readonly Dictionary<string, Spell> byStaff = new Dictionary<string, Spell>(StringComparer.Ordinal);
        /// <summary>
        /// Both providers of each spell map back to it, so OfAttack resolves an attack made by
        /// either the primary or the sceptre-style provider.
        /// </summary>
        private static readonly Dictionary<AltAttacks.Provider, Spell> byProvider = new Dictionary<AltAttacks.Provider, Spell>();

        /// <summary>
        /// One primary provider per spell, in the order of All.
        /// </summary>
        public static readonly AltAttacks.Provider[] Providers;
        /// <summary>
        /// One offhand-style provider per spell, in the order of All.
        /// </summary>
        public static readonly AltAttacks.Provider[] SceptreProviders;

        /// <summary>
        /// Runs once, before the first use of any static member, so byStaff, byProvider and both
        /// provider arrays are complete before any lookup.
        /// </summary>
        static StaffSpells()
        {
            // Collects the offhand-style providers, which have no field on Spell and are reached
            // only through this list and byProvider.
            var sceptre = new List<AltAttacks.Provider>();
            // Each foreach iteration has its own s, so every lambda below captures its own spell
            // and not the last one.
            foreach (var s in All)
            {
                // A prefab seen again overwrites the earlier entry.
                foreach (var prefab in s.Staves) byStaff[prefab] = s;
                // OnAlt splits the weapons: a sceptre, or a current blood magic weapon that is no
                // minion staff, gets only the alt provider, and any other staff only this one.
                // Both also need the hand gem to be this spell.
                s.Provider = new AltAttacks.Provider {
                    Id = "spell:" + s.Id, Primary = true, Spell = true,
                    Applies = (it, st) => SpellGems.Staff(it) && !OnAlt(it) && Applies(it, s),
                    Make = (it, own) => Make(s, it, own),
                    Variant = it => Variant(it),
                    Name = () => GemCatalog.Name(s.Def),
                };
                // Registered by reference, so OfAttack can map an attack back to this spell
                // through AltAttacks.MadeBy.
                byProvider[s.Provider] = s;
                // the same spell as the weapon's offhand-style cast: never primary, and it never needs a reload
                var alt = new AltAttacks.Provider {
                    Id = "spell-sceptre:" + s.Id, Primary = false, Spell = true,
                    Applies = (it, st) => OnAlt(it) && Applies(it, s),
                    Make = (it, own) => { var a = Make(s, it, it.m_shared.m_skillType == Skills.SkillType.BloodMagic ? Template(it) : own); if (a != null) a.m_requiresReload = false; return a; },
                    Variant = it => Variant(it), Name = () => GemCatalog.Name(s.Def),
                };
                // For blood magic weapons, Make gets the weapon's own primary (Template) and not
                // the attack passed in, and the result never needs a reload.
                byProvider[alt] = s;
                // Added to the list that becomes SceptreProviders.
                sceptre.Add(alt);
            }
            // Built after the loop, once every Spell.Provider has been set.
            Providers = All.Select(x => x.Provider).ToArray();
            SceptreProviders = sceptre.ToArray();
        }

        /// <summary>The gems these spells are written as.</summary>
        internal static IEnumerable<GemDef> GrantedGems()
        {
            // This is an iterator: nothing is registered and no Def is set until the caller
            // enumerates, and stopping early leaves the later spells without a Def.
            foreach (var s in All)
            {
                // Each staff prefab grants the spell's row, which ties the gem to that item.
                foreach (var prefab in s.Staves) ItemGrants.Register(prefab, s.Row);

                // The gem text is the spell's own text plus the sentence on triggering, which
                // differs between damage and utility casts.
                var d = GemCatalog.Grant(s.Id, s.Name, Role.Effect, s.Row, ActionSlot.Attack, CastersWord,
                    s.Tags, s.Chips, s.Glyph, s.Text + Triggered(s));
                // The gem is resolved by its row and not by its id alone.
                d.ByRows = true;
                // what this staff shot takes from the weapon: an empty set names no damage ("not a damage cast")
                d.Takes = s.Takes;
                // The shown cost is the held or bound staff's own primary eitr times the gem's
                // eitr figure, as computed by EitrOf.
                d.CostOf = n => EitrOf(s, n);
                // the triggered casts, from the weapon's kind
                d.SpellCanRun = (n, ev, me) => CanTrigger(s, n, ev, me);
                // The run side of the trigger; it expects CanTrigger to have passed, because the
                // summon branch uses CallFor without a null check of its own.
                d.SpellRun = (n, ev, me) => RunTriggered(s, n, ev, me);
                // The weapon kinds a triggered cast may come from.
                d.OnKinds = new[] { Subject.ElementalMagic, Subject.BloodMagic, Subject.Scepters };
                // the damage casts take a share of the weapon's hit, at an eitr cost of their own; both figures are fixed
                if (s.Damage) { d.Num("share", 1); d.Fixed.Add("share"); }
                // Every spell gets an eitr figure starting at 1, so Make leaves the staff's own
                // cost unchanged until the figure moves.
                d.Num("eitr", 1); d.Fixed.Add("eitr");
                d.PaidIn("eitr");
                d.Own = s.Own;
                d.LevelRows = s.Level;
                // Only utility gems count as leveled; their level feeds Grow, the LevelRows growth
                // and the ward's power.
                d.Leveled = !s.Damage;
                // Set before the yield, so the consumer already sees the Def bound when it
                // receives the gem.
                s.Def = d;
                yield return d;
            }
        }

        /// <summary>The text a gem adds for its triggered cast.</summary>
        private static string Triggered(Spell sp) => sp.Damage
            ? " Beside a meta gem it is triggered instead, with any weapon: it takes those damage types from that weapon, and the meta gem reserves its eitr."
            : " Beside a meta gem it is triggered instead, with any weapon, and the meta gem reserves its eitr.";

        // ------------------------------------------------------------------------------------------------ the staff

        /// <summary>The spell of a start-game staff, or null for any other weapon.</summary>
        public static Spell Of(ItemDrop.ItemData it)
        {
            // Items without a drop prefab, or with a prefab no spell lists, give null.
            var prefab = it?.m_dropPrefab != null ? it.m_dropPrefab.name : null;
            return prefab != null && byStaff.TryGetValue(prefab, out var spell) ? spell : null;
        }

        /// <summary>The spell of a gem, or null.</summary>
        public static Spell Of(GemDef d)
        {
            // A null gem has no spell.
            if (d == null) return null;
            // Matched by reference against each spell's Def, so a copied GemDef finds nothing.
            foreach (var s in All) if (ReferenceEquals(s.Def, d)) return s;
            return null;
        }

        // one source, one spell
        public static Spell OfAttack(Attack a) =>
            AltAttacks.MadeBy(a) is { } p && byProvider.TryGetValue(p, out var spell) ? spell : null;

        /// <summary>
        /// True for attacks made by either provider of any spell.
        /// </summary>
        public static bool Is(Attack a) => OfAttack(a) != null;

        /// <summary>The board node of the spell's gem bound to this very weapon, or null.</summary>
        private static Node NodeOf(ItemDrop.ItemData it, Spell sp)
        {
            // Finds only the gem bound to this very item, unlike HandNode, which accepts any spell
            // gem seated beside the weapon.
            if (sp?.Def == null || it == null) return null;
            var s = GemPlayer.Scheme;
            if (s == null) return null;
            // The instance id combines the item's uid and the gem definition; a node counts only
            // when its gem carries exactly that id.
            var iid = ItemGrants.Iid(ItemGrants.UidOf(it), sp.Def);
            foreach (var n in s.Nodes.Values)
                if (GemTechniques.ByHand(n) && n.Gem != null && n.Gem.Iid == iid) return n;
            return null;
        }

        /// <summary>The spell gem's node of a cast; null when it is not a spell cast or the held weapon's gem is another spell.</summary>
        internal static Node NodeOfAttack(Attack a, ItemDrop.ItemData it)
        {
            // Resolves the attack's spell first; without one, no hand node is looked up at all.
            var spell = OfAttack(a);
            // Falls back to the attack's own weapon when no item is passed in.
            var n = spell != null ? HandNode(it ?? a?.m_weapon) : null;
            // When the held weapon's gem holds a different spell, the result is null, not the
            // other node.
            return n != null && Of(n.Def) == spell ? n : null;
        }

        /// <summary>The spell gem seated beside a magic weapon, or null (no caster weapon, or no spell gem for it).</summary>
        public static Node HandNode(ItemDrop.ItemData it)
        {
            // Only caster weapons can have a spell gem beside them.
            if (it == null || !SpellGems.Caster(it)) return null;
            // Picks the first hand node beside the item that holds any spell gem, whether it is
            // bound to this weapon or to another.
            return ItemGrants.NodeOf(GemPlayer.Scheme, it, n => GemTechniques.ByHand(n) && Of(n.Def) != null);
        }

        // a spell gem bound to another weapon than this one
        private static bool Foreign(ItemDrop.ItemData it, Node n) =>
            n?.Gem != null && it != null && n.Gem.Iid != ItemGrants.Iid(ItemGrants.UidOf(it), n.Def);

        /// <summary>
        /// The spell of the weapon's hand gem, which may be bound to another staff.
        /// </summary>
        public static Spell HandSpell(ItemDrop.ItemData it) => HandNode(it) is { } n ? Of(n.Def) : null;

        /// <summary>
        /// Each weapon gets only the provider of the one spell seated beside it; until GrantedGems
        /// sets Def, no provider applies.
        /// </summary>
        private static bool Applies(ItemDrop.ItemData it, Spell sp) => sp.Def != null && HandSpell(it) == sp;

        /// <summary>The spell gem's current level on the held staff (1 off a board, off a staff, or off the run).</summary>
        public static int LevelNow(Spell sp)
        {
            // Level 1 without a local player or a spell.
            var p = Player.m_localPlayer;
            if (p == null || sp == null) return 1;
            var n = HandNode(p.GetCurrentWeapon());
            // The node's rank only when the held weapon's gem is this spell; otherwise 1 again.
            return n != null && Of(n.Def) == sp ? n.Rank : 1;
        }

        /// <summary>The multiplier the gem's level gives a spell's own work; 1 where the gem carries no definition.</summary>
        public static float Grow(Spell sp, int level) =>
            sp?.Def != null ? GemCatalog.Rank(sp.Def, 1f, level) : 1f;

        // one bought action: the weapon's own cast at the gem's eitr cost and cast stamina, and for a damage cast the gem's
        // share of its damage. A gem bound to another staff grows that staff's cast beside the weapon's instead.
        private static Attack Make(Spell sp, ItemDrop.ItemData it, Attack own)
        {
            // Without the weapon's own attack or a gem definition, no attack is made.
            if (own == null || sp.Def == null) return null;
            // The hand gem may be any spell, so it is checked against this one next.
            var n = HandNode(it);
            // Dropping the node here sends the cast down the plain path below, at a CostMore
            // factor of 1.
            if (n != null && Of(n.Def) != sp) n = null;   // a spare gem of another spell: not this cast
            // The gem is bound to another item, so the cast comes from that staff's attack.
            if (n != null && Foreign(it, n))
            {
                // another staff's gem: its staff's cast, at the gem's share for a projectile, else no attack of its own
                var stuck = StaffOf(sp, n);
                // Without the bound staff's primary attack, nothing is cast.
                var donor = Template(stuck);
                if (donor == null) return null;
                // The figures below are written onto the clone.
                var branch2 = donor.Clone();
                // Projectile spells other than Frost Orbs keep the donor's shot at the gem's
                // share, for example a donor multiplier of 1 at share 0.6 gives 0.6. Every other
                // case takes the else branch and becomes a no-attack cast, which the Trigger
                // prefix turns into ForeignCast.
                if (sp.Shape == Shape.Projectile && sp.Id != "spell-frost-orbs" && ProjectileMods.IsProjectileAttack(donor) && donor.m_attackProjectile != null) branch2.m_damageMultiplier *= Mathf.Max(0f, sp.Def.P("share"));
                else { branch2.m_attackType = Attack.AttackType.None; branch2.m_attackProjectile = null; branch2.m_spawnOnTrigger = null; }
                // For example, a bound staff cost of 20 at an eitr figure of 1 and a CostMore of
                // 1.5 gives 30 eitr.
                branch2.m_attackEitr = EitrOf(sp, n) * n.Mods.CostMore;
                // The stamina comes from the held weapon and the gem, not from the donor staff.
                branch2.m_attackStamina = SpellGems.CastStamina(it, sp.Def);
                // Marks the attack as borrowed from the bound staff; ConsumeStatus and the Trigger
                // prefix both read that mark.
                AltAttacks.Borrow(branch2, stuck);
                return branch2;
            }
            // The weapon's own cast, with the gem's figures laid onto the clone.
            var a = own.Clone();
            // For example, an own cost of 10 at an eitr figure of 1.2 and no node gives 12; with a
            // node, its CostMore multiplies in as well.
            a.m_attackEitr = own.m_attackEitr * Mathf.Max(0f, sp.Def.P("eitr")) * (n != null ? n.Mods.CostMore : 1f);
            a.m_attackStamina = SpellGems.CastStamina(it, sp.Def);
            // The share replaces the multiplier relative to the own attack and is floored at 0;
            // utility casts keep the own multiplier.
            if (sp.Damage) a.m_damageMultiplier = own.m_damageMultiplier * Mathf.Max(0f, sp.Def.P("share"));
            return a;
        }

        /// <summary>
        /// A key that tells provider states apart by the gem bound beside the weapon.
        /// </summary>
        private static string Variant(ItemDrop.ItemData it)
        {
            // "-" when no spell gem sits beside the weapon.
            var n = HandNode(it);
            // Gem instance, own or borrowed, and the cost factor in round-trip format, so any
            // change in CostMore gives a different string.
            return n != null ? n.Gem.Iid + (Foreign(it, n) ? "|borrowed|" : "|own|") + n.Mods.CostMore.ToString("R") : "-";
        }

        /// <summary>The staff's damage in the cast, keeping only the damage types the spell takes. An all-zero
        /// <paramref name="takes"/> gives no damage.</summary>
        public static void Keep(ref HitData.DamageTypes d, HitData.DamageType takes)
        {
            // Each component survives only when its flag is in takes: Fire | Blunt keeps m_fire
            // and m_blunt and zeroes the other ten fields.
            if ((takes & HitData.DamageType.Blunt) == 0) d.m_blunt = 0;
            // The same test follows for each of the weapon's damage fields in turn.
            if ((takes & HitData.DamageType.Slash) == 0) d.m_slash = 0;
            if ((takes & HitData.DamageType.Pierce) == 0) d.m_pierce = 0;
            if ((takes & HitData.DamageType.Chop) == 0) d.m_chop = 0;
            if ((takes & HitData.DamageType.Pickaxe) == 0) d.m_pickaxe = 0;
            if ((takes & HitData.DamageType.Fire) == 0) d.m_fire = 0;
            if ((takes & HitData.DamageType.Frost) == 0) d.m_frost = 0;
            if ((takes & HitData.DamageType.Lightning) == 0) d.m_lightning = 0;
            if ((takes & HitData.DamageType.Poison) == 0) d.m_poison = 0;
            if ((takes & HitData.DamageType.Spirit) == 0) d.m_spirit = 0;
            // The generic m_damage field has its own flag, so even the plain damage is cleared
            // unless that flag is taken.
            if ((takes & HitData.DamageType.Damage) == 0) d.m_damage = 0;
        }

        // ------------------------------------------------------------------------------------------------ the shot

        /// <summary>The spell a shot object was fired by - carried on the object, because the staff's gem set may change while
        /// it flies and <see cref="casting"/> is only the frame of the cast itself.</summary>
        public static SpellMark MarkOf(GameObject go) => go != null ? go.GetComponent<SpellMark>() : null;

        /// <summary>
        /// Does nothing without an object or a spell.
        /// </summary>
        private static void Mark(GameObject go, Spell sp, int level)
        {
            if (go == null || sp == null) return;
            // Reuses an existing mark, so a second call overwrites the spell and level and never
            // stacks a second component.
            var m = go.GetComponent<SpellMark>() ?? go.AddComponent<SpellMark>();
            m.Spell = sp; m.Level = level;
        }

        /// <summary>
        /// Stays on the object, so hits and bursts long after the cast can recover which spell and
        /// level fired it.
        /// </summary>
        public sealed class SpellMark : MonoBehaviour { public Spell Spell; public int Level; }

        /// <summary>The spell being cast, for the length of the cast or the triggered cast.</summary>
        [ThreadStatic] private static Spell casting;
        /// <summary>The casting gem's level.</summary>
        [ThreadStatic] private static int castingLevel;
        /// <summary>The board node of a triggered or borrowed cast.</summary>
        [ThreadStatic] private static Node castingNode;

        /// <summary>The node of the cast in progress: the triggering node if it holds the spell, else the held weapon's gem of it.</summary>
        public static Node CastingNode => casting == null ? null : castingNode != null && Of(castingNode.Def) == casting ? castingNode : HandNode(Player.m_localPlayer?.GetCurrentWeapon()) is { } n && Of(n.Def) == casting ? n : null;

        /// <summary>A landing's own scope: the weapon's own class, the Area and Projectile work, and the spell gem.</summary>
        private static Subjects AreaScope(ItemDrop.ItemData w)
        {
            // Starts from the weapon's own fighting scope (its affixes) and adds the area,
            // projectile and spell gem subjects.
            var own = Subjects.Fighting(WeaponAffixes.For(w));
            own.Add(Subject.Area); own.Add(Subject.Projectile);
            own.Add(Subject.SpellGem);
            return own;
        }

        /// <summary>The ring the fired bolt will bite, at the gem's node - the bolt's own area, its landing burst or the spell's
        /// reach - scaled by the area the run carries. 0 for a utility cast.</summary>
        public static float Radius(Spell sp, Node n, ItemDrop.ItemData held)
        {
            // Only projectile spells have a ring; ward, summon and beam give 0.
            if (sp == null || sp.Shape != Shape.Projectile) return 0f;
            // The held weapon counts as the staff only when it is this spell's own staff;
            // otherwise the bound staff, or the first prefab's item.
            var staff = held != null && Of(held) == sp ? held : StaffOf(sp, n);
            var tpl = Template(staff);
            // The projectile component of the staff's primary shot, and the Aoe it spawns on hit.
            var proj = tpl?.m_attackProjectile != null ? tpl.m_attackProjectile.GetComponent<Projectile>() : null;
            var aoe = proj != null && proj.m_spawnOnHit != null ? proj.m_spawnOnHit.GetComponent<Aoe>() : null;
            // bettingOnBolt adds the projectile subject when the radius comes from the bolt itself
            // or from Reach, but not from the landing Aoe.
            float raw; bool bettingOnBolt = false;
            // the bolt's own area first, then its landing burst, then the spell's reach
            if (proj != null && proj.m_aoe > 0f) { raw = proj.m_aoe; bettingOnBolt = true; }
            else if (aoe != null && aoe.m_radius > 0f) raw = aoe.m_radius;
            else { raw = sp.Reach; bettingOnBolt = true; }
            // Nothing to scale, so no ring.
            if (raw <= 0f) return 0f;
            // The held weapon's affixes when one is held, else those of the staff found above.
            var own = Subjects.Fighting(WeaponAffixes.For(held ?? staff));
            own.Add(Subject.Area);
            if (bettingOnBolt) own.Add(Subject.Projectile);
            HitContext.AddSystems(ref own, HitTag.SpellGem);
            // Entering the node's scope lets its modifiers count in the area factor; the finally
            // always leaves it, even when the factor throws.
            int scope = GemScope.Enter(n);
            // For example, a raw 3 at AreaBase 1.15 and an area factor of 1.2 gives 4.14.
            try { return raw * sp.AreaBase * Blasts.AreaFactor(Progress.Current?.Stats, own); }
            finally { GemScope.Leave(scope); }
        }

        // ------------------------------------------------------------------------------------------------ the utility casts

        /// <summary>The Ward spell being cast and its level: from the burst being struck, else from the cast in progress.</summary>
        private static (Spell sp, int level)? Ward()
        {
            // A marked burst being struck wins over the cast in progress, so a ward laid by a
            // burst reads the burst's level.
            if (area != null && area.Spell != null && area.Spell.Shape == Shape.Ward) return (area.Spell, area.Level);
            // Otherwise a ward cast in progress, at its casting level.
            if (casting != null && casting.Shape == Shape.Ward) return (casting, castingLevel);
            return null;
        }

        /// <summary>How long a ward being cast keeps: while the player lives and the spell keeps. Null outside a direct ward cast.</summary>
        public static Func<bool> WardKeep()
        {
            // Triggered wards get no keep rule and last only their own time.
            var held = Ward();
            if (held == null || castingTriggered) return null;
            // The spell is captured now, since casting is gone by the time the closure runs.
            var sp = held.Value.sp;
            return () =>
            {
                // Checked on every call, so the ward ends once the player is missing or dead.
                var p = Player.m_localPlayer;
                if (p == null || p.IsDead()) return false;
                // A utility spell keeps while its gem is on the board, away from the home cells.
                return Keeps(p, sp);
            };
        }

        private static bool OnBoard(Spell sp)
        {
            // False when the gem system is off or there is no player state.
            var s = GemPlayer.State;
            if (s == null || sp?.Def == null || !GemSystem.On) return false;
            foreach (var kv in s.Cells)
                if (ReferenceEquals(kv.Value?.Def, sp.Def) && !GemBoard.IsHome(kv.Key)) return true;
            return false;
        }

        /// <summary>The item level a status effect was applied at (SE_React.m_itemLevel is private; read lazily).</summary>
        private static AccessTools.FieldRef<SE_React, int> reactLevelF;

        /// <summary>
        /// The field accessor is built on the first call and cached after that.
        /// </summary>
        private static int ReactLevel(SE_React se) =>
            (reactLevelF ?? (reactLevelF = AccessTools.FieldRefAccess<SE_React, int>("m_itemLevel")))(se);

        /// <summary>The frost orbs' own firing: while the staff's status effect is live, the gem looses an orb at the nearest
        /// enemy in reach this often.</summary>
        private static float orbNext;
        /// <summary>Orbs sent this run. Diagnostic.</summary>
        public static int OrbsSent;

        private static void SendOrb(Player p)
        {
            // Orbs only come from the held weapon, and only when it is the Frost Orbs staff.
            var staff = p.GetCurrentWeapon();
            var sp = Of(staff);
            // The staff must carry its own bound gem (the exact NodeOf match); a borrowed gem does
            // not fire orbs here.
            if (sp == null || sp.Id != "spell-frost-orbs" || NodeOf(staff, sp) == null || p.IsDead()) return;
            // The staff's attack status effect must be active on the player and be an SE_React
            // with something to spawn.
            var se = staff.m_shared.m_attackStatusEffect != null ? p.GetSEMan().GetStatusEffect(staff.m_shared.m_attackStatusEffect.NameHash()) as SE_React : null;
            if (se == null || se.m_spawnObj == null) return;
            var st = Progress.Current?.Stats;
            // For example, an orbs.reach of 10 and a RangePct of 0.3 gives 13; the multiplier
            // never falls below 0.1.
            float reach = Tunables.Of("orbs.reach") * Mathf.Max(0.1f, 1f + (st?.Get(Stat.RangePct, Subjects.Of(Subject.SpellGem, Subject.Projectile).Slotted()) ?? 0f));
            // the nearest enemy in the reach
            Character target = null; float best = float.MaxValue;
            // The nearest enemy wins, so only one orb goes out per send.
            foreach (var e in GemRuntime.EnemiesNear(p.transform.position, reach, p))
            {
                float d = Vector3.Distance(e.transform.position, p.transform.position);
                if (d < best) { best = d; target = e; }
            }
            // With no target, orbNext is not advanced, so the search runs again on every
            // FixedUpdate.
            if (target == null) return;
            // The next send waits at least 0.1 seconds, even when the orbs.every tunable is lower.
            orbNext = Time.time + Mathf.Max(0.1f, Tunables.Of("orbs.every"));
            var go = UnityEngine.Object.Instantiate(se.m_spawnObj, p.GetCenterPoint(), Quaternion.identity);
            var proj = go.GetComponent<Projectile>();
            // A spawn object without a projectile is destroyed and nothing is sent.
            if (proj == null) { UnityEngine.Object.Destroy(go); return; }
            var dmg = default(HitData.DamageTypes);
            // The damage starts from the projectile's own damage.
            dmg.Add(proj.m_damage);
            // The per-level damage is added (level − 1) times: an effect applied at item level 3
            // adds it twice, and level 1 adds nothing.
            dmg.Add(se.m_damagePerLevel, Mathf.Max(0, ReactLevel(se) - 1));
            var data = new HitData { m_damage = dmg };
            // Casting, the level and the hit tags are saved so the finally can put them back after
            // Setup.
            var was = casting; var level = castingLevel; var tags = HitContext.Push(HitTag.SpellGem);
            // casting makes the Shot prefix filter and mark the orb, and launched being true keeps
            // the Shot postfix from playing a launch effect.
            try { casting = sp; castingLevel = LevelNow(sp); launched = true;
                // The orb flies straight from the player's position toward the target's centre at
                // the effect's velocity.
                proj.Setup(p, VectorExtensions.DirTo(p.transform.position, target.GetCenterPoint()) * se.m_projectileVelocity, -1f, data, null, null);
            }
            finally { HitContext.Pop(tags); casting = was; castingLevel = level; }
            // Counted only once Setup has returned without throwing.
            OrbsSent++;
        }

        /// <summary>What the spell gems have laid as status effects on the player, by name hash: each ends when its spell no
        /// longer keeps. Triggered casts lay nothing here.</summary>
        public static float LastLaidTime;
        /// <summary>
        /// Name hash of each status effect laid by a direct cast, mapped to the spell whose keep
        /// rule decides when EndLaid removes it.
        /// </summary>
        private static readonly Dictionary<int, Spell> laid = new Dictionary<int, Spell>();
        /// <summary>
        /// Throttles the board check in Follow to once every half second.
        /// </summary>
        private static float nextLaidLook;
        /// <summary>
        /// A reused buffer: keys are gathered here first because removing from laid while
        /// enumerating it would throw.
        /// </summary>
        private static readonly List<int> ending = new List<int>();
        /// <summary>
        /// The last board signature of the laid spells, appended to the signature Follow compares.
        /// </summary>
        private static string laidBoard = "";

        /// <summary>
        /// A damage spell keeps while the held weapon's hand gem is that spell; putting the staff
        /// away ends its effects.
        /// </summary>
        private static bool Keeps(Player p, Spell sp)
        {
            if (sp.Damage) return HandSpell(p.GetCurrentWeapon()) == sp;   // a damage cast's effects, with the staff
            // A utility spell keeps while its gem is on the board, held weapon or not.
            return OnBoard(sp);                              // a utility cast's, with its gem
        }

        /// <summary>Which of the laid spells are on the board, as a signature.</summary>
        private static string LaidOnBoard()
        {
            // One character per distinct laid spell, '1' on the board and '0' off it.
            var sb = new StringBuilder();
            // The order follows the dictionary's enumeration, so any change in presence or in the
            // set of spells changes the string.
            foreach (var sp in laid.Values.Distinct()) sb.Append(OnBoard(sp) ? '1' : '0');
            return sb.ToString();
        }

        /// <summary>Removes the laid status effects whose spell no longer keeps.</summary>
        private static void EndLaid(Player p)
        {
            // Nothing laid, nothing to end.
            if (laid.Count == 0) return;
            ending.Clear();
            // Only the spells that no longer keep are collected.
            foreach (var kv in laid)
                if (!Keeps(p, kv.Value)) ending.Add(kv.Key);
            foreach (var hash in ending)
            {
                // Each entry leaves the map before its status effect is removed from the player.
                laid.Remove(hash);
                p.GetSEMan().RemoveStatusEffect(hash, true);
            }
        }

        private static void CountForeign(Spell sp, ItemDrop.ItemData held)
        {
            // Diagnostic only: counts the cast and records the spell and the held prefab.
            ForeignCasts++;
            LastForeign = sp.Id + " <- " + (held != null ? held.m_dropPrefab?.name : null);
        }

        /// <summary>Another staff's gem cast from the held weapon: the ward, the call, the beam or the shots of the staff the
        /// gem is bound to, aimed at whom the player looks at.</summary>
        private static void ForeignCast(Spell sp, Node n, ItemDrop.ItemData held, Player me)
        {
            // The staff the gem is bound to supplies the ward quality, the call, the beam reach or
            // the shots.
            var stuck = StaffOf(sp, n);
            // Nothing is cast without that staff or with a dead player.
            if (stuck == null || me == null || me.IsDead()) return;
            // one event for the whole cast
            var ev = new GemEvent { Kind = TriggerEvent.Hit, Pos = me.transform.position, Weapon = held, Action = Time.frameCount };
            // A live test target wins; otherwise whoever StaffCurse.Aimed reports, and with
            // neither the event keeps the player's position.
            var tgt = SpellGems.TestAim != null && !SpellGems.TestAim.IsDead() ? SpellGems.TestAim : StaffCurse.Aimed(me);
            if (tgt != null) { ev.Target = tgt; ev.Pos = tgt.GetCenterPoint(); }
            // All five pieces of cast state are saved, since this may run inside another cast's
            // scope.
            var was = casting; var level = castingLevel; var triggered = castingTriggered; var fired = launched; var node = castingNode;
            var tags = HitContext.Push(HitTag.SpellGem);
            try
            {
                // castingTriggered is false, so what this cast lays is kept as laid and a ward
                // gets a keep rule from WardKeep.
                casting = sp; castingLevel = n.Rank; castingTriggered = false; launched = false; castingNode = n;
                switch (sp.Shape)
                {
                    // The ward's strength follows the bound staff's quality, with WardLevel
                    // scaling it by the gem.
                    case Shape.Ward: StarterStaves.SealWard(me, stuck.m_quality); break;
                    case Shape.Summon:
                        // Returning here still runs the finally, but the cast is not counted.
                        var call = CallFor(sp, stuck); if (call == null) return;
                        // Quality is clamped to 1–4 for the call, and the summon appears 2.5 units
                        // ahead of the player.
                        StarterStaves.Summon(me, call, Mathf.Clamp(stuck.m_quality, 1, 4), me.transform.position + me.transform.forward * 2.5f, out _, false, 1, stuck, -1f);
                        break;
                    case Shape.Beam:
                        // Links only when an eligible ally is in the staff's reach; otherwise
                        // nothing happens, though the cast is still counted.
                        if (AllyFor(me, stuck) is { } ally) AllyLinks.Contact(me, ally);
                        break;
                    // The projectile spells fire the bound staff's shots.
                    default: Shots(sp, n, ev, me, stuck); break;
                }
                // Counted for every shape except a summon with no call.
                CountForeign(sp, held);
            }
            finally { HitContext.Pop(tags); casting = was; castingLevel = level; castingTriggered = triggered; launched = fired; castingNode = node; }
        }
        /// <summary>The staff holding the spell: the inventory item the gem is bound to, else the first staff prefab's item.</summary>
        private static ItemDrop.ItemData StaffOf(Spell sp, Node n)
        {
            // Without a node, or a gem with no uid, the inventory search is skipped.
            var uid = n != null ? ItemGrants.UidOf(n.Gem) : null;
            var inv = Player.m_localPlayer?.GetInventory();
            // First choice: the inventory item of this spell whose uid matches the gem's binding.
            if (uid != null && inv != null)
                foreach (var it in inv.GetAllItems())
                    if (Of(it) == sp && ItemGrants.UidOf(it) == uid) return it;
            // Fallback: the item data of the first listed prefab found in ObjectDB, an item not in
            // any inventory.
            foreach (var prefab in sp.Staves)
                if (ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData is { } it) return it;
            // Null when no prefab resolves, which callers treat as no staff.
            return null;
        }
        /// <summary>The staff's own eitr cost at the spell gem's eitr figure.</summary>
        private static float EitrOf(Spell sp, Node n)
        {
            // The bound staff, or the fallback prefab item.
            var staff = StaffOf(sp, n);
            // An item without shared data costs nothing.
            if (staff?.m_shared == null) return 0f;
            // The staff's own primary, else its plain attack, so the cost is the staff's own
            // primary cost.
            var atk = AltAttacks.OwnPrimary(staff.m_shared) ?? staff.m_shared.m_attack;
            // For example, a staff primary cost of 15 at an eitr figure of 0.8 gives 12; the
            // figure is floored at 0.
            return (atk?.m_attackEitr ?? 0f) * Mathf.Max(0f, sp.Def.P("eitr"));
        }

        /// <summary>The call a summon spell makes: the staff's own, else the first of the spell's staves that has one.</summary>
        private static StarterStaves.Call CallFor(Spell sp, ItemDrop.ItemData staff)
        {
            // The staff's own prefab decides the call first.
            var call = StarterStaves.CallOf(staff?.m_dropPrefab?.name);
            if (call != null) return call;
            // Otherwise the first of the spell's staves that has a call, so a foreign weapon still
            // summons something.
            foreach (var prefab in sp.Staves)
                if (StarterStaves.CallOf(prefab) is { } c) return c;
            return null;
        }

        /// <summary>
        /// Null when the staff's attack status effect is not an SE_React.
        /// </summary>
        private static SE_React OrbStatus(ItemDrop.ItemData staff) => staff?.m_shared?.m_attackStatusEffect as SE_React;

        /// <summary>The ally the beam would link right now: the nearest eligible one within the staff's reach.</summary>
        private static Character AllyFor(Player me, ItemDrop.ItemData staff)
        {
            // The reach comes from the staff and the run's stats.
            float r = LinkStaves.Range(staff, Progress.Current?.Stats);
            var near = new List<Character>();
            // Every character in range is a candidate; AllyLinks.Eligible filters them below.
            Character.GetCharactersInRange(me.transform.position, r, near);
            Character best = null; float bestD = float.MaxValue;
            foreach (var a in near)
            {
                if (!AllyLinks.Eligible(me, a)) continue;
                // Squared distance is enough for ordering and avoids the square root.
                float d = (a.transform.position - me.transform.position).sqrMagnitude;
                // Strictly nearer wins, so among equals the first found stays.
                if (d < bestD) { bestD = d; best = a; }
            }
            // Null when no eligible ally is in reach, which makes a beam trigger fail in
            // CanTrigger.
            return best;
        }

        /// <summary>
        /// These guards mirror what RunTriggered needs, so a trigger only fires when the cast can
        /// do something.
        /// </summary>
        private static bool CanTrigger(Spell sp, Node n, GemEvent ev, Player me)
        {
            // A missing or dead player triggers nothing.
            if (me == null || me.IsDead()) return false;
            // Every shape needs a staff to cast from.
            var staff = StaffOf(sp, n);
            if (staff == null) return false;
            // Each shape checks the thing it would use.
            switch (sp.Shape)
            {
                // A ward always has something to do.
                case Shape.Ward: return true;
                // A summon needs a call from the staff or from one of the spell's staves.
                case Shape.Summon: return CallFor(sp, staff) != null;
                // A beam needs an eligible ally in reach right now.
                case Shape.Beam: return AllyFor(me, staff) != null;
                default:
                    // the orbs need their spawn object and an enemy in reach
                    if (sp.Id == "spell-frost-orbs")
                        return OrbStatus(staff)?.m_spawnObj != null && GemRuntime.EnemiesNear(me.transform.position, OrbReach(), me).Count > 0;
                    // Other projectile spells need a projectile in the staff's own primary attack.
                    return Template(staff)?.m_attackProjectile != null;
            }
        }

        /// <summary>The staff's own primary attack, else its plain attack.</summary>
        private static Attack Template(ItemDrop.ItemData staff) => staff?.m_shared != null
            ? AltAttacks.OwnPrimary(staff.m_shared) ?? staff.m_shared.m_attack : null;

        /// <summary>The Frost Orbs' own seek reach - the live number <see cref="SendOrb"/> reads too.</summary>
        private static float OrbReach()
        {
            // The same formula SendOrb uses, so trigger checks and seeking agree on the reach.
            var st = Progress.Current?.Stats;
            // For example, a tunable of 8 with RangePct −0.95 would give 0.4, but the 0.1 floor on
            // the multiplier makes it 0.8.
            return Tunables.Of("orbs.reach") * Mathf.Max(0.1f, 1f + (st?.Get(Stat.RangePct, Subjects.Of(Subject.SpellGem, Subject.Projectile).Slotted()) ?? 0f));
        }

        /// <summary>One triggered cast, for the length of which <see cref="casting"/> is the spell and <see cref="castingLevel"/>
        /// the level of the node it fires from.</summary>
        private static void RunTriggered(Spell sp, Node n, GemEvent ev, Player me)
        {
            // No staff, no cast, and no counters move.
            var staff = StaffOf(sp, n);
            if (staff == null) return;
            // All cast state is saved so that a trigger fired from inside another cast restores it
            // afterwards.
            var was = casting; var level = castingLevel; var triggered = castingTriggered; var fired = launched; var node = castingNode;
            var tags = HitContext.Push(HitTag.SpellGem);
            try
            {
                // castingTriggered being true keeps the Laid patch from recording effects and
                // makes WardKeep return null, so triggered wards only last their time.
                casting = sp; castingLevel = n.Rank; castingTriggered = true; launched = false; castingNode = n;
                switch (sp.Shape)
                {
                    // The ward's strength comes from the staff's quality and then from WardLevel.
                    case Shape.Ward:
                        StarterStaves.SealWard(me, staff.m_quality);
                        break;
                    // The summon uses the same clamp and placement as ForeignCast.
                    case Shape.Summon:
                        var call = CallFor(sp, staff);
                        StarterStaves.Summon(me, call, Mathf.Clamp(staff.m_quality, 1, 4), me.transform.position + me.transform.forward * 2.5f, out _, false, 1, staff, -1f);
                        break;
                    // The beam links the nearest eligible ally when there is one.
                    case Shape.Beam:
                        if (AllyFor(me, staff) is { } ally) AllyLinks.Contact(me, ally);
                        break;
                    default:
                        // Projectile spells fire through Shots with the trigger's event, so its
                        // target steers the aim.
                        Shots(sp, n, ev, me, staff);
                        break;
                }
                // Diagnostic: counted after the cast whatever its shape, with the trigger kind
                // recorded.
                TriggeredCasts++;
                LastTriggered = sp.Id + " <- " + ev.Kind;
            }
            finally { HitContext.Pop(tags); casting = was; castingLevel = level; castingTriggered = triggered; launched = fired; castingNode = node; }
        }

        /// <summary>A magic staff's own cast in flight.</summary>
        [ThreadStatic] private static bool launched;
        /// <summary>A triggered cast is in progress; what it lays is not kept as laid.</summary>
        [ThreadStatic] internal static bool castingTriggered;

        /// <summary>Triggered casts this run. Diagnostic.</summary>
        public static int TriggeredCasts;
        /// <summary>The last triggered cast and its trigger. Diagnostic.</summary>
        public static string LastTriggered = "";
        /// <summary>Casts of another staff's gem this run. Diagnostic.</summary>
        public static int ForeignCasts;
        /// <summary>
        /// Diagnostic: the spell id and the prefab it was cast from.
        /// </summary>
        public static string LastForeign = "";

        /// <summary>
        /// Fires a triggered or foreign cast's projectiles directly through GemRuntime, not through
        /// the staff's Attack.
        /// </summary>
        private static void Shots(Spell sp, Node n, GemEvent ev, Player me, ItemDrop.ItemData staff)
        {
            // The damage a triggered shot takes comes from SpellGems.Base for the node, the
            // event's weapon and the player.
            var takes = SpellGems.Base(n, ev.Weapon, me);
            // Shots start half a unit ahead of the eye point along the player's facing.
            var ori = me.GetEyePoint() + me.transform.forward * 0.5f;
            // Frost Orbs are aimed one per enemy rather than spread.
            if (sp.Id == "spell-frost-orbs")
            {   // the orbs: one per seen enemy, nearest first, up to the gem's projectile count
                // Without the orb status effect's spawn object there is nothing to fire.
                var se = OrbStatus(staff);
                if (se?.m_spawnObj == null) return;
                var seen = GemRuntime.EnemiesNear(me.transform.position, OrbReach(), me);
                // Nearest first by squared distance, so the closest enemies get the orbs when
                // bolts are fewer than enemies.
                seen.Sort((a, b) =>
                {
                    var da = a.transform.position - me.transform.position; var db = b.transform.position - me.transform.position;
                    return ((float)da.sqrMagnitude).CompareTo((float)db.sqrMagnitude);
                });
                // For example, 5 enemies seen and 2 extra projectiles gives min(5, 3) = 3 orbs;
                // with no enemy seen, none.
                int boltCount = Mathf.Min(seen.Count, 1 + GemCast.Projectiles(n));
                for (int i = 0; i < boltCount; i++)
                {
                    var dir = (seen[i].GetCenterPoint() - ori).normalized;
                    // Each orb gets its own hit data aimed at its own target.
                    var shot = GemCast.Build(n, me, null, takes, ori, dir, 0f, true, false);
                    var proj = GemRuntime.Shoot(se.m_spawnObj, me, ori, dir, se.m_projectileVelocity, shot, n, null, staff);
                    // Only the first orb of the burst keeps its adrenaline reward.
                    if (i > 0) ProjectileAdrenaline.Suppress(proj);   // one burst's adrenaline reward, not per bolt
                }
                return;
            }
            // the staff's own primary feeds the shot: its projectile, count, velocity and accuracy
            var tpl = Template(staff);
            // Without a projectile in the staff's primary, nothing fires.
            if (tpl?.m_attackProjectile == null) return;

            // The event's target is used only when it is a live enemy of the player.
            var target = ev.Target != null && GemRuntime.Enemy(ev.Target, me) && !ev.Target.IsDead() ? ev.Target : null;
            // Otherwise the shot follows SpellGems.Aim.
            var dirv = target != null ? target.GetCenterPoint() - ori : SpellGems.Aim(me);
            // A near-zero direction falls back to the player's facing, so Normalize never works on
            // a zero vector.
            if (dirv.sqrMagnitude < 0.01f) dirv = me.transform.forward;
            dirv.Normalize();
            // the bolt's own launch angle
            if (tpl.m_launchAngle != 0f) dirv = Quaternion.AngleAxis(tpl.m_launchAngle, Vector3.Cross(Vector3.up, dirv)) * dirv;

            // One hit data is built and shared by every bolt of this cast.
            var data = GemCast.Build(n, me, null, takes, ori, dirv, 0f, true, false);
            // the staff's own bolt count plus the gem's extra projectiles, spread across the staff's accuracy
            int count = Mathf.Max(1, tpl.m_projectiles) + GemCast.Projectiles(n);
            // Bow-draw staves fire at the midpoint between their minimum and full velocity.
            float vel = tpl.m_bowDraw ? Mathf.Lerp(tpl.m_projectileVelMin, tpl.m_projectileVel, 0.5f) : tpl.m_projectileVel;
            for (int i = 0; i < count; i++)
            {
                var d = dirv;
                // With no accuracy spread, every bolt flies along the same direction.
                if (tpl.m_projectileAccuracy > 0f)
                {
                    // The vertical spread turns about the axis to the right of the bolt.
                    var right = Vector3.Cross(d, Vector3.up);
                    // When aiming straight up or down that axis vanishes, so world right stands
                    // in.
                    if (right.sqrMagnitude < 0.0001f) right = Vector3.right;
                    // Random yaw and pitch, each within ± the staff's accuracy in degrees.
                    d = Quaternion.AngleAxis(UnityEngine.Random.Range(-tpl.m_projectileAccuracy, tpl.m_projectileAccuracy), Vector3.up) *
                        Quaternion.AngleAxis(UnityEngine.Random.Range(-tpl.m_projectileAccuracy, tpl.m_projectileAccuracy), right.normalized) * d;
                }
                // Every bolt carries the same hit data, node and staff.
                var proj = GemRuntime.Shoot(tpl.m_attackProjectile, me, ori, d, vel, data, n, null, staff);
                // Bolts past the staff's own count are the gem's extras and give no adrenaline.
                if (i >= Mathf.Max(1, tpl.m_projectiles)) ProjectileAdrenaline.Suppress(proj);   // one cast's adrenaline, not per extra bolt
            }
        }

        /// <summary>The spell being cast, set around the cast so its hits, shots and bursts read it.</summary>
        public static Spell Casting => casting;
        /// <summary>The marked burst being struck.</summary>
        [ThreadStatic] private static SpellMark area;

        /// <summary>Casts this run. Diagnostic.</summary>
        public static int Casts;
        /// <summary>The last cast. Diagnostic.</summary>
        public static string LastCast = "";

        /// <summary>Spell strikes landed this run. Diagnostic.</summary>
        public static int Hits;
        /// <summary>Landing rings shown this run. Diagnostic.</summary>
        public static int Telegraphs;

        /// <summary>The last spell strike's damage. Diagnostic.</summary>
        public static HitData.DamageTypes LastHit;

        /// <summary>The last shot's span and the last burst's. Diagnostic.</summary>
        public static float LastShotRadius, LastBlastRadius;

        /// <summary>The mark of the shot being struck - fixed at fire, so the staff's gem set may change mid-flight.</summary>
        [ThreadStatic] internal static SpellMark hitting;

        /// <summary>
        /// Diagnostic: the last level multiplier WardLevel applied.
        /// </summary>
        public static float LastWardPower = 1f;
        /// <summary>The last spell strike's total damage. Diagnostic.</summary>
        public static float LastDealt;
        /// <summary>The held weapon's gem and laid signature, to notice a change.</summary>
        private static string lastSig;

        /// <summary>The ward's strength grows with the gem's level, its time with the spell's Duration.</summary>
        [HarmonyPatch(typeof(AppliedWard), "Measure")]
        private static class WardLevel
        {
            /// <summary>
            /// Runs after the ward measures itself and acts only when Ward() finds a ward spell
            /// being cast or struck.
            /// </summary>
            private static void Postfix(ref float amount, ref float ttl)
            {
                var held = Ward();
                if (held == null) return;
                var sp = held.Value.sp;
                // The power follows the level: if Grow gives 1.5 at this level, an amount of 100
                // becomes 150.
                float power = Grow(sp, held.Value.level);
                LastWardPower = power;
                // The duration scope is the spell gem plus the shield subject.
                var own = Subjects.Of(Subject.SpellGem, Subject.OfShield).Slotted();
                // EffectDurationPct adds to 1, so 0.25 makes the ward last 1.25 times as long.
                float reach = 1f + (Progress.Current?.Stats?.Get(Stat.EffectDurationPct, own) ?? 0f);
                amount *= power;
                // The multiplier is floored at 0.1, so a heavy duration penalty cannot zero the
                // ward's time.
                ttl *= Mathf.Max(0.1f, reach);
            }
        }

        /// <summary>Cast effects and consumed status effects of the attack go through the spell's presentation: a borrowed
        /// cast consumes no status effect.</summary>
        [HarmonyPatch]
        private static class CastPresentation
        {
            /// <summary>
            /// The four Attack methods that read the cast's effect and consume fields.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                // Each name is resolved on Attack.
                foreach (var name in new[] { "Update", "OnTrailStart", "DoNonAttack", "ProjectileAttackTriggered" })
                    yield return AccessTools.Method(typeof(Attack), name);
            }

            /// <summary>
            /// Rewrites each method so that effect reads and the consumed status go through this
            /// mod.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                // Resolved once per patched method.
                var effects = AccessTools.Method(typeof(AltAttacks), "CastEffects");
                var consume = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_consumeStatusEffect");
                foreach (var ins in instructions)
                {
                    // Just before any load of the start, trigger or trail-start effect from
                    // SharedData, the attack is pushed and CastEffects is called, so the field is
                    // read from the shared data CastEffects returns for this attack.
                    if (ins.opcode == OpCodes.Ldfld && ins.operand is FieldInfo f && f.DeclaringType == typeof(ItemDrop.ItemData.SharedData)
                        && (f.Name == "m_startEffect" || f.Name == "m_triggerEffect" || f.Name == "m_trailStartEffect"))
                    {
                        // Labels move to the inserted instruction, so a jump that targeted the
                        // load now runs the inserted call too.
                        yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(ins);
                        yield return new CodeInstruction(OpCodes.Call, effects);
                    }
                    // The original instruction always follows.
                    yield return ins;
                    // After the consumed status effect is loaded, it and the attack are passed to
                    // ConsumeStatus, whose result takes its place on the stack.
                    if (ins.LoadsField(consume))
                    {
                        yield return new CodeInstruction(OpCodes.Ldarg_0);
                        yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(CastPresentation), nameof(ConsumeStatus)));
                    }
                }
            }

            /// <summary>
            /// A borrowed cast consumes nothing; every other attack keeps the weapon's consumed
            /// status effect.
            /// </summary>
            private static StatusEffect ConsumeStatus(StatusEffect status, Attack attack) =>
                AltAttacks.Borrowed(attack) ? null : status;
        }

        [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
        private static class Burst
        {
            /// <summary>
            /// First priority, so other prefixes on the burst already see the spell as casting.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Attack __instance, out Was __state)
            {
                // The prior state is always saved, so the finalizer restores it even when this
                // burst is no spell.
                __state = new Was { Casting = casting, Level = castingLevel };
                // Only the local player's attacks made by one of these providers count.
                var sp = __instance != null && __instance.m_character != null && __instance.m_character == Player.m_localPlayer ? OfAttack(__instance) : null;
                if (sp == null) return;
                // Clearing launched lets the first shot's Shot postfix play the launch effect once
                // for the whole burst.
                casting = sp; castingLevel = LevelNow(sp); launched = false;
                // The tag stays pushed only for the length of the burst.
                __state.Tags = HitContext.Push(HitTag.SpellGem);
                Casts++; LastCast = sp.Id;
            }

            /// <summary>
            /// Runs even when the burst throws, and returns the exception unchanged so it still
            /// propagates.
            /// </summary>
            private static Exception Finalizer(Exception __exception, Was __state)
            {
                // Pops only what the prefix pushed.
                if (__state.Tags.HasValue) HitContext.Pop(__state.Tags.Value);
                // The spell and level go back to what they were before the burst.
                casting = __state.Casting;
                castingLevel = __state.Level;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static class Trigger
        {
            /// <summary>The spell is cast for the trigger; a borrowed cast of another staff's gem casts that staff's spell
            /// when it carries no attack of its own, else is counted.</summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Attack __instance, out Was __state)
            {
                // Saved up front so every path can be restored.
                __state = new Was { Casting = casting, Level = castingLevel };
                // The same local-player and provider test as the burst.
                var sp = __instance != null && __instance.m_character != null && __instance.m_character == Player.m_localPlayer ? OfAttack(__instance) : null;
                if (sp == null) return;
                casting = sp; castingLevel = LevelNow(sp);
                // No-attack casts are counted here, since they never fire a projectile burst.
                if (__instance.m_attackType == Attack.AttackType.None) { Casts++; LastCast = sp.Id; }
                // The weapon that started the attack, not necessarily the one held now.
                var sourceHeld = __instance.m_weapon;
                // The cast must be borrowed and the weapon's hand gem must be this spell.
                var mine = HandNode(sourceHeld);
                // Only a borrowed cast of the hand gem's own spell leads into the foreign
                // handling.
                if (mine != null && Of(mine.Def) == sp && AltAttacks.Borrowed(__instance))
                {
                    // A failing foreign cast is reported, and the original trigger goes on.
                    try
                    {
                        // A no-attack borrowed cast performs the bound staff's ward, call, beam or
                        // shots here; a borrowed projectile attack fires on its own and is only
                        // counted.
                        if (__instance.m_attackType == Attack.AttackType.None) ForeignCast(sp, mine, sourceHeld, (Player)__instance.m_character);
                        else CountForeign(sp, sourceHeld);
                    }
                    catch (Exception e) { Guard.Report("staff spells: another staff's gem", e); }
                }
            }

            /// <summary>
            /// Nothing is pushed in this prefix, so only the spell and level need restoring.
            /// </summary>
            private static Exception Finalizer(Exception __exception, Was __state)
            {
                // Restored whether or not the trigger threw.
                casting = __state.Casting; castingLevel = __state.Level;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Attack), "Start")]
        private static class Start
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Attack __instance, Humanoid character, out Was __state)
            {
                // Saved before anything changes.
                __state = new Was { Casting = casting, Level = castingLevel };
                // The character passed to Start decides, not the attack's own character field.
                var sp = character != null && character == Player.m_localPlayer ? OfAttack(__instance) : null;
                if (sp == null) return;
                // Casting stays set through Start, so what it sets up reads the spell.
                casting = sp; castingLevel = LevelNow(sp);
            }

            /// <summary>A started cast with no attack of its own faces the player's look direction.</summary>
            private static void Postfix(Attack __instance, Humanoid character, UnityEngine.Rigidbody body, ItemDrop.ItemData weapon, bool __result)
            {
                // Only successfully started attacks that carry no attack of their own.
                if (!__result || __instance == null || __instance.m_attackType != Attack.AttackType.None) return;
                var p = character as Player;
                // Only the local player holding a caster weapon.
                if (p == null || p != Player.m_localPlayer || !SpellGems.Caster(weapon)) return;
                // The player turns to face the look direction, since a no-attack cast has no swing
                // to turn them.
                p.FaceLookDirection();
                // The rigidbody is turned to match, so the body does not turn back to its old
                // heading.
                if (body != null) body.rotation = p.transform.rotation;
            }

            /// <summary>
            /// Runs even when Start throws, and passes the exception on.
            /// </summary>
            private static Exception Finalizer(Exception __exception, Was __state)
            {
                // The spell and level go back to their prior values.
                casting = __state.Casting; castingLevel = __state.Level;
                return __exception;
            }
        }

        /// <summary>A magic staff's status effect spawning its shots casts the staff's own spell.</summary>
        [HarmonyPatch(typeof(SE_Spawn), "UpdateStatusEffect")]
        private static class Spawned
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(SE_Spawn __instance, out Was __state)
            {
                // Saved before any early return.
                __state = new Was { Casting = casting, Level = castingLevel };
                var p = Player.m_localPlayer;
                // Only the local player's own spawning effect counts.
                if (p == null || __instance == null || __instance.m_character != p) return;
                var held = p.GetCurrentWeapon();
                // The held weapon decides the spell, so switching weapons while the effect runs
                // changes what is cast.
                var sp = Of(held);
                // Only projectile spells whose gem is bound to this very staff.
                if (sp == null || sp.Shape != Shape.Projectile || NodeOf(held, sp) == null) return;
                casting = sp; castingLevel = LevelNow(sp);
                // launched being true keeps status-effect spawns from playing a launch effect.
                launched = true;
                // The spell tag covers everything spawned in this update.
                __state.Tags = HitContext.Push(HitTag.SpellGem);
            }

            /// <summary>
            /// Runs even when the update throws, and passes the exception on.
            /// </summary>
            private static Exception Finalizer(Exception __exception, Was __state)
            {
                // Pops only when the prefix pushed a tag.
                if (__state.Tags.HasValue) HitContext.Pop(__state.Tags.Value);
                // The spell and level go back to their prior values.
                casting = __state.Casting; castingLevel = __state.Level;
                return __exception;
            }
        }

        /// <summary>The spell's shot keeps only the damage types it takes, wears the spell's mark and its wider area.</summary>
        [HarmonyPatch(typeof(Projectile), "Setup")]
        private static class Shot
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Projectile __instance, Character owner, HitData hitData)
            {
                // Only shots the local player fires inside a cast scope.
                if (casting == null || owner == null || owner != Player.m_localPlayer) return;
                // The hit data's damage is cut to the spell's types before the projectile stores
                // it.
                if (hitData != null) Keep(ref hitData.m_damage, casting.Takes);
                // The mark carries the spell and level beyond the cast, for ShotHit, ShotSpawns
                // and Area.
                Mark(__instance.gameObject, casting, castingLevel);
                // Only bolts that have their own area are widened, for example 2 at AreaBase 1.15
                // becomes 2.3.
                if (__instance.m_aoe > 0f) __instance.m_aoe *= casting.AreaBase;
            }

            /// <summary>The shot's landing ring and, for the first shot of a cast, its launch effect.</summary>
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Projectile __instance, Character owner)
            {
                // The same scope test as the prefix.
                if (casting == null || owner == null || owner != Player.m_localPlayer) return;
                // The bolt's own area has already been widened by the prefix; otherwise Reach ×
                // AreaBase × the area factor, and 0 when the spell has no Reach.
                float radius = __instance.m_aoe > 0f ? __instance.m_aoe
                    : casting.Reach > 0f ? casting.Reach * casting.AreaBase * Blasts.AreaFactor(Progress.Current?.Stats, AreaScope(__instance.m_weapon)) : 0f;
                // Diagnostic: the span of the last shot.
                LastShotRadius = radius;
                // Rings under 1 are not shown; only a shown ring is counted.
                if (radius >= 1f && SpellFx.Landing(__instance, casting.Theme, radius)) Telegraphs++;
                // Plays once per cast: the first shot sets launched, and the burst prefix clears
                // it for the next cast.
                if (!launched) { launched = true; SpellFx.Launch(__instance.transform.position, __instance.m_vel, casting.Theme, castingLevel); }
            }
        }

        /// <summary>The spell's burst: widened by the spell's area, its damage kept to the spell's types, and marked.</summary>
        [HarmonyPatch(typeof(Aoe), "Setup")]
        private static class Area
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Aoe __instance, Character owner, HitData hitData)
            {
                // Only the local player's bursts.
                if (owner == null || owner != Player.m_localPlayer) return;
                // the casting scope first, then the mark of the shot being struck
                var sp = casting ?? hitting?.Spell;
                // Widening is skipped when AreaBase is 1, since it would change nothing.
                if (sp != null && !Mathf.Approximately(sp.AreaBase, 1f)) Blasts.Grow(__instance, sp.AreaBase);
                // Filtering and marking need an active cast scope, which ShotSpawns sets from the
                // shot's mark.
                if (casting == null) return;
                // The burst's damage is cut to the spell's types.
                if (hitData != null) Keep(ref hitData.m_damage, casting.Takes);
                // The burst wears the cast's spell and level for AreaHit and Ward().
                Mark(__instance.gameObject, casting, castingLevel);
            }

            /// <summary>A spell's own burst's radius, read back after setup. Diagnostic.</summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Aoe __instance, Character owner)
            {
                // Reads the radius after every other Setup postfix has run, and only for a spell's
                // burst.
                if (owner == null || owner != Player.m_localPlayer || (casting ?? hitting?.Spell) == null) return;
                // Diagnostic: the radius as it stands after setup.
                LastBlastRadius = __instance.m_radius;
            }
        }

        /// <summary>A marked shot's hit runs in the spell's context.</summary>
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static class ShotHit
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Projectile __instance, out Was __state)
            {
                // Unmarked shots change nothing except the saved state.
                var m = MarkOf(__instance.gameObject);
                // the prior context is saved, so nested impacts are restored after this hit
                __state = new Was { Hitting = hitting, Tags = m != null ? HitContext.Push(HitTag.SpellGem) : (HitTag?)null };
                // The mark is what the Aoe and Blow patches read during this hit.
                if (m != null) hitting = m;
            }

            /// <summary>
            /// Runs even when OnHit throws.
            /// </summary>
            private static Exception Finalizer(Exception __exception, Was __state)
            {
                // The tag goes first, then the previous mark comes back, so nested hits unwind in
                // order.
                if (__state.Tags.HasValue) HitContext.Pop(__state.Tags.Value);
                // Restores the mark of any outer hit.
                hitting = __state.Hitting;
                // The exception is returned unchanged.
                return __exception;
            }
        }

        /// <summary>A marked shot's spawn on hit is cast by its spell at the marked level.</summary>
        [HarmonyPatch(typeof(Projectile), "SpawnOnHit")]
        private static class ShotSpawns
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Projectile __instance, out Was __state)
            {
                // Saved before the mark is checked.
                __state = new Was { Casting = casting, Level = castingLevel };
                // The mark set when the shot was fired.
                var m = MarkOf(__instance.gameObject);
                // Unmarked shots spawn as usual.
                if (m == null || m.Spell == null) return;
                // The spawn is cast at the level fixed at firing, even if the gem has changed
                // since, and launched stops a launch effect.
                casting = m.Spell; castingLevel = m.Level; launched = true;
                // The spell tag is pushed for what the shot spawns.
                __state.Tags = HitContext.Push(HitTag.SpellGem);
            }

            /// <summary>
            /// Runs even when SpawnOnHit throws.
            /// </summary>
            private static Exception Finalizer(Exception __exception, Was __state)
            {
                // Pops only when a mark was found.
                if (__state.Tags.HasValue) HitContext.Pop(__state.Tags.Value);
                // The spell and level go back to their prior values.
                casting = __state.Casting; castingLevel = __state.Level;
                return __exception;
            }
        }

        /// <summary>The spell's burst on a hit, under its mark.</summary>
        [HarmonyPatch(typeof(Aoe), "OnHit")]
        private static class AreaHit
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Aoe __instance, out SpellMark __state)
            {
                // The outer burst's mark is kept, so nested bursts restore it.
                __state = area;
                // Unmarked bursts leave area as it was.
                var m = MarkOf(__instance.gameObject);
                // While this burst strikes, Ward() and the Laid patch read its spell.
                if (m != null) area = m;
            }

            /// <summary>
            /// Runs even when the burst's hit throws.
            /// </summary>
            private static Exception Finalizer(Exception __exception, SpellMark __state)
            {
                // Restores the outer burst's mark.
                area = __state;
                // The exception is returned unchanged.
                return __exception;
            }
        }

        /// <summary>Counts the player's spell strikes and their damage.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class Blow
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Character __instance, HitData hit)
            {
                // Only hits by the local player on someone else.
                var p = Player.m_localPlayer;
                // Hits on the player, or by anyone else, are not counted.
                if (p == null || hit == null || __instance == p || hit.GetAttacker() != p) return;
                // A hit counts when it carries the spell gem tag or lands while a marked shot is
                // being struck.
                if ((CriticalHits.TagsOf(hit) & HitTag.SpellGem) == 0 && hitting == null) return;
                // Diagnostic: counted before the damage is applied.
                Hits++;
                // Diagnostic: the damage as it arrives.
                LastHit = hit.m_damage;
            }

            private static void Postfix(Character __instance, HitData hit)
            {
                // The same filter as the prefix.
                var p = Player.m_localPlayer;
                if (p == null || hit == null || __instance == p || hit.GetAttacker() != p) return;
                // The same spell test as the prefix.
                if ((CriticalHits.TagsOf(hit) & HitTag.SpellGem) == 0 && hitting == null) return;
                // The total read after Damage has run, whatever it changed on the hit.
                LastDealt = hit.GetTotalDamage();
            }
        }

        /// <summary>When the held weapon's spell gem or the laid spells' board presence changes, the laid effects that no
        /// longer keep end and the attack providers refresh.</summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Follow
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player.
                if (__instance != Player.m_localPlayer) return;
                var staff = __instance.GetCurrentWeapon();
                // The hand gem of the held weapon, bound here or elsewhere.
                var node = HandNode(staff);
                // The signature is the gem instance or "-", then "@" and the item's uid; a
                // non-caster weapon gives null.
                string sig = SpellGems.Caster(staff) ? (node != null ? node.Gem.Iid : "-") + "@" + ItemGrants.UidOf(staff) : null;
                // With laid effects, their board signature is refreshed at most every half second
                // and appended; with a null sig the concatenation starts from an empty string.
                if (laid.Count > 0) { if (Time.time >= nextLaidLook) { nextLaidLook = Time.time + 0.5f; laidBoard = LaidOnBoard(); } sig += "|" + laidBoard; }
                // Nothing changed, so nothing is ended or refreshed.
                if (sig == lastSig) return;
                // Stored before acting, so an exception below does not repeat the work every
                // frame.
                lastSig = sig;
                // Ends the laid effects whose spell no longer keeps under the new state.
                EndLaid(__instance);
                // The providers are rebuilt for the new gem state.
                AltAttacks.Refresh();
            }
        }

        /// <summary>The frost orbs' seek tick.</summary>
        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        private static class Orbs
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player, and only once the wait has passed.
                if (__instance != Player.m_localPlayer || Time.time < orbNext) return;
                // SendOrb sets its own next time only after finding a target.
                try { SendOrb(__instance); }
                catch (Exception e)
                {
                    // A failure waits a second before the next try, so an error is not reported
                    // every physics step.
                    orbNext = Time.time + 1f;
                    // Reported under its own label.
                    Guard.Report("frost orbs: seek", e);
                }
            }
        }

        /// <summary>A status effect laid on the player by a direct spell cast is kept as laid; a projectile cast's timed
        /// effect takes the casting node's duration.</summary>
        [HarmonyPatch(typeof(SEMan), "AddStatusEffect", new[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
        private static class Laid
        {
            private static void Postfix(SEMan __instance, StatusEffect __result)
            {
                // Only effects laid on the local player.
                var p = Player.m_localPlayer;
                // A null result, meaning nothing was added, is ignored.
                if (__result == null || p == null || __instance?.m_character != p) return;
                // The burst being struck names the spell first, then the cast in progress.
                var sp = area?.Spell ?? casting;
                // Outside any spell, or inside a triggered cast, nothing is kept as laid.
                if (sp == null || castingTriggered) return;
                // Re-laying the same effect only replaces its spell under the same hash.
                laid[__result.NameHash()] = sp;
                // Only timed effects from projectile spells take the node's duration.
                if (sp.Shape == Shape.Projectile && __result.m_ttl > 0f)
                {
                    // The triggering node if it holds the spell, else the held weapon's gem of it.
                    var n = CastingNode;
                    // Only gems that carry a duration change the time.
                    if (n != null && SkillReach.Lasts(n.Def))
                    {
                        // The effect's own time is scaled by the node's duration within the node's
                        // scope.
                        __result.m_ttl = SkillReach.Duration(n, __result.m_ttl, SkillReach.Scope(n));
                        // Diagnostic: the time applied.
                        LastLaidTime = __result.m_ttl;
                    }
                }
            }
        }

        /// <summary>Nothing survives a world.</summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static class Exit
        {
            /// <summary>
            /// Runs before the network shuts down, when the world is left.
            /// </summary>
            private static void Prefix()
            {
                // Clears the signature, the cast, the struck burst, the orb timer and the laid
                // map, so the next world starts clean and Follow compares afresh; the diagnostic
                // counters are kept.
                lastSig = null; casting = null; area = null; orbNext = 0f; laid.Clear();
                // Triggered state is cleared too, so no cast in the next world counts as
                // triggered.
                castingTriggered = false;
            }
        }

        /// <summary>
        /// The state a prefix saves and its finalizer restores: spell, level, any pushed tag and
        /// the outer shot mark.
        /// </summary>
        private struct Was { public Spell Casting; public int Level; public HitTag? Tags; public SpellMark Hitting; }
    }
}
