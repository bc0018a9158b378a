/*
 * Runs as a Unity coroutine that prepares the player and the world, checks catalogue facts about
 * the twelve gems, then drives each chosen gem section and compares counters, positions, health
 * and pools taken before and after every cast. Every section follows the same pattern: equip
 * through Wield, load the gem, place a foe, read baseline values, cast or fire, then yield until
 * the effect has played out before judging it. Shared state (the gem board, the environment clock,
 * the player controller, god mode, the combat lock and the list of spawned characters) is changed
 * once up front and put back in the finally block. The closing line reports acBad together with
 * the ErrStart/ErrStop pair.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gems;
using PassiveTree.Ravens;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // The owner 11.23: the Ravens gems, Flight, Step, Frost Glide, Updraft, Dive, Ember Rush, the
        // Bone Swap meta, Grapnel Bolt, and the tag rule shown in-game.
        private static IEnumerator Ravens1123Step(Player p, string words)
        {
            // ErrStart here pairs with the ErrStop read in the summary line, and acBad is zeroed
            // so that summary counts only this run's failures.
            SelfTest.ErrStart();
            acBad = 0;
            //** the finding only on a real run: On Hit fed by Lightning Step held in hand beside it

            HashSet<string> want = string.IsNullOrEmpty(words) ? null : new HashSet<string>(words.Split(new char[] { '+', ',' }));
            // A null set means no filter, so every section runs. For words "flight+dive" the set
            // is {flight, dive} and only those two sections run. Keys are compared
            // case-sensitively by the default string comparer, and duplicates collapse. The
            // catalogue checks before the first section ignore this filter and always run.
            bool Want(string key) => want == null || want.Contains(key);

            Clear(p);
            // The later calls to Rows in the updraft section swap in a set that adds crit chance
            // and then restore this same pair, and the empty Rows() after the run drops them.
            Rows(new Mod(Stat.MaxEitrFlat, 600), new Mod(Stat.MaxStaminaFlat, 500));
            p.SetGodMode(true);
            PinSkillRoll();
            // Each yielded enumerator is run to completion by the coroutine before the next line,
            // so the arena and the open ground are ready before anything is read from the player.
            yield return ToArena(p);
            yield return GbOpenGround(p);      // a clear patch: mountains with dark pine eat these shots
            // GemPlayer.Raw is captured before any board is replaced, and the finally block parses
            // it back. A null value restores a fresh board instead.
            string save = GemPlayer.Raw;
            EnvMan env = EnvMan.instance;
            //** time of day off while the trace runs: night set the camera cracking near black
            bool hadDebugTime = env != null && env.m_debugTimeOfDay;
            float oldTime = env != null ? env.m_debugTime : 0.5f;
            if (env != null)
            {
                env.m_debugTimeOfDay = true;
                env.m_debugTime = 0.45f;
                // The forced environment is lifted in the finally block by passing an empty name.
                env.SetForceEnvironment("Clear");
            }
            // Every character spawned below is collected here, including the Bone Swap minion, so
            // GbKill in the finally block removes them all even when a section throws.
            List<Character> foes = new List<Character>();
            PlayerController controller = p.GetComponent<PlayerController>();
            // With the controller off, live input cannot move or turn the player while the
            // sections place and launch them; it is switched back on in the finally block.
            if (controller != null)
                controller.enabled = false;
            GemPlayer.CombatLockOff = true;
            // The starting position and rotation are passed to every Wield call, so each section
            // and each sub-case begins from the same point and heading.
            Vector3 spot = p.transform.position;
            Quaternion facing = p.transform.rotation;
            // The cleanup in finally runs when the sections finish or throw, but the Clear, Rows
            // and summary lines after it run only when the body completes normally.
            try
            {
                // Missing ids map to null and are kept in the list, so the count stays 12 and the
                // check fails on the nulls. The message prints how many were actually found.
                List<GemDef> gems = RavenGems.All.Select(GemCatalog.Find).ToList();
                Ac(gems.All(d => d != null) && gems.Count == 12,
                    string.Format("12 raven and movement gems in the catalogue ({0})", gems.Count(d => d != null)));
                // Exactly two gems must have the Technique role, and each must carry the Movement
                // chip, have levels (not Rankless) and have the Movement tag bit set.
                List<GemDef> techs = gems.Where(d => d != null && d.Role == Role.Technique).ToList();
                Ac(techs.Count == 2 && techs.All(d => d.Chips.Contains(Subject.Movement) && !d.Rankless && (d.Tags & Tag.Movement) != 0),
                    string.Format("2 movement attacks with the tag and chip Movement and levels ({0})", techs.Count));
                List<GemDef> moves = RavenGems.MoveIds.Select(GemCatalog.Find).ToList();
                // Every movement gem must be a spell bound to the block-plus-sprint slot, with the
                // Movement tag, a positive cost and a TechHold. All() on an empty list is true, so
                // the printed count is the only sign of how many were checked.
                Ac(moves.All(d => d != null && d.IsSpell && d.Replaces == ActionSlot.BlockSprint && (d.Tags & Tag.Movement) != 0 && d.P("cost") > 0f && d.TechHold != null),
                    string.Format("{0} movement spells (owner 24.11, Updraft too): spells with the tag Movement, an eitr cost, on sprint with the block raised", moves.Count));
                // Nine of the twelve must be spells. The aura is looked up separately, and the
                // null-conditional makes a missing aura compare unequal and fail.
                Ac(gems.Count(d => d != null && d.IsSpell) == 9 && GemCatalog.Find("aura-murder")?.Role == Role.Aura,
                    "3 raven spells, 6 movement spells and the aura Murder");

                GemDef dive = GemCatalog.Find("tech-earth-dive");
                GemDef step = GemCatalog.Find("tech-lightning-step");
                GemDef surge = GemCatalog.Find("meta-surge");
                Tag diveShown = GemCatalog.ShownTags(dive);
                Tag stepShown = GemCatalog.ShownTags(step);
                // ShownTags may differ from a gem's own Tags: Earth Dive must show Attack and
                // Movement without Spell, yet its own Tags must lack Attack, so the Attack tag
                // comes only from the shown set. Lightning Step must show Spell and Movement
                // without Attack, and Surging Current must support neither gem.
                Ac((diveShown & (Tag.Attack | Tag.Movement)) == (Tag.Attack | Tag.Movement) && (diveShown & Tag.Spell) == 0
                    && (stepShown & (Tag.Spell | Tag.Movement)) == (Tag.Spell | Tag.Movement) && (stepShown & Tag.Attack) == 0
                    && (dive.Tags & Tag.Attack) == 0 && !GemBoard.Supports(surge, dive) && !GemBoard.Supports(surge, step),
                    "tags shown: Earth Dive «" + GemCatalog.TagWords(diveShown) + "», Lightning Step «" + GemCatalog.TagWords(stepShown) + "»; Surging Current links neither");

                float rest1 = GemCatalog.Value(GemCatalog.Find("tech-raven-flight"), "rest", 1);
                float rest15 = GemCatalog.Value(GemCatalog.Find("tech-raven-flight"), "rest", 15);
                // The rest at level 1 must be 3 s within 0.01, and level 15 must be strictly
                // shorter. For example, 3.0 and 2.4 pass, while 3.0 and 3.0 fail.
                Ac(Mathf.Abs(rest1 - 3f) < 0.01f && rest15 < rest1,
                    string.Format("Raven Flight rests {0:0.##} s at level 1, {1:0.##} s at level 15 (owner 23.11)", rest1, rest15));

                if (Want("flight"))
                {
                    yield return Wield(p, spot, facing, "SwordIron");
                    yield return LoadTech("tech-raven-flight");
                    Node node = TechNode("tech-raven-flight");
                    Vector3 ahead = p.transform.forward;
                    Character foe = Foe(p, foes, 5f, ArenaBumpsMax);
                    yield return W(0.5f);
                    // The baselines are read after the foe is placed and just before the cast, so
                    // the deltas below measure only this flight.
                    float eitr0 = p.GetEitr();
                    float stamina0 = p.GetStamina();
                    int flights0 = RavenFlight.Flights;
                    int dropped0 = Carry.Dropped;
                    Vector3 from = p.transform.position;
                    // The target is 10 m straight ahead of the starting point. The distance check
                    // below accepts anything over 6 m because the flight may be shortened, and
                    // LastDistance is printed beside it.
                    bool flew = RavenFlight.Go(node, p, from + ahead * 10f, false);
                    yield return W(0.12f);
                    // These three are sampled shortly after launch, while the flight is still
                    // under way, because after landing the body, carry and collider all revert.
                    bool hidden = RavenLooks.BodyHide.Hidden(p);
                    bool carried = Carry.Active;
                    bool noCapsule = !p.m_collider.enabled;
                    // The foe strikes during the flight. The Carry.Dropped delta checked below is
                    // what records that the blow passed.
                    FoeStrikes(p, foe, false);
                    yield return Shot("ravens-flight", LumClipMax);
                    // SpWait gives up after 2 s, so a flight that never ends fails on the checks
                    // below instead of stalling the run.
                    yield return SpWait(() => !Carry.Active, 2f);
                    yield return W(ArenaBumpsMax);
                    float flown = Vector3.Distance(from, p.transform.position);
                    Ac(flew && RavenFlight.Flights > flights0 && flown > 6f,
                        string.Format("Raven Flight flew {0:0.#} m (asked 10, {1:0.#} after the wall check)", flown, RavenFlight.LastDistance));
                    Ac(hidden && carried && noCapsule && Carry.Dropped > dropped0,
                        string.Format("in flight: the body hidden {0}, carried {1}, no capsule {2}, an enemy's blow passed ({3})", hidden, carried, noCapsule, Carry.Dropped - dropped0));
                    // The pools are read again only now, after landing, so the drop includes
                    // everything the flight spent: over 10 eitr and over 5 stamina.
                    Ac(eitr0 - p.GetEitr() > 10f && stamina0 - p.GetStamina() > 5f,
                        string.Format("it cost {0:0.#} eitr and {1:0.#} stamina", eitr0 - p.GetEitr(), stamina0 - p.GetStamina()));
                    Ac(RavenGems.Resting("tech-raven-flight") && !RavenLooks.BodyHide.Hidden(p) && p.m_collider.enabled,
                        "landed: the body back, its capsule on, the rest a status");
                    // A second Go straight after landing must return false while the rest status
                    // holds. LastWhy is shown so a failure names the refusal reason.
                    Ac(!RavenFlight.Go(node, p, p.transform.position + ahead * 8f, false),
                        "resting, it does not fly again (" + RavenFlight.LastWhy + ")");
                    Ac(RavenLooks.Shown[0] > 0 && RavenLooks.LastFlock >= 6,
                        string.Format("the flock flew: {0} ravens", RavenLooks.LastFlock));

                    // The second case repeats the flight through the held button instead of
                    // calling Go, so equipping and loading are done again from the saved spot.
                    yield return Wield(p, spot, facing, "SwordIron");
                    yield return LoadTech("tech-raven-flight");
                    flights0 = RavenFlight.Flights;
                    from = p.transform.position;
                    // TestHold stands in for holding block and sprint. Aiming is sampled while it
                    // is still set, and clearing it acts as the release that launches the flight.
                    GemTechniques.TestHold = true;
                    yield return W(0.4f);
                    bool aiming = RavenFlight.Aiming;
                    GemTechniques.TestHold = false;
                    yield return SpWait(() => RavenFlight.Flights > flights0, 2f);
                    Ac(aiming && RavenFlight.Flights > flights0,
                        string.Format("block + sprint held aims (aiming {0}), letting go flies ({1:0.#} m)", aiming, Vector3.Distance(from, p.transform.position)));
                }

                if (Want("step"))
                {
                    yield return Wield(p, spot, facing, "StaffLightning");
                    yield return LoadTech("tech-lightning-step");
                    TechNode("tech-lightning-step");
                    Vector3 ahead = p.transform.forward;
                    Character foe = Foe(p, foes, 9f, 0.8f);
                    yield return W(0.5f);
                    // The aim point is the floor under a spot 9 m ahead and 2 m up, which puts the
                    // blink's end on the foe placed 9 m out.
                    AimAt(p, Floor.Under(p.transform.position + ahead * 9f + Vector3.up * 2f, 4f, 8f));
                    yield return W(0.2f);
                    Vector3 from = p.transform.position;
                    float hp0 = foe.GetHealth();
                    int steps0 = MovementSkills.Steps;
                    // Setting TestHold and clearing it shortly after acts as a short press and
                    // release, which is what casts the step.
                    GemTechniques.TestHold = true;
                    yield return W(0.1f);
                    GemTechniques.TestHold = false;
                    yield return Shot("ravens-step", 0.05f);
                    yield return W(0.4f);
                    // The step counter must rise and the player must end over 5 m from the start.
                    // LastWhy is printed so a refused cast shows its reason.
                    Ac(MovementSkills.Steps > steps0 && Vector3.Distance(from, p.transform.position) > 5f,
                        string.Format("Lightning Step blinked {0:0.#} m ({1})", Vector3.Distance(from, p.transform.position), MovementSkills.LastWhy));
                    Ac(foe.GetHealth() < hp0,
                        string.Format("the enemy at the end was struck ({0:0.#})", hp0 - foe.GetHealth()));
                }

                if (Want("glide"))
                {
                    yield return Wield(p, spot, facing, "StaffIceShards");
                    yield return LoadTech("tech-frost-glide");
                    Node node = TechNode("tech-frost-glide");
                    Character foe = Foe(p, foes, 5f, 0f);
                    yield return W(0.5f);
                    Vector3 from = p.transform.position;
                    int chilled0 = MovementSkills.Chilled;
                    float hp0 = foe.GetHealth();
                    // Frost Glide is called directly with the held weapon rather than through the
                    // button, and the foe 5 m ahead lies on the strip the glide crosses.
                    bool slid = MovementSkills.FrostGlide(node, p, p.GetCurrentWeapon(), false);
                    yield return Shot("ravens-glide", ArenaBumpsMax);
                    yield return W(1.5f);
                    Ac(slid && Vector3.Distance(from, p.transform.position) > 5f,
                        string.Format("Frost Glide slid {0:0.#} m", Vector3.Distance(from, p.transform.position)));
                    // Chilled counts chill applications. It must rise and the foe must lose
                    // health, so a slide that misses the foe fails here.
                    Ac(MovementSkills.Chilled > chilled0 && foe.GetHealth() < hp0,
                        string.Format("the enemy on the strip was chilled {0} times ({1:0.#})", MovementSkills.Chilled - chilled0, hp0 - foe.GetHealth()));
                }

                if (Want("updraft"))
                {
                    // The crit chance row gives a nonzero base crit, which the ratio check below
                    // needs as its divisor.
                    Rows(new Mod(Stat.MaxEitrFlat, 600), new Mod(Stat.MaxStaminaFlat, 500), new Mod(Stat.CritChance, 0.1f));
                    yield return Wield(p, spot, facing, "BowFineWood");
                    yield return LoadTech("tech-updraft");
                    Node node = TechNode("tech-updraft");
                    float y0 = p.transform.position.y;
                    float clamped0 = MovementSkills.FallClamped;
                    bool lifted = MovementSkills.Updraft(node, p, false);
                    yield return W(0.7f);
                    // Height is taken 0.7 s after the cast, near the top of the lift; it must be
                    // more than 3 m above the start.
                    float y1 = p.transform.position.y;
                    yield return Shot("ravens-updraft", 0.1f);
                    yield return W(1.5f);
                    StatSet stats = Progress.Current?.Stats;
                    Ac(lifted && y1 - y0 > 3f,
                        string.Format("Updraft threw you {0:0.#} m up", y1 - y0));
                    // FallClamped counts steps where the fall was held back, and the status name
                    // must still be active when this is checked.
                    Ac(MovementSkills.FallClamped > clamped0 && RavenGems.On("Spell.tech-updraft"),
                        string.Format("the fall is slow while its status holds ({0} steps held)", MovementSkills.FallClamped - clamped0));
                    float crit = stats != null ? stats.Get(Stat.CritChance) : 0f;
                    float critShot = stats != null ? stats.Get(Stat.CritChance, Subjects.Of(Subject.Projectile)) : 0f;
                    // The && stops before the division when crit is zero. With a base of 0.10, a
                    // projectile crit of 0.13 gives 0.30 and passes; 0.12 gives 0.20 and fails the
                    // 25 % bar.
                    Ac(crit > 0f && critShot / crit - 1f > 0.25f,
                        string.Format("shots while falling: crit chance {0:P1} -> {1:P1} for projectiles", crit, critShot));
                    // The original pair of rows comes back without crit, and the wait for the
                    // ground lets the next section start standing.
                    Rows(new Mod(Stat.MaxEitrFlat, 600), new Mod(Stat.MaxStaminaFlat, 500));
                    yield return SpWait(() => p.IsOnGround(), 5f);
                }

                if (Want("dive"))
                {
                    yield return Wield(p, spot, facing, "SledgeIron");
                    yield return LoadTech("tech-earth-dive");
                    Vector3 ahead = p.transform.forward;
                    Character foe = Foe(p, foes, 8.5f, 0.5f);
                    yield return W(0.5f);
                    AimAt(p, Floor.Under(p.transform.position + ahead * 8f + Vector3.up * 2f, 4f, 8f));
                    yield return W(0.2f);
                    Vector3 from = p.transform.position;
                    int dives0 = MovementSkills.Dives;
                    float hp0 = foe.GetHealth();
                    int laid0 = DiveFurrow.Laid;
                    int mounds0 = DiveFurrow.Mounds;
                    int sprays0 = DiveFurrow.Sprays;
                    // Earth Dive is started through the attack call rather than a direct
                    // MovementSkills method, so this also checks that the attack is routed to the
                    // dive.
                    p.StartAttack(null, true);
                    yield return W(ArenaBumpsMax);
                    // Hidden is sampled while the player is underground. After the carry ends, the
                    // body is back in view.
                    bool under = RavenLooks.BodyHide.Hidden(p);
                    yield return Shot("ravens-dive-under", 0.05f);
                    yield return SpWait(() => !Carry.Active, 3f);
                    yield return Shot("ravens-dive-out", 0.05f);
                    yield return W(ArenaBumpsMax);
                    Ac(MovementSkills.Dives > dives0 && under && Vector3.Distance(from, p.transform.position) > 5f,
                        string.Format("Earth Dive went under ({0}) {1:0.#} m", under, Vector3.Distance(from, p.transform.position)));
                    // LastEmergeHit must be positive and the foe placed 8.5 m out must have lost
                    // health from the burst on surfacing.
                    Ac(MovementSkills.LastEmergeHit > 0 && foe.GetHealth() < hp0,
                        string.Format("bursting out it struck {0} ({1:0.#})", MovementSkills.LastEmergeHit, hp0 - foe.GetHealth()));
                    float dug = Vector3.Distance(from, p.transform.position);
                    int laid = DiveFurrow.Laid - laid0;
                    int alive = DiveFurrow.Alive;
                    // Expects at least one patch per 0.42 m of travel, scaled by 0.6 and floored.
                    // For example, a dig of 8.4 m gives 8.4 / 0.42 = 20, times 0.6 is 12, so at
                    // least 12 patches. Exactly one new mound and more than three sprays are also
                    // required.
                    int wantLaid = Mathf.FloorToInt(dug / 0.42f * 0.6f);
                    Ac(DiveFurrow.Mounds - mounds0 == 1 && laid >= wantLaid && DiveFurrow.Sprays - sprays0 > 3 && alive >= laid,
                        string.Format("the furrow: mound {0} (1), {1} patches over {2:0.#} m (want >= {3}), {4} clod sprays, {5} lying",
                            DiveFurrow.Mounds - mounds0, laid, dug, wantLaid, DiveFurrow.Sprays - sprays0, alive));
                    // Alive counts every furrow patch still lying, not only this dive's, so any
                    // patches left over from earlier would also keep this from reaching zero.
                    yield return W(14.5f);
                    Ac(DiveFurrow.Alive == 0,
                        string.Format("the furrow settled and is gone 14.5 s later: {0} left (want 0)", DiveFurrow.Alive));
                }

                if (Want("rush"))
                {
                    yield return Wield(p, spot, facing, "Torch");
                    yield return LoadTech("tech-ember-rush");
                    Node node = TechNode("tech-ember-rush");
                    // Ember Rush is handed the torch item found on the player, and eitr is read
                    // before the foe is spawned.
                    ItemDrop.ItemData torch = MovementSkills.Torch(p);
                    float eitr0 = p.GetEitr();
                    Character foe = Foe(p, foes, 4f, 0f);
                    yield return W(0.5f);
                    int burned0 = MovementSkills.Burned;
                    float hp0 = foe.GetHealth();
                    bool rushed = MovementSkills.EmberRush(node, p, torch, false);
                    // The eitr drop is taken straight after the cast, before any yield, so
                    // regeneration over the following waits cannot hide part of the cost. A drop
                    // within 0.6 of the cost passes.
                    float paid = eitr0 - p.GetEitr();
                    yield return W(ArenaBumpsMax);
                    StatSet stats = Progress.Current?.Stats;
                    // MoveSpeedPct is read as a fraction, so 0.5 means 50 %, and it is formatted
                    // as a percentage in the message.
                    float speed = stats != null ? stats.Get(Stat.MoveSpeedPct) : 0f;
                    // The 7 m dash carries the player along the trail and through the foe 4 m
                    // ahead, which is what produces the burn hits counted below.
                    Motion.Dash(p, p.transform.forward, 7f, ArenaFlat);
                    yield return Shot("ravens-rush", 0.8f);
                    yield return W(2f);
                    // The cost must also be positive, so a gem that costs nothing cannot pass the
                    // paid-versus-cost comparison.
                    Ac(rushed && speed >= 0.5f && paid >= SpellGems.Cost(node) - 0.6f && SpellGems.Cost(node) > 0f,
                        string.Format("Ember Rush: {0:P0} move speed, it cost {1:0.#} eitr (cost {2:0.#})", speed, paid, SpellGems.Cost(node)));
                    Ac(MovementSkills.Burned > burned0 && foe.GetHealth() < hp0,
                        string.Format("the trail burned the enemy {0} times ({1:0.#})", MovementSkills.Burned - burned0, hp0 - foe.GetHealth()));
                }

                if (Want("swap"))
                {
                    yield return Wield(p, spot, facing, "StaffSkeleton");
                    yield return LoadTech("tech-bone-swap");
                    Node node = TechNode("tech-bone-swap");
                    // TestMinion may return null. The minion goes into the foes list so the
                    // finally block removes it with the rest.
                    Character minion = MovementSkills.TestMinion(p);
                    if (minion != null)
                        foes.Add(minion);
                    yield return W(1f);
                    // The returned foe is not kept here. It stands nearby so that LastTurned can
                    // count enemies that switch to the minion.
                    Foe(p, foes, 4f, 4f);
                    yield return W(0.5f);
                    if (minion != null)
                        AimAt(p, minion.GetCenterPoint());
                    Vector3 from = p.transform.position;
                    Vector3 minionAt = minion != null ? minion.transform.position : Vector3.zero;
                    // The short-circuit skips BoneSwap entirely when no minion exists, leaving
                    // swapped false.
                    bool swapped = minion != null && MovementSkills.BoneSwap(node, p, false);
                    yield return Shot("ravens-swap", 0.1f);
                    yield return W(0.4f);
                    // Both ends must match within 1.5 m: the player at the minion's old spot and
                    // the minion at the player's old spot.
                    Ac(swapped && Vector3.Distance(p.transform.position, minionAt) < 1.5f && minion != null && Vector3.Distance(minion.transform.position, from) < 1.5f,
                        "Bone Swap: you and the skeleton changed places (" + MovementSkills.LastWhy + ")");
                    Ac(MovementSkills.LastTurned > 0,
                        string.Format("enemies near turned on the minion: {0}", MovementSkills.LastTurned));
                }

                if (Want("grapnel"))
                {
                    yield return Wield(p, spot, facing, "CrossbowArbalest");
                    yield return LoadTech("tech-grapnel-bolt");
                    Vector3 ahead = p.transform.forward;
                    // GbClear sets how far ahead the bolt lands, on floor found under a point 2 m
                    // above that spot.
                    AimAt(p, Floor.Under(p.transform.position + ahead * GbClear + Vector3.up * 2f, 4f, 8f));
                    yield return W(ArenaBumpsMax);
                    Vector3 from = p.transform.position;
                    int pulls0 = MovementSkills.Pulls;
                    p.StartAttack(null, true);
                    yield return Shot("ravens-grapnel", 0.25f);
                    // SpWait returns as soon as the pull counter moves, or after 3 s, so a missed
                    // bolt fails on the check below instead of hanging.
                    yield return SpWait(() => MovementSkills.Pulls > pulls0, 3f);
                    yield return W(ArenaBumpsMax);
                    Ac(MovementSkills.Pulls > pulls0 && Vector3.Distance(from, p.transform.position) > 5f,
                        string.Format("Grapnel Bolt into the ground pulled you {0:0.#} m ({1})", Vector3.Distance(from, p.transform.position), MovementSkills.LastWhy));

                    // The second case needs a fresh equip from the saved spot, since the first
                    // case moved the player.
                    yield return Wield(p, spot, facing, "CrossbowArbalest");
                    yield return LoadTech("tech-grapnel-bolt");
                    Character foe = Foe(p, foes, 8f, 0f);
                    yield return W(0.5f);
                    AimAt(p, foe.GetCenterPoint());
                    yield return W(0.2f);
                    Vector3 foeAt = foe.transform.position;
                    int harpoons0 = MovementSkills.Harpoons;
                    float hp0 = foe.GetHealth();
                    from = p.transform.position;
                    p.StartAttack(null, true);
                    yield return SpWait(() => MovementSkills.Harpoons > harpoons0, 2f);
                    yield return W(ArenaBumpsMax);
                    // The harpoon counter and the foe's health must show a hit, while both the
                    // player and the foe stay within 1 m of where they stood.
                    Ac(MovementSkills.Harpoons > harpoons0 && foe.GetHealth() < hp0 && Vector3.Distance(from, p.transform.position) < 1f && Vector3.Distance(foeAt, foe.transform.position) < 1f,
                        string.Format("into an enemy it only strikes ({0:0.#}): no pull either way", hp0 - foe.GetHealth()));
                }

                if (Want("meta"))
                {
                    yield return Wield(p, spot, facing, "SwordIron");
                    // Cells (0,0) and (1,0) are used as the meta slot and the spell slot, and the
                    // check below expects the meta to feed the spell in that layout.
                    Cell metaCell = GbAt(0, 0);
                    Cell spellCell = GbAt(1, 0);
                    // Each board swap runs TestSet, Invalidate, SchemeChanged and
                    // AltAttacks.Refresh in this order, the same order the finally block uses, so
                    // the scheme read after it reflects the new board.
                    GemPlayer.TestSet(GbBoard((metaCell.Id, "activate-hit"), (spellCell.Id, "tech-lightning-step")));
                    GemPlayer.Invalidate();
                    GemRuntime.SchemeChanged();
                    AltAttacks.Refresh();
                    yield return W(ArenaBumpsMax);
                    Scheme scheme = GemPlayer.Scheme;
                    Node meta = scheme.Nodes[metaCell.Id];
                    Node spell = scheme.Nodes[spellCell.Id];
                    // The meta must work and feed the spell, no hand casts may exist, and the
                    // meta's reserve must match the spell's cost within 0.6.
                    Ac(meta.Works && spell.Works && spell.Input == meta && scheme.Hands.Count == 0 && Mathf.Abs(meta.Reserve - SpellGems.Cost(spell)) < 0.6f && SpellGems.Cost(spell) > 0f,
                        string.Format("On Hit beside Lightning Step: it feeds it (not a hand cast), reserves its cost {0:0.#} (cost {1:0.#})", meta.Reserve, SpellGems.Cost(spell)));
                    Vector3 ahead = p.transform.forward;
                    Character foe = Foe(p, foes, 3f, 0f);
                    yield return W(0.5f);
                    AimAt(p, Floor.Under(p.transform.position + ahead * 9f + Vector3.up * 2f, 4f, 8f));
                    yield return W(0.2f);
                    ItemDrop.ItemData weapon = p.GetCurrentWeapon();
                    Vector3 from = p.transform.position;
                    float eitr0 = p.GetEitr();
                    int steps0 = MovementSkills.Steps;
                    int runs0 = MovementSkills.TriggeredRuns;
                    // Energy is set to full first so the very next hit can fire the spell. The hit
                    // passed to Fire is built against the foe with the sword.
                    MetaEnergy.Set(meta, MetaEnergy.Full(meta));
                    GemRuntime.Fire(MeHit(p, foe, weapon, 812000));
                    yield return W(0.5f);
                    float moved = Vector3.Distance(from, p.transform.position);
                    // Four things must agree: a step happened, the triggered-run counter rose, the
                    // player moved over 5 m, and MetaEnergy recorded Lightning Step as the last
                    // spell fired.
                    Ac(MovementSkills.Steps > steps0 && MovementSkills.TriggeredRuns > runs0 && moved > 5f && MetaEnergy.LastSpell == "tech-lightning-step",
                        string.Format("the meta gem triggered Lightning Step with a sword: {0:0.#} m to the aim ({1})", moved, MovementSkills.LastWhy));
                    // A trigger must spend the spell's cost once: within 0.6 of it. Paying it
                    // twice or not at all fails.
                    Ac(Mathf.Abs(eitr0 - p.GetEitr() - SpellGems.Cost(spell)) < 0.6f,
                        string.Format("triggered, it paid its eitr once: {0:0.#} (cost {1:0.#})", eitr0 - p.GetEitr(), SpellGems.Cost(spell)));
                    steps0 = MovementSkills.Steps;
                    // With the meta gem feeding the step, a held press must not cast it, so the
                    // step count must stay equal.
                    GemTechniques.TestHold = true;
                    yield return W(0.2f);
                    GemTechniques.TestHold = false;
                    yield return W(0.4f);
                    Ac(MovementSkills.Steps == steps0, "beside a meta gem block + sprint does not cast it by hand");
                    yield return Wield(p, spot, facing, "StaffLightning");
                    yield return LoadTech("tech-lightning-step");
                    // HandFor on the lightning staff must return null, so loading the step does
                    // not make it the staff's alternative attack.
                    Ac(SpellGems.HandFor(p.GetCurrentWeapon()) == null, "by hand Lightning Step is its button's, not the staff's alternative attack");

                    yield return Wield(p, spot, facing, "SwordIron");
                    GemPlayer.TestSet(GbBoard((metaCell.Id, "activate-hit"), (spellCell.Id, "tech-raven-flight")));
                    GemPlayer.Invalidate();
                    GemRuntime.SchemeChanged();
                    AltAttacks.Refresh();
                    yield return W(ArenaBumpsMax);
                    scheme = GemPlayer.Scheme;
                    meta = scheme.Nodes[metaCell.Id];
                    spell = scheme.Nodes[spellCell.Id];
                    foe = Foe(p, foes, 3f, 0f);
                    yield return W(0.5f);
                    ahead = p.transform.forward;
                    AimAt(p, Floor.Under(p.transform.position + ahead * 10f + Vector3.up * 2f, 4f, 8f));
                    yield return W(0.2f);
                    weapon = p.GetCurrentWeapon();
                    from = p.transform.position;
                    eitr0 = p.GetEitr();
                    float stamina0 = p.GetStamina();
                    int flights0 = RavenFlight.Flights;
                    MetaEnergy.Set(meta, MetaEnergy.Full(meta));
                    // The same full-energy hit now targets Raven Flight. Beyond moving over 5 m
                    // and paying its cost, it must drain stamina and leave the rest status on.
                    GemRuntime.Fire(MeHit(p, foe, weapon, 812100));
                    yield return SpWait(() => RavenFlight.Flights > flights0, 2f);
                    yield return W(ArenaBumpsMax);
                    moved = Vector3.Distance(from, p.transform.position);
                    Ac(RavenFlight.Flights > flights0 && moved > 5f && Mathf.Abs(eitr0 - p.GetEitr() - SpellGems.Cost(spell)) < 0.6f && stamina0 - p.GetStamina() > 5f && RavenGems.Resting("tech-raven-flight"),
                        string.Format("the meta gem triggered Raven Flight: {0:0.#} m, eitr {1:0.#} (cost {2:0.#}), stamina {3:0.#}, resting {4}",
                            moved, eitr0 - p.GetEitr(), SpellGems.Cost(spell), stamina0 - p.GetStamina(), RavenGems.Resting("tech-raven-flight")));
                    // Energy is refilled so that only the rest can stop the second trigger.
                    // Neither a flight nor any eitr spend may follow.
                    MetaEnergy.Set(meta, MetaEnergy.Full(meta));
                    eitr0 = p.GetEitr();
                    flights0 = RavenFlight.Flights;
                    GemRuntime.Fire(MeHit(p, foe, weapon, 812101));
                    yield return W(ArenaBumpsMax);
                    Ac(RavenFlight.Flights == flights0 && Mathf.Abs(eitr0 - p.GetEitr()) < 0.6f,
                        "while it rests, the meta gem does not fire it and spends no eitr");

                    yield return Wield(p, spot, facing, "SwordIron");
                    GemPlayer.TestSet(GbBoard((metaCell.Id, "activate-hit"), (spellCell.Id, "tech-bone-swap")));
                    GemPlayer.Invalidate();
                    GemRuntime.SchemeChanged();
                    yield return W(ArenaBumpsMax);
                    // This board swap and the Updraft one below skip AltAttacks.Refresh and read
                    // the scheme straight from GemPlayer.
                    meta = GemPlayer.Scheme.Nodes[metaCell.Id];
                    foe = Foe(p, foes, 3f, 0f);
                    yield return W(0.4f);
                    MetaEnergy.Set(meta, MetaEnergy.Full(meta));
                    int swaps0 = MovementSkills.Swaps;
                    eitr0 = p.GetEitr();
                    GemRuntime.Fire(MeHit(p, foe, p.GetCurrentWeapon(), 812200));
                    yield return W(ArenaBumpsMax);
                    // With no minion near the aim, the trigger must wait: no swap, energy still at
                    // least 99 % full, and under 0.6 eitr spent. The message includes LastWhy,
                    // Works and LastSpell so a failure can be traced.
                    Ac(MovementSkills.Swaps == swaps0 && MetaEnergy.Fill(meta) > 0.99f && eitr0 - p.GetEitr() < 0.6f,
                        string.Format("Bone Swap with no minion near the aim waits: swaps {0}, energy {1:P0}, eitr spent {2:0.#} ({3}; works {4}, last fired {5})",
                            MovementSkills.Swaps - swaps0, MetaEnergy.Fill(meta), eitr0 - p.GetEitr(), MovementSkills.LastWhy, meta.Works, MetaEnergy.LastSpell));

                    yield return Wield(p, spot, facing, "SwordIron");
                    GemPlayer.TestSet(GbBoard((metaCell.Id, "activate-hit"), (spellCell.Id, "tech-updraft")));
                    GemPlayer.Invalidate();
                    GemRuntime.SchemeChanged();
                    yield return W(ArenaBumpsMax);
                    scheme = GemPlayer.Scheme;
                    meta = scheme.Nodes[metaCell.Id];
                    spell = scheme.Nodes[spellCell.Id];
                    foe = Foe(p, foes, 3f, 0f);
                    yield return W(0.4f);
                    Ac(spell.Input == meta && Mathf.Abs(meta.Reserve - SpellGems.Cost(spell)) < 0.6f && SpellGems.Cost(spell) > 0f,
                        string.Format("On Hit beside Updraft feeds it and reserves its cost {0:0.#}", meta.Reserve));
                    MetaEnergy.Set(meta, MetaEnergy.Full(meta));
                    int updrafts0 = MovementSkills.Updrafts;
                    eitr0 = p.GetEitr();
                    stamina0 = p.GetStamina();
                    float y0 = p.transform.position.y;
                    float top = y0;
                    GemRuntime.Fire(MeHit(p, foe, p.GetCurrentWeapon(), 812300));
                    // Height is sampled 20 times at 0.05 s steps, keeping the highest, because the
                    // peak of the lift is brief and one late reading could miss it.
                    for (int i = 0; i < 20; i++)
                    {
                        yield return W(0.05f);
                        top = Mathf.Max(top, p.transform.position.y);
                    }
                    // Unlike the triggered flight, a triggered Updraft must cost its eitr but
                    // under 2 stamina.
                    Ac(MovementSkills.Updrafts > updrafts0 && top - y0 > 3f && Mathf.Abs(eitr0 - p.GetEitr() - SpellGems.Cost(spell)) < 0.6f && stamina0 - p.GetStamina() < 2f,
                        string.Format("the meta gem triggered Updraft: {0:0.#} m up, eitr {1:0.#} (cost {2:0.#}), stamina {3:0.#}",
                            top - y0, eitr0 - p.GetEitr(), SpellGems.Cost(spell), stamina0 - p.GetStamina()));
                    // The wait for the ground is capped at 6 s, so the cleanup can still run if
                    // the player never lands.
                    yield return SpWait(() => p.IsOnGround(), 6f);
                }
            }
            finally
            {
                // Every test hook is cleared whether or not the section that set it ran.
                SpellGems.TestAim = null;
                GemTechniques.TestHold = false;
                MovementSkills.TestRelease = false;
                p.SetGodMode(false);
                if (controller != null)
                    controller.enabled = true;
                if (env != null)
                {
                    env.m_debugTimeOfDay = hadDebugTime;
                    env.m_debugTime = oldTime;
                    env.SetForceEnvironment("");
                }
                // GbKill receives every spawned foe and the minion at once.
                GbKill(foes.ToArray());
                // The board goes back to the text saved before the sections ran, then the same
                // rebuild order as in the sections refreshes the scheme and alternative attacks.
                if (save != null)
                    GemPlayer.TestSet(BoardState.Parse(save));
                else
                    GemPlayer.TestSet(BoardState.Fresh());
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                AltAttacks.Refresh();
                // The combat lock comes back last, after the board and the alternative attacks
                // have been rebuilt.
                GemPlayer.CombatLockOff = false;
            }
            Clear(p);
            Rows();
            // The summary shows OK only when acBad stayed zero; otherwise it shows the count,
            // followed by the result of ErrStop.
            Line("  ravens1123: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
