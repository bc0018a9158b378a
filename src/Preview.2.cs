using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using UnityEngine;
using static Skills;

namespace PassiveTree;

/// Before/after numbers for the passive tree's choice preview.
public static class Preview
{
    /// <summary>
    /// Shared buffers: each call to Carried or CarriedAmmo clears and refills them, so the caller
    /// must not keep a returned list across calls.
    /// </summary>
    static readonly List<ItemDrop.ItemData> buf = new();
    static readonly List<ItemDrop.ItemData> ammoBuf = new();
    /// <summary>
    /// Sample ammo per kind, kept until the process ends.
    /// </summary>
    static readonly Dictionary<WeaponKind, ItemDrop.ItemData> samples = new();

    const int MaxAmmo = 4;

    /// One weapon's numbers from now to next.
    public class Line
    {
        public string Name;
        public Sprite Icon;

        public float HitNow, HitNext;
        /// What a swing does on average: total × skill factor × attack factor × the average crit.
        public float AverageHitNow, AverageHitNext;
        public float DpsNow, DpsNext;
        public float StamNow, StamNext;

        /// Swings per second.
        public float ApsNow, ApsNext;
        /// Chance 0..1 and multiplier.
        public float CritNow, CritNext;
        public float CritMultNow, CritMultNext;
        public float EitrNow, EitrNext;

        public bool Approx;

        /// One change (spikes, bleeding...).
        public List<Row> Rows;
        /// A note instead of numbers.
        public bool Note;

        static bool D(float a, float b, float eps) => Mathf.Abs(b - a) >= eps;
        /// <summary>
        /// Note lines always count as changed. Lines with rows count as changed if any row moved.
        /// The thresholds fit the shown precision: 0.05 for amounts, 0.005 for speed and
        /// multiplier, and 0.0005 for crit chance.
        /// </summary>
        public bool Changed => Note || (Rows != null
            ? Rows.Exists(r => r.Moved)
            : D(HitNow, HitNext, 0.05f) || D(AverageHitNow, AverageHitNext, 0.05f) || D(DpsNow, DpsNext, 0.05f) || D(StamNow, StamNext, 0.05f)
              || D(ApsNow, ApsNext, 0.005f) || D(CritNow, CritNext, 0.0005f) || D(CritMultNow, CritMultNext, 0.005f) || D(EitrNow, EitrNext, 0.05f));
    }

    public struct Row
    {
        public string Label, Fmt, Suffix, Prefix;
        public float Now, Next, Eps;
        public bool Moved => Mathf.Abs(Next - Now) >= Eps;
    }

    public static readonly List<Line> Lines = new();
    public static string Debug = "окно ещё не открывалось";

    /// Weapons on the hotbar row.
    public static List<ItemDrop.ItemData> Carried()
    {
        buf.Clear();
        var p = Player.m_localPlayer;
        if (p == null || p.m_inventory == null) return buf;
        int w = p.m_inventory.GetWidth();
        for (int x = 0; x < w; x++)
        {
            var it = p.m_inventory.GetItemAt(x, 0);
            if (it == null || !it.IsWeapon()) continue;
            if (it.m_shared.m_attack == null || it.m_shared.m_skillType == Skills.SkillType.None) continue;
            buf.Add(it);
        }
        return buf;
    }

    public static void Build(StatSet now, StatSet next)
        => Build(now, next, null);

    /// <summary>Rows with an optional per-item stat set as if the item were worn.</summary>
    public static void Build(StatSet now, StatSet next, Func<ItemDrop.ItemData, bool, StatSet> asIfWorn)
    {
        Lines.Clear();
        // With no current set, the list stays empty.
        if (now == null) return;

        // What bare hands hit; the fist is m_unarmedWeapon.
        var pl = Player.m_localPlayer;
        var bare = pl != null && pl.m_unarmedWeapon != null ? pl.m_unarmedWeapon.m_itemData : null;
        Debug = bare == null ? "голые руки: нет предмета m_unarmedWeapon"
            : bare.m_shared.m_attack == null ? "голые руки: у предмета нет атаки"
            : $"голые руки: удар {Hit(bare, now):0.##} → {(next != null ? Hit(bare, next) : Hit(bare, now)):0.##}; " +
              $"Сила {now.Get(Stat.AttrMight):0.#} → {(next != null ? next.Get(Stat.AttrMight) : 0f):0.#}, " +
              $"Ловкость {now.Get(Stat.AttrFinesse):0.#} → {(next != null ? next.Get(Stat.AttrFinesse) : 0f):0.#}, " +
              $"кулак от Силы {(now.Has(Stat.UnarmedMightScale) ? "есть" : "нет")}, навык {bare.m_shared.m_skillType}";

        int added = 0;
        if (bare != null && bare.m_shared.m_attack != null)
        {
            if (Add(bare, L.Id("ui.preview.bare-hands", "Unarmed"), null, now, next)) added++;
            AddAlt(bare, L.Id("ui.preview.bare-hands", "Unarmed"), null, now, next);
        }

        foreach (var it in Carried())
        {
            // At most five weapon lines are added, counting bare hands. Alt lines do not count
            // toward the limit.
            if (added >= 5) break;
            // What the item is worth worn now and after the pick.
            var s = asIfWorn != null ? asIfWorn(it, false) : null;
            // When no per-item set is given, or it returns null, the shared sets are used.
            if (s == null) s = now;
            var n = next != null ? (asIfWorn != null ? asIfWorn(it, true) : null) : null;
            if (n == null) n = next;

            string name = Localization.instance.Localize(it.m_shared.m_name);
            if (Add(it, name, it.GetIcon(), s, n)) added++;
            AddAlt(it, name, it.GetIcon(), s, n);
        }

        Ammo(now, next);
        Mechanics(now, next);
    }

