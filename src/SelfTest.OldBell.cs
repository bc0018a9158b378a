using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bells = PassiveTree.Compose.BellCaller;
using global::BepInEx;
using PassiveTree.Gear;
using UnityEngine;

namespace PassiveTree
{
    // The Mountain Bell: the call and its refusals, the ring wave, the eitr reserve, the end of its life and the stagger it builds.
    public static partial class SelfTest
    {
        /// <summary>
        /// Runs the Mountain Bell checks in order on one player; each stage depends on state left
        /// by the one before, so stages cannot be reordered freely. Results go through Ac and Line,
        /// and the final line reports the failure count and errors collected since ErrStart.
        /// </summary>
        static IEnumerator BellTest(Player p)
        {
            ErrStart();
            acBad = 0;
            // Pins the relay crit roll to never crit, so the first ring's packet is the plain
            // share and the later forced crit can be measured against it.
            CriticalHits.TestRelayChance = 0f;
            // The base path is worked out only once. With no output file it goes under the BepInEx
            // config folder; otherwise it is the output path without its extension.
            if (string.IsNullOrEmpty(ntBase))
                ntBase = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-newtry") : Path.Combine(Path.GetDirectoryName(Out), Path.GetFileNameWithoutExtension(Out));
            Clear(p);
            // A flat 300 max eitr gives the reserve checks a pool large enough that a share of it
            // is measurable.
            Rows(new Mod[] { Row("{\"stat\":\"MaxEitrFlat\",\"form\":\"flat\",\"value\":300}") });
            p.SetGodMode(true);
            PinSkillRoll();
            OwnerCooldowns.Reset(p, "bell.call", false);
            if (GameCamera.instance != null) GameCamera.instance.m_distance = 7f;
            if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
            // Any bells left from an earlier run would throw off the counts, the reserve and the
            // two-bell limit, so they are faded first.
            foreach (CreatedTarget old in Bells.Mine(p)) CreatedTargets.Fade(old, false);
            ItemDrop.ItemData sledge = Give(p, "PT_Unique_Sledge");
            List<string> probe = PassiveTree.UI.ItemTooltip.AffixProbe(sledge, null);
            List<string> rows = probe.Select(PassiveTree.UI.ItemTooltip.StripTags).ToList();
            Line("  rows: " + string.Join(" | ", rows));
            Ac(probe.Any(l => l.Contains("alternative attack is replaced by") && l.Contains("<link=\"mountain-bell\">")), "the row names the skill as a link");
            // The count of five rows is a fixed expectation for this item; a change to its affixes
            // changes this check.
            Ac(rows.Count == 5, string.Format("five rows on the item ({0})", rows.Count));
            Wiki.Term term = Wiki.Find("mountain-bell");
            Ac(term != null, "the term exists");
            if (term != null) Line("  term: " + term.Shown + ": " + Wiki.Article(term).Replace("\n", " / "));
            yield return Wield(p, sledge, 4f);
            yield return W(0.5f);

            StatSet stats = Progress.Current.Stats;
            Ac(Bells.Taken(stats) && object.ReferenceEquals(AltAttacks.MadeBy(sledge.m_shared.m_secondaryAttack), Bells.Provider), "worn, the alternative attack is the Bell's");
            p.m_eitr = p.GetMaxEitr();
            float maxEitr = p.GetMaxEitr();
            float share = stats.Get(Stat.ReserveShare, Subjects.Of(new Subject[] { Subject.Bell }).Require(Subject.Bell, Subject.None));
            Line(string.Format("  max eitr {0:0.#}, reserve share {1:0.##}", maxEitr, share));
            Vector3 spot = BellSpot(p, 7f);
            // Searches for a clear spot: eight directions, 45 degrees apart, at three distances.
            // tryAt / 8 is integer division, so tries 0-7 use 5 m, 8-15 use 8 m and 16-23 use 11
            // m. If nothing passes, the spot from BellSpot is kept.
            for (int tryAt = 0; tryAt < 24; tryAt++)
            {
                Vector3 dir = Quaternion.Euler(0f, tryAt * 45f, 0f) * Vector3.forward;
                Vector3 ground = Floor.Under(p.transform.position + dir * (5f + tryAt / 8 * 3f), 4f, 8f);
                Bells.Spot check = Bells.Evaluate(p, ground);
                if (check.Ok)
                {
                    spot = check.At;
                    // The player is turned toward the spot on the flat plane only, so the later
                    // call and swing aim at it.
                    Vector3 face = spot - p.transform.position;
                    face.y = 0f;
                    p.transform.rotation = Quaternion.LookRotation(face);
                    p.m_lookDir = face.normalized;
                    p.SetLookDir(face.normalized, 0f);
                    Line(string.Format("  clear spot found on try {0}", tryAt + 1));
                    break;
                }
            }
            yield return W(0.3f);

            // A collider on the piece layer is placed on the chosen spot so the call must be
            // refused as blocked, not for some other reason.
            GameObject wall = new GameObject("bell-test-wall");
            wall.layer = LayerMask.NameToLayer("piece");
            wall.transform.position = spot + Vector3.up * ArenaFlat;
            wall.AddComponent<BoxCollider>().size = new Vector3(2f, 2.4f, 2f);
            yield return W(0.3f);

            var refused = Bells.Refused;
            yield return CallBell(p, spot);
            // A refusal must leave no bell, no reserve and no cooldown; otherwise a blocked call
            // would still cost the player.
            Ac(Bells.Refused == refused + 1 && Bells.LastRefusal == Bells.Refusal.Blocked && Bells.Mine(p).Count == 0 && MinionReserve.Total < 0.01f && OwnerCooldowns.Remaining(p, "bell.call", 8f) <= 0f,
                string.Format("a blocked spot refuses: {0}, {1} bells, reserve {2:0.#}, cooldown {3:0.#}", Bells.LastRefusal, Bells.Mine(p).Count, MinionReserve.Total, OwnerCooldowns.Remaining(p, "bell.call", 8f)));
            Line("  spot check: " + Bells.LastTouch);
            foreach (CreatedTarget old in Bells.Mine(p)) CreatedTargets.Fade(old, false);
            UnityEngine.Object.Destroy(wall);
            yield return W(0.4f);

            // An owner id that belongs to no bell holds the LumShare of max eitr, so the call is
            // refused for eitr. It is released right after the call so the next stage starts with
            // a free pool.
            ZDOID stranger = new ZDOID(77L, 999u);
            MinionReserve.Hold(stranger, p.GetMaxEitr() * LumShare, 30f, true);
            refused = Bells.Refused;
            yield return CallBell(p, spot);
            MinionReserve.Drop(stranger);
            Ac(Bells.Refused == refused + 1 && Bells.LastRefusal == Bells.Refusal.Eitr && Bells.Mine(p).Count == 0 && OwnerCooldowns.Remaining(p, "bell.call", 8f) <= 0f,
                string.Format("too little eitr refuses: {0}, cooldown {1:0.#}", Bells.LastRefusal, OwnerCooldowns.Remaining(p, "bell.call", 8f)));

            // TestPoint fixes where the alternative attack places the bell and is cleared as soon
            // as the wait ends. The loop gives up after 2.5 s of real time.
            Bells.TestPoint = spot;
            float started = Time.realtimeSinceStartup;
            p.StartAttack(null, true);
            CreatedTarget bell = null;
            while (Time.realtimeSinceStartup - started < 2.5f && (bell = Bells.Mine(p).FirstOrDefault()) == null) yield return null;
            Bells.TestPoint = null;
            Ac(bell != null, "the alternative attack set a Bell up");
            // Every later stage needs a bell, so the test stops here and reports what it found so
            // far.
            if (bell == null)
            {
                if (EnvMan.instance != null) EnvMan.instance.m_debugTimeOfDay = false;
                CriticalHits.TestRelayChance = -1f;
                UnpinSkillRoll();
                Rows(Array.Empty<Mod>());
                Line("bell: " + acBad + " problem(s); errors: " + ErrStop());
                yield break;
            }
            // Eitr is refilled so the reserve taken by the call is measured from a full pool.
            p.m_eitr = p.GetMaxEitr();
            yield return W(0.28f);

            BellShot("fall");
            // Landed is read before the fall finishes, so the check proves the bell falls first
            // and does not appear already standing.
            bool landedEarly = Bells.Landed(bell);
            yield return W(0.55f);
            BellShot("land");
            yield return W(0.25f);
            BellShot("dust");
            yield return W(0.7f);
            BellShot("stand");
            Vector3 bellAt = bell.transform.position;
            Ac(!landedEarly && Bells.Landed(bell), string.Format("it falls first, then stands ({0})", bellAt));
            float reserve = MinionReserve.Total;
            float cooldown = OwnerCooldowns.Remaining(p, "bell.call", 8f);
            float left = Bells.Left(bell);
            // The reserve must equal max eitr times the share, within 1, and max eitr must drop by
            // that same amount. For example, a max of 400 with share 0.25 gives a reserve of 100
            // and a new max of 300.
            Ac(Mathf.Abs(reserve - maxEitr * share) < 1f && Mathf.Abs(p.GetMaxEitr() - (maxEitr - reserve)) < 1f, string.Format("reserve {0:0.#} (expected {1:0.#}), max eitr {2:0.#}", reserve, maxEitr * share, p.GetMaxEitr()));
            // The two windows allow for the roughly 2 s already spent since the call: cooldown in
            // (5, 8] and life in (15, 20].
            Ac(cooldown > 5f && cooldown <= 8f && left > 15f && left <= 20f, string.Format("cooldown {0:0.#} s, {1:0.#} s left", cooldown, left));
            Ac(p.GetSEMan().HaveStatusEffect("PassiveTree_MountainBell".GetStableHashCode()) && p.GetSEMan().HaveStatusEffect("PassiveTree_MountainBellCooldown".GetStableHashCode()), "timer and cooldown are on the status bar");
            refused = Bells.Refused;
            yield return CallBell(p, BellSpot(p, 4f));

            Ac(Bells.Refused == refused + 1 && Bells.LastRefusal == Bells.Refusal.Cooldown && Bells.Mine(p).Count == 1, string.Format("a second call in the cooldown refuses: {0}", Bells.LastRefusal));
            // Radius grows with the square root of the area factor. A factor of 2.25 gives 4 × 1.5
            // = 6 m.
            Ac(Mathf.Abs(bell.Radius - 4f * Mathf.Sqrt(Blasts.AreaFactor(stats, Subjects.Of(new Subject[] { Subject.Bell, Subject.Construct, Subject.Area })))) < 0.05f,
                string.Format("radius {0:0.##}: base 4 m by the square root of the area factor {1:0.##}", bell.Radius, Blasts.AreaFactor(stats, Subjects.Of(new Subject[] { Subject.Bell, Subject.Construct, Subject.Area }))));
            Vector3 away = bellAt - p.transform.position;
            away.y = 0f;
            away.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, away);
            // The player stands 2.4 m short of the bell on the line from the player, facing it, so
            // the swing can reach the bell.
            MoveTo(p, Floor.Under(bellAt - away * 2.4f, 2f, 4f) + Vector3.up * 0.1f);
            yield return W(0.3f);

