using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Air jumps. A wall jump pushes away from a nearby wall and replaces the
    /// current velocity; a double jump adds forward speed in the direction you
    /// are moving and keeps the velocity you had.
    /// </summary>
    public static class AirJumps
    {
        private const float TapTime = 0.22f;

        private static Player owner;
        private static UnityEngine.Vector3 pendingNormal;

        private static float pendingAt = -1f;

        public static void Tick(Player p)
        {
            // A change of player drops any old charges and any pending jump.
            if (p != owner) { owner = p; charges.Reset(); pendingAt = -1f; }
            if (p == null) return;
            if (p.IsOnGround() || p.IsDead()) { charges.Reset(); pendingAt = -1f; return; }
            StatSet s = Progress.Current?.Stats;
            // p.m_lastGroundTouch < 0.2f blocks an air jump just after leaving the ground, so it
            // does not overlap the normal jump.
            if (s == null || Levitate.Active || LedgeClimb.Busy || p.m_lastGroundTouch < 0.2f ||
                p.IsSwimming() || p.IsAttached() || p.InAttack() || p.InDodge() ||
                p.IsEncumbered() || p.IsStaggering() || p.IsKnockedBack() || !p.TakeInput()) { pendingAt = -1f; return; }

            // A wall jump pressed at a ledge waits: holding the key past the tap
            // time leaves it to the ledge climb, releasing it performs the jump.
            if (pendingAt >= 0f)
            {
                if (JumpInput.Held())
                {
                    if (UnityEngine.Time.time - pendingAt > TapTime) pendingAt = -1f;
                    return;
                }
                pendingAt = -1f;
                // The charge is checked again before the jump, in case it was used while the key
                // was held.
                if (charges.Choose(true, false, true) == 1) Perform(p, s, 1, pendingNormal);
                return;
            }
            if (!JumpInput.Down()) return;
            bool wall = s.Has(Stat.WallJump);
            bool dbl = s.Has(Stat.DoubleJump);
            UnityEngine.Vector3 normal = UnityEngine.Vector3.zero;
            bool nearWall = wall && FindWall(p, out normal);
            int choice = charges.Choose(wall, dbl, nearWall);
            if (choice == 0) return;
            // A wall jump at a ledge is held back so the ledge climb can take the input.
            if (choice == 1 && LedgeClimb.LedgeAhead(p)) { pendingAt = UnityEngine.Time.time; pendingNormal = normal; return; }
            Perform(p, s, choice, normal);
        }

        private static void Perform(Player p, StatSet s, int choice, UnityEngine.Vector3 normal)
        {
            // The stamina cost follows the same modifiers and rate as a normal jump.
            float jsu = p.m_jumpStaminaUsage * (1f - p.GetEquipmentMovementModifier() + p.GetEquipmentJumpStaminaModifier());
            p.m_seman.ModifyJumpStaminaUsage(jsu, ref jsu, true);
            jsu = UnityEngine.Mathf.Max(0f, jsu * Game.m_moveStaminaRate);
            if (!p.HaveStamina(jsu)) { Hud.instance?.StaminaBarEmptyFlash(); return; }

            float skillFactor = 1f + p.GetSkillFactor(Skills.SkillType.Jump) * 0.4f;
            UnityEngine.Vector3 velocity = p.m_body.linearVelocity;

            if (choice == 1)
            {
                // Away from the wall; the velocity from before is replaced.
                velocity = UnityEngine.Vector3.ProjectOnPlane(normal, UnityEngine.Vector3.up).normalized
                    * UnityEngine.Mathf.Max(3f, p.m_jumpForceForward * skillFactor);
            }
            else
            {
                velocity += p.m_moveDir * p.m_jumpForceForward * skillFactor
                    * (1f + s.Get(Stat.JumpPct, Subjects.Of(Subject.Jump)) * 0.5f);
            }
            velocity.y = p.m_jumpForce * skillFactor;
            p.ForceJump(velocity, true);
            AirJumpFx.Play(p, choice == 1, normal);
            Leap.Begin(p, velocity.y);
            // The charge is spent only after a jump that went through; a lack of stamina keeps it.
            charges.Spend(choice);
        }

        // Looks around in eight directions for the nearest steep surface
        // that does not belong to a character.
        private static bool FindWall(Player p, out UnityEngine.Vector3 normal)
        {
            normal = UnityEngine.Vector3.zero;
            // The reach starts at 1.1 m and shrinks to each hit, so the nearest wall wins.
            float best = 1.1f;
            UnityEngine.Vector3 at = p.transform.position + UnityEngine.Vector3.up;
            for (int i = 0; i < 8; i++)
            {
                float a = i * UnityEngine.Mathf.PI / 4f;
                UnityEngine.Vector3 dir = new UnityEngine.Vector3(UnityEngine.Mathf.Cos(a), 0, UnityEngine.Mathf.Sin(a));
                if (UnityEngine.Physics.Raycast(at, dir, out UnityEngine.RaycastHit hit, best, wallMask, UnityEngine.QueryTriggerInteraction.Ignore)
                    && UnityEngine.Mathf.Abs(hit.normal.y) <= 0.35f
                    && hit.collider != null
                    && hit.collider.GetComponentInParent<Character>() == null) { best = hit.distance; normal = hit.normal; }
            }
            return normal.sqrMagnitude > 0.5f;
        }

        private static readonly AirJumpCharges charges = new AirJumpCharges();
        private static readonly int wallMask = UnityEngine.LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
    }
}
