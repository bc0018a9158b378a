using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// The keg on the ally's back, and the feast he keeps while he is alive.
    ///  Two standing rules, storage and light (CONTENT.md §6). He has no
    ///  stored-buff table, so the cap on his stock is the same 64 entries as every
    ///  magic log, and the drink's own downtime map makes the rest of the origin's
    ///  story: the item ages one second a second while it sits, and a restore-only
    ///  drink keeps the temper of the day it was brewed (CONTENT.md §12).
    /// </summary>
    public static class MeadJarlBarrel
    {
        private const string SaveKey = "pt.meadjarl.barrel";

        /// <summary>What he wears -- the shape of a magic log's content, without a
        /// skill, since the barrel gives one.</summary>
        public sealed class Content
        {
            public string Prefab = "", Crafter = "";
            public int Quality = 1, Variant, WorldLevel;
            public long CrafterId;
            public Dictionary<string, string> Data = new Dictionary<string, string>();
        }

        /// <summary>The buff the drink in the barrel gives, as if they had drunk it.</summary>
        public const string AuraId = "meadjarl.feast";

        private static string cachedRaw;
        private static Content cached;

        /// <summary>What he wears. Cached between reads the same way the magic log
        /// is, so the tick that keeps the feast fresh is not a string parse.</summary>
        public static Content Of(Player p)
        {
            string raw;
            if (p == null || p.m_customData == null || !p.m_customData.TryGetValue(SaveKey, out raw)
                || string.IsNullOrEmpty(raw)) return null;
            // The cache is keyed on the raw string, so a single cached entry serves only the one
            // player whose data was read last; a different string reparses and replaces it.
            if (raw == cachedRaw) return cached;

            Content fresh = null;
            try
            {
                ZPackage package = new ZPackage(raw);
                fresh = new Content
                {
                    Prefab = package.ReadString(), Quality = package.ReadInt(),
                    Variant = package.ReadInt(), WorldLevel = package.ReadInt(),
                    CrafterId = package.ReadLong(), Crafter = package.ReadString(),
                };
                int entries = package.ReadInt();
                // At most 64 entries are read even if the count says more; the rest of the package
                // is then left unread.
                for (int i = 0; i < entries && i < 64; i++)
                    fresh.Data[package.ReadString()] = package.ReadString();
            }
            catch { fresh = null; }
            // The raw string is cached even when parsing failed, so the same bad value returns
            // null without a second attempt.
            cachedRaw = raw;
            cached = fresh;
            return fresh;
        }

        private static void Save(Player p, Content c)
        {
            if (c == null)
            {
                // A null content clears the key, which Of then reports as an empty barrel.
                p.m_customData.Remove(SaveKey);
                return;
            }
            ZPackage package = new ZPackage();
            package.Write(c.Prefab);
            package.Write(c.Quality);
            package.Write(c.Variant);
            package.Write(c.WorldLevel);
            package.Write(c.CrafterId);
            package.Write(c.Crafter ?? "");
            package.Write(c.Data.Count);
            foreach (KeyValuePair<string, string> entry in c.Data)
            {
                package.Write(entry.Key);
                package.Write(entry.Value ?? "");
            }
            // The field order here must match the read order in Of exactly: prefab, quality,
            // variant, world level, crafter id, crafter name, then the count and key/value pairs.
            p.m_customData[SaveKey] = package.GetBase64();
        }

        public static ItemDrop.ItemData AsItem(Content c)
        {
            ItemDrop.ItemData prototype = c == null ? null : MeadJarlGift.ItemOf(c.Prefab);
            if (prototype == null) return null;
            // The clone's stack is forced to 1 and its custom data is a new dictionary, so changes
            // to the returned item never reach the stored content.
            ItemDrop.ItemData clone = prototype.Clone();
            clone.m_dropPrefab = prototype.m_dropPrefab;
            clone.m_stack = 1;
            clone.m_quality = c.Quality;
            clone.m_variant = c.Variant;
            clone.m_worldLevel = c.WorldLevel;
            clone.m_crafterID = c.CrafterId;
            clone.m_crafterName = c.Crafter;
            clone.m_customData = new Dictionary<string, string>(c.Data);
            return clone;
        }

        public static bool Put(Player p, ItemDrop.ItemData it)
        {
            if (p == null || !MeadJarl.IsMead(it)) return false;
            if (!(S?.Has(Stat.BackCellar) ?? false)) return false;

            Inventory inv = p.GetInventory();
            if (!inv.ContainsItem(it)) return false;

            Content said = Of(p);
            // Putting in the same kind of mead that is already in the barrel acts as a toggle and
            // takes the stored one out instead of swapping.
            if (said != null && said.Prefab == MeadJarl.PrefabOf(it)) return TakeOut(p, false);

            // Putting a mead in while another is there moves the old one into the
            // inventory. If it will not fit he says so and keeps both, unlike the
            // log, which is cheap to drop -- this one never is.
            if (said != null && it.m_stack > 1 && !inv.HaveEmptySlot())
            {
                ItemDrop.ItemData back = MeadJarlGift.ItemOf(said.Prefab);
                GameObject keg = back?.m_dropPrefab;
                if (!inv.CanAddItem(keg, 1))
                {
                    p.Message(MessageHud.MessageType.Center,
                        L.Id("ui.meadjarl.barrel.full", "No room for the mead in the barrel"));
                    return false;
                }
            }

            Content c = new Content
            {
                Prefab = MeadJarl.PrefabOf(it),
                Quality = it.m_quality, Variant = it.m_variant, WorldLevel = it.m_worldLevel,
                CrafterId = it.m_crafterID, Crafter = it.m_crafterName ?? "",
            };
            if (it.m_customData != null)
                foreach (KeyValuePair<string, string> entry in it.m_customData) c.Data[entry.Key] = entry.Value;

            // The order matters: one item leaves the inventory before the old mead is returned, so
            // a single-item stack frees the slot the old one goes into.
            inv.RemoveOneItem(it);
            // The old mead is returned with dropping allowed, so if it still does not fit it lands
            // on the ground rather than being lost.
            if (said != null) Return(p, said, true);
            Save(p, c);
            Puts++;
            Link.Count("asc.mead.barrel.fill", 1);
            // A bung being drawn and a keg being set down, at his back where
            // it is going (CONTENT.md §12.9); the two that said nothing both.
            MeadJarlFx.Play(MeadJarlFx.Cue.BarrelFill, Back(p), Vector3.up, 1f,
                MeadJarl.FamilyOf(it));
            p.Message(MessageHud.MessageType.TopLeft,
                string.Format(L.Id("ui.meadjarl.barrel.in", "In the barrel: {0}"),
                    Localization.instance.Localize(it.m_shared.m_name)));
            // Keep runs at once so the buff and the back model change in the same frame as the
            // swap, rather than on the next half-second tick.
            Keep(p, true);
            return true;
        }

        public static bool TakeOut(Player p, bool drop)
        {
            Content c = Of(p);
            if (p == null || c == null) return false;
            if (!Return(p, c, drop))
            {
                p.Message(MessageHud.MessageType.Center,
                    L.Id("ui.meadjarl.barrel.noroom", "No room in the inventory"));
                return false;
            }
            // The barrel is cleared only after the mead is back in the inventory or on the ground,
            // so a failed return leaves the content in place.
            Save(p, null);
            TakenOut++;
            Link.Count("asc.mead.barrel.take", 1);
            MeadJarlFx.Play(MeadJarlFx.Cue.BarrelEmpty, Back(p), Vector3.up, 1f,
                MeadJarl.FamilyOf(MeadJarlGift.ItemOf(c.Prefab)));
            Keep(p, true);
            return true;
        }

        private static bool Return(Player p, Content c, bool drop)
        {
            Inventory inv = p.GetInventory();
            ItemDrop.ItemData proto = MeadJarlGift.ItemOf(c.Prefab);
            GameObject keg = proto?.m_dropPrefab;
            // The game's AddItem builds the item from the prefab name, so a prefab that can no
            // longer be resolved falls through to the drop path, which needs the same lookup and
            // then fails too.
            if (keg != null && inv.CanAddItem(keg, 1))
            {
                ItemDrop.ItemData made = inv.AddItem(c.Prefab, 1, c.Quality, c.Variant, c.CrafterId, c.Crafter);
                if (made != null)
                {
                    // AddItem discards the custom data of what it makes, which is
                    // all the drink is, so it goes back the way a log keeps what it holds.
                    // only the state that is number one gets it: a stack made
                    // from two different drinks has none
                    if (made.m_stack <= 1)
                    {
                        made.m_customData = new Dictionary<string, string>(c.Data);
                        made.m_worldLevel = c.WorldLevel;
                    }
                    Returned++;
                    return true;
                }
            }
            if (!drop) return false;
            ItemDrop.ItemData item = AsItem(c);
            if (item == null) return false;
            // Dropped 0.6 m ahead of the player and 0.8 m up, roughly at chest height in front of
            // him.
            ItemDrop.DropItem(item, 1, p.transform.position + p.transform.forward * 0.6f + Vector3.up * 0.8f, Quaternion.identity);
            Dropped++;
            return true;
        }

        /// <summary>Where a press or a swap happens -- at his back, where the keg
        /// is. The host's position at the time is close enough: the cue goes to
        /// everyone nearby, not only to him (CONTENT.md §12.9).</summary>
        private static Vector3 Back(Player p)
        {
            // Example: 0.35 m behind the centre point and 0.2 m above it, along the player's
            // current facing.
            return p.GetCenterPoint() - p.transform.forward * 0.35f + Vector3.up * 0.2f;
        }

        public static int Puts, TakenOut, Returned, Dropped;

        private static StatSet S => Progress.Current?.Stats;
        private static float T(string id) => Tunables.Of(id);

        /// <summary>True while the cape slot is closed to him -- the item in it
        /// cannot be put on, but the slot is still there.</summary>
        public static bool CapeLocked(StatSet s)
        {
            // A slot value of -0.5 or lower counts as closed; the threshold tolerates float sums
            // of talents that total about -1.
            return s != null && s.Get(Stat.EquipmentSlots, Subjects.Of(Subject.ItemCape).Slotted()) <= -0.5f;
        }

        /// <summary>Shift opens the barrel. Left shift and right both, one KEYS
        /// line declaring the pair (GAMEPLAY.md §85); T is untouched for every
        /// class that is not this one.</summary>
        private static bool Shift => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

        /// <summary>How strong the bank the drinks in his barrel drink is -- three talents on itself.</summary>
        public static float K(StatSet s, Content c)
        {
            // The tunable only adds strength: a negative value is clamped to 0, so the multiplier
            // is never below 1. With a tunable of 0.25 and a base of 2, K is 2.5.
            return MeadJarl.EffectK(s, AsItem(c)) * (1f + Mathf.Max(0f, T("meadjarl.barrel-effect")));
        }

        /// <summary>One name per kind that can be on his back, so the status
        /// effect he carries it as is the item's own and the model can be found
        /// from the outside without walking the skill.</summary>
        public static string NameOf(string prefab) => "PT_MeadBarrel." + prefab;
        public static string AuraNameOf(string prefab) => "PT_MeadAura." + prefab;

        /// <summary>True while the drink would have to wait to be switched back.</summary>
        private static bool DrinkGoesFirst(SEMan sem, SE_Stats src)
        {
            foreach (StatusEffect existing in sem.GetStatusEffects())
            {
                if (existing == null) continue;
                // Two effects clash if they share a name hash, or if the drink has a category and
                // the other effect is in the same category.
                bool same = existing.NameHash() == src.NameHash()
                    || (!string.IsNullOrEmpty(src.m_category) && existing.m_category == src.m_category);
                if (!same) continue;
                SE_Stats normal = existing as SE_Stats;
                // Anything that is not a restore-only stats effect blocks the barrel's buff for as
                // long as it is present.
                if (normal == null || !Meads.RestoreOnly(normal)) return true;
                float longest = Mathf.Max(normal.m_healthOverTimeDuration,
                    Mathf.Max(normal.m_staminaOverTimeDuration, normal.m_eitrOverTimeDuration));
                // A restore-only drink blocks only until its longest over-time restore (health,
                // stamina or eitr) has run out; after that it is treated as spent.
                if (existing.m_time < longest) return true;
            }
            return false;
        }

        public static bool Paused { get; private set; }
        private static int liveHash;
        private static string livePrefab;
        private static float liveK;
        private static bool lockedShown;
        /// <summary>
        /// Zero when nothing is live, even if liveK still holds an older value.
        /// </summary>
        public static float LiveK => liveHash == 0 ? 0f : liveK;

        static readonly int ComfortRKey = "pt.meadjarl.comfort.r".GetStableHashCode();

        /// <summary>The comfort a carried barrel gives when its carrier's comfort radius reaches p.</summary>
        public static float ComfortNear(Player p)
        {
            if (p == null) return 0f;
            foreach (Player o in Player.GetAllPlayers())
            {
                ZDO z = o != null && o.m_nview != null && o.m_nview.IsValid() ? o.m_nview.GetZDO() : null;
                float r = z != null ? z.GetFloat(ComfortRKey, 0f) : 0f;
                if (r > 0f && Vector3.Distance(o.transform.position, p.transform.position) <= r)
                    return Tunables.Of("meadjarl.comfort");
            }
            return 0f;
        }
        public static StatusEffect Live(Player p)
            => liveHash == 0 ? null : p?.GetSEMan()?.GetStatusEffect(liveHash);

        /// <summary>Brings the buff from the barrel in line with the talents: it
        /// follows the strength, the instance lives as long as he is there to
        /// carry it -- a held thing leaves on disconnect, so nothing outlives him
        /// -- and the killing savage drops the whole of it.</summary>
        public static void Keep(Player p, bool now = false)
        {
            StatSet s = S;
            if (p == null || s == null) return;

            bool alive = s.Has(Stat.BackCellar);
            Content c = Of(p);
            // Without the talent the mead is taken out with dropping allowed, so losing the talent
            // never destroys the stored mead.
            if (!alive && c != null)
            {
                TakeOut(p, true);
                c = null;
            }
            // The barrel's comfort radius rides on his ZDO, so allies near him read it as well.
            if (p.m_nview != null && p.m_nview.IsValid() && p.m_nview.IsOwner())
                p.m_nview.GetZDO().Set(ComfortRKey, alive && c != null
                    ? Tunables.Of("meadjarl.comfort-radius") * s.Apply(Stat.AreaPct, 1f, Subjects.Of(Subject.Aura)) : 0f);

            // the cape slot the keg stands in -- before the
            // aura, which is the only thing this tells him about
            if (CapeLocked(s) && p.m_shoulderItem != null)
            {
                p.UnequipItem(p.m_shoulderItem, true);
                if (!lockedShown)
                {
                    p.Message(MessageHud.MessageType.Center,
                        L.Id("ui.meadjarl.nocape", "The barrel on your back takes the cape's place"));
                    lockedShown = true;
                }
            }
            if (!CapeLocked(s)) lockedShown = false;

            SEMan sem = p.GetSEMan();
            string prefab = alive && c != null && !p.IsDead() ? c.Prefab : null;
            SE_Stats src = prefab == null ? null : MeadJarlGift.ItemOf(prefab)?.m_shared?.m_consumeStatusEffect as SE_Stats;
            // A mead whose consume effect is not a stats effect gets no buff at all; prefab is
            // cleared so every later step treats it as empty.
            if (src == null) prefab = null;
            // A drink with the downtime map stops aging the moment it is held at
            // his back, not when he touches it. So the one in the barrel does not
            // go out while one of two it counts as is still running: the second
            // waits in the item, where it is aging, and comes in when the first
            // has finished. Both of them running anyway is still the world's
            // explicit answer, and not this path's place to make it.
            bool wait = prefab != null && DrinkGoesFirst(sem, src);
            Paused = wait;
            // Target is 0 for an empty barrel; the strength is computed only when there is a drink
            // to apply.
            float target = prefab == null ? 0 : K(s, c);

            // The live effect is rebuilt whenever the drink changes, it has to wait, or the
            // strength moves by more than 0.005; smaller drifts leave the running effect alone.
            if (liveHash != 0 && (prefab != livePrefab || wait
                || Mathf.Abs(target - liveK) > 0.005f
                || prefab == null))
            {
                sem.RemoveStatusEffect(liveHash, true);
                liveHash = 0;
                livePrefab = null;
            }
            if (prefab != null && !wait && liveHash == 0)
            {
                SE_Stats st = MeadJarlGift.Lasting(NameOf(prefab), src, target, 0f,
                    "\n" + L.Id("ui.meadjarl.barrel.tip", "From the barrel on your back: lasts while the mead is in it."));
                // The effect is added with reset set, and liveHash stays 0 if the game refuses it,
                // so the next tick tries again.
                StatusEffect made = sem.AddStatusEffect(st, true, 0);
                if (made != null)
                {
                    liveHash = made.NameHash();
                    livePrefab = prefab;
                    liveK = target;
                    if (made is SE_Stats fresh2) MeadPotency.Remember(fresh2, target);
                }
            }

            bool aura = prefab != null && s.Has(Stat.EndlessFeast);
            // what he carries and what he shares with everyone near him, as ZDO
            // state -- the buff work is the host's, but the keg has to read the
            // same anywhere the player goes (a peer's copy does none of it and
            // never did: the old code read the local player's talents through a
            // property that falls back to them anywhere)
            ZNetView nv = p.m_nview;
            if (nv != null && nv.IsValid() && nv.IsOwner())
            {
                ZDO z = nv.GetZDO();
                // The hash is the stable hash of the prefab name, the same key ObjectDB resolves
                // back to a prefab in ApplyAura; 0 means no barrel.
                int hash = alive && c != null && !p.IsDead() ? c.Prefab.GetStableHashCode() : 0;
                if (z.GetInt(ZdoMead, 0) != hash)
                {
                    z.Set(ZdoMead, hash);
                    // Visuals are refreshed only when the hash changes, which is what makes the
                    // Vis patch rebuild or remove the model.
                    p.m_visEquipment?.UpdateEquipmentVisuals();
                }
                float k = prefab == null ? 0f
                    : wait ? K(s, c) : liveK;
                if (Mathf.Abs(z.GetFloat(ZdoK, 0f) - k) > 0.001f) z.Set(ZdoK, k);
                Auras.AuraDef pulse = Def();
                // armour the buff with everything near it, so HaveForAlly
                // reads what he can hear without knowing he is at his back
                pulse.Radius = Mathf.Max(1f, T("meadjarl.aura-radius"));
                // A radius of 0 in the ZDO is what switches the aura off for everyone reading it.
                float radius = aura ? Auras.Radius(pulse, s) : 0f;
                if (Mathf.Abs(z.GetFloat(ZdoAura, 0f) - radius) > 0.01f) z.Set(ZdoAura, radius);
            }

            if (aura && !Auras.IsActive(AuraId)) Auras.Start(AuraId, out _);
            else if (!aura && Auras.IsActive(AuraId)) Auras.Stop(AuraId);
        }

        private static Auras.AuraDef def;
        private static Auras.AuraDef Def()
        {
            // The definition is built and registered once; later calls return the same object,
            // which Keep mutates for the radius.
            if (def != null) return def;
            def = new Auras.AuraDef
            {
                Id = AuraId, Name = L.Id("ui.meadjarl.aura", "Endless Feast"),
                Icon = "v2:mead", Radius = Mathf.Max(1f, T("meadjarl.aura-radius")),
                Colour = new Color(1f, 0.72f, 0.25f),
                Apply = ApplyAura,
            };
            Auras.Register(def);
            return def;
        }

        /// <summary>Remembers the strength each drink kept, so an ally who already
        /// carries that buff and is as strong finds nothing to do.</summary>
        private static readonly ConditionalWeakTable<StatusEffect, Strength> auraK
            = new ConditionalWeakTable<StatusEffect, Strength>();
        private sealed class Strength { public float K; }

        private static readonly Dictionary<int, float> best = new Dictionary<int, float>();
        public static int AuraApplied, AuraRefreshed, AuraSkipped;

        private static void ApplyAura(Character c, float strength, float seconds)
        {
            if (c == null || c.IsDead()) return;
            // The dictionary is shared and cleared on each call, so this method is not re-entrant.
            best.Clear();

            // Every player's share, strongest per drink, read off the network
            // object the keeper replicates their keg into.
            // This used to read the local player's own talents and items, so a
            // peer's keg gave the host's allies its talents and the wrong drink.
            foreach (Player src in Player.GetAllPlayers())
            {
                // A player never receives the aura from his own barrel; his own copy comes from
                // Keep.
                if (src == null || src == c || src.IsDead()) continue;
                ZDO z = src.m_nview != null && src.m_nview.IsValid() ? src.m_nview.GetZDO() : null;
                if (z == null) continue;
                float radius = z.GetFloat(ZdoAura, 0f);
                int wanted = z.GetInt(ZdoMead, 0);
                float k = z.GetFloat(ZdoK, 0f);
                // A player counts only when radius, drink and strength are all set; any zero means
                // his aura is off.
                if (radius <= 0f || wanted == 0 || k <= 0f) continue;

                Vector3 d = src.transform.position - c.transform.position;
                d.y = 0f;
                // Distance is horizontal only, with 0.5 m of slack, so height differences and
                // standing at the edge do not flicker the aura.
                if (d.magnitude > radius + 0.5f) continue;

                float previous;
                // Several carriers of the same drink give one effect, at the strongest of their
                // strengths.
                if (!best.TryGetValue(wanted, out previous) || k > previous) best[wanted] = k;
            }

            SEMan sem = c.GetSEMan();
            foreach (KeyValuePair<int, float> drink in best)
            {
                // The item's own effect, looked up the way any other reads it:
                // the comparison is the drink's name and category, and those are
                // the same object in every save -- a path into
                // a dependency's prefab is what this changes from.
                GameObject foundPrefab = ObjectDB.instance?.GetItemPrefab(drink.Key);
                ItemDrop foundItem = foundPrefab != null ? foundPrefab.GetComponent<ItemDrop>() : null;
                SE_Stats effect = foundItem?.m_itemData?.m_shared?.m_consumeStatusEffect as SE_Stats;
                if (effect == null) continue;
                string prefab = foundPrefab.name;

                // An ally who already has the drink, its barrel version, or anything in its
                // category is left alone, so the aura never stacks on a real drink.
                if (sem.HaveStatusEffect(effect.NameHash())
                    || sem.HaveStatusEffect(NameOf(prefab).GetStableHashCode())
                    || (!string.IsNullOrEmpty(effect.m_category) && sem.HaveStatusEffectCategory(effect.m_category)))
                {
                    AuraSkipped++;
                    continue;
                }

                // The aura strength is clamped to 0..3 before it scales the carrier's strength;
                // e.g. k 2 at strength 1.5 gives 3.
                float target = drink.Value * Mathf.Clamp(strength, 0f, 3f);
                int auraHash = AuraNameOf(prefab).GetStableHashCode();
                // remembered under the bank it was built with, on the instance
                // itself -- so a new seat only acts when the bank rose, and a
                // load or a re-log, which builds a fresh table, always acts once
                StatusEffect existing = sem.GetStatusEffect(auraHash);
                // An effect not found in the table counts as strength 0, so after a reload the
                // first pass always rebuilds it.
                float kept = existing != null && auraK.TryGetValue(existing, out Strength s) ? s.K : 0f;
                // An equal or weaker target, within 0.005, only extends and resets the existing
                // effect instead of replacing it.
                if (existing != null && target <= kept + 0.005f)
                {
                    existing.m_ttl = Mathf.Max(existing.m_ttl, seconds);
                    existing.ResetTime();
                    AuraRefreshed++;
                    continue;
                }
                if (existing != null) sem.RemoveStatusEffect(auraHash, true);

                // Duration is at least half a second, so a zero or tiny pulse interval still
                // yields a visible effect.
                SE_Stats lent = MeadJarlGift.Lasting(AuraNameOf(prefab), effect, target, Mathf.Max(0.5f, seconds),
                    "\n" + L.Id("ui.meadjarl.aura.tip", "From an ally's barrel: lasts while you stay near them."));
                StatusEffect applied = sem.AddStatusEffect(lent, true, 0);
                if (applied != null)
                {
                    // Remove before Add because ConditionalWeakTable.Add throws when the key is
                    // already present.
                    auraK.Remove(applied);
                    auraK.Add(applied, new Strength { K = target });
                    if (applied is SE_Stats fresh && c == Player.m_localPlayer)
                        MeadPotency.Remember(fresh, target);
                    AuraApplied++;
                    // a mouth finding a drink in the air, a beat above its
                    // middle (CONTENT.md §12.9)
                    MeadJarlFx.Play(MeadJarlFx.Cue.AuraEnter, c.GetCenterPoint(),
                        Vector3.up, 1f, MeadJarl.FamilyOf(foundItem.m_itemData));
                }
            }
        }

        private static readonly int ZdoMead = "pt.meadjarl.barrel".GetStableHashCode();
        private static readonly int ZdoK = "pt.meadjarl.barrel.k".GetStableHashCode();
        private static readonly int ZdoAura = "pt.meadjarl.aura.r".GetStableHashCode();

        /// <summary>The model already on each player, and the recipe it was built
        /// from. The model is created in the player's own space and carried by the
        /// body from there: parented to a bone, it is weighted to that bone and
        /// glides through the skinning around it instead of going where the model
        /// says, because the bone is already posed by the time the rendering system
        /// reads the mesh. Children of the player object are transformed after the
        /// whole skeleton has been posed, so the one written last is read last.
        /// </summary>
        public static GameObject ModelOn(VisEquipment v)
            => v != null && shown.TryGetValue(v, out Shown s) ? s.Go : null;
        private static readonly ConditionalWeakTable<VisEquipment, Shown> shown
            = new ConditionalWeakTable<VisEquipment, Shown>();
        private sealed class Shown { public int Hash; public GameObject Go; }

        /// <summary>The model for a recipe, or null if there is nothing to draw it
        /// from. The barrel prefab is a finished object, so its own meshes are
        /// lifted into an empty transform straight off the model -- no network,
        /// no item data, and a failure only leaves the keeper bare. The old
        /// version pulled item prefabs off a server that had not finished
        /// replicating them, expected every item prefab to carry a ZNetView (most
        /// of them do not), and poked the shader of everything it could reach.
        /// </summary>
        private static GameObject BuildModel(VisEquipment v, int meadHash)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return null;

            GameObject source = null;
            // The first of these prefab names that the scene knows is used; if none is found no
            // model is built.
            foreach (string candidate in new[] { "piece_chest_barrel", "barrell", "Barrel" })
            {
                source = scene.GetPrefab(candidate);
                if (source != null) break;
            }
            // Spine1 is tried first and Spine is the fallback; without either bone there is
            // nothing to follow and no model.
            Transform spine = Utils.FindChild(v.transform, "Spine1", Utils.IterativeSearchType.DepthFirst)
                ?? Utils.FindChild(v.transform, "Spine", Utils.IterativeSearchType.DepthFirst);
            if (source == null || spine == null) return null;

            // Each part keeps the world transform it has in the prefab, through
            // one shared world->local matrix the whole model is made of. The old
            // version rebuilt the order with the child-in-parent formula, which
            // only works when every part's own parent chain is the same one --
            // and prefab_barrel's parts were not, so what stood on his back was a
            // pile of parts scattered in the air behind him.
            GameObject back = new GameObject("PT_MeadBarrelBack");
            GameObject body = new GameObject("body");
            body.transform.SetParent(back.transform, false);

            Bounds box = default;
            bool any = false;
            foreach (MeshFilter mf in source.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || mf.sharedMesh == null) continue;

                // lod1/lod2 are the same barrel in place of itself, not parts of
                // it; collider hulls are not drawn at all
                string an = mf.name.ToLowerInvariant();
                // Only LOD0 meshes are kept, and a name containing lod0 passes even though it also
                // contains lod.
                if (an.Contains("lod") && !an.Contains("lod0")) continue;
                if (an.Contains("collider") || an.Contains("wear") || an.Contains("worn")
                    || an.Contains("broken") || an.Contains("damaged") || an.Contains("snow")
                    || an.Contains("open")) continue;
                if (!mr.enabled || !ShownIn(mf.transform, source.transform)) continue;

                GameObject part = new GameObject(mf.name);
                part.transform.SetParent(body.transform, false);
                // Each part's pose is taken relative to the prefab root's world pose, so parts
                // from different parent chains still land in one consistent space.
                part.transform.localPosition = Quaternion.Inverse(source.transform.rotation) * (mf.transform.position - source.transform.position);
                part.transform.localRotation = Quaternion.Inverse(source.transform.rotation) * mf.transform.rotation;
                // lossyScale carries the whole parent chain's scale into a single local scale;
                // with a skewed parent chain it is an approximation.
                part.transform.localScale = mf.transform.lossyScale;

                part.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                Renderer r = part.AddComponent<MeshRenderer>();
                r.sharedMaterials = mr.sharedMaterials;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

                // Bounds use only the mesh's min and max corners, transformed into world space,
                // which is enough to size and centre the barrel.
                Bounds pb = GeometryUtility.CalculateBounds(new[] { mf.sharedMesh.bounds.min, mf.sharedMesh.bounds.max }, part.transform.localToWorldMatrix);
                if (!any) { box = pb; any = true; }
                else box.Encapsulate(pb);
            }
            if (!any)
            {
                UnityEngine.Object.Destroy(back);
                return null;
            }

            // Against the spine it stands across the player and reads as a lump
            // blocking them; lying along it the bung faces behind him and the
            // span runs shoulder to shoulder.
            float longest = Mathf.Max(0.01f, Mathf.Max(box.size.y, Mathf.Max(box.size.x, box.size.z)));
            float configured = Tunables.Of("meadjarl.barrel-size");
            // With no configured size the barrel is scaled so its longest side is 0.5 m; the
            // factor always stays within 0.05 to 2.
            float fit = Mathf.Clamp(configured > 0 ? configured / longest : 0.5f / longest, 0.05f, 2f);
            // Parts are shifted by the box centre so the body's own origin sits in the middle of
            // the barrel before it is scaled and turned.
            foreach (Transform part in body.transform) part.localPosition -= box.center;
            body.transform.localScale = Vector3.one * fit;
            // Prefab-local geometry is wanted in backpack-local space: in this
            // probe the body reached Root as m_scale (2, 2, 0.5), so the previous
            // player-local correction was applied twice.
            body.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);

            // The bung end sits back and up, so it fits between the shoulders
            // rather than into them; at the origin the whole body began behind
            // the player's core and the bung came out of his chest.
            Follow follow = back.AddComponent<Follow>();
            follow.Root = v.transform;
            follow.Bone = spine;
            // Placed once right away so the model does not appear at the origin for its first
            // frame.
            follow.LateUpdate();
            return back;
        }

        /// <summary>Every part of the model that the prefab itself shows -- on the
        /// floor as a piece it is rebuilt with parts hidden by construction level,
        /// and some parts of the model (the lids) are hidden by default and only
        /// switched on by the lid cover once the barrel is closed.</summary>
        private static bool ShownIn(Transform t, Transform root)
        {
            for (Transform c = t; c != null; c = c.parent)
            {
                // Any inactive object between the mesh and the prefab root hides it, matching what
                // the prefab shows by default.
                if (!c.gameObject.activeSelf) return false;
                if (c == root) break;
            }
            return true;
        }

        /// <summary>Builds the back model for a smoke test.</summary>
        internal static GameObject BuildModelForTest(VisEquipment v) => BuildModel(v, 1);

        /// <summary>
        /// Puts the keg on the keeper's back. The back model is rebuilt when
        /// the ZDO's recipe changes.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateEquipmentVisuals))]
        private static class Vis
        {
            private static bool Prepare() { return true; } // see Forge.Fires
            private static void Postfix(VisEquipment __instance)
            {
                if (Env.Headless) return;
                ZDO z = __instance.m_nview != null && __instance.m_nview.IsValid() ? __instance.m_nview.GetZDO() : null;
                int want = z == null ? 0 : z.GetInt(ZdoMead, 0);
                Shown cur = shown.GetOrCreateValue(__instance);
                // Nothing is rebuilt while the recipe is unchanged and a model exists; a destroyed
                // model with the same hash is rebuilt.
                if (cur.Hash == want && (want == 0 || cur.Go != null)) return;

                // The old model is removed before the hash is updated, so a failed build leaves
                // the player bare rather than with a stale barrel.
                if (cur.Go != null) UnityEngine.Object.Destroy(cur.Go);
                cur.Go = null;
                cur.Hash = want;
                if (want == 0) return;
                try { cur.Go = BuildModel(__instance, want); }
                catch (Exception e)
                {
                    // says why he has no keg on -- silent if this starts firing
                    // every tick, which would itself be the fault
                    LogOnce.Say("[MeadJarl]", "barrel model: " + e.Message, true);
                }
            }
        }

        private sealed class Follow : MonoBehaviour
        {
            public Transform Root, Bone;
            internal void LateUpdate()
            {
                // When the player or bone goes away the model removes itself, so it never outlives
                // its carrier.
                if (Root == null || Bone == null) { Destroy(gameObject); return; }
                // the bung end sits back and up off the shoulders, so it lies
                // across his back instead of standing through his chest;
                // which way is back is the player's facing, not where the bone
                // happens to point
                Vector3 at = Bone.position - Root.forward * 0.27f + Root.up * 0.02f;
                transform.SetPositionAndRotation(at, Root.rotation);
            }
        }

        /// <summary>
        /// Keeps the buff in step while he lives: it follows how many barrels he
        /// is wearing, the talents decide how strong, own logs take it. Runs on
        /// the owner -- the buff is theirs.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class Tick
        {
            private static float next;
            private static bool Prepare() { return true; } // see Forge.Fires
            private static void Postfix(Player __instance)
            {
                // Only the local player runs this, at most every half second, since the buff and
                // the ZDO values are his to keep.
                if (__instance != Player.m_localPlayer || Time.time < next) return;
                next = Time.time + 0.5f;
                try
                {
                    // Def is called first so the aura is registered before Keep may start it.
                    Def();
                    Keep(__instance);
                }
                catch (Exception e) { Guard.Report("хмельной ярл: бочка", e); }
            }
        }

        /// <summary>
        /// The cape slot is closed while he wears a keg.
        /// Placed ahead of the barrel's own item checks: it is about the
        /// slot, not the item, so either opening does the same and only this
        /// one can be ahead of ShowOptions.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static class NoCape
        {
            private static bool Prepare() { return true; } // see Guard
            [HarmonyPriority(Priority.High)]
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // Only shoulder items on the local player are blocked; every other equip goes
                // through untouched.
                if (__instance != Player.m_localPlayer || item?.m_shared == null
                    || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shoulder
                    || !CapeLocked(S)) return true;
                // saying nothing left the button reading as dead, with no way
                // to learn why
                ((Character)__instance).Message(MessageHud.MessageType.Center,
                    L.Id("ui.meadjarl.nocape", "The barrel on your back takes the cape's place"));
                // Returning false skips the game's equip and reports it as not equipped.
                __result = false;
                return false;
            }
        }

        /// <summary>Right-clicking a mead in an open moves it into the barrel
        /// behind him -- Shift, because the barrel is a thing you manage, not
        /// one you reach for in a fight -- and right-clicking the one in it, again
        /// or with his hands free, takes it back. A keg that
        /// will not go on means nothing.</summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
        private static class Click
        {
            private static bool Prepare() { return true; } // see Guard
            [HarmonyPriority(Priority.High)]
            private static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item, bool __runOriginal)
            {
                // When another prefix has already skipped the original, this one does nothing
                // further.
                if (!__runOriginal) return false;
                Player p = Player.m_localPlayer;
                if (p == null || item == null || grid == null
                    || grid.GetInventory() != p.GetInventory() || !Shift
                    || !MeadJarl.IsMead(item) || !(S?.Has(Stat.BackCellar) ?? false)) return true;
                try { Put(p, item); }
                catch (Exception e) { Guard.Report("хмельной ярл: бочка", e); }
                // Once the click is taken by the barrel, the game's own right-click use is skipped
                // even if Put refused the mead.
                return false;
            }
        }

        /// <summary>Forgets the live buff and the cached content when the world closes.</summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static class Exit
        {
            private static bool Prepare() { return true; } // see Forge.Fires
            private static void Prefix()
            {
                // Static state is per process, so it is reset when the world closes, or a stale
                // hash would refer to another session's effect.
                liveHash = 0;
                livePrefab = null;
                cachedRaw = null;
                cached = null;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class Spawn
        {
            private static bool Prepare() { return true; } // see Warden
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                // The owned status effect dies with the old character.
                liveHash = 0;
                livePrefab = null;
                Paused = false;
                Def();
            }
        }
    }
}
