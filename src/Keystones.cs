/*
 * Keeps the local player's own burning status lit for as long as the always-burning keystone
 * works, and replaces the damage of each of its ticks with an amount computed from current health
 * and the stat rows. A FixedUpdate postfix finds or adds the burning effect every frame and
 * refreshes it; when the keystone lapses, it removes the effect only once nothing is left to burn.
 * Around each burn update, a prefix swaps the engine's per-hit fire and spirit values for the
 * computed tick and raises the shared ownTick flag. The postfix then restores the engine's own
 * remaining-damage bookkeeping and clears the flag. While ownTick is set, further patches cap the
 * tick so health stays at 1 or more and suppress the damage flash; a separate first-priority patch
 * zeroes spirit and poison on every hit under Soul Vessel.
 */
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using PassiveTree.Gems;

namespace PassiveTree
{
    public static class Keystones
    {
        /// <summary>
        /// Null when no progress is loaded; SpiritImmunity guards for that with the
        /// null-conditional.
        /// </summary>
        static StatSet S => Progress.Current?.Stats;

        /// <summary>
        /// The burning effect last found or added on the local player. Maintain and Teardown share
        /// it, and it is cleared whenever the keystone lapses or that player is destroyed.
        /// </summary>
        static SE_Burning maintained;
        /// <summary>
        /// Damage from ticks too small to deal alone, summed by NativeBurn until the total passes
        /// 0.1. It is reset to default whenever a tick is dealt, the engine's own burn outweighs
        /// the keystone's, or the keystone stops.
        /// </summary>
        static HitData.DamageTypes tinyBurn;

        // A keystone is there only while you've actually got it built, on yourself.
        static bool Active(Character c) =>
            c == Player.m_localPlayer && c != null && !c.IsDead() &&
            c.m_nview != null && c.m_nview.IsOwner() && GemGrants.Working(Stat.AlwaysBurning);

        // The eternal pyre is handed out as a granted gift gem.
        internal static IEnumerable<GemDef> GrantedGems()
        {
            // Grants the same Stat.AlwaysBurning row that Active asks GemGrants.Working about.
            yield return GemCatalog.Grant("granted-eternal-pyre", "Eternal Pyre",
                Role.Gift, Stat.AlwaysBurning, ActionSlot.None, null,
                Tag.Damage | Tag.Area | Tag.Ailment | Tag.Fire | Tag.Periodic | Tag.Aura | Tag.SelfHarm,
                new[] { Subject.Fire, Subject.Burning }, "v2m:newtry-keystone-own11150",
                "You burn forever with your own ignite: it burns a share of your current health each second, "
                + "your fire and burning rows apply to it, fire resistance lowers it and water cannot put it out. "
                + "It never kills you: it always leaves you 1 health. Pale Flame converts your own ignite to "
                + "spirit. The converted portion benefits from fire and spirit damage, uses spirit resistance, "
                + "and feeds Answering Heat as ignite damage.");
        }

        // THIS pyre only, and only while it's held: every other burn keeps its own behaviour.
        static bool Ours(SE_Burning b) =>
            b != null && b.NameHash() == SEMan.s_statusEffectBurning && Active(b.m_character);

        /// <summary>
        /// True only for the local player's own burning effect while the keystone is active; any
        /// other status, or another character's burn, gives false.
        /// </summary>
        public static bool Maintained(StatusEffect se) => se is SE_Burning b && Ours(b);

        /// <summary>
        /// The Player cast gives null for a non-player, and that null is passed to
        /// DamagingAilments.IgniteAsSpirit as it is.
        /// </summary>
        internal static bool OwnSpirit(Character c) =>
            c != null && Active(c) && DamagingAilments.IgniteAsSpirit(c as Player);

        /// <summary>
        /// A missing player counts as zero health, which makes the base burn zero.
        /// </summary>
        public static float OwnBurnPerSecond(Player p, StatSet s) =>
            OwnBurnPerSecond(p != null ? p.GetHealth() : 0f, s);

