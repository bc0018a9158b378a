using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PassiveTree.UI;

public partial class TreeWindow : MonoBehaviour, IWikiHost
{
    // ------------------------------------------------------- jewels

    void JewelsOnClose()
    {
        // Closing puts a carried or dragged gem back into a drag and shows the inventory panel again.
        ItemData put = null;
        if(carried!=null)
        {
            var stone=carried; var wasIn=carriedOrigin!=null;
            carried=null; carriedOrigin=null; if(carriedImage) carriedImage.gameObject.SetActive(false);
            // A gem taken out of the view is handed back from the view's hand; one carried loose
            // is put into the hand as it is.
            put = wasIn ? Jewels.HandFromView() : Jewels.PutInHandLoose(stone);
        }
        if(pendingDrag!=null && put==null && pendingDragFrom!=null && pendingDragFrom.ContainsItem(pendingDrag))
            put=pendingDrag;     // a gem dragged in and still in its pouch goes back into the drag
        // The drag target is chosen before the pending drag is cleared. It is the hand if the gem
        // landed there, otherwise the pouch it was dragged from.
        var back = put!=null && Jewels.Hand.ContainsItem(put) ? Jewels.Hand : pendingDragFrom;
        pendingDrag=null; pendingDragFrom=null;
        LowerInventory();
        InventoryGameTime();
        var gui=InventoryGui.instance;
        if(gui!=null){
            if(gui.m_crafting) gui.m_crafting.gameObject.SetActive(true);
            if(gui.m_info) gui.m_info.gameObject.SetActive(true);
            if(gui.m_dropButton) gui.m_dropButton.gameObject.SetActive(true);
        }
        if(gui!=null && put!=null && back!=null){
            // SetupDragItem needs the inventory panel open, so a hidden panel is shown first.
            if(!InventoryGui.IsVisible()) gui.Show(null);
            gui.SetupDragItem(put,back,1);
        }
        if(gui!=null && InventoryGui.IsVisible()) gui.m_shownFrames=0;   // the panel counts as freshly shown
    }


    // ------------------------------------------------------- surrounding zones: layers and actuators

    static Texture2D FogTexture(){
        if(fogTex) return fogTex;
        var s=UiKit.LoadSprite("PassiveTree.jewel.zone.fog-cloud.png",100f);
        fogTex = s? s.texture : null;
        // The texture is cached in a static field, so it is kept through scene loads and
        // unused-asset sweeps that would otherwise leave a dead reference behind.
        if(fogTex){ fogTex.hideFlags=HideFlags.DontUnloadUnusedAsset; UnityEngine.Object.DontDestroyOnLoad(fogTex); }
        return fogTex;
    }

    // A soft white dot built in code: a radial falloff that is cut off at the rim.
    static Texture2D DotTexture(){
        if(dotTex) return dotTex;
        var t=new Texture2D(64,64,TextureFormat.RGBA32,false){ wrapMode=TextureWrapMode.Clamp, filterMode=FilterMode.Bilinear, name="PT_JewelDot" };
        for(int y=0;y<64;y++) for(int x=0;x<64;x++){
            // This maps each pixel centre to -1..1 on both axes. For example, x=0 gives -0.984 and
            // x=63 gives 0.984.
            float dx=(x+0.5f)/64f*2-1, dy=(y+0.5f)/64f*2-1;
            float q=dx*dx+dy*dy;
            // At the centre, q≈0 gives 1.1, which is clamped to 1. Near the rim, q≈1 gives
            // exp(-6)*1.1≈0.003, and from q=1 out the pixel is fully clear, so the dot has a hard
            // circular edge.
            t.SetPixel(x,y, new Color(1,1,1, q<1? Mathf.Clamp01(Mathf.Exp(-q*6f)*1.1f) : 0f));
        }
        t.Apply(); Object.DontDestroyOnLoad(t); return dotTex=t;
    }

