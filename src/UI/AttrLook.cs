/*
 * Supplies colours, icon ids, tooltip sprites and node art per attribute from one table. Each
 * entry's Was names the classic attribute it falls back to; the classic three point at themselves,
 * which is how the methods tell them apart. An attribute with no entry gets the strength entry.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.UI {
    // The classic three attributes own their textures; newer axes fall back to their classic
    // counterpart's until authored.
    public static class AttrLook {
        /// <summary>
        /// Term builds every icon id and resource name; Was is the classic attribute used when the
        /// attribute's own art is missing.
        /// </summary>
        private struct Look { public Color Value,Node; public string Term; public Stat Was; }
        private static readonly Dictionary<Stat,Look> looks
            =new Dictionary<Stat,Look> {
                {Stat.AttrStrength,new Look{Value=Hex("#D88E75"),Node=new Color(0.85f,0.34f,0.30f),Term="strength",Was=Stat.AttrStrength}},
                {Stat.AttrDexterity,new Look{Value=RefinedUI.Good,Node=new Color(0.51f,0.78f,0.42f),Term="dexterity",Was=Stat.AttrDexterity}},
                {Stat.AttrIntelligence,new Look{Value=Hex("#9ECFDF"),Node=new Color(0.42f,0.62f,0.92f),Term="intelligence",Was=Stat.AttrIntelligence}},
                {Stat.AttrFerocity,new Look{Value=Hex("#F0915A"),Node=new Color(0.91f,0.45f,0.20f),Term="ferocity",Was=Stat.AttrStrength}},
                {Stat.AttrPrescience,new Look{Value=Hex("#E8D27A"),Node=new Color(0.89f,0.78f,0.36f),Term="prescience",Was=Stat.AttrDexterity}},
                {Stat.AttrAugury,new Look{Value=Hex("#C3A2F0"),Node=new Color(0.68f,0.50f,0.92f),Term="augury",Was=Stat.AttrIntelligence}}
            };
        private static Color Hex(string h) { Color c; ColorUtility.TryParseHtmlString(h,out c); return c; }
        /// <summary>
        /// An attribute missing from the table falls back to the strength look.
        /// </summary>
        private static Look Of(Stat a) { Look l; return looks.TryGetValue(a,out l)?l:looks[Stat.AttrStrength]; }
        public static Color Value(Stat a) { return Of(a).Value; }
        public static Color Node(Stat a) { return Of(a).Node; }
        // The icon that names this attribute on the sheet: its own glyph once one exists, else its
        // classic counterpart's.
        public static string SheetIcon(Stat a) {
            Look l=Of(a);
            string id="stat:"+l.Term;
            // A classic attribute always gets its own id. A newer one gets its own id only when
            // registered: ferocity gives "stat:ferocity" if registered, else "stat:strength".
            return l.Was!=a&&!IconRegistry.Has(id)?"stat:"+Of(l.Was).Term:id;
        }
        // Tooltip glyph: the attribute's own icon, then the classic one.
        public static Sprite TipIcon(Stat a,float scale) {
            Look l=Of(a);
            // Classic attributes go straight to their own icon; newer ones try their own, such as
            // "icon-augury", before the classic one, "icon-intelligence".
            if(l.Was!=a) {
                // Not every attribute has a glyph yet.
                Sprite specific=UiKit.Attr("icon-"+l.Term,scale);
                if(specific!=null)return specific;
            }
            return UiKit.Attr("icon-"+Of(l.Was).Term,scale);
        }
        // Node art for the newer attributes; null for the classic three.
        private static readonly Dictionary<Stat,Sprite> nodeArt=new Dictionary<Stat,Sprite>();
        public static Sprite NodeArt(Stat a) {
            // Classic attributes return null. A newer attribute's sprite is loaded on first
            // request and cached, including a null result, so a missing resource is not looked up
            // again.
            if(Of(a).Was==a) return null;
            Sprite s;
            if(!nodeArt.TryGetValue(a,out s)) nodeArt[a]=s=UiKit.LoadSprite("PassiveTree.polish3.attribute-"+Of(a).Term+".png");
            return s;
        }
    }
}
