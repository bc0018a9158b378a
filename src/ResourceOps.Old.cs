using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // One body, three resources (D2): a rune becomes a stat and the allocator takes
    // it from there (D5), so these are the places the game's own handling disagrees
    // with nothing. They only exist because our resources are new.
    public static class ResourceOps
    {
        private static StatSet S => Progress.Current?.Stats;
        private static bool Has(Stat s) => S?.Has(s) ?? false;

        // Past the Fed (D2, Constitution): Food remaining above its initial value
        // becomes Shield — on eating and on the regen tick alike. The rest is spent
        // on what it bought, keeping the change whole.
        public static float FoodToShield(float foodHealth)
        {
            // Clearing FoodShield on every early return keeps a stale share from a previous meal
            // out of the next regen tick's weights.
            if (!Has(Stat.MasteryFed2) || foodHealth <= 0f) { FoodShield = 0f; return 0f; }
            FoodShield = foodHealth * Tunables.Of("fed.shield-share");
            return FoodShield;
        }
        // Set in the Food hook and consumed by exactly one regen tick — read by
        // Resources' RegenWeight too, which is how Satiation's weights reach that tick.
        public static float FoodShield;

        // The regen tick is what the food funds (D3, Constitution): while it runs,
        // Healing effect left an HP regen alone and Archaic Medicine's per-point funds
        // were spent without being granted.
        static bool regenTick;
        [HarmonyPatch(typeof(Player), nameof(Player.UpdateFood))]
        static class Regen
        {
            /// <summary>
            /// The flag brackets UpdateFood so RPC_Heal calls made during the food regen skip the
            /// healing-effect scale; the finalizer clears it even when UpdateFood throws.
            /// </summary>
            static void Prefix() { regenTick = true; }
            static void Finalizer() { regenTick = false; }
        }

        // Healing effect (D2): the Seer's share scales healing somebody got — massage,
        // soup, self-heal; the regen tick is rest, not healing. The healed remainder
        // refills Fortification up to Fortified's Max: overhealing the body is what
        // Fortification holds for (Constitution) — between the Fortification hits
        // above and the rest hit after, one refill each, so no hook loop.
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Heal))]
        static class Heals
        {
            /// <summary>
            /// Runs at priority 600, ahead of default-priority prefixes, so later patches see the
            /// already scaled amount.
            /// </summary>
            [HarmonyPriority(600)]
            static void Prefix(Character __instance, ref float hp)
            {
                // Only a positive heal on the local player is scaled or turned into Fortification.
                if (__instance != Player.m_localPlayer || hp <= 0f) return;
                StatSet s = S; if (s == null) return;
                if (!regenTick && !UniqueOps.Ticking) // sundered's heal-when-struck is a reaction, not a delivery
                {
                    float heal = s.Get(Stat.HealingEffectPct, Subjects.Of(Subject.Healing));
                    // Mathf.Max clamps the factor at zero, so a healing effect of -1.5 gives no
                    // heal rather than negative health; at 0.25, a heal of 40 becomes 50.
                    if (heal != 0f) hp *= Mathf.Max(0, 1f + heal);
                }
                // Archaic Medicine (D2, Constitution): overhealing fills Fortification —
                // the part that brought the body back is not eaten by a bandage.
                if (s.Has(Stat.MasteryHealth1) && NewResources.FortMax > 0f)
                {
                    // This is the missing health; it is clamped at zero below, so a body already
                    // over its maximum counts the whole heal as overheal.
                    float would = __instance.GetMaxHealth() - __instance.GetHealth();
                    float over = hp - Mathf.Max(0, would);
                    // Overheal accumulates across heals but never past FortMax, so a pool the cap
                    // refuses cannot grow without bound.
                    if (over > 0f) overheal = Mathf.Min(NewResources.FortMax, overheal + over * Tunables.Of("overheal.fort-share"));
                    // The pool clears only once AddFortification takes a positive amount;
                    // otherwise it is carried to the next heal.
                    if (overheal > 0f && NewResources.AddFortification(overheal) > 0f) overheal = 0f; // the cap decides
                }
            }
        }
        static float overheal;

        // Medic (D2): the shield bash and its two Fortified tiers, for the side held
        // empty. Low Profile's Block check waits on this, so the one body the bash
        // triggers cannot hand back its own bashing text.
        internal static bool MedicReady(Humanoid h) => medicReady && medicFor == h
            && h == Player.m_localPlayer && Has(Stat.MasteryHealing2);

        public static void Blocked(Player p, ItemDrop.ItemData blocker)
        {
            if (p != Player.m_localPlayer || !Has(Stat.MasteryHealing2) || !ShieldOps.IsShield(blocker)) return;
            // Blocked only arms the bash for this player; the flag is cleared in the StartAttack
            // postfix once the secondary attack actually starts.
            medicReady = true; medicFor = p; // spent by the bash itself
        }
        static bool medicReady;
        static Player medicFor;
        static float debtReady;
        private static readonly List<Player> allies = new List<Player>();

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.HaveSecondaryAttack))]
        static class MedicAlternative
        {
            static void Postfix(ItemDrop.ItemData __instance, ref bool __result)
            {
                Player p = Player.m_localPlayer;
                // This reports a secondary attack for a weapon that has none only while the bash
                // is armed, a bash shield exists and the item is the one in hand, which lets
                // StartAttack accept the bash.
                if (!__result && p != null && MedicReady(p) && ShieldOps.BashShield(p) != null &&
                    p.GetCurrentWeapon() == __instance) __result = true;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        static class Medic
        {
            static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result)
            {
                // A failed or primary attack leaves medicReady set, so the bash stays armed until
                // one secondary attack succeeds.
                if (!__result || !secondaryAttack || !MedicReady(__instance) || __instance != Player.m_localPlayer ||
                    !ShieldOps.IsShield(__instance.m_leftItem)) return;
                medicReady = false;
                // The Attack object is kept as identity; OnAttackTrigger, Damage and Stop all
                // compare against this reference.
                medicAttack = __instance.m_currentAttack;
            }
        }
        static Attack medicAttack;

        // The bash's target effect is its Health here, AFTER the punish-up — the same
        // Stagger/OnAttackTrigger hook the key Auras (FightPatches) use, to the same end.
        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        static class MedicHeal
        {
            [HarmonyPriority(800)]
            static void Prefix(Attack __instance)
            {
                if (__instance != medicAttack) return;
                Player p = __instance.m_character as Player; if (p == null) return;
                ItemDrop.ItemData shield = p.m_leftItem;
                // Without a shield in the left hand the heal falls back to a power of 10 before
                // the per-block tunable is applied.
                float heal = (ShieldOps.IsShield(shield) ? ShieldOps.Power(S, shield) : 10f) * Tunables.Of("medic.heal-per-block");
                float range = Tunables.Of("medic.range"); Vector3 fwd = p.transform.forward; fwd.y = 0f;
                foreach (Player ally in Player.GetAllPlayers())
                {
                    if (ally == null || ally == p || ally.IsDead()) continue;
                    Vector3 to = ally.transform.position - p.transform.position; to.y = 0f;
                    // Allies are healed only within range and inside a 90-degree cone, 45 degrees
                    // either side of the flattened facing; height is ignored on both vectors.
                    if (to.magnitude > range || Vector3.Angle(fwd, to) > 45f) continue;
                    ally.Heal(heal);
                    WaveFx.Play(WaveFx.Cue.Heal, ally.GetCenterPoint(), Vector3.up, 0.8f); // felt: a wave to whoever is healed
                }
                WaveFx.Play(WaveFx.Cue.Heal, p.GetCenterPoint() + fwd * 1.5f, fwd, 1f);
            }
        }

        // Medic is no crit-bash nor blow (D5): its target effect is the heal to allies,
        // so it deals nothing of its own — the same empty-handed pattern the other
        // passive-effect skills keep (Deliberation, Low Profile, Render). Man-shaped
        // targets only here; the wandering Companions on the whistle get the heal in
        // FightPatches' AddHP prefix (ResourceOps and FightPatches are unordered).
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        static class MedicNoHarm
        {
            [HarmonyPriority(800)]
            static bool Prefix(HitData hit)
            {
                Attack a = medicAttack; if (a == null || hit == null) return true;
                Player p = Player.m_localPlayer;
                // Returning false cancels any damage the local player deals while the Medic attack
                // is current, so the bash harms nothing.
                return !(p != null && hit.GetAttacker() == p && p.m_currentAttack == a);
            }
        }
        [HarmonyPatch(typeof(Attack), nameof(Attack.Stop))]
        static class MedicEnd
        {
            static void Postfix(Attack __instance)
            {
                // Clearing on Stop keeps a finished bash from matching later hits or triggers.
                if (__instance == medicAttack) medicAttack = null;
            }
        }

        struct Breath { public bool Parry; public float Stamina; public float Debt, DebtHp, DebtReady; }

        // Timed Block (D2): a perfect block that clears the Timing Window refunds
        // `parry.stamina-refund` of its own cost as stamina, and THAT stamina becomes
        // Breath — after the parry pays out its Deliberation (Grace hooks BlockAttack
        // at priority 300).
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
        static class Block
        {
            /// <summary>
            /// Priority 100 runs this prefix after higher-priority prefixes, and the stamina
            /// captured at its end becomes the baseline the finalizer measures the refund against.
            /// </summary>
            [HarmonyPriority(100)]
            static void Prefix(Humanoid __instance, HitData hit, out Breath __state)
            {
                __state = default;
                if (__instance != Player.m_localPlayer) return;
                Player self = (Player)__instance; StatSet s = S; if (s == null) return;
                // Evaluated here as well as in Deliberation.Blocked's finalizer — a
                // ThreadStatic set by that finalizer would leak onto the next block.
                var shield = self.GetCurrentBlocker();
                // Parry is decided before the game's block logic changes state, because the
                // finalizer cannot reliably re-derive it.
                __state.Parry = Combat.IsParry(self, hit);
                // The Experience's drain has no fixed cap (the trees pay a fresh time for
                // a second Stamina skill) — so Into Debt takes the whole gap, off a test
                // that runs inside the finalizer: BlockAttack clamps the drain to Stamina
                // itself, and only a drain the game COULD make is the player's to answer.
                if (s.Has(Stat.MasteryStamina1) && Time.time >= debtReady)
                {
                    // Shortfall is the drain minus current stamina: drain 30 and stamina 20 give
                    // 10, which is paid in health at the per-stamina rate.
                    float shortfall = __instance.m_blockStaminaDrain - self.GetStamina();
                    float hp = shortfall * Tunables.Of("debt.health-per-stamina");
                    // The trade happens only if health after payment stays at or above the floor
                    // share of max health, so Into Debt never kills the player.
                    if (shortfall > 0 && self.GetHealth() - hp >= self.GetMaxHealth() * Tunables.Of("debt.health-floor"))
                    {
                        __state.Debt = shortfall; __state.DebtHp = hp; __state.DebtReady = debtReady;
                        self.SetHealth(self.GetHealth() - hp);
                        self.AddStamina(shortfall);
                        debtReady = Time.time + Cooldowns.Of(Tunables.Of("debt.cooldown"), Subject.PassiveEffect);
                        WaveFx.Play(WaveFx.Cue.RageGain, self.GetCenterPoint(), Vector3.up, 0.5f); // felt: the hit, paid (Into Debt's taken-stat reaction)
                    }
                }
                // Recorded after any debt top-up, so stamina bought with health is not mistaken
                // for a parry refund.
                __state.Stamina = self.GetStamina();
            }
            static void Finalizer(Humanoid __instance, Breath __state, bool __result)
            {
                // A block the game declined drains nothing, so the debt paid in the prefix is returned.
                if (__state.Debt > 0f && !__result)
                {
                    Player debtor = (Player)__instance;
                    debtor.SetHealth(debtor.GetHealth() + __state.DebtHp);
                    debtor.UseStamina(__state.Debt);
                    debtReady = __state.DebtReady;
                }
                if (!__state.Parry || __instance != Player.m_localPlayer || !Has(Stat.MasteryStamina2)) return;
                Player self = (Player)__instance;
                // Any stamina gained during BlockAttack counts as the refund; a zero or negative
                // gain means nothing converts.
                float refunded = self.GetStamina() - __state.Stamina;
                if (refunded <= 0f) return;
                // The refund is taken back and paid out as Eitr instead, so the parry's net
                // stamina is what the block cost.
                self.UseStamina(refunded); // no new costs: the stamina paid for the block stands
                self.AddEitr(refunded * Tunables.Of("breath.eitr-per-stamina"));
            }
        }

        // Grease the Wick (D2): oil on a staff answers its Eitr cost from the other
        // side — both the cast gate (GetAttackEitr with the item) and the drain.
        [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackEitr),
            new Type[] { typeof(Character), typeof(ItemDrop.ItemData) })]
        static class Grease
        {
            static void Postfix(Character character, ItemDrop.ItemData weapon, ref float __result)
            {
                // Zero-cost or non-local casts are left alone, so the multiplier never turns a
                // free cast into a paid one.
                if (character != Player.m_localPlayer || __result <= 0f) return;
                if (!Oils.StaffOil(weapon) || Oils.Left(weapon) <= 0f) return;
                __result *= Tunables.Of("oil.staff-eitr");
            }
        }

        // Commanded and Leaderless (D2): the block hold marks what was under the
        // crosshair for the Companions (marks outlast the shield — the summons fetch
        // what was marked). Blocking with the whistle in hand is Render's territory:
        // RenderName lifts the mark off anyone who has one. The name a mark shows is
        // Render's rename (Companions.Displayed reads its table).
        [HarmonyPriority(800)] // before Render's StartAttack re-targets: the mark sees what the wings see
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        static class Mark
        {
            static void Prefix(Humanoid __instance, bool secondaryAttack)
            {
                // An armed Medic bash takes precedence over marking, so one secondary press never
                // both heals and marks.
                if (!secondaryAttack || MedicReady(__instance) || __instance != Player.m_localPlayer ||
                    !Has(Stat.MasteryCompanions1)) return;
                Player p = (Player)__instance;
                if (!ShieldOps.IsShield(p.m_leftItem) || Companions.IsWhistle(p.GetCurrentWeapon())) return;
                // Marking needs the block actually raised or the block button held; a tap that
                // never raises still counts while the button is down.
                if (!p.IsBlocking() && !ZInput.GetButton("Block") && !ZInput.GetButton("JoyBlock")) return; // raised, not attempted
                Companions.MarkTarget(p);
            }
        }
    }
}
