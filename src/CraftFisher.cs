using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Fishing perks: a hooked fish hauled in once it is close, a line that
/// does not break, a longer cast, and casting without spending bait.
/// </summary>
public static class CraftFisher
{
    static float QuickHaulRange => Tunables.Of("quickhaul.range");
    static StatSet S => Progress.Current?.Stats;
    static bool Has(Stat s) => S?.Has(s) ?? false;

    /// <summary>
    /// marks a float cast without spending bait from the inventory.
    /// </summary>
    const string FreeBait = "pt.freebait";

    /// <summary>
    /// the bait made up for the current bait-free cast.
    /// </summary>
    static ItemDrop.ItemData native;

    /// <summary>
    /// Only the local player's own float, whose view this client owns, is changed.
    /// </summary>
    static bool Mine(FishingFloat f, out Player owner)
    {
        owner = Player.m_localPlayer;
        return owner != null && f != null && f.m_nview != null && f.m_nview.IsValid()
            && f.m_nview.IsOwner() && f.GetOwner() == owner;
    }

    // standing on a ship or attached to one
    static bool Aboard(Player p)
        => p != null && (p.GetStandingOnShip() != null || p.IsAttachedToShip());

    /// <summary>
    /// the bait belonging to a biome.
    /// </summary>
    static string BaitOf(Heightmap.Biome b) => b switch
    {
        Heightmap.Biome.Meadows => "FishingBait",
        Heightmap.Biome.BlackForest => "FishingBaitForest",
        Heightmap.Biome.Swamp => "FishingBaitSwamp",
        Heightmap.Biome.Mountain => "FishingBaitCave",
        Heightmap.Biome.Plains => "FishingBaitPlains",
        Heightmap.Biome.Ocean => "FishingBaitOcean",
        Heightmap.Biome.Mistlands => "FishingBaitMistlands",
        Heightmap.Biome.AshLands => "FishingBaitAshlands",
        Heightmap.Biome.DeepNorth => "FishingBaitDeepNorth",
        _ => null,
    };

    /// <summary>
    /// Whether the local player's rod may be cast without bait: only a rod
    /// that takes bait, and only with the stat.
    /// </summary>
    static bool NoBait(Humanoid who, ItemDrop.ItemData weapon)
    {
        // Bait-free casting applies only to the local player and a rod that takes ammo. A rod with
        // no ammo type keeps its normal behaviour.
        if (who != Player.m_localPlayer || weapon?.m_shared == null || !ProjectileMods.IsFishingRod(null, weapon))
        {
            return false;
        }
        return Has(Stat.NativeBait) && !string.IsNullOrEmpty(weapon.m_shared.m_ammoType);
    }

    /// <summary>true while the caster's draw is being cast bait-free, so the throw knows.</summary>
    internal static bool CastsFree(ItemDrop.ItemData rod) => NoBait(Player.m_localPlayer, rod);

    /// <summary>
    /// whether the fish takes the float's bait.
    /// </summary>
    internal static bool Bites(Fish fish, FishingFloat ff)
        => fish != null && ff != null && fish.TestBate(ff);

    /// <summary>
    /// a single bait of the biome the caster stands in, meadows bait where none is known.
    /// </summary>
    static ItemDrop.ItemData NativeFor(Humanoid who)
    {
        // Without a world generator the biome is taken as Meadows. Unknown biomes also fall back
        // to meadows bait.
        Heightmap.Biome biome = WorldGenerator.instance != null
            ? WorldGenerator.instance.GetBiome(who.transform.position)
            : Heightmap.Biome.Meadows;
        GameObject prefab = ObjectDB.instance?.GetItemPrefab(BaitOf(biome) ?? "FishingBait");
        // A fresh clone holding a single bait. The prefab's own item data stays untouched.
        ItemDrop.ItemData bait = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.Clone() : null;
        if (bait != null)
        {
            bait.m_dropPrefab = prefab;
            bait.m_stack = 1;
        }
        return bait;
    }