            // Two boars stand 2.8 m to each side, inside the radius, and one stands 3 m past the
            // radius as the control for a wave that hits only inside its reach.
            var nearA = Boars(p, 1, 3.2f, 1.4f);
            nearA[0].transform.position = Floor.Under(bellAt + side * 2.8f, 2f, 4f);
            var nearB = Boars(p, 1, 3.2f, 1.4f);
            nearB[0].transform.position = Floor.Under(bellAt - side * 2.8f, 2f, 4f);
            var far = Boars(p, 1, 3.2f, 1.4f);
            far[0].transform.position = Floor.Under(bellAt + side * (bell.Radius + 3f), 2f, 4f);
            List<Character> boars = new List<Character> { nearA[0], nearB[0], far[0] };
            Calm(boars);
            foreach (Character boar in boars) Stout(boar, 3000f);
            bellWatch = nearB[0];
            // The boar stored in bellWatch gets less health than the others; bellStaggerPeak is
            // read later for the stagger check.
            Stout(nearB[0], 700f);
            yield return W(0.5f);

            var rings = Bells.Rings;
            var waveHits = Bells.WaveHits;
            var shown = BellFx.Shown;
            float hpA = nearA[0].GetHealth();
            float hpB = nearB[0].GetHealth();
            float hpFar = far[0].GetHealth();
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            Attack attack = weapon?.m_shared?.m_attack;
            Line(string.Format("  before the swing: {0:0.##} m from the Bell, weapon {1}, attack {2} range {3} animation {4}, eitr {5:0}, stamina {6:0}, in attack {7}",
                Vector3.Distance(p.transform.position, bellAt), weapon?.m_dropPrefab?.name, attack?.m_attackType, attack?.m_attackRange, attack?.m_attackAnimation, p.GetEitr(), p.GetStamina(), p.InAttack()));
            yield return SwingAt(p, bellAt, false);

