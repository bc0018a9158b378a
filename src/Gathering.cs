/*
 * Adds gathering bonuses for the local player on trees, logs, rocks, pickables and ground drops.
 * Harmony prefixes read each hit before it lands into a Worked state and may raise its damage to
 * finish the node; postfixes then mark events, roll extra pieces and seeds, and spread damage to
 * nearby trees or touching rock sections. Every extra goes through Bonus into the shared waiting
 * queue, which Serve drains as each piece falls due, spawning it and its flourish. Chain finds
 * feed ChainPopups, which keeps one HUD counter per chain id. Queue, run timer, cached effect and
 * popups reset whenever the local player or scene changes.
 */
using System; using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Jotunn.Extensions;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using RT = PassiveTree.RunicCraft;
using Random = UnityEngine.Random;

namespace PassiveTree
{
    /// <summary>
    /// All state here is static and belongs to one local player. Tick has to be called regularly,
    /// or queued extras only arrive when the next Bonus call serves the queue.
    /// </summary>
    public static class Gathering
    {
        /// <summary>
        /// Reused scratch list for the mass-pickup search around a harvested pickable, so no list
        /// is allocated per pick.
        /// </summary>
        private static readonly List<Pickable> pickBuf = new List<Pickable>();
        /// <summary>
        /// Reused scratch list for the mass-pickup search around a picked-up ground drop.
        /// </summary>
        private static readonly List<ItemDrop> dropBuf = new List<ItemDrop>();
        /// <summary>
        /// Reads and writes Pickable's private m_pickedLocal flag; every use of it is wrapped in
        /// try/catch, and a failed read falls back to CanBePicked.
        /// </summary>
        private static readonly AccessTools.FieldRef<Pickable, bool> pickedLocal = AccessTools.FieldRefAccess<Pickable, bool>("m_pickedLocal");
        /// <summary>
        /// Haste windows as Time.time deadlines. Starting at -100 means they are already over when
        /// play begins; HasteByHit moves the first two, and the Interact postfix moves
        /// harvestMoveUntil.
        /// </summary>
        private static float woodHasteUntil = -100f, mineHasteUntil = -100f, harvestMoveUntil = -100f;
        /// <summary>
        /// Each qualifying hit sets its window to now plus this value instead of adding to it, so
        /// steady swinging keeps the window two seconds ahead.
        /// </summary>
        public const float WorkHasteSeconds = 2f;
        /// <summary>
        /// Length of the harvestMoveUntil window that opens after a gather when the Gathered rule
        /// is present.
        /// </summary>
        public const float HarvestMoveSeconds = 8f;
        /// <summary>
        /// Time of the last crop, forage or ground-resource pick; -100 stands for never.
        /// </summary>
        public static float LastGathered = -100f;
        /// <summary>
        /// Re-entry guard for mass pickup: picking a neighbour calls the same patched Interact or
        /// Pickup, and this flag stops that nested call from starting a sweep of its own.
        /// </summary>
        private static bool massPicking;

        // Extras arrive one after another, each a step higher in pitch.
        private const float Apart = 0.28f, PitchStep = 0.08f, PitchTop = 1.9f;

        /// <summary>
        /// One queued extra. At is when it lands, Where is where it spawns and flashes, Pitch is
        /// the pickup-sound factor, ChainId groups it into a popup, and Template carries item data
        /// to copy onto the spawned drop.
        /// </summary>
        private sealed class Pending { public float At; public Player Who; public GameObject Prefab; public Vector3 Where; public float Pitch; public bool Chain; public int ChainId; public ItemDrop.ItemData Template; }
        /// <summary>
        /// Pending extras in the order they were queued; Serve takes out whichever are due.
        /// </summary>
        private static readonly List<Pending> waiting = new List<Pending>();
        /// <summary>
        /// Time the next queued extra will land. Each queued piece pushes it Apart further on.
        /// </summary>
        private static float runNext;
        /// <summary>
        /// Position within the current run, used only to climb the pitch.
        /// </summary>
        private static int runStep;
        /// <summary>
        /// Player the queue was built for; a different local player resets the session.
        /// </summary>
        private static Player sessionPlayer;
        /// <summary>
        /// Scene the queue was built for; a new ZNetScene instance resets the session.
        /// </summary>
        private static ZNetScene sessionScene;
        /// <summary>
        /// Counter that hands out chain ids. Zero is kept to mean "no chain" in Pending and
        /// Flourish.
        /// </summary>
        private static int chainSerial;
        /// <summary>
        /// Scratch list for the live-pickable scan in BonusEffect.
        /// </summary>
        private static readonly List<Pickable> fxBuf = new List<Pickable>();
        /// <summary>
        /// Bonus effect borrowed from a pickable, cached until ResetSession clears it.
        /// </summary>
        private static EffectList bonusFx;

        /// <summary>
        /// Radius in metres of the sphere searched for neighbouring trees when a chop spreads.
        /// </summary>
        private const float ClearingRadius = 5f;
        /// <summary>
        /// True while Clearing is hitting neighbour trees. Those hits re-enter the TreeBase
        /// patches, and this flag keeps them from starting another clearing or counting toward the
        /// chop series.
        /// </summary>
        private static bool clearing;

        /// <summary>
        /// Case-insensitive substring test on a prefab name: a name holding "copper" anywhere
        /// counts as ore. Null or empty names are never ore.
        /// </summary>
        public static bool IsOreRock(string name)
        {
            // The groups are only ORed together, so any single part matching is enough.
            return !string.IsNullOrEmpty(name)
                && (Has(name, "Copper", "Tin") || Has(name, "MuddyScrap", "IronScrap", "IronOre")
                    || Has(name, "Silver") || Has(name, "Flametal") || Has(name, "Obsidian")
                    || Has(name, "giant_brain"));
        }

