/*
 * Gives two special creatures their look and behaviour, picked by the "pt.hmap.secret" string
 * stored on their ZDO. A postfix on Character.Start renames them: the goblin is sped up and tinted
 * gold, and the boar gets a Rainbow component that keeps changing its tint. A prefix on
 * MonsterAI.UpdateAI runs only for the goblin on the owning client. It despawns the goblin once
 * its escape time has passed, and otherwise makes it flee the nearest living player within 30
 * units. Both the look and the timer read the same tag and birth time from the ZDO.
 */
using System;
using UnityEngine;
using HarmonyLib;

namespace PassiveTree.Encounters.HallMaps
{
    // What the secret creatures look like. The loot goblin is fast and tinted gold, flees the
    // nearest player and vanishes with its loot when its escape timer is out. The rainbow boar
    // is a boar with cycling colour.
    public static class HallMapSecretLook
    {
        /// <summary>
        /// Returns an empty string for a null character or an invalid network view, so callers can
        /// test the tag's length without a null check.
        /// </summary>
        public static string TagOf(Character c)
        {
            var z = c != null ? c.m_nview : null;
            return z != null && z.IsValid() ? z.GetZDO().GetString("pt.hmap.secret", "") : "";
        }

        // Per-instance tint.
        private static readonly int ColorId = Shader.PropertyToID("_Color"), HueId = Shader.PropertyToID("_Hue"), SatId = Shader.PropertyToID("_Saturation");
        /// <summary>
        /// The colour is always set, while hue and saturation are set only when given. Nothing is
        /// set when MaterialMan has no instance.
        /// </summary>
        internal static void Tint(Component c, Color col, float? hue = null, float? sat = null)
        {
            var mm = MaterialMan.instance; if (mm == null) return;
            mm.SetValue(c.gameObject, ColorId, col);
            if (hue.HasValue) mm.SetValue(c.gameObject, HueId, hue.Value, false);
            if (sat.HasValue) mm.SetValue(c.gameObject, SatId, sat.Value, false);
        }

        /// <summary>
        /// Binds BaseAI's private Flee method once through reflection, so calling it per frame
        /// costs no further lookups.
        /// </summary>
        private static readonly Func<BaseAI, float, Vector3, bool> flee =
            AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, bool>>(AccessTools.Method(typeof(BaseAI), "Flee"));

        [HarmonyPatch(typeof(Character), "Start")]
        private static class Look
        {
            private static void Postfix(Character __instance)
            {
                try
                {
                    string tag = TagOf(__instance); if (tag.Length == 0) return;
                    if (tag == "goblin")
                    {
                        __instance.m_name = L.Id("enc.hmap.secret.mob.goblin", "Loot Goblin");
                        // Both walk and run speed rise by 35%, so for example a run speed of 7
                        // becomes 9.45.
                        __instance.m_runSpeed *= 1.35f; __instance.m_speed *= 1.35f;
                        Tint(__instance, new Color(1f, 0.78f, 0.25f));
                    }
                    else if (tag == "rainbow")
                    {
                        __instance.m_name = L.Id("enc.hmap.secret.mob.rainbow", "Rainbow Boar");
                        __instance.gameObject.AddComponent<Rainbow>();
                    }
                }
                catch (Exception e) { LogOnce.Say("[Halls/maps]", "secret creature kind: " + e.Message); }
            }
        }

        // The hue cycle, stepped every tenth of a second.
        private sealed class Rainbow : MonoBehaviour
        {
            private float next, phase;
            /// <summary>
            /// A random starting phase keeps several boars from cycling in step.
            /// </summary>
            private void Start() { phase = UnityEngine.Random.value; }
            private void Update()
            {
                if (Time.time < next) return;
                next = Time.time + 0.1f;
                // The hue moves by 0.25 per second, so a full cycle takes 4 seconds. For example,
                // at time 10 with phase 0.3, (2.5 + 0.3) % 1 gives 0.8.
                float h = (Time.time * 0.25f + phase) % 1f;
                // The hue value sent to the shader is shifted to h - 0.5, which lies in the range
                // -0.5 to 0.5.
                Tint(this, Color.HSVToRGB(h, 0.85f, 1f), h - 0.5f, 0.6f);
            }
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static class Mind
        {
            private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
            {
                Character c = __instance.m_character;
                // Only the owner drives the AI, so other clients and creatures without a valid
                // view run the vanilla update.
                if (c == null || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) return true;
                ZDO z = c.m_nview.GetZDO(); if (z.GetString("pt.hmap.secret", "") != "goblin") return true;
                // The birth time is stored in thousandths and divided by 1000 before it is
                // compared with HallMapRun.Now. A zero value means no timer, and such a goblin
                // never escapes.
                double born = z.GetLong("pt.hmap.born", 0L) / 1000d;
                if (born > 0 && HallMapRun.Now - born > HallMapKnobs.K("hmap.secret.goblins.escape"))
                {
                    HallMapRun.Fx("vfx_odin_despawn", c.transform.position);
                    HallMapRun.Fx("sfx_dungeon_enter", c.transform.position);
                    Player me = Player.m_localPlayer;
                    if (me != null && Vector3.Distance(me.transform.position, c.transform.position) < 50f)
                        me.Message(MessageHud.MessageType.Center, L.Id("enc.hmap.secret.goblin-escaped", "A loot goblin escaped with its loot"));
                    // The object is destroyed and the prefix returns false, so the vanilla AI does
                    // not run this frame on a creature that is being removed.
                    ZNetScene.instance.Destroy(c.gameObject);
                    __result = true; return false;
                }
                Player player = null; float d2 = 30f;
                // Finds the nearest living player strictly within 30 units; for example, with
                // players at 12 and 25 units the goblin flees the one at 12.
                foreach (Player p in Player.GetAllPlayers()) { if (p == null || p.IsDead()) continue; float d = Vector3.Distance(p.transform.position, c.transform.position); if (d < d2) { d2 = d; player = p; } }
                if (player == null) return true;                            // nobody near, the vanilla AI runs
                flee(__instance, dt, player.transform.position);
                // Fleeing replaces the vanilla AI for this frame, so the goblin never turns to
                // attack while anyone is near.
                __result = true; return false;
            }
        }
    }
}
