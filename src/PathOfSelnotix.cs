/*
 * Sends each locally earned XP amount to every other peer as one routed text message, and grants
 * incoming amounts to the local player's Progress when the award point lies within reach. Kills go
 * out at once through Kill or AllyKill. Blow XP is pooled by Blow and sent by Tick once its timer
 * runs out, so Tick must be called regularly. Register must run once ZRoutedRpc.instance exists,
 * and again whenever that instance changes. Incoming grants are capped per sender by a refilling
 * purse sized from the receiver's XP to next level. ShieldFlightFx is attached once to a shield
 * projectile and, each frame, spins its model and drives trail emitters until the projectile hits
 * or is flagged still in its ZDO.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using Splatform;

namespace PassiveTree
{
    /// <summary>
    /// Shared XP: the pull lives on the local player, so you can only earn where your own
    /// avatar stands. A player whose avatar is elsewhere loses the XP while standing in the
    /// fight. Nearby players therefore exchange each earned amount over one small routed RPC
    /// (InvokeRoutedRPC + Rpc.Register<string>). Each peer then grants only its own avatar's
    /// share, split evenly by how many players stand within <see cref="Plugin.ShareXpRadius"/>.
    /// Each peer applies only to its own Progress.
    /// </summary>
    public static class SharedXp
    {
        /// <summary>
        /// Route name shared by Register and Send; a peer must have registered it before awards can
        /// reach it.
        /// </summary>
        const string Rpc = "PassiveTree_Xp";
        /// <summary>
        /// The routed RPC instance the handler was last registered on, letting Register be called
        /// repeatedly yet register only once per instance, and again after a new instance replaces
        /// it.
        /// </summary>
        static ZRoutedRpc registeredOn;

        /// <summary>
        /// Seconds between the first pooled blow and the batch send in Tick.
        /// </summary>
        const float FlushEvery = 2f;
        /// <summary>
        /// pending is blow XP not yet sent; flushAt is the Time.time at which Tick sends it, with
        /// zero meaning no batch is open.
        /// </summary>
        static float pending, flushAt;
        /// <summary>
        /// PurseMax and PurseFill are multiples of the receiver's XP to next level, giving the cap
        /// and the per-second refill in Draw; BossReach scales the share radius for boss awards, so
        /// a radius of 40 becomes 100.
        /// </summary>
        const float PurseMax = 3f, PurseFill = 0.5f, BossReach = 2.5f;

        public static bool On => Plugin.ShareXp.Value && Plugin.ShareXpRadius.Value > 0f;

        /// <summary>What this avatar's own pull receives — the whole group amount scaled by how
        /// many players stand within reach, matching every remote peer's grant. bossReach reads
        /// the same boss allowance those peers apply.</summary>
        public static float LocalShare(float amount, Vector3 at, bool boss = false)
        {
            // With sharing off, or for a non-positive amount, the amount is returned whole and
            // unsplit.
            if (!On || amount <= 0f) return amount;
            float reach = Plugin.ShareXpRadius.Value * (boss ? BossReach : 1f);
            float r2 = reach * reach;
            // Counts every living player within reach of the award point, the local one among them
            // when in range. Example: amount 90 with three players in range returns 30, and Max(1,
            // n) keeps an empty area from dividing by zero.
            int n = 0;
            foreach (var pl in Player.GetAllPlayers())
                if (pl != null && !pl.IsDead() && (pl.transform.position - at).sqrMagnitude <= r2) n++;
            return amount / Mathf.Max(1, n);
        }

        public static void Register()
        {
            var rpc = ZRoutedRpc.instance;
            // Does nothing when there is no routed RPC yet or the handler is already on this
            // instance, so calling it often never registers twice.
            if (rpc == null || rpc == registeredOn) return;
            rpc.Register<string>(Rpc, OnAward);
            registeredOn = rpc;
        }

        public static void Kill(float amount, string source, Vector3 at, bool boss = false)
        {
            // The killer's own award is sent whole; each receiver decides by distance and purse
            // what it keeps.
            Send(amount, source, at, boss);
        }

        /// <summary>The share granted to an ally's kill. Nothing is granted from out of range,
        /// and the local share is passed on to the other peers.</summary>
        public static void AllyKill(float amount, string source, Vector3 at, bool boss = false)
        {
            var lp = Player.m_localPlayer;
            if (lp == null || amount <= 0f) return;
            // Reach falls back to a radius of 40 when the configured radius is zero, so this range
            // check always has a radius.
            float reach = Reach(boss);
            float mine = LocalShare(amount, at, boss);
            // The local avatar gets the share only if it is alive and inside reach; Send then
            // forwards that already split share rather than the original amount.
            if (!lp.IsDead() && (lp.transform.position - at).sqrMagnitude <= reach * reach)
                Progress.Current?.AddXp(mine, source, true, at, false, "убийства");
            Send(mine, source, at, boss);
        }

        /// <summary>
        /// Example: a radius setting of 0 for a boss gives 40 × 2.5 = 100.
        /// </summary>
        static float Reach(bool boss) => (Plugin.ShareXpRadius.Value > 0f ? Plugin.ShareXpRadius.Value : 40f)
                                          * (boss ? BossReach : 1f);

        /// <summary>Pools XP from blows and sends it as one batch <see cref="FlushEvery"/> seconds
        /// after the first blow.</summary>
        public static void Blow(float amount) { if (On && amount > 0f) { pending += amount; if (flushAt <= 0f) flushAt = Time.time + FlushEvery; } }
        /// <summary>
        /// Sends the whole pool from the local avatar's position with no source, which receivers
        /// treat as combat XP rather than a kill.
        /// </summary>
        public static void Tick()
        {
            if (flushAt <= 0f || Time.time < flushAt) return;
            // The pool is cleared before the player check, so a batch that comes due while there
            // is no local player is dropped, not kept.
            float a = pending; pending = 0f; flushAt = 0f;
            var lp = Player.m_localPlayer;
            if (lp != null) Send(a, null, lp.transform.position);
        }

        static void Send(float amount, string source, Vector3 at, bool boss = false)
        {
            // Nothing is sent when sharing is off, when the amount is not positive, or when no
            // peers are connected.
            if (!On || amount <= 0f) return;
            if (Player.m_localPlayer == null || ZRoutedRpc.instance == null || ZNet.instance == null) return;
            if (ZNet.instance.GetPeers().Count == 0) return;
            // The payload is x;y;z;amount;source;boss in invariant culture, so a decimal comma in
            // some locale cannot break the split on ';' or the parse in OnAward; position is
            // rounded to two decimals and amount to four.
            var p = string.Join(";",
                at.x.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                at.y.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                at.z.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                amount.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture),
                source ?? "",
                boss ? "1" : "0");
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, p);
        }

        /// <summary>A purse for what one sender's awards may grant. Its size and refill are in
        /// terms of the receiver's XP to the next level.</summary>
        struct Purse { public float Left, When; }
        /// <summary>
        /// One purse per sender id for the session; Draw creates entries on a sender's first award
        /// and prunes idle ones.
        /// </summary>
        static readonly Dictionary<long, Purse> purses = new Dictionary<long, Purse>();

        /// <summary>
        /// Grants at most what the sender's purse holds, refilling it linearly with time since its
        /// last draw. Example: XpToNext 200 gives cap 600 and refill 100 per second; a purse left
        /// at 50 two seconds ago holds min(600, 250) = 250, so a request of 300 grants 250 and
        /// leaves 0.
        /// </summary>
        static float Draw(long key, float want, float level)
        {
            var cap = Mathf.Max(1f, level * PurseMax);
            var fill = Mathf.Max(1f, level * PurseFill);
            purses.TryGetValue(key, out var p);
            // A sender with no entry reads as the default struct with When 0, which counts as a
            // full purse.
            float left = p.When <= 0f ? cap : Mathf.Min(cap, p.Left + (Time.time - p.When) * fill);
            float granted = Mathf.Min(want, left);
            purses[key] = new Purse { Left = left - granted, When = Time.time };
            // A peer that left never reports again — retire idle purses so the table cannot grow
            // one entry per sender ever seen over a long session.
            if (purses.Count > 64) foreach (var k in System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(purses, e => Time.time - e.Value.When > 300f), e => e.Key)))
                purses.Remove(k);
            return granted;
        }

        /// <summary>
        /// Handles an award from another peer by checking range, drawing from that sender's purse,
        /// then adding to Progress. A payload with no sixth field reads as a non-boss award.
        /// </summary>
        static void OnAward(long sender, string payload)
        {
            if (!On || string.IsNullOrEmpty(payload)) return;
            var lp = Player.m_localPlayer;
            if (lp == null || Progress.Current == null) return;
            // Host also receives its own routed send back.
            if (ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.m_id) return;
            var parts = payload.Split(';');
            // Any number that fails to parse drops the whole award.
            if (parts.Length < 5) return;
            if (!float.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x) ||
                !float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y) ||
                !float.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var z) ||
                !float.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var amount)) return;
            if (amount <= 0f) return;
            string source = parts[4];
            // An empty source marks pooled blow XP and a named source marks a kill, which sets the
            // kill flag and label passed to AddXp.
            bool kill = !string.IsNullOrEmpty(source);
            bool boss = parts.Length > 5 && parts[5] == "1";
            // Uses the configured radius directly, which On already requires to be positive.
            float reachSb = Plugin.ShareXpRadius.Value * (boss ? BossReach : 1f);
            // Range is checked before the purse, so out-of-range awards spend none of the sender's
            // allowance.
            if ((lp.transform.position - new Vector3(x, y, z)).sqrMagnitude > reachSb * reachSb) return;
            amount = Draw(sender, amount, Progress.Current.XpToNext);
            // Tiny remainders from a nearly empty purse are discarded rather than granted.
            if (amount <= 0.01f) return;
            Progress.Current.AddXp(amount, kill ? source : null, kill,
                                   new Vector3(x, y, z), false, kill ? "убийства" : "бой");
        }
    }

    /// <summary>Flight visuals for a thrown shield: spins the model and draws soft, rim and
    /// body trails while it flies, and stops them once it hits or is held still. Local to the
    /// client, visual only; attached once per projectile.</summary>
    public sealed class ShieldFlightFx : MonoBehaviour
    {
        /// <summary>
        /// The projectile whose hit flag and ZDO decide when spinning and trails stop.
        /// </summary>
        Projectile p;
        Transform model;
        /// <summary>
        /// Rest pose the spin is composed onto each frame, taken after any re-orientation at
        /// attach.
        /// </summary>
        Quaternion baseRot;
        /// <summary>
        /// Read only for wheels: the rest position is rolled with the spin, so an off-centre mesh
        /// orbits the ring axis.
        /// </summary>
        Vector3 basePos;
        /// <summary>
        /// angle is the current spin in degrees, kept in [0, 360); spin is degrees per second,
        /// which AttachWheel replaces.
        /// </summary>
        float angle, spin = 1080f;
        TrailRenderer core, rim, body;
        const float SpinDegPerSec = 1080f;          // a spearhead spins as it flies
        Transform rimPoint;
        bool wheel;                                  // a /deg page spins in its own plane
        /// <summary>
        /// Distance of rimPoint from the spin axis, matched to the measured mesh size.
        /// </summary>
        float rimRadius;

        /// <summary>
        /// ZDO bool key; once it is true on the projectile's ZDO, the shield counts as held still
        /// and stops spinning and trailing.
        /// </summary>
        internal const string StillKey = "pt.still";

        /// <summary>A /deg page: spins in its own plane as it skims.</summary>
        public static void AttachWheel(Projectile p, GameObject model, float degPerSec)
        {
            // Returns early on null input or when effects are already attached, so each projectile
            // gets only one component.
            if (p == null || model == null || p.GetComponent<ShieldFlightFx>() != null) return;
            var fx = p.gameObject.AddComponent<ShieldFlightFx>();
            fx.p = p; fx.model = model.transform; fx.wheel = true;
            // A non-positive rate falls back to 1080 degrees per second.
            fx.spin = degPerSec > 0f ? degPerSec : SpinDegPerSec;
            EdgeOn(fx.model);
            fx.baseRot = fx.model.localRotation;
            fx.basePos = fx.model.localPosition;
            // Radius is 0.35 when no mesh bounds are found; otherwise it is half the Z component
            // of the bounds size rotated by the rest pose, clamped to 0.2–0.9, so an extent of 1.0
            // gives 0.5.
            float r = 0.35f;
            if (MeshExtent(model.transform, out var lb))
                r = Mathf.Clamp(Mathf.Abs((fx.baseRot * lb.size).z) * 0.5f, 0.2f, 0.9f);
            fx.rimRadius = r;
            // Every trail needs the soft material; without it the wheel still spins but draws no
            // trails.
            var soft = BondFx.SoftMaterial;
            if (soft != null)
            {
                fx.core = Trail(p.transform, soft, r * 1.2f, 0.28f, new Color(1f, 0.93f, 0.75f, 0.28f));
                fx.rimPoint = new GameObject("PT_WheelTip").transform;
                fx.rimPoint.SetParent(p.transform, false);
                fx.rim = Trail(fx.rimPoint, SkillArcFx.SolidShared ?? soft,
                    0.1f, 0.3f, new Color(0.97f, 0.96f, 0.92f, 0.9f));
                fx.body = Solid(p.transform, r);
            }
        }

        public static void Attach(Projectile p, GameObject model)
        {
            if (p == null || model == null || p.GetComponent<ShieldFlightFx>() != null) return;
            var fx = p.gameObject.AddComponent<ShieldFlightFx>();
            fx.p = p; fx.model = model.transform;

            // Put the model's thinnest axis on Y — the roll spins about local Y, and an axis left
            // elsewhere turns the disc edge-on and reads it as a sliver in the air.
            float r = 0.35f;
            if (MeshExtent(model.transform, out var mb))
            {
                Vector3 e = mb.size;
                // Index of the smallest extent, with ties going to the lower axis. Example: size
                // (0.8, 0.1, 0.8) gives 1, the Y axis.
                int mirror = e.x <= e.y && e.x <= e.z ? 0 : e.y <= e.z ? 1 : 2;
                var axis = Vector3.zero; axis[mirror] = 1f;
                fx.model.localRotation = Quaternion.FromToRotation(axis, Vector3.up);
                // Moves the model so its rotated bounds centre sits on the projectile origin,
                // keeping the spin centred.
                fx.model.localPosition = -(fx.model.localRotation * mb.center);
                float a = e[(mirror + 1) % 3], b = e[(mirror + 2) % 3];
                // Half the larger of the two remaining extents, clamped to 0.2–0.8; for example,
                // 0.8 and 0.6 give 0.4.
                r = Mathf.Clamp(Mathf.Max(a, b) * 0.5f, 0.2f, 0.8f);
            }
            fx.baseRot = fx.model.localRotation;
            var mat = BondFx.SoftMaterial;
            if (mat != null)
            {
                fx.core = Trail(p.transform, mat, r * 1.6f, 0.32f, new Color(1f, 0.93f, 0.75f, 0.32f));
                fx.rimPoint = new GameObject("PT_ShieldRim").transform;
                fx.rimPoint.SetParent(p.transform, false);
                fx.rim = Trail(fx.rimPoint, SkillArcFx.SolidShared ?? mat,
                    0.1f, 0.3f, new Color(0.97f, 0.96f, 0.92f, 0.9f));
                fx.body = Solid(p.transform, r);
                fx.rimRadius = r;
            }
        }

        /// <summary>
        /// Returns null when the shared solid material is absent; LateUpdate only touches body when
        /// it is non-null.
        /// </summary>
        static TrailRenderer Solid(Transform on, float radius)
        {
            var mat = SkillArcFx.SolidShared;
            if (mat == null) return null;
            // The shield's body: a short, pale grey trail sized to the rim, so the flying shield
            // reads as one solid shape, and it stops trailing the moment the shield is caught.
            return Trail(on, mat, Mathf.Clamp(radius * 0.8f, 0.2f, 0.5f), 0.45f,
                new Color(0.9f, 0.91f, 0.93f, 0.75f));
        }

        /// <summary>
        /// Creates a child trail whose points last time seconds, tapering from width to zero and
        /// fading from the colour's alpha to zero along its length.
        /// </summary>
        static TrailRenderer Trail(Transform on, Material mat, float width, float time, Color c)
        {
            var go = new GameObject("PT_ShieldTrail");
            go.transform.SetParent(on, false);
            var tr = go.AddComponent<TrailRenderer>();
            tr.sharedMaterial = mat;
            tr.time = time;
            tr.minVertexDistance = 0.08f;
            tr.alignment = LineAlignment.View;
            tr.widthCurve = new AnimationCurve(new Keyframe(0f, width), new Keyframe(1f, 0f));
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(c, 0f), new GradientColorKey(c, 1f) },
                      new[] { new GradientAlphaKey(c.a, 0f), new GradientAlphaKey(0f, 1f) });
            tr.colorGradient = g;
            tr.numCapVertices = 2;
            tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tr.receiveShadows = false;
            return tr;
        }

        /// <summary>
        /// False when the network view is missing or invalid, so such a projectile counts as flying
        /// until it hits.
        /// </summary>
        bool Still => p.m_nview != null && p.m_nview.IsValid() && p.m_nview.GetZDO().GetBool(StillKey, false);

        void LateUpdate()
        {
            if (p == null || model == null) return;
            // Spin and trails run only while flying; after a hit or once still, the angle freezes
            // and the last pose holds.
            bool flying = !p.m_didHit && !Still;

            if (flying)
            {
                float before = angle;
                // Mathf.Repeat wraps into [0, 360), so an angle smaller than before means a full
                // turn just completed.
                angle = Mathf.Repeat(angle + spin * Time.deltaTime, 360f);
                // one whirl cue per full revolution of a wheel
                if (wheel && angle < before)
                    WaveFx.Local(WaveFx.Cue.Whirl, p.transform.position, default, 1f);
            }

            if (wheel)
            {
                // Spin about the model's own ring axis (its local X).
                var roll = Quaternion.AngleAxis(angle, Vector3.right);
                // Rotation and position are rebuilt from the rest values each frame rather than
                // accumulated, so no drift builds up.
                model.localRotation = roll * baseRot;
                model.localPosition = roll * basePos;
                if (rimPoint != null)
                    rimPoint.localPosition = roll * (Vector3.forward * rimRadius);
            }
            else
                model.localRotation = Quaternion.AngleAxis(angle, Vector3.up) * baseRot;
            if (!wheel && rimPoint != null)
            {
                // the rim point circles the spin axis at the shield's radius
                float a = angle * Mathf.Deg2Rad;
                // Example: an angle of 90 puts the point at (0, 0, rimRadius).
                rimPoint.localPosition = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * rimRadius;
            }
            // Turning emitting off stops new points, while points already laid fade out over the
            // trail's time.
            if (core != null) core.emitting = flying;
            if (rim != null) rim.emitting = flying;
            if (body != null) body.emitting = flying;
        }

        /// <summary>Puts the model's thinnest extent on local X, the axis a wheel spins about,
        /// done once at attach; the rest pose is <see cref="baseRot"/> beyond that.</summary>
        static void EdgeOn(Transform model)
        {
            float Sum(Vector3 v) => v.x + v.y + v.z;
            // With no mesh, the rotation is left as it was.
            if (!MeshExtent(model, out var b)) return;
            Quaternion r = model.localRotation;
            // the box's extent along an axis of the model's parent space
            Vector3 Along(Vector3 axis)
            {
                Vector3 d = Quaternion.Inverse(r) * axis;
                return new Vector3(Mathf.Abs(d.x) * b.size.x, Mathf.Abs(d.y) * b.size.y, Mathf.Abs(d.z) * b.size.z);
            }
            // Each value sums the box extent that lies along one parent axis; the smallest marks
            // the thinnest direction.
            float ePitch = Sum(Along(Vector3.right)), eYaw = Sum(Along(Vector3.up)), eRoll = Sum(Along(Vector3.forward));
            Quaternion swing = Quaternion.identity;
            // When the thinnest direction is already on X, no swing applies; the yaw test uses <=,
            // so a Y and Z tie swings Y onto X.
            if (eYaw < ePitch && eYaw <= eRoll) swing = Quaternion.AngleAxis(90f, Vector3.forward);       // Y → X
            else if (eRoll < ePitch && eRoll < eYaw) swing = Quaternion.AngleAxis(90f, Vector3.up);       // Z → X
            if (swing == Quaternion.identity) return;
            // swing the box centre along with the rotation so the mesh stays centred where it was
            Vector3 cell = model.localPosition + r * b.center;
            model.localRotation = swing * r;
            model.localPosition = swing * cell - model.localRotation * b.center;
        }

        /// <summary>
        /// Builds an axis-aligned box in root's own local frame from every mesh filter and skinned
        /// mesh beneath it, inactive ones included, and returns false with an empty box when there
        /// are none.
        /// </summary>
        static bool MeshExtent(Transform root, out Bounds box)
        {
            var acc = default(Bounds); bool any = false;
            void Add(Transform t, Bounds b)
            {
                // The bits of i pick min or max on each axis, visiting all eight corners.
                for (int i = 0; i < 8; i++)
                {
                    var c = new Vector3(
                        (i & 1) == 0 ? b.min.x : b.max.x,
                        (i & 2) == 0 ? b.min.y : b.max.y,
                        (i & 4) == 0 ? b.min.z : b.max.z);
                    // into root's local frame: through its parent's space, minus root's own swing
                    var lp = root.parent != null ? root.parent.InverseTransformPoint(t.TransformPoint(c)) : t.TransformPoint(c);
                    lp = Quaternion.Inverse(root.localRotation) * (lp - root.localPosition);
                    // The first corner seeds the box so it is never stretched to take in the
                    // origin of a default Bounds.
                    if (!any) { acc = new Bounds(lp, Vector3.zero); any = true; }
                    else acc.Encapsulate(lp);
                }
            }
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
                if (mf.sharedMesh != null) Add(mf.transform, mf.sharedMesh.bounds);
            // Skinned meshes contribute their localBounds, which are already in their own
            // transform's space.
            foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                Add(smr.transform, smr.localBounds);
            box = acc; return any;
        }
    }
}
