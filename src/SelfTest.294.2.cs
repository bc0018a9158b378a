using BepInEx;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Coroutine that logs every ring kind's model data, photographs each kind worn on all six
        /// seats, then a mixed set, the character sheet two rings at a time and all rings on the
        /// ground, then writes the report and quits the game.
        /// </summary>
        internal static IEnumerator RingModels(Player p)
        {
            var sb = new StringBuilder();
            // With no Out set, screenshots share a prefix in the BepInEx config folder; the report
            // file itself is only written when Out is set.
            string path = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-ringmodels") : Out;
            // God mode is best effort; a failure here must not stop the run, so any exception is
            // swallowed.
            try
            {
                p.SetGodMode(true);
            }
            catch
            {
            }
            // Time of day is fixed so every screenshot is taken under the same light.
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f;
            }
            Clear(p);
            foreach (Rings.Kind kind in Rings.All)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(kind.Id);
                // Only the child whose name starts with PT_Model_ring counts as the ring model; a
                // prefab without one logs NONE and zero values instead of throwing.
                MeshFilter filter = prefab != null
                    ? prefab.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(f => f.gameObject.name.StartsWith("PT_Model_ring"))
                    : null;
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                Vector4 hole = mesh != null ? Rings.Hole(mesh, mesh.bounds) : Vector4.zero;
                // Triangle count is the index count divided by three, so 1536 indices report 512
                // tris.
                string model = string.Format("{0}: model {1} -> {2}, tris {3}, readable {4}, ",
                    kind.Id, kind.ModelName, filter != null ? filter.gameObject.name : "NONE",
                    mesh != null ? mesh.triangles.Length / 3 : 0, mesh != null && mesh.isReadable);
                string shape = string.Format("bounds {0}, hole centre ({1:F3},{2:F3},{3:F3}) r {4:F3}, ",
                    mesh != null ? mesh.bounds.size.ToString("F3") : "-", hole.x, hole.y, hole.z, hole.w);
                // This assumes a found model also carries a MeshRenderer; format is only logged
                // for a Texture2D.
                string albedo = filter != null && filter.GetComponent<MeshRenderer>().sharedMaterial.mainTexture is Texture tex
                    ? tex.width + "x" + tex.height + " " + (tex is Texture2D tex2d ? tex2d.format.ToString() : "")
                    : "-";
                Note(sb, model + shape + "albedo " + albedo);
            }

            foreach (Rings.Kind kind in Rings.All)
            {
                // TestKey takes six comma-separated keys, one per seat, so the same key repeated
                // six times puts one kind on every seat.
                Rings.TestKey = string.Join(",", Enumerable.Repeat(RingKey(kind), 6));
                // The wait gives the worn rings time to appear before the seats are logged and
                // shot.
                yield return new WaitForSecondsRealtime(ArenaFlat);
                Note(sb, kind.Id + " on all six seats:");
                NoteSeats(p, sb);
                yield return HandShots(p, path + "-" + kind.ModelName);
            }

            // One key per kind, in Rings.All order, for the mixed shot.
            Rings.TestKey = string.Join(",", Rings.All.Select(RingKey));
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Note(sb, "mixed:");
            NoteSeats(p, sb);
            yield return HandShots(p, path + "-mixed");
            // Clearing TestKey hands the seats back to real gear before the character sheet pass.
            Rings.TestKey = null;
            yield return new WaitForSecondsRealtime(0.5f);

            // Steps by two so each character sheet shot shows a pair of kinds; an odd count leaves
            // the last shot with a single ring.
            for (int i = 0; i < Rings.All.Length; i += 2)
            {
                // ToList copies the worn rings first, because putting a ring again changes the
                // collection being read.
                foreach (ItemDrop.ItemData worn in PassiveTree.Gear.UtilitySlots.Rings(p).ToList())
                    PassiveTree.Gear.UtilitySlots.PutRing(p, worn);
                Clear(p);
                foreach (Rings.Kind kind in Rings.All.Skip(i).Take(2))
                {
                    ItemDrop.ItemData item = Give(p, kind.Id);
                    if (item != null)
                        PassiveTree.Gear.UtilitySlots.PutRing(p, item);
                }
                yield return new WaitForSecondsRealtime(1f);
                InventoryGui.instance?.Show(null, 1);
                yield return new WaitForSecondsRealtime(1.5f);
                // The doll may be missing; the log records whether it existed, and every later use
                // of it is null-guarded.
                PassiveTree.Gear.Portrait doll = PassiveTree.Gear.Module.CurrentSheet?.Doll;
                Note(sb, string.Format("doll {0}, worn {1}", doll != null,
                    string.Join(",", PassiveTree.Gear.UtilitySlots.Rings(p).Select(x => x.m_dropPrefab.name))));
                doll?.Focus(PassiveTree.Gear.Slot.Ring0);
                yield return new WaitForSecondsRealtime(1.3f);
                // Screenshot index is i / 2, so pairs are numbered 0, 1, 2 and so on.
                ScreenCapture.CaptureScreenshot(path + "-doll-" + (i / 2) + ".png");
                yield return new WaitForSecondsRealtime(0.5f);
                doll?.Focus(null);
                InventoryGui.instance?.Hide();
                yield return new WaitForSecondsRealtime(0.5f);
            }

            // Auto pickup is turned off so the player does not pick up the dropped rings before
            // they are photographed.
            Player.m_enableAutoPickup = false;
            Vector3 centre = p.transform.position + p.transform.forward * 4f;
            Vector3 right = p.transform.right;
            var drops = new List<ItemDrop>();
            for (int i = 0; i < Rings.All.Length; i++)
            {
                ItemDrop drop = ItemDrop.DropItem(
                    ObjectDB.instance.GetItemPrefab(Rings.All[i].Id).GetComponent<ItemDrop>().m_itemData.Clone(), 1,
                    centre + right * ((i - 2.5f) * 0.3f) + Vector3.up * 0.4f, Quaternion.identity);
                if (drop != null)
                {
                    Rigidbody body = drop.GetComponent<Rigidbody>();
                    if (body != null)
                        body.linearVelocity = Vector3.zero;
                    drops.Add(drop);
                }
            }
            yield return new WaitForSecondsRealtime(3f);

            // Drops destroyed during the three-second wait are removed before any of them is read.
            drops.RemoveAll(x => x == null);
            foreach (ItemDrop drop in drops)
            {
                MeshRenderer renderer = drop.GetComponentsInChildren<MeshRenderer>()
                    .FirstOrDefault(mr => mr.gameObject.name.StartsWith("PT_Model_ring"));
                Note(sb, "ground " + drop.name + ": " + (renderer != null
                    ? renderer.gameObject.name + " size " + renderer.bounds.size.ToString("F3")
                    : "NO MODEL"));
            }
            // Aiming at the drops' mean position keeps the shot on where they actually landed;
            // with no drops it stays at the planned centre.
            if (drops.Count > 0)
                centre = drops.Aggregate(Vector3.zero, (a, x) => a + x.transform.position) / drops.Count;

            GameCamera gameCamera = GameCamera.instance;
            Camera camera = Camera.main;
            GameObject hud = Hud.instance != null ? Hud.instance.m_rootObject : null;
            if (hud != null)
                hud.SetActive(false);
            // Zero clutter distance and a cleared clutter system keep grass from hiding the small
            // rings.
            ClutterSystem clutter = ClutterSystem.instance;
            if (clutter != null)
            {
                clutter.m_distance = 0f;
                clutter.ClearAll();
            }
            // The game camera is disabled so it cannot move the main camera back during the shot.
            if (gameCamera != null)
                gameCamera.enabled = false;
            float fov = camera.fieldOfView;
            // A narrow field of view acts as a zoom on rings only a few centimetres across.
            camera.fieldOfView = 20f;
            camera.transform.position = centre - p.transform.forward * 1.3f + Vector3.up * LumShare;
            camera.transform.LookAt(centre);
            yield return new WaitForSecondsRealtime(0.5f);
            ScreenCapture.CaptureScreenshot(path + "-ground.png");
            yield return new WaitForSecondsRealtime(0.5f);
            camera.fieldOfView = fov;
            if (gameCamera != null)
                gameCamera.enabled = true;
            if (hud != null)
                hud.SetActive(true);
            if (!string.IsNullOrEmpty(Out))
                File.WriteAllText(Out, sb.ToString());
            Say("опись записана: " + Out);
            Application.Quit();
        }

        /// <summary>
        /// Coroutine that checks fire resistance through the ring cell with the gear window on, the
        /// switch-off path, the purse weight, and utility slot and mead belt behaviour with the
        /// window off, then restores the switch, writes the report and quits.
        /// </summary>
        internal static IEnumerator RingWindow(Player p)
        {
            var sb = new StringBuilder();
            try
            {
                p.SetGodMode(true);
            }
            catch
            {
            }
            Clear(p);
            // The switch is saved so it can be restored at the end.
            bool wasEnabled = PassiveTree.Gear.Module.Enabled.Value;
            ItemDrop.ItemData ring = Give(p, "PT_Ring_Fire");
            int implicitValue = Implicits.Value(ring, Rings.FireResist);
            Note(sb, string.Format("fire ring implicit {0}", implicitValue));
            PassiveTree.Gear.Module.Enabled.Value = true;
            yield return new WaitForSecondsRealtime(1.5f);

            float before = FireResistance();
            PassiveTree.Gear.UtilitySlots.PutRing(p, ring);
            yield return new WaitForSecondsRealtime(1.5f);

            float worn = FireResistance();
            // Putting the worn ring again takes it off, which is why the first worn ring is passed
            // back here.
            ItemDrop.ItemData inCell = PassiveTree.Gear.UtilitySlots.Rings(p).FirstOrDefault();
            if (inCell != null)
                PassiveTree.Gear.UtilitySlots.PutRing(p, inCell);
            yield return new WaitForSecondsRealtime(1.5f);

            float off = FireResistance();
            Note(sb, string.Format("window on, ring cell: before {0:0.###}, worn {1:0.###}, taken off {2:0.###} -> {3}",
                before, worn, off, worn > before + 0.001f && Mathf.Abs(off - before) < 0.001f ? "PASS" : "FAIL"));
            PassiveTree.Gear.UtilitySlots.PutRing(p, ring);
            yield return new WaitForSecondsRealtime(1.5f);

            float wornInCell = FireResistance();
            PassiveTree.Gear.Module.Enabled.Value = false;
            yield return new WaitForSecondsRealtime(2f);

            float afterSwitch = FireResistance();
            // Turning the window off with a ring still in its cell must drop its resistance to
            // zero.
            Note(sb, string.Format("switch off with the ring in its cell: worn {0:0.###}, after switch {1:0.###} -> {2}",
                wornInCell, afterSwitch, wornInCell > 0.001f && afterSwitch < 0.001f ? "PASS" : "FAIL"));

            Inventory inventory = p.GetInventory();
            ItemDrop.ItemData coins = Give(p, "Coins");
            coins.m_stack = 500;
            inventory.UpdateTotalWeight();
            float plainWeight = inventory.GetTotalWeight();
            // The purse stat is added straight onto the stats and then rebuilt by RecomputeStats,
            // so the bonus does not last past this check.
            Progress.Current.Stats.Add(Stat.MagicPurse, 1f);
            inventory.UpdateTotalWeight();
            float purseWeight = inventory.GetTotalWeight();
            Progress.Current.RecomputeStats();
            inventory.RemoveItem(coins);
            inventory.UpdateTotalWeight();
            Note(sb, string.Format("magic purse, window off: 500 coins weigh {0:0.##}; total {1:0.##} -> {2:0.##} -> {3}",
                coins.GetWeight(-1), plainWeight, purseWeight,
                Mathf.Abs(plainWeight - purseWeight - coins.GetWeight(-1)) < 0.01f ? "PASS" : "FAIL"));

            // The ring is looked up again by prefab name after the switch-off, falling back to the
            // old reference when none is found.
            ring = p.GetInventory().GetAllItems()
                .FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "PT_Ring_Fire") ?? ring;
            before = FireResistance();
            bool equipped = p.EquipItem(ring, true);
            yield return new WaitForSecondsRealtime(1.5f);

            worn = FireResistance();
            p.UnequipItem(ring, true);
            yield return new WaitForSecondsRealtime(1.5f);

            off = FireResistance();
            Note(sb, string.Format("window off, utility slot (equipped {0}): before {1:0.###}, worn {2:0.###}, taken off {3:0.###} -> {4}",
                equipped, before, worn, off,
                equipped && worn > before + 0.001f && Mathf.Abs(off - before) < 0.001f ? "PASS" : "FAIL"));

            Inventory bag = p.GetInventory();
            p.UnequipItem(ring, true);
            ItemDrop.ItemData belt = Give(p, "PT_BeltKvasirsBlood");
            if (belt == null)
            {
                Note(sb, "Kvasir's Blood, window off: no belt given -> FAIL");
            }
            else
            {
                belt.m_customData["pt.loot"] = LootAffixes.Encode(new List<LootAffixes.Rolled>
                {
                    new LootAffixes.Rolled { Id = LootAffixes.MeadSlots.Id, Value = 2f },
                    new LootAffixes.Rolled { Id = LootAffixes.KvasirMeadDuration.Id, Value = 25f },
                    new LootAffixes.Rolled { Id = LootAffixes.KvasirMeadPotency.Id, Value = 25f },
                    new LootAffixes.Rolled { Id = LootAffixes.AllResistMinus.Id, Value = SweepRadius },
                });
                bool beltEquipped = p.EquipItem(belt, true);
                // Cell 0,0 is cleared so the mead is placed exactly where the belt is expected to
                // drink from.
                ItemDrop.ItemData first = bag.GetItemAt(0, 0);
                if (first != null)
                    bag.RemoveItem(first);
                bool placed = bag.AddItem("MeadTasty", 3, 1, 0, p.GetPlayerID(), p.GetPlayerName(),
                    new Vector2i(0, 0), false, false, true) != null;
                ItemDrop.ItemData mead = bag.GetItemAt(0, 0);
                StatusEffect effect = mead?.m_shared?.m_consumeStatusEffect;
                int effectHash = effect != null ? effect.NameHash() : 0;
                yield return new WaitForSecondsRealtime(2f);

                StatusEffect active = effectHash != 0 ? p.GetSEMan().GetStatusEffect(effectHash) : null;
                Note(sb, string.Format("Kvasir's Blood, window off: worn {0}/{1}, mead placed {2} ({3} at 0,0), drunk {4} (stack {5}, timer {6:0.#}) -> {7}",
                    beltEquipped, UniqueBelts.Worn(p, "PT_BeltKvasirsBlood") != null, placed,
                    mead?.m_dropPrefab?.name ?? AgNone, active != null, mead?.m_stack, active?.m_ttl,
                    beltEquipped && active != null && mead != null && mead.m_stack == 2 ? "PASS" : "FAIL"));
                p.UnequipItem(belt, true);
            }

            PassiveTree.Gear.Module.Enabled.Value = wasEnabled;
            yield return new WaitForSecondsRealtime(1f);
            if (!string.IsNullOrEmpty(Out))
                File.WriteAllText(Out, sb.ToString());
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }
    }
}