    /// <summary>Carried ammo, one of each kind first, then other variants; the equipped ammo leads.</summary>
    public static List<ItemDrop.ItemData> CarriedAmmo()
    {
        ammoBuf.Clear();
        var self = Player.m_localPlayer;
        var inv = self?.GetInventory();
        if (inv == null) return ammoBuf;

        // All carried ammo in inventory order.
        var found = new List<ItemDrop.ItemData>();
        foreach (var it in inv.GetAllItems())
            if (ProjectileMods.AmmoKind(it) != WeaponKind.None && it.m_stack > 0)
                found.Add(it);
        // Items are sorted by row, then by column, to follow the inventory's reading order.
        found.Sort((a, b) => a.m_gridPos.y != b.m_gridPos.y ? a.m_gridPos.y.CompareTo(b.m_gridPos.y)
                                                             : a.m_gridPos.x.CompareTo(b.m_gridPos.x));
        var chosen = self.GetAmmoItem();
        // The equipped ammo is moved to the front, so it wins the one-per-kind pass below.
        if (chosen != null && found.Contains(chosen))
        {
            found.Remove(chosen);
            found.Insert(0, chosen);
        }

        var seenName = new HashSet<string>();
        var seenKind = new HashSet<WeaponKind>();
        // One per ammo kind first, then further variants by prefab name.
        foreach (var it in found)
            if (seenKind.Add(ProjectileMods.AmmoKind(it)) && seenName.Add(KindOf(it)))
                ammoBuf.Add(it);
        foreach (var it in found)
            if (seenName.Add(KindOf(it))) ammoBuf.Add(it);
        return ammoBuf;
    }

    static string KindOf(ItemDrop.ItemData it)
        => it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name;

    /// <summary>Ammo lines, plus a note when a pick moves a kind of ammo the player doesn't carry.</summary>
    static void Ammo(StatSet now, StatSet next)
    {
        bool haveBows = false, haveBolts = false;
        int added = 0;
        foreach (var it in CarriedAmmo())
        {
            // Anything that is not crossbow ammo counts as arrows.
            if (ProjectileMods.AmmoKind(it) == WeaponKind.Crossbows) haveBolts = true; else haveBows = true;
            // The loop keeps going past the cap, so the have-arrows and have-bolts flags still see
            // every carried ammo item.
            if (added >= MaxAmmo) continue; // the kind flags above still run over every item
            if (AddAmmo(it, Localization.instance.Localize(it.m_shared.m_name), it.GetIcon(), now, next)) added++;
        }

        if (next == null) return;
        // The note about missing ammo is shown only when the pick would change a sample of that
        // kind's damage and the player carries none of it.
        bool bows = !haveBows && SampleMoves(WeaponKind.Bows, now, next);
        bool bolts = !haveBolts && SampleMoves(WeaponKind.Crossbows, now, next);
        if (!bows && !bolts) return;
        Lines.Add(new Line
        {
            Note = true,
            Name = bows && bolts
                ? L.Id("ui.preview.no-ammo", "No arrows or bolts in the inventory")
                : (bows ? L.Id("ui.preview.no-arrows", "No arrows in the inventory")
                        : L.Id("ui.preview.no-bolts", "No bolts in the inventory")),
        });
    }

    static bool AddAmmo(ItemDrop.ItemData it, string name, Sprite icon, StatSet now, StatSet next)
    {
        var line = new Line { Name = name, Icon = icon };
        line.HitNow = Total(it, now);
        line.HitNext = next != null ? Total(it, next) : line.HitNow;
        if (next != null && !line.Changed) return false;
        Lines.Add(line);
        return true;
    }

    /// <summary>Whether a sample ammo item of the kind hits differently from now to next. The sample is
    /// the first damaging ammo of that kind in ObjectDB, cached per kind.</summary>
    static bool SampleMoves(WeaponKind kind, StatSet now, StatSet next)
    {
        // The search runs only on a cache miss. When no damaging ammo of the kind exists, nothing
        // is cached, so the ObjectDB scan is repeated on every call.
        if (!samples.TryGetValue(kind, out var it) || it == null)
        {
            it = null;
            var odb = ObjectDB.instance;
            if (odb != null)
                foreach (var prefab in odb.m_items)
                {
                    var item = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
                    if (item?.m_shared == null || ProjectileMods.AmmoKind(item) != kind) continue;
                    // Skip ammo records that deal no damage.
                    if (item.GetDamage().GetTotalDamage() <= 0f) continue;
                    // A clone is kept so the cached sample is separate from the ObjectDB record.
                    // The drop prefab is set so that ammo checks based on the prefab still work.
                    it = item.Clone();
                    it.m_dropPrefab = prefab;
                    break;
                }
            if (it == null) return false;
            samples[kind] = it;
        }
        // The same 0.05 threshold as the hit rows in Line.Changed.
        return Mathf.Abs(Total(it, next) - Total(it, now)) >= 0.05f;
    }

