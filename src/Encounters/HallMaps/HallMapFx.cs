/*
 * Turns a room map's events into local effects, and does nothing when there is no local player.
 * Messages and marks show at once, while sealing and clearing are said only within 30 flat units
 * of the event. Rocks and mines show a mark, then start a coroutine on the run that waits the
 * event's time, plays the blast effects and may damage the player.
 */
using System.Collections;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps;

/// Effects of a room map's events: messages, marks, falling rocks and mines. Sealing and
/// clearing are said only near the event; damage from a blast lands only while the
/// local player still stands within it.
public static class HallMapFx
{
    public static void Event(HallMapRun run, HallMapRun.FxKind kind, Vector3 at,
        float r, float time, string text)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        switch (kind)
        {
            case HallMapRun.FxKind.Message:
                HallMapUI.Say(text);
                break;
            case HallMapRun.FxKind.Mark:
                HallsMark.Show(at, r, new Color(0.9f, 0.35f, 0.25f, 0.9f), time);
                break;
            case HallMapRun.FxKind.Sealed:
                if (HallsRooms.Flat(player.transform.position, at) < 30f)
                    HallMapUI.Say("sealed");
                break;
            case HallMapRun.FxKind.Cleared:
                if (HallsRooms.Flat(player.transform.position, at) < 30f)
                    HallMapUI.Say("cleared");
                break;
            case HallMapRun.FxKind.Rock:
                HallsMark.Show(at, r, new Color(0.85f, 0.75f, 0.55f, 0.95f), time);
                run.StartCoroutine(Blow(run, at, r, time,
                    "vfx_RockDestroyed", "sfx_rock_destroyed", false));
                break;
            case HallMapRun.FxKind.Mine:
                HallsMark.Show(at, r, new Color(1f, 0.35f, 0.1f, 0.95f), time);
                run.StartCoroutine(Blow(run, at, r, time,
                    "vfx_HitSparks", "sfx_bomb_explode", true));
                break;
        }
    }

    private static IEnumerator Blow(HallMapRun run, Vector3 at, float r, float delay,
        string vfx, string sfx, bool fire)
    {
        // The wait uses the same time value given to the mark.
        yield return new WaitForSeconds(delay);
        HallMapRun.Fx(vfx, at);
        HallMapRun.Fx(sfx, at);
        HallMapRun.Fx("vfx_RockHit", at);

        var player = Player.m_localPlayer;
        // The player is read again after the wait, because they may have died or left in the
        // meantime.
        if (player == null || player.IsDead() || run == null) yield break;
        // A hit needs both a flat distance within r and a height gap of at most 3. For example,
        // with r = 4 and the player 3 units away and 2 units up, the player is hit.
        if (HallsRooms.Flat(player.transform.position, at) > r
            || Mathf.Abs(player.transform.position.y - at.y) > 3f) yield break;
        // The map's level is used when there is a map, else the run's. Mines hit with a factor of
        // 0.45 as fire damage, rocks with 0.35 as blunt damage.
        var hit = CreatureLevels.HazardHit(run.Map?.Level ?? run.Level,
            fire ? 0.45f : 0.35f);
        var h = new HitData { m_point = player.GetCenterPoint(),
            m_hitType = HitData.HitType.EnemyHit };
        if (fire) h.m_damage.m_fire = hit; else h.m_damage.m_blunt = hit;
        player.Damage(h);
    }
}