    // The Choir's textures: its fog and a 2x2 atlas of the four hands.
    static Texture2D ChoirTex(ref Texture2D cache, string name){
        if(cache) return cache;
        var s=UiKit.LoadSprite("PassiveTree.jewel.zone."+name+".png",100f);
        var t=s? s.texture : null;
        if(!t) return null;
        // Tone down strongly green pixels to just above the brighter of red and blue. A texture that
        // can't be read throws and is left as it is.
        try{
            var px=t.GetPixels32();
            // For example, r=100, g=200, b=60 gives hi=100. Since 200>140, green becomes 118. A
            // pixel whose green is within 40 of hi is left alone.
            for(int i=0;i<px.Length;i++){ var c=px[i]; int hi=Mathf.Max((int)c.r,(int)c.b); if(c.g>hi+40) px[i]=new Color32(c.r,(byte)Mathf.Min(255,hi+18),c.b,c.a);}
            t.SetPixels32(px); t.Apply();
        }catch(Exception){ }
        t.wrapMode=TextureWrapMode.Clamp; t.hideFlags=HideFlags.DontUnloadUnusedAsset;
        Object.DontDestroyOnLoad(t); return cache=t;
    }
    static Texture2D ChoirFog() => ChoirTex(ref choirFog,"choir-fog");
    static Sprite ChoirCell(int i){
        if(choirCells==null){
            var t=ChoirTex(ref choirAtlas,"choir-hands"); if(!t) return null;
            // Each cell is half the atlas width on a side. For example, a 512-wide atlas gives
            // 256-pixel cells.
            float h=t.width*0.5f;
            choirCells=new Sprite[]{   // 2x2: top-left, top-right, bottom-left, bottom-right
                Sprite.Create(t,new Rect(0,h,h,h),    new Vector2(0.5f,0.5f),100f),
                Sprite.Create(t,new Rect(h,h,h,h),    new Vector2(0.5f,0.5f),100f),
                Sprite.Create(t,new Rect(0,0,h,h),    new Vector2(0.5f,0.5f),100f),
                Sprite.Create(t,new Rect(h,0,h,h),    new Vector2(0.5f,0.5f),100f) };
        }
        // i must be 0 to 3, in the order listed above.
        return choirCells[i];
    }
    static Sprite DotSprite()=> wispSprite ??= Sprite.Create(DotTexture(),new Rect(0,0,64,64),new Vector2(0.5f,0.5f),100f);
    static Sprite ZoneSprite(ref Sprite cache, string name)
        => cache ?? (cache=UiKit.LoadSprite("PassiveTree.jewel.zone."+name+".png", 100f));

    static bool Calm => Plugin.ReducedMotion!=null && Plugin.ReducedMotion.Value;

    public int JewelZoneCount => jewelZones.Count;

    // Replaces the framed set and resyncs the rings.
    void SetZoneFramed(HashSet<string> set, HashSet<string> now){
        set.Clear(); foreach(var id in now) set.Add(id);
        SyncRings();
    }

    public int JewelMarkCount => jewelMarks.Count + jewelMarkWisps.Count;


    // Test hook: fly the view to a point at a given zoom.

    public void TestFocus(Vector2 at, float z) => FlyTo(at, z);

    // ------------------------------------------------------- surrounding zones: layers and actuators
    // A fog over the tree with drifting clouds and dots, light motes running along the links and
    // marks on the nodes it reaches. Held off in craft mode.

    void BuildJewelLayers()
        => jewelFieldLayer = Layered("JewelZone");

    void BuildJewelOverLinks()
    {
        jewelLinkLayer = Layered("JewelZoneLinks");
        var go = UiKit.Go("Glow", jewelLinkLayer);
        var r = go.GetComponent<RectTransform>(); r.anchorMin = r.anchorMax = new Vector2(0.5f,0.5f); r.pivot = new Vector2(0.5f,0.5f); r.anchoredPosition = Vector2.zero; r.sizeDelta = new Vector2(20000f, 20000f);
        jewelLinkGlow = go.AddComponent<JewelLinkGlow>();
    }