            BellShot("ring");
            Line(string.Format("  after the swing: {0:0.##} m, in attack {1}, reach rings {2}, last strike: {3}", Vector3.Distance(p.transform.position, bellAt), p.InAttack(), Bells.ReachRings, Bells.LastStrike));
            float lostA = hpA - nearA[0].GetHealth();
            float lostB = hpB - nearB[0].GetHealth();
            float lostFar = hpFar - far[0].GetHealth();
            float waveShare = stats.Get(Stat.RelayShare, Subjects.Of(new Subject[] { Subject.Bell }).Require(Subject.Bell, Subject.None));
            Line(string.Format("  relay crit chance {0:0.###}, the roll pinned to no crit", CriticalHits.LastRelayChance));
            Line(string.Format("  ring: packet {0:0.#} of source {1:0.#} (share {2:0.##}); near boars lost {3:0.#}, {4:0.#}; far boar lost {5:0.#}; stagger peak {6:0.####}; rings {7}, wave hits {8}, shown {9}",
                Bells.LastPacket, Bells.LastSource, waveShare, lostA, lostB, lostFar, bellStaggerPeak, Bells.Rings - rings, Bells.WaveHits - waveHits, BellFx.Shown - shown));
            // The counters are read as differences from the values taken just before the swing, so
            // earlier stages do not affect these checks.
            Ac(Bells.Rings == rings + 1 && Bells.WaveHits == waveHits + 2 && BellFx.Shown == shown + 1, "one swing: one ring, one blow to each enemy in reach, none past it");
            Ac(lostA > 0f && lostB > 0f && lostFar <= 0f, "the wave hurts inside its radius only");
            Ac(Mathf.Abs(Bells.LastPacket / Mathf.Max(0.01f, Bells.LastSource) - waveShare) < LumClipMax, string.Format("the packet is the rolled share of the hit: {0:0.###} of {1:0.##}", Bells.LastPacket / Mathf.Max(0.01f, Bells.LastSource), waveShare));
            // The boar that lost less is taken as the one the wave alone hit, since the swing
            // itself may also have struck the other.
            Character waveOnly = lostA < lostB ? nearA[0] : nearB[0];
            float waveLoss = Mathf.Min(lostA, lostB);
            // The 5% margin allows the wave loss to be up to the packet; the enemy's defence can
            // only lower it.
            Ac(waveLoss > 0f && waveLoss <= Bells.LastPacket * 1.05f, string.Format("the wave alone: {0:0.#} of a packet of {1:0.#} before the enemy's defence", waveLoss, Bells.LastPacket));
            Ac(bellStaggerPeak > 0f, string.Format("stagger build-up reached the enemy ({0:0.####})", bellStaggerPeak));
            float ignite = AilmentGauges.Level(waveOnly, AilmentGauges.Kind.Ignite);
            float shock = AilmentGauges.Level(waveOnly, AilmentGauges.Kind.Shock);
            Line(string.Format("  gauges on the boar only the wave hit: ignite {0:0.####}, shock {1:0.####}", ignite, shock));
            Ac(ignite > 0f || shock > 0f, "the Smite's elements built ailments through the wave");
            hpA = nearA[0].GetHealth();
            hpB = nearB[0].GetHealth();
            float packet = Bells.LastPacket;
            // Forcing the relay crit must raise the packet by more than 30% over the
            // pinned-no-crit packet. The roll is reset to no crit right after this swing.
            CriticalHits.TestRelayChance = 1f;
            yield return SwingAt(p, bellAt, false);