        /// <summary>
        /// True as soon as any part occurs in the name, ignoring case; with no parts it is false.
        /// </summary>
        private static bool Has(string name, params string[] parts)
        {
            foreach (var p in parts)
                if (name.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Current stat set, or null when there is no progress; every caller checks for null.
        /// </summary>
        private static StatSet S { get { return Progress.Current?.Stats; } }
        /// <summary>
        /// True for WorkHasteSeconds after the local player's last chopping hit.
        /// </summary>
        public static bool ChoppingNow { get { return Time.time < woodHasteUntil; } }
        /// <summary>
        /// True for WorkHasteSeconds after the local player's last pickaxe hit.
        /// </summary>
        public static bool MiningNow { get { return Time.time < mineHasteUntil; } }


        /// <summary>
        /// Work speed for a weapon class while its work is active: the
        /// class's own speed plus general gathering speed.
        /// </summary>
        public static float WorkSpeedFor(WeaponKind kind, StatSet stats, bool active, int comfort)
        {
            // No stats or no active work gives zero. The comfort argument plays no part in the
            // result.
            if (stats == null || !active) return 0f;
            switch (kind)
            {
                case WeaponKind.Axes:
                case WeaponKind.Pickaxes:
                    // Axes take ChopSpeedPct and pickaxes MineSpeedPct, and both add
                    // GatheringSpeedPct: a chop speed of 10 with gathering speed 5 gives 15.
                    Stat spec = kind == WeaponKind.Axes ? Stat.ChopSpeedPct : Stat.MineSpeedPct;
                    return stats.Get(spec) + stats.Get(Stat.GatheringSpeedPct);
            }
            // Every other weapon kind has no work speed.
            return 0f;
        }

        /// <summary>
        /// Works out whether the weapon's work is active from the haste windows, then defers to
        /// WorkSpeedFor.
        /// </summary>
        public static float WorkSpeed(WeaponKind kind, StatSet stats)
        {
            if (stats == null) return 0f;
            // Bare hands with UnarmedGather borrow whichever tool figure matches the haste that is
            // running.
            var unarmedKind = kind == WeaponKind.Unarmed || kind == WeaponKind.BareHands;
            if (unarmedKind && stats.Has(Stat.UnarmedGather))
            {
                var chop = Time.time < woodHasteUntil;
                var mine = Time.time < mineHasteUntil;
                // With both windows open, the one that ends later wins, and a tie goes to wood.
                // Wood running until 10.5 and mining until 11 gives the pickaxe figure.
                var wood = chop && (!mine || woodHasteUntil >= mineHasteUntil);
                // Bare hands with neither haste running get nothing.
                if (!(chop || mine)) return 0f;
                return WorkSpeedFor(wood ? WeaponKind.Axes : WeaponKind.Pickaxes, stats, true, Effects.Comfort);
            }
            // An axe counts only inside the chop window and a pickaxe only inside the mine window;
            // any other kind comes out inactive.
            var active = kind == WeaponKind.Axes
                ? Time.time < woodHasteUntil
                : kind == WeaponKind.Pickaxes && Time.time < mineHasteUntil;
            return WorkSpeedFor(kind, stats, active, Effects.Comfort);
        }

        /// <summary>
        /// The hit actually landed: Trigger.Hit, with the subject
        /// according to what was hit.
        /// </summary>
        private static void WorkedNow(Subject kind)
        {
            // Only logs and ore raise events: the activity trigger and a generic Hit tagged with
            // what was struck. Any other subject marks nothing.
            if (kind == Subject.Log) { Events.Mark(Trigger.Chop); Events.Mark(Trigger.Hit, Subject.VsTree); }
            else if (kind == Subject.Ore) { Events.Mark(Trigger.Mine); Events.Mark(Trigger.Hit, Subject.VsOre); }
        }

        /// <summary>
        /// Work haste started by a local player's chopping or pickaxe hit.
        /// </summary>
        public static void HasteByHit(HitData hit, bool wood, bool ore)
        {
            // Hits from anyone but the local player never start haste.
            if (hit == null || hit.GetAttacker() != Player.m_localPlayer) return;
            // The window only opens when the hit carries the matching damage, so a club swung at a
            // tree starts no chop haste.
            if (wood && hit.m_damage.m_chop > 0f)
            {
                // Set rather than extended: the deadline is always now plus two seconds.
                woodHasteUntil = Time.time + WorkHasteSeconds;
                TimedStatus.WorkHaste(true, WorkHasteSeconds);
            }
            // Pickaxe damage opens the mining window and its timed status in the same way.
            if (ore && hit.m_damage.m_pickaxe > 0f)
            {
                mineHasteUntil = Time.time + WorkHasteSeconds;
                TimedStatus.WorkHaste(false, WorkHasteSeconds);
            }
        }


        // ------------------------------------------------------------------
        // Whether a pickable stood before the interaction and was taken after it.
        internal static bool Standing(Pickable it)
        {
            // Standing is taken before Interact runs and Harvested after it. A pickable that
            // cannot be picked, or that this client already picked, does not count as standing.
            if (it == null || !it.CanBePicked()) return false;
            // If reading the flag fails, the result rests on CanBePicked alone.
            try { if (pickedLocal != null && pickedLocal(it)) return false; } catch { }
            return true;
        }

        /// <summary>
        /// Picked either by this client's flag or by the game no longer allowing a pick. A null
        /// pickable never counts.
        /// </summary>
        internal static bool Harvested(Pickable it)
        {
            if (it == null) return false;
            try { if (pickedLocal != null && pickedLocal(it)) return true; } catch { }
            return !it.CanBePicked();
        }

        // ------------------------------------------------------------------
        // Resources picked up off the ground.
        private static readonly HashSet<string> GroundResources = new HashSet<string> { "Wood", "Stone", "Flint", "Frostwood", "Grausten" };

        // Wild forage, plus the ground resources.
        private static readonly HashSet<string> Forage = new HashSet<string>
        {
            "Raspberry", "Blueberries", "Cloudberry", "Vineberry",
            "Mushroom", "MushroomYellow", "MushroomBlue", "MushroomJotunPuffs", "MushroomMagecap", "MushroomSmokePuff",
            "Dandelion", "Thistle", "Fiddleheadfern",
            "Wood", "Stone", "Flint", "Frostwood", "Grausten", "Feathers", "Tar", "SulfurStone"
        };

        // Loot stands found in dungeons: never forage.
        private static readonly HashSet<string> DungeonStands = new HashSet<string>
        {
            "Pickable_SurtlingCoreStand", "Pickable_BlackCoreStand", "Pickable_MoltenCoreStand", "Pickable_FrostCoreHanger",
            "Pickable_MountainCaveCrystal", "Pickable_MountainCaveObsidian", "Pickable_Hairstrands01", "Pickable_Hairstrands02",
            "Pickable_ForestCryptRemains01", "Pickable_ForestCryptRemains02", "Pickable_ForestCryptRemains03", "Pickable_ForestCryptRemains04",
            "Pickable_DvergrMineTreasure", "Pickable_Charredskull"
        };

        // A dungeon loot stand, or anything inside a Halls run.
        internal static bool IsDungeonLoot(Pickable p)
        {
            // Named loot stands, and any pickable whose position lies inside a Halls run, are
            // treated as dungeon loot.
            return p != null && (DungeonStands.Contains(Utils.GetPrefabName(p.gameObject))
                || HallsRun.At(p.transform.position) != null);
        }

        // Forage by name or as wild food.
        internal static bool IsForage(GameObject item)
        {
            // Matched by prefab name, first against the fixed list and then against the wild-food
            // lookup; null is never forage.
            return item != null && (Forage.Contains(Utils.GetPrefabName(item))
                || ForageItems.IsWildFood(Utils.GetPrefabName(item)));
        }

        /// <summary>
        /// Wider-visibility wrapper around IsForage.
        /// </summary>
        internal static bool IsForagePublic(GameObject item) { return IsForage(item); }

        /// <summary>
        /// Wider-visibility wrapper around IsGroundResource.
        /// </summary>
        internal static bool IsGroundResourcePublic(GameObject item) { return IsGroundResource(item); }

        private static bool IsGroundResource(GameObject item)
        {
            // Only the fixed set of ground-resource prefab names counts.
            return item != null && GroundResources.Contains(Utils.GetPrefabName(item));
        }

        // A single extra copy, routed through BonusDrop so it pops like the rest.
        internal static void GiveOne(Player p, GameObject prefab, bool chain = false)
        { BonusDrop(p, prefab, null, 1, null, chain); }

        // Extras arrive singly and in quick succession rather than all at
        // once. Each one pops (floating "+" ticker at the drop, bonus effect,
        // pickup sound climbing in pitch).

        /// <summary>
        /// `chain` joins the lucky-chain ticker: consecutive finds pile up
        /// into a single "+N" instead of one "+1" each.
        /// `template` gives the spawned item the data of the given item.
        /// </summary>
        internal static void BonusDrop(Player p, GameObject prefab, Pickable from,
            int amount = 1, Vector3? where = null, bool chain = false, ItemDrop.ItemData template = null)
        {
            // Nothing is queued for a missing player or prefab, or for an amount of zero or less.
            if (p == null || prefab == null || amount <= 0) return;
            // Only prefabs with an ItemDrop can be spawned, so any other prefab is dropped
            // silently.
            if (prefab.GetComponent<ItemDrop>() == null) return;
            // Spawn point is the explicit location if given, otherwise the pickable, otherwise the
            // player.
            Bonus(p, prefab, where ?? (from != null ? from.transform.position : p.transform.position), amount, chain, template);
        }

        /// <summary>
        /// Resolve a fractional roll into whole pieces: the integer part
        /// always lands, the fraction rolls once, so 1.3 is one for sure and
        /// a chance at a second.
        /// </summary>
        internal static int Rolls(float chance)
        {
            // Zero or negative chances give nothing. For 2.7, two pieces land for sure and a 70%
            // roll can add a third.
            if (chance <= 0f) return 0;
            int whole = Mathf.FloorToInt(chance);
            // The fractional part is compared against one uniform roll.
            if (Random.value < chance - whole) whole++;
            return whole;
        }

        /// <summary>
        /// Extra finds at a location rather than a pickable, queued so every
        /// one pops. `chain` joins the lucky-chain ticker.
        /// </summary>
        internal static void Bonus(Player p, GameObject prefab, Vector3 at, int count, bool chain = false, ItemDrop.ItemData template = null)
        {
            // No player or a count of zero or less queues nothing.
            if (p == null || count <= 0) return;
            // The debug text is handed over as a lambda that builds the string.
            DebugBus.Emit(DebugBus.Channel.Gather, () => string.Format("лишнее: {0} ×{1}{2}", prefab != null ? prefab.name : "?", count, chain ? " (цепь удачи)" : ""));
            // A changed player or scene clears the old queue first, so these extras never join a
            // run from another session.
            if (sessionPlayer != p || sessionScene != ZNetScene.instance) ResetSession(p, ZNetScene.instance);
            // When more than Apart has passed since the last scheduled slot, a new run starts now
            // and the pitch drops back to 1. Otherwise new pieces fall in behind the run still
            // playing.
            if (Time.time > runNext + Apart) { runNext = Time.time; runStep = 0; }
            // All pieces from one call share one chain id, so they pile into a single popup.
            // Non-chain calls use zero.
            int chainId = chain ? ++chainSerial : 0;
            // The first piece lands at runNext and each later one Apart after it. The pitch is 1 +
            // step × 0.08, capped at 1.9: step 5 gives 1.4 and step 12 would give 1.96, so it is
            // held at 1.9.
            for (int i = 0; i < count; i++)
            {
                // Arrivals fall in behind one another.
                waiting.Add(new Pending { At = runNext, Who = p, Prefab = prefab, Where = at,
                    Pitch = Mathf.Min(PitchTop, 1f + runStep * PitchStep), Chain = chain, ChainId = chainId,
                    Template = template?.Clone() });
                runNext += Apart;
                runStep++;
            }
            // Served right away, so a piece already due, such as the first of a fresh run, lands
            // in this call instead of waiting for the next Tick.
            Serve();
        }

        /// <summary>
        /// The flourish alone, for finds that were handed over already.
        /// </summary>
        internal static void BonusBagged(Player p, Vector3 at, int count)
        {
            // Display only: nothing is spawned or queued. Every flourish fires at once, sharing
            // one new chain id, with the pitch climbing per piece.
            if (p == null || count <= 0) return;
            int id = ++chainSerial;
            for (int i = 0; i < count; i++)
                Flourish(p, at, 1, Mathf.Min(PitchTop, 1f + i * PitchStep), true, id);
        }

        public static void Tick()
        {
            // The session is checked every tick, so a respawned player or a reloaded scene drops
            // extras still queued.
            var pl = Player.m_localPlayer;
            var zs = ZNetScene.instance;
            if (sessionPlayer != pl || sessionScene != zs) ResetSession(pl, zs);
            Serve();
            // Popups are moved and faded after the queue is served, so a popup bumped this tick is
            // placed at once.
            ChainPopups.Tick();
        }

        public static void Shutdown()
        {
            // Clears the queue and destroys any popups on the HUD.
            ResetSession(null, null);
        }

        private static void Serve()
        {
            // Walks backwards so RemoveAt doesn't skip entries. Pieces not yet due stay queued.
            for (int i = waiting.Count - 1; i >= 0; i--)
            {
                var w = waiting[i];
                if (Time.time < w.At) continue;
                waiting.RemoveAt(i);
                // A player gone by serve time, which Unity's null check also catches when
                // destroyed, gets neither the drop nor the flourish.
                if (w.Who == null) continue;
                // The piece spawns half a metre above its spot, and its transform goes to Flourish
                // so the chain popup rides the falling drop.
                var made = w.Prefab != null ? Drop(w.Prefab, w.Where + Vector3.up * .5f, 0, w.Template) : null;
                Flourish(w.Who, w.Where, 1, w.Pitch, w.Chain, w.ChainId, made != null ? made.transform : null);
            }
        }

        /// <summary>
        /// A find lights up where it lands. `item` keeps the chain ticker
        /// on the drop as it falls. Chain finds pile into one ticker; other
        /// finds show a single "+N".
        /// </summary>
        internal static void Flourish(Player p, Vector3 at, int amount = 1, float pitch = 1f,
            bool chain = false, int chainId = 0, Transform item = null)
        {
            // Any failure while showing text or effects is swallowed, since the drop, when there
            // is one, has already spawned.
            if (p == null) return;
            try
            {
                if (chain)
                {
                    // A chain find that arrives without an id gets a fresh one, and so a popup of
                    // its own.
                    int id = chainId == 0 ? ++chainSerial : chainId;
                    ChainPopups.Bump(id, at, item);
                }
                else
                {
                    // Non-chain finds use the game's bonus damage text, 0.8 m above the spot.
                    DamageText.instance?.ShowText(DamageText.TextType.Bonus,
                        at + Vector3.up * .8f, "+" + amount, true);
                }
                var fx = BonusEffect();
                // The effect is created at the spot and tied to the player's ZDOID.
                var made = fx?.Create(at, Quaternion.identity, null, 1f, -1, p.GetZDOID());
                // Pitch is only touched when it is above 1.001, so the first piece of a run keeps
                // its sounds as they are.
                if (made != null && pitch > 1.001f) Raise(made, pitch);
            }
            catch { /* no display: the drop still lands */ }
        }

        private static void ResetSession(Player player, ZNetScene scene)
        {
            // Everything tied to the old session goes: queued extras, the run timing, the cached
            // effect, which came from that scene's pickables, and the HUD popups.
            waiting.Clear();
            runNext = 0f;
            runStep = 0;
            bonusFx = null;
            ChainPopups.Clear();
            // The new owners are recorded so Tick and Bonus stop resetting until the player or
            // scene changes again.
            sessionPlayer = player;
            sessionScene = scene;
        }

        /// <summary>
        /// Raises the pitch of every sound in the spawned effect.
        /// </summary>
        private static void Raise(GameObject[] made, float pitch)
        {
            // Every ZSFX in every spawned object has its minimum, maximum and base pitch
            // multiplied; a factor of 1.24 raises all three by 24%.
            foreach (var o in made)
            {
                if (o == null) continue;
                foreach (var fx in o.GetComponentsInChildren<ZSFX>())
                {
                    fx.m_minPitch *= pitch; fx.m_maxPitch *= pitch; fx.m_basePitch *= pitch;
                }
            }
        }

        /// <summary>
        /// The bonus effect is borrowed off any live pickable and kept
        /// until the session resets.
        /// </summary>
        private static EffectList BonusEffect()
        {
            // Cached after the first success. Until a live pickable with a non-empty bonus effect
            // is found, every call scans again and returns null.
            if (bonusFx != null) return bonusFx;
            foreach (var p in Registry.Live(Registry.Pickables, fxBuf))
            {
                var fx = p != null ? p.m_bonusEffect : null;
                if (fx != null && fx.m_effectPrefabs != null && fx.m_effectPrefabs.Length > 0) return bonusFx = fx;
            }
            return null;
        }
        // Marks our own finds, so picking one up doesn't roll again.
        internal const string BonusKey = "pt.bonus";

        /// <summary>
        /// 1 when the item carries the bonus stamp, else 0; a null item or a null custom-data map
        /// gives 0.
        /// </summary>
        internal static float Stamped(ItemDrop.ItemData it)
        {
            return it?.m_customData != null && it.m_customData.ContainsKey(BonusKey) ? 1f : 0f;
        }

        private static GameObject Drop(GameObject prefab, Vector3 spawn, int offset, ItemDrop.ItemData template = null)
        {
            // Horizontal scatter within 0.2 m; offset lifts the spawn 0.5 m per step, and Serve
            // always passes 0.
            var off = Random.insideUnitCircle * .2f;         // a tight little cluster
            var pos = spawn + new Vector3(off.x, .5f * offset, off.y);
            // Random yaw in whole degrees from 0 to 359.
            var obj = UnityEngine.Object.Instantiate(prefab, pos,
                        Quaternion.Euler(0f, Random.Range(0, 360), 0f));
            var itemDrop = obj.GetComponent<ItemDrop>();
            if (itemDrop != null)
            {
                // With a template, the spawned drop takes a copy of its data but keeps its own
                // drop-prefab link, or the spawned prefab when it has none, so the item still
                // points at a spawnable prefab.
                if (template != null) { var own = itemDrop.m_itemData.m_dropPrefab; itemDrop.m_itemData = template.Clone(); itemDrop.m_itemData.m_dropPrefab = own != null ? own : prefab; }
                // Every extra is a single piece, whatever stack the prefab or template had.
                itemDrop.SetStack(1);
                ItemDrop.OnCreateNew(itemDrop, false);
                // Stamped with BonusKey, so the ItemDrop pickup postfix won't roll a
                // ground-resource bonus again when this piece is collected.
                if (itemDrop.m_itemData != null) itemDrop.m_itemData.m_customData[BonusKey] = "1";
                // Saved only when template data was copied in.
                if (template != null) itemDrop.Save();
            }
            var rb = obj.GetComponent<Rigidbody>();
            // Thrown straight up at 4 m/s for the pop.
            if (rb != null) rb.linearVelocity = Vector3.up * 4f;
            return obj;
        }

        // ------------------------------------------------------------------
        // Seeds that may fall from any tree, and those tied to a slain boss.
        private static readonly string[] WildSeeds = { "BeechSeeds", "FirCone", "PineCone", "BirchSeeds", "Acorn" };
        /// <summary>
        /// Each boss key unlocks its seeds for SeedScatter once that boss counts as slain.
        /// </summary>
        private static readonly (string Key, string[] Seeds)[] BossSeeds =
        {
            ("defeated_eikthyr", new[] { "BeechSeeds", "Acorn" }),
            ("defeated_gdking", new[] { "FirCone", "PineCone" }),
            ("defeated_goblinking", new[] { "BirchSeeds" })
        };

        // Scratch buffer for Clearing.
        private static readonly Collider[] nearTrees = new Collider[64];
        /// <summary>
        /// A tree with several colliders in the sphere would otherwise be hit once per collider;
        /// this set lets each tree through once.
        /// </summary>
        private static readonly HashSet<TreeBase> clearedTrees = new HashSet<TreeBase>();

        /// <summary>
        /// The tree's own seed comes first from its drop table: the first entry that is a known
        /// seed wins.
        /// </summary>
        private static string SeedPrefabName(DropTable nativeTable, GameObject source)
        {
            if (nativeTable != null && nativeTable.m_drops != null)
            {
                foreach (var d in nativeTable.m_drops)
                {
                    var n = d.m_item != null ? Utils.GetPrefabName(d.m_item) : null;
                    if (SeedSpecies(n, out _)) return n;
                }
            }

            // Failing that, the prefab name is searched in a fixed order: Beech, Fir, Pine, Birch,
            // Oak. A name such as "Birch2" matches none of the first three and gives BirchSeeds;
            // no source or no match gives null.
            var name = source != null ? Utils.GetPrefabName(source) : "";
            if (name.IndexOf("Beech", StringComparison.OrdinalIgnoreCase) >= 0) return "BeechSeeds";
            if (name.IndexOf("Fir", StringComparison.OrdinalIgnoreCase) >= 0) return "FirCone";
            if (name.IndexOf("Pine", StringComparison.OrdinalIgnoreCase) >= 0) return "PineCone";
            if (name.IndexOf("Birch", StringComparison.OrdinalIgnoreCase) >= 0) return "BirchSeeds";
            if (name.IndexOf("Oak", StringComparison.OrdinalIgnoreCase) >= 0) return "Acorn";
            return null;
        }

        /// <summary>
        /// Maps the five seed prefabs to their tree subject. The out value is only meaningful when
        /// it returns true.
        /// </summary>
        private static bool SeedSpecies(string prefab, out Subject species)
        {
            species = Subject.VsBeech;
            if (prefab == "BeechSeeds") return true;
            if (prefab == "FirCone") { species = Subject.VsFir; return true; }
            if (prefab == "PineCone") { species = Subject.VsPine; return true; }
            if (prefab == "BirchSeeds") { species = Subject.VsBirch; return true; }
            if (prefab == "Acorn") { species = Subject.VsOak; return true; }
            return false;
        }

        /// <summary>
        /// A seed tied to a boss already beaten, or null while none is.
        /// </summary>
        private static string ScatterSeed()
        {
            // Without a zone system there is no boss state to read, so nothing is offered.
            if (ZoneSystem.instance == null) return null;
            var own = new List<string>();
            // Seeds from every slain boss go into one pool, and one is picked uniformly. With
            // Eikthyr and the elder slain, each of the four seeds has a 25% chance.
            foreach (var b in BossSeeds)
                if (PassiveTree.Dungeons.BossSlain(Player.m_localPlayer, b.Key)) own.AddRange(b.Seeds);
            return own.Count > 0 ? own[Random.Range(0, own.Count)] : null;
        }

        private static string WildSeed(string ownSeed)
        {
            // A uniform pick from the wild list. If it is the tree's own seed, the next entry is
            // taken, wrapping, so Acorn turns into BeechSeeds and the own seed never comes back.
            var s = WildSeeds[Random.Range(0, WildSeeds.Length)];
            if (s == ownSeed) s = WildSeeds[(Array.IndexOf(WildSeeds, s) + 1) % WildSeeds.Length];
            return s;
        }

        private static void SeedHit(Player p, string seedName, HitData hit, Vector3 at)
        {
            // Needs the local player, stats and a scene to look prefabs up in.
            StatSet s = S;
            if (p == null || s == null || ZNetScene.instance == null) return;
            Subject species = Subject.None;
            var own = !string.IsNullOrEmpty(seedName)
                      && SeedSpecies(seedName, out species);
            // The own-species chance only counts when the tree has a known seed.
            var ownChance = own ? s.Get(Stat.ExtraChance, Subjects.Of(Subject.Seed, species).Slotted()) : 0f;
            var wild = s.Get(Stat.WildSeedChance);
            var total = ownChance + wild;
            // Both chances are summed and rolled together for a piece count.
            var count = ChainRolls.Roll(total);
            if (count <= 0 || total <= 0f) return;
            // Pieces spawn at the hit point unless it sits at the world origin, which is taken as
            // unset; then the node's position is used.
            var spawn = hit != null && hit.m_point.sqrMagnitude > .01f ? hit.m_point : at;
            for (var i = 0; i < count; i++)
            {
                // Each piece is wild with probability wild/total; own 0.3 and wild 0.1 gives 25%
                // wild. A tree with no own seed always yields wild ones.
                var pick = !own || Random.value < wild / total;
                var name = pick ? WildSeed(seedName) : seedName;
                // With SeedScatter, an own-seed piece may, by the tunable share, become a boss
                // seed instead, and stays the own seed when no boss is slain.
                if (!pick && s.Has(Stat.SeedScatter)
                    && Random.value < Tunables.Of("seedscatter.share")) name = ScatterSeed() ?? name;
                var prefab = ZNetScene.instance.GetPrefab(name);
                // Names the scene doesn't know, or prefabs without an ItemDrop, are skipped
                // without ending the loop.
                if (prefab == null || prefab.GetComponent<ItemDrop>() == null) continue;
                BonusDrop(p, prefab, null, 1, spawn, chain: true);
            }
        }
        // ------------------------------------------------------------------
        private static bool Owned(ZNetView view)
        {
            // True only for a valid network view owned by this client.
            return view != null && view.IsValid() && view.IsOwner();
        }

        /// <summary>
        /// What a gathering node needs to know about the hit it took,
        /// captured before the hit lands.
        /// </summary>
        private struct Worked
        {
            /// <summary>
            /// A null Table marks the default Worked of a hit that doesn't qualify, and After,
            /// Clearing and SplashAdjacent all check it.
            /// </summary>
            public DropTable Table;
            public Vector3 At;
            public string SeedPrefab;
            /// <summary>
            /// Cloned before any one-hit boost, so the spread uses the hit's own damage.
            /// </summary>
            public HitData Splash;        // the blow as it landed, to be spread
            public int AreaIndex;         // the section that was struck
            /// <summary>
            /// Zero or less turns the spread off.
            /// </summary>
            public float AreaFraction;    // the share that spreads to neighbours
        }

        private static Worked Before(DropTable table, HitData hit, int tier, bool tree, bool alive, Vector3 at, string seedPrefab = null)
        {
            // Qualifies only when the node still has health and the local player's hit passes the
            // tool-tier check. The tree flag selects how the tier is checked.
            if (!alive || hit == null || hit.GetAttacker() != Player.m_localPlayer
                || !hit.CheckToolTier(tier, tree)) return default;
            return new Worked { Table = table, At = at, SeedPrefab = seedPrefab };
        }

        /// <summary>
        /// After runs only for a hit Before accepted that still carries damage after the node took
        /// it. The order is events, the chop series (skipped for clearing splash), extra pieces,
        /// then seeds.
        /// </summary>
        private static void After(Worked worked, HitData hit, Subject kind, bool tree = true)
        {
            if (worked.Table != null && hit != null && hit.GetTotalDamage() > 0f)
            {
                WorkedNow(kind);
                if (kind == Subject.Log && !clearing) ChopSeries.TreeHit(hit);
                Knock(worked.Table, hit, kind, worked.At);
                // Seeds need both a wood result and the tree flag; rock postfixes pass false, so a
                // rock whose table counts as wood still drops no seeds.
                if (kind == Subject.Log && tree) SeedHit(Player.m_localPlayer, worked.SeedPrefab, hit, worked.At);
            }
        }

        private static void TryTierHit(HitData hit, Stat flag, bool wood, int need, float health)
        {
            StatSet s = S;
            // Needs the flag stat, a tool tier at least two above the node's need (need 2 calls
            // for tier 4 or more), and damage of the right kind.
            if (hit == null || s == null || !s.Has(flag) || hit.m_toolTier < need + 2 || !Fits(hit, wood)) return;
            // Raised to at least 4.01 times the remaining health, with health taken as at least 1:
            // health 60 wants 240.6. The Max keeps a stronger swing as it is.
            float want = Mathf.Max(1f, health) * 4.01f;
            if (wood) hit.m_damage.m_chop = Mathf.Max(hit.m_damage.m_chop, want);
            else hit.m_damage.m_pickaxe = Mathf.Max(hit.m_damage.m_pickaxe, want);
        }

        // The hit must carry the damage of the activity: chopping for wood,
        // pickaxe for ore.
        private static bool Fits(HitData hit, bool wood)
        {
            // Chop damage decides for wood, pickaxe damage for ore.
            return wood ? hit.m_damage.m_chop > 0f : hit.m_damage.m_pickaxe > 0f;
        }

        /// <summary>
        /// Raise the swing to a damage figure certain to finish the node,
        /// when the one-hit chance rolls and the hit fits the activity.
        /// </summary>
        private static void TryOneHit(HitData hit, Stat chance, bool wood, float health)
        {
            StatSet s = S;
            // The stat passes through the mastery curve, so c is the actual probability.
            float c = s != null ? ResourceMasteries.OneHitChance(s.Get(chance)) : 0f;
            // One roll per hit: with c = 0.2 the boost fires when the uniform roll falls below
            // 0.2.
            if (hit == null || c <= 0f || !Fits(hit, wood) || Random.value >= c) return;
            float want = Mathf.Max(1f, health) * 4.01f;
            if (wood) hit.m_damage.m_chop = Mathf.Max(hit.m_damage.m_chop, want);
            else hit.m_damage.m_pickaxe = Mathf.Max(hit.m_damage.m_pickaxe, want);
        }

        private static void Clearing(Vector3 at, HitData hit, Worked worked)
        {
            StatSet s = S;
            // The clearing flag stops a neighbour's hit from spreading again; a hit Before
            // rejected spreads nothing.
            if (clearing || s == null || worked.Table == null || hit == null) return;
            float fraction = s.Get(Stat.ChopAreaDamagePct);
            if (fraction <= 0f || hit.m_damage.m_chop <= 0f) return;
            // Colliders go into a fixed buffer of 64, so past that many any others in the sphere
            // are left out.
            int count = Physics.OverlapSphereNonAlloc(at, ClearingRadius, nearTrees,
                LayerMask.GetMask("Default", "static_solid", "piece"));
            // The flag is raised before any neighbour is damaged, since those Damage calls come
            // back through the TreeBase patches.
            clearing = true;
            clearedTrees.Clear();
            try
            {
                for (int i = 0; i < count; i++)
                {
                    TreeBase tree = nearTrees[i] != null ? nearTrees[i].GetComponentInParent<TreeBase>() : null;
                    // The tree standing at the sphere's centre is the one that was struck, so it
                    // is skipped, along with trees already hit through another collider.
                    if (tree == null || tree.transform.position == at || !clearedTrees.Add(tree)) continue;
                    // Each neighbour gets its own clone scaled by the fraction, so the original
                    // hit and the other neighbours are unaffected.
                    HitData other = hit.Clone();
                    other.m_damage.Modify(fraction);
                    other.m_point = tree.transform.position;
                    other.m_hitCollider = nearTrees[i];
                    // The neighbour goes through the full patched Damage path, so it also gets
                    // haste, one-hit chances and extra pieces; only the chop series is held back
                    // while clearing is set.
                    tree.Damage(other);
                }
            }
            finally { clearing = false; clearedTrees.Clear(); }
        }

        // Two sections touch when the gap between their bounds is at most
        // 0.35 m (compared squared).
        private static bool Adjacent(Bounds a, Bounds b)
        {
            // Per-axis gap between the two boxes, zero where they overlap. Centres 1 m apart on x
            // with extents of 0.3 each leave a 0.4 m gap, and 0.16 is above 0.1225, so they don't
            // touch.
            float dx = Mathf.Max(0f, Mathf.Abs(a.center.x - b.center.x) - a.extents.x - b.extents.x);
            float dy = Mathf.Max(0f, Mathf.Abs(a.center.y - b.center.y) - a.extents.y - b.extents.y);
            float dz = Mathf.Max(0f, Mathf.Abs(a.center.z - b.center.z) - a.extents.z - b.extents.z);
            return dx * dx + dy * dy + dz * dz <= 0.1225f;
        }

        // The spread reaches up to three sections touching the one hit,
        // nearest first by distance to their bounds.
        private struct AreaCandidate { public int Index; public float Distance; }
        /// <summary>
        /// Reused list of touching sections, emptied before and after each spread.
        /// </summary>
        private static readonly List<AreaCandidate> areaCandidates = new List<AreaCandidate>();

        private static void SplashAdjacent(MineRock5 rock, Worked worked)
        {
            // Nothing spreads without a saved hit, a positive fraction, hit areas and an index
            // within range.
            if (rock == null || worked.Splash == null || worked.AreaFraction <= 0f
                || rock.m_hitAreas == null
                || worked.AreaIndex < 0 || worked.AreaIndex >= rock.m_hitAreas.Count) return;
            MineRock5.HitArea hit = rock.m_hitAreas[worked.AreaIndex];
            if (hit == null || hit.m_collider == null) return;
            Bounds here = hit.m_collider.bounds;
            bool broke = false;
            areaCandidates.Clear();
            // Every other section still standing that touches the struck one becomes a candidate.
            for (int i = 0; i < rock.m_hitAreas.Count; i++)
            {
                if (i == worked.AreaIndex) continue;
                MineRock5.HitArea other = rock.m_hitAreas[i];
                // Sections already broken off take no spread damage.
                if (other == null || other.m_health <= 0f || other.m_collider == null) continue;
                if (!Adjacent(here, other.m_collider.bounds)) continue;
                Bounds bounds = other.m_collider.bounds;
                // Sorting distance: squared distance from the struck section's centre to the
                // nearest point of the candidate's bounds.
                Vector3 surface = bounds.ClosestPoint(here.center);
                areaCandidates.Add(new AreaCandidate { Index = i, Distance = (surface - here.center).sqrMagnitude });
            }
            areaCandidates.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            // At most the three nearest touching sections take a share.
            int count = Mathf.Min(3, areaCandidates.Count);
            for (int k = 0; k < count; k++)
            {
                int i = areaCandidates[k].Index;
                MineRock5.HitArea target = rock.m_hitAreas[i];
                HitData splash = worked.Splash.Clone();
                // Each section gets its own clone of the saved hit, scaled by the fraction and
                // aimed at its collider.
                splash.m_damage.Modify(worked.AreaFraction);
                splash.m_hitCollider = target.m_collider;
                Bounds bounds = target.m_collider.bounds;
                // The blow is placed where the candidate's bounds come nearest the original hit
                // point.
                splash.m_point = bounds.ClosestPoint(worked.Splash.m_point);
                // If any section reports it broke, the support check below runs once for all of
                // them.
                broke |= rock.DamageArea(i, splash);
            }
            // A fully spent section broke off and must come off the mesh.
            areaCandidates.Clear();
            // The support check only runs on rocks that use support checking.
            if (broke && rock.m_supportCheck) rock.CheckSupport();
        }

        /// <summary>
        /// Starting at the log prefab, follows sub-logs at most 8 deep, returning the first destroy
        /// table that holds wood. A missing prefab, a prefab without TreeLog, or no wood anywhere
        /// gives the fallback.
        /// </summary>
        internal static DropTable WoodTable(DropTable fallback, GameObject logPrefab)
        {
            for (int i = 0; i < 8 && logPrefab != null; i++)
            {
                TreeLog log = logPrefab.GetComponent<TreeLog>();
                if (log == null) break;
                DropTable table = log.m_dropWhenDestroyed;
                if (table != null && table.m_drops.Exists(d => IsWood(d.m_item))) return table;
                logPrefab = log.m_subLogPrefab;
            }
            return fallback;
        }

        // Wood that comes from ancient trees.
        private static bool AncientWood(GameObject item)
        {
            string n = Utils.GetPrefabName(item);
            // Elder bark, fine wood and Yggdrasil wood count as ancient.
            return n == "ElderBark" || n == "FineWood" || n == "YggdrasilWood";
        }

        // Wood of any kind but elder bark.
        internal static bool IsWood(GameObject item)
        {
            if (item == null) return false;
            string n = Utils.GetPrefabName(item);
            // Elder bark is left out here, so it reaches the drop pools only through the
            // AncientWood path.
            return n != "ElderBark" && WoodItems.Is(n);
        }

        private static float TreeHealth(ZNetView view, float fallback)
        {
            // Health stored on the network object, else the fallback. An invalid view reads as
            // zero, which makes Before treat the node as dead.
            return view != null && view.IsValid() ? view.GetZDO().GetFloat(ZDOVars.s_health, fallback) : 0f;
        }

        private static bool Lands(HitData hit, HitData.DamageModifiers mods)
        {
            // Works on a clone so the node's resistances never change the real hit. True when any
            // damage survives them: a chop-only hit on a chop-immune node gives false.
            HitData copy = hit.Clone();
            HitData.DamageModifier modifier;
            copy.ApplyResistance(mods, out modifier);
            return copy.GetTotalDamage() > 0f;
        }

        private static Subject KindOf(DropTable table)
        {
            // A missing or empty table counts as ore. Any real drop that is neither wood nor
            // ancient wood makes it ore: Wood with Resin is ore, Wood with FineWood is a log.
            if (table == null || table.m_drops == null || table.m_drops.Count <= 0) return Subject.Ore;
            bool wood = false;
            foreach (var d in table.m_drops)
            {
                if (d.m_item == null) continue;
                if (!IsWood(d.m_item) && !AncientWood(d.m_item)) return Subject.Ore;
                wood = true;
            }
            return wood ? Subject.Log : Subject.Ore;
        }

        // Extra pieces knocked free by a landed hit, chosen from the node's
        // own drop table by weight.
        private static void Knock(DropTable table, HitData hit, Subject kind, Vector3 at)
        {
            // Only the local player's own hits knock pieces free.
            Player p = Player.m_localPlayer;
            if (table == null || p == null || hit == null || hit.GetAttacker() != p) return;
            StatSet s = S;
            if (s == null) return;
            // Ore hits first feed the hidden-vein and runic ore hooks with the hit point, or the
            // node position when the point is unset. These run whatever the chance.
            if (kind == Subject.Ore) CraftMiner.HiddenVein(table, hit.m_point.sqrMagnitude > .01f ? hit.m_point : at);
            if (kind == Subject.Ore) RT.OreBonus.OnOreHit(table, hit, at);
            // Loot and per-kind extra chances add up. Logs also add the comfort chance scaled by
            // comfort and, outside clearing, the chop-series chance.
            float chance = s.Get(Stat.ExtraChance, Subjects.Of(Subject.Loot).Slotted())
                           + s.Get(Stat.ExtraChance, Subjects.Of(kind).Slotted())
                           + (kind == Subject.Log ? s.Get(Stat.ComfortWoodChance) * Effects.Comfort + (!clearing ? ChopSeries.LogChance(s) : 0f) : 0f);
            int count = ChainRolls.Roll(chance);
            // AncientGrain applies only when the table holds ancient wood. It rolls the same
            // chance again until there are max(1, round(tunable)) rolls in all, so a tunable of 3
            // adds two rolls, and it lets ancient wood into the pool.
            bool grain = kind == Subject.Log && s.Has(Stat.AncientGrain)
                         && table.m_drops.Exists(d => d.m_item != null && AncientWood(d.m_item));
            if (grain)
                for (int r = 1; r < Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("ancientgrain.rolls"))); r++) count += ChainRolls.Roll(chance);
            if (count <= 0) return;
            // Only spawnable items are candidates. For logs these are wood, or ancient wood under
            // grain; for ore, every spawnable drop.
            var wood = table.m_drops.FindAll(d => d.m_item != null && d.m_item.GetComponent<ItemDrop>() != null && (kind != Subject.Log || IsWood(d.m_item) || grain && AncientWood(d.m_item)));
            if (wood.Count <= 0) return;
            float total = 0f;
            // Weighted pick with negative weights treated as zero. With weights 3 and 1 and a roll
            // of 3.5, the first subtraction leaves 0.5 and the second −0.5, so the second entry
            // wins. A total of zero picks the first entry.
            foreach (var d in wood) total += Mathf.Max(0f, d.m_weight);
            float roll = Random.value * total;
            GameObject prefab = wood[0].m_item;
            foreach (var d in wood) { roll -= Mathf.Max(0f, d.m_weight); if (roll <= 0f) { prefab = d.m_item; break; } }
            var spawn = hit.m_point.sqrMagnitude > .01f ? hit.m_point : at;
            // Every piece is the same chosen prefab, queued as one chain.
            BonusDrop(p, prefab, null, count, spawn, chain: true);
        }

