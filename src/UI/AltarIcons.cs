/*
 * Adds a row under the hover name that shows how many shards and how much blood the hovered altar
 * holds. A Harmony postfix on Hud.UpdateCrosshair calls Paint every frame. Paint looks for an
 * altar stand, then a blood bowl, then a blight altar. It hides the row when none matches, when
 * both counts are zero or when the hover name is missing or inactive. Otherwise it builds the row
 * on first use, fills both slots and positions it. The row and its parts are static and shared for
 * the session.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI {
    // When the cursor rests on an altar, show how many shards and how much blood are already placed on it,
    // just under the altar's name. Display-only.
    public static class AltarIcons {
        /// <summary>
        /// Created lazily by Build under the hover name text, then reused; the icon and text fields
        /// are set together with it.
        /// </summary>
        private static RectTransform row;
        private static Image shardIcon;
        private static Image bloodIcon;
        private static TextMeshProUGUI shardText;
        private static TextMeshProUGUI bloodText;

        private static void Paint(Hud hud,Player p) {
            var stand=p!=null&&p.GetHoverObject()!=null?p.GetHoverObject().GetComponentInParent<MonolithBoss.Altar.Stand>():null;
            // Each later kind is looked up only when the earlier ones found nothing, so at most
            // one of stand, bowl and blight is non-null.
            var bowl=stand==null?BossAltarBlood.Hovered(p):null;
            var blight=stand==null&&bowl==null?BlightAltar.Hovered(p):null;
            int shards=stand!=null?stand.Shards:0;
            // Only stands carry shards; blood comes from whichever kind matched.
            int blood=stand!=null?stand.Blood:blight!=null?blight.Blood:BossAltarBlood.Count(bowl);
            if((stand==null&&bowl==null&&blight==null)||(shards<=0&&blood<=0)||hud.m_hoverName==null
                    ||!((Component)hud.m_hoverName).gameObject.activeInHierarchy) {
                if(row!=null&&row.gameObject.activeSelf) row.gameObject.SetActive(false);
                return;
            }
            // Build runs only the first time the row is needed.
            if(row==null) Build(hud.m_hoverName);
            if(!row.gameObject.activeSelf) row.gameObject.SetActive(true);
            var def=stand!=null?stand.ShardDef:null;
            // The shard slot shows only with a shard definition; when the definition is missing,
            // the need shown defaults to 5. The count turns green once it reaches the need and
            // stays amber below it, so 3 of 5 shows amber "3/5".
            Slot(shardIcon,shardText,shards>0&&def!=null?MonolithBoss.Altar.Stand.IconOf(def.Visage):null,
                 shards+"/"+(def!=null?def.Need:5),
                 shards>=(def!=null?def.Need:5)?new Color(0.55f,0.9f,0.55f):new Color(1f,0.83f,0.48f));
            // Blood is always shown against 5, in red.
            Slot(bloodIcon,bloodText,blood>0?MonolithBoss.Altar.Stand.IconOf("PT_RuneOfBloodChallenge"):null,
                 blood+"/"+5,new Color(1f,0.45f,0.42f));
            // Sits under every hover label — one object, one spot, whatever the altar is called.
            var b=hud.m_hoverName.textBounds;
            // Centres the row under the text's bounds, 8 units below the lowest glyph.
            row.anchoredPosition=new Vector2(b.center.x,b.min.y-8);
        }
        /// <summary>
        /// Toggling the icon's parent hides the whole cell, icon and count together, when there is
        /// no sprite.
        /// </summary>
        private static void Slot(Image icon,TextMeshProUGUI text,Sprite sp,string s,Color c) {
            bool on=sp!=null;
            icon.transform.parent.gameObject.SetActive(on);
            if(!on)return;
            icon.sprite=sp;
            text.text=s;
            text.color=c;
        }
        private static void Build(TextMeshProUGUI under) {
            var go=new GameObject("PT_AltarIcons",typeof(RectTransform));
            go.transform.SetParent(under.transform,false);
            row=(RectTransform)go.transform;
            // Screen-space: the name text is in its own screen canvas, so a world-space child would float
            // off in the scene.
            row.anchorMin=row.anchorMax=new Vector2(0.5f,0.5f);
            // A top-centre pivot makes the row hang down from the position Paint sets.
            row.pivot=new Vector2(0.5f,1f);
            var g=go.AddComponent<HorizontalLayoutGroup>();
            g.spacing=18f;
            g.childAlignment=TextAnchor.MiddleCenter;
            // The layout group only places the cells, which keep Cell's fixed size; the size
            // fitter then sizes the row around them.
            g.childControlWidth=g.childControlHeight=false;
            var f=go.AddComponent<ContentSizeFitter>();
            f.horizontalFit=f.verticalFit=ContentSizeFitter.FitMode.PreferredSize;
            (shardIcon,shardText)=Cell(go.transform,"Shards");
            (bloodIcon,bloodText)=Cell(go.transform,"Blood");
        }
        /// <summary>
        /// Each cell is 96x44 units, with a 40x40 icon at the left edge and a 56x30 count starting
        /// at x=44, which leaves a 4-unit gap.
        /// </summary>
        private static (Image,TextMeshProUGUI) Cell(Transform parent,string name) {
            var cell=new GameObject(name,typeof(RectTransform));
            cell.transform.SetParent(parent,false);
            ((RectTransform)cell.transform).sizeDelta=new Vector2(96,44);
            var icon=UiKit.Image(cell.transform,"Icon",null,Color.white);
            icon.preserveAspect=true;
            icon.raycastTarget=false;
            var ir=icon.rectTransform;
            ir.anchorMin=ir.anchorMax=new Vector2(0f,0.5f);
            ir.pivot=new Vector2(0f,0.5f);
            ir.sizeDelta=new Vector2(40,40);
            ir.anchoredPosition=Vector2.zero;
            var text=UiKit.Text(cell.transform,"Count","",20,Color.white,TextAlignmentOptions.Left,true);
            text.raycastTarget=false;
            // A dark outline keeps the count readable over any scene behind it.
            text.outlineWidth=0.2f;
            text.outlineColor=new Color32(0,0,0,200);
            var tr=text.rectTransform;
            tr.anchorMin=tr.anchorMax=new Vector2(0f,0.5f);
            tr.pivot=new Vector2(0f,0.5f);
            tr.sizeDelta=new Vector2(56,30);
            tr.anchoredPosition=new Vector2(44,0);
            return (icon,text);
        }
        // Runs after the game has composed this frame's hover text, so placement order never matters.
        [HarmonyPatch(typeof(Hud),"UpdateCrosshair")]
        private static class Show {
            /// <summary>
            /// Exceptions are caught and logged under the altar-icons key, so they never escape
            /// into the game's crosshair update.
            /// </summary>
            private static void Postfix(Hud __instance,Player player) {
                try { AltarIcons.Paint(__instance,player); }
                catch(System.Exception ex) { LogOnce.Say("altar-icons","[AltarIcons] "+ex.Message,true); }
            }
        }
    }
}
