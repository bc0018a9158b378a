/*
 * Builds the definitions of the twelve raven gems and holds the runtime helpers their skills call.
 * Small factory methods fill the common fields of each definition. OwnGems then adds the numbers
 * its text names and, for each technique, hooks that decide whether the held weapon qualifies and
 * what holding or pressing does. The remaining helpers do the shared work: finding a gem's working
 * node in GemPlayer.Scheme, turning weapon damage into raven damage, scaling movement ranges,
 * dealing blows, tracking rests as timed status effects, aiming, and choosing targets. ShowBegin
 * and ShowEnd set and clear static test flags on MovementSkills and GemTechniques, so every
 * ShowBegin must be followed by ShowEnd.
 */
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;
using static PassiveTree.Gems.GemDef;

namespace PassiveTree.Ravens
{
    using Node = PassiveTree.Gems.Node;
    public static class RavenGems
    {
        /// <summary>
        /// These ids are the keys the gems are stored under. The Old ids occur only in Merged and
        /// are absent from All, so OwnGems yields no definition for them.
        /// </summary>
        public const string Flight = "tech-raven-flight", Mark = "spell-muninn-mark", Storm = "spell-raven-storm",
            Cloak = "spell-feather-cloak", Murder = "aura-murder", Step = "tech-lightning-step", Glide = "tech-frost-glide",
            Updraft = "tech-updraft", Dive = "tech-earth-dive", Rush = "tech-ember-rush", Swap = "tech-bone-swap", Grapnel = "tech-grapnel-bolt",
    // Compiled-already names for renamed gems; see Merged, which folds the old gems into their successors.
        OldEye = "spell-huginn-eye", OldUnkindness = "spell-unkindness", OldFeast = "spell-carrion-feast",
            OldThought = "aura-thought-memory";

    /// <summary>Renamed gems: the successor each old gem folds into, with a flag per old gem.</summary>
        public static readonly Dictionary<string, System.ValueTuple<string, bool>> Merged =
            new Dictionary<string, System.ValueTuple<string, bool>>
            {
                ["spell-huginn-eye"] = System.ValueTuple.Create(Mark, true),
                [OldUnkindness] = System.ValueTuple.Create(Storm, true),
                [OldFeast] = System.ValueTuple.Create(Murder, true),
                [OldThought] = System.ValueTuple.Create("aura-murder", false)
            };

    // Sizes: small, medium and large.
        private const float SizeS = 8f, SizeM = 15f, SizeL = 25f;
        /// <summary>
        /// Lists only the twelve current gems, in the same order in which OwnGems yields them.
        /// </summary>
        public static readonly string[] All =
        {
            Flight, Mark, Storm, Cloak, Murder, Step, Glide, Updraft, Dive, Rush, Swap, Grapnel
        };

        /// <summary>
        /// Backs Is. It holds just Mark, Storm and Cloak, so Is returns false for the movement gems
        /// even though M gives them Tag.Spell.
        /// </summary>
        private static readonly HashSet<string> spells = new HashSet<string> { Mark, Storm, Cloak };

        public static readonly string[] SpellIds = { Mark, Storm, Cloak };
        /// <summary>
        /// These six are exactly the techniques wired through TechHold and the ones ShowBegin tests
        /// on release. Dive and Grapnel, which use TechPress, are left out.
        /// </summary>
        public static readonly string[] MoveIds = { Flight, Step, Glide, Swap, Rush, Updraft };

        /// <summary>
        /// An empty subject list is stored as null rather than as an empty array, so an Own mod
        /// carries subjects only when some are passed.
        /// </summary>
        private static Mod Inc(Stat s, float v, params Subject[] over)
            => new Mod(s, v) { Form = Form.Inc, Overs = over.Length > 0 ? over : null };
        private static Mod Flat(Stat s, float v, params Subject[] over)
            => new Mod(s, v) { Form = Form.Flat, Overs = over.Length > 0 ? over : null };
        private const Tag D = Tag.Damage | Tag.Hit;
        /// <summary>
        /// A spell always has Role.Effect with Tag.Spell added and sets no Replaces slot. What it
        /// needs from the cast is split into Needs, which are all required, and NeedsAny, where any
        /// one will do.
        /// </summary>
        private static GemDef Sp(string id, string name, Tag tags, Ctx needs, Ctx any, HitData.DamageType takes,
            string clip, string glyph, string text, params Mod[] own)
            => new GemDef { Id = id, Name = name, Role = Role.Effect, Tags = tags | Tag.Spell,
                Needs = needs, NeedsAny = any, Takes = takes, Clip = clip, Glyph = glyph, Text = text, Own = own };

