/*
 * Builds three blue spawnable variants from stock game assets while the game runs. The first is a
 * runestone cloned from Runestone_BlackForest with its red rune pixels retinted blue. The second
 * is a meadows rock with alternative shapes and a glowing fissure overlay. The third is a
 * Flint-based item pebble with painted runes, a large glyph and a small light. Each clone is
 * parked under one inactive, persistent shelf object and added to ZNetScene's prefab tables, and
 * the pebble also to ObjectDB, keyed by the stable hash of its name. Harmony postfixes repeat
 * registration at several startup points, and each prefab is skipped once present. The materials,
 * textures, meshes and sprites it creates are kept in Owned and destroyed with the shelf when
 * ZNetScene is destroyed.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace PassiveTree {
    public static class BlueStonePrefabs {
        /// <summary>
        /// These strings are both the GameObject names of the clones and, through
        /// GetStableHashCode, the keys they are registered and looked up under.
        /// </summary>
        public const string Runestone = "PT_BlueRunestone", Pebble = "PT_BlueRunePebble", Rock = "PT_BlueFissureRock";
        /// <summary>
        /// Blue is the tint for lights, rune ink and emission. shelf is the lazily made inactive
        /// parent of every template clone.
        /// </summary>
        static readonly Color Blue = new Color(.1f, .76f, 1f, 1f); static GameObject shelf;
        /// <summary>
        /// Collects every generated asset so SceneDestroy can release them, because they are not
        /// children of any GameObject.
        /// </summary>
        static readonly List<UnityEngine.Object> Owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Public entry point with the same effect as the Harmony postfixes.
        /// </summary>
        public static void Ensure(ZNetScene scene) { TryRegister(scene); }
        /// <summary>
        /// Each prefab is attempted in its own try, so a failure in one is only logged and the
        /// others still register. A null scene skips all three, including the pebble.
        /// </summary>
        static void TryRegister(ZNetScene scene) {
            if (scene == null) return;
            try { RegisterRunestone(scene); } catch (Exception e) { Plugin.Log?.LogWarning("blue runestone: " + e); }
            try { RegisterRock(scene); } catch (Exception e) { Plugin.Log?.LogWarning("blue fissure rock: " + e); }
            TryPebble();
        }
        /// <summary>
        /// Because the shelf is inactive, clones parented to it stay inactive in the hierarchy even
        /// after SetActive(true), so their components are not awakened while they serve as
        /// templates. DontDestroyOnLoad keeps them across scene loads until SceneDestroy removes
        /// them.
        /// </summary>
        static GameObject Shelf() {
            if (shelf == null) { shelf = new GameObject("PT_BlueStone_templates"); shelf.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(shelf); }
            return shelf;
        }
        /// <summary>
        /// SetActive(true) matters for spawned copies, which take the template's own active flag.
        /// The shelf alone keeps the template dormant.
        /// </summary>
        static GameObject Clone(GameObject source, string name) { var g = UnityEngine.Object.Instantiate(source, Shelf().transform); g.name = name; g.SetActive(true); return g; }
        /// <summary>
        /// Ensures the clone carries a ZNetView and then adds it to both m_prefabs and
        /// m_namedPrefabs, so it can be spawned by name like a stock prefab.
        /// </summary>
        static void Network(ZNetScene scene, GameObject copy) {
            if (copy.GetComponent<ZNetView>() == null) copy.AddComponent<ZNetView>();
            // A template must not own a network object. If its ZNetView already has a ZDO,
            // registration aborts and the caller destroys the clone.
            if (copy.GetComponent<ZNetView>().GetZDO() != null) throw new InvalidOperationException(copy.name + " template acquired a live ZDO");
            int hash = copy.name.GetStableHashCode(); scene.m_prefabs.Add(copy); scene.m_namedPrefabs[hash] = copy;
            Plugin.Log?.LogInfo("Blue stone registered: spawn " + copy.name);
        }
        /// <summary>
        /// Tries three sources in order: the scene's own prefab table, then the zone system's
        /// location list (for when the runestone only exists inside a location asset), then any
        /// loaded GameObject of that name holding a RuneStone somewhere beneath it. Returns null
        /// when all three fail.
        /// </summary>
        static GameObject FindRunestone(ZNetScene scene) {
            var p = scene.GetPrefab("Runestone_BlackForest"); if (p != null) return p;
            var zones = ZoneSystem.instance;
            if (zones != null) foreach (var loc in zones.m_locations)
                if (loc.m_prefab.IsValid && (loc.m_prefabName == "Runestone_BlackForest" || loc.m_prefab.Name == "Runestone_BlackForest")) {
                    // The location's prefab reference must be valid before it is passed to
                    // GameAssets.Keep. A null result moves on to the next location.
                    GameObject g = GameAssets.Keep<GameObject>(loc.m_prefab); if (g != null) return g; }
            foreach (var g in Resources.FindObjectsOfTypeAll<GameObject>())
                if (g.name == "Runestone_BlackForest" && g.GetComponentInChildren<RuneStone>(true) != null) return g;
            return null;
        }
        static void RegisterRunestone(ZNetScene scene) {
            // Makes the call idempotent: once the template is registered, later postfixes return
            // here.
            if (scene.GetPrefab(Runestone) != null) return;
            GameObject source = FindRunestone(scene); if (source == null) return;
            var copy = Clone(source, Runestone);
            try {
                // Strips the interactive rune text, location logic and terrain edits, so the clone
                // is only the visual stone. Objects are destroyed immediately so that Network sees
                // the final component set.
                foreach (var stone in copy.GetComponentsInChildren<RuneStone>(true)) UnityEngine.Object.DestroyImmediate(stone);
                foreach (var loc in copy.GetComponentsInChildren<Location>(true)) UnityEngine.Object.DestroyImmediate(loc);
                foreach (var terrain in copy.GetComponentsInChildren<TerrainModifier>(true)) UnityEngine.Object.DestroyImmediate(terrain);
                RecolorRunestone(copy);
                foreach (var light in copy.GetComponentsInChildren<Light>(true)) light.color = Blue;
                Network(scene, copy);
            } catch { UnityEngine.Object.DestroyImmediate(copy); throw; }
        }
        /// <summary>
        /// Replaces the materials of every renderer, including inactive ones, with blue copies.
        /// Source materials and their textures are left untouched.
        /// </summary>
        static void RecolorRunestone(GameObject copy) {
            // With Env.Headless set, nothing is drawn, so the texture work is skipped and the
            // clone keeps its original materials.
            if (Env.Headless) return;
            // Maps each source material to one replacement, so renderers sharing a material also
            // share its single blue copy.
            var materials = new Dictionary<Material, Material>();
            foreach (var renderer in copy.GetComponentsInChildren<Renderer>(true)) {
                var shared = renderer.sharedMaterials;
                for (int i = 0; i < shared.Length; i++) { var source = shared[i];
                    if (source == null) continue;
                    if (!materials.TryGetValue(source, out var replacement)) {
                        replacement = new Material(source) { name = "PT_Blue_" + source.name }; Owned.Add(replacement);
                        // Only readable copies from CopyPixels are tinted. If the copy fails
                        // (oversized or null texture), the replacement keeps the original texture.
                        if (source.mainTexture != null) { var texture = CopyPixels(source.mainTexture); if (texture != null) { TintRedRunes(texture); replacement.mainTexture = texture; } }
                        if (source.HasProperty("_EmissionMap") && source.GetTexture("_EmissionMap") != null) {
                            var emission = CopyPixels(source.GetTexture("_EmissionMap")); if (emission != null) { TintRedRunes(emission); replacement.SetTexture("_EmissionMap", emission); } }
                        // Blue * 2 gives the HDR emission colour (0.2, 1.52, 2, 2), which glows
                        // brighter than the plain tint.
                        if (replacement.HasProperty("_EmissionColor")) { replacement.EnableKeyword("_EMISSION"); replacement.SetColor("_EmissionColor", Blue * 2f); }
                        materials[source] = replacement;
                    }
                    // Null slots are left null. The whole array is written back, because editing
                    // the copy returned by sharedMaterials alone changes nothing.
                    shared[i] = replacement; }
                renderer.sharedMaterials = shared; }
        }
        /// <summary>
        /// A pixel counts as rune red when r is at least 65 and at least 1.75 times both g and b.
        /// For example, (200, 80, 60) qualifies because 140 and 105 are both at most 200, and it
        /// becomes (24, 152, 200) with alpha kept.
        /// </summary>
        static void TintRedRunes(Texture2D texture) {
            var pixels = texture.GetPixels32();
            for (int i = 0; i < pixels.Length; i++) { var c = pixels[i]; if (c.r >= 65 && c.r >= c.g*1.75f && c.r >= c.b*1.75f) pixels[i] = new Color32((byte)(c.r*.12f),(byte)(c.r*.76f),c.r,c.a); }
            // Apply(false, true) uploads without mipmaps and drops the CPU copy. The texture is
            // not read again after this.
            texture.SetPixels32(pixels); texture.Apply(false, true);
        }
        /// <summary>
        /// Builds the fissure rock from Rock_7_meadows. The source must have a Destructible, so the
        /// clone keeps the stock rock's breakable behaviour.
        /// </summary>
        static void RegisterRock(ZNetScene scene) {
            if (scene.GetPrefab(Rock) != null) return;
            var source = scene.GetPrefab("Rock_7_meadows");
            if (source == null || source.GetComponent<Destructible>() == null) { Plugin.Log?.LogWarning("blue fissure rock: native Rock_7_meadows missing"); return; }
            var copy = Clone(source, Rock);
            try {
                // The original children are gathered first, because reparenting while iterating
                // the transform would skip entries.
                var oldChildren = new List<Transform>();
                foreach (Transform child in copy.transform) oldChildren.Add(child);
                var naturalShape = new GameObject("PT_RockShape_Meadows");
                naturalShape.transform.SetParent(copy.transform, false);
                // Wraps the native visuals in one node, so the natural shape can be switched as a
                // single unit like the other choices.
                foreach (var child in oldChildren) child.SetParent(naturalShape.transform, false);

                var shapeChoices = new List<GameObject> { naturalShape };
                // Extra shapes are rendered only as cosmetics; their Destructible/drops are stripped.
                foreach (var shapeName in new[] { "Rock_3", "Rock_4" }) {
                    // Rock_3 and Rock_4 are optional, and a missing one is simply left out of the
                    // choices.
                    var shape = scene.GetPrefab(shapeName); if (shape == null) continue;
                    var copyOfShape = UnityEngine.Object.Instantiate(shape, copy.transform);
                    copyOfShape.name = "PT_RockShape_" + shapeName;
                    copyOfShape.transform.localPosition = Vector3.zero;
                    copyOfShape.transform.localRotation = Quaternion.identity;
                    copyOfShape.transform.localScale = Vector3.one;
                    // Removing ZNetView and the destruction and physics components leaves only
                    // meshes and colliders under the networked root. Otherwise the nested copies
                    // would act as separate rocks.
                    foreach (var view in copyOfShape.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.DestroyImmediate(view);
                    foreach (var destructible in copyOfShape.GetComponentsInChildren<Destructible>(true)) UnityEngine.Object.DestroyImmediate(destructible);
                    foreach (var drop in copyOfShape.GetComponentsInChildren<DropOnDestroyed>(true)) UnityEngine.Object.DestroyImmediate(drop);
                    foreach (var physics in copyOfShape.GetComponentsInChildren<StaticPhysics>(true)) UnityEngine.Object.DestroyImmediate(physics);
                    // The extra shapes start hidden, so only the natural shape is visible by
                    // default.
                    copyOfShape.SetActive(false);
                    shapeChoices.Add(copyOfShape);
                }
                // Choices index 0 is always the natural shape, followed by whichever extra shapes
                // were found.
                copy.AddComponent<BlueRockVariant>().Choices = shapeChoices.ToArray();
                var naturalMaterials = new Dictionary<Material, Material>();
                var lightMaterials = new Dictionary<Material, Material[]>();
                // When no unlit shader is found, the rock still gets matte natural materials but
                // no fissure overlay.
                var unlit = GameShaders.Find("Sprites/Default", "Unlit/Transparent");
                // The renderer list is fetched once before the loop, so the glow renderers added
                // inside it are not processed themselves.
                foreach (var morph in copy.GetComponentsInChildren<MeshRenderer>(true)) {
                    var shared = morph.sharedMaterials;
                    var flared = new Material[shared.Length];
                    // Four parallel material arrays, one per fissure pattern, each aligned
                    // slot-for-slot with the renderer's materials. Slots whose source has no flare
                    // stay null.
                    var flareSets = new Material[4][];
                    for (int s=0;s<flareSets.Length;s++) flareSets[s]=new Material[shared.Length];
                    bool foundFlareMaterial=false;
                    for (int i=0;i<shared.Length;i++) { var material=shared[i]; if (material==null) continue;
                        if (!naturalMaterials.TryGetValue(material, out var replacement)) {
                            replacement=new Material(material){name="PT_NaturalStone_"+material.name}; Owned.Add(replacement);
                            // Emission is switched off and its colour zeroed, so the base stone
                            // stays dull and the blue comes only from the overlay.
                            replacement.DisableKeyword("_EMISSION"); if(replacement.HasProperty("_EmissionColor")) replacement.SetColor("_EmissionColor", Color.black);
                            naturalMaterials[material]=replacement;
                            // Flare materials are built once per source material, on its first
                            // encounter, and only when the source has a main texture whose wrap
                            // mode the fissures can copy.
                            if (unlit != null && material.mainTexture != null) {
                                var flares=new Material[4];
                                for (int loop=0; loop<flares.Length; loop++) {
                                    // Each of the four patterns uses its index as the DrawFissures
                                    // seed, which shifts fissure lengths, wobble and branches.
                                    var fissures=DrawFissures(512,512,loop); fissures.wrapMode=material.mainTexture.wrapMode;
                                    flares[loop]=new Material(unlit){name="PT_FissureLight_"+loop,mainTexture=fissures};
                                    if(flares[loop].HasProperty("_Color")) flares[loop].SetColor("_Color",Color.white);
                                    // Queue 3100 puts the overlay after the default transparent
                                    // queue of 3000, so it is drawn over the stone already
                                    // rendered.
                                    flares[loop].renderQueue=3100;
                                    Owned.Add(flares[loop]);
                                }
                                lightMaterials[material]=flares;
                            }
                        }
                        flared[i]=replacement;
                        // Cached flare sets are reused for later renderers that share the same
                        // source material.
                        if (lightMaterials.TryGetValue(material, out var flaredLoops)) { for (int loop=0; loop<4; loop++) flareSets[loop][i]=flaredLoops[loop]; foundFlareMaterial=true; }
                    }
                    morph.sharedMaterials=flared;
                    var filter=morph.GetComponent<MeshFilter>();
                    // The overlay needs both a flare material and the renderer's mesh. Renderers
                    // without either just keep their matte materials.
                    if (foundFlareMaterial && filter != null && filter.sharedMesh != null) {
                        var glow=new GameObject("PT_BlueFissures_Only"); glow.transform.SetParent(morph.transform,false);
                        // Scaling by 1.008 puts the overlay mesh just outside the stone surface,
                        // so the two do not fight for depth.
                        glow.transform.localScale=Vector3.one*1.008f;
                        glow.AddComponent<MeshFilter>().sharedMesh=filter.sharedMesh;
                        var renderer=glow.AddComponent<MeshRenderer>();
                        // Pattern 0 is shown first. BlueRockOverlay receives the source renderer
                        // and all four pattern sets.
                        renderer.sharedMaterials=flareSets[0]; renderer.shadowCastingMode=ShadowCastingMode.Off; renderer.receiveShadows=false;
                        var animation=glow.AddComponent<BlueRockOverlay>(); animation.Source=morph;
                        animation.Glow=renderer; animation.Pattern0=flareSets[0]; animation.Pattern1=flareSets[1]; animation.Pattern2=flareSets[2]; animation.Pattern3=flareSets[3];
                    }
                }
                Network(scene, copy);
            } catch { UnityEngine.Object.DestroyImmediate(copy); throw; }
        }
        /// <summary>
        /// Paints 11 roughly vertical glowing fissures onto a transparent texture and registers it
        /// in Owned.
        /// </summary>
        internal static Texture2D DrawFissures(int w, int h, int seed) {
            // Headless runs cap the texture at 4 by 4, which keeps the work negligible while still
            // returning a texture.
            if (Env.Headless) { w=Mathf.Min(w,4); h=Mathf.Min(h,4); }
            var glow=new Color32[w*h];
            // Stamps an 11-pixel horizontal span centred on x, with brightness 1, 0.78, 0.36 and
            // 0.13 for distances 0 to 3 and 0.035 for 4 and 5. Pixels outside the texture are
            // skipped.
            void Mark(float x, int y) {
                for (int dx=-5; dx<=5; dx++) {
                    int px=Mathf.RoundToInt(x)+dx; if(px<0||px>=w||y<0||y>=h) continue;
                    int i=y*w+px; float core=Mathf.Abs(dx); float p=core<1?1f:core<2?.78f:core<3?.36f:core<4?.13f:.035f;
                    // A pixel is overwritten only when the new alpha is higher, so overlapping
                    // fissures keep the brightest stroke. At p = 1 the colour is (26, 192, 255,
                    // 255).
                    if(glow[i].a<255*p) glow[i]=new Color32((byte)(26*p),(byte)(192*p),(byte)(255*p),(byte)(255*p));
                }
            }
            // Fissure f sits at about 0.065 + 0.087 f of the width, so the 11 lines spread from
            // about 6.5% to 93.5% across.
            for (int f=0; f<11; f++) {
                float variation=f*2.31f + seed*1.79f;
                // With h = 512, seed 0 and f = 0, start = round(20.48) = 20 and end =
                // round(389.12) = 389, so the fissure covers rows 20 to 388.
                int start=Mathf.RoundToInt(h*(.04f+((f+seed)%4)*.07f));
                int end=Mathf.RoundToInt(h*(.76f+((f*2+seed)%4)*.055f));
                for(int y=start;y<end;y++) {
                    float t=(float)y/h;
                    // Two sine terms add a slow and a fine wobble, and (seed - 1.5) * 0.013 shifts
                    // each seed's pattern by up to about 2% of the width.
                    float x=w*(.065f+f*.087f+.026f*Mathf.Sin(t*13f+variation)+.011f*Mathf.Sin(t*51f+variation*2f)+(seed-1.5f)*.013f); Mark(x,y);
                    // Short side veins, so the stone reads as long thin fractures.
                    float branchStart=.23f+((f+seed)%4)*.035f;
                    // The branch offset grows linearly with t. For f = 0 and seed 0 it runs from t
                    // = 0.23 to 0.39 and reaches 0.16 * 512 * -0.30, about -25 pixels, at the end.
                    if(t>branchStart&&t<branchStart+.16f) Mark(x+(t-branchStart)*w*(((f+seed)%2==0)?-.30f:.27f),y);
                    float branchStart2=.56f+((f*3+seed)%3)*.04f;
                    if(t>branchStart2&&t<branchStart2+.12f) Mark(x+(t-branchStart2)*w*(((f+seed)%3==0)?.25f:-.22f),y);
                }
            }
            // The texture is uploaded non-readable. Callers only assign it to materials and set
            // its wrap mode.
            var texture=new Texture2D(w,h,TextureFormat.RGBA32,false){name="PT_BlueRock_Fissures_"+seed}; texture.SetPixels32(glow); texture.Apply(false,true); Owned.Add(texture); return texture;
        }
        /// <summary>
        /// Failures are logged, so a pebble problem never stops scene or database startup.
        /// </summary>
        static void TryPebble() { try { RegisterPebble(); } catch (Exception e) { Plugin.Log?.LogWarning("blue rune pebble: " + e); } }
        static void RegisterPebble() {
            // The item database must already be populated, because Flint is looked up from it.
            // Otherwise a later postfix retries.
            var db = ObjectDB.instance; if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            // When the pebble already exists in ObjectDB, only its network registration is
            // ensured. This covers a new scene after the item was built.
            var existing = db.GetItemPrefab(Pebble); if (existing != null) { RegisterPebbleNetwork(existing); return; }
            var source = db.GetItemPrefab("Flint"); if (source == null) return;
            var copy = Clone(source, Pebble);
            try {
                // Flint must carry ItemDrop with shared data, since the pebble's name, description
                // and icon live there.
                var drop = copy.GetComponent<ItemDrop>(); if (drop?.m_itemData?.m_shared == null) throw new InvalidOperationException("Flint has no ItemDrop");
                var item = drop.m_itemData.m_shared;
                item.m_name = L.Id("ui.blue-stone-prefabs.azure-rune-pebble","Azure rune pebble");
                item.m_description = L.Id("ui.blue-stone-prefabs.a-matte-flint-pebble-covered","A matte flint pebble covered in small runes, with one large blue rune glowing at its centre.");
                // Stack size 50 applies to the pebble clone's item data.
                item.m_maxStackSize = 50;
                foreach (var renderer in copy.GetComponentsInChildren<MeshRenderer>(true)) {
                    var shared = renderer.sharedMaterials;
                    for (int i=0;i<shared.Length;i++) { var source2=shared[i]; if (source2==null) continue;
                        var replacement=new Material(source2){name="PT_MatteRuneStone"}; Owned.Add(replacement);
                        // Both gloss property names are tried so the matte look applies whichever
                        // one the shader uses. Metallic is zeroed.
                        if(replacement.HasProperty("_Glossiness")) replacement.SetFloat("_Glossiness",.04f);
                        if(replacement.HasProperty("_Smoothness")) replacement.SetFloat("_Smoothness",.04f);
                        if(replacement.HasProperty("_Metallic")) replacement.SetFloat("_Metallic",0f);
                        var texture=CopyPixels(replacement.mainTexture);
                        // The texture is darkened slightly and shifted toward blue, so (100, 100,
                        // 100) becomes (88, 94, 102). The first Apply keeps it readable for
                        // PaintSmallRunes, and only the final Apply discards the CPU copy.
                        if(texture!=null) { var px=texture.GetPixels32(); for(int p=0;p<px.Length;p++){var c=px[p]; px[p]=new Color32((byte)(c.r*.88f),(byte)(c.g*.94f),(byte)Mathf.Min(255,c.b*1.02f),c.a);} texture.SetPixels32(px); texture.Apply(); PaintSmallRunes(texture,new Rect(0,0,texture.width,texture.height),.72f); texture.Apply(false,true); replacement.mainTexture=texture; }
                        shared[i]=replacement;
                    }
                    renderer.sharedMaterials=shared;
                }
                // Runs after the materials are replaced, so the glyph quad and its light are not
                // themselves retinted.
                AddPebbleRune(copy);
                var source3=item.m_icons != null && item.m_icons.Length>0 ? item.m_icons[0] : null;
                if (source3!=null) {
                    var texture=CopyPixels(source3.texture);
                    // Small runes are painted before the central rune, because PaintIconRune ends
                    // with a non-readable Apply. The sprite reuses the original rect and a centred
                    // pivot.
                    if(texture!=null) { var r=source3.textureRect; PaintSmallRunes(texture,r,.45f); PaintIconRune(texture,r); var sprite=Sprite.Create(texture,r,new Vector2(.5f,.5f),100); Owned.Add(sprite); item.m_icons=new[]{sprite}; }
                }
                // Adds the pebble to ObjectDB's list and, when the hash table exists, to the
                // by-hash lookup used for item queries.
                db.m_items.Add(copy); if(db.m_itemByHash!=null) db.m_itemByHash[Pebble.GetStableHashCode()]=copy;
                RegisterPebbleNetwork(copy); Plugin.Log?.LogInfo("Blue stone registered: spawn " + Pebble);
            } catch { UnityEngine.Object.DestroyImmediate(copy); throw; }
        }
        /// <summary>
        /// Adds the pebble to the scene's spawnable prefabs unless a prefab with that hash is
        /// already there. Without a ZNetScene it waits for a later call.
        /// </summary>
        static void RegisterPebbleNetwork(GameObject copy) { var scene=ZNetScene.instance; if(scene==null||scene.m_namedPrefabs.ContainsKey(Pebble.GetStableHashCode())) return; scene.m_prefabs.Add(copy); scene.m_namedPrefabs[Pebble.GetStableHashCode()]=copy; }
        /// <summary>
        /// Places one large blue rune from the rune atlas on the widest flat face of the pebble's
        /// largest mesh and adds a small point light in front of it.
        /// </summary>
        static void AddPebbleRune(GameObject pebble) {
            var atlas = PassiveTree.UI.UiKit.RuneAtlas; var shader = GameShaders.Find("Sprites/Default");
            if (atlas == null || shader == null) return;
            var ink = new Material(shader) { name = "PT_PebbleRuneInk", mainTexture = atlas.texture }; ink.SetColor("_Color", Blue); Owned.Add(ink);
            int column=3, row=2;
            // The atlas is read as 7 columns by 4 rows counted from the top. Column 3, row 2 gives
            // u from 3/7 to 4/7 and v from 0.25 to 0.5.
            float u0=column/7f, u1=(column+1)/7f, v1=1f-row/4f, v0=1f-(row+1)/4f;
            var quad=new Mesh{name="PT_PebbleLargeRune"};
            quad.vertices=new[]{new Vector3(-.5f,-.5f,0),new Vector3(-.5f,.5f,0),new Vector3(.5f,.5f,0),new Vector3(.5f,-.5f,0)};
            quad.uv=new[]{new Vector2(u0,v0),new Vector2(u0,v1),new Vector2(u1,v1),new Vector2(u1,v0)};
            // A unit quad in the local XY plane facing +Z, so scaling it by size gives a glyph
            // size by size across.
            quad.triangles=new[]{0,1,2,0,2,3}; Owned.Add(quad);
            MeshRenderer source=null;
            foreach (var candidate in pebble.GetComponentsInChildren<MeshRenderer>(true)) {
                if (candidate.GetComponent<MeshFilter>()?.sharedMesh == null) continue;
                // Picks the renderer with the largest world bounds. Renderers without a mesh are
                // skipped.
                if (source == null || candidate.bounds.size.sqrMagnitude > source.bounds.size.sqrMagnitude) source = candidate;
            }
            if (source == null) return;
            var sourceMesh = source.GetComponent<MeshFilter>().sharedMesh;
            var bounds = sourceMesh.bounds;
            // Prefer the widest flat facet, so the rune rotates with the asset.
            Vector3 center = new Vector3(bounds.center.x, bounds.center.y, bounds.max.z), normal = Vector3.forward;
            float size = Mathf.Min(bounds.size.x, bounds.size.y) * .65f;
            try {
                var vertices = sourceMesh.vertices; var triangles = sourceMesh.triangles;
                float widestArea = 0f;
                // Positions come from the mesh's local space, which matches the pivot being
                // parented to the renderer's own transform.
                for (int i = 0; i + 2 < triangles.Length; i += 3) {
                    var a = vertices[triangles[i]]; var b = vertices[triangles[i + 1]]; var c = vertices[triangles[i + 2]];
                    // The cross product's length is twice the triangle's area. That doubled value
                    // is compared, and its square root feeds the size.
                    var cross = Vector3.Cross(b - a, c - a); float area = cross.magnitude;
                    if (area <= widestArea) continue;
                    widestArea = area; normal = cross.normalized; center = (a + b + c) / 3f;
                    // Keep a visible border while still using most of this wide facet.
                    size = Mathf.Min(Mathf.Sqrt(area) * .77f, Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z) * .64f);
                }
            } catch (Exception e) { Plugin.Log?.LogWarning("blue rune pebble facet fallback: " + e.Message); }
            // Degenerate facets or bounds still get a visible glyph of at least 0.08 units.
            if (size <= .01f) size = Mathf.Max(.08f, Mathf.Min(bounds.size.x, bounds.size.y) * .6f);
            var pivot=new GameObject("PT_Rune_OnFlintFace"); pivot.transform.SetParent(source.transform,false);
            // A 0.007 offset along the normal lifts the quad just off the surface, so it does not
            // fight the stone for depth.
            pivot.transform.localPosition=center + normal * .007f;
            // Looking along the facet normal puts the rune's plane on that facet.
            pivot.transform.localRotation=Quaternion.LookRotation(normal, Mathf.Abs(Vector3.Dot(normal,Vector3.up))>.9f?Vector3.forward:Vector3.up);
            pivot.transform.localScale=new Vector3(size,size,1);
            pivot.AddComponent<MeshFilter>().sharedMesh=quad;
            var renderer=pivot.AddComponent<MeshRenderer>();
            renderer.sharedMaterial=ink; renderer.shadowCastingMode=ShadowCastingMode.Off; renderer.receiveShadows=false;
            var glowObject=new GameObject("PT_PebbleRuneLight"); glowObject.transform.SetParent(source.transform,false); glowObject.transform.localPosition=center+normal*.05f;
            // The light sits 0.05 units off the face, with range 0.65, so it glows only close to
            // the pebble.
            var glow=glowObject.AddComponent<Light>(); glow.type=LightType.Point; glow.color=Blue; glow.intensity=.42f; glow.range=.65f;
        }
        /// <summary>
        /// Scatters a 9 by 8 grid of atlas glyphs over area, blending them toward (61, 208, 244)
        /// with strength as the maximum blend. The texture must be readable, and it stays readable
        /// afterward.
        /// </summary>
        static void PaintSmallRunes(Texture2D texture, Rect area, float strength) {
            var atlas = PassiveTree.UI.UiKit.RuneAtlas; if (atlas == null) return;
            var source = CopyPixels(atlas.texture); if (source==null) return;
            var target = texture.GetPixels32();
            // For a 512 by 512 area, cell is about 56.9 and rowStep is 64.
            const int columns=9,rows=8; float cell=area.width/columns, rowStep=area.height/rows;
            // Fit the glyph within the atlas cell.
            int dst=Mathf.Max(4,Mathf.RoundToInt(Mathf.Min(cell,rowStep)*.72f));
            int cellW=source.width/7, cellH=source.height/4;
            // A fixed xorshift seed makes the glyph choice and jitter the same on every run.
            uint seed=0xA53C9E17;
            for (int row=0; row<rows; row++) for (int col=0; col<columns; col++) {
                seed ^= seed << 13; seed ^= seed >> 17; seed ^= seed << 5; int r=(int)(seed%28);
                // Jitter is between -8/60 and +8/60 of a cell, so glyphs shift about 13% at most
                // and stay within their cells.
                float jx=(((int)((seed>>8)%17))-8)/60f, jy=(((int)((seed>>16)%17))-8)/60f;
                int x0=Mathf.RoundToInt(area.x+(col+.5f+jx)*cell-dst*.5f), y0=Mathf.RoundToInt(area.y+(row+.5f+jy)*rowStep-dst*.5f);
                int sx=(r%7)*cellW, sy=(4-r/7-1)*cellH; // Unity source rows are vertically flipped.
                for (int y=0;y<dst;y++) for (int x=0;x<dst;x++) {
                    int dx=x0+x, dy=y0+y; if (dx<area.x || dy<area.y || dx>=area.xMax || dy>=area.yMax || dx<0 || dy<0 || dx>=texture.width || dy>=texture.height) continue;
                    float u=(sx+(x+.5f)*cellW/dst)/source.width, v=(sy+(y+.5f)*cellH/dst)/source.height;
                    // The glyph's alpha drives the blend, so only the rune strokes recolour the
                    // pixel and its own alpha is kept.
                    float alpha=source.GetPixelBilinear(u,v).a*strength;
                    int i=dy*texture.width+dx; var old=target[i];
                    target[i]=Color32.Lerp(old,new Color32((byte)61,(byte)208,(byte)244,old.a),alpha);
                }
            }
            texture.SetPixels32(target); texture.Apply();
        }
        /// <summary>
        /// Stamps glyph 17, which is column 3 and row 2, the same atlas cell as the pebble's large
        /// rune, into the centre of the icon rect.
        /// </summary>
        static void PaintIconRune(Texture2D texture, Rect rect) {
            var atlas = PassiveTree.UI.UiKit.RuneAtlas; if (atlas == null) return;
            var source = CopyPixels(atlas.texture); if (source==null) return;
            const int selected = 17;
            int c=selected%7, r=selected/7, cell=source.width/7, rowHeight=source.height/4;
            // The glyph covers 55% of the rect's shorter side. A 64 by 64 rect gets a 35-pixel
            // glyph offset by 14.5, rounded, from the rect's corner.
            int sizeI=Mathf.RoundToInt(Mathf.Min(rect.width,rect.height)*.55f);
            var pixels=texture.GetPixels32();
            for (int y=0;y<sizeI;y++) for(int x=0;x<sizeI;x++) {
                int dx=Mathf.RoundToInt(rect.x+(rect.width-sizeI)*.5f)+x, dy=Mathf.RoundToInt(rect.y+(rect.height-sizeI)*.5f)+y;
                if (dx<0||dy<0||dx>=texture.width||dy>=texture.height) continue;
                // Rows are flipped with 4 - r - 1, as in PaintSmallRunes, because texture rows
                // start at the bottom.
                float alpha=source.GetPixelBilinear((c*cell+(float)x*cell/sizeI)/source.width,((4-r-1)*rowHeight+(float)y*rowHeight/sizeI)/source.height).a;
                int i=dy*texture.width+dx; pixels[i]=Color32.Lerp(pixels[i],new Color32((byte)45,(byte)211,(byte)255,255),alpha);
            }
            texture.SetPixels32(pixels); texture.Apply(false,true);
        }
        /// <summary>
        /// Returns a readable RGBA32 copy of any texture by rendering it, so the source need not be
        /// CPU-readable.
        /// </summary>
        static Texture2D CopyPixels(Texture source) {
            // Null sources and sources wider or taller than 2048 return null. Every caller then
            // skips its recolouring.
            if (source == null || source.width > 2048 || source.height > 2048) return null;
            // The previous active render target is saved so the finally block can restore it, and
            // the temporary target is released there even if reading fails.
            var previous=RenderTexture.active; var temporary=RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            try {
                Graphics.Blit(source, temporary); RenderTexture.active=temporary;
                // Wrap and filter modes are copied, so the copy samples like the source when it
                // replaces it on a material.
                var copy=new Texture2D(source.width,source.height,TextureFormat.RGBA32,false){name="PT_BlueStoneTexture",wrapMode=source.wrapMode,filterMode=source.filterMode};
                copy.ReadPixels(new Rect(0,0,source.width,source.height),0,0); copy.Apply(); Owned.Add(copy); return copy;
            } finally { RenderTexture.active=previous; RenderTexture.ReleaseTemporary(temporary); }
        }
        /// <summary>
        /// Scene startup registers all three prefabs once ZNetScene exists.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class SceneAwake { static void Postfix(ZNetScene __instance) => TryRegister(__instance); }
        /// <summary>
        /// Zone startup retries, so the runestone can still be found among zone locations when it
        /// was missing at scene startup.
        /// </summary>
        [HarmonyPatch(typeof(ZoneSystem), "Start")]
        static class ZoneStart { static void Postfix() => TryRegister(ZNetScene.instance); }
        /// <summary>
        /// ObjectDB startup retries the pebble once items are loaded.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        static class DbAwake { static void Postfix() => TryPebble(); }
        /// <summary>
        /// After the database copies another database's items, the pebble is re-added if it is
        /// missing.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        static class DbCopy { static void Postfix() => TryPebble(); }
        /// <summary>
        /// Destroys every tracked asset and the shelf, which takes the templates with it. Clearing
        /// the list and field lets the next scene rebuild from scratch.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        static class SceneDestroy { static void Postfix() { foreach(var x in Owned) if(x!=null) UnityEngine.Object.Destroy(x); Owned.Clear(); if(shelf!=null) UnityEngine.Object.Destroy(shelf); shelf=null; } }
    }
}
