/*
 * Self-test coroutines and helpers for the passive-tree mod, each writing a result row through
 * `Line`. The merchant step narrows the player's known materials to a small starting set and
 * checks that merchant bases and visit stock are open to that player. It then restores the
 * materials. The chest step draws many seeded rewards per chest type and level and checks them
 * against each type's own filter. The ring step photographs a ring worn and dropped. The remaining
 * helpers spawn and strike dummies, call and clear minions, cast once and aim the camera for a
 * shot. Failure counters (`exBad`, `acBad`) are zeroed at the start of a step and reported in its
 * last line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gems;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree;

public static partial class SelfTest
{
    // --- Merchant re-gate --------------------------
    // Level 200 with only the starting materials known: what the
    // merchants lay out must be open to the player.

    private static IEnumerator MerchGate1106Step(Player p)
    {
        // `ErrStart` is paired with `ErrStop` in the closing line, which reports the errors seen
        // during this step; `exBad` is zeroed because that line reports it as the failure count.
        ErrStart();
        exBad = 0;

        Clear(p);
        Rows([]);
        p.SetGodMode(true);
        yield return ToArena(p);

        // Copies the player's real known materials so they can be put back once the gated checks
        // are done.
        var kept = new HashSet<string>(p.m_knownMaterial);
        p.m_knownMaterial.Clear();
        // Only prefabs that `ObjectDB` finds are added, and the shared item name is stored rather
        // than the prefab name; a missing prefab is skipped silently.
        foreach (var m in new[] { "Wood", "Stone", "Flint", "Resin", "LeatherScraps", "DeerHide", "Coal" })
        {
            var g = ObjectDB.instance.GetItemPrefab(m);
            if (g != null) p.m_knownMaterial.Add(g.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        }

        const int level = 200;

        // --- Ragn: every base either opens its craft or carries a
        //     world drop.
        {
            var bases = 0;
            var closed = 0;
            foreach (var cat in Encounters.Merchants.Cats)
            {
                foreach (var b in Encounters.Merchants.Bases(cat, p, level))
                {
                    bases++;

                    // A base counts as closed when it has a ring recipe, does not drop everywhere
                    // and the player lacks its full recipe. Otherwise any other ring base passes.
                    // Any other base is closed only if the player lacks its full recipe and no
                    // gear kind at this level has the same name. For example, a non-ring base with
                    // no known recipe and zero matching kinds adds one to `closed`.
                    if (RingRecipes.Craftable(b.name) && !Rings.DropsEverywhere(b.name)
                        && !Loot.LootDrops.FullRecipe(p, b.name)) { closed++; continue; }
                    if (Rings.Find(b.name) != null)               continue;

                    if (!Loot.LootDrops.FullRecipe(p, b.name)
                        && Loot.LootDrops.GearKinds(p, level, x => x.name == b.name).Count == 0)
                        closed++;
                }
            }
            // Passes only when at least one base was seen and none was closed, so an empty
            // merchant list fails instead of passing vacuously.
            Ex(bases > 0 && closed == 0,
               $"Ragn at level {level}: {bases} bases, {closed} with a closed recipe");
        }

        // --- Sigrid: her gear pool is narrowed by the opening filter,
        //     and every visit lays out only gear open to the player.
        {
            var pool     = Encounters.Sigrid.GearPool(level);
            var pickable = Encounters.OpenGear.Keep(pool);

            // The open filter must both leave something and remove something: 40 -> 12 passes,
            // while 40 -> 40 or 40 -> 0 fails.
            Ex(pickable.Count > 0 && pickable.Count < pool.Count, $"Sigrid's pool: {pool.Count} -> {pickable.Count} open");

            // Five separate visits, each given 0.8 s before the visit record is read back through
            // its ZDO.
            for (var n = 0; n < 5; n++)
            {
                var reply = Encounters.MerchantCommands.Sigrid(p);
                yield return W(0.8f);
                var visit = Encounters.SigridDirector.Read();
                var zdo = visit != null ? ZDOMan.instance.GetZDO(visit.Zdo) : null;
                // A missing visit is reported once, and the loop stops because no later stock
                // could be read either.
                if (zdo == null)
                {
                    Ex(false, "no visit: " + reply);
                    break;
                }

                // Only the first three stock entries that can carry rarity are judged; null
                // entries are dropped before `OpenTo` reads their prefab names.
                var gear = Encounters.Sigrid.ReadStock(zdo).Take(3)
                                     .Where(i => i != null && Rarity.CanHave(i)).ToList();
                var shut = gear.Where(i => !Encounters.Merchants.OpenTo(p, i, level))
                               .Select(i => i.m_dropPrefab.name).ToList();
                Ex(shut.Count == 0,
                   "Sigrid's gear " + string.Join(AgComma, gear.Select(i => i.m_dropPrefab.name).ToArray())
                   + ": closed [" + string.Join(AgComma, shut.ToArray()) + "]");
            }
        }

        // --- An iron sword is not open while no iron is known.
        var sword  = ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>().m_itemData.Clone();
        // The clone is given the iron sword's drop prefab so `OpenTo` judges it like a merchant
        // stock item that carries one.
        sword.m_dropPrefab = ObjectDB.instance.GetItemPrefab("SwordIron");
        Ex(!Encounters.Merchants.OpenTo(p, sword, level), "an iron sword is not offered without iron known");

        // Restores the saved materials before the room merchant check, so that check and later
        // steps run with the player's real knowledge.
        p.m_knownMaterial.Clear();
        foreach (var mat in kept) p.m_knownMaterial.Add(mat);

        // --- The map merchant: eight rooms at any level -------
        {
            // The same shop is built at levels 1 and 200, and both must give exactly eight rooms;
            // the count of distinct ids is only reported, not checked.
            var low  = PassiveTree.Encounters.HallMaps.HallMapShop.Make("t8", 3, 1);
            var high = PassiveTree.Encounters.HallMaps.HallMapShop.Make("t8", 3, 200);
            Ex(low.Count == 8 && high.Count == 8,
               $"the room merchant lays out 8 rooms at any level: {low.Count}, {high.Count} ({high.Select(r => r.Id).Distinct().Count()} different)");
        }

        Clear(p);
        Rows([]);

        Line($"  merchgate1106: {(exBad == 0 ? "OK" : $"{exBad} FAIL(s)")}; errors: {ErrStop()}");
    }

    /// <summary>
    /// Health is reset to 3000 before every strike, so repeated strikes measure single hits rather
    /// than wearing the target down; the hit is unarmed and attributed to the player.
    /// </summary>
    private static void MaStrike(Player p, Character t, HitData.DamageTypes d)
    {
        if (t == null) return;
        t.SetHealth(3000f);
        var h = new HitData { m_skill = Skills.SkillType.Unarmed, m_point = t.GetCenterPoint(),
                              m_dir = p.transform.forward, m_damage = d };
        h.SetAttacker(p);
        t.Damage(h);
    }

    private static Character MaDummy(Player p, float side)
    {
        var fwd = p.transform.forward;
        // Spawns 3 m ahead of the player, shifted sideways by `side`, facing back toward the
        // player.
        var c = RcSpawn("Greydwarf", p.transform.position + fwd * 3f + p.transform.right * side, -fwd);
        if (c == null) return null;
        c.SetMaxHealth(3000f);
        c.SetHealth(3000f);
        Calm(new List<Character> { c });
        // Damage modifiers are reset to the struct default, so what a strike deals isn't changed
        // by the creature's own resistances.
        c.m_damageModifiers = default;
        return c;
    }

    /// <summary>
    /// Returns 0 for a cell that has no entry in `Fed`.
    /// </summary>
    private static int MaFed(Gems.Cell c) =>
        Gems.GemRuntime.Fed.TryGetValue(c.Id, out var m) ? m : 0;

    /// <summary>
    /// With no weapon, the hit carries 10 blunt damage; otherwise the weapon's own damage is used.
    /// </summary>
    private static GemEvent MeHit(Player p, Character foe, ItemDrop.ItemData w, int action) => new()
    {
        Kind = TriggerEvent.Hit,
        Target = foe,
        Pos = foe.GetCenterPoint(),
        Weapon = w,
        Action = action,
        HasHit = true,
        HitDamage = w != null ? w.GetDamage() : new HitData.DamageTypes { m_blunt = 10 },
    };

    // --- Meta Icons + Meta Energy -------------------------
    // Each category icon loads and the tree window draws it; the wiki knows
    // triggered skills; both categories have their keys.
    private static IEnumerator MetaIcons1210Step(Player p)
    {
        int bad = 0;
        foreach (var name in MetaIcons1210)
        {
            var icon = $"v2:{name}";
            var sprite = UI.IconRegistry.Maybe(icon);
            // An icon counts as loaded only with a sprite, a texture and a non-zero width.
            var loaded = sprite != null && sprite.texture != null && sprite.rect.width > 0f;
            var passive = UI.UiKit.MasteryIcon(new Node
            {
                Id = $"selftest-metaicon-{name}",
                Name = name,
                Icon = icon,
                Size = NodeSize.Small,
            });
            // The tree window must return the very same sprite object for a small node with this
            // icon; a different sprite with the same picture still fails. An icon failing both
            // checks adds only one to `bad`.
            var used = loaded && passive == sprite;
            if (!loaded || !used) bad++;
            Line($"  {icon}: {(loaded ? $"loaded {sprite.rect.width}px" : "! FAIL missing resource")}, tree window draws it: {(used ? "yes" : "! FAIL no")}");
            // Waits one frame per icon.
            yield return null;
        }

        var wiki = Wiki.Terms.Exists(t => t.Key == "triggered-skills");
        var marked = Wiki.Mark("20% increased damage with triggered skills");
        // Both the article and the marked text must mention the key; a null mark fails.
        var wikiOk = marked != null && marked.Contains("triggered-skills");
        if (!wiki || !wikiOk) bad++;
        Line($"  wiki triggered-skills: article {(wiki ? "yes" : "! FAIL no")}, row marked: {(wikiOk ? "yes" : "! FAIL no")} ({marked})");

        var category = TreeWords.Key("Triggered Skills");
        var energy = TreeWords.Key("Meta Energy");
        // Both category keys must match exactly, suffix included.
        var keysOk = category == "cat.triggered-skills.u" && energy == "cat.meta-energy.u";
        if (!keysOk) bad++;
        Line($"  category keys: {category}, {energy}{(keysOk ? "" : "  ! FAIL")}");

        Line($"  metaicons1210: {(bad == 0 ? "OK" : $"{bad} problem(s)")}");
    }

    // --- Mimic chest rewards -----------------------------
    // Every chest type at three levels: what it gives must clear that
    // type's own filter, and an alloy chest gives no retired alloy.
    private static IEnumerator MimicRewards1209Step(Player p)
    {
        ErrStart();
        acBad = 0;
        Clear(p);
        yield return W(0.1f);
        Loot.LootCatalog.Ensure();

        // A fixed seed makes every run draw the same reward sequence.
        var rng = new System.Random(1209);
        // Chest types are taken from the first 512 variants, de-duplicated and sorted so rows
        // always print in the same order.
        var types = Enumerable.Range(0, 512).Select(i => MimicChests.Variant(i))
                              .Select(v => v.Item1).Distinct().OrderBy(s => s).ToList();
        foreach (var type in types)
        {
            foreach (var lvl in new[] { 20, 100, 250 })
            {
                var ctx = new Loot.LootDrops.Context
                {
                    Source   = "dungeon-chest",
                    Level    = lvl,
                    Quantity = 1f,
                    Gate     = p,
                    Pos      = new Vector3(0f, 5000f, 0f),
                };
                var given = new List<string>();
                var empty = 0;
                var kept  = true;
                // 200 draws per type and level; a null reward or prefab counts as empty, not as a
                // failure.
                for (var i = 0; i < 200; i++)
                {
                    var r = Loot.LootExt.OfType(type, ctx, rng);
                    if (r?.Prefab == null) { empty++; continue; }
                    given.Add(r.Prefab.name);

                    // Every piece a type gives must clear that type's own
                    // filter - a glyph is a known glyph, anything else a
                    // piece `Kept` accepts.
                    kept &= type == "glyphs"
                        ? RunicCraft.Defs.Glyph(r.Prefab.name) != null
                        : Loot.LootDrops.Kept(type, r);
                }

                // Jewellery with no kind this character can get gives
                // nothing, by design.
                var gearKinds = type == "jewellery"
                    ? Loot.LootDrops.GearKinds(p, lvl, go => Loot.LootDrops.Kept(type, new Loot.LootDrops.Reward { Prefab = go, Gear = true })).Count
                    : -1;

                // `gearKinds` is -1 for every type except jewellery, so only jewellery with zero
                // obtainable kinds is skipped here.
                if (gearKinds == 0)
                {
                    Line($"  {type} at level {lvl}: no recipe of it known to the test character - nothing, by design");
                    continue;
                }

                // Fails if nothing at all was given or if any single draw missed the type's
                // filter; the four most frequent prefabs are listed for diagnosis.
                Ac(given.Count > 0 && kept,
                   $"{type} at level {lvl}: {given.Count} given, {empty} empty, " +
                   string.Join(" ", given.GroupBy(x => x).OrderByDescending(g => g.Count()).Take(4)
                                         .Select(g => $"{g.Key}={g.Count()}")));

                if (type == "alloys")
                {
                    // Every alloy drawn must carry the `PT_Alloy` prefix and must not be retired.
                    Ac(given.All(id => id.StartsWith("PT_Alloy") && !RunicCraft.Defs.RetiredMaterial(id)),
                       $"alloys at level {lvl}: alloys only, none retired");
                }
            }
        }

        // The treasure map.
        var map = Loot.LootDrops.TreasureRewards("alloys", new()
        {
            Source = "chest", Level = 120, Quantity = 1f,
        }, rng);
        // Null prefabs are allowed here; only a named retired alloy fails.
        Ac(map.All(r => r.Prefab == null || !RunicCraft.Defs.RetiredMaterial(r.Prefab.name)),
           "an alloy treasure map gives no retired alloy: " + string.Join(", ", map.Select(r => r.Prefab?.name)));

        Line($"  mimicrewards1209: {(acBad == 0 ? "OK" : $"{acBad} FAIL(s)")}; errors: {ErrStop()}");
    }

    // --- Minion helpers -----------------------------------------

    private static bool EliteStaff(string id)
    {
        // Uses the call definition if there is one, then the vanilla entry, and returns false when
        // neither exists.
        var call = StarterStaves.CallOf(id);
        if (call == null) return StarterStaves.VanillaOf(id)?.Elite ?? false;
        return call.Elite;
    }

    private static void Unsummon(IEnumerable<Character> list)
    {
        // Iterates a copy, since destroying characters may change the source list; null entries
        // and characters without a valid view are left alone.
        foreach (var c in list.ToList())
        {
            if (c == null) continue;
            var zv = c.GetComponent<ZNetView>();
            if (zv != null && zv.IsValid())
            {
                zv.ClaimOwnership();
                ZNetScene.instance.Destroy(c.gameObject);
            }
        }
    }

    private static IEnumerator Cam(Vector3 from, Vector3 at, string shot, float fov = 0f)
    {
        if (GameCamera.instance == null) yield break;
        var cam = GameCamera.instance.transform;
        var was = GameCamera.instance.enabled;
        // The game camera is disabled so the manual position survives until the shot; a `fov` of 0
        // keeps the current field of view.
        GameCamera.instance.enabled = false;
        var main = Camera.main;
        // 65 is only a fallback when there is no main camera, and then nothing is changed or
        // restored.
        var oldFov = main != null ? main.fieldOfView : 65f;
        if (main != null && fov > 0f) main.fieldOfView = fov;
        cam.position = from;
        cam.LookAt(at);
        yield return Shot(shot, ArenaBumpsMax);
        if (main != null) main.fieldOfView = oldFov;
        GameCamera.instance.enabled = was;
    }

    /// <summary>
    /// Filters out destroyed and dead characters from the HUD list.
    /// </summary>
    private static List<Character> Mine(Player p) =>
        UI.MinionHud.Mine(p).Where(c => c != null && !c.IsDead()).ToList();
}
