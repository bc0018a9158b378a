/*
 * Builds two item prefabs by cloning an existing item under a hidden holder: an empty totem and a
 * full shard. It also keeps each item's captures as a delimited string in the item's custom data
 * and works out how much room those captures take. Harmony postfixes on ObjectDB and ZNetScene
 * create the prefabs. A UseItem prefix sends every use of either item to Plant, which spawns a
 * standing totem or a mirror encounter at the player's feet. Deaths reach Killed, which lets
 * MirrorTotemStand.Pick choose a stand before the body's memory is captured. The only shared state
 * is the holder object and the time of the last refusal message.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters.Mirror
{
    // The Looking-Glass Totem.
    //
    // It is carried as an ordinary item, and set down with <c>use</c>. While it stands it takes
    // every creature that dies within <see cref="Radius"/> metres of it - never one of the
    // mirror's own, and never one with more levels than the totem has. A creature taken is
    // recorded with its level, stars and a <see cref="MirrorMemory"/> capture.
    //
    // The room a totem holds grows with its level; an ordinary creature costs about one, a boss
    // costs the boss knob, and a creature far below the totem's level costs less (never under half).
    //
    // A full totem is carried as <see cref="FullId"/> - the Looking-Glass Shard. Set that on the
    // ground under open sky and it raises a <see cref="MirrorEncounter"/> holding what it captured.
    public static class MirrorTotem
    {
        public const string Id = "PT_MirrorTotem";
        public const string FullId = "PT_MirrorTotemFull";
        /// <summary>
        /// Custom-data key for the capture record string that Read parses and Write produces.
        /// </summary>
        public const string Key = "pt.mirror.rec";
        /// <summary>
        /// Custom-data key for the totem's level, kept as a string; LevelOf reads it and Set writes
        /// it.
        /// </summary>
        public const string LevelKey = "pt.mirror.lvl";
        public const string Model = "GoblinTotem";   // the item the totem is cloned from
        public const string OwnModel = "mirrortotem";

        /// <summary>
        /// Inactive, scene-surviving parent for the cloned prefabs. It is created by the first Make
        /// call and reused by every later one.
        /// </summary>
        private static GameObject shelf;

        private static float K(string id)
        {
            return Tunables.Of(id);
        }

        /// <summary>
        /// Never below 4 m, however low the radius knob is set.
        /// </summary>
        public static float Radius { get { return Mathf.Max(4f, K("mirror.totem.radius")); } }

        /// <summary>
        /// Identifies the item by its drop prefab's name, which Make sets to the id, so the display
        /// name plays no part.
        /// </summary>
        public static bool Is(ItemDrop.ItemData it)
        {
            return it != null && it.m_dropPrefab != null && it.m_dropPrefab.name == Id;
        }

        public static bool IsFull(ItemDrop.ItemData it)
        {
            return it != null && it.m_dropPrefab != null && it.m_dropPrefab.name == FullId;
        }

        public static bool Any(ItemDrop.ItemData it) { return Is(it) || IsFull(it); }

        // "Prefab:level:stars" joined by ';' - the same string the mirror is given as its roster.
        public static List<One> Read(string raw)
        {
            var r = new List<One>();
            if (string.IsNullOrEmpty(raw))
            {
                return r;
            }
            foreach (string part in raw.Split(';'))
            {
                string[] f = part.Split(':');
                // "Prefab:level:stars" from before, or "Prefab:level:stars:Memory"
                if ((f.Length == 3 || f.Length == 4) && f[0].Length > 0)
                {
                    int level, stars;
                    if (int.TryParse(f[1], out level) && int.TryParse(f[2], out stars))
                    {
                        r.Add(new One { Prefab = f[0], Level = level, Stars = stars, Memory = f.Length == 4 ? f[3] : null });
                    }
                }
            }
            return r;
        }

        /// <summary>
        /// Inverse of Read. An entry with no memory is written in the three-field form, so Read
        /// gives it back with a null Memory.
        /// </summary>
        public static string Write(List<One> list)
        {
            var s = new List<string>();
            foreach (One o in list)
            {
                s.Add(o.Prefab + ":" + o.Level + ":" + o.Stars + (string.IsNullOrEmpty(o.Memory) ? "" : ":" + o.Memory));
            }
            return string.Join(";", s);
        }

        /// <summary>
        /// A null item, missing custom data or missing key all leave raw null, which Read turns
        /// into an empty list.
        /// </summary>
        public static List<One> Of(ItemDrop.ItemData it)
        {
            string raw = null;
            if (it != null)
            {
                it.m_customData?.TryGetValue(Key, out raw);
            }
            return Read(raw);
        }

        // A totem's level (as a string - m_customData has no integers); 0 when it has none.
        public static int LevelOf(ItemDrop.ItemData it)
        {
            string raw = null;
            if (it != null)
            {
                it.m_customData?.TryGetValue(LevelKey, out raw);
            }
            int v;
            return int.TryParse(raw, out v) ? Mathf.Max(1, v) : 0;
        }

        /// <summary>
        /// Calling this without a record removes the key, which clears any captures the item
        /// carried. The level is always written, raised to at least 1.
        /// </summary>
        public static void Set(ItemDrop.ItemData it, int level, string record = null)
        {
            if (it == null)
            {
                return;
            }
            if (it.m_customData == null)
            {
                it.m_customData = new Dictionary<string, string>();
            }
            it.m_customData[LevelKey] = Mathf.Max(1, level).ToString();
            if (!string.IsNullOrEmpty(record))
            {
                it.m_customData[Key] = record;
            }
            else
            {
                it.m_customData.Remove(Key);
            }
        }

        // Whether the prefab's Character is a boss.
        public static bool IsBoss(string prefab)
        {
            GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Character c = p != null ? p.GetComponent<Character>() : null;
            return c != null && c.IsBoss();
        }

        // The room in a level's totem.
        public static float Room(int level)
        {
            return Mathf.Floor(K("mirror.totem.room") + K("mirror.totem.room-per-level") * Mathf.Max(1, level));
        }

        // Nothing above the totem's own level.
        public static bool Fits(One o, int level)
        {
            return o.Level <= level;
        }

        // What it costs to set this prefab inside: a boss costs the boss knob, and every ten
        // levels the creature is below the totem take a tenth off, held at >= half.
        public static float Cost(One o, int level)
        {
            // The boss knob is held at 1 or more, so a boss never costs less than an ordinary
            // creature. At the listed 12, a boss of the totem's own level costs 12.
            float boss = IsBoss(o.Prefab) ? Mathf.Max(1f, K("mirror.totem.boss")) : 1f;
            // The level gap is divided as an integer before scaling, so only whole steps of ten
            // count. For a level-35 totem and a level-12 creature the gap is 23, which gives 2
            // steps and 1 − 0.2 = 0.8. A gap of 50 or more hits the 0.5 floor.
            float dilution = Mathf.Clamp(1f - Mathf.Max(0, level - o.Level) / 10 * 0.1f, 0.5f, 1f);
            return boss * dilution;
        }

        public static float Filled(List<One> list, int level)
        {
            // Each entry is costed against the current level. Raising a totem's level can
            // therefore shrink what its existing captures use.
            float used = 0f;
            foreach (One o in list)
            {
                used += Cost(o, level);
            }
            // Capped at the room. A last entry allowed in by Takes can overshoot the room, and the
            // cap keeps the shown total at the room size.
            return Mathf.Min(used, Room(level));
        }

        // A creature that fits goes in while the room is not full, even if it is bigger than
        // the room left - it then fills it.
        public static bool Takes(List<One> list, One o, int level)
        {
            // Only the level rule and the fullness test are checked here, not the entry's own
            // cost. A boss can therefore enter a totem with two places left and fill it.
            return Fits(o, level) && !Full(list, level);
        }

        public static bool Whole(List<One> list, One o, int level)
        {
            // Tells whether the entry fits in the room left without overflow. The 0.001 tolerance
            // absorbs float error, so a remainder of 0.9999 still takes a cost-1 creature.
            return Room(level) - Filled(list, level) >= Cost(o, level) - 0.001f;
        }

        // Room for at least the smallest thing again.
        public static bool Full(List<One> list, int level)
        {
            return Room(level) - Filled(list, level) < 0.999f;
        }

        // Biggest first: bosses, then level, then stars.
        public static float Weight(One o)
        {
            // Being a boss outweighs any level or star count that could plausibly occur. Among the
            // rest, one star counts as 2.5 levels, so a level-20 with 0 stars weighs 200 and a
            // level-18 with 1 star weighs 205.
            return (IsBoss(o.Prefab) ? 100000f : 0f) + o.Level * 10f + o.Stars * 25f;
        }

        // What the hover and the examine say: the level, how much of the room is taken, and
        // one name per prefab with a count.
        public static string Remembered(ItemDrop.ItemData it)
        {
            int l = LevelOf(it);
            // A totem with no stored level is shown as level 1 and costed at level 1 too.
            return Lines(Of(it), l > 0 ? l : 1);
        }

        public static string Lines(List<One> list, int level)
        {
            // Counts per prefab while kinds keeps the order each prefab was first captured in, so
            // the name list follows capture order, not dictionary order.
            var order = new Dictionary<string, int>();
            var kinds = new List<string>();
            foreach (One o in list)
            {
                if (!order.ContainsKey(o.Prefab))
                {
                    order[o.Prefab] = 0;
                    kinds.Add(o.Prefab);
                }
                order[o.Prefab]++;
            }
            var names = new List<string>();
            foreach (string p in kinds)
            {
                names.Add(NameOf(p) + (order[p] > 1 ? " x" + order[p] : ""));
            }
            // The held amount is floored with a 0.01 margin so a float sum like 11.9999 shows as
            // 11, not 10. The room is a whole number already, because Room floors it.
            string head = string.Format(L.Id("enc.mirror.totem.level", "Level {0}"), level)
                + "\n" + string.Format(L.Id("enc.mirror.totem.holds", "Holds {0} of {1}"),
                    Mathf.FloorToInt(Filled(list, level) + 0.01f), Mathf.RoundToInt(Room(level)));
            return names.Count > 0 ? head + "\n" + string.Join(", ", names) : head;
        }

        /// <summary>
        /// Falls back to the raw prefab name when the prefab, its Character or the localizer is
        /// unavailable.
        /// </summary>
        public static string NameOf(string prefab)
        {
            GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Character c = p != null ? p.GetComponent<Character>() : null;
            if (c != null && Localization.instance != null)
            {
                return Localization.instance.Localize(c.m_name);
            }
            return prefab;
        }

        // Made at each point ObjectDB is set up - see the patches below.
        private static void Make()
        {
            // The empty totem is made first, then the shard. Each call checks separately, so a
            // failure in one does not stop the other.
            Make(Id, false);
            Make(FullId, true);
        }

        private static void Make(string id, bool full)
        {
            ObjectDB db = ObjectDB.instance;
            // Returns early while ObjectDB has no items yet, and when the prefab already exists.
            // Repeat calls from the three patches below therefore do nothing once the prefab is
            // made.
            if (db == null || db.m_items == null || db.m_items.Count == 0 || db.GetItemPrefab(id) != null)
            {
                return;
            }
            GameObject made = db.GetItemPrefab(Model);
            if (made == null)
            {
                return;
            }
            if (shelf == null)
            {
                shelf = new GameObject("PT_MirrorTotemShelf");
                shelf.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(shelf);
            }
            // The clone sits under the inactive holder, so it is inactive in the hierarchy and its
            // scripts do not wake up in the world. DontDestroyOnLoad on the holder keeps it across
            // scene loads.
            GameObject go = UnityEngine.Object.Instantiate(made, shelf.transform);
            // Is and IsFull rely on this name.
            go.name = id;
            ItemDrop item = go.GetComponent<ItemDrop>();
            // A source item without ItemDrop data cannot be turned into a totem, so the clone is
            // thrown away rather than left half-made.
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null)
            {
                UnityEngine.Object.Destroy(go);
                return;
            }
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            shared.m_name = full ? L.Id("item." + id + ".name", "Looking-Glass Shard") : L.Id("item." + id + ".name", "Looking-Glass Totem");
            shared.m_description = full
                ? L.Id("item." + id + ".flavor", "A totem that has had its fill. Set on the ground, it becomes a Looking-Glass of those it holds. Newly captured creatures return at full health with their original level, stars and modifiers. Shard bonuses apply on top.")
                : L.Id("item." + id + ".flavor", "Set on the ground, it draws in what dies around it - nothing stronger than itself. One too big for the room left still goes in and fills it to the brim. It can be taken back and filled elsewhere. Once full, it falls as a Looking-Glass Shard.");
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            // One per stack, because each totem carries its own level and record in custom data.
            shared.m_maxStackSize = 1;
            shared.m_value = 0;
            shared.m_teleportable = true;
            if (!full)
            {
                Rarity.Fix(id, ItemRarity.Common);
            }
            Sprite icon = PassiveTree.UI.UiKit.LoadSprite("PassiveTree.item." + id + ".png", 100f, null);
            // When the shard has no icon of its own, it reuses the totem's icon.
            if (icon == null)
            {
                icon = PassiveTree.UI.UiKit.LoadSprite("PassiveTree.item.PT_MirrorTotem.png", 100f, null);
            }
            if (icon != null)
            {
                shared.m_icons = new Sprite[] { icon };
            }
            if (full)
            {
                GameObject g = go;
                // Each model change runs inside Safely, so a failed visual change is logged and
                // the item is still registered below.
                Safely(delegate { Shard(g); });
            }
            else
            {
                GameObject g = go;
                Safely(delegate { ModelSwap.Dress(g, OwnModel, 0f, "Mirror", false); });
            }
            // Points the drop prefab at the clone itself, so items made from it report the totem
            // id instead of the source item.
            item.m_itemData.m_dropPrefab = go;
            Content.Item(go);
        }

        // The borrowed model is hidden, and a glass shard with a light inside it takes its place.
        private static void Shard(GameObject go)
        {
            // If the material or mesh is missing, this returns before anything is hidden, and the
            // shard keeps the borrowed model's look.
            Material lookGlass = MirrorShroud.Look;
            Mesh mesh = MirrorBuild.Shard();
            if (lookGlass == null || mesh == null)
            {
                return;
            }
            // The true argument also reaches inactive children, so no part of the borrowed model
            // shows if it is switched on later.
            Renderer[] old = go.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < old.Length; i++)
            {
                old[i].enabled = false;
            }
            GameObject visual = new GameObject("shard");
            visual.transform.SetParent(go.transform, false);
            // Scales the mesh to 0.75 units tall: a mesh 1.5 units high gets s = 0.5. The 0.1
            // floor keeps a flat mesh from being blown up enormously.
            float s = 0.75f / Mathf.Max(0.1f, mesh.bounds.size.y);
            visual.transform.localScale = Vector3.one * s;
            visual.transform.localPosition = new Vector3(0f, 0.05f, 0f);
            visual.AddComponent<MeshFilter>().sharedMesh = mesh;
            // A copy of the shared material, so the settings below do not change the original Look
            // material.
            Material shardMat = new Material(lookGlass) { name = "PoV_MirrorShard" };
            shardMat.SetColor("_Color", new Color(0.62f, 0.74f, 0.9f, 1f));
            shardMat.SetFloat("_Veil", 0.92f);
            shardMat.SetFloat("_Wisps", 1.3f);
            shardMat.SetFloat("_Rim", 1.2f);
            shardMat.SetFloat("_Puff", 0f);
            shardMat.SetFloat("_Grain", 9f);
            Renderer r = visual.AddComponent<MeshRenderer>();
            r.sharedMaterial = shardMat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            GameObject glow = new GameObject("light");
            glow.transform.SetParent(visual.transform, false);
            // Placed at the mesh's vertical centre and slightly forward, so the light sits inside
            // the glass.
            glow.transform.localPosition = new Vector3(0f, mesh.bounds.center.y, 0.3f);
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.55f, 0.75f, 1f);
            light.range = 3.5f;
            light.intensity = 1.2f;
            light.shadows = LightShadows.None;
        }

        // A new totem (or shard) item at this level, carrying the record; a shard is stamped too.
        public static ItemDrop.ItemData New(int level, string record = null, bool full = false)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(full ? FullId : Id) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                return null;
            }
            // The shared prefab's item data is cloned, so setting the level and record on it
            // leaves the prefab untouched.
            ItemDrop.ItemData it = drop.m_itemData.Clone();
            it.m_dropPrefab = prefab;
            it.m_stack = 1;
            Set(it, level, record);
            if (full)
            {
                // Only shards are stamped, after Set has written the level and record.
                MirrorShard.Stamp(it, level);
            }
            return it;
        }

        /// <summary>
        /// Swallows any exception and logs only its message. Callers go on as if the action had
        /// succeeded.
        /// </summary>
        private static void Safely(Action a)
        {
            try { a(); }
            catch (Exception e) { Plugin.Log?.LogWarning("[Mirror] totem: " + e.Message); }
        }

        internal static void Killed(Character c, Player killer)
        {
            try
            {
                // Returns at once when no totem stands anywhere, before any per-kill work is done.
                if (MirrorRules.OfMirror(c) || MirrorRules.Far(killer) || MirrorTotemStand.All.Count == 0)
                {
                    return;
                }
                Vector3 at = c.transform.position;
                // The level is raised to at least 1, so a creature never stored as level 0.
                var entry = new One { Prefab = Utils.GetPrefabName(c.gameObject), Level = Mathf.Max(1, CreatureLevels.Combat(c)), Stars = CreatureStars.Of(c) };
                bool toldOfStrength;
                // Pick chooses which stand takes the entry. When it finds none, it reports through
                // the out flag whether a strength refusal was the reason.
                MirrorTotemStand stand = MirrorTotemStand.Pick(at, entry, out toldOfStrength);
                if (stand == null)
                {
                    // Told at most once every six seconds.
                    if (toldOfStrength && Time.time - toldAt > 6f)
                    {
                        toldAt = Time.time;
                        MirrorSound.Play(MirrorSound.Refused, at);
                        killer.Message(MessageHud.MessageType.TopLeft, string.Format(L.Id("enc.mirror.totem.strong", "{0} is too strong for this totem"), NameOf(entry.Prefab)));
                    }
                    return;
                }
                // Memory is captured only after a stand accepts the body, so refused kills cost no
                // capture.
                entry.Memory = MirrorMemory.Capture(c);
                stand.Take(entry, at);
            }
            catch (Exception e)
            {
                // LogOnce keeps repeated failures, one per death, from flooding the log.
                LogOnce.Say("[Mirror]", "totem taking a body: " + e.Message, true);
            }
        }

        // The ground under a point, searched from the player's own height.
        internal static Vector3 FloorAt(Player p, Vector3 at)
        {
            // Searching from the player's height, not the point's own height, keeps the ground
            // search tied to where the player stands.
            at.y = p.transform.position.y;
            return Floor.Under(at, 1.5f, 12f);
        }

        public static string Plant(Player p, Inventory bag, ItemDrop.ItemData item)
        {
            string info;
            // The facing is flattened to the ground plane. When the player looks almost straight
            // up or down, the flat vector is near zero, so world forward is used instead.
            Vector3 look = p.transform.forward;
            look.y = 0f;
            look = look.sqrMagnitude < 0.01f ? Vector3.forward : look.normalized;
            // A totem goes 2.2 m ahead; a shard recomputes its spot 5 m ahead.
            Vector3 at = FloorAt(p, p.transform.position + look * 2.2f);
            // A totem that carries a level keeps it; one without takes the level of where it is set.
            int level = LevelOf(item);
            if (level <= 0)
            {
                level = MirrorEncounter.LevelFor(at);
            }
            string memory = null;
            item.m_customData?.TryGetValue(Key, out memory);

            // Branch order matters. An active mirror room blocks everything, then shards are
            // handled before the nearby-totem check, so a shard can be set right beside a standing
            // totem.
            if (MirrorRoom.Active != null)
            {
                info = L.Id("enc.mirror.totem.inside", "The totem is silent on the far side");
            }
            else if (IsFull(item) && p.InInterior())
            {
                // A shard becomes the mirror only where there is sky.
                info = L.Id("enc.mirror.totem.indoors", "The Looking-Glass needs open sky. Set the shard outside");
            }
            else if (IsFull(item))
            {
                at = FloorAt(p, p.transform.position + look * 5f);
                // Rotated to face back toward the player.
                var mirror = MirrorEncounter.SpawnAt(at, Quaternion.LookRotation(-look).eulerAngles.y);
                if (mirror == null)
                {
                    // Returns with no message, and the shard stays in the bag.
                    return "the mirror's prefab is not registered";
                }
                mirror.SetLevel(level);
                // The stored record becomes the roster unchanged; a shard with no record gets an
                // empty roster.
                mirror.SetRoster(memory ?? "");
                mirror.SetGear(MirrorShard.Raw(item));
                mirror.SetBorn();
                bag.RemoveItem(item);
                info = L.Id("enc.mirror.totem.raised", "The shard is set, and a Looking-Glass stands before you");
            }
            else if (MirrorTotemStand.Over(at, 1.5f / Radius) != null)
            {
                info = L.Id("enc.mirror.totem.near", "Another totem stands right here");
            }
            else
            {
                // The totem stand gets the same level and record, so taking it back up and setting
                // it down elsewhere keeps its captures.
                MirrorTotemStand s = MirrorTotemStand.SpawnAt(at, Quaternion.LookRotation(-look).eulerAngles.y, level, memory);
                if (s == null)
                {
                    return "the totem's stand is not registered";
                }
                bag.RemoveItem(item);
                info = L.Id("enc.mirror.totem.set", "The totem takes the ground around it");
            }
            // Every branch that refuses leaves the item in the bag, so this single check plays the
            // refused sound for all of them.
            if (bag.ContainsItem(item))
            {
                MirrorSound.Play(MirrorSound.Refused, p.transform.position);
            }
            p.Message(MessageHud.MessageType.Center, info);
            return info;
        }

        // The totem's and its event's tunable numbers.
        internal static readonly Tunables.Knob[] Knobs = new Tunables.Knob[]
        {
            // What is standing here takes what dies within this many metres of it.
            new Tunables.Knob("mirror.totem.radius", Stat.ItemQuantityPct,
                "Looking-Glass Totem: the ground it takes around itself",
                40f, false, "m"),
            new Tunables.Knob("mirror.totem.room", Stat.ItemQuantityPct,
                "Looking-Glass Totem: room of a totem (an ordinary creature takes 1, stars or none)",
                60f, false, ""),
            new Tunables.Knob("mirror.totem.room-per-level", Stat.ItemQuantityPct,
                "Looking-Glass Totem: more room for each level of the totem",
                0.25f, false, ""),
            new Tunables.Knob("mirror.totem.boss", Stat.ItemQuantityPct,
                "Looking-Glass Totem: room a boss takes",
                12f, false, ""),
            new Tunables.Knob("mirror.event.every", Stat.ItemQuantityPct,
                "Looking-Glass Totem's event: the next wave comes after this long even if the last one still lives",
                40f, false, "s"),
            new Tunables.Knob("mirror.event.rest", Stat.ItemQuantityPct,
                "Looking-Glass Totem's event: the next wave comes this long after the last of a wave has fallen",
                5f, false, "s"),
            new Tunables.Knob("mirror.totem.wave", Stat.ItemQuantityPct,
                "Looking-Glass Totem: room's worth of bodies its mirror sends in one wave",
                10f, false, ""),
        };

        // When a totem last told the killer a creature was too strong.
        private static float toldAt = -99f;

        /// <summary>
        /// Make runs from all three patches, whichever fires first once items are loaded. Its
        /// existence check turns the later calls into no-ops.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDB_Awake
        {
            private static void Postfix()
            {
                Safely(Make);
            }
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        private static class ObjectDB_CopyOtherDB
        {
            private static void Postfix()
            {
                Safely(Make);
            }
        }

        /// <summary>
        /// The stand and shard hooks need ZNetScene, so they are set up here and not in the
        /// ObjectDB patches.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake
        {
            private static void Postfix()
            {
                Safely(Make);
                Safely(MirrorTotemStand.Register);
                MirrorShard.Hook();
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        private static class Use
        {
            /// <summary>
            /// Returning false skips the game's own UseItem for totems and shards; every other item
            /// and every other humanoid passes through. A null inventory falls back to the player's
            /// own.
            /// </summary>
            private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
            {
                if (__instance != Player.m_localPlayer || !Any(item))
                {
                    return true;
                }
                Safely(delegate { Plant((Player) __instance, inventory ?? __instance.GetInventory(), item); });
                return false;
            }
        }

        // One death the totem holds: the prefab, the level and stars it died at, and its memory.
        public struct One
        {
            public string Prefab;
            public int Level;
            public int Stars;
            /// <summary>
            /// Null for records in the older three-field form.
            /// </summary>
            public string Memory;
        }
    }
}
