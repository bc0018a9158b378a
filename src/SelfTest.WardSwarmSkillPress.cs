using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // The staff spells of the two-staves step (TwoStaffSpells1211Step), by their gem ids.
        static bool IsBloodWard(StaffSpells.Spell s) => s != null && s.Id == "spell-blood-ward";
        static bool IsSwarmCall(StaffSpells.Spell s) => s != null && s.Id == "spell-swarm-call";

        // A Blood Ward cast counted after the given cast count.
        static bool WardCastSince(int casts0) => StaffSpells.Casts > casts0 && StaffSpells.LastCast == "spell-blood-ward";

        // A creature that was not there when the snapshot was taken: a summon.
        static bool IsNewCharacter(Character c, HashSet<Character> before) => c != null && !c.IsPlayer() && !before.Contains(c);

        // The Swarm Call came: a creature absent from the snapshot stands.
        static bool SwarmSince(HashSet<Character> before) => Character.GetAllCharacters().Any(c => IsNewCharacter(c, before));

        // Skill button k (0 LMB, 1 MMB, 2 RMB) held as the game reads it, for half a second or until done
        // says the gem fired; then up to 4 s more for it. The button must hold the gem instance iid.
        static IEnumerator PressSkill(Player p, int k, string iid, string label, Func<bool> done)
        {
            bool bound = SkillButtons.ButtonsOf(iid).Contains(k);
            float t0 = Time.time;
            while (Time.time - t0 < 0.5f && !done())
            {
                SkillButtons.TestDown = new bool[] { k == 0, k == 1, k == 2 };
                try { p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false); }
                finally { SkillButtons.TestDown = null; }
                yield return null;
            }
            ReleaseSkillKeys(p);
            yield return SpWait(done, 4f);
            bool fired = done();
            Ac(bound && fired, label + ": the button holds the gem " + bound + ", it fired " + fired + " (casts " + StaffSpells.Casts + ", last " + StaffSpells.LastCast + ")");
        }

        // No skill button held any more, and a frame of no input read.
        static void ReleaseSkillKeys(Player p)
        {
            SkillButtons.TestDown = null;
            if (p != null) p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
        }
    }
}
