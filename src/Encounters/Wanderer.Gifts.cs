/*
 * Defines a networked character who holds a rolled set of unique items and lets a single player
 * keep one of them. The rolled items are stored packed in the object's ZDO, and ReadOffers
 * rebuilds them for the hover text, the shop window and delivery. A pick goes from Interact to
 * OpenWindow, Shop.Buy and Choose, then to an EncounterDesk request. Serve answers that request
 * against the ZDO and moves the state from Waiting to Given. The client then calls Deliver, adds
 * the item and sends a GiftAck that marks the claim done. Tick runs four times a second to settle
 * him on the ground, flag deep water and keep his visuals in step with the state.
 */
namespace PassiveTree.Encounters {
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;
using Debug = UnityEngine.Debug;
using PassiveTree.Loot;


public partial class Wanderer : MonoBehaviour, Hoverable, Interactable {
    public const string PrefabId = "PoV_Wanderer";
    /// <summary>
    /// Values of the shared "pt.enc.state" ZDO int: Waiting until a pick is accepted, Given once
    /// Serve records a claim, and Gone, in which Tick hides the model and light.
    /// </summary>
    public const int Waiting = 0;
    public const int Given = 1;
    public const int Gone = 2;
    /// <summary>
    /// Upper bound of offered items, also the width of the inventory they are packed into and the
    /// smallest pool size at which he can appear.
    /// </summary>
    public const int Offers = 6;
    /// <summary>
    /// ZDO keys: OffersKey holds the packed offer inventory, ChoiceKey the claimed offer index,
    /// DoneKey whether the claimer confirmed receipt, and AtKey the server time in ticks when the
    /// claim was accepted.
    /// </summary>
    internal const string OffersKey = "pt.wand.offers";
    internal const string ChoiceKey = "pt.wand.choice";
    internal const string DoneKey = "pt.wand.done";
    internal const string AtKey = "pt.wand.at";
    internal const string SerialKey = "pt.wand.serial";
    internal const string ActiveKey = "pov_wand_at";
    internal const string LastKey = "pov_wand_last";
    internal const string SerialWorldKey = "pov_wand_serial";

    public static readonly int Hash = PrefabId.GetStableHashCode();
    /// <summary>
    /// Fallback looks, tried in this order when NpcBody.Make yields no model; the first one
    /// Decor.Local can build is used.
    /// </summary>
    private static readonly string[] Models = new string[] { "BogWitch", "Haldor", "Hildir" };

    /// <summary>
    /// Tunable settings with their defaults and units, read by id through K or Tunables.Of.
    /// </summary>
    internal static readonly Tunables.Knob[] Knobs = new Tunables.Knob[] {
        new Tunables.Knob("wanderer.on", Stat.ItemQuantityPct, "Wanderer: on (1) or off (0)", 1f, false, ""),
        new Tunables.Knob("wanderer.discover", Stat.ItemQuantityPct, "Wanderer: discovery distance of the map mark", 500f, false, "m"),
        new Tunables.Knob("wanderer.leave", Stat.ItemQuantityPct, "Wanderer: after the gift he vanishes when every player is farther than this", 80f, false, "m"),
        new Tunables.Knob("wanderer.linger", Stat.ItemQuantityPct, "Wanderer: he stays at least this long after the gift", 30f, false, "s"),
        new Tunables.Knob("wanderer.move-min", Stat.ItemQuantityPct, "Wanderer: the next place is at least this far from the last", 2000f, false, "m"),
        new Tunables.Knob("wanderer.move-max", Stat.ItemQuantityPct, "Wanderer: the next place is at most this far from the last", 3500f, false, "m"),
        new Tunables.Knob("wanderer.pool-per-offer", Stat.ItemQuantityPct, "Wanderer: uniques of the place's level per gift offered (6 of a pool of 12 or more, never fewer than 3)", 2f, false, ""),
        new Tunables.Knob("wanderer.base-clear", Stat.ItemQuantityPct, "Wanderer: never this close to a base (beds) or a ward", 500f, false, "m")
    };

