/*
 * Runs in-world checks as coroutines that set up the player, stage a scene, record pass or fail
 * lines and then restore what they changed. Each step starts with ErrStart, zeroes the shared
 * acBad tally, and ends by printing OK only when acBad is still zero, along with what ErrStop
 * returns. The effect sweep, the buckler and energy-shield timing, the use-hint scan, the Blood
 * Ward and the Perfected Vow gift checks all follow that pattern. The Vr helpers build throwaway
 * gear, meads and status effects from cloned prefab data. Sig, KeyOf and KeyBack capture and put
 * back items and world keys. Steps must run one at a time, because acBad, waveFrom, waveDir and
 * vrPost are shared static fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gems;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// End-to-end checks of the mod in a live world. Each step changes what the
/// player has, checks the result and puts the player back.
/// </summary>
public static partial class SelfTest
{
        // Closure state of the local checks below, as the decompiler split them out.
        private struct VowGiftsScope { public int bad; public UnityEngine.GameObject pf; }
    // -- Vanilla looks (step 1122) --
    // Each effect look is fired once in a calm arena and reported by name.
    private static IEnumerator VanillaLooks1122Step(Player p)
    {
        ErrStart();
        // acBad counts failed shots here, and it is the same tally the final line reads.
        acBad = 0;
        Clear(p);
        p.SetGodMode(true);
        yield return ToArena(p);
        yield return GbOpenGround(p);
        yield return AuditSpot(p);
        ShowSweep(p, true);
        EnvMan env = EnvMan.instance;
        // The debug time-of-day flag and time are saved before being forced, so the finally block
        // can put them back; the 0.5 fallback is only kept when env is null, and then nothing is
        // restored.
        bool dbgWas = env != null && env.m_debugTimeOfDay;
        float timeWas = env != null ? env.m_debugTime : 0.5f;
        // A fixed time of 0.45 and a forced clear environment give every run the same lighting
        // behind the effects.
        if (env != null) { env.m_debugTimeOfDay = true; env.m_debugTime = 0.45f; env.SetForceEnvironment("Clear"); }
        CameraEffects camFx = CameraEffects.instance;
        // Motion blur and depth of field are switched off for the sweep; ApplySettings in the
        // finally block is what turns the camera settings back.
        if (camFx != null) { camFx.SetMotionBlur(false); camFx.SetDof(false); }
        PlayerController movement = p.GetComponent<PlayerController>();
        // With the controller disabled, input cannot move or turn the character, so fwd and ahead
        // stay valid for every shot.
        if (movement != null) movement.enabled = false;
        // fwd is flattened to the horizontal and normalized, so fwd * 6f is 6 m ahead along the
        // ground plane however the player is tilted.
        Vector3 fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
        Vector3 ahead = Floor.Under(p.transform.position + fwd * 6f, 3f, 8f);
        var foes = new List<Character>();
        // Each entry pairs a report id with a closure over ahead, fwd and p; the list order is the
        // order the looks fire.
        var shots = new List<(string Id, Action Fire)>
        {
            ("quake-mark", () => MeleeBFx.GroundMark(ahead, 3f, 2f, MeleeBFx.QuakeAmber, true)),
            ("frost-mark", () => MeleeBFx.GroundMark(ahead, 3f, 2f, MeleeBFx.ColourOf(MeleeBFx.Element.Frost), true)),
            ("quake-shock", () => { WaveFx.AreaLocal(WaveFx.Cue.QuakeShock, ahead, Vector3.up, 4f); MeleeBFx.ShowLocal(MeleeBFx.Cue.QuakeHeave, ahead, Vector3.up, 1f); }),
            ("thrust-phys", () => MeleeBFx.ShowLocal(MeleeBFx.Cue.ThrustBurst, Floor.Under(p.transform.position + fwd, 3f, 8f), fwd, 8f)),
            ("gale", () => MeleeBFx.ShowLocal(MeleeBFx.Cue.GaleWind, p.transform.position + fwd * 0.8f + Vector3.up * 0.8f, fwd, 6f)),
            ("spin", () => MeleeBFx.ShowLocal(MeleeBFx.Cue.SpinBand, p.transform.position + fwd * 4f + Vector3.up * 0.9f, fwd, 3f)),
            ("ram-wave", () => MeleeBFx.ShowLocal(MeleeBFx.Cue.RamWave, ahead + Vector3.up, -fwd, 1f)),
            ("ram-impact", () => MeleeBFx.ShowLocal(MeleeBFx.Cue.RamImpact, ahead + Vector3.up, -fwd, 1f)),
            ("medic-heal", () => MeleeBFx.ShowLocal(MeleeBFx.Cue.MedicHeal, ahead, Vector3.up, 2.2f)),
            ("splinter", () => MeleeBFx.ShowLocal(MeleeBFx.Cue.SplinterShards, ahead + Vector3.up, -fwd, 1f)),
            ("bone-shatter", () => MeleeBFx.ShowLocal(MeleeBFx.Cue.BoneShatter, ahead + Vector3.up, -fwd, 2.5f)),
            ("spirit-rise", () => MeleeBFx.ShowLocal(MeleeBFx.Cue.SpiritRise, ahead, Vector3.up, 1f)),
            ("javelin-phys", () => MeleeBFx.ShowLocal(MeleeBFx.Cue.JavelinBurst, ahead, Vector3.up, 3f)),
        };
        try
        {
            foreach (var shot in shots)
            {
                // A cue that throws is logged with its id and counted in acBad, and the loop goes
                // on, so one broken look does not hide the rest.
                try { shot.Fire(); } catch (Exception ex) { Line("  ! " + shot.Id + ": " + ex.Message); acBad++; }
                yield return CaptureLook(shot.Id);
                // This line prints even after an exception, so a failure reads as a '!' line
                // followed by a 'shown' line for the same id.
                Line("  look " + shot.Id + " shown");
            }
            // A real greydwarf held out front, for the domination flames and the bone ring.
            Character foe = RcSpawn("Greydwarf", ahead, -fwd);
            // When no greydwarf spawns, the domination and bone-ring looks are skipped without
            // touching acBad.
            if (foe != null)
            {
                foes.Add(foe);
                BaseAI ai = foe.GetBaseAI();
                // Its AI is turned off so it stays where the looks are aimed.
                if (ai != null) ai.enabled = false;
                // This is a 0.6 s busy wait, one frame per yield, before the foe is marked.
                float t0 = Time.time;
                while (Time.time - t0 < 0.6f) yield return null;
                SkillLooks.Dominated(foe, 3f);
                yield return CaptureLook("dominated");
                SkillLooks.BoneBlow(p, foe);
                yield return CaptureLook("bone-ring");
                // The counters are only reported, not compared, so they never fail the step.
                Line(string.Format("  marks: flames {0}, bone rings {1}, ground marks {2}", SkillLooks.DomFlames, SkillLooks.BoneMarks, MeleeBFx.GroundMarks));
            }
        }
        finally
        {
            // The foe joins foes as soon as it exists, so this block removes it even if a later
            // look throws.
            GbKill(foes.ToArray());
            if (movement != null) movement.enabled = true;
            // Puts back the saved debug flag and time.
            if (env != null) { env.m_debugTimeOfDay = dbgWas; env.m_debugTime = timeWas; env.SetForceEnvironment(""); }
            if (camFx != null) camFx.ApplySettings();
        }
        Line("  vlooks1122: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }

    // Attacks n times from the posted point, each facing the posted direction.
    private static IEnumerator WaveAttacks(Player p, int n)
    {
        // Each pass re-posts the player, tops up stamina and waits out any swing still playing;
        // the three waits are bounded to 3, 0.5 and 3 s, so a stuck animation cannot stall the
        // loop.
        for (int i = 0; i < n; i++)
        {
            WaveStand(p);
            yield return null;
            // Adding 1000 stamina on every pass keeps a lack of stamina from stopping any of the n
            // attacks.
            p.AddStamina(1000);
            // Wait out whatever swing is still playing before starting a new one.
            float t0 = Time.time;
            while (p.InAttack() && Time.time - t0 < 3f) yield return null;
            // With false, StartAttack asks for the primary attack; the two waits after it catch
            // the swing starting within 0.5 s and ending within 3 s.
            p.StartAttack(null, false);
            t0 = Time.time;
            while (!p.InAttack() && Time.time - t0 < 0.5f) yield return null;
            t0 = Time.time;
            while (p.InAttack() && Time.time - t0 < 3f) yield return null;
            yield return W(0.65f);
        }
    }
    /// <summary>
    /// Puts the player at the shared waveFrom and sets body rotation, look yaw, look direction and
    /// zero pitch all to waveDir, so nothing left from the previous view turns or tilts the next
    /// swing.
    /// </summary>
    private static void WaveStand(Player p)
    {
        Move(p, waveFrom);
        p.transform.rotation = Quaternion.LookRotation(waveDir);
        p.m_lookYaw = Quaternion.LookRotation(waveDir);
        p.m_lookPitch = 0f;
        p.SetLookDir(waveDir);
    }

    // Buckler handling: the mod's shields, their parry window, and the shield
    // recharge, against a live strike from a goblin.
    private static IEnumerator U3Buckler(Player p)
    {
        Line("  -- Moment Between Runes");
        Clear(p);
        Rows(new[] { Row("{\"stat\":\"ShieldFlat\",\"value\":200}") });
        yield return W(0.3f);
        // The goblin is spawned 3 m ahead, facing the player, and its health is raised to 100000
        // so the many blows of this test never kill it.
        Character mob = RcSpawn("Goblin", p.transform.position + p.transform.forward * 3f, -p.transform.forward);
        // Without a goblin nothing can strike, so the step ends here, still in god mode, and none
        // of the restoring at the end runs.
        if (mob == null) { Ac(false, "no goblin"); yield break; }
        Calm(new List<Character> { mob });
        mob.SetMaxHealth(100000f); mob.SetHealth(100000f);
        // God mode goes off so that blocks, parries and the final damage check act on real health.
        p.SetGodMode(false);
        // U3Blow fills r; the messages read r[0] as the block count and r[1] as the parry count.
        var r = new int[2];
        // The vanilla shield: a block, not a parry, just past the game's window.
        ItemDrop.ItemData silver = Give(p, "ShieldSilver");
        yield return Wield(p, silver, 2f);
        yield return W(0.2f);
        // The blow lands 0.27 s after the shield is raised, which is past the 0.25 s window the
        // message names, so a plain shield must block and not parry.
        yield return U3Blow(p, mob, 0.27f, r);
        Ac(r[0] >= 1 && r[1] == 0, string.Format("a plain shield, blow 0.27 s after raising it: blocks {0}, parries {1} (a block, the game's window is 0.25 s)", r[0], r[1]));
        // The buckler raises its parry window by 15..25%.
        ItemDrop.ItemData b = U3Give(p, "PT_Unique_Buckler");
        yield return Wield(p, b, 2f);
        yield return W(0.3f);
        U3Tooltip(b, UniqueGear.Find("PT_Unique_Buckler"));
        float roll = U3Roll(b, "unique.parry-window");
        float regen = U3Roll(b, "unique.shield-recharge");
        // Worked example: a roll of 20 gives 0.25 × 1.20 = 0.300 s, which must match
        // ParryWindow.Seconds within 0.002 s, and the roll itself must lie between 15 and 25.
        float wide = ParryWindow.Seconds(p);
        Ac(roll >= 15f && roll <= 25f && Mathf.Abs(wide - 0.25f * (1f + roll / 100f)) < 0.002f,
            string.Format("parry window: roll {0:0}%, {1:0.000} s (expected {2:0.000})", roll, wide, 0.25f * (1f + roll / 100f)));
        // The recharge roll, 20 to 30, is a percentage while the stat is a fraction: a roll of 25
        // must read back as 0.25.
        Ac(regen >= 20f && regen <= 30f && Mathf.Abs(Progress.Current.Stats.Get(Stat.ShieldRegenPct) - regen / 100f) < 0.002f,
            string.Format("recharge speed: roll {0:0}%, the character reads {1:0.#}%", regen, Progress.Current.Stats.Get(Stat.ShieldRegenPct) * 100f));
        // Same timing, the shield changed: the vanilla 0.25 s no longer answers, the wider window does.
        yield return U3Blow(p, mob, 0.27f, r);
        // Any roll of at least 15 widens the window to at least 0.2875 s, so the same 0.27 s blow
        // must now parry.
        Ac(r[0] >= 1 && r[1] >= 1, string.Format("the buckler, blow 0.27 s after raising it: blocks {0}, parries {1} (the wider window is the game's too)", r[0], r[1]));
        // A blow 0.03 s past the widened window, for example at 0.33 s against a 0.300 s window,
        // must fall back to a plain block.
        yield return U3Blow(p, mob, wide + 0.03f, r);
        Ac(r[0] >= 1 && r[1] == 0, string.Format("just past the wider window: blocks {0}, parries {1}", r[0], r[1]));
        // Energy Shield: a parry guards its recharge for a second, a block starts nothing.
        EnergyShield.Current = EnergyShield.Max * 0.5f;
        EnergyShield.KeepRecoveryUntil = 0f;
        HitData blow = new HitData();
        blow.m_damage.m_blunt = 1f;
        // A 1-blunt blow absorbed with no guard is expected to stop the recharge, so before should
        // read false.
        EnergyShield.Absorb(blow);
        bool before = EnergyShield.Regenerating;
        // At 1.0 s after raising, the blow is well past any window, so it is a block.
        yield return U3Blow(p, mob, 1.0f, r);       // a block
        // The shield is reset to half before reading, so kept shows only whether the block
        // restarted recharging.
        EnergyShield.Current = EnergyShield.Max * 0.5f;
        bool kept = EnergyShield.Regenerating;      // a block starts nothing
        HitData hit = new HitData();
        hit.m_damage.m_blunt = 1f;
        // A further blow before the parry keeps the state interrupted, so any recharge seen
        // afterwards comes from the parry.
        EnergyShield.Absorb(hit);
        // The HealThanks count is taken before the parry, so the cue check below looks only at the
        // change.
        int cue0 = WaveFx.Shown[(int)WaveFx.Cue.ShieldRecharge];
        // The guard must still lie in the past; a block may not push KeepRecoveryUntil beyond
        // Time.time.
        Ac(!before && !kept && EnergyShield.KeepRecoveryUntil <= Time.time,
            string.Format("a block starts nothing: recharging {0} -> {1}, guard left {2:0.##}", before, kept, EnergyShield.KeepRecoveryUntil - Time.time));
        // At 0.05 s after raising, the blow falls inside every window checked above, so it
        // parries.
        yield return U3Blow(p, mob, 0.05f, r);      // a parry
        float left = EnergyShield.KeepRecoveryUntil - Time.time;
        // The remaining guard must be above 0.3 s and at most 1.01 s; the extra 0.01 allows for
        // frame timing against the nominal 1 s.
        Ac(r[1] >= 1 && EnergyShield.Regenerating && left > 0.3f && left <= 1.01f,
            string.Format("a parry: recharging {0}, guarded for {1:0.##} s of 1", EnergyShield.Regenerating, left));
        Ac(WaveFx.Shown[(int)WaveFx.Cue.ShieldRecharge] > cue0, string.Format("the parry answers with its own cue: shown {0}", WaveFx.Shown[(int)WaveFx.Cue.ShieldRecharge] - cue0));
        HitData hit2 = new HitData();
        hit2.m_damage.m_blunt = 1f;
        EnergyShield.Absorb(hit2);                  // a blow inside the guard
        Ac(EnergyShield.Regenerating, "a blow inside the guard does not interrupt the recharge");
        // A refresh leaves at most 1.01 s, while adding would give close to 2 s, which the upper
        // bound rejects.
        yield return U3Blow(p, mob, 0.05f, r);      // a second parry refreshes, it does not add
        left = EnergyShield.KeepRecoveryUntil - Time.time;
        Ac(left > 0.5f && left <= 1.01f, string.Format("a second parry refreshes the guard to 1 s and does not add: {0:0.##} s", left));
        yield return W(1.1f);                       // past the guard: a blow interrupts again
        HitData b2 = new HitData();
        b2.m_damage.m_blunt = 1f;
        EnergyShield.Absorb(b2);
        Ac(!EnergyShield.Regenerating, "after the guard a blow interrupts it again");
        // Parrying changes no damage: with the ward gone a struck player is hurt again.
        float hp0 = p.GetHealth();
        EnergyShield.Current = 0f;
        EnergyShield.KeepRecoveryUntil = Time.time + 5f;
        // With the shield empty and a 5 s guard in place, up to six 20-blunt hits 0.2 s apart are
        // dealt until health drops by more than 1, which shows the guard gives no invulnerability.
        for (int i = 0; i < 6 && p.GetHealth() >= hp0 - 1f; i++)
        {
            // The hits are neither blockable nor dodgeable, so the raised shield cannot take them
            // and only the guard could explain unchanged health.
            HitData dmg = new HitData
            {
                m_point = p.GetCenterPoint(), m_dir = p.transform.forward,
                m_hitType = HitData.HitType.EnemyHit, m_dodgeable = false, m_blockable = false,
            };
            dmg.m_damage.m_blunt = 20f;
            dmg.SetAttacker(mob);
            p.Damage(dmg);
            yield return W(0.2f);
        }
        // The guard is cleared before the check so it does not outlive this step.
        EnergyShield.KeepRecoveryUntil = 0f;
        Ac(p.GetHealth() < hp0 - 1f, string.Format("no invulnerability: {0:0} -> {1:0} health through the guard", hp0, p.GetHealth()));
        // Leave the player untouched.
        p.SetGodMode(true);
        p.SetHealth(p.GetMaxHealth());
        if (mob != null) ZNetScene.instance.Destroy(mob.gameObject);
        p.UnequipItem(b, false);
        // Both shields are removed from the inventory; only the buckler needs unequipping first,
        // since it was the last one wielded.
        p.GetInventory().RemoveItem(b);
        p.GetInventory().RemoveItem(silver);
    }

    /// <summary>
    /// Runs only the hammer check, with the same setup as Uniques3Step: empty rows before and
    /// after, the arena, and god mode.
    /// </summary>
    private static IEnumerator Uniques3HammerStep(Player p)
    {
        ErrStart();
        acBad = 0;
        Clear(p);
        // Rows gets an empty array before and after, so the check starts and ends with no rows
        // from this file.
        Rows(Array.Empty<Mod>());
        yield return ToArena(p);
        p.SetGodMode(true);
        yield return U3Hammer(p);
        Clear(p);
        Rows(Array.Empty<Mod>());
        Line("  uniques3hammer: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }

    /// <summary>
    /// The three uniques run in sequence on one acBad tally, so the final line sums the failures
    /// from buckler, hammer and knot; U3Buckler turns god mode back on at its end, ready for the
    /// hammer.
    /// </summary>
    private static IEnumerator Uniques3Step(Player p)
    {
        ErrStart();
        acBad = 0;
        Clear(p);
        Rows(Array.Empty<Mod>());
        yield return ToArena(p);
        p.SetGodMode(true);
        yield return U3Buckler(p);
        yield return U3Hammer(p);
        yield return U3Knot(p);
        Clear(p);
        Rows(Array.Empty<Mod>());
        Line("  uniques3: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }

    // No mod item describes clicks in its text; the usable ones show a use hint instead.
    private static IEnumerator UseHint1105Step(Player p)
    {
        ErrStart();
        acBad = 0;
        Localization loc = Localization.instance;
        // Every PT_ prefab is scanned: prefabs with no ItemDrop or shared data drop out, and each
        // description is localized when a Localization exists, null becomes empty text, and the
        // result is lower-cased before it is searched for the three click phrases.
        List<string> clicky = ObjectDB.instance.m_items
            .Where(g => g != null && g.name.StartsWith("PT_"))
            .Select(g => g.GetComponent<ItemDrop>()?.m_itemData)
            .Where(it => it?.m_shared != null)
            .Where(it =>
            {
                string desc = (loc != null ? loc.Localize(it.m_shared.m_description) : it.m_shared.m_description) ?? "";
                desc = desc.ToLowerInvariant();
                return desc.Contains("right-click") || desc.Contains("left-click") || desc.Contains("right click");
            })
            .Select(it => it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name)
            .OrderBy(x => x)
            .ToList();
        // Any match is a failure, and the matches are listed joined by AgComma.
        Ac(clicky.Count == 0, string.Format("descriptions with click instructions: {0} [{1}]", clicky.Count, string.Join(AgComma, clicky.ToArray())));
        // Each of these three usable items must give a non-empty use hint; an item that cannot be
        // given is only noted with '?' and does not count as a failure.
        foreach (string name in new[] { "PT_WhetstoneBronze", "PT_RunicPunch", "PT_BrandEikthyr" })
        {
            ItemDrop.ItemData item = Give(p, name);
            if (item == null)
            {
                Line("  ? no " + name);
            }
            else
            {
                string hint = ItemTooltip.UseHintOf(item);
                Ac(!string.IsNullOrEmpty(hint), name + ": use hint «" + hint + "»");
            }
        }
        Clear(p);
        yield return W(0.1f);
        Line("  usehint1105: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }

    // Records the total damage of a hit taken inside a character hit.
    private static void VrProbe(HitData __instance)
    {
        // The __instance parameter follows Harmony's naming for the patched object. Outside a
        // character hit the method returns at once and vrPost keeps its old value; inside one,
        // vrPost becomes the sum of the eight listed damage types.
        if (!Penetration.InCharacterHit) return;
        HitData.DamageTypes d = __instance.m_damage;
        vrPost = d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
    }

    /// <summary>
    /// Builds a one-pair modifier list in the form VrGear and VrStatus take.
    /// </summary>
    private static List<HitData.DamageModPair> VrList(HitData.DamageType t, HitData.DamageModifier m)
    {
        return new List<HitData.DamageModPair> { new HitData.DamageModPair { m_type = t, m_modifier = m } };
    }

    // A shallow copy of a prefab's shared item data, so a test item can change it freely.
    private static ItemDrop.ItemData.SharedData VrClone(string prefab)
    {
        // An unknown prefab name makes this line throw.
        ItemDrop.ItemData.SharedData shared = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared;
        // MemberwiseClone is protected on object, so it is called through reflection. Because the
        // copy is shallow, it still shares lists and other references with the prefab, which is
        // why callers assign new values rather than change those in place.
        return (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(shared, null);
    }

    private static ItemDrop.ItemData VrGear(string name, ItemDrop.ItemData.ItemType type, List<HitData.DamageModPair> mods)
    {
        // Shields start from a bronze buckler and everything else from a deer-hide cape; armour,
        // status effects and set name are cleared so the piece carries only the given damage
        // modifiers.
        ItemDrop.ItemData.SharedData shared = VrClone(type == ItemDrop.ItemData.ItemType.Shield ? "ShieldBronzeBuckler" : "CapeDeerHide");
        shared.m_name = name;
        shared.m_itemType = type;
        shared.m_damageModifiers = mods;
        shared.m_armor = 0f;
        shared.m_armorPerLevel = 0f;
        shared.m_setStatusEffect = null;
        shared.m_equipStatusEffect = null;
        shared.m_setName = "";
        // The item has shared data only and m_dropPrefab stays unset, so Sig would show it as '?'.
        return new ItemDrop.ItemData { m_shared = shared };
    }

    private static SE_Stats VrStatus(string name, List<HitData.DamageModPair> mods)
    {
        SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
        se.name = name;
        se.m_name = name;
        // A 600 s lifetime keeps the effect running through a whole check.
        se.m_ttl = 600f;
        se.m_mods = mods;
        return se;
    }

    private static ItemDrop.ItemData VrMead(string name, SE_Stats se)
    {
        // Starts from a frost-resist mead and zeroes all its food values, so the mead adds no food
        // stats and its effect is the given se.
        ItemDrop.ItemData.SharedData shared = VrClone("MeadFrostResist");
        shared.m_name = name;
        shared.m_consumeStatusEffect = se;
        shared.m_food = 0f;
        shared.m_foodStamina = 0f;
        shared.m_foodEitr = 0f;
        shared.m_foodRegen = 0f;
        return new ItemDrop.ItemData { m_shared = shared };
    }

    private static bool VrTrue(ref bool __result)
    {
        // Written as a Harmony prefix: it forces the result to true and returns false, which makes
        // Harmony skip the original method.
        __result = true;
        return false;
    }

    private static bool VrNoArea(ref EffectArea __result)
    {
        // Uses the same prefix pattern: the result becomes null and the original method is
        // skipped, so callers find no effect area.
        __result = null;
        return false;
    }

    // The Perfected Vow's two gifts never repeat, with the catalogue's distinct flag on or off.
    private static IEnumerator VowGiftsStep(Player p)
    {
        ErrStart();
        // tally carries bad and pf, and it is passed to Put and Foreign.
        VowGiftsScope tally;
        tally.bad = 0;
        tally.pf = ObjectDB.instance.GetItemPrefab("PT_Jewel_MirrorPerfection");
        // The gift line is the one whose Affix equals MirrorGift's id, and its Count must be 2.
        UniqueItems.Line gifts = UniqueItems.Find("PT_Jewel_MirrorPerfection")?.Lines.Find(l => l.Affix == LootAffixes.MirrorGift.Id);
        Put(tally.pf != null && gifts != null && gifts.Count == 2, "Perfected Vow: an item with a two-gift line", ref tally.bad);
        // Only a missing prefab or line stops the step; a line with another count is reported by
        // Put above, and the runs still go ahead.
        if (tally.pf == null || gifts == null)
        {
            Line("  vowgifts: " + tally.bad + " problem(s)");
            Line("  errors: " + ErrStop());
            yield break;
        }
        // The catalogue's Distinct flag is saved and put back in finally, so turning it off for
        // the second run cannot outlast this step, even if Foreign throws.
        bool distinctWas = gifts.Distinct;
        // 5000 items are checked with the flag as the catalogue sets it, then 5000 with it off,
        // and both counts must be zero for the step to pass.
        int repeats = Foreign(5000, tally.pf);
        gifts.Distinct = false;
        int repeatsOff;
        try
        {
            repeatsOff = Foreign(5000, tally.pf);
        }
        finally
        {
            gifts.Distinct = distinctWas;
        }
        Put(repeats == 0, string.Format("5000 Perfected Vows as dropped: {0} with a repeated gift (or not two)", repeats), ref tally.bad);
        Put(repeatsOff == 0, string.Format("5000 Perfected Vows with the catalogue's distinct off: {0} with a repeated gift (or not two)", repeatsOff), ref tally.bad);
        Line("  vowgifts: " + tally.bad + " problem(s)");
        Line("  errors: " + ErrStop());
    }

    // A signature of a list of items: each prefab with its custom data, sorted by key.
    private static string Sig(List<ItemDrop.ItemData> items)
    {
        // For example, a null item followed by a prefab Sword with custom data {b=2, a=1} gives
        // "-|Sword:a=1,b=2". A missing drop prefab shows as '?', and missing custom data leaves
        // nothing after the colon. Sorting by key makes equal contents give equal strings whatever
        // the dictionary order.
        return string.Join("|", items.Select(i => i == null ? "-"
            : (i.m_dropPrefab != null ? i.m_dropPrefab.name : "?") + ":" + string.Join(",",
                (i.m_customData ?? new Dictionary<string, string>())
                    .OrderBy(kv => kv.Key)
                    .Select(kv => kv.Key + "=" + kv.Value))));
    }

    private static string KeyOf(string name)
    {
        // Returns null when the key is not set, so KeyBack can tell an absent key from a set one.
        if (!WorldKeys.Get(name, out string value)) return null;
        return value;
    }

    private static void KeyBack(string name, string v)
    {
        // A null value means the key was absent, so it is removed; otherwise it is set again as
        // one "name value" string.
        if (v == null)
        {
            WorldKeys.Remove(name);
            return;
        }
        WorldKeys.Set(name + " " + v);
    }

    // Blood Ward cast from a staff stays when the staff is put away, and ends when its gem goes home.
    private static IEnumerator WardStays1209Step(Player p)
    {
        ErrStart();
        acBad = 0;
        Clear(p);
        // Flat rows of 500 stamina and 600 eitr leave room for the cast; AddEitr(600f) below fills
        // the pool.
        Rows(new[] { new Mod(Stat.MaxStaminaFlat, 500f, false), new Mod(Stat.MaxEitrFlat, 600f, false) });
        p.SetGodMode(true);
        // The player's raw board is kept so finally can parse it back.
        string keepBoard = GemPlayer.Raw;
        try
        {
            // A fresh board with every cell unlocked lets SpDeploy place the Blood Ward gem in any
            // cell.
            BoardState board = BoardState.Fresh();
            foreach (Cell spot in GemBoard.Cells) board.Unlocked.Add(spot.Id);
            GemPlayer.TestSet(board);
            GemPlayer.Invalidate();
            GemRuntime.SchemeChanged();
            ItemGrants.Forget();
            // CombatLockOff is on only while this step runs, and finally turns it off again even
            // on an early end.
            GemPlayer.CombatLockOff = true;
            yield return W(0.3f);
            // First throws if no spell has the id spell-blood-ward.
            StaffSpells.Spell sp = StaffSpells.All.First(x => x.Id == "spell-blood-ward");
            ItemDrop.ItemData w = Give(p, "StaffShield");
            yield return W(0.5f);
            // SpDeploy returns the cell it used, or null; a null cell fails the next check and
            // skips the gem move at the end.
            string cell = SpDeploy(w, sp.Def);
            yield return Wield(p, w, 4f);
            yield return SpWait(() => StaffSpells.Is(w.m_shared.m_secondaryAttack), 2f);
            Ac(cell != null && StaffSpells.Is(w.m_shared.m_secondaryAttack),
                string.Format("Blood Ward's gem on the board ({0}), the staff's alternative attack is the spell {1}", cell, StaffSpells.Is(w.m_shared.m_secondaryAttack)));
            p.AddEitr(600f);
            int casts0 = StaffSpells.Casts;
            // With true, StartAttack asks for the secondary attack, which the check above has
            // confirmed is the spell.
            bool started = p.StartAttack(null, true);
            yield return SpWait(() => StaffSpells.Casts > casts0, 2f);
            yield return SpWait(() => AppliedWard.LeftOn(p) > 0f, 4f);
            float on = AppliedWard.LeftOn(p);
            // The message packs the whole cast state, so a failed cast shows why: whether the
            // attack started, how many casts were counted, eitr, stamina, shield statuses, attack
            // state, the last cast and the energy shield.
            Ac(on > 0f, string.Format("cast: the ward on the caster {0:0} (attack started {1}, casts {2}, eitr {3:0}/{4:0}, stamina {5:0}, shield statuses {6}, in attack {7}, last cast {8}, es {9:0})",
                on, started, StaffSpells.Casts - casts0, p.GetEitr(), p.GetMaxEitr(), p.GetStamina(),
                p.GetSEMan().GetStatusEffects().Count(e => e is SE_Shield), p.InAttack(), StaffSpells.LastCast, EnergyShield.Current));
            yield return SpWait(() => !p.InAttack(), 4f);
            // The staff is unequipped only after the cast's attack ends, or after 4 s, so
            // unequipping cannot cut the cast short.
            p.UnequipItem(w, false);
            yield return W(1.5f);
            Ac(on > 0f && AppliedWard.LeftOn(p) > 0f && p.GetCurrentWeapon() != w,
                string.Format("the staff put away: the ward stays ({0:0} -> {1:0})", on, AppliedWard.LeftOn(p)));
            if (cell != null)
            {
                // The home address is "home:", the spell definition id, "@" and the staff's grant
                // uid; GemPlayer.Move returns null when the move went through and a reason
                // otherwise.
                string home = "home:" + sp.Def.Id + "@" + ItemGrants.UidOf(w);
                string why = GemPlayer.Move(cell, home);
                yield return W(0.8f);
                Ac(why == null && AppliedWard.LeftOn(p) <= 0f,
                    string.Format("the gem back to its home ({0}): the ward ends ({1:0})", why ?? "moved", AppliedWard.LeftOn(p)));
            }
        }
        finally
        {
            GemPlayer.CombatLockOff = false;
            // Restoring the board needs a live local player; without one the test board stays, but
            // the rows are still cleared.
            Player local = Player.m_localPlayer;
            if (local != null)
            {
                GemPlayer.TestSet(keepBoard != null ? BoardState.Parse(keepBoard) : BoardState.Fresh());
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                Clear(local);
            }
            Rows(Array.Empty<Mod>());
        }
        Line("  wardstays1209: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }
}