        /// <summary>
        /// A technique takes over the given action slot, always gains Tag.Movement and is always
        /// Leveled.
        /// </summary>
        private static GemDef Q(string id, string name, ActionSlot slot, string weapons, Tag tags,
            Subject[] chips, string glyph, string text, params Mod[] own)
            => new GemDef { Id = id, Name = name, Role = Role.Technique, Replaces = slot, Weapons = weapons,
                Tags = tags | Tag.Movement, Chips = chips, Glyph = glyph, Text = text, Own = own, Leveled = true };

        /// <summary>
        /// These gems are all bound to ActionSlot.BlockSprint and carry both Spell and Movement
        /// tags. Leveled is left unset, which is why Updraft sets it by hand.
        /// </summary>
        private static GemDef M(string id, string name, string weapons, Tag tags, HitData.DamageType takes,
            Subject[] chips, string glyph, string text, params Mod[] own)
            => new GemDef { Id = id, Name = name, Role = Role.Effect, Replaces = ActionSlot.BlockSprint,
                Weapons = weapons, Tags = tags | Tag.Spell | Tag.Movement, Takes = takes, Chips = chips, Glyph = glyph,
                Text = text, Own = own };

        /// <summary>
        /// This is a lazy iterator, so every enumeration builds fresh GemDef objects with fresh
        /// hooks. Each {name} placeholder in a text is matched by a Num, Drawback or Benefit key
        /// chained onto that gem.
        /// </summary>
        internal static IEnumerable<GemDef> OwnGems()
        {
            var flight = M(Flight, "Raven Flight", "Any weapon or bare hands", Tag.Damage | Tag.Hit | Tag.Physical | Tag.Raven | Tag.Transformation, HitData.DamageType.Blunt | HitData.DamageType.Slash | HitData.DamageType.Pierce, new[] { Subject.Movement },
                "v2:movement", "While held, a ring of feathers marks where you will land, up to {range} m away - Raven fly speed increases the range. Let go and your body bursts into a flock of black ravens that flies there in {time} s and gathers back into you; walls stop it. In flight you cannot be targeted or hit, though what already burns you keeps burning. Where you land, every raven circling above you pecks each enemy within {radius} m for {peck} of the weapon’s whole damage, dealt as physical damage - each peck a raven blow and a <link=\"pecked\">Pecked</link> charge. Spends no raven. Costs {cost} eitr and {stamina} stamina, then rests {rest} s. Beside a meta gem it is triggered instead and flies to the aimed point.",
                Inc(Stat.RangePct, .30f), Inc(Stat.DamagePct, .50f));
            // Values flagged share are fractions, such as .15 of the weapon's whole damage, while
            // the rest are metres, seconds or costs. The "rest" drawback is the value Rest later
            // reads back by rank.
            flight.Num("range", 14f).Num("time", .45f).Num("radius", 4f).Num("peck", .15f, pct: true).Num("cost", SizeM).Num("stamina", 10).Drawback("rest", 3f).PaidIn("stamina");
            // The item argument is ignored here: whether Flight applies is left wholly to
            // RavenFlight.
            flight.TechApplies = (p, item) => RavenFlight.Applies(p);
            flight.TechHold = (n, p, item) => RavenFlight.Hold(n, p);
            yield return flight;
            // Mark takes no damage types (0) and needs an aimed or struck target through NeedsAny.
            // Its "range" of SizeL is the only number not shown in its text.
            yield return Sp(Mark, "Muninn's Mark", Tag.Damage | Tag.Hit | Tag.Area | Tag.Duration | Tag.Raven,
                Ctx.None, Ctx.Target, 0, "staff_thrust",
                "v2:spirit", "Muninn sits on the aimed or struck enemy for {duration} s. It and the enemies within {radius} m of it are seen: outlined and marked on the map for your group, and your hits against seen enemies have {crit} increased critical strike chance. Muninn remembers every raven blow the enemy takes; at the end, or at its death, he gives {share} of them back as one blow of the same kinds of damage, {per-charge} more for every <link=\"pecked\">Pecked</link> charge on it, and takes the charges - to the enemy, or to the nearest enemy within {reach} m if it died. One mark per enemy.",
                Inc(Stat.EffectDurationPct, .20f), Inc(Stat.CritDamagePct, .20f, Subject.VsSeen))
            .Num("duration", 6).Num("radius", 10).Num("crit", .40f, pct: true).Num("share", .50f, pct: true).Num("per-charge", .10f, pct: true).Num("reach", 10).Num("range", SizeL)
            .Num("cost", SizeM);
            // Storm accepts either a target or a position, matching its two modes in the text: a
            // cloud over an enemy, or a stream onto the ground.
            var storm = Sp(Storm, "Raven Storm", Tag.Damage | Tag.Hit | Tag.Area | Tag.Duration | Tag.Ailment | Tag.Minion | Tag.Physical | Tag.Channeling | Tag.Raven,
                Ctx.None, Ctx.Target | Ctx.Position, HitData.DamageType.Blunt | HitData.DamageType.Slash | HitData.DamageType.Pierce, "staff_fireball0",
                "v2:spirit", "Aimed at an enemy: a cloud of your ravens dives at it for {duration} s: every {every} s each raven circling above you pecks it, each peck striking the enemies within {radius} m of it too. Aimed at the ground: your ravens dive in a stream onto the enemies within {radius} m for {burst} s, one every {interval} s. Each peck and each dive is a raven blow for {share} of the weapon’s whole damage, dealt as physical damage, and spends one raven circling above you: it flies off and comes back by its fly speed; with none circling there is no blow. Held, it is cast again and again, {cost} eitr each time. Ravens fly at least {sortie} m before turning back.",
                Inc(Stat.AreaPct, .20f))
            .Num("duration", 4).Num("every", .5f).Num("radius", 4).Num("interval", .15f).Num("share", .12f, pct: true).Num("burst", 1).Num("sortie", 22).Num("range", SizeL).Num("cost", SizeL)
            .Keep("burst");
            // Lets Storm be cast with bows and knives besides whatever the spell base allows.
            storm.CastWith = new[] { Subject.Bows, Subject.Knives };
            yield return storm;
            // The cloak's duration is declared as a Benefit and not as a Num. Its text also reads
            // raven pool and sortie values under keys this gem does not set itself.
            yield return Sp(Cloak, "Feather Cloak", Tag.Duration | Tag.Raven, Ctx.None, Ctx.None, 0,
                "staff_shield",
                "v2:evasion", "For {duration} s a hit that would land on you is taken by your ravens instead: {raven.pool-base} of those circling above you burst from you in feathers, the hit misses, and they fly off and come back by their fly speed. No limit but the ravens: with fewer than {raven.pool-base} circling the hit lands. Ravens fly at least {raven.sortie.skill} m before turning back.",
                Inc(Stat.ProjectileSpeedPct, .20f, Subject.Raven)).Benefit("duration", 3)
            .Num("cost", SizeM);
            // The aura is built directly rather than through Sp, so it has no Takes, no Needs and
            // no Replaces slot. Its "reserve-share" of .15 has no placeholder in the text.
            yield return new GemDef { Id = Murder, Name = "Murder", Role = Role.Aura, Tags = Tag.Heal | Tag.Aura | Tag.Raven,
                Glyph = "v2:minions",
                Text = "While it works, every raven circling above you gives you {armour} armour, {regen} increased eitr regeneration and {run} increased movement speed. The circling ravens eat the corpses within {radius} m, one corpse a raven every {every} s: each heals you for {life} of your maximum health, twice as much if it died <link=\"pecked\">Pecked</link>; the corpse is consumed. Spends no raven. Reserves eitr.",
                Own = new Mod[] { Inc(Stat.HealingEffectPct, .20f), Inc(Stat.AreaPct, .20f) } }
            .Num("armour", 3).Num("regen", .03f, pct: true).Num("run", .01f, pct: true).Num("radius", 10)
            .Num("every", 1f).Num("life", .02f, pct: true).Num("reserve-share", .15f, pct: true);

            var step = M(Step, "Lightning Step", "Lightning staves",
                Tag.Damage | Tag.Hit | Tag.Area | Tag.Ailment | Tag.Lightning, HitData.DamageType.Lightning,
                new[] { Subject.Movement }, "v2:chain",
                "You become a bolt and reappear at the aimed point within {range} m that you can see. Enemies within {radius} m of where you left and where you arrive take {share} of the staff's lightning damage. Costs {cost} eitr. Beside a meta gem it is triggered instead, with any weapon, and takes the lightning damage of the weapon whose hit triggered it.",
                Inc(Stat.RangePct, .30f), Inc(Stat.AilmentEffectPct, .20f, Subject.Shock));
            // The "share" of .40 applies to the staff's lightning damage at both the departure and
            // the arrival point.
            step.Num("range", 12).Num("radius", 2).Num("share", .40f, pct: true).Num("cost", SizeM);
            // Qualifies only while the player holds a staff of lightning damage. The meta-gem path
            // described in the text does not pass through this check.
            step.TechApplies = (p, item) => MovementSkills.StaffOf(p, HitData.DamageType.Lightning);
            // Press receives a callback with the node and the player. The current weapon is read
            // again inside that callback, so the damage comes from whatever is held when the step
            // fires.
            step.TechHold = (n, p, item) => MovementSkills.Press(n, p, (nn, pp) =>
                MovementSkills.LightningStep(nn, pp, pp.GetCurrentWeapon(), false));
            yield return step;
            var glide = M(Glide, "Frost Glide", "Frost staves", Tag.Damage | Tag.Area | Tag.Duration | Tag.Ailment | Tag.Cold,
                HitData.DamageType.Frost, new[] { Subject.Movement },
                "v2:cold", "You slide {length} m forward on a strip of ice, steering a little with the side keys. The strip stays {duration} s; enemies on it are chilled and take {share} of the staff's frost damage each second. Costs {cost} eitr. Beside a meta gem it is triggered instead, with any weapon, and takes the frost damage of the weapon whose hit triggered it.",
                Inc(Stat.RangePct, .30f), Inc(Stat.AilmentEffectPct, .20f, Subject.Chill));
            // "time" and "width" have no placeholder in the text; they are carried only as numbers
            // for the gem.
            glide.Num("length", 10).Num("time", .6f).Num("duration", 4).Num("width", 1.5f).Num("share", .15f, pct: true).Num("cost", 8);
            glide.TechApplies = (p, item) => MovementSkills.StaffOf(p, HitData.DamageType.Frost);
            glide.TechHold = (n, p, item) => MovementSkills.Press(n, p, (nn, pp) =>
                MovementSkills.FrostGlide(nn, pp, pp.GetCurrentWeapon(), false));
            yield return glide;
            var updraft = M(Updraft, "Updraft", "Bows and crossbows",
                Tag.Duration | Tag.Knockback, 0, new[] { Subject.Movement },
                "v2:air",
                "A gust throws you {height} m up and you fall slowly for {duration} s - shoot as you fall. Costs {cost} eitr, then rests {rest} s. Beside a meta gem it is triggered instead, with any weapon, and throws you up where you stand.",
                Inc(Stat.RangePct, .30f), Inc(Stat.CritChance, .30f, Subject.Projectile));
            // Updraft's "fall" value of 2.2 is not shown in its text, and its rest of 2 s is read
            // back by Rest.
            updraft.Num("height", 6).Num("duration", 3).Num("fall", 2.2f).Num("cost", 8).Drawback("rest", 2f);
            updraft.Leveled = true;
            // Qualifies with a bow or crossbow, or with any weapon GemWeapons lists for this gem's
            // id. p?. keeps a null player from throwing here.
            updraft.TechApplies = (p, item) => MovementSkills.KindIs(p, WeaponKind.Bows, WeaponKind.Crossbows)
                || GemWeapons.Listed(p?.GetCurrentWeapon(), updraft.Id);
            updraft.TechHold = (n, p, item) =>
                MovementSkills.Press(n, p, (nn, pp) => MovementSkills.Updraft(nn, pp, false));
            yield return updraft;
            // Earth Dive is a Q technique on the alternate attack, so it is pressed, not held.
            var dive = Q(Dive, "Earth Dive", ActionSlot.AltAttack, "Sledges and two-handed clubs",
                Tag.Damage | Tag.Hit | Tag.Area | Tag.Ailment | Tag.Knockback | Tag.Physical | Tag.Slam,
                new[] { Subject.Clubs, Subject.Slam, Subject.Movement },
                "v2:slam",
                "Drives the club into the ground: you sink and travel underground up to {range} m to the aimed point, where no one can target you, and burst out, knocking back the enemies within {radius} m for {share} of the weapon's damage.",
                Inc(Stat.KnockbackPct, .40f), Inc(Stat.AftershockChance, .30f));
            // "speed" and "push" are used only as numbers; the text shows range, radius and share.
            dive.Num("range", 10).Num("radius", 3).Num("share", 1f, pct: true).Num("speed", 18).Num("push", 30)
                .Keep("share");
            // Qualifies only with a two-handed club; the item argument is ignored.
            dive.TechApplies = (p, item) => MovementSkills.TwoHandedClub(p);
            dive.TechPress = (n, p, item) => MovementSkills.EarthDive(n, p);
            // Dive is declared to pay through the weapon, with null for both cost arguments.
            dive.PaysWeapon(null, null, false);
            yield return dive;
            // Ember Rush's flames take fire damage from the torch, not from the main weapon, which
            // is why both hooks go through MovementSkills.Torch.
            var rush = M(Rush, "Ember Rush", "Torches",
                Tag.Damage | Tag.Area | Tag.Duration | Tag.Ailment | Tag.Fire | Tag.Periodic, HitData.DamageType.Fire,
                new[] { Subject.Torch, Subject.Movement }, "v2:ground-burning",
                "For {duration} s you run {speed} faster and running costs far less stamina, leaving small flames behind you that burn {burn} s; enemies crossing them take {share} of the torch's fire damage each second. Costs {cost} eitr, then rests {rest} s. Beside a meta gem it is triggered instead, with any weapon, and its flames take the fire damage of the weapon whose hit triggered it.",
                Inc(Stat.EffectDurationPct, .25f), Inc(Stat.AilmentBuildPct, .25f, Subject.Burning));
            rush.Num("duration", 3f).Num("speed", .6f, pct: true).Num("burn", 3).Num("share", .20f, pct: true).Num("cost", 8).Num("every", .8f).Drawback("rest", 4f);
            // Qualifies whenever a torch can be found for the player, since the hook only tests
            // Torch for null.
            rush.TechApplies = (p, item) => MovementSkills.Torch(p) != null;
            rush.TechHold = (n, p, item) => MovementSkills.Press(n, p, (nn, pp) =>
                MovementSkills.EmberRush(nn, pp, MovementSkills.Torch(pp), false));
            yield return rush;
            // Bone Swap needs a summoning staff to apply; its text promises that the triggered
            // form waits when no minion is near the aim.
            var swap = M(Swap, "Bone Swap", "Summoning staves",
                Tag.Area | Tag.Duration | Tag.Minion, 0,
                new[] { Subject.Minion, Subject.Movement },
                "v2:minions",
                "You and your minion nearest the aim within {range} m swap places. Enemies within {radius} m of both points turn on the minion for {taunt} s. Costs {cost} eitr. Beside a meta gem it is triggered instead, with any weapon; with no minion near the aim it waits.",
                Inc(Stat.RangePct, .30f), Inc(Stat.EffectDurationPct, .50f));
            swap.Num("range", 20).Num("radius", 4).Num("taunt", 3f).Num("cost", 8);
            swap.TechApplies = (p, item) => MovementSkills.Summoner(p);
            swap.TechHold = (n, p, item) => MovementSkills.Press(n, p, (nn, pp) => MovementSkills.BoneSwap(nn, pp, false));
            yield return swap;
            // A bolt on a line pulls its wielder to whatever it hits - a wall, a timber structure, the
            // ground where the bolts stick - and is otherwise an ordinary crossbow shot.
            var grap = Q(Grapnel, "Grapnel Bolt", ActionSlot.AltAttack, "Crossbows",
                Tag.Damage | Tag.Hit | Tag.Projectile | Tag.Physical,
                new[] { Subject.Crossbows, Subject.Movement },
                "v2:weapon-crossbows",
                "Shoots a bolt on a line up to {range} m. Into the ground or a structure, it pulls you there; into an enemy, it only strikes, for {share} of the bolt's damage - it never pulls the enemy. Costs {stamina} stamina, then rests {rest} s.",
                Inc(Stat.RangePct, .30f), Flat(Stat.Reload, 1f));
            // Unlike Flight, which uses PaidIn, Grapnel's stamina cost is declared through
            // PaysOwn, and it rests 1.5 s.
            grap.Num("range", SizeL).Num("share", 1f, pct: true).Num("speed", 45).Num("pull", 22)
                .Num("stamina", SizeM).Drawback("rest", 1.5f).PaysOwn("stamina")
                .Keep("share");
            // Same rule as Updraft: a crossbow, or any weapon GemWeapons lists for this gem.
            grap.TechApplies = (p, item) => MovementSkills.KindIs(p, WeaponKind.Crossbows)
                || GemWeapons.Listed(p?.GetCurrentWeapon(), grap.Id);
            grap.TechPress = (n, p, item) => MovementSkills.GrapnelBolt(n, p);
            yield return grap;
        }