    void BuildJewelOverNodes() => jewelMarkLayer = Layered("JewelZoneMarks");

    void ForgetJewelZones()
    {
        jewelFieldLayer = jewelLinkLayer = jewelMarkLayer = null; jewelLinkGlow = null;
        jewelZoneKey = null; jewelZones.Clear(); jewelMarks.Clear(); jewelMarkWisps.Clear(); choirHands.Clear();
        portalFramed.Clear(); jewelFramed.Clear();
        ForgetAreaWave();
    }

    void TickJewelZones()
    {
        // The stones may have changed under the tree, or under the build.
        if(!jewelFieldLayer || Building || bound==null) return;
        // The key covers the zones and the number of links, so a redrawn tree rebuilds them too.
        var portalKey = craftMode ? "" : Jewels.ZoneKey(bound)+"|"+links.Count;
        // An empty key in craft mode still differs from a real key, so entering craft mode
        // rebuilds once and clears the zones.
        if(portalKey!=jewelZoneKey){ jewelZoneKey=portalKey; RebuildJewelZones(); }
        if(jewelZones.Count==0) return;
        float dt=Time.unscaledDeltaTime, t=Time.unscaledTime;
        // A zone grows in over 1.1 s and dissolves over 0.33 s; a dissolved one is removed.

        float liveFade = 0f;
        for(int i=jewelZones.Count-1;i>=0;i--){
            var z=jewelZones[i];
            // The step is dt over the duration, so Fade crosses 0..1 in 1.1 s when growing and in
            // 0.33 s when fading.
            z.Fade=Mathf.MoveTowards(z.Fade, z.Want?1f:0f, dt/(z.Want?1.1f : 0.33f));
            if(!z.Want && z.Fade<=0f){
                // Clearing the key forces a rebuild on the next tick, so marks and runners no
                // longer reached by the removed zone are dropped.
                jewelZoneKey=null;
                if(z.Root) Object.Destroy(z.Root);
                foreach(var r in z.Runners) if(r.Img) Object.Destroy(r.Img.gameObject);
                jewelZones.RemoveAt(i); continue;
            }
            liveFade=Mathf.Max(liveFade,z.Fade);
            bool calm=Calm;
            // The zone graphics are refreshed at most every 0.04 s.
            if(t>=jewelFogNext){
                // Ring-skinned zones have only Ring set, so the null entries are skipped here.
                foreach(var fog in new JewelZoneGraphic[]{z.Base,z.Clouds,z.Dots,z.Ring}) if(fog){
                    fog.Time=t; fog.Calm=calm; fog.Fade=z.Fade; fog.Grow=z.Want; fog.Zoom=zoom;
                    fog.SetVerticesDirty();
                }
            }
            // In calm mode runners get zero fade and stay invisible.
            foreach(var r in z.Runners) RunRunner(r,dt,calm?0f:PortalZone.Body(z.Fade),z);
        }
        // The link glow is rebuilt only once the zoom has moved by a tenth, and pulses gently.
        if(jewelLinkGlow){
            const float Reload=0.1f;
            // The threshold is relative. At zoom 0.5 the glow is rebuilt once the zoom moves by
            // more than 0.05.
            if(Mathf.Abs(zoom-jewelGlowZoom)>jewelGlowZoom*Reload){ jewelGlowZoom=zoom; jewelLinkGlow.Zoom=zoom; jewelLinkGlow.SetVerticesDirty(); }
            // The alpha pulses with a 4 s period, up to 12% above the strongest live zone's fade,
            // and holds steady in calm mode.
            jewelLinkGlow.color=new Color(1,1,1,liveFade*(1f+(Calm?0f:0.12f*Mathf.Sin(t*2*Mathf.PI/4f))));
        }
        bool close=zoom<0.18f;
        TickChoir(t,close);
        // Marks are tinted by the node's state: refund, queued, taken or plain; zoomed out they hide.
        foreach(var kv in jewelMarks){
            if(!kv.Value) continue;
            int st=zoneSet.StateOfNode(kv.Key);
            var want = st==4?PortalZone.RefundInk
                    : st==3?PortalZone.QueuedInk
                    : st==2?TakenInk : Color.white;
            // Taken, queued and refund nodes show fully, state 1 at 0.42 and all others at 0.14.
            // Each is then scaled by the zone band strength at the mark.
            float a = st>=2?1f:(st==1?0.42f:0.14f);
            kv.Value.color=new Color(want.r,want.g,want.b, close?0f:a*JewelWave(kv.Value.rectTransform.anchoredPosition));
        }
        foreach(var kv in jewelMarkWisps) MoveWisp(kv.Value,0f,Calm?0f:t,close?0f:JewelWave(kv.Value.Home));
        // While zones grow or fade the fronts follow the fog refresh; once they settle, one last time.
        bool waving=AnyJewelWaving();
        // While zones are still changing, the fronts are refreshed at the fog rate. On the first
        // tick after all settle, one final refresh catches the end state.
        if(jewelLinkGlow && ((waving && t>=jewelFogNext) || (!waving && jewelWaved))){ jewelLinkGlow.Circles=JewelFronts(); jewelLinkGlow.SetVerticesDirty(); }
        jewelWaved=waving;
        // The next refresh time is set last, so every check above in this tick sees the same
        // schedule.
        if(t>=jewelFogNext) jewelFogNext=t+0.04f;
    }

