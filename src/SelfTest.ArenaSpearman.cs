/*
 * Drives one coroutine through every spear notable of the class. It first clears any picked class
 * and subclass, then holds the environment at clear midday. For each notable it sets the build's
 * mods with Rows, prepares the arena and spawns Greylings ahead of the player along a fixed
 * direction. It then thrusts and compares the static counters of ArenaSpearman, Strikes and
 * PhantomGhosts against baselines taken just before. Those counters only grow across cases, so
 * every check reads a difference. All failures add to one shared tally. The end restores the
 * environment settings, clears the build and logs the tally together with what ErrStop returns, so
 * ErrStart must run first and ErrStop last.
 */
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace PassiveTree {
public static partial class SelfTest
{
// A check counted in the step's tally.
private static void Expect(ref int bad, bool ok, string s)
{
if (!ok) bad++;
Line("  " + s + (ok ? "" : "  ! FAIL"));
}

// A notable's look and sound: every cue must have shown something since the last Reset.
private static void CheckFx(ref int bad, string notable, string expected, params EchoFx.Cue[] cues)
{
string seen = string.Join(" | ", cues.Select(c => c + ": " + (Cues(c).Length > 0 ? Cues(c) : AgNone)).ToArray());
Expect(ref bad, cues.All(c => Cues(c).Length > 0), notable + " fx: expected " + expected + "; seen " + seen);
}

// Clean bag, bronze armour and a wielded bronze spear.
private static IEnumerator PrepareArena(Player p)
{
Clear(p);
foreach (string q in new[] { "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "CapeDeerHide" })
{
ItemDrop.ItemData gear = GiveRaw(p, q);
if (gear != null) p.EquipItem(gear);
}
ItemDrop.ItemData spear = GiveRaw(p, "SpearBronze");
yield return Wield(p, spear, 4f);
yield return W(0.3f);
}

// A still target with health out of reach, dist metres along fwd; null when the spawn fails.
private static Character PlaceNear(Player p, Vector3 fwd, float dist, string prefab)
{
Character c = Mob(p, prefab, p.transform.position + fwd * dist);
if (c == null) return null;
MonsterAI ai = c.GetComponent<MonsterAI>();
if (ai != null) ai.enabled = false;
c.SetMaxHealth(50000f);
c.SetHealth(50000f);
return c;
}

// Puts the target back dist metres along fwd; a null target is left alone.
private static Character PlaceAgain(Player p, Vector3 fwd, Character mob, float dist)
{
if (mob != null) PutAt(mob, p.transform.position + fwd * dist);
return mob;
}

// One spear thrust along the player's facing, after any attack still running ends (2 s at most).
private static IEnumerator Thrust(Player p)
{
p.AddStamina(999f);
for (float t = 0f; t < 2f && (p.InAttack() || (p.m_currentAttack != null && !p.m_currentAttack.IsDone())); t += 0.1f)
yield return W(0.1f);
Vector3 fwd = p.transform.forward;
fwd.y = 0f;
RcLook(p, fwd.normalized);
p.StartAttack(null, false);
}

// Sets the rows, thrusts, and waits for the thrust's echo series to be made.
private static IEnumerator ThrustWith(Player p, params Mod[] rows)
{
Rows(rows);
yield return W(0.3f);
int s0 = ArenaSpearman.SeriesMade;
yield return Thrust(p);
yield return AwaitSeries(s0);
}

// The stagger one point of damage from the front leaves, read from the zeroed field and zeroed again.
private static float StaggerTaken(Player p, Vector3 fwd, Traverse stagger, float row)
{
stagger.SetValue(0f);
p.AddStaggerDamage(1f, -fwd, null);
float m = stagger.GetValue<float>();
stagger.SetValue(0f);
return m;
}

// The average damage of the echo hits summed since DamageSum and DamageHits were zeroed.
private static float EchoDamage() =>
ArenaSpearman.DamageHits > 0 ? ArenaSpearman.DamageSum / ArenaSpearman.DamageHits : 0f;

// A screenshot of the notable at clear midday, framed by the showcase on the nearest live
// creature within 7 m, with the HUD hidden for the capture.
private static IEnumerator Snapshot(string notable)
{
Player p = Player.m_localPlayer;
Character best = null;
float bd = 49f;
foreach (Character c in Character.GetAllCharacters())
{
if (c == null || c == p || c.IsDead()) continue;
float d = (c.transform.position - p.transform.position).sqrMagnitude;
if (d < bd) { bd = d; best = c; }
}
EnvMan env = EnvMan.instance;
if (env != null)
{
env.m_debugTimeOfDay = true;
env.m_debugTime = 0.5f;
env.SetForceEnvironment("Clear");
}
bool hud = Hud.instance != null && Hud.instance.m_userHidden;
if (Hud.instance != null) Hud.instance.m_userHidden = true;
ArenaShowcase.Player = p;
ArenaShowcase.Focus = best;
ArenaShowcase.Forward = p.transform.forward;
ArenaShowcase.On = true;
yield return null;
yield return null;
ScreenCapture.CaptureScreenshot(ntBase + "-spearman-" + notable + ".png");
yield return null;
ArenaShowcase.On = false;
if (Hud.instance != null) Hud.instance.m_userHidden = hud;
yield return W(0.05f);
}

/// <summary>
/// An iterator run as a coroutine: its locals, the direction, targets and baselines, persist across
/// every yield, and the steps spread over many frames.
/// </summary>
private static IEnumerator ArenaSpearmanStep(Player p)
{
ErrStart();
// The failure tally, passed by ref to every Expect and CheckFx; it decides whether the final line
// reads OK or gives a count.
int bad = 0;

// A clean slate: no class or subclass picked, and a clear midday.
foreach (string key in p.m_customData.Keys.Where(k => k.StartsWith("pt.class.")).ToList())
p.m_customData.Remove(key);
p.m_customData.Remove("pt.sub.active");
// Stats are rebuilt after removing the class keys so the first case starts from them; the
// null-conditional skips this when there is no current progress.
Progress.Current?.RecomputeStats();
// fwd is the axis for every placement: enemies go at fwd times a distance, dodges and staggers use
// -fwd, and movement is scored by dot products with either.
Vector3 fwd = RcOpen(p, GbClear);
EnvMan env = EnvMan.instance;
// The debug flag and time are saved for the restore at the end; the 0.5 fallback is only read when
// env is null, and then the restore is skipped.
bool timeBack = env != null && env.m_debugTimeOfDay;
float timeBackT = env != null ? env.m_debugTime : 0.5f;
if (env != null)
{
env.m_debugTimeOfDay = true;
env.m_debugTime = 0.5f;
env.SetForceEnvironment("Clear");
}
// made is the notable itself, limited to spears; steps adds two flat extra spear strikes, which is
// why the first case expects exactly two echo thrusts.
Mod made = new Mod(Stat.EchoThrusts, 1f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Spears } };
Mod steps = new Mod(Stat.ExtraStrikes, 2f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Spears } };
Rows(made, steps);
yield return PrepareArena(p);

// A Rank of One: the extra strikes of a thrust become echo thrusts, none is an ordinary strike.
Character target = PlaceNear(p, fwd, 1.6f, "Greyling");
yield return W(0.5f);
// Made, Strikes.Made and Ghosts are running totals, so baselines are taken right before the
// thrust.
int baseMade = ArenaSpearman.Made;
int baseStrikes = Strikes.Made;
int baseGhosts = ArenaSpearman.Ghosts;
yield return Thrust(p);
yield return W(2f);
// Passes only with exactly two echo thrusts, no ordinary strikes, and at least two ghosts; the !(x
// < 2) form means the ghost count may exceed two.
Expect(ref bad, ArenaSpearman.Made - baseMade == 2 && Strikes.Made == baseStrikes && !(ArenaSpearman.Ghosts - baseGhosts < 2),
$"A Rank of One: echo thrusts {ArenaSpearman.Made - baseMade}, ordinary strikes {Strikes.Made - baseStrikes}, ghosts {ArenaSpearman.Ghosts - baseGhosts}; {ArenaSpearman.LastSeries} (expected 2, 0, 2+)");
// Rows is given the extra strikes alone, and the check that follows expects no echo thrusts, so
// the notable must no longer be in effect.
Rows(steps);
yield return W(ArenaBumpsMax);
baseMade = ArenaSpearman.Made;
yield return Thrust(p);
yield return W(2f);
Expect(ref bad, ArenaSpearman.Made == baseMade,
$"without the notable a spear thrust makes no echo thrusts ({ArenaSpearman.Made - baseMade}, expected 0)");
// The reference is cleared after each kill so later null checks never reach a dead enemy from an
// earlier case.
Kill(target);
target = null;

// Press the Line: a staggered foe is rushed, the rest of the series follows quickly, and the echoes stagger more.
Rows(made, new Mod(Stat.ExtraStrikes, 4f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Spears } });
yield return PrepareArena(p);
target = PlaceNear(p, fwd, 1.6f, "Greyling");
yield return W(0.5f);
// This first thrust, with four extra strikes and no rush or build-up, only records the reference
// stagger multiplier for the comparison below.
yield return Thrust(p);
yield return W(2f);
float baseStagger = ArenaSpearman.LastStagger;
// The target is put back at 1.6 m, since the reference thrust may have moved it.
if (target != null) PutAt(target, p.transform.position + fwd * 1.6f);
// Eight extra strikes give a long series; EchoRush and +50% increased stagger build-up for spear
// strikes are the parts under test.
Rows(made, new Mod(Stat.ExtraStrikes, 8f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Spears } }, new Mod(Stat.EchoRush, 1f, false), new Mod(Stat.AilmentBuildPct, 0.5f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Staggering, Subject.Spears, Subject.Strike } });
yield return W(ArenaBumpsMax);
int baseRushes = ArenaSpearman.Rushes;
int baseSeries = ArenaSpearman.SeriesMade;
yield return Thrust(p);
yield return WaitSeries(baseSeries);
bool began = ArenaSpearman.SeriesMade > baseSeries;
float waited = 0f;
// Waits up to about one second for any stagger already under way to finish, so the forced stagger
// below starts fresh and can set off the rush.
while (waited < 1f && target != null && target.IsStaggering())
{
yield return null;
waited += Time.deltaTime;
}
if (target != null && !target.IsDead()) target.Stagger(-fwd);
float from = Time.time;
baseMade = ArenaSpearman.Made;
// Times the rest of the series from the forced stagger until three more echo thrusts, giving up
// after two seconds.
while (ArenaSpearman.Made - baseMade < 3 && Time.time - from < 2f)
yield return null;
float took = Time.time - from;
// The echo stagger multiplier must beat the reference multiplied by ArenaFlat, and a series must
// have begun.
Expect(ref bad, began && ArenaSpearman.LastStagger > baseStagger * ArenaFlat,
$"Press the Line: series began {began} ({ArenaSpearman.LastSeries}), echo stagger multiplier {baseStagger:0.##} -> {ArenaSpearman.LastStagger:0.##} with +50% spear strike stagger build-up (expected more)");
// Exactly one rush, and three echoes in less time than three normal gaps; for example, a gap of
// 0.3 s allows under 0.9 s.
Expect(ref bad, ArenaSpearman.Rushes - baseRushes == 1 && took < 3f * Tunables.Of("echoes.gap"),
$"Press the Line: rushes {ArenaSpearman.Rushes - baseRushes}, the rest of the series took {took:0.00} s (expected 1, under {3f * Tunables.Of("echoes.gap"):0.00} s)");
yield return W(1f);
Kill(target);
target = null;

