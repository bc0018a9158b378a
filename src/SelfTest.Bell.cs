/*
 * Runs one coroutine step that tests the Bell ability end to end on a live player. It equips the
 * unique sledge, checks its tooltip and glossary term, and moves the Bell's gem from its home
 * pocket onto the board. It then calls Bells at probed spots and checks refusals, reserve,
 * cooldown, radius, the ring's damage packet, crit relay, the area bonus, the placement limit,
 * expiry and stagger duration. Each yield hands control back to the frame loop, so state is read
 * only after time has passed. Counters are snapshotted before each action and compared afterwards,
 * so most checks test deltas rather than absolute totals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.Gems;
using PassiveTree.UI;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>The Bell, its call, its ring, the ailments through the ring, the packet share and the limit.</summary>
        private static IEnumerator BellStep(Player p)
        {
            // ErrStart is paired with ErrStop in the summary line at the very end, which reports
            // whatever it returns for this step.
            ErrStart();
            // acBad is zeroed so that both the early-exit line and the final summary count only
            // this step's problems.
            acBad = 0;
            // Zero keeps the relay roll from ever critting. The crit check later raises it to 1
            // for a single swing, and teardown sets it to -1.
            CriticalHits.TestRelayChance = 0f;

            // ntBase is filled only once, while it is still empty.
            if (string.IsNullOrEmpty(ntBase))
            {
                // With Out set, ntBase becomes Out's folder joined with Out's name without its
                // extension; for example "/logs/run.txt" gives "/logs/run". Without Out, a fixed
                // folder under the BepInEx config path is used.
                ntBase = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-newtry")
                    : Path.Combine(Path.GetDirectoryName(Out), Path.GetFileNameWithoutExtension(Out));
            }

            Clear(p);
            // Every later Rows call repeats this 300 flat max eitr row, so the eitr budget behind
            // the reserve checks stays the same while other rows come and go.
            Rows(Row("{\"stat\":\"MaxEitrFlat\",\"form\":\"flat\",\"value\":300}"));
            p.SetGodMode(true);
            PinSkillRoll();
            // The call cooldown is cleared here so that a cooldown left from earlier work cannot
            // produce a Cooldown refusal in the first call.
            OwnerCooldowns.Reset(p, "bell.call", false);

            // a fixed camera and a fixed sun make every screenshot comparable
            if (GameCamera.instance != null)
            {
                // This camera distance is not restored in the teardown below.
                GameCamera.instance.m_distance = 7f;
            }

            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f;
            }

            // Any Bells already owned are faded first, so the later checks that expect a Mine
            // count of 0, 1 or 2 start from nothing.
            foreach (CreatedTarget t in Bells.Mine(p))
            {
                CreatedTargets.Fade(t, false);
            }

            // the rows on the item's own tooltip and the skills it grants
            ItemDrop.ItemData bSledge = Give(p, "PT_Unique_Sledge");
            // The tagged rows are kept for the phrase check, and the stripped copies are used for
            // counting and for the log.
            List<string> bRows = ItemTooltip.AffixProbe(bSledge);
            List<string> bPlain = bRows.Select(ItemTooltip.StripTags).ToList();
            Line("  rows: " + string.Join(" | ", bPlain));
            // The null fallback turns a missing grant line into an empty string, so the Contains
            // checks fail instead of throwing.
            string bGrant = ItemTooltip.StripTags(ItemGrants.Line(bSledge) ?? "");
            Line("  grants: " + bGrant.Replace("\n", " / "));
            // This passes only when no row mentions the replaced alternative attack and the grant
            // text names both skills.
            Ac(!bRows.Any(l => l.Contains("alternative attack is replaced by"))
               && bGrant.Contains("Mountain Bell") && bGrant.Contains("Smite"),
                "the item grants two skills, the Mountain Bell and Smite; the affix's own row is gone");
            Ac(bPlain.Count == 4, $"four rows on the item ({bPlain.Count})");

            Wiki.Term bTerm = Wiki.Find("mountain-bell");
            Ac(bTerm != null, "the term exists");
            if (bTerm != null)
            {
                Line("  term: " + bTerm.Shown + ": " + Wiki.Article(bTerm).Replace("\n", " / "));
            }

            // The sledge is wielded before the gem is moved, so the "at home" check sees the item
            // worn with its gem still in the pocket.
            yield return Wield(p, bSledge);
            yield return W(0.5f);

            // a gem left at home does not work, a gem set on the board does
            var bellDef = GemGrants.Of(Stat.AlternateOverride);
            var bst = GemPlayer.State;
            // If no cell holds the Bell's gem, FirstOrDefault returns a default pair whose Key is
            // null, which the next check catches.
            KeyValuePair<string, GemInstance> boardBell = bst.Cells.FirstOrDefault(x => x.Value.Def == bellDef);
            string bPocket = boardBell.Key;
            // The destination is the first board cell with no gem in it.
            Cell bSocket = GemBoard.Cells.FirstOrDefault(c => bst.At(c.Id) == null);
            Ac(bPocket != null && GemBoard.IsHome(bPocket), "the Bell's gem waits under the board: " + bPocket);
            Ac(!Bells.Taken(Progress.Current.Stats),
                "at home the gem does not work: the alternative attack is the sceptre's own");
            // The move happens only when both a source and a free cell exist; otherwise the "worn"
            // check below fails.
            if (bPocket != null && bSocket != null)
            {
                GemPlayer.Move(bPocket, bSocket.Id);
            }

            yield return W(0.5f);

            StatSet set = Progress.Current.Stats;
            Ac(Bells.Taken(set) && AltAttacks.MadeBy(bSledge.m_shared.m_secondaryAttack) == Bells.Provider,
                "worn, the alternative attack is the Bell's");

            // Eitr is refilled to the maximum so the first real call cannot be refused for eitr.
            p.m_eitr = p.GetMaxEitr();
            float bMax = p.GetMaxEitr();
            // bShare is the fraction of maximum eitr that one Bell reserves. With a max of 400 and
            // a share of 0.25, the check below expects a reserve of 100 and a new maximum of 300.
            float bShare = set.Get(Stat.ReservedShare, Subjects.Of(Subject.Bell).Require(Subject.Bell));
            Line($"  max eitr {bMax:0.#}, reserve share {bShare:0.##}");

            // a clear spot
            Vector3 spot = BellSpot(p, 7f);
            // The probes cover eight directions 45° apart on three rings, because integer division
            // i / 8 gives 0, 1 or 2, so the distance is 5, 8 or 11 m. For example, i = 9 turns
            // 405°, the same as 45°, at 8 m.
            for (int i = 0; i < 24; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward;
                Vector3 probe = Floor.Under(p.transform.position + dir * (5f + (i / 8) * 3f), 4f, 8f);
                Bells.Spot at = Bells.Evaluate(p, probe);
                if (at.Ok)
                {
                    spot = at.At;
                    // The facing vector is flattened so the player turns only horizontally toward
                    // the accepted spot.
                    Vector3 face = spot - p.transform.position;
                    face.y = 0f;
                    p.transform.rotation = Quaternion.LookRotation(face);
                    p.m_lookDir = face.normalized;
                    p.SetLookDir(face.normalized);
                    Line($"  clear spot found on try {i + 1}");
                    break;
                }
            }

            yield return W(ArenaBumpsMax);

            // a wall on the spot: a spot with no room refuses
            GameObject wall = new GameObject("bell-test-wall");
            wall.layer = LayerMask.NameToLayer("piece");
            wall.transform.position = spot + Vector3.up * ArenaFlat;
            wall.AddComponent<BoxCollider>().size = new Vector3(2.0f, 2.4f, 2.0f);

            yield return W(ArenaBumpsMax);
            // A blocked call must add exactly one refusal of kind Blocked and must leave no Bell,
            // no reserve and no running cooldown.
            int rBlocked = Bells.Refused;
            yield return CallBell(p, spot);
            Ac(Bells.Refused == rBlocked + 1 && Bells.LastRefusal == Bells.Refusal.Blocked
               && Bells.Mine(p).Count == 0 && MinionReserve.Total < 0.01f
               && OwnerCooldowns.Remaining(p, "bell.call", 8f) <= 0f,
                $"a blocked spot refuses: {Bells.LastRefusal}, {Bells.Mine(p).Count} bells, reserve {MinionReserve.Total:0.#}, " +
                $"cooldown {OwnerCooldowns.Remaining(p, "bell.call", 8f):0.#}");
            Line("  spot check: " + Bells.LastTouch);

            foreach (CreatedTarget t in Bells.Mine(p))
            {
                CreatedTargets.Fade(t, false);
            }

            // The wall is destroyed before the next call, so the eitr refusal below cannot be
            // caused by the blocked spot.
            Object.Destroy(wall);
            yield return W(0.4f);

            // too little eitr: a held reserve leaves less than the share
            ZDOID cHeld = new ZDOID(77L, 999u);
            MinionReserve.Hold(cHeld, p.GetMaxEitr() * LumShare, 30f);
            int rCool = Bells.Refused;
            yield return CallBell(p, spot);
            MinionReserve.Drop(cHeld);
            // An eitr refusal must also leave the cooldown unstarted.
            Ac(Bells.Refused == rCool + 1 && Bells.LastRefusal == Bells.Refusal.Eitr && Bells.Mine(p).Count == 0
               && OwnerCooldowns.Remaining(p, "bell.call", 8f) <= 0f,
                $"too little eitr refuses: {Bells.LastRefusal}, cooldown {OwnerCooldowns.Remaining(p, "bell.call", 8f):0.#}");

            // TestPoint is set only around this StartAttack and cleared right after, whether or
            // not a Bell appeared.
            Bells.TestPoint = spot;
            float hardSince = Time.realtimeSinceStartup;
            // The true argument starts the alternative attack, which the check below expects to
            // set up the Bell.
            p.StartAttack(null, true);
            CreatedTarget bell = null;
            // The loop polls once per frame for up to 2.5 s of real time and stops as soon as the
            // first Bell shows up.
            while (Time.realtimeSinceStartup - hardSince < 2.5f)
            {
                if ((bell = Bells.Mine(p).FirstOrDefault()) != null)
                {
                    break;
                }

                yield return null;
            }

            Bells.TestPoint = null;
            Ac(bell != null, "the alternative attack set a Bell up");
            // Without a Bell, the step ends here, before its later checks, undoing only what was
            // pinned or captured so far.
            if (bell == null)
            {
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugTimeOfDay = false;
                }

                CriticalHits.TestRelayChance = -1f;
                UnpinSkillRoll();
                Line("bell: " + acBad + " problem(s); errors: " + ErrStop());
                yield break;
            }

            // Eitr is refilled after the call so the swings below do not run short.
            p.m_eitr = p.GetMaxEitr();
            yield return W(0.28f);

            // The four shots are spaced 0.55, 0.25 and 0.7 s apart. Landed must be false right
            // after the call and true by the "stand" shot.
            BellShot("fall");
            bool landedEarly = Bells.Landed(bell);
            yield return W(0.55f);
            BellShot("land");
            yield return W(0.25f);
            BellShot("dust");
            yield return W(0.7f);
            BellShot("stand");

            Vector3 bellAt = bell.transform.position;
            Ac(!landedEarly && Bells.Landed(bell), $"it falls first, then stands ({bellAt})");

            float reserveNow = MinionReserve.Total;
            float cool = OwnerCooldowns.Remaining(p, "bell.call", 8f);
            float left = Bells.Left(bell);
            Ac(Mathf.Abs(reserveNow - bMax * bShare) < 1f
               && Mathf.Abs(p.GetMaxEitr() - (bMax - reserveNow)) < 1f,
                $"reserve {reserveNow:0.#} (expected {bMax * bShare:0.#}), max eitr {p.GetMaxEitr():0.#}");
            // About 1.78 s of waits (0.28 + 0.55 + 0.25 + 0.7) have passed since the call, so the
            // bounds allow for that much already used from the cooldown and the life.
            Ac(cool > 5f && cool <= 8f && left > 15f && left <= 20f, $"cooldown {cool:0.#} s, {left:0.#} s left");
            // Both status effects are looked up by the stable hash of their names.
            Ac(p.GetSEMan().HaveStatusEffect("PassiveTree_MountainBell".GetStableHashCode())
               && p.GetSEMan().HaveStatusEffect("PassiveTree_MountainBellCooldown".GetStableHashCode()),
                "timer and cooldown are on the status bar");

            // A second call during the cooldown must be refused as Cooldown and leave the first
            // Bell as the only one.
            int rSecond = Bells.Refused;
            yield return CallBell(p, BellSpot(p, 4f));
            Ac(Bells.Refused == rSecond + 1 && Bells.LastRefusal == Bells.Refusal.Cooldown && Bells.Mine(p).Count == 1,
                $"a second call in the cooldown refuses: {Bells.LastRefusal}");
            // The radius must be 4 m times the square root of the area factor, within 0.05 m; a
            // factor of 1.44, for example, gives 4.8 m.
            float areaFactor = Blasts.AreaFactor(set, Subjects.Of(Subject.Bell, Subject.Construct, Subject.Area));
            Ac(Mathf.Abs(bell.Radius - 4f * Mathf.Sqrt(areaFactor)) < 0.05f,
                $"radius {bell.Radius:0.##}: base 4 m by the square root of the area factor {areaFactor:0.##}");

            // the caller stands before the Bell, two boars beside it and one past its radius
            Vector3 away = bellAt - p.transform.position;
            away.y = 0f;
            away.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, away);
            MoveTo(p, Floor.Under(bellAt - away * 2.4f, 2f, 4f) + Vector3.up * 0.1f);
            yield return W(ArenaBumpsMax);

            // Two boars stand 2.8 m to either side of the Bell and the third stands radius + 3 m
            // out. With a 4 m radius that is 7 m, so only the first two are in reach.
            List<Character> near = Boars(p, 1, 3.2f, 1.4f);
            near[0].transform.position = Floor.Under(bellAt + side * 2.8f, 2f, 4f);
            List<Character> other = Boars(p, 1, 3.2f, 1.4f);
            other[0].transform.position = Floor.Under(bellAt - side * 2.8f, 2f, 4f);
            List<Character> far = Boars(p, 1, 3.2f, 1.4f);
            far[0].transform.position = Floor.Under(bellAt + side * (bell.Radius + 3f), 2f, 4f);
            List<Character> boars = new List<Character> { near[0], other[0], far[0] };
            Calm(boars);
            foreach (Character b in boars)
            {
                Stout(b, 3000f);
            }

            // bellWatch is pointed at the second boar; bellStaggerPeak, read after the swing, is
            // what the stagger check uses.
            bellWatch = other[0];
            Stout(other[0], 700f);
            yield return W(0.5f);

            // Rings, wave hits, shown effects and the three health values are snapshotted so the
            // checks after the swing compare against them.
            int rings0 = Bells.Rings;
            int hits0 = Bells.WaveHits;
            int shown0 = BellFx.Shown;
            float n0a = near[0].GetHealth(), n1a = other[0].GetHealth(), n2a = far[0].GetHealth();
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            Attack attack = weapon?.m_shared?.m_attack;
            Line($"  before the swing: {Vector3.Distance(p.transform.position, bellAt):0.##} m from the Bell, weapon {weapon?.m_dropPrefab?.name}, " +
                 $"attack {attack?.m_attackType} range {attack?.m_attackRange} animation {attack?.m_attackAnimation}, " +
                 $"eitr {p.GetEitr():0}, stamina {p.GetStamina():0}, in attack {p.InAttack()}");
            yield return SwingAt(p, bellAt, false);

            // the ring: the wave, the packet share, the ailments built through it
            BellShot("ring");
            Line($"  after the swing: {Vector3.Distance(p.transform.position, bellAt):0.##} m, in attack {p.InAttack()}, reach rings {Bells.ReachRings}, last strike: {Bells.LastStrike}");
            // Each loss is health before the swing minus health after.
            float lost0 = n0a - near[0].GetHealth();
            float lost1 = n1a - other[0].GetHealth();
            float lost2 = n2a - far[0].GetHealth();
            float ringShare = set.Get(Stat.HitRelay, Subjects.Of(Subject.Bell).Require(Subject.Bell));
            Line($"  relay crit chance {CriticalHits.LastRelayChance:0.###}, the roll pinned to no crit");
            Line($"  ring: packet {Bells.LastPacket:0.#} of source {Bells.LastSource:0.#} (share {ringShare:0.##}); near boars lost {lost0:0.#}, {lost1:0.#}; far boar lost {lost2:0.#}; stagger peak {bellStaggerPeak:0.####}; rings {Bells.Rings - rings0}, wave hits {Bells.WaveHits - hits0}, shown {BellFx.Shown - shown0}");
            // One swing must give exactly one ring, two wave hits (the two near boars) and one
            // shown effect.
            Ac(Bells.Rings == rings0 + 1 && Bells.WaveHits == hits0 + 2 && BellFx.Shown == shown0 + 1,
                "one swing: one ring, one blow to each enemy in reach, none past it");
            Ac(lost0 > 0f && lost1 > 0f && lost2 <= 0f, "the wave hurts inside its radius only");
            // The divisor is floored at 0.01 so a zero source cannot divide by zero. A packet of
            // 30 from a source of 100 gives 0.3, which must lie within LumClipMax of ringShare.
            float packetShare = Bells.LastPacket / Mathf.Max(0.01f, Bells.LastSource);
            Ac(Mathf.Abs(packetShare - ringShare) < LumClipMax,
                $"the packet is the rolled share of the hit: {packetShare:0.###} of {ringShare:0.##}");
            // The boar that lost less is taken as the one only the wave reached. Its loss must
            // stay within 105% of the packet.
            Character waveOnly = lost0 < lost1 ? near[0] : other[0];
            float waveLoss = Mathf.Min(lost0, lost1);
            Ac(waveLoss > 0f && waveLoss <= Bells.LastPacket * 1.05f,
                $"the wave alone: {waveLoss:0.#} of a packet of {Bells.LastPacket:0.#} before the enemy's defence");
            Ac(bellStaggerPeak > 0f, $"stagger build-up reached the enemy ({bellStaggerPeak:0.####})");
            // The ailment gauges are read on that wave-only boar, so any build-up shown there came
            // through the wave.
            float ignite = AilmentGauges.Level(waveOnly, AilmentGauges.Kind.Ignite);
            float shock = AilmentGauges.Level(waveOnly, AilmentGauges.Kind.Shock);
            Line($"  gauges on the boar only the wave hit: ignite {ignite:0.####}, shock {shock:0.####}");
            Ac(ignite > 0f || shock > 0f, "the Smite's elements built ailments through the wave");

            // a crit of the blow is passed on once
            n0a = near[0].GetHealth();
            n1a = other[0].GetHealth();
            float packet1 = Bells.LastPacket;
            CriticalHits.TestRelayChance = 1f;
            yield return SwingAt(p, bellAt, false);
            CriticalHits.TestRelayChance = 0f;
            lost0 = n0a - near[0].GetHealth();
            lost1 = n1a - other[0].GetHealth();
            Ac(Bells.LastPacket > packet1 * 1.3f && lost0 > 0f && lost1 > 0f,
                $"a crit of the blow is passed on once: packet {Bells.LastPacket:0.#} after {packet1:0.#}, lost {lost0:0.#} and {lost1:0.#}");

            // area damage on the packet
            Rows(Row("{\"stat\":\"MaxEitrFlat\",\"form\":\"flat\",\"value\":300}"),
                Row("{\"stat\":\"DamagePct\",\"form\":\"inc\",\"subject\":\"Area\",\"value\":1}"));
            yield return W(ArenaBumpsMax);
            yield return SwingAt(p, bellAt, false);
            float areaShare = Bells.LastPacket / Mathf.Max(0.01f, Bells.LastSource);
            Ac(areaShare > ringShare * 1.01f && areaShare < ringShare * 1.9f,
                $"with +100% area damage the packet is {areaShare:0.###} of the hit (share {ringShare:0.##}): more than the share, and not the whole bonus on top of the part that had it");
            // The rows go back to the eitr row alone before the hits that must not ring the Bell.
            Rows(Row("{\"stat\":\"MaxEitrFlat\",\"form\":\"flat\",\"value\":300}"));
            yield return W(ArenaBumpsMax);

            // an enemy's blow, a marked secondary hit and an aftershock neither ring it nor wear it down
            rings0 = Bells.Rings;
            float durability0 = bell.View.GetZDO().GetFloat(ZDOVars.s_health, -1f);
            HitData enemyHit = new HitData { m_hitType = HitData.HitType.EnemyHit, m_point = bellAt };
            enemyHit.m_damage.m_blunt = 50f;
            enemyHit.SetAttacker(near[0]);
            bell.Body.Damage(enemyHit);
            HitData echoHit = new HitData { m_hitType = HitData.HitType.PlayerHit, m_point = bellAt };
            echoHit.m_damage.m_fire = 50f;
            Combat.Echo.Mark(echoHit);
            echoHit.SetAttacker(p);
            bell.Body.Damage(echoHit);
            CreatedTargets.HitArea(p, bellAt, 3f, HitTag.Aftershock);
            yield return W(0.4f);

            float durability1 = bell.View.GetZDO().GetFloat(ZDOVars.s_health, -1f);
            // Durability may drop by at most 5% of pt.ct.max, or 5 when that value is missing and
            // the default of 100 is used; the ring count must not change.
            Ac(Bells.Rings == rings0 && durability1 >= durability0 - bell.View.GetZDO().GetFloat("pt.ct.max", 100f) * 0.05f,
                $"an enemy's blow, a marked secondary hit and an aftershock do not ring it or wear it down (rings {Bells.Rings - rings0}, durability {durability0:0.#} -> {durability1:0.#})");

            // the limit: one more with a row
            Rows(Row("{\"stat\":\"MaxEitrFlat\",\"form\":\"flat\",\"value\":300}"),
                Row("{\"stat\":\"Limit\",\"form\":\"flat\",\"subject\":\"Bell\",\"value\":1}"));
            yield return W(ArenaBumpsMax);
            set = Progress.Current.Stats;
            Ac(CreatedTargets.Limit(CreatedKind.Bell, p) == 2, $"limit with a row: {CreatedTargets.Limit(CreatedKind.Bell, p)}");
            // The cooldown is cleared so the second call is not refused as Cooldown.
            OwnerCooldowns.Reset(p, "bell.call", false);
            Vector3 spot2 = FreeSpot(p, bellAt, Floor.Under(bellAt + side * (bell.Radius * 0.7f) + away * 1.5f, 3f, 6f));
            yield return CallBell(p, spot2);
            yield return W(1.0f);

            List<CreatedTarget> two = Bells.Mine(p);
            float twoReserve = MinionReserve.Total;
            // Two Bells must reserve about twice one Bell's reserve, within 2.
            Ac(two.Count == 2 && Mathf.Abs(twoReserve - 2f * reserveNow) < 2f,
                $"two Bells reserve {twoReserve:0.#} (expected {(2f * reserveNow):0.#})");

            // a wave rings only its own Bell
            rings0 = Bells.Rings;
            shown0 = BellFx.Shown;
            yield return SwingAt(p, bellAt, false);
            Ac(Bells.Rings == rings0 + 1 && BellFx.Shown == shown0 + 1,
                $"a wave never rings another Bell: rings {Bells.Rings - rings0}, shown {BellFx.Shown - shown0}");

            // a third call over the limit: the oldest gives way
            OwnerCooldowns.Reset(p, "bell.call", false);
            Vector3 spot3 = FreeSpot(p, p.transform.position, Floor.Under(p.transform.position - away * 6f, 3f, 6f));
            CreatedTarget oldest = two[0];
            int rThird = Bells.Refused;
            Bells.TestPoint = spot3;
            hardSince = Time.realtimeSinceStartup;
            float reservePeak = 0f;
            p.StartAttack(null, true);
            while (Time.realtimeSinceStartup - hardSince < 2.2f)
            {
                reservePeak = Mathf.Max(reservePeak, MinionReserve.Total);
                yield return null;
            }

            Bells.TestPoint = null;
            Line($"  third call: refused {Bells.Refused - rThird} ({Bells.LastRefusal}), {Bells.LastTouch}");
            Line($"  oldest gone {oldest == null}, bells {Bells.Mine(p).Count}, in attack {p.InAttack()}, aiming {Bells.Aiming}");
            // oldest == null uses Unity's equality, which is true once the object has been
            // destroyed.
            Ac(oldest == null && Bells.Mine(p).Count == 2 && reservePeak <= twoReserve + 1f,
                $"the oldest gave way: reserve at most {reservePeak:0.#} while it did ({twoReserve:0.#} before)");

            // the sceptre off: a thrown spear still rings a standing Bell
            CreatedTarget standing = Bells.Mine(p)[0];
            Vector3 standingAt = standing.transform.position;
            ItemDrop.ItemData spear = Give(p, "SpearBronze");
            yield return Wield(p, spear);
            yield return W(0.8f);
            MoveTo(p, Floor.Under(standingAt - away * 6f, 2f, 4f) + Vector3.up * 0.1f);
            yield return W(ArenaBumpsMax);

            rings0 = Bells.Rings;
            Vector3 aim = standing.transform.position + Vector3.up * 1.6f - p.GetEyePoint();
            p.transform.rotation = Quaternion.LookRotation(new Vector3(aim.x, 0f, aim.z));
            p.m_lookDir = aim.normalized;
            p.SetLookDir(aim.normalized);
            yield return W(0.2f);

            float held = MinionReserve.Total;
            // With the spear worn the Bell is no longer taken, yet both Bells and their reserve
            // must remain.
            Ac(!Bells.Taken(Progress.Current.Stats) && standing != null && Bells.Mine(p).Count == 2
               && Mathf.Abs(held - twoReserve) < 2f,
                $"sceptre off: {Bells.Mine(p).Count} Bells stand, reserve {held:0.#} held");
            p.StartAttack(null, true);
            yield return W(2f);
            Ac(Bells.Rings == rings0 + 1, $"a thrown spear rings it with no sceptre in hand ({Bells.Rings - rings0})");
            // The spear is removed and the sledge wielded again before the rows return to the eitr
            // row alone.
            p.UnequipItem(spear);
            p.GetInventory().RemoveItem(spear);
            yield return Wield(p, bSledge);
            yield return W(0.4f);
            Rows(Row("{\"stat\":\"MaxEitrFlat\",\"form\":\"flat\",\"value\":300}"));
            yield return W(ArenaBumpsMax);

            // life over: the Bells expire and the reserve is given back
            List<CreatedTarget> expiring = Bells.Mine(p);
            int expired0 = CreatedTargets.Expired;
            float heldBefore = MinionReserve.Total;
            foreach (CreatedTarget t in expiring)
            {
                ZDO zdo = t.View.GetZDO();
                float life = (float)(ZNet.instance.GetTimeSeconds() - t.Born) + 3.5f;
                zdo.Set("pt.ct.life", life);
                zdo.Set(ZDOVars.s_health, zdo.GetFloat("pt.ct.max", 100f) * 3.5f / life);
            }

            yield return W(ArenaFlat);
            BellShot("warning");
            yield return W(3.6f);
            Ac(Bells.Mine(p).Count == 0 && CreatedTargets.Expired == expired0 + expiring.Count,
                $"life over: {Bells.Mine(p).Count} left, {CreatedTargets.Expired - expired0} expired");
            yield return W(1.6f);
            // The reserve must be back below 0.5 and max eitr within 1 of its starting value.
            Ac(MinionReserve.Total < 0.5f && p.GetMaxEitr() >= bMax - 1f,
                $"reserve given back: {MinionReserve.Total:0.#} held, max eitr {p.GetMaxEitr():0.#} (held {heldBefore:0.#} before)");

            // a new Bell outlives the sceptre being put away
            OwnerCooldowns.Reset(p, "bell.call", false);
            yield return CallBell(p, FreeSpot(p, p.transform.position, BellSpot(p, 6f)));
            yield return W(1.0f);
            Ac(Bells.Mine(p).Count == 1,
                $"a new Bell stands (refused {Bells.LastRefusal}, weapon {p.GetCurrentWeapon()?.m_dropPrefab?.name}, " +
                $"its attack {AltAttacks.NameOf(p.GetCurrentWeapon()?.m_shared?.m_secondaryAttack)}, in attack {p.InAttack()}, {Bells.LastTouch})");
            p.UnequipItem(bSledge);
            yield return W(1.8f);
            Ac(Bells.Mine(p).Count == 1 && MinionReserve.Total > 1f && OwnerCooldowns.Remaining(p, "bell.call", 8f) > 0f,
                $"sceptre off: {Bells.Mine(p).Count} stands, reserve {MinionReserve.Total:0.#}, cooldown {OwnerCooldowns.Remaining(p, "bell.call", 8f):0.#}");
            foreach (CreatedTarget t in Bells.Mine(p))
            {
                // The reserve is dropped under the Bell's ZDO uid before the Bell is faded.
                MinionReserve.Drop(t.View.GetZDO().m_uid);
                CreatedTargets.Fade(t, false);
            }

            // stagger duration with and without +100%
            Character staggerBoar = Boars(p, 1, 3.2f, 1.4f)[0];
            Calm(new List<Character> { staggerBoar });
            Stout(staggerBoar, 100000f);
            yield return W(0.6f);

            float plain = 0f;
            float longer = 0f;
            for (int run = 0; run < 2; run++)
            {
                Rows(Row("{\"stat\":\"MaxEitrFlat\",\"form\":\"flat\",\"value\":300}"),
                    Row("{\"stat\":\"AilmentDurationPct\",\"form\":\"inc\",\"subject\":\"Staggering\",\"value\":" + (run == 0 ? "0" : "1") + "}"));
                yield return W(1.5f);

                HitData staggerHit = new HitData { m_hitType = HitData.HitType.PlayerHit };
                staggerHit.SetAttacker(p);
                // The very large stagger damage is there to force a stagger on each run.
                staggerBoar.AddStaggerDamage(1000000f, Vector3.forward, staggerHit);
                float staggerStart = Time.realtimeSinceStartup;
                float gone = -1f;
                // gone records the last frame the boar was seen staggering. The loop ends on the
                // first calm frame after that, or after 6 s.
                while (Time.realtimeSinceStartup - staggerStart < 6f)
                {
                    if (staggerBoar.IsStaggering())
                    {
                        gone = Time.realtimeSinceStartup;
                    }
                    else if (gone > 0f)
                    {
                        break;
                    }

                    yield return null;
                }

                if (run == 0)
                {
                    plain = gone - staggerStart;
                }
                else
                {
                    longer = gone - staggerStart;
                }
            }

            // Both runs must have staggered, and the boosted stagger must last more than 1.3 times
            // the plain one.
            Ac(plain >= 0f && longer > plain * 1.3f, $"stagger lasted {plain:0.##} s, with +100% {longer:0.##} s");

            // with the equipment module off the sceptre still calls the Bell
            if (Module.Enabled != null)
            {
                // The module's setting is saved and restored afterwards, and no rows are set while
                // it is off.
                bool wasOn = Module.Enabled.Value;
                Module.Enabled.Value = false;
                yield return W(0.5f);
                Rows();
                yield return Wield(p, bSledge);
                yield return W(0.6f);
                Ac(Bells.Taken(Progress.Current.Stats) && AltAttacks.MadeBy(bSledge.m_shared.m_secondaryAttack) == Bells.Provider,
                    "with the equipment module off the sceptre still calls the Bell");
                p.UnequipItem(bSledge);
                Module.Enabled.Value = wasOn;
                yield return W(0.5f);
            }

            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = false;
            }

            // -1 is set here, distinct from the 0 used during the step.
            CriticalHits.TestRelayChance = -1f;
            UnpinSkillRoll();
            Rows();
            OwnerCooldowns.Reset(p, "bell.call", false);
            p.GetInventory().RemoveItem(bSledge);
            foreach (Character b in boars)
            {
                // Unity's null check skips any boar that is already destroyed.
                if (b != null)
                {
                    ZNetScene.instance.Destroy(b.gameObject);
                }
            }

            if (staggerBoar != null)
            {
                ZNetScene.instance.Destroy(staggerBoar.gameObject);
            }

            // The summary reads OK only when acBad stayed zero, followed by what ErrStop returns.
            Line("  bell: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }
    }
}
