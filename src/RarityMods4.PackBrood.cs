/*
 * Pack behaviour for rare leaders that feed on their own minions. Brood checks twice a second and,
 * when the leader is hurt and off cooldown, claims the nearest minion it masters, roots it through
 * RarityMods3.Still and sends a pull cue. Later ticks go to Drag, which pulls the minion along an
 * eased hop to the leader's side and calls Devour when it arrives. Cue numbers and counters are
 * shared by the rest of the pack code.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class RarityMods4
{
    public static partial class Packs
    {
        internal static int BroodMeals;
        internal static int HornBlasts, HornsBroken, HornBrought;
        internal const int CuePull = 1, CueDevour = 2, CueHornUp = 3, CueHornBlast = 4, CueHornBroken = 5,
                           CueGaze = 6, CueGazeCurse = 7, CueZap = 8, CueRime = 9, CueFrostRoot = 10, CueStormUp = 11;
        private const int LastCue = CueStormUp;
        private const string Rpc = "PT_ModPacks_v1";
        private const int MostHorned = 32;
        private const float VisibleRange = 180f;
        private static ZRoutedRpc rpcOn;
        private static float nextPrune;
        private const string RimeStatus = "PassiveTree_EnemyRime";
        internal static int FrostBlows, RimeHits, RimeBurnt;
        internal static float RimeUntil;
        private static float rimeSlow;
        private static HitData rimeHit;
        internal static int GazeLocks;
        internal static Func<Character, Player, bool> TestSight;
        private const string HydraKey = "pt.m4.hydra";
        internal static int HydraMeals;
        private const RarityMods.Mod StormParts = RarityMods.Mod.Shocking | RarityMods.Mod.Bound;
        private const string StormKey = "pt.m4.storm";
        internal static int StormStrikes;
        private const string GroveKey = "pt.m4.grove";
        internal static int GroveStrikes, GroveWithered;

        /// <summary>
        /// Compares squared distances and shrinks the limit each time a closer minion is found, so
        /// the nearest one wins; null if none is within reach.
        /// </summary>
        private static Character NearestMinion(Character me, float reach)
        {
            ZDOID mine = me.GetZDOID();
            Character best = null; float reaching = reach * reach;
            foreach (Character c in Character.GetAllCharacters())
            {
                // Root minions and minions whose master is another character are never chosen.
                if (c == null || c.IsDead() || !RarityMods3.IsMinion(c) || RarityMods3.IsRoot(c)
                    || RarityMods3.ForPacks.MasterOf(c) != mine) continue;
                float d = (c.transform.position - me.transform.position).sqrMagnitude;
                if (d <= reaching) { reaching = d; best = c; }
            }
            return best;
        }

        private static void Brood(Mind m)
        {
            Character me = m.Me;
            // While a pull is running, Brood only advances Drag.
            if (m.PreyFor > 0f) { Drag(m); return; }
            if (Time.time < m.NextBroodLook) return;
            // This look throttle is separate from the cooldown in NextBrood.
            m.NextBroodLook = Time.time + 0.5f;
            if (Time.time < m.NextBrood || me.IsTamed()) return;
            // Feeding starts only below the health fraction, e.g. a fraction of 0.4 on 1000 max
            // health needs less than 400.
            if (me.GetHealth() >= me.GetMaxHealth() * Tunables.Of("broodeater.below")) return;
            Character prey = NearestMinion(me, Tunables.Of("broodeater.reach"));
            if (prey == null) return;
            // Drag lets go whenever this client doesn't own the prey, so ownership is claimed
            // first.
            if (!RarityMods2.Owner(prey)) prey.m_nview.ClaimOwnership();
            m.Prey = prey; m.PreyFrom = prey.transform.position;
            // The pull lasts at least 0.2 s, which also keeps Drag's division by PreyFor away from
            // zero.
            m.PreyStart = Time.time; m.PreyFor = Mathf.Max(0.2f, Tunables.Of("broodeater.pull"));
            m.NextBrood = Time.time + RarityMods3.Cd(me, ModifierTuning.LeadRespawn.Value);
            RarityMods3.Still.Add(prey);
            Cue(CuePull, me.GetZDOID(), prey.GetZDOID(), prey.GetCenterPoint(), m.PreyFor, 0f);
        }

        private static void Drag(Mind m)
        {
            Character me = m.Me;
            Character prey = m.Prey;
            if (prey == null || prey.IsDead() || !RarityMods2.Owner(prey)) { LetGo(m); return; }
            // Time fraction of the pull; squaring it below eases in, e.g. halfway through the time
            // the prey has covered a quarter of the path.
            float k = Mathf.Clamp01((Time.time - m.PreyStart) / m.PreyFor);
            Vector3 mouth = me.transform.position;
            Vector3 back = m.PreyFrom - mouth; back.y = 0f;
            // The stopping point lies on the prey's starting side at touching distance, the two
            // radii plus 0.3 m from the leader's centre.
            Vector3 held = mouth + (back.sqrMagnitude > 0.01f ? back.normalized : me.transform.forward)
                * (me.GetRadius() + prey.GetRadius() + 0.3f);
            Vector3 to = Vector3.Lerp(m.PreyFrom, held, k * k);
            // Sine hop that peaks at 0.9 m when k is 0.5 and is back on the ground at the end.
            to.y += Mathf.Sin(k * Mathf.PI) * 0.9f;
            prey.transform.position = to;
            Rigidbody body = prey.m_body;
            // The rigidbody is moved too and its velocity cleared so physics doesn't undo the
            // placement.
            if (body != null) { body.position = to; body.linearVelocity = Vector3.zero; }
            if (k >= 1f) Devour(m);
        }
    }
}