        /// <summary>
        /// A null stat set gives 0; otherwise this is the sum of the fire and spirit parts from
        /// OwnBurnDamage.
        /// </summary>
        public static float OwnBurnPerSecond(float health, StatSet s) =>
            s == null ? 0f : OwnBurnDamage(health, s).GetTotalDamage();

        /// <summary>
        /// Base burn is health times the tunable share times the multiplicative fire and burning
        /// rows; fire keeps (1 − converted) of it and spirit the rest. If the base were 10, burned
        /// 0.5 and converted 0.4, fire is 10 × 0.6 × 1.5 = 9; with a spirit slot of 0 and a slotted
        /// multiplier of 1, spirit is 10 × 0.4 × 1.5 = 6.
        /// </summary>
        internal static HitData.DamageTypes OwnBurnDamage(float health, StatSet s)
        {
            // The granted row is entered for the duration of the calculation.
            int ctx = GemScope.EnterRow(Stat.AlwaysBurning, null);
            try
            {
            Subjects fireSubjects = Subjects.Of(Subject.Fire, Subject.Elemental);
            Subjects burningSubjects = Subjects.Of(Subject.Burning);
            // Additive percent sums, applied as 1 + burned and clamped at 0, so a total of −1.2
            // deals nothing rather than negative damage.
            float burned = s.Total(Stat.DamagePct, fireSubjects) +
                           s.Total(Stat.AilmentDamagePct, burningSubjects);
            float baseFire = health * Tunables.Of("burning.self-health-share") *
                             s.MulOf(Stat.DamagePct, fireSubjects) *
                             s.MulOf(Stat.AilmentDamagePct, burningSubjects);
            // Read from the local player rather than from the stat set; a share of 0 leaves the
            // whole burn as fire.
            float converted = DamagingAilments.IgniteSpiritShare(Player.m_localPlayer);
            Subjects conversionSubjects = Subjects.Of(Subject.Spirit);
            // Only this slotted set's DamagePct multiplier scales the converted part, while
            // DamageModel.Slot adds to its additive sum.
            Subjects conversionSlot = conversionSubjects.Slotted();
            return new HitData.DamageTypes {
                m_fire = baseFire * (1f - converted) * Mathf.Max(0f, 1f + burned),
                m_spirit = baseFire * converted *
                    Mathf.Max(0f, 1f + burned + DamageModel.Slot(s, Subject.Spirit)) *
                    s.MulOf(Stat.DamagePct, conversionSlot)
            };
            }
            finally { GemScope.Leave(ctx); }
        }

        // What the pyre costs you this tick: the model-owned hit after the game's own
        // resistance pass and then the player's own fire and spirit resistances.
        // Spirit doesn't put out flames; it uses its own Resistance value when Soul Vessel is absent.
        static HitData.DamageTypes TakenPerTick(Player p, float interval, out HitData.DamageTypes raw)
        {
            StatSet s = S;
            var hit = new HitData { m_hitType = HitData.HitType.Burning,
                m_damage = OwnBurnDamage(p.GetHealth(), s) };
            // Modify(interval) turns the per-second amount into one tick, so 6 per second over an
            // interval of 0.5 gives 3; raw keeps this figure from before any resistance.
            hit.m_damage.Modify(interval);
            raw = hit.m_damage;
            // The game's resistance pass runs with the own ledger suppressed; that ledger is
            // counted into the player's own resistances below instead.
            VanillaResists.Ledger own = VanillaResists.Read(p);
            hit.ApplyResistance(VanillaResists.Suppress(own.Final), out _);
            // Fire, elemental and own-ledger fire values are summed before Resistances.Of turns
            // them into a fraction; the factor is clamped at 0, so resistance past 100% never
            // heals.
            float fire = Resistances.Of(s, Subject.Fire,
                s.Get(Stat.FireResistPct) + s.Get(Stat.ElementalResistPct) + own.Of(HitData.DamageType.Fire));
            hit.m_damage.m_fire *= Mathf.Max(0f, 1f - fire);
            float spirit = Resistances.Of(s, Subject.Spirit,
                own.Of(HitData.DamageType.Spirit));
            // With Soul Vessel, the spirit part is dropped outright, in line with SpiritImmunity,
            // which zeroes incoming spirit on every hit.
            hit.m_damage.m_spirit *= s.Has(Stat.SoulVessel) ? 0f : Mathf.Max(0f, 1f - spirit);
            // Damage taken modifiers apply to the pyre's tick like any other.
            hit.m_damage.Modify(Mathf.Clamp(1f + s.Get(Stat.DamageTakenPct), 0.4f, 5f));
            return hit.m_damage;
        }

