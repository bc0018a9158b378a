/*
 * Builds a rune item and a grave prefab from cloned vanilla templates, and adds a recipe, a
 * tooltip and repair hooks so that charges are item durability. When a companion dies on the
 * client that owns its ZDO, the whole ZDO is serialized into a new persistent grave, along with
 * owner id, owner name, companion name and prefab hash. Attacking with the rune while aimed at
 * your own grave goes through Start, then CanStart and Begin, which fill the static target,
 * using_, started, need and bar fields. After that, the Player.Update postfix calls Run each frame
 * until Stop interrupts or Complete rebuilds the companion from the snapshot, destroys the grave
 * and spends a charge. The channel state is static and belongs to the local player, and Logout
 * clears it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// РУНА ВОЗРОЖДЕНИЯ - единственный путь назад для ручного компаньона. Смерть больше не бесповоротна:
    /// компаньон оставляет надгробие, и владелец, держа руну, направляет в него луч - и тот встаёт целым и
    /// со всеми своими вещами.
    /// </summary>
    public static class Resurrection
    {
        // ========================================================================================
        // Идентификаторы и настройка. Из них собирается ВСЁ - предмет, надгробие, рецепт.
        // ========================================================================================
        public const string Id = "PT_RuneOfResurrection";
        /// <summary>
        /// Name given to the grave template clone; the clones the game spawns from it carry the
        /// Grave component that aiming and hovering look for.
        /// </summary>
        public const string GraveId = "PT_CompanionGrave";
        /// <summary>
        /// Prefab looked up in ObjectDB; its shared m_name, not this id, is what the inventory
        /// counts and removes when recharging.
        /// </summary>
        public const string Azurite = "PT_DivineAzurite";                       // ищется по имени

        /// <summary>
        /// Reflection handle to object.MemberwiseClone, used to make a shallow copy of SharedData
        /// so edits to the rune do not land on the Tankard's shared data.
        /// </summary>
        private static readonly System.Reflection.MethodInfo copy =
            AccessTools.Method(typeof(object), "MemberwiseClone");

        // ZDO надгробия.
        const string GraveOwner = "pt.grave.owner";         // Int64 - кому принадлежал
        /// <summary>
        /// Stored at death time so other players' hover text can show the owner even when that
        /// player is not loaded; OwnerName gives an empty string in that case, and the hover then
        /// shows nothing extra.
        /// </summary>
        const string GraveOwnerName = "pt.grave.ownername";  // string - имя владельца, для надписи мимо сети
        const string GraveName = "pt.grave.name";           // string - как звали
        /// <summary>
        /// Bytes produced by ZDO.Serialize on the dying companion; Complete feeds them back through
        /// ZDO.Deserialize.
        /// </summary>
        const string GraveData = "pt.grave.data";           // byte[] - весь ZDO компаньона как есть
        /// <summary>
        /// Prefab hash from ZDO.GetPrefab; Complete treats 0 as an empty grave.
        /// </summary>
        const string GravePrefab = "pt.grave.prefab";       // int - какой префаб поднять

        // Сами предметы. Качество - заряды: 1 = 3, дальше +1 за каждое качество свыше первого.
        public const int MaxQuality = 4;
        /// <summary>
        /// Charges at quality 1; each higher quality adds one, so quality 4 holds 6.
        /// </summary>
        public const int BaseCharges = 3;
        /// <summary>
        /// Channel length at quality 1; quality 4 gives 10 - 3 = 7 s, so the 3 s floor in Seconds
        /// is not reached within MaxQuality.
        /// </summary>
        public const float BaseSeconds = 10f;
        public const float SecondsPerLevel = 1f;
        /// <summary>
        /// Largest player-to-grave distance Aimed accepts; the camera ray itself reaches 14 m, so a
        /// grave can be hit but still rejected.
        /// </summary>
        public const float Range = 8f;
        private static readonly Color Green = new Color(0.35f, 1f, 0.45f);

        // Всё шаблонное складывается сюда, на неактивный объект.
        private static Transform shelf;
        /// <summary>
        /// Built templates; null until Ensure succeeds, and Ensure retries on each call while they
        /// stay null.
        /// </summary>
        private static GameObject rune;
        private static GameObject grave;

        /// <summary>Это руна возрождения: предмет из её префаба.</summary>
        public static bool Is(ItemDrop.ItemData it)
            => it?.m_dropPrefab != null && it.m_dropPrefab.name == Id;

        // ========================================================================================
        // Шаблоны
        // ========================================================================================
        /// <summary>Руна из копии кружки: своя иконка, модель чистого рунного камня, зелёное свечение.</summary>
        private static GameObject MakeRune(ObjectDB db, ZNetScene scene)
        {
            // ObjectDB is tried first and ZNetScene second, because Ensure can run before either
            // exists; with no source the rune stays null for this call.
            GameObject src = db?.GetItemPrefab("Tankard") ?? scene?.GetPrefab("Tankard");
            if (src == null) return null;

            // Instantiated under the inactive shelf and also deactivated while its data is
            // rewritten.
            GameObject go = UnityEngine.Object.Instantiate(src, shelf);
            go.SetActive(false);
            // Is() compares the drop prefab name with Id, so this rename is what makes every copy
            // of the item recognisable as a rune.
            go.name = Id;

            ItemDrop drop = go.GetComponent<ItemDrop>();
            // Item data is cloned, then SharedData is shallow-copied, so the Tankard keeps its own
            // name, icon and stats.
            drop.m_itemData = drop.m_itemData.Clone();
            drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)copy.Invoke(drop.m_itemData.m_shared, null);
            // Pointing the drop prefab at the rune itself makes dropped or saved copies come back
            // as the rune and satisfy Is().
            drop.m_itemData.m_dropPrefab = go;

            var sh = drop.m_itemData.m_shared;
            // The icon is replaced only when the embedded sprite loads; otherwise the Tankard icon
            // stays.
            Sprite ico = UI.UiKit.LoadSprite("PassiveTree.item.PT_RuneOfResurrection.png", 100f);
            if (ico != null) sh.m_icons = new[] { ico };

            sh.m_name = L.Id("item.PT_RuneOfResurrection.name", "Rune of Resurrection");
            sh.m_description = L.Id("item.PT_RuneOfResurrection.flavor",
                "The green tree of life wakes in the stone when it is held over the fallen.");

            // A one-handed weapon can be held in hand, so GetCurrentWeapon returns it and the
            // StartAttack prefix can see it.
            sh.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            sh.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
            sh.m_skillType = Skills.SkillType.None;

            // Zero damage, so the gesture attack that still runs during a channel hurts nothing.
            sh.m_damages = sh.m_damagesPerLevel = default(HitData.DamageTypes);
            sh.m_maxQuality = MaxQuality;
            sh.m_weight = 0.5f;
            sh.m_maxStackSize = 1;
            sh.m_value = 0;
            sh.m_teleportable = true;

            // Заряды - это прочность: перезарядка идёт ванильной починкой на станции.
            sh.m_useDurability = true;
            // Durability is the charge count: 3 at quality 1 plus 1 per level, matching
            // MaxCharges; the GetMaxDurability patch enforces the same value.
            sh.m_maxDurability = BaseCharges;
            sh.m_durabilityPerLevel = 1;
            // No passive drain, so charges change only through Complete and repairs.
            sh.m_useDurabilityDrain = 0;
            sh.m_durabilityDrain = 0;
            sh.m_canBeReparied = true;
            // With destroyBroken off, a rune at 0 charges stays in the inventory and can be
            // recharged.
            sh.m_destroyBroken = false;

            // Clears ammo and status effects the Tankard template may carry, so holding or using
            // the rune applies nothing.
            sh.m_ammoType = "";
            sh.m_attackStatusEffect = null;
            sh.m_consumeStatusEffect = null;
            sh.m_equipStatusEffect = null;

            // Жест указания рукой без удара.
            sh.m_attack = new Attack
            {
                m_attackType = Attack.AttackType.None,
                m_attackAnimation = "emote_point",
                m_attackStamina = 0f,
                m_attackStartNoise = 0f,
            };
            // Empty secondary attack; the Start prefix also refuses secondary attacks with the
            // rune.
            sh.m_secondaryAttack = new Attack
            {
                m_attackType = Attack.AttackType.None,
                m_attackAnimation = "",
                m_attackStamina = 0f,
            };

            // Модель чистого рунного камня вместо кружки.
            ModelSwap.Fit swap = ModelSwap.Dress(go, "blankrune", 0.15f, "Руна Возрождения");
            // The model swap's attach point comes first, then the prefab's "attach" child, then
            // the root.
            Transform root = swap.Attach != null ? swap.Attach : go.transform.Find("attach") ?? go.transform;

            // Меши общие с прочим миром, их трогать нельзя - меняем дубликат материала.
            foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Disabled renderers and renderers without a material are left alone.
                if (!mr.enabled || mr.sharedMaterial == null) continue;
                Material m = new Material(mr.sharedMaterial) { name = "PT_ResurrectionRune" };
                // Emission is set only when the shader exposes _EmissionColor; other materials are
                // still copied but only renamed.
                if (m.HasProperty("_EmissionColor")) { m.SetColor("_EmissionColor", Green * 1.6f); m.EnableKeyword("_EMISSION"); }
                // Keeps the material copy alive across scene loads, like the template that uses
                // it.
                UnityEngine.Object.DontDestroyOnLoad(m);
                mr.sharedMaterial = m;
            }

            // Point light child of the model root; it spawns with every copy of the rune.
            var fx = new GameObject("PT_ResurrectionGlow");
            fx.transform.SetParent(root, false);
            // If the model swap failed, the light stays at the root's local origin.
            if (swap.Ok) fx.transform.localPosition = swap.Top;     // огонёк на самом верху
            var light = fx.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = Green;
            light.range = 2.2f;
            light.intensity = 1.6f;
            light.shadows = LightShadows.None;

            // Restores activeSelf so spawned copies start active; the template itself stays
            // inactive through its shelf parent.
            go.SetActive(true);
            return go;
        }

        /// <summary>
        /// Надгробие из копии Player_tombstone без сундука, плавучести и эффектов. Имя компаньона,
        /// владелец и снимок компаньона хранятся в его ZDO.
        /// </summary>
        private static GameObject MakeGrave(ZNetScene scene)
        {
            // The vanilla player tombstone gives the grave its mesh, collider and network view.
            GameObject src = scene.GetPrefab("Player_tombstone");
            if (src == null)
            {
                Plugin.Log?.LogWarning("[Возрождение] нет Player_tombstone - надгробия не будет");
                return null;
            }

            GameObject go = UnityEngine.Object.Instantiate(src, shelf);
            go.name = GraveId;

            // Components are removed by type name, so the grave has no container, tombstone logic,
            // floating or effect area; DestroyImmediate is used because the template never runs a
            // frame.
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                string n = c.GetType().Name;
                if (n == "TombStone" || n == "Container" || n == "Floating" || n == "EffectArea")
                    UnityEngine.Object.DestroyImmediate(c);
            }

            // A kinematic body without gravity keeps the grave where Leave placed it.
            var rb = go.GetComponent<Rigidbody>();
            if (rb != null) { rb.isKinematic = true; rb.useGravity = false; }

            var nv = go.GetComponent<ZNetView>();
            // Persistent ZDOs are saved with the world, so the grave and the snapshot it holds
            // survive a restart.
            if (nv != null) nv.m_persistent = true;

            // Grave supplies hover text and is what Aimed finds through GetComponentInParent.
            go.AddComponent<Grave>();
            return go;
        }

        /// <summary>Рецепт руны: чистый рунный камень + божественный лазурит + лазуритовая пыль, на столе резчика рун.</summary>
        public static void Recipe(ObjectDB db)
        {
            // Resolves an ObjectDB item id to its ItemDrop, or null when absent.
            Func<string, ItemDrop> Res = id => db.GetItemPrefab(id)?.GetComponent<ItemDrop>();
            // Without the station, the rune template or the db the recipe is skipped; the next
            // Ensure call tries again.
            CraftingStation room = RuneCarverTable.StationComponent;
            ItemDrop item = rune != null ? rune.GetComponent<ItemDrop>() : null;
            if (db == null || room == null || item == null) return;

            // All three ingredients must resolve, or no recipe is made.
            ItemDrop blank = Res("PT_BlankRunestone"), dust = Res(Azurite), ore = Res("PT_DivineAzuriteDust");
            if (blank == null || dust == null || ore == null) return;

            // An existing recipe for this item is reused and rewritten, so repeated Ensure calls
            // do not stack duplicates.
            Recipe have = null;
            foreach (Recipe r in db.m_recipes)
                if (r != null && r.m_item == item) { have = r; break; }

            // Only a newly created recipe is handed to Content.Recipe; a reused one is already in
            // the list.
            Recipe rc = have ?? ScriptableObject.CreateInstance<Recipe>();
            rc.name = Id + "_Recipe";
            rc.m_item = item;
            rc.m_amount = 1;
            rc.m_enabled = true;
            rc.m_craftingStation = room;
            // The repair station is the same table, so vanilla repair there is the recharge path
            // the repair patches watch.
            rc.m_repairStation = room;
            rc.m_minStationLevel = 1;
            // m_amount is the cost at first craft and m_amountPerLevel the cost of each quality
            // upgrade; m_recover returns them when the item is deconstructed.
            rc.m_resources = new[]
            {
                new Piece.Requirement { m_resItem = blank, m_amount = 1,  m_amountPerLevel = 0, m_recover = true },
                new Piece.Requirement { m_resItem = dust,  m_amount = 3,  m_amountPerLevel = 2, m_recover = true },
                new Piece.Requirement { m_resItem = ore,   m_amount = 60, m_amountPerLevel = 40, m_recover = true },
            };
            if (have == null) Content.Recipe(rc);
        }

        // ========================================================================================
        // Заряды
        // ========================================================================================
        /// <summary>Предел зарядов: качество 1 = 3, дальше по +1.</summary>
        public static int MaxCharges(ItemDrop.ItemData it)
            => BaseCharges + Mathf.Max(0, (it?.m_quality ?? 1) - 1);

        /// <summary>Заряды = прочность, целых, не сверх предела нынешнего качества.</summary>
        public static int Charges(ItemDrop.ItemData it)
            => it == null ? 0 : Mathf.Clamp(Mathf.RoundToInt(it.m_durability), 0, MaxCharges(it));

        /// <summary>Сколько канал идёт: 10 с, минус секунда за каждое качество свыше первого, не ниже трёх.</summary>
        public static float Seconds(ItemDrop.ItemData it)
            => Mathf.Max(3f, BaseSeconds - SecondsPerLevel * Mathf.Max(0, (it?.m_quality ?? 1) - 1));

        /// <summary>
        /// Display-name token of the azurite item, read anew on each use; it is null when ObjectDB
        /// or the prefab is missing, and then HasAzurite is false and Recharged removes nothing.
        /// </summary>
        private static string AzuriteName
        {
            get
            {
                ObjectDB db = ObjectDB.instance;
                return db?.GetItemPrefab(Azurite)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
            }
        }

        /// <summary>
        /// Azurite is counted by the token from AzuriteName across the player's inventory.
        /// </summary>
        private static bool HasAzurite(Player p)
            => p != null && AzuriteName != null && p.GetInventory().CountItems(AzuriteName) > 0;

        /// <summary>Руна перезаряжена починкой: списывается один божественный лазурит.</summary>
        internal static void Recharged(Player p, ItemDrop.ItemData it)
        {
            // Runs after vanilla repair has already raised durability, so the cost is taken
            // afterwards; the no-cost cheat skips the removal.
            if (!p.NoCostCheat() && AzuriteName != null)
                p.GetInventory().RemoveItem(AzuriteName, 1);

            // Shows the charges after the repair, for example "3/4" for a quality 2 rune restored
            // to full.
            p.Message(MessageHud.MessageType.Center,
                string.Format(L.Id("ui.resurrection.recharged", "{0} recharged: {1}/{2}"),
                    Localization.instance.Localize(it.m_shared.m_name), Charges(it), MaxCharges(it)));
            Link.Count("resurrection.recharged");
        }

        // ========================================================================================
        // Надгробия
        // ========================================================================================
        internal static GameObject Leave(Character c)
        {
            // Without a grave template no grave is made; the Death prefix ignores the return
            // value.
            if (grave == null) return null;

            ZDO src = c.m_nview.GetZDO();
            // Снимок лежит в надгробии и переживает перезагрузку мира.
            ZPackage pkg = new ZPackage();
            // The snapshot is taken before OnDeath runs, so it holds the companion's ZDO while it
            // is still alive.
            src.Serialize(pkg);

            Vector3 at = c.transform.position;
            // Snaps to the ground only when it is within 3 m. A death at y 52.4 over ground at
            // 50.0 places the grave at 50.0; ground at 45.0 leaves it at 52.4.
            if (ZoneSystem.instance != null &&
                ZoneSystem.instance.GetSolidHeight(at, out float g, 1000) &&
                Mathf.Abs(g - at.y) < 3f) at.y = g;

            // Only the companion's yaw is kept, so the grave stands upright.
            GameObject go = UnityEngine.Object.Instantiate(grave, at, Quaternion.Euler(0f,
                c.transform.eulerAngles.y, 0f));

            ZDO z = go.GetComponent<ZNetView>()?.GetZDO();
            // With no ZDO on the spawned grave, nothing can be stored and the bare object is
            // returned.
            if (z == null) return go;

            long owner = Companions.OwnerId(c);
            z.Set(GraveOwner, owner);
            // Owner name is resolved among currently loaded players; if the owner is not among
            // them, an empty string is stored.
            z.Set(GraveOwnerName, OwnerName(owner));
            z.Set(GraveName, Companions.NameOf(c));
            z.Set(GravePrefab, src.GetPrefab());
            // All five keys are written before any message, so the grave is complete once it is
            // announced.
            z.Set(GraveData, pkg.GetArray());

            Link.Count("companion.grave");
            Plugin.Log?.LogInfo("[Возрождение] надгробие компаньона " + Companions.NameOf(c) + " у " + at);

            Player lp = Player.m_localPlayer;
            // The death message is shown only on the client whose local player owns the companion.
            if (lp != null && lp.GetPlayerID() == owner)
                lp.Message(MessageHud.MessageType.Center,
                    string.Format(L.Id("ui.resurrection.fell", "{0} has fallen. A gravestone marks the place"),
                        Companions.NameOf(c)));
            return go;
        }

        /// <summary>
        /// Linear search over loaded players by id; returns an empty string when none matches.
        /// </summary>
        private static string OwnerName(long id)
        {
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == id) return p.GetPlayerName();
            return "";
        }

        // ========================================================================================
        // Канал воскрешения
        // ========================================================================================
        public static bool Channeling => target != null;

        /// <summary>
        /// Fraction of the channel done; with need 8 s and 2 s elapsed it is 0.25, and 0 when no
        /// channel is active.
        /// </summary>
        public static float Progress =>
            target == null || need <= 0f ? 0f : Mathf.Clamp01((Time.time - started) / need);

        public static Grave TargetGrave => target;

        /// <summary>
        /// Channel state shared by Begin, Run, Complete, Stop and the patches; a non-null target
        /// means a channel is running, so only one runs at a time.
        /// </summary>
        private static Grave target;
        private static ItemDrop.ItemData using_;
        private static float started, need;
        private static Player.MinorActionData bar;

        /// <summary>Что у владельца в прицеле - только надгробие, и только в пределах диапазона руны.</summary>
        public static Grave Aimed(Player p)
        {
            // A test target skips the raycast and the range check.
            if (TestTarget != null) return TestTarget;              // тестовый захват
            GameCamera cam = GameCamera.instance;
            if (cam == null || p == null) return null;
            // The layer mask is built on first use; 0 marks it as not yet computed.
            if (mask == 0) mask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                "piece", "piece_nonsolid", "item", "terrain", "vehicle");

            // Hits are taken from the camera, including triggers; at most 16 hits fit the shared
            // buffer, and RaycastNonAlloc does not order them.
            int n = Physics.RaycastNonAlloc(cam.transform.position, cam.transform.forward, rays, 14f, mask,
                QueryTriggerInteraction.Collide);
            // Sorted by distance so the loop meets the nearest collider first.
            Array.Sort(rays, 0, n, Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance)));
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = rays[i];
                // Colliders belonging to the player's own body are skipped.
                if (h.collider == null || h.collider.transform.IsChildOf(p.transform)) continue;
                Grave g = h.collider.GetComponentInParent<Grave>();
                // The first grave along the ray decides: within Range it is returned, beyond Range
                // the result is null with no further search.
                if (g != null) return Vector3.Distance(p.transform.position, g.transform.position) <= Range ? g : null;
                // Trigger colliders let the ray continue; the first solid non-grave collider ends
                // the search with null.
                if (!h.collider.isTrigger) return null;             // твёрдое препятствие загораживает надгробие
            }
            return null;
        }

        /// <summary>Держит ли игрок кнопку атаки - мышью или на геймпаде.</summary>
        private static bool Held(Player p)
            => TestHold || ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack");

        /// <summary>Можно ли начать воскрешение: руна в руке, надгробие под прицелом, оно твоё.</summary>
        public static bool CanStart(Player p, out Grave g, out string why)
        {
            // Outs are reset first; without a rune in hand the method returns false with why left
            // null, so no message is shown.
            g = null; why = null;
            ItemDrop.ItemData cur = p?.GetCurrentWeapon();
            if (!Is(cur)) return false;

            g = Aimed(p);
            // Checks run in order: aim, then ownership, then charges; the first failure sets why
            // and returns.
            if (g == null || g.Zdo == null) { why = L.Id("ui.resurrection.aim", "Aim at your companion's gravestone"); return false; }
            if (g.Owner != p.GetPlayerID()) { why = L.Id("ui.resurrection.not-yours", "Only its owner can bring this companion back"); return false; }
            if (Charges(cur) <= 0) { why = L.Id("ui.resurrection.empty", "The rune is spent. Recharge it at a Rune Carver Table with Divine Azurite"); return false; }
            return true;
        }

        public static bool Begin(Player p, Grave g)
        {
            // Returns false without touching state when there is no player or grave, or the player
            // is not holding a rune.
            if (p == null || g == null) return false;
            ItemDrop.ItemData cur = p.GetCurrentWeapon();
            if (!Is(cur)) return false;

            target = g;
            // The held item is remembered so Run can interrupt the channel if the player switches
            // items.
            using_ = cur;
            started = Time.time;
            // Duration is fixed at start from the rune's quality; a quality 3 rune needs 8 s.
            need = Seconds(cur);

            // A Reload-type minor action is used to show the progress bar; Run advances its
            // m_time, and the Queue patch keeps vanilla from running it.
            bar = new Player.MinorActionData
            {
                m_item = cur,
                m_type = Player.MinorActionData.ActionType.Reload,
                m_duration = need,
                m_progressText = string.Format(L.Id("ui.resurrection.progress", "Reviving {0}"), g.Name),
                m_animation = "equipping",
            };

            // В начало очереди, чтобы полоска канала шла первой.
            Traverse.Create(p).Field("m_actionQueue")
                .GetValue<List<Player.MinorActionData>>()?.Insert(0, bar);

            // Turns the beam on; DrawBeam places it each frame from Run.
            Beam(true);
            return true;
        }

        /// <summary>
        /// Removes the bar from the player's queue, clears all channel state and hides the beam; a
        /// non-null why is shown as a center message.
        /// </summary>
        private static void Stop(Player p, string why)
        {
            var q = p == null ? null : Traverse.Create(p).Field("m_actionQueue").GetValue<List<Player.MinorActionData>>();
            if (q != null && bar != null) q.Remove(bar);
            bar = null;
            target = null;
            using_ = null;
            Beam(false);
            if (why != null && p != null) p.Message(MessageHud.MessageType.Center, why);
        }

        /// <summary>
        /// Called each frame while a channel is active, in this order: grave still valid,
        /// interruption checks, progress, beam, completion.
        /// </summary>
        private static void Run(Player p)
        {
            // A grave whose network view has become invalid ends the channel silently.
            if (target == null || target.Zdo == null) { Stop(p, null); return; }   // надгробия больше нет

            // Любая заминка рвёт канал: смерть, смена предмета, отпущенная кнопка, увели прицел.
            if (p.IsDead() || p.GetCurrentWeapon() != using_ || !Held(p))
            { Stop(p, L.Id("ui.resurrection.interrupted", "Resurrection interrupted")); return; }

            // Aim is rechecked every frame; looking at another grave, or out of Range, interrupts.
            if (Aimed(p) != target)
            { Stop(p, L.Id("ui.resurrection.interrupted", "Resurrection interrupted")); return; }

            // Bar time is capped at need, so the bar never shows more than full.
            if (bar != null) bar.m_time = Mathf.Min(need, Time.time - started);
            DrawBeam(p);
            // Completion happens on the first frame where elapsed time reaches need.
            if (Time.time - started < need) return;
            Complete(p);
        }

        /// <summary>
        /// The grave, item and ZDO values are copied before Stop, because Stop clears target and
        /// using_.
        /// </summary>
        private static void Complete(Player p)
        {
            Grave g = target;
            ItemDrop.ItemData it = using_;
            ZDO z = g.Zdo;
            byte[] data = z?.GetByteArray(GraveData);
            int prefab = z?.GetInt(GravePrefab, 0) ?? 0;
            string name = g.Name;
            // The channel is stopped before spawning, so the bar and beam are gone however the
            // spawn turns out.
            Stop(p, null);

            // Missing ZDO, snapshot or prefab hash means nothing to raise; no charge is spent in
            // that case.
            if (z == null || data == null || prefab == 0)
            { p.Message(MessageHud.MessageType.Center, L.Id("ui.resurrection.broken", "The gravestone is empty")); return; }

            // Компаньон поднимается из сохранённого снимка ZDO прямо над надгробием.
            Vector3 at = g.transform.position + Vector3.up * 0.3f;
            // A fresh ZDO with the saved prefab hash is filled from the snapshot, so the companion
            // comes back under a new uid.
            ZDO nzdo = ZDOMan.instance.CreateNewZDO(at, prefab);
            nzdo.Deserialize(new ZPackage(data));
            // Position is set after deserializing so the companion ends up just above the grave.
            nzdo.SetPosition(at);
            // Сохранённое здоровье снимается - компаньон встаёт целым.
            nzdo.RemoveFloat(ZDOVars.s_health);
            // Persistent and owned by this session, so the revived companion is saved and this
            // client controls it.
            nzdo.Persistent = true;
            nzdo.SetOwner(ZDOMan.GetSessionID());

            // Companions gets the player and the new uid before the grave is destroyed.
            Companions.Revived(p, nzdo.m_uid);

            ZNetView gnv = g.GetComponent<ZNetView>();
            if (gnv != null && gnv.IsValid())
            {
                // Ownership is claimed first so the destroy is carried out by the owner of the
                // grave's ZDO.
                if (!gnv.IsOwner()) gnv.ClaimOwnership();
                ZNetScene.instance.Destroy(g.gameObject);
            }

            // Заряд тратится ТОЛЬКО на воскрешение - сначала оно состоялось, и лишь потом списывается заряд.
            it.m_durability = Mathf.Max(0f, Charges(it) - 1);

            Link.Count("companion.revived");
            p.Message(MessageHud.MessageType.Center,
                string.Format(L.Id("ui.resurrection.done", "{0} returns"), name));
            // Effect plays at the revived companion's spot, 0.9 m above the grave.
            WaveFx.Play(WaveFx.Cue.CompanionAssign, at + Vector3.up * 0.6f, Vector3.up, 1f);

            Plugin.Log?.LogInfo("[Возрождение] " + name + " возрождён как " + nzdo.m_uid + ", зарядов осталось " + Charges(it));
        }

        // ========================================================================================
        // Луч от руки владельца до надгробия на время канала.
        // ========================================================================================
        static LineRenderer beam;
        /// <summary>
        /// Layer mask for Aimed; 0 until first built.
        /// </summary>
        static int mask;
        /// <summary>
        /// Shared hit buffer for Aimed; its size caps how many hits one aim check sees.
        /// </summary>
        static readonly RaycastHit[] rays = new RaycastHit[16];

        /// <summary>
        /// One line renderer is created on first use and kept across scenes; turning it off only
        /// disables it.
        /// </summary>
        private static void Beam(bool on)
        {
            if (!on) { if (beam != null) beam.enabled = false; return; }
            if (beam == null)
            {
                var go = new GameObject("PT_ResurrectionBeam");
                UnityEngine.Object.DontDestroyOnLoad(go);
                beam = go.AddComponent<LineRenderer>();
                // Falls back to another built-in shader if Sprites/Default is not found.
                Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Additive");
                beam.material = new Material(sh) { name = "PT_ResurrectionBeam" };
                beam.positionCount = 2;
                beam.useWorldSpace = true;
                beam.widthMultiplier = 0.07f;
                beam.startColor = new Color(0.45f, 1f, 0.5f, 0.9f);
                beam.endColor = new Color(0.25f, 1f, 0.4f, 0.35f);
                beam.numCapVertices = 4;
                beam.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                beam.receiveShadows = false;
            }
            beam.enabled = true;
        }

        /// <summary>
        /// Draws from the right hand bone when present; otherwise from half a metre in front of the
        /// player's center.
        /// </summary>
        private static void DrawBeam(Player p)
        {
            if (beam == null || target == null) return;
            VisEquipment vis = p.GetComponent<VisEquipment>();
            Vector3 from = vis != null && vis.m_rightHand != null
                ? vis.m_rightHand.position
                : p.GetCenterPoint() + p.transform.forward * 0.5f;
            Vector3 to = target.transform.position + Vector3.up * 0.6f;
            beam.SetPosition(0, from);
            // Width then pulses with sin² between 0.05 and 0.08, completing a cycle about every
            // 0.35 s.
            beam.SetPosition(1, to);
            // Луч «дышит» - его толщина пульсирует.
            beam.widthMultiplier = 0.05f + 0.03f * Mathf.Sin(Time.time * 9f) * Mathf.Sin(Time.time * 9f);
        }

        // ========================================================================================
        // Патчи
        // ========================================================================================

        // Шаблоны собираются при загрузке базы предметов и сцены.
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class DB_Awake
        {
            /// <summary>
            /// ObjectDB and ZNetScene can wake in either order, so each hook calls Ensure with
            /// whatever the other currently holds, possibly null.
            /// </summary>
            private static void Postfix(ObjectDB __instance) => Ensure(__instance, ZNetScene.instance);
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class DB_Copy
        {
            private static void Postfix(ObjectDB __instance) => Ensure(__instance, ZNetScene.instance);
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Scene_Awake
        {
            private static void Postfix(ZNetScene __instance) => Ensure(ObjectDB.instance, __instance);
        }

        /// <summary>
        /// Safe to call repeatedly: templates are built once, registration and the recipe are
        /// redone on each call, and any exception is logged, not thrown into the game's Awake.
        /// </summary>
        private static void Ensure(ObjectDB db, ZNetScene scene)
        {
            try
            {
                // The shelf is made on the first call and reused afterwards.
                if (shelf == null)
                {
                    var s = new GameObject("PT_Resurrection_Templates");
                    s.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(s);
                    shelf = s.transform;
                }

                if (rune == null) rune = MakeRune(db, scene);
                // Регистрация идёт при каждом вызове, не только при создании.
                if (rune != null) Content.Item(rune);
                // The grave needs ZNetScene, so it waits for a call where the scene exists.
                if (grave == null && scene != null) grave = MakeGrave(scene);
                if (grave != null) Content.Prefab(grave);
                // The recipe runs last because it needs the rune template built above.
                if (db != null) Recipe(db);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("[Возрождение] " + e);
            }
        }

        /// <summary>Руне достаточно первого уровня станции.</summary>
        [HarmonyPatch(typeof(Recipe), "GetRequiredStationLevel")]
        private static class StationLevel
        {
            private static void Postfix(Recipe __instance, ref int __result)
            {
                // Matched by item name, so only the rune's recipe is forced to level 1 at every
                // quality.
                if (__instance?.m_item != null && __instance.m_item.name == Id) __result = 1;
            }
        }

        /// <summary>Предел прочности руны - число зарядов по её качеству.</summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetMaxDurability), new[] { typeof(int) })]
        private static class MaxDurability
        {
            // Running last lets this value override other postfixes on the same method.
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                // A quality 2 rune reports 4 as its maximum durability, so repair fills it to 4
                // charges.
                if (Is(__instance)) __result = MaxCharges(__instance);
            }
        }

        /// <summary>Без божественного лазурита руну не починить.</summary>
        [HarmonyPatch(typeof(InventoryGui), "CanRepair")]
        private static class CanRepair
        {
            private static void Postfix(ItemDrop.ItemData item, ref bool __result)
            {
                // Only tightens a vanilla yes for runes; anything vanilla refuses stays refused.
                if (!__result || !Is(item)) return;
                Player p = Player.m_localPlayer;
                // Without azurite the rune cannot be repaired, unless the no-cost cheat is on.
                if (p != null && !p.NoCostCheat() && !HasAzurite(p)) __result = false;
            }
        }

        /// <summary>Прочность рун запоминается ДО починки: выросла - значит, руна перезаряжена.</summary>
        [HarmonyPatch(typeof(InventoryGui), "RepairOneItem")]
        private static class RepairOne
        {
            /// <summary>
            /// Records the durability of every rune in the local player's inventory before vanilla
            /// repair runs; the state is an empty dictionary when there is no local player.
            /// </summary>
            private static void Prefix(out Dictionary<ItemDrop.ItemData, float> __state)
            {
                __state = new Dictionary<ItemDrop.ItemData, float>();
                Player p = Player.m_localPlayer;
                if (p == null) return;
                foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                    if (Is(it)) __state[it] = it.m_durability;
            }

            /// <summary>
            /// Any rune whose durability rose by more than 0.01 counts as recharged; going from 1
            /// to 4 triggers one Recharged call and one azurite for that rune.
            /// </summary>
            private static void Postfix(Dictionary<ItemDrop.ItemData, float> __state)
            {
                Player p = Player.m_localPlayer;
                if (p == null || __state == null) return;
                foreach (KeyValuePair<ItemDrop.ItemData, float> kv in __state)
                    if (kv.Key.m_durability > kv.Value + 0.01f) Recharged(p, kv.Key);
            }
        }

        /// <summary>Подсказка предмета: заряды, время канала и как пользоваться.</summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[]
        {
            typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool)
        })]
        private static class Tooltip
        {
            // Limits and time use the tooltip's qualityLevel, so an upgrade preview at quality 3
            // shows 5 charges and 8 s; current charges are still clamped to the item's own
            // quality.
            private static void Postfix(ItemDrop.ItemData item, int qualityLevel, ref string __result)
            {
                if (!Is(item)) return;
                StringBuilder sb = new StringBuilder(__result ?? "");
                sb.Append("\n\n").Append(string.Format(
                    L.Id("ui.resurrection.charges", "Charges: <color=orange>{0}/{1}</color>"), Charges(item), BaseCharges + Mathf.Max(0, qualityLevel - 1)));
                sb.Append("\n").Append(string.Format(
                    L.Id("ui.resurrection.time", "Resurrection time: <color=orange>{0} s</color>"),
                    Mathf.Max(3f, BaseSeconds - SecondsPerLevel * Mathf.Max(0, qualityLevel - 1)).ToString("0.#")));
                sb.Append("\n").Append(L.Id("ui.resurrection.use",
                    "Aim at your companion's gravestone and hold the attack button to bring it back."));
                sb.Append("\n").Append(L.Id("ui.resurrection.recharge",
                    "Recharge with Repair at a Rune Carver Table: one Divine Azurite."));
                __result = sb.ToString();
            }
        }

        /// <summary>Погиб ручной компаньон - остаётся надгробие.</summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class Death
        {
            /// <summary>
            /// Runs before vanilla death handling, while the companion's ZDO is still intact; only
            /// the client owning that ZDO leaves a grave, so only one is made.
            /// </summary>
            private static void Prefix(Character __instance)
            {
                try
                {
                    if (__instance == null || __instance.IsPlayer() || !Companions.IsCompanion(__instance)) return;
                    ZNetView nv = __instance.m_nview;
                    if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                    Leave(__instance);
                }
                catch (Exception e) { Guard.Report("надгробие компаньона", e); }
            }
        }

        /// <summary>Компаньон при гибели добычи не роняет.</summary>
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        private static class NoLoot
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
            {
                // The drop list is cleared for companions; running last means items added by other
                // postfixes are cleared too.
                if (__result != null && __instance != null && __instance.m_character != null && Companions.IsCompanion(__instance.m_character))
                    __result.Clear();
            }
        }

        // ========================================================================================
        // Надгробие: наводишься - видна надпись. Держать атаку с руной в руке, глядя на него, -
        // компаньон встаёт. Без руны хозяин видит только надпись и подсказку.
        // ========================================================================================
        public sealed class Grave : MonoBehaviour, Hoverable, Interactable
        {
            /// <summary>
            /// Cached in Awake; all properties read the grave's data through it.
            /// </summary>
            private ZNetView nv;

            private void Awake() { nv = GetComponent<ZNetView>(); }

            /// <summary>
            /// Null once the view is invalid, for example after the grave is destroyed; Run stops
            /// the channel on that.
            /// </summary>
            public ZDO Zdo
            {
                get
                {
                    if (nv == null || !nv.IsValid()) return null;
                    return nv.GetZDO();
                }
            }

            /// <summary>
            /// 0 when the ZDO or key is missing, which matches no player id.
            /// </summary>
            public long Owner => Zdo?.GetLong(GraveOwner) ?? 0L;

            public string Name => Zdo?.GetString(GraveName) ?? "";

            public string GetHoverName() => string.Format(L.Id("ui.resurrection.grave", "Gravestone of {0}"), Name);

            public string GetHoverText()
            {
                ZDO z = Zdo;
                if (z == null) return "";
                StringBuilder sb = new StringBuilder(GetHoverName());
                Player lp = Player.m_localPlayer;
                // The owner sees the attack key hint; anyone else sees the owner's name if one was
                // stored.
                if (lp != null && Owner == lp.GetPlayerID())
                    sb.Append("\n[<color=yellow><b>$KEY_Attack</b></color>] ")
                      .Append(L.Id("ui.resurrection.hover-hold", "Hold with a Rune of Resurrection to revive"));
                else
                {
                    string oname = z.GetString(GraveOwnerName, "");
                    if (oname.Length > 0) sb.Append("\n").Append(string.Format(L.Id("ui.resurrection.hover-owner", "Companion of {0}"), oname));
                }
                // Localization turns $KEY_Attack into the bound key.
                return Localization.instance.Localize(sb.ToString());
            }

            public float GetHoverOffset() => 0.8f;

            public bool Interact(Humanoid user, bool hold, bool alt)
            {
                // Reacts only to the local player's single press, not to a held interact; the
                // revive itself is never started from here.
                if (hold || !(user is Player p) || p != Player.m_localPlayer) return false;
                // Сам канал запускается в патче Humanoid.StartAttack; здесь только подсказка.
                p.Message(MessageHud.MessageType.Center, L.Id("ui.resurrection.hint",
                    "Hold the attack button with a Rune of Resurrection in hand, aiming at the gravestone"));
                return true;
            }

            public bool UseItem(Humanoid user, ItemDrop.ItemData item)
            {
                // Only the rune used on the grave shows the hint; other items fall through.
                if (!Is(item) || !(user is Player p) || p != Player.m_localPlayer) return false;
                p.Message(MessageHud.MessageType.Center, L.Id("ui.resurrection.hint",
                    "Hold the attack button with a Rune of Resurrection in hand, aiming at the gravestone"));
                return true;
            }
        }

        // ========================================================================================
        // Канал: атака с руной в руке, смотря на надгробие своего компаньона, - начинает воскрешение;
        // канал идёт на полоске внизу, отпустил - обрывается. Без прицела на надгробии атака просто не
        // идёт.
        // ========================================================================================
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static class Start
        {
            /// <summary>
            /// High priority, so this decision comes before other StartAttack prefixes.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
            {
                // Anyone else, or any other item, goes through vanilla untouched.
                if (__instance != Player.m_localPlayer || !Is(__instance.GetCurrentWeapon())) return true;

                Player p = (Player)__instance;
                if (secondaryAttack) { __result = false; return false; }              // вторичной атаки у руны нет
                // While a channel runs, attacks pass to vanilla, which keeps the pointing
                // animation going; Run decides whether the channel continues.
                if (target != null) return true;                             // канал уже идёт: дальше как всегда

                // On failure the attack is cancelled and returns false, so nothing swings when the
                // player is not aimed at their own charged grave.
                if (!CanStart(p, out Grave g, out string why))
                {
                    // Подсказка раз в полторы секунды - иначе удержание засыпает экран одним и тем же.
                    if (why != null && Time.time > nextSay)
                    {
                        // Repeats of the same reason are held back for 1.5 s while the button
                        // stays down.
                        nextSay = Time.time + 1.5f;
                        p.Message(MessageHud.MessageType.Center, why);
                    }
                    __result = false;
                    return false;
                }

                Begin(p, g);
                // The vanilla attack still runs after Begin, so the pointing gesture plays.
                return true;                                                // дальше ванильная атака - ради анимации
            }
        }

        /// <summary>Пока полоска канала первая в очереди, ванильная обработка очереди пропускается.</summary>
        [HarmonyPatch(typeof(Player), "UpdateActionQueue")]
        private static class Queue
        {
            private static bool Prefix(Player __instance)
            {
                // Vanilla processing is skipped while the channel bar is first in the queue, so
                // vanilla never advances or finishes it; Run drives it instead.
                if (bar == null || __instance != Player.m_localPlayer) return true;
                var q = Traverse.Create(__instance).Field("m_actionQueue").GetValue<List<Player.MinorActionData>>();
                return q == null || q.Count == 0 || q[0] != bar;
            }
        }

        /// <summary>
        /// Earliest time the next failure reason may be shown.
        /// </summary>
        private static float nextSay;

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Tick
        {
            private static void Postfix(Player __instance)
            {
                // Runs only for the local player and only while a channel is active.
                if (target == null || __instance != Player.m_localPlayer) return;
                // An exception during a frame is reported and ends the channel, so broken state
                // does not repeat every frame.
                try { Run(__instance); }
                catch (Exception e) { Guard.Report("руна возрождения", e); Stop(__instance, null); }
            }
        }

        [HarmonyPatch(typeof(Game), "Logout")]
        private static class Out
        {
            /// <summary>
            /// Static state would outlive the session, so the channel, beam and test switches are
            /// reset on logout.
            /// </summary>
            private static void Prefix()
            {
                Beam(false);
                target = null;
                using_ = null;
                bar = null;
                TestHold = false;
                TestTarget = null;
            }
        }

        // ========================================================================================
        // Тестовые рычаги
        // ========================================================================================
        // Тестовое удержание кнопки атаки.
        internal static bool TestHold;

        // Тестовая цель: подменяет надгробие в прицеле.
        internal static Grave TestTarget;
    }
}
