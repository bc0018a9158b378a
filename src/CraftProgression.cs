/*
 * Keeps a persistent key/value store of numeric and text craft-work state, and uses Harmony
 * patches to turn observed world events into craft credit. These events are walking, sailing,
 * mature buildings, feeding, taming, breeding, hatching, growing and cooking. World events stamp
 * player ids onto object ZDOs ("pt.work.*" keys), and later patches read those ids to credit the
 * right player, directly or through CraftWorkOutbox. Paired patches hand context to each other
 * through static fields that a prefix sets and a finalizer clears, so that context exists only
 * during the patched call. The local player's Update postfix drives a throttled tick that advances
 * quest systems, prunes stale state, credits movement, scans buildings and saves progress.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Holds two maps: numbers, which missing keys read as 0, and texts, which missing keys read as
    /// "". Both are serialized into two string entries of a save dictionary.
    /// </summary>
    public sealed class CraftWorkState
    {
        private readonly Dictionary<string, string> texts = new Dictionary<string, string>();
        public readonly Dictionary<string, double> Values = new Dictionary<string, double>();
        /// <summary>
        /// An absent key reads as "", so a stored empty text cannot be told apart from a missing
        /// one.
        /// </summary>
        public string Text(string key) { string value; return texts.TryGetValue(key, out value) ? value : ""; }
        public void Text(string key, string value) { texts[key] = value ?? ""; }
        public double Get(string key) { double value; return Values.TryGetValue(key, out value) ? value : 0; }
        /// <summary>
        /// NaN and infinite values are ignored, leaving any earlier value in place, so they never
        /// reach the round-trip serialization.
        /// </summary>
        public void Set(string key, double value) { if (!double.IsNaN(value) && !double.IsInfinity(value)) Values[key] = value; }
        /// <summary>
        /// The predicate sees every numeric entry, but only text entries whose key starts with
        /// "q:", and always with 0 as their value. The result is the total number of removed keys
        /// from both maps.
        /// </summary>
        public int Prune(Func<string, double, bool> drop)
        {
            var remove = new List<string>();
            // Keys are collected first and removed afterwards, because removing from a Dictionary
            // while enumerating it throws.
            foreach (KeyValuePair<string, double> item in Values) if (drop(item.Key, item.Value)) remove.Add(item.Key);
            foreach (string key in remove) Values.Remove(key);
            int count = remove.Count;
            remove.Clear();
            foreach (KeyValuePair<string, string> item in texts) if (item.Key.StartsWith("q:", StringComparison.Ordinal) && drop(item.Key, 0)) remove.Add(item.Key);
            foreach (string key in remove) texts.Remove(key);
            return count + remove.Count;
        }
        /// <summary>
        /// Returns true only on the first call for a key and marks it with 1. Any nonzero value
        /// already stored makes it return false.
        /// </summary>
        public bool Once(string key) { if (Get(key) != 0) return false; Set(key, 1); return true; }
        /// <summary>
        /// Counts amount against a cap within a time window. Full value is paid up to the cap, and
        /// anything above it is paid at excessRate. Example: cap 10, total 8, amount 5, excessRate
        /// 0.5 gives full 2, a return of 2 + 3 × 0.5 = 3.5, and a stored total of 13.
        /// </summary>
        public double Limited(string key, double now, double window, double amount, double cap, double excessRate = 0)
        {
            double start = Get(key + ".start"), total = Get(key);
            // The window restarts when it has expired, or when now is earlier than the stored
            // start because the clock moved backwards.
            if (now < start || now - start >= window) { start = now; total = 0; }
            double full = Math.Min(amount, Math.Max(0, cap - total));
            Set(key + ".start", start);
            // The stored total includes the excess, so once the cap is passed, later calls in the
            // same window get only excessRate.
            Set(key, total + amount);
            return full + (amount - full) * excessRate;
        }
        public void Save(IDictionary<string, string> data)
        {
            var parts = new List<string>();
            // Keys are URI-escaped so that ';' and '=' inside them cannot break the pair format.
            // "R" with the invariant culture lets the doubles parse back to the same value.
            foreach (KeyValuePair<string, double> item in Values) parts.Add(Uri.EscapeDataString(item.Key) + "=" + item.Value.ToString("R", CultureInfo.InvariantCulture));
            data["pt.craft.work.v2"] = string.Join(";", parts);
            parts.Clear();
            foreach (KeyValuePair<string, string> item in texts) parts.Add(Uri.EscapeDataString(item.Key) + "=" + Uri.EscapeDataString(item.Value));
            data["pt.craft.work.text.v2"] = string.Join(";", parts);
        }
        /// <summary>
        /// Replaces all current state, so fields missing from data come back empty rather than
        /// keeping old values.
        /// </summary>
        public void Load(IDictionary<string, string> data)
        {
            Values.Clear(); texts.Clear();
            string textValue;
            // Splits at the first '=', because escaped keys contain no raw '='. Pairs with an
            // empty key or an unescape failure are skipped one by one.
            if (data.TryGetValue("pt.craft.work.text.v2", out textValue)) foreach (string pair in textValue.Split(';')) { int i = pair.IndexOf('='); if (i > 0) try { texts[Uri.UnescapeDataString(pair.Substring(0, i))] = Uri.UnescapeDataString(pair.Substring(i + 1)); } catch (UriFormatException) { } }
            string value;
            // When there is no numeric entry, texts already loaded are kept and the numbers stay
            // empty.
            if (!data.TryGetValue("pt.craft.work.v2", out value)) return;
            foreach (string pair in value.Split(';'))
            {
                int i = pair.IndexOf('=');
                double v;
                // Numbers are parsed with the invariant culture to match Save, and Set then drops
                // any NaN or infinity the parse lets through.
                if (i > 0 && double.TryParse(pair.Substring(i + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    try { Set(Uri.UnescapeDataString(pair.Substring(0, i)), v); } catch (UriFormatException) { }
            }
        }
    }

    /// <summary>
    /// Static state shared by the patches and the per-player tick. Fields such as parent, growing,
    /// hatching, foodOwner and removingFood are valid only during the patched call that set them.
    /// </summary>
    public static class CraftWorkWorld
    {
        /// <summary>
        /// The player id of whoever is currently dropping an item, or 0. It is read by the
        /// ItemDrop.DropItem postfix to tag the drop.
        /// </summary>
        private static long foodOwner;
        /// <summary>
        /// The drop being consumed by RemoveOne and its tagged owner, kept as a fallback when a
        /// later feeding patch cannot read the item's ZDO.
        /// </summary>
        private static ItemDrop eaten;
        private static long eatenOwner;
        private static long parent;
        private static Growup growing;
        private static EggGrow hatching;
        private static bool removingFood;
        /// <summary>
        /// The earliest server time at which the next throttled Update may run.
        /// </summary>
        private static double next;
        private static double nextPrune;
        private static Player tracked;
        private static Vector3 last;
        /// <summary>
        /// Whether the previous tick counted as moving. Distance is credited only between two
        /// moving ticks.
        /// </summary>
        private static bool walking;
        /// <summary>
        /// Fractional distance carried between ticks, so only whole units are credited and no part
        /// of a metre is lost.
        /// </summary>
        private static double walkRemainder;
        private static double sailRemainder;
        private static Player Me { get { return Player.m_localPlayer; } }
        /// <summary>
        /// Returns the network ZDO of a component, or null when it has no view or the view is
        /// invalid.
        /// </summary>
        private static ZDO Z(Component c) { ZNetView view = c != null ? c.GetComponent<ZNetView>() : null; return view != null && view.IsValid() ? view.GetZDO() : null; }
        /// <summary>
        /// True only when this client owns the object's network view. The patches write ZDO data
        /// only on the owner.
        /// </summary>
        private static bool Own(Component c) { ZNetView view = c != null ? c.GetComponent<ZNetView>() : null; return view != null && view.IsValid() && view.IsOwner(); }
        /// <summary>
        /// Finds the loaded player whose network object is owned by the given peer id, or null. It
        /// is used to map an RPC sender to a player.
        /// </summary>
        private static Player Peer(long peer) { foreach (Player player in Player.GetAllPlayers()) if (player.m_nview != null && player.m_nview.IsValid() && player.m_nview.GetZDO().GetOwner() == peer) return player; return null; }
        private static string N(Component c) { return c == null ? "" : Utils.GetPrefabName(c.gameObject); }
        private static void Give(Player p, string prof, string action, string subject, int amount = 1, Component c = null)
        {
            CraftWorkCredit.Give(p, CraftWorkCredit.Context(p, prof, action, CraftWorkRuntime.Normalize(subject), amount, c));
        }
        /// <summary>
        /// Maps a piece's recipe to one material tier, checked in the listed order with the first
        /// match winning. A piece needing both Iron and Wood yields "iron". It returns "" when no
        /// listed resource is present.
        /// </summary>
        internal static string Material(Piece p)
        {
            string[] names = (p.m_resources ?? new Piece.Requirement[0]).Where(r => r != null && r.m_resItem != null).Select(r => r.m_resItem.name).ToArray();
            foreach (var tier in new[] { new { Name = "Blackwood", Id = "ashwood" }, new { Name = "Grausten", Id = "grausten" }, new { Name = "BlackMarble", Id = "marble" },
                new { Name = "Tar", Id = "darkwood" }, new { Name = "Crystal", Id = "crystal" }, new { Name = "Iron", Id = "iron" }, new { Name = "Stone", Id = "stone" },
                new { Name = "RoundLog", Id = "core" }, new { Name = "Wood", Id = "wood" } }) if (names.Contains(tier.Name)) return tier.Id;
            return "";
        }
        // Finished work arrives later and semantic adapters are allowed to fail. Never let a reward
        // failure freeze the aggregate player's only Valheim update nor any future credit.
        private static void Step(string what, Action act) { try { act(); } catch (Exception e) { LogOnce.Say("[Craft progression]", what + ": " + e, true); } }
        /// <summary>
        /// Runs once per throttled tick for the local player. The whole method is skipped until
        /// craft progress exists and is balanced.
        /// </summary>
        private static void Update(Player p, double now)
        {
            CraftWorkCredit.Register();
            CraftProgress cp = Progress.Current?.Craft;
            if (cp == null || !cp.Balanced) return;
            // Changing player resets tracking, so no distance is measured from another player's
            // last position and dt starts at 1.
            if (tracked != p) { tracked = p; walking = false; next = now; }
            // Because next was set to the previous now plus 1, dt is the real time since the last
            // run. For example, previous 100 and now 101.3 gives dt = 101.3 − 101 + 1 = 1.3.
            double dt = now - next + 1;
            next = now + 1;
            Step("cargo", () => CraftQuestCargo.Tick(p));
            Step("scenes", () => CraftQuestScenes.Tick(dt));
            Step("adapters", () => CraftQuestWorldAdapters.Tick(dt));
            Step("issue", () => CraftWorkRuntime.IssueAll(cp));
            if (now >= nextPrune)
            {
                // Pruning runs once a minute. It drops walk:/fed: entries whose stored expiry time
                // has passed, and q:<serial>: entries whose serial no longer belongs to a live
                // task.
                nextPrune = now + 60;
                var live = new System.Collections.Generic.HashSet<string>(cp.Quests.Tasks.Values.Select(t => "q:" + t.Serial + ":"));
                // The prefix is cut at the second colon: "q:17:x" gives "q:17:". A q: key with no
                // second colon yields "", which is never live, so it is pruned.
                cp.Work.Prune((k, v) => ((k.StartsWith("walk:") || k.StartsWith("fed:")) && v < now) || (k.StartsWith("q:") && !live.Contains(k.Substring(0, k.IndexOf(':', 2) + 1))));
            }
            Vector3 at = p.transform.position;
            Ship ship = p.GetControlledShip();
            // Controlling a ship counts as moving even though the player is attached. Being dead,
            // teleporting or sitting attached does not count.
            bool moving = !p.IsDead() && !p.IsTeleporting() && (ship != null || !p.IsAttached());
            // Distance is counted only when the previous tick was also moving and the gap is under
            // 3 seconds. Jumps of 80 units or more are discarded as teleports or respawns.
            if (moving && walking && dt > 0 && dt < 3)
            {
                float d = Vector2.Distance(new Vector2(at.x, at.z), new Vector2(last.x, last.z));
                if (d < 80)
                {
                    // Sailing credits whole units of horizontal distance. A headwind is recorded
                    // when the direction of travel is more than 120° from the wind direction (dot
                    // < -0.5), and a full hold when a child container has no empty slots.
                    if (ship != null) { sailRemainder += d; int m = (int)sailRemainder; if (m > 0) { sailRemainder -= m; CraftWork sail = CraftWorkCredit.Context(p, "shipwright", "sail", Utils.GetPrefabName(ship.gameObject), m, ship); if (p.GetCurrentBiome() == Heightmap.Biome.Ocean) sail.Facts.Add("ocean"); if (EnvMan.instance != null && Vector3.Dot((at - last).normalized, EnvMan.instance.GetWindDir()) < -.5f) sail.Facts.Add("headwind"); var hold = ((Component)ship).GetComponentInChildren<Container>(); if (hold != null && hold.GetInventory() != null && hold.GetInventory().GetEmptySlots() == 0) sail.Facts.Add("full-hold"); CraftWorkCredit.Give(p, sail); } }
                    else if (!p.IsSwimming())
                    {
                        walkRemainder += d;
                        int steps = (int)walkRemainder;
                        if (steps > 0)
                        {
                            walkRemainder -= steps;
                            // Swimming earns nothing. The biome enum name is lowercased and
                            // BlackForest becomes "forest" to form the walk subject.
                            string biome = p.GetCurrentBiome().ToString().ToLowerInvariant().Replace("blackforest", "forest").Replace("mistlands", "mistlands");
                            CraftWork walk = CraftWorkCredit.Context(p, "pathfinder", "walk", biome, steps);
                            // Walking is tracked on a 100-unit grid, where x = -50 falls in cell
                            // -1 because of floor rounding. A cell that is left is marked as
                            // recently visited for 600 seconds, and walking in a marked cell adds
                            // the "repeat" fact.
                            string chunk = "walk:" + Mathf.FloorToInt(at.x / 100) + ":" + Mathf.FloorToInt(at.z / 100), old = "walk:" + Mathf.FloorToInt(last.x / 100) + ":" + Mathf.FloorToInt(last.z / 100);
                            if (chunk != old) cp.Work.Set(old, now + 600);
                            if (cp.Work.Get(chunk) > now) walk.Facts.Add("repeat");
                            CraftQuestEvents.Movement(steps);
                            CraftQuestCargo.Carry(steps);
                            CraftWorkCredit.Give(p, walk);
                        }
                    }
                }
            }
            // These are updated on every tick, even when no distance was credited, so the next
            // delta starts from here.
            walking = moving; last = at;

            // Buildings are scanned every 10 seconds. The due time is kept in the work state, so
            // it is saved with progress.
            if (now >= cp.Work.Get("building.scan"))
            {
                cp.Work.Set("building.scan", now + 10);
                // A piece placed by this player, other than a plant or ship, earns one
                // mature-building credit once it has stood for 600 seconds. Pieces marked as
                // reused, and pieces without a placement time, are skipped.
                foreach (WearNTear wear in WearNTear.GetAllInstances())
                {
                    Piece piece = wear != null ? wear.m_piece : null;
                    if (piece == null || piece.GetCreator() != p.GetPlayerID()) continue;
                    if (((Component)piece).GetComponent<Plant>() != null || ((Component)piece).GetComponent<Ship>() != null) continue;
                    ZDO zdo = Z(piece);
                    if (zdo == null || zdo.GetInt("pt.work.reused", 0) != 0) continue;
                    double placed = zdo.GetLong("pt.work.placed", 0);
                    if (placed <= 0 || now - placed < 600) continue;
                    string id = CraftWorkCredit.Id(piece), material = Material(piece);
                    // Once is checked before the material, so a piece with no known material is
                    // marked and never rewarded later.
                    if (!cp.Work.Once("building:" + id) || material == "") continue;
                    CraftWork reward = CraftWorkCredit.Context(p, "builder", "mature-building", material, 1, piece);
                    CraftWorkCredit.Give(p, reward);
                }
            }
            // Progress is saved on every Update run, so counters and remainders written above
            // persist.
            cp.Save();
        }

        [HarmonyPatch(typeof(Humanoid), "DropItem")]
        private static class DropBy
        {
            /// <summary>
            /// Records the dropping player for the nested ItemDrop.DropItem call. Non-players
            /// record 0.
            /// </summary>
            private static void Prefix(Humanoid __instance) { foodOwner = __instance is Player ? ((Player)__instance).GetPlayerID() : 0; }
            /// <summary>
            /// The finalizer clears the owner even when DropItem throws, so no later drop inherits
            /// it.
            /// </summary>
            private static void Finalizer() { foodOwner = 0; }
        }
        [HarmonyPatch(typeof(ItemDrop), "DropItem")]
        private static class Dropped
        {
            /// <summary>
            /// Tags the new drop with the player who dropped it. Own implies a valid ZDO.
            /// </summary>
            private static void Postfix(ItemDrop __result) { if (foodOwner != 0 && __result != null && Own(__result)) Z(__result).Set("pt.work.food-owner", foodOwner); }
        }
        [HarmonyPatch(typeof(ItemDrop), "RemoveOne")]
        private static class Eaten
        {
            /// <summary>
            /// Captures the drop and its tagged owner before RemoveOne runs.
            /// </summary>
            private static void Prefix(ItemDrop __instance) { eaten = __instance; ZDO z = Z(__instance); eatenOwner = z != null ? z.GetLong("pt.work.food-owner", 0) : 0; }
        }
        [HarmonyPatch(typeof(Tameable), "OnConsumedItem")]
        private static class Feed
        {
            /// <summary>
            /// Only an owned, hungry animal can be fed. The result is passed to the postfix as
            /// __state.
            /// </summary>
            private static void Prefix(Tameable __instance, ItemDrop item, out bool __state)
            {
                __state = Own(__instance) && __instance.IsHungry();
                if (!__state) return;
                ZDO food = Z(item);
                // Reads the dropper from the item's ZDO. If that is unavailable, it falls back to
                // the owner captured by RemoveOne, but only for the same drop.
                long p = food != null ? food.GetLong("pt.work.food-owner", 0) : (item == eaten ? eatenOwner : 0);
                if (p != 0) Z(__instance).Set("pt.work.herder", p);
            }
            /// <summary>
            /// Credits the recorded herder only when eating ended the hunger and the animal is
            /// tamed.
            /// </summary>
            private static void Postfix(Tameable __instance, bool __state)
            {
                if (!__state || __instance.IsHungry() || !__instance.IsTamed()) return;
                CraftWorkOutbox.Give(__instance, Z(__instance).GetLong("pt.work.herder", 0),
                    new CraftWork("herder", "feed", CraftWorkRuntime.Normalize(N(__instance)), 1) { Object = CraftWorkCredit.Id(__instance) });
            }
        }
        [HarmonyPatch(typeof(Tameable), "Tame")]
        private static class Tame
        {
            /// <summary>
            /// Records whether this owner saw the animal untamed, so only a real untamed→tamed
            /// change is credited.
            /// </summary>
            private static void Prefix(Tameable __instance, out bool __state) { __state = Own(__instance) && !__instance.IsTamed(); }
            private static void Postfix(Tameable __instance, bool __state)
            {
                if (!__state || !__instance.IsTamed()) return;
                CraftWorkOutbox.Give(__instance, Z(__instance).GetLong("pt.work.herder", 0),
                    new CraftWork("herder", "tame", CraftWorkRuntime.Normalize(N(__instance)), 1) { Object = CraftWorkCredit.Id(__instance) });
            }
        }
        [HarmonyPatch(typeof(Procreation), "Procreate")]
        private static class BirthContext
        {
            /// <summary>
            /// Copies the parent's herder into static state while Procreate spawns offspring. The
            /// Born and BornEgg patches read it.
            /// </summary>
            private static void Prefix(Procreation __instance) { parent = Z(__instance) != null ? Z(__instance).GetLong("pt.work.herder", 0) : 0; }
            private static void Finalizer() { parent = 0; growing = null; }
        }
        [HarmonyPatch(typeof(Character), "SetTamed")]
        private static class Born
        {
            /// <summary>
            /// Runs when an offspring or a grown creature becomes tamed during Procreate, a hatch
            /// or a grow-up. It gives the new creature the herder and moves any pending outbox work
            /// from the egg or juvenile onto it.
            /// </summary>
            private static void Postfix(Character __instance, bool tamed)
            {
                if (!tamed || parent == 0 || !Own(__instance)) return;
                Z(__instance).Set("pt.work.herder", parent);
                if (hatching != null)
                {
                    CraftWorkOutbox.Move(hatching, __instance);
                    // The tame credit uses the adult prefab when the hatchling has a Growup. The
                    // token is tied to the creature's id.
                    CraftWorkOutbox.Give(__instance, parent, new CraftWork("herder", "tame", CraftWorkRuntime.Normalize(Utils.GetPrefabName((((Component)__instance).GetComponent<Growup>() != null ? ((Component)__instance).GetComponent<Growup>().m_grownPrefab : null) ?? ((Component)__instance).gameObject)), 1) { Object = CraftWorkCredit.Id(__instance), Token = "hatched:" + CraftWorkCredit.Id(__instance) });
                }
                if (growing != null)
                {
                    CraftWorkOutbox.Move(growing, __instance);
                    CraftWorkOutbox.Give(__instance, parent, new CraftWork("herder", "adult", CraftWorkRuntime.Normalize(N(__instance)), 1) { Object = CraftWorkCredit.Id(__instance), Token = "adult:" + CraftWorkCredit.Id(__instance) });
                }
            }
        }
        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        private static class BornEgg
        {
            /// <summary>
            /// An egg spawned during Procreate inherits the parent's herder.
            /// </summary>
            private static void Postfix(ItemDrop __instance) { if (parent != 0 && ((Component)__instance).GetComponent<EggGrow>() != null && Own(__instance)) Z(__instance).Set("pt.work.herder", parent); }
        }
        [HarmonyPatch(typeof(EggGrow), "GrowUpdate")]
        private static class Hatch
        {
            private static void Prefix(EggGrow __instance)
            {
                ZDO z = Z(__instance);
                // The herder is preferred. An egg with none falls back to the player who dropped
                // it, through the food-owner tag.
                parent = Own(__instance) ? z.GetLong("pt.work.herder", 0) : 0;
                if (parent == 0 && Own(__instance)) parent = z.GetLong("pt.work.food-owner", 0);
                hatching = parent != 0 ? __instance : null;
            }
            private static void Finalizer() { parent = 0; hatching = null; }
        }
        [HarmonyPatch(typeof(Growup), "GrowUpdate")]
        private static class Adult
        {
            /// <summary>
            /// Acts only when the owned juvenile has passed its grow time, so this GrowUpdate is
            /// the one that replaces it. It sets parent and growing for the Born patch on the
            /// adult.
            /// </summary>
            private static void Prefix(Growup __instance, out CraftWork __state)
            {
                __state = null;
                BaseAI ai = ((Component)__instance).GetComponent<BaseAI>();
                if (!Own(__instance) || ai == null || __instance.m_grownPrefab == null || ai.GetTimeSinceSpawned().TotalSeconds <= __instance.m_growTime) return;
                long p = Z(__instance).GetLong("pt.work.herder", 0);
                if (p == 0) return;
                __state = new CraftWork("herder", "adult", CraftWorkRuntime.Normalize(N(__instance.m_grownPrefab.GetComponent<Character>())), 1) { Token = "adult:" + CraftWorkCredit.Id(__instance), Object = p.ToString() };
                parent = p;
                growing = __instance;
            }
            private static void Postfix() { parent = 0; growing = null; }
            private static void Finalizer() { parent = 0; growing = null; }
        }
        [HarmonyPatch(typeof(CookingStation), "RPC_AddItem")]
        private static class FoodAdd
        {
            /// <summary>
            /// Snapshots every slot's item before the add, so the postfix can tell which slots were
            /// newly filled.
            /// </summary>
            private static void Prefix(CookingStation __instance, out string[] __state) { __state = Enumerable.Range(0, __instance.m_slots.Length).Select(i => Z(__instance) != null ? Z(__instance).GetString("slot" + i, "") : "").ToArray(); }
            private static void Postfix(CookingStation __instance, long sender, string[] __state)
            {
                if (!Own(__instance)) return;
                ZDO z = Z(__instance);
                // A slot that was empty before and filled after records the sending player's id,
                // or 0 when no loaded player matches the sender.
                for (int i = 0; i < __state.Length; ++i) if (__state[i] == "" && z.GetString("slot" + i, "") != "") z.Set("pt.work.cook." + i, Peer(sender) != null ? Peer(sender).GetPlayerID() : 0);
            }
        }
        [HarmonyPatch(typeof(CookingStation), "SetSlot")]
        private static class FoodDone
        {
            private static void Prefix(CookingStation __instance, int slot, string itemName, CookingStation.Status status)
            {
                if (!Own(__instance)) return;
                ZDO z = Z(__instance);
                long p = z.GetLong("pt.work.cook." + slot, 0);
                if (p == 0) return;
                int old = z.GetInt("slotstatus" + slot, 0);
                // Burning food charges the recorded cook once, when the status first changes to
                // burnt.
                if (status == CookingStation.Status.Burnt && old != (int)status) { CraftWorkCredit.Give(p, new CraftWork("cook", "reset:burn-food", "", 1)); return; }
                // Cooking credit is paid only while a done item is being taken out, meaning the
                // slot is cleared from the done status.
                if (!removingFood || itemName != "" || old != (int)CookingStation.Status.Done) return;
                CraftWork food = CraftWorkCredit.Context(null, "cook", "cook", z.GetString("slot" + slot, ""), 1, __instance);
                food.Facts.Add("fire");
                // The extra facts apply only when the cook also built the station. A prefab name
                // containing "oven" adds own-kitchen.
                if (((Component)__instance).GetComponent<Piece>()?.GetCreator() == p)
                {
                    food.Facts.Add("own-fire");
                    if (Utils.GetPrefabName(((Component)__instance).gameObject).ToLowerInvariant().Contains("oven")) food.Facts.Add("own-kitchen");
                }
                CraftWorkOutbox.Give(__instance, p, food);
                // The slot's cook record is cleared after payment, so the same slot cannot pay
                // twice.
                z.Set("pt.work.cook." + slot, 0L);
            }
        }
        [HarmonyPatch(typeof(CookingStation), "RPC_RemoveDoneItem")]
        private static class TakeFood
        {
            /// <summary>
            /// Marks the span of RPC_RemoveDoneItem for the SetSlot patch. The finalizer resets it
            /// even on an exception.
            /// </summary>
            private static void Prefix() { removingFood = true; }
            private static void Finalizer() { removingFood = false; }
        }
        [HarmonyPatch(typeof(Piece), "SetCreator")]
        private static class Placed
        {
            private static void Postfix(Piece __instance, long uid)
            {
                // The placement time is stamped once, on the owner, for player-created pieces.
                // Ballista pieces are excluded.
                if (!Own(__instance) || uid == 0 || Ballista.Is(__instance)) return;
                ZDO zdo = Z(__instance);
                if (zdo.GetLong("pt.work.placed", 0) > 0) return;
                zdo.Set("pt.work.placed", (long)ZNet.instance.GetTimeSeconds());
                Player me = Me;
                // If the local player holds unexpired rebuild credits for this material, one is
                // used up and the piece is marked as reused. Reused pieces never earn
                // mature-building credit.
                if (me != null && uid == me.GetPlayerID() && ((Progress.Current != null && Progress.Current.Craft.Balanced))) {
                    CraftProgress craft = Progress.Current.Craft;
                    string key = "rebuild:" + Material(__instance);
                    double credits = craft.Work.Get(key);
                    // Credits past their ":until" time are zeroed here, before any are used.
                    if (credits > 0 && ZNet.instance.GetTimeSeconds() > craft.Work.Get(key + ":until")) { credits = 0; craft.Work.Set(key, 0); }
                    if (credits > 0) { zdo.Set("pt.work.reused", 1); craft.Work.Set(key, credits - 1); }
                }
                CraftQuestScenes.NewRoof(__instance);
                CraftQuestWorldAdapters.Placed(__instance, uid);
                if (((Component)__instance).GetComponent<Ship>() != null) CraftWorkCredit.Give(uid, new CraftWork("shipwright", "ship-built", N(__instance), 1));
            }
        }
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Tick
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player drives the tick. Motion runs every frame, while Update
                // runs at most once per second once a player is tracked.
                if (__instance != Me || ZNet.instance == null) return;
                CraftQuestWorldAdapters.Motion();
                double now = ZNet.instance.GetTimeSeconds();
                if (tracked == __instance && now < next) return;
                try { Update(__instance, now); } catch (Exception e) { LogOnce.Say("[Craft progression]", e.Message, true); }
            }
        }
    }
}
