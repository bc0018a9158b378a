/*
 * Runs one scripted check of slam behaviour: it arms masteries through Rows, swings a sledge (and
 * a heavy two-hander for the alt-attack check), and logs each outcome with Line next to the
 * expected result. Each step yields on waits, Go, Done and RaPin, so the coroutine must run across
 * frames. It shares state with the rest of the class: raHits, raProbe, raRay, raAreas, raCentre
 * and raBefore are written elsewhere and read here. It also reads the counters Aftershock.Erupted
 * and Slams.Raised. Every check resets or snapshots that state right before its own swing, so
 * results don't leak between checks.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator RaSlams(Player p)
        {
            Clear(p);
            var hammer = Give(p, "SledgeIron");
            yield return Wield(p, hammer);
            Rows(new Mod(Stat.AftershockChance, 1, false));
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            var fwdA = RaFwd(p);
            var sideA = Vector3.Cross(Vector3.up, fwdA);
            var row = new List<Character>();
            // Four greydwarves stand 2.2 m ahead in a row across the facing, at side offsets (i −
            // 1.5) m, giving −1.5, −0.5, 0.5 and 1.5 m.
            for (var i = 0; i < 4; i++) row.Add(RaMob("Greydwarf", p.transform.position + fwdA * 2.2f + sideA * (i - 1.5f) * 1f));
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Calm(row);
            raHits.Clear();
            // Erupted is a running counter, so the checks below use differences from this
            // snapshot.
            var hBase = Aftershock.Erupted;
            var slamAt = row.Select(c => c != null ? c.transform.position : Vector3.zero).ToList();
            RaHold(row);
            raProbe = "";
            RaSwing(p, false);
            yield return RaPin(row, slamAt, 1.6f);
            // The first count is taken right after the pinned swing and the second after 2.5 s
            // more. Equal counts show that an aftershock started no further aftershocks.
            var backA = Aftershock.Erupted - hBase;
            yield return new WaitForSecondsRealtime(2.5f);
            var more = Aftershock.Erupted - hBase;
            // Counts distinct enemies hit by the slam itself; hits that also carry the Aftershock
            // tag are left out.
            var slamHits = raHits.Where(x => (x.Tags & HitTag.Slam) != 0 && (x.Tags & HitTag.Aftershock) == 0).Select(x => x.C).Distinct().Count();
            var afHits = raHits.Where(x => (x.Tags & HitTag.Aftershock) != 0).ToList();
            Line("  t921 one aftershock per slam, none from an aftershock: slam hit " + slamHits + " greydwarves, aftershocks +" + backA
                + " (4 s later +" + more + "), aftershock hits " + afHits.Count + " on " + afHits.Select(x => x.C).Distinct().Count()
                + " enemies; " + Aftershock.Last + "; slam " + raProbe + " (expected 4 hit, +1 and still +1, one aftershock hit per enemy)");
            Gone(row);
            yield return new WaitForSecondsRealtime(0.5f);
            Rows(new Mod(Stat.MasterySlam1, 1, false), new Mod(Stat.AftershockChance, 1, false));
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            // Records whether the sledge offers a secondary attack at all, for the Ground Strike
            // line.
            var heavy = hammer.HaveSecondaryAttack();
            hBase = Aftershock.Erupted;
            yield return Go(p, null, true, 4f);
            var started = Started();
            // The current attack is read only when dGo is true; otherwise the description falls
            // back to "no attack".
            var offered = dGo ? ((Humanoid)p).m_currentAttack : null;
            var offeredDesc = offered != null ? offered.m_attackType + ", ground strike " + GroundStrike.Is(offered) : "no attack";
            yield return new WaitForSecondsRealtime(1.8f);
            var back = Aftershock.Erupted - hBase;
            ((Humanoid)p).UnequipItem(hammer);
            // Falls back to Battleaxe when the THSwordKrom prefab is absent. If Give then returns
            // null, kxCheck keeps its "no item" text.
            var heavyItemName = ObjectDB.instance.GetItemPrefab("THSwordKrom") != null ? "THSwordKrom" : "Battleaxe";
            var kxItem = Give(p, heavyItemName);
            var kxCheck = heavyItemName + ": no item";
            if (kxItem != null)
            {
                yield return Wield(p, kxItem);
                yield return new WaitForSecondsRealtime(0.5f);
                // Rows is called with no mods, so this first alt swing is the baseline without
                // MasterySlam1.
                Rows();
                yield return new WaitForSecondsRealtime(ArenaBumpsMax);
                var kxFrom = p.transform.position;
                yield return Go(p, null, true, 4f);
                var kxStarted = Started();
                var kxOffered = dGo ? ((Humanoid)p).m_currentAttack : null;
                var kxOfferedType = kxOffered != null ? kxOffered.m_attackType.ToString() : AgNone;
                yield return new WaitForSecondsRealtime(2.0f);
                // Horizontal travel during the alt swing; with the mastery it is expected to be
                // about 0 m.
                var kxTravel = Utils.DistanceXZ(kxFrom, p.transform.position);
                Rows(new Mod(Stat.MasterySlam1, 1, false));
                yield return new WaitForSecondsRealtime(ArenaBumpsMax);
                var altFrom = p.transform.position;
                yield return Go(p, null, true, 4f);
                var altStarted = Started();
                var altOffered = dGo ? ((Humanoid)p).m_currentAttack : null;
                var altOfferedDesc = altOffered != null
                    ? altOffered.m_attackType + ", ground strike " + GroundStrike.Is(altOffered) + ", slam " + Slams.IsSlam(altOffered)
                    : AgNone;
                yield return new WaitForSecondsRealtime(2.0f);
                var altTravel = Utils.DistanceXZ(altFrom, p.transform.position);
                kxCheck = heavyItemName + " alt without the mastery: started " + kxStarted + AgComma + kxOfferedType + ", moved " + kxTravel.ToString("0.0") + " m"
                    + "; with it: started " + altStarted + AgComma + altOfferedDesc + ", moved " + altTravel.ToString("0.0") + " m";
                ((Humanoid)p).UnequipItem(kxItem);
                ((Humanoid)p).GetInventory().RemoveItem(kxItem);
            }
            Line("  t921 Ground Strike (MasterySlam1): sledge offers an alt " + heavy + ", started " + started + AgComma + offeredDesc
                + ", aftershocks +" + back + "; " + kxCheck
                + " (expected sledge alt True, Area, ground strike True, +1; heavy alt with the mastery Area/ground strike/slam True and moved ~0 m)");
            yield return Wield(p, hammer);
            var specWeapon = ((Humanoid)p).GetCurrentWeapon()?.m_shared.m_name ?? "nothing";
            Rows();
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            var fwd = RaFwd(p);
            var side = Vector3.Cross(Vector3.up, fwd);
            var home = p.transform.position;
            RaAim(p, home, fwd);
            yield return new WaitForSecondsRealtime(0.2f);
            // Both probes are reset before the swing so that its values can be told from zero
            // afterwards.
            raRay = 0f;
            raAreas = 0;
            yield return Go(p, null, false, 4f);
            yield return Done(p);
            // If no ray width was recorded, the sledge's own attack ray width is used as the
            // circle radius.
            var use = raRay > 0 ? raRay : hammer.m_shared.m_attack.m_attackRayWidth;
            var baseRange = hammer.m_shared.m_attack.m_attackRange;
            // With no recorded area, the centre is taken as straight ahead at the base attack
            // range.
            var along = raAreas > 0 ? Vector3.Dot(raCentre - home, fwd) : baseRange;
            var across = raAreas > 0 ? Vector3.Dot(raCentre - home, side) : 0f;
            var centre = home + fwd * along + side * across;
            var lineWidth = Mathf.Max(0.6f, Tunables.Of("slam.line-width"));
            var area = Mathf.PI * use * use;
            // The circle's area is reshaped into a line of at least lineWidth, capped at max(4,
            // slam.line-max). For example, with use 1.5, lineWidth 1 and line-max 6: area ≈ 7.07,
            // length = min(7.07, 6) = 6, width = max(1, 1.18) = 1.18.
            var length = Mathf.Min(area / lineWidth, Mathf.Max(4f, Tunables.Of("slam.line-max")));
            var width = Mathf.Max(lineWidth, area / length);
            // B sits 1 m beyond half the line width from the circle centre. With the example above
            // that is 0.59 + 1 = 1.59 m, so it should be outside the line but inside the circle.
            var sideHit = width * 0.5f + 1f;
            // A goes 1.5 m past the circle's far edge, but no further than 1 m short of the line's
            // end, so only the line should reach it.
            var lineEnd = home + fwd * Mathf.Min(length - 1f, along + use + 1.5f);
            var sideEnd = centre + side * sideHit;
            var onLine = RaMob("Greydwarf", lineEnd);
            var offLine = RaMob("Greydwarf", sideEnd);
            var pair = new List<Character> { onLine, offLine };
            yield return new WaitForSecondsRealtime(ArenaFlat);
            RaHold(pair);
            // The spawn spots are kept so that RaPin can return both enemies there before every
            // later swing.
            var at = pair.Select(c => c.transform.position).ToList();
            yield return RaPin(pair, at, 3f);
            raHits.Clear();
            raProbe = "-";
            yield return Go(p, null, false, 4f);
            var faultStarted = Started();
            yield return Done(p);
            var circleAt = WasSlammed(onLine);
            var circleOff = WasSlammed(offLine);
            // The circle results are copied now because the next swing overwrites raProbe and
            // Slams.Last.
            var circleProbe = raProbe;
            var circleFile = Slams.Last;
            Rows(new Mod(Stat.MasterySlam2, 1, false));
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            yield return RaPin(pair, at, 3f);
            raHits.Clear();
            yield return Go(p, null, false, 4f);
            var lineStarted = Started();
            yield return Done(p);
            var lineAt = WasSlammed(onLine);
            var lineOff = WasSlammed(offLine);
            var lineFile = Slams.Last;
            Line("  t921 Fault Line (MasterySlam2): in hand " + specWeapon + ", swings started " + faultStarted + "/" + lineStarted
                + ", circle r " + use.ToString("0.0") + " m (centre " + along.ToString("0.0") + " m ahead, " + across.ToString("0.0") + " m right)"
                + " -> line " + length.ToString("0.0") + " x " + width.ToString("0.0") + " m; circle hit A (ahead " + Vector3.Distance(home, at[0]).ToString("0.0")
                + " m, " + (at[0].y - home.y).ToString("0.0") + " m up) " + circleAt + ", B (beside, " + sideHit.ToString("0.0") + " m off the centre) " + circleOff
                + "; line hit A " + lineAt + ", B " + lineOff + " [circle: " + circleFile + "; " + circleProbe + "] [line: " + lineFile
                + "] (expected circle False/True, line True/False)");
            // A is moved to max(1, length − ArenaBumpsMax) m ahead, nearer the far end of the
            // line, for the aftershock checks.
            var closeTo = home + fwd * Mathf.Max(1f, length - ArenaBumpsMax);
            PutAt(onLine, RaGround(closeTo));
            // Syncs the transforms so that colliders follow the teleport at once; at[0] then
            // stores the new spot for later pins.
            Physics.SyncTransforms();
            at[0] = onLine.transform.position;
            Rows(new Mod(Stat.MasterySlam2, 1, false), new Mod(Stat.AftershockChance, 1, false));
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            yield return RaPin(pair, at, 3f);
            raHits.Clear();
            var stackedABase = Aftershock.Erupted;
            yield return Go(p, null, false, 4f);
            var stackedStarted = Started();
            // Pins again after the swing, so the aftershock strikes enemies standing at their
            // marked spots.
            yield return RaPin(pair, at, 3f);
            yield return Done(p);
            var stackFar = WasAftershocked(onLine);
            var stackBeside = WasAftershocked(offLine);
            var stackABack = Aftershock.Erupted - stackedABase;
            // MasteryAftershock1 is the only change from the previous swing, so the hit difference
            // between the two runs comes from it.
            Rows(new Mod(Stat.MasterySlam2, 1, false), new Mod(Stat.AftershockChance, 1, false), new Mod(Stat.MasteryAftershock1, 1, false));
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            yield return RaPin(pair, at, 3f);
            raHits.Clear();
            var repBase = Aftershock.Erupted;
            yield return Go(p, null, false, 4f);
            var repStarted = Started();
            yield return RaPin(pair, at, 3f);
            yield return Done(p);
            var repFar = WasAftershocked(onLine);
            var repSide = WasAftershocked(offLine);
            var repABack = Aftershock.Erupted - repBase;
            Line("  t921 Shifted Aftershock (MasteryAftershock1): swings started " + stackedStarted + "/" + repStarted
                + ", aftershocks +" + stackABack + "/+" + repABack
                + ", without it hit far-end A (" + Vector3.Distance(home, at[0]).ToString("0.0") + " m, " + (at[0].y - home.y).ToString("0.0") + " m up) " + stackFar
                + ", beside-the-hammer B " + stackBeside + "; with it A " + repFar + ", B " + repSide + " (expected without False/True, with True/False)");
            Gone(pair);
            yield return new WaitForSecondsRealtime(0.5f);
            // Clears earlier created targets, so the spore search below can only find one made by
            // this slam.
            RaClearCreated();
            Rows(new Mod(Stat.MasterySlam3, 1, false), new Mod(Stat.SporeOnImpact, 1, false));
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            RaAim(p, home, fwd);
            yield return new WaitForSecondsRealtime(0.2f);
            yield return Go(p, null, false, 4f);
            var msmStarted = Started();
            yield return Done(p);
            // Takes the first spore among the created targets, or null if the first slam grew
            // none.
            var spore = System.Linq.Enumerable.FirstOrDefault(CreatedTargets.All, c => c != null && c.Kind == CreatedKind.Spore);
            var ridgeUp = GameObject.Find("PT_Ridge") != null;
            var made = spore != null;
            var fromSpot = -1f;
            var slamsBase = Slams.Raised;
            // Both texts are reset to "-" so that the log shows only what the second slam wrote.
            raBefore = "-";
            Slams.Last = "-";
            RaAim(p, home, fwd);
            yield return new WaitForSecondsRealtime(0.2f);
            yield return Go(p, null, false, 4f);
            var consumed = Started();
            // fromSpot stays −1 when no spore was made, dGo is false, or no attack is current.
            if (spore != null && dGo && ((Humanoid)p).m_currentAttack != null) fromSpot = Vector3.Distance(spore.transform.position, Slams.SlamPoint(((Humanoid)p).m_currentAttack));
            GameObject ridge = null;
            var ridgeGrewAt = -1f;
            var ridgeAt = Time.time;
            // Polls each frame, for up to 3 s of game time, for an object named PT_Ridge.
            // ridgeGrewAt records how long after the swing it first appeared.
            while (Time.time - ridgeAt < 3f)
            {
                var have = GameObject.Find("PT_Ridge");
                if (have != null && ridge == null) { ridge = have; ridgeGrewAt = Time.time - ridgeAt; }
                if (ridge != null) break;
                yield return null;
            }
            var ridgeCol = ridge != null ? ridge.GetComponent<BoxCollider>() : null;
            var ridgeWhere = ridge != null ? "raised " + ridgeGrewAt.ToString("0.0") + " s after the swing, "
                + (ridgeCol != null ? ridgeCol.size.x.ToString("0.0") + " m long, layer " + LayerMask.LayerToName(ridge.layer) : "no collider") : "NONE";
            // Unity's overloaded null check is true for destroyed objects, so a spore removed by
            // the second slam reads as null here.
            var ridgeEvicted = spore == null;
            var stood = 0f;
            // Waits while the ridge exists, but no longer than slam.ridge-seconds plus 2 s. A
            // ridge still present afterwards shows up as STILL THERE in the log.
            while (ridge != null && stood < Tunables.Of("slam.ridge-seconds") + 2f) { stood += Time.deltaTime; yield return null; }
            // The lifetime is added only when a ridge was found and then vanished within the wait.
            if (ridge == null && ridgeGrewAt >= 0f) ridgeWhere += ", stood " + stood.ToString("0.0") + " s";
            yield return new WaitForSecondsRealtime(1f);
            Line("  t921 Raise the Ground (MasterySlam3): swings started " + msmStarted + "/" + consumed
                + ", spore " + fromSpot.ToString("0.0") + " m from the second slam's point; slam 1 grew a spore " + made + ", ridge " + ridgeUp
                + "; slam 2 on it: spore consumed " + ridgeEvicted + ", ridge " + ridgeWhere + ", ridges raised +" + (Slams.Raised - slamsBase)
                + " [before the slam: " + raBefore + "; slam: " + Slams.Last + "], later ridge " + (GameObject.Find("PT_Ridge") != null ? "STILL THERE" : "gone")
                + " (expected True, False; True, raised " + Tunables.Of("slam.ridge-length").ToString("0.0") + " m static_solid, gone after ~" + Tunables.Of("slam.ridge-seconds").ToString("0") + " s)");
            // Removes created targets and unequips the sledge, so the test leaves the player and
            // arena unchanged for whatever runs next.
            RaClearCreated();
            ((Humanoid)p).UnequipItem(hammer);
            yield break;
        }
    }
}
