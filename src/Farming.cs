/*
 * Applies the local player's farming stats to the game through Harmony patches: scythe radius,
 * tilling stamina, growth pace and crop crowding. When the local player places a plant or
 * pickable, Piece_SetCreator stamps its network object with growth and crowding credit, and later
 * patches read that stamp, so the bonus follows the crop and not whoever is looking at it.
 * Plant_Grow copies the planter and growth onto the grown object, and a vine passes its credit to
 * new branches through vineParent, which is set only while Vine.Grow runs. Each vine's timings are
 * recorded at Awake and rescaled from those recorded values before every growth update. Crowding
 * turns a crop the game marks NotEnoughSpace back to healthy when a smaller sphere around it is
 * free.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Farming bonuses. Planting and the need for cultivated soil stay as the game has them.
/// What changes is:
/// - how fast a sown crop or a vine grows;
/// - how close crops of one kind may stand;
/// - how wide a scythe reaps;
/// - what tilling costs;
/// - how soon a wild plant bears again.
///
/// The growth bonus is stamped on a crop when it is planted, by the player who planted it.
/// </summary>
public static partial class Farming
{
    /// <summary>
    /// Names of grown crop prefabs; stays null until a scan finds at least one, so IsCrop keeps
    /// retrying until then.
    /// </summary>
    private static HashSet<string> crops;
    private static Vine vineParent;               // the vine growing a branch right now, so the branch inherits its credit
    /// <summary>
    /// Credit keys on a plant's network object: Sown holds the growth speed bonus, Crowd holds 1
    /// with the crowding skill and 0 without it.
    /// </summary>
    public const string Sown = "grow", Crowd = "crowd";

    /// <summary>
    /// Null while no progress is loaded; every caller then falls back to 0 or false, which leaves
    /// the game's own values.
    /// </summary>
    private static StatSet S => Progress.Current?.Stats;

    private static int spaceMask;                 // the layers a plant checks for room — filled in on first use

    /// <summary>Whether the object is one of the crops grown from a plant that needs cultivated ground. The set is built
    /// from the scene's prefabs on first use, and not remembered while none are found yet.</summary>
    public static bool IsCrop(GameObject go)
    {
        if (go == null)
            return false;

        // Built lazily. A missing scene or prefab list returns false without caching anything, so
        // a later call scans again.
        if (crops == null)
        {
            var scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null)
                return false;                                                  // not loaded; asked again when it is

            var found = new HashSet<string>();
            foreach (var prefab in scene.m_prefabs)
            {
                if (prefab == null || prefab.name.StartsWith("PT_wild_", StringComparison.Ordinal))
                    continue;                                                   // our own copy is not one of them
                var plant = prefab != null ? prefab.GetComponent<Plant>() : null;   // only plants that need cultivated ground
                if (plant == null || plant.m_grownPrefabs == null || !plant.m_needCultivatedGround)
                    continue;

                // Only the names of what a plant grows into are collected, so the sapling itself
                // never counts as a crop, only the object it becomes.
                foreach (var grown in plant.m_grownPrefabs)
                    if (grown != null)
                        found.Add(grown.name);
            }

            if (found.Count == 0)
                return false;                                                  // ask again when the loading is over
            crops = found;
        }

        // Spawned instances carry their prefab name plus "(Clone)"; cutting at that marker lets
        // "X(Clone)" match "X". A name that starts with the marker is left whole.
        string name = go.name;
        int clone = name.IndexOf("(Clone)");
        if (clone > 0)
            name = name.Substring(0, clone);
        return crops.Contains(name);
    }

    /// <summary>Widens a scythe's harvest radius by the local player's reaping area bonus for the one swing.</summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
    private static class Scythe_Area
    {
        /// <summary>
        /// Both radii are saved before any change so the Finalizer can put them back even if the
        /// attack throws; otherwise the widened radius would stay on the Attack and be multiplied
        /// again on the next swing.
        /// </summary>
        private static void Prefix(Attack __instance, out (float radius, float maxLevel) __state)
        {
            __state = (__instance.m_harvestRadius, __instance.m_harvestRadiusMaxLevel);
            // Non-harvest attacks and other characters keep the game's radius; the Finalizer still
            // runs and restores the same values.
            if (!__instance.m_harvest || __instance.m_character != Player.m_localPlayer)
                return;

            // Example: an area bonus of 0.25 turns a harvest radius of 2 into 2.5 for this one
            // swing.
            float area = S?.Get(Stat.AreaPct, Subjects.Of(Subject.Reap).Slotted()) ?? 0f;
            if (area <= 0f)
                return;
            __instance.m_harvestRadius *= 1f + area;
            __instance.m_harvestRadiusMaxLevel *= 1f + area;
        }

        private static void Finalizer(Attack __instance, (float radius, float maxLevel) __state)
        {
            __instance.m_harvestRadius = __state.radius;
            __instance.m_harvestRadiusMaxLevel = __state.maxLevel;
        }
    }

    /// <summary>A vine's own timings as the game set them, kept so the growth bonus always divides the original
    /// values rather than already shortened ones.</summary>
    private sealed class VineBase
    {
        public float grow, perBranch, ripen;
        public Pickable pick;
    }

    /// <summary>
    /// Keyed on the Vine object itself, so an entry goes away with its vine and needs no cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<Vine, VineBase> vineBase = new ConditionalWeakTable<Vine, VineBase>();

    [HarmonyPatch(typeof(Vine), nameof(Vine.Awake))]
    private static class Vine_Awake
    {
        private static void Postfix(Vine __instance)
        {
            var pick = __instance.GetComponent<Pickable>();
            // The timings are read here before VineSpeed first changes them, which is what keeps
            // every later rescale working from the game's values.
            vineBase.Add(__instance, new VineBase
            {
                grow       = __instance.m_growTime,
                perBranch  = __instance.m_growTimePerBranch,
                ripen      = pick != null ? pick.m_respawnTimeMinutes : 0f,
                pick       = pick,
            });

            // A branch grown by a vine takes the growth credit of the vine it grew from.
            if (vineParent != null && vineParent != __instance)
                Credit.Copy(vineParent.GetComponent<ZNetView>(), __instance.GetComponent<ZNetView>(), Sown);

            // Applied at once so a new vine or branch starts at its shortened pace instead of
            // waiting for its first growth update.
            VineSpeed(__instance);
        } // Postfix
    }

    [HarmonyPatch(typeof(Vine), nameof(Vine.Grow))]
    private static class Vine_Grow
    {
        /// <summary>
        /// vineParent is set for as long as Grow runs, so the Awake of any branch created inside it
        /// can find its parent; the Finalizer clears it even when Grow throws, or later unrelated
        /// vines would inherit this vine's credit.
        /// </summary>
        private static void Prefix(Vine __instance) { vineParent = __instance; }
        [HarmonyFinalizer]
        private static void Finalizer() { vineParent = null; }
    }

    [HarmonyPatch(typeof(Vine), nameof(Vine.UpdateGrow))]
    private static class Vine_UpdateGrow
    {
        /// <summary>
        /// Recomputed before each growth update because the vine's credit can change after it woke,
        /// for example by a hover refresh.
        /// </summary>
        private static void Prefix(Vine __instance) { VineSpeed(__instance); }
    }

    private static void VineSpeed(Vine vine)
    {
        if (vine == null || !vineBase.TryGetValue(vine, out var b))
            return;
        // Worked from the vine's original timings and the growth credit stamped on it; no credit leaves the game's pace.
        float pace = 1f + Mathf.Max(0f, Credit.Bonus(vine.GetComponent<ZNetView>(), Sown));
        vine.m_growTime          = b.grow / pace;
        vine.m_growTimePerBranch = b.perBranch / pace;
        // A vine without a Pickable, or one whose recorded respawn time was zero, has no ripening
        // time to shorten.
        if (b.pick != null && b.ripen > 0f)
            b.pick.m_respawnTimeMinutes = b.ripen / pace;
    }

    /// <summary>Refreshes the credit on a plant with the local player's current growth speed and crowding skill.</summary>
    private static void RefreshPlant(Plant plant)
    {
        if (plant == null)
            return;

        // Called from the plant's hover, so the values handed to Credit.Refresh come from the
        // local player's current stats: the clamped growth speed and the crowding flag as 1 or 0.
        Credit.Refresh(plant.m_nview,
            (Sown, StatText.Clamp(Stat.GrowSpeedPct, S?.Get(Stat.GrowSpeedPct) ?? 0f)),
            (Crowd, S?.Has(Stat.PlantCrowding) ?? false ? 1f : 0f));
    }

    /// <summary>Whether a plant was sown: it carries a credit stamp, or it stands on cultivated ground.</summary>
    public static bool WasSown(Component c)
    {
        if (c == null)
            return false;
        // A stamp counts on its own, so a credited plant is sown whatever ground it stands on; an
        // unstamped one falls back to the terrain check at its position.
        if (Credit.Known(c.GetComponent<ZNetView>()))
            return true;
        // A null heightmap, as off the terrain, means not sown.
        var hm = Heightmap.FindHeightmap(c.transform.position);
        return hm != null && hm.IsCultivated(c.transform.position);
    }

    /// <summary>Stamps what the local player places — a plant or a pickable — with their growth speed, crowding skill and crafting credit.</summary>
    [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    private static class Piece_SetCreator
    {
        private static void Postfix(Piece __instance, long uid)
        {
            Player self = Player.m_localPlayer;
            // SetCreator runs for every placed piece on every client; only a piece whose creator
            // is the local player is stamped here, so each client stamps only what it placed
            // itself.
            if (self == null || uid != self.GetPlayerID())
                return;

            // A Plant's view is used first, and a Pickable's only when the piece has no Plant.
            ZNetView nview = __instance.GetComponent<Plant>()?.m_nview ?? __instance.GetComponent<Pickable>()?.m_nview;
            if (nview == null || !nview.IsValid())
                return;

            Credit.Stamp(nview, self,
                (Sown, StatText.Clamp(Stat.GrowSpeedPct, S?.Get(Stat.GrowSpeedPct) ?? 0f)),
                (Crowd, S?.Has(Stat.PlantCrowding) ?? false ? 1f : 0f));
            // A second stamp, carrying the values CraftFarmer.Stamp returns, on the same view.
            Credit.Stamp(nview, self, CraftFarmer.Stamp());
        }
    }

    /// <summary>Carries the planter and the growth bonus from a plant over to what it grows into.</summary>
    [HarmonyPatch(typeof(Plant), nameof(Plant.Grow))]
    private static class Plant_Grow
    {
        /// <summary>
        /// Planter and growth are read from the plant's own view here, because the Postfix is only
        /// given the grown object.
        /// </summary>
        private static void Prefix(Plant __instance, out (string by, float grow) __state)
        {
            __state = (Credit.By(__instance.m_nview), Credit.Bonus(__instance.m_nview, Sown));
        }

        private static void Postfix(GameObject __result, (string by, float grow) __state)
        {
            if (__result == null || string.IsNullOrEmpty(__state.by))
                return;

            ZNetView nview = __result.GetComponent<ZNetView>();
            // Only the owner writes the grown object's ZDO; on any other peer the carry-over is
            // skipped.
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
                return;

            ZDO zdo = nview.GetZDO();
            if (zdo == null)
                return;
            zdo.Set("pt.by", __state.by);
            zdo.Set("pt.cr.grow", __state.grow);
        }
    }

    [HarmonyPatch(typeof(Plant), nameof(Plant.GetHoverText))]
    private static class Plant_Hover
    {
        private static void Postfix(Plant __instance, ref string __result)
        {
            // Refreshed before the credit is described, so the hover reflects the credit as it
            // stands after the refresh.
            RefreshPlant(__instance);
            __result += Credit.Describe(__instance.m_nview, "credit.planted-by", "Planted by",
                ("credit.growth-speed", "Growth speed", Sown, true));
        }
    }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText))]
    private static class Pickable_Hover
    {
        private static void Postfix(Pickable __instance, ref string __result)
        {
            if (__instance == null || __instance.m_nview == null)
                return;

            // Only vines that already carry a credit are refreshed, and only their growth key;
            // other pickables show their credit as it was stamped.
            if (__instance.GetComponent<Vine>() != null && Credit.Known(__instance.m_nview))
                Credit.Refresh(__instance.m_nview,
                    (Sown, StatText.Clamp(Stat.GrowSpeedPct, S?.Get(Stat.GrowSpeedPct) ?? 0f)));

            string credit = Credit.Describe(__instance.m_nview, "credit.planted-by", "Planted by",
                ("credit.growth-speed", "Growth speed", Sown, true));
            // With no credit to show, the hover text is left exactly as the game built it.
            if (credit.Length == 0)
                return;

            // When the game gave no hover text, the pickable's localized name is put in front so
            // the credit lines do not stand alone.
            if (string.IsNullOrEmpty(__result))
                __result = Localization.instance.Localize(__instance.GetHoverName());
            __result += credit;
        }
    }

    // ===============================================================================
    // Crowding
    //
    // With the crowding skill a crop needs only a share of the game's own grow radius free of other
    // plants. Without the skill the share is one and nothing changes.

    /// What a crop's room is against another of its kind with the skill — the game's own, scaled down by the share. Without
    /// the skill the share is one and nothing changes.
    public static float Spacing(Plant plant)
    {
        // Example: a grow radius of 1 with a share of 0.5 gives 0.5; the radius is floored at 0.2
        // before scaling.
        return Mathf.Max(0.2f, plant.m_growRadius)
            * (S?.Has(Stat.PlantCrowding) ?? false ? CrowdShare : 1f);
    }

    /// <summary>
    /// The share comes from the "crowding.spacing" tunable and is used both here and in the
    /// UpdateHealth check.
    /// </summary>
    public static float CrowdShare => Tunables.Of("crowding.spacing");

    /// <summary>Whether a crop at the given place has room, with the game's grow radius scaled by the share. Only other
    /// plants and pickables closer than the scaled radius count against it; any other collider in reach does.</summary>
    public static bool Room(Plant plant, Vector3 at, float share)
    {
        if (spaceMask == 0)
            spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");

        // Floored at 0.1 so a tiny radius or share still tests a real sphere.
        float room = Mathf.Max(plant.m_growRadius * share, 0.1f);
        // Uses the game's shared Plant.s_colliders buffer, so n is capped by its length and the
        // buffer's contents are only valid until the next overlap query.
        int n = Physics.OverlapSphereNonAlloc(at, room, Plant.s_colliders, spaceMask);
        for (int i = 0; i < n; i++)
        {
            var col = Plant.s_colliders[i];
            if (col == null || col.transform.IsChildOf(plant.transform))
                continue;   // the plant's own colliders
            Component other = col.GetComponentInParent<Plant>();
            if (other == null)
                other = col.GetComponentInParent<Pickable>();
            if (other != null)
            {
                var off = other.transform.position - at;
                off.y = 0f;
                // 0.81 is 0.9 squared, so a plant or pickable blocks only inside 90% of room,
                // measured horizontally. Example with room 0.5: a neighbour 0.44 away blocks, one
                // 0.46 away does not.
                if (off.sqrMagnitude >= room * room * 0.81f)
                    continue;   // far enough away, measured flat
            }
            // Any collider that is neither a plant nor a pickable, such as a piece or solid ground
            // object, blocks at once.
            return false;
        }
        return true;
    }

    /// <summary>
    /// A crop the game reports as short of space is let grow when it has the crowding credit, or is the local
    /// player's own and that player has the crowding skill, and there is room at the crowding share.
    /// </summary>
    [HarmonyPatch(typeof(Plant), nameof(Plant.UpdateHealth))]
    private static class Plant_UpdateHealth
    {
        private static void Postfix(Plant __instance)
        {
            // Only the space verdict is overridden; every other status the game set is left alone.
            if (__instance.m_status != Plant.Status.NotEnoughSpace)
                return;

            // A stamped crowding credit works whoever is looking; an unstamped crop counts only
            // when Credit.Mine holds and the local player has the crowding skill right now.
            if ((Credit.Bonus(__instance.m_nview, Crowd) > 0f || (Credit.Mine(__instance.m_nview) && S != null && S.Has(Stat.PlantCrowding)))
                && Room(__instance, __instance.transform.position, CrowdShare))
                __instance.m_status = Plant.Status.Healthy;
        } // Postfix
    }

    // ===============================================================================
    // Tilling cost

    /// <summary>Scales the stamina the cultivator costs by the local player's tilling cost bonus, never below 15% of the game's.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetBuildStamina))]
    private static class Player_GetBuildStamina_Cultivator
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            if (__instance != Player.m_localPlayer)
                return;
            var right = __instance.GetRightItem();
            string dropped = right?.m_dropPrefab != null ? Utils.GetPrefabName(right.m_dropPrefab) : null;
            // The cultivator is recognised by its drop prefab name or by its shared item name;
            // either match is enough.
            if (dropped != "Cultivator" && right?.m_shared?.m_name != "$item_cultivator")
                return;   // not the cultivator

            // Example: a cost bonus of -0.3 multiplies the stamina by 0.7, while -0.9 is floored
            // to 0.15. A positive value raises the cost.
            float pct = StatText.Clamp(Stat.CostPct, S?.Get(Stat.CostPct, Subjects.Of(Subject.Till)) ?? 0f);
            if (pct != 0f)
                __result *= Mathf.Max(0.15f, 1f + pct);
        }
    }
}
