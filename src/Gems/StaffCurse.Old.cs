using HarmonyLib;
using PassiveTree;
using PassiveTree.Gear;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PassiveTree.Gems
{
    // Staff "Curse Cast": when the granted stats carry a Hex, the staff's secondary attack
    // becomes a cast (paid from the tunable "gem.staff.eitr") that lays that curse on the
    // enemy aimed at. A press with no enemy in sight is refused with a message.
    //
    // The attack's trigger can fire more than once for the same attack; only the first
    // pass casts.
    public static class StaffCurse
    {
        /// <summary>
        /// Set by the Start prefix on a press with an enemy aimed at, read and cleared by the first
        /// trigger of that attack.
        /// </summary>
        static Character aimed;
        public static int Casts;             // the curses this character has cast with a staff
        /// <summary>
        /// Shared buffer for the sphere cast; hits past its sixteen entries are dropped, so a
        /// crowded ray can miss an enemy.
        /// </summary>
        static readonly RaycastHit[] hits = new RaycastHit[16];
        /// <summary>
        /// Layer mask built once on first aim; -1 marks it as not yet built.
        /// </summary>
        static int mask = -1;

        // The staff's curses, in the order they are looked up. The first one the stats
        // grant is the one cast.
        public static readonly (Subject Hex, string Gem)[] Kinds =
        {
            (Subject.CurseElements, "curse-elements"),
            (Subject.CursePoison, "curse-poison"),
            (Subject.CurseSpirit, "curse-spirit"),
            (Subject.CurseEnfeeble, "curse-enfeeble"),
            (Subject.CurseTime, "curse-time"),
            (Subject.CurseArmour, "curse-armour"),
            (Subject.CurseStagger, "curse-stagger"),
            (Subject.CurseBreak, "curse-break"),
        };

        // Null when the set grants none. This reads the granted set, not the item.
        public static GemDef CurseOf(StatSet s)
        {
            // Returns early when the set never mentions Hex, so no curse is looked up.
            if (s == null || !s.Mentions(Stat.Hex)) return null;
            foreach (var (hex, gem) in Kinds)
                if (s.Get(Stat.Hex, Subjects.Of(hex).Require(hex, Subject.None)) > 0f) return GemCatalog.Find(gem);
            return null;
        }

        static bool Staff(ItemDrop.ItemData it)
        {
            // Items without shared data are never staffs.
            if (it?.m_shared == null) return false;
            var k = WeaponAffixes.For(it).Kind;
            return k == WeaponKind.Staff || k == WeaponKind.MagicStaff;
        }

        // What the local player is aiming at, if anything: a sphere cast along the camera
        // ray, out to the staff's range past the player's eye, skipping the player's own
        // body. Only an enemy counts, and anything solid that is not a character and lies
        // nearer than the enemy blocks the aim.
        public static Character Aimed(Player p)
        {
            var cam = GameCamera.instance;
            if (p == null || cam == null) return null;
            // Triggers are ignored below; hitbox and character layers are included so enemies
            // register, and the solid layers give blockers.
            if (mask == -1) mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "character", "character_net", "character_ghost", "hitbox");
            var ro = cam.transform.position;
            var rd = cam.transform.forward;
            // Range never goes below 2; adding the camera-to-eye distance keeps a third-person
            // camera from eating the reach, e.g. range 10 with the camera 4 behind the eye casts
            // 14.
            var cast = Mathf.Max(2f, Tunables.Of("gem.staff.range")) + Vector3.Distance(ro, p.GetEyePoint());
            var n = Physics.SphereCastNonAlloc(ro, 0.35f, rd, hits, cast, mask, QueryTriggerInteraction.Ignore);
            Character pick = null;
            var at = float.MaxValue;
            var solid = float.MaxValue;
            for (var i = 0; i < n; i++)
            {
                var h = hits[i];
                if (h.collider == null) continue;
                var c = h.collider.GetComponentInParent<Character>();
                // A hit on the player's own body neither blocks nor counts.
                if (c == p) continue;
                // A collider with no Character above it is solid scenery; the nearest such hit is
                // kept as the block distance.
                if (c == null) { if (h.distance < solid) solid = h.distance; continue; } // piece or terrain: blocks the aim
                // Only the nearest enemy is kept; non-enemy characters neither pick nor block.
                if (GemRuntime.Enemy(c, p) && h.distance < at) { pick = c; at = h.distance; }
            }
            // An enemy at exactly the block distance still counts.
            return pick != null && at <= solid ? pick : null;
        }

        static void NoTarget(Player p)
            => p.Message(MessageHud.MessageType.Center, L.Id("gem.staff.no-target", "No enemy in sight"));

        // The staff's own secondary attack, made into a cast while the stats grant a curse.
        // Its name is the granted curse's, or "Curse Cast" when none is granted.
        public static readonly AltAttacks.Provider Provider = new AltAttacks.Provider { Id = "staff-curse", Applies = (it, s) => Staff(it) && CurseOf(s) != null, Make = (it, own) => AltAttacks.Cast(it.m_shared, Tunables.Of("gem.staff.eitr")), Name = () => { var g = CurseOf(Progress.Current?.Stats); return g == null ? L.Id("gem.staff.name", "Curse Cast") : GemCatalog.Name(g); } };
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))] static class Start
        {
            // No enemy aimed at: the attack does not start.
            static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
            {
                // Only the local player's secondary attack is checked; others start untouched.
                if (!secondaryAttack || __instance == null || __instance != Player.m_localPlayer) return true;
                // Applies only when the secondary attack was made by this provider.
                if (!ReferenceEquals(AltAttacks.MadeBy(__instance.GetCurrentWeapon()?.m_shared?.m_secondaryAttack), Provider)) return true;
                // A press during an ongoing attack passes through so the game handles it as usual.
                if (__instance.InAttack()) return true;
                var p = (Player)__instance;
                var target = Aimed(p);
                // Setting __result false and skipping the original tells the caller the attack did
                // not start.
                if (target == null) { NoTarget(p); __result = false; return false; }
                aimed = target;                                  // Fire casts at the aim, not the frame
                return true;
            }
        }

        /// <summary>
        /// Weak keys let finished attacks be collected without clearing this table.
        /// </summary>
        static readonly ConditionalWeakTable<Attack, object> fired = new();

        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))] static class Fire
        {
            static void Postfix(Attack __instance)
            {
                // Only the local player's attacks made by this provider cast.
                if (__instance?.m_character == null || __instance.m_character != Player.m_localPlayer || !ReferenceEquals(AltAttacks.MadeBy(__instance), Provider)) return;
                // Later triggers of an attack already marked here do nothing.
                if (fired.TryGetValue(__instance, out _)) return; // a later trigger of the same attack
                fired.Add(__instance, null);
                var p = (Player)__instance.m_character;
                var curse = CurseOf(Progress.Current?.Stats);
                // The aim from the press is used if it is still an enemy, otherwise the current
                // aim is looked up again.
                var target = aimed != null && GemRuntime.Enemy(aimed, p) ? aimed : Aimed(p); // the press's aim, else what is aimed at now
                // Cleared before casting so a later attack never reuses this aim.
                aimed = null;
                // The no-target message is also shown when the stats no longer grant a curse.
                if (curse == null || target == null) { NoTarget(p); return; } // nobody took the press's aim, or nothing is aimed now
                Curses.Cast(p, target, new GemInstance { Def = curse, Iid = "staff", Rank = 1 }, new SupportMods(), Curses.Mode.Timed, 0f, null);
                // Counted only after a cast was made.
                Casts++;
            }
        }
    }
}
