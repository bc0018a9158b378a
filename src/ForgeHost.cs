/*
 * Turns melee weapons in the four rightmost hotbar columns into spawned companion creatures that
 * follow the local player, fight beside them, and spend the real item's durability instead of
 * their own health. Each frame Tick walks the four Slot records and, for each one, spawns, keeps,
 * leashes, breaks or flies its blade home, then runs the bulwark, the ordered-target and the
 * pending-equip steps in that order. Harmony patches feed hits, swings, equips, deaths and hotbar
 * drawing back into the same static state: the Slots array, the blades set and the guarded set.
 * The blade template must be built from the scene's Awake postfix before any slot can animate. The
 * nested Blade component reads its slot, keeper, mode and item spec from the blade's ZDO, so every
 * client can show the weapon.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Selnotix.Api;

namespace PassiveTree
{
    /// <summary>
    /// The hammer's steel socketed into the hotbar. A weapon sitting in one of the four rightmost hotbar slots
    /// becomes a living blade that fights at its keeper's side. Its swings wear its durability; it can block a hit
    /// aimed at its keeper; fight it past the leash and it comes back.
    /// </summary>
    public static class ForgeHost
    {
        /// <summary>
        /// Per-slot record kept on the keeper's client: the real item in the slot, the spawned
        /// creature and its ZDO id, timers for animating, reviving, stuck checks and swings, and
        /// the State drawn on the hotbar mark. Index is fixed at 0 to 3; it picks the hotbar column
        /// and the spot beside the keeper.
        /// </summary>
        public sealed class Slot
        {
            public int Index;
            public ItemDrop.ItemData Item;
            public Character Blade;
            /// <summary>
            /// Network id of the spawned blade. ZDOID.None means no blade is tracked, and Lost and
            /// HoldExtra test for it before touching the reserve.
            /// </summary>
            public ZDOID Id = ZDOID.None;
            /// <summary>
            /// Earliest Time.time at which a new blade may be animated. It is pushed forward by
            /// forge.animate-delay when the item changes, is held, or its blade is lost or returns
            /// home, and by one second after a failed attempt.
            /// </summary>
            public float ReadyAt;
            /// <summary>
            /// Set by Break to now plus the cooldown-scaled forge.revive-seconds; until it passes,
            /// a broken slot stays in State.Broken whatever its durability.
            /// </summary>
            public float ReviveAt;
            /// <summary>
            /// Sticky break flag: Tick sets it once durability reaches zero and clears it only when
            /// a new blade is about to be animated.
            /// </summary>
            public bool Broken;
            /// <summary>
            /// Non-null while the blade flies home. Tick then calls Fly instead of Keep, and
            /// Guarding, Order and the equip patch leave the slot alone.
            /// </summary>
            public Recall Back;
            /// <summary>
            /// Drives the hotbar mark colour through SlotMark.Show; Keep also turns Guard into ZDO
            /// mode 1 and anything else into mode 0.
            /// </summary>
            public State Now = State.Empty;
            /// <summary>
            /// -1 means the blade's object is not missing; otherwise this is the time Lost first
            /// found the ZDO without an object, which starts a two-second grace.
            /// </summary>
            public float MissingSince = -1f;
            /// <summary>
            /// Memory for Stuck: when the current stuck spell began (-1 when none), the goal it was
            /// measured against, and the closest distance to that goal so far.
            /// </summary>
            public float StuckAt = -1f;
            public Character StuckGoal;
            public float StuckGap;
            /// <summary>
            /// Starts at -9 so a fresh blade does not count as having just swung; the Swing patch
            /// and OnBladeHit set it, and Stuck treats a swing within forge.stuck-seconds as being
            /// engaged.
            /// </summary>
            public float LastSwing = -9f;
            /// <summary>
            /// Throttle for publishing the guard state to the ZDO, at most every 0.25 s; Animate
            /// zeroes it so the first Keep publishes at once.
            /// </summary>
            public float GuardShownAt;
            /// <summary>
            /// Per-slot guard state handed to Constructs.Defend and Constructs.Publish. Animate
            /// refills it only when the item changed, and it is reset on revival after a break, on
            /// the local player's spawn and when the scene ends.
            /// </summary>
            public readonly Constructs.Guard Guard = new Constructs.Guard();
            /// <summary>The swing that was last borrowed for a Smite, so one swing smites one victim, not six.</summary>
            public Attack Smote;

            /// <summary>
            /// A destroyed Unity object compares equal to null, so a blade that was despawned or
            /// lost its network view reads as not alive even while Blade still holds a reference.
            /// </summary>
            public bool Alive
            {
                get
                {
                    return Blade != null && !Blade.IsDead() && Blade.m_nview != null && Blade.m_nview.IsValid();
                }
            }
        }

        /// <summary>
        /// One flight home, created by StartRecall and consumed by Fly. Line moves straight toward
        /// the keeper while the blade is drawn bowed off it; From fixes the bow's side axis, Start
        /// gives the three-second timeout, and Total is the straight distance measured on the first
        /// frame.
        /// </summary>
        public sealed class Recall
        {
            public bool Strikes;
            public bool Equip;
            public float Start;
            public float Total;
            public Vector3 Last;
            public Vector3 Line;
            public Vector3 From;
            /// <summary>
            /// +1 or -1, the side the flight bows to: slots 0 and 2 get -1, slots 1 and 3 get +1,
            /// so neighbouring blades curve apart.
            /// </summary>
            public int Side = 1;
            /// <summary>
            /// Enemies already struck on this flight; with Strikes on, each enemy is hit at most
            /// once per recall.
            /// </summary>
            public readonly HashSet<Character> Hit = new HashSet<Character>();
        }

        /// <summary>
        /// Name given to the template and looked up in ZNetScene by Animate, which refuses to spawn
        /// when the scene does not know it.
        /// </summary>
        public const string Id = "PT_ForgeBlade";

        /// <summary>
        /// Used to write the keeper's id into the copy's custom data without culture-specific
        /// formatting.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// ZDO keys read by the Blade component on every client: the slot index, the item spec as
        /// "prefab:quality", the item's display name, and the motion mode (0 fighting, 1 guarding,
        /// 2 flying home).
        /// </summary>
        private const string SlotKey = "pt_fg_slot";
        private const string ItemKey = "pt_fg_item";
        private const string NameKey = "pt_fg_name";
        private const string ModeKey = "pt_fg_mode";

        /// <summary>
        /// The four slots map in order to the last four hotbar columns; their Index never changes.
        /// </summary>
        public static readonly Slot[] Slots = new[] { new Slot { Index = 0 }, new Slot { Index = 1 }, new Slot { Index = 2 }, new Slot { Index = 3 } };

        // Only melee weapons are animated.
        private static readonly Skills.SkillType[] melee = new[]
        {
            Skills.SkillType.Swords, Skills.SkillType.Knives, Skills.SkillType.Clubs,
            Skills.SkillType.Polearms, Skills.SkillType.Spears, Skills.SkillType.Axes
        };

        /// <summary>
        /// The blade template; null until Ensure succeeds, and Tick treats null like the stat being
        /// absent.
        /// </summary>
        private static GameObject prefab;
        /// <summary>
        /// Inactive parent marked DontDestroyOnLoad. The template is instantiated under it, so it
        /// stays inactive, while clones spawned by Animate without a parent are active.
        /// </summary>
        private static Transform shelf;
        /// <summary>
        /// Makes sure the template name is passed to Creatures.LeaveAlone only once per session.
        /// </summary>
        private static bool leftAlone;
        /// <summary>
        /// Creatures carrying a Blade component on this client, added in Blade.Awake and removed in
        /// OnDestroy. It includes other players' blades, so the patches check Keeper before acting
        /// for the local player.
        /// </summary>
        private static readonly HashSet<Character> blades = new HashSet<Character>();
        /// <summary>
        /// Counts slots whose blade is alive. Tick uses it both as the rank a new blade would take
        /// and to skip the reserve check for the first blade.
        /// </summary>
        public static int AliveCount { get { int n = 0; foreach (var sl in Slots) if (sl.Alive) { n++; } return n; } }

        /// <summary>
        /// Tallies and last values written as things happen; nothing in this class reads them back.
        /// </summary>
        public static int Animated;
        public static int Broke;
        public static int RallyStrikes;
        public static int Recalls;
        public static int Worn;
        public static float Intercepted;
        public static float LastIntercept;
        public static float LastStrikeDamage;
        public static Character LastStruck;

        public static int Dropped;
        /// <summary>Spacing between the last two blade swings at the ordered target, and the recent swing times, oldest first.</summary>
        public static float LastSeriesGap = -1f;
        /// <summary>
        /// Times of recent allowed series swings at the ordered target, trimmed to 64 entries by
        /// the Series postfix.
        /// </summary>
        public static readonly List<float> SeriesTimes = new List<float>();
        /// <summary>
        /// Why the last animate attempt ended, e.g. "animated" or "not enough to reserve".
        /// </summary>
        public static string LastWhy = "";
        /// <summary>
        /// Next time the Living Steel status is refreshed; zero means it is hidden, which lets Tick
        /// hide it only once when the stat is lost.
        /// </summary>
        private static float statusAt;

        /// <summary>
        /// Bulwark state: guarding is true while the keeper blocks, guardSum is the damage caught
        /// since the circle formed and is shown on the status, and guardAngle is the circle's
        /// current turn in degrees.
        /// </summary>
        private static bool guarding;
        private static float guardSum;
        private static float guardAngle;
        /// <summary>
        /// Time at which Call of the Anvil may strike again; the cooldown starts when a striking
        /// recall launches.
        /// </summary>
        private static float rallyReady;
        /// <summary>
        /// Item waiting to be equipped after it flew home, with pendingUntil closing a two-second
        /// window.
        /// </summary>
        private static ItemDrop.ItemData pendingEquip;
        private static float pendingUntil;
        /// <summary>
        /// Set while TryEquip calls EquipItem, so the RecallKey patch lets that equip through
        /// instead of recalling again.
        /// </summary>
        [ThreadStatic]
        private static bool equipping;
        /// <summary>
        /// Set while Strike delivers a recall hit, so OnBladeHit skips wear and Kinship leaves the
        /// rally damage as it is.
        /// </summary>
        [ThreadStatic]
        private static bool rallying;

        /// <summary>
        /// The last Attack that wore each blade's item, so one swing wears it once however many
        /// targets it meets.
        /// </summary>
        private static readonly Dictionary<Character, Attack> wornBy = new Dictionary<Character, Attack>();
        /// <summary>
        /// Blades currently in the bulwark circle. Their AI is disabled and their bodies are
        /// kinematic until UnGuard undoes both.
        /// </summary>
        private static readonly HashSet<Character> guarded = new HashSet<Character>();
        /// <summary>
        /// Last time the keeper was seen blocking; the circle holds for 0.15 s after it.
        /// guardPulseAt is the last time the circle caught a hit.
        /// </summary>
        private static float blockSeen = -9f;
        private static float guardPulseAt = -9f;
        /// <summary>
        /// Reused buffer for the enemies found along a recall flight.
        /// </summary>
        private static readonly List<Character> near = new List<Character>();

        /// <summary>
        /// Writes the motion mode only when it differs from the stored value, and does nothing when
        /// the view is invalid.
        /// </summary>
        private static void Mode(Character c, int m)
        {
            var z = c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            if (z != null && z.GetInt(ModeKey, 0) != m) { z.Set(ModeKey, m); }
        }

        /// <summary>
        /// Null when no progress is loaded, so Has returns false and the features stay off.
        /// </summary>
        private static StatSet S { get { return Progress.Current?.Stats; } }
        private static bool Has(Stat st) { return S?.Has(st) ?? false; }

        /// <summary>
        /// Reads a tuned value by its id.
        /// </summary>
        private static float T(string id) { return Tunables.Of(id); }

        /// <summary>
        /// Matches by reference, so only the exact item object sitting in a slot is found; null
        /// input or an item in no slot gives null.
        /// </summary>
        public static Slot SlotOf(ItemDrop.ItemData it)
        {
            if (it == null) { return null; }
            foreach (var sl in Slots) { if (sl.Item == it) { return sl; } }
            return null;
        }

        /// <summary>
        /// True for any blade on this client, whoever its keeper is.
        /// </summary>
        public static bool IsBlade(Character c) { return c != null && blades.Contains(c); }

        /// <summary>
        /// The blade is a Skeleton_Friendly stripped of its own gear, drops and fear, built once and shelved
        /// inactive so it is never spawned during play. This runs from the ZNetScene::Awake postfix.
        /// </summary>
        private static void Ensure(ZNetScene scene)
        {
            // Returns once the template exists. If the scene has no Skeleton_Friendly prefab, it
            // returns without building and the next Tick tries again.
            if (prefab != null || scene == null) { return; }
            var src = scene.GetPrefab("Skeleton_Friendly");
            if (src == null) { return; }
            if (shelf == null)
            {
                var go = new GameObject("PT_Forge_Templates");
                go.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(go);
                shelf = go.transform;
            }
            // Instantiating under the inactive shelf keeps the template from running its own
            // components.
            var body = UnityEngine.Object.Instantiate(src, shelf);
            body.name = Id;
            var h = body.GetComponent<Humanoid>();
            h.m_name = L.Id("creature.PT_ForgeBlade.name", "Living Steel");
            // This health is a placeholder; Mirror overwrites both max and current health with the
            // item's durability once the blade is alive.
            h.m_health = 100f;
            h.m_faction = Character.Faction.Players;
            // Empty gear lists leave the body with no weapon or armour of its own; Arm later gives
            // it only the copy of the real item.
            h.m_defaultItems = new GameObject[0];
            h.m_randomWeapon = new GameObject[0];

            h.m_randomShield = new GameObject[0];
            h.m_randomArmor = new GameObject[0];
            h.m_randomSets = new Humanoid.ItemSet[0];
            h.m_damageModifiers = new HitData.DamageModifiers { m_poison = HitData.DamageModifier.Immune };
            h.m_hitEffects = Effects("sfx_metal_blocked");
            h.m_critHitEffects = Effects("sfx_metal_blocked");
            h.m_deathEffects = new EffectList();
            // DestroyImmediate removes drops, footsteps and taming from the template before it is
            // registered, so every clone lacks them.
            foreach (var cd in body.GetComponentsInChildren<CharacterDrop>(true)) { UnityEngine.Object.DestroyImmediate(cd); }
            foreach (var f in body.GetComponentsInChildren<FootStep>(true)) { UnityEngine.Object.DestroyImmediate(f); }
            foreach (var t in body.GetComponentsInChildren<Tameable>(true)) { UnityEngine.Object.DestroyImmediate(t); }
            // Besides dropping fear and fleeing, this records the template AI's view and hear
            // ranges, which Sense later uses as upper bounds.
            foreach (var ai in body.GetComponentsInChildren<MonsterAI>(true))
            {
                ai.m_afraidOfFire = false;
                ai.m_avoidFire = false;
                ai.m_fleeIfLowHealth = 0f;
                ai.m_fleeIfHurtWhenTargetCantBeReached = false;
                ai.m_idleSound = new EffectList();
                ai.m_alertedEffects = new EffectList();
                ai.m_circulateWhileCharging = false;
                ai.m_attackPlayerObjects = false;
                baseView = ai.m_viewRange;
                baseHear = ai.m_hearRange;
            }
            var nv = body.GetComponent<ZNetView>();
            // A non-persistent view keeps the blade's ZDO out of the saved world.
            if (nv != null) { nv.m_persistent = false; }
            // MinionLife is added only if the base prefab lacks one; Animate calls Begin on it
            // after spawning.
            if (body.GetComponent<MinionLife>() == null) { body.AddComponent<MinionLife>(); }
            body.AddComponent<Blade>();
            Minions.Tag(body);
            body.AddComponent<Minions.Bound>();
            Content.Prefab(body);
            prefab = body;
            // The flag keeps the LeaveAlone registration to a single call even if Ensure builds
            // the template again.
            if (!leftAlone)
            {
                leftAlone = true;
                Creatures.LeaveAlone(Id, "PathOfSelnotix.ForgeMaster");
            }
        }

        /// <summary>The blade's voices, made once. An effect that cannot be resolved is skipped.</summary>
        private static EffectList Effects(params string[] names)
        {
            // Names that WaveFx.Resolve cannot resolve are dropped; if none resolve, the list has
            // no prefabs and plays nothing.
            var list = new List<EffectList.EffectData>();
            foreach (var n in names)
            {
                var p = WaveFx.Resolve(n);
                if (p != null) { list.Add(new EffectList.EffectData { m_prefab = p, m_enabled = true }); }
            }
            return new EffectList { m_effectPrefabs = list.ToArray() };
        }

        /// <summary>
        /// True only for an item the weapon copy displays, swings, and takes wear from.
        /// </summary>
        public static bool Eligible(ItemDrop.ItemData it)
        {
            // Besides the kind checks, the item needs a finite, positive max durability, because
            // Holds, Mirror and the revive share all scale by it.
            if (!EligibleKind(it)) { return false; }
            var max = it.GetMaxDurability();
            return max > 0f && !float.IsInfinity(max) && !float.IsNaN(max);
        }

        public static bool EligibleKind(ItemDrop.ItemData it)
        {
            // A null item, missing shared data or a missing drop prefab all fail; Animate stores
            // the drop prefab's name in the ZDO.
            var sh = it?.m_shared;
            if (sh == null || it.m_dropPrefab == null) { return false; }
            if (!sh.m_useDurability) { return false; }
            // Shields are kept out.
            if (sh.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon && sh.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon) { return false; }
            // The weapon's skill must be one of the six melee skills in the melee table, whatever
            // its item type.
            if (Array.IndexOf(melee, sh.m_skillType) < 0) { return false; }
            if (Resurrection.Is(it)) { return false; }
            // A missing primary attack or a projectile attack disqualifies the weapon.
            return sh.m_attack != null && sh.m_attack.m_attackType != Attack.AttackType.Projectile;
        }

        /// <summary>How much damage the slot's item can still take for its keeper before it is spent.</summary>
        public static float Holds(Slot sl)
        {
            // Example: durability 100 and forge.drain-per-blocked 0.5 give 200 damage held. The
            // 0.001 floor keeps a zero tuning from dividing by zero.
            if (sl?.Item == null) { return 0f; }
            return Mathf.Max(0f, sl.Item.m_durability) / Mathf.Max(0.001f, T("forge.drain-per-blocked"));
        }

        private static Slot SlotFor(Character c)
        {
            if (c == null) { return null; }
            foreach (var sl in Slots) { if (sl.Blade == c) { return sl; } }
            return null;
        }

        /// <summary>How far the keeper lets the blade get before it comes home.</summary>
        public static float Leash()
        {
            // Tuned leash radius around the keeper, never under 5 m.
            return Mathf.Max(5f, T("forge.leash"));
        }

        /// <summary>How far a blade sees and hears: the leash less a margin, so ordinary fighting never reaches it.</summary>
        public static float Senses()
        {
            // Example: leash 20 and margin 4 give 16 m; the result never drops below 3 m.
            return Mathf.Max(3f, Leash() - Mathf.Max(0f, T("forge.leash-margin")));
        }

        /// <summary>
        /// Defaults until Ensure copies the template AI's own ranges here.
        /// </summary>
        private static float baseView = 30f;
        private static float baseHear = 9999f;

        /// <summary>
        /// Reflection handle to object.MemberwiseClone, used to make a shallow copy of SharedData
        /// so Fit can change the copy's attack fields without touching the shared data the real
        /// item points to.
        /// </summary>
        private static readonly System.Reflection.MethodInfo memberwise =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private static void Sense(MonsterAI ai)
        {
            if (ai == null) { return; }
            var reach = Senses();
            // Each range is the smaller of the template's own and Senses(), written only when it
            // changes.
            var view = Mathf.Min(baseView, reach);
            var hear = Mathf.Min(baseHear, reach);
            if (!Mathf.Approximately(ai.m_viewRange, view)) { ai.m_viewRange = view; }
            if (!Mathf.Approximately(ai.m_hearRange, hear)) { ai.m_hearRange = hear; }
        }

        /// <summary>
        /// Last play time for each cue, indexed by the cue's enum value; cues outside the 17
        /// entries are ignored.
        /// </summary>
        private static readonly float[] onceAt = new float[17];

        private static void Once(ForgeMasterFx.Cue cue, Vector3 at, Vector3 dir, float size)
        {
            var i = (int)cue;
            if (i < 0 || i >= onceAt.Length) { return; }
            // At most one play per cue every 0.5 s. Example: Release played at 10.0 blocks a
            // second play at 10.3 and allows one at 10.6. An entry of zero always allows the first
            // play.
            if (Time.time - onceAt[i] < 0.5f && onceAt[i] > 0f) { return; }
            onceAt[i] = Time.time;
            ForgeMasterFx.Play(cue, at, dir, size);
        }

        /// <summary>
        /// A copy of the player's real weapon for the blade to wear, with shared data of its own so its swing can
        /// be replaced without touching the real item.
        /// </summary>
        internal static ItemDrop.ItemData Copy(ItemDrop.ItemData real, long keeper)
        {
            // Returns null when the real item has no shared data.
            if (real?.m_shared == null) { return null; }
            var copy = real.Clone();
            copy.m_equipped = false;
            copy.m_stack = 1;
            // A new dictionary is built from the real item's entries before the keeper tag is
            // added, so the tag lands only on the copy.
            copy.m_customData = new Dictionary<string, string>(real.m_customData ?? new Dictionary<string, string>());
            copy.m_customData["pt_fg_keeper"] = keeper.ToString(Inv);
            // The copy gets its own shallow-copied SharedData, and Fit then swaps its attack for
            // the template sword's.
            copy.m_shared = (ItemDrop.ItemData.SharedData)memberwise.Invoke(real.m_shared, null);
            Fit(copy.m_shared);
            return copy;
        }

        private static void Fit(ItemDrop.ItemData.SharedData sh)
        {
            // The attack, secondary attack, item type, animation state and AI attack ranges are
            // taken from skeleton_sword2 so the skeleton body can swing any eligible weapon; if
            // that prefab is not found, the shared data is left as it was.
            var sword = ObjectDB.instance?.GetItemPrefab("skeleton_sword2") ?? ZNetScene.instance?.GetPrefab("skeleton_sword2");
            var sot = sword != null ? sword.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            if (sot == null) { return; }
            sh.m_attack = sot.m_attack.Clone();
            // With no secondary attack on the sword, the secondary becomes another clone of the
            // primary.
            sh.m_secondaryAttack = sot.m_secondaryAttack != null ? sot.m_secondaryAttack.Clone() : sh.m_attack.Clone();
            sh.m_itemType = sot.m_itemType;
            sh.m_animationState = sot.m_animationState;
            sh.m_aiAttackRange = sot.m_aiAttackRange;
            sh.m_aiAttackRangeMin = sot.m_aiAttackRangeMin;
            sh.m_aiAttackInterval = sot.m_aiAttackInterval;
            sh.m_aiAttackMaxAngle = sot.m_aiAttackMaxAngle;
            sh.m_aiTargetType = sot.m_aiTargetType;
            sh.m_aiWhenFlying = sot.m_aiWhenFlying;
        }

        /// <summary>Rebuilds a blade's copy from its stored prefab name and quality, for clients that do not hold the real item.</summary>
        private static ItemDrop.ItemData Plain(string spec)
        {
            // The spec splits at its last colon, e.g. "name:3" gives prefab "name" and quality 3.
            // No colon, or an empty name, returns null.
            var cut = spec.LastIndexOf(':');
            if (cut <= 0) { return null; }
            // A quality that does not parse leaves q at 0, which is raised to 1 below.
            int q; int.TryParse(spec.Substring(cut + 1), out q);
            var pf = ObjectDB.instance?.GetItemPrefab(spec.Substring(0, cut));
            var drop = pf != null ? pf.GetComponent<ItemDrop>() : null;
            if (drop == null) { return null; }
            var it = drop.m_itemData.Clone();
            it.m_dropPrefab = pf;
            it.m_quality = Mathf.Max(1, q);
            it.m_stack = 1;
            it.m_equipped = false;
            it.m_shared = (ItemDrop.ItemData.SharedData)memberwise.Invoke(drop.m_itemData.m_shared, null);
            Fit(it.m_shared);
            return it;
        }

        /// <summary>True when the keeper is in no state to be fought for.</summary>
        private static bool Stowed(Player p)
        {
            // Any of these states makes Tick release the blades and hold the slots in Waiting.
            return p.IsDead() || p.IsTeleporting() || p.IsAttached() || p.IsSwimming() || p.InCutscene() || p.IsSleeping();
        }

        internal static void Tick(Player p)
        {
            // Called every tick; it costs nothing once the template exists, and it catches the
            // case where the scene was not ready when the Awake postfix ran.
            Ensure(ZNetScene.instance);
            var inv = p.GetInventory();
            if (inv == null) { return; }
            // Without the stat or the template, every slot is released and cleared, the bulwark
            // and the order end, and the status is hidden. TryEquip still runs so a pending equip
            // after a recall can finish.
            if (!Has(Stat.ForgeHost) || prefab == null)
            {
                foreach (var sl in Slots)
                {
                    if (sl.Alive) { Dismiss(sl, ForgeMasterFx.Cue.Release); }
                    sl.Item = null;
                    sl.Now = State.Empty;
                    sl.Back = null;
                }
                if (guarding)
                {
                    foreach (var c in new List<Character>(guarded)) { UnGuard(c); }
                    guarding = false;
                    TimedStatus.Hide("Forge.Guard");
                }
                orderTarget = null;
                if (statusAt > 0f) { statusAt = 0f; TimedStatus.Hide("Forge.Host"); }
                TryEquip(p);
                return;
            }

            // One check of the keeper's state, applied to all four slots.
            var gone = Stowed(p);
            var w = inv.GetWidth();
            for (var i = 0; i < Slots.Length; i++)
            {
                var sl = Slots[i];
                // For an inventory 8 wide, slots 0 to 3 read columns 4 to 7 of row 0; an inventory
                // narrower than 4 leaves every slot empty.
                var it = w >= 4 ? inv.GetItemAt(w - 4 + i, 0) : null;
                if (it != sl.Item)
                {
                    // a new item, or the same one back: a fresh blade, and any earlier one is dismissed
                    if (sl.Alive) { Dismiss(sl, ForgeMasterFx.Cue.Release); }
                    sl.Item = it;
                    // A new item waits forge.animate-delay before its blade appears.
                    sl.ReadyAt = Time.time + T("forge.animate-delay");
                    sl.Broken = false;
                    sl.Back = null;
                }
                if (it == null) { sl.Now = State.Empty; continue; }
                // An ineligible item releases any blade it had and shows no mark.
                if (!Eligible(it))
                {
                    if (sl.Alive) { Dismiss(sl, ForgeMasterFx.Cue.Release); }
                    sl.Now = State.Empty;
                    continue;
                }
                // A held item, or a keeper who is dead, teleporting, swimming, seated, asleep or
                // in a cutscene, releases the blade unless it is already flying home. The slot
                // shows Held or Waiting, and its delay is pushed out so the blade does not
                // reappear at once.
                if (gone || p.IsItemEquiped(it))
                {
                    if (sl.Alive && sl.Back == null) { Dismiss(sl, ForgeMasterFx.Cue.Release); }
                    if (sl.Back == null) { sl.ReadyAt = Mathf.Max(sl.ReadyAt, Time.time + T("forge.animate-delay")); sl.Now = p.IsItemEquiped(it) ? State.Held : State.Waiting; }
                    // A recalling blade keeps flying even now, so it can arrive and be equipped.
                    if (sl.Back == null) { continue; }
                }
                if (sl.Back != null)
                {
                    // A blade that died mid-flight just drops its recall; the not-alive branch
                    // picks it up on the next tick.
                    if (sl.Alive) { Fly(p, sl); } else { sl.Back = null; }
                    continue;
                }
                if (!sl.Alive)
                {
                    // Lost frees the slot's old ZDO and reserve before any new blade is made.
                    Lost(sl);
                    // A break is recorded, not re-derived from the reading: a broken item stays broken until it
                    // has been mended past the revive share and the revive time has passed.
                    var max = it.GetMaxDurability();
                    if (it.m_durability <= 0.001f) { sl.Broken = true; }
                    if (sl.Broken)
                    {
                        // Example: revive share 0.5 and max durability 200 need durability of at
                        // least 100 (less 0.001) and ReviveAt passed before the slot leaves
                        // Broken.
                        if (it.m_durability < T("forge.revive-share") * max - 0.001f || Time.time < sl.ReviveAt) { sl.Now = State.Broken; continue; }
                    }
                    if (Time.time < sl.ReadyAt) { sl.Now = State.Waiting; }
                    else
                    {
                        // A slot revived after a break gets a fresh guard state.
                        if (sl.Broken) { sl.Guard.Reset(); }
                        sl.Broken = false;
                        // AliveCount is the rank the new blade would take, so the first blade is
                        // never checked, and with one blade alive the check asks for ReserveAt(1),
                        // the base amount.
                        if (AliveCount > 0 && !MinionReserve.CanPay(p, ReserveAt(AliveCount), -1f, 1))
                        {
                            NoRoom(p); sl.ReadyAt = Time.time + 1f; sl.Now = State.Waiting; LastWhy = "not enough to reserve";
                        }
                        else if (!Animate(p, sl)) { sl.ReadyAt = Time.time + 1f; sl.Now = State.Waiting; }
                        else { HoldExtra(); }
                    }
                    continue;
                }
                Keep(p, sl);
            }
            // Runs again after the loop to re-rank after dismissals. Guarding runs before Order,
            // so blades that just joined the circle are skipped when the order target is handed
            // out.
            HoldExtra();
            Guarding(p);
            Order(p);
            TryEquip(p);
            // The status is refreshed once a second and hidden when no blade is alive.
            if (Time.time >= statusAt)
            {
                statusAt = Time.time + 1f;
                int n = AliveCount;
                if (n > 0) { TimedStatus.Show("Forge.Host", "Living Steel",
                    "Your weapons in the four rightmost hotbar slots fight for you. Steel is not hurt: their blows and the hits they block for you wear the item's durability.",
                    "v2:minions", 0f, false,
                    n + "/4", true, false,
                    StatusIcons.Stats(Stat.ForgeHost)); }
                else { TimedStatus.Hide("Forge.Host"); }
            }
        }

        /// <summary>
        /// A blade is a real ZDO, so it normally comes back. One whose object is missing is given a moment
        /// before its ZDO is destroyed and the slot is freed.
        /// </summary>
        private static void Lost(Slot sl)
        {
            // With nothing tracked there is nothing to free.
            if (sl.Id == ZDOID.None) { return; }
            var z = ZDOMan.instance?.GetZDO(sl.Id);
            // A ZDO with no object gets two seconds' grace before it is destroyed, and only the
            // ZDO's owner destroys it; a ZDO that is gone, or whose object exists but is no longer
            // alive, frees the slot at once.
            if (z != null && ZNetScene.instance?.FindInstance(sl.Id) == null)
            {
                if (sl.MissingSince < 0f) { sl.MissingSince = Time.time; return; }
                if (Time.time - sl.MissingSince < 2f) { return; }
                if (z.GetOwner() == ZDOMan.GetSessionID()) { ZDOMan.instance.DestroyZDO(z); }
            }
            MinionReserve.Drop(sl.Id);
            sl.Id = ZDOID.None;
            sl.Blade = null;
            sl.MissingSince = -1f;
            // Freeing the slot also delays the next animation by forge.animate-delay.
            sl.ReadyAt = Mathf.Max(sl.ReadyAt, Time.time + T("forge.animate-delay"));
        }

        private static Vector3 Beside(Player p, int i)
        {
            // A flat facing is used so stations sit level around the keeper; straight up or down
            // falls back to world forward.
            var forward = p.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f) { forward = Vector3.forward; }
            forward.Normalize();
            // Offsets from the keeper's facing at 1.6 m: slot 0 left-behind, slot 1 left-front,
            // slot 2 right-front, slot 3 right-behind.
            var ang = new[] { -125f, -60f, 60f, 125f };
            return p.transform.position + Quaternion.Euler(0f, ang[Mathf.Clamp(i, 0, 3)], 0f) * forward * 1.6f;
        }

        private static float noRoomSaid = -99f;

        /// <summary>
        /// What one blade of this rank reserves; each further blade reserves twice the one before. Zero means the
        /// blade holds nothing.
        /// </summary>
        public static float ReserveAt(int rank)
        {
            // Example: with a base of 10, rank 1 reserves 10, rank 2 reserves 20 and rank 3
            // reserves 40; the doubling stops growing at rank 9 (256 times the base).
            if (rank <= 0) { return 0f; }
            return StarterStaves.ReserveOf(T("forge.extra-reserve"), Progress.Current?.Stats, 1) * (1 << Mathf.Min(rank - 1, 8));
        }

        /// <summary>
        /// Keeps the reserve every living blade carries at what its standing in line now makes it. Made only
        /// when the amount is wrong.
        /// </summary>
        private static void HoldExtra()
        {
            // Living blades are ranked in slot order, so the lowest-numbered living slot takes
            // rank 0 and holds nothing.
            int rank = 0;
            foreach (var sl in Slots)
            {
                if (!sl.Alive || sl.Id.IsNone()) { continue; }
                var m = ReserveAt(rank++);
                // The approximate compare calls Hold again only when the amount actually changed.
                if (m <= 0f) { MinionReserve.Drop(sl.Id); }
                else if (!MinionReserve.Holds(sl.Id) || !Mathf.Approximately(MinionReserve.AmountOf(sl.Id), m)) { MinionReserve.Hold(sl.Id, m, -1f, false); }
            }
        }
        private static void NoRoom(Player p)
        {
            // The message appears at most once every ten seconds; its wording follows whether the
            // reserve is taken from health or eitr.
            if (Time.time - noRoomSaid < 10f) { return; }
            noRoomSaid = Time.time;
            p.Message(MessageHud.MessageType.TopLeft, MinionReserve.InHealth
                ? L.Id("asc.forge.no-reserve-health", "Not enough free health for another living weapon")
                : L.Id("asc.forge.no-reserve-eitr", "Not enough free eitr for another living weapon"));
        }

        private static bool Animate(Player p, Slot sl)
        {
            // The template must also be registered with the scene, or the spawned view could not
            // be networked.
            if (prefab == null || ZNetScene.instance?.GetPrefab(Id) == null) { LastWhy = "no blade prefab"; return false; }
            // The blade appears at the slot's station beside the keeper, searched from one metre
            // above it.
            var at = Floor.Under(Beside(p, sl.Index) + Vector3.up, 2f, 10f);
            var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(p.transform.forward));
            var nv = go.GetComponent<ZNetView>();
            var ch = go.GetComponent<Character>();
            // A clone without a valid view or a Character is destroyed at once and counted as a
            // failure.
            if (nv == null || !nv.IsValid() || ch == null) { UnityEngine.Object.Destroy(go); LastWhy = "no view"; return false; }
            var z = nv.GetZDO();
            var id = p.GetPlayerID();
            // The minion keys are shared with other minions; the slot, item and name keys are what
            // every client's Blade component reads.
            z.Set("pt_minion_born", ZNet.instance.GetTime().Ticks);
            z.Set("pt_minion_life", 1e12f);
            z.Set("pt_minion_keeper", id);
            z.Set("pt_tamer", id);
            z.Set(SlotKey, sl.Index);
            z.Set(ItemKey, sl.Item.m_dropPrefab.name + ":" + sl.Item.m_quality);
            z.Set(NameKey, sl.Item.m_shared.m_name);
            // The blade wears a copy tagged with the keeper's id, never the real item.
            go.GetComponent<Blade>().Arm(Copy(sl.Item, id));
            go.GetComponent<MinionLife>()?.Begin();

            var ai = go.GetComponent<MonsterAI>();
            if (ai != null)
            {
                Sense(ai);
                // The blade follows the keeper and starts alert.
                ai.SetFollowTarget(p.gameObject);
                ai.Alert();
            }
            sl.Blade = ch;
            sl.Id = z.m_uid;
            sl.MissingSince = -1f;
            sl.Back = null;
            sl.LastSwing = -9f;
            // Refilling only on a changed item keeps guard state across respawns of the same
            // weapon.
            if (sl.Guard.For != sl.Item) { sl.Guard.Fill(sl.Item); }
            sl.GuardShownAt = 0f;
            // Health is set from durability before the blade's first frame.
            Mirror(sl);
            Animated++;
            Link.Count("asc.forge.animate", 1);
            LastWhy = "animated";
            Once(ForgeMasterFx.Cue.Animate, ch.GetCenterPoint(), Vector3.up, 1f);
            return true;
        }

        /// <summary>Removes the slot's blade, by its owner or by asking the owner to.</summary>
        public static void Dismiss(Slot sl, ForgeMasterFx.Cue? cue)
        {
            // The blade is released from the circle first, so its AI and physics are restored
            // before it goes.
            if (sl.Alive)
            {
                UnGuard(sl.Blade);
                if (cue.HasValue) { Once(cue.Value, sl.Blade.GetCenterPoint(), Vector3.up, 1f); }
                var nv = sl.Blade.m_nview;
                // Only the owner may destroy the object; otherwise an RPC asks everybody, and the
                // handler registered in Blade.Awake acts only on the owner.
                if (nv.IsOwner()) { ZNetScene.instance.Destroy(sl.Blade.gameObject); }
                else { nv.InvokeRPC(ZNetView.Everybody, "PT_ForgeGone"); }
            }
            // The reserve is dropped and the slot cleared even when no living blade was found.
            MinionReserve.Drop(sl.Id);
            sl.Blade = null;
            sl.Id = ZDOID.None;
            sl.Back = null;
            sl.MissingSince = -1f;
        }

        public static void ResetForTests()
        {
            // Blades are dismissed quietly, then all bulwark, order, series, routing and slot
            // state goes back to its starting values and every status is hidden.
            ReleaseAll(true);
            foreach (var c in new List<Character>(guarded)) { UnGuard(c); }
            guarding = false;
            orderTarget = null;
            pendingEquip = null;
            rallyReady = 0f;
            seriesNext = 0f;
            Acting = null;
            routing = false;
            foreach (var sl in Slots)
            {
                sl.Item = null;
                sl.Back = null;
                sl.Broken = false;
                sl.Now = State.Empty;
                sl.Guard.Reset();
            }
            foreach (var id in new[] { "Forge.Host", "Forge.Order", "Forge.Guard", "Forge.Rally", "Forge.Mend" })
            { TimedStatus.Hide(id); }
        }

        /// <summary>Dismisses every living blade, with or without the release cue.</summary>
        public static void ReleaseAll(bool quiet)
        {
            foreach (var sl in Slots)
            {
                // Only living blades are dismissed, so dead slots keep their ids for Lost to clean
                // up.
                if (!sl.Alive) { continue; }
                var x = sl;
                Dismiss(x, quiet ? (ForgeMasterFx.Cue?)null : ForgeMasterFx.Cue.Release);
            }
        }

        /// <summary>
        /// The blade's health mirrors its item's durability, never shown below half a point while the blade stands.
        /// </summary>
        public static void Mirror(Slot sl)
        {
            var ch = sl.Blade;
            if (ch == null || sl.Item == null) { return; }

            // The keeper's own client decides the blade's health.
            var nv = ch.m_nview;
            // Ownership is claimed so the keeper's client is the one whose health values stick.
            if (!nv.IsOwner()) { nv.ClaimOwnership(); }

            // Example: max durability 200 gives max health 200; durability 0 shows 0.5 health, so
            // the blade never reads as dead from wear alone.
            var max = Mathf.Max(1f, sl.Item.GetMaxDurability());
            if (!Mathf.Approximately(ch.GetMaxHealth(), max)) { ch.SetMaxHealth(max); }
            var shown = Mathf.Clamp(sl.Item.m_durability, 0.5f, max);
            // The small tolerance avoids writing health on every frame for float noise.
            if (Mathf.Abs(ch.GetHealth() - shown) > 0.0005f) { ch.SetHealth(shown); }
        }

        private static void Keep(Player p, Slot sl)
        {
            var ch = sl.Blade;
            // Running dry breaks the blade at once, before anything else is checked this tick.
            if (sl.Item.m_durability <= 0.001f) { Break(p, sl); return; }
            Mirror(sl);
            // Guard state is published at most four times a second, and only by the owner.
            if (Time.time >= sl.GuardShownAt && ch.m_nview.IsOwner())
            {
                sl.GuardShownAt = Time.time + 0.25f;
                Constructs.Publish(ch.m_nview.GetZDO(), sl.Guard, p, Subject.None);
            }
            // A blade that has lost its weapon is armed again with a fresh copy.
            if (ch is Humanoid h && h.GetCurrentWeapon() == null)
            {
                ch.GetComponent<Blade>()?.Arm(Copy(sl.Item, p.GetPlayerID()));
            }

            var ai = ch.GetComponent<MonsterAI>();
            float reach = Leash();
            if (ai != null)
            {
                Sense(ai);
                // A target beyond the leash around the keeper is dropped.
                var aim = aiTarget(ai);
                // Guarded blades keep their target here, since Guarding has already cleared it.
                if (aim != null && !guarded.Contains(ch) && (aim.transform.position - p.transform.position).sqrMagnitude > reach * reach)
                { aiTarget(ai) = null; Dropped++; }
                // The follow target is set again each tick in case the AI dropped it.
                if (ai.GetFollowTarget() != p.gameObject) { ai.SetFollowTarget(p.gameObject); }
            }
            float gap = Vector3.Distance(ch.transform.position, p.transform.position);
            // Beyond the leash, or stuck, the blade is moved back to its station. The release cue
            // plays where it was and a smaller animate cue where it lands; Once still throttles
            // both to 0.5 s per cue.
            if (gap > reach || Stuck(p, sl, ch, gap))
            {
                sl.StuckAt = -1f;
                Once(ForgeMasterFx.Cue.Release, ch.GetCenterPoint(), Vector3.up, 1f);
                Place(ch, Floor.Under(Beside(p, sl.Index) + Vector3.up, 2f, 10f));
                Once(ForgeMasterFx.Cue.Animate, ch.GetCenterPoint(), Vector3.up, 0.7f);
            }
            // Mode 1 makes every client draw the blade in its raised guard spin.
            sl.Now = guarded.Contains(ch) ? State.Guard : State.Alive;
            Mode(ch, sl.Now == State.Guard ? 1 : 0);
        }

        /// <summary>
        /// Direct access to MonsterAI's private target field: reading it gives the AI's current
        /// target, and writing null clears it.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> aiTarget = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");

        private static void Break(Player p, Slot sl)
        {
            var ch = sl.Blade;
            // Durability is forced to exactly zero, so Tick's break check holds until the item is
            // mended.
            sl.Item.m_durability = 0f;
            sl.Broken = true;
            sl.ReviveAt = Time.time + Cooldowns.Of(T("forge.revive-seconds"), Subject.PassiveEffect);
            Broke++;
            Link.Count("asc.forge.broke", 1);
            ForgeMasterFx.Play(ForgeMasterFx.Cue.Break, ch.GetCenterPoint(), Vector3.up, 1f);
            p.Message(MessageHud.MessageType.TopLeft, string.Format(
                L.Id("ui.forge.broke", "{0} broke and stops fighting"),
                Localization.instance.Localize(sl.Item.m_shared.m_name)));
            // A broken recall never strikes and plays no launch cue; it just flies home and is
            // dismissed on arrival, without equipping.
            StartRecall(p, sl, false, true);
        }

        /// <summary>
        /// True when the blade has been far from its keeper, without closing on its goal and without being
        /// engaged in a fight near the keeper, for long enough that bringing it back is the right answer.
        /// </summary>
        private static bool Stuck(Player p, Slot sl, Character c, float gap)
        {
            var ai = c.GetComponent<MonsterAI>();
            // The goal is the AI's living target, or the keeper when there is none.
            var reach = ai != null ? aiTarget(ai) : null;
            if (reach != null && reach.IsDead()) { reach = null; }
            var goal = reach != null ? reach : p;
            var dist = Vector3.Distance(c.transform.position, goal.transform.position);
            // Engaged needs the target to lie within the leash of the keeper, and the blade to be
            // within the target's radius plus 4 m, mid-attack, or to have swung within
            // forge.stuck-seconds.
            var engaged = reach != null
                && Vector3.Distance(reach.transform.position, p.transform.position) <= Leash()
                && (dist <= reach.GetRadius() + 4f || c.InAttack() || Time.time - sl.LastSwing < T("forge.stuck-seconds"));
            if (gap <= T("forge.stuck-distance") || guarded.Contains(c) || engaged)
            {
                sl.StuckAt = -1f;
                return false;
            }
            // The clock restarts when the goal changes or the blade gets more than 0.5 m closer.
            // Example: with stuck-seconds 3, a blade 12 m from its goal at t=0 and 11.8 m at t=2
            // is stuck at t=3; at 11.4 m at t=2 the clock would restart.
            if (sl.StuckAt < 0f || sl.StuckGoal != goal || dist < sl.StuckGap - 0.5f)
            {
                sl.StuckAt = Time.time;
                sl.StuckGoal = goal;
                sl.StuckGap = dist;
                return false;
            }
            return Time.time - sl.StuckAt >= T("forge.stuck-seconds");
        }

        /// <summary>Sets position and movement together, so the next physics step does not undo the move.</summary>
        internal static void Place(Character c, Vector3 at)
        {
            c.transform.position = at;
            var body = c.m_body;
            if (body != null)
            {
                body.position = at;
                // Velocity is cleared only on a non-kinematic body; guarded and recalling blades
                // are kinematic and are moved purely by position.
                if (!body.isKinematic) { body.linearVelocity = Vector3.zero; }
            }
        }

        private static HitOutcome WearFromHit(Character blade, HitData hit)
        {
            var me = Player.m_localPlayer;
            var st = S;
            var keep = blade.GetComponent<Blade>();
            // Only the keeper's client, with stats loaded and a living keeper, turns the hit into
            // wear; any other client gets None.
            if (me == null || st == null || me.IsDead() || keep == null || keep.Keeper != me.GetPlayerID()) { return HitOutcome.None; }
            var sl = SlotFor(blade);
            if (sl?.Item == null) { return HitOutcome.None; }
            var dmg = hit.m_damage;
            var total = Constructs.Sum(in dmg, false);
            if (total <= 0f || float.IsNaN(total)) { return HitOutcome.None; }

            // A hit the guard evades costs no durability and plays no hit effect.
            var d = Constructs.Defend(me, Subject.None, sl.Guard, hit, ref dmg, false, blade, out var soaked);
            if (d) { return HitOutcome.Evaded; }
            var max = sl.Item.GetMaxDurability();
            // Example: 40 soaked with forge.hit-wear 0.5 gives 20, but a cap of 0.05 on max
            // durability 200 limits it to 10; a durability rate of 1 and 20% saved leave 8 before
            // Constructs.Limit.
            var wear = Mathf.Min(soaked * T("forge.hit-wear"), T("forge.hit-wear-cap") * max);
            var a = DurabilityAffixes.Saved(sl.Item);
            var take = Constructs.Limit(wear * Game.m_durabilityRate * (1f - a), max, me, Subject.None);
            sl.Item.m_durability = Mathf.Max(0f, sl.Item.m_durability - take);
            return HitOutcome.Landed;
        }

        /// <summary>Stagger and pushback from a hit the blade took.</summary>
        private static void Stagger(Character blade, HitData hit)
        {
            // A full stagger happens only at a multiplier of 100 or more; pushback and stagger
            // damage always apply. Immune calls this only for hits that landed.
            if (hit.m_staggerMultiplier >= 100f && !blade.IsDead()) { blade.Stagger(hit.m_dir); }
            blade.ApplyPushback(hit.m_dir, hit.m_pushForce);
            blade.AddStaggerDamage(hit.m_damage.GetTotalStaggerDamage() * hit.m_staggerMultiplier, hit.m_dir, hit);
        }

        /// <summary>
        /// One swing is one attack: the item is worn once per swing, however many targets the swing meets.
        /// </summary>
        internal static void OnBladeHit(Character target, HitData hit, Character by)
        {
            // Only blades whose keeper is the local player, and whose stored slot index still
            // points at this very blade, are handled.
            if (by == null || !blades.Contains(by)) { return; }
            var me = Player.m_localPlayer;
            var keep = by.GetComponent<Blade>();
            if (me == null || keep == null || keep.Keeper != me.GetPlayerID()) { return; }
            var idx = keep.SlotIndex;
            if (idx < 0 || idx >= Slots.Length) { return; }
            var sl = Slots[idx];
            if (sl.Blade != by || sl.Item == null) { return; }

            // Inheriting is skipped while Route delivers the keeper's own hit, which already
            // carries the keeper's bonuses; ailments are captured under the Construct subject.
            if (!routing) { Inherit(me, sl, by, hit); CrossAilments.Capture(target, hit, S, Subjects.Of(Subject.Construct)); }
            // Recall strikes stop here, so they neither wear the item nor smite.
            if (rallying) { return; }

            var swing = (by as Humanoid)?.m_currentAttack;
            // Example: slash 30 plus fire 10 is 40, and forge.drain-per-hit 0.05 takes 2
            // durability, scaled by the durability rate and the saved share.
            if (swing != null && (!wornBy.TryGetValue(by, out var started) || started != swing))
            {
                wornBy[by] = swing;
                var a = DurabilityAffixes.Saved(sl.Item);
                var dmg = hit.m_damage;
                var total = dmg.m_damage + dmg.m_blunt + dmg.m_slash + dmg.m_pierce + dmg.m_fire + dmg.m_frost + dmg.m_lightning + dmg.m_poison + dmg.m_spirit;
                sl.Item.m_durability = Mathf.Max(0f, sl.Item.m_durability - Mathf.Max(0f, total) * Mathf.Max(0f, T("forge.drain-per-hit")) * Game.m_durabilityRate * (1f - a));
                Worn++;
                sl.LastSwing = Time.time;
            }

            // Without Kinship, a Sceptre blade's hit keeps only its physical part and its element
            // becomes one Smite blast per swing; the smiting flag stops the blast's own hits from
            // casting again.
            if (!smiting && !routing && Sceptres.Is(sl.Item) && !(S?.Has(Stat.ForgeKinship) ?? false))
            {
                hit.m_damage = Sceptres.PhysicalOf(hit.m_damage);
                var wpn = (by as Humanoid)?.GetCurrentWeapon();
                if (wpn != null && SmiteDue(sl, swing))
                {
                    smiting = true;
                    try { Smite.CastBy(by, wpn, Sceptres.ElementalOf(wpn.GetDamage()), target.transform.position); }
                    finally { smiting = false; }
                }
            }

            // Hits on the ordered target get their own impact cue.
            if (target == orderTarget && orderTarget != null)
            { ForgeMasterFx.Play(ForgeMasterFx.Cue.SeriesHit, hit.m_point, -hit.m_dir, 1f); }
        }

        [ThreadStatic]
        private static bool smiting;

        public static int BladeSmites;

        /// <summary>
        /// A swing carries one Sceptre blast, not one per victim.
        /// </summary>
        private static bool SmiteDue(Slot sl, Attack swing)
        {
            // A null swing never smites, and a swing already recorded on the slot does not smite
            // again.
            if (swing == null || sl.Smote == swing) { return false; }
            sl.Smote = swing;
            BladeSmites++;
            Link.Count("asc.forge.blade.smite", 1);
            return true;
        }

        /// <summary>
        /// The context the real item gives an attack of the keeper's, read without a wielder.
        /// </summary>
        private static Subjects ContextOf(ItemDrop.ItemData real)
        {
            // The context comes from the real item's affixes, read without a wielder, as an
            // attack-sourced hit.
            var hits = WeaponAffixes.For(real, false, false, null);
            return HitContext.Of(hits, HitSource.Attack, false, false, false, HitTag.None);
        }

        private static Subjects With(Subjects ctx, params Subject[] chips)
        {
            // Adds each subject to ctx and returns it, so callers can chain it into a stat query.
            foreach (var c in chips) { ctx.Add(c); }
            return ctx;
        }

        /// <summary>
        /// The share of the keeper's own bonuses a blade inherits: all of them with Forging Kinship, the tuned
        /// share with Forging Reach, none otherwise.
        /// </summary>
        public static float InheritShare(StatSet s)
        {
            if (s == null) { return 0f; }
            if (s.Has(Stat.ForgeKinship)) { return 1f; }
            if (!s.Has(Stat.ForgeInherit)) { return 0f; }
            return Mathf.Max(0f, T("forge.inherit"));
        }

        /// <summary>
        /// The keeper's damage increase for the real item, asked for one damage type and its group.
        /// </summary>
        public static float SmithIncrease(StatSet s, ItemDrop.ItemData real, Subject type, Subject group)
        {
            if (s == null || real == null) { return 0f; }
            // The keeper's damage percent is asked for the real item's context plus the damage
            // type and its group.
            return s.Get(Stat.DamagePct, With(ContextOf(real), type, group));
        }

        /// <summary>
        /// How fast the blade swings: its minion speed plus the inherited share of the keeper's attack speed for
        /// the real item, scaled by Kinship's tuned speed when that is taken.
        /// </summary>
        public static float AttackSpeedOf(Character c, float minion)
        {
            // Non-blades, and blades of other keepers, keep the minion speed unchanged.
            if (c == null || !blades.Contains(c)) { return minion; }
            var me = Player.m_localPlayer;
            var st = S;
            var keep = c.GetComponent<Blade>();
            if (me == null || st == null || keep == null || keep.Keeper != me.GetPlayerID()) { return minion; }
            var li = keep.SlotIndex;
            var real = li >= 0 && li < Slots.Length ? Slots[li].Item : null;
            var share = InheritShare(st);
            // Example: minion 0.2, share 0.5 and keeper attack speed 0.4 give 0.4, so the result
            // is 1.4 - 1 = 0.4; with Kinship speed 0.8 it becomes 1.4 × 0.8 - 1 = 0.12. The
            // multiplier before Kinship never drops under 0.3.
            var player = minion + (real != null && share > 0f ? share * st.Get(Stat.AttackSpeedPct, ContextOf(real)) : 0f);
            var kinship = st.Has(Stat.ForgeKinship) ? Mathf.Max(0.05f, T("forge.kinship-speed")) : 1f;
            return Mathf.Max(0.3f, 1f + player) * kinship - 1f;
        }

        [ThreadStatic]
        private static bool routing;
        /// <summary>
        /// While set, the InHand patch makes the local player's current weapon this item, so hit
        /// building reads the blade's copy.
        /// </summary>
        [ThreadStatic]
        public static ItemDrop.ItemData Acting;

        public static int Routed;
        public static int BladeBlows;
        public static int ReRouted;
        public static float LastRoutedDamage;
        public static float LastRoutedBase;
        public static float LastInheritPhysical = 1f;
        public static float LastInheritFire = 1f;
        public static float LastRoutedElemental;
        public static int LastRoutedSlot = -1;

        private static void Inherit(Player me, Slot sl, Character by, HitData hit)
        {
            var s = S;
            // Only Forging Reach without Kinship inherits here, because with Kinship Route
            // replaces the whole hit.
            if (s == null || !s.Has(Stat.ForgeInherit) || s.Has(Stat.ForgeKinship)) { return; }
            var share = InheritShare(s);
            if (share <= 0f) { return; }
            var minion = CreatureBonuses.DamageIncrease(by) + ElementalBonuses.Read(me, Stat.MinionDamagePct);
            var den = Mathf.Max(0.01f, 1f + minion);
            // Each factor is (1 + minion + share × keeper increase) / (1 + minion). Example:
            // minion 0.2, share 0.5 and a slash increase of 0.6 give 1.5 / 1.2 = 1.25, so 40 slash
            // becomes 50.
            float F(Subject type, Subject group) { return Mathf.Max(0f, 1f + minion + share * SmithIncrease(s, sl.Item, type, group)) / den; }
            ref var dmg = ref hit.m_damage;
            var pB = F(Subject.Blunt, Subject.Physical);
            var pS = F(Subject.Slashing, Subject.Physical);
            var pP = F(Subject.Piercing, Subject.Physical);
            var pF = F(Subject.Fire, Subject.Elemental);
            dmg.m_blunt *= pB; dmg.m_slash *= pS; dmg.m_pierce *= pP; dmg.m_fire *= pF;
            dmg.m_frost *= F(Subject.Frost, Subject.Elemental);
            dmg.m_lightning *= F(Subject.Lightning, Subject.Elemental);
            // Poison and spirit have no wider group, so each is passed as its own group.
            dmg.m_poison *= F(Subject.Poison, Subject.Poison);
            dmg.m_spirit *= F(Subject.Spirit, Subject.Spirit);
            LastInheritPhysical = Mathf.Max(pB, Mathf.Max(pS, pP));
            LastInheritFire = pF;
            // The inherit cue plays only when some physical or fire factor raises damage by more
            // than 1%.
            if (Mathf.Max(LastInheritPhysical, pF) > 1.01f)
            { ForgeMasterFx.Play(ForgeMasterFx.Cue.Inherit, hit.m_point, -hit.m_dir, 1f); }
        }

        /// <summary>Whether a hit carries the living steel tag, in the current context or on the hit itself.</summary>
        public static bool IsLivingSteel(HitData hit)
        {
            // The tag counts whether it is on the current context stack or was remembered on the
            // hit.
            return ((HitContext.Current | CriticalHits.TagsOf(hit)) & HitTag.LivingSteel) != 0;
        }

        /// <summary>
        /// The hit the keeper would strike with the real item's attack, with the blade's copy as the acting weapon.
        /// </summary>
        public static HitData Remake(Player me, Slot sl, Character target, Vector3 point, Vector3 dir)
        {
            // Returns null when the keeper, the blade's copy, the real item's attack or the target
            // is missing.
            var weapon = (sl?.Blade as Humanoid)?.GetCurrentWeapon();
            var a = sl?.Item?.m_shared?.m_attack;
            if (me == null || weapon == null || a == null || target == null) { return null; }
            // The real item's attack is cloned and given the keeper as wielder and the blade's
            // copy as weapon.
            var clone = a.Clone();
            clone.m_character = me;
            clone.m_weapon = weapon;
            // Acting and the affix override are saved and restored in finally, so any values set
            // by an enclosing call come back even if HitBuilder.Make throws.
            var wOverride = WeaponAffixes.Override;
            var pActing = Acting;
            Acting = weapon;
            WeaponAffixes.Override = weapon;
            try { return HitBuilder.Make(clone, target, point, dir, 1f, HitTag.LivingSteel); }
            finally { Acting = pActing; WeaponAffixes.Override = wOverride; }
        }

        private static void Route(Player me, Slot sl, Character blade, Character target, Vector3 point, Vector3 dir)
        {
            var weapon = (blade as Humanoid)?.GetCurrentWeapon();
            // A dead or missing target, or a blade with no weapon, gets no routed hit.
            if (weapon == null || sl.Item.m_shared.m_attack == null || target == null || target.IsDead()) { return; }

            var oldOverride = WeaponAffixes.Override;
            routing = true;
            Acting = weapon;
            WeaponAffixes.Override = weapon;
            var oldAction = HitContext.ActionOverride;
            var ownerAttack = (blade as Humanoid)?.m_currentAttack;
            // The action identity becomes the blade's current swing, its hash with the sign bit
            // set, or stays as it was when the blade has no swing.
            HitContext.ActionOverride = ownerAttack != null ? ownerAttack.GetHashCode() | int.MinValue : HitContext.ActionOverride;
            try
            {
                var route = Remake(me, sl, target, point, dir);
                if (route == null) { return; }

                // A Sceptre blade strikes plain metal; its element comes as its own blast at the same point.
                var aim = Sceptres.Is(sl.Item);
                if (aim) { route.m_damage = Sceptres.PhysicalOf(route.m_damage); }

                LastRoutedElemental = route.m_damage.GetTotalElementalDamage();
                LastRoutedSlot = sl.Index;
                // The keeper's hit is scaled by forge.kinship-damage; negative tuning counts as
                // zero.
                route.m_damage.Modify(Mathf.Max(0f, T("forge.kinship-damage")));
                // The blade's hit raises no skill of the keeper's.
                route.m_skillRaiseAmount = 0f;
                // the blade swings with the player's hand, so it is not a thrown thing
                route.m_ranged = false;
                // The base is recorded after the Kinship scaling and before delivery.
                LastRoutedBase = route.GetTotalDamage();
                // The Living Steel tag is pushed only around remembering the crit context, and
                // popped in finally.
                var push = HitContext.Push(HitTag.LivingSteel);
                try
                {
                    CriticalHits.Remember(route, PassiveTree.Effects.ContextOutgoingMult(route.m_skill, route, S, me), false);
                }
                finally { HitContext.Pop(push); }
                HitBuilder.Deliver(target, route, HitTag.LivingSteel);
                Routed++;
                Link.Count("asc.forge.blade.hit", 1);
                LastRoutedDamage = route.GetTotalDamage();
                ForgeMasterFx.Play(ForgeMasterFx.Cue.Kinship, point, -dir, 1f);
                // A Sceptre blade adds one ground blast per swing at the target, scaled like the
                // routed hit.
                if (aim && SmiteDue(sl, ownerAttack))
                {
                    var push2 = HitContext.Push(HitTag.LivingSteel);
                    try { Sceptres.CastOnGround(me, weapon, Mathf.Max(0f, T("forge.kinship-damage")), target.transform.position); }
                    finally { HitContext.Pop(push2); }
                }
            }
            finally { routing = false; Acting = null; WeaponAffixes.Override = oldOverride; HitContext.ActionOverride = oldAction; }
        }

        // ==================== Hammer's Order ==================

        private static Character orderTarget;
        /// <summary>
        /// When the named target stops counting: OnManualHit sets it forge.order-seconds ahead.
        /// </summary>
        private static float orderUntil;
        /// <summary>
        /// Earliest time any blade may start its next swing at the ordered target; the Series patch
        /// shares it across all blades so they take turns.
        /// </summary>
        private static float seriesNext;
        public static int OrderSet;

        public static Character OrderTarget
        {
            // An expired or dead target reads as no target.
            get { return orderTarget != null && !orderTarget.IsDead() && Time.time < orderUntil ? orderTarget : null; }
        }

        /// <summary>
        /// A hit of the keeper's own names the enemy struck as the target of every living blade.
        /// </summary>
        internal static void OnManualHit(Player p, Character target)
        {
            // Needs Hammer's Order, at least one living blade, and a living target that is not
            // itself a blade.
            if (!Has(Stat.ForgeOrder) || AliveCount == 0 || target == null || blades.Contains(target) || target.IsDead()) { return; }
            // The cue plays only when the target changes; hitting the same enemy again just
            // extends the order.
            if (OrderTarget != target) { ForgeMasterFx.Play(ForgeMasterFx.Cue.Order, target.GetTopPoint(), Vector3.up, 1f); }
            orderTarget = target;
            orderUntil = Time.time + T("forge.order-seconds");
            OrderSet++;
            Link.Count("asc.forge.order", 1);
            TimedStatus.Show("Forge.Order", "Hammer's Order",
                "Your living weapons strike the enemy you named, one after another.",
                "v2:attack-combo", T("forge.order-seconds"), false, null, false, false,
                StatusIcons.Stats(Stat.ForgeOrder));
        }

        private static void Order(Player p)
        {
            var t = OrderTarget;
            // The field is cleared whenever the order has lapsed.
            if (t == null) { orderTarget = null; return; }
            var reach = Leash();
            // A target beyond the leash of the keeper ends the order.
            if ((t.transform.position - p.transform.position).sqrMagnitude > reach * reach) { orderTarget = null; return; }
            foreach (var sl in Slots)
            {
                // Recalling and guarded blades are not sent at the target.
                if (!sl.Alive || sl.Back != null || guarded.Contains(sl.Blade)) { continue; }
                var ai = sl.Blade.GetComponent<MonsterAI>();
                if (ai == null) { continue; }
                // The AI is retargeted and alerted only when its target differs.
                if (aiTarget(ai) != t)
                {
                    aiTarget(ai) = t;
                    ai.Alert();
                }
            }
        }

        public static float SeriesGap(Character blade)
        {
            // The gap between blows of a series, shortened by the blade's own attack speed.
            return Mathf.Max(0.05f, T("forge.order-gap")) / Mathf.Max(0.3f, 1f + (blade != null ? CreatureBonuses.MinionAttackSpeed(blade) : 0f));
        }

        /// <summary>
        /// Counts of series swings refused and allowed by the Series patch.
        /// </summary>
        public static int SeriesDenied;
        public static int SeriesAllowed;

        // ==================== Weapon Bulwark ==================

        public static bool GuardOn { get { return guarding && guarded.Count > 0; } }

        /// <summary>
        /// Blades in the circle right now.
        /// </summary>
        public static int GuardCount { get { return guarded.Count; } }

        /// <summary>
        /// While the keeper blocks, nearby blades stop fighting and circle the keeper, taking part of each hit.
        /// </summary>
        private static void Guarding(Player p)
        {
            // Each frame of blocking renews the 0.15 s window checked next.
            if (Has(Stat.ForgeGuard) && p.IsBlocking() && !p.IsDead()) { blockSeen = Time.time; }
            // The circle breaks when the stat is missing, the keeper dies, or no block was seen in
            // the last 0.15 s, which carries it over brief gaps between block frames.
            if (!Has(Stat.ForgeGuard) || p.IsDead() || !(Time.time - blockSeen < 0.15f))
            {
                if (guarding)
                {
                    foreach (var c in new List<Character>(guarded)) { UnGuard(c); }
                    guarding = false;
                    TimedStatus.Hide("Forge.Guard");
                }
                return;
            }
            // Forming the circle resets the caught-damage total; the form cue plays only when a
            // blade is alive.
            if (!guarding)
            {
                guarding = true;
                guardSum = 0f;
                if (AliveCount > 0) { ForgeMasterFx.Play(ForgeMasterFx.Cue.GuardForm, p.GetCenterPoint(), p.transform.forward, 1f); }
            }
            var reach = T("forge.guard-reach");
            var radius = Mathf.Max(0.5f, T("forge.guard-radius"));
            // Each tick may recruit living, non-recalling blades within forge.guard-reach that
            // still have health; recruits lose their target, their AI and their physics so Place
            // alone moves them.
            foreach (var sl in Slots)
            {
                if (!sl.Alive || sl.Back != null) { continue; }
                var c = sl.Blade;
                if (guarded.Contains(c)) { continue; }
                if ((c.transform.position - p.transform.position).sqrMagnitude > reach * reach || c.GetHealth() <= 0f) { continue; }
                guarded.Add(c);
                var ai = c.GetComponent<MonsterAI>();
                if (ai != null) { aiTarget(ai) = null; ai.enabled = false; }
                c.SetMoveDir(Vector3.zero);
                if (c.m_body != null) { c.m_body.isKinematic = true; }
            }
            // The circle turns faster for a moment after it catches a hit.
            guardAngle = Mathf.Repeat(guardAngle + Time.deltaTime * (50f + 160f * Mathf.Clamp01(1f - (Time.time - guardPulseAt) / 0.3f)), 360f);
            // The count spaces the blades evenly around the keeper.
            int count = 0;
            foreach (var sl in Slots) { if (sl.Alive && guarded.Contains(sl.Blade)) { count++; } }
            int k = 0;
            var forward = p.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f) { forward = Vector3.forward; }
            forward.Normalize();
            foreach (var sl in Slots)
            {
                if (!sl.Alive || !guarded.Contains(sl.Blade)) { continue; }
                var c = sl.Blade;
                // Example: three guarded blades sit at 0°, 120° and 240° from the keeper's flat
                // facing, plus the shared guardAngle.
                var ang = 360f * k / Mathf.Max(1, count) + guardAngle;
                k++;
                var dir = Quaternion.Euler(0f, ang, 0f) * forward;
                var want = p.transform.position + dir * radius;
                // Each blade slides toward its spot at up to 16 m/s and faces outward along its
                // spoke.
                Place(c, Vector3.MoveTowards(c.transform.position, want, 16f * Time.deltaTime));
                c.transform.rotation = Quaternion.LookRotation(dir);
            }
            // The status is refreshed every tick for 0.6 s, with the rounded caught damage shown
            // once any has been caught.
            TimedStatus.Show("Forge.Guard", "Weapon Bulwark",
                "Your living weapons circle you and take part of each hit on their durability.",
                "v2:block", 0.6f, false, guardSum > 0f ? Mathf.RoundToInt(guardSum).ToString() : null, false, false,
                StatusIcons.Stats(Stat.ForgeGuard));
        }

        private static void UnGuard(Character c)
        {
            // Blades not in the circle are left as they are.
            if (c == null || !guarded.Remove(c)) { return; }
            var ai = c.GetComponent<MonsterAI>();
            // The AI and physics are restored, undoing what Guarding and StartRecall turned off.
            if (ai != null) { ai.enabled = true; }
            if (c.m_body != null) { c.m_body.isKinematic = false; }
        }

        // ==================== Call of the Anvil ==================

        public static float RallyLeft { get { return Mathf.Max(0f, rallyReady - Time.time); } }

        /// <summary>
        /// Sends the blade flying home. With Call of the Anvil ready it strikes the enemies on its way.
        /// </summary>
        public static void StartRecall(Player p, Slot sl, bool equip, bool broken = false)
        {
            // A dead blade has nothing to recall.
            if (!sl.Alive) { return; }
            var c = sl.Blade;
            UnGuard(c);
            // Striking needs a recall that is not from a break, the Call of the Anvil stat, and
            // its cooldown over; a striking recall starts the cooldown at launch.
            var strikes = !broken && Has(Stat.ForgeRally) && Time.time >= rallyReady;
            if (strikes)
            {
                var cd = Cooldowns.Of(T("forge.rally-cooldown"), Subject.PassiveEffect);
                rallyReady = Time.time + cd;
                TimedStatus.Show("Forge.Rally", "Call of the Anvil recharging",
                    "Your next recall strikes the enemies on its way again when this ends.",
                    "v2:weapon-swords", cd, false, null, false, false,
                    StatusIcons.Stats(Stat.ForgeRally));
            }
            var at = c.transform.position;
            // Line, From and Last all start at the blade's position.
            sl.Back = new Recall { Strikes = strikes, Equip = equip, Start = Time.time, Last = at, Line = at, From = at, Side = sl.Index % 2 == 0 ? -1 : 1 };
            var ai = c.GetComponent<MonsterAI>();
            // As in the circle, the AI is turned off and the body made kinematic so Fly places it
            // directly.
            if (ai != null) { aiTarget(ai) = null; ai.enabled = false; }
            c.SetMoveDir(Vector3.zero);
            if (c.m_body != null) { c.m_body.isKinematic = true; }
            if (!broken) { ForgeMasterFx.Play(ForgeMasterFx.Cue.RallyLaunch, c.GetCenterPoint(), p.GetCenterPoint() - c.GetCenterPoint(), 1f); }
            sl.Now = State.Recall;
            // Mode 2 makes every client draw the point-first spin of a flight home.
            Mode(c, 2);
        }

        private static void Fly(Player p, Slot sl)
        {
            var c = sl.Blade;
            var r = sl.Back;
            // Health keeps mirroring durability during the flight.
            Mirror(sl);
            // Home is 0.3 m to the keeper's right, and it moves with the keeper.
            var home = p.transform.position + p.transform.right * 0.3f;
            // Example: forge.rally-speed 12 and a minion move bonus of 0.25 give 15 m/s; the speed
            // is at least 4 m/s times a multiplier of at least 0.3.
            var speed = Mathf.Max(4f, T("forge.rally-speed")) * Mathf.Max(0.3f, 1f + CreatureBonuses.MinionMoveSpeed(c));
            var from = c.transform.position;
            // The straight distance home is measured once, on the first frame of the flight.
            if (r.Total <= 0f) { r.Total = Vector3.Distance(r.Line, home); }
            var line = Vector3.MoveTowards(r.Line, home, speed * Time.deltaTime);
            r.Line = line;
            var left = Vector3.Distance(line, home);
            // If the keeper moves away, the remaining distance can exceed the first total, so the
            // larger is used and progress stays between 0 and 1.
            var total = Mathf.Max(r.Total, left, 0.01f);
            var done = 1f - left / total;
            // The flight bows out to one side of the straight line home.
            var across = home - r.From;
            across.y = 0f;
            var side = across.sqrMagnitude > 0.0001f ? Vector3.Cross(Vector3.up, across.normalized) : p.transform.right;
            // Example: a 3 m flight bows by 1 × 0.6 = 0.6 m, and any flight of 5 m or more by 1 to
            // 2 m, all times forge.fx-motion. The sine makes the bow zero at both ends and largest
            // halfway.
            var bow = Mathf.Clamp(total * 0.1f, 1f, 2f) * Mathf.Clamp01(total / 5f) * Mathf.Max(0f, T("forge.fx-motion"));
            var to = line + side * (r.Side * bow * Mathf.Sin(done * Mathf.PI));
            var look = to - from;
            look.y = 0f;
            if (look.sqrMagnitude > 0.0001f) { c.transform.rotation = Quaternion.LookRotation(look); }
            Place(c, to);
            if (r.Strikes)
            {
                var width = Mathf.Max(0.2f, T("forge.rally-width"));
                near.Clear();
                // Candidates are gathered in a sphere around this frame's path segment, then kept
                // only if their distance to the segment is within the width plus their own radius.
                Character.GetCharactersInRange((from + to) * 0.5f, (to - from).magnitude * 0.5f + width + 0.6f, near);
                foreach (var e in near)
                {
                    if (e == null || e == c || e.IsDead() || r.Hit.Contains(e) || !BaseAI.IsEnemy(c, e)) { continue; }
                    var pos = e.transform.position;
                    var on = ClosestOn(from, to, pos);
                    on.y = pos.y;
                    if ((pos - on).magnitude > width + e.GetRadius()) { continue; }
                    r.Hit.Add(e);
                    Strike(c, e);
                }
            }
            r.Last = to;
            // The flight ends within 0.6 m of home or after three seconds. The blade is dismissed
            // without a cue, the slot waits forge.animate-delay, and an equip recall leaves the
            // item pending for two seconds.
            if ((line - home).sqrMagnitude < 0.36f || Time.time - r.Start > 3f)
            {
                ForgeMasterFx.Play(ForgeMasterFx.Cue.RallyArrive, p.GetCenterPoint() + p.transform.right * 0.3f, Vector3.up, 1f);
                var item = sl.Item;
                var equip = r.Equip;
                Dismiss(sl, null);
                sl.ReadyAt = Time.time + T("forge.animate-delay");
                if (equip && item != null)
                {
                    pendingEquip = item;
                    pendingUntil = Time.time + 2f;
                }
            }
            // Tried at once, so an arrival can equip in the same frame.
            TryEquip(p);
        }

        private static Vector3 ClosestOn(Vector3 a, Vector3 b, Vector3 x)
        {
            var ab = b - a;
            var len = ab.sqrMagnitude;
            // A near-zero segment returns its start point.
            if (len < 1e-06f) { return a; }
            // Projects x onto the segment and clamps to its ends.
            return a + ab * Mathf.Clamp01(Vector3.Dot(x - a, ab) / len);
        }

        /// <summary>Equips a recalled weapon once the keeper is free to, within a short while of its return.</summary>
        private static void TryEquip(Player p)
        {
            if (pendingEquip == null) { return; }
            // A request lapses after its window or once the item has left the inventory.
            if (Time.time > pendingUntil || !p.GetInventory().ContainsItem(pendingEquip)) { pendingEquip = null; return; }
            // Attacks and dodges only delay the equip; the request is tried again on later ticks
            // until its window closes.
            if (p.InAttack() || p.InDodge()) { return; }
            equipping = true;
            try
            {
                // The equipping flag lets this call pass the RecallKey patch; a refused equip
                // stays pending.
                if (p.EquipItem(pendingEquip, true)) { pendingEquip = null; }
            }
            finally { equipping = false; }
        }

        private static void Strike(Character blade, Character target)
        {
            var weapon = (blade as Humanoid)?.GetCurrentWeapon();
            if (weapon == null) { return; }
            var hit = new HitData();
            // The rally hit uses the copy's damage scaled by forge.rally-damage, half the weapon's
            // attack force as push, and can be blocked or dodged.
            hit.m_damage = weapon.GetDamage();
            hit.m_damage.Modify(Mathf.Max(0f, T("forge.rally-damage")));
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = (target.transform.position - blade.transform.position).normalized;
            hit.m_pushForce = weapon.m_shared.m_attackForce * 0.5f;
            hit.m_staggerMultiplier = 1f;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.m_skill = weapon.m_shared.m_skillType;
            hit.m_toolTier = (short)weapon.m_shared.m_toolTier;
            hit.m_hitType = HitData.HitType.EnemyHit;
            // The blade is the attacker, so the Credit patch and OnBladeHit still see its hits.
            hit.SetAttacker(blade);
            rallying = true;
            // The flag is cleared in finally even if Damage throws.
            try { target.Damage(hit); }
            finally { rallying = false; }
            RallyStrikes++;
            Link.Count("asc.forge.rally", 1);
            LastStrikeDamage = hit.GetTotalDamage();
            LastStruck = target;
            ForgeMasterFx.Play(ForgeMasterFx.Cue.RallyHit, hit.m_point, -hit.m_dir, 1f);
        }

        /// <summary>
        /// Hotbar overlay added once to each element: a frame ring tinted by the slot's state and a
        /// dark bar that fills from the bottom while a broken blade waits to revive.
        /// </summary>
        private sealed class SlotMark : MonoBehaviour
        {
            private Image ring;
            private Image shade;

            public static SlotMark Of(Transform t)
            {
                // An element already marked reuses its component.
                var m = t.GetComponent<SlotMark>();
                if (m != null) { return m; }
                m = t.gameObject.AddComponent<SlotMark>();
                m.Build();
                return m;
            }

            private void Build()
            {
                var rt = (RectTransform)transform;
                Image Make(string n)
                {
                    var go = new GameObject("PT_ForgeMark_" + n, typeof(RectTransform), typeof(Image));
                    ((RectTransform)go.transform).SetParent(rt, false);
                    var im = go.GetComponent<Image>();
                    // The overlay does not catch clicks, so the hotbar slot stays usable.
                    im.raycastTarget = false;
                    return im;
                }
                shade = Make("shade");
                var sr = shade.rectTransform;
                // The shade is pinned to the bottom edge, 3 px in from the sides and bottom; Show
                // sets its height.
                sr.anchorMin = new Vector2(0f, 0f);
                sr.anchorMax = new Vector2(1f, 0f);
                sr.pivot = new Vector2(0.5f, 0f);
                sr.offsetMin = new Vector2(3f, 3f);
                sr.offsetMax = new Vector2(-3f, 3f);

                ring = Make("ring");
                ring.sprite = UI.RaritySlotFx.SlotFrame;
                ring.type = Image.Type.Simple;
                ring.preserveAspect = false;
                var rr = ring.rectTransform;
                // The ring stretches over the whole slot with a 1 px overhang on each side.
                rr.anchorMin = Vector2.zero;
                rr.anchorMax = Vector2.one;
                rr.offsetMin = new Vector2(-1f, -1f);
                rr.offsetMax = new Vector2(1f, 1f);
            }

            public void Show(Slot sl)
            {
                // A null slot or an empty state hides the ring and the shade.
                var any = sl != null && sl.Now != State.Empty;
                ring.enabled = any;
                if (!any) { shade.enabled = false; return; }
                Color c;
                switch (sl.Now)
                {
                    case State.Alive: c = new Color(1f, 0.55f, 0.18f, 0.9f); break;
                    case State.Guard: c = new Color(0.62f, 0.8f, 1f, 0.95f); break;
                    case State.Recall: c = new Color(1f, 0.92f, 0.7f, 1f); break;
                    // A broken ring blinks between two alphas with a period of about one second.
                    case State.Broken: c = new Color(0.95f, 0.15f, 0.1f, Mathf.Sin(Time.time * 6f) > 0f ? 0.95f : 0.45f); break;
                    case State.Held: c = new Color(1f, 0.55f, 0.18f, 0.25f); break;
                    default: c = new Color(1f, 0.55f, 0.18f, 0.45f); break;
                }
                ring.color = c;
                // Example: a 30 s revive cooldown with 12 s left gives 0.4, and a 70 px slot gets
                // a shade of 0.4 × 64 = 25.6 px; the divisor is at least 1 s.
                var wait = sl.Now == State.Broken
                    ? Mathf.Clamp01((sl.ReviveAt - Time.time) / Mathf.Max(1f, Cooldowns.Of(Tunables.Of("forge.revive-seconds"), Subject.PassiveEffect)))
                    : 0f;
                shade.enabled = wait > 0f;
                shade.color = new Color(0f, 0f, 0f, 0.55f);
                var h = ((RectTransform)transform).rect.height - 6f;
                shade.rectTransform.sizeDelta = new Vector2(shade.rectTransform.sizeDelta.x, Mathf.Max(0f, h * wait));
            }
        }

        /// <summary>
        /// None means the hit was not handled here; Immune still plays hit effects for it but no
        /// stagger.
        /// </summary>
        private enum HitOutcome { None, Landed, Evaded }

        /// <summary>
        /// Hotbar and bookkeeping state of a slot; Held means the item is equipped in the keeper's
        /// hand.
        /// </summary>
        public enum State { Empty, Waiting, Alive, Guard, Recall, Broken, Held }

        // ==================== minion registration ========================

        /// <summary>Builds the blade prefab once the scene has its prefabs.</summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Register
        {
            private static bool Prepare() { return true; }

            private static void Postfix(ZNetScene __instance)
            {
                // Failures are logged instead of thrown, so the scene's Awake carries on.
                try { Ensure(__instance); }
                catch (Exception e) { Plugin.Log?.LogError("Forge blade: " + e); }
            }
        }

        // ==================== the blade itself ============================

        public sealed class Blade : MonoBehaviour
        {
            /// <summary>
            /// Runs on every client's copy of a blade. It names and arms the blade from its ZDO,
            /// hides the skeleton body so only the weapon is seen, and each frame sways, lunges,
            /// spins and lights the weapon according to the stored mode.
            /// </summary>
            private static readonly int tagAttack = Animator.StringToHash("attack");
            private Character c;
            private ZNetView nv;
            private VisEquipment vis;
            /// <summary>
            /// The weapon instance that Decorate last dressed; a new instance is dressed again.
            /// </summary>
            private GameObject decorated;
            /// <summary>
            /// Next time Update does its work; it runs at most four times a second, and Arm zeroes
            /// it to run on the next frame.
            /// </summary>
            private float next;
            /// <summary>
            /// Set by Strike; the lunge plays for 0.6 s after it.
            /// </summary>
            private float strikeAt = -9f;
            private TrailRenderer trail;
            private Light glow;
            private Vector3 lastTip;
            private float windStart = -1f;

            private Animator anim;

            private static readonly int emissionId = Shader.PropertyToID("_EmissionColor");
            private static readonly Color Ember = new Color(1f, 0.38f, 0.08f, 1f);

            private static readonly FieldInfo swingColors = HarmonyLib.AccessTools.Field(typeof(MeleeWeaponTrail), "_colors");
            private static readonly FieldInfo swingMaterial = HarmonyLib.AccessTools.Field(typeof(MeleeWeaponTrail), "_material");

            /// <summary>
            /// The weapon's local pose as found, restored at the start of each LateUpdate before
            /// offsets are added.
            /// </summary>
            private Vector3 basePos;
            private Quaternion baseRot;
            private float lastHealth = -1f;
            /// <summary>
            /// Mesh centre and estimated tip in the weapon's local space, from Decorate.
            /// </summary>
            private Vector3 centerLocal;
            private Vector3 tipLocal;
            private float phase;
            /// <summary>
            /// Current forward offset of the weapon: positive while striking, negative while
            /// winding up.
            /// </summary>
            private float lunge;
            private float strikeFrom;

            /// <summary>
            /// 0 when fighting and 1 in guard or recall, eased at 5 per second.
            /// </summary>
            private float modeBlend;
            private float spin;
            private float spinBoost;
            private bool tipDue;
            private float lastTipFx = -9f;
            private Vector3 vel;
            private Vector3 prevPos;

            /// <summary>
            /// 0 to 1 from Weigh: heavier weapons move slower and sound lower.
            /// </summary>
            private float heft;
            private bool twoHanded;
            private string heftSpec = "";

            /// <summary>
            /// Instanced materials with an emission colour, and their original colours, restored on
            /// destroy.
            /// </summary>
            private Material[] edge;
            private Color[] edgeBase;
            private List<Material> owned;

            private float heat;
            private float trailK;
            private AudioSource hum;
            private float humVol;
            /// <summary>
            /// Effect scales read from tuning each Update; zero turns that kind of effect off.
            /// </summary>
            private float kMotion = 1f, kTrail = 1f, kGlow = 1f, kSound = 1f;

            private void Awake()
            {
                c = GetComponent<Character>();
                nv = GetComponent<ZNetView>();
                vis = GetComponent<VisEquipment>();
                // Joining the shared set is what makes every patch treat this creature as a blade.
                if (c != null) { blades.Add(c); }
                if (nv != null && nv.IsValid())
                {
                    // The handler acts only on the owner, so Dismiss from a non-owner removes the
                    // object once.
                    nv.Register("PT_ForgeGone", new System.Action<long>(sender => { if (nv.IsOwner()) { ZNetScene.instance.Destroy(gameObject); } }));
                }
                anim = GetComponentInChildren<Animator>(true);
                if (anim != null) { anim.cullingMode = AnimatorCullingMode.AlwaysAnimate; }
                // A random phase until Update replaces it with one derived from the slot.
                phase = UnityEngine.Random.value * 6.2832f;
                prevPos = transform.position;
            }

            private void OnDestroy()
            {
                // Removed from every shared set so stale references do not linger after despawn.
                if (c != null) { blades.Remove(c); guarded.Remove(c); wornBy.Remove(c); }
                if (edge != null)
                {
                    for (var i = 0; i < edge.Length; i++)
                    { if (edge[i] != null) { edge[i].SetColor(emissionId, edgeBase[i]); } }
                }
                // Materials that Decorate instanced are destroyed with the blade.
                if (owned != null) { foreach (var m in owned) { if (m != null) { UnityEngine.Object.Destroy(m); } } }
            }

            public int SlotIndex
            {
                get
                {
                    // -1 when the view is invalid; patches reject indices outside 0 to 3.
                    return nv != null && nv.IsValid() ? nv.GetZDO().GetInt(SlotKey, -1) : -1;
                }
            }

            public long Keeper
            {
                get
                {
                    // 0 when the view is invalid, which matches no player id in the keeper checks.
                    return nv != null && nv.IsValid() ? nv.GetZDO().GetLong("pt_minion_keeper", 0L) : 0L;
                }
            }

            public float Heft { get { return heft; } }

            public bool TwoHanded { get { return twoHanded; } }

            /// <summary>
            /// Puts the copy in the blade's hand, alone: everything reading a weapon off the blade sees the copy.
            /// </summary>
            public void Arm(ItemDrop.ItemData copy)
            {
                var h = c as Humanoid;
                var inv = h?.GetInventory();
                if (inv == null || copy == null) { return; }
                // Everything else is unequipped and the inventory emptied, so the copy is the
                // blade's only item.
                h.UnequipAllItems();
                inv.RemoveAll();
                inv.AddItem(copy);
                h.EquipItem(copy, false);
                // Lets the next frame's Update run at once.
                next = 0f;
            }

            private void Update()
            {
                if (nv == null || !nv.IsValid()) { return; }
                if (Time.time < next) { return; }
                next = Time.time + 0.25f;
                var z = nv.GetZDO();

                var name = z.GetString(NameKey, "");
                // The display name follows the stored item name, so other clients show the
                // weapon's name.
                if (name.Length > 0 && c.m_name != name) { c.m_name = name; }

                // An owner that is not the keeper arms the blade from the stored item spec.
                if (nv.IsOwner() && c is Humanoid h && h.GetCurrentWeapon() == null)
                {
                    var mine = Keeper == Player.m_localPlayer?.GetPlayerID();
                    var spec = z.GetString(ItemKey, "");
                    // A blade owned by a client that is not its keeper rebuilds a plain copy from
                    // the stored spec.
                    if (!mine && spec.Length > 0) { Arm(Plain(spec)); }
                }

                // A headless server skips all visuals.
                if (Env.Headless) { return; }
                kMotion = Mathf.Max(0f, Tunables.Of("forge.fx-motion"));
                kTrail = Mathf.Max(0f, Tunables.Of("forge.fx-trail"));
                kGlow = Mathf.Max(0f, Tunables.Of("forge.fx-glow"));
                kSound = Mathf.Max(0f, Tunables.Of("forge.fx-sound-volume"));

                var idx = z.GetInt(SlotKey, -1);
                // Slots get fixed phases of 0.4, 2.0, 3.6 and 5.2 radians, so neighbouring blades
                // move out of step.
                if (idx >= 0) { phase = 1.6f * idx + 0.4f; }
                var spec2 = z.GetString(ItemKey, "");
                // The weight is read again only when the stored spec changes.
                if (spec2 != heftSpec) { Weigh(spec2); }
                if (trail != null) { trail.time = 0.25f * Mathf.Clamp(kTrail, 0.2f, 3f); }
                // Example: phase 2.0 gives Repeat(1.236, 1) = 0.236, so pitch is 0.95 + 0.0236 -
                // 0.03 × heft.
                if (hum != null) { hum.pitch = 0.95f + 0.1f * Mathf.Repeat(phase * 0.618f, 1f) - 0.03f * heft; }

                var weaponGo = vis != null ? vis.m_rightItemInstance : null;
                // Run every update, so renderers and lights enabled later on the body are hidden
                // too.
                Hide(weaponGo);
                // A swapped weapon instance is dressed again.
                if (weaponGo != null && weaponGo != decorated) { Decorate(weaponGo); }
            }

            /// <summary>
            /// How heavy the blade's item is, read from its stored prefab name on every client: two-handers and
            /// weightier items move and sound heavier.
            /// </summary>
            private void Weigh(string spec)
            {
                heftSpec = spec;
                heft = 0f;
                twoHanded = false;
                // A spec with no colon, or an unknown prefab, leaves the blade light and
                // one-handed.
                var cut = spec.LastIndexOf(':');
                if (cut <= 0) { return; }
                var prefab = ObjectDB.instance?.GetItemPrefab(spec.Substring(0, cut));
                var sh = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                if (sh == null) { return; }
                twoHanded = sh.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
                // Example: a two-hander weighing 5 gives 0.5 + 0.5 × 1 = 1; a one-hander weighing
                // 2 gives 0.5 × 0.25 = 0.125.
                heft = Mathf.Clamp01((twoHanded ? 0.5f : 0f) + 0.5f * Mathf.Clamp01((sh.m_weight - 1f) / 4f));
            }

            /// <summary>
            /// Valid only once a weapon has been decorated.
            /// </summary>
            private Vector3 Tip() { return decorated.transform.TransformPoint(tipLocal); }

            /// <summary>
            /// Marks the start of a swing for the lunge and the tip effects, and plays its whoosh.
            /// </summary>
            public void Strike()
            {
                strikeAt = Time.time;
                // The new lunge starts from wherever the last one left off.
                strikeFrom = lunge;
                tipDue = true;
                if (decorated == null || Env.Headless || kSound <= 0f) { return; }
                // Two-handers, and weapons with heft over 0.5, use the heavy whoosh at a lower
                // pitch.
                ForgeMasterFx.Sound(twoHanded || heft > 0.5f ? ForgeMasterFx.HeavyWhoosh : ForgeMasterFx.LightWhoosh, Tip(), 1.1f - 0.25f * heft, 0.6f * kSound);
            }

            /// <summary>
            /// Sparks and a ring at the tip as a swing lands, at most ten times a second; the blade heats up.
            /// </summary>
            private void TipFx(float t)
            {
                // The flag is cleared and the heat raised even when the effect itself is skipped
                // by the limit.
                tipDue = false;
                heat = 1f;
                if (t - lastTipFx < 0.1f || Env.Headless) { return; }
                lastTipFx = t;
                var tip = Tip();
                if (kGlow > 0f) { ForgeMasterFx.Burst("vfx_HitSparks", tip, c.transform.forward, 0.5f); }
                if (kSound > 0f) { ForgeMasterFx.Sound(twoHanded || heft > 0.5f ? ForgeMasterFx.HeavyRing : ForgeMasterFx.LightRing, tip, 1.15f - 0.35f * heft, 0.45f * kSound); }
            }

            private void LateUpdate()
            {
                if (Env.Headless || decorated == null || nv == null || !nv.IsValid() || c == null) { return; }
                var t = decorated.transform;
                // The weapon is put back to its base pose first, so this frame's offsets do not
                // pile up on last frame's.
                t.localPosition = basePos;
                t.localRotation = baseRot;
                var now = Time.time;
                var dt = Time.deltaTime;

                // The mode comes from the ZDO, so every client animates the same state.
                var mode = nv.GetZDO().GetInt(ModeKey, 0);
                modeBlend = Mathf.MoveTowards(modeBlend, mode == 0 ? 0f : 1f, dt * 5f);
                var pivot = t.TransformPoint(centerLocal);

                var fwd = c.transform.forward;
                var right = c.transform.right;
                var pos = c.transform.position;
                // Velocity is smoothed exponentially, with a time constant of about 1/12 s.
                if (dt > 0f) { vel = Vector3.Lerp(vel, (pos - prevPos) / dt, 1f - Mathf.Exp(-dt * 12f)); }
                prevPos = pos;

                var hp = c.GetHealth();
                // A drop in health, which mirrors durability, heats the blade and kicks the guard
                // spin.
                if (lastHealth >= 0f && hp < lastHealth - 0.01f)
                {
                    heat = Mathf.Max(heat, 0.7f);
                    spinBoost = 1f;
                }
                lastHealth = hp;

                // Heavier weapons bob and turn more slowly.
                var settle = 1f - 0.35f * heft;
                if (mode != 2)
                {
                    var bob = now * 0.55f * settle + phase;
                    // Sideways sway fades out as the blade moves into guard.
                    var sway = 0.15f * kMotion * (1f - modeBlend);
                    t.position += right * (Mathf.Sin(bob) * sway) + Vector3.up * (Mathf.Sin(bob * 2f) * sway * 0.5f);

                    // A guarding blade bobs higher than a fighting one.
                    t.position += Vector3.up * (Mathf.Sin(now * 1.7f * settle + phase) * (mode == 1 ? 0.09f : 0.05f) * kMotion);
                    t.RotateAround(pivot, Vector3.up, Mathf.Sin(now * 0.8f * settle + phase) * 7f * kMotion);
                    t.RotateAround(pivot, fwd, Mathf.Sin(now * 1.3f * settle + phase * 0.7f) * 4f * kMotion);
                }

                // Called home: the point leads along the line of travel and the weapon spins about it.
                if (mode == 2)
                {
                    // The point turns toward the direction of travel, or toward the facing when
                    // nearly still, and the weapon spins about it at 720 - 240 × heft degrees per
                    // second.
                    var run = vel.sqrMagnitude > 1f ? vel.normalized : fwd;
                    var cur2 = t.TransformPoint(tipLocal) - t.position;
                    if (cur2.sqrMagnitude > 0.000001f)
                    { t.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(cur2.normalized, run), modeBlend) * t.rotation; }
                    t.RotateAround(t.position, run, (now * (720f - 240f * heft) * kMotion) % 360f);
                    lunge = 0f;
                    windStart = -1f;
                }
                else if (mode == 1)
                {
                    // Guarding: the point is raised and the weapon spins about it, faster for a moment after a hit.
                    var raise = Quaternion.AngleAxis(-15f, right) * Vector3.up;
                    var curT = t.TransformPoint(tipLocal) - t.position;
                    if (curT.sqrMagnitude > 0.000001f)
                    { t.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(curT.normalized, raise), modeBlend) * t.rotation; }

                    spinBoost = Mathf.MoveTowards(spinBoost, 0f, dt / 0.3f);
                    // Spin speed runs from 90°/s up to 630°/s just after a hit, decaying over 0.3
                    // s.
                    var rate = (90f + 540f * spinBoost) * kMotion;
                    spin = Mathf.Repeat(spin + dt * rate, 360f);
                    t.RotateAround(t.position, raise, spin * modeBlend);
                    lunge = 0f;
                    windStart = -1f;
                }
                else
                {
                    // Lean in, follow through, recover. Heavier blades reach further and draw back more.
                    var s = now - strikeAt;
                    var amp = 0.45f * (1f + 0.35f * heft) * kMotion;
                    var back = 0.12f * (1f + 0.5f * heft) * kMotion;
                    // For 0.6 s after a strike the lunge follows Impulse.
                    if (s < 0.6f) { lunge = Impulse(s, amp); windStart = -1f; }
                    else if (anim != null && anim.GetCurrentAnimatorStateInfo(0).tagHash == tagAttack)
                    {
                        // Winding up a swing: draw back before the strike.
                        if (windStart < 0f) { windStart = now; }
                        // Winding up draws back quadratically over 0.12 + 0.06 × heft seconds
                        // toward -back.
                        var cocking = Mathf.Clamp01((now - windStart) / (0.12f + 0.06f * heft));
                        lunge = Mathf.Lerp(lunge, -back * cocking * cocking, 1f - Mathf.Exp(-dt * 20f));
                    }
                    else
                    {
                        windStart = -1f;
                        lunge = Mathf.Lerp(lunge, 0f, 1f - Mathf.Exp(-dt * 10f));
                    }
                    // Tip effects fire once, 0.08 s into the strike, as Impulse reaches full
                    // reach.
                    if (tipDue && s >= 0.08f) { TipFx(now); }
                    // Drawing back also lifts the weapon by half the draw.
                    t.position += fwd * lunge + Vector3.up * Mathf.Max(0f, -lunge) * 0.5f;
                    // The lunge also tips the weapon about its centre, clamped to -12° to 36°.
                    t.RotateAround(pivot, right, Mathf.Clamp(lunge, -0.2f, 0.6f) * 60f);
                }

                // Heat fades after a hit or a strike, and the glow beats with it.
                heat = Mathf.MoveTowards(heat, 0f, dt / 0.3f);
                // The beat has a period of about 2.5 s, offset by the slot's phase.
                var beat = 0.5f + 0.5f * Mathf.Sin(now * 2.513f + phase);
                // Example: kGlow 1, beat 0.5 and no heat give an emission scale of 0.45; a fresh
                // hit adds up to 0.9.
                var emission = kGlow * (0.3f + 0.3f * beat + 0.9f * heat);
                if (glow != null)
                {
                    glow.enabled = kGlow > 0.01f;
                    glow.intensity = 0.55f * (0.7f + 0.5f * beat + 1.3f * heat) * kGlow;
                }
                if (edge != null)
                {
                    for (var i = 0; i < edge.Length; i++)
                    {
                        var m = edge[i];
                        if (m != null) { m.SetColor(emissionId, edgeBase[i] + Ember * emission); }
                    }
                }
                // The trail follows the tip's measured speed.
                if (trail != null)
                {
                    var cur = trail.transform.position;
                    var speed = dt > 0f ? (cur - lastTip).magnitude / dt : 0f;
                    lastTip = cur;
                    // Slow movement, such as walking, shows no trail.
                    var want = kTrail <= 0f ? 0f : Mathf.Clamp01((speed - 2.5f) / 4f);
                    // The trail comes in quickly and fades slowly.
                    trailK = Mathf.MoveTowards(trailK, want, dt * (want > trailK ? 15f : 4f));
                    trail.emitting = trailK > 0.02f;
                    trail.widthMultiplier = 0.08f * Mathf.Min(kTrail, 3f) * Mathf.Max(0.3f, trailK);
                }
                if (hum != null)
                {
                    // The hum fades in toward 0.15 × kSound at 0.3 per second and goes silent
                    // while flying home.
                    var want = mode == 2 ? 0f : 0.15f * kSound;
                    humVol = Mathf.MoveTowards(humVol, want, dt * 0.3f);
                    if (hum.volume != humVol) { hum.volume = humVol; }
                }
            }

            /// <summary>Snap out to the strike, a slight overshoot, a pull back past rest, then settle.</summary>
            private float Impulse(float s, float amp)
            {
                // Example: amp 0.45 from rest at s = 0.04 gives a = 0.5 and 0.75 × 0.45 = 0.3375.
                // It peaks at 1.05 × amp at 0.18 s, swings to -0.1 × amp by 0.36 s and settles to
                // 0 at 0.6 s.
                if (s < 0.08f) { var a = s / 0.08f; return Mathf.Lerp(strikeFrom, amp, 1f - (1f - a) * (1f - a)); }
                if (s < 0.18f) { return amp * (1f + 0.05f * (s - 0.08f) / 0.1f); }
                if (s < 0.36f) { return Mathf.Lerp(amp * 1.05f, -0.1f * amp, Mathf.SmoothStep(0f, 1f, (s - 0.18f) / 0.18f)); }
                return Mathf.Lerp(-0.1f * amp, 0f, Mathf.SmoothStep(0f, 1f, (s - 0.36f) / 0.24f));
            }

            /// <summary>
            /// Hides the body the blade is built on, and every light but its own glow, leaving only the weapon shown.
            /// </summary>
            private void Hide(GameObject weapon)
            {
                foreach (var r in GetComponentsInChildren<Renderer>(true))
                {
                    // Disabled renderers, particles and trails are skipped, as are the weapon's
                    // own parts and the added glow and tip objects.
                    if (!r.enabled || r is ParticleSystemRenderer || r is TrailRenderer) { continue; }
                    if (weapon != null && r.transform.IsChildOf(weapon.transform)) { continue; }
                    if (r.name.StartsWith("PT_Forge")) { continue; }
                    // Renderers are only ever turned off here, never back on.
                    r.enabled = false;
                }
                // The glow and lights on the weapon stay on; every other light on the body is
                // turned off.
                foreach (var lt in GetComponentsInChildren<Light>(true))
                {
                    if (lt == glow) { continue; }
                    if (weapon != null && lt.transform.IsChildOf(weapon.transform)) { continue; }
                    lt.enabled = false;
                }
            }

            /// <summary>
            /// Dresses the weapon the blade holds: a warm glow over it, warm swing colours, a glowing edge on its
            /// emissive materials, a looped hum, and a trail from the tip.
            /// </summary>
            private void Decorate(GameObject weapon)
            {
                decorated = weapon;
                basePos = weapon.transform.localPosition;
                baseRot = weapon.transform.localRotation;

                var found = false;
                var bounds = new Bounds();
                // The bounds of all mesh renderers on the weapon give its centre; with none, the
                // weapon's origin is used.
                foreach (var r in weapon.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (!found) { bounds = r.bounds; found = true; }
                    else { bounds.Encapsulate(r.bounds); }
                }
                var centerW = found ? bounds.center : weapon.transform.position;
                centerLocal = weapon.transform.InverseTransformPoint(centerW);

                // The far end of the blade: the point furthest from how the weapon is gripped.
                var gripW = weapon.transform.position;
                // The tip is pushed from the centre away from the grip by 0.8 of the bounds'
                // half-diagonal, or 0.4 m without meshes. Example: a half-diagonal of 0.5 puts the
                // tip 0.4 m beyond the centre.
                var tipW = centerW + (centerW - gripW).normalized * (found ? bounds.extents.magnitude * 0.8f : 0.4f);
                tipLocal = weapon.transform.InverseTransformPoint(tipW);
                var glowGo = new GameObject("PT_ForgeGlow");
                glowGo.transform.SetParent(weapon.transform, false);
                glowGo.transform.position = centerW;
                glow = glowGo.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.color = ForgeMasterFx.Molten;
                glow.range = 1.1f;
                glow.intensity = 0.55f;
                glow.shadows = LightShadows.None;
                Material used = null;
                foreach (var t in weapon.GetComponentsInChildren<MeleeWeaponTrail>(true))
                {
                    // The game's swing colours are replaced by a warm fade.
                    var cs = swingColors?.GetValue(t) as Color[];
                    if (cs != null && cs.Length > 0)
                    {
                        var warm = new Color[cs.Length];
                        for (var i = 0; i < warm.Length; i++)
                        {
                            // Example: three colours get t = 0, 0.5 and 1 from pale gold to clear
                            // dark red; a single colour takes the end colour.
                            warm[i] = Color.Lerp(new Color(1f, 0.82f, 0.5f, 0.85f), new Color(0.5f, 0.06f, 0.01f, 0f), warm.Length > 1 ? (float)i / (warm.Length - 1) : 1f);
                        }
                        swingColors.SetValue(t, warm);
                    }
                    // The first trail material found is kept as the base for the tip trail.
                    if (used == null && swingMaterial != null) { used = swingMaterial.GetValue(t) as Material; }
                }
                // The weapon's materials are instanced here and destroyed with the blade; those with an emission
                // colour are the edge that glows.
                var edgeInto = new List<Material>();
                var edgeBaseInto = new List<Color>();
                // Materials from an earlier weapon are destroyed before the new set is taken.
                if (owned != null) { foreach (var m in owned) { if (m != null) { UnityEngine.Object.Destroy(m); } } }
                owned = new List<Material>();
                foreach (var r in weapon.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer || r is TrailRenderer) { continue; }
                    if (r.name.StartsWith("PT_Forge")) { continue; }
                    // Reading Renderer.materials makes per-renderer instances, so emission changes
                    // stay on this weapon; those instances are kept for destruction.
                    foreach (var m in r.materials)
                    {
                        if (m == null) { continue; }
                        owned.Add(m);
                        if (m.HasProperty(emissionId))
                        {
                            edgeInto.Add(m);
                            edgeBaseInto.Add(m.GetColor(emissionId));
                        }
                    }
                }
                edge = edgeInto.ToArray();
                edgeBase = edgeBaseInto.ToArray();

                // The living hum: a looped tone, pitched a little differently for each slot.
                if (hum == null)
                {
                    var humClip = ForgeMasterFx.Hum(out var humMixer);
                    if (humClip != null)
                    {
                        hum = gameObject.AddComponent<AudioSource>();
                        hum.clip = humClip;
                        hum.loop = true;
                        hum.playOnAwake = false;
                        hum.spatialBlend = 1f;
                        hum.rolloffMode = AudioRolloffMode.Linear;
                        hum.minDistance = 1.5f;
                        hum.maxDistance = 12f;
                        hum.dopplerLevel = 0f;
                        hum.outputAudioMixerGroup = humMixer;
                        hum.volume = 0f;
                        hum.pitch = 0.95f + 0.1f * Mathf.Repeat(phase * 0.618f, 1f) - 0.03f * heft;
                        hum.Play();
                        // Starting partway into the clip keeps slots from humming in phase.
                        hum.time = Mathf.Repeat(phase, Mathf.Max(0.1f, humClip.length - 0.1f));
                    }
                }

                var mat = ForgeMasterFx.TrailMaterial(used);
                // Without a trail material the weapon gets no tip trail.
                if (mat == null) { return; }
                var tg = new GameObject("PT_ForgeTip");
                tg.transform.SetParent(weapon.transform, false);
                tg.transform.position = tipW;
                trail = tg.AddComponent<TrailRenderer>();
                trail.sharedMaterial = mat;
                trail.time = 0.25f;
                trail.minVertexDistance = 0.02f;
                trail.emitting = false;
                trail.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.35f, 0.7f), new Keyframe(1f, 0f));
                trail.widthMultiplier = 0.08f;
                trail.numCapVertices = 2;
                trail.textureMode = LineTextureMode.Stretch;
                trail.alignment = LineAlignment.View;
                // Warm at the tip, fading along its length.
                var grad = new Gradient();
                grad.SetKeys(
                    new[] { new GradientColorKey(new Color(1f, 0.85f, 0.55f), 0f), new GradientColorKey(new Color(1f, 0.45f, 0.1f), 0.3f), new GradientColorKey(new Color(0.45f, 0.04f, 0.01f), 1f) },
                    new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0.6f, 0.4f), new GradientAlphaKey(0f, 1f) });
                trail.colorGradient = grad;
                trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                trail.receiveShadows = false;
                // The tip's start point seeds the speed measurement in LateUpdate.
                lastTip = tg.transform.position;
            }
        }

        // ==================== patches ============================

        /// <summary>A fresh spawn of the local player forgets every blade.</summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Join
        {
            private static bool Prepare() { return true; }

            private static void Postfix(Player __instance)
            {
                // Only the local player's spawn clears the slots; it forgets references without
                // destroying objects, and Tick sees every slot as new on its next run.
                if (__instance != Player.m_localPlayer) { return; }
                foreach (var sl in Slots)
                {
                    sl.Blade = null;
                    sl.Id = ZDOID.None;
                    sl.Item = null;
                    sl.Back = null;
                    sl.Guard.Reset();
                }
            }
        }

        /// <summary>A blade takes no damage: a hit wears its item instead.</summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Immune
        {
            private static bool Prepare() { return true; }

            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Character __instance, HitData hit)
            {
                // Hits on anything but a blade run as normal.
                if (!blades.Contains(__instance)) { return true; }
                try
                {
                    // Only the owner turns a damaging hit into wear, effects and stagger; on other
                    // clients the hit is simply dropped.
                    if (hit != null && __instance.m_nview != null && __instance.m_nview.IsOwner() && hit.GetTotalDamage() > 0f)
                    {
                        var outcome = WearFromHit(__instance, hit);
                        if (outcome != HitOutcome.Evaded) { __instance.m_hitEffects?.Create(hit.m_point, Quaternion.identity, __instance.transform, 1f, -1, default(ZDOID)); }
                        if (outcome == HitOutcome.Landed) { Stagger(__instance, hit); }
                    }
                }
                catch (Exception e) { LogOnce.Say("[Forge]", "immune: " + e.Message, true); }
                // The game's damage handling never runs for a blade, so its health changes only
                // through Mirror.
                return false;
            }
        }

        [HarmonyPatch(typeof(Character), "CheckDeath")]
        private static class NoDeath
        {
            private static bool Prepare()
            {
                // The predicate tells DeathGuard that a blade may stand at zero health.
                DeathGuard.MayStandAtZero = c => blades.Contains(c);
                return true;
            }

            private static bool Prefix(Character __instance)
            {
                // The death check is skipped for living blades; anything else, or a blade already
                // flagged dead, runs it normally.
                return __instance.m_isDead || !blades.Contains(__instance);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
        private static class Swing
        {
            private static bool Prepare() { return true; }

            private static void Postfix(Humanoid __instance)
            {
                if (!blades.Contains(__instance)) { return; }
                // Starts the visual lunge and whoosh, and marks the swing time Stuck reads.
                __instance.GetComponent<Blade>()?.Strike();
                var sl = SlotFor(__instance);
                if (sl != null) { sl.LastSwing = Time.time; }
            }
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class SmithDies
        {
            private static bool Prepare() { return true; }

            private static void Prefix(Player __instance)
            {
                // Only the local player's death dismisses the blades, quietly.
                if (__instance == Player.m_localPlayer) { ReleaseAll(true); }
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class SceneEnd
        {
            private static bool Prepare() { return true; }

            private static void Postfix()
            {
                // References are dropped without destroying objects, since the scene is going
                // away.
                foreach (var sl in Slots)
                {
                    sl.Blade = null;
                    sl.Id = ZDOID.None;
                    sl.Item = null;
                    sl.Back = null;
                    sl.Guard.Reset();
                }
                guarded.Clear();
                orderTarget = null;
            }
        }

        /// <summary>Ailments a blade inflicts are credited to its keeper.</summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Credit
        {
            private static bool Prepare() { return true; }

            [HarmonyPriority(Priority.Low)]
            private static void Prefix(HitData hit)
            {
                // A hit whose attacker carries a Blade component is credited to that blade's
                // keeper when the keeper is present on this client.
                var blade = hit?.GetAttacker()?.GetComponent<Blade>();
                if (blade == null) { return; }
                var keeper = Player.GetPlayer(blade.Keeper);
                if (keeper != null) { Ailments.Credit(keeper); }
            }
        }

        /// <summary>With Forging Kinship, a blade's blow is replaced by the keeper's own hit with the real item.</summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class Kinship
        {
            private static bool Prepare() { return true; }

            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Character __instance, HitData hit)
            {
                // Hits from anything but a blade pass through unchanged.
                if (hit == null || __instance == null) { return true; }
                var by = hit.GetAttacker();
                if (by == null || !blades.Contains(by)) { return true; }
                // Route's own delivered hit is counted and let through.
                if (routing) { ReRouted++; return true; }
                // A recall strike keeps its own rally damage and is never replaced by the keeper's hit.
                if (rallying) { return true; }
                var me = Player.m_localPlayer;
                var st = S;
                // Without the local keeper's Forging Kinship, the blade's hit stays as it is.
                if (me == null || st == null || !st.Has(Stat.ForgeKinship) || me.IsDead()) { return true; }
                var keep = by.GetComponent<Blade>();
                if (keep == null || keep.Keeper != me.GetPlayerID()) { return true; }
                var idx = keep.SlotIndex;
                if (idx < 0 || idx >= Slots.Length) { return true; }
                var sl = Slots[idx];
                // The blade must still be the one its stored slot holds.
                if (sl.Blade != by || sl.Item == null) { return true; }
                BladeBlows++;
                try
                {
                    OnBladeHit(__instance, hit, by);
                    // OnBladeHit wears the item once per swing; Route then delivers the keeper's
                    // own hit with the real item's attack.
                    Route(me, sl, by, __instance, hit.m_point, hit.m_dir);
                }
                catch (Exception e)
                {
                    Guard.Report("кузнец: одно со сталью", e);
                    // If anything fails, the blade's original hit goes through instead.
                    return true;
                }
                // The original hit is emptied and skipped, so only the routed hit lands.
                hit.m_damage = default(HitData.DamageTypes);
                hit.m_statusEffectHash = 0;
                hit.m_pushForce = 0f;
                hit.m_staggerMultiplier = 0f;
                return false;
            }
        }

        /// <summary>While a blade's hit is being built, the local player's current weapon is the blade's copy.</summary>
        [HarmonyPatch(typeof(Humanoid), "GetCurrentWeapon")]
        private static class InHand
        {
            private static bool Prepare() { return true; }

            private static void Postfix(Humanoid __instance, ref ItemDrop.ItemData __result)
            {
                // Only the local player's weapon is swapped, and only while Acting is set.
                if (Acting != null && __instance == Player.m_localPlayer) { __result = Acting; }
            }
        }

        /// <summary>Under Hammer's Order, blades strike the ordered target one after another, spaced by the series gap.</summary>
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class Series
        {
            private static bool Prepare() { return true; }

            private static bool Prefix(Humanoid __instance, Character target, ref bool __result)
            {
                // Only the blade's owner gates its swings here.
                if (!blades.Contains(__instance) || __instance.m_nview == null || !__instance.m_nview.IsOwner()) { return true; }
                // A guarded blade never starts an attack.
                if (guarded.Contains(__instance)) { __result = false; return false; }
                var t = OrderTarget;
                if (t == null) { return true; }
                var ai = __instance.GetComponent<MonsterAI>();
                // Swings at anything other than the ordered target run freely.
                if (target != t && (ai == null || aiTarget(ai) != t)) { return true; }
                // All blades share one clock, so with a gap of 0.32 s four blades striking the
                // target land at t, t + 0.32, t + 0.64 and t + 0.96.
                if (Time.time < seriesNext)
                {
                    SeriesDenied++;
                    __result = false;
                    return false;
                }
                return true;
            }

            private static void Postfix(Humanoid __instance, Character target, bool __result)
            {
                if (!__result || !blades.Contains(__instance)) { return; }
                var t = OrderTarget;
                if (t == null) { return; }
                var ai = __instance.GetComponent<MonsterAI>();
                if (target != t && (ai == null || aiTarget(ai) != t)) { return; }
                // The gap to the previous allowed swing is recorded, and the history is trimmed to
                // 64 entries.
                if (SeriesTimes.Count > 0) { LastSeriesGap = Time.time - SeriesTimes[SeriesTimes.Count - 1]; }
                SeriesTimes.Add(Time.time);
                if (SeriesTimes.Count > 64) { SeriesTimes.RemoveAt(0); }
                SeriesAllowed++;
                Link.Count("asc.forge.series", 1);
                // The next swing waits the series gap of the blade that just swung.
                seriesNext = Time.time + SeriesGap(__instance);
            }
        }

        /// <summary>Guarding blades take a share of a direct hit on the keeper, on their items' durability.</summary>
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class Catch
        {
            private static bool Prepare() { return true; }

            [HarmonyPriority(Priority.VeryLow)]
            private static void Prefix(Character __instance, HitData hit)
            {
                try
                {
                    // Only the local player's direct hits count, while the circle is up, and not
                    // for hits passed along from allies.
                    if (__instance != Player.m_localPlayer || hit == null || !GuardOn || !HitKinds.IsDirect(hit) || AllyLinks.IsTransferred(hit)) { return; }
                    var by = hit.GetAttacker();
                    // Hits from the keeper, or from any blade, are not caught.
                    if (by == null || by == __instance || blades.Contains(by)) { return; }
                    var total = hit.GetTotalDamage();
                    if (total <= 0.01f || float.IsNaN(total)) { return; }
                    float pool = 0f;
                    foreach (var g in guarded)
                    {
                        if (g != null && !g.IsDead()) { pool += Holds(SlotFor(g)); }
                    }
                    // The catch is the tuned share of the hit, capped by the total damage the
                    // circle's items can still hold.
                    var taken = Mathf.Min(total * Mathf.Clamp01(T("forge.guard-share")), pool);
                    if (taken <= 0.01f) { return; }
                    var drain = Mathf.Max(0.001f, T("forge.drain-per-blocked"));
                    foreach (var g in new List<Character>(guarded))
                    {
                        var sl = SlotFor(g);
                        var holds = Holds(sl);
                        if (g == null || g.IsDead() || holds <= 0f) { continue; }
                        // Example: a hit of 100 with share 0.4 takes 40; blades holding 150 and 50
                        // make a pool of 200, so they take 30 and 10, and with drain 0.5 lose 15
                        // and 5 durability before the saved share.
                        var share = taken * holds / pool;
                        sl.Item.m_durability = Mathf.Max(0f, sl.Item.m_durability - share * drain * (1f - DurabilityAffixes.Saved(sl.Item)));
                        ForgeMasterFx.Play(ForgeMasterFx.Cue.GuardCatch, g.GetCenterPoint(), g.transform.position - __instance.transform.position, Mathf.Clamp(share / 30f, 0.5f, 1.5f));
                    }
                    // The keeper keeps the rest, e.g. 60 of 100 scales the hit to 0.6.
                    hit.m_damage.Modify(Mathf.Max(0f, (total - taken) / total));
                    Intercepted += taken;
                    LastIntercept = taken;
                    guardSum += taken;
                    // Marks the catch so the circle briefly spins faster.
                    guardPulseAt = Time.time;
                }
                catch (Exception e) { LogOnce.Say("[Forge]", "bulwark: " + e.Message, true); }
            }
        }

        /// <summary>
        /// Equipping an item whose blade is alive recalls the blade: with Call of the Anvil it flies home and is
        /// equipped on arrival, otherwise it is dismissed and the item equipped at once.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static class RecallKey
        {
            private static bool Prepare() { return true; }

            [HarmonyPriority(Priority.High)]
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // TryEquip's own equip and other characters' equips pass through.
                if (equipping || __instance != Player.m_localPlayer) { return true; }
                var sl = SlotOf(item);
                if (sl == null || !sl.Alive) { return true; }
                // An item whose blade is already flying home cannot be equipped yet.
                if (sl.Back != null) { __result = false; return false; }
                Recalls++;
                Link.Count("asc.forge.recall", 1);
                if (Has(Stat.ForgeRally))
                {
                    // With Call of the Anvil the blade flies home and the item is queued for
                    // equipping on arrival; this equip is refused for now.
                    StartRecall((Player)__instance, sl, true, false);
                    __result = false;
                    return false;
                }
                // Otherwise the blade is dismissed and the original equip goes ahead.
                Dismiss(sl, ForgeMasterFx.Cue.Release);
                return true;
            }
        }

        /// <summary>Marks each hotbar slot with the state of its blade.</summary>
        [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
        private static class Marks
        {
            private static bool Prepare() { return true; }

            private static void Postfix(HotkeyBar __instance, Player player)
            {
                try
                {
                    if (player == null || player != Player.m_localPlayer || __instance.m_elements == null) { return; }
                    // With the stat off, every element gets a null slot and its ring is hidden.
                    var on = Has(Stat.ForgeHost);
                    var inv = player.GetInventory();
                    for (var i = 0; i < __instance.m_elements.Count; i++)
                    {
                        var el = __instance.m_elements[i];
                        if (el?.m_go == null) { continue; }
                        // Each element is matched to the item it shows, so marks follow the item,
                        // not the column.
                        var sl = SlotOf(on ? UI.HotbarItems.At(__instance, i, inv) : null);
                        SlotMark.Of(el.m_go.transform).Show(sl);
                    }
                }
                catch (Exception e) { LogOnce.Say("[Forge]", "hotbar: " + e.Message, true); }
            }
        }
    }
}