        // Where the duration machinery keeps the burn, read rather than guessed so it holds across
        // game versions.
        static readonly AccessTools.FieldRef<SE_Burning, float> FireLeft =
            AccessTools.FieldRefAccess<SE_Burning, float>("m_fireDamageLeft");
        static readonly AccessTools.FieldRef<SE_Burning, float> FirePer =
            AccessTools.FieldRefAccess<SE_Burning, float>("m_fireDamagePerHit");
        static readonly AccessTools.FieldRef<SE_Burning, float> SpiritLeft =
            AccessTools.FieldRefAccess<SE_Burning, float>("m_spiritDamageLeft");
        static readonly AccessTools.FieldRef<SE_Burning, float> SpiritPer =
            AccessTools.FieldRefAccess<SE_Burning, float>("m_spiritDamagePerHit");
        /// <summary>
        /// NativeBurn compares m_timer with dt to tell whether this update deals a tick.
        /// </summary>
        static readonly AccessTools.FieldRef<SE_Burning, float> Timer =
            AccessTools.FieldRefAccess<SE_Burning, float>("m_timer");

        // The pyre is real Ignite, so it never dies: the same burn is kept lit and refreshed
        // every frame while the keystone is active.
        [HarmonyPatch(typeof(Player), nameof(Player.FixedUpdate))]
        static class Maintain
        {
            static void Postfix(Player __instance)
            {
                // Only the local player's effect is managed, because maintained is a single shared
                // field.
                if (__instance != Player.m_localPlayer) return;

                // If the keystone lapses (lost the item, lost the tree) its own pyre is removed
                // once it has nothing left to burn.
                if (!Active(__instance))
                {
                    // Both FireLeft and SpiritLeft must be at or below 0; if either is still
                    // positive, the else branch hands the effect to RefreshFlame instead of
                    // removing it.
                    if (maintained != null && maintained.m_character == __instance &&
                        FireLeft.Invoke(maintained) <= 0f && SpiritLeft.Invoke(maintained) <= 0f)
                        __instance.GetSEMan()?.RemoveStatusEffect(SEMan.s_statusEffectBurning, false);
                    // A regular ignite may already be running. This keystone has no claim on its
                    // duration or any number moved for its own tick.
                    else if (maintained != null && maintained.m_character == __instance)
                        DamagingAilments.RefreshFlame(__instance, maintained);
                    // Clearing both on every lapse means a later activation starts with no stale
                    // sum and looks the effect up afresh.
                    maintained = null;
                    tinyBurn = default;
                    return;
                }

                var se = __instance.GetSEMan();
                if (se == null) return;
                // Looked up every frame rather than kept from the last one, so an effect removed
                // or replaced in between is picked up.
                maintained = se.GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning;
                // No lit ignite: the keystone lights one.
                if (maintained == null)
                    maintained = se.AddStatusEffect(SEMan.s_statusEffectBurning, false, 0, 0f, -1) as SE_Burning;

                if (maintained != null) DamagingAilments.RefreshFlame(__instance, maintained);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnDestroy))]
        static class Teardown
        {
            /// <summary>
            /// Forgets the effect only when it belongs to the player being destroyed; Maintain then
            /// starts from a fresh lookup.
            /// </summary>
            static void Prefix(Player __instance)
            {
                if (maintained != null && maintained.m_character == __instance)
                {
                    maintained = null;
                    tinyBurn = default;
                }
            }
        }

        // A patch on the burn itself: on a tick of the pyre the per-hit damage is replaced with
        // what the model says it does, and the burn's own bookkeeping is restored afterwards.
        static bool ownTick;