            CriticalHits.TestRelayChance = 0f;
            lostA = hpA - nearA[0].GetHealth();
            lostB = hpB - nearB[0].GetHealth();
            Ac(Bells.LastPacket > packet * 1.3f && lostA > 0f && lostB > 0f, string.Format("a crit of the blow is passed on once: packet {0:0.#} after {1:0.#}, lost {2:0.#} and {3:0.#}", Bells.LastPacket, packet, lostA, lostB));
            // +100% area damage is added for one swing. The share must rise, but by less than 1.9
            // times, because the bonus should not apply again to the part of the hit that already
            // had it.
            Rows(new Mod[] { Row("{\"stat\":\"MaxEitrFlat\",\"form\":\"flat\",\"value\":300}"), Row("{\"stat\":\"DamagePct\",\"form\":\"inc\",\"subject\":\"Area\",\"value\":1}") });
            yield return W(0.3f);
            yield return SwingAt(p, bellAt, false);

            float areaShare = Bells.LastPacket / Mathf.Max(0.01f, Bells.LastSource);
            Ac(areaShare > waveShare * 1.01f && areaShare < waveShare * 1.9f, string.Format("with +100% area damage the packet is {0:0.###} of the hit (share {1:0.##}): more than the share, and not the whole bonus on top of the part that had it", areaShare, waveShare));
            Rows(new Mod[] { Row("{\"stat\":\"MaxEitrFlat\",\"form\":\"flat\",\"value\":300}") });
            yield return W(0.3f);