        // ------------------------------------------------------------------
        // Work haste from chopping and mining hits.
        [HarmonyPatch(typeof(TreeBase), "Damage")]
        private static class TreeBase_Damage_Haste
        {
            /// <summary>
            /// A separate haste patch on TreeBase.Damage from the bonus patch below, so haste
            /// starts on any chopping hit by the local player, whether or not it qualifies for
            /// bonuses.
            /// </summary>
            private static void Prefix(HitData hit) { HasteByHit(hit, true, false); }
        }

        /// <summary>
        /// Felled logs start chop haste in the same way.
        /// </summary>
        [HarmonyPatch(typeof(TreeLog), "Damage")]
        private static class TreeLog_Damage_Haste
        {
            /// <summary>
            /// Runs before the log takes the hit.
            /// </summary>
            private static void Prefix(HitData hit) { HasteByHit(hit, true, false); }
        }

        // Standing trees: the hit is read before it lands, one-hit chances
        // applied, and the bonuses follow once it has landed.
        [HarmonyPatch(typeof(TreeBase), "Damage")]
        private static class TreeBase_Damage_Work
        {
            /// <summary>
            /// The state starts as default, so hits from others reach the postfix with nothing to
            /// do. Health is read from the network object, falling back to the tree's configured
            /// health.
            /// </summary>
            private static void Prefix(TreeBase __instance, HitData hit, out Worked __state)
            {
                __state = default;
                if (__instance == null || hit == null || hit.GetAttacker() != Player.m_localPlayer) return;
                float health = TreeHealth(__instance.m_nview, __instance.m_health);
                // Alive means remaining health and a hit that survives the tree's resistances. The
                // table comes from the log chain so bonuses draw from wood, and the seed is taken
                // from the tree's own table or name.
                __state = Before(WoodTable(__instance.m_dropWhenDestroyed, __instance.m_logPrefab), hit,
                    __instance.m_minToolTier, true, health > 0f && Lands(hit, __instance.m_damageModifiers), __instance.transform.position, SeedPrefabName(__instance.m_dropWhenDestroyed, __instance.gameObject));

                // Both boosts are tried only on a qualifying hit. Each keeps the larger damage, so
                // the second can only raise it further.
                if (__state.Table != null) { TryOneHit(hit, Stat.TreeOneHitChance, true, health); TryTierHit(hit, Stat.TreeTierOneHit, true, __instance.m_minToolTier, health); }
            }

