/*
 * Self-test helpers for hall map runs. HmLiveCheck is a coroutine that uses the first pickable and
 * the first chest found within a radius of a point, then asserts through Ac that each produced
 * items. HmHoldForeign loads dungeon rooms or locations by name and records one release action per
 * load in hmForeign. HmMatFaults walks a transform tree and lists material and shader faults for
 * the pieces whose names are in a key set. Each renderer is checked against a shader snapshot
 * taken earlier and against the matching renderer in the game's own prefab.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{

    /// <summary>Picks a pickable and opens a chest near a spot and checks that both give what they should.</summary>
    static IEnumerator HmLiveCheck(HallMapRun run, Vector3 near, float r, string where)
    {
        Player me = Player.m_localPlayer;
        Clear(me);
        List<Pickable> pk = UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None)
            .Where(x => Vector3.Distance(x.transform.position, near) < r).ToList();
        List<Container> chests = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
            .Where(x => Vector3.Distance(x.transform.position, near) < r).ToList();
        Line($"  live things near {where}: {pk.Count} pickable(s) [{string.Join(AgComma, pk.Take(6).Select(x => Utils.GetPrefabName(x.gameObject)))}], {chests.Count} chest(s)");

        if (pk.Count > 0)
        {
            Pickable x = pk[0];
            Vector3 xAt = x.transform.position; string xName = Utils.GetPrefabName(x.gameObject);
            // Summing m_stack across all items counts a pick that merges into an existing stack,
            // not only new slots.
            int before = me.GetInventory().GetAllItems().Sum(i => i.m_stack);
            x.Interact(me, false, false);
            yield return W(1.5f);
            // This counts every ItemDrop within 3 m of where the pickable stood, which covers loot
            // that lands on the ground instead of in the bag.
            int drop = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(d => d != null && Vector3.Distance(d.transform.position, xAt) < 3f);
            int after = me.GetInventory().GetAllItems().Sum(i => i.m_stack);
            // A destroyed pickable compares equal to null under Unity's check and counts as
            // picked; otherwise the synced picked flag decides.
            bool done = x == null || x.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_picked);
            // This passes only when the pickable is picked and something arrived, for example
            // before 10 and after 13, or a drop on the ground.
            Ac(done && (after > before || drop > 0),
                $"{where}: a pickable picks as in the game ({xName}: picked {done}, got {after - before} into the bag, {drop} on the ground) and stays picked (respawn {x.m_respawnTimeMinutes} min)");
        }
        if (chests.Count > 0)
        {
            Container c = chests[0];
            c.Interact(me, false, false);
            yield return W(2f);
            int n = c.GetInventory().NrOfItems();
            // Both conditions are needed: the chest holds items and its ZDO carries the filled
            // flag.
            Ac(n > 0 && c.m_nview.GetZDO().GetBool("pt.hmap.filled"), $"{where}: a chest of the cell opens and holds the room's reward ({Utils.GetPrefabName(c.gameObject)}: {n} stack(s))");
            // Hides the inventory window that opening the chest brought up.
            InventoryGui.instance?.Hide();
        }
    }

    /// <summary>Loads the dungeon rooms and locations with these names and keeps them until released.</summary>
    static int HmHoldForeign(List<string> names)
    {
        HmReleaseForeign();
        DungeonDB db = DungeonDB.instance;
        ZoneSystem zs = ZoneSystem.instance;
        foreach (string n in names)
        {
            try
            {
                // Rooms are looked up by the stable hash of the name, and a found room is used
                // before any location is searched.
                DungeonDB.RoomData r = db != null ? db.GetRoom(n.GetStableHashCode()) : null;
                if (r != null && r.m_prefab.IsValid)
                {
                    r.m_prefab.Load();
                    // The room is copied into a local so that each release lambda captures its own
                    // room.
                    DungeonDB.RoomData x = r;
                    hmForeign.Add(() => x.m_prefab.Release());
                    continue;
                }
                // Only the first valid location with a matching prefab name is loaded, because of
                // the break.
                if (zs != null && zs.m_locations != null)
                    foreach (ZoneSystem.ZoneLocation z in zs.m_locations)
                        if (z?.m_prefabName == n && z.m_prefab.IsValid)
                        {
                            z.m_prefab.Load();
                            ZoneSystem.ZoneLocation x = z;
                            hmForeign.Add(() => x.m_prefab.Release());
                            break;
                        }
            }
            catch (Exception e) { Line("  hold " + n + ": " + e.Message); }
        }
        // Returns the size of hmForeign after this call's loads are added. A failure on one name
        // is logged and the loop continues.
        return hmForeign.Count;
    }

    /// <summary>Material faults of the pieces under root: lost materials, error or unsupported shaders,
    /// shaders that changed since `before`, and shaders that differ from the game's own prefab.</summary>
    static List<string> HmMatFaults(Transform root, HashSet<string> keys, Dictionary<Renderer, string[]> before, out int seen, out int matched)
    {
        List<string> bad = new();
        int n = 0, cmp = 0;
        void Part(Transform part)
        {
            // The game's prefab is resolved from the piece's name, and a null result means no
            // prefab comparison for this piece.
            GameObject prefab = Decor.Resolve(part.name);
            foreach (Renderer r in part.GetComponentsInChildren<Renderer>(true))
            {
                if (HmSkip(r)) continue;
                n++;
                Renderer twin = null;
                if (prefab != null)
                {
                    string rel = HmRel(part, r.transform);
                    // An empty relative path means the renderer sits on the piece's own root.
                    Transform t = rel.Length == 0 ? prefab.transform : prefab.transform.Find(rel);
                    twin = t != null ? t.GetComponent(r.GetType()) as Renderer : null;
                }
                Material[] mine = r.sharedMaterials;
                Material[] theirs = twin != null ? twin.sharedMaterials : null;
                // matched counts only renderers that have a same-typed twin in the prefab.
                if (theirs != null) cmp++;
                string[] was = before != null && before.TryGetValue(r, out string[] b) ? b : null;
                for (int j = 0; j < mine.Length; j++)
                {
                    Material m = mine[j];
                    // This labels the slot, for example "Pillar/Mesh[1]".
                    string at = part.name + (r.transform != part ? "/" + HmRel(part, r.transform) : "") + "[" + j + "]";
                    string initial = was != null && j < was.Length ? was[j] : null;
                    Material orig = theirs != null && j < theirs.Length ? theirs[j] : null;
                    if (m == null)
                    {
                        // An empty slot is only a fault if the snapshot or the prefab had a
                        // material there.
                        if (!string.IsNullOrEmpty(initial) || orig != null) bad.Add(at + ": material gone (was " + (initial ?? orig.shader?.name) + ")");
                        continue;
                    }
                    Shader s = m.shader;
                    // Only the first matching rule is reported. A mismatch with the prefab is
                    // excused for " (mac)" materials whose prefab shader can't draw here, and
                    // where the prefab uses "Standard" and the current shader is supported.
                    if (s == null || s.name == "Hidden/InternalErrorShader") bad.Add(at + ": " + m.name + " draws with the error shader");
                    else if (!s.isSupported) bad.Add(at + ": " + m.name + " shader " + s.name + " not drawable here");
                    else if (initial != null && initial != s.name) bad.Add(at + ": shader changed " + initial + " -> " + s.name);
                    else if (orig != null && orig.shader != null && orig.shader.name != s.name
                        && !(m.name.EndsWith(" (mac)", StringComparison.Ordinal) && !orig.shader.isSupported)
                        && !(orig.shader.name == "Standard" && s.isSupported)) bad.Add(at + ": " + m.name + " shader " + s.name + ", the game's prefab draws it with " + orig.shader.name);
                }
            }
        }
        void Walk(Transform t)
        {
            // A node whose name is a key is checked as one piece, and its descendants are not
            // searched for further keys.
            if (keys.Contains(t.name)) { Part(t); return; }
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i));
        }
        if (root != null) Walk(root);
        seen = n; matched = cmp;
        return bad;
    }
}
