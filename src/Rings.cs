using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PassiveTree {
  public static class Rings {
    /// <summary>
    /// Resistance is given as a percent and stored as a fraction: 15 becomes 0.15, in the stat and
    /// form that Normalize returns.
    /// </summary>
    static Mod Resist(Subject s, int v) { var (st,f)=Attrs.Normalize(Stat.ResistancePct,Form.Flat); return new Mod(st,v*0.01f){Form=f,Overs=new[]{s}}; }

    /// <summary>
    /// Attack damage is flat, so v is not scaled, unlike the percentage implicits.
    /// </summary>
    public static readonly Implicits.Def AttackDamage  = new Implicits.Def{Id="ring-attack-damage", Text="+{0} damage with attacks", Grants=v=>new Mod(Stat.DamagePct,v){Form=Form.Flat,Overs=new[]{Subject.Attack}}};
    public static readonly Implicits.Def FireResist    = new Implicits.Def{Id="ring-fire-resist",    Text="+{0}% fire resistance",  Grants=v=>Resist(Subject.Fire,v)};
    public static readonly Implicits.Def FrostResist   = new Implicits.Def{Id="ring-frost-resist",   Text="+{0}% frost resistance", Grants=v=>Resist(Subject.Frost,v)};
    public static readonly Implicits.Def LightningResist=new Implicits.Def{Id="ring-lightning-resist",Text="+{0}% lightning resistance",Grants=v=>Resist(Subject.Lightning,v)};
    public static readonly Implicits.Def PoisonResist  = new Implicits.Def{Id="ring-poison-resist",  Text="+{0}% poison resistance",Grants=v=>Resist(Subject.Poison,v)};
    public static readonly Implicits.Def SpiritResist  = new Implicits.Def{Id="ring-spirit-resist",  Text="+{0}% spirit resistance",Grants=v=>Resist(Subject.Spirit,v)};
    public static readonly Implicits.Def MinionDamage  = new Implicits.Def{Id="ring-minion-damage",  Text="{0}% increased minion damage", Grants=v=>new Mod(Stat.DamagePct,v*0.01f){Form=Form.Inc,Overs=new[]{Subject.Minion}}};

    public const string GraveCallRing="PT_Ring_GraveCall";
    public static bool IsSummonRing(ItemDrop.ItemData item) { return item?.m_dropPrefab != null && item.m_dropPrefab.name==GraveCallRing; }

    /// <summary>Seven rings, each bound to a biome (the physical ring drops everywhere). Prefabs clone the belt template with their own icons, names and types; LootBases hands them to the drop roll.</summary>
    public static readonly Kind[] All = {
      new Kind{Id="PT_Ring_Physical", AffixProfile="ring.physical", ModelName="ringtitan", Biome=Heightmap.Biome.Meadows, Everywhere=true, Level=1,
        Implicit=AttackDamage, Min=1, Max=5,
        Name="Ring of the Stone Grip", Flavor="Stone yields to water, but not to a blow."},
      new Kind{Id="PT_Ring_Lightning", AffixProfile="ring.lightning", ModelName="ringzigzag", Biome=Heightmap.Biome.BlackForest, Level=19,
        Implicit=LightningResist, Min=10, Max=15,
        Name="Ring of the Silent Storm", Flavor="Thunder roars. The ring stays silent."},
      new Kind{Id="PT_Ring_Poison", AffixProfile="ring.poison",    ModelName="ringemerald",Biome=Heightmap.Biome.Swamp,    Level=43,
        Implicit=PoisonResist, Min=10, Max=15,
        Name="Ring of the Bog Ward", Flavor="Bog venom spares the one who bears its seal."},
      new Kind{Id="PT_Ring_Frost", AffixProfile="ring.frost",     ModelName="ringfrostgem",Biome=Heightmap.Biome.Mountain,Level=77,
        Implicit=FrostResist, Min=10, Max=15,
        Name="Ring of the Winter Pass", Flavor="It keeps the warmth of the last hearth beyond the pass."},
      new Kind{Id="PT_Ring_Fire", AffixProfile="ring.fire",                              Biome=Heightmap.Biome.Plains,  Level=97,
        Implicit=FireResist, Min=10, Max=15,
        Name="Ring of the Smouldering Coal", Flavor="The coal went out long ago, and heat no longer rules you."},
      new Kind{Id="PT_Ring_Spirit", AffixProfile="ring.spirit",    ModelName="ringamethyst",Biome=Heightmap.Biome.Mistlands,Level=130,
        Implicit=SpiritResist, Min=10, Max=15,
        Name="Ring of the Silent Ancestors", Flavor="The dead know the sign and pass you by."},
      new Kind{Id=GraveCallRing,       ModelName="ringskull",  Biome=Heightmap.Biome.BlackForest, Level=19,
        Implicit=MinionDamage, Min=10, Max=15,
        Name="Grave Call Ring", Flavor="The bone remembers the voice it obeyed in life."},
    };

    static readonly Dictionary<string, Kind> byId = new Dictionary<string, Kind>(System.StringComparer.Ordinal);
    const string Template="BeltStrength";
    const float GroundSize=0.16f;
    static readonly System.Reflection.MethodInfo copy=typeof(object).GetMethod("MemberwiseClone",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance);
    static Transform shelf;
    static readonly Dictionary<string,GameObject> made=new Dictionary<string,GameObject>(System.StringComparer.Ordinal);
    /// <summary>
    /// Ring implicits are registered once, the first time this class is touched; later calls to
    /// AddUnique register no implicit.
    /// </summary>
    static Rings() { foreach (var k in All) { byId[k.Id]=k; Implicits.Register(k.Id,k.Implicit,k.Min,k.Max); } }
    /// <summary>Loads this file's statics so the def tables exist before ObjectDB.Awake.</summary>
    public static void Touch() { }
    // registers a ring under its own id, borrowing model, biome and level from a base ring
    public static void AddUnique(string id, string donor) {
      if (byId.ContainsKey(id)) return; Kind b=Find(donor); if (b==null) return;
      // A ring added here has no implicit and no flavour, and its name is the raw id. An id that
      // already exists or a donor that is unknown is ignored.
      byId[id]=new Kind{Id=id, Name=id, ModelName=b.ModelName, Biome=b.Biome, Level=b.Level, Implicit=null}; }
    public static Kind Find(string id) { return id!=null && byId.TryGetValue(id,out var k) ? k : null; }
    public static bool Is(ItemDrop.ItemData item) { return item?.m_dropPrefab != null && byId.ContainsKey(item.m_dropPrefab.name); }
    /// <summary>Every ring that can fall in this biome, as loot bases for the
    /// drop roll.</summary>
    public static IEnumerable<GameObject> LootBases(string biome) {
      var db=ObjectDB.instance; if (db==null || string.IsNullOrEmpty(biome)) yield break;
      // Biomes are matched by enum name, so the caller must pass the exact Heightmap.Biome
      // spelling. A ring without a built prefab is skipped.
      foreach (var k in All) if (k.Everywhere || k.Biome.ToString()==biome) { var p=db.GetItemPrefab(k.Id); if (p!=null) yield return p; } }
    /// <summary>Whether this ring can fall in any biome.</summary>
    public static bool DropsEverywhere(string id) { return Find(id)?.Everywhere == true; }

    // ---------------------------------------------------------------- registration

    static void Ensure(ObjectDB db, ZNetScene scene) {
      try {
        var template=db?.GetItemPrefab(Template) ?? scene?.GetPrefab(Template);
        // Returning here without throwing lets the later ObjectDB or ZNetScene Awake retry.
        if (template==null) return;                                // ObjectDB not loaded yet - a later scene/db Awake retries
        foreach (var k in All) {
          // A ring is built once and reused; only a destroyed entry is rebuilt. Every Ensure call
          // still hands each prefab to Content.Item.
          if (!made.TryGetValue(k.Id,out var p) || p==null) made[k.Id]=p=Make(template,k);
          Content.Item(p); } }
      catch (System.Exception e) { Plugin.Log?.LogError("Ring registration: "+e); } }

    static GameObject Make(GameObject source, Kind k) {
      // The templates sit under an inactive root that survives scene loads, so the copies never
      // wake up as live items.
      if (shelf==null) { var root=new GameObject("PT_Ring_Templates"); root.SetActive(false); Object.DontDestroyOnLoad(root); shelf=root.transform; }
      var g=Object.Instantiate(source,shelf); g.name=k.Id;
      // The belt's attach_skin child is removed so that it does not ride onto the ring.
      var att=g.transform.Find("attach_skin"); if (att!=null) Object.DestroyImmediate(att.gameObject);
      var drop=g.GetComponent<ItemDrop>();
      // The item data and its shared data are cloned so that renaming and retyping this ring never
      // writes into the template belt.
      drop.m_itemData=drop.m_itemData.Clone();
      // MemberwiseClone is shallow: the arrays and references in shared data are still those of
      // the belt until reassigned below.
      drop.m_itemData.m_shared=(ItemDrop.ItemData.SharedData)copy.Invoke(drop.m_itemData.m_shared,null);
      drop.m_itemData.m_dropPrefab=g;                   // our copy is the prefab the item spawns from
      var s=drop.m_itemData.m_shared;
      s.m_name=L.Id("item."+k.Id+".name",k.Name);
      s.m_description=L.Id("item."+k.Id+".flavor",k.Flavor);
      s.m_itemType=ItemDrop.ItemData.ItemType.Utility;
      s.m_maxStackSize=1; s.m_maxQuality=1; s.m_weight=0.1f;
      s.m_equipStatusEffect=null; s.m_setStatusEffect=null; s.m_setName=""; s.m_setSize=0;
      s.m_teleportable=true; s.m_subtitle="";
      var icon=UI.UiKit.LoadSprite("PassiveTree.item."+k.Id+".png",100f);
      if (icon!=null) s.m_icons=new[] { icon };
      // an assigned model that failed to seat falls back to the plain ring model
      var which=k.ModelName;
      var fit=ModelSwap.Dress(g,which,0f,"ring "+k.Id);
      // When the assigned model fails to seat, the plain "ring" model is tried once; if that fails
      // too, the prefab keeps the belt's look and no rig is built.
      if (!fit.Ok && which!=Model) { which=Model; fit=ModelSwap.Dress(g,which,0f,"ring "+k.Id); }
      if (fit.Ok) {
        // on the ground every model is scaled to the same fixed length
        var model=fit.Attach.Find("PT_Model_"+which);
        // The model is scaled so that its measured length equals GroundSize. For example, length
        // 0.32 gives a scale factor of 0.5.
        if (model!=null && fit.Length>1e-4f) model.localScale*=GroundSize/fit.Length;
        var mf=model!=null?model.GetComponent<MeshFilter>():null;
        if (mf!=null) {
          // bounds measured IN item space - model children can carry extra scale
          var t=g.transform; var lb=mf.sharedMesh.bounds;
          // The 8 corners of the mesh bounds are taken into the item's space, so that any scale on
          // the model children is counted.
          var mn=Vector3.one*float.MaxValue; var mx=Vector3.one*float.MinValue;
          for (int c=0;c<8;c++) {
            var p=lb.center+Vector3.Scale(lb.extents,new Vector3((c&1)==0?-1:1,(c&2)==0?-1:1,(c&4)==0?-1:1));
            var w=t.InverseTransformPoint(model.TransformPoint(p));
            mn=Vector3.Min(mn,w); mx=Vector3.Max(mx,w); }
          // strip every collider but a box on the item root, then fit that box to the model
          foreach (var c in g.GetComponentsInChildren<Collider>(true))
            if (c.gameObject!=g || !(c is BoxCollider)) Object.DestroyImmediate(c);
          var box=g.GetComponent<BoxCollider>() ?? g.AddComponent<BoxCollider>();
          // Each side is at least 0.02 so that a flat model still gets a box it cannot fall
          // through.
          box.center=(mn+mx)*0.5f; box.size=Vector3.Max(mx-mn,Vector3.one*0.02f);
          var rb=g.GetComponent<Rigidbody>();
          if (rb!=null) { rb.interpolation=RigidbodyInterpolation.Interpolate; rb.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic; } }
        BuildSkin(g, which, model!=null?model.GetComponent<MeshRenderer>()?.sharedMaterial:null); }
      return g;
    }

    // -------------------------------------------------------------- ground rig

    public const string SkinChild="PT_ring_skin";
    static readonly HashSet<string> skinBad=new HashSet<string>(System.StringComparer.Ordinal);
    internal static string LastSkinCheck="";
    public const string Model="ring";

    /// <summary>Bundled, optional model_rig bodies: the ring authored as skinned
    /// meshes, one per finger, each with the bone names it binds to. Missing
    /// bundle = no rig = the socket path only. It rides as an inactive child of
    /// the prefab, so copies of the item carry it.</summary>
    static void BuildSkin(GameObject item, string modelName, Material baseMat) {
      var bundle=Bundles.Loaded;
      var rig=modelName+"_rig";
      var dir="assets/pt/models/"+rig+"/";
      var bones=bundle?.LoadAsset<TextAsset>(dir+rig+"_bones.txt");
      if (bones==null) return;
      var wrap=new GameObject(SkinChild); wrap.SetActive(false); wrap.transform.SetParent(item.transform,false);
      // the band keeps the ring's own material on every sub-mesh; the stone
      // (sub-mesh 1) takes its own copy of it
      var band=baseMat;
      var stone=baseMat!=null ? new Material(baseMat){ name=baseMat.name+"_stone" } : null;
      int made=0;
      foreach (var line in bones.text.Split('\n')) {
        var f=line.Trim().Split('|');
        // Each line reads finger|mesh|rootBone|bone,bone,... Shorter lines and lines without a
        // finger name are skipped.
        if (f.Length<4 || f[0].Length==0) continue;
        var mesh=bundle.LoadAsset<Mesh>(dir+f[1]);
        if (mesh==null) continue;
        var go=new GameObject(f[0]); go.transform.SetParent(wrap.transform,false);
        var smr=go.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh=mesh;
        var mats=new Material[Mathf.Max(1,mesh.subMeshCount)];
        // Sub-mesh 1 is the stone. Every other sub-mesh gets the band material, and a mesh with no
        // sub-meshes still gets one slot.
        for (int i=0;i<mats.Length;i++) mats[i]=i==1 ? stone : band;
        smr.sharedMaterials=mats;
        smr.shadowCastingMode=ShadowCastingMode.Off;      // rides every hand, every frame - cast only what matters
        var rb=go.AddComponent<RigBones>();
        rb.Root=f[2]; rb.Bones=f[3].Split(',');
        made++; }
      Plugin.Log?.LogInfo($"[Кольца] {item.name}: риг {rig}, пальцев {made}");
    }

    /// <summary>A copy of the ring's skinned mesh for this finger, placed beside
    /// the body model and bound to the hand's bones by NAME (else found under the
    /// character). A missing bone or a ring that doesn't land on its finger marks
    /// the pair bad, and the socket path is used instead.</summary>
    static GameObject WearSkin(VisEquipment vis, GameObject prefab, string finger) {
      var src=prefab!=null ? prefab.transform.Find(SkinChild+"/"+finger) : null;
      var body=vis.m_bodyModel;
      if (src==null || body==null || body.bones==null || body.transform.parent==null) return null;
      var key=prefab.name+"/"+finger;
      // A pair that failed once is never retried, so the socket ring is used from then on without
      // repeating the bone search.
      if (skinBad.Contains(key)) return null;
      var byName=new Dictionary<string,Transform>(System.StringComparer.Ordinal);
      // The first bone with a given name wins; later duplicates are ignored.
      foreach (var t in body.bones) if (t!=null && !byName.ContainsKey(t.name)) byName[t.name]=t;
      var rb=src.GetComponent<RigBones>();
      var bones=new Transform[rb.Bones.Length];
      for (int i=0;i<bones.Length;i++) {
        if (!byName.TryGetValue(rb.Bones[i],out bones[i])) bones[i]=Utils.FindChild(vis.transform,rb.Bones[i]);
        if (bones[i]==null) { skinBad.Add(key); Plugin.Log?.LogWarning($"[Кольца] {key}: нет кости {rb.Bones[i]} - кольцо садится по-старому"); return null; } }
      // The copy is placed at the body's position and its parent's rotation, then parented beside
      // the body model, so the skin has the same frame the body was bound in.
      var ringGo=Object.Instantiate(src.gameObject,body.transform.position,body.transform.parent.rotation,body.transform.parent);
      ringGo.name="PT_WornRingSkin_"+finger; ringGo.SetActive(true);
      var smr=ringGo.GetComponent<SkinnedMeshRenderer>();
      smr.bones=bones;
      smr.rootBone=byName.TryGetValue(rb.Root??"",out var rt)?rt:body.rootBone;
      // The skinned bounds would otherwise be culled using the rest pose and could vanish while
      // the hand moves.
      smr.updateWhenOffscreen=true;
      ringGo.layer=vis.gameObject.layer;
      // A failed landing check also marks the pair bad and destroys the copy, so the socket ring
      // takes over.
      if (!Lands(smr,Utils.FindChild(vis.transform,finger))) { skinBad.Add(key); Object.Destroy(ringGo); Plugin.Log?.LogWarning($"[Кольца] {key}: кольцо с рига не легло на палец - садится по-старому"); return null; }
      return ringGo;
    }

    /// <summary>Does the baked ring land on THIS finger? The baked bounds must sit
    /// within twice the phalanx length of the phalanx middle and measure between
    /// 0.2 and 6 phalanxes; otherwise the socket path seats the ring.</summary>
    static bool Lands(SkinnedMeshRenderer smr, Transform bone) {
      // With no joint to measure against there is no test, so the skinned ring is kept.
      if (bone==null || bone.childCount==0) return true;
      var next=NextJoint(bone);
      if (next==null) return true;
      try {
        // BakeMesh with scale gives vertices in the renderer's local space, which is why the
        // centre is rotated and offset by the transform but not scaled.
        var baked=new Mesh(); smr.BakeMesh(baked,true); var bounds=baked.bounds; Object.Destroy(baked);
        var t=smr.transform;
        var center=t.position+t.rotation*bounds.center;
        float phalanx=(next.position-bone.position).magnitude;
        float size=bounds.size.magnitude;
        var mid=(bone.position+next.position)*0.5f;
        // A ring counts as landed when its centre lies within 2 phalanxes of the phalanx middle
        // and its extent is between 0.2 and 6 phalanxes. For a 0.04 phalanx, the size must fall
        // between 0.008 and 0.24.
        bool ok=(center-mid).magnitude<phalanx*2f && size>phalanx*0.2f && size<phalanx*6f;
        LastSkinCheck=$"{bone.name}: off {(center-mid).magnitude/Mathf.Max(1e-6f,phalanx):0.00} phalanx, size {size/Mathf.Max(1e-6f,phalanx):0.00} phalanx";
        return ok;
      } catch (System.Exception e) { LastSkinCheck=bone.name+": "+e.Message; return true; }
    }

    // ------------------------------------------------------------ wear & render

    internal sealed class RigBones:MonoBehaviour { public string Root; public string[] Bones; }
    const string ZdoKey="pt.rings";
    // left hand first: ring and middle fingers of each hand, then the index fingers
    static readonly string[] Fingers={ "LeftHandRing1","LeftHandMiddle1","RightHandRing1","RightHandMiddle1","RightHandIndex1","LeftHandIndex1" };
    /// <summary>
    /// Seats outside 0..5 are clamped to the nearest finger rather than throwing.
    /// </summary>
    public static string FingerOfSeat(int seat) { return Fingers[Mathf.Clamp(seat,0,Fingers.Length-1)]; }
    public static string HandOfSeat(int seat) { return Fingers[Mathf.Clamp(seat,0,Fingers.Length-1)].StartsWith("Left") ? "LeftHand" : "RightHand"; }
    /// <summary>Where a ring sits on a finger, in proximal-phalanx units: <c>Along</c>
    /// the fraction of the way from the hand joint, <c>Width</c> the loop's diameter
    /// across that phalanx, <c>Roll</c> the spin around it, <c>Back</c>/<c>Side</c>
    /// offsets across it. Overridden per MODEL and per finger below.</summary>
    internal readonly struct Seat {
      public readonly float Along, Width, Roll, Back, Side;
      public Seat(float along,float width,float roll,float back,float side) {Along=along;Width=width;Roll=roll;Back=back;Side=side;}
    }
    internal static float Along=0.25f, Width=1.35f, Roll=0f;
    /// <summary>Measured per-(model, finger) seats.</summary>
    internal static readonly Dictionary<string,Dictionary<string,Seat>> Seats=new Dictionary<string,Dictionary<string,Seat>> {
      ["ringemerald"]=new Dictionary<string,Seat> {
        ["LeftHandIndex1"]=new Seat(0.519f,1.013f,-16.7f,-0.007f,0.017f), ["LeftHandMiddle1"]=new Seat(0.478f,1.009f,-6.4f,0.032f,0.028f), ["LeftHandRing1"]=new Seat(0.427f,1.061f,1.5f,0.037f,0.009f),
        ["RightHandIndex1"]=new Seat(0.519f,1.013f,16.7f,-0.007f,-0.017f), ["RightHandMiddle1"]=new Seat(0.478f,1.009f,6.4f,0.032f,-0.028f), ["RightHandRing1"]=new Seat(0.427f,1.061f,-1.5f,0.037f,-0.009f) },
      ["ringtitan"]=new Dictionary<string,Seat> {
        ["LeftHandIndex1"]=new Seat(0.482f,0.953f,-11.5f,0.020f,-0.003f), ["LeftHandMiddle1"]=new Seat(0.444f,0.944f,-1.4f,0.064f,0.015f), ["LeftHandRing1"]=new Seat(0.391f,0.996f,5.8f,0.089f,0.009f),
        ["RightHandIndex1"]=new Seat(0.482f,0.953f,11.5f,0.020f,0.003f), ["RightHandMiddle1"]=new Seat(0.444f,0.944f,1.4f,0.064f,-0.015f), ["RightHandRing1"]=new Seat(0.391f,0.996f,-5.8f,0.089f,-0.009f) },
      ["ringzigzag"]=new Dictionary<string,Seat> {
        ["LeftHandIndex1"]=new Seat(0.503f,0.979f,-21.9f,0.014f,-0.010f), ["LeftHandMiddle1"]=new Seat(0.465f,0.978f,-11.9f,0.058f,0.008f), ["LeftHandRing1"]=new Seat(0.413f,1.056f,-4.3f,0.075f,-0.005f),
        ["RightHandIndex1"]=new Seat(0.503f,0.979f,21.9f,0.014f,0.010f), ["RightHandMiddle1"]=new Seat(0.465f,0.978f,11.9f,0.058f,-0.008f), ["RightHandRing1"]=new Seat(0.413f,1.056f,4.3f,0.075f,0.005f) },
      ["ringfrostgem"]=new Dictionary<string,Seat> {
        ["LeftHandIndex1"]=new Seat(0.596f,0.997f,-0.8f,-0.037f,-0.002f), ["LeftHandMiddle1"]=new Seat(0.553f,0.996f,9.0f,-0.002f,0.009f), ["LeftHandRing1"]=new Seat(0.507f,1.062f,16.4f,0.015f,-0.009f),
        ["RightHandIndex1"]=new Seat(0.596f,0.997f,0.8f,-0.037f,0.002f), ["RightHandMiddle1"]=new Seat(0.553f,0.996f,-9.0f,-0.002f,-0.009f), ["RightHandRing1"]=new Seat(0.507f,1.062f,-16.4f,0.015f,0.009f) },
      ["ringamethyst"]=new Dictionary<string,Seat> {
        ["LeftHandIndex1"]=new Seat(0.556f,0.954f,-22.9f,0.004f,0.001f), ["LeftHandMiddle1"]=new Seat(0.516f,0.953f,-12.8f,0.042f,0.018f), ["LeftHandRing1"]=new Seat(0.467f,1.032f,-5.5f,0.046f,0.008f),
        ["RightHandIndex1"]=new Seat(0.556f,0.954f,22.9f,0.004f,-0.001f), ["RightHandMiddle1"]=new Seat(0.516f,0.953f,12.8f,0.042f,-0.018f), ["RightHandRing1"]=new Seat(0.467f,1.032f,5.5f,0.046f,-0.008f) },
      [Model]=new Dictionary<string,Seat> {
        ["LeftHandIndex1"]=new Seat(0.488f,1.035f,-4.7f,0.012f,0.002f), ["LeftHandMiddle1"]=new Seat(0.450f,1.025f,4.8f,0.058f,0.026f), ["LeftHandRing1"]=new Seat(0.396f,1.082f,13.2f,0.088f,0.009f),
        ["RightHandIndex1"]=new Seat(0.488f,1.035f,4.7f,0.012f,-0.002f), ["RightHandMiddle1"]=new Seat(0.450f,1.025f,-4.8f,0.058f,-0.026f), ["RightHandRing1"]=new Seat(0.396f,1.082f,-13.2f,0.088f,-0.009f) },
      ["ringskull"]=new Dictionary<string,Seat> {
        ["LeftHandIndex1"]=new Seat(0.488f,1.035f,-4.7f,0.012f,0.002f), ["LeftHandMiddle1"]=new Seat(0.450f,1.025f,4.8f,0.058f,0.026f), ["LeftHandRing1"]=new Seat(0.396f,1.082f,13.2f,0.088f,0.009f),
        ["RightHandIndex1"]=new Seat(0.488f,1.035f,4.7f,0.012f,-0.002f), ["RightHandMiddle1"]=new Seat(0.450f,1.025f,-4.8f,0.058f,-0.026f), ["RightHandRing1"]=new Seat(0.396f,1.082f,-13.2f,0.088f,-0.009f) } };
    /// <summary>Multiplies every measured seat's loop width.</summary>
    internal static float SeatFit=0.9f;
    static float nextPublish;

    /// <summary>dev: when set, this exact signature is published instead of the
    /// worn rings.</summary>
    internal static string TestKey;
    public static string WornKey(Player p) {
      if (p==null) return "";
      var a=new List<string>();
      // Each worn ring is published as the stable hash of its prefab name, in slot order, capped
      // at the six fingers. The utility-slot ring comes last.
      foreach (var r in Gear.UtilitySlots.Rings(p)) if (r?.m_dropPrefab!=null && a.Count<Fingers.Length) a.Add(r.m_dropPrefab.name.GetStableHashCode().ToString());
      var u=p.m_utilityItem; if (u!=null && Is(u) && a.Count<Fingers.Length) a.Add(u.m_dropPrefab.name.GetStableHashCode().ToString());
      return string.Join(",",a.ToArray()); }

    [HarmonyPatch(typeof(Player),"Update")]
    static class Publish {
      static void Postfix(Player __instance) {
        if (__instance!=Player.m_localPlayer || Time.time<nextPublish) return;
        // The ZDO is checked at most twice a second, and written only when the signature changes.
        nextPublish=Time.time+0.5f;
        var view=__instance.m_nview;
        if (view==null || !view.IsValid() || !view.IsOwner()) return;
        var key=TestKey??WornKey(__instance);
        if (view.GetZDO().GetString(ZdoKey,"")==key) return;
        view.GetZDO().Set(ZdoKey,key);
        // The local refresh redraws our own rings right away instead of waiting for the next
        // equipment update.
        __instance.m_visEquipment?.UpdateEquipmentVisuals();
      }
    }
    sealed class Shown { public SkinnedMeshRenderer Body; public string Key=""; public readonly List<GameObject> Gos=new List<GameObject>(); }
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<VisEquipment,Shown> shown
      =new System.Runtime.CompilerServices.ConditionalWeakTable<VisEquipment,Shown>();

    /// <summary>Every equipment refresh shows the rings the character's ZDO
    /// publishes.</summary>
    [HarmonyPatch(typeof(VisEquipment),"UpdateEquipmentVisuals")]
    static class Vis_Update {
      static void Postfix(VisEquipment __instance) {
        var zdo=__instance.m_nview!=null && __instance.m_nview.IsValid()?__instance.m_nview.GetZDO():null;
        if (zdo==null) return;
        ShowOn(__instance,zdo.GetString(ZdoKey,"")); }
    }
    /// <summary>Ring rendering is cosmetic: a failure is only reported.</summary>
    public static void ShowOn(VisEquipment vis, string key) {
      if (vis==null) return;
      try {
        key=key??"";
        var s=shown.GetOrCreateValue(vis);
        // The rebuild is skipped only when the signature and body are unchanged and every shown
        // ring object still exists. A swapped body model forces a rebuild.
        if (s.Key==key && s.Body==vis.m_bodyModel &&
            (key.Length==0 || s.Gos.TrueForAll(g=>g!=null))) return;
        foreach (var g in s.Gos) if (g!=null) Object.Destroy(g);
        s.Gos.Clear();
        s.Key=key; s.Body=vis.m_bodyModel;
        if (key.Length==0) return;
        var builds=key.Split(',');
        // The i-th hash goes on the i-th finger; entries that do not parse are skipped and leave
        // that finger empty.
        for (int i=0;i<builds.Length && i<Fingers.Length;i++)
          if (int.TryParse(builds[i],out var h)) {
            var g=Wear(vis,h,Fingers[i]);
            if (g!=null) s.Gos.Add(g); }
      } catch (System.Exception e) { Guard.Report("rings on fingers",e); }
    }

    /// <summary>
    /// 9 is the length of "PT_Model_", so the result is the model name that follows the prefix.
    /// </summary>
    static string ModelOf(GameObject g) { return g!=null && g.name.StartsWith("PT_Model_",System.StringComparison.Ordinal)?g.name.Substring(9):null; }

    static GameObject Wear(VisEquipment vis, int hash, string finger) {
      // A skinned copy is preferred; the socket ring is built only when there is no rig or the rig
      // was marked bad.
      var prefab=ObjectDB.instance!=null?ObjectDB.instance.GetItemPrefab(hash):null;
      var skinned=WearSkin(vis,prefab,finger);
      if (skinned!=null) return skinned;
      var source=prefab!=null?System.Array.Find(prefab.GetComponentsInChildren<MeshFilter>(true),f=>f.gameObject.name.StartsWith("PT_Model_ring",System.StringComparison.Ordinal)):null;
      var bone=Utils.FindChild(vis.transform,finger);
      // A socket ring needs a finger bone that has a child joint, because that joint sets both the
      // length and the direction.
      if (source==null || source.sharedMesh==null || bone==null || bone.childCount==0) return null;
      var next=NextJoint(bone); if (next==null) return null;
      var ring=new GameObject("PT_WornRing");
      ring.AddComponent<WornModel>().Name=ModelOf(source.gameObject);
      ring.transform.SetParent(bone,false);
      ring.AddComponent<MeshFilter>().sharedMesh=source.sharedMesh;
      var mr=ring.AddComponent<MeshRenderer>(); mr.sharedMaterial=source.GetComponent<MeshRenderer>()?.sharedMaterial;
      mr.shadowCastingMode=ShadowCastingMode.Off;
      Place(ring.transform,bone,next,source.sharedMesh.bounds,source.sharedMesh,SeatOf(ModelOf(source.gameObject),finger));
      ring.layer=vis.gameObject.layer;
      return ring; }

    /// <summary>The first child of the bone that is not a worn ring - the joint
    /// a ring is placed against.</summary>
    static Transform NextJoint(Transform bone) {
      for (int i=0;i<bone.childCount;i++)
        if (!bone.GetChild(i).name.StartsWith("PT_WornRing")) return bone.GetChild(i);
      return null; }

    /// <summary>Re-seats the already worn socket rings on every finger under root;
    /// a skinned ring is bound to the hand and follows it on its own.</summary>
    internal static void Replace(Transform root) {
      foreach (var finger in Fingers) {
        var bone=Utils.FindChild(root,finger);
        if (bone==null) continue;
        var next=NextJoint(bone);
        if (next==null) continue;
        var worn=bone.Find("PT_WornRing");
        // Only the first PT_WornRing child of each finger is re-seated.
        if (worn!=null) { var m=worn.GetComponent<MeshFilter>().sharedMesh; Place(worn,bone,next,m.bounds,m,SeatOf(worn.GetComponent<WornModel>()?.Name,finger)); }
      }
    }
    /// <summary>The seat a MODEL wears a FINGER at: its measured seat, else the
    /// default one.</summary>
    internal static Seat SeatOf(string model,string finger) {
      // A measured seat has its width scaled by SeatFit; an unknown model or finger gets the
      // global default with no Back or Side offset.
      return model!=null && Seats.TryGetValue(model,out var fs) && fs.TryGetValue(finger,out var s) ? new Seat(s.Along,s.Width*SeatFit,s.Roll,s.Back,s.Side) : new Seat(Along,Width,Roll,0f,0f);
    }

    // ----------- per-model hole from GEOMETRY, never from a fixed exponent -----

    const float RefHole=0.341f;
    /// <summary>The hole of a ring mesh: per bearing around the centre, the
    /// vertex nearest to it is kept, and a circle is fitted through those. Too
    /// little boundary, or an unreadable mesh, falls back to the bounds formula.</summary>
    static readonly Dictionary<Mesh,Vector4> holes=new Dictionary<Mesh,Vector4>();
    /// <summary>
    /// Cached per mesh: the first call settles the hole, and later calls return the stored value
    /// even if passed different bounds. w is the radius; fallback is the wider of x/z size times
    /// RefHole, e.g. size 0.4 gives 0.4*0.341=0.136.
    /// </summary>
    internal static Vector4 Hole(Mesh m, Bounds b) {
      var fallback=new Vector4(b.center.x,b.center.y,b.center.z,Mathf.Max(b.size.x,b.size.z)*RefHole);
      if (m==null) return fallback;
      if (holes.TryGetValue(m,out var v)) return v;
      try {
        if (!m.isReadable) return holes[m]=fallback;
        var verts=m.vertices;
        // settle the rim iteratively from the seeded centre, then fit - a
        // wall thinner than its neighbours pulls a single-pass fit off-centre
        float cx=b.center.x, cz=b.center.z, r=fallback.w;
        const int sectors=36, rounds=6;
        var rim=new Vector2[sectors]; var seen=new bool[sectors];
        for (int pass=0;pass<rounds;pass++) {
          var dist=new float[sectors];
          for (int i=0;i<sectors;i++) { dist[i]=float.MaxValue; seen[i]=false; }
          foreach (var w in verts) {
            float ex=w.x-cx, ez=w.z-cz; float d=ex*ex+ez*ez;
            // Atan2 spans -PI..PI; shifting by PI and scaling maps it to 0..36. The modulo folds
            // the exact +PI case back into sector 0.
            int i=(int)((Mathf.Atan2(ez,ex)+Mathf.PI)/(2*Mathf.PI)*sectors)%sectors;
            // Only the vertex nearest the current centre survives per sector, so the inner wall of
            // the band, not the outer rim, defines the hole.
            if (d<dist[i]) { dist[i]=d; rim[i]=new Vector2(w.x,w.z); seen[i]=true; }
          }
          // Kasa algebraic circle fit (linear least squares), x^2+z^2 = Dx+Ez+F
          double sxx=0,sxz=0,szz=0,sx=0,sz=0,n=0,sxd=0,szd=0,sd=0;
          for (int i=0;i<sectors;i++) if (seen[i]) { double x=rim[i].x,z=rim[i].y,d=x*x+z*z;
            sxx+=x*x; sxz+=x*z; szz+=z*z; sx+=x; sz+=z; n+=1; sxd+=x*d; szd+=z*d; sd+=d; }
          // With fewer than 8 of 36 sectors seen, the loop stops and the last centre and radius
          // stand: the seed values on the first pass, else the previous round's fit.
          if (n<8) break; // not enough boundary - keep the fallback
          var A=new[,] {{sxx,sxz,sx},{sxz,szz,sz},{sx,sz,n}};
          var y=new[] {sxd,szd,sd};
          var sol=Solve3(A,y); if (sol==null) break;
          // The fit solves x^2+z^2 = Dx+Ez+F, so the centre is (D/2, E/2) and r^2 = F+cx^2+cz^2; a
          // negative r^2 from noise is clamped to 0.
          double dd=sol[0]/2, ee=sol[1]/2;
          double rr=System.Math.Sqrt(System.Math.Max(0d,sol[2]+dd*dd+ee*ee));
          cx=(float)dd; cz=(float)ee; r=(float)rr;
        }
        // The y of the hole stays at the bounds centre; a radius of about zero falls back to the
        // bounds formula.
        return holes[m]=new Vector4(cx,b.center.y,cz,r>1e-5f?r:fallback.w);
      } catch { return holes[m]=fallback; }
    }

    static double[] Solve3(double[,] a, double[] y) {
      double det(double[,] m) => m[0,0]*(m[1,1]*m[2,2]-m[1,2]*m[2,1]) - m[0,1]*(m[1,0]*m[2,2]-m[1,2]*m[2,0]) + m[0,2]*(m[1,0]*m[2,1]-m[1,1]*m[2,0]);
      // Cramer's rule: a near-singular system, such as all rim points collinear, returns null and
      // the caller keeps its last estimate.
      double d=det(a); if (System.Math.Abs(d)<1e-12) return null;
      var s=new double[3];
      for (int c=0;c<3;c++) { var m=(double[,])a.Clone(); for (int rr=0;rr<3;rr++) m[rr,c]=y[rr]; s[c]=det(m)/d; }
      return s;
    }

    // placement from THE SEAT: Along along the phalanx, Back/Side across it,
    // Roll spin around it; the ring is scaled so its hole has the seat's width
    // in phalanx units, and its hole centre is moved onto the seat point.
    internal static void Place(Transform ring, Transform bone, Transform next, Bounds mesh, Mesh meshOf=null) { Place(ring,bone,next,mesh,meshOf,new Seat(Along,Width,Roll,0f,0f)); }
    internal static void Place(Transform ring, Transform bone, Transform next, Bounds mesh, Mesh meshOf, Seat seat) {
      var toward=next.position-bone.position; float along=toward.magnitude; if (along<1e-6f) return;
      toward/=along;
      var hand=bone.parent;
      bool left=bone.name.StartsWith("Left");
      var index=hand!=null?Utils.FindChild(hand,(left?"Left":"Right")+"HandIndex1"):null;
      var pinky=hand!=null?Utils.FindChild(hand,(left?"Left":"Right")+"HandPinky1"):null;
      // The back-of-hand axis is the phalanx crossed with the index-to-pinky direction. Its sign
      // flips per hand so that both hands get the same side up.
      var up=index!=null && pinky!=null ? Vector3.Cross(toward,(index.position-pinky.position).normalized)*(left?1f:-1f) : Vector3.up;
      if (up.sqrMagnitude<1e-6f) up=Vector3.up;   // the axis is undefined here, not wrong
      up=up.normalized;
      // LookRotation points the ring's forward along 'up' and its up along the phalanx, so the
      // hole runs along the finger; Roll then spins it about the phalanx.
      ring.rotation=Quaternion.AngleAxis(seat.Roll,toward)*Quaternion.LookRotation(up,toward);
      var hole=Hole(meshOf,mesh);
      // exact fill: scale so the hole has the requested width, whatever
      // the mesh's import units
      float fill=along*seat.Width*RefHole/Mathf.Max(1e-6f,hole.w);
      // The ring's localScale is relative to the bone, so the world-space fill is divided by the
      // bone's mean lossy scale.
      var s=bone.lossyScale; ring.localScale=Vector3.one*(fill/Mathf.Max(1e-6f,(s.x+s.y+s.z)/3f));
      var side=Vector3.Cross(toward,up);
      // The hole centre, scaled and rotated, is subtracted so that the hole, not the mesh origin,
      // lands on the seat point.
      ring.position=bone.position+toward*(along*seat.Along)+up*(along*seat.Back)+side*(along*seat.Side)
        -ring.rotation*(new Vector3(hole.x,hole.y,hole.z)*fill);
    }

    public sealed class Kind {
      public string Id;
      public string Name;
      public string Flavor;
      public Heightmap.Biome Biome;
      public bool Everywhere;
      public Implicits.Def Implicit;
      public int Min;
      public int Max;
      public int Level;
      public string ModelName="ring";
      /// <summary>The ring.* loot tag its affixes roll under (ItemTags), or null.</summary>
      public string AffixProfile;
    }
    internal sealed class WornModel:MonoBehaviour { public string Name; }

    [HarmonyPatch(typeof(ObjectDB),"Awake")]               static class DB_Awake  { static void Postfix(ObjectDB __instance) => Rings.Ensure(__instance,ZNetScene.instance); }
    [HarmonyPatch(typeof(ObjectDB),nameof(ObjectDB.CopyOtherDB))]
    static class DB_Copy   { static void Postfix(ObjectDB __instance) => Rings.Ensure(__instance,ZNetScene.instance); }
    [HarmonyPatch(typeof(ZNetScene),"Awake")]              static class Scene_Awake { static void Postfix(ZNetScene __instance) => Rings.Ensure(ObjectDB.instance,__instance); }
  }
}
