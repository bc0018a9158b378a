/*
 * Plays tree sounds by borrowing the interface effect lists of the game's InventoryGui. Each
 * public sound passes an ordered list of candidates, and Play fires the first one with at least
 * one prefab at the camera position. Nothing plays when the TreeSounds setting is off or there is
 * no local player. When no candidate is usable, one warning is logged and later failures stay
 * silent. RuneFlip and PortalBurst hand off to RuneSfx.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.UI
{
    /// <summary>
    /// Звуки дерева: берем наборы эффектов интерфейса у игры.
    /// </summary>
    public static class Sfx
    {
        /// <summary>
        /// Set after the first warning so the log gets the missing-effects message once.
        /// </summary>
        static bool warned;
        static bool Has(EffectList fx)
        {
            // A list counts only with a non-empty prefab array; when InventoryGui is absent, G?.
            // yields null candidates that fail here.
            return fx != null && fx.m_effectPrefabs != null && fx.m_effectPrefabs.Length != 0;
        }

        /// <summary>
        /// Ставим у глаз, не у персонажа.
        /// </summary>
        static Vector3 Ear
        {
            get
            {
                // Falls back from the game camera to Camera.main, then to the local player, then
                // to the world origin.
                Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : (Camera.main != null ? Camera.main.transform : null);
                if (cam != null)
                    return cam.position;
                Player p = Player.m_localPlayer;
                return p != null ? p.transform.position : Vector3.zero;
            }
        }

        static void Play(params EffectList[] candidates)
        {
            if (!Plugin.TreeSounds.Value || Player.m_localPlayer == null)
                return;
            foreach (EffectList c in candidates)
                if (Has(c))
                {
                    // Only the first usable list plays, so the later candidates act purely as
                    // fallbacks.
                    c.Create(Ear, Quaternion.identity, null, 1f, -1, ZDOID.None);
                    return;
                }
            if (warned)
                return;
            warned = true;
            Plugin.Log?.LogWarning("Звуки дерева: игра не дала ни одного набора эффектов интерфейса, звука не будет");
        }

        static InventoryGui G { get { return InventoryGui.instance; } }

        /// <summary>
        /// Pick prefers the move-item sound; Unpick prefers the set-active-group sound and tries
        /// the move-item sound last.
        /// </summary>
        public static void Pick() { Play(G?.m_moveItemEffects, G?.m_setActiveGroupEffects, G?.m_openInventoryEffects); }
        public static void Unpick() { Play(G?.m_setActiveGroupEffects, G?.m_closeInventoryEffects, G?.m_moveItemEffects); }

        public static void Apply()
        {
            Play(G?.m_craftItemEffects, G?.m_moveItemEffects);
        }
        /// <summary>
        /// LevelUp prefers the craft-done sound, then the craft sound, then the open-inventory
        /// sound.
        /// </summary>
        public static void LevelUp() { Play(G?.m_craftItemDoneEffects, G?.m_craftItemEffects, G?.m_openInventoryEffects); }

        public static void RuneFlip()
        {
            RuneSfx.Flip();
        }

        public static void PortalBurst()
        {
            RuneSfx.Burst();
        }
    }
}
