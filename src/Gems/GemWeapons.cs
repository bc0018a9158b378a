/*
 * Decides which weapons can use a gem and extends gem definitions so custom weapon kinds count as
 * their base kinds. Apply and ApplyAll append each custom kind's own subject to a gem's Chips,
 * OnKinds, CastWith and grant Overs, but only where a built-in kind chip already appears, so gems
 * with no weapon restriction stay unrestricted. KindAdded reapplies once CatalogBuilt is set, so
 * kinds registered after the catalog still get merged. Heirs, RequiresWord and SearchWords turn
 * the same kind matching into requirement and search text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems
{
    public static class GemWeapons
    {
        /// <summary>
        /// Every subject that stands for a built-in weapon kind, plus Staves; kinds whose OfKind
        /// result is zero are left out.
        /// </summary>
        static readonly HashSet<Subject> kindChips =
            new HashSet<Subject>(
                Enum.GetValues(typeof(WeaponKind)).Cast<WeaponKind>()
                    .Select(Subjects.OfKind).Where(x => x != 0)
                    .Concat(new[] { Subject.Staves }));

        internal static bool CatalogBuilt;

        public static bool Listed(ItemDrop.ItemData it, string gemId)
        {
            // Only custom kinds carry gem lists, so with none registered nothing can be listed.
            if (gemId == null || !CustomKinds.Any) return false;
            var d = CustomKinds.Of(it);
            return d != null && d.Gems.Contains(gemId);
        }

        public static Subjects SkillChips(ItemDrop.ItemData it)
        {
            if (it?.m_shared == null) return Subjects.None;
            var profile = WeaponAffixes.For(it);
            // Collects the item's base-kind subject and, for a custom weapon, its own subject too.
            Subjects s = default(Subjects);
            s.Add(Subjects.OfKind(profile.Kind));
            if (profile.Custom != null) s.Add(profile.Custom.Subject);
            return s;
        }

        static bool IsKindChip(Subject s) => kindChips.Contains(s);

        public static void Apply(GemDef d)
        {
            if (d == null || !CustomKinds.Any) return;
            foreach (var k in CustomKinds.All)
            {
                if (!k.Gems.Contains(d.Id)) continue;
                var own = k.Subject;
                // Chips gain the custom subject only if they already name a weapon kind, so an
                // unrestricted gem stays unrestricted.
                d.Chips = With(d.Chips, own, true);
                // Empty OnKinds or CastWith means no restriction, so they are left empty.
                if (d.OnKinds.Length > 0) d.OnKinds = With(d.OnKinds, own, false);
                if (d.CastWith.Length > 0) d.CastWith = With(d.CastWith, own, false);
                for (int i = 0; i < d.Grants.Length; i++)
                {
                    var overs = d.Grants[i].Overs;
                    if (overs == null) continue;
                    // An Overs list that names a kind but not this custom subject gets it
                    // appended; an Overs list with no kind chip is left as is.
                    if (overs.Any(IsKindChip) && Array.IndexOf(overs, own) < 0)
                        d.Grants[i].Overs = overs.Concat(new[] { own }).ToArray();
                }
            }
        }

        /// <summary>
        /// Returns the same array when it is null, already holds c, or (with onlyWithKind) holds no
        /// kind chip; otherwise a new array with c appended. Because of the containment check,
        /// applying it again has no effect.
        /// </summary>
        static Subject[] With(Subject[] a, Subject c, bool onlyWithKind)
        {
            if (a == null) return a;
            if (Array.IndexOf(a, c) >= 0) return a;
            if (onlyWithKind && !a.Any(IsKindChip)) return a;
            return a.Concat(new[] { c }).ToArray();
        }

        public static void ApplyAll()
        {
            if (!CustomKinds.Any) return;
            foreach (var d in GemCatalog.All) Apply(d);
        }

        internal static void KindAdded() { if (CatalogBuilt) ApplyAll(); }

        public static List<CustomKinds.Def> Heirs(GemDef d)
        {
            var r = new List<CustomKinds.Def>();
            if (d == null || !CustomKinds.Any) return r;

            // A custom kind inherits a gem when its SkillsFrom base kind is among the gem's kind
            // chips, or when it lists the gem directly.
            var chips = GemTechniques.KindChips(d).Distinct().ToList();
            foreach (var k in CustomKinds.All)
                if ((k.SkillsFrom != 0 && chips.Contains(Subjects.OfKind(k.SkillsFrom))) ||
                    k.Gems.Contains(d.Id))
                    r.Add(k);
            return r;
        }

        public static string RequiresWord(GemDef d)
        {
            if (d == null) return "";

            // An imported skill's weapon name replaces all other requirement text.
            if (d.ImportedSkill != null) return d.ImportedSkill.WeaponName;

            // Gems with Ext set show their Weapons text as given; others look it up under a
            // per-gem localization key with Weapons as the fallback.
            string teach = string.IsNullOrEmpty(d.Weapons) ? "" :
                d.Ext != null ? d.Weapons : L.Id("gem." + d.Id + ".weapons", d.Weapons);
            var names = Heirs(d).Select(k => CustomKinds.WordsOf(k).Name)
                .Where(n => n.Length > 0).Distinct().ToList();
            return CustomKinds.AddNames(teach, names);
        }

        public static bool OneHand(ItemDrop.ItemData it, WeaponKind kind, string gemId)
        {
            if (it?.m_shared == null) return false;
            // A weapon that lists the gem directly passes without any kind or grip check.
            if (Listed(it, gemId)) return true;
            var fromKind = WeaponAffixes.For(it);
            if (fromKind.Kind != kind) return false;

            // Either the weapon belongs to a one-handed group, or Grips decides from the current
            // stats whether it is held in one hand.
            return (fromKind.Groups & WeaponGroup.OneHanded) != 0 ||
                   Grips.HeldInOneHand(it, Progress.Current?.Stats);
        }

        public static string SearchWords(GemDef d)
        {
            if (d == null) return "";
            var sb = new StringBuilder();
            // Skips null and empty words and ends each added word with a newline.
            void Add(string w) { if (!string.IsNullOrEmpty(w)) sb.Append(w).Append('\n'); }

            Add(RequiresWord(d));
            Add(d.Weapons);
            if (d.IsCastSpell && (StaffSpells.Of(d) != null || d.Replaces == 0))
            {
                // Exceptions from the tool text are swallowed, so the rest of the search words are
                // still built.
                try { Add(SpellGems.ToolWords(d)); }
                catch (Exception) { }
            }
            // Each weapon-kind subject adds its spoken, name and adjective forms, plus the English
            // texts, so both localized and English searches match.
            foreach (var s in GemTechniques.KindChips(d).Where(IsKindChip).Distinct())
            {
                Add(SubjectText.Say(s));
                Add(SubjectText.Name(s));
                Add(SubjectText.Adjective(s));
                Add(L.English("subject.adj." + s));
                Add(L.English("subject." + s));
            }
            return sb.ToString();
        }
    }
}
