using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>A mead given to another character.
    /// Two shapes. Gift: the mead's own status, its duration stretched by the given time factor, refused while
    /// the status or its category is already on. Toast: the same status for a set number of seconds at the given
    /// strength; an existing copy is refreshed, a taken category refuses it.
    /// Lasting copies restore health, stamina and eitr at a per-second rate on the owner's side.</summary>
    public static class MeadJarlGift
    {
        public enum Kind
        {
            /// <summary>the mead's own status, its duration stretched</summary>
            Gift = 1,

            /// <summary>the mead's status for a set number of seconds</summary>
            Toast = 2,
        }

        /// <summary>the character a status is being added to this frame — read back by <see cref="PendingFor"/></summary>
        private static Character pendingFor;

        private static int pendingHash;
        private static int pendingFrame;
        private static float pendingK = 1f;

        /// <summary>names of the start effects last removed by <see cref="Quiet"/></summary>
        public static string LastQuieted = "";
        public static int Applied;
        public static int Refused;
        public static int Refreshed;

        private static readonly Dictionary<string, ItemDrop.ItemData> items = new Dictionary<string, ItemDrop.ItemData>();
        public static string LastNote = "";

        // SE_Stats' own public fields, looked up once
        private static FieldInfo[] statFields;

        /// <summary>a lasting copy's status hash -> what it restores per second</summary>
        private static readonly Dictionary<int, Rates> rates = new Dictionary<int, Rates>();

        private static readonly List<Character> owned = new List<Character>();

        private static float T(string id) => Tunables.Of(id);

        /// <summary>every positive stat times <paramref name="k"/>; multipliers above 1 by their excess; reductions
        /// times <paramref name="k"/>, never below -90%</summary>
        public static void Boost(SE_Stats st, float k)
        {
            // Only gains scale: v=20, k=1.5 gives 30, while a negative value passes through
            // unchanged.
            float Up(float v) => v > 0f ? v * k : v;

            // Only the part above 1 scales: m=1.5, k=2 gives 1 + 0.5*2 = 2.0. A multiplier at or
            // below 1 is kept.
            float Mul(float m) => m > 1f ? 1f + (m - 1f) * k : m;
            // Reductions deepen but are capped: v=-0.5, k=2 gives -1.0, which is held at -0.9 so a
            // cost never drops below a tenth.
            float Cut(float v) => v < 0f ? Mathf.Max(-0.9f, v * k) : v;
            // k of exactly 1 changes nothing, and zero or negative k leaves the stats as they are
            // rather than flipping or erasing them.
            if (st == null || k <= 0f || Mathf.Approximately(k, 1f)) return;
            st.m_healthUpFront = Up(st.m_healthUpFront);
            st.m_healthOverTime = Up(st.m_healthOverTime);
            st.m_healthPerTick = Up(st.m_healthPerTick);
            st.m_staminaUpFront = Up(st.m_staminaUpFront);
            st.m_staminaOverTime = Up(st.m_staminaOverTime);
            st.m_eitrUpFront = Up(st.m_eitrUpFront);
            st.m_eitrOverTime = Up(st.m_eitrOverTime);
            st.m_addMaxCarryWeight = Up(st.m_addMaxCarryWeight);
            st.m_addArmor = Up(st.m_addArmor);
            st.m_healthRegenMultiplier = Mul(st.m_healthRegenMultiplier);
            st.m_staminaRegenMultiplier = Mul(st.m_staminaRegenMultiplier);
            st.m_eitrRegenMultiplier = Mul(st.m_eitrRegenMultiplier);
            st.m_damageModifier = Mul(st.m_damageModifier);
            st.m_runStaminaDrainModifier = Cut(st.m_runStaminaDrainModifier);
            st.m_jumpStaminaUseModifier = Cut(st.m_jumpStaminaUseModifier);
            st.m_attackStaminaUseModifier = Cut(st.m_attackStaminaUseModifier);
            st.m_blockStaminaUseModifier = Cut(st.m_blockStaminaUseModifier);
            st.m_dodgeStaminaUseModifier = Cut(st.m_dodgeStaminaUseModifier);
            st.m_swimStaminaUseModifier = Cut(st.m_swimStaminaUseModifier);
            st.m_homeItemStaminaUseModifier = Cut(st.m_homeItemStaminaUseModifier);
            st.m_sneakStaminaUseModifier = Cut(st.m_sneakStaminaUseModifier);
            st.m_runStaminaUseModifier = Cut(st.m_runStaminaUseModifier);
            st.m_windRunStaminaModifier = Cut(st.m_windRunStaminaModifier);
            st.m_noiseModifier = Cut(st.m_noiseModifier);
            st.m_fallDamageModifier = Cut(st.m_fallDamageModifier);
            st.m_speedModifier = Up(st.m_speedModifier);
            st.m_swimSpeedModifier = Up(st.m_swimSpeedModifier);
            st.m_windMovementModifier = Up(st.m_windMovementModifier);
            st.m_stealthModifier = Up(st.m_stealthModifier);
            st.m_raiseSkillModifier = Up(st.m_raiseSkillModifier);
            st.m_skillLevelModifier = Up(st.m_skillLevelModifier);
            st.m_skillLevelModifier2 = Up(st.m_skillLevelModifier2);
            st.m_adrenalineModifier = Up(st.m_adrenalineModifier);
            st.m_adrenalineUpFront = Up(st.m_adrenalineUpFront);
            // This is a copy of the damage-modifier value, so the edits take effect only once line
            // 110 writes it back.
            var d = st.m_percentigeDamageModifiers;
            d.m_damage = Up(d.m_damage);
            d.m_blunt = Up(d.m_blunt);
            d.m_slash = Up(d.m_slash);
            d.m_pierce = Up(d.m_pierce);
            d.m_chop = Up(d.m_chop);
            d.m_pickaxe = Up(d.m_pickaxe);
            d.m_fire = Up(d.m_fire);
            d.m_frost = Up(d.m_frost);
            d.m_lightning = Up(d.m_lightning);
            d.m_poison = Up(d.m_poison);
            d.m_spirit = Up(d.m_spirit);
            st.m_percentigeDamageModifiers = d;
        }

        /// <summary>remembers target, status and strength for <see cref="PendingFor"/> during this frame</summary>
        private static void Pend(Character c, StatusEffect se, float k)
        {
            // Target, status hash, frame and strength are all kept, so PendingFor can match the
            // exact add that follows.
            pendingFor = c;
            pendingHash = se.NameHash();
            pendingFrame = Time.frameCount;
            pendingK = k;
        }

        /// <summary>true when <paramref name="se"/> is being added to <paramref name="c"/> this frame; the strength is
        /// read once, then spent</summary>
        public static bool PendingFor(SE_Stats se, Character c, out float k)
        {
            k = 1f;
            // All four must match. A different character, status or frame reads as no pending add,
            // and k stays 1.
            if (pendingFor == null || c != pendingFor || Time.frameCount != pendingFrame || se.NameHash() != pendingHash) return false;
            k = pendingK;
            // The strength is handed out once, so a second add of the same status this frame gets
            // the plain strength.
            pendingFor = null;
            return true;
        }

        /// <summary>drops a status's start effects, noting the names of their prefabs</summary>
        public static void Quiet(SE_Stats st)
        {
            var ed = st?.m_startEffects?.m_effectPrefabs;
            var names = new List<string>();
            if (ed != null) foreach (var e in ed) if (e?.m_prefab != null) names.Add(e.m_prefab.name);
            LastQuieted = names.Count > 0 ? string.Join(", ", names) : "none";
            st.m_startEffects = new EffectList();
        }

        /// <summary>the item data of a prefab, cloned once and cached; null if there is no such item</summary>
        public static ItemDrop.ItemData ItemOf(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            // Only a non-null entry is reused. Anything else is looked up again.
            if (items.TryGetValue(prefab, out var cached) && cached != null) return cached;
            var go = ObjectDB.instance?.GetItemPrefab(prefab);
            var item = go != null ? go.GetComponent<ItemDrop>() : null;
            if (item == null) return null;
            // The cache holds a clone, so later reads never touch the prefab's shared item data.
            cached = item.m_itemData.Clone();

            // The clone is pointed back at its prefab, which a plain clone of the data does not
            // carry.
            cached.m_dropPrefab = go;
            items[prefab] = cached;
            return cached;
        }

        /// <summary>applies here when this client owns <paramref name="target"/>, otherwise sends it to the owner</summary>
        public static void Give(Character target, Kind kind, string prefab, float k, float time, Player from)
        {
            if (target == null || target.m_nview == null || !target.m_nview.IsValid()) return;
            // Without a giver, ZDOID.None stands in as the source.
            if (target.m_nview.IsOwner()) Apply(target, kind, prefab, k, time, from != null ? from.GetZDOID() : ZDOID.None);
            else MeadJarlNet.SendGive(target, kind, prefab, k, time, from);
        }

        /// <summary>apply here (the target's owner); false = refused, status unchanged</summary>
        public static bool Apply(Character c, Kind kind, string prefab, float k, float time, ZDOID from)
        {
            if (c == null || c.IsDead()) return false;
            var item = ItemOf(prefab);
            var se = item?.m_shared?.m_consumeStatusEffect;
            if (se == null || !MeadJarl.IsMead(item))
            {
                LastNote = "no mead " + prefab;
                return false;
            }
            // The strength is kept within 0 to 10, whatever the sender asked for.
            k = Mathf.Clamp(k, 0f, 10f);
            var sem = c.GetSEMan();
            int hash = se.NameHash();

            if (kind == Kind.Toast)
            {
                // an existing copy is refreshed to this toast's length, unless it already lasts longer
                float fulls = Mathf.Clamp(time, 0f, 3600f);
                var have = sem.GetStatusEffect(hash);
                // Say the status lasts 600 s and has run 400, with a 300 s toast. Then 200 s
                // remain, which is under 300, so the copy is refreshed.
                if (have != null && have.m_ttl > 0f && have.m_ttl - have.m_time < fulls)
                {
                    // Setting the elapsed time to ttl - fulls leaves exactly fulls seconds: 600 -
                    // 300 = 300 elapsed, so 300 remain.
                    have.m_time = Mathf.Max(0f, have.m_ttl - fulls);
                    Refreshed++;
                    LastNote = "toast refreshed";
                    return true;
                }
                // Here the copy has at least the toast's length left, or has no duration. The
                // toast is refused and the copy is left alone.
                if (have != null)
                {
                    LastNote = "toast: own copy lasts longer";
                    return false;
                }

                // another status of the same category refuses the toast
                string last = se.m_category;
                if (!string.IsNullOrEmpty(last) && sem.HaveStatusEffectCategory(last))
                {
                    Refused++;
                    LastNote = "toast: category " + last + " taken";
                    return false;
                }
                Pend(c, se, k);
                var placed = sem.AddStatusEffect(se, true);
                // The pending mark is cleared right after the add, whether or not it was placed,
                // so no later add this frame inherits k.
                pendingFor = null;
                if (placed == null)
                {
                    Refused++;
                    return false;
                }

                // the toast lasts the given seconds, scaled as the placed copy's duration was
                if (se.m_ttl > 0f) placed.m_ttl = fulls * (placed.m_ttl / se.m_ttl);
                Applied++;
                LastNote = "toast " + prefab + " " + placed.m_ttl.ToString("0") + " s";
                MeadJarlFx.Play(MeadJarlFx.Cue.Gift, c.GetCenterPoint(), Vector3.up, 0.7f, MeadJarl.FamilyOf(item));
                return true;
            }

            // a gift is refused while the status or its category is already on
            if (sem.GetStatusEffect(hash) != null || (!string.IsNullOrEmpty(se.m_category) && sem.HaveStatusEffectCategory(se.m_category)))
            {
                Refused++;
                LastNote = "gift refused: already under it";
                // Only the local player sees the refusal message. Remote targets are refused
                // silently.
                if (c == Player.m_localPlayer) c.Message(MessageHud.MessageType.TopLeft, "$msg_cantconsume");
                return false;
            }
            Pend(c, se, k);
            var added = sem.AddStatusEffect(se, true);
            pendingFor = null;
            if (added == null)
            {
                Refused++;
                return false;
            }

            // the duration is stretched by the time factor
            if (added.m_ttl > 0f) added.m_ttl *= Mathf.Clamp(time, 0.1f, 5f);
            Applied++;
            LastNote = "gift " + prefab + " " + added.m_ttl.ToString("0") + " s";
            return true;
        }

        /// <summary>A lasting copy of <paramref name="src"/>: its stats, name, tooltip (plus <paramref name="suffix"/>), icon and
        /// attributes, boosted by <paramref name="k"/> and lasting <paramref name="ttl"/>; no category, cooldown, effects or messages.
        /// Its up-front and over-time restoration becomes a per-second rate</summary>
        public static SE_Stats Lasting(string name, SE_Stats src, float k, float ttl, string suffix)
        {
            var z = StatusTemplates.Kept<SE_Stats>(name);
            if (statFields == null)
                statFields = typeof(SE_Stats).GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            // Every public field declared on SE_Stats is copied first. The assignments below then
            // override the ones a lasting copy must not keep.
            foreach (var fi in statFields) fi.SetValue(z, fi.GetValue(src));

            z.m_name = src.m_name;
            z.m_tooltip = src.m_tooltip + suffix;
            z.m_icon = src.m_icon;
            z.m_attributes = src.m_attributes;
            z.m_category = "";
            z.m_ttl = ttl;
            z.m_cooldown = 0f;
            z.m_flashIcon = false;
            z.m_cooldownIcon = false;
            z.m_hidden = false;

            z.m_startEffects = new EffectList();
            z.m_stopEffects = new EffectList();

            z.m_tickEffect = new EffectList();
            z.m_startMessage = "";
            z.m_stopMessage = "";
            z.m_repeatMessage = "";
            z.m_repeatInterval = 0f;
            z.m_pheromoneTarget = null;
            z.m_pheromoneFlee = false;
            z.m_pheromoneSpawnChanceOverride = 0f;
            z.m_pheromoneMaxInstanceOverride = 0;

            // the mead's whole restoration spread over its own duration, at least the barrel interval
            float t = Mathf.Max(Mathf.Max(5f, T("meadjarl.barrel-interval")), src.m_ttl);
            // Per-tick healing counts as its total over the duration. 5 hp every 10 s over 300 s
            // adds 150.
            float hUp = Mathf.Max(0f, src.m_healthUpFront), hT = Mathf.Max(0f, src.m_healthOverTime)
                      + (src.m_tickInterval > 0f && src.m_healthPerTick > 0f ? src.m_healthPerTick * src.m_ttl / src.m_tickInterval : 0f);
            float sUp = Mathf.Max(0f, src.m_staminaUpFront), sT = Mathf.Max(0f, src.m_staminaOverTime);
            float eUp = Mathf.Max(0f, src.m_eitrUpFront), eT = Mathf.Max(0f, src.m_eitrOverTime);
            // The native restoration is zeroed so the copy does not also heal through its own
            // stats. Only the rates table gives it back.
            z.m_healthUpFront = z.m_healthOverTime = z.m_healthPerTick = 0f;
            z.m_tickInterval = 0f;
            z.m_staminaUpFront = z.m_staminaOverTime = 0f;
            z.m_eitrUpFront = z.m_eitrOverTime = 0f;
            z.m_staminaDrainPerSec = 0f;
            z.m_adrenalineUpFront = 0f;

            // Boost runs after the zeroing, so the restoration is scaled only once, through k in
            // the rate below.
            Boost(z, k);
            // Say there is 50 up front and 100 over time, spread over 300 s at k=2. That gives
            // 150/300*2 = 1 hp/s. A later copy with the same name replaces this entry.
            rates[z.NameHash()] = new Rates { Hp = (hUp + hT) / t * k, Stamina = (sUp + sT) / t * k, Eitr = (eUp + eT) / t * k };
            return z;
        }

        /// <summary>hp/s a lasting copy restores (owner side applies it)</summary>
        public static float HpRate(StatusEffect se) => se != null && rates.TryGetValue(se.NameHash(), out var r) ? r.Hp : 0f;

        public static float StaminaRate(StatusEffect se) => se != null && rates.TryGetValue(se.NameHash(), out var r) ? r.Stamina : 0f;

        private sealed class Rates { public float Hp, Stamina, Eitr; }

        /// <summary>owner side only: restore what every held lasting copy gives over <paramref name="dt"/>.
        /// No-op while no copy was made</summary>
        private static void Regenerate(float dt)
        {
            if (rates.Count == 0) return;
            foreach (var c in Character.GetAllCharacters())
            {
                // Only characters this client owns are restored, so each character is healed on
                // one machine.
                if (c == null || c.IsDead() || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) continue;
                var sem = c.GetSEMan();
                if (sem == null) continue;
                foreach (var se in sem.GetStatusEffects())
                {
                    if (se == null || !rates.TryGetValue(se.NameHash(), out var r)) continue;
                    // Healing stops at full health. Stamina and eitr apply to players only.
                    if (r.Hp > 0f && c.GetHealth() < c.GetMaxHealth()) c.Heal(r.Hp * dt, false);
                    if (c is Player p)
                    {
                        if (r.Stamina > 0f) p.AddStamina(r.Stamina * dt);
                        if (r.Eitr > 0f) p.AddEitr(r.Eitr * dt);
                    }
                }
            }
        }

        /// <summary>the local player's update drives the restoration, twice a second</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class Tick
        {
            private static float last;

            private static bool Prepare() => true;

            private static void Postfix(Player __instance)
            {
                // Only the local player's update counts, and at most once per half second, however
                // many players update.
                if (__instance != Player.m_localPlayer || Time.time - last < 0.5f) return;

                // real seconds since the last run, at most two
                float dt = last <= 0f ? 0.5f : Mathf.Min(2f, Time.time - last);
                last = Time.time;
                try { Regenerate(dt); }
                catch (Exception e) { Guard.Report("хмельной ярл: бочка", e); }
            }
        }

        /// <summary>the item cache and a pending target end with the session</summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static class Exit
        {
            private static bool Prepare() => true;

            private static void Prefix()
            {
                // The cloned item data belongs to the ended session's object database and is
                // looked up again next time.
                items.Clear();
                pendingFor = null;
            }
        }
    }
}