            rings = Bells.Rings;
            // Durability is read from the ZDO health so that wear from the three hits below shows
            // up.
            float durability = bell.View.GetZDO().GetFloat(ZDOVars.s_health, -1f);
            HitData enemyBlow = new HitData { m_hitType = HitData.HitType.EnemyHit, m_point = bellAt };
            enemyBlow.m_damage.m_blunt = 50f;
            enemyBlow.SetAttacker(nearA[0]);
            bell.Body.Damage(enemyBlow);
            HitData echo = new HitData { m_hitType = HitData.HitType.PlayerHit, m_point = bellAt };
            echo.m_damage.m_fire = 50f;
            Combat.Echo.Mark(echo);
            echo.SetAttacker(p);
            bell.Body.Damage(echo);
            CreatedTargets.HitArea(p, bellAt, 3f, HitTag.Aftershock);
            yield return W(0.4f);

            float durabilityAfter = bell.View.GetZDO().GetFloat(ZDOVars.s_health, -1f);
            // Up to 5% of max durability may be lost; the check is mainly that none of these hits
            // rings the bell.
            Ac(Bells.Rings == rings && durabilityAfter >= durability - bell.View.GetZDO().GetFloat("pt.ct.max", 100f) * 0.05f,
                string.Format("an enemy's blow, a marked secondary hit and an aftershock do not ring it or wear it down (rings {0}, durability {1:0.#} -> {2:0.#})", Bells.Rings - rings, durability, durabilityAfter));
            // A Limit row of 1 on Bell must raise the limit to 2. The stats are read again because
            // the rows changed.
            Rows(new Mod[] { Row("{\"stat\":\"MaxEitrFlat\",\"form\":\"flat\",\"value\":300}"), Row("{\"stat\":\"Limit\",\"form\":\"flat\",\"subject\":\"Bell\",\"value\":1}") });
            yield return W(0.3f);