    // How strongly a point lies in a zone's band: the strongest zone wins.
    float JewelWave(Vector2 p)
    {
        float i=0f;
        foreach(var z in jewelZones){
            float d2=(p-z.C).sqrMagnitude;
            // Only points inside the ring band, between Inner and R, count. The hole and the
            // outside give 0.
            if(d2<=z.R*z.R && d2>=z.Inner*z.Inner) i=Mathf.Max(i, PortalZone.Reach(z.C,z.R,z.Fade,p,z.Want));
        }
        return i;
    }

    // True while any zone is still growing or fading.
    bool AnyJewelWaving() { foreach(var z in jewelZones) if((z.Want)? z.Fade<1f : z.Fade>0f) return true; return false; }

    // One front per zone: its centre, how far it has filled out and its inner hole. Fronts that
    // haven't cleared the hole yet are left out.
    List<(Vector2 centre,float fill,float clear)> JewelFronts()
    {
        var list=new List<(Vector2 centre,float fill,float clear)>();
        foreach(var z in jewelZones){
            float fill=PortalZone.Rim(z.R,z.Fade,z.Want);
            // A front is kept only once it is more than 1 unit past the hole.
            if(fill>z.Inner+1f) list.Add((z.C,fill,z.Inner));
        }
        return list;
    }

    // Cuts the segment a..b to the band between the inner hole and the rim: up to two spans, as
    // fractions along the segment.
    internal static void ClipRing(Vector2 a, Vector2 b, Vector2 centre, float radius, float inner, List<(float t0,float t1)> into)
    {
        into.Clear();
        if(!PortalZone.ClipSegment(a,b,centre,radius,out float oA,out float oB)) return;     // missed the rim
        // An Inner of zero or less means no hole, and so does a segment that never meets it. In
        // either case the whole rim span is kept.
        if(inner<=0f || !PortalZone.ClipSegment(a,b,centre,inner,out float iA,out float iB)){ into.Add((oA,oB)); return; }   // no hole met
        // The 1e-4 tolerance drops slivers where the segment only grazes the hole's edge.
        if(iA>oA+1e-4f) into.Add((oA,Mathf.Min(oB,iA)));                // the part before the hole
        if(iB<oB-1e-4f) into.Add((Mathf.Max(oA,iB),oB));                // the part after the hole
    }