// Measure of the Spear: a thrust at the edge of the weapon's reach empowers one echo, a point-blank one none.
Rows(made, steps, new Mod(Stat.MeasuredThrust, 1f, false));
yield return PrepareArena(p);
// Reach comes from the held weapon's attack range, with 1.9 m used when the weapon or its attack
// data is missing.
float reach = p.GetCurrentWeapon()?.m_shared?.m_attack?.m_attackRange ?? 1.9f;
// The far target stands past the reach by ArenaBumpsMax, so the thrust lands at the edge.
target = PlaceNear(p, fwd, reach + ArenaBumpsMax, "Greyling");
yield return W(0.5f);
int baseMeasured = ArenaSpearman.Measured;
baseSeries = ArenaSpearman.SeriesMade;
yield return Thrust(p);
yield return W(2f);
// The far results are copied now because the point-blank thrust overwrites LastSeries and moves
// the counters.
int farEmpowered = ArenaSpearman.Measured - baseMeasured;
int farSeries = ArenaSpearman.SeriesMade - baseSeries;
string farLog = ArenaSpearman.LastSeries;
Kill(target);
// 1.1 m counts as point-blank here.
target = PlaceNear(p, fwd, 1.1f, "Greyling");
yield return W(0.5f);
baseMeasured = ArenaSpearman.Measured;
baseSeries = ArenaSpearman.SeriesMade;
yield return Thrust(p);
yield return W(2f);
int nearEmpowered = ArenaSpearman.Measured - baseMeasured;
int nearSeries = ArenaSpearman.SeriesMade - baseSeries;
// Each thrust must start exactly one series; only the far one may empower an echo, and exactly
// one.
Expect(ref bad, farSeries == 1 && nearSeries == 1 && farEmpowered == 1 && nearEmpowered == 0,
$"Measure of the Spear: series {farSeries}/{nearSeries}, empowered echoes {farEmpowered} after a far thrust ({farLog}), {nearEmpowered} point-blank ({ArenaSpearman.LastSeries}) (expected 1/1, 1, 0)");
Kill(target);
target = null;

