/*
 * Builds a seeded hall map with two secret rooms, then checks them from inside a running game.
 * HmSecretStep clears the player, turns on god mode and moves them to the arena. It then runs the
 * requested sub-tests in a fixed order: board, then run, crumbs and repair, then veins. Its
 * finally block always resets the tunables, returns a player stranded high up, cleans up the test
 * maps and dev affixes, and prints the problem count kept in acBad. HmSecretVeins enters each
 * secret room, checks its state, the messages heard and its rocks, and mines one azurite vein by
 * striking its hit areas directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine;
using UnityEngine.UI;
using Font = UnityEngine.Font;
using PassiveTree.Encounters.HallMaps;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Runs the secret room tests (board, run with crumbs and repair, veins),
        /// picked by the parts named in <paramref name="only"/>, split on '+' or ','.
        /// </summary>
        private static IEnumerator HmSecretStep(Player p, string only)
        {
            ErrStart();
            acBad = 0;
            // A null or empty only gives an empty set, so Want accepts every part; "run+veins"
            // gives {"run","veins"}, which skips the board test.
            var parts = new HashSet<string>((only ?? "").Split(new[] { '+', ',' }, StringSplitOptions.RemoveEmptyEntries));
            bool Want(string s) => parts.Count == 0 || parts.Contains(s);
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            HmPurgeMine(p);
            // The player is read again after the arena move, and the sub-tests below read
            // Player.m_localPlayer again rather than reuse an older reference.
            p = Player.m_localPlayer;
            Tunables.TestSet("hmap.view", 10000f);
            try
            {
                if (Want("board")) yield return HmSecretBoard(p);
                if (Want("run") || Want("crumbs") || Want("repair"))
                    yield return HmSecretRun(Player.m_localPlayer, Want);
                if (Want("veins")) yield return HmSecretVeins(Player.m_localPlayer);
            }
            finally
            {
                // Setting each key to null clears its test value, whether or not the chosen
                // sub-tests changed it.
                foreach (var e in new[] { "hmap.view", "hmap.secret.chance", "hmap.secret.more", "hmap.secret.dungeon",
                    "hmap.secret.goblins.escape" })
                    Tunables.TestSet(e, null);
                var g = Player.m_localPlayer;
                // A player above 3000 m is taken back to one metre above the arena, but only when
                // an arena position is known.
                if (g != null && arena.HasValue && g.transform.position.y > 3000f)
                    g.TeleportTo(arena.Value + Vector3.up, Quaternion.identity, true);
                HmCleanup();
                Progress.DevAffixes.Clear(); Progress.DevAffixesChanged();
                Line("  hmapsecret: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
        }

        /// <summary>
        /// A map with an Azurite Grotto and a Hidden Lode: the grotto opens without a fight
        /// and holds azurite veins on its floor, one of which is mined out with the rune
        /// chisel; the lode holds the other ores.
        /// </summary>
        private static IEnumerator HmSecretVeins(Player p)
        {
            Line("  -- veins");
            var m = Encounters.HallMaps.HallMapDemo.Make(Encounters.Halls.Theme.Forest, 97);
            // The two-argument HmSecretTo calls later look these rooms up at the same cells, 1,1
            // and 3,1.
            HmSecretTo(1, 1, "azurite"); HmSecretTo(3, 1, "lode");
            hmTestMaps.Add(m.Id);
            var l = HmLaunch(m, p.GetPlayerID());
            Ac(l.ok, "launched: " + l.why);
            if (!l.ok) yield break;
            HallMapRun run = null;
            yield return HmEnterLobby(p, m, r => run = r);
            if (run == null) { Ac(false, "no lobby"); yield break; }
            // Waits up to 60 s until the run has moved past the start room.
            yield return Until(() => run != null && run.CurrentCell != null && run.CurrentCell.Kind != RoomType.Start, 60f);

            HallMapUI.Heard.Clear();
            // Heard is emptied first, so the check below sees only messages raised by this entry;
            // the player is placed at z −11 and then at z −10 relative to the room, one second
            // apart.
            var az = HmSecretTo(1, 1); HmAt(az, new Vector3(0, 0, -11f)); yield return W(1f);
            HmAt(az, new Vector3(0, 0, -10f));
            var want = Mathf.RoundToInt(HallMapKnobs.K("hmap.secret.azurite.count"));
            yield return Until(() => HmOpen(az) && HmSecretVeinsOf(az).Count >= want, GbClear);
            var veins = HmSecretVeinsOf(az);
            var mine = veins.Where(x => RuneVein.IsAzurite(x)).ToList();
            Ac(run.CellState(az.Index) == (int)RoomState.Cleared && HallMapUI.Heard.Contains("secret:azurite"),
                $"the Azurite Grotto opens on entering, no fight (state {run.CellState(az.Index)}), " +
                "heard «" + string.Join(",", HallMapUI.Heard) + "»");
            // Integer division sets the bar: a wanted count of 8 needs 8*3/4 = 6 veins. Each vein
            // must also have a valid network view whose prefab hash matches PT_AzuriteVein.
            Ac(mine.Count >= want * 3 / 4 && mine.All(x => x.m_nview!=null&&x.m_nview.IsValid()&&x.m_nview.GetZDO().GetPrefab()==StringExtensionMethods.GetStableHashCode("PT_AzuriteVein")),
                $"it holds {mine.Count} azurite veins of {want} ({veins.Count} rocks in the room in all)");
            yield return W(25f);
            // Only the first six distinct heights are listed.
            Ac(mine.All(x => MapGroundRun(x.transform.position) != null),
                "they stand on its floor: heights " + string.Join(" ", mine.Where(x => x != null).Select(HmRelFt).Distinct().Take(6)));
            // Starts at 99, so with fewer than two veins the line reports 99.0 m.
            var d = 99f;
            foreach (var a in mine) foreach (var b in mine) if (a != b) d = Mathf.Min(d, Vector3.Distance(a.transform.position, b.transform.position));
            Line($"    nearest two veins {d:0.0} m apart");

            // One vein is mined out with the rune chisel.
            if (mine.Count > 0)
            {
                var me = Player.m_localPlayer;
                var pick = Give(me, "PT_MagicChisel");
                yield return Wield(me, pick);
                var rock = mine.OrderBy(x => Vector3.Distance(x.transform.position,
                    me.transform.position)).First();
                var rgo = rock.gameObject; var at = rock.transform.position;
                // Stands the player 2 m from the nearest vein, on their own side of it and 0.2 m
                // up.
                Move(me, at + (me.transform.position - at).normalized * 2f + Vector3.up * .2f);
                yield return W(1f);
                var ore = ObjectDB.instance.GetItemPrefab("PT_Azurite")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? "?";
                // Baseline count taken by item name, so picked counts only the azurite this mining
                // adds.
                var a0 = me.GetInventory().CountItems(ore, -1, true);
                var n = 0;
                // Each pass strikes the highest hit area that is still alive, using pickaxe damage
                // 1 and tool tier 0, then waits 0.08 s. The loop ends when the rock object is
                // destroyed, when no hit area is left alive, or after 200 strikes.
                for (; rgo != null && n < 200; n++)
                {
                    MineRock5.HitArea ha = null; var hh = float.MinValue;
                    foreach (var h in rock.m_hitAreas) if (h != null && h.m_health > 0 && h.m_collider != null)
                            if (h.m_collider.bounds.center.y > hh) { hh = h.m_collider.bounds.center.y; ha = h; }
                    if (ha == null) break;
                    HitData hit = new HitData { m_point = ha.m_collider.bounds.center, m_hitCollider = ha.m_collider, m_toolTier = 0 };
                    hit.m_damage.m_pickaxe = 1f;
                    hit.SetAttacker(me);
                    HeldStrike.Hand(rock, hit, me);
                    yield return W(.08f);
                }
                yield return W(.8f);
                // Azurite lying within 8 m of where the vein stood is added to what was picked up;
                // the test passes only if the rock is gone and some ore came out.
                int floor = 0;
                foreach (var it in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    if (it != null && it.m_itemData?.m_dropPrefab?.name == "PT_Azurite" && Vector3.Distance(it.transform.position, at) < 8f)
                        floor += it.m_itemData.m_stack;
                int picked = me.GetInventory().CountItems(ore, -1, true) - a0;
                Ac(rgo == null && floor + picked > 0, $"a vein mined with the rune chisel: {n} strikes, gone {(rgo == null)}, azurite {floor} on the floor + {picked} picked up");
            }
            // The lode: no azurite there, the other ores instead.
            const int lr = 3, lc = 1;
            var lode = HmSecretTo(lr, lc);
            HmAt(lode, new Vector3(0, 0, -11f)); yield return W(1f);
            HmAt(lode, new Vector3(0, 0, -10f));
            // The lode has to show at least four rocks before the 25 s settle that comes next.
            yield return Until(() => HmOpen(lode) && HmSecretVeinsOf(lode).Count >= 4, GbClear);
            yield return W(25f);
            var lv = HmLodeVeinsOf(lode);
            // Passes only with at least four lode veins, none carrying an AzuriteMark, and every
            // one of another ore kind.
            Ac(lv.Count >= 4 && !lv.Any(x => x.GetComponent<AzuriteMark>() != null) && lv.All(x => RuneVein.IsOther(x)),
                $"the Hidden Lode keeps its unusual ores on its floor: {lv.Count} veins, kinds {string.Join(AgComma, lv.Select(VeinKind).Distinct())}");
        }
    }
}
