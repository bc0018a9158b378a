/*
 * Runs two ring self-test coroutines that place every ring kind on the character, on the equipment
 * window's doll and on the ground, and capture a screenshot of each view. RingLookStep lifts the
 * player onto a hidden platform and forces seat layouts through the static Rings.TestKey. It then
 * equips real items for the doll views and drops one ring to check its skin child, adding each
 * failed Check to a problem count. RingModels logs mesh and texture data for each kind into a
 * StringBuilder, repeats the seat, doll and ground shots, writes the log and quits the game. Both
 * coroutines set Rings.TestKey to null before equipping real items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using PassiveTree.Gear;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Each ring on both hands, on the equipment window's doll model and on the ground.
        private static IEnumerator RingLookStep(Player p)
        {
            // Paired with ErrStop at the end, which supplies the error figure printed on the last
            // line.
            ErrStart();
            int bad = 0;
            // Pins the day cycle to one fixed time so every shot is lit the same way; the finally
            // block puts the old setting back.
            bool dayWas = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            float timeWas = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0f;
            if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
            Clear(p);
            Vector3 at = p.transform.position;
            // A primitive cube carries a collider, so the platform holds the player 40 units up
            // even with its renderer disabled.
            GameObject ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ground.name = "PT_RingLookStage";
            ground.transform.position = at + Vector3.up * 40f;
            ground.transform.localScale = new Vector3(6f, 0.2f, 6f);
            MeshRenderer cube = ground.GetComponent<MeshRenderer>();
            if (cube != null) { cube.enabled = false; }
            // Sets the player 0.2 above the platform's centre, which is just above its 0.2-thick
            // top face.
            p.transform.position = ground.transform.position + Vector3.up * 0.2f;
            Rigidbody rigidbody = p.GetComponent<Rigidbody>();
            // Clears any fall speed carried over from before the move.
            if (rigidbody != null) { rigidbody.linearVelocity = Vector3.zero; }
            yield return W(1.5f);
            // The finally block restores TestKey, the player's position and the platform even if a
            // step throws.
            try
            {
                Rings.Kind[] all = Rings.All;
                for (int i = 0; i < all.Length; i++)
                {
                    Rings.Kind kind = all[i];
                    // Six copies of one kind's key joined by commas, one entry for each seat.
                    Rings.TestKey = string.Join(",", Enumerable.Repeat(RingKey(kind), 6));
                    yield return W(ArenaFlat);
                    Fits(p, kind.Id + " (" + kind.ModelName + ") on all six seats");
                    // Yielding the nested enumerator makes Unity finish RingShots before the next
                    // kind starts.
                    yield return RingShots(p, ntBase + "-ringlook-" + kind.ModelName);
                }
                // And one of each.
                Rings.TestKey = string.Join(",", Rings.All.Select(RingKey));
                yield return W(ArenaFlat);
                Fits(p, "one of each");
                yield return RingShots(p, ntBase + "-ringlook-mixed");

                // And the equipment window's doll model.
                Rings.TestKey = null;
                yield return W(0.5f);
                all = Rings.All;
                for (int i = 0; i < all.Length; i++)
                {
                    Rings.Kind kind = all[i];
                    // ToList takes a snapshot so the loop does not walk a collection that PutRing
                    // may change.
                    foreach (ItemDrop.ItemData ring in UtilitySlots.Rings(p).ToList())
                    {
                        UtilitySlots.PutRing(p, ring);
                    }
                    Clear(p);
                    ItemDrop.ItemData held = Give(p, kind.Id);
                    // Short-circuits so PutRing is never called with null; worn stays false if
                    // Give returned nothing.
                    bool worn = held != null && UtilitySlots.PutRing(p, held);
                    yield return W(0.8f);
                    InventoryGui.instance?.Show(null, 1);
                    yield return W(ArenaFlat);
                    Portrait doll = Module.CurrentSheet?.Doll;
                    // A false condition adds one to bad, and the message shows which of the two
                    // parts failed.
                    Check(worn && doll != null, string.Format("{0}: worn in Ring0 {1}, equipment window doll {2}", kind.ModelName, worn, doll != null), ref bad);
                    doll?.Focus(Slot.Ring0);
                    yield return W(1.3f);
                    yield return Shot("ringlook-" + kind.ModelName + "-doll", ArenaBumpsMax);
                    // Releases the doll focus before the window is hidden, so the next kind starts
                    // from the unfocused view.
                    doll?.Focus(null);
                    InventoryGui.instance?.Hide();
                    yield return W(0.4f);
                }

                // And one on the ground: it never gets the skin child.
                foreach (ItemDrop.ItemData ring in UtilitySlots.Rings(p).ToList())
                {
                    UtilitySlots.PutRing(p, ring);
                }
                Clear(p);
                // Only the first kind is dropped for the skin check.
                GameObject dropPrefab = ObjectDB.instance.GetItemPrefab(Rings.All[0].Id);
                // Flattening and normalising forward keeps the drop point level with the player
                // whatever the camera pitch is.
                Vector3 ahead = p.transform.forward;
                ahead.y = 0f;
                ahead.Normalize();
                // The ring starts ArenaFlat units ahead and ArenaBumpsMax up, then has two seconds
                // to settle.
                Vector3 mark = p.transform.position + ahead * ArenaFlat + Vector3.up * ArenaBumpsMax;
                GameObject dropped = dropPrefab != null ? UnityEngine.Object.Instantiate(dropPrefab, mark, Quaternion.identity) : null;
                yield return W(2f);
                if (dropped != null && GameCamera.instance != null)
                {
                    Transform cam = GameCamera.instance.transform;
                    Vector3 dropPos = dropped.transform.position;
                    Transform skin = dropped.transform.Find("PT_ring_skin");
                    // Passes when the child is absent or inactive; the message reports which case
                    // was found.
                    Check(skin == null || !skin.gameObject.activeSelf, "ring on the ground: skin child " + (skin != null ? "present, inactive " + !skin.gameObject.activeSelf : AgNone) + " (expected inactive)", ref bad);
                    bool cameraOn = GameCamera.instance.enabled;
                    // The game camera is disabled so it does not move the view back, and its
                    // earlier enabled state is restored after the shot.
                    GameCamera.instance.enabled = false;
                    // Places the view about a third of a unit from the ring, slightly above it,
                    // looking at it.
                    cam.position = dropPos + new Vector3(0.25f, 0.2f, -0.25f);
                    cam.LookAt(dropPos);
                    yield return Shot("ringlook-ground", ArenaBumpsMax);
                    GameCamera.instance.enabled = cameraOn;
                    ZNetView view = dropped.GetComponent<ZNetView>();
                    // Networked drops are claimed and removed through ZNetScene; anything else is
                    // destroyed locally.
                    if (view != null && view.IsValid())
                    {
                        view.ClaimOwnership();
                        ZNetScene.instance.Destroy(dropped);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(dropped);
                    }
                }
            }
            finally
            {
                Rings.TestKey = null;
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = dayWas; EnvMan.instance.m_debugTime = timeWas; }
                p.transform.position = at;
                if (ground != null) { UnityEngine.Object.Destroy(ground); }
            }
            yield return W(1f);
            // Reports OK only when every Check in this step passed.
            Line("  ringlook: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // The signature Rings.TestKey takes for one ring on one seat: the stable hash of its prefab
        // name, as WornKey publishes a worn ring.
        private static string RingKey(Rings.Kind kind) => kind.Id.GetStableHashCode().ToString();
        private static string SeatKey(Rings.Kind kind) => RingKey(kind);

        // One line of RingModels' log.
        private static void Note(string s, Player p, StringBuilder sb) => Note(sb, s);

        // Each seat's finger and the ring model shown on it.
        private static void NoteHands(Player p, StringBuilder sb)
        {
            for (int seat = 0; seat < 6; seat++)
            {
                string bone = Rings.FingerOfSeat(seat);
                Transform finger = Utils.FindChild(p.transform, bone);
                Transform worn = finger != null ? finger.Find("PT_WornRing") : null;
                Note(sb, "  seat " + seat + " " + bone + ": " + (worn != null ? worn.GetComponent<Rings.WornModel>()?.Name ?? worn.name
                    : Utils.FindChild(p.transform, "PT_WornRingSkin_" + bone) != null ? "skinned ring" : "no ring"));
            }
        }

        // Ring model data, shots of the hands and the doll, and the rings on the ground.
        private static IEnumerator RingModels(Player p)
        {
            StringBuilder sb = new StringBuilder();
            // The base path prefixes every screenshot name, for example path + "-doll-0.png"; the
            // config folder is used when Out is empty.
            string path = String.IsNullOrEmpty(SelfTest.Out) ? Path.Combine(Paths.ConfigPath, "pov-ringmodels") : SelfTest.Out;
            // Any failure to enable god mode is ignored so the test keeps running.
            try { p.SetGodMode(true); } catch { }
            if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
            Clear(p);
            foreach (Rings.Kind kind in Rings.All)
            {
                GameObject dropPrefab = ObjectDB.instance.GetItemPrefab(kind.Id);
                // Includes inactive children and takes the first mesh whose object name starts
                // with PT_Model_ring.
                MeshFilter model = dropPrefab != null ? dropPrefab.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(f => f.gameObject.name.StartsWith("PT_Model_ring")) : null;
                Mesh mesh = model != null ? model.sharedMesh : null;
                // Per the log format, xyz is the hole's centre and w its radius; the value is all
                // zeros when no mesh was found.
                Vector4 hole = mesh != null ? Rings.Hole(mesh, mesh.bounds) : Vector4.zero;
                // Triangle count is index count divided by three, so 3600 indices log as 1200
                // triangles.
                Note(string.Format("{0}: model {1} -> {2}, tris {3}, readable {4}, ", kind.Id, kind.ModelName, model != null ? model.gameObject.name : "NONE", mesh != null ? mesh.triangles.Length / 3 : 0, mesh != null && mesh.isReadable)
                    + string.Format("bounds {0}, hole centre ({1:F3},{2:F3},{3:F3}) r {4:F3}, ", mesh != null ? mesh.bounds.size.ToString("F3") : "-", hole.x, hole.y, hole.z, hole.w)
                    + "albedo " + (model != null && model.GetComponent<MeshRenderer>().sharedMaterial.mainTexture is Texture albedo ? albedo.width + "x" + albedo.height + " " + (albedo is Texture2D tex ? tex.format.ToString() : "") : "-"), p, sb);
            }
            Rings.Kind[] all = Rings.All;
            for (int i = 0; i < all.Length; i++)
            {
                Rings.Kind kind = all[i];
                Rings.TestKey = string.Join(",", Enumerable.Repeat(SeatKey(kind), 6));
                // Realtime waits are not affected by Time.timeScale.
                yield return new WaitForSecondsRealtime(ArenaFlat);
                Note(kind.Id + " on all six seats:", p, sb);
                NoteHands(p, sb);
                yield return HandShots(p, path + "-" + kind.ModelName);
            }
            Rings.TestKey = string.Join(",", Rings.All.Select(SeatKey));
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Note("mixed:", p, sb);
            NoteHands(p, sb);
            yield return HandShots(p, path + "-mixed");
            Rings.TestKey = null;
            yield return new WaitForSecondsRealtime(0.5f);
            // Equips the rings two at a time: i = 0, 2, 4 takes kinds 0–1, 2–3 and 4–5, and an odd
            // count leaves one ring in the last pair.
            for (int i = 0; i < Rings.All.Length; i += 2)
            {
                foreach (ItemDrop.ItemData ring in UtilitySlots.Rings(p).ToList())
                {
                    UtilitySlots.PutRing(p, ring);
                }
                Clear(p);
                foreach (Rings.Kind seat in Rings.All.Skip(i).Take(2))
                {
                    ItemDrop.ItemData ring = Give(p, seat.Id);
                    if (ring != null) { UtilitySlots.PutRing(p, ring); }
                }
                yield return new WaitForSecondsRealtime(1f);
                // The equipment window and the ring slot on its doll model.
                InventoryGui.instance?.Show(null, 1);
                yield return new WaitForSecondsRealtime(1.5f);
                Portrait doll = Module.CurrentSheet?.Doll;
                Note(string.Format("doll {0}, worn {1}", doll != null, string.Join(",", UtilitySlots.Rings(p).Select(x => x.m_dropPrefab.name))), p, sb);
                doll?.Focus(Slot.Ring0);
                yield return new WaitForSecondsRealtime(1.3f);
                // i / 2 numbers the doll shots 0, 1, 2 in pair order.
                ScreenCapture.CaptureScreenshot(path + "-doll-" + (i / 2) + ".png");
                yield return new WaitForSecondsRealtime(0.5f);
                doll?.Focus(null);
                InventoryGui.instance?.Hide();
                yield return new WaitForSecondsRealtime(0.5f);
            }
            // Keeps the player from collecting the rings that are about to be dropped.
            Player.m_enableAutoPickup = false;
            Vector3 at = p.transform.position + p.transform.forward * 4f;
            Vector3 side = p.transform.right;
            List<ItemDrop> dropped = new List<ItemDrop>();
            for (int i = 0; i < Rings.All.Length; i++)
            {
                // Offsets (i − 2.5) × ArenaBumpsMax along the player's right, so six kinds sit at
                // −2.5 to +2.5 steps, centred on the point 4 units ahead; Clone gives each drop
                // its own item data.
                ItemDrop drop = ItemDrop.DropItem(ObjectDB.instance.GetItemPrefab(Rings.All[i].Id).GetComponent<ItemDrop>().m_itemData.Clone(), 1, at + side * ((i - 2.5f) * ArenaBumpsMax) + Vector3.up * 0.4f, Quaternion.identity);
                if (drop != null)
                {
                    Rigidbody body = drop.GetComponent<Rigidbody>();
                    if (body != null) { body.linearVelocity = Vector3.zero; }
                    dropped.Add(drop);
                }
            }
            yield return new WaitForSecondsRealtime(3f);
            // Unity objects destroyed during the wait compare equal to null and are removed here.
            dropped.RemoveAll(x => x == null);
            foreach (ItemDrop drop in dropped)
            {
                MeshRenderer model = drop.GetComponentsInChildren<MeshRenderer>().FirstOrDefault(mr => mr.gameObject.name.StartsWith("PT_Model_ring"));
                Note("ground " + drop.name + ": " + (model != null ? model.gameObject.name + " size " + model.bounds.size.ToString("F3") : "NO MODEL"), p, sb);
            }
            if (dropped.Count > 0)
            {
                // Aims at the centroid of the surviving drops; with none left, the point 4 units
                // ahead is kept.
                at = dropped.Aggregate(Vector3.zero, (a, x) => a + x.transform.position) / dropped.Count;
            }
            GameCamera camera = GameCamera.instance;
            Camera view = Camera.main;
            GameObject hud = Hud.instance != null ? Hud.instance.m_rootObject : null;
            if (hud != null) { hud.SetActive(false); }
            ClutterSystem clutter = ClutterSystem.instance;
            // A clutter distance of zero plus ClearAll removes grass that could hide the rings.
            if (clutter != null) { clutter.m_distance = 0f; clutter.ClearAll(); }
            if (camera != null) { camera.enabled = false; }
            float field = view.fieldOfView;
            // A narrow 20-degree field of view fills the frame with the small drops, seen from 1.3
            // units behind them and LumShare up.
            view.fieldOfView = 20f;
            view.transform.position = at - p.transform.forward * 1.3f + Vector3.up * LumShare;
            view.transform.LookAt(at);
            yield return new WaitForSecondsRealtime(0.5f);
            ScreenCapture.CaptureScreenshot(path + "-ground.png");
            yield return new WaitForSecondsRealtime(0.5f);
            view.fieldOfView = field;
            if (camera != null) { camera.enabled = true; }
            if (hud != null) { hud.SetActive(true); }
            // The text log is written only when Out is set; the default path is used just for
            // screenshots.
            if (!String.IsNullOrEmpty(SelfTest.Out))
            {
                File.WriteAllText(SelfTest.Out, sb.ToString());
            }
            Say("inventory written: " + SelfTest.Out);
            // Ends the application, so this must stay the last step.
            Application.Quit();
        }
    }
}
