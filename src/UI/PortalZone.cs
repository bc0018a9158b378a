/*
 * Holds the shared maths and state behind portal zones. It works out how far a zone's rim and wave
 * front have spread for a given fade, how strongly a point is reached, and which ink each state
 * gets. Mine ties each zone to the one renderer whose flags match it. Recut flattens the circle,
 * ring and abyss lists into one private list, and Outside then splits a link's polyline into the
 * runs that lie outside all of them. Along, Length and PulseAt place pulses on those runs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

public static class PortalZone
{
    public const float DefaultRadius = 600f;
    public const float WaveBand = 110f, WaveIn = 1.1f, WaveOut = 0.33f;
    public static readonly Color CrimsonEnergy = new Color(0.922f,0.231f,0.259f);
    public static readonly Color CrimsonHalo = new Color(0.600f,0.122f,0.208f);
    public static readonly Color CrimsonCore = new Color(1.000f,0.698f,0.631f);
    public static readonly Color EmeraldWisp   = new Color(0.220f,0.514f,0.380f);
    public static readonly Color EmeraldEnergy = new Color(0.208f,0.796f,0.514f);
    public static readonly Color EmeraldCore   = new Color(0.722f,1.000f,0.847f);
    public static readonly Color AmberWisp   = new Color(0.706f,0.576f,0.365f);
    public static readonly Color AmberEnergy = new Color(0.859f,0.635f,0.290f);
    public static readonly Color AmberCore   = new Color(1.000f,0.894f,0.647f);
    public static readonly Color SpiritWisp   = new Color(0.180f,0.478f,0.463f);
    public static readonly Color SpiritEnergy = new Color(0.420f,1.000f,0.820f);
    public static readonly Color SpiritCore   = new Color(0.925f,1.000f,0.980f);

    /// <summary>
    /// A named palette. Fog scales the fog alpha for zones that carry it, so the spirit tint's 0.20
    /// draws much fainter fog than amber's default 1.
    /// </summary>
    public sealed class Tinted
    {
        public string  Name;
        public Color   Wisp, Energy, Core;
        public float   Fog = 1f;
    }
    public static readonly Tinted AmberTint = new Tinted
    { Name="amber",  Wisp=AmberWisp,  Energy=AmberEnergy,  Core=AmberCore };
    public static readonly Tinted SpiritTint = new Tinted
    { Name="spirit", Wisp=SpiritWisp, Energy=SpiritEnergy, Core=SpiritCore, Fog=0.20f };
    public static readonly Tinted[] Tints = { AmberTint, SpiritTint };

    public static float Radius = DefaultRadius;
    public static bool Enabled = false;
    public static readonly Color Deep=new Color(0.015f,0.120f,0.200f);
    public static readonly Color Mid=new Color(0.030f,0.700f,1.000f);
    public static readonly Color Bright=new Color(0.640f,0.950f,1.000f);
    public static readonly Color Outline=new Color(0.020f,0.300f,0.480f);
    public static readonly Color TakenInk=new Color(0.62f,0.97f,1.00f);
    public static readonly Color OpenInk=new Color(0.30f,0.66f,0.86f);
    public static readonly Color ShutInk=new Color(0.20f,0.34f,0.45f);
    public static readonly Color QueuedInk=new Color(1.000f,0.860f,0.550f);
    public static readonly Color RefundInk=new Color(1.000f,0.420f,0.320f);
    /// <summary>
    /// Circles, Rings and Abyss only affect link cutting after Recut copies them, so a change to
    /// them shows only after that call. A ring's third value is its hole radius, and a link
    /// crossing the hole is not cut there.
    /// </summary>
    public static readonly List<(Vector2 at,float radius)> Circles =
        new List<(Vector2,float)>();

    public static readonly List<(Vector2 at,float radius,float inner)> Rings =
        new List<(Vector2,float,float)>();
    public static readonly List<(Vector2 at,float radius)> Abyss =
        new List<(Vector2,float)>();
    static readonly List<(Vector2 at,float radius,float inner)> cut =
        new List<(Vector2,float,float)>();
    /// <summary>
    /// True only when both the crimson and emerald flags equal the renderer's and the palette is
    /// the same Tinted instance, so each zone is drawn by matching renderers only. The second
    /// overload also rejects a null set and an out-of-range index.
    /// </summary>
    public static bool Mine(PortalZoneSet.Zone z,bool crimson,
        bool emerald=false,Tinted tint=null)
        => z != null && z.Crimson == crimson && z.Emerald == emerald
        && z.Palette == tint;
    public static bool Mine(PortalZoneSet set,int zone,bool crimson,
        bool emerald=false,Tinted tint=null)
        => set != null && zone >= 0 && zone < set.Zones.Count
        && Mine(set.Zones[zone],crimson,emerald,tint);
    // The window a circle reads through — 1 in its middle, 0 at either
    // edge.
    public static float RingMask(float d,float inner,float outer,float w)
        => (inner>0f?Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(inner,inner+w,d)):1f)
            *(1f-Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(outer-w,outer,d)));
    /// <summary>
    /// For crimson zones, rebuilds the colour as a red from its brightest channel and keeps alpha.
    /// For example, (0.2,0.5,0.8) becomes (0.8,0.112,0.088). Other zones get the colour unchanged.
    /// </summary>
    public static Color Tone(Color c,PortalZoneSet.Zone z)
    {
        if(z==null||!z.Crimson) return c;
        float g=Mathf.Max(c.r,Mathf.Max(c.g,c.b));
        return new Color(g,g*0.14f,g*0.11f,c.a);
    }
    /// <summary>
    /// State 0 and any negative state give ShutInk, 1 gives OpenInk, 3 QueuedInk and 4 RefundInk.
    /// State 2 and anything above 4 give TakenInk.
    /// </summary>
    public static Color Ink(int state)
        => state==4 ? RefundInk
         : state==3 ? QueuedInk
         : state<2 ? (state==1 ? OpenInk : ShutInk)
         : TakenInk;
    /// <summary>
    /// Growing uses an ease-out cubic and shrinking uses fade^0.8, both on the clamped fade. At
    /// fade 0.5 that is 0.875 while growing and about 0.57 while shrinking.
    /// </summary>
    public static float Frac(float fade,bool growing)
    {
        float f=Mathf.Clamp01(fade);
        return growing?1f-(1f-f)*(1f-f)*(1f-f):Mathf.Pow(f,0.8f);
    }
    public static float Front(float radius,float fade,bool growing=true)
        => (radius+WaveBand)*Frac(fade,growing);
    public static float Rim(float radius,float fade,bool growing=true)
        => radius * Frac(fade,growing);
    /// <summary>
    /// Ramps from 0 at the front to 1 one WaveBand inside it. With radius 600 fully grown the front
    /// is at 710, so a point 655 out gets 0.5 and anything within 600 gets 1.
    /// </summary>
    public static float Reach(Vector2 at,float radius,float fade,Vector2 p,
        bool growing=true)
    {
        return Mathf.Clamp01((Front(radius,fade,growing)-(p-at).magnitude)/WaveBand);
    }
    public static float Body(float fade) => Mathf.Clamp01(fade*3);

    public static float Force(int state)
        => state>=2 ? 1f
         : state==1 ? 0.7f : 0.34f;
    /// <summary>
    /// Looks only at areas of kind Portal that affect the node, and reports the source of the
    /// one whose centre is nearest; on a tie the first found wins. It gives false with overlaps 0
    /// when Enabled is off, when there is no current progress, or when the node is unknown.
    /// </summary>
    public static bool IsNodeEmpowered(string node,out string source,
        out int overlaps)
    {
        source=null;overlaps=0;if(!Enabled) return false;
        var p=Progress.Current;Node nd;
        if(p==null||!Tree.Nodes.TryGetValue(node,out nd)||nd==null) return false;
        float closest=float.MaxValue;
        foreach(var g in TreeAreas.All(p,false))
        {
            if(g.Kind!=TreeAreas.Kind.Portal||!TreeAreas.Affects(g,nd)) continue;
            float d=(nd.Pos-g.Center).sqrMagnitude;++overlaps;
            if(d<closest){closest=d;source=g.Source;}
        }
        return overlaps>0;
    }

    // Segment/circle window in [0,1].
    public static bool ClipSegment(Vector2 a,Vector2 b,Vector2 centre,float radius,
        out float enter,out float exit)
    {
        // Solves |a + t(b-a) - centre|² = radius² for t and clamps both roots to [0,1]. For a
        // (-10,0), b (10,0), centre at the origin and radius 5: A 400, B -400, C 75, so enter is
        // 0.25 and exit 0.75.
        enter=0;exit=0;var d=b-a;var f=a-centre;
        float A=Vector2.Dot(d,d);if(A<1e-6f) return false;
        float B=2*Vector2.Dot(f,d);
        float C=Vector2.Dot(f,f)-radius*radius;
        float disc=B*B-4*A*C;if(disc<0) return false;
        disc=Mathf.Sqrt(disc);
        enter=Mathf.Max(0,(-B-disc)/(2*A));
        exit=Mathf.Min(1,(-B+disc)/(2*A));
        return exit>enter+0.0001f;
    }

    // Radial alpha mask.
    public static Texture2D Halo
    {
        get
        {
            // Built on first use and then cached. Its alpha is a narrow band at 0.74 of the
            // half-width plus a wider, dimmer falloff around the same radius.
            if(halo!=null) return halo;
            const int n=HaloTex;
            var t=new Texture2D(n,n,TextureFormat.RGBA32,false)
            {wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Bilinear};
            var pix=new Color[n*n];
            float c=n/2f;
            for(int y=0;y<n;y++)for(int x=0;x<n;x++)
            {
                // Texel centre in [-1,1]², so the band sits at the same
                // point whatever the resolution.
                float nx=(x+0.5f-c)/c,ny=(y+0.5f-c)/c;
                float r=Mathf.Sqrt(nx*nx+ny*ny);
                float band=Mathf.Exp(-Mathf.Pow((r-0.74f)/0.045f,2));
                float fall=Mathf.Exp(-Mathf.Pow((r-0.74f)/0.16f,2))*0.45f;
                pix[y*n+x]=new Color(1,1,1,Mathf.Clamp01(band+fall));
            }
            t.SetPixels(pix);
            t.Apply();
            return halo=t;
        }
    }
    static Texture2D halo;
    const int HaloTex=128;

    public const float PulsePeriod=1.85f,PulseLife=0.65f;

    /// <summary>
    /// Circles and Abyss entries enter with inner 0, so they cut their whole disc, while rings keep
    /// their hole.
    /// </summary>
    public static void Recut()
    {
        cut.Clear();
        foreach(var c in Circles) cut.Add((c.at,c.radius,0));
        cut.AddRange(Rings);
        foreach(var c in Abyss) cut.Add((c.at,c.radius,0));
    }
    public static bool Cutting=>cut.Count>0;

    // What in a link's own polyline lies outside every circle, as index
    // runs.
    public static void Outside(Vector2[] path,List<Vector2[]> into)
    {
        into.Clear();
        if(path==null||path.Length<2) return;
        if(cut.Count==0){into.Add(path);return;}
        var cur=new List<Vector2>();
        var gaps=new List<(float,float)>();
        var band=new List<(float,float)>();
        for(int i=0;i+1<path.Length;i++)
        {
            var a=path[i];var b=path[i+1];
            gaps.Clear();
            foreach(var c in cut)
            {
                ClipBand(a,b,c.at,c.radius,c.inner,band);
                gaps.AddRange(band);
            }
            if(gaps.Count==0){if(cur.Count==0)cur.Add(a);cur.Add(b);continue;}
            // Sorting by start lets one forward sweep merge overlapping windows, because t only
            // moves on to the furthest end seen. Any stretch between t and a window's start
            // extends the current run, which then closes at that window. For one window (0.3,0.6),
            // a run ends at 0.3 and the next starts at 0.6.
            gaps.Sort((x,y)=>x.Item1.CompareTo(y.Item1));
            float t=0;
            foreach(var (from,to) in gaps)
            {
                if(from>t+1e-3f)
                {
                    if(cur.Count==0)cur.Add(Vector2.Lerp(a,b,t));
                    cur.Add(Vector2.Lerp(a,b,from));
                }
                if(to>t){if(cur.Count>=2)into.Add(cur.ToArray());cur.Clear();t=to;}
            }
            // The part after the last window joins the current run. A run left open here carries
            // on into the next segment, so an uncut polyline stays a single run across its joints.
            if(t<0.999f)
            {
                if(cur.Count==0)cur.Add(Vector2.Lerp(a,b,t));
                cur.Add(b);
            }
        }
        if(cur.Count>=2)into.Add(cur.ToArray());
    }

    /// <summary>
    /// When the segment also crosses the hole, the outer window splits into the parts before and
    /// after it. For example, outer (0.1,0.9) and hole (0.3,0.7) give (0.1,0.3) and (0.7,0.9).
    /// </summary>
    public static void ClipBand(Vector2 a,Vector2 b,Vector2 centre,float radius,
        float inner,List<(float,float)> into)
    {
        into.Clear();
        if(!ClipSegment(a,b,centre,radius,out float o0,out float o1)) return;
        if(inner<=0||!ClipSegment(a,b,centre,inner,out float i0,out float i1))
        {into.Add((o0,o1));return;}
        if(i0>o0+1e-4f) into.Add((o0,Mathf.Min(o1,i0)));
        if(i1<o1-1e-4f) into.Add((Mathf.Max(o0,i1),o1));
    }
    /// <summary>
    /// Finds the point at fraction s of len, which is expected to come from Length, and returns the
    /// unit direction of the segment it lies on. Near-zero segments are skipped, and the last
    /// segment clamps, so s 1 lands on the final point.
    /// </summary>
    public static Vector2 Along(Vector2[] pts,float len,float s,out Vector2 dir)
    {
        dir=Vector2.right;if(pts==null||pts.Length==0) return Vector2.zero;
        if(pts.Length==1) return pts[0];
        float want=Mathf.Clamp01(s)*len,run=0;
        for(int i=0;i+1<pts.Length;i++)
        {
            float seg=(pts[i+1]-pts[i]).magnitude;if(seg<1e-4f) continue;
            if(run+seg>=want||i+2==pts.Length)
            {
                dir=(pts[i+1]-pts[i])/seg;
                return Vector2.Lerp(pts[i],pts[i+1],Mathf.Clamp01((want-run)/seg));
            }
            run+=seg;
        }
        dir=(pts[pts.Length-1]-pts[pts.Length-2]).normalized;
        return pts[pts.Length-1];
    }
    public static float Length(Vector2[] pts)
    {
        float s=0;for(int i=0;pts!=null&&i+1<pts.Length;i++)s+=(pts[i+1]-pts[i]).magnitude;
        return s;
    }

    public static float PulseAt(float time,float phase,float distance)
    {
        // The front cycles through one PulsePeriod, shifted by phase periods. A point distance
        // along a path lags the clock by distance/520 s and peaks 0.18 s into its own period, so
        // distance 260 peaks with the clock at 0.68 (mod PulsePeriod), on a bell of width 0.11.
        float front=Mathf.Repeat((time-distance/520f)/PulsePeriod+phase,1)*PulsePeriod;
        float age=front-0.18f;
        return Mathf.Exp(-Mathf.Pow(age/0.11f,2));
    }

    // One rune is one texture cell.
    public static void Rune(VertexHelper vh,Vector2 at,Vector2 dir,
        float size,int glyph,Color c)
    {
        if(c.a<=0.004f) return;
        var r=dir*(size*0.5f);var n=new Vector2(-dir.y,dir.x)*(size*0.5f);
        // The glyph picks a cell of a 7-column, 4-row atlas with row 0 at the top. Glyph 9 gives
        // column 2, row 1, so u runs from 2/7 to 3/7 and v from 0.75 to 0.5.
        int col=glyph%7,row=glyph/7;
        float u0=col/7f,u1=(col+1)/7f,v0=1-row/4f,v1=1-(row+1)/4f;
        int k=vh.currentVertCount;
        vh.AddVert(at-r-n,c,new Vector2(u0,v1));vh.AddVert(at-r+n,c,new Vector2(u0,v0));
        vh.AddVert(at+r+n,c,new Vector2(u1,v0));vh.AddVert(at+r-n,c,new Vector2(u1,v1));
        vh.AddTriangle(k,k+1,k+2);vh.AddTriangle(k,k+2,k+3);
    }

    // A key's phase is the same on every machine — string.GetHashCode
    // is randomised per process.
    public static float Phase(string key)
    {
        uint h=2654435769u;
        foreach(char c in key){h+=c;h^=h<<13;h^=h>>17;h^=h<<5;}
        return (h%10000)/10000f;
    }
}