            private static void Postfix(TreeBase __instance, HitData hit, Worked __state)
            {
                // Bonuses come first, then the spread around the tree's position.
                After(__state, hit, Subject.Log);
                Clearing(__state.At, hit, __state);
            }
        }

        // Felled logs, read the same way; a log in its first frame is skipped.
        [HarmonyPatch(typeof(TreeLog), "Damage")]
        private static class TreeLog_Damage_Work
        {
            /// <summary>
            /// Reads the log's private first-frame flag.
            /// </summary>
            private static readonly AccessTools.FieldRef<TreeLog, bool> firstFrame = AccessTools.FieldRefAccess<TreeLog, bool>("m_firstFrame");

            private static void Prefix(TreeLog __instance, HitData hit, out Worked __state)
            {
                __state = default;
                if (__instance == null || hit == null || hit.GetAttacker() != Player.m_localPlayer) return;
                var ownerNview = __instance.m_nview;
                // A log without a valid view, or still in its first frame, gets no bonus handling.
                if (ownerNview == null || !ownerNview.IsValid() || firstFrame(__instance)) return;
                // Fallback 0: a log with no stored health counts as dead and is skipped.
                float health = TreeHealth(ownerNview, 0f);
                __state = Before(WoodTable(__instance.m_dropWhenDestroyed, __instance.m_subLogPrefab), hit,
                    __instance.m_minToolTier, true, health > 0f && Lands(hit, __instance.m_damages), __instance.transform.position, SeedPrefabName(__instance.m_dropWhenDestroyed, __instance.gameObject));

                // The same one-hit boosts as standing trees.
                if (__state.Table != null) { TryOneHit(hit, Stat.TreeOneHitChance, true, health); TryTierHit(hit, Stat.TreeTierOneHit, true, __instance.m_minToolTier, health); }
            }