// Champion's Answer: the first thrust after a parry makes an echo, the one after it does not.
Rows(new Mod(Stat.ParryEcho, 1f, false) { Form = Form.Flat });
yield return PrepareArena(p);
target = PlaceNear(p, fwd, 1.6f, "Greyling");
yield return W(0.5f);
// The parry is reported straight to Blocked with true as its second argument, so no real enemy
// attack is needed; with only ParryEcho in the build, any echo comes from this parry.
ArenaSpearman.Blocked(target, true);
int before = ArenaSpearman.Made;
yield return Thrust(p);
yield return W(1.5f);
int afterParry = ArenaSpearman.Made - before;
before = ArenaSpearman.Made;
yield return Thrust(p);
yield return W(1.5f);
int afterNext = ArenaSpearman.Made - before;
Expect(ref bad, afterParry == 1 && afterNext == 0,
$"Champion's Answer: echo thrusts {afterParry} on the thrust after a parry, {afterNext} on the next one (expected 1, 0)");
Kill(target);
target = null;

// Footwork in the Sand: a dodge during a series steps back, costs stamina, is not invulnerable and keeps the echoes.
Rows(made, steps, new Mod(Stat.ThrustRetreat, 1f, false));
yield return PrepareArena(p);
target = PlaceNear(p, fwd, 1.6f, "Greyling");
yield return W(0.5f);
baseMade = ArenaSpearman.Made;
int baseSteps = ArenaSpearman.Steps;
yield return Thrust(p);
waited = 0f;
// && binds tighter than ||, so the loop runs while no series has ever been made, or the series is
// not running and under a second has passed; the break also caps the first branch at one second.
while (ArenaSpearman.SeriesMade == 0 || !ArenaSpearman.Running && waited < 1f)
{
waited += Time.deltaTime;
yield return null;
if (waited > 1f) break;
}
Vector3 start = p.transform.position;
float stamina = p.GetStamina();
// Dodge is not public, so it is called by reflection, backwards along -fwd and away from the
// target.
AccessTools.Method(typeof(Player), "Dodge").Invoke(p, new object[] { -fwd });
// Invincibility is read at once, before any frame passes, to catch it from the very start of the
// dodge.
bool invulnerable = p.m_dodgeInvincible;
yield return W(1.5f);
Vector3 moved = p.transform.position - start;
// Height is dropped so only ground travel is scored; the dot product with -fwd gives the metres
// moved backwards.
moved.y = 0f;
// One step, over 0.8 m back, some stamina spent, no invincibility, and both echoes still made.
Expect(ref bad, ArenaSpearman.Steps - baseSteps == 1 && Vector3.Dot(moved, -fwd) > 0.8f && p.GetStamina() < stamina && !invulnerable && ArenaSpearman.Made - baseMade == 2,
$"Footwork in the Sand: steps {ArenaSpearman.Steps - baseSteps}, back {Vector3.Dot(moved, -fwd):0.0} m, stamina {stamina:0} -> {p.GetStamina():0}, invulnerable {invulnerable}, echoes {ArenaSpearman.Made - baseMade} (expected 1, 0.8+ m, less, False, 2)");
Kill(target);
target = null;