    /// <summary>
    /// Every wanderer whose Awake found a ZDO; each one removes itself in OnDestroy.
    /// </summary>
    public static readonly List<Wanderer> All = new List<Wanderer>();

    /// <summary>
    /// Template object built once by RegisterPrefab; shelf is its inactive parent.
    /// </summary>
    private static GameObject prefab;
    private static Transform shelf;

    private ZNetView nview;
    private GameObject model;
    private Light lamp;
    private bool wetSaid;
    /// <summary>
    /// Snapshot of the offers taken when the window opens; the shop rows read this list, not the
    /// ZDO.
    /// </summary>
    private List<ItemDrop.ItemData> shown;
    /// <summary>
    /// True while a Gift request is waiting for its reply; it blocks further picks and marks the
    /// shop busy.
    /// </summary>
    private bool asking;
    /// <summary>
    /// Set in this session once the item is in the local bag, so MinePending turns false before the
    /// acknowledgement reaches the ZDO.
    /// </summary>
    private bool delivered;
    /// <summary>
    /// Starts at -1 so the first Tick always applies the visuals for the current state.
    /// </summary>
    private int shownState = -1;
    /// <summary>
    /// Counts successful ground snaps starting from -1: snapping stops after four successes, and
    /// the wet check waits until two have succeeded.
    /// </summary>
    private float grounded = -1f;

    private static float K(string id) {
        return Tunables.Of(id);
    }

    /// <summary>
    /// Objects without a ZDO return at once, so they never join All and never start ticking.
    /// </summary>
    private void Awake() {
        nview = GetComponent<ZNetView>();
        if (nview == null || nview.GetZDO() == null) {
            return;
        }
        // When NpcBody provides a model, it gets an NpcActor that always stands and uses the
        // stand, greet and bye ranges and talk interval set here.
        model = NpcBody.Make(transform, NpcBody.Sagas);
        if (model != null) {
            NpcActor actor = NpcBody.Rig(model).gameObject.AddComponent<NpcActor>();
            actor.AlwaysStand = true;
            actor.StandRange = 15f;
            actor.GreetRange = 7f;
            actor.ByeRange = 12f;
            actor.TalkEvery = 15f;
        } else {
            foreach (string name in Models) {
                model = Decor.Local(name, transform, Vector3.zero, Quaternion.identity, Vector3.one);
                if (model != null) {
                    break;
                }
            }
            if (model != null) {
                // Every script on the fallback copy is destroyed, so the borrowed model runs no
                // behaviour of its own.
                foreach (MonoBehaviour behaviour in model.GetComponentsInChildren<MonoBehaviour>(true)) {
                    if (behaviour != null) {
                        Object.DestroyImmediate(behaviour);
                    }
                }
            }
        }
        // Cold blue point light at staff height; Tick dims it after the gift and switches it off
        // when he is gone.
        GameObject lightObject = new GameObject("staff-light");
        lightObject.transform.SetParent(transform, false);
        lightObject.transform.localPosition = new Vector3(0.45f, 2f, 0.25f);
        lamp = lightObject.AddComponent<Light>();
        lamp.type = LightType.Point;
        lamp.range = 5f;
        lamp.intensity = 1.1f;
        lamp.color = new Color(0.62f, 0.78f, 1f);
        // A capsule collider is added only when none exists, so hover and interaction have
        // something to hit.
        if (GetComponent<Collider>() == null) {
            CapsuleCollider capsule = gameObject.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 1f, 0f);
            capsule.height = 2f;
            capsule.radius = 0.45f;
        }
        All.Add(this);
        // The random first delay staggers the ticks of several wanderers; after that Tick runs
        // every 0.25 s.
        InvokeRepeating("Tick", UnityEngine.Random.Range(0.1f, 0.4f), 0.25f);
    }

    private void OnDestroy() {
        All.Remove(this);
    }

    public int StateNow {
        get { return Encounter.State(nview); }
    }

