/*
 * Keeps a glow renderer shown only while a source renderer is visible and pulses its alpha,
 * choosing one of four material sets and a phase from the object's position so neighbours differ.
 */
using UnityEngine;

namespace PassiveTree
{
    public sealed class BlueRockOverlay : MonoBehaviour
    {
        public MeshRenderer Source;
        public MeshRenderer Glow;
        public Material[] Pattern0, Pattern1, Pattern2, Pattern3;
        private MaterialPropertyBlock block;
        private float phase;

        private void Awake()
        {
            var x=Mathf.RoundToInt(transform.position.x*5.0f); var z=Mathf.RoundToInt(transform.position.z*5.0f);
            // Position is taken on a 0.2-unit grid; the uint cast makes the hash non-negative, so
            // %4 yields 0 to 3.
            var variant=(int)((unchecked((uint)(x*83492791 ^ z*297121507)))%4u);
            var mats=variant==2?Pattern2:variant==1?Pattern1:variant==0?Pattern0:Pattern3;
            if(Glow!=null && mats!=null) Glow.sharedMaterials=mats;
            phase=((float)x*0.17f+(float)z*0.11f)%6.283f;
            block=new MaterialPropertyBlock();
        }
        private void LateUpdate()
        {
            if (Source==null || Glow==null) return;
            Glow.enabled = Source.enabled && Source.gameObject.activeInHierarchy;
            if(!Glow.enabled)return;
            // Alpha swings between 0.34 and 0.90.
            var alpha=0.62f+0.28f*Mathf.Sin(Time.time*1.8f+phase);
            // Fetching the block first keeps other per-renderer overrides.
            Glow.GetPropertyBlock(block);
            block.SetColor("_Color",new Color(0.55f,0.92f,1.0f,alpha));
            Glow.SetPropertyBlock(block);
        }
    }
}