    /// <summary>
    /// the bait a bait-free cast uses, or null when the cast spends its own.
    /// </summary>
    internal static ItemDrop.ItemData CastBait(Humanoid who, ItemDrop.ItemData weapon)
    {
        if (!NoBait(who, weapon))
        {
            return null;
        }
        // The made-up bait is kept so that Float_Setup can recognise this exact instance by
        // reference.
        native = NativeFor(who);
        return native;
    }

    /// <summary>
    /// the fish's best bite chance over all of its baits.
    /// </summary>
    internal static float OwnBaitChance(Fish fish)
    {
        float best = 0f;
        if (fish?.m_baits != null)
        {
            foreach (Fish.BaitSetting b in fish.m_baits)
            {
                if (b != null && b.m_chance > best)
                {
                    best = b.m_chance;
                }
            }
        }
        return best;
    }

    /// <summary>whether the hook was cast bait-free, read where the eat is decided.</summary>
    internal static bool Free(FishingFloat f) => f?.m_nview?.GetZDO()?.GetBool(FreeBait, false) ?? false;

    /// <summary>
    /// Hauls in a hooked fish that is close to the rod, and lets the line
    /// hold (LineKeeper, or SeaLegs aboard) or reach further (DeepCast).
    /// </summary>
    [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.FixedUpdate))]
    static class Float_Update
    {
        [HarmonyPriority(Priority.High)]
        static bool Prefix(FishingFloat __instance, out Line __state)
        {
            __state = default;
            if (!Mine(__instance, out var p))
            {
                return true;
            }
            FishingFloat f = __instance;
            Fish hooked = f.GetCatch();
            Transform rod = hooked != null && CraftFisher.Has(Stat.QuickHaul) ? f.GetRodTop(p) : null;
            // Quick haul needs a hooked fish, the rod tip within quickhaul.range, and some
            // stamina. It then catches the fish directly and destroys the float, skipping the
            // original update.
            if (rod != null && Vector3.Distance(rod.position, f.transform.position) < CraftFisher.QuickHaulRange && p.HaveStamina())
            {
                string msg = FishingFloat.Catch(hooked, p);
                f.Message(msg, true);
                f.SetCatch(null);
                hooked.OnHooked(null);
                f.m_nview.Destroy();
                return false;
            }
            bool withheld = CraftFisher.Has(Stat.LineKeeper) || (CraftFisher.Has(Stat.SeaLegs) && CraftFisher.Aboard(p));
            bool deep = CraftFisher.Has(Stat.DeepCast);
            if (!withheld && !deep)
            {
                return true;
            }
            // The original distances are saved in __state. The finalizer puts them back even if
            // the original throws, so the raised limits never outlive this one update.
            __state = new Line { On = true, Break = f.m_breakDistance, Max = f.m_maxDistance };
            if (withheld)
            {
                // LineKeeper, or SeaLegs while aboard, sets the limits to 1e6, which effectively
                // means unbreakable. It takes precedence over DeepCast, which instead doubles only
                // the max distance.
                f.m_breakDistance = 1e6f;
                f.m_maxDistance = 1e6f;
            }
            else
            {
                f.m_maxDistance *= 2f;
            }
            return true;
        }

        static void Finalizer(FishingFloat __instance, Line __state)
        {
            if (!__state.On || __instance == null)
            {
                return;
            }
            __instance.m_breakDistance = __state.Break;
            __instance.m_maxDistance = __state.Max;
        }
    }

    struct Line
    {
        public bool On;
        public float Break;
        public float Max;
    }

    struct Vel
    {
        public bool On;
        public float Max;
        public float Min;
    }

    /// <summary>
    /// a deep cast flies faster, by the square root of its multiplier.
    /// </summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
    static class Attack_Fire
    {
        static void Prefix(Attack __instance, out Vel __state)
        {
            __state = default;
            ItemDrop.ItemData w = __instance.m_weapon;
            if (__instance.m_character != Player.m_localPlayer || w?.m_shared == null
                || !ProjectileMods.IsFishingRod(__instance, w) || !CraftFisher.Has(Stat.DeepCast))
            {
                return;
            }
            __state = new Vel { On = true, Max = __instance.m_projectileVel, Min = __instance.m_projectileVelMin };
            // The multiplier is floored at 1. Range grows roughly with the square of speed, so a
            // multiplier of 4 scales the speed by 2.
            float scale = Mathf.Sqrt(Mathf.Max(1f, Tunables.Of("deepcast.mult")));
            __instance.m_projectileVel *= scale;
            __instance.m_projectileVelMin *= scale;
        }

        /// <summary>
        /// Restores the speeds this patch raised. Attacks it didn't change keep On false and are
        /// left alone.
        /// </summary>
        static void Finalizer(Attack __instance, Vel __state)
        {
            if (!__state.On)
            {
                return;
            }
            __instance.m_projectileVel = __state.Max;
            __instance.m_projectileVelMin = __state.Min;
        }
    }

    /// <summary>
    /// a rod that may cast bait-free always has what a cast takes.
    /// </summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.HaveAmmo))]
    static class Attack_HaveAmmo
    {
        /// <summary>
        /// Reports ammo as present so a bait-free rod can cast with an empty bait stack.
        /// </summary>
        static bool Prefix(Humanoid character, ItemDrop.ItemData weapon, ref bool __result)
        {
            if (!CraftFisher.NoBait(character, weapon))
            {
                return true;
            }
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.EquipAmmoItem))]
    static class Attack_EquipAmmo
    {
        static bool Prefix(Humanoid character, ItemDrop.ItemData weapon, ref bool __result)
        {
            if (!CraftFisher.NoBait(character, weapon))
            {
                return true;
            }
            __result = true;
            return false;
        }
    }

    /// <summary>
    /// a bait-free cast fires a bait made up for the caster's biome instead
    /// of spending one from the inventory.
    /// </summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.UseAmmo))]
    static class Attack_UseAmmo
    {
        /// <summary>
        /// The made-up bait is fired and nothing is removed from the inventory. When there's no
        /// bait-free cast, the original UseAmmo runs.
        /// </summary>
        static bool Prefix(Attack __instance, out ItemDrop.ItemData ammoItem, ref bool __result)
        {
            ammoItem = null;
            ItemDrop.ItemData made = CraftFisher.CastBait(__instance.m_character, __instance.m_weapon);
            if (made == null)
            {
                return true;
            }
            __instance.m_ammoItem = made;
            ammoItem = made;
            __result = true;
            return false;
        }
    }

    /// <summary>marks the hook the caster's own rod cast without a bait, while the bait is still held.</summary>
    [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.Setup))]
    static class Float_Setup
    {
        static void Postfix(FishingFloat __instance, ItemDrop.ItemData ammo)
        {
            // Only the exact instance from CastBait marks a float. The field is cleared so that
            // later real-bait casts are not marked.
            if (ammo == null || ammo != CraftFisher.native)
            {
                return;
            }
            CraftFisher.native = null;
            __instance.m_nview?.GetZDO()?.Set(FreeBait, true);
        }
    }

    /// <summary>
    /// a fish tests a bait-free hook at its best bait chance.
    /// </summary>
    [HarmonyPatch(typeof(Fish), nameof(Fish.TestBate))]
    static class Fish_TestBate
    {
        static bool Prefix(Fish __instance, FishingFloat ff, ref bool __result)
        {
            if (!CraftFisher.Free(ff))
            {
                return true;
            }
            float share = CraftFisher.OwnBaitChance(__instance);
            // A fish with no bait chances falls back to the normal test, which the free hook will
            // likely fail.
            if (share <= 0f)
            {
                return true;
            }
            __result = Random.value < share;
            return false;
        }
    }

    /// <summary>a hook the rod made for itself should not come back as bait either.</summary>
    [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.ReturnBait))]
    static class Float_ReturnBait
    {
        static bool Prefix(FishingFloat __instance)
        {
            // Returning false skips the original, so a bait-free hook never gives bait back.
            return !CraftFisher.Free(__instance);
        }
    }
}
