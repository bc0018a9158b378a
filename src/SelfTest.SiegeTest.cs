/*
 * Runs an end-to-end coroutine test of the ballista. It opens the subclass gate, pins the skill
 * roll, forces clear midday weather and kits the player out with padded armour, a crossbow on the
 * hotbar, equipped iron bolts and the wielded siege hammer. It then walks numbered stages. Each
 * stage sets stat rows with Rows, waits briefly, places units with Set or dummies with Dummy, and
 * reads back SiegeMaster, SiegeHead and ZDO values through Check. A finally block restores
 * weather, gate and skill roll. The test then refreshes the ballista, reports OK or the problem
 * count, and stops the error capture.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Drives the ballista end to end. It talks to the same methods the rooms call - pin the
    /// rows, set up, stagger, iron footing, ratchet strike, runes on the frame, wound to the
    /// limit, field forge - over a Greyling on flat ground; the checks read it back.
    /// </summary>
    public static IEnumerator<object> SiegeTest(Player p)
    {
        // Begins the error capture that ErrStop reads back, both in the early exit when the piece
        // is missing and at the very end.
        ErrStart();
        // Counts failed checks; the closing line reports OK only when it is still zero.
        int bad = 0;
        // Silent on success: a passing check prints nothing, while a failing one increments bad
        // and logs its message behind a "  ! " marker.
        void Check(bool ok, string what) { if (!ok) { bad++; Line("  ! " + what); } }

        var ballistaGate = Subclasses.GateOf(Subclasses.Find("asc-ballista-master"));
        // The gate's prior state is kept so the finally block puts it back as it was rather than
        // forcing it shut.
        bool gateBefore = Link.Allowed(ballistaGate);
        Link.Allow(ballistaGate, true);
        PinSkillRoll();
        EnvMan env = EnvMan.instance;
        // Pins the debug time of day at 0.50 and forces the Clear environment; both are undone in
        // the finally block and on the early exit.
        if (env != null) { env.m_debugTimeOfDay = true; env.m_debugTime = 0.50f; env.SetForceEnvironment("Clear"); }
        // Most later positions are offsets from the player along fwd and right. The cross product
        // of up and fwd gives right, a horizontal direction perpendicular to fwd.
        Vector3 fwd = RcOpen(p, 25f);
        Vector3 right = Vector3.Cross(Vector3.up, fwd);
        List<GameObject> made = new List<GameObject>();
        Clear(p);
        Rows();                                            // nothing muted before the clean look

        // The padded hood and robe stand on the player.
        foreach (string armour in new[] { "HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "CapeLinen" })
        {
            // GiveRaw can return null, so a piece is equipped only when it was actually given.
            ItemDrop.ItemData worn = GiveRaw(p, armour);
            if (worn != null) p.EquipItem(worn, false);
        }
        ItemDrop.ItemData crossbow = GiveRaw(p, "CrossbowArbalest");
        OnHotbar(p, crossbow);                            // the notables read the crossbow on the hotbar
        // 400 iron bolts, equipped as ammunition. Stage 23 counts them before and after to see how
        // many the head ballista spent.
        ItemDrop.ItemData bolts = p.GetInventory().AddItem("BoltIron", 400, 1, 0, 0L, "", false, false);
        if (bolts != null) p.EquipItem(bolts, true);
        // Inventory row y == 0 is the hotbar row, which is what this log line tests for the
        // crossbow.
        Line($"  active bolts {Ballista.BoltId(Ballista.ActiveBolt(p, null))} ({(bolts != null ? p.GetInventory().CountItems(bolts.m_shared.m_name) : 0)}), crossbow on the hotbar {(crossbow != null && crossbow.m_gridPos.y == 0)}");
        ItemDrop.ItemData hammer = GiveRaw(p, "PT_SiegeHammer");
        yield return Wield(p, hammer, 4f);                // the tool is held, the way it gets used
        yield return W(0.3f);

        // 1 - the tool gives the piece
        Piece piece = Ballista.PiecePrefab != null ? Ballista.PiecePrefab.GetComponent<Piece>() : null;
        // The null-conditional chain prints an empty value rather than throwing when the hammer,
        // its shared data or its build table is missing.
        Line($"  gate {ballistaGate} open {Link.Allowed(ballistaGate)}, class playable {ClassTrees.Playable("asc-ballista-master")}, siege hammer {hammer != null}, table has the ballista {hammer?.m_shared?.m_buildPieces?.m_pieces?.Contains(Ballista.PiecePrefab)}");
        // The test stops early when the piece is missing. It still restores the weather and the
        // gate, unpins the roll and stops the error capture, because this exit comes before the try block.
        if (piece == null) { Line("  ! no PT_Ballista"); if (env != null) { env.m_debugTimeOfDay = false; env.SetForceEnvironment(""); } Link.Allow(ballistaGate, gateBefore); UnpinSkillRoll(); Line("  errors: " + ErrStop()); yield break; }
        // Reference durability for stage 14, which expects a unit built under +50% crafted
        // durability to have exactly 1.5 times this. It is the crossbow's max durability when the
        // crossbow was given, otherwise the piece's own WearNTear health.
        float wood = crossbow != null ? crossbow.GetMaxDurability()
                                      : piece.GetComponent<WearNTear>().m_health;
        // Flat +8 to the ballista limit. Stage 8 clears the rows, adds a single +1 limit row and
        // sees the cap rise by exactly one, so each Rows call sets the whole list. That is why
        // limitRow is passed again in nearly every later call.
        Mod limitRow = new Mod(Stat.Limit, 8f) { Form = Form.Flat, Overs = new[] { Subject.Ballista } };
        // The finally block restores weather, gate and skill roll whether the stages finish or the
        // enumerator is disposed part-way.
        try
        {
            Rows(limitRow);
            yield return W(0.2f);

            // 2 - the shared system sets it up
            int before = SiegeMaster.Placed;
            // Counters are read just before placing, so the check sees the difference this single
            // Set call caused.
            BallistaPiece first = Set(p.transform.position + fwd * 5f, false);
            float ready = SiegeMaster.LastReady;
            float rate = first.Snapshot.TurnRate;
            // The ZDO long "pt_bal_next" holds a time in milliseconds on the same clock as
            // SiegeMaster.NowMs. Right after set-up it must lie more than 1000 ms ahead.
            long longGap = Zdo(first).GetLong("pt_bal_next", 0L);
            // Three conditions: the class hook ran once, the reported assembly time equals the
            // siege.assemble-seconds tunable, and the first shot is still over a second away.
            Check(SiegeMaster.Placed == before + 1 && Near(ready, Tunables.Of("siege.assemble-seconds")) && longGap > SiegeMaster.NowMs + 1000L,
                  $"set-up through the shared system: class hook ran {SiegeMaster.Placed - before}, assembly {ready:0.00} s, first shot in {(longGap - SiegeMaster.NowMs) / 1000f:0.0} s (expected 1, {Tunables.Of("siege.assemble-seconds"):0.00}, >1)");
            yield return W(0.8f);

            // 3 - assembly, with the visual saying so
            yield return Spotted(first, first.transform.position + Vector3.up, "assembling", 0.1f);
            Cue("set-up", SiegeFx.Cue.Placed);
            Stone(first);
            yield return Tidy();

            // 4 - the rate rows
            Rows(limitRow, TestMod(Stat.WorkSpeedPct, 0.5f, Form.Inc), TestMod(Stat.AimSpeedPct, 0.5f, Form.Inc));
            yield return W(0.2f);
            // The unit is placed again under the new rows; ready and rate still hold the stage 2
            // values for comparison.
            first = Set(p.transform.position + fwd * 5f, false);
            Check(Near(SiegeMaster.LastReady, ready / 1.50f) && Near(first.Snapshot.TurnRate, rate * 1.50f),
                  $"+50% placement / aim speed: assembly {ready:0.00} -> {SiegeMaster.LastReady:0.00} s, turn rate {rate:0} -> {first.Snapshot.TurnRate:0} (expected /1.5, ×1.5)");
            yield return Tidy();

            // 5 - the crossbow-damage rows, inherited with and without the notable
            first = null;
            // more is +50% increased damage on crossbows. inherit is the notable, a flat 0.35
            // transfer over Ballista and DamageBonuses that stacks on the base inherit share.
            Mod more = new Mod(Stat.DamagePct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } };
            Mod inherit = new Mod(Stat.ModifierTransferPct, 0.35f) { Form = Form.Flat, Overs = new[] { Subject.Ballista, Subject.DamageBonuses } };
            // The base share of crossbow damage bonuses a ballista inherits even without the
            // notable.
            float inheritAmount = Tunables.Of("ballista.inherit-damage");
            Rows(limitRow, more);
            yield return W(0.2f);
            BallistaPiece forge = Set(p.transform.position + fwd * 5f, true);
            float base40 = forge.Snapshot.Factor[8];
            yield return Tidy();
            Rows(limitRow, more, inherit);                  // the notable: 35% more of what the crossbow has
            yield return W(0.2f);
            forge = Set(p.transform.position + fwd * 5f, true);
            float withNotable = forge.Snapshot.Factor[8];
            // Expected factors are 1 + share × 0.50 without and 1 + (share + 0.35) × 0.50 with the
            // notable. With a base share of 0.50 that gives 1.250, then 1.425.
            Check(Near(base40, 1f + inheritAmount * 0.50f) && Near(withNotable, 1f + (inheritAmount + 0.35f) * 0.50f),
                  $"Master's Hand: inherited +50% crossbow damage {base40:0.000} -> {withNotable:0.000} with the notable (expected {1f + inheritAmount * 0.50f:0.000}, {1f + (inheritAmount + 0.35f) * 0.50f:0.000})");
            yield return Spotted(forge, forge.transform.position + Vector3.up, "masters-hand", 0.1f);
            yield return Tidy();

            // 6 - the same under fire rate
            Mod swiftFire = new Mod(Stat.FireRatePct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } };
            // The same transfer notable, this time aimed at AttackSpeedBonuses, so the crossbow's
            // +50% fire rate is what gets inherited.
            Mod inheritFire = new Mod(Stat.ModifierTransferPct, 0.35f) { Form = Form.Flat, Overs = new[] { Subject.Ballista, Subject.AttackSpeedBonuses } };
            Rows(limitRow, swiftFire);
            yield return W(0.2f);
            forge = Set(p.transform.position + fwd * 5f, true);
            float intervalBase = forge.Snapshot.Interval;
            yield return Tidy();
            Rows(limitRow, swiftFire, inheritFire);
            yield return W(0.2f);
            forge = Set(p.transform.position + fwd * 5f, true);
            float intervalWith = forge.Snapshot.Interval;
            yield return Tidy();
            float fireAmount = Tunables.Of("ballista.inherit-firerate");
            // Interval scales inversely with the rate factor, so the ratio base/with must equal (1
            // + (f + 0.35) × 0.5) / (1 + f × 0.5). With f = 0.50 that is 1.425 / 1.25 = 1.14.
            Check(intervalWith < intervalBase && Near(intervalBase / intervalWith, (1f + (fireAmount + 0.35f) * 0.50f) / (1f + fireAmount * 0.50f)),
                  $"Ratchet Teeth: interval {intervalBase:0.000} -> {intervalWith:0.000} s (expected the ratio {(1f + (fireAmount + 0.35f) * 0.50f) / (1f + fireAmount * 0.50f):0.000})");

            // 7 - bolts spared: carried in the snapshot
            Rows(limitRow, TestMod(Stat.RefundChance, 0.25f, Form.Flat));
            // A flat 0.25 refund chance must show up unchanged as Snapshot.Save.
            yield return W(0.2f);
            first = Set(p.transform.position + fwd * 5f, true);
            Check(Near(first.Snapshot.Save, 0.25f), $"Thrifty Armourer: bolt save in the snapshot {first.Snapshot.Save:P0} (expected 25%)");
            yield return Tidy();
            // Rows are emptied so the limit read next is the baseline without limitRow.
            Rows();
            yield return W(0.2f);

            // 8 - the limit
            int capBefore = Ballista.Limit(Progress.Current?.Stats);
            // Only a +1 limit row this time; the check expects the cap exactly one above the
            // empty-rows baseline.
            Rows(new Mod(Stat.Limit, 1f) { Form = Form.Flat, Overs = new[] { Subject.Ballista } });
            yield return W(0.2f);
            Check(Ballista.Limit(Progress.Current?.Stats) == capBefore + 1,
                  $"Siege Train: ballista limit {capBefore} -> {Ballista.Limit(Progress.Current?.Stats)} (expected +1)");
            more = default; inherit = default; swiftFire = default; inheritFire = default;

            // 9 - the siege order: the mark, held past the unit's own choice
            Rows(limitRow, Trained(Stat.SiegeOrder));
            yield return W(0.2f);
            // near sits straight ahead at 5 m; far is at 9 m and 1.5 m to the right, the same side
            // as the unit placed on the next line.
            Character near = Dummy(p.transform.position + fwd * 5f);
            Character far = Dummy(p.transform.position + fwd * 9f + right * 1.5f);
            BallistaPiece piece2 = Set(p.transform.position + right * 1.5f, true);
            // The 2.5 s wait lets the unit settle on a target of its own before the mark. That
            // target is logged as before2.
            yield return W(2.5f);
            Character before2 = piece2.Turret.m_target;
            int marks = SiegeMaster.Marks;
            CrossbowHit(far);                               // the player shoots the one behind
            // Polls in 0.1 s steps for up to 4 s until the turret switches to the marked dummy,
            // then waits another half second before checking.
            for (float t = 0f; t < 4f && piece2.Turret.m_target != far; t += 0.1f) yield return W(0.1f);
            yield return W(0.5f);
            // Three conditions: exactly one new mark, the turret aiming at far, and the ring
            // effect on far.
            Check(SiegeMaster.Marks == marks + 1 && piece2.Turret.m_target == far && SiegeFx.RingOn(far),
                  $"Siege Order: mark {SiegeMaster.Marks - marks}, target before {before2?.m_name ?? "none"}, now the marked one {piece2.Turret.m_target == far}, ring {SiegeFx.RingOn(far)} (expected 1, True, True); ballista: {SiegeMaster.Why(piece2, far)}");
            yield return Spotted(piece2, far.GetCenterPoint(), "siege-order", 0.05f);
            Cue("Siege Order", SiegeFx.Cue.Mark);
            // Once far is forgotten and 2.5 s have passed, the turret is expected back on the
            // nearer Greyling.
            Forget(far);
            yield return W(2.5f);
            Check(piece2.Turret.m_target == near, $"the mark gone: back to its own choice ({piece2.Turret.m_target?.m_name ?? "none"}, expected the nearer Greyling); ballista: {SiegeMaster.Why(piece2, near)}");
            // SiegeOrder is dropped, so the crossbow hit in stage 10 must not add a mark.
            Rows(limitRow);
            yield return W(0.2f);

            // 10 - without the notable a crossbow hit marks nothing
            Character boasted = Dummy(p.transform.position + fwd * 8f - right * 2f);
            marks = SiegeMaster.Marks;
            CrossbowHit(boasted);
            yield return W(0.3f);
            Check(SiegeMaster.Marks == marks, $"without the notable a crossbow hit marks nothing ({SiegeMaster.Marks - marks}, expected 0)");
            Forget(near);
            Forget(boasted);
            yield return Tidy();

            // 11 - the salvo: three units on one mark, and a second mark right after calls nothing
            Rows(limitRow, Trained(Stat.SiegeOrder), Trained(Stat.SiegeSalvo));
            // Order plus Salvo are trained together, since a salvo answers a mark.
            yield return W(0.2f);
            Character target = Dummy(p.transform.position + fwd * 8.5f);
            // Three units spread sideways at +2, -2 and +4.5 m along right, all ordered onto the
            // same dummy.
            BallistaPiece[] group = { Set(p.transform.position + right * 2f, true), Set(p.transform.position - right * 2f, true), Set(p.transform.position + right * 4.5f, true) };
            Order(target, group);
            yield return W(2.0f);
            // Counters and the start time are captured just before the crossbow hit, so only shots
            // from this mark are counted.
            int salvos = SiegeMaster.SalvoHits, salvoCalls = SiegeMaster.Salvos;
            float t0 = Time.time, hp = target.GetHealth();
            CrossbowHit(target);
            yield return W(3.5f);
            // The marked dummy must lose more than 20 health in the 3.5 s after the hit.
            Check(target.GetHealth() < hp - 20f, $"ballista bolts land: the marked Greyling {hp:0} -> {target.GetHealth():0} (expected the salvo's damage)");
            foreach (BallistaPiece gunner in group) Line("    ballista: " + SiegeMaster.Why(gunner, target));
            // Takes shot times from 0.2 s before the hit onward, sorted, keeping at most the first
            // three.
            List<float> calls = SiegeMaster.ShotTimes.Where(t => t >= t0 - 0.2f).OrderBy(t => t).Take(3).ToList();
            // Joins the consecutive gaps of the collected shots for the message; with fewer than
            // two shots the range is empty.
            string gaps = string.Join(", ", Enumerable.Range(1, Mathf.Max(0, calls.Count - 1)).Select(i => $"{calls[i] - calls[i - 1]:0.00}"));
            float gap = Tunables.Of("siege.salvo-gap");
            // A proper train needs exactly three shots, each at least 60% of siege.salvo-gap after
            // the one before. With a gap of 0.50 s, each step must be 0.30 s or more.
            bool aTrain = calls.Count == 3 && Enumerable.Range(1, 2).All(i => calls[i] - calls[i - 1] >= gap * 0.6f);
            // One salvo called and three empowered first hits, besides the timing train.
            Check(SiegeMaster.Salvos == salvoCalls + 1 && aTrain && SiegeMaster.SalvoHits - salvos == 3,
                  $"Siege Thunder: salvos {SiegeMaster.Salvos - salvoCalls} ({SiegeMaster.LastSalvo}), shots {calls.Count} {gaps} s apart, empowered first hits {SiegeMaster.SalvoHits - salvos} (expected 1, 3 at least {gap * 0.6f:0.00} s apart, 3)");
            Cue("Siege Thunder", SiegeFx.Cue.SalvoCall);
            Cue("Siege Thunder hit", SiegeFx.Cue.SalvoHit);
            yield return Spotted(group[0], target.GetCenterPoint(), "siege-thunder", 0f);
            // Credited is a running total, so any ballista hit so far satisfies it.
            Check(SiegeMaster.Credited > 0, $"ballista hits credited to the builder for ailments: {SiegeMaster.Credited} (expected > 0)");
            Character other = Dummy(p.transform.position + fwd * 7f + right * 3f);
            // A second mark on another dummy straight after must not start a new salvo, because
            // the salvo cooldown is still running.
            salvos = SiegeMaster.Salvos;
            CrossbowHit(other);
            yield return W(0.3f);
            Check(SiegeMaster.Salvos == salvos, $"a new mark within {Tunables.Of("siege.salvo-cooldown"):0} s calls no salvo ({SiegeMaster.Salvos - salvos}, expected 0)");
            Forget(target); Forget(other);
            yield return Tidy();
            // Salvo and order are dropped; only limitRow remains for the stagger stage.
            Rows(limitRow);
            yield return W(0.2f);

            // 12 - staggering: a blow in one hit delays the next shot and knocks the aim
            BallistaPiece groaned = Set(p.transform.position + fwd * 5f, true);
            // Stagger is driven by damaging the piece's WearNTear directly, with no attacker.
            WearNTear groanedW = groaned.GetComponent<WearNTear>();
            int before4 = SiegeMaster.Staggers, jerksBefore = SiegeMaster.JerksSeen;
            // Next-shot time before the blow; the check needs it pushed later.
            long firstReady = Zdo(groaned).GetLong("pt_bal_next", 0L);
            // A blow of 15% of m_health in one hit. With no footing this is expected to stagger.
            groanedW.ApplyDamage(groanedW.m_health * 0.15f, null);
            yield return W(0.1f);
            // Needs exactly one stagger, a delay equal to siege.stagger-delay, at least one new
            // aim jerk and a later next-shot time.
            Check(SiegeMaster.Staggers == before4 + 1 && Near(SiegeMaster.LastStaggerDelay, Tunables.Of("siege.stagger-delay"))
                  && SiegeMaster.JerksSeen > jerksBefore && Zdo(groaned).GetLong("pt_bal_next", 0L) > firstReady,
                  $"stagger: {SiegeMaster.Staggers - before4}, next shot delayed {SiegeMaster.LastStaggerDelay:0.00} s, aim knocked {SiegeMaster.LastKnock:0} deg (jerk {SiegeMaster.JerksSeen > jerksBefore})");
            yield return Spotted(groaned, groaned.transform.position + Vector3.up, "stagger", 0f);
            Cue("stagger", SiegeFx.Cue.Stagger);
            yield return Tidy();

            // 13 - iron footing: a small blow is held, a big one staggers for less
            Rows(limitRow, Trained(Stat.IronFooting));
            // Iron Footing trained; the unit placed under it stores its stagger resistance in the
            // ZDO under KBrace.
            yield return W(0.2f);
            BallistaPiece braced = Set(p.transform.position + fwd * 5f, true);
            WearNTear bracedW = braced.GetComponent<WearNTear>();
            float resist = Zdo(braced).GetFloat(SiegeMaster.KBrace, 0f);
            int bracedBefore = SiegeMaster.Braced;
            int staggersBefore = SiegeMaster.Staggers;
            bracedW.ApplyDamage(bracedW.m_health * 0.15f, null);                          // well under the resistance
            yield return W(0.1f);
            // Held means the brace counter went up by one while the stagger counter stayed put.
            bool held = SiegeMaster.Braced == bracedBefore + 1 && SiegeMaster.Staggers == staggersBefore;
            // A 40% blow is over the resistance. It must stagger once, with the delay cut to
            // stagger-delay × (1 − resist), so 2.00 s at 30% resistance becomes 1.40 s.
            bracedW.ApplyDamage(bracedW.m_health * 0.40f, null);                          // over it: still staggers, with a shorter pause
            yield return W(0.1f);
            Check(Near(resist, Tunables.Of("siege.brace-base")) && held && SiegeMaster.Staggers == staggersBefore + 1
                  && Near(SiegeMaster.LastStaggerDelay, Tunables.Of("siege.stagger-delay") * (1f - resist)),
                  $"Iron Footing: resistance {resist:P0}, a 15% blow held {held}, a 40% blow staggers for {SiegeMaster.LastStaggerDelay:0.00} s (expected {Tunables.Of("siege.brace-base"):P0}, True, {Tunables.Of("siege.stagger-delay") * (1f - resist):0.00})");
            Cue("Iron Footing", SiegeFx.Cue.Braced);
            yield return Tidy();

            // 14 - the crafted-durability row: extra steadiness on the sturdier unit
            Rows(limitRow, Trained(Stat.IronFooting), TestMod(Stat.CraftDurabilityPct, 0.5f, Form.Inc));
            // Adds +50% crafted durability on top of Iron Footing.
            yield return W(0.2f);
            BallistaPiece sturdier = Set(p.transform.position + fwd * 5f, true);
            float resistRow = Zdo(sturdier).GetFloat(SiegeMaster.KBrace, 0f);
            // Resistance grows with the durability bonus and is capped: min(brace-max, brace-base
            // + brace-per-durability × 0.50). For example, base 0.30 and per-durability 0.40 give
            // 0.50, unless the max is lower.
            float resistTop = Mathf.Min(Tunables.Of("siege.brace-max"), Tunables.Of("siege.brace-base") + Tunables.Of("siege.brace-per-durability") * 0.50f);
            // Checks both the raised resistance and max health equal to 1.5 times the wood
            // reference from the set-up.
            Check(Near(resistRow, resistTop) && Near(sturdier.MaxHealth, wood * 1.50f),
                  $"Iron Footing with +50% ballista durability: resistance {resistRow:P0}, durability {sturdier.MaxHealth:0} (expected {resistTop:P0}, {wood * 1.50f:0})");
            yield return Tidy();

            // 15 - ratchet strike: a repair speeds the next shots up
            Character foe = Dummy(p.transform.position + fwd * 8f);
            // First without the notable: a repair must succeed but give no ratchet buff.
            Rows(limitRow);
            yield return W(0.2f);
            BallistaPiece rushed = Set(p.transform.position + right * 2f, true);
            Order(foe, new[] { rushed });
            int rushBefore = SiegeMaster.RushGiven;
            // Repair returns whether the repair went through; with 0.5 as its second argument.
            bool repaired = Repair(rushed, 0.5f);
            yield return W(0.2f);
            Check(repaired && SiegeMaster.RushGiven == rushBefore && rushed.Buff("siege.rush") == 0f,
                  $"repair without the notable: repaired {repaired}, no ratchet ({rushed.Buff("siege.rush")})");
            // With Ratchet Blow trained, a repair on the same unit must grant the buff once, at
            // siege.rush-firerate, for siege.rush-seconds within 0.15 s.
            Rows(limitRow, Trained(Stat.RatchetBlow));
            yield return W(0.2f);
            Repair(rushed, 0.5f);
            yield return W(0.2f);
            Check(SiegeMaster.RushGiven == rushBefore + 1 && Near(rushed.Buff("siege.rush"), Tunables.Of("siege.rush-firerate"))
                  && Near(rushed.BuffLeft("siege.rush"), Tunables.Of("siege.rush-seconds"), 0.15f),
                  $"Ratchet Strike: fire rate +{rushed.Buff("siege.rush"):P0} for {rushed.BuffLeft("siege.rush"):0.0} s (expected +{Tunables.Of("siege.rush-firerate"):P0}, {Tunables.Of("siege.rush-seconds"):0} s)");
            yield return W(0.3f);
            yield return Spotted(rushed, rushed.transform.position + Vector3.up, "ratchet-strike", 0f);
            Cue("Ratchet Strike", SiegeFx.Cue.RepairRush);
            int rushedBefore = SiegeMaster.RushedShots;
            // Zeroed so the build-up read in the check comes from a hit after this point.
            SiegeMaster.LastHitBuild = 0f;
            // Polls for up to 3 s until a quickened shot is counted. Mathf.Repeat(t, 1f) < 0.05
            // holds within 0.05 s past each whole second, so the unit's state is logged about once
            // a second.
            for (float t = 0f; t < 3f && SiegeMaster.RushedShots == rushedBefore; t += 0.05f)
            {
                yield return W(0.05f);
                if (Mathf.Repeat(t, 1f) < 0.05f) Line($"    t+{t:0.0} s: {SiegeMaster.Why(rushed, foe)}");
            }
            yield return W(ArenaFlat);
            Ballista.Snapshot snap = rushed.Snapshot;
            // A quickened shot must have happened, with an interval below the snapshot interval
            // times LumShare, and the hit must carry siege.rush-buildup.
            Check(SiegeMaster.RushedShots > rushedBefore && SiegeMaster.LastRushInterval < snap.Interval * LumShare && Near(SiegeMaster.LastHitBuild, Tunables.Of("siege.rush-buildup")),
                  $"Ratchet Strike: quickened shots {SiegeMaster.RushedShots - rushedBefore}, interval {snap.Interval:0.00} -> {SiegeMaster.LastRushInterval:0.00} s, the hit carries +{SiegeMaster.LastHitBuild:P0} build-up (expected 1+, shorter, {Tunables.Of("siege.rush-buildup"):P0}); ballista: {SiegeMaster.Why(rushed, foe)}");
            // +50% increased effectiveness for repairs on ballistas scales the ratchet buff, so a
            // rush fire rate of 0.30 would become 0.45.
            Rows(limitRow, Trained(Stat.RatchetBlow), new Mod(Stat.EffectivenessPct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Repair, Subject.Ballista } });
            yield return W(0.2f);
            Repair(rushed, 0.5f);
            yield return W(0.2f);
            Check(Near(rushed.Buff("siege.rush"), Tunables.Of("siege.rush-firerate") * 1.50f),
                  $"+50% ballista repair effectiveness: ratchet fire rate +{rushed.Buff("siege.rush"):P0} (expected +{Tunables.Of("siege.rush-firerate") * 1.50f:P0})");
            Forget(foe);
            yield return Tidy();

            // 16 - runes on the frame: an infusion passes into the shots
            Rows(limitRow, Trained(Stat.FrameRunes));
            // Frame Runes trained. The first repair runs with the infusion cleared and must pass
            // nothing on.
            yield return W(0.2f);
            foe = Dummy(p.transform.position + fwd * 8f);
            BallistaPiece runed = Set(p.transform.position + right * 2f, true);
            Order(foe, new[] { runed });
            Infusion.Clear();
            int runesBefore = SiegeMaster.RunesGiven;
            Repair(runed, 0.5f);
            yield return W(0.2f);
            Check(SiegeMaster.RunesGiven == runesBefore, $"Runes on the Frame without an infusion: nothing passed ({SiegeMaster.RunesGiven - runesBefore}, expected 0)");
            // Gives a fire infusion for the test; its SweepRadius value is also the base used for
            // the expected per-shot fire.
            Infusion.SetForTest(GroundType.Fire, 4f, SweepRadius);
            Repair(runed, 0.5f);
            yield return W(0.2f);
            // Expected per-shot fire is SweepRadius times siege.runes-share.
            float expectedFire = SweepRadius * Tunables.Of("siege.runes-share");
            // The buff key "siege.runes0" holds the fire per shot the repair passed to the unit.
            float perShot = runed.Buff("siege.runes0");
            int runedBefore = SiegeMaster.RunedShots;
            for (float t = 0f; t < 3f && SiegeMaster.RunedShots == runedBefore; t += 0.05f) yield return W(0.05f);
            // The buff must match, at least one runed shot must fire within 3 s, and that shot's
            // fire must reach the expected value less 0.01.
            Check(Near(perShot, expectedFire) && SiegeMaster.RunedShots > runedBefore && SiegeMaster.LastShotFire >= expectedFire - 0.01f,
                  $"Runes on the Frame: fire per shot {perShot:0.0}, runed shots {SiegeMaster.RunedShots - runedBefore}, the shot's fire {SiegeMaster.LastShotFire:0.0} (expected {expectedFire:0.0}, 1+, {expectedFire:0.0} or more); ballista: {SiegeMaster.Why(runed, foe)}");
            yield return Spotted(runed, runed.transform.position + Vector3.up, "runes-on-the-frame", 0f);
            Cue("Runes on the Frame", SiegeFx.Cue.RepairRunes);
            // The infusion is cleared again so later stages repair without it.
            Infusion.Clear();
            Forget(foe);
            yield return Tidy();

            // 17 - wound to the limit: a repair winds a charge, one unit at a time
            Rows(limitRow, Trained(Stat.TautCharge));
            // Waits out siege.charge-cooldown plus 0.2 s so no earlier charge is still limiting.
            yield return W(Tunables.Of("siege.charge-cooldown") + 0.2f);
            BallistaPiece wound = Set(p.transform.position + right * 2f, true);
            BallistaPiece second = Set(p.transform.position - right * 2f, true);
            int givenBefore = SiegeMaster.ChargesGiven;
            int refusedBefore = SiegeMaster.ChargesRefused;
            // Two repairs back to back on two units. The shared limiter lets the first one wind a
            // charge and refuses the second.
            Repair(wound, 0.5f);
            Repair(second, 0.5f);
            yield return W(0.3f);
            float charge = SiegeMaster.LastCharge;
            // Exactly one given and one refused, a positive KCharge on the first unit, zero on the
            // second, and a charge of 0.25.
            Check(SiegeMaster.ChargesGiven == givenBefore + 1 && SiegeMaster.ChargesRefused == refusedBefore + 1
                  && Zdo(wound).GetFloat(SiegeMaster.KCharge, 0f) > 0f && Zdo(second).GetFloat(SiegeMaster.KCharge, 0f) == 0f && Near(charge, 0.25f),
                  $"Wound to the Limit: given {SiegeMaster.ChargesGiven - givenBefore}, refused by the shared limiter {SiegeMaster.ChargesRefused - refusedBefore}, charge {charge:P0} (expected 1, 1, {0.25f:P0})");
            yield return Spotted(wound, wound.transform.position + Vector3.up, "wound-to-the-limit", 0.3f);
            Cue("Wound to the Limit", SiegeFx.Cue.RepairCharge);
            foe = Dummy(p.transform.position + fwd * 8f);
            Order(foe, new[] { wound });
            int chargedBefore = SiegeMaster.ChargedShots;
            // Polls for up to 6 s in 0.1 s steps for the next charged shot from the ordered unit.
            for (float t = 0f; t < 6f && SiegeMaster.ChargedShots == chargedBefore; t += 0.1f) yield return W(0.1f);
            // KInc is the unit's stored increased-damage sum.
            float inc = Zdo(wound).GetFloat(SiegeMaster.KInc, 0f);
            // The charge is added into the increased sum, not multiplied on top: factor = (1 + inc
            // + charge) / (1 + inc). With inc 0.50 and charge 0.25 that is 1.75 / 1.50 = 1.167.
            Check(SiegeMaster.ChargedShots >= chargedBefore + 1 && Near(SiegeMaster.LastChargeFactor, (1f + inc + charge) / (1f + inc)),
                  $"the charge goes with the next shot: charged shots {SiegeMaster.ChargedShots - chargedBefore}, factor {SiegeMaster.LastChargeFactor:0.000} (expected {(1f + inc + charge) / (1f + inc):0.000} - one increased sum)");
            Cue("Wound to the Limit shot", SiegeFx.Cue.ChargedShot);
            Forget(foe);
            yield return Tidy();
            // Another cooldown wait so the next stage's repair is not refused by the limiter.
            yield return W(Tunables.Of("siege.charge-cooldown") + 0.2f);

            // 18 - the charged-attack rows grow the charge
            Rows(limitRow, Trained(Stat.TautCharge), new Mod(Stat.DamagePct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.ChargedAttack } });
            // Adds +50% increased damage on charged attacks. The check expects the wound charge to
            // be 0.75 against stage 17's value.
            yield return W(0.2f);
            wound = Set(p.transform.position + right * 2f, true);
            Repair(wound, 0.5f);
            yield return W(0.2f);
            Check(Near(SiegeMaster.LastCharge, 0.75f), $"+50% charged-attack damage: charge {charge:P0} -> {SiegeMaster.LastCharge:P0}");
            yield return Tidy();
            yield return W(Tunables.Of("siege.charge-cooldown") + 0.2f);

            // 19 - the charge carries the other charged bonuses
            Rows(limitRow, Trained(Stat.TautCharge),
                 new Mod(Stat.GainAsExtra, 0.3f) { Overs = new[] { Subject.Lightning, Subject.ChargedAttack } },
                 new Mod(Stat.AilmentBuildPct, 0.4f) { Form = Form.Inc, Overs = new[] { Subject.ChargedAttack } });
            // Lightning gain-as-extra 0.3 and +0.4 ailment build-up, both on charged attacks; the
            // repair must copy them onto the unit.
            yield return W(0.2f);
            wound = Set(p.transform.position + right * 2f, true);
            Repair(wound, 0.5f);
            yield return W(0.2f);
            // Index 2 of KChargeExtra is the slot read as lightning here.
            float lightning = Zdo(wound).GetFloat(SiegeMaster.KChargeExtra[2], 0f);
            float build = Zdo(wound).GetFloat(SiegeMaster.KChargeBuild, 0f);
            Check(Near(lightning, 0.3f) && Near(build, 0.4f),
                  $"the charge carries the other charged bonuses: lightning {lightning:0.00} (want 0.30), ailment build-up {build:0.00} (want 0.40)");
            foe = Dummy(p.transform.position + fwd * 8f);
            Order(foe, new[] { wound });
            int chargedShots = SiegeMaster.ChargedShots;
            for (float t = 0f; t < 6f && SiegeMaster.ChargedShots == chargedShots; t += 0.1f) yield return W(0.1f);
            // The next charged shot must add some lightning and carry a build-up of 0.4.
            Check(SiegeMaster.ChargedShots > chargedShots && SiegeMaster.LastChargeExtra > 0f && Near(SiegeMaster.LastChargeBuild, 0.4f),
                  $"the charged shot: +{SiegeMaster.LastChargeExtra:0.0} lightning, build-up {SiegeMaster.LastChargeBuild:0.00}");
            Forget(foe);
            yield return Tidy();

            // 20 - the crossbow's pierce goes into the snapshot
            Ballista.TestCrossbowRows = new List<Mod> { new Mod(Stat.ProjectilePierce, 2f) { Overs = new[] { Subject.Crossbows } } };
            Rows(limitRow);
            yield return W(0.2f);
            BallistaPiece pierced = Set(p.transform.position + right * 2f, true);
            Ballista.TestCrossbowRows = null;
            Character nearFoe = Dummy(p.transform.position + fwd * 7f);
            // The ballista-to-near direction, flattened to the ground. far is placed 3 m further
            // along it, so a bolt passing through near can reach far.
            Vector3 away = nearFoe.transform.position - pierced.transform.position;
            away.y = 0f;
            Character farFoe = Dummy(nearFoe.transform.position + away.normalized * 3f);
            Order(nearFoe, new[] { pierced });
            Order(farFoe, new[] { pierced });
            float hpNear = nearFoe.GetHealth();
            float hpFar = farFoe.GetHealth();
            // Polls for up to 8 s until both dummies have lost health; the loop ends as soon as
            // each is lower than at the start.
            for (float t = 0f; t < 8f && (!(nearFoe.GetHealth() < hpNear) || !(farFoe.GetHealth() < hpFar)); t += 0.1f) yield return W(0.1f);
            Check(pierced.Snapshot.Pierce >= 2f && nearFoe.GetHealth() < hpNear && farFoe.GetHealth() < hpFar,
                  $"pierce on a ballista: {pierced.Snapshot.Pierce:0} in the snapshot, near {hpNear:0} -> {nearFoe.GetHealth():0}, far {hpFar:0} -> {farFoe.GetHealth():0}");
            Forget(nearFoe);
            Forget(farFoe);
            yield return Tidy();

            // 21 - field forge: packing keeps the unit's damage and damage factor, setting up again costs the same materials
            Rows(limitRow, Trained(Stat.FieldForge));
            // Field Forge trained. Packed is emptied so the record count starts at zero.
            yield return W(0.2f);
            SiegeMaster.Packed.Clear();
            BallistaPiece packedPiece = Set(p.transform.position + fwd * 5f, true);
            // Health is set to 60% of max in the ZDO so the unpack can show the damage was kept.
            Zdo(packedPiece).Set(ZDOVars.s_health, packedPiece.MaxHealth * 0.6f);
            float healthBefore = packedPiece.MaxHealth * 0.6f;
            float factorBefore = packedPiece.Snapshot.Factor[0];
            Vector3 where = packedPiece.transform.position;
            // PackOwn removes the unit. removed counts a destroyed object, a missing turret or an
            // invalid net view as gone.
            bool packed = SiegeMaster.PackOwn(p, packedPiece);
            yield return W(0.6f);
            bool removed = packedPiece == null || packedPiece.Turret == null || !packedPiece.Turret.m_nview.IsValid();
            Check(packed && SiegeMaster.Packed.Count == 1 && removed, $"Field Forge: packed {packed}, records {SiegeMaster.Packed.Count}, removed {removed} (expected True, 1, True)");
            Cue("Field Forge", SiegeFx.Cue.Pack);
            Inventory inv = p.GetInventory();
            // Adds one set of the piece's build materials, skipping requirements without an item;
            // materialsBefore totals them.
            foreach (Piece.Requirement req in piece.m_resources)
            {
                if (req.m_resItem != null) inv.AddItem(req.m_resItem.gameObject.name, req.m_amount, 1, 0, 0L, "", false, false);
            }
            int materialsBefore = piece.m_resources.Sum(r => r.m_resItem != null ? inv.CountItems(r.m_resItem.m_itemData.m_shared.m_name) : 0);
            // +200% ballista damage after packing; the check expects the unpacked unit to keep its
            // old Factor[0] and not take this row.
            Rows(limitRow, Trained(Stat.FieldForge), new Mod(Stat.DamagePct, 2.00f) { Form = Form.Inc, Overs = new[] { Subject.Ballista } });
            yield return W(0.2f);
            // Arms the unpack before the unit is set up again at the spot it was packed from.
            SiegeMaster.ArmUnpack();
            BallistaPiece bigger = Set(where, false);       // the player sets it up again, at the same spot
            // Consumes the piece's resources as a build would. The check needs the material total
            // unchanged across this call.
            p.ConsumeResources(piece.m_resources, 0);
            int materialsAfter = piece.m_resources.Sum(r => r.m_resItem != null ? inv.CountItems(r.m_resItem.m_itemData.m_shared.m_name) : 0);
            yield return W(0.3f);
            // Besides the materials, it wants no record left, 60% health and the old factor
            // restored, a future KReady, and a reported re-assembly equal to
            // siege.transfer-seconds.
            Check(SiegeMaster.Packed.Count == 0 && Near(bigger.Health, healthBefore) && Near(bigger.Snapshot.Factor[0], factorBefore)
                  && Zdo(bigger).GetLong(SiegeMaster.KReady, 0L) > SiegeMaster.NowMs && Near(SiegeMaster.LastReady, Tunables.Of("siege.transfer-seconds"))
                  && materialsAfter == materialsBefore,
                  $"Field Forge: set up again - durability {bigger.Health:0} (was {healthBefore:0}), damage factor {bigger.Snapshot.Factor[0]:0.00} (was {factorBefore:0.00}, not the new +200% row), re-assembling {SiegeMaster.LastReady:0.0} s, materials {materialsBefore} -> {materialsAfter}");
            yield return W(0.6f);
            yield return Spotted(bigger, bigger.transform.position + Vector3.up, "field-forge", 0f);
            Cue("Field Forge unpack", SiegeFx.Cue.Unpack);
            yield return Tidy();

            // 22 - the hover text names the notables
            Rows(limitRow, Trained(Stat.RatchetBlow), Trained(Stat.IronFooting));
            // Both notables are trained and the unit is repaired, so the hover text must name
            // Ratchet and Iron Footing.
            yield return W(0.2f);
            BallistaPiece hovered = Set(p.transform.position + fwd * 4f, true);
            Repair(hovered, 0.5f);
            yield return W(0.3f);
            string hover = hovered.Turret.GetHoverText();
            Check(hover.Contains("Ratchet") && hover.Contains("Iron Footing"), "hover: " + hover.Replace("\n", " | "));
            hovered = null;
            yield return Tidy();

            // 23 - the ballista on the head
            Rows(limitRow, new Mod(Stat.RidesOnHead, 1f) { Overs = new[] { Subject.Ballista } });
            // The head variant is reset right after the RidesOnHead row is set.
            SiegeHead.Reset();
            yield return W(0.5f);
            // CantPlace returns a reason string when ground set-up is refused, and null otherwise.
            string refused = Ballista.CantPlace(p);
            // Even with limitRow's flat +8, the limit must read 1 and ground set-up must be
            // refused.
            Check(Ballista.Limit(Progress.Current.Stats) == 1 && refused != null, $"Ballista on the Head: limit {Ballista.Limit(Progress.Current.Stats)} with +5 limit rows (want 1), ground set-up refused «{refused ?? "none"}»");
            // A boar is spawned 9 m ahead as a target. It is snapped to the ground plus 0.2 m,
            // calmed and given 5000 health so it outlives the five seconds of fire.
            Character boar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), p.transform.position + fwd * 9f + Vector3.up * 0.2f, Quaternion.identity).GetComponent<Character>();
            Vector3 tpos = boar.transform.position; tpos.y = CreatureGround(tpos) + 0.2f; boar.transform.position = tpos;
            Calm(new List<Character> { boar });
            boar.SetMaxHealth(5000f); boar.SetHealth(5000f);
            int boltsBefore = bolts != null ? p.GetInventory().CountItems(bolts.m_shared.m_name) : 0;
            float hpBefore = boar.GetHealth();
            yield return W(5f);
            // Shots fired and bolts spent over the wait; spent compares against the count taken
            // just before.
            int heads = SiegeHead.Shots, spent = boltsBefore - (bolts != null ? p.GetInventory().CountItems(bolts.m_shared.m_name) : 0);
            ZDO zdo = p.m_nview.GetZDO();
            // The player's ZDO string "pt_hb_xb" must hold the crossbow prefab name while the head
            // ballista is active.
            Check(heads > 0 && spent > 0 && boar.GetHealth() < hpBefore && zdo.GetString("pt_hb_xb", "") == "CrossbowArbalest", $"Ballista on the Head shoots: {heads} shots, {spent} bolts paid, boar {hpBefore:0} -> {boar.GetHealth():0}, crossbow on the head «{zdo.GetString("pt_hb_xb", "")}», last refusal «{SiegeHead.LastRefusal ?? "none"}» (want > 0, > 0, lower, CrossbowArbalest)");
            SiegeHead.View view = p.GetComponent<SiegeHead.View>();
            Check(view != null && GameObject.Find("PT_HeadBallista") != null, $"the crossbow is drawn over the head: view {view != null}, model {GameObject.Find("PT_HeadBallista") != null}");

            // its hits are credited to the builder
            HitData headHit = new HitData { m_hitType = HitData.HitType.Turret };
            // A turret-type hit marked with the player's ZDOID must resolve back to the player
            // through KillCredit.Of.
            Ballista.Mark(headHit, p.GetZDOID());
            Check(KillCredit.Of(headHit) == p, "its blows credit the builder: " + (KillCredit.Of(headHit) != null ? KillCredit.Of(headHit).GetPlayerName() : "nobody"));
            // Removes every bolt (99999 is above the 400 given), so the head ballista has no
            // active ammunition.
            if (bolts != null) p.GetInventory().RemoveItem(bolts.m_shared.m_name, 99999);
            int headShots = SiegeHead.Shots;
            yield return W(2.5f);
            Check(SiegeHead.Shots == headShots, $"no active bolts: {SiegeHead.Shots - headShots} shots in 2.5 s (want 0), refusal «{SiegeHead.LastRefusal}»");
            // Gives 50 bolts and equips them again; shots must resume within 3 s.
            bolts = p.GetInventory().AddItem("BoltIron", 50, 1, 0, 0L, "", false, false);
            if (bolts != null) p.EquipItem(bolts, true);
            int headShot = SiegeHead.Shots;
            yield return W(3f);
            Check(SiegeHead.Shots > headShot, $"bolts activated again: {SiegeHead.Shots - headShot} shots in 3 s (want > 0)");

            // and the node is taken off again
            if (boar != null) ZNetScene.instance.Destroy(boar.gameObject);
            // Empty rows take the head node off. The ZDO crossbow string must clear to empty.
            Rows();
            yield return W(0.4f);
            Check(zdo.GetString("pt_hb_xb", "") == "", "the node taken off: crossbow off the head «" + zdo.GetString("pt_hb_xb", "") + "» (want none)");
            boar = null; zdo = null;
        }
        finally
        {
            // Runs on normal completion and if the enumerator is disposed: it clears the forced
            // environment, puts the gate back as found and unpins the roll.
            if (env != null) { env.m_debugTimeOfDay = false; env.SetForceEnvironment(""); }
            Link.Allow(ballistaGate, gateBefore);
            UnpinSkillRoll();
        }
        yield return W(1.5f);
        Ballista.Refresh(true);                         // the tool back on the build menu
        yield return W(1f);
        // Sums up the run: OK with no failed checks, otherwise the count from bad.
        string outcome = bad == 0 ? "OK" : bad + " problem(s)";
        Line($"siege: {outcome}");
        Line("  errors: " + ErrStop());
    }
}
