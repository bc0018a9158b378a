/*
 * Builds the before-and-after numbers shown while points are planned in the tree window. Build is
 * the entry point. It clears Lines, then adds rows in a fixed order: the fists, the carried
 * weapons each followed by its alternate attack, the ammunition stacks with notes about missing
 * ammo, and finally the mechanic sections. Every weapon row runs through the same chain: Typed
 * gives the per-type damage, Total applies the skill factor, AverageHit folds in the attack
 * multiplier and crits, Swing gives the interval, and Stamina and Eitr give the costs. Lines,
 * Debug and the item buffers are static state shared between calls and rebuilt on each Build.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// What each carried weapon does with the allocations currently in the tree window, computed through
    /// the same functions the combat hooks call. Per-weapon, because every per-hit bonus is gated on the item.
    /// </summary>
    public static partial class Preview
    {
        /// <summary>
        /// Caps how many ammunition stacks get a line of their own. CarriedAmmo is still read to
        /// the end so that the arrow and bolt flags see every stack.
        /// </summary>
        private const int MaxAmmo = 4;

        /// <summary>
        /// One row of the preview. It holds a before ("Now") and after ("Next") pair for each
        /// number. Mechanic sections use Rows instead of the numeric pairs.
        /// </summary>
        public class Line
        {
            public string Name;
            public Sprite Icon;
            /// <summary>
            /// Total hit including the skill factor, as returned by Total. When no next stats
            /// exist, the Next values copy the Now values.
            /// </summary>
            public float HitNow, HitNext;
            /// <summary>Average hit with crits weighed in, and DPS off it (per second).</summary>
            public float AverageHitNow, AverageHitNext;
            /// <summary>
            /// Average hit times attacks per second, computed for each column separately.
            /// </summary>
            public float DpsNow, DpsNext;
            /// <summary>
            /// Stamina for one attack, as returned by Stamina.
            /// </summary>
            public float StamNow, StamNext;
            /// <summary>
            /// Attacks per second: the reciprocal of Swing's interval, or zero when the interval is
            /// not positive. For example, 0.8 s gives 1.25.
            /// </summary>
            public float ApsNow, ApsNext;
            /// <summary>
            /// Crit chance as a fraction clamped to 0..1, and the crit multiplier, which starts at
            /// 1.5 before any bonus.
            /// </summary>
            public float CritNow, CritNext;
            public float CritMultNow, CritMultNext;
            /// <summary>
            /// Eitr per attack. Only Fill sets it, so only alternate-attack lines carry a value
            /// here.
            /// </summary>
            public float EitrNow, EitrNext;
            /// <summary>
            /// Set when Swing had no clip for the attack and used the per-skill fallback interval.
            /// </summary>
            public bool Approx;
            /// <summary>Set by a mechanics section; one such line is added per effect, and only when something on it moved.</summary>
            public List<Row> Rows;
            /// <summary>A line that only explains, with no number changing.</summary>
            public bool Note;

            /// <summary>
            /// True when the two values differ by at least eps, so movements smaller than the
            /// threshold count as no change.
            /// </summary>
            static bool D(float a, float b, float eps) { return Mathf.Abs(b - a) >= eps; }

            // Only lines that say something are worth showing.
            public bool Changed => Note ? true : Rows == null
                ? D(HitNow, HitNext, 0.05f) || D(AverageHitNow, AverageHitNext, 0.05f) || D(DpsNow, DpsNext, 0.05f) || D(StamNow, StamNext, 0.05f) || D(ApsNow, ApsNext, 0.005f) || D(CritNow, CritNext, 0.0005f) || D(CritMultNow, CritMultNext, 0.005f) || D(EitrNow, EitrNext, 0.05f)
                : Rows.Exists(r => r.Moved);
        }
        /// <summary>One number in a mechanics section; it is shown only when the allocation moved it.</summary>
        public struct Row { public string Label, Fmt, Suffix, Prefix; public float Now, Next, Eps; public bool Moved => Mathf.Abs(Next - Now) >= Eps; }

        /// <summary>
        /// Cleared at the start of every Build and filled in display order. Rows that did not move
        /// are dropped as they are built.
        /// </summary>
        public static readonly List<Line> Lines = new List<Line>();
        /// <summary>What was computed, including when nothing was, so an empty panel can be diagnosed.</summary>
        public static string Debug = "window not opened yet";

        /// <summary>Weapons in the first inventory row, found structurally rather than by asking the player
        /// for the equipped one.</summary>
        static readonly List<ItemDrop.ItemData> buf = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Scans only row 0 of the inventory grid. It keeps items that are weapons, have a primary
        /// attack and have a skill type. The returned list is the shared buf, so the next call
        /// clears it.
        /// </summary>
        public static List<ItemDrop.ItemData> Carried()
        {
            // The buffer is reused between calls instead of allocating a new list each time.
            buf.Clear();
            var p = Player.m_localPlayer;
            // With no local player or inventory, the list comes back empty and Build shows only
            // the other sections.
            if (p == null || p.m_inventory == null) return buf;
            int w = p.m_inventory.GetWidth();
            for (int x = 0; x < w; x++)
            {
                var it = p.m_inventory.GetItemAt(x, 0);
                // Items without an attack or without a skill type are skipped, because every later
                // calculation reads both.
                if (it != null && it.IsWeapon() && it.m_shared.m_attack != null && it.m_shared.m_skillType != Skills.SkillType.None)
                    buf.Add(it);
            }
            return buf;
        }

        /// <param name="next">The same stats after the allocation in the window, or null for a single column.</param>
        public static void Build(StatSet now, StatSet next) { Build(now, next, null); }
        /// <summary>
        /// Same, but each weapon can be judged against the stats it would give if it were worn,
        /// through <paramref name="asIfWorn"/>.
        /// </summary>
        public static void Build(StatSet now, StatSet next, System.Func<ItemDrop.ItemData, bool, StatSet> asIfWorn)
        {
            // Cleared before the null check, so a call with no stats leaves the panel empty while
            // Debug keeps its previous text.
            Lines.Clear();
            if (now == null) return;
            var player = Player.m_localPlayer;
            // The fists are found by reference to the player's unarmed weapon item. The same
            // identity test marks unarmed hits in Crit, TypedRest and Swing.
            var bareHands = player != null && player.m_unarmedWeapon != null ? player.m_unarmedWeapon.m_itemData : null;
            // A one-line diagnostic of the bare-hands state. When next is null, the after column
            // prints 0 for the attributes and repeats the current hit.
            Debug = bareHands == null ? "bare hands: no m_unarmedWeapon item"
                : bareHands.m_shared.m_attack == null ? "bare hands: the item has no attack"
                : $"bare hands: hit {Hit(bareHands, now):0.##} → {Hit(bareHands, next ?? now):0.##}; "
                + $"Strength {now.Get(Stat.AttrStrength):0.#} → {(next == null ? 0 : next.Get(Stat.AttrStrength)):0.#}, "
                + $"Dexterity {now.Get(Stat.AttrDexterity):0.#} → {(next == null ? 0 : next.Get(Stat.AttrDexterity)):0.#}, "
                + $"fist from Strength {(now.Has(Stat.UnarmedMightScale) ? "yes" : "no")}, skill {bareHands.m_shared.m_skillType}";

            // Fists first, as their own row.
            int shown = 0;
            // An unarmed item without an attack gets no row. The Debug text above already explains
            // why.
            if (bareHands != null && bareHands.m_shared.m_attack != null)
            {
                // Fists count toward the five-row limit. Their alternate row does not count.
                if (Add(bareHands, L.Id("ui.preview.bare-hands", "Unarmed"), null, now, next)) ++shown;
                AddAlt(bareHands, L.Id("ui.preview.bare-hands", "Unarmed"), null, now, next);
            }
            foreach (var w in Carried())
            {
                // Checked before each carried weapon, so at most five primary rows appear in
                // total, fists included. Alternate rows are added on top of that.
                if (shown >= 5) break;                         // five avoids scrolling
                // When asIfWorn is given, each weapon is judged against the stats it would produce
                // when worn, before (false) and after (true) the allocation. Otherwise the shared
                // now and next sets are used.
                var before = asIfWorn?.Invoke(w, false) ?? now;
                // A null next stays null, which keeps the single-column mode even when asIfWorn is
                // set.
                var after = next == null ? null : asIfWorn?.Invoke(w, true) ?? next;
                string name = Localization.instance.Localize(w.m_shared.m_name);
                // Add returns true only when the row was added, so weapons whose numbers did not
                // move do not use up one of the five slots.
                if (Add(w, name, w.GetIcon(), before, after)) ++shown;
                AddAlt(w, name, w.GetIcon(), before, after);
            }
            // Ammunition and mechanics always use the shared sets, never the per-weapon asIfWorn
            // stats.
            Ammo(now, next);
            Mechanics(now, next);
        }

        /// <summary>
        /// Shared result buffer for CarriedAmmo. Like buf, its contents change on the next call.
        /// </summary>
        static readonly List<ItemDrop.ItemData> ammoBuf = new List<ItemDrop.ItemData>();
        /// <summary>Every carried ordinary projectile, one of each type, the equipped one first.</summary>
        public static List<ItemDrop.ItemData> CarriedAmmo()
        {
            ammoBuf.Clear();
            var p = Player.m_localPlayer;
            // The null-conditional after the cast lets a missing player fall through to the empty
            // result.
            var inv = ((Humanoid)p)?.GetInventory();
            if (inv == null) return ammoBuf;
            // A fresh working list per call. Only stacks that AmmoKind classifies as ammunition
            // and that hold at least one item are kept.
            var all = new List<ItemDrop.ItemData>();
            foreach (var it in inv.GetAllItems())
                if (ProjectileMods.AmmoKind(it) != WeaponKind.None && it.m_stack > 0) all.Add(it);
            // Grid order is natural reading order.
            all.Sort((a, b) => a.m_gridPos.y != b.m_gridPos.y ? a.m_gridPos.y.CompareTo(b.m_gridPos.y) : a.m_gridPos.x.CompareTo(b.m_gridPos.x));
            // The equipped ammunition is moved to the front, so it wins the first slot of its kind
            // in the selection below.
            var eq = ((Humanoid)p).GetAmmoItem();
            if (eq != null && all.Contains(eq)) { all.Remove(eq); all.Insert(0, eq); }
            // One of each ammunition kind first, then every further type.
            var asKind = new HashSet<WeaponKind>();
            // Tracks item types by KindOf, so two stacks of the same ammunition give only one
            // entry.
            var withs = new HashSet<string>();
            // First pass: the first stack of each ammunition kind (e.g. one arrow and one bolt)
            // whose type is not yet taken. With the equipped stack at the front, it comes first.
            foreach (var it in all)
                if (asKind.Add(ProjectileMods.AmmoKind(it)) && withs.Add(KindOf(it))) ammoBuf.Add(it);
            // Second pass: every remaining type not already listed, still in reading order.
            foreach (var it in all)
                if (withs.Add(KindOf(it))) ammoBuf.Add(it);
            return ammoBuf;
        }

        // Types, not instances.
        static string KindOf(ItemDrop.ItemData it) => it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name;

        /// <summary>
        /// Lists up to MaxAmmo stacks whose hit moved. It then adds one note when a kind with no
        /// carried ammunition would still be moved by the allocation.
        /// </summary>
        static void Ammo(StatSet now, StatSet next)
        {
            bool arrows = false, bolts = false;
            int carried = 0;
            foreach (var ammo in CarriedAmmo())
            {
                // Any ammunition kind other than Crossbows counts as arrows for the missing-ammo
                // note.
                if (ProjectileMods.AmmoKind(ammo) == WeaponKind.Crossbows) bolts = true; else arrows = true;
                // Only added lines count toward the cap. Unchanged stacks do not use a slot, and
                // later stacks can still appear.
                if (carried < MaxAmmo && AddAmmo(ammo, Localization.instance.Localize(ammo.m_shared.m_name), ammo.GetIcon(), now, next)) ++carried;
            }
            // With a single column there is nothing to compare, so no missing-ammo note is
            // produced.
            if (next == null) return;
            // With no ammunition of a kind carried, a sample of that kind says whether the allocation moves it.
            bool any = !arrows && SampleMoves(WeaponKind.Bows, now, next);
            // A kind that is carried never gets a note, because its own stacks already show
            // whether it moved.
            bool any2 = !bolts && SampleMoves(WeaponKind.Crossbows, now, next);
            // Note lines always count as changed, so they survive any filtering by Changed.
            if (any || any2) Lines.Add(new Line { Note = true, Name = any && any2 ? L.Id("ui.preview.no-ammo", "No arrows or bolts in the inventory") : any ? L.Id("ui.preview.no-arrows", "No arrows in the inventory") : L.Id("ui.preview.no-bolts", "No bolts in the inventory") });
        }

        /// <summary>One ammunition stack's total hit, listed when it moved.</summary>
        static bool AddAmmo(ItemDrop.ItemData it, string name, Sprite icon, StatSet now, StatSet next)
        {
            // Only the hit is filled for ammunition. The other pairs stay at zero, so Changed
            // looks at the hit alone.
            var line = new Line { Name = name, Icon = icon };
            line.HitNow = Total(it, now);
            line.HitNext = next != null ? Total(it, next) : line.HitNow;
            // In single-column mode the line is always added.
            if (next != null && !line.Changed) return false;
            Lines.Add(line); return true;
        }

        // One sample of each kind, cloned from a shipped projectile with damage. Cached on success only.
        static readonly Dictionary<WeaponKind, ItemDrop.ItemData> samples = new Dictionary<WeaponKind, ItemDrop.ItemData>();

        /// <summary>
        /// Finds, clones and caches one projectile of the kind from the item database, then asks
        /// whether its total hit moves by at least 0.05 between the two sets.
        /// </summary>
        static bool SampleMoves(WeaponKind kind, StatSet now, StatSet next)
        {
            // A missing or null cache entry triggers a fresh search. A failed search stores
            // nothing, so the next call searches again.
            if (!samples.TryGetValue(kind, out var model) || model == null)
            {
                model = null;
                var db = ObjectDB.instance;
                // Walks the database prefabs in order and takes the first ItemDrop whose item
                // classifies as this ammunition kind.
                if (db != null) foreach (var item in db.m_items)
                {
                    var drop = item != null ? item.GetComponent<ItemDrop>() : null;
                    var it = drop != null ? drop.m_itemData : null;
                    if (it?.m_shared != null && ProjectileMods.AmmoKind(it) == kind)
                    {
                        // Skip one with zero damage.
                        if (it.GetDamage().GetTotalDamage() <= 0f) continue;
                        // The clone keeps the prefab as m_dropPrefab, so KindOf and any
                        // prefab-based lookups behave as they do for a real stack.
                        model = it.Clone(); model.m_dropPrefab = item; break;
                    }
                }
                // No sample found means the kind cannot be judged, and it is reported as not
                // moving.
                if (model == null) return false;
                samples[kind] = model;
            }
            // Uses the same 0.05 threshold as the hit comparison in Line.Changed.
            return Mathf.Abs(Total(model, next) - Total(model, now)) >= 0.05f;
        }

        // ---- mechanics -------------------------------------------------------------------------------
        //
        // What the allocation does about each mechanic, shown under the weapon rows as lines of their own.
        // A line that did not move is dropped.

        static void Mechanics(StatSet now, StatSet next)
        {
            // Retaliation damage: zero when the amount is not positive. Otherwise it fills a
            // scratch HitData the way the thorns hook does and reads back the total.
            float Thorns(StatSet s) { float v = Combat.Thorns.Amount(s); if (v <= 0f) return 0f; var h = new HitData(); Combat.Thorns.Fill(h, v, s); return h.m_damage.GetTotalDamage(); }

            // Percent increase for one ailment: its own slotted key plus the general ailment
            // damage key, e.g. 0.2 + 0.1 = 0.3.
            float Own(StatSet s, Subject ail) => s.Get(Stat.AilmentDamagePct, Subjects.Of(ail).Slotted()) + s.Get(Stat.AilmentDamagePct);
            // The flat counterpart of Own, read from the same two keys.
            float OwnFlat(StatSet s, Subject ail) => s.Flat(Stat.AilmentDamagePct, Subjects.Of(ail).Slotted()) + s.Flat(Stat.AilmentDamagePct);
            // Shock sums the general ailment effect, the shock-slotted effect and the
            // shock-slotted damage keys.
            float ShockEffect(StatSet s) => s.Total(Stat.AilmentEffectPct) + s.Total(Stat.AilmentEffectPct, Subjects.Of(Subject.Shock).Slotted()) + s.Total(Stat.AilmentDamagePct, Subjects.Of(Subject.Shock).Slotted());

            // Mechanic lines only compare two columns, so none are built without an after set.
            if (next == null) return;
            var player = Player.m_localPlayer;
            // Each Mech call makes one section. Rows that did not move are dropped, and a section
            // with no moved row is dropped as well.
            Mech(L.Id("ui.preview.spikes", "Spikes"), Val(L.Id("ui.preview.retaliation-damage", "Retaliation Damage"), Thorns(now), Thorns(next)));
            // Bleeding shows its percent strength as a Pct row and its flat addition as a Plus
            // row.
            Mech(L.Id("ui.preview.bleeding", "Bleeding"),          Pct(L.Id("ui.preview.wound-strength", "Wound strength"), Own(now, Subject.Bleeding), Own(next, Subject.Bleeding)),
                                         Plus(L.Id("ui.preview.wound-damage", "Wound Damage"), OwnFlat(now, Subject.Bleeding), OwnFlat(next, Subject.Bleeding)));
            Mech(L.Id("ui.preview.burning", "Burning"),            Pct(L.Id("ui.preview.burning-strength", "Burning strength"), Own(now, Subject.Burning), Own(next, Subject.Burning)),
                                         Plus(L.Id("ui.preview.burning-damage", "Burning damage"), OwnFlat(now, Subject.Burning), OwnFlat(next, Subject.Burning)));
            Mech(L.Id("ui.preview.poisoning", "Poison"),             Pct(L.Id("ui.preview.poison-strength", "Poison strength"), Own(now, Subject.Poisoning), Own(next, Subject.Poisoning)),
                                         Plus(L.Id("ui.preview.poisoning-damage", "Poison damage over time"), OwnFlat(now, Subject.Poisoning), OwnFlat(next, Subject.Poisoning)));
            // Shock has only the effect row, with no flat counterpart.
            Mech(L.Id("ui.preview.shock", "Shock"),                Pct(L.Id("ui.preview.shock-effect", "Shock effect"), ShockEffect(now), ShockEffect(next)));
            Mech(L.Id("ui.preview.dot-multiplier", "Damage over Time"),   Pct(L.Id("ui.preview.dot-multiplier-general", "Damage over time multiplier"), now.Get(Stat.DamageOverTimeMultiplier), next.Get(Stat.DamageOverTimeMultiplier)));
            // Pets and minions read the percent and flat parts of the same stat.
            Mech(L.Id("ui.preview.pets", "Pets"),                 Pct(L.Id("ui.preview.pet-damage", "Pet Damage"), now.Get(Stat.TamedDamagePct), next.Get(Stat.TamedDamagePct)),
                                         Plus(L.Id("ui.preview.bite-damage", "Bite Damage"), now.Flat(Stat.TamedDamagePct), next.Flat(Stat.TamedDamagePct)));
            Mech(L.Id("ui.preview.minions", "Minions"),               Pct(L.Id("ui.preview.minion-damage", "Minion Damage"), now.Get(Stat.MinionDamagePct), next.Get(Stat.MinionDamagePct)),
                                         Plus(L.Id("ui.preview.hit-damage", "Hit Damage"), now.Flat(Stat.MinionDamagePct), next.Flat(Stat.MinionDamagePct)));
        }

        // A "Pct" row is stored as the fraction the hook multiplies by and shown as a percent with a 0% floor;
        // the others are shown raw.
        static Row Val(string label, float now, float next) => new Row { Label = label, Now = now, Next = next, Fmt = "0.#", Eps = 0.05f };
        /// <summary>
        /// The fraction is turned into a multiplier percent with a floor at zero. For example, 0.25
        /// shows as 125% and -1.5 shows as 0%.
        /// </summary>
        static Row Pct(string label, float now, float next) => new Row { Label = label, Now = Mathf.Max(0f, 1f + now) * 100f, Next = Mathf.Max(0f, 1f + next) * 100f, Fmt = "0.#", Suffix = "%", Eps = 0.05f };
        /// <summary>
        /// Shown raw with a leading plus sign, e.g. 12 shows as +12.
        /// </summary>
        static Row Plus(string label, float now, float next) => new Row { Label = label, Now = now, Next = next, Fmt = "0.#", Prefix = "+", Eps = 0.05f };

        /// <summary>
        /// Keeps only moved rows. A section is added only when at least one row survives.
        /// </summary>
        static void Mech(string name, params Row[] rows)
        {
            var line = new Line { Name = name, Rows = new List<Row>() };
            foreach (var r in rows) if (r.Moved) line.Rows.Add(r);
            if (line.Rows.Count > 0) Lines.Add(line);
        }

        /// <summary>
        /// Fills every column of a weapon's primary attack. It returns true when the line was
        /// added, which Build uses to count shown rows.
        /// </summary>
        static bool Add(ItemDrop.ItemData it, string name, Sprite icon, StatSet now, StatSet next)
        {
            var line = new Line { Name = name, Icon = icon };
            line.HitNow = Total(it, now);
            line.HitNext = next != null ? Total(it, next) : line.HitNow;

            // Swing returns seconds between attacks. The approx flag comes from the current column
            // only.
            float a = Swing(it, now, out bool approx), b = next != null ? Swing(it, next, out _) : a;
            line.Approx = approx;
            line.ApsNow = a > 0f ? 1f / a : 0f;
            line.ApsNext = b > 0f ? 1f / b : 0f;
            // Crit must run before AverageHit, because the average hit uses both crit values.
            Crit(it, now, out line.CritNow, out line.CritMultNow);
            if (next != null) Crit(it, next, out line.CritNext, out line.CritMultNext);
            else { line.CritNext = line.CritNow; line.CritMultNext = line.CritMultNow; }
            // The average hit is built from the total already computed, so the damage chain is not
            // run twice.
            line.AverageHitNow = AverageHit(it, now, line.HitNow, line.CritNow, line.CritMultNow);
            line.AverageHitNext = next != null ? AverageHit(it, next, line.HitNext, line.CritNext, line.CritMultNext) : line.AverageHitNow;
            // DPS is the average hit times attacks per second. For example, 120 × 1.25 = 150.
            line.DpsNow = line.AverageHitNow * line.ApsNow;
            line.DpsNext = line.AverageHitNext * line.ApsNext;
            line.StamNow = Stamina(it, now);
            line.StamNext = next != null ? Stamina(it, next) : line.StamNow;

            // In single-column mode the line is always added. In two-column mode an unmoved line
            // is discarded and reports false.
            if (next != null && !line.Changed) return false;
            Lines.Add(line); return true;
        }

        /// <summary>
        /// The alternate attack this weapon switches into, before and after the allocation, listed when
        /// anything on it moved or the alternate itself changed.
        /// </summary>
        static void AddAlt(ItemDrop.ItemData it, string name, Sprite icon, StatSet now, StatSet next)
        {
            // Alternate rows are only a comparison, so single-column mode never shows them.
            if (next == null || it?.m_shared == null) return;
            // AltAttacks.Effective picks the alternate for each stat set, so the allocation itself
            // can switch which alternate applies.
            Attack now_ = Usable(AltAttacks.Effective(it, now)), next_ = Usable(AltAttacks.Effective(it, next));
            // No usable alternate on either side means there is no row at all.
            if (now_ == null && next_ == null) return;
            var line = new Line { Name = name, Icon = icon };
            // A side without an alternate is filled with zeros, so gaining or losing the alternate
            // shows as a move from or to zero.
            Fill(line, it, now_, now, true);
            Fill(line, it, next_, next, false);
            // Nothing moved and the alt is the same: the section earns nothing.
            if (!line.Changed && (now_ == null) == (next_ == null) && AltAttacks.NameOf(now_) == AltAttacks.NameOf(next_)) return;
            // "own" stands in for a null alternate name, and only in the arrow form.
            string none = L.Id("ui.preview.alt-own", "own"), now__ = AltAttacks.NameOf(now_), next__ = AltAttacks.NameOf(next_);
            // With two different alternates the name reads "old → new". Otherwise it uses the
            // after name, falling back to the before name.
            string which = now_ != null && next_ != null && now__ != next__ ? (now__ ?? none) + " → " + (next__ ?? none) : next__ ?? now__;
            // When neither side has a name, the suffix is just " - alt".
            line.Name = name + " - " + L.Id("ui.preview.alt", "alt") + (which != null ? ": " + which : "");
            Lines.Add(line);
        }

        // An attack with no animation does not attack.
        static Attack Usable(Attack a) => a != null && !string.IsNullOrEmpty(a.m_attackAnimation) ? a : null;

        // One column of an alt's line; an alt absent on one side reads as zeroes there.
        static void Fill(Line l, ItemDrop.ItemData it, Attack a, StatSet s, bool now)
        {
            // Everything starts at zero, so an absent alternate or missing stats leave the column
            // empty.
            float hit = 0f, aps = 0f, crit = 0f, mult = 0f, average = 0f, stam = 0f, eitr = 0f;
            if (a != null && s != null)
            {
                hit = Total(it, s, a);
                // Swing returns seconds. The same variable is reused below to hold attacks per
                // second.
                aps = Swing(it, s, out bool z, a);
                // Approx is only ever raised here, never cleared, so either column can mark the
                // line.
                if (z) l.Approx = true;
                aps = aps > 0f ? 1f / aps : 0f;
                Crit(it, s, out crit, out mult, a);
                average = AverageHit(it, s, hit, crit, mult, a);
                stam = Stamina(it, s, a);
                // Eitr is filled only on alternate rows. Primary rows from Add leave it at zero.
                eitr = Eitr(it, s, a);
            }
            if (now) { l.HitNow = hit; l.ApsNow = aps; l.CritNow = crit; l.CritMultNow = mult; l.AverageHitNow = average; l.DpsNow = average * aps; l.StamNow = stam; l.EitrNow = eitr; }
            else { l.HitNext = hit; l.ApsNext = aps; l.CritNext = crit; l.CritMultNext = mult; l.AverageHitNext = average; l.DpsNext = average * aps; l.StamNext = stam; l.EitrNext = eitr; }
        }

        /// <summary>An alt is any attack other than the item's own primary, decided by identity.</summary>
        static bool IsAlt(ItemDrop.ItemData w, Attack a) => a != null && w != null && !ReferenceEquals(a, w.m_shared.m_attack);
        /// <summary>
        /// The given attack, or the weapon's primary attack when none is given. Every helper that
        /// takes an optional attack resolves it this way.
        /// </summary>
        static Attack Of(ItemDrop.ItemData w, Attack a) => a ?? w?.m_shared?.m_attack;

        /// <summary>
        /// The hit tags an attack earns: slams, scepter strikes and melee strike swings.
        /// </summary>
        public static HitTag TagsOf(WeaponProfile p, Attack a)
        {
            // The checks run in order: a slam wins over the scepter rule, scepters always strike,
            // and only melee strike swings earn Strike.
            if (a == null) return HitTag.None;
            // Scepters keep Strike | Area for any attack that is not a slam.
            bool scepter = p.Kind == WeaponKind.Scepters;
            if (Slams.IsSlam(a)) return HitTag.Slam | HitTag.Area;
            if (scepter) return HitTag.Strike | HitTag.Area;
            // Ranged and spell attacks, and melee attacks that are not strike swings, earn no
            // tags.
            if (p.Combat != CombatCategory.Melee || !Strikes.IsStrikeSwing(a.m_attackType)) return HitTag.None;
            return HitTag.Strike;
        }

        // The context an alternate attack is scoped under.
        static Subjects AltContext(WeaponProfile p, Attack a, bool ranged) =>
            HitContext.Of(p, p.Combat == CombatCategory.Spell ? HitSource.Spell : HitSource.Attack, true, ranged, false,
                TagsOf(p, a));

        /// <summary>
        /// The crit chance and multiplier for a weapon, from the same snapshot. For an alt attack this uses
        /// the alt's own context.
        /// </summary>
        public static void Crit(ItemDrop.ItemData w, StatSet s, out float chance, out float mult, Attack attack = null)
        {
            // Defaults stand for no crit at the base 1.5 multiplier. They are returned unchanged
            // when the weapon or stats are missing.
            chance = 0f; mult = 1.5f;
            if (w == null || s == null) return;
            // An attack counts as alternate when it is any attack other than the weapon's primary,
            // by reference.
            bool alt = IsAlt(w, attack);
            bool ranged = ProjectileMods.IsProjectileAttack(Of(w, attack));
            var player = Player.m_localPlayer;
            var profile = WeaponAffixes.For(w, ranged, player != null && player.m_unarmedWeapon != null && ReferenceEquals(w, player.m_unarmedWeapon.m_itemData));
            // Alternate attacks are read under their own context. The primary uses the plain
            // attack context with no tags.
            var ctx = alt ? AltContext(profile, attack, ranged) : HitContext.Of(profile, HitSource.Attack, false, ranged, false, HitTag.None);
            // The chance is clamped to 0..1, so a sum above one still reads as a certain crit.
            chance = Mathf.Clamp01(CriticalHits.Weapon(profile, s, Subjects.None, alt, null, ctx));
            // The bonus adds to the 1.5 base. For example, a bonus of 0.3 gives 1.8.
            mult = 1.5f + CriticalHits.Bonus(profile, s, Subjects.None, alt, ctx);
        }

        /// <summary>True when any line moved on any stat.</summary>
        public static bool AnyChange { get { foreach (var l in Lines) if (l.Changed) return true; return false; } }

        // ---- damage & speed --------------------------------------------------------------------------

        /// <summary>
        /// The per-type breakdown of a weapon's hit under the given stats, before the skill factor.
        /// </summary>
        public static HitData.DamageTypes Typed(ItemDrop.ItemData w, StatSet s, Attack attack = null)
        {
            // A missing weapon yields default, all-zero damage.
            var d = w != null ? w.GetDamage() : default;
            if (w == null || s == null) return d;
            return TypedRest(w, s, attack, d);
        }

        /// <summary>
        /// The tags a weapon's blow carries: a scepter's only when it slams.
        /// </summary>
        public static HitTag BlowTags(WeaponProfile p, Attack a)
        {
            // For non-scepters the blow tags are the same as TagsOf.
            if (p.Kind != WeaponKind.Scepters) return TagsOf(p, a);
            // A scepter blow carries tags only on a slam. Its ordinary strike is left untagged
            // here, unlike in TagsOf.
            return Slams.IsSlam(a) ? (HitTag.Slam | HitTag.Area) : HitTag.None;
        }

        /// <summary>
        /// The typed damage with oils, flat additions, conversions and every damage multiplier applied.
        /// </summary>
        static HitData.DamageTypes TypedRest(ItemDrop.ItemData w, StatSet s, Attack attack, HitData.DamageTypes d)
        {
            // Oils are applied through a scratch HitData, and the damage is read back before any
            // scaling.
            HitData mhit = new HitData { m_damage = d };
            Oils.AddTo(mhit, w);
            d = mhit.m_damage;
            var player = Player.m_localPlayer;
            var skill = w.m_shared.m_skillType;

            var alt = IsAlt(w, attack);
            // Ammunition carries a kind; every other projectile resolves through its attack.
            bool ammoItem = ProjectileMods.AmmoKind(w) != WeaponKind.None;
            bool ranged = ammoItem || ProjectileMods.IsProjectileAttack(Of(w, attack));
            var unarmed = player != null && player.m_unarmedWeapon != null && ReferenceEquals(w, player.m_unarmedWeapon.m_itemData);
            var profile = WeaponAffixes.For(w, ranged, unarmed);

            // Ammunition answers to its own kind's increase.
            var ammo = new WeaponProfile(ProjectileMods.AmmoKind(w), WeaponGroup.Shooting, CombatCategory.Ranged);
            // h is the additive damage multiplier. Ammunition passes a Ranged category and skips
            // the weapon class bonus, and instead receives AmmoInc below.
            float h = Effects.OutgoingMult(skill, ranged, s, unarmed, WeaponAffixes.TreeSkill(w), ammoItem ? (CombatCategory?)CombatCategory.Ranged : null)
                + (ammoItem ? 0f : WeaponAffixes.DamageBonus(profile, s));
            if (ammoItem) h += ProjectileMods.AmmoInc(ammo, s);

            // The keys an alt attack's context answers to.
            Subjects altCtx = alt ? AltContext(profile, attack, ranged) : default;

            float altFactor = 1f;
            if (alt)
            {
                // For an alternate, the increases of its context are added into h. The more-type
                // factor from the same context is kept apart as altFactor and multiplied in at the
                // end.
                h += s.Get(Stat.DamagePct, HitContext.ExceptTyped(altCtx, false, XpSources.DamageLayers(profile, Subjects.None)));
                altFactor = s.MulOf(Stat.DamagePct, HitContext.ExceptTyped(altCtx, false, XpSources.MoreLayers(profile)));
            }
            // Bombs also gain from Intelligence at 0.0025 per point. For example, 40 points add
            // 0.1 to h.
            if (profile.Kind == WeaponKind.Bombs) h += s.Get(Stat.DamagePct, Subjects.Of(Subject.Bombs).Slotted()) + StatText.Points(s, Stat.AttrIntelligence) * 0.0025f;
            // Ranged weapons whose profile does not split ammunition take the projectile increase
            // here. Splitting weapons leave it to their ammunition.
            if (ranged && !ammoItem && !ProjectileMods.SplitsAmmo(profile)) h += ProjectileMods.DamageInc(true, s, profile.Kind);
            if (WeaponAffixes.IsTorch(w)) h += s.Get(Stat.DamagePct, Subjects.Of(Subject.Torch).Slotted());

            // Bare hands carry extra blunt damage, added before the skill factor.
            float bareFlat = skill == Skills.SkillType.Unarmed && unarmed ? Effects.BareHandFlat(s) : 0f;

            // A copy of the base damage with the bare-hand flat added to blunt, so later steps do
            // not write into d.
            var typed = new HitData.DamageTypes
            {
                m_blunt = d.m_blunt + bareFlat, m_slash = d.m_slash, m_pierce = d.m_pierce,
                m_fire = d.m_fire, m_frost = d.m_frost, m_lightning = d.m_lightning,
                m_poison = d.m_poison, m_spirit = d.m_spirit,
            };
            // Flat additions go in before conversion and scaling, so they are converted and
            // multiplied like the base damage.
            AddFlatBase(ref typed, w, s, profile, ranged, unarmed, alt);
            // Slam extra flat damage is also blunt, and it is also added before the layers.
            typed.m_blunt += Slams.ExtraFlat(s, profile, alt, ranged, TagsOf(profile, Of(w, attack)));

            // Whether the resolved attack is a slam. ApplyFlatLayers passes this to conversion.
            bool slam = Slams.IsSlam(Of(w, attack));
            // Alternates take their own tags. A primary slam is tagged Slam | Area, and any other
            // primary hit is untagged.
            var tags = alt ? TagsOf(profile, attack) : slam ? HitTag.Slam | HitTag.Area : HitTag.None;

            // A scepter splits its hit into a physical part and a spell part, each with its own multiplier.
            if (profile.Kind == WeaponKind.Scepters)
            {
                // The spell part of a scepter uses an outgoing multiplier computed with the Spell
                // category, plus the class bonus.
                float gMult = Effects.OutgoingMult(skill, ranged, s, unarmed,
                        WeaponAffixes.TreeSkill(w), CombatCategory.Spell) + WeaponAffixes.DamageBonus(profile, s);
                var gPhys = Sceptres.PhysicalOf(typed);
                var gElem = Sceptres.ElementalOf(typed);
                // The physical part scales with h under the attack's tags. The elemental part
                // scales with gMult under spell strike tags.
                ApplyFlatLayers(ref gPhys, h, tags, Subject.None);
                ApplyFlatLayers(ref gElem, gMult, HitTag.Strike | HitTag.Area | HitTag.SpellGem | HitTag.Smite, Subject.None);
                // The two parts are added back per type, so the result again holds one combined
                // breakdown.
                foreach (var type in DamageModel.All)
                    DamageModel.Set(ref typed, type, DamageModel.Get(ref gPhys, type) + DamageModel.Get(ref gElem, type));
            }
            else ApplyFlatLayers(ref typed, h, tags,
                ammoItem ? Subjects.OfKind(ProjectileMods.AmmoKind(w)) : Subject.None);

            // Three multiplicative factors: the projectile factor, the tree skill's more-damage
            // factor and the alternate's more factor.
            float sum = ProjectileMods.DamageFactor(ranged, s) * MoreDamage.Of(WeaponAffixes.TreeSkill(w), s) * altFactor;
            // The untyped m_damage is not passed through ApplyFlatLayers. It is multiplied by h
            // directly, floored at zero.
            typed.m_damage = d.m_damage * Mathf.Max(0f, h);
            // The more factors are applied after every additive layer. For example, with h at 1.5
            // and sum at 1.2, a 10 slash base becomes 18.
            foreach (var type in DamageModel.All) DamageModel.Set(ref typed, type, DamageModel.Get(ref typed, type) * sum);
            typed.m_damage *= sum;
            return typed;

            // Conversion, the item's local gains and the additive scale, applied to one part of the hit.
            void ApplyFlatLayers(ref HitData.DamageTypes part, float scale, HitTag partTags, Subject shot)
            {
                // Records what conversion moved, so the local conversions and the scaler can treat
                // converted damage correctly.
                var change = new Conversion.Converted();
                // The item's local gains are read from the part before conversion and added back
                // after the conversion steps.
                float[] localGains = ItemAffixes.LocalGains(w, ref part);
                Conversion.Hit(ref part, s, HitContext.Building(profile, alt, ranged, false, partTags), change, slam);
                ItemAffixes.ConvertedLocal(w, ref part, change);
                ItemAffixes.AddLocalGains(w, ref part, localGains);
                // The scaler receives the increase, not the multiplier. For example, a scale of
                // 1.3 is passed as 0.3.
                DamageModel.Scale(ref part, s, scale - 1f, change, shot);
            }
        }

        /// <summary>
        /// Collects the flat damage that applies to this weapon from several stat keys, then adds
        /// it to the typed damage in one call.
        /// </summary>
        static void AddFlatBase(ref HitData.DamageTypes d, ItemDrop.ItemData w, StatSet s, WeaponProfile profile, bool ranged, bool bare, bool alt = false)
        {
            var skill = w.m_shared.m_skillType;
            // Starts with the general flat damage and adds only the keys that match this weapon's
            // situation.
            float flat = s.Flat(Stat.DamagePct);
            // The flat damage of the skill's own combat class.
            var blockSub = CombatCategories.DamageSubject(WeaponAffixes.TreeSkill(w), ranged);
            // The flat bonus of the tree skill's combat class, when it has a damage subject.
            if (blockSub != Subject.None) flat += s.Flat(Stat.DamagePct, Subjects.Of(blockSub).Slotted());
            // The class's own flat bonus; bombs and traps carry none.
            if (profile.Kind != WeaponKind.Bombs && profile.Kind != WeaponKind.Traps) flat += WeaponAffixes.DamageFlat(profile, s);
            if (skill == Skills.SkillType.Unarmed && bare) flat += s.Flat(Stat.BareHandDamagePct);
            if (ranged) flat += s.Flat(Stat.DamagePct, Subjects.Of(Subject.Projectile).Slotted());
            if (WeaponAffixes.IsTorch(w)) flat += s.Flat(Stat.DamagePct, Subjects.Of(Subject.Torch).Slotted());
            // Every non-spell profile also gets the attack-slotted flat damage.
            if (profile.Combat != CombatCategory.Spell) flat += s.Flat(Stat.DamagePct, Subjects.Of(Subject.Attack).Slotted());
            var ammo = ProjectileMods.AmmoKind(w);
            // Ammunition is passed its kind's subject, so kind-specific flat damage can apply.
            Effects.AddTypedFlat(ref d, s, flat, 1f, ammo != WeaponKind.None ? Subjects.OfKind(ammo) : Subject.None);
        }

        /// <summary>Sums the typed split, before the skill factor.</summary>
        public static float Hit(ItemDrop.ItemData w, StatSet s, Attack attack = null)
        {
            // Sums the untyped and typed parts of Typed without the skill factor. Build's Debug
            // text uses it for the bare-hands readout.
            if (w == null || s == null) return 0f;
            var typed = Typed(w, s, attack);
            float hit = typed.m_damage;
            foreach (var type in DamageModel.All) hit += DamageModel.Get(ref typed, type);
            return hit;
        }

        public static float Total(ItemDrop.ItemData w, StatSet s, Attack attack = null)
        {
            return Total(w, s, attack, out _, out _);
        }

        /// <summary>The typed sum times the skill factor, with the typed breakdown and the factor it used.</summary>
        public static float Total(ItemDrop.ItemData w, StatSet s, Attack attack, out HitData.DamageTypes typed, out float skillFactor)
        {
            // Outputs are set before the null check, so callers always receive a zero breakdown
            // and a factor of one on missing input.
            typed = default;
            skillFactor = 1f;
            if (w == null || s == null) return 0f;
            var skill = w.m_shared.m_skillType;
            typed = Typed(w, s, attack);
            float hit = typed.m_damage;
            foreach (var type in DamageModel.All) hit += DamageModel.Get(ref typed, type);
            // Only skills for which StatText reports an attribute get the SkillCenter factor. All
            // others keep a factor of 1.
            skillFactor = StatText.HasAttribute(skill) ? StatText.SkillCenter(skill, s, w) : 1f;
            return hit * skillFactor;
        }

        /// <summary>
        /// The expected hit: the total times the attack's own multiplier and the expected value of a crit.
        /// </summary>
        // Takes the total already computed rather than rebuilding it.
        internal static float AverageHit(ItemDrop.ItemData w, StatSet s, float total, float critChance, float critMult, Attack attack = null)
        {
            // Expected damage per hit. For example, a total of 100 with chance 0.2 and multiplier
            // 2 gives 100 × 1.2 = 120 when the other factors are 1.
            if (w == null || s == null) return 0f;
            // Skills with no attribute factor in Total are weighed at 0.4 here instead.
            float skill = StatText.HasAttribute(w.m_shared.m_skillType) ? 1f : 0.4f;
            // The attack's own damage multiplier, floored at 0.01. Without an attack it is 1.
            float multiplier = Mathf.Max(0.01f, (Of(w, attack))?.m_damageMultiplier ?? 1f);
            // Expected crit factor: 1 + chance × (multiplier − 1), with the multiplier floored at
            // 1 so crits never lower the average.
            float crits = 1f + Mathf.Clamp01(critChance) * (Mathf.Max(1f, critMult) - 1f);
            return total * skill * multiplier * crits;
        }

        // ---- the rest --------------------------------------------------------------------------------

        /// <summary>Stamina for one attack with the cost modifiers applied, floored at a 85% discount.</summary>
        public static float Stamina(ItemDrop.ItemData w, StatSet s, Attack attack = null)
        {
            // An attack with no stamina cost, or missing stats, reports zero.
            var a = Of(w, attack);
            if (a == null || a.m_attackStamina <= 0f || s == null) return 0f;
            bool alt = IsAlt(w, attack);
            bool ranged = ProjectileMods.IsProjectileAttack(a);
            var profile = WeaponAffixes.For(w, ranged);
            // Pickaxes read their own stamina key and axes read the chop cost key. Other kinds add
            // nothing here.
            float axeCost = profile.Kind == WeaponKind.Pickaxes ? s.Get(Stat.PickaxeStaminaPct)
                          : profile.Kind == WeaponKind.Axes ? s.Get(Stat.CostPct, Subjects.Of(Subject.Chop).Slotted()) : 0f;
            float cost = CombatCategories.BareCost(s) + CombatCategories.StaminaBonus(profile.Combat, s) + WeaponAffixes.CostBonus(profile, s) + axeCost;
            // Spell profiles skip the attack-slotted cost key.
            float own = profile.Combat == CombatCategory.Spell ? 0f : s.Get(Stat.CostPct, Subjects.Of(Subject.Attack).Slotted());
            // The total change is floored at -0.85, so a cost never drops below 15% of base. For
            // example, 20 stamina with -1.2 gives 3.
            if (!alt) return Mathf.Max(0f, a.m_attackStamina * (1f + Mathf.Max(-0.85f, own + cost)));
            // An alt swing also pays the cost keys of its own context.
            var ctx = AltContext(profile, a, ranged);
            // The alternate's context cost keys, leaving out the listed subject keys, are summed
            // under the same -0.85 floor.
            float outside = s.Get(Stat.CostPct, HitContext.Except(ctx, Subjects.Of(Subject.Attack), Subjects.Of(Subject.Melee), Subjects.Of(Subject.Ranged), Subjects.Of(Subject.Cast, Subject.Spell), Subjects.WeaponOnly(profile), Subjects.Of(Subject.Mine), Subjects.Of(Subject.Chop), Subjects.Of(Subject.Reap), Subjects.Of(Subject.AltAttack), Subjects.Of(Subject.Fists)));
            float c = a.m_attackStamina * (1f + Mathf.Max(-0.85f, own + cost + outside));
            // The alt attack's own cost acts as a second factor on top of the additive sum; the
            // pickaxe/chop part is taken out of the base passed in, so it is not counted again.
            float more = s.Get(Stat.CostPct, Subjects.Of(Subject.AltAttack).Slotted());
            if (more != 0f) c *= SecondaryAttacks.CostFactor(own + cost - axeCost, more);
            return Mathf.Max(0f, c);
        }

        /// <summary>The stamina drain while drawing, with the Draw cost modifiers applied.</summary>
        public static float DrawStamina(ItemDrop.ItemData w, StatSet s)
        {
            var a = w?.m_shared?.m_attack;
            // With missing stats, the raw drain is returned unmodified.
            if (a == null || a.m_drawStaminaDrain <= 0f || s == null) return a?.m_drawStaminaDrain ?? 0f;
            var profile = WeaponAffixes.For(w, true);
            // Draw cost keys plus the category and class cost bonuses, floored at -0.85 like the
            // attack cost.
            float change = s.Get(Stat.CostPct, Subjects.Of(Subject.Draw))
                + CombatCategories.StaminaBonus(profile.Combat, s) + WeaponAffixes.CostBonus(profile, s);
            return Mathf.Max(0f, a.m_drawStaminaDrain * (1f + Mathf.Max(-0.85f, change)));
        }

        public static float Eitr(ItemDrop.ItemData w, StatSet s, Attack attack = null)
        {
            var a = Of(w, attack);
            // Missing stats return the raw eitr cost. A non-positive base is returned as it is.
            if (a == null || a.m_attackEitr <= 0f || s == null) return a?.m_attackEitr ?? 0f;
            var profile = WeaponAffixes.For(w, true);
            // The profile decides the factor, and spell profiles are flagged to EitrFactor.
            return Mathf.Max(0f, a.m_attackEitr * CombatCategories.EitrFactor(s, profile, profile.Combat == CombatCategory.Spell));
        }

        public static float Knockback(ItemDrop.ItemData w, StatSet s)
        {
            float raw = w?.m_shared?.m_attackForce ?? 0f;
            // Knockback is the weapon's attack force times one plus the increase, floored at zero.
            return s == null ? raw : Mathf.Max(0f, raw * (1f + s.Get(Stat.KnockbackPct)));
        }

        /// <summary>
        /// A shield's block power under the stats: its local increases, the flat addition and the
        /// block skill's share.
        /// </summary>
        public static float ShieldBlock(StatSet s, ItemDrop.ItemData w, float basePower)
        {
            // Missing stats or item return the base power unchanged.
            if (s == null || w == null) return basePower;
            float accelerator = ShieldOps.LocalPct(s, Stat.BlockPowerPct, w) + Loot.GearEvaluator.Local(w, Stat.BlockPowerPct);
            float skill = ShieldOps.IsShield(w) ? ShieldOps.BlockPct(s, w) : s.Get(Stat.BlockPowerPct);
            // Local increases multiply the base, the flat bonus is added, then the skill share
            // multiplies the result. For example, base 50, local 0.2, flat 10 and skill 0.1 give
            // (60 + 10) × 1.1 = 77.
            return Mathf.Max(0f, basePower * (1f + accelerator) + s.Flat(Stat.BlockPowerPct)) * (1f + skill);
        }

        /// <summary>The shield the other hand holds while this one blocks.</summary>
        public static ItemDrop.ItemData PairedShield(ItemDrop.ItemData blocker, StatSet s)
        {
            var player = Player.m_localPlayer;
            // A pair needs the dual-shield stat above zero and a shield as the blocker.
            if (player == null || s == null || blocker == null || s.Get(Stat.DualShield) <= 0f || !ShieldOps.IsShield(blocker)) return null;
            // The partner is whichever hand item is not the blocker. A blocker held in neither
            // hand has no partner.
            var other = ReferenceEquals(blocker, player.m_leftItem) ? player.m_rightItem : ReferenceEquals(blocker, player.m_rightItem) ? player.m_leftItem : null;
            return ShieldOps.IsShield(other) && !ReferenceEquals(other, blocker) ? other : null;
        }

        /// <summary>
        /// What the pairing adds on top of the blocker's own power. Zero when nothing is paired.
        /// </summary>
        public static float PairBlock(ItemDrop.ItemData blocker, StatSet s, float skillFactor)
        {
            var partner = PairedShield(blocker, s);
            if (partner == null) return 0f;
            float paired = partner.GetBaseBlockPower(partner.m_quality);
            float power = ShieldOps.LocalPct(s, Stat.BlockPowerPct, partner) + Loot.GearEvaluator.Local(partner, Stat.BlockPowerPct);
            // The partner's base power plus half of it times skillFactor, times its local
            // increases and its block share. HeldBlock passes zero, so only the base is scaled.
            return Mathf.Max(0f, (paired + paired * skillFactor * 0.5f) * (1f + power)) * (1f + ShieldOps.BlockPct(s, partner));
        }

        /// <summary>
        /// The blocker's own power plus what its paired shield adds.
        /// </summary>
        public static float HeldBlock(ItemDrop.ItemData w, int quality, StatSet s) => Block(w, quality, s) + PairBlock(w, s, 0f);

        /// <summary>
        /// The block power at <paramref name="quality"/>, under the stats when given, otherwise with the
        /// item's own local increase only.
        /// </summary>
        public static float Block(ItemDrop.ItemData w, int quality, StatSet s)
        {
            // A missing item gives zero base power.
            float v = w?.GetBaseBlockPower(quality) ?? 0f;
            if (s != null) return ShieldBlock(s, w, v);
            // Without stats, only the item's own local increase applies, e.g. base 40 with 0.25
            // gives 50.
            return v * (1f + Loot.GearEvaluator.Local(w, Stat.BlockPowerPct));
        }

        public static float Parry(ItemDrop.ItemData w, StatSet s)
        {
            float raw = w?.m_shared?.m_timedBlockBonus ?? 0f;
            // Parry bonuses are added to the timed-block bonus, not multiplied, and the sum is
            // floored at zero.
            return s == null ? raw : Mathf.Max(0f, raw + s.Get(Stat.ParryBonusPct) + BossSigilPowers.ParryGift(s) + ShieldOps.LocalPct(s, Stat.ParryBonusPct, w));
        }

        public static float Backstab(ItemDrop.ItemData w, StatSet s)
        {
            float raw = w?.m_shared?.m_backstabBonus ?? 0f;
            // The backstab bonus is scaled multiplicatively and floored at zero.
            return s == null ? raw : Mathf.Max(0f, raw * (1f + s.Get(Stat.BackstabPct)));
        }

        /// <summary>
        /// The seconds between attacks: the attack's clip interval, divided by the swing and skill paces,
        /// plus draw and reload time for ranged weapons. <paramref name="approx"/> is set when no clip was
        /// found and a per-skill guess was used.
        /// </summary>
        public static float Swing(ItemDrop.ItemData w, StatSet s, out bool approx, Attack attack = null)
        {
            // Cleared first, so only the fallback branch below marks the result.
            approx = false;
            // A missing weapon reads as one attack per second.
            if (w == null) return 1f;
            bool alt = IsAlt(w, attack);
            var a = Of(w, attack);
            // A non-positive interval means no clip was found for this attack.
            float interval = SwingClips.Interval(a);
            if (interval <= 0f)
            {
                // No clip for this attack; a per-skill guess, so it is marked.
                interval = Fallback(w.m_shared.m_skillType);
                approx = true;
            }
            var player = Player.m_localPlayer;
            var skills = player != null ? player.GetSkills() : null;
            // Skill level as a 0..1 fraction, used only for the draw and reload times below.
            float f = Mathf.Clamp01((skills != null ? skills.GetSkillLevel(w.m_shared.m_skillType) : 0f) / 100f);
            if (s != null)
            {
                bool ranged = ProjectileMods.IsProjectileAttack(a);
                bool unarmed = player != null && player.m_unarmedWeapon != null && ReferenceEquals(w, player.m_unarmedWeapon.m_itemData);
                var profile = WeaponAffixes.For(w, ranged, unarmed, player);
                // The pace from the stats divides the interval and is floored at 0.05, so a very
                // low or negative pace cannot blow up or flip the result.
                float pace = Effects.SwingFactor(player, s, w, profile, profile.Combat, alt, ranged, a != null && Slams.IsSlam(a), a != null && a.m_harvest);
                interval /= Mathf.Max(0.05f, pace);
            }
            // The skill pace applies even without stats, under the same 0.05 floor.
            interval /= Mathf.Max(0.05f, Effects.SkillPace(player, a));
            // Bows with a minimum draw duration add their draw time on top of the swing.
            if (a != null && a.m_bowDraw && a.m_drawDurationMin > 0f) interval += ProjectileMods.DrawTime(w, s, f);
            if (a != null && a.m_requiresReload)
            {
                // Reload time scales with the same skill fraction as the draw time.
                float reload = ProjectileMods.ReloadTime(w, s, f);
                if (CrossbowMagazine.Is(w))
                {
                    // A magazine spreads one reload over every shot it holds.
                    float shots = Mathf.Max(1f, CrossbowMagazine.Capacity(w, s, false, out float capacity) + (capacity - Mathf.Floor(capacity)));
                    // For example, 3.5 shots with a reload of 2, a swing of 0.8 and 0.5 between
                    // shots give (2 + 0.5 + 2.5 × 0.5) / 3.5 ≈ 1.07 seconds.
                    float between = CrossbowMagazine.Interval(w, s);
                    // The first shot uses the shorter of the swing and the magazine interval. The
                    // remaining shots each cost the magazine interval, and the total is averaged
                    // over the shots.
                    interval = (reload + Mathf.Min(interval, between) + (shots - 1f) * between) / shots;
                }
                else interval += reload;
            }
            // The result is floored at 0.05 seconds, which caps attacks per second at 20.
            return Mathf.Max(0.05f, interval);
        }

        /// <summary>
        /// Per-skill fallback interval for an attack we do not have a clip for.
        /// </summary>
        static float Fallback(Skills.SkillType t)
        {
            // Seconds between attacks by skill. Skills not listed fall back to 1.
            switch (t)
            {
                case Skills.SkillType.Knives: return 0.7f;
                case Skills.SkillType.Swords: case Skills.SkillType.Unarmed: return 0.85f;
                case Skills.SkillType.Spears: return 0.95f;
                case Skills.SkillType.Axes: return 1f;
                case Skills.SkillType.Polearms: return 1.15f;
                case Skills.SkillType.Clubs: case Skills.SkillType.Pickaxes: return 1.1f;
                case Skills.SkillType.Bows: return 0.6f;
                case Skills.SkillType.Crossbows: return 0.8f;
            }
            return 1f;
        }

        /// <summary>
        /// Delegates to SwingClips.Forget, which owns the clip intervals that Swing reads through
        /// SwingClips.Interval.
        /// </summary>
        public static void Forget() { SwingClips.Forget(); }
    }
}
