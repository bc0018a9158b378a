/*
 * Three coroutine self-tests run against a live player: one checks the cue shown when a drink is
 * taken, one runs a batch of separate mechanics checks, and one checks the Battle Medic healing
 * alternate. Each starts error capture with ErrStart, passes a local failure count into every Ok
 * call by reference, and ends by resetting with Clear and Rows, then printing that count and
 * ErrStop's result. The methods are iterators, so they must be driven as coroutines. Their W waits
 * let the game apply equipment, effects and physics between steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
/// <summary>
/// Saves the weather, time, camera distance and HUD flag before changing them, and the finally
/// block puts them back even if a step throws.
/// </summary>
public static IEnumerator RunMeadLook(Player p)
{
    ErrStart();
    int bad = 0;

    // Clear weather at midday and iron armour on, so each drink is judged
    //   in the same light; all of it is put back afterwards.
    EnvMan env = EnvMan.instance;
    // When there is no EnvMan these saved values are never written back, because the restore is
    // also skipped when env is null.
    bool savedTimeOfDay = env != null && env.m_debugTimeOfDay;
    float savedTime = env != null ? env.m_debugTime : 0.5f;
    if (env != null)
    {
        env.m_debugTimeOfDay = true;
        env.m_debugTime = 0.5f;
        env.SetForceEnvironment("Clear");
    }
    GameCamera cam = GameCamera.instance;
    float savedDistance = cam != null ? cam.m_distance : 4f;
    bool savedHidden = Hud.instance != null && Hud.instance.m_userHidden;
    foreach (string piece in new[] { "HelmetIron", "ArmorIronChest", "ArmorIronLegs" })
    {
        ItemDrop.ItemData armour = GiveRaw(p, piece);
        if (armour != null) p.EquipItem(armour);
    }
    // Gives the forced environment and equipped armour time to take effect before the first drink.
    yield return W(2f);

    // THE CUE: each potion drunk with no other drink active plays one cue,
    //   shows its own family and leaves no particle bloom on the drinker.
    string[] drinks = new[] { "MeadHealthMinor", "MeadStaminaMinor", "MeadEitrMinor", "MeadFrostResist", "BarleyWine", "MeadPoisonResist", "MeadTasty" };
    // MeadTasty has no entry, so its expected family is null and any family passes.
    Dictionary<string, string> kindOf = new Dictionary<string, string>
    {
        ["MeadHealthMinor"] = "health", ["MeadStaminaMinor"] = "stamina", ["MeadEitrMinor"] = "eitr",
        ["MeadFrostResist"] = "frost",  ["BarleyWine"] = "fire",        ["MeadPoisonResist"] = "poison",
    };
    try
    {
        foreach (string item in drinks)
        {
            SEMan seman = p.GetSEMan();
            // ToList copies the effects so removing them does not change the collection being
            // looped over. Clearing every active drink makes each new drink the only one, as the
            // cue rule requires.
            foreach (StatusEffect e in seman.GetStatusEffects().ToList())
                if (e != null && MeadLook.IsDrink(e)) seman.RemoveStatusEffect(e.NameHash(), true);
            yield return W(0.4f);

            ItemDrop.ItemData drink = GiveRaw(p, item);
            // A missing item is logged and skipped without counting as a failure.
            if (drink == null) { Line("  ! no " + item); continue; }

            // Flattens forward to the ground plane. For forward +Z, turning 145° about Y gives a
            // look direction of about (0.57, 0, -0.82), tilted slightly down, while the body keeps
            // facing +Z, so the close camera can frame the drinker.
            Vector3 away = p.transform.forward; away.y = 0f; away.Normalize();
            Vector3 look = Quaternion.Euler(0f, 145f, 0f) * away;
            look.y = -0.15f;
            p.SetLookDir(look.normalized);
            p.transform.rotation = Quaternion.LookRotation(away);
            if (cam != null) cam.m_distance = 2.8f;
            if (Hud.instance != null) Hud.instance.m_userHidden = true;
            yield return W(0.6f);

            // Snapshots the counters before drinking so the differences checked below come from
            // this one drink only.
            int shown = MeadLook.Shown, played = MeadLook.Played;
            bool drank = p.ConsumeItem(p.GetInventory(), drink, true);
            yield return Shot("meadlook-" + item, 0.3f);

            // The colour appears only in the report and falls back to white for an unknown family.
            Color colour = MeadLook.Colours.TryGetValue(MeadLook.LastFamily, out Color dc) ? dc : Color.white;
            // A bloom is any active drink effect whose start-effect objects hold a ParticleSystem,
            // including inactive children.
            bool bloom = seman.GetStatusEffects().Any(se => se != null && MeadLook.IsDrink(se) && se.m_startEffectInstances != null
                && se.m_startEffectInstances.Any(o => o != null && o.GetComponentInChildren<ParticleSystem>(true) != null));
            string wants = kindOf.TryGetValue(item, out string k) ? k : null;
            // Passes only if the drink was consumed, exactly one cue played, the shown count rose,
            // no bloom remains, and the family matches where one is expected.
            Ok(drank && MeadLook.Played - played == 1 && MeadLook.Shown > shown && !bloom
                && (wants == null || MeadLook.LastFamily == wants),
                $"{item}: drunk {drank}, family {MeadLook.LastFamily} (expected {wants ?? "any"}), colour ({colour.r:0.##}, {colour.g:0.##}, {colour.b:0.##}), "
                + $"dropped [{MeadLook.LastDropped}], kept [{MeadLook.LastKept}], cue played {MeadLook.Played - played} shown {MeadLook.Shown - shown}, a particle bloom left on the drinker {bloom}",
                ref bad);
        }
    }
    finally
    {
        if (env != null)
        {
            env.m_debugTimeOfDay = savedTimeOfDay;
            env.m_debugTime = savedTime;
            env.SetForceEnvironment("");
        }
        if (cam != null) cam.m_distance = savedDistance;
        if (Hud.instance != null) Hud.instance.m_userHidden = savedHidden;
    }

    Clear(p);
    Rows();
    Line("  meadlook: " + (bad == 0 ? "OK" : bad + " problem(s)"));
    Line("  errors: " + ErrStop());
}

/// <summary>
/// Each block sets up its own rows and objects and resets them before the next, so the checks do
/// not affect each other.
/// </summary>
public static IEnumerator RunMechanics1024(Player p)
{
    ErrStart();
    int bad = 0;
    Clear(p);
    Rows();
    yield return W(0.3f);

    // A horizontal unit forward used to place the troll and the ridge in front of the player.
    Vector3 fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();

    // t1525: the glow overlay of an oiled weapon sits on the weapon, pushed
    //   out by less than 3 cm in the world.
    string[] blades = new[] { "SwordIron", "MaceBronze", "AxeBronze", "SpearBronze", "KnifeCopper", "Battleaxe", "AtgeirBronze", "SledgeIron", "Club", "PT_SceptrePious" };
    foreach (string blade in blades)
    {
        ItemDrop.ItemData wpn = GiveRaw(p, blade);
        if (wpn == null) { Line("  t1525 " + blade + ": no such item, skipped"); continue; }

        if (wpn.m_customData == null) wpn.m_customData = new Dictionary<string, string>();
        // Stores the oil with an expiry 600 past Oils.Now, written with the invariant "0" format
        // so it has no decimals or locale separators. For example, 1234.7 + 600 becomes "1835".
        wpn.m_customData["pt.oil"] = "PT_OilLightning|" + (Oils.Now + 600).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        yield return Wield(p, wpn, 4f);
        yield return W(0.4f);
        // Cleared so the fit text in the report comes from this refresh only.
        OilWeaponVisuals.LastFit = "";
        Oils.Glow.Refresh(p, true);
        yield return W(0.4f);

        Renderer overlay = null;
        foreach (MeshRenderer m in p.GetComponentsInChildren<MeshRenderer>(true))
            if (m.name.StartsWith("PT_OilBladeGlow_")) { overlay = m; break; }
        float push = -1f;
        if (overlay != null) { MaterialPropertyBlock glowBlock = new MaterialPropertyBlock(); overlay.GetPropertyBlock(glowBlock); push = glowBlock.GetFloat("_VertPush"); }
        // Converts the shader push into metres using the mean absolute world scale. A push of 0.04
        // on a 0.5 scale gives 0.02 m, which passes. With no overlay, the weapon passes with 0.
        float pushWorld = overlay == null ? 0f : push * (Mathf.Abs(overlay.transform.lossyScale.x) + Mathf.Abs(overlay.transform.lossyScale.y) + Mathf.Abs(overlay.transform.lossyScale.z)) / 3f;
        Ok(overlay == null || (pushWorld > 0f && pushWorld < 0.03f), $"t1525 {blade}: glow overlay {(overlay != null ? "yes" : "no")}, {OilWeaponVisuals.LastFit}, push in the world {pushWorld:0.####} m (expected < 0.03)", ref bad);
        if (blade == "MaceBronze" || blade == "PT_SceptrePious" || blade == "SledgeIron")
            yield return Shot("mech1024-oil-" + blade, 0.3f);
        // Unequipping and removing the oil, then refreshing, leaves no glow to be found under the
        // next blade.
        p.UnequipItem(wpn);
        wpn.m_customData.Remove("pt.oil");
        Oils.Glow.Refresh(p, true);
        yield return W(0.2f);
    }

    // t1526: one hit with the sceptre, whose smite is a spell, leaves no
    //   combo; one hit with a club leaves at least one.
    {
        // Damage grows per streak link, so the combo counts read below depend on it.
        Rows(new Mod(Stat.DamagePct, 0.05f, false) { Form = Form.Inc, From = AffixSource.StreakLinks, Per = 1f });
        yield return W(0.3f);
        ItemDrop.ItemData porridge = Give(p, "YggdrasilPorridge");
        if (porridge != null) p.EatFood(porridge);
        // The troll faces the player. Its AI is off and its health is raised so it stands still
        // and survives both hits.
        Character troll = RcSpawn("Troll", p.transform.position + fwd * 2.2f, -fwd);
        yield return W(0.8f);
        if (troll != null)
        {
            MonsterAI trollAi = troll.GetComponent<MonsterAI>();
            if (trollAi != null) trollAi.enabled = false;
            troll.SetMaxHealth(1e6f);
            troll.SetHealth(1e6f);
        }
        ItemDrop.ItemData sceptre = Give(p, "PT_SceptrePious");
        int scMax = 0, scAfter = 0, clMax = 0, clAfter = 0;
        if (sceptre != null)
            yield return ComboAfterOneHit(sceptre, (max, after) => { scMax = max; scAfter = after; });
        ItemDrop.ItemData club = Give(p, "Club");
        if (club != null)
            yield return ComboAfterOneHit(club, (max, after) => { clMax = max; clAfter = after; });
        Ok(scAfter == 0 && clAfter >= 1,
            $"t1526 combo after one hit: sceptre (smite is a spell) {scAfter} (peak {scMax}), club {clAfter} (peak {clMax}) (expected 0, >= 1)", ref bad);
        if (troll != null) ZNetScene.instance.Destroy(troll.gameObject);
        if (sceptre != null) p.UnequipItem(sceptre);
        if (club != null) p.UnequipItem(club);
        Rows();
        yield return W(0.3f);
    }

    // t1523: once the armour is broken, 22.5% of a blunt hit turns into slash.
    {
        // Converts 22.5% of blunt into slash, only against a target whose armour is broken.
        Mod conversion = new Mod(Stat.Conversion, 0.225f, false) { Form = Form.Inc, Overs = new[] { Subject.Blunt, Subject.Slashing, Subject.VsArmourBroken } };
        Line("  t1523 text: " + StatText.DescribeMod(conversion));
        Rows(conversion);
        yield return W(0.3f);
        List<Character> boars = Tough(Boars(p, 1, 3f, 1.4f));
        yield return W(1f);
        Calm(boars);
        // Measures the same hit before and after breaking. 100 blunt should stay 100/0 while whole
        // and become 77.5 blunt with 22.5 slash once broken, within 0.6.
        HitData.DamageTypes whole = Dealt(boars[0]);
        Corrosion.Break(boars[0], 1f, 8f);
        yield return W(0.2f);
        HitData.DamageTypes broken = Dealt(boars[0]);
        Ok(Mathf.Abs(whole.m_slash) < 0.01f && Mathf.Abs(broken.m_slash - 22.5f) < 0.6f && Mathf.Abs(broken.m_blunt - 77.5f) < 0.6f,
            $"t1523 100 blunt: armour whole -> blunt {whole.m_blunt:0.#} slash {whole.m_slash:0.#}; broken -> blunt {broken.m_blunt:0.#} slash {broken.m_slash:0.#} (expected 100/0, 77.5/22.5)", ref bad);
        Gone(boars);
        Rows();
        yield return W(0.3f);
    }

    // t1524: the Hunter's Risk penalty names 150%, and the crit multiplier
    //   ends at 150%.
    {
        // Lowers crit damage by 100% per point of crit-chance focus. Its description must name 150
        // for the check below.
        Mod penalty = new Mod(Stat.CritDamagePct, -1f, false) { Form = Form.Inc, From = AffixSource.CriticalChanceFocus, Per = 1f };
        string text = StatText.DescribeMod(penalty);
        Rows(new Mod(Stat.CritDamagePct, 0.19f, false) { Form = Form.Inc });
        yield return W(0.3f);
        ItemDrop.ItemData sword = Give(p, "SwordIron");
        // The baseline uses only the +19% crit damage row. The second reading adds the focus and
        // the penalty and must land at 1.5, within 0.011.
        Preview.Crit(sword, Progress.Current?.Stats, out float chance, out float before, null);
        Rows(new Mod(Stat.CritDamagePct, 0.19f, false) { Form = Form.Inc },
            new Mod(Stat.CritChance, 1.5f, false) { Form = Form.Inc, From = AffixSource.CriticalChanceFocus, Per = 1f },
            penalty);
        yield return W(0.3f);
        Preview.Crit(sword, Progress.Current?.Stats, out chance, out float after, null);
        Ok(text.Contains("150") && Mathf.Abs(after - 1.5f) < 0.011f,
            $"t1524 Hunter's Risk penalty: «{text}»; crit multiplier {before * 100f:0}% -> {after * 100f:0}% (expected the line to name 150%, the multiplier 150%)", ref bad);
        Rows();
        yield return W(0.3f);
    }

    // t1585: a raised ridge grows out of the ground, stands about a metre
    //   high, then sinks and is removed.
    {
        // Heights below are measured from this ground point.
        Vector3 ridgeAt = Floor.Under(p.transform.position + fwd * 5f, 2f, SweepRadius);
        // LastRidge is cleared first, so a failed raise leaves null rather than an older ridge.
        // The up-cross-forward rotation turns the ridge sideways across the player's view.
        Slams.LastRidge = null; Slams.RaiseLocal(ridgeAt, Quaternion.LookRotation(Vector3.Cross(Vector3.up, fwd)), 3f);
        GameObject firstRidge = Slams.LastRidge;
        if (firstRidge == null)
            Ok(false, "t1585 ridge not raised", ref bad);
        else
        {
            BoxCollider firstCol = firstRidge.GetComponent<BoxCollider>();
            // Syncs physics so the collider bounds reflect the just-spawned ridge before its start
            // height is read.
            Physics.SyncTransforms();
            float first = firstCol.bounds.max.y - ridgeAt.y;
            yield return W(0.08f);
            float midRiseTop = firstCol != null ? firstCol.bounds.max.y - ridgeAt.y : 0f;
            yield return Shot("mech1024-ridge-rising", 0f);
            yield return W(0.6f);
            float topAfter = firstCol != null ? firstCol.bounds.max.y - ridgeAt.y : 0f;
            yield return Shot("mech1024-ridge-up", 0.1f);

            yield return W(1.75f);
            // Unity's null check is true once the ridge is destroyed. In that case the sentinel -9
            // is used.
            float settledTop = firstRidge != null && firstCol != null ? firstCol.bounds.max.y - ridgeAt.y : -9f;
            yield return Shot("mech1024-ridge-sinking", 0f);
            yield return W(1f);
            bool gone = firstRidge == null; // destroyed after the wait above
            // Expects a ridge that starts under 0.2 m, then grows, stands between 0.95 and 1.3 m,
            // drops lower, and is destroyed by the end.
            Ok(first < 0.2f && midRiseTop > first && topAfter > 0.95f && topAfter < 1.3f && settledTop < topAfter && gone,
                $"t1585 ridge top above the ground: start {first:0.00}, rising {midRiseTop:0.00}, standing {topAfter:0.00}, sinking {settledTop:0.00}, gone {gone} (expected low, growing, ~1.05, lower, True)", ref bad);
        }
    }

    Clear(p);
    Rows();
    Line("  mech1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
    Line("  errors: " + ErrStop());
}

public static IEnumerator RunMedicAgreement534(Player p)
{
    ErrStart();
    int bad = 0;
    // The rows give healing and companion masteries only, and god mode keeps the player alive.
    Clear(p); Rows(new Mod(Stat.MasteryHealing2, 1f, false), new Mod(Stat.MasteryCompanions1, 1f, false));
    p.SetGodMode(true);
    yield return ToArena(p);
    ItemDrop.ItemData wpn = GiveRaw(p, "SwordIron"), shield = GiveRaw(p, "ShieldBronzeBuckler");
    p.EquipItem(wpn); p.EquipItem(shield);
    yield return W(0.6f);
    Ok(!Progress.Current.Stats.Has(Stat.MasteryBlock2), "t1855 healing test has no shield-bash mastery", ref bad);
    Character medicTarget = RcSpawn("Greydwarf", p.transform.position + p.transform.forward * 1.5f, -p.transform.forward);
    // The large health pool and Calm keep the target in place, so any damage would show as a drop
    // in health.
    medicTarget.SetMaxHealth(10000f); medicTarget.SetHealth(10000f);
    Calm(new List<Character>{ medicTarget });
    float targetBefore = medicTarget.GetHealth();
    // Simulates a block with the shield, which should arm the heal token.
    ResourceOps.Blocked(p, shield);
    Ok(ResourceOps.MedicReady(p), "t1855 actual block notification arms Battle Medic alongside Shield Mark", ref bad);
    p.AddStamina(999f);
    // The bash trigger count is saved first so the later check sees only triggers from this
    // attack.
    int bashDepth = ShieldOps.BashTriggers; bool medicEntered = p.StartAttack(null, true); Attack medicAtk = p.m_currentAttack;
    // Reads the private static medicAttack field by reflection to confirm that the started attack
    // is the one recorded, and that the token is gone.
    Ok(medicEntered && medicAtk != null && HarmonyLib.AccessTools.Field(typeof(ResourceOps), "medicAttack").GetValue(null) == (object)medicAtk && !ResourceOps.MedicReady(p), "t1855 ready heal starts native shield alternate, consumes token once, takes priority over mark", ref bad);
    yield return W(2f);
    Ok(ShieldOps.BashTriggers > bashDepth && medicTarget.GetHealth() >= targetBefore, $"t1855 healing alternate leaves enemy unharmed {targetBefore:0.00}->{medicTarget.GetHealth():0.00}", ref bad);
    ZNetScene.instance.Destroy(medicTarget.gameObject);
    // Re-arms the token and empties stamina so the next attack fails, and the token must survive
    // that failure.
    ResourceOps.Blocked(p, shield); p.m_stamina = 0f;
    Ok(!p.StartAttack(null, true) && ResourceOps.MedicReady(p), "t1855 failed attack retains heal token", ref bad);
    p.AddStamina(999f);
    Clear(p);
    Rows();
    Line("  medic534: " + (bad == 0 ? "OK" : bad + " problem(s)"));
    Line("  errors: " + ErrStop());
}
}
