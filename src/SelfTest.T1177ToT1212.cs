/*
 * Self-test coroutines for the passive tree, one per numbered check, printed through Line. Each
 * step sets up the game (equips items, changes config, tree rows or network time, spawns prefabs),
 * waits with W so the game can react, reads back what the game produced, and prints one line per
 * check, with "! FAIL" on a mismatch. A step opens with ErrStart and ends by printing ErrStop's
 * result. Most steps count failures into a summary line. Settings changed for a test are put back
 * afterwards. DescribeBed and AngleGap judge mass-planted beds, AttrWord and AttrArmsText give
 * attribute text, and D formats a hit's damage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.UI;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace PassiveTree
{
    // Self-test steps run from chat: each step drives the game's own functions
    // and checks what the game then shows against what the tree says.
    public static partial class SelfTest
    {
        static IEnumerator T1177Step(Player p)
        {
            ErrStart();
            // Mass planting (t1177): placing a piece makes the game re-roll the build rotation, so
            // every bed after the first could get a random angle.  The preview gives the rotation
            // and anchor the game uses, and the planted plants are read back and checked against
            // the preview's grid
            int bad = 0;
            // Ref accessors to private Player fields: the first lets the test write the rotation
            // notch, the second reads how many degrees one notch turns.
            var rotField = AccessTools.FieldRefAccess<Player, int>("m_placeRotation");
            var degField = AccessTools.FieldRefAccess<Player, float>("m_placeRotationDegrees");
            // Two prefab names are tried; the second is used only when the first is not found.
            GameObject pf = ZNetScene.instance.GetPrefab("Beech_Sapling") ?? ZNetScene.instance.GetPrefab("Sapling_Beech");
            Piece piece = pf != null ? pf.GetComponent<Piece>() : null;
            Plant plant = pf != null ? pf.GetComponent<Plant>() : null;
            // Without both a Piece and a Plant on the prefab there is nothing to plant, so the
            // step ends early but still prints the error count.
            if (piece == null || plant == null) { Line("  ! t1177: no sapling piece"); Line("  errors: " + ErrStop()); yield break; }
            Line($"  t1177 sapling {pf.name}: random build rotation after placing {piece.m_randomInitBuildRotation} (the game re-rolls the build rotation after each)");
            // The prefab's grow radius is set small for the test and put back afterwards
            float growRadius = plant.m_growRadius; plant.m_growRadius = 0.4f;
            // Placement cost is switched off so placing saplings needs no resources; the old value
            // is restored in the finally block.
            bool noCost = p.m_noPlacementCost; p.m_noPlacementCost = true;
            ItemDrop.ItemData cultivator = Give(p, "Cultivator");
            // The cultivator is equipped and the test waits, so the build piece table searched
            // below belongs to it.
            if (cultivator != null) { p.EquipItem(cultivator); yield return W(0.4f); }
            PieceTable bld = p.m_buildPieces;
            if (bld != null)
            {
                // The sapling is found by prefab name in the table; its category is selected
                // first, then its index folded into a column of a 15-wide row 0, so index 17
                // becomes (2, 0).
                int ix = bld.m_pieces.FindIndex(x => x != null && x.name == pf.name);
                if (ix >= 0) { bld.SetCategory((int)piece.m_category); p.SetSelectedPiece(new Vector2Int(ix % 15, 0)); }
            }
            Line($"  t1177 in hand: {p.GetRightItem()?.m_dropPrefab?.name ?? "nothing"}, build pieces {(bld != null ? bld.name : "none")}, sapling in them {(bld != null && bld.m_pieces.Exists(x => x != null && x.name == pf.name))}");
            // Set here and cleared again in the finally block.
            MassPlant.TestHeld = true;
            // Gives the tree a MassPlant row of 1; Rows with no mods is called once the step is
            // done.
            Rows(new Mod(Stat.MassPlant, 1f));
            yield return W(0.3f);
            var made = new List<GameObject>();
            GameObject wallPf = ZNetScene.instance.GetPrefab("wood_wall_half");
            // Grids square and centred on the column whatever the player had in the config box;
            // the config is put back afterwards
            int keepW = Plugin.MassPlantWidth.Value, keepL = Plugin.MassPlantLength.Value;
            // The four config values are saved first, because the 3 by 3 centred grid written next
            // replaces whatever the player had set.
            bool keepCW = Plugin.MassPlantCentreWidth.Value, keepCL = Plugin.MassPlantCentreLength.Value;
            Plugin.MassPlantWidth.Value = 3; Plugin.MassPlantLength.Value = 3;
            Plugin.MassPlantCentreWidth.Value = true; Plugin.MassPlantCentreLength.Value = true;
            try
            {
                // Forward is flattened and renormalised, so the 8 m offset lies along the ground
                // even when the player looks up or down.
                Vector3 fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
                Vector3.Cross(Vector3.up, fwd);
                int n = 0;
                // Notches 0 to 3 are tried in turn, and notch 2 comes twice, so a second bed at
                // that angle is checked after notch 3's bed has been removed.
                foreach (int notch in new int[] { 0, 1, 2, 3, 2 })
                {
                    // 8 m out
                    Vector3 at = p.transform.position + fwd * 8f; n++; at.y = ZoneSystem.instance.GetGroundHeight(at);
                    // The expected angle is notch * deg; with 22.5° per notch, notch 3 expects
                    // 67.5°.
                    rotField(p) = notch;
                    float deg = degField(p);
                    Vector3 placeAt = MassPlant.TestPreview(at, plant, out float shown);    // the game's own answer: angle and anchor position
                    float step = MassPlant.TestStep;
                    // A wall 2.2 squares to the side of the anchor, turned the same way as the bed
                    if (wallPf != null) { Quaternion wq = Quaternion.Euler(0f, shown, 0f); Vector3 wp = placeAt + wq * Vector3.right * step * 2.2f; wp.y = ZoneSystem.instance.GetGroundHeight(wp); made.Add(UnityEngine.Object.Instantiate(wallPf, wp, wq)); }
                    yield return W(0.3f);
                    // Re-read the anchor: the wall may have moved it
                    placeAt = MassPlant.TestPreview(at, plant, out shown);
                    // Stamina is topped up so placement is not refused for lack of it, and the
                    // sapling is placed with the rotation the wheel notch gives.
                    p.AddStamina(99999f); p.PlacePiece(piece, placeAt, Quaternion.Euler(0f, notch * deg, 0f), false, false);
                    yield return W(0.6f);
                    // Read after placing: the check needs it to still equal the notch that was
                    // set.
                    int after = rotField(p);
                    List<Plant> planted = PlantsNear(placeAt, step);
                    string axes = DescribeBed(planted, placeAt, shown, step, out bool onGrid, out int off);
                    // A pass needs at least 3 plants, every tag on the preview angle, none off the
                    // grid, the preview within 0.5° of notch * deg modulo 90, and the rotation
                    // unchanged.
                    bool ok = planted.Count >= 3 & onGrid && off == 0 && AngleGap(shown, notch * deg) < 0.5f && after == notch;
                    if (!ok) bad++;
                    Line($"  t1177 free bed at {notch * deg:0.#}°: preview axes {shown:0.#}°, step {step:0.##}, planted {planted.Count}, their recorded axes [{axes}], off the preview grid {off}, build rotation {notch} -> {after} " +
                         $"(expected axes = {notch * deg:0.#}° on every plant, 0 off grid, at least 3 planted, rotation unchanged){(ok ? "" : "  ! FAIL")}");
                    // Taken out again: leaving the beds from each pass behind would break the
                    // free-standing case
                    foreach (Plant q in planted) if (q != null) ZNetScene.instance.Destroy(q.gameObject);
                    foreach (GameObject m in made) if (m != null) ZNetScene.instance.Destroy(m);
                    made.Clear();
                    yield return W(0.3f);
                }

                // Second bed joining the first: the second preview must have the first bed's axes
                // and every plant of the second must land on the first bed's grid.
                {
                    // In this block step holds the preview angle and shown the grid step, the
                    // reverse of the loop above.
                    Vector3 at = p.transform.position + fwd * 8f; at.y = ZoneSystem.instance.GetGroundHeight(at);
                    rotField(p) = 1; Vector3 placeAt = MassPlant.TestPreview(at, plant, out float step); float shown = MassPlant.TestStep;
                    p.AddStamina(99999f); p.PlacePiece(piece, placeAt, Quaternion.identity, false, false);
                    yield return W(0.6f);
                    // The first bed's plants go into made, so the cleanup after the finally block
                    // removes them.
                    var bed1 = PlantsNear(placeAt, shown); foreach (Plant q in bed1) made.Add(q.gameObject);
                    rotField(p) = 2;
                    // The second point lies 3 grid steps out along the first bed's x axis: with a
                    // 1 m step that is 3 m from the first anchor.
                    Vector3 at2 = placeAt + Quaternion.Euler(0f, step, 0f) * Vector3.right * shown * 3f; at2.y = ZoneSystem.instance.GetGroundHeight(at2);
                    // step2 is the angle the preview picks next to the first bed, although the
                    // wheel now stands at notch 2.
                    Vector3 place2 = MassPlant.TestPreview(at2, plant, out float step2);
                    p.AddStamina(99999f); p.PlacePiece(piece, place2, Quaternion.identity, false, false);
                    yield return W(0.6f);
                    var bed2all = PlantsNear(place2, shown);
                    // Plants already in the first bed are left out, so only the second placement's
                    // plants are judged and collected for removal.
                    var bed2 = new List<Plant>(); foreach (Plant q in bed2all) if (!bed1.Contains(q)) { bed2.Add(q); made.Add(q.gameObject); }
                    // Judged against the first bed's angle and grid step, measured from the second
                    // anchor.
                    string axes = DescribeBed(bed2, place2, step, shown, out bool onGrid, out int off);
                    bool ok = bed1.Count >= 3 && bed2.Count >= 1 && AngleGap(step2, step) < 0.5f && onGrid && off == 0;
                    if (!ok) bad++;
                    Line($"  t1177 joined bed: first {step:0.#}° ({bed1.Count} planted), wheel at 45°, second preview {step2:0.#}°, second planted {bed2.Count}, their axes [{axes}], off the first bed's grid {off} " +
                         $"(expected second preview = first, every second plant recorded with the first's axes, 0 off grid)" + (ok ? "" : "  ! FAIL"));
                }
            }
            finally
            {
                // The finally block restores the grow radius, the test flag, placement cost and
                // the config, and takes the cultivator back even if the try block throws.
                plant.m_growRadius = growRadius; MassPlant.TestHeld = false; p.m_noPlacementCost = noCost;
                Plugin.MassPlantWidth.Value = keepW; Plugin.MassPlantLength.Value = keepL;
                Plugin.MassPlantCentreWidth.Value = keepCW; Plugin.MassPlantCentreLength.Value = keepCL;
                if (cultivator != null) { p.UnequipItem(cultivator, false); p.GetInventory().RemoveItem(cultivator); }
            }
            // Removes the joined-bed plants and any wall left over.
            foreach (GameObject m in made) if (m != null) ZNetScene.instance.Destroy(m);
            Rows();
            Line("  t1177 mass planting rotation: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        static IEnumerator T1178Step(Player p)
        {
            // Night experience: the network time is set to noon, evening, midnight and dawn of the
            // coming day, and our own night check is compared with the game's IsNight
            ErrStart();
            EnvMan env = EnvMan.instance; ZNet net = ZNet.instance;
            if (env == null || net == null) { Line("  ! t1178: no EnvMan/ZNet"); Line("  errors: " + ErrStop()); yield break; }
            // day is the index of the coming day: at 2500 s with 1200 s days, floor(2.08) + 1
            // gives 3. A negative bonus is clamped to 0.
            double now0 = net.GetTimeSeconds(); double len = env.m_dayLengthSec;
            double day = Math.Floor(now0 / len) + 1; float bonus = Mathf.Max(0f, Plugin.NightXpBonus.Value);
            int bad = 0;
            foreach ((string name, double frac, bool wantNight) in new (string, double, bool)[]
                { ("noon", 0.5, false), ("evening", 0.78, false), ("midnight", 0.99, true), ("dawn", 0.12, true) })
            {
                // Target is that day's start plus the fraction. Dawn gets one more day, so with
                // day 3 and 1200 s days the times run 4200, 4536, 4788 and then 4944, and the
                // clock is only moved forward.
                double target = (day + (name == "dawn" && frac < 0.5 ? 1 : 0)) * len + frac * len;
                // If the clock has already passed the target, it is pushed one more day ahead.
                if (target < net.GetTimeSeconds()) target += len;
                net.SetNetTime(target);
                // Six seconds for the game's environment and our night state to catch up with the
                // new time.
                yield return W(6f);
                bool ours = Effects.IsNightNow(); bool game = EnvMan.IsNight(); bool on = Effects.Night;
                // Only used in the printed line: with a 0.5 bonus the multiplier reads x1.5 while
                // the night flag is on.
                float mult = 1f + (on ? bonus : 0f);
                // Our clock must give the expected answer and agree with the game. The bonus flag
                // must match too, unless CraftPathfinder.Evening is set.
                bool ok = ours == wantNight && game == ours && (on == wantNight || CraftPathfinder.Evening);
                if (!ok) bad++;
                Line($"  t1178 {name}: sun {Effects.SunFraction(env):0.00}, night by our clock {ours}, game IsNight {game}, night bonus active {on} (x{mult:0.##}) " +
                     $"(expected {wantNight}, same as the game){(ok ? "" : "  ! FAIL")}");
            }
            Line("  t1178 night experience: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        static IEnumerator T1192Step(Player p)
        {
            // t1192: an attribute option is tinged by its attribute, coloured from its item kind
            ErrStart();
            int bad = 0;
            // Travel-size nodes with at least three options count as attribute choices.
            List<Node> per = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Travel && n.Options != null && n.Options.Count >= 3).ToList();
            // Grouped by the comma-joined option names, so each distinct option order is checked
            // once, through the group's first node.
            List<IGrouping<string, Node>> kinds = per.GroupBy(n => string.Join(",", n.Options.Select(o => o.Name).ToArray())).ToList();
            Line($"  t1192 steps with an attribute choice: {per.Count}, option orders: " + string.Join(" | ", kinds.Select(g => g.Key + " x" + g.Count()).ToArray()));
            foreach (var g in kinds)
            {
                Node n = g.First();
                for (int i = 0; i < n.Options.Count; i++)
                {
                    // The option's attribute is the first mod key that is one of the three
                    // attributes. If none is found, FirstOrDefault gives the enum's default value.
                    Stat at = n.Options[i].Mods.Select(m => m.Key).FirstOrDefault(k => k == Stat.AttrMight || k == Stat.AttrFinesse || k == Stat.AttrSpirit);
                    Sprite icon = UiKit.AttributeIcon(n, i);
                    // The icon is matched against the three attribute icons by reference: 0 is
                    // read as dexterity, 1 as strength, 2 as intelligence, anything else as
                    // neutral.
                    string ag = icon == UiKit.AttributeIcon(0) ? "dexterity" : icon == UiKit.AttributeIcon(1) ? "strength" : icon == UiKit.AttributeIcon(2) ? "intelligence" : "neutral";
                    Color col = NodeView.AttrColour(n, i);
                    // The colour is named by its strongest channel: red only if r beats both
                    // others, otherwise green if g beats b, else blue. (0.2, 0.6, 0.3) reads as
                    // green.
                    string cg = col.r > col.g && col.r > col.b ? "red" : col.g > col.b ? "green" : "blue";
                    // Strength expects red and dexterity green. Everything else, including "?",
                    // expects blue.
                    string exp = AttrWord(at); string expc = exp == "strength" ? "red" : exp == "dexterity" ? "green" : "blue";
                    bool ok = ag == exp && cg == expc;
                    if (!ok) bad++;
                    Line($"  t1192 {n.Id} option {i} '{n.Options[i].Name}': icon {ag}, colour {cg} (expected {exp}, {expc}){(ok ? "" : "  ! FAIL")}");
                }
            }
            Line("  t1192 attribute icons: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
            yield break;
        }

        static IEnumerator T1193Step(Player p)
        {
            ErrStart();
            int bad = 0;
            // t1193 part 2: the sceptre group and its attribute rides
            foreach (Stat a in new[] { Stat.AttrMight, Stat.AttrFinesse, Stat.AttrSpirit })
            {
                string grp = AttrArmsText(a);
                // An ordinal, case-sensitive search for "scepter": Might and Spirit lists must
                // contain it, and the Finesse list must not.
                bool has = grp.Contains("scepter"), exp = a != Stat.AttrFinesse;
                if (has != exp) bad++;
                Line($"  t1193 {a} weapons: '{grp}' (expected scepters {(exp ? "in" : "not in")} the list){(has == exp ? "" : "  ! FAIL")}");
            }
            // A held sceptre rides Might AND Spirit; a held club is not changed by Spirit - read
            // through StatText
            Clear(p); Rows();
            yield return W(0.3f);
            var sceptre = Give(p, "PT_SceptrePious"); var club = Give(p, "Club");
            if (sceptre == null || club == null) { Line("  ! t1193: no sceptre or club"); Line("  errors: " + ErrStop()); yield break; }
            // Gives the two attributes the held sceptre's skill rides on; both are nullable.
            StatText.AttrsFor(sceptre, sceptre.m_shared.m_skillType, out Stat? a0, out Stat? a1);
            bool want = a0 == Stat.AttrMight && a1 == Stat.AttrSpirit;
            if (!want) bad++;
            Line($"  t1193 sceptre skill {sceptre.m_shared.m_skillType}, attributes {a0}/{a1} (expected AttrMight/AttrSpirit){(want ? "" : "  ! FAIL")}");
            // And the live skill centre responds: +200 Spirit raises sceptre skills, not a club's
            StatSet s0 = Progress.Current.Stats;
            // c is the sceptre's skill centre and k the club's, read from the current stats before
            // any attribute is added.
            float c0 = StatText.SkillCenter(sceptre.m_shared.m_skillType, s0, sceptre), k0 = StatText.SkillCenter(club.m_shared.m_skillType, s0, club);
            Rows(new Mod(Stat.AttrSpirit, 200f));
            yield return W(0.3f);
            StatSet s1 = Progress.Current.Stats;
            float c1 = StatText.SkillCenter(sceptre.m_shared.m_skillType, s1, sceptre), k1 = StatText.SkillCenter(club.m_shared.m_skillType, s1, club);
            // c2 is read after this second Rows call and compared with the first baseline c0.
            Rows(new Mod(Stat.AttrMight, 200f));
            yield return W(0.3f);
            StatSet s2 = Progress.Current.Stats;
            float c2 = StatText.SkillCenter(sceptre.m_shared.m_skillType, s2, sceptre);
            // A rise must exceed 0.01, and the club must stay within 0.001 of its baseline.
            bool sc = c1 > c0 + 0.01f, kk = Mathf.Abs(k1 - k0) < 0.001f, st = c2 > c0 + 0.01f;
            if (!sc || !kk || !st) bad++;
            Line($"  t1193 skill multiplier centre: sceptre {c0:0.###} -> +200 INT {c1:0.###} -> +200 STR {c2:0.###}; club {k0:0.###} -> +200 INT {k1:0.###} (expected sceptre up with INT and with STR, club unchanged by INT){(sc & kk & st ? "" : "  ! FAIL")}");
            Rows();
            Line("  t1193 sceptre attributes: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Each plant's "PT_BedAngle" tag is read from its ZDO, or -1 without a valid view or tag,
        /// and joined with "/" for the report. tagsOk ends false for an empty list, a missing tag,
        /// or a tag more than 0.5° from angle modulo 90. Positions are turned back into the bed's
        /// frame, height dropped, and divided by step. A plant is off grid when either axis is more
        /// than 0.1 step from a whole number: with step 1.2, x 2.5 gives 2.08 and passes, while x
        /// 3.0 gives 2.5 and counts.
        /// </summary>
        internal static string DescribeBed(List<Plant> list, Vector3 c, float angle, float step,
          out bool tagsOk, out int offGrid)
        {
          tagsOk = list.Count > 0;
          offGrid = 0;
          var inv = Quaternion.Inverse(Quaternion.Euler(0f, angle, 0f));
          var words = new List<string>();
          foreach (var pl in list)
          {
            var zdo = pl.m_nview != null && pl.m_nview.IsValid() ? pl.m_nview.GetZDO() : null;
            float tag = zdo != null ? zdo.GetFloat("PT_BedAngle", -1f) : -1f;
            words.Add(tag.ToString("0.#"));
            if (tag < 0f || AngleGap(tag, angle) > 0.5f) tagsOk = false;
            var local = inv * (pl.transform.position - c); local.y = 0f;
            float ix = local.x / step, iz = local.z / step;
            if (Mathf.Abs(ix - Mathf.Round(ix)) > 0.1f || Mathf.Abs(iz - Mathf.Round(iz)) > 0.1f)
              offGrid++;
          }
          return string.Join("/", words.ToArray());
        }

        /// <summary>
        /// Angles are folded into 0 to 90 and the shorter way round is taken, so a bed turned by
        /// 90° counts as the same grid: 5° and 88° give min(83, 7) = 7, and 100° and 10° give 0.
        /// </summary>
        internal static float AngleGap(float x, float y)
        {
          float d = Mathf.Abs(Mathf.Repeat(x, 90f) - Mathf.Repeat(y, 90f));
          return Mathf.Min(d, 90f - d);
        }

        /// <summary>
        /// These are the words the attribute checks print and compare. Any other stat gives "?".
        /// </summary>
        internal static string AttrWord(Stat s) => s switch
        {
          Stat.AttrMight => "strength",
          Stat.AttrFinesse => "dexterity",
          Stat.AttrSpirit => "intelligence",
          _ => "?"
        };

        /// <summary>
        /// Calls TreeWindow's static AttrArms through reflection with the stat and casts the result
        /// to string.
        /// </summary>
        internal static string AttrArmsText(Stat st) => (string)AccessTools.Method(typeof(TreeWindow), "AttrArms")
          .Invoke(null, new object[] { st });

        static IEnumerator T1199Step(Player p)
        {
            // Fireplaces: fuel goes in through the fireplace's own Interact, the fire burns and
            // standing beside it gives the campfire status
            ErrStart();
            foreach (string fireId in new[] { "fire_pit", "hearth", "piece_brazierfloor01" })
            {
                GameObject src = ZNetScene.instance.GetPrefab(fireId);
                if (src == null) { Line($"  t1199 {fireId}: no prefab"); continue; }
                Vector3 at = p.transform.position + p.transform.forward * 2.5f;
                at.y = ZoneSystem.instance.GetGroundHeight(at);
                GameObject go = UnityEngine.Object.Instantiate(src, at, Quaternion.identity);
                Piece piece = go.GetComponent<Piece>();
                // The piece is given the player as its creator, with the player ID and the
                // platform user ID.
                if (piece != null) piece.SetCreator(p.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                yield return W(0.8f);
                var fire = go.GetComponentInChildren<Fireplace>();
                if (fire == null) { Line($"  t1199 {fireId}: no Fireplace"); UnityEngine.Object.Destroy(go); continue; }
                // The fuel prefab is taken from the fireplace itself, so each fire is fed what it
                // accepts.
                string fuelId = fire.m_fuelItem != null ? fire.m_fuelItem.gameObject.name : "?";
                // Fuel in the bag (up to 10), then interact with the fireplace
                ItemDrop.ItemData give = Give(p, fuelId);
                // The stack is capped at 10 or at the item's largest stack, whichever is smaller.
                if (give != null) give.m_stack = Mathf.Min(10, give.m_shared.m_maxStackSize);
                int before = p.GetInventory().CountItems(fire.m_fuelItem.m_itemData.m_shared.m_name);
                float fuel0 = fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                // The fire's own Interact, run as the player, takes fuel from the bag. Fuel in the
                // ZDO and bag count are compared before and after.
                bool took = fire.Interact(p, false, false);
                yield return W(ArenaFlat);
                float fuel1 = fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                int after = p.GetInventory().CountItems(fire.m_fuelItem.m_itemData.m_shared.m_name);
                bool burning = fire.IsBurning();
                // Stand beside the fire
                p.transform.position = at + Vector3.right * 1.5f;
                yield return W(2.5f);
                bool warm = p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectCampFire);
                bool ok = took && fuel1 > fuel0 && after < before && burning && warm;
                Line($"  t1199 {fireId}: fuel item {fuelId}, interact {took}, fuel {fuel0:0.#} -> {fuel1:0.#}, in bag {before} -> {after}, burning {burning}, warm status {warm} " +
                     $"(expected True, up, down, True, True){(ok ? "" : "  ! FAIL")}");
                // No summary count here: failures show only in each fire's own line.
                ZNetScene.instance.Destroy(go);
                yield return W(0.5f);
            }
            Line("  errors: " + ErrStop());
        }

        static IEnumerator T1212Step(Player p)
        {
            ErrStart();
            int bad = 0;
            // Opens the settings window, selects every page to find the tallest one, then sends
            // one wheel notch over a row and over a control of that page and checks how far the
            // page moved.
            TreeWindow.Ensure();
            if (!TreeWindow.IsOpen) TreeWindow.Instance.Toggle();
            yield return W(0.6f);
            SettingsWindow.Toggle(TreeWindow.Instance.Root);
            yield return W(0.5f);
            SettingsWindow sw = SettingsWindow.Instance;
            // The settings window's private fields and its Select method are reached through
            // Harmony's Traverse.
            ScrollRect scroll = sw != null ? HarmonyLib.Traverse.Create(sw).Field("scroll").GetValue<ScrollRect>() : null;
            if (scroll == null || scroll.content == null) { Line("  ! t1212: settings window or its scroll not found"); Line("  errors: " + ErrStop()); yield break; }
            var tsw = HarmonyLib.Traverse.Create(sw);
            System.Collections.IList pages = tsw.Field("pages").GetValue() as System.Collections.IList;
            object best = null; float bestH = 0f; string bestName = "?";
            if (pages != null) foreach (object page in pages)
            {
                // Each page is selected, then the canvases are forced and a frame passes, so its
                // content height is laid out before being measured.
                tsw.Method("Select", new[] { page.GetType() }, new[] { page }).GetValue();
                Canvas.ForceUpdateCanvases(); yield return null;
                RectTransform content = HarmonyLib.Traverse.Create(page).Field("Content").GetValue<RectTransform>();
                float h = content != null ? content.rect.height : 0f;
                if (h > bestH) { bestH = h; best = page; bestName = content != null ? content.name : "?"; }
            }
            // The tallest page is selected again, since the loop leaves the last page showing.
            if (best != null) { tsw.Method("Select", new[] { best.GetType() }, new[] { best }).GetValue(); Canvas.ForceUpdateCanvases(); yield return null; }
            Line($"  t1212 pages {pages?.Count ?? 0}, tallest '{bestName}' {bestH:0} px vs viewport {scroll.viewport.rect.height:0} px");
            // If the content fits within the viewport plus 1 px, the page cannot scroll, so the
            // window is hidden and the check skipped.
            if (scroll.content.rect.height <= scroll.viewport.rect.height + 1f) { Line("  ! t1212: no settings page is taller than the window here, nothing to scroll - check skipped"); SettingsWindow.Hide(); Line("  errors: " + ErrStop()); yield break; }
            bool mac = Application.platform == RuntimePlatform.OSXPlayer;
            // The notch sent is 0.25 wheel units on the macOS player and 1 elsewhere.
            float notch = mac ? 0.25f : 1f;
            Line($"  t1212 platform {(mac ? "Mac" : "Windows/Linux")}, sensitivity {scroll.scrollSensitivity:0} px per wheel unit, inertia {scroll.inertia}, page height {scroll.content.rect.height:0} px, viewport {scroll.viewport.rect.height:0} px");
            // One notch should move about two rows.  Tried over a row and over the first control
            // found on the page (a slider, else a drop-down, a toggle or a button).
            GameObject row = scroll.content.childCount > 0 ? scroll.content.GetChild(Mathf.Min(1, scroll.content.childCount - 1)).gameObject : scroll.content.gameObject;
            GameObject ctrl = null;
            // Inactive children are included. The first slider wins, then a drop-down, a toggle or
            // a button.
            Slider sl = scroll.content.GetComponentInChildren<Slider>(true); if (sl != null) ctrl = sl.gameObject;
            if (ctrl == null) { TMP_Dropdown d = scroll.content.GetComponentInChildren<TMP_Dropdown>(true); if (d != null) ctrl = d.gameObject; }
            if (ctrl == null) { Toggle t = scroll.content.GetComponentInChildren<Toggle>(true); if (t != null) ctrl = t.gameObject; }
            if (ctrl == null) { Button bu = scroll.content.GetComponentInChildren<Button>(true); if (bu != null) ctrl = bu.gameObject; }
            (string label, GameObject target)[] targets = { ("row", row), ("control " + (ctrl != null ? ctrl.name : "none"), ctrl) };
            foreach ((string label, GameObject target) in targets)
            {
                if (target == null) { Line($"  t1212 {label}: not on this page, skipped"); continue; }
                // The page goes back to the top before each try, so both are measured from the
                // same start.
                scroll.verticalNormalizedPosition = 1f; Canvas.ForceUpdateCanvases(); yield return null;
                float y0 = scroll.content.anchoredPosition.y;
                PointerEventData ped = new PointerEventData(EventSystem.current) { scrollDelta = new Vector2(0f, -notch) };
                // The scroll event bubbles from the target up to the first object with a scroll
                // handler, so a control that handles scrolling itself would take the notch.
                ExecuteEvents.ExecuteHierarchy(target, ped, ExecuteEvents.scrollHandler);
                Canvas.ForceUpdateCanvases(); yield return null;
                float moved = scroll.content.anchoredPosition.y - y0, rows = moved / 54f;
                // 54 px is taken as one row, so a pass is 64.8 to 216 px: 120 px reads as 2.2 rows
                // and passes.
                bool two = moved >= 1.2f * 54f && moved <= 4f * 54f;
                if (!two) bad++;
                Line($"  t1212 one wheel notch over the {label}: page moved {moved:0} px = {rows:0.0} rows (expected about 2 rows, 1.2-4){(two ? "" : "  ! FAIL")}");
            }
            SettingsWindow.Hide();
            Line("  t1212 settings wheel: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        static string D(HitData h)
        {
            // A null hit prints "no hit"; otherwise the blunt, slash, pierce and fire damage and
            // the stagger multiplier are listed.
            if (h == null) return "no hit";
            return $"blunt {h.m_damage.m_blunt:0.#}, slash {h.m_damage.m_slash:0.#}, pierce {h.m_damage.m_pierce:0.#}, fire {h.m_damage.m_fire:0.#}, stagger x{h.m_staggerMultiplier:0.##}";
        }
    }
}
