/*
 * Two coroutine self-tests for mass planting save the plugin's width, length and anchor settings
 * and the player's placement state, run the real cultivator and placement code, and restore
 * everything in a finally block. The first checks anchor cycling, size limits and that the preview
 * shows a real seedling. The second builds floors and walls at three angles and checks that
 * previews and planted beds snap to the building, follow an existing crop's saved grid, stay free
 * away from buildings and need the mastery stat. Each counts failures in a local Check and prints
 * one summary line and the logged errors.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree {
  public static partial class SelfTest {
    /// <summary>
    /// With a 3 by 3 bed, TestExtent must span exactly two cells on each axis and contain the
    /// cursor cell 0; five ChangeAnchor(1) steps must give five distinct extents and return to
    /// anchor 0, and one step back from 0 must wrap to 4. From 3 by 3, Resize(true) then
    /// Resize(false) must give 4 by 4, so each call changes one dimension, and Resize(false) at
    /// width 15 must wrap to 1. The sapling prefab is looked up under two names, and its category
    /// is selected before SetSelectedPiece so the build menu can accept it.
    /// </summary>
    public static IEnumerator MassPlantTestRoutine(Player p) { ErrStart(); var bad = 0; Clear(p); Rows(); yield return ToArena(p); var width = Plugin.MassPlantWidth.Value; var length = Plugin.MassPlantLength.Value; var snap = MassPlant.snapPoint; var wasFree = p.m_noPlacementCost; try { Plugin.MassPlantWidth.Value = 3; Plugin.MassPlantLength.Value = 3; MassPlant.snapPoint = 0; var anchors = new HashSet<Vector4>(); for (var i = 0; i < 5; i++) { var e = MassPlant.TestExtent; anchors.Add(e); Check(e.y - e.x == 2 && e.w - e.z == 2 && e.x <= 0 && e.y >= 0 && e.z <= 0 && e.w >= 0, "t1745 anchor " + i + " keeps nine cells and cursor on the grid"); MassPlant.ChangeAnchor(1); } Check(anchors.Count == 5 && MassPlant.snapPoint == 0, "t1745 five distinct anchors cycle back to centre"); MassPlant.ChangeAnchor(-1); Check(MassPlant.snapPoint == 4, "t1745 reverse anchor cycle wraps"); MassPlant.Resize(true); MassPlant.Resize(false); Check(Plugin.MassPlantWidth.Value == 4 && Plugin.MassPlantLength.Value == 4, "t1745 rows and columns resize independently"); Plugin.MassPlantWidth.Value = 15; MassPlant.Resize(false); Check(Plugin.MassPlantWidth.Value == 1, "t1745 size remains within 1 to 15"); Plugin.MassPlantWidth.Value = 3; Plugin.MassPlantLength.Value = 3; MassPlant.snapPoint = 0; Rows(new Mod(Stat.MassPlant, 1f, false)); var cultivation = GiveRaw(p, "Cultivator"); p.EquipItem(cultivation, false); yield return W(.5f); p.m_noPlacementCost = true; var prefab = ZNetScene.instance.GetPrefab("Beech_Sapling") ?? ZNetScene.instance.GetPrefab("Sapling_Beech"); var plantPiece = prefab.GetComponent<Piece>(); p.m_buildPieces.SetCategory((int)plantPiece.m_category); Check(p.SetSelectedPiece(plantPiece), "t1745 native selection accepts sapling"); RcLook(p, Vector3.forward + Vector3.down * .7f); yield return Shot("t1745-massplant-centre", 2f); Check(p.m_placementGhost != null && p.m_placementGhost.GetComponent<Plant>() != null, "t1745 preview selects a real seedling"); MassPlant.ChangeAnchor(1); yield return Shot("t1745-massplant-corner", .7f); } finally { Plugin.MassPlantWidth.Value = width; Plugin.MassPlantLength.Value = length; MassPlant.snapPoint = snap; p.m_noPlacementCost = wasFree; Clear(p); Rows(); }
      // The summary is printed after the finally block has restored settings, so it reports
      // results even when checks failed.
      Line("  adminplant1024: " + (bad == 0 ? "OK" : bad + " problem(s)")); Line("  errors: " + ErrStop());
      // Failures are counted rather than thrown so later checks still run and cleanup still
      // happens.
      void Check(bool ok, string what) { if (!ok) { bad++; Line("  FAIL " + what); } }
    }

    public static IEnumerator MassPlantScaleTestRoutine(Player p) {
      ErrStart(); var bad = 0; Clear(p); Rows();
      yield return ToArena(p);
      var prefab = ZNetScene.instance.GetPrefab("Beech_Sapling") ?? ZNetScene.instance.GetPrefab("Sapling_Beech");
      var model = prefab.GetComponent<Plant>(); var plantPiece = prefab.GetComponent<Piece>(); var radius = model.m_growRadius;
      // The field accessor returns a reference, so the same delegate both reads the rotation index
      // here and assigns it later, for example placeRotation(p)=2.
      var placeRotation = HarmonyLib.AccessTools.FieldRefAccess<Player, int>("m_placeRotation"); var rotation = placeRotation(p);
      var width = Plugin.MassPlantWidth.Value; var length = Plugin.MassPlantLength.Value; var snap = MassPlant.snapPoint; var wasFree = p.m_noPlacementCost; GameObject building = null; GameObject crop = null;
      // Plants that exist before the test are remembered so NewPlants can return only the ones
      // this test created.
      var oldPlants = new HashSet<Plant>(UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None));
      // The ghost postfix is fetched by reflection from its nested patch class and later invoked
      // directly with the player, so snapping can be tested without waiting for the game's own
      // update.
      var real=HarmonyLib.AccessTools.Inner(typeof(MassPlant),"Player_UpdatePlacementGhost");
      var ghostMethod=HarmonyLib.AccessTools.Method(real,"Postfix",null,null);

      try {
        // The seedling's grow radius is reduced for the whole test and restored from the saved
        // value in finally.
        model.m_growRadius=.15f;
        Plugin.MassPlantWidth.Value=3; Plugin.MassPlantLength.Value=3; p.m_noPlacementCost=true;

        Rows(new Mod(Stat.MassPlant,1f,false));
        var item = GiveRaw(p, "Cultivator"); p.EquipItem(item, false);
        yield return W(.5f);

        p.m_buildPieces.SetCategory((int)plantPiece.m_category);
        Check(p.SetSelectedPiece(plantPiece),"massplant native seedling selected");
        var ghost=p.m_placementGhost;
        Check(ghost!=null && ghost.GetComponent<Plant>()!=null,"massplant native placement ghost exists");
        // The seedling's snap point count is only logged, not checked.
        var points=new List<Transform>(); plantPiece.GetSnapPoints(points); Line("  native seedling snap points: " + points.Count);

        var pos=p.transform.position+Vector3.forward*4; pos.y=ZoneSystem.instance.GetGroundHeight(pos);
        string[] pieceNames={"wood_floor","woodwall"};
        foreach (var pieceName in pieceNames) {
          // Each of the two building pieces is tested at 0, 22.5 and 67.5 degrees, six
          // combinations in all.
          var pieceOffsets=new[]{0f,22.5f,67.5f};
          foreach (var angle in pieceOffsets) {
            building=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(pieceName),pos,Quaternion.Euler(0,angle,0));
            var piece=building.GetComponent<Piece>(); piece.SetCreator(p.GetPlayerID(),default(Splatform.PlatformUserID));
            var native=new List<Transform>(); piece.GetSnapPoints(native); Check(native.Count>0,"massplant real "+pieceName+" has native snap points at "+angle);
            // The lowest snap point is the reference for both the ground adjustment and the
            // expected snap target.
            var first=native.OrderBy(x=>x.position.y).First();
            // The piece is moved so its lowest snap point sits 0.25 below the ground there; if
            // ground is 10 and the point is at 10.5, the shift is 10-0.25-10.5 = -0.75.
            building.transform.position+=Vector3.up*(ZoneSystem.instance.GetGroundHeight(first.position)-.25f-first.position.y);
            // Syncing transforms makes physics queries in the preview see the moved collider at
            // once.
            Physics.SyncTransforms();
            // The seed is offset about 0.16 m horizontally from the snap point, close enough that
            // a snapped preview must pull it back onto the point.
            Vector3 pieceCentre=first.position, seedAt=pieceCentre+new Vector3(.12f,0,.1f); seedAt.y=ZoneSystem.instance.GetGroundHeight(seedAt);
            for (int i=0;i<5;i++) {
              // Rotation index 2 is set on every pass so each anchor is tested from the same
              // rotation.
              MassPlant.snapPoint=i; placeRotation(p)=2;
              ghost.transform.position=seedAt; ghost.SetActive(true);
              ghostMethod.Invoke(null,new object[]{p});
              // Only horizontal distance is compared, because the ghost's height follows the
              // ground.
              Check(Flat(ghost.transform.position-pieceCentre).magnitude<.01f,"massplant native ghost anchor "+i+" snaps to building at "+angle+" degrees");
              float shown; var preview=MassPlant.TestPreview(seedAt,model,out shown); Check(Flat(preview-pieceCentre).magnitude<.01f && Mathf.Abs(Mathf.DeltaAngle(shown,angle))<.01f,"massplant anchor "+i+" rows align to building at "+angle);
            }
            // TestStep gives the grid spacing used to verify where the planted seedlings land.
            MassPlant.snapPoint=1; float shownAngle; Vector3 centre=MassPlant.TestPreview(seedAt,model,out shownAngle); float step=MassPlant.TestStep;
            ((Character)p).AddStamina(99999f); p.PlacePiece(plantPiece,centre,Quaternion.identity,false,false);
            yield return W(.3f);
            var snapped=NewPlants();
            var inverse=Quaternion.Inverse(Quaternion.Euler(0,shownAngle,0));
            // Each plant's offset is rotated back by the bed angle and divided by the step; with
            // step 0.4 a local x of 0.8 gives 2.0, a whole number, so it is on the grid.
            bool onGrid=snapped.All(x=>{var local=inverse*(x.transform.position-centre); return Mathf.Abs(local.x/step-Mathf.Round(local.x/step))<.01f && Mathf.Abs(local.z/step-Mathf.Round(local.z/step))<.01f;});
            // The bed angle saved in each plant's ZDO must match the previewed angle.
            bool savedRotation=snapped.All(x=>Mathf.Abs(Mathf.DeltaAngle(x.GetComponent<ZNetView>().GetZDO().GetFloat("PT_BedAngle"),shownAngle))<.01f);
            Check(snapped.Count>=3 & onGrid & savedRotation,"massplant actual snapped bed by "+pieceName+" at "+angle+": planted="+snapped.Count+", on grid="+onGrid+", saved rotation="+savedRotation);
            foreach (var plant in snapped) ZNetScene.instance.Destroy(plant.gameObject);
            yield return W(.2f);
            Physics.SyncTransforms();
            // A point 4 m to the side is used to check that the preview leaves it where it is.
            var outside=seedAt+Vector3.right*4; outside.y=ZoneSystem.instance.GetGroundHeight(outside);
            placeRotation(p)=2;
            float freeAngle; var freePreview=MassPlant.TestPreview(outside,model,out freeAngle);
            // With rotation index 2 and no building in range, the preview is expected at the
            // cursor with a 45 degree bed.
            Check(Flat(freePreview-outside).magnitude<.001f && Mathf.Abs(Mathf.DeltaAngle(freeAngle,45f))<.01f,"massplant outside building snap range remains free");
            // A crop with a saved 22.5 degree bed and 0.4 step is placed 0.4 m from the snap
            // point; the preview must then line up with that crop's grid rather than the building.
            crop=UnityEngine.Object.Instantiate(prefab,pieceCentre+Quaternion.Euler(0,22.5f,0)*Vector3.left*.4f,Quaternion.identity);
            var cropZdo=crop.GetComponent<ZNetView>().GetZDO();
            cropZdo.Set("PT_BedAngle",22.5f);
            cropZdo.Set("PT_BedStep",.4f);
            Physics.SyncTransforms();
            float cropAngle; var cropPreview=MassPlant.TestPreview(seedAt,model,out cropAngle);
            var offset=Quaternion.Inverse(Quaternion.Euler(0,22.5f,0))*(cropPreview-crop.transform.position);
            Check(Mathf.Abs(Mathf.DeltaAngle(cropAngle,22.5f))<.01f && Mathf.Abs(offset.x/.4f-Mathf.Round(offset.x/.4f))<.01f && Mathf.Abs(offset.z/.4f-Mathf.Round(offset.z/.4f))<.01f,"massplant existing crop grid keeps priority near buildings");
            ZNetScene.instance.Destroy(crop); crop=null;
            yield return W(.2f);
            // The private Free check is called by reflection at the building's position and must
            // report no room.
            Check(!(bool)HarmonyLib.AccessTools.Method(typeof(MassPlant),"Free",null,null).Invoke(null,new object[]{model,building.transform.position}),"massplant solid building still blocks room-to-grow check");
            // Clearing the rows removes the mastery stat, so the postfix must leave the ghost
            // exactly where it was put.
            Rows();
            ghost.transform.position=seedAt; ghost.SetActive(true); ghostMethod.Invoke(null,new object[]{p});
            Check(ghost.transform.position==seedAt,"massplant without mastery does not move the seedling");
            // Mastery is granted again before the next piece and angle are tested.
            Rows(new Mod(Stat.MassPlant,1f,false));
            ZNetScene.instance.Destroy(building); building=null;
            yield return W(.2f);
          }
        }
      } finally {
        // Cleanup removes every plant created since the snapshot, skipping ones already destroyed.
        foreach (var plant in NewPlants()) if (plant!=null) ZNetScene.instance.Destroy(plant.gameObject);
        if (building!=null) ZNetScene.instance.Destroy(building);
        if (crop!=null) ZNetScene.instance.Destroy(crop); model.m_growRadius=radius; placeRotation(p)=rotation;
        Plugin.MassPlantWidth.Value=width; Plugin.MassPlantLength.Value=length; MassPlant.snapPoint=snap; p.m_noPlacementCost=wasFree; Clear(p); Rows();
      }
      Line("  adminplantsnap1025: "+(bad==0?"OK":bad+" problem(s)")); Line("  errors: "+ErrStop());
      void Check(bool ok, string what) { if (!ok) { bad++; Line("  FAIL " + what); } }
      // Plants are compared with the start-of-test snapshot, so leftovers from a failed step are
      // also found.
      List<Plant> NewPlants() { return UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).Where(x=>!oldPlants.Contains(x)).ToList(); }
      // Flattening drops height so distance checks compare only ground-plane positions.
      Vector3 Flat(Vector3 v) { v.y=0; return v; }
    }
  }
}
