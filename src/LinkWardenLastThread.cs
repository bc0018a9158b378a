using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // The Last Thread. A linked ally can take a blow on the machine that owns him while
    // his bearer holds this rule. His health is then held at no less than 1. The part of
    // the blow that fell below that floor is charged to the bearer as damage of his own.
    // The charge is marked as transferred, so it never comes back around.
    public static class LinkWardenLastThread
    {
        // One blow in flight at a time, on the machine that owns the struck ally.
        private static Character guarding;
        /// <summary>
        /// Health of the guarded ally when the blow began; the floor and the charge are both
        /// measured from it.
        /// </summary>
        private static float before;
        /// <summary>
        /// The last health ApplyDamage tried to set, before the floor cut it. Starts equal to
        /// before, so a blow that never calls SetHealth charges nothing.
        /// </summary>
        private static float asked;
        /// <summary>
        /// Set once the floor has cut a blow, so one blow counts as one save.
        /// </summary>
        private static bool held;

        // How many deaths this has held off, and what the bearer has paid for them.
        public static int Saved;
        public static float Paid;
        public static float LastPaid;

        public static void Asked(long sender, float amount, ZDOID allyId)
        {
            // A request is only acted on if the ally exists here and its owner sent it.
            Character ally = ZNetScene.instance?.FindInstance(allyId)?.GetComponent<Character>();
            if (ally == null || !LinkWardenNet.SentByOwner(sender, ally)) return;
            Take(amount, allyId);
        }

        // The bearer's share, rebuilt here as a plain blow to his own health and marked
        // as transferred.
        private static void Take(float amount, ZDOID ally)
        {
            Player me = Player.m_localPlayer;
            StatSet stats = Progress.Current?.Stats;
            if (me == null || me.IsDead() || stats == null || !stats.Has(Stat.LinkUnbroken)
                || float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0f) return;
            // A bearer who no longer holds a bond to this ally pays nothing, even if the rule is
            // still held.
            if (!LinkWardenNet.LinkedByMe(ally)) return;

            // Built with plain damage only, so the bearer's own armour and resistances decide what
            // he finally loses.
            HitData bill = new HitData { m_point = me.GetCenterPoint(), m_hitType = HitData.HitType.Undefined };
            bill.m_damage.m_damage = amount;
            // Marked before it is applied; the Hold prefix skips transferred hits, so the bearer's
            // charge is never passed on to a bearer of his own.
            AllyLinks.MarkTransferred(bill);

            Paid += amount;
            LastPaid = amount;
            Link.Count("asc.warden.lastthread", 1);

            // Raised around ApplyDamage only; the finally clears it even if the call throws, so
            // later real hits still flash.
            paying = true;
            try { me.ApplyDamage(bill, true, false, HitData.DamageModifier.Normal); }
            finally { paying = false; }

            // The ally may no longer be loaded here; the effect then points one unit ahead of the
            // bearer.
            GameObject nv = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(ally) : null;
            Character donor = nv != null ? nv.GetComponent<Character>() : null;
            AscFx.Play(AscFx.Kind.LastThreadPaid, me.GetCenterPoint(),
                donor != null ? donor.GetCenterPoint() : me.GetCenterPoint() + me.transform.forward, 0.8f, 1f, "", ally, me.GetZDOID());
            TimedStatus.Show("LastThread", L.Id("status.LastThread.name", "The Last Thread"),
                string.Format(L.Id("status.LastThread.tip", "You took {0} damage for a linked ally."),
                    Mathf.RoundToInt(amount)), "v2:link", 3f, true, Mathf.RoundToInt(amount).ToString(),
                false, false, StatusIcons.Stats(Stat.LinkUnbroken));
        }

        // True while the bearer's charge is being applied, so it does not flash the hud.
        private static bool paying;

        [HarmonyPatch(typeof(Hud), nameof(Hud.DamageFlash))]
        private static class NoFlash
        {
            static bool Prepare() => true;
            /// <summary>
            /// Returning false skips the hud flash entirely while the bearer pays.
            /// </summary>
            private static bool Prefix() { return ! paying; }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static class Hold
        {
            static bool Prepare() => true;

            // Runs after the other prefixes on ApplyDamage.
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Character __instance, HitData hit, out Player __state)
            {
                // A null state tells the postfix this blow was not guarded.
                __state = null;
                if (__instance == null || hit == null || __instance.IsDead()
                    || AllyLinks.IsTransferred(hit)) return;
                // Only the machine that owns the ally holds him, so the floor and the charge
                // happen once.
                if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;

                Player bearer = LinkWardenNet.Bearer(__instance, LinkWardenNet.LastThread);
                // A bearer who is the ally himself would pay for his own blows.
                if (bearer == null || bearer == __instance) return;

                __state = bearer;
                guarding = __instance;
                before = __instance.GetHealth();
                asked = before;
                held = false;
            }

            private static void Postfix(Character __instance, Player __state)
            {
                if (__state == null || guarding != __instance) return;
                guarding = null;

                // Held at the floor if the blow still took him below it.
                float floor = Mathf.Min(1f, before);
                // Catches health lowered without SetHealth when the blow did reach SetHealth. The
                // floor is min(1, before), so an ally already under 1 is never raised.
                if (! __instance.IsDead() && __instance.GetHealth() < floor && before - asked > 0f)
                {
                    __instance.SetHealth(floor);
                    // Floor may already have counted this blow; held keeps the save counted once.
                    if (! held)
                    {
                        held = true;
                        Saved++;
                    }
                }

                // Charged only when something was actually asked of his health.
                float charge = before - asked;
                if (charge <= 0f) return;

                // A negative tunable clamps to 0, which holds the ally but bills nothing.
                float bill = charge * Mathf.Max(0f, Tunables.Of("linkwarden.last-thread-damage"));
                if (held) AscFx.Play(AscFx.Kind.LastThreadHeld, __state.GetCenterPoint(),
                    __instance.GetCenterPoint(), 0.9f, 1f, "", __instance.GetZDOID(), __state.GetZDOID());
                if (held && __instance == Player.m_localPlayer)
                    TimedStatus.Show("LastThreadHeld", L.Id("status.LastThreadHeld.name", "Held by the Last Thread"),
                        string.Format(L.Id("status.LastThreadHeld.tip", "{0} keeps you from dying and takes the damage for you."),
                            __state.GetPlayerName()), "v2:link", 2f, false);
                if (bill <= 0f) return;
                // A local bearer pays at once; a remote one is asked through his owner's machine,
                // where Take checks the rule and the bond again.
                if (__state == Player.m_localPlayer) Take(bill, __instance.GetZDOID());
                else LinkWardenNet.Send(__state, "PT_LinkLastThread", bill, __instance.GetZDOID());
            }

            // An exception inside ApplyDamage skips the postfix; clear the guard so later
            // blows are not measured against this one.
            private static System.Exception Finalizer(System.Exception __exception)
            {
                // Only the guard is cleared; held and asked are reset by the next guarded prefix.
                if (__exception != null) guarding = null;
                return __exception;
            }
        }

        // While a guarded blow is applied, records what health was asked for and cuts
        // anything below the floor.
        [HarmonyPatch(typeof(Character), nameof(Character.SetHealth))]
        private static class Floor
        {
            static bool Prepare() => true;

            private static void Prefix(Character __instance, ref float health)
            {
                // Only the character of the blow being guarded is touched; health set on others
                // passes through.
                if (guarding == null || __instance != guarding) return;
                asked = health;
                float floor = Mathf.Min(1f, before);
                if (health < floor)
                {
                    health = floor;
                    Saved++;
                    held = true;
                }
            }
        }
    }
}
