/*
 * Plays the node-confirmation sound through an AudioSource added to its own GameObject. Awake
 * loads the clip from an embedded resource and builds the source; on any failure it logs a warning
 * instead of throwing, which leaves Play doing nothing. Update, OnDisable and OnDestroy stop
 * playback, and OnDestroy also destroys the clip.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Audio;

namespace PassiveTree.UI {
    internal sealed class AllocationSound:MonoBehaviour {
        private AudioSource source;
        private AudioClip clip;

        private void Awake() {
            try {
                if(typeof(AllocationSound).Assembly.GetManifestResourceInfo("PassiveTree.allocation-impact.pcm")==null)
                    throw new InvalidDataException("Missing allocation sound");
                clip=Pcm.Clip("PassiveTree.allocation-impact.pcm","Tree allocation impact",1f);
                if(clip==null)
                    throw new InvalidDataException("Cannot load allocation sound");

                source=gameObject.AddComponent<AudioSource>();
                source.playOnAwake=false;
                source.loop=false;
                // The source is non-spatial and without doppler, so the sound is the same wherever
                // the camera is.
                source.spatialBlend=0f;
                source.dopplerLevel=0f;
                source.priority=100;
            } catch(Exception ex) {
                if(Plugin.Log!=null)Plugin.Log.LogWarning("Node confirm sound: "+ex.Message);
            }
        }

        public void Play() {
            // The sound plays only while the tree-sounds setting is on and a local player exists.
            if(source==null||clip==null||!Plugin.TreeSounds.Value||Player.m_localPlayer==null) return;
            // Use the ordinary UI mixer path.
            AudioMixerGroup group=AudioMan.m_instance!=null?AudioMan.m_instance.m_guiMixer:null;
            source.outputAudioMixerGroup=group;
            // Through the GUI mixer the source plays at full volume; without it, the game's SFX
            // volume is applied directly.
            source.volume=group!=null?1f:AudioMan.GetSFXVolume();
            // A one-shot at 0.55 lets quick successive confirmations overlap instead of cutting
            // each other off.
            source.PlayOneShot(clip,0.55f);
        }
        public void Stop() { if(source!=null)source.Stop(); }
        private void OnDisable() { Stop(); }
        /// <summary>
        /// Switching the setting off mid-sound cuts the playing sound at once.
        /// </summary>
        private void Update() { if(source!=null&&!Plugin.TreeSounds.Value)source.Stop(); }
        private void OnDestroy() { Stop(); if(clip!=null)UnityEngine.Object.Destroy(clip); }
    }
}