// Pinned on the Point: a foe pushed off the spot is pushed back towards it.
Rows(made, steps, new Mod(Stat.EchoAnchor, 1f, false));
yield return PrepareArena(p);
target = PlaceNear(p, fwd, 1.6f, "Greyling");
yield return W(0.5f);
int baseAnchored = ArenaSpearman.Anchored;
baseSeries = ArenaSpearman.SeriesMade;
yield return Thrust(p);
yield return WaitSeries(baseSeries);
began = ArenaSpearman.SeriesMade > baseSeries;
// The target is shoved further out along fwd by ArenaFlat, off its spot, so the anchor has
// something to pull back.
if (target != null) PutAt(target, target.transform.position + fwd * ArenaFlat);
float firstPush = -1f;
Vector3 firstDir = Vector3.zero;
Vector3 firstToPoint = Vector3.zero;
from = Time.time;
while (Time.time - from < 1.5f)
{
// firstPush starts at -1 as a not-seen marker; the first push is captured on the frame the
// anchored count first rises, before later pushes overwrite LastPush.
if (firstPush < 0f && ArenaSpearman.Anchored > baseAnchored)
{
firstPush = ArenaSpearman.LastPush;
firstDir = ArenaSpearman.LastPushDir;
firstToPoint = ArenaSpearman.LastAnchor - ArenaSpearman.LastAnchorFrom;
}
yield return null;
}
firstDir.y = 0f;
firstToPoint.y = 0f;
// The first push must be real, point along the way to the spot by more than LumShare, and have a
// dot above 0.5 with -fwd, which means within 60 degrees of facing back towards the player.
bool firstOk = firstToPoint.sqrMagnitude > 0.01f && firstPush > 0f && Vector3.Dot(firstDir.normalized, firstToPoint.normalized) > LumShare && Vector3.Dot(firstDir.normalized, -fwd) > 0.5f;
Vector3 toPoint = ArenaSpearman.LastAnchor - ArenaSpearman.LastAnchorFrom;
toPoint.y = 0f;
Vector3 lastDir = ArenaSpearman.LastPushDir;
lastDir.y = 0f;
// A negative tunable is clamped to zero.
float still = Mathf.Max(0f, Tunables.Of("arena.anchor-still"));
// If a last push exists it must point towards the spot; if there is none, the target must already
// rest within still metres of it.
bool lastOk = ArenaSpearman.LastPush > 0f ? toPoint.sqrMagnitude > 0.01f && Vector3.Dot(lastDir.normalized, toPoint.normalized) > LumShare : toPoint.magnitude <= still;
Expect(ref bad, began && !(ArenaSpearman.Anchored - baseAnchored < 1) && firstOk && lastOk,
$"Pinned on the Point: series began {began}, anchored pushes {ArenaSpearman.Anchored - baseAnchored}; first push {firstPush:0.#} along {firstDir}, to the point {firstToPoint}; last push {ArenaSpearman.LastPush:0.#} along {lastDir}, to the point {toPoint} (expected the first a push back towards the spearman along the way to the point, the last towards the point or none within {still:0.##} m of it)");
Kill(target);
target = null;

// Ring of Points: less stagger is taken while a series runs.
Rows(made, new Mod(Stat.ExtraStrikes, 5f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Spears } }, new Mod(Stat.StaggerResistPct, 0.5f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Spears, Subject.Strike } });
yield return PrepareArena(p);
target = PlaceNear(p, fwd, 1.6f, "Greyling");
yield return W(0.5f);
// m_staggerDamage is a private field reached through Traverse; it is zeroed before each sample so
// each reading holds exactly one hit.
Traverse stagger = Traverse.Create(p).Field("m_staggerDamage");
stagger.SetValue(0f);
// The same single unit of stagger is applied idle and during the series, so the two readings
// compare directly.
p.AddStaggerDamage(1f, -fwd, null);
float idle = stagger.GetValue<float>();
stagger.SetValue(0f);
yield return Thrust(p);
waited = 0f;
// Waits up to a second for the series to be running before the second hit.
while (!ArenaSpearman.Running && waited < 1f)
{
waited += Time.deltaTime;
yield return null;
}
bool running = ArenaSpearman.Running;
p.AddStaggerDamage(1f, -fwd, null);
float during = stagger.GetValue<float>();
stagger.SetValue(0f);
// With 50% resistance the hit taken must be under 0.6 of idle; for example, an idle 1.0 needs
// under 0.6, so an exact half of 0.5 passes.
Expect(ref bad, running && during < idle * 0.6f,
$"Ring of Points: stagger taken {idle:0.##} idle, {during:0.##} during a series ({running}) (expected half)");
yield return W(1.5f);
Kill(target);
target = null;

