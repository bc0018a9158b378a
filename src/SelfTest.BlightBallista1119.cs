/*
 * Runs a scripted in-game check as a coroutine, stage by stage over real game time. It resets the
 * arena, raises a mist zone and puts the player inside it, then arms them with a crossbow and iron
 * bolts. It places a ballista ahead of the player and a half wall behind, then judges the
 * ballista's health loss, whether it fires at a spawned skeleton, and whether the wall decays.
 * Each check feeds acBad, which the final line reads to print OK or a failure count with the
 * collected errors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using static PassiveTree.Plugin;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        static IEnumerator BlightBallista1119Step(Player p)
        {
            // acBad is zeroed here so the summary at the end counts only this step's failed
            // checks.
            ErrStart(); acBad = 0; Clear(p); Rows(Array.Empty<Mod>()); yield return ToArena(p);
            // The scene first: clear any Blight Mist already standing over the arena and give the scene a moment.
            CorruptZones.Clear(p.transform.position, 2000f); yield return W(2f);
            // Spawn a Blight Mist over the arena: the cleansable kind first, the other kind if that reads nothing.
            GameObject zone = CorruptZones.Spawn(p.transform.position, 0f, here: true, out string zErr);
            if (zone == null)
            {
                // The second attempt overwrites zErr, so the later message shows the reason from
                // the fallback spawn.
                zone = CorruptZones.Spawn(p.transform.position, 0f, here: false, out zErr);
                if (zone != null)
                {
                    yield return W(3f);
                    // Stand on the zone: walk the player to the zone's nearest cell centre rather than to the zone's own centre.
                    CorruptZone root = null; float d0 = float.MaxValue; Vector3 pos0 = zone.transform.position;
                    foreach (CorruptZone cz in CorruptZones.Live)
                    {
                        if (cz == null || cz.Shape == null) { continue; }
                        // Squared distances are enough to rank the zones. If no live zone has a
                        // Shape, root stays null and the spawned object's own position is used.
                        float d = (cz.Shape.Center - pos0).sqrMagnitude;
                        if (d < d0) { d0 = d; root = cz; }
                    }
                    Vector3 t = root != null ? root.Shape.Center : pos0;
                    // The target height is set to ground height plus ArenaBumpsMax, so the player
                    // is not moved to a point under the terrain.
                    t.y = ZoneSystem.instance.GetGroundHeight(t) + ArenaBumpsMax;
                    Move(p, t); yield return W(4f);
                }
            }
            yield return W(3f);
            // Everything with the ballista and wall is gated on this result. Outside the mist,
            // only the cleanup at the end runs.
            bool ac = CorruptZones.Inside(p.transform.position);
            Ac(ac, $"the player stands inside a Blight Mist (zones {CorruptZones.Live.Count}; {zErr})");
            if (ac)
            {
                Inventory inv = p.GetInventory();
                // The loop walks a snapshot, so destroying the player's old ballistas does not
                // change the sequence being walked.
                foreach (BallistaPiece b in BallistaPiece.All.ToArray())
                {
                    if (b != null && b.Builder == p.GetPlayerID()) { ZNetScene.instance.Destroy(b.gameObject); }
                }
                foreach (ItemDrop.ItemData x in inv.GetAllItems().Where(i => i.m_shared.m_ammoType == "$ammo_bolts").ToList())
                {
                    // Old bolts are unequipped before removal, so the ammo slot never holds an
                    // item that is no longer in the inventory.
                    if (p.GetAmmoItem() == x) { p.UnequipItem(x, false); }
                    inv.RemoveItem(x);
                }
                var s_arb = Kit(Give(p, "CrossbowArbalest"));
                OnHotbar(p, s_arb);
                var s_bt = inv.AddItem("BoltIron", 100, 1, 0, 0L, "", false, false); p.EquipItem(s_bt, true);
                yield return W(ArenaBumpsMax);
                // A clean field first, so the wall is the only thing the ballista can see; then the rig, then the wall.
                foreach (Character s_c in Character.GetAllCharacters().ToList())
                {
                    // Only non-player characters within 60 units are removed.
                    if (s_c != null && !s_c.IsPlayer() && Vector3.Distance(s_c.transform.position, p.transform.position) < 60f) { ZNetScene.instance.Destroy(s_c.gameObject); }
                }
                Vector3 s_fw = Fw(p);
                Vector3 s_at = Ground(p.transform.position + s_fw * 3f);
                p.PlacePiece(Ballista.PiecePrefab.GetComponent<Piece>(), s_at, Quaternion.LookRotation(s_fw), false, false);
                // PlacePiece returns nothing, so the new ballista is looked up by builder and by
                // distance under 2 units from the spot. LastOrDefault prefers the most recently
                // listed match.
                BallistaPiece s_b = BallistaPiece.All.LastOrDefault(s_x => s_x != null && s_x.Builder == p.GetPlayerID() && Vector3.Distance(s_x.transform.position, s_at) < 2f);
                GameObject s_prefab = ZNetScene.instance.GetPrefab("wood_wall_half");
                WearNTear s_w = null;
                if (s_prefab != null)
                {
                    p.PlacePiece(s_prefab.GetComponent<Piece>(), Ground(p.transform.position - s_fw * 3f), Quaternion.LookRotation(s_fw), false, false);
                    yield return W(ArenaBumpsMax);
                    // The wall is matched by name prefix, which still matches instance names that
                    // carry a suffix. Of those, the one nearest the player is taken.
                    s_w = UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None).Where(x => x != null && x.name.StartsWith("wood_wall_half"))
                        .OrderBy(x => (x.transform.position - p.transform.position).sqrMagnitude).FirstOrDefault();
                }
                Ac(s_b != null, "a ballista stands in the mist");
                if (s_b != null)
                {
                    float s_before = s_b.Health, s_max = s_b.MaxHealth;
                    yield return W(5f);
                    // If the ballista was destroyed during the wait, the health reads as 0 and the
                    // check fails.
                    float s_after = s_b != null ? s_b.Health : 0f;
                    // This is the drain the piece's own lifetime accounts for over 5 s. For
                    // example, a maximum of 1000 and a Lifetime of 500 give 10. The check then
                    // allows a loss of up to 10 × 1.5 + 1 = 16.
                    float s_own = s_max * 5f / s_b.Lifetime;
                    Ac(s_b != null && s_after > 0f && s_before - s_after <= s_own * 1.5f + 1f, $"5 s in the rain: health {s_before:0} -> {s_after:0} of {s_max:0} (its own lifetime takes about {s_own:0})");
                    GameObject s_foe = ZNetScene.instance.GetPrefab("Skeleton");
                    Character s_c = s_foe != null ? UnityEngine.Object.Instantiate(s_foe, Ground(s_at + s_fw * GbClear), Quaternion.identity).GetComponent<Character>() : null;
                    int s_shots0 = s_b.ShotsFired; float s_t0 = Time.time;
                    // The loop polls once per frame for up to 8 s, stopping as soon as ShotsFired
                    // rises or the ballista is gone.
                    while (s_b != null && Time.time - s_t0 < 8f && s_b.ShotsFired == s_shots0) { yield return null; }
                    Line($"  info state {(s_b != null ? s_b.CurrentState.ToString() : "gone")}, last refusal {(s_b != null ? s_b.LastRefusal ?? AgNone : "-")}, foe {(s_c != null ? s_c.m_name + " " + s_c.GetHealth().ToString("0") : "gone")}");
                    Ac(s_b != null && s_b.ShotsFired > s_shots0, $"the ballista shoots a creature in the mist: shots {(s_b != null ? s_b.ShotsFired - s_shots0 : 0)}");
                    if (s_c != null) { ZNetScene.instance.Destroy(s_c.gameObject); }
                    if (s_b != null) { ZNetScene.instance.Destroy(s_b.gameObject); }
                    s_c = null;
                }
                if (s_prefab != null)
                {
                    if (s_w != null)
                    {
                        float s_zoneT = 0f;
                        // The wall is polled every 0.25 s for at most 4 s, which is 16 polls. The
                        // loop stops early when its health reaches zero or the object disappears.
                        while (s_zoneT < 4f && s_w != null && s_w.GetHealthPercentage() > 0f) { yield return W(0.25f); s_zoneT += 0.25f; }
                    }
                    // A wall that no longer exists counts as dissolved.
                    Ac(s_w == null || s_w.GetHealthPercentage() <= 0f, "a player-built wall in the mist still dissolves: " + (s_w == null ? "gone" : (s_w.GetHealthPercentage() * 100f).ToString("0") + "%"));
                    if (s_w != null) { ZNetScene.instance.Destroy(s_w.gameObject); }
                }
                // The bolts are unequipped only if they are still the equipped ammo.
                if (p.GetAmmoItem() == s_bt) { p.UnequipItem(s_bt, false); }
            }
            // Zones are cleared and the arena reset on both paths, whether or not the player ended
            // up inside the mist.
            CorruptZones.Clear(p.transform.position, 2000f); Clear(p); Rows(Array.Empty<Mod>());
            Line($"  blightballista1119: {(acBad == 0 ? "OK" : acBad + " FAIL(s)")}; errors: {ErrStop()}");
        }
    }
}