    /// <summary>Everything passives do that no weapon carries, as now vs next.</summary>
    static void Mechanics(StatSet now, StatSet next)
    {
        // [ThornsSpikes].
        float Thorns(StatSet s)
        {
            float amt = Combat.Thorns.Amount(s);
            if (amt <= 0f) return 0f;
            var h = new HitData();
            Combat.Thorns.Fill(h, amt, s);
            return h.m_damage.GetTotalDamage();
        }
        // An ailment's damage: its own slot plus the general ailment stat.
        float Own(StatSet s, Subject ail) =>
            s.Get(Stat.AilmentDamagePct, Subjects.Of(ail).Slotted()) + s.Get(Stat.AilmentDamagePct);
        float OwnFlat(StatSet s, Subject ail) =>
            s.Flat(Stat.AilmentDamagePct, Subjects.Of(ail).Slotted()) + s.Flat(Stat.AilmentDamagePct);
        //shock base effects and scaling
        float ShockEffect(StatSet s) =>
            s.Total(Stat.AilmentEffectPct)
            + s.Total(Stat.AilmentEffectPct, Subjects.Of(Subject.Shock).Slotted())
            + s.Total(Stat.AilmentDamagePct, Subjects.Of(Subject.Shock).Slotted());

        // Mechanic rows only make sense as a comparison, so nothing is added without a next set.
        if (next == null) return;

        Mech(L.Id("ui.preview.spikes", "Spikes"),
            Val(L.Id("ui.preview.retaliation-damage", "Retaliation Damage"), Thorns(now), Thorns(next)));
        Mech(L.Id("ui.preview.bleeding", "Bleeding"),
            Pct(L.Id("ui.preview.wound-strength", "Wound strength"), Own(now, Subject.Bleeding), Own(next, Subject.Bleeding)),
            Plus(L.Id("ui.preview.wound-damage", "Wound Damage"), OwnFlat(now, Subject.Bleeding), OwnFlat(next, Subject.Bleeding)));
        Mech(L.Id("ui.preview.burning", "Burning"),
            Pct(L.Id("ui.preview.burning-strength", "Burning strength"), Own(now, Subject.Burning), Own(next, Subject.Burning)),
            Plus(L.Id("ui.preview.burning-damage", "Burning damage"), OwnFlat(now, Subject.Burning), OwnFlat(next, Subject.Burning)));
        Mech(L.Id("ui.preview.poisoning", "Poison"),
            Pct(L.Id("ui.preview.poison-strength", "Poison strength"), Own(now, Subject.Poisoning), Own(next, Subject.Poisoning)),
            Plus(L.Id("ui.preview.poisoning-damage", "Poison damage over time"), OwnFlat(now, Subject.Poisoning), OwnFlat(next, Subject.Poisoning)));
        Mech(L.Id("ui.preview.shock", "Shock"),
            Pct(L.Id("ui.preview.shock-effect", "Shock effect"), ShockEffect(now), ShockEffect(next)));
        Mech(L.Id("ui.preview.dot-multiplier", "Damage over Time"),
            Pct(L.Id("ui.preview.dot-multiplier-general", "Damage over time multiplier"), now.Get(Stat.DamageOverTimeMultiplier), next.Get(Stat.DamageOverTimeMultiplier)));
        Mech(L.Id("ui.preview.pets", "Pets"),
            Pct(L.Id("ui.preview.pet-damage", "Pet Damage"), now.Get(Stat.TamedDamagePct), next.Get(Stat.TamedDamagePct)),
            Plus(L.Id("ui.preview.bite-damage", "Bite Damage"), now.Flat(Stat.TamedDamagePct), next.Flat(Stat.TamedDamagePct)));
        Mech(L.Id("ui.preview.minions", "Minions"),
            Pct(L.Id("ui.preview.minion-damage", "Minion Damage"), now.Get(Stat.MinionDamagePct), next.Get(Stat.MinionDamagePct)),
            Plus(L.Id("ui.preview.hit-damage", "Hit Damage"), now.Flat(Stat.MinionDamagePct), next.Flat(Stat.MinionDamagePct)));
    }

    static Row Val(string label, float now, float next)
        => new() { Label = label, Now = now, Next = next, Fmt = "0.#", Eps = 0.05f };

    static Row Pct(string label, float now, float next)
        //multiplicative readouts
        => new()
        {
            Label = label, Now = Mathf.Max(0f, 1f + now) * 100f, Next = Mathf.Max(0f, 1f + next) * 100f,
            Fmt = "0.#", Suffix = "%", Eps = 0.05f,
        };

    static Row Plus(string label, float now, float next)
        => new() { Label = label, Now = now, Next = next, Fmt = "0.#", Prefix = "+", Eps = 0.05f };


    static void Mech(string name, params Row[] rows)
    {
        var line = new Line { Name = name, Rows = new List<Row>() };
        // Only rows that moved are kept, and a mechanic with no moved rows is left out.
        foreach (var r in rows) if (r.Moved) line.Rows.Add(r);
        if (line.Rows.Count > 0) Lines.Add(line);
    }

    /// <summary>True when a line was added.</summary>
    static bool Add(ItemDrop.ItemData it, string name, Sprite icon, StatSet now, StatSet next)
    {
        var line = new Line { Name = name, Icon = icon };
        line.HitNow = Total(it, now);
        line.HitNext = next != null ? Total(it, next) : line.HitNow;
        float swingNow = Swing(it, now, out bool approxNow);
        // The approximate flag is taken from the "now" side only, since both sides use the same
        // clip.
        float swingNext = next != null ? Swing(it, next, out _) : swingNow;
        line.Approx = approxNow;
        line.ApsNow = swingNow > 0f ? 1f / swingNow : 0f;
        line.ApsNext = swingNext > 0f ? 1f / swingNext : 0f;
        Crit(it, now, out line.CritNow, out line.CritMultNow);
        if (next != null) Crit(it, next, out line.CritNext, out line.CritMultNext);
        else { line.CritNext = line.CritNow; line.CritMultNext = line.CritMultNow; }
        line.AverageHitNow = AverageHit(it, now, line.HitNow, line.CritNow, line.CritMultNow);
        line.AverageHitNext = next != null
            ? AverageHit(it, next, line.HitNext, line.CritNext, line.CritMultNext) : line.AverageHitNow;
        line.DpsNow = line.AverageHitNow * line.ApsNow;
        line.DpsNext = line.AverageHitNext * line.ApsNext;
        line.StamNow = Stamina(it, now);
        line.StamNext = next != null ? Stamina(it, next) : line.StamNow;

        // When there is a next set and nothing moved, no line is added. With no next set, the line
        // is always added as a plain readout.
        if (next != null && !line.Changed) return false;
        Lines.Add(line);
        return true;
    }