// Next Opponent: when the target dies the echoes move on to the neighbour.
Rows(made, new Mod(Stat.ExtraStrikes, 4f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Spears } }, new Mod(Stat.EchoRetarget, 1f, false));
yield return PrepareArena(p);
target = PlaceNear(p, fwd, 1.6f, "Greyling");
Character other = PlaceNear(p, fwd, 1.6f, "Greyling");
// The neighbour stands 1.8 m ahead and 1.5 m to the side, since Cross(up, fwd) is a level sideways
// axis; it is near the line but not on it.
if (other != null) PutAt(other, p.transform.position + fwd * 1.8f + Vector3.Cross(Vector3.up, fwd) * 1.5f);
yield return W(0.5f);
int baseRetargeted = ArenaSpearman.Retargeted;
baseSeries = ArenaSpearman.SeriesMade;
yield return Thrust(p);
yield return WaitSeries(baseSeries);
began = ArenaSpearman.SeriesMade > baseSeries;
// Health is set to zero while the series runs, so the remaining echoes need a new target.
if (target != null) target.SetHealth(0f);
yield return W(1.5f);
// Exactly one retarget, and the last echo must hit the neighbour itself.
Expect(ref bad, began && ArenaSpearman.Retargeted - baseRetargeted == 1 && ArenaSpearman.LastTarget == other,
$"Next Opponent: series began {began} ({ArenaSpearman.LastSeries}), moved {ArenaSpearman.Retargeted - baseRetargeted} time(s), last echo at {(ArenaSpearman.LastTarget != null ? ArenaSpearman.LastTarget.m_name : AgNone)} (expected 1, the neighbour)");
Kill(target);
Kill(other);
target = null;
other = null;

// Answering Step: a blocked attack sends the spearman towards the attacker.
Rows(new Mod(Stat.GuardStepIn, 1f, false));
yield return PrepareArena(p);
other = PlaceNear(p, fwd, 4f, "Greyling");
yield return W(0.5f);
int baseStepIns = ArenaSpearman.StepIns;
start = p.transform.position;
// Here Blocked gets false and the attacker, a plain block, with the Greyling 4 m ahead for the
// step to close on.
ArenaSpearman.Blocked(other, false);
yield return Thrust(p);
yield return W(ArenaFlat);
moved = p.transform.position - start;
moved.y = 0f;
// Passes with one step and over one metre of forward travel.
Expect(ref bad, ArenaSpearman.StepIns - baseStepIns == 1 && Vector3.Dot(moved, fwd) > 1f,
$"Answering Step: steps {ArenaSpearman.StepIns - baseStepIns}, towards the attacker {Vector3.Dot(moved, fwd):0.0} m (expected 1, 1+ m)");
Kill(other);
other = null;
// Rows is given no mods before the range baseline, which must come out at exactly 1.
Rows();
yield return PrepareArena(p);

// Melee range scaling of the weapon in hand.
StatSet stats = Progress.Current?.Stats;
// One subject set is built from the weapon's affixes plus Attack, and reused for both readings, so
// only the stats differ.
Subjects set = Subjects.Fighting(WeaponAffixes.For(p.GetCurrentWeapon(), false, false, null));
set.Add(Subject.Attack);
float plainRange = Blasts.RangeFactor(stats, set);
Rows(new Mod(Stat.RangePct, 0.1f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Melee } });
yield return W(ArenaBumpsMax);
// Stats are read again after the new row so the second factor sees the 10% increased melee range.
stats = Progress.Current?.Stats;
float widened = Blasts.RangeFactor(stats, set);
// Expects 1 before and 1.1 after, within 0.01.
Expect(ref bad, Mathf.Approximately(plainRange, 1f) && Mathf.Abs(widened - 1.1f) < 0.01f,
$"melee range: factor {plainRange:0.##} -> {widened:0.##} with 10% increased melee range (expected 1 -> 1.1)");
yield return PrepareArena(p);

// A Rank of One: spectral spears on screen and their effects.
other = PlaceNear(p, fwd, 1.6f, "Greyling");
yield return W(0.5f);
Reset();
yield return ThrustWith(p, made, new Mod(Stat.ExtraStrikes, 4f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Spears } });
from = Time.time;
// Waits up to a second for a spectral spear to appear, then counts them a moment later.
while (PhantomGhosts.Live == 0 && Time.time - from < 1f)
yield return null;
yield return W(0.1f);
int onScreen = PhantomGhosts.Live;
yield return Snapshot("echo");
yield return W(ArenaFlat);
CheckFx(ref bad, "A Rank of One", "sfx_spear_poke per echo; vfx_HitSparks + sfx_spear_hit on impact",
EchoFx.Cue.EchoAppear, EchoFx.Cue.EchoImpact);
Expect(ref bad, onScreen > 0, $"A Rank of One fx: spectral spears on screen {onScreen} (expected 1+)");