            stats = Progress.Current.Stats;
            Ac(CreatedTargets.Limit(CreatedKind.Bell, p) == 2, string.Format("limit with a row: {0}", CreatedTargets.Limit(CreatedKind.Bell, p)));
            OwnerCooldowns.Reset(p, "bell.call", false);
            // The second bell stands inside the first one's radius, so the next swing tests that a
            // wave does not ring a neighbouring bell.
            Vector3 second = FreeSpot(p, bellAt, Floor.Under(bellAt + side * (bell.Radius * 0.7f) + away * 1.5f, 3f, 6f));
            yield return CallBell(p, second);
            yield return W(1f);

            var bells = Bells.Mine(p);
            float twoReserve = MinionReserve.Total;
            Ac(bells.Count == 2 && Mathf.Abs(twoReserve - 2f * reserve) < 2f, string.Format("two Bells reserve {0:0.#} (expected {1:0.#})", twoReserve, 2f * reserve));
            rings = Bells.Rings;
            shown = BellFx.Shown;
            yield return SwingAt(p, bellAt, false);

            Ac(Bells.Rings == rings + 1 && BellFx.Shown == shown + 1, string.Format("a wave never rings another Bell: rings {0}, shown {1}", Bells.Rings - rings, BellFx.Shown - shown));
            OwnerCooldowns.Reset(p, "bell.call", false);
            Vector3 third = FreeSpot(p, p.transform.position, Floor.Under(p.transform.position - away * 6f, 3f, 6f));
            CreatedTarget oldest = bells[0];
            var refusedBefore = Bells.Refused;
            Bells.TestPoint = third;
            started = Time.realtimeSinceStartup;
            float reservePeak = 0f;
            p.StartAttack(null, true);
            // Over the 2.2 s after the third call, the reserve is sampled each frame; while the
            // oldest bell gives way, the total must never go above what two bells hold.
            while (Time.realtimeSinceStartup - started < 2.2f)
            {
                reservePeak = Mathf.Max(reservePeak, MinionReserve.Total);
                yield return null;
            }
            Bells.TestPoint = null;
            Line(string.Format("  third call: refused {0} ({1}), {2}", Bells.Refused - refusedBefore, Bells.LastRefusal, Bells.LastTouch));
            Line(string.Format("  oldest gone {0}, bells {1}, in attack {2}, aiming {3}", oldest == null, Bells.Mine(p).Count, p.InAttack(), Bells.Aiming));
            Ac(oldest == null && Bells.Mine(p).Count == 2 && reservePeak <= twoReserve + 1f, string.Format("the oldest gave way: reserve at most {0:0.#} while it did ({1:0.#} before)", reservePeak, twoReserve));
            CreatedTarget standing = Bells.Mine(p)[0];
            Vector3 standingAt = standing.transform.position;
            // A thrown spear is swapped in for the sledge, so the bell must stay, keep its
            // reserve, and still ring from a hit not made with the sceptre.
            ItemDrop.ItemData spear = Give(p, "SpearBronze");
            yield return Wield(p, spear, 4f);
            yield return W(0.8f);

            MoveTo(p, Floor.Under(standingAt - away * 6f, 2f, 4f) + Vector3.up * 0.1f);
            yield return W(0.3f);

