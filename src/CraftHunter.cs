using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Static state here is per client: every list and map below tracks only what the local player
    /// caused or can see.
    /// </summary>
    public static class CraftHunter
    {
        // Hunter crafted nodes. A kill earns a roll over what the game actually dropped (CharacterDrop results).

        // HARVESTER

        // ---- LOOT

        private static readonly List<ValueTuple<ItemDrop, float>> fresh = new List<ValueTuple<ItemDrop, float>>();
        /// <summary>
        /// Per drop, the earliest time another pickup may be tried; cleared in bulk rather than per
        /// entry.
        /// </summary>
        private static readonly Dictionary<ItemDrop, float> asked = new Dictionary<ItemDrop, float>();

        private static StatSet S => Progress.Current?.Stats;

        // Every item that spawns while a hunter node is taken is remembered for a while, with its spawn time.
        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        private static class Drop_Awake
        {
            private static void Postfix(ItemDrop __instance)
            {
                // Only items spawned while one of the three nodes is taken are recorded, so the
                // lists stay empty for other builds.
                if (Player.m_localPlayer == null || (!Has(Stat.FieldDressing) && !Has(Stat.CleanKill) && !Has(Stat.PackHunter))) return;
                fresh.Add(new ValueTuple<ItemDrop, float>(__instance, Time.time));
            }
        }

        // Pick a drop up for the player; ask again a moment later, or give up when it won't fit.
        private static void Take(Player p, ItemDrop d)
        {
            if (LootFilter.Ignored(d.m_itemData)) return;
            float now = Time.time;
            // Throttles pickup tries to one per 0.4 s per drop, since the player update calls this
            // every frame.
            if (asked.TryGetValue(d, out var next) && now < next) return;
            asked[d] = now + 0.4f;
            // A drop owned by another client can't be picked up here; ownership is requested and
            // the next try comes after the throttle.
            if (!d.CanPickup(false)) { d.RequestOwn(); return; }
            // When the pickup fails and the inventory has no room, the drop is parked for 999 s so
            // it isn't retried every 0.4 s.
            if (!p.Pickup(d.gameObject, false, false) && !p.GetInventory().CanAddItem(d.m_itemData, -1))
                asked[d] = now + 999f;
        }

        // ---- FIELD DRESSING + CLEAN KILL

        // A kill is watched at its spot for a while: what the creature could drop is picked up
        // for field dressing, and a clean kill's trophy is dropped if it didn't show up.
        private class Kill
        {
            public Vector3 At;
            public float Until;
            public float Born;
            public GameObject Trophy;  // the creature's own trophy — a clean kill puts it on the ground
            public bool TrophySeen;    // the trophy dropped on its own; don't add another
            public bool Dressing;      // field dressing applies to this animal
            public HashSet<string> Loot; // what it could drop — those are picked up
        }

        private static readonly List<Kill> kills = new List<Kill>();

        // Each swing of yours gets a serial, so the strikes of one swing count once.
        private static int attackSerial;
        /// <summary>
        /// Counts only swings that actually started, so a blocked or failed attack does not open a
        /// new serial.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "Start")]
        private static class Attack_Start
        {
            private static void Postfix(Humanoid character, bool __result)
            {
                if (__result && character != null && character == Player.m_localPlayer) attackSerial++;
            }
        }

        /// <summary>
        /// Keyed by the creature's network id; the session helper drops it when the world changes.
        /// </summary>
        private static readonly Dictionary<ZDOID, ValueTuple<int, int, bool, bool>> struck = // hits, serial, first hit at full health, last was a skill hit
            ZdoSession.Forget(new Dictionary<ZDOID, ValueTuple<int, int, bool, bool>>());
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class Char_Damage
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || hit.GetAttacker() != Player.m_localPlayer || __instance == null || __instance.IsPlayer()) return;
                var id = __instance.GetZDOID();
                bool had = struck.TryGetValue(id, out var last);
                // Full health is judged only on the first recorded hit; later hits carry that
                // first answer forward.
                bool aim = last.Item1 == 0 ? __instance.GetHealthPercentage() >= 0.999f : last.Item3;
                if (hit.m_skill == Skills.SkillType.None)
                {
                    // A skill-less hit right after a skill hit is taken as a side effect of that
                    // hit and not counted again.
                    if (had && last.Item4) return;
                    struck[id] = new ValueTuple<int, int, bool, bool>(last.Item1 + 1, 0, aim, false);
                }
                else
                {
                    // dual-wield mirrors strikes — the pair is one swing
                    if (had && last.Item4 && last.Item2 == attackSerial) return;
                    // The serial is stored so that a second strike from the same swing is skipped
                    // above.
                    struck[id] = new ValueTuple<int, int, bool, bool>(last.Item1 + 1, attackSerial, aim, true);
                }
                // A crude size cap: clearing everything loses pending one-hit records, which only
                // costs a missed clean kill.
                if (struck.Count > 200) struck.Clear();
            }
        }

        private static readonly HashSet<ZDOID> cleanKills = ZdoSession.Forget(new HashSet<ZDOID>());
        private static readonly List<Character> charBuf = new List<Character>();

        private static bool Clean(ZDOID id)
        {
            // Clean means exactly one counted hit and that hit landed at full health, or the kill
            // was already confirmed by the owner path.
            return (struck.TryGetValue(id, out var s) && s.Item1 == 1 && s.Item3) || cleanKills.Contains(id);
        }

        // Returns the trophy this creature could drop, if it has one.
        private static GameObject TrophyOf(Character c)
        {
            var drop = c != null ? c.GetComponent<CharacterDrop>() : null;
            if (drop != null)
                foreach (var d in drop.m_drops)
                    if (d.m_prefab != null && d.m_prefab.name.StartsWith("Trophy")) return d.m_prefab;
            return null;
        }

        // A kill by you: remember the spot, so its loot and its trophy can be handled.
        internal static void OnKill(Character c)
        {
            // Players and bosses never get loot tracking or a bonus trophy.
            if (c == null || c.IsPlayer() || c.IsBoss()) return;
            bool dressing = Has(Stat.FieldDressing);
            bool clean = Has(Stat.CleanKill);
            if (!dressing && !clean) return;
            var id = c.GetZDOID();
            GameObject trophy = null;
            if (clean && Clean(id))
            {
                // The owner adds the trophy to the drop list; elsewhere it is dropped if it doesn't show up.
                if (c.m_nview != null && c.m_nview.IsValid() && c.m_nview.IsOwner())
                {
                    // The owner's drop-list postfix reads this set, so the mark must exist before
                    // the creature's drops are generated.
                    cleanKills.Add(id);
                    // Cleared in bulk past 64 entries to bound growth from kills whose drops never
                    // generated here.
                    if (cleanKills.Count > 64) cleanKills.Clear();
                }
                else trophy = TrophyOf(c);
            }
            // The hit record is no longer needed once the kill is handled, and keeping it would
            // let a reused id look clean.
            struck.Remove(id);
            // Field dressing applies only to animals, while a clean kill trophy applies to any
            // creature.
            dressing = dressing && CreatureStars.Animal(c);
            if (!dressing && trophy == null) return;
            kills.Add(new Kill
            {
                At = c.transform.position,
                Until = Time.time + LootWait,
                Born = Time.time - 0.5f,
                Trophy = trophy,
                Dressing = dressing,
                Loot = LootOf(c)
            });
        }

        private static HashSet<string> LootOf(Character c)
        {
            var loot = new HashSet<string>();
            var drop = c != null ? c.GetComponent<CharacterDrop>() : null;
            if (drop?.m_drops != null)
                foreach (var d in drop.m_drops)
                    if (d?.m_prefab != null) loot.Add(d.m_prefab.name);
            return loot;
        }

        // CharacterDrop returns the creature's drop list on a kill — Clean Kill adds the creature's own
        // trophy when one hit at full health killed it. Only the client credited with the kill adds it.
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        private static class CleanKillTrophy
        {
            private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
            {
                Character c = __instance != null ? __instance.m_character : null;
                if (c == null || __result == null || !Has(Stat.CleanKill)
                    || KillCredit.OfKill(c) != Player.m_localPlayer) return;
                var id = c.GetZDOID();
                if (!Clean(id)) return;
                // Consumed here so the same id cannot add a trophy twice.
                cleanKills.Remove(id);
                var trophy = TrophyOf(c);
                if (trophy == null) return;
                foreach (var drop in __result)
                    if (drop.Key == trophy) return; // it drops already — nothing to add
                __result.Add(new KeyValuePair<GameObject, int>(trophy, 1));
            }
        }

        // Picks up what the kills dropped, drops missing trophies, and lets tamed wolves fetch hides.
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update
        {
            private static void Postfix(Player __instance)
            {
                Player p = __instance;
                if (p != Player.m_localPlayer) return;
                float now = Time.time;
                // Items older than the loot window can no longer belong to any tracked kill.
                fresh.RemoveAll(f => f.Item1 == null || now - f.Item2 > LootWait);
                // With nothing to watch, the throttle map is cleared; past 256 entries it is
                // cleared anyway.
                if (asked.Count > 0 && kills.Count == 0 && !Has(Stat.PackHunter)) asked.Clear();
                else if (asked.Count > 256) asked.Clear();
                // Walked backwards because finished kills are removed in place.
                for (int i = kills.Count - 1; i >= 0; i--)
                {
                    var k = kills[i];
                    for (int j = 0; j < fresh.Count; j++)
                    {
                        var f = fresh[j];
                        // A drop counts for a kill only if it spawned after the kill started and
                        // lies within 7 m of it.
                        if (f.Item1 == null || f.Item2 < k.Born || Vector3.Distance(f.Item1.transform.position, k.At) > LootReach) continue;
                        string name = Utils.GetPrefabName(f.Item1.gameObject);
                        if (k.Trophy != null && name == k.Trophy.name) k.TrophySeen = true;
                        if (k.Dressing && k.Loot != null && k.Loot.Contains(name)) Take(p, f.Item1);
                    }
                    if (now < k.Until) continue;
                    if (k.Trophy != null && !k.TrophySeen)
                        Gathering.BonusDrop(p, k.Trophy, null, 1, k.At + Vector3.up * 0.5f, false, null);
                    kills.RemoveAt(i);
                }
                if (!Has(Stat.PackHunter) || fresh.Count == 0) return;
                float range = Tunables.Of("pack.range");
                foreach (var w in Character.GetAllCharacters())
                {
                    // Only tamed, living wolves within the tuned range of the player fetch.
                    if (w == null || !w.IsTamed() || w.IsDead() || !Utils.GetPrefabName(w.gameObject).StartsWith("Wolf")
                        || Vector3.Distance(w.transform.position, p.transform.position) > range) continue;
                    for (int j = 0; j < fresh.Count; j++)
                    {
                        var f = fresh[j];
                        if (f.Item1 == null) continue;
                        Vector3 at = f.Item1.transform.position;
                        // The item must be within 5 m of a wolf and at least 3 m from the player,
                        // who can reach closer items alone.
                        if (Vector3.Distance(at, w.transform.position) > 5f || Vector3.Distance(at, p.transform.position) < 3f) continue;
                        string name = Utils.GetPrefabName(f.Item1.gameObject);
                        if (name.Contains("Hide") || name.Contains("Pelt") || name == "LeatherScraps") Take(p, f.Item1);
                    }
                }
            }
        }

        // Your bait in the ground, while it lasts. There is no game-side listing of dropped items' custom
        // data, so keep our own list and drop the dead from it (they time out on their own anyway).
        private static readonly List<ItemDrop> dropBuf = new List<ItemDrop>();
        private static readonly List<ItemDrop> baits = new List<ItemDrop>();
        private static float baitsAt = -1f;

        private static List<ItemDrop> Baits()
        {
            // Rebuilt at most once a second; setting the timestamp to -1 forces a rebuild on the
            // next call.
            if (Time.time < baitsAt) return baits;
            baitsAt = Time.time + 1f;
            baits.Clear();
            foreach (var d in Registry.Live(Registry.Drops, dropBuf))
            {
                var z = d.m_nview != null && d.m_nview.IsValid() ? d.m_nview.GetZDO() : null;
                if (z != null && z.GetInt(BaitKey, 0) != 0) baits.Add(d);
            }
            return baits;
        }

        private const string BaitKey = "pt.bait", BaitAt = "pt.bait.t", LuredKey = "pt.lured";
        private const float LootWait = 15f, LootReach = 7f;

        // Berries and raw meat you drop become bait.
        [ThreadStatic] private static bool droppingByMe;

        [HarmonyPatch(typeof(ItemDrop), "DropItem")]
        private static class Drop_Spawn
        {
            private static void Postfix(ItemDrop.ItemData item, ItemDrop __result)
            {
                // The flag is set only by the player's own drop prefix, so items dropped by others
                // or spawned any other way never become bait.
                if (!droppingByMe || __result == null) return;
                int kind = BaitKind(item);
                if (kind == 0) return;
                var z = __result.m_nview?.GetZDO();
                if (z == null) return;
                // The newest bait is the live one: unmark the previous pile.
                var prev = lastBait != ZDOID.None ? ZDOMan.instance.GetZDO(lastBait) : null;
                // Only the owner may write the old pile's data; if another client owns it, that
                // pile stays marked until it times out.
                if (prev != null && prev.IsOwner()) prev.Set(BaitKey, 0);
                z.Set(BaitKey, kind);
                z.Set(BaitAt, (float)ZNet.instance.GetTimeSeconds());
                lastBait = z.m_uid;
                baitsAt = -1f;
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, L.Id("ui.hunt.bait", "Bait set: nearby animals will come"));
            }
        }

        private static ZDOID lastBait = ZDOID.None;
        [HarmonyPatch(typeof(Humanoid), "DropItem")]
        private static class Hum_Drop
        {
            private static void Prefix(Humanoid __instance)
            { droppingByMe = (__instance == Player.m_localPlayer && Has(Stat.Bait)); }
            /// <summary>
            /// Runs even when the drop throws, so the flag can't stay set and turn a later drop
            /// into bait.
            /// </summary>
            private static void Finalizer() { droppingByMe = false; }
        }

        private static int BaitKind(ItemDrop.ItemData it)
        {
            if (it?.m_dropPrefab == null) return 0;
            string n = Utils.GetPrefabName(it.m_dropPrefab);
            // 1 is plant bait for grazers and 2 is meat bait for monsters; 0 means the item is not
            // bait.
            if (n.IndexOf("Berr", StringComparison.OrdinalIgnoreCase) >= 0 || n.StartsWith("Mushroom") || n == "Cloudberry") return 1; // grazers come for a berry
            if (n == "RawMeat" || (n.EndsWith("Meat") && !n.StartsWith("Cooked")))      return 2; // wolves, boars, deer know meat
            return 0;
        }

        private static bool Has(Stat s) => S?.Has(s) ?? false;

        private static bool Live(ItemDrop d, int kind)
        {
            ZDO z = (d != null && d.m_nview != null && d.m_nview.IsValid()) ? d.m_nview.GetZDO() : null;
            if (z == null || z.GetInt(BaitKey, 0) != kind) return false;
            // Bait expires by network time, so every client agrees on when it goes stale.
            return ZNet.instance.GetTimeSeconds() - z.GetFloat(BaitAt, 0f) < Tunables.Of("bait.time");
        }

        // ---- LURE — creatures near a live bait walk over to it.

        private static int LuredTo(ItemDrop bait)
        {
            var uid = bait.m_nview.GetZDO().m_uid.ToString();
            int n = 0;
            foreach (var c in Character.GetAllCharacters())
                if (c != null && !c.IsDead() && c.m_nview != null && c.m_nview.IsValid()
                    && c.m_nview.GetZDO().GetString(LuredKey, "") == uid) n++;
            return n;
        }

        private static ItemDrop FindBait(BaseAI ai, int kind)
        {
            var all = Baits();
            if (all.Count == 0) return null;
            Vector3 here = ai.transform.position;
            float r = Tunables.Of("bait.range");
            float r2 = r * r;
            // Don't pull an animal out of its own country — a boar in the swamp won't cross into the meadows for a berry.
            var wg = WorldGenerator.instance;
            Heightmap.Biome biome = wg != null ? wg.GetBiome(here) : Heightmap.Biome.None;
            ItemDrop best = null; float bd = float.MaxValue;
            foreach (var d in all)
            {
                if (d == null || (d.transform.position - here).sqrMagnitude > r2 || !Live(d, kind)) continue;
                var p = d.transform.position;
                // Piles more than 15 m above or below the creature are ignored.
                if (Mathf.Abs(p.y - here.y) > 15f) continue; // not on the same level — upstairs, underground or in the floor
                if (wg != null && wg.GetBiome(p) != biome) continue;
                float df = (p - here).sqrMagnitude;
                if (df < bd) { bd = df; best = d; }
            }
            return best;
        }

        // The grazers: a pile of berries walks them over to it.
        internal static bool LureGrazer(BaseAI ai, float dt) { return Lure(ai, dt, 1, false); }

        private static bool Lure(BaseAI ai, float dt, int kind, bool busy)
        {
            var ch = ai.m_character;
            var z = ai.m_nview?.GetZDO();
            if (ch == null || z == null || ch.IsTamed() || ch.IsBoss()) return false;
            // Fighting, or hurt recently: let go of the bait.
            string cur = z.GetString(LuredKey, "");
            // Clearing the mark also frees a slot in the per-bait cap counted by LuredTo.
            if (busy || ai.m_timeSinceHurt < 10f) { if (cur.Length > 0) z.Set(LuredKey, ""); return false; }
            var bait = FindBait(ai, kind);
            if (bait == null) { if (cur.Length > 0) z.Set(LuredKey, ""); return false; }
            var uid = bait.m_nview.GetZDO().m_uid.ToString();
            if (cur != uid)
            {
                // The cap is checked only when a creature newly picks this bait, so creatures
                // already heading there keep going.
                if (LuredTo(bait) >= (int)Tunables.Of("bait.most")) return false; // not every wolf in the forest at once
                z.Set(LuredKey, uid);
            }
            // The creature stops within 1.5 m and faces the pile once it arrives.
            if (ai.MoveTo(dt, bait.transform.position, 1.5f, false))
                ai.LookAt(bait.transform.position);
            return true;
        }

        // Animals go for berries in place of their own movement, on the owner only.
        [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
        private static class Animal_AI
        {
            private static bool Prefix(AnimalAI __instance, float dt, ref bool __result)
            {
                // Only the owner drives the AI; on other clients the normal update runs untouched.
                if (__instance.m_nview == null || !__instance.m_nview.IsOwner()) return true;
                if (!Lure(__instance, dt, 1, false)) return true;
                // Skipping the original update replaces the animal's own wandering while it is
                // lured.
                __result = true; return false;
            }
        }

        // Monsters go for meat while they have no target and are not alerted.
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static class Monster_AI
        {
            private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
            {
                // Left out of the meat lure and handled by its own update.
                if (__instance is BeastAI) return true;
                if (__instance.m_nview == null || !__instance.m_nview.IsOwner()) return true;
                // A monster with a target or on alert counts as busy, which drops the lure so
                // combat takes over.
                if (!Lure(__instance, dt, 2, __instance.m_targetCreature != null || __instance.IsAlerted())) return true;
                __result = true; return false;
            }
        }
    }
}