        /// <summary>
        /// True only for the three spell ids; a null id is answered false without touching the set.
        /// </summary>
        public static bool Is(string id) => id != null && spells.Contains(id);

        /// <summary>Where a character's head is: its head bone, else its top point.</summary>
        public static Vector3 Head(Character c)
            => c == null ? Vector3.zero : c.m_head != null ? c.m_head.position : c.GetTopPoint();

        /// <summary>The working node of this gem in the player's scheme.</summary>
        public static Node NodeOf(string id)
        {
            // With no scheme loaded, no gem has a node.
            var s = GemPlayer.Scheme;
            if (s == null) return null;
            // Returns the first working node whose definition has this id, in dictionary order.
            // Nodes that do not work are skipped, so a gem that is present but inactive gives
            // null.
            foreach (var n in s.Nodes.Values) if (n.Works && n.Def.Id == id) return n;
            return null;
        }

        /// <summary>A share of the weapon's damage as raven damage, with the node's borrowed damage added.</summary>
        internal static HitData.DamageTypes WeaponDamage(Node node, Player p, float share, ItemDrop.ItemData weapon = null)
        {
            // Reads the current weapon only when the caller passes none.
            weapon = weapon ?? p.GetCurrentWeapon();
            // A missing weapon, or one without shared data or marked tamed-only, is replaced by
            // plain blunt damage of the base value from GemRuntime.WeaponBase.
            var dmg = weapon?.m_shared != null && !weapon.m_shared.m_tamedOnly
                ? weapon.GetDamage() : new HitData.DamageTypes { m_blunt = GemRuntime.WeaponBase(null, null) };
            // The copy is converted and scaled, while dmg stays unconverted for the
            // borrowed-damage step. For example, 20 slash plus 10 fire at a share of .15 becomes
            // 30 slash and then 4.5 slash.
            var d = dmg;
            AsRavens(ref d);
            d.Modify(share);
            // Borrowed damage is worked out from the original weapon damage and added after the
            // share has been applied.
            SpellGems.AddBorrowedDamage(ref d, dmg, node, 1f);
            return d;
        }

