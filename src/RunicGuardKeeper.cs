/*
 * Only the owning peer acts: every three seconds it compares server time with pt_mono_until, then
 * flashes an effect and destroys the object.
 */
using System;
using UnityEngine;

namespace PassiveTree
{
    // Removes the Runic Guard once its monument's time (pt_mono_until) has lapsed.
    public sealed class RunicGuardKeeper : MonoBehaviour
    {
        ZNetView view; float next;
        /// <summary>
        /// The first check is put off by a random 1 to 3 seconds.
        /// </summary>
        void Start() { view = GetComponent<ZNetView>(); next = Time.time + UnityEngine.Random.Range(1f, 3f); }
        void Update()
        {
            if (Time.time < next) return; next = Time.time + 3f;
            if (view == null || !view.IsValid()) return;
            ZDO z = view.GetZDO();
            // With no pt_mono_at value, the keeper switches itself off for good instead of
            // polling.
            if (string.IsNullOrEmpty(z != null ? z.GetString("pt_mono_at", "") : "")) { enabled = false; return; }
            if (!view.IsOwner()) return;
            ZNet n = ZNet.instance; if (n == null) return;
            // An unset until of 0 never expires.
            long until = z.GetLong("pt_mono_until", 0); if (!(until > 0 && n.GetTimeSeconds() > until)) return;
            Monoliths.Flash(transform.position + Vector3.up, Quaternion.identity, 0.6f);
            ZNetScene sc = ZNetScene.instance;
            // Without a ZNetScene instance, plain Destroy is used instead.
            if (sc != null) sc.Destroy(gameObject); else Destroy(gameObject);
        }
    }
}
