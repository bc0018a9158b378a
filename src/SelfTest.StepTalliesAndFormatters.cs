using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Failure tallies of the steps that count on their own.
        static int blBad, fbad, agonyBad, b1027aBad, c1027Bad, defBad, fxBad, qbad, rsBad;
        // The step the host restarts into (HmRestartHost).
        static int rsPhase;

        // The watched target of the outgoing-hit hook (AscOutgoing) and the table the anvil steps share.
        static Character ascTarget;
        static CraftingStation anTable;
        // The armour mark of the wall hit (C1027Plain).
        static float c1027WallMark;

        // Counters the patches and probes fill while a step has them on.
        static int p69Logs, p69Font, p69Attach, popupProbes, hoverClassReads, f18Shots, p20Have, p20Req, p20Tip,
            p33Parries, p33Staggers, p33Thorns, pfPickups, rbEvades, rbGlances, rbRolls, lumDark, lumHot, apiRuns, apiMaulRuns,
            s18Blocks, s18Hits, smSpawnCalls, smSpawnStack, techHold, techPress;
        static double p20UpdMs, pfPickupMs;
        static float spMax, lightningLost, bellStaggerPeak, apiLastDamage, lastShare, lastBase, raRay, s18HitDamage, t1232Yaw;
        static HitData.DamageTypes apiTaken;
        static bool tcOn, f18Hold, fakeChestMod, fixUiForced, fxMoving, gear1116Mult, bugs1023bTakeClick, mkAlt, p33Hold, p69On,
            padOn, r22Rec, rsAlt, rsHold, rsPress, apiTriggered, s18Alt, s18Block, s18ParryOnTrigger, s18Triggered, targetReady;
        static Vector3 tcPointer, lumLast;
        static int camMask;
        static GameObject fqHolder;
        static string lastMessage;

        // The bell, the stand-in attacker and the watched targets of the combat probes.
        static Character bellWatch, lastMob, s18Attacker, s18Target, slam533Target;
        static string slam533Delivery;
        static Smelter smWatch;
        static string smProduct;
        static Harmony smRaise, skillPin;

        // The swing hit point of t17 and the blast watch of t27.
        static bool t17Met, t27BombSeen;
        static string t17Msg, t27BlastName;
        static Vector3 t17Point, t27BombPos;
        static Character t17Target, t27Target;

        // The network and gate state of the hall-map steps.
        static int hmNetNext;
        static long hmNetPeer, hmNetPid;
        static Vector3 hmNetAt;
        static ZRoutedRpc hmNetRegistered;
        static bool hmNetWipeHostFirst, hmGateWas;
        static string hmGateOpen, hmBuildArg, hmLookDirName;
        static float hmShowT0;

        // The fire a blast dealt to the watched beast, the object the hover prefix returns, and the throw before UpdateTeleport.
        static Character blastOn;
        static float blastFire;
        static GameObject fakeHover;
        static bool t1630Throw;

        /// A check line counted into the caller's own tally.
        static void Ok(bool ok, string text, ref int bad)
        {
            if (!ok) bad++;
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        /// A drop table as name:min:max:chance:levelMultiplier joined by ';', so two tables compare equal only
        /// with the same entries in the same order.
        static string DropTableSig(CharacterDrop cd)
            => string.Join(";", cd.m_drops.Select(d => $"{d.m_prefab.name}:{d.m_amountMin}:{d.m_amountMax}:{d.m_chance}:{d.m_levelMultiplier}"));

        /// The creature's maximum health as it stands now.
        static float MaxHp(Character c) => c.GetMaxHealth();

        /// The count of each rarity, rarest last, for a report line.
        static string fye(Dictionary<ItemRarity, int> rarities)
            => string.Join(", ", rarities.OrderBy(kv => kv.Key).Select(kv => kv.Key + " " + kv.Value).ToArray());

        /// A float property of the material, or "-" when its shader has none.
        static string Gad(string prop, ref Material m) => m.HasProperty(prop) ? m.GetFloat(prop).ToString("0.##") : "-";

        /// Frame times in milliseconds as their mean and worst.
        static string iwv(List<float> ms)
            => ms.Count == 0 ? "no frames" : string.Format("{0:0.0} ms a frame, worst {1:0.0} ms", ms.Average(), ms.Max());

        /// An icon by its texture's name and size.
        static string jhu(Sprite icon)
            => icon == null ? "none" : icon.texture.name + " " + icon.texture.width + "x" + icon.texture.height;

        /// Nothing solid stands in the 4 m lane from the point along dir, at chest height.
        static bool HasLineOfSight(Vector3 from, Vector3 dir)
            => !Physics.Raycast(from + Vector3.up * ArenaFlat, dir.normalized, 4f,
                LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"), QueryTriggerInteraction.Ignore);

        /// The LOD group sizes under the object, which decide how long it keeps its detailed levels.
        static string ZDoSize(GameObject go)
            => "lod size " + string.Join("/", go.GetComponentsInChildren<LODGroup>(true).Select(g => g.size.ToString("0.##")).ToArray());

        /// How many hall rooms a tally of rolled prefabs holds.
        static int CountN(Dictionary<string, int> tally)
            => tally.Where(kv => PassiveTree.Encounters.HallMaps.HallMapDefs.Get(kv.Key) != null).Sum(kv => kv.Value);

        /// How many unique hall rooms a tally of rolled prefabs holds.
        static int iwb(Dictionary<string, int> tally)
            => tally.Where(kv => kv.Key.StartsWith("PT_HallRoomU_")).Sum(kv => kv.Value);

        /// One hall vault key of the tier (1 bronze, 2 silver, 3 gold) into the local player's bag.
        static void GiveHallKey(int tier)
            => Player.m_localPlayer.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(PassiveTree.Encounters.Halls.HallsKeys.Ids[tier - 1]), 1);

        /// True when the item description is refused with a reason; the reason, or what was made instead, goes into why.
        static bool AptCheck(List<string> why, Selnotix.Api.ItemSpec spec)
        {
            var made = Selnotix.Api.Loot.Make(spec, out var reason);
            why.Add(made == null ? reason ?? "(no reason)" : "made " + made.m_shared.m_name);
            return made == null && !string.IsNullOrEmpty(reason);
        }

        /// Every Halls mark off the map.
        static void ClearHallsPins() => PassiveTree.Encounters.Pins.Drop(PassiveTree.Encounters.Pins.Kind.Halls, null);

        /// How far on the ground the Halls mark of the gate key stands from the spot, or -1 when there is no mark.
        static float HallsPinOff(string key, Vector3 at)
            => PassiveTree.Encounters.Pins.Where(key, out var mark) ? Utils.DistanceXZ(mark, at) : -1f;

        /// A screen rectangle as its corner and size in pixels.
        static string Rr(Rect r) => string.Format("({0:0},{1:0} {2:0}x{3:0})", r.xMin, r.yMin, r.width, r.height);

        /// A check line counted into the caller's own tally, the tally first.
        static void T(ref int bad, bool ok, string s)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// n boss rolls at level 50 without the player's bonuses, each with its own id (the prefix and its number).
        static List<ItemDrop.ItemData> BossRolls(string idPrefix, int n)
            => Enumerable.Range(0, n).SelectMany(i => Selnotix.Api.Loot.Roll(new Selnotix.Api.LootRequest
                { Source = "boss", Level = 50, PlayerBonuses = false, Id = idPrefix + i })).ToList();

        /// How many of the prefab the items hold, stacks counted.
        static int PrefabCount(List<ItemDrop.ItemData> items, string prefab)
            => items.Where(i => i?.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        /// A roll as its items in order, each with its stack, so two rolls compare as text.
        static string RollText(List<ItemDrop.ItemData> items)
            => string.Join(",", items.Select(i => (i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name) + "x" + i.m_stack).ToArray());

        /// The name colour a player shows with the chosen role among the owned ones.
        static string geb(string chosen, string[] owned) => Badges.ColourOf(owned, chosen);

        /// A gem board as its open cells, gems, inputs and lit auras, without its revision and receipts, so two boards
        /// compare as text; "-" for none.
        static string BoardText(PassiveTree.Gems.BoardState b) => b == null ? "-" : string.Join("|", b.Serialize().Split('|').Skip(2).Take(4).ToArray());

        /// A named check with its detail, counted into the caller's own tally.
        static void Check(string what, bool ok, string detail, ref int bad)
        {
            if (!ok) bad++;
            Line("  " + what + ": " + detail + (ok ? "" : "  ! FAIL"));
        }

        /// True when nothing of the local player's body stands between the target and a view dist metres off along dir.
        static bool HandNotOccluding(Vector3 target, Vector3 dir, float dist)
        {
            var from = target + dir.normalized * dist;
            foreach (var hit in Physics.RaycastAll(from, -dir.normalized, dist * 0.9f))
                if (hit.collider != null && hit.collider.GetComponentInParent<Player>() == Player.m_localPlayer) return false;
            return true;
        }

        /// The experience the n-th craft level costs on its own, from the curve's running total.
        static double CraftLevelCost(int n) => CraftProgressionModel.Cost(n) - CraftProgressionModel.Cost(n - 1);

        /// The same cost by the curve's formula: Linear + Quadratic x (2n-1).
        static double ExpectedCraftLevelCost(int n) => CraftProgressionModel.Linear + CraftProgressionModel.Quadratic * (2 * n - 1);

        /// What the bag and the chest hold together, stacks summed per item.
        static Dictionary<string, int> ghf(Inventory bag, Inventory chest)
        {
            var all = new Dictionary<string, int>();
            foreach (var it in bag.GetAllItems().Concat(chest.GetAllItems()))
            {
                var key = it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name;
                all.TryGetValue(key, out var n);
                all[key] = n + it.m_stack;
            }
            return all;
        }

        /// "conserved" when both tallies hold the same items in the same numbers, else what changed.
        static string ghg(Dictionary<string, int> before, Dictionary<string, int> after)
        {
            var changed = before.Keys.Union(after.Keys).OrderBy(k => k)
                .Select(k => (k, a: before.TryGetValue(k, out var x) ? x : 0, b: after.TryGetValue(k, out var y) ? y : 0))
                .Where(t => t.a != t.b).Select(t => t.k + " " + t.a + " -> " + t.b).ToArray();
            return changed.Length == 0 ? "conserved" : string.Join(", ", changed);
        }

        /// The stacks the chest's saved record holds.
        static int ghh(Container chest)
        {
            var data = chest.m_nview.GetZDO().GetString(ZDOVars.s_items, "");
            if (string.IsNullOrEmpty(data)) return 0;
            var record = new Inventory("record", null, chest.m_width, chest.m_height);
            record.Load(new ZPackage(data));
            return record.GetAllItems().Sum(i => i.m_stack);
        }
    }
}