// Echo damage scales with spear damage, with the skill roll pinned and no crits.
PinSkillRoll();
Mod crit = new Mod(Stat.CritChance, -1f, false) { Form = Form.More };
PlaceAgain(p, fwd, other, 1.6f);
// The running sum and hit count are reset before each run so EchoDamage reads only that thrust's
// echoes.
ArenaSpearman.DamageSum = 0f;
ArenaSpearman.DamageHits = 0;
yield return ThrustWith(p, made, new Mod(Stat.ExtraStrikes, 4f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Spears } }, crit);
yield return W(1.5f);
float plainDamage = EchoDamage();
PlaceAgain(p, fwd, other, 1.6f);
ArenaSpearman.DamageSum = 0f;
ArenaSpearman.DamageHits = 0;
yield return ThrustWith(p, made, new Mod(Stat.ExtraStrikes, 4f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Spears } }, new Mod(Stat.DamagePct, 0.5f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Spears } }, crit);
yield return W(1.5f);
float moreDamage = EchoDamage();
UnpinSkillRoll();
// The ratio must lie between 1.35 and 1.58 around the expected 1.5.
Expect(ref bad, plainDamage > 0f && moreDamage / plainDamage > 1.35f && moreDamage / plainDamage < 1.58f,
$"A Rank of One scaling: echo damage {plainDamage:0.#} -> {moreDamage:0.#} with +50% spear damage (expected about x1.5)");

// Each additional strike is one more echo thrust.
PlaceAgain(p, fwd, other, 1.6f);
baseMade = ArenaSpearman.Made;
yield return ThrustWith(p, made, new Mod(Stat.ExtraStrikes, 3f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Spears } });
// The foe is placed again every 0.05 s for 1.5 s so it stays at 1.6 m through all three echoes.
for (float held = 0f; held < 1.5f; held += 0.05f)
{
PlaceAgain(p, fwd, other, 1.6f);
yield return W(0.05f);
}
// The series text and end reason are added to the message only when the count is off.
Expect(ref bad, ArenaSpearman.Made - baseMade == 3,
$"A Rank of One scaling: 3 additional strikes -> {ArenaSpearman.Made - baseMade} echo thrusts (expected 3){(ArenaSpearman.Made - baseMade != 3 ? "; series " + ArenaSpearman.LastSeries + ", ended: " + ArenaSpearman.LastEnd : "")}");

// The gap shrinks with attack speed, the reach grows with melee range and the search radius with area.
PlaceAgain(p, fwd, other, 1.6f);
yield return ThrustWith(p, made, steps);
// Gap, reach and sweep are read as soon as the thrust step returns, before the series can
// overwrite them.
float baseGap = ArenaSpearman.LastGap;
float baseReach = ArenaSpearman.LastReach;
float baseSweep = ArenaSpearman.LastSweep;
yield return W(ArenaFlat);
PlaceAgain(p, fwd, other, 1.6f);
yield return ThrustWith(p, made, steps, new Mod(Stat.AttackSpeedPct, 0.5f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Spears } }, new Mod(Stat.RangePct, 0.5f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Melee } }, new Mod(Stat.AreaPct, 0.5f, false) { Form = Form.Inc });
float gap = ArenaSpearman.LastGap;
float longReach = ArenaSpearman.LastReach;
float sweep = ArenaSpearman.LastSweep;
yield return W(ArenaFlat);
// +50% speed would give about two thirds of the base gap; for example, 0.3 s becomes 0.2 s, and
// the bound only asks for under 0.255 s.
Expect(ref bad, gap < baseGap * 0.85f, $"A Rank of One scaling: echo gap {baseGap:0.000} s -> {gap:0.000} s with +50% spear attack speed (expected about /1.5)");
Expect(ref bad, longReach > baseReach * 1.3f, $"echo reach {baseReach:0.0} m -> {longReach:0.0} m with +50% melee range (expected x1.5)");
Expect(ref bad, sweep > baseSweep * 1.3f, $"Next Opponent scaling: search radius {baseSweep:0.0} m -> {sweep:0.0} m with +50% area (expected x1.5)");
Kill(other);
other = null;
yield return PrepareArena(p);

// Press the Line fx.
other = PlaceNear(p, fwd, 1.6f, "Greyling");
yield return W(0.5f);
Reset();
yield return ThrustWith(p, made, new Mod(Stat.ExtraStrikes, 8f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Spears } }, new Mod(Stat.EchoRush, 1f, false));
// The forced stagger sets off the rush, and the loop below waits up to a second for its cue.
if (other != null && !other.IsDead()) other.Stagger(-fwd);
from = Time.time;
while (Cues(EchoFx.Cue.Rush).Length == 0 && Time.time - from < 1f)
yield return null;
yield return Snapshot("rush");
yield return W(1.5f);
CheckFx(ref bad, "Press the Line", "vfx_HitSparks + sfx_battleaxe_swing_wosh", EchoFx.Cue.Rush);
Kill(other);
other = null;
yield return PrepareArena(p);

