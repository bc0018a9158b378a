/*
 * Runs two developer self-tests as coroutines. The sweep removes what a fight leaves in an area:
 * non-player creatures, ragdolls, projectiles, free-standing clouds and, with world set, networked
 * item drops and player-built pieces. It waits two frames, makes a second pass if creatures
 * remain, and logs one line of counts. The enchantment step first checks the enchantment table. It
 * then turns on one enchantment at a time against a dummy, checks the counters and state each one
 * changes, and logs a pass or fail tally together with the error count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using PassiveTree.RunicCraft;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Nothing is counted until Remove reports success. Creatures are also tallied by name into
        /// mobs, and placed pieces into held, for the report.
        /// </summary>
        private static System.Collections.IEnumerator Sweep(Vector3 at, float radius, bool world, string where)
        {
            float r2 = radius * radius;
            var mobs = new Dictionary<string, int>();
            var held = new Dictionary<string, int>();
            int ragdolls = 0, shots = 0, drops = 0;
            // The loop walks an array copy of the character list, not the live list it removes
            // from.
            foreach (Character c in Character.GetAllCharacters().ToArray())
            {
                if (c != null && !c.IsPlayer() && InArea(c.transform.position))
                {
                    GameObject go = c.gameObject;
                    if (Remove(go)) Count(mobs, go);
                }
            }
            foreach (Ragdoll ragdoll in Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None))
                if (ragdoll != null && InArea(ragdoll.transform.position) && Remove(ragdoll.gameObject))
                    ragdolls++;
            foreach (Projectile p in Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None))
                if (p != null && InArea(p.transform.position) && Remove(p.gameObject))
                    shots++;
            // Only free-standing clouds count here. An Aoe anywhere under a Character is left in
            // place.
            foreach (Aoe aoe in Object.FindObjectsByType<Aoe>(FindObjectsSortMode.None))
                if (aoe != null && aoe.GetComponentInParent<Character>() == null && InArea(aoe.transform.position) && Remove(aoe.gameObject))
                    shots++;
            if (world)
            {
                // Drops held under a Character are skipped. Only drops with a valid ZNetView are
                // removed and counted.
                foreach (ItemDrop item in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    if (item != null && item.GetComponentInParent<Character>() == null)
                    {
                        ZNetView z = item.GetComponent<ZNetView>();
                        if (z != null && z.IsValid() && InArea(item.transform.position) && Remove(item.gameObject))
                            drops++;
                    }
                var found = new List<Piece>();
                Piece.GetAllPiecesInRadius(at, radius, found);
                foreach (Piece piece in found)
                {
                    // Only pieces a player placed are taken, and none that sit under a Player
                    // object.
                    if (piece == null || !piece.IsPlacedByPlayer() || piece.GetComponentInParent<Player>() != null) continue;
                    GameObject go = piece.gameObject;
                    if (Remove(go)) Count(held, go);
                }
            }
            // The two frames give the removals time to take effect before CreaturesNear counts
            // what is still there.
            yield return null;
            yield return null;
            int left = CreaturesNear(at, radius);
            // The second pass removes without counting, so mobs reports only the first pass. Left
            // is measured again after two more frames.
            if (left > 0)
            {
                foreach (Character c in Character.GetAllCharacters().ToArray())
                    if (c != null && !c.IsPlayer() && InArea(c.transform.position)) Remove(c.gameObject);
                yield return null;
                yield return null;
                left = CreaturesNear(at, radius);
            }
            int totalMobs = mobs.Values.Sum();
            // Item drops and pieces appear in the line only when world is set. The line ends with
            // a warning count if creatures remain, or "none left" otherwise.
            Line("  sweep " + where + " (" + radius.ToString("0") + " m): removed " + totalMobs + " creature(s)"
                + Names(mobs) + AgComma + ragdolls + " ragdoll(s), " + shots + " projectile(s)/cloud(s)"
                + (!world ? "" : AgComma + drops + " item drop(s), " + held.Values.Sum() + " player piece(s)" + Names(held))
                + (left > 0 ? "; ! " + left + " creature(s) still there" : "; none left"));

            // A zero radius gives r2 = 0, which matches every position. With radius 10, r2 = 100,
            // and a point offset (8, 0, 6) has sqrMagnitude 100, so it is counted, since the
            // comparison is inclusive.
            bool InArea(Vector3 pos) => r2 <= 0f || (pos - at).sqrMagnitude <= r2;
        }

        /// <summary>
        /// What the enchantments do when they run: every row's own T0, then
        /// Anvil, Last Breath, Antidote, Answering Heat, Rime, Grounding, Shade,
        /// Cruel Eye, Rhythm with First Blood and Light Step, each checked on
        /// an actual dummy. Removes the rows when done.
        /// </summary>
        private static IEnumerator T0EnchantsStep(Player p)
        {
            // ErrStart pairs with the ErrStop in the final log line. AcBad starts at zero so that
            // line reports only this step's failures.
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows();
            yield return ToArena(p);
            var ids = new[] { "weapon.local-damage", "weapon.local-attack-speed", "weapon.local-crit-flat", "armour.local-armour",
                "armour.local-evasion", "gear.max-health", "gear.fire-resist", "gear.frost-resist",
                "gear.lightning-resist", "gear.poison-resist", "legs.move-speed" };
            var rows = Enchants.Rows;
            // Gated lists the expected ids that have no row. The check passes only when that list
            // is empty, and its message names the missing ids.
            var gated = ids.Where(s => !rows.Any(x => x.Def.Id == s)).ToList();
            Ac(gated.Count == 0, "every row has its own T0: " + string.Join(AgComma, gated));
            // Index 5 is the slot this step reads as T0, here and as Owners[5] below. If the
            // durability row is missing, ?. yields null and the check fails.
            Ac(rows.FirstOrDefault(x => x.Def.Id == "gear.durability")?.Tiers[5] != null,
                "durability keeps Unbreakable as T0");
            // A row fails this check if any part of its id names one of these whole-count chances.
            Ac(!rows.Any(x => x.Def.Id.Contains("extra-projectile") || x.Def.Id.Contains("pierce-chance")
                || x.Def.Id.Contains("chain-chance") || x.Def.Id.Contains("ricochet-chance")),
                "no whole-count chance rows among enchantments");
            foreach (string id in ids)
            {
                Enchants.Row r = rows.FirstOrDefault(x => x.Def.Id == id);
                if (r == null) continue;
                Line("  " + id + " T0: " + Enchants.Line(r.Owners[5], "#", false));
            }
            var foe = C1029Dummy(p, 3f);
            yield return W(0.4f);
            // Without a dummy, the step records a failure and ends here.
            if (foe == null)
            {
                Ac(false, "no dummy");
                Clear(p);
                Rows();
                Line("  t0enchants: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
                yield break;
            }
            float max = p.GetMaxHealth();
            Rows(Jou(Stat.EnchantAnvil));
            yield return W(0.2f);
            // With max health 100, the hits are 3 and 20 blunt. The small hit must deal exactly 0
            // and raise Anvils by exactly one. The larger hit's damage is only reported.
            int crops0 = EnchantZero.Anvils;
            float shaved = Dealt(new HitData.DamageTypes { m_blunt = max * 0.03f });
            float kept = Dealt(new HitData.DamageTypes { m_blunt = max * 0.2f });
            Ac(shaved == 0 && EnchantZero.Anvils == crops0 + 1, $"Anvil: a 3% hit took {shaved:0.#}, a 20% hit passed the rule (held {EnchantZero.Anvils - crops0} of 2; the rune shield may take the rest, {kept:0.#})");
            Rows(Jou(Stat.EnchantLastBreath));
            yield return W(0.2f);
            // The player starts at full health. A hit of three times max health (300 at max 100),
            // attributed to the dummy, must leave the player alive with health between LumShare
            // and 1.1, and raise Saves by one.
            p.SetHealth(max);
            var fall = new HitData { m_hitType = HitData.HitType.EnemyHit };
            fall.m_damage.m_blunt = max * 3f;
            fall.SetAttacker(foe);
            int saves0 = EnchantZero.Saves;
            p.ApplyDamage(fall, showDamageText: false, triggerEffects: false);
            Ac(p.GetHealth() >= LumShare && p.GetHealth() <= 1.1f && !p.IsDead() && EnchantZero.Saves == saves0 + 1,
                $"Last Breath: left {p.GetHealth():0.#} after a lethal hit");
            p.SetHealth(max);
            Rows(Jou(Stat.EnchantAntidote));
            yield return W(0.2f);
            // A poison tick of 8 passes at 6.01 or less, a cut of at least a quarter. The extra
            // 0.01 allows for float rounding.
            float cured = Dealt(new HitData.DamageTypes { m_damage = 8f }, HitData.HitType.Poisoned);
            Ac(EnchantZero.Antidotes > 0 && cured <= 6.01f, $"Antidote: a poison tick of 8 took {cured:0.#}");
            Rows(Jou(Stat.EnchantAnsweringHeat));
            yield return W(0.7f);
            // A 40-fire hit, then a wait of ArenaBumpsMax, after which the dummy must carry the
            // burning effect.
            Dealt(new HitData.DamageTypes { m_fire = 40f }, ranged: true);
            yield return W(ArenaBumpsMax);
            Ac(foe.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning), $"Answering Heat: the attacker burns {foe.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning)}");
            Rows(Jou(Stat.EnchantRime));
            yield return W(0.7f);
            Dealt(new HitData.DamageTypes { m_blunt = 40f });
            yield return W(ArenaBumpsMax);
            Ac(foe.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectFrost), $"Rime: the attacker is chilled {foe.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectFrost)}");
            Rows(Jou(Stat.EnchantGrounding));
            yield return W(0.2f);
            // A lightning hit must raise Charge above its earlier value, and Grounded must report
            // true for the player.
            float stamina = EnchantZero.Charge;
            Dealt(new HitData.DamageTypes { m_lightning = 40f });
            Ac(EnchantZero.Charge > stamina && EnchantZero.Grounded(p), $"Grounding: charge {EnchantZero.Charge:0.#}, no shock on you");
            Rows(Jou(Stat.EnchantShade));
            yield return W(0.2f);
            // Ghost mode is read at once after Evaded. It must be on then and off again 1.3 s
            // later.
            EnchantZero.Evaded(foe);
            bool hidden = p.InGhostMode();
            yield return W(1.3f);
            Ac(hidden && !p.InGhostMode(), $"Shade: hidden {hidden}, then back");
            foe.SetMaxHealth(3000f);
            foe.SetHealth(3000f);
            // If AddStatusEffect returns null, the burn already on the dummy is fetched instead.
            // Either way, burn is the effect whose m_ttl is compared.
            StatusEffect burn = (foe.GetSEMan().AddStatusEffect(SEMan.s_statusEffectBurning, true) ?? foe.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning));
            yield return W(0.2f);
            if (burn != null)
            {
                float was = burn.m_ttl;
                // Prolong must leave the burn's remaining time longer than before.
                EnchantZero.Prolong(foe, 2f);
                Ac(burn.m_ttl > was, $"Cruel Eye: a burn lasts {was:0.#} -> {burn.m_ttl:0.#}");
            }
            else Ac(false, "no burning on the dummy");
            Rows(Jou(Stat.EnchantRhythm), Jou(Stat.EnchantFirstBlood));
            yield return W(0.2f);
            foe.SetHealth(foe.GetMaxHealth());
            ItemDrop.ItemData sword = Give(p, "SwordIron");
            yield return Wield(p, sword, 4f);
            yield return W(ArenaBumpsMax);
            int blood0 = EnchantZero.FirstBloods;
            // Each of three swings puts the player 1.4 m from the dummy, facing it along a flat
            // vector with y zeroed. Stamina is topped up before the swing, and 1.3 s passes
            // between swings.
            for (int k = 0; k < 3; k++)
            {
                Vector3 look = foe.transform.position - p.transform.position;
                look.y = 0;
                RcLook(p, look.normalized);
                p.transform.position = foe.transform.position - look.normalized * 1.4f;
                p.AddStamina(999f);
                p.StartAttack(null, false);
                yield return W(1.3f);
            }
            float rhythm = EnchantZero.Rhythm(Progress.Current?.Stats);
            // Over those three swings, First Blood must fire exactly once and Rhythm must reach at
            // least 3%.
            Ac(EnchantZero.FirstBloods - blood0 == 1 && rhythm >= 0.03f,
                $"First Blood fired {EnchantZero.FirstBloods - blood0} (1), Rhythm {rhythm:P0} after a series");
            int miss0 = EnchantZero.RhythmMisses;
            Vector3 away = p.transform.position - foe.transform.position;
            away.y = 0;
            // The player faces away from the dummy and swings until a miss is counted, at most
            // four times.
            for (int k = 0; k < 4 && EnchantZero.RhythmMisses == miss0; k++)
            {
                RcLook(p, away.normalized);
                yield return W(0.4f);
                p.AddStamina(999f);
                p.StartAttack(null, false);
                yield return W(1.3f);
            }
            // The check passes when a miss has been counted and Rhythm has dropped back to 0.
            Ac(EnchantZero.RhythmMisses > miss0 && EnchantZero.Rhythm(Progress.Current?.Stats) == 0,
                $"Rhythm: a miss ends the series ({EnchantZero.RhythmMisses - miss0} misses, {EnchantZero.Rhythm(Progress.Current?.Stats):P0} left)");
            // The same NetArena, holding the reflected ApplyLiquidResistance method, is passed by
            // ref to both speed measurements.
            var net = new NetArena { resist = AccessTools.Method(typeof(Character), "ApplyLiquidResistance") };
            Rows();
            yield return W(0.2f);
            // The first speed is measured with no rows active and must stay under 4.5. With Light
            // Step active, the speed must equal 5 within Mathf.Approximately's tolerance.
            float grass = NetSpeed(ref net);
            Rows(Jou(Stat.EnchantLightStep));
            yield return W(0.2f);
            float swim = NetSpeed(ref net);
            Ac(grass < 4.5f && Mathf.Approximately(swim, 5f),
                $"Light Step: speed 5 in water stays {swim:0.##}, without it {grass:0.##}");
            net = default;
            // The dummy is destroyed through ZNetScene, then the player and rows are cleared
            // before the summary line.
            ZNetScene.instance.Destroy(foe.gameObject);
            Clear(p);
            Rows();
            Line("  t0enchants: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());

            static Mod Jou(Stat st) => new Mod(st, 1f, false) { Form = Form.Flat };

            // Healing to full first makes the drop in health the damage taken.
            float Dealt(HitData.DamageTypes d, HitData.HitType type = HitData.HitType.EnemyHit, bool ranged = false)
            {
                p.SetHealth(p.GetMaxHealth());
                float before = p.GetHealth();
                var hit = new HitData { m_damage = d, m_hitType = type, m_ranged = ranged, m_point = p.GetCenterPoint() };
                hit.SetAttacker(foe);
                p.ApplyDamage(hit, false, false, HitData.DamageModifier.Normal);
                return before - p.GetHealth();
            }

            // Depth is forced to 1.0; the method writes the slowed speed back into args[0].
            float NetSpeed(ref NetArena a)
            {
                p.m_cashedInLiquidDepth = 1.0f;
                var args = new object[] { 5f };
                a.resist.Invoke(p, args);
                return (float)args[0];
            }
        }

        private struct NetArena
        {
            public System.Reflection.MethodInfo resist;
        }
    }
}
