/*
 * Holds a networked created object whose state lives in its ZDO; each getter falls back to a
 * default when the view is missing or invalid. Awake registers the object in CreatedTargets.all
 * and sends its Destructible's destruction to CreatedTargets.Destroyed; OnDestroy unregisters it.
 * Every half second, the owning client drains health by the time since the last drain, and either
 * expires the target or stores the new health and ticks spores.
 */
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// A networked object created by a passive node. Its owner, power, radius, creator and stored
    /// ailments live in its ZDO. The owner's copy drains its health over its lifetime and ticks spores.
    /// </summary>
    public sealed class CreatedTarget : MonoBehaviour
    {
        public CreatedKind Kind;
        public ZNetView View;
        public Destructible Body;
        private float nextTick;

        internal const string OwnerKey = "pt.ct.owner";
        internal const string BornKey = "pt.ct.born";
        internal const string LifeKey = "pt.ct.life";
        internal const string PowerKey = "pt.ct.pow";
        internal const string CreatorKey = "pt.ct.creator";
        /// <summary>
        /// This is a prefix: the Subject's integer value is appended, giving one key per ailment.
        /// </summary>
        internal const string AilKey = "pt.ct.ail.";
        internal const string RadiusKey = "pt.ct.rad";
        internal const string MaxKey = "pt.ct.max";
        internal const string DrainKey = "pt.ct.drain";

        public long Owner => View == null || !View.IsValid() ? 0L : View.GetZDO().GetLong(OwnerKey, 0L);

        public float Power => View == null || !View.IsValid() ? 0f : View.GetZDO().GetFloat(PowerKey, 0f);

        public float Radius => View == null || !View.IsValid() ? 2.5f : View.GetZDO().GetFloat(RadiusKey, 2.5f);

        /// <summary>Creation time in seconds; the ZDO keeps milliseconds.</summary>
        public double Born => View == null || !View.IsValid() ? 0d : View.GetZDO().GetLong(BornKey, 0L) / 1000d;

        public float Anchored(Subject ail)
        {
            if (View == null || !View.IsValid()) return 0f;
            return View.GetZDO().GetFloat(AilKey + (int)ail, 0f);
        }

        /// <summary>Adds to a stored ailment amount. Only the owner writes.</summary>
        public void Anchor(Subject ail, float amount)
        {
            // Amounts at or below zero are ignored, so stored values can only grow.
            if (View == null || !View.IsValid() || !View.IsOwner() || amount <= 0f) return;
            ZDO z = View.GetZDO();
            z.Set(AilKey + (int)ail, z.GetFloat(AilKey + (int)ail, 0f) + amount);
        }

        /// <summary>
        /// Yields null when there is no ZNetScene or the lookup finds no instance.
        /// </summary>
        public Player Creator => ZNetScene.instance?.FindInstance(View != null && View.IsValid() ? View.GetZDO().GetZDOID(CreatorKey) : ZDOID.None)?.GetComponent<Player>();

        private void Awake()
        {
            View = GetComponent<ZNetView>();
            Body = GetComponent<Destructible>();
            CreatedTargets.all.Add(this);
            // lastHit is read when the destruction fires, not when the handler is subscribed.
            if (Body != null) Body.m_onDestroyed += () => CreatedTargets.Destroyed(this, CreatedTargets.lastHit);
        }

        private void OnDestroy()
        {
            CreatedTargets.all.Remove(this);
        }

        private void Update()
        {
            // Non-owners never drain, so only one client writes health.
            if (View == null || !View.IsValid() || !View.IsOwner() || Time.time < nextTick) return;
            nextTick = Time.time + 0.5f;
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            ZDO z = View.GetZDO();
            // Times are kept in milliseconds. For example, with a last drain at 10000 ms and now
            // at 10500 ms, 0.5 s is drained.
            long nowMs = (long)(now * 1000d);
            long last = z.GetLong(DrainKey, 0L);
            // On the first tick this falls back to the birth time, or to now if that is missing
            // too, which drains nothing.
            if (last <= 0L) last = z.GetLong(BornKey, nowMs);
            z.Set(DrainKey, nowMs);
            // When no max is stored, the Destructible's health is used, or 1 without a body.
            float max = z.GetFloat(MaxKey, Body != null ? Body.m_health : 1f);
            float health = Constructs.After(z.GetFloat(ZDOVars.s_health, max), max, z.GetFloat(LifeKey, 10f), (nowMs - last) / 1000f);
            if (health <= 0f)
            {
                // Returns before health is written or spores tick.
                CreatedTargets.Expire(this);
                return;
            }
            z.Set(ZDOVars.s_health, health);
            if (Kind == CreatedKind.Spore) Spores.Tick(this);
        }
    }
}
