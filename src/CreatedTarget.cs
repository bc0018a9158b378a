/*
 * A component on each networked created object that exposes its synced state from ZDO keys. Awake
 * registers it in CreatedTargets.all, OnDestroy removes it, and a destroyed Destructible is passed
 * to CreatedTargets.Destroyed together with the last hit. Only the owning client runs Update:
 * every 0.5 s it drains health by the network time elapsed, expires the object when health reaches
 * zero, and otherwise lets a spore puff.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// A target a build creates: an HP entity whose health drains over its life, ticked by its owner.
    /// </summary>
    public sealed class CreatedTarget : MonoBehaviour
    {
        public CreatedKind Kind;
        public ZNetView View;
        public Destructible Body;
        float nextTick;

        /// <summary>
        /// ZDO keys read and written on every client. BornKey and DrainKey hold milliseconds, and
        /// AilKey is a prefix followed by the ailment number.
        /// </summary>
        internal const string OwnerKey = "pt.ct.owner";
        internal const string BornKey = "pt.ct.born";
        internal const string LifeKey = "pt.ct.life";
        internal const string PowerKey = "pt.ct.pow";
        internal const string CreatorKey = "pt.ct.creator";
        internal const string AilKey = "pt.ct.ail.";
        internal const string RadiusKey = "pt.ct.rad";
        internal const string MaxKey = "pt.ct.max";
        internal const string DrainKey = "pt.ct.drain";

        public long Owner
        {
            get { return View != null && View.IsValid() ? View.GetZDO().GetLong(OwnerKey, 0L) : 0L; }
        }

        public float Power
        {
            get { return View != null && View.IsValid() ? View.GetZDO().GetFloat(PowerKey, 0f) : 0f; }
        }

        public float Radius
        {
            get { return View != null && View.IsValid() ? View.GetZDO().GetFloat(RadiusKey, 2.5f) : 2.5f; }
        }

        public double Born
        {
            // Stored in milliseconds and returned in seconds: 1 500 000 becomes 1500.
            get { return View != null && View.IsValid() ? View.GetZDO().GetLong(BornKey, 0L) / 1000d : 0d; }
        }

        public float Anchored(Subject ail)
        {
            if (View == null || !View.IsValid()) return 0f;
            return View.GetZDO().GetFloat(AilKey + (int)ail, 0f);
        }

        public void Anchor(Subject ail, float amount)
        {
            if (View == null || !View.IsValid() || !View.IsOwner() || amount <= 0f) return;
            ZDO z = View.GetZDO();
            z.Set(AilKey + (int)ail, z.GetFloat(AilKey + (int)ail, 0f) + amount);
        }

        public Player Creator
        {
            // Resolved on every call by looking up the creator's ZDOID in the scene; it is null
            // when that player is not loaded on this client.
            get { return ZNetScene.instance?.FindInstance(View != null && View.IsValid() ? View.GetZDO().GetZDOID(CreatorKey) : ZDOID.None)?.GetComponent<Player>(); }
        }

        void Awake()
        {
            View = GetComponent<ZNetView>();
            Body = GetComponent<Destructible>();
            CreatedTargets.all.Add(this);
            if (Body != null) Body.m_onDestroyed += OnDestructibleDestroyed;
        }

        void OnDestructibleDestroyed() { CreatedTargets.Destroyed(this, CreatedTargets.lastHit); }

        void OnDestroy()
        {
            CreatedTargets.all.Remove(this);
        }

        void Update()
        {
            if (View == null || !View.IsValid() || !View.IsOwner()) return;
            if (Time.time < nextTick) return;
            nextTick = Time.time + 0.5f;

            // Network time is used when available, so a change of owner continues the same clock.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            ZDO z = View.GetZDO();
            long nowMs = (long)(now * 1000);
            long lastMs = z.GetLong(DrainKey, 0L);
            // The first drain measures from the birth time. For example, born at 1 000 000 ms and
            // checked at 1 000 500 ms, 0.5 s is drained.
            if (lastMs <= 0) lastMs = z.GetLong(BornKey, nowMs);
            // The timestamp is written before the health check, so the next tick measures only
            // from now.
            z.Set(DrainKey, nowMs);
            float max = z.GetFloat(MaxKey, Body != null ? Body.m_health : 1f);
            float h = Constructs.After(z.GetFloat(ZDOVars.s_health, max), max,
                z.GetFloat(LifeKey, 10f), (nowMs - lastMs) / 1000f);
            if (h <= 0)
            {
                // Returns straight after expiring, so a spore whose life has run out does not puff
                // on its last tick.
                CreatedTargets.Expire(this);
                return;
            }
            z.Set(ZDOVars.s_health, h);

            if (Kind == CreatedKind.Spore) Spores.Tick(this);
        }
    }
}