        [HarmonyPatch(typeof(SE_Burning), nameof(SE_Burning.UpdateStatusEffect))]
        static class NativeBurn
        {
            /// <summary>
            /// Carries state from Prefix to Postfix through Harmony's __state: whether the burn is
            /// ours, whether this update ticks, the fire and spirit remaining and per-hit values
            /// from before the engine ran, and the RawAppliedDamage to put back.
            /// </summary>
            struct BurnFrame
            {
                public bool Active, Tick;
                public float Left, Per, SpiritLeft, SpiritPer;
                public HitData.DamageTypes? PreviousRaw;
            }

            static void Prefix(SE_Burning __instance, float dt, out BurnFrame __state)
            {
                __state = default;
                // A default frame leaves Active false, so Postfix restores nothing for any other
                // burn.
                if (!Ours(__instance)) return;
                __state = new BurnFrame
                {
                    Active = true,
                    Tick = Timer.Invoke(__instance) <= dt,
                    Left = FireLeft.Invoke(__instance), Per = FirePer.Invoke(__instance),
                    SpiritLeft = SpiritLeft.Invoke(__instance), SpiritPer = SpiritPer.Invoke(__instance),
                };
                // Tick is true when the timer runs out within this dt, meaning the engine deals
                // its per-hit chunk in this update; otherwise only the remaining values are
                // recorded.
                if (!__state.Tick) return;
                // Saved so Postfix can restore whatever the global held, keeping the override
                // below to this one update.
                __state.PreviousRaw = DamageNet.RawAppliedDamage;

                // What the engine deals anyway: the stored per-hit value, but only while some fire
                // is still left on the effect.
                float beforeFire = __state.Left > 0f ? __state.Per : 0f;
                HitData.DamageTypes d = TakenPerTick((Player)__instance.m_character, __instance.m_damageInterval, out HitData.DamageTypes raw);
                float beforeSpirit = __state.SpiritLeft > 0f ? __state.SpiritPer : 0f;
                // RawAppliedDamage reports pre-resistance damage: the keystone's raw figure where
                // its tick is at least the engine's own. Otherwise it reports the engine's value,
                // with fire passed through BossSigilPowers.Unmitigated.
                DamageNet.RawAppliedDamage = new HitData.DamageTypes {
                    m_fire = d.m_fire >= beforeFire ? raw.m_fire :
                        BossSigilPowers.Unmitigated((Player)__instance.m_character, beforeFire),
                    m_spirit = d.m_spirit >= beforeSpirit ? raw.m_spirit : beforeSpirit
                };
                // If neither part exceeds what the engine already deals, the engine's hit stands
                // and ownTick stays false; equal values do not count as exceeding.
                if (d.m_fire <= beforeFire && d.m_spirit <= beforeSpirit)
                {
                    tinyBurn = default;
                    return;
                }
                // Tiny ticks are collected until together they are worth dealing.
                if (d.GetTotalDamage() <= 0.1f)
                {
                    tinyBurn.m_fire += d.m_fire;
                    tinyBurn.m_spirit += d.m_spirit;
                    if (tinyBurn.GetTotalDamage() <= 0.1f) return;
                    d = tinyBurn;
                }
                tinyBurn = default;
                // Per-hit values are only raised, never lowered, so the stronger of the engine's
                // burn and the keystone's tick is dealt.
                FirePer.Invoke(__instance) = Mathf.Max(beforeFire, d.m_fire);
                SpiritPer.Invoke(__instance) = Mathf.Max(beforeSpirit, d.m_spirit);
                ownTick = true;
            }