    /// <summary>
    /// Encounter level read from the ZDO, never below 1, and 1 while the view is invalid.
    /// </summary>
    public int Level {
        get {
            if (nview == null || !nview.IsValid()) {
                return 1;
            }
            return Mathf.Max(1, nview.GetZDO().GetInt("pt.enc.lvl", 1));
        }
    }

    public string Id {
        get {
            if (nview == null || !nview.IsValid()) {
                return "";
            }
            return nview.GetZDO().GetString("pt.enc.id", "");
        }
    }

    internal ZNetView View {
        get { return nview; }
    }

    private long By {
        get { return nview.GetZDO().GetLong("pt.enc.by", 0L); }
    }

    private bool Done {
        get { return nview.GetZDO().GetBool(DoneKey, false); }
    }

    /// <summary>
    /// True only for the local player who made the claim while their item still has to reach the
    /// bag: state Given, not acknowledged in the ZDO, and not delivered in this session.
    /// </summary>
    private bool MinePending {
        get {
            return StateNow == Given && Player.m_localPlayer != null && By == Player.m_localPlayer.GetPlayerID() && !Done && !delivered;
        }
    }

    private void Tick() {
        if (nview == null || !nview.IsValid()) {
            return;
        }
        // Each successful Snap advances the counter; a failed one leaves it unchanged, so the next
        // tick tries again.
        if (grounded < 3f && Encounter.Snap(nview, transform, 0.3f)) {
            grounded++;
        }
        // Only the owner writes the flag, once, while he still waits and after he has settled, and
        // only when he stands deeper than WetDepth below the water. Example: water level 30 and y
        // 29.4 give a depth of 0.6, which is over 0.5.
        if (grounded >= 1f && !wetSaid && nview.IsOwner() && StateNow == Waiting && ZoneSystem.instance != null
            && transform.position.y < ZoneSystem.instance.m_waterLevel - WetDepth) {
            wetSaid = true;
            nview.GetZDO().Set(WetKey, true);
            Plugin.Log?.LogInfo(string.Format("[Странник] стоит в воде ({0:0},{1:0}, {2:0.0} м) - уходит дальше",
                transform.position.x, transform.position.z, ZoneSystem.instance.m_waterLevel - transform.position.y));
        }
        int state = StateNow;
        if (state != shownState) {
            // The despawn effect plays only for a change seen live, not when a wanderer loads
            // already Gone, because shownState is still -1 on the first tick.
            if (shownState >= 0 && state == Gone) {
                EncounterWorld.Fx("vfx_odin_despawn", transform.position + Vector3.up);
            }
            shownState = state;
            if (model != null) {
                model.SetActive(state != Gone);
            }
            if (lamp != null) {
                lamp.enabled = state != Gone;
                // Full brightness while waiting, dimmed once the gift is given.
                lamp.intensity = state == Waiting ? 1.1f : 0.45f;
            }
        }
        Player player = Player.m_localPlayer;
        if (player != null && model != null && state != Gone) {
            Vector3 toPlayer = player.transform.position - transform.position;
            toPlayer.y = 0f;
            // Turns toward the local player only between 0.1 m and 15 m, comparing squared
            // distances (225 is 15², 0.01 is 0.1²). The near bound keeps the look direction from
            // being zero, and each tick covers 12% of the remaining turn.
            if (toPlayer.sqrMagnitude < 225f && toPlayer.sqrMagnitude > 0.01f) {
                model.transform.rotation = Quaternion.Slerp(model.transform.rotation, Quaternion.LookRotation(toPlayer), 0.12f);
            }
        }
    }

    public List<ItemDrop.ItemData> OfferList() {
        return ReadOffers(nview != null && nview.IsValid() ? nview.GetZDO() : null);
    }