            private static void Postfix(HitData hit, Worked __state)
            {
                // Logs get bonuses and seeds but no clearing spread.
                After(__state, hit, Subject.Log);
            }
        }

        [HarmonyPatch(typeof(MineRock5), "Damage")]
        private static class MineRock5_Damage_Haste
        {
            private static void Prefix(MineRock5 __instance, HitData hit)
            {
                // Sectioned rocks that RuneVein marks as azurite start no mining haste.
                if (!RuneVein.IsAzurite(__instance)) HasteByHit(hit, false, true);
            }
        }


        [HarmonyPatch(typeof(MineRock), "Damage")]
        private static class MineRock_Damage_Haste
        {
            /// <summary>
            /// Plain rocks start mining haste on any pickaxe hit by the local player.
            /// </summary>
            private static void Prefix(HitData hit) { HasteByHit(hit, false, true); }
        }

        // Sectioned rock, on the owner: one-hit chances, and a share of the
        // blow spread to touching sections.
        [HarmonyPatch(typeof(MineRock5), "RPC_Damage")]
        private static class MineRock5_RPC_Damage
        {
            private static void Prefix(MineRock5 __instance, HitData hit, int hitAreaIndex, out Worked __state)
            {
                __state = default;
                // Runs only on the owning client, and never for azurite.
                if (!Owned(__instance.m_nview) || RuneVein.IsAzurite(__instance)) return;
                var area = __instance.GetHitArea(hitAreaIndex);
                if (area == null) return;
                // Health is loaded first so the section's remaining health is current before it is
                // read.
                __instance.LoadHealth();
                // The tree flag is false, so the tool tier is checked the rock way.
                __state = Before(__instance.m_dropItems, hit, __instance.m_minToolTier, false, area.m_health > 0f, __instance.transform.position);
                if (__state.Table == null) return;
                StatSet s = S;
                // The spread fraction comes from the mastery curve; without stats it is zero.
                __state.AreaFraction = s != null ? ResourceMasteries.MineSplash(s.Get(Stat.MineAreaDamagePct)) : 0f;
                __state.AreaIndex = hitAreaIndex;
                // The clone is taken before the one-hit boosts below, so neighbours share the
                // unboosted blow.
                if (__state.AreaFraction > 0f) __state.Splash = hit.Clone();
                TryOneHit(hit, Stat.OreBlockOneHitChance, false, area.m_health);
                TryTierHit(hit, Stat.OreTierOneHit, false, __instance.m_minToolTier, area.m_health);
            }

