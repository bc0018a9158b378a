/*
 * Sends combat cues for charges, rushes, meteor leaps, rune slams and hole dives over one routed
 * RPC, as a 12-field string separated by semicolons, and draws them on each receiving peer.
 * Receive limits each sender's rate, checks and clamps every field, and drops cues far from the
 * local player before Draw places marks, effects, sounds and camera shake, and lets a charger pass
 * through enemy colliders for a while. The gravity-hole logic makes a Singularity bearer's pull
 * pulses drag bodies toward its own holes, and lets Abyss creatures dive into holes they have not
 * used before. Send registers the handler itself, so callers need no set-up order. The shared
 * state is static: the rate quotas, the collider pairs, the dived set and a cache for Singular
 * that holds one answer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using HarmonyX = HarmonyLib.Harmony;

namespace PassiveTree
{
    public static partial class RarityMods4
    {
        public static partial class Moves
        {
            /// <summary>
            /// Every peer must register this same name for cues to arrive.
            /// </summary>
            private const string Rpc = "PT_ModMergeMoves_v1";
            /// <summary>
            /// Cues whose position is farther than 180 m from the local player are dropped, except
            /// HoleLife.
            /// </summary>
            private const float VisibleRange = 180f;

            /// <summary>
            /// Holds the ZRoutedRpc instance the handler was registered on, so Register adds it
            /// once per instance and again if the instance is replaced.
            /// </summary>
            private static ZRoutedRpc rpcOn;
            private static Host host;
            /// <summary>
            /// These count moves as they happen; Landed raises Runes and Drags, for example.
            /// </summary>
            internal static int Runes;
            internal static int Drags;
            internal static int Dives;
            internal static int HeartBlows;
            internal static int Emerged;
            /// <summary>
            /// askedWell, askedIs and askedUntil form the single-entry cache for Singular, and each
            /// answer is valid for 0.25 s.
            /// </summary>
            private static RarityMods3.Gravity.Well askedWell;
            private static bool askedIs;
            private static float askedUntil;
            private const short StampedeMark = 23117;
            private const short RamMark = 23118;
            internal static int LastRushStruck;
            internal static int Knocked;
            internal static int Crushed;
            private static HitData held;
            internal static int Stabs;
            internal static int StabsBehind;
            internal static int ChainsDone;
            internal static int LastChainSteps;

            private static bool Has(Character c, RarityFusion.Fuse id)
            {
                return RarityFusion.Has(c, id);
            }

            private static float Knob(string id)
            {
                return Tunables.Of(id);
            }

            #region Wire

            /// <summary>
            /// Calls are cheap and can be repeated. Clearing quotas on a new instance stops counts
            /// gathered under the old one from blocking senders.
            /// </summary>
            public static void Register()
            {
                ZRoutedRpc rpc = ZRoutedRpc.instance;
                if (rpc == null || ReferenceEquals(rpc, rpcOn))
                {
                    return;
                }

                rpc.Register<string>(Rpc, Receive);
                rpcOn = rpc;
                quotas.Clear();
            }

            /// <summary>
            /// The round-trip format with the invariant culture keeps a locale that uses a decimal
            /// comma from adding separators or breaking the parse on the other side.
            /// </summary>
            private static string F(float v)
            {
                return v.ToString("R", CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Field order is kind, at.x/y/z, to.x/y/z, a, b, send time, the creature ZDOID's user
            /// id, then its id: 12 fields, exactly what Receive expects.
            /// </summary>
            private static void Send(Cue kind, Character c, Vector3 at, Vector3 to, float a, float b)
            {
                Register();
                // Without ZNet the send time is 0, which Receive reads as unknown and turns into
                // no elapsed time.
                double t = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
                // A null creature is sent as ZDOID.None, which Find turns back into null, so the
                // parts of Draw tied to a creature are skipped.
                ZDOID id = c != null ? c.GetZDOID() : ZDOID.None;
                CultureInfo inv = CultureInfo.InvariantCulture;
                string payload = string.Join(";", new string[]
                {
                    ((int)kind).ToString(inv),
                    F(at.x), F(at.y), F(at.z), F(to.x), F(to.y), F(to.z),
                    F(a), F(b),
                    t.ToString("R", inv),
                    id.UserID.ToString(inv), id.ID.ToString(inv)
                });

                ZRoutedRpc rpc = ZRoutedRpc.instance;
                if (rpc != null)
                {
                    // Target 0 addresses every peer. With no routed RPC instance, the payload goes
                    // straight to Receive so the local player still sees the cue.
                    rpc.InvokeRoutedRPC(0L, Rpc, payload);
                }
                else
                {
                    Receive(0L, payload);
                }
            }

            /// <summary>
            /// Each sender gets fixed one-second windows of 48 cues. A window restarts once 1 s has
            /// passed since it began, so a 49th cue 0.6 s in is dropped, and a cue at 1.0 s starts
            /// a new window with a count of 1. Quota is written back because it is copied out of
            /// the dictionary.
            /// </summary>
            private static bool Allowed(long sender)
            {
                float now = Time.unscaledTime;
                Quota q;
                if (!quotas.TryGetValue(sender, out q) || now - q.Since >= 1f)
                {
                    q = new Quota { Since = now, Count = 0 };
                }
                if (q.Count >= 48)
                {
                    quotas[sender] = q;
                    return false;
                }

                q.Count++;
                quotas[sender] = q;
                return true;
            }

            /// <summary>
            /// NaN or infinite coordinates would carry into effect and mark positions, so such
            /// vectors are rejected.
            /// </summary>
            private static bool Real(Vector3 v)
            {
                return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) &&
                    !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
            }

            private static void Receive(long sender, string payload)
            {
                // The rate check comes before any parsing, so a flood costs little to drop.
                if (!Allowed(sender) || string.IsNullOrEmpty(payload))
                {
                    return;
                }

                string[] f = payload.Split(';');
                CultureInfo inv = CultureInfo.InvariantCulture;
                int kind;
                float ax, ay, az, bx, by, bz, a_, b_;
                double sent;
                long zu;
                uint zi;
                // The payload needs exactly 12 fields, a kind from 1 to 13, and numbers that all
                // parse with the invariant culture; anything else drops the cue without a trace.
                if (f.Length != 12 ||
                    !int.TryParse(f[0], out kind) || kind < 1 || kind > 13 ||
                    !float.TryParse(f[1], NumberStyles.Float, inv, out ax) ||
                    !float.TryParse(f[2], NumberStyles.Float, inv, out ay) ||
                    !float.TryParse(f[3], NumberStyles.Float, inv, out az) ||
                    !float.TryParse(f[4], NumberStyles.Float, inv, out bx) ||
                    !float.TryParse(f[5], NumberStyles.Float, inv, out by) ||
                    !float.TryParse(f[6], NumberStyles.Float, inv, out bz) ||
                    !float.TryParse(f[7], NumberStyles.Float, inv, out a_) ||
                    !float.TryParse(f[8], NumberStyles.Float, inv, out b_) ||
                    !double.TryParse(f[9], NumberStyles.Float, inv, out sent) ||
                    !long.TryParse(f[10], NumberStyles.Integer, inv, out zu) ||
                    !uint.TryParse(f[11], NumberStyles.Integer, inv, out zi))
                {
                    return;
                }

                Vector3 at = new Vector3(ax, ay, az);
                Vector3 to = new Vector3(bx, by, bz);
                // a and b are checked only for NaN here; infinities are pulled into range by the
                // clamps below.
                if (!Real(at) || !Real(to) || float.IsNaN(a_) || float.IsNaN(b_))
                {
                    return;
                }

                a_ = Mathf.Clamp(a_, 0f, 60f);
                b_ = Mathf.Clamp(b_, 0f, 30f);
                // Elapsed is the network time since sending, clamped to 0–30 s so clock skew
                // cannot make it negative or huge. Draw subtracts it from durations so late
                // receivers finish together: sent at 100.0 and received at 100.4, a 2 s mark shows
                // for 1.6 s.
                float elapsed = 0f;
                if (ZNet.instance != null && sent > 0d)
                {
                    elapsed = Mathf.Clamp((float)(ZNet.instance.GetTimeSeconds() - sent), 0f, 30f);
                }

                ZDOID id = new ZDOID(zu, zi);
                // HoleLife skips the distance check and Draw's gating, so every peer runs it
                // wherever the player stands; to.x is clamped to 1–4 first.
                if (kind == (int)Cue.HoleLife)
                {
                    Seen[kind]++;
                    HoleLife(id, at, a_, b_, Mathf.Clamp(to.x, 1f, 4f), elapsed);
                    return;
                }
                // With no local player, nothing is filtered by distance. The squared comparison is
                // against 180² = 32400.
                Player me = Player.m_localPlayer;
                if (me != null && (me.transform.position - at).sqrMagnitude > VisibleRange * VisibleRange)
                {
                    return;
                }

                // Seen is indexed directly by kind, from 1 to 13, and counts only the cues that
                // pass the filter.
                Seen[kind]++;
                Draw((Cue)kind, id, at, to, a_, b_, elapsed);
            }

            /// <summary>
            /// Returns null for ZDOID.None, when there is no scene, when the object is not loaded
            /// on this peer, or when it has no Character.
            /// </summary>
            private static Character Find(ZDOID id)
            {
                if (id == ZDOID.None || ZNetScene.instance == null)
                {
                    return null;
                }
                GameObject go = ZNetScene.instance.FindInstance(id);
                return go != null ? go.GetComponent<Character>() : null;
            }

            #endregion

            #region Showing

            private static void Draw(Cue kind, ZDOID id, Vector3 at, Vector3 to, float a, float b, float elapsed)
            {
                // Headless or non-working instances draw nothing, so cues cost them only parsing
                // and counting.
                if (!CreatureRarity.Working || Env.Headless)
                {
                    return;
                }

                Character who = Find(id);
                switch (kind)
                {
                    case Cue.Line:
                    case Cue.LineRam:
                        // The first value is floored at 0.4 and the second at 0.1;
                        // Tone(DangerTheme.Physical) picks the colour.
                        LineMark.Put(at, to, Mathf.Max(0.4f, a), Mathf.Max(0.1f, b),
                            GroundTelegraph.Tone(DangerTheme.Physical), elapsed);
                        // The second dust puff sits 0.8 units behind the start, away from the end:
                        // at (0,0,0) and to (10,0,0) put it at (-0.8,0,0). If at equals to, the
                        // direction is zero and the puff lands on at.
                        Vector3 mark = at - (to - at).normalized * 0.8f;
                        RarityMods2.Vfx.Sized(at, 1.6f, "fx_footstep_dirt_land", "fx_footstep_grass_land", "fx_land");
                        RarityMods2.Vfx.Sized(mark, 1.2f, "fx_footstep_dirt_land", "fx_footstep_grass_land", "fx_land");
                        if (kind == Cue.LineRam)
                        {
                            RarityMods2.Vfx.Sound(at, "sfx_stonegolem_attack_wosh", "sfx_battleaxe_swing_start", "sfx_gdking_stomp");
                        }
                        else
                        {
                            RarityMods2.Vfx.Sound(at, "sfx_lox_attack_stomp", "sfx_gdking_stomp", "sfx_land");
                        }
                        if (who != null)
                        {
                            // Reach is the line length plus 6, and the time is b + ChargeLongest +
                            // 0.5 − elapsed. A 12 m line with b 1, ChargeLongest 2 and elapsed 0.3
                            // gives reach 18 and 3.2 s. A time of zero or less does nothing.
                            PassThrough(who, at, Vector3.Distance(at, to) + 6f,
                                b + ModifierTuning.ChargeLongest.Value + 0.5f - elapsed);
                        }
                        break;

                    case Cue.RushGo:
                        if (who != null)
                        {
                            // A rush start can only shorten the pass-through deadlines of this
                            // creature's pairs, never lengthen them. With Until 10, Time.time 5, b
                            // 1 and elapsed 0.2, Until becomes min(10, 5.8) = 5.8; the floor of
                            // 0.3 s keeps a very late cue from cutting them off at once.
                            for (int i = 0; i < pairs.Count; i++)
                            {
                                if (pairs[i].Who == who)
                                {
                                    Pair p = pairs[i];
                                    p.Until = Mathf.Min(p.Until, Time.time + Mathf.Max(0.3f, b - elapsed));
                                    pairs[i] = p;
                                }
                            }
                        }
                        RarityMods2.Vfx.Sized(at, Mathf.Max(1.6f, a), "vfx_sledge_hit", "fx_eikthyr_stomp");
                        RarityMods2.Vfx.Sound(at, "sfx_frozenking_charge_whoosh", "sfx_goblinbrute_clubswing", "sfx_moose_attack_melee_whoosh");
                        break;

                    case Cue.RushHit:
                        RarityMods2.Vfx.Play(at, "vfx_clubhit", "vfx_HitSparks");
                        // An a above 0.5 picks the metal-block sound, and anything else the
                        // blunt-hit sound; the shake is the same for both.
                        if (a > 0.5f)
                        {
                            RarityMods2.Vfx.Sound(at, "sfx_metal_shield_blocked", "sfx_metal_blocked");
                        }
                        else
                        {
                            RarityMods2.Vfx.Sound(at, "sfx_sledge_hit", "sfx_club_hit");
                        }
                        GameCamera gc = GameCamera.instance;
                        if (gc != null)
                        {
                            gc.AddShake(at, 8f, 0.7f, false);
                        }
                        break;

                    case Cue.Flare:
                        if (who != null)
                        {
                            // The flash length is a, clamped to 0.2–3.
                            Flash.On(who, Mathf.Clamp(a, 0.2f, 3f), Shade);
                        }
                        RarityMods2.Vfx.Sound(at, "sfx_ghosts_footstep", "sfx_raven_flap", "sfx_dodge");
                        break;

                    case Cue.Swing:
                        RarityMods2.Vfx.Sound(at, "sfx_knife_swing", "sfx_sword_swing");
                        break;

                    case Cue.Trail:
                        // a picks the colour: below 0.5 gives Shade, below 1.5 gives HoleHue, and
                        // anything higher gives PullHue.
                        Color tint = a < 0.5f ? Shade
                            : a < 1.5f ? RarityMods3.Gravity.HoleHue
                            : RarityMods3.Gravity.PullHue;
                        float g = ModGlow.Of((at + to) * 0.5f, GlowKind.Effect, 2f, 0.3f);
                        Vector3 up = at + Vector3.up * 0.9f;
                        Vector3 on = to + Vector3.up * 0.9f;
                        // The first argument is an integer made from the coordinates: at (2,0,1)
                        // with to.x 4 gives 62 + 17 + 52 = 131. Both ends are raised 0.9, and b is
                        // clamped to 0.2–4.
                        Lines.Draw((int)(at.x * 31f + at.z * 17f + to.x * 13f), up, on,
                            ModGlow.Blend(tint, g),
                            ModGlow.Blend(new Color(tint.r, tint.g, tint.b, 0.15f), g),
                            0.55f, Mathf.Clamp(b, 0.2f, 4f), 0.12f);
                        // One puff per 2.5 m, from 1 to 6 in all, spread evenly between the ends:
                        // a 9 m trail gives 3 puffs at 1/4, 2/4 and 3/4. Puffs appear only for the
                        // two lower colours.
                        int steps = Mathf.Clamp(Mathf.FloorToInt(Vector3.Distance(at, to) / 2.5f), 1, 6);
                        if (a < 1.5f)
                        {
                            for (int i = 1; i <= steps; i++)
                            {
                                RarityMods2.Vfx.Sized(Vector3.Lerp(up, on, i / (steps + 1f)), 0.8f,
                                    "vfx_ghost_death", "vfx_spawn_small");
                            }
                        }
                        break;

                    case Cue.MeteorUp:
                        GroundTelegraph spot = GroundTelegraph.Windup(at, Mathf.Max(1f, a), Mathf.Max(0.2f, b),
                            DangerTheme.Frost, elapsed, GlowKind.Warn);
                        // If Windup returns nothing, a plain mark is used instead, and it gets the
                        // remaining time b − elapsed because Put is not given elapsed.
                        if (spot != null)
                        {
                            spot.Tint(RarityMods3.Gravity.PullHue);
                        }
                        else
                        {
                            RarityMods2.Mark.Put(at, Mathf.Max(1f, a), Mathf.Max(0.2f, b - elapsed),
                                RarityMods3.Gravity.PullHue, GlowKind.Warn);
                        }
                        if (who != null)
                        {
                            GameObject flame = RarityMods2.Vfx.Ride(who.transform,
                                "fx_CinderFire_Burn", "vfx_Burning", "vfx_UndeadBurn");
                            if (flame != null)
                            {
                                // The flame rides at half the creature's height and is destroyed
                                // 0.15 s after the remaining wind-up ends.
                                flame.transform.localPosition = Vector3.up * (who.GetHeight() * 0.5f);
                                UnityEngine.Object.Destroy(flame, Mathf.Max(0.2f, b - elapsed) + 0.15f);
                            }
                            RarityMods2.Vfx.Sound(who.transform.position,
                                "sfx_fader_meteor_start", "sfx_fireball_launch", "sfx_imp_fireball_launch");
                        }
                        break;

                    case Cue.MeteorHit:
                        RarityMods2.Vfx.Sized(at, Mathf.Max(1f, a),
                            "fx_lavabomb_explosion", "fx_fireball_staff_explosion", "vfx_FireballHit");
                        RarityMods2.Vfx.Sound(at, "sfx_fader_meteor_impact", "sfx_blobLava_explosion", "sfx_fireball_explode");
                        GameCamera cg = GameCamera.instance;
                        if (cg != null)
                        {
                            // Shake strength grows with a: a blast of size 4 shakes at 20.
                            cg.AddShake(at, a * 5f, 1.4f, false);
                        }
                        break;

                    case Cue.RuneSlam:
                        RarityMods2.Vfx.Sized(at, Mathf.Max(1f, a), "vfx_stonegolem_wakeup", "fx_chainlightning_hit");
                        RarityMods2.Vfx.Sound(at, "sfx_runestone_activate", "sfx_bossstone_attach_done", "sfx_stonegolem_wakeup");
                        break;

                    case Cue.DiveIn:
                        if (who != null)
                        {
                            // The creature's sunken time is a − elapsed, floored at 0.1.
                            Sunken.On(who, Mathf.Max(0.1f, a - elapsed));
                        }
                        RarityMods2.Vfx.Sized(at + Vector3.up * 0.6f, 2f, "fx_DvergerMage_Nova_start", "fx_DvergerMage_Support_start", "vfx_spawn_small");
                        RarityMods2.Vfx.Sound(at, "sfx_dungeon_enter", "sfx_OpenPortal", "sfx_wraith_alerted");
                        GroundTelegraph sink = GroundTelegraph.Windup(at, 1.6f, Mathf.Max(0.2f, a),
                            DangerTheme.Spirit, elapsed, GlowKind.Warn);
                        if (sink != null)
                        {
                            // The sink mark has a fixed size of 1.6 and is tinted with Heart. If
                            // Windup returns nothing, the fallback mark gets the remaining time,
                            // as in MeteorUp.
                            sink.Tint(Heart);
                        }
                        else
                        {
                            RarityMods2.Mark.Put(at, 1.6f, Mathf.Max(0.2f, a - elapsed), Heart, GlowKind.Warn);
                        }
                        break;

                    case Cue.Emerge:
                        // Emerging is effects and sound only; it does not touch the creature.
                        RarityMods2.Vfx.Sized(at + Vector3.up * 0.6f, 2f,
                            "fx_DvergerMage_Nova_ring", "fx_DvergerMage_Nova_start", "vfx_spawn_small");
                        RarityMods2.Vfx.Sound(at, "sfx_OpenPortal", "sfx_dverger_ice_aoe_start", "sfx_ghost_alert");
                        break;
                }
            }
            #endregion

            #region Letting a runner past

            /// <summary>
            /// For every living enemy of the rusher whose position lies within reach of from,
            /// collision is turned off between each non-trigger collider of the enemy and each of
            /// the rusher's, inactive children included. A rusher with 3 colliders and an enemy
            /// with 4 give 12 pairs. Each pair is kept in pairs with a shared deadline, which
            /// RushGo can later shorten.
            /// </summary>
            private static void PassThrough(Character rusher, Vector3 from, float reach, float seconds)
            {
                if (rusher == null || seconds <= 0f)
                {
                    return;
                }

                Collider[] ours = rusher.GetComponentsInChildren<Collider>(true);
                float until = Time.time + seconds;
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || ReferenceEquals(c, rusher) || c.IsDead() || !BaseAI.IsEnemy(rusher, c))
                    {
                        continue;
                    }

                    if ((c.transform.position - from).sqrMagnitude > reach * reach)
                    {
                        continue;
                    }

                    Collider[] theirs = c.GetComponentsInChildren<Collider>(true);
                    for (int i = 0; i < theirs.Length; i++)
                    {
                        Collider t = theirs[i];
                        if (t == null || t.isTrigger)
                        {
                            continue;
                        }
                        for (int j = 0; j < ours.Length; j++)
                        {
                            Collider o = ours[j];
                            if (o == null || o.isTrigger)
                            {
                                continue;
                            }
                            Physics.IgnoreCollision(o, t, true);
                            pairs.Add(new Pair { A = o, B = t, Who = rusher, Until = until });
                        }
                    }
                }

                // The count covers the whole list, so pairs left from earlier charges also keep
                // Host going.
                if (pairs.Count > 0)
                {
                    Host.Ensure();
                }
            }
            #endregion

            #region Off the ground

            /// <summary>
            /// True when a dive has taken the mover over.
            /// </summary>
            internal static bool TookOff(Character c, Vector3 at, float flight)
            {
                // A creature whose Mover is already diving returns true straight away, with no
                // meteor cue. Otherwise a Meteor creature announces MeteorUp at the take-off
                // point, with the drag reach and the flight time, and false is returned.
                RarityMods4.Moves.Mover lifting = RarityMods4.Moves.Mover.Of(c);
                if (lifting != null && lifting.mode == RarityMods4.Moves.Mover.Mode.Dive)
                {
                    return true;
                }

                if (Has(c, RarityFusion.Fuse.Meteor))
                {
                    Send(Cue.MeteorUp, c, at, at, DragReach(), flight);
                }
                return false;
            }

            /// <summary>
            /// LeapReach times meteor.drag (the knob is floored at 1), capped at 24: 8 × 2 gives
            /// 16, but 8 × 4 gives 24.
            /// </summary>
            private static float DragReach()
            {
                return Mathf.Min(24f, ModifierTuning.LeapReach.Value * Mathf.Max(1f, Knob("meteor.drag")));
            }

            internal static void Landed(Character c, Vector3 at, float reach)
            {
                // Runefall and Meteor are checked separately, so a creature with both carves and
                // also opens a pull.
                if (Has(c, RarityFusion.Fuse.Runefall))
                {
                    RarityMods2.TestCarve(c, at);
                    Send(Cue.RuneSlam, c, at, at, RarityMods2.CarveReach, 0f);
                    Runes++;
                }

                if (Has(c, RarityFusion.Fuse.Meteor))
                {
                    // The blast drawn uses the caller's reach, while the pull well it opens uses
                    // DragReach.
                    Send(Cue.MeteorHit, c, at, at, reach, 0f);
                    RarityMods3.Gravity.Open(RarityMods3.Gravity.Kind.Pull, c, at, DragReach(), 0f,
                        Tunables.Of("gravitic.pull"));
                    Drags++;
                }
            }
            #endregion

            #region What an open hole does to what finds it

            /// <summary>
            /// A creature without Singularity gets a factor of 1, and the knob is floored at 1, so
            /// holes never shrink.
            /// </summary>
            internal static float HoleWider(Character c)
            {
                return Has(c, RarityFusion.Fuse.Singularity) ? Mathf.Max(1f, Knob("singularity.wider")) : 1f;
            }

            /// <summary>
            /// Queries for the same well within 0.25 s reuse the last answer instead of calling
            /// BearerNow and Has again. Only one well is cached, so alternating between two wells
            /// recomputes every time.
            /// </summary>
            private static bool Singular(RarityMods3.Gravity.Well pulse)
            {
                if (ReferenceEquals(pulse, askedWell) && Time.time < askedUntil)
                {
                    return askedIs;
                }
                Character bearer = pulse.BearerNow();
                askedWell = pulse;
                askedUntil = Time.time + 0.25f;
                askedIs = bearer != null && Has(bearer, RarityFusion.Fuse.Singularity);
                return askedIs;
            }

            /// <summary>
            /// Distance is measured on the ground plane only, and only open Hole wells of the same
            /// bearer count. Returns null when there are none.
            /// </summary>
            private static RarityMods3.Gravity.Well NearestHole(ZDOID bearer, Vector3 pos)
            {
                RarityMods3.Gravity.Well best = null;
                float bestD = float.MaxValue;
                List<RarityMods3.Gravity.Well> all = RarityMods3.Gravity.Wells;
                for (int i = 0; i < all.Count; i++)
                {
                    RarityMods3.Gravity.Well h = all[i];
                    if (h.Kind != RarityMods3.Gravity.Kind.Hole || h.Done || h.Bearer != bearer)
                    {
                        continue;
                    }
                    Vector3 d = h.Centre - pos;
                    d.y = 0f;
                    if (d.sqrMagnitude < bestD)
                    {
                        bestD = d.sqrMagnitude;
                        best = h;
                    }
                }
                return best;
            }

            /// <summary>
            /// Returns true when a Singularity bearer's pulse should move pos toward that bearer's
            /// nearest open hole, with velocity set to the push for this step. Within 0.3 units of
            /// the centre it returns true with zero velocity, which holds the body in place.
            /// </summary>
            internal static bool IntoHole(RarityMods3.Gravity.Well pulse, Vector3 pos, out Vector3 velocity)
            {
                velocity = Vector3.zero;
                if (pulse.Bearer == ZDOID.None || !Singular(pulse))
                {
                    return false;
                }

                RarityMods3.Gravity.Well hole = NearestHole(pulse.Bearer, pos);
                if (hole == null)
                {
                    return false;
                }

                Vector3 to = hole.Centre - pos;
                to.y = 0f;
                float d = to.magnitude;
                if (d <= 0.3f)
                {
                    return true;
                }

                // t runs from 0 when the warning ends to 1 when the pulse ends, so the sine is 0
                // during the warning, peaks halfway and falls back to 0. With gravitic.speed 10
                // and t 0.5 the speed is 10.
                float t = Mathf.Clamp01((pulse.Age - pulse.Warn) / Mathf.Max(0.05f, pulse.Lasts));
                float speed = Tunables.Of("gravitic.speed") * Mathf.Sin(3.1415927f * t);
                // Speed is capped so one physics step cannot carry the body inside the 0.3 ring:
                // at d 0.5 with a step of 0.02 the cap is 0.2 / 0.02 = 10.
                speed = Mathf.Min(speed, (d - 0.3f) / Mathf.Max(Time.fixedDeltaTime, 0.001f));
                velocity = (to / d) * speed;
                return true;
            }

            /// <summary>
            /// Only pull pulses of a Singularity bearer are shown, and nothing happens on headless
            /// or non-working instances. For each of the bearer's open holes it draws a wind-up
            /// while warning remains, a line from the pulse to the hole, and a sound.
            /// </summary>
            internal static void PulseShown(RarityMods3.Gravity.Well pulse)
            {
                if (pulse.Kind != RarityMods3.Gravity.Kind.Pull || Env.Headless || !CreatureRarity.Working
                    || pulse.Bearer == ZDOID.None || !Singular(pulse))
                {
                    return;
                }

                // life is the remaining warning plus the active time: Warn 1, Age 0.4 and Lasts 2
                // give wait 0.6 and life 2.6.
                float wait = Mathf.Max(0f, pulse.Warn - pulse.Age);
                float life = wait + pulse.Lasts;
                List<RarityMods3.Gravity.Well> all = RarityMods3.Gravity.Wells;
                for (int i = 0; i < all.Count; i++)
                {
                    RarityMods3.Gravity.Well h = all[i];
                    if (h.Kind != RarityMods3.Gravity.Kind.Hole || h.Done || h.Bearer != pulse.Bearer)
                    {
                        continue;
                    }

                    if (wait > 0.05f)
                    {
                        // Passing the age, clamped to 0–Warn, as elapsed makes a late call show
                        // the wind-up already partly done.
                        GroundTelegraph spot = GroundTelegraph.Windup(h.Centre, h.Radius, pulse.Warn,
                            DangerTheme.Frost, Mathf.Clamp(pulse.Age, 0f, pulse.Warn), GlowKind.Warn);
                        if (spot != null)
                        {
                            spot.Tint(RarityMods3.Gravity.PullHue);
                        }
                    }
                    float g = ModGlow.Of(h.Centre, GlowKind.Warn, h.Radius, 0.3f);
                    Lines.Draw((int)(h.Centre.x * 29f + h.Centre.z * 11f),
                        pulse.Centre + Vector3.up * 1.1f, h.Centre + Vector3.up,
                        ModGlow.Blend(RarityMods3.Gravity.PullHue, g),
                        ModGlow.Blend(RarityMods3.Gravity.HoleHue, g),
                        0.4f, Mathf.Max(0.3f, life), 0.18f);
                    RarityMods2.Vfx.Sound(h.Centre, "sfx_frostcore_idle_loop", "sfx_dverger_ice_aoe_start", "sfx_wraith_idle");
                }
            }
            /// <summary>
            /// Checks only for an open hole of its own that it has not used yet; Dive adds
            /// distance, timing and headroom checks and can still refuse.
            /// </summary>
            internal static bool CanDive(Character me)
            {
                if (me == null || !Has(me, RarityFusion.Fuse.Abyss))
                {
                    return false;
                }

                ZDOID id = me.GetZDOID();
                List<RarityMods3.Gravity.Well> all = RarityMods3.Gravity.Wells;
                for (int i = 0; i < all.Count; i++)
                {
                    RarityMods3.Gravity.Well h = all[i];
                    if (h.Kind == RarityMods3.Gravity.Kind.Hole && !h.Done && h.Bearer == id && !dived.Contains(h))
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Picks the nearest open hole of its own that it has not used, with at most 0.8 ×
            /// LeapTime of warning left, a ground distance from 1.5 up to but not including
            /// LeapFar, and a height gap of no more than 6. With LeapTime 1.2 the limit is 0.96, so
            /// a hole with Warn 2 and Age 0.8 (1.2 left) is skipped.
            /// </summary>
            internal static bool Dive(RarityMods3.Presence presence, Character target)
            {
                Character me = presence != null ? presence.Me : null;
                if (me == null || target == null || !Has(me, RarityFusion.Fuse.Abyss))
                {
                    return false;
                }

                Mover mv = Mover.Ensure(me);
                if (mv == null || mv.Busy)
                {
                    return false;
                }

                ZDOID id = me.GetZDOID();
                RarityMods3.Gravity.Well pick = null;
                float best = ModifierTuning.LeapFar.Value;
                List<RarityMods3.Gravity.Well> all = RarityMods3.Gravity.Wells;
                for (int i = 0; i < all.Count; i++)
                {
                    RarityMods3.Gravity.Well h = all[i];
                    if (h.Kind != RarityMods3.Gravity.Kind.Hole || h.Done || h.Bearer != id ||
                        dived.Contains(h) || (h.Warn - h.Age) > ModifierTuning.LeapTime.Value * 0.8f)
                    {
                        continue;
                    }

                    Vector3 d = h.Centre - me.transform.position;
                    d.y = 0f;
                    float m = d.magnitude;
                    if (m < 1.5f || m >= best || Mathf.Abs(h.Centre.y - me.transform.position.y) > 6f)
                    {
                        continue;
                    }

                    best = m;
                    pick = h;
                }
                if (pick == null)
                {
                    return false;
                }

                float height = ModifierTuning.LeapHeight.Value;
                // A solid within LeapHeight above either the start or the hole rules out the leap.
                if (Physics.Raycast(me.transform.position + Vector3.up, Vector3.up, height, RarityMods3.SolidMask) ||
                    Physics.Raycast(pick.Centre + Vector3.up, Vector3.up, height, RarityMods3.SolidMask))
                {
                    return false;
                }

                // The hole is kept for LeapTime + abyss.inside + abyss.grows + 1 s, and the same
                // value is broadcast to every peer through HoleLife.
                float hold = ModifierTuning.LeapTime.Value + Knob("abyss.inside") + Knob("abyss.grows") + 1f;
                Send(Cue.HoleLife, me, pick.Centre, new Vector3(1f, 0f, 0f), hold, 0f);
                // Finished or destroyed wells are removed before the new hole is added, so the set
                // holds only live holes.
                dived.RemoveWhere(delegate(RarityMods3.Gravity.Well x) { return x == null || x.Done; });
                dived.Add(pick);
                // The hole is marked as used before the dive starts, so CanDive already returns
                // false for it.
                mv.StartDive(pick.Centre, target);
                presence.StartLeap(pick.Centre);
                return true;
            }
            #endregion
        }
    }
}