            rings = Bells.Rings;
            // Aims at 1.6 m above the bell's base from the eye point, so the throw arcs into its
            // body.
            Vector3 aim = standing.transform.position + Vector3.up * 1.6f - p.GetEyePoint();
            p.transform.rotation = Quaternion.LookRotation(new Vector3(aim.x, 0f, aim.z));
            p.m_lookDir = aim.normalized;
            p.SetLookDir(aim.normalized, 0f);
            yield return W(0.2f);

            float heldReserve = MinionReserve.Total;
            Ac(!Bells.Taken(Progress.Current.Stats) && standing != null && Bells.Mine(p).Count == 2 && Mathf.Abs(heldReserve - twoReserve) < 2f, string.Format("sceptre off: {0} Bells stand, reserve {1:0.#} held", Bells.Mine(p).Count, heldReserve));
            p.StartAttack(null, true);
            yield return W(2f);

            Ac(Bells.Rings == rings + 1, string.Format("a thrown spear rings it with no sceptre in hand ({0})", Bells.Rings - rings));
            p.UnequipItem(spear, true);
            p.GetInventory().RemoveItem(spear);
            yield return Wield(p, sledge, 4f);
            yield return W(0.4f);

            Rows(new Mod[] { Row("{\"stat\":\"MaxEitrFlat\",\"form\":\"flat\",\"value\":300}") });
            yield return W(0.3f);

            var ending = Bells.Mine(p);
            var expired = CreatedTargets.Expired;
            float heldBefore = MinionReserve.Total;
            foreach (CreatedTarget b in ending)
            {
                ZDO zdo = b.View.GetZDO();
                // Lifetime is set to end 3.5 s from now, and health is cut in proportion to the
                // remaining life, so the bells expire in the test window and the warning stage can
                // be captured.
                float life = (float)(ZNet.instance.GetTimeSeconds() - b.Born) + 3.5f;
                zdo.Set("pt.ct.life", life);
                zdo.Set(ZDOVars.s_health, zdo.GetFloat("pt.ct.max", 100f) * 3.5f / life);
            }
            yield return W(ArenaFlat);
            BellShot("warning");
            yield return W(3.6f);

            Ac(Bells.Mine(p).Count == 0 && CreatedTargets.Expired == expired + ending.Count, string.Format("life over: {0} left, {1} expired", Bells.Mine(p).Count, CreatedTargets.Expired - expired));
            yield return W(1.6f);

            // The extra 1.6 s wait lets the reserve be handed back before max eitr is compared
            // with its value at the start.
            Ac(MinionReserve.Total < 0.5f && p.GetMaxEitr() >= maxEitr - 1f, string.Format("reserve given back: {0:0.#} held, max eitr {1:0.#} (held {2:0.#} before)", MinionReserve.Total, p.GetMaxEitr(), heldBefore));
            OwnerCooldowns.Reset(p, "bell.call", false);
            yield return CallBell(p, FreeSpot(p, p.transform.position, BellSpot(p, 6f)));
            yield return W(1f);

            Ac(Bells.Mine(p).Count == 1, string.Format("a new Bell stands (refused {0}, weapon {1}, its attack {2}, in attack {3}, {4})",
                Bells.LastRefusal, p.GetCurrentWeapon()?.m_dropPrefab?.name, AltAttacks.NameOf(p.GetCurrentWeapon()?.m_shared?.m_secondaryAttack), p.InAttack(), Bells.LastTouch));
            p.UnequipItem(sledge, true);
            yield return W(1.8f);

