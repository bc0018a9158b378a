/*
 * Hooks the game's farming through Harmony patches. When the local player places a plant or
 * pickable, Piece_SetCreator stamps the current growth-speed and crowding values onto its network
 * object through Credit. Plant.GetGrowTime and the vine timing patches read those values back, and
 * Plant.Grow copies the planter and growth bonus onto the grown object's ZDO. Vine branches
 * inherit their parent's growth credit through vineParent, which is set only between the prefix
 * and finalizer of Vine.Grow. Other patches widen scythe reach, let crowded plants count as
 * healthy, scale cultivator stamina, shorten wild regrowth, and harvest ripe crops that are struck
 * instead of letting them be destroyed.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PassiveTree.Tune;
using UnityEngine;

namespace PassiveTree;

// Посевы: бонус скорости роста и плотной посадки записывается на растение при посадке (`Credit`),
// лоза берёт скорость от родителя, поле сажавшего --- `pt.by`.
public static class Farming
{
    /// <summary>
    /// Credit keys: growth-speed bonus, and a 1 or 0 flag for dense planting.
    /// </summary>
    public const string Sown = "grow";
    public const string Crowd = "crowd";

    // Имена выросших префабов, которым нужна вспаханная земля.
    static HashSet<string> crops;

    /// <summary>
    /// Keyed weakly by vine, so an entry goes away when its vine is collected.
    /// </summary>
    static readonly ConditionalWeakTable<Vine,VineBase> vineBase = new ConditionalWeakTable<Vine,VineBase>();

    /// <summary>
    /// The crop set is built lazily on first use. It holds the grown prefabs of every plant that
    /// needs cultivated ground, skipping plants named with the PT_wild_ prefix. It is not stored
    /// while the scene is missing or the set is empty, so a later call tries again.
    /// </summary>
    public static bool IsCrop( GameObject go )
    {
        if ( go == null ) return false;
        if ( crops == null )
        {
            ZNetScene z = ZNetScene.instance;
            if ( z == null || z.m_prefabs == null ) return false;
            var set = new HashSet<string>();
            foreach ( GameObject pre in z.m_prefabs )
            {
                if ( pre != null && pre.name.StartsWith( "PT_wild_", System.StringComparison.Ordinal ) ) continue;
                Plant pl = pre != null ? pre.GetComponent<Plant>() : null;
                if ( pl == null || pl.m_grownPrefabs == null || !pl.m_needCultivatedGround ) continue;
                foreach ( GameObject g in pl.m_grownPrefabs )
                    if ( g != null ) set.Add( g.name );
            }
            if ( set.Count == 0 ) return false;
            crops = set;
        }
        string n = go.name;
        int i = n.IndexOf( "(Clone)" );
        // Removes the clone suffix so that "X(Clone)" matches "X". A name that starts with
        // "(Clone)" is left as it is.
        if ( i > 0 ) n = n.Substring( 0, i );
        return crops.Contains( n );
    }

    // Лоза, которая сейчас выпускает ветку (между Prefix и Finalizer `Vine.Grow`).
    static Vine vineParent;

    /// <summary>
    /// Null when there is no current progress, and callers then treat stat values as zero.
    /// </summary>
    static StatSet S => Progress.Current?.Stats;

    /// <summary>
    /// Always divides from the stored base times, so repeated calls never compound. For example, a
    /// grow time of 100 with a bonus of 0.25 gives mult 1.25 and a grow time of 80. Negative
    /// bonuses are clamped to 0, so a vine is never slowed.
    /// </summary>
    static void VineSpeed( Vine vine )
    {
        if ( vine == null || !vineBase.TryGetValue( vine, out VineBase b ) ) return;
        float mult = 1f + Mathf.Max( 0f, Credit.Bonus( vine.GetComponent<ZNetView>(), Sown ) );
        vine.m_growTime = b.grow / mult;
        vine.m_growTimePerBranch = b.perBranch / mult;
        if ( b.pick != null && b.ripen > 0f ) b.pick.m_respawnTimeMinutes = b.ripen / mult;
    }

    static void RefreshPlant( Plant plant )
    {
        if ( plant == null ) return;
        // Passes the player's current clamped growth stat and crowding flag to Credit.Refresh for
        // this plant.
        Credit.Refresh( plant.m_nview, new (string, float)[]
        {
            ( Sown, StatText.Clamp( Stat.GrowSpeedPct, S?.Get( Stat.GrowSpeedPct ) ?? 0f ) ),
            ( Crowd, S?.Has( Stat.PlantCrowding ) == true ? 1f : 0f ),
        } );
    }

    public static bool WasSown( Component c )
    {
        if ( c == null ) return false;
        // An object counts as sown if it carries a credit, or if it stands on cultivated ground.
        if ( Credit.Known( c.GetComponent<ZNetView>() ) ) return true;
        Heightmap hm = Heightmap.FindHeightmap( c.transform.position );
        return hm != null && hm.IsCultivated( c.transform.position );
    }

    public static float CrowdShare => Tunables.Of( "crowding.spacing" );

    static int spaceMask;

    public static bool Room( Plant plant, Vector3 at, float share )
    {
        // Zero means the mask has not been built yet, so it is built once on first use.
        if ( spaceMask == 0 ) spaceMask = LayerMask.GetMask( "Default", "static_solid", "Default_small", "piece", "piece_nonsolid" );
        // Checks a sphere of growRadius times share, at least 0.1. Other plants or pickables only
        // block when their horizontal distance is under 0.9 of the radius (0.81 is 0.9 squared).
        // With free 0.5, one at 0.44 blocks and one at 0.46 does not. Any other collider in the
        // sphere blocks, and the plant's own colliders are skipped.
        float free = Mathf.Max( plant.m_growRadius * share, 0.1f );
        int n = Physics.OverlapSphereNonAlloc( at, free, Plant.s_colliders, spaceMask );
        for ( int i = 0; i < n; ++i )
        {
            Collider c = Plant.s_colliders[i];
            if ( c == null || c.transform.IsChildOf( plant.transform ) ) continue;
            Component other = c.GetComponentInParent<Plant>();
            if ( other == null ) other = c.GetComponentInParent<Pickable>();
            if ( other != null )
            {
                Vector3 dp = other.transform.position - at;
                dp.y = 0f;
                if ( dp.sqrMagnitude >= free * free * 0.81f ) continue;
            }
            return false;
        }
        return true;
    }

    public static float Spacing( Plant plant )
    {
        // Uses the grow radius, at least 0.2, scaled by CrowdShare only while the local stats
        // include plant crowding.
        return Mathf.Max( 0.2f, plant.m_growRadius ) * ( S?.Has( Stat.PlantCrowding ) == true ? CrowdShare : 1f );
    }

    [HarmonyPatch( typeof( Attack ), "DoMeleeAttack" )]
    static class Scythe_Area
    {
        static void Prefix( Attack __instance, out (float, float) __state )
        {
            // Both radii are saved before any check, so the finalizer restores them even for other
            // characters or when the attack throws. An area of 0.3 makes both radii 1.3 times
            // larger.
            __state = ( __instance.m_harvestRadius, __instance.m_harvestRadiusMaxLevel );
            if ( !__instance.m_harvest || __instance.m_character != Player.m_localPlayer ) return;
            float area = S?.Get( Stat.AreaPct, Subjects.Of( new[] { Subject.Reap } ).Slotted() ) ?? 0f;
            if ( area <= 0f ) return;
            __instance.m_harvestRadius *= 1f + area;
            __instance.m_harvestRadiusMaxLevel *= 1f + area;
        }

        static void Finalizer( Attack __instance, (float, float) __state )
        {
            __instance.m_harvestRadius = __state.Item1;
            __instance.m_harvestRadiusMaxLevel = __state.Item2;
        }
    }

    [HarmonyPatch( typeof( Plant ), "GetGrowTime" )]
    static class Plant_GetGrowTime
    {
        static void Postfix( Plant __instance, ref float __result )
        {
            // A bonus of 0.5 turns a grow time of 90 into 60.
            float bonus = Credit.Bonus( __instance.m_nview, Sown );
            if ( bonus > 0f ) __result /= 1f + bonus;
        }
    }

    // Исходные времена лозы: каждый пересчёт делится от них заново.
    sealed class VineBase
    {
        public float grow;
        public float perBranch;
        public float ripen;
        public Pickable pick;
    }

    [HarmonyPatch( typeof( Vine ), "Awake" )]
    static class Vine_Awake
    {
        static void Postfix( Vine __instance )
        {
            // Base timings are recorded before anything scales them. A vine created during another
            // vine's Grow first copies the parent's growth credit, so the VineSpeed call below
            // already applies the inherited bonus.
            Pickable pick = __instance.GetComponent<Pickable>();
            vineBase.Add( __instance, new VineBase
            {
                grow = __instance.m_growTime,
                perBranch = __instance.m_growTimePerBranch,
                ripen = pick != null ? pick.m_respawnTimeMinutes : 0f,
                pick = pick,
            } );
            if ( vineParent != null && vineParent != __instance )
                Credit.Copy( vineParent.GetComponent<ZNetView>(), __instance.GetComponent<ZNetView>(), new[] { Sown } );
            VineSpeed( __instance );
        }
    }

    [HarmonyPatch( typeof( Vine ), "Grow" )]
    static class Vine_Grow
    {
        static void Prefix( Vine __instance )
        {
            vineParent = __instance;
        }

        /// <summary>
        /// Clearing in a finalizer runs even on an exception, so a later unrelated vine never
        /// inherits from a stale parent.
        /// </summary>
        static void Finalizer()
        {
            vineParent = null;
        }
    }

    [HarmonyPatch( typeof( Vine ), "UpdateGrow" )]
    static class Vine_UpdateGrow
    {
        /// <summary>
        /// Reapplied before every update, so changes in credit take effect on the next growth tick.
        /// </summary>
        static void Prefix( Vine __instance )
        {
            VineSpeed( __instance );
        }
    }

    [HarmonyPatch( typeof( Piece ), "SetCreator" )]
    static class Piece_SetCreator
    {
        static void Postfix( Piece __instance, long uid )
        {
            Player p = Player.m_localPlayer;
            // Only pieces created by the local player are stamped.
            if ( p == null || uid != p.GetPlayerID() ) return;
            ZNetView nv = __instance.GetComponent<Plant>()?.m_nview;
            // Prefers the plant's view and falls back to the pickable's. The object cast tests for
            // a true null reference, while the next check also rejects destroyed or invalid views.
            if ( (object)nv == null ) nv = __instance.GetComponent<Pickable>()?.m_nview;
            if ( nv == null || !nv.IsValid() ) return;
            Credit.Stamp( nv, p, new (string, float)[]
            {
                ( Sown, StatText.Clamp( Stat.GrowSpeedPct, S?.Get( Stat.GrowSpeedPct ) ?? 0f ) ),
                ( Crowd, S?.Has( Stat.PlantCrowding ) == true ? 1f : 0f ),
            } );
            Credit.Stamp( nv, p, CraftFarmer.Stamp() );
        }
    }

    [HarmonyPatch( typeof( Plant ), "Grow" )]
    static class Plant_Grow
    {
        static void Prefix( Plant __instance, out (string, float) __state )
        {
            // The planter and bonus are read before Grow replaces the plant, and the postfix
            // writes them to the grown object's ZDO, but only on the owner and only when a planter
            // is known.
            __state = ( Credit.By( __instance.m_nview ), Credit.Bonus( __instance.m_nview, Sown ) );
        }

        static void Postfix( GameObject __result, (string, float) __state )
        {
            if ( __result == null || string.IsNullOrEmpty( __state.Item1 ) ) return;
            ZNetView nv = __result.GetComponent<ZNetView>();
            if ( nv == null || !nv.IsValid() || !nv.IsOwner() ) return;
            ZDO zdo = nv.GetZDO();
            if ( zdo == null ) return;
            zdo.Set( "pt.by", __state.Item1 );
            zdo.Set( "pt.cr.grow", __state.Item2 );
        }
    }

    [HarmonyPatch( typeof( Plant ), "GetHoverText" )]
    static class Plant_Hover
    {
        static void Postfix( Plant __instance, ref string __result )
        {
            // Credit is refreshed from current stats before the planter and growth speed are added
            // to the hover text.
            RefreshPlant( __instance );
            __result += Credit.Describe( __instance.m_nview, "credit.planted-by", "Planted by",
                new (string, string, string, bool)[] { ( "credit.growth-speed", "Growth speed", Sown, true ) } );
        }
    }

    [HarmonyPatch( typeof( Pickable ), "GetHoverText" )]
    static class Pickable_Hover
    {
        static void Postfix( Pickable __instance, ref string __result )
        {
            if ( __instance == null || __instance.m_nview == null ) return;
            // Only vines that already carry a credit are refreshed. When there is nothing to add,
            // the hover text is left unchanged, and an empty hover text is replaced by the
            // localized name so the added lines have a heading.
            if ( __instance.GetComponent<Vine>() != null && Credit.Known( __instance.m_nview ) )
            {
                Credit.Refresh( __instance.m_nview, new (string, float)[]
                {
                    ( Sown, StatText.Clamp( Stat.GrowSpeedPct, S?.Get( Stat.GrowSpeedPct ) ?? 0f ) ),
                } );
            }
            string extra = Credit.Describe( __instance.m_nview, "credit.planted-by", "Planted by",
                new (string, string, string, bool)[] { ( "credit.growth-speed", "Growth speed", Sown, true ) } );
            if ( extra.Length == 0 ) return;
            if ( string.IsNullOrEmpty( __result ) ) __result = Localization.instance.Localize( __instance.GetHoverName() );
            __result += extra;
        }
    }

    [HarmonyPatch( typeof( Plant ), "UpdateHealth" )]
    static class Plant_UpdateHealth
    {
        static void Postfix( Plant __instance )
        {
            // Only overrides the NotEnoughSpace status. A plant may use the tighter CrowdShare
            // spacing if it carries the crowd flag, or if it is the player's own plant and the
            // player has the stat now.
            if ( __instance.m_status != Plant.Status.NotEnoughSpace ) return;
            bool crowd = Credit.Bonus( __instance.m_nview, Crowd ) > 0f
                || ( Credit.Mine( __instance.m_nview ) && S?.Has( Stat.PlantCrowding ) == true );
            if ( crowd && Room( __instance, __instance.transform.position, CrowdShare ) )
                __instance.m_status = Plant.Status.Healthy;
        }
    }

    [HarmonyPatch( typeof( Player ), "GetBuildStamina" )]
    static class Player_GetBuildStamina_Cultivator
    {
        static void Postfix( Player __instance, ref float __result )
        {
            // Applies only to the local player holding the cultivator, found by prefab name or
            // item name. A cost of 0.2 gives 1.2 times the stamina, and -0.9 is floored at a
            // factor of 0.15.
            if ( __instance != Player.m_localPlayer ) return;
            ItemDrop.ItemData w = __instance.GetCurrentWeapon();
            string prefab = w?.m_dropPrefab != null ? Utils.GetPrefabName( w.m_dropPrefab ) : null;
            if ( prefab != "Cultivator" && w?.m_shared?.m_name != "$item_cultivator" ) return;
            float cost = StatText.Clamp( Stat.CostPct, S?.Get( Stat.CostPct, Subjects.Of( new[] { Subject.Till } ) ) ?? 0f );
            if ( cost != 0f ) __result *= Mathf.Max( 0.15f, 1f + cost );
        }
    }

    // Дикие сборы: время повторного роста сокращается, сдвигая отметку сбора назад.
    [HarmonyPatch( typeof( Pickable ), "Interact" )]
    static class Pickable_Interact_Wild
    {
        static void Prefix( Pickable __instance, out bool __state )
        {
            // Standing is read before the interaction changes it, and the postfix needs the
            // pickable to have been standing and now harvested.
            __state = Gathering.Standing( __instance );
        }

        static void Postfix( Pickable __instance, Humanoid character, bool __state )
        {
            Player p = Player.m_localPlayer;
            if ( !__state || p == null || character != p || !Gathering.Harvested( __instance ) ) return;
            StatSet s = S;
            if ( s == null ) return;
            // Backdates the pick time, so the remaining wait becomes respawn divided by mult. With
            // a respawn of 60 minutes and mult 2, the pick is dated 30 minutes earlier.
            // Multipliers up to 1.001 are ignored, and Max keeps the time non-negative.
            float mult = s.Apply( Stat.PlantWild, 1f );
            if ( mult <= 1.001f ) return;
            if ( __instance.m_nview == null || !__instance.m_nview.IsOwner() ) return;
            if ( __instance.m_respawnTimeMinutes <= 0f ) return;
            // Crops and offering regrowth keep their normal respawn time.
            if ( IsCrop( __instance.gameObject ) ) return;
            if ( OfferingRegrowth.Is( __instance ) ) return;
            double minutes = __instance.m_respawnTimeMinutes * ( 1d - 1d / mult );
            long picked = ZNet.instance.GetTime().Ticks - (long)( minutes * System.TimeSpan.TicksPerMinute );
            __instance.m_nview.GetZDO().Set( ZDOVars.s_pickedTime, System.Math.Max( 0L, picked ) );
        }
    }

    [HarmonyPatch( typeof( Pickable ), "Interact" )]
    static class Pickable_Interact_Crop
    {
        static void Prefix( Pickable __instance, out bool __state )
        {
            __state = Gathering.Standing( __instance );
        }

        static void Postfix( Pickable __instance, Humanoid character, bool __state )
        {
            Player p = Player.m_localPlayer;
            if ( !__state || p == null || character != p || !Gathering.Harvested( __instance ) ) return;
            if ( S == null ) return;
            WasSown( __instance );
        }
    }

    // Удар по спелому урожаю собирает его вместо разрушения.
    [HarmonyPatch( typeof( Destructible ), "Destroy" )]
    static class Crop_Struck
    {
        [HarmonyPriority( Priority.High )]
        static bool Prefix( Destructible __instance, HitData hit )
        {
            Player p = hit?.GetAttacker() as Player;
            if ( p == null || p != Player.m_localPlayer || __instance == null ) return true;
            Pickable pick = __instance.GetComponent<Pickable>();
            if ( pick == null || !Gathering.Standing( pick ) ) return true;
            try
            {
                pick.Interact( p, false, false );
            }
            catch ( System.Exception e )
            {
                Guard.Report( "сбор ударом", e );
                return true;
            }
            if ( !Gathering.Harvested( pick ) ) return true;
            Heal( __instance );
            return false;
        }

        internal static void Heal( Destructible d )
        {
            ZNetView nv = d.GetComponent<ZNetView>();
            // Removing the health entry means later reads return their default value, which is 1
            // in the RPC_Damage prefix below.
            if ( nv != null && nv.IsValid() && nv.IsOwner() ) nv.GetZDO().RemoveFloat( ZDOVars.s_health );
        }
    }

    [HarmonyPatch( typeof( Destructible ), "RPC_Damage" )]
    static class Crop_StuckHeal
    {
        static void Prefix( Destructible __instance )
        {
            // Before damage is applied, the owner of a pickable destructible with stored health at
            // or below zero clears that health, so the hit does not start from a dead value.
            if ( __instance == null || __instance.GetComponent<Pickable>() == null ) return;
            ZNetView nv = __instance.GetComponent<ZNetView>();
            if ( nv == null || !nv.IsValid() || !nv.IsOwner() ) return;
            if ( nv.GetZDO().GetFloat( ZDOVars.s_health, 1f ) <= 0f ) Crop_Struck.Heal( __instance );
        }
    }
}
