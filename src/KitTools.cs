using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters;
using PassiveTree.Loot;
using Splatform;
using UnityEngine;

namespace PassiveTree
{
    public static class KitTools
    {
        // One item straight onto the player: rolled and framed like a found drop, and identified.  `rows` are name@tier pairs
        // stamped at a chosen tier (the best one when none is named), so a devkit can build an exact fixture; a row that cannot
        // be applied is left off rather than faked, and the rows it stamped are listed in the answer.
        public static string Item(Player p, string prefab, int count = 1, ItemRarity rarity = ItemRarity.Common,
            params string[] rows)
        {
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (p == null || go == null || go.GetComponent<ItemDrop>() == null) return "no item " + prefab;
            var drop = go.GetComponent<ItemDrop>();
            // A prefab whose max stack is zero or negative still yields a stack of one, so the
            // clamp below never gets an empty range.
            int maxStack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            // The prefab's own item data is cloned so the stamps below never touch the shared
            // template that every later drop copies from.
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = go;
            item.m_stack = Mathf.Clamp(count, 1, maxStack);
            item.m_durability = item.GetMaxDurability();
            // A fresh dictionary drops any custom data carried by the clone, so rarity, affix and
            // identify marks start from nothing.
            item.m_customData = new Dictionary<string, string>();
            if (rarity != ItemRarity.Common) Rarity.Set(item, rarity);
            // A unique base is promoted to Unique even when a lower rarity was asked for.
            if (Rarity.Of(item) >= ItemRarity.Unique || UniqueNoCraft.IsUnique(go.GetComponent<ItemDrop>()))
            {
                Rarity.Set(item, ItemRarity.Unique);
                LootAffixes.EnsureRolled(item);
            }

            var stamped = new List<string>();
            var refused = new List<string>();
            if (rows != null && rows.Length > 0)
            {
                LootCatalog.Ensure();
                // Seeded from the prefab name length and row count, so the same request rolls the
                // same values every time; for a 10-letter prefab with two rows the seed is 10 *
                // 7919 + 2 = 79192.
                var rng = new System.Random(prefab.Length * 7919 + rows.Length);
                foreach (string spec in rows)
                {
                    // A spec without '@' gives a single part and takes the best tier; an unknown
                    // tier name makes Tier return a value that lands the row in the refused list.
                    string[] parts = spec.Split('@');
                    LootCatalog.AffixDef def = LootCatalog.Find(parts[0]);
                    LootCatalog.TierDef tier = def == null ? null
                        : parts.Length > 1 ? def.Tier(parts[1]) : BestTier(def);
                    GearEnvelope e = def != null && tier != null ? LootRoller.Enchant(item, def, tier, rng, out _) : null;
                    if (e == null) { refused.Add(spec); continue; }
                    e.Write(item);
                    // The cached affix view is dropped after each write so the next row's Enchant
                    // sees the rows already stamped.
                    ItemAffixes.Invalidate(item);
                    stamped.Add(parts[0] + "@" + tier.Id);
                }
            }
            Identify.Birth(item);
            item.m_customData.Remove("pt.unid"); // a staff kit, like a devkit, hands out what it names, found and marked
            bool inHands = DevKits.Put(p, item);
            return $"{prefab} x{item.m_stack}" + (rarity != ItemRarity.Common ? " " + rarity : "")
                + (stamped.Count > 0 ? " [" + string.Join(", ", stamped) + "]" : "")
                + (refused.Count > 0 ? " not applied: " + string.Join(", ", refused) : "")
                + (inHands ? "" : " (on the ground)");
        }

        // The rank a controlled test stamps when it names no tier: the deepest value tier the affix defines,
        // so a row is capped legitimately instead of carrying a stamped rank away from the bands it was rolled with.
        public static LootCatalog.TierDef BestTier(LootCatalog.AffixDef d)
        {
            if (d == null) return null;
            // Special tiers and reserved tier ids are skipped; the largest absolute Max wins, so a
            // negative-valued affix still picks its strongest band. An affix with no eligible tier
            // gives null.
            return d.Tiers.Where(t => !t.Special && !TierNames.Reserved(t.Id))
                .OrderByDescending(t => Mathf.Abs(t.Max)).FirstOrDefault();
        }

        // Mark tree nodes allocated by id, name or category (or by the extra test), refunding a point for each one taken,
        // so setting up a kit leaves the player's points as they were.
        public static string Nodes(Player p, IEnumerable<string> idsNamesOrCategories, Func<Node, bool> also = null)
        {
            Progress pr = Progress.Current;
            if (pr == null) return "no tree progress";
            var want = new HashSet<string>(idsNamesOrCategories ?? new string[0], StringComparer.OrdinalIgnoreCase);
            // Empty nodes are skipped unless they are sockets, so a name or category shared with
            // filler nodes never allocates them.
            var taken = Tree.Nodes.Values.Where(n => (!n.Empty || n.Size == NodeSize.Socket)
                && (want.Contains(n.Id) || (n.Name != null && want.Contains(n.Name))
                    || (n.Category != null && want.Contains(n.Category)) || (also != null && also(n)))).ToList();
            int freed = 0;
            foreach (var n in taken)
            {
                // Every newly allocated node adds one bonus point, so the spendable total stays as
                // it was; nodes already held add nothing, and asking twice is harmless.
                if (!pr.Allocated.Contains(n.Id)) { pr.Allocated.Add(n.Id); pr.BonusPoints++; freed++; }
            }
            // The change hook only runs when something was actually allocated.
            if (freed > 0) pr.AfterChange();
            // Report what the tree refused too, so a caller stranded on the root is not told all is well.
            var found = new HashSet<string>(taken.SelectMany(n => new[] { n.Id, n.Name, n.Category })
                .Where(x => x != null), StringComparer.OrdinalIgnoreCase);
            // A wanted string counts as found when it matches any taken node's id, name or
            // category, compared without case.
            var missing = want.Where(w => !found.Contains(w)).ToList();
            return $"nodes: {freed} taken, {taken.Count - freed} already held"
                + (missing.Count > 0 ? ", not in this tree: " + string.Join(", ", missing) : "");
        }

