/*
 * Each local-player update, while the aura-murder gem works and the player lives, a self buff of
 * armour, eitr regeneration and run speed is kept in step with the idle raven count times the aura
 * strength, and on a timer nearby corpses are eaten for heals. RowsFor and rowsK remember what the
 * buff was last built for, so it is only rebuilt on a change or before it runs out, and dropped once when the gem stops
 * working. Fed, FedPecked and LastHeal record the feeding. The shutdown prefix clears the cached
 * state and timers so a new session applies the buff and feeds on its first frame.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree.Ravens
{
    using Node = PassiveTree.Gems.Node;
    /// <summary>
    /// The Murder: every idle raven strengthens the wearer with armour, eitr
    /// regeneration and run speed, and now and then feeds them by eating
    /// corpses nearby.
    ///
    /// Feeding is an ordinary heal, scaled by the healing effect; a corpse
    /// the ravens have pecked heals double.
    /// </summary>
    public static class Murder
    {
        const string Rows = "aura-murder.ravens";

        public static int Fed, FedPecked;
        public static float LastHeal;
        static float nextRows, nextFeed;

        /// <summary>
        /// Returns null when the node is missing or the scheme is over capacity, so one check gates
        /// both the buff and the feeding.
        /// </summary>
        static Node Working()
        {
            Node n = RavenGems.NodeOf("aura-murder");
            return n == null || GemPlayer.Scheme.OverCapacity ? null : n;
        }

        public static bool On { get { return Working() != null; } }

        static void Feed(Node n, Player me, int idle, float k)
        {
            GemDef d = n.Def;
            float radius = GemCast.Radius(n, d.P("radius"));
            List<SpellGems.Dead> dead = SpellGems.CorpsesNear(me.transform.position, radius,
                                                              idle);
            // With no corpses in reach nothing is healed, and LastHeal keeps its earlier value.
            if (dead.Count == 0) return;

            // Healing effect is added to 1 and floored at 0, so a large negative effect gives no
            // heal rather than damage; with no stats the scale is 1. Example: an effect of 0.25
            // gives a scale of 1.25.
            float scale = Mathf.Max(0f, 1f + (GemCast.With(n)?.Get(Stat.HealingEffectPct) ?? 0f));
            foreach (var c in dead)
            {
                SpellGems.Consume(c);
                bool picked = c.Pecked > 0;
                // The heal depends on k, not on the idle count. Example: max health 200, life
                // 0.05, k 1 and scale 1.25 give 12.5, or 25 for a pecked corpse.
                float heal = me.GetMaxHealth() * d.P("life") * k * scale
                             * (picked ? 2f : 1f);
                me.Heal(heal, true);
                LastHeal = heal;
                Fed++;
                if (picked) FedPecked++;

                RavenLooks.Play(RavenLooks.Look.FeastCorpse, c.Pos, Vector3.up, 1f, null, 1.5f,
                                default(Vector3), 3f);
                RavenLooks.Play(RavenLooks.Look.FeastMote, c.Pos + Vector3.up * 0.5f,
                                Vector3.up, 1f, null, 0f, me.GetCenterPoint());
            }
        }

        // The idle count and strength the buff was last applied for, so it is only
        // re-applied when either changes or the buff is about to run out, and is taken away
        // when the gem stops working.
        public static int RowsFor = -1;
        static float rowsK = -1f;
        static float rowsUntil;

        [HarmonyPatch(typeof(Player), "Update")]
        static class Tick
        {
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                try
                {
                    // A dead player is treated like a gem that has stopped working, so the buff is
                    // dropped on death.
                    Node n = __instance.IsDead() ? null : Working();
                    if (n == null)
                    {
                        // RowsFor of 0 or more means a buff is applied, so Drop runs once and not
                        // every frame.
                        if (RowsFor >= 0)
                        {
                            GemAuras.Drop(__instance, Rows);
                            RowsFor = -1;
                            rowsK = -1f;
                        }
                        return;
                    }
                    GemDef d = n.Def;
                    float k = GemAuras.Strength(n);
                    int idle = RavenPool.Idle;

                    // nextRows only moves forward when the buff is rebuilt, so a change is noticed
                    // at once, and rebuilds then come at most once a second.
                    if (Time.time >= nextRows)
                    {
                        if (idle != RowsFor || Mathf.Abs(k - rowsK) > 0.0001f || Time.time >= rowsUntil)
                        {
                            nextRows = Time.time + 1f;
                            rowsUntil = Time.time + 3600f - 1f;
                            RowsFor = idle;
                            rowsK = k;
                            // Each stat is its per-raven value times strength times idle ravens.
                            // Example: armour 2, k 1.5 and 4 idle ravens give 12 flat armour. With
                            // no idle ravens the buff is still applied, with zero values.
                            GemAuras.SelfBuff(__instance, Rows, 3600f,
                                new Mod(Stat.ArmorFlat,    d.P("armour") * k * idle) { Form = Form.Flat },
                                new Mod(Stat.EitrRegenPct, d.P("regen")  * k * idle) { Form = Form.Inc },
                                new Mod(Stat.MoveSpeedPct, d.P("run")    * k * idle) { Form = Form.Inc });
                        }
                    }

                    if (Time.time >= nextFeed)
                    {
                        // The interval is at least 0.2 seconds, and the timer moves forward even
                        // when no raven is idle.
                        nextFeed = Time.time + Mathf.Max(0.2f, d.P("every"));
                        if (idle > 0) Feed(n, __instance, idle, k);
                    }
                }
                catch (Exception e) { Guard.Report("murder", e); }
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        static class Exit
        {
            static void Prefix() { RowsFor = -1; rowsK = -1f; nextRows = 0f; nextFeed = 0f; }
        }
    }
}
