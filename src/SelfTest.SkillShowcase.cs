/*
 * Builds a showcase list from the gem catalog and the staff spells, then plays it in a coroutine,
 * one entry at a time, from a chosen starting index. ShowList decides which gems appear and what
 * each entry needs: gear, dummy distance, whether to hold, block or use the secondary attack, and
 * extra stat rows or side gems. ShowBoard turns an entry into a board. SkillShowcase applies that
 * board, equips the gear, spawns three dummies and attacks for five seconds per entry. The fields
 * showRun and showStop are shared: a second ShowRun call sets showStop, the coroutine's loops
 * check it, and the coroutine resets both when it ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PassiveTree.Gems;
using PassiveTree.Ravens;
using PassiveTree.RangedGroup;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // The showcase list: every technique and cast skill with the gear it is shown with, the
        // staff spells cast through their word, the loose cast spells with their caster, and the
        // murder aura on an iron sword.
        static List<ShowItem> ShowList()
        {
            var all = new List<ShowItem>();
            foreach (var d in GemCatalog.All)
            {
                // Because && binds tighter than ||, a gem is skipped when it is neither a
                // technique nor a cast spell bound to a slot other than left click. It is also
                // skipped when it takes the hotbar key but has no entry in RangedSkills.keyPress.
                if (d == null || d.Hidden || (d.Role != Role.Technique
                    && !(d.IsCastSpell && d.Replaces != ActionSlot.Attack)
                    || d.Replaces == ActionSlot.HotbarKey && !RangedSkills.keyPress.ContainsKey(d.Id)))
                    continue;
                // RavenGems.ShowGear is asked first and GearFor is the fallback; a gem with no
                // gear from either never appears.
                var gear = RavenGems.ShowGear(d) ?? GearFor(d);
                if (gear == null)
                    continue;
                // When the first item is one of these ranged weapons, the dummies stand at 8 m.
                // The war banner technique is excluded, so it always gets a melee distance.
                var shot = gear != null && (gear[0] == "BowFineWood" || gear[0] == "StaffFireball"
                    || gear[0] == "CrossbowArbalest" || gear[0] == AuditBomb
                    || gear[0] == "PT_SceptrePious")
                    && d.Id != "tech-war-banner";
                // BlockAlt counts as both Alt and Block, so such an entry guards for a frame and
                // then uses the secondary attack. The same secondary-attack flag is passed to
                // MeleeRange.
                all.Add(new ShowItem
                {
                    Def = d, Gear = gear, Alt = d.Replaces == ActionSlot.AltAttack
                        || d.Replaces == ActionSlot.BlockAlt,
                    Block = d.Replaces == ActionSlot.BlockAlt || d.Replaces == ActionSlot.BlockSprint
                        || d.Replaces == ActionSlot.Block,
                    Range = shot ? 8 : MeleeRange(gear,
                        d.Replaces == ActionSlot.AltAttack || d.Replaces == ActionSlot.BlockAlt),
                    Rows = d.Id == "tech-dagger-throw" || d.Id == "tech-shield-throw"
                        ? new[] { new Mod(Stat.ThrownReturnOnImpact, 1, false) } : null,
                    Hold = d.TechHold != null || heldSkills.Contains(d.Id),
                    Beside = d.CurseHost ? new[] { "curse-time" } : null,
                });
            }
            // Maps staff spell ids to the word handed to SpellKit.Run; a staff spell whose id is
            // missing here is left out of the showcase.
            var words = new Dictionary<string, string>
            {
                ["spell-fireball"] = "fireball",
                ["spell-rime-volley"] = "rime",
                ["spell-thunder-scatter"] = "thunder",
                ["spell-wild-roots"] = "roots",
                ["spell-fracture"] = "fracture",
                ["spell-frost-orbs"] = "orbs",
                ["spell-thunderfall"] = "thunderfall",
                ["spell-echo-spike"] = "echo",
                ["spell-blood-ward"] = "ward",
                ["spell-swarm-call"] = "swarm",
                ["spell-champion-call"] = "champion",
                ["spell-bond-beam"] = "bond",
            };
            // The orbs spell gets dummies at 3.5 m and every other staff spell at 8 m. Holding
            // follows the spell's Channeling tag.
            foreach (var spell in StaffSpells.All)
                if (spell.Def != null && words.TryGetValue(spell.Id, out var word))
                    all.Add(new ShowItem { Def = spell.Def, Staff = true, StaffWord = word,
                        Range = word == "orbs" ? 3.5f : 8, Hold = (spell.Tags & Tag.Channeling) != 0 });
            foreach (var d in GemCatalog.All)
            {
                // A second pass takes the visible, non-granted cast spells bound to left click and
                // shows them cast by hand on the secondary attack.
                if (d == null || d.Hidden || !d.IsCastSpell || d.IsGranted || d.Replaces != ActionSlot.Attack)
                    continue;
                var caster = CasterFor(d);
                if (caster == null)
                    continue;
                // An area cast has a radius but no range or speed parameter. Its dummies stand at
                // radius times LumShare, capped at 6 m; other spells use 6 m, and the gem with id
                // echo uses 4 m.
                var areaCast = d.Params.Any(x => x.Key == "radius")
                    && !d.Params.Any(x => x.Key == "range" || x.Key == "speed");
                all.Add(new ShowItem
                {
                    Def = d, Gear = new[] { caster }, Alt = true,
                    Range = areaCast ? Mathf.Min(6, d.P("radius") * LumShare)
                        : d.Id == "echo" ? 4 : 6,
                    KillFirst = d.Id == "effect-death-fire" || d.Id == "spell-volatile-dead",
                    Hold = (d.Tags & Tag.Channeling) != 0
                        && d.Id != "spell-raven-storm",
                });
            }
            // The murder aura is added last, on an iron sword, only if the catalog finds it.
            var aura = GemCatalog.Find("aura-murder");
            if (aura != null) all.Add(new ShowItem { Def = aura,
                Gear = new[] { "SwordIron" }, Range = MeleeRange(new[] { "SwordIron" }, false) });
            return all;
        }

        // The board a showcase item sockets into: its gem on the first node, any Beside gems on
        // the nodes after it, and an aura's node switched on.
        static BoardState ShowBoard(ShowItem it)
        {
            // The shown gem always sits on node (0,0). Beside gems follow along the same row, so a
            // single Beside gem goes on node (1,0).
            var cast = new List<(string, string)> { (GbAt(0, 0).Id, it.Def.Id) };
            for (var i = 0; it.Beside != null && i < it.Beside.Length; i++)
                cast.Add((GbAt(1 + i, 0).Id, it.Beside[i]));
            var board = GbBoard(cast.ToArray());
            // An aura needs its node listed in board.On; other roles only need the gem socketed.
            if (it.Def.Role == Role.Aura)
                board.On.Add(GbAt(0, 0).Id);
            return board;
        }

        // Clears the spells and every creature within 50 m but the players, the dummies and,
        // unless tamedToo, the tamed.
        static void ShowSweep(Player p, bool tamedToo = false)
        {
            // Spell effects from the previous entry are cleared first, so they cannot hit the new
            // dummies.
            DropSpells.ClearAll();
            NewSpells.ClearAll();
            RangedSkills.ClearAll();
            // Iterates a copy of the character collection, so destroying characters does not
            // change the sequence being walked.
            foreach (var c in Character.GetAllCharacters().ToArray())
                if (c != null && !c.IsPlayer() && !Dummy.Is(c) && (!c.IsTamed() || tamedToo)
                    && Vector3.Distance(c.transform.position, p.transform.position) <= 50)
                {
                    var z = c.GetComponent<ZNetView>();
                    if (z != null && z.IsValid())
                    {
                        // The creature's ZDO id is dropped from MinionReserve before the object
                        // goes. Ownership is claimed so this client can destroy the networked
                        // object.
                        MinionReserve.Drop(z.GetZDO().m_uid);
                        z.ClaimOwnership();
                        ZNetScene.instance.Destroy(c.gameObject);
                    }
                }
        }
        static Coroutine showRun;
        static bool showStop;

        static string ShowRun(Player p, string[] args)
        {
            if (p == null)
                return "no character";
            // A running showcase is not stopped here. The flag is only raised, and the coroutine
            // ends at its next check and does its own cleanup.
            if (showRun != null)
            {
                showStop = true;
                return "the showcase stops";
            }
            var all = ShowList();
            var from = 0;
            if (args != null && args.Length > 0)
            {
                // The form "from N" counts from 1; an unparseable N leaves from at 0. Any other
                // argument picks the first entry whose id equals it or ends with it, and no match
                // starts at 0.
                if (args[0] == "from" && args.Length > 1)
                    int.TryParse(args[1], out from);
                else
                {
                    var at = all.FindIndex(x => x.Def.Id == args[0] || x.Def.Id.EndsWith(args[0]));
                    if (at >= 0)
                        from = at;
                }
                // Example: "from 3" becomes index 2, and a number past the end is clamped to the
                // last entry.
                from = Mathf.Clamp(args[0] == "from" && from > 0 ? from - 1 : from, 0, all.Count - 1);
            }
            showStop = false;
            // The coroutine handle is kept in showRun, which is how a later call knows a run is in
            // progress.
            showRun = Host.StartCoroutine(SkillShowcase(p, all, from));
            // The returned list is numbered from 1, matching the numbers that "from N" accepts.
            return "showcase: " + all.Count + " skills, 5 s each (pt_kit showcase again stops it):\n"
                + string.Join("\n", all.Select((x, i) => (i + 1) + ". " + GemCatalog.Name(x.Def)).ToArray());
        }
        static IEnumerator SkillShowcase(Player p, List<ShowItem> list, int from)
        {
            nt ??= new StringBuilder();
            var pc = p.GetComponent<PlayerController>();
            // The controller is disabled so real input does not fight the attack and block flags
            // set below; it is re-enabled only if the player still exists at the end.
            if (pc != null)
                pc.enabled = false;
            GemPlayer.CombatLockOff = true;
            // Raises max eitr and stamina, and the attack loop tops both up every pass, so no
            // skill stalls for lack of resource.
            Rows(new Mod(Stat.MaxEitrFlat, 600), new Mod(Stat.MaxStaminaFlat, 500));
            yield return GbOpenGround(p);
            ShowSweep(p);
            // The position and facing after GbOpenGround are recorded once, and every entry
            // returns the player to them.
            var spot = p.transform.position;
            var facing = p.transform.rotation;
            for (var i = from; i < list.Count && !showStop && p != null; i++)
            {
                var it = list[i];
                // Releases any hold or guard left by the previous entry before its board and gear
                // are torn down.
                p.m_attackHold = p.m_blocking = false;
                while (p.InAttack())
                    yield return null;
                Dummy.Clear();
                Clear(p);
                // Setting the board is always followed by Invalidate and SchemeChanged, here and
                // again at 216 and 293.
                GemPlayer.TestSet(BoardState.Fresh());
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                p.transform.position = spot;
                p.transform.rotation = facing;
                p.SetLookDir(facing * Vector3.forward);
                yield return W(ArenaBumpsMax);
                var wanted = new List<ItemDrop.ItemData>();
                // Waits until any attack in progress ends before gear or the board is changed
                // underneath it.
                while (p.InAttack())
                    yield return null;
                if (it.Staff)
                {
                    SpellKit.Run(p, new[] { it.StaffWord });
                    Dummy.Clear();
                }
                else
                {
                    // The board is set before the gear is given, so the gem is already socketed
                    // when its weapon is wielded.
                    GemPlayer.TestSet(ShowBoard(it));
                    GemPlayer.Invalidate();
                    GemRuntime.SchemeChanged();
                    foreach (var g in it.Gear)
                    {
                        var item = Give(p, g);
                        if (item != null)
                        {
                            // Every item that was given is remembered, so the attack loop can
                            // re-equip it if it comes off.
                            wanted.Add(item);
                            yield return Wield(p, item, 4f);
                        }
                    }
                    // Gear is never null on this branch, because ShowList only builds non-staff
                    // entries that have gear.
                    Ammo(p, it.Gear[0]);
                }
                AltAttacks.Refresh();
                ShowSweep(p);
                var foes = new List<Character>();
                // The dummies stand at -25°, 0° and 25°, and the middle one is 1 m further out.
                // With Range 8 they stand at 8, 9 and 8 m.
                for (var k = 0; k < 3; k++)
                    Dummy.SpawnAround("Draugr", it.Range + (k == 1 ? 1 : 0), -25f + 25f * k);
                yield return W(it.Staff ? ArenaFlat : 0.5f);
                // Dummies are collected only after the wait, giving them time to appear.
                foes.AddRange(Character.GetAllCharacters().Where(Dummy.Is));
                var name = GemCatalog.Name(it.Def);
                Say("  hands: " + (p.GetCurrentWeapon()?.m_shared.m_name ?? "-")
                    + (it.Gear != null ? " (wanted " + string.Join("+", it.Gear) + ")" : ""));
                // Builds the control hint shown on screen. A block-slot gem reads "hold block",
                // and a hand-cast spell on the secondary attack reads "MMB (cast by hand)".
                var how = it.Def.Replaces == ActionSlot.Block ? "hold block"
                    : it.Block ? "block + MMB"
                    : it.Alt ? it.Gear != null && it.Def.IsCastSpell ? "MMB (cast by hand)" : "RMB / MMB"
                    : it.Hold ? "hold LMB" : "LMB";
                p.Message(MessageHud.MessageType.Center,
                    (i + 1) + "/" + list.Count + "  " + name + "\n<size=18>" + how + "</size>");
                Say("showcase " + (i + 1) + "/" + list.Count + " " + it.Def.Id);
                // Real time is used, so each entry lasts five seconds whatever the game's time
                // scale is.
                var t0 = Time.realtimeSinceStartup;
                // A value of -1 means all wanted gear is equipped; otherwise it holds the time the
                // gear was first seen missing.
                float emptySince = -1;
                while (Time.realtimeSinceStartup - t0 < 5 && !showStop)
                {
                    p.AddEitr(999);
                    p.AddStamina(999);
                    // Picks the nearest dummy that is still alive. If all are gone, the target is
                    // null and the attack still starts.
                    var target = foes.Where(f => f != null).OrderBy(f =>
                        Vector3.Distance(f.transform.position, p.transform.position)).FirstOrDefault();
                    if (target != null)
                        Face(p, target, false);
                    var missing = wanted.Any(w => w != null && !p.IsItemEquiped(w));
                    if (!missing)
                        emptySince = -1;
                    else if (emptySince < 0)
                        emptySince = Time.realtimeSinceStartup;
                    // Gear missing for over 2 s is equipped again once the player is free.
                    if (missing && Time.realtimeSinceStartup - emptySince > 2
                        && !p.InAttack() && !p.InDodge())
                    {
                        foreach (var w in wanted)
                            if (w != null && !p.IsItemEquiped(w))
                            {
                                p.EquipItem(w, triggerEquipEffects: true);
                                Say("  re-equipped " + w.m_shared.m_name);
                            }
                        emptySince = -1;
                    }
                    // A new attack starts only when the previous one is over, so holding or
                    // blocking never interrupts a swing.
                    if (!p.InAttack())
                    {
                        if (it.Block)
                        {
                            p.m_blocking = true;
                            yield return null; // a full frame of guard before the attack
                        }
                        if (it.Hold)
                            p.m_attackHold = true;
                        p.StartAttack(target, it.Alt);
                    }
                    // Held attacks are refreshed every 0.1 s; others are spaced 0.35 s apart.
                    yield return W(it.Hold ? 0.1f : 0.35f);
                }
                p.m_attackHold = p.m_blocking = false;
            }
            // Board, dummies and controller are restored only while the player exists. The lock
            // and run flags are reset in either case, so a new showcase can start.
            if (p != null)
            {
                Dummy.Clear();
                Clear(p);
                GemPlayer.TestSet(BoardState.Fresh());
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                if (pc != null)
                    pc.enabled = true;
                p.Message(MessageHud.MessageType.Center, showStop ? "Showcase stopped" : "Showcase done");
            }
            GemPlayer.CombatLockOff = false;
            showRun = null;
            showStop = false;
        }
    }
}
