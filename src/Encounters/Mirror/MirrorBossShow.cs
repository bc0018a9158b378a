using System;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace PassiveTree.Encounters.Mirror
{
    /// <summary>
    /// The boss sends itself to the people for whom it is real.
    ///
    /// A mirror shows reflections, so the boss caused no visible change at all. What it must dodge,
    /// it never sees coming; and what reaches it -- a sword, an arrow, two thousand damage -- registers
    /// as nothing, because it is not in the world the bow is pointed at. So its every move is sent to
    /// the people who can actually see it, the way MirrorSink already stages its sound: light for the
    /// move, the cast and its timing for the dodge, and among our friends' reflections as well as our
    /// own, which is exactly the pairing a summoned swordsman is fought in. A soul raised by a sword in
    /// the ground is there for everyone on the boss's side, so its birth and its going are sent everyone
    /// there too -- without that the room is emptier and we die to unseen arrows.
    /// </summary>
    public static class MirrorBossShow
    {
        public enum Kind
        {
            FanWindup, WaveWindup, Wave, StepDown, StepMark, StepUp, Guard, GuardHit, Images,
            Prison, BeamWindup, Beam, Clouds, Storm, Plant, Soul, HuntFog, HuntWindup, HuntStrike, HuntEnd,
            StormAway,
        }

        private const string Rpc = "PoV_MirrorBossShow";
        public const float BeamTick = 0.25f;

        /// <summary>The mirror's family: what moves in the glass belongs to the Reflection that stands before the bed in the warm room.</summary>
        public const DangerTheme Theme = DangerTheme.Spirit;

        private static ZRoutedRpc registered;
        public static int Sent, Shown, WaveHits, BeamHits, Souls;

        private static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            registered = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, (long sender, ZPackage pkg) =>
            {
                try { Receive(pkg); }
                catch (Exception e) { LogOnce.Forget("mirror-boss-show"); LogOnce.Say("mirror-boss-show", "[Mirror] show: " + e.Message); }
            });
        }

        /// <summary>
        /// Sent to one boss's fight at a time, so it goes everyone and is shown only to those for whom
        /// the boss exists. <paramref name="a"/> and <paramref name="b"/> mean different things by kind:
        /// a radius and a width, or a damage and a push force.
        /// </summary>
        public static void Send(Kind k, Character who, Vector3 at, Vector3 dir, float seconds, float a = 0f, float b = 0f, string text = "")
        {
            Register();
            ZPackage pkg = new ZPackage();
            pkg.Write((int)k);
            pkg.Write(who != null && who.m_nview != null && who.m_nview.IsValid() ? who.GetZDOID() : ZDOID.None);
            pkg.Write(at);
            pkg.Write(dir);
            pkg.Write(seconds);
            pkg.Write(a);
            pkg.Write(b);
            pkg.Write(text ?? "");
            Sent++;
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, new object[] { pkg });
            else { pkg.SetPos(0); Receive(pkg); }
        }

        private static Character Actor(ZDOID id)
        {
            if (id == ZDOID.None || ZNetScene.instance == null) return null;
            GameObject go = ZNetScene.instance.FindInstance(id);
            return go != null ? go.GetComponent<Character>() : null;
        }

        private static void Receive(ZPackage pkg)
        {
            Kind k = (Kind)pkg.ReadInt();
            ZDOID id = pkg.ReadZDOID();
            Vector3 at = pkg.ReadVector3();
            Vector3 dir = pkg.ReadVector3();
            float seconds = pkg.ReadSingle();
            float a = pkg.ReadSingle();
            float b = pkg.ReadSingle();
            string text = pkg.ReadString();
            if (Env.Headless) return;

            Character who = Actor(id);
            MirrorBoss.Body body = who != null ? who.GetComponent<MirrorBoss.Body>() : null;
            bool seen = who != null ? MirrorRules.Seen(who) : SeenAt(at);
            if (!seen) return;
            Shown++;

            switch (k)
            {
                case Kind.FanWindup:
                    if (body != null) body.Flare(seconds);
                    MirrorSound.Play(MirrorSound.DrawnRush, at + Vector3.up * 1.6f, vol: .8f, pitch: 1.35f);
                    break;

                case Kind.WaveWindup:
                    GroundTelegraph.Windup(at, a, seconds, Theme, 0, null);
                    MirrorSound.Play(MirrorSound.GrowGlass, at, vol: .9f, pitch: .7f);
                    MirrorSound.Play(MirrorSound.Spin, at, vol: .6f, pitch: .8f, delay: .4f);
                    break;

                case Kind.Wave:
                    GameObject ring = new GameObject("PoV_MirrorWave");
                    ring.AddComponent<WaveRing>().Begin(who, at, r: 9f, seconds: seconds, dmg: a, force: b);
                    MirrorSound.Play(MirrorSound.Shatter, at + Vector3.up, vol: 1, pitch: .9f);
                    MirrorSound.Play(MirrorSound.SpinEnd, at + Vector3.up, vol: .9f, pitch: .8f);
                    Fx("vfx_ice_destroyed", at + Vector3.up * .8f, 2.2f);
                    break;

                case Kind.StepDown:
                    MirrorSink.Play("PoV_MirrorBoss", at, () => at + Vector3.down * .3f, boss: false, swallowed: null, loud: .9f, seconds: seconds);
                    MirrorSound.Play(MirrorSound.StepGlass, at + Vector3.up, vol: .9f, pitch: .8f);
                    break;

                case Kind.StepMark:
                    GroundTelegraph.Windup(at, a, seconds, Theme, 0, null);
                    MirrorSound.Play(MirrorSound.Shape, at, vol: 1, pitch: .7f);
                    break;

                case Kind.StepUp:
                    MirrorSink.Play("PoV_MirrorBoss", at, () => at + Vector3.down * .3f, boss: false, swallowed: null, back: true, loud: .9f, seconds: seconds);
                    MirrorSound.Play(MirrorSound.StepGlass, at + Vector3.up, vol: 1, pitch: 1.1f, delay: Mathf.Max(0, seconds - .2f));
                    break;

                case Kind.Guard:
                    GroundTelegraph.Zone(at, 2f, seconds, Theme, 0, null);
                    MirrorSound.Play(MirrorSound.GrowGlass, at + Vector3.up, vol: 1, pitch: .9f);
                    MirrorSound.Play(MirrorSound.GrowDone, at + Vector3.up, vol: .8f, pitch: 1.1f, delay: .2f);
                    Fx("vfx_ice_hit", at + Vector3.up * 1.4f, 1.6f);
                    break;

                case Kind.GuardHit:
                    if (Time.time - lastChime > .15f)
                    {
                        lastChime = Time.time;
                        MirrorSound.Play(MirrorSound.StepGlass, at, vol: .7f, pitch: 1.4f);
                        Fx("vfx_ice_hit", at, .8f);
                    }
                    break;

                case Kind.Images:
                    MirrorSound.Play(MirrorSound.WaveLast, at + Vector3.up, vol: 1, pitch: .8f);
                    MirrorSound.Play(MirrorSound.Shatter, at + Vector3.up, vol: .7f, pitch: 1.2f, delay: .8f);
                    Fx("vfx_ice_destroyed", at + Vector3.up * 1.2f, 1.5f);
                    break;

                case Kind.Prison:
                    GroundTelegraph.Zone(at, a, seconds + .6f, Theme, 0, null);
                    MirrorSound.Play(MirrorSound.Grow, at, vol: 1, pitch: .8f);
                    MirrorSound.Play(MirrorSound.GrowGlass, at, vol: 1, pitch: .7f, delay: .5f);
                    MirrorSound.Play(MirrorSound.GrowGlass, at, vol: .8f, pitch: 1.2f, delay: .75f);
                    break;

                case Kind.BeamWindup:
                    for (int i = 1; i <= 3; i++)
                        GroundTelegraph.Windup(at + dir * (a * i / 3.2f), 1.6f, seconds, Theme, 0, null);
                    MirrorSound.Play(MirrorSound.Spin, at + Vector3.up * 1.5f, vol: .9f, pitch: .7f);
                    break;

                case Kind.Beam:
                    GameObject beam = new GameObject("PoV_MirrorBeam");
                    beam.AddComponent<BeamSweep>().Begin(who, at, dir, seconds, a, b);
                    MirrorSound.Play(MirrorSound.DrawnRush, at + Vector3.up * 1.5f, vol: 1, pitch: .7f);
                    MirrorSound.Play(MirrorSound.Spin, at + Vector3.up * 1.5f, vol: .8f, pitch: 1.1f);
                    break;

                case Kind.Clouds:
                    MirrorSound.Play(MirrorSound.HazeCall, at + Vector3.up * 1.5f, vol: 1, pitch: .8f);
                    MirrorSound.Play(MirrorSound.FarVoice, at + Vector3.up * 2f, vol: .8f, pitch: .6f, delay: .5f);
                    if (body != null) body.Flare(.9f);
                    break;

                case Kind.Storm:
                    MirrorSound.Play(MirrorSound.StormRise, at + Vector3.up, vol: 1, pitch: .8f);
                    MirrorSound.Play(MirrorSound.Swish, at + Vector3.up * 1.5f, vol: 1, pitch: .7f, delay: .3f);
                    if (body != null) body.Flare(seconds);
                    break;

                case Kind.StormAway:
                    MirrorSound.Play(MirrorSound.StormRise, at + Vector3.up, vol: 1, pitch: 1.15f);
                    MirrorSound.Play(MirrorSound.Swish, at + Vector3.up * 1.5f, vol: 1, pitch: .9f, delay: .2f);
                    break;

                case Kind.Plant:
                    MirrorSound.Play(MirrorSound.Plant, at, vol: 1, pitch: .8f, delay: .5f);
                    MirrorSound.Play(MirrorSound.PlantHum, at + Vector3.up, vol: 1, pitch: 1, delay: .6f);
                    GroundTelegraph.Zone(at, 3.2f, seconds, Theme, 0, null);
                    Fx("vfx_ice_hit", at + Vector3.up * .3f, 2f);
                    if (Player.m_localPlayer != null)
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                            L.Id("enc.mirror.plant.slay", "The sword is in the ground: slay what its souls raised"));
                    break;

                case Kind.Soul:
                    // Hatched over the summoner's own pose, whatever the boss has become, for whoever
                    // can see that summoner. What it is called follows the map the sword is raised on.
                    Character sink = who;
                    Vector3 top = at;
                    MirrorSink.Play(text.Length > 0 ? text : "PoV_MirrorBoss", at, () => sink != null ? sink.GetCenterPoint() + Vector3.up * .4f : top + Vector3.up * 1.5f,
                        boss: false, swallowed: null, back: true, loud: 1f, seconds: seconds);
                    Souls++;
                    break;

                case Kind.HuntFog:
                    MirrorSound.Play(MirrorSound.HuntFog, at, vol: 1, pitch: 1);
                    MirrorSound.Play(MirrorSound.FarVoice, at + Vector3.up * 2f, vol: 1, pitch: .5f, delay: .8f);
                    Fx("vfx_ice_destroyed", at + Vector3.up * 1.2f, 1.6f);
                    if (Player.m_localPlayer != null)
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                            L.Id("enc.mirror.hunt.find", "It hunts from the fog. A spike of glass stands somewhere in it: find it and break it"));
                    break;

                case Kind.HuntWindup:
                    MirrorSound.Play(MirrorSound.HuntWhisper, at + Vector3.up * 1.5f, vol: 1, pitch: .75f);
                    MirrorSound.Play(MirrorSound.HuntWind, at + Vector3.up * 1.5f, vol: 1, pitch: .55f, delay: .25f);
                    GroundTelegraph.Windup(at + dir * 2.2f, 1.7f, seconds, Theme, 0, null);
                    break;

                case Kind.HuntStrike:
                    MirrorSound.Play(MirrorSound.HuntStrike, at + Vector3.up * 1.2f, vol: 1, pitch: .9f);
                    Fx("vfx_ice_hit", at + Vector3.up * 1.2f, 1.2f);
                    break;

                case Kind.HuntEnd:
                    if (a > .5f)
                    {
                        MirrorSound.Play(MirrorSound.Shatter, at + Vector3.up, vol: 1, pitch: .8f);
                        MirrorSound.Play(MirrorSound.ShatterTail, at + Vector3.up, vol: .8f, pitch: .9f, delay: .3f);
                        Fx("vfx_ice_destroyed", at + Vector3.up * 1.2f, 2f);
                        if (Player.m_localPlayer != null)
                            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                                L.Id("enc.mirror.hunt.found", "The spike breaks: the Reflection is torn from the fog"));
                    }
                    else MirrorSound.Play(MirrorSound.Still, at, vol: .8f, pitch: .9f);
                    break;
            }
        }

        /// <summary>
        /// For a soul sent to everyone: whose mirror it is -- the warm room being used, or the
        /// deeper one -- which is what tells whose lamp to draw against it.
        /// </summary>
        private static bool SeenAt(Vector3 at)
        {
            if (MirrorRoom.Flipped)
                return Utils.DistanceXZ(MirrorRoom.Active.Centre, at) <= MirrorRoom.Radius + 10f;
            return !MirrorEncounter.BusyNear(at, MirrorRoom.Largest + 10f);
        }

        private static float lastChime;

        private static void Fx(string prefab, Vector3 at, float scale)
        {
            GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (p == null || p.GetComponent<ZNetView>() != null) return;
            UnityEngine.Object.Instantiate(p, at, Quaternion.identity).transform.localScale *= scale;
        }

        // ---- the painted line -----------------------------------------------
        //
        // The mirror answered every move with a flare, an electric burst and a fog roll -- ready-made
        // effects already summoned at the exact tick of the move. They told you something from that
        // precise frame, and then as the boss returned there was nothing to follow and the picture
        // broke. So every persisting thing here is the one the settled mirror already uses for the
        // same purpose: a line held over the ground and faded out, not a puff.

        private static Material line;

        private static Material Line()
        {
            if (line != null) return line;
            Shader shader = null;
            foreach (string name in new[] { "Legacy Shaders/Particles/Additive",
                "Particles/Additive", "Sprites/Default", "Unlit/Color", "Standard" })
            {
                shader = Shader.Find(name);
                if (shader != null) break;
            }
            line = new Material(shader) { name = "PoV_MirrorLine" };
            line.SetColor("_Color", MirrorBoss.Glow);
            if (line.HasProperty("_TintColor")) line.SetColor("_TintColor", MirrorBoss.Glow);
            if (line.HasProperty("_EmissionColor")) { line.SetColor("_EmissionColor", MirrorBoss.Glow * 2f); line.EnableKeyword("_EMISSION"); }
            return line;
        }

        private static LineRenderer Lines(GameObject go, int count, float width, bool loop)
        {
            LineRenderer l = go.AddComponent<LineRenderer>();
            l.sharedMaterial = Line();
            l.positionCount = count; l.loop = loop; l.useWorldSpace = true;
            l.startWidth = l.endWidth = width;
            l.startColor = l.endColor = MirrorBoss.Glow;
            l.shadowCastingMode = ShadowCastingMode.Off; l.receiveShadows = false;
            l.numCapVertices = 4; l.numCornerVertices = 2;
            l.textureMode = LineTextureMode.Stretch;
            return l;
        }

        /// <summary>
        /// A near-miss should cost a sliver of health, felt on your own. The Reflection deals hits; it
        /// does not murder the player for standing unbowed in the bright.
        /// </summary>
        private static void Hurt(Character boss, Player pl, Vector3 from, float slash, float spirit,
            float push, bool blockable)
        {
            if (!MirrorRules.Seen(boss)) return;
            HitData h = new HitData { m_hitType = HitData.HitType.EnemyHit, m_blockable = blockable,
                m_dodgeable = true, m_pushForce = push, m_point = pl.GetCenterPoint(),
                m_dir = (pl.transform.position - from).normalized };
            h.m_damage.m_slash = slash;
            h.m_damage.m_spirit = spirit;
            if (boss != null) h.SetAttacker(boss);
            pl.Damage(h);
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Hook
        {
            private static void Postfix()
            {
                Register();
            }
        }

        // ---- what the destroyed mirror keeps on showing its player ----------
        //
        // The boss is gone from the world and it knows it. Everything these move do to the player is
        // done by doing it to THEIR OWN reflection, which is staged in the player's view alone.
        // So nothing below may check who is watching: every client runs its own copy, and for the
        // player it shows, the local player is the only one there is.

        private sealed class WaveRing : MonoBehaviour
        {
            private Character boss; private Vector3 at; private float radius, lasts, damage, push, age;
            private bool hit;
            private LineRenderer ring; private Light lamp;
            private readonly Vector3[] pts = new Vector3[72];

            public void Begin(Character who, Vector3 centre, float r, float seconds, float dmg, float force)
            {
                boss = who; at = centre; radius = r; lasts = Mathf.Max(.2f, seconds);
                damage = dmg; push = force;
                ring = Lines(gameObject, pts.Length, .55f, true);

                GameObject lit = new GameObject("light");
                lit.transform.SetParent(transform, false);
                lit.transform.position = at + Vector3.up * 1.2f;
                lamp = lit.AddComponent<Light>();
                lamp.type = LightType.Point; lamp.color = MirrorBoss.Glow; lamp.range = 12f; lamp.intensity = 2.2f;
                lamp.shadows = LightShadows.None;
            }

            private void Update()
            {
                age += Time.deltaTime;
                // It grows for most of its life and keeps the last of its age standing, as the boss's
                // own waves do.
                float f = Mathf.Clamp01(age / lasts);
                float rr = radius * f;
                for (int i = 0; i < pts.Length; i++)
                {
                    float a = i * Mathf.PI * 2 / pts.Length;
                    Vector3 p = at + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * rr;
                    float y;
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out y)) p.y = y;
                    p.y += .45f;             // reads just above the grass, where a shadow line does not
                    pts[i] = p;
                }
                ring.SetPositions(pts);
                ring.startWidth = ring.endWidth = .55f * (1 - f * .5f);
                Color c = MirrorBoss.Glow; c.a = 1 - f * .6f; ring.startColor = ring.endColor = c;
                if (lamp != null) { lamp.range = 12f + rr; lamp.intensity = 2.2f * (1 - f); }

                // Caught once, as it widens over her: it is a wall of glass and she outruns it a second
                // later. We track its own radius rather than sweeping a width, because on open ground
                // there is nowhere for her to be except under it.
                Player pl = Player.m_localPlayer;
                if (!hit && pl != null && !pl.IsDead() && Mathf.Abs(Utils.DistanceXZ(pl.transform.position, at) - rr) < 1.1f &&
                    Mathf.Abs(pl.transform.position.y - at.y) < 3.5f)
                {
                    hit = true;
                    // Only where she is standing on the ground: a glass wall passes under the woman
                    // halfway up the wall who climbed above it, and we read her on the ground a light
                    // level wide of that wall.
                    if (pl.IsOnGround())
                    {
                        Hurt(boss, pl, at, damage * .5f, damage * .5f, push, true);
                        WaveHits++;
                    }
                }
                if (age > lasts + BeamTick) Destroy(gameObject);
            }
        }

        private sealed class BeamSweep : MonoBehaviour
        {
            private Character boss; private Vector3 at, start; private float lasts, reach, perTick;
            private float age, nextTick, nextMark;
            private LineRenderer beam; private Light tip;

            public void Begin(Character who, Vector3 from, Vector3 dir, float seconds, float length, float dmg)
            {
                boss = who; at = from; start = dir.sqrMagnitude > .01f ? dir.normalized : Vector3.forward;
                lasts = Mathf.Max(.5f, seconds); reach = length; perTick = dmg;
                beam = Lines(gameObject, 2, .38f, false);

                GameObject lit = new GameObject("tip");
                lit.transform.SetParent(transform, false);
                tip = lit.AddComponent<Light>();
                tip.type = LightType.Point; tip.color = MirrorBoss.Glow; tip.range = 7f; tip.intensity = 2f;
                tip.shadows = LightShadows.None;
            }

            private void Update()
            {
                age += Time.deltaTime;
                float u = Mathf.Clamp01(age / lasts);
                Vector3 aim = Quaternion.AngleAxis(120f * u, Vector3.up) * start;
                Vector3 from = (boss != null ? boss.transform.position : at) + Vector3.up * 1.6f;
                Vector3 to = from + aim * reach;
                float y;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(to, out y)) to.y = y + .3f;
                beam.SetPosition(0, from); beam.SetPosition(1, to);
                float w = .38f + .08f * Mathf.Sin(Time.time * 40f);
                beam.startWidth = w * .6f; beam.endWidth = w;
                if (tip != null) tip.transform.position = to + Vector3.up * .5f;

                if (Time.time >= nextMark)
                {
                    nextMark = Time.time + .2f;
                    GroundTelegraph.Zone(to, 1.3f, .35f, Theme, 0, null);
                }

                Player pl = Player.m_localPlayer;
                if (pl != null && !pl.IsDead() && Time.time >= nextTick)
                {
                    nextTick = Time.time + BeamTick;
                    Vector3 p = pl.transform.position;
                    // Measured along the aim rather than as one ball, as the boss's own beam is. A full sweep
                    // is several seconds and a ball that says it is hit does so the whole while; the thin
                    // line she does not, and that is the move she was announced into. It must be where it is
                    // drawn: a 4 m circle at the tip caught a warded wife up to three and a half metres
                    // short of the ground it was shown over. Over the floor it is the whole of the difference.
                    Vector3 a = from, b = to;
                    a.y = p.y; b.y = p.y;
                    Vector3 seg = b - a;
                    float len = seg.magnitude;
                    Vector3 to2 = p - a;
                    float t = Mathf.Clamp(Vector3.Dot(to2, seg) / Mathf.Max(.01f, len * len), 0, 1);
                    float off = (to2 - seg * t).magnitude;
                    // It passes well above a grown woman: the breath only reaches waist height, and the slot's head is
                    // taken by the bar. Without this a mounted woman was turned and burned with the beam sweeping under
                    // her hind legs -- her, readable to everyone, while the boss has to be raw to be hit by anything.
                    bool overhead = p.y - from.y > 2.2f;
                    if (off < 1.3f && t > .05f && !overhead)
                    {
                        Hurt(boss, pl, from, perTick * .3f, perTick * .7f, 10f, false);
                        BeamHits++;
                    }
                }
                if (age > lasts) Destroy(gameObject);
            }
        }
    }
}
