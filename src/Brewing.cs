/*
 * Stores brew potency and duration as strings in an item's custom data and carries them through a
 * fermenter. Kind classifies an item from a custom-data marker, a registered prefab or a name
 * prefix. Stamp writes crafted values, and Power and Keep read them back clamped. When mead goes
 * into a barrel, its values are sent by RPC to the barrel's owner, who stores them in the ZDO.
 * RPC_Tap snapshots them while the barrel is still full, and DelayedTap installs the snapshot as
 * the static output. The OnCreateNew postfixes copy that output onto each mead drop created while
 * it is active.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public enum BrewKind
    {
        None,
        Mead,
        Potion,
        Oil,
    }

    /// <summary>
    /// Мёд, зелья и масла несут в customData силу и длительность, выставленные при крафте.
    /// Бочка запоминает их при закладке мёда и передаёт разлитым напиткам.
    /// </summary>
    public static class Brewing
    {
        public const string KindKey = "pt.brewKind";
        // Ключи силы и длительности в customData предмета.
        public const string PotionKey = "pt.potionPower";
        public const string OilPowerKey = "pt.oilbrew", OilKeepKey = "pt.oilkeep";

        /// <summary>
        /// Exact, ordinal prefab names; registering a name again overwrites its earlier kind.
        /// </summary>
        static readonly Dictionary<string, BrewKind> kinds = new Dictionary<string, BrewKind>(StringComparer.Ordinal);

        public static void Register(string prefab, BrewKind kind)
        {
            if (!string.IsNullOrEmpty(prefab)) kinds[prefab] = kind;
        }

        public static BrewKind Kind(string prefab, string marker = null)
        {
            // A marker wins if it names a real kind other than None; parsing ignores case, and
            // numeric strings outside the enum are rejected by IsDefined. Next comes the registry,
            // then the name prefix, so an unregistered prefab named MeadX is Mead and PotionX is
            // None.
            if (Enum.TryParse(marker, true, out BrewKind m) && m != BrewKind.None && Enum.IsDefined(typeof(BrewKind), m))
                return m;
            if (prefab == null) return BrewKind.None;
            if (kinds.TryGetValue(prefab, out BrewKind kind)) return kind;
            return prefab.StartsWith("Mead", StringComparison.Ordinal) || prefab.StartsWith("BarleyWine", StringComparison.Ordinal)
                ? BrewKind.Mead : BrewKind.None;
        }

        public static BrewKind Kind(ItemDrop.ItemData item)
        {
            if (item == null) return BrewKind.None;
            string marker = null;
            item.m_customData?.TryGetValue(KindKey, out marker);
            return Kind(item.m_dropPrefab != null ? Utils.GetPrefabName(item.m_dropPrefab) : null, marker);
        }

        // Стат силы для вида напитка.
        public static Stat PowerStat(BrewKind kind)
        {
            // Any kind other than Mead and Potion, None included, maps to the oil stat.
            switch (kind)
            {
                case BrewKind.Mead: return Stat.MeadPowerPct;
                case BrewKind.Potion: return Stat.PotionPowerPct;
                default: return Stat.OilPowerPct;
            }
        }

        /// <summary>
        /// Negative values become 0 before the stat's own clamp applies.
        /// </summary>
        public static float Cap(float value, Stat stat)
            => StatText.Clamp(stat, Mathf.Max(0f, value));

        public static float Power(ItemDrop.ItemData item)
        {
            BrewKind kind = Kind(item);
            if (kind == BrewKind.None) return 0f;
            // Each kind reads its own key. Oil falls back to the mead key "pt.brew" when its own
            // key reads 0.
            float value = Crafting.Stamped(item, kind == BrewKind.Mead ? "pt.brew"
                : (kind == BrewKind.Potion ? PotionKey : OilPowerKey));
            if (kind == BrewKind.Oil && value == 0f) value = Crafting.Stamped(item, "pt.brew");
            return Cap(value, PowerStat(kind));
        }

        public static float Keep(ItemDrop.ItemData item)
        {
            BrewKind kind = Kind(item);
            if (kind != BrewKind.Mead && kind != BrewKind.Oil) return 0f;
            // Potions have no duration here and return 0, as does None.
            float value = Crafting.Stamped(item, kind == BrewKind.Oil ? OilKeepKey : "pt.keep");
            if (kind == BrewKind.Oil && value == 0f) value = Crafting.Stamped(item, "pt.keep");
            return Cap(value, kind == BrewKind.Oil ? Stat.OilKeepPct : Stat.MeadKeepPct);
        }

        internal static void Write(ItemDrop.ItemData item, string key, float value)
        {
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            // The round-trip format with the invariant culture lets the value parse back exactly,
            // whatever the machine's locale.
            item.m_customData[key] = value.ToString("R", CultureInfo.InvariantCulture);
        }

        internal static void Stamp(ItemDrop.ItemData item, StatSet stats)
        {
            BrewKind kind = Kind(item);
            // Stored values only ever rise: with 20 stamped and a stat of 15, the item keeps 20.
            if (kind == BrewKind.None || stats == null) return;
            Stat stat = PowerStat(kind);
            float value = Cap(stats.Get(stat), stat);
            string key = kind == BrewKind.Mead ? "pt.brew" : (kind == BrewKind.Potion ? PotionKey : OilPowerKey);
            if (value > Crafting.Stamped(item, key)) Write(item, key, value);
            if (kind == BrewKind.Mead || kind == BrewKind.Oil)
            {
                Stat keepStat = kind == BrewKind.Mead ? Stat.MeadKeepPct : Stat.OilKeepPct;
                key = kind == BrewKind.Mead ? "pt.keep" : OilKeepKey;
                float keep = Cap(stats.Get(keepStat), keepStat);
                if (keep > Crafting.Stamped(item, key)) Write(item, key, keep);
            }
        }

        // --- Бочка: сила и длительность заложенного мёда хранятся в ZDO и переходят на разлитые напитки.
        static readonly ConditionalWeakTable<Fermenter, PendingBatch> pending = new ConditionalWeakTable<Fermenter, PendingBatch>();
        /// <summary>
        /// RPC name and barrel ZDO keys for the pending batch's power and duration.
        /// </summary>
        const string Rpc = "PT_BrewStamp", PowerZdo = "pt.brew.power", KeepZdo = "pt.brew.keep";

        [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.Awake))]
        static class Fermenter_Awake
        {
            static void Postfix(Fermenter __instance)
            {
                Fermenter barrel = __instance;
                if (barrel.m_nview == null || !barrel.m_nview.IsValid()) return;
                // Владелец бочки записывает присланные силу и длительность в ZDO.
                Credit.Listen(barrel.m_nview);
                // Every instance registers the handler, but only the owner writes. It writes only
                // while the barrel's content hash still equals the one sent, so values never land
                // on a different batch.
                barrel.m_nview.Register<int, float, float>(Rpc, (_, content, power, keep) =>
                {
                    if (!barrel.m_nview.IsOwner() || barrel.GetContent() != content) return;
                    barrel.m_nview.GetZDO().Set(PowerZdo, Cap(power, Stat.MeadPowerPct));
                    barrel.m_nview.GetZDO().Set(KeepZdo, Cap(keep, Stat.MeadKeepPct));
                });
            }
        }

        [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.RPC_AddItem))]
        static class Fermenter_AddReset
        {
            static void Prefix(Fermenter __instance, int __1, out bool __state)
            {
                // True only when this call starts a new batch: the barrel is owned, empty, and
                // accepts the item hash passed as the second argument.
                __state = __instance.m_nview.IsOwner() && __instance.GetContent() == 0
                    && __instance.IsItemAllowed(__1);
            }

            static void Postfix(Fermenter __instance, bool __state)
            {
                // Zeroes values left by the previous batch once the barrel actually filled.
                if (!__state || __instance.GetContent() == 0) return;
                __instance.m_nview.GetZDO().Set(PowerZdo, 0f);
                __instance.m_nview.GetZDO().Set(KeepZdo, 0f);
            }
        }

        [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.AddItem))]
        static class Fermenter_AddStamp
        {
            static void Postfix(Fermenter __instance, ItemDrop.ItemData item, bool __result)
            {
                // Nothing is sent if the item was not added, if CraftBrewer.JustQueued is set, for
                // non-mead, or without a drop prefab. The content is sent as the stable hash of
                // the prefab name, which the owner compares with GetContent.
                if (!__result || CraftBrewer.JustQueued || Kind(item) != BrewKind.Mead
                    || item.m_dropPrefab == null) return;
                __instance.m_nview.InvokeRPC(Rpc, StringExtensionMethods.GetStableHashCode(Utils.GetPrefabName(item.m_dropPrefab)),
                    Power(item), Keep(item));
                StatSet owner = Progress.Current?.Stats;
                // Метка заложившего: скорость брожения, сила, длительность и шанс лишней порции.
                Credit.Stamp(__instance.m_nview, Player.m_localPlayer, ("ferment", StatText.Clamp(Stat.FermentSpeedPct,
                        owner?.Get(Stat.FermentSpeedPct) ?? 0f)), ("power", Power(item)), ("keep", Keep(item)), ("extra",
                    Mathf.Clamp01(owner?.Get(Stat.ExtraChance, Subjects.Of(Subject.Mead).Slotted()) ?? 0f)));
            }
        }

        [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.GetHoverText))]
        static class Fermenter_Hover
        {
            static void Postfix(Fermenter __instance, ref string __result)
            {
                __result += Credit.Describe(__instance.m_nview, "credit.brewed-by", "Brewed by",
                    ("credit.ferment-speed", "Fermentation speed", "ferment", true), ("credit.potency", "Potency", "power", true),
                    ("credit.duration", "Duration", "keep", true));
            }
        }

        // --- Снимок бочки на время разлива
        struct Batch
        {
            public bool Active;
            public float Power, Keep, Extra;
            public string By;
            public long ById;
        }

        static Batch output;

        sealed class PendingBatch { public Batch Value; }

        // Снимок берётся в RPC_Tap, пока бочка ещё полна, и ждёт DelayedTap.
        [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.RPC_Tap))]
        static class Fermenter_BeginTap
        {
            static void Prefix(Fermenter __instance, out Batch __state)
            {
                // The snapshot is taken only by the owner of a Ready barrel, before tapping
                // empties it; otherwise it is default, with Active false.
                __state = __instance.m_nview.IsOwner() && __instance.GetStatus() == Fermenter.Status.Ready
                    ? Output(__instance) : default;
            }

            static void Postfix(Fermenter __instance, Batch __state)
            {
                if (!__state.Active || __instance.GetContent() != 0) return;
                // Stored only once the tap has emptied the barrel. ConditionalWeakTable.Add throws
                // on an existing key, hence Remove first.
                pending.Remove(__instance);
                pending.Add(__instance, new PendingBatch { Value = __state });
            }
        }

        // На время DelayedTap выход бочки - снимок; выпавший шанс лишней порции добавляет к превращению одну.
        [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.DelayedTap))]
        static class Fermenter_Tap
        {
            struct TapState
            {
                public Batch Previous;
                public Fermenter.ItemConversion Conversion;
                public int Count;
            }

            static void Prefix(Fermenter __instance, out TapState __state)
            {
                // The previous output is kept so nested or later calls are restored. Without a
                // pending snapshot the ZDO is read live.
                __state = new TapState { Previous = output };
                output = pending.TryGetValue(__instance, out PendingBatch p) ? p.Value : Output(__instance);
                pending.Remove(__instance);
                Fermenter.ItemConversion item = __instance.GetItemConversion(__instance.m_delayedTapItem);
                if (item == null || item.m_to == null || Kind(Utils.GetPrefabName(item.m_to.gameObject), null) != BrewKind.Mead
                    || output.Extra <= 0f || UnityEngine.Random.value >= output.Extra) return;
                __state.Conversion = item;
                __state.Count = item.m_producedItems;
                item.m_producedItems++;
            }

            static Exception Finalizer(Exception __exception, TapState __state)
            {
                // The conversion entry belongs to the barrel and persists, so the count is put
                // back and the bonus applies to this tap only, even when DelayedTap throws.
                if (__state.Conversion != null) __state.Conversion.m_producedItems = __state.Count;
                output = __state.Previous;
                return __exception;
            }
        }

        static Batch Output(Fermenter barrel)
        {
            // Power and duration are clamped as on write; the chance of an extra portion is
            // clamped to 0–1 and read from the Credit stamp.
            return new Batch { Active = true, Power = Cap(barrel.m_nview.GetZDO().GetFloat(PowerZdo, 0f), Stat.MeadPowerPct),
                Keep = Cap(barrel.m_nview.GetZDO().GetFloat(KeepZdo, 0f), Stat.MeadKeepPct), By = Credit.By(barrel.m_nview), ById = Credit.Id(barrel.m_nview),
                Extra = Mathf.Clamp01(Credit.Bonus(barrel.m_nview, "extra")) };
        }

        // Обновить метку своей бочки нынешней скоростью брожения, сохранив силу и длительность.
        public static void RefreshBarrel(Fermenter f)
        {
            // Only barrels Credit reports as the local player's. Fermentation speed is recomputed
            // from current stats, while power and duration are re-sent as already stored.
            if (f == null || !Credit.Mine(f.m_nview)) return;
            StatSet owner = Progress.Current?.Stats;
            Credit.Refresh(f.m_nview, ("ferment", StatText.Clamp(Stat.FermentSpeedPct, owner?.Get(Stat.FermentSpeedPct) ?? 0f)),
                ("power", Credit.Bonus(f.m_nview, "power")), ("keep", Credit.Bonus(f.m_nview, "keep")));
        }

        static void Transfer(ItemDrop drop)
        {
            // Acts only inside the window where a tap or a full drop set output, and only on mead.
            // Stored values are overwritten, zeros included. The crafter is changed only when the
            // barrel has a known name.
            if (!output.Active || drop == null) return;
            if (Kind(drop.m_itemData) != BrewKind.Mead) return;
            Write(drop.m_itemData, "pt.brew", output.Power);
            Write(drop.m_itemData, "pt.keep", output.Keep);
            if (!string.IsNullOrEmpty(output.By))
            {
                drop.m_itemData.m_crafterName = output.By;
                drop.m_itemData.m_crafterID = output.ById;
            }
            // Save записывает customData в ZDO предмета.
            drop.Save();
        }

        // OnCreateNew есть в двух перегрузках - перехвачены обе.
        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.OnCreateNew), new[] { typeof(ItemDrop), typeof(bool) })]
        static class ItemDrop_New
        {
            static void Postfix(ItemDrop __0) => Transfer(__0);
        }

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.OnCreateNew), new[] { typeof(GameObject), typeof(bool) })]
        static class ItemDrop_NewObject
        {
            static void Postfix(GameObject __0) => Transfer(__0 != null ? __0.GetComponent<ItemDrop>() : null);
        }

        // Мёд, выброшенный из бочки целиком, тоже несёт силу и длительность бочки.
        [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.DropAllItems))]
        static class Fermenter_Destroy
        {
            /// <summary>
            /// No tap snapshot exists here, so the output is read live from the barrel's ZDO and
            /// restored afterwards, even on an exception.
            /// </summary>
            static void Prefix(Fermenter __instance, out Batch __state)
            {
                __state = output;
                output = Output(__instance);
            }

            static Exception Finalizer(Exception __exception, Batch __state)
            {
                output = __state;
                return __exception;
            }
        }
    }
}
