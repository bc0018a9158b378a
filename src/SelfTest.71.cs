/*
 * Runs the in-game checks as Unity coroutines, each step spawning objects near the character,
 * waiting in real time, logging what it finds through Line and taking screenshots before
 * destroying what it made. NewTry splits the argument into class names and runs each one through
 * Safe around ClassClean, resetting the inventory and camera between classes and writing the
 * report to Out after each one. Safe advances a step by hand so that an exception or a lost
 * character ends only that step, and it resets shared flags before and after the step. ClassClean
 * snapshots the character's tree, runs the scenario on a tree cut back to its root, and puts the
 * snapshot back in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;
using PassiveTree.Gems;
using PassiveTree.Encounters.Mirror;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // The Mirror event started through its dev command at the test arena; the step waits for the event's
        // object to go (at most 330 s)
        private static IEnumerator MirrorEventStep(Player p, bool die)
        {
            // An unset or empty POV_MIRROR_SHOTS falls back to a pov-mirror-event folder under the
            // temp path, and the folder is passed to the command after the colon.
            string dir = Environment.GetEnvironmentVariable("POV_MIRROR_SHOTS");
            if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Path.GetTempPath(), "pov-mirror-event");
            yield return ToArena(p);
            // The die flag only switches the command prefix, eventdie: against event:, while the
            // folder stays the same.
            Line("  " + MirrorCommand.Run(p, new[] { (die ? "eventdie:" : "event:") + dir }));
            float t0 = Time.time;
            // This wait comes before the polling, so an event object that is not present yet
            // cannot end the loop at once.
            yield return new WaitForSeconds(2f);
            while (GameObject.Find("PoV_MirrorDevEvent") != null && Time.time - t0 < 330f) yield return new WaitForSeconds(1f);
            // The elapsed time counts from t0 and includes the first 2 s; if the loop stopped at
            // the 330 s limit, the object is still found and the check gets false.
            Ac(GameObject.Find("PoV_MirrorDevEvent") == null, $"the event's own run ended in {Time.time - t0:0} s (its lines are in the log, [Mirror] event:)");
        }

        // The common shell of a step: an exception or a gone character ends the step, not the rest of the run
        private static IEnumerator Safe(string name, IEnumerator body)
        {
            Line("== " + name);
            // flags a failed step may leave on are reset before the step and after it
            PassiveTree.Gems.GemGrants.RowsAlone = false;
            PassiveTree.Gems.GemPlayer.CombatLockOff = false;
            // The body is advanced by hand rather than yielded whole, because C# allows no yield
            // return inside a try that has a catch, and the catch has to wrap MoveNext.
            while (true)
            {
                // This is checked before every advance, so a death between two yields stops the
                // body before any more of it runs.
                if (CharacterGone) { Line("  ! " + name + ": the character is gone (dead or respawning) - step aborted"); break; }
                object cur;
                // Current is read inside the try and yielded outside it; Unity runs a yielded
                // IEnumerator as a nested coroutine.
                try { if (!body.MoveNext()) break; cur = body.Current; }
                catch (Exception e) { Line("  ! " + name + ": " + e.GetType().Name + ": " + e.Message + " @ " + ((e.StackTrace ?? "").Split('\n')[0].Trim())); UnityEngine.Debug.LogException(e); break; }
                yield return cur;
            }
            // Disposing an iterator stopped partway runs its pending finally blocks, so an aborted
            // ClassClean still puts the character's tree back.
            try { (body as IDisposable)?.Dispose(); } catch (Exception e) { Line("  ! " + name + " cleanup: " + e.Message); }
            // This runs after every step, including aborted and failed ones.
            sgFreeze = false; PassiveTree.Gems.GemGrants.RowsAlone = false; Revive();
        }

        // Runs the named classes (a comma-separated list in the argument) one after another and writes the
        // collected text to Out, then quits the game
        private static IEnumerator NewTry(Player p)
        {
            nt = new StringBuilder();
            // With no Out, the base name is pov-newtry in the BepInEx config folder; in the list
            // loop each class adds "-" and its name to it.
            ntBase = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-newtry") : Out;
            // with POV_RECORD=1 a recorder runs beside the test
            if (Rec && Host != null) Host.StartCoroutine(Recorder(ntBase + "-rec"));
            p.SetGodMode(true);
            if (GameCamera.instance != null) GameCamera.instance.m_distance = 4f;
            // For example, "a, b,,c" gives ["a","b","c"], because blanks are trimmed and empty
            // entries are dropped; an Arg of only commas gives an empty list, and ClassClean then
            // gets Arg unchanged.
            var list = (Arg ?? "").Split(',').Select(a => a.Trim()).Where(a => a.Length > 0).ToArray();
            // This is true only with two or more names, so a single name never goes through Safe
            // or the summary check.
            ntMany = list.Length > 1;
            if (!ntMany)
            { yield return ClassClean(p, list.Length == 1 ? list[0] : Arg); }
            else
            {
                string baseOut = ntBase;
                Line("== list: " + string.Join(AgComma, list));
                foreach (var a in list)
                {
                    LetDie = false;
                    // up to 40 s for a living character before the next class is run
                    for (float t = 0; (Player.m_localPlayer == null || ((Character)Player.m_localPlayer).IsDead()) && t < 40f; t += 0.5f)
                        yield return new WaitForSecondsRealtime(0.5f);
                    // One class with no living character ends the whole rest of the list, not only
                    // that class.
                    if (Player.m_localPlayer == null || ((Character)Player.m_localPlayer).IsDead())
                    { Line("== [" + a + "] skipped: no living character - the rest of the list is not run"); break; }
                    // The reference is fetched again because the earlier one may no longer be the
                    // local player after a death and respawn.
                    p = Player.m_localPlayer;
                    Rows(); Clear(p);
                    p.SetGhostMode(false); p.SetGodMode(true); runeUv = false;
                    if (GameCamera.instance != null) GameCamera.instance.m_distance = 4f;
                    ntBase = baseOut + "-" + a;
                    // pre marks where this class's text starts in nt, so the summary check below
                    // sees only what this class added.
                    int pre = nt.Length;
                    yield return Safe("[" + a + "]", ClassClean(p, a));
                    // the class's part of the output must end in a summary line
                    bool sum = Regex.IsMatch(nt.ToString(pre, nt.Length - pre), @"(?m):\s*(OK|UNKNOWN|\d+ problem|\d+ FAIL)");
                    if (!sum) Line(a + ": NO SUMMARY (threw or prints none - see above)");
                    // The report is written after each class, so a later crash still leaves the
                    // earlier classes on disk; write errors here are swallowed.
                    if (!string.IsNullOrEmpty(Out)) { try { File.WriteAllText(Out, nt.ToString()); } catch { } }
                }
                // The base name is put back so that nothing after the list sees the last class's
                // suffix.
                ntBase = baseOut;
            }
            if (Player.m_localPlayer != null) { p = Player.m_localPlayer; Rows(); Clear(p); }
            // This write is the only one on the single-class path, which has no write inside a
            // loop.
            if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, nt.ToString());
            Say("inventory written: " + Out); Application.Quit();
        }
        private static IEnumerator ClassClean(Player p, string arg)
        {
            // class scenarios run on a tree reset to its root, with any path allowed and the implicits muted;
            // the character's own tree is put back afterwards
            SkillButtons.TestAllLive = !ButtonScenarios.Contains((arg ?? "").Split('=')[0]);
            var pr = Progress.Current;
            // A scenario outside ClassScenarios, or a missing Progress, runs directly with no tree
            // reset and no restore.
            if (!ClassScenarios.Contains((arg ?? "").Split('=')[0]) || pr == null)
            { yield return RunOne(p, arg); yield break; }
            // Copies are taken before the live collections are cleared on the next lines, and the
            // restore depends on them.
            var wasAlloc = new HashSet<string>(pr.Allocated);
            var wasChoices = new Dictionary<string, int>(pr.Choices);
            var wasDebug = new HashSet<string>(pr.DebugNodes);
            // The logged node count leaves out one entry, matching the single root entry that the
            // reset keeps.
            Line("  class baseline: the character's tree (" + (wasAlloc.Count - 1) + " nodes) off, any base class allowed and the outfit's implicits muted for the run");
            // AfterChange is called after the collections are edited, both here and in the
            // restore.
            pr.Allocated.Clear(); pr.Allocated.Add("root"); pr.Choices.Clear(); pr.DebugNodes.Clear(); pr.AfterChange();
            // The finally runs on a normal end, on an exception, and on Dispose from Safe, so
            // AnyPath and the muting never stay on.
            try
            { Subclasses.AnyPath = true; Implicits.QaMuteOn = true; yield return RunOne(p, arg); }
            finally
            {
                Subclasses.AnyPath = false;
                Implicits.QaMuteOn = false;
                // Progress.Current is read again because it may have changed or become null during
                // the run; the snapshot is copied into that object's own collections.
                var q = Progress.Current;
                if (q != null) { q.Allocated.Clear(); q.Allocated.UnionWith(wasAlloc); q.Choices.Clear();
                    foreach (var kv in wasChoices) q.Choices[kv.Key] = kv.Value; q.DebugNodes.Clear(); q.DebugNodes.UnionWith(wasDebug); q.AfterChange(); }
            }
        }

        // A Greydwarf rarity row and one boar made Legendary, listed and screenshotted
        private static IEnumerator RarityRowStep(Player p)
        {
            CreatureRarity.Row("Greydwarf");
            List<Character> legend = Boars(p, 1, 6f, 1.4f);
            yield return new WaitForSecondsRealtime(1.5f);
            // The check guards against a boar that was destroyed during the wait.
            if (legend.Count > 0 && legend[0] != null) CreatureRarity.Set(legend[0], ItemRarity.Legendary);
            // All non-player characters in the scene are taken, not only the ones spawned here,
            // and this single list goes to Calm, to the log and to Gone.
            var all = Character.GetAllCharacters().Where(c => c != p && !c.IsPlayer()).ToList();
            Calm(all);
            yield return new WaitForSecondsRealtime(2.5f);
            Line("  creatures: " + string.Join(", ", all.Select(c => c.m_name + "=" + CreatureRarity.Of(c))));
            yield return Shot("rarity-row", 0.5f);
            Gone(all);
        }
        // Swords of each rarity and a whisper jewel on the ground: their beams, lights and runes
        private static IEnumerator LootStep(Player p)
        {
            Clear(p);
            var sword = ZNetScene.instance.GetPrefab("SwordIron");
            var made = new List<ItemDrop>();
            for (int i = 0; i < 5; i++)
            {
                // With i from 0 to 4, the sideways offsets are -3.2, -1.6, 0, 1.6 and 3.2 m, on a
                // row 4 m ahead, raised by ArenaBumpsMax.
                Vector3 at = p.transform.position + p.transform.forward * 4f + p.transform.right * (i - 2) * 1.6f + Vector3.up * ArenaBumpsMax;
                var go = UnityEngine.Object.Instantiate(sword, at, Quaternion.identity);
                // Casting i gives the five swords the ItemRarity values 0 to 4 in order.
                var d = go.GetComponent<ItemDrop>(); Rarity.Set(d.m_itemData, (ItemRarity)i); made.Add(d);
            }
            var w = Give(p, "PT_Jewel_WhisperOfNiflheim");
            // The granted jewel is taken back out of the inventory; the one checked is a separate
            // instance dropped 6.5 m ahead, beyond the row of swords.
            if (w != null) p.GetInventory().RemoveItem(w);
            var wd = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_Jewel_WhisperOfNiflheim"), p.transform.position + p.transform.forward * 6.5f + Vector3.up * ArenaBumpsMax, Quaternion.identity).GetComponent<ItemDrop>();
            yield return new WaitForSecondsRealtime(2f);
            foreach (var d in made)
            {
                var beam = d.GetComponent<LootBeam>();
                // Runes count only when a particle system is present and there is a direct child
                // named PT_LootRunes, because transform.Find searches child paths and not the
                // whole hierarchy.
                Line("  " + Rarity.Of(d.m_itemData) + ": beam " + (d.GetComponentInChildren<LineRenderer>() != null)
                    + ", light " + (d.GetComponentInChildren<Light>() != null) + ", runes " + (d.GetComponentInChildren<ParticleSystem>() != null && d.transform.Find("PT_LootRunes") != null));
            }
            Line("  whisper on the ground: rarity " + Rarity.Of(wd.m_itemData) + ", beam " + (wd.GetComponentInChildren<LineRenderer>() != null));
            // LookRotation keeps the facing and resets the up axis to world up, which levels any
            // tilt before the screenshot.
            p.transform.rotation = Quaternion.LookRotation(p.transform.forward);
            yield return Shot("loot-beams", 1.5f);
            foreach (var d in made) if (d != null) ZNetScene.instance.Destroy(d.gameObject);
            if (wd != null) ZNetScene.instance.Destroy(wd.gameObject);
        }
        // Two high-rarity swords and three runes on the ground, their loot marks on the large map compared
        // with a plain pin
        private static IEnumerator LootMapStep(Player p)
        {
            Clear(p);
            var made = new List<GameObject>();
            var sword = ZNetScene.instance.GetPrefab("SwordIron");
            for (int i = 0; i < 2; i++)
            {
                // The swords land 6 m and 10 m ahead, the first Mythic and the second HighQuality,
                // with auto-pickup off.
                var go = UnityEngine.Object.Instantiate(sword, p.transform.position + p.transform.forward * (6f + i * 4f) + Vector3.up * ArenaBumpsMax, Quaternion.identity);
                var d = go.GetComponent<ItemDrop>(); d.m_autoPickup = false;
                Rarity.Set(d.m_itemData, i == 0 ? ItemRarity.Mythic : ItemRarity.HighQuality); made.Add(go);
            }
            // the three runes beside them, with auto-pickup off so they stay on the ground
            var circPfabs = new[] { "PT_RuneOfCorruption", "PT_RuneOfInsight", "PT_SpentRuneFragment" };
            for (int i = 0; i < circPfabs.Length; i++)
            {
                // The runes sit 6, 10 and 14 m to the right, away from the swords ahead.
                var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(circPfabs[i]),
                    p.transform.position + p.transform.right * (6f + i * 4f) + Vector3.up * ArenaBumpsMax, Quaternion.identity);
                go.GetComponent<ItemDrop>().m_autoPickup = false; made.Add(go);
            }
            // An ordinary Icon0 pin 8 m ahead gives a reference for the size and draw order of the
            // loot marks.
            var plain = Minimap.instance.AddPin(p.transform.position + p.transform.forward * 8f, Minimap.PinType.Icon0, "", false, false, 0L);
            yield return new WaitForSecondsRealtime(2.5f);
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            yield return new WaitForSecondsRealtime(2f);
            // The marks are copied once the large map has been open for 2 s.
            var mine = LootMarks.Pins.ToList();
            Line("  loot marks: " + mine.Count + " (" + string.Join(", ", mine.Select(x => x.m_icon != null ? x.m_icon.name : "?")) + ")");
            var plainUi = plain.m_uiElement;
            // Only the first mark is compared; in Unity UI a higher sibling index draws later, so
            // true means the mark is drawn over the plain pin.
            foreach (var x in mine.Take(1)) if (x.m_uiElement != null && plainUi != null) Line("  size " + x.m_uiElement.rect.width.ToString("0.#") + " vs plain " + plainUi.rect.width.ToString("0.#") + ", above plain " + (x.m_uiElement.GetSiblingIndex() > plainUi.GetSiblingIndex()));
            yield return Shot("loot-map", 0.5f);
            // The map goes back to small before the pin and the objects are removed.
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            Minimap.instance.RemovePin(plain);
            foreach (var go in made) if (go != null) ZNetScene.instance.Destroy(go);
        }

        // The inventory's info panel, screenshotted
        private static IEnumerator InfoBarStep(Player p)
        {
            InventoryGui.instance.Show(null, 1);
            yield return new WaitForSecondsRealtime(1f);
            Walk(InventoryGui.instance.m_info, 0);
            yield return Shot("infobar", 0.3f); InventoryGui.instance.Hide();
        }

        // An unidentified Heart of Elder Runes and an insight rune: RMB on the heart, RMB on the rune to arm
        // it with its use cursor, then LMB on the heart to use it
        private static IEnumerator IdentifyStep(Player p)
        {
            Clear(p);
            var heart = GiveRaw(p, "PT_Jewel_HeartOfElderRunes");
            var rune = Give(p, "PT_RuneOfInsight");
            Line("  heart born unidentified: " + Identify.Unidentified(heart) + ", runes " + CountOf(p, "PT_RuneOfInsight"));
            var gui = InventoryGui.instance; gui.Show(null, 1);
            yield return new WaitForSecondsRealtime(0.8f);
            // This checks whether a right-click on the still unidentified heart opens the tree
            // window.
            gui.OnRightClickItem(gui.m_playerGrid, heart, heart.m_gridPos);
            yield return new WaitForSecondsRealtime(0.5f);
            Line("  RMB on unidentified heart -> tree open " + TreeWindow.IsOpen);
            // A right-click on the rune should arm it, and the log reports the armed state and
            // whether the PT_UseCursor object is active.
            gui.OnRightClickItem(gui.m_playerGrid, rune, rune.m_gridPos);
            yield return new WaitForSecondsRealtime(0.3f);
            Line("  RMB on insight rune -> armed " + Identify.Armed + ", cursor icon " + (GameObject.Find("PT_UseCursor")?.activeSelf ?? false));
            yield return Shot("identify-cursor", 0.2f);
            // A left-click with Select on the heart uses the armed rune on it; the log then
            // reports the heart's state, the runes left and any dragged item.
            gui.OnSelectedItem(gui.m_playerGrid, heart, heart.m_gridPos, InventoryGrid.Modifier.Select);
            yield return new WaitForSecondsRealtime(0.3f);
            Line("  cursor icon after use " + (GameObject.Find("PT_UseCursor")?.activeSelf ?? false));
            Line("  LMB on heart -> unidentified " + Identify.Unidentified(heart) + ", runes left " + CountOf(p, "PT_RuneOfInsight") + ", drag " + gui.m_dragItem?.m_dropPrefab?.name);
            gui.Hide();
        }

        // Azurite veins: a plain one mined with five hits, then a corrupted and a divine one, each checked for
        // the azurite it leaves on the ground
        private static IEnumerator AzuriteStep(Player p)
        {
            RuneVein.Spawn(p, "PT_AzuriteVein", false, -1);
            var go = RuneVein.Last;
            yield return new WaitForSecondsRealtime(1.5f);
            var rock = go != null ? go.GetComponent<MineRock5>() : null;
            // A chunk count of -1 means the vein has no MineRock5.
            Line("  placed " + (go != null) + ", chunks " + (rock != null ? rock.m_hitAreas.Count : -1) + ", renderer on " + (rock?.m_meshRenderer != null && rock.m_meshRenderer.enabled));
            // the camera close and the look turned to the vein
            GameCamera.instance.m_distance = 5f; p.SetLookDir((go.transform.position + Vector3.up * ArenaFlat - (p.transform.position + Vector3.up * 1.6f)).normalized);
            yield return Shot("azurite-whole", 1f);
            // Unity's == treats destroyed objects as null, so the loop also stops once the rock or
            // the vein is gone, and never after 5 hits or past the last hit area.
            for (int i = 0; i < 5 && rock != null && go != null && i < rock.m_hitAreas.Count; i++)
            {
                // Tool tier 99 and 99999 pickaxe damage make each hit break its chunk, and hit i
                // targets the centre of hit area i.
                var hit = new HitData() { m_toolTier = 99, m_point = rock.m_hitAreas[i].m_collider.bounds.center, m_hitCollider = rock.m_hitAreas[i].m_collider };
                hit.m_damage.m_pickaxe = 99999f;
                // The exception is unwrapped to its innermost cause before it is logged, and a
                // failed hit does not end the loop.
                try { rock.RPC_Damage(0L, hit, i); } catch (Exception e) { for (; e.InnerException != null; e = e.InnerException) ; Line("  hit " + i + " failed: " + e.GetType().Name + ": " + e.Message + " @ " + (e.StackTrace ?? "").Split('\n').FirstOrDefault()); }
                yield return new WaitForSecondsRealtime(0.4f);
            }
            yield return new WaitForSecondsRealtime(0.5f);
            var chunksLeft = 0;
            // A chunk is counted as left only if it has health above zero and an active collider.
            if (rock != null && go != null) foreach (var c in rock.m_hitAreas) if (c.m_health > 0f && c.m_collider != null && c.m_collider.gameObject.activeSelf) chunksLeft++;
            Line("  after five hits: vein gone " + (go == null) + ", chunks left " + chunksLeft + ", azurite on the ground " +
                UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.m_itemData?.m_dropPrefab?.name == "PT_Azurite").Sum(d => d.m_itemData.m_stack));
            yield return Shot("azurite-broken", 1.5f);
            if (go != null) ZNetScene.instance.Destroy(go);
            // a corrupted vein leaves corrupted azurite
            RuneVein.Spawn(p, "PT_AzuriteVein", true, -1);
            var bad = RuneVein.Last;
            yield return new WaitForSecondsRealtime(1.5f);
            var badRock = bad != null ? bad.GetComponent<MineRock5>() : null;
            if (badRock != null)
            {
                var hit = new HitData() { m_toolTier = 99, m_point = badRock.m_hitAreas[0].m_collider.bounds.center, m_hitCollider = badRock.m_hitAreas[0].m_collider };
                hit.m_damage.m_pickaxe = 99999f; badRock.RPC_Damage(0L, hit, 0);
            }
            yield return new WaitForSecondsRealtime(0.5f);
            Line("  corrupted vein: corrupted azurite on the ground " + UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => d.m_itemData?.m_dropPrefab?.name == "PT_CorruptedAzurite").Sum(d => d.m_itemData.m_stack));
            if (bad != null) ZNetScene.instance.Destroy(bad);
            RuneVein.Spawn(p, "PT_AzuriteVein", false, 2);
            var holy = RuneVein.Last;
            // a divine azurite item set down beside it, held still and not picked up
            var stone = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_DivineAzurite"), p.transform.position + p.transform.forward * 2f + p.transform.right * 0.8f + Vector3.up * ArenaBumpsMax, Quaternion.identity);
            var stoneRb = stone != null ? stone.GetComponent<Rigidbody>() : null; if (stoneRb != null) stoneRb.isKinematic = true;
            var stoneDrop = stone != null ? stone.GetComponent<ItemDrop>() : null; if (stoneDrop != null) stoneDrop.m_autoPickup = false;
            yield return new WaitForSecondsRealtime(1.5f);
            Line("  divine vein: kind " + AzuriteState.KindOf(holy));
            yield return Shot("azurite-divine", 1f);
            var holyRock = holy != null ? holy.GetComponent<MineRock5>() : null;
            if (holyRock != null)
            {
                var hit = new HitData() { m_toolTier = 99, m_point = holyRock.m_hitAreas[0].m_collider.bounds.center, m_hitCollider = holyRock.m_hitAreas[0].m_collider };
                hit.m_damage.m_pickaxe = 99999f; holyRock.RPC_Damage(0L, hit, 0);
            }
            yield return new WaitForSecondsRealtime(0.5f);
            // The placed stone is itself a PT_DivineAzurite drop, so this total includes its stack
            // along with anything the vein left.
            Line("  divine vein: divine azurite on the ground " + UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => d.m_itemData?.m_dropPrefab?.name == "PT_DivineAzurite").Sum(d => d.m_itemData.m_stack));
            if (holy != null) ZNetScene.instance.Destroy(holy); if (stone != null) ZNetScene.instance.Destroy(stone);
        }
    }
}
