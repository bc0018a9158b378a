using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// The skeleton jewels. A raised skeleton becomes the picture of the socket:
    /// armed with a bow as an archer, or with a seidr staff casting a fireball
    /// as a mage.
    ///
    /// The form is stamped once on the body's ZDO by its owner, and the body is
    /// armed from that stamp.
    /// </summary>
    public static class SkeletonForms
    {
        public const string ArcherJewel = "PT_Jewel_BarrowVolley";
        public const string MageJewel = "PT_Jewel_SeidrOfTheSilent";

        public const string Family = "skeleton-form";

        /// <summary>
        /// The two weapons, and the fireball: copies of vanilla prefabs,
        /// registered as content under these names.
        /// </summary>
        public const string ArcherWeapon = "PT_SkeletonForm_Bow";
        public const string MageWeapon = "PT_SkeletonForm_Fire";
        public const string Fireball = "PT_SkeletonForm_Fireball";

        private static Transform shelf;
        private static GameObject bow, fire, ball;

        /// <summary>
        /// The form a skeleton is turned into: the first skeleton jewel
        /// socketed in the given progress.
        /// </summary>
        public static Form Current(Progress pr)
        {
            // Only the first socketed skeleton jewel counts; a later jewel of the other kind is
            // ignored. An empty socket gives a null Item2 and is passed over.
            foreach (var socketed in Jewels.Socketed(pr))
            {
                string id = socketed.Item2?.Kind?.Id;
                if (id == ArcherJewel) return Form.Archer;
                if (id == MageJewel) return Form.Mage;
            }
            return Form.None;
        }

        public enum Form
        {
            None,

            /// <summary>A bow.</summary>
            Archer,

            /// <summary>A seidr staff casting a fireball.</summary>
            Mage,
        }

        public static bool IsSkeleton(Character c)
        {
            if (c == null) return false;
            string prefab = Utils.GetPrefabName(c.gameObject);
            return prefab == "Skeleton_Friendly" || StarterStaves.CallOfThrall(prefab) != null;
        }

        private static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// The form is decided once, by the body's owner, and kept in its ZDO;
        /// a body already carrying it is armed from it.
        /// </summary>
        internal static void Keep(MinionLife life, Character c, ZNetView nv)
        {
            // Only the owner writes the ZDO, so the form is decided by a single client and every
            // other client arms the body from the same stamp.
            if (c == null || nv == null || !nv.IsValid() || !nv.IsOwner()) return;

            var zdo = nv.GetZDO();

            // Read once: only the keeper's own skeleton takes the keeper's form,
            // anything else is stamped bare.
            int form = zdo.GetInt(FormKey, -1);
            // -1 marks a body never stamped. Any stored value, including 0, means the decision is
            // already made and is not taken again.
            if (form < 0)
            {
                var me = Player.m_localPlayer;
                // A body that is not the local player's own skeleton is stamped 0, so it stays
                // bare even if ownership later moves to a player with a jewel.
                form = me != null && life.KeeperId == me.GetPlayerID() && IsSkeleton(c) ? (int)Current(Progress.Current) : 0;
                zdo.Set(FormKey, form);
            }
            // 0 is Form.None: the body keeps whatever it already holds.
            if (form <= 0) return;

            if (c is Humanoid h) Apply(h, (Form)form, zdo);
        }

        public const string FormKey = "pt_skel_form";
        public const string DamageKey = "pt_skel_dmg";

        /// <summary>
        /// Arm the body. The damage is taken once, from whatever the body held
        /// before, and then carried.
        /// </summary>
        private static void Apply(Humanoid h, Form form, ZDO zdo)
        {
            string want = form == Form.Archer ? ArcherWeapon : MageWeapon;
            var inv = h.GetInventory();
            if (inv == null) return;

            var current = h.GetCurrentWeapon();
            // The body already holds the form's weapon, so a repeated Keep call does not re-arm it
            // or drop it from the equipped slot.
            if (current?.m_dropPrefab != null && current.m_dropPrefab.name == want) return;

            // The damage is stored so that re-arming after a reload or an ownership change scales
            // from the same number, not from the form weapon already in hand.
            float min = zdo.GetFloat(DamageKey);
            if (min <= 0)
            {
                min = DamageOf(current);
                if (min <= 0)
                {
                    // The current weapon gave no damage, so the first other weapon in the
                    // inventory with positive damage is taken.
                    foreach (var it in inv.GetAllItems())
                    {
                        min = DamageOf(it);
                        if (min > 0) break;
                    }
                }
                if (min <= 0) min = DefaultDamage(h);
                zdo.Set(DamageKey, min);
            }

            var weapon = Make(want, min, form);
            if (weapon == null) return;

            // The list is copied because items are removed while it is walked. Shields go too, so
            // only the new weapon is left equipped.
            foreach (var it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                if (it?.m_shared == null) continue;
                if (!it.IsWeapon() && it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) continue;
                if (it.m_equipped) h.UnequipItem(it, false);
                inv.RemoveItem(it);
            }
            inv.AddItem(weapon);
            h.EquipItem(weapon, false);
        }

        private static float DamageOf(ItemDrop.ItemData it)
        {
            // The form weapons are excluded so their scaled damage is never read back as the
            // body's base, which would scale the damage again on each arming.
            return it?.m_shared != null && it.IsWeapon() && it.m_dropPrefab != null
                   && it.m_dropPrefab.name != ArcherWeapon
                   && it.m_dropPrefab.name != MageWeapon
                ? it.m_shared.m_damages.GetTotalDamage()
                : 0f;
        }

        /// <summary>
        /// The prefab's own default, read off the monster prefab the body was
        /// spawned from. A fixed 10 only when even that is not there.
        /// </summary>
        private static float DefaultDamage(Humanoid h)
        {
            var src = ZNetScene.instance?.GetPrefab(Utils.GetPrefabName(h.gameObject))?.GetComponent<Humanoid>();
            if (src == null) return 10f;
            // Default items are checked before random weapons, and the first positive damage wins.
            foreach (var items in new[] { src.m_defaultItems, src.m_randomWeapon })
            {
                if (items == null) continue;
                foreach (var go in items)
                {
                    var d = go ? go.GetComponent<ItemDrop>() : null;
                    float dmg = DamageOf(d != null ? WithPrefab(d, go) : null);
                    if (dmg > 0) return dmg;
                }
            }
            return 10f;
        }

        private static ItemDrop.ItemData WithPrefab(ItemDrop d, GameObject go)
        {
            // The prefab's ItemData is cloned so that setting m_dropPrefab does not change the
            // prefab itself.
            var data = d.m_itemData.Clone();
            data.m_dropPrefab = go;
            return data;
        }

        private static ItemDrop.ItemData Make(string prefab, float dmg, Form form)
        {
            var go = ObjectDB.instance?.GetItemPrefab(prefab);
            var d = go ? go.GetComponent<ItemDrop>() : null;
            if (d == null) return null;

            var data = d.m_itemData.Clone();
            data.m_dropPrefab = go;
            data.m_quality = 1;
            data.m_stack = 1;
            data.m_equipped = false;
            // The shared data is copied shallowly before its damages are replaced, so this body's
            // damage does not change every item of the same prefab.
            data.m_shared = (ItemDrop.ItemData.SharedData)memberwise.Invoke(d.m_itemData.m_shared, null);

            // The base is moved into one type. For example, a base of 20 with an archer scale of
            // 1.5 gives 30 pierce. A negative scale counts as 0.
            float scale = Mathf.Max(0f, Tunables.Of(
                form == Form.Archer ? "skeleton-form.archer-damage" : "skeleton-form.mage-damage"));
            data.m_shared.m_damages = form == Form.Archer
                ? new HitData.DamageTypes { m_pierce = dmg * scale }
                : new HitData.DamageTypes { m_fire = dmg * scale };
            // Per-level damage is cleared so that the quality of 1 set above adds nothing to the
            // stored number.
            data.m_shared.m_damagesPerLevel = default;
            return data;
        }

        private static Transform Shelf()
        {
            if (shelf == null)
            {
                var parent = new GameObject("PT_SkeletonForm_Templates");
                // The holder is inactive, so templates parented to it never wake or run in the
                // scene. DontDestroyOnLoad keeps them through scene loads.
                parent.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(parent);
                shelf = parent.transform;
            }
            return shelf;
        }

        // The copies come from ObjectDB.Awake (the item list) and from
        // ZNetScene.Awake (projectiles). Either may be the one that runs, so each
        // makes what it can and the other completes it; both run again whenever
        // a database is rebuilt.

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class Forms_DB
        {
            private static void Postfix(ObjectDB __instance) => Ensure(__instance, ZNetScene.instance);
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class Forms_DBCopy
        {
            private static void Postfix(ObjectDB __instance) => Ensure(__instance, ZNetScene.instance);
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Forms_Scene
        {
            private static void Postfix(ZNetScene __instance) => Ensure(ObjectDB.instance, __instance);
        }

        private static GameObject Find(ObjectDB db, ZNetScene scene, string name)
        {
            var go = db?.GetItemPrefab(name);
            return go != null ? go : scene?.GetPrefab(name);
        }

        private static void Ensure(ObjectDB db, ZNetScene scene)
        {
            try
            {
                // The fireball is made first because Fire needs it. Registration is repeated on
                // every call so that a rebuilt database receives it again.
                if (ball == null) ball = Ball(scene);
                if (ball != null) Content.Prefab(ball);

                if (bow == null) bow = Bow(db, scene);
                // Fire returns null until the fireball and both source items can be found, so a
                // later Ensure call completes it.
                if (fire == null) fire = Fire(db, scene);

                // Last, so the prefabs are complete before the item reaches a
                // table, and also when a later database finds both prefabs
                // already here and the registration itself is what was missing.
                if (bow != null) Content.Item(bow);
                if (fire != null) Content.Item(fire);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("Skeleton forms: " + e);
            }
        }

        private static GameObject CopyItem(GameObject src, string name, string title)
        {
            var go = UnityEngine.Object.Instantiate(src, Shelf());
            go.name = name;
            var d = go.GetComponent<ItemDrop>();
            d.m_itemData = d.m_itemData.Clone();
            // Shared data is copied so that the renamed, re-aimed staff does not change the
            // vanilla item it came from.
            d.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)memberwise.Invoke(d.m_itemData.m_shared, null);
            d.m_itemData.m_dropPrefab = go;
            d.m_itemData.m_shared.m_name = L.Id("item." + name + ".name", title);
            return go;
        }

        private static GameObject Bow(ObjectDB db, ZNetScene scene)
        {
            var src = Find(db, scene, "skeleton_bow");
            if (src == null) return null;
            var go = CopyItem(src, ArcherWeapon, "Barrow Bow");
            // An empty ammo type lets the skeleton shoot without arrows in its inventory.
            go.GetComponent<ItemDrop>().m_itemData.m_shared.m_ammoType = "";
            return go;
        }

        private static GameObject Fire(ObjectDB db, ZNetScene scene)
        {
            var src  = Find(db, scene, "charred_magestaff_fire");
            var anim = Find(db, scene, "skeleton_hildir_firenova");
            if (src == null || anim == null || ball == null) return null;

            var go = CopyItem(src, MageWeapon, "Silent Seidr Staff");
            var sh = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            var an = anim.GetComponent<ItemDrop>().m_itemData.m_shared;
            // The item type and animation are taken from the firenova item so the skeleton body
            // has an animation that plays the cast.
            sh.m_itemType = an.m_itemType;
            sh.m_animationState = an.m_animationState;
            // The attack is cloned before its projectile is swapped, because the attack object is
            // otherwise shared with the vanilla staff.
            sh.m_attack = sh.m_attack.Clone();
            sh.m_attack.m_attackAnimation = an.m_attack.m_attackAnimation;
            sh.m_attack.m_attackProjectile = ball;
            sh.m_attack.m_attackStamina = 0f;
            sh.m_secondaryAttack = null;
            // The AI attack interval is at least 1 second, whatever the tunable says.
            sh.m_aiAttackInterval = Mathf.Max(1f, Tunables.Of("skeleton-form.mage-interval"));
            sh.m_ammoType = "";
            return go;
        }

        /// <summary>
        /// The fireball itself: a copy of the charred warlock's, which already
        /// carries its damage, so nothing of that is set here. Only its spawn on
        /// hit is switched off, and the blast radius is set.
        /// </summary>
        private static GameObject Ball(ZNetScene scene)
        {
            var src = scene?.GetPrefab("charred_fireball_projectile");
            if (src == null) return null;

            var go = UnityEngine.Object.Instantiate(src, Shelf());
            go.name = Fireball;

            var pr = go.GetComponent<Projectile>();
            if (pr != null)
            {
                // With the spawn on hit cleared, a hit leaves nothing behind.
                pr.m_spawnOnHit      = null;
                pr.m_spawnOnHitChance = 0f;
                pr.m_aoe             = Mathf.Max(0f, Tunables.Of("skeleton-form.mage-blast"));
            }

            // No arc: the ball flies level from the staff to the aim.
            if (pr != null) pr.m_gravity = 0f;

            return go;
        }
    }
}