    /// <summary>A weapon's line for its alt attack, the effective one now and the one next, from now to
    /// next. Silent without one on either side or when nothing moves.</summary>
    static void AddAlt(ItemDrop.ItemData it, string name, Sprite icon, StatSet now, StatSet next)
    {
        if (next == null || it?.m_shared == null) return;
        var own = Usable(AltAttacks.Effective(it, now));
        var gain = Usable(AltAttacks.Effective(it, next));
        if (own == null && gain == null) return;

        var line = new Line { Name = name, Icon = icon };
        Fill(line, it, own, now, true);
        Fill(line, it, gain, next, false);
        // The line is skipped only when no number moved and the alt attack is still the same one,
        // by presence and by name.
        if (!line.Changed && (own == null) == (gain == null) && AltAttacks.NameOf(own) == AltAttacks.NameOf(gain)) return;

        string self = L.Id("ui.preview.alt-own", "own");
        string oldName = AltAttacks.NameOf(own);
        string newName = AltAttacks.NameOf(gain);
        // The label shows old → new when the alt attack is replaced. A missing name falls back to
        // "own". Otherwise only the single name there is is shown.
        string note = own != null && gain != null && oldName != newName
            ? $"{oldName ?? self} → {newName ?? self}" : newName ?? oldName;
        line.Name = name + " - " + L.Id("ui.preview.alt", "alt") + (note != null ? ": " + note : "");
        Lines.Add(line);
    }

    /// <summary>An alt attack without an animation can't be used and counts as none.</summary>
    static Attack Usable(Attack a) => a != null && !string.IsNullOrEmpty(a.m_attackAnimation) ? a : null;

    /// <summary>One side of an alt line from a StatSet; zeros for a missing attack or set.</summary>
    static void Fill(Line l, ItemDrop.ItemData it, Attack a, StatSet s, bool now)
    {
        float hit = 0f, aps = 0f, cc = 0f, cm = 0f, ah = 0f, stam = 0f, eitr = 0f;
        if (a != null && s != null)
        {
            hit = Total(it, s, a);
            float sw = Swing(it, s, out bool approx, a);
            // The approximate flag is only ever set here and never cleared, so either side can
            // mark the line.
            if (approx) l.Approx = true;
            aps = sw > 0f ? 1f / sw : 0f;
            Crit(it, s, out cc, out cm, a);
            ah = AverageHit(it, s, hit, cc, cm, a);
            stam = Stamina(it, s, a);
            eitr = Eitr(it, s, a);
        }
        if (now)
        {
            l.HitNow = hit; l.ApsNow = aps; l.CritNow = cc; l.CritMultNow = cm;
            l.AverageHitNow = ah; l.DpsNow = ah * aps; l.StamNow = stam; l.EitrNow = eitr;
        }
        else
        {
            l.HitNext = hit; l.ApsNext = aps; l.CritNext = cc; l.CritMultNext = cm;
            l.AverageHitNext = ah; l.DpsNext = ah * aps; l.StamNext = stam; l.EitrNext = eitr;
        }
    }

    static bool IsAlt(ItemDrop.ItemData w, Attack attack)
        => attack != null && w != null && !ReferenceEquals(attack, w.m_shared.m_attack);

    static Attack Of(ItemDrop.ItemData w, Attack attack) => attack ?? w?.m_shared?.m_attack;

    /// <summary>Hit tags of an attack: slams are Slam and Area, scepter attacks Strike and Area,
    /// melee strike swings Strike.</summary>
    public static HitTag TagsOf(WeaponProfile p, Attack a)
    {
        if (a == null) return HitTag.None;
        bool scepters = p.Kind == WeaponKind.Scepters;
        if (Slams.IsSlam(a)) return HitTag.Slam | HitTag.Area;
        // On scepters every non-slam attack counts as a strike with area.
        if (scepters) return HitTag.Strike | HitTag.Area;
        return p.Combat == CombatCategory.Melee && Strikes.IsStrikeSwing(a.m_attackType) ? HitTag.Strike : HitTag.None;
    }

    /// <summary>The alt swing's context: a staff nova for spell weapons, else an alt attack.</summary>
    static Subjects AltContext(WeaponProfile p, Attack a, bool ranged) => HitContext.Of(
        p, p.Combat == CombatCategory.Spell ? HitSource.StaffNova : HitSource.AltAttack,
        alt: true, ranged: ranged, tags: TagsOf(p, a));

    /// <summary>A weapon's crit chance and multiplier from a set: base 0 and 1.5, plus what the set grants
    /// in the attack's context; the chance is clamped to 0..1.</summary>
    public static void Crit(ItemDrop.ItemData w, StatSet s, out float chance, out float mult, Attack attack = null)
    {
        chance = 0f;
        mult = 1.5f;
        if (w == null || s == null) return;

        bool alt = IsAlt(w, attack);
        bool ranged = ProjectileMods.IsProjectileAttack(Of(w, attack));
        var pl = Player.m_localPlayer;
        bool bare = pl != null && pl.m_unarmedWeapon != null && ReferenceEquals(w, pl.m_unarmedWeapon.m_itemData);
        var profile = WeaponAffixes.For(w, ranged, bare);
        var ctx = alt
            ? AltContext(profile, attack, ranged)
            : HitContext.Of(profile, HitSource.Attack, ranged: ranged);
        // The chance is clamped to 0..1, while the multiplier has no upper limit. The base
        // multiplier is 1.5.
        chance = Mathf.Clamp01(CriticalHits.Weapon(profile, s, Subjects.None, alt, null, ctx));
        mult = 1.5f + CriticalHits.Bonus(profile, s, Subjects.None, alt, ctx);
    }

