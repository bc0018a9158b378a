/*
 * Runs live checks as coroutines on the local player: each step sets stat rows through Rows,
 * spawns items, creatures or a chest, waits frames or seconds, then logs pass or fail through Ac
 * and notes through Line. Bugs1129Step chains independent checks, and each one empties the rows
 * again when done so the next starts from no mods; it removes its chest and calls Clear at the
 * end. Helpers equip an item with a timeout, spawn a row of boars, face and freeze them, and
 * delete them. Screenshot helpers name files after ntBase, and Recorder saves scaled JPEG frames
 * while the static recOn flag keeps a second loop from starting. The mirror and blight steps move
 * the player to the arena, start a scene, then poll until it ends or a time cap runs out,
 * capturing frames to a folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using PassiveTree.RunicCraft;
using PassiveTree.Loot;
using PassiveTree.Encounters.Mirror;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Live checks: fortification's limit, Rested refreshing its whole clock, an oil record from another world,
        /// the wiki's knob text, Twin Fangs under Heavy Grip, the staves' block power by tier, the staff shield following
        /// increased rune shield, effect duration not stretching a timed effect, and the anvil paying from nearby chests.
        /// </summary>
        private static IEnumerator Bugs1129Step(Player p)
        {
            // With only a flat 22 fortification row, FortMax must be exactly 22 plus the tuned
            // limit; with no rows at all it must fall to zero, so the limit by itself is expected
            // to grant nothing.
            Rows(new Mod[] { new Mod(Stat.FortFlat, 22f, false) });
            float fortMax = NewResources.FortMax;
            float limit = Tunables.Of("fortification.limit");
            Ac(Mathf.Approximately(fortMax, 22f + limit), string.Format("t2418 limit rows only: FortMax {0:0.#} (expected {1:0.#})", fortMax, 22f + limit));
            Rows(Array.Empty<Mod>());
            Ac(NewResources.FortMax <= 0.001f, string.Format("no fortification source at all: FortMax {0:0.#} (expected 0)", NewResources.FortMax));

            // A value of 1 here is +100% buff duration. Rested is removed and then added fresh,
            // with a frame between each change so the status manager has applied it before the
            // clock is read.
            Rows(new Mod[] { new Mod(Stat.BuffDurationPct, 1f, false) });
            SEMan seman = p.GetSEMan();
            seman.RemoveStatusEffect(SEMan.s_statusEffectRested, true);
            yield return null;
            seman.AddStatusEffect(SEMan.s_statusEffectRested, true, 0, 0f, -1);
            yield return null;
            SE_Rested rested = seman.GetStatusEffect(SEMan.s_statusEffectRested) as SE_Rested;
            // A missing effect is read as -1, which makes the check below fail instead of
            // throwing.
            float fresh = rested != null ? rested.m_ttl : -1f;
            if (rested != null)
            {
                // Winds the elapsed time to one second before expiry, so re-adding Rested shows
                // whether a refresh restores the whole stretched clock or only the base one.
                rested.m_time = Mathf.Max(0f, rested.m_ttl - 1f);
                seman.AddStatusEffect(SEMan.s_statusEffectRested, true, 0, 0f, -1);
                yield return null;
            }
            rested = seman.GetStatusEffect(SEMan.s_statusEffectRested) as SE_Rested;
            float refreshed = rested != null ? rested.m_ttl : -1f;
            // Passes when the refreshed clock is within 1 s of the fresh one and the fresh clock
            // beats 1.5 times the unmodified length; for example a 300 s base at comfort 1 doubles
            // to 600 s, which clears 450 s.
            Ac(rested != null && fresh > 0f && Mathf.Abs(fresh - refreshed) < 1f
                && fresh > (rested.m_baseTTL + (p.GetComfortLevel() - 1) * rested.m_TTLPerComfortLevel) * 1.5f,
                string.Format("t2414 Rested: fresh {0:0} s, refreshed {1:0} s, base {2:0} s (+100% buff duration applies to both)",
                    fresh, refreshed, rested != null ? rested.m_baseTTL : 0f));
            Rows(Array.Empty<Mod>());

            ItemDrop.ItemData sword = Give(p, "SwordBronze");
            if (sword != null)
            {
                // The record is pipe-separated: oil prefab, expiry on the Oils clock (30000 s
                // ahead here), a world tag and a length in seconds. Oils.Left must answer about
                // 600 s from the last field and rewrite the record without the foreign tag.
                sword.m_customData["pt.oil"] = "PT_OilLightning|" + (Oils.Now + 30000d).ToString("0", CultureInfo.InvariantCulture) + "|otherworld|600";
                float left = Oils.Left(sword);
                string record = sword.m_customData["pt.oil"];
                Ac(left > 590f && left <= 600.5f && !record.Contains("otherworld"), string.Format("t2087 oil from another world: {0:0} s left (expected ~600), record now {1}", left, record));
                // A record holding only prefab and expiry, 100 s ahead, must still read as about
                // 100 s, within 2 s.
                sword.m_customData["pt.oil"] = "PT_OilLightning|" + (Oils.Now + 100d).ToString("0", CultureInfo.InvariantCulture);
                Ac(Mathf.Abs(Oils.Left(sword) - 100f) < 2f, string.Format("old two-field record still read: {0:0} s (expected 100)", Oils.Left(sword)));
                // Removes the record so the sword carries no oil into later checks.
                sword.m_customData.Remove("pt.oil");
            }
            else
            {
                Ac(false, "no weapon in the bag for the oil check");
            }

            // The placeholder must be replaced by the tuned value as text, compared as an exact
            // string.
            Ac(Wiki.Live("{endurance.blood-per-strength}") == "0.0575", "knob text: " + Wiki.Live("{endurance.blood-per-strength}") + " (expected 0.0575)");

            // With Heavy Grip and Twin Fangs both set, two battleaxes must count as a pair for
            // Berserker.AxePair.
            Rows(new Mod[] { new Mod(Stat.HeavyGrip, 1f, false), new Mod(Stat.TwinFangs, 1f, false) });
            ItemDrop.ItemData axeA = Give(p, "Battleaxe");
            ItemDrop.ItemData axeB = Give(p, "Battleaxe");
            Ac(axeA != null && axeB != null && Berserker.AxePair(axeA, axeB),
                string.Format("t2236 Twin Fangs pair of two battleaxes under Heavy Grip: {0} (class trees on: {1})",
                    axeA != null && axeB != null ? Berserker.AxePair(axeA, axeB).ToString() : "no axes", true));
            Rows(Array.Empty<Mod>());

            (string, float)[] staves =
            {
                ("PT_StaffSpark", 4f), ("PT_StaffBloodSeal", 4f), ("PT_StaffKindling", 4f), ("PT_StaffCinder", 12f),
                ("PT_StaffRot", 21f), ("PT_StaffRime", 30f), ("PT_StaffStorm", 39f)
            };
            // Collects each mismatch as prefab=power, or "none" when the prefab, its ItemDrop or
            // its shared data is absent; the pass message repeats the table's tiers.
            List<string> wrong = new List<string>();
            foreach ((string prefab, float expected) in staves)
            {
                ItemDrop.ItemData.SharedData shared = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                if (shared == null || !Mathf.Approximately(shared.m_blockPower, expected))
                    wrong.Add(prefab + "=" + (shared != null ? shared.m_blockPower.ToString("0") : "none"));
            }
            Ac(wrong.Count == 0, "t2401 staff block power by tier: " + (wrong.Count == 0 ? "4/4/4/12/21/30/39" : string.Join(", ", wrong)));

            // The first SE_Shield found in the ObjectDB serves as the staff shield being measured.
            SE_Shield shield = ObjectDB.instance.m_StatusEffects.OfType<SE_Shield>().FirstOrDefault();
            if (shield != null)
            {
                Rows(Array.Empty<Mod>());
                float incBefore = Progress.Current.Stats.Get(Stat.ShieldPct);
                AppliedWard.Measure(shield, p, 1, 0f, out float wardBefore, out float unused);
                Rows(new Mod[] { new Mod(Stat.ShieldPct, 1f, false) });
                float incAfter = Progress.Current.Stats.Get(Stat.ShieldPct);
                AppliedWard.Measure(shield, p, 1, 0f, out float wardAfter, out unused);
                // The ward must scale by the ratio of the two increase totals; for example 0
                // before and 1 after gives x2, and the ward must double within 0.01. The floor of
                // 0.01 keeps the divisor positive if the total drops to zero or below.
                float expectedRatio = (1f + incAfter) / Mathf.Max(0.01f, 1f + incBefore);
                // Requiring incAfter to exceed incBefore by more than 0.5 proves the +100% row
                // actually reached the stats before the ratio is compared.
                Ac(wardBefore > 0f && incAfter > incBefore + 0.5f && Mathf.Abs(wardAfter / wardBefore - expectedRatio) < 0.01f,
                    string.Format("t2217 staff shield follows increased rune shield: {0:0.#} (inc {1:0.###}) -> {2:0.#} (inc {3:0.###}), x{4:0.###} of expected x{5:0.###}",
                        wardBefore, incBefore, wardAfter, incAfter, wardAfter / Mathf.Max(0.01f, wardBefore), expectedRatio));
            }
            else
            {
                Ac(false, "no SE_Shield in the ObjectDB");
            }
            Rows(Array.Empty<Mod>());

            // Under +100% effect duration, a fresh Wet must keep the ObjectDB template's length
            // within 0.5 s; Wet is removed afterwards so it does not linger.
            Rows(new Mod[] { new Mod(Stat.EffectDurationPct, 1f, false) });
            SEMan sm = p.GetSEMan();
            sm.RemoveStatusEffect(SEMan.s_statusEffectWet, true);
            yield return null;
            sm.AddStatusEffect(SEMan.s_statusEffectWet, true, 0, 0f, -1);
            yield return null;
            StatusEffect wet = sm.GetStatusEffect(SEMan.s_statusEffectWet);
            StatusEffect wetBase = ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectWet);
            Ac(wet != null && wetBase != null && Mathf.Abs(wet.m_ttl - wetBase.m_ttl) < 0.5f,
                string.Format("t2415 wet under +100% effect duration: {0:0} s of base {1:0} (not stretched)",
                    wet != null ? wet.m_ttl : -1f, wetBase != null ? wetBase.m_ttl : -1f));
            sm.RemoveStatusEffect(SEMan.s_statusEffectWet, true);
            Rows(Array.Empty<Mod>());

            // The chest stands 2 m ahead of the player and gets a short wait before its Container
            // is read.
            GameObject chestGo = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), p.transform.position + p.transform.forward * 2f, Quaternion.identity);
            yield return W(0.5f);
            Container chest = chestGo.GetComponent<Container>();
            // If the spawned object has no Container, no dust is added and the box check below
            // fails.
            chest?.GetInventory().AddItem("PT_AzuriteDust", 40, 1, 0, 0L, "", false, false);
            Rows(Array.Empty<Mod>());
            // Each row change gets 1.2 s before InBoxes counts, once without and once with the
            // Nearby Chests node.
            yield return W(1.2f);
            int boxesWithout = Anvil.InBoxes("PT_AzuriteDust");
            Rows(new Mod[] { new Mod(Stat.CraftFromChests, 1f, false) });
            yield return W(1.2f);
            int boxesWith = Anvil.InBoxes("PT_AzuriteDust");
            // Without the node the count must be zero; with it at least 40, since a chest left
            // from an earlier run may add more.
            Ac(boxesWithout == 0 && !(boxesWith < 40), string.Format("t2405 anvil dust in boxes: without the node {0}, with Nearby Chests {1} (expected 0, 40+: a chest of an earlier run may still stand)", boxesWithout, boxesWith));

            Dictionary<string, long> spent = new Dictionary<string, long>();
            List<(string, int)> taken = new List<(string, int)>();
            // Anvil.Pay records the sources it would draw from into taken; StationStock.Pay then
            // removes them and must return a non-null result to count as taken.
            bool pay = Anvil.Pay(null, spent, p.GetInventory(), "PT_AzuriteDust", 25, taken);
            bool took = pay && StationStock.Pay(p, taken, StationStock.Near.None, null) != null;
            yield return W(1.2f);
            int boxesAfter = Anvil.InBoxes("PT_AzuriteDust");
            // The boxes must drop by exactly 25, so the whole price has to come from the chest.
            Ac(pay & took && boxesAfter == boxesWith - 25, string.Format("t2405 paid 25 dust from the box: pay {0}, took {1}, in boxes {2} -> {3} (expected -25)", pay, took, boxesWith, boxesAfter));

            // Ensure runs before Affixes is read so the catalog is filled.
            LootCatalog.Ensure();
            // First throws if no alloy has this id, which ends the coroutine there.
            AlloyDef ancestral = Defs.Alloys.First(x => x.Id == "PT_AlloyAncestral");
            // An endurance affix is any affix with a mod on either steadfast stat; all of them
            // must match the Ancestral Alloy.
            List<LootCatalog.AffixDef> endurance = LootCatalog.Affixes
                .Where(x => x.Mods != null && x.Mods.Any(m => m.Stat == Stat.SteadfastThresholdFlat || m.Stat == Stat.SteadfastReductionPct))
                .ToList();
            Ac(endurance.Count > 0 && endurance.All(ancestral.Matches), string.Format("Ancestral Alloy matches every endurance affix: {0} of {1}", endurance.Count(ancestral.Matches), endurance.Count));

            // Rollable means positive weight and at least one mod, leaving out unique, jewel and
            // map affixes.
            List<LootCatalog.AffixDef> rollable = LootCatalog.Affixes
                .Where(x => x.Weight > 0f && x.Mods != null && x.Mods.Count > 0 && !x.Id.StartsWith("unique.") && !x.Id.StartsWith("jewel.") && !x.Id.StartsWith("map."))
                .ToList();
            // Affixes no alloy matches are only reported as lines, never counted as a failure.
            List<LootCatalog.AffixDef> orphans = rollable.Where(x => !Defs.Alloys.Any(al => al.Matches(x))).ToList();
            // Counts each stat across orphan mods, most frequent first, as entries like "Name x3".
            List<string> orphanStats = orphans
                .SelectMany(x => x.Mods.Select(m => m.Stat.ToString()))
                .GroupBy(t => t)
                .OrderByDescending(g => g.Count())
                .Select(g => g.Key + " x" + g.Count())
                .ToList();
            Line(string.Format("  alloy coverage: {0} rollable affixes, {1} matched by no alloy; stats: {2}", rollable.Count, orphans.Count, string.Join(", ", orphanStats)));
            Line("  orphan ids: " + string.Join(" ", orphans.Select(x => x.Id)));
            Rows(Array.Empty<Mod>());

            // The chest is emptied first, then destroyed through ZNetScene when its network view
            // is valid, otherwise through Unity alone.
            if (chest != null)
            {
                chest.GetInventory().RemoveAll();
                if (chest.m_nview != null && chest.m_nview.IsValid())
                    ZNetScene.instance.Destroy(chestGo);
                else
                    UnityEngine.Object.Destroy(chestGo);
            }
            Rows(Array.Empty<Mod>());
            Clear(p);
        }

        /// <summary>
        /// Retries every frame for up to patience seconds of real time, trying EquipItem only while
        /// the player is neither attacking nor dodging; a true result ends the wait, and a line is
        /// logged if the item is still not equipped.
        /// </summary>
        private static IEnumerator Wield(Player p, ItemDrop.ItemData item, float patience = 4f)
        {
            if (p == null || item == null)
                yield break;
            float t0 = Time.realtimeSinceStartup;
            while (!p.IsItemEquiped(item) && Time.realtimeSinceStartup - t0 < patience)
            {
                if (!p.InAttack() && !p.InDodge() && p.EquipItem(item, true))
                    break;
                yield return null;
            }
            if (!p.IsItemEquiped(item))
                Line("  ! could not equip " + item.m_shared.m_name + " (in attack " + p.InAttack() + ", in dodge " + p.InDodge() + ")");
        }

        /// <summary>
        /// Spawns n boars facing the player in a row across its view. For n = 3 and spread 1.4 the
        /// side offsets are -1.4, 0 and 1.4 m, and odd indices stand 0.6 m further out, so
        /// distances run 3.2, 3.8, 3.2 m.
        /// </summary>
        private static List<Character> Boars(Player p, int n, float ahead = 3.2f, float spread = 1.4f)
        {
            List<Character> boars = new List<Character>();
            GameObject prefab = ZNetScene.instance.GetPrefab("Boar");
            for (int i = 0; i < n; i++)
            {
                Vector3 pos = p.transform.position
                    + p.transform.forward * (ahead + i % 2 * 0.6f)
                    + p.transform.right * (i - (n - 1) * 0.5f) * spread;
                Character boar = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(-p.transform.forward)).GetComponent<Character>();
                boars.Add(boar);
            }
            return boars;
        }

        /// <summary>
        /// Turns the player toward the target on the horizontal plane only; a target closer than
        /// 0.1 m is skipped because its direction is not usable.
        /// </summary>
        private static void Face(Player p, Character c, bool say = true)
        {
            if (c == null)
                return;
            Vector3 toTarget = c.transform.position - p.transform.position;
            toTarget.y = 0f;
            if (toTarget.sqrMagnitude < 0.01f)
                return;
            p.transform.rotation = Quaternion.LookRotation(toTarget);
            p.m_lookDir = toTarget.normalized;
            p.SetLookDir(toTarget.normalized, 0f);
            if (say)
                Line("  target at " + toTarget.magnitude.ToString("0.0") + " m");
        }

        /// <summary>
        /// Creatures without a MonsterAI, and null entries, are passed over.
        /// </summary>
        private static void CalmAi(List<Character> list)
        {
            foreach (Character c in list)
            {
                MonsterAI ai = c != null ? c.GetComponent<MonsterAI>() : null;
                if (ai != null)
                {
                    ai.SetHuntPlayer(false);
                    ai.m_fleeIfLowHealth = 0f;
                }
            }
        }

        /// <summary>
        /// Destroys through ZNetScene; null entries are skipped.
        /// </summary>
        private static void Gone(List<Character> list)
        {
            foreach (Character c in list)
            {
                if (c != null)
                    ZNetScene.instance.Destroy(c.gameObject);
            }
        }

        /// <summary>
        /// Waits delay seconds of real time before capturing, then 0.15 s more so the capture lands
        /// before the caller moves on.
        /// </summary>
        private static IEnumerator Shot(string name, float delay = 0.25f)
        {
            yield return new WaitForSecondsRealtime(delay);
            ScreenCapture.CaptureScreenshot(ntBase + "-" + name + ".png");
            yield return new WaitForSecondsRealtime(0.15f);
        }

        private static IEnumerator MirrorLookStep(Player p)
        {
            // Frames go to the folder named in POV_MIRROR_SHOTS when set, otherwise to a folder
            // under the temp path.
            string dir = Environment.GetEnvironmentVariable("POV_MIRROR_SHOTS");
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(Path.GetTempPath(), "pov-mirror-show");
            yield return ToArena(p);
            p.SetHealth(p.GetMaxHealth());
            Line("  " + MirrorCommand.Run(p, new[] { "show", "shots:" + dir }));
            float t0 = Time.time;
            yield return new WaitForSeconds(2f);
            // Polls once a second until the show's object is gone, giving up after 400 s; the
            // check below fails if it still stands.
            while (GameObject.Find("PoV_MirrorDevShow") != null && Time.time - t0 < 400f)
                yield return new WaitForSeconds(1f);
            Ac(GameObject.Find("PoV_MirrorDevShow") == null, string.Format("the show ran to its end in {0:0} s; frames in {1}", Time.time - t0, dir));
            // If the mirror room is still active, the player crosses back through the passage of
            // the nearest glass.
            if (MirrorRoom.Active != null)
            {
                MirrorGlass glass = MirrorGlass.Nearest(p.transform.position);
                MirrorPassage passage = glass != null ? glass.GetComponent<MirrorPassage>() : null;
                if (passage != null)
                    passage.Cross(p);
                yield return new WaitForSeconds(2f);
            }
        }

        /// <summary>
        /// Runs the looks command like MirrorLookStep, but waits for its own scene object and gives
        /// up after 120 s.
        /// </summary>
        private static IEnumerator MirrorLooksStep(Player p)
        {
            string dir = Environment.GetEnvironmentVariable("POV_MIRROR_SHOTS");
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(Path.GetTempPath(), "pov-mirror-looks");
            yield return ToArena(p);
            p.SetHealth(p.GetMaxHealth());
            Line("  " + MirrorCommand.Run(p, new[] { "looks:" + dir }));
            float t0 = Time.time;
            yield return new WaitForSeconds(2f);
            while (GameObject.Find("PoV_MirrorDevLooks") != null && Time.time - t0 < 120f)
                yield return new WaitForSeconds(1f);
            Ac(GameObject.Find("PoV_MirrorDevLooks") == null, string.Format("every look framed in {0:0} s; frames in {1}", Time.time - t0, dir));
            if (MirrorRoom.Active != null)
            {
                MirrorGlass glass = MirrorGlass.Nearest(p.transform.position);
                MirrorPassage passage = glass != null ? glass.GetComponent<MirrorPassage>() : null;
                if (passage != null)
                    passage.Cross(p);
                yield return new WaitForSeconds(2f);
            }
        }

        /// <summary>
        /// Captures a numbered frame every 12 s while the film runs, up to 480 s, then checks that
        /// the film stopped and the interface came back.
        /// </summary>
        private static IEnumerator MirrorFilmStep(Player p)
        {
            string dir = Environment.GetEnvironmentVariable("POV_MIRROR_SHOTS");
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(Path.GetTempPath(), "pov-mirror-film");
            Directory.CreateDirectory(dir);
            yield return ToArena(p);
            Line("  " + MirrorCommand.Run(p, new[] { "film" }));
            float t0 = Time.time;
            int frames = 0;
            while (MirrorFilm.On && Time.time - t0 < 480f)
            {
                yield return new WaitForSeconds(12f);
                ScreenCapture.CaptureScreenshot(Path.Combine(dir, string.Format("film-{0:00}.png", frames++)));
            }
            Ac(!MirrorFilm.On, string.Format("the film played to its end in {0:0} s; {1} frames in {2}", Time.time - t0, frames, dir));
            Ac(!Hud.IsUserHidden(), "the interface is back after it");
        }

        /// <summary>
        /// Clears Blight Mist within 1500 m of the player, waits 2 s, then checks that no zone
        /// remains at the player's spot.
        /// </summary>
        private static IEnumerator ClearMistStep(Player p)
        {
            yield return ToArena(p);
            int removed = CorruptZones.Clear(p.transform.position, 1500f);
            yield return new WaitForSeconds(2f);
            Ac(CorruptZones.At(p.transform.position) == null, string.Format("no Blight Mist at the arena ({0} removed within 1500 m)", removed));
        }

        /// <summary>
        /// Captures a frame every 10 s during the altar film, up to 150 s; the film must end on its
        /// own after more than 60 s, and ghost mode and the interface must be off and back.
        /// </summary>
        private static IEnumerator BlightFilmStep(Player p)
        {
            string dir = Path.Combine(Path.GetTempPath(), "pov-blight-film");
            Directory.CreateDirectory(dir);
            yield return ToArena(p);
            Line("  " + MirrorFilm.BeginBlight(p));
            float t0 = Time.time;
            int frames = 0;
            while (MirrorFilm.On && Time.time - t0 < 150f)
            {
                yield return new WaitForSeconds(10f);
                ScreenCapture.CaptureScreenshot(Path.Combine(dir, string.Format("blight-{0:00}.png", frames++)));
            }
            Ac(!MirrorFilm.On && Time.time - t0 > 60f, string.Format("the altar's film played {0:0} s; {1} frames in {2}", Time.time - t0, frames, dir));
            Ac(!p.InGhostMode() && !Hud.IsUserHidden(), "ghost and interface back after it");
        }
    }
}