// Measure of the Spear fx.
reach = p.GetCurrentWeapon()?.m_shared?.m_attack?.m_attackRange ?? 1.9f;
// Half a metre past the weapon's reach puts the thrust at its edge for the empowered cue.
other = PlaceNear(p, fwd, reach + 0.5f, "Greyling");
yield return W(0.5f);
Reset();
ArenaSpearman.DamageSum = 0f;
ArenaSpearman.DamageHits = 0;
yield return ThrustWith(p, made, steps, new Mod(Stat.MeasuredThrust, 1f, false));
from = Time.time;
while (Cues(EchoFx.Cue.EchoEmpowered).Length == 0 && Time.time - from < 1f)
yield return null;
yield return Snapshot("measure");
yield return W(ArenaFlat);
CheckFx(ref bad, "Measure of the Spear", "fx_crit + sfx_spear_hit", EchoFx.Cue.EchoEmpowered);
Kill(other);
other = null;
yield return PrepareArena(p);

// Champion's Answer fx, its status and the charge window scaling with effect duration.
Reset();
Rows(new Mod(Stat.ParryEcho, 1f, false) { Form = Form.Flat });
yield return W(ArenaBumpsMax);
int baseArcs = PhantomGhosts.Arcs;
// A parry with no attacker; the charge window is read at once, before anything can change it.
ArenaSpearman.Blocked(null, true);
float parryWait = ArenaSpearman.LastParryWait;
// Two frames pass before the status effect is looked up by the stable hash of its name.
yield return null;
yield return null;
bool shown = p.GetSEMan().GetStatusEffect("PassiveTree_ArenaParryEcho".GetStableHashCode()) != null;
yield return W(0.08f);
yield return Snapshot("parry");
CheckFx(ref bad, "Champion's Answer", "vfx_HitSparks (cyan) + sfx_spear_poke", EchoFx.Cue.ParryCharge);
Expect(ref bad, PhantomGhosts.Arcs > baseArcs, $"Champion's Answer: horizontal cyan arc drawn {PhantomGhosts.Arcs - baseArcs} (expected 1)");
// Adding +50% increased effect duration should stretch the charge window; the check asks for over
// x1.3.
Rows(new Mod(Stat.ParryEcho, 1f, false) { Form = Form.Flat }, new Mod(Stat.EffectDurationPct, 0.5f, false) { Form = Form.Inc });
yield return W(ArenaBumpsMax);
ArenaSpearman.Blocked(null, true);
float longerWait = ArenaSpearman.LastParryWait;
Expect(ref bad, shown && longerWait > parryWait * 1.3f,
$"Champion's Answer: status shown {shown}; charge waits {parryWait:0.#} s -> {longerWait:0.#} s with +50% effect duration (expected x1.5)");
yield return PrepareArena(p);

// Footwork in the Sand fx, and the step growing with movement speed.
other = PlaceNear(p, fwd, 1.6f, "Greyling");
yield return W(0.5f);
Reset();
float stepped = 0f;
// Two runs, without and with +50% movement speed; only the first is snapshotted and keeps its step
// distance, and the second run's distance is read after the loop.
foreach (float speed in new float[] { 0f, 0.5f })
{
PlaceAgain(p, fwd, other, 1.6f);
yield return ThrustWith(p, made, steps, new Mod(Stat.ThrustRetreat, 1f, false), new Mod(Stat.MoveSpeedPct, speed, false) { Form = Form.Inc });
AccessTools.Method(typeof(Player), "Dodge").Invoke(p, new object[] { -fwd });
yield return W(0.08f);
if (speed == 0f)
{
yield return Snapshot("footwork");
stepped = ArenaSpearman.LastStepDistance;
}
yield return W(ArenaFlat);
}
float fartherStep = ArenaSpearman.LastStepDistance;
CheckFx(ref bad, "Footwork in the Sand", "fx_JotunWitch_Dodge + sfx_jotunwitch_dodge, fx_footstep_run at the end", EchoFx.Cue.Step, EchoFx.Cue.StepEnd);
Expect(ref bad, fartherStep > stepped * 1.3f,
$"Footwork in the Sand scaling: step {stepped:0.0} m -> {fartherStep:0.0} m with +50% movement speed (expected x1.5)");
Kill(other);
other = null;
yield return PrepareArena(p);

// Pinned on the Point fx.
other = PlaceNear(p, fwd, 1.6f, "Greyling");
yield return W(0.5f);
Reset();
yield return ThrustWith(p, made, steps, new Mod(Stat.EchoAnchor, 1f, false));
yield return Snapshot("anchor");
yield return W(ArenaFlat);
CheckFx(ref bad, "Pinned on the Point", "vfx_RockHit + sfx_spear_hit", EchoFx.Cue.Anchor);
Kill(other);
other = null;
yield return PrepareArena(p);

