/*
 * Runs one long coroutine that checks the meta gems from end to end. It builds test boards through
 * GemPlayer.TestSet, rebuilds the scheme with Invalidate, and feeds synthetic hit events through
 * GemRuntime.Fire. It then reads MetaEnergy, SpellGems and SpellLooks counters to judge each
 * result with Ac, which raises acBad on failure. The order matters: energy, cooldown and
 * round-robin checks come first, the cooldown tunable is zeroed only after its own check, and the
 * every-spell sweep runs last on a staff. A finally block undoes the board, foes, tunables, aim
 * override and controller state whatever point the round stops at.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gear;
using PassiveTree.Gems;
using PassiveTree.Ravens;
using UnityEngine;

namespace PassiveTree
{
    // ===================================================================
    // The meta-gem energy round: gain, cooldown, reserve, supports,
    // triggered damage, the HUD bar and every spell's look.  The board,
    // the foes and the cooldown tunable are put back when it ends.
    // ===================================================================
    public static partial class SelfTest
    {
        /// <summary>
        /// A coroutine: it yields waits, arena moves and screenshots, so a caller must run it
        /// through the coroutine system for the checks to happen in time.
        /// </summary>
        private static System.Collections.IEnumerator MetaEnergy1121Step(Player p)
        {
            // Paired with ErrStop at the end, which reports the errors seen in between on the
            // summary line.
            ErrStart();
            // Each failed Ac check raises acBad; the summary prints "OK" only when it is still
            // zero.
            acBad = 0;
            // Kept as a variable because later steps pass it back to Rows to restore the eitr row
            // after swapping in other rows.
            Mod eitr = new Mod(Stat.MaxEitrFlat, 600f);
            Clear(p);
            Rows(eitr, new Mod(Stat.MaxStaminaFlat, 500f));
            p.SetGodMode(true);   // the foes' blows must not end the round
            PinSkillRoll();

            yield return ToArena(p);
            // Saved as raw text; if it is null, the finally block puts down a fresh board instead.
            string position = GemPlayer.Raw;   // restored when the round ends
            List<Character> placed = new List<Character>();
            GemRuntime.ForceProc = false;
            GemRuntime.NoRest = false;

            try
            {
            // Set for the whole round and cleared again in the finally block.
            GemPlayer.CombatLockOff = true;
            // The facing is flattened to the ground plane and normalised, so the 16 candidate
            // directions below stay horizontal.
            Vector3 pos = p.transform.forward; pos.y = 0; pos.Normalize();
            // 16 steps of 22.5 degrees cover the full circle; a direction is taken only if neither
            // the eye-height ray nor the knee-height ray hits a solid within 16 units. If no
            // direction is clear, pos keeps the original facing.
            for (int k = 0; k < 16; k++)   // prefer a clear ground direction
            {
                Vector3 d = Quaternion.AngleAxis(22.5f * k, Vector3.up) * pos;
                if (Physics.Raycast(p.GetEyePoint(), d, 16f, RecallThrow.Solids, QueryTriggerInteraction.Ignore)
                    || Physics.Raycast(p.transform.position + Vector3.up * 0.5f, d, 16f,
                                       RecallThrow.Solids, QueryTriggerInteraction.Ignore)) continue;
                pos = d; break;
            }
            p.transform.rotation = Quaternion.LookRotation(pos);
            PlayerController mover = p.GetComponent<PlayerController>();
            // With the controller off, player input cannot turn the player away from the chosen
            // direction during the round; the finally block turns it back on.
            if (mover != null) mover.enabled = false;
            // The look yaw and pitch are set as well as the transform, so the aim matches the body
            // facing.
            p.m_lookYaw = Quaternion.LookRotation(pos);
            p.m_lookPitch = 0f;

            // The meta gem sits at the centre cell; both spells sit directly beside it, left and
            // right. outer (1,1) neighbours the first spell, and under (0,-1) neighbours only the
            // meta gem.
            Cell energy = GbAt(0, 0), spell = GbAt(1, 0), second = GbAt(-1, 0), outer = GbAt(1, 1), under = GbAt(0, -1);
            List<GemDef> spells = GemCatalog.Own.Where(g => g.IsSpell).ToList();
            // The expected spell count is the fixed base plus the lengths of the four id arrays,
            // so adding ids to any of those arrays raises it automatically.
            int expect = 17 + DropSpells.Ids.Length + NewSpells.Ids.Length + RavenGems.SpellIds.Length
                         + RavenGems.MoveIds.Length + 2;
            // The message names only gems that lack the Spell tag or have a non-positive cost; a
            // wrong rank fails the check without being named.
            Ac(spells.Count == expect && spells.All(g => g.Has(Tag.Spell) && g.P("cost") > 0 && g.Rank == 15),
               string.Format("{0} spell gems, every one Spell-tagged with an eitr cost and 15 levels ({1}{2})",
                             expect, spells.Count, string.Concat(spells.Where(g => !g.Has(Tag.Spell) || g.P("cost") <= 0).Select(g => " !" + g.Id).ToArray())));
            string[] asked = { "storm-proc", "bat-proc", "effect-death-fire", "effect-death-bleed", "effect-target-life" };
            // Each listed gem must have its own level at 4 or above, while AskLevel at that level
            // returns exactly 4, so the level it asks for is held at 4.
            Ac(asked.All(id => GemCatalog.Find(id).P("level") >= 4 && GemTune.AskLevel(GemCatalog.Find(id), GemCatalog.Find(id).P("level")) == 4),
               "the former boss spells ask a cut level, no boss: " + string.Join(AgComma, asked.Select(GemText.Named).ToArray()));
            GemDef surge = GemCatalog.Find("meta-surge"), spare = GemCatalog.Find("meta-spare");
            Ac(surge != null && surge.Meta && spare != null && spare.Meta,
               "the meta gems' supports: Surging Current, Spare Spark");

            // An instance reads back from its own text, and so re-levels.
            GemInstance fire = GemInstance.Parse("effect-fire~migr1~8~2");
            GemInstance surgeOld = GemInstance.Parse("storm-proc~migr2~3~1");
            // An item is built only when the parse succeeded, so the reads on item below never see
            // a null instance.
            ItemDrop.ItemData item = fire == null ? null : GemItems.ItemOf(fire);
            // The parsed gem must be a spell, show the localised Magma Strike name and keep rank
            // 8. The older storm-proc text must land on the level that LevelOfTier gives for tier
            // 3. The item made from the instance must read back the same definition and rank.
            bool mig = fire != null && fire.Def.IsSpell && GemCatalog.Name(fire.Def) == L.Id("gem.effect-fire.name", "Magma Strike")
                       && fire.Rank == 8
                       && surgeOld != null && surgeOld.Rank == GemItems.LevelOfTier(surgeOld.Def, 3)
                       && item != null && GemItems.DefOf(item) == fire.Def && GemItems.InstanceOf(item).Rank == 8;
            Ac(mig, string.Format("migration: Fire Burst ~8 -> {0} «{1}» level {2}; Eikthyr's Spark rank 3 of rev 1 -> level {3}; the item reads back {4}",
                                  fire == null ? null : fire.Def.Id, fire == null ? "-" : GemCatalog.Name(fire.Def),
                                  fire == null ? (int?)null : fire.Rank,
                                  surgeOld == null ? (int?)null : surgeOld.Rank, item == null ? AgNone : GemItems.DefOf(item)?.Id));

            // A saved board from before the change reads back with the
            // spell on its cell.
            BoardState legacy = BoardState.Parse("v1|0|c00|c00=effect-fire~migr1~8~2;c01=activate-hit~migr3~1~2|||");
            // At is read several times; each read is guarded by the null check on legacy that
            // comes before it in the chain.
            bool old = legacy != null && legacy.At("c00") != null && legacy.At("c00").Def.IsSpell
                       && legacy.At("c00").Rank == 8;
            Ac(old, string.Format("a saved board keeps the gem on its cell as the spell: {0} level {1}",
                                  legacy == null ? null : legacy.At("c00")?.Def.Id, legacy == null ? (int?)null : legacy.At("c00")?.Rank));

            // The sword is the weapon behind every synthetic hit event until the staff section.
            ItemDrop.ItemData weapon = Give(p, "SwordIron");
            yield return Wield(p, weapon, 4f);

            // A foe four units away is the target of the On Hit events. It goes into placed so the
            // finally block removes it if the round stops early.
            Character foe = GbFoe(p, 4f);
            placed.Add(foe);
            yield return W(0.6f);

        // On Hit: its gain an event and its full mark.
        GemPlayer.TestSet(GbBoard((energy.Id, "activate-hit"), (spell.Id, "spell-mire-bloom"), (second.Id, "spell-wind-at-heel")));
        GemPlayer.Invalidate();
        yield return W(ArenaBumpsMax);

        // Nodes are keyed by cell id, so the meta gem's node is looked up through the id of its
        // cell.
        Scheme sc = GemPlayer.Scheme;
        Node meta = sc.Nodes[energy.Id];
        // These base values drive the later arithmetic: at 15 energy an event and 100 to fill,
        // seven events are needed.
        float gain = MetaEnergy.Gain(meta), full = MetaEnergy.Full(meta);
        Ac(meta.Works && Mathf.Abs(gain - 15f) < 0.01f && Mathf.Abs(full - 100f) < 0.01f,
           string.Format("On Hit: +{0:0.#} energy an event, full at {1:0}", gain, full));

        // A fire starts the cooldown; a full gem waits it out.
        float haveCd = MetaEnergy.Cooldown(meta);
        MetaEnergy.Set(meta, full);
        // A large eitr top-up keeps eitr from being the reason a fire is held back in the cooldown
        // checks.
        p.AddEitr(9999);
        int firesBefore = MetaEnergy.Fires;
        // Each synthetic hit gets its own numeric attack id. The 7000xx ranges differ per section
        // so no event repeats an earlier id by accident.
        GemRuntime.Fire(MeHit(p, foe, weapon, 700001));
        bool startsCooldown = MetaEnergy.Fires == firesBefore + 1 && MetaEnergy.CooldownLeft(meta) > 0f;

        MetaEnergy.Set(meta, full);                                 // a second event inside the cooldown
        GemRuntime.Fire(MeHit(p, foe, weapon, 700002));
        // Inside the cooldown the fire count must not move, and the set energy must stay at full
        // rather than being spent.
        bool stopsInside = MetaEnergy.Fires == firesBefore + 1 && MetaEnergy.Fill(meta) > 0.99f;

        // The wait is the measured cooldown plus 0.2 s of margin. The energy is still full from
        // the previous step, so this single hit should fire.
        yield return W(haveCd + 0.2f);                              // the cooldown run out
        GemRuntime.Fire(MeHit(p, foe, weapon, 700003));
        bool fires = haveCd > 0f && startsCooldown && stopsInside && MetaEnergy.Fires == firesBefore + 2;
        Ac(fires, string.Format("cooldown {0:0.##} s: fired {1}, a full gem held during it {2}, fired again after it ({3})",
                                haveCd, startsCooldown, stopsInside, MetaEnergy.Fires - firesBefore));
        // A zero cooldown lets the repeated fills below fire on every fill; the finally block
        // passes null to drop the override.
        Tunables.TestSet("gem.activate-hit.cooldown", 0f);

        // A full gem works once EVERY held event has given its amount.
        MetaEnergy.Clear(); MetaEnergy.Set(meta, 0);
        p.AddEitr(9999);
        int before = MetaEnergy.Fires;
        // Worked example: 100 / 15 = 6.67, and the tiny subtraction keeps exact multiples from
        // rounding up, so eventsNeeded = 7. atLeast = 6 * 15 / 100 = 0.9 is the fill after six
        // hits.
        int eventsNeeded = Mathf.CeilToInt(full / gain - 1e-4f);
        float atLeast = (eventsNeeded - 1) * gain / full;
        for (int r = 0; r < eventsNeeded - 1; r++) GemRuntime.Fire(MeHit(p, foe, weapon, 700100 + r));
        float withoutOne = MetaEnergy.Fill(meta);
        // The last loop id, 700100 + eventsNeeded - 2, is sent twice more. The same attack must
        // add nothing, so the fill stays at atLeast.
        GemRuntime.Fire(MeHit(p, foe, weapon, 700100 + eventsNeeded - 2));                          // a gain already given
        GemRuntime.Fire(MeHit(p, foe, weapon, 700100 + eventsNeeded - 2));
        bool noDouble = Mathf.Abs(MetaEnergy.Fill(meta) - atLeast) < 0.01f;
        // A fresh id gives the seventh gain and fills the gem. The check allows the fill left
        // afterwards to be up to the overflow: 7 * 15 / 100 - 1 = 0.05, so below 0.06.
        GemRuntime.Fire(MeHit(p, foe, weapon, 700190));
        bool notBefore = Mathf.Abs(withoutOne - atLeast) < 0.01f && noDouble && MetaEnergy.Fires == before + 1
                         && MetaEnergy.Fill(meta) < 0.01f + Mathf.Max(0f, eventsNeeded * gain / full - 1f);
        Ac(notBefore, string.Format("energy: {0} hits {1:0}%, the same attack again adds nothing {2}, the {3}th fires one spell ({4}) and empties it ({5:0}%)",
                                    eventsNeeded - 1, withoutOne * 100f, noDouble, eventsNeeded,
                                    MetaEnergy.Fires - before, MetaEnergy.Fill(meta) * 100f));

        // A round robin over the two spells.
        MetaEnergy.Order.Clear();
        // With the cooldown at zero, 4 * 7 = 28 hits give 420 energy, enough for four fills. The
        // order list must then alternate between the two spells, A B A B.
        for (int r = 0; r < eventsNeeded * 4; r++) GemRuntime.Fire(MeHit(p, foe, weapon, 700200 + r));
        List<string> order = MetaEnergy.Order.ToList();
        bool rotates = order.Count == 4 && order[0] != order[1] && order[0] == order[2] && order[1] == order[3];
        Ac(rotates, "round robin: " + string.Join(" -> ", order.ToArray()));

        // The triggered spell spent eitr as a cast from the hotbar does.
        MetaEnergy.Set(meta, full);
        float eitrBefore = p.GetEitr();
        GemRuntime.Fire(MeHit(p, foe, weapon, 700300));
        // The drop in eitr across the fire must match the spell's recorded cost within 0.6, as a
        // hotbar cast would spend.
        float spent = eitrBefore - p.GetEitr();
        Ac(Mathf.Abs(spent - MetaEnergy.LastCost) < 0.6f && MetaEnergy.LastCost > 0f,
           string.Format("the triggered {0} paid its eitr: {1:0.#} (cost {2:0.#})",
                         MetaEnergy.LastSpell, spent, MetaEnergy.LastCost));

        // Energy full and no eitr: nothing fires, the energy stays full.
        MetaEnergy.Set(meta, full);
        // Spending all current eitr leaves none, so the full gem cannot pay. Starved must rise and
        // Waiting must report the held charge.
        p.UseEitr(p.GetEitr());
        int firesWhenEmpty = MetaEnergy.Fires, starved = MetaEnergy.Starved;
        GemRuntime.Fire(MeHit(p, foe, weapon, 700400));
        bool waits = MetaEnergy.Fires == firesWhenEmpty && MetaEnergy.Starved > starved
                     && MetaEnergy.Fill(meta) > 0.99f
                     && MetaEnergy.Waiting(meta);
        // After the refill, the next new hit must fire the held energy with no further gain.
        p.AddEitr(9999);
        GemRuntime.Fire(MeHit(p, foe, weapon, 700401));
        Ac(waits && MetaEnergy.Fires == firesWhenEmpty + 1,
           string.Format("no eitr: nothing fired, the energy stayed full and waits ({0}); with eitr the next hit fired ({1})",
                         waits, MetaEnergy.Fires - firesWhenEmpty));

        // The reserve: the two spells are reserved while the gem works.
        float cost = GemCatalog.Find("spell-mire-bloom").P("cost") + GemCatalog.Find("spell-wind-at-heel").P("cost");
        // Read from the board that is still in place, which has no supports, so it should equal
        // the plain sum of the two costs.
        float reserve = GemPlayer.Scheme.Nodes[energy.Id].Reserve;
        // Long Seal goes on the outer cell, which neighbours only Mire Bloom, so only that spell's
        // cost is scaled.
        GemPlayer.TestSet(GbBoard((energy.Id, "activate-hit"), (spell.Id, "spell-mire-bloom"),
                                  (second.Id, "spell-wind-at-heel"), (outer.Id, "duration")));
        GemPlayer.Invalidate();
        yield return W(0.2f);
        Scheme after = GemPlayer.Scheme;
        // Worked example: for a Mire Bloom cost of 20 and a Long Seal cost value of 0.5, the
        // reserve is 20 * 1.5 = 30 plus Wind at Heel's unchanged cost.
        float expected = GemCatalog.Find("spell-mire-bloom").P("cost") * (1f + GemCatalog.Value(GemCatalog.Find("duration"), "cost"))
                         + GemCatalog.Find("spell-wind-at-heel").P("cost");
        Ac(Mathf.Abs(reserve - cost) < 0.6f && Mathf.Abs(after.Nodes[energy.Id].Reserve - expected) < 0.6f
           && after.Reserved >= expected - 0.6f,
           string.Format("reserve: {0:0.#} = the costs {1:0.#}; Long Seal beside Mire Bloom -> {2:0.#} (expected {3:0.#}), board reserves {4:0.#}",
                         reserve, cost, after.Nodes[energy.Id].Reserve, expected, after.Reserved));

        // No maximum eitr for the reserve.
        Mod cut = new Mod(Stat.MaxEitrFlat, -1000f);
        // Only the -1000 row is passed, so the +600 eitr row is left out while it is active.
        Rows(cut);
        // The wait comes before Invalidate, so the rebuilt scheme sees the cut maximum.
        yield return W(0.4f);
        GemPlayer.Invalidate();
        after = GemPlayer.Scheme;
        // Below its reserve the gem suspends; the spell beside it stays idle.
        Ac(after.Nodes[energy.Id].State == NodeState.Suspended
           && after.Nodes[spell.Id].State == NodeState.Idle,
           string.Format("no maximum eitr for the reserve: the meta gem {0}, its spell {1}",
                         after.Nodes[energy.Id].State, after.Nodes[spell.Id].State));
        // The +600 row comes back, and the wait lets it apply before the next board is set.
        Rows(eitr);
        yield return W(0.4f);

        // The meta gem's own supports: Surging Current raises the gain,
        // Spare Spark keeps the energy.
        GemPlayer.Invalidate();
        GemPlayer.TestSet(GbBoard((energy.Id, "activate-hit"), (spell.Id, "spell-mire-bloom"),
                                  (second.Id, "spell-wind-at-heel"), (under.Id, "meta-surge")));
        GemPlayer.Invalidate();
        yield return W(0.2f);
        Scheme growing = GemPlayer.Scheme;
        Node growNode = growing.Nodes[energy.Id];
        float heldGain = MetaEnergy.Gain(growNode);
        // Worked example: if the meta-surge gain value were 0.5, the expected gain would be 15 *
        // 1.5 = 22.5 an event.
        float surgeUp = 15f * (1f + GemCatalog.Value(GemCatalog.Find("meta-surge"), "gain"));
        // The meta gem must list exactly one support. The message prints the support node's own
        // Supporting count.
        Ac(growing.Nodes[under.Id].Works && growNode.Supports.Count == 1
           && Mathf.Abs(heldGain - surgeUp) < 0.05f,
           string.Format("Surging Current on On Hit: +{0:0.#} energy an event (expected {1:0.#}); it supports {2} gem(s)",
                         heldGain, surgeUp, growing.Nodes[under.Id].Supporting.Count));

        GemPlayer.TestSet(GbBoard((energy.Id, "activate-hit"), (spell.Id, "spell-mire-bloom"),
                                  (second.Id, "spell-wind-at-heel"), (under.Id, "meta-spare")));
        GemPlayer.Invalidate();
        yield return W(0.2f);
        Scheme keeping = GemPlayer.Scheme;
        Node keepNode = keeping.Nodes[energy.Id];
        float keep = MetaEnergy.KeepChance(keepNode);
        Ac(Mathf.Abs(keep - GemCatalog.Value(GemCatalog.Find("meta-spare"), "keep")) < 0.01f,
           string.Format("Spare Spark: {0:0}% chance to keep the energy", keep * 100f));

        // The stat: a 100% chance keeps the energy full after a fire.
        Mod sure = new Mod(Stat.EnergyKeepChance, 1f) { Form = Form.Flat };
        Rows(eitr, sure);
        yield return W(0.4f);
        GemPlayer.Invalidate();
        keepNode = GemPlayer.Scheme.Nodes[energy.Id];
        // The keep node is read from the rebuilt scheme, because the stat row changed after the
        // last scheme was taken.
        MetaEnergy.Set(keepNode, MetaEnergy.Full(keepNode));
        p.AddEitr(9999);
        int firesKept = MetaEnergy.Fires, keptBefore = MetaEnergy.Kept;
        GemRuntime.Fire(MeHit(p, foe, weapon, 700500));
        // Kept must rise by one together with the fire, and the fill must still read full
        // afterwards.
        Ac(MetaEnergy.Fires == firesKept + 1 && MetaEnergy.Kept == keptBefore + 1
           && MetaEnergy.Fill(keepNode) > 0.99f,
           string.Format("a 100% chance not to spend: the spell fired, the energy stayed full ({0:0}%)",
                         MetaEnergy.Fill(keepNode) * 100f));
        Rows(eitr);
        yield return W(0.4f);

        // A triggered spell shows the Triggered tag, and a row that asks
        // triggered skills reads as such.
        weapon.m_shared.m_damages.m_frost = 30f;
        GemPlayer.TestSet(GbBoard((energy.Id, "activate-hit"), (spell.Id, "ice-on-adrenaline")));
        GemPlayer.Invalidate();
        yield return W(0.2f);

        Node ice = GemPlayer.Scheme.Nodes[spell.Id];
        // FirstOrDefault on the key/value pairs yields a pair with a null Value when no GemRowTags
        // entry exists, so the ?? turns that into an empty string.
        string iceTags = GemText.Properties(GemItems.ItemOf(ice.Gem)).ToList().FirstOrDefault(e => e.Key == "GemRowTags").Value ?? "";
        // A +50% increased-damage row limited to triggered skills. Its text must contain
        // "triggered" for the check to pass.
        Mod row = new Mod(Stat.DamagePct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.TriggeredSkill } };
        string rowText = StatText.DescribeMod(row);
        Ac(GemCast.Triggered(ice)
           && iceTags.Contains(GemCatalog.TagWord(Tag.Triggered))
           && rowText.ToLowerInvariant().Contains("triggered"),
           string.Format("Triggered: on the gem beside its meta gem {0}; its tags «{1}»; the chip's row «{2}»",
                         GemCast.Triggered(ice), iceTags, rowText));

        // A TRIGGERED blow: its tag, and a 100% more damage that only a
        // triggered skill asks.
        Node check = GemPlayer.Scheme.Nodes[energy.Id];
        Character berserk = GbFoe(p, 2.5f);
        placed.Add(berserk);
        yield return W(0.5f);
        float hpBefore = berserk.GetHealth();
        // 100 is the full mark checked earlier, so the next new hit fires.
        MetaEnergy.Set(check, 100f);
        GemRuntime.Fire(MeHit(p, berserk, weapon, 700600));
        yield return W(0.2f);
        // Taken after the wait, so the blow recorded is the one from this fire.
        HitData blow = GemHits.LastDealt;
        float burst = hpBefore - berserk.GetHealth();
        bool carriesTag = blow != null && (CriticalHits.TagsOf(blow) & HitTag.Triggered) != 0;
        // The second blow runs with +100% increased damage for triggered skills. The stats are
        // given time to apply and the scheme is rebuilt before the fire.
        Rows(eitr, new Mod(Stat.DamagePct, 1f) { Form = Form.Inc, Overs = new[] { Subject.TriggeredSkill } });
        yield return W(0.4f);
        GemPlayer.Invalidate();
        int built = GemCast.Built;
        int fired  = MetaEnergy.Fires;
        ((Character)p).AddEitr(9999);
        check = GemPlayer.Scheme.Nodes[energy.Id];
        float dented = berserk.GetHealth();
        MetaEnergy.Set(check, 100f);
        GemRuntime.Fire(MeHit(p, berserk, weapon, 700601));
        yield return W(0.2f);
        float bursting = dented - berserk.GetHealth();
        // A diagnostic line only: it shows fires, builds, target death and the stat value the row
        // gives, to explain a failed comparison.
        Line(string.Format("  (second blow: fired {0}, built {1}, target dead {2}, row {3:0.##})",
                           MetaEnergy.Fires - fired, GemCast.Built - built,
                           berserk == null || berserk.IsDead(),
                           Progress.Current?.Stats?.Get(Stat.DamagePct, Subjects.Of(new[] { Subject.TriggeredSkill }))));
        // Requiring more than 1.4 times the first blow's damage accepts any rise of at least 40%,
        // not an exact doubling.
        Ac(carriesTag && burst > 0f && bursting > burst * 1.4f,
           string.Format("the triggered blow carries HitTag.Triggered {0}; +100% damage with triggered skills: {1:0.#} -> {2:0.#}",
                         carriesTag, burst, bursting));
        Rows(eitr);
        yield return W(ArenaBumpsMax);
        weapon.m_shared.m_damages.m_frost = 0f;
        // The berserk foe is killed and taken out of placed, so the finally block does not try to
        // kill it a second time.
        GbKill(berserk);
        placed.Remove(berserk);

        // A sword's hit triggers Blade Vortex: its blades strike the foe.
        GemPlayer.TestSet(GbBoard((energy.Id, "activate-hit"), (spell.Id, "spell-blade-vortex")));
        GemPlayer.Invalidate();
        yield return W(ArenaBumpsMax);
        MetaEnergy.Set(GemPlayer.Scheme.Nodes[energy.Id], 100f);
        ((Character)p).AddEitr(9999);
        Character victim = GbFoe(p, 1.8f);
        placed.Add(victim);
        yield return W(0.5f);
        int vRuns = SpellGems.Runs, vHitsBefore = SpellGems.VortexHits;
        float vHpBefore = victim.GetHealth();
        HitData plantHit = new HitData();
        // A real hit is built from the sword's damage and applied directly to the victim, so Blade
        // Vortex is triggered through the ordinary damage path rather than GemRuntime.Fire. The
        // hit direction is the clear direction found at the start.
        plantHit.m_skill = Skills.SkillType.Swords; plantHit.m_point = victim.GetCenterPoint(); plantHit.m_dir = pos; plantHit.m_damage = weapon.GetDamage();
        plantHit.SetAttacker(p);
        victim.Damage(plantHit);
        yield return W(ArenaFlat);
        HitData.DamageTypes vBase = SpellGems.LastBase;
        // The vortex base must take slash from the sword and carry no fire or blunt; pierce is
        // only printed.
        Ac(SpellGems.Runs > vRuns && SpellGems.LastRun == "spell-blade-vortex" && SpellGems.LastTriggered
           && vBase.m_slash > 0 && vBase.m_fire <= 0 && vBase.m_blunt <= 0,
           string.Format("a sword's hit triggered Blade Vortex: its base slash {0:0.#}, pierce {1:0.#}, nothing else ({2})",
                         vBase.m_slash, vBase.m_pierce, SpTypes(vBase)));
        // Beyond running, the blades must register hits, lower the victim's health and have at
        // least three blades drawn.
        Ac(SpellGems.VortexHits > vHitsBefore && victim.GetHealth() < vHpBefore
           && SpellLooks.VortexBlades(p) >= 3,
           string.Format("the blades struck: {0} hits, {1:0} damage, {2} blades drawn",
                         SpellGems.VortexHits - vHitsBefore, vHpBefore - victim.GetHealth(),
                         SpellLooks.VortexBlades(p)));
        yield return Shot("meta-sword-vortex", 0.1f);

        // The HUD counter must rise within 0.8 s while the meta gem has energy.
        int bars = MetaEnergy.HudBars;
        yield return W(0.8f);
        Ac(MetaEnergy.HudBars > bars, string.Format("the HUD shows the meta gem's energy bar ({0} updates)",
                                                    MetaEnergy.HudBars - bars));

        // Magma Strike off a sword: it fires with none of its own types.
        GemPlayer.TestSet(GbBoard((energy.Id, "activate-hit"), (spell.Id, "effect-fire")));
        GemPlayer.Invalidate();
        yield return W(0.2f);
        MetaEnergy.Set(GemPlayer.Scheme.Nodes[energy.Id], 100f);
        int fbefore = MetaEnergy.Fires, rbefore = SpellGems.Runs;
        ((Character)p).AddEitr(9999);
        GemRuntime.Fire(MeHit(p, victim, weapon, 700700));
        yield return W(1.4f);
        HitData.DamageTypes ft = SpellGems.LastBase;
        // Magma Strike must fire off the sword, and its base must carry no fire or blunt, since
        // the sword has neither.
        Ac(MetaEnergy.Fires == fbefore + 1 && SpellGems.Runs > rbefore && SpellGems.LastRun == "effect-fire"
           && ft.m_fire <= 0 && ft.m_blunt <= 0,
           string.Format("no own types on the weapon (a sword, Magma Strike): it fired ({0}, {1}) with no damage of its types ({2})",
                         MetaEnergy.Fires - fbefore, SpellGems.LastRun, SpTypes(ft)));

        GbKill(victim); placed.Remove(victim);

        // The board cell of the meta gem shows its energy.
        GemPlayer.TestSet(GbBoard((energy.Id, "activate-hit"), (spell.Id, "spell-mire-bloom")));
        GemPlayer.Invalidate();
        yield return W(0.2f);
        // 60 of a full 100 should show as 0.6 on the board cell, within the LumClipMax tolerance.
        MetaEnergy.Set(GemPlayer.Scheme.Nodes[energy.Id], 60f);
        InventoryGui game = InventoryGui.instance;
        // If the module is switched off, it is switched on for this check and switched back off
        // afterwards.
        bool mineOn = Gear.Module.Enabled != null && Gear.Module.Enabled.Value;
        if (Gear.Module.Enabled != null && !mineOn)
        {
            Gear.Module.Enabled.Value = true;
            yield return W(0.6f);
        }
        HexView.EnergyShown = -1f;           // the first window builds the bar at its true fill, not a reused one
        game.Show(null, 1);
        yield return W(0.6f);
        Gear.Module.ShowSkills();
        yield return W(0.8f);
        Ac(Mathf.Abs(HexView.EnergyShown - 0.6f) < LumClipMax,
           string.Format("the board cell of the meta gem shows its energy: {0:0}%", HexView.EnergyShown * 100f));
        yield return Shot("meta-board-bar", 0.2f);
        game.Hide();
        yield return W(ArenaBumpsMax);
        if (Gear.Module.Enabled != null && !mineOn) Gear.Module.Enabled.Value = false;

        // A spell with no meta gem is the staff's alternative attack: a
        // hand cast with the staff's fire and blunt, its poison left out.
        ItemDrop.ItemData staff = Give(p, "StaffFireball");
        // The spell sits on the centre cell with no meta gem beside it. SchemeChanged, wielding
        // the staff and AltAttacks.Refresh then rebuild the staff's alternative attack in that
        // order.
        GemPlayer.TestSet(GbBoard((energy.Id, "effect-fire")));
        GemPlayer.Invalidate();
        GemRuntime.SchemeChanged();
        yield return W(ArenaBumpsMax);

        yield return Wield(p, staff, 4f);
        AltAttacks.Refresh();
        yield return W(ArenaBumpsMax);

        staff.m_shared.m_damages.m_blunt = Mathf.Max(staff.m_shared.m_damages.m_blunt, 10f);   // the spell's own physical
        // The poison is set on purpose, so the later check that it is left out has something to
        // leave out.
        staff.m_shared.m_damages.m_poison = 25f;
        Character enemy = GbFoe(p, 6f);
        placed.Add(enemy);
        yield return W(0.6f);

        SpAim(p, enemy);
        Ac(GemPlayer.Scheme.Hand?.Def.Id == "effect-fire"
           && SpellGems.IsHand(staff.m_shared.m_secondaryAttack),
           "a spell with no meta gem is the staff's alternative attack: " + GemPlayer.Scheme.Hand?.Def.Id + AgComma
           + AltAttacks.MadeBy(staff.m_shared.m_secondaryAttack)?.Id);
        ((Character)p).AddEitr(9999);
        float eitrAtCast = p.GetEitr();
        int hc0 = SpellGems.HandCasts;
        float enemyHp = enemy.GetHealth();
        SpellGems.TestAim = enemy;
        int refusedBefore = SpellGems.Refused;
        // The second argument asks for the alternative attack, and the diagnostic line below
        // prints whether it started and what it was made from.
        bool altAttack = ((Character)p).StartAttack(null, true);
        int triggersBefore = SpellGems.TriggersSeen;
        Line(string.Format("  (alt attack started {0}, refused {1}, current {2} made by {3}, type {4})", altAttack,
                           SpellGems.Refused - refusedBefore, ((Humanoid)p).m_currentAttack == null ? null : ((Humanoid)p).m_currentAttack.m_attackAnimation,
                           AltAttacks.MadeBy(((Humanoid)p).m_currentAttack)?.Id,
                           ((Humanoid)p).m_currentAttack == null ? (Attack.AttackType?)null : ((Humanoid)p).m_currentAttack.m_attackType));
        // Waits up to 3 s for the hand-cast counter to rise.
        yield return SpWait(() => SpellGems.HandCasts > hc0, 3f);
        bool cast = SpellGems.HandCasts > hc0;
        Line(string.Format("  (attack moments seen {0}, last {1}, refused {2})", SpellGems.TriggersSeen - triggersBefore, SpellGems.LastTriggerAnim, SpellGems.Refused - refusedBefore));
        // If the animation never cast, a direct test cast still lets the damage checks run; the
        // earlier Ac still records the missed cast.
        if (!cast)
            SpellGems.TestCast(p);
        yield return W(0.6f);
        HitData.DamageTypes had = SpellGems.LastBase;
        Ac(cast, "the alternative attack cast it at its clip's moment (" + GemCatalog.Find("effect-fire").Clip + AgComma + (staff.m_shared.m_secondaryAttack == null ? null : staff.m_shared.m_secondaryAttack.m_attackAnimation) + ")");
        // The cast must deal fire with no poison, spend the gem's eitr cost within 1, hurt the
        // enemy, and not be marked as triggered.
        Ac(had.m_fire > 0 && had.m_poison <= 0
           && Mathf.Abs(eitrAtCast - p.GetEitr() - GemCatalog.Find("effect-fire").P("cost")) < 1f
           && enemy.GetHealth() < enemyHp && !SpellGems.LastTriggered,
           string.Format("hand cast: fire {0:0.#} and blunt {1:0.#} off the staff, its poison left out ({2}); eitr {3:0.#}; the enemy took {4:0}",
                         had.m_fire, had.m_blunt, SpTypes(had), eitrAtCast - p.GetEitr(), enemyHp - enemy.GetHealth()));
        Ac(!SpellGems.IsHand(weapon.m_shared.m_secondaryAttack), "a sword's alternative attack stays its own");
        yield return W(0.6f);

        // Every spell runs and plays its look against a fresh pair of
        // foes, cast from a staff with 20 of every damage type.
        foreach (Character c in placed) GbKill(c);
        placed.Clear();
        // The damage set is copied out, filled with 20 of every type and written back whole, so
        // every spell finds some of each type it can take.
        HitData.DamageTypes all = staff.m_shared.m_damages;
        all.m_blunt = 20f; all.m_slash = 20f; all.m_pierce = 20f; all.m_fire = 20f;
        all.m_frost = 20f; all.m_lightning = 20f; all.m_poison = 20f; all.m_spirit = 20f;
        staff.m_shared.m_damages = all;
        yield return Wield(p, staff, 4f);   // re-wield re-reads damage

        int seenLooks = 0;
        // FireHand is left out of the sweep, and the final count check leaves it out as well.
        foreach (GemDef gem in spells.Where(g => g.Id != DropSpells.FireHand.Id))
        {
            Character target = GbFoe(p, 6f, -1.2f);
            Character beside = GbFoe(p, 7f, 1.4f);
            placed.Add(target);
            placed.Add(beside);
            yield return W(0.5f);
            // Only the target is required; a missing beside foe is handled by the null checks on
            // it below.
            if (target == null) continue;

            if (gem.Id == "spell-shatter")
            {
                // Both foes are given the frost effect before Shatter is cast.
                target.GetSEMan()?.AddStatusEffect(SEMan.s_statusEffectFrost, true, 0, 0f, -1);
                beside?.GetSEMan()?.AddStatusEffect(SEMan.s_statusEffectFrost, true, 0, 0f, -1);
                yield return W(0.2f);
            }

            // The marks a death spell answers, set beside the target.
            if (gem.Id == "effect-death-fire" || gem.Id == "effect-death-bleed" || gem.Id == "spell-volatile-dead")
                SpellGems.Noted(target.transform.position + Vector3.right, 400f, false, 0f, 0);

            // Each spell goes alone on the centre cell, making it the hand spell for this pass.
            GemPlayer.TestSet(GbBoard((energy.Id, gem.Id)));
            GemPlayer.Invalidate();
            GemRuntime.SchemeChanged();
            yield return W(0.2f);

            SpAim(p, target);
            ((Character)p).AddEitr(9999);
            SpellGems.TestAim = target;
            int looksBefore = SpellLooks.ShownAll();
            int runsBefore = SpellGems.Runs;
            Node hand = GemPlayer.Scheme.Hand;
            // Death Bleed is run directly through its hand node with a built projectile hit of 40
            // pierce and 200 bleed left. Every other spell uses the test cast.
            if (gem.Id == "effect-death-bleed")
            {
                GemEvent hit = new GemEvent();
                hit.Kind = TriggerEvent.Hit; hit.Target = target; hit.Pos = target.GetCenterPoint(); hit.Weapon = staff; hit.HasHit = true; hit.Projectile = true; hit.HitDamage = new HitData.DamageTypes { m_pierce = 40f };
                hit.BleedLeft = gem.Id == "effect-death-bleed" ? 200f : 0f;
                if (hand != null) SpellGems.Run(hand, hit, p, true);
            }
            else
                SpellGems.TestCast(p);
            // Each spell has its own wait so the screenshot falls at its cast moment: 0.15 s for
            // Spirit Lance, LumShare for bat-proc, and 0.35 s for the rest.
            yield return W(gem.Id == "spell-spirit-lance" ? 0.15f
                           : gem.Id == "bat-proc" ? LumShare : 0.35f);   // the marks land at their cast moment
            yield return Shot("spell-look-" + gem.Id, 0.05f);
            // A spell counts only when both its run count and the number of looks shown rose;
            // otherwise a line records both deltas.
            if (SpellGems.Runs > runsBefore && SpellLooks.ShownAll() > looksBefore) seenLooks++;
            else Line("  ! no look for " + gem.Id + " (runs " + (SpellGems.Runs - runsBefore) + ", looks " + (SpellLooks.ShownAll() - looksBefore) + ")");
            // The three spells whose hits arrive later get 1.4 s before their foes are removed.
            yield return W(gem.Id == "spell-blade-vortex" || gem.Id == "effect-fire" || gem.Id == "spell-mire-bloom" ? 1.4f : 0.5f);   // the hit arrives after its cast

            GbKill(target, beside); placed.Remove(target); placed.Remove(beside);
        }
        Ac(seenLooks == spells.Count(g => g.Id != DropSpells.FireHand.Id),
           string.Format("every spell ran and played its look: {0}/{1}", seenLooks,
                         spells.Count(g => g.Id != DropSpells.FireHand.Id)));
        // Lists every look that was shown at least once during the sweep.
        Line("  looks shown: " + string.Join(AgComma, Enum.GetValues(typeof(SpellLooks.Look)).Cast<SpellLooks.Look>().Where(
            l => SpellLooks.WasShown(l)).Select(l => l.ToString()).ToArray()));
            }
            finally
            {
                // Clean up: nothing the round left equipped, placed or changed.
                Tunables.TestSet("gem.activate-hit.cooldown", (float?)null);
                SpellGems.TestAim = null;
                PlayerController controller = p.GetComponent<PlayerController>();
                if (controller != null) controller.enabled = true;
                foreach (Character c in placed) GbKill(c);
                Progress.DevAffixes.Clear();
                Progress.DevAffixesChanged();
                // The board saved at the start comes back from its raw text, or a fresh board is
                // used if none was saved. It is then rebuilt and pushed so the alternative attacks
                // match it again.
                if (position != null) GemPlayer.TestSet(BoardState.Parse(position));
                else GemPlayer.TestSet(BoardState.Fresh());
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                AltAttacks.Refresh();
                MetaEnergy.Clear();
                GemPlayer.CombatLockOff = false;
            }

            // This runs only when the try block finishes normally: it clears the test rows and
            // prints the pass or fail summary with the errors seen.
            Clear(p); Rows();
            Line("  metaenergy1121: " + (acBad != 0 ? acBad + " FAIL(s)" : "OK") + "; errors: " + ErrStop());
        }
    }
}
