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
    public static partial class SharedXp
    {
    }

    /// <summary>Flight visuals for a thrown shield: spins the model and draws soft, rim and
    /// body trails while it flies, and stops them once it hits or is held still. Local to the
    /// client, visual only; attached once per projectile.</summary>
    public sealed partial class ShieldFlightFx : MonoBehaviour
    {
        TrailRenderer core, rim, body;

        /// <summary>
        /// ZDO bool key; once it is true on the projectile's ZDO, the shield counts as held still
        /// and stops spinning and trailing.
        /// </summary>
        internal const string StillKey = "pt.still";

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
        /// False when the network view is missing or invalid, so such a projectile counts as flying
        /// until it hits.
        /// </summary>
        bool Still => p.m_nview != null && p.m_nview.IsValid() && p.m_nview.GetZDO().GetBool(StillKey, false);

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
    }
}