        // Where a creature should stand: on the solid surface there when it is near the player's height (or when there is
        // no ground height), otherwise on the ground, and at the player's own height when neither is known.
        public static float CreatureGround(Vector3 at)
        {
            Player local = Player.m_localPlayer;
            // With no local player, the spot's own height stands in for the player's height.
            float playerY = local != null ? local.transform.position.y : at.y;
            ZoneSystem z = ZoneSystem.instance;
            if (z == null) return at.y;
            float groundY, surfaceY;
            bool walkable = z.GetGroundHeight(at, out groundY);
            // The 1.5 m band keeps a creature next to the player on a roof or deck instead of
            // dropping it to the terrain below; beyond it the terrain height wins.
            if (z.GetSolidHeight(at, out surfaceY, 1000) && (!walkable || Mathf.Abs(surfaceY - playerY) < 1.5f)) return surfaceY;
            return walkable ? groundY : playerY;
        }

        // Bring a creature (or a few) in front of the player, in the open, for controlled fights and drop tests.
        // A rarity other than common is given to each one through CreatureRarity.Give.
        public static string Targets(Player p, string prefab, int count, float distance, ItemRarity rarity = ItemRarity.Common)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (p == null || go == null) return "no creature " + prefab;
            Vector3 fwd = p.transform.forward;
            fwd.y = 0f;
            // A player looking straight up or down has almost no horizontal facing; world forward
            // is used then so normalizing never divides by near zero.
            fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
            int made = 0;
            for (int i = 0; i < count; i++)
            {
                // Creatures fan out 12 degrees apart around the facing; with count 3 the angles
                // are -12, 0 and 12, and with count 1 just 0.
                float spread = (i - (count - 1) * 0.5f) * 12f;
                Vector3 dir = Quaternion.Euler(0f, spread, 0f) * fwd;
                Vector3 pos = p.transform.position + dir * distance;
                // The 0.2 m lift keeps a spawn from starting inside the ground.
                pos.y = CreatureGround(pos) + 0.2f;
                // Each creature is turned to face back toward the player.
                var go2 = UnityEngine.Object.Instantiate(go, pos, Quaternion.LookRotation(-dir));
                var c = go2.GetComponent<Character>();
                // Only spawned creatures are counted; a non-creature object is still left in the
                // world.
                if (c == null) continue; // the spawned object was not a creature - there is nothing to boost
                if (rarity != ItemRarity.Common) CreatureRarity.Give(c, rarity);
                made++;
            }
            return $"{made} {prefab}" + (rarity != ItemRarity.Common ? " (" + rarity + ")" : "") + $" at {distance:0} m";
        }

        // Flat ground ahead of the player for kit spawns, tried at several distances and only above the water line;
        // null when none is found.
        public static Vector3? GroundAhead(Player p, float radius)
        {
            Vector3 f = p.transform.forward;
            f.y = 0f;
            f = f.sqrMagnitude < 0.01f ? Vector3.forward : f.normalized;
            var rng = new System.Random(Environment.TickCount);
            float water = ZoneSystem.instance.m_waterLevel;
            // Mid distances are tried first; 12 m is the last resort, closer to the player.
            var distances = new float[] { 16f, 24f, 32f, 12f };
            foreach (float d in distances)
            {
                Vector3? g = Encounter.Ground(p.transform.position + f * d, radius, radius, 30, rng);
                // Spots less than half a metre above the water level are rejected, for the probe
                // and for the fallback alike.
                if (g.HasValue && g.Value.y > water + 0.5f) return g;
            }
            // When the probe finds no spot, the plain ground height at the same distances is the fallback.
            foreach (float d in distances)
            {
                Vector3 at = p.transform.position + f * d;
                if (ZoneSystem.instance.GetGroundHeight(at, out float y) && y > water + 0.5f)
                {
                    at.y = y;
                    return at;
                }
            }
            return null;
        }

        // Build a crafting/utility station in front of the player, for the runs of exercising unlearned recipes.
        public static string Station(Player p, string prefab, float distance = 2.5f)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (p == null || go == null) return "no station " + prefab;
            var nearby = new List<Piece>();
            Piece.GetAllPiecesInRadius(p.transform.position, 6f, nearby);
            // Only one station of the same prefab within 6 m; asking again reports it instead of
            // stacking a duplicate.
            if (nearby.Exists(x => x != null && Utils.GetPrefabName(x.gameObject) == prefab)) return prefab + " already here";
            Vector3 fwd = p.transform.forward;
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
            Vector3 pos = p.transform.position + fwd * distance;
            pos.y = CreatureGround(pos); // no free gravity, so the bench meets the floor rather than waiting for one to act
            var go2 = UnityEngine.Object.Instantiate(go, pos, Quaternion.LookRotation(-fwd));
            // Setting the creator ties the placed piece to this player.
            go2.GetComponent<Piece>()?.SetCreator(p.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            return prefab + $" placed {distance:0.#} m in front";
        }

        public static string Teleport(Player p, Vector3 at, Quaternion facing)
        {
            if (p == null) return "no character";
            // The flag passed as true asks the game to treat this as a distant teleport.
            p.TeleportTo(at, facing, true);
            return $"teleported to {at.x:0}, {at.y:0}, {at.z:0}";
        }
    }
}
