/*
 * Plays jewel lift, place and carving sounds on the inventory screen and stops the game's cursor
 * clears from dropping a held jewel. Prefix/finalizer pairs raise flags while container and drag
 * updates run. The SetupDragItem patch reads those flags to skip unwanted clears, sounds a lift
 * when a new jewel reaches the cursor, and calls Jewels.Settle when the cursor stops holding a
 * hand item. Clips and audio sources are built on first play and kept across scene loads.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace PassiveTree.UI;

public static class JewelSfx
{
    private static AudioClip lift, place, craft;
    private static AudioSource source, high;
    /// <summary>
    /// Finalizers clear these flags even if the patched method throws, so none stays raised
    /// afterwards.
    /// </summary>
    private static bool loaded, hiding, inDragUpdate, inContainerUpdate;
    /// <summary>
    /// Compared with unscaled time; starting at -10 keeps the half-second guard closed until a
    /// pickup sets it.
    /// </summary>
    public static float LiftedAt = -10f;

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    private static class Hiding
    {
        private static void Prefix() => hiding = true;
        private static void Finalizer() => hiding = false;
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
    private static class ContainerUpdate
    {
        private static void Prefix() => inContainerUpdate = true;
        private static void Finalizer() => inContainerUpdate = false;
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.CloseContainer))]
    private static class ContainerClose
    {
        private static void Prefix() => inContainerUpdate = true;
        private static void Finalizer() => inContainerUpdate = false;
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateItemDrag")]
    private static class DragUpdate
    {
        private static void Prefix() => inDragUpdate = true;
        private static void Finalizer() => inDragUpdate = false;
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupDragItem))]
    private static class Drag
    {
        /// <summary>
        /// __state keeps the previous cursor item for Postfix. Returning false skips the clear in
        /// two cases: a container refresh empties a cursor holding Jewels.Hand, or a drag update
        /// clears a jewel within 0.5 s of LiftedAt. For example, a lift at 12.0 blocks clears until
        /// 12.5.
        /// </summary>
        private static bool Prefix(InventoryGui __instance, ItemDrop.ItemData item, out ItemDrop.ItemData __state)
        {
            __state = __instance.m_dragItem;
            if (inContainerUpdate && item == null && __instance.m_dragInventory == Jewels.Hand) return false;
            if (inDragUpdate && item == null && Jewels.Is(__instance.m_dragItem) && Time.unscaledTime < LiftedAt + 0.5f)
            {
                Plugin.Log?.LogInfo("[Jewels] right-click cursor reset right after pickup - skipped");
                return false;
            }
            return true;
        }
        private static void Postfix(InventoryGui __instance, ItemDrop.ItemData item, ItemDrop.ItemData __state, bool __runOriginal)
        {
            // A skipped call changed nothing, so it gets no sound or settle.
            if (!__runOriginal) return;
            if (item != null && item != __state && Jewels.Is(item)) Lift();
            // Settles when the new cursor item isn't a hand item and either the hand still holds
            // items or the previous cursor item was a hand item.
            if (Jewels.HasHand && !Jewels.IsHandItem(item) &&
                (Jewels.Hand.GetAllItems().Count > 0 || (__state != null && Jewels.IsHandItem(__state))))
            {
                Plugin.Log?.LogInfo("[Jewels] bag cursor changed (" + (item == null ? "empty" : item.m_shared.m_name) + "), socket " + Jewels.Lifted);
                Jewels.Settle();
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
    private static class Drop
    {
        private static void Prefix(InventoryGui __instance, out bool __state) =>
            __state = __instance.m_dragItem != null && Jewels.Is(__instance.m_dragItem);
        private static void Postfix(InventoryGui __instance, bool __state) { if (__state && __instance.m_dragItem == null) Place(); }
    }

    private static void Load()
    {
        // A destroyed source makes the whole setup run again even though loaded is already true.
        if (loaded && source != null) return;
        loaded = true;
        lift = Read("PassiveTree.jewel-lift.pcm", "Path of Selnotix jewel lift");
        place = Read("PassiveTree.jewel-place.pcm", "Path of Selnotix jewel place");
        craft = Read("PassiveTree.rune-craft.pcm", "Path of Selnotix rune craft", 1.5f);
        var host = new GameObject("PT_JewelSfx");
        UnityEngine.Object.DontDestroyOnLoad(host);
        source = host.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = false;
        source.spatialBlend = 0f;
        source.dopplerLevel = 0f;
        source.priority = 100;
        // A second source pitched up 1.8 lets Ascend replay the carve clip higher without touching
        // the normal source.
        high = host.AddComponent<AudioSource>();
        high.playOnAwake = false;
        high.loop = false;
        high.spatialBlend = 0f;
        high.dopplerLevel = 0f;
        high.priority = 100;
        high.pitch = 1.8f;
    }

    private static AudioClip Read(string resource, string name, float gain = 1f)
    {
        try
        {
            var clip = Pcm.Clip(resource, name, gain);
            if (clip == null) return null;
            UnityEngine.Object.DontDestroyOnLoad(clip);
            return clip;
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning("Jewel sound not read: " + e.Message);
            return null;
        }
    }

    private static void Play(AudioClip c)
    {
        Load();
        // Read returns null on failure, so a missing clip simply plays nothing; there is also no
        // sound without a local player.
        if (source == null || c == null || Player.m_localPlayer == null) return;
        var group = AudioMan.m_instance != null ? AudioMan.m_instance.m_guiMixer : null;
        source.outputAudioMixerGroup = group;
        // On the GUI mixer group the source stays at volume 1; without that group the SFX volume
        // setting is applied on the source itself.
        source.volume = group != null ? 1f : AudioMan.GetSFXVolume();
        source.PlayOneShot(c, 0.8f);
    }

    public static void Lift() => Play(lift);
    public static void Place() => Play(place);
    public static void Craft() => Play(craft);

    // the higher voice the rune sings in when an ascended jewel is carved
    public static void Ascend()
    {
        Load();
        if (high == null || craft == null || Player.m_localPlayer == null) return;
        var group = AudioMan.m_instance != null ? AudioMan.m_instance.m_guiMixer : null;
        high.outputAudioMixerGroup = group;
        high.volume = group != null ? 1f : AudioMan.GetSFXVolume();
        high.PlayOneShot(craft, 0.9f);
    }
}