            // The vanilla burn subtracts its exact per-hit chunk and then resets itself once its
            // time elapses. The keystone is only its refreshed-damage branch: already-dealt damage
            // and already-signalled status effects stay accounted exactly as the engine recorded.
            static void Postfix(SE_Burning __instance, BurnFrame __state)
            {
                // The override from Prefix is undone as soon as the engine's update has run.
                if (__state.Tick)
                    DamageNet.RawAppliedDamage = __state.PreviousRaw;
                // Cleared after every burn update, ours or not, so NeverKills and NoPyreFlash act
                // only on hits dealt inside one of the keystone's ticks.
                ownTick = false;
                if (!__state.Active) return;
                // The remainder is rebuilt from the values saved before the update, so a raised
                // per-hit value drains no extra: with 10 left and 2 per hit, a tick leaves 8 even
                // if the keystone dealt 5.
                FireLeft.Invoke(__instance) = Mathf.Max(
                    0f, __state.Left - (__state.Tick ? __state.Per : 0f));
                // A spent remainder also zeroes its per-hit value, keeping each pair consistent
                // for the next Prefix.
                FirePer.Invoke(__instance) = FireLeft.Invoke(__instance) > 0f ? __state.Per : 0f;
                SpiritLeft.Invoke(__instance) = Mathf.Max(
                    0f, __state.SpiritLeft - (__state.Tick ? __state.SpiritPer : 0f));
                SpiritPer.Invoke(__instance) = SpiritLeft.Invoke(__instance) > 0f ? __state.SpiritPer : 0f;
                // Once the effect reaches its lifetime, all engine damage is cleared and its time
                // is reset, so the status starts over instead of running out.
                if (__instance.GetDuration() >= __instance.m_ttl)
                {
                    FireLeft.Invoke(__instance) = FirePer.Invoke(__instance) = 0f;
                    SpiritLeft.Invoke(__instance) = SpiritPer.Invoke(__instance) = 0f;
                    __instance.ResetTime();
                }
            }
        }

        // A status that never ends shows no countdown on its icon, and never on anyone else's flame.
        [HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.GetIconText))]
        static class InfiniteIcon
        {
            static void Postfix(StatusEffect __instance, ref string __result)
            {
                if (__instance is SE_Burning b && Ours(b)) __result = "∞";
            }
        }

        // The pyre kills nobody. The game decides death from Health after every attack, so the
        // one tick that would reach zero is spent one health short, on the way in, where nothing
        // else has been decided yet.
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        static class NeverKills
        {
            /// <summary>
            /// Last priority, so the cap sees the hit after every other prefix has changed it.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Prefix(Character __instance, HitData hit)
            {
                if (!ownTick || hit == null || __instance != Player.m_localPlayer ||
                    hit.m_hitType != HitData.HitType.Burning) return;
                // This is the most damage that still leaves 1 health, divided by the damage-taken
                // rate the game applies later; the 0.01 floor keeps the divisor above zero. With
                // 50 health and a rate of 0.5, reachable is 98, and 98 × 0.5 = 49 leaves exactly
                // 1.
                float reachable = Mathf.Max(0f, __instance.GetHealth() - 1f) /
                                  Mathf.Max(0.01f, Game.m_localDamgeTakenRate);
                float total = hit.GetTotalDamage();
                // Every damage type is scaled by the same ratio, so a 120 tick against a reach of
                // 98 becomes 98, split in the tick's original fire and spirit proportions.
                if (total > reachable) hit.m_damage.Modify(total > 0f ? reachable / total : 0f);
            }
        }

        // The pyre's own ticks don't flash the screen.
        [HarmonyPatch(typeof(Hud), nameof(Hud.DamageFlash))]
        static class NoPyreFlash
        {
            /// <summary>
            /// Skips the original only while ownTick is set; flashes from any other damage still
            /// show.
            /// </summary>
            static bool Prefix() => !ownTick;
        }

        // Soul Vessel: spirit and poison damage taken are nulled before anything else reads the hit.
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        static class SpiritImmunity
        {
            /// <summary>
            /// First priority, so spirit and poison are already zero when every other ApplyDamage
            /// prefix reads the hit, NeverKills included.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static void Prefix(Character __instance, HitData hit)
            {
                if (__instance == Player.m_localPlayer && (S?.Has(Stat.SoulVessel) ?? false) && hit != null)
                {
                    hit.m_damage.m_spirit = 0f;
                    hit.m_damage.m_poison = 0f;
                }
            }
        }
    }
}
