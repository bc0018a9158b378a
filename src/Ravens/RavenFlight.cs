/*
 * The flight runs in two phases. While Block is held, Hold starts an aim unless the technique
 * rests, and keeps the target point and a feather marker current every frame. A Player.Update
 * postfix notices that Hold has stopped being called and calls Go with the last target. Go checks
 * the flight through WhyNot, which also clamps the destination to range and shortens it in front
 * of obstacles. It then pays the costs and hands an arcing path to Carry. When the carry ends,
 * Land plays effects, lets idle ravens peck foes near the player and starts the rest.
 */
using System;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree.Ravens
{
    using Node = PassiveTree.Gems.Node;
    /// <summary>
    /// The Raven's Flight: held on the Block key it aims a point; on release
    /// the ravens carry the player there in an arc, and on landing every idle
    /// raven pecks the enemies around.
    /// </summary>
    public static class RavenFlight
    {
        /// <summary>
        /// Non-null while an aim is in progress; it holds the node that Release will fly with.
        /// </summary>
        static Node aiming;
        static float lastHold, aimSince, nextMarker;
        static Vector3 target;

        public static int Flights;
        public static float LastDistance;
        public static string LastWhy = "";

        /// <summary>How fast the flock flies against the base raven speed, clamped.</summary>
        public static float SpeedFactor { get { return Mathf.Clamp(RavenPool.Speed(Progress.Current?.Stats) / Mathf.Max(1f, Tunables.Of("raven.speed")), 0.25f, 10f); } }
        /// <summary>
        /// Example: a gem range of 20 and a flock speed of 12 against a base of 8 give 20 × 1.5 =
        /// 30.
        /// </summary>
        public static float Range(Node n) { return RavenGems.Range(n, n.Def.P("range")) * SpeedFactor; }
        public static bool Aiming { get { return aiming != null; } }

        /// <summary>
        /// The flight takes the Block key only when no other held technique
        /// on that key applies to the player and the shield they carry.
        /// </summary>
        public static bool Applies(Player p)
        {
            // Encumbered, swimming, attached or placing players never take the key for the flight.
            if (p == null || p.IsEncumbered() || p.IsSwimming() || p.IsAttached()
                || p.InPlaceMode()) return false;
            var shield = p.GetCurrentBlocker();
            foreach (var node in GemTechniques.Buttons())
            {
                GemDef d = node.Def;
                if (d.Id == "tech-raven-flight") continue;
                // Another Block technique that has a hold action and accepts this player and
                // shield, or has no test at all, keeps the key.
                if (d.Replaces == ActionSlot.BlockSprint && d.TechHold != null
                    && (d.TechApplies == null || d.TechApplies(p, shield))) return false;
            }
            return true;
        }

        public static void Hold(Node n, Player p)
        {
            // Holding during a carry does nothing, so no new aim starts in mid-flight.
            if (Carry.Active) return;

            if (aiming == null)
            {
                if (RavenGems.Resting("tech-raven-flight"))
                {
                    // The rest message shows only if the last hold was over half a second ago.
                    // Because lastHold is refreshed below, a key held down shows it once, not
                    // every frame; aiming stays null, so no release follows.
                    if (Time.time - lastHold > .5f)
                        Refuse(p, L.Id("ravens.flight.rests", "Raven Flight rests"));
                    lastHold = Time.time;
                    return;
                }
                aiming = n;
                aimSince = Time.time;
                nextMarker = 0;
            }
            // Release checks this time to tell that the key has been let go.
            lastHold = Time.time;
            bool capped;
            // Recomputed every frame, so the flight goes to where the player aimed last.
            target = RavenGems.AimPoint(p, Range(n), out capped);

            // The marker is only shown to the local player and is redrawn every 0.3 seconds.
            if (p == Player.m_localPlayer && Time.time >= nextMarker)
            {
                nextMarker = Time.time + .3f;
                Marker(target);
            }
        }

        static void Refuse(Player p, string why)
        {
            LastWhy = why;
            p.Message(MessageHud.MessageType.Center, why);
        }

        static void Marker(Vector3 at)
        {
            if (Env.Headless) return;
            for (int k = 0; k < 6; k++)
            {
                // Six puffs, 60° apart on a 1 m ring 0.15 m above the point, turning at 40° a
                // second.
                Vector3 o = at + Quaternion.AngleAxis(60 * k + Time.time * 40, Vector3.up)
                                 * Vector3.forward * 1f + Vector3.up * .15f;
                var fx = RavenLooks.Puff(new[] { "vfx_raven_feathers" }, o, .3f, .05f);
                if (fx != null) VanillaLook.Thin(fx, .3f, .6f);
            }
        }

        /// <summary>
        /// Gives the same aim point as Hold without changing any aim state.
        /// </summary>
        public static Vector3 Aim(Node n, Player p)
        {
            bool c;
            return RavenGems.AimPoint(p, Range(n), out c);
        }

        /// <summary>Why the flight cannot go to <paramref name="to"/> now,
        /// or null when it can.</summary>
        public static string WhyNot(Node n, Player p, Vector3 to, bool triggered = true)
            { return WhyNot(n, p, ref to, triggered); }
        /// <summary>
        /// The private overload rewrites the caller's destination to the clamped, cleared point.
        /// The public overload passes a copy, so it only answers.
        /// </summary>
        static string WhyNot(Node n, Player p, ref Vector3 to, bool triggered)
        {
            GemDef d = n.Def;
            if (Carry.Active) return "carried";
            if (RavenGems.Resting(d.Id)) return L.Id("ravens.flight.rests", "Raven Flight rests");
            if (p.IsEncumbered())        return L.Id("ravens.flight.heavy", "Too heavy to fly");
            // Eitr is only checked when triggered is false, matching Go, which only spends it
            // then.
            if (!triggered && !p.HaveEitr(GemCost.Eitr(n, p.GetCurrentWeapon())))
            { Hud.instance?.EitrBarEmptyFlash(); return L.Id("gem.spell.no-eitr", "Not enough eitr"); }
            // Plain codes such as "stamina", "no room" and "carried" are not shown to the player;
            // Go recognises them by value.
            if (!p.HaveStamina(GemCost.Of(n, d.P("stamina")))) return "stamina";

            Vector3 from = p.transform.position;
            float range = Range(n);
            Vector3 o = to - from;
            // Example: from the origin with a target 30 m ahead and a range of 20, the destination
            // becomes 20 m ahead.
            if (o.magnitude > range) to = from + o.normalized * range;
            to = Carry.Clear(from, to);
            // A ride shortened below 1 m counts as having no room.
            return Vector3.Distance(from, to) < 1f ? "no room" : null;
        }

        public static bool Go(Node n, Player p, Vector3 to, bool triggered = false)
            { return Go(n, p, to, triggered, null); }
        /// <param name="weapon">the weapon whose damage the landing pecks use, or null</param>
        internal static bool Go(Node n, Player p, Vector3 to, bool triggered, ItemDrop.ItemData weapon)
        {
            GemDef d = n.Def;
            string why = WhyNot(n, p, ref to, triggered);
            // Stamina failures flash the bar. These three codes are stored silently in LastWhy;
            // every other reason is shown on screen through Refuse.
            if (why != null) { if (why == "stamina") Hud.instance?.StaminaBarEmptyFlash();
                if (why == "stamina" || why == "no room" || why == "carried") LastWhy = why;
                else Refuse(p, why); return false; }

            float cost = GemCost.Of(n, d.P("stamina"));
            Vector3 from = p.transform.position;
            float range = Range(n), dist = Vector3.Distance(from, to);
            if (!triggered) p.UseEitr(GemCost.Eitr(n, p.GetCurrentWeapon()));
            p.UseStamina(cost);

            // Flight time grows with the share of full range covered. Example: time 1.2, distance
            // 10 and range 20 give 0.6 seconds; very short hops still take 0.2.
            float secs = Mathf.Max(.2f, d.P("time") * dist / Mathf.Max(1f, range));
            Vector3 a = from, b = to;
            // A straight line with a sine bump that is 0 at both ends and 1.5 m high halfway, at u
            // = 0.5.
            Func<float, Vector3> along = u =>
                Vector3.Lerp(a, b, u) + Vector3.up * 1.5f * Mathf.Sin(u * Mathf.PI);
            // Peck damage is fixed at takeoff and passed to Land.
            var peck = RavenGems.WeaponDamage(n, p, GemCatalog.Value(d, "peck", n.Rank), weapon);

            // Carry runs the end callback even when the ride is broken off, so a ride cut short
            // still lands, pecks and starts the rest.
            if (!Carry.Begin(p, along, secs, _p => Land(n, _p, a, b, peck), true)) return false;

            // Flattened so the effects face along the ground.
            Vector3 head = b - a; head.y = 0;
            RavenLooks.Play(RavenLooks.Look.Hide, a, head, 1f, p, secs + 0.12f);
            RavenLooks.Play(RavenLooks.Look.FlightStart, a + Vector3.up * 1.1f, head, 1f,
                            p, secs, b + Vector3.up * 1f, 12f);
            Flights++;
            LastDistance = dist;
            LastWhy = "";
            return true;
        }

        /// <summary>All pecks dealt on landing, and those of the last landing.</summary>
        public static int Pecked;
        public static int LastLandPecks;
        static void LandPecks(Node n, Player p, HitData.DamageTypes damage)
        {
            GemDef d = n.Def;
            int idle = RavenPool.Idle;
            LastLandPecks = 0;
            // LastLandPecks is reset first, so a landing with no idle ravens reports zero.
            if (idle <= 0) return;
            // One peck per idle raven on each foe, capped by the tunable.
            int perTarget = Mathf.Min(idle, Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("raven.peck-max"))));
            float r = GemCast.Radius(n, d.P("radius"));
            Vector3 o = p.transform.position;
            // Each foe in the radius takes perTarget blows, struck from 2 m above the landing.
            // Example: 5 idle ravens with peck-max 3 give 3 blows per foe; a peck-max of 0 still
            // gives 1.
            foreach (var e in GemRuntime.EnemiesNear(o, r, p))
            {
                RavenLooks.Play(RavenLooks.Look.CloudPeck, RavenGems.Head(e), Vector3.up);
                for (int i = 0; i < perTarget; i++)
                {
                    RavenGems.Blow(n, p, e, damage, o + Vector3.up * 2f);
                    Pecked++;
                    LastLandPecks++;
                }
            }
        }

        static void Land(Node n, Player p, Vector3 a, Vector3 b, HitData.DamageTypes peck)
        {
            // Positions come from where the carry left the player, which is short of b if it was
            // broken off.
            RavenLooks.Play(RavenLooks.Look.FlightEnd, p.transform.position + Vector3.up * .1f, b - a);
            RavenLooks.Play(RavenLooks.Look.Hide, p.transform.position, Vector3.up, 1f, p);
            var kaw = WaveFx.Resolve("sfx_hugin_kaw");
            // The call sound plays only when it resolves and the game is not headless, at half
            // volume.
            if (kaw != null && !Env.Headless)
            {
                var fx = Fx.Local(kaw, p.transform.position, Quaternion.identity);
                if (fx != null)
                    foreach (var src in fx.GetComponentsInChildren<ZSFX>(true)) src.SetVolumeModifier(.5f);
            }
            LandPecks(n, p, peck);
            // The rest starts at landing, so the cooldown counts from the end of the flight.
            RavenGems.StartRest(n, RavenGems.Rest(n));
        }

        [HarmonyPatch(typeof(Player), "Update")]
        static class Release
        {
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                if (RavenFlight.aiming == null) return;
                try
                {
                    // Released once the key has not been held for a moment.
                    if (!(Time.time - RavenFlight.lastHold > 0.12f
                          || (MovementSkills.TestRelease && Time.time - RavenFlight.aimSince > .5f))) return;
                    Node n = RavenFlight.aiming;
                    // The aim is cleared before Go, so a failed or throwing flight does not retry
                    // every frame; the catch clears it too.
                    RavenFlight.aiming = null;
                    // A dead player or a node that stopped working ends the aim without a flight.
                    if (__instance.IsDead() || !n.Works) return;
                    // With triggered left false, Go checks and spends eitr.
                    RavenFlight.Go(n, __instance, RavenFlight.target);
                }
                catch (Exception e) { RavenFlight.aiming = null; Guard.Report("raven flight", e); }
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        static class Exit
        {
            /// <summary>
            /// A session that ends mid-aim leaves no aim behind for the next one.
            /// </summary>
            static void Prefix() { RavenFlight.aiming = null; }
        }
    }
}
