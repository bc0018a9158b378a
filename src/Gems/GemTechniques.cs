/*
 * Collects the local player's working skill buttons and turns them into stats, attack owners and
 * technique actions. Most queries go through Working(), which keeps the board's working Technique,
 * Gift and hand-pressed spell nodes that are not displaced. Buttons() adds the hand spells to
 * those. AddStats folds grants, curse rows, support rows and own rows into a StatSet.
 * NodeOfAttack, NodeOfRow and WeaponDamage map an attack or a stat row back to the node that
 * drives it. Two Harmony patches hand an attack start to a Technique press and run Technique holds
 * on every physics step while the player blocks with the skill key held.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree.Gems
{
    /// <summary>
    /// The skill buttons: the working Techniques, Gifts and spells pressed by hand, the stats they grant, and the patches
    /// that run a button's press when an attack starts and its hold while the player blocks.
    /// </summary>
    public static class GemTechniques
    {
        /// <summary>Times a Technique press was taken instead of the attack.</summary>
        public static int Presses;

        /// <summary>Forces the hold without a held key or block, for checks.</summary>
        public static bool TestHold;

        /// <summary>Times a Technique hold ran.</summary>
        public static int Holds;

        /// <summary>The working nodes of skill buttons that are not displaced.</summary>
        private static IEnumerable<Node> Working()
        {
            // With no local player the sequence is empty, so every query built on it answers none,
            // false or 1.
            if (Player.m_localPlayer == null)
            {
                yield break;
            }
            foreach (var n in GemPlayer.Scheme.Nodes.Values)
            {
                if (!n.Works)
                {
                    continue;
                }
                // Besides Techniques and Gifts, only spells that pass ByHand count here, so a
                // spell triggered by another skill is never a button.
                if (n.Def.Role != Role.Technique && n.Def.Role != Role.Gift && !GemTechniques.ByHand(n))
                {
                    continue;
                }
                if (SkillButtons.Displaced(n))
                {
                    continue;
                }
                yield return n;
            }
        }

        /// <summary>A working spell that replaces a slot and is not triggered by another skill: it is pressed by hand.</summary>
        public static bool ByHand(Node n)
        {
            // All five conditions must hold: a null node, a non-spell, a spell with no slot to
            // replace, or one cast by GemCast's trigger all give false.
            return n != null && n.Works && n.Def.IsSpell && n.Def.Replaces != ActionSlot.None && !GemCast.Triggered(n);
        }

        /// <summary>The skill buttons themselves: the working nodes, then the spells held in hand that are pressed by hand.</summary>
        public static IEnumerable<Node> Buttons()
        {
            // The board's working nodes come first, so callers that stop at the first match prefer
            // a board node over a hand spell with the same id.
            foreach (var n in Working())
            {
                yield return n;
            }
            var s = GemPlayer.Scheme;
            if (s == null)
            {
                yield break;
            }
            var sp = Player.m_localPlayer;
            if (sp == null)
            {
                yield break;
            }
            foreach (var n in s.Hands)
            {
                // Hand spells that carry rows (ByRows) are left out, as are those that
                // SkillButtons reports displaced.
                if (GemTechniques.ByHand(n) && !n.Def.ByRows && !SkillButtons.Displaced(n))
                {
                    yield return n;
                }
            }
        }

        /// <summary>Whether a gem with this id is working.</summary>
        public static bool On(string id)
        {
            // Scans in the board's node order and answers on the first working node with a
            // matching id.
            foreach (var n in Working())
            {
                if (n.Def.Id == id)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The working node of one gem, when it plays.</summary>
        public static Node WorkingNode(string id)
        {
            foreach (var n in Working())
            {
                if (n.Def.Id == id)
                {
                    return n;
                }
            }
            return null;
        }

        /// <summary>Adds the working gems' grants, their curse and support rows, and the gems' own rows to the player's stats.</summary>
        public static void AddStats(StatSet target, Player p)
        {
            // Stats are only added for the local player; for any other player, or a null target,
            // nothing is written.
            if (target == null || !p || p != Player.m_localPlayer)
            {
                return;
            }
            foreach (var n in Working())
            {
                // A spell without rows gives no grants or support rows; a spell with rows does.
                if (n.Def.IsSpell && !n.Def.ByRows)
                {
                    continue;
                }
                target.AddAll(n.Def.Grants);
                if (n.Def.CurseHost)
                {
                    var c = GemTechniques.CurseOf(n);
                    // No curse, or a curse weapon missing from StaffCurse.Kinds, gives
                    // Subject.Damage, which the code treats as no kind, and then no Hex row is
                    // added.
                    var kind = c == null ? Subject.Damage
                        : StaffCurse.Kinds.FirstOrDefault(k => k.id == c.Def.Id).kind;
                    if (kind != Subject.Damage)
                    {
                        // the curse belongs to the host: on the cast and on the weapon it is cast with
                        target.AddAll(new[] { new Mod(Stat.Hex, 1f, false) { Overs = new[] { kind } } });
                    }
                }
                // A chipless gem has nothing to scope support rows over, so it skips them.
                if (n.Def.Chips.Length == 0)
                {
                    continue;
                }
                // Support rows are only built when the node has supports or is above rank 1; at
                // rank 1 LevelRows gives nothing anyway.
                if (n.Supports.Count > 0 || n.Rank > 1)
                {
                    target.AddAll(GemScope.Own(n, GemTechniques.SupportRows(n)));
                }
            }
            // own rows: every working gem that has own rows and chips, spells only when they are pressed by hand with rows
            foreach (var n in GemPlayer.Scheme.Nodes.Values)
            {
                // A spell gives own rows only when it both carries rows and is pressed by hand.
                if (!n.Works || n.Def.IsSpell && !(n.Def.ByRows && GemTechniques.ByHand(n))) { continue; }
                if (n.Def.Own.Length > 0 && n.Def.Chips.Length > 0)
                {
                    target.AddAll(GemScope.Own(n, OwnRows(n.Def)));
                }
            }
        }

        /// <summary>A gem's own rows scoped to its own chips, narrowed by each row's own scope where it has one.</summary>
        public static List<Mod> OwnRows(GemDef d)
        {
            var rows = new List<Mod>();
            // The gem's own chips are computed once and shared by every row that has no scope.
            var own = GemTechniques.OwnChips(d);
            foreach (var r in d.Own)
            {
                var m = r;
                // a row with no scope of its own works on the gem's own chips
                m.Overs = r.Overs == null || r.Overs.Length == 0 ? own : GemTechniques.Narrow(own, r.Overs);
                rows.Add(m);
            }
            return rows;
        }

        /// <summary>The chips with those of the scope's groups replaced by the scope itself, each once.</summary>
        private static Subject[] Narrow(Subject[] chips, Subject[] overs)
        {
            // Collects the groups the scope covers; any chip in one of those groups is dropped in
            // favour of the scope's own subjects.
            var groups = new HashSet<SubjectGroup>(overs.Select(SubjectGroups.Of));
            // Example: chips {A in G1, B in G2} with overs {C in G1} give {B, C}; Distinct removes
            // a subject that appears in both lists.
            return chips.Where(c => !groups.Contains(SubjectGroups.Of(c))).Concat(overs).Distinct().ToArray();
        }

        /// <summary>
        /// Subjects that stand for an action slot; a gem naming one is scoped to that slot rather
        /// than to every root-group chip.
        /// </summary>
        private static readonly Subject[] slotChips = { Subject.BlockAlt, Subject.PrimaryAttack };

        /// <summary>A gem's own chips: all of them, or, when one is a slot chip, that slot and the chips outside the root group.</summary>
        internal static Subject[] OwnChips(GemDef d)
        {
            // Only the first slot chip counts; when there is none, the check against
            // Subject.Damage treats that as no slot chip and all chips are kept.
            var slot = d.Chips.FirstOrDefault(c => GemTechniques.slotChips.Contains(c));
            if (slot == Subject.Damage) { return d.Chips; }
            // Keeps the chosen slot chip and every chip outside the root group, so another slot
            // chip or a root chip is dropped.
            return d.Chips.Where(c => c == slot || SubjectGroups.Of(c) != SubjectGroup.Root).ToArray();
        }

        /// <summary>The weapon damage factor of the provider's gem, or of the working button whose grants hold the provider's
        /// driver row for this weapon; 1 when none.</summary>
        public static float WeaponDamage(AltAttacks.Provider p, ItemDrop.ItemData it)
        {
            // The result is never negative: both gem factors are clamped at 0, and every case
            // without a match gives 1.
            if (p == null) { return 1f; }
            if (p.GemId != null)
            {
                var gem = GemCatalog.Find(p.GemId);
                // A provider tied to a gem answers from that gem alone, even when the gem is not
                // working; an unknown id gives 1.
                return gem == null ? 1f : UnityEngine.Mathf.Max(0f, gem.WeaponDamage);
            }
            if (p.Driver == null || it?.m_shared == null) { return 1f; }
            // The weapon's skill chips decide whether a scoped driver grant applies to this item.
            var controlled = GemWeapons.SkillChips(it);
            foreach (var n in Working())
            {
                foreach (var g in n.Def.Grants)
                {
                    if (g.Key != p.Driver.Value) { continue; }
                    // An unscoped grant always fits; a scoped one fits when any of its subjects
                    // fits the weapon's chips. The first matching node in Working() order wins.
                    if (g.Overs == null || g.Overs.Any(controlled.Fits))
                    {
                        return UnityEngine.Mathf.Max(0f, n.Def.WeaponDamage);
                    }
                }
            }
            return 1f;
        }

        /// <summary>The working node an attack belongs to: the provider's imported skill, gem, spell or driver row, or else a
        /// Technique that replaces the attack's slot for the weapon's kind.</summary>
        public static Node NodeOfAttack(Attack a, AltAttacks.Provider p, ItemDrop.ItemData it)
        {
            // A provider decides the owner on its own; the weapon-kind search below only runs when
            // there is no provider.
            if (p != null)
            {
                var skill = GemCatalog.Find(p.GemId)?.ImportedSkill;
                // An imported skill resolves its own node, using the given item or else the
                // attack's weapon.
                if (skill != null) { return skill.WorkingNode(it ?? a?.m_weapon); }
                if (p.GemId != null)
                {
                    foreach (var n in Buttons())
                    {
                        if (n.Def.Id == p.GemId) { return n; }
                    }
                    // A gem provider whose gem is not among the buttons owns no node; the search
                    // does not fall through to driver rows.
                    return null;
                }
                // a spell cast from the weapon names its own button
                if (p.Spell) { return StaffSpells.NodeOfAttack(a, it); }
                if (p.Driver == null) { return null; }
                return GemTechniques.NodeOfRow(p.Driver.Value, it);
            }
            if (a == null || it?.m_shared == null) { return null; }
            // A secondary attack looks for a Technique on the alternative attack slot; otherwise
            // it looks on the primary attack slot.
            var function = SecondaryAttacks.Secondary(a) ? ActionSlot.AltAttack : ActionSlot.Attack;
            var attackKinds = Subjects.OfKind(WeaponAffixes.For(it).Kind);
            foreach (var n in Working())
            {
                if (n.Def.Role != Role.Technique || n.Def.Replaces != function) { continue; }
                foreach (var g in n.Def.Grants)
                {
                    // A grant scoped to the weapon's kind subject claims the attack; unscoped
                    // grants do not count here.
                    if (g.Overs != null && g.Overs.Contains(attackKinds))
                    {
                        return n;
                    }
                }
            }
            // a charged attack belongs to a grant-less Technique that holds the weapon's kind and the charged attack chip
            if (ChargedAttacks.Ready || ChargedAttacks.Current != null)
            {
                foreach (var n in Working())
                {
                    if (n.Def.Role != Role.Technique || n.Def.Replaces != function) { continue; }
                    if (n.Def.Grants.Length == 0 && n.Def.Chips.Contains(attackKinds)
                        && n.Def.Chips.Contains(Subject.ChargedAttack))
                    {
                        return n;
                    }
                }
            }
            return null;
        }

        /// <summary>The working button that governs a row on the given weapon: it is granted by the row, or holds the row
        /// unscoped or scoped to the weapon's kind; among several the highest rank wins.</summary>
        public static Node NodeOfRow(Stat row, ItemDrop.ItemData it = null)
        {
            // Without an item the kind is Subject.Damage, which the check below treats as no
            // weapon, so any grant of the row counts.
            var kind = it?.m_shared == null
                ? Subject.Damage
                : Subjects.OfKind(WeaponAffixes.For(it).Kind);
            Node best = null;
            foreach (var n in Working())
            {
                // A node whose definition names this row as GrantedBy counts even when none of its
                // grants carry the row.
                bool grants = n.Def.GrantedBy == row;
                foreach (var g in n.Def.Grants)
                {
                    if (g.Key != row) { continue; }
                    if (kind == Subject.Damage || g.Overs == null || g.Overs.Contains(kind))
                    {
                        grants = true;
                        break;
                    }
                }
                if (!grants) { continue; }
                // Only a strictly higher rank replaces the current best, so on equal ranks the
                // first node in Working() order is kept.
                if (best == null || n.Rank > best.Rank) { best = n; }
            }
            return best;
        }

        /// <summary>A node's support mods and level rows as stat rows over its chips; rows with a scope of their own add it
        /// to the chips. Energy gain and energy keep rows are left out.</summary>
        public static List<Mod> SupportRows(Node n)
        {
            var rows = new List<Mod>();
            var m = n.Mods;
            var chips = n.Def.Chips;
            // Adds a row's own scope to the node's chips without duplicates; a row with no scope
            // just takes the chips.
            Subject[] Over(Subject[] own) => own != null && own.Length > 0 ? chips.Concat(own).Distinct().ToArray() : chips;
            // Increased values count from 0 and more multipliers from 1, so a neutral field adds
            // no row. Example: DamageMore 1.3 gives a More DamagePct row of 0.3.
            if (m.AreaInc != 0) { rows.Add(new Mod(Stat.AreaPct, m.AreaInc) { Form = Form.Inc, Overs = chips }); }
            if (m.DamageMore != 1) { rows.Add(new Mod(Stat.DamagePct, m.DamageMore - 1) { Form = Form.More, Overs = chips }); }
            // Level rows are merged into the support rows, so callers get the rank bonus through
            // this list as well.
            foreach (var r in GemTechniques.LevelRows(n.Def, n.Rank))
            {
                var l = r;
                l.Overs = Over(r.Overs);
                rows.Add(l);
            }
            if (m.KnockbackInc != 0) { rows.Add(new Mod(Stat.KnockbackPct, m.KnockbackInc) { Form = Form.Inc, Overs = chips }); }
            if (m.BuildupMore != 1) { rows.Add(new Mod(Stat.AilmentBuildPct, m.BuildupMore - 1) { Form = Form.More, Overs = chips }); }
            // The shock multiplier is written as an ailment buildup row scoped to the chips plus
            // Shock.
            if (m.ShockMore != 1)
            {
                rows.Add(new Mod(Stat.AilmentBuildPct, m.ShockMore - 1)
                {
                    Form = Form.More,
                    Overs = Over(new[] { Subject.Shock })
                });
            }
            if (m.DurationInc != 0) { rows.Add(new Mod(Stat.EffectDurationPct, m.DurationInc) { Form = Form.Inc, Overs = chips }); }
            if (m.MinionLifeInc != 0) { rows.Add(new Mod(Stat.MaxHealthPct, m.MinionLifeInc) { Form = Form.Inc, Overs = chips }); }
            if (m.MinionDamageMore != 1) { rows.Add(new Mod(Stat.DamagePct, m.MinionDamageMore - 1) { Form = Form.More, Overs = chips }); }
            foreach (var r in m.Rows)
            {
                // Energy gain and energy keep rows are always dropped here; all other support rows
                // are scoped with Over.
                if (r.Key != Stat.EnergyGainPct && r.Key != Stat.EnergyKeepChance)
                {
                    var o = r;
                    o.Overs = Over(r.Overs);
                    rows.Add(o);
                }
            }
            return rows;
        }

        /// <summary>A ranked gem's level bonus as rows: a more-damage row for damage gems and its level rows scaled by the
        /// rank factor. None at rank 1, for rankless or chipless gems, or for spells without rows.</summary>
        public static List<Mod> LevelRows(GemDef d, int rank)
        {
            var rows = new List<Mod>();
            // An empty list comes back for a null definition, a rankless or chipless gem, or any
            // rank of 1 or below.
            if (d == null || d.Rankless || rank <= 1 || d.Chips.Length == 0) { return rows; }
            if (d.IsSpell && !d.ByRows) { return rows; }
            // The factor is the rank multiplier minus one. If GemCatalog.Rank gave 1.2 at this
            // rank, the factor would be 0.2: a 0.2 More damage row, and every level row value
            // multiplied by 0.2.
            var factor = GemCatalog.Rank(d, 1f, rank) - 1f;
            if ((d.Tags & Tag.Damage) != 0) { rows.Add(new Mod(Stat.DamagePct, factor) { Form = Form.More, Overs = d.Chips }); }
            foreach (var r in d.LevelRows)
            {
                var m = r;
                m.Value *= factor;
                rows.Add(m);
            }
            return rows;
        }

        /// <summary>
        /// True when any support field differs from its neutral value (0 for increased, 1 for more)
        /// or extra rows exist. These are the same tests SupportRows uses to decide which rows to
        /// write.
        /// </summary>
        public static bool WritesRows(SupportMods m)
        {
            return m != null && (m.Rows.Count > 0 || m.AreaInc != 0 || m.DamageMore != 1
                || m.KnockbackInc != 0 || m.BuildupMore != 1 || m.ShockMore != 1 || m.DurationInc != 0
                || m.MinionLifeInc != 0 || m.MinionDamageMore != 1);
        }

        /// <summary>The curse hosted on this gem — the first working one by cell id; null when none</summary>
        public static Node CurseOf(Node host)
        {
            if (host == null) { return null; }
            // Curses that do not work are skipped, and ordinal ordering by cell id makes the
            // choice the same on every call.
            return host.Curses.Where(c => c.Works).OrderBy(c => c.Cell.Id, System.StringComparer.Ordinal).FirstOrDefault();
        }

        /// <summary>The working node that hosts a curse; null when none</summary>
        public static Node StaffCurseHost()
        {
            foreach (var n in Working())
            {
                // Returns the first host in Working() order even when it holds no working curse.
                if (n.Def.CurseHost) { return n; }
            }
            return null;
        }

        /// <summary>The working curse of the first curse host that has one; null when none</summary>
        public static Node StaffCurseNode()
        {
            foreach (var n in Working())
            {
                // Hosts without a working curse are passed over, so a later host's curse can be
                // returned.
                if (n.Def.CurseHost)
                {
                    var c = GemTechniques.CurseOf(n);
                    if (c != null) { return c; }
                }
            }
            return null;
        }

        /// <summary>Attack starts: a button's Technique that replaces the pressed slot takes the press instead of the attack</summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        static class Press
        {
            /// <summary>
            /// Very high priority runs this prefix before other prefixes on StartAttack.
            /// </summary>
            [HarmonyPriority(Priority.VeryHigh)]
            static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
            {
                if (!(__instance is Player p)) { return true; }
                // Other players, and a press made while an attack is already running, go to the
                // normal attack.
                if (p != Player.m_localPlayer || p.InAttack()) { return true; }
                var function = GemTechniques.SlotOf(p, secondaryAttack);
                foreach (var n in Buttons())
                {
                    var d = n.Def;
                    // Only buttons with a press handler on the same slot are tried, in Buttons()
                    // order.
                    if (d.TechPress == null || d.Replaces != function) { continue; }
                    // A block-alternative press works on the current blocker; every other slot
                    // works on the current weapon.
                    var its = function == ActionSlot.BlockAlt ? p.GetCurrentBlocker() : p.GetCurrentWeapon();
                    bool taken = false;
                    // The scope from Enter is handed back to Leave in finally, so it is closed
                    // even on continue or an exception.
                    int scope = GemScope.Enter(n);
                    try
                    {
                        // A button whose technique does not apply is still tried when its id is
                        // listed on the current weapon.
                        if (d.TechApplies != null && !d.TechApplies(p, its) && !GemWeapons.Listed(p.GetCurrentWeapon(), d.Id)) { continue; }
                        taken = d.TechPress(n, p, its);
                    }
                    catch (System.Exception e) { Guard.Report("technique " + d.Id, e); }
                    finally { GemScope.Leave(scope); }
                    // The first button that takes the press ends the search. Returning false skips
                    // StartAttack, and setting the result to true tells the caller the attack
                    // started.
                    if (taken)
                    {
                        Presses++;
                        __result = true;
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>Holds: a button's Technique hold runs each frame while the player blocks with the skill key held</summary>
        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        static class Hold
        {
            /// <summary>
            /// As a postfix on FixedUpdate, this runs once per physics step for each player after
            /// the game's own update.
            /// </summary>
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || __instance.IsDead()) { return; }
                // TestHold stands in for both the block and the held key, so a hold can run
                // without input.
                bool held = GemTechniques.TestHold || __instance.IsBlocking();
                bool key = GemTechniques.TestHold || SkillButtons.RunHeld(__instance);
                if (!held || !key || __instance.InAttack()) { return; }
                foreach (var n in Buttons())
                {
                    var d = n.Def;
                    // Only buttons that replace the block-sprint slot and have a hold handler run,
                    // and every such button runs each step rather than only the first.
                    if (d.TechHold == null || d.Replaces != ActionSlot.BlockSprint) { continue; }
                    // Holds always work on the blocker, even when the weapon listing decides
                    // whether they apply.
                    var its = __instance.GetCurrentBlocker();
                    int scope = GemScope.Enter(n);
                    try
                    {
                        if (d.TechApplies != null && !d.TechApplies(__instance, its) && !GemWeapons.Listed(__instance.GetCurrentWeapon(), d.Id)) { continue; }
                        d.TechHold(n, __instance, its);
                        Holds++;
                    }
                    catch (System.Exception e) { Guard.Report("technique " + d.Id, e); }
                    finally { GemScope.Leave(scope); }
                }
            }
        }

        /// <summary>which slot the press came on: the primary attack, the secondary key a button pressed, or else the
        /// alternative attack, or the block alternative while blocking</summary>
        private static ActionSlot SlotOf(Player p, bool secondary)
        {
            // A primary press always maps to the attack slot; SkillButtons.PressedSecondary wins
            // over the blocking check.
            if (!secondary) { return ActionSlot.Attack; }
            var held = SkillButtons.PressedSecondary;
            if (held != ActionSlot.None) { return held; }
            return p.IsBlocking() ? ActionSlot.BlockAlt : ActionSlot.AltAttack;
        }

        /// <summary>every subject a gem names — its own chips, its grants' scopes, its on-kinds and its cast kinds</summary>
        public static IEnumerable<Subject> KindChips(GemDef d)
        {
            // Subjects are yielded in source order and may repeat; a null definition yields none.
            if (d == null) { yield break; }
            foreach (var c in d.Chips) { yield return c; }
            foreach (var g in d.Grants)
            {
                if (g.Overs != null) { foreach (var c in g.Overs) { yield return c; } }
            }
            foreach (var c in d.OnKinds) { yield return c; }
            foreach (var c in d.CastWith) { yield return c; }
        }
    }
}
