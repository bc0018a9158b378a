/*
 * Three self-test routines that report through Line and capture screens through Shot. GoldGateStep
 * is a coroutine that spawns a gate and a wood portal, inscribes a link between their ZDOs, sends
 * the player through the gate, then destroys the far portal and checks that the link goes invalid.
 * SpawnDump walks every ObjectDB item and prints one pipe-separated line for each spawn-on-hit
 * source it finds. SporesStep sets the spore stat, swings an iron sword at the ground five times
 * and compares CreatedTargets counts against a baseline taken beforehand. Realtime waits between
 * steps let ZDO updates, the map and the teleport settle before each check reads them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Buys the gate, puts a wood portal 120 metres away, checks that the pairing list hides the gate
        /// and what the map lists, inscribes the far end, checks the link, walks through the gate and
        /// checks where the character lands, then destroys the far portal and waits for the check to drop
        /// the link.
        /// </summary>
        static IEnumerator GoldGateStep(Player p)
        {
            Progress.Current.Stats.Add(Stat.GoldlightGate, 1f);
            var prefab = ZNetScene.instance.GetPrefab("PT_GoldlightGate");
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            // Each part falls back to false, 0 or "-" when the prefab or its Piece is missing. The
            // true argument also counts inactive Face children.
            Line("  prefab " + (prefab != null) + ", in portal hashes " + Game.instance.PortalPrefabHash.Contains(GoldlightGate.Hash)
                + ", faces " + (prefab != null ? prefab.GetComponentsInChildren<GoldlightGate.Face>(true).Length : 0)
                + ", cost " + (piece != null ? string.Join(", ", piece.m_resources.Select(r => r.m_resItem.name + " x" + r.m_amount).ToArray()) : "-"));

            // Zeroing y before normalising keeps the gate on level ground ahead of the player when
            // they look up or down. For example, forward (0, 0.6, 0.8) becomes (0, 0, 0.8), then
            // (0, 0, 1), so the gate lands 5 m straight ahead.
            var fwd = p.transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            var gp = p.transform.position + fwd * 5f;
            ZoneSystem.instance.GetGroundHeight(gp, out var gh);
            gp.y = gh;
            // LookRotation(-fwd) turns the gate to face back toward the player.
            var go = UnityEngine.Object.Instantiate(prefab, gp, Quaternion.LookRotation(-fwd));
            var gate = go.GetComponent<TeleportWorld>();
            go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tag, "Gold");
            var far = p.transform.position + p.transform.right * 120f;
            ZoneSystem.instance.GetGroundHeight(far, out var fh);
            far.y = fh;
            var woodGo = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("portal_wood"), far, Quaternion.identity);
            var woodZdo = woodGo.GetComponent<ZNetView>().GetZDO();
            woodZdo.Set(ZDOVars.s_tag, "Far Meadow");
            var gateZdo = go.GetComponent<ZNetView>().GetZDO();
            // The wait lets the new ZDOs reach the portal list before it is read.
            yield return new WaitForSecondsRealtime(1.5f);
            // Expected result: the gate is absent from the vanilla pairing list and the wood
            // portal is present.
            Line("  pairing list hides the gate: " + !ZDOMan.instance.GetPortalList().Contains(gateZdo)
                + "; wood portal listed " + ZDOMan.instance.GetPortalList().Contains(woodZdo));
            Line("  listed for the map: " + string.Join(", ", GoldlightGate.Local().Select(g => (g.Gold ? "gate " : "") + g.Tag).ToArray()));
            var face = go.GetComponentInChildren<GoldlightGate.Face>();
            Line("  hover: " + (face != null ? face.GetHoverText().Replace("\n", " | ") : "no face"));

            DumpPortal(go, "gate");
            DumpPortal(woodGo, "vanilla");
            yield return Shot("goldgate-look", 0.6f);

            // The map is opened before Inscribe, so the first shot shows the gate with no link
            // yet.
            GoldlightGateMap.Open(gate);
            yield return new WaitForSecondsRealtime(1f);
            yield return Shot("goldgate-map-empty", 0.3f);
            GoldlightGate.Inscribe(gateZdo.m_uid, woodZdo.m_uid);
            yield return new WaitForSecondsRealtime(1.5f);
            var link = GoldlightGate.LinkOf(gateZdo);
            // link.Pos should match the far portal's position, so the expected distance is 0.
            Line("  inscribed: valid " + link.Valid + ", name '" + link.Name + "', at "
                + Vector3.Distance(link.Pos, far).ToString("0.00") + " m from the portal (expected True, 'Far Meadow', 0), target found " + gate.TargetFound());
            yield return Shot("goldgate-map-linked", 0.8f);
            // Switching the minimap to Small mode should close the gate map, so IsOpen is expected
            // to turn false.
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            yield return new WaitForSecondsRealtime(0.5f);
            Line("  map closed: " + !GoldlightGateMap.IsOpen);

            gate.Teleport(p);
            // Four seconds gives the teleport time to finish before the landing distance is
            // measured.
            yield return new WaitForSecondsRealtime(4f);
            Line("  walked through: " + Vector3.Distance(p.transform.position, far).ToString("0.0")
                + " m from the far portal (expected under 4)");

            // After the teleport the wood portal object may already be gone, in which case Unity's
            // null check is true. Its ZDO is then destroyed directly instead.
            if (woodGo != null) ZNetScene.instance.Destroy(woodGo); else ZDOMan.instance.DestroyZDO(woodZdo);
            // CheckNow runs right after the destroy. The following wait gives it time to mark the
            // link invalid.
            GoldlightGate.CheckNow();
            yield return new WaitForSecondsRealtime(1.5f);
            Line("  far portal destroyed: link valid " + GoldlightGate.LinkOf(gateZdo).Valid + " (expected False)");
            // The gate is destroyed only after the final LinkOf read, because that read needs its
            // ZDO.
            ZNetScene.instance.Destroy(go);
        }

        /// <summary>
        /// Lists, for every item, the status effects and the prefabs its hits, attacks and
        /// projectiles spawn.
        /// </summary>
        static void SpawnDump()
        {
            Line("== spawn on hit");
            foreach (var go in ObjectDB.instance.m_items)
            {
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                // Entries without an ItemDrop have no shared data to inspect and are skipped.
                if (drop == null) continue;
                var shared = drop.m_itemData.m_shared;
                var name = go.name;
                var found = new List<string>();
                if (shared.m_attackStatusEffect != null)
                    found.Add("status on hit " + (shared.m_attackStatusEffectChance * 100f).ToString("0.#") + "% " + shared.m_attackStatusEffect.name);
                if (shared.m_spawnOnHit != null)
                    found.Add("item spawnOnHit " + Describe(shared.m_spawnOnHit));
                if (shared.m_spawnOnHitTerrain != null)
                    found.Add("item spawnOnHitTerrain " + Describe(shared.m_spawnOnHitTerrain));
                // Pairing each attack with a label runs the same checks on both the primary and
                // the secondary attack.
                foreach (var (label, atk) in new[] { ("primary", shared.m_attack), ("secondary", shared.m_secondaryAttack) })
                {
                    if (atk == null) continue;
                    // Attack-level spawns are listed only when their chance is above zero, whereas
                    // item-level and projectile spawns are listed whatever their chance.
                    if (atk.m_spawnOnHit != null && atk.m_spawnOnHitChance > 0f)
                        found.Add(label + " attack spawnOnHit " + (atk.m_spawnOnHitChance * 100f).ToString("0.#") + "% " + Describe(atk.m_spawnOnHit));
                    if (atk.m_spawnOnTrigger != null)
                        found.Add(label + " attack spawnOnTrigger " + Describe(atk.m_spawnOnTrigger));
                    var proj = atk.m_attackProjectile != null ? atk.m_attackProjectile.GetComponent<Projectile>() : null;
                    // This continue skips only the projectile checks, so the loop still moves on
                    // to the secondary attack.
                    if (proj == null) continue;
                    if (proj.m_spawnOnHit != null)
                        found.Add(label + " projectile " + atk.m_attackProjectile.name + " spawnOnHit " + (proj.m_spawnOnHitChance * 100f).ToString("0.#") + "%"
                            + (proj.m_spawnOnTtl ? " (also on ttl)" : "") + " " + Describe(proj.m_spawnOnHit));
                    if (proj.m_randomSpawnOnHit != null && proj.m_randomSpawnOnHit.Count > 0)
                        found.Add(label + " projectile " + atk.m_attackProjectile.name + " randomSpawnOnHit "
                            + string.Join(AgComma, proj.m_randomSpawnOnHit.Where(g => g != null).Select(g => Describe(g))));
                }
                // Items with nothing found print no lines at all.
                foreach (var s in found) Line("SPAWN|" + name + "|" + s);
            }
        }

        /// <summary>
        /// Five swings at the ground, turning between them, and a count of the spores they create.
        /// </summary>
        static IEnumerator SporesStep(Player p)
        {
            Clear(p);
            Rows(new[] { new Mod(Stat.SporeOnImpact, 1f) });
            var sword = Give(p, "SwordIron");
            p.EquipItem(sword);
            // The baseline makes the later difference count only targets created during these
            // swings.
            var before = CreatedTargets.All.Count();
            for (int i = 0; i < 5; i++)
            {
                // Each swing turns the player by SweepRadius degrees about the vertical axis.
                p.transform.rotation = Quaternion.Euler(0f, p.transform.eulerAngles.y + SweepRadius, 0f);
                // Taking 0.8 off the vertical component aims at the ground. For example, forward
                // (0, 0, 1) becomes (0, -0.8, 1), which normalises to about 39 degrees below
                // horizontal.
                var aim = p.transform.forward - Vector3.up * 0.8f;
                p.SetLookDir((aim).normalized, 0f);
                p.StartAttack(null, false);
                // The 1.3 s pause lets each attack finish before the next one starts.
                yield return new WaitForSecondsRealtime(1.3f);
            }
            // alive counts only non-null Spore entries, while the created figure counts every kind
            // added since the baseline.
            var alive = CreatedTargets.All.Count(c => c != null && c.Kind == CreatedKind.Spore);
            Line("  spores after five ground swings: " + (CreatedTargets.All.Count() - before) + " created, " + alive + " alive (limit " + CreatedTargets.Limit(CreatedKind.Spore, p) + ")");
            yield return Shot("spores", 0.2f);
        }
    }
}
