/*
 * Both steps run as coroutines that spawn objects, wait with W and report each check through Ac.
 * WalkThroughStep resets acBad and brackets its run with ErrStart and ErrStop so that it can print
 * its own summary line. Walls1113 is handed its boars by the caller, checks the reach queries
 * directly and then sets off a real explosion to compare health before and after.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    // ---- minions and walking through -------------------------------

    /// <summary>
    /// A summoned skeleton is let through, a tamed animal not; with
    /// WalkThroughMinions switched off nothing is passable any more,
    /// and on again it is.
    /// </summary>
    static IEnumerator WalkThroughStep(Player p)
    {
        ErrStart();
        // The summary at the end reads acBad, so it is cleared here to count only this step's
        // problems.
        acBad = 0;
        yield return ToArena(p);

        // A summoned skeleton, a tamed wolf and an enemy skeleton stand
        // side by side on the clear ground ahead.
        Vector3 fw = Fw(p);
        // Vector3.right is the world x axis, not one relative to facing: with spot at (0,0,3), the
        // wolf stands at (3,0,3) and the enemy at (-3,0,3).
        Vector3 spot = p.transform.position + fw * 3f;
        UnityEngine.GameObject skel = Spawn("Skeleton_Friendly", spot);
        UnityEngine.GameObject wolf = Spawn("Wolf", spot + Vector3.right * 3f);
        Character wolfChar = wolf != null ? wolf.GetComponent<Character>() : null;
        if (wolfChar != null) wolfChar.SetTamed(true);
        UnityEngine.GameObject near = Spawn("Skeleton", spot - Vector3.right * 3f);
        // The creatures get time to settle before they are probed.
        yield return W(2.5f);

        Character skelChar = skel != null ? skel.GetComponent<Character>() : null;
        // Passable is called again just for the message, each time with p by ref.
        Ac(skel != null && MinionPassThrough.Is(skelChar) && Passable(skel, ref p),
            "summoned skeleton: minion " + MinionPassThrough.Is(skelChar)
            + ", passable " + Passable(skel, ref p));
        Ac(wolf != null && !MinionPassThrough.Is(wolfChar) && !Passable(wolf, ref p),
            "tamed wolf (pet): minion " + MinionPassThrough.Is(wolfChar)
            + ", passable " + Passable(wolf, ref p));
        Ac(near != null && !Passable(near, ref p),
            "enemy skeleton: passable " + Passable(near, ref p));

        Plugin.WalkThroughMinions.Value = false;
        // Gives the switched-off setting time to take hold before the minion is probed again.
        yield return W(ArenaBumpsMax);
        Ac(!Passable(skel, ref p), "setting off: the minion is solid again");

        Plugin.WalkThroughMinions.Value = true;
        yield return W(1.5f);
        Ac(Passable(skel, ref p), "setting on again: passable");

        // Any creature whose spawn failed is null and is skipped.
        foreach (UnityEngine.GameObject g in new[] { skel, wolf, near })
            if (g != null) ZNetScene.instance.Destroy(g);
        Line("  walkthrough: " + (acBad == 0
            ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
    }

    // ---- damage through the area search on the walls ---------------

    /// <summary>
    /// The mod's damage over an area - fire staff, Ember Bomb - takes
    /// the boar before the stone wall and not the one behind it: the
    /// search ray stops at a wall before the target.
    /// </summary>
    static IEnumerator Walls1113(string where, Player p, Vector3 face,
        Character front, Character back)
    {
        // Every later check reads these boars' health, so a missing one fails once and ends the
        // step.
        if (front == null || back == null)
        {
            Ac(false, where + ": the boars were not made");
            yield break;
        }
        Ac(AreaReach.Reaches(face, front, null),
            where + ": the boar before the wall is reached from its face");
        Ac(!AreaReach.Reaches(face, back, null),
            where + ": the boar behind the wall is not reached from its face");
        List<Character> inArea = new List<Character>();
        AreaReach.InRange(face, 8f, inArea, null);
        Ac(inArea.Contains(front) && !inArea.Contains(back),
            where + ": the mod's area search around the face: before " + inArea.Contains(front)
            + ", behind " + inArea.Contains(back));

        var blast = Blast1113(p);
        if (blast == null)
        {
            Ac(false, where + ": no explosion prefab (fire staff, Ember Bomb)");
            yield break;
        }
        float hp0 = front.GetHealth();
        float hp1 = back.GetHealth();
        // Only the difference from this snapshot is reported, so stops counted by earlier steps
        // are left out.
        int stoppedBefore = AreaReach.Stopped;
        UnityEngine.GameObject thrown = UnityEngine.Object.Instantiate(
            blast.Value.Item1, face, UnityEngine.Quaternion.identity);
        Aoe aoe = thrown.GetComponent<Aoe>();
        aoe.Setup(p, Vector3.zero, 0f, null, blast.Value.Item2, null);
        // A 14-unit collider box is twice the 7-unit radius. A zero delay lets hits land within
        // the 1.5 s wait, and the player is kept out of the damage.
        aoe.m_radius = 7f;
        if (aoe.m_useCollider != null) aoe.m_useCollider.size = Vector3.one * 14f;
        aoe.m_hitOwner = false;
        aoe.m_activationDelay = 0f;
        yield return W(1.5f);

        // Health drop: 100 before and 82 after gives 18. A boar that is gone counts as 0, so its
        // whole starting health counts.
        float dFront = hp0 - (front != null ? front.GetHealth() : 0f);
        float dBack = hp1 - (back != null ? back.GetHealth() : 0f);
        Ac(dFront > 0f, where + ": the explosion (" + blast.Value.Item1.name
            + ") hurts the boar before the wall: -" + dFront.ToString("0.0"));
        // A boar that gained health also passes, since only a drop above zero fails.
        Ac(dBack <= 0f, where + ": and not the one behind it: -" + dBack.ToString("0.0")
            + " (walls stopped " + (AreaReach.Stopped - stoppedBefore) + ")");
        if (thrown != null) ZNetScene.instance.Destroy(thrown);
    }

    // The player walks through the creature: every solid collider pair of the two ignores the
    // other, as MinionPassThrough sets it.
    static bool Passable(GameObject go, ref Player p)
    {
        if (go == null || p == null) return false;
        var mine = new List<Collider>();
        foreach (Collider c in p.GetComponentsInChildren<Collider>(true)) if (c != null && !c.isTrigger) mine.Add(c);
        var theirs = new List<Collider>();
        foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) if (c != null && !c.isTrigger) theirs.Add(c);
        if (mine.Count == 0 || theirs.Count == 0) return false;
        foreach (Collider a in mine)
            foreach (Collider b in theirs)
                if (!Physics.GetIgnoreCollision(a, b)) return false;
        return true;
    }
}
