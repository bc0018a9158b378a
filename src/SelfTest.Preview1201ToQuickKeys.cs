/*
 * Runs in-game self-test steps as Unity coroutines that check preview-build cuts, sigil rules for
 * socket punches, craft categories and the hotkeys settings page, and photograph props, lighting
 * and Ragn. Check steps start error capture with ErrStart, reset or keep a failure count, run
 * their checks and end with one summary line that includes what ErrStop returns. The photo helpers
 * share one pattern: work out a viewpoint from the target's transform and bounds, drop it onto
 * solid ground, move the player there, aim, then yield a Shot. The Ragn helpers also set the
 * static RagnCam fields and leave them set when they finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // v1201: the preview build holds only the last release's gems: no techniques,
        // spells, meta or granted gems, not the new unique, the new enemy modifiers
        // banned and no chance for mimic chests and secret rooms. An ordinary build
        // cuts nothing. The API has content affixes and an item maker.
        static IEnumerator Preview1201Step(Player p)
        {
            // Error capture starts before the counter is reset, and the bare yield lets one frame
            // pass before the first check runs.
            ErrStart();
            acBad = 0;
            yield return null;
            try
            {
                // The preview flag picks which of the two sets of expectations below applies, and
                // the API must report the same value.
                bool prev = PreviewBuild.On;
                Ac(Selnotix.Api.Pov.IsPreview == prev, "Pov.IsPreview says " + prev);

                int ownCount = Gems.GemCatalog.Own.Count;
                int grantedCount = Gems.GemCatalog.Granted.Count;
                // Counts gems whose id starts with one of four prefixes, so an id such as
                // "spell-x" counts and any other id does not; a preview build must count zero.
                int nonWar = System.Linq.Enumerable.Count(Gems.GemCatalog.All, g =>
                    g.Id.StartsWith("tech-") || g.Id.StartsWith("spell-") ||
                    g.Id.StartsWith("meta-") || g.Id.StartsWith("granted-"));

                if (prev)
                {
                    // The limit of 50 separates the two modes: a preview build needs between 1 and
                    // 50 own gems, and an ordinary build needs more than 50.
                    Ac(ownCount > 0 && ownCount <= 50 && nonWar == 0 && grantedCount == 0,
                        string.Format("only the gems of the last release: {0} own, {1} granted, {2} techniques, spells and meta gems",
                            ownCount, grantedCount, nonWar));
                    Ac(System.Linq.Enumerable.All(Gems.GemCatalog.All, g => PreviewBuild.Gem(g.Id)),
                        "no gem outside the last release's list");
                    Loot.LootCatalog.Ensure();
                    Ac(!Loot.LootCatalog.Uniques.Exists(u => u.Id == "PT_Unique_GrudgeHelm"),
                        "the new unique is not in the catalogue");
                    // Masks the banned set with both new modifiers and compares the result to
                    // both, so the check fails if only one is banned; Gravitic alone gives
                    // Gravitic, which is not equal to the pair.
                    Ac((RarityMods.Banned(p) & (RarityMods.Mod.Gravitic | RarityMods.Mod.Voidcaller))
                        == (RarityMods.Mod.Gravitic | RarityMods.Mod.Voidcaller),
                        "the new enemy modifiers are banned");
                    // Even a chance of 1 must come out as exactly 0 in a preview build.
                    Ac(PreviewBuild.Chance(1f) == 0f, "mimic chests and secret rooms have no chance");
                }
                else
                {
                    Ac(nonWar > 0 && ownCount > 50,
                        string.Format("an ordinary build cuts nothing: {0} own gems, {1} techniques, spells and meta gems",
                            ownCount, nonWar));
                    // In an ordinary build the chance must come back unchanged (0.25 in, 0.25 out,
                    // compared exactly), and the gem and unique filters must let any id through.
                    Ac(PreviewBuild.Chance(0.25f) == 0.25f && PreviewBuild.Gem("anything")
                        && PreviewBuild.Unique("PT_Unique_GrudgeHelm"), "chances and lists pass through");
                }

                // the API
                Ac(Selnotix.Api.Pov.Has("content") && Selnotix.Api.Pov.Has("content.affixes")
                    && Selnotix.Api.Pov.Has("loot.make") && Selnotix.Api.Content.Affixes.Count >= 28,
                    "content affixes and the item maker are there: " + Selnotix.Api.Content.Affixes.Count + " affixes");
                // Asks the API for an iron sword at level 60 with rare rarity; the check after it
                // needs both a non-null item and a rare rarity.
                ItemDrop.ItemData item = Selnotix.Api.Loot.Make(new Selnotix.Api.ItemSpec
                {
                    Item = "SwordIron", Level = 60, Rarity = Selnotix.Api.MakeRarity.Rare
                });
                Ac(item != null && Rarity.Of(item) == ItemRarity.Rare, "Loot.Make makes a rare sword");
            }
            catch (Exception e) { acBad++; Line("  FAIL exception: " + e); }
            // An exception adds one failure and skips the checks after it, and the summary still
            // prints with the captured errors.
            Line("  preview1201: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        // Clears the resources and destructibles within a sphere around a spot: trees,
        // logs, rocks, destructibles and pickables, but not the player, a prop set or a
        // burial ship. Returns how many were destroyed.
        static int PropsClear(Vector3 at, float r)
        {
            // Counts only the objects actually destroyed, not the colliders hit.
            int n = 0;
            // Several colliders can belong to one object, so the set makes sure each root is
            // destroyed and counted once.
            var done = new System.Collections.Generic.HashSet<GameObject>();
            // The sphere is centred one metre above the given spot.
            foreach (var c in Physics.OverlapSphere(at + Vector3.up, r))
                if (c != null)
                {
                    // The first kind found, in this fixed order, becomes the root, so a tree is
                    // taken as TreeBase before any later kind is tried.
                    Component root = c.GetComponentInParent<TreeBase>() ?? (Component)c.GetComponentInParent<TreeLog>()
                        ?? c.GetComponentInParent<MineRock5>() ?? (Component)c.GetComponentInParent<MineRock>()
                        ?? c.GetComponentInParent<Destructible>() ?? (Component)c.GetComponentInParent<Pickable>();
                    if (root == null || root.GetComponentInParent<Player>() != null
                        || root.GetComponentInParent<PropSet>() != null
                        || root.GetComponentInParent<BurialShip>() != null) continue;
                    // Add returns false for a root already handled through another collider.
                    if (!done.Add(root.gameObject)) continue;
                    ZNetView nv = root.GetComponent<ZNetView>();
                    // Objects without a valid net view are skipped and not counted.
                    if (nv == null || !nv.IsValid()) continue;
                    // Ownership is claimed first, and the object is removed through the networked
                    // scene rather than by a local destroy.
                    nv.ClaimOwnership();
                    ZNetScene.instance.Destroy(root.gameObject);
                    n++;
                }
            return n;
        }

        // One box over everything a prop's renderers cover, in world space. Particle
        // system renderers do not count towards it.
        static Bounds PropsWorldBounds(GameObject g)
        {
            // The first renderer seeds the box, because growing a default box would stretch it out
            // to the world origin.
            bool any = false;
            Bounds b = default;
            foreach (var rd in g.GetComponentsInChildren<Renderer>())
            {
                if (rd is ParticleSystemRenderer) continue;
                if (!any) { b = rd.bounds; any = true; }
                else b.Encapsulate(rd.bounds);
            }
            // With no non-particle renderer this returns a default box of zero size at the origin.
            return b;
        }
        /// <summary>
        /// Photographs a prop from the front, or from the front, side and back when all is set,
        /// each time turned 20 degrees off the axis, then takes one wider straight-on shot when all
        /// is set.
        /// </summary>
        static IEnumerator Views(Player p, Transform t, Bounds lb, string tag, bool all)
        {
            var cam = GameCamera.instance;
            Vector3 c = t.TransformPoint(lb.center);
            // The view radius is the half-diagonal of the local bounds, never below 0.6.
            float r = Mathf.Max(0.6f, lb.extents.magnitude);
            var views = all ? new[] { ("front", 0f), ("side", 90f), ("back", 180f) }
                : new[] { ("front", 0f) };
            foreach (var view in views)
            {
                // Angles are measured from the prop's forward with 20 degrees added, so front,
                // side and back sit at 20, 110 and 200 degrees.
                Vector3 dir = Quaternion.Euler(0, view.Item2 + 20f, 0) * t.forward;
                // The standoff is the larger of 3 and 2.2r + 1.5: r = 0.6 gives 2.82, so 3 m; r =
                // 2 gives 5.9 m.
                Vector3 vp = c + dir * Mathf.Max(3f, r * 2.2f + 1.5f);
                // The viewpoint drops to ground height when a solid height is found; otherwise it
                // keeps the prop centre's height.
                if (ZoneSystem.instance.GetSolidHeight(vp, out float gy, 1000)) vp.y = gy;
                // The camera distance is 1.3r clamped to between 1.8 and 8, so r = 2 gives 2.6.
                if (cam != null) cam.m_distance = Mathf.Clamp(r * 1.3f, 1.8f, 8f);
                Move(p, vp + Vector3.up * 0.2f);
                // The small downward term tilts the view slightly below the prop's centre.
                p.SetLookDir((c - vp).normalized + Vector3.down * 0.12f, 0f);
                yield return W(0.7f);
                yield return Shot(tag + "-" + view.Item1);
            }
            if (all)
            {
                if (cam != null) cam.m_distance = 4f;
                // The last view is straight in front with no 20 degree offset, at least 5 m away,
                // with the camera distance fixed at 4, which stays set after the step.
                Vector3 vp = c + t.forward * Mathf.Max(5f, r + 3.5f);
                if (ZoneSystem.instance.GetSolidHeight(vp, out float gy, 1000)) vp.y = gy;
                Move(p, vp + Vector3.up * 0.2f);
                p.SetLookDir((c - vp).normalized, 0f);
                yield return W(0.7f);
                yield return Shot(tag + "-game");
            }
        }
        // A torch beside the prop, photographed at night under a clear sky and in the
        // crypt light, then the torch removed and the time set back to 0.45 with
        // clear weather.
        static IEnumerator Lights(Player p, Transform t, Bounds lb, string tag)
        {
            var em = EnvMan.instance;
            // Without an environment manager no photos are taken.
            if (em == null) yield break;
            Vector3 c = t.TransformPoint(lb.center);
            // The torch goes 60 degrees to the left of the prop's forward, at the prop radius plus
            // ArenaFlat from the centre.
            Vector3 side = c + Quaternion.Euler(0, -60f, 0) * t.forward * (Mathf.Max(0.6f, lb.extents.magnitude) + ArenaFlat);
            // Puts the torch at the height of the prop's base rather than its centre.
            side.y = t.position.y;
            GameObject torch = Encounters.Decor.Local("piece_groundtorch_wood", null, side,
                Quaternion.identity, Vector3.one);
            // The passes below run even if no torch was created.
            if (torch != null) Encounters.Halls.HallsProp.Gut(torch);
            // Two passes: night at time 0.93 with the Clear environment, then time 0.5 with the
            // Crypt environment.
            foreach (var (when, h, weather) in new[] { ("night", 0.93f, "Clear"), ("dungeon", 0.5f, "Crypt") })
            {
                // The debug-time flag and the time are set together on every pass.
                em.m_debugTimeOfDay = true;
                em.m_debugTime = h;
                em.SetForceEnvironment(weather);
                yield return W(ArenaFlat);
                Vector3 cam = Quaternion.Euler(0f, 20f, 0f) * t.forward;
                // Same 20 degree viewpoint and standoff as in Views, except that the extent gets
                // no 0.6 floor here.
                Vector3 vp = c + cam * Mathf.Max(3f, lb.extents.magnitude * 2.2f + 1.5f);
                if (ZoneSystem.instance.GetSolidHeight(vp, out float gy, 1000)) vp.y = gy;
                Move(p, vp + Vector3.up * 0.2f);
                p.SetLookDir((c - vp).normalized + Vector3.down * 0.12f, 0f);
                yield return W(0.6f);
                yield return Shot(tag + "-" + when);
            }
            // The torch is removed, but the forced time and environment stay in force, now at 0.45
            // and Clear.
            if (torch != null) UnityEngine.Object.Destroy(torch);
            em.m_debugTimeOfDay = true;
            em.m_debugTime = 0.45f;
            em.SetForceEnvironment("Clear");
            yield return W(0.8f);
        }

        // v1208: the two punches and a sigil. A sigil does not leave the socket: with
        // a sigil in an ordinary socket the runic punch is refused, with a sigil only
        // in a phantom socket the divine punch is refused. The reason says sigils,
        // not runes.
        static IEnumerator PunchWhy1208Step(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            // The socket tables rebuild after the own-socket count turns.
            yield return W(ArenaBumpsMax);
            // First throws when there is no non-blight sigil, so the step needs at least one.
            string sigilId = System.Linq.Enumerable.First(Loot.ItemSockets.Sigils, s => !s.Blight).Id;

            // a sigil in an ordinary socket: no runic punch, and says why truly
            var a = GiveRaw(p, "SwordIron");
            // Sword a gets two ordinary sockets, and the sigil goes into slot 0, which is one of
            // them.
            Loot.ItemSockets.SetRunic(a, 2);
            bool goneA = Loot.ItemSockets.InsertAt(a, sigilId, 0);
            string whyA = Loot.RuneActions.WhyNot("PT_DivinePunch", a);
            // The insert must succeed, the punch check with 'r' must refuse, and the divine
            // punch's reason must contain the sigil text and run longer than 20 characters.
            Ac(goneA && !Loot.ItemSockets.CanPunch(a, 'r')
                && whyA.Contains(L.Id("rune.why.socket-sigils2", "")) && whyA.Length > 20,
                "a sigil in an ordinary socket: the punch is refused with the true reason: " + whyA);

            // a sigil only in a phantom socket: the runic punch works, the divine
            // one says there are no ordinary sockets
            var b = GiveRaw(p, "SwordIron");
            // Sword b has no ordinary sockets and one phantom socket, so the sigil at slot 0 can
            // only land in the phantom one.
            Loot.ItemSockets.SetRunic(b, 0);
            Loot.ItemSockets.AddPhantom(b);
            bool goneB = Loot.ItemSockets.InsertAt(b, sigilId, 0);
            string whyB = Loot.RuneActions.WhyNot("PT_DivinePunch", b);
            // Here the reason must equal the no-ordinary-sockets text exactly, and the sigil must
            // show up in the socket list but not in the ordinary sockets.
            Ac(goneB && Loot.ItemSockets.HasSigils(b) && !Loot.ItemSockets.NormalHasSigils(b)
                && Loot.ItemSockets.CanPunch(b, 'r') && whyB == L.Id("rune.why.socket-runic", "No ordinary sockets to recolour"),
                "a sigil only in a phantom socket: the runic punch works, the divine one says there are no ordinary sockets: " + whyB);

            Clear(p);
            Line("  punchwhy1208: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        // A prefab's stacks in an inventory, summed.
        static int QsCount(Inventory i, string prefab)
        {
            // A null inventory gives 0, and items that are null or have no drop prefab are
            // skipped; the name must match exactly, so stacks of 20 and 5 give 25.
            return i == null ? 0 : System.Linq.Enumerable.Sum(i.GetAllItems()
                .Where(x => x?.m_dropPrefab != null && x.m_dropPrefab.name == prefab), x => x.m_stack);
        }

        // A chest's units, read from its saved items, so a save and load before the
        // read changes nothing.
        static int QsSaved(Container c, string prefab)
        {
            // No container, no net view or an invalid one gives no ZDO, and with it a count of 0.
            var zd = (c != null && c.m_nview != null && c.m_nview.IsValid()) ? c.m_nview.GetZDO() : null;
            var bytes = zd?.GetByteArray(ZDOVars.s_items);
            if (bytes == null) return 0;
            var inv = c.GetInventory();
            // A scratch inventory of the chest's width and height holds the saved items, so the
            // chest's live inventory is never touched.
            var tmp = new Inventory("qs", null, inv.GetWidth(), inv.GetHeight());
            tmp.Load(new ZPackage(bytes));
            return QsCount(tmp, prefab);
        }

        // The quick keys: the craft category of a few items, and the Hotkeys page of
        // the settings lists every quick-key row.
        static IEnumerator QuickKeysStep(Player p)
        {
            ErrStart();
            int bad = 0;
            // The category method is found by reflection; when it is missing every item reads "-"
            // and fails its check.
            var ofItem = AccessTools.Method(typeof(UI.CraftCategories), "OfItem");
            foreach (var (weapon, cat) in new[] { ("Scythe", "Tools"), ("BombOoze", "Weapons"),
                ("PickaxeIron", "Tools"), ("SwordIron", "Weapons") })
            {
                var it = ObjectDB.instance.GetItemPrefab(weapon)?.GetComponent<ItemDrop>()?.m_itemData;
                // Calls the method as static and compares the name of its result with the expected
                // category string.
                var got = it != null && ofItem != null ? ofItem.Invoke(null, new object[] { it }).ToString() : "-";
                bool ok = got == cat;
                if (!ok) bad++;
                Line("  quickkeys craft category " + weapon + ": " + got + " (expected " + cat + ")" + (ok ? "" : "  ! FAIL"));
            }

            // In the settings: the hotkeys page lists every quick-key row. The page is
            // measured through its content height, so the canvases are rebuilt before the
            // walk.
            UI.TreeWindow.Ensure();
            // Only toggles when the window is closed, because toggling an open window would close
            // it.
            if (!UI.TreeWindow.IsOpen) UI.TreeWindow.Instance.Toggle();
            yield return W(0.6f);
            UI.SettingsWindow.Toggle(UI.TreeWindow.Instance.Root);
            yield return W(0.5f);
            var sw = UI.SettingsWindow.Instance;
            var tsw = Traverse.Create(sw);
            var pages = tsw.Field("pages").GetValue() as System.Collections.IList;
            object hot = null;
            // Scans every page, so if two pages share the key "hotkeys" the last one wins.
            if (pages != null) foreach (var pg in pages) if (Traverse.Create(pg).Field("Key").GetValue<string>() == "hotkeys") hot = pg;
            if (hot == null) { Line("  ! quickkeys: Hotkeys page not found"); bad++; }
            else
            {
                // Select is found by the page's runtime type, since that type is reached only
                // through reflection.
                tsw.Method("Select", new[] { hot.GetType() }, new object[] { hot }).GetValue();
                Canvas.ForceUpdateCanvases();
                yield return W(ArenaBumpsMax);
                var content = Traverse.Create(hot).Field("Content").GetValue<RectTransform>();
                var labels = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(content
                    .GetComponentsInChildren<TMPro.TextMeshProUGUI>(true), t => t.text));
                // A missing key array counts as zero rows.
                int nFood = PassiveTree.Gear.Module.FoodKeys?.Length ?? 0;
                int nPotion = PassiveTree.Gear.Module.PotionKeys?.Length ?? 0;
                int nTool = PassiveTree.Gear.Module.ToolKeys?.Length ?? 0;
                // The expected rows are one per food slot, one per potion slot, then arrows,
                // scythe and axe; 3 food and 2 potion slots give 8 labels.
                string[] expect = System.Linq.Enumerable.ToArray(System.Linq.Enumerable
                    .Concat(System.Linq.Enumerable.Concat(
                        Enumerable.Range(1, nFood).Select(i => L.Id("settings.key-food-" + i + ".name", "Food slot " + i)),
                        Enumerable.Range(1, nPotion).Select(i => L.Id("settings.key-potion-" + i + ".name", "Potion slot " + i))),
                    new[] {
                        L.Id("settings.key-arrows.name", "Next arrows"),
                        L.Id("settings.key-tool-scythe.name", "Scythe"),
                        L.Id("settings.key-tool-axe.name", "Axe") }));
                var missing = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(expect, e => !labels.Contains(e)));
                // Every expected row must be found, and there must be at least one food key and
                // one tool key.
                bool rowsOk = missing.Count == 0 && nFood > 0 && nTool > 0;
                if (!rowsOk) bad++;
                Line(string.Format("  quickkeys Hotkeys page: keys food {0}, potion {1}, tool {2}; rows found {3}/{4}{5}{6}",
                    nFood, nPotion, nTool, expect.Length - missing.Count, expect.Length,
                    missing.Count > 0 ? ", missing: " + string.Join(", ", missing) : "",
                    rowsOk ? "" : "  ! FAIL"));
                var scroll = tsw.Field("scroll").GetValue<UnityEngine.UI.ScrollRect>();
                // A vertical position of 0 scrolls to the bottom before the screenshot.
                if (scroll != null) scroll.verticalNormalizedPosition = 0f;
                yield return Shot("quickkeys-hotkeys", 0.4f);
            }
            // Only the settings window is hidden; the tree window stays open.
            UI.SettingsWindow.Hide();
            Line("  quickkeys: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
        // The bundle's own piece on the spine, if Valheim already drew it (body::Spine2).
        static GameObject Worn(Player p)
        {
            // Without a Spine2 bone under the visual equipment nothing is returned.
            var spine = Utils.FindChild(p.m_visEquipment.transform, "Spine2");
            if (spine == null) return null;
            // Returns the first direct child of the spine whose subtree, inactive parts included,
            // has a mesh renderer named with "PT_Worn_".
            foreach (Transform t in spine)
                if (System.Linq.Enumerable.Any(t.GetComponentsInChildren<MeshRenderer>(true), r => r.name.StartsWith("PT_Worn_")))
                    return t.gameObject;
            return null;
        }
        static void Measure(Player p, GameObject go, string what)
        {
            var m = System.Linq.Enumerable.FirstOrDefault(go.GetComponentsInChildren<MeshRenderer>(true), x => x.name.StartsWith("PT_Worn_"));
            // Without a matching renderer nothing is logged.
            if (m == null) return;
            var b = m.bounds;
            float feet = p.transform.position.y;
            var spine = Utils.FindChild(p.m_visEquipment.transform, "Spine2");
            // A positive value means the quiver's centre sits behind the spine along the player's
            // back direction; without a spine it reads 0.
            float behind = spine != null ? Vector3.Dot(b.center - spine.position, -p.transform.forward) : 0f;
            // Counts every transform under the piece, inactive ones too, whose name starts with
            // "ammo ".
            int ammo = go.transform.GetComponentsInChildren<Transform>(true).Count(t => t.name.StartsWith("ammo "));
            var head = Utils.FindChild(p.m_visEquipment.transform, "Head");
            // The mouth height is the piece's own origin, and the tilt is the angle between its up
            // axis and world up.
            Line(string.Format("  {0}: mouth {1:0.##} m over the feet (head bone {2:0.##}), axis tilt {3:0} deg", what,
                go.transform.position.y - feet, head != null ? head.position.y - feet : 0f, Vector3.Angle(go.transform.up, Vector3.up)));
            // The sign of the offset along the player's right picks "right" or "left", and its
            // absolute value gives the distance.
            Line(string.Format("  {0}: quiver {1:0.##} m tall, from {2:0.##} to {3:0.##} m over the feet, {4:0.##} m behind the spine, ",
                    what, b.size.y, b.min.y - feet, b.max.y - feet, behind)
                + string.Format("{0} {1:0.##} m; ammo models {2}",
                    Vector3.Dot(b.center - p.transform.position, p.transform.right) >= 0f ? "right" : "left",
                    Mathf.Abs(Vector3.Dot(b.center - p.transform.position, p.transform.right)), ammo));
        }

        // One wide shot of the camp itself, the cameras mapped into his prefab's frame.
        static IEnumerator RagnWide(Player p, RagnStall r, string name, Vector3 cam, Vector3 look)
        {
            // cam and look are offsets in Ragn's local frame and are turned into world points
            // here.
            Vector3 at = r.transform.TransformPoint(cam), eye = r.transform.TransformPoint(look);
            // The player stands 3 m further out than the camera point, on the ground, away from
            // Ragn.
            Vector3 vp = at + (at - r.transform.position).normalized * 3f;
            vp.y = r.transform.position.y;
            if (ZoneSystem.instance.GetSolidHeight(vp, out float gy, 1000)) vp.y = gy;
            Move(p, vp + Vector3.up * 0.1f);
            p.m_body?.Sleep();
            RagnCam.Shoulder = false;
            RagnCam.At = at;
            RagnCam.Look = eye;
            // On is set last, after the position and aim are in place, and nothing here turns it
            // off again.
            RagnCam.On = true;
            yield return W(1f);
            yield return Shot("ragnlook-camp-" + name);
            // Blockers are counted only at the ArenaFlat height.
            Line("  camp " + name + ": camera at " + cam + ", "
                + RagnBlockers(r, at, new[] { ArenaFlat }).Count + " blocker(s) to his chest");
        }

        /// <summary>
        /// Takes the given number of shots, one every interval, named with a two-digit index so
        /// frame 7 becomes "-07".
        /// </summary>
        static IEnumerator RagnFilm(RagnStall r, string name, int frames, float every)
        {
            // When Ragn is gone, Ac gets false with a message and no shots are taken.
            if (r == null) { Ac(false, name + ": Ragn is gone"); yield break; }
            for (int i = 0; i < frames; i++)
                yield return Shot("ragnlook-" + name + "-" + i.ToString("00"), every);
            Line("  " + name + ": " + RagnState(r));
        }

        // The player walks in front of him from one distance to the other, half a
        // metre a step, facing him on the way in and away from him on the way out.
        static IEnumerator RagnWalk(Player p, RagnStall r, float fromDist, float toDist, float angle,
            float pause = 0.12f)
        {
            Vector3 dir = Quaternion.Euler(0f, angle, 0f) * r.transform.forward;
            // The step's sign follows the direction of travel, so 2 to 4 visits 2, 2.5, 3, 3.5 and
            // 4, and 4 to 2 visits the same points in reverse.
            float step = toDist >= fromDist ? 0.5f : -0.5f;
            for (float d = fromDist; step > 0f ? d <= toDist : d >= toDist; d += step)
            {
                Vector3 at = r.transform.position + dir * d;
                if (ZoneSystem.instance.GetSolidHeight(at, out float yy, 1000)) at.y = yy;
                Move(p, at + Vector3.up * 0.1f);
                p.m_body?.Sleep();
                Vector3 back = r.transform.position - at; back.y = 0f;
                // back points from the player to Ragn, so the player faces him while closing in
                // and faces away while moving out.
                p.SetLookDir(step < 0f ? back.normalized : -back.normalized, 0f);
                yield return W(pause);
            }
        }

        /// <summary>
        /// Tries each distance in order with three eye lifts and keeps the camera point with the
        /// fewest blockers, stopping at the first clear one, then films from there.
        /// </summary>
        static IEnumerator RagnLookShot(Player p, RagnStall r, string name, float angle,
            float eye, float[] dists, float aimY, float[] see = null)
        {
            if (r == null) { Ac(false, name + ": Ragn is gone"); yield break; }
            // By default sight is tested at three heights: ArenaBumpsMax, 0.7 and the eye height.
            if (see == null) see = new[] { ArenaBumpsMax, 0.7f, eye };
            Vector3 dir = Quaternion.Euler(0f, angle, 0f) * r.transform.forward;
            Vector3 best = Vector3.zero;
            List<string> bestBad = null;
            foreach (float dist in dists)
            {
                foreach (float lift in new[] { 0f, 0.25f, -0.15f })
                {
                    Vector3 from = r.transform.position + dir * dist + Vector3.up * (eye + lift);
                    var bad = RagnBlockers(r, from, see);
                    // Only a strictly smaller count replaces the best, so on a tie the earlier
                    // candidate stays.
                    if (bestBad == null || bad.Count < bestBad.Count) { best = from; bestBad = bad; }
                    if (bad.Count == 0) break;
                }
                // A clear line at any lift ends the search over distances as well.
                if (bestBad.Count == 0) break;
            }
            // The player stands 3 m behind the chosen camera point, on the ground, facing Ragn.
            Vector3 vp = best + (best - r.transform.position).normalized * 3f;
            vp.y = r.transform.position.y;
            if (ZoneSystem.instance.GetSolidHeight(vp, out float gy, 1000)) vp.y = gy;
            Move(p, vp + Vector3.up * 0.1f);
            p.m_body?.Sleep();
            p.SetLookDir((r.transform.position - vp).normalized, 0f);
            RagnCam.Shoulder = false;
            RagnCam.At = best;
            // The camera aims aimY metres above Ragn's origin, not at the sight-test heights.
            RagnCam.Look = r.transform.position + Vector3.up * aimY;
            RagnCam.On = true;
            yield return W(0.8f);
            yield return Shot("ragnlook-" + name);
            // Distinct drops the repeats that come from the same collider blocking several
            // heights.
            Line(string.Format("  {0}: camera {1:0.0} m at {2:0.00} m, {3}; {4}", name,
                Vector3.Distance(best, r.transform.position), best.y - r.transform.position.y,
                bestBad.Count == 0 ? "clear sight" : "blocked by " + string.Join(", ", bestBad.Distinct()), RagnState(r)));
        }

        private static string RagnState(RagnStall? r)
        {
            if (r == null) return "Ragn is gone (destroyed)";
            return RagnModel.Info(r.gameObject);
        }

        // what stands between a spot and Ragn at each of the given heights - Ragn himself, rigs and players do not count
        private static List<string> RagnBlockers(RagnStall r, Vector3 from, float[] heights)
        {
            var found = new List<string>();
            foreach (var h in heights)
            {
                var to = r.transform.position + Vector3.up * h - from;
                // The ray stops 0.25 m short of the target point, hits all layers, and ignores
                // triggers, so only solid colliders in front of the aim point count.
                foreach (var hit in Physics.RaycastAll(from, to.normalized, to.magnitude - 0.25f, -1, QueryTriggerInteraction.Ignore))
                {
                    // Ragn's own root collider, NPC rigs and players are skipped; colliders on
                    // Ragn's child objects are not skipped by this test.
                    if (hit.collider.transform == r.transform || hit.collider.GetComponentInParent<NpcRig>() != null || hit.collider.GetComponentInParent<Player>() != null) continue;
                    found.Add($"{hit.collider.transform.root.name}/{hit.collider.name}@{h:0.0}");
                }
            }
            return found;
        }
        private static void RagnClean(Vector3 at)
        {
            // Every trader within 80 m of the given point is removed.
            foreach (var t in UnityEngine.Object.FindObjectsByType<Trader>(FindObjectsSortMode.None))
                if (t != null && Vector3.Distance(t.transform.position, at) < 80f)
                {
                    var z = t.GetComponent<ZNetView>();
                    // Networked traders with a valid view are removed through ZNetScene so the
                    // removal is kept in step with the network scene; the others are destroyed
                    // locally.
                    if (z != null && z.IsValid()) ZNetScene.instance.Destroy(t.gameObject);
                    else UnityEngine.Object.Destroy(t.gameObject);
                }
        }
    }
}
