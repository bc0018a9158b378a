/*
 * Stores a ship's build passives on its network view when the local player builds it, then reads
 * them back to change how that hull behaves. Building calls Mark and grows the hull's containers,
 * and hovering the controls as the builder re-syncs the same values. In a storm, the keel flag
 * doubles steering for one tick and halves roll, and the steer force is put back afterwards. The
 * hull value cuts incoming damage, the hold flag adds a row to containers on the ship, and a ship
 * with crew aboard can't be removed.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Boats remember how they were built. Each passive either changes the hull itself (the keel
    // holds her upright, the deep hold adds a row) or sees a crew through it (the stowed
    // anchor, the salvage float).
    public static class CraftShip
    {
        /// <summary>
        /// Keys for the values written by Mark and Controls_Hover and read back through Built.Has
        /// and Built.Get.
        /// </summary>
        private const string Keel = "stormkeel";
        private const string Hold = "deephold";
        private const string Anchor = "anchor";
        private const string Hull = "hull";
        internal const string Salvage = "salvage";

        /// <summary>
        /// Null when no progress is loaded, so every reader below falls back to off or zero.
        /// </summary>
        private static StatSet S => Progress.Current?.Stats;

        private static float Flag(Stat s) => (S?.Has(s) ?? false) ? 1f : 0f;

        private static ZNetView ViewOf(Ship s) =>
            s != null ? s.m_nview : null;

        /// <summary>
        /// Durability bonus for the Shipbuild subject, which the damage patch reads as a fraction
        /// of damage removed; 0 with no stats.
        /// </summary>
        private static float HullOf() =>
            S?.Get(Stat.CraftDurabilityPct, Subjects.Of(Subject.Shipbuild).Slotted()) ?? 0f;

        private static void Mark(Ship ship)
        {
            var v = ViewOf(ship);
            if (v == null) return;
            // Hold is the larger of what the hull already carries and the current flag, so a hull
            // once given the deep hold keeps it after the stat is gone; the other values are
            // overwritten with current stats.
            var hold = Mathf.Max(Built.Get(v, Hold), Flag(Stat.DeepHold));
            Built.Mark(v,
                (Keel, Flag(Stat.StormKeel)),
                (Hold, hold),
                (Anchor, Flag(Stat.ShipAnchor)),
                (Salvage, Flag(Stat.ShipSalvageFloat)),
                (Hull, HullOf()));
        }

        /// <summary>
        /// True only when the anchor flag was stored on this hull's view; a null ship passes a null
        /// view to Built.Has.
        /// </summary>
        public static bool HasAnchor(Ship ship)
        {
            return Built.Has(ViewOf(ship), Anchor);
        }

        public static bool Storm
        {
            // A storm means wind intensity at or above the storm.wind tunable; with no environment
            // manager it is never a storm.
            get => EnvMan.instance != null && EnvMan.instance.GetWindIntensity() >= Tunables.Of("storm.wind");
        }

        internal static void Grow(Container c)
        {
            if (c == null) return;
            var ship = c.GetComponentInParent<Ship>();
            // Only containers under a Ship whose view carries the hold flag grow.
            if (ship == null || !Built.Has(ship.GetComponent<ZNetView>(), Hold)) return;
            var inv = c.GetInventory();
            if (inv == null) return;
            // Height is raised to one row above the container's own m_height and never lowered
            // here, so repeated calls don't stack: a 2-row chest becomes 3 and stays 3.
            if (inv.m_height < c.m_height + 1) inv.m_height = c.m_height + 1;
        }

        [HarmonyPatch(typeof(Ship), "Awake")]
        private static class Ship_Awake
        {
            private static void Postfix(Ship __instance)
            {
                // Registers the view with Built and makes the ship's piece removable;
                // Piece_CanBeRemoved then refuses removal while anyone is aboard.
                Built.Listen(__instance.m_nview);
                var piece = __instance.GetComponent<Piece>()
                            ?? __instance.GetComponentInParent<Piece>();
                if (piece != null) piece.m_canBeRemoved = true;
            }
        }

        [HarmonyPatch(typeof(Piece), "CanBeRemoved")]
        private static class Piece_CanBeRemoved
        {
            private static void Postfix(Piece __instance, ref bool __result)
            {
                // Only narrows a true result: a piece already refused stays refused, and one with
                // a Ship below it is refused while m_players has any entry.
                if (!__result) return;
                var ship = __instance.GetComponentInChildren<Ship>();
                if (ship != null && ship.m_players.Count > 0)
                    __result = false;
            }
        }

        [HarmonyPatch(typeof(Piece), "SetCreator")]
        private static class Piece_SetCreator
		{
			private static void Postfix(Piece __instance, long uid)
			{
                var v = Player.m_localPlayer;
                // Only the client of the player being set as creator marks the hull, so the flags
                // come from the builder's own stats.
                if (v == null || uid != v.GetPlayerID()) return;

                var ship = __instance.GetComponent<Ship>();
                if (ship == null) return;
                Mark(ship);
                // The builder's name is written under pt.shipwright only when the view is valid.
                var zdo = ship.m_nview != null && ship.m_nview.IsValid() ? ship.m_nview.GetZDO() : null;
                if (zdo != null) zdo.Set("pt.shipwright", v.GetPlayerName());
                // Containers already under the ship are grown now that the hold flag is stored.
                foreach (var c in ship.GetComponentsInChildren<Container>())
                    Grow(c);
            }
        }

        [HarmonyPatch(typeof(ShipControlls), "GetHoverText")]
        private static class Controls_Hover
        {
            private static void Postfix(ShipControlls __instance)
            {
                var ship = __instance.m_ship;
                if (ship == null) return;
                var v = Player.m_localPlayer;
                var piece = ship.GetComponent<Piece>();
                // Only the hull's creator re-syncs while hovering the controls, with the same
                // values Mark writes and hold again kept at its highest.
                if (v == null || piece == null || piece.GetCreator() != v.GetPlayerID()) return;
                Built.Sync(piece, ship.m_nview,
                    (Keel, Flag(Stat.StormKeel)),
                    (Hold, Mathf.Max(Built.Get(ship.m_nview, Hold), Flag(Stat.DeepHold))),
                    (Anchor, Flag(Stat.ShipAnchor)),
                    (Salvage, Flag(Stat.ShipSalvageFloat)),
                    (Hull, HullOf()));
            }
        }

        /// <summary>
        /// Harmony state passed from prefix to postfix and finalizer: whether the keel acted this
        /// tick and the steer force to restore.
        /// </summary>
        private struct Keeled { public bool On; public float Stear; }

        [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
        private static class Ship_Keel
        {
            private static void Prefix(Ship __instance, out Keeled __state)
            {
                // The out state must be assigned on every path; default leaves On false, so the
                // postfix and finalizer do nothing.
                __state = default;
                if (!Storm || !Built.Has(ViewOf(__instance), Keel)) return;
                __state = new Keeled { On = true, Stear = __instance.m_stearForce };
                // The doubled force lasts only for this CustomFixedUpdate call.
                __instance.m_stearForce *= 2f;
            }

            private static void Postfix(Ship __instance, Keeled __state)
            {
                if (!__state.On || __instance.m_body == null) return;
                var axis = __instance.transform.forward;
                var spin = __instance.m_body.angularVelocity;
                // Removes half the spin about the ship's forward axis, its roll, and leaves the
                // other components alone: a roll rate of 2 rad/s along forward drops to 1 rad/s.
                __instance.m_body.angularVelocity = spin - axis * (Vector3.Dot(spin, axis) * 0.5f);
            }

            // The keel's steering is LENT to this hull for one tick.
            private static void Finalizer(Ship __instance, Keeled __state)
            {
                // A finalizer runs even when the original method throws, so the doubled steer
                // force never outlives the tick.
                if (!__state.On) return;
                __instance.m_stearForce = __state.Stear;
            }
        }

        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        private static class WearNTear_RPC_Damage_Hull
        {
            private static void Prefix(WearNTear __instance, HitData hit)
            {
                if (hit == null) return;
                var ship = __instance.GetComponent<Ship>();
                if (ship == null) return;
                // Reduction is capped at 0.75: a stored 0.3 scales damage by 0.7, a stored 0.9 by
                // 0.25; zero or less leaves the hit untouched.
                var dr = Mathf.Min(0.75f, Built.Get(ViewOf(ship), Hull));
                if (dr > 0f)
                    hit.m_damage.Modify(1f - dr);
            }
        }

        [HarmonyPatch(typeof(Container), "Awake")]
        private static class Container_Awake
        {
            private static void Postfix(Container __instance)
            {
                Grow(__instance);
            }
        }

        [HarmonyPatch(typeof(Container), "UpdateRows")]
        private static class Container_UpdateRows
        {
            private static void Postfix(Container __instance)
            {
                // Reapplied after rows are recomputed, so the extra row holds after the container
                // resizes.
                Grow(__instance);
            }
        }
    }
}
