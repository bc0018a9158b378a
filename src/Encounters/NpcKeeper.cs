/*
 * KeeperModel dresses each keeper prop made in the halls with the Oathkeeper body from NpcBody. It
 * adds an NpcActor tuned for her, removes the old body and fits the prop's box collider to the new
 * height. NpcFooting is attached per npc with a Rules object and checks his ground on a timer. On
 * the owner, it runs a nearest-spot search spread over frames and moves him to the first spot that
 * fits. Its static half keeps a table of mark kinds that follow a body, and a Watcher added to
 * Game at start removes such marks near the local player once they stay empty for Missing seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree.Encounters
{
    // The keeper prop in the halls wears the Oathkeeper's model (NpcBody);
    // where that cannot be made, the prop keeps the body it had.
    public static class KeeperModel
    {
        [HarmonyPatch(typeof(HallsProp), "Make")]
        private static class Dress
        {
            /// <summary>
            /// Runs after HallsProp.Make and acts only on keeper props; other props keep what Make
            /// gave them.
            /// </summary>
            private static void Postfix(HallsProp __result)
            {
                if (__result == null || __result.Kind != PropKind.Keeper)
                {
                    return;
                }
                __result.Body = KeeperModel.On(__result.transform, __result.Body);
            }
        }

        public static GameObject On(Transform prop, GameObject old)
        {
            try
            {
                var body = NpcBody.Make(prop, NpcBody.Oaths);
                if (body == null)
                {
                    return old;
                }
                // she stands within 12 m, greets at 6 and waves again past 10
                var actor = NpcBody.Rig(body).gameObject.AddComponent<NpcActor>();
                actor.StandRange = 12;
                actor.GreetRange = 6;
                actor.ByeRange = 10;
                actor.TalkEvery = 16;
                // The old body is destroyed only once the new one exists, and never when both are
                // the same object.
                if (old != null && old != body)
                {
                    UnityEngine.Object.Destroy(old);
                }
                var box = prop.GetComponent<BoxCollider>();
                if (box != null)
                {
                    // The box becomes 1.1 m square and as tall as the standing height of 2.4 m. It
                    // is centred at 1.2 m, so its bottom sits at the prop's origin.
                    box.size = new Vector3(1.1f, NpcBody.Oaths.Height, 1.1f);
                    box.center = new Vector3(0, NpcBody.Oaths.Height / 2, 0);
                }
                return body;
            }
            catch (Exception e)
            {
                // On any exception, the prop keeps its old body.
                LogOnce.Say("[Oathkeeper]", "model: " + e.Message, true);
                return old;
            }
        }

    }

    // Keeps a spawned npc on the ground: his footing is checked, and when it
    // is bad (under water, inside something, on a cliff) the owner searches
    // nearby for a spot that fits his rules and moves him there.
    //
    // And marks of a kind that follows a body are taken off the map when no
    // body of that kind stands at them any more.
    public sealed class NpcFooting : MonoBehaviour
    {
        // how far off the ground, or under the water line, still counts
        internal const float Wet = 0.3f;
        // the most the ground 1.5 m around him may differ from under him
        internal const float Cliff = 2.0f;
        // the radius around the player marks are checked in, the radius a body
        // is looked for around a mark, and the seconds a mark must stand empty
        // before it goes
        internal const float Near = 40f, Gone = 25f, Missing = 10f;
        // points tried before the search hands over to the next frame
        internal const int Budget = 150;
        /// <summary>
        /// Time of the previous Ghosts run. Zero means it has not run yet.
        /// </summary>
        private static float ghostAt;

        // marks taken off the map so far
        internal static int GhostsTaken;

        private ZNetView nview;
        private Rules rules;
        private float nextAt;
        /// <summary>
        /// Counts only the checks that reached loaded ground. The first 20 run a second apart, and
        /// later ones every 5 s.
        /// </summary>
        private int checks;
        /// <summary>
        /// True while a Search coroutine runs, so Check never starts a second one.
        /// </summary>
        private bool searching;
        /// <summary>
        /// Earliest time Check may start a new search after a failed one.
        /// </summary>
        private float retryAt;

        // true while his footing is good; Bad says what is wrong with it
        public bool Settled { get; private set; }
        public string Bad { get; private set; } = "";
        public int Checks => checks;

        // ========== the movable one ==========

        // every footing alive
        public static readonly List<NpcFooting> All = new List<NpcFooting>();

        public sealed class Rules
        {
            public float Footprint = 1.5f;        // the radius the ground is tested at around him
            public float Slope = 1.2f;            // the most the ground may differ across it
            public float Reach = 64f;             // how far it will look
            public float Step = 2f;               // between candidate points
            // may he stand at a spot (the second argument: on the pass that
            // may clear grown things)
            public Func<Vector3, bool, bool> Allowed;
            // a second pass that ignores what stands in the way and clears
            // the grown things around the spot it takes
            public bool ClearWild;
            /// <summary>
            /// Moved gets the old position, the new position and the reason. NoSpot gets the reason
            /// when no spot exists within Reach, and Waits gets it when dry land lies in zones not
            /// yet loaded.
            /// </summary>
            public Action<NpcFooting, Vector3, Vector3, string> Moved;
            public Action<NpcFooting, string> NoSpot;
            public Action<NpcFooting, string> Waits;
        }

        public static NpcFooting Attach(GameObject go, Rules r)
        {
            // Reuses a component already on the object. A null rule set becomes the defaults, and
            // without a ZNetView, Update never checks.
            var f = go.GetComponent<NpcFooting>() ?? go.AddComponent<NpcFooting>();
            f.rules = r ?? new Rules();
            f.nview = go.GetComponent<ZNetView>();
            return f;
        }

        void OnEnable()
        {
            // Guarded so that enabling the component again never lists it twice in All.
            if (!All.Contains(this))
            {
                All.Add(this);
            }
        }
        void OnDisable() => All.Remove(this);

        // check again at once, and search again if need be
        public void Recheck()
        {
            // Zeroing both times makes the next Update check at once and lets a failed search run
            // again without waiting.
            nextAt = 0;
            retryAt = 0;
        }

        void Update()
        {
            if (Time.time < nextAt || nview == null || !nview.IsValid() || rules == null)
            {
                return;
            }
            // The next time is set before Check runs, so a check that throws still waits its
            // interval.
            nextAt = Time.time + (checks < 20 ? 1f : 5f);
            try { Check(); }
            catch (System.Exception e) { LogOnce.Say("[Npc]", "footing: " + e.Message, true); }
        }

        private void Check()
        {
            var zdo = nview.GetZDO();
            var z = ZoneSystem.instance;
            if (zdo == null || z == null)
            {
                return;
            }
            // follow the synced position first
            var synced = zdo.GetPosition();
            // Only a horizontal gap over 0.5 m makes him jump to the synced position and rotation.
            // This way the checks below test where the ZDO says he is.
            if (Utils.DistanceXZ(synced, transform.position) > 0.5f)
            {
                transform.SetPositionAndRotation(synced, zdo.GetRotation());
            }
            var feet = transform.position;
            // high above the world (a dungeon) is taken as settled
            if (feet.y > 3000f)
            {
                Settled = true;
                Bad = "";
                return;
            }
            // An unloaded zone or a missing ground height leaves Settled and Bad as they were, and
            // does not count as a check.
            if (!z.IsZoneLoaded(feet) || !z.GetGroundHeight(feet, out var g))
            {
                return;
            }
            checks++;
            // Feet more than Wet (0.3 m) above or below the ground are put on it, and only a drop
            // of more than 1 m is logged. Only the owner writes the new position to the ZDO.
            if (Mathf.Abs(g - feet.y) > Wet)
            {
                if (feet.y < g - 1f)
                {
                    Plugin.Log?.LogInfo("[Npc] " + name + " was " + (g - feet.y).ToString("0.0") + " m under the ground at " +
                        feet.x.ToString("0") + "," + feet.z.ToString("0") + " - up on it");
                }
                feet.y = g;
                transform.position = feet;
                if (nview.IsOwner())
                {
                    zdo.SetPosition(feet);
                }
            }
            // Bad is empty exactly when nothing is wrong, so Settled follows it directly.
            Bad = Why(feet, g) ?? "";
            Settled = Bad.Length == 0;
            if (Settled || !nview.IsOwner() || searching || Time.time < retryAt)
            {
                return;
            }
            searching = true;
            StartCoroutine(Search(Bad));
        }

        private static int BlockMask => LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");

        string Why(Vector3 feet, float g)
        {
            var z = ZoneSystem.instance;
            // Water is judged on the ground height. Ground more than 0.3 m below the water level
            // counts as under water, wherever his feet are.
            if (g < z.m_waterLevel - Wet)
            {
                return "under water (" + (z.m_waterLevel - g).ToString("0.0") + " m)";
            }
            string what;
            if (Inside(feet, transform, out what))
            {
                return "inside " + what;
            }
            // low keeps the largest ground difference between his feet and eight points 1.5 m
            // around him, one every 45 degrees; points without ground are skipped. A 2.5 m drop on
            // one side makes a cliff, but exactly 2.0 m does not.
            float low = 0;
            for (int i = 0; i < 8; i++)
            {
                var a = i * Mathf.PI / 4;
                var p = feet + new Vector3(Mathf.Cos(a) * 1.5f, 0, Mathf.Sin(a) * 1.5f);
                if (z.GetGroundHeight(p, out var h))
                {
                    low = Mathf.Max(low, Mathf.Abs(h - g));
                }
            }
            return low > Cliff ? "on a cliff (" + low.ToString("0.0") + " m over 1.5 m)" : null;
        }

        // Does a spot fit the rules: loaded ground above the water, level
        // enough all around, nothing in the way (unless wild), and allowed.
        public static bool Fits(Vector3 at, Rules r, Transform self, bool wild, out float g)
        {
            var z = ZoneSystem.instance;
            g = 0;
            if (z == null || !z.IsZoneLoaded(at) || !z.GetGroundHeight(at, out g))
            {
                return false;
            }
            // The centre must stand 0.5 m above the water, while the ring points need only Wet,
            // 0.3 m. With the default rules, each ring point 1.5 m out may differ from the centre
            // by at most 1.2 m.
            if (g < z.m_waterLevel + 0.5f)
            {
                return false;
            }
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4, h;
                var p = at + new Vector3(Mathf.Cos(a) * r.Footprint, 0, Mathf.Sin(a) * r.Footprint);
                if (!z.GetGroundHeight(p, out h) || Mathf.Abs(h - g) > r.Slope || h < z.m_waterLevel + Wet)
                {
                    return false;
                }
            }
            // Obstacles and Allowed are tested at ground height, not at the y passed in. The wild
            // pass skips the obstacle test.
            var at2 = new Vector3(at.x, g, at.z);
            string what;
            return (wild || !Inside(at2, self, out what)) && (r.Allowed == null || r.Allowed(at2, wild));
        }

        // Is anything solid, other than his own parts, standing in his body?
        public static bool Inside(Vector3 feet, Transform self, out string what)
        {
            what = "";
            // With its 0.35 m radius, the capsule covers from 0.25 to 1.95 m above the feet.
            var mask = BlockMask;
            // a capsule, upright from his feet
            int n = Physics.OverlapCapsuleNonAlloc(
                feet + Vector3.up * 0.6f, feet + Vector3.up * 1.6f, 0.35f,
                overlap, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var c = overlap[i];
                if (Counts(c, self))
                {
                    what = Name(c);
                    return true;
                }
            }
            // A collider hit from above that a ray up from his middle does
            // not hit has that middle inside it.
            var mid = feet + Vector3.up * 1.1f;
            // The ray starts 80 m above his middle and travels 79.95 m, stopping 0.05 m short of
            // it. Only colliders reaching above his middle can be hit.
            n = Physics.RaycastNonAlloc(
                mid + Vector3.up * 80, Vector3.down, rays, 79.95f, mask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var c = rays[i].collider;
                // Collider.Raycast from a point inside a convex or primitive collider finds no
                // surface, so a miss upward takes the middle as enclosed.
                if (Counts(c, self) && !c.Raycast(new Ray(mid, Vector3.up), out _, 80f))
                {
                    what = Name(c);
                    return true;
                }
            }
            return false;
        }

        private static bool Counts(Collider c, Transform self)
        {
            // Triggers, colliders on a rigidbody and his own children never count as something he
            // stands in.
            return c != null && !c.isTrigger && c.attachedRigidbody == null &&
                (self == null || !c.transform.IsChildOf(self));
        }

        private static string Name(Collider c)
        {
            var z = c.GetComponentInParent<ZNetView>();
            // Prefers the networked object's name without (Clone); otherwise it uses the
            // collider's own object name.
            return z != null ? z.gameObject.name.Replace("(Clone)", "") : c.gameObject.name;
        }

        /// <summary>
        /// Shared buffers for the non-allocating queries. Each query fills at most 32 results.
        /// </summary>
        private static readonly Collider[] overlap = new Collider[32];
        private static readonly RaycastHit[] rays = new RaycastHit[32];

        // Looks for the nearest spot within Reach that fits his rules, a few
        // points a frame, and moves him there.
        private IEnumerator Search(string why)
        {
            // here is taken at the start, and the offsets and the final log are measured from it.
            Vector3 here = transform.position;
            var r = rules;
            var o = new List<Vector2>();
            // Offsets lie on a Step grid inside a circle of radius Reach, leaving out the centre.
            // The defaults of 64 and 2 give 32 cells each way and about 3,200 points.
            int cells = Mathf.CeilToInt(r.Reach / r.Step);
            for (int x = -cells; x <= cells; x++)
            {
                for (int z = -cells; z <= cells; z++)
                {
                    var p = new Vector2(x * r.Step, z * r.Step);
                    if (p.sqrMagnitude > 0.01f && p.sqrMagnitude <= r.Reach * r.Reach)
                    {
                        o.Add(p);
                    }
                }
            }
            // nearest first
            o.Sort((a, b) => a.sqrMagnitude.CompareTo(b.sqrMagnitude));
            // the plain pass first, then, if allowed, the one that may clear grown things
            Vector3? to = null;
            bool cleared = false;
            int unloadedLand = 0, budget = 0;
            // With ClearWild the list is walked twice, the plain pass first, so any plain spot
            // beats a nearer one that needs clearing.
            foreach (bool wild in r.ClearWild ? new[] { false, true } : new[] { false })
            {
                foreach (var p in o)
                {
                    // hand over every Budget points, and stop if he is gone or no longer ours
                    if (++budget % Budget == 0)
                    {
                        // budget runs on across both passes, so a frame is handed over every 150
                        // points wherever they fall.
                        yield return null;
                        if (this == null || nview == null || !nview.IsValid() || !nview.IsOwner())
                        {
                            // Clearing searching lets a later Check start again.
                            searching = false;
                            yield break;
                        }
                    }
                    var at = new Vector3(here.x + p.x, 0, here.z + p.y);
                    if (!ZoneSystem.instance.IsZoneLoaded(at))
                    {
                        // dry land not loaded yet is counted: the search waits for it
                        if (!wild && Encounter.LandFits(at, r.Footprint, r.Slope, out _))
                        {
                            // Counted only on the plain pass, so points seen twice are counted
                            // once.
                            unloadedLand++;
                        }
                        continue;
                    }
                    if (Fits(at, r, transform, wild, out var g))
                    {
                        to = new Vector3(at.x, g, at.z);
                        // cleared records whether the spot came from the wild pass, which decides
                        // the clearing below.
                        cleared = wild;
                        break;
                    }
                }
                if (to != null)
                {
                    break;
                }
            }

            searching = false;
            // this == null uses Unity's check, which is true once the component is destroyed.
            if (this == null || nview == null || !nview.IsValid())
            {
                yield break;
            }
            // only the owner moves him
            if (!nview.IsOwner())
            {
                yield break;
            }
            if (to == null)
            {
                // dry land in zones not yet loaded: try again sooner
                if (unloadedLand > 0)
                {
                    // The retry comes after 30 s when dry land lies beyond the loaded zones, and
                    // after 120 s when it does not. Check tests retryAt before it searches.
                    retryAt = Time.time + 30f;
                    LogOnce.Say("[Npc]", name + " at " + here.x.ToString("0") + "," + here.z.ToString("0") +
                        " " + why + ": no good spot in the loaded zones, dry land further (" + unloadedLand + " points) - later", false);
                    r.Waits?.Invoke(this, why);
                }
                else
                {
                    retryAt = Time.time + 120f;
                    Plugin.Log?.LogWarning("[Npc] " + name + " at " + here.x.ToString("0") + "," + here.z.ToString("0") +
                        " " + why + ": no good spot within " + r.Reach.ToString("0") + " m");
                    r.NoSpot?.Invoke(this, why);
                }
                yield break;
            }
            // Grown things are cleared within Footprint + 2 m, 3.5 m by default, and only when the
            // spot came from the wild pass.
            var cleans = cleared ? Encounter.ClearWild(to.Value, r.Footprint + 2f) : 0;
            transform.position = to.Value;
            // The transform and the ZDO get the same spot, so the next Check's synced-position
            // step finds no gap.
            nview.GetZDO().SetPosition(to.Value);
            Plugin.Log?.LogInfo("[Npc] " + name + " at " + here.x.ToString("0") + "," + here.z.ToString("0") +
                " " + why + " - moved to " + to.Value.x.ToString("0") + "," + to.Value.z.ToString("0") +
                " (" + Utils.DistanceXZ(here, to.Value).ToString("0") + " m)" +
                (cleared ? ", grown things cleared " + cleans : ""));
            // Settled is set here without waiting for the next Check.
            Bad = "";
            Settled = true;
            r.Moved?.Invoke(this, here, to.Value, why);
        }

        // ========== marks whose body is gone ==========

        // A kind of mark that goes when no body of it stands there;
        // standsNear(at, radius) says whether one does.
        public static void MarkFollowsBody(Pins.Kind kind, Func<Vector3, float, bool> standsNear)
        {
            // Registering a kind again replaces its test.
            bodies[kind] = standsNear;
        }

        // Once a second: a mark of such a kind near the local player, in a
        // loaded zone, with no body at it for Missing seconds, is taken off
        // the map.
        static void Ghosts()
        {
            var me = Player.m_localPlayer;
            var z = ZoneSystem.instance;
            if (me == null || z == null || bodies.Count == 0)
            {
                return;
            }
            // seconds since the last run, at most two
            float since = ghostAt > 0 ? Mathf.Min(Time.time - ghostAt, 2f) : 1f;
            // since is the time added to each empty mark. It is one second on the first run and at
            // most two later, so a single long pause cannot clear a mark on its own.
            ghostAt = Time.time;
            var feet = me.transform.position;
            // high above the world (a dungeon) nothing is counted
            if (feet.y > 3000f)
            {
                // The counts are dropped, so empty time starts from zero after the player comes
                // back down.
                missing.Clear();
                return;
            }
            foreach (var kv in bodies)
            {
                foreach (var mark in Pins.Ids(kv.Key))
                {
                    // A mark has its count reset when it has no place, lies more than Near (40 m)
                    // from the player, sits in an unloaded zone, or has a body within Gone (25 m).
                    if (!Pins.Where(mark, out var place) || Utils.DistanceXZ(feet, place) > Near ||
                        !z.IsZoneLoaded(new Vector3(place.x, 0, place.z)) || kv.Value(place, Gone))
                    {
                        missing.Remove(mark);
                        continue;
                    }
                    missing.TryGetValue(mark, out var away);
                    away += since;
                    missing[mark] = away;
                    // At one run a second, an empty mark is removed after about ten runs.
                    if (away < Missing)
                    {
                        continue;
                    }
                    missing.Remove(mark);
                    GhostsTaken++;
                    Pins.Note(kv.Key, mark, place, 0, "", false, true, Pins.Overlay.None, false);
                    Plugin.Log?.LogInfo("[Npc] mark " + mark + " at " +
                        place.x.ToString("0") + "," + place.z.ToString("0") + ": nothing stands there - taken off the map");
                }
            }
        }

        private static readonly Dictionary<Pins.Kind, Func<Vector3, float, bool>> bodies
            = new Dictionary<Pins.Kind, Func<Vector3, float, bool>>();
        /// <summary>
        /// Seconds each mark has been seen empty, keyed by mark id.
        /// </summary>
        private static readonly Dictionary<string, float> missing = new Dictionary<string, float>();

        // Runs the mark check once a second.
        private sealed class Watcher : MonoBehaviour
        {
            private float next;
            void Update()
            {
                if (Time.time < next)
                {
                    return;
                }
                next = Time.time + 1f;
                try { Ghosts(); }
                catch (System.Exception e) { LogOnce.Say("[Npc]", "marks: " + e.Message, true); }
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class Run
        {
            private static void Postfix(Game __instance)
            {
                // This check keeps a second Game.Start from adding a second Watcher.
                if (__instance.GetComponent<Watcher>() == null)
                {
                    __instance.gameObject.AddComponent<Watcher>();
                }
            }
        }
    }
}
