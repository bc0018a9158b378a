/*
 * Coroutine for a self-test that makes the player build the requested number of ballistas. It
 * stocks the ballista piece's build materials and records their names in hmKeep, then wields the
 * siege hammer and aims the camera at a fan of floor spots, trying one placement per spot. A
 * failure logs where the camera ray really lands. Afterwards it levels the view and re-wields the
 * build's weapon. The count placed and the last failure reason go to the done callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        /// <summary>
        /// As a coroutine this cannot return a value, so results go through done, which is called
        /// on both the early exit and the normal end.
        /// </summary>
        private static IEnumerator HmPlaceBallistas(
            HallMapRun run, Player p, HmBuild b, int want, Action<int, string> done)
        {
            int placed = 0;
            // Holds only the most recent failure reason; it stays empty if every placement
            // succeeds.
            string why = "";
            var hammer = One(p, "PT_SiegeHammer");
            var piece = Ballista.PiecePrefab != null ? Ballista.PiecePrefab.GetComponent<Piece>() : null;
            if (hammer == null || piece == null)
            {
                done(0, "no siege hammer / ballista piece");
                yield break;
            }
            // Stock the materials before the hammer is drawn, and keep them.
            foreach (var req in piece.m_resources)
            {
                if (req?.m_resItem == null) continue;
                string name = req.m_resItem.gameObject.name;
                // Tops up to enough for all ballistas: with an amount of 10, want 2 and 5 held,
                // need is 15.
                int have = Have(p, name), need = req.m_amount * want - have;
                if (need > 0) p.GetInventory().AddItem(name, need, 1, 0, 0L, "", false, false);
                hmKeep.Add(name);
            }
            yield return Wield(p, hammer);
            yield return W(0.4f);
            p.SetSelectedPiece(piece);
            yield return W(0.4f);
            var fw = Fw(p);
            for (int i = 0; i < want; i++)
            {
                // Aimed at different floor, 32 degree steps at four metres,
                // so each ghost stands apart from the last.
                float a = (i - (want - 1) * 0.5f) * 32f;
                var spot = p.transform.position + Quaternion.Euler(0f, a, 0f) * fw * 4.2f;
                // The aim is recomputed from the current camera position on each of three passes,
                // two frames apart, so it can settle as the camera follows.
                for (int f = 0; f < 3; f++)
                {
                    var from = GameCamera.instance != null ? GameCamera.instance.transform.position : HmEye(p);
                    HmAim(p, spot - from);
                    yield return null;
                    yield return null;
                }
                yield return W(0.15f);
                // The requirements are checked first, so a refusal can say why.
                if (!p.HaveRequirements(piece, Player.RequirementMode.CanBuild))
                { why = "requirements (a station or materials)"; }
                else if (p.TryPlacePiece(piece)) { p.ConsumeResources(piece.m_resources, 0, -1, 1); placed++; yield return W(0.5f); }
                else
                {
                    why = p.m_placementStatus.ToString();
                    // Where the camera ray actually lands, against where the
                    // spot is.
                    var cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
                    if (cam != null)
                    {
                        bool hit = Physics.Raycast(
                            cam.position, cam.forward, out RaycastHit rh, 50f, p.m_placeRayMask);
                        Line($"    placement ray: camera {run.Local(cam.position):0.0} fwd {cam.forward:0.00}, spot {run.Local(spot):0.0}, hit {(hit ? rh.collider.name + " layer " + LayerMask.LayerToName(rh.collider.gameObject.layer) + " at " + run.Local(rh.point).ToString("0.0") + " rb " + (rh.collider.attachedRigidbody != null) + " eye dist " + Vector3.Distance(HmEye(p), rh.point).ToString("0.0") : "nothing")}, max {p.m_maxPlaceDistance}, ghost {(p.m_placementGhost ? p.m_placementGhost.name : AgNone)}");
                    }
                }
            }
            // Undoes the downward pitch left by aiming at the floor.
            p.m_lookPitch = 0f;
            var weapon = HmWeaponOf(p, b);
            // With no weapon found, the hammer stays in hand.
            if (weapon != null) yield return Wield(p, weapon);
            done(placed, why);
        }
    }
}
