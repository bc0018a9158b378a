/*
 * Defines five craftable quiver items and the rules by which a worn quiver feeds arrow and bolt
 * shots. Harmony postfixes on ObjectDB and ZNetScene startup call Ensure. Ensure clones an arrow
 * prefab into a hidden template for each Kind, dresses it with a back-worn mesh and registers a
 * recipe. Two more postfixes answer that recipe's per-quality costs and station levels. Each
 * quiver stores one random roll in its custom data, and ImplicitValue maps that roll into the
 * Range of the item's quality tier. At shot time AddStats takes the worn quiver's decoded affix
 * rows and implicit, scales them by the wearer's quiver affix effect and scopes shot stats to bows
 * and crossbows through ForAmmo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    //
    // Quivers: utility items worn on the back. Each opens ammo cells, carries its own rolled
    // lines and one implicit, and while worn adds them to every arrow and bolt shot.
    //
    public static class Quivers
    {
        /// <summary>
        /// Prefab names of the five authored quivers; KindOf and UpgradeStation match an item to
        /// its Kind by comparing its prefab name with these exactly.
        /// </summary>
        public const string Leather = "PoV_QuiverLeather";
        public const string Troll = "PoV_QuiverTroll";
        public const string Silver = "PoV_QuiverSilver";
        public const string Mist = "PoV_QuiverMist";
        public const string Ash = "PoV_QuiverAsh";

        /// <summary>
        /// Is treats any drop prefab whose name starts with this, compared ordinally, as a quiver,
        /// so all five ids above qualify.
        /// </summary>
        public const string PrefabPrefix = "PoV_Quiver";

        /// <summary>
        /// Object.MemberwiseClone is protected, so it is fetched by reflection to take a shallow
        /// copy of an arrow's SharedData in Make.
        /// </summary>
        private static readonly MethodInfo copy = typeof(object).GetMethod("MemberwiseClone",
            BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Templates already built, keyed by Kind id; Ensure rebuilds an entry only when it is
        /// missing or its Unity object has been destroyed, so repeated startup hooks reuse one
        /// template per kind.
        /// </summary>
        private static readonly Dictionary<string, GameObject> made = new Dictionary<string, GameObject>();
        /// <summary>
        /// Set once RegisterImplicits has attached and registered the Shown delegates, so later
        /// calls return at once.
        /// </summary>
        private static bool registered;
        /// <summary>
        /// Inactive parent of every template that survives scene loads, created on first use by
        /// Shelf.
        /// </summary>
        private static Transform shelf;
        /// <summary>
        /// Set by Ensure when the Leather and Troll templates are built.
        /// </summary>
        private static GameObject leather;
        private static GameObject troll;

        /// <summary>
        /// Custom data key whose string ItemAffixCodec.Decode turns into the quiver's rolled rows
        /// in Rows.
        /// </summary>
        private const string AffixKey = "pt.quiver.affixes";

        // A quiver rolls ONE number, the first time it is read while owned, and keeps it.
        public const string RollKey = "pt.quiver.u";

        /// <summary>
        /// Authored definition of one quiver kind; its four-entry per-quality arrays (Levels, each
        /// Cost amount list, Range) line up with qualities 1 to 4, matching the m_maxQuality that
        /// Make sets.
        /// </summary>
        public sealed class Kind
        {
            /// <summary>
            /// Arrow is the prefab cloned as the template, Station the scene prefab holding the
            /// CraftingStation, Icon the UiKit key used when no item icon is registered.
            /// </summary>
            public string Id, Name, Arrow, Station, Icon;
            public float Weight;
            public int Cells;
            public string Model;
            /// <summary>
            /// Station level needed to craft (index 0) and to reach each later quality; Recipe uses
            /// Levels[0] and UpgradeStation reads the rest.
            /// </summary>
            public int[] Levels;
            /// <summary>
            /// Resource prefab name with its amounts per quality: index 0 is the crafting cost,
            /// later indices the cost of each upgrade. Leather's DeerHide {4,2,4,6} costs 4 to
            /// craft, then 2, 4 and 6 to reach qualities 2, 3 and 4.
            /// </summary>
            public (string, int[])[] Cost;
            /// <summary>
            /// Inclusive low and high of the implicit value for each quality tier.
            /// </summary>
            public (int, int)[] Range;
            public Implicits.Def Implicit;
            /// <summary>
            /// Turns the rolled integer into the implicit Mod; the percent kinds divide by 100, so
            /// a Silver value of 8 becomes RangePct 0.08 in Inc form.
            /// </summary>
            public Func<int, Mod> Grants;
        }

        // The authored five. Each implicit value is rolled within its quality tier's range.
        public static readonly Kind[] Kinds =
        {
            K(Leather,  "Quiver of the First Hunt", "ArrowWood",       2.5f, 1, "piece_workbench", new[]{2,3,4,5},
              new[]{("DeerHide", new[]{4,2,4,6}),("LeatherScraps", new[]{6,3,6,9}),("Resin", new[]{4,0,0,0})}, new[]{(1,2),(2,3),(3,4),(4,5)},
              "tree:arrow-save", "+{0} piercing damage with arrows and bolts", v => new Mod(Stat.DamagePct, v, false){ Form = Form.Flat, Overs = new[]{Subject.Piercing} }),
            K(Troll,    "Quiver of the Ember Trail", "ArrowFire",      2.5f, 1, "piece_workbench", new[]{3,4,5,5},
              new[]{("TrollHide", new[]{4,2,4,6}),("Bronze", new[]{2,0,1,2}),("Resin", new[]{8,4,8,12})}, new[]{(2,3),(3,4),(4,5),(5,6)},
              "v2:projectiles", "+{0} fire damage with arrows and bolts", v => new Mod(Stat.DamagePct, v, false){ Form = Form.Flat, Overs = new[]{Subject.Fire} }),
            K(Silver,   "Quiver of the Snow Watch", "ArrowSilver",     3f,  2, "forge", new[]{2,3,4,5},
              new[]{("WolfPelt", new[]{6,2,4,6}),("Silver", new[]{8,2,4,6}),("FineWood", new[]{10,0,0,0})}, new[]{(6,10),(8,13),(10,16),(12,20)},
              "v2:bow", "{0}% increased effective range of arrows", v => new Mod(Stat.RangePct, v / 100f, false){ Form = Form.Inc, Overs = new[]{Subject.Falloff} }),
            K(Mist,     "Quiver of Dvergr Reckoning", "ArrowCarapace", 3f,  2, "blackforge", new[]{1,2,3,4},
              new[]{("Carapace", new[]{8,3,6,9}),("Iron", new[]{6,2,4,6}),("YggdrasilWood", new[]{12,0,0,0})}, new[]{(9,15),(12,20),(15,25),(18,30)},
              "v2:weapon-crossbows", "{0}% increased projectile speed of arrows and bolts", v => new Mod(Stat.ProjectileSpeedPct, v / 100f, false){ Form = Form.Inc }),
            K(Ash,      "Quiver of the Ashen Path",  "ArrowCharred",   3.5f, 3, "blackforge", new[]{3,4,4,4},
              new[]{("AskHide", new[]{8,3,6,9}),("FlametalNew", new[]{8,2,4,6}),("Blackwood", new[]{12,0,0,0})}, new[]{(9,15),(12,20),(15,25),(18,30)},
              "v2:armour-break", "{0}% increased armour break build-up with arrows and bolts", v => new Mod(Stat.AilmentBuildPct, v / 100f, false){ Form = Form.Inc, Overs = new[]{Subject.Corrosion, Subject.Bows, Subject.Crossbows} })
        };

        /// <summary>
        /// Builds a Kind from its authored fields, deriving the implicit id by prefixing the prefab
        /// id and taking the model folder from ModelOf.
        /// </summary>
        private static Kind K(string id, string name, string arrow, float weight, int cells, string station,
            int[] levels, (string, int[])[] cost, (int, int)[] range, string icon, string text, Func<int, Mod> grants)
        {
            return new Kind { Id = id, Name = name, Arrow = arrow, Weight = weight, Cells = cells, Station = station,
                Levels = levels, Cost = cost, Range = range, Icon = icon,
                Implicit = new Implicits.Def { Id = "quiver-" + id, Text = text },
                Grants = grants, Model = ModelOf(id) };
        }

        /// <summary>
        /// Model folder for each id; any id other than the first four falls through to the ash
        /// model.
        /// </summary>
        private static string ModelOf(string id)
        {
            if (id == Leather) return "quiverhunt";
            if (id == Troll) return "quivertroll";
            if (id == Silver) return "quiversilver";
            if (id == Mist) return "quivermist";
            return "quiverash";
        }

        /// <summary>
        /// Finds the Kind whose Id equals the item's drop prefab name; a null item, a missing drop
        /// prefab or a quiver not authored here yields null.
        /// </summary>
        public static Kind KindOf(ItemDrop.ItemData it)
        {
            string prefab = it?.m_dropPrefab != null ? it.m_dropPrefab.name : null;
            foreach (var q in Kinds)
                if (q.Id == prefab) return q;
            return null;
        }

        // The ONE place that says what a rolled quiver is worth.
        public static int ImplicitValue(ItemDrop.ItemData it)
        {
            // An unknown kind is worth 0, which AddStats treats as having no implicit.
            Kind kind = KindOf(it);
            if (kind == null) return 0;
            // Quality is clamped to 1..4 before indexing, so a quality above 4 uses the top tier.
            var r = kind.Range[Mathf.Clamp(it.m_quality, 1, 4) - 1];
            float u = RollOf(it);
            // Spreads the roll evenly over every integer of the inclusive range: Leather at
            // quality 2 has (2,3), and u = 0.6 gives 2 + floor(0.6 * 2) = 3, while any u below 0.5
            // gives 2. Since u stays below 1, the product never reaches the range width.
            return Mathf.Clamp(r.Item1 + Mathf.FloorToInt(u * (r.Item2 - r.Item1 + 1)), r.Item1, r.Item2);
        }

        /// <summary>
        /// Returns the quiver's stored roll in [0, 0.99999], creating and storing one only when no
        /// stored value parses and the local player carries the item.
        /// </summary>
        public static float RollOf(ItemDrop.ItemData it)
        {
            // The stored roll is parsed with the invariant culture, matching how it is written
            // below, and clamped so ImplicitValue never overshoots its range.
            if (it != null && it.m_customData != null
                && it.m_customData.TryGetValue(RollKey, out string stored)
                && float.TryParse(stored, NumberStyles.Float, CultureInfo.InvariantCulture, out float u))
                return Mathf.Clamp(u, 0f, 0.99999f);

            // An unowned quiver reads as 0 and stores nothing, so it shows the low end of its
            // range until a local player holds it; stored text that fails to parse also ends up
            // here and is overwritten.
            if (it == null || it.m_dropPrefab == null || !Owned(it)) return 0f;
            u = UnityEngine.Random.value * 0.99999f;
            if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
            // The round-trip R format keeps the exact float, so every later read returns the same
            // roll.
            it.m_customData[RollKey] = u.ToString("R", CultureInfo.InvariantCulture);
            return u;
        }

        /// <summary>
        /// Gives each Kind's implicit a Shown delegate that computes ImplicitValue for the item,
        /// then registers it under the Kind id.
        /// </summary>
        private static void RegisterImplicits()
        {
            if (registered) return;
            registered = true;
            foreach (var q in Kinds)
            {
                var kind = q;
                kind.Implicit.Shown = it => ImplicitValue(it);
                Implicits.RegisterShown(kind.Id, kind.Implicit);
            }
        }

        /// <summary>
        /// Being inactive, this parent keeps every cloned template inactive in the hierarchy so its
        /// components do not start, and DontDestroyOnLoad keeps the templates across scene loads.
        /// </summary>
        private static Transform Shelf()
        {
            if (shelf != null) return shelf;
            var go = new GameObject("PT_Quiver_Templates");
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            return shelf = go.transform;
        }

        /// <summary>
        /// Looks an id up in ObjectDB first and falls back to ZNetScene; either may be null during
        /// startup.
        /// </summary>
        private static GameObject Find(ObjectDB db, ZNetScene scene, string id)
        {
            GameObject g = db?.GetItemPrefab(id);
            if (g == null && scene != null) g = scene.GetPrefab(id);
            return g;
        }

        /// <summary>
        /// Builds missing templates and registers them and their recipes; it runs from all three
        /// startup postfixes, so it must tolerate repeat calls and calls where only one of db or
        /// scene exists.
        /// </summary>
        private static void Ensure(ObjectDB db, ZNetScene scene)
        {
            try
            {
                RegisterImplicits();

                // ArrowWood is the fallback clone source for any kind whose own arrow is missing;
                // without it this call builds nothing.
                var arrow = Find(db, scene, "ArrowWood");
                if (arrow == null) return;

                foreach (var q in Kinds)
                {
                    if (!made.TryGetValue(q.Id, out GameObject item) || item == null)
                    {
                        item = Make(Find(db, scene, q.Arrow) ?? arrow, q, q.Id, q.Name, q.Weight,
                            $"A quiver worn on the back: it opens {q.Cells} ammo cells for arrows and bolts. Upgraded at its station, it keeps its own roll.");
                        made[q.Id] = item;
                        if (q.Id == Leather) leather = item;
                        else if (q.Id == Troll) troll = item;
                    }
                    // Content.Item is called for every kind on every pass, including cached
                    // templates.
                    Content.Item(item);
                    // A recipe needs both: the station comes from the scene and the resources from
                    // the database.
                    if (db == null || scene == null) continue;

                    var prefab = scene.GetPrefab(q.Station);
                    var station = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
                    // A kind whose station prefab is missing or has no CraftingStation gets no
                    // recipe.
                    if (station != null) Recipe(db, item, station, q);
                }
            }
            catch (Exception e) { Plugin.Log?.LogError("Quiver registration: " + e); }
        }

        // Clones an arrow prefab into an inactive quiver template.
        private static GameObject Make(GameObject source, Kind kind, string id, string name, float weight, string description)
        {
            // Clones the source arrow under the shelf and turns its item data into an unstackable
            // utility item with no durability and qualities up to 4.
            GameObject item = UnityEngine.Object.Instantiate(source, Shelf());
            item.SetActive(false);
            item.name = id;

            var drop = item.GetComponent<ItemDrop>();
            // Cloning the item data and shallow-copying its SharedData gives the template its own
            // shared record, so the edits below do not change the source arrow's shared data.
            drop.m_itemData = drop.m_itemData.Clone();
            drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)copy.Invoke(drop.m_itemData.m_shared, null);
            // Pointing the drop prefab at the template lets KindOf, Is and UpgradeStation identify
            // the item by its name.
            drop.m_itemData.m_dropPrefab = item;

            var s = drop.m_itemData.m_shared;
            // The icon array is copied before it is replaced; a registered item icon wins over the
            // UiKit icon, and if neither exists the arrow's icons stay.
            s.m_icons = (Sprite[])s.m_icons.Clone();
            Sprite icon = IconRegistry.Maybe("item:" + id) ?? UiKit.IconByKey(kind.Icon);
            if (icon != null) s.m_icons = new[] { icon };
            s.m_name = L.Id("item." + id + ".name", name);
            s.m_description = L.Id("item." + id + ".description", description);
            s.m_itemType = ItemDrop.ItemData.ItemType.Utility;
            s.m_maxStackSize = 1;
            s.m_weight = weight;
            s.m_maxQuality = 4;
            s.m_useDurability = false;
            (item.GetComponent<EquipmentTraits>() ?? item.AddComponent<EquipmentTraits>()).ArrowSlots = kind.Cells;

            // Clearing damages, ammo type, effects and set name stops the clone from acting as
            // arrow ammunition or carrying the arrow's status effects.
            s.m_damages = s.m_damagesPerLevel = new HitData.DamageTypes();
            s.m_ammoType = "";
            s.m_equipStatusEffect = null;
            s.m_setStatusEffect = null;
            s.m_setName = "";
            s.m_teleportable = true;

            // Swap the arrow's mesh for a quiver, then shrink the model to a fixed length.
            ModelSwap.Dress(item, kind.Model, 0f, "quiver " + id, false);
            // Shrinks the swapped model so its bounds diagonal is at most 1.25 times the
            // quiver.length tunable. With a diagonal of 2 at scale 1 and a length of 0.8, want is
            // 1.0 and the scale halves; a model already short enough is left untouched.
            foreach (var f in item.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.name != "PT_Model_" + kind.Model || f.sharedMesh == null) continue;
                Transform t = f.transform;
                Bounds b = f.sharedMesh.bounds;
                float basis = b.size.magnitude * t.localScale.x;
                float want = Mathf.Max(0.1f, Tunables.Of("quiver.length")) * 1.25f;
                if (basis <= want) break;
                // The mesh centre is found before scaling and the position rebuilt after, so the
                // model shrinks about its centre rather than its pivot.
                Vector3 mid = t.localPosition + t.localRotation * (b.center * t.localScale.x);
                t.localScale *= want / basis;
                t.localPosition = mid - t.localRotation * (b.center * t.localScale.x);
                break;
            }

            // The back attachment: a child of the prefab itself.
            Transform attach = item.transform.Find("attach");
            // An existing attach child is reused; otherwise one is created under the prefab.
            if (attach == null)
            {
                attach = new GameObject("attach").transform;
                attach.SetParent(item.transform, false);
            }
            Worn(attach, kind.Model, item);

            item.SetActive(true);
            return item;
        }

        // Set the mesh to lie along the back, mouth up.
        private static void Worn(Transform attach, string dir, GameObject item)
        {
            // Adds a second copy of the bundle mesh under the attach point, lying along the back
            // with its open end up; if the bundle or mesh is absent, only the swapped model
            // remains.
            var mesh = Bundles.Loaded?.LoadAsset<Mesh>("assets/pt/models/" + dir + "/" + dir + "_mesh.asset");
            if (mesh == null) return;
            // The material is borrowed from the renderer ModelSwap created for this model, when
            // there is one.
            var renderer = item.GetComponentsInChildren<MeshRenderer>(true)
                .FirstOrDefault(r => r.name == "PT_Model_" + dir);

            // The long axis is the principal axis of the vertices.
            Vector3[] verts = mesh.isReadable ? mesh.vertices : null;

            // Values kept when the mesh is unreadable or has fewer than three vertices: the bounds
            // centre and the local up axis.
            Vector3 centre = mesh.bounds.center;
            Vector3 axis = Vector3.up;
            if (verts != null && verts.Length >= 3)
            {
                // The centre is the vertex mean, so every projection below runs from a lo of at
                // most 0 to a hi of at least 0.
                centre = Vector3.zero;
                foreach (var v in verts) centre += v;
                centre /= verts.Length;

                // Entries of the vertices' 3x3 covariance matrix about their mean; its leading
                // eigenvector is the direction of greatest spread.
                float sxx = 0, sxy = 0, sxz = 0, syy = 0, syz = 0, szz = 0;
                foreach (var v in verts)
                {
                    Vector3 d = v - centre;
                    sxx += d.x * d.x; sxy += d.x * d.y; sxz += d.x * d.z;
                    syy += d.y * d.y; syz += d.y * d.z; szz += d.z * d.z;
                }
                // Power iteration: multiplying by the matrix and normalising 64 times turns the
                // start vector toward the leading eigenvector, and the start is tilted off every
                // axis so it is unlikely to lie orthogonal to it.
                Vector3 vec = new Vector3(0.3f, 1f, 0.2f).normalized;
                for (int i = 0; i < 64; i++)
                    vec = new Vector3(
                        sxx * vec.x + sxy * vec.y + sxz * vec.z,
                        sxy * vec.x + syy * vec.y + syz * vec.z,
                        sxz * vec.x + syz * vec.y + szz * vec.z).normalized;
                axis = vec;
            }

            // Extent of the mesh along the axis (lo to hi) and the largest distance of any vertex
            // from the axis.
            float lo = 0, hi = 0, radius = 0;
            if (verts != null)
                foreach (var v in verts)
                {
                    float t = Vector3.Dot(v - centre, axis);
                    lo = Mathf.Min(lo, t);
                    hi = Mathf.Max(hi, t);
                    radius = Mathf.Max(radius, Vector3.ProjectOnPlane(v - centre, axis).magnitude);
                }
            else
            {
                // Without vertices the span comes from the bounds' vertical extent and radius
                // stays 0.
                lo = -mesh.bounds.extents.y;
                hi = mesh.bounds.extents.y;
            }

            // Which end is the narrow tip: the nearest narrow vertex to each end decides.
            float low = float.MaxValue, high = float.MaxValue;
            if (verts != null)
                foreach (var v in verts)
                {
                    // Only vertices within 40% of the radius from the axis count as narrow; low
                    // and high record how close any of them comes to each end.
                    if (Vector3.ProjectOnPlane(v - centre, axis).magnitude >= 0.4f * radius) continue;
                    float t = Vector3.Dot(v - centre, axis);
                    low = Mathf.Min(low, t - lo);
                    high = Mathf.Min(high, hi - t);
                }

            // When narrow vertices reach the low end at least as closely as the high end, the low
            // end becomes the bottom and the high end the mouth; with no vertices, or no narrow
            // ones, up holds. A quiver.flip tunable above 0.5 inverts the choice.
            bool up = verts == null || low <= high;
            if (Tunables.Of("quiver.flip") > 0.5f) up = !up;
            Vector3 toward = up ? axis : -axis;

            float span = hi - lo;
            // Scales the span to quiver.length, at least 0.1: a span of 0.5 with length 0.8 gives
            // a scale of 1.6. The tiny floor on span avoids division by zero.
            float scale = Mathf.Max(0.1f, Tunables.Of("quiver.length")) / Mathf.Max(0.000001f, span);
            // For up the mouth is centre + axis*hi; otherwise -axis times -lo gives centre +
            // axis*lo, the other end.
            Vector3 mouth = centre + toward * (up ? hi : -lo);

            // Place the mesh so its mouth lands MouthUp above the attach point.
            var t2 = new GameObject("PT_Worn_" + dir).transform;
            t2.SetParent(attach, false);
            // Rotating toward onto local up points the mouth end upward.
            t2.localRotation = Quaternion.FromToRotation(toward, Vector3.up);
            t2.localScale = Vector3.one * scale;
            // Subtracting the rotated, scaled mouth point puts that point exactly MouthUp above
            // the attach origin.
            t2.localPosition = Vector3.up * MouthUp - t2.localRotation * (mouth * scale);
            t2.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            t2.gameObject.AddComponent<MeshRenderer>().sharedMaterial =
                renderer != null ? renderer.sharedMaterial : ModelSwap.Material(null, dir, "quiver");

            Plugin.Log?.LogInfo($"[quiver {dir}] worn: axis {axis.ToString("0.##")}, bottom {(up ? "low" : "high")} end (cap gaps {low:0.###}/{high:0.###}), length {span * scale:0.##} m, radius {radius * scale:0.##} m");
        }

        // How far above the attach point the quiver's mouth sits.
        public const float MouthUp = 0.03f;

        /// <summary>
        /// Registers one recipe for the template unless the database already holds one for its
        /// ItemDrop, which keeps repeated Ensure calls from adding duplicates.
        /// </summary>
        private static void Recipe(ObjectDB db, GameObject item, CraftingStation station, Kind k)
        {
            foreach (var r in db.m_recipes)
                if (r.m_item == item.GetComponent<ItemDrop>()) return;

            // The quiver's own requirements, each holding its per-level amounts.
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = item.name + "_Recipe";
            recipe.m_item = item.GetComponent<ItemDrop>();
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = station;
            recipe.m_repairStation = station;
            // Crafting needs the first station level; UpgradeStation supplies the level for later
            // qualities.
            recipe.m_minStationLevel = k.Levels[0];

            var reqs = new Piece.Requirement[k.Cost.Length];
            for (int i = 0; i < k.Cost.Length; i++)
            {
                GameObject resource = db.GetItemPrefab(k.Cost[i].Item1);
                var material = resource != null ? resource.GetComponent<ItemDrop>() : null;
                // A missing resource drops the whole recipe, not just that requirement.
                if (material == null)
                {
                    Plugin.Log?.LogWarning("Quiver " + k.Id + ": no resource " + k.Cost[i].Item1);
                    return;
                }
                var c = k.Cost[i].Item2;
                var r = new Piece.Requirement { m_resItem = material, m_amount = c[0], m_amountPerLevel = c[1], m_recover = true };
                // The requirement keeps the first two amounts in its base fields and the full
                // array in Amounts, which UpgradeAmount returns per quality.
                reqs[i] = new QuiverRequirement { m_resItem = r.m_resItem, m_amount = r.m_amount,
                    m_amountPerLevel = r.m_amountPerLevel, m_recover = r.m_recover, Amounts = c };
            }
            recipe.m_resources = reqs;
            Content.Recipe(recipe);
        }

        private static bool IsQuiver(ItemDrop.ItemData it)
        {
            return Is(it);
        }

        /// <summary>
        /// Decodes the quiver's stored affix rows; a non-quiver gets an empty list, and an item
        /// with no stored entry passes null to the codec.
        /// </summary>
        public static List<ItemAffixCodec.Row> Rows(ItemDrop.ItemData item)
        {
            if (!IsQuiver(item)) return new List<ItemAffixCodec.Row>();
            string stored = null;
            item.m_customData?.TryGetValue(AffixKey, out stored);
            return ItemAffixCodec.Decode(stored);
        }

        /// <summary>
        /// True only when the local player exists and their inventory contains this item, so rolls
        /// are created only on the client holding the quiver.
        /// </summary>
        private static bool Owned(ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            return player != null && player.GetInventory() != null && player.GetInventory().ContainsItem(item);
        }

        /// <summary>
        /// Three startup hooks call Ensure with whichever ObjectDB and ZNetScene instances exist at
        /// that moment, so templates appear after the first hook and recipes once both are present.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class DB_Awake
        {
            private static void Postfix(ObjectDB __instance)
            {
                Ensure(__instance, ZNetScene.instance);
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class DB_Copy
        {
            private static void Postfix(ObjectDB __instance)
            {
                Ensure(__instance, ZNetScene.instance);
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Scene_Awake
        {
            private static void Postfix(ZNetScene __instance)
            {
                Ensure(ObjectDB.instance, __instance);
            }
        }

        /// <summary>
        /// Requirement carrying the authored per-quality amounts for GetAmount to return.
        /// </summary>
        private class QuiverRequirement : Piece.Requirement
        {
            public int[] Amounts;
        }

        [HarmonyPatch(typeof(Piece.Requirement), "GetAmount")]
        private static class UpgradeAmount
        {
            /// <summary>
            /// For quiver requirements, replaces the result with Amounts at the clamped quality:
            /// the Silver resource {8,2,4,6} at quality 3 returns 4. Other requirements are
            /// untouched.
            /// </summary>
            private static void Postfix(Piece.Requirement __instance, int qualityLevel, ref int __result)
            {
                if (__instance is QuiverRequirement q && q.Amounts != null)
                    __result = q.Amounts[Mathf.Clamp(qualityLevel, 1, q.Amounts.Length) - 1];
            }
        }

        [HarmonyPatch(typeof(Recipe), "GetRequiredStationLevel")]
        private static class UpgradeStation
        {
            /// <summary>
            /// Runs after other postfixes so the quiver's per-quality station level stands over
            /// their results.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Recipe __instance, int quality, ref int __result)
            {
                // Matches by the recipe item's prefab name; Silver at quality 3 reads Levels[2],
                // forge level 4.
                GameObject item = __instance.m_item != null ? __instance.m_item.gameObject : null;
                if (item == null) return;
                foreach (var q in Kinds)
                    if (q.Id == item.name)
                    { __result = q.Levels[Mathf.Clamp(quality, 1, 4) - 1]; return; }
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class Tooltip
        {
            // Appends each affix row scaled by one plus the quiver affix effect from the current
            // progress stats, then a line saying whether this exact item is the one in the quiver
            // slot.
            private static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                if (!IsQuiver(item)) return;
                var rows = Rows(item);
                if (rows.Count > 0)
                {
                    StatSet stats = Progress.Current?.Stats;
                    // With no progress stats the rows are shown unscaled.
                    float effect = stats != null ? stats.Get(Stat.EquipmentAffixEffectPct, Subjects.Of(Subject.EquipQuiver)) : 0f;
                    foreach (var row in rows)
                    {
                        Mod m = row.Mod;
                        var shown = new Mod(m.Key, m.Value * (1f + effect), false) { Form = m.Form, Overs = m.Overs };
                        __result += "\n<color=#c9dca8>" + StatText.DescribeMod(shown) + "</color>";
                    }
                }
                // The slot test is a reference comparison with the item QuiverSlot returns for the
                // local player.
                __result += "\n" + (QuiverSlot.Get(Player.m_localPlayer) == item
                    ? L.Id("ui.quiver.worn", "Worn in the quiver slot.")
                    : L.Id("ui.quiver.wear", "Equip it to wear it in the quiver slot."));
            }
        }

        // The pieces an ammo mod may carry itself: when the mod already names its weapons or
        // ammo, the quiver has nothing to add.
        private static readonly HashSet<Subject> OwnScope = new HashSet<Subject>
        { Subject.Bows, Subject.Crossbows, Subject.Arrow, Subject.Bolt, Subject.Ballista,
          Subject.AmmoSwitched, Subject.AmmoRepeated };

        // The stats a quiver scopes to the shot.
        private static readonly HashSet<Stat> ShotStats = new HashSet<Stat>
        {
            Stat.DamagePct, Stat.CritChance, Stat.CritDamagePct,
            Stat.AccuracyPct, Stat.ProjectileSpeedPct, Stat.ProjectileChainChance,
            Stat.ProjectileChain, Stat.ArrowRangePct,
        };

        private static readonly Pool[] pool =
        {
            new Pool { Source = "quiver.damage", Stat = Stat.DamagePct, Lo = 0.06f, Hi = 0.14f, Bows = true },
            new Pool { Source = "quiver.speed",  Stat = Stat.ProjectileSpeedPct, Lo = 0.08f, Hi = 0.18f, Bows = true },
            new Pool { Source = "quiver.draw",   Stat = Stat.BowDrawSpeedPct, Lo = 0.05f, Hi = 0.12f },
            new Pool { Source = "quiver.crit",   Stat = Stat.CritChance, Lo = 0.02f, Hi = 0.05f, Bows = true },
            new Pool { Source = "quiver.accuracy", Stat = Stat.AccuracyPct, Lo = 0.08f, Hi = 0.18f, Bows = true },
        };

        private struct Pool { public string Source; public Stat Stat; public float Lo, Hi; public bool Bows; }

        /// <summary>
        /// Holds the affix effect used by the latest AddStats call.
        /// </summary>
        public static float LastEffect;

        // The wearer's increased effect of quiver affixes, never below -100%.
        public static float Effect(StatSet target) =>
            target == null ? 0f : Mathf.Max(-1f, target.Get(Stat.EquipmentAffixEffectPct, Subjects.Of(Subject.EquipQuiver)));

        /// <summary>
        /// Holds the scaled implicit from the latest AddStats call that added one; calls without an
        /// implicit leave it unchanged.
        /// </summary>
        public static float LastImplicit;

        // Adds the shot's own rows, then the worn quiver's rows and implicit, scaled by the
        // quiver affix effect, to the shot's set.
        public static void AddStats(StatSet target, List<Mod> rows = null)
        {
            var worn = QuiverSlot.Get(Player.m_localPlayer);

            if (target == null) return;
            // Effect is floored at -1, so no scale factor below drops under 0; with a 50% effect a
            // 10% damage row becomes 15%.
            float rowEffect = Effect(target);
            LastEffect = rowEffect;

            // The shot's own rows get the same scaling and ammo scoping as the quiver's, and go in
            // first.
            if (rows != null && rows.Count > 0)
            {
                var played = new List<Mod>(rows.Count);
                foreach (var m in rows) played.Add(ForAmmo(Scaled(m, rowEffect)));
                target.AddAll(played);
            }

            // Without a worn quiver only the shot's rows are added.
            if (worn == null) return;

            // Two flags on the target change how worn rows apply: one repeats rows for bolts, the
            // other turns speed into knockback.
            bool toBolts = target.Has(Stat.EquipmentQuiverBolts);
            bool drawUp = target.Has(Stat.EquipmentQuiverImpulse);

            var scale = new List<Mod>();
            foreach (var row in Rows(worn))
            {
                var m = row.Mod;
                // Worn rows are multiplied directly rather than through Scaled, so whole flat rows
                // are not floored here.
                float v = m.Value * (1f + rowEffect);

                // A positive projectile speed row becomes knockback while the impulse flag is set.
                Stat s = m.Key == Stat.ProjectileSpeedPct && v > 0 && drawUp ? Stat.KnockbackPct : m.Key;

                // A knockback row is not in ShotStats, so ForAmmo leaves it unscoped.
                scale.Add(ForAmmo(new Mod(s, v, false) { Form = m.Form, Overs = m.Overs }));

                // For bolts, bow draw speed also grants reload speed and bow-scoped rows are
                // repeated for crossbows.
                if (toBolts)
                {
                    // The reload row and the crossbow copy are added without passing through
                    // ForAmmo.
                    if (m.Key == Stat.BowDrawSpeedPct)
                        scale.Add(new Mod(Stat.ReloadSpeedPct, v, false));
                    else if (m.Overs != null && Array.IndexOf(m.Overs, Subject.Bows) >= 0)
                        scale.Add(new Mod(s, v, false) { Form = m.Form, Overs = Swap(m.Overs) });
                }
            }

            // Only a known Kind with a nonzero value adds an implicit; quivers Is accepts by
            // traits alone contribute rows only. Leather's 3 flat piercing with a 50% effect
            // becomes floor(4.5) = 4 through Scaled, then gains the Bows and Crossbows scope.
            var kind = KindOf(worn);
            int value = ImplicitValue(worn);
            if (kind != null && value != 0)
            {
                var implicitMod = ForAmmo(Scaled(kind.Grants(value), rowEffect));
                scale.Add(implicitMod);
                LastImplicit = implicitMod.Value;
            }

            // The quiver's mods are added as one batch after the shot's rows.
            target.AddAll(scale);
        }

        // The same scope on the crossbow family, leaving every other subject alone.
        private static Subject[] Swap(Subject[] overs)
        {
            // Works on a copy so the stored row keeps its Bows scope.
            var result = (Subject[])overs.Clone();
            for (int i = 0; i < result.Length; i++)
                if (result[i] == Subject.Bows) result[i] = Subject.Crossbows;
            return result;
        }

        /// <summary>
        /// Recognises a quiver by its prefab-name prefix, or by EquipmentTraits opening arrow slots
        /// on a Utility item.
        /// </summary>
        public static bool Is(ItemDrop.ItemData item)
        {
            var drop = item?.m_dropPrefab;
            if (drop == null) return false;

            // Either one of our own quiver prefabs, or a utility item that opens arrow slots.
            if (drop.name.StartsWith(PrefabPrefix, StringComparison.Ordinal)) return true;
            var traits = drop.GetComponent<EquipmentTraits>();
            return traits != null && traits.ArrowSlots > 0 && item.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Utility;
        }

        // Scopes a shot stat to bows and crossbows, unless the mod already names its own scope.
        public static Mod ForAmmo(Mod m)
        {
            // Stats outside ShotStats pass through untouched.
            if (!ShotStats.Contains(m.Key)) return m;
            // A mod already scoped to any weapon or ammo subject in OwnScope is returned as it is.
            if (m.Overs != null)
                foreach (var s in m.Overs) if (OwnScope.Contains(s)) return m;
            // Otherwise Bows and Crossbows are appended to the existing subjects: {Fire} becomes
            // {Fire, Bows, Crossbows}, and null becomes {Bows, Crossbows}.
            var scope = new List<Subject>(m.Overs ?? new Subject[0])
            { Subject.Bows, Subject.Crossbows };
            m.Overs = scope.ToArray();
            return m;
        }

        /// <summary>
        /// Multiplies a mod's value by one plus effect; a near-zero effect or a flag stat leaves
        /// the mod as given.
        /// </summary>
        public static Mod Scaled(Mod m, float effect)
        {
            // Flag stats are left as they are.
            if (Mathf.Approximately(effect, 0f) || StatText.IsFlag(Attrs.Canon(m.Key))) return m;

            float percent = m.Value * (1f + effect);

            // A whole, flat number stays whole.
            if (m.Form == Form.Flat && Mathf.Approximately(m.Value, Mathf.Round(m.Value)))
                percent = Mathf.Floor(percent + 1e-4f);
            m.Value = percent;
            return m;
        }
    }
}
