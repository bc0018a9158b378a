/*
 * Runs two self-test coroutines against a live player and prints one OK or BAD line per check.
 * Each step starts error capture with ErrStart, applies passive rows through Rows, yields so the
 * game can apply them, then reads results from the live systems and compares them with expected
 * numbers. It ends with a summary that includes what ErrStop returns. The combat step covers the
 * shield delay, axe throwing, the thrown shield's visual and the corrupt mist in turn, clearing
 * rows and gear between parts so one part's setup does not carry into the next. The combo step
 * reads combo, curse and gem limits under different rows, then confirms them with real hits on a
 * troll.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // The meshes drawn under a transform, by name, for comparing two looks; "-" for none.
        internal static string DrawnMeshes(Transform t) =>
            t == null ? "-" : string.Join(",", t.GetComponentsInChildren<MeshFilter>(true).Select(m => m.sharedMesh != null ? m.sharedMesh.name : "?").ToArray());

        // The local player's current stats, which the limits are read from.
        internal static StatSet LocalStats() => Progress.Current?.Stats;

        // ==================================================================
        // The v1.14 combat limits.
        //
        //   t1165  the shield delay cannot be pushed below its cap.
        //   t1256  Heavy Grip decides whether an axe is thrown.
        //   t1263  a shield's look prefab drives the thrown visual.
        //   t1257  in the corrupt mist a staff root stays a root, a greydwarf converts.
        // ==================================================================
        private static IEnumerator Combat1256Step(Player p)
        {
            // ErrStart pairs with the ErrStop call in the final summary line. bad counts failed
            // checks through the local Check, and one skip branch in the mist part also adds to
            // it.
            SelfTest.ErrStart();
            int bad = 0;

            // the delay curve from a 5 s base
            float cap = Tunables.Of("shield.delay-cap");
            // The checks expect DelayOf to scale the base by one plus the shift: -50% of 5 s gives
            // 2.5 s and 0% gives 5 s. At -120% plain scaling would go negative, so the result must
            // be no lower than 5 × (1 − cap) s, with 0.001 s of tolerance, and also at least 0.639
            // s.
            float baseDelay = 5f;
            float fast = EnergyShield.DelayOf(baseDelay, -1.20f);
            float half = EnergyShield.DelayOf(baseDelay, -0.50f);
            float none = EnergyShield.DelayOf(baseDelay, 0.00f);
            Check(fast >= baseDelay * (1f - cap) - 0.001f && fast >= 0.639f && Mathf.Abs(half - 2.5f) < 0.01f && Mathf.Abs(none - 5f) < 0.01f,
                $"t1165 delay from 5 s: -120% -> {fast:0.##} s, -50% -> {half:0.##} s, 0% -> {none:0.##} s, cap {cap:P0} (expected 1.25, 2.5, 5)");

            // The same -120% row is then applied for real, and the live EnergyShield.Delay is held
            // to the same floor, measured against the configured base in Plugin.ShieldDelay.
            SelfTest.Clear(p);
            SelfTest.Rows(new[] { new Mod(Stat.ShieldDelayPct, -1.20f) });
            yield return SelfTest.W(ArenaBumpsMax);
            float live = EnergyShield.Delay;
            float liveBase = Plugin.ShieldDelay.Value;
            Check(live >= liveBase * (1f - cap) - 0.001f, $"t1165 live delay with -120% rows: {live:0.##} s of base {liveBase:0.##} s (expected >= {liveBase * (1f - cap):0.##})");


            // t1256: Heavy Grip decides whether the axe is thrown
            SelfTest.Rows(System.Array.Empty<Mod>());
            // RcOpen returns a direction that is kept in dir. The mist part reuses it to place its
            // spawns, unless the player is moved first, in which case it is recomputed.
            Vector3 dir = SelfTest.RcOpen(p, 16f);
            // Overs limits the throw row to axes, so it should not affect other weapons.
            Mod throwAxe = new Mod(Stat.WeaponThrow, 1f) { Overs = new[] { Subject.Axes } };
            (string, bool, bool)[] axeCases = new[]
            {
                ("Battleaxe", true,  true),
                ("Battleaxe", false, false),
                ("AxeBronze", false, true),
            };
            // Each case is (item, Heavy Grip row present, expected to throw): the Battleaxe throws
            // only with the grip row, and AxeBronze throws without it.
            for (int n = 0; n < axeCases.Length; n++)
            {
                (string item, bool withGrip, bool shouldThrow) = axeCases[n];
                // Every case starts from a cleared player with its own row list, so the grip row
                // from one case is never carried into the next.
                SelfTest.Clear(p);
                List<Mod> rows = new List<Mod> { throwAxe };
                if (withGrip) rows.Add(new Mod(Stat.HeavyGrip, 1f));
                SelfTest.Rows(rows.ToArray());
                yield return SelfTest.W(ArenaBumpsMax);

                ItemDrop.ItemData weapon = SelfTest.GiveRaw(p, item);
                // A missing item is logged and skipped without counting as a failure.
                if (weapon == null)
                {
                    SelfTest.Line($"  t1256 {item}: no such item, skipped");
                    continue;
                }
                p.EquipItem(weapon, true);
                yield return SelfTest.W(ArenaBumpsMax);

                // Throws gives the rule's verdict. The check also requires the attack that
                // actually starts to be a Projectile attack exactly when a throw is expected, so
                // the predicate and the real attack must both match.
                bool throws = ThrownWeapons.Throws(weapon);
                // Stamina is topped up so StartAttack is not refused for lack of it. The true
                // argument asks for the secondary attack, which is what the throw replaces.
                p.AddStamina(999f);
                bool started = p.StartAttack(null, true);
                yield return SelfTest.W(0.25f);
                Attack attack = p.m_currentAttack;
                bool projectile = attack != null && attack.m_attackType == Attack.AttackType.Projectile;
                Check(started && throws == shouldThrow && projectile == shouldThrow,
                    $"t1256 {item} {(withGrip ? "with" : "without")} Heavy Grip + Throw the axe: throws {throws}, started {started}, attack {(attack != null ? attack.m_attackType + "/" + attack.m_attackAnimation : AgNone)} (expected {(shouldThrow ? "Projectile" : "its own secondary")})");
                yield return SelfTest.W(2f);

                // Every axe-skill item is removed, equipped or not, so the next case begins
                // without the previous axe. ToList copies the matches first, so the inventory is
                // not changed while it is being enumerated.
                foreach (ItemDrop.ItemData axe in p.GetInventory().GetAllItems().Where((it) => it.m_shared.m_skillType == Skills.SkillType.Axes).ToList())
                {
                    if (p.IsItemEquiped(axe)) p.UnequipItem(axe, false);
                    p.GetInventory().RemoveItem(axe);
                }
            }
            SelfTest.Rows(System.Array.Empty<Mod>());
            SelfTest.Clear(p);
            // After the axe cases, only the ShieldThrow row is applied, so the shield's primary
            // attack becomes the throw tested next.
            SelfTest.Rows(new[] { new Mod(Stat.ShieldThrow, 1f) });
            yield return SelfTest.W(ArenaBumpsMax);


            // t1263: the shield's look prefab is what the thrown shield shows
            ItemDrop.ItemData shield = SelfTest.GiveRaw(p, "ShieldWood");
            // Takes the first skin whose drop prefab exists, is not ShieldWood itself and is a
            // shield, so the look is guaranteed to differ from the real item.
            ItemDrop.ItemData look = shield != null
                ? PassiveTree.Gear.State.Skins(shield).FirstOrDefault(
                    (ItemDrop.ItemData s) => s.m_dropPrefab != null
                                              && s.m_dropPrefab.name != "ShieldWood"
                                              && s.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                : null;
            if (shield == null || look == null)
            {
                SelfTest.Line("  t1263 SKIP: no ShieldWood or no other shield look");
            }
            else
            {
                HashSet<Projectile> before;
                string lookName = look.m_dropPrefab.name;
                // The look is stored in the item's custom data as "prefab:variant". It is removed
                // again after the check so later tests see the plain item.
                shield.m_customData["selnotix.equipment.v1.look"] = lookName + ":" + look.m_variant;
                p.EquipItem(shield, true);
                yield return SelfTest.W(0.4f);

                // only a projectile spawned after this point counts
                string shown = ThrownWeapons.ShownPrefab(p, shield);
                // The projectiles that already exist are recorded, so the search below can only
                // pick up one created by this throw.
                before = new HashSet<Projectile>(UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None));
                p.AddStamina(999f);
                bool started = p.StartAttack(null, false);
                Projectile thrown = null;
                float waited = 0f;
                // Polls every 0.05 s, at most 40 times, until a projectile not in the recorded set
                // and owned by the player appears.
                while (waited < 2f && thrown == null)
                {
                    yield return SelfTest.W(0.05f);
                    thrown = UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).FirstOrDefault((Projectile pr) => !before.Contains(pr) && pr.m_owner == p);
                    waited += 0.05f;
                }
                // "-" marks a missing or invalid projectile, so an absent throw can never equal
                // lookName.
                string thrownKey = thrown != null && thrown.m_nview != null && thrown.m_nview.IsValid()
                    ? thrown.m_nview.GetZDO().GetString("pt.thrown.visual", "") : "-";
                string thrownMeshes = thrown != null && thrown.m_visual != null
                    ? SelfTest.DrawnMeshes(thrown.m_visual.transform) : "-";
                string lookMeshes = SelfTest.DrawnMeshes(look.m_dropPrefab.transform.Find("attach"));
                string realMeshes = SelfTest.DrawnMeshes(ObjectDB.instance.GetItemPrefab("ShieldWood")?.transform.Find("attach"));
                // Passes only if ShownPrefab, the network key and the flying meshes all match the
                // chosen look. The last condition, meshes differing from the real ShieldWood,
                // proves the look changed what is visible and not just the key.
                Check(started && shown == lookName && thrownKey == lookName && thrownMeshes == lookMeshes && thrownMeshes != realMeshes,
                    "t1263 ShieldWood wearing " + lookName + ": shown " + shown + ", thrown visual key " + thrownKey + ", flying meshes [" + thrownMeshes + "] (expected key " + lookName + ", meshes [" + lookMeshes + "], not the real [" + realMeshes + "])");
                yield return SelfTest.W(2.5f);

                shield.m_customData.Remove("selnotix.equipment.v1.look");
                // All shields are removed the same way as the axes, copying the list first so the
                // inventory is not changed during enumeration.
                foreach (ItemDrop.ItemData held in p.GetInventory().GetAllItems().Where((it) => it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield).ToList())
                {
                    if (p.IsItemEquiped(held)) p.UnequipItem(held, false);
                    p.GetInventory().RemoveItem(held);
                }
            }
            SelfTest.Rows(System.Array.Empty<Mod>());
            SelfTest.Clear(p);
            SelfTest.Rows(System.Array.Empty<Mod>());
            // Any mist within 2000 units is cleared before a fresh zone is spawned, so the test
            // only sees the zone it creates.
            CorruptZones.Clear(p.transform.position, 2000f);
            yield return SelfTest.W(4f);


            // t1257: a staff root in the mist stays a root, a greydwarf converts
            GameObject rootPrefab = ZNetScene.instance.GetPrefab(StaffRootPrefab);
            // A missing prefab is only logged here. The test still runs on into the branches
            // below, where it becomes a skip that counts as a problem if the mist did spawn.
            if (rootPrefab == null)
            {
                SelfTest.Line("  ! no prefab staff_greenroots_tentaroot");
            }
            // Spawning is first tried with true. If that returns nothing, it is retried with
            // false, and that zone is treated as beside the player, with its position saved in
            // spot. why carries the reason shown if both attempts fail.
            GameObject mist = CorruptZones.Spawn(p.transform.position, 0f, true, out string why);
            bool beside = false;
            Vector3 spot = Vector3.zero;
            if (mist == null)
            {
                mist = CorruptZones.Spawn(p.transform.position, 0f, false, out why);
                if (mist != null)
                {
                    beside = true;
                    spot = mist.transform.position;
                }
            }
            if (mist == null)
            {
                SelfTest.Line("  t1257 SKIP: mist not spawned (" + why + ")");
            }
            else if (rootPrefab == null)
            {
                SelfTest.Line("  t1257 SKIP: no staff root prefab");
                bad++;
                CorruptZones.Clear(p.transform.position, 2000f);
            }
            else
            {
                yield return SelfTest.W(4f);
                if (beside)
                {
                    // Finds the live zone whose centre is closest to spot, using squared distance,
                    // which gives the same order without a square root. Null zones and zones
                    // without a shape are skipped, and spot is the fallback when no zone
                    // qualifies.
                    CorruptZone nearest = null;
                    float best = float.MaxValue;
                    foreach (CorruptZone zone in CorruptZones.Live)
                    {
                        if (zone == null || zone.Shape == null) continue;
                        float dist = (zone.Shape.Center - spot).sqrMagnitude;
                        if (dist < best)
                        {
                            best = dist;
                            nearest = zone;
                        }
                    }
                    Vector3 stand = nearest != null ? nearest.Shape.Center : spot;
                    // The stand point is raised ArenaBumpsMax above the ground height so the
                    // player is not placed into the terrain.
                    stand.y = ZoneSystem.instance.GetGroundHeight(stand) + ArenaBumpsMax;
                    SelfTest.Move(p, stand);
                    yield return SelfTest.W(4f);
                    // The player has moved, so the spawn direction is recomputed from the new
                    // position.
                    dir = SelfTest.RcOpen(p, 10f);
                }

                // inside is recorded before anything spawns and is part of the final check, so a
                // player standing outside the zone fails the test.
                bool inside = CorruptZones.Inside(p.transform.position);
                SelfTest.Line($"  t1257 mist: spawned {(beside ? "beside, player moved in" : "here")}, live zones {CorruptZones.Live.Count}, player inside {inside}");
                // The root spawns 3 units ahead facing the player and the greydwarf 4 units
                // behind. Only the greydwarf goes into spawned for Calm and Gone; the root is
                // destroyed on its own.
                Character root = SelfTest.RcSpawn(StaffRootPrefab, p.transform.position + dir * 3f, -dir);
                Character dwarf = SelfTest.RcSpawn("Greydwarf", p.transform.position - dir * 4f, dir);
                List<Character> spawned = new List<Character>();
                if (dwarf != null) spawned.Add(dwarf);
                yield return SelfTest.W(0.5f);

                SelfTest.Calm(spawned);
                // Whose side the root is on is read before the mist has had time to act on it.
                bool playerSide = root != null && BlightMist.PlayerSide(root);
                string rootInfo = root != null
                    ? Utils.GetPrefabName(root.gameObject) + ", faction " + root.GetFaction()
                    : "not spawned (no Character on staff_greenroots_tentaroot)";
                float wait = 7f;
                yield return SelfTest.W(wait);

                // Still a root means alive, with a valid network view, and not blighted after the
                // 7 s in the mist.
                bool stillRoot = root != null && !root.IsDead() && root.m_nview != null && root.m_nview.IsValid() && !BlightMist.IsBlighted(root);
                // If no greydwarf spawned, that half of the check passes.
                bool converted = dwarf == null || BlightMist.IsBlighted(dwarf);
                // The non-short-circuit & evaluates every flag, and all of them appear in the
                // message whatever the outcome.
                Check(inside & playerSide & stillRoot & converted,
                    $"t1257 in the mist (inside {inside}) after {wait:0} s: staff root {rootInfo}, player side {playerSide}, still a root {stillRoot}; greydwarf converted {converted} (expected root stays, greydwarf converted)");
                if (root != null) ZNetScene.instance.Destroy(root.gameObject);
                SelfTest.Gone(spawned);
                CorruptZones.Clear(p.transform.position, 2000f);
            }
            SelfTest.Line("  combat1256: " + (bad == 0 ? "OK" : bad + " problem(s)") + "; errors: " + SelfTest.ErrStop());

            // The local function writes to bad from the enclosing method, which is how every check
            // feeds the final summary line.
            void Check(bool ok, string what)
            {
                SelfTest.Line((ok ? "  OK  " : "  BAD ") + what);
                if (!ok) bad++;
            }
        }

        // ==================================================================
        // Combo limit and curse limit.
        //
        // No rows -> 4. +3 flat Combo limit raises the combo only, +2 Curse Limit
        // raises the curses only, +2 Limit with no name reaches combo and skill
        // gems, +2 Spore Limit touches neither. Then real hits on a troll: 8 hits
        // with no rows peak at the base, 11 with +3 peak at base + 3.
        // ==================================================================
        private static IEnumerator ComboLimitStep(Player p)
        {
            SelfTest.ErrStart();
            int bad = 0;
            // The streak row, 5% increased damage per StreakLinks, stays in every row set. That
            // way the sets differ only in their limit rows.
            Mod streak = new Mod(Stat.DamagePct, 0.05f) { Form = PassiveTree.Form.Inc, From = AffixSource.StreakLinks, Per = 1f };

            // baseline, then each new limit, as the live count
            SelfTest.Rows(new[] { streak });
            yield return SelfTest.W(ArenaBumpsMax);
            // Each reading comes after Rows and a yield to W, so the limits reflect the new rows.
            int comboBase = Series.Limit(SelfTest.LocalStats());
            int curseBase = PassiveTree.Gems.Curses.Limit(SelfTest.LocalStats());
            SelfTest.Rows(new[] { streak, new Mod(Stat.SeriesLimit, 3f) { Form = PassiveTree.Form.Flat } });
            yield return SelfTest.W(ArenaBumpsMax);
            int comboPlus3 = Series.Limit(SelfTest.LocalStats());
            int cursePlus3 = PassiveTree.Gems.Curses.Limit(SelfTest.LocalStats());
            // Overs scopes this +2 Limit to curses, so only the curse limit should move.
            SelfTest.Rows(new[] { streak, new Mod(Stat.SeriesLimit, 3f) { Form = PassiveTree.Form.Flat }, new Mod(Stat.Limit, 2f) { Form = PassiveTree.Form.Flat, Overs = new[] { Subject.Curse } } });
            yield return SelfTest.W(ArenaBumpsMax);
            int comboCurse = Series.Limit(SelfTest.LocalStats());
            int curseCurse = PassiveTree.Gems.Curses.Limit(SelfTest.LocalStats());
            SelfTest.Rows(new[] { streak });
            yield return SelfTest.W(ArenaBumpsMax);
            int comboBack = Series.Limit(SelfTest.LocalStats());
            int curseBack = PassiveTree.Gems.Curses.Limit(SelfTest.LocalStats());
            // Worked example: base 4, then +3 flat gives combo 7 with curses unchanged, then the
            // curse row keeps combo at 7 and raises curses to base + 2.
            Check(comboBase == 4, $"Combo limit with no rows {comboBase} (expected {4})");
            Check(comboPlus3 == comboBase + 3 && cursePlus3 == curseBase, $"+3 Combo limit: Combo {comboPlus3} (expected {comboBase + 3}), curses {cursePlus3} (expected {curseBase})");
            Check(comboCurse == comboPlus3 && curseCurse == curseBase + 2, $"+2 curse limit: Combo {comboCurse} (expected {comboPlus3}), curses {curseCurse} (expected {curseBase + 2})");


            // a gem that reads Skill Uses gets the same number
            PassiveTree.Gems.GemDef comet = PassiveTree.Gems.GemCatalog.Find("spell-comet");
            // The comet's own "limit" parameter is read with no limit row active, giving the base
            // that the unnamed +2 must raise. -1 stands in when the gem is not found.
            int cometBase = comet != null ? PassiveTree.Gems.GemCast.Limit(comet, comet.P("limit")) : -1;
            SelfTest.Rows(new[] { streak, new Mod(Stat.Limit, 2f) { Form = PassiveTree.Form.Flat } });
            yield return SelfTest.W(ArenaBumpsMax);
            int comboAny = Series.Limit(SelfTest.LocalStats());
            int curseAny = PassiveTree.Gems.Curses.Limit(SelfTest.LocalStats());
            int cometAny = comet != null ? PassiveTree.Gems.GemCast.Limit(comet, comet.P("limit")) : -1;
            Check(comboAny == comboBase + 2 && curseAny == curseBase && cometAny == cometBase + 2, $"+2 limit (no name): Combo {comboAny} (expected {comboBase + 2}), curses {curseAny} (expected {curseBase}), Comet {cometAny} (expected {cometBase + 2})");


            // A Limit scoped to Spore must change neither the combo limit nor the curse limit.
            SelfTest.Rows(new[] { streak, new Mod(Stat.Limit, 2f) { Form = PassiveTree.Form.Flat, Overs = new[] { Subject.Spore } } });
            yield return SelfTest.W(ArenaBumpsMax);
            Check(Series.Limit(SelfTest.LocalStats()) == comboBase && PassiveTree.Gems.Curses.Limit(SelfTest.LocalStats()) == curseBase, $"+2 spore limit: Combo {Series.Limit(SelfTest.LocalStats())} (expected {comboBase}), curses {PassiveTree.Gems.Curses.Limit(SelfTest.LocalStats())} (expected {curseBase})");

            // The described row must contain both the number and the name "Combo limit".
            string rowText = StatText.DescribeMod(new Mod(Stat.SeriesLimit, 3f) { Form = PassiveTree.Form.Flat });
            Check(rowText.Contains("3") && rowText.Contains("Combo limit"), $"row text: \"{rowText}\" (expected +3 Combo limit)");


            // real hits on a troll that cannot die or fight back
            Vector3 forward = p.transform.forward;
            // Flattening forward keeps the troll level with the player, 2.2 units ahead.
            forward.y = 0f;
            forward.Normalize();
            ItemDrop.ItemData porridge = SelfTest.Give(p, "YggdrasilPorridge");
            if (porridge != null) p.EatFood(porridge);
            Character troll = SelfTest.RcSpawn("Troll", p.transform.position + forward * 2.2f, -forward);
            yield return SelfTest.W(0.8f);
            if (troll != null)
            {
                // With its AI disabled and a million health, the troll neither fights back nor
                // dies across all the hits.
                MonsterAI ai = troll.GetComponent<MonsterAI>();
                if (ai != null) ai.enabled = false;
                troll.SetMaxHealth(1000000f);
                troll.SetHealth(1000000f);
            }
            ItemDrop.ItemData club = SelfTest.Give(p, "Club");
            if (club != null)
            {
                yield return SelfTest.Wield(p, club, 4f);
            }
            yield return SelfTest.W(0.6f);

            // The Hits iterator cannot return a value, so peaks are collected through callbacks
            // that update these captured locals.
            int peak0 = 0;
            int peak3 = 0;
            SelfTest.Rows(new[] { streak });
            yield return SelfTest.W(ArenaBumpsMax);
            // Eight hits go past the base of 4 and eleven go past 7, so each run reaches its cap
            // if the limit holds.
            yield return Hits(8, (v) => peak0 = Mathf.Max(peak0, v));
            SelfTest.Rows(new[] { streak, new Mod(Stat.SeriesLimit, 3f) { Form = PassiveTree.Form.Flat } });
            yield return SelfTest.W(ArenaBumpsMax);
            yield return Hits(11, (v) => peak3 = Mathf.Max(peak3, v));
            Check(peak0 == comboBase, $"Combo peak over {8} hits, no rows: {peak0} (expected {comboBase})");
            Check(peak3 == comboBase + 3, $"Combo peak over {11} hits, +3 Combo limit: {peak3} (expected {comboBase + 3})");
            if (troll != null) ZNetScene.instance.Destroy(troll.gameObject);
            if (club != null) p.UnequipItem(club, true);


            // curse effect, with and without the curse support
            SelfTest.Rows(new[] { new Mod(Stat.AilmentEffectPct, 0.5f) { Form = PassiveTree.Form.Inc, Overs = new[] { Subject.Curse } } });
            yield return SelfTest.W(ArenaBumpsMax);
            PassiveTree.Gems.GemDef support = PassiveTree.Gems.GemCatalog.All.FirstOrDefault((d) => d.Id == "support-curse-power");
            // Without the support gem, more is 0 and the mods are empty, so the expectation
            // reduces to raw × 1.5.
            float supportMore = support != null ? PassiveTree.Gems.GemCatalog.Value(support, "more", 1) : 0f;
            foreach (PassiveTree.Gems.GemDef curse in PassiveTree.Gems.GemCatalog.All.Where((g) => g.IsCurse))
            {
                PassiveTree.Gems.SupportMods mods = support != null ? PassiveTree.Gems.GemBoard.SupportOn(new PassiveTree.Gems.GemInstance { Def = support, Rank = 1 }, curse) : new PassiveTree.Gems.SupportMods();
                float raw = PassiveTree.Gems.GemCatalog.Value(curse, PassiveTree.Gems.Curses.ParamOf(curse), 1);
                float plain = PassiveTree.Gems.Curses.Value(curse, 1, new PassiveTree.Gems.SupportMods(), SelfTest.LocalStats(), false, null);
                float supported = PassiveTree.Gems.Curses.Value(curse, 1, mods, SelfTest.LocalStats(), false, null);
                // Worked example: raw 0.3 with more 0.4 gives 0.3 × 1.5 × 1.4 = 0.63, inside the
                // limit. Raw 0.4 gives 0.84, which is clamped to 0.75.
                float expected = Mathf.Clamp(raw * 1.5f * (1f + supportMore), -0.75f, 0.75f);
                Check(Mathf.Abs(supported - expected) < 0.002f, $"t2837 {curse.Id}: raw {raw:0.###}, +50% curse effect {plain:0.###}, with Heavy Word {supported:0.###} (expected {expected:0.###})");
            }
            // Rows are emptied so later steps do not inherit the curse-effect row.
            SelfTest.Rows(System.Array.Empty<Mod>());
            yield return SelfTest.W(0.2f);
            SelfTest.Line($"  errors: {SelfTest.ErrStop()}");
            SelfTest.Line(bad == 0 ? "combolimit: PASS" : $"combolimit: FAIL ({bad} checks)");

            void Check(bool ok, string what)
            {
                SelfTest.Line((ok ? "  OK  " : "  BAD ") + what);
                if (!ok) bad++;
            }

            IEnumerator Hits(int count, System.Action<int> record)
            {
                for (int hit = 0; hit < count; hit++)
                {
                    while (p.IsDead() || !p.HaveStamina(20f)) yield return null;
                    p.StartAttack(troll, false);
                    yield return null;
                    // The combo count is read one frame after the attack starts, then the loop
                    // waits for the attack to end and yields to W before the next hit.
                    record(Series.Stacks);
                    while (p.InAttack()) yield return null;
                    yield return SelfTest.W(3.5f);
                }
            }
        }
    }
}
