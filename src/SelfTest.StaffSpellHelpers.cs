/*
 * Runs in-game self-test steps as coroutines and logs one line per check plus a summary. One step
 * drives a list of smelter and kiln scenarios under temporary Harmony patches and counts failures.
 * Another checks that two rock prefabs count as ore to every lookup the mod uses. The small Sp
 * helpers support staff-spell tests: they name or filter damage types, move a gem off its home
 * cell, wait on a condition or on staff hits, and turn the player toward a target. Each step
 * brackets its work with ErrStart and ErrStop, and the smelt step resets the probe state its
 * patches fill.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree;

public static partial class SelfTest
{

    /// <summary>
    /// Joins, in fixed order, the names of damage types with a positive amount. For example blunt 5
    /// with fire 2 gives "blunt+fire", and all zero gives an empty string.
    /// </summary>
    private static string SpTypes(HitData.DamageTypes d)
    {
        return string.Join("+", new[]
        {
            ("blunt", d.m_blunt), ("slash", d.m_slash), ("pierce", d.m_pierce), ("fire", d.m_fire), ("frost", d.m_frost),
            ("lightning", d.m_lightning), ("poison", d.m_poison), ("spirit", d.m_spirit)
        }.Where(x => x.Item2 > 0).Select(x => x.Item1));
    }

    /// <summary>
    /// Returns true when no type outside the takes mask has positive damage; types inside the mask
    /// may still be zero. For example, with takes=Fire, damage of fire 10 gives true, while adding
    /// blunt 1 gives false.
    /// </summary>
    private static bool SpOnly(HitData.DamageTypes d, HitData.DamageType takes)
    {
        var one = true;
        if ((takes & HitData.DamageType.Blunt) == 0) one &= d.m_blunt <= 0;
        if ((takes & HitData.DamageType.Slash) == 0) one &= d.m_slash <= 0;
        if ((takes & HitData.DamageType.Pierce) == 0) one &= d.m_pierce <= 0;
        if ((takes & HitData.DamageType.Fire) == 0) one &= d.m_fire <= 0;
        if ((takes & HitData.DamageType.Frost) == 0) one &= d.m_frost <= 0;
        if ((takes & HitData.DamageType.Lightning) == 0) one &= d.m_lightning <= 0;
        if ((takes & HitData.DamageType.Poison) == 0) one &= d.m_poison <= 0;
        if ((takes & HitData.DamageType.Spirit) == 0) one &= d.m_spirit <= 0;
        return one;
    }

    /// <summary>
    /// Returns the cell id the gem ends on, or null. If the gem is on no cell, that is null. If it
    /// is on a non-home cell, that cell is returned. If it is on its home cell, it moves to the
    /// first open empty cell in GemBoard.Cells order and returns that id, but only when Move
    /// returns null. A non-null result from Move, or no free cell, gives null.
    /// </summary>
    private static string SpDeploy(ItemDrop.ItemData staff, GemDef d)
    {
        var uid = ItemGrants.UidOf(staff);
        var iid = ItemGrants.Iid(uid, d);
        var from = $"home:{d.Id}@{uid}";
        var s = GemPlayer.State;
        // When no cell holds this instance, the default pair yields a null key.
        var at = s.Cells.FirstOrDefault(kv => kv.Value.Iid == iid).Key;
        if (at == null)
        {
            return null;
        }

        if (!GemBoard.IsHome(at))
        {
            return at;
        }

        foreach (var c in GemBoard.Cells)
        {
            if (s.IsOpen(c.Id) && s.At(c.Id) == null)
            {
                return GemPlayer.Move(from, c.Id) != null ? null : c.Id;
            }
        }

        return null;
    }

    /// <summary>
    /// Ends when done is true or the time runs out, checking once per frame. done is tested first,
    /// so a condition met on the last frame still ends the wait normally.
    /// </summary>
    private static IEnumerator SpWait(Func<bool> done, float seconds)
    {
        var t0 = Time.time;
        while (!done() && Time.time - t0 < seconds)
        {
            yield return null;
        }
    }

    /// <summary>
    /// Ends wait seconds after starting, or one second after the first new hit so follow-up hits
    /// from the same cast are counted. With wait 5 and a first hit at 2.0 s, it ends at about 3.0
    /// s. spMax keeps the largest LastHit total seen at each change.
    /// </summary>
    private static IEnumerator SpBlows(int hits0, float wait)
    {
        spMax = 0f;
        var seen = hits0;
        var t0 = Time.time;
        var first = -1f;
        while (Time.time - t0 < wait && (first < 0 || Time.time - first < 1f))
        {
            // Any change in the count counts as a hit. Several hits in one frame are seen as one,
            // read through LastHit.
            if (StaffSpells.Hits != seen)
            {
                seen = StaffSpells.Hits;
                spMax = Mathf.Max(spMax, StaffSpells.LastHit.GetTotalDamage());
                if (first < 0)
                {
                    first = Time.time;
                }
            }

            yield return null;
        }
    }

    /// <summary>
    /// True when the weapon's secondary attack is a staff spell.
    /// </summary>
    private static bool SpAlt(ItemDrop.ItemData w)
    {
        return StaffSpells.Is(w.m_shared.m_secondaryAttack);
    }

    private static Attack SpAtk(ItemDrop.ItemData w)
    {
        // Picks the secondary attack when it is a staff spell, and the primary otherwise.
        return SpAlt(w) ? w.m_shared.m_secondaryAttack : w.m_shared.m_attack;
    }

    private static void SpAim(Player p, Character c)
    {
        var dir = c.GetCenterPoint() - p.GetEyePoint();
        // Skips aiming when the target's centre is within 0.1 units of the eye, where the
        // direction is unreliable.
        if (dir.sqrMagnitude < 0.01f)
        {
            return;
        }

        // Yaw uses only the horizontal part of the direction, so the body stays upright.
        var flat = dir;
        flat.y = 0f;
        p.transform.rotation = Quaternion.LookRotation(flat.normalized);
        p.m_lookYaw = Quaternion.LookRotation(flat.normalized);
        // Aiming up gives a negative pitch: a normalized y of 0.5 gives asin 30° and a pitch of
        // -30. The clamp keeps rounding from pushing Asin past ±1.
        p.m_lookPitch = -Mathf.Asin(Mathf.Clamp(dir.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
        p.SetLookDir(dir.normalized, 0f);
    }
}