    /// <summary>Whether any line changed.</summary>
    public static bool AnyChange
    {
        get
        {
            foreach (var l in Lines) if (l.Changed) return true;
            return false;
        }
    }

    /// <summary>Hit split by type; the item's own damage with no set.</summary>
    public static HitData.DamageTypes Typed(ItemDrop.ItemData w, StatSet s, Attack attack = null)
    {
        // With no item, the damage is all zeros. With no set, it is the item's raw damage, without
        // oils.
        var d = w?.GetDamage() ?? default;
        if (w == null || s == null) return d;

        return TypedRest(w, s, attack, d);
    }

    /// <summary>Hit tags per source: on scepters only slams count, everything else uses <see cref="TagsOf"/>.</summary>
    public static HitTag BlowTags(WeaponProfile p, Attack a)
    {
        // On scepters, plain swings carry no tags, because only slams count.
        if (p.Kind != WeaponKind.Scepters) return TagsOf(p, a);
        return Slams.IsSlam(a) ? HitTag.Slam | HitTag.Area : HitTag.None;
    }

    static HitData.DamageTypes TypedRest(ItemDrop.ItemData w, StatSet s, Attack attack, HitData.DamageTypes d)
    {
        var at = new HitData { m_damage = d };
        Oils.AddTo(at, w);
        d = at.m_damage;

        var player = Player.m_localPlayer;
        var skill = w.m_shared.m_skillType;
        bool alt = IsAlt(w, attack);
        bool ammo = ProjectileMods.AmmoKind(w) != WeaponKind.None;
        bool ranged = ammo || ProjectileMods.IsProjectileAttack(Of(w, attack));
        bool bare = player != null && player.m_unarmedWeapon != null && ReferenceEquals(w, player.m_unarmedWeapon.m_itemData);

        var profile = WeaponAffixes.For(w, ranged, bare);

        var ammoProfile = new WeaponProfile(ProjectileMods.AmmoKind(w), WeaponGroup.Shooting, CombatCategory.Ranged);
        // Ammo scales as ranged and without the weapon's own damage bonus.
        float factor = Effects.OutgoingMult(skill, ranged, s, bare, WeaponAffixes.TreeSkill(w), ammo ? CombatCategory.Ranged : null)
            + (ammo ? 0f : WeaponAffixes.DamageBonus(profile, s));
        if (ammo) factor += ProjectileMods.AmmoInc(ammoProfile, s);
        var context = alt
            ? AltContext(profile, attack, ranged)
            : default(Subjects);
        float skillMult = 1f;
        if (alt) // sum only: [SecondaryAttacks]
        {
            factor += SecondaryAttacks.Bonus(true, s, Stat.DamagePct);
            // Damage layers are summed into the factor, while the "more" layers become skillMult.
            // That multiplier is applied later, together with the other "more" factors.
            factor += s.Get(Stat.DamagePct, HitContext.ExceptTyped(context, layers: XpSources.DamageLayers(profile)));
            skillMult = s.MulOf(Stat.DamagePct, HitContext.ExceptTyped(context, layers: XpSources.MoreLayers(profile)));
        }

        // Bombs: their own slot plus a share of Spirit.
        if (profile.Kind == WeaponKind.Bombs)
            factor += s.Get(Stat.AilmentDamagePct, Subjects.Of(Subject.Bombs).Slotted())
                + s.Get(Stat.AttrSpirit) * 0.0025f;

        // Ranged weapons that don't split damage with their ammo take the projectile damage here.
        if (ranged && !ammo && !ProjectileMods.SplitsAmmo(profile))
            factor += ProjectileMods.DamageInc(true, s, profile.Kind);

        if (WeaponAffixes.IsTorch(w))
            factor += s.Get(Stat.AilmentDamagePct, Subjects.Of(Subject.Torch).Slotted());

        // The flat bare-hand bonus applies only to the player's own fist item using the Unarmed
        // skill, and it counts as blunt.
        float bareFlat = skill == Skills.SkillType.Unarmed && bare ? Effects.BareHandFlat(s) : 0f;

        var cur = new HitData.DamageTypes
        {
            m_blunt     = d.m_blunt + bareFlat,
            m_slash     = d.m_slash,
            m_pierce    = d.m_pierce,
            m_fire      = d.m_fire,
            m_frost     = d.m_frost,
            m_lightning = d.m_lightning,
            m_poison    = d.m_poison,
            m_spirit    = d.m_spirit
        };

        AddFlatBase(ref cur, w, s, profile, ranged, bare, alt);
        //slam additional damage
        cur.m_blunt += Slams.ExtraFlat(s, profile, alt, ranged, TagsOf(profile, Of(w, attack)));

        var converted = new Conversion.Converted();
        bool slam = Slams.IsSlam(Of(w, attack));
        var tags = alt ? TagsOf(profile, attack) : slam
            ? HitTag.Slam | HitTag.Area : HitTag.None;
        // Item-local damage gains, around the conversion.
        var local = ItemAffixes.LocalGains(w, ref cur);
        Conversion.Hit(ref cur, s, HitContext.Building(profile, alt, ranged, false, tags), converted, slam);
        ItemAffixes.ConvertedLocal(w, ref cur, converted);
        ItemAffixes.AddLocalGains(w, ref cur, local);

        if (profile.Kind == WeaponKind.Scepters)
        {
            // Physical parts scale by the weapon factor, elemental parts by the spell factor.
            float novaFactor = Effects.OutgoingMult(skill, ranged, s, bare, WeaponAffixes.TreeSkill(w), CombatCategory.Spell)
                + WeaponAffixes.DamageBonus(profile, s);
            var core = new HitData.DamageTypes
            {
                m_blunt = cur.m_blunt, m_slash = cur.m_slash, m_pierce = cur.m_pierce,
            };
            var ele = new HitData.DamageTypes
            {
                m_fire = cur.m_fire, m_frost = cur.m_frost, m_lightning = cur.m_lightning,
                m_poison = cur.m_poison, m_spirit = cur.m_spirit,
            };
            // Scale takes factor − 1 as the increase. A factor of 1.3 becomes +0.3, so the
            // physical parts grow by the weapon factor and the elemental parts by the spell
            // factor.
            DamageModel.Scale(ref core, s, factor - 1f, converted);
            DamageModel.Scale(ref ele, s, novaFactor - 1f, converted);
            cur.m_blunt = core.m_blunt; cur.m_slash = core.m_slash; cur.m_pierce = core.m_pierce;
            cur.m_fire = ele.m_fire; cur.m_frost = ele.m_frost; cur.m_lightning = ele.m_lightning;
            cur.m_poison = ele.m_poison; cur.m_spirit = ele.m_spirit;
        }
        else
        {
            DamageModel.Scale(ref cur, s, factor - 1f, converted,
                ammo ? Subjects.OfKind(ProjectileMods.AmmoKind(w)) : Subject.None);
        }

        // More multipliers: ranged, the weapon's tree skill and the alt attack's.
        float more = ProjectileMods.DamageFactor(ranged, s) * MoreDamage.Of(WeaponAffixes.TreeSkill(w), s) * skillMult;
        // The generic m_damage is scaled by the additive factor only, while the typed parts were
        // already scaled by DamageModel.Scale. Both then take the same "more" product below, so
        // they end up on the same footing.
        cur.m_damage = d.m_damage * Mathf.Max(0f, factor);
        foreach (var t in DamageModel.All)
            DamageModel.Set(ref cur, t, DamageModel.Get(ref cur, t) * more);
        cur.m_damage *= more;
        return cur;
    }