    // A wisp bobs on an ellipse around its home.
    void MoveWisp(Wisp w,float r,float t,float fade)
    {
        if(!w.Img) return;
        float a=(t/w.Period+w.Phase)*2*Mathf.PI;
        w.Img.rectTransform.anchoredPosition=w.Home+new Vector2(Mathf.Cos(a)*w.Amp.x,Mathf.Sin(a)*w.Amp.y);
        // A fixed screen size: the size is divided by the zoom.
        float size=w.Px/0.5f/Mathf.Max(.02f,zoom);
        w.Img.rectTransform.sizeDelta=new Vector2(size,size);
        w.Img.color=new Color(0.87f,1f,1f,w.Alpha*fade);
    }

    // A mote running along one of the zone's link runs, looping back to the start at the end.
    void RunRunner(Runner r,float dt,float fade,JewelZoneView zone)
    {
        if(!r.Img || r.Len<=1) return;
        // The speed is in screen pixels, so it is divided by the zoom.
        float s=Mathf.Max(.02f,zoom);
        // At is a fraction of the run. For example, speed 20 at zoom 1 on a run of length 200
        // advances 0.1 per second.
        r.At+=r.Speed/s*dt/r.Len;
        // A single wrap is enough while one step stays under a whole run.
        if(r.At>1f) r.At--;                                       // wrap round to the start
        r.Img.rectTransform.anchoredPosition=PortalZone.Along(r.Pts,r.Len,r.At,out var _);
        float size=r.Px/0.5f/s;
        r.Img.rectTransform.sizeDelta=new Vector2(size,size);
        // Fade in and out near the ends of the run.
        float hide=Mathf.Clamp01(Mathf.Min(r.At,1-r.At)/0.15f);
        float reach=PortalZone.Reach(zone.C,zone.R,zone.Fade,r.Img.rectTransform.anchoredPosition,zone.Want);
        r.Img.color=new Color(1f,1f,1f,r.Alpha*hide*fade*reach);
    }
    
    // The parts of every link inside one zone's band, as runs for the runners.
    List<(Vector2[] p,float len)> RunsIn(Jewels.Zone z)
    {
        var all=new List<(Vector2[],float)>();
        foreach(var l in links){
            var p=l?.Path; if(p==null||p.Length<2) continue;
            var cur=new List<Vector2>();
            for(int e=0;e+1<p.Length;e++){
                ClipRing(p[e],p[e+1],z.Center,z.Radius,z.Inner,clipped);
                if(clipped.Count==0){ Flush(cur,all,z.Center); continue; }
                // A piece that doesn't carry on from the last point starts a new run; one that stops
                // short of the segment's end closes it.
                foreach(var piece in clipped){
                    Vector2 A=Vector2.Lerp(p[e],p[e+1],piece.t0), B=Vector2.Lerp(p[e],p[e+1],piece.t1);
                    if(cur.Count==0 || (cur[cur.Count-1]-A).sqrMagnitude>.01f){ Flush(cur,all,z.Center); cur.Add(A); }
                    cur.Add(B);
                    // A piece ending before the segment end means the link left the band here, so
                    // the run is closed.
                    if(piece.t1<0.999f) Flush(cur,all,z.Center);
                }
            }
            Flush(cur,all,z.Center);
        }
        return all;
    }

    // The first point becomes the inner end whichever way the segment ran; runs of 40 or less are dropped.
    static void Flush(List<Vector2> cur,List<(Vector2[],float)> runs,Vector2 centre)
    {
        if(cur.Count>=2){
            // Reversing makes runners start at the end nearer the centre.
            if((cur[cur.Count-1]-centre).sqrMagnitude<(cur[0]-centre).sqrMagnitude) cur.Reverse();
            float len=0; for(int i=1;i<cur.Count;i++) len+=(cur[i]-cur[i-1]).magnitude;
            // Runs with a total length of 40 or less are too short to carry a visible mote.
            if(len>40f) runs.Add((cur.ToArray(),len));
        }
        cur.Clear();
    }

