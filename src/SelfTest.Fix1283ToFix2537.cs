/*
 * Runs two in-game self-test coroutines, plus camera, ring, key-press and item helpers used by the
 * rest of this partial class. Fix1283Step works through world-key and inventory-panel sections in
 * order. Each section takes a baseline of counters such as the global key count, fullKeySends and
 * WorldKeys.Sent, acts, waits in real time, compares, and adds at most one to a local bad tally.
 * Fix2537Step changes food rows to size the health pool, summons minions, shrinks and then
 * restores the pool, and logs each check through Ac into the shared acBad counter. Both steps
 * start with ErrStart and end by logging ErrStop. FixUiKeyDown and FixUiKeyUp share fixUiForced,
 * so they must be called as a pair, down first.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// t1283 and t1284: nothing of ours in the game's global keys, sunk crates, runestones and
    /// dungeon clears kept as mod keys that send deltas and no full broadcast, old world keys
    /// moved into the mod store next to their save line, and the line written into the game's
    /// save. Then the inventory panel on screen, with nothing invisible catching the clicks
    /// meant for the world below it.
    /// </summary>
    private static System.Collections.IEnumerator Fix1283Step(Player p)
    {
        // Paired with the ErrStop call on the last line, whose result is logged as the errors
        // line.
        ErrStart();
        // Counts failed sections of both t1283 and t1284; the closing line reports OK only when it
        // is still zero.
        int bad = 0;
        ZoneSystem zs = ZoneSystem.instance;
        Line($"  t1283 start: global keys {zs.m_globalKeys.Count} (ours among them {PovGlobal(zs)}), mod world keys {WorldKeys.Count}, migrated at load {WorldKeys.Migrated}");
        // Any key already in the game's list that belongs to the mod is a failure before anything
        // is done; the log names at most eight of the keys WorldKeys.Owns claims.
        if (PovGlobal(zs) > 0)
        {
            bad++;
            Line("  ! FAIL: pov_* keys still in the game's global keys: " + string.Join(", ", zs.m_globalKeys.Where(WorldKeys.Owns).Take(8).ToArray()));
        }
        // Baselines compared after the crate is marked and again after it is emptied.
        int g0 = zs.m_globalKeys.Count;
        int sends0 = fullKeySends, sent0 = WorldKeys.Sent;

        // A placed cargo crate: marked salvageable when it goes in the water, emptied, no longer
        // any trace of its key, and the game's key list untouched by all of it.
        Vector3 atp = p.transform.position + p.transform.forward * 3f + Vector3.up;
        GameObject cp0 = ZNetScene.instance.GetPrefab("CargoCrate");
        // A missing prefab leaves crate null, so the section logs one failure and skips the crate
        // checks.
        Container crate = cp0 != null ? Object.Instantiate(cp0, atp, Quaternion.identity).GetComponent<Container>() : null;
        // The expected key uses the spawn point rounded to whole units; for example x 12.6 and z
        // -3.4 give pov_sunk_13_-3.
        string sunk = $"pov_sunk_{Mathf.RoundToInt(atp.x)}_{Mathf.RoundToInt(atp.z)}";
        if (crate == null) { bad++; Line("  ! FAIL: no CargoCrate prefab"); }
        else
        {
            // Small, so "empty afterwards" is one short loop however slowly the game takes the
            // items away.
            crate.m_width = 1;
            crate.m_height = 1;
            crate.GetInventory().m_width = 1;
            crate.GetInventory().m_height = 1;
            GameObject wood = ObjectDB.instance.GetItemPrefab("Wood");
            // The item data comes from Clone before its drop prefab and stack are set.
            ItemDrop.ItemData it = wood.GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = wood;
            it.m_stack = 1;
            crate.GetInventory().AddItem(it);
            // Saved after the wood goes in, so the crate is stored holding one stack when it is
            // marked sunk.
            crate.Save();
            SalvageFloat.MarkSunk(crate, atp);
            yield return new WaitForSecondsRealtime(0.5f);
            // Both samples are taken half a second after marking, before the crate is emptied.
            bool marked = WorldKeys.Has(sunk);
            int g1 = zs.m_globalKeys.Count;
            crate.GetInventory().RemoveAll();
            // Wait until the emptied crate no longer has the key, then for the delta to go out.
            for (int tries = 0; tries < 30 && crate != null && WorldKeys.Has(sunk); tries++) yield return null;
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            bool gone = !WorldKeys.Has(sunk);
            int g2 = zs.m_globalKeys.Count;
            // Needs the key to appear and then vanish, the game's key count to equal g0 at both
            // samples, and no full broadcast. The delta count is only logged, with 2 given as the
            // expectation.
            bool okC = marked && gone && g1 == g0 && g2 == g0 && fullKeySends == sends0;
            if (!okC) bad++;
            Line($"  t1283 salvage crate: key in mod store {marked} -> after emptying {!gone}, global keys {g0} -> {g1} -> {g2}, full key broadcasts {fullKeySends - sends0}, deltas sent {WorldKeys.Sent - sent0} (expected True -> False, unchanged, 0, 2){(okC ? "" : "  ! FAIL")}");
            // Removed through the game's own path, so every copy of it goes.
            if (crate != null && crate.m_nview != null && crate.m_nview.IsValid()) ZNetScene.instance.Destroy(crate.gameObject);
        }

        // Exploration: runestones, dungeon clears and dungeon kinds, with the global key
        // broadcast counted. Fifteen fake keys, all far away, and one set the old way through
        // SetGlobalKey, which has to end up in the mod store and still read as set.
        g0 = zs.m_globalKeys.Count;
        // The baselines are taken again, because the crate section may have moved both counters.
        sends0 = fullKeySends;
        int found0 = Runestones.Found, cleared0 = Dungeons.Cleared;
        // These coordinates lie far outside play; loop i gives x 90000+37i and z -90000-41i, so i
        // = 2 yields pov_rune_90074_-90082.
        const int fx = 90000, fz = -90000;
        List<string> fake = new List<string>();
        for (int i = 0; i < 5; i++)
        {
            int kx = fx + i * 37, kz = fz - i * 41;
            string rune = "pov_rune_" + kx + "_" + kz, dng = "pov_dng_" + kx + "_" + kz, kind = "pov_dngk_" + kx + "_" + kz;
            fake.Add(rune);
            fake.Add(dng);
            fake.Add(kind);
            WorldKeys.Set(rune);
            WorldKeys.Set(dng);
            // The kind key carries " crypt" after a space, the same form as the migration lines
            // below. The fake list keeps the bare name, which is what Has and Remove take later.
            WorldKeys.Set(kind + " crypt");
        }
        string other = "pov_power_at_91111_-91111";
        // Set through the game's own SetGlobalKey; diverted below needs it found in WorldKeys,
        // read as set by GetGlobalKey, and absent from m_globalKeys.
        zs.SetGlobalKey(other);
        fake.Add(other);
        // One sync interval and a little, so the group goes out in one message.
        yield return new WaitForSecondsRealtime(2.2f);
        int foundNow = Runestones.Found, clearedNow = Dungeons.Cleared;
        bool diverted = WorldKeys.Has(other) && zs.GetGlobalKey(other) && !zs.m_globalKeys.Contains(other);
        // Checks an unchanged game key count, no full broadcast, exactly five more dungeon clears,
        // and the diversion. The runestone count is logged but never checked.
        bool okX = zs.m_globalKeys.Count == g0 && fullKeySends == sends0 && clearedNow == cleared0 + 5 && diverted;
        if (!okX) bad++;
        Line($"  t1283 exploration: 16 keys set, global keys {g0} -> {zs.m_globalKeys.Count}, full broadcasts {fullKeySends - sends0}, dungeons cleared {cleared0} -> {clearedNow}, runestones found {found0} -> {foundNow} (off-map ones may not count), old-style SetGlobalKey diverted and readable {diverted} (expected unchanged, 0, +5, True){(okX ? "" : "  ! FAIL")}");
        // Removes all sixteen bare names, including the one set through SetGlobalKey.
        foreach (string f in fake) WorldKeys.Remove(f);
        // The removals send after a delta of their own before the cleanup measures anything
        yield return new WaitForSecondsRealtime(ArenaBumpsMax);
        // Leftovers are only logged here; they do not add to bad.
        Line($"  t1283 cleanup: fake keys left {fake.Count(WorldKeys.Has)} (expected 0)");

        // Migration: an old world carrying mod keys among the game's, copied into the mod
        // store next to their save line, the game's keys left untouched. Tested on a clone.
        // A dungeon crypt and a mono power from an old world come along too, kind and
        // required level riding in the value.
        List<string> old = new List<string> { "pov_sunk_123_-456", "pov_sunk_789_10", "pov_rune_55_66", "pov_dng_1_2", "pov_dngk_1_2 crypt", "pov_mono_gen_7_8 3", "pov_mpower_2 4" };
        // The seven old lines are fed together with the current save line, so the decoded result
        // should hold the live store plus the moved keys.
        Dictionary<string, string> decoded = WorldKeys.TestLoad(zs, old.Concat(new[] { WorldKeys.Encode() }));
        // These names must not be claimed by Owns, even pov_vcombat with its pov_ prefix, so they
        // stay game keys.
        bool gameKeysUntouched = !WorldKeys.Owns("pov_vcombat") && !WorldKeys.Owns("defeated_eikthyr") && !WorldKeys.Owns("pt_loot_first_x");
        // Each value must be split off after the space (mono gen gives "3", dngk gives "crypt").
        // No old owned line may sit in m_globalKeys, and decoded needs at least seven entries
        // beyond the live store; for example, a live count of 40 needs 47.
        bool migrated = decoded.ContainsKey("pov_sunk_123_-456") && decoded.ContainsKey("pov_sunk_789_10") && decoded.TryGetValue("pov_mono_gen_7_8", out string mv) && mv == "3" && decoded.TryGetValue("pov_dngk_1_2", out string kv) && kv == "crypt" && gameKeysUntouched && !old.Where(WorldKeys.Owns).Any(l => zs.m_globalKeys.Contains(l)) && decoded.Count >= WorldKeys.Count + 7;
        if (!migrated) bad++;
        Line($"  t1283 migration: fake old world {old.Count} keys + save line -> mod store {decoded.Count} (live {WorldKeys.Count} + 7 moved), pov_vcombat/boss/loot keys stay game keys {gameKeysUntouched}, old pov_* left in the game's list {old.Where(WorldKeys.Owns).Count(l => zs.m_globalKeys.Contains(l))}{(migrated ? "" : "  ! FAIL")}");

        // The save line: encodes, decodes to the same keys, and is what goes into the save
        // the game writes.
        Dictionary<string, string> decPov = WorldKeys.Decode(WorldKeys.Encode());
        // A round trip needs the same count and every decoded value equal to what WorldKeys.Get
        // returns for that key.
        bool rt = decPov.Count == WorldKeys.Count && decPov.All(kv => WorldKeys.Get(kv.Key, out string v2) && v2 == kv.Value);
        // PrepareSave is called so that m_tempGlobalKeysSaveClone holds the set read on the next
        // line.
        zs.PrepareSave();
        HashSet<string> saved = zs.m_tempGlobalKeysSaveClone;
        // Expects exactly one "pov_worldkeys_v1 " line when the store has keys and none when it is
        // empty, with no owned key in the copy; a null copy fails.
        bool lineOut = rt && saved != null && saved.Count(l => l.StartsWith("pov_worldkeys_v1 ")) == (WorldKeys.Count > 0 ? 1 : 0) && !saved.Any(WorldKeys.Owns);
        if (!lineOut) bad++;
        Line($"  t1283 save line: round trip {rt} ({decPov.Count} keys, {WorldKeys.Encode().Length} chars), save copy has our line {saved?.Count(l => l.StartsWith("pov_worldkeys_v1 "))}, pov_* in save copy {saved?.Count(WorldKeys.Owns)}{(lineOut ? "" : "  ! FAIL")}");

        InventoryGui gui = InventoryGui.instance;
        gui.Show(null, 1);
        // The wait lets the opened panel lay itself out before its corners are read.
        yield return new WaitForSecondsRealtime(0.8f);
        // The inventory panel's apparent screen rectangle: world corners through the root
        // canvas's render camera, the way the game's own ray test sees the panel.
        RectTransform panel = gui.m_player;
        Canvas canvas = panel.GetComponentInParent<Canvas>().rootCanvas;
        // RectTransformUtility takes a null camera for overlay canvases; other render modes need
        // the canvas's worldCamera.
        Camera cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        Vector3[] c = new Vector3[4];
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so c[0] and c[2]
        // are the two opposite corners used below.
        panel.GetWorldCorners(c);
        Vector2 bl = RectTransformUtility.WorldToScreenPoint(cam, c[0]);
        Vector2 tr = RectTransformUtility.WorldToScreenPoint(cam, c[2]);
        RectTransform grid = gui.m_playerGrid.m_gridRoot;
        Vector3[] gc = new Vector3[4];
        grid.GetWorldCorners(gc);
        Line($"  t1284 inventory panel on screen x {bl.x:0}..{tr.x:0}, y {bl.y:0}..{tr.y:0}; grid root bottom y {RectTransformUtility.WorldToScreenPoint(cam, gc[0]).y:0}; screen {Screen.width}x{Screen.height}");

        // Rays below the panel: none may land on the panel itself or on an invisible graphic
        // other than the drop button.
        EventSystem es = EventSystem.current;
        List<RaycastResult> hits = new List<RaycastResult>();
        int points = 0, caught = 0;
        Dictionary<string, int> seen = new Dictionary<string, int>();
        // Rows start 15 px below the panel and step down 45 px, stopping at whichever is higher:
        // 700 px below, or 10 px above the screen bottom. With bl.y = 400 the rows run 385, 340,
        // and so on down to 25, which is 9 rows and 63 points.
        for (float sy = bl.y - 15f; sy > Mathf.Max(10f, bl.y - 700f); sy -= 45f)
        {
            for (int sx = 0; sx <= 6; sx++)
            {
                // Seven columns, sx/6 running from 0 to 1, spread between points 10 px inside each
                // side of the panel.
                Vector2 pt = new Vector2(Mathf.Lerp(bl.x + 10f, tr.x - 10f, sx / 6f), sy);
                hits.Clear();
                es.RaycastAll(new PointerEventData(es) { position = pt }, hits);
                points++;
                // A point with no hit is tallied under "(nothing)" and never counts as caught.
                if (hits.Count == 0)
                {
                    seen["(nothing)"] = seen.TryGetValue("(nothing)", out int none) ? none + 1 : 1;
                    continue;
                }
                // Only the topmost result is judged; EventSystem.RaycastAll sorts the list so that
                // it comes first.
                GameObject top = hits[0].gameObject;
                Graphic gr = top.GetComponent<Graphic>();
                bool onDrop = gui.m_dropButton != null && top.transform.IsChildOf(gui.m_dropButton.transform);
                bool inPanel = top.transform.IsChildOf(panel);
                // A graphic with alpha below 0.01 counts as an invisible catcher, unless it lies
                // under the drop button.
                bool invisible = gr != null && gr.color.a < 0.01f && !onDrop;
                // The tally key is the P69Path text with argument 4 plus the alpha when a Graphic
                // exists, so repeated hits on one object group together.
                string what = P69Path(top.transform, 4) + (gr != null ? " a=" + gr.color.a.ToString("0.##") : "");
                seen[what] = seen.TryGetValue(what, out int n) ? n + 1 : 1;
                if (inPanel || invisible) caught++;
            }
        }
        bool clear = caught == 0;
        if (!clear) bad++;
        Line($"  t1284 raycast below the inventory: {points} points, caught by the inventory or an invisible catcher {caught} (expected 0){(clear ? "" : "  ! FAIL")}");
        // Most frequent hits are listed first.
        foreach (KeyValuePair<string, int> hit in seen.OrderByDescending(h => h.Value)) Line($"    hit {hit.Value}x: {hit.Key}");
        yield return Shot("fix1284-inventory", 0.25f);
        gui.Hide();
        Line("  fix1283: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }

    /// <summary>
    /// t2537: minions holding health out of the pool — the pool fills, the oldest leave when
    /// it shrinks, maximum health stays steady, and everything returns to base afterwards.
    /// </summary>
    private static System.Collections.IEnumerator Fix2537Step(Player p)
    {
        ErrStart();
        // acBad is shared, so it is reset here for the closing line to report only this step's
        // failures.
        acBad = 0;
        Clear(p);
        // Switched off for the test and restored near the end, only when the setting exists.
        bool vanillaWas = StarterStaves.VanillaSummons;
        if (StarterStaves.VanillaSummonsSetting != null) StarterStaves.VanillaSummonsSetting.Value = false;
        StarterStaves.Call call = StarterStaves.CallOf("PT_StaffFrostboneCall");
        // Steady food first — below health, in the food sources asked about, deathless so
        // the player can never be dead
        var inHealth = new Mod(Stat.BloodReserve, 1f, false) { Overs = new[] { Subject.Minion } };
        var deathless = new Mod(Stat.Deathless, 1f, false) { Form = Form.Flat };
        Rows(inHealth, deathless, MinionReservationMod(0.5f));
        yield return W(0.5f);
        // Recomputed after the wait, so maximum health reflects the rows just set.
        Effects.RecomputeFood(p);

        // The cost of one call held, and the pool with room for four and a half calls' cost
        // and a little over.
        var stats0 = Progress.Current?.Stats;
        float cost = StarterStaves.ReserveOf(call, stats0, 1);
        float each = MinionReserve.InPool(cost);
        float pool0 = p.GetMaxHealth();
        // Sizes the pool to four and a half calls plus one; with each = 20 and pool0 = 60, extra
        // is 31 and the pool becomes 91.
        float extra = each * 4.5f + 1f - pool0;
        Rows(inHealth, deathless, MinionReservationMod(0.5f), HealthMod(extra));
        yield return W(0.5f);
        Effects.RecomputeFood(p);
        float pool = p.GetMaxHealth();
        Ac(MinionReserve.InHealth && each > 0f, $"minions hold health: {MinionReserve.InHealth}, each holds {each:0.##} (eitr cost {cost:0.##}), pool {pool:0.#}");

        // Summon until the pool is as full as it gets.
        var born = new List<Character>();
        for (int i = 0; i < 8; i++)
        {
            Vector3 at = p.transform.position + p.transform.forward * 3f + p.transform.right * (i - 3) * 1.6f;
            // Stops at the first failed summon, so born holds only minions that were actually
            // called.
            if (!StarterStaves.Summon(p, call, 1, at, out Character c, true, 1)) break;
            born.Add(c);
            yield return W(0.15f);
        }
        yield return W(1.5f);
        float held = MinionReserve.HealthHeld, max = p.GetMaxHealth();
        // One health must remain, so fit = floor((pool − 1 + 0.001) / each), capped at 8; pool 91
        // with each 20 gives 4.
        int fit = Mathf.Min(8, Mathf.FloorToInt((pool - 1f + 0.001f) / each));
        // Besides the count, held must equal each times the count, and max health must equal pool
        // minus held and stay at least about one.
        Ac(born.Count == fit && born.Count >= 3 && Mathf.Abs(held - each * born.Count) < 0.1f && max >= 0.99f && Mathf.Abs(max - (pool - held)) < 0.1f,
            $"summons fill the pool: {born.Count} called (expected {fit}), health held {held:0.#} (expected {each * born.Count:0.#}), max health {max:0.#} of {pool:0.#}");
        Ac(!MinionReserve.CanPay(p, cost, -1f, 1), $"no room for one more: CanPay {MinionReserve.CanPay(p, cost, -1f, 1)} (expected false)");
        // The first, second and last summons are recorded before the shrink, so the checks further
        // down can tell which ones left.
        ZDOID oldest = NetId(born[0]), second = NetId(born[1]), newest = NetId(born[born.Count - 1]);

        // The pool shrinks by one and a half calls: the oldest two leave, and maximum health
        // stays steady once the change is in
        Rows(inHealth, deathless, MinionReservationMod(0.5f), HealthMod(extra - each * 1.5f));
        yield return W(ArenaBumpsMax);
        Effects.RecomputeFood(p);
        // Sampled once the change has landed: held health and maximum health both steady.
        float lo = float.MaxValue, hi = float.MinValue;
        float heldLo = float.MaxValue, heldHi = float.MinValue;
        // Forty steps of 0.1 s, with samples only from 1.5 s on, giving the 2.5 s window named in
        // the log.
        for (float t = 0f; t < 4f; t += 0.1f)
        {
            yield return W(0.1f);
            if (t < 1.5f) continue;
            lo = Mathf.Min(lo, p.GetMaxHealth()); hi = Mathf.Max(hi, p.GetMaxHealth());
            heldLo = Mathf.Min(heldLo, MinionReserve.HealthHeld); heldHi = Mathf.Max(heldHi, MinionReserve.HealthHeld);
        }
        var still = Mine(p);
        float sum = p.GetMaxHealth() + MinionReserve.HealthHeld;
        // The pool after the shrink is recovered as max plus held, with the same one-health margin
        // as fit.
        int fit2 = Mathf.FloorToInt((sum - 1f + 0.001f) / each);
        Ac(still.Count == fit2 && fit2 <= born.Count - 2 && Mathf.Abs(heldHi - each * fit2) < 0.1f && heldHi - heldLo < 0.01f,
            $"overflow lets the oldest go: {still.Count} alive of {born.Count} (expected {fit2}, at least two gone), health held {heldLo:0.#}..{heldHi:0.#} (expected {each * fit2:0.#} steady)");
        Ac(hi - lo < 0.01f && lo >= 0.99f,
            $"maximum health steady, no flicker: {lo:0.#}..{hi:0.#} over 2.5 s (pool {sum:0.#})");
        // The oldest two must hold nothing and no longer exist in the scene, while the newest must
        // still hold its share.
        Ac(!MinionReserve.Holds(oldest) && !MinionReserve.Holds(second) && MinionReserve.Holds(newest)
            && ZNetScene.instance.FindInstance(oldest) == null && ZNetScene.instance.FindInstance(second) == null,
            $"the oldest two left and hold nothing: oldest held {MinionReserve.Holds(oldest)}, in world {ZNetScene.instance.FindInstance(oldest) != null}; second held {MinionReserve.Holds(second)}; newest held {MinionReserve.Holds(newest)}");

        // A new call after the overflow: it is paid for in health like any other.
        bool can = MinionReserve.CanPay(p, cost, -1f, 1);
        bool got = StarterStaves.Summon(p, call, 1, p.transform.position + p.transform.forward * 3f, out Character extra2, true, 1);
        if (got) born.Add(extra2);
        yield return W(ArenaFlat);
        bool room = p.GetMaxHealth() - each >= 0.999f;
        Ac(can == room && got == room && Mine(p).Count == fit2 + (room ? 1 : 0),
            $"a call after the overflow pays like any other: room {room}, CanPay {can}, summoned {got}, alive {Mine(p).Count}, held {MinionReserve.HealthHeld:0.#}");

        // Back to steady food: the pool returns to its base.
        Rows(inHealth, deathless, MinionReservationMod(0.5f));
        yield return W(ArenaBumpsMax);
        Effects.RecomputeFood(p);
        yield return W(2f);
        float sum2 = p.GetMaxHealth() + MinionReserve.HealthHeld;
        // Minions alive at the end are capped by how many shares fit the base pool, never below
        // zero.
        int expect = Mathf.Min(fit2 + (room ? 1 : 0), Mathf.Max(0, Mathf.FloorToInt((pool0 - 1f + 0.001f) / each)));
        Ac(Mathf.Abs(sum2 - pool0) < 0.5f && Mine(p).Count == expect && Mathf.Abs(MinionReserve.HealthHeld - each * expect) < 0.1f && p.GetMaxHealth() >= 0.99f,
            $"pool back to base {sum2:0.#} (expected {pool0:0.#}): {Mine(p).Count} alive (expected {expect}), held {MinionReserve.HealthHeld:0.#}, max health {p.GetMaxHealth():0.#}");
        // Nulls are filtered because summons that already left compare equal to null in Unity.
        Unsummon(born.Where(x => x != null));
        yield return W(1.5f);
        if (StarterStaves.VanillaSummonsSetting != null) StarterStaves.VanillaSummonsSetting.Value = vanillaWas;
        Clear(p);
        Rows();
        yield return W(ArenaBumpsMax);
        Effects.RecomputeFood(p);
        Line("  fix2537: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }

    private static System.Collections.IEnumerator FcMeasure(GameObject go, Vector3 centre, System.Action<float> done)
    {
        // Keeps the largest Reach seen at six moments after start. It stops early if the object is
        // destroyed, and always calls done, with 0 if nothing was sampled.
        float best = 0f, t0 = Time.time;
        foreach (float at in new[] { 0.1f, 0.25f, 0.45f, 0.7f, 1.0f, 1.4f })
        {
            while (Time.time - t0 < at) yield return null;
            if (go == null) break;
            best = Mathf.Max(best, AreaLook.Reach(go, centre));
        }
        done(best);
    }

    private static System.Collections.IEnumerator FcCam(Vector3 from, Vector3 at, string name, float delay)
    {
        GameCamera gc = GameCamera.instance;
        // With no game camera the shot is taken from wherever the view already is.
        if (gc == null) { yield return Shot(name, delay); yield break; }
        // The HUD is hidden for the shot and put back as it was.
        GameObject hud = Hud.instance != null ? Hud.instance.m_rootObject : null;
        bool hudWas = hud != null && hud.activeSelf;
        bool was = gc.enabled;
        // The game's camera is switched off so it does not move the view away before the shot.
        gc.enabled = false;
        Transform tr = gc.transform;
        tr.position = from;
        tr.LookAt(at);
        if (hud != null) hud.SetActive(false);
        // The shot waits at least 0.1 s, so the moved camera and the hidden HUD show in the frame.
        yield return Shot(name, Mathf.Max(0.1f, delay));
        if (hud != null) hud.SetActive(hudWas);
        gc.enabled = was;
    }

    /// <summary>
    /// A disposable item: a hidden clone of the strength belt under the given prefab name,
    /// with its own copy of the shared data carrying the given item name.
    /// </summary>
    private static ItemDrop.ItemData FqItem(string prefabName, string itemName)
    {
        GameObject src = ObjectDB.instance.GetItemPrefab("BeltStrength");
        // The holder is made once, left inactive so the clones under it stay inactive, and kept
        // across scene loads; every call adds another clone to it.
        if (!fqHolder)
        {
            fqHolder = new GameObject("ZzTestQuivers");
            fqHolder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(fqHolder);
        }
        var prefab = UnityEngine.Object.Instantiate(src, fqHolder.transform);
        prefab.name = prefabName;
        var data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        // The shared data is copied member by member through reflection, so renaming leaves the
        // belt's own shared data alone; objects it points to are still shared.
        data.m_shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(data.m_shared, null);
        data.m_shared.m_name = itemName;
        data.m_dropPrefab = prefab;
        data.m_stack = 1;
        return data;
    }
}