    /// <summary>
    /// Loads the packed string into a temporary Offers-by-1 inventory and reads its slots left to
    /// right. Empty slots are skipped, so indices elsewhere are positions in the returned list.
    /// Missing data or a load error yields an empty list, and the error is logged once.
    /// </summary>
    internal static List<ItemDrop.ItemData> ReadOffers(ZDO zdo) {
        List<ItemDrop.ItemData> result = new List<ItemDrop.ItemData>();
        if (zdo == null) {
            return result;
        }
        string data = zdo.GetString(OffersKey, "");
        if (data.Length == 0) {
            return result;
        }
        Inventory inventory = new Inventory("wanderer", null, Offers, 1);
        try {
            inventory.Load(new ZPackage(data));
        } catch (Exception e) {
            LogOnce.Say("[Странник]", "дары: " + e.Message, true);
            return result;
        }
        for (int x = 0; x < Offers; x++) {
            ItemDrop.ItemData item = inventory.GetItemAt(x, 0);
            if (item != null) {
                result.Add(item);
            }
        }
        return result;
    }

    /// <summary>
    /// Builds the candidates for a level and biome. It keeps unique entries with positive weight,
    /// each id once, that have no sources or a "global" source, an existing item prefab and no
    /// exclusion. It returns a new list, so Roll may remove items from it.
    /// </summary>
    public static List<LootCatalog.EntryDef> Pool(int level, Heightmap.Biome biome) {
        LootCatalog.Ensure();
        LootDrops.Context context = new LootDrops.Context();
        context.Source = "wanderer";
        context.Level = Mathf.Max(1, level);
        context.Biome = biome.ToString();
        List<LootCatalog.EntryDef> result = new List<LootCatalog.EntryDef>();
        HashSet<string> seen = new HashSet<string>();
        foreach (LootCatalog.EntryDef entry in LootDrops.UniquesFor(context, null)) {
            if (entry == null || entry.Weight <= 0f || !seen.Add(entry.Id)) {
                continue;
            }
            bool global = entry.Sources == null || entry.Sources.Length == 0 || Array.IndexOf(entry.Sources, "global") >= 0;
            if (global && LootDrops.ItemPrefab(entry.Id) != null && !LootCatalog.Exclude.Contains(entry.Id)) {
                result.Add(entry);
            }
        }
        return result;
    }

    /// <summary>
    /// He can appear only while loot is enabled and the pool has at least Offers entries.
    /// </summary>
    public static bool CanAppear(int level, Heightmap.Biome biome) {
        return !LootSystem.Disabled && Pool(level, biome).Count >= Offers;
    }

