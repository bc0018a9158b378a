using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Splatform;
using UnityEngine.SceneManagement;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        static IEnumerator Uniques3HammerStep(Player p)
        {
            // acBad counts failed checks for this step only, so it is reset at the start.
            ErrStart(); acBad = 0;
            Clear(p);
            Rows(new Mod[0]);
            yield return ToArena(p);
            p.SetGodMode(true);

            yield return U3Hammer(p);

            Clear(p);
            Rows(new Mod[0]);
            // Either way the line reports the error count, which ErrStop returns while ending the
            // capture.
            Line("  uniques3hammer: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)")
                + "; errors: " + ErrStop());
        }

        static IEnumerator Uniques3Step(Player p)
        {
            ErrStart(); acBad = 0;
            Clear(p);
            Rows(new Mod[0]);
            yield return ToArena(p);
            p.SetGodMode(true);

            yield return U3Buckler(p);
            yield return U3Hammer(p);
            yield return U3Knot(p);

            Clear(p);
            Rows(new Mod[0]);
            Line("  uniques3: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)")
                + "; errors: " + ErrStop());
        }

        static IEnumerator U3Buckler(Player p)
        {
            Line("  -- Moment Between Runes");
            Clear(p);
            Rows(new[] { Row("{\"stat\":\"ShieldFlat\",\"value\":200}") });
            yield return W(0.3f);
            Character mob = RcSpawn("Goblin",
                p.transform.position + p.transform.forward * 3f, -p.transform.forward);
            if (mob == null) { Ac(false, "no goblin"); yield break; }
            Calm(new List<Character> { mob });
            // The high health keeps the goblin alive through every blow in this check.
            mob.SetMaxHealth(100000f);
            mob.SetHealth(100000f);
            p.SetGodMode(false);
            int[] c = new int[2];

            ItemDrop.ItemData silver = Give(p, "ShieldSilver");
            yield return Wield(p, silver, 2f);
            yield return W(0.2f);
            // 0.27 s is outside the base 0.25 s parry window but inside any buckler window,
            // because the smallest roll of 15% gives 0.2875 s. The plain shield must only block,
            // and the buckler must parry at the same timing.
            yield return U3Blow(p, mob, 0.27f, c);
            Ac(c[0] >= 1 && c[1] == 0, "a plain shield, blow 0.27 s after raising it: blocks "
                + c[0] + ", parries " + c[1] + " (a block, the game's window is 0.25 s)");

            ItemDrop.ItemData b = U3Give(p, "PT_Unique_Buckler");
            yield return Wield(p, b, 2f);
            yield return W(0.3f);

            U3Tooltip(b, PassiveTree.Loot.UniqueGear.Find("PT_Unique_Buckler"));
            float park = U3Roll(b, "unique.parry-window");
            float reck = U3Roll(b, "unique.shield-recharge");
            float win = ParryWindow.Seconds(p);
            // The expected window is 0.25 s times (1 + roll/100). A 20% roll gives 0.300 s. The
            // 0.002 tolerance absorbs float rounding.
            Ac(park >= 15f && park <= 25f
                && Mathf.Abs(win - 0.25f * (1f + park / 100f)) < 0.002f,
                "parry window: roll " + park.ToString("0") + "%, "
                + win.ToString("0.000") + " s (expected " + (0.25f * (1f + park / 100f)).ToString("0.000") + ")");
            // The stat is stored as a fraction, so a 25% roll must read 0.25.
            Ac(reck >= 20f && reck <= 30f
                && Mathf.Abs(Progress.Current.Stats.Get(Stat.ShieldRegenPct) - reck / 100f) < 0.002f,
                "recharge speed: roll " + reck.ToString("0") + "%, the character reads "
                + (Progress.Current.Stats.Get(Stat.ShieldRegenPct) * 100f).ToString("0.#") + "%");
            yield return U3Blow(p, mob, 0.27f, c);
            Ac(c[0] >= 1 && c[1] >= 1,
                "the buckler, blow 0.27 s after raising it: blocks " + c[0] + ", parries " + c[1]
                + " (the wider window is the game's too)");
            // Aim 0.03 s past the widened window, so the hit falls just outside it. With a 20%
            // roll, win is 0.300 s and the blow lands at 0.330 s; it must block but not parry.
            yield return U3Blow(p, mob, win + 0.03f, c);
            Ac(c[0] >= 1 && c[1] == 0,
                "just past the wider window: blocks " + c[0] + ", parries " + c[1]);

            // Half the maximum leaves room for a recharge and keeps the shield from breaking. The
            // guard is cleared first, so this absorbed blow is an ordinary interrupt. Then a plain
            // block must leave the recharge stopped and must not set a guard.
            EnergyShield.Current = EnergyShield.Max * 0.5f;
            EnergyShield.KeepRecoveryUntil = 0f;
            HitData bl = new HitData();
            bl.m_damage.m_blunt = 1f;
            EnergyShield.Absorb(bl);
            bool wasReg = EnergyShield.Regenerating;
            yield return U3Blow(p, mob, 1.0f, c);
            EnergyShield.Current = EnergyShield.Max * 0.5f;
            bool nowReg = EnergyShield.Regenerating;
            HitData bl0 = new HitData(); bl0.m_damage.m_blunt = 1f;
            EnergyShield.Absorb(bl0);
            int cue0 = WaveFx.Shown[45];
            Ac(!wasReg && !nowReg && EnergyShield.KeepRecoveryUntil <= Time.time,
                "a block starts nothing: recharging " + wasReg + " -> " + nowReg
                + ", guard left " + (EnergyShield.KeepRecoveryUntil - Time.time).ToString("0.##"));

            // A 0.05 s delay is well inside any window, so this blow should parry. The parry must
            // start the recharge and set a guard of at most 1 s.
            yield return U3Blow(p, mob, 0.05f, c);
            float left = EnergyShield.KeepRecoveryUntil - Time.time;
            Ac(c[1] >= 1 && EnergyShield.Regenerating && left > 0.3f && left <= 1.01f,
                "a parry: recharging " + EnergyShield.Regenerating + ", guarded for "
                + left.ToString("0.##") + " s of 1");
            Ac(WaveFx.Shown[45] > cue0,
                "the parry answers with its own cue: shown " + (WaveFx.Shown[45] - cue0));
            HitData bl1 = new HitData(); bl1.m_damage.m_blunt = 1f;
            EnergyShield.Absorb(bl1);
            Ac(EnergyShield.Regenerating, "a blow inside the guard does not interrupt the recharge");

            // The guard must be reset to 1 s, not extended. Anything above 1.01 s would mean the
            // two guards were added together.
            yield return U3Blow(p, mob, 0.05f, c);
            left = EnergyShield.KeepRecoveryUntil - Time.time;
            Ac(left > 0.5f && left <= 1.01f,
                "a second parry refreshes the guard to 1 s and does not add: "
                + left.ToString("0.##") + " s");

            // Wait past the 1 s guard so the next absorbed blow is outside it.
            yield return W(1.1f);
            HitData bl2 = new HitData(); bl2.m_damage.m_blunt = 1f;
            EnergyShield.Absorb(bl2);
            Ac(!EnergyShield.Regenerating, "after the guard a blow interrupts it again");

            float hp0 = p.GetHealth();
            EnergyShield.Current = 0f;
            // Empty shield with a long guard: health must still drop, so the guard only protects
            // the recharge and does not make the player invulnerable. The blows are unblockable
            // and undodgeable so a parry cannot interfere.
            EnergyShield.KeepRecoveryUntil = Time.time + 5f;
            // At most six hits, stopping as soon as health has fallen by more than 1.
            for (int bites = 0; bites < 6 && p.GetHealth() >= hp0 - 1f; bites++)
            {
                HitData nb = new HitData { m_point = p.GetCenterPoint(),
                    m_dir = p.transform.forward, m_hitType = HitData.HitType.EnemyHit,
                    m_dodgeable = false, m_blockable = false };
                nb.m_damage.m_blunt = 20f;
                nb.SetAttacker(mob);
                p.Damage(nb);
                yield return W(0.2f);
            }
            // Clear the guard so later steps start without it.
            EnergyShield.KeepRecoveryUntil = 0f;
            Ac(p.GetHealth() < hp0 - 1f,
                "no invulnerability: " + hp0.ToString("0") + " -> " + p.GetHealth().ToString("0")
                + " health through the guard");

            // God mode goes back on before cleanup, as at the end of every step.
            p.SetGodMode(true);
            p.SetHealth(p.GetMaxHealth());
            if (mob != null) ZNetScene.instance.Destroy(mob.gameObject);
            p.UnequipItem(b, false);
            p.GetInventory().RemoveItem(b);
            p.GetInventory().RemoveItem(silver);
        }

        static float Left(string state)
        {
            string[] parts = state.Split(' ');
            float value;
            // The value is the third space-separated token. Fewer tokens, or a token that does not
            // parse, returns -1. The invariant culture means a decimal point is always expected.
            if (parts.Length < 3 || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return -1f;
            return value;
        }

        static IEnumerator UseHint1105Step(Player p)
        {
            ErrStart(); acBad = 0;
            Localization loc = Localization.instance;
            List<string> hinted = ObjectDB.instance.m_items
                .Where(g => g != null && g.name.StartsWith("PT_"))
                .Select(g => g.GetComponent<ItemDrop>()?.m_itemData)
                .Where(it => it?.m_shared != null)
                .Where(it =>
                {
                    // Without a localization instance the raw token is checked. The text is
                    // lowercased so matching ignores case.
                    string desc = (loc != null ? loc.Localize(it.m_shared.m_description) : it.m_shared.m_description) ?? "";
                    desc = desc.ToLowerInvariant();
                    return desc.Contains("right-click") || desc.Contains("left-click") || desc.Contains("right click");
                })
                .Select(it => it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name)
                .OrderBy(x => x)
                .ToList();
            Ac(hinted.Count == 0, "descriptions with click instructions: " + hinted.Count
                + " [" + string.Join(AgComma, hinted.ToArray()) + "]");
            foreach (string name in new[] { "PT_WhetstoneBronze", "PT_RunicPunch", "PT_BrandEikthyr" })
            {
                ItemDrop.ItemData it = Give(p, name);
                // A missing item is reported with "?" and does not count as a failure.
                if (it == null)
                {
                    Line("  ? no " + name);
                    continue;
                }
                string hint = PassiveTree.UI.ItemTooltip.UseHintOf(it);
                Ac(!string.IsNullOrEmpty(hint), name + ": use hint «" + hint + "»");
            }
            Clear(p);
            yield return W(0.1f);
            Line("  usehint1105: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)")
                + "; errors: " + ErrStop());
        }

        static void VrProbe(HitData __instance)
        {
            // The hit's total is recorded only while a character hit is in progress. Unlike
            // CombatTotal, it leaves out m_damage.
            if (!Penetration.InCharacterHit) return;
            HitData.DamageTypes d = __instance.m_damage;
            vrPost = d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost
                + d.m_lightning + d.m_poison + d.m_spirit;
        }

        static void VrSet(ref HitData.DamageTypes d, HitData.DamageType t, float v)
        {
            switch (t)
            {
                case HitData.DamageType.Blunt: d.m_blunt = v; return;
                case HitData.DamageType.Slash: d.m_slash = v; return;
                case HitData.DamageType.Pierce: d.m_pierce = v; return;
                case HitData.DamageType.Fire: d.m_fire = v; return;
                case HitData.DamageType.Frost: d.m_frost = v; return;
                case HitData.DamageType.Lightning: d.m_lightning = v; return;
                case HitData.DamageType.Poison: d.m_poison = v; return;
                case HitData.DamageType.Spirit: d.m_spirit = v; return;
            }
        }

        static List<HitData.DamageModPair> VrList(HitData.DamageType t, HitData.DamageModifier m)
        {
            return new List<HitData.DamageModPair> { new HitData.DamageModPair { m_type = t, m_modifier = m } };
        }

        static ItemDrop.ItemData.SharedData VrClone(string prefab)
        {
            ItemDrop.ItemData.SharedData src = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared;
            // MemberwiseClone is protected, so it is called through reflection. The copy is
            // shallow. The callers assign fresh values to the fields they change, so the prefab's
            // shared data is not edited. Reference fields they leave alone are still shared with
            // the prefab.
            return (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(src, null);
        }

        static ItemDrop.ItemData VrGear(string name, ItemDrop.ItemData.ItemType type, List<HitData.DamageModPair> mods)
        {
            // A buckler is the base for shields and a cape for any other type. Armor and set and
            // equip effects are cleared so only the given damage modifiers take effect.
            ItemDrop.ItemData.SharedData s = VrClone(type == ItemDrop.ItemData.ItemType.Shield ? "ShieldBronzeBuckler" : "CapeDeerHide");
            s.m_name = name;
            s.m_itemType = type;
            s.m_damageModifiers = mods;
            s.m_armor = 0f;
            s.m_armorPerLevel = 0f;
            s.m_setStatusEffect = null;
            s.m_equipStatusEffect = null;
            s.m_setName = "";
            return new ItemDrop.ItemData { m_shared = s };
        }

        static SE_Stats VrStatus(string name, List<HitData.DamageModPair> mods)
        {
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = name;
            se.m_name = name;
            // 600 s outlasts any test step.
            se.m_ttl = 600f;
            se.m_mods = mods;
            return se;
        }

        static ItemDrop.ItemData VrMead(string name, SE_Stats se)
        {
            ItemDrop.ItemData.SharedData s = VrClone("MeadFrostResist");
            s.m_name = name;
            s.m_consumeStatusEffect = se;
            // Food values are zeroed so drinking it adds nothing but the status effect.
            s.m_food = 0f;
            s.m_foodStamina = 0f;
            s.m_foodEitr = 0f;
            s.m_foodRegen = 0f;
            return new ItemDrop.ItemData { m_shared = s };
        }

        /// <summary>
        /// As a Harmony prefix, returning false skips the original method and forces the result to
        /// true.
        /// </summary>
        static bool VrTrue(ref bool __result)
        {
            __result = true;
            return false;
        }

        /// <summary>
        /// Prefix that skips the original and reports no effect area.
        /// </summary>
        static bool VrNoArea(ref EffectArea __result)
        {
            __result = null;
            return false;
        }

        static string Sig(List<ItemDrop.ItemData> items)
        {
            // Keys are sorted so the same custom data always gives the same signature regardless
            // of dictionary order. An empty slot is written as "-", and an item with no drop
            // prefab as "?".
            return string.Join("|", items.Select(i => i == null ? "-"
                : (i.m_dropPrefab != null ? i.m_dropPrefab.name : "?") + ":"
                  + string.Join(",", (i.m_customData ?? new Dictionary<string, string>())
                      .OrderBy(kv => kv.Key)
                      .Select(kv => kv.Key + "=" + kv.Value))));
        }

        static string KeyOf(string name)
        {
            string value;
            if (!WorldKeys.Get(name, out value)) return null;
            return value;
        }

        static void KeyBack(string name, string v)
        {
            if (v == null)
            {
                WorldKeys.Remove(name);
                return;
            }
            // Set takes the name and value as a single space-separated string. A null value means
            // the key did not exist, so it is removed instead.
            WorldKeys.Set(name + " " + v);
        }

        static float CombatTotal(HitData.DamageTypes d)
        {
            return d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost
                + d.m_lightning + d.m_poison + d.m_spirit;
        }

        static float Median(List<float> v)
        {
            // An empty list gives 0. An even count averages the two middle values, so [1, 3, 5, 7]
            // gives 4.
            if (v.Count == 0) return 0f;
            List<float> sorted = v.OrderBy(x => x).ToList();
            int n = sorted.Count;
            if (n % 2 == 1) return sorted[n / 2];
            return (sorted[n / 2 - 1] + sorted[n / 2]) / 2f;
        }

        static string ShieldKind(ItemDrop.ItemData.SharedData s, string prefab)
        {
            return PassiveTree.Loot.ItemAscension.ShieldKind(s, prefab);
        }
    }
}
