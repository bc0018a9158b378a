namespace PassiveTree
{
    /// <summary>
    /// When a thrown weapon comes back, and which bodies it hits on the way.
    /// </summary>
    public sealed class ThrownReturnState
    {
        public ThrownReturnState(bool impact, bool kill)
        {
            OnImpact = impact;
            OnKill = kill;
        }

        /// <summary>Share of the damage a return delivers.</summary>
        public static float DamageFraction => Tunables.Of("throw.return.share");

        public ThrownPhase Phase
        {
            get; private set;
        }

        public readonly bool OnImpact;
        public readonly bool OnKill;
        readonly System.Collections.Generic.HashSet<int> returnVictims = new System.Collections.Generic.HashSet<int>();

        public void WaitForHit()
        {
            if (Phase == ThrownPhase.Outbound)
            {
                Phase = ThrownPhase.WaitingForHit;
            }
        }

        /// <summary>One return at a time, and only for a trigger this state
        /// allows.</summary>
        public bool TryReturn(ThrownTrigger trigger)
        {
            // A settled weapon stays settled, and a return already under way is not started twice.
            if (Phase == ThrownPhase.Settled || Phase == ThrownPhase.Returning)
            {
                return false;
            }

            // Kill triggers need OnKill; every other trigger is judged by OnImpact.
            if (!(trigger == ThrownTrigger.Kill ? OnKill : OnImpact))
            {
                return false;
            }

            Phase = ThrownPhase.Returning;
            return true;
        }

        /// <summary>A return whatever the trigger. A settled or
        /// already-returning weapon is left alone.</summary>
        public bool ForceReturn()
        {
            if (Phase == ThrownPhase.Settled || Phase == ThrownPhase.Returning)
            {
                return false;
            }

            Phase = ThrownPhase.Returning;
            return true;
        }

        /// <summary>Once per victim, and only while returning.</summary>
        public bool HitOnReturn(int victim) => Phase == ThrownPhase.Returning && returnVictims.Add(victim);

        /// <summary>
        /// Settling works from any phase, a return under way included; only a second settle returns
        /// false.
        /// </summary>
        public bool TrySettle()
        {
            if (Phase == ThrownPhase.Settled)
            {
                return false;
            }

            Phase = ThrownPhase.Settled;
            return true;
        }
    }
}
