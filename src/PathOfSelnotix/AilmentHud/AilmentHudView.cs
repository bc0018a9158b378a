/*
 * Builds a Unity UI hierarchy for one bar under a caller-supplied parent and then updates it every
 * frame. Create runs the constructor, which makes every child, material and slot once. SetLayout
 * sizes and positions them from width, height, the boss flag, StatusScale and the two vertical
 * offsets. Apply copies an AilmentHudState into fills, colours, counters and shader parameters.
 * Layout is cached, so setters that change a value outside SetLayout's equality check force a
 * rebuild by invalidating BarWidth; after Dispose, Reset and Apply return at once.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace PathOfSelnotix.AilmentHud
{
    public sealed class AilmentHudView : IDisposable
    {
        /// <summary>
        /// Shader property ids are resolved once, so the per-frame SetFloat calls in SetFx avoid
        /// string lookups.
        /// </summary>
        private static readonly int Reveal = Shader.PropertyToID("_Reveal"), Health = Shader.PropertyToID("_Health"), Active = Shader.PropertyToID("_Active"), Animate = Shader.PropertyToID("_Animate");
        public RectTransform Root { get; private set; }
        public float BarWidth { get; private set; }
        public float BarHeight { get; private set; }
        public float StatusScale { get; private set; } = 2f;
        public bool Boss { get; private set; } = false;
        bool showHealth = true, showStatuses = true, disposed = false;
        readonly RawImage track, health, staggerTrack, stagger, frostBody;
        readonly Material frostGlass;
        readonly RawImage[] frame = new RawImage[4];
        /// <summary>
        /// Edge effect layers are indexed Fire, Frost, Shock, Bleed, Corrosion, Poison. Layers 1, 2
        /// and 4 hold a top and a bottom strip. Layer 5 holds no images and only its material is
        /// used. The strips of a layer share one material.
        /// </summary>
        readonly RawImage[][] fx = new RawImage[6][];
        readonly Material[] materials = new Material[6];
        /// <summary>
        /// Ward value seen on the previous Apply, or -1 when there is none, so a drop can be
        /// measured without firing on the first visible frame.
        /// </summary>
        float wardHeld = -1f;
        PassiveTree.UI.RuneShieldBar ward;
        readonly RectTransform staggerRoot, row;
        readonly RectTransform[] slots = new RectTransform[7];
        readonly Image[] discs = new Image[7];
        readonly Image[] tracks = new Image[7];
        readonly Image[] arcs = new Image[7];
        readonly Image hammer;
        readonly Image[] glyphs = new Image[7], glyphProgress = new Image[7], halos = new Image[7], reserves = new Image[7];
        readonly Text[] counters = new Text[7];
        /// <summary>
        /// Last values written to each counter. They start at -1 so the first Apply always writes
        /// text, and they let Apply skip rebuilding strings when nothing changed.
        /// </summary>
        readonly int[] lastStacks = new int[7] { -1, -1, -1, -1, -1, -1, -1 }, lastLimits = new int[7] { -1, -1, -1, -1, -1, -1, -1 }, lastArmor = new int[7] { -1, -1, -1, -1, -1, -1, -1 };
        /// <summary>
        /// Left-to-right order of the status slots in the row, so status 2 sits before status 1.
        /// </summary>
        readonly int[] order = new[] { 0, 2, 1, 3, 4, 5, 6 };
        /// <summary>
        /// One tint per status id, used for the halo, reserve ring, ring track and accumulation
        /// arc.
        /// </summary>
        readonly Color[] colors = new Color[] { new Color32(255,140,38,255), new Color32(115,217,64,255), new Color32(140,217,255,255), new Color32(255,235,89,255), new Color32(204,31,31,255), new Color32(199,209,230,255), new Color32(158,184,115,255) };
        /// <summary>
        /// Row metrics are recomputed by SetLayout and read by Apply when it spaces the slots; the
        /// two offsets push the stagger bar and the status row further down.
        /// </summary>
        float iconSize = 28f, gap = 4f, lowerOffset = 0f, statusOffset = 0f;

        AilmentHudView(RectTransform parent, AilmentHudAssets a, Font font)
        {
            if (parent == null || a == null) throw new ArgumentNullException();
            Root = Rect("PoV_AilmentHud", parent, 100f, 5f);
            // If any building step throws, Dispose releases whatever materials and objects already
            // exist, and then the exception is rethrown.
            try
            {
            track = Raw("HealthTrack", Root, a.White, new Color(.035f,.031f,.028f,.97f));
            health = Raw("HealthFill", Root, a.White, new Color(.73f,.065f,.045f,1)); health.rectTransform.pivot = new Vector2(0, .5f);
            string[] names = new[]{"Fire","Frost","Shock","Bleed","Corrosion","Poison"};
            for (int i = 0; i < 6; i++)
            {
                bool split = i == 1 || i == 2 || i == 4;
                fx[i] = new RawImage[i == 5 ? 0 : split ? 2 : 1];
                var m = new Material(a.Shader) { name = "PoV " + names[i] };
                m.SetFloat("_Kind", i); m.SetFloat(Reveal,0); materials[i] = m;
                for (int n = 0; n < fx[i].Length; n++)
                {
                    RawImage r = fx[i][n] = Raw(names[i] + (split ? n == 0 ? "Top" : "Bottom" : ""), Root, a.Layers[i], Color.white);
                    // Each split strip shows one half of the layer texture: the top strip samples
                    // v from .5 to 1 and the bottom strip from 0 to .5. All strips start hidden
                    // until SetFx reveals them.
                    r.material = m; if (split) r.uvRect = new Rect(0, n == 0 ? .5f : 0, 1, .5f); r.gameObject.SetActive(false);
                }
            }
            frostGlass = new Material(a.Shader) { name = "PoV Frost glass" }; frostGlass.SetFloat("_Kind", 6);
            frostBody = Raw("FrostBody", Root, a.White, Color.white); frostBody.material = frostGlass; frostBody.gameObject.SetActive(false);
            // When a side reuses the shared frame texture, it samples only its own edge band: the
            // top or bottom quarter, or the left or right twelfth.
            for (int i = 0; i < 4; i++) { frame[i] = Raw(new[]{"FrameTop","FrameBottom","FrameLeft","FrameRight"}[i], Root, a.FrameParts[i], Color.white); if (a.FrameParts[i] == a.Frame) { switch (i) { case 0: frame[i].uvRect = new Rect(0,.75f,1,.25f); break; case 1: frame[i].uvRect = new Rect(0,0,1,.25f); break; case 2: frame[i].uvRect = new Rect(0,0,.12f,1); break; default: frame[i].uvRect = new Rect(.88f,0,.12f,1); break; } } }
            ward = PassiveTree.UI.RuneShieldBar.Attach(Root);
            // Sibling order sets draw order. Track and health stay at 0 and 1, the frame parts
            // move to 2 through 5 and frostBody to 6, so the effect strips created earlier end up
            // after them and draw over the frame. The layer 3 strip is then moved after every
            // sibling that exists at this point.
            for (int i = 0; i < 4; i++) frame[i].transform.SetSiblingIndex(2 + i);
            frostBody.transform.SetSiblingIndex(6);
            fx[3][0].transform.SetAsLastSibling();
            staggerRoot = Rect("Stagger", Root, 100f, 2f);
            staggerTrack = Raw("Track", staggerRoot, a.White, new Color(.045f,.05f,.055f,.95f));
            stagger = Raw("Fill", staggerRoot, a.White, new Color(.65f,.68f,.7f,1)); stagger.rectTransform.pivot = new Vector2(0, .5f);
            hammer = ImageOf("Hammer", staggerRoot, a.Icons[7], Color.white);
            row = Rect("Statuses", Root, 100f, 14f);
            // Counters fall back to Unity's built-in legacy font when none is given.
            if (font == null) font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            for (int id = 0; id < 7; id++)
            {
                RectTransform k = slots[id] = Rect(AilmentHudAssets.IconNames[id], row, 14f, 14f);
                halos[id] = ImageOf("Halo", k, PassiveTree.UI.GaugeMarks.SoftDot, new Color(colors[id].r,colors[id].g,colors[id].b,0)); halos[id].enabled = false;
                discs[id] = ImageOf("Disc", k, a.Disc, new Color(.028f,.032f,.036f,.88f));
                reserves[id] = ImageOf("Reserve", k, a.Ring, Color.Lerp(colors[id], Color.white, .55f)); Radial(reserves[id]); reserves[id].enabled = false;
                tracks[id] = ImageOf("RingTrack", k, a.Ring, new Color(colors[id].r,colors[id].g,colors[id].b,.24f));
                arcs[id] = ImageOf("Accumulation", k, a.Ring, colors[id]); Radial(arcs[id]);
                glyphs[id] = ImageOf("Glyph", k, a.Icons[id], new Color(1,1,1,.4f));
                glyphProgress[id] = ImageOf("GlyphAccumulation", k, a.Icons[id], Color.white); Radial(glyphProgress[id]);
                // Counters keep font size 32 and are shrunk through localScale in SetLayout.
                // Overflow is allowed, so their text is not clipped to the 128 by 40 box.
                RectTransform c = Rect("Count", k, 128f, 40f); counters[id] = c.gameObject.AddComponent<Text>(); counters[id].font = font; counters[id].fontSize = 32; counters[id].alignment = TextAnchor.MiddleCenter; counters[id].color = new Color(.92f,.92f,.88f); counters[id].horizontalOverflow = HorizontalWrapMode.Overflow; counters[id].verticalOverflow = VerticalWrapMode.Overflow; counters[id].raycastTarget = false;
                k.gameObject.SetActive(false);
            }
            // BarWidth is still 0 here, so this first layout is never skipped by the cache check.
            SetLayout(100f,5,false);
            }
            catch { Dispose(); throw; }
        }
        public static AilmentHudView Create(RectTransform parent, AilmentHudAssets assets, Font counterFont = null) => new AilmentHudView(parent, assets, counterFont);
        public void Reset()
        {
            if (disposed || Root == null) return;
            // BarWidth is set to -1 so the SetLayout call at the end is not skipped. Both offsets
            // are zeroed first because SetLayout bakes them into positions.
            showHealth = showStatuses = true; wardHeld = -1f; statusOffset = lowerOffset = 0f; StatusScale = 2f; BarWidth = -1f;
            Root.localScale = Vector3.one; Root.localRotation = Quaternion.identity; track.gameObject.SetActive(true); health.gameObject.SetActive(true);
            foreach (var r in frame) r.gameObject.SetActive(true); row.gameObject.SetActive(true); staggerRoot.gameObject.SetActive(true);
            health.material = null; health.color = new Color(.73f,.065f,.045f,1); health.uvRect = new Rect(0,0,1,1);
            stagger.color = new Color(.65f,.68f,.7f,1);
            foreach (var e in fx) foreach (var r in e) r.gameObject.SetActive(false);
            frostBody.gameObject.SetActive(false);
            foreach (var m in materials) m.SetFloat(Reveal,0); frostGlass.SetFloat(Reveal,0);
            for (int i=0;i<7;i++){ arcs[i].fillAmount=reserves[i].fillAmount=glyphProgress[i].fillAmount=0;reserves[i].enabled=false;halos[i].enabled=false;halos[i].color=new Color(colors[i].r,colors[i].g,colors[i].b,0);glyphs[i].color=new Color(1,1,1,.4f);counters[i].text="";lastStacks[i]=lastLimits[i]=lastArmor[i]=-1;slots[i].gameObject.SetActive(false);}
            if (ward != null) ward.ResetState();
            SetLayout(100f,5,false);
        }
        /// <summary>
        /// Only stored; the new visibility takes effect on the next Apply.
        /// </summary>
        public void SetPresentation(bool healthVisible, bool statusesVisible) { showHealth = healthVisible; showStatuses = statusesVisible; }
        public void SetStatusScale(float scale)
        {
            // Non-finite scales fall back to the default 2, and other values are kept within .5 to
            // 3. Changes under .001 are ignored.
            scale = float.IsNaN(scale) || float.IsInfinity(scale) ? 2f : Mathf.Clamp(scale, .5f, 3f);
            if (Mathf.Abs(StatusScale - scale) < .001f) return;
            // StatusScale is not part of SetLayout's cache check, so BarWidth is invalidated to
            // force a full relayout at the saved width.
            StatusScale = scale; float w = BarWidth; BarWidth = -1f; SetLayout(w, BarHeight, Boss);
        }
        /// <summary>
        /// Widths of 300 or more switch to the boss style with a bar 15 high. For example, 400
        /// gives SetLayout(400, 15, true) and 250 gives SetLayout(250, 5, false).
        /// </summary>
        public void SetWidth(float width) => SetLayout(width, width >= 300f ? 15 : 5, width >= 300f);
        public void SetLayout(float width, float height, bool boss)
        {
            // Width is clamped to 20..1600 and height to 2..32. The method returns early when the
            // clamped values and the boss flag match the cached ones.
            width = Mathf.Clamp(width, 20f, 1600f); height = Mathf.Clamp(height,2,32);
            if (BarWidth == width && BarHeight == height && Boss == boss) return; BarWidth = width; BarHeight = height; Boss = boss;
            Root.localScale = Vector3.one; Root.sizeDelta = new Vector2(width, height);
            float frameThickness = boss ? 14f : 6f, epoch = boss ? 2f : 1f, frameHeight = height + (boss ? 8f : 4f);
            // The health and stagger fills pivot on their left edge and are placed at -width/2, so
            // Apply can change their width alone and they empty toward the left.
            Place(track.rectTransform,width,height,0,0); Place(health.rectTransform,width,height,-width/2,0);
            // The top and bottom frame strips are epoch thick (1, or 2 for bosses) and sit just
            // outside the bar. The side pieces are 4 taller than the bar, or 8 for bosses.
            Place(frame[0].rectTransform,width,epoch,0,height/2+epoch/2); Place(frame[1].rectTransform,width,epoch,0,-height/2-epoch/2);
            Place(frame[2].rectTransform,frameThickness,frameHeight,-width/2-frameThickness/2,0); Place(frame[3].rectTransform,frameThickness,frameHeight,width/2+frameThickness/2,0);
            float top = boss ? 7f : 3f, bottom = boss ? 8f : 3f, fog = boss ? 7f : 2.5f, burn = boss ? 10f : 5f, bleed = boss ? 3f : 1.5f;
            // Most effect strips sit just outside a bar edge: top strips are centred at height/2 +
            // thickness/2 and bottom strips mirror them. The layer 3 strip is offset by only 1 or
            // 2, so it overlaps the bottom edge.
            Place(fx[0][0].rectTransform,width,top,0,height/2+top/2); Split(1,width,height,bottom); Split(2,width,height,fog); Split(4,width,height,bleed); Place(fx[3][0].rectTransform,width,burn,0,-height/2-(boss?2f:1f));
            Place(frostBody.rectTransform,width,height+(boss?4f:2f),0,0);
            // The shaders receive width, height, the layer 3 strip thickness and a 1 or 0 boss
            // flag as one vector.
            var size=new Vector4(width,height,burn,boss?1f:0f);
            foreach(var m in materials) m.SetVector("_BarSize",size);
            frostGlass.SetVector("_BarSize",size);
            // Example: a boss bar of height 15 with lowerOffset 0 gets a stagger bar 3 high,
            // centred at -7.5 - 9 = -16.5.
            float staggerH=boss?3f:1.5f; Place(staggerRoot,width,staggerH,0,-height/2-(boss?9f:5f)-lowerOffset); Place(staggerTrack.rectTransform,width,staggerH,0,0);
            Place(stagger.rectTransform,width,staggerH,-width/2,0); Place(hammer.rectTransform,boss?9:5,boss?9:5,-width/2-(boss?8:5),0);
            float s = boss?22f:14f; iconSize = s * StatusScale; gap = (boss?7f:2f) * StatusScale;
            // Example: a boss at StatusScale 2 gets iconSize 44 and gap 14, and the row centre
            // lands at -7.5 - 31 - (44 - 22)/2 = -49.5. The last term keeps the row's top edge in
            // the same place at any scale.
            Place(row,width*StatusScale,iconSize,0,-height/2-(boss?31f:16f)-lowerOffset-statusOffset-(iconSize-s)/2f);
            for(int id=0;id<7;id++){ Place(slots[id],iconSize,iconSize,0,0); foreach(var g in new[]{discs[id],tracks[id],arcs[id]}) Place(g.rectTransform,iconSize,iconSize,0,0);
            Place(halos[id].rectTransform,iconSize*1.9f,iconSize*1.9f,0,0); Place(reserves[id].rectTransform,iconSize*1.3f,iconSize*1.3f,0,0);
            Place(glyphs[id].rectTransform,iconSize*.79f,iconSize*.79f,0,0); Place(glyphProgress[id].rectTransform,iconSize*.79f,iconSize*.79f,0,0);
            // Example: a boss at scale 2 gets cs 20, so the counter is scaled by .625 and placed
            // at -22 - 13 - 1 = -36 below the slot centre.
            float cs=(boss?10f:7f)*StatusScale; counters[id].rectTransform.localScale = Vector3.one * (cs/32f); counters[id].rectTransform.anchoredPosition = new Vector2(0,-iconSize/2-cs*.65f-1f); }
        }
        /// <summary>
        /// Offsets are applied as a delta to current positions rather than by a relayout. SetLayout
        /// subtracts the same stored values, so both paths agree. Going from 0 to 10 moves the
        /// stagger bar and the row down 10. Changes under .1 are ignored and negative values become
        /// 0.
        /// </summary>
        public void SetLowerOffset(float offset) { offset=Mathf.Max(0,offset); if(Mathf.Abs(offset-lowerOffset)<.1f) return; float d=offset-lowerOffset; lowerOffset=offset; staggerRoot.anchoredPosition-=new Vector2(0,d); row.anchoredPosition-=new Vector2(0,d); }
        /// <summary>
        /// Uses the same delta scheme as SetLowerOffset, but moves only the status row.
        /// </summary>
        public void SetModifierClearance(float offset) { offset=Mathf.Max(0,offset); if(Mathf.Abs(offset-statusOffset)<.1f) return; float d=offset-statusOffset; statusOffset=offset; row.anchoredPosition-=new Vector2(0,d); }
        void Split(int layer, float width, float height, float thickness) { Place(fx[layer][0].rectTransform,width,thickness,0,height/2+thickness/2); Place(fx[layer][1].rectTransform,width,thickness,0,-height/2-thickness/2); }
        /// <summary>
        /// Maps NaN and infinities to 0 and clamps other values to 0..1.
        /// </summary>
        static float Unit(float x) => float.IsNaN(x) || float.IsInfinity(x) ? 0 : Mathf.Clamp01(x);
        public void Apply(AilmentHudState f, bool reducedMotion = false)
        {
            if (disposed || Root == null || f == null) return;
            track.gameObject.SetActive(showHealth); health.gameObject.SetActive(showHealth); foreach(var r in frame) r.gameObject.SetActive(showHealth); row.gameObject.SetActive(showStatuses);
            // While status 1 is active, the health fill uses the layer 5 material with a white
            // tint, and its uvRect is cropped to hp so the texture is cut rather than squeezed.
            // Otherwise it is a plain red fill, or green for friendly targets.
            float hp=Unit(f.Health); bool freeze=f.Status[1].Active; health.material = freeze ? materials[5] : null;
            health.color = freeze ? Color.white : (f.Friendly ? new Color(.38f,.65f,.21f,1) : new Color(.73f,.065f,.045f,1)); health.uvRect = freeze ? new Rect(0,0,hp,1) : new Rect(0,0,1,1);
            // Example: BarWidth 400 and Health .6 give a fill 240 wide, anchored at the left edge.
            health.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,BarWidth*hp);
            // The ward bar shows only when health is shown and WardSpan exceeds .001. A drop of
            // more than .0005 since the last Apply calls Hit with the lost amount and whether ward
            // reached about zero; .8 then .5 calls Hit(.3, false). Hiding the bar resets wardHeld
            // to -1, so reappearing is not counted as a hit.
            if(ward!=null){ bool wv=showHealth&&f.WardSpan>.001f; ward.Sync(BarWidth,BarHeight,f.WardSpan,f.Ward,false,wv); if(wv){ if(wardHeld>=0f&&f.Ward<wardHeld-.0005f)ward.Hit(wardHeld-f.Ward,f.Ward<=.001f); wardHeld=f.Ward; } else wardHeld=-1f; }
            // The stagger meter shows only while there is some build-up or the target is
            // staggering, and the fill turns white while staggering.
            stagger.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,BarWidth*Unit(f.Stagger)); stagger.color=f.Staggering?Color.white:new Color(.65f,.68f,.7f,1); staggerRoot.gameObject.SetActive(showHealth&&(f.Stagger>.001f||f.Staggering));
            int visible=0;
            // Slots that are not allowed or not visible are hidden and skipped. The visible count
            // is used below to centre the rest.
            for(int k=0;k<order.Length;k++){ int id=order[k]; AilmentSample s=f.Status[id]; bool on=f.Allowed(id)&&s.Visible; slots[id].gameObject.SetActive(on); if(!on)continue; visible++;
                arcs[id].fillAmount=Unit(s.Buildup); bool reserve=s.Reserve>.001f; if(reserves[id].enabled!=reserve) reserves[id].enabled=reserve; if(reserve) reserves[id].fillAmount=Unit(s.Reserve);
                bool glow=s.Glow>.001f; if(halos[id].enabled!=glow) halos[id].enabled=glow; if(glow) { var halo=halos[id].color; halo.a=PassiveTree.UI.GaugeMarks.Pulse(s.Glow); halos[id].color=halo; }
                // An active status shows a full-opacity glyph with no progress sweep. Otherwise
                // the dimmed glyph is overlaid with a sweep that matches build-up.
                glyphs[id].color=new Color(1,1,1,s.Active?1:.4f); glyphProgress[id].fillAmount=s.Active?0:Unit(s.Buildup);
                // Status 5 shows stacks as "3/5", or nothing when StackLimit is 0 or less. Status
                // 6 shows armour loss rounded to a whole percent, so .256 becomes "-26%".
                if(id==5){ if(lastStacks[id]!=s.Stacks||lastLimits[id]!=s.StackLimit){ counters[id].text=s.StackLimit>0?s.Stacks+"/"+s.StackLimit:""; lastStacks[id]=s.Stacks;lastLimits[id]=s.StackLimit; } } else if(id==6) { int pct=Mathf.RoundToInt(Unit(s.ArmorLoss)*100); if(lastArmor[id]!=pct) counters[id].text="-"+pct+"%"; lastArmor[id]=pct; }
            }
            // Visible slots are centred on the row. With three visible, iconSize 44 and gap 14, j
            // values 0, 1 and 2 place them at -58, 0 and 58.
            int j=0; for(int k=0;k<order.Length;k++){ int id=order[k]; if(slots[id].gameObject.activeSelf) slots[id].anchoredPosition=new Vector2((j++-(visible-1)*.5f)*(iconSize+gap),0); }
            // Layers pair with statuses as 0-0, 1-2, 2-3, 3-4, 4-6 and 5-1, so the material shown
            // on the health fill while status 1 is active gets its parameters here too.
            SetFx(0,0,f,hp,reducedMotion);SetFx(1,2,f,hp,reducedMotion);SetFx(2,3,f,hp,reducedMotion);SetFx(3,4,f,hp,reducedMotion);SetFx(4,6,f,hp,reducedMotion);SetFx(5,1,f,hp,reducedMotion);
        }
        void SetFx(int layer,int status,AilmentHudState f,float hp,bool reduced)
        {
            // Coverage sets how much of the layer is revealed. It is forced to 0 when health is
            // hidden or the status is not allowed, which also hides the strips.
            AilmentSample s=f.Status[status]; float reveal=showHealth&&f.Allowed(status)?Unit(s.Coverage((AilmentId)status)):0;
            foreach(var r in fx[layer]) r.gameObject.SetActive(reveal>.001f);
            // Layer 1 also drives the frost body overlay, with the same values, through its own
            // material.
            if(layer==1){ frostBody.gameObject.SetActive(reveal>.001f); frostGlass.SetFloat(Reveal,reveal);frostGlass.SetFloat(Health,hp);frostGlass.SetFloat(Active,s.Active?1:0);frostGlass.SetFloat(Animate,reduced?0:1); }
            var m=materials[layer]; m.SetFloat(Reveal,reveal);m.SetFloat(Health,hp);m.SetFloat(Active,s.Active?1:0);m.SetFloat(Animate,reduced?0:1);
        }
        /// <summary>
        /// Writes one time value to every material so the caller can drive shader animation, for
        /// example in previews. Null entries are skipped.
        /// </summary>
        public void SetPreviewTime(float t) { if(frostGlass!=null)frostGlass.SetFloat("_OverrideTime",t); foreach(var m in materials) if(m!=null)m.SetFloat("_OverrideTime",t); }
        public void Dispose()
        {
            if(disposed)return; disposed=true;
            foreach(var m in materials) AilmentHudAssets.Release(m);
            AilmentHudAssets.Release(frostGlass);

            // The root is hidden before release so it stops drawing at once.
            if(Root!=null){ Root.gameObject.SetActive(false); AilmentHudAssets.Release(Root.gameObject); }
        }
        /// <summary>
        /// Anchors and pivot are centred, so every position passed to Place is an offset from the
        /// parent's centre.
        /// </summary>
        static RectTransform Rect(string name,Transform parent,float w,float h) { var r=new GameObject(name,typeof(RectTransform)).transform as RectTransform; r.SetParent(parent,false); r.pivot=r.anchorMax=r.anchorMin=new Vector2(.5f,.5f); Place(r,w,h); return r; }
        static void Place(RectTransform r,float w,float h,float x=0,float y=0){r.sizeDelta=new Vector2(w,h);r.anchoredPosition=new Vector2(x,y);}
        /// <summary>
        /// Raycasting is turned off, so these graphics do not intercept pointer input.
        /// </summary>
        static RawImage Raw(string name,Transform p,Texture t,Color c){var i=Rect(name,p,1,1).gameObject.AddComponent<RawImage>();i.texture=t;i.color=c;i.raycastTarget=false;return i;}
        static Image ImageOf(string name,Transform p,Sprite s,Color c){var i=Rect(name??"Image",p,1,1).gameObject.AddComponent<Image>();i.sprite=s;i.color=c;i.raycastTarget=false;i.preserveAspect=true;return i;}
        /// <summary>
        /// Filled radial images start empty and fill clockwise from the top as fillAmount rises.
        /// </summary>
        static void Radial(Image i) { i.type=Image.Type.Filled; i.fillMethod=Image.FillMethod.Radial360; i.fillOrigin=(int)Image.Origin360.Top; i.fillClockwise=true; i.fillAmount=0; }
    }
}