        /// <summary>Turns all of the damage into physical damage in the weapon's own physical shares;
        /// with no physical share, into pierce damage.</summary>
        internal static void AsRavens(ref HitData.DamageTypes d)
        {
            // Each physical type keeps its share of the physical part and is scaled up to the
            // whole total. For example, blunt 10, pierce 30 and fire 20 give a total of 60 and a
            // physical part of 40, so the result is blunt 15 and pierce 45.
            float total = d.GetTotalDamage(),
                phys = d.m_blunt + d.m_slash + d.m_pierce;
            // Every field but blunt, slash and pierce is zero in the new value. Purely elemental
            // damage, such as fire 20, becomes pierce 20, and a total of zero stays zero.
            d = phys > 0
                ? new HitData.DamageTypes { m_blunt = d.m_blunt * total / phys, m_slash = d.m_slash * total / phys, m_pierce = d.m_pierce * total / phys }
                : new HitData.DamageTypes { m_pierce = total };
        }

        /// <summary>
        /// Null while no progress is loaded, in which case Range returns its basis unchanged.
        /// </summary>
        private static StatSet S => Progress.Current?.Stats;

        /// <summary>A movement range scaled by the range stats of the node's spell, or of the player.</summary>
        public static float Range(Node n, float basis)
        {
            // Spell nodes use the stats of their own cast; everything else uses the player's
            // stats. Both are read for the Movement subject.
            var s = n != null && n.Def.IsSpell ? GemCast.With(n) : S;
            if (s == null) return basis;
            var t = Subjects.Of(Subject.Movement);
            // Increases add and multipliers multiply: a basis of 14 with 30% increased range and a
            // multiplier of 1 gives 18.2 m. The floor of .1 keeps at least a tenth of the basis
            // however negative the increases are.
            return basis * Mathf.Max(.1f, (1 + s.Get(Stat.RangePct, t)) * s.MulOf(Stat.RangePct, t));
        }

