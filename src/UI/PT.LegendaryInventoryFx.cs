/*
 * Draws animated effects for legendary items with two MonoBehaviours. LegendarySlotFx is added on
 * demand to an InventoryElement through Sync. It lazily builds a glowing frame, a glint running
 * along the top edge and seven rising embers in a masked area, then animates them on unscaled
 * time, brighter while selected or hovered. LegendaryHeaderFx is created by Attach under a header.
 * It builds corner rune glows, crown glints, twelve embers and a private copy of the title's font
 * material. Each frame it pulses these and recolours the title's vertices for a sweeping shine,
 * and OnDestroy releases the copied material.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace PassiveTree.UI;
internal sealed class LegendarySlotFx:MonoBehaviour,IPointerEnterHandler,IPointerExitHandler
{
    /// <summary>
    /// X is a fraction of the mask width, Phase offsets the cycle start, Life is the cycle length
    /// in seconds, Drift is the sideways sway in pixels and Scale caps the alpha.
    /// </summary>
    struct Ember{public Image Image;public RectTransform Rect;public float X,Phase,Life,Drift,Scale;}
    RectTransform host,ashBounds;Image frameGlow,glint;readonly Ember[] embers=new Ember[7];
    float elapsed;bool ready,legendary,selected,hovered;
    /// <summary>
    /// The component is added only when legendary is true; an element that already has it is
    /// switched off through SetState instead of losing it.
    /// </summary>
    public static void Sync(InventoryElement element,bool legendary,bool selected)
    {
        if(element==null)return;
        var fx=element.GetComponent<LegendarySlotFx>();
        if(fx==null && legendary)fx=element.gameObject.AddComponent<LegendarySlotFx>();
        if(fx!=null)fx.SetState(legendary,selected);
    }
    void SetState(bool isLegendary,bool isSelected)
    {
        legendary=isLegendary;selected=isSelected;
        // The ready flag makes Build run once; later calls only show or hide host, and clearing
        // hovered keeps a slot that becomes legendary again from starting at full brightness.
        if(legendary && !ready)Build();
        if(host!=null)host.gameObject.SetActive(legendary);
        if(!legendary)hovered=false;
    }
    void Build()
    {
        ready=true;
        var go=new GameObject("LegendarySlotFx",typeof(RectTransform));
        // Sibling index 0 draws the effect behind the slot's other children. The -11 pad makes the
        // host reach 11 px past every edge of the slot.
        go.transform.SetParent(transform,false);go.transform.SetSiblingIndex(0);
        host=go.GetComponent<RectTransform>();Stretch(host,-11f);
        frameGlow=Image(go.transform,"FrameGlow",UiKit.InventorySlotEffect("legendary-frame-glow"));
        Stretch(frameGlow.rectTransform,0f);
        glint=Image(go.transform,"RailGlint",UiKit.Rarity("ember-streak"));
        // Anchored to the top-left corner so LateUpdate can slide it along the top edge with plain
        // x offsets.
        glint.rectTransform.anchorMin=glint.rectTransform.anchorMax=new Vector2(0f,1f);
        glint.rectTransform.sizeDelta=new Vector2(8f,4f);
        var bounds=new GameObject("AshBounds",typeof(RectTransform),typeof(RectMask2D));
        bounds.transform.SetParent(go.transform,false);
        ashBounds=bounds.GetComponent<RectTransform>();
        // The mask is inset 8% on each side, and RectMask2D clips embers that drift outside it.
        ashBounds.anchorMin=new Vector2(.08f,.08f);ashBounds.anchorMax=new Vector2(.92f,.92f);
        ashBounds.offsetMin=ashBounds.offsetMax=Vector2.zero;
        var speck=UiKit.Rarity("ember-speck");var streak=UiKit.Rarity("ember-streak");
        for(int i=0;i<embers.Length;i++)
        {
            // Every third ember (0, 3, 6) is a larger streak with Scale .55; the rest are 3.2 px
            // specks with Scale .8.
            var image=Image(bounds.transform,"Ember",i%3==0?streak:speck);
            float size=i%3==0?4.8f:3.2f;image.rectTransform.sizeDelta=new Vector2(size,size);
            image.rectTransform.anchorMin=image.rectTransform.anchorMax=new Vector2(0f,0f);
            // For i=3: X=.495, Phase≈.43, Life=2.8 (3%3 is 0), Drift=-4 and Scale=.55. For i=4:
            // X=.62, Life=3.25, Drift=4.
            embers[i]=new Ember{
                Image=image,Rect=image.rectTransform,X=.12f+i*.125f,
                Phase=i/(float)embers.Length,Life=2.8f+i%3*.45f,
                Drift=i%2==0?4f:-4f,Scale=i%3==0?.55f:.8f
            };
        }
    }
    static Image Image(Transform parent,string name,Sprite sprite)
    {
        var go=new GameObject(name,typeof(RectTransform),typeof(CanvasRenderer),typeof(Image));
        go.transform.SetParent(parent,false);var image=go.GetComponent<Image>();
        // raycastTarget is off so the images never take pointer events from the slot. The colour
        // starts clear until LateUpdate sets it.
        image.sprite=sprite;image.raycastTarget=false;image.preserveAspect=true;
        image.color=Color.clear;return image;
    }
    static void Stretch(RectTransform rect,float pad)
    {
        rect.anchorMin=Vector2.zero;rect.anchorMax=Vector2.one;
        // A positive pad insets the rect and a negative one grows it past the parent.
        rect.offsetMin=new Vector2(pad,pad);rect.offsetMax=new Vector2(-pad,-pad);
    }
    public void OnPointerEnter(PointerEventData _){hovered=true;}
    public void OnPointerExit(PointerEventData _){hovered=false;}
    void LateUpdate()
    {
        if(!legendary || host==null)return;
        // Unscaled time keeps the effect moving when the time scale is zero.
        elapsed+=Time.unscaledDeltaTime;
        float intensity=selected || hovered?1f:.62f;
        // slow swings 0..1 every 2.7 s, so frame alpha ranges from .18 to .42 times intensity (.62
        // idle, 1 when selected or hovered).
        float slow=.5f+.5f*Mathf.Sin(elapsed*Mathf.PI*2f/2.7f);
        frameGlow.color=new Color(1f,.67f,.24f,intensity*(.18f+slow*.24f));
        float width=Mathf.Max(1f,host.rect.width),height=Mathf.Max(1f,host.rect.height);
        // progress loops every 2.9 s and moves the glint from 9 px in from the left to 9 px in
        // from the right. Alpha follows sin³, peaking at .72·intensity mid-run and fading to zero
        // at both ends.
        float progress=Mathf.Repeat(elapsed/2.9f,1f);
        glint.rectTransform.anchoredPosition=new Vector2(Mathf.Lerp(9f,width-9f,progress),-5.5f);
        glint.color=new Color(1f,.92f,.64f,intensity*Mathf.Pow(Mathf.Sin(progress*Mathf.PI),3f)*.72f);
        float boundsWidth=Mathf.Max(1f,ashBounds.rect.width),boundsHeight=Mathf.Max(1f,ashBounds.rect.height);
        for(int i=0;i<embers.Length;i++)
        {
            var ember=embers[i];if(ember.Image==null)continue;
            float cycle=Mathf.Repeat(elapsed/ember.Life+ember.Phase,1f);
            // Odd embers show only while selected or hovered, and even ones always show. Alpha
            // peaks at Scale·intensity halfway through the cycle.
            float appear=selected || hovered||i%2==0?Mathf.Sin(cycle*Mathf.PI)*ember.Scale*intensity:0f;
            ember.Image.color=new Color(1f,.72f,.35f,appear);
            // Each ember rises from 3 px below the mask to its top over one cycle while swaying
            // ±Drift around X times the width.
            ember.Rect.anchoredPosition=new Vector2(
                boundsWidth*ember.X+ember.Drift*Mathf.Sin(cycle*Mathf.PI*2f),
                boundsHeight*cycle-3f
            );
            // Even embers turn at +19°/s and odd ones at -17°/s, with 23° per index so they never
            // line up.
            ember.Rect.localRotation=Quaternion.Euler(0f,0f,elapsed*(i%2==0?19f:-17f)+i*23f);
        }
    }
}

internal sealed class LegendaryHeaderFx:MonoBehaviour
{
    struct Ember{public Image Image;public RectTransform Rect;public float X,Y,Drift,Rise,Life,Phase,Alpha;}
    readonly Ember[] embers=new Ember[12];
    readonly Image[] glints=new Image[3];
    readonly Image[] corners=new Image[2];
    readonly Image[] cornerLights=new Image[2];
    Image crownGlow;TextMeshProUGUI title;Material titleMaterial;Color gold;
    float elapsed;bool ready;

    /// <summary>
    /// Places a child anchored top-left, top px down and width×height in size, at sibling index 1,
    /// then builds all parts into it.
    /// </summary>
    public static void Attach(Transform parent,float width,float font,float top,float height,
        TextMeshProUGUI title,Image crown,Image glow,Color gold,Image left,Image right)
    {
        if(parent==null || title==null)return;
        var go=UiKit.Go("LegendaryHeaderFx",parent);
        UiKit.Rect(go,new Vector2(0f,1f),new Vector2(0f,-top),new Vector2(width,height),new Vector2(0f,1f));
        go.transform.SetSiblingIndex(1);
        var fx=go.AddComponent<LegendaryHeaderFx>();fx.Build(width,font,top,height,title,crown,glow,gold,left,right);
    }
    void Build(float width,float font,float top,float height,TextMeshProUGUI text,
        Image crown,Image glow,Color nameColor,Image left,Image right)
    {
        title=text;crownGlow=glow;gold=nameColor;corners[0]=left;corners[1]=right;
        // Анимируется текст в LateUpdate: атлас остаётся нетронутым, а оригинальное свечение шрифта цело.
        if(title.fontSharedMaterial!=null)
        {
            // The copy keeps the underlay and glow settings, and the per-frame underlay colour,
            // off every other text sharing the original material.
            titleMaterial=new Material(title.fontSharedMaterial);
            // Each effect is switched on only if the shader exposes its property; otherwise the
            // copy stays like the original.
            if(titleMaterial.HasProperty("_UnderlayColor")){
                titleMaterial.EnableKeyword("UNDERLAY_ON");
                titleMaterial.SetColor("_UnderlayColor",new Color(1f,.56f,.14f,.55f));
                titleMaterial.SetFloat("_UnderlayOffsetX",0f);titleMaterial.SetFloat("_UnderlayOffsetY",0f);
                titleMaterial.SetFloat("_UnderlayDilate",.2f);titleMaterial.SetFloat("_UnderlaySoftness",.65f);
            }
            if(titleMaterial.HasProperty("_GlowColor")){
                titleMaterial.EnableKeyword("GLOW_ON");
                titleMaterial.SetColor("_GlowColor",new Color(1f,.55f,.12f,.45f));
                if(titleMaterial.HasProperty("_GlowOuter"))titleMaterial.SetFloat("_GlowOuter",.22f);
                if(titleMaterial.HasProperty("_GlowPower"))titleMaterial.SetFloat("_GlowPower",.6f);
            }
            // extraPadding with UpdateMeshPadding enlarges the glyph quads so the underlay and
            // glow are not cut off at the glyph edges.
            title.extraPadding=true;title.fontSharedMaterial=titleMaterial;title.UpdateMeshPadding();
        }
        for(int i=0;i<corners.Length;i++)
        {
            if(corners[i]==null)continue;
            var rect=corners[i].rectTransform;Vector2 size=rect.sizeDelta;
            // Turns the rune's top-left position into its centre, shifted by top because this
            // object starts top px lower: position (10,-40), size 20×20, top 30 gives (20,-20).
            Vector2 center=rect.anchoredPosition+new Vector2(size.x*.5f,-size.y*.5f+top);
            var sprite=UiKit.RarityShapeGlow(corners[i].sprite);
            if(sprite==null)continue;
            cornerLights[i]=UiKit.Image(transform,"CornerRuneGlow",sprite,new Color(1f,.62f,.16f,.4f));
            // Свечение занимает область самой руны и заметно выходит за медный край подсказки.
            float overReach=sprite.rect.width/Mathf.Max(1f,corners[i].sprite.rect.width);
            // The ratio of glow sprite to rune sprite size scales the light: a 64 px glow over a
            // 32 px rune makes the light twice the rune's width.
            float overReachY=sprite.rect.height/Mathf.Max(1f,corners[i].sprite.rect.height);
            UiKit.Rect(cornerLights[i].gameObject,new Vector2(0f,1f),center,new Vector2(size.x*overReach,size.y*overReachY));
        }
        var sparkle=UiKit.TooltipSoftGlow;float gap=font*.73f;
        // With a crown, gap becomes -y - top + half its height: y=-50, top=30, height 24 gives 32.
        if(crown!=null)gap=-crown.rectTransform.anchoredPosition.y-top+crown.rectTransform.sizeDelta.y*.5f;
        for(int i=0;i<glints.Length;i++)
        {
            // Without the sprite no glints exist, and Alpha ignores the null entries.
            if(sparkle==null)break;
            // The middle glint is 1.55·font and the side ones .72·font, each capped at
            // 2·(gap+.3·font-1). With font 20 and gap 32 the middle one is 31 px, and they sit at
            // the centre and ±14 px.
            float size=Mathf.Min(font*(i==1?1.55f:.72f),Mathf.Max(1f,gap+font*.3f-1f)*2f);
            glints[i]=UiKit.Image(transform,"CrownLight",sparkle,new Color(1f,.83f,.42f,0f));
            UiKit.Rect(glints[i].gameObject,new Vector2(0f,1f),new Vector2(width*.5f+(i-1)*font*.7f,-gap),new Vector2(size,size));
        }
        var speck=UiKit.Rarity("ember-speck");var streak=UiKit.Rarity("ember-streak");
        var bounds=UiKit.Go("AshBounds",transform);
        UiKit.Rect(bounds,new Vector2(0f,1f),Vector2.zero,new Vector2(width,height),new Vector2(0f,1f));
        bounds.AddComponent<RectMask2D>();
        for(int i=0;i<embers.Length;i++)
        {
            var sprite=i%4==0?streak:speck;
            // A missing sprite leaves the entry empty; LateUpdate skips embers without an Image.
            if(sprite==null)continue;
            var image=UiKit.Image(bounds.transform,"HeaderEmber",sprite,Color.clear);
            float size=font*(i%4==0?.56f:.34f);
            var rect=UiKit.Rect(image.gameObject,new Vector2(0f,1f),Vector2.zero,new Vector2(size,size));
            // i/2 pairs the embers: evens start at 7% of the width, odds at 73%, stepping 4% per
            // pair. For i=5: life 7.6, phase≈.83, x=.81·width, y=.84·height.
            float life=6.4f+i/2%3*.6f;
            float phase=i/2/6f+i%2*.5f;
            float x=width*(i%2==0?.07f+i/2*.04f:.73f+i/2*.04f);
            float y=height*(.7f+i%3*.07f);
            embers[i]=new Ember{Image=image,Rect=rect,X=x,Y=y,
                Rise=height*.58f,Drift=font*(i%2==0?.8f:-.8f),
                Phase=phase,Life=life,Alpha=i%4==0?.50f:.65f};
        }
    }

    static void Alpha(Graphic graphic,float value)
    {
        if(graphic==null)return;
        // Changes only alpha, so the RGB set at creation is kept.
        var color=graphic.color;color.a=value;graphic.color=color;
    }
    void LateUpdate()
    {
        // Scaled deltaTime means this header freezes when the time scale is zero, unlike the slot
        // effect.
        elapsed+=Time.deltaTime;
        // pulse has a 3.2 s period, taking the crown glow from .17 to .34 alpha.
        float pulse=.5f+.5f*Mathf.Sin(elapsed*Mathf.PI*2f/3.2f);
        Alpha(crownGlow,.17f+pulse*.17f);
        for(int i=0;i<corners.Length;i++)
        {
            // The second corner lags by .24 rad. Its light goes .22–.62 alpha and the rune is
            // tinted from bronze towards white.
            float cornerPulse=.5f+.5f*Mathf.Sin(elapsed*Mathf.PI*2f/3.2f-i*.24f);
            Alpha(cornerLights[i],.22f+cornerPulse*.40f);
            if(corners[i]!=null)corners[i].color=Color.Lerp(new Color(.8f,.66f,.4f,1f),Color.white,cornerPulse);
        }
        if(titleMaterial!=null && titleMaterial.HasProperty("_UnderlayColor"))
        {
            titleMaterial.SetColor("_UnderlayColor",new Color(1f,.56f,.14f,.42f+pulse*.23f));
        }
        for(int i=0;i<glints.Length;i++)
        {
            // Each glint flashes for .85 s out of every 4.8 s, staggered by .19 s, peaking at .45
            // alpha.
            float cycle=Mathf.Repeat(elapsed-i*.19f,4.8f);
            Alpha(glints[i],cycle<.85f?Mathf.Sin(cycle/.85f*Mathf.PI)*.45f:0f);
        }
        for(int i=0;i<embers.Length;i++)
        {
            var ember=embers[i];if(ember.Image==null)continue;
            float cycle=Mathf.Repeat(elapsed/ember.Life+ember.Phase,1f);
            // Embers are visible only in the first half of their cycle, brightest at .25. By .5
            // they have risen Rise (.58 of the height) and vanish until the cycle restarts.
            float alpha=cycle<.5f?Mathf.Sin(cycle*Mathf.PI*2f)*ember.Alpha:0f;
            ember.Image.color=new Color(1f,.88f,.66f,alpha);
            ember.Rect.anchoredPosition=new Vector2(ember.X+ember.Drift*cycle,-(ember.Y-ember.Rise*cycle*2f));
            ember.Rect.localRotation=Quaternion.Euler(0f,0f,Mathf.Sin(elapsed*.5f+i)*12f);
        }
        AnimateTitle(pulse);
    }

    void AnimateTitle(float pulse)
    {
        if(title==null)return;
        // The mesh is rebuilt only at first or after text changes; on other frames only vertex
        // colours are rewritten.
        if(!ready||title.havePropertiesChanged){title.ForceMeshUpdate();ready=true;}
        var info=title.textInfo;
        if(info.characterCount==0)return;
        float left=title.textBounds.min.x;
        float span=Mathf.Max(1f,title.textBounds.size.x);
        float cycle=Mathf.Repeat(elapsed,4.6f);
        // Within each 4.6 s cycle the sweep crosses from -.2 to 1.2 of the text width in 1.8 s. A
        // vertex at .5 when travel is .5 gets glint .95, and one at .575 gets (1-.5)²·.95≈.24.
        float travel=Mathf.Lerp(-.2f,1.2f,Mathf.Clamp01(cycle/1.8f));
        var amber=new Color(.92f,.59f,.24f,1f);
        var bright=new Color(1f,.99f,.9f,1f);
        for(int c=0;c<info.characterCount;c++)
        {
            var character=info.characterInfo[c];
            if(!character.isVisible)continue;
            var mesh=info.meshInfo[character.materialReferenceIndex];
            for(int v=0;v<4;v++)
            {
                int i=character.vertexIndex+v;
                float spread=Mathf.Abs((mesh.vertices[i].x-left)/span-travel)/.15f;
                float glint=cycle<1.8f?Mathf.Pow(Mathf.Max(0f,1f-spread),2f)*.95f:0f;
                // TMP quads run bottom-left, top-left, top-right, bottom-right, so vertices 0 and
                // 3 shade the glyph bottom towards amber for a vertical gradient.
                Color baseColor=v==0||v==3?Color.Lerp(amber,gold,.58f):gold;
                var color=Color.Lerp(baseColor,bright,glint+pulse*.035f);
                mesh.colors32[i]=color;
            }
        }
        // Only the Color32 stream is pushed, so the geometry is left as it is.
        title.UpdateVertexData(TMP_VertexDataUpdateFlags.Colors32);
    }
    void OnDestroy()
    {
        // Only the copy made in Build is destroyed; the shared original material is left alone.
        if(titleMaterial!=null)Destroy(titleMaterial);
    }
}
