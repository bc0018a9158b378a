/*
 * A timed debug trace of gathering hits, written both to the plugin log and to the console
 * terminal that switched it on. Toggle starts or stops it and Tick ends it once its minute is up.
 * Swing logs how the hand scaled chop and pickaxe damage, with a breakdown of the damage stats
 * behind it. Harmony patches log a hit as it is sent to a tree and as it arrives at a tree, log,
 * rock or vein. For trees, logs and rocks the target's health is also read around the damage RPC,
 * to show how much each hit took.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// A debug trace of gathering strikes: how the hand scales the chop and
    /// pickaxe damage, what reaches trees, logs, rocks and veins, and how much
    /// of their health each hit takes. A toggle turns it on for a minute.
    /// </summary>
    public static class GatherTrace
    {
        // Whether the trace is running.
        public static bool On;

        // When a running trace switches itself off.
        static float until;
        /// <summary>
        /// Set by Toggle and kept after the trace stops, so later lines go to the same terminal.
        /// </summary>
        static Terminal terminal;

        public static void Toggle(Terminal context)
        {
            terminal = context;
            On = !On;
            // Each toggle restarts the window: turning it on at time 100 lets it run until Tick
            // sees a time above 160.
            until = Time.time + 60f;
            Say(On
                ? "след удара включён на минуту: ударь по дереву или жиле"
                : "след удара выключен");
        }

        /// <summary>
        /// The trace only ends when this runs, so it stays on past its minute until the next call.
        /// </summary>
        public static void Tick()
        {
            if (On && Time.time > until)
            {
                On           = false;
                Say("след удара выключен (минута прошла)");
            }
        }

        static void Say(string line)
        {
            Plugin.Log?.LogInfo("[След] " + line);
            if (terminal != null) terminal.AddString("[След] " + line);
        }

        /// <summary>
        /// The before and after values and the multiplier come from the caller; with no stat set
        /// only the first line is written.
        /// </summary>
        public static void Swing(float chopBefore, float pickBefore,
            float chopAfter, float pickAfter, float mult,
            Skills.SkillType skill, StatSet s)
        {
            if (!On) return;
            Say($"рука: множитель x{mult:0.###}; рубка {chopBefore:0.#} -> {chopAfter:0.#}, " +
                $"кирка {pickBefore:0.#} -> {pickAfter:0.#}");

            if (s == null)
            {
                Say("рука: дерева нет вовсе (статы пусты)");
                return;
            }

            // The skill the tree counts the strike under, which may differ
            // from the game's own.
            Skills.SkillType tree = WeaponAffixes.TreeSkill(Player.m_localPlayer, skill);
            // A skill with no damage stat shows its per-skill damage as 0.
            Stat?  damage         = StatText.DamageFor(tree);
            Say($"рука: навык игры {skill}, для дерева {tree}; " +
                $"урон по навыку {(damage.HasValue ? s.Get(damage.Value) : 0f):0.###}, " +
                $"общий {s.Get(Stat.DamagePct):0.###}, ближний бой {s.Get(Stat.DamagePct, Subjects.Of(Subject.Melee).Slotted()):0.###}, " +
                $"середина навыка {StatText.SkillCenter(tree, s):0.###}, " +
                $"по дереву {s.Get(Stat.DamagePct, Subjects.Of(Subject.VsTree).Slotted()):0.###}, " +
                $"по руде {s.Get(Stat.DamagePct, Subjects.Of(Subject.VsOre).Slotted()):0.###}");
        }

        /// <summary>
        /// A single field is shared by every target type; a Leave reports against the health stored
        /// by the most recent Enter, which relies on each prefix being followed by its own postfix.
        /// </summary>
        static float healthBefore;

        // Health is read before the hit lands and again after it, so the
        // difference is what the hit took.
        static void Enter(ZNetView view, HitData hit, string what, float fallback)
        {
            if (!On || hit == null) return;
            // With no valid view or synced object, the component's own health stands in. For
            // example, ZDO health of 200 before the hit and 150 after gives 50 taken. When both
            // readings fall back, the difference is 0.
            healthBefore = view != null && view.IsValid() && view.GetZDO() != null
                ? view.GetZDO().GetFloat(ZDOVars.s_health, fallback) : fallback;
            Say($"{what}: приехало рубка {hit.m_damage.m_chop:0.#}, кирка {hit.m_damage.m_pickaxe:0.#}, " +
                $"уровень инструмента {hit.m_toolTier}; здоровье было {healthBefore:0.#}; " +
                $"хозяин цели: {(view != null && view.IsOwner() ? "этот клиент" : "другой")}");
        }

        static void Leave(ZNetView view, string what, float fallback)
        {
            if (!On) return;
            float now = view != null && view.IsValid() && view.GetZDO() != null
                ? view.GetZDO().GetFloat(ZDOVars.s_health, fallback) : fallback;
            // A negative figure means the health rose between the two readings.
            Say($"{what}: здоровье стало {now:0.#} — по цели прошло {healthBefore - now:0.#}");
        }

        // The damage as it is sent to a tree, before the RPC.
        [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.Damage))]
        static class TreeSend
        {
            /// <summary>
            /// Runs on the striking side before the damage travels by RPC, so here the hit still
            /// carries its attacker.
            /// </summary>
            static void Prefix(HitData hit)
            {
                if (!On || hit == null) return;
                Say($"уходит в дерево: рубка {hit.m_damage.m_chop:0.#}, всего {hit.GetTotalDamage():0.#}, " +
                    "бил " + (hit.GetAttacker() == Player.m_localPlayer ? "ты" : "не ты"));
            }
        }

        [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.RPC_Damage))]
        static class Tree
        {
            static void Prefix(TreeBase __instance, HitData hit) { Enter(__instance.m_nview, hit, "дерево", __instance.m_health); }
            static void Postfix(TreeBase __instance) { Leave(__instance.m_nview, "дерево", __instance.m_health); }
        }

        [HarmonyPatch(typeof(TreeLog), nameof(TreeLog.RPC_Damage))]
        static class Log
        {
            static void Prefix(TreeLog __instance, HitData hit) { Enter(__instance.m_nview, hit, "ствол", __instance.m_health); }
            static void Postfix(TreeLog __instance) { Leave(__instance.m_nview, "ствол", __instance.m_health); }
        }

        [HarmonyPatch(typeof(Destructible), nameof(Destructible.RPC_Damage))]
        static class Rock
        {
            static void Prefix(Destructible __instance, HitData hit) { Enter(__instance.m_nview, hit, "порода", __instance.m_health); }
            static void Postfix(Destructible __instance) { Leave(__instance.m_nview, "порода", __instance.m_health); }
        }

        [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.RPC_Damage))]
        static class Vein
        {
            /// <summary>
            /// Veins get only a prefix, so no health change is traced for them.
            /// </summary>
            static void Prefix(MineRock5 __instance, HitData hit)
            {
                if (!On || hit == null) return;
                Say($"жила: приехало кирка {hit.m_damage.m_pickaxe:0.#}, рубка {hit.m_damage.m_chop:0.#}, " +
                    $"уровень инструмента {hit.m_toolTier}; хозяин цели: " +
                    (__instance.m_nview != null && __instance.m_nview.IsOwner() ? "этот клиент" : "другой"));
            }
        }

    }
}