    // Flat damage added to a hit: global, the tree skill's subject, the weapon's own, bare hands,
    // projectile, torch and attack slots, then the alt attack's.
    static void AddFlatBase(ref HitData.DamageTypes d, ItemDrop.ItemData w, StatSet s, WeaponProfile profile, bool ranged, bool bare, bool alt = false)
    {
        var skill = w.m_shared.m_skillType;
        float flat = s.Flat(Stat.DamagePct);
        var leg = CombatCategories.DamageSubject(WeaponAffixes.TreeSkill(w), ranged);
        if (leg != Subject.None)
            flat += s.Flat(Stat.DamagePct, Subjects.Of(leg).Slotted());
        // Bombs and traps have no weapon subject.
        if (profile.Kind != WeaponKind.Bombs && profile.Kind != WeaponKind.Traps)
            flat += WeaponAffixes.DamageFlat(profile, s);
        if (skill == Skills.SkillType.Unarmed && bare)
            flat += s.Flat(Stat.BareHandDamagePct);
        if (ranged) flat += s.Flat(Stat.DamagePct, Subjects.Of(Subject.Projectile).Slotted());
        if (WeaponAffixes.IsTorch(w)) flat += s.Flat(Stat.DamagePct, Subjects.Of(Subject.Torch).Slotted());
        if (profile.Combat != CombatCategory.Spell)
            flat += s.Flat(Stat.DamagePct, Subjects.Of(Subject.Attack).Slotted());
        flat += SecondaryAttacks.BonusFlat(alt, s, Stat.DamagePct); // sum only: [SecondaryAttacks]

        var ammo = ProjectileMods.AmmoKind(w);
        Effects.AddTypedFlat(ref d, s, flat, 1f,
            ammo != WeaponKind.None ? Subjects.OfKind(ammo) : Subject.None);
    }

    /// <summary>What one swing hits for under `s`, before the skill factor.</summary>
    public static float Hit(ItemDrop.ItemData w, StatSet s, Attack attack = null)
    {
        if (w == null || s == null) return 0f;

        var d = Typed(w, s, attack);
        float t = d.m_damage;
        foreach (var x in DamageModel.All) t += DamageModel.Get(ref d, x);
        return t;
    }

    /// <summary>The swing's hit with the skill factor applied.</summary>
    public static float Total(ItemDrop.ItemData w, StatSet s, Attack attack = null)
    {
        return Total(w, s, attack, out _, out _);
    }

    /// <summary>Hit with typed split and skill factor; skillFactor 1 for skills without an attribute.</summary>
    public static float Total(ItemDrop.ItemData w, StatSet s, Attack attack, out HitData.DamageTypes typed, out float skillFactor)
    {
        typed = default;
        skillFactor = 1f;

        if (w == null || s == null) return 0f;

        var sk = w.m_shared.m_skillType;

        typed = Typed(w, s, attack);

        float flat = typed.m_damage;
        foreach (var x in DamageModel.All)
            flat += DamageModel.Get(ref typed, x);
        // Skills without an attribute keep a factor of 1.
        skillFactor = StatText.HasAttribute(sk)
            ? StatText.SkillCenter(sk, s, w) : 1f;

        return flat * skillFactor;
    }

    /// <summary>What a swing hits on average: total × skill factor × attack factor × the expected crit
    /// multiplier.</summary>
    internal static float AverageHit(ItemDrop.ItemData w, StatSet s, float total,
        float critChance, float critMult, Attack attack = null)
    {
        if (w == null || s == null) return 0f;
        // Skills without an attribute use 0.4 here. In Total those same skills use a skill factor
        // of 1, so this is the only place the 0.4 applies to them.
        float skillFactor = StatText.HasAttribute(w.m_shared.m_skillType) ? 1f : 0.4f;
        // The attack's damage multiplier has a floor of 0.01, so a zero multiplier still yields a
        // nonzero average.
        float attackFactor = Mathf.Max(0.01f, Of(w, attack)?.m_damageMultiplier ?? 1f);
        // Expected crit factor = 1 + chance × (mult − 1). For chance 0.2 and mult 2.0 that is 1.2.
        // A multiplier below 1 is raised to 1, so crits never lower the average.
        float crit = 1f + Mathf.Clamp01(critChance) * (Mathf.Max(1f, critMult) - 1f);
        return total * skillFactor * attackFactor * crit;
    }

