/*
 * Gives other mods access to the gem system: they can read the catalogue and the local player's
 * sockets, register new gems, fire custom trigger events and hand out gem items. Register passes a
 * CustomGem to Check, which validates every field and builds a GemDef; only then does the def go
 * to GemCatalog.Register. A technique with MakeAttack also adds an alternative-attack provider,
 * and an effect gets a hand in SpellGems. The def's delegates close over the mod's own callbacks,
 * and ExtGem finds its def by id at call time. Several word lists are paired by index with enum
 * arrays, so each pair must keep the same length and order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using PassiveTree;
using PassiveTree.Gems;
namespace Selnotix.Api
{
    /// <summary>Mods' gems (<see cref="Gems.Register"/>).</summary>
    public static class Gems
    {
        /// <summary>The ids of the gems socketed in the local player's knowledge, slot by slot.</summary>
        public static IReadOnlyList<string> Socketed => Player.m_localPlayer == null
            ? new List<string>()
            : GemPlayer.State.Cells.Values.Where(g => g != null).Select(g => g.Def.Id).ToList();

        /// <summary>The number of slots the local player has open.</summary>
        public static int OpenCells => Player.m_localPlayer == null ? 0 : GemPlayer.State.Unlocked.Count;

        /// <summary>The word of this event in <see cref="CustomGem.Event"/> and <see cref="GemFire.Event"/>.</summary>
        internal static string EventName(TriggerEvent k)
        {
            // PovKinds and PovEvents are paired by index, so a kind's position in one gives its
            // word in the other: TriggerEvent.Block is at 2 and gives "block". A kind not in the
            // list, such as Custom, gets -1 and so an empty string.
            var i = Array.IndexOf(PovKinds, k);
            return i < 0 ? "" : PovEvents[i];
        }

        /// <summary>Everyone's gems, built-in and mods'.</summary>
        public static IReadOnlyList<GemInfo> Catalog => GemCatalog.All.Select(Info).ToList();

        /// <summary>The gem of that id, built-in or a mod's.</summary>
        public static GemInfo Find(string id)
        {
            // An unknown id gets null from the catalogue and is passed on as null, with no GemInfo
            // built.
            var d = GemCatalog.Find(id);
            return d == null ? null : Info(d);
        }

        /// <summary>The ids of the gems mods added.</summary>
        public static IReadOnlyList<string> Registered =>
            GemCatalog.All.Where(d => d.Ext != null).Select(d => d.Id).ToList();

        /// <summary>Whether this gem is one a mod added.</summary>
        public static bool IsRegistered(string id) => GemCatalog.Find(id)?.Ext != null;

        private static GemInfo Info(GemDef d) => new GemInfo
        {
            Id = d.Id, Name = GemCatalog.Name(d), Role = (GemRole)d.Role,
            Tags = GemCatalog.TagsOf(d.Tags).Select(GemCatalog.TagWord).ToList(),
            External = d.Ext != null,
        };

        /// <summary>Registers a gem: a trigger, an effect, a support or an aura. The id is checked
        /// and put under your mod's name. <c>false</c> (and a warning) when it could not be.</summary>
        public static bool Register(CustomGem gem)
        {
            // Check returns null on success and sets def. Only then may the catalogue refuse the
            // def, and it reports its reason through the same variable.
            var why = Check(gem, out var def);
            if (why == null) GemCatalog.Register(def, out why);
            // The null-conditional is needed because this branch is also reached when gem itself
            // is null and Check answered "no gem".
            if (why != null) { PassiveTree.Plugin.Log?.LogWarning($"[API] Gems {gem?.Id}: {why}"); return false; }
            if (gem.Role == GemRole.Technique && gem.MakeAttack != null)
            {
                // The fields are copied into locals so the provider's lambdas capture these values
                // rather than the CustomGem, and later changes to the gem object do not reach the
                // provider.
                var id = gem.Id;
                var applies = gem.AppliesTo;
                var make = gem.MakeAttack;
                var name = gem.Name;
                // The provider id is "gem:" plus the gem id, and it is primary only when the gem
                // replaces the Attack slot. Because it persists, it stays registered, but Applies
                // answers true only while GemTechniques.On reports the gem and the mod's
                // AppliesTo, if given, accepts the item. The second argument is ignored.
                AltAttacks.Add(new AltAttacks.Provider
                {
                    Id = "gem:" + id,
                    Primary = def.Replaces == ActionSlot.Attack,
                    GemId = def.Id,
                    Applies = (it, s) => GemTechniques.On(id) && (applies == null || applies(it)),
                    Make = (it, own) => make(it, own),
                    Name = () => name,
                });
            }
            // Only effects get a hand in SpellGems, keyed by the def's id; triggers, supports,
            // auras and techniques skip this step.
            if (gem.Role == GemRole.Effect) SpellGems.AddHand(def.Id);
            PassiveTree.Plugin.Log?.LogInfo($"[API] Gems: {gem.Id} registered ({gem.Role})");
            Pov.Mark("gems");
            return true;
        }

        /// <summary>Calls the triggers listening to this event, as though it had happened here: the
        /// player defaults what the info leaves empty.</summary>
        public static int Fire(string eventName, GemFire info = null)
        {
            var p = Player.m_localPlayer;
            // With no local player or an empty event name, nothing is built and no trigger runs.
            if (p == null || string.IsNullOrEmpty(eventName)) return 0;
            // A null info counts as one with every field left empty, so each value below falls
            // back to the player's own.
            info = info ?? new GemFire();
            // The position is Point if given, else the target's position, else the player's. The
            // weapon defaults to the player's current weapon, and Boss is worked out from the
            // target, so a null target is never a boss.
            var e = new GemEvent
            {
                Kind = TriggerEvent.Custom, Custom = eventName, Target = info.Target,
                Pos = info.Point ?? (info.Target != null ? info.Target.transform.position : p.transform.position),
                Weapon = info.Weapon ?? p.GetCurrentWeapon(),
                Projectile = info.Projectile, Attacker = info.Attacker,
                Crit = info.Crit, HasHit = info.Hit.HasValue, HasIncoming = info.Incoming.HasValue,
                DeathMaxHp = info.CorpseMaxHealth, BleedLeft = info.BleedLeft, Action = info.Action,
                Boss = info.Target != null && info.Target.IsBoss(),
            };
            // Hit damage and incoming damage are copied only when set; HasHit and HasIncoming tell
            // readers whether these fields hold real values.
            if (info.Hit.HasValue) e.HitDamage = info.Hit.Value;
            if (info.Incoming.HasValue) e.Incoming = info.Incoming.Value;
            // An exception thrown by any listening trigger is reported through Guard and counted
            // as 0. Otherwise the caller gets whatever count GemRuntime.Fire returns.
            try { return GemRuntime.Fire(e); }
            catch (Exception ex) { Guard.Report($"gems: event {eventName}", ex); return 0; }
        }

        /// <summary>The last rank a gem has, 0 for an unknown one.</summary>
        public static int MaxLevel(string id) => GemCatalog.Find(id)?.TopRank ?? 0;

        /// <summary>Gives a gem of that id and rank to the player (the local one by default): into the
        /// inventory, or dropped before them when it is full. <c>false</c> for an unknown or granted gem.</summary>
        public static bool Give(string id, int rank = 1, Player player = null)
        {
            var def = GemCatalog.Find(id);
            var p = player ?? Player.m_localPlayer;
            // Unknown ids, a missing player and granted gems are all refused before any item is
            // made.
            if (def == null || p == null || def.IsGranted) return false;
            // The rank is clamped to 1..TopRank, so 0 or a negative rank becomes 1, and 99 on a
            // gem whose TopRank is 5 becomes 5. Each call makes a new instance id.
            var item = GemItems.ItemOf(new GemInstance
            {
                Def = def, Iid = GemInstance.NewIid(), Rank = Mathf.Clamp(rank, 1, def.TopRank), Rev = 3,
            });
            // If no item can be made for the instance, nothing is given and the caller gets false.
            if (item == null) return false;
            var inv = p.GetInventory();
            // When the inventory is missing or AddItem fails, one item is dropped a step in front
            // of the player and one unit up. The call still returns true, because the gem was
            // handed out either way.
            if (inv != null && inv.AddItem(item)) return true;
            ItemDrop.DropItem(item, 1, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
            return true;
        }

        // intake ---------------------------------------------------------------------------

        // the mod's namespace — `author.mod` at least, letters/digits/dashes; checked so two mods'
        // gems cannot clash, nor impersonate another mod's
        private static readonly Regex IdRule = new Regex("^[a-z0-9]+(\\.[a-z0-9-]+)+$");

        // a param name
        private static readonly Regex ParamRule = new Regex("^[a-z][a-z-]*$");

        // {param} where the text shows a number
        private static readonly Regex Holder = new Regex(@"\{([a-z\-]+)\}");

        // the words PoV's events have, in PoV's order (the enum)
        private static readonly string[] PovEvents = { "hit", "crit", "block", "parry",
            "kill-burning", "kill-bleeding", "ignite", "shock", "freeze" };
        /// <summary>
        /// Must stay the same length and order as PovEvents, because both EventName and the trigger
        /// case in Check look up one array by the other's index.
        /// </summary>
        private static readonly TriggerEvent[] PovKinds = { TriggerEvent.Hit, TriggerEvent.Crit, TriggerEvent.Block,
            TriggerEvent.Parry, TriggerEvent.KillBurning, TriggerEvent.KillBleeding, TriggerEvent.Ignite,
            TriggerEvent.Shock, TriggerEvent.Freeze };

        /// <summary>
        /// SlotWords and SlotKinds are paired by index: "alt-attack" at 1 gives
        /// ActionSlot.AltAttack.
        /// </summary>
        private static readonly string[] SlotWords = { "attack", "alt-attack", "block-sprint", "block-alt" };
        private static readonly ActionSlot[] SlotKinds = { ActionSlot.Attack, ActionSlot.AltAttack, ActionSlot.BlockSprint, ActionSlot.BlockAlt };

        // the context words an event gives and a spell needs, and the mask of each
        private static readonly string[] CtxWords = { "target", "position", "weapon", "projectile", "incoming", "death", "bleed", "crit" };
        /// <summary>
        /// Paired by index with CtxWords: "bleed" at 6 gives Ctx.BleedLeft.
        /// </summary>
        private static readonly Ctx[] CtxFlags = { Ctx.Target, Ctx.Position, Ctx.Weapon, Ctx.Projectile, Ctx.Incoming, Ctx.Death, Ctx.BleedLeft, Ctx.Crit };

        // PoV's own auras, by their words — the looks a mod's aura may take
        private static readonly HashSet<string> PovLooks = new HashSet<string>
        {
            "rune-aura", "poison-aura", "renewal-aura", "endurance-aura", "activate-aura",
            "activate-air-aura", "effect-retort", "effect-rain", "aura-curses", "block-aura",
        };

        // the words of the damage types a spell takes
        private static readonly string[] TypeWords = { "blunt", "slash", "pierce", "fire", "frost",
            "lightning", "poison", "spirit" };
        /// <summary>
        /// Paired by index with TypeWords: "frost" at 4 gives HitData.DamageType.Frost.
        /// </summary>
        private static readonly HitData.DamageType[] TypeFlags = { HitData.DamageType.Blunt,
            HitData.DamageType.Slash, HitData.DamageType.Pierce, HitData.DamageType.Fire,
            HitData.DamageType.Frost, HitData.DamageType.Lightning, HitData.DamageType.Poison,
            HitData.DamageType.Spirit };

        // the params a kind sets through its own fields, so a mod's list cannot disagree with them
        private static readonly HashSet<string> TriggerOwn = new HashSet<string> { "gain", "energy", "chance", "cooldown", "cost" };
        /// <summary>
        /// Aura params that Check fills from Reserve and Radius.
        /// </summary>
        private static readonly HashSet<string> AuraOwn = new HashSet<string> { "reserve-share", "radius" };

        /// <summary>What the mod wrote, checked and settled into what the game runs — or why not.</summary>
        private static string Check(CustomGem g, out GemDef def)
        {
            // def stays null on every early return, so a caller may only use it when the result is
            // null.
            def = null;
            if (g == null) return "no gem";
            if (string.IsNullOrEmpty(g.Id) || !IdRule.IsMatch(g.Id))
                return "the id must be lower-case words joined by dots, your mod's name first: my.mod.frost-nova";
            // Flavor may be left empty; only Name and Text are required.
            if (string.IsNullOrEmpty(g.Name) || string.IsNullOrEmpty(g.Text)) return "a name and a text are needed";
            var role = (Role)g.Role;
            // The wrapper is built before validation, but it leaves this method only inside a def
            // that passed every check.
            var ext = new ExtGem(g);
            // IdRule has already required at least one dot, so IndexOf never returns -1 here:
            // "my.mod.frost-nova" gives the owner "my". An empty StatusIcon defaults to
            // "v2:auras", Level is floored at 0, an empty BossKey becomes null, and BossName falls
            // back to BossKey.
            var d = new GemDef
            {
                Id = g.Id, Name = g.Name, Text = g.Text, Flavor = g.Flavor, Role = role, Ext = ext,
                // the part of the id before the first dot: the mod's name
                Owner = g.Id.Substring(0, g.Id.IndexOf('.')),
                Icon = g.Icon, HexIcon = g.BoardIcon, Tint = g.Colour, Glyph = string.IsNullOrEmpty(g.StatusIcon) ? "v2:auras" : g.StatusIcon,
                Level = Mathf.Max(0, g.Level), BossKey = string.IsNullOrEmpty(g.BossKey) ? null : g.BossKey,
                BossName = g.BossName ?? g.BossKey, Hidden = g.Hidden,
            };
            string why;
            // Each tag word becomes a flag; the first unknown word ends the check with its
            // message.
            if ((why = Words(g.Tags, "tag", out var tags)) != null) return why;
            // an aura wears the aura word itself, on top of what it takes
            d.Tags = tags | (role == Role.Aura ? Tag.Aura : 0);
            // the params the list adds; the names are kept to check changes, rows and the text against
            var names = new HashSet<string>();
            // A null Params list counts as empty. The names gathered here are only the listed
            // params, not those that kinds set through their own fields.
            foreach (var p in g.Params ?? new List<GemParam>())
            {
                // ParamRule needs a leading letter followed only by letters and dashes, so
                // "frost-2" or "Radius" fail.
                if (p == null || string.IsNullOrEmpty(p.Name) || !ParamRule.IsMatch(p.Name))
                    return "a param name must be letters a-z and «-»: " + (p == null ? null : p.Name);
                // HashSet.Add returns false for a name already seen, which catches a param listed
                // twice.
                if (!names.Add(p.Name)) return "the param " + p.Name + " is twice";
                // the params a kind sets through its own fields may not be listed again
                if (p.Name == "capacity" || role == Role.Effect && p.Name == "cost" || role == Role.Trigger && TriggerOwn.Contains(p.Name) || role == Role.Aura && AuraOwn.Contains(p.Name))
                    return "the param " + p.Name + " is set with its field (" + (role == Role.Aura ? "Reserve, Radius" : role == Role.Trigger ? "Gain, Energy" : role == Role.Effect ? "EitrCost" : "Capacity") + ")";
                // In the test above, && binds tighter than ||, so "capacity" is refused for every
                // role, and each role refuses only its own names. A drawback param is recorded
                // through Drawback; any other is recorded through Num and marked as growing with
                // rank or fixed.
                if (p.Growth == GemParamGrowth.Drawback) d.Drawback(p.Name, p.Value, p.Percent);
                else { d.Num(p.Name, p.Value, p.Percent); if (p.Growth == GemParamGrowth.Grows) d.Grows.Add(p.Name); else d.Fixed.Add(p.Name); }
            }
            // Capacity is optional; zero is allowed, a negative value is refused, and a valid one
            // becomes the "capacity" param.
            if (g.Capacity.HasValue) { if (g.Capacity.Value < 0) return "capacity below zero"; d.Num("capacity", g.Capacity.Value); }
            switch (role)
            {
                case Role.Trigger:
                    if (string.IsNullOrEmpty(g.Event)) return "a trigger needs an Event";
                    // A built-in event word copies Provides from the first built-in trigger on the
                    // same event. First throws if the catalogue holds no such trigger, so the
                    // built-in gems must already be loaded.
                    var ki = Array.IndexOf(PovEvents, g.Event);
                    if (ki >= 0) { d.Event = PovKinds[ki]; d.Provides = GemCatalog.All.First(x => x.Role == Role.Trigger && x.Ext == null && x.Event == d.Event).Provides; }
                    else
                    {
                        // A custom event must pass the same rule as a gem id, so "dodge" fails and
                        // "my.mod.dodge" passes.
                        if (!IdRule.IsMatch(g.Event)) return "your own event must carry your mod's name: my.mod.dodge";
                        d.Event = TriggerEvent.Custom; d.CustomEvent = g.Event;
                        // For a custom event, the mod's Gives words become the context mask the
                        // event offers to the effects it fires.
                        if ((why = Ctxs(g.Gives, out var gives)) != null) return why;
                        d.Provides = gives;
                    }
                    // Gain must be strictly positive and Energy at least 1: Gain 0.5 with Energy 1
                    // passes, Gain 0 fails.
                    if (g.Gain <= 0 || g.Energy < 1) return "Gain must be above zero and Energy at least 1";
                    d.Num("gain", g.Gain).Num("energy", g.Energy);
                    d.Paid = PaidBy.None;
                    break;
                case Role.Effect:
                    if (g.Run == null) return "an effect needs Run";
                    // Needs is checked first, and the || stops at its error, so NeedsAny is parsed
                    // only when Needs was valid.
                    if ((why = Ctxs(g.Needs, out var neds)) != null
                        || (why = Ctxs(g.NeedsAny, out var anys)) != null) return why;
                    d.Needs = neds; d.NeedsAny = anys;
                    // A cost of zero is allowed and is still stored as the "cost" param.
                    if (g.EitrCost < 0) return "EitrCost cannot be below zero";
                    d.Num("cost", g.EitrCost);
                    // An empty or null Takes list leaves the mask at 0.
                    HitData.DamageType types = 0;
                    foreach (var w in g.Takes ?? new List<string>())
                    {
                        var i = Array.IndexOf(TypeWords, w);
                        if (i < 0) return "unknown damage type " + w + " (known: " + string.Join(", ", TypeWords) + ")";
                        types |= TypeFlags[i];
                    }
                    d.Takes = types;
                    var kinds = new List<Subject>();
                    foreach (var w in g.CastWith ?? new List<string>())
                    {
                        // TryChip must both succeed and give a kind other than None, or the word
                        // counts as unknown.
                        if (!CustomKinds.TryChip(w, out var k) || k == Subject.None) return "unknown chip " + w;
                        kinds.Add(k);
                    }
                    d.CastWith = kinds.ToArray();
                    // An empty CastClip is stored as null.
                    d.Clip = string.IsNullOrEmpty(g.CastClip) ? null : g.CastClip;
                    {
                        var can = g.CanRun;
                        // A spell can run only if SpellGems.HasItsTypes passes first. Only then is
                        // the mod's CanRun asked, with a throwaway self list; with no CanRun, the
                        // type check alone decides.
                        d.SpellCanRun = (n, e, me) => {
                            if (!SpellGems.HasItsTypes(n, e, me)) return false;
                            return can == null || can(new GemUse { node = n, ev = e, self = new List<float>(), Bearer = me, Triggered = GemCast.Triggered(n) });
                        };
                    }
                    // The mod's Run fills a fresh self list through ext, and GemRuntime.Pay then
                    // gets that list along with the bearer.
                    d.SpellRun = (n, e, me) => {
                        var self = new List<float>(); ext.Run(n, e, me, self); GemRuntime.Pay(me, self);
                    };
                    break;
                case Role.Support:
                    if ((why = Words(g.Accepts, "tag", out var take)) != null) return why;
                    // An empty or null Accepts gives a zero mask, and a support without target
                    // tags is refused.
                    if ((long)take == 0) return "a support needs Accepts: the tags of the gems it supports";
                    d.Accepts = take;
                    if ((g.Changes == null || g.Changes.Count == 0) && (g.Rows == null || g.Rows.Count == 0)) return "a support needs Changes or Rows";
                    // Each change must name a param from the gem's own Params list; names set
                    // through fields, such as "capacity", are not in that set.
                    foreach (var c in g.Changes ?? new List<GemChange>()) if (c == null || !names.Contains(c.Param ?? "")) return "a change names no param of the gem: " + (c == null ? null : c.Param);
                    // AuraForm rows are checked by the same rule as Rows.
                    if ((why = RowsOk(g.Rows, names)) != null || (why = RowsOk(g.AuraForm, names)) != null) return why;
                    break;
                case Role.Gift:
                    // A gift can never be registered by a mod.
                    return "a gift is granted by a tree or class node; mods register triggers, effects, supports, auras and techniques";
                case Role.Technique:
                    // A null Replaces is looked up as "" and so fails with the list of allowed
                    // words.
                    var at = Array.IndexOf(SlotWords, g.Replaces ?? "");
                    if (at < 0) return "Replaces must be one of: " + string.Join(", ", SlotWords);
                    d.Replaces = SlotKinds[at];
                    d.Weapons = g.Weapons;
                    // The comparison is negated as a whole so that NaN fails too, since every
                    // comparison with NaN is false.
                    if (!(g.WeaponDamage >= 0 && g.WeaponDamage <= 10)) return "WeaponDamage must be between 0 and 10";
                    d.WeaponDamage = g.WeaponDamage;
                    var two = d.Replaces == ActionSlot.Attack || d.Replaces == ActionSlot.AltAttack;
                    // Exactly one of the three delegates must be set: none, or two at once, are
                    // refused.
                    if ((g.MakeAttack != null ? 1 : 0) + (g.OnPress != null ? 1 : 0) + (g.WhileHeld != null ? 1 : 0) != 1)
                        return "a technique needs exactly one of MakeAttack, OnPress, WhileHeld";
                    // These three checks leave MakeAttack for attack and alt-attack, WhileHeld for
                    // block-sprint only, and OnPress for every slot except block-sprint.
                    if (g.MakeAttack != null && !two) return "MakeAttack is for \"attack\" and \"alt-attack\"";
                    if (g.OnPress != null && d.Replaces == ActionSlot.BlockSprint) return "\"block-sprint\" takes WhileHeld";
                    if (g.WhileHeld != null && d.Replaces != ActionSlot.BlockSprint) return "WhileHeld is for \"block-sprint\"";
                    var gr = new List<Mod>();
                    // Each granted row must parse through Attributes.Parse, and the first failure
                    // returns its own reason.
                    foreach (var r in g.Grants ?? new List<AttributeRow>())
                    {
                        if (!Attributes.Parse(r, out var m, out why)) return why;
                        gr.Add(m);
                    }
                    d.Grants = gr.ToArray();
                    var ch = new List<Subject>();
                    foreach (var w in g.Chips ?? new List<string>())
                    {
                        if (!CustomKinds.TryChip(w, out var k) || k == Subject.None) return "unknown chip " + w;
                        ch.Add(k);
                    }
                    d.Chips = ch.ToArray();
                    {
                        var applies = g.AppliesTo;
                        // TechApplies drops the player argument and passes only the item to the
                        // mod's AppliesTo.
                        if (applies != null) d.TechApplies = (p, item) => applies(item);
                        // The delegates are copied into locals so each lambda keeps the one set at
                        // registration; both wrap their arguments in a TechniqueUse.
                        if (g.OnPress != null) { var press = g.OnPress; d.TechPress = (n, p, item) => press(new TechniqueUse { node = n, Bearer = p, Item = item }); }
                        if (g.WhileHeld != null) { var hold = g.WhileHeld; d.TechHold = (n, p, item) => hold(new TechniqueUse { node = n, Bearer = p, Item = item }); }
                    }
                    break;
                case Role.Aura:
                    // An aura with neither buffs nor a pulse callback would do nothing, so it is
                    // refused.
                    if ((g.Buffs == null || g.Buffs.Count == 0) && g.Pulse == null)
                        return "an aura needs Buffs or Pulse";
                    if ((why = RowsOk(g.Buffs, names)) != null) return why;
                    // Reserve is a share of maximum eitr: 0.25 reserves a quarter, and 1.2 or -0.1
                    // fail.
                    if (g.Reserve < 0 || g.Reserve > 1) return "Reserve is a share of maximum eitr, 0..1";
                    if (g.Radius <= 0) return "Radius must be above zero";
                    // reserve-share is stored with the percent flag set, and radius is stored
                    // plain.
                    d.Num("reserve-share", g.Reserve, true).Num("radius", g.Radius);
                    // Look is optional, but when set it must be one of the built-in aura looks.
                    if (!string.IsNullOrEmpty(g.Look))
                    {
                        if (!PovLooks.Contains(g.Look)) return "Look must be one of PoV's auras: " + string.Join(", ", PovLooks.ToArray());
                        d.Look = g.Look;
                    }
                    break;
            }
            // Every {name} in the text must be a key in d.Params. That includes the field-set
            // params such as "gain", "cost", "radius" or "capacity", so "Heals in {radius} m"
            // passes for an aura.
            foreach (Match m in Holder.Matches(g.Text))
                if (!d.Params.Exists(p => p.Key == m.Groups[1].Value))
                    return "the text shows {" + m.Groups[1].Value + "}, which is no param of the gem";
            // def is set only here, after every check has passed.
            def = d;
            return null;
        }

        /// <summary>Tag words into the mask; an unknown one is said, with the words that are.</summary>
        internal static string Words(List<string> words, string what, out Tag tags)
        {
            // A null list gives Tag.None; the error for an unknown word lists every known tag key.
            tags = Tag.None;
            foreach (var w in words ?? new List<string>())
            {
                if (!GemCatalog.TagOf(w, out var t)) return "unknown " + what + " " + w + " (known: " + string.Join(", ", GemCatalog.TagKeys.ToArray()) + ")";
                tags |= t;
            }
            return null;
        }

        /// <summary>Context words into the mask; an unknown one is said, with the words that are.</summary>
        private static string Ctxs(List<string> words, out Ctx ctx)
        {
            // A null list gives Ctx.None; the first unknown word stops parsing and its message
            // lists CtxWords.
            ctx = Ctx.None;
            foreach (var w in words ?? new List<string>())
            {
                var i = Array.IndexOf(CtxWords, w);
                if (i < 0) return "unknown word " + w + " (known: " + string.Join(", ", CtxWords) + ")";
                ctx |= CtxFlags[i];
            }
            return null;
        }

        // a support's attribute rows must name a param the gem adds, an attribute, chips, and
        // a form the attribute can take
        private static string RowsOk(List<GemRow> rows, HashSet<string> names)
        {
            // Each row must name a listed param. The attribute is parsed with a dummy value of 1,
            // and with "native" when no form is given, so only the attribute, form and chips are
            // tested here.
            foreach (var r in rows ?? new List<GemRow>())
            {
                if (r == null || !names.Contains(r.Param ?? "")) return "a row names no param of the gem: " + (r == null ? null : r.Param);
                if (!Attributes.Parse(new AttributeRow { Attribute = r.Attribute, Value = 1, Form = r.Form ?? "native", Chips = r.Chips }, out _, out var why)) return why;
            }
            return null;
        }

        /// <summary>
        /// Connects the game's IGemExtension calls to the mod's CustomGem callbacks and rows. Each
        /// call looks up its GemDef by id, so it does nothing until the def is in the catalogue.
        /// </summary>
        private sealed class ExtGem : IGemExtension
        {
            private readonly CustomGem g;
            public ExtGem(CustomGem gem) { g = gem; }

            /// <summary>
            /// The parse result is not checked; these rows have already passed RowsOk or the Buffs
            /// check at registration, and this builds the Mod with the real value.
            /// </summary>
            private static Mod Row(GemRow r, float value)
            {
                Attributes.Parse(new AttributeRow { Attribute = r.Attribute, Value = value, Form = r.Form ?? "native", Chips = r.Chips }, out var m, out _);
                return m;
            }

            /// <summary>
            /// Looked up on every access rather than stored, so the wrapper always sees the def the
            /// catalogue holds now.
            /// </summary>
            private GemDef Def => GemCatalog.Find(g.Id);

            /// <summary>
            /// The caller's self list is passed in for the mod's Run to fill, and SpellRun then
            /// pays it.
            /// </summary>
            public void Run(PassiveTree.Gems.Node e, PassiveTree.Gems.GemEvent ev, Player me, List<float> self)
                => g.Run?.Invoke(new GemUse { node = e, ev = ev, self = self, Bearer = me, Triggered = PassiveTree.Gems.SpellGems.LastTriggered });

            public void Support(SupportMods m, GemDef target, int rank)
            {
                // With no def in the catalogue, the support adds nothing to m.
                var d = Def; if (d == null) return;
                foreach (var c in g.Changes ?? new List<GemChange>())
                {
                    var x = GemCatalog.Value(d, c.Param, rank);
                    var v = c.Less ? -x : x;
                    // x is the param's value at this rank, and Less flips its sign. "More" changes
                    // multiply by 1 + v, floored at 0; "Increased" ones add v. A MoreDamage of 0.3
                    // multiplies DamageMore by 1.3, its Less form by 0.7, and a Less of 1.5 by 0.
                    switch (c.Change)
                    {
                        case SupportChange.MoreDamage: m.DamageMore *= Mathf.Max(0f, 1f + v); break;
                        case SupportChange.IncreasedArea: m.AreaInc += v; break;
                        // On a curse target, duration also multiplies CurseDurationMore, as well
                        // as adding to DurationInc.
                        case SupportChange.IncreasedDuration: m.DurationInc += v; if (target.IsCurse) m.CurseDurationMore *= Mathf.Max(0f, 1f + v); break;
                        case SupportChange.MoreCost: m.CostMore *= Mathf.Max(0f, 1f + v); break;
                        case SupportChange.MoreCooldown: m.CooldownMore *= Mathf.Max(0f, 1f + v); break;
                        case SupportChange.MoreAilmentBuildup: m.BuildupMore *= Mathf.Max(0f, 1f + v); break;
                        case SupportChange.IncreasedMinionLife: m.MinionLifeInc += v; break;
                        case SupportChange.MoreMinionDamage: m.MinionDamageMore *= Mathf.Max(0f, 1f + v); break;
                        case SupportChange.IncreasedKnockback: m.KnockbackInc += v; break;
                        case SupportChange.IncreasedEffect: m.EffectInc += v; break;
                        case SupportChange.IncreasedCurseEffect: m.CurseEffectInc += v; break;
                        case SupportChange.MoreShockChance: m.ShockMore *= Mathf.Max(0f, 1f + v); break;
                    }
                }
                // Each row becomes a Mod valued at its param's value for this rank and is added to
                // the support's rows.
                foreach (var r in g.Rows ?? new List<GemRow>()) m.Rows.Add(Row(r, GemCatalog.Value(d, r.Param, rank)));
            }

            public void Pulse(PassiveTree.Gems.Node a, Player me, float radius, float strength, float pulse, float hold)
            {
                var d = Def; if (d == null) return;
                // The buffs use values at the aura node's rank, scaled by strength, and last for
                // hold. The mod's Pulse callback runs afterwards whether or not buffs were given.
                if (g.Buffs != null && g.Buffs.Count > 0)
                    GemAuras.BuffFor(me, a, radius, hold, g.Buffs.Select(r => Row(r, GemCatalog.Value(d, r.Param, a.Rank) * strength)).ToArray());
                g.Pulse?.Invoke(new AuraPulse { node = a, hold = hold, Bearer = me, Radius = radius, Strength = strength, Seconds = pulse });
            }

            public Mod[] AuraForm(int rank, float strength)
            {
                // Returns an empty array when the def is missing or no AuraForm is set. Otherwise
                // each value is the rank value times strength: 0.2 at strength 0.5 gives 0.1.
                var d = Def; if (d == null || g.AuraForm == null) return new Mod[0];
                return g.AuraForm.Select(r => Row(r, GemCatalog.Value(d, r.Param, rank) * strength)).ToArray();
            }
        }
    }
}
