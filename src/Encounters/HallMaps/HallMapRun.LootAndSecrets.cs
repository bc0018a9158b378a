/*
 * Decides what each dungeon container in a map run drops, hooks kill loot so map affixes and
 * secret rooms add to it, and runs the hidden secret rooms. Roll seeds a fresh random generator
 * from the run id, source, cell and container index, then picks a branch by source, by the cell's
 * secret or rule, and by room type. Grant turns that roll into dropped items. HookLoot and
 * HookSecretLoot attach handlers to the LootDrops kill events only once each; those handlers find
 * the run from the kill position. SecretTick opens a secret cell by setting its "st" value to 2,
 * and SecretProps later reads state 2 to add the portal gate that SecretPortal uses to move
 * players between a cell and its detached pocket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Jotunn.Utils;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    public partial class HallMapRun : MonoBehaviour
    {
        /// <summary>
        /// Builds the item list for one container without spawning anything. The cell and idx
        /// values keep containers apart, so each gets its own seed and its own kind cycle.
        /// </summary>
        internal List<ItemDrop.ItemData> Roll(Src s, int cell, int idx, Vector3 at)
        {
            var p = Player.m_localPlayer;
            var aff = Affixes;
            // When Map is null, the run's own Level is used instead.
            var lvl = Map?.Level ?? Level;
            // Reward weighting keys off the cell's room type; the boss cell counts as a boss room.
            var plan = Plan;
            // This is true only when a plan exists and the cell is its boss index. If the plan,
            // the cell or the room is missing, room falls back to default(RoomType).
            var boss = plan != null && cell == plan.BossIndex;
            var room = boss ? RoomType.BossRoom
                : plan?.Cell(cell)?.Room?.Type ?? default;
            // The seed string and the src id below share the same parts, and src is passed to
            // every context built in this method. Changing the order of rng calls in any branch
            // changes every later draw for that container.
            var rng = new System.Random(LootDrops.SeedOf(RunId + ":" + s + ":" + cell + ":" + idx));
            var src = "hmap:" + RunId + ":" + s + ":" + cell + ":" + idx;
            // Affix values are percents. For example, ChestQty 25 gives qty 0.25, Rarity 40 gives
            // rar 0.4, and Gold 50 gives a gold multiplier of 1.5. A Gold of 0 leaves the
            // multiplier at 1.
            float qty = aff.ChestQty / 100f, rar = aff.Rarity / 100f, gold = 1f + aff.Gold / 100f;
            var items = new List<ItemDrop.ItemData>();
            switch (s)
            {
                // Branch priority is the hoard secret first, then the boss cell, then the
                // rare-keeper rule, then the blight rule, and last the room type. A boss cell that
                // also has a rule therefore gets boss loot.
                case Src.Chest:
                    // The hoard secret's chests hold unique rewards; the host room's kind does not apply.
                    if (SecretAt(cell)?.Centre == "hoard")
                    {
                        var cx = EncounterLoot.Context(p, src, at, lvl, qty, rar, "dungeon-chest");
                        items.AddRange(LootDrops.Materialize(cx, LootDrops.TreasureRewards("unique", cx, rng), rng));
                        break;
                    }
                    // qn is the number of rolls passed to the shared roll below, and it is 1
                    // unless a branch raises it.
                    EncounterLoot.Kind kind; int qn = 1;
                    if (boss)
                    {
                        // The kind cycles with idx. For example, idx 5 gives 5 % 4 = 1, which is
                        // Armour. Tier is clamped at 0, so Tier 3 gives 5 rolls and a negative
                        // tier still gives 2.
                        kind = (new[] { EncounterLoot.Kind.Weapons, EncounterLoot.Kind.Armour,
                                        EncounterLoot.Kind.Mixed, EncounterLoot.Kind.Currency })[idx % 4];
                        qn = 2 + Mathf.Max(0, Tier); rar += 0.3f;
                    }
                    else if (RuleAt(cell) == "rare-keeper")
                    {
                        // Rare-keeper vaults: more rolls, better rarity and a fuller purse.
                        kind = idx % 2 == 0 ? EncounterLoot.Kind.Materials : EncounterLoot.Kind.Currency;
                        qn = 2; rar += 0.2f; gold *= 2f;
                    }
                    else if (RuleAt(cell) == "blight")
                    {
                        // Blight chests are corrupted caches: corrupted rolls and a corrupted
                        // unique, plus Morgrim's visage from the first chest.
                        var cx = EncounterLoot.Context(p, src, at, lvl, qty, rar + 0.2f, "dungeon-chest");
                        // This is set after the context is built and before any roll uses it, so
                        // every roll in this branch sees it.
                        cx.Corrupted = true;
                        items.AddRange(EncounterLoot.Roll(Bias(idx % 2 == 0 ? EncounterLoot.Kind.Materials : EncounterLoot.Kind.Armour), cx, 2, rng));
                        // When no unique is returned, nothing is added for it.
                        var uq = LootDrops.SourceUnique("corrupted", lvl, rng, K("hmap.blight-unique"));
                        if (uq != null) items.AddRange(LootDrops.Materialize(cx, new List<LootDrops.Reward> { uq }, rng));
                        // Only the chest with index 0 adds the visage, so a blight cell gives at
                        // most one from its chests.
                        if (idx == 0)
                        {
                            var vp = LootDrops.ItemPrefab(MonolithBoss.Morgrim.Visage);
                            if (vp != null) items.Add(Stack(vp, 1));
                        }
                        break;
                    }
                    else switch (room)
                    {
                        // This case is reached only by cells whose room type is BossRoom but which
                        // are not the plan's boss index, because the boss cell is handled above.
                        case RoomType.BossRoom:
                            kind = (new[] { EncounterLoot.Kind.Weapons, EncounterLoot.Kind.Armour, EncounterLoot.Kind.Mixed })[idx % 3];
                            qn = 2; rar += 0.2f; break;
                        case RoomType.Treasury:
                            kind = (new[] { EncounterLoot.Kind.Mixed, EncounterLoot.Kind.Weapons,
                                            EncounterLoot.Kind.Armour, EncounterLoot.Kind.Currency })[idx % 4];
                            qn = 2; break;
                        case RoomType.Armory:
                            kind = idx % 2 == 0 ? EncounterLoot.Kind.Weapons : EncounterLoot.Kind.Armour; break;
                        case RoomType.Forge:
                        case RoomType.OreHall:
                            kind = EncounterLoot.Kind.Materials; break;
                        case RoomType.Gemcutter:
                            kind = EncounterLoot.Kind.SkillGems; qn = 2; break;
                        case RoomType.Burial:
                            kind = EncounterLoot.Kind.Accessories; break;
                        // A zero Gate means none is set, so the chest's own position is used
                        // instead. The height is flattened to 0 before the map is made.
                        case RoomType.Cartographer:
                            // A map made for the exit point, in place of filler gear.
                            var exit = Gate != Vector3.zero ? Gate : at; exit.y = 0f;
                            var made = EncounterLoot.MapMaker != null ? EncounterLoot.MapMaker(lvl, exit, rng) : null;
                            if (made != null) items.Add(made);
                            // A qn of 0 asks the shared roll below for no filler items, so the
                            // made map stands in for them.
                            kind = EncounterLoot.Kind.Mixed; qn = 0; break;
                        default:
                            kind = EncounterLoot.Kind.Mixed; break;
                    }
                    // This shared roll is reached by the boss, rare-keeper and room-type branches.
                    // The hoard and blight branches break out before it.
                    var c = EncounterLoot.Context(p, src, at, lvl, qty, rar, "dungeon-chest");
                    items.AddRange(EncounterLoot.Roll(Bias(kind), c, qn, rng));
                    // The coin weight is 2 for the boss cell and 1.5 otherwise, times gold. For
                    // example, a rare-keeper chest with a Gold affix of 0 gets 1.5 × 2 = 3.
                    if (boss || room == RoomType.Treasury || room == RoomType.BossRoom || RuleAt(cell) == "rare-keeper")
                    {
                        var pilk = EncounterLoot.Coins(lvl, (boss ? 2f : 1.5f) * gold, rng);
                        if (pilk != null) items.Add(pilk);
                    }
                    break;
                // Rack branches run in this order: the monoliths rule, the rune-racks rule, and
                // then racks chosen by room.
                case Src.Rack:
                    if (RuleAt(cell) == "monoliths")
                    {
                        // Monolith caches: more and better loot, a monolith unique and the warden's visage.
                        var cx = EncounterLoot.Context(p, src, at, lvl, qty, rar + 0.2f, "dungeon-chest");
                        cx.Monolith = true;
                        items.AddRange(EncounterLoot.Roll(Bias(EncounterLoot.Kind.Mixed), cx, 2, rng));
                        items.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Currency, cx, 1, rng));
                        // The monolith unique uses a tunable value, while the blight unique above
                        // uses K.
                        var uq = LootDrops.SourceUnique("monolith", lvl, rng, Tunables.Of("monolith.unique-chance"));
                        if (uq != null) items.AddRange(LootDrops.Materialize(cx, new List<LootDrops.Reward> { uq }, rng));
                        var vp = LootDrops.ItemPrefab("PT_FirstWardenVisage");
                        if (vp != null) items.Add(Stack(vp, 1));
                    }
                    else if (RuleAt(cell) == "rune-racks")
                    {
                        // Rune racks: currency, with the odd purse.
                        var cx = EncounterLoot.Context(p, src, at, lvl, qty, rar, "dungeon-rack");
                        // This gives 1 currency roll, with a 35% chance of a second.
                        items.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Currency, cx,
                            1 + (rng.NextDouble() < 0.35 ? 1 : 0), rng));
                        // Half of all rune racks also add coins at half weight times the gold
                        // multiplier.
                        if (rng.NextDouble() < 0.5)
                        {
                            var pilk = EncounterLoot.Coins(lvl, 0.5f * gold, rng);
                            if (pilk != null) items.Add(pilk);
                        }
                    }
                    else
                    {
                        // Racks in Armory and Burial rooms alternate weapons and armour by whether
                        // idx is even or odd. All other racks give materials.
                        var kr = room == RoomType.Armory || room == RoomType.Burial
                            ? (idx % 2 == 0 ? EncounterLoot.Kind.Weapons : EncounterLoot.Kind.Armour)
                            : EncounterLoot.Kind.Materials;
                        // The quantity here is 0, so the map's chest-quantity affix does not reach
                        // plain racks.
                        var cr = EncounterLoot.Context(p, src, at, lvl, 0f, rar, "dungeon-rack");
                        items.AddRange(EncounterLoot.Roll(Bias(kr), cr, 1, rng));
                    }
                    break;
                case Src.Urn:
                    // Any draw above 0.6 leaves the urn empty, so about 40% of urns give nothing.
                    if (rng.NextDouble() > 0.6) break;
                    var cu = EncounterLoot.Context(p, src, at, lvl, 0f, rar, "dungeon-breakable");
                    // Draws below 0.35 give coins, draws from 0.35 up to 0.7 give a currency roll,
                    // and the rest give materials.
                    double draw = rng.NextDouble();
                    if (draw < 0.35) { var pilk = EncounterLoot.Coins(lvl, 0.6f * gold, rng); if (pilk != null) items.Add(pilk); }
                    else if (draw < 0.7) items.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Currency, cu, 1, rng));
                    else items.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Materials, cu, 1, rng));
                    break;
                case Src.Breakable:
                    // The drop chance comes from the halls.breakable value. For example, 0.3 means
                    // roughly 30% of breakables give something.
                    if (rng.NextDouble() >= Halls.HallsDefs.K("halls.breakable")) break;
                    var cb = EncounterLoot.Context(p, src, at, lvl, 0f, rar, "dungeon-breakable");
                    // Picks below 0.45 give materials (45%), picks from 0.45 up to 0.7 give coins
                    // (25%), and the rest give currency (30%).
                    double pick = rng.NextDouble();
                    if (pick < 0.45) items.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Materials, cb, 1, rng));
                    else if (pick < 0.7) { var pilk = EncounterLoot.Coins(lvl, 0.5f * gold, rng); if (pilk != null) items.Add(pilk); }
                    else items.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Currency, cb, 1, rng));
                    break;
                case Src.Forge:
                    // Alloys by level: a stack of the highest tier reached, plus one lower tier.
                    var alloys = Alloys.Where(a => lvl >= a.Item1).ToList();
                    if (alloys.Count > 0)
                    {
                        var top = alloys[alloys.Count - 1];
                        // rng.Next(3, 7) gives 3 to 6 items, because the upper bound is exclusive.
                        items.Add(Stack(LootDrops.ItemPrefab(top.Item2), rng.Next(3, 7)));
                        // The lower tier is drawn from every reached entry except the last, with 2
                        // to 4 items.
                        if (alloys.Count > 1) { var low = alloys[rng.Next(alloys.Count - 1)]; items.Add(Stack(LootDrops.ItemPrefab(low.Item2), rng.Next(2, 5))); }
                    }
                    break;
                case Src.Vein:
                    // The richest ore reached, sometimes with a lower one on top.
                    var ores = Halls.HallsLoot.Ores(lvl);
                    if (ores.Count > 0)
                    {
                        var top = ores[ores.Count - 1];
                        var topEntry = LootDrops.ItemPrefab(top.Item1);
                        // Item3 and Item4 are an inclusive count range. For example, 2 and 5 give
                        // rng.Next(2, 6), which is 2 to 5 items.
                        if (topEntry != null) items.Add(Stack(topEntry, rng.Next(top.Item3, top.Item4 + 1)));
                        // 35% of veins with more than one reached ore add a stack from one of the
                        // entries before the top.
                        if (ores.Count > 1 && rng.NextDouble() < 0.35)
                        {
                            var any = ores[rng.Next(ores.Count - 1)];
                            var anyEntry = LootDrops.ItemPrefab(any.Item1);
                            if (anyEntry != null) items.Add(Stack(anyEntry, rng.Next(any.Item3, any.Item4 + 1)));
                        }
                    }
                    break;
            }
            // Every branch, including ones that rolled nothing, passes its list through this call
            // before returning.
            LootDrops.Unfiltered(items);
            return items;
        }

        // The kind a container rolls: the one asked for when it can drop for this player at the
        // map's level, otherwise Mixed, so the container still pays something.
        EncounterLoot.Kind Bias(EncounterLoot.Kind kind)
            => EncounterLoot.Available(kind, Player.m_localPlayer, Map?.Level ?? Level) ? kind : EncounterLoot.Kind.Mixed;

        // Rolled items spawn as fresh drops; an empty roll only shows the break effect.
        internal void Grant(Src s, int cell, int idx, Vector3 at)
        {
            var items = Roll(s, cell, idx, at);
            if (items.Count == 0) { Fx("vfx_corpse_destruction_small", at); return; }
            // The drop is spawned 0.6 m above the container position.
            LootDrops.SpawnFresh(at + Vector3.up * 0.6f, items);
            Fx("vfx_spawn_small", at);
        }

        /// <summary>
        /// The static flag makes repeat calls do nothing, so the handlers never stack up. They
        /// apply only when the kill position lies in a room whose run has started.
        /// </summary>
        internal static void HookLoot()
        {
            if (lootHooked) return;
            lootHooked = true;
            LootDrops.KillScope += ctx =>
            {
                var room = ctx != null ? At(ctx.Pos) : null;
                if (room == null || !room.HasRun) return;
                ctx.Rarity += room.Affixes.Rarity / 100f;
            };
            LootDrops.KillExtra += (ctx, items) =>
            {
                var room = ctx != null ? At(ctx.Pos) : null;
                if (room == null || !room.HasRun) return;
                // ExtraGear is a percent chance. For example, 20 gives a 20% chance of one extra
                // weapon or armour piece.
                var p = room.Affixes.ExtraGear / 100f;
                if (p <= 0f) return;
                // The ":hmap" suffix keeps this seed apart from other seeds derived from the same
                // event id.
                var rng = new System.Random(LootDrops.SeedOf(ctx.EventId + ":hmap"));
                if (rng.NextDouble() >= p) return;
                // The sub-context carries the kill's details but uses its own ":x" event id, a
                // quantity of 1 and a rarity of 0, so the extra piece does not inherit the kill's
                // quantity or rarity.
                var sub = new LootDrops.Context { Source = ctx.Source, EventId = ctx.EventId + ":x",
                    Pos = ctx.Pos, Level = ctx.Level, Gate = ctx.Gate, Biome = ctx.Biome, Quantity = 1f, Rarity = 0f };
                items.AddRange(EncounterLoot.Roll(rng.NextDouble() < 0.5 ? EncounterLoot.Kind.Weapons : EncounterLoot.Kind.Armour, sub, 1, rng));
            };
        }

        // A cell's secret is carried by its room.
        internal static HallMapSecrets.Kind SecretOf(PlacedCell c) => c?.Room?.Secret;
        /// <summary>
        /// This returns null when there is no plan, no cell, no room or no secret.
        /// </summary>
        internal HallMapSecrets.Kind SecretAt(int cell) => SecretOf(Plan?.Cell(cell));

        // Entering an unopened secret cell opens it: rewards are placed and the secret revealed.
        private void SecretTick(PlacedCell cell, List<Player> living)
        {
            // Only cells with a secret whose state is 0 can open. Writing "st" to 2 before the
            // rewards are placed makes every later tick for this cell return here.
            if (SecretOf(cell) == null || CellState(cell.Index) != 0) return;
            // The cell opens only when at least one of the given living players is inside its
            // hall.
            if (!living.Any(p => InHall(Local(p.transform.position), cell))) return;
            Z.Set(C(cell.Index, "st"), 2);
            PlaceRewards(cell);
            Reveal(cell);
            Plugin.Log?.LogInfo($"[Halls/maps] {RunId}: secret room {cell.Room.Secret.Id} in cell {cell.C},{cell.R} opened");
        }

        private void Reveal(PlacedCell cell)
        {
            var sk = SecretOf(cell);
            if (sk == null) return;
            Broadcast(FxKind.Message, Vector3.zero, 0f, 5f, "secret:" + sk.Id);
            // Both effects play one metre above the cell's centre, converted to world space.
            Fx("sfx_dungeon_enter", World(cell.At + Vector3.up));
            Fx("vfx_Potion_stamina_medium", World(cell.At + Vector3.up));
        }

        // Throne secret: the bosses of a boss room up to the map's level.
        private int SecretStart(PlacedCell cell, List<Vector3> bossAt)
        {
            // This returns the number of bosses queued. It is 0 when the secret is not a throne or
            // when no boss room fits the level.
            if (SecretOf(cell)?.Centre != "throne") return 0;
            // The seed depends only on the run and the cell index, so the same cell picks the same
            // boss room every time.
            var rng = new System.Random(LootDrops.SeedOf(RunId + ":throne:" + cell.Index));
            var pool = HallMapDefs.BossRoomsUpTo(Map?.Level ?? Level);
            if (pool.Count == 0) return 0;
            var roomDef = pool[rng.Next(pool.Count)];
            var bosses = Halls.HallsBosses.RoomBosses(roomDef.Id, roomDef.Biome);
            // Bosses gather at the first given boss position, or at the cell centre when none is
            // given.
            var at = bossAt.Count > 0 ? bossAt[0] : World(cell.At);
            int put = 0;
            for (int i = 0; i < bosses.Length; i++)
            {
                if (ZNetScene.instance?.GetPrefab(bosses[i]) == null) continue;
                // Boss 0 stands at the centre and each later boss stands 5 m out, turned i × 120°.
                // For example, boss 1 is at 120° and boss 2 at 240°. Skipped prefabs still use up
                // their index, so the angles of the others do not shift.
                var off = Quaternion.Euler(0f, i * 120f, 0f) * new Vector3(0f, 0f, i == 0 ? 0f : 5f);
                // The last argument grows by 0.4 for each boss, starting at 2.4.
                Queue(bosses[i], at + off, cell.Index, 4, Halls.HallsBosses.NativeOf(bosses[i]), 2.4f + i * 0.4f);
                put++;
            }
            Plugin.Log?.LogInfo($"[Halls/maps] {RunId}: Throne of the Nameless in cell {cell.C},{cell.R}: {string.Join(", ", bosses)} (from {roomDef.Id})");
            return put;
        }

        // Objects a secret places directly: a trader, a free anvil or a ring of veins.
        private IEnumerable<GameObject> SecretLive(PlacedCell cell)
        {
            var sk = SecretOf(cell);
            if (sk == null || ZNetScene.instance == null) yield break;
            var anchor = Ground(World(cell.At + new Vector3(0f, 0f, 3f)));
            var backToFront = Quaternion.Euler(0f, 180f, 0f);
            if (sk.Centre == "trader")
            {
                // A trader picked from the pool.
                var rng = new System.Random(LootDrops.SeedOf(RunId + ":trader:" + cell.Index));
                // Only traders whose prefab exists are candidates. The pick is seeded per run and
                // cell.
                var pool = Traders.Where(t => ZNetScene.instance.GetPrefab(t) != null).ToList();
                if (pool.Count == 0) yield break;
                yield return UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(pool[rng.Next(pool.Count)]), anchor, backToFront);
            }
            else if (sk.Centre == "anvil" && Anvil.Prefab != null)
            {
                // A runic anvil with a number of free actions.
                var a = UnityEngine.Object.Instantiate(Anvil.Prefab, anchor, backToFront);
                // The number of free actions is the secret's "actions" value, rounded and raised
                // to at least 1.
                Anvil.MakeFree(a, RunId, Mathf.Max(1, Mathf.RoundToInt(sk.K("actions"))));
                yield return a;
            }
            else if (sk.Centre == "veins")
            {
                // The vein count is rounded and clamped to between 1 and 40.
                foreach (var v in LodeVeins(cell, sk, Mathf.Clamp(Mathf.RoundToInt(sk.K("count")), 1, 40)))
                    yield return v;
            }
        }

        /// <summary>
        /// Vein kinds and spawn anchors are each shuffled with the cell's seed. Veins then take the
        /// shuffled kinds in turn, so with 3 kinds the fourth vein placed reuses the first kind.
        /// </summary>
        private IEnumerable<GameObject> LodeVeins(PlacedCell cell, HallMapSecrets.Kind k, int count)
        {
            var rng = new System.Random(LootDrops.SeedOf(RunId + ":lode:" + cell.Index));
            // The secret's own vein list, else every vein whose ore is not retired;
            // kinds without a prefab drop out.
            string[] src = k.Veins ?? Veins.All.Where(d => !Defs.RetiredMaterial(d.Ore)).Select(d => d.Id).ToArray();
            var kinds = src.Where(id => ZNetScene.instance.GetPrefab(id) != null)
                .OrderBy(_ => rng.Next()).ToList();
            if (kinds.Count == 0) yield break;
            var spots = HallMapLayouts.CellOf(cell).AnchorsWhere("spawn", t => HallMapTags.Anchor(t, cell.Ctx))
                .Select(a => a.Pos).OrderBy(_ => rng.Next()).ToList();
            // Missing spots are filled on widening rings; veins keep a 2.5 m clear disk.
            for (int i = spots.Count; i < count; i++)
            {
                // Extra points are added only up to count. Their radius cycles through 3, 5.2, 7.4
                // and 9.6 m by i % 4. For example, i = 1 gives an angle of about 2.4 rad at 5.2 m.
                var a = i * 2.39996f;                          // golden-angle spread
                var rr = 3f + (i % 4) * 2.2f;
                spots.Add(new Vector3(Mathf.Cos(a) * rr, 0f, Mathf.Sin(a) * rr));
            }
            var put = new List<Vector3>();
            foreach (var spot in spots)
            {
                if (put.Count >= count) break;
                // Any spot within 2.5 m of a vein already placed is skipped, so fewer than count
                // veins can appear.
                if (put.Any(q => (q - spot).sqrMagnitude < 2.5f * 2.5f)) continue;
                put.Add(spot);
                var kind = kinds[(put.Count - 1) % kinds.Count];
                yield return UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(kind),
                    Ground(World(cell.At + spot)), Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f));
            }
        }

        // Secret portal: carries the player between a cell and its detached pocket.
        internal void SecretPortal(HallMapProp prop, Player p)
        {
            var plan = Plan; var here = plan?.Cell(prop.Cell);
            if (here == null) return;
            // From a detached pocket the portal leads back to the cell it came from. From a normal
            // cell it leads to the first detached cell whose From equals this cell's index.
            PlacedCell to = here.Detached ? plan.Cell(here.From)
                : plan.Cells.FirstOrDefault(c => c.Detached && c.From == here.Index);
            if (to == null) return;
            Fx("vfx_odin_despawn", p.transform.position);
            Fx("sfx_dungeon_enter", p.transform.position);
            // There are three target points, each ending with the cell centre. A pocket is entered
            // 9 m back along -z, and a normal cell is entered 1.5 m back.
            MoveTo(to.Detached
                ? new[] { to.At + new Vector3(0f, 0f, -9f), to.At + new Vector3(2f, 0f, -9f), to.At }
                : new[] { to.At + new Vector3(0f, 0f, -1.5f), to.At + new Vector3(2f, 0f, 0f), to.At });
        }

        // Secret portal props: an opened portal secret gets its gate, a detached pocket its way back.
        private void SecretProps(PlacedCell cell, Transform root, int st)
        {
            var sk = SecretOf(cell);
            if (sk == null) return;
            // The gate, slot 0, appears only once the portal secret is opened (state 2). A
            // detached cell always gets its way back in slot 1, so a detached portal cell can hold
            // both.
            if (sk.Centre == "portal" && st == 2)
                props.Add(HallMapProp.Make(this, root, HmKind.SecretPortal, cell.Index, 0, PortalSpot, 180f,
                        new[] { "portal_wood" }, new Vector3(2.4f, 3.2f, 0.6f), 1f)
                    .Light(new Color(1f, 0.55f, 0.95f), 7f, 1.6f, 1.6f));
            if (cell.Detached)
                props.Add(HallMapProp.Make(this, root, HmKind.SecretPortal, cell.Index, 1, BackSpot, 0f,
                        new[] { "portal_wood" }, new Vector3(2.4f, 3.2f, 0.6f), 1f)
                    .Light(new Color(0.6f, 0.8f, 1f), 6f, 1.3f, 1.6f));
        }

        // "goblin" swag (gold), "throne" tribute (unique).
        internal static void HookSecretLoot()
        {
            // Each handler attaches only once. Secrets with a roster raise the kill's quantity by
            // their "loot" value, and a negative value is treated as 0.
            if (secretHooked) return;
            secretHooked = true;
            LootDrops.KillScope += ctx =>
            {
                var room = ctx != null ? At(ctx.Pos) : null;
                var sk = room != null && room.HasRun ? SecretOf(room.CellAt(ctx.Pos)) : null;
                if (sk?.Roster != null) ctx.Quantity += Mathf.Max(0f, sk.K("loot"));
            };
            LootDrops.KillExtra += (ctx, items) =>
            {
                var room = ctx != null ? At(ctx.Pos) : null;
                var sk = room != null && room.HasRun ? SecretOf(room.CellAt(ctx.Pos)) : null;
                if (sk == null) return;
                var rng = new System.Random(LootDrops.SeedOf(ctx.EventId + ":secret"));
                // The goblin check and the throne check are independent, so one kill can get both
                // gold and tribute.
                if (sk.Tag == "goblin")
                {
                    // Goblins stole from you: give the swag back.
                    var gold = EncounterLoot.Coins(ctx.Level, Mathf.Max(0f, sk.K("gold")), rng);
                    if (gold != null) items.Add(gold);
                }
                // Tribute needs a secret whose Id is "throne" and an event id ending in "#hu".
                // This differs from SecretStart, which checks Centre.
                if (sk.Id == "throne" && ctx.EventId != null && ctx.EventId.EndsWith("#hu"))
                {
                    // Tribute: the creature's table unique, else a unique treasure roll.
                    var pick = LootDrops.TableUnique(ctx.Creature, rng);
                    items.AddRange(LootDrops.Materialize(ctx, pick != null ? new List<LootDrops.Reward> { pick }
                        : LootDrops.TreasureRewards("unique", ctx, rng), rng));
                }
            };
        }
    }
}
