/*
 * Holds per-projectile modifier state. For a bolt marked Returning, it removes the bolt, or hands
 * it to its ThrownFlight, once the bolt reaches its thrower.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection.Emit;
using System;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Extensions;
using Object = UnityEngine.Object;
namespace PassiveTree
{
    public partial class ProjMods : MonoBehaviour
    {
        public int Pierce, Chain, Split, Bounce;
        public WeaponKind Kind;
        public GameObject Ignore;
        public bool Continuation;
        public bool BounceTouch;
        public float ChainMore = 1f;
        public float DamageMult = 1f;
        public bool Handled;
        public HashSet<Character> Hit;
        public bool NoReturn;
        public HashSet<GameObject> Created;
        // The bolt is on its way back to whoever shot it.
        public bool Returning;
        public GameObject Sphere;
        private void Update()
        {
            if (!Returning) return;
            Projectile p = base.GetComponent<Projectile>();
            Character owner = p != null ? p.m_owner : null;
            // Only the peer that owns the projectile's network object acts, so the bolt is removed
            // once.
            if (owner == null || p.m_nview == null || !p.m_nview.IsValid() || !p.m_nview.IsOwner())
                return;
            // A squared distance below 1.4 from the owner's centre point counts as arrival.
            if ((owner.GetCenterPoint() - base.transform.position).sqrMagnitude < 1.4f)
            {
                WaveFx.Play(WaveFx.Cue.Redirect, base.transform.position, Vector3.up, 0.4f);
                ThrownFlight flight = base.GetComponent<ThrownFlight>();
                // When CatchHome returns true the bolt is kept; otherwise it is destroyed through
                // the network scene.
                if (flight != null && flight.CatchHome()) return;
                ZNetScene.instance?.Destroy(base.gameObject);
            }
        }
        /// <summary>
        /// Returns false for a null projectile and for one without this component.
        /// </summary>
        public static bool IsContinuation(Projectile p)
        {
            if (p != null)
            {
                ProjMods m = p.GetComponent<ProjMods>();
                if (m != null) return m.Continuation;
            }
            return false;
        }
    }
}
