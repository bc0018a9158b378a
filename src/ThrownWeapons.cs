using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Selnotix.Api;

namespace PassiveTree;

// Thrown attacks of existing weapons. A throwable weapon's attack is reshaped
// into the flint spear's throw; only the first projectile of a throw carries
// the item, and with a return stat taken the projectile flies back.
public static class ThrownWeapons
{
    private const string DamageRpc = "PT_ThrownDamage";
    private const string ResultRpc = "PT_ThrownResult";

    // ZDO key holding the name of the prefab a thrown projectile shows.
    internal const string VisualKey = "pt.thrown.visual";

    [System.ThreadStatic]
    private static bool knifeSecondary;

    // Identity is only a weak observer of data the game has already allocated.
    private static readonly ConditionalWeakTable<HitData, ReturnHit> returnHits =
        new ConditionalWeakTable<HitData, ReturnHit>();

    private sealed class ReturnHit { }

    public static bool IsReturnDamage(HitData hit)
    {
        return hit != null && returnHits.TryGetValue(hit, out _);
    }

    internal static void MarkReturnDamage(HitData hit)
    {
        // GetValue adds the mark once; marking the same hit again has no effect.
        returnHits.GetValue(hit, _ => new ReturnHit());
    }

    // True when this weapon can be thrown: it must be one-handed or held in one
    // hand. A knife needs KnifeAltThrow or WeaponThrow; everything else needs WeaponThrow.
    internal static bool Throws(ItemDrop.ItemData weapon) => Throws(weapon, Progress.Current?.Stats);

    internal static bool Throws(ItemDrop.ItemData weapon, StatSet s)
    {
        // Without stats or shared data nothing throws.
        if (s == null || weapon?.m_shared == null)
            return false;
        WeaponProfile profile = WeaponAffixes.For(weapon);
        if ((profile.Groups & WeaponGroup.OneHanded) == 0 && !Grips.HeldInOneHand(weapon, s))
            return false;
        float wt = s.Get(Stat.WeaponThrow, Subjects.Of(Subjects.OfKind(profile.Kind)).Slotted());
        if (profile.Kind == WeaponKind.Knives)
            return s.Has(Stat.KnifeAltThrow) || wt > 0f;
        return wt > 0f;
    }

    // The throw shape and its projectile are the flint spear's secondary attack.
    // Null when no spear is reachable.
    private static Attack Spear()
        => ObjectDB.instance?.GetItemPrefab("SpearFlint")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_secondaryAttack;

    // A throw is the given attack (or the weapon's primary when it names no
    // animation) reshaped by the spear's throw; shapes are cached per source attack.
    internal static Attack ThrowShape(ItemDrop.ItemData weapon, Attack own)
    {
        Attack @base = own != null && !string.IsNullOrEmpty(own.m_attackAnimation) ? own : weapon?.m_shared?.m_attack;
        Attack spear = Spear();
        if (@base == null || spear?.m_attackProjectile == null)
            return null;
        // The cache is weak per source attack, so a shape is built once and dropped with its
        // source.
        if (throwShapes.TryGetValue(@base, out var shape))
        {
            shape.m_weapon = weapon;
            return shape;
        }
        shape = @base.Clone();
        shape.m_weapon = weapon;
        Shape(shape, spear, weapon);
        throwShapes.Add(@base, shape);
        return shape;
    }