        /// <summary>
        /// Takes the rank-scaled "rest" value of the gem and passes it through Cooldowns for the
        /// Movement subject; n must not be null.
        /// </summary>
        public static float Rest(Node n) => Cooldowns.Of(GemCatalog.Value(n.Def, "rest", n.Rank), Subject.Movement);

        /// <summary>Deals a node's blow to a character with the node's more damage;
        /// <paramref name="push"/> adds knockback from <paramref name="origin"/>.</summary>
        public static void Blow(Node n, Player p, Character c, HitData.DamageTypes dmg, Vector3 origin,
            float push = 0, bool area = true)
        {
            // Any missing party drops the blow silently.
            if (n == null || c == null || p == null) return;
            // The node's more multiplier is applied before the zero check, so a blow that damage
            // modifiers bring to zero is never dealt.
            dmg.Modify(n.Mods.DamageMore);
            if (dmg.GetTotalDamage() <= 0) return;
            GemHits.Deal(c, p, dmg, origin, n, push, area);
        }

        /// <summary>Whether the local player has this tree's status effect.</summary>
        public static bool On(string key)
        {
            // Only the local player is checked, whatever gem asks.
            var p = (Character)Player.m_localPlayer;
            var s = p?.GetSEMan();
            // Status effects are found by the stable hash of "PassiveTree_" followed by the key.
            // Resting and StartRest both use the key "Rest." plus the gem id.
            return s != null && s.HaveStatusEffect(("PassiveTree_" + key).GetStableHashCode());
        }