    void RebuildJewelZones()
    {
        // No zones in craft mode.
        var zs=craftMode? new List<Jewels.Zone>() : Jewels.Zones(bound,true);
        zs.RemoveAll(z=>z.Jewel.RunicZone);   // runic zones draw no field here
        foreach(var z in jewelZones) z.Want=false;
        // The wisp budget is shared across zones. Reused views also spend from it, so new zones
        // get what remains, capped at WispsPerZone each.
        int wisps=WispLimit;
        foreach(var zw in zs){
            // A view is reused only for the same socket with the same radii.
            var view=jewelZones.Find(x=>x.Socket==zw.Socket && Mathf.Approximately(x.R,zw.Radius) && Mathf.Approximately(x.Inner,zw.Inner));
            if(view==null){
                view=MakeJewelZone(zw,Mathf.Max(0,Mathf.Min(WispsPerZone,wisps)));
                jewelZones.Add(view);
            }
            view.Want=true; wisps-=view.Dots?view.Dots.Count:0;
        }
        // Runners follow the current links, so they are taken out and dealt again on every rebuild.
        int runners=RunnerLimit;
        foreach(var z in jewelZones){
            foreach(var r in z.Runners) if(r.Img) Object.Destroy(r.Img.gameObject);
            z.Runners.Clear();
            if(!z.Want || runners<=0) continue;
            // Only wanted zones reach this point, and each has a matching entry in zs by socket.
            var zw=zs.Find(x=>x.Socket==z.Socket);
            var runs=RunsIn(zw);
            runs.Sort((a,b)=>b.len.CompareTo(a.len));
            // The longest runs, about one in three of them, at least one.
            int take=Mathf.Min(runners,Mathf.Max(1,runs.Count/3));
            int seed=z.Socket.GetStableHashCode();
            for(int i=0;i<take && i<runs.Count;i++){
                // The seed depends on the socket and the index only, so rebuilds deal the same
                // runners the same way.
                var rnd=new System.Random(seed*17+i);
                var img=UiKit.Image(jewelLinkLayer,"Runner"+i,DotSprite(),new Color(0.87f,1f,1f,0f),Image.Type.Simple);
                img.raycastTarget=false; UiKit.Rect(img.gameObject,new Vector2(.5f,.5f),runs[i].p[0],new Vector2(10,10));
                // A random start along the run, speed, alpha and size, seeded by the socket.
                z.Runners.Add(new Runner{Img=img,Pts=runs[i].p,Len=runs[i].len,
                    At=(float)rnd.NextDouble(), Speed=18+7f*(float)rnd.NextDouble(), Alpha=0.45f+0.30f*(float)rnd.NextDouble(),
                    Px=5f+2f*(float)rnd.NextDouble()});
            }
            runners-=z.Runners.Count;
        }
        // The nodes the zones reach.
        var field=new HashSet<string>();
        // Later Choir zones overwrite earlier entries for the same node.
        var handOf=new Dictionary<string,bool>();   // nodes a Choir hand covers, true for notables
        foreach(var z in jewelZones){
            // A Choir zone that is wanted takes its small and notable nodes for its hands; they get no mark.
            var area=new TreeAreas.Area{Kind=TreeAreas.Kind.Jewel,Source=z.Socket,Center=z.C,Radius=z.R,Inner=z.Inner};
            foreach(var node in TreeAreas.Members(area)){
                if(z.Skin=="choir" && z.Want){
                    if(node.Size==NodeSize.Small || node.Size==NodeSize.Notable){ handOf[node.Id]=node.Size==NodeSize.Notable; continue; }
                }
                field.Add(node.Id);
            }
        }
        // A node taken by a hand gets no mark, even if another zone also reaches it.
        foreach(var id in handOf.Keys) field.Remove(id);
        SyncChoirHands(handOf);
        var gone=new List<string>();
        foreach(var id in jewelMarks.Keys) if(!field.Contains(id)) gone.Add(id);
        foreach(var id in jewelMarkWisps.Keys) if(!field.Contains(id)) gone.Add(id);
        foreach(var id in gone){
            if(jewelMarks.TryGetValue(id,out var im)){ if(im)Object.Destroy(im.gameObject); jewelMarks.Remove(id); }
            if(jewelMarkWisps.TryGetValue(id,out var wp)){ if(wp.Img)Object.Destroy(wp.Img.gameObject); jewelMarkWisps.Remove(id); }
        }
        foreach(var id in field){
            // Existing marks are kept as they are. Only newly reached nodes get one.
            if(jewelMarks.ContainsKey(id) || jewelMarkWisps.ContainsKey(id)) continue;
            if(!Tree.Nodes.TryGetValue(id,out var node)) continue;
            // Diamond, starter and portal nodes get a wisp instead of a ring.
            if(!node.IsDiamond && node.Size!=NodeSize.Starter && node.Size!=NodeSize.Portal){
                // One ring per node, centred on the node.
                var frame=UiKit.Image(jewelMarkLayer,"Mark_"+id,ZoneSprite(ref frameSprite,"affected-node-frame"),new Color(1,1,1,0f),Image.Type.Simple);
                frame.raycastTarget=false;
                // The ring is sized up from the node's drawn size.
                const float FootprintOutset=0.66f;
                // For example, a node drawn at size 30 gets a ring about 45.5 across.
                float s=TreeStyle.Size(node.Size)/FootprintOutset;
                UiKit.Rect(frame.gameObject,new Vector2(.5f,.5f),node.Pos,new Vector2(s,s));
                jewelMarks[id]=frame;
            } else {
                var w=NewWisp(jewelMarkLayer,"MarkWisp_"+id,id.GetStableHashCode());
                // The wisp's home sits toward the node's upper-right edge, at half its size across
                // and 0.42 up.
                w.Home=node.Pos+new Vector2(TreeStyle.Size(node.Size)*0.5f,TreeStyle.Size(node.Size)*0.42f);
                w.Amp=new Vector2(2f,2f); w.Px=5f;   // a small wisp bobbing by the node instead of a ring
                jewelMarkWisps[id]=w;
            }
        }
        // Rings follow the same set: a node that came off them goes back to its plain spot.
        var ringNow=new HashSet<string>(jewelMarks.Keys);
        SetZoneFramed(jewelFramed,ringNow);
        // Resetting the zoom baseline keeps the tick from rebuilding the glow again right away.
        jewelGlowZoom=zoom;
        if(jewelLinkGlow){ jewelLinkGlow.Circles=JewelFronts(); jewelLinkGlow.Links=links; jewelLinkGlow.Zoom=zoom; jewelLinkGlow.SetVerticesDirty(); }
    }

