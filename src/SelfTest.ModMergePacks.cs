/*
 * Runs one coroutine that takes each fused elite pack in turn: Broodeater, Warhorn, Warlord,
 * Hydra, Hexeye, Bastion, Grovewarden, Frostroot and Stormlink. For each pack it spawns the
 * creatures on a shared DebugArena near the player, drives their abilities, and records each
 * expectation with arena.Note. Most checks take a snapshot of a counter on RarityMods4.Packs
 * before an action and compare it afterwards, so only the change caused by that step is judged.
 * Test overrides (TestValue, Tunables.TestSet, TestSight) are set before a section and reset to
 * null after it, and each section ends with ParkWorld. The closing block destroys the objects in
 * arena.made and prints the problem tally and the ErrStart/ErrStop error result.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Random = UnityEngine.Random;

// One live pass over the fused packs: each is made beside the player and checked, and the objects
// that were made are removed again.
namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// A Unity coroutine: every yield return hands control back until the coroutine is resumed,
        /// so each check runs against the world as the game has advanced in between. The player p
        /// is the centre of every placement.
        /// </summary>
        private static IEnumerator ModMergePacksStep(Player p)
        {
            DebugArena arena = new DebugArena(p);
            ErrStart();
            // bad is the count printed as the problem total at the end, and made is the list the
            // final cleanup loop walks. Both are reset here so the first Note and the first spawn
            // find them ready.
            arena.bad = 0;
            arena.made = new List<GameObject>();
            Clear(arena.p);
            // God mode keeps the player standing through the root blows, fire hit and lightning
            // strikes dealt to it later in the run.
            arena.p.SetGodMode(true);
            arena.fwd = arena.p.transform.forward;
            // Dropping the vertical part and renormalising keeps every offset level. For example,
            // a facing of (0, 0.6, 0.8) becomes (0, 0, 1), so home + fwd * 9 lies 9 m along the
            // ground instead of partly up into the air.
            arena.fwd.y = 0f;
            arena.fwd.Normalize();
            // A horizontal unit vector at right angles to fwd, used for every sideways offset.
            // With fwd = (0, 0, 1) it is (1, 0, 0).
            Vector3 across = Vector3.Cross(Vector3.up, arena.fwd);
            // The player's spot is saved once, and every section places its creatures relative to
            // this point, not to wherever the player is later.
            arena.home = arena.p.transform.position;
            arena.ParkWorld();
            yield return W(0.4f);

            // Every number named in a recipe's text is a knob.
            foreach (RarityFusion.Fuse pk in RarityMods4.Packs.BuiltHere)
            {
                RarityFusion.Recipe spec = RarityFusion.Of(pk);
                // A missing recipe counts as a failed note and is skipped, because there is no
                // text to scan.
                arena.Note(spec != null && spec.Built, pk + ": built");
                if (spec == null) continue;
                // Each placeholder of the form {name}, where name is lowercase letters, digits,
                // dots or hyphens, must resolve through Tunables.Of to a value above zero. For
                // example, "{warhorn.lasts}" gives the key warhorn.lasts. A result of zero or less
                // fails the note for that recipe.
                foreach (Match knob in Regex.Matches(spec.New, @"\{([a-z0-9.\-]+)\}"))
                    arena.Note(Tunables.Of(knob.Groups[1].Value) > 0f,
                        pk + ": the text's number {" + knob.Groups[1].Value + "} is a knob");
            }
            // These two values are read before the Warhorn section overrides warhorn.lasts with 3,
            // so the check sees the unmodified setting.
            arena.Note(Mathf.Approximately(Tunables.Of("warhorn.lasts"), 8f)
                && Mathf.Approximately(Tunables.Of("hexeye.reach"), 25f), "the owner's numbers: the horn lasts 8 s, the eye reaches 25 m");

            Line("  -- Broodeater");
            // This 60 s override stays in force through the Warlord section, whose escort check
            // relies on this wait, and is only reset after it.
            ModifierTuning.LeadRespawn.TestValue = 60f;
            Character lead = arena.Grey(arena.home + arena.fwd * 9f, RarityFusion.Fuse.Broodeater);
            if (lead == null) arena.Note(false, "no Greydwarf for the Broodeater");
            else
            {
                // Masking with the union of Leader and SoulEater and comparing with that same
                // union fails if either bit is missing, not only if both are.
                arena.Note(RarityFusion.Has(lead, RarityFusion.Fuse.Broodeater)
                    && (RarityMods.On(lead) & (RarityMods.Mod.Leader | RarityMods.Mod.SoulEater))
                        == (RarityMods.Mod.Leader | RarityMods.Mod.SoulEater),
                    "the parts keep their bits: " + RarityMods.Names(RarityMods.On(lead)));
                // Polls up to 16 times and leaves as soon as an escort member exists. If none has
                // come by then, one is summoned directly on the next line.
                for (int i = 0; i < 16 && EscortCount(lead) == 0; i++)
                    yield return W(0.5f);
                if (EscortCount(lead) == 0) RarityMods3.CallMinion(lead);
                yield return W(ArenaBumpsMax);
                foreach (Character rr in Regs(lead)) Gone(rr);
                // The ring size taken here is the reference for every escort comparison that
                // follows in this section.
                int ring = EscortCount(lead);
                arena.Note(ring > 0, "the Leader's escort came: " + ring.ToString());

                // Baselines for the meal counter and for Seen slots 1 and 2, which the notes below
                // read as the red thread and the meal. Later checks compare against these, so
                // counts left from earlier activity do not matter.
                int meals0 = RarityMods4.Packs.BroodMeals;
                int threads0 = RarityMods4.Packs.Seen[1];
                int mealsSeen0 = RarityMods4.Packs.Seen[2];
                yield return W(ArenaFlat);
                // Nothing is done to the lead before this check, so neither the meal count nor the
                // ring may have changed.
                arena.Note(RarityMods4.Packs.BroodMeals == meals0 && EscortCount(lead) == ring,
                    "at full health it eats no one");
                // Core comes before a yield of broodeater.pull plus 1.3, long enough for a full
                // pull. The note then expects exactly one more meal and one fewer escort member.
                Core(lead, ArenaBumpsMax);
                yield return W(Tunables.Of("broodeater.pull") + 1.3f);
                arena.Note(RarityMods4.Packs.BroodMeals == meals0 + 1 && EscortCount(lead) == ring - 1,
                    "below half health it ate one of its own: meals +" + (RarityMods4.Packs.BroodMeals - meals0)
                        + ", escort " + ring + " -> " + EscortCount(lead));
                // By the note's own text the lead starts at 0.30 of its health, so the meal has to
                // add more than 0.20 for this to pass.
                arena.Note(RarityMods3.Share(lead) > 0.5f,
                    "the meal healed it: " + F(RarityMods3.Share(lead)) + " of its health (from 0.30, +"
                        + F(Tunables.Of("broodeater.heal")) + ")");
                arena.Note(RarityMods3.Eaten(lead) == 1, "and gave a soul: " + RarityMods3.Eaten(lead));
                arena.Note(RarityMods4.Packs.Seen[1] > threads0 && RarityMods4.Packs.Seen[2] > mealsSeen0,
                    "every client heard of the red thread and of the meal");

                // It does not eat again before a new minion would have come.
                Core(lead, ArenaBumpsMax);
                yield return W(Tunables.Of("broodeater.pull") + 1.3f);
                // The count must still be meals0 + 1: with LeadRespawn held at 60, the wait cannot
                // have run out within this short window.
                arena.Note(RarityMods4.Packs.BroodMeals == meals0 + 1,
                    "it does not eat again before a new minion would have come (the Leader's return time)");
                // If the ring is now empty, one minion is summoned so the next step has something
                // to put on the thread.
                if (EscortCount(lead) == 0)
                {
                    Character back = RarityMods3.CallMinion(lead);
                    if (back != null) Gone(back);
                    yield return W(0.2f);
                }
                // Setting NextBrood to 0 lets the following Core start a pull at once. The polling
                // loop below expects Prey to be filled within 12 tries.
                RarityMods4.Packs.Of(lead).NextBrood = 0f;
                Core(lead, ArenaBumpsMax);
                for (int w = 0; w < 12 && RarityMods4.Packs.Of(lead).Prey == null; w++)
                    yield return W(0.1f);
                Character bite = RarityMods4.Packs.Of(lead).Prey;
                arena.Note(bite != null, "the next minion is on the thread");
                if (bite != null)
                {
                    // The prey is killed while still being pulled, and the pull is then given time
                    // to finish.
                    TgKill(bite, arena.p);
                    yield return W(Tunables.Of("broodeater.pull") + 0.8f);
                }
                // Slain while on the thread: nothing to eat.
                arena.Note(RarityMods4.Packs.BroodMeals == meals0 + 1 && RarityMods3.Share(lead) < 0.5f,
                    "a minion slain on the thread is not eaten: no meal, no healing (" + F(RarityMods3.Share(lead)) + ")");
                // Every remaining escort member is removed before the next attempt, so there is
                // nothing left to eat.
                foreach (Character rr in Regs(lead)) Gone4(rr);
                yield return W(0.2f);
                RarityMods4.Packs.Of(lead).NextBrood = 0f;
                Core(lead, ArenaBumpsMax);
                yield return W(Tunables.Of("broodeater.pull") + 1.3f);
                // The meal count is still meals0 + 1 and the health share stays under 0.5: no meal
                // arrived to heal it.
                arena.Note(RarityMods4.Packs.BroodMeals == meals0 + 1 && RarityMods3.Share(lead) < 0.5f,
                    "the escort killed: nothing to eat, it stays wounded");
                // At the Soul Eater's cap the meal heals and gives no soul.
                ModifierTuning.SoulMost.TestValue = 1f;
                // A fresh minion is summoned so this last meal has something to eat.
                Character twice = RarityMods3.CallMinion(lead);
                if (twice != null) Gone(twice);
                yield return W(0.2f);
                RarityMods4.Packs.Of(lead).NextBrood = 0f;
                Core(lead, ArenaBumpsMax);
                yield return W(Tunables.Of("broodeater.pull") + 1.3f);
                // The meal count rises to meals0 + 2 while the soul count stays at 1, which shows
                // the meal happened but gave no soul.
                arena.Note(RarityMods4.Packs.BroodMeals == meals0 + 2 && RarityMods3.Eaten(lead) == 1,
                    "at the Soul Eater's cap the meal heals and gives no soul: souls " + RarityMods3.Eaten(lead));
                // Setting the value to null drops the override, so it cannot leak into later
                // sections.
                ModifierTuning.SoulMost.TestValue = null;
            }
            arena.ParkWorld();
            yield return W(0.4f);

            // ===== Warhorn =====
            Line("  -- Warhorn");
            // powerOff is the multiplier that Might reports on a creature holding the horn's aura,
            // and 1 means no aura. reach is the bearer's own ring radius, used below to place
            // allies just outside it.
            float powerOff = ModifierTuning.WarPower.Value;
            float reach = ModifierTuning.WarReach.Value;
            // The horn's reach is set to ArenaRadius and its duration shortened to 3 s, so the
            // expiry can be watched within the test. The reach override stays in force for the
            // Warlord section.
            Tunables.TestSet("warhorn.reach", ArenaRadius);
            Tunables.TestSet("warhorn.lasts", 3f);
            // The bearer, two allies outside its ring, and one past the horn's reach.
            Character pipe = arena.Grey(arena.home + arena.fwd * 6f, RarityFusion.Fuse.Warhorn);
            // near stands reach + 4 to one side and far stands reach + 6 to the other, both
            // outside the bearer's ring. For example, with a ring of 10, they are 14 m and 16 m
            // from the bearer. out1 at 30 m is expected by its note to lie beyond the horn's
            // reach.
            Character near = arena.Grey(arena.home + arena.fwd * 6f + across * (reach + 4f));
            Character far = arena.Grey(arena.home + arena.fwd * 6f - across * (reach + 6f));
            Character out1 = arena.Grey(arena.home + arena.fwd * 6f + across * 30f);
            if (pipe == null || near == null || far == null || out1 == null)
            {
                arena.Note(false, "no creatures for the Warhorn");
            }
            else
            {
                yield return W(ArenaFlat);
                arena.Note(RarityFusion.Has(pipe, RarityFusion.Fuse.Warhorn),
                    "Warhorn given: " + RarityFusion.Names(pipe));
                // This is the baseline before any horn: the bearer already reads powerOff, and an
                // ally outside its ring reads exactly 1.
                arena.Note(Mathf.Approximately(RarityMods3.Might(pipe), powerOff)
                    && Mathf.Approximately(RarityMods3.Might(near), 1f),
                    "before the horn: the aura is on the bearer, not on an ally outside its ring");

                // Snapshots of the blast counter, Seen slot 3 (horn raised) and Seen slot 4
                // (signal), so each later check measures only this bearer's step.
                int asks0 = RarityMods4.Packs.HornBlasts;
                int posed0 = RarityMods4.Packs.Seen[3];
                int signed0 = RarityMods4.Packs.Seen[4];

                // After Heeding, the note expects the bearer to have noticed the player, with
                // exactly one raise and no blast yet, and to be in RarityMods3.Still.
                Heeding(pipe, arena.p);
                yield return W(0.6f);
                arena.Note(RarityMods4.Packs.Seen[3] == posed0 + 1
                    && RarityMods4.Packs.HornBlasts == asks0
                    && RarityMods3.Still.Contains(pipe),
                    "it noticed a player: the horn is raised and it stands, no signal yet");

                // The yield covers the windup plus ArenaBumpsMax, so a signal due after the windup
                // has been counted by now.
                yield return W(Tunables.Of("warhorn.windup") + ArenaBumpsMax);
                arena.Note(RarityMods4.Packs.HornBlasts == asks0 + 1
                    && RarityMods4.Packs.Seen[4] == signed0 + 1,
                    "the signal: heard and seen by every client");

                yield return W(0.7f);
                // near and far are both outside the bearer's ring, so a value of powerOff on them
                // can only come from the horn's call.
                arena.Note(Mathf.Approximately(RarityMods3.Might(near), powerOff)
                    && Mathf.Approximately(RarityMods3.Might(far), powerOff),
                    "the called carry its aura outside the ring: x" + F(RarityMods3.Might(near))
                        + ", x" + F(RarityMods3.Might(far)));
                arena.Note(Mathf.Approximately(RarityMods3.Might(out1), 1f),
                    "one past the horn's reach was not called");
                BaseAI near0 = near.GetBaseAI();
                arena.Note(near0 != null && near0.IsAlerted(), "the called are alerted");

                // Carried 34 m off, the called one keeps the aura.
                RcPut(near, arena.home + arena.fwd * 6f + across * 34f);
                yield return W(0.7f);
                arena.Note(Mathf.Approximately(RarityMods3.Might(near), powerOff),
                    "wherever they are: still on it 34 m away");

                // warhorn.lasts is 3 here, so this yield runs past the aura's end and both allies
                // must be back at 1.
                yield return W(Tunables.Of("warhorn.lasts") + ArenaBumpsMax);
                arena.Note(Mathf.Approximately(RarityMods3.Might(near), 1f)
                    && Mathf.Approximately(RarityMods3.Might(far), 1f),
                    "when the time is out the aura is gone from them");
                yield return W(1.5f);
                // Another 1.5 s pass with the player still present, and the blast count must not
                // move past asks0 + 1.
                arena.Note(RarityMods4.Packs.HornBlasts == asks0 + 1, "one signal for the fight: it does not blow again");

                // Staggered while the horn is raised, and killed before the signal.
                Gone4(pipe);
                // A fresh bearer stands on the same spot. Its counters are snapshotted after it
                // has settled.
                Character pipe2 = arena.Grey(arena.home + arena.fwd * 6f, RarityFusion.Fuse.Warhorn);
                yield return W(ArenaFlat);
                int broken0 = RarityMods4.Packs.HornsBroken;
                int blew0 = RarityMods4.Packs.HornBlasts;
                int noticed0 = RarityMods4.Packs.Seen[3];
                Heeding(pipe2, arena.p);
                // Polls until Seen slot 3 ticks, at most 10 times, so the stagger lands while the
                // horn is raised rather than before.
                for (int w = 0; w < 10 && RarityMods4.Packs.Seen[3] == noticed0; w++)
                    yield return W(0.1f);
                pipe2.Stagger(-arena.fwd);
                for (int w = 0; w < 15 && RarityMods4.Packs.HornsBroken == broken0; w++)
                    yield return W(0.1f);
                // The extra wait past the windup proves that no signal arrives late from the
                // broken horn.
                yield return W(Tunables.Of("warhorn.windup") + 0.5f);
                arena.Note(RarityMods4.Packs.HornsBroken == broken0 + 1 && RarityMods4.Packs.HornBlasts == blew0,
                    "staggered with the horn raised: the horn is broken, no signal");

                Gone4(pipe2);
                Character brk = arena.Grey(arena.home + arena.fwd * 6f, RarityFusion.Fuse.Warhorn);
                yield return W(ArenaFlat);
                // The raise baseline is read again because the stagger case above already moved
                // Seen slot 3.
                noticed0 = RarityMods4.Packs.Seen[3];
                Heeding(brk, arena.p);
                for (int w = 0; w < 10 && RarityMods4.Packs.Seen[3] == noticed0; w++)
                    yield return W(0.1f);
                TgKill(brk, arena.p);
                yield return W(Tunables.Of("warhorn.windup") + 0.8f);
                // far's aura from the first blast has long expired, so a value of 1 on it shows
                // the killed bearer called no one.
                arena.Note(RarityMods4.Packs.HornBlasts == blew0 && Mathf.Approximately(RarityMods3.Might(far), 1f),
                    "killed before the signal: nobody was called");
                pipe2 = null; brk = null;
            }
            // Only the duration is restored here. The reach override and LeadRespawn remain in
            // force for the Warlord.
            Tunables.TestSet("warhorn.lasts", null);
            arena.ParkWorld();
            yield return W(0.4f);

            // ===== Warlord =====
            Line("  -- Warlord");
            Character warl = arena.Grey(arena.home + arena.fwd * 7f, RarityFusion.Fuse.Warlord);
            if (warl == null)
            {
                arena.Note(false, "no Greydwarf for the Warlord");
            }
            else
            {
                yield return W(1f);
                // A Slots count of 1 means the Broodeater and Warhorn recipes sit chained in a
                // single fusion slot rather than in two.
                arena.Note(RarityFusion.Has(warl, RarityFusion.Fuse.Warlord) && RarityFusion.Has(warl, RarityFusion.Fuse.Broodeater)
                    && RarityFusion.Has(warl, RarityFusion.Fuse.Warhorn) && RarityFusion.Slots(warl).Count == 1,
                    "the chain holds both recipes in one slot: " + RarityFusion.Names(warl));
                // Waits up to 16 polls for the first escort, then removes all of it, so the
                // Leader's 60 s wait starts here.
                for (int w = 0; w < 16 && EscortCount(warl) == 0; w++) yield return W(0.5f);
                foreach (Character rr in Regs(warl)) Gone4(rr);
                yield return W(1.3f);
                arena.Note(EscortCount(warl) == 0, "its first escort is killed; the Leader's wait has begun (60 s in this case)");

                // The horn brings the whole escort at once, past the Leader's wait.
                int escort0 = RarityMods3.EscortLimit(warl);
                int blasts0 = RarityMods4.Packs.HornBlasts;
                Heeding(warl, arena.p);
                yield return W(Tunables.Of("warhorn.windup") + ArenaFlat);
                // The counter must rise by exactly one blast, and the ring must be full again long
                // before the 60 s wait could have refilled it.
                arena.Note(RarityMods4.Packs.HornBlasts == blasts0 + 1 && EscortCount(warl) == escort0,
                    "the horn brings the whole escort at once, past the wait: " + EscortCount(warl)
                        + " of " + escort0);
                Character brought = Regs(warl).FirstOrDefault();
                if (brought != null)
                {
                    Gone(brought);
                    // The minion is moved 32 m away and the yield then runs past warhorn.lasts,
                    // which is still 3. A value of powerOff at that point shows the minion's aura
                    // is not bound to the horn's duration or range.
                    RcPut(brought, arena.home + arena.fwd * 7f + across * 32f);
                    yield return W(Tunables.Of("warhorn.lasts") + 1.5f);
                    arena.Note(Mathf.Approximately(RarityMods3.Might(brought), powerOff),
                        "the horn's aura is on its minions always, wherever they are: x" + F(RarityMods3.Might(brought))
                            + " at 32 m, after the horn's time");
                }
                else arena.Note(false, "no minion to read the aura from");
                brought = null;
            }
            // Both Warhorn and Warlord overrides end here.
            Tunables.TestSet("warhorn.reach", null);
            ModifierTuning.LeadRespawn.TestValue = null;
            arena.ParkWorld();
            yield return W(0.4f);

            // ===== Hydra =====
            Line("  -- Hydra");
            Character hydra = arena.Grey(arena.home + arena.fwd * 7f, RarityFusion.Fuse.Hydra);
            // The control creature carries the same Splitting and SoulEater modifiers without the
            // fusion, 26 m to the side, so the two sets of halves can be told apart.
            Character plain = arena.Batch(arena.home + arena.fwd * 7f + across * 26f,
                RarityMods.Mod.Splitting | RarityMods.Mod.SoulEater, RarityFusion.Fuse.None);
            if (hydra == null || plain == null)
            {
                arena.Note(false, "no Greydwarf for the Hydra");
            }
            else
            {
                yield return W(1f);
                arena.Note(RarityFusion.Has(hydra, RarityFusion.Fuse.Hydra) && !RarityFusion.Has(plain, RarityFusion.Fuse.Hydra),
                    "one is a Hydra, the other wears the same two modifiers unfused");

                // The id is read while the Hydra is still alive, because its parts are found
                // afterwards by matching against it in PartOfSplit.
                ZDOID were = hydra.GetZDOID();
                TgKill(hydra, arena.p);
                TgKill(plain, arena.p);
                yield return W(1f);

                List<Character> halves = Character.GetAllCharacters()
                    .Where(c => PartOfSplit(c, were) && ArenaIn(c.transform.position)).ToList();
                // batch keeps only living halves that are not Hydra parts, which in this arena are
                // the halves of the control creature.
                List<Character> batch = Character.GetAllCharacters()
                    .Where(c => c != null && !c.IsDead() && RarityMods2.IsHalf(c) && !RarityMods4.Packs.IsHydraPart(c))
                    .ToList();
                foreach (Character h in halves.Concat(batch)) Gone(h);
                // The Hydra must leave exactly four parts, against the control's SplitHalves count
                // (rounded, so a value of 2.0 means 2).
                arena.Note(halves.Count == 4 && halves.All(RarityMods2.IsHalf),
                    "the Hydra fell apart into four: " + halves.Count);
                arena.Note(batch.Count == Mathf.RoundToInt(ModifierTuning.SplitHalves.Value),
                    "the unfused one into its two halves, as before: " + batch.Count);
                arena.Note(halves.All(c => RarityMods.On(c) == 0 && !RarityMods3.Food(c)),
                    "a part carries no modifiers and is no food for a Soul Eater");

                // A part's death feeds only its sibling parts.
                if (halves.Count == 4 && batch.Count >= 2)
                {
                    int fed0 = RarityMods4.Packs.HydraMeals;
                    // The growth baseline is taken before any part has eaten. The later check
                    // needs more than 1% above it, for example 100 rising past 101.
                    float grown0 = halves[1].GetMaxHealth();
                    TgKill(batch[0], arena.p);
                    yield return W(0.8f);
                    arena.Note(RarityMods4.Packs.HydraMeals == fed0
                        && halves.All(c => RarityMods3.Eaten(c) == 0)
                        && RarityMods3.Eaten(batch[1]) == 0,
                        "an ordinary half dies: nobody eats it");
                    TgKill(halves[0], arena.p);
                    yield return W(0.8f);
                    // Only the three surviving parts are searched for an eater. Exactly one of
                    // them may hold one soul.
                    List<Character> fed = halves.Skip(1).Where(c => RarityMods3.Eaten(c) > 0).ToList();
                    arena.Note(RarityMods4.Packs.HydraMeals == fed0 + 1 && fed.Count == 1 && RarityMods3.Eaten(fed[0]) == 1,
                        "a part dies: one sibling part eats it");
                    if (fed.Count == 1)
                    {
                        arena.Note(fed[0].GetMaxHealth() > grown0 * 1.01f,
                            "and grows by the Soul Eater's numbers: health " + grown0.ToString("0") + " -> "
                                + fed[0].GetMaxHealth().ToString("0"));
                        // The hover name must show the soul count, checked here only as containing
                        // the digit 1.
                        arena.Note(fed[0].GetHoverName().Contains("1"),
                            "its name shows the soul: " + fed[0].GetHoverName());
                    }
                    Character stray = arena.Grey(halves[1].transform.position + across * 2f);
                    yield return W(ArenaBumpsMax);
                    // The sum of souls across the surviving parts before the stray dies must equal
                    // the sum after it.
                    int eaten0 = halves.Skip(1).Sum(c => RarityMods3.Eaten(c));
                    TgKill(stray, arena.p);
                    yield return W(0.8f);
                    arena.Note(halves.Skip(1).Sum(c => RarityMods3.Eaten(c)) == eaten0,
                        "a part eats only its sibling parts: an ordinary creature's death feeds none");
                    // The pack down to its last part.
                    TgKill(halves[1], arena.p);
                    yield return W(0.6f);
                    TgKill(halves[2], arena.p);
                    yield return W(0.6f);
                    arena.Note(RarityMods4.Packs.HydraMeals == fed0 + 3 && RarityMods3.Eaten(halves[3]) >= 1,
                        "the last one standing has eaten: souls " + RarityMods3.Eaten(halves[3]));
                    // The meal count is read again so the last death is judged on its own.
                    fed0 = RarityMods4.Packs.HydraMeals;
                    TgKill(halves[3], arena.p);
                    yield return W(0.6f);
                    arena.Note(RarityMods4.Packs.HydraMeals == fed0, "the last part dies with nobody to eat it");
                }
            }
            arena.ParkWorld();
            yield return W(0.4f);

            // ===== Hexeye =====
            Line("  -- Hexeye");
            arena.inSight = false;
            // Sight is handed to a lambda that reads arena.inSight, so the test controls line of
            // sight just by setting that field.
            RarityMods4.Packs.TestSight = (cr, pe) => arena.inSight;
            // gazeFor is the time the eye must keep looking before the curse lands, and fallsIn is
            // how long the curse holds once sight is lost. Both are read once here.
            float gazeFor = Tunables.Of("hexeye.gaze"), fallsIn = Tunables.Of("hexeye.falls");
            Character eye = arena.Grey(arena.home + arena.fwd * 18f, RarityFusion.Fuse.Hexeye);
            if (eye == null) arena.Note(false, "no Greydwarf for the Hexeye");
            else
            {
                yield return W(ArenaFlat);
                // At 18 m the player must be beyond the Curser's own reach, so any curse that
                // follows comes from the gaze alone.
                arena.Note(Vector3.Distance(eye.transform.position, arena.p.transform.position) > ModifierTuning.CurseReach.Value,
                    "the player stands past the Curser's own reach: " + Vector3.Distance(eye.transform.position, arena.p.transform.position).ToString("0") + " m");
                arena.Note(!RarityMods4.Packs.GazeOn(eye, arena.p, out _) && RarityMods3.ForPacks.GazeOnMe() == null,
                    "unseen: no gaze, no curse");

                int locks0 = RarityMods4.Packs.GazeLocks, gazes0 = RarityMods4.Packs.Seen[6];
                arena.inSight = true;
                yield return W(0.7f);
                // mid is false while the gaze is building and still has not landed. The landed
                // case below reads the same out value as true.
                arena.Note(RarityMods4.Packs.GazeOn(eye, arena.p, out bool mid) && !mid && RarityMods4.Packs.GazesShown(eye) == 1
                    && RarityMods3.ForPacks.GazeOnMe() == null,
                    "it sees the player: the gaze builds - drawn for every client, no curse yet");
                arena.Note(RarityMods4.Packs.Seen[6] == gazes0 + 1, "the gaze is heard");

                // Behind cover before the gaze lands: it is broken.
                arena.inSight = false;
                // The yield runs one second past the gaze time, so a gaze that had not been broken
                // would have landed by now.
                yield return W(gazeFor + 1f);
                arena.Note(!RarityMods4.Packs.GazeOn(eye, arena.p, out _) && RarityMods4.Packs.GazeLocks == locks0
                    && RarityMods3.ForPacks.GazeOnMe() == null && RarityMods4.Packs.GazesShown(eye) == 0,
                    "behind cover while the gaze builds: it is broken, no curse");

                arena.inSight = true;
                // A full gazeFor in sight, plus margin, so the landing counter must rise by
                // exactly one.
                yield return W(gazeFor + ArenaFlat);
                arena.Note(RarityMods4.Packs.GazeOn(eye, arena.p, out bool end) && end && RarityMods4.Packs.GazeLocks == locks0 + 1,
                    "it looked long enough: the gaze landed");
                arena.Note(RarityMods3.ForPacks.GazeOnMe() != null, "the far curse is on the player: " + RarityMods3.ForPacks.GazeOnMe());
                // CursesOnMe counts the Curser's wave curses, and it must stay at 0 while the gaze
                // curse is on.
                arena.Note(RarityMods3.CursesOnMe() == 0, "it is a curse of its own, beside the Curser's waves");

                // While it sees, the curse holds; it falls off once the eye is gone.
                yield return W(fallsIn + 1.5f);
                arena.Note(RarityMods3.ForPacks.GazeOnMe() != null, "while it sees, the curse holds past the fall-off time");
                arena.inSight = false;
                yield return W(0.8f);
                // 0.8 s after sight is lost, the drawn beam must be gone while the curse still
                // holds.
                arena.Note(RarityMods4.Packs.GazesShown(eye) == 0 && RarityMods3.ForPacks.GazeOnMe() != null,
                    "out of sight: the beam is gone at once, the curse still holds for a moment");
                // fallsIn plus 0.6 s after losing sight, the curse must be gone.
                yield return W(fallsIn + 0.6f);
                arena.Note(RarityMods3.ForPacks.GazeOnMe() == null, "and falls off about " + fallsIn.ToString("0.#") + " s later");
                // Past the eye's reach it does not curse.
                RcPut(eye, arena.home + arena.fwd * (Tunables.Of("hexeye.reach") + 5f));
                arena.inSight = true;
                yield return W(gazeFor + ArenaFlat);
                arena.Note(!RarityMods4.Packs.GazeOn(eye, arena.p, out _) && RarityMods3.ForPacks.GazeOnMe() == null,
                    "past its reach the eye does not curse");
            }
            // Clearing TestSight returns sight to the normal check for the rest of the run.
            RarityMods4.Packs.TestSight = null;
            arena.ParkWorld();
            yield return W(0.4f);

            // ===== Bastion: Totemic + Stonecaller =====
            Line("  -- Bastion");
            // stoneOff is the damage-taken multiplier inside the protective ring, and stoneIn is
            // that ring's radius.
            float stoneOff = ModifierTuning.StoneTaken.Value, stoneIn = ModifierTuning.StoneReach.Value;
            Character bastion = arena.Batch(arena.home + arena.fwd * 5f, RarityMods.Mod.Totemic | RarityMods.Mod.Stonecaller, RarityFusion.Fuse.None);
            if (bastion == null) arena.Note(false, "no Greydwarf for the Bastion");
            else
            {
                yield return W(1f);
                // The bastion starts with both modifiers unfused, so the totem is first checked
                // with no aura, and the fusion is added afterwards.
                int pillars0 = RarityMods3.RaiseTotems(bastion);
                yield return W(0.4f);
                // The bastion's own totems are sorted by ground distance, farthest first, so at[0]
                // is the one farthest from the bearer.
                List<RarityMods3.Totem> at = RarityMods3.Totem.All.Where(t => t.Of == bastion.GetZDOID())
                    .OrderByDescending(t => Utils.DistanceXZ(t.transform.position, bastion.transform.position)).ToList();
                arena.Note(pillars0 >= 1 && at.Count == pillars0, "its totems stand: " + pillars0);
                if (at.Count > 0)
                {
                    RarityMods3.Totem farthest = at[0];                  // the one farthest from the bearer
                    // Extra totems are destroyed so that only one can cover the ally placed below.
                    foreach (RarityMods3.Totem extra in at.Skip(1)) ZNetScene.instance.Destroy(extra.gameObject);
                    // An ally past the bearer's own ring, next to the totem.
                    Vector3 outside = farthest.transform.position - bastion.transform.position;
                    outside.y = 0f;
                    float far0 = outside.magnitude;
                    // The distance past the totem is chosen so the ally ends up outside the
                    // bearer's ring but inside the totem's. For example, with a ring of 8 and the
                    // totem 4 m out, 8 + 2 - 4 = 6 gives an ally 10 m from the bearer and 6 m from
                    // the totem. A totem 12 m out gives -2, which is clamped to 1.5.
                    float standIn = Mathf.Clamp(stoneIn + 2f - far0, 1.5f, stoneIn - 1f);
                    Character in1 = arena.Grey(farthest.transform.position + outside.normalized * standIn);
                    if (in1 == null) arena.Note(false, "no Greydwarf beside the totem");
                    else
                    {
                    yield return W(0.8f);
                    float fromCarrier = Utils.DistanceXZ(in1.transform.position, bastion.transform.position);
                    float fromTotem = Utils.DistanceXZ(in1.transform.position, farthest.transform.position);
                    // Grey may not land exactly on the requested point, so both distances are
                    // measured after spawning.
                    arena.Note(fromCarrier > stoneIn && fromTotem < stoneIn,
                        "an ally stands past the bearer's ring and near its totem: " + fromCarrier.ToString("0.0")
                            + " m and " + fromTotem.ToString("0.0") + " m (ring " + stoneIn.ToString("0") + ")");
                    arena.Note(Mathf.Approximately(RarityMods3.TakenShare(in1), 1f),
                        "unfused Totemic + Stonecaller: the totem carries no aura");

                    // The Bastion fusion is given to the same creature at runtime, so any change
                    // in the ally's multiplier comes from the fusion alone.
                    RarityFusion.Give(bastion, RarityFusion.Fuse.Bastion);
                    yield return W(ArenaFlat);
                    arena.Note(RarityFusion.Has(bastion, RarityFusion.Fuse.Bastion) && Mathf.Approximately(RarityMods3.TakenShare(in1), stoneOff),
                        "Bastion: the totem carries the aura of protection: damage taken x" + F(RarityMods3.TakenShare(in1)));
                    arena.Note(Mathf.Approximately(RarityMods3.TakenShare(bastion), stoneOff), "the bearer's own ring is whole: x" + F(RarityMods3.TakenShare(bastion)));
                    // Destroying the only totem must put the ally back to a multiplier of 1.
                    ZNetScene.instance.Destroy(farthest.gameObject);
                    yield return W(LumShare);
                    arena.Note(Mathf.Approximately(RarityMods3.TakenShare(in1), 1f), "the totem is broken: its aura is out");
                    }
                }
            }
            arena.ParkWorld();
            yield return W(0.4f);

            // ===== Grovewarden: one root a round, however many totems stand =====
            Line("  -- Grovewarden");
            // RootGuards is held at 0 through both the Grovewarden and Frostroot sections and
            // reset after Frostroot. The grove's reach is widened to 60 for this section only.
            ModifierTuning.RootGuards.TestValue = 0f;
            Tunables.TestSet("grovewarden.reach", 60f);
            Character grove = arena.Grey(arena.home + arena.fwd * 5f, RarityFusion.Fuse.Grovewarden);
            if (grove == null) arena.Note(false, "no Greydwarf for the Grovewarden");
            else
            {
                yield return W(1f);
                int strikes0 = RarityMods4.Packs.GroveStrikes, withered0 = RarityMods4.Packs.GroveWithered;
                // The bearer has had 2.5 s with no totems standing, and the strike count must not
                // have moved.
                yield return W(1.5f);
                arena.Note(RarityMods4.Packs.GroveStrikes == strikes0, "no totems: no roots of the grove");
                int pillars = RarityMods3.RaiseTotems(grove);
                arena.Note(pillars >= 1, "its totems stand: " + pillars);
                // The yield covers RootDelay plus margin, so the first round's root has grown.
                yield return W(ModifierTuning.RootDelay.Value + 1.4f);

                List<Character> roots = RootsUp();
                arena.Note(RarityMods4.Packs.GroveStrikes == strikes0 + 1 && roots.Count == 1,
                    "a root grew for the player near its totems - one a round, however many totems: " + roots.Count);
                if (roots.Count == 1)
                {
                    arena.Note(Vector3.Distance(roots[0].transform.position, arena.p.transform.position) < 2.5f,
                        "where the ground warned, under the player");
                    arena.Note(RarityMods3.IsRoot(roots[0]) && RarityMods3.IsMinion(roots[0])
                        && RarityMods3.ForPacks.MasterOf(roots[0]) == grove.GetZDOID(),
                        "it is a root of the bearer, by the Rootcaller's own road");
                    // RootsOf must stay 0, meaning the grove's root is not counted among the
                    // Rootcaller's own roots.
                    arena.Note(RarityMods3.RootsOf(grove) == 0, "it takes none of the Rootcaller's places: " + RarityMods3.RootsOf(grove));
                }
                yield return W(1.5f);
                // 1.5 s later, the grove's own timer must not yet allow a second strike.
                arena.Note(RarityMods4.Packs.GroveStrikes == strikes0 + 1, "its own timer: the next round has not come yet");
                // grovewarden.every plus RootDelay later, exactly one more strike must have
                // landed.
                yield return W(Tunables.Of("grovewarden.every") + ModifierTuning.RootDelay.Value);
                arena.Note(RarityMods4.Packs.GroveStrikes == strikes0 + 2, "and comes after it: " + (RarityMods4.Packs.GroveStrikes - strikes0) + " roots");
                // All the totems cut: with them the roots go.
                foreach (RarityMods3.Totem t in RarityMods3.Totem.All.ToArray())
                    if (t != null && t.Of == grove.GetZDOID()) ZNetScene.instance.Destroy(t.gameObject);
                yield return W(2.6f);
                arena.Note(RarityMods4.Packs.GroveWithered > withered0 && RootsUp().Count == 0,
                    "the totems are broken: their roots went out (" + (RarityMods4.Packs.GroveWithered - withered0) + ")");
                // The strike count is read after the totems are gone, and a full round later it
                // must be unchanged.
                int strikes2 = RarityMods4.Packs.GroveStrikes;
                yield return W(Tunables.Of("grovewarden.every") + 1.5f);
                arena.Note(RarityMods4.Packs.GroveStrikes == strikes2, "and no new ones grow");
            }
            // The reach override ends here, while RootGuards stays at 0 into the Frostroot
            // section.
            Tunables.TestSet("grovewarden.reach", null);
            arena.ParkWorld();
            yield return W(0.4f);

            // ===== Frostroot: a Frostroot's roots rime whoever they hit =====
            Line("  -- Frostroot");
            Character frost = arena.Grey(arena.home + arena.fwd * 6f, RarityFusion.Fuse.Frostroot);
            Character plainRoot = arena.Batch(arena.home + arena.fwd * 6f + across * 8f,
                RarityMods.Mod.Rootcaller, RarityFusion.Fuse.None);
            if (frost == null || plainRoot == null) arena.Note(false, "no Greydwarf for the Frostroot");
            else
            {
                yield return W(1f);
                // The ground warning's element tells the two apart: Frost for the fusion, Poison
                // for the plain Rootcaller.
                arena.Note(RarityMods4.Packs.RootElement(frost) == RarityMods2.Element.Frost
                    && RarityMods4.Packs.RootElement(plainRoot) == RarityMods2.Element.Poison,
                    "the ground warns in frost for a Frostroot, as before for a Rootcaller");
                // Snapshot of Seen slot 10, which must rise once when the frost root is made.
                int signs0 = RarityMods4.Packs.Seen[10];

                // One root each, risen beside the player.
                Character a = RarityMods3.ForPacks.RaiseRoot(frost, arena.p.transform.position + arena.fwd * 1.5f, 20f);
                Character b = RarityMods3.ForPacks.RaiseRoot(plainRoot, arena.p.transform.position - arena.fwd * 1.5f, 20f);
                if (a != null) Gone(a);
                if (b != null) Gone(b);
                yield return W(0.5f);
                arena.Note(a != null && RarityMods4.Packs.IsFrostRoot(a) && RarityMods4.Packs.Seen[10] == signs0 + 1,
                    "a Frostroot's root is a frost root from its first moment, and is seen as one");
                arena.Note(b != null && !RarityMods4.Packs.IsFrostRoot(b),
                    "a Rootcaller's root is not");

                if (a != null && b != null)
                {
                    // The plain root's blow: no chill.
                    int f0 = RarityMods4.Packs.FrostBlows, r0 = RarityMods4.Packs.RimeHits;
                    // The plain root's hit goes first, so the frost and rime counters can be shown
                    // unchanged before the frost root acts.
                    arena.p.Damage(arena.ReadyHit(b));
                    yield return W(0.4f);
                    arena.Note(RarityMods4.Packs.FrostBlows == f0 && !RarityMods4.Packs.RimedNow()
                        && Mathf.Approximately(RarityMods4.Packs.RimeSwing, 1f),
                        "an ordinary root's blow: no frost, no rime");

                    // The frost root's blow: frost, and the rime slows the attack that follows.
                    arena.p.Damage(arena.ReadyHit(a));
                    yield return W(0.4f);
                    arena.Note(RarityMods4.Packs.FrostBlows == f0 + 1, "a frost root's blow is turned to frost");
                    arena.Note(RarityMods4.Packs.RimeHits == r0 + 1 && RarityMods4.Packs.RimedNow(),
                        "whoever it catches is rimed");
                    // The swing multiplier is 1 minus frostroot.slow. For example, a slow of 0.3
                    // gives a swing of x0.7.
                    arena.Note(Mathf.Approximately(RarityMods4.Packs.RimeSwing, 1f - Tunables.Of("frostroot.slow")),
                        "the rimed attack slower: swing x" + F(RarityMods4.Packs.RimeSwing));

                    // Fire burns the rime off.
                    int b0 = RarityMods4.Packs.RimeBurnt;
                    // A hand-built hit carrying only 5 fire damage, aimed at the player's centre.
                    HitData hit = new HitData();
                    hit.m_point = arena.p.GetCenterPoint();
                    hit.m_dir = arena.fwd;
                    hit.m_damage.m_fire = 5f;
                    arena.p.Damage(hit);
                    yield return W(0.6f);
                    arena.Note(RarityMods4.Packs.RimeBurnt == b0 + 1 && !RarityMods4.Packs.RimedNow()
                        && Mathf.Approximately(RarityMods4.Packs.RimeSwing, 1f),
                        "fire burns the rime off");
                    // The burning status left by the fire hit is removed so it cannot interfere
                    // with the re-riming check below.
                    arena.p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);

                    // Wears off by itself a while after.
                    yield return W(0.2f);
                    arena.p.Damage(arena.ReadyHit(a));
                    yield return W(0.4f);
                    arena.Note(RarityMods4.Packs.RimedNow(), "rimed again by the next blow");
                    // With no further blows, the rime must clear after frostroot.lasts, and the
                    // swing must be back at exactly 1.
                    yield return W(Tunables.Of("frostroot.lasts") + 0.6f);
                    arena.Note(!RarityMods4.Packs.RimedNow() && Mathf.Approximately(RarityMods4.Packs.RimeSwing, 1f),
                        "the rime wears off by itself after " + Tunables.Of("frostroot.lasts").ToString("0.#") + " s");
                }
                a = null; b = null;
            }
            ModifierTuning.RootGuards.TestValue = null;
            // Burning is removed once more at section end, in case the Frostroot branch was
            // skipped or left it on.
            arena.p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
            arena.ParkWorld();
            yield return W(0.4f);

            // ===== Stormlink: the thread strikes the player standing on it =====
            Line("  -- Stormlink");
            // The player's position is taken once. Both ends of the thread are placed 3 m to
            // either side of it, so the 6 m thread passes through the player.
            Vector3 arc = arena.p.transform.position;
            Character arc1 = arena.Grey(arc + across * 3f, RarityFusion.Fuse.Stormlink);
            Character arc2 = arena.Grey(arc - across * 3f);
            if (arc1 == null || arc2 == null) arena.Note(false, "no creatures for the Stormlink");
            else
            {
                int strikes0 = RarityMods4.Packs.StormStrikes, signs0 = RarityMods4.Packs.Seen[8];
                // Polls up to 20 times at 0.25 for the thread to form before the pairing is
                // checked.
                for (int w = 0; w < 20 && RarityMods4.Packs.StormMate(arc1) == null; w++) yield return W(0.25f);
                arena.Note(RarityFusion.Has(arc1, RarityFusion.Fuse.Stormlink) && RarityMods4.Packs.StormMate(arc1) == arc2,
                    "the Bound's thread is up and written for every client: to its neighbour");
                yield return W(ArenaFlat);
                arena.Note(RarityMods4.Packs.StormStrikes > strikes0 && RarityMods4.Packs.Seen[8] > signs0,
                    "the player stands on the thread: struck (" + (RarityMods4.Packs.StormStrikes - strikes0) + ")");
                // The strikes fall at a pace, not in a burst.
                strikes0 = RarityMods4.Packs.StormStrikes;
                yield return W(3f);
                // The count is taken over a fresh 3 s window, and 2 to 4 strikes pass. A burst of
                // hits, or none at all, fails.
                int made = RarityMods4.Packs.StormStrikes - strikes0;
                arena.Note(made >= 2 && made <= 4,
                    "not more often than once a while: " + made + " strikes in 3 s");

                // The thread moved off the player: no one is struck.
                RcPut(arc1, arc + arena.fwd * 7f + across * 3f);
                RcPut(arc2, arc + arena.fwd * 7f - across * 3f);
                yield return W(1f);
                // The baseline is taken after the move has settled, so a strike already under way
                // from the old position is not counted.
                strikes0 = RarityMods4.Packs.StormStrikes;
                yield return W(2f);
                arena.Note(RarityMods4.Packs.StormMate(arc1) == arc2 && RarityMods4.Packs.StormStrikes == strikes0,
                    "the thread 7 m away from the player: nobody is struck");
                // Killing one end must drop the pairing, so StormMate returns null.
                TgKill(arc2, arena.p);
                yield return W(1f);
                arena.Note(RarityMods4.Packs.StormMate(arc1) == null, "one of the pair is killed: the thread is out");
            }
            arena.ParkWorld();
            // Every object in arena.made is destroyed if its network view is still valid.
            // Ownership is claimed first so this client can remove objects held by another peer.
            foreach (GameObject go in arena.made) if (go != null)
                {
                    ZNetView nv = go.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(go); }
                }
            Clear(arena.p);
            // The pass is OK only if arena.bad is still 0.
            Line("  modmerged: " + (arena.bad == 0 ? "OK" : (arena.bad + " problem(s)")));
            Line("  errors: " + ErrStop());
        }
    }
}
