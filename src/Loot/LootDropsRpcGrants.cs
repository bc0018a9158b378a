/*
 * Awards kill and chest loot. The CharacterDrop.OnDeath patch runs on the dead creature's owner,
 * claims the kill once through a ZDO flag and works out source, level and modifiers. It then
 * either grants locally or sends those fields by routed RPC to the killer's client, where Grant
 * rolls, filters and spawns the loot. Grant and Chest both seed their Random from the event id
 * through Seed, so the same kill or chest id always rolls the same items. Register binds the RPC
 * handler once per ZRoutedRpc instance, at game start and before each send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.Gems;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Loot;

/// Kill relay, death and start patches, and chests.
public static partial class LootDrops
{
    /// Rolls and spawns the loot of one kill on the local player's client.
    /// The event id seeds the roll, so the same kill rolls the same loot.
    static void Grant(string source, string eventId, Vector3 pos, int level, int stars, string prefab,
        float mods = 0f, bool corrupted = false, bool noGear = false, bool monolith = false)
    {
        // Loot is rolled only where a local player exists; a peer without one returns at once.
        var me = Player.m_localPlayer;
        if (me == null || LootSystem.Disabled)
        {
            return;
        }

        var ctx = KillContext(me, source, eventId, pos, Heightmap.FindBiome(pos), level, stars,
            prefab, mods, corrupted, noGear, monolith);
        // Subscribers get the same context object the roll then reads. The seed is taken
        // afterwards, from its EventId.
        KillScope?.Invoke(ctx);
        var rng = new System.Random(Seed(ctx.EventId));
        var items = Materialize(ctx, Roll(ctx, rng), rng);
        // KillExtra sees the materialized list before the loot filter removes anything.
        KillExtra?.Invoke(ctx, items);

        // the player's loot filter drops what it blocks
        Unfiltered(items);
        if (items.Count == 0)
        {
            return;
        }

        Spawn(pos, items);
        Plugin.Log?.LogInfo($"[Лут] {ctx.Source} {prefab} ур.{ctx.Level} ★{stars}: {items.Count} наград");
    }

    /// <summary>
    /// This is a stable 31-multiplier string hash. unchecked lets overflow wrap instead of
    /// throwing, and null hashes like an empty string to 17. For "ab": 17*31+97 = 624, then
    /// 624*31+98 = 19442.
    /// </summary>
    static int Seed(string s)
    {
        unchecked
        {
            var h = 17;
            foreach (var c in s ?? "")
            {
                h = h * 31 + c;
            }

            return h;
        }
    }

    internal static int SeedOf(string s) => Seed(s);

    const string Rpc = "PT_LootKill";
    /// <summary>
    /// The stored instance lets a new ZRoutedRpc get the handler again while repeated calls on the
    /// same instance do nothing.
    /// </summary>
    static ZRoutedRpc registered;

    static void Register()
    {
        if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance)
        {
            return;
        }

        // fields added later are read only when the sender wrote them
        ZRoutedRpc.instance.Register<ZPackage>(Rpc, (_, pkg) =>
        {
            try
            {
                var source = pkg.ReadString();
                var eventId = pkg.ReadString();
                var pos = pkg.ReadVector3();
                var level = pkg.ReadInt();
                var stars = pkg.ReadInt();
                var prefab = pkg.ReadString();
                // Trailing fields are read only if bytes remain, so a sender that wrote fewer gets
                // 0 and false. The read order must match the writes in the death patch.
                var mods = pkg.GetPos() < pkg.Size() ? pkg.ReadSingle() : 0f;
                var corrupted = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
                var noGear = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
                var monolith = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
                Grant(source, eventId, pos, level, stars, prefab, mods, corrupted, noGear, monolith);
            }
            catch (Exception e)
            {
                LogOnce.Say("[Лут]", "награда с другого пира: " + e.Message, true);
            }
        });
        registered = ZRoutedRpc.instance;
    }

    /// <summary>
    /// The cache behind RecipesOf, cleared whenever the ObjectDB instance changes.
    /// </summary>
    static readonly Dictionary<string, List<Recipe>> recipesOf = new();

    /// An extra suffix for a kill's event id, per creature.
    public static Func<Character, string> KillTag;

    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.OnDeath))]
    static class OnDeath
    {
        static void Postfix(CharacterDrop __instance)
        {
            try
            {
                var ch = __instance != null
                    ? (__instance.m_character != null ? __instance.m_character : __instance.GetComponent<Character>())
                    : null;
                // No loot is given for players, tamed or summoned creatures, monolith boss
                // minions, burial ship mobs, or halls bosses outside the room map.
                if (ch == null || ch.IsPlayer() || ch.IsTamed() || TamingHunting.IsSummoned(ch)
                    || MonolithBoss.IsMinion(ch) || BurialShip.IsMob(ch)
                    || (HallsBosses.Is(ch) && !HallsBosses.InRoomMap(ch)))
                {
                    return;
                }

                // Guards of a monolith that is not corrupt roll with the monolith flag set.
                var warded = MonolithGuards.GuardKeyOf(ch) != null && !MonolithGuards.GuardOfCorrupt(ch);

                // kills in blight or corrupted ground roll as corrupted
                var blighted = BlightMist.IsBlighted(ch) || CorruptMap.InsideAny(ch.transform.position);
                var nv = ch.m_nview;
                // Only the owner of the creature's network view proceeds, so a single peer handles
                // each death.
                if (nv == null || !nv.IsValid() || !nv.IsOwner())
                {
                    return;
                }

                var z = nv.GetZDO();
                // The flag is set before the Disabled check, so a kill made while loot is disabled
                // is claimed and never awarded later.
                if (z == null || z.GetBool(DoneKey))
                {
                    return;
                }

                z.Set(DoneKey, true);
                if (LootSystem.Disabled)
                {
                    return;
                }

                // Without a credited killer the claimed kill gives nothing.
                var killer = KillCredit.OfKill(ch);
                if (killer == null)
                {
                    return;
                }

                var stars = CreatureStars.Of(ch);
                var isHallsBoss = HallsBosses.Is(ch);
                // A real boss or halls boss counts as "boss", a starred creature as "elite" and
                // anything else as "creature"; a two-star wolf, say, is an elite.
                var source = CreatureStars.RealBoss(ch) || isHallsBoss
                    ? "boss"
                    : stars > 0
                        ? "elite"
                        : "creature";

                var level = CreatureLevels.Combat(ch);

                var prefab = Utils.GetPrefabName(ch.gameObject);
                if (isHallsBoss)
                {
                    // halls bosses roll as the creature they were made from
                    prefab = HallsBosses.DonorOf(prefab);
                }

                var tag = LootDrops.KillTag != null ? LootDrops.KillTag(ch) ?? "" : "";
                // The modifier reward share is scaled by StarScale for every creature except real
                // bosses, halls bosses included.
                var mods = RarityRoll.ModRewardShare(ch, 8) * (CreatureStars.RealBoss(ch) ? 1f : LootDifficulty.StarScale);
                // the killer's own client rolls the loot
                if (killer != Player.m_localPlayer)
                {
                    // Registering before the send keeps this peer's handler bound as well.
                    Register();
                    var pkg = new ZPackage();
                    pkg.Write(source);
                    // The same event id is used on both paths, so the killer's client seeds
                    // identically to a local grant.
                    pkg.Write("kill:" + z.m_uid + tag);
                    pkg.Write(ch.transform.position);
                    pkg.Write(level);
                    pkg.Write(stars);
                    pkg.Write(prefab);
                    pkg.Write(mods);
                    pkg.Write(blighted);
                    // Kills never set noGear.
                    pkg.Write(false);
                    pkg.Write(warded);
                    // The package goes to the peer owning the killer's network view.
                    ZRoutedRpc.instance?.InvokeRoutedRPC(killer.GetOwner(), Rpc, pkg);
                    return;
                }

                Grant(source, "kill:" + z.m_uid + tag, ch.transform.position, level,
                    stars, prefab, mods, blighted, false, warded);
            }
            catch (Exception e)
            {
                LogOnce.Say("[Лут]", "награда за убийство: " + e.Message, true);
            }
        }
    }

    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    static class OnGameStart
    {
        static void Postfix() => Register();
    }

    /// Fills a chest once with its loot; what doesn't fit drops beside it.
    internal static void Chest(Container c)
    {
        try
        {
            if (c == null || LootSystem.Disabled)
            {
                return;
            }

            var nv = c.m_nview;
            var z = nv != null ? nv.GetZDO() : null;
            if (z == null || z.GetBool(DoneKey))
            {
                return;
            }

            // claimed before any roll, so it is filled once
            z.Set(DoneKey, true);

            // The local player is the gate. If there is none, TableAllows refuses gear entries.
            var p = Player.m_localPlayer;
            // Chests above y 3000 use the dungeon-chest source and pass that height to currency
            // origin checks.
            var dungeon = c.transform.position.y > 3000f;
            var biome = WorldChests.BiomeOf(c);
            var ctx = ChestContext(p, dungeon, biome, c.transform.position, "chest:" + z.m_uid);
            ctx.Chest = Utils.GetPrefabName(c.gameObject);

            // one ZDO-id seed per chest
            var rng = new System.Random(Seed(ctx.EventId));
            var items = Materialize(ctx, Roll(ctx, rng), rng);
            var inv = c.GetInventory();
            foreach (var it in items)
            {
                // Each item is passed to Identify.Birth before it is stored.
                Identify.Birth(it);
                // Items that do not fit are dropped one unit above the chest.
                if (!inv.AddItem(it))
                {
                    ItemDrop.DropItem(it, it.m_stack, c.transform.position + Vector3.up, Quaternion.identity);
                }
            }

            // The container is saved only when something was added.
            if (items.Count > 0)
            {
                c.Save();
            }
        }
        catch (Exception e)
        {
            LogOnce.Say("[Лут]", "сундук подземелья: " + e.Message, true);
        }
    }

    /// <summary>
    /// Level comes from the biome alone. Quantity is 1 plus the chest quantity stat and rarity is
    /// the chest rarity stat, both floored at 0, so without progress stats they are 1 and 0.
    /// </summary>
    internal static Context ChestContext(Player p, bool dungeon, Heightmap.Biome biome, Vector3 pos, string eventId)
    {
        var st = Progress.Current?.Stats;
        return new Context
        {
            Source = dungeon ? "dungeon-chest" : "chest",
            EventId = eventId,
            Pos = pos,
            Level = BiomeLevels.Of(biome),
            Gate = p,
            Biome = biome.ToString(),
            Quantity = 1f + Mathf.Max(0f, st?.Get(Stat.ChestQuantityPct) ?? 0f),
            Rarity = Mathf.Max(0f, st?.Get(Stat.ChestRarityPct) ?? 0f)
        };
    }
}