    private static void Shape(Attack __instance, Attack spear, ItemDrop.ItemData weapon)
    {
        __instance.m_attackType = Attack.AttackType.Projectile;
        __instance.m_attackAnimation = spear.m_attackAnimation;
        __instance.m_attackRandomAnimations = 0;
        __instance.m_attackChainLevels = 0;
        __instance.m_loopingAttack = false;
        __instance.m_consumeItem = true;
        __instance.m_attackProjectile = spear.m_attackProjectile;
        __instance.m_projectileVel = spear.m_projectileVel;
        __instance.m_projectileVelMin = spear.m_projectileVelMin;
        __instance.m_projectileAccuracy = spear.m_projectileAccuracy;
        __instance.m_projectileAccuracyMin = spear.m_projectileAccuracyMin;
        __instance.m_projectiles = 1;
        __instance.m_projectileBursts = 1;
        __instance.m_attackRange = spear.m_attackRange;
        __instance.m_attackHeight = spear.m_attackHeight;
        __instance.m_attackHeightChar1 = spear.m_attackHeightChar1;
        __instance.m_attackHeightChar2 = spear.m_attackHeightChar2;
        __instance.m_attackOffset = spear.m_attackOffset;
        __instance.m_speedFactor = spear.m_speedFactor;
        __instance.m_speedFactorRotation = spear.m_speedFactorRotation;
        __instance.m_startEffect = spear.m_startEffect;
        __instance.m_triggerEffect = spear.m_triggerEffect;
        __instance.m_trailStartEffect = spear.m_trailStartEffect;
        __instance.m_burstEffect = spear.m_burstEffect;
        __instance.m_recoilPushback = 0f;
        __instance.m_spawnOnTrigger = null;
        __instance.m_attach = false;
        __instance.m_bowDraw = false;
        __instance.m_requiresReload = false;
        ThrowCost(__instance, weapon.m_shared.m_attack);
    }

    // A throw costs at least a tunable share of the weapon's primary attack.
    internal static void ThrowCost(Attack attack, Attack primary)
    {
        if (attack == null || primary == null)
            return;
        // A negative tunable is treated as zero, e.g. share 0.5 with primary stamina 20 gives at
        // least 10.
        float share = Mathf.Max(0f, Tunables.Of("throw.cost-vs-primary"));
        attack.m_attackStamina = Mathf.Max(attack.m_attackStamina, primary.m_attackStamina * share);
        attack.m_attackEitr = Mathf.Max(attack.m_attackEitr, primary.m_attackEitr * share);
    }

    // A Throwing-group weapon's projectile hits with the launch hit's tool tier,
    // or with the weapon's own.
    internal static void ApplyToolTier(HitData hit, Projectile projectile)
    {
        ItemDrop.ItemData weapon = projectile?.m_weapon;
        if (hit == null || weapon?.m_shared == null || weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo)
            return;
        if ((WeaponAffixes.For(weapon, true).Groups & WeaponGroup.Throwing) == 0)
            return;
        hit.m_toolTier = projectile.m_originalHitData?.m_toolTier ?? (short)weapon.m_shared.m_toolTier;
    }

    private sealed class Shot
    {
        public bool HasItem;
        public bool Sounded;
    }

    public static bool ReturnTaken
    {
        get
        {
            var s = Progress.Current?.Stats;
            return s != null && (s.Has(Stat.ThrownReturnOnImpact) || s.Has(Stat.ThrownReturnOnKill));
        }
    }

    public static float FlightTime => Tunables.Of("throw.flight-time");

    private static readonly ConditionalWeakTable<Attack, Shot> attacks = new ConditionalWeakTable<Attack, Shot>();
    private static readonly ConditionalWeakTable<Attack, Attack> throwShapes = new ConditionalWeakTable<Attack, Attack>();
    [System.ThreadStatic] private static Attack firingThrow;

    // The local player's consuming ranged attack of a Throwing-group weapon is
    // the throw being fired while its projectiles are created.
    [HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
    private static class ThrowCreationContext
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Attack __instance, out Attack __state)
        {
            // The previous firing throw is saved and restored in the finalizer, so a burst fired
            // inside another burst leaves the outer context intact, even when the original throws.
            __state = firingThrow;
            firingThrow = null;
            WeaponProfile profile = WeaponAffixes.For(__instance);
            // Only a consuming, ranged Throwing-group attack of the local player counts; bombs and
            // traps are excluded because they never carry the weapon back.
            if (__instance.m_character == Player.m_localPlayer && __instance.m_consumeItem
                && profile.Kind != WeaponKind.Bombs && profile.Kind != WeaponKind.Traps
                && profile.Combat == CombatCategory.Ranged && (profile.Groups & WeaponGroup.Throwing) != 0)
                firingThrow = __instance;
        }

