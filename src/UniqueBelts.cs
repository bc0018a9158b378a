/*
 * Implements two unique belts and a set of timed recovery and damage effects for the local player.
 * For the Kvasir belt, a throttled Player.Update postfix drinks potions from the belt's slots when
 * their effects are missing or a resource is low; the belt's rolled affixes also lower all
 * resistances. For Hel's Tribute, killing a rare creature copies that creature's granting
 * modifiers into a map of expiry times, owned by one player. AddStats folds those modifiers into
 * the stat set, and TimedStatus shows their countdown. UniqueOps keeps a capped list of
 * restoration runs, started by recoup after damage or by triggers, and drains them each frame
 * through the Clock patch; it also converts incoming damage types, tracks flight and shield
 * spending, and wears armour when the shield absorbs damage. Both classes drop their state when
 * the local player differs from the recorded owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace PassiveTree;
public static class UniqueBelts
{
    /// <summary>
    /// Belt ids are matched against the item's drop prefab name; the Kvasir methods below compare
    /// with the same literal string.
    /// </summary>
    public const string Hel = "PT_BeltHelsTribute";

    public const string Kvasir = "PT_BeltKvasirsBlood";

    public const float HelWeight = 0.15f;

    public const float KvasirWeight = 0.09f;

    /// <summary>
    /// OnKill passes this same 60-second duration to HelGain.
    /// </summary>
    public const float HelSeconds = 60f;

    /// <summary>
    /// Maps each Hel modifier to the Time.time at which it expires. Expired entries stay until the
    /// Player_Update sweep removes them, so readers compare the value with the current time.
    /// Gaining a modifier again overwrites its expiry; it does not extend it.
    /// </summary>
    private static readonly Dictionary<RarityMods.Mod, float> helUntil = new Dictionary<RarityMods.Mod, float>();

    /// <summary>
    /// The player the map was filled for. HelGain and the sweep clear the map when the local player
    /// changes, and AddStats and HelLeft ignore entries that belong to another player.
    /// </summary>
    private static Player helOwner;

    private const string HelStatus = "hels-tribute";

    /// <summary>
    /// Non-null only while KvasirTick's ConsumeItem call runs, holding the belt that triggered the
    /// drink; the finally block resets it even if consuming throws.
    /// </summary>
    public static ItemDrop.ItemData DrinkingFrom;

    /// <summary>
    /// True only for a non-null item whose drop prefab exists and whose name equals id; a null item
    /// or a missing prefab gives false.
    /// </summary>
    private static bool Is(ItemDrop.ItemData it, string id)
    {
        GameObject prefab;
        if (it == null)
        {
            prefab = null;
        }
        else
        {
            prefab = it.m_dropPrefab;
        }
        if (prefab != null)
        {
            return ((UnityEngine.Object)it.m_dropPrefab).name == id;
        }
        return false;
    }

    /// <summary>
    /// Looks only at the utility slot. An unidentified belt counts as not worn, so its effects stay
    /// off until it is identified.
    /// </summary>
    public static ItemDrop.ItemData Worn(Player p, string id)
    {
        ItemDrop.ItemData utilityItem = p != null ? p.m_utilityItem : null;
        if (!Is(utilityItem, id) || Identify.Unidentified(utilityItem))
        {
            return null;
        }
        return utilityItem;
    }

    /// <summary>
    /// Returns the value of the first rolled affix with a matching Id, or 0 when the item has none.
    /// </summary>
    private static float Row(ItemDrop.ItemData it, LootAffixes.Def d)
    {
        foreach (LootAffixes.Rolled item in LootAffixes.Of(it))
        {
            if (item.Id == d.Id)
            {
                return item.Value;
            }
        }
        return 0f;
    }

    /// <summary>
    /// The rolled value is rounded, then clamped to 0..3: 2.6 gives 3, 5 gives 3, and -1 gives 0.
    /// An unidentified belt gives 0. Unlike this method, AllResistMinus and the Cell methods check
    /// only the prefab name.
    /// </summary>
    public static int MeadSlots(ItemDrop.ItemData it)
    {
        if (!Is(it, "PT_BeltKvasirsBlood") || Identify.Unidentified(it))
        {
            return 0;
        }
        return Mathf.Clamp(Mathf.RoundToInt(Row(it, LootAffixes.MeadSlots)), 0, 3);
    }

    public static float AllResistMinus(ItemDrop.ItemData it)
    {
        if (!Is(it, "PT_BeltKvasirsBlood"))
        {
            return 0f;
        }
        return Row(it, LootAffixes.AllResistMinus);
    }

    /// <summary>
    /// Applies only to the local player. Both parts add to target; neither one resets it.
    /// </summary>
    public static void AddStats(StatSet target, Player who)
    {
        if (target == null || who == null || (UnityEngine.Object)who != (UnityEngine.Object)Player.m_localPlayer)
        {
            return;
        }
        ItemDrop.ItemData itemData = Worn(who, "PT_BeltKvasirsBlood");
        if (itemData != null)
        {
            float resistMinus = AllResistMinus(itemData);
            if (resistMinus > 0f)
            {
                // The affix is a positive percentage turned into a negative fraction, so a roll of
                // 20 adds ResistancePct -0.2.
                target.AddAll(new Mod[] { new Mod(Stat.ResistancePct, 0f - resistMinus / 100f, false) });
            }
        }
        // Hel grants count only for the player that owns the map, and entries already expired but
        // not yet swept are skipped.
        if (!((UnityEngine.Object)helOwner != (UnityEngine.Object)who) && helUntil.Count > 0)
        {
            float time = Time.time;
            foreach (KeyValuePair<RarityMods.Mod, float> item in helUntil)
            {
                if (item.Value > time)
                {
                    target.AddAll(HuginsMemory.Grants(item.Key));
                }
            }
        }
    }

    /// <summary>
    /// Returns the modifiers gained from this kill; the list is empty when the victim is a player,
    /// when the local player doesn't wear Hel's belt, or when the creature isn't Rare. Only
    /// modifiers for which HuginsMemory.Grants returns something are kept.
    /// </summary>
    public static List<RarityMods.Mod> OnKill(Character c)
    {
        List<RarityMods.Mod> list = new List<RarityMods.Mod>();
        Player localPlayer = Player.m_localPlayer;
        if (c == null || localPlayer == null || c.IsPlayer() || Worn(localPlayer, "PT_BeltHelsTribute") == null)
        {
            return list;
        }
        if (CreatureRarity.Of(c) != ItemRarity.Rare)
        {
            return list;
        }
        foreach (RarityMods.Mod item in RarityMods.Each(RarityMods.On(c)))
        {
            if (HuginsMemory.Grants(item) != null)
            {
                list.Add(item);
            }
        }
        if (list.Count > 0)
        {
            HelGain(list, 60f);
        }
        return list;
    }

    /// <summary>
    /// If the owner changed, the old map is discarded first. Each granting modifier gets an expiry
    /// of now plus seconds, replacing any earlier one: a modifier with 10 s left that is gained
    /// again for 60 s ends up with 60 s left.
    /// </summary>
    public static void HelGain(IEnumerable<RarityMods.Mod> bits, float seconds)
    {
        Player localPlayer = Player.m_localPlayer;
        if (localPlayer == null)
        {
            return;
        }
        if ((UnityEngine.Object)helOwner != (UnityEngine.Object)localPlayer)
        {
            helUntil.Clear();
            helOwner = localPlayer;
        }
        foreach (RarityMods.Mod bit in bits)
        {
            if (HuginsMemory.Grants(bit) != null)
            {
                helUntil[bit] = Time.time + seconds;
                if (Link.Collecting)
                {
                    Link.Count("hel.gain." + RarityMods.IdOf(bit), 1L);
                }
            }
        }
        // The status is updated first, then stats are recomputed so that AddStats sees the new
        // entries, and then effects are refreshed.
        HelShow();
        Progress.Current?.RecomputeStats();
        Effects.Refresh(localPlayer);
    }

    /// <summary>
    /// Lazily yields unexpired modifiers. Unlike HelLeft, it does not check the owner.
    /// </summary>
    public static IEnumerable<RarityMods.Mod> HelActive()
    {
        foreach (KeyValuePair<RarityMods.Mod, float> item in helUntil)
        {
            if (item.Value > Time.time)
            {
                yield return item.Key;
            }
        }
    }

    /// <summary>
    /// Gives 0 for another player's map or for an unknown modifier, and clamps an expired but
    /// unswept entry to 0 instead of going negative.
    /// </summary>
    public static float HelLeft(RarityMods.Mod bit)
    {
        if ((UnityEngine.Object)helOwner != (UnityEngine.Object)Player.m_localPlayer || !helUntil.TryGetValue(bit, out var value))
        {
            return 0f;
        }
        return Mathf.Max(0f, value - Time.time);
    }

    /// <summary>
    /// Empties the map and hides the status but keeps helOwner, then recomputes stats so the grants
    /// drop out.
    /// </summary>
    public static void HelClear()
    {
        helUntil.Clear();
        TimedStatus.Hide("hels-tribute");
        Progress.Current?.RecomputeStats();
    }

    /// <summary>
    /// Builds the tooltip from a localized header plus one line per unexpired modifier, giving its
    /// names, its seconds left rounded up (12.3 s shows as 13 s) and its described grants.
    /// </summary>
    private static string HelTip()
    {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(L.Id("status.hels-tribute.tip", "Hel's Tribute: the modifiers of fallen rare monsters."));
        float time = Time.time;
        foreach (KeyValuePair<RarityMods.Mod, float> item in helUntil)
        {
            if (!(item.Value <= time))
            {
                // Not null here, because entries only enter the map after Grants has returned
                // non-null.
                Mod[] grants = HuginsMemory.Grants(item.Key);
                List<string> list = new List<string>();
                foreach (Mod mod in grants)
                {
                    list.Add(StatText.DescribeMod(mod));
                }
                stringBuilder.Append('\n').Append(RarityMods.Names(item.Key)).Append(" (")
                    .Append(Mathf.CeilToInt(item.Value - time))
                    .Append(" s): ")
                    .Append(string.Join(", ", list.ToArray()));
            }
        }
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Counts unexpired entries and finds the longest remaining time. With entries at 12 s and 40
    /// s, the status runs for 40 s with counter "2"; with none, it is hidden.
    /// </summary>
    private static void HelShow()
    {
        float time = Time.time;
        float longest = 0f;
        int active = 0;
        foreach (KeyValuePair<RarityMods.Mod, float> item in helUntil)
        {
            if (item.Value > time)
            {
                active++;
                longest = Mathf.Max(longest, item.Value - time);
            }
        }
        if (active == 0)
        {
            TimedStatus.Hide("hels-tribute");
            return;
        }
        string tip = HelTip();
        TimedStatus.Show("hels-tribute", "Hel's Tribute", tip, "execute", longest, false, active.ToString(), false, false, null);
        TimedStatus.Retip("hels-tribute", tip);
    }

    /// <summary>
    /// Reads the counter text that HelShow set, from the live status effect. Its hash is built from
    /// the "PassiveTree_" prefix plus the status id. Returns null when there is no player, no such
    /// effect, or an effect of another type.
    /// </summary>
    public static string HelCounter()
    {
        Character localPlayer = (Character)Player.m_localPlayer;
        SEMan sEMan = ((localPlayer != null) ? localPlayer.GetSEMan() : null);
        int key = StringExtensionMethods.GetStableHashCode("PassiveTree_" + "hels-tribute");
        StatusEffect statusEffect = sEMan?.GetStatusEffect(key);
        return (statusEffect as TimedStatus.SE_TreeTimed)?.Counter;
    }

    /// <summary>
    /// The affix is stored as a percentage, so a roll of 25 returns 0.25.
    /// </summary>
    public static float CellDuration(ItemDrop.ItemData it)
    {
        if (!Is(it, "PT_BeltKvasirsBlood"))
        {
            return 0f;
        }
        return Row(it, LootAffixes.KvasirMeadDuration) / 100f;
    }

    public static float CellPotency(ItemDrop.ItemData it)
    {
        if (!Is(it, "PT_BeltKvasirsBlood"))
        {
            return 0f;
        }
        return Row(it, LootAffixes.KvasirMeadPotency) / 100f;
    }

    /// <summary>
    /// An index is auto-drunk only below both the belt's slot count and the player's potion count:
    /// 3 belt slots with 2 potion slots allow indices 0 and 1 only.
    /// </summary>
    public static bool AutoCell(Player p, int index)
    {
        ItemDrop.ItemData itemData = Worn(p, "PT_BeltKvasirsBlood");
        return itemData != null && index >= 0 && index < Mathf.Min(MeadSlots(itemData), Gear.State.PotionCount(p));
    }

    /// <summary>
    /// Effects that are not restore-only are always wanted. A restore-only effect is wanted only
    /// when one of the resources it restores is below the "kvasir.low" fraction. With low 0.3 and
    /// health at 25%, a health potion is drunk.
    /// </summary>
    private static bool Wanted(Player p, StatusEffect se)
    {
        if (!Meads.RestoreOnly(se))
        {
            return true;
        }
        SE_Stats sE_Stats = (SE_Stats)(object)se;
        bool restoresHealth = sE_Stats.m_healthUpFront > 0f || sE_Stats.m_healthOverTime > 0f || sE_Stats.m_healthPerTick > 0f;
        bool restoresStamina = sE_Stats.m_staminaUpFront > 0f || sE_Stats.m_staminaOverTime > 0f;
        bool restoresEitr = sE_Stats.m_eitrUpFront > 0f || sE_Stats.m_eitrOverTime > 0f;
        float low = Tunables.Of("kvasir.low");
        if (restoresHealth && p.GetHealthPercentage() < low)
        {
            return true;
        }
        if (restoresStamina && p.GetStaminaPercentage() < low)
        {
            return true;
        }
        // Eitr is checked only when maximum eitr is positive, which keeps the division away from
        // zero.
        if (restoresEitr && p.GetMaxEitr() > 0f && p.GetEitr() / p.GetMaxEitr() < low)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Uses one of two sources. With the Gear module on, it yields the bound potion slots that
    /// AutoCell allows. Otherwise it yields up to MeadSlots potions from the first eight cells of
    /// inventory row 0, left to right: with 2 slots and potions in columns 1, 4 and 6, columns 1
    /// and 4 are used.
    /// </summary>
    private static IEnumerable<ItemDrop.ItemData> AutoMeads(Player p, ItemDrop.ItemData kv)
    {
        if (Gear.Module.On)
        {
            for (int i = 0; i < 3; i++)
            {
                if (AutoCell(p, i))
                {
                    ItemDrop.ItemData itemData = Gear.State.Bound(p, Gear.Slot.Potion0 + i);
                    if (itemData != null)
                    {
                        yield return itemData;
                    }
                }
            }
            yield break;
        }
        int room = MeadSlots(kv);
        Inventory inv = p.GetInventory();
        for (int j = 0; j < 8 && room > 0; j++)
        {
            ItemDrop.ItemData itemData = inv.GetItemAt(j, 0);
            if (itemData != null && Gear.State.IsPotionItem(itemData))
            {
                room--;
                yield return itemData;
            }
        }
    }

    /// <summary>
    /// Does nothing while the player is dead, in a cutscene, teleporting, or not wearing an
    /// identified Kvasir belt.
    /// </summary>
    public static void KvasirTick(Player p)
    {
        SEMan sEMan = ((Character)p)?.GetSEMan();
        ItemDrop.ItemData itemData = Worn(p, "PT_BeltKvasirsBlood");
        if (sEMan == null || itemData == null || ((Character)p).IsDead() || ((Character)p).InCutscene() || ((Character)p).IsTeleporting())
        {
            return;
        }
        foreach (ItemDrop.ItemData item in AutoMeads(p, itemData))
        {
            if (item == null || !Gear.State.IsPotionItem(item))
            {
                continue;
            }
            StatusEffect statusEffect = item.m_shared.m_consumeStatusEffect;
            // Drinks only when the potion has an effect that is not already active, its category
            // (if it has one) is not occupied, and Wanted agrees. This keeps a potion from being
            // drunk again every tick.
            if (!((UnityEngine.Object)statusEffect == (UnityEngine.Object)null) && !sEMan.HaveStatusEffect(statusEffect.NameHash()) && (string.IsNullOrEmpty(statusEffect.m_category) || !sEMan.HaveStatusEffectCategory(statusEffect.m_category)) && Wanted(p, statusEffect))
            {
                DrinkingFrom = itemData;
                try
                {
                    ((Humanoid)p).ConsumeItem(((Humanoid)p).GetInventory(), item, false);
                }
                finally
                {
                    DrinkingFrom = null;
                }
            }
        }
    }

    /// <summary>
    /// Runs for the local player only, and not while loading. The Kvasir tick and the Hel sweep
    /// each run at most every 0.5 s, on their own static timers.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Update")]
    private static class Player_Update
    {
        private static float nextHel;

        private static float nextKv;

        private static void Postfix(Player __instance)
        {
            if (!((UnityEngine.Object)__instance != (UnityEngine.Object)Player.m_localPlayer) && !__instance.m_isLoading)
            {
                float time = Time.time;
                if (time >= nextKv)
                {
                    // The Kvasir tick runs whether or not the belt is worn; KvasirTick returns
                    // early itself.
                    nextKv = time + 0.5f;
                    UniqueBelts.KvasirTick(__instance);
                    MeadPotency.Tick(__instance);
                }
                if (UniqueBelts.helUntil.Count != 0 && !(time < nextHel))
                {
                    nextHel = time + 0.5f;
                    // If the owner has changed, all entries are dropped and the status hidden; the
                    // return skips the rest of this sweep.
                    if ((UnityEngine.Object)UniqueBelts.helOwner != (UnityEngine.Object)__instance)
                    {
                        UniqueBelts.helUntil.Clear();
                        TimedStatus.Hide("hels-tribute");
                        return;
                    }
                    // Expired keys are collected first because removing from a Dictionary while
                    // enumerating it throws.
                    List<RarityMods.Mod> list = null;
                    foreach (KeyValuePair<RarityMods.Mod, float> item in UniqueBelts.helUntil)
                    {
                        if (item.Value <= time)
                        {
                            (list ?? (list = new List<RarityMods.Mod>())).Add(item.Key);
                        }
                    }
                    if (list != null)
                    {
                        foreach (RarityMods.Mod mod in list)
                        {
                            UniqueBelts.helUntil.Remove(mod);
                        }
                        // Stats and effects are recomputed only when something expired.
                        Progress.Current?.RecomputeStats();
                        Effects.Refresh(__instance);
                    }
                    // Runs on every sweep, so the status duration and counter follow the remaining
                    // entries.
                    UniqueBelts.HelShow();
                }
            }
        }
    }
}
public static class UniqueOps
{
    /// <summary>
    /// When the list is full, Start drops the oldest run at index 0.
    /// </summary>
    private const int MaxRunning = 16;

    /// <summary>
    /// The player that the runs belong to. Recoup, RestoreOn and Taken clear the runs when the
    /// local player differs, and Tick ignores any other player.
    /// </summary>
    private static Player owner;

    /// <summary>
    /// Running total of health that Tick has healed; Clear leaves it untouched.
    /// </summary>
    public static float DeliveredHealth;

    /// <summary>
    /// Starting far in the past keeps FlightWas false until the first landing.
    /// </summary>
    private static float landedAt = -100f;

    private static bool wasAir;

    private static float airSince = 0f;

    private static float lastFlight = 0f;

    /// <summary>
    /// End time of the window in which SpendShield amounts add up.
    /// </summary>
    private static float spentUntil;

    /// <summary>
    /// The frame in which ShieldWore last lowered durability; -1 matches no frame.
    /// </summary>
    private static int wornAt = -1;

    /// <summary>
    /// True only while Tick applies its totals, so code reached from Heal, AddStamina, AddEitr or
    /// EnergyShield.Feed can see that the change came from a run.
    /// </summary>
    public static bool Ticking { get; private set; }

    /// <summary>
    /// True for the owner while any run of any resource is active.
    /// </summary>
    public static bool Recovering(Player p)
    {
        if (p != null && (UnityEngine.Object)p == (UnityEngine.Object)owner)
        {
            return running.Count > 0;
        }
        return false;
    }

    /// <summary>
    /// Starts a health run over "recoup.seconds". Non-positive amounts are ignored. With no
    /// trigger, recoup runs stack instead of replacing each other.
    /// </summary>
    public static void Recoup(float amount)
    {
        Player localPlayer = Player.m_localPlayer;
        if (!((UnityEngine.Object)localPlayer == (UnityEngine.Object)null) && !(amount <= 0f))
        {
            if ((UnityEngine.Object)owner != (UnityEngine.Object)localPlayer)
            {
                running.Clear();
                owner = localPlayer;
            }
            Start(Subject.OfHealth, amount, Tunables.Of("recoup.seconds"));
        }
    }

    /// <summary>
    /// True only when both the last fired ammo id and the current one are known and they differ; if
    /// either is missing, it gives false.
    /// </summary>
    public static bool AmmoSwitched()
    {
        Player localPlayer = Player.m_localPlayer;
        string lastId = AmmoVariety.LastId;
        if ((UnityEngine.Object)localPlayer == (UnityEngine.Object)null || string.IsNullOrEmpty(lastId))
        {
            return false;
        }
        string currentId = AmmoVariety.Id(localPlayer.GetAmmoItem());
        if (!string.IsNullOrEmpty(currentId))
        {
            return currentId != lastId;
        }
        return false;
    }

    internal static void TestAmmo(string lastFired)
    {
        AmmoVariety.TestLast(lastFired);
    }

    /// <summary>
    /// Reacts only to a change of state. Take-off records the start time; landing records the
    /// length of the flight and the landing time. Taking off at 10 and landing at 12.5 gives a
    /// flight of 2.5.
    /// </summary>
    public static void TrackFlight(bool airborne)
    {
        if (airborne && !wasAir)
        {
            airSince = Time.time;
        }
        if (!airborne && wasAir)
        {
            lastFlight = Time.time - airSince;
            landedAt = Time.time;
        }
        wasAir = airborne;
    }

    public static float LastFlight => lastFlight;

    /// <summary>
    /// Sets the state as if the player had just landed after a flight of the given length.
    /// </summary>
    internal static void TestLanded(float seconds)
    {
        lastFlight = seconds;
        landedAt = Time.time;
        wasAir = false;
    }

    /// <summary>
    /// True only within 0.5 s of landing. After a 2.5 s flight that lands at 20, FlightWas(2) is
    /// true at 20.3 and false at 20.6.
    /// </summary>
    public static bool FlightWas(float seconds)
    {
        if (Time.time - landedAt <= 0.5f)
        {
            return lastFlight >= seconds;
        }
        return false;
    }

    public static float SpentCharge { get; private set; }

    /// <summary>
    /// Returns the accumulated spend once and zeroes it; after the window has passed it returns 0.
    /// </summary>
    public static float TakeSpentCharge()
    {
        if (Time.time > spentUntil)
        {
            SpentCharge = 0f;
        }
        float spentCharge = SpentCharge;
        SpentCharge = 0f;
        return spentCharge;
    }

    /// <summary>
    /// Spends the clamped share of the current shield. Each spend extends the window and adds to
    /// the total if the window is still open. With 80 shield and a share of 0.25, it asks for 20;
    /// with 10 already in the window, the total becomes 30.
    /// </summary>
    public static void SpendShield(float share)
    {
        float spent = EnergyShield.Spend(EnergyShield.Current * Mathf.Clamp01(share));
        if (spent > 0f)
        {
            SpentCharge = ((Time.time > spentUntil) ? 0f : SpentCharge) + spent;
            spentUntil = Time.time + Tunables.Of("shield.spend-window");
        }
    }

    /// <summary>
    /// For each durable armour piece whose slot has a positive ShieldWear, durability drops by
    /// eaten / wear, down to no less than 0: 30 eaten with wear 10 costs 3. The frame is recorded
    /// so that NoHitWear can skip the normal hit wear.
    /// </summary>
    public static void ShieldWore(float eaten)
    {
        Player localPlayer = Player.m_localPlayer;
        StatSet statSet = Progress.Current?.Stats;
        if ((UnityEngine.Object)localPlayer == (UnityEngine.Object)null || statSet == null || eaten <= 0f)
        {
            return;
        }
        (Subject, ItemDrop.ItemData)[] armour = new(Subject, ItemDrop.ItemData)[4]
        {
            (Subject.ItemBody, localPlayer.m_chestItem),
            (Subject.ItemLegs, localPlayer.m_legItem),
            (Subject.ItemHelmet, localPlayer.m_helmetItem),
            (Subject.ItemCape, localPlayer.m_shoulderItem)
        };
        for (int i = 0; i < armour.Length; i++)
        {
            var (subject, itemData) = armour[i];
            if (itemData == null || !itemData.m_shared.m_useDurability)
            {
                continue;
            }
            float wear = statSet.Get(Stat.ShieldWear, Subjects.Of(subject).Slotted());
            if (!(wear <= 0f))
            {
                itemData.m_durability = Mathf.Max(0f, itemData.m_durability - eaten / wear);
                wornAt = Time.frameCount;
            }
        }
    }

    /// <summary>
    /// Moves parts of each taken damage type into other types by the Conversion shares. Physical
    /// types add the Physical share and never convert into another physical type. The shares are
    /// clamped, and the total moved out of one type is capped at 1.
    /// </summary>
    public static void ConvertTaken(ref HitData.DamageTypes d, StatSet s)
    {
        if (s == null || !s.Mentions(Stat.Conversion))
        {
            return;
        }
        Subjects source = Subjects.Of(Subject.Self).Require(Subject.Self, Subject.None);
        // Amounts are read from this copy, taken before any change, so damage converted into a
        // type later in the list is not converted again.
        HitData.DamageTypes damageTypes = d;
        (DmgType, Subject)[] kinds = TakenKinds;
        for (int i = 0; i < kinds.Length; i++)
        {
            var (type, src) = kinds[i];
            float amount = DamageModel.Get(ref damageTypes, type);
            if (amount <= 0f)
            {
                continue;
            }
            bool physical = DamageModel.IsPhysical(type);
            float moved = 0f;
            foreach (DmgType dmgType in DamageModel.All)
            {
                if (dmgType == type || (physical && DamageModel.IsPhysical(dmgType)))
                {
                    continue;
                }
                float share = Conversion.Share(s, src, dmgType, source) + (physical ? Conversion.Share(s, Subject.Physical, dmgType, source) : 0f);
                share = Mathf.Clamp01(share);
                if (!(share <= 0f))
                {
                    // The first targets in DamageModel.All take precedence. With 100 fire, 30% to
                    // frost and then 80% to lightning, frost gets 30, lightning is capped at 0.7
                    // and gets 70, and fire loses 100.
                    share = Mathf.Min(share, 1f - moved);
                    if (share <= 0f)
                    {
                        break;
                    }
                    moved += share;
                    DamageModel.Set(ref d, dmgType, DamageModel.Get(ref d, dmgType) + amount * share);
                }
            }
            if (moved > 0f)
            {
                DamageModel.Set(ref d, type, DamageModel.Get(ref d, type) - amount * moved);
            }
        }
    }

    /// <summary>
    /// The remaining total is Left × PerSecond summed over the runs; a run with 2 s left at 5/s
    /// adds 10.
    /// </summary>
    public static string State
    {
        get
        {
            float left = 0f;
            foreach (Run run in running)
            {
                left += run.Left * run.PerSecond;
            }
            return running.Count + " running, " + left.ToString("0.##") + " left";
        }
    }

    /// <summary>
    /// Resets the runs, the owner, NextAttack and the shield spend; the flight state and
    /// DeliveredHealth stay as they are.
    /// </summary>
    public static void Clear()
    {
        running.Clear();
        owner = null;
        NextAttack.Clear();
        SpentCharge = 0f;
    }

    /// <summary>
    /// Needs an event row for t. For each of the four resources with a positive value, it starts a
    /// run spread over the trigger's window; the value is passed as Start's total, so 30 over 3 s
    /// gives 10 per second. The sound and visual cue plays once if any run started.
    /// </summary>
    public static bool RestoreOn(Trigger t, StatSet s)
    {
        Player localPlayer = Player.m_localPlayer;
        if (s == null || (UnityEngine.Object)localPlayer == (UnityEngine.Object)null || localPlayer.IsDead() || t == Trigger.None || !s.HasEventRow(Stat.RestoreOverTime, t))
        {
            return false;
        }
        if ((UnityEngine.Object)owner != (UnityEngine.Object)localPlayer)
        {
            running.Clear();
            owner = localPlayer;
        }
        float window = Window(s, t);
        bool result = false;
        foreach (Subject subject in Resources)
        {
            float perSecond = s.Get(Stat.RestoreOverTime, Subjects.Of(subject).Slotted().On(t));
            if (perSecond > 0f)
            {
                Start(subject, perSecond, window, t);
                result = true;
            }
        }
        if (result)
        {
            WaveFx.Play(WaveFx.Cue.Restoration, localPlayer.GetCenterPoint());
        }
        return result;
    }

    /// <summary>
    /// The duration is at least 0.25 s, and the amount is spread evenly: 12 over 4 s gives 3/s. A
    /// triggered run replaces an earlier one for the same resource and trigger, so re-triggering
    /// refreshes it instead of stacking.
    /// </summary>
    private static void Start(Subject resource, float amount, float seconds, Trigger from = Trigger.None)
    {
        seconds = Mathf.Max(0.25f, seconds);
        if (from != Trigger.None)
        {
            running.RemoveAll((Run x) => x.Resource == resource && x.From == from);
        }
        if (running.Count >= MaxRunning)
        {
            running.RemoveAt(0);
        }
        running.Add(new Run
        {
            Resource = resource,
            From = from,
            Left = seconds,
            PerSecond = amount / seconds
        });
    }

    /// <summary>
    /// Uses the longest Threshold among event gates for t on RestoreOverTime rules, or 3 s when
    /// none is positive.
    /// </summary>
    private static float Window(StatSet s, Trigger t)
    {
        float longest = 0f;
        foreach (Mod rule in s.Rules)
        {
            if (rule.Key != Stat.RestoreOverTime || rule.Gates == null)
            {
                continue;
            }
            foreach (Gate gate in rule.Gates)
            {
                if (gate.IsEvent && gate.After == t)
                {
                    longest = Mathf.Max(longest, gate.Threshold);
                }
            }
        }
        if (!(longest > 0f))
        {
            return 3f;
        }
        return longest;
    }

    /// <summary>
    /// Walks the list backwards so that RemoveAt doesn't skip entries. Each step is capped at the
    /// run's Left, so the last frame delivers only the rest: 0.01 s left with dt 0.016 adds 0.01 ×
    /// PerSecond. Any resource other than health, stamina or eitr goes to the shield. Death clears
    /// all runs.
    /// </summary>
    private static void Tick(Player p, float dt)
    {
        if (running.Count == 0 || (UnityEngine.Object)p != (UnityEngine.Object)owner || dt <= 0f)
        {
            return;
        }
        if (p.IsDead())
        {
            running.Clear();
            return;
        }
        float health = 0f;
        float stamina = 0f;
        float eitr = 0f;
        float shield = 0f;
        for (int i = running.Count - 1; i >= 0; i--)
        {
            Run run = running[i];
            float step = Mathf.Min(dt, run.Left);
            run.Left -= step;
            float amount = run.PerSecond * step;
            switch (run.Resource)
            {
                case Subject.OfHealth:
                    health += amount;
                    break;
                case Subject.OfStamina:
                    stamina += amount;
                    break;
                case Subject.OfEitr:
                    eitr += amount;
                    break;
                default:
                    shield += amount;
                    break;
            }
            if (run.Left <= 0f)
            {
                running.RemoveAt(i);
            }
        }
        // The totals for each resource are applied once per frame, with Ticking set only around
        // these calls.
        Ticking = true;
        try
        {
            if (health > 0f)
            {
                p.Heal(health, showText: false);
                DeliveredHealth += health;
            }
            if (stamina > 0f)
            {
                p.AddStamina(stamina);
            }
            if (eitr > 0f)
            {
                p.AddEitr(eitr);
            }
            if (shield > 0f)
            {
                EnergyShield.Feed(shield);
            }
        }
        finally
        {
            Ticking = false;
        }
    }

    /// <summary>
    /// Skips the normal armour wear only when ShieldWore already wore the local player's armour in
    /// this frame and the shield absorbed damage this frame.
    /// </summary>
    [HarmonyPatch(typeof(Player), "DamageArmorDurability")]
    private static class NoHitWear
    {
        private static bool Prefix(Player __instance)
        {
            if ((UnityEngine.Object)__instance == (UnityEngine.Object)Player.m_localPlayer && wornAt == Time.frameCount)
            {
                return !(EnergyShield.AbsorbedThisFrame > 0f);
            }
            return true;
        }
    }

    /// <summary>
    /// High priority lets the conversion change the local player's hit before other RPC_Damage
    /// prefixes read it.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static class Incoming
    {
        [HarmonyPriority(Priority.High)]
        private static void Prefix(Character __instance, HitData hit)
        {
            if (!((UnityEngine.Object)__instance == (UnityEngine.Object)null) && hit != null && (UnityEngine.Object)__instance == (UnityEngine.Object)Player.m_localPlayer)
            {
                ConvertTaken(ref hit.m_damage, Progress.Current?.Stats);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    private static class Clock
    {
        private static void Postfix(Player __instance)
        {
            if ((UnityEngine.Object)__instance == (UnityEngine.Object)Player.m_localPlayer && running.Count > 0)
            {
                Tick(__instance, Time.deltaTime);
            }
        }
    }

    /// <summary>
    /// Runs are cleared when the local player spawns.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    private static class Fresh
    {
        private static void Postfix(Player __instance)
        {
            if ((UnityEngine.Object)__instance == (UnityEngine.Object)Player.m_localPlayer)
            {
                Clear();
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    private static class ExitWorld
    {
        private static void Prefix()
        {
            Clear();
        }
    }

    /// <summary>
    /// The prefix stores health before damage, or -1 for other characters. The postfix splits the
    /// health actually lost by each kind's share of the hit, with each rate capped at 1. With 50
    /// lost, 60 fire and 40 slash, Fire 0.5 and Physical 0.2, the recoup is 15 + 4 = 19.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    private static class Taken
    {
        private static void Prefix(Character __instance, out float __state)
        {
            __state = ((!((UnityEngine.Object)__instance == (UnityEngine.Object)Player.m_localPlayer)) ? (-1f) : __instance.GetHealth());
        }

        private static void Postfix(Character __instance, HitData hit, float __state)
        {
            if (__state < 0f || hit == null || (UnityEngine.Object)__instance != (UnityEngine.Object)Player.m_localPlayer || __instance.IsDead())
            {
                return;
            }
            StatSet statSet = Progress.Current?.Stats;
            if (statSet == null || !statSet.Mentions(Stat.Recoup))
            {
                return;
            }
            float lost = __state - __instance.GetHealth();
            if (lost <= 0f)
            {
                return;
            }
            float totalDamage = hit.m_damage.GetTotalDamage();
            if (totalDamage <= 0f)
            {
                return;
            }
            float recoup = 0f;
            (Subject, Func<HitData.DamageTypes, float>)[] kinds = Kinds;
            for (int i = 0; i < kinds.Length; i++)
            {
                var (subject, func) = kinds[i];
                float kindDamage = func(hit.m_damage);
                if (!(kindDamage <= 0f))
                {
                    float rate = statSet.Get(Stat.Recoup, Subjects.Of(subject).Slotted());
                    if (!(rate <= 0f))
                    {
                        recoup += lost * (kindDamage / totalDamage) * Mathf.Min(1f, rate);
                    }
                }
            }
            if (recoup <= 0f)
            {
                return;
            }
            Player player = (Player)(object)__instance;
            if ((UnityEngine.Object)owner != (UnityEngine.Object)player)
            {
                running.Clear();
                owner = player;
            }
            Start(Subject.OfHealth, recoup, Tunables.Of("recoup.seconds"));
        }
    }

    /// <summary>
    /// A class rather than a struct, so Tick's change to Left persists in the list.
    /// </summary>
    private sealed class Run
    {
        public Subject Resource;

        public Trigger From;

        public float Left;

        public float PerSecond;
    }

    /// <summary>
    /// Pairs each damage type with the subject that its Conversion rows are looked up under.
    /// </summary>
    private static readonly (DmgType, Subject)[] TakenKinds = new(DmgType, Subject)[8]
    {
        (DmgType.Poison, Subject.Poison),
        (DmgType.Fire, Subject.Fire),
        (DmgType.Frost, Subject.Frost),
        (DmgType.Lightning, Subject.Lightning),
        (DmgType.Spirit, Subject.Spirit),
        (DmgType.Blunt, Subject.Blunt),
        (DmgType.Slash, Subject.Slashing),
        (DmgType.Pierce, Subject.Piercing)
    };

    private static readonly Subject[] Resources = new Subject[4]
    {
        Subject.OfHealth,
        Subject.OfStamina,
        Subject.OfEitr,
        Subject.OfShield
    };

    private static readonly List<Run> running = new List<Run>();

    /// <summary>
    /// Physical merges blunt, slash, pierce and generic damage into a single share.
    /// </summary>
    private static readonly (Subject, Func<HitData.DamageTypes, float>)[] Kinds = new(Subject, Func<HitData.DamageTypes, float>)[6]
    {
        (Subject.Fire, (HitData.DamageTypes d) => d.m_fire),
        (Subject.Frost, (HitData.DamageTypes d) => d.m_frost),
        (Subject.Lightning, (HitData.DamageTypes d) => d.m_lightning),
        (Subject.Poison, (HitData.DamageTypes d) => d.m_poison),
        (Subject.Spirit, (HitData.DamageTypes d) => d.m_spirit),
        (Subject.Physical, (HitData.DamageTypes d) => d.m_blunt + d.m_slash + d.m_pierce + d.m_damage)
    };
}
