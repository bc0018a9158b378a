/*
 * Runs trinket activations: each equipped item with a full-adrenaline status effect grants that
 * native effect plus its activation affix rows, scaled by a potency strength, to the local player
 * and optionally to linked allies and allies inside an aura. Each grant becomes a Received record
 * keyed by body and source string; Apply writes it, RefreshNative rebuilds the game status effect
 * from the strongest unexpired record, and Mods and AddStats expose the rows to stat calculation.
 * Grants for characters owned by another peer travel over a routed RPC whose packet Send writes
 * and Receive reads in the same field order. A LeaseBook plus receipts stored on the character's
 * ZDO decide whether a wave is fresh, which gates restores and up-front values. A FixedUpdate
 * patch expires records and pulses auras, and a shutdown patch resets all static state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static class TrinketEffects
    {
        /// <summary>
        /// RPC name shared by Register, Send and Receive; the payload also starts with version
        /// number 2, which Receive checks.
        /// </summary>
        const string Rpc = "PT_TrinketPayloadV2";
        /// <summary>
        /// Remembers, per character-and-source ledger key, the newest wave and its expiry so
        /// repeated deliveries of one wave are accepted without counting as fresh.
        /// </summary>
        static readonly LeaseBook book = new LeaseBook();
        /// <summary>
        /// Aura sources the local player is currently broadcasting; Tick re-sends each one to
        /// nearby allies on every pulse until its Until passes.
        /// </summary>
        static readonly List<Source> sources = new List<Source>();
        /// <summary>
        /// Every grant applied on this peer, to the local player or to characters it owns, one
        /// entry per body and source string.
        /// </summary>
        static readonly List<Received> received = new List<Received>();
        /// <summary>
        /// Status effects seen during local activations, keyed by name hash, used by Prototype when
        /// ObjectDB has no match.
        /// </summary>
        static readonly Dictionary<int, StatusEffect> prototypes = new Dictionary<int, StatusEffect>();
        /// <summary>
        /// The ZRoutedRpc instance the handler was registered on, so registration repeats only when
        /// the instance changes.
        /// </summary>
        static ZRoutedRpc registered;
        /// <summary>
        /// Random per-run id built into every activation key; it is regenerated on shutdown so keys
        /// from an earlier session never collide with new ones.
        /// </summary>
        static string session = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Wave counter, incremented once per Activate call and shared by every item in that call.
        /// </summary>
        static int sequence;
        /// <summary>
        /// Time of the next aura pulse; setting it to zero makes the next Tick pulse immediately.
        /// </summary>
        static float nextPulse;
        /// <summary>
        /// Float fields whose positive values help; ScaleNative scales only the amount above zero.
        /// </summary>
        static readonly string[] plus = { "m_healthUpFront", "m_healthPerTick", "m_healthOverTime", "m_staminaUpFront", "m_staminaOverTime", "m_eitrUpFront", "m_eitrOverTime", "m_addMaxCarryWeight", "m_speedModifier", "m_swimSpeedModifier", "m_addArmor", "m_armorMultiplier", "m_skillLevelModifier", "m_skillLevelModifier2", "m_raiseSkillModifier", "m_timedBlockBonus", "m_adrenalineModifier" };
        /// <summary>
        /// Float fields where negative values help (less noise, less stamina use); only values
        /// below zero are scaled.
        /// </summary>
        static readonly string[] minus = { "m_noiseModifier", "m_stealthModifier", "m_staggerModifier", "m_fallDamageModifier", "m_runStaminaDrainModifier", "m_jumpStaminaUseModifier", "m_attackStaminaUseModifier", "m_blockStaminaUseModifier", "m_blockStaminaUseFlatValue", "m_dodgeStaminaUseModifier", "m_swimStaminaUseModifier", "m_homeItemStaminaUseModifier", "m_sneakStaminaUseModifier", "m_runStaminaUseModifier" };
        /// <summary>
        /// Multiplier fields with a neutral value of 1; only the part above 1 is scaled, so 1.5 at
        /// strength 2 becomes 2.0 and 0.8 stays 0.8.
        /// </summary>
        static readonly string[] multipliers = { "m_healthRegenMultiplier", "m_staminaRegenMultiplier", "m_eitrRegenMultiplier", "m_damageModifier" };
        /// <summary>
        /// One-time or over-time grants that RefreshNative zeroes when it rebuilds an effect for a
        /// wave that is not fresh, so the burst is not paid again.
        /// </summary>
        static readonly string[] finite = { "m_healthUpFront", "m_staminaUpFront", "m_eitrUpFront", "m_adrenalineUpFront", "m_healthOverTime", "m_staminaOverTime", "m_eitrOverTime" };
        public static bool HasActiveAura { get { return sources.Count > 0; } }
        /// <summary>
        /// Forces the next FixedUpdate tick to pulse auras instead of waiting for nextPulse.
        /// </summary>
        public static void RequestPulse() { nextPulse = 0f; }
        /// <summary>
        /// Starts from PotencyPct applied to 1, with the Self subject added only for the wearer's
        /// own copy, then multiplies by AuraEffectPct for aura grants and clamps at zero. Null
        /// stats give 1.
        /// </summary>
        public static float Strength(StatSet s, bool self, bool aura)
        { float strength = s?.Apply(Stat.PotencyPct, 1f, self ? Subjects.Of(Subject.Trinket, Subject.Self) : Subjects.Of(Subject.Trinket)) ?? 1f; return Math.Max(0f, strength * (aura ? s?.Apply(Stat.AuraEffectPct, 1f) ?? 1f : 1f)); }
        /// <summary>
        /// Only helpful, non-flag values are multiplied, so harmful affixes keep their magnitude at
        /// any strength.
        /// </summary>
        public static float ScaleValue(Stat stat, float value, float strength) { return !StatText.IsFlag(stat) && StatText.Helps(stat, value) ? value * strength : value; }
        /// <summary>
        /// Rebuilds each row with its value passed through ScaleValue, keeping every other Mod
        /// property; Sustain uses it with a ratio to move rows from one strength to another.
        /// </summary>
        public static List<ItemAffixCodec.Row> ScaleRows(IEnumerable<ItemAffixCodec.Row> rows, float strength)
        {
            var output = new List<ItemAffixCodec.Row>();
            foreach (var row in rows) { Mod m = row.Mod; output.Add(new ItemAffixCodec.Row(row.Source, new Mod(m.Key, ScaleValue(m.Key, m.Value, strength), false) { Form = m.Form, Source = m.Source, From = m.From, Per = m.Per, Overs = m.Overs, Gates = m.Gates })); }
            return output;
        }
        /// <summary>
        /// Each field is written from the original's value, never the target's current one, so
        /// calling this repeatedly on one effect does not compound the scaling. The fields are
        /// looked up on the original's type and written to the target, so both should share that
        /// type.
        /// </summary>
        public static void ScaleNative(StatusEffect target, StatusEffect original, float strength)
        {
            if (target == null || original == null) return;
            // direction picks which side of the baseline counts as helpful: amount times direction
            // must be positive for the deviation to be scaled; otherwise the original value is
            // written back.
            Action<string[], int, float> fields = (names, direction, baseline) =>
            {
                foreach (var name in names)
                {
                    FieldInfo field = AccessTools.Field(original.GetType(), name);
                    if (field == null || field.FieldType != typeof(float)) continue;
                    float value = (float)field.GetValue(original), amount = value - baseline;
                    field.SetValue(target, amount * direction > 0f ? baseline + amount * strength : value);
                }
            };
            fields(plus, 1, 0f); fields(minus, -1, 0f);
            fields(multipliers, 1, 1f);
            // Jump and percentage damage modifiers are not plain float fields, so they are handled
            // separately and only for SE_Stats.
            if (target is SE_Stats destination && original is SE_Stats source)
            {
                // Each jump component is scaled only when positive; zero or negative components
                // are copied from the original.
                destination.m_jumpModifier = new Vector3(source.m_jumpModifier.x > 0f ? source.m_jumpModifier.x * strength : source.m_jumpModifier.x, source.m_jumpModifier.y > 0f ? source.m_jumpModifier.y * strength : source.m_jumpModifier.y, source.m_jumpModifier.z > 0f ? source.m_jumpModifier.z * strength : source.m_jumpModifier.z);
                // The original's damage modifiers are the starting point; the loop below scales
                // their positive entries in the destination.
                destination.m_percentigeDamageModifiers = source.m_percentigeDamageModifiers;
                // Walks eight damage types from DamageModel.All and scales only positive
                // percentages, leaving reductions untouched.
                for (int k = 0; k < 8; k++) { DmgType type = DamageModel.All[k]; float v = DamageModel.Get(ref destination.m_percentigeDamageModifiers, type); if (v > 0f) DamageModel.Set(ref destination.m_percentigeDamageModifiers, type, v * strength); }
            }
        }
        /// <summary>
        /// Gathers the affix rows an item grants on activation, from two places: encoded
        /// custom-data affixes and loot envelope affixes aimed at the Activation target.
        /// </summary>
        public static List<ItemAffixCodec.Row> ActivationRows(ItemDrop.ItemData item, float strength)
        {
            // With a null item or no stored affixes, encoded stays null and is passed to Decode as
            // is.
            string encoded = null; if (item != null) item.m_customData?.TryGetValue("PathOfSelnotix.ItemAffixes.v1", out encoded);
            var rows = new List<ItemAffixCodec.Row>();
            foreach (var row in ItemAffixCodec.Decode(encoded))
            {
                Mod m = row.Mod;
                // A row qualifies through an activation gate or an activation source prefix. Its
                // copy drops the Item subject and the activation gate so it applies to the
                // receiving body right away rather than waiting on the trigger again.
                if ((m.Gates?.Any(g => g.After == Trigger.TrinketActivation) ?? false) || row.Source.StartsWith("trinket.activation.", StringComparison.Ordinal)) rows.Add(new ItemAffixCodec.Row(row.Source, new Mod(m.Key, ScaleValue(m.Key, m.Value, strength), false) { Form = m.Form, Source = m.Source, From = m.From, Per = m.Per, Overs = m.Overs?.Where(o => o != Subject.Item).ToArray(), Gates = m.Gates?.Where(g => g.After != Trigger.TrinketActivation).ToArray() }));
            }
            GearEnvelope envelope = GearEnvelope.Of(item);
            // Only known raw mods are used, each named "loot.<def>.<index>"; these copies carry
            // only Form and filtered Overs.
            if (envelope != null) foreach (var loot in envelope.Affixes) if (loot.Target == LootCatalog.Target.Activation) for (int i = 0; i < loot.Mods.Count; i++) { GearEnvelope.RawMod raw = loot.Mods[i]; if (!raw.Known) continue; Mod m = raw.ToMod(); rows.Add(new ItemAffixCodec.Row("loot." + loot.Def + "." + i, new Mod(m.Key, ScaleValue(m.Key, m.Value, strength), false) { Form = m.Form, Overs = m.Overs?.Where(o => o != Subject.Item).ToArray() })); }
            return rows;
        }
        /// <summary>
        /// Rows that lengthen this trinket's own activation; More-form rows are excluded here and
        /// reach Seconds through MulOf instead.
        /// </summary>
        public static bool OwnDurationRow(Mod m) { return m.Form != Form.More && (m.Key == Stat.TrinketDurationPct || (m.Key == Stat.DurationPct && m.Overs != null && Array.Exists(m.Overs, o => o == Subject.Trinket))); }
        /// <summary>
        /// Sums those rows at strength 1 so potency never changes the duration bonus.
        /// </summary>
        public static float OwnDurationInc(ItemDrop.ItemData item) { float v = 0f; foreach (var r in ActivationRows(item, 1f)) if (OwnDurationRow(r.Mod)) v += r.Mod.Value; return v; }
        /// <summary>
        /// Duration is the effect's m_ttl times the local increase (global trinket duration plus
        /// this item's own) times the More multiplier, times the flash tunable when flash is on. A
        /// null effect gives 0, null stats give plain m_ttl.
        /// </summary>
        public static float Seconds(ItemDrop.ItemData item, StatusEffect se, StatSet s, bool flash) { return se == null ? 0f : se.m_ttl * (s == null ? 1f : EffectDuration.Local(s.Total(Stat.TrinketDurationPct) + OwnDurationInc(item)) * s.MulOf(Stat.TrinketDurationPct)) * (flash ? Tunables.Of("adrenaline.flash-duration") : 1f); }
        /// <summary>
        /// Duration rows are already consumed by Seconds, so they are dropped from the rows
        /// actually granted.
        /// </summary>
        static List<ItemAffixCodec.Row> LiveRows(ItemDrop.ItemData item, float strength) { return ActivationRows(item, strength).Where(r => !OwnDurationRow(r.Mod)).ToList(); }
        /// <summary>
        /// The live ObjectDB entry wins; the cache only fills in when that lookup misses.
        /// </summary>
        static StatusEffect Prototype(int hash) { var live = ObjectDB.instance?.GetStatusEffect(hash); if (live != null) return live; StatusEffect cached; return prototypes.TryGetValue(hash, out cached) ? cached : null; }
        /// <summary>
        /// Skips when there is no RPC instance or it is already registered; a new instance after
        /// reconnecting triggers a fresh registration.
        /// </summary>
        static void Register() { if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return; ZRoutedRpc.instance.Register(Rpc, new Action<long, ZPackage>(Receive)); registered = ZRoutedRpc.instance; }

        /// <summary>
        /// Returns false when nothing equipped carries a full-adrenaline effect; otherwise it
        /// grants every such item and returns true.
        /// </summary>
        public static bool Activate(Player me, StatSet s)
        {
            ItemDrop.ItemData[] items = me.GetInventory().GetAllItems().Where(it => it.m_equipped && it.m_shared.m_fullAdrenalineSE != null).ToArray();
            if (items.Length == 0) return false;
            // Every item in this call shares one wave number, so later deliveries of the same wave
            // extend a lease instead of counting as fresh.
            HashSet<string> seenTrinkets = new HashSet<string>(); int wave = ++sequence;
            Events.Mark(Trigger.TrinketActivation);
            EventGains.Fire(Trigger.TrinketActivation, s);
            bool flash = s?.Has(Stat.MasteryAdrenaline1) ?? false;
            foreach (ItemDrop.ItemData item in items)
            {
                // Caching the effect here lets Prototype find it later. The aura only applies to
                // items Trinkets.Is accepts and needs the TrinketAura stat.
                StatusEffect full = item.m_shared.m_fullAdrenalineSE; prototypes[full.NameHash()] = full; bool trinket = Trinkets.Is(item); bool aura = trinket && (s?.Has(Stat.TrinketAura) ?? false);
                float seconds = Seconds(item, full, s, flash); if (seconds <= 0f) continue;
                if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
                // Gives the item a persistent id the first time, which makes its key stable across
                // activations.
                string trinketId; if (!item.m_customData.TryGetValue("pt.trinket.id", out trinketId)) item.m_customData["pt.trinket.id"] = trinketId = Guid.NewGuid().ToString("N");
                // Two items sharing one id in a single activation would collide on one key, so the
                // second gets a copy of its dictionary and a new id, leaving the first item's data
                // untouched.
                if (!seenTrinkets.Add(trinketId)) { item.m_customData = new Dictionary<string, string>(item.m_customData); item.m_customData["pt.trinket.id"] = trinketId = Guid.NewGuid().ToString("N"); seenTrinkets.Add(trinketId); }
                // Key format is character ZDOID, session, trinket id and effect hash, joined by
                // colons; IsActive looks for ":id:" inside it.
                string key = me.GetZDOID() + ":" + session + ":" + trinketId + ":" + full.NameHash();
                bool share = (s?.Has(Stat.MasteryAdrenaline2) == true) && AllyLinks.Count > 0;
                // With sharing, a clamped fraction of the duration moves to allies. Example: 20
                // seconds at fraction 0.25 leaves 15 for the wearer and 5 times link efficiency
                // for each ally.
                float fraction = share ? Mathf.Clamp01(Tunables.Of("link.trinket-share")) : 0f, ownSeconds = seconds * (1f - fraction);
                float ownStrength = trinket ? Strength(s, true, aura) : 1f;
                // The lease is the full unsplit duration, so the ledger and receipts outlive the
                // shortened own grant.
                Apply(me, "self:" + key, wave, full.NameHash(), ownStrength, ownSeconds, seconds, LiveRows(item, ownStrength), aura);
                // Any earlier aura entry for the same key is replaced; the aura lasts as long as
                // the wearer's own share, at aura strength.
                if (aura) { sources.RemoveAll(x => x.Key == key); float auraStrength = Strength(s, false, true); sources.Add(new Source { Key = key, Sequence = wave, Hash = full.NameHash(), Until = Time.time + ownSeconds, Strength = auraStrength, Rows = LiveRows(item, auraStrength) }); }
                if (share)
                {
                    // Linked allies get the full lease and rows rebuilt at ally strength, without
                    // the Self subject.
                    float allyStrength = trinket ? Strength(s, false, aura) : 1f; var allyRows = new Source { Key = key, Sequence = wave, Hash = full.NameHash(), Until = Time.time + seconds, Strength = allyStrength, Rows = LiveRows(item, allyStrength) };
                    foreach (AllyLinks.Bond bond in AllyLinks.Bonds)
                    {
                        // Skips bonds whose target is not loaded as a Character or is not allied;
                        // Send decides between applying locally and sending the RPC.
                        Character ally = ZNetScene.instance?.FindInstance(bond.Target)?.GetComponent<Character>(); if (ally == null || !Auras.Allied(me, ally)) continue; Send(me, ally, allyRows, seconds * fraction * AllyLinks.Efficiency, seconds, false, 1f);
                    }
                }
            }
            ChargedAttacks.Grant(Trigger.TrinketActivation, Subjects.Of(Subject.Trinket));
            if (flash) ChargedAttacks.GrantFrom(Trigger.TrinketActivation);
            // Pulses auras on the next tick so allies receive the new sources at once.
            RequestPulse();
            return true;
        }

        /// <summary>
        /// True only for a character whose network view is valid and owned by this peer, which is
        /// where its status effects and ZDO may be written.
        /// </summary>
        static bool Own(Character c) { return c != null && c.m_nview != null && c.m_nview.IsValid() && c.m_nview.IsOwner(); }
        /// <summary>
        /// seconds is how long this grant lasts, lease how long the wave stays recognised. Fresh
        /// waves refresh the native effect with a burst and run restores; repeats only extend and
        /// rescale.
        /// </summary>
        static void Apply(Character c, string source, int wave, int hash, float strength, float seconds, float lease, List<ItemAffixCodec.Row> rows, bool aura)
        {
            StatusEffect prototype = Prototype(hash); if (prototype == null || c == null || c.IsDead() || seconds <= 0f) return;
            // The ledger rejects expired leases and older waves; freshLease is true for a new key
            // or a newer wave.
            string ledger = c.GetZDOID() + "/" + source; if (!book.Accept(ledger, wave, Time.time + lease, Time.time, out bool freshLease)) return;
            ZDO zdo = Own(c) ? c.m_nview.GetZDO() : null;
            if (zdo != null && ZNet.instance != null)
            {
                // Receipts live in 64 numbered slot triples on the character's ZDO, keyed by the
                // source string's stable hash, so they persist with the character rather than with
                // this peer's memory.
                const int Slots = 64; int target = StringExtensionMethods.GetStableHashCode(source), slot = -1; double now = ZNet.instance.GetTimeSeconds();
                for (int i = 0; i < Slots; i++)
                {
                    string prefix = "pt.trinket.receipt." + i; int storedSource = zdo.GetInt(prefix + ".source", 0); float storedUntil = zdo.GetFloat(prefix + ".until", 0f);
                    // A matching slot with the same wave and time left means this wave was already
                    // delivered, so it is not fresh even if the in-memory ledger thought it was.
                    if (storedSource == target) { slot = i; if (zdo.GetInt(prefix + ".wave", -1) == wave && storedUntil > now) freshLease = false; break; }
                    else if (slot < 0 && storedUntil <= now) slot = i;
                }
                // Without a match the first expired slot is reused; when all 64 hold live receipts
                // for other sources, nothing is written.
                if (slot >= 0) { string prefix = "pt.trinket.receipt." + slot; zdo.Set(prefix + ".source", target); zdo.Set(prefix + ".wave", wave); zdo.Set(prefix + ".until", (float)(now + lease)); }
            }
            Received state = received.Find(x => x.Body == c && x.Source == source); if (state == null) received.Add(state = new Received { Body = c, Source = source });
            // A repeat of the same wave never shortens the grant: the later of the old and new
            // expiry is kept.
            float until = Time.time + seconds; if (state.Sequence == wave) until = Math.Max(until, state.Until);
            state.Hash = hash; state.Sequence = wave; state.Until = until; state.Strength = strength; state.Rows = rows;
            // Ally deliveries raise Shares.DeliveryDepth for the refresh and restores; try/finally
            // keeps the counter balanced if either throws. Restores run only on a fresh lease.
            bool incoming = source.StartsWith("ally:", StringComparison.Ordinal); if (incoming) Shares.DeliveryDepth++; try { RefreshNative(c, hash, prototype, freshLease, lease, strength); if (freshLease) Restore(c, rows); } finally { if (incoming) Shares.DeliveryDepth--; }
            // The local player's stats are recomputed so the new rows take effect; other bodies
            // refresh their creature effects instead.
            if (c == Player.m_localPlayer) { Progress.Current?.RecomputeStats(); Effects.Refresh((Player)c); } else TrinketCreatureEffects.Refresh(c);
            if (aura) Auras.MarkNative(c, "trinket:" + hash, prototype, seconds);
        }
        /// <summary>
        /// Rebuilds or updates the body's native effect from every unexpired record with this hash:
        /// values follow the strongest record and time left follows the latest expiry.
        /// </summary>
        static void RefreshNative(Character c, int hash, StatusEffect proto, bool fresh, float lease, float eventStrength = 1f) {
            Received[] records = received.Where(x => x.Body == c && x.Hash == hash && x.Until > Time.time).ToArray(); if (records.Length == 0) return;
            Received chosen = records.OrderByDescending(x => x.Strength).First(); float left = records.Max(x => x.Until) - Time.time;
            StatusEffect active = c.GetSEMan().GetStatusEffect(hash);
            if (active == null) {
                // A fresh wave builds the copy at the triggering event's strength; otherwise at
                // the strongest record's strength.
                StatusEffect copy = StatusTemplates.Copy(proto); ScaleNative(copy, proto, fresh ? eventStrength : chosen.Strength); copy.m_ttl = left;
                // For a non-fresh rebuild, up-front and over-time amounts are zeroed so only the
                // steady modifiers come back.
                if (!fresh) foreach (string name in finite) { FieldInfo field = AccessTools.Field(copy.GetType(), name); if (field != null && field.FieldType == typeof(float)) field.SetValue(copy, 0f); }
                // Over-time amounts with no duration of their own are spread over the lease.
                if (copy is SE_Stats se) { if (se.m_healthOverTime > 0f && se.m_healthOverTimeDuration <= 0f) se.m_healthOverTimeDuration = lease; if (se.m_staminaOverTime > 0f && se.m_staminaOverTimeDuration <= 0f) se.m_staminaOverTimeDuration = lease; if (se.m_eitrOverTime > 0f && se.m_eitrOverTimeDuration <= 0f) se.m_eitrOverTimeDuration = lease; }
                // The add is wrapped in DeliveredDepth with try/finally; afterwards the live
                // effect is rescaled to the strongest record, so any burst used event strength
                // while the steady values follow the strongest grant.
                TrinketAdrenaline.DeliveredDepth++; try { active = c.GetSEMan().AddStatusEffect(copy, false, 0, 0f, -1); } finally { TrinketAdrenaline.DeliveredDepth--; } if (active != null) ScaleNative(active, proto, chosen.Strength);
            } else {
                // A fresh wave on a running effect scales to event strength before ResetTime so
                // the restart uses those values.
                if (fresh) { ScaleNative(active, proto, eventStrength); TrinketAdrenaline.DeliveredDepth++; try { active.ResetTime(); } finally { TrinketAdrenaline.DeliveredDepth--; } }
                // Setting ttl to elapsed time plus left makes the remaining time equal left.
                ScaleNative(active, proto, chosen.Strength); active.m_ttl = active.m_time + left;
            }
        }

        public sealed class LeaseBook
        {
            sealed class Seen { public int Wave; public float Until; }
            readonly Dictionary<string, Seen> seen = new Dictionary<string, Seen>();
            readonly List<string> stale = new List<string>();
            public int Count { get { return seen.Count; } }
            /// <summary>
            /// Example: a key holds wave 3 until 50. At now 40, wave 3 until 60 is accepted, not
            /// fresh, with the expiry raised to 60; wave 2 is rejected; wave 4 is fresh. An expired
            /// or unknown key is overwritten and fresh.
            /// </summary>
            public bool Accept(string key, int wave, float until, float now, out bool fresh)
            { fresh = false; if (until <= now) return false; Seen old; if (seen.TryGetValue(key, out old) && old.Until > now) { if (wave < old.Wave) return false; fresh = wave > old.Wave; old.Wave = wave; old.Until = Math.Max(old.Until, until); return true; } fresh = true; seen[key] = new Seen { Wave = wave, Until = until }; return true; }
            /// <summary>
            /// Removal goes through the reused stale list because the dictionary cannot change
            /// while it is being enumerated.
            /// </summary>
            public void Prune(float now) { if (seen.Count == 0) return; stale.Clear(); foreach (var pair in seen) if (pair.Value.Until <= now) stale.Add(pair.Key); for (int i = 0; i < stale.Count; i++) seen.Remove(stale[i]); stale.Clear(); }
            public void Clear() { seen.Clear(); }
        }

        /// <summary>
        /// Extends every live self grant on the player to at least now plus seconds and returns how
        /// many were extended. Aura sources are extended as well.
        /// </summary>
        public static int Sustain(Player me, float seconds, float strength)
        {
            if (me == null || me.IsDead()) return 0; float now = Time.time, until = now + Math.Max(0f, seconds); int count = 0; bool changed = false; var refresh = new HashSet<int>();
            // Strength changes only when it differs by more than 1 percent of the old strength
            // (floored at 1). Example: 1.0 to 1.5 rescales rows by the ratio 1.5, which lifts rows
            // already scaled by 1.0 to 1.5.
            for (int i = 0; i < received.Count; i++) { Received state = received[i]; if (state == null || state.Body != me || state.Until <= now || !state.Source.StartsWith("self:", StringComparison.Ordinal)) continue; count++; state.Until = Math.Max(state.Until, until); refresh.Add(state.Hash); if (strength > 0f && state.Strength > 0f && Math.Abs(strength - state.Strength) > 0.01f * Math.Max(1f, state.Strength)) { if (state.Rows != null) state.Rows = ScaleRows(state.Rows, strength / state.Strength); state.Strength = strength; changed = true; } }
            for (int i = 0; i < sources.Count; i++) { Source r = sources[i]; if (r.Until > now) r.Until = Math.Max(r.Until, until); }
            // Refreshes as non-fresh, so up-front amounts are not granted again; the lease has a
            // 0.1 second floor.
            foreach (int hash in refresh) RefreshNative(me, hash, Prototype(hash), false, Math.Max(0.1f, seconds));
            if (changed) { Progress.Current?.RecomputeStats(); Effects.Refresh(me); }
            return count;
        }
        /// <summary>
        /// Reports the strongest live self grant and the longest time left, each taken separately;
        /// both are zero when none is running.
        /// </summary>
        public static void OwnPayload(Player me, out float strength, out float left)
        {
            strength = 0f; left = 0f; float now = Time.time;
            foreach (Received state in received) if (state != null && state.Body == me && state.Until > now && state.Source.StartsWith("self:", StringComparison.Ordinal)) { strength = Math.Max(strength, state.Strength); left = Math.Max(left, state.Until - now); }
        }
        /// <summary>
        /// Only rows whose canonical key is Restore are summed, then read for the one resource
        /// subject; negatives clamp to zero.
        /// </summary>
        public static float RestoreAmount(IEnumerable<ItemAffixCodec.Row> rows, Subject resource)
        {
            var sum = new StatSet(); sum.AddAll(rows.Where(r => Attrs.Canon(r.Mod.Key) == Stat.Restore).Select(r => r.Mod));
            return Math.Max(0f, sum.Get(Stat.Restore, Subjects.Of(resource).Slotted()));
        }
        static void Restore(Character c, List<ItemAffixCodec.Row> rows) {
            // Conditions.Recipient points at the receiving body while restore amounts are
            // evaluated and is put back afterwards even on exceptions.
            Character previous = Conditions.Recipient; Conditions.Recipient = c;
            try
            {
                float health = RestoreAmount(rows, Subject.OfHealth);
                if (health > 0f) c.Heal(health, true);
                // Health is restored on any body; stamina, eitr and shield only when the body is
                // the local player.
                if (c == Player.m_localPlayer) { Player owner = (Player)c; float stamina = RestoreAmount(rows, Subject.OfStamina), eitr = RestoreAmount(rows, Subject.OfEitr), shield = RestoreAmount(rows, Subject.OfShield); if (stamina > 0f) owner.AddStamina(stamina); if (eitr > 0f) owner.AddEitr(eitr); if (shield > 0f) EnergyShield.Feed(shield); }
            }
            finally { Conditions.Recipient = previous; }
        }
        /// <summary>Whether this trinket's own activation is running on the local player (a self row with its id and time left).</summary>
        public static bool IsActive(ItemDrop.ItemData item) { Player me = Player.m_localPlayer; string id = null; if (me == null || item?.m_customData == null || !item.m_customData.TryGetValue("pt.trinket.id", out id)) return false; float now = Time.time; foreach (Received state in received) if (state != null && state.Body == me && state.Until > now && state.Source.StartsWith("self:", StringComparison.Ordinal) && state.Source.Contains(":" + id + ":")) return true; return false; }
        /// <summary>
        /// True when any live grant on the body has a row other than Restore, since restores are
        /// one-time and not stats.
        /// </summary>
        public static bool HasMods(Character body) { if (body == null || received.Count == 0) return false; float now = Time.time; for (int i = 0; i < received.Count; i++) { Received state = received[i]; if (state == null || state.Body != body || state.Until <= now || state.Rows == null) continue; for (int r = 0; r < state.Rows.Count; r++) if (state.Rows[r].Mod.Key != Stat.Restore) return true; } return false; }
        /// <summary>
        /// Enumerated lazily, so expiry is checked each time the result is walked.
        /// </summary>
        public static IEnumerable<Mod> Mods(Character body) { return received.Where(e => e.Body == body && e.Until > Time.time).SelectMany(e => e.Rows).Where(r => r.Mod.Key != Stat.Restore).Select(r => r.Mod); }
        /// <summary>
        /// Feeds the local player's live grant rows into stat totals; a null target is ignored.
        /// </summary>
        public static void AddStats(StatSet target) { if (target != null) target.AddAll(Mods(Player.m_localPlayer)); }
        /// <summary>
        /// Handles an ally grant arriving from another peer; any failed check returns without
        /// applying.
        /// </summary>
        static void Receive(long sender, ZPackage pkg)
        {
            try {
                // Version 2 only; the header names sponsor, bearer and whether this is an aura
                // pulse.
                if (pkg.ReadInt() != 2) return; ZDOID sponsor = pkg.ReadZDOID(), bearer = pkg.ReadZDOID(); bool aura = pkg.ReadBool();
                Player donor = Player.GetAllPlayers().Find(p => p != null && p.GetZDOID() == sponsor); Character body = ZNetScene.instance?.FindInstance(bearer)?.GetComponent<Character>();
                // The sponsor must be a live player whose ZDO is owned by the sending peer, and
                // the bearer must be owned here and allied with it.
                if (donor == null || donor.IsDead() || donor.m_nview == null || !donor.m_nview.IsValid() || donor.m_nview.GetZDO().GetOwner() != sender || !Own(body) || !Auras.Allied(donor, body)) return;
                // A targeted activation is delivered to the recipient's owner, who cannot trust that ownership
                // claim: the sponsor must name this exact bearer from its own verified dossier (sender-verified
                // identity already holds at the line above). Aura pulses stay radius-bounded, never name-listed.
                if (!aura) { AllyLinks.Packet dossier = AllyLinks.Read(donor); if (dossier == null || !dossier.Targets.Contains(bearer)) return; }
                // Field order matches the writes in Send exactly.
                string source = pkg.ReadString(); int wave = pkg.ReadInt(), hash = pkg.ReadInt(); float strength = pkg.ReadSingle(), seconds = pkg.ReadSingle(), lease = pkg.ReadSingle(); string encoded = pkg.ReadString();
                // Bounds lengths and rejects non-finite or negative strength, non-positive
                // seconds, and a lease shorter than the grant.
                if (source.Length > 180 || encoded.Length > 32768 || !Finite(strength) || strength < 0f || !Finite(seconds) || seconds <= 0f || !Finite(lease) || lease < seconds) return;
                // The "ally:" prefix separates remote grants from self grants, and Apply then
                // treats them as deliveries.
                Apply(body, "ally:" + source, wave, hash, strength, seconds, lease, ItemAffixCodec.Decode(encoded), aura);
            } catch (Exception exception) when (exception is System.IO.IOException || exception is ArgumentException) { }
        }
        static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        /// <summary>
        /// bonus scales strength and rows on top of the source's own strength (aura burst); 1
        /// leaves the stored rows as they are.
        /// </summary>
        static void Send(Player me, Character body, Source source, float seconds, float lease, bool aura, float bonus)
        {
            // Stops when the body has no valid network view to route to.
            if (!Own(body) && body.m_nview?.IsValid() != true) return; List<ItemAffixCodec.Row> rows = bonus == 1f ? source.Rows : ScaleRows(source.Rows, bonus);
            // When this peer owns the body, the grant is applied directly with the same "ally:"
            // prefix the RPC path would add.
            if (Own(body)) { Apply(body, "ally:" + source.Key, source.Sequence, source.Hash, source.Strength * bonus, seconds, lease, rows, aura); return; }
            // Write order here defines the packet Receive reads: version, sponsor, bearer, aura,
            // key, wave, hash, strength, seconds, lease, encoded rows.
            Register(); ZPackage pkg = new ZPackage(); pkg.Write(2); pkg.Write(me.GetZDOID()); pkg.Write(body.GetZDOID()); pkg.Write(aura); pkg.Write(source.Key); pkg.Write(source.Sequence); pkg.Write(source.Hash); pkg.Write(source.Strength * bonus); pkg.Write(seconds); pkg.Write(lease); pkg.Write(ItemAffixCodec.Encode(rows));
            // Routed to whichever peer owns the body's ZDO, since only that peer may apply status
            // effects.
            ZRoutedRpc.instance?.InvokeRoutedRPC(body.m_nview.GetZDO().GetOwner(), Rpc, pkg);
        }

        /// <summary>
        /// An aura broadcast by the local player: key, wave, effect hash, expiry, strength and rows
        /// rebuilt at that strength.
        /// </summary>
        sealed class Source { public string Key; public int Hash; public int Sequence; public float Until; public float Strength; public List<ItemAffixCodec.Row> Rows; }
        /// <summary>
        /// One applied grant; Source begins with "self:" or "ally:", which Sustain, OwnPayload and
        /// the tick patch filter on.
        /// </summary>
        sealed class Received { public Character Body; public string Source; public int Hash; public int Sequence; public float Until; public float Strength; public List<ItemAffixCodec.Row> Rows; }

        [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.UpdateStatusEffect))]
        static class NativeDeliveryTick
        {
            /// <summary>
            /// When the updating effect belongs to a live ally grant on its character, both
            /// delivery depths are raised for the update; __state carries that decision to the
            /// finalizer.
            /// </summary>
            static void Prefix(SE_Stats __instance, out bool __state) { __state = received.Any(e => e.Body == __instance.m_character && e.Hash == __instance.NameHash() && e.Until > Time.time && e.Source.StartsWith("ally:", StringComparison.Ordinal)); if (__state) { Shares.DeliveryDepth++; TrinketAdrenaline.DeliveredDepth++; } }
            /// <summary>
            /// Runs even if the update throws, so the depths raised in Prefix are always lowered.
            /// </summary>
            static void Finalizer(bool __state) { if (__state) { Shares.DeliveryDepth--; TrinketAdrenaline.DeliveredDepth--; } }
        }

        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        static class Tick
        {
            /// <summary>
            /// Reused buffer for characters in aura range.
            /// </summary>
            static readonly List<Character> near = new List<Character>();
            /// <summary>
            /// Reused buffer for records removed this tick.
            /// </summary>
            static readonly List<Received> expired = new List<Received>();
            static void Postfix(Player __instance)
            {
                // Runs only for the local player. It re-checks RPC registration every tick so a
                // new RPC instance is picked up, and prunes expired ledger entries.
                if (__instance != Player.m_localPlayer) return; Register(); book.Prune(Time.time); float now = Time.time; expired.Clear();
                // Walks backwards so RemoveAt does not skip entries; records on dead or missing
                // bodies go along with expired ones.
                for (int i = received.Count - 1; i >= 0; i--) { Received state = received[i]; if (state.Body == null || state.Body.IsDead() || state.Until <= now) { expired.Add(state); received.RemoveAt(i); } }
                if (expired.Count > 0)
                {
                    // Restores the original order after the backwards walk. Each surviving body is
                    // refreshed from its remaining records; with none left, RefreshNative returns
                    // without touching the running effect.
                    expired.Reverse(); bool personal = false;
                    foreach (Received state in expired) { if (state.Body == __instance) personal = true; if (state.Body != null && !state.Body.IsDead()) { RefreshNative(state.Body, state.Hash, Prototype(state.Hash), false, 1f); if (!state.Body.IsPlayer()) TrinketCreatureEffects.Refresh(state.Body); } }
                    expired.Clear(); if (personal) { Progress.Current?.RecomputeStats(); Effects.Refresh(__instance); }
                }
                // A dead player stops broadcasting every aura.
                if (__instance.IsDead()) { sources.Clear(); return; }
                for (int i = sources.Count - 1; i >= 0; i--) if (sources[i].Until <= now) sources.RemoveAt(i);
                // Pulses are throttled to the aura-pulse tunable unless RequestPulse reset
                // nextPulse.
                if (Time.time < nextPulse) return; nextPulse = Time.time + Tunables.Of("trinket.aura-pulse");
                // The aura centres on Auras.Bearer when present, else the player, and its radius
                // grows with AreaPct for the Aura subject.
                StatSet stats = Progress.Current?.Stats; Character center = Auras.Bearer() ?? __instance; float radius = Tunables.Of("trinket.aura-radius") * (stats?.Apply(Stat.AreaPct, 1f, Subjects.Of(Subject.Aura)) ?? 1f); bool pulse = Auras.CanPulse(stats); float burst = Auras.BurstStrength(stats);
                // Each pulse gives allies a short grant: example, pulse 1, grace 0.5 and linger 0
                // with 10 seconds left send 1.5 seconds on a 10 second lease, so missing a pulse
                // lets it lapse.
                if (pulse) { near.Clear(); Character.GetCharactersInRange(center.transform.position, radius, near); foreach (Source info in sources) foreach (Character ally in near) if (ally != __instance && Auras.Allied(__instance, ally)) { float left = info.Until - Time.time, grace = Math.Min(left, Tunables.Of("trinket.aura-pulse") + Tunables.Of("trinket.aura-grace")) + (stats?.Get(Stat.AuraLingerSeconds) ?? 0f); Send(__instance, ally, info, grace, Math.Max(grace, left), true, burst); } }
                // Aura visuals show while any source is live; the centre is passed only on pulsing
                // ticks.
                if (sources.Count > 0) AuraFx.Publish(__instance, radius, new Color(0.9f, 0.72f, 0.35f), pulse ? center : null);
            }
        }
        /// <summary>
        /// Leaving the network session resets all static state and rolls a new session id, so keys
        /// and waves from the old session do not carry over.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Shutdown")] static class Exit { static void Prefix() { sources.Clear(); received.Clear(); book.Clear(); prototypes.Clear(); registered = null; session = Guid.NewGuid().ToString("N"); sequence = 0; nextPulse = 0f; } }
    }
}
