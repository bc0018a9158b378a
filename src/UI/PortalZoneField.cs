/*
 * Draws the fog of every zone whose flags match this graphic's, rebuilding the mesh from the set
 * on each pass. The fog is sized by the zone's rim and faded in by its Body. Emerald renderers
 * draw an annular band that keeps a zone's hole clear. The others draw two counter-rotating
 * textured squares that breathe slightly out of step.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

public class PortalZoneField : MaskableGraphic
{
    public PortalZoneSet Set;
    public bool Crimson,Emerald;
    public PortalZone.Tinted Palette;
    public const float Reach = 1.04f;
    public override Texture mainTexture
    {
        get
        {
            // A palette looks up its own fog texture by name, ahead of the emerald and crimson
            // flags. If no texture comes back, the graphic's default is used.
            var tex=Palette!=null?UiKit.Zone(Palette.Name+"-fog",false)
                :Emerald?UiKit.Zone("emerald-fog",false)
                :Crimson?UiKit.Zone("crimson-fog",false)
                :UiKit.ZoneFog;
            return tex!=null?tex:base.mainTexture;
        }
    }
    protected override void Awake(){base.Awake();raycastTarget=false;}
    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        // Nothing is drawn unless the set is live and the default fog exists, and this holds for
        // palette and emerald renderers too.
        if(Set==null||!Set.Live||UiKit.ZoneFog==null) return;
        if(Emerald){EmeraldFog(vh);return;}
        float t=Time.unscaledTime;
        foreach(var z in Set.Zones)
        {
            if(z.Fade<=0.002f||!PortalZone.Mine(z,Crimson,Emerald,Palette)) continue;
            float rim=z.Rim;
            float seed=z.Phase*Mathf.PI*2;
            float breatheBoost=1+0.012f*Mathf.Sin(t*1.1423974f+seed);
            float breatheFill=1+0.018f*Mathf.Sin(t*0.8726647f+seed*1.7f);
            // Crimson and palette fog use white vertex colour so the texture's own colours show,
            // and the palette's Fog scales their alpha. The plain fog is tinted by TintA and
            // TintB.
            Quad(vh,z.At,rim*Reach*breatheBoost,t*0.35f+z.Phase*360,
                Crimson||Palette!=null
                    ?new Color(1,1,1,(Palette!=null?0.21f*Palette.Fog:0.22f)*z.Body)
                    :new Color(TintA.r,TintA.g,TintA.b,0.17f*z.Body));
            Quad(vh,z.At,rim*Reach*1.03f*breatheFill,-t*0.22f-z.Phase*360,
                Crimson||Palette!=null
                    ?new Color(1,1,1,(Palette!=null?0.075f*Palette.Fog:0.08f)*z.Body)
                    :new Color(TintB.r,TintB.g,TintB.b,0.08f*z.Body));
        }
    }

    void EmeraldFog(VertexHelper vh)
    {
        float t=Time.unscaledTime;
        foreach(var z in Set.Zones)
        {
            if(z.Fade<=0.002f||!PortalZone.Mine(z,Crimson,Emerald,Palette))
                continue;
            float rim=z.Rim;
            // A zone with a hole draws nothing until its rim grows past the hole.
            if(rim<=z.Inner+1&&z.Inner>0) continue;
            float seed=z.Phase*Mathf.PI*2;
            float breatheBoost=1+0.012f*Mathf.Sin(t*1.1423974f+seed);
            float breatheFill=1+0.018f*Mathf.Sin(t*0.8726647f+seed*1.7f);
            Band(vh,z,rim,rim*Reach*breatheBoost,
                t*0.35f+z.Phase*360,
                new Color(1,1,1,0.21f*z.Body));
            Band(vh,z,rim,rim*Reach*1.03f*breatheFill,
                -t*0.22f-z.Phase*360,
                new Color(1,1,1,0.075f*z.Body));
        }
    }

    /// <summary>
    /// Lays a polar grid of rings+1 circles, each of steps+1 vertices; the extra column closes the
    /// seam. UVs map each point onto a rotated square of half-size half, so the texture lines up
    /// with Quad's, and RingMask fades both edges over soft. For outer 600 and hole 200, 0.35×400 =
    /// 140, which is then capped to 70.
    /// </summary>
    void Band(VertexHelper vh,PortalZoneSet.Zone z,float outer,float half,
        float degrees,Color c)
    {
        if(c.a<=0.003f||half<=1) return;
        const int rings=7,steps=72,feather=70;
        // Keeping inner below outer keeps the band at least one unit wide.
        float inner=Mathf.Min(z.Inner,outer-1);
        float soft=Mathf.Min((float)feather,(outer-Mathf.Max(0,inner))*0.35f);
        float fromR=Mathf.Max(0,inner>0?inner:0),toR=outer;
        float a=degrees*Mathf.Deg2Rad,ca=Mathf.Cos(a),sa=Mathf.Sin(a);
        int v0=vh.currentVertCount;
        for(int i=0;i<=rings;i++)
        {
            float r=Mathf.Lerp(fromR,toR,i/(float)rings);
            float gate=PortalZone.RingMask(r,inner,outer,soft);
            for(int j=0;j<=steps;j++)
            {
                float th=(j/(float)steps)*Mathf.PI*2;
                var p=new Vector2(Mathf.Cos(th),Mathf.Sin(th))*r;
                var xy=new Vector2(p.x*ca+p.y*sa,-p.x*sa+p.y*ca)/(2*half);
                vh.AddVert(z.At+p,new Color(c.r,c.g,c.b,c.a*gate),
                    new Vector2(0.5f+xy.x,0.5f+xy.y));
            }
        }
        for(int i=0;i<rings;i++) for(int j=0;j<steps;j++)
        {
            int k=v0+i*(steps+1)+j;
            vh.AddTriangle(k,k+steps+1,k+steps+2);
            vh.AddTriangle(k,k+steps+2,k+1);
        }
    }

    void Quad(VertexHelper vh,Vector2 at,float radius,float degrees,Color c)
    {
        if(radius<=1||c.a<=0.003f) return;
        float angle=degrees*Mathf.Deg2Rad;
        float cos=Mathf.Cos(angle),sin=Mathf.Sin(angle);
        var u=new Vector2(cos,sin)*radius;
        var v=new Vector2(-sin,cos)*radius;
        int k=vh.currentVertCount;
        vh.AddVert(at-u-v,c,new Vector2(0,0));
        vh.AddVert(at-u+v,c,new Vector2(0,1));
        vh.AddVert(at+u+v,c,new Vector2(1,1));
        vh.AddVert(at+u-v,c,new Vector2(1,0));
        vh.AddTriangle(k,k+1,k+2);
        vh.AddTriangle(k,k+2,k+3);
    }
    static readonly Color TintA=new Color(0.286f,0.847f,1.000f);
    static readonly Color TintB=new Color(0.086f,0.498f,0.659f);
}