            // Unequipping the sceptre must not remove a standing bell, release its reserve, or
            // clear the cooldown.
            Ac(Bells.Mine(p).Count == 1 && MinionReserve.Total > 1f && OwnerCooldowns.Remaining(p, "bell.call", 8f) > 0f,
                string.Format("sceptre off: {0} stands, reserve {1:0.#}, cooldown {2:0.#}", Bells.Mine(p).Count, MinionReserve.Total, OwnerCooldowns.Remaining(p, "bell.call", 8f)));
            // Reserve is dropped by hand for each bell before fading, so the stagger rounds run
            // with no bell and no reserve.
            foreach (CreatedTarget b in Bells.Mine(p))
            {
                MinionReserve.Drop(b.View.GetZDO().m_uid);
                CreatedTargets.Fade(b, false);
            }
            Character staggerBoar = Boars(p, 1, 3.2f, 1.4f)[0];
            Calm(new List<Character> { staggerBoar });
            Stout(staggerBoar, 100000f);
            yield return W(0.6f);

            float plainStagger = 0f, longStagger = 0f;
            // Round 0 adds 0% stagger duration and round 1 adds +100%. Each round measures the
            // time from the push until the boar stops staggering, with a 6 s cap. A round in which
            // the boar never staggers stores about -1.
            for (int round = 0; round < 2; round++)
            {
                Rows(new Mod[] { Row("{\"stat\":\"MaxEitrFlat\",\"form\":\"flat\",\"value\":300}"), Row("{\"stat\":\"AilmentDurationPct\",\"form\":\"inc\",\"subject\":\"Staggering\",\"value\":" + (round == 0 ? "0" : "1") + "}") });
                yield return W(1.5f);
                HitData push = new HitData { m_hitType = HitData.HitType.PlayerHit };
                push.SetAttacker(p);
                staggerBoar.AddStaggerDamage(1e+06f, Vector3.forward, push);
                float from = Time.realtimeSinceStartup;
                float lastSeen = -1f;
                while (Time.realtimeSinceStartup - from < 6f)
                {
                    if (staggerBoar.IsStaggering()) lastSeen = Time.realtimeSinceStartup;
                    else if (lastSeen > 0f) break;
                    yield return null;
                }
                if (round == 0) plainStagger = lastSeen > 0f ? lastSeen - from : -1f;
                else longStagger = lastSeen > 0f ? lastSeen - from : -1f;
            }
            Ac(plainStagger > 0f && longStagger > plainStagger * 1.3f, string.Format("stagger lasted {0:0.##} s, with +100% {1:0.##} s", plainStagger, longStagger));

            // With the equipment module turned off and no rows, the sledge must still provide the
            // bell attack. The setting is put back as it was.
            if (PassiveTree.Gear.Module.Enabled != null)
            {
                bool moduleWas = PassiveTree.Gear.Module.Enabled.Value;
                PassiveTree.Gear.Module.Enabled.Value = false;
                yield return W(0.5f);
                Rows(Array.Empty<Mod>());
                yield return Wield(p, sledge, 4f);
                yield return W(0.6f);
                Ac(Bells.Taken(Progress.Current.Stats) && object.ReferenceEquals(AltAttacks.MadeBy(sledge.m_shared.m_secondaryAttack), Bells.Provider), "with the equipment module off the sceptre still calls the Bell");
                p.UnequipItem(sledge, true);
                PassiveTree.Gear.Module.Enabled.Value = moduleWas;
                yield return W(0.5f);
            }

            if (EnvMan.instance != null) EnvMan.instance.m_debugTimeOfDay = false;
            // Setting -1 releases the relay crit pin that was set to 0 or 1 during the test.
            CriticalHits.TestRelayChance = -1f;
            UnpinSkillRoll();
            Rows(Array.Empty<Mod>());
            OwnerCooldowns.Reset(p, "bell.call", false);
            p.GetInventory().RemoveItem(sledge);
            foreach (Character boar in boars)
            {
                if (boar != null) ZNetScene.instance.Destroy(boar.gameObject);
            }
            if (staggerBoar != null) ZNetScene.instance.Destroy(staggerBoar.gameObject);
            Line("  bell: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }
    }
}
