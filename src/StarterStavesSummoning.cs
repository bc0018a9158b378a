using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Loot;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class StarterStaves
    {
        // Посохи призыва: свой призванный, своя модель и иконка, рецепт под свою ступень верстака
        public const string BoneCall = "PT_StaffBoneCall";
        public const string GraveCall = "PT_StaffGraveCall";
        public const string BarrowCall = "PT_StaffBarrowCall";
        public const string FrostboneCall = "PT_StaffFrostboneCall";
        public const string WarboneCall = "PT_StaffWarboneCall";

        public const string BoneThrall = "PT_BoneThrall";
        public const string GraveThrall = "PT_GraveThrall";

        /// <summary>
        /// Minion health grows 25% per quality above 1. Quality 3 means ×1.5.
        /// </summary>
        public const float ThrallQualityStep = 0.25f;
        /// <summary>
        /// Reserve grows 15% per quality above 1. Quality 3 means ×1.3 before efficiency.
        /// </summary>
        public const float ReserveQualityStep = 0.15f;

        internal static readonly Call[] Calls =
        {
            new Call { Id = BoneCall, Name = "Посох костяников", About = "Костяники - падальщики и стражи темницы, о двух видах и трёх жизнях. Призывает костеника: атакует, разрывает туши, под бурей даёт дуба, грабит мусор и металл. Вид и здоровье - от места находки. Не уходит и обороняет, пока горит кость. Классический пинок из-за спины не взводит автатаку.", Thrall = BoneThrall, ThrallName = "Костяник", Fists = "PT_FistBone", Scale = 1f, Health = 6000, Blunt = 30, Slash = 20, Bench = 1, Life = -1f, Stamina = 12f, Mats = new[] { "BoneFragments", "Wood", "TrophySkeleton", "Crystal" }, Amounts = new[] { 10, 13, 16, 4 }, Upgrades = new[] { 5, 5, 5, 4 } },
            new Call { Id = GraveCall, Name = "Посох могилы", About = "Могильник земляной и гремучий (Blame Base) - ходячая форма из комода со дна, хвост хрящей за ним: разрывает туши земляные и болотные, дрожит в бурю, копит урон. Вид и здоровье - от места находки. Без формы у залы фойе трогает только цедящих.", Thrall = GraveThrall, ThrallName = "Могильник", Fists = "PT_FistGrave", Scale = 1f, Health = 4000, Blunt = 25, Slash = 25, Bench = 4, Life = 600f, Stamina = 12f, Mats = new[] { "Resin", "Wood", "TrophySkeleton", "Ruby" }, Amounts = new[] { 11, 6, 22, 9 }, Upgrades = new[] { 5, 1, 10, 5 } },
            new Call { Id = FrostboneCall, Name = "Посох костей стужи", About = "Кость мороза: воров и скелетов быстрее, и дыхание стужи мрачнее. Призывает мороз умер, кость Вары, стрелу, дыхание и мрак.\nВо второй ступени кости сильнее в полтора, и уйдя недалеко, мёртвый выпускает омут (Frostbone 1.1.1).\nОборотня не сломать, и ветки дробь лапы: это про кость Камнедера.", Model = "frostbonecall", Thrall = "PT_FrostboneThrall", ThrallName = "Стужник", Fists = "PT_FistFrostbone", Scale = 1.2f, Health = 90000, Blunt = 40, Slash = 30, Stage = EnemyDifficulty.Stage.GuardianOfSacrifice, Bench = 7, Life = -1f, Stamina = 12f, Mats = new[] { "BoneFragments", "CopperOre", "FreezeGland", "DragonTear", "SeekerClaw" }, Amounts = new[] { 9, 12, 18, 3, 3 }, Upgrades = new[] { 5, 5, 5, 2, 3 } },
            new Call { Id = WarboneCall, Name = "Посох костей битвы", About = "Кость битв верховой: старый боец, с ним окружение бегает быстрее, и чужие мертвецы слушают мёртвого. Зовёт ревосов мёртвая и князя Дворфа пробуждённый, щит, пытки и клювы.\nВо второй ступени кости сильнее в полтора, и мёртвый вынимает мёртвецов из земли под собой (Warbone 1.0.1).\nОборотня не вычерпнуть, и ветки пилы его дерева: это про кость Камнедера.", Model = "warbonecall", Thrall = "PT_WarboneThrall", ThrallName = "Рефлексус", Fists = "PT_FistWarbone", Scale = 1.6f, Health = 90000, Blunt = 40, Slash = 30, Stage = EnemyDifficulty.Stage.GuardianOfSacrifice, Bench = 7, Life = -1f, Stamina = 12f, Mats = new[] { "BoneFragments", "Stone", "TrophyKing", "DragonTear", "Needle" }, Amounts = new[] { 9, 12, 3, 3, 5 }, Upgrades = new[] { 5, 5, 2, 3, 4 } },
        };

        static readonly Dictionary<string, GameObject> summon = new Dictionary<string, GameObject>();

        internal sealed class Call
        {
            public string Id, Name, About;
            public string Thrall, ThrallName, Fists;
            public string Weapon, Shield;
            public EnemyDifficulty.Stage Stage;
            public bool Elite;
            public float Scale;
            public float Health, Blunt, Slash;
            public float Life;
            public float Stamina;
            public int Bench;
            public string[] Mats;
            public int[] Amounts, Upgrades;
            public string Model = "staffbonecall";
        }

        internal static Call CallOf(string id)
        {
            foreach (Call c in Calls) if (c.Id == id) return c;
            return null;
        }

        internal static Call CallOfThrall(string prefab)
        {
            foreach (Call c in Calls) if (c.Thrall == prefab) return c;
            return null;
        }

        public static bool IsSummonStaff(ItemDrop.ItemData it)
        {
            // Vanilla staves count when their attack spawns a creature, even without an entry in
            // Calls.
            return it?.m_shared != null && ((it.m_dropPrefab != null && CallOf(it.m_dropPrefab.name) != null) || AttackSummons(it.m_shared.m_attack));
        }

        // Призванный, посох и рецепт на верстаке для каждого посоха призыва
        static void EnsureCalls(ObjectDB db, ZNetScene scene)
        {
            try
            {
                foreach (Call c in Calls)
                {
                    // The thrall is built before the staff. It needs only a scene, while the staff
                    // also takes its look from the fireball.
                    GameObject item = Thrall(db, scene, c);
                    GameObject prefab = SummonStaff(db, scene, c);
                    if (item != null) Content.Prefab(item);
                    if (prefab != null) Content.Item(prefab);
                    if (db != null && prefab != null)
                    {
                        CraftingStation bench = scene?.GetPrefab("piece_workbench")?.GetComponent<CraftingStation>();
                        if (bench == null)
                        {
                            foreach (Recipe r in db.m_recipes)
                                if (r.m_craftingStation != null && r.m_craftingStation.m_name == "$piece_workbench") { bench = r.m_craftingStation; break; }
                        }
                        if (bench != null) Recipe(db, prefab, bench, c.Mats, c.Amounts, c.Upgrades, c.Bench);
                    }
                }
            }
            catch (Exception e) { Plugin.Log?.LogError("Summon staves registration: " + e); }
        }

        // Посох призыва - копия ванильного посоха мёртвых со своим именем, иконкой и моделью
        static GameObject SummonStaff(ObjectDB db, ZNetScene scene, Call c)
        {
            GameObject existing;
            // Each staff is built once. Later database passes reuse it and only add the recipe.
            if (summon.TryGetValue(c.Id, out existing) && existing != null) return existing;
            GameObject skeleton = Find(db, scene, "StaffSkeleton");
            if (skeleton == null) return null;
            GameObject prefab = Clone(skeleton, c.Id, c.Name, Skills.SkillType.BloodMagic, c.Stamina, 0f, 0f);
            var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_description = L.Id("item." + c.Id + ".about", c.About);
            shared.m_damagesPerLevel = shared.m_damages = new HitData.DamageTypes();
            // The staff fires nothing on its own. Summon_Cast creates the minions when the attack
            // triggers.
            shared.m_attack.m_attackType = Attack.AttackType.None;
            shared.m_attack.m_attackProjectile = null;
            shared.m_attack.m_attackHealthPercentage = 0f;
            WeaponAffixes.Register(c.Id, WeaponKind.BloodMagic);
            Sprite icon = UiKit.LoadSprite("PassiveTree.item." + c.Id + ".png", 100f, null);
            // The cast to object skips Unity's null check on the loaded sprite. Staves without
            // their own icon use the Bone Call icon.
            if ((object)icon == null) icon = UiKit.LoadSprite("PassiveTree.item.PT_StaffBoneCall.png", 100f, null);
            if (icon != null) shared.m_icons = new[] { icon };
            if (c.Model != null)
            {
                GameObject reference = Find(db, scene, "StaffFireball");
                if ((object)reference != null)
                {
                    var im = reference.GetComponent<ItemDrop>().m_itemData.m_shared;
                    // These fields are copied together, so the custom model is held and swung like
                    // the fireball staff.
                    shared.m_itemType = im.m_itemType;
                    shared.m_animationState = im.m_animationState;
                    shared.m_attachOverride = im.m_attachOverride;
                    shared.m_attack.m_attackAnimation = im.m_attack.m_attackAnimation;
                    shared.m_attack.m_attackRandomAnimations = im.m_attack.m_attackRandomAnimations;
                    shared.m_attack.m_attackChainLevels = im.m_attack.m_attackChainLevels;
                    DressStaff(prefab, c.Model, reference);
                }
            }
            summon[c.Id] = prefab;
            return prefab;
        }

        internal static float StaffGripShift = 0f;
        internal static float StaffWidthFit = 0.01f;
        internal const float StaffSize = 0.8f;   // общий размер модели относительно подогнанного
        const float VanillaHeadWidth = 0.31f;    // ширина навершия, если её не измерить
        static readonly Dictionary<Transform, (Vector3 pos, Vector3 scale)> staffBase = new Dictionary<Transform, (Vector3, Vector3)>();
        static readonly System.Reflection.MethodInfo attackStamina = AccessTools.Method(typeof(Attack), "GetAttackStamina");

        internal const float Endless = -1f;   // призванный не стареет

        static EffectList spawnFx;     // облачко появления призванного

        // Своя модель из бандла встаёт в гнездо посоха: длина по ванильной модели,
        // ширина навершия - по ванильному навершию
        static void DressStaff(GameObject item, string dir, GameObject reference)
        {
            Mesh mesh = Bundles.Loaded?.LoadAsset<Mesh>("assets/pt/models/" + dir + "/" + dir + "_mesh.asset");
            // The mesh must be readable, because its vertices are read below.
            if (mesh == null || !mesh.isReadable)
            {
                Plugin.Log?.LogWarning("[Посох призыва] модели " + dir + " в бандле нет - остаётся ванильная");
                return;
            }
            Transform attach = item.transform.Find("attach") ?? item.transform;
            Transform frame = reference != null ? (reference.transform.Find("attach") ?? reference.transform) : attach;

            // Самая крупная сетка ванильного посоха
            MeshFilter head = null;
            foreach (MeshFilter mf in frame.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                if (head != null)
                {
                    float size = mf.sharedMesh.bounds.size.sqrMagnitude * mf.transform.lossyScale.sqrMagnitude;
                    float best = head.sharedMesh.bounds.size.sqrMagnitude * head.transform.lossyScale.sqrMagnitude;
                    // !(size > best) keeps the first mesh on a tie and also skips NaN sizes.
                    if (!(size > best)) continue;
                }
                head = mf;
            }
            if (head == null) return;
            if (frame != attach)
            {
                // The attach pose is copied from the reference, so measurements taken in the
                // reference frame hold for this attach.
                attach.localPosition = frame.localPosition;
                attach.localRotation = frame.localRotation;
                attach.localScale = frame.localScale;
            }

            // Рамка ванильной модели в осях гнезда: длинная ось и её направление
            Bounds meshBounds = head.sharedMesh.bounds;
            Matrix4x4 toFrame = frame.worldToLocalMatrix * head.transform.localToWorldMatrix;
            Bounds framed = new Bounds(toFrame.MultiplyPoint3x4(meshBounds.center), Vector3.zero);
            // All 8 box corners are transformed, because a rotated box's bounds cannot come from
            // its min and max alone.
            for (int corner = 0; corner < 8; corner++)
                framed.Encapsulate(toFrame.MultiplyPoint3x4(meshBounds.center + Vector3.Scale(meshBounds.extents,
                    new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1))));
            int axis = framed.size.x >= framed.size.y && framed.size.x >= framed.size.z ? 0 : framed.size.y >= framed.size.z ? 1 : 2;
            Vector3 along = Vector3.zero;
            // The sign shows which way the staff sticks out from the grip, taken from where the
            // box centre lies.
            along[axis] = framed.center[axis] >= 0f ? 1f : -1f;
            float length = framed.size[axis];

            // Главная ось своей модели: степенной метод по ковариации вершин
            Vector3[] verts = mesh.vertices;
            Vector3 mean = Vector3.zero;
            foreach (Vector3 v in verts) mean += v;
            mean /= Mathf.Max(1, verts.Length);
            float xx = 0f, xy = 0f, xz = 0f, yy = 0f, yz = 0f, zz = 0f;
            foreach (Vector3 v in verts)
            {
                Vector3 d = v - mean;
                xx += d.x * d.x; xy += d.x * d.y; xz += d.x * d.z;
                yy += d.y * d.y; yz += d.y * d.z; zz += d.z * d.z;
            }
            // The start vector is off every axis, so power iteration does not begin orthogonal to
            // the main axis.
            Vector3 modelAxis = new Vector3(1f, 0.3f, 1f).normalized;
            // Forty multiplications by the covariance matrix line the vector up with its largest
            // eigenvector, the model's long axis.
            for (int i = 0; i < 40; i++)
                modelAxis = new Vector3(xx * modelAxis.x + xy * modelAxis.y + xz * modelAxis.z,
                                        xy * modelAxis.x + yy * modelAxis.y + yz * modelAxis.z,
                                        xz * modelAxis.x + yz * modelAxis.y + zz * modelAxis.z).normalized;
            float min = float.MaxValue, max = float.MinValue;
            foreach (Vector3 v in verts)
            {
                float t = Vector3.Dot(v - mean, modelAxis);
                min = Mathf.Min(min, t);
                max = Mathf.Max(max, t);
            }

            // Навершие - тот конец, что шире
            float lowSum = 0f, highSum = 0f, radius = 0f;
            int lowCount = 0, highCount = 0;
            // The top and bottom 20% of the length are the end bands compared below.
            float band = (max - min) * 0.2f;
            foreach (Vector3 v in verts)
            {
                Vector3 d = v - mean;
                float t = Vector3.Dot(d, modelAxis);
                float r = (d - modelAxis * t).magnitude;
                radius = Mathf.Max(radius, r);
                if (t > max - band) { highSum += r; highCount++; }
                else if (t < min + band) { lowSum += r; lowCount++; }
            }
            // The end with the larger mean radius becomes the head, at +axis. min and max are
            // swapped and negated to match.
            if (lowCount > 0 && highCount > 0 && lowSum / lowCount > highSum / highCount)
            {
                modelAxis = -modelAxis;
                float was = min;
                min = -max;
                max = -was;
            }

            Quaternion turn = Quaternion.FromToRotation(modelAxis, along);
            float headWidth = HeadWidth(head, frame, axis, along[axis]);
            bool measured = headWidth > 0f;
            if (!measured) headWidth = VanillaHeadWidth;

            // Ширина своего навершия поперёк оси гнезда
            Quaternion back = Quaternion.Inverse(turn);
            Vector3 side1 = Vector3.zero, side2 = Vector3.zero;
            side1[(axis + 1) % 3] = 1f;
            side2[(axis + 2) % 3] = 1f;
            side1 = back * side1;
            side2 = back * side2;
            float min1 = float.MaxValue, max1 = float.MinValue, min2 = float.MaxValue, max2 = float.MinValue;
            foreach (Vector3 v in verts)
            {
                Vector3 d = v - mean;
                if (Vector3.Dot(d, modelAxis) < max - band) continue;
                float s1 = Vector3.Dot(d, side1);
                float s2 = Vector3.Dot(d, side2);
                min1 = Mathf.Min(min1, s1); max1 = Mathf.Max(max1, s1);
                min2 = Mathf.Min(min2, s2); max2 = Mathf.Max(max2, s2);
            }
            // If no vertex fell in the head band, twice the largest radius is used for the width.
            float skull = min1 <= max1 ? Mathf.Max(max1 - min1, max2 - min2) : 2f * radius;

            float modelLength = Mathf.Max(1e-06f, max - min);
            float byLength = length / modelLength;
            float scale = byLength;
            // The scale is the smaller of the length fit and the head-width fit, so neither
            // dimension ends up too big.
            if (skull > 1e-06f) scale = Mathf.Min(scale, headWidth * StaffWidthFit / skull);
            scale *= StaffSize;
            length = modelLength * scale;
            Vector3 middle = mean + modelAxis * ((min + max) * 0.5f);

            GameObject model = new GameObject("PT_Model_" + dir);
            model.transform.SetParent(attach, false);
            model.transform.localRotation = turn;
            model.transform.localScale = Vector3.one * scale;
            // The model's centre goes to the grip and is then shifted along the axis by
            // StaffGripShift lengths.
            model.transform.localPosition = -(turn * (middle * scale)) + along * (length * StaffGripShift);
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = model.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = ModelSwap.Material(head.GetComponent<MeshRenderer>()?.sharedMaterial, dir, "Посох призыва");

            // Прежний вид гаснет: сетки, LOD, свет и частицы
            foreach (Renderer r in attach.GetComponentsInChildren<Renderer>(true))
                if (r != renderer) r.enabled = false;
            foreach (LODGroup lod in attach.GetComponentsInChildren<LODGroup>(true)) lod.enabled = false;
            foreach (Light light in attach.GetComponentsInChildren<Light>(true)) light.enabled = false;
            foreach (ParticleSystem ps in attach.GetComponentsInChildren<ParticleSystem>(true))
            {
                var emission = ps.emission;
                emission.enabled = false;
            }
            Plugin.Log?.LogInfo($"[Посох призыва] модель {dir}: длина {length:0.###} по оси {axis}, навершие ванили {headWidth:0.###}{(measured ? "" : " (по умолчанию)")}, череп {skull * scale:0.###}, масштаб {scale:0.###} (по длине {byLength:0.###}, размер x{StaffSize}), ось модели {modelAxis}");
        }

        // Ширина верхней пятой части ванильной сетки поперёк оси гнезда
        static float HeadWidth(MeshFilter mf, Transform frame, int ax, float dir)
        {
            Mesh mesh = mf.sharedMesh;
            if (mesh == null || !mesh.isReadable) return 0f;
            Matrix4x4 toFrame = frame.worldToLocalMatrix * mf.transform.localToWorldMatrix;
            var points = new List<Vector3>();
            float min = float.MaxValue, max = float.MinValue;
            foreach (Vector3 v in mesh.vertices)
            {
                Vector3 p = toFrame.MultiplyPoint3x4(v);
                points.Add(p);
                float t = p[ax] * dir;
                min = Mathf.Min(min, t);
                max = Mathf.Max(max, t);
            }
            // Only vertices in the top 20% along the staff direction count toward the head width.
            float cut = max - (max - min) * 0.2f;
            Bounds top = default(Bounds);
            bool any = false;
            foreach (Vector3 p in points)
            {
                if (p[ax] * dir < cut) continue;
                if (!any) { top = new Bounds(p, Vector3.zero); any = true; }
                else top.Encapsulate(p);
            }
            if (!any) return 0f;
            float width = 0f;
            for (int i = 0; i < 3; i++)
                if (i != ax) width = Mathf.Max(width, top.size[i]);
            return width;
        }

        internal static float TestStaffScale { get; private set; }

        // Масштаб модели считается от запомненной базы, а не от уже увеличенного
        internal static void SetTestStaffScale(float mul)
        {
            TestStaffScale = mul;
            foreach (Call c in Calls)
            {
                GameObject item;
                if (!summon.TryGetValue(c.Id, out item) || item == null || c.Model == null) continue;
                foreach (Transform tr in item.GetComponentsInChildren<Transform>(true))
                {
                    if (tr.name != "PT_Model_" + c.Model) continue;
                    // The base pose is saved the first time, so repeated calls scale from the
                    // original and do not compound.
                    if (!staffBase.TryGetValue(tr, out var b))
                    {
                        b = (tr.localPosition, tr.localScale);
                        staffBase[tr] = b;
                    }
                    tr.localPosition = b.pos * mul;
                    tr.localScale = b.scale * mul;
                }
            }
        }

        // Призванный - копия дружественного скелета со своим оружием, здоровьем и ростом
        static GameObject Thrall(ObjectDB db, ZNetScene scene, Call c)
        {
            GameObject existing;
            if (summon.TryGetValue(c.Thrall, out existing) && existing != null) return existing;
            GameObject fireball = scene?.GetPrefab("Skeleton_Friendly");
            GameObject staff = Find(db, scene, c.Weapon ?? "skeleton_sword2");
            GameObject shield = c.Shield != null ? Find(db, scene, c.Shield) : null;
            // Without the friendly skeleton or the weapon prefab there is no thrall. Returning
            // null lets a later pass retry.
            if (fireball == null || staff == null) return null;

            GameObject item = UnityEngine.Object.Instantiate(staff, Shelf());
            item.name = c.Fists;
            ItemDrop drop = item.GetComponent<ItemDrop>();
            drop.m_itemData = drop.m_itemData.Clone();
            // Shared data is copied so the new damages do not change the vanilla skeleton weapon.
            drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)copy.Invoke(drop.m_itemData.m_shared, null);
            drop.m_itemData.m_dropPrefab = item;
            var s = drop.m_itemData.m_shared;
            if (c.Weapon == null) s.m_name = L.Id("creature." + c.Thrall + ".fists", "Fists");
            s.m_damages = new HitData.DamageTypes { m_blunt = c.Blunt, m_slash = c.Slash };
            s.m_damagesPerLevel = new HitData.DamageTypes();
            // Удар булавой заменяется ударом меча горного скелета
            if (s.m_attack != null && s.m_attack.m_attackAnimation == "attack_mace")
            {
                ItemDrop sword = Find(db, scene, "skeleton_sword_mountains")?.GetComponent<ItemDrop>();
                if ((object)sword != null)
                {
                    var n = sword.m_itemData.m_shared;
                    s.m_attack = n.m_attack.Clone();
                    s.m_aiAttackRange = n.m_aiAttackRange;
                    s.m_aiAttackRangeMin = n.m_aiAttackRangeMin;
                    s.m_aiAttackInterval = n.m_aiAttackInterval;
                    s.m_aiAttackMaxAngle = n.m_aiAttackMaxAngle;
                }
            }
            Transform hand = item.transform.Find("attach");
            if (c.Weapon == null)
                foreach (Renderer r in (hand != null ? hand : item.transform).GetComponentsInChildren<Renderer>(true)) r.enabled = false;   // кулак без клинка
            Content.Item(item);
            GameObject fist = UnityEngine.Object.Instantiate(fireball, Shelf());
            fist.name = c.Thrall;
            var ch = fist.GetComponent<Humanoid>();
            ch.m_name = L.Id("creature." + c.Thrall + ".name", c.ThrallName);
            ch.m_health = c.Health;
            // The random gear lists are emptied, so the thrall always carries only the default
            // items set here.
            ch.m_randomWeapon = new GameObject[0];
            ch.m_randomShield = new GameObject[0];
            ch.m_randomArmor = new GameObject[0];
            ch.m_randomSets = new Humanoid.ItemSet[0];
            ch.m_defaultItems = shield != null ? new[] { item, shield } : new[] { item };
            foreach (CharacterDrop drop2 in fist.GetComponentsInChildren<CharacterDrop>(true))
                UnityEngine.Object.DestroyImmediate(drop2);
            if (!Mathf.Approximately(c.Scale, 1f))
            {
                fist.transform.localScale *= c.Scale;
                var zs = fist.GetComponent<ZSyncTransform>();
                if (zs != null) zs.m_syncScale = true;
            }
            Tameable tame = fist.GetComponent<Tameable>();
            if (tame != null) tame.m_unsummonDistance = 60f;
            foreach (MonsterAI ai in fist.GetComponentsInChildren<MonsterAI>(true))
            {
                ai.m_afraidOfFire = false;
                ai.m_avoidFire = false;
            }
            MinionLife life = fist.GetComponent<MinionLife>();
            if (life == null) fist.AddComponent<MinionLife>();
            Minions.Tag(fist);
            EnemyDifficulty.SetStage(c.Thrall, c.Stage);
            summon[c.Thrall] = fist;
            return fist;
        }

        // Сколько призванных за каст: один плюс предел призыва от дерева
        internal static int PerCast(StatSet s)
        {
            // 0.0001 keeps a flat limit stored as 0.99999 from flooring to 0. For example, a flat
            // 2 gives 3 per cast.
            return 1 + Mathf.Max(0, Mathf.FloorToInt((s?.Flat(Stat.Limit, Subjects.Of(Subject.Minion)) ?? 0f) + 0.0001f));
        }

        internal static float CastStamina(Attack a)
        {
            // GetAttackStamina is private, so it is called by reflection. Any failure counts as no
            // stamina cost.
            try { return a != null && attackStamina != null ? Mathf.Max(0f, (float)attackStamina.Invoke(a, null)) : 0f; }
            catch { return 0f; }
        }

        internal static float ReserveOf(Call c, StatSet s, int quality = 1) { return ReserveOf(BaseReserve(c.Id), s, quality); }
        internal static float BaseReserve(string staffId) { return Tunables.Of("summon.reserve." + staffId); }

        // Удержание эйтра растёт с качеством посоха и падает с эффективностью удержания
        internal static float ReserveOf(float baseReserve, StatSet s, int quality)
        {
            // Efficiency is a divisor with a floor of 0.1. For example, base 20 at quality 3 with
            // +25% efficiency gives 20 × 1.3 / 1.25 = 20.8.
            return baseReserve * (1f + ReserveQualityStep * Mathf.Max(0, quality - 1)) / Mathf.Max(0.1f, 1f + (s?.Get(Stat.ReservationEfficiencyPct, Subjects.Of(Subject.Minion)) ?? 0f));
        }

        internal static float LifeOf(Call c, StatSet s) { return LifeOf(c.Life, s); }

        internal static bool Deathless(StatSet s) { return s?.Has(Stat.Deathless) ?? false; }

        internal static float LifeOf(float seconds, StatSet s)
        {
            // Deathless returns Endless (-1) whatever the base life. Otherwise the duration bonus
            // scales the seconds.
            return Deathless(s) ? Endless : seconds * EffectDuration.Local(s?.Get(Stat.EffectDurationPct, Subjects.Of(Subject.Minion).Slotted()) ?? 0f);
        }

        internal static bool Summon(Player p, Call c, int quality, Vector3 at, out Character born, bool quiet = false, int share = 1, ItemDrop.ItemData staff = null, float free = -1f)
        {
            born = null;
            ZNetScene sceneNow = ZNetScene.instance;
            GameObject prefab = sceneNow != null ? sceneNow.GetPrefab(c.Thrall) : null;
            if (p == null || prefab == null) return false;

            StatSet skill = Progress.Current?.Stats;
            float expense = ReserveOf(c, skill, quality);
            // share and free let the second and later summons of one cast be checked against the
            // eitr read before the first one.
            if (!MinionReserve.CanPay(p, expense, free, share))
            {
                if (quiet) return false;
                MinionReserve.RefuseCall(p);
                return false;
            }
            at = Floor.Under(at, 2f, PendingWait);
            GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-p.transform.forward));
            ZNetView view = go.GetComponent<ZNetView>();
            Character ch = go.GetComponent<Character>();
            // A summon that did not get a valid network view is destroyed at once, before any
            // reserve is held.
            if (view == null || !view.IsValid() || ch == null) { UnityEngine.Object.Destroy(go); return false; }

            float life = LifeOf(c, skill);
            ZDO zdo = view.GetZDO();
            zdo.Set("pt_minion_born", ZNet.instance.GetTime().Ticks);
            zdo.Set("pt_minion_life", life);
            zdo.Set("pt_minion_q", quality);
            zdo.Set("pt_minion_keeper", p.GetPlayerID());
            zdo.Set("pt_minion_cost", expense);
            zdo.Set("pt_minion_life0", c.Life);
            EnemyDifficulty.Stage stamped = ItemAscension.MinionStage(staff, c.Stage);
            // The stage is written only when the weapon raises it above the call's base stage.
            if (stamped > c.Stage) zdo.Set("pt.minion.stage", (int)stamped);
            zdo.Set("pt_tamer", p.GetPlayerID());
            MinionLife lifeComp = go.GetComponent<MinionLife>();
            if (lifeComp != null) lifeComp.Begin();
            go.GetComponent<Tameable>()?.Command(p, false);
            go.GetComponent<ZSyncAnimation>()?.SetBool("wakeup", true);
            go.GetComponent<BaseAI>()?.Alert();
            SpawnLook(at);
            EnemyDifficulty.Ensure(ch);
            // The reserve is held only after the minion exists and its ZDO carries its cost.
            MinionReserve.Hold(go.GetZDO().m_uid, expense, life, false);
            born = ch;
            RadiusJewels.TrimThrone(p);
            return true;
        }

        // Эффект появления берётся у ванильного призыва скелета
        static void SpawnLook(Vector3 at)
        {
            if (spawnFx == null)
            {
                SpawnAbility sa = ZNetScene.instance?.GetPrefab("staff_skeleton_spawn")?.GetComponentInChildren<SpawnAbility>(true);
                spawnFx = sa != null ? sa.m_spawnEffects : new EffectList();
            }
            try { spawnFx.Create(at, Quaternion.identity); } catch { }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        static class Summon_DB
        {
            static void Postfix(ObjectDB __instance) { EnsureCalls(__instance, ZNetScene.instance); }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        static class Summon_DBCopy
        {
            static void Postfix(ObjectDB __instance) { EnsureCalls(__instance, ZNetScene.instance); }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class Summon_Scene
        {
            static void Postfix(ZNetScene __instance) { EnsureCalls(ObjectDB.instance, __instance); }
        }

        // Каст посохом призыва не начинается, если эйтра на удержание не хватает
        [HarmonyPatch(typeof(Attack), "Start")]
        static class Summon_Gate
        {
            [HarmonyPriority(Priority.High)]
            static bool Prefix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon)
            {
                if (character == null || character != Player.m_localPlayer || weapon == null) return true;
                Call call = CallOf(weapon.m_dropPrefab?.name);
                if (call == null || MinionSacrifice.Is(__instance)) return true;
                // Quality is clamped to 1..4 here, as in Summon_Cast, so the check charges the
                // same reserve the cast will.
                return EitrForCall((Player)character, ReserveOf(call, Progress.Current?.Stats, Mathf.Clamp(weapon.m_quality, 1, 4)));
            }
        }

        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        static class Summon_Cast
        {
            static void Prefix(Attack __instance, out Call __state)
            {
                __state = null;
                if (__instance.m_character == null || __instance.m_character != Player.m_localPlayer || __instance.m_character.IsStaggering()) return;
                if (MinionSacrifice.Is(__instance)) return;
                __state = CallOf(__instance.m_weapon?.m_dropPrefab?.name);
            }

            static void Postfix(Attack __instance, Call __state)
            {
                if (__state == null) return;
                CastOnce once = casts.GetValue(__instance, _ => new CastOnce());
                if (once.Done) return;
                once.Done = true;
                Player caster = (Player)__instance.m_character;
                // While the throne is on, a cast always summons exactly one minion.
                int count = RadiusJewels.ThroneOn(Progress.Current?.Stats) ? 1 : PerCast(Progress.Current?.Stats);
                int quality = Mathf.Clamp(__instance.m_weapon.m_quality, 1, 4);
                float stamina = CastStamina(__instance);
                // Eitr is read once, before the loop, and passed as free, so each summon's share
                // is checked against the same starting amount.
                float eitr = caster.GetEitr();
                for (int i = 0; i < count; i++)
                {
                    // Extra summons stop once stamina runs out. The first one's stamina is already
                    // paid by the attack.
                    if (i > 0 && stamina > 0f && caster.GetStamina() < stamina) break;
                    // Summons are spread 1.6 m apart, centred on the caster. With 3 they sit at
                    // -1.6, 0 and +1.6.
                    float offset = (i - (count - 1) * 0.5f) * 1.6f;
                    Vector3 at = caster.transform.position + caster.transform.forward * 2.5f + caster.transform.right * offset;
                    // After the first summon, quiet stops a reserve refusal from showing the
                    // message again.
                    if (!Summon(caster, __state, quality, at, out Character born, i > 0, i + 1, __instance.m_weapon, eitr)) break;
                    if (i > 0 && stamina > 0f) caster.UseStamina(stamina);
                }
            }
        }
    }
}