            /// <summary>
            /// The drop table decides whether bonuses count as ore or wood. Seeds are off, and the
            /// spread follows.
            /// </summary>
            private static void Postfix(MineRock5 __instance, HitData hit, int hitAreaIndex, Worked __state)
            {
                After(__state, hit, KindOf(__state.Table), false);
                SplashAdjacent(__instance, __state);
            }
        }

        [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
        private static class MineRock_RPC_Hit
        {
            /// <summary>
            /// Alive needs ownership, an existing area and stored health above zero for that area,
            /// falling back to the rock's total health.
            /// </summary>
            private static void Prefix(MineRock __instance, HitData hit, int hitAreaIndex, out Worked __state)
            {
                var view = __instance.m_nview;
                __state = Before(__instance.m_dropItems, hit, __instance.m_minToolTier, false,
                    Owned(view) && __instance.GetHitArea(hitAreaIndex) != null
                    && view.GetZDO().GetFloat("Health" + hitAreaIndex, __instance.GetHealth()) > 0f,
                    __instance.transform.position);
            }

            private static void Postfix(MineRock __instance, HitData hit, int hitAreaIndex, Worked __state)
            {
                // No spread for plain rocks: only events and extra pieces.
                After(__state, hit, KindOf(__state.Table), false);
            }
        }


        // Destructible trees haste chopping; destructible ore hastes mining
        // and counts as a mining hit.
        [HarmonyPatch(typeof(Destructible), "Damage")]
        private static class Destructible_Damage_Haste
        {
            private static void Prefix(Destructible __instance, HitData hit)
            {
                if (__instance == null) return;
                // Destructible trees go to chop haste; HasteByHit still requires chop damage.
                if (__instance.m_destructibleType == DestructibleType.Tree) { HasteByHit(hit, true, false); return; }
                // Destructibles whose prefab name reads as ore take mining haste from pickaxe
                // hits. A local hit also marks the mine events, with no extra pieces.
                if (hit != null && hit.m_damage.m_pickaxe > 0f
                    && IsOreRock(Utils.GetPrefabName(__instance.gameObject)))
                {
                    HasteByHit(hit, false, true);
                    if (hit.GetAttacker() == Player.m_localPlayer) WorkedNow(Subject.Ore);
                }
            }
        }

        // A pickable that is set unpicked clears its local picked flag too.
        [HarmonyPatch(typeof(Pickable), "SetPicked")]
        private static class Pickable_Regrown
        {
            private static void Postfix(Pickable __instance, bool picked)
            {
                // Only a reset to unpicked clears the flag, so a regrown pickable passes Standing
                // again.
                if (picked || __instance == null) return;
                try { pickedLocal(__instance) = false; } catch { }
            }
        }

        [HarmonyPatch(typeof(Pickable), "Interact")]
        private static class Pickable_Interact
        {
            private static bool Prefix(Pickable __instance, out bool __state)
            {
                // Records whether the pickable stood before the interaction; returning true always
                // lets the original run.
                __state = Standing(__instance);
                return true;
            }

            private static void Postfix(Pickable __instance, Humanoid character, bool __state)
            {
                var p = Player.m_localPlayer;
                // Counts only a pickable that stood before and is harvested after, picked by the
                // local player.
                if (!__state || p == null || character != p || !Harvested(__instance)) return;
                StatSet s = S;
                if (s == null) return;

                // Dungeon loot is excluded from every later category.
                var dungeonLoot = IsDungeonLoot(__instance);
                var groundResource = !dungeonLoot && IsGroundResource(__instance.m_itemPrefab);
                // Sown is checked only for plants that are neither dungeon loot nor ground
                // resources.
                var sown = !dungeonLoot && !groundResource && Farming.WasSown(__instance);
                // Reads as (forage-by-name | sown) || crop, so any sown plant or crop counts as
                // forage outside dungeons.
                var forage = !dungeonLoot && (IsForage(__instance.m_itemPrefab) | sown || Farming.IsCrop(__instance.gameObject));
                // Reads as !groundResource && ((forage || crop) | sown): a ground resource is
                // never a crop harvest, even though its name is in the forage list.
                var cropHarvest = !groundResource && (forage || Farming.IsCrop(__instance.gameObject)) | sown;
                // Crop harvests and ground resources both mark the gather time and event.
                if (cropHarvest | groundResource) { LastGathered = Time.time; Events.Mark(Trigger.Gather); }
                // The movement window opens only when the Gathered rule is in the stat set.
                if ((cropHarvest | groundResource) && s.HasRule(Condition.Gathered))
                    harvestMoveUntil = Time.time + HarvestMoveSeconds;

                // Extra copies of the pick: forage, crop, comfort, pickup and
                // bee bonuses add up into one chained roll.
                var forageChance = !forage ? 0f
                    : ChainRolls.ForageChance(
                        sown,
                        s.Get(Stat.ExtraChance, Subjects.Of(Subject.Forage).Slotted()),
                        s.Get(Stat.ExtraChance, Subjects.Of(Subject.Crop).Slotted()),
                        s.Get(Stat.ComfortHarvestChance) * Effects.Comfort)
                    + (groundResource ? s.Get(Stat.ExtraChance, Subjects.Of(Subject.Pickup).Slotted()) : 0f)
                    + (!dungeonLoot && BeeGoods.Is(__instance.m_itemPrefab) ? BeeGoods.Chance(s) : 0f);
                // Forage, crop, comfort, pickup and bee chances add into one roll. A roll of zero
                // queues nothing, since BonusDrop returns on an amount of zero.
                BonusDrop(p, __instance.m_itemPrefab, __instance, ChainRolls.Roll(forageChance), chain: true);

                // Boss fragments roll their own extra chance.
                if (BossFragments.Is(__instance.m_itemPrefab)) BonusDrop(p, __instance.m_itemPrefab, __instance, ChainRolls.Roll(s.Get(Stat.ExtraChance, Subjects.Of(Subject.BossFragment).Slotted())));

                // Replanting is handed the pickable on every counted pick.
                CraftFarmer.Replant(__instance, p);

                // Cuttings: a chance at the seed of a wild pick.
                if (!sown && s.Has(Stat.Cuttings) && Random.value < Tunables.Of("cuttings.chance")) {
                    // Cuttings look up a seed by the item prefab's name; without one nothing
                    // drops.
                    var seed = CraftItems.SeedFor(__instance.m_itemPrefab != null ? __instance.m_itemPrefab.name : null);
                    // The seed spawns at the pickable and isn't chained.
                    if (seed != null) BonusDrop(p, seed, __instance);
                }

                // Forager: whole extra picks.
                int twice = CraftForager.Twice(s);
                // Forager extras are whole picks: twice 1 on a pickable that yields 3 gives three
                // extra pieces.
                if (twice > 0) BonusDrop(p, __instance.m_itemPrefab, __instance, twice * Mathf.Max(1, __instance.m_amount));
                // Mass pickup: like pickables nearby are picked as well.
                float massRadius = Mathf.Min(8f, s.Get(Stat.MassPickupRadius));
                // The radius is capped at 8 m. Inside a sweep, the neighbours' own postfix runs
                // still roll their bonuses but don't sweep again.
                if (massRadius <= 0f || massPicking) return;
                // The flag is cleared in finally, so an exception during the sweep can't leave
                // mass pickup disabled.
                massPicking = true;
                try
                {
                    // Neighbours must yield an item prefab with the same name.
                    string wanted = __instance.m_itemPrefab != null ? __instance.m_itemPrefab.name : null;
                    if (wanted == null) return;
                    int near = 0, like = 0, picked = 0;
                    // Searches registered pickables within the radius, reusing pickBuf.
                    foreach (var other in Registry.Near(Registry.Pickables, pickBuf, __instance.transform.position, massRadius))
                    {
                        if (other == __instance) continue;
                        near++;
                        // near counts every other pickable in range and like those yielding the
                        // same item, for the log line.
                        if (other.m_itemPrefab == null || other.m_itemPrefab.name != wanted) continue;
                        like++;
                        if (!other.CanBePicked()) continue;
                        // Each pick goes through the patched Interact, so it earns its own
                        // bonuses.
                        other.Interact(p, false, false);
                        picked++;
                    }
                    // When nothing was picked, a diagnostic line records the radius and the
                    // counts.
                    if (picked == 0) LogOnce.Say("[Сбор]",
                        string.Format("массовый сбор {0} ({1}): радиус {2:0.#} м, рядом растений {3}, такого же {4}, собрано 0 (в реестре {5})",
                            Utils.GetPrefabName(__instance.gameObject), wanted, massRadius, near, like, Registry.Pickables.Count));
                }
                finally { massPicking = false; }
            }
        }

        // Extra ground resources on pickup, and mass pickup of like drops.
        [HarmonyPatch(typeof(ItemDrop), "Pickup")]
        private static class ItemDrop_Pickup
        {
            private static void Postfix(ItemDrop __instance, Humanoid character)
            {
                Player p = Player.m_localPlayer;
                // Only the local player's own pickups count.
                if (p == null || character != p || __instance == null) return;
                StatSet s = S;
                if (s == null) return;

                var owner = __instance.m_itemData;
                // Bonuses roll only for items whose m_pickedUp flag is still false and that don't
                // carry the bonus stamp, so this code's own extras never roll again.
                if (owner != null && !owner.m_pickedUp && Stamped(owner) <= 0f)
                {
                    // The scene prefab is found by the drop's prefab name, and that prefab is
                    // spawned for the extras.
                    var source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(__instance.gameObject)) : null;
                    // Pickup and forage chances add for ground resources; the extras queue as a
                    // chain at the drop's position.
                    if (IsGroundResource(source))
                        Bonus(p, source, __instance.transform.position,
                            ChainRolls.Roll(s.Get(Stat.ExtraChance, Subjects.Of(Subject.Pickup).Slotted())
                                            + s.Get(Stat.ExtraChance, Subjects.Of(Subject.Forage).Slotted())),
                            chain: true);
                }

                // Drops picked up by a sweep don't start another.
                if (massPicking) return;
                // Radius capped at 8 m; zero or less turns mass pickup off.
                float massRadius = Mathf.Min(8f, s.Get(Stat.MassPickupRadius));
                if (massRadius <= 0f) return;

                string wanted = Utils.GetPrefabName(__instance.gameObject);
                // Without a prefab name there is nothing to match neighbours against.
                if (string.IsNullOrEmpty(wanted)) return;

                Vector3 here = __instance.transform.position;
                massPicking = true;
                try
                {
                    var inv = p.GetInventory();
                    // Searches registered drops within the radius, reusing dropBuf.
                    foreach (var other in Registry.Near(Registry.Drops, dropBuf, here, massRadius))
                    {
                        // Skips the drop just taken and any drop that can't be picked up.
                        if (other == __instance || !other.CanPickup(true)) continue;
                        if (Utils.GetPrefabName(other.gameObject) != wanted) continue;
                        // The whole sweep stops at the first like drop that won't fit in the
                        // inventory.
                        if (inv != null && other.m_itemData != null && !inv.CanAddItem(other.m_itemData, -1)) return;
                        // Each Pickup re-enters this postfix; the guard ends that run after its
                        // own bonus roll.
                        other.Pickup(p);
                    }
                }
                finally { massPicking = false; }
            }
        }