    JewelZoneView MakeJewelZone(Jewels.Zone zw,int wisps)
    {
        var z=new JewelZoneView{ Socket=zw.Socket, C=zw.Center, R=zw.Radius, Inner=zw.Inner, Skin=zw.Jewel?.Skin };
        z.Root=UiKit.Go("Zone_"+zw.Socket,jewelFieldLayer);
        UiKit.Rect(z.Root,new Vector2(.5f,.5f),Vector2.zero,Vector2.zero);   // centred in the field layer
        int seed=zw.Socket.GetStableHashCode();
        // ring: only the ring graphic, no fog
        if(z.Skin=="ring"){ z.Ring=this.ZoneGraphic<JewelRing>(z,"Ring",seed); return z; }
        z.Base=this.ZoneGraphic<JewelFog>(z,"FogBase",seed); z.Base.Clouds=false;
        z.Clouds=this.ZoneGraphic<JewelFog>(z,"FogClouds",seed); z.Clouds.Clouds=true; z.Clouds.Tex=FogTexture();
        // wisps may be zero once the shared budget runs out.
        z.Dots=this.ZoneGraphic<JewelDots>(z,"Dots",seed); z.Dots.Tex=DotTexture(); z.Dots.Count=wisps;
        if(z.Skin=="choir") MakePrints(z,seed);   // the Choir adds its prints
        return z;
    }
}