    /// <summary>
    /// Divides the pool size by the per-offer knob (rounded, at least 1) and clamps the result to
    /// 3..Offers. With the knob at 2, a pool of 12 gives 6, a pool of 9 gives 4 by integer
    /// division, and a pool of 5 gives 2, which is raised to 3.
    /// </summary>
    public static int OffersFor(int pool) {
        return Mathf.Clamp(pool / Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("wanderer.pool-per-offer"))), 3, Offers);
    }

    /// <summary>
    /// Order matters here. Jewels are recognised before any prefab lookup, ids without an ItemDrop
    /// are "other", and rings are checked before the Utility type, which otherwise means belt.
    /// </summary>
    public static string Kind(string id) {
        if (Jewels.Find(id) != null) {
            return "jewel";
        }
        GameObject itemPrefab = LootDrops.ItemPrefab(id);
        ItemDrop drop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
        if (drop == null) {
            return "other";
        }
        if (Rings.Find(id) != null) {
            return "ring";
        }
        if (drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility) {
            return "belt";
        }
        if (EncounterLoot.IsWeapon(itemPrefab)) {
            return "weapon";
        }
        if (EncounterLoot.IsArmour(itemPrefab)) {
            return "armour";
        }
        if (EncounterLoot.IsAccessory(itemPrefab)) {
            return "trinket";
        }
        return "other";
    }

    /// <summary>
    /// Localized label for each kind; any unknown kind falls back to the generic unique-item label.
    /// </summary>
    internal static string KindName(string kind) {
        switch (kind) {
            case "jewel": return L.Id("enc.wand.kind.jewel", "Jewel");
            case "ring": return L.Id("enc.wand.kind.ring", "Ring");
            case "belt": return L.Id("enc.wand.kind.belt", "Belt");
            case "weapon": return L.Id("enc.wand.kind.weapon", "Weapon");
            case "armour": return L.Id("enc.wand.kind.armour", "Armour");
            case "trinket": return L.Id("enc.wand.kind.trinket", "Trinket");
            default: return L.Id("enc.wand.kind.other", "Unique item");
        }
    }

    /// <summary>
    /// Returns null when the pool has fewer than Offers entries or when materialising yields fewer
    /// items than wanted. Otherwise it returns the items with "pt.unid" removed and "pt.born" set
    /// to "1".
    /// </summary>
    internal static List<ItemDrop.ItemData> Roll(int level, Vector3 pos, string eventId, System.Random rng) {
        Heightmap.Biome biome = EncounterWorld.BiomeAt(pos);
        List<LootCatalog.EntryDef> pool = Pool(level, biome);
        if (pool.Count < Offers) {
            return null;
        }
        int want = OffersFor(pool.Count);
        List<LootCatalog.EntryDef> picked = new List<LootCatalog.EntryDef>();
        HashSet<string> kinds = new HashSet<string>();
        // Each round picks by weight among entries whose kind is not used yet, falling back to the
        // whole remaining pool once every kind present has been taken. The pick leaves the pool,
        // so no entry repeats.
        while (picked.Count < want && pool.Count > 0) {
            List<LootCatalog.EntryDef> fresh = pool.FindAll(e => !kinds.Contains(Kind(e.Id)));
            List<LootCatalog.EntryDef> from = fresh.Count > 0 ? fresh : pool;
            float total = 0f;
            foreach (LootCatalog.EntryDef entry in from) {
                // Weights are floored at 0.0001, so even a tiny weight keeps a chance and the
                // total cannot be zero.
                total += Mathf.Max(0.0001f, entry.Weight);
            }
            // Walks the cumulative weights. With weights 1 and 3, the total is 4; a roll of 2.5
            // leaves 1.5 after the first entry and -1.5 after the second, so the second entry is
            // picked.
            double roll = rng.NextDouble() * total;
            // Defaults to the last entry in case rounding never takes the roll below zero.
            LootCatalog.EntryDef pick = from[from.Count - 1];
            foreach (LootCatalog.EntryDef entry in from) {
                roll -= Mathf.Max(0.0001f, entry.Weight);
                if (roll < 0d) {
                    pick = entry;
                    break;
                }
            }
            picked.Add(pick);
            pool.Remove(pick);
            kinds.Add(Kind(pick.Id));
        }
        LootDrops.Context context = new LootDrops.Context {
            Source = "wanderer",
            EventId = eventId,
            Pos = pos,
            Level = Mathf.Max(1, level),
            Biome = biome.ToString(),
            Quantity = 1f
        };
        List<LootDrops.Reward> rewards = new List<LootDrops.Reward>();
        foreach (LootCatalog.EntryDef entry in picked) {
            // Every reward is forced to unique rarity.
            rewards.Add(new LootDrops.Reward { Prefab = LootDrops.ItemPrefab(entry.Id), Unique = true, Rarity = ItemRarity.Unique });
        }
        List<ItemDrop.ItemData> items = LootDrops.Materialize(context, rewards, rng);
        // A short result drops the whole roll instead of offering fewer items than OffersFor asked
        // for.
        if (items.Count < want) {
            return null;
        }
        foreach (ItemDrop.ItemData item in items) {
            if (item.m_customData == null) {
                item.m_customData = new Dictionary<string, string>();
            }
            item.m_customData.Remove("pt.unid");
            item.m_customData["pt.born"] = "1";
        }
        return items;
    }

    public static string Title {
        get { return L.Id("enc.wand.name", "Keeper of Forgotten Sagas"); }
    }

    public float GetHoverOffset() {
        return 0f;
    }

    public string GetHoverName() {
        return Title;
    }

    /// <summary>
    /// Returns empty while the view is invalid or he is gone. Otherwise it shows the name, the
    /// level and one line for the state: a listen prompt while waiting, a take prompt for the
    /// pending claimer, and otherwise a note that the gift is given. Localize turns $KEY_Use into
    /// the bound key.
    /// </summary>
    public string GetHoverText() {
        if (nview == null || !nview.IsValid()) {
            return "";
        }
        int state = StateNow;
        if (state == Gone) {
            return "";
        }
        StringBuilder sb = new StringBuilder();
        sb.Append(Title).Append("  <color=#9A9A9A>").Append(string.Format(L.Id("enc.level", "Level {0}"), Level)).Append("</color>\n");
        if (state == Waiting) {
            sb.Append("<color=#c9dca8>").Append(L.Id("enc.wand.hint", "Six sagas of the fallen. He gives one away.")).Append("</color>\n");
            sb.Append("[<color=yellow><b>$KEY_Use</b></color>] ").Append(L.Id("enc.wand.talk", "Listen"));
        } else if (MinePending) {
            sb.Append("[<color=yellow><b>$KEY_Use</b></color>] ").Append(L.Id("enc.wand.take-waiting", "Take your gift"));
        } else {
            sb.Append("<color=#9A9A9A>").Append(L.Id("enc.wand.given", "The gift has already been given")).Append("</color>");
        }
        return Localization.instance.Localize(sb.ToString());
    }

    /// <summary>
    /// Hold presses and any humanoid other than the local player are ignored. While he waits, this
    /// opens the choice; the pending claimer instead retries delivery of the stored choice, and
    /// anyone else only hears that the gift is given.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) {
        if (hold || user != Player.m_localPlayer || nview == null || !nview.IsValid()) {
            return false;
        }
        int state = StateNow;
        if (state == Waiting) {
            NpcBody.Actor(model)?.Talk();
            OpenWindow();
            return true;
        }
        if (MinePending) {
            Deliver(nview.GetZDO().GetInt(ChoiceKey, 0));
            return true;
        }
        if (state == Given) {
            user.Message(MessageHud.MessageType.Center, L.Id("enc.wand.given", "The gift has already been given"));
        }
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) {
        return false;
    }

    /// <summary>
    /// Takes the snapshot that the shop rows use; with no offers he says nothing instead of opening
    /// the window.
    /// </summary>
    internal void OpenWindow() {
        shown = OfferList();
        if (shown.Count < 1 || shown.Exists(x => x == null)) {
            Player player = Player.m_localPlayer;
            if ((object)player == null) {
                return;
            }
            player.Message(MessageHud.MessageType.Center, L.Id("enc.wand.silent", "He says nothing"));
            return;
        }
        EncounterWorld.Fx("sfx_runestone_activate", transform.position);
        HallMaps.HallMapShopWindow.Open(new Shop(this));
    }

    /// <summary>
    /// Checks the index against fresh ZDO offers and checks bag room before asking, and asking
    /// blocks repeats until the reply arrives. On Ok it delivers the index from the reply, which
    /// Serve replaces with the stored choice when this player had already claimed. Far means the
    /// sender was more than 12 m away.
    /// </summary>
    internal void Choose(int i) {
        Player me = Player.m_localPlayer;
        if (me == null || asking) {
            return;
        }
        List<ItemDrop.ItemData> offers = OfferList();
        if (i < 0 || i >= offers.Count || offers[i] == null) {
            return;
        }
        if (!me.GetInventory().CanAddItem(offers[i])) {
            me.Message(MessageHud.MessageType.Center, L.Id("enc.wand.full", "Make room in your bag first"));
            return;
        }
        asking = true;
        EncounterDesk.Send(nview.GetZDO().m_uid, EncounterDesk.Op.Gift, i, (code, idx) => {
            asking = false;
            if (code == EncounterDesk.Code.Ok) {
                HallMaps.HallMapShopWindow.Close();
                Deliver(idx);
                return;
            }
            HallMaps.HallMapShopWindow.Close();
            me.Message(MessageHud.MessageType.Center, code == EncounterDesk.Code.Far
                ? L.Id("enc.come-closer", "Come closer")
                : L.Id("enc.wand.given", "The gift has already been given"));
        });
    }

    /// <summary>
    /// If the bag is full, nothing is sent, delivered stays false and the claim stays pending, so a
    /// later Interact retries with the stored choice. Only after a successful add is delivered set
    /// and GiftAck sent, without waiting for a reply.
    /// </summary>
    internal void Deliver(int idx) {
        Player player = Player.m_localPlayer;
        if (player == null) {
            return;
        }
        List<ItemDrop.ItemData> offers = OfferList();
        if (idx < 0 || idx >= offers.Count || offers[idx] == null) {
            return;
        }
        ItemDrop.ItemData item = offers[idx];
        if (!player.GetInventory().AddItem(item)) {
            player.Message(MessageHud.MessageType.Center, L.Id("enc.wand.full-waiting", "Make room in your bag - your gift waits"));
            return;
        }
        delivered = true;
        EncounterDesk.Send(nview.GetZDO().m_uid, EncounterDesk.Op.GiftAck, idx, null);
        EncounterWorld.Fx("vfx_raven_feathers", transform.position + Vector3.up * 1.6f);
        EncounterWorld.Fx("sfx_offering", transform.position);
        player.Message(MessageHud.MessageType.Center, string.Format(L.Id("enc.wand.yours", "{0} is yours"), Localization.instance.Localize(item.m_shared.m_name)));
        Plugin.Log?.LogInfo("[Странник] дар выдан: " + (item.m_dropPrefab != null ? item.m_dropPrefab.name : "?") + " " + Id);
    }

    /// <summary>
    /// Handles a request against the wanderer's ZDO, where player is the claiming player id and
    /// sender the requesting peer. index is passed in and may be replaced on the way out.
    /// </summary>
    internal static EncounterDesk.Code Serve(ZDO zdo, EncounterDesk.Op op, ref int index, long player, long sender) {
        int state = zdo.GetInt("pt.enc.state", 0);
        // A Gift while waiting needs an index that addresses an offer and a sender within 12 m on
        // the ground plane. It then records the state, choice, claimer, done flag and server time
        // in ticks, and syncs WandererDirector.
        if (op == EncounterDesk.Op.Gift) {
            if (state == Waiting) {
                if (index < 0 || index >= ReadOffers(zdo).Count) {
                    return EncounterDesk.Code.No;
                }
                Vector3 peerPos;
                if (!EncounterWorld.PeerPos(sender, out peerPos) || Utils.DistanceXZ(peerPos, zdo.GetPosition()) > 12f) {
                    return EncounterDesk.Code.Far;
                }
                zdo.Set("pt.enc.state", Given);
                zdo.Set(ChoiceKey, index);
                zdo.Set("pt.enc.by", player);
                zdo.Set(DoneKey, false);
                zdo.Set(AtKey, ZNet.instance.GetTime().Ticks);
                WandererDirector.Sync(zdo);
                Plugin.Log?.LogInfo(string.Format("[Странник] дар {0} принят игроком {1}", index, player));
                return EncounterDesk.Code.Ok;
            }
            // A repeat Gift from the same claimer before acknowledgement succeeds again and
            // returns the stored choice, so a lost reply can be recovered; anyone else gets Taken.
            if (state == Given && zdo.GetLong("pt.enc.by", 0L) == player && !zdo.GetBool(DoneKey, false)) {
                index = zdo.GetInt(ChoiceKey, 0);
                return EncounterDesk.Code.Ok;
            }
            return EncounterDesk.Code.Taken;
        }
        if (op == EncounterDesk.Op.GiftAck) {
            // GiftAck is accepted from the claimer in Given or any later state and sets DoneKey,
            // which ends MinePending for that player.
            if (state >= Given && zdo.GetLong("pt.enc.by", 0L) == player) {
                zdo.Set(DoneKey, true);
                return EncounterDesk.Code.Ok;
            }
            return EncounterDesk.Code.No;
        }
        return EncounterDesk.Code.No;
    }

    /// <summary>
    /// After each ZNetScene.Awake, builds the template once under an inactive holder that survives
    /// scene loads, so its components stay dormant, then passes it to Content.Prefab every time.
    /// Any exception is logged as a warning.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class RegisterPrefab {
        private static void Postfix() {
            try {
                if (prefab == null) {
                    if (shelf == null) {
                        GameObject holder = new GameObject("PoV_Wanderer_Template");
                        holder.SetActive(false);
                        Object.DontDestroyOnLoad(holder);
                        shelf = holder.transform;
                    }
                    GameObject go = new GameObject(PrefabId);
                    go.transform.SetParent(shelf, false);
                    ZNetView view = go.AddComponent<ZNetView>();
                    // Persistent, so the object's ZDO and the encounter state stored in it are
                    // kept with the world.
                    view.m_persistent = true;
                    view.m_type = ZDO.ObjectType.Default;
                    go.AddComponent<Wanderer>();
                    prefab = go;
                }
                Content.Prefab(prefab);
            } catch (Exception e) {
                Plugin.Log?.LogWarning("[Странник] префаб: " + e.Message);
            }
        }
    }

    /// <summary>
    /// On each Game.Start, makes sure the game object has one WandererDirector and calls
    /// EncounterDesk.Register.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    private static class Run {
        private static void Postfix(Game __instance) {
            if (__instance.GetComponent<WandererDirector>() == null) {
                __instance.gameObject.AddComponent<WandererDirector>();
            }
            EncounterDesk.Register();
        }
    }

    /// <summary>
    /// Feeds the offers into the shared hall map shop window and routes a chosen row to Choose.
    /// </summary>
    private sealed class Shop : HallMaps.ShopSource {
        private readonly Wanderer w;

        public Shop(Wanderer w) {
            this.w = w;
        }

        private bool Valid {
            get { return w != null && w.nview != null && w.nview.IsValid(); }
        }

        public override string Title {
            get { return Wanderer.Title; }
        }

        public override string Info {
            get { return L.Id("enc.wand.sub", "Choose one saga to keep. The others fade with him. A gift for everyone: only one is given."); }
        }

        /// <summary>
        /// Hashes the packed offers, mixes in the state, doubles the result and adds one while a
        /// request is in flight, so a change in any of the three changes the value.
        /// </summary>
        public override long Sig {
            get {
                long offers = Valid ? w.nview.GetZDO().GetString(OffersKey, "").GetStableHashCode() * 31L + w.StateNow : 0L;
                return offers * 2L + (w != null && w.asking ? 1L : 0L);
            }
        }

        public override bool Busy {
            get { return w == null || w.asking; }
        }

        /// <summary>
        /// The window counts as in range only within 8 m, and only while he waits or a request is
        /// still pending.
        /// </summary>
        public override bool Here {
            get {
                if (Valid && (w.StateNow == Waiting || w.asking) && Player.m_localPlayer != null) {
                    return Vector3.Distance(Player.m_localPlayer.transform.position, w.transform.position) < 8f;
                }
                return false;
            }
        }

        /// <summary>
        /// Rows come from the snapshot taken in OpenWindow, each shown as a free unique item.
        /// </summary>
        public override List<HallMaps.ShopRow> Rows() {
            List<HallMaps.ShopRow> rows = new List<HallMaps.ShopRow>();
            if (w?.shown == null) {
                return rows;
            }
            foreach (ItemDrop.ItemData item in w.shown) {
                rows.Add(new HallMaps.ShopRow {
                    Item = item,
                    Icon = item.GetIcon(),
                    Name = Localization.instance.Localize(item.m_shared.m_name),
                    Colour = Rarity.Of(ItemRarity.Unique).Name,
                    Price = L.Id("enc.wand.free", "Free"),
                    Button = L.Id("enc.wand.choose", "Keep this saga")
                });
            }
            return rows;
        }

        /// <summary>
        /// Passes the row index on to Choose, which reports results through its own messages.
        /// </summary>
        public override void Buy(int i, Action<string, bool> say) {
            w.Choose(i);
        }

        /// <summary>
        /// On close, a player who is not the pending claimer is told the gift is gone once it has
        /// been given.
        /// </summary>
        public override void Closed() {
            if (Valid && w.StateNow == Given && !w.MinePending) {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, L.Id("enc.wand.given", "The gift has already been given"));
            }
        }
    }
}
}
