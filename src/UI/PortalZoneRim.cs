/*
 * Draws each matching zone's rim as a ring of short glowing arcs. A zone with a hole gets a second
 * ring on the hole's edge, and the two rings turn slowly in opposite directions. A highlight
 * sweeps through the arcs by index, pulling their colour toward the core colour and raising their
 * alpha.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

public class PortalZoneRim : MaskableGraphic
{
    public PortalZoneSet Set;
    public bool Crimson,Emerald;
    public PortalZone.Tinted Palette;
    const float Thick=3;
    static readonly Vector2 Uv=new Vector2(0.5f,0.5f);
    public override Texture mainTexture
        => UiKit.White!=null ? UiKit.White.texture : base.mainTexture;
    protected override void Awake(){base.Awake();raycastTarget=false;}
    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        if(Set==null||!Set.Live) return;
        float t=Time.unscaledTime;
        foreach(var z in Set.Zones)
        {
            if(z.Fade<=0.002f||!PortalZone.Mine(z,Crimson,Emerald,Palette)) continue;
            float rim=z.Rim*1f;
            if(rim<=Thick+1) continue;
            var radii=z.Inner>0&&rim>z.Inner+2?new[]{rim,z.Inner}:new[]{rim};
            foreach(float r in radii)
            {
                bool inner=r<rim;
                int n=PortalZoneRunes.CountOn(inner?z.Inner:z.Radius);
                float spin=(inner?-1f:1f)*t*0.018f+z.Phase*Mathf.PI*2;
                float step=Mathf.PI*2/n;
                // The gap is cut from each end of an arc, in radians. Capping it at 64.6/r keeps
                // the gap's length along the arc at most 64.6 units on large rims.
                float gap=Mathf.Min(step*0.45f,64.6f/r);
                for(int i=0;i<n;i++)
                {
                    float from=spin+i*step+gap;
                    float to=spin+(i+1)*step-gap;
                    if(to<=from) continue;
                    // Lit is 1 for the arc whose index fraction matches the sweep position, and
                    // falls to 0 within 0.1 on either side.
                    float lit=Mathf.Clamp01(1-Mathf.Abs(
                        Mathf.Repeat(t*0.12f+z.Phase,1)-i/(float)n)/0.1f);
                    Color c=Palette!=null
                        ?Color.Lerp(Palette.Energy,Palette.Core,lit*lit*0.55f)
                        :Emerald?Color.Lerp(PortalZone.EmeraldEnergy,PortalZone.EmeraldCore,lit*lit*0.5f)
                        :Crimson?Color.Lerp(PortalZone.CrimsonEnergy,PortalZone.CrimsonCore,lit*lit*0.6f)
                        :Color.Lerp(PortalZone.Mid,PortalZone.Bright,lit*lit);
                    Arc(vh,z.At,r,from,to,new Color(c.r,c.g,c.b,
                        z.Body*(Emerald||Palette!=null?0.32f+0.3f*lit:0.45f+0.45f*lit)));
                }
            }
        }
    }
    // A stroke of width Thick along the circle of radius r, between two
    // angles, its ends softened.
    void Arc(VertexHelper vh,Vector2 at,float r,float from,float to,Color c)
    {
        if(c.a<=0.004f) return;
        // Uses one step per 12 units of arc length, between 2 and 24. The end vertex pairs get
        // alpha ×0.35 and the next pairs ×0.675, so with n 6 only steps 2 to 4 are at full alpha.
        int n=Mathf.Clamp(Mathf.CeilToInt((to-from)*r/12f),2,24);
        int k=vh.currentVertCount;
        for(int i=0;i<=n;i++)
        {
            float th=Mathf.Lerp(from,to,i/(float)n);
            var d=new Vector2(Mathf.Cos(th),Mathf.Sin(th));
            float edge=Mathf.Clamp01(Mathf.Min(i,n-i)/2f);
            var col=new Color(c.r,c.g,c.b,c.a*Mathf.Lerp(0.35f,1,edge));
            vh.AddVert(at+d*(r-Thick/2),col,Uv);
            vh.AddVert(at+d*(r+Thick/2),col,Uv);
        }
        for(int i=0;i<n;i++)
        {
            int j=k+i*2;
            vh.AddTriangle(j,j+1,j+3);
            vh.AddTriangle(j,j+3,j+2);
        }
    }
}
