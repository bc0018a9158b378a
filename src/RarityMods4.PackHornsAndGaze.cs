/*
 * Runs the per-creature logic and the client-side marks for the Broodeater, Warhorn, Warlord,
 * Hexeye and Frostroot modifiers. Each creature gets a Mind from a dictionary keyed by Character.
 * Drive advances its timers and holds, and Show draws rings and threads from that state. Results
 * other machines need are written into ZDO keys: the horned list, the horn expiry and the gaze
 * list. One-off events go through Cue or CueTo, which pack a kind, two ids, a position, two floats
 * and a word into one routed RPC; Receive checks it and hands it to TakePull, TakeGaze or Draw.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    // Pack 4: Broodeater, Warhorn, Warlord, Hydra, Hexeye (gaze pair), Bastion,
    // Grovewarden, Frostroot, Stormlink.
    public static partial class RarityMods4
    {
        public static partial class Packs
        {
            // ---- broods ----

            internal static void LetGo(Mind m)
            {
                // Removes the prey from RarityMods3.Still before dropping it, so the set never
                // keeps a creature this Mind no longer holds. Setting PreyFor to 0 is what Drive
                // and Gone test to know no hold is left.
                if (m.Prey != null) RarityMods3.Still.Remove(m.Prey);
                m.Prey = null;
                m.PreyFor = 0f;
            }

            // The brood is gone and the bearer heals by a share of its own
            // maximum health.
            private static void Devour(Mind m)
            {
                // The eater, the prey and the prey's centre are read into locals first, because
                // LetGo nulls m.Prey and the centre can't be read once the prey is destroyed.
                var me = m.Me;
                var prey = m.Prey;
                var at = prey.GetCenterPoint();
                LetGo(m);
                ZNetScene.instance.Destroy(prey.gameObject);
                // The heal is a share of the eater's own maximum health. For example, 500 maximum
                // health with a tunable of 0.2 heals 100.
                me.Heal(me.GetMaxHealth() * Tunables.Of("broodeater.heal"), true);
                RarityMods3.ForPacks.AddSoul(me);
                BroodMeals++;
                // Kind 2 marks the meal at the prey's old centre. The positive x tells Draw to
                // also ride a heal effect on the creature found from the first id, here the eater.
                Cue(2, me.GetZDOID(), ZDOID.None, at, 1f);
            }

            /// <summary>
            /// Runs on every client that receives cue kind 1, where x carries the pull length. The
            /// length is clamped to 0.1–10 s plus a 0.1 s margin: 3 s lasts until now + 3.1, and 50
            /// s is cut to 10.1.
            /// </summary>
            private static void TakePull(ZDOID eater, ZDOID prey, float seconds)
            {
                // Of builds a Mind for any Character it is given, so a client can record the pull
                // even if the eater had no Mind there. An eater Find can't resolve leaves nothing
                // stored.
                var m = Of(Find(eater));
                if (m == null) return;
                m.PullPrey = Find(prey);
                m.PullUntil = Time.time + Mathf.Clamp(seconds, 0.1f, 10f) + 0.1f;
            }

            private static void ShowBrood(Mind m)
            {
                // Draws every call until PullUntil passes. Zeroing PullUntil when the prey is
                // missing or dead ends the thread at once, without waiting out the timer.
                if (Time.time >= m.PullUntil) return;
                var t = m.PullPrey;
                if (t == null || t.IsDead()) { m.PullUntil = 0f; return; }
                // Keying the thread on the eater's instance id lets each call redraw the same
                // thread rather than add one. It runs from the prey's centre to the eater's.
                RarityMods3.ForPacks.Thread(
                    m.Me.GetInstanceID() ^ 0x5B00, t.GetCenterPoint(),
                    m.Me.GetCenterPoint(), Blood, 1f, 0.12f);
            }

            // ---- warhorn and warlord ----

            private static void Horn(Mind m, ZDO zdo, Character target)
            {
                var me = m.Me;

                // A positive HornDue means a windup is running. In that state the only outcomes
                // are a stagger that breaks the call or the blast when the time is reached.
                if (m.HornDue > 0f)
                {
                    if (me.IsStaggering())
                    {
                        // A broken call clears Noticed so the same player can set off a new
                        // windup, but only after a fixed 6 s wait. The packs are released with
                        // PacksStill(0), and kind 5 shows the break.
                        m.HornDue = 0f;
                        m.Noticed = false;
                        m.NextHorn = Time.time + 6f;
                        RarityMods3.Presence.Of(me)?.PacksStill(0f);
                        HornsBroken++;
                        Cue(5, me.GetZDOID(), ZDOID.None, me.GetCenterPoint());
                        return;
                    }
                    if (Time.time < m.HornDue) return;
                    m.HornDue = 0f;
                    Blast(m, zdo, target);
                    return;
                }

                // Targets are looked at four times a second, not every frame.
                if (Time.time < m.NextHornLook) return;
                m.NextHornLook = Time.time + 0.25f;

                if (target is Player p && !p.IsDead() && BaseAI.IsEnemy(me, p))
                {
                    // LastSeen is refreshed on every look that finds an enemy player. Noticed
                    // stays true after a blast, so the same sighting gives one call; another needs
                    // NextHorn to pass and, before that, 8 s without such a target.
                    m.LastSeen = Time.time;
                    if (m.Noticed || Time.time < m.NextHorn || me.IsTamed() || me.IsStaggering() || me.InAttack())
                        return;
                    m.Noticed = true;

                    // A windup of at least 0.2 s is kept even when the tunable is 0 or below. The
                    // same value goes to PacksStill and to the cue's y, so the ground mark lasts
                    // as long as the wait.
                    var windup = Mathf.Max(0.2f, Tunables.Of("warhorn.windup"));
                    m.HornDue = Time.time + windup;
                    RarityMods3.Presence.Of(me)?.PacksStill(windup);
                    // The cue's radius is WarReach capped at 12. Receive clamps both floats to
                    // 0–120 before drawing.
                    Cue(3, me.GetZDOID(), ZDOID.None, me.transform.position,
                        Mathf.Min(ModifierTuning.WarReach.Value, 12f), windup);
                }
                else if (m.Noticed && Time.time - m.LastSeen > 8f)
                {
                    m.Noticed = false;
                }
            }

            private static void Blast(Mind m, ZDO zdo, Character target)
            {
                var me = m.Me;
                var ai = me.GetBaseAI();
                var at = me.transform.position;
                // The reach is the tunable, then capped by the bearer's view range, then raised to
                // at least WarReach. For example, a tunable of 30, a view range of 20 and WarReach
                // 25 give min(30, 20) = 20, then max(20, 25) = 25.
                var reach = Tunables.Of("warhorn.reach");
                // the bearer's own view range caps what the call may reach
                if (ai != null && ai.m_viewRange > 0f) reach = Mathf.Min(reach, ai.m_viewRange);
                reach = Mathf.Max(reach, ModifierTuning.WarReach.Value);   // Constellation widens the call

                if (m.Has(RarityFusion.Fuse.Warlord) && !me.IsBoss() && !me.IsTamed()
                    && MonolithGuards.GuardKeyOf(me) == null && !BlightMist.IsBlighted(me))
                {
                    // A Warlord tops its escort up to RarityMods3.EscortLimit. If it already has
                    // as many minions or more, need is 0 or less and the loop doesn't run. Only
                    // calls that return a creature count toward HornBrought.
                    var need = RarityMods3.EscortLimit(me) - RarityMods3.MinionsOf(me);
                    for (var i = 0; i < need; i++)
                        if (RarityMods3.CallMinion(me) != null) HornBrought++;
                }

                // called is a shared list, cleared before and after use so no blast ever sees
                // another's entries.
                called.Clear();
                foreach (var c in Character.GetAllCharacters())
                {
                    if (called.Count >= MostHorned) break;
                    if (c == null || c == me || !RarityMods3.Ally(me, c)) continue;
                    if (c.m_nview == null || !c.m_nview.IsValid()) continue;
                    if ((c.transform.position - at).sqrMagnitude > reach * reach) continue;

                    // An ally is recorded as horned before the MonsterAI test, so kin without a
                    // MonsterAI still count for Horned even though nothing alerts them.
                    called.Add(c.GetZDOID());

                    if (!(c.GetBaseAI() is MonsterAI ally)) continue;
                    ally.Alert();

                    // an ordered minion keeps its fight: only its own call fills
                    // an empty target
                    if (RarityMods2.Owner(c) && target != null
                        && ally.GetTargetCreature() == null
                        && BaseAI.IsEnemy(c, target))
                        ally.m_targetCreature = target;
                }

                // Layout is the count, then that many ZDOIDs. Whatever reads HornedKey must parse
                // the same order.
                var called2 = new ZPackage();
                called2.Write(called.Count);
                foreach (var id in called) called2.Write(id);
                zdo.Set(HornedKey, called2.GetArray());
                // The expiry is in network milliseconds, so every client compares it against the
                // same clock. For example, a tunable of 12 sets NetMs + 12000.
                zdo.Set(HornUntilKey, RarityMods3.NetMs()
                    + (long)(Tunables.Of("warhorn.lasts") * 1000f));
                called.Clear();
                m.HornWritten();

                // The next call waits the tunable interval as adjusted by RarityMods3.Cd for this
                // bearer.
                m.NextHorn = Time.time + RarityMods3.Cd(me, Tunables.Of("warhorn.every"));
                HornBlasts++;
                Cue(4, me.GetZDOID(), ZDOID.None, at, reach);
            }

            internal static bool Horned(Character bearer, Character c)
            {
                // Returns false for a bearer without Warhorn even if it is a Warlord, so the
                // thrall rule below only applies to horn bearers.
                var m = Of(bearer);
                if (m == null || c == null || !m.Has(RarityFusion.Fuse.Warhorn)) return false;
                // ReadHorn runs on every query, so HornUntil and Horned reflect the ZDO as this
                // client last received it.
                m.ReadHorn();
                if (m.HornUntil > RarityMods3.NetMs() && m.Horned.Contains(c.GetZDOID()))
                    return true;
                // a Warlord's thrall fights like a horned kin as long as the
                // master still walks the world
                return m.Has(RarityFusion.Fuse.Warlord) && RarityMods3.IsMinion(c)
                    && RarityMods3.ForPacks.MasterOf(c) == bearer.GetZDOID();
            }

            // the rally call: one ring per horned kin on this client
            private static long RingOf(Character c)
            {
                // Casting through uint keeps a negative instance id from sign-extending, so the
                // upper bits of the key come only from the constant and each creature gets its own
                // ring key.
                return 0x4D00000000L ^ (uint)c.GetInstanceID();
            }

            private static void ShowHorn(Mind m, ZDO zdo)
            {
                // only a held Warhorn holds the call; unequipping must not
                // leave the marks rallying players to a bearer who let go
                if (!m.Has(RarityFusion.Fuse.Warhorn))
                {
                    // ForgetHorn runs only while something is still held, so a bearer that never
                    // had rings pays nothing each frame.
                    if (m.HornRings.Count > 0 || m.HornShown.Count > 0) m.ForgetHorn();
                    return;
                }

                if (Time.time >= m.NextHornShown)
                {
                    // The set of kin is rebuilt twice a second. The rings below are redrawn on
                    // every call from that cached set.
                    m.NextHornShown = Time.time + 0.5f;
                    m.ReadHorn();
                    m.HornShown.Clear();

                    // With the horn expired and no Warlord, the set stays empty, and the loop
                    // below clears every ring.
                    var hornUp = m.HornUntil > RarityMods3.NetMs();
                    var warlord = m.Has(RarityFusion.Fuse.Warlord);
                    if (hornUp || warlord)
                    {
                        var bearer = m.Me.GetZDOID();
                        foreach (var c in Character.GetAllCharacters())
                        {
                            if (c == null || c == m.Me || c.IsDead() || c is Player) continue;
                            if (c.m_nview == null || !c.m_nview.IsValid()) continue;
                            if ((hornUp && m.Horned.Contains(c.GetZDOID()))
                                || (warlord && RarityMods3.IsMinion(c)
                                    && RarityMods3.ForPacks.MasterOf(c) == bearer))
                                m.HornShown.Add(c);
                        }
                    }

                    // Walks backward so RemoveAt doesn't skip entries. Any ring whose creature
                    // left the set is handed to AuraFx.Forget and dropped.
                    for (var i = m.HornRings.Count - 1; i >= 0; i--)
                    {
                        var held = false;
                        foreach (var c in m.HornShown)
                        {
                            if (c != null && RingOf(c) == m.HornRings[i]) { held = true; break; }
                        }
                        if (!held) { AuraFx.Forget(m.HornRings[i]); m.HornRings.RemoveAt(i); }
                    }
                }
                if (m.HornShown.Count == 0) return;

                var cam = Utils.GetMainCamera();
                if (cam == null) return;
                foreach (var c in m.HornShown)
                {
                    if (c == null || c.IsDead()) continue;
                    var at = c.transform.position;
                    // Kin more than 60 m from the camera are not drawn this frame.
                    if ((cam.transform.position - at).sqrMagnitude > 60f * 60f) continue;

                    var key = RingOf(c);
                    if (!m.HornRings.Contains(key)) m.HornRings.Add(key);
                    // The ring radius is 2.2 times the creature's radius, never below 1.2. A
                    // radius of 0.4 gives 0.88, raised to 1.2; a radius of 1 gives 2.2.
                    AuraFx.Ring(key, at, Mathf.Max(1.2f, c.GetRadius() * 2.2f),
                        HornRed, ModGlow.Of(at, GlowKind.Effect, 1.4f, 0.2f));
                }
            }

            // ---- names and lookups ----

            private static int Bit(RarityFusion.Fuse f)
            {
                // A fuse not listed here maps to 0.
                switch (f)
                {
                    case RarityFusion.Fuse.Broodeater: return 1;
                    case RarityFusion.Fuse.Warhorn: return 2;
                    case RarityFusion.Fuse.Warlord: return 4;
                    case RarityFusion.Fuse.Hydra: return 8;
                    case RarityFusion.Fuse.Hexeye: return 16;
                    case RarityFusion.Fuse.Bastion: return 32;
                    case RarityFusion.Fuse.Grovewarden: return 64;
                    case RarityFusion.Fuse.Frostroot: return 128;
                    case RarityFusion.Fuse.Stormlink: return 256;
                    default: return 0;
                }
            }

            internal static Mind Of(Character c)
            {
                if (c == null) return null;
                // Of never returns null for a non-null character. A miss creates and stores a
                // Mind, so callers that only want to look up must use minds directly, as Gone and
                // Wear do.
                if (minds.TryGetValue(c, out var m)) return m;

                // Pruning runs only on a miss and at most every 30 s. kv.Key == null uses Unity's
                // equality, so it matches characters that were destroyed but are still held as
                // keys.
                if (Time.time >= nextPrune)
                {
                    nextPrune = Time.time + 30f;
                    goneMinds.Clear();
                    // Keys are gathered first because a Dictionary can't be changed while it is
                    // being enumerated. Each dead Mind is told to Forget before it is removed.
                    foreach (var kv in minds) if (kv.Key == null) goneMinds.Add(kv.Key);
                    foreach (var c2 in goneMinds) { minds[c2].Forget(); minds.Remove(c2); }
                    goneMinds.Clear();
                }

                m = new Mind { Me = c };
                minds[c] = m;
                return m;
            }

            internal static bool Is(Character c, RarityFusion.Fuse f)
            {
                var m = Of(c);
                return m != null && m.Has(f);
            }

            // ---- the hooks ----

            internal static void Drive(Character me, ZDO zdo, Character target)
            {
                var m = Of(me);
                if (m == null) return;

                // A held prey is let go once the bearer loses Broodeater, and this check runs
                // before the Any test, so it happens even when no fuse is left.
                if (m.PreyFor > 0f && !m.Has(RarityFusion.Fuse.Broodeater)) LetGo(m);
                if (!m.Any) return;

                // Each fuse's step runs only if the fuse is held. The steps share the Mind but not
                // each other's timers.
                if (m.Has(RarityFusion.Fuse.Broodeater)) Brood(m);
                if (m.Has(RarityFusion.Fuse.Warhorn)) Horn(m, zdo, target);
                if (m.Has(RarityFusion.Fuse.Hexeye)) Gaze(m, zdo);
                if (m.Has(RarityFusion.Fuse.Grovewarden)) Grove(m);
            }

            internal static void Show(Character me, ZDO zdo)
            {
                var m = Of(me);
                if (m == null) return;
                // A Mind with no fuse drops all its visuals on every Show.
                if (!m.Any) { m.Forget(); return; }
                ShowBrood(m);
                ShowHorn(m, zdo);
                ShowGaze(m, zdo);
                ShowTotems(m);
            }

            internal static void Gone(Character me)
            {
                // `is null` checks the plain reference, so a character Unity has already destroyed
                // is still looked up and its Mind cleaned.
                if (me is null || !minds.TryGetValue(me, out var m)) return;
                if (m.PreyFor > 0f) LetGo(m);
                m.Forget();
            }

            internal static void Wear(Character c, RarityMods.Mod worn)
            {
                // Both Shocking and Bound must be worn together for StormThread.Ensure to run.
                if ((worn & (RarityMods.Mod.Shocking | RarityMods.Mod.Bound))
                    == (RarityMods.Mod.Shocking | RarityMods.Mod.Bound))
                    StormThread.Ensure(c);

                // Only an existing Mind is marked stale; wearing a mod never creates one.
                if (minds.TryGetValue(c, out var m)) m.Stale();
            }

            // ---- the Event: one path for the host's own marks and the
            //      cross-peer ones, so the two can never drift apart ----

            internal static void Register()
            {
                var rpc = ZRoutedRpc.instance;
                if (rpc == null) return;
                // rpcOn remembers which ZRoutedRpc instance has the handler, so the handler is
                // registered once per instance and again when a new instance replaces it.
                if (rpc == rpcOn) return;
                rpc.Register<ZPackage>(Rpc, Receive);
                rpcOn = rpc;
            }

            private static ZPackage Pack(int kind, ZDOID a, ZDOID b,
                                         Vector3 at, float x, float y, string word)
            {
                // The write order (kind, two ids, position, x, y, word) must match the read order
                // in Receive exactly. A null word is written as an empty string.
                var p = new ZPackage();
                p.Write(kind);
                p.Write(a);
                p.Write(b);
                p.Write(at);
                p.Write(x);
                p.Write(y);
                p.Write(word ?? "");
                return p;
            }

            // toward every player: all draw the same mark, the same sound
            internal static void Cue(int kind, ZDOID a, ZDOID b, Vector3 at, float x = 0f, float y = 0f)
            {
                // Registering before sending makes sure the sender has the handler too.
                Register();
                ZRoutedRpc.instance?.InvokeRoutedRPC(0L, Rpc, new object[] { Pack(kind, a, b, at, x, y, null) });
            }

            // private to one player: curse words have no business on a
            // bystander's screen
            private static void CueTo(long peer, int kind, Vector3 at, float x, float y, string word)
            {
                Register();
                // The peer is the owner id of the watched player's ZDO, so only that machine
                // receives the curse words.
                ZRoutedRpc.instance?.InvokeRoutedRPC(peer, Rpc, new object[] { Pack(kind, ZDOID.None, ZDOID.None, at, x, y, word) });
            }

            private static void Receive(long sender, ZPackage pkg)
            {
                try
                {
                    var kind = pkg.ReadInt();
                    var a = pkg.ReadZDOID();
                    var b = pkg.ReadZDOID();
                    var at = pkg.ReadVector3();
                    var x = pkg.ReadSingle();
                    var y = pkg.ReadSingle();
                    var word = pkg.ReadString();

                    // Kinds outside 1–11 are dropped before Seen is indexed, so Seen needs an
                    // entry for each index up to 11.
                    if (kind < 1 || kind > 11)
                        return;
                    // NaN slips past every comparison in the clamps below and
                    // can wedge a look at its position for good
                    if (float.IsNaN(at.x) || float.IsNaN(at.y) || float.IsNaN(at.z))
                        return;
                    Seen[kind]++;

                    // Kind 7 is handled before the distance test, so a curse lands however far the
                    // player is from the position sent.
                    if (kind == 7) { RarityMods3.ForPacks.TakeGaze(word, x, y); return; }

                    var p = Player.m_localPlayer;
                    // Other kinds are ignored more than 180 m from the local player. With no local
                    // player there is no distance test.
                    if (p != null && (p.transform.position - at).sqrMagnitude
                        > 180f * 180f)
                        return;

                    // The pull is recorded before the draw gate, so TakePull runs even headless or
                    // when CreatureRarity isn't working. It gets the raw x and clamps it itself.
                    if (kind == 1) TakePull(a, b, x);
                    if (!CreatureRarity.Working || Env.Headless) return;
                    // x and y are clamped to 0–120 only for drawing. Any exception above is
                    // reported and kept inside the handler.
                    Draw(kind, a, at, Mathf.Clamp(x, 0f, 120f), Mathf.Clamp(y, 0f, 120f));
                }
                catch (Exception e) { Guard.Report("packs: cue", e); }
            }

            private static Character Find(ZDOID id)
            {
                // A none id, or a scene not yet loaded, gives null rather than a lookup.
                if (id.IsNone() || ZNetScene.instance == null) return null;
                var go = ZNetScene.instance.FindInstance(id);
                return go != null ? go.GetComponent<Character>() : null;
            }

            private static void Draw(int kind, ZDOID a, Vector3 at, float x, float y)
            {
                // Kind 7 never reaches this switch, because Receive returns after TakeGaze.
                switch (kind)
                {
                    case 1:
                        RarityMods2.Vfx.Sound(at, new[] { "sfx_wraith_alerted", "sfx_ghost_alert" });
                        RarityMods2.Vfx.Play(at + Vector3.up * 0.6f, new[] { "vfx_BloodHit", "vfx_HitSparks" });
                        break;
                    case 2:
                        RarityMods2.Vfx.Sized(at, 1.4f, new[] { "vfx_corpse_destruction_small", "vfx_BloodHit" });
                        RarityMods2.Vfx.Play(at, new[] { "vfx_BloodHit", "vfx_HitSparks" });
                        RarityMods2.Vfx.Sound(at, new[] { "sfx_bear_bite_attack_impact", "sfx_asksvin_bite" });
                        RarityMods2.Vfx.Sound(at, new[] { "sfx_creature_consume", "sfx_eat" });
                        RarityMods2.Mark.Put(at, 1.8f, 0.7f, Blood, GlowKind.Effect);
                        {
                            // Only the creature named by the first id is looked up. A missing one
                            // just skips the ride effect.
                            var gulped = Find(a);
                            if (gulped != null && x > 0f)
                                RarityMods2.Vfx.Ride(gulped.transform,
                                    new[] { "vfx_HealthUpgrade", "vfx_creature_soothed" });
                        }
                        break;
                    case 3:
                        // visible for the whole windup
                        if (GroundTelegraph.Windup(at, x, y, DangerTheme.Fire, 0f, GlowKind.Warn) == null)
                            RarityMods2.Mark.Put(at, x, y, HornRed, GlowKind.Warn);
                        RarityMods2.Vfx.Sound(at, new[] { "sfx_troll_alerted", "sfx_lox_alerted", "sfx_draugr_alerted" });
                        break;
                    case 4:
                        // concentric so the GROWTH is what the eye reads
                        Shockring.Put(at, x, 1.1f, HornRed);
                        Shockring.Put(at, x * 0.6f, 0.8f, HornRed);
                        RarityMods2.Vfx.Sound(at, new[] { "sfx_gjall_alerted", "sfx_fenring_howl", "sfx_gdking_scream" });
                        RarityMods2.Vfx.Sized(at, 3f, new[] { "fx_eikthyr_stomp", "vfx_lox_groundslam" });
                        GameCamera.instance?.AddShake(at, x, 0.6f, false);
                        break;
                    case 5:
                        RarityMods2.Vfx.Sized(at + Vector3.up, 0.9f, new[] { "vfx_HitSparks", "fx_crit" });
                        RarityMods2.Vfx.Sound(at, new[] { "sfx_metal_shield_blocked", "sfx_ice_destroyed" });
                        break;
                    case 6:
                        RarityMods2.Vfx.Sound(at, new[] { "sfx_wraith_alerted", "sfx_ghost_alert" });
                        break;
                    case 8:
                        RarityMods2.Vfx.Sized(at, 1.5f, new[] { "fx_chainlightning_hit", "fx_lightningweapon_hit", "vfx_HitSparks" });
                        RarityMods2.Vfx.Sound(at, new[] { "sfx_weapons_lightning_impact", "sfx_StaffLightning_fire" });
                        break;
                    case 9:
                        RarityMods2.Mark.Put(at, 1.3f, 0.9f, Rime, GlowKind.Effect);
                        RarityMods2.Vfx.Play(at + Vector3.up * 0.9f, new[] { "vfx_blob_frost_hit", "vfx_ColdBall_Hit" });
                        RarityMods2.Vfx.Sound(at, new[] { "sfx_Frost_Start", "sfx_frost", "sfx_ice_destroyed" });
                        break;
                    case CueFrostRoot:
                        RarityMods2.Vfx.Sized(at, 1.8f, RarityMods2.BurstFx(RarityMods2.Element.Frost));
                        RarityMods2.Vfx.Sound(at, new[] { "sfx_ice_destroyed", "sfx_dragon_coldball_explode" });
                        break;
                    case 11:
                        // the curse is NOT in this package: CueTo sent its
                        // words to its own player alone
                        RarityMods2.Vfx.Sized(at, 1.2f, new[] { "fx_chainlightning_hit", "vfx_HitSparks" });
                        RarityMods2.Vfx.Sound(at, new[] { "sfx_StaffLightning_charge", "sfx_StaffLightning_fire" });
                        break;
                }
            }

            // ---- the gaze: a line, never a beam ----

            private static LineRenderer Line(Transform parent, string name, bool loop)
            {
                // Returns null when Lines has no material, so callers must handle a missing line.
                var mat = Lines.Material;
                if (mat == null) return null;
                var go = new GameObject(name);
                go.transform.SetParent(parent, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.sharedMaterial = mat;
                // The line is parented to the given transform only for lifetime. Its points are in
                // world space, so moving the parent doesn't move them.
                lr.useWorldSpace = true;
                lr.loop = loop;
                lr.alignment = LineAlignment.View;
                lr.textureMode = LineTextureMode.Stretch;
                lr.numCapVertices = 2;
                lr.numCornerVertices = 1;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                lr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                return lr;
            }

            /// <summary>
            /// The attack-speed factor while rimed is 1 minus the slow. A slow of 0.3 gives 0.7;
            /// once RimeUntil passes it is 1.
            /// </summary>
            internal static float RimeSwing => Time.time < RimeUntil ? 1f - rimeSlow : 1f;

            // A vanilla Burster root is POISON; a Frostroot root is the
            // bearer's ice.
            internal static RarityMods2.Element RootElement(Character bearer)
                => Is(bearer, RarityFusion.Fuse.Frostroot) ? RarityMods2.Element.Frost : RarityMods2.Element.Poison;

            // Called the moment a Frostroot root comes out. The tag follows
            // the ROOT, not its bearer: a Burster spawned NEAR a Frostroot
            // must not pick the trait up from proximity.
            internal static void RootRaised(Character bearer, Character root)
            {
                if (!Is(bearer, RarityFusion.Fuse.Frostroot)) return;
                if (root == null || root.m_nview == null || !root.m_nview.IsValid()) return;
                // The tag is kept on the root's own ZDO, so every client that reads the root sees
                // it. A root without a valid view is never tagged.
                root.m_nview.GetZDO().Set(FrostKey, true);
                // FrostLook is added once; a second call for the same root doesn't stack it.
                if (root.GetComponent<FrostLook>() == null) root.gameObject.AddComponent<FrostLook>();
                Cue(CueFrostRoot, root.GetZDOID(), ZDOID.None, root.transform.position);
            }

            internal static bool IsFrostRoot(Character c)
            {
                var nv = c != null ? c.m_nview : null;
                // Reads only the ZDO flag, so the answer is the same on any machine that has the
                // root's ZDO.
                return nv != null && nv.IsValid() && nv.GetZDO().GetBool(FrostKey, false);
            }

            // Re-paints the strike a Frostroot root lands: the whole bite is
            // set to frost.
            internal static void RootBlow(HitData hit, Character root)
            {
                if (!IsFrostRoot(root)) return;
                // A hit with no combat damage, as RarityMods.Combat counts it, is left unchanged.
                var dmg = RarityMods.Combat(hit);
                if (dmg <= 0f) return;
                // The damage is copied out, every listed type is zeroed, the whole total goes to
                // frost, and the copy is written back to the hit.
                var d = hit.m_damage;
                d.m_damage = 0f; d.m_blunt = 0f; d.m_slash = 0f; d.m_pierce = 0f;
                d.m_fire = 0f; d.m_lightning = 0f; d.m_poison = 0f; d.m_spirit = 0f;
                d.m_frost = dmg;
                hit.m_damage = d;
                FrostBlows++;
                rimeHit = hit;
            }

            internal static void TakeRime(Player p)
            {
                var sem = p != null ? ((Character)p).GetSEMan() : null;
                if (sem == null) return;
                // The duration has a 0.5 s floor, and the slow is held to 0–0.9 so RimeSwing never
                // drops below 0.1.
                var seconds = Mathf.Max(0.5f, Tunables.Of("frostroot.lasts"));
                rimeSlow = Mathf.Clamp(Tunables.Of("frostroot.slow"), 0f, 0.9f);
                RimeUntil = Time.time + seconds;
                RimeHits++;

                // Kept returns a status template by key, and its fields are set up again on each
                // hit before use.
                var se = StatusTemplates.Kept<Rimed>(RimeStatus);
                se.Key = RimeStatus;
                se.Harmful = true;
                var icon = PassiveTree.UI.IconRegistry.Maybe(RarityMods.Icon(RarityMods.Mod.Chilling));
                if (icon != null) se.m_icon = icon;
                se.m_name = L.Id("status.enemyrime.name", "Rimed");
                se.m_tooltip = Wiki.Live(L.Id("status.enemyrime.tip",
                    "Your attacks are {frostroot.slow} slower. Fire burns the rime off."));
                se.m_ttl = seconds;

                // The status change is deferred through StatusQueue. If the effect is already on,
                // its ttl and timer are reset rather than a second copy being added; the lambda
                // uses the seconds captured here.
                StatusQueue.Later(() =>
                {
                    var ex = sem.GetStatusEffect(StringExtensionMethods.GetStableHashCode(RimeStatus));
                    if (ex != null) { ex.m_ttl = seconds; ex.ResetTime(); }
                    else sem.AddStatusEffect(se, false, 0, 0f);
                });

                // Kind 9 shows the rime at the player's position on every nearby client.
                Cue(9, ((Character)p).GetZDOID(), ZDOID.None, ((Character)p).transform.position);
            }

            internal static bool RimedNow()
            {
                // Checks only the local player.
                var sem = ((Character)Player.m_localPlayer)?.GetSEMan();
                return sem != null && sem.GetStatusEffect(StringExtensionMethods.GetStableHashCode(RimeStatus)) != null;
            }

            /// <summary>
            /// When TestSight is set it replaces the AI's own sight test.
            /// </summary>
            private static bool Sees(Character me, BaseAI ai, Player p)
                => TestSight != null ? TestSight(me, p) : ai.CanSeeTarget(p);

            // ---------------- Hexeye: the GAZE -------------------

            private static void Gaze(Mind m, ZDO zdo)
            {
                // Gaze holds are checked four times a second.
                if (Time.time < m.NextGazeLook) return;
                m.NextGazeLook = Time.time + 0.25f;

                var me = m.Me;
                var ai = me.GetBaseAI();
                var list = m.Gazes;
                var reach = Tunables.Of("hexeye.reach");
                var need = Tunables.Of("hexeye.gaze");
                var linger = Tunables.Of("hexeye.falls");
                var now = Time.time;
                var foe = RarityMods2.Side.Of(me);
                // A tamed bearer, or one without a BaseAI, sees no player, so all its holds start
                // to fall.
                var seeing = ai != null && !me.IsTamed();
                var changed = false;

                foreach (var p in Player.GetAllPlayers())
                {
                    if (p == null || p.m_nview == null || !p.m_nview.IsValid()) continue;

                    bool sees;
                    if (seeing && !p.IsDead() && foe.Hurts(p)
                        && (p.transform.position - me.transform.position).sqrMagnitude <= reach * reach
                        && Sees(me, ai, p))
                        sees = true;
                    else sees = false;

                    var at = -1;
                    for (var i = 0; i < list.Count; i++)
                        if (list[i].P == p) { at = i; break; }

                    if (sees)
                    {
                        // A new hold starts its timer in local time for locking and in network
                        // milliseconds for viewers. Kind 6 sounds at the bearer.
                        if (at < 0)
                        {
                            list.Add(new GazeHold { P = p, Id = p.GetZDOID(), Since = now, SinceMs = RarityMods3.NetMs() });
                            changed = true;
                            Cue(6, me.GetZDOID(), p.GetZDOID(), me.GetCenterPoint());
                            continue;
                        }

                        var g = list[at];
                        // Regaining sight clears Lost. Only locked holds can still be in the list
                        // after a lapse, because an unlocked hold is removed the moment sight
                        // fails.
                        if (g.Lost > 0f) { g.Lost = 0f; changed = true; }

                        // A hold locks after need seconds of unbroken sight. With need at 3, a
                        // player seen at t = 10 is locked on the first look at or after t = 13.
                        if (!g.Locked && now - g.Since >= need)
                        {
                            g.Locked = true;
                            g.Curse = RarityMods3.ForPacks.PickCurseFor(me);
                            g.NextSend = 0f;
                            changed = true;
                            GazeLocks++;
                        }

                        // the curse goes to the watched player's own peer only
                        if (g.Locked && now >= g.NextSend)
                        {
                            // While locked, the curse is resent every 0.5 s. x carries linger +
                            // 0.5 and y the curse power to TakeGaze on that player's machine.
                            g.NextSend = now + 0.5f;
                            CueTo(p.m_nview.GetZDO().GetOwner(), 7, p.transform.position,
                                 linger + 0.5f, ModifierTuning.CursePower.Value, g.Curse);
                        }
                    }
                    else if (at >= 0)
                    {
                        var g = list[at];
                        // Lost records when sight failed. A locked hold stays listed until linger
                        // seconds pass: with linger 4 it is removed on the first look 4 s later.
                        if (g.Lost <= 0f) { g.Lost = now; changed = true; }
                        if (g.Locked && now - g.Lost < linger) continue;
                        list.RemoveAt(at);
                    }
                }

                // a dropped Player component takes its hold with it
                for (var i = list.Count - 1; i >= 0; i--)
                    if (list[i].P == null) { list.RemoveAt(i); changed = true; }

                // The ZDO is written only when a hold was added, locked, lost, regained or
                // dropped.
                if (!changed) return;

                var glist = new ZPackage();
                var now2 = 0;
                // Only holds with sight right now are published. The count is written first, which
                // is all GazesShown reads.
                foreach (var x in list) if (x.Lost <= 0f) now2++;
                glist.Write(now2);
                foreach (var x in list)
                {
                    if (x.Lost > 0f) continue;
                    glist.Write(x.Id);
                    glist.Write(x.Locked);
                    // SinceMs is network time, so each viewer can work out the hold's age against
                    // the shared clock.
                    glist.Write(x.SinceMs);      // viewers' clocks may not be the host's
                }
                zdo.Set(GazeListKey, glist.GetArray());
            }

            // whether the bearer's gaze is on this player right now
            internal static bool GazeOn(Character bearer, Player p, out bool locked)
            {
                locked = false;
                var m = Of(bearer);
                // Reads the Mind on this machine. A hold that is lingering after losing sight
                // counts as off.
                if (m == null) return false;
                foreach (var g in m.Gazes)
                    if (g.P == p && g.Lost <= 0f) { locked = g.Locked; return true; }
                return false;
            }

            // every gaze the bearer is holding
            internal static int GazesShown(Character bearer)
            {
                var nv = bearer != null ? bearer.m_nview : null;
                // Uses the published ZDO list rather than a Mind, so it works on any client. It
                // returns 0 when nothing has been written yet.
                var raw = nv != null && nv.IsValid() ? nv.GetZDO().GetByteArray(GazeListKey, (byte[])null) : null;
                if (raw == null || raw.Length == 0) return 0;
                return new ZPackage(raw).ReadInt();
            }
        }
    }
}
