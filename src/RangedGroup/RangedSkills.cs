/*
 * Defines eleven ranged and sceptre techniques as gem definitions and gives the rest of the mod
 * one place to read them. Values come from the gem's rank and from the current run's stats, scoped
 * by the gem's chips. Techniques register alternative attacks through Make, which records one
 * provider per technique id and an optional animation pace. The attack-swing postfix later reads
 * that pace back through the provider that made the current attack. When ObjectDB wakes, the bow,
 * crossbow, bomb and sceptre classes register themselves. Launch, Enemies and the vector helpers
 * serve the projectiles and area checks those classes run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using PassiveTree.Gems;

namespace PassiveTree.RangedGroup
{
    using Node = PassiveTree.Gems.Node;
    public static class RangedSkills
    {
        /// <summary>
        /// Technique ids: each one keys its GemDef in OwnGems and its entry in providers, and Is
        /// and IdOf compare attacks against them.
        /// </summary>
        public const string Barrage = "tech-barrage";
        public const string SporeArrow = "tech-spore-arrow";
        public const string EscapeShot = "tech-escape-shot";
        public const string ScatterBolt = "tech-scatter-bolt";
        public const string ApRounds = "tech-ap-rounds";
        public const string PitchGrenade = "tech-pitch-grenade";
        public const string ClusterCharge = "tech-cluster-charge";
        public const string FlashPowder = "tech-flash-powder";
        public const string CookedFuse = "tech-cooked-fuse";
        public const string HallowedGround = "tech-hallowed-ground";
        public const string WarBanner = "tech-war-banner";

        /// <summary>
        /// Lists the same eleven ids in the order OwnGems yields them.
        /// </summary>
        public static readonly string[] All = new[] {
            Barrage, SporeArrow, EscapeShot, ScatterBolt, ApRounds, PitchGrenade,
            ClusterCharge, FlashPowder, CookedFuse, HallowedGround, WarBanner };
        /// <summary>
        /// One provider per technique id, filled only by Make; IdOf and Is recognise an attack only
        /// when its gem id is a key here.
        /// </summary>
        private static readonly Dictionary<string, AltAttacks.Provider> providers = new Dictionary<string, AltAttacks.Provider>();
        /// <summary>
        /// Animation multiplier per provider, stored only when it differs from 1; read by the Pace
        /// postfix.
        /// </summary>
        private static readonly Dictionary<AltAttacks.Provider, float> pace = new Dictionary<AltAttacks.Provider, float>();
        /// <summary>
        /// Scratch list that Enemies reuses; it is cleared before and after each use so it holds no
        /// characters between calls.
        /// </summary>
        private static readonly List<Character> near = new List<Character>();
        public static int KeyPresses;

        /// <summary>Clears the state the techniques keep.</summary>
        public static void ClearAll()
        {
            // Neither providers nor pace is touched, so registered alternative attacks and their
            // pacing survive a clear.
            SceptreSkills.ClearAll();
            PitchPatch.ClearAll();
        }


        // === definitions ======================================================

        static GemDef Tech(string id, string name, ActionSlot slot, string weapons, Tag tags,
            Subject[] chips, string glyph, string text, float weaponDamage, Mod[] grants, Mod[] own)
        {
            // Role always starts as Technique; a caller can overwrite it afterwards, as Hallowed
            // Ground does. Null grants or own mods become empty arrays, so later code can iterate
            // them without null checks.
            return new GemDef
            {
                Id = id, Name = name, Role = Role.Technique, Replaces = slot, Weapons = weapons, Tags = tags,
                Chips = chips, Glyph = glyph, Text = text, WeaponDamage = weaponDamage,
                Grants = grants ?? new Mod[0], Own = own ?? new Mod[0]
            };
        }

        static Mod Inc(Stat s, float v, params Subject[] over)
        {
            // Overs is null rather than an empty array when no subjects are passed:
            // Inc(Stat.RangePct, 0.5f) gets null, while Inc(Stat.CritChance, 0.25f,
            // Subject.Repeated) gets a one-subject array.
            return new Mod(s, v) { Form = Form.Inc, Overs = over.Length > 0 ? over : null };
        }

        static Mod Flat(Stat s, float v, params Subject[] over)
        {
            // Same as Inc, but the mod's form is Flat.
            return new Mod(s, v) { Form = Form.Flat, Overs = over.Length > 0 ? over : null };
        }

        /// <summary>Marks the named parameters of a gem as fixed.</summary>
        static GemDef Fix(GemDef d, params string[] names)
        {
            // Mutates the definition it is given and returns that same object, so the fluent chain
            // after Fix keeps working on it.
            foreach (string c in names) d.Fixed.Add(c);
            return d;
        }

        internal static IEnumerable<GemDef> OwnGems()
        {
            // Yields lazily, so every enumeration builds fresh GemDef objects. Each entry is built
            // with Tech, gets named parameters from Num at their seed values, and has the listed
            // names marked fixed by Fix. The {name} placeholders in the card text match those
            // parameter names. Barrage defines no stamina parameter and does not call PaysOwn.
            yield return Fix(Tech(Barrage, "Barrage", ActionSlot.Attack, "Bows",
                Tag.Damage | Tag.Hit | Tag.Projectile | Tag.Ailment | Tag.Physical | Tag.Ethereal,
                new[] { Subject.Bows, Subject.Projectile, Subject.Arrow },
                "v2:weapon-bows", "A drawn shot looses {arrows} arrows one after another along the same aim, {interval} s apart. The first is the real arrow; the rest are ethereal - no extra ammunition. Additional projectiles join the line instead of fanning out.", 1.0f,
                new[] { GemCatalog.Flag(Stat.GhostVolley, Subject.Bows) },
                new[] { Flat(Stat.ExtraProjectiles, 1), Inc(Stat.CritChance, 0.25f, Subject.Repeated) })
                .Num("arrows", 4, false).Num("interval", 0.12f, false), "arrows", "interval")
                .OwnEtherealVolley();

            // Every parameter Spore Arrow defines, including stamina, is in the fixed list;
            // PaysOwn names the stamina parameter as its cost.
            yield return Fix(Tech(SporeArrow, "Spore Arrow", ActionSlot.AltAttack, "Bows",
                Tag.Damage | Tag.Hit | Tag.Area | Tag.Projectile | Tag.Duration | Tag.Ailment | Tag.Poison,
                new[] { Subject.Bows, Subject.Spore, Subject.Area }, "v2:poison", "A quick shot at {draw} draw. Where the arrow lands {pods} spore pods scatter; a pod bursts when an enemy comes within {trigger} m of it, dealing {pod} of the arrow's damage as its kinds of damage to enemies within {radius} m. Pods stand {life} s.", 0.5f, null,
                new[] { Flat(Stat.ExtraPieces, 1), Inc(Stat.AilmentBuildPct, 0.3f, Subject.Poisoning) })
                .Num("draw", 0.6f, true).Num("pods", 3, false).Num("trigger", 1.5f, false).Num("pod", 0.4f, true).Num("radius", 2, false).Num("life", 10, false).Num("stamina", 10, false),
                "draw", "pods", "trigger", "pod", "radius", "life", "stamina")
                .PaysOwn("stamina");

            // Escape Shot fixes all four of its parameters and pays in its own stamina.
            yield return Fix(Tech(EscapeShot, "Escape Shot", ActionSlot.AltAttack, "Bows",
                Tag.Damage | Tag.Hit | Tag.Projectile | Tag.Ailment | Tag.Cold | Tag.Physical | Tag.Movement,
                new[] { Subject.Bows }, "v2:cold", "Hops you {hop} m back and looses a quick undrawn shot from the top of the hop. The arrow flies at {speed} of the bow's speed and chills what it hits: cold build-up worth {chill} of its damage.", 0.7f, null,
                new[] { Inc(Stat.AilmentBuildPct, 0.3f, Subject.Chill), Inc(Stat.RangePct, 0.5f) })
                .Num("hop", 4, false).Num("speed", 0.7f, true).Num("chill", 0.6f, true).Num("stamina", 12, false),
                "hop", "speed", "chill", "stamina")
                .PaysOwn("stamina");

            // Scatter Bolt both pays its own stamina and calls OwnEtherealVolley, which Barrage
            // also calls; the two are the only gems that grant GhostVolley.
            yield return Fix(Tech(ScatterBolt, "Scatter Bolt", ActionSlot.Attack, "Crossbows",
                Tag.Damage | Tag.Hit | Tag.Projectile | Tag.Ailment | Tag.Physical | Tag.Ethereal,
                new[] { Subject.Crossbows, Subject.Projectile, Subject.Bolt, Subject.VsNear },
                "v2:weapon-crossbows", "The shot bursts at the muzzle: the bolt flies on and {fragments} ethereal fragments spread in a {cone} degree cone, nearly straight over {range} m, then falling. A fragment loses damage with distance, down to {far} at the end of its flight; within {near} m it builds more stagger.", 1.0f,
                new[] { GemCatalog.Flag(Stat.GhostVolley, Subject.Crossbows) },
                new[] { Flat(Stat.ExtraProjectiles, 2), Inc(Stat.AilmentBuildPct, 0.5f, Subject.Staggering) })
                .Num("fragments", 5, false).Num("cone", 25, false).Num("range", 20, false).Num("far", 0.4f, true).Num("near", 5, false).Num("stamina", 12, false),
                "fragments", "cone", "range", "far", "near", "stamina")
                .PaysOwn("stamina").OwnEtherealVolley();

            // Only bolts, pace and stamina are fixed here; break is defined but left out of the
            // fixed list.
            yield return Fix(Tech(ApRounds, "Armour-Piercing Rounds", ActionSlot.Attack, "Crossbows",
                Tag.Damage | Tag.Hit | Tag.Projectile | Tag.Ailment | Tag.Physical,
                new[] { Subject.Crossbows, Subject.Bolt }, "v2:armour-break", "One reload loads light bolts: +{bolts} loaded bolts, fired {pace} faster. Every bolt pierces all enemies on its line and builds armour break worth {break} of its piercing damage.", 0.45f,
                new[] { Flat(Stat.LoadedBolts, 2, Subject.Crossbows), Inc(Stat.FireRatePct, 0.3f, Subject.Crossbows), Flat(Stat.ProjectilePierce, 9, Subject.Crossbows) },
                new[] { Flat(Stat.LoadedBolts, 1), Inc(Stat.AilmentBuildPct, 0.4f, Subject.Corrosion) })
                .Num("bolts", 2, false).Num("pace", 0.3f, true).Num("break", 0.6f, true).Num("stamina", 6, false),
                "bolts", "pace", "stamina")
                .PaysOwn("stamina");

            // The speed parameter appears in no placeholder of the card text, but it is still
            // fixed.
            yield return Fix(Tech(PitchGrenade, "Pitch Grenade", ActionSlot.AltAttack, "Crossbows",
                Tag.Damage | Tag.Area | Tag.Projectile | Tag.Duration | Tag.Ailment | Tag.Fire,
                new[] { Subject.Crossbows, Subject.GroundEffect, Subject.Area }, "v2:ground-burning", "Lobs a flask of pitch from the crossbow arm, no bolt spent. Where it lands a tar patch of {radius} m lies for {seconds} s and tars the enemies in it, slowing them. Any fire reaching the patch ignites it: burning ground for {burn} s, fire per second worth {share} of the flask's damage.", 0.4f, null,
                new[] { Inc(Stat.EffectDurationPct, 0.4f, Subject.GroundEffect), Inc(Stat.EffectDurationPct, 0.5f, Subject.Burning) })
                .Num("radius", 3, false).Num("seconds", 8, false).Num("burn", 4, false).Num("share", 0.5f, true).Num("speed", 14, false).Num("stamina", 20, false),
                "radius", "seconds", "burn", "share", "speed", "stamina")
                .PaysOwn("stamina");

            // Cluster Charge has no stamina parameter and no PaysOwn call, unlike the
            // stamina-paying techniques.
            yield return Fix(Tech(ClusterCharge, "Cluster Charge", ActionSlot.Attack, "Bombs",
                Tag.Damage | Tag.Hit | Tag.Area | Tag.Projectile | Tag.Ailment,
                new[] { Subject.Bombs, Subject.BombShot, Subject.Area }, "v2:bombs", "Your thrown bomb cracks open where it first lands: it bursts as itself and {bomblets} bomblets scatter {scatter} m around, each bursting with the bomb's own explosion for {share} of the weapon's damage over {area} of its radius.", 0.7f, null,
                new[] { Flat(Stat.ExtraPieces, 1), Inc(Stat.AreaPct, 0.3f, Subject.BombShot) })
                .Num("bomblets", 4, false).Num("scatter", 3.5f, false).Num("share", 0.3f, true).Num("area", 0.4f, true),
                "bomblets", "scatter", "share", "area");

            // Of Flash Powder's parameters, stagger is left out of the fixed list. The chain ends
            // with Levels(), which War Banner also calls.
            yield return Fix(Tech(FlashPowder, "Flash Powder", ActionSlot.AltAttack, "Bombs",
                Tag.Area | Tag.Projectile | Tag.Duration | Tag.Ailment | Tag.Knockback,
                new[] { Subject.Bombs, Subject.Area }, "v2:stagger", "Throws a flash charge: no bomb spent, stamina only. Enemies within {radius} m of the flash lose their target for {seconds} s and take stagger build-up worth {stagger} of their stagger limit. Bosses blink and carry on.", 1.0f, null,
                new[] { Inc(Stat.EffectDurationPct, 0.3f), Inc(Stat.AilmentBuildPct, 0.5f, Subject.Staggering) })
                .Num("radius", 5, false).Num("seconds", 3, false).Num("stagger", 0.35f, true).Num("speed", 12, false).Num("stamina", 15, false),
                "radius", "seconds", "speed", "stamina")
                .PaysOwn("stamina").Levels();

            // The self-damage share is added through Drawback instead of Num and is not in the
            // fixed list.
            yield return Fix(Tech(CookedFuse, "Cooked Fuse", ActionSlot.Attack, "Bombs",
                Tag.Damage | Tag.Hit | Tag.Area | Tag.Projectile | Tag.Duration | Tag.Ailment | Tag.Channeling,
                new[] { Subject.Bombs, Subject.Channeling }, "v2:torch", "While held, the bomb cooks in your hand: every {step} s held gives it {bonus} more damage, up to {max} more. The thrown bomb bursts on contact and never bounces. Held past {cap} s it goes off in your hand - the blast hurts you for {self} of its damage and no ally.", 1.0f, null,
                new[] { Inc(Stat.EffectDurationPct, 0.33f, Subject.Channeling), Flat(Stat.StunChance, 0.15f) })
                .Num("step", 0.5f, false).Num("bonus", 0.15f, true).Num("max", 0.9f, true).Num("cap", 3, false).Drawback("self", 0.5f, true),
                "step", "bonus", "max", "cap");

            // Held in a local because its fields are set after Fix returns, and the lambdas below
            // capture this same instance.
            GemDef hallowed = Fix(Tech(HallowedGround, "Hallowed Ground", ActionSlot.AltAttack, "Sceptres",
                Tag.Damage | Tag.Hit | Tag.Area | Tag.Duration | Tag.Lightning | Tag.Fire | Tag.Heal | Tag.Spell,
                new[] { Subject.Scepters, Subject.GroundEffect, Subject.Healing, Subject.Periodic },
                "v2:healing", "Smites the ground: a hallowed disc of {radius} m for {seconds} s. Every second allies inside regain {regen} health and enemies inside take {share} of the sceptre's elemental damage as a spell. Costs {eitr} eitr. Beside a meta gem it is triggered instead, with any weapon: the disc takes that weapon's elemental damage, and the meta gem reserves its eitr.", 1.0f, null,
                new[] { Inc(Stat.EffectDurationPct, 0.4f, Subject.GroundEffect), Inc(Stat.AreaPct, 0.3f) })
                .Num("radius", 4, false).Num("seconds", 6, false).Num("eitr", 12, false).Num("regen", 2, false).Num("share", 0.5f, true),
                "radius", "seconds", "eitr", "regen")
                .PaidIn("eitr");
            // Overwrites the Technique role that Tech assigned.
            hallowed.Role = Role.Effect;
            hallowed.ByRows = true;
            // Ignores its node argument and always returns the gem's eitr parameter through P; at
            // the seed value that is 12.
            hallowed.CostOf = n => hallowed.P("eitr");
            // The only condition for the triggered spell is a caster that exists and is not dead.
            hallowed.SpellCanRun = (n, ev, me) => me != null && !me.IsDead();
            // Passes the triggering event's weapon on, not a sceptre looked up here.
            hallowed.SpellRun = (n, ev, me) => SceptreSkills.Triggered(me, ev.Weapon);
            yield return hallowed;

            // The per-valour bonus is added in its own Num call and is not in the fixed list.
            yield return Fix(Tech(WarBanner, "War Banner", ActionSlot.HotbarKey, "Sceptres",
                Tag.Area | Tag.Duration | Tag.BuffAura,
                new[] { Subject.Scepters, Subject.Construct, Subject.Aura }, "v2:auras", "Sceptre hits fill valour, up to {max}. The skill plants a war banner for {seconds} s: allies within {radius} m of it have {per} increased attack damage for every point of valour spent.", 1.0f, null,
                new[] { Inc(Stat.AreaPct, 0.3f, Subject.Aura), Inc(Stat.EffectDurationPct, 0.4f, Subject.Construct) })
                .Num("max", 10, false).Num("seconds", 10, false).Num("radius", 8, false).Num("pulse", 2, false).Num("stamina", 10, false)
                .Num("per", 0.03f, true),
                "max", "seconds", "radius", "pulse", "stamina")
                .PaysOwn("stamina").Levels();
        }


        // === how the skills read the run ======================================

        public static StatSet S { get { return Progress.Current?.Stats; } }

        /// <summary>
        /// False for null and for any character other than the local player.
        /// </summary>
        public static bool Local(Character c) { return c != null && c == Player.m_localPlayer; }
        public static bool On(string id) { return GemTechniques.On(id); }

        /// <summary>
        /// Returns the first working node whose definition has this id. It returns null when there
        /// is no scheme, no local player, or no working node with that id.
        /// </summary>
        public static Node NodeOf(string id)
        {
            Scheme s = GemPlayer.Scheme;
            if (s == null || Player.m_localPlayer == null) return null;
            foreach (Node n in s.Nodes.Values) if (n.Works && n.Def.Id == id) return n;
            return null;
        }

        /// <summary>A gem's parameter at rank 1, the seed value.</summary>
        public static float Base(string id, string param)
        {
            // Returns 0 for an id the catalog does not know.
            return GemCatalog.Find(id)?.P(param) ?? 0f;
        }

        /// <summary>A gem's parameter, rank-scaled.</summary>
        public static float Val(string id, string param)
        {
            // An unknown id gives 0. A gem with no working node in the scheme falls back to rank
            // 1, so the value is still defined when the gem is not slotted.
            GemDef d = GemCatalog.Find(id);
            if (d == null) return 0f;
            Node n = NodeOf(id);
            return GemCatalog.Value(d, param, n != null ? n.Rank : 1);
        }

        /// <summary>The subjects a skill's hits are scoped by: its gem's chips, any extra ones, and what its
        /// reach adds.</summary>
        public static Subjects Scope(string id, params Subject[] more)
        {
            GemDef d = GemCatalog.Find(id);
            // An unknown id starts from an empty subject set, but the extra subjects are still
            // added.
            Subjects sc = Subjects.Of(d != null ? d.Chips : new Subject[0]);
            foreach (Subject s in more) sc.Add(s);
            SkillReach.AddChips(ref sc, d);
            return sc;
        }

        /// <summary>Lift from own-gem and support mods: (1 + Inc).</summary>
        public static float IncOf(string id, Stat stat, params Subject[] more)
        {
            StatSet s = S;
            if (s == null) return 1f;
            // With no run, the lift is 1. Otherwise it is clamped at 0.1: a summed stat of +0.3
            // gives 1.3, and -0.95 gives 0.05, which becomes 0.1.
            return Mathf.Max(0.1f, 1f + s.Get(stat, Scope(id, more)));
        }

        /// <summary>A discrete count: whole copies from the flat stat plus the overflow of the chance stat.</summary>
        public static int CountOf(string id, Stat flat, Stat chance, params Subject[] more)
        {
            StatSet s = S;
            if (s == null) return 0;
            // Extra projectiles only count on a technique that shoots.
            if (flat == Stat.ExtraProjectiles && !SkillReach.Shoots(GemCatalog.Find(id))) return 0;
            // Both parts are read under the same scope: whole copies from the flat stat, plus the
            // overflow from the chance stat. With no run, the count is 0.
            return Discrete.Count(s.Get(flat, Scope(id, more))) + ProjectileMods.Overflow(s.Get(chance, Scope(id, more)));
        }

        public static int PiecesOf(string id)
        {
            StatSet s = S;
            // Only the flat ExtraPieces stat is counted; with no run, the result is 0.
            return s != null ? Discrete.Count(s.Get(Stat.ExtraPieces, Scope(id))) : 0;
        }

        /// <summary>A skill's own seconds, scaled by its rank and by effect duration.</summary>
        public static float Seconds(string id, string param, params Subject[] more)
        {
            Player me = Player.m_localPlayer; StatSet s = S;
            // The rank-scaled value is multiplied by SkillReach's duration factor. That factor is
            // fed EffectDurationPct read under the slotted form of the scope, or 0 when there is
            // no run.
            return Val(id, param) * SkillReach.DurationFactor(GemCatalog.Find(id), me, s != null ? s.Get(Stat.EffectDurationPct, Scope(id, more).Slotted()) : 0f);
        }

        /// <summary>A skill's radius, scaled by its rank and by the square root of its area factor.</summary>
        public static float Radius(string id, string param, params Subject[] more)
        {
            float area = SkillReach.AreaFactor(GemCatalog.Find(id), S, Scope(id, more));
            // The area factor is clamped at 0.1 and then square-rooted, so area grows with the
            // radius squared. For example, a radius of 4 with an area factor of 1.44 becomes 4 ×
            // 1.2 = 4.8.
            return Val(id, param) * Mathf.Sqrt(Mathf.Max(0.1f, area));
        }

        /// <summary>The radius a skill's card shows, and what kind of radius it is.</summary>
        internal static bool CardRadius(string id, out float r, out RadiusKind kind)
        {
            // Only five techniques have a card radius; any other id returns false with r = 0 and
            // kind Auto. War Banner alone scopes its radius by Aura instead of Area.
            r = 0f; kind = RadiusKind.Auto;
            if (id == SporeArrow) { r = Radius(id, "radius", Subject.Area); kind = RadiusKind.Blast; }
            else if (id == FlashPowder) { r = Radius(id, "radius", Subject.Area); kind = RadiusKind.Blast; }
            else if (id == PitchGrenade) { r = Radius(id, "radius", Subject.Area); kind = RadiusKind.Zone; }
            else if (id == HallowedGround) { r = Radius(id, "radius", Subject.Area); kind = RadiusKind.Zone; }
            else if (id == WarBanner) { r = Radius(id, "radius", Subject.Aura); kind = RadiusKind.Aura; }
            else return false;
            return true;
        }

        /// <summary>A weapon's kind, from its affixes.</summary>
        public static WeaponKind KindOf(ItemDrop.ItemData it)
        {
            // Items without shared data count as WeaponKind.None.
            if (it?.m_shared != null) return WeaponAffixes.For(it).Kind;
            return WeaponKind.None;
        }

        public static bool IsBow(ItemDrop.ItemData it)
        {
            // Needs both a drawn-bow attack and the Bows kind from affixes; an item with only one
            // of the two is not a bow.
            return it?.m_shared?.m_attack != null && it.m_shared.m_attack.m_bowDraw && KindOf(it) == WeaponKind.Bows;
        }

        public static bool IsCrossbow(ItemDrop.ItemData it)
        {
            return CrossbowMagazine.Is(it);
        }

        /// <summary>
        /// Needs a primary attack that consumes the item and the Bombs kind from affixes.
        /// </summary>
        public static bool IsBomb(ItemDrop.ItemData it)
        {
            // A consumable the player throws: a bomb.
            return it?.m_shared?.m_attack != null && it.m_shared.m_attack.m_consumeItem && KindOf(it) == WeaponKind.Bombs;
        }

        public static bool IsSceptre(ItemDrop.ItemData it)
        {
            // Unlike KindOf, this reads the affixes with an extra false argument.
            return it?.m_shared != null && WeaponAffixes.For(it, false).Kind == WeaponKind.Scepters;
        }


        // === alt attacks ======================================================

        public static AltAttacks.Provider Provider(string id)
        {
            // Returns null for a technique that has not gone through Make.
            providers.TryGetValue(id, out AltAttacks.Provider p);
            return p;
        }

        internal static AltAttacks.Provider Make(string id, Func<ItemDrop.ItemData, bool> weapon,
            bool primary, Func<ItemDrop.ItemData, Attack, Attack> make, float animPace = 1f)
        {
            // Make is idempotent per id: a second call returns the first provider and ignores its
            // new weapon filter, factory and pace.
            if (providers.TryGetValue(id, out AltAttacks.Provider p)) return p;
            GemDef d = GemCatalog.Find(id);
            // Applies checks at every call that the gem is on and that the weapon fits. Name looks
            // up the gem's name each time it is called.
            p = new AltAttacks.Provider
            {
                Id = "gem:" + id,
                GemId = id,
                Primary = primary,
                Applies = (it, s) => On(id) && weapon(it),
                Make = make,
                Name = () => GemCatalog.Name(d)
            };
            providers[id] = p;
            // Pace is recorded only when it differs from 1, so unpaced providers leave the swing
            // factor as it is.
            if (animPace != 1f) pace[p] = animPace;
            AltAttacks.Add(p, true);
            return p;
        }

        public static bool Is(Attack a, string id)
        {
            // Both the id must be registered here and the attack's provider must carry that gem
            // id; an attack from an unregistered provider is false.
            return a != null && providers.ContainsKey(id) && AltAttacks.MadeBy(a)?.GemId == id;
        }

        public static string IdOf(Attack a)
        {
            AltAttacks.Provider p = AltAttacks.MadeBy(a);
            // Returns null when the provider has no gem id or its gem id was not registered
            // through Make.
            return p != null && p.GemId != null && providers.ContainsKey(p.GemId) ? p.GemId : null;
        }

        public static string OnWeapon(ItemDrop.ItemData it, bool secondary)
        {
            // Reads the secondary attack when asked, otherwise the primary; a null item gives
            // null.
            return IdOf(secondary ? it?.m_shared?.m_secondaryAttack : it?.m_shared?.m_attack);
        }


        // === projectiles ======================================================

        /// <summary>Launches a technique's projectile, marked as a continuation that leaves no pickup.</summary>
        public static Projectile Launch(GameObject prefab, Player owner, Vector3 at, Vector3 vel,
            HitData hd, ItemDrop.ItemData weapon, ItemDrop.ItemData ammo, float noise, RangedLook.Kind look)
        {
            // A null prefab or owner, or a speed below 0.1, returns null before anything is
            // instantiated.
            if (prefab == null || owner == null || vel.sqrMagnitude < 0.01f) return null;
            GameObject o = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(vel.normalized));
            Projectile p = o.GetComponent<Projectile>();
            // An object without a Projectile component is removed through ZNetScene, and nothing
            // is returned.
            if (p == null) { ZNetScene.instance?.Destroy(o); return null; }
            // Marks the projectile as a continuation that leaves no pickup, as the summary
            // describes.
            ProjMods pm = o.AddComponent<ProjMods>(); pm.Continuation = true; pm.NoReturn = true;
            // No item is respawned where it hits, before and after setup.
            p.m_respawnItemOnHit = false; p.m_spawnItem = null;
            p.Setup(owner, vel, noise, hd, weapon, ammo);
            p.m_respawnItemOnHit = false; p.m_spawnItem = null;
            // Where it left from: the flight distance is measured from here.
            p.m_haveStartPoint = false; p.m_startPoint = at;
            // Auto leaves the projectile's look unmarked.
            if (look != RangedLook.Kind.None) RangedLook.Mark(p, look);
            return p;
        }

        public static Vector3 Muzzle(Character c)
        {
            // The launch point sits 0.35 above the centre point and 0.8 ahead along the look
            // direction.
            return c.GetCenterPoint() + Vector3.up * 0.35f + c.GetLookDir() * 0.8f;
        }

        public static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // Drops the vertical part and normalises what is left. For example, (3, 1, 4) becomes
            // (0.6, 0, 0.8), while a vector such as (0, 5, 0) has no horizontal part and falls
            // back to forward.
            return v.sqrMagnitude < 0.0001f ? Vector3.forward : v.normalized;
        }

        public static List<Character> Enemies(Player p, Vector3 at, float radius)
        {
            // Returns a new list on every call. Hostile players are excluded, and a null player
            // gives an empty list.
            List<Character> list = new List<Character>();
            if (p == null) return list;
            near.Clear();
            AreaReach.InRange(at, radius, near);
            foreach (Character c in near)
                if (HitBuilder.Hostile(p, c) && !c.IsPlayer()) list.Add(c);
            near.Clear();
            return list;
        }

        public static GameObject RightHandModel(Player p)
        {
            // Null when the player or their visual equipment is missing.
            return p?.m_visEquipment != null ? p.m_visEquipment.m_rightItemInstance : null;
        }

        // === wiring ===========================================================

        /// <summary>Registers the bow, crossbow, bomb and sceptre techniques when ObjectDB wakes.</summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class Hook
        {
            /// <summary>
            /// Low priority makes this postfix run after normal-priority postfixes on
            /// ObjectDB.Awake.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Postfix()
            {
                BowSkills.Register();
                CrossbowSkills.Register();
                BombSkills.Register();
                SceptreSkills.Register();
            }
        }

        /// <summary>Paces an attack by the cadence it was made with.</summary>
        [HarmonyPatch(typeof(Effects), "SwingFactor")]
        private static class Pace
        {
            /// <summary>
            /// Scales the swing factor only for attacks whose provider has a stored pace. For
            /// example, a pace of 0.8 turns a result of 1.25 into 1.0, while other attacks keep
            /// their result.
            /// </summary>
            private static void Postfix(Player p, ref float __result)
            {
                Attack a = p?.m_currentAttack;
                if (a == null) return;
                AltAttacks.Provider pr = AltAttacks.MadeBy(a);
                if (pr != null && pace.TryGetValue(pr, out float f)) __result *= f;
            }
        }

        // === player keys ======================================================

        internal static readonly Dictionary<string, Func<Player, ItemDrop.ItemData, bool>> keyPress =
            new Dictionary<string, Func<Player, ItemDrop.ItemData, bool>>();
    }
}
