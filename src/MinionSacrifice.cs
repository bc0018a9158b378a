/*
 * Gives summoning staves a secondary attack that kills one of the player's own expendable minions.
 * The AltAttacks provider builds that attack as a free clone of the staff's primary attack with no
 * projectile or spawn. The Make prefix refuses to start it when no victim exists. The Fire postfix
 * acts on the first trigger of each Attack instance. It picks the minion under the camera's aim,
 * or else the weakest, and kills it with an overwhelming self-type hit. It then raises the
 * MinionSacrifice event and stores the victim's prefab name in Last.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Вторичная атака посохов-призывалок: принести своего призванного в жертву.
    /// Цель - миньон под прицелом, иначе самый слабый.
    /// </summary>
    public static class MinionSacrifice
    {
        /// <summary>
        /// Prefab name of the most recent victim; empty until the first sacrifice.
        /// </summary>
        internal static string Last = "";

        /// <summary>
        /// Ray length for aiming, in world units.
        /// </summary>
        private const float Reach = 60f;
        /// <summary>
        /// Half-angle in degrees of the aim cone; a minion exactly at this angle is excluded.
        /// </summary>
        private const float AimCone = 4f;

        /// <summary>
        /// A mod starter staff with a call entry always counts. A vanilla staff counts only while
        /// VanillaSummons is off, because &amp;&amp; binds tighter than ||.
        /// </summary>
        public static bool Staff(ItemDrop.ItemData it)
        {
            string n = it?.m_dropPrefab?.name;
            if (n == null) return false;
            return StarterStaves.CallOf(n) != null
                || StarterStaves.VanillaOf(n) != null && !StarterStaves.VanillaSummons;
        }

        /// <summary>
        /// True for an attack built by this provider, or for any secondary attack made with a
        /// qualifying staff.
        /// </summary>
        public static bool Is(Attack a)
            => a != null && (AltAttacks.MadeBy(a) == Provider
                || Staff(a.m_weapon) && SecondaryAttacks.Secondary(a));

        /// <summary>
        /// Applies also requires a primary attack animation, because Cast clones the primary attack
        /// to get the swing.
        /// </summary>
        public static readonly AltAttacks.Provider Provider = new AltAttacks.Provider
        {
            Id = "sacrifice",
            Applies = (it, s) => Staff(it) && !string.IsNullOrEmpty(it.m_shared.m_attack?.m_attackAnimation),
            Make = (it, own) => Cast(it.m_shared),
            Name = () => L.Id("ui.preview.alt-sacrifice", "Sacrifice")
        };

        /// Сработала ли уже эта атака: OnAttackTrigger может прийти повторно,
        /// жертва приносится ровно раз.
        private static readonly ConditionalWeakTable<Attack, object> fired = new ConditionalWeakTable<Attack, object>();

        /// <summary>
        /// A minion belongs to p when CreatureBonuses reports it as a minion whose keeper is p.
        /// </summary>
        public static bool Mine(Character c, Player p)
        {
            if (c == null || p == null || c.IsPlayer() || c.IsDead()) return false;
            CreatureBonuses.Role r = CreatureBonuses.Of(c);
            return r.Minion && r.Keeper == p;
        }

        /// Жертва - свой миньон, не привязанный.
        public static bool Victim(Character c, Player p)
            => Mine(c, p) && Minions.Expendable(c);

        /// <summary>
        /// Clones the shared primary attack and strips its effect, so only the animation and the
        /// trigger remain. The kill itself happens in the Fire postfix.
        /// </summary>
        private static Attack Cast(ItemDrop.ItemData.SharedData sh)
        {
            Attack a = sh.m_attack.Clone();
            // Attack type None together with the null projectile and spawn means the clone
            // produces no hit or object of its own.
            a.m_attackType = Attack.AttackType.None;
            a.m_attackProjectile = null;
            a.m_spawnOnTrigger = null;
            // Жертва ничего не стоит и не ранит самого игрока.
            a.m_attackEitr = 0f;
            a.m_attackHealth = 0f;
            a.m_attackHealthPercentage = 0f;
            a.m_selfDamage = 0;
            a.m_recoilPushback = 0f;
            return a;
        }

        /// <summary>
        /// Свой миньон по взгляду камеры: первый подходящий по лучу либо
        /// ближайший к оси взгляда в конусе до первого препятствия.
        /// </summary>
        public static Character Aimed(Player p)
        {
            Camera cam = Utils.GetMainCamera();
            if (cam == null || p == null) return null;

            Vector3 o = cam.transform.position, fw = cam.transform.forward;
            int solid = LayerMask.GetMask("terrain", "static_solid", "piece");
            // Casts against every layer and ignores triggers. Unity returns RaycastAll hits in no
            // set order, hence the sort by distance below.
            RaycastHit[] hits = Physics.RaycastAll(o, fw, Reach, ~0, QueryTriggerInteraction.Ignore);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            float max = Reach;
            // The first own expendable minion along the ray wins at once. Own bound minions are
            // seen through. Any other character, or a terrain, static or piece collider, caps the
            // search distance at that hit. Other colliders are passed over.
            foreach (RaycastHit h in hits)
            {
                if (h.collider == null) continue;
                Character c = h.collider.GetComponentInParent<Character>();
                if (c == p) continue;
                if (c != null)
                {
                    if (Victim(c, p)) return c;
                    if (Mine(c, p)) continue;
                    max = h.distance;
                    break;
                }
                // Tests the collider's layer bit against the solid mask.
                if ((solid & (1 << h.collider.gameObject.layer)) == 0) continue;
                max = h.distance;
                break;
            }

            // Cone fallback: among victims within the capped distance plus 1, the smallest angle
            // under AimCone wins. For example, minions at 2.5° and 1° resolve to the 1° one.
            Character best = null;
            float bestAngle = AimCone;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!Victim(c, p)) continue;
                Vector3 to = c.GetCenterPoint() - o;
                if (to.magnitude > max + 1f) continue;
                float angle = Vector3.Angle(fw, to);
                if (angle >= bestAngle) continue;
                bestAngle = angle;
                best = c;
            }
            return best;
        }

        /// Самый слабый по здоровью свой миньон.
        public static Character Weakest(Player p)
        {
            Character best = null;
            // Lowest current health wins; on a tie the first character found is kept.
            float hp = float.MaxValue;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (Victim(c, p) && c.GetHealth() < hp)
                {
                    hp = c.GetHealth();
                    best = c;
                }
            }
            return best;
        }

        /// <summary>
        /// Aiming takes precedence; the weakest minion is used only when nothing is aimed at.
        /// </summary>
        public static Character Pick(Player p)
            => Aimed(p) ?? Weakest(p);

        public static bool Sacrifice(Player p, Character victim)
        {
            // Re-checks the victim so callers cannot sacrifice a minion that is bound or belongs
            // to another player.
            if (p == null || !Victim(victim, p)) return false;

            HitData hit = new HitData();
            // The hit is at least 1e6 or 100 times max health, whichever is larger. For example,
            // max health 50,000 gives 5,000,000.
            hit.m_damage.m_damage = Mathf.Max(1e6f, victim.GetMaxHealth() * 100f);
            hit.m_point = victim.GetCenterPoint();
            hit.m_dir = Vector3.down;
            hit.m_hitType = HitData.HitType.Self;
            victim.Damage(hit);

            // Raises the MinionSacrifice trigger locally after the hit.
            EventNet.Local(Trigger.MinionSacrifice, true, Subject.None, 0);
            Last = Utils.GetPrefabName(victim.gameObject);
            return true;
        }

        private static void NoVictim(Player p)
            => p.Message(MessageHud.MessageType.Center,
                L.Id("ui.summon.no-sacrifice", "No minion to sacrifice"));

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static class Make
        {
            /// Без единой жертвы атака не начинается.
            private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
            {
                if (!secondaryAttack || __instance == null) return true;
                if (__instance != Player.m_localPlayer) return true;
                // Acts only when the current weapon's secondary attack was built by this provider.
                if (AltAttacks.MadeBy(__instance.GetCurrentWeapon()?.m_shared?.m_secondaryAttack) != Provider) return true;

                Player p = (Player)__instance;
                // Weakest works as an existence test here; an attack already in progress is let
                // through.
                if (!__instance.InAttack() && Weakest(p) == null)
                {
                    NoVictim(p);
                    // Setting __result to false and returning false skips the original StartAttack
                    // and reports that no attack began.
                    __result = false;
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        private static class Fire
        {
            private static void Postfix(Attack __instance)
            {
                // Only the local player's attacks that Is accepts go on.
                if (__instance?.m_character == null || __instance.m_character != Player.m_localPlayer
                    || !Is(__instance)) return;
                // The table holds Attack objects weakly, so entries go away with them; a second
                // trigger of the same Attack stops here.
                if (fired.TryGetValue(__instance, out object _)) return;
                fired.Add(__instance, null);
                Player p = (Player)__instance.m_character;
                // The target is picked at trigger time, not when the attack started, so it may
                // differ from the minion present at StartAttack.
                Character victim = Pick(p);
                if (victim == null)
                {
                    NoVictim(p);
                    return;
                }
                Sacrifice(p, victim);
            }
        }
    }
}
