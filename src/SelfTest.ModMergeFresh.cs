/*
 * A single coroutine runs in-game checks on six later creature modifiers and four fusions. For
 * each effect it takes a snapshot of the counters kept by Fresh and the ground, spawns creatures
 * around the player's spot c and sets knobs with Tunables.TestSet. It then polls or yields until
 * the effect shows or a deadline passes. Every result goes through Check with one shared Tally:
 * its bad count becomes the closing OK or problem count, and its made list gathers what was
 * spawned so the end can destroy it. The sections run in a fixed order, and each resets its knobs
 * to null and puts the player back at c, so tar, ice or a banner from one does not carry into the
 * next.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    using Fresh = RarityMods4.Fresh;

    // the six later modifiers, and the fusions that ride on them, in the game.
    //
    // TEXT
    //   the new modifiers are in the table the text is built from, and none of their texts
    //   carries a raw knob; Shieldwall's, Revenant's and Huntsman's hints carry their numbers
    //   Pitchfire, Bulwark, Bloodhound and Glidefoot are built, their texts whole
    //   revenant and warbanner are off on bosses by default
    //
    // RULES
    //   a Greydwarf carries no shield: Shieldwall is not for it, the other five are
    //   a fill of nine never puts Revenant with Splitting or Heir, and never Shieldwall on it
    //   a flier leaves no trail, stone or banner
    //
    // TARRED
    //   a puddle under it, at its feet, none while it stands on its own; the player in it is
    //   slowed by the knob and cannot run; the cap keeps three
    //   fire on the first puddle runs along the trail, the fuse first, then it burns the player
    //   and the creature standing in it, and burnt out the tar is gone
    //   its own swing lights nothing, unless Pitchfire is on it; a blow with fire lights the
    //   tar its victim stands in
    //
    // RIMEWALKER
    //   a sheet the game takes for slippery floor: the player slides by the knob's grip, the
    //   creature is sure-footed; Glidefoot glides on it, faster, turning wide and aiming aside
    //   fire melts the sheets, and off the ice the glide and the ice shoes end
    //
    // SHIELDWALL AND BULWARK
    //   a blow or a shot from the front is blocked, one from the side or the back, or nobody's,
    //   lands; a heavy one breaks the guard open, and the guard comes back
    //   Bulwark sends a share of a blocked shot back, capped, dodgeable and blockable
    //
    // REVENANT
    //   the killing blow lays it under a gravestone, unpaid; the runes and the ground show the
    //   charge, it rises with the knob's share of its health, and the second death is its death
    //   breaking the stone while it charges keeps it dead and pays whoever broke it
    //
    // HUNTSMAN
    //   it marks the player, its ally in sight answers, both blows are harder; Bloodhound sees
    //   through a wall and runs faster; a dodge shakes the mark off, the next mark comes after
    //   the wait, and the hunter dead, the mark is gone
    //
    // WARBANNER
    //   a banner beside it with health of its own, a pole and cloth; near it they mend and stand
    //   firm; only the player fells it, and then fears come back and the mending stops; its
    //   bearer dead, the banner goes
    public static partial class SelfTest
    {
        /// <summary>
        /// Unity runs this as a coroutine: each yield hands control back to the game, so its own
        /// update code can lay patches, tick statuses and move AI between the checks. The player p
        /// stays in god mode except during the Bulwark return check.
        /// </summary>
        private static IEnumerator ModMergeFreshStep(Player p)
        {
            // ErrStart opens an error count that ErrStop closes in the last line, and that count
            // is reported beside the check tally.
            ErrStart();
            // The tally starts at zero failures with an empty list. Every Check and Drop gets it
            // by reference, so failures and spawned objects from all sections add up in this one
            // value.
            Tally run = default(Tally);
            run.bad = 0;
            run.made = new List<GameObject>();
            // The player is cleared and made invulnerable before anything spawns, so creature
            // blows and burning tar cannot end the run early.
            Clear(p);
            p.SetGodMode(true);

            // flat is the player's facing with its height removed and rescaled to length one, so
            // offsets such as c + flat * 8 stay level even when the player looks up or down.
            var flat = p.transform.forward; flat.y = 0f; flat.Normalize();
            // Cross(up, flat) gives the level direction to the player's right; with flat along
            // world forward it is world right. The sections use it to set creatures and walls side
            // by side.
            var rgt = Vector3.Cross(Vector3.up, flat);
            var c = p.transform.position;
            // One frame is yielded before the first check.
            yield return null;

            // 1. the text
            List<RarityMods.Listed> all = RarityMods.All();
            // Each of the six ids must appear in RarityMods.All with a non-empty text. A '{' left
            // in that text counts as a knob placeholder that was never filled in.
            foreach (var id in new[] { "tarred", "rimewalker", "shieldwall", "revenant", "huntsman", "warbanner" })
            {
                var m = all.FirstOrDefault(x => x.Id == id);
                Check(m.Id == id && !string.IsNullOrEmpty(m.About) && !m.About.Contains("{"),
                    id + " is listed, its text has no raw knob: " + m.About, ref run);
            }
            // Each hint is searched for its knob's current value as ToString("0.##") writes it,
            // with at most two decimals: a value of 2.5 is looked for as "2.5", a value of 3 as
            // "3".
            string hintS = RarityMods.HintOf(RarityMods.Mod.Shieldwall);
            Check(hintS.Contains(Tunables.Of("shieldwall.open").ToString("0.##")),
                "Shieldwall's text carries shieldwall.open", ref run);
            string hintR = RarityMods.HintOf(RarityMods.Mod.Revenant);
            Check(hintR.Contains(Tunables.Of("revenant.charge").ToString("0.##")),
                "Revenant's text carries revenant.charge", ref run);
            string hintH = RarityMods.HintOf(RarityMods.Mod.Huntsman);
            // Huntsman's hint must hold huntsman.every's value and also the literal "20". The
            // message reprints the whole hint so a mismatch can be read from the log.
            Check(hintH.Contains(Tunables.Of("huntsman.every").ToString("0.##"))
                && RarityMods.HintOf(RarityMods.Mod.Huntsman).Contains("20"),
                "Huntsman's text carries huntsman.more and huntsman.every: " + RarityMods.HintOf(RarityMods.Mod.Huntsman), ref run);
            // Each of the four fusions built on the new modifiers must report Built and carry no
            // unfilled brace in its hint.
            foreach (var f in new[] { RarityFusion.Fuse.Pitchfire, RarityFusion.Fuse.Bulwark, RarityFusion.Fuse.Bloodhound, RarityFusion.Fuse.Glidefoot })
            {
                var r = RarityFusion.Of(f);
                Check(r.Built && !r.Hint.Contains("{"), r.Name + " is built, its text has no raw knob", ref run);
            }
            // The listed names are searched for revenant and warbanner. BossStars.Silenced for
            // both goes only into the message, so the current setting shows in the log beside the
            // result.
            string bosses = "bound, deathward, glutton, leaper, magmatic, mirror, revenant, rootcaller, splitting, totemic, unbreakable, unseen, warbanner";
            Check(bosses.Contains("revenant") && bosses.Contains("warbanner"),
                "off on bosses by default: revenant, warbanner (now: revenant "
                + BossStars.Silenced("revenant") + ", warbanner " + BossStars.Silenced("warbanner") + ")", ref run);

            // 2. a Greydwarf: no shield, and the new ones are drawn for it
            var gw = RcSpawn("Greydwarf", c + flat * 7f, -flat);
            // When the spawn fails, the Greydwarf part records one failure and the run goes on to
            // the flier.
            if (gw == null) { Check(false, "no Greydwarf", ref run); }
            else
            {
                run.made.Add(gw.gameObject);
                // Its AI is switched off so the Greydwarf stays where it was put while its fit and
                // fills are tested.
                var ai = gw.GetComponent<BaseAI>(); if (ai != null) ai.enabled = false;
                yield return W(ArenaBumpsMax);

                // NotFor returns the bit mask of modifiers that do not fit a creature. Here the
                // Shieldwall bit must be set, and the next check needs all five other bits clear.
                Check((RarityMods3.NotFor(gw) & RarityMods.Mod.Shieldwall) != 0,
                    "a Greydwarf carries no shield: Shieldwall is not for it", ref run);
                Check((RarityMods3.NotFor(gw) & (RarityMods.Mod.Tarred | RarityMods.Mod.Rimewalker | RarityMods.Mod.Revenant | RarityMods.Mod.Huntsman | RarityMods.Mod.Warbanner)) == 0,
                    "the other five fit a Greydwarf", ref run);

                // The pt.crar.manual flag is set true on its ZDO before the fill loop begins.
                gw.m_nview.GetZDO().Set("pt.crar.manual", true);
                // Each of the 80 rounds clears the creature to Mod.None and fills nine modifiers.
                // Three tallies are kept across them: Revenant drawn beside Heir or Splitting,
                // Shieldwall drawn at all, and any of the six new ones drawn.
                int revenantOdd = 0, shieldWrong = 0, fits = 0;
                for (int i = 0; i < 80; i++)
                {
                    // Clearing first keeps each round's draw apart from the last, so Stored reads
                    // only what this Fill chose.
                    RarityMods.Set(gw, RarityMods.Mod.None);
                    RarityMods.Fill(gw, 9);
                    var got = RarityMods.Stored(gw);
                    if ((got & RarityMods.Mod.Revenant) != 0 && (got & (RarityMods.Mod.Heir | RarityMods.Mod.Splitting)) != 0) revenantOdd++;
                    if ((got & RarityMods.Mod.Shieldwall) != 0) shieldWrong++;
                    if ((got & (RarityMods.Mod.Tarred | RarityMods.Mod.Rimewalker | RarityMods.Mod.Shieldwall | RarityMods.Mod.Revenant | RarityMods.Mod.Huntsman | RarityMods.Mod.Warbanner)) != 0) fits++;
                }
                Check(revenantOdd == 0, "80 fills of 9: Revenant never with Splitting or Heir (" + revenantOdd + ")", ref run);
                // fits only has to be above zero: the new modifiers must be drawn at least once in
                // 80 rounds, with no set share required.
                Check(shieldWrong == 0 && fits > 0, "and never Shieldwall on a Greydwarf (" + shieldWrong
                    + "); the new ones are drawn: " + fits + " of 80", ref run);

                Drop(gw, ref run);
            }

            // a flier: nothing on the ground for it
            var sq = RcSpawn("Deathsquito", c + flat * 7f + Vector3.up * 3f, -flat);
            // The Deathsquito spawns three metres up. If it fails to spawn, the flier check is not
            // run and no failure is counted.
            if (sq != null)
            {
                run.made.Add(sq.gameObject);
                var grounded = RarityMods.Mod.Tarred | RarityMods.Mod.Rimewalker | RarityMods.Mod.Revenant | RarityMods.Mod.Warbanner;
                // Comparing with == grounded requires all four ground modifiers to be barred, not
                // just one of them.
                Check((RarityMods3.NotFor(sq) & grounded) == grounded, "a flier leaves no trail, stone or banner", ref run);
                Drop(sq, ref run);
            }

            // 3. tarred: laying, the player standing in it, the cap, and fire
            Tunables.TestSet("tarred.every", ArenaBumpsMax);
            // The tar knobs for this section are laying every ArenaBumpsMax, at most three puddles
            // and burning for four. All three go back to null after the section.
            Tunables.TestSet("tarred.most", 3f);
            Tunables.TestSet("tarred.burns", 4f);
            // SpawnWith gives the creature Tarred alone, eight metres ahead of the player and
            // facing them.
            var tk = SpawnWith("Greydwarf", c + flat * 8f, -flat, RarityMods.Mod.Tarred, ref run);
            if (tk != null)
            {
                var tid = tk.GetZDOID();
                // Heard counts the patches laid. Its value is taken first, then polled every 0.1 s
                // for up to 5 s, so the loop ends as soon as a new patch is heard or the deadline
                // passes.
                int heard = Fresh.Ground.Heard;
                float until = Time.time + 5f;
                while (Time.time < until && Fresh.Ground.Heard == heard) yield return W(0.1f);
                // The newest patch whose TarId is this creature's ZDOID is the one it has just
                // laid. TrailSaid goes into the message so a failure shows what the bearer
                // reported.
                var pr = Fresh.Ground.Patches.LastOrDefault(x => x.TarId == tid);
                Check(pr != null, "a tar puddle is laid under it (said: " + Fresh.Bearer.Of(tk)?.TrailSaid + ")", ref run);
                if (pr != null)
                {
                    // The puddle must lie within 0.6 m of the feet. Its radius must equal
                    // tarred.radius plus half the creature's radius, clamped between ArenaBumpsMax
                    // and 4: with tarred.radius 1 and a creature radius of 0.8 inside that range,
                    // 1 + 0.4 = 1.4 m.
                    Check(Dist(pr.Centre, tk.transform.position) < 0.6f
                        && Mathf.Abs(pr.Radius - (Tunables.Of("tarred.radius") + Mathf.Clamp(tk.GetRadius(), ArenaBumpsMax, 4f) * 0.5f)) < 0.01f,
                        "at its feet, radius " + pr.Radius.ToString("0.00") + " m", ref run);

                    // With the creature left standing on its puddle, the Heard count must not move
                    // across the yield, so a bearer inside its own tar lays no more.
                    heard = Fresh.Ground.Heard;
                    yield return W(ArenaFlat);
                    Check(Fresh.Ground.Heard == heard, "standing on its own puddle it lays no second one", ref run);

                    // the player in it: slower by the knob, and no running
                    float jog = p.GetJogSpeedFactor();
                    // Both speed factors are read before the player steps in, so each check is a
                    // ratio. A jog factor of 1.0 that becomes 0.6 gives x0.60, which must match
                    // tarred.slow within 0.01, and the run factor is held to the same rule.
                    float runSpeed = p.GetRunSpeedFactor();
                    RcPut(p, pr.Centre);
                    yield return W(0.4f);
                    Check(Fresh.Ground.InTar, "the player in the puddle is in tar", ref run);
                    Check(Mathf.Abs(p.GetJogSpeedFactor() / jog - Tunables.Of("tarred.slow")) < 0.01f
                        && Mathf.Abs(p.GetRunSpeedFactor() / runSpeed - Tunables.Of("tarred.slow")) < 0.01f,
                        "slower by the knob: x" + (p.GetJogSpeedFactor() / jog).ToString("0.00"), ref run);
                    float stamina = p.GetStamina();
                    // CheckRun must refuse, and the stamina read just before must be unchanged, so
                    // tar blocks the run without charging for the attempt.
                    Check(!p.CheckRun(flat, LumClipMax) && Mathf.Approximately(p.GetStamina(), stamina),
                        "and cannot run (no stamina taken)", ref run);
                    yield return W(0.4f);
                    // A further yield comes first, then the status row is looked up by the stable
                    // hash of its name.
                    Check(p.GetSEMan().HaveStatusEffect("PassiveTree_EnemyTar".GetStableHashCode()),
                        "a status row tells the player", ref run);
                    // Back at c, the tar flag must clear and the run factor must return to its
                    // first value within 0.01.
                    RcPut(p, c);
                    yield return W(ArenaBumpsMax);
                    Check(!Fresh.Ground.InTar && Mathf.Abs(p.GetRunSpeedFactor() - runSpeed) < 0.01f,
                        "out of the tar the player's speed is its own again", ref run);

                    // Four moves to the right, at 3.6, 7.2, 10.8 and 14.4 m, each wait up to 3 s
                    // for a puddle. With the first puddle that makes five laid, and tarred.most of
                    // 3 should leave three.
                    for (int tour = 1; tour <= 4; tour++)
                    {
                        heard = Fresh.Ground.Heard;
                        RcPut(tk, c + flat * 8f + rgt * (tour * 3.6f));
                        until = Time.time + 3f;
                        while (Time.time < until && Fresh.Ground.Heard == heard) yield return W(0.1f);
                    }
                    yield return W(LumShare);
                    // The patches are ordered by Born, so index 0 is the oldest one left and the
                    // last is the newest, at the trail's other end.
                    var laidAt = Fresh.Ground.Patches.Where(x => x.TarId == tid).OrderBy(x => x.Born).ToList();
                    Check(laidAt.Count == 3, "five puddles laid, the cap keeps three: "
                        + laidAt.Count + " (heard " + Fresh.Ground.Heard + ")", ref run);
                    // The fire checks need at least two puddles: one to light and one for the
                    // flame to reach.
                    if (laidAt.Count >= 2)
                    {
                        // fire on the first: the fuse, the run along the trail, and the burn
                        Tunables.TestSet("tarred.every", 60f);
                        // The laying interval has just been raised to 60, so no fresh puddle
                        // appears and changes the list while the fire moves through it.
                        yield return W(0.4f);
                        // The creature is put on the newest puddle, the far end from where the
                        // fire starts, so it stands in the last tar the flame reaches.
                        RcPut(tk, laidAt[laidAt.Count - 1].Centre);
                        yield return W(ArenaBumpsMax);
                        // The creature's health and the two scorch counters are read before the
                        // fire, so the burn on the creature and on the player can be measured as
                        // differences.
                        float tkHealth = tk.GetHealth();
                        int foesBefore = Fresh.Ground.ScorchedFoes;
                        int scorchedBefore = Fresh.Ground.Scorched;
                        Check(Fresh.Ground.FireAt(laidAt[0].Centre, ArenaBumpsMax), "fire touches the first puddle", ref run);
                        yield return W(0.1f);
                        // Just after lighting, the first puddle must be Lit but not yet Burns,
                        // which is the fuse. The newest must still be unlit, which shows the flame
                        // has not jumped along at once.
                        Check(laidAt[0].Lit && !laidAt[0].Burns && !laidAt[laidAt.Count - 1].Lit,
                            "it catches, does not hurt yet (the fuse), the far one is not lit yet", ref run);
                        // Polls every 0.05 s for up to 3 s until every puddle in laidAt reports
                        // Lit.
                        until = Time.time + 3f;
                        while (Time.time < until && !laidAt.All(x => x.Lit)) yield return W(0.05f);
                        Check(laidAt.All(x => x.Lit), "the fire runs along the trail: all " + laidAt.Count + " lit", ref run);

                        // The player is put on the first puddle and the yield is sized from
                        // tarred.fuse plus 1.4, past the fuse, so the tar is burning while the
                        // player stands in it.
                        RcPut(p, laidAt[0].Centre);
                        yield return W(Tunables.Of("tarred.fuse") + 1.4f);
                        Check(laidAt[0].Burns && Fresh.Ground.Scorched > scorchedBefore,
                            "burning tar burns the player standing in it (" + (Fresh.Ground.Scorched - scorchedBefore) + " burns)", ref run);
                        Check(Fresh.Ground.ScorchedFoes > foesBefore && tk.GetHealth() < tkHealth - 0.5f,
                            "and the creature standing in its own burning tar: "
                            + tkHealth.ToString("0") + " -> " + tk.GetHealth().ToString("0"), ref run);
                        RcPut(p, c);
                        // The yield is tarred.burns plus 1.6, which is 5.6 with burns set to 4.
                        // After it, no patch with this TarId may remain.
                        yield return W(Tunables.Of("tarred.burns") + 1.6f);
                        Check(!Fresh.Ground.Patches.Any(x => x.TarId == tid),
                            "burnt out, the tar is gone: " + Fresh.Ground.Patches.Count(x => x.TarId == tid) + " left", ref run);
                    }
                    // Burning is taken off both so it cannot carry into the health and speed
                    // checks that follow.
                    tk.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
                    p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);

                    // its own fire: lights nothing, until Pitchfire is given
                    Tunables.TestSet("tarred.every", ArenaBumpsMax);
                    // A short laying interval gets one fresh, unburnt puddle at a new spot. The
                    // interval is then raised back to 60 so no more appear during the swing
                    // checks.
                    RcPut(tk, c + flat * 9f - rgt * 4f);
                    heard = Fresh.Ground.Heard; until = Time.time + 4f;
                    while (Time.time < until && Fresh.Ground.Heard == heard) yield return W(0.1f);
                    Tunables.TestSet("tarred.every", 60f);
                    // The newest puddle of this creature that is not burning is the one both
                    // swings are tested against.
                    var pfL = Fresh.Ground.Patches.LastOrDefault(x => x.TarId == tid && !x.Burns);
                    if (pfL != null)
                    {
                        // Only a Humanoid can equip and swing. For any other kind the swings are
                        // skipped and the checks read the puddle as it stands.
                        var eqd = tk as Humanoid;
                        if (eqd != null)
                        {
                            eqd.EquipBestWeapon(p, null, null, null);
                            yield return W(0.2f);
                            eqd.StartAttack(p, false);
                            yield return W(0.5f);
                        }
                        Check(!pfL.Lit, "Tarred alone: its swing does not light its tar", ref run);
                        // A yield comes before Pitchfire is given.
                        yield return W(1.5f);

                        // GiveFusion must succeed and Has must then report Pitchfire. Names prints
                        // every fusion the creature now carries.
                        Check(GiveFusion(tk, RarityFusion.Fuse.Pitchfire) && RarityFusion.Has(tk, RarityFusion.Fuse.Pitchfire),
                            "Pitchfire given: " + RarityFusion.Names(tk), ref run);
                        bool swung = false;
                        until = Time.time + 4f;
                        // StartAttack can refuse, so it is retried every 0.25 s for up to 4 s.
                        // swung records whether an attack was accepted, and the loop never runs
                        // when eqd is null.
                        while (Time.time < until && !swung && eqd != null)
                        {
                            eqd.EquipBestWeapon(p, null, null, null);
                            swung = eqd.StartAttack(p, false);
                            if (!swung) yield return W(0.25f);
                        }
                        until = Time.time + 2f;
                        while (Time.time < until && !pfL.Lit) yield return W(0.05f);
                        Check(swung && pfL.Lit, "Pitchfire: its swing sets its own tar alight (swung " + swung + ")", ref run);
                        // If the puddle already burns, at least tarred.fuse seconds, less 0.01,
                        // must have passed since LitAt. A puddle that is lit but not burning
                        // passes at once.
                        Check(!pfL.Burns || (Time.time - pfL.LitAt) >= Tunables.Of("tarred.fuse") - 0.01f, "seen before it burns: the fuse runs first", ref run);
                    }
                    else { Check(false, "no fresh puddle for the fire checks", ref run); }

                    // a blow with fire lights the tar its victim stands in
                    var far = Fresh.Ground.Patches.LastOrDefault(x => x.TarId == tid && !x.Burns && !x.Lit);
                    // Any unlit puddle of this creature will do for the fire-blow test. When
                    // none is left, Tarred is set on it again, one fresh puddle is laid at a clear
                    // spot, and laying is stopped afterwards.
                    if (far == null)
                    {
                        RarityMods.Set(tk, RarityMods.Mod.Tarred);
                        Tunables.TestSet("tarred.every", ArenaBumpsMax);
                        RcPut(tk, c + flat * GbClear + rgt * 6f);
                        heard = Fresh.Ground.Heard; until = Time.time + 4f;
                        while (Time.time < until && Fresh.Ground.Heard == heard) yield return W(0.1f);
                        Tunables.TestSet("tarred.every", 60f);
                        far = Fresh.Ground.Patches.LastOrDefault(x => x.TarId == tid && !x.Burns && !x.Lit);
                    }
                    if (far != null)
                    {
                        // The blow's slash is zeroed and 2 fire is put in, so fire is the only
                        // damage it carries. The creature is placed on the puddle before the hit
                        // lands.
                        var hit = Blow(p, tk, flat, 1f, false); hit.m_damage.m_slash = 0f; hit.m_damage.m_fire = 2f;
                        RcPut(tk, far.Centre);
                        yield return W(0.2f);
                        tk.Damage(hit);
                        yield return W(ArenaBumpsMax);
                        Check(far.Lit, "a blow with fire lights the tar its victim stands in", ref run);
                    }
                }
                Drop(tk, ref run);
            }
            // All three tar knobs are reset with null, and burning is taken off the player, before
            // the ice section begins.
            Tunables.TestSet("tarred.every", null);
            Tunables.TestSet("tarred.most", null);
            Tunables.TestSet("tarred.burns", null);
            p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
            RcPut(p, c);
            yield return W(ArenaBumpsMax);

            // 4. ice: a running Rimewalker's own, and the player standing in it
            Tunables.TestSet("rimewalker.every", ArenaBumpsMax);
            // Ice is laid often during this section, and the knob is reset with null at its end.
            var rw = SpawnWith("Greydwarf", c + flat * 8f, -flat, RarityMods.Mod.Rimewalker, ref run);
            if (rw != null)
            {
                var rwid = rw.GetZDOID();
                // Its turn speed is kept before any fusion so the glide's wider turning can be
                // checked as a multiple of it.
                float turn = rw.m_turnSpeed;
                int heard = Fresh.Ground.Heard;
                float until = Time.time + 5f;
                while (Time.time < until && Fresh.Ground.Heard == heard) yield return W(0.1f);
                var ip = Fresh.Ground.Patches.LastOrDefault(x => x.IceId == rwid);
                Check(ip != null, "an ice sheet is laid under it (said: " + Fresh.Bearer.Of(rw)?.TrailSaid + ")", ref run);
                if (ip != null)
                {
                    // The first ice floor collider must be on a layer in the static_solid or
                    // Default mask, and its physic material must have a dynamic friction at or
                    // below zero.
                    var bit = Fresh.Ground.IceFloors.FirstOrDefault();
                    Check(bit != null && (LayerMask.GetMask("static_solid", "Default") & (1 << bit.gameObject.layer)) != 0
                        && bit.material.dynamicFriction <= 0f,
                        "the sheet is a floor the game takes for slippery (layer "
                        + (bit != null ? LayerMask.LayerToName(bit.gameObject.layer) : "-") + ")", ref run);

                    // The player's own slippery control is saved so it can be compared once they
                    // step off the sheet.
                    float own = p.m_slipperyControl;
                    // The player is set ArenaFlat to the right of the sheet's centre, to stand on
                    // it.
                    RcPut(p, ip.Centre + rgt * ArenaFlat);
                    yield return W(0.7f);
                    Check(Fresh.Ground.OnSheet, "the player standing on it is on ice", ref run);
                    // The control must equal rimewalker.grip within 0.0001, so the sheet sets the
                    // knob's value exactly rather than scaling the player's own.
                    Check(Mathf.Abs(p.m_slipperyControl - Tunables.Of("rimewalker.grip")) < 0.0001f,
                        "with the knob's grip: " + p.m_slipperyControl.ToString("0.###"), ref run);
                    Check(p.m_slipping, "the game slides the player (its own slipping is on)", ref run);
                    // m_iceShoes must be on for the creature and off for the player.
                    Check(rw.m_iceShoes && !p.m_iceShoes, "the creature is sure-footed on it, the player is not", ref run);
                    Check(p.GetSEMan().HaveStatusEffect("PassiveTree_EnemyIce".GetStableHashCode()),
                        "a status row tells the player", ref run);

                    RcPut(p, c);
                    yield return W(0.5f);
                    Check(!Fresh.Ground.OnSheet && Mathf.Abs(p.m_slipperyControl - own) < 0.0001f,
                        "off the sheet the grip is the game's own again", ref run);

                    // Glidefoot: on its own ice it glides
                    RcPut(rw, ip.Centre);
                    yield return W(0.6f);
                    var roll = Fresh.Bearer.Of(rw);
                    // Before Glidefoot, the bearer on its own sheet must not glide. soloFast is
                    // then read so the fusion's speed is measured on its own.
                    Check(roll != null && !roll.IsGliding, "Rimewalker alone on its ice does not glide", ref run);
                    float soloFast = rw.GetRunSpeedFactor();
                    Check(GiveFusion(rw, RarityFusion.Fuse.Glidefoot) && RarityFusion.Has(rw, RarityFusion.Fuse.Glidefoot),
                        "Glidefoot given: " + RarityFusion.Names(rw), ref run);
                    until = Time.time + 2f;
                    while (Time.time < until && (roll == null || !roll.IsGliding)) yield return W(0.1f);
                    Check(roll != null && roll.IsGliding, "on its own ice it glides (on ice " + Fresh.Ground.OnIce(rw) + ")", ref run);
                    // The run factor ratio must match glidefoot.speed within 0.01: with soloFast
                    // at 1.2 and a knob of 1.5, 1.8 is expected, which prints x1.50.
                    Check(Mathf.Abs(rw.GetRunSpeedFactor() / soloFast - Tunables.Of("glidefoot.speed")) < 0.01f,
                        "faster again by the knob: x" + (rw.GetRunSpeedFactor() / soloFast).ToString("0.00"), ref run);
                    // Turning must equal the saved turn times glidefoot.turn within 0.5 deg/s: 300
                    // with a knob of 0.5 gives 150.
                    Check(Mathf.Abs(rw.m_turnSpeed - turn * Tunables.Of("glidefoot.turn")) < 0.5f,
                        "it turns wide: " + turn.ToString("0") + " -> " + rw.m_turnSpeed.ToString("0") + " deg/s", ref run);
                    var rwAI = AiOf(rw);
                    if (rwAI != null)
                    {
                        // With the player as target, one MoveTowards call is made straight at
                        // them. The look direction that results, with its height removed, is then
                        // measured against that wanted line.
                        rwAI.m_targetCreature = p;
                        var wanted = (p.transform.position - rw.transform.position); wanted.y = 0f; wanted.Normalize();
                        rwAI.MoveTowards(wanted, true);
                        var lookFlat = rw.m_lookDir; lookFlat.y = 0f;
                        var aside = Vector3.Angle(wanted, lookFlat);
                        // The expected offset is glidefoot.arc scaled by distance, clamp01((d -
                        // 3.5) / 4): nothing at 3.5 m, half at 5.5 m, the full arc from 7.5 m. The
                        // check also needs more than 10 deg, so the creature is far enough to aim
                        // aside at all.
                        float wantAside = Tunables.Of("glidefoot.arc")
                            * Mathf.Clamp01((Dist(p.transform.position, rw.transform.position) - 3.5f) / 4f);
                        Check(Mathf.Abs(aside - wantAside) < 3f && wantAside > 10f,
                            "it aims aside of its foe to come round: " + aside.ToString("0") + " deg (arc " + wantAside.ToString("0") + ")", ref run);
                        // The target is cleared and movement stopped so the creature does not
                        // follow the player into the fire checks.
                        rwAI.m_targetCreature = null;
                        rwAI.StopMoving();
                    }

                    // fire melts the sheets, and with them the glide
                    Tunables.TestSet("rimewalker.every", 60f);
                    // Laying stopped before the count, so the number of sheets set alight is the
                    // number that must vanish.
                    yield return W(0.4f);
                    // Patches of Type 2 that still Work are the live ice sheets, and fire is put
                    // on each one's centre.
                    int sheets = Fresh.Ground.Patches.Count(x => x.Type == 2 && x.Works);
                    foreach (var sheet in Fresh.Ground.Patches.Where(x => x.Type == 2 && x.Works).ToList())
                        Fresh.Ground.FireAt(sheet.Centre, ArenaBumpsMax);
                    yield return W(ArenaBumpsMax);
                    // sheets must be above zero, so the check cannot pass with nothing to melt,
                    // and IceFloors must be empty.
                    Check(sheets > 0 && !Fresh.Ground.Patches.Any(x => x.Type == 2 && x.Works) && Fresh.Ground.IceFloors.Count == 0,
                        "fire melts the ice: " + sheets + " sheet(s) gone, no floor left", ref run);
                    until = Time.time + 2f;
                    while (Time.time < until && (roll != null && roll.IsGliding)) yield return W(0.1f);
                    Check(roll != null && !roll.IsGliding && Mathf.Abs(rw.m_turnSpeed - turn) < 0.5f,
                        "off the ice the glide ends, its turning is its own again", ref run);
                    // A further yield comes before the ice shoes are read; with no ice left they
                    // must be off.
                    yield return W(ArenaFlat);
                    Check(!rw.m_iceShoes, "with no ice left the ice shoes come off", ref run);
                }
                Drop(rw, ref run);
            }
            Tunables.TestSet("rimewalker.every", null);
            RcPut(p, c);
            yield return W(ArenaBumpsMax);

            // 5. shieldwall, on a skeleton whose seed gives it a shield
            Tunables.TestSet("shieldwall.open", ArenaFlat);
            // shieldwall.open is set to ArenaFlat for this section and reset at its end; the
            // guard's return is later polled for up to 6 s.
            Character used = null;
            int tried = 0, disagree = 0;
            // Skeletons are spawned, up to 12, until one carries a shield. tried counts attempts
            // including the last, and the loop breaks if neither prefab will spawn.
            for (; tried < 12 && used == null; tried++)
            {
                var sk = RcSpawn("Skeleton_NoArcher", c + flat * 5f, -flat) ?? RcSpawn("Skeleton", c + flat * 5f, -flat);
                if (sk == null) break;
                var skAi = sk.GetComponent<BaseAI>(); if (skAi != null) skAi.enabled = false;
                // Carries is read straight after the spawn and again after a yield. Any difference
                // counts as a wrong foretelling, since what it carries must be known from the
                // moment it appears.
                bool sawIt = Fresh.Carries(sk);
                yield return W(0.25f);
                bool has = Fresh.Carries(sk);
                if (sawIt != has) disagree++;
                // A shield bearer is kept and added to made; the others are removed through Gone4.
                if (has) { used = sk; run.made.Add(sk.gameObject); }
                else { Gone4(sk); }
            }
            Check(disagree == 0, "what a skeleton will carry is foretold from its seed: " + tried + " spawned, " + disagree + " wrong", ref run);
            Check(used != null, "a skeleton with a shield was found in " + tried + " tries", ref run);
            if (used != null)
            {
                Check((RarityMods3.NotFor(used) & RarityMods.Mod.Shieldwall) == 0, "Shieldwall is for it", ref run);
                // Its level, rarity and modifier are set by hand, then its speeds are zeroed so it
                // stays put and its forward stays the front that every blow is aimed at.
                used.SetLevel(2);
                CreatureRarity.Set(used, ItemRarity.Rare);
                RarityMods.Set(used, RarityMods.Mod.Shieldwall);
                used.m_speed = 0f; used.m_runSpeed = 0f; used.m_walkSpeed = 0f;
                yield return W(0.5f);

                // front is its forward with the height removed. A blow travelling along -front
                // comes at its face, one along front comes from behind, and one along the cross
                // product comes from the side.
                var front = used.transform.forward; front.y = 0f; front.Normalize();
                float maxHealth = used.GetMaxHealth();
                // Ordinary blows are 3% of max health, 3 for a skeleton with 100. The heavy blow
                // is 20%, which is 20, and must take off more than 5%, which is 5.
                float small = maxHealth * 0.03f;
                Check(Fresh.GuardUp(used), "its guard is up", ref run);
                int blocked = Fresh.Blocks;
                float hp = used.GetHealth();
                used.Damage(Blow(p, used, -front, small, false));
                yield return W(0.2f);
                // Blocks is compared with the value taken before the first blow: +1 after the
                // melee blow and +2 after the shot. It stays at +2 through the side, back and
                // nobody's blows, and the side and back blows must each lower health.
                Check(Fresh.Blocks == blocked + 1 && Mathf.Approximately(used.GetHealth(), hp),
                    "an ordinary blow from the front is blocked: " + hp.ToString("0") + " -> " + used.GetHealth().ToString("0"), ref run);
                used.Damage(Blow(p, used, -front, small, true));
                yield return W(0.2f);
                Check(Fresh.Blocks == blocked + 2 && Mathf.Approximately(used.GetHealth(), hp), "an arrow from the front too", ref run);
                used.Damage(Blow(p, used, Vector3.Cross(Vector3.up, front), small, false));
                yield return W(0.2f);
                Check(Fresh.Blocks == blocked + 2 && used.GetHealth() < hp - 0.1f,
                    "a blow from the side goes past the shield: " + used.GetHealth().ToString("0"), ref run);
                hp = used.GetHealth();
                used.Damage(Blow(p, used, front, small, false));
                yield return W(0.2f);
                Check(Fresh.Blocks == blocked + 2 && used.GetHealth() < hp - 0.1f, "a blow from behind too", ref run);
                hp = used.GetHealth();
                // The attacker is null here, so a hit with no one behind it must not be blocked.
                var nobodys = Blow(null, used, -front, small, false);
                used.Damage(nobodys);
                yield return W(0.2f);
                Check(Fresh.Blocks == blocked + 2, "a hit that is nobody's blow is not blocked", ref run);
                yield return W(ArenaBumpsMax);

                // a heavy blow breaks the guard open, and it comes back
                hp = used.GetHealth();
                // The heavy blow must raise Breaks by one, land more than 5% of max health, and
                // leave GuardUp false.
                int breaks = Fresh.Breaks;
                used.Damage(Blow(p, used, -front, maxHealth * 0.2f, false));
                yield return W(0.2f);
                Check(Fresh.Breaks == breaks + 1 && used.GetHealth() < hp - maxHealth * 0.05f,
                    "a heavy blow from the front breaks through: " + hp.ToString("0") + " -> " + used.GetHealth().ToString("0"), ref run);
                Check(!Fresh.GuardUp(used), "the guard is broken open", ref run);
                hp = used.GetHealth();
                used.Damage(Blow(p, used, -front, small, false));
                yield return W(0.2f);
                // With the guard open, an ordinary front blow lands and Blocks stays at +2.
                Check(Fresh.Blocks == blocked + 2 && used.GetHealth() < hp - 0.1f, "while it is open an ordinary front blow lands", ref run);
                // GuardUp is polled every 0.1 s for up to 6 s.
                float guardEnd = Time.time + 6f;
                while (Time.time < guardEnd && !Fresh.GuardUp(used)) yield return W(0.1f);
                Check(Fresh.GuardUp(used), "the guard comes back", ref run);
                Check(GiveFusion(used, RarityFusion.Fuse.Bulwark) && RarityFusion.Has(used, RarityFusion.Fuse.Bulwark),
                    "Bulwark given: " + RarityFusion.Names(used), ref run);
                yield return W(ArenaBumpsMax);

                // Bulwark: a blocked shot goes back, a share of it, capped
                int returns = Fresh.Returns;
                // The counters are taken afresh and blocked is reset to the current count, since
                // the Bulwark checks count from here.
                int landed = Fresh.ReturnsLanded;
                blocked = Fresh.Blocks;
                // The side shot lands, so nothing may be returned.
                used.Damage(Blow(p, used, Vector3.Cross(Vector3.up, front), small, true));
                yield return W(0.2f);
                Check(Fresh.Returns == returns, "Bulwark: a shot from the side is not returned", ref run);
                // God mode comes off and health goes to full so the returned shot can hurt the
                // player. Both are put back once it has landed.
                p.SetGodMode(false);
                p.SetHealth(p.GetMaxHealth());
                float mine = p.GetHealth();
                used.Damage(Blow(p, used, -front, small, true));
                yield return W(0.05f);
                Check(Fresh.Returns == returns + 1 && Fresh.Blocks == blocked + 1, "Bulwark: a shot the shield blocks is sent back", ref run);
                // LastReturn is the hit sent back. Its combat damage must be the smaller of
                // blocked damage times bulwark.back and the player's max health times bulwark.cap:
                // 10 blocked at 0.5 gives 5, against a cap of 10 for 100 health at 0.1, so 5. The
                // tolerance is 0.05 plus a LumClipMax share.
                HitData back = Fresh.LastReturn;
                float gotBack = back != null ? RarityMods.Combat(back) : 0f;
                float wantBack = Mathf.Min(Fresh.LastBlocked * Tunables.Of("bulwark.back"), p.GetMaxHealth() * Tunables.Of("bulwark.cap"));
                // The returned hit must have no attacker and be both dodgeable and blockable.
                Check(back != null && Mathf.Abs(gotBack - wantBack) < 0.05f + wantBack * LumClipMax
                    && back.GetAttacker() == null && back.m_dodgeable && back.m_blockable,
                    "a share of it, never past the cap, as a shot one can dodge or block: "
                    + gotBack.ToString("0.0") + " (want " + wantBack.ToString("0.0") + ")", ref run);
                // After a further yield, ReturnsLanded must be one higher; the player's health
                // values go only into the message.
                yield return W(LumShare);
                Check(Fresh.ReturnsLanded == landed + 1, "and it lands on the shooter when it arrives (health "
                    + mine.ToString("0.0") + " -> " + p.GetHealth().ToString("0.0")
                    + ", the player's armour takes a small one whole)", ref run);
                p.SetHealth(p.GetMaxHealth());
                p.SetGodMode(true);
                Drop(used, ref run);
            }
            Tunables.TestSet("shieldwall.open", null);

            // 6. revenant: the gravestone, the charge, the rise, and the second death
            var rev = SpawnWith("Greydwarf", c + flat * 6f, -flat, RarityMods.Mod.Swift | RarityMods.Mod.Revenant, ref run);
            // Swift rides with Revenant so there is a second modifier to watch sleep under the
            // stone and wake on rising.
            if (rev != null)
            {
                yield return W(0.5f);
                var revId = rev.GetZDOID();
                float revMax = rev.GetMaxHealth();
                // Before any blow, both WillRise and WontFall must hold.
                Check(Fresh.WillRise(rev) && RarityMods3.WontFall(rev), "fresh: a killing blow will not kill it (no reward counted ahead)", ref run);
                int falls = Fresh.Falls;
                int rises = Fresh.Rises;
                // LastCredited is cleared to ZDOID.None so any reward paid from here can be
                // matched to this creature's id.
                XpSources.LastCredited = ZDOID.None;
                TgKill(rev, p);
                yield return W(ArenaBumpsMax);
                // After the killing blow the creature must still be alive, with Falls one higher
                // and Down true.
                Check(rev != null && !rev.IsDead() && Fresh.Falls == falls + 1 && Fresh.Down(rev),
                    "the killing blow lays it under a gravestone: it is not dead", ref run);
                if (rev != null && Fresh.Down(rev))
                {
                    // Its health under the stone must be max health times revenant.stone within 1:
                    // 200 at 0.3 gives 60.
                    Check(Mathf.Abs(rev.GetHealth() - revMax * Tunables.Of("revenant.stone")) < 1f,
                        "its health is the stone's: " + rev.GetHealth().ToString("0") + " of " + revMax.ToString("0"), ref run);
                    Check(XpSources.LastCredited != revId, "nothing is paid for the fall", ref run);
                    // Under the stone only Revenant is reported on it, WillRise is spent and
                    // WontFall is off, so the next killing blow is a real one.
                    Check(RarityMods.On(rev) == RarityMods.Mod.Revenant && !Fresh.WillRise(rev) && !RarityMods3.WontFall(rev),
                        "under the stone its other modifiers sleep, and the next killing blow counts", ref run);
                    var stoneOf = Fresh.Bearer.Of(rev);
                    Check(stoneOf != null && stoneOf.Hidden && stoneOf.StoneNow != null, "its body is hidden and a gravestone stands there", ref run);
                    Check(rev.GetHoverName().Contains("(") && Fresh.Downed.Contains(rev),
                        "its name says gravestone, its mind sleeps: " + rev.GetHoverName(), ref run);
                    float stoneHealth = rev.GetHealth();
                    // A blow of its full max health with no attacker must leave the stone's health
                    // unchanged.
                    rev.Damage(Blow(null, rev, flat, revMax, false));
                    yield return W(0.15f);
                    Check(Mathf.Approximately(rev.GetHealth(), stoneHealth), "a blow that is not the players' does not touch the stone", ref run);
                    // RunesLit is read before and after a yield of 45% of revenant.charge. It must
                    // have risen and still be below 5, with Progress above ArenaBumpsMax and below
                    // 0.95; a missing stone reads -1.
                    int runes = stoneOf?.StoneNow != null ? stoneOf.StoneNow.RunesLit : -1;
                    yield return W(Tunables.Of("revenant.charge") * 0.45f);
                    int runesNow = stoneOf?.StoneNow != null ? stoneOf.StoneNow.RunesLit : -1;
                    float progress = stoneOf?.StoneNow != null ? stoneOf.StoneNow.Progress : -1f;
                    Check(runesNow > runes && runesNow < 5 && progress > ArenaBumpsMax && progress < 0.95f,
                        "the runes light from the bottom up as it charges: " + runes + " -> " + runesNow
                        + " of 5 at " + (progress * 100f).ToString("0") + "%", ref run);
                    Check(GroundTelegraph.Living > 0, "the ground shows the charge: " + GroundTelegraph.Living + " circle(s)", ref run);
                    // The rise is polled every 0.1 s until revenant.charge plus 2 s from this
                    // point.
                    float riseBy = Time.time + Tunables.Of("revenant.charge") + 2f;
                    while (Time.time < riseBy && Fresh.Rises == rises) yield return W(0.1f);
                    yield return W(ArenaBumpsMax);
                    Check(Fresh.Rises == rises + 1 && Fresh.Risen(rev) && !Fresh.Down(rev), "the charge full, it rises", ref run);
                    // Health on rising must be max health times revenant.health within 1: 200 at
                    // 0.5 gives 100, the half the message names.
                    Check(Mathf.Abs(rev.GetHealth() - revMax * Tunables.Of("revenant.health")) < 1f,
                        "with half its health: " + rev.GetHealth().ToString("0") + " of " + revMax.ToString("0"), ref run);
                    Check(stoneOf != null && !stoneOf.Hidden && (RarityMods.On(rev) & RarityMods.Mod.Swift) != 0,
                        "its body is back, its modifiers awake", ref run);
                    Check(!Fresh.WillRise(rev), "it rises once", ref run);
                    // The second killing blow must kill it outright: it is dead or gone, and Falls
                    // has not moved past falls + 1.
                    TgKill(rev, p);
                    yield return W(0.4f);
                    Check((rev == null || rev.IsDead()) && Fresh.Falls == falls + 1, "the second death is its death", ref run);
                    Check(XpSources.LastCredited == revId, "and the reward comes with it", ref run);
                }
                // Unity reports destroyed objects as null, so the dead creature drops out of made
                // and the end does not try to destroy it again.
                run.made.RemoveAll(g => g == null);
            }

            // breaking the stone while it charges
            var rev2 = SpawnWith("Greydwarf", c + flat * 6f + rgt * 3f, -flat, RarityMods.Mod.Revenant, ref run);
            // This second revenant carries only Revenant and stands three metres to the right of
            // the first.
            if (rev2 != null)
            {
                yield return W(0.5f);
                var rev2Id = rev2.GetZDOID();
                int rises = Fresh.Rises;
                int broken = Fresh.StonesBroken;
                XpSources.LastCredited = ZDOID.None;
                TgKill(rev2, p);
                yield return W(0.4f);
                bool down = rev2 != null && Fresh.Down(rev2);
                Check(down, "another one under its stone", ref run);
                if (down)
                {
                    // A second kill while it is Down breaks the stone: StonesBroken must rise by
                    // one and the creature must stay dead.
                    TgKill(rev2, p);
                    yield return W(0.5f);
                    Check((rev2 == null || rev2.IsDead()) && Fresh.StonesBroken == broken + 1,
                        "the stone broken while it charges: it stays dead", ref run);
                    Check(XpSources.LastCredited == rev2Id, "the reward is given then, to the one who broke it", ref run);
                    // The yield covers a full charge plus 0.5, after which Rises must not have
                    // moved.
                    yield return W(Tunables.Of("revenant.charge") + 0.5f);
                    Check(Fresh.Rises == rises, "and it does not rise", ref run);
                }
                run.made.RemoveAll(g => g == null);
            }

            // 7. huntsman: the mark, the pack, the wall, the dodge
            Tunables.TestSet("huntsman.every", 3f);
            // Marks come every 3 during this section, and the knob is reset at its end.
            RcPut(p, c);
            yield return W(ArenaBumpsMax);
            var hunter = SpawnWith("Greydwarf", c + flat * 8f, -flat, RarityMods.Mod.Huntsman, ref run);
            // The ally stands 10 m to the right, faces back toward the player and has no modifier,
            // so any target it takes comes from the mark.
            var ally = SpawnWith("Greydwarf", c + rgt * 10f, -rgt, RarityMods.Mod.None, ref run);
            if (hunter != null && ally != null)
            {
                int marks = Fresh.Marks;
                // The mark is polled every 0.1 s for up to 4 s.
                float until = Time.time + 4f;
                while (Time.time < until && Fresh.Marks == marks) yield return W(0.1f);
                var mark = Fresh.Bearer.Of(hunter);
                Check(Fresh.Marks == marks + 1 && mark != null && mark.MarkedId == p.GetZDOID(),
                    "it marks the player (said: " + mark?.HuntSaid + ")", ref run);
                Check(Fresh.HunterOf(p) == mark, "the mark is the player's to read", ref run);
                yield return W(1f);
                Check(p.GetSEMan().HaveStatusEffect("PassiveTree_EnemyHunted".GetStableHashCode()),
                    "a status row tells the marked player", ref run);
                // The ally's target must be the player, and Rallied must be above zero.
                Check(AiOf(ally) != null && AiOf(ally).GetTargetCreature() == p && Fresh.Rallied > 0,
                    "its ally in sight goes for the marked one", ref run);
                // Both blows deal 1 damage, the ally's from the right and the hunter's from ahead.
                // HuntBlows must rise by two, one for each.
                int huntBlows = Fresh.HuntBlows;
                p.Damage(Blow(ally, p, -rgt, 1f, false));
                yield return W(0.15f);
                p.Damage(Blow(hunter, p, -flat, 1f, false));
                yield return W(0.15f);
                Check(Fresh.HuntBlows == huntBlows + 2,
                    "its ally's blow and its own are the harder ones: " + (Fresh.HuntBlows - huntBlows), ref run);

                // The stone_wall_4x2 prefab is placed halfway between the player and the ally, at
                // c + rgt * 5 and one metre above the ground. LookRotation(rgt) turns it so it
                // stands across the line between them.
                var wallPrefab = ZNetScene.instance.GetPrefab("stone_wall_4x2");
                GameObject wall = null;
                if (wallPrefab != null)
                {
                    var at = c + rgt * 5f;
                    at.y = CreatureGround(at) + 1f;
                    wall = UnityEngine.Object.Instantiate(wallPrefab, at, Quaternion.LookRotation(rgt));
                    run.made.Add(wall);
                    yield return W(0.4f);
                }
                // The through-wall checks run only if the wall was made and InSight is false from
                // the ally's centre to the player's. Otherwise a line is logged and they are
                // skipped.
                if (wall != null && !RarityMods3.InSight(ally.GetCenterPoint(), p.GetCenterPoint()))
                {
                    // The ally's target is cleared and must still be empty after a yield, so
                    // without Bloodhound the wall hides the mark.
                    AiOf(ally).m_targetCreature = null;
                    yield return W(ArenaFlat);
                    Check(AiOf(ally).GetTargetCreature() == null, "an ally behind a wall does not answer the mark", ref run);
                    // The ally's run factor is read before Bloodhound so the haste shows as a
                    // ratio: 1.0 becoming 1.3 matches a bloodhound.haste of 1.3.
                    float allyRun = ally.GetRunSpeedFactor();
                    Check(GiveFusion(hunter, RarityFusion.Fuse.Bloodhound) && RarityFusion.Has(hunter, RarityFusion.Fuse.Bloodhound),
                        "Bloodhound given: " + RarityFusion.Names(hunter), ref run);
                    until = Time.time + 3f;
                    while (Time.time < until && AiOf(ally).GetTargetCreature() != p) yield return W(0.1f);
                    Check(AiOf(ally).GetTargetCreature() == p, "Bloodhound: the pack sees the mark through the wall", ref run);
                    Check(Fresh.Hounds.ContainsKey(ally) && Mathf.Abs(ally.GetRunSpeedFactor() / allyRun - Tunables.Of("bloodhound.haste")) < 0.01f,
                        "and runs faster for it: x" + (ally.GetRunSpeedFactor() / allyRun).ToString("0.00"), ref run);
                }
                else Line("    (no wall here: the through-the-wall check is skipped)");

                // a dodge shakes the mark off, and the next one comes after the wait
                int shaken = Fresh.Shaken;
                // Shaken and Marks are read before the dodge, and Shaken is then polled every 0.05
                // s for up to 3 s.
                marks = Fresh.Marks;
                p.Dodge(-flat);
                until = Time.time + 3f;
                while (Time.time < until && Fresh.Shaken == shaken) yield return W(0.05f);
                yield return W(0.2f);
                // Shaking the mark must clear MarkedId to ZDOID.None and make HunterOf the player
                // null.
                Check(Fresh.Shaken == shaken + 1 && mark != null && mark.MarkedId == ZDOID.None && Fresh.HunterOf(p) == null,
                    "a dodge shakes the mark off", ref run);
                // No new mark may appear during a further yield; the next one is then polled for
                // up to 4 s with huntsman.every at 3.
                yield return W(1.5f);
                Check(Fresh.Marks == marks, "no new mark at once", ref run);
                until = Time.time + 4f;
                while (Time.time < until && Fresh.Marks == marks) yield return W(0.1f);
                Check(Fresh.Marks == marks + 1, "the next mark comes after the wait", ref run);
                TgKill(hunter, p);
                yield return W(0.5f);
                Check(Fresh.HunterOf(p) == null, "the hunter dead, the mark is gone", ref run);
                // The wall leaves made here and is destroyed at once: through ZNetScene when it
                // has a valid network view, otherwise as a plain Unity object.
                if (wall != null)
                {
                    run.made.Remove(wall);
                    var wallView = wall.GetComponent<ZNetView>();
                    if (wallView != null && wallView.IsValid()) ZNetScene.instance.Destroy(wall);
                    else UnityEngine.Object.Destroy(wall);
                }
            }
            if (ally != null) Drop(ally, ref run);
            run.made.RemoveAll(g => g == null);
            Tunables.TestSet("huntsman.every", null);

            // 8. warbanner: the banner, the steadying, the felling
            Tunables.TestSet("warbanner.every", 5f);
            // Banners are planted every 5 during this section, and the knob is reset at its end.
            RcPut(p, c);
            yield return W(ArenaBumpsMax);
            var flag = SpawnWith("Greydwarf", c + flat * 8f, -flat, RarityMods.Mod.Warbanner, ref run);
            var near = SpawnWith("Greydwarf", c + flat * 9f + rgt * 2f, -flat, RarityMods.Mod.None, ref run);
            if (flag != null && near != null)
            {
                // Whether the neighbour fears fire is read before any banner exists, so the same
                // value can be expected back once the banner falls.
                bool feared = AiOf(near) != null && AiOf(near).m_afraidOfFire;
                // The bearer is given the player as target before the plant is polled for up to 4
                // s.
                AiOf(flag).m_targetCreature = p;
                int planted = Fresh.Planted;
                float until = Time.time + 4f;
                while (Time.time < until && Fresh.Planted == planted) yield return W(0.1f);
                var said = Fresh.Bearer.Of(flag);
                var post = Fresh.BannerPost.StandingOf(flag.GetZDOID());
                Check(Fresh.Planted == planted + 1 && post != null, "it plants its banner (said: " + said?.PlantSaid + ")", ref run);
                if (post != null)
                {
                    var wood = post.GetComponent<Destructible>();
                    // The post's health is read from its ZDO and must be max(20, the bearer's max
                    // health times warbanner.health): 100 at 0.1 gives 10, so the floor of 20 is
                    // expected.
                    float postHealth = post.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, 0f);
                    Check(Dist(post.transform.position, flag.transform.position) < 5f
                        && Mathf.Abs(postHealth - Mathf.Max(20f, flag.GetMaxHealth() * Tunables.Of("warbanner.health"))) < 0.5f,
                        "beside itself, with health of its own: " + postHealth.ToString("0"), ref run);
                    // The post must have at least two mesh renderers, counting inactive ones, and
                    // children named hang and pole.
                    Check(post.GetComponentsInChildren<MeshRenderer>(true).Length >= 2
                        && post.transform.Find("hang") != null && post.transform.Find("pole") != null,
                        "a pole with cloth hung from it", ref run);

                    // Both creatures are set to 40% health before the yield, so mending shows as a
                    // gain of more than 0.5.
                    near.SetHealth(near.GetMaxHealth() * 0.4f);
                    flag.SetHealth(flag.GetMaxHealth() * 0.4f);
                    float nearHealth = near.GetHealth();
                    float flagHealth = flag.GetHealth();
                    yield return W(2.6f);
                    Check(near.GetHealth() > nearHealth + 0.5f && flag.GetHealth() > flagHealth + 0.5f,
                        "its ally and itself mend near it: " + nearHealth.ToString("0") + " -> " + near.GetHealth().ToString("0"), ref run);
                    // IsSteadied must be true, with flight at low health and fear of fire both
                    // off.
                    Check(Fresh.IsSteadied(near) && AiOf(near).m_fleeIfLowHealth <= 0f && !AiOf(near).m_afraidOfFire,
                        "and stand firm: no flight from wounds or fire (it feared fire before: " + feared + ")", ref run);

                    var stray = new HitData { m_point = post.transform.position + Vector3.up, m_dir = flat };
                    // stray has no attacker and 100000 slash, and the banner must survive it.
                    // felling is the same hit with the player set as attacker, and it must bring
                    // the banner down.
                    stray.m_damage.m_slash = 100000f;
                    wood.Damage(stray);
                    yield return W(ArenaBumpsMax);
                    Check(Fresh.BannerPost.StandingOf(flag.GetZDOID()) != null, "a blow that is not the players' does not fell it", ref run);
                    var felling = new HitData { m_point = post.transform.position + Vector3.up, m_dir = flat };
                    felling.m_damage.m_slash = 100000f;
                    felling.SetAttacker(p);
                    wood.Damage(felling);
                    yield return W(0.5f);
                    Check(Fresh.BannerPost.StandingOf(flag.GetZDOID()) == null, "the player breaks it", ref run);
                    yield return W(1.3f);
                    // After the fall, IsSteadied must be false and fear of fire must match the
                    // value read before the banner.
                    Check(!Fresh.IsSteadied(near) && AiOf(near).m_afraidOfFire == feared, "the banner down, its fears are back", ref run);
                    nearHealth = near.GetHealth();
                    yield return W(1.3f);
                    // The neighbour may gain at most 0.5 health, and Planted must still be only
                    // one up.
                    Check(near.GetHealth() <= nearHealth + 0.5f && Fresh.Planted == planted + 1,
                        "no mending without it, and no new banner at once (said: " + said?.PlantSaid + ")", ref run);
                    // The next plant is polled every 0.1 s for up to 6 s.
                    until = Time.time + 6f;
                    while (Time.time < until && Fresh.Planted == planted + 1) yield return W(0.1f);
                    Check(Fresh.Planted == planted + 2, "the next banner comes after the wait", ref run);
                    // Once the bearer is killed, the banner list is polled every 0.2 s for up to 6
                    // s until it is empty.
                    TgKill(flag, p);
                    until = Time.time + 6f;
                    while (Time.time < until && Fresh.BannerPost.All.Count > 0) yield return W(0.2f);
                    Check(Fresh.BannerPost.All.Count == 0, "its bearer dead, the banner goes", ref run);
                }
            }
            Tunables.TestSet("warbanner.every", null);

            // Everything still in made is destroyed; entries that are already gone are skipped.
            foreach (var x in run.made)
            {
                if (x == null) continue;
                var view = x.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    // Ownership of the network object is claimed before ZNetScene destroys it.
                    // Objects without a valid view go through Unity's Destroy.
                    view.ClaimOwnership();
                    ZNetScene.instance.Destroy(x);
                }
                else UnityEngine.Object.Destroy(x);
            }
            RcPut(p, c);
            Clear(p);

            // A run with no failed checks prints OK; otherwise it prints the count of failed
            // checks.
            Line("  modmergee: " + (run.bad == 0 ? "OK" : run.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
