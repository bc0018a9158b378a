/*
 * Plays short jewel sounds during inventory drag and drop. On first use it builds clips from
 * embedded raw PCM resources and creates two persistent AudioSources, one at normal pitch and one
 * at pitch 1.8 for Ascend. Harmony patches on InventoryGui raise static flags while Hide,
 * UpdateContainer, CloseContainer and UpdateItemDrag run. The SetupDragItem prefix reads
 * inContainerUpdate and inDragUpdate to refuse some cursor clears. Its postfix plays the lift
 * sound and moves a changed hand cursor back with Jewels.Settle, and the OnSelectedItem patch
 * compares the cursor before and after to play the place sound.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace PassiveTree.UI;
public static class JewelSfx
{
    static AudioClip lift,place,craft;static AudioSource source,high;static bool loaded,hiding,inContainerUpdate;
    static void Load()
    {
        // The source check lets Load rebuild the clips and sources if the AudioSource object has
        // been destroyed, even though loaded is already true.
        if(loaded && source!=null)return;
        loaded=true;
        lift=Read("PassiveTree.jewel-lift.pcm","Path of Selnotix jewel lift",1f);
        place=Read("PassiveTree.jewel-place.pcm","Path of Selnotix jewel place",1f);
        // The 1.5 gain makes the craft clip louder, and the clamp in Read keeps the boosted
        // samples within -1..1.
        craft=Read("PassiveTree.rune-craft.pcm","Path of Selnotix rune craft",1.5f);
        var go=new GameObject("PT_JewelSfx");UnityEngine.Object.DontDestroyOnLoad(go);
        source=go.AddComponent<AudioSource>();source.playOnAwake=false;source.loop=false;
        source.spatialBlend=0f;source.dopplerLevel=0f;source.priority=100;
        high=go.AddComponent<AudioSource>();high.playOnAwake=false;high.loop=false;
        high.spatialBlend=0f;high.dopplerLevel=0f;high.priority=100;high.pitch=1.8f;
    }
    static AudioClip Read(string resource,string name,float gain=1f)
    {
        try{
            // A missing resource yields a null clip, which Play then skips without a sound.
            using var stream=typeof(JewelSfx).Assembly.GetManifestResourceStream(resource);if(stream==null)return null;
            using var reader=new System.IO.BinaryReader(stream);
            // Each sample is two bytes of signed 16-bit PCM, so 1000 bytes give 500 floats; with
            // an odd byte count the last byte is ignored.
            float[] data=new float[checked((int)stream.Length)/2];
            for(int i=0;i<data.Length;i++)
                data[i]=Mathf.Clamp(reader.ReadInt16()/32768f*gain,-1f,1f);
            // The floats are treated as interleaved stereo at 48 kHz, so the frame count is half
            // the sample count: 500 floats give 250 frames.
            var clip=AudioClip.Create(name,data.Length/2,2,48000,false);
            var set=typeof(AudioClip).GetMethod("SetData",new[]{typeof(float[]),typeof(int)});
            // SetData is looked up by its (float[], int) signature and must return true, or the
            // clip is discarded.
            if(set==null || !(bool)set.Invoke(clip,new object[]{data,0}))return null;
            UnityEngine.Object.DontDestroyOnLoad(clip);
            return clip;
        }catch(Exception ex){Plugin.Log?.LogWarning("Звук самоцвета не прочитан: "+ex.Message);return null;}
    }
    static void Play(AudioClip c)
    {
        Load();
        // Without a local player nothing plays, so these sounds only occur in a running game.
        if(source==null||c==null||Player.m_localPlayer==null)return;
        AudioMixerGroup group=AudioMan.m_instance!=null?AudioMan.m_instance.m_guiMixer:null;
        // When the GUI mixer group exists, that group controls loudness and volume stays at 1;
        // otherwise the SFX volume setting is applied directly.
        source.outputAudioMixerGroup=group;source.volume=group!=null?1f:AudioMan.GetSFXVolume();source.PlayOneShot(c,.8f);
    }
    public static void Lift(){Play(lift);}
    public static void Place(){Play(place);}
    public static void Craft(){Play(craft);}
    /// <summary>
    /// Reuses the craft clip on the second source, so it sounds higher and shorter because of the
    /// 1.8 pitch, at a 0.9 one-shot scale.
    /// </summary>
    public static void Ascend()
    {
        Load();
        if(high==null||craft==null||Player.m_localPlayer==null)return;
        AudioMixerGroup group=AudioMan.m_instance!=null?AudioMan.m_instance.m_guiMixer:null;
        high.outputAudioMixerGroup=group;high.volume=group!=null?1f:AudioMan.GetSFXVolume();high.PlayOneShot(craft,.9f);
    }
    /// <summary>
    /// Each Prefix sets its flag and the Finalizer clears it, even if the patched method throws.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui),"Hide")]static class Hiding{static void Prefix(){hiding=true;}static void Finalizer(){hiding=false;}}
    [HarmonyPatch(typeof(InventoryGui),"UpdateContainer")]static class ContainerUpdate{static void Prefix(){inContainerUpdate=true;}static void Finalizer(){inContainerUpdate=false;}}
    [HarmonyPatch(typeof(InventoryGui),"CloseContainer")]static class ContainerClose{static void Prefix(){inContainerUpdate=true;}static void Finalizer(){inContainerUpdate=false;}}
    // Курсор ВСПОМИНАЕТ самоцвет после закрытия окна: ванилла видит в руке посторонний предмет
    // и возвращает его в свой инвентарь. Пока курсор в шаге очистки — ему его не отдаём.
    public static float LiftedAt=-10f;
    static bool inDragUpdate;
    [HarmonyPatch(typeof(InventoryGui),"UpdateItemDrag")]static class DragUpdate{static void Prefix(){inDragUpdate=true;}static void Finalizer(){inDragUpdate=false;}}
    [HarmonyPatch(typeof(InventoryGui),"SetupDragItem")]static class Drag
    {
        /// <summary>
        /// __state keeps the cursor item from before the original runs so the postfix can tell
        /// whether it changed; returning false skips SetupDragItem.
        /// </summary>
        static bool Prefix(InventoryGui __instance,ItemDrop.ItemData item,out ItemDrop.ItemData __state)
        {
            __state=__instance.m_dragItem;
            // While a container updates or closes, clearing a cursor that belongs to Jewels.Hand
            // is refused, so the vanilla step cannot hand the jewel back to its own inventory.
            if(inContainerUpdate && item==null && __instance.m_dragInventory==Jewels.Hand)return false;
            // A clear of a jewel cursor within 0.5 s of LiftedAt is skipped: with LiftedAt 12.0,
            // clears are refused until 12.5. The -10 default means the window has already passed
            // at startup.
            if(inDragUpdate && item==null && Jewels.Is(__instance.m_dragItem)
                && Time.unscaledTime<LiftedAt+.5f)
            {
                Plugin.Log?.LogInfo("[Самоцветы] сброс курсора правой кнопкой сразу после подъёма - пропущен");
                return false;
            }
            return true;
        }
        static void Postfix(InventoryGui __instance,ItemDrop.ItemData item,ItemDrop.ItemData __state,bool __runOriginal)
        {
            // If a prefix skipped the original, the cursor did not change, so there is no sound
            // and no settling.
            if(!__runOriginal)return;
            // The sound plays only for a new jewel, so setting the same item again stays silent.
            if(item!=null && item!=__state && Jewels.Is(item))Lift();
            // Курсор сумки (гнезда без видимой ячейки) ванилла кладёт в мешок игрока.
            // Любое изменение курсора уводит гнездо обратно в драгоценности, ГДЕ БЫ он НИ ЗАДЕРЖАЛСЯ.
            if(Jewels.HasHand && !Jewels.IsHandItem(item))
            {
                // The socket is settled only if the hand still holds something or the previous
                // cursor was the hand item.
                bool held=Jewels.Hand.GetAllItems().Count>0 || (__state!=null && Jewels.IsHandItem(__state));
                if(held){Plugin.Log?.LogInfo("[Самоцветы] курсор сумки сменился ("+(item==null?"пуст":item.m_shared.m_name)+"), гнездо "+Jewels.Lifted);Jewels.Settle();}
            }
        }
    }
    [HarmonyPatch(typeof(InventoryGui),"OnSelectedItem")]static class Drop
    {
        /// <summary>
        /// Records whether a jewel was on the cursor before the click; the postfix plays Place only
        /// if it is gone afterwards, so a click that keeps it held stays silent.
        /// </summary>
        static void Prefix(InventoryGui __instance,out bool __state){__state=__instance.m_dragItem!=null && Jewels.Is(__instance.m_dragItem);}
        static void Postfix(InventoryGui __instance,bool __state){if(__state && __instance.m_dragItem==null)Place();}
    }
}
