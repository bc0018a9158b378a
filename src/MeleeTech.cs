/*
 * Describes one gem-driven melee technique. Make builds a technique and registers an
 * alternative-attack provider whose checks and attack factory call back into it; Press builds one
 * with no provider. The definition, rank and parameters are looked up from the gem catalog and the
 * player's scheme on each read and are not stored.
 */
using System;
using UnityEngine;
using PassiveTree.Gems;
namespace PassiveTree {
    // One melee technique, tied to a gem and offered to fitting weapons as an
    // alternative attack.
    internal sealed class MeleeTech
    {
        public string Id;                             // The gem's id.
        public Stat Switch;                           // The stat that turns the technique on.
        public bool Secondary;                        // Offered as a secondary rather than a primary attack.
        public Func<WeaponKind, bool> Fits;           // The weapon kinds the technique fits.
        public AltAttacks.Provider Provider;
        /// <summary>
        /// Looked up by id on every read; the members below treat a null result as no gem.
        /// </summary>
        public GemDef Def { get { return GemCatalog.Find(Id); } }
        public int Rank // The rank of the first working node holding this gem; 1 otherwise.
        {
            get
            {
                // Without a definition or a scheme the rank stays 1. The scheme's node order
                // decides which matching working node supplies the rank.
                var d = Def; var s = GemPlayer.Scheme; if (d == null || s == null) return 1;
                foreach (var n in s.Nodes.Values)
                    if (n.Works && n.Def == d) return n.Rank;
                return 1;
            }
        }

        // A parameter of the technique: cost parameters as they stand, all others at the gem's rank.
        public float P(string name) { var d = Def; return d != null ? (d.CostParams.Contains(name) ? d.P(name) : GemCatalog.Value(d, name, Rank)) : 0f; }

        /// <summary>
        /// An attack belongs to the technique only when its maker is this very provider object, so
        /// a technique built by Press never matches.
        /// </summary>
        public bool Is(Attack a) { return a != null && Provider != null && AltAttacks.MadeBy(a) == Provider; }
        // Fits by kind or by the weapon's own list, and the switch is on.
        public bool Applies(ItemDrop.ItemData it, StatSet s) { return it != null && it.m_shared != null && (Fits(MeleeSkillsB.KindOf(it)) || GemWeapons.Listed(it, Id)) && MeleeSkillsB.On(s, Switch, it); }

        // Registers the technique as an alternative attack provider.
        public static MeleeTech Make(string id, Stat sw, bool secondary, Func<WeaponKind, bool> fits, Func<ItemDrop.ItemData, Attack, Attack> make, bool first = false)
        {
            var t = new MeleeTech { Id = id, Switch = sw, Secondary = secondary, Fits = fits };
            t.Provider = new AltAttacks.Provider
            {
                Id = id, Primary = !secondary, GemId = id, Melee = true,
                Applies = (it, s) => t.Applies(it, s) && AltAttacks.HasOwn(it, !secondary),
                Make = (it, own) => { try { return make(it, own); } catch (Exception e) { Guard.Report("technique " + id, e); return null; } },
                Name = () => GemCatalog.Name(t.Def),
            };
            if (first) AltAttacks.AddFirst(t.Provider, true); else AltAttacks.Add(t.Provider, true);
            return t;
        }

        // A technique cast by a key press: no attack provider.
        public static MeleeTech Press(string id, Stat sw, Func<WeaponKind, bool> fits)
        { return new MeleeTech { Id = id, Switch = sw, Fits = fits }; }
    }
}
