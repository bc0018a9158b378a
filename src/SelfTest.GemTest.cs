/*
 * Runs an in-game self-test of the gem system as a Unity coroutine against a live player and
 * spawned greydwarfs. Static checks run first: board geometry, catalogue counts, icon export,
 * chisel spending, save round-trip and scheme resolution. Live scenarios follow, each spawning
 * foes, setting a test board through GemPlayer.TestSet, waiting with W, checking health or state
 * with Ac, and then clearing the foes with GbKill. The waits matter because damage, projectiles
 * and aura ticks land over several frames. Shared switches (god mode, ForceProc, the saved Raw
 * value and the Rows modifiers) are set for the run and restored at the end, with the finally
 * block covering ForceProc and Raw even when a step throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gems;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// In-game assertions for the gem runtime on a living player and real
        /// greydwarfs: board geometry, catalogue, chisels and save, the scheme,
        /// the hooks, curses, auras, capacity and the sigil migration.
        public static IEnumerator GemTest(Player player)
        {
            // ErrStart pairs with ErrStop in the closing summary, and acBad is reset so that the
            // summary's OK or FAIL count covers this test alone.
            ErrStart();
            acBad = 0;
            Clear(player);
            Rows();
            // God mode keeps the player alive through the scenarios. It is switched off only
            // around the block-heal check, where health must be able to move.
            player.SetGodMode(true);
            yield return ToArena(player);
            // The current Raw value is kept here and written back in the finally block, because
            // the test replaces the live board many times through TestSet.
            var raw = GemPlayer.Raw;
            // ForceProc stays on for the whole run and is cleared in the finally block.
            GemRuntime.ForceProc = true;
            try
            {
                // The tree's crystals: 120 degree rotational symmetry, the four
                // opening cells, every cell id unique.
                Cell[] cells = GemBoard.Cells;
                List<Cell> start = (from c in cells
                    where c.Start
                    select c).ToList();
                // Each start cell must have a partner within 0.2 units under both rotations, so
                // the four start cells map onto themselves as a set.
                bool symmetric = start.All((Cell c) =>
                    start.Any((Cell o) => Vector2.Distance(Rotate(o.Pos, 2f), c.Pos) < 0.2f) &&
                    start.Any((Cell o) => Vector2.Distance(Rotate(o.Pos, 4f), c.Pos) < 0.2f));
                // Distinct ids must also total 19, so two cells sharing an id fail this check even
                // when the length is right.
                Ac(GemBoard.Cells.Length == 19 && start.Count == 4 && symmetric && GemBoard.Cells.Select((Cell c) => c.Id).Distinct().Count() == 19, $"board: {GemBoard.Cells.Length} cells, {start.Count} open from the start, 120° symmetric {symmetric}");
                int items = GemCatalog.All.Count((GemDef d) => ObjectDB.instance.GetItemPrefab(d.PrefabId) != null);
                int icons = GemCatalog.All.Count((GemDef d) => !string.IsNullOrEmpty(d.Effect) && d.CostPorts > 0f);
                bool blanks = new string[4] { "PT_GemUncutTrigger", "PT_GemUncutEffect", "PT_GemUncutSupport", "PT_GemPatternChisel" }.All((string p) => ObjectDB.instance.GetItemPrefab(p) != null);
                // Every gem must have a registered item, an effect and a positive port cost. The
                // three uncut blanks and the chisel prefab must also be registered in ObjectDB.
                Ac(items == GemCatalog.All.Length && icons == items && blanks && GemCatalog.All.Length == 48, $"items: {items}/{GemCatalog.All.Length} gems with {icons} icons, blanks and chisel {blanks}");
                Ac(GemCatalog.OfRole(Role.Trigger).Count() == 6 && GemCatalog.OfRole(Role.Effect).Count() == 19 && GemCatalog.OfRole(Role.Support).Count() == 14 && GemCatalog.OfRole(Role.Aura).Count() == 9 && GemCatalog.All.Count((GemDef d) => d.IsCurse()) == 8, "catalogue: 6 triggers, 19 effects (8 curses), 14 supports, 9 auras");
                try
                {
                    // Icons are written to a pov-gem-icons folder under the BepInEx config path,
                    // which is created if it does not exist.
                    string path = Path.Combine(global::BepInEx.Paths.ConfigPath, "pov-gem-icons");
                    Directory.CreateDirectory(path);
                    foreach (GemDef gemDef in GemCatalog.All)
                    {
                        Sprite sprite = GemArt.Cut(gemDef);
                        // Gems whose art cannot be cut are skipped here instead of throwing. They
                        // are expected to show up in GemArt.Missing, which is asserted empty
                        // below.
                        if (sprite != null)
                        {
                            File.WriteAllBytes(Path.Combine(path, gemDef.Id + ".png"), sprite.texture.EncodeToPNG());
                        }
                    }
                    Role[] roles = new Role[3]
                    {
                        Role.Trigger,
                        Role.Effect,
                        Role.Support
                    };
                    foreach (Role role in roles)
                    {
                        File.WriteAllBytes(Path.Combine(path, "uncut-" + role.ToString() + ".png"), GemArt.Uncut(role).texture.EncodeToPNG());
                    }
                    File.WriteAllBytes(Path.Combine(path, "chisel.png"), GemArt.Chisel().texture.EncodeToPNG());
                    foreach (GemDef gemDef2 in GemCatalog.All)
                    {
                        Sprite sprite2 = GemArt.HexCell(gemDef2, 96);
                        // EncodeToPNG needs a readable texture, so hex-cell sprites backed by
                        // non-readable textures are skipped rather than making the whole dump
                        // fail.
                        if (sprite2 != null && sprite2.texture.isReadable)
                        {
                            File.WriteAllBytes(Path.Combine(path, "cell-" + gemDef2.Id + ".png"), sprite2.texture.EncodeToPNG());
                        }
                    }
                    Line("  gem art missing in the registry: [" + string.Join(AgComma, GemArt.Missing.ToArray()) + "]");
                    Ac(GemArt.Missing.Count == 0, "no gem icon missing");
                }
                catch (Exception ex)
                {
                    // Any exception in the art dump becomes one failed check, and the remaining
                    // tests still run.
                    Ac(false, "icon dump: " + ex.Message);
                }

                // Chisels spend once, only onto a closed cell.
                GemPlayer.TestSet(BoardState.Fresh());
                // The first cell that is not a start cell is used, because start cells are already
                // open and cannot take a chisel.
                Cell cell = GemBoard.Cells.First((Cell c) => !c.Start);
                Give(player, "PT_GemPatternChisel");
                Give(player, "PT_GemPatternChisel");
                int chiselsBefore = GemPlayer.Chisels(player);
                GemPlayer.Unlock(cell.Id, "test-1");
                GemPlayer.Unlock(cell.Id, "test-1");
                GemPlayer.Unlock(cell.Id, "test-2");
                GemPlayer.Unlock(start[0].Id, "test-3");
                int chiselsAfter = GemPlayer.Chisels(player);
                // The expected open count is 5: the four start cells plus the one chiselled cell.
                // Of the four Unlock calls, only the first may spend, so 2 chisels become 1.
                bool cond = chiselsBefore == 2 && chiselsAfter == 1 && GemPlayer.State.IsOpen(cell.Id) && GemPlayer.State.Unlocked.Count == 5;
                Ac(cond, $"chisel: {chiselsBefore} -> {chiselsAfter}, cell {cell.Id} open {GemPlayer.State.IsOpen(cell.Id)}, open cells {GemPlayer.State.Unlocked.Count} (repeat, open and start cells spent nothing)");
                float capacity = GemPlayer.Capacity();
                // The capacity is read before Invalidate and compared with the scheme rebuilt
                // afterwards, so opening a cell must not change capacity.
                GemPlayer.Invalidate();
                Ac(Mathf.Approximately(capacity, GemPlayer.Scheme.Capacity), $"capacity unchanged by opening: {capacity} = {GemPlayer.Scheme.Capacity}");
                BoardState saved = GbBoard(("c00", "activate-hit"), ("c01", "storm-proc"));
                // The parsed board is serialized again and compared text for text, so any field
                // lost on load fails the check.
                BoardState read = BoardState.Parse(saved.Serialize());
                Ac(read != null && read.Serialize() == saved.Serialize(), "save: the board reads back exactly");

                // Scheme, capacity, attack surcharge and the hook chain.
                Cell hCell = GbAt(0, 0);
                Cell fCell = GbAt(1, 0);
                Cell cCell = GbAt(2, 0);
                Cell iCell = GbAt(1, -1);
                BoardState board = GbBoard((hCell.Id, "activate-hit"), (fCell.Id, "storm-proc"), (cCell.Id, "chain"), (iCell.Id, "support-shock"));
                GemPlayer.TestSet(board);
                Scheme scheme = GemPlayer.Scheme;
                Node hitNode = scheme.Nodes[hCell.Id];
                Node sparkNode = scheme.Nodes[fCell.Id];
                // The expected surcharge is the trigger's own cost parameter plus one support cost
                // for each of the two supports (chain and support-shock) attached to the spark.
                float surcharge = GemCatalog.Find("activate-hit").P("cost") + 2f * Tunables.Of("gem.board.support-cost");
                // The spark must take the hit trigger as its Input, and both supports must attach
                // to it. The resolved scheme must use 7 capacity.
                Ac(hitNode.Works && sparkNode.Works && sparkNode.Input == hitNode && sparkNode.Supports.Count == 2 && Mathf.Abs(scheme.CapacityUsed - 7f) < 0.01f && Mathf.Abs(scheme.AttackSurcharge - surcharge) < 0.001f, $"scheme: hit -> spark, 2 supports; capacity {scheme.CapacityUsed}/{scheme.Capacity} (expected 7), attack surcharge +{scheme.AttackSurcharge * 100f:0.#}% (expected +{surcharge * 100f:0.#}%)");
                // A lone support with nothing to feed it must still resolve to a node in the Idle
                // state and still use its 1 capacity.
                Scheme idleScheme = GemBoard.Resolve(GbBoard((hCell.Id, "chain")), 99f, 0f, 0f, -1f);
                Ac(idleScheme.Nodes[hCell.Id].State == NodeState.Idle && Mathf.Approximately(idleScheme.CapacityUsed, 1f), "an unconnected support: idle, takes its capacity");
                // The echo support next to a block trigger must be marked Incompatible with at
                // least one reason in Why; the reasons are printed in the message.
                Scheme blockScheme = GemBoard.Resolve(GbBoard((hCell.Id, "activate-block"), (fCell.Id, "echo")), 99f, 0f, 0f, -1f);
                Ac(blockScheme.Nodes[fCell.Id].State == NodeState.Incompatible && blockScheme.Nodes[fCell.Id].Why.Count > 0, $"echo by a block trigger: {blockScheme.Nodes[fCell.Id].State} ({string.Join("; ", blockScheme.Nodes[fCell.Id].Why)})");

                // Attack stamina with the board, and a clean board.
                ItemDrop.ItemData weapon = Give(player, "Club");
                yield return Wield(player, weapon, 4f);
                Attack attack = weapon?.m_shared?.m_attack;
                if (attack != null)
                {
                    // A clone of the weapon's Attack is given the player and the weapon so that
                    // the private GetAttackStamina, called through AccessTools reflection, can
                    // compute a cost outside a real swing.
                    Attack probe = attack.Clone();
                    probe.m_character = player;
                    probe.m_weapon = weapon;
                    float withBoard = (float)AccessTools.Method(typeof(Attack), "GetAttackStamina").Invoke(probe, null);
                    // The board is cleared between the two reflection calls, so the ratio isolates
                    // the surcharge. For example, bare 10 and surcharge 0.3 should give 13 with
                    // the board, within the LumClipMax tolerance.
                    GemPlayer.TestSet(BoardState.Fresh());
                    float bare = (float)AccessTools.Method(typeof(Attack), "GetAttackStamina").Invoke(probe, null);
                    Ac(bare > 0f && Mathf.Abs(withBoard / bare - (1f + surcharge)) < LumClipMax, $"attack stamina: {bare:0.##} -> {withBoard:0.##} with the scheme (x{withBoard / Mathf.Max(0.01f, bare):0.###})");
                }

                // A greydwarf hit to Eikthyr's Spark.
                GemPlayer.TestSet(board);
                Vector3 fwd = player.transform.forward;
                Character foe = GbFoe(player, 3f, 0f);
                Character other = GbFoe(player, 5f, 2f);
                yield return W(0.6f);
                if (foe != null && other != null)
                {
                    float otherBefore = other.GetHealth();
                    // Dealt is snapshotted so the check counts only board hits caused by this one
                    // blow. A rise of at least 2, together with the second greydwarf losing
                    // health, shows the spark reached past the struck foe.
                    int dealt = GemHits.Dealt;
                    HitData hitData = new HitData
                    {
                        m_skill = Skills.SkillType.Clubs,
                        m_point = foe.GetCenterPoint(),
                        m_dir = fwd,
                        m_damage =
                        {
                            m_blunt = 10f
                        }
                    };
                    hitData.SetAttacker(player);
                    // Damage is applied directly with a hand-built HitData carrying the player as
                    // attacker, instead of swinging the club.
                    foe.Damage(hitData);
                    yield return W(0.5f);
                    Ac(GemHits.Dealt - dealt >= 2 && other.GetHealth() < otherBefore, $"hit -> Eikthyr's Spark chained: board hits {GemHits.Dealt - dealt}, second greydwarf {otherBefore:0} -> {other.GetHealth():0} ({GemRuntime.Last})");
                }
                else
                {
                    Ac(false, "no greydwarfs");
                }
                GbKill(foe, other);
                yield return W(0.3f);

                // Ice Shards lands where nothing chains; the shards tag reaches
                // an asked projectile.
                Character struck = GbFoe(player, 3f, 0f);
                Character left = GbFoe(player, 6f, -2.5f);
                Character right = GbFoe(player, 6f, 2.5f);
                // The board is only set after the foes have had time to spawn, so the setup cannot
                // trigger anything early.
                yield return W(0.6f);
                if (struck != null && left != null && right != null)
                {
                    GemPlayer.TestSet(GbBoard((hCell.Id, "activate-hit"), (fCell.Id, "ice-shards"), (cCell.Id, "pierce")));
                    float leftBefore = left.GetHealth();
                    float rightBefore = right.GetHealth();
                    HitData hitData2 = new HitData
                    {
                        m_skill = Skills.SkillType.Clubs,
                        m_point = struck.GetCenterPoint(),
                        m_dir = fwd,
                        m_damage =
                        {
                            m_blunt = 10f
                        }
                    };
                    hitData2.SetAttacker(player);
                    struck.Damage(hitData2);
                    // This wait is longer than in the spark test, giving the shards time to fly
                    // before the flanking foes' health is read.
                    yield return W(1.6f);
                    // Either flanking greydwarf losing health is enough, since the check only
                    // needs the shards to land somewhere other than the struck foe.
                    Ac(left.GetHealth() < leftBefore || right.GetHealth() < rightBefore, $"hit -> Ice Shards: other greydwarfs {leftBefore:0} -> {left.GetHealth():0}, {rightBefore:0} -> {right.GetHealth():0} ({GemRuntime.Last})");
                    // The pierce gem in cCell must work and be the spark's only support, showing
                    // it attaches through the projectile tag alone.
                    Ac(GemPlayer.Scheme.Nodes[cCell.Id].Works && GemPlayer.Scheme.Nodes[fCell.Id].Supports.Count == 1, "Through the Ranks supports Ice Shards (projectile tag)");
                }
                else
                {
                    Ac(false, "no greydwarfs for shards");
                }
                GbKill(struck, left, right);
                yield return W(0.3f);

                // Curses: one per caster, and Broken Seals raises fire taken.
                Character cursed = GbFoe(player, 3f, -1.5f);
                Character clean = GbFoe(player, 3f, 1.5f);
                yield return W(0.5f);
                if (cursed != null && clean != null)
                {
                    // Two curses sit on one board. After the hit, CountBy for this caster must
                    // still be 1.
                    GemPlayer.TestSet(GbBoard((hCell.Id, "activate-hit"), (fCell.Id, "curse-elements"), (iCell.Id, "curse-poison")));
                    HitData hitData3 = new HitData
                    {
                        m_skill = Skills.SkillType.Clubs,
                        m_point = cursed.GetCenterPoint(),
                        m_dir = fwd,
                        m_damage =
                        {
                            m_blunt = 1f
                        }
                    };
                    hitData3.SetAttacker(player);
                    cursed.Damage(hitData3);
                    yield return W(0.4f);
                    int count = Curses.CountBy(cursed, player.GetPlayerID());
                    List<string> ids = Curses.IdsOn(cursed);
                    Ac(count == 1, $"curses: limit 1 per caster - {count} on the enemy ({string.Join(AgComma, ids)})");
                    // The board is cleared so only the directly cast curse-elements, at rank 1 in
                    // Timed mode, affects the fire comparison.
                    GemPlayer.TestSet(BoardState.Fresh());
                    Curses.Cast(player, cursed, new GemInstance
                    {
                        Def = GemCatalog.Find("curse-elements"),
                        Iid = "t",
                        Rank = 1
                    }, new SupportMods(), Curses.Mode.Timed, 0f, null);
                    yield return W(0.3f);
                    Rows(new Mod(Stat.CritNoBonus, 1f));
                    yield return W(0.3f);
                    float cursedBefore = cursed.GetHealth();
                    float cleanBefore = clean.GetHealth();
                    // Both targets take the same 100-fire hit in the same frame window, so the
                    // difference in damage comes from the curse.
                    foreach (Character target in new Character[2] { cursed, clean })
                    {
                        HitData fireHit = new HitData
                        {
                            m_point = target.GetCenterPoint(),
                            m_dir = fwd,
                            m_damage =
                            {
                                m_fire = 100f
                            }
                        };
                        fireHit.SetAttacker(player);
                        Combat.Echo.Mark(fireHit);
                        target.Damage(fireHit);
                    }
                    yield return W(0.4f);
                    float cursedTook = cursedBefore - cursed.GetHealth();
                    float cleanTook = cleanBefore - clean.GetHealth();
                    // The cursed target must take more than 1.08 times what the clean one took.
                    // For example, 40 taken by the clean target needs more than 43.2 on the cursed
                    // one.
                    Ac(cleanTook > 0f && cursedTook > cleanTook * 1.08f, $"Broken Seals: fire 100 - cursed took {cursedTook:0.#}, uncursed took {cleanTook:0.#} (x{cursedTook / Mathf.Max(0.01f, cleanTook):0.##}, curse {Curses.Of(cursed, "curse-elements"):0.##})");
                }
                else
                {
                    Ac(false, "no greydwarfs for curses");
                }
                GbKill(cursed, clean);
                yield return W(0.3f);

                // A block heals and retaliates.
                Character blocked = GbFoe(player, 2.5f, 0f);
                yield return W(0.5f);
                if (blocked != null)
                {
                    GemPlayer.TestSet(GbBoard((hCell.Id, "activate-block"), (fCell.Id, "parry-heal"), (iCell.Id, "mirror")));
                    // God mode is lifted and health is set to half so a heal has room to show. God
                    // mode is turned back on right after the check.
                    player.SetGodMode(false);
                    player.SetHealth(player.GetMaxHealth() * 0.5f);
                    float health = player.GetHealth();
                    float blockedBefore = blocked.GetHealth();
                    // A synthetic Block event is fired straight into GemRuntime, with the
                    // greydwarf as both attacker and target and 30 blunt damage as incoming,
                    // instead of staging a real block.
                    GemEvent evt = new GemEvent
                    {
                        Kind = TriggerEvent.Block,
                        Attacker = blocked,
                        Target = blocked,
                        Pos = blocked.transform.position,
                        Incoming = new HitData.DamageTypes
                        {
                            m_blunt = 30f
                        },
                        HasIncoming = true,
                        Weapon = weapon
                    };
                    GemRuntime.Fire(evt);
                    yield return W(0.3f);
                    // Health must rise by more than 1 to count as a heal, and the blocked
                    // greydwarf must lose health from the retaliation.
                    Ac(player.GetHealth() > health + 1f && blocked.GetHealth() < blockedBefore, $"block -> Victor's Blood {health:0} -> {player.GetHealth():0}, Shard of Retribution greydwarf {blockedBefore:0} -> {blocked.GetHealth():0}");
                    player.SetGodMode(true);
                }
                GbKill(blocked);

                // A burning kill sets its neighbours alight.
                Character bystander = GbFoe(player, 3f, 0f);
                yield return W(0.5f);
                if (bystander != null)
                {
                    GemPlayer.TestSet(GbBoard((hCell.Id, "activate-kill-burning"), (fCell.Id, "effect-death-fire")));
                    float bystanderBefore = bystander.GetHealth();
                    // A fire kill is reported half a unit in front of the bystander's position, so
                    // the bystander counts as the dead foe's neighbour.
                    GemRuntime.Killed(bystander.transform.position + fwd * 0.5f, 400f, fire: true, 0f, suppress: false);
                    yield return W(0.3f);
                    Ac(bystander.GetHealth() < bystanderBefore, $"kill a burning enemy -> Flame of the Fallen: greydwarf beside it {bystanderBefore:0} -> {bystander.GetHealth():0}");
                }
                GbKill(bystander);

                // Auras reserve eitr.
                Rows(new Mod(Stat.MaxEitrFlat, 120f));
                yield return W(0.5f);
                float maxBefore = player.GetMaxEitr();
                player.AddEitr(9999f);
                BoardState aBoard = GbBoard((hCell.Id, "rune-aura"));
                // The aura cell is added to the board's On set as well as being filled.
                aBoard.On.Add(hCell.Id);
                GemPlayer.TestSet(aBoard);
                yield return W(1.6f);
                float maxAfter = player.GetMaxEitr();
                float reserved = GemPlayer.Scheme.Reserved;
                // The drop in max eitr must match the reported reserve to within 0.6, and GemAuras
                // must hold at least one row.
                Ac(reserved > 0f && Mathf.Abs(maxBefore - maxAfter - reserved) < 0.6f && GemAuras.HeldCount > 0, $"Rune Veil: reserve {reserved:0.#}, max eitr {maxBefore:0.#} -> {maxAfter:0.#}, rows held {GemAuras.HeldCount}, max rune shield {EnergyShield.Max:0.#}");
                // Eitr was filled before the aura came on, so this checks that current eitr is
                // clamped down to the new maximum.
                Ac(player.GetEitr() <= maxAfter + 0.01f, string.Format("Rune Veil: current eitr above the new maximum is trimmed: {0:0.#} of {1:0.#}", player.GetEitr(), maxAfter));
                player.AddEitr(9999f);
                Ac(player.GetEitr() <= maxAfter + 0.01f && Mathf.Abs(player.GetEitrPercentage() - 1f) < 0.01f, string.Format("Rune Veil: refilling stops at the reduced maximum: {0:0.#} of {1:0.#}, bar {2:0.##}", player.GetEitr(), maxAfter, player.GetEitrPercentage()));
                RectTransform reservedPart = HudBars.ReservedPart;
                // The reserved part of the HUD bar must exist, be active and be wider than 1
                // pixel.
                bool shown = reservedPart != null && reservedPart.gameObject.activeInHierarchy && reservedPart.rect.width > 1f;
                string shownText = "Rune Veil: the eitr bar shows the reserved part: ";
                string width = (reservedPart == null) ? AgNone : reservedPart.rect.width.ToString("0") + " px";
                Ac(shown, shownText + width);
                // The reserve must be a quarter of the maximum measured before reserving. For
                // example, a 200 maximum should reserve 50.
                Ac(Mathf.Abs(reserved - maxBefore * 0.25f) < 0.6f, string.Format("Rune Veil reserves 25% of the full maximum: {0:0.#} of {1:0.#}", reserved, maxBefore));
                BoardState twoAuras = GbBoard((hCell.Id, "endurance-aura"), (fCell.Id, "aura-curses"));
                twoAuras.On.Add(hCell.Id);
                twoAuras.On.Add(fCell.Id);
                GemPlayer.TestSet(twoAuras);
                yield return W(1.6f);
                // Two 50% auras must reserve the whole former maximum and leave under 1 eitr, with
                // neither aura Suspended, so an exact fit is accepted.
                bool bothFit = Mathf.Abs(GemPlayer.Scheme.Reserved - maxBefore) < 1f && player.GetMaxEitr() < 1f && GemPlayer.Scheme.Nodes[hCell.Id].State != NodeState.Suspended && GemPlayer.Scheme.Nodes[fCell.Id].State != NodeState.Suspended;
                Ac(bothFit, $"two 50% auras fit and leave zero: reserved {GemPlayer.Scheme.Reserved:0.#} of {maxBefore:0.#}, left {player.GetMaxEitr():0.#}");
                GemPlayer.TestSet(aBoard);
                yield return W(0.8f);

                // Damaging auras pay damage over time, not direct hits.
                foreach ((string aName, HitData.HitType aType, bool aDoesFire) in new (string, HitData.HitType, bool)[2]
                {
                    ("poison-aura", HitData.HitType.Poisoned, false),
                    ("effect-retort", HitData.HitType.Burning, true)
                })
                {
                    Character target = Mob(player, "Greydwarf", GroundAt(player.transform.position + player.transform.forward * 2.5f));
                    if (target != null)
                    {
                        // 5000 health keeps the target alive through three seconds of ticks, and
                        // disabling MonsterAI keeps it standing in the aura.
                        target.SetMaxHealth(5000f);
                        target.SetHealth(5000f);
                        MonsterAI monsterAI = target.GetComponent<MonsterAI>();
                        if (monsterAI != null)
                        {
                            monsterAI.enabled = false;
                        }
                    }
                    BoardState auraBoard = GbBoard((hCell.Id, aName));
                    auraBoard.On.Add(hCell.Id);
                    GemPlayer.TestSet(auraBoard);
                    yield return W(ArenaFlat);
                    // LastPeriodic is cleared so only periodic hits from this aura's window are
                    // examined.
                    GemHits.LastPeriodic = null;
                    float targetBefore = (target != null) ? target.GetHealth() : 0f;
                    // Twelve quarter-second steps give three seconds of ticks. For the fire-driven
                    // aura, 60 fire taken is reported on each step.
                    for (float elapsed = 0f; elapsed < 3f; elapsed += 0.25f)
                    {
                        if (aDoesFire)
                        {
                            GemAuras.FireTaken(60f);
                        }
                        yield return W(0.25f);
                    }
                    HitData lastPeriodic = GemHits.LastPeriodic;
                    // The last periodic hit must carry the expected hit type, must not count as
                    // direct, and must have lowered the target's health.
                    Ac(target != null && lastPeriodic != null && lastPeriodic.m_hitType == aType && !HitKinds.IsDirect(lastPeriodic) && target.GetHealth() < targetBefore, $"{aName} pays damage over time: type {lastPeriodic?.m_hitType}, direct hit {lastPeriodic != null && HitKinds.IsDirect(lastPeriodic)}, health {targetBefore:0} -> {((target != null) ? target.GetHealth() : 0f):0}");
                    GbKill(target);
                }
                GemPlayer.TestSet(aBoard);
                yield return W(0.6f);
                // A -1000 flat eitr modifier leaves no eitr for the aura to reserve.
                Rows(new Mod(Stat.MaxEitrFlat, -1000f));
                yield return W(0.5f);
                GemPlayer.Invalidate();
                player.GetMaxEitr();
                // With no eitr, the aura node must be Suspended while the gem stays in its cell.
                Ac(GemPlayer.Scheme.Nodes[hCell.Id].State == NodeState.Suspended && GemPlayer.State.At(hCell.Id) != null, $"no eitr: the aura waits ({GemPlayer.Scheme.Nodes[hCell.Id].State}), the gem stays");
                GemPlayer.TestSet(BoardState.Fresh());
                Rows();
                yield return W(0.3f);

                // Over capacity the gem stays in the bag.
                float capBefore = GemPlayer.Capacity();
                // The flat modifier is chosen so capacity lands at 1.5. For example, a capacity of
                // 10 gets -8.5 and ends at 1.5, too little for the storm gem.
                Rows(new Mod(Stat.CapacityFlat, 1.5f - capBefore)
                {
                    Form = Form.Flat,
                    Overs = new Subject[1] { Subject.SkillBoard }
                });
                yield return W(0.4f);
                GemPlayer.Invalidate();
                ItemDrop.ItemData gem = Give(player, GemCatalog.Find("storm-proc").PrefabId);
                // Insert returns a refusal string when it declines. The "no item" fallback keeps
                // refusal non-null, but the ContainsItem check then fails.
                string refusal = ((gem != null) ? GemPlayer.Insert(gem, hCell.Id) : "no item");
                Ac(refusal != null && player.GetInventory().ContainsItem(gem) && GemPlayer.State.At(hCell.Id) == null, $"over capacity: insert refused ({refusal}), the gem stays in the bag (capacity {GemPlayer.Capacity():0.#} of {capBefore:0.#})");
                Rows();

                // Sigils in a weapon, and their migration to gems.
                ItemDrop.ItemData sword = Give(player, "SwordIron");
                if (sword != null)
                {
                    sword.m_customData["pt.sockets"] = "r";
                    sword.m_customData["pt.sigils"] = "PT_SigilFirstStorm";
                    ItemAffixes.Invalidate(sword);
                    HitData.DamageTypes damage = sword.GetDamage();
                    // Index 5 of the LocalGains result is read as the lightning gain, with 0 when
                    // the call returns null. It must be 20% of the summed physical damage, for
                    // example 50 physical giving 10 lightning.
                    float lightning = ItemAffixes.LocalGains(sword, ref damage)?[5] ?? 0f;
                    float physical = damage.m_slash + damage.m_blunt + damage.m_pierce;
                    Ac(lightning > 0f && Mathf.Abs(lightning / Mathf.Max(0.01f, physical) - 0.2f) < 0.01f, $"Sigil of the First Storm in a sword: +{lightning:0.#} lightning from {physical:0.#} physical (20%)");
                    List<BossSigils.Line> lines = BossSigils.LinesOf("PT_SigilFirstStorm");
                    // The sigil's lines may not carry a proc, and no line in BossSigils.Lines may
                    // allocate anything.
                    Ac(!lines.Any((BossSigils.Line l) => l.Proc != null) && BossSigils.Lines.All((BossSigils.Line l) => l.Allocates.Count == 0), "sigils: no proc, no Allocates in any row");
                }
                // The migrated marker and the queue are removed so the migration runs from a clean
                // state.
                player.m_customData.Remove("pt.sigil.migrated");
                player.m_customData.Remove("pt.gb.queue");
                Give(player, "PT_SigilFirstStorm");
                int paid = SigilMigration.Run(player);
                int queued = GemPlayer.Queued(player);
                // Only the marker is removed before the second pass, so the check shows a rerun
                // pays nothing more and leaves the queue at its first size.
                player.m_customData.Remove("pt.sigil.migrated");
                int paidAgain = SigilMigration.Run(player);
                int queuedAgain = GemPlayer.Queued(player);
                Ac(paid >= 2 && queued >= 6 && paidAgain == 0 && queuedAgain == queued, $"migration: {paid} sigils paid ({queued} items queued), a second pass paid {paidAgain} ({queuedAgain} queued)");
                player.m_customData.Remove("pt.gb.queue");
                // The UI part of the test continues in GemUiStep with the same three cells.
                yield return GemUiStep(player, hCell, fCell, cCell);
            }
            finally
            {
                GemRuntime.ForceProc = false;
                GemPlayer.Raw = raw;
            }
            // Foes, items and modifier rows are cleared after the finally block, and the summary
            // then reports the failure count and the errors collected since ErrStart.
            Clear(player);
            Rows();
            Line("  gems: " + ((acBad == 0) ? "OK" : (acBad + " FAIL(s)")) + "; errors: " + ErrStop());
        }
    }
}