        private static void Finalizer(Attack __state) { firingThrow = __state; }
    }

    // While a throw fires, its hit carries the weapon's oils and counts as ranged.
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyAttack))]
    private static class ClassifyThrowBeforeBonuses
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(SEMan __instance, Skills.SkillType __0, ref HitData __1)
        {
            // The oils and ranged flag apply only to the thrower's own hit of the weapon's skill;
            // any other ModifyAttack call during the burst is left alone.
            if (firingThrow == null || __1 == null || __instance.m_character != firingThrow.m_character
                || __0 != firingThrow.m_weapon.m_shared.m_skillType)
                return;
            Oils.AddTo(__1, firingThrow.m_weapon);
            __1.m_ranged = true;
        }
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    private static class KeepToolTier
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var ctor = AccessTools.Constructor(typeof(HitData));
            var apply = AccessTools.Method(typeof(ThrownWeapons), nameof(ApplyToolTier));
            foreach (CodeInstruction instruction in code)
            {
                yield return instruction;
                // The new HitData is duplicated on the stack and passed with the projectile to
                // ApplyToolTier, so the tool tier is set before the game's own code reads the hit;
                // the original reference stays on the stack for the constructor's consumer.
                if (instruction.opcode == OpCodes.Newobj && Equals(instruction.operand, ctor))
                {
                    // Dup keeps the object for the game while the call consumes the copy;
                    // ApplyToolTier returns void, so the stack ends as the original code expects.
                    yield return new CodeInstruction(OpCodes.Dup);
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, apply);
                }
            }
        }
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Awake))]
    private static class RegisterResult
    {
        private static void Postfix(Projectile __instance)
        {
            ZNetView view = __instance.m_nview;
            if (view == null || !view.IsValid())
                return;
            view.Register<ZDOID, bool>(ResultRpc, (long sender, ZDOID victim, bool killed) =>
            {
                if (view.IsOwner())
                    __instance.GetComponent<ThrownFlight>()?.HitResult(sender, victim, killed);
            });
        }
    }

    // Only the first projectile of a throw keeps the weapon's item; the rest drop none.
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    private static class OwnThrownItem
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Projectile __instance, Character owner, HitData hitData, ItemDrop.ItemData item)
        {
            if (owner != Player.m_localPlayer || item == null || hitData == null)
                return;
            Projectile p = __instance;
            if (p.m_nview == null || !p.m_nview.IsValid())
                return;
            // A projectile that already has a flight is left alone.
            if (p.GetComponent<ThrownFlight>() != null)
                return;
            // A continuation never spends the weapon again.
            if (ProjMods.IsContinuation(p))
                return;

            // Bombs and traps are their own routines: they land and trigger,
            // they do not fly back.
            WeaponProfile profile = WeaponAffixes.For(item, true);
            if (profile.Kind == WeaponKind.Bombs || profile.Kind == WeaponKind.Traps)
                return;
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || (profile.Groups & WeaponGroup.Throwing) == 0)
                return;
            Attack attack = (owner as Humanoid)?.m_currentAttack;
            if (attack == null || attack.m_weapon != item || !attack.m_consumeItem)
                return;

            // Shot state is keyed weakly by the Attack, so it lives exactly as long as that attack
            // object and needs no cleanup.
            Shot state = attacks.GetValue(attack, _ => new Shot());
            // Each attack gives exactly one projectile the inventory item.
            bool thrown = !state.HasItem && p.m_spawnItem != null && p.m_respawnItemOnHit;
            if (thrown)
                state.HasItem = true;
            else
            {
                p.m_spawnItem = null;
                p.m_respawnItemOnHit = false;
                DropNoItem(p);
            }

            // Spears keep the spear's own visual.
            if (profile.Kind != WeaponKind.Spears)
            {
                p.m_nview.GetZDO().Set(VisualKey, ShownPrefab((Player)owner, item));
                // Only the item-carrying projectile spawns on running out of time; the others must
                // vanish at the end of their life.
                p.m_spawnOnTtl = thrown;
                SwapKnifeVisual(p);
            }
            // The throw sound plays once per attack however many projectiles it fires.
            if (!state.Sounded)
            {
                state.Sounded = true;
                WaveFx.Play(WaveFx.Cue.Throw, owner.GetCenterPoint(), p.GetVelocity());
            }
            if (!ReturnTaken)
                return;

            if (!thrown)
            {
                // A projectile without the item still flies and returns, carrying nothing.
                ReturningCopy(p, (Player)owner, hitData);
                return;
            }
            // With a return skill the carrying projectile becomes a ThrownFlight; its item spawns
            // are removed because the flight itself returns the weapon, and it stays after any hit
            // for up to 30 seconds instead of attaching to the target.
            p.m_ttl = FlightTime;
            p.gameObject.AddComponent<ThrownFlight>().Initialize(p, (Player)owner, item, hitData, true, false);
            // This must follow Initialize, which receives the item before the projectile forgets
            // it.
            p.m_spawnItem = null;
            DropNoItem(p);
            p.m_respawnItemOnHit = false;
            p.m_hideOnHit = null;
            p.m_stopEmittersOnHit = false;
            p.m_stayAfterHitStatic = p.m_stayAfterHitDynamic = true;
            p.m_attachToRigidBody = p.m_attachToClosestBone = false;
            p.m_stayTTL = 30f;
        }
    }

    // The shown prefab replaces the projectile's visual whenever the game updates it.
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.UpdateVisual))]
    private static class KnifeVisual
    {
        private static void Prefix(Projectile __instance)
        {
            SwapKnifeVisual(__instance);
        }
    }

    // A projectile that does not carry the item still flies and returns, without an item.
    internal static void ReturningCopy(Projectile p, Player owner, HitData hit)
    {
        // Vanish runs first because it clears the stay flags and stay time, which are then set
        // back so the empty copy can still stay and return.
        Vanish(p);
        p.m_stayAfterHitStatic = p.m_stayAfterHitDynamic = true;
        p.m_stayTTL = 30f;
        p.m_hideOnHit = null;
        p.m_stopEmittersOnHit = false;
        p.m_attachToRigidBody = p.m_attachToClosestBone = false;
        p.gameObject.AddComponent<ThrownFlight>().Initialize(p, owner, null, hit, true, false);
    }

    // Strips a projectile of any item it could drop and of its return.
    internal static void Vanish(Projectile p)
    {
        p.m_spawnItem = null;
        p.m_respawnItemOnHit = false;
        p.m_spawnOnTtl = false;
        DropNoItem(p);
        // With NoReturn set on ProjMods the projectile neither drops an item nor flies back; it
        // ends after the flight time.
        p.m_stayAfterHitStatic = p.m_stayAfterHitDynamic = false;
        p.m_stayTTL = 0f;
        p.m_ttl = FlightTime;
        ProjMods mods = p.GetComponent<ProjMods>();
        if (mods != null)
            mods.NoReturn = true;
    }

    // Removes the hit spawns that would drop an item.
    internal static void DropNoItem(Projectile p)
    {
        if (p.m_spawnOnHit != null && p.m_spawnOnHit.GetComponent<ItemDrop>() != null)
            p.m_spawnOnHit = null;
        // The list is rebuilt only when it holds an item drop, so a list without one keeps its
        // identity.
        if (p.m_randomSpawnOnHit != null
            && p.m_randomSpawnOnHit.Exists(g => g != null && g.GetComponent<ItemDrop>() != null))
            p.m_randomSpawnOnHit = p.m_randomSpawnOnHit.FindAll(g => g != null && g.GetComponent<ItemDrop>() == null);
    }

    internal static string ShownPrefab(Player owner, ItemDrop.ItemData item)
    {
        if (item == null)
            return "";
        ItemDrop.ItemData look = null;
        try { look = Looks.Current(owner, item); }
        catch (System.Exception e) { LogOnce.Say("thrown-look", "[Thrown] look: " + e.Message, warning: true); }
        // A hidden look or a look without a drop prefab falls back to the item's own prefab; an
        // empty name means no visual swap.
        GameObject prefab = look != null && look != Looks.HiddenLook && look.m_dropPrefab != null
            ? look.m_dropPrefab
            : item.m_dropPrefab;
        return prefab != null ? Utils.GetPrefabName(prefab) : "";
    }

    // Records the prefab a projectile shows and swaps its visual.
    internal static void SetVisual(Projectile p, string prefab)
    {
        if (p?.m_nview == null || !p.m_nview.IsValid() || string.IsNullOrEmpty(prefab))
            return;
        p.m_nview.GetZDO().Set(VisualKey, prefab);
        SwapKnifeVisual(p);
    }

    // Carries a projectile's shown prefab over to another.
    internal static void CopyVisual(Projectile from, Projectile to)
    {
        if (from?.m_nview == null || !from.m_nview.IsValid() || to?.m_nview == null || !to.m_nview.IsValid())
            return;
        string prefab = from.m_nview.GetZDO().GetString(VisualKey, "");
        if (prefab.Length == 0)
            return;
        to.m_nview.GetZDO().Set(VisualKey, prefab);
        SwapKnifeVisual(to);
    }

    private static void SwapKnifeVisual(Projectile p)
    {
        // m_changedVisual makes the swap happen at most once per projectile, even though
        // UpdateVisual calls it again.
        if (p.m_changedVisual || p.m_nview == null || !p.m_nview.IsValid() || ObjectDB.instance == null)
            return;
        string prefab = p.m_nview.GetZDO().GetString(VisualKey, "");
        if (prefab.Length == 0)
            return;
        GameObject weapon = ObjectDB.instance.GetItemPrefab(prefab);
        // The weapon's "attach" child is its held model; without one the projectile keeps its own
        // visual.
        Transform source = weapon != null ? weapon.transform.Find("attach") : null;
        if (source == null)
            return;
        // The projectile's own renderers are hidden and the copied model's colliders disabled, so
        // only the weapon is seen and it cannot collide with anything.
        foreach (Renderer r in p.GetComponentsInChildren<Renderer>())
            r.enabled = false;
        GameObject model = Object.Instantiate(source.gameObject, p.transform);
        model.transform.localPosition = Vector3.zero;
        model.transform.localRotation = Quaternion.identity;
        ItemDrop.ItemData.SharedData shared = weapon.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
        bool shield = shared?.m_itemType == ItemDrop.ItemData.ItemType.Shield;
        // A shield keeps its hung pose; everything else points along its flight.
        if (!shield)
            PointForward(model);
        foreach (Collider collider in model.GetComponentsInChildren<Collider>())
            collider.enabled = false;
        p.m_visual = model;
        p.m_canChangeVisuals = false;
        p.m_changedVisual = true;
        // Rotation is zeroed so the game's visual rotation does not fight the spin or pose
        // attached below.
        p.m_rotateVisual = p.m_rotateVisualY = p.m_rotateVisualZ = 0f;
        if (shield)
            ShieldFlightFx.Attach(p, model);
        // Everything but knives and spears spins in flight at the tunable rate.
        else if (shared != null && shared.m_skillType != Skills.SkillType.Knives && shared.m_skillType != Skills.SkillType.Spears)
            ShieldFlightFx.AttachWheel(p, model, Tunables.Of("throw.axe-spin"));
    }

    // Turns a model so its length points forward: along its tip/base pair when it
    // has one, else along the longest axis of its mesh bounds, toward the end
    // farther from the origin. The bounds are then centred on the root.
    private static void PointForward(GameObject model)
    {
        Transform root = model.transform;
        Vector3 extent = Vector3.zero;
        Transform end = FindDeep(root, "tip");
        Transform grip = FindDeep(root, "base");
        if (end != null && grip != null)
            extent = root.InverseTransformPoint(end.position) - root.InverseTransformPoint(grip.position);
        bool meshed = MeshBox(root, out Bounds box);
        // A tip/base pair closer than 1e-3 units counts as missing; then the longest bounds axis
        // is used, ties favouring z, then y.
        if (extent.sqrMagnitude < 1e-6f)
        {
            if (!meshed)
                return;
            Vector3 dims = box.size;
            int axis = dims.z >= dims.x && dims.z >= dims.y ? 2 : dims.y >= dims.x ? 1 : 0;
            float hi = box.max[axis], lo = box.min[axis];
            extent = Vector3.zero;
            // The sign points toward the far end, e.g. bounds from -0.1 to 0.6 on z give +z.
            extent[axis] = Mathf.Abs(hi) >= Mathf.Abs(lo) ? 1f : -1f;
        }

        root.localRotation = Quaternion.FromToRotation(extent.normalized, Vector3.forward) * root.localRotation;
        if (meshed)
            root.localPosition = -(root.localRotation * box.center);
    }

    private static Transform FindDeep(Transform t, string name)
    {
        if (t.name == name)
            return t;
        for (int i = 0; i < t.childCount; i++)
        {
            Transform hit = FindDeep(t.GetChild(i), name);
            if (hit != null)
                return hit;
        }
        return null;
    }

    // The model's mesh bounds in the root's frame (static meshes by their mesh
    // bounds, skinned meshes by their local bounds), encapsulating every corner.
    private static bool MeshBox(Transform root, out Bounds box)
    {
        Bounds acc = default;
        bool any = false;
        void Add(Transform t, Bounds g)
        {
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i choose min or max on x, y and z, giving the eight corners
                // of the box.
                Vector3 c = new Vector3((i & 1) == 0 ? g.min.x : g.max.x, (i & 2) == 0 ? g.min.y : g.max.y, (i & 4) == 0 ? g.min.z : g.max.z);
                Vector3 local = root.InverseTransformPoint(t.TransformPoint(c));
                if (!any)
                {
                    // The first corner seeds a zero-size box, so the empty default bounds at the
                    // origin never widen the result.
                    acc = new Bounds(local, Vector3.zero);
                    any = true;
                }
                else
                    acc.Encapsulate(local);
            }
        }

        foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
            if (mf.sharedMesh != null)
                Add(mf.transform, mf.sharedMesh.bounds);
        foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            Add(smr.transform, smr.localBounds);
        box = acc;
        return any;
    }

    // A tamed-only weapon hurts only tamed characters.
    internal static bool WeaponCanHurt(ItemDrop.ItemData weapon, IDestructible target)
    {
        // A missing weapon or target places no restriction.
        if (weapon?.m_shared == null || target == null)
            return true;
        if (weapon.m_shared.m_tamedOnly)
        {
            Character victim = target as Character;
            return victim != null && victim.IsTamed();
        }
        return true;
    }

    // Notes whether the local player's attack being started is a secondary one.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static class SecondaryContext
    {
        private static void Prefix(Humanoid __instance, bool secondaryAttack, out bool __state)
        {
            // The previous value is kept so a nested StartAttack cannot leave the flag wrong for
            // the outer one.
            __state = knifeSecondary;
            knifeSecondary = __instance == Player.m_localPlayer && secondaryAttack;
        }

        // The context reads back as whatever it was, however the attack ends.
        private static void Finalizer(bool __state) { knifeSecondary = __state; }
    }

    // A weapon the local player holds and can throw has a secondary attack.
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.HaveSecondaryAttack))]
    private static class ThrowIsSecondary
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref bool __result)
        {
            // A weapon that already has a secondary attack keeps it; only weapons in either hand
            // of the local player gain the throw.
            if (__result)
                return;
            Player p = Player.m_localPlayer;
            if (p == null || (p.m_rightItem != __instance && p.m_leftItem != __instance))
                return;
            if (Throws(__instance))
                __result = true;
        }
    }

    // A secondary attack with a throwable weapon becomes the spear's throw.
    [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
    private static class KnifeThrow
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon)
        {
            // The attack is reshaped in place only while a local secondary StartAttack is running.
            if (!knifeSecondary || character != Player.m_localPlayer || weapon == null || !Throws(weapon))
                return;
            Attack spear = Spear();
            if (spear?.m_attackProjectile == null)
                return;
            ThrownSlots.NoteThrow(character as Player, weapon);
            Shape(__instance, spear, weapon);
        }
    }

    // An owned flight decides which hits it takes, and the hit it is in is
    // remembered for the damage that follows.
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    private static class HitContext
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Projectile __instance, Collider collider, bool water, out ThrownFlight __state, bool __runOriginal)
        {
            __state = currentFlight;
            // A prefix of higher priority that skipped the original is respected; the flight then
            // sees no hit.
            if (!__runOriginal)
                return false;
            var flight = __instance.GetComponent<ThrownFlight>();
            if (flight == null || !flight.Authority)
                return true;
            // A flight that is no longer flying ignores all contacts, and a target already pierced
            // is not hit twice.
            if (flight.State.Phase == ThrownPhase.Returning || flight.State.Phase == ThrownPhase.Settled)
                return false;
            GameObject hit = collider != null ? Projectile.FindHitObject(collider) : null;
            if (flight.AlreadyPierced(hit))
                return false;
            var character = hit != null ? hit.GetComponent<Character>() : null;
            // An invalid character target is passed to the game unchanged, without entering the
            // flight's hit context.
            if (character != null && !__instance.IsValidTarget(character))
                return true;

            currentFlight = flight;
            flight.BeforeHit(character);
            return true;
        }

        private static void Postfix(Projectile __instance)
            { __instance.GetComponent<ThrownFlight>()?.AfterHit(); }

        private static void Finalizer(ThrownFlight __state) { currentFlight = __state; }
    }

    // A flight returning on kill sends its hit to the target's owner, who
    // applies it and reports whether it killed.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static class SendOwnedDamage
    {
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(Character __instance, HitData hit)
        {
            ThrownFlight f = currentFlight;
            // Only the hit the current flight's owner deals to the character it waits for is
            // intercepted.
            if (f == null || !f.Authority || !f.IsWaitingFor(__instance) || hit == null || hit.GetAttacker() != f.Owner)
                return true;
            if (__instance.m_nview == null || !__instance.m_nview.IsValid())
                return true;

            f.RememberImpactDamage(hit);
            // Damage is always remembered; only a return on kill reroutes it to the target's
            // owner, who alone can tell whether it killed.
            if (!f.State.OnKill)
                return true;
            // The weak spot is resolved here because the hit collider is a local object that does
            // not survive serialisation.
            hit.m_weakSpot = __instance.FindWeakSpotIndex(hit.m_hitCollider);
            __instance.m_nview.InvokeRPC(DamageRpc, hit, f.Projectile.m_nview.GetZDO().m_uid);
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
    private static class ReceiveOwnedDamage
    {
        private static void Postfix(Character __instance)
        {
            Character character = __instance;
            ZNetView view = character.m_nview;
            if (view == null || !view.IsValid())
                return;
            view.Register<HitData, ZDOID>(DamageRpc, (long sender, HitData hit, ZDOID projectileId) =>
            {
                if (!view.IsOwner() || hit == null)
                    return;
                // Only the attacker's own client may send its hit.
                Character attacker = hit.GetAttacker();
                // The sender must own the attacker's ZDO, so one client cannot send hits in
                // another player's name.
                if (attacker == null || attacker.m_nview == null || attacker.m_nview.GetZDO().GetOwner() != sender)
                    return;
                // A kill is reported only when this hit took a living character to zero health.
                bool wasAlive = character.GetHealth() > 0f;
                character.RPC_Damage(sender, hit);
                ZNetView projectile = ZNetScene.instance?.FindInstance(projectileId)?.GetComponent<ZNetView>();
                if (projectile != null && projectile.IsValid())
                    projectile.InvokeRPC(ResultRpc, character.GetZDOID(), wasAlive && character.GetHealth() <= 0f);
            });
        }
    }

    // A tamed-only weapon targets only living tamed characters other than its
    // owner; any other contact is refused unless the landing is made harmless.
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.IsValidTarget))]
    private static class ItemRulesTarget
    {
        private static void Postfix(Projectile __instance, IDestructible destr, ref bool __result)
        {
            ItemDrop.ItemData.SharedData shared = __instance.m_weapon?.m_shared;
            if (shared == null || !shared.m_tamedOnly)
                return;
            if (destr is Character victim)
            {
                // For characters the result is replaced outright: tamed, alive, not the owner, and
                // not dodging a dodgeable projectile.
                __result = victim.IsTamed() && victim != __instance.m_owner && !victim.IsDead()
                           && (!__instance.m_dodgeable || !victim.IsDodgeInvincible());
                return;
            }

            // A non-character contact stays valid only while ItemRulesHit has made the landing
            // harmless.
            if (!__result || landingHarmless)
                return;
            __result = false;
        }
    }

    private sealed class Muted
    {
        public HitData.DamageTypes Damage;
        public int Status;
        public bool Landing;
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    private static class ItemRulesHit
    {
        [HarmonyPriority(600)]
        private static void Prefix(Projectile __instance, Collider collider, out Muted __state)
        {
            __state = null;
            ItemDrop.ItemData.SharedData shared = __instance.m_weapon?.m_shared;
            if (shared == null || !shared.m_tamedOnly)
                return;
            // A non-character contact a tamed-only weapon cannot hurt lands
            // without damage or status.
            IDestructible target = collider != null ? Projectile.FindHitObject(collider)?.GetComponent<IDestructible>() : null;
            if (target == null || target is Character || ThrownWeapons.WeaponCanHurt(__instance.m_weapon, target))
                return;
            // Damage, status and the harmless flag are saved and restored in the finalizer, so the
            // muting covers only this one hit, even if it throws.
            __state = new Muted { Damage = __instance.m_damage, Status = __instance.m_statusEffectHash, Landing = landingHarmless };
            __instance.m_damage = default;
            __instance.m_statusEffectHash = 0;
            landingHarmless = true;
        }

        private static void Finalizer(Projectile __instance, Muted __state)
        {
            if (__state == null || __instance == null)
                return;
            __instance.m_damage = __state.Damage;
            __instance.m_statusEffectHash = __state.Status;
            landingHarmless = __state.Landing;
        }
    }
    [System.ThreadStatic] private static ThrownFlight currentFlight;
    [System.ThreadStatic] private static bool landingHarmless;

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.FixedUpdate))]
    private static class FlightUpdate
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Projectile __instance)
        {
            var flight = __instance.GetComponent<ThrownFlight>();
            // An owned flight steps itself and decides whether the game's own FixedUpdate runs;
            // other projectiles run unchanged.
            return flight == null || !flight.Authority || flight.Step(Time.fixedDeltaTime);
        }
    }
}
