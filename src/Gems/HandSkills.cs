/*
 * Defines seven techniques for hand-held gear as gem definitions, each built through Gem and Row,
 * with some given costs and press and applies hooks afterwards. Shared helpers classify the held
 * weapon and build alt-attack providers that apply only while their gem is on. Others derive
 * areas, ranges and repeat counts from the current stat set, which may be null. Cone gathers
 * hostile characters in a flat cone with clear line through two static scratch lists, while Aim,
 * Hand, Held and Tip find where effects start. Run equips a test kit, places gems, adds a session
 * stamina affix, spawns dummies and leaves a coroutine to retry equipping.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems
{
    // The hand skills: gem definitions for fists, shields, torches and
    // pickaxes, with the shared helpers they use for targeting, aim and the
    // item held in hand, and a dev kit to try them.
    public static class HandSkills
    {
        /// <summary>
        /// Gem ids are the keys GemCatalog.Find and the working-node scan match against, so
        /// changing one cuts a definition off from every lookup by that id.
        /// </summary>
        public const string StormFlurry = "tech-storm-flurry";
        public const string FinalPalm = "tech-final-palm";
        public const string ShieldWall = "tech-shield-wall";
        public const string Resonating = "tech-resonating-shield";
        public const string TorchBreath = "tech-torch-breath";
        public const string InfernalCry = "tech-infernal-cry";
        public const string RockSpikes = "tech-rock-spikes";
        public const string Gale = "tech-gale";

        /// <summary>
        /// The seven ids defined in OwnGems below. Gale is not among them; it is used here only as
        /// the fists kit's bag gem.
        /// </summary>
        public static readonly string[] All =
        {
            StormFlurry, FinalPalm, ShieldWall, Resonating, TorchBreath, InfernalCry, RockSpikes
        };

        /// <summary>
        /// Null whenever Progress.Current is null. Extra checks for that itself, while Area and
        /// Range pass it straight on to Blasts.
        /// </summary>
        internal static StatSet S => Progress.Current?.Stats;

        // ---------- The content --------------------------------------------

        // Each skill is one block of rows, in the editor's order.
        private static IEnumerable<GemDef> OwnGems()
        {
            // Rows built without a Form are Flat. Trailing subjects narrow a row to those
            // subjects, since Row sets Overs only when any are given.
            yield return Gem(StormFlurry, "Storm Flurry", ActionSlot.Attack, "Fists",
                Tag.Damage | Tag.Hit | Tag.Area | Tag.Ailment | Tag.Physical | Tag.Strike,
                new[] { Subject.Fists, Subject.PrimaryAttack }, "v2:fists",
                "Punches go on as they are, and every {flurry.every}th punch calls a storm " +
                "bolt from the sky onto the enemy it struck: a strike for {flurry.strike} of " +
                "the punch's damage to every enemy within {flurry.radius} m of it. Area " +
                "increases widen the bolt. Each additional strike calls one more bolt onto " +
                "another enemy nearby.",
                weaponDamage: 1f,
                Row(Stat.HitCadence, -1f),
                Row(Stat.AreaPct, 0.30f, Form.Inc, Subject.Strike));

            yield return Gem(FinalPalm, "Final Palm", ActionSlot.AltAttack, "Fists",
                Tag.Damage | Tag.Hit | Tag.Physical, new[] { Subject.Fists },
                "v2:fists",
                "A slow open palm: it executes an enemy left at or below {palm.execute} of " +
                "its maximum health (less against magic, rare and unique enemies, as every " +
                "execute). An execution gives the palm's stamina back.",
                weaponDamage: 0.9f,
                Row(Stat.Execute, 0.05f),
                Row(Stat.AttackSpeedPct, 0.25f, Form.Inc).After(Trigger.Kill, 2f));

            var wall = Gem(ShieldWall, "Shield Wall", ActionSlot.BlockAlt,
                "Shields", Tag.Damage | Tag.Area | Tag.Duration | Tag.Physical,
                new[] { Subject.BlockAlt, Subject.Construct, Subject.Area },
                "v2:block",
                "Slams the shield into the ground: an arc of {wall.count} earth segments " +
                "rises {wall.ahead} m in front of you and stands {wall.life} s, stopping " +
                "enemies and projectiles. A segment that breaks or crumbles bursts: blunt " +
                "damage equal to {wall.burst} of the shield's block power to enemies within " +
                "{wall.radius} m.",
                weaponDamage: 1f,
                Row(Stat.Limit, 1f, Form.Flat, Subject.EarthWall),
                Row(Stat.MaxHealthPct, 0.30f, Form.Inc));
            // The extra setup follows construction because Gem's initializer covers only the
            // shared fields. The delegates tie this gem's checks and presses to ShieldWallSkill.
            wall.PaysWeapon();
            wall.TechApplies = ShieldWallSkill.Applies;
            wall.ShieldHands = ShieldOps.Beside.Any;
            wall.TechPress = ShieldWallSkill.Press;
            yield return wall;

            var resonate = Gem(Resonating, "Resonating Shield", ActionSlot.Block,
                "Shields", Tag.Damage | Tag.Hit | Tag.Area | Tag.Knockback | Tag.Channeling,
                new[] { Subject.BlockAlt, Subject.Channeling }, "v2:block",
                "While held, the shield blocks and every {resonate.every} s rings out a " +
                "shockwave that strikes every enemy within {resonate.radius} m of you for " +
                "blunt damage equal to {resonate.damage} of its block power, building stagger " +
                "and pushing them away, for {resonate.stamina} stamina a pulse. You keep " +
                "blocking from the front the whole time.",
                weaponDamage: 1f,
                Row(Stat.AreaPct, 0.30f, Form.Inc),
                Row(Stat.KnockbackPct, 0.50f, Form.Inc));
            // Unlike the wall, which pays through the weapon, this gem pays its own tunable
            // "resonate.stamina", counted per pulse.
            resonate.PaysOwn("resonate.stamina", "pulse");
            resonate.TechApplies = ResonatingShield.Applies;
            resonate.ShieldHands = ShieldOps.Beside.Any;
            resonate.TechPress = ResonatingShield.Press;
            yield return resonate;

            // The chained PaysWeapon call returns the definition itself, so the yielded value is
            // the configured gem.
            yield return Gem(TorchBreath, "Torch Breath", ActionSlot.Attack, "Torches",
                Tag.Damage | Tag.Hit | Tag.Area | Tag.Ailment | Tag.Fire | Tag.Channeling,
                new[] { Subject.Torch, Subject.Channeling }, "v2:torch",
                "While held, the torch blows over its flame: a {firebreath.range} m cone of " +
                "fire in front of you deals the torch's damage every {firebreath.tick} s. It " +
                "costs the torch's attack stamina every second and burns its durability faster.",
                weaponDamage: 0.45f,
                Row(Stat.AilmentBuildPct, 0.30f, Form.Inc, Subject.Burning),
                Row(Stat.RangePct, 0.40f, Form.Inc))
                .PaysWeapon("firebreath.stamina", "second");

            var cry = Gem(InfernalCry, "Infernal Cry", ActionSlot.AltAttack, "Torches",
                Tag.Area | Tag.Duration | Tag.Fire, new[] { Subject.Torch, Subject.Area },
                "v2:torch",
                "A roar for {cry.stamina} stamina: enemies within {cry.radius} m are " +
                "<link=\"provoke\">provoked</link> for {cry.taunt} s. A provoked enemy that " +
                "dies within {cry.window} s explodes as Flame of the Fallen: {share} of its " +
                "maximum health as fire damage around it.",
                weaponDamage: 1f,
                Row(Stat.AreaPct, 0.30f, Form.Inc),
                Row(Stat.EffectDurationPct, 0.30f, Form.Inc));
            // Registers the "share" number that the {share} placeholder in the cry's text names.
            cry.Num("share", 0.06f, true).Levels();
            cry.PaysOwn("cry.stamina");
            // Fully qualified because the InfernalCry constant in this class hides the type of the
            // same name inside HandSkills.
            cry.TechApplies = PassiveTree.Gems.InfernalCry.Applies;
            cry.TechPress = PassiveTree.Gems.InfernalCry.Press;
            yield return cry;

            yield return Gem(RockSpikes, "Rock Spikes", ActionSlot.Attack, "Pickaxes",
                Tag.Damage | Tag.Hit | Tag.Area | Tag.Duration | Tag.Ailment | Tag.Physical,
                new[] { Subject.Pickaxes, Subject.Construct, Subject.Area },
                "v2:weapon-pickaxes",
                "Your weapon mines as before; a blow at a creature or at open ground also " +
                "drives a line of {spike.count} stone spikes forward. A rising spike strikes " +
                "enemies next to it for {spike.damage} of the blow's damage; the spikes " +
                "stand {spike.life} s as obstacles, and your blow on one shatters it for " +
                "{spike.shatter} of the blow's damage to enemies within {spike.radius} m. " +
                "Blows at rock and ore raise nothing.",
                weaponDamage: 1f,
                Row(Stat.Limit, 1f, Form.Flat, Subject.RockSpike),
                Row(Stat.AreaPct, 0.30f, Form.Inc));
        }

        // Shared construction for the gem definitions.
        private static GemDef Gem(string id, string name, ActionSlot slot,
            string weapons, Tag tags, Subject[] chips, string glyph, string text,
            float weaponDamage, params Mod[] own)
            => new GemDef
            {
                Id = id, Name = name, Role = Role.Technique, Replaces = slot,
                Weapons = weapons, Tags = tags, Chips = chips, Glyph = glyph,
                Text = text, WeaponDamage = weaponDamage, Own = own
            };

        // A row of the gem's own block.
        private static Mod Row(Stat s, float v, Form form = Form.Flat,
            params Subject[] extra)
            => new Mod(s, v) { Form = form, Overs = extra.Length != 0 ? extra : null };

        private static Mod After(this Mod m, Trigger t, float seconds)
        {
            // The gates array is assigned, not appended to.
            m.Gates = new[] { Gate.On(t, seconds) };
            return m;
        }

        /// <summary>
        /// Returns whatever GemCatalog.Find returns for an unknown id. Run treats a null here as
        /// "no gem".
        /// </summary>
        public static GemDef Def(string id) => GemCatalog.Find(id);

        // The working node that holds one's gem, on this client's scheme.
        public static Node Working(string id)
        {
            // No scheme yet gives null. Otherwise the first working node whose definition has the
            // id wins, in the dictionary's enumeration order.
            var s = GemPlayer.Scheme;
            if (s == null) return null;
            foreach (var n in s.Nodes.Values)
                if (n.Works && n.Def.Id == id) return n;
            return null;
        }

        /// <summary>
        /// Null item or missing shared data gives false. The affix kind is checked first, and
        /// Unarmed or BareHands decides at once. Any other kind still counts when the item trains
        /// the Unarmed skill.
        /// </summary>
        public static bool IsFists(ItemDrop.ItemData w)
        {
            if (w?.m_shared == null) return false;
            switch (WeaponAffixes.For(w).Kind)
            {
                case WeaponKind.Unarmed:
                case WeaponKind.BareHands:
                    return true;
            }
            return w.m_shared.m_skillType == Skills.SkillType.Unarmed;
        }

        /// <summary>
        /// Either the item type Torch or a Torch affix kind is enough.
        /// </summary>
        public static bool IsTorch(ItemDrop.ItemData w)
            => w?.m_shared != null && (w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch
                || WeaponAffixes.For(w).Kind == WeaponKind.Torch);

        /// <summary>
        /// Only the affix kind decides; the item type is not consulted.
        /// </summary>
        public static bool IsPickaxe(ItemDrop.ItemData w)
            => w?.m_shared != null && WeaponAffixes.For(w).Kind == WeaponKind.Pickaxes;

        /// <summary>
        /// Delegates to ShieldOps so shield detection lives in one place.
        /// </summary>
        public static bool IsShield(ItemDrop.ItemData w) => ShieldOps.IsShield(w);

        // One additional way onto one's own hand attack: an alt provider per
        // technique. It applies only while the gem is on and the weapon fits
        // and has an attack of its own to start from.
        public static AltAttacks.Provider Technique(string id, bool primary,
            Func<ItemDrop.ItemData, bool> weapon,
            Func<ItemDrop.ItemData, Attack, Attack> make)
            => new AltAttacks.Provider
            {
                Id = id, Primary = primary, GemId = id,
                Applies = (it, s) => GemTechniques.On(id) && weapon(it)
                    && (primary ? AltAttacks.OwnPrimary(it.m_shared)
                        : AltAttacks.Own(it.m_shared)) != null,
                Make = make,
                Name = () => GemCatalog.Name(Def(id))
            };

        /// <summary>
        /// False for a null attack or for one no provider made. True only when the making
        /// provider's Id equals the given id.
        /// </summary>
        public static bool Is(Attack a, string id)
            => a != null && AltAttacks.MadeBy(a)?.Id == id;

        // A copy with the attack's own projectile and spawn events removed and
        // every way of costing the weapon or the wielder unticked. The original
        // stays untouched; the copy is disposable.
        public static Attack Plain(Attack own)
        {
            // The own attack must not be null, since Clone is called on it directly.
            var a = own.Clone();
            a.m_attackProjectile = null;
            a.m_spawnOnTrigger = null;
            a.m_consumeItem = false;
            a.m_requiresReload = false;
            a.m_attackKillsSelf = false;
            a.m_selfDamage = 0;
            a.m_attackHealth = 0f;
            a.m_attackHealthPercentage = 0f;
            return a;
        }

        // A measure of reach of the gem's own: the basis widened by the chips
        // that widen the skill.
        public static float Area(float basis, params Subject[] chips)
            => basis * Blasts.AreaFactor(S, Subjects.Of(chips.Concat(new[] { Subject.Area }).ToArray()));

        /// <summary>
        /// Unlike Area, Range does not add Subject.Area to the chips. Area(4f, Subject.Strike)
        /// scales by the factor for {Strike, Area}, while Range(4f, Subject.Strike) uses {Strike}
        /// alone.
        /// </summary>
        public static float Range(float basis, params Subject[] chips)
            => basis * Blasts.RangeFactor(S, Subjects.Of(chips));

        // A count of repetitions: the stat for the given kind and chips,
        // floored.
        public static int Extra(Stat stat, Subject kind, params Subject[] chips)
        {
            // No stat set means no extra repetitions.
            var s = S;
            if (s == null) return 0;
            // The kind is appended to the chips before the lookup. The 0.0001 nudge keeps float
            // sums from flooring one short: a total of 2.99999 becomes 3.00009 and floors to 3,
            // not 2.
            return Mathf.FloorToInt(s.Get(stat,
                Subjects.Of(chips.Concat(new[] { kind }).ToArray()).Require(kind)) + 0.0001f);
        }

        // ---------- Targeting & aim ---------------------------------------

        // Hostile characters touching the circle around `origin`, inside a cone
        // of `angle` degrees around `dir` (flat) and in clear line, each with the
        // nearest point of their body.
        private static readonly List<Character> near = new List<Character>();
        /// <summary>
        /// Parallel to near, which Blasts.Touching fills. Index i here holds the nearest body point
        /// of near[i]. Both lists are static and reused by every call.
        /// </summary>
        private static readonly List<Vector3> nearPoint = new List<Vector3>();

        public static void Cone(Player me, Vector3 origin, Vector3 dir,
            float reach, float angle, List<(Character who, Vector3 point)> into)
        {
            // Cleared first so callers can reuse one list. A null caster leaves it empty.
            into.Clear();
            if (me == null) return;
            dir.y = 0f;
            // A direction that is vertical or zero once flattened falls back to the caster's
            // forward.
            if (dir.sqrMagnitude < 0.0001f) dir = me.transform.forward;
            dir.Normalize();
            Blasts.Touching(origin, reach, near, nearPoint);
            for (var i = 0; i < near.Count; i++)
            {
                // Null entries, the caster and non-hostile characters are skipped via
                // HitBuilder.Hostile.
                var c = near[i];
                if (c == null || c == me || !HitBuilder.Hostile(me, c)) continue;
                var to = nearPoint[i] - origin;
                to.y = 0f;
                // The tolerance is half the cone plus 8 degrees: a 60-degree cone accepts points
                // up to 38 degrees off. A point within 0.01 m of the origin skips both the angle
                // and line tests, so a body at the origin always counts.
                if (to.sqrMagnitude > 0.0001f && Vector3.Angle(to, dir) > angle * 0.5f + 8f)
                    continue; // nearest point lies outside the cone
                // Linecast tests only colliders in AreaReach.Mask and ignores triggers, from the
                // origin to the body's nearest point.
                if (to.sqrMagnitude > 0.0001f
                    && Physics.Linecast(origin, nearPoint[i], AreaReach.Mask, QueryTriggerInteraction.Ignore))
                    continue; // something blocks the line
                into.Add((c, nearPoint[i]));
            }
            // Emptied after use so no character references linger until the next call.
            near.Clear();
            nearPoint.Clear();
        }

        // The caster's look direction, flat; the body's forward when looking
        // straight up or down.
        public static Vector3 Aim(Player p)
        {
            // Looking straight down gives (0,-1,0). Once flattened it is zero, so the body's
            // forward is returned instead.
            var d = p.GetLookDir();
            d.y = 0f;
            return d.sqrMagnitude > 0.0001f ? d.normalized : p.transform.forward;
        }

        // ---------- Held in hand ------------------------------------------

        // The hand the item is held in (falls back to the right hand, then the
        // whole character).
        public static Transform Hand(Humanoid h, ItemDrop.ItemData item)
        {
            var vis = h?.m_visEquipment;
            if (vis == null) return h?.transform;
            // Only an item held in the left slot picks the left hand. A null item, or one held in
            // neither hand, gets the right hand.
            var t = item != null && h.m_leftItem == item ? vis.m_leftHand : vis.m_rightHand;
            return t ?? h.transform;
        }

        // The visual instance of the item in hand (potentially null).
        public static GameObject Held(Humanoid h, ItemDrop.ItemData item)
        {
            // Mirrors Hand's choice of side, so Tip measures the visual in the same hand it
            // measures from.
            var vis = h?.m_visEquipment;
            if (vis == null) return null;
            return item != null && h.m_leftItem == item
                ? vis.m_leftItemInstance : vis.m_rightItemInstance;
        }

        // The item's business end: the corner of the visual's own bounds
        // farthest from the hand, pulled slightly in; a fixed point ahead of
        // the hand when no visual is found.
        public static Vector3 Tip(Humanoid h, ItemDrop.ItemData item)
        {
            var hand = Hand(h, item);
            var held = Held(h, item);
            // Without a visual, the point lies 0.4 m ahead along the body's forward, measured from
            // the hand or from the character when no hand is found.
            if (held == null || hand == null) return (hand ?? h.transform).position + h.transform.forward * 0.4f;

            var has = false;
            var bounds = new Bounds();
            // Particle renderers are skipped so flames and sparks don't stretch the box. The
            // result is one world-space box around every mesh of the item.
            foreach (var r in held.GetComponentsInChildren<Renderer>())
                if (!(r is ParticleSystemRenderer))
                {
                    if (!has) { bounds = r.bounds; has = true; }
                    else bounds.Encapsulate(r.bounds);
                }
            // A visual with only particle renderers falls back to the same 0.4 m point.
            if (!has) return hand.position + h.transform.forward * 0.4f;

            var o = hand.position;
            var c = bounds.center;
            var far = c;
            var best = -1f;
            // The three low bits of i pick the sign on x, y and z: i=5 (binary 101) gives the
            // corner (+x, -y, +z). All eight corners are tried.
            for (var i = 0; i < 8; i++)
            {
                var corner = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                    (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var d = (corner - o).sqrMagnitude;
                if (d > best) { best = d; far = corner; }
            }
            var v = far - o;
            // Pulls the point to 92% of the hand-to-corner distance along that line: a corner 1 m
            // from the hand yields a point 0.92 m out.
            return o + v.normalized * Mathf.Sqrt(best) * 0.92f;
        }

        // ---------- The proof kit -----------------------------------------

        private static readonly Dictionary<string, (string[] on, string[] off,
                string[] items, string weapon, string name)> kits =
            new Dictionary<string, (string[] on, string[] off, string[] items, string weapon, string name)>
            {
                { "fists", (new[] { StormFlurry, FinalPalm }, new[] { Gale },
                    new[] { "FistFenrirClaw" },
                    "FistFenrirClaw",
                    "LMB punches: every 4th punch calls a storm bolt onto the enemy. " +
                    "RMB is Final Palm: a slow palm that executes an enemy under 15% " +
                    "health and gives the stamina back. Gale (melee-B's RMB gust) is in " +
                    "the bag: put it on the board instead of Final Palm. Take the " +
                    "claws off to try bare hands.") },
                { "shield", (new[] { ShieldWall }, new[] { Resonating },
                    new[] { "ShieldBronzeBuckler", "SwordIron" },
                    "SwordIron",
                    "Hold block (RMB) and press MMB: Shield Wall - an arc of five earth " +
                    "segments rises in front. Resonating Shield is in the bag: put it on " +
                    "the board instead and hold block for ringing pulses around you.") },
                { "torch", (new[] { TorchBreath, InfernalCry }, new string[0],
                    new[] { "Torch" }, "Torch",
                    "Hold LMB: Torch Breath - a cone of fire from the torch while held " +
                    "(stamina a second, the torch burns down faster). MMB: Infernal " +
                    "Cry - a roar that provokes enemies around; a provoked enemy dying " +
                    "within 4 s explodes.") },
                { "pickaxe", (new[] { RockSpikes }, new string[0],
                    new[] { "PickaxeIron" }, "PickaxeIron",
                    "LMB at a dummy or at the ground: a line of four stone spikes drives " +
                    "forward (a rising spike strikes), they stand 5 s; hit a spike with the " +
                    "pickaxe to shatter it in an area. Blows at rock and ore mine as always.") }
            };

        // Put a kit in hand: `fists` (default), `shield`, `torch` or `pickaxe`.
        // The items are given and equipped; the skills go on the board, the
        // others into the bag (put them on the board instead). Three dummies
        // are spawned ahead, so each skill can be tried straight away.
        public static string Run(Player p, string[] args)
        {
            // Returns the report text that the command prints. Without a character or item
            // database, nothing is done.
            if (p == null || ObjectDB.instance == null) return "no character";
            // A missing or unknown argument falls back to fists. Keys match case-sensitively.
            var kit = args != null && args.Length > 0 && kits.ContainsKey(args[0]) ? args[0] : "fists";
            var c = kits[kit];
            // The report's first line names the chosen kit and lists every kit name.
            var report = new List<string> { "hands: " + kit + " (" + string.Join("|", kits.Keys.ToArray()) + ")" };
            foreach (var item in c.items) report.Add(KitTools.Item(p, item));
            // The kit's on gems come first, then its off gems. Each gets a fresh instance at rank
            // 1, and one that cannot be made or doesn't fit in the bag is reported and skipped.
            foreach (var id in c.on.Concat(c.off))
            {
                var def = Def(id);
                if (def == null) { report.Add("no gem " + id); continue; }
                var item = GemItems.ItemOf(new GemInstance { Def = def, Iid = GemInstance.NewIid(), Rank = 1, Rev = 3 });
                if (item == null || !DevKits.Put(p, item))
                { report.Add(GemCatalog.Name(def) + ": no room in the bag"); continue; }
                if (c.on.Contains(id))
                {
                    // QuickPlace returns null on success and a reason otherwise. The reason is
                    // shown, and the gem stays in the bag.
                    var r = GemPlayer.QuickPlace(item);
                    report.Add(GemCatalog.Name(def) + (r == null ? " put on the board" : " stays in the bag: " + r));
                }
                else report.Add(GemCatalog.Name(def) + " in the bag");
            }
            // A bigger stamina pool for this session only, as a dev affix.
            Progress.DevAffixes.Clear();
            // Clearing first keeps repeated runs from stacking the +150, but it also drops any
            // other dev affixes.
            Progress.DevAffixes.Add(new Mod(Stat.MaxStaminaFlat, 150f));
            // Signals the change so the new maximum is picked up.
            Progress.DevAffixesChanged();
            report.Add("this session: +150 maximum stamina");
            // Equipping is left to a coroutine on the player, so it can wait for the items just
            // given and for attacks to end.
            p.StartCoroutine(Ready(p, c.items, c.weapon));
            // Earlier dummies are removed first. The loop spawns three Draugr at 4f with angles
            // -30, 0 and 30.
            Dummy.Clear();
            for (var i = 0; i < 3; i++)
                report.Add(Dummy.SpawnAround("Draugr", 4f, -30f + 30f * i));
            // c.name holds the kit's instructions, shown before the clean-up hint.
            report.Add(c.name + " «pt_dummy clear» removes the dummies.");
            return string.Join("\n", report.ToArray());
        }

        private static IEnumerator Ready(Player p, string[] items, string weapon)
        {
            // The first wait is 0.3 s. Up to 15 passes follow, each waiting 0.2 s unless all items
            // are equipped, so the retries give up after about 3.3 s.
            yield return new WaitForSeconds(0.3f);
            for (var i = 0; i < 15 && p != null; i++)
            {
                var allEquiped = true;
                foreach (var itemName in items)
                {
                    // Exact prefab name match.
                    ItemDrop.ItemData item = null;
                    // The first inventory item whose drop prefab name matches exactly is taken.
                    foreach (var candidate in p.GetInventory().GetAllItems())
                        if (candidate.m_dropPrefab != null && candidate.m_dropPrefab.name == itemName)
                        { item = candidate; break; }
                    // An item not found in the inventory leaves allEquiped true, so a missing item
                    // does not keep the loop running.
                    if (item == null) continue;
                    if (p.IsItemEquiped(item)) continue;
                    allEquiped = false;
                    // Equipping is skipped mid-attack, but allEquiped is already false, so the
                    // next pass tries again.
                    if (p.InAttack()) continue;
                    p.EquipItem(item, true);
                }
                if (allEquiped) break;
                yield return new WaitForSeconds(0.2f);
            }
            // The player can vanish during the waits, and then nothing more is done.
            if (p == null) yield break;
            // Refreshing after equipping lets the alt-attack providers see the kit's weapon in
            // hand, after the stamina top-up.
            p.AddStamina(1000f);
            AltAttacks.Refresh();
        }

        // ---------- Hooks --------------------------------------------------

        // The active knob rows: FinalPalm's threshold, after every recompute.
        [HarmonyPatch(typeof(GemTechniques), "AddStats")]
        private static class KnobRows
        {
            /// <summary>
            /// Runs after GemTechniques.AddStats and only for the local player's set. With Final
            /// Palm working, it adds an Execute row valued by the tunable "palm.execute", alongside
            /// the gem's own 0.05 row. The row is scoped to fists plus that node's chip.
            /// </summary>
            private static void Postfix(StatSet target, Player p)
            {
                // Stat sets of other players, or calls without a target, are left untouched.
                if (target == null || p == null || p != Player.m_localPlayer) return;
                var working = GemTechniques.WorkingNode(FinalPalm);
                if (working != null)
                    target.AddAll(new[]
                    {
                        new Mod(Stat.Execute, Tunables.Of("palm.execute"))
                            { Form = Form.Flat, Overs = new[] { Subject.Fists, GemScope.Chip(working) } }
                    });
            }
        }

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        private static class Register
        {
            /// <summary>
            /// Runs after the terminal initialises, registering the "hands" command with Run as its
            /// handler.
            /// </summary>
            private static void Postfix()
            {
                DevKits.Register("hands", "[fists|shield|torch|pickaxe] - the hand skills on the board with their weapon in hand, three dummies ahead", Run);
            }
        }
    }
}
