/*
 * A console-toggled trace of gathering hits that switches itself off after sixty seconds of game
 * time. Toggle stores the terminal and sets the deadline, and Tick has to be called regularly to
 * end the trace once that deadline passes. Swing logs before and after values handed in by the
 * damage code, and Harmony patches log what reaches trees, logs, rocks and veins. For trees, logs
 * and rocks, each RPC prefix stores the health in the shared healthBefore field and the matching
 * postfix subtracts the new health from it, so each pair must wrap the same call.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // A debug trace for gathering hits. Toggle it from the console and hit a
    // tree or a vein. For one minute, the log shows what the swing carried and
    // what the target received.
    public static class GatherTrace
    {
        public static bool On;
        private static float until;
        private static Terminal terminal;
        private static float healthBefore;

        public static void Toggle(Terminal context)
        {
            terminal = context;
            On = !On;
            // Toggling on always gives a fresh sixty seconds from now: toggled at time 100, the
            // trace runs until 160.
            until = Time.time + 60f;
            Say(On ? "hit trace on for a minute: hit a tree or a vein" : "hit trace off");
        }

        // One minute is all this needs: long enough to hit something, short
        // enough that it cannot be forgotten on and left logging forever.
        public static void Tick()
        {
            // The deadline is checked on every call, so the trace ends on the first Tick after the
            // minute and announces it.
            if (On && Time.time > until)
            {
                On = false;
                Say("hit trace off (the minute is over)");
            }
        }

        /// <summary>
        /// Each line goes to the plugin log when there is one, and also to the terminal that last
        /// toggled the trace.
        /// </summary>
        private static void Say(string line)
        {
            Plugin.Log?.LogInfo("[Trace] " + line);
            if (terminal != null)
                terminal.AddString("[Trace] " + line);
        }

        // Logs how much the swing's damage was scaled and which damage stats
        // apply to it.
        public static void Swing(float chopBefore, float pickBefore,
            float chopAfter, float pickAfter, float mult,
            global::Skills.SkillType skill, StatSet s)
        {
            // It returns before any formatting, so building the strings costs nothing while the
            // trace is off.
            if (!On)
                return;
            Say(string.Format("hand: multiplier x{0:0.###}; chop {1:0.#} -> {2:0.#}, pickaxe {3:0.#} -> {4:0.#}",
                mult, chopBefore, chopAfter, pickBefore, pickAfter));
            // The multiplier line is already printed before this check, so it appears even without
            // stats.
            if (s == null)
            {
                Say("hand: no tree at all (stats empty)");
                return;
            }
            // The tree skill can differ from the swing's game skill. It picks which skill-damage
            // stat is read, and when no stat matches, the skill damage shows as 0.
            global::Skills.SkillType tree = WeaponAffixes.TreeSkill(Player.m_localPlayer, skill);
            Stat? bar = StatText.DamageFor(tree);
            Say(string.Format("hand: game skill {0}, for the tree {1}; skill damage {2:0.###}",
                skill, tree, bar.HasValue ? s.Get(bar.Value) : 0f)
                + string.Format(", global {0:0.###}, melee {1:0.###}",
                    s.Get(Stat.DamagePct), s.Get(Stat.DamagePct, Subjects.Of(Subject.Melee).Slotted()))
                + string.Format(", skill centre {0:0.###}", StatText.SkillCenter(tree, s, null))
                + string.Format(", vs trees {0:0.###}, vs ore {1:0.###}",
                    s.Get(Stat.DamagePct, Subjects.Of(Subject.VsTree).Slotted()),
                    s.Get(Stat.DamagePct, Subjects.Of(Subject.VsOre).Slotted())));
        }

        private static void Enter(ZNetView view, HitData hit, string what, float fallback)
        {
            if (!On || hit == null)
                return;
            // Health is read from the networked object's shared data when that is valid, and
            // otherwise the component's own field is used. The value is kept for the matching
            // Leave.
            healthBefore = view != null && view.IsValid() && view.GetZDO() != null
                ? view.GetZDO().GetFloat(ZDOVars.s_health, fallback) : fallback;
            Say(string.Format("{0}: arrived chop {1:0.#}, pickaxe {2:0.#}", what,
                hit.m_damage.m_chop, hit.m_damage.m_pickaxe)
                + string.Format(", tool tier {0}; health was {1:0.#}", hit.m_toolTier, healthBefore) +
                "; target owner: " + (view != null && view.IsOwner() ? "this client" : "another"));
        }

        private static void Leave(ZNetView view, string what, float fallback)
        {
            if (!On)
                return;
            float after = view != null && view.IsValid() && view.GetZDO() != null
                ? view.GetZDO().GetFloat(ZDOVars.s_health, fallback) : fallback;
            // The damage taken is the difference from the health the last Enter saw: 100 before
            // and 60 after logs 40.
            Say(string.Format("{0}: health now {1:0.#} — the target took {2:0.#}",
                what, after, healthBefore - after));
        }

        // What this client sends into the tree, and who hit it.
        [HarmonyPatch(typeof(TreeBase), "Damage")]
        private static class TreeSend
        {
            private static void Prefix(HitData hit)
            {
                if (!On || hit == null)
                    return;
                Say(string.Format("goes into the tree: chop {0:0.#}, total {1:0.#}",
                    hit.m_damage.m_chop, hit.GetTotalDamage())
                    + ", hit by " + (hit.GetAttacker() == Player.m_localPlayer ? "you" : "not you"));
            }
        }

        [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
        private static class Tree
        {
            /// <summary>
            /// The component's m_health is the fallback when the networked data holds no health
            /// value.
            /// </summary>
            private static void Prefix(TreeBase __instance, HitData hit)
            {
                Enter(__instance.m_nview, hit, "tree", __instance.m_health);
            }

            private static void Postfix(TreeBase __instance)
            {
                Leave(__instance.m_nview, "tree", __instance.m_health);
            }
        }

        [HarmonyPatch(typeof(TreeLog), "RPC_Damage")]
        private static class Log
        {
            /// <summary>
            /// Logs reuse the same Enter and Leave pair as trees, with their own label.
            /// </summary>
            private static void Prefix(TreeLog __instance, HitData hit)
            {
                Enter(__instance.m_nview, hit, "log", __instance.m_health);
            }

            private static void Postfix(TreeLog __instance)
            {
                Leave(__instance.m_nview, "log", __instance.m_health);
            }
        }

        // Rocks are Destructibles; veins are MineRock5.
        [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
        private static class Rock
        {
            private static void Prefix(Destructible __instance, HitData hit)
            {
                Enter(__instance.m_nview, hit, "rock", __instance.m_health);
            }

            private static void Postfix(Destructible __instance)
            {
                Leave(__instance.m_nview, "rock", __instance.m_health);
            }
        }

        [HarmonyPatch(typeof(MineRock5), "RPC_Damage")]
        private static class Vein
        {
            /// <summary>
            /// Veins are logged only on arrival, and no health is read before or after the hit.
            /// </summary>
            private static void Prefix(MineRock5 __instance, HitData hit)
            {
                if (!On || hit == null)
                    return;
                Say(string.Format("vein: arrived pickaxe {0:0.#}, chop {1:0.#}",
                    hit.m_damage.m_pickaxe, hit.m_damage.m_chop)
                    + string.Format(", tool tier {0}; target owner: {1}",
                        hit.m_toolTier,
                        __instance.m_nview != null && __instance.m_nview.IsOwner()
                            ? "this client" : "another"));
            }
        }
    }
}
