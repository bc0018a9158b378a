/*
 * Runs the siege class's self-test as one coroutine made of sections. Each section grants a full
 * set of passive rows through Rows, places fresh ballistas with scene.Set, and then compares
 * static counters on SiegeMaster and SiegeHead against values read just before the action. It also
 * reads values from the ballista's Snapshot or its ZDO and reports each result through
 * scene.Check. Rows are always granted before a placement, because the checks read values captured
 * at set-up. Each section ends with scene.Down before the next one begins. A try/finally destroys
 * every spawned object and puts the gate, rows, infusion, skill roll and pack records back, even
 * if a step throws.
 */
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
        // The siege staff's promised effects checked one by one in the world, with dummies
        // and a snapshot after every step.
        private static System.Collections.IEnumerator SiegeStep(Player p)
        {
            // The scene object holds the state every section shares: the player, the two facing
            // vectors, the list of spawned objects that the finally block destroys, the prefab's
            // Piece and the problem count printed at the end.
            var scene = new SiegeScene();
            scene.p = p;
            // ErrStart pairs with ErrStop on the last line, whose result is printed as the errors
            // line of the summary.
            SelfTest.ErrStart();
            // bad starts at zero so the closing line reports only this run: OK while it stays
            // zero, otherwise the count of problems.
            scene.bad = 0;
            GemGrants.RowsAlone = true;
            // The gate is looked up by the ascendancy id, and its prior state is kept in gateWas.
            // Both the early exit and the finally block can then put it back as it was instead of
            // leaving it open.
            var gate = Subclasses.GateOf(Subclasses.Find("asc-ballista-master"));
            var gateWas = Link.Allowed(gate);
            Link.Allow(gate, true);
            // PinSkillRoll is undone by UnpinSkillRoll on both ways out, the early yield break and
            // the finally block, so any new exit path added after this point must call it too.
            SelfTest.PinSkillRoll();

            // Forces midday and clear weather when the environment manager exists; only the debug
            // time flag is switched off again in the finally block.
            EnvMan env = EnvMan.instance;
            if (env != null)
            {
                env.m_debugTimeOfDay = true;
                env.m_debugTime = 0.5f;
                env.SetForceEnvironment("Clear");
            }
            Vector3 fwd = SelfTest.RcOpen(p, 25f);
            // Vector3.Cross(Vector3.up, fwd) gives a horizontal vector at right angles to fwd,
            // pointing right in Unity's left-handed frame: for fwd (0,0,1) it is (1,0,0). Every
            // placement below is an offset along these two axes from the player.
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            scene.fwd = fwd;
            scene.right = right;
            scene.made = new List<GameObject>();
            // Clear and an empty Rows call start from a player with no granted rows, and every
            // later Rows call names the whole set to grant.
            SelfTest.Clear(p);
            SelfTest.Rows();
            // Each armour piece is equipped only when GiveRaw returned an item; a missing one is
            // skipped without failing the run.
            foreach (string id in new[] { "HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "CapeLinen" })
            {
                var piece = SelfTest.GiveRaw(p, id);
                if (piece != null) p.EquipItem(piece, false);
            }
            // The crossbow goes onto the hotbar. Its max durability is read later as the basis the
            // ballista's durability is checked against.
            ItemDrop.ItemData crossbow = SelfTest.GiveRaw(p, "CrossbowArbalest");
            SelfTest.OnHotbar(p, crossbow);
            // Adds 400 iron bolts and equips them as the active ammunition. The head-mounted
            // section later counts this stack to measure bolts paid, removes it, and then adds 50
            // back.
            ItemDrop.ItemData bolt = p.GetInventory().AddItem("BoltIron",
                400, 1, 0, 0L, "", false, false);
            if (bolt != null) p.EquipItem(bolt);
            // Logs the active bolt id, the stack count (0 when AddItem returned null) and whether
            // the crossbow landed in inventory row 0, the hotbar row.
            SelfTest.Line(string.Format(
                "  active bolts {0} ({1}), crossbow on the hotbar {2}",
                Ballista.BoltId(Ballista.ActiveBolt(p)),
                bolt == null ? 0 : p.GetInventory().CountItems(bolt.m_shared.m_name),
                crossbow?.m_gridPos.y == 0));
            // The siege hammer is wielded. The line after the pause reports whether its build
            // table lists the ballista prefab.
            ItemDrop.ItemData hammer = SelfTest.GiveRaw(p, "PT_SiegeHammer");
            yield return SelfTest.Wield(p, hammer, 4f);

            yield return SelfTest.W(ArenaBumpsMax);

            GameObject prefab = Ballista.PiecePrefab;
            // made0 is the Piece on the ballista prefab, or null when the prefab or its Piece is
            // missing. scene.piece keeps it so Field Forge can read its resource list.
            Piece made0 = prefab == null ? null : prefab.GetComponent<Piece>();
            scene.piece = made0;
            SelfTest.Line(string.Format(
                "  gate {0} open {1}, class playable {2}, siege hammer {3}, table has the ballista {4}",
                gate,
                Link.Allowed(gate),
                ClassTrees.Playable("asc-ballista-master"),
                hammer != null,
                hammer?.m_shared?.m_buildPieces?.m_pieces?.Contains(Ballista.PiecePrefab)));
            // Without the piece nothing can be placed, so the run ends here. The try block has not
            // been entered, so its finally cannot restore the gate, the skill roll or the time and
            // weather; they are put back by hand, and the error capture stopped, before yield break.
            if (made0 == null)
            {
                SelfTest.Line("  ! no PT_Ballista");
                Link.Allow(gate, gateWas);
                SelfTest.UnpinSkillRoll();
                if (env != null) { env.m_debugTimeOfDay = false; env.SetForceEnvironment(""); }
                SelfTest.Line("  errors: " + SelfTest.ErrStop());
                yield break;
            }

            // crossMax is the crossbow's max durability, or the prefab's WearNTear health when no
            // crossbow was given. The durability check later expects MaxHealth of crossMax × 1.5
            // under +50% durability: a 200 durability crossbow gives 300.
            float crossMax = crossbow == null
                ? made0.GetComponent<WearNTear>().m_health
                : crossbow.GetMaxDurability();
            // row adds a flat 8 to the ballista limit. It is passed in nearly every Rows call
            // below because each call lists the whole set of rows to keep.
            Mod row = new Mod(Stat.Limit, 8) { Form = Form.Flat, Overs = new[] { Subject.Ballista } };
            // Everything from here runs inside try, so the finally block still removes spawned
            // objects and resets rows, infusion, gate and skill roll if a step throws.
            try
            {
                SelfTest.Rows(row);
                yield return SelfTest.W(0.2f);

                // Set-up through the shared system: the class's own hook, the assembly time and the shot delay.
                int placed0 = SiegeMaster.Placed;
                BallistaPiece ballista = scene.Set(p.transform.position + fwd * 5f, false);
                float calc = SiegeMaster.LastReady;
                // spin and calc are kept as the baseline for the +50% speed step that follows.
                float spin = ballista.Snapshot.TurnRate;
                long next = SelfTest.Zdo(ballista).GetLong("pt_bal_next", 0L);
                scene.Check(SiegeMaster.Placed == placed0 + 1
                            && SelfTest.Near(calc, Tunables.Of("siege.assemble-seconds"), 0.03f)
                            && next > SiegeMaster.NowMs + 1000L,
                    string.Format(
                        "set-up through the shared system: class hook ran {0}, assembly {1:0.00} s, "
                                + "first shot in {2:0.0} s (expected 1, {3:0.00}, >1)",
                        SiegeMaster.Placed - placed0, calc,
                        (next - SiegeMaster.NowMs) / 1000f,
                        Tunables.Of("siege.assemble-seconds")));
                yield return SelfTest.W(0.8f);
                yield return scene.Image(ballista, ballista.transform.position + Vector3.up,
                    "assembling", 0.1f);
                // CheckCue runs after the yielded Image and the pause, so the placement cue has
                // had time to play before it is looked for.
                scene.CheckCue("set-up", SiegeFx.Cue.Placed);
                SelfTest.Describe(ballista);
                yield return scene.Down();

                // +50% increased work and aim speed must divide assembly time by 1.5 and multiply
                // turn rate by 1.5. For example, a 3 s assembly becomes 2 s and a turn rate of 90
                // becomes 135, both read from a fresh set-up made after the rows changed.
                SelfTest.Rows(row,
                    SelfTest.ModOf(Stat.WorkSpeedPct, 0.5f, Form.Inc),
                    SelfTest.ModOf(Stat.AimSpeedPct, 0.5f, Form.Inc));
                yield return SelfTest.W(0.2f);
                ballista = scene.Set(p.transform.position + fwd * 5f, false);
                scene.Check(SelfTest.Near(SiegeMaster.LastReady, calc / 1.5f, 0.03f)
                            && SelfTest.Near(ballista.Snapshot.TurnRate, spin * 1.5f, 0.03f),
                    string.Format(
                        "+50% placement / aim speed: assembly {0:0.00} -> {1:0.00} s, " +
                        "turn rate {2:0} -> {3:0} (expected /1.5, ×1.5)",
                        calc, SiegeMaster.LastReady,
                        spin, ballista.Snapshot.TurnRate));
                yield return scene.Down();

                // Master's Hand: the crossbow damage bonus passed on to the ballista.
                Mod draught = new Mod(Stat.DamagePct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } };
                Mod relay = new Mod(Stat.ModifierTransferPct, 0.35f)
                {
                    Form = Form.Flat, Overs = new[] { Subject.Ballista, Subject.DamageBonuses }
                };
                float buildRow = Tunables.Of("ballista.inherit-damage");
                SelfTest.Rows(row, draught);
                yield return SelfTest.W(0.2f);
                BallistaPiece plain = scene.Set(p.transform.position + fwd * 5f, true);
                float plainFactor = plain.Snapshot.Factor[8];
                yield return scene.Down();
                SelfTest.Rows(row, draught, relay);
                yield return SelfTest.W(0.2f);
                BallistaPiece hands = scene.Set(p.transform.position + fwd * 5f, true);
                float handsFactor = hands.Snapshot.Factor[8];
                // The inherited factor is 1 plus share times bonus, read from slot 8 of Factor on
                // two separate set-ups. With a share of 0.5 the plain ballista gets 1 + 0.5 × 0.5
                // = 1.25, and with the notable 1 + 0.85 × 0.5 = 1.425.
                scene.Check(SelfTest.Near(plainFactor, 1f + buildRow * 0.5f, 0.03f)
                            && SelfTest.Near(handsFactor, 1f + (buildRow + 0.35f) * 0.5f, 0.03f),
                    string.Format(
                        "Master's Hand: inherited +50% crossbow damage {0:0.000} -> {1:0.000} with the notable "
                                + "(expected {2:0.000}, {3:0.000})",
                        plainFactor, handsFactor,
                        1f + buildRow * 0.5f,
                        1f + (buildRow + 0.35f) * 0.5f));
                yield return scene.Image(hands, hands.transform.position + Vector3.up, "masters-hand", 0.1f);
                yield return scene.Down();

                // Ratchet Teeth: the crossbow fire rate bonus passed on to the ballista.
                Mod refire = new Mod(Stat.FireRatePct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } };
                Mod rateRelay = new Mod(Stat.ModifierTransferPct, 0.35f)
                {
                    Form = Form.Flat, Overs = new[] { Subject.Ballista, Subject.AttackSpeedBonuses }
                };
                SelfTest.Rows(row, refire);
                yield return SelfTest.W(0.2f);
                BallistaPiece plainRate = scene.Set(p.transform.position + fwd * 5f, true);
                float plainInterval = plainRate.Snapshot.Interval;
                yield return scene.Down();
                SelfTest.Rows(row, refire, rateRelay);
                yield return SelfTest.W(0.2f);
                BallistaPiece ratchet = scene.Set(p.transform.position + fwd * 5f, true);
                float ratchetInterval = ratchet.Snapshot.Interval;
                yield return scene.Down();
                float rateGrade = Tunables.Of("ballista.inherit-firerate");
                // Interval is the inverse of rate, so plain over notable interval equals the ratio
                // of the two rate multipliers. With a grade of 0.5: (1 + 0.85 × 0.5) / (1 + 0.25)
                // = 1.425 / 1.25 = 1.14, so a 1.14 s interval drops to 1.00 s.
                float ratio = (1f + (rateGrade + 0.35f) * 0.5f) / (1f + rateGrade * 0.5f);
                scene.Check(ratchetInterval < plainInterval
                            && SelfTest.Near(plainInterval / ratchetInterval, ratio, 0.03f),
                    string.Format(
                        "Ratchet Teeth: interval {0:0.000} -> {1:0.000} s (expected the ratio {2:0.000})",
                        plainInterval, ratchetInterval, ratio));

                // Thrifty Armourer: a quarter of the shot bolts back.
                SelfTest.Rows(row, SelfTest.ModOf(Stat.RefundChance, 0.25f, Form.Flat));
                yield return SelfTest.W(0.2f);
                BallistaPiece thrifty = scene.Set(p.transform.position + fwd * 5f, true);
                scene.Check(SelfTest.Near(thrifty.Snapshot.Save, 0.25f, 0.03f),
                    string.Format("Thrifty Armourer: bolt save in the snapshot {0:P0} (expected 25%)",
                        thrifty.Snapshot.Save));
                yield return scene.Down();
                // Rows with nothing removes row as well, so the limit below is measured from the
                // base before the single Siege Train row is added.
                SelfTest.Rows();
                yield return SelfTest.W(0.2f);

                // The limit: set by passive rows. The Siege Train row adds one more.
                int before = Ballista.Limit(Progress.Current?.Stats);
                SelfTest.Rows(new Mod(Stat.Limit, 1) { Form = Form.Flat, Overs = new[] { Subject.Ballista } });
                yield return SelfTest.W(0.2f);
                scene.Check(Ballista.Limit(Progress.Current?.Stats) == before + 1,
                    string.Format("Siege Train: ballista limit {0} -> {1} (expected +1)",
                        before, Ballista.Limit(Progress.Current?.Stats)));

                // Siege Order. The marked one is plain to see; a mark gone out puts back what was
                // there; without the notable a hit marks nothing.
                SelfTest.Rows(row, SelfTest.Notable(Stat.SiegeOrder));
                yield return SelfTest.W(0.2f);
                // The nearer dummy stands 5 m ahead, the marked one 9 m ahead and 1.5 m right, and
                // the ballista 1.5 m right of the player. Its pick before the mark is logged as
                // first. After the marked dummy is despawned, it must return to the nearer one.
                Character nearer = scene.Dummy(p.transform.position + fwd * 5f);
                Character marked = scene.Dummy(p.transform.position + fwd * 9f + right * 1.5f);
                ballista = scene.Set(p.transform.position + right * 1.5f, true);
                yield return SelfTest.W(2.5f);
                Character first = ballista.Turret.m_target;
                int markCount = SiegeMaster.Marks;
                scene.Mark(marked);
                // Polls every 0.1 s and stops after 4 s or as soon as the turret targets the
                // marked dummy; the check after it still fails if the switch never came.
                float waited = 0f;
                while (waited < 4f && ballista.Turret.m_target != marked)
                {
                    yield return SelfTest.W(0.1f);
                    waited += 0.1f;
                }
                yield return SelfTest.W(0.5f);
                // Marks must rise by exactly one, the turret must hold the marked dummy and its
                // ring must show. Why adds the ballista's own account of the target to the logged
                // line.
                scene.Check(SiegeMaster.Marks == markCount + 1
                            && ballista.Turret.m_target == marked
                            && SiegeFx.RingOn(marked),
                    string.Format(
                        "Siege Order: mark {0}, target before {1}, now the marked one {2}, ring {3} " +
                        "(expected 1, True, True); ballista: {4}",
                        SiegeMaster.Marks - markCount,
                        first?.m_name ?? AgNone,
                        ballista.Turret.m_target == marked,
                        SiegeFx.RingOn(marked),
                        SiegeMaster.Why(ballista, marked)));
                yield return scene.Image(ballista, marked.GetCenterPoint(), "siege-order", 0.05f);
                scene.CheckCue("Siege Order", SiegeFx.Cue.Mark);
                // Despawning the marked dummy leaves only the nearer one, and after 2.5 s the
                // turret must have turned back to it by itself.
                SelfTest.Despawn(marked);
                yield return SelfTest.W(2.5f);
                scene.Check(ballista.Turret.m_target == nearer,
                    "the mark gone: back to its own choice ("
                    + (ballista.Turret.m_target?.m_name ?? AgNone)
                    + ", expected the nearer Greyling); ballista: "
                    + SiegeMaster.Why(ballista, nearer));
                // With row alone, marking the second dummy must leave the mark counter where it
                // was.
                SelfTest.Rows(row);
                yield return SelfTest.W(0.2f);
                Character second = scene.Dummy(p.transform.position + fwd * 8f - right * 2f);
                markCount = SiegeMaster.Marks;
                scene.Mark(second);
                yield return SelfTest.W(ArenaBumpsMax);
                scene.Check(SiegeMaster.Marks == markCount,
                    string.Format(
                        "without the notable a crossbow hit marks nothing ({0}, expected 0)",
                        SiegeMaster.Marks - markCount));
                SelfTest.Despawn(nearer);
                SelfTest.Despawn(second);
                yield return scene.Down();

                // Siege Thunder: a mark calls a salvo from every ballista, the shots spaced apart.
                SelfTest.Rows(row, SelfTest.Notable(Stat.SiegeOrder), SelfTest.Notable(Stat.SiegeSalvo));
                yield return SelfTest.W(0.2f);
                Character dummy = scene.Dummy(p.transform.position + fwd * 8.5f);
                // Three ballistas stand 2 m right, 2 m left and 4.5 m right, and all are pointed
                // at the dummy 8.5 m ahead before the mark.
                BallistaPiece[] guns =
                {
                    scene.Set(p.transform.position + right * 2f, true),
                    scene.Set(p.transform.position - right * 2f, true),
                    scene.Set(p.transform.position + right * 4.5f, true)
                };
                SelfTest.PointAt(dummy, guns);
                yield return SelfTest.W(2f);
                // Counters, the start time and the dummy's health are taken just before
                // scene.Mark; t0 filters ShotTimes down to shots fired after the mark.
                int hitsFrom = SiegeMaster.SalvoHits;
                int salvoFrom = SiegeMaster.Salvos;
                float t0 = Time.time;
                float hurt = dummy.GetHealth();
                scene.Mark(dummy);
                yield return SelfTest.W(3.5f);
                // The salvo must take more than 20 health off the marked dummy within 3.5 s.
                scene.Check(dummy.GetHealth() < hurt - 20f,
                    $"ballista bolts land: the marked Greyling {hurt:0} -> {dummy.GetHealth():0} (expected the salvo's damage)");
                foreach (var g in guns)
                {
                    SelfTest.Line("    ballista: " + SiegeMaster.Why(g, dummy));
                }

                // Takes the first three shot times at or after t0, in order; their gaps are both
                // printed and tested.
                List<float> firedAt = SiegeMaster.ShotTimes.Where(t => t >= t0)
                                                           .OrderBy(t => t)
                                                           .Take(3).ToList();
                // Enumerable.Range throws on a negative count, so Mathf.Max holds it at 0 when no
                // shot was recorded. With 3 shots it yields i = 1 and 2, giving two gap strings.
                string gaps = string.Join(AgComma,
                    Enumerable.Range(1, Mathf.Max(0, firedAt.Count - 1)).Select(
                        i => (firedAt[i] - firedAt[i - 1]).ToString("0.00")));
                float gap = Tunables.Of("siege.salvo-gap");
                // spaced needs exactly three shots, each gap above 60% of the tunable: with a 0.5
                // s gap, each must exceed 0.3 s. Fewer than three shots fails outright.
                bool spaced = firedAt.Count == 3
                              && Enumerable.Range(1, 2).All(
                                  i => firedAt[i] - firedAt[i - 1] > gap * 0.6f);
                // Salvos must rise by one, and exactly three first hits must be empowered, one for
                // each ballista.
                scene.Check(SiegeMaster.Salvos == salvoFrom + 1 && spaced
                            && SiegeMaster.SalvoHits - hitsFrom == 3,
                    string.Format(
                        "Siege Thunder: salvos {0} ({1}), shots {2} {3} s apart, empowered first hits "
                                + "{4} (expected 1, 3 at least {5:0.00} s apart, 3)",
                        SiegeMaster.Salvos - salvoFrom, SiegeMaster.LastSalvo,
                        firedAt.Count, gaps,
                        SiegeMaster.SalvoHits - hitsFrom, gap * 0.6f));
                scene.CheckCue("Siege Thunder", SiegeFx.Cue.SalvoCall);
                scene.CheckCue("Siege Thunder hit", SiegeFx.Cue.SalvoHit);
                yield return scene.Image(guns[0], dummy.GetCenterPoint(), "siege-thunder", 0f);
                // Credited counts ballista hits given to the builder for ailments and must be
                // above zero by now.
                scene.Check(SiegeMaster.Credited > 0,
                    string.Format("ballista hits credited to the builder for ailments: {0} (expected > 0)",
                        SiegeMaster.Credited));

                // The cooldown: a second mark right away gives no second salvo.
                Character late = scene.Dummy(p.transform.position + fwd * 7f + right * 3f);
                salvoFrom = SiegeMaster.Salvos;
                scene.Mark(late);
                yield return SelfTest.W(ArenaBumpsMax);
                scene.Check(SiegeMaster.Salvos == salvoFrom,
                    string.Format(
                        "a new mark within {0:0} s calls no salvo ({1}, expected 0)",
                        Tunables.Of("siege.salvo-cooldown"),
                        SiegeMaster.Salvos - salvoFrom));
                SelfTest.Despawn(dummy);
                SelfTest.Despawn(late);
                yield return scene.Down();

                // Stagger: a heavy blow delays the next shot and knocks the aim.
                SelfTest.Rows(row);
                yield return SelfTest.W(0.2f);
                // This ballista has only row, so the stagger is measured without Iron Footing.
                ballista = scene.Set(p.transform.position + fwd * 5f, true);
                WearNTear wear = ballista.GetComponent<WearNTear>();
                int staggersFrom = SiegeMaster.Staggers;
                int jerksFrom = SiegeMaster.JerksSeen;
                long nextFrom = SelfTest.Zdo(ballista).GetLong("pt_bal_next", 0L);
                // WearNTear.m_health is the configured maximum, so this is a blow of 15% of it. A
                // stagger must count once, set the delay to the tunable, register a jerk and push
                // pt_bal_next later than it was.
                wear.ApplyDamage(wear.m_health * 0.15f, null);
                yield return SelfTest.W(0.1f);
                scene.Check(SiegeMaster.Staggers == staggersFrom + 1
                            && SelfTest.Near(SiegeMaster.LastStaggerDelay, Tunables.Of("siege.stagger-delay"), 0.03f)
                            && SiegeMaster.JerksSeen > jerksFrom
                            && SelfTest.Zdo(ballista).GetLong("pt_bal_next", 0L) > nextFrom,
                    string.Format(
                        "stagger: {0}, next shot delayed {1:0.00} s, aim knocked {2:0} deg (jerk {3})",
                        SiegeMaster.Staggers - staggersFrom,
                        SiegeMaster.LastStaggerDelay,
                        SiegeMaster.LastKnock,
                        SiegeMaster.JerksSeen > jerksFrom));
                yield return scene.Image(ballista, ballista.transform.position + Vector3.up, "stagger", 0f);
                scene.CheckCue("stagger", SiegeFx.Cue.Stagger);
                yield return scene.Down();

                // Iron Footing: a light blow is held, a heavy one staggers for less.
                SelfTest.Rows(row, SelfTest.Notable(Stat.IronFooting));
                yield return SelfTest.W(0.2f);
                ballista = scene.Set(p.transform.position + fwd * 5f, true);
                wear = ballista.GetComponent<WearNTear>();
                // brace is the resistance stored on the ZDO under KBrace at set-up; without
                // durability rows it must equal siege.brace-base.
                float brace = SelfTest.Zdo(ballista).GetFloat(SiegeMaster.KBrace, 0f);
                int bracedFrom = SiegeMaster.Braced;
                staggersFrom = SiegeMaster.Staggers;
                // The 15% blow must be held: Braced rises by one and Staggers does not. The 40%
                // blow then staggers with the delay scaled by (1 − brace), so a 1 s delay with 0.3
                // resistance gives 0.7 s.
                wear.ApplyDamage(wear.m_health * 0.15f, null);
                yield return SelfTest.W(0.1f);
                bool held = SiegeMaster.Braced == bracedFrom + 1 && SiegeMaster.Staggers == staggersFrom;
                wear.ApplyDamage(wear.m_health * 0.4f, null);
                yield return SelfTest.W(0.1f);
                scene.Check(SelfTest.Near(brace, Tunables.Of("siege.brace-base"), 0.03f) && held
                            && SiegeMaster.Staggers == staggersFrom + 1
                            && SelfTest.Near(SiegeMaster.LastStaggerDelay,
                                Tunables.Of("siege.stagger-delay") * (1f - brace), 0.03f),
                    string.Format(
                        "Iron Footing: resistance {0:P0}, a 15% blow held {1}, a 40% blow staggers for {2:0.00} s "
                                + "(expected {3:P0}, True, {4:0.00})",
                        brace, held, SiegeMaster.LastStaggerDelay,
                        Tunables.Of("siege.brace-base"),
                        Tunables.Of("siege.stagger-delay") * (1f - brace)));
                scene.CheckCue("Iron Footing", SiegeFx.Cue.Braced);
                yield return scene.Down();

                // With +50% increased durability, resistance grows by the per-durability tunable ×
                // 0.5, capped at siege.brace-max. Base 0.3 plus 0.4 × 0.5 gives 0.5, or the cap if
                // that is lower. MaxHealth must also reach 1.5 × crossMax.
                SelfTest.Rows(row, SelfTest.Notable(Stat.IronFooting),
                    SelfTest.ModOf(Stat.CraftDurabilityPct, 0.5f, Form.Inc));
                yield return SelfTest.W(0.2f);
                ballista = scene.Set(p.transform.position + fwd * 5f, true);
                float braceUp = SelfTest.Zdo(ballista).GetFloat(SiegeMaster.KBrace, 0f);
                float braceWant = Mathf.Min(Tunables.Of("siege.brace-max"),
                    Tunables.Of("siege.brace-base") + Tunables.Of("siege.brace-per-durability") * 0.5f);
                scene.Check(SelfTest.Near(braceUp, braceWant, 0.03f)
                            && SelfTest.Near(ballista.MaxHealth, crossMax * 1.5f, 0.03f),
                    string.Format(
                        "Iron Footing with +50% ballista durability: resistance {0:P0}, durability {1:0} "
                                + "(expected {2:P0}, {3:0})",
                        braceUp, ballista.MaxHealth, braceWant, crossMax * 1.5f));
                yield return scene.Down();

                // Ratchet Strike: quicker shots on a ballista that just took a repair.
                Character target = scene.Dummy(p.transform.position + fwd * 8f);
                SelfTest.Rows(row);
                yield return SelfTest.W(0.2f);
                ballista = scene.Set(p.transform.position + right * 2f, true);
                SelfTest.PointAt(target, new[] { ballista });
                int rushFrom = SiegeMaster.RushGiven;
                // Repair returns whether the repair happened. Without the notable it must succeed
                // while RushGiven stays put and the siege.rush buff stays at 0.
                bool repaired = SelfTest.Repair(ballista, 0.5f);
                yield return SelfTest.W(0.2f);
                scene.Check(repaired && SiegeMaster.RushGiven == rushFrom && ballista.Buff("siege.rush") == 0f,
                    string.Format("repair without the notable: repaired {0}, no ratchet ({1})",
                        repaired, ballista.Buff("siege.rush")));
                // With the notable, the same repair must grant the rush exactly once, at the
                // tunable fire rate and for the tunable duration, which is checked with the wider
                // 0.15 tolerance.
                SelfTest.Rows(row, SelfTest.Notable(Stat.RatchetBlow));
                yield return SelfTest.W(0.2f);
                SelfTest.Repair(ballista, 0.5f);
                yield return SelfTest.W(0.2f);
                scene.Check(SiegeMaster.RushGiven == rushFrom + 1
                            && SelfTest.Near(ballista.Buff("siege.rush"), Tunables.Of("siege.rush-firerate"), 0.03f)
                            && SelfTest.Near(ballista.BuffLeft("siege.rush"), Tunables.Of("siege.rush-seconds"), 0.15f),
                    string.Format(
                        "Ratchet Strike: fire rate +{0:P0} for {1:0.0} s (expected +{2:P0}, {3:0} s)",
                        ballista.Buff("siege.rush"),
                        ballista.BuffLeft("siege.rush"),
                        Tunables.Of("siege.rush-firerate"),
                        Tunables.Of("siege.rush-seconds")));
                yield return SelfTest.W(ArenaBumpsMax);
                yield return scene.Image(ballista, ballista.transform.position + Vector3.up,
                    "ratchet-strike", 0f);
                scene.CheckCue("Ratchet Strike", SiegeFx.Cue.RepairRush);
                int rushedFrom = SiegeMaster.RushedShots;
                // LastHitBuild is zeroed so the check below can only pass on a value written by a
                // shot fired after this point.
                SiegeMaster.LastHitBuild = 0f;
                waited = 0f;
                // Polls every 0.05 s for up to 3 s until a quickened shot is counted.
                // Mathf.Repeat(waited, 1f) < 0.05 logs the ballista state about once a second,
                // near waited 0, 1 and 2.
                while (waited < 3f && SiegeMaster.RushedShots == rushedFrom)
                {
                    yield return SelfTest.W(0.05f);
                    if (Mathf.Repeat(waited, 1f) < 0.05f)
                    {
                        SelfTest.Line(string.Format("    t+{0:0.0} s: {1}",
                            waited, SiegeMaster.Why(ballista, target)));
                    }
                    waited += 0.05f;
                }
                yield return SelfTest.W(ArenaFlat);
                var snapshot = ballista.Snapshot;
                // The quickened interval is compared with the snapshot interval scaled by
                // LumShare, and the hit must carry the tunable build-up.
                scene.Check(SiegeMaster.RushedShots > rushedFrom
                            && SiegeMaster.LastRushInterval < snapshot.Interval * LumShare
                            && SelfTest.Near(SiegeMaster.LastHitBuild, Tunables.Of("siege.rush-buildup"), 0.03f),
                    string.Format(
                        "Ratchet Strike: quickened shots {0}, interval {1:0.00} -> {2:0.00} s, " +
                        "the hit carries +{3:P0} build-up (expected 1+, shorter, {4:P0}); ballista: {5}",
                        SiegeMaster.RushedShots - rushedFrom,
                        snapshot.Interval,
                        SiegeMaster.LastRushInterval,
                        SiegeMaster.LastHitBuild,
                        Tunables.Of("siege.rush-buildup"),
                        SiegeMaster.Why(ballista, target)));

                // +50% increased repair effectiveness on ballistas must scale the rush gain by
                // 1.5: a 0.3 fire rate gain becomes 0.45.
                Mod repairRate = new Mod(Stat.EffectivenessPct, 0.5f)
                {
                    Form = Form.Inc, Overs = new[] { Subject.Repair, Subject.Ballista }
                };
                SelfTest.Rows(row, SelfTest.Notable(Stat.RatchetBlow), repairRate);
                yield return SelfTest.W(0.2f);
                SelfTest.Repair(ballista, 0.5f);
                yield return SelfTest.W(0.2f);
                scene.Check(SelfTest.Near(ballista.Buff("siege.rush"), Tunables.Of("siege.rush-firerate") * 1.5f, 0.03f),
                    string.Format(
                        "+50% ballista repair effectiveness: ratchet fire rate +{0:P0} (expected +{1:P0})",
                        ballista.Buff("siege.rush"),
                        Tunables.Of("siege.rush-firerate") * 1.5f));
                SelfTest.Despawn(target);
                yield return scene.Down();

                // Runes on the Frame: a repaired ballista passes on the infusion's fire.
                SelfTest.Rows(row, SelfTest.Notable(Stat.FrameRunes));
                yield return SelfTest.W(0.2f);
                target = scene.Dummy(p.transform.position + fwd * 8f);
                ballista = scene.Set(p.transform.position + right * 2f, true);
                SelfTest.PointAt(target, new[] { ballista });
                // Infusion.Clear makes the first repair run with no infusion, and that repair must
                // pass nothing.
                Infusion.Clear();
                int runesFrom = SiegeMaster.RunesGiven;
                SelfTest.Repair(ballista, 0.5f);
                yield return SelfTest.W(0.2f);
                scene.Check(SiegeMaster.RunesGiven == runesFrom,
                    string.Format("Runes on the Frame without an infusion: nothing passed ({0}, expected 0)",
                        SiegeMaster.RunesGiven - runesFrom));
                // SetForTest sets a fire infusion of 40. The runes0 buff must be 40 ×
                // siege.runes-share, for example 40 × 0.25 = 10, and a later shot must carry at
                // least that, less 0.01.
                Infusion.SetForTest(GroundType.Fire, 4f, 40f);
                SelfTest.Repair(ballista, 0.5f);
                yield return SelfTest.W(0.2f);
                float share = 40f * Tunables.Of("siege.runes-share");
                float fireFrom = ballista.Buff("siege.runes0");
                int runedFrom = SiegeMaster.RunedShots;
                waited = 0f;
                while (waited < 3f && SiegeMaster.RunedShots == runedFrom)
                {
                    yield return SelfTest.W(0.05f);
                    waited += 0.05f;
                }
                scene.Check(SelfTest.Near(fireFrom, share, 0.03f)
                            && SiegeMaster.RunedShots > runedFrom
                            && SiegeMaster.LastShotFire >= share - 0.01f,
                    string.Format(
                        "Runes on the Frame: fire per shot {0:0.0}, runed shots {1},"
                                + " the shot's fire {2:0.0} (expected {3:0.0}, 1+, {4:0.0} or more); ballista: {5}",
                        fireFrom, SiegeMaster.RunedShots - runedFrom,
                        SiegeMaster.LastShotFire, share, share,
                        SiegeMaster.Why(ballista, target)));
                yield return scene.Image(ballista, ballista.transform.position + Vector3.up,
                    "runes-on-the-frame", 0f);
                scene.CheckCue("Runes on the Frame", SiegeFx.Cue.RepairRunes);
                Infusion.Clear();
                SelfTest.Despawn(target);
                yield return scene.Down();

                // Wound to the Limit: a repair charges the next shot, one ballista at a time.
                SelfTest.Rows(row, SelfTest.Notable(Stat.TautCharge));
                // The wait is the charge cooldown plus 0.2 s, so earlier repairs cannot leave the
                // shared limiter busy. Two ballistas are then repaired at once: the first must
                // take the charge and the second be refused, so only the first ZDO holds a KCharge
                // above zero.
                yield return SelfTest.W(Tunables.Of("siege.charge-cooldown") + 0.2f);
                ballista = scene.Set(p.transform.position + right * 2f, true);
                BallistaPiece slack = scene.Set(p.transform.position - right * 2f, true);
                int givenFrom = SiegeMaster.ChargesGiven;
                int refusedFrom = SiegeMaster.ChargesRefused;
                SelfTest.Repair(ballista, 0.5f);
                SelfTest.Repair(slack, 0.5f);
                yield return SelfTest.W(ArenaBumpsMax);
                // tautCharge is the 0.25 baseline charge, reused in factorWant and in the next
                // sections' messages.
                float tautCharge = SiegeMaster.LastCharge;
                scene.Check(SiegeMaster.ChargesGiven == givenFrom + 1
                            && SiegeMaster.ChargesRefused == refusedFrom + 1
                            && SelfTest.Zdo(ballista).GetFloat(SiegeMaster.KCharge, 0f) > 0f
                            && SelfTest.Zdo(slack).GetFloat(SiegeMaster.KCharge, 0f) == 0f
                            && SelfTest.Near(tautCharge, 0.25f, 0.03f),
                    string.Format(
                        "Wound to the Limit: given {0}, refused by the shared limiter {1}, charge {2:P0} (expected 1, 1, {3:P0})",
                        SiegeMaster.ChargesGiven - givenFrom,
                        SiegeMaster.ChargesRefused - refusedFrom,
                        tautCharge,
                        0.25f));
                yield return scene.Image(ballista, ballista.transform.position + Vector3.up,
                    "wound-to-the-limit", ArenaBumpsMax);
                scene.CheckCue("Wound to the Limit", SiegeFx.Cue.RepairCharge);
                target = scene.Dummy(p.transform.position + fwd * 8f);
                SelfTest.PointAt(target, new[] { ballista });
                int chargedFrom = SiegeMaster.ChargedShots;
                waited = 0f;
                while (waited < 6f && SiegeMaster.ChargedShots == chargedFrom)
                {
                    yield return SelfTest.W(0.1f);
                    waited += 0.1f;
                }
                // The charge joins the increased sum instead of multiplying the factor. With KInc
                // 0.5 and a 0.25 charge: (1 + 0.5 + 0.25) / (1 + 0.5) = 1.75 / 1.5 ≈ 1.167.
                float inc = SelfTest.Zdo(ballista).GetFloat(SiegeMaster.KInc, 0f);
                float factorWant = (1f + inc + tautCharge) / (1f + inc);
                scene.Check(SiegeMaster.ChargedShots >= chargedFrom + 1
                            && SelfTest.Near(SiegeMaster.LastChargeFactor, factorWant, 0.03f),
                    string.Format(
                        "the charge goes with the next shot: charged shots {0}, factor {1:0.000} "
                                + "(expected {2:0.000} - one increased sum)",
                        SiegeMaster.ChargedShots - chargedFrom, SiegeMaster.LastChargeFactor, factorWant));
                scene.CheckCue("Wound to the Limit shot", SiegeFx.Cue.ChargedShot);
                SelfTest.Despawn(target);
                yield return scene.Down();
                // Waits out the charge cooldown again so the next section's repair is not refused
                // by the limiter.
                yield return SelfTest.W(Tunables.Of("siege.charge-cooldown") + 0.2f);

                // +50% increased charged-attack damage must raise the charge from the 0.25
                // baseline to 0.75.
                SelfTest.Rows(row, SelfTest.Notable(Stat.TautCharge),
                    new Mod(Stat.DamagePct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.ChargedAttack } });
                yield return SelfTest.W(0.2f);
                ballista = scene.Set(p.transform.position + right * 2f, true);
                SelfTest.Repair(ballista, 0.5f);
                yield return SelfTest.W(0.2f);
                scene.Check(SelfTest.Near(SiegeMaster.LastCharge, 0.75f, 0.03f),
                    string.Format("+50% charged-attack damage: charge {0:P0} -> {1:P0}",
                        tautCharge, SiegeMaster.LastCharge));
                yield return scene.Down();
                yield return SelfTest.W(Tunables.Of("siege.charge-cooldown") + 0.2f);

                // The charge must also carry the charged-attack extra gain and the 0.4 ailment
                // build-up. Both are first read from the ZDO at repair time, then from the charged
                // shot's own counters.
                SelfTest.Rows(row, SelfTest.Notable(Stat.TautCharge), new Mod(Stat.GainAsExtra, ArenaBumpsMax)
                    {
                        Overs = new[] { Subject.Lightning, Subject.ChargedAttack }
                    },
                    new Mod(Stat.AilmentBuildPct, 0.4f)
                    {
                        Form = Form.Inc, Overs = new[] { Subject.ChargedAttack }
                    });
                yield return SelfTest.W(0.2f);
                ballista = scene.Set(p.transform.position + right * 2f, true);
                SelfTest.Repair(ballista, 0.5f);
                yield return SelfTest.W(0.2f);
                float swellExtra = SelfTest.Zdo(ballista).GetFloat(SiegeMaster.KChargeExtra[2], 0f);
                float swellBuild = SelfTest.Zdo(ballista).GetFloat(SiegeMaster.KChargeBuild, 0f);
                scene.Check(SelfTest.Near(swellExtra, ArenaBumpsMax, 0.03f)
                            && SelfTest.Near(swellBuild, 0.4f, 0.03f),
                    string.Format(
                        "the charge carries the other charged bonuses: lightning {0:0.00} (want 0.30), "
                                + "ailment build-up {1:0.00} (want 0.40)",
                        swellExtra, swellBuild));
                Character chargeTarget = scene.Dummy(p.transform.position + fwd * 8f);
                SelfTest.PointAt(chargeTarget, new[] { ballista });
                int chargedAgain = SiegeMaster.ChargedShots;
                waited = 0f;
                while (waited < 6f && SiegeMaster.ChargedShots == chargedAgain)
                {
                    yield return SelfTest.W(0.1f);
                    waited += 0.1f;
                }
                scene.Check(SiegeMaster.ChargedShots > chargedAgain
                            && SiegeMaster.LastChargeExtra > 0f
                            && SelfTest.Near(SiegeMaster.LastChargeBuild, 0.4f, 0.03f),
                    string.Format("the charged shot: +{0:0.0} lightning, build-up {1:0.00}",
                        SiegeMaster.LastChargeExtra, SiegeMaster.LastChargeBuild));
                SelfTest.Despawn(chargeTarget);
                yield return scene.Down();

                // Pierce from the crossbow rows carried onto the ballista.
                Ballista.TestCrossbowRows = new List<Mod>
                {
                    new Mod(Stat.ProjectilePierce, 2) { Overs = new[] { Subject.Crossbows } }
                };
                SelfTest.Rows(row);
                yield return SelfTest.W(0.2f);
                ballista = scene.Set(p.transform.position + right * 2f, true);
                Ballista.TestCrossbowRows = null;
                Character near = scene.Dummy(p.transform.position + fwd * 7f);
                // The offset is flattened before normalising, so the farther dummy stands 3 m
                // beyond the near one on the horizontal line from the ballista, where a piercing
                // bolt carries on.
                Vector3 away = near.transform.position - ballista.transform.position;
                away.y = 0f;
                Character farther = scene.Dummy(near.transform.position + away.normalized * 3f);
                SelfTest.PointAt(near, new[] { ballista });
                SelfTest.PointAt(farther, new[] { ballista });
                float nearFrom = near.GetHealth();
                float farFrom = farther.GetHealth();
                waited = 0f;
                // Loops until both dummies have lost health or 8 s pass; the negated comparisons
                // keep it looping while either one is unhurt.
                while (waited < 8f && (!(near.GetHealth() < nearFrom) || !(farther.GetHealth() < farFrom)))
                {
                    yield return SelfTest.W(0.1f);
                    waited += 0.1f;
                }
                scene.Check(ballista.Snapshot.Pierce >= 2f
                            && near.GetHealth() < nearFrom
                            && farther.GetHealth() < farFrom,
                    string.Format(
                        "pierce on a ballista: {0:0} in the snapshot, near {1:0} -> {2:0}, far {3:0} -> {4:0}",
                        ballista.Snapshot.Pierce, nearFrom, near.GetHealth(), farFrom, farther.GetHealth()));
                SelfTest.Despawn(near);
                SelfTest.Despawn(farther);
                yield return scene.Down();

                // Field Forge: packed up and set up again with its own state and materials.
                SelfTest.Rows(row, SelfTest.Notable(Stat.FieldForge));
                yield return SelfTest.W(0.2f);
                // Packed is emptied so that a record count of exactly 1 after packing comes from
                // this pack.
                SiegeMaster.Packed.Clear();
                BallistaPiece packed = scene.Set(p.transform.position + fwd * 5f, true);
                // The ZDO health is set to 60% of max before packing. Unpacking must bring back
                // that durability and the damage factor from slot 0.
                SelfTest.Zdo(packed).Set(ZDOVars.s_health, packed.MaxHealth * 0.6f);
                float packedHealth = packed.MaxHealth * 0.6f;
                float packedFactor = packed.Snapshot.Factor[0];
                Vector3 spot = packed.transform.position;
                bool packedOk = SiegeMaster.PackOwn(p, packed);
                yield return SelfTest.W(0.6f);
                // removed is true when the Unity object is destroyed, its turret is gone, or the
                // turret's network view is no longer valid.
                bool removed = packed == null || packed.Turret == null || !packed.Turret.m_nview.IsValid();
                scene.Check(packedOk && SiegeMaster.Packed.Count == 1 && removed,
                    string.Format("Field Forge: packed {0}, records {1}, removed {2} (expected True, 1, True)",
                        packedOk, SiegeMaster.Packed.Count, removed));
                scene.CheckCue("Field Forge", SiegeFx.Cue.Pack);
                Inventory inv = p.GetInventory();
                // Each material the piece costs is added to the inventory, so any consumption
                // during the unpacked set-up would show as a drop in stock.
                foreach (Piece.Requirement req in scene.piece.m_resources)
                {
                    if (req.m_resItem != null)
                    {
                        inv.AddItem(req.m_resItem.gameObject.name, req.m_amount, 1, 0, 0L, "", false, false);
                    }
                }
                int stockBefore = scene.piece.m_resources.Sum(
                    r => r.m_resItem == null ? 0 : inv.CountItems(r.m_resItem.m_itemData.m_shared.m_name));
                // A +200% damage row is granted after packing. The unpacked ballista must keep the
                // factor it had when packed, not pick up this new row.
                SelfTest.Rows(row, SelfTest.Notable(Stat.FieldForge),
                    new Mod(Stat.DamagePct, 2f) { Form = Form.Inc, Overs = new[] { Subject.Ballista } });
                yield return SelfTest.W(0.2f);
                // ArmUnpack runs before set-up, and ConsumeResources runs after it as a normal
                // placement would. The check needs stock unchanged, the record used up, a ready
                // time still ahead, and an assembly equal to siege.transfer-seconds.
                SiegeMaster.ArmUnpack();
                ballista = scene.Set(spot, false);
                p.ConsumeResources(scene.piece.m_resources, 0, -1, 1);
                int stockAfter = scene.piece.m_resources.Sum(
                    r => r.m_resItem == null ? 0 : inv.CountItems(r.m_resItem.m_itemData.m_shared.m_name));
                yield return SelfTest.W(ArenaBumpsMax);
                scene.Check(SiegeMaster.Packed.Count == 0
                            && SelfTest.Near(ballista.Health, packedHealth, 0.03f)
                            && SelfTest.Near(ballista.Snapshot.Factor[0], packedFactor, 0.03f)
                            && SelfTest.Zdo(ballista).GetLong(SiegeMaster.KReady, 0L) > SiegeMaster.NowMs
                            && SelfTest.Near(SiegeMaster.LastReady, Tunables.Of("siege.transfer-seconds"), 0.03f)
                            && stockAfter == stockBefore,
                    string.Format(
                        "Field Forge: set up again - durability {0:0} (was {1:0}), damage factor {2:0.00} "
                                + "(was {3:0.00}, not the new +200% row), re-assembling {4:0.0} s, materials {5} -> {6}",
                        ballista.Health, packedHealth,
                        ballista.Snapshot.Factor[0], packedFactor,
                        SiegeMaster.LastReady, stockBefore, stockAfter));
                yield return SelfTest.W(0.6f);
                yield return scene.Image(ballista, ballista.transform.position + Vector3.up, "field-forge", 0f);
                scene.CheckCue("Field Forge unpack", SiegeFx.Cue.Unpack);
                yield return scene.Down();

                // The hover text names the notables at work.
                SelfTest.Rows(row, SelfTest.Notable(Stat.RatchetBlow), SelfTest.Notable(Stat.IronFooting));
                yield return SelfTest.W(0.2f);
                ballista = scene.Set(p.transform.position + fwd * 4f, true);
                SelfTest.Repair(ballista, 0.5f);
                yield return SelfTest.W(ArenaBumpsMax);
                // The hover text must name both notables in play; newlines are replaced so the
                // text fits on one log line.
                string hover = ballista.Turret.GetHoverText();
                scene.Check(hover.Contains("Ratchet") && hover.Contains("Iron Footing"),
                    "hover: " + hover.Replace("\n", " | "));
                yield return scene.Down();

                // Ballista on the Head: one crossbow over the head that pays in bolts.
                SelfTest.Rows(row, new Mod(Stat.RidesOnHead, 1) { Overs = new[] { Subject.Ballista } });
                SiegeHead.Reset();
                yield return SelfTest.W(0.5f);
                string refusal = Ballista.CantPlace(p);
                scene.Check(Ballista.Limit(Progress.Current.Stats) == 1 && refusal != null,
                    string.Format(
                        "Ballista on the Head: limit {0} with +5 limit rows (want 1), ground set-up refused «{1}»",
                        Ballista.Limit(Progress.Current.Stats), refusal ?? AgNone));
                // A boar is spawned 9 m ahead, set 0.2 m above the ground found there, calmed and
                // given 5000 health so it lives through 5 s of shots.
                Character boar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"),
                    p.transform.position + fwd * 9f + Vector3.up * 0.2f, Quaternion.identity).GetComponent<Character>();
                Vector3 at = boar.transform.position;
                at.y = SelfTest.CreatureGround(at) + 0.2f;
                boar.transform.position = at;
                SelfTest.Calm(new List<Character> { boar });
                boar.SetMaxHealth(5000f);
                boar.SetHealth(5000f);
                // Bolts paid is the drop in stack count over the wait; both counts are 0 when no
                // bolt stack exists.
                int boltsBefore = bolt == null ? 0 : p.GetInventory().CountItems(bolt.m_shared.m_name);
                float boarFrom = boar.GetHealth();
                yield return SelfTest.W(5f);
                int shots = SiegeHead.Shots;
                int paid = boltsBefore - (bolt == null ? 0 : p.GetInventory().CountItems(bolt.m_shared.m_name));
                // The player's ZDO holds the head crossbow under pt_hb_xb. It must name the
                // arbalest while the row is granted and be empty once Rows() removes it.
                ZDO zdo = p.m_nview.GetZDO();
                scene.Check(shots > 0 && paid > 0 && boar.GetHealth() < boarFrom
                            && zdo.GetString("pt_hb_xb", "") == "CrossbowArbalest",
                    string.Format(
                        "Ballista on the Head shoots: {0} shots, {1} bolts paid, boar {2:0} -> {3:0}, "
                                + "crossbow on the head «{4}», last refusal «{5}» (want > 0, > 0, lower, CrossbowArbalest)",
                        shots, paid, boarFrom, boar.GetHealth(),
                        zdo.GetString("pt_hb_xb", ""),
                        SiegeHead.LastRefusal ?? AgNone));
                SiegeHead.View view = p.GetComponent<SiegeHead.View>();
                scene.Check(view != null && GameObject.Find("PT_HeadBallista") != null,
                    string.Format("the crossbow is drawn over the head: view {0}, model {1}",
                        view != null, GameObject.Find("PT_HeadBallista") != null));
                // A bare turret-type HitData marked with the player's ZDOID must resolve back to
                // the player through KillCredit.
                HitData hit = new HitData { m_hitType = HitData.HitType.Turret };
                Ballista.Mark(hit, p.GetZDOID());
                scene.Check(KillCredit.Of(hit) == p,
                    "its blows credit the builder: "
                    + (KillCredit.Of(hit) != null ? KillCredit.Of(hit).GetPlayerName() : AgNobody));
                // All bolts (up to 99999) are removed so no shot may fire for 2.5 s. Then 50 are
                // added and equipped, and shooting must resume within 3 s.
                if (bolt != null)
                {
                    p.GetInventory().RemoveItem(bolt.m_shared.m_name, 99999, -1, true);
                }
                int shotsFrom = SiegeHead.Shots;
                yield return SelfTest.W(2.5f);
                scene.Check(SiegeHead.Shots == shotsFrom,
                    string.Format("no active bolts: {0} shots in 2.5 s (want 0), refusal «{1}»",
                        SiegeHead.Shots - shotsFrom, SiegeHead.LastRefusal));
                bolt = p.GetInventory().AddItem("BoltIron", 50, 1, 0, 0L, "", false, false);
                if (bolt != null) p.EquipItem(bolt);
                int shotsAgain = SiegeHead.Shots;
                yield return SelfTest.W(3f);
                scene.Check(SiegeHead.Shots > shotsAgain,
                    string.Format("bolts activated again: {0} shots in 3 s (want > 0)",
                        SiegeHead.Shots - shotsAgain));
                // The boar is destroyed through ZNetScene rather than added to scene.made, so it
                // is gone before the row is removed.
                if (boar != null)
                {
                    ZNetScene.instance.Destroy(boar.gameObject);
                }
                SelfTest.Rows();
                yield return SelfTest.W(0.4f);
                scene.Check(zdo.GetString("pt_hb_xb", "") == "",
                    "the node taken off: crossbow off the head «" + zdo.GetString("pt_hb_xb", "") + "» (want none)");
            }
            finally
            {
                // Ownership of each spawned object is claimed before ZNetScene destroys it.
                // Entries already destroyed or whose view is invalid are skipped.
                foreach (GameObject go in scene.made)
                {
                    if (go != null)
                    {
                        if (go.GetComponent<ZNetView>()?.IsValid() ?? false)
                        {
                            ZNetView nview = go.GetComponent<ZNetView>();
                            if (!nview.IsOwner())
                            {
                                nview.ClaimOwnership();
                            }
                            ZNetScene.instance.Destroy(go);
                        }
                    }
                }
                // A second sweep removes any ballista in All built by this player that scene.made
                // did not list. ToList copies All first so the loop does not walk a collection the
                // destroys may change.
                foreach (BallistaPiece left in BallistaPiece.All.ToList())
                {
                    if (left != null && left.Builder == scene.p.GetPlayerID())
                    {
                        ZNetView nview = left.GetComponent<ZNetView>();
                        if (nview != null && nview.IsValid())
                        {
                            if (!nview.IsOwner())
                            {
                                nview.ClaimOwnership();
                            }
                            ZNetScene.instance.Destroy(left.gameObject);
                        }
                    }
                }
                // Pack records and the player's stored pack data are both cleared, so no packed
                // ballista outlasts the run.
                SiegeMaster.Packed.Clear();
                scene.p.m_customData.Remove("pov.siege.packed");
                Ballista.Refresh(true);
                SelfTest.Rows();
                Infusion.Clear();
                SelfTest.UnpinSkillRoll();
                Link.Allow(gate, gateWas);
                SelfTest.Clear(scene.p);
                // Hides the timed status shown for each effect the run triggered.
                foreach (string key in new[] { "SiegeOrder", "SiegeSalvo", "SiegeRatchet", "SiegeRunes", "SiegeCharge", "SiegePacked" })
                {
                    TimedStatus.Hide(key);
                }
                if (env != null)
                {
                    env.m_debugTimeOfDay = false;
                }
            }

            // Refresh runs once more between the two final pauses, after the finally block has
            // removed everything.
            yield return SelfTest.W(1.5f);
            Ballista.Refresh(true);
            yield return SelfTest.W(1f);

            // Prints OK when no check failed, otherwise the problem count, then the errors
            // collected since ErrStart.
            SelfTest.Line("siege: " + (scene.bad == 0 ? "OK" : scene.bad + " problem(s)"));
            SelfTest.Line("  errors: " + SelfTest.ErrStop());
        }
    }
}
