/*
 * Tilts the local player's melee blows up or down toward the point the camera looks at, within a
 * configured limit. Before the game's melee routine runs, Wanted works out a pitch and Lands
 * sphere-casts the tilted strike; only if that probe meets a worthwhile target does Bend rotate
 * the character. While the character stays rotated, the patched routine reads AimUp instead of
 * world up, and the attack-direction postfix tilts the level direction by the same pitch. Unbend
 * restores the saved rotation once the call ends, whether it returns or throws.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Text;
using UnityEngine;

namespace PassiveTree
{
    // Ближний удар идёт туда, куда смотрит игрок: вверх или вниз.
    public static class MeleeAim
    {
        private const string Section = "5. Controls";
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<float> limit;
        /// <summary>
        /// Lazily filled layer mask for the look ray; zero means not built yet.
        /// </summary>
        private static int aimMask;

        public static void Bind(ConfigFile config)
        {
            // Bind must run before any attack, since Wanted and Lands read these entries.
            enabled = config.Bind(Section, "Vertical melee aim", true,
                new ConfigDescription(
                    "A melee blow goes where you look: aim down and you hit at your feet, aim up and you hit above you. Vanilla always strikes at one height in front of the character.\n" +
                    "Ближний удар идёт туда, куда смотришь: опустил камеру - бьёшь под ноги, поднял - выше себя. В самой игре удар всегда приходит на одну высоту перед персонажем."));
            limit = config.Bind(Section, "Vertical melee aim limit", 70f,
                new ConfigDescription(
                    "How far the blow may tilt, in degrees up or down.\n" +
                    "На сколько градусов удар может наклоняться вверх или вниз.",
                    new AcceptableValueRange<float>(0f, 89f)));
        }

        // Угол взгляда над горизонтом, градусы со знаком. У плоского горизонта 0, под ноги минус 90.
        private static float Pitch(Vector3 look)
        {
            // Clamping guards Asin against components slightly past ±1; for example y = 0.5 gives
            // 30 and y = -1 gives -90.
            return Mathf.Asin(Mathf.Clamp(look.y, -1f, 1f)) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Shared buffer, so at most 16 hits per look ray are seen and later ones are dropped.
        /// </summary>
        private static readonly RaycastHit[] aimHits = new RaycastHit[16];

        // Точка, которую видит игрок: ближайшее препятствие на взгляде, кроме самого игрока.
        private static bool AimPoint(Player player, float reach, out Vector3 point)
        {
            point = Vector3.zero;
            if (aimMask == 0)
            {
                aimMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                    "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
            }
            // The ray starts at the eye when there is one, else at the character's centre point.
            Vector3 from = player.m_eye != null ? player.m_eye.position : player.GetCenterPoint();
            Vector3 look = player.GetLookDir();
            int n = Physics.RaycastNonAlloc(from, look, aimHits, reach, aimMask, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            // The non-alloc results come in no set order, so the loop keeps the nearest hit that
            // is not part of this player.
            for (int i = 0; i < n; i++)
            {
                RaycastHit hit = aimHits[i];
                if (hit.collider == null) continue;
                if (hit.collider.GetComponentInParent<Player>() == player) continue;
                if (hit.distance >= best) continue;
                best = hit.distance;
                point = hit.point;
            }
            // False when nothing but the player itself lay within reach.
            return best < float.MaxValue;
        }

        // На сколько, в градусах, нужно приподнять удар, чтобы он пришёлся куда смотришь.
        private static float Wanted(Attack attack)
        {
            // Zero means leave the blow level, and Bend then does nothing.
            if (enabled == null || !enabled.Value) return 0f;
            Player player = Player.m_localPlayer;
            if (player == null || attack == null || attack.m_character != player) return 0f;
            // Ranged attacks are never tilted.
            if (attack.m_attackType == Attack.AttackType.Projectile
                || attack.m_attackType == Attack.AttackType.TriggerProjectile) return 0f;

            float pitch = Pitch(player.GetLookDir());
            // Looks a bit past the weapon's range: range 1.5 gives 4 m, range 3 gives 5 m.
            float reach = Mathf.Max(attack.m_attackRange, 2f) + 2f;
            if (AimPoint(player, reach, out Vector3 aim))
            {
                // Угол от высоты удара до точки взгляда.
                Vector3 strike = attack.m_character.transform.position + Vector3.up * attack.m_attackHeight;
                Vector3 direction = aim - strike;
                // Below 0.2 m from the strike height the direction is unreliable, so the plain
                // camera pitch is kept.
                if (direction.sqrMagnitude > 0.04f) pitch = Pitch(direction.normalized);
            }
            // With the default limit of 70, a look of -85 becomes -70.
            pitch = Mathf.Clamp(pitch, -Mathf.Abs(limit.Value), Mathf.Abs(limit.Value));
            // Tilts under one degree count as none, so almost level looks never rotate the
            // character.
            return Mathf.Abs(pitch) < 1f ? 0f : pitch;
        }

        // Стоит ли попадание удара: разрушаемое или персонаж, но не сам игрок.
        private static bool Worth(Attack attack, Collider c)
        {
            if (c == null) return false;
            // Only the object the game's hit lookup resolves from the collider is judged, not the
            // collider itself.
            GameObject gameObject = Projectile.FindHitObject(c);
            if (gameObject == null || attack.m_character == null) return false;
            if (gameObject == attack.m_character.gameObject) return false;
            if (gameObject.GetComponentInParent<Player>() == Player.m_localPlayer) return false;
            // Anything destructible counts, as does any collider under a character.
            return gameObject.GetComponent<IDestructible>() != null
                || gameObject.GetComponentInParent<Character>() != null;
        }

        /// <summary>
        /// Shared probe buffer; one sphere cast sees at most 32 hits.
        /// </summary>
        private static readonly RaycastHit[] probe = new RaycastHit[32];
        private static int hitMask;
        private static int groundMask;

        // Та же проба, что у самой игры после наклона: то же место, та же полоса ударов.
        private static bool Lands(Attack attack, float pitch)
        {
            if (hitMask == 0)
            {
                // Те же слои, что у проб игры.
                hitMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                    "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
                // The terrain layer is added only when the attack can hit terrain.
                groundMask = hitMask | LayerMask.GetMask("terrain");
            }

            Transform t = attack.m_character.transform;
            Quaternion real = t.rotation;
            // Negative angle about the right axis tilts forward upward for a positive pitch,
            // matching the sign from Pitch.
            t.rotation = Quaternion.AngleAxis(-pitch, t.right) * real;
            try
            {
                // Полоса, которую проверяет сама игра: от высоты атаки и смещения оружия.
                float radius = Mathf.Max(attack.m_attackRayWidth, 0.1f);
                // The cast length leaves room for the sphere radius, yet is never below 0.1.
                float length = Mathf.Max(0.1f, attack.m_attackRange - radius);
                Vector3 origin = t.position + t.up * attack.m_attackHeight + t.right * attack.m_attackOffset;
                // Attack angle 90 probes at -45, 0 and 45 degrees; a value of 200 is clamped to a
                // half of 80.
                float half = Mathf.Clamp(attack.m_attackAngle * 0.5f, 0f, 80f);
                int mask = attack.m_hitTerrain ? groundMask : hitMask;
                for (int swing = -1; swing <= 1; swing++)
                {
                    Vector3 ray = Quaternion.AngleAxis(half * swing, t.up) * t.forward;
                    int n = Physics.SphereCastNonAlloc(origin, radius, ray, probe, length, mask,
                        QueryTriggerInteraction.Ignore);
                    Collider best = null;
                    float bestDist = float.MaxValue;
                    for (int i = 0; i < n; i++)
                    {
                        Collider c = probe[i].collider;
                        if (c == null) continue;
                        if (attack.m_character != null && c.gameObject == attack.m_character.gameObject) continue;
                        if (c.GetComponentInParent<Player>() == Player.m_localPlayer) continue;
                        // Only the nearest collider per ray is judged, so a wall in front of a
                        // target makes that ray fail.
                        if (probe[i].distance >= bestDist) continue;
                        bestDist = probe[i].distance; best = c;
                    }
                    // One worthwhile ray is enough to accept the tilt.
                    if (Worth(attack, best)) return true;
                }
                return false;
            }
            finally
            {
                // The rotation is always put back, even if a cast throws, because Bend decides
                // separately whether to keep it.
                t.rotation = real;
            }
        }

        // Перед ударом: повернуть ровно настолько, чтобы удар пришёлся туда, куда смотрите.
        private static void Bend(Attack attack)
        {
            // State is cleared first, so a rejected tilt leaves AimUp and the direction postfix at
            // their level behaviour.
            bent = null;
            pitchNow = 0f;
            float wanted = Wanted(attack);
            if (wanted == 0f) return;
            // A tilt that would strike nothing is dropped and the blow stays level.
            if (!Lands(attack, wanted)) return; // на таком наклоне удар ни во что не попадёт

            Transform t = attack.m_character.transform;
            // The untilted rotation is kept so Unbend can restore it exactly.
            kept = t.rotation;
            bent = t;
            pitchNow = wanted;
            t.rotation = Quaternion.AngleAxis(-wanted, t.right) * kept;
        }

        private static void Unbend()
        {
            // Safe to call twice: once the rotation is back, bent is null and only the pitch is
            // reset.
            if (bent == null) { pitchNow = 0f; return; }
            bent.rotation = kept;
            bent = null;
            pitchNow = 0f;
        }

        // Направление, которое для удара считается вертикальным.
        public static Vector3 AimUp()
        {
            // Outside a tilted blow this is plain world up.
            return bent != null ? bent.up : Vector3.up;
        }

        // Сам удар: персонаж наклонён только на время вызова.
        [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        static class Attack_DoMeleeAttack
        {
            /// <summary>
            /// Bend and Unbend bracket the original method, so the tilt lasts exactly one
            /// DoMeleeAttack call.
            /// </summary>
            static void Prefix(Attack __instance) { Bend(__instance); }
            static void Postfix() { Unbend(); }
            // Finalizer возвращает поворот и после исключения в обёрнутом коде.
            static System.Exception Finalizer(System.Exception __exception) { Unbend(); return __exception; }

            // Внутри вызова мировая вертикаль заменяется вертикалью наклонённого персонажа.
            private static readonly System.Reflection.MethodInfo worldUp = AccessTools.PropertyGetter(typeof(Vector3), nameof(Vector3.up));
            /// <summary>
            /// Exact overload with a forward and an up vector, so the skip test below matches only
            /// that call.
            /// </summary>
            private static readonly System.Reflection.MethodInfo lookRotation = AccessTools.Method(typeof(Quaternion), nameof(Quaternion.LookRotation),
                new System.Type[] { typeof(Vector3), typeof(Vector3) });
            private static readonly System.Reflection.MethodInfo aimUp = AccessTools.Method(typeof(MeleeAim), nameof(AimUp));

            /// <summary>
            /// Only calls to the Vector3.up getter change; the rest of the method body is returned
            /// in order.
            /// </summary>
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                var list = new List<CodeInstruction>(code);
                int replaced = 0;
                for (int i = 0; i < list.Count; i++)
                {
                    if (!list[i].Calls(worldUp)) continue;
                    // When up is the last argument pushed right before LookRotation(forward, up),
                    // world up stays in place.
                    if (i + 1 < list.Count && list[i + 1].Calls(lookRotation)) continue; // вертикаль для LookRotation не трогают
                    // The getter is static, so swapping it for the static AimUp keeps the stack
                    // the same.
                    list[i].opcode = OpCodes.Call;
                    list[i].operand = aimUp;
                    replaced++;
                }
                // A warning means the method body has no matching call, and only the direction
                // postfix still tilts the blow.
                if (replaced == 0) Plugin.Log?.LogWarning("Вертикаль удара: мировая вертикаль в DoMeleeAttack не найдена");
                return list;
            }
        }

        // Направление удара игра строит ровным; пока персонаж наклонён, его наклоняют на тот же угол.
        private static float pitchNow;
        /// <summary>
        /// Non-null only between Bend and Unbend; it, kept and pitchNow are the state shared by the
        /// patches.
        /// </summary>
        private static Transform bent;
        private static Quaternion kept;

        [HarmonyPatch(typeof(Attack), "GetMeleeAttackDir")]
        static class Attack_GetMeleeAttackDir
        {
            static void Postfix(Attack __instance, ref Vector3 attackDir)
            {
                // Outside a tilted DoMeleeAttack call the direction is left untouched.
                float pitch = bent != null ? pitchNow : 0f;
                if (pitch == 0f) return;
                Vector3 level = attackDir;
                level.y = 0f;
                // A nearly vertical direction has no reliable level heading, so it is left as is.
                if (level.sqrMagnitude < 1e-4f) return;
                level.Normalize();
                // Cross of up and the level heading is its right-hand side, the same axis Lands
                // and Bend rotate about.
                Vector3 side = Vector3.Cross(Vector3.up, level);
                // The result ignores the original vertical part: with a pitch of 30, (0, 0.2, 1)
                // becomes about (0, 0.5, 0.866).
                attackDir = Quaternion.AngleAxis(-pitch, side) * level;
            }
        }
    }
}
