/*
 * Two coroutine steps check mirror encounters in a running world by spawning real objects and
 * reading the results back from the map pins, the boss roster and the player's progress data. The
 * first step spawns mirrors around the player, then breaks or destroys them, and writes marks for
 * records the world does not have. It checks that each mark appears, stays, or leaves at the right
 * moment, and that a boss altar's mirror gets the boss kind of mark. The second step checks how
 * the Reflection boss's defeat key is wired, kills the boss once, and checks that the slain count
 * and boss points rise. Each step brackets its work with ErrStart and ErrStop, zeroes the shared
 * acBad counter first and undoes its world and player changes in a finally block.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Mirror;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // A mirror on the ground at the point (its own height when there is no ground), turned to the local player.
        private static MirrorEncounter McrPin1205(Vector3 at, ref ZoneSystem zs) {
            if (zs != null && zs.GetGroundHeight(at, out float y)) {
                at.y = y;
            }
            Vector3 look = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position - at : Vector3.forward;
            look.y = 0f;
            return MirrorEncounter.SpawnAt(at, look.sqrMagnitude < 0.01f ? 0f : Quaternion.LookRotation(look).eulerAngles.y);
        }

        // Destroys a standing mirror with its record; nothing happens when it is already gone.
        private static void McrRepeatStep(MirrorEncounter e, ref ZoneSystem zs) {
            if (e != null && ZNetScene.instance != null) {
                e.GetComponent<ZNetView>().ClaimOwnership();
                ZNetScene.instance.Destroy(e.gameObject);
            }
        }

        private static IEnumerator MirrorPin1205Step(Player p) {
            ErrStart();
            // acBad is shared across steps, so it is zeroed here and the summary line counts only
            // this step's failures.
            acBad = 0;
            yield return ToArena(p);
            p.SetGodMode(true);
            MirrorShowcase.ClearAround(p.transform.position, 80f);
            ZoneSystem zs = ZoneSystem.instance;
            Vector3 fwd = p.transform.forward;
            fwd.y = 0f;
            // A near-vertical facing leaves almost no horizontal part, so it falls back to world
            // forward instead of normalizing a tiny vector. For example, (0.05, 0.99, 0.05)
            // flattens to a squared length of 0.005, which is below 0.01.
            fwd = fwd.sqrMagnitude < 0.01f ? Vector3.forward : fwd.normalized;
            // Up crossed with forward gives the player's right; for fwd (0,0,1) side is (1,0,0),
            // so mirrors B and C stand on opposite sides of A's spot.
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            MirrorEncounter mirrorA = null, mirrorB = null, mirrorC = null, mirrorD = null;
            try {
                // a mirror nearby: its mark is on the map, and breaking the mirror takes it off
                mirrorA = McrPin1205(p.transform.position + fwd * 10f, ref zs);
                yield return W(2.2f);
                string markA = mirrorA != null ? MirrorEncounter.MarkOf(mirrorA.Id) : "";
                Ac(mirrorA != null && Pins.Has(markA, out _), "a mirror 10 m away is marked on the map (" + markA + ")");
                // If the spawn failed, the state write is skipped, and the checks fail instead of
                // throwing.
                if (mirrorA != null) {
                    mirrorA.GetComponent<ZNetView>().GetZDO().Set("pt.enc.state", 2);
                }
                yield return W(1.5f);
                Ac(!Pins.Has(markA, out _), "the mirror breaks: its mark is off the map");
                yield return W(3f);
                // Unity's overloaded == makes a destroyed component equal null, so this confirms
                // the object itself went away after the break.
                Ac(mirrorA == null, "the broken mirror's record is gone");
                // a second mirror: one destroyed while standing destroys its record with it,
                // so its mark goes with it too
                mirrorB = McrPin1205(p.transform.position + fwd * 10f + side * GbClear, ref zs);
                yield return W(2.2f);
                string markB = mirrorB != null ? MirrorEncounter.MarkOf(mirrorB.Id) : "";
                Ac(mirrorB != null && Pins.Has(markB, out _), "a second mirror is marked");
                McrRepeatStep(mirrorB, ref zs);
                yield return W(1.5f);
                Ac(!Pins.Has(markB, out _), "its record destroyed: the mark goes with it (DestroyZDO reaches every player)");
                mirrorC = McrPin1205(p.transform.position + fwd * 10f - side * GbClear, ref zs);
                yield return W(2.2f);
                string markC = mirrorC != null ? MirrorEncounter.MarkOf(mirrorC.Id) : "";
                // a mark of a record the world no longer has goes once the host is asked
                string markGone = MirrorEncounter.MarkOf(new ZDOID(424242424242L, 3999999999u));
                Pins.Note(Pins.Kind.Mirror, markGone, p.transform.position + fwd * 900f, 1e9f, "test", false, false, Pins.Overlay.None, false);
                Ac(Pins.Has(markGone, out _) && Pins.Has(markC, out _), "a mark of a record the world no longer has, 900 m off, and a standing mirror's mark are on the map");
                // The result of AskHost is printed as the number of marks the host was asked
                // about.
                var gone = Pins.AskHost();
                yield return W(1f);
                Ac(!Pins.Has(markGone, out _), "the host is asked about " + gone + " mark(s): the one of no record goes");
                Ac(Pins.Has(markC, out _), "the standing mirror's mark stays");
                // a mark of no record nearby is taken off after a while by its place
                string markAware = MirrorEncounter.MarkOf(new ZDOID(424242424242L, 3999999998u));
                Pins.Note(Pins.Kind.Mirror, markAware, p.transform.position + side * 15f, 1e9f, "test", false, false, Pins.Overlay.None, false);
                yield return W(3f);
                // The same mark is checked 3 s after it is noted and again 13 s after. This pins
                // down a grace period: it must outlast the first check and end before the second.
                Ac(Pins.Has(markAware, out _), "a mark of no record 15 m away is not taken off at once (a record may come a moment late)");
                yield return W(10f);
                Ac(!Pins.Has(markAware, out _), "after a while by the place with no record there, it goes");
                // marks noted while the player stands high above
                string markEarned = MirrorEncounter.MarkOf(new ZDOID(424242424242L, 3999999997u));
                string markSight = MirrorEncounter.MarkOf(new ZDOID(424242424242L, 3999999996u));
                Pins.Note(Pins.Kind.Mirror, markEarned, p.transform.position + fwd * 900f, 1e9f, "test", false, false, Pins.Overlay.None, false);
                // The player is lifted 4000 m only for the two Note calls and put back before any
                // check. The call whose seventh argument is true is the one the following check
                // treats as a removal.
                Vector3 mooved = p.transform.position;
                p.transform.position = mooved + Vector3.up * 4000f;
                Pins.Note(Pins.Kind.Mirror, markEarned, mooved + fwd * 900f, 1e9f, "test", false, true, Pins.Overlay.None, false);
                Pins.Note(Pins.Kind.Mirror, markSight, mooved, 1e9f, "test", false, false, Pins.Overlay.None, false);
                p.transform.position = mooved;
                Ac(!Pins.Has(markEarned, out _), "a removal made high above takes the mark off");
                Ac(!Pins.Has(markSight, out _), "nothing is discovered from high above");
                // This is the removal-style call again, now at ground height, so no markSight is
                // left behind whatever the check above found.
                Pins.Note(Pins.Kind.Mirror, markSight, mooved, 1e9f, "test", false, true, Pins.Overlay.None, false);
                // a boss's mirror is marked with its boss's kind of mark
                Vector3 altar = p.transform.position + fwd * 10f + side * 24f;
                // This drops the altar onto the terrain. If there is no ZoneSystem or the height
                // lookup fails, it keeps the player's height.
                if (zs != null && zs.GetGroundHeight(altar, out float mAh)) {
                    altar.y = mAh;
                }
                // LookRotation(-fwd) yields a yaw that turns the altar back toward the player.
                mirrorD = MirrorEncounter.SpawnBossMirror(altar, Quaternion.LookRotation(-fwd).eulerAngles.y, 1, 0);
                yield return W(2.2f);
                string markBoss = mirrorD != null ? MirrorEncounter.MarkOf(mirrorD.Id) : "";
                Ac(BossRoster.Pin(BossRoster.Reflection) != null, "the Reflection's icon loads from the registry (" + BossRoster.Reflection.Icon + ")");
                // A boss mark must be listed under BossMirror and must not be listed under Mirror.
                Ac(mirrorD != null && Pins.Has(markBoss, out _) && Pins.Ids(Pins.Kind.BossMirror).Contains(markBoss) && !Pins.Ids(Pins.Kind.Mirror).Contains(markBoss), "the altar's mirror is marked with its boss's kind of mark");
                // The check passes when mirror C failed to spawn, since then no ordinary mark is
                // expected.
                Ac(Pins.Ids(Pins.Kind.Mirror).Count > 0 || mirrorC == null, "an ordinary mirror keeps the Looking-Glass mark");
            } finally {
                McrRepeatStep(mirrorA, ref zs);
                McrRepeatStep(mirrorB, ref zs);
                McrRepeatStep(mirrorC, ref zs);
                McrRepeatStep(mirrorD, ref zs);
            }
            // This pause comes before ErrStop, so errors raised during the teardown fall inside
            // the collected span.
            yield return W(1f);
            Line("  mirrorpin1205: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        private static IEnumerator MirrorPoints1209Step(Player p) {
            ErrStart();
            acBad = 0;
            string key = MonolithBoss.Reflection.DefeatKey;
            ZNetScene scene = ZNetScene.instance;
            // A missing scene or prefab yields null through the ?. chain, and the checks below
            // fail instead of throwing.
            Character body = scene != null ? scene.GetPrefab("PoV_MirrorBoss")?.GetComponent<Character>() : null;
            Character illusion = scene != null ? scene.GetPrefab("PoV_MirrorImage")?.GetComponent<Character>() : null;
            Ac(key == "defeated_reflection", "the Reflection's key: " + key);
            Ac(Dungeons.BossKeysForTest.Contains(key), "Boss keys hold it (" + Dungeons.BossesTotal + " bosses: " + string.Join(",", Dungeons.BossKeysForTest) + ")");
            Ac(body != null && body.m_defeatSetGlobalKey == key && body.m_boss, "the Reflection's body sets it on death");
            // The Image must carry no defeat key, so killing a copy never counts as the boss.
            Ac(illusion != null && string.IsNullOrEmpty(illusion.m_defeatSetGlobalKey), "an Image of it sets nothing");
            Ac(TreeWindow.BossIcons.Any(b => b.Item1 == key && !string.IsNullOrEmpty(b.Item2)), "the Bosses strip has its face (" + string.Join(" ", TreeWindow.BossIcons.Select(b => b.Item2)) + ")");
            // Sorting both sides makes order irrelevant, while duplicates still count; a key
            // listed twice on one side fails the check.
            Ac(TreeWindow.BossIcons.Select(b => b.Item1).OrderBy(k => k).SequenceEqual(Dungeons.BossKeysForTest.OrderBy(k => k)), "the strip and Boss keys are the same bosses");

            // The player's data and whether the global key was already set are snapshotted here,
            // so the finally block can return everything to this state.
            Dictionary<string, string> customSaved = new Dictionary<string, string>(p.m_customData);
            HashSet<string> uniquesSaved = new HashSet<string>(p.m_uniques);
            bool keySet = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);
            try {
                if (p.m_customData.TryGetValue("pt.bosses", out string bosses) && bosses != null) {
                    // The key is removed from the comma list, so "a,defeated_reflection,b" becomes
                    // "a,b", and BossSlain starts from false.
                    p.m_customData["pt.bosses"] = string.Join(",", bosses.Split(',').Where(s => s != key).ToArray());
                }
                p.m_uniques.Remove(key);
                int slainBefore = Dungeons.BossesSlain;
                int pointsBefore = Dungeons.BossPointsForAll;
                Ac(!Dungeons.BossSlain(p, key), string.Format("before: the Reflection not slain ({0} of {1}, {2} points)", slainBefore, Dungeons.BossesTotal, pointsBefore));
                p.SetGodMode(true);
                Vector3 fwd = p.transform.forward;
                fwd.y = 0f;
                fwd.Normalize();
                Vector3 at = p.transform.position + fwd * 8f;
                Character boss = RcSpawn("PoV_MirrorBoss", at, p.transform.position - at);
                Ac(boss != null, "the Reflection stands 8 m in front");
                if (boss != null) {
                    MirrorBossMind mind = boss.GetComponent<MirrorBossMind>();
                    // The boss's own mind is put on Manual and its MonsterAI is turned off, so it
                    // cannot act before the killing hit lands.
                    if (mind != null) {
                        mind.Manual = true;
                    }
                    MonsterAI ai = boss.GetComponent<MonsterAI>();
                    if (ai != null) {
                        ai.enabled = false;
                    }
                    yield return W(1f);
                    // Health is set to 1 and the hit does 1e6 damage, so a single hit is meant to
                    // kill it. PlayerHit with the player as attacker credits the kill to the
                    // character.
                    boss.SetHealth(1f);
                    HitData hit = new HitData { m_point = boss.GetCenterPoint(), m_hitType = HitData.HitType.PlayerHit };
                    hit.m_damage.m_damage = 1e6f;
                    hit.SetAttacker(p);
                    boss.Damage(hit);
                    // This polls every 0.25 s for up to 6 s and stops early as soon as the victory
                    // is recorded.
                    float until = Time.time + 6f;
                    while (Time.time < until && !Dungeons.BossSlain(p, key)) {
                        yield return W(0.25f);
                    }
                    // A destroyed boss compares equal to null, so that counts as fallen too.
                    Ac(boss == null || boss.IsDead(), "the Reflection fell");
                    Ac(Dungeons.BossSlain(p, key), "the victory is the character's (pt.bosses / own key)");
                    Ac(Dungeons.BossesSlain == slainBefore + 1, string.Format("slain {0} -> {1}", slainBefore, Dungeons.BossesSlain));
                    // The expected gain is clamped at zero: with PointsPerBoss 3 the total must
                    // rise by 3, and with -2 it must stay the same.
                    Ac(Dungeons.BossPointsForAll == pointsBefore + Mathf.Max(0, Plugin.PointsPerBoss.Value), string.Format("boss points {0} -> {1} (+{2})", pointsBefore, Dungeons.BossPointsForAll, Plugin.PointsPerBoss.Value));
                }
            } finally {
                // The collections are cleared and refilled in place, so the player keeps the same
                // collection objects.
                p.m_customData.Clear();
                foreach (KeyValuePair<string, string> s in customSaved) {
                    p.m_customData[s.Key] = s.Value;
                }
                p.m_uniques.Clear();
                foreach (string u in uniquesSaved) {
                    p.m_uniques.Add(u);
                }
                // Any queued add of the key is dropped, so it cannot land after the uniques are
                // restored.
                Player.m_addUniqueKeyQueue?.RemoveAll(k => k == key);
                // The global key is removed only if the test set it; a key that was set before the
                // test stays.
                if (!keySet && ZoneSystem.instance != null) {
                    ZoneSystem.instance.RemoveGlobalKey(key);
                }
                // This runs after the restore, and the null check skips it when there is no
                // current Progress.
                Progress.Current?.AfterChange();
            }
            Line("  mirrorpoints1209: " + acBad + " FAIL(s); errors: " + ErrStop());
        }
    }
}
