/*
 * Turns the short signal keys of the map dungeons into localized texts and names, and animates
 * their door pieces. HallMapUI records each key it is given and shows its text at the center of
 * the screen. It also names interactable props and describes the lobby portal from the run's
 * status and from whether the local player fell. HallMapGate reads the run's door lift and door
 * state every frame. It moves the door piece to match, and plays sounds, dust, stone puffs and
 * camera shakes on each change of state and while the door moves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.Halls;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    /// <summary>Signal texts of the map dungeons: a signal names a key, the client
    /// translates it in its own language.</summary>
    public static class HallMapUI
    {
        /// <summary>
        /// Only the first forty keys passed to Say are kept, in arrival order. Keys whose text
        /// turns out empty are kept too, and nothing here clears the list.
        /// </summary>
        internal static readonly List<string> Heard = new List<string>();

        /// <summary>
        /// Needs a local player and a non-empty key. The key is recorded before it is translated,
        /// and a key that Message maps to an empty string shows nothing.
        /// </summary>
        public static void Say(string key)
        {
            Player p = Player.m_localPlayer;
            if (p == null || string.IsNullOrEmpty(key)) return;
            if (Heard.Count < 40) Heard.Add(key); // the first forty
            string text = Message(key);
            if (text.Length > 0) p.Message(MessageHud.MessageType.Center, text);
        }

        public static string Message(string key)
        {
            // The count of 2 splits only at the first colon, so a key like "fell:x:y" gives the
            // code "fell" and the argument "x:y". A key with no colon gets an empty argument.
            string[] parts = key.Split(new char[] { ':' }, 2);
            string arg = parts.Length > 1 ? parts[1] : "";
            switch (parts[0])
            {
                case "rejoin": return L.Id("enc.hmap.msg.rejoin", "Back in your run's lobby: the portal leads on");
                case "fellows": return L.Id("enc.hmap.msg.fellows", "Your fellows still fight in this run - you wait in its lobby");
                case "grave": return L.Id("enc.hmap.msg.grave", "Your grave lies in this lobby");
                // Three codes share the one lobby text.
                case "joined":
                case "lobby":
                case "new":
                        return L.Id("enc.hmap.msg.lobby", "The lobby of the halls: build a map in the book, launch it, step through the portal");
                case "full": return L.Id("enc.hmap.msg.full", "The halls have no free place right now");
                case "gate-error": return L.Id("enc.hmap.msg.gate-error", "The halls could not open: the server's log names the cause");
                case "gate-gone": return L.Id("enc.hmap.msg.gate-gone", "The server does not know this entrance: come back to it in a moment");
                case "gate-silent": return L.Id("enc.hmap.msg.gate-silent", "The halls did not answer: is the server running the same Path of Selnotix?");
                case "fallen": return L.Id("enc.hmap.msg.halls-closed", "You fell in these halls: they stay closed to you");
                case "not-party": return L.Id("enc.hmap.msg.not-party", "This dungeon belongs to another party");
                case "no-run": return L.Id("enc.hmap.msg.no-run", "No dungeon is open: build a map in the book and launch it");
                case "failed":
                case "lost": return L.Id("enc.hmap.msg.lost", "The run is lost: nobody of its party is left to fight");
                // The argument fills the name slot, and an empty argument leaves it blank.
                case "left": return string.Format(L.Id("enc.hmap.msg.left", "{0} has left the run"), arg);
                case "you-left": return L.Id("enc.hmap.msg.you-left", "You left the run: it is lost to you");
                case "closed": return L.Id("enc.hmap.msg.closed", "This dungeon is closed");
                case "sealed": return L.Id("enc.hmap.msg.sealed", "The doors seal: clear the room");
                case "cleared": return L.Id("enc.hmap.msg.cleared", "The room is cleared - the doors open");
                case "fell": return string.Format(L.Id("enc.hmap.msg.fell", "{0} has fallen"), arg);
                case "boss":
                    // The argument lists prefab ids joined by '+'. Each id whose prefab has a
                    // Character shows that character's localized name, and any other id shows as
                    // it stands. Two ids "a+b" give "NameA & NameB awakens".
                    IEnumerable<string> names = arg.Split('+').Select(delegate(string id)
                    {
                        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(id) : null;
                        Character c = prefab != null ? prefab.GetComponent<Character>() : null;
                        return c != null ? Localization.instance.Localize(c.m_name) : id;
                    });
                    return string.Format(L.Id("enc.hmap.msg.boss", "{0} awakens"), string.Join(" & ", names.ToArray()));
                case "boss-call": return L.Id("enc.hmap.msg.boss-call", "The guardian calls for help!");
                // The argument is put into the text as it stands: "monolith-wake:2" reads
                // "Monolith 2 of 3 wakes".
                case "monolith-wake": return string.Format(L.Id("enc.hmap.msg.monolith-wake", "Monolith {0} of 3 wakes: its rune guards rise"), arg);
                case "monolith-closed": return string.Format(L.Id("enc.hmap.msg.monolith-closed", "Monolith {0} of 3 closed: its reward awaits at the stone"), arg);
                case "trial": return L.Id("enc.hmap.msg.trial", "The monolith's trial is not closed yet");
                case "victory":
                    int points; // the wire arg is the ascension points the victory sealed
                    // "victory:3" shows the altar text. "victory", "victory:0" and an argument
                    // that is not a number all show the plain "Victory!".
                    return !int.TryParse(arg, out points) || points <= 0 ? L.Id("enc.hmap.msg.victory0", "Victory!") : L.Id("enc.hmap.msg.victory", "Victory! The ascension altar awaits");
                case "altar-taken": return L.Id("enc.hmap.msg.altar-taken", "+2 ascension points");
                case "altar-done": return L.Id("enc.hmap.msg.altar-done2", "You have taken the ascension points of this run. To change class, give back all of its nodes");
                case "class-changed": return L.Id("enc.hmap.msg.class-changed", "Your class is changed");
                case "altar-class-set": return L.Id("enc.hmap.msg.altar-class-set", "To change class, give back all of its nodes");
                case "altar-no-class": return L.Id("enc.hmap.msg.altar-no-class", "No class of your path can be chosen now: swear an oath first");
                case "altar-training": return L.Id("enc.hmap.msg.altar-training", "A map of this level grants no ascension points");
                case "altar-not-earned": return L.Id("enc.hmap.msg.altar-not-earned", "Only those who stood to the end take these ascension points");
                case "altar-not-yet": return L.Id("enc.hmap.msg.altar-not-yet", "The altar wakes when the guardian falls");
                case "class-locked": return L.Id("enc.halls.msg.class-locked", "That class cannot be chosen now");
                case "taken": return L.Id("enc.hmap.msg.taken", "Already taken");
                case "locked": return L.Id("enc.hmap.msg.locked", "The hoard stays sealed while its keeper lives");
                case "guarded": return L.Id("enc.hmap.msg.guarded", "Its guard still stands watch over this rack");
                case "need-pickaxe": return L.Id("enc.hmap.msg.need-pickaxe", "A pickaxe opens the vein");
                case "book-missing": return L.Id("enc.hmap.msg.book-missing", "The book of the halls is not ready in this build");
                case "merchant-missing": return L.Id("enc.hmap.msg.merchant-missing", "The room merchant has nothing to show in this build");
                case "spent": return L.Id("enc.hmap.msg.spent", "This map has already been run");
                // A code not listed above that starts with "altar-", such as "altar-x", gets the
                // points-taken text. Every other unknown code returns an empty string, which Say
                // does not show.
                default: return parts[0].StartsWith("altar-") ? L.Id("enc.hmap.msg.altar-done", "You have taken the ascension points of this run") : "";
            }
        }

        /// <summary>
        /// The Rack kind names a rune monolith only when the prop has a run whose rule at the
        /// prop's cell is "monoliths". A kind outside the switch returns an empty string.
        /// </summary>
        public static string PropName(HallMapProp p)
        {
            switch (p.Kind)
            {
                case HmKind.Book: return L.Id("enc.hmap.prop.book", "Book of the Halls");
                case HmKind.Merchant: return L.Id("enc.hmap.merchant", "Hallvard Stone-Tally");
                case HmKind.Portal: return L.Id("enc.hmap.prop.portal", "Portal into the halls");
                case HmKind.WorldExit: return L.Id("enc.hmap.prop.out", "Way out");
                case HmKind.Exit: return L.Id("enc.hmap.prop.back", "Way back to the lobby");
                case HmKind.Chest: return L.Id("enc.hmap.prop.chest", "Chest");
                case HmKind.Rack: return p.Run != null && p.Run.RuleAt(p.Cell) == "monoliths" ? L.Id("enc.hmap.prop.monolith", "Rune monolith") : L.Id("enc.hmap.prop.rack", "Weapon rack");
                case HmKind.Vein: return L.Id("enc.hmap.prop.vein", "Ore vein");
                case HmKind.Forge: return L.Id("enc.hmap.prop.forge", "Forge with alloys");
                case HmKind.Altar: return L.Id("enc.hmap.prop.altar", "Ascension altar");
            }
            return "";
        }

        /// <summary>True when the local player fell in this run.</summary>
        public static bool Fallen(HallMapRun run)
        {
            Player me = Player.m_localPlayer;
            // Returns false without a local player. The run itself must not be null, since its
            // Dead set is read.
            return me != null && run.Dead.Contains(me.GetPlayerID());
        }

        /// <summary>
        /// The fallen check comes first and overrides only the open states: 2, 3, and 4 while not
        /// Over. A finished status 4 still reads "done" for a player who fell. For example, status
        /// 4 with Over false gives the closed-to-you text to a fallen player and the arena text to
        /// anyone else. Any status other than 1 to 4 reads as closed.
        /// </summary>
        public static string PortalState(HallMapRun run)
        {
            if (Fallen(run) && (run.Status == 2 || run.Status == 3 || (run.Status == 4 && !run.Over))) return L.Id("enc.hmap.portal.fallen", "Closed to you: you fell in these halls");
            switch (run.Status)
            {
                case 2: case 3: return L.Id("enc.hmap.portal.open", "Open: the launched map's dungeon");
                case 4: return run.Over ? L.Id("enc.hmap.portal.done", "The dungeon is done") : L.Id("enc.hmap.portal.won", "Open: the arena of the fallen guardian");
                case 1: return L.Id("enc.hmap.portal.launching", "Opening...");
                default: return L.Id("enc.hmap.portal.closed", "Closed: launch a map from the book");
            }
        }
    }

    /// <summary>Visible dungeon doors: the door piece rises and sinks with the run's door lift, with the
    /// first sound of each list that exists in this build, dust from the seams while it moves, a camera
    /// shake, and a final slam.</summary>
    public class HallMapGate : MonoBehaviour
    {
        /// <summary>
        /// Each list is tried in order by Play, and only its first prefab found in the scene is
        /// spawned.
        /// </summary>
        private static readonly string[] OpenStart = { "sfx_morkhalla_gate_open_start", "sfx_stonedoor_sliding_open", "sfx_metalgate_open" };
        private static readonly string[] Slide = { "sfx_morkhalla_gate_slide", "sfx_stonedoor_sliding_open", "sfx_rock_hit" };
        private static readonly string[] OpenEnd = { "sfx_morkhalla_gate_open_end", "sfx_rock_wall_crumble", "sfx_rock_destroyed" };
        private static readonly string[] CloseStart = { "sfx_metalgate_close", "sfx_stonedoor_sliding_open", "sfx_morkhalla_gate_slide" };
        private static readonly string[] CloseEnd = { "sfx_rock_wall_crumble", "sfx_morkhalla_gate_open_end", "sfx_rock_destroyed" };

        public HallMapRun Run;
        public float Height = 9.9f; // how far the structure's own wall piece rises through its floor, straight up
        public Vector3 Size = new Vector3(8, 9.5f, 0.6f); // centered where it stands, positions its dust emitters
        /// <summary>
        /// The door's local position when it starts. Lift offsets, sound points and dust positions
        /// are all measured from it.
        /// </summary>
        private Vector3 rest;
        private float nextFx; // the slide keeps its own time, so a long struggle plays it again
        private float nextShake; // the door shakes while it moves, not before it starts

        /// <summary>
        /// Spawns the first listed prefab that exists, at the given world point. Nothing plays when
        /// there is no scene or no prefab is found.
        /// </summary>
        private void Play(string[] names, Vector3 at)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            foreach (string name in names)
            {
                GameObject prefab = scene.GetPrefab(name);
                if (prefab != null)
                {
                    UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                    return; // the first one that exists, the rest are fallbacks of this build
                }
            }
        }

        private void Start()
        {
            // The rest position must be taken before MakeRolling runs, because the dust emitter is
            // placed relative to it.
            rest = this.transform.localPosition;
            rolling = MakeRolling();
        }

        private void Update()
        {
            // The door stays where it is until a valid run is set.
            if (Run == null || !Run.Valid) return;
            float lift = Run.DoorLift;
            // The offset is Height times the lift: with the default 9.9, a lift of 0.5 raises the
            // piece 4.95 above rest.
            this.transform.localPosition = rest + Vector3.up * (this.Height * lift);
            int state = Run.Door;
            // States 1 and 3 count as moving and start the open or close sounds. States 2 and 0
            // are the resting ends and get the end sounds.
            bool moving = state == 1 || state == 3;
            // Both points come from rest, not from the moved position, so sounds stay at the door
            // frame while the piece slides. The bottom point also sits 1.2 toward local -z.
            Vector3 top = base.transform.parent.TransformPoint(rest + Vector3.up * (this.Size.y * 0.5f));
            Vector3 bottom = base.transform.parent.TransformPoint(rest + Vector3.down * (this.Size.y * 0.5f) + Vector3.back * 1.2f);
            // The shown field starts at -1, so the first valid frame always enters here, but it
            // plays nothing.
            if (state != this.shown)
            {
                bool first = this.shown < 0;
                this.shown = state;
                if (!first)
                {
                    // The first state seen is the door as it stands: no sound plays for it.
                    if (state == 1) this.Play(HallMapGate.OpenStart, top);
                    else if (state == 3) this.Play(HallMapGate.CloseStart, top);
                    else if (state == 2)
                    {
                        this.Play(HallMapGate.OpenEnd, top);
                    }
                    else if (state == 0)
                    {
                        this.Play(HallMapGate.CloseEnd, bottom);
                        HallMapRun.Fx("vfx_RockDestroyed_large", bottom); // the final slam, once
                        this.Shake(1.2f);
                    }
                }
                // This runs on every change of state, the first one included.
                Physics.SyncTransforms(); // the collider follows the moved door at once
            }
            if (this.rolling != null)
            {
                ParticleSystem.EmissionModule emission = this.rolling.emission;
                // Set every frame, so the rolling dust stops as soon as the door reaches either
                // end.
                emission.enabled = moving;
            }
            if (!moving) return;
            // The field starts at 0, so the first moving frame plays at once, then again every 1.1
            // seconds while the door keeps moving.
            if (Time.time >= this.nextFx)
            {
                this.nextFx = Time.time + 1.1f;
                this.Play(HallMapGate.Slide, top);
                // The slide emitter, a spread of stone puffs level with the rising face.
                foreach (float i in new float[] { -Size.x * 0.45f, Size.x * 0.45f })
                {
                    // With the default width of 8, the two puffs sit 3.6 either side of center, at
                    // the top edge of the rest frame and 0.6 toward local -z.
                    HallMapRun.Fx("vfx_Place_stone_wall_4x2", base.transform.parent.TransformPoint(rest + new Vector3(i, Size.y * 0.5f, -0.6f)));
                }
                // Dust pouring from the seam along the floor.
                // `-Size.y*0.5f + 0.1f` settles the puffs onto the floor the door sinks into.
                foreach (float i in new float[] { -2.5f, 0, 2.5f })
                {
                    // With the default height of 9.5, the puffs sit at -4.65, just above the floor
                    // edge.
                    HallMapRun.Fx("vfx_RockHit", base.transform.parent.TransformPoint(rest + new Vector3(i, -Size.y * 0.5f + 0.1f, -0.9f)));
                }
            }

            if (Time.time >= this.nextShake)
            {
                // Opening shakes at 0.55 and closing at 0.4, every 0.45 seconds. The closing slam
                // alone uses 1.2.
                this.nextShake = Time.time + 0.45f;
                this.Shake(state == 1 ? 0.55f : 0.4f);
            }
        }

        private void Shake(float strength)
        {
            GameCamera cam = GameCamera.instance;
            // The shake starts at the door's current position and reaches 26 units.
            if (cam != null) cam.AddShake(transform.position, 26f, strength, false);
        }

        /// <summary>A dust material borrowed from the game's stone effects, or a plain one when none is found.</summary>
        internal static Material SoftDust()
        {
            // Checks the three prefabs in order and takes the first particle renderer whose shared
            // material has a main texture. The plain white material is used only when none
            // qualifies or there is no scene.
            ZNetScene scene = ZNetScene.instance;
            if (scene != null)
            {
                foreach (string name in new string[] { "vfx_Place_stone_wall_4x2", "vfx_RockHit", "vfx_RockDestroyed" })
                {
                    GameObject prefab = scene.GetPrefab(name);
                    if (prefab == null) continue;
                    foreach (ParticleSystemRenderer r in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    {
                        if (r.sharedMaterial != null && r.sharedMaterial.mainTexture != null)
                        {
                            return r.sharedMaterial;
                        }
                    }
                }
            }
            return HallsProp.Mat("PT hmap gate dust", Color.white);
        }

        /// <summary>The dust rolling from the seam while the door moves.</summary>
        private ParticleSystem MakeRolling()
        {
            // The emitter hangs from the door's parent, not the door, so it stays at the seam
            // while the piece rises and sinks.
            GameObject go = new GameObject("PT_HMapGateDust");
            go.transform.SetParent(base.transform.parent, false);
            // at the bottom seam
            go.transform.localPosition = rest + new Vector3(0, -this.Size.y * 0.5f + 0.15f, -0.9f);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 3.2f);
            main.startSpeed = 0f; // all the motion comes from the velocity over lifetime
            main.startSize = new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
            main.maxParticles = 300;
            main.startColor = new Color(0.55f, 0.52f, 0.47f, 0.35f);
            // World space leaves puffs already emitted where they were born, instead of dragging
            // them along with the parent.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 45f;
            // The emitter starts silent, and Update switches it on only while the door moves.
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // The emitting box is as wide as the door, so dust comes from the whole seam.
            shape.scale = new Vector3(this.Size.x, 0.2f, 0.5f);
            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            vel.enabled = true; vel.space = ParticleSystemSimulationSpace.Local;
            vel.x = new ParticleSystem.MinMaxCurve(-0.6f, 0.6f);
            vel.y = new ParticleSystem.MinMaxCurve(0.02f, 0.15f);
            // The drift runs toward local -z, the same side the emitter is offset to, with only a
            // slight rise.
            vel.z = new ParticleSystem.MinMaxCurve(-2.2f, -0.6f);
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient grad = new Gradient();
            // Alpha fades in over the first 15 percent of a puff's life, then fades out to zero at
            // its end, so no puff pops in or out.
            grad.SetKeys(new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            // Each puff grows from 0.6 to 2 times its start size over its life.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 2f));
            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            if (r != null)
            {
                // The material is looked up by the first gate that builds an emitter and is then
                // shared by every gate.
                if (dust == null) dust = HallMapGate.SoftDust();
                r.sharedMaterial = dust; r.renderMode = ParticleSystemRenderMode.Billboard;
            }
            return ps;
        }
        /// <summary>
        /// The value -1 means no door state has been seen yet.
        /// </summary>
        private int shown = -1;
        private static Material dust;
        private ParticleSystem rolling;
    }
}
