/*
 * Builds a breakable rune-vein rock and an azurite variant from a vanilla fracturable rock, builds
 * four chisel items from the flint knife with forge recipes, and decides what a chisel strike does
 * to any rock. Harmony postfixes on ObjectDB.Awake, ObjectDB.CopyOtherDB and ZNetScene.Awake each
 * call Ensure. Ensure builds any template still missing, caches it in static fields, parks it
 * under a persistent inactive holder, and hands everything to Content again on every call. Damage
 * prefixes on MineRock5, MineRock and Destructible let only a chisel of enough tier break a vein.
 * Elsewhere a chisel acts as a pickaxe only when Quarry accepts the deposit; otherwise its pickaxe
 * damage is cleared or the hit is dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;
using Comp = System.Collections.Generic.IEnumerable<System.Reflection.MethodBase>;

namespace PassiveTree
{
    /// <summary>
    /// Рунная жила: крупный кусок магического камня разламывают разными стамесками.
    /// </summary>
    public static class RuneVein
    {
        /// <summary>
        /// Prefab name of the vein template, and the default prefab for Spawn.
        /// </summary>
        public const string Id = "PT_RuneVein";
        public const string Chisel = "PT_MagicChisel";
        /// <summary>The subjects a chisel strike's rows answer to: its work is on azurite veins.</summary>
        public static Subjects ChiselWork => Subjects.Of(Subject.Azurite).Slotted();
        private const float Stretch = 1.6f;
        private const float Height = 1.9f;
        /// <summary>Прочность одного куска жилы.</summary>
        const float ChunkHealth = 60f;
        /// <summary>
        /// Set as the vein's m_minToolTier, so a hit whose tier is below 9 doesn't break it; the
        /// Hit prefix raises a fitting chisel's hit to at least this tier.
        /// </summary>
        private const int ToolTier = 9;
        /// <summary>
        /// Cached templates. They stay null until a ZNetScene is available (vein) and until bundle
        /// meshes load (azurite).
        /// </summary>
        private static GameObject vein;
        private static GameObject azurite;
        public const string AzuriteId = "PT_AzuriteVein";
        private static Transform shelf;
        /// <summary>Камешки вместо осколков: во сколько раз мельчают эффекты разрушения.</summary>
        const float PebbleScale = 0.3f;
        /// <summary>Шанс, что кусок азуритовой жилы отдаст азурит.</summary>
        internal const float PieceChance = 0.75f;

        /// <summary>
        /// Последняя поставленная жила.
        /// </summary>
        public static GameObject Last;

        /// <summary>
        /// Grey tint that Shrink gives to mesh particles and debris in the vein's hit and break
        /// effects.
        /// </summary>
        private static readonly Color Slate = new Color(0.42f, 0.42f, 0.42f, 1f);

        /// <summary>
        /// Multiplier on the white emission colour of the three azurite materials.
        /// </summary>
        private const float VeinGlow = 1.0f;

        /// <summary>
        /// One craftable chisel grade. Power is the pickaxe damage per strike. Tier is compared
        /// with NeedTier. Hide, Metal and MetalAmount feed the forge recipe, and Station is the
        /// minimum forge level. Skin names the bundle folder of its texture.
        /// </summary>
        public sealed class ChiselKind
        {
            public string Id; public string Name; public string Ru;
            public string Desc;
            public string Metal;
            public string Hide;
            public int Tier; public int MetalAmount;
            public int Station;
            public float Power; public float PowerPerLevel;
            public float Durability;
            public string Skin;
        }

        /// <summary>
        /// ChiselOf matches items against these entries by Id. With NeedTier reaching at most 2,
        /// every entry from iron onward may strike any vein kind, while bronze (tier 1) is refused
        /// on a kind-1 vein.
        /// </summary>
        public static readonly ChiselKind[] Chisels = new[]
        {
            new ChiselKind { Id = Chisel, Name = "Bronze Rune Chisel", Ru = "Бронзовая рунная стамеска",
                Desc = "A sturdy bronze blade. It draws azurite out of stone veins.",
                Tier = 1, Power = 25f, PowerPerLevel = 4f, Durability = 120f,
                Hide = "DeerHide", Metal = "Bronze", MetalAmount = 4, Station = 1, Skin = "chiselbronze" },
            new ChiselKind { Id = "PT_IronChisel", Name = "Iron Rune Chisel", Ru = "Железная рунная стамеска",
                Desc = "A strong chisel of tempered iron. Rune stone yields to its blows.",
                Tier = 2, Power = 33f, PowerPerLevel = 5f, Durability = 150f,
                Hide = "TrollHide", Metal = "Iron", MetalAmount = 6, Station = 2, Skin = "chiseliron" },
            new ChiselKind { Id = "PT_BlackMetalChisel", Name = "Black Metal Rune Chisel", Ru = "Рунная стамеска из чёрного металла",
                Desc = "A dark blade with an emerald sheen. It strikes blue sparks from the stone.",
                Tier = 3, Power = 49f, PowerPerLevel = 5f, Durability = 210f,
                Hide = "LoxPelt", Metal = "BlackMetal", MetalAmount = 8, Station = 3, Skin = "chiselblackmetal" },
            new ChiselKind { Id = "PT_FlametalChisel", Name = "Flametal Rune Chisel", Ru = "Флеймметальная рунная стамеска",
                Desc = "A chisel of metal worthy of the gods. Even ancient stone gives way to its edge.",
                Tier = 3, Power = 150f, PowerPerLevel = 10f, Durability = 300f,
                Hide = "AskHide", Metal = "FlametalNew", MetalAmount = 10, Station = 4, Skin = "chiselflametal" },
        };

        internal static readonly float[] Hardness = { 1f, 1.5f, 2.5f };

        /// <summary>
        /// Тир стамески, нужный для жилы каждого вида.
        /// </summary>
        internal static readonly int[] NeedTier = { 1, 2, 1 };

        /// <summary>
        /// Reflective handle to object.MemberwiseClone. MakeChisel uses it to shallow-copy the
        /// knife's SharedData, so the chisel's names and stats are written to a separate object.
        /// </summary>
        private static readonly MethodInfo copy = AccessTools.Method(typeof(object), "MemberwiseClone");
        /// <summary>
        /// Chisel prefabs keyed by ChiselKind.Id. A null entry means the build found no knife, and
        /// the next Ensure tries again.
        /// </summary>
        private static readonly Dictionary<string, GameObject> chisels = new();

        /// <summary>
        /// Creates on first use a disabled holder that survives scene loads. Templates parented
        /// here stay inactive in the hierarchy while still usable as sources for Instantiate.
        /// </summary>
        static Transform Shelf()
        {
            if (shelf != null) return shelf;
            var holder = new GameObject("PT_RuneVein_Templates");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            return shelf = holder.transform;
        }

        /// <summary>
        /// The order matters: the vein needs the scene, the azurite vein is cloned from the vein,
        /// its drops need the PT_Azurite item, and chisels need the flint knife. A failure is
        /// logged and swallowed, so the game's own Awake goes on.
        /// </summary>
        private static void Ensure(ObjectDB db, ZNetScene scene)
        {
            try
            {
                // When ObjectDB wakes before any ZNetScene exists, scene is null and the vein
                // waits for a later call.
                if (vein == null && scene != null) vein = MakeVein(scene);
                if (vein != null) Content.Prefab(vein);
                if (azurite == null && vein != null) azurite = MakeAzurite(vein);
                // AzuriteDrops only fills an empty table, so repeating Ensure doesn't stack drops.
                if (azurite != null) { Content.Prefab(azurite); AzuriteDrops(db); }
                foreach (var k in Chisels)
                {
                    chisels.TryGetValue(k.Id, out var ch);
                    if (ch == null) chisels[k.Id] = ch = MakeChisel(db, scene, k);
                    if (ch == null) continue;
                    Content.Item(ch);
                    // Recipe reuses an existing recipe for the same item, so repeated calls update
                    // it rather than adding copies.
                    if (db != null) Recipe(db, scene, ch, k);
                }
            }
            catch (Exception e) { Plugin.Log?.LogError("Rune vein registration: " + e); }
        }

        /// <summary>
        /// Clones a vanilla fracturable rock and resizes it. It retextures the rock, lays fissure
        /// overlays on each chunk, and turns the result into a chunked vein that drops nothing.
        /// </summary>
        static GameObject MakeVein(ZNetScene scene)
        {
            GameObject mr4;
            // The source must carry MineRock5, whose per-chunk hit areas the vein and the Hit
            // prefix depend on.
            mr4 = scene.GetPrefab("Rock_3_frac") ?? scene.GetPrefab("rock4_copper_frac");
            if (mr4 == null || mr4.GetComponent<MineRock5>() == null)
            { Plugin.Log?.LogWarning("[Рунная жила] нет откалываемого камня-образца"); return null; }
            // Built inactive under the shelf and activated only at the end, after all edits.
            var go = UnityEngine.Object.Instantiate(mr4, Shelf());
            go.SetActive(false);
            go.name = Id;

            const float Stretch = 1.6f, Height = 1.9f;
            // Union of every renderer's bounds, taken before scaling.
            var b = new Bounds();
            bool first = true;
            foreach (var r in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (first) { b = r.bounds; first = false; } else b.Encapsulate(r.bounds);
            }
            // Scales to 1.9 units tall, then stretches height by 1.6. Example: a source 3.8 tall
            // gives inv 0.5 and scale (0.5, 0.8, 0.5), so the vein ends 3.04 tall. Sources under
            // 0.01 tall keep scale 1.
            float inv = b.size.y > 0.01f ? Height / b.size.y : 1f;
            go.transform.localScale = new Vector3(inv, inv * Stretch, inv);

            Material rock = null;
            // The club's first material serves as the base that ModelSwap.Material retextures.
            var club = ObjectDB.instance?.GetItemPrefab("Club") ?? scene.GetPrefab("Club");
            if (club != null)
                foreach (var r in club.GetComponentsInChildren<MeshRenderer>(true))
                    if (r.sharedMaterial != null) { rock = r.sharedMaterial; break; }
            // Без бандла камень остаётся, как был.
            var vein = Bundles.Loaded != null && Bundles.Loaded.LoadAsset<Texture2D>(
                "assets/pt/models/runeveintex/runeveintex_albedo.png") != null
                ? ModelSwap.Material(rock, "runeveintex", "Рунная жила") : null;
            // Every material slot on every renderer gets the vein material.
            if (vein != null)
                foreach (var r in go.GetComponentsInChildren<MeshRenderer>(true))
                {
                    var ms = r.sharedMaterials;
                    for (int i = 0; i < ms.Length; i++) ms[i] = vein;
                    r.sharedMaterials = ms;
                }

            // Four unlit transparent materials, each with a 512×512 texture from DrawFissures for
            // its index. If neither shader is found, no overlays are made.
            Shader plain = GameShaders.Find("Sprites/Default", "Unlit/Transparent");
            var mats = new Material[4];
            for (int i = 0; plain != null && i < mats.Length; i++)
            {
                mats[i] = new Material(plain)
                {
                    name = "PT_RuneVeinFissure_" + i,
                    mainTexture = BlueStonePrefabs.DrawFissures(512, 512, i)
                };
                if (mats[i].HasProperty("_Color")) mats[i].SetColor("_Color", Color.white);
                // Queue 3100 draws after the standard transparent queue (3000).
                mats[i].renderQueue = 3100;
            }
            // Каждый фиссурный меш поднят над своим куском на ~0,8%, чтобы не было мерцания.
            int quad = 0;
            // One overlay per collider that has a mesh and a renderer. It is parented to the
            // chunk, so it follows that chunk's transform and active state.
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
            {
                var f = c.GetComponent<MeshFilter>();
                var mr = c.GetComponent<MeshRenderer>();
                if (f == null || f.sharedMesh == null || mr == null || plain == null) continue;
                var fra = new GameObject("PT_RuneVeinFissures");
                fra.transform.SetParent(c.transform, false);
                fra.transform.localScale = Vector3.one * 1.008f;
                fra.AddComponent<MeshFilter>().sharedMesh = f.sharedMesh;
                var mrn = fra.AddComponent<MeshRenderer>();
                var fm = new Material[mr.sharedMaterials.Length];
                // Materials rotate by chunk. Example: chunk 5 with two slots gets mats[1] and
                // mats[2], since (5+0)%4=1 and (5+1)%4=2.
                for (int i = 0; i < fm.Length; i++) fm[i] = mats[(quad + i) % mats.Length];
                mrn.sharedMaterials = fm;
                mrn.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mrn.receiveShadows = false;
                fra.AddComponent<RuneVeinPulse>();
                quad++;
            }
            // Collapses the LOD group to one level with the old first level's renderers, culled
            // below 1.2% of screen height.
            var lg = go.GetComponent<LODGroup>();
            if (lg != null)
            {
                var lods = lg.GetLODs();
                lg.SetLODs(new[] { new LOD(0.012f, lods.Length > 0 ? lods[0].renderers : new Renderer[0]) });
                // b was measured before scaling, so its sizes are multiplied by inv, and height
                // also by Stretch.
                lg.size = Mathf.Max(b.size.x, b.size.y * Stretch, b.size.z) * inv;
            }

            // RuneVeinMark is the tag every patch below checks. The azurite vein, cloned from this
            // one, carries it too.
            go.AddComponent<RuneVeinMark>();
            var r5 = go.GetComponent<MineRock5>();
            r5.m_name = L.Id("piece.PT_RuneVein.name", "Rune vein");
            const float ChunkHealth = 60f;
            // Each chunk has 60 health. Chisel pierce damage is capped at the same value.
            r5.m_health = ChunkHealth;
            r5.m_minToolTier = ToolTier;
            r5.m_destroyedEffect = Pebbles(r5.m_destroyedEffect, "destroyed");
            r5.m_hitEffect = Pebbles(r5.m_hitEffect, "hit");
            // The plain vein drops nothing. AzuriteDrops fills the cloned copy of this empty table
            // for azurite.
            r5.m_dropItems = new DropTable { m_drops = new List<DropTable.DropData>(), m_dropMin = 0, m_dropMax = 0 };
            go.SetActive(true);
            Plugin.Log?.LogInfo($"[Рунная жила] фиссура на {mr4.name}: {quad} кусков с трещинами, масштаб {inv:0.##}, размер {Vector3.Scale(b.size * inv, new Vector3(1f, Stretch, 1f))}");
            return go;
        }

        /// <summary>
        /// Копия списка эффектов, где всё, кроме звуков, заменено уменьшенными клонами.
        /// </summary>
        static EffectList Pebbles(EffectList source, string what)
        {
            // A null list or null source is returned unchanged.
            if (source?.m_effectPrefabs == null) return source;
            // A new list is built rather than editing the one passed in.
            var copy = new EffectList { m_effectPrefabs = new EffectList.EffectData[source.m_effectPrefabs.Length] };
            for (int i = 0; i < source.m_effectPrefabs.Length; i++)
            {
                var d = source.m_effectPrefabs[i];
                var n = new EffectList.EffectData
                {
                    m_prefab = d.m_prefab, m_enabled = d.m_enabled, m_variant = d.m_variant,
                    m_attach = d.m_attach, m_follow = d.m_follow,
                    m_inheritParentRotation = d.m_inheritParentRotation, m_inheritParentScale = d.m_inheritParentScale,
                    m_multiplyParentVisualScale = d.m_multiplyParentVisualScale, m_randomRotation = d.m_randomRotation,
                    m_scale = d.m_scale, m_childTransform = d.m_childTransform
                };
                // Prefabs whose names begin with sfx_ are kept as they are; every other prefab is
                // cloned onto the shelf and shrunk.
                if (d.m_prefab != null && !d.m_prefab.name.StartsWith("sfx_"))
                {
                    var clone = UnityEngine.Object.Instantiate(d.m_prefab, Shelf());
                    clone.name = "PT_RuneVein_" + what + "_" + d.m_prefab.name;
                    Shrink(clone);
                    // Clones carrying a ZNetView are registered so the networked effect can be
                    // found by name like any prefab.
                    if (clone.GetComponent<ZNetView>() != null) Content.Prefab(clone);
                    n.m_prefab = clone;
                    Plugin.Log?.LogInfo($"[Рунная жила] эффект {what}: {d.m_prefab.name} -> мелкие камешки цвета жилы");
                }
                copy.m_effectPrefabs[i] = n;
            }
            return copy;
        }

        /// <summary>
        /// Multiplies particle start size by 0.3, per axis too when 3D; a start size of 0.5 becomes
        /// 0.15. Rigidbody debris shrinks by the same factor. Mesh particles and mesh renderers
        /// take the slate colour.
        /// </summary>
        static void Shrink(GameObject fx)
        {
            foreach (var ps in fx.GetComponentsInChildren<ParticleSystem>(true))
            {
                var m = ps.main;
                m.startSizeMultiplier *= PebbleScale;
                if (m.startSize3D)
                {
                    m.startSizeXMultiplier *= PebbleScale;
                    m.startSizeYMultiplier *= PebbleScale;
                    m.startSizeZMultiplier *= PebbleScale;
                }
                var r = ps.GetComponent<ParticleSystemRenderer>();
                if (r != null && r.renderMode == ParticleSystemRenderMode.Mesh)
                    m.startColor = new ParticleSystem.MinMaxGradient(Slate);
            }
            foreach (var rb in fx.GetComponentsInChildren<Rigidbody>(true))
                rb.transform.localScale *= PebbleScale;
            foreach (var mr in fx.GetComponentsInChildren<MeshRenderer>(true))
                foreach (var m in mr.materials)
                    if (m != null && m.HasProperty("_Color")) m.SetColor("_Color", Slate);
            foreach (var r in fx.GetComponentsInChildren<ParticleSystemRenderer>(true))
                if (r.renderMode == ParticleSystemRenderMode.Mesh)
                    foreach (var m in r.materials)
                        if (m != null && m.HasProperty("_Color")) m.SetColor("_Color", Slate);
        }

        /// <summary>
        /// Matches by drop prefab name first. An item with a drop prefab that is not a chisel
        /// returns null without the name check. Items without a drop prefab are compared by shared
        /// m_name against each chisel prefab.
        /// </summary>
        internal static ChiselKind ChiselOf(ItemDrop.ItemData it)
        {
            if (it == null) return null;
            var prefabName = it.m_dropPrefab?.name;
            if (prefabName != null)
            {
                foreach (var k in Chisels) if (k.Id == prefabName) return k;
                return null;
            }
            foreach (var k in Chisels)
            {
                var proto = ObjectDB.instance?.GetItemPrefab(k.Id)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                if (proto != null && proto.m_name == it.m_shared?.m_name) return k;
            }
            return null;
        }

        public static bool IsAzurite(Component c) =>
            c != null && c.GetComponent<AzuriteMark>() != null;

        /// <summary>
        /// The kind is clamped into NeedTier's range, so -1 counts as 0. Example: kind 1 needs tier
        /// 2, so bronze is skipped. The others count if their shared name or their English or
        /// Russian display name is a known recipe.
        /// </summary>
        public static bool KnowsChiselFor(Player p, int kind)
        {
            if (p == null || ObjectDB.instance == null) return false;
            int need = NeedTier[Mathf.Clamp(kind, 0, NeedTier.Length - 1)];
            foreach (var k in Chisels)
            {
                if (k.Tier < need) continue;
                var prefab = ObjectDB.instance.GetItemPrefab(k.Id)?.GetComponent<ItemDrop>();
                if (prefab != null && p.IsRecipeKnown(prefab.m_itemData.m_shared.m_name)) return true;
                if (p.IsRecipeKnown(k.Name) || p.IsRecipeKnown(k.Ru)) return true;
            }
            return false;
        }

        /// <summary>
        /// Удар стамеской по чужому камню вне жилы, который не берётся как карьер.
        /// </summary>
        internal static bool ChiselOutsideVein(Component target, HitData hit)
        {
            // True for a chisel strike on something that is not a vein when Quarry declines it.
            // When Quarry accepts, it has already rewritten the hit as a pickaxe strike.
            if (target == null || hit == null || target.GetComponent<RuneVeinMark>() != null) return false;
            return ChiselOf((hit.GetAttacker() as Humanoid)?.GetCurrentWeapon()) != null && !Quarry(target, hit);
        }

        /// <summary>
        /// Стамеска локального игрока по камню или руде, если у него открыта добыча камня для этой залежи.
        /// </summary>
        internal static bool Quarry(Component target, HitData hit)
        {
            // Only hits made by the local player count. On success the hit becomes pure pickaxe
            // damage equal to the chisel's Power, at the chisel's tier.
            if (target == null || hit == null || target.GetComponent<RuneVeinMark>() != null) return false;
            var player = Player.m_localPlayer;
            if (player == null || hit.GetAttacker() != player) return false;
            var tool = ChiselOf(player.GetCurrentWeapon());
            if (tool == null) return false;
            var subject = DepositOf(target);
            if (subject == Subject.None) return false;
            var stats = Progress.Current?.Stats;
            // Requires a positive Quarrying stat for this deposit's subject.
            if (stats == null || stats.Get(Stat.Quarrying, Subjects.Of(new[] { subject })) <= 0f) return false;
            hit.m_damage = new HitData.DamageTypes { m_pickaxe = tool.Power };
            hit.m_toolTier = (short)tool.Tier;
            return true;
        }

        internal static Subject DepositOf(Component c)
        {
            // Reads the drop table from MineRock5, MineRock or DropOnDestroyed. Any drop ending in
            // Ore, containing Scrap, or named Softtissue makes the deposit Ore at once. Example:
            // Stone then CopperOre gives Ore.
            var table = (c as MineRock5)?.m_dropItems
                ?? (c as MineRock)?.m_dropItems
                ?? c.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed;
            bool rock = c is MineRock5 || c is MineRock;
            bool stone = false;
            if (table?.m_drops != null)
                foreach (var d in table.m_drops)
                {
                    var name = d.m_item != null ? d.m_item.name : null;
                    if (string.IsNullOrEmpty(name)) continue;
                    if (name.EndsWith("Ore") || name.Contains("Scrap") || name == "Softtissue") return Subject.Ore;
                    if (name == "Stone" || name == "Grausten" || name == "BlackMarble" || name == "Flint") stone = true;
                }
            // A Destructible that WeakSpots maps to an ore table also counts as Ore.
            if (c is Destructible des && WeakSpots.OreTable(des) != null) return Subject.Ore;
            if (stone || rock) return Subject.Stone;
            // With no telling drops, a Destructible that takes pickaxe damage but is immune to
            // chopping counts as stone.
            var dm = (c as Destructible)?.m_damages;
            if (dm.HasValue && dm.Value.m_pickaxe != HitData.DamageModifier.Immune && dm.Value.m_chop == HitData.DamageModifier.Immune)
                return Subject.Stone;
            return Subject.None;
        }

        /// <summary>
        /// Clones the flint knife, deactivates it, and clones its item data. It then shallow-copies
        /// SharedData so the edits below stay off the knife's shared data.
        /// </summary>
        static GameObject MakeChisel(ObjectDB db, ZNetScene scene, ChiselKind k)
        {
            var proto = db?.GetItemPrefab("KnifeFlint") ?? scene?.GetPrefab("KnifeFlint");
            if (proto == null) return null;
            var go = UnityEngine.Object.Instantiate(proto, Shelf());
            go.SetActive(false);
            go.name = k.Id;
            var drop = go.GetComponent<ItemDrop>();
            drop.m_itemData = drop.m_itemData.Clone();
            drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)copy.Invoke(drop.m_itemData.m_shared, null);
            // Pointing the drop prefab at this clone, named k.Id, is what lets ChiselOf recognise
            // the item.
            drop.m_itemData.m_dropPrefab = go;
            var s = drop.m_itemData.m_shared;
            s.m_icons = (Sprite[])s.m_icons.Clone();
            s.m_name = L.Id("item." + k.Id + ".name", k.Name);
            s.m_description = L.Id("item." + k.Id + ".description", k.Desc);
            s.m_skillType = Skills.SkillType.None;
            // Pierce equals Power up to one chunk's health: bronze 25 gives 25, flametal 150 gives
            // 60.
            float pierce = Mathf.Min(k.Power, ChunkHealth);
            s.m_damages = new HitData.DamageTypes { m_pickaxe = k.Power, m_pierce = pierce };
            s.m_damagesPerLevel = default;
            // Takes the flint spear's attack when available, otherwise keeps the knife's.
            var spear = db?.GetItemPrefab("SpearFlint") ?? scene?.GetPrefab("SpearFlint");
            var spearDrop = spear?.GetComponent<ItemDrop>();
            if (spearDrop?.m_itemData?.m_shared?.m_attack != null)
                s.m_attack = spearDrop.m_itemData.m_shared.m_attack.Clone();
            s.m_attack.m_speedFactor = 0f;
            s.m_secondaryAttack = new Attack { m_attackAnimation = "" };
            // The item's own tier is 0. Vein hits are raised by the Hit prefix, and quarry hits
            // are set by Quarry.
            s.m_toolTier = 0;
            s.m_maxQuality = 4;
            s.m_useDurability = true;
            // Durability grows 50 per quality level; bronze is 120 at level 1. A new item starts
            // full.
            s.m_maxDurability = k.Durability;
            s.m_durabilityPerLevel = 50f;
            s.m_useDurabilityDrain = 1f;
            drop.m_itemData.m_durability = s.m_maxDurability;
            ModelSwap.Dress(go, "magicchisel", 0.12f, "Стамеска", true);
            if (k.Skin != null) SkinModel(go, k.Skin);
            // Falls back to the bronze chisel icon; if neither loads, the knife's icons remain.
            var icon = UiKit.LoadSprite("PassiveTree.item." + k.Id + ".png", 100f, null)
                ?? UiKit.LoadSprite("PassiveTree.item.PT_MagicChisel.png", 100f, null);
            if (icon != null) s.m_icons = new[] { icon };
            go.SetActive(true);
            return go;
        }

        /// <summary>
        /// Перекраска модели стамески своей картой из бандла.
        /// </summary>
        static void SkinModel(GameObject go, string skin)
        {
            // Renderers whose names start with PT_Model_ each get new per-slot material copies
            // with the skin texture. DontDestroyOnLoad keeps them alive across scene loads.
            var tex = Bundles.Loaded?.LoadAsset<Texture2D>("assets/pt/models/" + skin + "/" + skin + "_albedo.png");
            if (tex == null) { Plugin.Log?.LogWarning("[Стамеска] нет карты " + skin); return; }
            foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!mr.name.StartsWith("PT_Model_")) continue;
                var ms = mr.sharedMaterials;
                for (int i = 0; i < ms.Length; i++)
                {
                    if (ms[i] == null) continue;
                    var m = new Material(ms[i]) { name = ms[i].name + "_" + skin };
                    m.mainTexture = tex;
                    if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
                    UnityEngine.Object.DontDestroyOnLoad(m);
                    ms[i] = m;
                }
                mr.sharedMaterials = ms;
            }
        }

        /// <summary>
        /// Uses the forge prefab's station, or else the first recipe's station named $piece_forge.
        /// With no forge, no recipe is made.
        /// </summary>
        static void Recipe(ObjectDB db, ZNetScene scene, GameObject item, ChiselKind k)
        {
            var drop = item.GetComponent<ItemDrop>();
            var forge = scene?.GetPrefab("forge")?.GetComponent<CraftingStation>();
            if (forge == null)
                foreach (var r in db.m_recipes)
                    if (r.m_craftingStation != null && r.m_craftingStation.m_name == "$piece_forge")
                    { forge = r.m_craftingStation; break; }
            if (forge == null) return;

            // Wood 2 (+1 per level), hide 2 (+1), metal MetalAmount (+half). Example iron: Wood 2,
            // TrollHide 2, Iron 6, plus 1, 1 and 3 per upgrade.
            var names = new[] { "Wood", k.Hide, k.Metal };
            var amounts = new[] { 2, 2, k.MetalAmount };
            var perLevel = new[] { 1, 1, k.MetalAmount / 2 };
            var reqs = new Piece.Requirement[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                var res = db.GetItemPrefab(names[i])?.GetComponent<ItemDrop>();
                // A missing resource item aborts the recipe entirely.
                if (res == null) return;
                reqs[i] = new Piece.Requirement { m_resItem = res, m_amount = amounts[i], m_amountPerLevel = perLevel[i] };
            }

            Recipe recipe = null;
            foreach (var r in db.m_recipes)
                if (r != null && r.m_item == drop) { recipe = r; break; }
            // An existing recipe for this item is updated in place; only a new one is passed to
            // Content.Recipe.
            bool fresh = recipe == null;
            if (fresh)
            {
                recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = item.name + "_Recipe";
            }
            recipe.m_item = drop;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = forge;
            recipe.m_repairStation = forge;
            recipe.m_minStationLevel = k.Station;
            recipe.m_resources = reqs;
            if (fresh) Content.Recipe(recipe);
        }

        /// <summary>
        /// Азуритовая жила: копия рунной, куски которой заменены кусками модели из бандла.
        /// </summary>
        static GameObject MakeAzurite(GameObject template)
        {
            // Loads consecutively numbered chunk meshes 00 to 63, stopping at the first gap.
            var meshes = new List<Mesh>();
            for (int i = 0; i < 64; i++)
            {
                var mesh = Bundles.Loaded?.LoadAsset<Mesh>("assets/pt/models/azuritechunks/azuritechunks_chunk" + i.ToString("00") + "_mesh.asset");
                if (mesh == null) break;
                meshes.Add(mesh);
            }
            if (meshes.Count == 0)
            { Plugin.Log?.LogWarning("[Азуритовая жила] кусков модели в бандле нет"); return null; }

            var go = UnityEngine.Object.Instantiate(template, Shelf());
            go.SetActive(false);
            go.name = AzuriteId;

            // Measures only renderers that have colliders, which are the old chunks. It then
            // destroys every collider object except the root. DestroyImmediate removes them now
            // rather than at end of frame, so only the new chunks exist when the template is
            // activated.
            var b = new Bounds();
            bool first = true;
            foreach (var r in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r.GetComponent<Collider>() == null) continue;
                if (first) { b = r.bounds; first = false; } else b.Encapsulate(r.bounds);
            }
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
                if (c.gameObject != go) UnityEngine.Object.DestroyImmediate(c.gameObject);

            // Union of all chunk mesh bounds in model space.
            var mb = meshes[0].bounds;
            foreach (var m in meshes) mb.Encapsulate(m.bounds);

            var chunks = new GameObject("PT_AzuriteChunks");
            chunks.transform.SetParent(go.transform, false);
            // The model's Z axis is turned to point up and scaled so its Z size equals the old
            // chunks' height. Example: 3.04 over 2 gives 1.52. Dividing by the root's lossy scale
            // offsets the scale the root inherits from the vein template.
            var rot = Quaternion.FromToRotation(Vector3.forward, Vector3.up);
            float scale = b.size.y / Mathf.Max(1e-6f, mb.size.z);
            var lossy = go.transform.lossyScale;
            chunks.transform.localRotation = rot;
            chunks.transform.localScale = new Vector3(scale / lossy.x, scale / lossy.y, scale / lossy.z);
            // World-space box of the rotated, scaled model, built from its eight corners.
            var rb = new Bounds(rot * mb.center * scale, Vector3.zero);
            for (int i = 0; i < 8; i++)
                rb.Encapsulate(rot * (mb.center + Vector3.Scale(mb.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))) * scale);
            // Низ модели ставится на низ прежних кусков, по центру.
            var offset = new Vector3(b.center.x, b.min.y, b.center.z) - new Vector3(rb.center.x, rb.min.y, rb.center.z);
            // The offset is converted into the root's local space before being applied.
            chunks.transform.localPosition = go.transform.InverseTransformPoint(offset);

            Material rock = null;
            var club = ObjectDB.instance?.GetItemPrefab("Club") ?? ZNetScene.instance?.GetPrefab("Club");
            if (club != null)
                foreach (var r in club.GetComponentsInChildren<MeshRenderer>(true))
                    if (r.sharedMaterial != null) { rock = r.sharedMaterial; break; }

            // The plain, corrupt and holy materials are kept in AzuriteState. The plain one is
            // used directly, so ModelSwap.Material must return one here.
            var plain = ModelSwap.Material(rock, "azuritefault", "Азуритовая жила");
            if (plain.HasProperty("_Glossiness")) plain.SetFloat("_Glossiness", 0.15f);
            AzuriteState.Plain = plain;
            AzuriteState.Corrupt = ModelSwap.Material(rock, "azuritefaultcorrupt", "Осквернённая азуритовая жила");
            if (AzuriteState.Corrupt.HasProperty("_Glossiness")) AzuriteState.Corrupt.SetFloat("_Glossiness", 0.15f);
            AzuriteState.Holy = ModelSwap.Material(rock, "azuritefaultdivine", "Божественная азуритовая жила");
            if (AzuriteState.Holy.HasProperty("_Glossiness")) AzuriteState.Holy.SetFloat("_Glossiness", 0.15f);
            foreach (var m in new[] { plain, AzuriteState.Corrupt, AzuriteState.Holy })
                if (m != null && m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.white * VeinGlow);

            // Each mesh becomes its own chunk with a renderer and a MeshCollider on the template's
            // layer.
            for (int i = 0; i < meshes.Count; i++)
            {
                var piece = new GameObject("chunk" + i.ToString("00")) { layer = template.layer };
                piece.transform.SetParent(chunks.transform, false);
                piece.AddComponent<MeshFilter>().sharedMesh = meshes[i];
                piece.AddComponent<MeshRenderer>().sharedMaterial = plain;
                piece.AddComponent<MeshCollider>().sharedMesh = meshes[i];
            }

            // One LOD level with no renderers, sized by the unscaled world bounds.
            var lg = go.GetComponent<LODGroup>() ?? go.AddComponent<LODGroup>();
            lg.SetLODs(new[] { new LOD(0.012f, new Renderer[0]) });
            lg.size = Mathf.Max(b.size.x, b.size.y, b.size.z);

            if (go.GetComponent<AzuriteMark>() == null) go.AddComponent<AzuriteMark>();
            if (go.GetComponent<AzuriteState>() == null) go.AddComponent<AzuriteState>();
            go.GetComponent<MineRock5>().m_name = L.Id("piece.PT_AzuriteVein.name", "Azurite vein");
            go.SetActive(true);
            Plugin.Log?.LogInfo($"[Азуритовая жила] {meshes.Count} кусков, высота {b.size.y:0.##}");
            return go;
        }

        /// <summary>
        /// Fills the azurite vein's table only when it is empty and PT_Azurite exists; otherwise a
        /// later Ensure tries again. With drop chance 0.75, a roll gives one entry of 1–2 azurite
        /// three times in four.
        /// </summary>
        static void AzuriteDrops(ObjectDB db)
        {
            var r5 = azurite != null ? azurite.GetComponent<MineRock5>() : null;
            if (r5 == null || (r5.m_dropItems != null && r5.m_dropItems.m_drops != null && r5.m_dropItems.m_drops.Count > 0)) return;
            var item = db?.GetItemPrefab("PT_Azurite") ?? ZNetScene.instance?.GetPrefab("PT_Azurite");
            if (item == null) return;
            r5.m_dropItems = new DropTable
            {
                m_drops = new List<DropTable.DropData>
                {
                    new DropTable.DropData { m_item = item, m_stackMin = 1, m_stackMax = 2, m_weight = 1f }
                },
                m_dropMin = 1, m_dropMax = 1, m_dropChance = PieceChance
            };
        }

        /// <summary>
        /// Ставит жилу в четырёх метрах перед игроком.
        /// </summary>
        public static bool Spawn(Player p, string id = Id, bool corrupt = false, int kind = -1)
        {
            // Places the vein 4 m ahead, snapped to solid ground when found, with random yaw. A
            // corrupt spawn without a kind becomes kind 1; a positive kind is used as given. The
            // new instance is stored in Last.
            if (p == null) return false;
            var prefab = ZNetScene.instance?.GetPrefab(id);
            if (prefab == null) return false;
            var pos = p.transform.position + p.transform.forward * 4f;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out float height, 1000))
                pos.y = height;
            Last = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            if (Last != null && (corrupt || kind > 0))
                AzuriteState.SetKind(Last, kind > 0 ? kind : 1);
            return Last != null;
        }

        /// <summary>
        /// Each of these three hooks runs Ensure, whichever of ObjectDB and ZNetScene wakes first.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        static class DB_Awake
        {
            static void Postfix(ObjectDB __instance) => RuneVein.Ensure(__instance, ZNetScene.instance);
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        static class DB_Copy
        {
            static void Postfix(ObjectDB __instance) => RuneVein.Ensure(__instance, ZNetScene.instance);
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class Scene_Awake
        {
            static void Postfix(ZNetScene __instance) => RuneVein.Ensure(ObjectDB.instance, __instance);
        }

        /// <summary>
        /// По жиле бьёт только стамеска достаточного тира; по азуритовой — всегда в верхний целый кусок.
        /// </summary>
        [HarmonyPatch(typeof(MineRock5), "Damage")]
        static class Hit
        {
            /// <summary>
            /// Runs first and affects only objects tagged RuneVeinMark. On the azurite vein the hit
            /// is redirected to the highest chunk that still has health and an active collider;
            /// radius 0 confines it to that chunk.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static void Prefix(MineRock5 __instance, HitData hit)
            {
                if (__instance == null || hit == null) return;
                if (__instance.GetComponent<RuneVeinMark>() == null) return;
                if (__instance.GetComponent<AzuriteMark>() != null && __instance.m_hitAreas != null)
                {
                    MineRock5.HitArea pick = null;
                    float bestY = float.MinValue;
                    foreach (var a in __instance.m_hitAreas)
                    {
                        if (a == null || a.m_health <= 0f) continue;
                        var c = a.m_collider;
                        if (c == null || !c.gameObject.activeInHierarchy) continue;
                        float y = c.bounds.center.y;
                        if (y > bestY) { bestY = y; pick = a; }
                    }
                    if (pick != null)
                    {
                        hit.m_hitCollider = pick.m_collider;
                        hit.m_radius = 0f;
                        hit.m_point = pick.m_collider.bounds.center;
                    }
                }
                var attacker = hit.GetAttacker() as Humanoid;
                var tool = RuneVein.ChiselOf(attacker != null ? attacker.GetCurrentWeapon() : null);
                // Plain veins use index 0, so they need tier 1. Azurite uses its kind clamped to
                // 0–2.
                int need = __instance.GetComponent<AzuriteMark>() != null
                    ? Mathf.Clamp(AzuriteState.KindOf(__instance.gameObject), 0, 2) : 0;
                // A chisel that qualifies deals pure pickaxe damage and reaches tier 9 to pass
                // m_minToolTier. Anything else gets tier 0, so the strike is refused.
                if (tool != null && tool.Tier >= NeedTier[need])
                {
                    float p = tool.Power;
                        hit.m_damage = new HitData.DamageTypes { m_pickaxe = p };
                    hit.m_toolTier = (short)Mathf.Max(hit.m_toolTier, ToolTier);
                }
                else hit.m_toolTier = 0;
            }
        }

        /// <summary>
        /// Runs on Damage of both rock types. A chisel strike outside a vein that Quarry declines
        /// has its damage cleared and skips the original method. Quarried strikes continue as
        /// pickaxe hits.
        /// </summary>
        [HarmonyPatch]
        static class ChiselOnlyAzurite
        {
            static Comp TargetMethods()
            {
                yield return AccessTools.Method(typeof(MineRock5), "Damage");
                yield return AccessTools.Method(typeof(MineRock), "Damage");
            }

            [HarmonyPriority(Priority.First)]
            static bool Prefix(Component __instance, HitData hit)
            {
                if (!RuneVein.ChiselOutsideVein(__instance, hit)) return true;
                hit.m_damage = default;
                hit.m_toolTier = 0;
                return false;
            }
        }

        /// <summary>
        /// On the owner's RPC the hit is dropped entirely. Quarry accepts only hits from the local
        /// player, so here a chisel strike passes only when the local player made it and has
        /// quarrying for the deposit.
        /// </summary>
        [HarmonyPatch]
        static class ChiselOnlyAzuriteOwner
        {
            static Comp TargetMethods()
            {
                yield return AccessTools.Method(typeof(MineRock5), "RPC_Damage");
                yield return AccessTools.Method(typeof(MineRock), "RPC_Hit");
            }

            [HarmonyPriority(Priority.First)]
            static bool Prefix(Component __instance, HitData hit)
            {
                return !RuneVein.ChiselOutsideVein(__instance, hit);
            }
        }

        /// <summary>
        /// For destructibles only the pickaxe damage and tier are cleared, so other damage such as
        /// the chisel's pierce still applies.
        /// </summary>
        [HarmonyPatch(typeof(Destructible), "Damage")]
        static class ChiselNoPickOnDestructible
        {
            [HarmonyPriority(Priority.First)]
            static void Prefix(Destructible __instance, HitData hit)
            {
                if (RuneVein.ChiselOutsideVein(__instance, hit))
                {
                    hit.m_damage.m_pickaxe = 0f;
                    hit.m_toolTier = 0;
                }
            }
        }
    }
}