    /// <summary>Stamina per swing; 0 without an attack, a set or a stamina cost.</summary>
    public static float Stamina(ItemDrop.ItemData w, StatSet s, Attack attack = null)
    {
        var a = Of(w, attack);
        if (a == null || s == null || a.m_attackStamina <= 0f) return 0f;

        bool alt = IsAlt(w, attack);
        bool ranged = ProjectileMods.IsProjectileAttack(a);
        var profile = WeaponAffixes.For(w, ranged);
        float pick = profile.Kind == WeaponKind.Pickaxes ? s.Get(Stat.PickaxeStaminaPct)
            : profile.Kind == WeaponKind.Axes ? s.Get(Stat.CostPct, Subjects.Of(Subject.Chop).Slotted()) : 0f;
        float attack0 = CombatCategories.BareCost(s)
            + CombatCategories.StaminaBonus(profile.Combat, s)
            + WeaponAffixes.CostBonus(profile, s) + pick;
        float impact = profile.Combat == CombatCategory.Spell ? 0f
            : s.Get(Stat.CostPct, Subjects.Of(Subject.Attack).Slotted());
        if (!alt)
        {
            // Cost reductions stop at −85 %, so a swing always costs at least 15 % of its base
            // stamina. For example, base 20 with −120 % in total still costs 3.
            float factor = Mathf.Max(-0.85f, impact + attack0);
            return Mathf.Max(0f, a.m_attackStamina * (1f + factor));
        }

        var sub = AltContext(profile, a, ranged);
        // The alt context's own cost, without the subjects already counted above.
        float contextCost = s.Get(Stat.CostPct, HitContext.Except(sub,
            Subjects.Of(Subject.Attack), Subjects.Of(Subject.Melee), Subjects.Of(Subject.Ranged),
            Subjects.Of(Subject.Cast, Subject.Spell), Subjects.WeaponOnly(profile), Subjects.Of(Subject.Mine),
            Subjects.Of(Subject.Chop), Subjects.Of(Subject.Reap), Subjects.Of(Subject.AltAttack),
            Subjects.Of(Subject.Fists)));
        float alt0 = a.m_attackStamina * (1f + Mathf.Max(-0.85f, impact + attack0 + contextCost));
        // The alt attack's own cost applies as a separate factor.
        float more = s.Get(Stat.CostPct, Subjects.Of(Subject.AltAttack).Slotted());
        // The alt-attack cost acts as a second factor on top of the additive sum. The pickaxe/chop
        // part is taken out of the base passed in, so that part is not counted again inside
        // CostFactor.
        if (more != 0f) alt0 *= SecondaryAttacks.CostFactor(impact + attack0 - pick, more);
        return Mathf.Max(0f, alt0);
    }

    /// <summary>A bow's stamina drain while drawing, scaled by the draw cost, the ranged stamina bonus
    /// and the weapon's cost bonus.</summary>
    public static float DrawStamina(ItemDrop.ItemData w, StatSet s)
    {
        var a = w?.m_shared?.m_attack;
        // With no draw drain, or no set, the raw drain is returned unchanged. Without an attack
        // the result is 0.
        if (a == null || a.m_drawStaminaDrain <= 0f || s == null) return a == null ? 0f : a.m_drawStaminaDrain;
        var profile = WeaponAffixes.For(w, true);
        float cost = s.Get(Stat.CostPct, Subjects.Of(Subject.Draw))
            + CombatCategories.StaminaBonus(profile.Combat, s) + WeaponAffixes.CostBonus(profile, s);
        return Mathf.Max(0f, a.m_drawStaminaDrain * (1f + Mathf.Max(-0.85f, cost)));
    }

    /// <summary>Eitr cost per swing.</summary>
    public static float Eitr(ItemDrop.ItemData w, StatSet s, Attack attack = null)
    {
        var a = Of(w, attack);
        // A weapon with no eitr cost returns its raw value, 0 or negative. Without a set the base
        // cost is returned unscaled.
        if (a == null || a.m_attackEitr <= 0f || s == null) return a == null ? 0f : a.m_attackEitr;

        var profile = WeaponAffixes.For(w, true);
        float staff = profile.Combat == CombatCategory.Spell
            ? s.Get(Stat.CostPct, Subjects.Of(Subject.Cast).Slotted()) : 0f;
        float cost = staff + WeaponAffixes.CostBonus(profile, s) + CombatCategories.BareCost(s);
        return Mathf.Max(0f, a.m_attackEitr
            * (1f + StatText.Clamp(Stat.EitrCostPct, s.Get(Stat.EitrCostPct, Subjects.WeaponOnly(profile)) + cost)));
    }

    /// <summary>Knockback: base × (1 + %).</summary>
    public static float Knockback(ItemDrop.ItemData w, StatSet s)
    {
        float basev = w?.m_shared?.m_attackForce ?? 0f;
        return s != null ? Mathf.Max(0f, basev * (1f + s.Get(Stat.KnockbackPct))) : basev;
    }