        /// <summary>Shows a timed HUD status for a gem.</summary>
        public static void Status(string key, GemDef d, float secs, string tip, string counter = null, bool harmful = false)
        {
            // The icon and title come from the gem definition; counter is optional text passed
            // along with the status.
            TimedStatus.Show(key, GemCatalog.Name(d), tip, GemArt.StatusKey(d), secs, harmful, counter);
        }

        /// <summary>Whether a gem is resting.</summary>
        public static bool Resting(string id) => On("Rest." + id);

        public static void StartRest(Node n, float secs)
        {
            // Rests of .05 s or less are not shown at all, so Resting stays false for them.
            if (secs <= .05f) return;

            // The rest is shown as a harmful timed status, which Resting then detects through On.
            TimedStatus.Show("Rest." + n.Def.Id, GemCatalog.Name(n.Def), L.Id("ravens.rest", "The skill rests before it can be used again."), GemArt.StatusKey(n.Def), secs, true);
        }

        /// <summary>The aimed point: where the sight meets a solid within reach, else the ground
        /// at reach in the aimed direction.</summary>
        public static Vector3 AimPoint(Player p, float reach, out bool hit)
        {
            // The camera is used only for the local player. Other players aim from their eye along
            // their look direction.
            var cam = GameCamera.instance;
            var eye = ((Character)p).GetEyePoint();
            var dir = cam != null && p == Player.m_localPlayer ? cam.transform.forward : p.GetLookDir();
            var from = cam != null && p == Player.m_localPlayer ? cam.transform.position : eye;

            // The sight runs from the camera parked behind the head along its own forward direction,
            // not from the aiming eye along the look direction: the player aims from the camera.
            // Thrown from the eye, the look skims inches above
            // a low lip the camera is already over, dips below it just past, and lands on the floor
            // behind it.
            var shown = cam != null ? Vector3.Distance(from, eye) : 0f;
            // The ray is lengthened by the camera-to-eye distance so that reach is still measured
            // from the eye. For example, with reach 14 and a camera 4 m behind the eye, the ray
            // runs 18 m.
            hit = false;
            // A hit is accepted only within reach plus .5 m of the eye. In the example above, a
            // wall 15 m from the eye is rejected and the ground fallback is used.
            if (Physics.Raycast(from, dir, out var cast, reach + shown, RecallThrow.Solids, QueryTriggerInteraction.Ignore)
                && Vector3.Distance(eye, cast.point) <= reach + .5f)
            {
                hit = true;
                return cast.point;
            }
            // The fallback goes level in the aimed direction. When looking straight up or down,
            // the horizontal part vanishes and the player's facing is used instead.
            var flat = dir; flat.y = 0;
            if (flat.sqrMagnitude < .0001f) flat = p.transform.forward;
            flat.Normalize();
            // Searches for the floor from a point 2 m above the spot at full reach ahead of the
            // player, so uneven ground still gives a landing point.
            return Floor.Under(p.transform.position + flat * reach + Vector3.up * 2f, 4f, 12f);
        }

