/*
 * Arrays indexed by cue hold the frame last seen, the count accepted in it and up to eight
 * positions. A cue's state resets the first time it is asked in a new frame.
 */
using System;
using UnityEngine;

namespace PassiveTree
{
    // Limits how many instances of each FX cue may spawn in one frame, and refuses a
    // spawn too near one already accepted for that cue this frame. Exempt cues always pass.
    sealed class FxFrameGate
    {
        // The first Ring accepted positions per cue and frame are remembered for the
        // nearness check.
        const Int32 Ring = 8;
        readonly Int32[] frame;
        readonly Int32[] count;
        readonly Vector3[] ring;
        readonly Boolean[] exempt;

        /// <summary>
        /// cues sets the array sizes. Each pattern index marks that cue exempt, and an index
        /// outside 0 to cues-1 throws.
        /// </summary>
        public FxFrameGate(Int32 cues, params Int32[] patterns)
        {
            frame = new Int32[cues]; count = new Int32[cues];
            ring = new Vector3[cues * Ring]; exempt = new Boolean[cues];
            // Starting at -1 makes the first query of every cue begin a fresh frame.
            for (var i = 0; i < cues; i++) { frame[i] = -1; }
            foreach (var p in patterns) { exempt[p] = true; }
        }


        // Queried once per instantiation.
        public Boolean Pass(Int32 cue, Vector3 at)
        {
            if (exempt[cue]) return true;
            var frame=UnityEngine.Time.frameCount;
            if (this.frame[cue]!=frame) { this.frame[cue]=frame;this.count[cue]=0;}
            var count=this.count[cue];
            var alive=UnityEngine.Mathf.Min(count,Ring);
            var near=Tunables.Of("fx.frame-near");
            // Squared so distances can be compared without a square root.
            near*=near;
            for (var y=0;y<alive;y++)
            if ((ring[cue*Ring+y]-at).sqrMagnitude<near) return false;
            // The cap is the rounded tunable, at least 1. For example, with cap 3 and three
            // far-apart spawns already accepted, a fourth is refused however far away it is.
            if (count>=Mathf.Max(1,Mathf.RoundToInt(Tunables.Of("fx.frame-cap")))) return false;
            if (count<Ring){ring[cue*Ring+count]=at;}
            // Refused spawns never raise the count.
            this.count[cue]=count+1;
            return true;
        }
    }
}
