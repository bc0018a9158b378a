/*
 * Turns creatures into practice targets and keeps dungeon key cases from going missing. A dummy is
 * marked in its ZDO and gets a Dummy component with its AI switched off. Harmony patches on
 * Character keep it alive, feed each hit into Took, and let a removal hit kill it. The owning
 * client publishes its figures to the ZDO every 0.25 s, so other clients draw the same readout.
 * DungeonKeyCases records where cases that drop boss-summoning items or their recipe ingredients
 * stand, and respawns missing ones near a point, falling back to the dungeon's stored room layout
 * when no record exists.
 */
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Component that Attach adds to a Character, at most one per character, because Attach returns
    /// early when one is already present.
    /// </summary>
    public class Dummy : MonoBehaviour
    {
        /// <summary>
        /// ZDO flag set by Spawn and SpawnAround, and read by the Restore patch so the component
        /// comes back whenever the character awakes again.
        /// </summary>
        private const string Key     = "pt_dummy";
        /// <summary>
        /// Floats that only the owner writes in Update; non-owner clients read them back through
        /// ShownLast, Dps5, ShownTotal and ShownSpan.
        /// </summary>
        private const string LastKey = "pt_dummy_last";
        private const string DpsKey  = "pt_dummy_dps";
        private const string TotalKey = "pt_dummy_total";
        private const string SpanKey  = "pt_dummy_span";

        /// <summary>
        /// Regen is the number of hit-free seconds before the owner starts healing the dummy, and
        /// Idle is the number after which the run total resets. Healing adds 2 × max HP per second,
        /// so a full refill takes at most 0.5 s.
        /// </summary>
        public const float Regen = 2f;
        public const float Idle  = 4f;

        public Character C;
        public float LastDamage;
        public float RunTotal;
        /// <summary>
        /// The -100 start value makes Time.time - LastHit exceed both Regen and Idle from the first
        /// frame.
        /// </summary>
        public float LastHit = -100f;
        public float RunStart = -100f;
        /// <summary>
        /// Set by the HammerRemoval patch. It turns off forced god mode, regeneration and damage
        /// tracking, so the removal hit can actually destroy the dummy.
        /// </summary>
        public bool Removing;
        /// <summary>
        /// Earliest time the owner may publish again. Took and the run reset set it to 0, which
        /// forces a publish on the next Update.
        /// </summary>
        private float sentAt;
        private static GUIStyle style;

        /// <summary>
        /// Instantiates the prefab ("Draugr" when the name is empty) 4 m in front of the player,
        /// rotated to face back toward them. It returns a status string instead of throwing. The
        /// Restore patch runs during Instantiate, before the flag is set, so Attach is called here
        /// explicitly and the flag only serves later reloads.
        /// </summary>
        public static string Spawn(string prefabName)
        {
            Player player = Player.m_localPlayer;
            GameObject prefab = ZNetScene.instance?.GetPrefab(string.IsNullOrEmpty(prefabName) ? "Draugr" : prefabName);
            if (player == null || prefab == null) return "нет персонажа или префаба " + prefabName;
            GameObject go = Object.Instantiate(prefab, player.transform.position + player.transform.forward * 4f, Quaternion.LookRotation(-player.transform.forward));
            Character c = go.GetComponent<Character>();
            if (c == null) { ZNetScene.instance.Destroy(go); return prefabName + " - не существо"; }
            c.m_nview.GetZDO().Set(Key, true);
            Attach(c);
            return "манекен поставлен: HP " + c.GetMaxHealth().ToString("0");
        }

        /// <summary>As Spawn, but <paramref name="distance"/> metres out at <paramref name="angle"/> degrees from where the player faces.</summary>
        public static string SpawnAround(string prefabName, float distance, float angle)
        {
            Player player = Player.m_localPlayer;
            GameObject prefab = ZNetScene.instance?.GetPrefab(string.IsNullOrEmpty(prefabName) ? "Draugr" : prefabName);
            if (player == null || prefab == null) return "нет персонажа или префаба " + prefabName;
            // Rotates the facing direction about world up; for example, angle 90 turns a forward
            // of (0,0,1) into (1,0,0), the player's right.
            Vector3 dir = Quaternion.Euler(0f, angle, 0f) * player.transform.forward;
            GameObject go = Object.Instantiate(prefab, player.transform.position + dir * distance, Quaternion.LookRotation(-dir));
            Character c = go.GetComponent<Character>();
            if (c == null) { ZNetScene.instance.Destroy(go); return prefabName + " - не существо"; }
            c.m_nview.GetZDO().Set(Key, true);
            Attach(c);
            return "манекен поставлен: HP " + c.GetMaxHealth().ToString("0");
        }

        /// <summary>
        /// Destroys only the dummies this client owns and returns how many were destroyed. It loops
        /// over an array copy so that destroying inside the loop does not touch the collection
        /// being enumerated.
        /// </summary>
        public static int Clear()
        {
            int n = 0;
            foreach (Character c in Character.GetAllCharacters().ToArray())
                if (Is(c) && c.m_nview != null && c.m_nview.IsOwner())
                { ZNetScene.instance.Destroy(c.gameObject); n++; }
            return n;
        }

        /// <summary>
        /// Does nothing when the component already exists, so repeated Awake patches or spawns
        /// never stack components. Passing rename false keeps the piece's own name.
        /// </summary>
        private static void Attach(Character c, bool rename = true)
        {
            if (c == null || c.GetComponent<Dummy>() != null) return;
            c.gameObject.AddComponent<Dummy>().C = c;
            if (rename) c.m_name = L.Id("dummy.name", "Training dummy");
            // Disables every BaseAI component on the object, so the creature stands still.
            foreach (BaseAI ai in c.GetComponents<BaseAI>()) ai.enabled = false;
        }

        public static bool Is(Character c) { return c != null && c.GetComponent<Dummy>() != null; }

        /// <summary>
        /// Called from the Hit patch. The first hit of a run (RunTotal 0) stamps RunStart.
        /// </summary>
        private void Took(float dmg)
        {
            if (RunTotal <= 0f) RunStart = Time.time;
            LastHit = Time.time;
            LastDamage = dmg;
            RunTotal += dmg;
            hits.Add((Time.time, dmg));
            sentAt = 0f;
            // The owner snaps health back to full once it falls below a quarter; with max 200 and
            // health 40, it returns to 200.
            if (Owned && C.GetHealth() < C.GetMaxHealth() * 0.25f) C.SetHealth(C.GetMaxHealth());
        }

        /// <summary>
        /// Each frame this resets an idle run, heals the owner's dummy, trims the 5-second window,
        /// then publishes figures at most four times a second.
        /// </summary>
        private void Update()
        {
            if (C == null) return;
            bool own = C.m_nview != null && C.m_nview.IsValid() && C.m_nview.IsOwner();

            // After 4 s without hits the run ends. Zeroing sentAt publishes the zeros immediately,
            // so other clients drop the total line as well.
            if (RunTotal > 0f && Time.time - LastHit > Idle)
            { RunTotal = 0f; RunStart = -100f; sentAt = 0f; }

            // Skipped at zero health and while Removing. With max 500 and deltaTime 0.02, each
            // frame adds 20 HP, capped at max.
            if (own && !Removing && C.GetHealth() > 0f && Time.time - LastHit > Regen && C.GetHealth() < C.GetMaxHealth())
                C.SetHealth(Mathf.Min(C.GetMaxHealth(), C.GetHealth() + C.GetMaxHealth() * Time.deltaTime * 2f));

            // Keeps only hits from the last 5 s, which is the window OwnDps5 sums.
            hits.RemoveAll(h => Time.time - h.t > 5f);

            // Values are written only when they differ by more than 0.05 from what the ZDO already
            // holds.
            if (own && Time.time >= sentAt)
            {
                sentAt = Time.time + 0.25f;
                ZDO z = C.m_nview.GetZDO();
                float dps = OwnDps5();
                if (Mathf.Abs(z.GetFloat(DpsKey, 0f) - dps) > 0.05f) z.Set(DpsKey, dps);
                if (Mathf.Abs(z.GetFloat(LastKey, 0f) - LastDamage) > 0.05f) z.Set(LastKey, LastDamage);
                if (Mathf.Abs(z.GetFloat(TotalKey, 0f) - RunTotal) > 0.05f) z.Set(TotalKey, RunTotal);
                float span = OwnSpan(); if (Mathf.Abs(z.GetFloat(SpanKey, 0f) - span) > 0.05f) z.Set(SpanKey, span);
            }
        }

        /// <summary>Свой пробег: от первого удара до последнего.</summary>
        private float OwnSpan() { return RunTotal > 0f ? Mathf.Max(0f, LastHit - RunStart) : 0f; }
        /// <summary>
        /// (time, damage) pairs appended by Took and pruned in Update.
        /// </summary>
        private readonly List<(float t, float dmg)> hits = new List<(float, float)>();

        /// <summary>
        /// Divides by a fixed 5 s rather than by elapsed time. 100 damage dealt in the first second
        /// of a run reads as 20/s until the window fills.
        /// </summary>
        private float OwnDps5()
        {
            float sum = 0f;
            foreach ((float t, float dmg) h in hits) sum += h.dmg;
            return sum / 5f;
        }

        private ZDO Zdo { get { return C != null && C.m_nview != null && C.m_nview.IsValid() ? C.m_nview.GetZDO() : null; } }
        private bool Owned { get { return C != null && C.m_nview != null && C.m_nview.IsValid() && C.m_nview.IsOwner(); } }
        /// <summary>
        /// Non-owners show the owner's published value; with no valid ZDO, the local field is used.
        /// </summary>
        public float ShownLast { get { return !Owned && Zdo != null ? Zdo.GetFloat(LastKey) : LastDamage; } }
        public float Dps5() { return !Owned && Zdo != null ? Zdo.GetFloat(DpsKey) : OwnDps5(); }
        public float ShownTotal { get { return !Owned && Zdo != null ? Zdo.GetFloat(TotalKey) : RunTotal; } }
        public float ShownSpan { get { return !Owned && Zdo != null ? Zdo.GetFloat(SpanKey) : OwnSpan(); } }

        /// <summary>
        /// True while any of the listed plugin or game windows is open; OnGUI draws nothing in that
        /// case.
        /// </summary>
        public static bool Covered()
        {
            return PassiveTree.UI.TreeWindow.IsOpen || PassiveTree.UI.SettingsWindow.IsOpen || PassiveTree.UI.BuildsWindow.IsOpen
                || PassiveTree.UI.LootFilterWindow.IsOpen || PassiveTree.UI.SetupWizard.IsOpen || InventoryGui.IsVisible() || Minimap.IsOpen() ||
                Menu.IsVisible() || StoreGui.IsVisible() || TextInput.IsVisible();
        }

        /// <summary>
        /// Draws a box above the dummy with name and HP, last hit and 5-second rate, an optional
        /// run total line, ailment gauges and status effects.
        /// </summary>
        private void OnGUI()
        {
            Camera cam = Utils.GetMainCamera();
            Player local = Player.m_localPlayer;
            if (C == null || cam == null || local == null || Covered()) return;
            // The anchor sits 0.9 m above the top point. Drawing is skipped beyond 30 m, or when
            // viewport z ≤ 0, meaning the point is behind the camera.
            Vector3 head = C.GetTopPoint() + Vector3.up * 0.9f;
            if (Vector3.Distance(local.transform.position, head) > 30f) return;
            Vector3 v = cam.WorldToViewportPoint(head);
            if (v.z <= 0f) return;
            // Created on the first OnGUI call and shared by all dummies.
            if (style == null) style = new GUIStyle(GUI.skin.box) { richText = true, alignment = TextAnchor.MiddleCenter, fontSize = 14, wordWrap = true };
            System.Text.StringBuilder txt = new System.Text.StringBuilder();
            txt.Append(string.Format("<b>{0}</b>  HP {1:0}/{2:0}\n",
                Localization.instance.Localize(C.m_name), C.GetHealth(), C.GetMaxHealth()));
            txt.Append(string.Format(L.Id("dummy.readout", "last hit: {0}   over 5 s: {1}/s"),
                ShownLast.ToString("0.#"), Dps5().ToString("0.#")));
            // Среднее за пробег, вместе с секундомером.
            float tot = ShownTotal, span = ShownSpan;
            // The average divides by span only when the run lasts at least 1 s; 300 damage over
            // 0.4 s therefore shows 300/s rather than 750/s.
            if (tot > 0f) txt.Append('\n').Append(string.Format(L.Id("dummy.total", "total: {0} in {1} s   average: {2}/s"), tot.ToString("0"), span.ToString("0.0"), (span >= 1f ? tot / span : tot).ToString("0.#")));
            System.Text.StringBuilder gauge = new System.Text.StringBuilder();
            // Casts 0 through 4 to AilmentGauges.Kind and lists only kinds whose shown value
            // exceeds 1%.
            for (int i = 0; i < 5; i++)
            {
                float f = AilmentGauges.Shown(C, (AilmentGauges.Kind)i);
                if (f > 0.01f) gauge.Append(string.Format("{0} {1:0}%  ", AilmentGauges.Name((AilmentGauges.Kind)i), f * 100f));
            }
            if (gauge.Length > 0) txt.Append('\n').Append(gauge);
            string states = States(C);
            if (states.Length > 0) txt.Append('\n').Append(states);
            // Height is 46 px, plus 20 for each optional line: gauge, total and states. With all
            // three present the box is 106 px.
            float boxH = (gauge.Length > 0 ? 66f : 46f) + (tot > 0f ? 20f : 0f) + (states.Length > 0 ? 20f : 0f);
            // Viewport y runs upward while GUI y runs downward, hence the flip. The 340-px box is
            // centred horizontally, with its bottom edge at the anchor.
            GUI.Box(new Rect(v.x * Screen.width - 170f, Screen.height - v.y * Screen.height - boxH, 340f, boxH), txt.ToString(), style);
        }

        /// <summary>
        /// Localized names of the five effects in Shown that DamageNet.Has reports on the
        /// character, joined by two spaces and ordered as in Shown. Returns an empty string for a
        /// null character or when ObjectDB is missing.
        /// </summary>
        internal static string States(Character c)
        {
            if (c == null || ObjectDB.instance == null) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (int hash in Shown)
            {
                if (!DamageNet.Has(c, hash)) continue;
                StatusEffect se = ObjectDB.instance.GetStatusEffect(hash);
                if (se == null) continue;
                if (sb.Length > 0) sb.Append("  ");
                sb.Append(Localization.instance != null ? Localization.instance.Localize(se.m_name) : se.m_name);
            }
            return sb.ToString();
        }

        /// <summary>
        /// A hit counts as a removal request when it carries at least 1e9 damage and has no
        /// attacker.
        /// </summary>
        internal static bool IsRemoval(HitData hit)
        {
            return hit != null && hit.m_damage.m_damage >= 1e9f && hit.GetAttacker() == null;
        }

        /// <summary>
        /// Order of this array is the display order in States.
        /// </summary>
        private static readonly int[] Shown = { SEMan.s_statusEffectWet, SEMan.s_statusEffectBurning, SEMan.s_statusEffectLightning, SEMan.s_statusEffectFrost, SEMan.s_statusEffectPoison };

        /// <summary>
        /// Forces InGodMode to true for any character with a Dummy component, unless it is being
        /// removed; a true result is never turned false.
        /// </summary>
        [HarmonyPatch(typeof(Character), "InGodMode")]
        private static class God
        {
            private static void Postfix(Character __instance, ref bool __result)
            {
                if (!__result && Is(__instance) && !__instance.GetComponent<Dummy>().Removing) __result = true;
            }
        }

        /// <summary>
        /// Runs first among RPC_Damage prefixes, so Removing is already set when the damage is
        /// processed.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class HammerRemoval
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Character __instance, HitData hit)
            {
                Dummy d = __instance != null ? __instance.GetComponent<Dummy>() : null;
                if (d != null && IsRemoval(hit)) d.Removing = true;
            }
        }

        /// <summary>
        /// The Prefix stores health before ApplyDamage in __state. The Postfix records the larger
        /// of the health drop and the hit's total damage; for example, a drop from 500 to 420 with
        /// total 95 records 95. Hits where both are negligible are ignored.
        /// </summary>
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class Hit
        {
            private static void Prefix(Character __instance, out float __state) { __state = __instance != null ? __instance.GetHealth() : 0f; }

            private static void Postfix(Character __instance, HitData hit, float __state)
            {
                Dummy d = __instance != null ? __instance.GetComponent<Dummy>() : null;
                if (d == null || d.Removing) return;
                float took = Mathf.Max(0f, __state - __instance.GetHealth());
                float total = hit != null ? hit.GetTotalDamage() : 0f;
                if (took <= 0f && total <= 0.1f) return;
                d.Took(Mathf.Max(took, total));
            }
        }

        /// <summary>
        /// On every Character Awake, a dummy flagged in its ZDO is reattached. A
        /// "piece_TrainingDummy" also gets the component, keeping its name.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Awake")]
        private static class Restore
        {
            private static void Postfix(Character __instance)
            {
                ZDO z = __instance?.m_nview != null && __instance.m_nview.IsValid() ? __instance.m_nview.GetZDO() : null;
                if (z != null && z.GetBool(Key)) { Attach(__instance); return; }
                if (__instance != null && Utils.GetPrefabName(__instance.gameObject) == "piece_TrainingDummy") Attach(__instance, rename: false);
            }
        }
    }

    /// <summary>
    /// Ключевые витрины подземелья: запоминаем их позиции и ставим недостающие назад.
    /// </summary>
    public static class DungeonKeyCases
    {
        /// <summary>
        /// String key on the dungeon generator's ZDO that holds the recorded cases.
        /// </summary>
        private const string RecordKey = "pt.keycases";
        /// <summary>
        /// Positions at or below this height are never treated as dungeon interiors.
        /// </summary>
        private const float Elsewhere = 1000f;
        private static HashSet<string> keyItems;

        /// <summary>Предметы для вызова боссов плюс ресурсы их рецептов.</summary>
        private static HashSet<string> KeyItems()
        {
            // Only a non-empty cache is reused.
            if (keyItems != null && keyItems.Count > 0) return keyItems;
            HashSet<string> set = new HashSet<string>(new[] { "DvergrKeyFragment" });
            ZNetScene scene = ZNetScene.instance;
            ObjectDB odb = ObjectDB.instance;
            if (scene != null)
                foreach (GameObject go in scene.m_prefabs)
                {
                    // The true argument also searches inactive children for an OfferingBowl. Each
                    // bowl contributes its boss item and every resource of that item's recipe.
                    OfferingBowl ob = go != null ? go.GetComponentInChildren<OfferingBowl>(true) : null;
                    if (ob == null || ob.m_bossItem == null) continue;
                    set.Add(ob.m_bossItem.gameObject.name);
                    Recipe rec = odb != null ? odb.GetRecipe(ob.m_bossItem.m_itemData) : null;
                    if (rec?.m_resources != null)
                        foreach (Piece.Requirement r in rec.m_resources)
                            if (r?.m_resItem != null) set.Add(r.m_resItem.gameObject.name);
                }
            // Не кешировать пустую книгу: ранний опрос до завершения ZNetScene закреплял пустой
            // набор, и защита молча оставалась выключенной до следующего перезапуска.
            if (scene != null && odb != null) keyItems = set;
            // The set is returned even when it was not cached.
            return set;
        }

        /// <summary>
        /// True when the object's Destructible spawns an ItemDrop whose name is in the key set, or
        /// when any DropOnDestroyed entry is. Matching is by object name.
        /// </summary>
        internal static bool IsKeyCase(GameObject go)
        {
            if (go == null) return false;
            HashSet<string> set = KeyItems();
            Destructible d = go.GetComponent<Destructible>();
            if (d != null && d.m_spawnWhenDestroyed != null && d.m_spawnWhenDestroyed.GetComponent<ItemDrop>() != null
                && set.Contains(d.m_spawnWhenDestroyed.name)) return true;
            DropOnDestroyed dod = go.GetComponent<DropOnDestroyed>();
            if (dod?.m_dropWhenDestroyed?.m_drops != null)
                foreach (DropTable.DropData e in dod.m_dropWhenDestroyed.m_drops)
                    if (e.m_item != null && set.Contains(e.m_item.name)) return true;
            return false;
        }

        /// <summary>
        /// Returns the first live dungeon whose box contains the point. The box is centred on the
        /// dungeon's zone centre at the generator's height, sized m_zoneSize plus 200 m vertically.
        /// A generator at y 5000 therefore covers y 4900 to 5100 when the zone size has no height.
        /// </summary>
        internal static DungeonGenerator InteriorAt(Vector3 pos)
        {
            if (pos.y <= Elsewhere) return null;
            foreach (DungeonGenerator g in Registry.Live(Registry.Dungeons, genBuf))
            {
                if (g == null || g.transform.position.y <= Elsewhere) continue;
                Vector3 c = ZoneSystem.GetZonePos(ZoneSystem.GetZone(g.transform.position));
                c.y = g.transform.position.y;
                if (new Bounds(c, g.m_zoneSize + new Vector3(0f, 200f, 0f)).Contains(pos)) return g;
            }
            return null;
        }

        private static readonly List<DungeonGenerator> genBuf = new List<DungeonGenerator>();
        private static readonly List<Destructible> near = new List<Destructible>();

        /// <summary>
        /// Round-trip "R" format in the invariant culture keeps full precision and a '.' decimal
        /// point, which cannot clash with the ',' separators used by Write.
        /// </summary>
        private static string Fmt(float f) { return f.ToString("R", System.Globalization.CultureInfo.InvariantCulture); }
        private static float Num(string s) { return float.Parse(s, System.Globalization.CultureInfo.InvariantCulture); }

        private struct Spot { public string Prefab; public Vector3 Pos; public Quaternion Rot; }

        /// <summary>
        /// Parses "prefab|x,y,z|qx,qy,qz,qw" entries separated by ';'. Entries with the wrong field
        /// counts, or that fail to parse, are skipped; an empty record gives an empty list.
        /// </summary>
        private static List<Spot> Read(ZDO zdo)
        {
            List<Spot> outp = new List<Spot>();
            string[] entries = (zdo?.GetString(RecordKey, "") ?? "").Split(';');
            foreach (string ent in entries)
            {
                string[] f = ent.Split('|');
                if (f.Length != 3) continue;
                string[] pp = f[1].Split(','), rr = f[2].Split(',');
                if (pp.Length != 3 || rr.Length != 4) continue;
                try
                {
                    outp.Add(new Spot { Prefab = f[0],
                        Pos = new Vector3(Num(pp[0]), Num(pp[1]), Num(pp[2])),
                        Rot = new Quaternion(Num(rr[0]), Num(rr[1]), Num(rr[2]), Num(rr[3])) });
                }
                catch { }
            }
            return outp;
        }

        /// <summary>
        /// Rewrites the whole record from the list each time.
        /// </summary>
        private static void Write(ZDO zdo, List<Spot> spots)
        {
            List<string> parts = new List<string>();
            foreach (Spot s in spots)
                parts.Add(s.Prefab + "|" + Fmt(s.Pos.x) + "," + Fmt(s.Pos.y) + "," + Fmt(s.Pos.z)
                    + "|" + Fmt(s.Rot.x) + "," + Fmt(s.Rot.y) + "," + Fmt(s.Rot.z) + "," + Fmt(s.Rot.w));
            zdo.Set(RecordKey, string.Join(";", parts));
        }

        // Раскладка витрин по данным комнат подземелья из DungeonDB, когда записи в ZDO нет.
        private static List<Spot> FromRooms(DungeonGenerator g)
        {
            List<Spot> spots = new List<Spot>();
            byte[] rooms;
            ZDO src = g.GetComponent<ZNetView>()?.GetZDO();
            // The array is read as an int room count, then, per room, an int room index, three
            // position floats and three Euler-angle floats.
            if (src == null || DungeonDB.instance == null || !src.GetByteArray(ZDOVars.s_roomData, out rooms) || rooms == null) return spots;
            using (BinaryReader rr = new BinaryReader(new MemoryStream(rooms)))
            {
                int n = rr.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    int ix = rr.ReadInt32();
                    Vector3 rp = new Vector3(rr.ReadSingle(), rr.ReadSingle(), rr.ReadSingle());
                    Quaternion rq = Quaternion.Euler(rr.ReadSingle(), rr.ReadSingle(), rr.ReadSingle());
                    DungeonDB.RoomData room = DungeonDB.instance.GetRoom(ix);
                    if (room == null) continue;
                    // Every Load is paired with a Release, including when the asset comes back
                    // null.
                    room.m_prefab.Load();
                    GameObject rp2 = room.m_prefab.Asset;
                    if (rp2 == null) { room.m_prefab.Release(); continue; }
                    Vector3 o = rp2.transform.position;
                    Quaternion inv = Quaternion.Inverse(rp2.transform.rotation);
                    foreach (ZNetView nv in Utils.GetEnabledComponentsInChildren<ZNetView>(rp2))
                    {
                        if (nv == null || !nv.gameObject.activeSelf) continue;
                        if (!IsKeyCase(nv.gameObject)) continue;
                        // Moves the case's offset into the room prefab's local frame, then places
                        // it with the room's recorded position and rotation.
                        Vector3 d = inv * (nv.transform.position - o);
                        spots.Add(new Spot { Prefab = Utils.GetPrefabName(nv.gameObject),
                            Pos = rp + rq * d, Rot = rq * (inv * nv.transform.rotation) });
                    }
                    room.m_prefab.Release();
                }
            }
            return spots;
        }

        /// <summary>
        /// Uses the stored record when it exists, otherwise the room layout. A spot counts as
        /// present when a Destructible with the same prefab name lies within 0.75 m. Missing cases
        /// are instantiated, and the number spawned is returned.
        /// </summary>
        public static int RestoreAround(Vector3 pos)
        {
            DungeonGenerator g = InteriorAt(pos);
            if (g == null) return 0;
            ZNetView nv = g.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return 0;
            List<Spot> spots = Read(nv.GetZDO());
            bool viaConfig = spots.Count > 0;
            if (!viaConfig) spots = FromRooms(g);
            int n = 0;
            foreach (Spot s in spots)
            {
                bool alive = false;
                foreach (Destructible d in Registry.Near(Registry.Destructibles, near, s.Pos, 0.75f))
                    if (d != null && Utils.GetPrefabName(d.gameObject) == s.Prefab) { alive = true; break; }
                if (alive) continue;
                GameObject go = ZNetScene.instance?.GetPrefab(s.Prefab);
                if (go == null) continue;
                UnityEngine.Object.Instantiate(go, s.Pos, s.Rot);
                n++;
            }
            // A layout derived from rooms is saved only when the record was empty and this client
            // owns the dungeon ZDO.
            if (!viaConfig && spots.Count > 0 && nv.IsOwner()) Write(nv.GetZDO(), spots);
            if (n > 0) Plugin.Log?.LogInfo("[Ключи подземелья] " + Utils.GetPrefabName(g.gameObject) + ": восстановлено ключевых витрин " + n + (viaConfig ? "" : " (по раскладке комнат: записи не было)"));
            return n;
        }

        /// <summary>
        /// Every key case that awakes above Elsewhere is recorded. Errors are logged through
        /// LogOnce rather than propagating out of Awake.
        /// </summary>
        [HarmonyPatch(typeof(Destructible), "Awake")]
        private static class Seen
        {
            private static void Postfix(Destructible __instance)
            {
                try
                {
                    if (__instance == null || __instance.transform.position.y <= Elsewhere || !IsKeyCase(__instance.gameObject)) return;
                    Remember(__instance.gameObject);
                }
                catch (System.Exception e) { LogOnce.Say("[Ключи подземелья]", e.Message, true); }
            }
        }

        /// <summary>
        /// Only the owner of the dungeon ZDO writes. A case already recorded with the same prefab
        /// within 0.5 m (square distance 0.25) is not added again. Returns whether the record grew.
        /// </summary>
        internal static bool Remember(GameObject go)
        {
            DungeonGenerator g = InteriorAt(go.transform.position);
            ZNetView nv = g != null ? g.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return false;
            List<Spot> list = Read(nv.GetZDO());
            string pfx = Utils.GetPrefabName(go);
            foreach (Spot s in list)
                if (s.Prefab == pfx && (s.Pos - go.transform.position).sqrMagnitude < 0.25f) return false;
            list.Add(new Spot { Prefab = pfx, Pos = go.transform.position, Rot = go.transform.rotation });
            Write(nv.GetZDO(), list);
            return true;
        }
    }
}