        /// <summary>
        /// Chain finds pile up into one number instead of a "+1" apiece:
        /// it rides above where they came down and fades once the chain
        /// stops. The colour runs from white through orange to red as the
        /// chain grows.
        /// </summary>
        private static class ChainPopups
        {
            /// <summary>
            /// Font size of every chain popup.
            /// </summary>
            public const float FontSize = 20.400002f;
            /// <summary>
            /// Each bump resets the popup to disappear this many seconds later.
            /// </summary>
            private const float Lifetime = 1.35f;
            /// <summary>
            /// Lift puts the popup 0.8 m above the spot; Rise moves it up 0.6 m over its first
            /// second.
            /// </summary>
            private const float Rise = .6f, Lift = .8f;
            /// <summary>
            /// One HUD counter: Count is how many finds joined the chain, Item the drop it follows,
            /// Until when it expires.
            /// </summary>
            private sealed class Popup { public int Id, Count; public Vector3 At; public Transform Item; public float Born, Until; public TMPro.TextMeshProUGUI Text; }
            /// <summary>
            /// Popups still on screen, looked up by chain id.
            /// </summary>
            private static readonly List<Popup> live = new List<Popup>();

            // Each popup is its own text on the HUD, using the game's
            // health-text font when there is one, otherwise the pack's font.

