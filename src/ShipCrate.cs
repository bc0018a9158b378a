/*
 * Turns a hammer removal of a ship or portal that is out of range of its crafting station into a
 * crate item, and later rebuilds the piece from that crate with its saved state. Ensure builds one
 * crate prefab per ship or portal prefab by cloning the hammer, giving it a one-piece build table
 * and a scaled-down model. The RemovePiece prefix leads through Decide to Pack or PackPortal,
 * which copy ZDO values into the crate item's custom data and destroy the piece. Placing reverses
 * this: TryPlace records the held crate in the static placing field, Have and Consume make the
 * placement free, and Created writes the saved values onto the new piece's ZDO. Weight and Tip
 * read the same custom-data keys to add hold weight and describe the crate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Packs a ship or a portal, removed with the hammer away from its bench, into a crate item, and sets it
    // back up from that crate as it stood: creator, builder's name, damage, marks, upgrades and hold.
    public static class ShipCrate
    {
        // the shipwright's name on the ship's ZDO.
        internal const string WrightKey = "pt.shipwright";
        /// <summary>
        /// The crate prefab name is this prefix plus the source prefab's name; IsCrate,
        /// PortableShip and Tip tell ships from portals by these two prefixes.
        /// </summary>
        private const string Prefix = "PT_PackedShip_";
        private const string PortalPrefix = "PT_PackedPortal_";
        /// <summary>
        /// The pt.pack keys below are the crate item's custom-data keys; the Pack methods write
        /// them and the placement patches read them back.
        /// </summary>
        private const string KShip = "pt.pack.ship";
        private const string KBy = "pt.pack.by";
        private const string KByName = "pt.pack.byname";
        private const string KHp = "pt.pack.hp";
        /// <summary>
        /// Each mark is stored under this prefix plus its name, so a stormkeel mark becomes the key
        /// pt.pack.b.stormkeel.
        /// </summary>
        private const string KMark = "pt.pack.b.";
        private const string KTag = "pt.pack.tag";
        private const string KTagBy = "pt.pack.tagby";
        private const string KGate = "pt.pack.gate";
        /// <summary>
        /// The five mark names Pack saves and Created restores; a mark is saved only when its level
        /// is above zero.
        /// </summary>
        private static readonly string[] Marks = { "stormkeel", "deephold", "anchor", "salvage", "hull" };
        // the hold's contents, saved with the crate; their weight is added to the crate's own.
        private const string KHold = "pt.pack.hold";
        // one crate item prefab per ship or portal prefab, kept on an inactive shelf.
        private static readonly Dictionary<string, GameObject> crates = new();
        /// <summary>
        /// The shelf is created on first use and is kept across scene loads.
        /// </summary>
        private static Transform shelf;
        /// <summary>
        /// A handle to object.MemberwiseClone, used to give each crate a shallow copy of the
        /// hammer's shared item data, so edits to the crate's shared data leave the hammer's
        /// untouched.
        /// </summary>
        private static readonly MethodInfo copy = typeof(object).GetMethod("MemberwiseClone",
            BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Returns the shared inactive parent for crate prefabs and their build tables. Objects
        /// instantiated under an inactive parent stay inactive in the hierarchy, so they never run
        /// in the world.
        /// </summary>
        private static Transform Shelf()
        {
            if (shelf != null) return shelf;
            GameObject go = new("PT_ShipCrates");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.SetActive(false);
            shelf = go.transform;
            return shelf;
        }

        /// <summary>
        /// The local progress's stat set, or null when there is no current progress. Has and
        /// HasPortal then read as false, which turns every crate feature off.
        /// </summary>
        private static StatSet S => Progress.Current?.Stats;
        private static bool Has => S?.Has(Stat.ShipRemoveAnywhere) ?? false;
        private static bool HasPortal => S?.Has(Stat.PortalRemoveAnywhere) ?? false;

        // a portal: the arcane piece with nothing of a ship on it.
        private static bool IsPortal(GameObject go) =>
            go != null && go.GetComponent<TeleportWorld>() != null && go.GetComponentInChildren<Ship>(true) == null;

        /// <summary>
        /// Builds or repairs a crate prefab for every ship and portal prefab in the scene, then
        /// passes each one to Content.Item. It is called from three Awake/CopyOtherDB postfixes and
        /// from CrateFor, so it must be safe to repeat. A crate that already exists and still has
        /// its build table is reused. Any exception is logged rather than thrown.
        /// </summary>
        private static void Ensure(ObjectDB db, ZNetScene scene)
        {
            try
            {
                // The scene's prefab list is required. The hammer is taken from the item database
                // when there is one, and otherwise from the scene.
                if (scene == null) return;
                GameObject hammer = db?.GetItemPrefab("Hammer") ?? scene.GetPrefab("Hammer");
                PieceTable table = hammer?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
                Sprite icon = scene.GetPrefab("piece_chest_wood")?.GetComponent<Piece>()?.m_icon;
                // Without the hammer's build table there is nothing to copy for the crate's table,
                // so no crates are made.
                if (hammer == null || table == null) return;
                // The loop runs over a copy, so a change to the scene's prefab list while the loop
                // runs cannot break it.
                foreach (GameObject src in new List<GameObject>(scene.m_prefabs))
                {
                    // Crate prefabs themselves are skipped, so a crate is never made for a crate.
                    if (src == null || src.name.StartsWith(Prefix) || src.name.StartsWith(PortalPrefix)) continue;
                    bool portal = IsPortal(src);
                    if (src.GetComponent<Ship>() == null && !portal) continue;
                    Piece built = src.GetComponent<Piece>();
                    if (built == null) continue;
                    // For example, a ship prefab named Karve gets the crate id
                    // PT_PackedShip_Karve.
                    string id = (portal ? PortalPrefix : Prefix) + src.name;
                    // A crate is rebuilt when it is missing, has been destroyed, or has lost its
                    // build table.
                    if (!crates.TryGetValue(id, out GameObject crate) || crate == null ||
                        crate.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces == null)
                    {
                        if (crate != null) UnityEngine.Object.Destroy(crate);
                        crate = UnityEngine.Object.Instantiate(hammer, Shelf());
                        crate.name = id;
                        ItemDrop made = crate.GetComponent<ItemDrop>();
                        // The item data is cloned and the shared data is shallow-copied, so the
                        // name, weight and icon set below belong only to this crate.
                        made.m_itemData = made.m_itemData.Clone();
                        made.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)copy.Invoke(
                            made.m_itemData.m_shared, null);
                        // The drop prefab points to the crate itself, so dropped or saved copies
                        // of this item turn back into the crate.
                        made.m_itemData.m_dropPrefab = crate;
                        ItemDrop.ItemData.SharedData sh = made.m_itemData.m_shared;
                        if (portal)
                        {
                            sh.m_name = L.Id("item.packed-portal.name", "Packed portal") + ": " + built.m_name;
                            sh.m_description = L.Id("item.packed-portal.desc",
                                "A portal taken apart and packed into a crate. Selected on the hotbar, it opens " +
                                "building mode to set the portal back up, with its name and inscription, with " +
                                "no materials and no workbench.");
                        }
                        else
                        {
                            sh.m_name = L.Id("item.packed-ship.name", "Packed ship") + ": " + built.m_name;
                            sh.m_description = L.Id("item.packed-ship.desc",
                                "A ship taken apart and packed into a large crate. Selected on the hotbar, it " +
                                "opens building mode to set the ship back on the water, as it was, with no " +
                                "materials and no workbench.");
                        }
                        // A crate never stacks, since each one carries its own custom data. Its
                        // own weight equals the piece's materials, as computed by RecipeWeight.
                        sh.m_maxStackSize = 1;
                        sh.m_weight = RecipeWeight(built);
                        sh.m_teleportable = false;
                        sh.m_useDurability = false;
                        sh.m_canBeReparied = false;
                        sh.m_value = 0;
                        // Each crate gets its own copy of the hammer's table that offers only the
                        // source piece, in the piece's own category, with removal turned off.
                        PieceTable one = UnityEngine.Object.Instantiate(table, Shelf());
                        // Placing, CrateTable and Consume recognise crate tables by this name
                        // prefix.
                        one.name = "PT_PackedShipTable_" + src.name;
                        one.m_pieces = new List<GameObject> { src };
                        one.m_canRemovePieces = false;
                        one.m_categories = new List<Piece.PieceCategory> { built.m_category };
                        one.m_categoryLabels = new List<string> { "" };
                        one.m_selectedCategory = built.m_category;
                        sh.m_buildPieces = one;
                        // The chest prefab supplies the mesh that Dress shrinks onto the crate;
                        // the chest's icon is the badge's background.
                        Dress(crate, scene.GetPrefab("piece_chest_wood"));
                        // the crate's icon, badged with what it holds: the ship, for a ship, the portal for one.
                        Sprite badge = Compose(icon, built.m_icon);
                        // If Compose returns null (it passes through a null front icon when there
                        // is no readable back), the hammer's icons are left as they are.
                        if (badge != null) sh.m_icons = new[] { badge };
                        crates[id] = crate;
                    }
                    // Each crate is passed to Content.Item on every run, whether it was just built
                    // or reused.
                    Content.Item(crate);
                }
            }
            catch (Exception e) { Plugin.Log?.LogError("ship crates: " + e); }
        }

        /// <summary>
        /// Returns the cached crate for an id. On a miss it runs Ensure once and looks again,
        /// giving null if the prefab still does not exist; Pack and PackPortal then fail and the
        /// piece is left standing.
        /// </summary>
        private static GameObject CrateFor(string id)
        {
            if (crates.TryGetValue(id, out GameObject crate) && crate != null) return crate;
            Ensure(ObjectDB.instance, ZNetScene.instance);
            return crates.TryGetValue(id, out crate) ? crate : null;
        }

        // the crate's model is its source's at a third of the size.
        private const float CrateScale = 1f / 3f;
        /// <summary>
        /// Hides the hammer renderers under the crate's attach child and puts under it a copy of
        /// the source's visible meshes at CrateScale. The copy is centred on the crate, and the
        /// crate's box collider is fitted to it. Nothing changes if either the attach child or the
        /// source is missing.
        /// </summary>
        private static void Dress(GameObject crate, GameObject src)
        {
            Transform att = crate.transform.Find("attach");
            if (att == null || src == null) return;
            foreach (Renderer ren in att.GetComponentsInChildren<Renderer>(true))
                ren.enabled = false;
            GameObject box = new("PT_CrateModel") { layer = att.gameObject.layer };
            box.transform.SetParent(att, false);
            box.transform.rotation = crate.transform.rotation;
            box.transform.position = crate.transform.position;
            // the source's live meshes, copied under the crate in the source's own space, and their bounds.
            Bounds bb = default;
            bool any = false;
            foreach (MeshRenderer mr in src.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                // Only meshes whose whole parent chain up to the source is active are copied; see
                // Live.
                if (mf == null || mf.sharedMesh == null || !Live(mr.transform, src.transform)) continue;
                string nm = mr.name.ToLowerInvariant();
                // Meshes whose names contain snow or open are left out of the model.
                if (nm.Contains("snow") || nm.Contains("open")) continue;
                // rel maps the mesh's local space into the source root's local space, so the copy
                // keeps its place relative to the source and ignores where the source prefab
                // itself sits.
                Matrix4x4 rel = src.transform.worldToLocalMatrix * mr.transform.localToWorldMatrix;
                GameObject piece = new(mr.name) { layer = box.layer };
                piece.transform.SetParent(box.transform, false);
                piece.transform.localPosition = rel.GetColumn(3);
                piece.transform.localRotation = rel.rotation;
                piece.transform.localScale = rel.lossyScale;
                piece.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                piece.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
                Bounds m = mf.sharedMesh.bounds;
                // Each of the 8 corners of the mesh bounds is taken from the index bits: bit 0
                // picks the -x or +x extent, bit 1 y, bit 2 z. For example, i = 5 gives (+x, -y,
                // +z). Each corner is mapped through rel into bb.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = m.center + Vector3.Scale(m.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = rel.MultiplyPoint3x4(c);
                    if (any) bb.Encapsulate(p);
                    else { bb = new Bounds(p, Vector3.zero); any = true; }
                }
            }
            // When no mesh passed the filters, the empty model is removed and the renderers hidden
            // earlier are turned back on.
            if (!any)
            {
                // nothing live to scale onto: leave the hammer's own body as it is, not half-restyled.
                UnityEngine.Object.Destroy(box);
                foreach (Renderer ren in att.GetComponentsInChildren<Renderer>(true)) ren.enabled = true;
                return;
            }
            // scaled down and centred on the crate, with the collider fitted to it.
            box.transform.localScale = Vector3.one * CrateScale;
            // Shifting by the rotated, scaled bounds centre puts the model's visual centre on the
            // crate's origin. For example, a centre of (0, 3, 0) at one third scale moves the
            // model down by 1 along the crate's up axis.
            box.transform.position = crate.transform.position - crate.transform.rotation
                * (bb.center * CrateScale);
            BoxCollider col = crate.transform.Find("collider")?.GetComponent<BoxCollider>();
            if (col != null)
            {
                // The collider is reset to the crate's origin and sized to the scaled bounds. For
                // example, a 6 by 9 by 3 bounds gives a 2 by 3 by 1 box.
                col.transform.localPosition = Vector3.zero;
                col.transform.localRotation = Quaternion.identity;
                col.transform.localScale = Vector3.one;
                col.center = Vector3.zero;
                col.size = bb.size * CrateScale;
            }
        }

        /// <summary>
        /// Walks from t up through its parents. It returns false at the first inactive object below
        /// top, and true on reaching top, whose own active state is ignored. It also returns true
        /// when top is never reached.
        /// </summary>
        private static bool Live(Transform t, Transform top)
        {
            for (; t != null; t = t.parent)
            {
                if (!t.gameObject.activeSelf && t != top) return false;
                if (t == top) return true;
            }
            return true;
        }

        // A sprite's own pixels, read through its atlas; null where they cannot be read.
        private static Texture2D Read(Sprite s)
        {
            // The whole source texture is blitted into a temporary render texture, and only the
            // sprite's rectangle is read from it. This also works for textures that are not
            // readable on the CPU.
            if (s == null || s.texture == null) return null;
            RenderTexture tmp = null;
            RenderTexture prev = RenderTexture.active;
            try
            {
                Rect rect = s.textureRect;
                // Width and height are rounded and kept at least 1, so a degenerate rectangle
                // still produces a 1 by 1 texture.
                int w = Mathf.Max(1, Mathf.RoundToInt(rect.width)), h = Mathf.Max(1, Mathf.RoundToInt(rect.height));
                tmp = RenderTexture.GetTemporary(s.texture.width, s.texture.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(s.texture, tmp);
                RenderTexture.active = tmp;
                Texture2D own = new(w, h, TextureFormat.RGBA32, false);
                own.ReadPixels(new Rect(rect.x, rect.y, w, h), 0, 0);
                own.Apply(false, false);
                return own;
            }
            catch { return null; }
            finally
            {
                // The previously active render texture is restored and the temporary one released
                // on every path, including the exception path that returns null.
                RenderTexture.active = prev;
                if (tmp != null) RenderTexture.ReleaseTemporary(tmp);
            }
        }

        // The back picture with the front one laid over its lower right corner at the given share of its
        // size; where the back is see-through the front's own pixels show. Without a readable back the
        // front is returned as it is.
        internal static Sprite Compose(Sprite back, Sprite front, float size = 0.74f)
        {
            // Both sprites are read into new textures. The canvas becomes the returned sprite's
            // texture, and the overlay copy is destroyed once it has been blended in.
            Texture2D canvas = Read(back);
            Texture2D over = Read(front);
            if (canvas == null) return front;
            if (over != null)
            {
                int w = canvas.width, h = canvas.height;
                // For example, a 64 by 64 back at size 0.74 gives a 47 by 47 overlay (47.36
                // rounded) starting at column 17. Unity's pixel rows run from the bottom, so rows
                // 0 to 46 are the lower part.
                int ow = Mathf.RoundToInt(w * size), oh = Mathf.RoundToInt(h * size);
                int left = w - ow;
                Color[] px = canvas.GetPixels();
                for (int y = 0; y < oh; y++)
                {
                    for (int x = 0; x < ow; x++)
                    {
                        // Each canvas pixel samples the front bilinearly at its cell centre, so a
                        // front of any size is resampled to fit the overlay square.
                        Color top = over.GetPixelBilinear((x + 0.5f) / ow, (y + 0.5f) / oh);
                        int at = y * w + left + x;
                        Color under = px[at];
                        // The blend weight is the front's alpha: alpha 0 keeps the back pixel, and
                        // alpha 1 takes the front's colour with the higher of the two alphas. A
                        // clear back under an opaque front therefore ends up opaque.
                        px[at] = Color.Lerp(under, new Color(top.r, top.g, top.b, Mathf.Max(under.a, top.a)), top.a);
                    }
                }
                canvas.SetPixels(px);
                canvas.Apply(false, false);
                UnityEngine.Object.Destroy(over);
            }
            // The composed texture is kept across scene loads, because the sprite lives on the
            // crate prefab's shared data.
            canvas.wrapMode = TextureWrapMode.Clamp;
            UnityEngine.Object.DontDestroyOnLoad(canvas);
            return Sprite.Create(canvas, new Rect(0f, 0f, canvas.width, canvas.height), new Vector2(0.5f, 0.5f),
                back.pixelsPerUnit);
        }

        // What the piece's building materials weigh together.
        internal static float RecipeWeight(Piece piece)
        {
            // The sum of each requirement's item weight times its amount; entries with no item or
            // a non-positive amount are skipped. For example, 10 items weighing 2 and 4 weighing
            // 0.5 give 22.
            float total = 0f;
            if (piece?.m_resources != null)
            {
                foreach (Piece.Requirement req in piece.m_resources)
                {
                    ItemDrop.ItemData.SharedData sh = req?.m_resItem?.m_itemData?.m_shared;
                    if (sh != null && req.m_amount > 0) total += sh.m_weight * req.m_amount;
                }
            }
            return total;
        }

        // The extra weight a crate carries for its hold: what is packed in it, cached for a few seconds,
        // and nothing when the hold is empty.
        internal static float HoldWeight(ItemDrop.ItemData it)
        {
            // The base64 hold string itself is the cache key, so crates holding the same contents
            // share one entry.
            if (it?.m_customData == null || !it.m_customData.TryGetValue(KHold, out string packed) ||
                string.IsNullOrEmpty(packed)) return 0f;
            // A cached value younger than 5 seconds of unscaled time is returned without loading
            // the inventory again.
            if (holdWeights.TryGetValue(packed, out var held) && Time.unscaledTime - held.Item2 < 5f)
                return held.Item1;
            float total = 0f;
            try
            {
                // The saved hold is loaded into a scratch inventory to total its items' weights.
                // On failure the partial total is cached, with a warning logged.
                Inventory inv = new(KHold, null, 16, 16);
                inv.Load(new ZPackage(packed));
                foreach (ItemDrop.ItemData one in inv.GetAllItems())
                    if (one?.m_shared != null) total += one.GetWeight(-1);
            }
            catch (Exception e) { Plugin.Log?.LogWarning("ship crate hold weight: " + e.Message); }
            // When the cache holds more than 64 entries it is emptied completely before the new
            // entry is added.
            if (holdWeights.Count > 64) holdWeights.Clear();
            holdWeights[packed] = (total, Time.unscaledTime);
            return total;
        }
        private static bool IsCrate(ItemDrop.ItemData it)
            => it?.m_dropPrefab != null &&
               (it.m_dropPrefab.name.StartsWith(Prefix) || it.m_dropPrefab.name.StartsWith(PortalPrefix));
        /// <summary>
        /// Value tuple: the hold's total weight and the unscaled time it was computed.
        /// </summary>
        private static readonly Dictionary<string, (float, float)> holdWeights = new();
        /// <summary>
        /// Teleport verdicts per hold string. Unlike the weights these never expire, because the
        /// verdict depends only on the saved contents.
        /// </summary>
        private static readonly Dictionary<string, bool> holdPasses = new();

        // Whether a ship crate may go through a portal: only when nothing in her hold is barred from
        // teleporting. A portal crate never may.
        public static bool PortableShip(ItemDrop.ItemData it)
        {
            // Only the ship prefix passes, so portal crates and any other item get false.
            if (it?.m_dropPrefab == null || !it.m_dropPrefab.name.StartsWith(Prefix)) return false;
            // A ship crate with no saved hold always passes.
            if (it.m_customData == null || !it.m_customData.TryGetValue(KHold, out string packed) ||
                string.IsNullOrEmpty(packed)) return true;
            if (holdPasses.TryGetValue(packed, out bool ok)) return ok;
            // The verdict starts false, so a hold that fails to load keeps the crate from
            // teleporting.
            ok = false;
            try
            {
                Inventory inv = new(KHold, null, 16, 16);
                inv.Load(new ZPackage(packed));
                ok = true;
                foreach (ItemDrop.ItemData one in inv.GetAllItems())
                {
                    // An item with no shared data counts as barred, like an item marked not
                    // teleportable.
                    if (one?.m_shared == null || !one.m_shared.m_teleportable) { ok = false; break; }
                }
            }
            catch (Exception e) { Plugin.Log?.LogWarning("ship crate hold check: " + e.Message); }
            if (holdPasses.Count > 64) holdPasses.Clear();
            holdPasses[packed] = ok;
            return ok;
        }
        /// <summary>
        /// Reads a custom-data value as an invariant-culture float, returning d when the data, the
        /// key or a parseable number is missing.
        /// </summary>
        private static float F(ItemDrop.ItemData it, string k, float d = 0f)
            => it?.m_customData != null && it.m_customData.TryGetValue(k, out string v) &&
               float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : d;

        // The removal verdict, for the tests.
        internal static bool PackOnRemoveForTest(Player p, Piece piece)
        {
            // Runs Decide with a result that starts false, so when the game's own removal would
            // run, the test sees false.
            bool r = false;
            Decide(p, piece, ref r);
            return r;
        }

        // Whether the hammer's removal goes on as the game's own (true), or a ship or portal out of reach of
        // its bench is packed into a crate instead.
        private static bool Decide(Player __instance, Piece piece, ref bool __result)
        {
            // Returns true to let the game's removal run, or false after handling the removal
            // itself, with __result saying whether a crate was made. Ships need ShipRemoveAnywhere
            // and portals need PortalRemoveAnywhere.
            if (!Has && !HasPortal) return true;
            Ship ship = piece.GetComponentInChildren<Ship>();
            bool portal = ship == null && IsPortal(piece.gameObject);
            // A piece that contains a Ship is handled as a ship only with Has; otherwise it must
            // be a portal and HasPortal must be set. Any other piece goes to the game.
            if (ship == null ? !portal || !HasPortal : !Has) return true;
            CraftingStation station = piece.m_craftingStation;
            // Packing only happens away from the bench: a piece with no crafting station, or one
            // whose station is within range of the player, is left to normal removal.
            if (station == null ||
                CraftingStation.HaveBuildStationInRange(station.m_name, __instance.transform.position) != null)
                return true;
            // Any piece that normal removal would refuse (not removable, inside a no-build
            // location, in a private area the player cannot access, or failing CanBeRemoved) is
            // handed back to the game unchanged.
            if (!piece.m_canBeRemoved || Location.IsInsideNoBuildLocation(piece.transform.position) ||
                !PrivateArea.CheckAccess(piece.transform.position, 0f, true, false) || !piece.CanBeRemoved())
                return true;
            if (portal)
            {
                __result = PackPortal(__instance, piece);
                return !__result;
            }
            Container hold = piece.GetComponentInChildren<Container>();
            ZDO holdZdo = hold != null && hold.m_nview != null && hold.m_nview.IsValid() ? hold.m_nview.GetZDO() : null;
            // A hold open locally or marked in use on its ZDO blocks packing. The removal is then
            // consumed with __result false, so neither the game nor this code removes the ship.
            if (hold != null && (hold.IsInUse() || holdZdo != null && holdZdo.GetInt(ZDOVars.s_inUse, 0) == 1))
            {
                __instance.Message(MessageHud.MessageType.Center,
                    L.Id("ui.ship-crate.hold-in-use", "Someone has the hold open - close it first"), 0, null, false);
                __result = false;
                return false;
            }
            __result = Pack(__instance, piece, ship);
            return !__result;
        }

        // The ship into a crate in the player's hands: creator, builder's name, hull, marks, upgrades and hold.
        private static bool Pack(Player p, Piece piece, Ship ship)
        {
            // Copies the ship's state into a fresh crate item, moves the hold's items into it,
            // gives the crate to the player and destroys the ship. It returns false, without
            // changing anything, when the ship has no valid network view or no crate prefab exists
            // for it.
            ZNetView nv = piece.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return false;
            string name = Utils.GetPrefabName(piece.gameObject);
            GameObject crate = CrateFor(Prefix + name);
            if (crate == null) return false;
            ZDO zdo = nv.GetZDO();
            // The item data is cloned from the crate prefab, so each packed crate has its own
            // custom data.
            ItemDrop.ItemData it = crate.GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = crate;
            it.m_stack = 1;
            if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
            CultureInfo inv = CultureInfo.InvariantCulture;
            it.m_customData[KShip] = name;
            // The creator id is stored as an invariant integer string; Created and Unpack parse it
            // back and ignore zero.
            it.m_customData[KBy] = piece.GetCreator().ToString(inv);
            string wright = zdo.GetString(WrightKey, "");
            // When the ship's ZDO has no shipwright name, the packer's own name is used if they
            // are the creator. Otherwise the creator's name is looked up among current players,
            // falling back to empty.
            if (string.IsNullOrEmpty(wright))
                wright = piece.GetCreator() != p.GetPlayerID()
                    ? Player.GetPlayer(piece.GetCreator())?.GetPlayerName() ?? ""
                    : p.GetPlayerName();
            it.m_customData[KByName] = wright;
            WearNTear wnt = piece.GetComponent<WearNTear>();
            // Health is saved as a fraction of the piece's maximum, clamped to 0 to 1 and written
            // with up to three decimals. For example, 750 of 1000 is stored as 0.75.
            if (wnt != null && wnt.m_health > 0f)
                it.m_customData[KHp] = Mathf.Clamp01(zdo.GetFloat(ZDOVars.s_health, wnt.m_health) / wnt.m_health)
                    .ToString("0.###", inv);
            foreach (string k in Marks)
            {
                float level = Built.Get(nv, k);
                if (level > 0f) it.m_customData[KMark + k] = level.ToString("R", inv);
            }
            ShipyardCrate.Pack(ship, it);
            Container hold = piece.GetComponentInChildren<Container>();
            // The container is loaded first, so its inventory reflects the ZDO before it is saved
            // and emptied.
            if (hold != null) hold.Load();
            if (hold != null && hold.GetInventory().NrOfItems() > 0)
            {
                ZPackage pkg = new();
                hold.GetInventory().Save(pkg);
                // The hold is saved as base64 in the crate. The container is then emptied and
                // saved, so the items exist only in the crate.
                it.m_customData[KHold] = pkg.GetBase64();
                hold.GetInventory().RemoveAll();
                hold.Save();
            }
            Vector3 where = piece.transform.position;
            // When the inventory has no room, the crate is dropped one unit in front of and above
            // the player.
            if (!p.GetInventory().AddItem(it))
                ItemDrop.DropItem(it, 1, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
            p.m_removeEffects.Create(where, Quaternion.identity, null, 1f, -1, default(ZDOID));
            // Ownership is claimed before destroying the piece through ZNetScene.
            nv.ClaimOwnership();
            ZNetScene.instance.Destroy(piece.gameObject);
            p.Message(MessageHud.MessageType.Center, L.Id("ui.ship-crate.packed", "Ship packed into a crate"), 0, null, false);
            // The equipped tool's attack animation is played, as with a normal hammer removal.
            ItemDrop.ItemData tool = p.GetRightItem();
            if (tool != null)
            {
                p.FaceLookDirection();
                p.m_zanim.SetTrigger(tool.m_shared.m_attack.m_attackAnimation);
            }
            return true;
        }

        internal static bool PackPortalForTest(Player p, Piece piece) => PackPortal(p, piece);

        internal static bool HeldForTest(Player p) => Held(p) != null;

        // The portal into a crate in the player's hands: creator, name, name author, gate link and durability.
        private static bool PackPortal(Player p, Piece piece)
        {
            // Works like Pack for a portal: creator, tag and tag author, a GoldlightGate link when
            // valid, and the health fraction go into the crate, then the portal is destroyed.
            // Portals have no hold.
            ZNetView nv = piece.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return false;
            string name = Utils.GetPrefabName(piece.gameObject);
            GameObject crate = CrateFor(PortalPrefix + name);
            if (crate == null) return false;
            ZDO zdo = nv.GetZDO();
            CultureInfo inv = CultureInfo.InvariantCulture;
            ItemDrop.ItemData it = crate.GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = crate;
            it.m_stack = 1;
            if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
            it.m_customData[KShip] = name;
            it.m_customData[KBy] = piece.GetCreator().ToString(inv);
            it.m_customData[KTag] = zdo.GetString(ZDOVars.s_tag, "");
            it.m_customData[KTagBy] = zdo.GetString(ZDOVars.s_tagauthor, "");
            // A valid link is written as position, rotation and name, in that order; Unpack reads
            // them back in the same order.
            GoldlightGate.Link link = GoldlightGate.LinkOf(zdo);
            if (link.Valid)
            {
                ZPackage gate = new();
                gate.Write(link.Pos);
                gate.Write(link.Rot);
                gate.Write(link.Name ?? "");
                it.m_customData[KGate] = gate.GetBase64();
            }
            WearNTear wnt = piece.GetComponent<WearNTear>();
            if (wnt != null && wnt.m_health > 0f)
                it.m_customData[KHp] = Mathf.Clamp01(zdo.GetFloat(ZDOVars.s_health, wnt.m_health) / wnt.m_health)
                    .ToString("0.###", inv);
            Vector3 where = piece.transform.position;
            if (!p.GetInventory().AddItem(it))
                ItemDrop.DropItem(it, 1, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
            p.m_removeEffects.Create(where, Quaternion.identity, null, 1f, -1, default(ZDOID));
            nv.ClaimOwnership();
            ZNetScene.instance.Destroy(piece.gameObject);
            p.Message(MessageHud.MessageType.Center, L.Id("ui.portal-crate.packed", "Portal packed into a crate"), 0, null, false);
            ItemDrop.ItemData tool = p.GetRightItem();
            if (tool != null)
            {
                p.FaceLookDirection();
                p.m_zanim.SetTrigger(tool.m_shared.m_attack.m_attackAnimation);
            }
            return true;
        }

        // The crate in the player's right hand, if it is one and still in the inventory.
        private static ItemDrop.ItemData Held(Player p)
        {
            // The right-hand item counts as a crate only if it has a crate prefix and is still in
            // the player's inventory.
            ItemDrop.ItemData it = p != null ? p.GetRightItem() : null;
            return IsCrate(it) && p.GetInventory().ContainsItem(it) ? it : null;
        }

        // Whether the crate in hand holds this very piece.
        internal static bool Packed(Player p, Piece piece)
        {
            // Matches the piece's prefab name against the name saved under KShip, so any crate of
            // the same ship or portal type matches.
            ItemDrop.ItemData it = Held(p);
            return it != null && piece != null && it.m_customData != null &&
                   it.m_customData.TryGetValue(KShip, out string s) &&
                   s == Utils.GetPrefabName(piece.gameObject);
        }

        // Whether the local player is setting a piece up out of a crate: during its placement, or with a
        // crate's table in hand.
        internal static bool Placing(Player p)
            => p != null && p == Player.m_localPlayer && (placing != null || p.m_buildPieces != null &&
               p.m_buildPieces.name.StartsWith("PT_PackedShipTable_") && Held(p) != null);

        // A portal set back up: creator, name, name author, gate link and durability as the crate carried them.
        private static void Unpack(Piece piece, ItemDrop.ItemData crate)
        {
            // Restores a portal's ZDO from crate data. Each value is written only when its key is
            // present; a zero or unparsable creator, and an unreadable gate, are skipped.
            ZNetView nv = piece.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            ZDO zdo = nv.GetZDO();
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (crate.m_customData.TryGetValue(KBy, out string b) &&
                long.TryParse(b, NumberStyles.Integer, inv, out long who) && who != 0)
            {
                zdo.Set(ZDOVars.s_creator, who);
                piece.m_creator = who;
            }
            if (crate.m_customData.TryGetValue(KTag, out string tag)) zdo.Set(ZDOVars.s_tag, tag ?? "");
            if (crate.m_customData.TryGetValue(KTagBy, out string tagby)) zdo.Set(ZDOVars.s_tagauthor, tagby ?? "");
            if (crate.m_customData.TryGetValue(KGate, out string gate) && !string.IsNullOrEmpty(gate))
            {
                try
                {
                    ZPackage g = new(gate);
                    // The reads follow the write order in PackPortal; a malformed package is
                    // logged and the other restored values stay.
                    GoldlightGate.Restore(zdo, g.ReadVector3(), g.ReadQuaternion(), g.ReadString());
                }
                catch (Exception e) { Plugin.Log?.LogWarning("portal crate gate: " + e.Message); }
            }
            WearNTear wnt = piece.GetComponent<WearNTear>();
            // Health is the saved fraction of the new piece's maximum, at least 1. For example,
            // 0.75 of 1000 gives 750, and 0 gives 1.
            if (wnt != null && crate.m_customData.ContainsKey(KHp))
                zdo.Set(ZDOVars.s_health, Mathf.Max(1f, F(crate, KHp, 1f) * wnt.m_health));
        }

        // the crates are made whenever the item database or the scene comes up.
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class DB_Awake { private static void Postfix(ObjectDB __instance) => Ensure(__instance, ZNetScene.instance); }
        /// <summary>
        /// Every entry point calls Ensure, which skips crates that still have their build table and
        /// rebuilds the rest.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class DB_Copy { private static void Postfix(ObjectDB __instance) => Ensure(__instance, ZNetScene.instance); }
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Scene_Awake { private static void Postfix(ZNetScene __instance) => Ensure(ObjectDB.instance, __instance); }
        /// <summary>
        /// Every crate's weight gets its hold's weight added; a crate with no hold adds 0.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeight", new[] { typeof(int) })]
        private static class Weight
        {
            // Adds the hold's weight after GetWeight returns, so the crate's own base weight and
            // the hold are counted together.
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                if (IsCrate(__instance)) __result += HoldWeight(__instance);
            }
        }

        /// <summary>
        /// Runs the local player's own removal raycast to find the piece the hammer targets, and
        /// lets Decide settle it.
        /// </summary>
        [HarmonyPatch(typeof(Player), "RemovePiece")]
        private static class Remove
        {
            /// <summary>
            /// Runs at high priority, so the crate decision is made before lower-priority prefixes
            /// on RemovePiece.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            private static bool Prefix(Player __instance, ref bool __result)
            {
                // Other players, players without either stat, and a missing game camera all get
                // the normal removal.
                if (__instance != Player.m_localPlayer || (!Has && !HasPortal) || GameCamera.instance == null) return true;
                Transform cam = GameCamera.instance.transform;
                // A 50-unit ray from the camera using the player's removal layer mask; a miss, or
                // a hit at or beyond the player's placement distance, leaves removal to the game.
                if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, __instance.m_removeRayMask))
                    return true;
                if (UnityEngine.Vector3.Distance(hit.point, __instance.m_eye.position) >= __instance.m_maxPlaceDistance)
                    return true;
                Piece piece = hit.collider.GetComponentInParent<Piece>();
                if (piece == null) return true;
                return Decide(__instance, piece, ref __result);
            }
        }

        // the crate's table offers its one piece whatever the game's own availability check made of it, or
        // the crate opens empty.
        [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
        private static class CrateTable
        {
            /// <summary>
            /// Adds each piece of a crate table to the available list and to its category list,
            /// skipping pieces already there. A piece in category All goes into every category
            /// list; an index outside the lists is skipped.
            /// </summary>
            private static void Postfix(PieceTable __instance)
            {
                if (__instance == null || !__instance.name.StartsWith("PT_PackedShipTable_") ||
                    __instance.m_pieces == null) return;
                foreach (GameObject one in __instance.m_pieces)
                {
                    Piece build = one != null ? one.GetComponent<Piece>() : null;
                    if (build == null || __instance.m_availablePieces.Contains(build)) continue;
                    __instance.m_availablePieces.Add(build);
                    List<List<Piece>> cats = __instance.m_availablePiecesByCategory;
                    if (build.m_category == Piece.PieceCategory.All)
                        foreach (List<Piece> l in cats) l.Add(build);
                    else if ((int)build.m_category >= 0 && (int)build.m_category < cats.Count)
                        cats[(int)build.m_category].Add(build);
                }
            }
        }

        // holding the piece's crate meets the piece's requirements, for the local player only.
        [HarmonyPatch(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static class Have
        {
            // Only turns a false result true, for the local player holding a crate whose saved
            // name matches the piece.
            private static void Postfix(Player __instance, Piece piece, ref bool __result)
            {
                if (!__result && __instance == Player.m_localPlayer && Packed(__instance, piece)) __result = true;
            }
        }

        // No materials for a piece set up out of a crate.
        [HarmonyPatch(typeof(Player), "ConsumeResources")]
        private static class Consume
        {
            /// <summary>
            /// The prefix runs very early on ConsumeResources.
            /// </summary>
            [HarmonyPriority(Priority.First + 1)]
            private static void Prefix(Player __instance, ref Piece.Requirement[] requirements)
            {
                if (!Placing(__instance)) return;
                // An empty requirements array means nothing is taken from the inventory while
                // Placing is true.
                requirements = new Piece.Requirement[0];
                LogOnce.Say("[Ящик]", "корабль из ящика поставлен без платы", false);
            }
        }

        // the crate whose piece is being placed right now; set in TryPlacePiece, cleared after each
        // UpdatePlacement.
        private static ItemDrop.ItemData placing;

        // placing the piece a crate in hand holds, for the local player; a successful placement uses the
        // crate up.
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        private static class TryPlace
        {
            /// <summary>
            /// Records the held crate only when the local player is placing the very piece it
            /// holds, and null otherwise, so a previous value never carries over.
            /// </summary>
            private static void Prefix(Player __instance, Piece piece)
            {
                placing = __instance == Player.m_localPlayer && Packed(__instance, piece)
                    ? Held(__instance) : null;
            }
            /// <summary>
            /// After a successful placement the crate is unequipped if needed and removed, so each
            /// crate yields one piece.
            /// </summary>
            private static void Postfix(Player __instance, bool __result)
            {
                if (!__result || placing == null) return;
                if (__instance.IsItemEquiped(placing)) __instance.UnequipItem(placing, false);
                __instance.GetInventory().RemoveItem(placing);
            }
        }
        /// <summary>
        /// The finalizer runs even when UpdatePlacement throws, so placing never stays set past
        /// that call.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        private static class Placement { private static void Finalizer() => placing = null; }

        // A piece built out of the crate in hand: a portal gets its own state back, a ship her creator,
        // builder's name, marks, upgrades, hull and hold.
        [HarmonyPatch(typeof(Piece), "SetCreator")]
        private static class Created
        {
            /// <summary>
            /// Runs last among SetCreator postfixes, so its writes to the creator and ZDO come
            /// after the others. It acts only while placing is set.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Piece __instance)
            {
                ItemDrop.ItemData it = placing;
                if (it == null || it.m_customData == null) return;
                // Portals take the Unpack path. Ships need a Ship component on the root and a
                // valid network view.
                if (IsPortal(__instance.gameObject)) { Unpack(__instance, it); return; }
                Ship ship = __instance.GetComponent<Ship>();
                ZNetView nv = __instance.GetComponent<ZNetView>();
                if (ship == null || nv == null || !nv.IsValid()) return;
                ZDO zdo = nv.GetZDO();
                CultureInfo inv = CultureInfo.InvariantCulture;
                // A zero or unparsable creator leaves the creator SetCreator just assigned.
                if (it.m_customData.TryGetValue(KBy, out string b) &&
                    long.TryParse(b, NumberStyles.Integer, inv, out long who) && who != 0)
                {
                    // the ship keeps the creator she had when she was packed.
                    zdo.Set(ZDOVars.s_creator, who);
                    __instance.m_creator = who;
                }
                if (it.m_customData.TryGetValue(KByName, out string bn)) zdo.Set(WrightKey, bn ?? "");
                // the ship's marks, back onto her ZDO in one write.
                List<(string, float)> marks = new();
                // All five marks are written, with 0 for any the crate lacks, so the new ship gets
                // exactly the packed marks.
                foreach (string k in Marks) marks.Add((k, F(it, KMark + k, 0f)));
                Built.Mark(nv, marks.ToArray());
                // the upgrades are restored; should that fail, the packed set is kept on her ZDO for recovery.
                if (it.m_customData.TryGetValue("pt.ship.shipyard.unrestored", out string sy)) zdo.Set("pt.ship.shipyard.unrestored", sy);
                // If unpacking the upgrades throws, the full packed set under pt.ship.shipyard is
                // copied to the ZDO key pt.ship.shipyard.unrestored and a warning is logged.
                try { ShipyardCrate.Unpack(ship, it); }
                catch (Exception e)
                {
                    if (it.m_customData.TryGetValue("pt.ship.shipyard", out string all)) zdo.Set("pt.ship.shipyard.unrestored", all);
                    Plugin.Log?.LogWarning("ship crate upgrades retained for recovery: " + e.Message);
                }
                WearNTear wnt = __instance.GetComponent<WearNTear>();
                // Health is restored as in Unpack: the fraction times the maximum, at least 1.
                if (wnt != null && it.m_customData.ContainsKey(KHp))
                    zdo.Set(ZDOVars.s_health, UnityEngine.Mathf.Max(1f, F(it, KHp, 1f) * wnt.m_health));
                // Every container on the new ship is passed to CraftShip.Grow before the hold is
                // loaded into the first one found.
                foreach (Container crateBarrel in __instance.GetComponentsInChildren<Container>())
                    CraftShip.Grow(crateBarrel);
                // and the hold, as it was packed.
                Container c = __instance.GetComponentInChildren<Container>();
                // The hold is loaded into the first container found and saved to its ZDO. A load
                // failure is logged, and the rest of the restore stands.
                if (c != null && it.m_customData.TryGetValue(KHold, out string hold) && !string.IsNullOrEmpty(hold))
                {
                    try { c.GetInventory().Load(new ZPackage(hold)); c.Save(); }
                    catch (Exception e) { Plugin.Log?.LogWarning("ship crate hold: " + e.Message); }
                }
            }
        }

        // The crate's tooltip: what it holds and in what state.
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class Tip
        {
            // Adds lines to the tooltip of crate items with a saved KShip name, showing the
            // piece's display name when the scene has the prefab and the raw prefab name
            // otherwise. Portal crates show name, link and durability; ship crates show builder,
            // hull, marks and hold.
            private static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                if (!IsCrate(item) || item.m_customData == null ||
                    !item.m_customData.TryGetValue(KShip, out string ship)) return;
                Piece b = ZNetScene.instance?.GetPrefab(ship)?.GetComponent<Piece>();
                StringBuilder sb = new StringBuilder("\n");
                if (item.m_dropPrefab.name.StartsWith(PortalPrefix))
                {
                    sb.Append("\n").Append(L.Id("ui.portal-crate.portal", "Portal") + ": <color=orange>").Append(b != null ? b.m_name : ship).Append("</color>");
                    item.m_customData.TryGetValue(KTag, out string tag);
                    sb.Append("\n").Append(L.Id("ui.portal-crate.tag", "Name") + ": <color=orange>")
                        .Append(string.IsNullOrEmpty(tag) ? L.Id("ui.portal-crate.no-tag", "none") : tag).Append("</color>");
                    if (item.m_customData.ContainsKey(KGate))
                        sb.Append("\n<color=#a5c783>• " + L.Id("ui.portal-crate.inscribed", "Inscribed link kept") + "</color>");
                    if (item.m_customData.ContainsKey(KHp))
                        sb.Append("\n" + L.Id("ui.portal-crate.durability", "Durability") + ": <color=orange>")
                            .Append(Mathf.RoundToInt(F(item, KHp, 1f) * 100f)).Append("%</color>");
                    __result += Localization.instance != null ? Localization.instance.Localize(sb.ToString()) : sb.ToString();
                    return;
                }
                sb.Append("\n").Append(L.Id("ui.ship-crate.ship", "Ship") + ": <color=orange>").Append(b != null ? b.m_name : ship).Append("</color>");
                item.m_customData.TryGetValue(KByName, out string sname);
                sb.Append("\n").Append(L.Id("ui.ship-crate.built-by", "Built by") + ": <color=orange>")
                    .Append(string.IsNullOrEmpty(sname) ? L.Id("ui.ship-crate.unknown", "unknown") : sname).Append("</color>");
                if (item.m_customData.ContainsKey(KHp))
                    sb.Append("\n").Append(L.Id("ui.ship-crate.hull", "Hull") + ": <color=orange>")
                        .Append(Mathf.RoundToInt(F(item, KHp, 1f) * 100f)).Append("%</color>");
                // the marks she carries.
                List<string> effects = new List<string>();
                if (F(item, KMark + "stormkeel", 0f) > 0f) effects.Add(L.Id("ui.ship-crate.stormkeel", "Storm Keel: steady in a storm"));
                if (F(item, KMark + "deephold", 0f) > 0f) effects.Add(L.Id("ui.ship-crate.deephold", "Deep Hold: an extra row in the hold"));
                if (F(item, KMark + "anchor", 0f) > 0f) effects.Add(L.Id("ui.ship-crate.anchor", "Anchor"));
                if (F(item, KMark + "salvage", 0f) > 0f) effects.Add(L.Id("ui.ship-crate.salvage", "Salvage Float: the hold survives a wreck"));
                // The displayed reduction is capped at 75 percent: a saved level of 0.9 shows 75%,
                // and 0.4 shows 40%.
                if (F(item, KMark + "hull", 0f) > 0f) effects.Add(string.Format(L.Id("ui.ship-crate.sturdy-hull", "Sturdy hull: {0}% less damage"),
                    Mathf.RoundToInt(Mathf.Min(0.75f, F(item, KMark + "hull", 0f)) * 100f)));
                foreach (var e in effects) sb.Append("\n<color=#a5c783>• ").Append(e).Append("</color>");
                // what is packed in her hold, counted by item.
                if (item.m_customData.TryGetValue(KHold, out string heldpack) && !string.IsNullOrEmpty(heldpack))
                {
                    try
                    {
                        Inventory mini = new Inventory("hold", null, 8, 8);
                        mini.Load(new ZPackage(heldpack));
                        // Stacks are summed by shared item name in first-seen order. For example,
                        // stacks of 50 and 20 of one item show as a single x70 line.
                        Dictionary<string, int> tally = new Dictionary<string, int>();
                        List<string> order = new List<string>();
                        foreach (ItemDrop.ItemData one in mini.GetAllItems())
                        {
                            string iname = one.m_shared.m_name;
                            if (!tally.ContainsKey(iname)) { tally[iname] = 0; order.Add(iname); }
                            tally[iname] += one.m_stack;
                        }
                        if (order.Count > 0)
                        {
                            sb.Append("\n\n").Append(L.Id("ui.ship-crate.hold", "In the hold") + ':');
                            foreach (string iname in order) sb.Append("\n  ").Append(iname).Append(" <color=orange>x").Append(tally[iname]).Append("</color>");
                        }
                    }
                    catch { }
                }
                // The text is passed through the game's localization when it exists, otherwise
                // appended as it is.
                __result += Localization.instance != null ? Localization.instance.Localize(sb.ToString()) : sb.ToString();
            }
        }
    }
}