// Ring of Points fx, its status and the stagger guard scaling.
other = PlaceNear(p, fwd, 1.6f, "Greyling");
yield return W(0.5f);
Reset();
stagger = Traverse.Create(p).Field("m_staggerDamage");
yield return ThrustWith(p, made, new Mod(Stat.ExtraStrikes, 6f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Spears } }, new Mod(Stat.StaggerResistPct, ArenaBumpsMax, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Spears, Subject.Strike } });
// Both samples pass the same resistance value to StaggerTaken that the row grants.
float lowResist = StaggerTaken(p, fwd, stagger, ArenaBumpsMax);
yield return W(0.15f);
bool ringOn = p.GetSEMan().GetStatusEffect("PassiveTree_ArenaRing".GetStableHashCode()) != null;
yield return Snapshot("ring");
yield return W(1.5f);
PlaceAgain(p, fwd, other, 1.6f);
yield return ThrustWith(p, made, new Mod(Stat.ExtraStrikes, 6f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Spears } }, new Mod(Stat.StaggerResistPct, 0.6f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Spears, Subject.Strike } });
float highResist = StaggerTaken(p, fwd, stagger, 0.6f);
yield return W(1.5f);
// The ring status is checked again 1.5 s after the second series, when it must be gone.
bool ringGone = p.GetSEMan().GetStatusEffect("PassiveTree_ArenaRing".GetStableHashCode()) == null;
CheckFx(ref bad, "Ring of Points", "vfx_HitSparks (cyan) + sfx_battleaxe_swing_wosh", EchoFx.Cue.Ring);
// The high-resistance hit must be under three quarters of the low one.
Expect(ref bad, ringOn && ringGone && highResist < lowResist * 0.75f,
$"Ring of Points: status during the series {ringOn}, gone after {ringGone}; stagger taken {lowResist:0.##} at +30% -> {highResist:0.##} at +60% (expected 0.7 -> 0.4)");
Kill(other);
other = null;
yield return PrepareArena(p);

// Next Opponent fx.
other = PlaceNear(p, fwd, 1.6f, "Greyling");
target = PlaceNear(p, fwd, 1.6f, "Greyling");
// Roles are swapped from the earlier retarget case: other stands in line and is killed, and target
// is the neighbour to the side.
if (target != null) PutAt(target, p.transform.position + fwd * 1.8f + Vector3.Cross(Vector3.up, fwd) * 1.5f);
yield return W(0.5f);
Reset();
yield return ThrustWith(p, made, new Mod(Stat.ExtraStrikes, 4f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Spears } }, new Mod(Stat.EchoRetarget, 1f, false));
if (other != null) other.SetHealth(0f);
from = Time.time;
while (Cues(EchoFx.Cue.Retarget).Length == 0 && Time.time - from < 1f)
yield return null;
yield return Snapshot("retarget");
yield return W(ArenaFlat);
CheckFx(ref bad, "Next Opponent", "vfx_HitSparks + sfx_spear_poke", EchoFx.Cue.Retarget);
Kill(other);
Kill(target);
other = null;
target = null;
yield return PrepareArena(p);

// Answering Step fx, and its window and step scaling.
target = PlaceNear(p, fwd, 7f, "Greyling");
yield return W(0.5f);
Reset();
Rows(new Mod(Stat.GuardStepIn, 1f, false));
yield return W(ArenaBumpsMax);
ArenaSpearman.Blocked(target, false);
// The window is read right after the block, before the thrust uses it.
float stepWindow = ArenaSpearman.LastOathWait;
yield return Thrust(p);
yield return W(0.12f);
yield return Snapshot("answering-step");
yield return W(ArenaFlat);
float stepIn = ArenaSpearman.LastStepInDistance;
CheckFx(ref bad, "Answering Step", "fx_JotunWitch_Dodge + sfx_dodge, a spectral spear leading the step",
EchoFx.Cue.StepIn);
// The target is set back to 7 m so the second step starts from the same gap.
PlaceAgain(p, fwd, target, 7f);
Rows(new Mod(Stat.GuardStepIn, 1f, false), new Mod(Stat.EffectDurationPct, 0.5f, false) { Form = Form.Inc }, new Mod(Stat.MoveSpeedPct, 0.5f, false) { Form = Form.Inc });
yield return W(ArenaBumpsMax);
ArenaSpearman.Blocked(target, false);
float longerWindow = ArenaSpearman.LastOathWait;
yield return Thrust(p);
yield return W(ArenaFlat);
float longerStep = ArenaSpearman.LastStepInDistance;
Expect(ref bad, longerWindow > stepWindow * 1.3f,
$"Answering Step scaling: window {stepWindow:0.#} s -> {longerWindow:0.#} s with +50% effect duration (expected x1.5)");
// Movement speed should lengthen the step, though it can be no longer than the gap to the enemy.
Expect(ref bad, longerStep > stepIn * 1.3f,
$"Answering Step scaling: step {stepIn:0.0} m -> {longerStep:0.0} m with +50% movement speed (expected longer, up to the gap to the enemy)");
Kill(target);
target = null;

// Restore the weather and time of day, clear the build and report.
if (env != null)
{
// Puts back the saved debug flag and time.
env.m_debugTimeOfDay = timeBack;
env.m_debugTime = timeBackT;
env.SetForceEnvironment("");
}
// The player and the build are cleared before reporting, so no mods from these cases outlast the
// run.
Clear(p);
Rows();
Line("  spearman: " + (bad == 0 ? "OK" : bad + " problem(s)"));
// Appends whatever ErrStop returns, which pairs with the ErrStart at the top.
Line("  errors: " + ErrStop());
}
}
}