            public static void Bump(int id, Vector3 at, Transform item = null)
            {
                // A linear search by id. A new id makes a new popup, unless there is no HUD, in
                // which case the find isn't counted.
                Popup p = null;
                foreach (var o in live) if (o.Id == id) { p = o; break; }
                if (p == null)
                {
                    var text = Make();
                    if (text == null) return;                 // no display
                    p = new Popup { Id = id, At = at + Vector3.up * Lift, Born = Time.time, Text = text };
                    live.Add(p);
                }
                // Follows the latest drop of the chain.
                if (item != null) p.Item = item;
                p.Count++;
                // Every find renews the lifetime, so a popup lasts until 1.35 s after the last
                // find of its chain.
                p.Until = Time.time + Lifetime;
                p.Text.text = "+" + p.Count;
                // Heat at or below 0.5 runs white to orange and above that orange to red: 0.25 is
                // halfway to orange, 0.75 halfway from orange to red.
                float h = ChainRolls.Heat(p.Count);           // 0 white, .5 orange, 1 red
                p.Text.color = h <= .5f
                    ? Color.Lerp(Color.white, new Color(1f, .48f, .08f, 1f), h * 2f)
                    : Color.Lerp(new Color(1f, .48f, .08f, 1f), new Color(1f, .08f, .03f, 1f), (h - .5f) * 2f);
            }

            /// <summary>
            /// Builds one text object under the HUD; returns null without a HUD.
            /// </summary>
            private static TMPro.TextMeshProUGUI Make()
            {
                var hud = Hud.instance;
                if (hud == null) return null;
                var go = new GameObject("PT_GatherChain", typeof(RectTransform));
                // Keeps local placement under the HUD canvas.
                go.transform.SetParent(hud.transform, false);
                // The game's health-text font first, with its material,
                // then the pack's own.
                var font = hud.m_healthText != null && hud.m_healthText.font != null
                    ? hud.m_healthText.font : PassiveTree.UI.UiKit.Font(false);
                var text = PassiveTree.UI.UiKit.TextOn(go, font);
                // The health text's material is copied only when its font was chosen, so outline
                // and font match.
                if (hud.m_healthText != null && hud.m_healthText.font == font)
                {
                    try { text.fontSharedMaterial = hud.m_healthText.fontSharedMaterial; }
                    catch { /* keep its own outline */ }
                }
                text.fontSize = FontSize;
                text.fontStyle = TMPro.FontStyles.Bold;
                text.alignment = TMPro.TextAlignmentOptions.Center;
                // The popup never catches mouse clicks.
                text.raycastTarget = false;
                var rt = (RectTransform)go.transform;
                rt.pivot = new Vector2(.5f, .5f);
                // A centred 120 × 40 box.
                rt.sizeDelta = new Vector2(120f, 40f);
                return text;
            }

            public static void Tick()
            {
                // Moves each popup to its point on screen, follows its drop, and fades it.
                Camera cam = Utils.GetMainCamera();
                for (int i = live.Count - 1; i >= 0; i--)
                {
                    Popup p = live[i];
                    // Popups are removed when their text is gone, their time is up, or there is no
                    // camera.
                    if (p.Text == null || Time.time > p.Until || cam == null)
                    { if (p.Text != null) UnityEngine.Object.Destroy(p.Text.gameObject); live.RemoveAt(i); continue; }
                    float age = Time.time - p.Born;
                    // While the drop exists the popup follows it; once the drop is gone it stays
                    // at the last point.
                    if (p.Item != null) p.At = p.Item.position + Vector3.up * Lift;   // stay on the falling drop
                    // Rise stops once the popup is a second old, at 0.6 m.
                    Vector3 sp = cam.WorldToScreenPoint(p.At + Vector3.up * Mathf.Min(age, 1f) * Rise);
                    // A point behind the camera has negative depth, so its text is hidden.
                    bool visible = sp.z > 0f;
                    p.Text.gameObject.SetActive(visible);
                    if (!visible) continue;
                    p.Text.rectTransform.position = new Vector3(sp.x, sp.y, 0f);
                    float left = p.Until - Time.time;
                    // Alpha fades over the last 0.3 s: with 0.15 s left it is 0.5.
                    var col = p.Text.color; col.a = Mathf.Clamp01(left / .3f); p.Text.color = col;
                }
            }

            public static void Clear()
            {
                // Destroys every popup's text object and empties the list.
                foreach (var p in live) if (p.Text != null) UnityEngine.Object.Destroy(p.Text.gameObject);
                live.Clear();
            }
        }

    }
}
