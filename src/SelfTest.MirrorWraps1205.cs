/*
 * Runs an in-game coroutine self-test of one unique legs item, walking it from its catalogue entry
 * through rolled rows, tooltip text, worn stats, the Haste buff, periodic damage, rune shield
 * restore, minion buffs, kill-triggered chances, the gear module toggle and the localization
 * files. Each check goes through Ac, whose failures are tallied in acBad and printed, along with
 * the errors gathered between ErrStart and ErrStop, as one summary line. Steps share state on
 * purpose: the same item m, the baseline speed0, the thrall and Buffs.ForcedRoll carry from one
 * section to the next, so the sections must run in this order. Waits between steps give the stat
 * sums time to recompute before they are read.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Coroutine driven by the self-test runner; every yield hands control back for a frame or
        /// a timed wait so equipment, buffs and stats can settle.
        /// </summary>
        private static IEnumerator MirrorWraps1205Step(Player p)
        {
            // Starts error capture; ErrStop at the end (or at the early exit) returns what was
            // collected, so the two must stay paired on every exit path.
            ErrStart();
            // Reset before any check, because acBad is the failure count reported in the final
            // line.
            acBad = 0;
            Clear(p);
            // With no arguments the tree rows are cleared, so later sums start from the gear
            // alone.
            Rows();
            Buffs.Clear();
            yield return ToArena(p);
            // A unit test of the same catalogue the arena reads: the item is built straight off
            // the file, five rows rolled into its own quality tier, worn, and the sums are looked
            // up.
            Calm.TestQuiet();
            // Looks the item up by its catalogue id; a null result skips the remaining checks
            // through the early exit below.
            GearDef def = UniqueGear.Find("PT_Unique_MirrorWraps");
            Ac(def != null && def.Kind == "legs" && def.Loot && def.Rows.Count == 5,
                "catalogue: unique legs in loot with five rows" + (def == null ? "" : " (" + def.Rows.Count + ")"));
            // Hands the raw item to the player; the frame yield after it lets it land in the
            // inventory before it is inspected.
            ItemDrop.ItemData m = GiveRaw(p, "PT_Unique_MirrorWraps");
            yield return null;
            // Drops the pt.unid custom-data entry before rarity and rows are read.
            if (m != null && m.m_customData != null) m.m_customData.Remove("pt.unid");
            Ac(m != null && Rarity.Of(m) == ItemRarity.Unique, "the item exists and is unique");
            // Every later step dereferences m and def, so the test ends here with a failure
            // summary if either is missing.
            if (m == null || def == null)
            {
                Line("  mirrorwraps1205: " + acBad + " FAIL(s); errors: " + ErrStop());
                yield break;
            }
            GearEnvelope env = GearEnvelope.Of(m);
            // Every one of the five affixes must carry the catalogue's own TierId, not just any
            // tier.
            Ac(env != null && env.Affixes.Count == 5
                && env.Affixes.All(delegate(GearEnvelope.Affix a) { return a.Tier.Id == def.TierId; }),
                "five rows rolled in the legs' own tier " + def.TierId);
            // Tooltip rows with markup stripped, joined by " / " so the substring checks below can
            // match across all rows at once.
            string rows = string.Join(" / ", ItemTooltip.AffixProbe(m).Select(ItemTooltip.StripTags).ToArray());
            Line("  rows: " + rows);
            Ac(rows.Contains("increased movement speed"), "«increased movement speed» is written");
            Ac(rows.Contains("chance to gain Haste") && rows.Contains("on a nearby kill"),
                "«chance to gain Haste on a nearby kill» is written");
            // A "less" damage row is written as a multiplier, so 15-25% less shows as ×0.75 to
            // ×0.85; the regex accepts ×0.7… or ×0.8….
            Ac(Regex.IsMatch(rows, @"×0\.[78]\d* damage over time taken while you have Haste"),
                "«×0.75-0.85 damage over time taken while you have Haste» is written " +
                "(a «less» row reads as its multiplier)");
            Ac(rows.Contains("of maximum rune shield") && rows.Contains("when you gain Haste"),
                "«Restore … of maximum rune shield when you gain Haste» is written");
            // Rejecting "100%" ensures the guaranteed minion grant is phrased without a chance
            // figure.
            Ac(rows.Contains("Your minions gain Haste and Furor") && !rows.Contains("100%"),
                "«Your minions gain Haste and Furor» is written, not «100% chance»");
            // The gear adds its five rows on top of whatever the tree is holding.
            ((Humanoid)p).UnequipAllItems();
            // Everything is unequipped before the baseline is taken, so speed0 holds no gear
            // contribution.
            yield return W(0.2f);
            // A flat 400 rune shield gives the shield-restore step a maximum to measure against;
            // that step requires more than 100.
            Rows(new Mod(Stat.ShieldFlat, 400f));
            yield return W(ArenaBumpsMax);

            // --- the movement speed, up to eight percent, in the same sum ------------------
            float speed0 = Progress.Current.Stats.Get(Stat.MoveSpeedPct);
            ((Humanoid)p).EquipItem(m);
            // Half a second for the equip to feed into Progress.Current.Stats.
            yield return W(0.5f);
            StatSet stats0 = Progress.Current.Stats;
            float ms = stats0.Get(Stat.MoveSpeedPct) - speed0;
            // Bounds 0.049 to 0.081 allow float slack around the rolled 5-8%.
            Ac(((Humanoid)p).IsItemEquiped(m) && ms >= 0.049f && ms <= 0.081f,
                string.Format("worn: {0:P1} increased movement speed (5-8%)", ms));
            // The kill-chance row must contribute nothing to the plain Haste sum; it counts only
            // when its event is named, as in the chance test further down.
            Ac(stats0.Get(Stat.BuffChancePct, Subjects.Of(Subject.Haste).Slotted()) <= 0.0001f,
                string.Format("the chance row holds nothing outside its event ({0:P0})",
                    stats0.Get(Stat.BuffChancePct, Subjects.Of(Subject.Haste).Slotted())));

            // --- Haste itself, in the same sum ---------------------------------------------
            Buffs.ForcedRoll = 0.99f;
            // Despite its name, this is the movement speed with the legs worn; Haste's bonus is
            // measured as the rise above it.
            float armour0 = stats0.Get(Stat.MoveSpeedPct);
            int before = Buffs.Gains;
            Buffs.Gain(Subject.Haste);
            yield return W(ArenaBumpsMax);
            StatSet stats1 = Progress.Current.Stats;
            float ms2 = stats1.Get(Stat.MoveSpeedPct) - armour0;
            float haste = Tunables.Of("haste.move-speed");
            Ac(Buffs.Has(Subject.Haste) && Mathf.Abs(ms2 - haste) < 0.002f,
                string.Format("Haste: +{0:P0} increased movement speed (knob {1:P0}), in the same sum",
                    ms2, haste));
            Ac(Conditions.Active(Condition.Buffed, 0f, Subject.Haste)
                && !Conditions.Active(Condition.Buffed, 0f, Subject.Furor),
                "«while you have Haste» holds, «while you have Furor» does not");
            // Full duration under stats1; the refresh check uses it as the ceiling for the time
            // left.
            float dur = Buffs.Duration(Buffs.Of(Subject.Haste), stats1);
            yield return W(1f);
            float left0 = Buffs.Left(Subject.Haste);
            Buffs.Gain(Subject.Haste);
            yield return W(0.2f);
            StatSet stats2 = Progress.Current.Stats;
            float ms3 = stats2.Get(Stat.MoveSpeedPct) - armour0;
            float left1 = Buffs.Left(Subject.Haste);
            // After a one-second wait, left0 is roughly dur-1; a refresh must lift the remainder
            // by more than 0.5 s but never past dur, and the speed must still equal one knob's
            // worth, so Haste refreshes rather than stacks.
            Ac(Mathf.Abs(ms3 - haste) < 0.002f && left1 > left0 + 0.5f && left1 <= dur + 0.01f,
                string.Format("gained again: still +{0:P0} (no stack), time {1:0.0} -> {2:0.0} s of {3:0.0}",
                    ms3, left0, left1, dur));
            // Both the first gain and the refresh count, so the counter rises by exactly 2.
            Ac(Buffs.Gains - before == 2, string.Format("two gains counted ({0})", Buffs.Gains - before));

            // --- the status strip, and the reader ------------------------------------------
            StatusEffect status = p.GetSEMan().GetStatusEffect(
                "PassiveTree_Haste".GetStableHashCode());
            // The status effect is found by the stable hash of its name, as the game's status
            // manager keys them.
            Ac(status != null && status.m_icon != null && !string.IsNullOrEmpty(status.m_tooltip)
                && ItemTooltip.StripTags(status.m_tooltip).Contains("movement speed"),
                "the status strip shows Haste with an icon and its term's text"
                + (status != null ? ": " + ItemTooltip.StripTags(status.m_tooltip) : ""));
            // A leftover "{" in the rendered haste text would mean a placeholder was left
            // unfilled.
            Ac(Wiki.Find("haste") != null && Wiki.Find("furor") != null
                && Wiki.Find("nearby-kill") != null
                && !Wiki.Find("haste").Read.Contains("{"),
                "terms haste, furor, nearby-kill; numbers filled in: "
                + (Wiki.Find("haste") != null ? Wiki.Find("haste").Read : ""));

            // --- hasted: periodic damage the wearer takes counts runs lower ----------------
            float factor = PeriodicTaken.Factor(stats2);
            HitData tick = new HitData();
            tick.m_hitType = HitData.HitType.Burning;
            tick.m_damage.m_fire = 10f;
            float before_tick = p.GetHealth();
            // The shield is emptied so the tick is taken as damage to the player.
            EnergyShield.Current = 0f;
            p.ApplyDamage(tick, false, false, HitData.DamageModifier.Normal);
            // LastFactor must equal the computed factor, proving the real ApplyDamage path used
            // the same multiplier.
            Ac(factor >= 0.749f && factor <= 0.851f
                && Mathf.Abs(PeriodicTaken.LastFactor - factor) < 0.001f,
                string.Format(
                    "hasted: a burning tick takes ×{0:0.00} (15-25% less), the tick on the player took ×{1:0.00} (10 fire -> {2:0.##})",
                    factor, PeriodicTaken.LastFactor, tick.m_damage.m_fire));
            HitData hit = new HitData();
            hit.m_hitType = HitData.HitType.EnemyHit;
            hit.m_damage.m_blunt = 10f;
            Ac(!PeriodicTaken.IsTick(hit) && PeriodicTaken.IsTick(tick), "a hit is not a tick");
            // Laid back: the burn his resistance had not quite absorbed is not his.
            p.SetHealth(Mathf.Max(before_tick, p.GetHealth()));

            // --- the minions: the banner, and the tooltip's own reading --------------------
            StarterStaves.Call call = StarterStaves.CallOf("PT_StaffBoneCall");
            Vector3 fwd = p.transform.forward;
            // Flattening the forward vector keeps the summon spot two metres ahead at the player's
            // own height, even when looking up or down.
            fwd.y = 0f;
            fwd.Normalize();
            // The Eitr to cast with: the thrall is summoned on the spot, two metres ahead.
            Rows(new Mod(Stat.ShieldFlat, 400f), new Mod(Stat.MaxEitrFlat, 2500f) { Form = Form.Flat });
            yield return W(0.4f);
            // Food is recomputed so the new Eitr maximum applies before AddEitr fills it.
            Effects.RecomputeFood(p);
            ((Character)p).AddEitr(99999f);
            Character thrall = null;
            StarterStaves.Summon(p, call, 1, p.transform.position + fwd * 2f, out thrall, false, 1, null, -1f);
            yield return W(ArenaFlat);
            Ac(thrall != null && CreatureBonuses.Of(thrall).Minion
                && CreatureBonuses.Of(thrall).Keeper == p, "a thrall of the wearer stands by");
            // Haste from the earlier steps is cleared so the next Gain is a fresh gain that fires
            // its own effects.
            Buffs.Clear();
            yield return W(ArenaBumpsMax);

            // --- one shield, one keeps what is there, a later one works again -------------
            OwnerCooldowns.Reset(p, "cd:", true);
            StatSet minStats = Progress.Current.Stats;
            float max_shield = EnergyShield.Max;
            EnergyShield.Current = 0f;
            int mins_before = Buffs.MinionGains;
            // The thrall's speeds are read before the gain.
            float dand0 = thrall != null ? CreatureBonuses.MinionAttackSpeed(thrall) : 0f;
            float hand0 = thrall != null ? CreatureBonuses.MinionMoveSpeed(thrall) : 0f;
            Buffs.Gain(Subject.Haste);
            // Read before any yield, so the restore must happen inside Gain itself.
            float shield_now = EnergyShield.Current;
            yield return null;
            // With a 400 maximum, 3-5% is 12 to 20, accepted from 11.5 to 20.5.
            Ac(max_shield > 100f
                && shield_now >= max_shield * 0.03f - 0.5f
                && shield_now <= max_shield * 0.05f + 0.5f,
                string.Format("gaining Haste restores {0:0.#} of {1:0} rune shield ({2:P1}, 3-5%)",
                    shield_now, max_shield, shield_now / Mathf.Max(1f, max_shield)));
            // One Haste gain grants two minion buffs, Haste and Furor, hence exactly 2.
            Ac(Buffs.MinionGains - mins_before == 2
                && Buffs.MinionsLeft(Subject.Haste) > 0f && Buffs.MinionsLeft(Subject.Furor) > 0f,
                string.Format("the minions gain Haste and Furor ({0} grants)", Buffs.MinionGains - mins_before));
            float shield_mid = EnergyShield.Current;
            int mins_mid = Buffs.MinionGains;
            Buffs.Gain(Subject.Haste);
            float shield_back = EnergyShield.Current;
            // A second gain inside the lockout must change neither the shield nor the grant count.
            Ac(Mathf.Abs(shield_back - shield_mid) < 0.01f && Buffs.MinionGains == mins_mid,
                string.Format("again within the second: nothing more ({0:0.#} -> {1:0.#}, {2} grants)",
                    shield_mid, shield_back, Buffs.MinionGains - mins_mid));
            yield return null;
            // 1.1 s clears the one-second lockout.
            yield return W(1.1f);
            // Starting 1 below the maximum means a 3-5% restore would overshoot, so the shield
            // must stop exactly at the maximum.
            EnergyShield.Current = max_shield - 1f;
            Buffs.Gain(Subject.Haste);
            float shield_cap = EnergyShield.Current;
            Ac(shield_cap <= max_shield + 0.01f && shield_cap >= max_shield - 0.01f && Buffs.MinionGains > mins_mid,
                string.Format("a second later it works again, up to the maximum and no further ({0:0.#} / {1:0.#})",
                    shield_cap, max_shield));
            yield return null;
            // The minions' rows are live.
            minStats = Progress.Current.Stats;
            // Minion-scoped sums: these read what the keeper's rows give minions, apart from what
            // the thrall itself reports.
            Subjects min = Subjects.Of(Subject.Minion).Slotted();
            float mms = minStats.Get(Stat.MoveSpeedPct, min);
            float mas = minStats.Get(Stat.AttackSpeedPct, min);
            Ac(mms >= Tunables.Of("haste.move-speed") - 0.002f
                && mas >= Tunables.Of("furor.skill-speed") - 0.002f,
                string.Format("the keeper's minion rows: +{0:P0} movement speed, +{1:P0} attack speed",
                    mms, mas));
            // Gives the thrall time to pick up the keeper's state before its own speeds are read.
            yield return W(0.6f);
            if (thrall != null)
            {
                float dand = CreatureBonuses.MinionAttackSpeed(thrall);
                float hand = CreatureBonuses.MinionMoveSpeed(thrall);
                Ac(dand - dand0 >= Tunables.Of("furor.skill-speed") - 0.002f
                    && hand - hand0 >= Tunables.Of("haste.move-speed") - 0.002f,
                    string.Format("the thrall reads its keeper's ZDO: attack speed {0:P0} -> {1:P0}, movement speed {2:P0} -> {3:P0}",
                        dand0, dand, hand0, hand));
            }
            Buffs.Clear();

            // --- a kill near the wearer: the roll is forced, the event is not --------------
            Buffs.ForcedRoll = 0.99f;
            float radius = Tunables.Of("kill.nearby-radius");
            // A kill at half the nearby radius counts as near; the one at 1.6 times the radius
            // below counts as far.
            Character near = Slain(radius * 0.5f);
            ZDOID nearId = near.GetZDOID();
            Events.Since(Trigger.KillNearby);
            yield return SlainActor(near, p);
            Ac(Buffs.LastNearby == nearId && Events.Since(Trigger.KillNearby) < 2f,
                string.Format("your kill at {0:0} m is a nearby kill", radius * 0.5f));
            Character far = Slain(radius * 1.6f);
            ZDOID farId = far.GetZDOID();
            yield return SlainActor(far, p);
            Ac(Buffs.LastNearby != farId,
                string.Format("your kill at {0:0} m is not", radius * 1.6f));
            if (thrall != null)
            {
                Character many = Slain(radius * 0.4f);
                ZDOID manyId = many.GetZDOID();
                // The thrall is the killer here, checking that a minion's kill near the wearer
                // also counts.
                yield return SlainActor(many, thrall);
                Ac(Buffs.LastNearby == manyId, "your thrall's kill near you counts too");
            }
            // The other end of the chain, with nothing real in it: kill -> check -> gain.
            Buffs.Clear();
            yield return null;
            // A roll of 0 is a sure success and 0.99 a sure miss, as the two checks that follow
            // require.
            Buffs.ForcedRoll = 0f;
            EventNet.Local(Trigger.KillNearby, true);
            yield return null;
            Ac(Buffs.Has(Subject.Haste), "a nearby kill with a sure roll gains Haste");
            Buffs.Clear();
            yield return null;
            Buffs.ForcedRoll = 0.99f;
            EventNet.Local(Trigger.KillNearby, true);
            yield return null;
            Ac(!Buffs.Has(Subject.Haste), "a nearby kill with a miss does not");

            // --- about a chance a kill: the chance row, rolled a few thousand times --------
            Buffs.ForcedRoll = -1f;
            float chance = Progress.Current.Stats.Get(
                Stat.BuffChancePct, Subjects.Of(Subject.Haste).Slotted().On(Trigger.KillNearby));
            int gains_before = Buffs.Gains;
            // With a 10% chance, 3000 kills expect about 300 gains; anything strictly between 210
            // and 390 passes (±30%).
            int rolls = 3000;
            for (int i = 0; i < rolls; i++)
            {
                EventNet.Local(Trigger.KillNearby, true);
                // Yields every hundredth event, 30 frames in all, so the loop does not hold a
                // single frame.
                if (i % 100 == 99) yield return null;
            }
            int got = Buffs.Gains - gains_before;
            Ac(chance >= 0.099f && chance <= 0.151f
                && got > rolls * chance * 0.7f && got < rolls * chance * 1.3f,
                string.Format("{0:P0} chance a nearby kill: {1} Haste in {2} kills (expected about {3:0})",
                    chance, got, rolls, rolls * chance));

            // --- the equipment module off keeps the rows -----------------------------------
            if (PassiveTree.Gear.Module.Enabled != null)
            {
                Buffs.Clear();
                bool saved = PassiveTree.Gear.Module.Enabled.Value;
                PassiveTree.Gear.Module.Enabled.Value = false;
                yield return W(0.5f);
                ((Humanoid)p).UnequipAllItems();
                yield return W(0.2f);
                ((Humanoid)p).EquipItem(m);
                yield return W(0.5f);
                // Compared against speed0 from before the first equip, so only the legs'
                // contribution is measured.
                float off = Progress.Current.Stats.Get(Stat.MoveSpeedPct) - speed0;
                Ac(off >= 0.049f, string.Format(
                    "with the equipment module off the legs still give {0:P1} movement speed", off));
                PassiveTree.Gear.Module.Enabled.Value = saved;
                yield return W(0.5f);
            }

            // The localization folder sits next to the plugin assembly; ?? "" keeps Path.Combine
            // from getting a null directory.
            string dir = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "", "Localization");
            foreach (string lang in new[] { "english", "russian" })
            {
                string file = Path.Combine(dir, lang + ".txt");
                // A missing file reads as empty, which fails the check through text.Length.
                string text = File.Exists(file) ? File.ReadAllText(file) : "";
                string[] missing = new[] {
                    "@wiki.haste.title", "@wiki.haste.text", "@wiki.furor.title", "@wiki.furor.text",
                    "@wiki.nearby-kill.title", "@status.Haste.name", "@status.MinionFuror.name",
                    "@trigger.HasteGained", "@trigger.KillNearby", "@cond.Buffed",
                    "@module.BuffChance.Haste.phrase", "@module.BuffChance.Minion.Haste.Furor.phrase.sure",
                    "@module.DamageTakenPct.Periodic.phrase", "@item.PT_Unique_MirrorWraps.name",
                    "@item.PT_Unique_MirrorWraps.quote"
                }.Where(delegate(string k) { return text.IndexOf("\n" + k + "\t", StringComparison.Ordinal) < 0; }).ToArray();
                Ac(text.Length > 0 && missing.Length == 0,
                    lang + ": terms, statuses, triggers and phrases are written" + (missing.Length != 0 ? " - missing " + string.Join(AgComma, missing) : ""));
            }

            // Ac is passed in so its checks count in the same acBad tally.
            MirrorBossRoll("PT_Unique_MirrorWraps", 11, Ac);

            // Unforced rolls and cleared buffs, so later tests start without this one's state.
            Buffs.ForcedRoll = -1f;
            Buffs.Clear();
            if (thrall != null) Gone(thrall);
            ((Humanoid)p).UnequipAllItems();
            Clear(p);
            Rows();
            Calm.TestQuiet();
            yield return W(0.2f);
            // Reports OK only when acBad is zero; the errors come from ErrStop, which closes the
            // capture opened at the start.
            Line("  mirrorwraps1205: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