        /// <summary>
        /// Picks the nearest enemy within the given half-angle of the aim. Nearness and angle are
        /// measured from the eye to the enemy's centre, while the candidates come from a search
        /// around the player's feet. Returns null when none qualify.
        /// </summary>
        public static Character Cone(Player p, float range, float degrees)
        {
            var cam = GameCamera.instance;
            var look = cam != null && p == Player.m_localPlayer ? cam.transform.forward : p.GetLookDir();
            Character best = null;
            var dist = float.MaxValue;
            foreach (var c in GemRuntime.EnemiesNear(p.transform.position, range, p))
            {
                var to = c.GetCenterPoint() - p.GetEyePoint();
                // The comparison uses squared distances; an enemy at exactly the best distance so
                // far does not replace it, so ties keep the first found.
                if (Vector3.Angle(look, to) > degrees || to.sqrMagnitude >= dist) continue;
                dist = to.sqrMagnitude; best = c;
            }
            return best;
        }

        // The weapon each technique is shown with.
        public static string[] ShowGear(GemDef d)
        {
            // These are item prefab names. The spells and the aura have no showcase weapon and get
            // null.
            switch (d?.Id)
            {
                case Flight: return new[] { "SwordIron" };
                case Step:   return new[] { "StaffLightning" };
                case Glide:  return new[] { "StaffIceShards" };
                case Updraft: return new[] { "BowFineWood" };
                case Dive: return new[] { "SledgeIron" };
                case Rush: return new[] { "Torch" };
                case Swap: return new[] { "StaffSkeleton" };
                case Grapnel: return new[] { "CrossbowArbalest" };
                default: return null;
            }
        }

        /// <summary>Starts showing a technique; beside the meta gem, its release is tested.</summary>
        public static void ShowBegin(Player p, string id, bool withGem)
        {
            // Release is tested only beside the meta gem and only for the six held techniques
            // listed in MoveIds. Dive and Grapnel never set this flag.
            MovementSkills.TestRelease = withGem && (id == Flight || id == Step || id == Glide
                                                     || id == Updraft || id == Rush || id == Swap);
            if (withGem && id == Swap && p != null) MovementSkills.TestMinion(p); // meta test has a minion to swap with
        }

        public static void ShowEnd()
        {
            // Clears both test flags so that a later ordinary use is not handled as a test; call
            // it once each showcase ends.
            MovementSkills.TestRelease = false;
            GemTechniques.TestHold = false;
        }
    }
}
