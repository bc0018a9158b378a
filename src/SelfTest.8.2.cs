using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using PassiveTree.Gear;
using PassiveTree.Loot;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Test 1104: «Equipped: +1 Limit (Ballistas only)» — a Limit row that
        // counts at the builds yet only raises the ballista cap.
        private static IEnumerator BallistaLimit1104Step(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows(new Mod[0]);
            yield return W(0.2f);
            int none = fob();
            Rows(new Mod[] { new Mod(Stat.Limit, 1) { Form = Form.Flat, Overs = new[] { Subject.Ballista } } });
            yield return W(0.2f);
            int chip = fob();
            Rows(new Mod[] { new Mod(Stat.Limit, 1) { Form = Form.Flat } });
            yield return W(0.2f);
            int plain = fob();
            Rows(new Mod[] { new Mod(Stat.Limit, 1) { Form = Form.Flat, Overs = new[] { Subject.Ballista } },
                new Mod(Stat.Limit, 1) { Form = Form.Flat } });
            yield return W(0.2f);
            int both = fob();
            Rows(new Mod[] { new Mod(Stat.Limit, 1) { Form = Form.Flat, Overs = new[] { Subject.Minion } } });
            yield return W(0.2f);
            int a = fob();
            // The base cap is 2. A Ballista-scoped row and an unscoped row each add 1, both
            // together add 2, and a Minion-scoped row adds nothing.
            Ac(none == 2 && chip == 3 && plain == 3 && both == 4 && a == 2,
                $"ballista limit: base {none} (2), +1 Ballista {chip} (3), +1 unscoped {plain} (3), both {both} (4), +1 Minion only {a} (2)");
            // The build menu adds the count to the description.
            Hud hud = Hud.instance;
            Piece piece = Ballista.PiecePrefab != null ? Ballista.PiecePrefab.GetComponent<Piece>() : null;
            if (hud != null && piece != null)
            {
                Rows(new Mod[0]);
                // SetupPieceInfo is private and reached through reflection; the frame after it
                // lets the description text update.
                AccessTools.Method(typeof(Hud), "SetupPieceInfo")
                    .Invoke(hud, new object[] { piece });
                yield return null;
                string tip = hud.m_pieceDescription.text;
                // With no rows the cap shown must equal the base count read earlier.
                Ac(tip.Contains("/" + none),
                    $"build menu shows the count: «{tip.Substring(Mathf.Max(0, tip.Length - 40))}»");
            }
            else Ac(false, "no Hud or ballista piece to read the build menu");
            // The siege hammer carries the tag; the game's own hammer does not.
            ItemDrop.ItemData hammer = Ballista.HammerPrefab != null
                ? Ballista.HammerPrefab.GetComponent<ItemDrop>().m_itemData : null;
            ItemDrop.ItemData own = ObjectDB.instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData;
            bool tagged = hammer != null && ItemTags.Of(hammer).Has("ballista");
            bool untagged = own != null && ItemTags.Of(own).Has("ballista");
            Ac(tagged && !untagged && ItemTags.Known("ballista"),
                $"item tag «ballista»: siege hammer {tagged} (True), the game's hammer {untagged} (False), known to the catalogue {ItemTags.Known("ballista")}");
            // And live, in the arena: a third ballista over the limit sets the oldest aside.
            Clear(p);
            Rows(new Mod[0]);
            yield return ToArena(p);
            p.SetGodMode(true);
            ItemDrop.ItemData xbow = Give(p, "CrossbowArbalest");
            yield return W(0.3f);
            piece = Ballista.PiecePrefab != null ? Ballista.PiecePrefab.GetComponent<Piece>() : null;
            // Clears this player's ballistas first so that the count starts at zero and limit 2 is
            // reached by the third build.
            foreach (BallistaPiece b in BallistaPiece.All.ToArray())
            {
                if (b != null && b.Builder == p.GetPlayerID()) ZNetScene.instance.Destroy(b.gameObject);
            }
            yield return W(0.8f);
            Ballista.Refresh(true);
            yield return W(1);
            List<ZDOID> made = new List<ZDOID>();
            for (int k = 0; k < 3 && piece != null; k++)
            {
                // Spreads the three builds at -60, 0 and +60 degrees, four units out, so they do
                // not overlap.
                Vector3 look = Quaternion.Euler(0, k * 60 - 60, 0) * p.transform.forward;
                Vector3 at = Ground(p.transform.position + look * 4);
                Ac(Ballista.CantPlace(p) == null,
                    $"ballista {k + 1}: set-up allowed at {Ballista.Count(p)}/{Ballista.Limit(Progress.Current?.Stats)} (no refusal)");
                p.PlacePiece(piece, at, Quaternion.LookRotation(look), false, false);
                yield return W(1.5f);
                // Finds the new piece by position within about 1.4 units (square distance under
                // 2); ZDOID.None stands in when nothing was found, which fails set1.
                BallistaPiece made1 = BallistaPiece.All.LastOrDefault(x => x != null && (x.transform.position - at).sqrMagnitude < 2f);
                made.Add(made1 != null ? made1.GetComponent<ZNetView>().GetZDO().m_uid : ZDOID.None);
            }
            yield return W(1.5f);
            Ballista.Refresh(true);
            yield return W(1.5f);
            int standing = BallistaPiece.All.Count(x => x != null && x.Builder == p.GetPlayerID() && !x.Broken);
            bool set1 = made.Count == 3 && ZDOMan.instance.GetZDO(made[0]) == null
                && ZDOMan.instance.GetZDO(made[1]) != null && ZDOMan.instance.GetZDO(made[2]) != null;
            // A single & evaluates both sides; the result is the same as && here since both are
            // plain bools. The oldest ballista (made[0]) must be gone while the two newer ones
            // still exist in ZDOMan, so the cap removes by age, not by position.
            Ac(standing == 2 & set1 && Ballista.Count(p) == 2,
                $"three set up at limit 2: standing {standing} (2), the oldest gone and the two newest stand {set1}, count {Ballista.Count(p)} (2)");
            foreach (BallistaPiece b in BallistaPiece.All.ToArray())
            {
                if (b != null && b.Builder == p.GetPlayerID()) ZNetScene.instance.Destroy(b.gameObject);
            }
            if (xbow != null) p.GetInventory().RemoveItem(xbow);
            Clear(p);
            Rows(new Mod[0]);
            Line("  ballistalimit1104: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        // The coverage property over every base, then the specifics: the
        // named values on the named gear, and a worn Iron Breastplate raising
        // the steadfast stat.
        private static IEnumerator BasesStep(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows(new Mod[0]);
            p.SetGodMode(true);
            yield return ToArena(p);
            int covered = 0, gaps = 0;
            List<string> missing = new List<string>();
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                ItemDrop.ItemData.ItemType kind = drop.m_itemData.m_shared.m_itemType;
                bool gear = kind == ItemDrop.ItemData.ItemType.OneHandedWeapon
                    || kind == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                    || kind == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                    || kind == ItemDrop.ItemData.ItemType.Bow
                    || kind == ItemDrop.ItemData.ItemType.Shield
                    || kind == ItemDrop.ItemData.ItemType.Helmet
                    || kind == ItemDrop.ItemData.ItemType.Chest
                    || kind == ItemDrop.ItemData.ItemType.Legs
                    || kind == ItemDrop.ItemData.ItemType.Shoulder;
                // Items with these name prefixes are skipped, so only the game's own bases count
                // toward coverage.
                if (!gear || item.name.StartsWith("PT_") || item.name.StartsWith("PoV_") || item.name.StartsWith("FW_") || item.name.StartsWith("SP_")) continue;
                // Works on a clone with empty custom data so that previewing the implicits writes
                // nothing to the prefab's shared item.
                ItemDrop.ItemData d = drop.m_itemData.Clone();
                d.m_dropPrefab = item;
                d.m_customData = new Dictionary<string, string>();
                Implicits.MarkPreview(d);
                if (Implicits.Rows(d).Count > 0) covered++;
                else { gaps++; if (missing.Count < 40) missing.Add(item.name); }
            }
            Line($"  coverage: {covered} game gear bases with an implicit, {gaps} without: {string.Join(", ", missing)}");
            // The pass threshold is a floor of 280 bases; the gap list is capped at 40 names to
            // keep the log line short.
            Ac(covered >= 280, $"coverage: {covered} bases carry an implicit");
            string[] under = { "Club", "SwordIron", "ArmorIronChest", "BowFineWood", "CapeLinen" };
            foreach (string id in under)
            {
                ItemDrop.ItemData d = Give(p, id);
                if (d == null) continue;
                List<(Implicits.Def, int, int, int, bool)> rows = Implicits.Rows(d);
                List<(Implicits.Def, int)> first = Implicits.Of(d);
                List<(Implicits.Def, int)> again = Implicits.Of(d);
                // Item4 is the rolled value and Item2..Item3 its range; every row must lie within
                // its bounds, inclusive at both ends.
                bool rolled = rows.Count > 0 && rows.All(r => r.Item4 >= r.Item2 && r.Item4 <= r.Item3);
                // Reading Of twice must give the same values, so the roll is fixed on the item and
                // not drawn again on each read.
                bool det = first.Count == again.Count && first.Zip(again, (a, b) => a.Item2 == b.Item2).All(x => x);
                Ac(rolled & det, $"{id}: {string.Join("; ", rows.Select(r => Implicits.Line(r.Item1, r.Item4) + " " + Implicits.Range(r.Item2, r.Item3)))}, kept {det}");
            }
            ItemDrop.ItemData chest = ((Humanoid)p).GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "ArmorIronChest");
            float before = Progress.Current.Stats.Get(Stat.SteadfastReductionPct);
            if (chest != null)
            {
                ((Humanoid)p).EquipItem(chest);
                yield return W(0.6f);
                Progress.Current.RecomputeStats();
            }
            float after = Progress.Current.Stats.Get(Stat.SteadfastReductionPct);
            int roll = chest != null ? Implicits.Of(chest).Select(x => x.Item2).FirstOrDefault() : 0;
            // A percent implicit is compared as a fraction: a roll of 5 must raise the stat by
            // 0.05, within 0.001.
            Ac(chest != null && Mathf.Abs((after - before) - roll / 100f) < 0.001f, $"worn Iron Breastplate: steadfast {before:0.###} -> {after:0.###} (implicit {roll}%)");
            if (chest != null) ((Humanoid)p).UnequipItem(chest);
            // The quivers: cells, station levels and costs from the live
            // recipes, and an implicit that stays inside its range at every quality.
            foreach (var k in Quivers.Kinds)
            {
                GameObject gear = ObjectDB.instance.GetItemPrefab(k.Id);
                Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.name == k.Id);
                if (gear == null || recipe == null) { Ac(false, $"{k.Id}: prefab {gear != null}, recipe {recipe != null}"); continue; }
                ItemDrop.ItemData d = Give(p, k.Id);
                int cells = PassiveTree.Gear.EquipmentApi.Capacity(d, false);
                int[] station = Enumerable.Range(1, 4).Select(x => recipe.GetRequiredStationLevel(x)).ToArray();
                bool costs = true;
                List<string> shown = new List<string>();
                foreach (var r in recipe.m_resources)
                {
                    for (int x = 1; x <= 4; x++)
                        costs &= r.GetAmount(x) == k.Cost.First(c => c.Item1 == r.m_resItem.name).Item2[x - 1];
                }
                foreach (var (item, cost) in k.Cost)
                    shown.Add(item + " " + string.Join("/", cost));
                float rollNow = Quivers.RollOf(d);
                List<int> atD = new List<int>();
                // Quality is changed in place on the same item to read the implicit at Q1 through
                // Q4; the roll must not move while it does, and the quality goes back to 1
                // afterwards.
                for (int x = 1; x <= 4; x++) { d.m_quality = x; atD.Add(Quivers.ImplicitValue(d)); }
                bool stable = Mathf.Approximately(rollNow, Quivers.RollOf(d));
                bool fits = atD.Select((v, i) => v >= k.Range[i].Item1 && v <= k.Range[i].Item2).All(x => x);
                d.m_quality = 1;
                Ac(cells == k.Cells && station.SequenceEqual(k.Levels) && costs && stable && fits, $"{k.Id}: cells {cells}, station {recipe.m_craftingStation?.name} levels {string.Join(",", station)}, costs {string.Join("; ", shown)} ok {costs}, implicit Q1-Q4 {string.Join("/", atD)} (u {rollNow:0.###} kept {stable})");
            }
            GameObject model = ObjectDB.instance.GetItemPrefab("PoV_QuiverSilver");
            bool onGround = model != null && model.GetComponentsInChildren<MeshRenderer>(true).Any(r => r.name == "PT_Model_quiverhunt" && r.enabled);
            Transform look = model != null ? model.transform.Find("attach") : null;
            bool onBelt = look != null && look.Find("PT_Worn_quiverhunt") != null;
            Ac(onGround & onBelt, $"quiver model: ground {onGround}, worn {onBelt}");
            string baseName = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-shot") : Out;
            if (look != null && GameCamera.instance != null)
            {
                Transform cam = GameCamera.instance.transform;
                foreach (var (ammo, name) in new[] { ("", "empty"), ("ArrowWood,ArrowFire", "filled") })
                {
                    GameObject show = UnityEngine.Object.Instantiate(look.gameObject,
                        cam.position + cam.forward * 1.2f, Quaternion.LookRotation(cam.right, cam.up));
                    show.SetActive(true);
                    QuiverSlot.Fill(show.transform, ammo);
                    int models = show.GetComponentsInChildren<Transform>(true).Count(t => t.name.StartsWith("ammo "));
                    // A filled quiver must show six ammo models; an empty one none.
                    Ac(ammo == "" ? models == 0 : models == 6, $"worn quiver {name}: {models} ammo models");
                    yield return W(0.6f);
                    ScreenCapture.CaptureScreenshot(baseName + "-quiver-" + name + ".png");
                    yield return W(0.3f);
                    UnityEngine.Object.Destroy(show);
                }
            }
            // A Rune of Spark on a quiver: a normal rune target.
            ItemDrop.ItemData q = Give(p, "PoV_QuiverSilver");
            string why = null, what = null;
            bool done = q != null && RuneActions.CanTarget("PT_RuneOfSpark", q)
                && RuneActions.Apply("PT_RuneOfSpark", q, out why, out what);
            GearEnvelope env = GearEnvelope.Of(q);
            Ac(done && Rarity.Of(q) == ItemRarity.Magic && env != null && env.Affixes.Count > 0, $"Rune of Spark on a quiver: {Rarity.Of(q)}, affixes {env?.Affixes.Count ?? 0} ({why ?? what})");
            // A quiver made from a rune carries normal affixes only; its own quiver rows stay
            // empty.
            Ac(Quivers.Rows(q).Count == 0, "no private quiver pool rolled on a new quiver");
            Clear(p);
            Rows(new Mod[0]);
            Line("  bases: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        private static Mod BkChance(float v)
        {
            return new Mod(Stat.ExtraChance, v) { Overs = new[] { Subject.Honey } };
        }
        private static int BkCount(Player p, string item, UnityEngine.Vector3 at)
        {
            // Counts both the stacks in the inventory and the drops lying within 8 units of the
            // spot.
            int n = ((Humanoid)p).GetInventory().GetAllItems()
                .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == item).Sum(i => i.m_stack);
            foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (d != null && Utils.GetPrefabName(d.gameObject) == item
                    && UnityEngine.Vector3.Distance(d.transform.position, at) < 8)
                    n += d.m_itemData.m_stack;
            }
            return n;
        }
        private static void BkClean(Player p, UnityEngine.Vector3 at)
        {
            foreach (ItemDrop.ItemData i in ((Humanoid)p).GetInventory().GetAllItems()
                .Where(i => i.m_dropPrefab != null && BeeGoods.Is(i.m_dropPrefab.name)).ToList())
                ((Humanoid)p).GetInventory().RemoveItem(i);
            foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                // The clean radius of 12 is wider than the counting radius of 8, so no counted
                // drop is left behind.
                if (d != null && BeeGoods.Is(Utils.GetPrefabName(d.gameObject))
                    && UnityEngine.Vector3.Distance(d.transform.position, at) < 12)
                {
                    ZNetView z = d.GetComponent<ZNetView>();
                    // Ownership is claimed first so the destroy is carried out for a drop this
                    // client does not own.
                    if (z != null && z.IsValid()) { if (!z.IsOwner()) z.ClaimOwnership(); ZNetScene.instance.Destroy(d.gameObject); }
                }
            }
        }

        private static Vector3 BellSpot(Player p, float ahead)
        {
            Vector3 dir = p.transform.forward;
            dir.y = 0;
            dir.Normalize();
            return Floor.Under(p.transform.position + dir * ahead, 4, 8);
        }

        private static IEnumerator CallBell(Player p, Vector3 at)
        {
            // A second try covers a call that neither the called nor the refused counter
            // registered; any change in either counter ends the loop, so a refusal also counts as
            // an answer.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                int wasCalled = Bells.Called;
                int wasRefused = Bells.Refused;
                while (p.InAttack()) yield return null;
                // TestPoint is cleared after every attempt so a later real swing does not aim at
                // this point.
                Bells.TestPoint = at;
                p.StartAttack(null, true);
                float t0 = Time.realtimeSinceStartup;
                // Waits at least 0.15 s so the attack has time to begin before InAttack is read,
                // then while the swing or bell aim lasts, but never more than 1.8 s.
                while (Time.realtimeSinceStartup - t0 < 1.8f
                    && (p.InAttack() || Bells.Aiming || Time.realtimeSinceStartup - t0 < 0.15f))
                    yield return null;
                Bells.TestPoint = null;
                if (Bells.Called != wasCalled || Bells.Refused != wasRefused) yield break;
            }
        }

        private static Vector3 FreeSpot(Player p, Vector3 around, Vector3 fallback)
        {
            for (int i = 0; i < 24; i++)
            {
                Vector3 dir = Quaternion.Euler(0, i * 45f, 0) * Vector3.forward;
                // Eight directions 45 degrees apart per ring; i / 8 is integer division, so the
                // rings are at 5, 8 and 11 units.
                Vector3 spot = Floor.Under(around + dir * (5 + i / 8 * 3f), 4, 8);
                Bells.Spot s = Bells.Evaluate(p, spot);
                if (s.Ok) return s.At;
            }
            // Reached only when all 24 spots fail Bells.Evaluate.
            return fallback;
        }

        private static void MoveTo(Player p, Vector3 at)
        {
            p.transform.position = at;
            // Moving the rigidbody as well and zeroing its velocity stops physics from pulling the
            // player back or carrying leftover motion.
            p.m_body.position = at;
            p.m_body.linearVelocity = Vector3.zero;
        }

        private static Character Stout(Character c, float hp)
        {
            c.SetMaxHealth(hp);
            c.SetHealth(hp);
            return c;
        }

        private static IEnumerator SwingAt(Player p, Vector3 at, bool alt)
        {
            Vector3 dir = at - p.transform.position;
            dir.y = 0;
            p.transform.rotation = Quaternion.LookRotation(dir);
            p.m_lookDir = dir.normalized;
            p.SetLookDir(dir.normalized, 0);
            yield return W(0.15f);
            bool started = p.StartAttack(null, alt);
            float t0 = Time.realtimeSinceStartup;
            Line($"  swing started {started}");
            int rings = Bells.Rings;
            bool shot = false;
            float shotAt = -1;
            // Reset for each swing so the peak stagger belongs to this swing only.
            bellStaggerPeak = 0;
            while (Time.realtimeSinceStartup - t0 < 3 && (Time.realtimeSinceStartup - t0 < 1.4f || p.InAttack()))
            {
                if (bellWatch != null) bellStaggerPeak = Mathf.Max(bellStaggerPeak, bellWatch.GetStaggerPercentage());
                // The screenshot is delayed 0.16 s past the ring count rising, so it is taken once
                // per swing and shows the wave rather than the instant of the hit.
                if (shotAt < 0 && Bells.Rings > rings) shotAt = Time.realtimeSinceStartup + 0.16f;
                if (!shot && shotAt > 0 && Time.realtimeSinceStartup >= shotAt)
                {
                    shot = true;
                    BellShot("wave");
                }
                yield return null;
            }
        }

        private static void BellShot(string name)
        {
            // With no base path set no screenshot is taken.
            if (!string.IsNullOrEmpty(ntBase))
                ScreenCapture.CaptureScreenshot(ntBase + "-bell-" + name + ".png");
        }
    }
}