    /// <summary>Block power for an item under a set.</summary>
    public static float ShieldBlock(StatSet s, ItemDrop.ItemData w, float basePower)
    {
        if (s == null || w == null) return basePower;

        float att = ShieldOps.LocalPct(s, Stat.BlockPowerPct, w) + GearEvaluator.Local(w, Stat.BlockPowerPct);
        float shield = ShieldOps.IsShield(w) ? ShieldOps.BlockPct(s, w) : s.Get(Stat.BlockPowerPct);
        // The local percentage and the flat bonus apply to the base first. The shield percentage
        // multiplies the result, and that result never falls below 0.
        return Mathf.Max(0f, basePower * (1f + att) + s.Flat(Stat.BlockPowerPct)) * (1f + shield);
    }

    /// <summary>Block power at a quality; 0 without an item.</summary>
    public static float Block(ItemDrop.ItemData w, int quality, StatSet s)
    {
        float basev = w?.GetBaseBlockPower(quality) ?? 0f;
        // With no set, only the item's local block bonus is applied.
        return (s != null) ? ShieldBlock(s, w, basev) : basev * (1f + GearEvaluator.Local(w, Stat.BlockPowerPct));
    }

    /// <summary>Parry bonus from m_timedBlockBonus plus what the set adds.</summary>
    public static float Parry(ItemDrop.ItemData w, StatSet s)
    {
        float basev = w?.m_shared?.m_timedBlockBonus ?? 0f;
        // The parry bonus is additive and never below 0.
        return s != null ? Mathf.Max(0f, basev + s.Get(Stat.ParryBonusPct) + BossSigilPowers.ParryGift(s)
            + ShieldOps.LocalPct(s, Stat.ParryBonusPct, w)) : basev;
    }

    /// <summary>Backstab multiplier: base × (1 + %).</summary>
    public static float Backstab(ItemDrop.ItemData w, StatSet s)
    {
        float basev = w?.m_shared?.m_backstabBonus ?? 0f;
        return s != null ? Mathf.Max(0f, basev * (1f + s.Get(Stat.BackstabPct))) : basev;
    }

    /// <summary>
    /// One swing's seconds: the animation clip's interval when known, else a rough constant by skill type
    /// with approx true so callers can mark ≈. Divided by the swing speed factor, plus draw time for bows
    /// and reload time for crossbows.
    /// </summary>
    public static float Swing(ItemDrop.ItemData w, StatSet s, out bool approx,
        Attack attack = null)
    {
        approx = false;
        if (w == null) return 1f;
        bool alt = IsAlt(w, attack);
        var a0 = Of(w, attack);

        float t = SwingClips.Interval(a0); //animation time
        // With no clip interval, a per-skill constant is used and the line is marked approximate.
        if (t <= 0f) { t = Fallback(w.m_shared.m_skillType); approx = true; }

        var p = Player.m_localPlayer;
        // The skill level is turned into 0..1 for draw and reload times. Without a player it is 0.
        float lvl = Mathf.Clamp01((p != null && p.GetSkills() != null
            ? p.GetSkills().GetSkillLevel(w.m_shared.m_skillType) : 0f) / 100f);

        if (s != null)
        {
            bool ranged = ProjectileMods.IsProjectileAttack(a0);
            bool bare = p != null && p.m_unarmedWeapon != null && ReferenceEquals(w, p.m_unarmedWeapon.m_itemData);
            var profile = WeaponAffixes.For(w, ranged, bare, p);
            // Speed factors below 0.05 are raised to 0.05, which caps the slowdown at 20× and
            // keeps the divisor from reaching zero.
            t /= Mathf.Max(0.05f, Effects.SwingFactor(p, s, w, profile, profile.Combat, alt, ranged,
                a0 != null && Slams.IsSlam(a0), a0 != null && a0.m_harvest));
        }

        // A bow's draw time.
        if (a0 != null && a0.m_bowDraw && a0.m_drawDurationMin > 0f) t += ProjectileMods.DrawTime(w, s, lvl);

        if (a0 != null && a0.m_requiresReload)
        {
            float reload = ProjectileMods.ReloadTime(w, s, lvl);
            if (CrossbowMagazine.Is(w))
            {
                // A magazine crossbow reloads once per magazine; the shots after the first pay the
                // magazine's interval.
                float loads, burst;
                // A fractional burst count adds its fraction to the load count, and the result is
                // at least 1. That keeps the division above from ever being by zero.
                loads = Mathf.Max(1f, CrossbowMagazine.Capacity(w, s, false, out burst) + (burst - Mathf.Floor(burst)));
                float gap = CrossbowMagazine.Interval(w, s);
                // Averages one reload over a whole magazine. The first shot waits the shorter of
                // the clip time and the magazine gap, and the rest wait the gap. With reload 3,
                // clip 1, gap 0.5 and loads 4, this gives (3 + 0.5 + 3 × 0.5) / 4 = 1.25 s per
                // shot.
                t = (reload + Mathf.Min(t, gap) + (loads - 1f) * gap) / loads;
            }
            else t += reload;
        }
        // The swing time never drops below 0.05 s, so 1 / swing used as attacks per second stays
        // finite, at most 20.
        return Mathf.Max(0.05f, t);
    }

    /// <summary>Rough swing time per skill; only used when the weapon has no clip time.</summary>
    static float Fallback(Skills.SkillType t) => t switch
    {
        Skills.SkillType.Knives => 0.7f,
        Skills.SkillType.Swords => 0.85f, Skills.SkillType.Unarmed => 0.85f,
        Skills.SkillType.Spears => 0.95f,
        Skills.SkillType.Axes => 1f,
        Skills.SkillType.Polearms => 1.15f,
        Skills.SkillType.Clubs => 1.1f, Skills.SkillType.Pickaxes => 1.1f,
        Skills.SkillType.Bows => 0.6f,
        Skills.SkillType.Crossbows => 0.8f,
        _ => 1f,
    };

    public static void Forget() => SwingClips.Forget();
}
