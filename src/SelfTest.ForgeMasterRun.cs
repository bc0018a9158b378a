/*
 * Runs the forge master scenes one after another as a single coroutine on the player passed in.
 * Each scene sets its rows, gives weapons or armour, waits, then compares what the real code
 * reports against a value worked out from tunables and the item's own numbers. The shared ForgeRun
 * object carries the player, the inventory, the camera, HUD and time-of-day state captured at the
 * start, and the count of failed checks. Most scenes begin with Clear, ClearForge and an empty
 * Rows call, so one scene's weapons and rows never feed into the next.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// The forge master checks: each one sets its rows on the test character, reads the numbers back through the
/// real code paths and logs OK or a failure with what was measured.
/// </summary>
public static partial class SelfTest
{
    /// <summary>
    /// The scenes run in a fixed order that later steps rely on: the reserve tunable is zeroed
    /// after the reservation scenes, and the early-access gate and the player's own subclass are
    /// put back only at the very end.
    /// </summary>
    private static IEnumerator ForgeMasterRun(Player p)
    {
        // One ForgeRun holds what every scene shares; its bad counter decides the OK or problem
        // line printed at the end.
        var run = new ForgeRun();
        run.p = p;
        // Paired with the ErrStop call on the last line, whose result is logged as the error
        // summary of this whole run.
        ErrStart();
        run.bad = 0;
        // The gate's previous state is kept in gateWas and given back by Link.Allow near the end,
        // so opening it here does not outlast the run.
        var gate = Subclasses.GateOf(Subclasses.Find("asc-forge-master"));
        bool gateWas = Link.Allowed(gate);
        Link.Allow(gate, true);
        // Fails early if the subclass cannot be used even with the gate open; the Released value
        // in the message shows why.
        run.Check(Subclasses.Usable(Subclasses.Find("asc-forge-master")),
            $"gate {gate}: the class is usable with the early-access gate open (Released {Subclasses.Find("asc-forge-master")?.Released})");
        // The player's own active subclass is removed so only rows set here reach the stat sheet.
        // RecomputeStats runs at once so the sheet drops that class's rows. If there was no class,
        // nothing is removed here and nothing is written back at the end.
        string ownClass = run.p.m_customData.TryGetValue("pt.sub.active", out string active) ? active : null;
        if (ownClass != null)
        {
            run.p.m_customData.Remove("pt.sub.active");
            Progress.Current?.RecomputeStats();
        }
        SheetView view = default;
        view.sheet = Progress.Current?.Stats;
        // A log line only: it shows any Eternal Forge, repair speed or weapon durability values
        // still on the sheet after the class is set aside, so leftovers can be spotted before the
        // numbers below are compared.
        Line("  diagnosis: own class " + (ownClass ?? AgNone) + " set aside; on the sheet now: Eternal Forge [" + SheetValue(Stat.ForgeMend, Subjects.None, ref view) + "], repair speed [" + SheetValue(Stat.WorkSpeedPct, Subjects.Of(Subject.Repair).Slotted(), ref view) + "], weapon durability [" + SheetValue(Stat.DurabilityPct, Subjects.Of(Subject.ItemWeapon).Slotted(), ref view) + "]");
        // Paired with UnpinSkillRoll in the cleanup at the end.
        PinSkillRoll();
        run.inv = ((Humanoid)run.p).GetInventory();
        run.w = run.inv.GetWidth();
        run.gc = GameCamera.instance;
        // Camera, field of view, HUD and forced time-of-day state are recorded on run before any
        // scene changes them; run.Restore is called in the cleanup. With no main camera the field
        // of view falls back to 65, and with no EnvMan the stored time falls back to 0.5.
        run.gcWas = run.gc != null && run.gc.enabled;
        run.eye = Camera.main;
        run.fov0 = run.eye != null ? run.eye.fieldOfView : 65f;
        run.hudRoot = Hud.instance != null ? Hud.instance.m_rootObject : null;
        run.hudWas = run.hudRoot != null && run.hudRoot.activeSelf;
        run.env = EnvMan.instance;
        run.dayWas = run.env != null && run.env.m_debugTimeOfDay;
        run.timeWas = run.env != null ? run.env.m_debugTime : 0.5f;
        run.fwd = Fw(run.p);
        // Reusable rows: minionLife is +50% increased max health scoped to minions, itemDurability
        // is +50% increased durability with no scope, eitr is a flat 1000 so reservations fit, and
        // bloodReserve, scoped to minions, moves the reservation onto health.
        Mod minionLife = new Mod(Stat.MaxHealthPct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Minion } };
        Mod itemDurability = new Mod(Stat.DurabilityPct, 0.5f, false) { Form = Form.Inc };
        Mod eitr = new Mod(Stat.MaxEitrFlat, 1000f, false);
        Mod bloodReserve = new Mod(Stat.BloodReserve, 1f, false) { Overs = new[] { Subject.Minion } };
        Mod host = new Mod(Stat.ForgeHost, 1f, false);
        // The per-weapon reserve unit. The first check expects the four weapons to hold 0, 1, 2
        // and 4 units, so 7 units in total; with a unit of 20 the reserve is 140.
        float reserve = Tunables.Of("forge.extra-reserve");
        yield return run.Grant(host, eitr);
        yield return WaitAlive(4, 6f);
        // Both the count and the total must match, within 1, before the later efficiency and
        // health variants build on this number.
        run.Check(ForgeHost.AliveCount == 4 && Mathf.Abs(MinionReserve.Total - reserve * 7f) < 1f,
            $"Living Steel: 4 weapons hold 0 / 1x / 2x / 4x: reserved {MinionReserve.Total:0.#} (expected {reserve * 7f:0.#})");
        // Removing the weapons must release everything they reserved, so the next check expects a
        // total under 1.
        Clear(run.p);
        run.ClearForge();
        yield return W(0.5f);
        run.Check(MinionReserve.Total < 1f,
            $"Living Steel: removed weapons give the eitr back: {MinionReserve.Total:0.#}");
        // 100% increased reservation efficiency halves the reservation: 7 units become 3.5, so
        // with a unit of 20 the check expects 70.
        yield return run.Grant(host, eitr, new Mod(Stat.ReservationEfficiencyPct, 1f, false) { Form = Form.Inc });
        yield return WaitAlive(4, 6f);
        yield return W(0.5f);
        run.Check(Mathf.Abs(MinionReserve.Total - reserve * 3.5f) < 1f,
            $"Living Steel: global reservation efficiency 100%: {MinionReserve.Total:0.#} (expected {reserve * 3.5f:0.#})");
        // The same efficiency scoped to minions must give the same halved total as the global row.
        Rows(host, eitr, new Mod(Stat.ReservationEfficiencyPct, 1f, false) { Form = Form.Inc, Overs = new[] { Subject.Minion } });
        yield return W(0.6f);
        run.Check(Mathf.Abs(MinionReserve.Total - reserve * 3.5f) < 1f,
            $"Living Steel: minion reservation efficiency 100%: {MinionReserve.Total:0.#} (expected {reserve * 3.5f:0.#})");
        // The flat 1000 is left out here, so the only eitr row equals one unit. The 0x and 1x
        // weapons together take exactly that, max eitr falls under 1, and the 2x weapon cannot
        // start; the check expects exactly two alive.
        yield return run.Grant(host, new Mod(Stat.MaxEitrFlat, reserve, false));
        yield return WaitAlive(4, 3f);
        run.Check(ForgeHost.AliveCount == 2 && Mathf.Abs(MinionReserve.Total - reserve) < 1f && ((Character)run.p).GetMaxEitr() < 1f,
            $"Living Steel: {reserve:0} eitr: two weapons reserve the whole pool down to zero, the third (2x) waits: {ForgeHost.AliveCount} alive ({ForgeHost.LastWhy}), left {((Character)run.p).GetMaxEitr():0.#}");
        Clear(run.p);
        run.ClearForge();
        yield return W(0.3f);
        // With bloodReserve and 1000 flat health, the weapons must reserve health instead of eitr.
        // Max health is read before GiveArms, so the later drop equals the 7-unit health
        // reservation.
        Rows(host, bloodReserve, new Mod(Stat.MaxHealthFlat, 1000f, false));
        yield return W(1.3f);
        float maxHealth = ((Character)run.p).GetMaxHealth();
        run.GiveArms();
        yield return WaitAlive(4, 6f);
        yield return W(0.6f);
        // Three conditions together: no eitr held, health held equals 7 units, and max health fell
        // by the same 7 units, each within 1.
        run.Check(ForgeHost.AliveCount == 4 && MinionReserve.Total < 1f
            && Mathf.Abs(MinionReserve.HealthHeld - reserve * 7f) < 1f
            && Mathf.Abs(maxHealth - ((Character)run.p).GetMaxHealth() - reserve * 7f) < 1f,
            $"health instead of eitr: eitr held {MinionReserve.Total:0.#}, health held {MinionReserve.HealthHeld:0.#}, max health {maxHealth:0.#} -> {((Character)run.p).GetMaxHealth():0.#}");
        ((Character)run.p).SetHealth(((Character)run.p).GetMaxHealth());
        yield return W(0.4f);
        // The health bar's reserved segment must be active and wider than 1 pixel; a null part is
        // logged as none.
        RectTransform part = HudBars.HealthPart;
        run.Check(part != null && part.gameObject.activeInHierarchy && part.rect.width > 1f,
            "health instead of eitr: the health bar shows the reserved part: " + (part == null ? AgNone : part.rect.width.ToString("0") + " px"));
        yield return Shot("forge-health-reserved", 0.4f);
        // Soul Vessel added on top of bloodReserve: the check expects max health pinned to 1, no
        // health held, and the 7-unit reservation back on eitr.
        Rows(host, bloodReserve, eitr, new Mod(Stat.SoulVessel, 1f, false));
        yield return W(1.5f);
        run.Check(Mathf.Abs(((Character)run.p).GetMaxHealth() - 1f) < 0.01f
            && MinionReserve.HealthHeld < 0.01f && Mathf.Abs(MinionReserve.Total - reserve * 7f) < 1f,
            $"Soul Vessel: minions keep reserving eitr: max health {((Character)run.p).GetMaxHealth():0.#}, health held {MinionReserve.HealthHeld:0.#}, eitr held {MinionReserve.Total:0.#}");
        Clear(run.p);
        Rows();
        yield return W(0.3f);
        // From here the reserve unit is 0, so the later scenes' weapons reserve nothing and need
        // no eitr row. The final TestSet with null near the end hands the tunable back.
        Tunables.TestSet("forge.extra-reserve", 0f);
        Clear(run.p);
        run.ClearForge();
        Rows();
        yield return W(0.4f);

        // ForgeKit carries the given weapons and the first slot's Blade through the scenes below,
        // passed by ref to MakeHit, Wear and the other helpers.
        ForgeKit kit = default;
        kit.arms = run.GiveArms();
        // Eligibility: a bow, a wooden shield and a hammer from GiveRaw must all be refused, and
        // the first weapon from GiveArms accepted. The four conditions are joined with &&, so the
        // check fails on the first wrong one.
        run.Check(
            !ForgeHost.Eligible(GiveRaw(run.p, "Bow")) &&
            !ForgeHost.Eligible(GiveRaw(run.p, "ShieldWood")) &&
            !ForgeHost.Eligible(GiveRaw(run.p, "Hammer")) &&
            ForgeHost.Eligible(kit.arms[0]),
            "Living Steel: only melee weapons with durability qualify (bow, shield, hammer refused; iron sword accepted)");
        // Set to 60% before the host row comes in, so the mirror check below compares a value
        // other than full.
        kit.arms[0].m_durability = kit.arms[0].GetMaxDurability() * 0.6f;
        // The one-element array holds the enum's default cue; CuesSeen below is called with the
        // same shape.
        WatchCues(new ForgeMasterFx.Cue[1]);
        Rows(new Mod(Stat.ForgeHost, 1f, false));
        yield return WaitAlive(4, 6f);
        yield return Shot("forge-hotbar-marks", 0.6f);
        run.Check(ForgeHost.AliveCount == 4,
            $"Living Steel: {ForgeHost.AliveCount} of 4 weapons alive ({ForgeHost.LastWhy})");
        run.CuesSeen("Living Steel", new ForgeMasterFx.Cue[1]);
        // Everything down to the "node given back" check needs a Blade in slot 0; when it is null
        // the whole block is skipped.
        kit.sl = ForgeHost.Slots[0];
        kit.b = kit.sl.Blade;
        if (kit.b != null)
        {
            yield return W(0.3f);
            float maxDurability = kit.arms[0].GetMaxDurability();
            // The Blade's max health must equal the item's max durability, and its health the
            // item's current durability, each within 0.5.
            run.Check(Mathf.Abs(kit.b.GetMaxHealth() - maxDurability) < 0.5f
                && Mathf.Abs(kit.b.GetHealth() - kit.arms[0].m_durability) < 0.5f,
                $"Living Steel: the health bar mirrors the item - {kit.b.GetHealth():0.#}/{kit.b.GetMaxHealth():0.#} = durability {kit.arms[0].m_durability:0.#}/{maxDurability:0.#}");
            // The Blade must be owned by this client, be recognised by IsBlade, and be flagged as
            // a minion in CreatureBonuses.
            run.Check(kit.b.m_nview.IsOwner() && ForgeHost.IsBlade(kit.b) && CreatureBonuses.Of(kit.b).Minion,
                $"Living Steel: owned here {kit.b.m_nview.IsOwner()}, a minion {CreatureBonuses.Of(kit.b).Minion}, its weapon {(kit.b as Humanoid)?.GetCurrentWeapon()?.m_shared?.m_name}");
            ItemDrop.ItemData held = (kit.b as Humanoid)?.GetCurrentWeapon();
            // The copy the Blade holds must deal the same total damage as the item, within 0.01.
            run.Check(held != null && Mathf.Abs(held.GetDamage().GetTotalDamage() - kit.arms[0].GetDamage().GetTotalDamage()) < 0.01f,
                string.Format("Living Steel: the weapon fights with its item's damage {0:0.#} (item {1:0.#})",
                    held?.GetDamage().GetTotalDamage(), kit.arms[0].GetDamage().GetTotalDamage()));
            ForgeTarget target = default;
            // A foe with 3000 health is placed 12 m ahead; MakeHit and Armoured take it through
            // target for the armour and hit scenes that follow.
            target.foe = run.Spawn(((Component)run.p).transform.position + run.fwd * 12f, 3000f, true);
            // The durability and health readings are taken here, before the first hit, so the
            // losses below are measured from these values.
            float durabilityBefore = kit.arms[0].m_durability;
            float healthBefore = kit.b.GetHealth();
            target.max0 = kit.arms[0].GetMaxDurability();
            Subject[] constructs = { Subject.Construct };
            StatSet stats = Progress.Current?.Stats;
            // A log line only: it shows whether Eternal Forge is on the sheet with no such row
            // given, so a leftover mend cannot be mistaken for a mend by a later scene.
            Line(string.Format("  diagnosis: Eternal Forge on the sheet with no row given: {0}, mend rate {1:P2}/s, repair work speed {2:P0}, mended so far {3:0.#}",
                stats?.Has(Stat.ForgeMend), ForgeMaster.MendRate(stats), stats?.Get(Stat.WorkSpeedPct, Subjects.Of(Subject.Repair).Slotted()), ForgeMaster.Mended));
            // Losses are read right after Damage, before the pause, so no later mend or
            // regeneration can hide them.
            kit.b.Damage(MakeHit(0f, 1000f, 0f, ref kit, ref target));
            float lost = durabilityBefore - kit.arms[0].m_durability;
            float healthLost = healthBefore - kit.b.GetHealth();
            yield return W(0.3f);
            // The stomp must leave the slot alive, with no health or durability loss and no
            // stagger.
            run.Check(kit.sl.Alive && Mathf.Abs(healthLost) < 0.01f && lost <= 0.001f && !kit.b.IsStaggering(),
                $"Living Steel: the Elder's stomp (1000 chop + 1000 pickaxe) did nothing - durability loss {lost:0.##}, staggering {kit.b.IsStaggering()}");
            // Without any mastery, wear must match ExpectedWear for the raw hit within 0.05.
            float wear = Wear(MakeHit(100f, 0f, 0f, ref kit, ref target), ref kit, ref target);
            run.Check(Mathf.Abs(wear - ExpectedWear(100f)) < 0.05f,
                $"Living Steel: a 100 hit wore {wear:0.##} durability (one to one {ExpectedWear(100f):0.##}, armour of the smith ignored without the mastery), health kept");
            yield return W(0.1f);
            // Read after a short pause, once the stagger from the previous hit has had time to
            // start.
            run.Check(kit.b.IsStaggering(),
                $"Living Steel: a hit with stagger x100 staggers the weapon as in 6.0 (staggering {kit.b.IsStaggering()})");
            yield return W(1.6f);
            // Sixty percent of max durability. With max 200 the hit is 120; the check needs the
            // cap tunable at exactly 1 (no limit) and wear above 15% of max plus 0.01, here above
            // 30.01, besides matching ExpectedWear.
            float bigHit = target.max0 * 0.6f;
            wear = Wear(MakeHit(bigHit, 0f, 0f, ref kit, ref target), ref kit, ref target);
            run.Check(Mathf.Abs(Tunables.Of("forge.hit-wear-cap") - 1f) < 0.001f
                && Mathf.Abs(wear - ExpectedWear(bigHit)) < 0.05f && wear > 0.15f * target.max0 + 0.01f,
                $"Living Steel: no limit per hit - {bigHit:0} wore {wear:0.##} (expected {ExpectedWear(bigHit):0.##}; forge.hit-wear-cap {Tunables.Of("forge.hit-wear-cap"):P0})");
            // Durability goes back to full before each mastery variant, so every wear is measured
            // from the same starting point.
            kit.arms[0].m_durability = target.max0;
            yield return W(1.6f);
            // MaxHitLoss scoped to constructs: the same big hit must now wear exactly max times
            // construct.hit-limit. With max 200 and a limit of 0.1, 120 becomes 20.
            Rows(new Mod(Stat.ForgeHost, 1f, false), new Mod(Stat.MaxHitLoss, 1f, false) { Overs = constructs });
            yield return W(1.4f);
            wear = Wear(MakeHit(bigHit, 0f, 0f, ref kit, ref target), ref kit, ref target);
            float limit = target.max0 * Tunables.Of("construct.hit-limit");
            run.Check(Mathf.Abs(wear - limit) < 0.05f,
                $"Construct mastery (limit): {bigHit:0} wore {wear:0.##} (the limit {limit:0.##} = {Tunables.Of("construct.hit-limit"):P0} of {target.max0:0})");
            // A 10 hit stays under the limit and must wear as it would without the mastery.
            wear = Wear(MakeHit(10f, 0f, 0f, ref kit, ref target), ref kit, ref target);
            run.Check(Mathf.Abs(wear - ExpectedWear(10f)) < 0.05f,
                $"Construct mastery (limit): a small hit is left alone - 10 wore {wear:0.##} (expected {ExpectedWear(10f):0.##})");
            kit.arms[0].m_durability = target.max0;
            yield return W(0.4f);
            // Reused for every defence variant below; InheritDefences is scoped to constructs.
            Mod defences = new Mod(Stat.InheritDefences, 1f, false) { Overs = constructs };
            Rows(new Mod(Stat.ForgeHost, 1f, false), defences);
            yield return W(1.4f);
            // The smith's armour against the foe is read with the current sheet. The check needs
            // it above 0, wear below the raw wear, and wear equal to ExpectedWear of run.Armoured
            // for the 100 hit.
            float armour = ArmorEffect.Against(run.p, Progress.Current?.Stats, target.foe);
            Steady(ref kit);
            wear = Wear(MakeHit(100f, 0f, 0f, ref kit, ref target), ref kit, ref target);
            run.Check(armour > 0f && wear < ExpectedWear(100f) - 0.01f
                && Mathf.Abs(wear - ExpectedWear(run.Armoured(100f, ref target))) < 0.05f,
                $"Construct mastery (defences): a 100 hit through armour {armour:0.##} wore {wear:0.##} (raw {ExpectedWear(100f):0.##}, formula {ExpectedWear(run.Armoured(100f, ref target)):0.##})");
            kit.arms[0].m_durability = target.max0;
            // An evasion rating of 1,000,000 is meant to make the evade roll succeed.
            // Evasion.Reset and the cleared Evaded and EvadeAt give the weapon a fresh start, and
            // the decay count, stamina and evade counter are captured before the hit.
            Rows(new Mod(Stat.ForgeHost, 1f, false), defences, new Mod(Stat.EvasionRating, 1000000f, false));
            yield return W(1.4f);
            Evasion.Reset();
            int decays = Evasion.DecayCount;
            float stamina = run.p.GetStamina();
            kit.sl.Guard.Evaded = 0;
            kit.sl.Guard.EvadeAt = -1000f;
            Steady(ref kit);
            int evaded = Constructs.HitsEvaded;
            wear = Wear(MakeHit(500f, 0f, 0f, ref kit, ref target), ref kit, ref target);
            // A miss must wear nothing, raise HitsEvaded by exactly one, leave the smith's own
            // Evasion decay count unchanged, and keep stamina within 0.5.
            run.Check(wear <= 0.001f && Constructs.HitsEvaded == evaded + 1 && Evasion.DecayCount == decays
                && Mathf.Abs(run.p.GetStamina() - stamina) < 0.5f,
                $"Construct mastery (defences): 100% evasion - a 500 hit missed, wore {wear:0.##}, evades +{Constructs.HitsEvaded - evaded}, the smith's own sequence {Evasion.DecayCount}, stamina {stamina:0.#} -> {run.p.GetStamina():0.#}");
            // Flat 100 rune shield. Fill copies the smith's maximum into the weapon's pool, so the
            // next check compares the pool with EnergyShield.Max.
            Rows(new Mod(Stat.ForgeHost, 1f, false), defences, new Mod(Stat.ShieldFlat, 100f, false) { Form = Form.Flat });
            yield return W(1.4f);
            kit.sl.Guard.Evaded = 0;
            kit.sl.Guard.EvadeAt = -1000f;
            target.smax = EnergyShield.Max;
            float ownShield = EnergyShield.Current;
            kit.sl.Guard.Fill(kit.sl.Item);
            run.Check(target.smax >= 100f && Mathf.Abs(kit.sl.Guard.Now() - target.smax) < 0.01f,
                $"Construct mastery (defences): the weapon's rune shield is {kit.sl.Guard.Now():0.#}, the smith's maximum {target.smax:0.#}");
            // The 10 hit falls back to 1 if armour would still leave more than the pool, so the
            // whole hit fits inside the shield and nothing should wear.
            float raw = 10f;
            float afterArmour = run.Armoured(raw, ref target);
            if (afterArmour > target.smax)
            {
                raw = 1f;
                afterArmour = run.Armoured(raw, ref target);
            }
            wear = Wear(MakeHit(raw, 0f, 0f, ref kit, ref target), ref kit, ref target);
            float pool = kit.sl.Guard.Now();
            // The pool must fall by exactly the after-armour amount, and the smith's own
            // EnergyShield.Current must not move.
            run.Check(wear <= 0.001f && Mathf.Abs(target.smax - pool - afterArmour) < 0.05f && Mathf.Abs(EnergyShield.Current - ownShield) < 0.01f,
                $"Construct mastery (defences): the shield absorbs first - {raw:0.#} raw is {afterArmour:0.##} after armour, wore {wear:0.##}, pool {target.smax:0.##} -> {pool:0.##}, the smith's own {ownShield:0.#} -> {EnergyShield.Current:0.#}");
            // This hit must skip the pool: wear matches the armoured amount and the pool is
            // unchanged within 0.01.
            wear = Wear(MakeHit(0f, 0f, SweepRadius, ref kit, ref target), ref kit, ref target);
            run.Check(Mathf.Abs(wear - ExpectedWear(run.Armoured(SweepRadius, ref target))) < 0.05f
                && Mathf.Abs(kit.sl.Guard.Now() - pool) < 0.01f,
                $"Construct mastery (defences): spirit passes the shield - 40 wore {wear:0.##} (formula {ExpectedWear(run.Armoured(SweepRadius, ref target)):0.##}), pool {kit.sl.Guard.Now():0.##}");
            // Big enough to empty the pool and go past it. With a 100 pool, armour 20 and max 200,
            // it is 180. After armour, what is left minus the pool must wear the item, and the
            // pool must end under 0.01.
            float overflow = target.smax + armour + target.max0 * 0.3f;
            float overflowArmoured = run.Armoured(overflow, ref target);
            wear = Wear(MakeHit(overflow, 0f, 0f, ref kit, ref target), ref kit, ref target);
            run.Check(Mathf.Abs(wear - ExpectedWear(overflowArmoured - pool)) < 0.05f && kit.sl.Guard.Now() < 0.01f,
                $"Construct mastery (defences): what the pool cannot hold wears the item - {overflow:0} is {overflowArmoured:0.##} after armour, pool {pool:0.##}, wore {wear:0.##} (formula {ExpectedWear(overflowArmoured - pool):0.##})");
            // The item and the pool are refilled so the bar checks start from a full shield.
            kit.arms[0].m_durability = target.max0;
            kit.sl.Guard.Fill(kit.sl.Item);
            yield return W(0.7f);
            run.Check(BarShows(1f, ref kit, ref target),
                $"Construct mastery (bar): the health bar's shield layer is published full ({kit.sl.Guard.Now():0.#}/{target.smax:0.#})");
            FaceBlade(ref kit);
            yield return run.Capture("shield-full", kit.b.GetCenterPoint(), 2.6f, true, 0.4f);
            // Setting Pool to 40% of the maximum, with PoolAt and HitAt at the current time,
            // places the bar at 40% and restarts the recharge delay, so the pool does not refill
            // before the reading.
            kit.sl.Guard.Pool = target.smax * 0.4f;
            kit.sl.Guard.PoolAt = kit.sl.Guard.HitAt = Time.time;
            yield return W(0.5f);
            run.Check(BarShows(0.4f, ref kit, ref target),
                $"Construct mastery (bar): partly spent reads 40% ({kit.sl.Guard.Now():0.#}/{target.smax:0.#})");
            FaceBlade(ref kit);
            yield return run.Capture("shield-part", kit.b.GetCenterPoint(), 2.6f, true, 0.4f);
            kit.sl.Guard.Pool = 0f;
            kit.sl.Guard.PoolAt = kit.sl.Guard.HitAt = Time.time;
            yield return W(0.5f);
            run.Check(BarShows(0f, ref kit, ref target), $"Construct mastery (bar): empty reads 0% ({kit.sl.Guard.Now():0.#}/{target.smax:0.#})");
            FaceBlade(ref kit);
            yield return run.Capture("shield-empty", kit.b.GetCenterPoint(), 2.6f, true, 0.4f);
            // Waits one second past the smith's recharge delay, measured from the HitAt set at
            // empty.
            yield return W(EnergyShield.Delay + 1f);
            // Expected refill is the maximum times the recharge rate times the time since HitAt
            // less the delay, never below 0. With max 100, a rate of 0.2 per second and 1 s past
            // the delay, 20 is expected, and 10 to 30 passes since the margin is 10% of max.
            float recharged =
                target.smax * EnergyShield.RechargeRate(Progress.Current?.Stats) * Mathf.Max(0f, Time.time - kit.sl.Guard.HitAt - EnergyShield.Delay);
            run.Check(Mathf.Abs(kit.sl.Guard.Now() - recharged) < target.smax * 0.1f && kit.sl.Guard.Now() > 0f,
                $"Construct mastery (defences): the pool recharges after the smith's delay {EnergyShield.Delay:0.#} s: {kit.sl.Guard.Now():0.##} (expected about {recharged:0.##})");
            // With only the host row the masteries are gone: a 50 hit wears its raw amount, and
            // Constructs.Shown must report no shield for the Blade's ZDO.
            Rows(new Mod(Stat.ForgeHost, 1f, false));
            yield return W(1.4f);
            Steady(ref kit);
            wear = Wear(MakeHit(50f, 0f, 0f, ref kit, ref target), ref kit, ref target);
            yield return W(0.5f);
            run.Check(Mathf.Abs(wear - ExpectedWear(50f)) < 0.05f && !Constructs.Shown(kit.b.m_nview.GetZDO(), out _, out _),
                $"Living Steel without the masteries: a 50 hit wore {wear:0.##} (raw {ExpectedWear(50f):0.##}), no shield on the bar");
            kit.arms[0].m_durability = target.max0;
            // At 50% the share is easy to read; the item's own durability increase is captured
            // before the minion life row goes on.
            kit.arms[0].m_durability = kit.arms[0].GetMaxDurability() * 0.5f;
            float maxBefore = kit.arms[0].GetMaxDurability();
            float ownIncrease = DurabilityIncrease(kit.arms[0]);
            Rows(new Mod(Stat.ForgeHost, 1f, false), minionLife);
            yield return W(1.4f);
            float maxAfter = kit.arms[0].GetMaxDurability();
            // The +50% joins the item's own increase in one sum rather than multiplying on top.
            // With own 0.2 and max 240, the base is 200, so 200 × 1.7 / 1.2 ≈ 283. The Max(0.1)
            // keeps the divisor positive.
            float expectedMax = maxBefore * (1f + ownIncrease + 0.5f) / Mathf.Max(0.1f, 1f + ownIncrease);
            // The max must match expectedMax, the 50% share must hold within 0.005, and the
            // Blade's max health must follow the new max.
            run.Check(Mathf.Abs(maxAfter - expectedMax) < 0.5f && Mathf.Abs(kit.arms[0].m_durability / maxAfter - 0.5f) < 0.005f && kit.sl.Alive && Mathf.Abs(kit.sl.Blade.GetMaxHealth() - maxAfter) < 0.5f,
                $"Living Steel scaling: +50% minion life, max durability {maxBefore:0.#} -> {maxAfter:0.#} (expected {expectedMax:0.#}, one sum with its {ownIncrease:P0}), share {kit.arms[0].m_durability / maxAfter:P1} (kept 50%), bar {(kit.sl.Alive ? kit.sl.Blade.GetMaxHealth() : 0f):0.#}");
            // A second sword put only in the bag must keep its max durability when the minion life
            // row is removed, while the living weapon goes back to maxBefore.
            ItemDrop.ItemData spare = GiveRaw(run.p, "SwordIron");
            float spareMax = spare?.GetMaxDurability() ?? 0f;
            Rows(new Mod(Stat.ForgeHost, 1f, false));
            yield return W(1.4f);
            run.Check(Mathf.Abs(kit.arms[0].GetMaxDurability() - maxBefore) < 0.5f && spare != null
                && Mathf.Abs(spare.GetMaxDurability() - spareMax) < 0.01f,
                $"Living Steel scaling: the row given back, max durability {kit.arms[0].GetMaxDurability():0.#} (was {maxBefore:0.#}); a sword in the bag never took it ({spareMax:0.#})");
            if (spare != null)
                run.inv.RemoveItem(spare);
            kit.arms[0].m_durability = kit.arms[0].GetMaxDurability();
            // The baseline damage increase is read with only the host row. Each scoped +50% row,
            // first on minions and then on constructs, must add exactly 0.5 to it.
            float damageIncrease = CreatureBonuses.DamageIncrease(kit.b);
            Rows(new Mod(Stat.ForgeHost, 1f, false), new Mod(Stat.DamagePct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Minion } });
            yield return W(1.4f);
            run.Check(Mathf.Abs(CreatureBonuses.DamageIncrease(kit.b) - damageIncrease - 0.5f) < 0.01f,
                $"Living Steel scaling: +50% minion damage, the weapon's damage increase {damageIncrease:0.##} -> {CreatureBonuses.DamageIncrease(kit.b):0.##}");
            Rows(new Mod(Stat.ForgeHost, 1f, false), new Mod(Stat.DamagePct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Construct } });
            yield return W(1.4f);
            run.Check(Mathf.Abs(CreatureBonuses.DamageIncrease(kit.b) - damageIncrease - 0.5f) < 0.01f,
                $"Living Steel scaling: +50% construct damage, the weapon's damage increase {damageIncrease:0.##} -> {CreatureBonuses.DamageIncrease(kit.b):0.##}");
            Rows(new Mod(Stat.ForgeHost, 1f, false));
            // The host row alone before the fight, so the weapons strike with no extra rows.
            yield return W(ArenaFlat);
            Despawn(target.foe);
            // A fresh foe 3.5 m ahead. The loop waits up to 10 s in 0.2 s steps until it has lost
            // at least 1 health; a despawned foe also ends the loop.
            target.foe = run.Spawn(((Component)run.p).transform.position + run.fwd * 3.5f, 3000f, true);
            int worn = ForgeHost.Worn;
            float foeHealth = target.foe != null ? target.foe.GetHealth() : 0f;
            for (float waited = 0f; waited < 10f && target.foe != null && target.foe.GetHealth() > foeHealth - 1f; waited += 0.2f)
                yield return W(0.2f);
            yield return W(ArenaFlat);
            if (target.foe != null)
                yield return run.Capture("host", target.foe.GetCenterPoint(), 4.2f, false, 0.09f);
            run.Check(target.foe != null && target.foe.GetHealth() < foeHealth,
                $"Living Steel: the weapons struck the Greyling {foeHealth:0} -> {(target.foe != null ? target.foe.GetHealth() : 0f):0}");
            // Sums the durability missing across all given weapons for the log; the check itself
            // only needs ForgeHost.Worn to have grown.
            float wornAll = 0f;
            foreach (ItemDrop.ItemData arm in kit.arms)
                if (arm != null)
                    wornAll += arm.GetMaxDurability() - arm.m_durability;
            run.Check(ForgeHost.Worn > worn,
                $"Living Steel: landed attacks wore their items {ForgeHost.Worn - worn} time(s), {wornAll:0.##} durability in all (forge.drain-per-hit {Tunables.Of("forge.drain-per-hit"):0.##} each)");
            Despawn(target.foe);
            // Slot 1 holds the axe per the messages. Equipping it must take its living copy away;
            // putting it away must bring the copy back.
            ItemDrop.ItemData axe = kit.arms[1];
            yield return Wield(run.p, axe, 4f);
            run.Check(((Humanoid)run.p).IsItemEquiped(axe) && !ForgeHost.Slots[1].Alive,
                $"Living Steel: the axe taken in hand (equipped {((Humanoid)run.p).IsItemEquiped(axe)}), its living copy gone {!ForgeHost.Slots[1].Alive}");
            ((Humanoid)run.p).UnequipItem(axe, true);
            yield return WaitAlive(4, 4f);
            run.Check(ForgeHost.Slots[1].Alive, "Living Steel: the axe put away comes alive again");
            // The spear item is moved to inventory cell (1, 0); afterwards slot 3 must no longer
            // be alive.
            run.inv.MoveItemToThis(run.inv, kit.arms[3], 1, 0, 1);
            yield return W(0.4f);
            run.Check(!ForgeHost.Slots[3].Alive, "Living Steel: the spear moved out of its slot stops being alive");
            kit.sl = ForgeHost.Slots[0];
            kit.b = kit.sl.Blade;
            // Slot 0 and its Blade are read again, since the earlier reference may no longer point
            // at the living one.
            if (kit.b != null)
            {
                WatchCues(new[] { ForgeMasterFx.Cue.Break });
                int broke = ForgeHost.Broke;
                target.foe = run.Spawn(((Component)run.p).transform.position + run.fwd * 12f, 3000f, true);
                Vector3 breakAt = kit.b.GetCenterPoint();
                // Durability set straight to 0 must count a break within 0.12 s and put the slot
                // in Recall or take it out of life. The item must stay in the inventory with 0
                // durability.
                kit.arms[0].m_durability = 0f;
                yield return W(0.12f);
                bool flewBack = ForgeHost.Broke > broke && (kit.sl.Now == ForgeHost.State.Recall || !kit.sl.Alive);
                yield return run.Capture("break", breakAt, 3f, false, 0.09f);
                yield return W(1.5f);
                run.Check(flewBack && !kit.sl.Alive && kit.arms[0].m_durability == 0f
                    && run.inv.ContainsItem(kit.arms[0]),
                    $"Living Steel: broken at zero - flew back {flewBack}, breaks {ForgeHost.Broke - broke}, alive {kit.sl.Alive}, durability {kit.arms[0].m_durability:0.#}, item kept {run.inv.ContainsItem(kit.arms[0])}");
                run.CuesSeen("Living Steel (break)", new[] { ForgeMasterFx.Cue.Break });
                // Ten percent is expected to lie under forge.revive-share, so the slot must stay
                // Broken after 1.8 s.
                kit.arms[0].m_durability = kit.arms[0].GetMaxDurability() * 0.1f;
                yield return W(1.8f);
                run.Check(!kit.sl.Alive && kit.sl.Now == ForgeHost.State.Broken,
                    $"Living Steel: below the revive share ({Tunables.Of("forge.revive-share"):P0}) it stays broken (state {kit.sl.Now})");
                // At 50%, ReviveAt set to now allows revival at once. WaitAlive asks for 3 because
                // the spear was moved out of its slot.
                kit.arms[0].m_durability = kit.arms[0].GetMaxDurability() * 0.5f;
                kit.sl.ReviveAt = Time.time;
                yield return WaitAlive(3, 4f);
                run.Check(kit.sl.Alive, $"Living Steel: at 50% after the wait it fights again (state {kit.sl.Now})");
                Despawn(target.foe);
            }
            // With no rows at all, every living weapon must be gone.
            Rows();
            yield return W(0.5f);
            run.Check(ForgeHost.AliveCount == 0, $"Living Steel: node given back, {ForgeHost.AliveCount} weapons left");
        }

        // Hammer's Order: the weapons are given first, then a bronze sword is wielded so the
        // player's own swing can name a target.
        var order = new OrderScene();
        Clear(run.p);
        run.ClearForge();
        Rows();
        yield return W(0.3f);
        run.GiveArms();
        ItemDrop.ItemData orderSword = GiveRaw(run.p, "SwordBronze");
        yield return Wield(run.p, orderSword, 4f);
        Rows(new Mod(Stat.ForgeHost, 1f, false), new Mod(Stat.ForgeOrder, 1f, false));
        yield return WaitAlive(4, 6f);
        // The target stands 1.6 m ahead, within swing reach; the bystander stands behind and to
        // the right, so a named target is not just the nearest foe.
        order.a = run.Spawn(((Component)run.p).transform.position + run.fwd * 1.6f, 3000f, true);
        Character bystander = run.Spawn(((Component)run.p).transform.position - run.fwd * 4f + Rt(run.p) * 3f, 3000f, true);
        yield return W(0.5f);
        WatchCues(new[] { ForgeMasterFx.Cue.Order, ForgeMasterFx.Cue.SeriesHit });
        int orders = ForgeHost.OrderSet;
        // Up to three swings, stopping as soon as OrderSet rises.
        for (int tries = 0; tries < 3 && ForgeHost.OrderSet == orders; tries++)
        {
            yield return Go(run.p, order.a, false, 4f, true);
            yield return Done(run.p, 4f);
        }
        run.Check(ForgeHost.OrderSet > orders && ForgeHost.OrderTarget == order.a,
            $"Hammer's Order: the smith's manual hit named the target (orders {ForgeHost.OrderSet - orders}, target is it {ForgeHost.OrderTarget == order.a}, swing {Started()})");
        int denied = ForgeHost.SeriesDenied;
        // Cleared so only attacks made after the order count toward the spacing check.
        ForgeHost.SeriesTimes.Clear();
        yield return W(0.6f);
        int onTarget = ForgeHost.Slots.Count(order.OnTarget);
        run.Check(onTarget == ForgeHost.AliveCount, $"Hammer's Order: {onTarget} of {ForgeHost.AliveCount} weapons on the named target");
        // Collects up to five series attacks, giving up after 6 s.
        for (float waited = 0f; waited < 6f && ForgeHost.SeriesTimes.Count < 5; waited += 0.2f)
            yield return W(0.2f);
        if (order.a != null)
            yield return run.Capture("order", order.a.GetCenterPoint(), 4f, false, 0.09f);
        List<float> times = ForgeHost.SeriesTimes.ToList();
        float seriesGap = ForgeHost.SeriesGap(ForgeHost.Slots[0].Blade);
        // Starts at 99 so the first gap always replaces it. The check needs at least three
        // attacks, and every gap at least the series gap less 0.03 s.
        float closest = 99f;
        for (int n = 1; n < times.Count; n++)
            closest = Mathf.Min(closest, times[n] - times[n - 1]);
        run.Check(times.Count >= 3 && closest >= seriesGap - 0.03f,
            $"Hammer's Order: {times.Count} series attacks, closest two {closest:0.00} s apart (expected >= {seriesGap:0.00} s), {ForgeHost.SeriesDenied - denied} simultaneous attempts held back");
        run.CuesSeen("Hammer's Order", new[] { ForgeMasterFx.Cue.Order, ForgeMasterFx.Cue.SeriesHit });
        Rows(new Mod(Stat.ForgeHost, 1f, false), new Mod(Stat.ForgeOrder, 1f, false), new Mod(Stat.AttackSpeedPct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Minion } });
        yield return W(1.4f);
        float fasterGap = ForgeHost.SeriesGap(ForgeHost.Slots[0].Blade);
        // +50% minion attack speed must divide the series gap by 1.5: 0.6 s becomes 0.4 s. The Max
        // guards against a zero gap.
        run.Check(Mathf.Abs(seriesGap / Mathf.Max(0.001f, fasterGap) - 1.5f) < LumClipMax,
            $"Hammer's Order scaling: +50% minion attack speed, series gap {seriesGap:0.00} -> {fasterGap:0.00} s (expected /1.5)");
        Despawn(order.a);
        Despawn(bystander);

        // Weapon Bulwark: god mode is turned off so hits reduce the player's health, and 3000 flat
        // health keeps the slashes from killing.
        var guard = new GuardScene();
        guard.Owner = run;
        Clear(run.p);
        run.ClearForge();
        Rows();
        yield return W(0.3f);
        run.GiveArms();
        ItemDrop.ItemData guardSword = GiveRaw(run.p, "SwordBronze");
        yield return Wield(run.p, guardSword, 4f);
        Rows(new Mod(Stat.ForgeHost, 1f, false), new Mod(Stat.ForgeGuard, 1f, false), new Mod(Stat.MaxHealthFlat, 3000f, false) { Form = Form.Flat });
        yield return WaitAlive(4, 6f);
        run.p.SetGodMode(false);
        ((Character)run.p).SetHealth(((Character)run.p).GetMaxHealth());
        Character attacker = run.Spawn(((Component)run.p).transform.position + run.fwd * 2f, 3000f, true);
        WatchCues(new[] { ForgeMasterFx.Cue.GuardForm, ForgeMasterFx.Cue.GuardCatch });
        // Holding block forms the guard; every alive slot must satisfy guard.Circles at the
        // forge.guard-radius.
        yield return run.HoldBlock(ArenaFlat);
        guard.r = Tunables.Of("forge.guard-radius");
        bool circling = ForgeHost.Slots.Where(s => s.Alive).All(guard.Circles);
        run.Check((ForgeHost.GuardOn && ForgeHost.GuardCount == ForgeHost.AliveCount) & circling,
            $"Weapon Bulwark: blocking, {ForgeHost.GuardCount} of {ForgeHost.AliveCount} weapons circle the smith at {guard.r:0.#} m ({circling})");
        yield return run.Capture("bulwark", ((Character)run.p).GetCenterPoint(), 3.4f, false, 0.05f);
        ((Character)run.p).m_blocking = true;
        float capacity = ForgeHost.Slots.Where(s => s.Alive).Sum(s => ForgeHost.Holds(s));
        // Alive weapons are refilled here so the durability sum and wear measured below start from
        // full.
        foreach (ForgeHost.Slot slot in ForgeHost.Slots)
            if (slot.Alive)
                slot.Item.m_durability = slot.Item.GetMaxDurability();
        float circleDurability = ForgeHost.Slots.Where(s => s.Alive).Sum(s => s.Item.m_durability);
        float smithHealth = ((Character)run.p).GetHealth();
        float intercepted = ForgeHost.Intercepted;
        HitData slash = new HitData();
        slash.m_damage.m_slash = 120f;
        slash.m_point = ((Character)run.p).GetCenterPoint();
        slash.SetAttacker(attacker);
        slash.m_hitType = HitData.HitType.EnemyHit;
        // Not blockable and not dodgeable, so only the circle can take part of the hit.
        slash.m_blockable = false;
        slash.m_dodgeable = false;
        ((Character)run.p).Damage(slash);
        yield return run.HoldBlock(0.3f);
        float caught = ForgeHost.Intercepted - intercepted;
        float taken = smithHealth - ((Character)run.p).GetHealth();
        // The share the circle caught. With a forge.guard-share of 0.5, a 120 slash splits into 60
        // caught and 60 taken. The Max keeps the divisor from zero, and the catch may not exceed
        // the summed Holds capacity.
        float share = caught / Mathf.Max(0.01f, caught + taken);
        run.Check(caught > 0f && Mathf.Abs(share - Tunables.Of("forge.guard-share")) < 0.03f && caught <= capacity + 0.01f,
            $"Weapon Bulwark: of a 120 slash hit the circle took {caught:0.#}, the smith {taken:0.#} - share {share:P0} (expected {Tunables.Of("forge.guard-share"):P0}, at most capacity {capacity:0})");
        float circleWorn = circleDurability - ForgeHost.Slots.Where(s => s.Alive).Sum(s => s.Item.m_durability);
        // Each point caught must wear forge.drain-per-blocked durability, summed over the alive
        // weapons.
        float expectedWorn = caught * Tunables.Of("forge.drain-per-blocked");
        run.Check(Mathf.Abs(circleWorn - expectedWorn) < 0.05f,
            $"Weapon Bulwark: the {caught:0.#} taken wore the items {circleWorn:0.##} durability in all (expected {expectedWorn:0.##} = x{Tunables.Of("forge.drain-per-blocked"):0.##})");
        run.CuesSeen("Weapon Bulwark", new[] { ForgeMasterFx.Cue.GuardForm, ForgeMasterFx.Cue.GuardCatch });
        // Every alive weapon is cut to 2 durability, so a 400 slash overloads the circle; the
        // catch must stay within the capacity read after the cut.
        foreach (ForgeHost.Slot slot in ForgeHost.Slots)
            if (slot.Alive)
                slot.Item.m_durability = 2f;
        yield return run.HoldBlock(0.4f);
        capacity = ForgeHost.Slots.Where(s => s.Alive).Sum(s => ForgeHost.Holds(s));
        intercepted = ForgeHost.Intercepted;
        HitData heavy = new HitData();
        heavy.m_damage.m_slash = 400f;
        heavy.m_point = ((Character)run.p).GetCenterPoint();
        heavy.SetAttacker(attacker);
        heavy.m_hitType = HitData.HitType.EnemyHit;
        heavy.m_blockable = false;
        heavy.m_dodgeable = false;
        ((Character)run.p).Damage(heavy);
        yield return run.HoldBlock(0.5f);
        caught = ForgeHost.Intercepted - intercepted;
        run.Check(caught <= capacity + 0.05f && caught > 0f,
            $"Weapon Bulwark: overloaded, took {caught:0.#} of capacity {capacity:0.#}; weapons left alive {ForgeHost.AliveCount} (zero-durability ones break and leave)");
        // Refills every item and clears ReviveAt, so all four weapons come back for the scaling
        // check.
        foreach (ForgeHost.Slot slot in ForgeHost.Slots)
            if (slot.Item != null)
                slot.Item.m_durability = slot.Item.GetMaxDurability();
        foreach (ForgeHost.Slot slot in ForgeHost.Slots)
            slot.ReviveAt = 0f;
        yield return WaitAlive(4, 6f);
        yield return W(0.4f);
        List<ForgeHost.Slot> circle = ForgeHost.Slots.Where(s => s.Alive).ToList();
        float capacityBefore = circle.Sum(s => ForgeHost.Holds(s));
        // Per weapon, the +50% joins that item's own durability increase in one sum, the same rule
        // as the living weapon's max durability, so the expected capacity is each Holds value
        // scaled by (1 + own + 0.5) / (1 + own).
        float capacityExpected = circle.Sum(s => ForgeHost.Holds(s) * (1f + DurabilityIncrease(s.Item) + 0.5f) / Mathf.Max(0.1f, 1f + DurabilityIncrease(s.Item)));
        Rows(new Mod(Stat.ForgeHost, 1f, false), new Mod(Stat.ForgeGuard, 1f, false), new Mod(Stat.MaxHealthFlat, 3000f, false) { Form = Form.Flat }, minionLife);
        yield return W(1.5f);
        float capacityAfter = circle.Sum(s => ForgeHost.Holds(s));
        run.Check(capacityBefore > 0f && Mathf.Abs(capacityAfter - capacityExpected) < 1f && capacityAfter > capacityBefore,
            $"Weapon Bulwark scaling: +50% minion life, capacity {capacityBefore:0} -> {capacityAfter:0} (expected {capacityExpected:0}: each weapon's durability +50% in one sum with its own)");
        // Releases the block input and the forced flag, then turns god mode back on before the
        // attacker is removed.
        RcBtn("Block", false);
        ((Character)run.p).m_blocking = false;
        run.p.SetGodMode(true);
        Despawn(attacker);

        // Call of the Anvil: the strike damage with the rally row alone is the baseline for the
        // +50% minion damage comparison.
        var rally = new RallyScene();
        rally.Owner = run;
        Clear(run.p);
        run.ClearForge();
        Rows();
        yield return W(0.3f);
        rally.arms = run.GiveArms();
        Rows(new Mod(Stat.ForgeHost, 1f, false), new Mod(Stat.ForgeRally, 1f, false));
        yield return WaitAlive(4, 6f);
        rally.sl = ForgeHost.Slots[0];
        yield return rally.Strike(true, "rally");
        float strike = ForgeHost.LastStrikeDamage;
        ((Humanoid)run.p).UnequipItem(rally.arms[0], true);
        yield return WaitAlive(4, 4f);
        yield return rally.Strike(false, null);
        Rows(new Mod(Stat.ForgeHost, 1f, false), new Mod(Stat.ForgeRally, 1f, false), new Mod(Stat.DamagePct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Minion } });
        ((Humanoid)run.p).UnequipItem(rally.arms[0], true);
        yield return W(1.4f);
        yield return WaitAlive(4, 4f);
        // Sets ForgeHost's private static rallyReady field to 0 through Harmony's Traverse, before
        // the stronger strike is made.
        Traverse.Create(typeof(ForgeHost)).Field("rallyReady").SetValue(0f);
        yield return rally.Strike(true, null);
        float strongerStrike = ForgeHost.LastStrikeDamage;
        // The stronger strike must be 1.5 times the first within 0.03; a first strike of 0 fails.
        run.Check(strike > 0f && Mathf.Abs(strongerStrike / strike - 1.5f) < 0.03f,
            $"Call of the Anvil scaling: +50% minion damage, strike {strike:0.#} -> {strongerStrike:0.#} (expected x1.5)");
        Clear(run.p);
        run.ClearForge();
        Rows();
        yield return W(0.3f);

        // Steel's Strength: a raw iron sword at 50% and the worn helmet; the helmet may be null if
        // none is worn.
        ItemDrop.ItemData sword = GiveRaw(run.p, "SwordIron");
        ItemDrop.ItemData helmet = ((Humanoid)run.p).m_helmetItem;
        float swordMax = sword.GetMaxDurability();
        sword.m_durability = swordMax * 0.5f;
        // The item's own increase, from affixes and maker's durability, is what the +30% joins in
        // one sum.
        float swordIncrease = DurabilityAffixes.Increased(sword) + Crafting.MakersDurability(sword);
        int tempered = ForgeMaster.TemperShown;
        WatchCues(new[] { ForgeMasterFx.Cue.Temper });
        Rows(new Mod(Stat.DurabilityPct, 0.3f, false) { Form = Form.Inc });
        yield return W(0.4f);
        float swordRaised = sword.GetMaxDurability();
        // With own 0.2 and max 240: 240 × 1.5 / 1.2 = 300. The share must stay at 50%.
        float swordExpected = swordMax * (1f + swordIncrease + 0.3f) / (1f + swordIncrease);
        run.Check(Mathf.Abs(swordRaised - swordExpected) < 0.5f && Mathf.Abs(sword.m_durability / swordRaised - 0.5f) < 0.005f,
            $"Steel's Strength: +30% item durability, sword max {swordMax:0} -> {swordRaised:0} (expected {swordExpected:0}, one sum with its {swordIncrease:P0}), share left {sword.m_durability / swordRaised:P1} (kept 50%)");
        // TemperShown counts how often the forge rang; it must rise once the durability rows grow.
        run.Check(ForgeMaster.TemperShown > tempered, "Steel's Strength: the forge rang when the durability rows grew");
        run.CuesSeen("Steel's Strength", new[] { ForgeMasterFx.Cue.Temper });
        // Removing the sword and calling ForgetOwned must return it to its base max, still at a
        // 50% share.
        run.inv.RemoveItem(sword);
        ForgeMaster.ForgetOwned();
        float swordOut = sword.GetMaxDurability();
        run.Check(Mathf.Abs(swordOut - swordMax) < 0.5f && Mathf.Abs(sword.m_durability / swordOut - 0.5f) < 0.005f,
            $"Steel's Strength: out of the inventory the sword is {swordOut:0} again (expected {swordMax:0}), share {sword.m_durability / swordOut:P1}");
        Rows();
        yield return W(0.3f);
        sword = GiveRaw(run.p, "SwordIron");
        // ForgetOwned runs before the readings so the new sword's base max is taken without the
        // earlier sword's effect.
        ForgeMaster.ForgetOwned();
        float swordBase = sword.GetMaxDurability();
        float helmetBase = helmet != null ? helmet.GetMaxDurability() : 0f;
        float swordOwn = DurabilityAffixes.Increased(sword) + Crafting.MakersDurability(sword);
        float helmetOwn = helmet != null ? DurabilityAffixes.Increased(helmet) + Crafting.MakersDurability(helmet) : 0f;
        // Weapon-scoped durability must raise the sword only, and armour-scoped durability the
        // helmet only. Without a helmet the armour check fails.
        Rows(new Mod(Stat.DurabilityPct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.ItemWeapon } });
        yield return W(0.3f);
        float swordWeapon = sword.GetMaxDurability();
        float helmetWeapon = helmet != null ? helmet.GetMaxDurability() : 0f;
        float swordWeaponExpected = swordBase * (1f + swordOwn + 0.5f) / (1f + swordOwn);
        run.Check(Mathf.Abs(swordWeapon - swordWeaponExpected) < 0.5f && Mathf.Abs(helmetWeapon - helmetBase) < 0.5f,
            $"Steel's Strength: +50% weapon durability raises the sword {swordBase:0} -> {swordWeapon:0} (expected {swordWeaponExpected:0}), not the helmet {helmetBase:0} -> {helmetWeapon:0}");
        Rows(new Mod(Stat.DurabilityPct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.ItemArmour } });
        yield return W(0.3f);
        float helmetExpected = helmetBase * (1f + helmetOwn + 0.5f) / (1f + helmetOwn);
        run.Check(Mathf.Abs(sword.GetMaxDurability() - swordBase) < 0.5f && helmet != null && Mathf.Abs(helmet.GetMaxDurability() - helmetExpected) < 0.5f,
            $"Steel's Strength: +50% armour durability raises the helmet {helmetBase:0} -> {helmet?.GetMaxDurability():0} (expected {helmetExpected:0}, one sum with its {helmetOwn:P0}), not the sword {swordBase:0} -> {sword.GetMaxDurability():0}");
        Rows(new Mod(Stat.ForgeHost, 1f, false), new Mod(Stat.DurabilityPct, 0.3f, false) { Form = Form.Inc });
        // GiveTo places the iron sword in slot 0 under the host row and +30%. The copy held by the
        // Blade must report the same max durability as the item.
        ItemDrop.ItemData livingSword = run.GiveTo("SwordIron", 0);
        yield return WaitAlive(1, 6f);
        ItemDrop.ItemData copy = (ForgeHost.Slots[0].Blade as Humanoid)?.GetCurrentWeapon();
        run.Check(copy != null && Mathf.Abs(copy.GetMaxDurability() - livingSword.GetMaxDurability()) < 0.5f,
            $"Steel's Strength: the living sword's copy {copy?.GetMaxDurability():0} = the item {livingSword.GetMaxDurability():0}");
        Clear(run.p);
        run.ClearForge();
        Rows();
        yield return W(0.3f);

        // Edge of Ages: the plain damage and slash share are read before the quench row.
        ItemDrop.ItemData quenched = GiveRaw(run.p, "SwordIron");
        yield return Wield(run.p, quenched, 4f);
        HitData.DamageTypes plainDamage = quenched.GetDamage();
        float baseDamage = plainDamage.GetTotalDamage();
        float slashShare = plainDamage.m_slash / Mathf.Max(0.01f, baseDamage);
        Rows(new Mod(Stat.ForgeQuench, 1f, false));
        yield return W(0.3f);
        HitData.DamageTypes quenchDamage = quenched.GetDamage();
        // Added base damage is the current durability times forge.quench-per-100 over 100, then
        // times the item's local factor. With 200 durability, 5 per 100 and a local factor of 1.2,
        // that is 12. The slash share must not change, so the bonus is split like the base damage.
        float added = quenched.m_durability * Tunables.Of("forge.quench-per-100") * 0.01f;
        float local = ItemAffixesFactor(quenched);
        run.Check(Mathf.Abs(quenchDamage.GetTotalDamage() - baseDamage - added * local) < 0.6f && Mathf.Abs(quenchDamage.m_slash / quenchDamage.GetTotalDamage() - slashShare) < 0.01f,
            $"Edge of Ages: sword damage {baseDamage:0.#} -> {quenchDamage.GetTotalDamage():0.#} (expected +{added * local:0.#} = current durability {quenched.m_durability:0} x {Tunables.Of("forge.quench-per-100")} / 100 x its local {local:0.##}), slash share {slashShare:P0} -> {quenchDamage.m_slash / quenchDamage.GetTotalDamage():P0}");
        // +50% item durability keeps the 50% share, so current durability rises with the max and
        // the added damage must grow.
        Rows(new Mod(Stat.ForgeQuench, 1f, false), itemDurability);
        yield return W(0.3f);
        float addedNow = quenched.GetDamage().GetTotalDamage() - baseDamage;
        float quenchedMax = quenched.GetMaxDurability();
        run.Check(Mathf.Abs(addedNow - quenched.m_durability * Tunables.Of("forge.quench-per-100") * 0.01f * local) < 0.6f && addedNow > added * local,
            $"Edge of Ages scaling: +50% item durability, added base {added * local:0.#} -> {addedNow:0.#} (max durability {quenchedMax:0})");
        Character dummy = run.Spawn(((Component)run.p).transform.position + run.fwd * 1.5f, 3000f, true);
        WatchCues(new[] { ForgeMasterFx.Cue.Quench });
        List<string> seen;
        // Up to three swings, stopping once the Quench cue has been seen; the capture happens only
        // on the first swing.
        for (int tries = 0; tries < 3 && !(ForgeMasterFx.Seen.TryGetValue(ForgeMasterFx.Cue.Quench, out seen) && seen.Count != 0); tries++)
        {
            yield return Go(run.p, dummy, false, 4f, true);
            yield return W(0.18f);
            if (tries == 0 && dummy != null)
                yield return run.Capture("quench", dummy.GetCenterPoint(), 2.8f, false, LumClipMax);
            yield return Done(run.p, 4f);
        }
        run.CuesSeen("Edge of Ages", new[] { ForgeMasterFx.Cue.Quench });
        ((Humanoid)run.p).UnequipItem(quenched, true);
        // Removing the sword and calling ForgetOwned must bring its damage back to baseDamage
        // within 0.6.
        run.inv.RemoveItem(quenched);
        ForgeMaster.ForgetOwned();
        run.Check(Mathf.Abs(quenched.GetDamage().GetTotalDamage() - baseDamage) < 0.6f,
            $"Edge of Ages: out of the inventory the sword is back to {quenched.GetDamage().GetTotalDamage():0.#} (expected {baseDamage:0.#})");
        Despawn(dummy);
        Clear(run.p);
        run.ClearForge();
        Rows();
        yield return W(0.3f);

        // Maker's Mark needs worn chest armour; without it the scene records a failed check and
        // moves on.
        ItemDrop.ItemData chest = ((Humanoid)run.p).m_chestItem;
        if (chest == null)
        {
            run.Check(false, "Maker's Mark: no chest armour worn");
        }
        else
        {
            // Defences and base armour are read before the masterwork row, as the baseline.
            DefenceValues before = EquipmentDefences.Local(chest, Progress.Current?.Stats);
            float chestBase = EquipmentDefences.OriginalArmour(chest, chest.m_quality, -1f);
            WatchCues(new[] { ForgeMasterFx.Cue.Mark });
            Rows(new Mod(Stat.ForgeMasterwork, 1f, false));
            yield return W(0.3f);
            ((Humanoid)run.p).UnequipItem(chest, true);
            yield return W(0.1f);
            ((Humanoid)run.p).EquipItem(chest, true);
            yield return W(0.05f);
            yield return run.Capture("mark", ((Character)run.p).GetCenterPoint(), 2.6f, false, 0.03f);
            // The increase is forge.masterwork-per-100 times max durability over 100, capped at
            // forge.masterwork-cap. With 0.05, max 400 and a cap of 0.25, it is 0.2, so base
            // armour must rise ×1.2.
            float markIncrease = Mathf.Min(Tunables.Of("forge.masterwork-cap"), Tunables.Of("forge.masterwork-per-100") * chest.GetMaxDurability() / 100f);
            float chestMarked = EquipmentDefences.OriginalArmour(chest, chest.m_quality, -1f);
            DefenceValues after = EquipmentDefences.Local(chest, Progress.Current?.Stats);
            float totalBefore = before.Armour + before.Evasion + before.RuneShield;
            float totalAfter = after.Armour + after.Evasion + after.RuneShield;
            run.Check(Mathf.Abs(chestMarked / Mathf.Max(0.01f, chestBase) - (1f + markIncrease)) < 0.01f && totalAfter > totalBefore,
                $"Maker's Mark: chest base {chestBase:0.#} -> {chestMarked:0.#} (expected x{1f + markIncrease:0.###} from max durability {chest.GetMaxDurability():0}); armour/evasion/shield {before.Armour:0.#}/{before.Evasion:0.#}/{before.RuneShield:0.#} -> {after.Armour:0.#}/{after.Evasion:0.#}/{after.RuneShield:0.#}");
            run.CuesSeen("Maker's Mark", new[] { ForgeMasterFx.Cue.Mark });
            Rows(new Mod(Stat.ForgeMasterwork, 1f, false), itemDurability);
            yield return W(0.3f);
            float markRaised = ForgeMaster.MarkIncrease(chest);
            // More durability must raise the increase, unless the earlier increase already sat at
            // the cap.
            run.Check(markRaised > markIncrease || Mathf.Approximately(markIncrease, Tunables.Of("forge.masterwork-cap")),
                $"Maker's Mark scaling: +50% item durability, increase {markIncrease:P1} -> {markRaised:P1} (cap {Tunables.Of("forge.masterwork-cap"):P0})");
            // A chest piece only in the bag, not worn, must get no increase.
            ItemDrop.ItemData bagged = GiveRaw(run.p, "ArmorIronChest");
            run.Check(ForgeMaster.MarkIncrease(bagged) == 0f, "Maker's Mark: a piece in the bag (not worn) gets nothing");
        }
        Clear(run.p);
        run.ClearForge();
        Rows();
        yield return W(0.3f);

        chest = ((Humanoid)run.p).m_chestItem;
        ItemDrop.ItemData[] mendArms = run.GiveArms();
        if (chest != null)
        {
            // Eternal Forge with the host row, so both worn armour and a living weapon are mended.
            Rows(new Mod(Stat.ForgeMend, 1f, false), new Mod(Stat.ForgeHost, 1f, false));
            yield return WaitAlive(4, 6f);
            float chestMax = chest.GetMaxDurability();
            chest.m_durability = chestMax * 0.4f;
            ForgeHost.Slot first = ForgeHost.Slots[0];
            first.Item.m_durability = first.Item.GetMaxDurability() * 0.4f;
            yield return W(0.3f);
            float bladeHealth = first.Alive ? first.Blade.GetHealth() : 0f;
            WatchCues(new[] { ForgeMasterFx.Cue.Mend });
            float chestBefore = chest.m_durability;
            float mendFrom = Time.time;
            // A 3 s window. Expected gain is max × rate × elapsed: with max 400, 1% per second and
            // 3 s, that is 12. The tolerance is 60% of one full second's gain.
            yield return W(3f);
            float rate = ForgeMaster.MendRate(Progress.Current?.Stats);
            float gained = chest.m_durability - chestBefore;
            float expectedGain = chestMax * rate * (Time.time - mendFrom);
            run.Check(gained > 0f && Mathf.Abs(gained - expectedGain) < chestMax * rate * 0.6f,
                $"Eternal Forge: chest {chestBefore:0.#} -> {chest.m_durability:0.#} in {Time.time - mendFrom:0.#} s (expected about +{expectedGain:0.#} at {rate:P1}/s)");
            // The Blade's health must rise by more than 0.5 as its item is mended.
            run.Check(first.Alive && first.Blade.GetHealth() > bladeHealth + 0.5f,
                $"Eternal Forge: the living sword's health follows its repair {bladeHealth:0.#} -> {(first.Alive ? first.Blade.GetHealth() : 0f):0.#}");
            if (first.Alive)
                yield return run.Capture("mend", first.Blade.GetCenterPoint(), 3f, false, 0.05f);
            run.CuesSeen("Eternal Forge", new[] { ForgeMasterFx.Cue.Mend });
            WatchCues(new[] { ForgeMasterFx.Cue.MendDone });
            // Just under full, so the next mend completes the chest and the MendDone cue is sent.
            chest.m_durability = chest.GetMaxDurability() - 0.05f;
            yield return W(ArenaFlat);
            run.CuesSeen("Eternal Forge (whole again)", new[] { ForgeMasterFx.Cue.MendDone });
            float rateBefore = rate;
            float workSpeed = Progress.Current?.Stats?.Get(Stat.WorkSpeedPct, Subjects.Of(Subject.Repair).Slotted()) ?? 0f;
            Rows(new Mod(Stat.ForgeMend, 1f, false), new Mod(Stat.WorkSpeedPct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Repair } });
            yield return W(0.3f);
            float rateAfter = ForgeMaster.MendRate(Progress.Current?.Stats);
            // +50% repair work speed joins the existing work speed in one sum. From 0.2 the rate
            // grows by 1.7 / 1.2 ≈ 1.417.
            float rateFactor = (1f + workSpeed + 0.5f) / Mathf.Max(0.01f, 1f + workSpeed);
            run.Check(Mathf.Abs(rateAfter / rateBefore - rateFactor) < 0.01f,
                $"Eternal Forge scaling: +50% work speed for repairing, rate {rateBefore:P2} -> {rateAfter:P2}/s (expected x{rateFactor:0.###}, one sum with its {workSpeed:P0})");
            Rows(new Mod(Stat.ForgeMend, 1f, false), new Mod(Stat.ForgeHost, 1f, false));
            yield return WaitAlive(4, 6f);
            ForgeHost.Slot axeSlot = ForgeHost.Slots[1];
            int broken = ForgeHost.Broke;
            // Only a living axe can be broken here; otherwise the log says so, and the check below
            // fails on its state.
            if (axeSlot.Alive)
                mendArms[1].m_durability = 0f;
            else
                Line("  ! Eternal Forge: the axe did not come alive to be broken (state " + axeSlot.Now + ")");
            // Waits up to 2 s for the slot to reach Broken before measuring, so only mending in
            // the broken slot counts.
            for (float waited = 0f; waited < 2f && axeSlot.Now != ForgeHost.State.Broken; waited += 0.05f)
                yield return W(0.05f);
            float axeBefore = mendArms[1].m_durability;
            float axeFrom = Time.time;
            yield return W(1.5f);
            float axeGained = mendArms[1].m_durability - axeBefore;
            float axeExpected = mendArms[1].GetMaxDurability() * ForgeMaster.MendRate(Progress.Current?.Stats) * (Time.time - axeFrom);
            // The tolerance is 0.6% of max durability, an absolute margin rather than a share of
            // the expected gain.
            run.Check(ForgeHost.Broke > broken && ForgeHost.Slots[1].Now == ForgeHost.State.Broken && axeGained > 0f && Mathf.Abs(axeGained - axeExpected) < mendArms[1].GetMaxDurability() * 0.01f * 0.6f,
                $"Eternal Forge: the axe broke ({ForgeHost.Broke - broken}, state {ForgeHost.Slots[1].Now}) and mends in its slot {axeBefore:0.##} -> {mendArms[1].m_durability:0.##} in {Time.time - axeFrom:0.#} s (expected about +{axeExpected:0.#})");
        }

        var temper = new InheritScene();
        temper.Owner = run;
        Clear(run.p);
        run.ClearForge();
        Rows();
        yield return W(0.3f);
        string fireName = null;
        string anyFire = null;
        // Shared Temper: looks for a weapon with fire damage that ForgeHost accepts. The first
        // such prefab is kept as a fallback, and the search stops at one whose only elemental part
        // is fire.
        foreach (GameObject prefab in ObjectDB.instance.m_items)
        {
            ItemDrop.ItemData item = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
            if (item?.m_shared == null)
                continue;
            HitData.DamageTypes damages = item.m_shared.m_damages;
            if (damages.m_fire <= 0f)
                continue;
            // A clone with its drop prefab set is what Eligible is given, so the ObjectDB item
            // itself is left unchanged.
            ItemDrop.ItemData probe = item.Clone();
            probe.m_dropPrefab = prefab;
            if (!ForgeHost.Eligible(probe))
                continue;
            if (anyFire == null)
                anyFire = prefab.name;
            if (damages.m_frost <= 0f && damages.m_lightning <= 0f && damages.m_spirit <= 0f && damages.m_poison <= 0f)
            {
                fireName = prefab.name;
                break;
            }
        }
        fireName = fireName ?? anyFire;
        Line("  Shared Temper: fire weapon " + (fireName ?? "none found"));
        // The fire weapon goes in slot 0 and an iron sword in slot 1; with no fire weapon found,
        // only the iron sword is given.
        ItemDrop.ItemData fireWeapon = fireName != null ? run.GiveTo(fireName, 0) : null;
        run.GiveTo("SwordIron", 1);
        Mod fire = new Mod(Stat.DamagePct, 1f, false) { Form = Form.Inc, Overs = new[] { Subject.Fire } };
        Mod physical = new Mod(Stat.DamagePct, 1f, false) { Form = Form.Inc, Overs = new[] { Subject.Physical } };
        Mod inheritRow = new Mod(Stat.ForgeInherit, 1f, false);
        Rows(new Mod(Stat.ForgeHost, 1f, false), inheritRow, fire);
        yield return WaitAlive(2, 6f);
        yield return W(ArenaFlat);
        float inherit = Tunables.Of("forge.inherit");
        // A 50000-health foe 14 m ahead, out of the smith's reach.
        temper.foe = run.Spawn(((Component)run.p).transform.position + run.fwd * 14f, 50000f, true);
        WatchCues(new[] { ForgeMasterFx.Cue.Inherit });
        (float, float) fireRatios = temper.Ratios(0);
        (float, float) ironRatios = temper.Ratios(1);
        run.CuesSeen("Shared Temper", new[] { ForgeMasterFx.Cue.Inherit });
        // Ratios returns the physical part first and the fire part second, per the messages. With
        // forge.inherit 0.5, +100% fire must scale the fire part ×1.5. With no fire weapon this
        // check passes.
        run.Check(fireWeapon == null || Mathf.Abs(fireRatios.Item2 - (1f + inherit)) < LumClipMax,
            $"Shared Temper: +100% fire damage on the smith - the {fireName}'s fire part x{fireRatios.Item2:0.##} (expected x{1f + inherit:0.##}), its physical part x{fireRatios.Item1:0.##} (expected x1)");
        // A fire row must leave a weapon with no fire base unchanged.
        run.Check(Mathf.Abs(ironRatios.Item1 - 1f) < 0.01f,
            $"Shared Temper: the same fire row leaves the iron sword's physical blow x{ironRatios.Item1:0.##} (expected x1: no fire base, no fire increase)");
        Rows(new Mod(Stat.ForgeHost, 1f, false), inheritRow, physical);
        yield return W(0.4f);
        ironRatios = temper.Ratios(1);
        run.Check(Mathf.Abs(ironRatios.Item1 - (1f + inherit)) < LumClipMax,
            $"Shared Temper: +100% physical damage on the smith - the iron sword's blow x{ironRatios.Item1:0.##} (expected x{1f + inherit:0.##})");
        Rows(new Mod(Stat.ForgeHost, 1f, false), inheritRow, new Mod(Stat.AttackSpeedPct, 0.4f, false) { Form = Form.Inc });
        yield return W(1.3f);
        float inheritedSpeed = CreatureBonuses.MinionAttackSpeed(ForgeHost.Slots[1].Blade);
        // +40% attack speed on the smith passes 0.4 × forge.inherit to the weapon: with 0.5, +0.2.
        run.Check(Mathf.Abs(inheritedSpeed - 0.4f * inherit) < 0.01f,
            $"Shared Temper: +40% attack speed on the smith, living weapon attack speed {inheritedSpeed:+0.##;-0.##} (expected +{0.4f * inherit:0.##})");
        if (fireWeapon != null)
        {
            run.inv.RemoveItem(fireWeapon);
            yield return W(0.4f);
        }
        Despawn(temper.foe);
        // A fresh foe 1.5 m ahead for the smith's own blows, three with only the host row and
        // three with the inherit row added.
        temper.foe = run.Spawn(((Component)run.p).transform.position + run.fwd * 1.5f, 50000f, true);
        ItemDrop.ItemData temperSword = GiveRaw(run.p, "SwordBronze");
        yield return Wield(run.p, temperSword, 4f);
        float[] plainBlows = new float[3];
        float[] sharedBlows = new float[3];
        Rows(new Mod(Stat.ForgeHost, 1f, false));
        yield return W(0.4f);
        yield return temper.Blows(plainBlows);
        Rows(new Mod(Stat.ForgeHost, 1f, false), inheritRow);
        yield return W(0.4f);
        yield return temper.Blows(sharedBlows);
        if (temper.foe != null)
            yield return run.Capture("inherit", temper.foe.GetCenterPoint(), 3.6f, false, 0.09f);
        float plainMean = Mean(plainBlows);
        float sharedMean = Mean(sharedBlows);
        // If either mean is 0 the factor becomes -1, so the check fails rather than dividing by
        // zero.
        float selfFactor = plainMean > 0f && sharedMean > 0f ? sharedMean / plainMean : -1f;
        run.Check(Mathf.Abs(selfFactor - Tunables.Of("forge.self-damage")) < LumClipMax,
            $"Shared Temper: the smith's own blow {plainMean:0.#} -> {sharedMean:0.#} (x{selfFactor:0.###}, expected x{Tunables.Of("forge.self-damage")}; landed {plainBlows.Count(x => x > 0f)}/3 and {sharedBlows.Count(x => x > 0f)}/3, swing {Started()})");
        Despawn(temper.foe);
        Clear(run.p);
        run.ClearForge();
        Rows();
        yield return W(0.3f);

        run.GiveArms();
        Mod kinship = new Mod(Stat.ForgeKinship, 1f, false);
        // One with the Steel: 100% chain chance and 100% crit chance, so each remade crit can set
        // off Chain Lightning.
        Rows(new Mod(Stat.ForgeHost, 1f, false), kinship, new Mod(Stat.EikthyrChainChance, 1f, false) { Form = Form.Flat }, new Mod(Stat.CritChance, 1f, false) { Form = Form.Flat });
        yield return WaitAlive(4, 6f);
        yield return W(ArenaFlat);
        float kinshipSpeed = CreatureBonuses.MinionAttackSpeed(ForgeHost.Slots[0].Blade);
        // The weapon speed increase plus 1 must equal forge.kinship-speed.
        run.Check(Mathf.Abs(1f + kinshipSpeed - Tunables.Of("forge.kinship-speed")) < 0.01f,
            $"One with the Steel: living weapon speed x{1f + kinshipSpeed:0.##} (expected x{Tunables.Of("forge.kinship-speed")})");
        Character greyling = run.Spawn(((Component)run.p).transform.position + run.fwd * 3.2f, 50000f, true);
        Character second = run.Spawn(((Component)run.p).transform.position + run.fwd * 4.5f + Rt(run.p) * 1.5f, 50000f, true);
        WatchCues(new[] { ForgeMasterFx.Cue.Kinship });
        int casts = ChainLightning.Casts;
        int routed = ForgeHost.Routed;
        int bladeBlows = ForgeHost.BladeBlows;
        int reRouted = ForgeHost.ReRouted;
        float greylingHealth = greyling != null ? greyling.GetHealth() : 0f;
        // Waits up to 10 s for three remade blows.
        for (float waited = 0f; waited < 10f && ForgeHost.Routed - routed < 3; waited += 0.2f)
            yield return W(0.2f);
        yield return W(0.1f);
        if (greyling != null)
            yield return run.Capture("kinship", greyling.GetCenterPoint(), 4.2f, false, LumClipMax);
        int remadeCount = ForgeHost.Routed - routed;
        int blowCount = ForgeHost.BladeBlows - bladeBlows;
        int castCount = ChainLightning.Casts - casts;
        // Each weapon blow must be remade exactly once: the remade count equals the blow count and
        // ReRouted does not move.
        run.Check(remadeCount > 0 && remadeCount == blowCount && ForgeHost.ReRouted == reRouted,
            $"One with the Steel: {blowCount} weapon blows remade as the smith's hits {remadeCount} times, none twice (re-routed {ForgeHost.ReRouted - reRouted})");
        run.CuesSeen("One with the Steel", new[] { ForgeMasterFx.Cue.Kinship });
        // At least one cast per remade blow and no more than four per blow.
        run.Check(castCount >= remadeCount && !(castCount > remadeCount * 4),
            $"One with the Steel: the smith's Chain Lightning fired on the weapons' crits {castCount} time(s) for {remadeCount} blow(s)");
        run.Check(greyling != null && greyling.GetHealth() < greylingHealth,
            $"One with the Steel: the Greyling took the remade blows {greylingHealth:0} -> {(greyling != null ? greyling.GetHealth() : 0f):0}");
        if (greyling != null)
        {
            int routedNow = ForgeHost.Routed;
            // Waits for the next remade blow, up to 6 s, then compares its base with a full Remake
            // of the same slot against the same foe.
            for (float waited = 0f; waited < 6f && ForgeHost.Routed == routedNow; waited += 0.1f)
                yield return W(0.1f);
            float remadeBase = ForgeHost.LastRoutedBase;
            int slotIndex = ForgeHost.LastRoutedSlot;
            // The range check keeps a missing slot index, such as -1, from indexing past the
            // array.
            ForgeHost.Slot routedSlot = slotIndex >= 0 && slotIndex < ForgeHost.Slots.Length ? ForgeHost.Slots[slotIndex] : null;
            float fullBlow = routedSlot == null || !routedSlot.Alive
                ? 0f
                : ForgeHost.Remake(run.p, routedSlot, greyling, greyling.GetCenterPoint(), run.fwd)?.GetTotalDamage() ?? 0f;
            Line($"    remade blow of slot {slotIndex} ({routedSlot?.Item?.m_shared?.m_name})");
            // The remade base must be forge.kinship-damage times the full blow within 0.03; a full
            // blow of 0 fails.
            run.Check(fullBlow > 0f && Mathf.Abs(remadeBase / fullBlow - Tunables.Of("forge.kinship-damage")) < 0.03f,
                $"One with the Steel: a remade blow {remadeBase:0.#} against the same blow at full {fullBlow:0.#} (x{remadeBase / Mathf.Max(0.01f, fullBlow):0.##}, expected x{Tunables.Of("forge.kinship-damage")})");
        }
        Despawn(greyling);
        Despawn(second);
        // Cleanup in a fixed order: saved camera and HUD state, the skill roll, block input, rows,
        // then ForgeHost.ResetForTests, with up to 2 s for the weapons to leave.
        run.Restore();
        UnpinSkillRoll();
        RcBtn("Block", false);
        ((Character)run.p).m_blocking = false;
        Rows();
        yield return W(0.3f);
        ForgeHost.ResetForTests();
        for (float waited = 0f; waited < 2f && ForgeHost.AliveCount > 0; waited += 0.1f)
            yield return W(0.1f);
        yield return Done(run.p, 4f);
        Clear(run.p);
        ForgeMaster.ForgetOwned();
        // The gate and the player's own subclass go back only after every scene, followed by
        // RecomputeStats.
        Link.Allow(gate, gateWas);
        if (ownClass != null)
        {
            run.p.m_customData["pt.sub.active"] = ownClass;
            Progress.Current?.RecomputeStats();
        }
        // The final check confirms no living weapons, no weapon acting for the hand, no guard, and
        // no attack or block left running.
        run.Check(ForgeHost.AliveCount == 0 && ForgeHost.Acting == null && !ForgeHost.GuardOn && !((Character)run.p).InAttack() && !((Character)run.p).IsBlocking(),
            $"cleanup: living weapons {ForgeHost.AliveCount}, hand override {ForgeHost.Acting != null}, guard {ForgeHost.GuardOn}, in attack {((Character)run.p).InAttack()}, blocking {((Character)run.p).IsBlocking()}");
        // Setting null hands back the reserve tunable that was zeroed after the reservation
        // scenes.
        Tunables.TestSet("forge.extra-reserve", null);
        Line("  forgemaster: " + (run.bad == 0 ? "OK" : run.bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
}
