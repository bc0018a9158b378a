/*
 * Runs one long coroutine that takes the forge-master subclass through its skill rows in turn.
 * Each section grants rows with Rows or Rearm, waits a set number of seconds, then compares
 * counters, durability, damage and shield values against numbers derived from tunables. Before the
 * first section it opens the class's gate, sets the player's own active subclass aside and pins
 * the skill roll, and the closing block puts all of these back, so it must run after every
 * section. Most sections begin with Clear, Fresh and an empty Rows so rows, items and enemies from
 * the section before cannot leak in. Each expectation goes through Check with a message that
 * carries the measured and expected values.
 */
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Coroutine whose sections depend on each other's order: the eitr-reservation block needs
        /// forge.extra-reserve at its normal value, and everything after it runs with that tunable
        /// forced to zero. Each yield hands a wait or a nested coroutine (Rearm, WaitAlive, Wield,
        /// Go, Snap) back to the caller, so game time really passes between a row change and the
        /// reading that follows it.
        /// </summary>
        private static IEnumerator ForgeMasterStep(Player p)
        {
            // Starts error capture here; ErrStop at the very end returns what was caught, and that
            // result is printed in the final line.
            ErrStart();
            bad = 0;
            PassiveTree.Gems.GemGrants.RowsAlone = true;
            // The gate of the forge-master class is looked up once and kept, so the same gate can
            // be put back to its earlier state near the end.
            var gate = Subclasses.GateOf(Subclasses.Find("asc-forge-master"));
            // The current permission is saved before Allow changes it, and the closing block hands
            // this saved value back to Link.Allow.
            var wasAllowed = Link.Allowed(gate);
            Link.Allow(gate, true);
            Check(Subclasses.Usable(Subclasses.Find("asc-forge-master")), $"gate {gate}: the class is usable with the early-access gate open (Released {Subclasses.Find("asc-forge-master")?.Released})");
            // The player's own active subclass is read from custom data so that it can be removed
            // for the run and written back afterwards; null means none was set and nothing is
            // restored.
            string own = p.m_customData.TryGetValue("pt.sub.active", out var srv) ? srv : null;
            if (own != null)
            {
                // Removing the key and recomputing stats keeps the player's own class rows off the
                // sheet, so only rows granted here count toward the checked values.
                p.m_customData.Remove("pt.sub.active");
                Progress.Current?.RecomputeStats();
            }
            var sheet = Progress.Current?.Stats;
            // Diagnostic only: it logs whether Eternal Forge, repair work speed or weapon
            // durability still show on the sheet after the own class was set aside, which explains
            // later mismatches without failing anything.
            Line("  diagnosis: own class " + (own ?? AgNone) + " set aside; on the sheet now: Eternal Forge [" + OnSheet(Stat.ForgeMend, Subjects.None) + "], repair speed [" + OnSheet(Stat.WorkSpeedPct, Subjects.Of(Subject.Repair).Slotted()) + "], weapon durability [" + OnSheet(Stat.DurabilityPct, Subjects.Of(Subject.ItemWeapon).Slotted()) + "]");
            // Pinned here and unpinned in the closing block, so every section runs with the same
            // skill roll.
            PinSkillRoll();
            var inv = p.GetInventory();
            var w = inv.GetWidth();
            var gc = GameCamera.instance;
            var gcWas = gc != null && gc.enabled;
            var eye = Camera.main;
            var fov0 = eye != null ? eye.fieldOfView : 65f;
            var hudRoot = Hud.instance != null ? Hud.instance.m_rootObject : null;
            var hudWas = hudRoot != null && hudRoot.activeSelf;
            var env = EnvMan.instance;
            var dayWas = env != null && env.m_debugTimeOfDay;
            var timeWas = env != null ? env.m_debugTime : 0.5f;
            // Forward direction of the player, computed once; foes are spawned along it at the
            // distances each section needs, and one helper is placed behind the player with it.
            var fwd = Fw(p);
            // Shared row: +50% increased maximum health over minions. Later sections expect it to
            // raise the living weapons' item durability, and with it the Bulwark capacity.
            var rowDur = new Mod(Stat.MaxHealthPct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Minion } };
            // Shared row: +50% increased durability with no subject, used by Edge of Ages and
            // Maker's Mark to check scaling from item durability.
            var rowWepDur = new Mod(Stat.DurabilityPct, 0.5f, false) { Form = Form.Inc };
            {
                // The large flat eitr bonus keeps the pool from running out, so all four weapons
                // can reserve at once in the first checks.
                var rowMaxEitr = new Mod(Stat.MaxEitrFlat, 1000, false);
                // BloodReserve over minions switches reservation from eitr to health, as the
                // health-instead-of-eitr check below expects.
                var rowSoul = new Mod(Stat.BloodReserve, 1, false) { Overs = new[] { Subject.Minion } };
                var rowHost = new Mod(Stat.ForgeHost, 1, false);
                // Reservation unit for one weapon. The four slots hold 0, 1x, 2x and 4x of it, 7x
                // in all; with a unit of 10 that would be 70 eitr reserved.
                var extra = Tunables.Of("forge.extra-reserve");
                yield return Rearm(rowHost, rowMaxEitr);
                yield return WaitAlive(4, 6f);
                // Needs all four alive and the reserved total within 1 of 7x the unit, so a weapon
                // that reserved nothing or reserved twice shows up here.
                Check(ForgeHost.AliveCount == 4 && Mathf.Abs(MinionReserve.Total - extra * 7) < 1, $"Living Steel: 4 weapons hold 0 / 1x / 2x / 4x: reserved {MinionReserve.Total:0.#} (expected {extra * 7:0.#})");
                Clear(p);
                Fresh();
                yield return W(0.5f);
                // Clear and Fresh drop the weapons; after half a second the total must be under 1,
                // which proves the reservation ends with the minion.
                Check(MinionReserve.Total < 1, $"Living Steel: removed weapons give the eitr back: {MinionReserve.Total:0.#}");
                // With 100% increased reservation efficiency each cost is divided by 1 + 1, so 7x
                // becomes 3.5x; Rearm restarts the weapons so they reserve under the new row.
                yield return Rearm(rowHost, rowMaxEitr, new Mod(Stat.ReservationEfficiencyPct, 1, false) { Form = Form.Inc });
                yield return WaitAlive(4, 6f);
                yield return W(0.5f);
                Check(Mathf.Abs(MinionReserve.Total - extra * 3.5f) < 1, $"Living Steel: global reservation efficiency 100%: {MinionReserve.Total:0.#} (expected {extra * 3.5f:0.#})");
                // Same efficiency but scoped to minions, granted with Rows while the weapons stay
                // alive, so it also checks that a live reservation is recomputed when the row
                // changes.
                Rows(rowHost, rowMaxEitr, new Mod(Stat.ReservationEfficiencyPct, 1, false) { Form = Form.Inc, Overs = new[] { Subject.Minion } });
                yield return W(0.6f);
                Check(Mathf.Abs(MinionReserve.Total - extra * 3.5f) < 1, $"Living Steel: minion reservation efficiency 100%: {MinionReserve.Total:0.#} (expected {extra * 3.5f:0.#})");
                // The eitr bonus now equals exactly one unit. Slot costs 0 and 1x fit and use the
                // whole pool; the third needs 2x and cannot start, so only two come alive.
                yield return Rearm(rowHost, new Mod(Stat.MaxEitrFlat, extra, false));
                // The shorter 3-second wait is expected to run out, since the full four never come
                // alive under this pool.
                yield return WaitAlive(4, 3f);
                // Max eitr under 1 confirms the reservation is taken out of the maximum, and
                // LastWhy is printed so the message says why the third weapon waited.
                Check(ForgeHost.AliveCount == 2 && Mathf.Abs(MinionReserve.Total - extra) < 1 && p.GetMaxEitr() < 1, $"Living Steel: {extra:0} eitr: two weapons reserve the whole pool down to zero, the third (2x) waits: {ForgeHost.AliveCount} alive ({ForgeHost.LastWhy}), left {p.GetMaxEitr():0.#}");
                Clear(p);
                Fresh();
                // Lets the previous weapons and their reservation clear before max health is
                // measured as the baseline.
                yield return W(ArenaBumpsMax);
                Rows(rowHost, rowSoul, new Mod(Stat.MaxHealthFlat, 1000, false));
                yield return W(1.3f);
                // Max health before any weapon exists; the check below expects it to drop by
                // exactly the 7x unit once the four weapons hold health.
                var zero = p.GetMaxHealth();
                GiveArms();
                yield return WaitAlive(4, 6f);
                yield return W(0.6f);
                // All four alive, no eitr held, 7x held in health, and max health lowered by the
                // same amount: the whole reservation moved from one pool to the other.
                Check(ForgeHost.AliveCount == 4 && MinionReserve.Total < 1 && Mathf.Abs(MinionReserve.HealthHeld - extra * 7) < 1 && Mathf.Abs(zero - p.GetMaxHealth() - extra * 7) < 1, $"health instead of eitr: eitr held {MinionReserve.Total:0.#}, health held {MinionReserve.HealthHeld:0.#}, max health {zero:0.#} -> {p.GetMaxHealth():0.#}");
                // Refilling health lets the bar draw its full length, so the reserved part has a
                // width of its own to measure.
                p.SetHealth(p.GetMaxHealth());
                yield return W(0.4f);
                {
                    var bar = HudBars.HealthPart;
                    // The reserved part of the health bar must be active and wider than one pixel;
                    // AgNone stands in the message when the bar part does not exist.
                    Check(bar != null && bar.gameObject.activeInHierarchy && bar.rect.width > 1, "health instead of eitr: the health bar shows the reserved part: " + (bar == null ? AgNone : bar.rect.width.ToString("0") + " px"));
                }
                yield return Shot("forge-health-reserved", 0.4f);
                // SoulVessel together with blood reservation: the check expects max health pinned
                // at 1, no health held, and the weapons back to reserving 7x eitr from the large
                // eitr pool.
                Rows(rowHost, rowSoul, rowMaxEitr, new Mod(Stat.SoulVessel, 1, false));
                yield return W(1.5f);
                Check(Mathf.Abs(p.GetMaxHealth() - 1) < 0.01f && MinionReserve.HealthHeld < 0.01f && Mathf.Abs(MinionReserve.Total - extra * 7) < 1, $"Soul Vessel: minions keep reserving eitr: max health {p.GetMaxHealth():0.#}, health held {MinionReserve.HealthHeld:0.#}, eitr held {MinionReserve.Total:0.#}");
                Clear(p);
                Rows();
                yield return W(ArenaBumpsMax);
            }
            // From here on the reservation unit is zero, so no later section is limited by eitr;
            // the closing block sets it back with null.
            Tunables.TestSet("forge.extra-reserve", 0f);
            Clear(p);
            Fresh();
            Rows();
            yield return W(0.4f);
            {
                // GiveArms returns the four slotted items; the messages below name index 0 the
                // iron sword, 1 the axe and 3 the spear.
                var arms = GiveArms();
                // Eligibility is asked for raw bow, shield and hammer items, which must be
                // refused, and for the iron sword, which must be accepted. Melee with durability
                // is the rule the message states.
                Check(!ForgeHost.Eligible(GiveRaw(p, "Bow")) && !ForgeHost.Eligible(GiveRaw(p, "ShieldWood")) && !ForgeHost.Eligible(GiveRaw(p, "Hammer")) && ForgeHost.Eligible(arms[0]), "Living Steel: only melee weapons with durability qualify (bow, shield, hammer refused; iron sword accepted)");
                // 60% durability makes the mirror check meaningful: a full item would match a full
                // health bar even if durability were never read.
                arms[0].m_durability = arms[0].GetMaxDurability() * 0.6f;
                // WatchCues starts recording the named visual cues and CheckCues below reports
                // whether they were seen, so the two must bracket the actions that should raise
                // them.
                WatchCues(ForgeMasterFx.Cue.Host);
                Rows(new Mod(Stat.ForgeHost, 1, false));
                yield return WaitAlive(4, 6f);
                yield return Shot("forge-hotbar-marks", 0.6f);
                Check(ForgeHost.AliveCount == 4, $"Living Steel: {ForgeHost.AliveCount} of 4 weapons alive ({ForgeHost.LastWhy})");
                CheckCues("Living Steel", ForgeMasterFx.Cue.Host);
                var sl = ForgeHost.Slots[0];
                var b = sl.Blade;
                // Every Living Steel check on a single weapon sits inside this block; when slot 0
                // produced no creature they are skipped without a failure.
                if (b != null)
                {
                    yield return W(ArenaBumpsMax);
                    var full = arms[0].GetMaxDurability();
                    // The weapon creature's health bar must equal its item: max health is the max
                    // durability, current health the current durability, both within 0.5.
                    Check(Mathf.Abs(b.GetMaxHealth() - full) < 0.5f && Mathf.Abs(b.GetHealth() - arms[0].m_durability) < 0.5f, $"Living Steel: the health bar mirrors the item - {b.GetHealth():0.#}/{b.GetMaxHealth():0.#} = durability {arms[0].m_durability:0.#}/{full:0.#}");
                    // The weapon must be owned by this client's network view, recognised as a
                    // blade and flagged as a minion, or the hit and bonus checks below would not
                    // act on it.
                    Check(b.m_nview.IsOwner() && ForgeHost.IsBlade(b) && CreatureBonuses.Of(b).Minion, $"Living Steel: owned here {b.m_nview.IsOwner()}, a minion {CreatureBonuses.Of(b).Minion}, its weapon {(b as Humanoid)?.GetCurrentWeapon()?.m_shared?.m_name}");
                    var cur = (b as Humanoid)?.GetCurrentWeapon();
                    // The creature's equipped weapon must carry the same total damage as the
                    // inventory item, within 0.01.
                    Check(cur != null && Mathf.Abs(cur.GetDamage().GetTotalDamage() - arms[0].GetDamage().GetTotalDamage()) < 0.01f, $"Living Steel: the weapon fights with its item's damage {cur?.GetDamage().GetTotalDamage():0.#} (item {arms[0].GetDamage().GetTotalDamage():0.#})");
                    // A 3000-health foe gives the armour and evasion checks something to measure
                    // against; it is dropped after the scaling checks.
                    var foe = SpawnFoe(p.transform.position + fwd * GbClear, 3000, true);
                    var w0 = arms[0].m_durability;
                    var h0 = b.GetHealth();
                    var max0 = arms[0].GetMaxDurability();
                    // Rows scoped to constructs are the masteries; without them the weapon takes
                    // raw wear.
                    var owed = new[] { Subject.Construct };
                    var mine = Progress.Current?.Stats;
                    // Diagnostic only: shows whether Eternal Forge is already on the sheet before
                    // any row grants it, since mending would change the durability readings below.
                    Line($"  diagnosis: Eternal Forge on the sheet with no row given: {mine?.Has(Stat.ForgeMend)}, mend rate {ForgeMaster.MendRate(mine):P2}/s, repair work speed {mine?.Get(Stat.WorkSpeedPct, Subjects.Of(Subject.Repair).Slotted()):P0}, mended so far {ForgeMaster.Mended:0.#}");
                    // The middle argument of Blow is, per the message, the chop and pickaxe part.
                    // It must cost no health, no durability and no stagger.
                    b.Damage(Blow(0, 1000, 0));
                    var lostW = w0 - arms[0].m_durability;
                    var lostH = h0 - b.GetHealth();
                    yield return W(ArenaBumpsMax);
                    Check(sl.Alive && Mathf.Abs(lostH) < 0.01f && lostW <= 0.001f && !b.IsStaggering(), $"Living Steel: the Elder's stomp (1000 chop + 1000 pickaxe) did nothing - durability loss {lostW:0.##}, staggering {b.IsStaggering()}");
                    // Wear applies a hit and returns the durability lost; WearOf gives the
                    // expected loss for a raw amount. Without the defence mastery the two must
                    // match, which the message reads as one to one with the smith's armour
                    // ignored.
                    var cut = Wear(Blow(100, 0, 0));
                    Check(Mathf.Abs(cut - WearOf(100)) < 0.05f, $"Living Steel: a 100 hit wore {cut:0.##} durability (one to one {WearOf(100):0.##}, armour of the smith ignored without the mastery), health kept");
                    yield return W(0.1f);
                    // The stagger is read a tenth of a second after the 100 hit, once the reaction
                    // has had time to begin.
                    Check(b.IsStaggering(), $"Living Steel: a hit with stagger x100 staggers the weapon as in 6.0 (staggering {b.IsStaggering()})");
                    yield return W(1.6f);
                    // A hit of 60% of max durability; with a max of 200 that is 120. Since
                    // hit-wear-cap must read 100%, the wear must equal WearOf(120) and exceed 15%
                    // of the max, 30 here.
                    var big = max0 * 0.6f;
                    cut = Wear(Blow(big, 0, 0));
                    Check(Mathf.Abs(Tunables.Of("forge.hit-wear-cap") - 1) < 0.001f && Mathf.Abs(cut - WearOf(big)) < 0.05f && cut > 0.15f * max0 + 0.01f, $"Living Steel: no limit per hit - {big:0} wore {cut:0.##} (expected {WearOf(big):0.##}; forge.hit-wear-cap {Tunables.Of("forge.hit-wear-cap"):P0})");
                    // Durability is reset to full before each measured hit so earlier wear cannot
                    // push a hit into breaking the weapon.
                    arms[0].m_durability = max0;
                    yield return W(1.6f);
                    // MaxHitLoss on constructs limits the wear from one hit to construct.hit-limit
                    // of the max durability.
                    Rows(new Mod(Stat.ForgeHost, 1, false), new Mod(Stat.MaxHitLoss, 1, false) { Overs = owed });
                    yield return W(1.4f);
                    cut = Wear(Blow(big, 0, 0));
                    // Limit in durability points; with a max of 200 and a 10% limit, the 60% hit
                    // would wear 20 instead of its full amount.
                    var limited = max0 * Tunables.Of("construct.hit-limit");
                    Check(Mathf.Abs(cut - limited) < 0.05f, $"Construct mastery (limit): {big:0} wore {cut:0.##} (the limit {limited:0.##} = {Tunables.Of("construct.hit-limit"):P0} of {max0:0})");
                    // The limit only cuts large hits, so a 10 hit must still wear exactly
                    // WearOf(10).
                    cut = Wear(Blow(10, 0, 0));
                    Check(Mathf.Abs(cut - WearOf(10)) < 0.05f, $"Construct mastery (limit): a small hit is left alone - 10 wore {cut:0.##} (expected {WearOf(10):0.##})");
                    arms[0].m_durability = max0;
                    yield return W(0.4f);
                    // InheritDefences on constructs lets the smith's defences act for the weapon.
                    var def = new Mod(Stat.InheritDefences, 1, false) { Overs = owed };
                    Rows(new Mod(Stat.ForgeHost, 1, false), def);
                    yield return W(1.4f);
                    // Armour the smith is credited with against this foe; it must be above zero,
                    // or the reduced wear could not be told apart from raw wear.
                    var credited = ArmorEffect.Against(p, Progress.Current?.Stats, foe);
                    Steady();
                    // Expected wear runs the 100 through ThroughArmour first, so it must fall
                    // below raw WearOf(100) and match WearOf(ThroughArmour(100)).
                    cut = Wear(Blow(100, 0, 0));
                    Check(credited > 0 && cut < WearOf(100) - 0.01f && Mathf.Abs(cut - WearOf(ThroughArmour(100))) < 0.05f, $"Construct mastery (defences): a 100 hit through armour {credited:0.##} wore {cut:0.##} (raw {WearOf(100):0.##}, formula {WearOf(ThroughArmour(100)):0.##})");
                    arms[0].m_durability = max0;
                    // An evasion rating of one million is meant to make the evade certain, so one
                    // hit decides the outcome.
                    Rows(new Mod(Stat.ForgeHost, 1, false), def, new Mod(Stat.EvasionRating, 1000000, false));
                    yield return W(1.4f);
                    // DecayCount is read after Reset so any change can only come from this hit.
                    Evasion.Reset();
                    var dodged = Evasion.DecayCount;
                    var stamBefore = p.GetStamina();
                    // The slot guard's evade count is cleared and its last evade time pushed far
                    // into the past, so this hit is judged without state left by earlier ones.
                    sl.Guard.Evaded = 0;
                    sl.Guard.EvadeAt = -1000;
                    Steady();
                    var evaded = Constructs.HitsEvaded;
                    cut = Wear(Blow(500, 0, 0));
                    // The evaded hit wears nothing and counts once in Constructs.HitsEvaded, while
                    // the smith's own evade count and stamina stay as they were.
                    Check(cut <= 0.001f && Constructs.HitsEvaded == evaded + 1 && Evasion.DecayCount == dodged && Mathf.Abs(p.GetStamina() - stamBefore) < 0.5f, $"Construct mastery (defences): 100% evasion - a 500 hit missed, wore {cut:0.##}, evades +{Constructs.HitsEvaded - evaded}, the smith's own sequence {Evasion.DecayCount}, stamina {stamBefore:0.#} -> {p.GetStamina():0.#}");
                    // A flat 100 rune shield gives the smith a maximum that the weapon's own pool
                    // copies.
                    Rows(new Mod(Stat.ForgeHost, 1, false), def, new Mod(Stat.ShieldFlat, 100, false) { Form = Form.Flat });
                    yield return W(1.4f);
                    sl.Guard.Evaded = 0;
                    sl.Guard.EvadeAt = -1000;
                    var maxShield = EnergyShield.Max;
                    var poolBefore = EnergyShield.Current;
                    // Fill sets the weapon's pool from the smith's maximum, which the next check
                    // expects to be at least 100 and matched within 0.01.
                    sl.Guard.Fill(sl.Item);
                    Check(maxShield >= 100 && Mathf.Abs(sl.Guard.Now() - maxShield) < 0.01f, $"Construct mastery (defences): the weapon's rune shield is {sl.Guard.Now():0.#}, the smith's maximum {maxShield:0.#}");
                    // The test hit must fit wholly in the pool after armour; if 10 through armour
                    // is larger than the shield the hit drops to 1. With a 100 shield, 10 is kept.
                    var small = 10f;
                    var through = ThroughArmour(small);
                    if (through > maxShield)
                    {
                        small = 1;
                        through = ThroughArmour(small);
                    }
                    cut = Wear(Blow(small, 0, 0));
                    var afterPool = sl.Guard.Now();
                    // A hit inside the pool wears nothing, lowers the weapon's pool by exactly its
                    // after-armour amount and leaves the smith's own shield pool untouched.
                    Check(cut <= 0.001f && Mathf.Abs(maxShield - afterPool - through) < 0.05f && Mathf.Abs(EnergyShield.Current - poolBefore) < 0.01f, $"Construct mastery (defences): the shield absorbs first - {small:0.#} raw is {through:0.##} after armour, wore {cut:0.##}, pool {maxShield:0.##} -> {afterPool:0.##}, the smith's own {poolBefore:0.#} -> {EnergyShield.Current:0.#}");
                    // The third Blow argument is spirit, which must skip the pool: it wears the
                    // after-armour amount and the pool stays at afterPool.
                    cut = Wear(Blow(0, 0, 40));
                    Check(Mathf.Abs(cut - WearOf(ThroughArmour(40))) < 0.05f && Mathf.Abs(sl.Guard.Now() - afterPool) < 0.01f, $"Construct mastery (defences): spirit passes the shield - 40 wore {cut:0.##} (formula {WearOf(ThroughArmour(40)):0.##}), pool {sl.Guard.Now():0.##}");
                    // Large enough to pass armour, empty what is left of the pool and still have a
                    // surplus of max0 times ArenaBumpsMax, so the surplus is what wears the item.
                    var deep = maxShield + credited + max0 * ArenaBumpsMax;
                    var deepThrough = ThroughArmour(deep);
                    cut = Wear(Blow(deep, 0, 0));
                    // The wear must equal WearOf of the after-armour amount minus what the pool
                    // held, and the pool must end empty.
                    Check(Mathf.Abs(cut - WearOf(deepThrough - afterPool)) < 0.05f && sl.Guard.Now() < 0.01f, $"Construct mastery (defences): what the pool cannot hold wears the item - {deep:0} is {deepThrough:0.##} after armour, pool {afterPool:0.##}, wore {cut:0.##} (formula {WearOf(deepThrough - afterPool):0.##})");
                    arms[0].m_durability = max0;
                    // Durability and pool are reset to full so the bar readings start from a known
                    // state.
                    sl.Guard.Fill(sl.Item);
                    yield return W(0.7f);
                    // ShieldGapReads takes the expected fill fraction of the shield layer on the
                    // health bar, here 1 for full.
                    Check(ShieldGapReads(1), $"Construct mastery (bar): the health bar's shield layer is published full ({sl.Guard.Now():0.#}/{maxShield:0.#})");
                    NoBuildFrame();
                    yield return Snap("shield-full", b.GetCenterPoint(), 2.6f, true, 0.4f);
                    // Setting the pool to 40% by hand and stamping HitAt to now starts the
                    // recharge delay over, so the pool holds at 40% while the bar is read.
                    sl.Guard.Pool = maxShield * 0.4f;
                    sl.Guard.HitAt = sl.Guard.PoolAt = Time.time;
                    yield return W(0.5f);
                    Check(ShieldGapReads(0.4f), $"Construct mastery (bar): partly spent reads 40% ({sl.Guard.Now():0.#}/{maxShield:0.#})");
                    NoBuildFrame();
                    yield return Snap("shield-part", b.GetCenterPoint(), 2.6f, true, 0.4f);
                    // Same as above with an empty pool, which must read 0 on the bar.
                    sl.Guard.Pool = 0;
                    sl.Guard.HitAt = sl.Guard.PoolAt = Time.time;
                    yield return W(0.5f);
                    Check(ShieldGapReads(0), $"Construct mastery (bar): empty reads 0% ({sl.Guard.Now():0.#}/{maxShield:0.#})");
                    NoBuildFrame();
                    yield return Snap("shield-empty", b.GetCenterPoint(), 2.6f, true, 0.4f);
                    // One second past the smith's recharge delay; recharge begins Delay seconds
                    // after HitAt.
                    var delay = EnergyShield.Delay + 1;
                    yield return W(delay);
                    // Expected pool is the recharge rate times the time past the delay. With a 2
                    // second delay and 3 seconds waited that is one second of recharge; the
                    // tolerance is 10% of the max.
                    var expect = EnergyShield.RechargePerSecond(Progress.Current?.Stats, maxShield) * Mathf.Max(0, Time.time - sl.Guard.HitAt - EnergyShield.Delay);
                    Check(Mathf.Abs(sl.Guard.Now() - expect) < maxShield * 0.1f && sl.Guard.Now() > 0, $"Construct mastery (defences): the pool recharges after the smith's delay {EnergyShield.Delay:0.#} s: {sl.Guard.Now():0.##} (expected about {expect:0.##})");
                    // Only the host row remains, so both masteries are gone for the next check.
                    Rows(new Mod(Stat.ForgeHost, 1, false));
                    yield return W(1.4f);
                    Steady();
                    cut = Wear(Blow(50, 0, 0));
                    yield return W(0.5f);
                    // Without masteries a 50 hit wears raw WearOf(50), and Constructs.Shown must
                    // report no shield on the bar for this weapon.
                    Check(Mathf.Abs(cut - WearOf(50)) < 0.05f && !Constructs.Shown(b.m_nview.GetZDO(), out _, out _), $"Living Steel without the masteries: a 50 hit wore {cut:0.##} (raw {WearOf(50):0.##}), no shield on the bar");
                    arms[0].m_durability = max0;
                    // Half durability lets the check confirm the share stays at 50% when the max
                    // grows.
                    arms[0].m_durability = arms[0].GetMaxDurability() * 0.5f;
                    var maxItemDur = arms[0].GetMaxDurability();
                    // The item's own durability increase; rowDur must add its 50% into the same
                    // sum, not multiply on top.
                    var m = OwnDurability(arms[0]);
                    Rows(new Mod(Stat.ForgeHost, 1, false), rowDur);
                    yield return W(1.4f);
                    var grown = arms[0].GetMaxDurability();
                    // Expected max is the current max times (1 + m + 0.5) over (1 + m). With m =
                    // 0.2 and a max of 240 that is 240 × 1.7 / 1.2 = 340, the base of 200 times
                    // 1.7.
                    var expectMax = maxItemDur * (1 + m + 0.5f) / Mathf.Max(0.1f, 1 + m);
                    Check(Mathf.Abs(grown - expectMax) < 0.5f && Mathf.Abs(arms[0].m_durability / grown - 0.5f) < 0.005f && sl.Alive && Mathf.Abs(sl.Blade.GetMaxHealth() - grown) < 0.5f, $"Living Steel scaling: +50% minion life, max durability {maxItemDur:0.#} -> {grown:0.#} (expected {expectMax:0.#}, one sum with its {m:P0}), share {arms[0].m_durability / grown:P1} (kept 50%), bar {(sl.Alive ? sl.Blade.GetMaxHealth() : 0):0.#}");
                    // A second iron sword is added to the bag while rowDur is still active, to
                    // show later that an unslotted item never took the bonus.
                    var oldArm = GiveRaw(p, "SwordIron");
                    var armBefore = oldArm != null ? oldArm.GetMaxDurability() : 0;
                    Rows(new Mod(Stat.ForgeHost, 1, false));
                    yield return W(1.4f);
                    // After the row is removed the slotted sword's max returns to its earlier
                    // value, and the bag sword's max read before and after must be equal.
                    Check(Mathf.Abs(arms[0].GetMaxDurability() - maxItemDur) < 0.5f && oldArm != null && Mathf.Abs(oldArm.GetMaxDurability() - armBefore) < 0.01f, $"Living Steel scaling: the row given back, max durability {arms[0].GetMaxDurability():0.#} (was {maxItemDur:0.#}); a sword in the bag never took it ({armBefore:0.#})");
                    if (oldArm != null)
                    {
                        inv.RemoveItem(oldArm);
                    }
                    // Full durability before the damage checks, so the weapon cannot break during
                    // them.
                    arms[0].m_durability = arms[0].GetMaxDurability();
                    var minionBefore = CreatureBonuses.DamageIncrease(b);
                    Rows(new Mod(Stat.ForgeHost, 1, false), new Mod(Stat.DamagePct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Minion } });
                    yield return W(1.4f);
                    // The weapon's damage increase must rise by exactly 0.5 from a minion-scoped
                    // row.
                    Check(Mathf.Abs(CreatureBonuses.DamageIncrease(b) - minionBefore - 0.5f) < 0.01f, $"Living Steel scaling: +50% minion damage, the weapon's damage increase {minionBefore:0.##} -> {CreatureBonuses.DamageIncrease(b):0.##}");
                    Rows(new Mod(Stat.ForgeHost, 1, false), new Mod(Stat.DamagePct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Construct } });
                    yield return W(1.4f);
                    // A construct-scoped row must give the same 0.5 on the same weapon, so the
                    // weapons count as both minions and constructs.
                    Check(Mathf.Abs(CreatureBonuses.DamageIncrease(b) - minionBefore - 0.5f) < 0.01f, $"Living Steel scaling: +50% construct damage, the weapon's damage increase {minionBefore:0.##} -> {CreatureBonuses.DamageIncrease(b):0.##}");
                    Rows(new Mod(Stat.ForgeHost, 1, false));
                    yield return W(ArenaFlat);
                    DropFoe(foe);
                    // A new foe close enough for the weapons to reach; the loop below waits up to
                    // 10 seconds, in 0.2 second steps, for its health to drop by at least 1.
                    foe = SpawnFoe(p.transform.position + fwd * 3.5f, 3000, true);
                    var blows = ForgeHost.Worn;
                    var hp0 = foe != null ? foe.GetHealth() : 0f;
                    for (var t = 0f; t < 10f && foe != null && foe.GetHealth() > hp0 - 1; t += 0.2f) yield return W(0.2f);
                    yield return W(ArenaFlat);
                    if (foe != null)
                    {
                        yield return Snap("host", foe.GetCenterPoint(), 4.2f, false, 0.09f);
                    }
                    Check(foe != null && foe.GetHealth() < hp0, $"Living Steel: the weapons struck the Greyling {hp0:0} -> {(foe != null ? foe.GetHealth() : 0):0}");
                    var total = 0f;
                    // Total durability missing across the four items, printed next to the count of
                    // worn blows for the maintainer to compare.
                    foreach (var x in arms) if (x != null) total += x.GetMaxDurability() - x.m_durability;
                    // ForgeHost.Worn must have grown, meaning at least one landed attack wore its
                    // item.
                    Check(ForgeHost.Worn > blows, $"Living Steel: landed attacks wore their items {ForgeHost.Worn - blows} time(s), {total:0.##} durability in all (forge.drain-per-hit {Tunables.Of("forge.drain-per-hit"):0.##} each)");
                    DropFoe(foe);
                    var sw = arms[1];
                    // Taking the axe in hand must end its living copy, since one item cannot be
                    // wielded twice.
                    yield return Wield(p, sw, 4f);
                    Check(p.IsItemEquiped(sw) && !ForgeHost.Slots[1].Alive, $"Living Steel: the axe taken in hand (equipped {p.IsItemEquiped(sw)}), its living copy gone {!ForgeHost.Slots[1].Alive}");
                    // Unequipping it must bring the copy back within four seconds.
                    p.UnequipItem(sw, true);
                    yield return WaitAlive(4, 4f);
                    Check(ForgeHost.Slots[1].Alive, "Living Steel: the axe put away comes alive again");
                    // Moves the spear within the same inventory to grid cell x 0, y 1, which the
                    // check says takes it out of its slot.
                    inv.MoveItemToThis(inv, arms[3], 1, 0, 1);
                    yield return W(0.4f);
                    Check(!ForgeHost.Slots[3].Alive, "Living Steel: the spear moved out of its slot stops being alive");
                    sl = ForgeHost.Slots[0];
                    b = sl.Blade;
                    // The break and revive checks need a live weapon in slot 0; a missing creature
                    // skips them.
                    if (b != null)
                    {
                        WatchCues(ForgeMasterFx.Cue.Break);
                        var broke = ForgeHost.Broke;
                        foe = SpawnFoe(p.transform.position + fwd * GbClear, 3000, true);
                        var spot = b.GetCenterPoint();
                        // Zero durability must break the weapon; 0.12 seconds later it has either
                        // started flying back or is no longer alive.
                        arms[0].m_durability = 0;
                        yield return W(0.12f);
                        var went = ForgeHost.Broke > broke && (sl.Now == ForgeHost.State.Recall || !sl.Alive);
                        yield return Snap("break", spot, 3f, false, 0.09f);
                        yield return W(1.5f);
                        // After the break the weapon is not alive, durability stays at 0 and the
                        // item is still in the inventory, so breaking never destroys it.
                        Check(went && !sl.Alive && arms[0].m_durability == 0 && inv.ContainsItem(arms[0]), $"Living Steel: broken at zero - flew back {went}, breaks {ForgeHost.Broke - broke}, alive {sl.Alive}, durability {arms[0].m_durability:0.#}, item kept {inv.ContainsItem(arms[0])}");
                        CheckCues("Living Steel (break)", ForgeMasterFx.Cue.Break);
                        // 10% sits below forge.revive-share as the check message expects, so the
                        // slot must stay Broken.
                        arms[0].m_durability = arms[0].GetMaxDurability() * 0.1f;
                        yield return W(1.8f);
                        Check(!sl.Alive && sl.Now == ForgeHost.State.Broken, $"Living Steel: below the revive share ({Tunables.Of("forge.revive-share"):P0}) it stays broken (state {sl.Now})");
                        arms[0].m_durability = arms[0].GetMaxDurability() * 0.5f;
                        // Moving ReviveAt to now removes the wait, leaving durability share as the
                        // only thing that decides the revive.
                        sl.ReviveAt = Time.time;
                        yield return WaitAlive(3, 4f);
                        Check(sl.Alive, $"Living Steel: at 50% after the wait it fights again (state {sl.Now})");
                        DropFoe(foe);
                    }
                    Rows();
                    yield return W(0.5f);
                    // With no rows the host node is gone and every living weapon must leave within
                    // half a second.
                    Check(ForgeHost.AliveCount == 0, $"Living Steel: node given back, {ForgeHost.AliveCount} weapons left");
                }
            }
            {
                Clear(p);
                Fresh();
                Rows();
                yield return W(ArenaBumpsMax);
                GiveArms();
                // The smith holds a bronze sword that is not among the four slotted items, so the
                // hand weapon and the living weapons stay apart.
                var bronze = GiveRaw(p, "SwordBronze");
                yield return Wield(p, bronze, 4f);
                Rows(new Mod(Stat.ForgeHost, 1, false), new Mod(Stat.ForgeOrder, 1, false));
                yield return WaitAlive(4, 6f);
                // The target stands 1.6 m ahead, in reach of the smith's own swing.
                var target = SpawnFoe(p.transform.position + fwd * 1.6f, 3000, true);
                // A second foe behind and to the right gives the weapons another possible enemy,
                // so having all of them on the named one is a real result.
                var helper = SpawnFoe(p.transform.position - fwd * 4 + Rt(p) * 3, 3000, true);
                yield return W(0.5f);
                WatchCues(ForgeMasterFx.Cue.Order, ForgeMasterFx.Cue.SeriesHit);
                var hit0 = ForgeHost.OrderSet;
                // Up to three manual attacks, stopping once OrderSet grows; a swing can miss, so
                // one try is not enough.
                for (var tries = 0; tries < 3 && ForgeHost.OrderSet == hit0; tries++)
                {
                    yield return Go(p, target, false, 4f, true);
                    yield return Done(p, 4f);
                }
                Check(ForgeHost.OrderSet > hit0 && ForgeHost.OrderTarget == target, $"Hammer's Order: the smith's manual hit named the target (orders {ForgeHost.OrderSet - hit0}, target is it {ForgeHost.OrderTarget == target}, swing {Started()})");
                var denied0 = ForgeHost.SeriesDenied;
                // Series times are cleared so only attacks made under the order are measured.
                ForgeHost.SeriesTimes.Clear();
                yield return W(0.6f);
                var onIt = ForgeHost.Slots.Count(OnTarget);
                Check(onIt == ForgeHost.AliveCount, $"Hammer's Order: {onIt} of {ForgeHost.AliveCount} weapons on the named target");
                // Waits up to 6 seconds for five series attacks; the check below needs at least
                // three.
                for (var t = 0f; t < 6f && ForgeHost.SeriesTimes.Count < 5; t += 0.2f) yield return W(0.2f);
                if (target != null)
                {
                    yield return Snap("order", target.GetCenterPoint(), 4f, false, 0.09f);
                }
                var series = ForgeHost.SeriesTimes.ToList();
                var gap = ForgeHost.SeriesGap(ForgeHost.Slots[0].Blade);
                var closest = 99f;
                // Smallest gap between consecutive series attacks; 99 stays when fewer than two
                // were recorded, and the count check then fails on its own.
                for (var i = 1; i < series.Count; i++) closest = Mathf.Min(closest, series[i] - series[i - 1]);
                // No two series attacks may come closer than SeriesGap minus 0.03 seconds, so
                // simultaneous strikes must be held back.
                Check(series.Count >= 3 && closest >= gap - 0.03f, $"Hammer's Order: {series.Count} series attacks, closest two {closest:0.00} s apart (expected >= {gap:0.00} s), {ForgeHost.SeriesDenied - denied0} simultaneous attempts held back");
                CheckCues("Hammer's Order", ForgeMasterFx.Cue.Order, ForgeMasterFx.Cue.SeriesHit);
                Rows(new Mod(Stat.ForgeHost, 1, false), new Mod(Stat.ForgeOrder, 1, false), new Mod(Stat.AttackSpeedPct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Minion } });
                yield return W(1.4f);
                var gap2 = ForgeHost.SeriesGap(ForgeHost.Slots[0].Blade);
                // +50% minion attack speed must divide the gap by 1.5: a 0.6 second gap becomes
                // 0.4.
                Check(Mathf.Abs(gap / Mathf.Max(0.001f, gap2) - 1.5f) < LumClipMax, $"Hammer's Order scaling: +50% minion attack speed, series gap {gap:0.00} -> {gap2:0.00} s (expected /1.5)");
                DropFoe(target);
                DropFoe(helper);
            }
            {
                Clear(p);
                Fresh();
                Rows();
                yield return W(ArenaBumpsMax);
                GiveArms();
                var bronze = GiveRaw(p, "SwordBronze");
                yield return Wield(p, bronze, 4f);
                // 3000 flat health gives room for the real hits below, since god mode is turned
                // off.
                Rows(new Mod(Stat.ForgeHost, 1, false), new Mod(Stat.ForgeGuard, 1, false), new Mod(Stat.MaxHealthFlat, 3000, false) { Form = Form.Flat });
                yield return WaitAlive(4, 6f);
                // God mode off so the hits really lower health, and the split between smith and
                // weapons can be measured.
                p.SetGodMode(false);
                p.SetHealth(p.GetMaxHealth());
                var helper = SpawnFoe(p.transform.position + fwd * 2f, 3000, true);
                WatchCues(ForgeMasterFx.Cue.GuardForm, ForgeMasterFx.Cue.GuardCatch);
                // Holds block for ArenaFlat seconds so the weapons form the ring before it is
                // checked.
                yield return Block(ArenaFlat);
                var r = Tunables.Of("forge.guard-radius");
                var ring = ForgeHost.Slots.Where(s => s.Alive).All(InRing);
                Check(ForgeHost.GuardOn && ForgeHost.GuardCount == ForgeHost.AliveCount && ring, $"Weapon Bulwark: blocking, {ForgeHost.GuardCount} of {ForgeHost.AliveCount} weapons circle the smith at {r:0.#} m ({ring})");
                yield return Snap("bulwark", p.GetCenterPoint(), 3.4f, false, 0.05f);
                // Blocking is set directly as well, so the hit below is taken in a blocking state.
                p.m_blocking = true;
                // Capacity is the sum of what each live weapon can hold; the intercepted damage
                // may never exceed it.
                var cap = ForgeHost.Slots.Where(s => s.Alive).Sum(s => ForgeHost.Holds(s));
                // Full durability first, so capacity is at its top and the durability spent can be
                // measured from a known total.
                foreach (var x in ForgeHost.Slots) if (x.Alive) x.Item.m_durability = x.Item.GetMaxDurability();
                var onAll = ForgeHost.Slots.Where(s => s.Alive).Sum(s => s.Item.m_durability);
                var hp = p.GetHealth();
                var mine0 = ForgeHost.Intercepted;
                var slash = new HitData();
                slash.m_damage.m_slash = 120;
                slash.m_point = p.GetCenterPoint();
                slash.SetAttacker(helper);
                slash.m_hitType = HitData.HitType.EnemyHit;
                // The slash is made unblockable and undodgeable so the normal block and dodge
                // cannot take it, leaving only the ring's share.
                slash.m_blockable = false;
                slash.m_dodgeable = false;
                p.Damage(slash);
                yield return Block(ArenaBumpsMax);
                var mine = ForgeHost.Intercepted - mine0;
                var taken = hp - p.GetHealth();
                // Share of the hit the ring took. With a guard share of 0.5, a 120 slash splits 60
                // and 60; the tolerance is 0.03.
                var share = mine / Mathf.Max(0.01f, mine + taken);
                Check(mine > 0 && Mathf.Abs(share - Tunables.Of("forge.guard-share")) < 0.03f && mine <= cap + 0.01f, $"Weapon Bulwark: of a 120 slash hit the circle took {mine:0.#}, the smith {taken:0.#} - share {share:P0} (expected {Tunables.Of("forge.guard-share"):P0}, at most capacity {cap:0})");
                var onHits = onAll - ForgeHost.Slots.Where(s => s.Alive).Sum(s => s.Item.m_durability);
                // Each point intercepted costs forge.drain-per-blocked durability, so 60 taken at
                // 0.5 each would cost 30 across the items.
                var expect = mine * Tunables.Of("forge.drain-per-blocked");
                Check(Mathf.Abs(onHits - expect) < 0.05f, $"Weapon Bulwark: the {mine:0.#} taken wore the items {onHits:0.##} durability in all (expected {expect:0.##} = x{Tunables.Of("forge.drain-per-blocked"):0.##})");
                CheckCues("Weapon Bulwark", ForgeMasterFx.Cue.GuardForm, ForgeMasterFx.Cue.GuardCatch);
                // Two durability per weapon makes capacity tiny, so the 400 hit must overload the
                // ring.
                foreach (var x in ForgeHost.Slots) if (x.Alive) x.Item.m_durability = 2;
                yield return Block(0.4f);
                cap = ForgeHost.Slots.Where(s => s.Alive).Sum(s => ForgeHost.Holds(s));
                mine0 = ForgeHost.Intercepted;
                var heavy = new HitData();
                heavy.m_damage.m_slash = 400;
                heavy.m_point = p.GetCenterPoint();
                heavy.SetAttacker(helper);
                heavy.m_hitType = HitData.HitType.EnemyHit;
                heavy.m_blockable = false;
                heavy.m_dodgeable = false;
                p.Damage(heavy);
                yield return Block(0.5f);
                mine = ForgeHost.Intercepted - mine0;
                // Even overloaded the ring takes no more than its capacity; weapons left with no
                // durability break and leave.
                Check(mine <= cap + 0.05f && mine > 0, $"Weapon Bulwark: overloaded, took {mine:0.#} of capacity {cap:0.#}; weapons left alive {ForgeHost.AliveCount} (zero-durability ones break and leave)");
                foreach (var x in ForgeHost.Slots) if (x.Item != null) x.Item.m_durability = x.Item.GetMaxDurability();
                // ReviveAt 0 removes any revive wait, so broken weapons come back as soon as their
                // durability allows.
                foreach (var x in ForgeHost.Slots) x.ReviveAt = 0;
                yield return WaitAlive(4, 6f);
                yield return W(0.4f);
                var alive = ForgeHost.Slots.Where(s => s.Alive).ToList();
                cap = alive.Sum(s => ForgeHost.Holds(s));
                // Predicted capacity after rowDur: each weapon's hold scaled by (1 + own + 0.5)
                // over (1 + own), the same formula as the max-durability check.
                var capM = alive.Sum(s => ForgeHost.Holds(s) * (1 + OwnDurability(s.Item) + 0.5f) / Mathf.Max(0.1f, 1 + OwnDurability(s.Item)));
                Rows(new Mod(Stat.ForgeHost, 1, false), new Mod(Stat.ForgeGuard, 1, false), new Mod(Stat.MaxHealthFlat, 3000, false) { Form = Form.Flat }, rowDur);
                yield return W(1.5f);
                var capM2 = alive.Sum(s => ForgeHost.Holds(s));
                Check(cap > 0 && Mathf.Abs(capM2 - capM) < 1 && capM2 > cap, $"Weapon Bulwark scaling: +50% minion life, capacity {cap:0} -> {capM2:0} (expected {capM:0}: each weapon's durability +50% in one sum with its own)");
                // Releases the block button and the flag, and turns god mode back on, before the
                // next section.
                RcBtn("Block", false);
                p.m_blocking = false;
                p.SetGodMode(true);
                DropFoe(helper);
            }
            {
                Clear(p);
                Fresh();
                Rows();
                yield return W(ArenaBumpsMax);
                var arms = GiveArms();
                Rows(new Mod(Stat.ForgeHost, 1, false), new Mod(Stat.ForgeRally, 1, false));
                yield return WaitAlive(4, 6f);
                var sl = ForgeHost.Slots[0];
                // Rally with true and a screenshot name runs the strike once; LastStrikeDamage
                // after it is the baseline for scaling.
                yield return Rally(true, "rally");
                var before = ForgeHost.LastStrikeDamage;
                // Unequipping slot 0's item lets its living copy return, since a held item has no
                // copy.
                p.UnequipItem(arms[0], true);
                yield return WaitAlive(4, 4f);
                yield return Rally(false, null);
                Rows(new Mod(Stat.ForgeHost, 1, false), new Mod(Stat.ForgeRally, 1, false), new Mod(Stat.DamagePct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Minion } });
                p.UnequipItem(arms[0], true);
                yield return W(1.4f);
                yield return WaitAlive(4, 4f);
                // Writes 0 to ForgeHost's private static field rallyReady through Harmony's
                // Traverse, so the second measured rally does not wait on it.
                Traverse.Create(typeof(ForgeHost)).Field("rallyReady").SetValue(0f);
                yield return Rally(true, null);
                var after = ForgeHost.LastStrikeDamage;
                // +50% minion damage must raise the strike to 1.5 times the baseline, within 0.03.
                Check(before > 0 && Mathf.Abs(after / before - 1.5f) < 0.03f, $"Call of the Anvil scaling: +50% minion damage, strike {before:0.#} -> {after:0.#} (expected x1.5)");
            }
            Clear(p);
            Fresh();
            Rows();
            yield return W(ArenaBumpsMax);
            {
                var sword = GiveRaw(p, "SwordIron");
                var helmet0 = p.m_helmetItem;
                // Base max durability read before any row; the sword is then set to half so the
                // share can be checked.
                var max0 = sword.GetMaxDurability();
                var helmetMax0 = helmet0 != null ? helmet0.GetMaxDurability() : 0f;
                sword.m_durability = max0 * 0.5f;
                // The sword's own durability increase from affixes and maker, added into the same
                // sum the row joins.
                var m = DurabilityAffixes.Increased(sword) + Crafting.MakersDurability(sword);
                // Counter of temper displays, read before the row so its growth proves the cue
                // fired.
                var rang = ForgeMaster.TemperShown;
                WatchCues(ForgeMasterFx.Cue.Temper);
                Rows(new Mod(Stat.DurabilityPct, ArenaBumpsMax, false) { Form = Form.Inc });
                yield return W(0.4f);
                var grown = sword.GetMaxDurability();
                // Expected max after the row, max0 times (1 + m + ArenaBumpsMax) over (1 + m),
                // following the same one-sum rule as the minion rows.
                var expect = max0 * (1 + m + ArenaBumpsMax) / (1 + m);
                Check(Mathf.Abs(grown - expect) < 0.5f && Mathf.Abs(sword.m_durability / grown - 0.5f) < 0.005f, $"Steel's Strength: +30% item durability, sword max {max0:0} -> {grown:0} (expected {expect:0}, one sum with its {m:P0}), share left {sword.m_durability / grown:P1} (kept 50%)");
                Check(ForgeMaster.TemperShown > rang, "Steel's Strength: the forge rang when the durability rows grew");
                CheckCues("Steel's Strength", ForgeMasterFx.Cue.Temper);
                inv.RemoveItem(sword);
                // ForgetOwned drops what the forge master tracked about owned items, so the
                // removed sword is read without the bonus.
                ForgeMaster.ForgetOwned();
                var gone = sword.GetMaxDurability();
                // Out of the inventory the sword returns to max0 and keeps 50% of it, so the row
                // never changes stored durability for good.
                Check(Mathf.Abs(gone - max0) < 0.5f && Mathf.Abs(sword.m_durability / gone - 0.5f) < 0.005f, $"Steel's Strength: out of the inventory the sword is {gone:0} again (expected {max0:0}), share {sword.m_durability / gone:P1}");
                Rows();
                yield return W(ArenaBumpsMax);
                // A fresh sword after all rows are cleared gives clean bases for the weapon-only
                // and armour-only checks.
                sword = GiveRaw(p, "SwordIron");
                ForgeMaster.ForgetOwned();
                var swordM = sword.GetMaxDurability();
                var helmetM = helmet0 != null ? helmet0.GetMaxDurability() : 0f;
                var swordPct = DurabilityAffixes.Increased(sword) + Crafting.MakersDurability(sword);
                // The helmet's own increase; zero when no helmet is worn, and the armour check
                // then fails on the null test.
                var helmetPct = helmet0 != null ? DurabilityAffixes.Increased(helmet0) + Crafting.MakersDurability(helmet0) : 0;
                Rows(new Mod(Stat.DurabilityPct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.ItemWeapon } });
                yield return W(ArenaBumpsMax);
                var swordM2 = sword.GetMaxDurability();
                var helmetM2 = helmet0 != null ? helmet0.GetMaxDurability() : 0f;
                // Weapon-only row: the sword grows by the one-sum formula while the helmet must
                // stay within 0.5 of its base.
                var expectSword = swordM * (1 + swordPct + 0.5f) / (1 + swordPct);
                Check(Mathf.Abs(swordM2 - expectSword) < 0.5f && Mathf.Abs(helmetM2 - helmetM) < 0.5f, $"Steel's Strength: +50% weapon durability raises the sword {swordM:0} -> {swordM2:0} (expected {expectSword:0}), not the helmet {helmetM:0} -> {helmetM2:0}");
                Rows(new Mod(Stat.DurabilityPct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.ItemArmour } });
                yield return W(ArenaBumpsMax);
                // Armour-only row: the reverse, the helmet grows and the sword stays.
                var expectArmour = helmetM * (1 + helmetPct + 0.5f) / (1 + helmetPct);
                Check(Mathf.Abs(sword.GetMaxDurability() - swordM) < 0.5f && helmet0 != null && Mathf.Abs(helmet0.GetMaxDurability() - expectArmour) < 0.5f, $"Steel's Strength: +50% armour durability raises the helmet {helmetM:0} -> {helmet0?.GetMaxDurability():0} (expected {expectArmour:0}, one sum with its {helmetPct:P0}), not the sword {swordM:0} -> {sword.GetMaxDurability():0}");
                Rows(new Mod(Stat.ForgeHost, 1, false), new Mod(Stat.DurabilityPct, ArenaBumpsMax, false) { Form = Form.Inc });
                // GiveToSlot puts a new iron sword in slot 0 while the durability row is active,
                // so the copy can be compared with a bonused item.
                var given = GiveToSlot("SwordIron", 0);
                yield return WaitAlive(1, 6f);
                var copy = (ForgeHost.Slots[0].Blade as Humanoid)?.GetCurrentWeapon();
                // The living copy's weapon must show the same max durability as the inventory
                // item, so the bonus carries over to the copy.
                Check(copy != null && Mathf.Abs(copy.GetMaxDurability() - given.GetMaxDurability()) < 0.5f, $"Steel's Strength: the living sword's copy {copy?.GetMaxDurability():0} = the item {given.GetMaxDurability():0}");
            }
            Clear(p);
            Fresh();
            Rows();
            yield return W(ArenaBumpsMax);
            {
                var basis = GiveRaw(p, "SwordIron");
                yield return Wield(p, basis, 4f);
                // Base damage and slash share of the held sword, measured before Edge of Ages is
                // granted.
                var dt = basis.GetDamage();
                var base0 = dt.GetTotalDamage();
                var home0 = dt.m_slash / Mathf.Max(0.01f, base0);
                Rows(new Mod(Stat.ForgeQuench, 1, false));
                yield return W(ArenaBumpsMax);
                var dt2 = basis.GetDamage();
                // Added damage is current durability times quench-per-100 over 100, then times the
                // item's local affix factor. Durability 200 at 5 per 100 gives 10 before the
                // factor.
                var quench = basis.m_durability * Tunables.Of("forge.quench-per-100") * 0.01f;
                var affix = SelfTest.ItemAffixesFactor(basis);
                // The slash share must not move, so the added damage is spread in the weapon's own
                // proportions rather than as a new type.
                Check(Mathf.Abs(dt2.GetTotalDamage() - base0 - quench * affix) < 0.6f && Mathf.Abs(dt2.m_slash / dt2.GetTotalDamage() - home0) < 0.01f, $"Edge of Ages: sword damage {base0:0.#} -> {dt2.GetTotalDamage():0.#} (expected +{quench * affix:0.#} = current durability {basis.m_durability:0} x {Tunables.Of("forge.quench-per-100")} / 100 x its local {affix:0.##}), slash share {home0:P0} -> {dt2.m_slash / dt2.GetTotalDamage():P0}");
                Rows(new Mod(Stat.ForgeQuench, 1, false), rowWepDur);
                yield return W(ArenaBumpsMax);
                // With the durability row the added base grows with current durability, since the
                // share is kept and the current value rises with the max.
                var bigBase = basis.GetDamage().GetTotalDamage() - base0;
                var max2 = basis.GetMaxDurability();
                Check(Mathf.Abs(bigBase - basis.m_durability * Tunables.Of("forge.quench-per-100") * 0.01f * affix) < 0.6f && bigBase > quench * affix, $"Edge of Ages scaling: +50% item durability, added base {quench * affix:0.#} -> {bigBase:0.#} (max durability {max2:0})");
                var foe = SpawnFoe(p.transform.position + fwd * 1.5f, 3000, true);
                WatchCues(ForgeMasterFx.Cue.Quench);
                // Up to three attacks until the Quench cue has been seen at least once; the
                // screenshot is taken only on the first swing.
                for (var tries = 0; tries < 3 && !(ForgeMasterFx.Seen.TryGetValue(ForgeMasterFx.Cue.Quench, out var seen) && seen.Count > 0); tries++)
                {
                    yield return Go(p, foe, false, 4f, true);
                    yield return W(0.18f);
                    if (tries == 0 && foe != null)
                    {
                        yield return Snap("quench", foe.GetCenterPoint(), 2.8f, false, LumClipMax);
                    }
                    yield return Done(p, 4f);
                }
                CheckCues("Edge of Ages", ForgeMasterFx.Cue.Quench);
                p.UnequipItem(basis, true);
                inv.RemoveItem(basis);
                ForgeMaster.ForgetOwned();
                // Removed from hand and inventory and forgotten, the sword must return to its base
                // damage within 0.6.
                Check(Mathf.Abs(basis.GetDamage().GetTotalDamage() - base0) < 0.6f, $"Edge of Ages: out of the inventory the sword is back to {basis.GetDamage().GetTotalDamage():0.#} (expected {base0:0.#})");
                DropFoe(foe);
            }
            Clear(p);
            Fresh();
            Rows();
            yield return W(ArenaBumpsMax);
            {
                var body = p.m_chestItem;
                if (body == null)
                {
                    // Without worn chest armour there is nothing to mark, so the section records
                    // one failure and skips.
                    Check(false, "Maker's Mark: no chest armour worn");
                }
                else
                {
                    var local = EquipmentDefences.Local(body, Progress.Current?.Stats);
                    // Original armour at the current quality, read before the row, as the base the
                    // multiplier is checked against.
                    var base0 = EquipmentDefences.OriginalArmour(body, body.m_quality, -1);
                    WatchCues(ForgeMasterFx.Cue.Mark);
                    Rows(new Mod(Stat.ForgeMasterwork, 1, false));
                    yield return W(ArenaBumpsMax);
                    // Unequip and re-equip so the worn chest picks up the row; the short waits let
                    // each step settle.
                    p.UnequipItem(body, true);
                    yield return W(0.1f);
                    p.EquipItem(body, true);
                    yield return W(0.05f);
                    yield return Snap("mark", p.GetCenterPoint(), 2.6f, false, 0.03f);
                    // Raise is masterwork-per-100 times max durability over 100, capped at
                    // masterwork-cap. At 0.05 per 100 and 400 max that is 0.2, unless the cap is
                    // lower.
                    var raise = Mathf.Min(Tunables.Of("forge.masterwork-cap"), Tunables.Of("forge.masterwork-per-100") * body.GetMaxDurability() / 100f);
                    var bigBase = EquipmentDefences.OriginalArmour(body, body.m_quality, -1);
                    var bigLocal = EquipmentDefences.Local(body, Progress.Current?.Stats);
                    var oldAll = local.Armour + local.Evasion + local.RuneShield;
                    var newAll = bigLocal.Armour + bigLocal.Evasion + bigLocal.RuneShield;
                    // The base must grow by exactly 1 + raise, and the sum of armour, evasion and
                    // rune shield must rise.
                    Check(Mathf.Abs(bigBase / Mathf.Max(0.01f, base0) - (1 + raise)) < 0.01f && newAll > oldAll, $"Maker's Mark: chest base {base0:0.#} -> {bigBase:0.#} (expected x{1 + raise:0.###} from max durability {body.GetMaxDurability():0}); armour/evasion/shield {local.Armour:0.#}/{local.Evasion:0.#}/{local.RuneShield:0.#} -> {bigLocal.Armour:0.#}/{bigLocal.Evasion:0.#}/{bigLocal.RuneShield:0.#}");
                    CheckCues("Maker's Mark", ForgeMasterFx.Cue.Mark);
                    Rows(new Mod(Stat.ForgeMasterwork, 1, false), rowWepDur);
                    yield return W(ArenaBumpsMax);
                    var mark = ForgeMaster.MarkIncrease(body);
                    // With more durability the raise must grow, unless it had already reached the
                    // cap.
                    Check(mark > raise || Mathf.Approximately(raise, Tunables.Of("forge.masterwork-cap")), $"Maker's Mark scaling: +50% item durability, increase {raise:P1} -> {mark:P1} (cap {Tunables.Of("forge.masterwork-cap"):P0})");
                    var bagged = GiveRaw(p, "ArmorIronChest");
                    // An unworn chest in the bag must get no increase at all.
                    Check(ForgeMaster.MarkIncrease(bagged) == 0, "Maker's Mark: a piece in the bag (not worn) gets nothing");
                }
            }
            Clear(p);
            Fresh();
            Rows();
            yield return W(ArenaBumpsMax);
            {
                var body = p.m_chestItem;
                // The four arms are kept so slot 1's axe can be broken in the mend checks below.
                var keep = GiveArms();
                if (body != null)
                {
                    Rows(new Mod(Stat.ForgeMend, 1, false), new Mod(Stat.ForgeHost, 1, false));
                    yield return WaitAlive(4, 6f);
                    var max0 = body.GetMaxDurability();
                    // Chest and slot 0's item are put at 40%, leaving room to mend for the full
                    // wait.
                    body.m_durability = max0 * 0.4f;
                    var raced = ForgeHost.Slots[0];
                    raced.Item.m_durability = raced.Item.GetMaxDurability() * 0.4f;
                    yield return W(ArenaBumpsMax);
                    var blade0 = raced.Alive ? raced.Blade.GetHealth() : 0f;
                    WatchCues(ForgeMasterFx.Cue.Mend);
                    var chestBefore = body.m_durability;
                    var t0 = Time.time;
                    yield return W(3f);
                    var rate = ForgeMaster.MendRate(Progress.Current?.Stats);
                    var gained = body.m_durability - chestBefore;
                    // Expected gain is max durability times rate per second times the time waited.
                    // With a max of 400 and 1% per second over 3 seconds that is 12; the tolerance
                    // is 0.6 seconds' worth.
                    var expectGain = max0 * rate * (Time.time - t0);
                    Check(gained > 0 && Mathf.Abs(gained - expectGain) < max0 * rate * 0.6f, $"Eternal Forge: chest {chestBefore:0.#} -> {body.m_durability:0.#} in {Time.time - t0:0.#} s (expected about +{expectGain:0.#} at {rate:P1}/s)");
                    // The living sword's health must rise with its repaired item, since its health
                    // mirrors durability.
                    Check(raced.Alive && raced.Blade.GetHealth() > blade0 + 0.5f, $"Eternal Forge: the living sword's health follows its repair {blade0:0.#} -> {(raced.Alive ? raced.Blade.GetHealth() : 0):0.#}");
                    if (raced.Alive)
                    {
                        yield return Snap("mend", raced.Blade.GetCenterPoint(), 3f, false, 0.05f);
                    }
                    CheckCues("Eternal Forge", ForgeMasterFx.Cue.Mend);
                    WatchCues(ForgeMasterFx.Cue.MendDone);
                    // 0.05 short of full, so mending completes within ArenaFlat and the
                    // whole-again cue should fire.
                    body.m_durability = body.GetMaxDurability() - 0.05f;
                    yield return W(ArenaFlat);
                    CheckCues("Eternal Forge (whole again)", ForgeMasterFx.Cue.MendDone);
                    var one0 = rate;
                    var one = Progress.Current?.Stats?.Get(Stat.WorkSpeedPct, Subjects.Of(Subject.Repair).Slotted()) ?? 0;
                    Rows(new Mod(Stat.ForgeMend, 1, false), new Mod(Stat.WorkSpeedPct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Repair } });
                    yield return W(ArenaBumpsMax);
                    var one2 = ForgeMaster.MendRate(Progress.Current?.Stats);
                    // Expected rate ratio (1 + one + 0.5) over (1 + one): with no work speed on
                    // the sheet, 1.5.
                    var expect = (1 + one + 0.5f) / Mathf.Max(0.01f, 1 + one);
                    Check(Mathf.Abs(one2 / one0 - expect) < 0.01f, $"Eternal Forge scaling: +50% work speed for repairing, rate {one0:P2} -> {one2:P2}/s (expected x{expect:0.###}, one sum with its {one:P0})");
                    Rows(new Mod(Stat.ForgeMend, 1, false), new Mod(Stat.ForgeHost, 1, false));
                    yield return WaitAlive(4, 6f);
                    var broken = ForgeHost.Slots[1];
                    var was = ForgeHost.Broke;
                    // Breaks the axe only if its copy is alive; otherwise a note is logged and the
                    // check below fails on the break count.
                    if (broken.Alive) keep[1].m_durability = 0;
                    else Line("  ! Eternal Forge: the axe did not come alive to be broken (state " + broken.Now + ")");
                    // Waits up to 2 seconds in 0.05 steps for the slot to reach Broken before
                    // timing the mend.
                    for (var t = 0f; t < 2 && broken.Now != ForgeHost.State.Broken; t += 0.05f) yield return W(0.05f);
                    var at = keep[1].m_durability;
                    var t1 = Time.time;
                    yield return W(1.5f);
                    var gainedW = keep[1].m_durability - at;
                    var expectW = keep[1].GetMaxDurability() * ForgeMaster.MendRate(Progress.Current?.Stats) * (Time.time - t1);
                    // A broken weapon must still mend in its slot at the same rate; the tolerance
                    // is 0.6% of the axe's max.
                    Check(ForgeHost.Broke > was && ForgeHost.Slots[1].Now == ForgeHost.State.Broken && gainedW > 0 && Mathf.Abs(gainedW - expectW) < keep[1].GetMaxDurability() * 0.01f * 0.6f, $"Eternal Forge: the axe broke ({ForgeHost.Broke - was}, state {ForgeHost.Slots[1].Now}) and mends in its slot {at:0.##} -> {keep[1].m_durability:0.##} in {Time.time - t1:0.#} s (expected about +{expectW:0.#})");
                }
            }
            {
                Clear(p);
                Fresh();
                Rows();
                yield return W(ArenaBumpsMax);
                string fireArm = null;
                string anyFire = null;
                // Scans every item prefab for one with fire damage that the host accepts, keeping
                // the first found and stopping at the first with fire and none of frost,
                // lightning, spirit or poison.
                foreach (var prefab in ObjectDB.instance.m_items)
                {
                    var data = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
                    if (data?.m_shared == null) continue;
                    var dmg = data.m_shared.m_damages;
                    if (dmg.m_fire <= 0) continue;
                    // Clone with the drop prefab set, so eligibility is judged on a full item
                    // without touching the prefab's own data.
                    var probe = data.Clone();
                    probe.m_dropPrefab = prefab;
                    if (!ForgeHost.Eligible(probe)) continue;
                    if (anyFire == null) anyFire = prefab.name;
                    if (dmg.m_frost <= 0 && dmg.m_lightning <= 0 && dmg.m_spirit <= 0 && dmg.m_poison <= 0)
                    {
                        fireArm = prefab.name;
                        break;
                    }
                }
                // Falls back to any eligible fire weapon; when none exists the fire check is
                // passed by its null test.
                fireArm = fireArm ?? anyFire;
                Line("  Shared Temper: fire weapon " + (fireArm ?? "none found"));
                var fire = fireArm != null ? GiveToSlot(fireArm, 0) : null;
                GiveToSlot("SwordIron", 1);
                var rowFire = new Mod(Stat.DamagePct, 1, false) { Form = Form.Inc, Overs = new[] { Subject.Fire } };
                var rowPhys = new Mod(Stat.DamagePct, 1, false) { Form = Form.Inc, Overs = new[] { Subject.Physical } };
                var rowInherit = new Mod(Stat.ForgeInherit, 1, false);
                Rows(new Mod(Stat.ForgeHost, 1, false), rowInherit, rowFire);
                yield return WaitAlive(2, 6f);
                yield return W(ArenaFlat);
                // forge.inherit is the part of the smith's increases the weapons receive.
                var share = Tunables.Of("forge.inherit");
                // The distant, 50000-health foe survives every blow, so Ratios can measure without
                // it dying.
                var foe = SpawnFoe(p.transform.position + fwd * 14f, 50000, true);
                WatchCues(ForgeMasterFx.Cue.Inherit);
                // Ratios returns physical and fire multipliers for the slot's blow, Item1 physical
                // and Item2 fire.
                var onFire = Ratios(0);
                var onIron = Ratios(1);
                CheckCues("Shared Temper", ForgeMasterFx.Cue.Inherit);
                // +100% fire on the smith must multiply the fire part by 1 + share and leave the
                // physical part at 1.
                Check(fire == null || Mathf.Abs(onFire.Item2 - (1 + share)) < LumClipMax, $"Shared Temper: +100% fire damage on the smith - the {fireArm}'s fire part x{onFire.Item2:0.##} (expected x{1 + share:0.##}), its physical part x{onFire.Item1:0.##} (expected x1)");
                // The same fire row leaves the iron sword's physical blow at 1, since it has no
                // fire base to increase.
                Check(Mathf.Abs(onIron.Item1 - 1) < 0.01f, $"Shared Temper: the same fire row leaves the iron sword's physical blow x{onIron.Item1:0.##} (expected x1: no fire base, no fire increase)");
                Rows(new Mod(Stat.ForgeHost, 1, false), rowInherit, rowPhys);
                yield return W(0.4f);
                onIron = Ratios(1);
                // A physical row must raise the iron sword's blow by 1 + share.
                Check(Mathf.Abs(onIron.Item1 - (1 + share)) < LumClipMax, $"Shared Temper: +100% physical damage on the smith - the iron sword's blow x{onIron.Item1:0.##} (expected x{1 + share:0.##})");
                Rows(new Mod(Stat.ForgeHost, 1, false), rowInherit, new Mod(Stat.AttackSpeedPct, 0.4f, false) { Form = Form.Inc });
                yield return W(1.3f);
                var speed = CreatureBonuses.MinionAttackSpeed(ForgeHost.Slots[1].Blade);
                // +40% attack speed on the smith gives the weapons 0.4 times the share; with a
                // share of 0.5 that is +0.2.
                Check(Mathf.Abs(speed - 0.4f * share) < 0.01f, $"Shared Temper: +40% attack speed on the smith, living weapon attack speed {speed:+0.##;-0.##} (expected +{0.4f * share:0.##})");
                if (fire != null)
                {
                    inv.RemoveItem(fire);
                    yield return W(0.4f);
                }
                DropFoe(foe);
                foe = SpawnFoe(p.transform.position + fwd * 1.5f, 50000, true);
                var bronze = GiveRaw(p, "SwordBronze");
                yield return Wield(p, bronze, 4f);
                var plain = new float[3];
                var shared = new float[3];
                Rows(new Mod(Stat.ForgeHost, 1, false));
                yield return W(0.4f);
                // Swings fills the array with the damage of three of the smith's own blows, first
                // without the inherit row, then with it.
                yield return Swings(plain);
                Rows(new Mod(Stat.ForgeHost, 1, false), rowInherit);
                yield return W(0.4f);
                yield return Swings(shared);
                if (foe != null)
                {
                    yield return Snap("inherit", foe.GetCenterPoint(), 3.6f, false, 0.09f);
                }
                var own0 = Mean(plain);
                var own1 = Mean(shared);
                // -1 when either set landed no blow, so the check then fails instead of dividing
                // by zero.
                var ratio = own0 > 0 && own1 > 0 ? own1 / own0 : -1;
                // The smith's own blow must change by forge.self-damage once Shared Temper is
                // granted.
                Check(Mathf.Abs(ratio - Tunables.Of("forge.self-damage")) < LumClipMax, $"Shared Temper: the smith's own blow {own0:0.#} -> {own1:0.#} (x{ratio:0.###}, expected x{Tunables.Of("forge.self-damage")}; landed {plain.Count(x => x > 0)}/3 and {shared.Count(x => x > 0)}/3, swing {Started()})");
                DropFoe(foe);
            }
            Clear(p);
            Fresh();
            Rows();
            yield return W(ArenaBumpsMax);
            {
                GiveArms();
                var rowKin = new Mod(Stat.ForgeKinship, 1, false);
                // Chain chance and crit chance of 1 make every crit certain and every crit a
                // chain, so cast counts follow blow counts.
                Rows(new Mod(Stat.ForgeHost, 1, false), rowKin, new Mod(Stat.EikthyrChainChance, 1, false) { Form = Form.Flat }, new Mod(Stat.CritChance, 1, false) { Form = Form.Flat });
                yield return WaitAlive(4, 6f);
                yield return W(ArenaFlat);
                var kin = CreatureBonuses.MinionAttackSpeed(ForgeHost.Slots[0].Blade);
                // Kinship sets the weapons' speed multiplier to forge.kinship-speed, read here as
                // one plus the attack speed bonus.
                Check(Mathf.Abs(1 + kin - Tunables.Of("forge.kinship-speed")) < 0.01f, $"One with the Steel: living weapon speed x{1 + kin:0.##} (expected x{Tunables.Of("forge.kinship-speed")})");
                var foe = SpawnFoe(p.transform.position + fwd * 3.2f, 50000, true);
                var second = SpawnFoe(p.transform.position + fwd * 4.5f + Rt(p) * 1.5f, 50000, true);
                WatchCues(ForgeMasterFx.Cue.Kinship);
                var casts = ChainLightning.Casts;
                var routed = ForgeHost.Routed;
                var blows = ForgeHost.BladeBlows;
                var rerouted = ForgeHost.ReRouted;
                var hp0 = foe != null ? foe.GetHealth() : 0f;
                // Waits up to 10 seconds for three remade blows.
                for (var t = 0f; t < 10f && ForgeHost.Routed - routed < 3; t += 0.2f) yield return W(0.2f);
                yield return W(0.1f);
                if (foe != null)
                {
                    yield return Snap("kinship", foe.GetCenterPoint(), 4.2f, false, LumClipMax);
                }
                var remade = ForgeHost.Routed - routed;
                var struck = ForgeHost.BladeBlows - blows;
                var chained = ChainLightning.Casts - casts;
                // Each weapon blow must be remade exactly once as the smith's hit, with no
                // re-routing.
                Check(remade > 0 && remade == struck && ForgeHost.ReRouted == rerouted, $"One with the Steel: {struck} weapon blows remade as the smith's hits {remade} times, none twice (re-routed {ForgeHost.ReRouted - rerouted})");
                CheckCues("One with the Steel", ForgeMasterFx.Cue.Kinship);
                // At least one chain per remade blow and at most four, as every remade blow crits.
                Check(chained >= remade && chained <= remade * 4, $"One with the Steel: the smith's Chain Lightning fired on the weapons' crits {chained} time(s) for {remade} blow(s)");
                Check(foe != null && foe.GetHealth() < hp0, $"One with the Steel: the Greyling took the remade blows {hp0:0} -> {(foe != null ? foe.GetHealth() : 0):0}");
                if (foe != null)
                {
                    var seen = ForgeHost.Routed;
                    // Waits up to 6 seconds for a new remade blow, so its base and slot are fresh.
                    for (var t = 0f; t < 6f && ForgeHost.Routed == seen; t += 0.1f) yield return W(0.1f);
                    var last = ForgeHost.LastRoutedBase;
                    var slot = ForgeHost.LastRoutedSlot;
                    var source = slot >= 0 && slot < ForgeHost.Slots.Length ? ForgeHost.Slots[slot] : null;
                    // The same blow remade at full for the same slot and foe; zero when the slot
                    // is gone or not alive, and the check then fails.
                    var full = source == null || !source.Alive ? 0f : ForgeHost.Remake(p, source, foe, foe.GetCenterPoint(), fwd)?.GetTotalDamage() ?? 0f;
                    Line($"    remade blow of slot {slot} ({source?.Item?.m_shared?.m_name})");
                    // The remade blow must be forge.kinship-damage times the full blow, within
                    // 0.03.
                    Check(full > 0 && Mathf.Abs(last / full - Tunables.Of("forge.kinship-damage")) < 0.03f, $"One with the Steel: a remade blow {last:0.#} against the same blow at full {full:0.#} (x{last / Mathf.Max(0.01f, full):0.##}, expected x{Tunables.Of("forge.kinship-damage")})");
                }
                DropFoe(foe);
                DropFoe(second);
            }
            // Closing block: view, skill roll, block input and rows are reset before the host is
            // torn down.
            RestoreView();
            UnpinSkillRoll();
            RcBtn("Block", false);
            p.m_blocking = false;
            Rows();
            yield return W(ArenaBumpsMax);
            // ResetForTests clears the host, then the loop waits up to 2 seconds for every living
            // weapon to leave.
            ForgeHost.ResetForTests();
            for (var t = 0f; t < 2f && ForgeHost.AliveCount > 0; t += 0.1f) yield return W(0.1f);
            yield return Done(p, 4f);
            Clear(p);
            ForgeMaster.ForgetOwned();
            // The gate and the player's own subclass go back to their saved state, and stats are
            // recomputed with the class restored.
            Link.Allow(gate, wasAllowed);
            if (own != null)
            {
                p.m_customData["pt.sub.active"] = own;
                Progress.Current?.RecomputeStats();
            }
            // Final state must show no living weapons, no hand override, no guard and the player
            // neither attacking nor blocking.
            Check(ForgeHost.AliveCount == 0 && ForgeHost.Acting == null && !ForgeHost.GuardOn && !p.InAttack() && !p.IsBlocking(), $"cleanup: living weapons {ForgeHost.AliveCount}, hand override {ForgeHost.Acting != null}, guard {ForgeHost.GuardOn}, in attack {p.InAttack()}, blocking {p.IsBlocking()}");
            // null hands forge.extra-reserve back after the zero set before the Living Steel
            // checks.
            Tunables.TestSet("forge.extra-reserve", null);
            Line($"  forgemaster: {(bad == 0 ? "OK" : bad + " problem(s)")}");
            Line($"  errors: {ErrStop()}");
        }
    }
}
