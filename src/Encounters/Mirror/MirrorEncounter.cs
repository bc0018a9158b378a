/*
 * Runs a world mirror encounter from one ZDO record per placement, so the record rather than the
 * GameObject is the source of truth. Zone placement, a one-time host fill and spawn helpers create
 * records. Start builds the glass and registers RPCs, and a once-per-second Tick updates the map
 * mark and HUD on every peer. On the owner, Tick also prunes the inside list, drives the Great
 * trial and winds the closing clock. Clients send requests by RPC, and only the owner writes.
 * State 2 (Broken) ends a record: every peer shatters its glass, the owner destroys it after three
 * seconds, and a host watcher closes the clocks of records nobody has loaded.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using UnityEngine;
using Random = UnityEngine.Random;

namespace PassiveTree.Encounters.Mirror;

/// <summary>
///     A Looking-Glass: a world encounter placed into zones, one ZDO record
///     each. A plain glass opens a room fight; a Great one holds an anvil on
///     which players lay two items and then hold out against waves for a
///     forged one. Every mutation of the record is made by its owner.
/// </summary>
public sealed class MirrorEncounter : MonoBehaviour
{
    // One-time mirror variant: decided once, persisted, and later events
    // build on the record's mutable event state instead of deciding again.
    private const string Variant = "pt.mirror.variant";
    /// <summary>
    /// Values of the Variant key. An unset key reads 0, which GreatDiscovery treats as not yet
    /// decided, so neither constant may be 0.
    /// </summary>
    private const int Plain = 1;
    private const int GreatKind = 2;
    // The Great Looking-Glass's ZDO: the lay-out items, the end time, the
    // wave reached, who came in. Every key belongs to this event alone - a
    // plain mirror's record never carries them.
    private const string TurnedKey = "pt.great.turned";
    /// <summary>
    /// Side and Rank are written on the player's own ZDO, not the mirror's. Side holds the uid of
    /// the glass the player stepped into, or ZDOID.None, and Rank holds their level at that moment.
    /// </summary>
    private const string Side = "pt.great.side";
    private const string Rank = "pt.great.rank";
    /// <summary>
    /// Ends is an absolute network time in milliseconds, compared against Now; Span is the trial's
    /// length in whole seconds, used to turn the time left into progress.
    /// </summary>
    private const string Ends = "pt.great.end";
    private const string Span = "pt.great.span";
    /// <summary>
    /// Reward, StakeA and StakeB hold packed item strings. An empty string means the item has
    /// already been dropped or discarded, so each is blanked the moment it is handed out.
    /// </summary>
    private const string Reward = "pt.great.reward";
    private const string StakeA = "pt.great.stake.a";
    private const string StakeB = "pt.great.stake.b";
    /// <summary>
    /// Width is the wave size and Cadence the seconds between waves, both fixed at the strike. Wave
    /// is the last wave number started, and Due is how many of that wave are still to spawn.
    /// </summary>
    private const string Width = "pt.great.pack";
    private const string Cadence = "pt.great.rate";
    private const string Wave = "pt.great.wave";
    private const string Due = "pt.great.due";
    /// <summary>
    /// Taken is the property count the anvil was struck with. Mob is stamped on each spawned
    /// attacker with this record's uid, and Party is the comma list of session ids inside at the
    /// strike.
    /// </summary>
    private const string Taken = "pt.great.taken";
    private const string Mob = "pt.great.mob";
    private const string Party = "pt.great.party";
    private const string FailedKey = "pt.great.failed";
    /// <summary>
    /// ShowAt is the radius in metres within which a player must stand before the Great roll is
    /// made. Breath is the seconds of grace after a strike before the first wave; the same value is
    /// also passed to the ground search in Roll.
    /// </summary>
    private const float ShowAt = 32f;
    private const float Breath = 2.5f;

    /// <summary>
    /// nview is set in Start. body is the built glass and stays null for a record that is already
    /// broken. frame is the Great visual, raised at most once per component.
    /// </summary>
    private ZNetView? nview;
    private GameObject? body;
    private GreatPortal? frame;
    // The players' side of the event, on their own pins: told once.
    private bool toldBegin;
    private bool toldEnd;
    private bool toldFailed;
    /// <summary>
    /// Counts consecutive owner ticks on which nobody from the strike party is still inside; it is
    /// reset as soon as one of them is.
    /// </summary>
    private int noFighters;

    /// <summary>
    /// Null before Start, or once the view is invalid. Nearly every reader checks it, or relies on
    /// a caller that already did.
    /// </summary>
    private ZDO? Data => nview != null && nview.IsValid() ? nview.GetZDO() : null;
    /// <summary>
    /// With no record the comparison is null against 2, which is false, so a missing record never
    /// reads as Great.
    /// </summary>
    public bool Great => Data?.GetInt(Variant, Plain) == GreatKind;

    /// <summary>
    ///     The kind has been read (and possibly decided) - until then the
    ///     mark stays off available maps, since an odds roll is not a fact.
    ///     Running, Cleared and anybody inside count as reads on their own.
    /// </summary>
    internal bool VariantReady => Data != null && (Data.GetInt(Variant) != 0 ||
                                                   Running || Cleared || InsideCount > 0);
    /// <summary>
    /// Network time in milliseconds, shared by all peers, so the end times and clock stamps written
    /// by one owner read the same on every peer. Without ZNet it is zero.
    /// </summary>
    private static long Now => ZNet.instance != null
        ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0)
        : 0L;

    /// <summary>
    /// The Great mirror's tunables are read through ReflectionRecipe.K; the plain mirror's tunables
    /// go through K further down.
    /// </summary>
    private static float G(string id) => ReflectionRecipe.K(id);

    /// <summary>
    ///     The whole length of the bar: the anvil's own tunable, kept between
    ///     ten seconds and ten minutes.
    /// </summary>
    public static int TrialSeconds
    {
        get
        {
            // Rounded, then clamped. For example, a tunable of 7.4 rounds to 7 and is raised to
            // 10, and one of 900 is cut to 600.
            return Mathf.Clamp(Mathf.RoundToInt(G("mirror.great.seconds")), 10, 600);
        }
    }

    /// <summary>
    ///     Where the suspended item hangs: six metres out from the glass's
    ///     own front, on the ground where there is ground.
    /// </summary>
    internal Vector3 ForgePosition
    {
        get
        {
            // Six metres along the glass's facing. When the ground height is known it replaces y;
            // otherwise the point keeps the glass's own height.
            Vector3 at = transform.position + transform.forward * 6f;
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float h)
                ? new Vector3(at.x, h, at.z)
                : at;
        }
    }

    /// <summary>
    /// A point 1.15 m above the forge spot. The last-seconds countdown bells are played here.
    /// </summary>
    internal Vector3 ForgeMouth => ForgePosition + Vector3.up * 1.15f;

    /// <summary>
    /// Built lazily in GreatDiscovery on every peer once the record reads Great, and null on plain
    /// glasses, which Strike checks.
    /// </summary>
    internal Container? ForgeChest { get; private set; }

    // A record made for a totem, a boss or with gear is never rolled Great.
    private bool Raised => OfTotem || BossOnly || Gear.Length > 0;

    // Discovery: a record survives unloading, so the species decision is
    // made once - here - and nowhere else.
    private void GreatDiscovery(bool busy, bool beaten)
    {
        // Called every tick on every peer while the record is not broken. Only the owner decides
        // the variant, and the rest of the method builds the local Great trappings.
        ZDO? z = Data;
        if (z == null)
        {
            return;
        }
        // The decision is made only while the key is still 0. Once it is written, this method
        // never rolls it again; only MakeGreat can change it afterwards.
        if (nview!.IsOwner() && z.GetInt(Variant) == 0)
        {
            // A hall, a totem or a boss record is plain. The roll is the
            // walk-up's to make - discovery does not happen unless somebody
            // is close enough to be told.
            if (busy || beaten || Running || Raised)
            {
                // A glass that is occupied, beaten, already running, or made for a totem, a boss
                // or with gear is fixed as Plain at once, so it can never turn Great later.
                z.Set(Variant, Plain);
            }
            else if (Player.GetClosestPlayer(transform.position, ShowAt) != null &&
                     Encounter.MayStart("Great Looking-Glass"))
            {
                // The chance is clamped to 0..1. With a tunable of 0.1, about one glass in ten
                // turns Great. If no player is within 32 m or MayStart declines, nothing is
                // written and the question is asked again on the next tick.
                bool great = Random.value < Mathf.Clamp01(G("mirror.great.chance"));
                if (great)
                {
                    // The turning moment is stamped before the variant, so any peer that sees
                    // GreatKind can also tell whether the turn is fresh.
                    z.Set(TurnedKey, Now);
                }
                z.Set(Variant, great ? GreatKind : Plain);
                if (great)
                {
                    Plugin.Log?.LogInfo($"[Great mirror] the Looking-Glass at {transform.position:0} turns into a Great one");
                }
            }
        }
        // Everything below runs on every peer, but only for a Great glass.
        if (!Great)
        {
            return;
        }
        // Installs the loot cap once per process; later calls return at once.
        HookLoot();
        // The suspended item's inventory must exist on every peer: the open,
        // the strike and the forging all arrive as RPCs to a ZDO's owner.
        if (ForgeChest == null)
        {
            // The object stays inactive while the Container is added and configured, so the
            // component's Awake runs only at SetActive(true), after its root view, name and size
            // are set.
            GameObject go = new("MirrorAnvilInventory");
            go.SetActive(false);
            go.transform.SetParent(transform, false);
            go.transform.position = ForgePosition;
            Container c = go.AddComponent<Container>();
            // Pointing the container at the mirror's own view keeps the laid items in the mirror's
            // ZDO item data, which Cells and Laid read back directly.
            c.m_rootObjectOverride = nview;
            c.m_name = GreatText.Anvil;
            // Two cells in one row, one for each item laid on the anvil.
            c.m_width = 2;
            c.m_height = 1;
            // Borrows the wooden chest's window background. It stays null when there is no scene
            // or that prefab is missing.
            c.m_bkg = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("piece_chest_wood")?.GetComponent<Container>()?.m_bkg
                : null;
            go.SetActive(true);
            ForgeChest = c;
        }
        // The Great frame is purely visual. It is raised once per component and never on a
        // headless server.
        if (body != null && frame == null && !Env.Headless)
        {
            // Fresh means the record turned less than 8000 ms ago. Turned at 100000 and read at
            // 105000 gives 5000, so it is fresh. A missing stamp reads 0, which is never fresh.
            bool fresh = Now - z.GetLong(TurnedKey) < 8000L;
            frame = GreatPortal.Raise(body, this, fresh);
            Player? local = Player.m_localPlayer;
            // The centre message goes only to a local player within 45 m who is not inside a
            // mirror room at the time.
            if (fresh && local != null && MirrorRoom.Active == null &&
                Utils.DistanceXZ(local.transform.position, transform.position) < 45f)
            {
                local.Message(MessageHud.MessageType.Center, GreatText.Turned);
            }
        }
    }

    /// <summary>
    ///     Turns this glass into a Great one in place, claiming its record.
    /// </summary>
    public void MakeGreat()
    {
        // Falls back to GetComponent so this also works before Start has cached the view.
        ZNetView? view = nview ?? GetComponent<ZNetView>();
        if (view == null || !view.IsValid())
        {
            return;
        }
        // Takes ownership so this peer may write. The roll is skipped, and the turned stamp lets
        // nearby peers play the turning as fresh.
        view.ClaimOwnership();
        ZDO z = view.GetZDO();
        z.Set(TurnedKey, Now);
        z.Set(Variant, GreatKind);
    }

    /// <summary>
    ///     The level a player on the far side answers to: read from the glass
    ///     their ZDO points at, zero when they are not on the far side.
    /// </summary>
    internal static int PlayerLevel(Player player)
    {
        // Zero for anyone MirrorRules.Far does not place on the far side, and whenever there is no
        // ZDOMan.
        if (!MirrorRules.Far(player) || ZDOMan.instance == null)
        {
            return 0;
        }
        // Side lives on the player's ZDO. ZDOID.None, or a glass whose record is gone, yields
        // zero.
        ZDOID id = player.m_nview.GetZDO().GetZDOID(Side);
        ZDO? z = id != ZDOID.None ? ZDOMan.instance.GetZDO(id) : null;
        // The glass's level is read at the glass's own position, so a running Great trial reports
        // its struck level.
        return z != null ? ReadLevel(z, z.GetPosition()) : 0;
    }

    /// <summary>
    ///     The player's hand in the trial: they step through IN (pointing at this
    ///     glass), or back OUT (pointing at nothing). Stepping in also stores
    ///     their level as their rank.
    /// </summary>
    internal void MarkSide(bool inside)
    {
        // Writes only to the local player's own ZDO, never to the mirror's record, so no RPC is
        // needed.
        Player? me = Player.m_localPlayer;
        if (me == null || !me.m_nview.IsValid() || Data == null)
        {
            return;
        }
        ZDO z = me.m_nview.GetZDO();
        z.Set(Side, inside ? Data.m_uid : ZDOID.None);
        if (inside)
        {
            // At least 1. A player without progress data is counted as level 1.
            z.Set(Rank, Math.Max(1, Progress.Get(me)?.Level ?? 1));
        }
    }

    // The players inside whose ZDO points at this glass, the local player
    // included.
    private System.Collections.Generic.List<ZDO> Participants(System.Collections.Generic.HashSet<long> inside)
    {
        // A player counts only when their ZDO's owner is in the given id set and their Side points
        // at this record. Both must match, so a stale Side alone is not enough.
        var list = new System.Collections.Generic.List<ZDO>();
        if (ZNet.instance != null)
        {
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                // Peers are reached through their character ZDOs from the player list; a peer
                // whose ZDO is not known here is skipped.
                ZDO pz = ZDOMan.instance.GetZDO(info.m_characterID);
                if (pz != null && inside.Contains(pz.GetOwner()) &&
                    pz.GetZDOID(Side) == Data!.m_uid)
                {
                    list.Add(pz);
                }
            }
        }
        // The local player is checked on its own and added only if the list does not already hold
        // it, so it is never counted twice.
        ZDO? own = Player.m_localPlayer?.m_nview?.GetZDO();
        if (own != null && own.GetZDOID(Side) == Data!.m_uid &&
            inside.Contains(own.GetOwner()) && !list.Contains(own))
        {
            list.Add(own);
        }
        return list;
    }

    /// <summary>
    ///     The level of the trial before anything is paid: the item level sum,
    ///     the highest rank inside and the land's own level.
    /// </summary>
    internal int PreviewLevel(int sum)
    {
        // Uses the highest rank among the tagged players inside. With nobody tagged the rank is 1,
        // and ranks of 12 and 20 give 20.
        return TrialLevelAtMirror(sum, Participants(Who()).Select(z => z.GetInt(Rank, 1)).DefaultIfEmpty(1).Max());
    }

    private int TrialLevelAtMirror(int sum, int rank)
    {
        // The item level sum, the rank and the biome level at the glass are combined by
        // ReflectionRecipe.TrialLevel; Strike and PreviewLevel both go through here so they agree.
        return ReflectionRecipe.TrialLevel(sum, rank, Encounter.BiomeLevelAt(transform.position));
    }

    /// <summary>
    ///     Seconds between waves: the monoliths' wave interval, quickened for
    ///     every extra property taken, never under two.
    /// </summary>
    internal static float Interval(int count)
    {
        // The base interval is clamped to 3..15 s, then divided by 1 + faster × (count − 1), and
        // never goes under 2. With base 8, faster 0.25 and count 3 it is 8 / 1.5 ≈ 5.3 s. A count
        // of 0 or 1 gives no speed-up.
        return Mathf.Max(2f, Mathf.Clamp(MonolithGuards.WaveEvery, 3f, 15f) /
                             (1f + Mathf.Max(0f, G("mirror.great.faster")) * (Mathf.Max(1, count) - 1)));
    }

    /// <summary>
    ///     <paramref name="count" /> is what the anvil was struck with; the
    ///     land's own pack grows with every extra property taken.
    /// </summary>
    internal static int PackFor(Heightmap.Biome biome, int count, int people)
    {
        // Rounded up and at least 1. With a wave peak of 4, a pack factor of 1.5, more = 0.5 and
        // count 3, it is 4 × 1.5 × 2 = 12. A negative "more" tunable is treated as zero.
        return Mathf.Max(1, Mathf.CeilToInt(MonolithGuards.WavePeak(people, biome) * SpawnDensity.PackOf(biome) *
                                            (1f + Mathf.Max(0f, G("mirror.great.more")) *
                                                (Mathf.Max(1, count) - 1))));
    }

    internal int PreviewPack(int count)
    {
        // Uses the number of players inside now, at least 1; Strike instead uses the tagged
        // participants.
        return PackFor(Heightmap.FindBiome(transform.position), count, Mathf.Max(1, InsideCount));
    }

    /// <summary>
    ///     A strike of the anvil: forges the item from the two laid ones,
    ///     stores it and the stakes on the record and starts the trial.
    ///     <paramref name="count" /> is the number of properties taken.
    /// </summary>
    internal bool Strike(ItemDrop.ItemData basis, ItemDrop.ItemData donor, int selected, int count)
    {
        // Only the owner, with this glass's anvil open in its own inventory window and its active
        // room belonging to this glass, can strike. In practice the owner must be inside and
        // looking at the anvil.
        if (!Great || Running || Cleared || !nview!.IsOwner() || ForgeChest == null ||
            InventoryGui.instance?.m_currentContainer != ForgeChest || !ForgeChest.IsInUse() ||
            Of(MirrorRoom.Active?.Glass) != this)
        {
            return false;
        }
        // The striking peer must be inside, and every id inside must be tagged to this glass, or
        // the party and the spawn targets would not match.
        HashSet<long> inside = Who();
        var people = Participants(inside);
        if (!inside.Contains(ZDOMan.GetSessionID()) || people.Count != inside.Count)
        {
            return false; // everybody inside must be tagged to this glass
        }
        Inventory cells = ForgeChest.GetInventory();
        // The cells are read again and compared by reference with the items the window showed, so
        // a swap between opening and clicking is refused.
        ReflectionRecipe recipe = ReflectionRecipe.Read(cells);
        if (!ReferenceEquals(recipe.Base, basis) || !ReferenceEquals(recipe.Donor, donor))
        {
            return false; // the cells changed between the window and the click
        }
        // Unseeded, so every strike forges differently. A null result means the recipe refused the
        // selection, and nothing is written.
        var forged = recipe.Forge(selected, count, new System.Random());
        if (forged == null)
        {
            return false;
        }
        // All three items must pack to text before anything is written. Any empty string aborts,
        // leaving the laid items in the cells.
        string output = Merchants.Pack(forged);
        string stakeA = Merchants.Pack(recipe.Base);
        string stakeB = Merchants.Pack(recipe.Donor);
        if (string.IsNullOrEmpty(output) || string.IsNullOrEmpty(stakeA) || string.IsNullOrEmpty(stakeB))
        {
            return false;
        }
        // Every trial key is written in the same frame, before RunKey, so no peer can see a
        // running trial with half its settings.
        ZDO z = Data!;
        int span = TrialSeconds;
        int trial = TrialLevelAtMirror(recipe.Levels, people.Max(p => p.GetInt(Rank, 1)));
        int width = PackFor(Heightmap.FindBiome(transform.position), count, people.Count);
        z.Set(Reward, output);
        z.Set(StakeA, stakeA);
        z.Set(StakeB, stakeB);
        z.Set(Taken, count);
        // The struck level overwrites the record's level. ReadLevel keeps this value for as long
        // as the Great trial runs, so attackers and rewards use it rather than the land's.
        z.Set("pt.enc.lvl", trial);
        z.Set(Width, width);
        z.Set(Cadence, Interval(count));
        // Wave and Due start at 0, so the first wave TickForge computes (wave 1) differs from the
        // record and fills Due.
        z.Set(Wave, 0);
        z.Set(Due, 0);
        // The party is frozen here. RPC_In refuses newcomers while the trial runs, and TickForge
        // only counts these ids.
        z.Set(Party, string.Join(",", inside));
        z.Set(Span, span);
        // Absolute end time. With span 120 the trial ends at Now + 120000 ms.
        z.Set(Ends, Now + span * 1000L);
        z.Set(RunKey, true);
        // The stakes now live only as packed strings on the record. Emptying and saving the
        // container keeps Unlaid from dropping them a second time.
        cells.RemoveAll();
        ForgeChest.Save();
        // Pushes the record to peers at once, so their HUD and glass react without waiting for the
        // regular sync.
        ZDOMan.instance.ForceSendZDO(z.m_uid);
        InventoryGui.instance.Hide();
        Plugin.Log?.LogInfo($"[Great mirror] the anvil is struck: up to {count} of " +
                            $"{recipe.Choices.Count} properties asked, level {trial} (items {recipe.Levels}), " +
                            $"{width} in a wave every {Interval(count):0.0} s, {people.Count} inside, {span} s");
        return true;
    }

    // The reading of the record, for the HUD and the suspended item's
    // status - nothing here writes.
    internal int GreatWave => Data?.GetInt(Wave) ?? 0;
    /// <summary>
    /// Seconds left, never negative. It reads 0 once the end time has passed, or with no record.
    /// </summary>
    internal float GreatLeft => Data != null
        ? Mathf.Max(0f, (Data.GetLong(Ends) - Now) / 1000f)
        : 0f;
    /// <summary>
    /// At least 1 so the HUD can divide by it. A record without Span falls back to the current
    /// tunable.
    /// </summary>
    internal int GreatSpan => Mathf.Max(1, Data?.GetInt(Span, TrialSeconds) ?? TrialSeconds);

    /// <summary>
    ///     The HUD's side of a running trial on every peer: the bar, the
    ///     opening message, and the wave and countdown bells.
    /// </summary>
    internal void FeedForge()
    {
        // Read-only on the record, so every peer can call it. The only state it changes is this
        // peer's toldBegin, toldWave and toldSecond.
        int span = GreatSpan;
        float left = Mathf.Min(span, GreatLeft);
        // Whole seconds left, rounded up: 61.2 s shows as 62, which is formatted as 1:02.
        int waves = Mathf.CeilToInt(left);
        // The number of waves the trial should ring, ceil((span − 2.5) / cadence). With span 120
        // and cadence 8 it is ceil(14.69) = 15. It sets the bar's segments and picks the last-wave
        // sound.
        int ring = Mathf.Max(1, Mathf.CeilToInt((span - Breath) / Mathf.Max(2f, Data!.GetFloat(Cadence, 8f))));
        // The bar shows how long is left to hold out.
        MirrorBar.Feed($"{GreatText.Hold}   {waves / 60}:{(waves % 60):00}", Mathf.RoundToInt(span - left), span,
            ring, false);
        // The opening: told once. The wave number the record holds at the
        // opening counts as told, so the opening does not ring as a wave.
        Player? local = Player.m_localPlayer;
        // Sounds play at the room's centre while the local player is in a room, and otherwise at
        // the glass.
        Vector3 stage = MirrorRoom.Active != null ? MirrorRoom.Active.Centre : transform.position;
        // Because toldBegin lives on the component, a peer that loads the glass mid-trial hears
        // the opening once, not the waves it missed.
        if (!toldBegin)
        {
            toldBegin = true;
            toldWave = GreatWave; // the opening climb is the wake bell, not a wave bell
            if (local != null)
            {
                local.Message(MessageHud.MessageType.Center, GreatText.Begin);
            }
            MirrorSound.Play(MirrorSound.Wake, stage, 1f, 1f, 0f);
            MirrorSound.Play(MirrorSound.WakeBell, stage, 1f, 1f, 0.7f);
        }
        int wave = GreatWave;
        // Each peer follows the record's wave number, which only the owner advances, so every peer
        // hears a bell once per new wave.
        if (wave != toldWave)
        {
            toldWave = wave;
            // A random bearing eight metres out, so wave bells come from around the room rather
            // than from one point.
            float a = Random.value * Mathf.PI * 2f;
            // When the wave number reaches the expected total, the last-wave sound plays instead.
            MirrorSound.Play(wave >= ring ? MirrorSound.WaveLast : MirrorSound.Wave,
                stage + new Vector3(Mathf.Cos(a), 0.1f, Mathf.Sin(a)) * 8f, 1f, 1f, 0f);
            GreatAnvil.Ring(this);
        }
        // The last five seconds: a bell a second at the anvil, rising in pitch.
        if (waves is <= 5 and > 0 && waves != toldSecond)
        {
            // The pitch rises 0.08 per second: 0.8 at five seconds left, up to 1.12 at one second.
            toldSecond = waves;
            MirrorSound.Play(MirrorSound.WaveDown, ForgeMouth, 0.9f, 0.8f + 0.08f * (5 - waves));
        }
    }

    /// <summary>
    ///     Tells the local player once that the trial was won.
    /// </summary>
    internal void FeedWon()
    {
        // Guarded by a local flag, so repeated calls after a win tell nothing more.
        if (toldEnd)
        {
            return;
        }
        toldEnd = true;
        Player? local = Player.m_localPlayer;
        if (local != null)
        {
            local.Message(MessageHud.MessageType.Center, GreatText.Won);
        }
        MirrorSound.Play(MirrorSound.Still,
            MirrorRoom.Active != null ? MirrorRoom.Active.Centre : transform.position);
    }

    /// <summary>
    /// Runs on every peer each tick of a broken record, but speaks once, and only to a local player
    /// within 60 m of a trial that failed.
    /// </summary>
    private void TellFailed()
    {
        if (toldFailed || Data == null || !Data.GetBool(FailedKey))
        {
            return;
        }
        toldFailed = true;
        Player? local = Player.m_localPlayer;
        if (local != null && Utils.DistanceXZ(local.transform.position, transform.position) < 60f)
        {
            // Uses the same 0.5 threshold as Fail, so the message matches whether the laid items
            // were dropped back.
            local.Message(MessageHud.MessageType.Center,
                G("mirror.great.returns") >= 0.5f ? GreatText.Returned : GreatText.Lost);
        }
    }

    /// <summary>
    /// Owner only, once a second while a Great trial runs and is not cleared. The given set is the
    /// already-pruned list of players inside.
    /// </summary>
    private void TickForge(HashSet<long> inside)
    {
        ZDO z = Data!;
        // Unparsable entries become 0. The set is then cut down to the ids still inside, so only
        // strike-time players who remain count as fighters.
        var party = new HashSet<long>(z.GetString(Party).Split(',')
            .Select(s => long.TryParse(s, out long v) ? v : 0L));
        party.IntersectWith(inside);
        var people = Participants(party);
        if (people.Count == 0)
        {
            // Nobody from the strike is inside any more: three ticks of
            // that, and the trial is lost.
            if (++noFighters >= 3)
            {
                // About three seconds with no party member inside loses the trial; a single empty
                // tick does not.
                Fail();
            }
            return;
        }
        // Any party member inside resets the count, so the three ticks must be consecutive.
        noFighters = 0;
        int span = GreatSpan;
        // Milliseconds left. Zero or less means the party held out.
        long remaining = z.GetLong(Ends) - Now;
        if (remaining <= 0)
        {
            // An unreadable reward fails the trial and never completes it, so a broken record
            // cannot pay out.
            ItemDrop.ItemData? r = Merchants.Unpack(z.GetString(Reward));
            if (r == null)
            {
                Plugin.Log?.LogWarning("[Great mirror] the forged item cannot be read from the record: " +
                                       "the trial is counted lost");
                Fail();
                return;
            }
            // The forged item lies where the anvil stood.
            if (ItemDrop.DropItem(r, 1, ForgePosition + Vector3.up * 0.85f, transform.rotation) == null)
            {
                // The reward string is kept, so the drop is attempted again on the next tick.
                return; // tried again next tick
            }
            // The strings are blanked before Complete, so a later Fail or Unlaid finds nothing
            // left to hand out.
            z.Set(Reward, "");
            z.Set(StakeA, "");
            z.Set(StakeB, "");
            // Complete marks the record cleared, which stops TickForge from running again. Level
            // still reads the struck level because RunKey stays set.
            Complete(ForgePosition + Vector3.up * 0.85f, Level);
            ClearAttackers();
            Plugin.Log?.LogInfo($"[Great mirror] held out: the Legendary item lies where the anvil stood " +
                                $"({ReflectionRecipe.Reflected(r)} reflected " +
                                $"propert{(ReflectionRecipe.Reflected(r) == 1 ? "y" : "ies")})");
            return;
        }
        // Seconds since the strike. With span 120 and 100000 ms remaining, waited is 20.
        float waited = span - remaining / 1000f;
        if (waited < Breath)
        {
            return; // the opening breath
        }
        float interval = Mathf.Max(2f, z.GetFloat(Cadence, 8f));
        // The wave number from elapsed time, counted from the end of the breath. With waited 20
        // and interval 5 it is 1 + floor(17.5 / 5) = 4, so a late tick jumps straight to the
        // current wave.
        int ring = 1 + Mathf.FloorToInt((waited - Breath) / interval);
        int width = Mathf.Max(1, z.GetInt(Width, 4));
        // The record changes only when a new wave starts. Due is then min(width, 2 × width −
        // standing): with width 6 and 8 still standing, 4 are due.
        if (ring != z.GetInt(Wave))
        {
            z.Set(Wave, ring);
            // At most two waves' worth standing at once.
            int standing = Attackers().Count();
            z.Set(Due, Mathf.Min(width, Mathf.Max(0, width * 2 - standing)));
        }
        // Due is spent over several ticks, a few per tick, until it reaches zero.
        int due = z.GetInt(Due);
        if (due <= 0)
        {
            return;
        }
        // The land decides what steps through; under a blight its roster
        // takes the place of the land's dwellers.
        Heightmap.Biome biome = Heightmap.FindBiome(transform.position);
        // A blighted spot uses the active room's roster when it has one, and otherwise falls back
        // to the biome's dwellers. With no creatures at all, nothing spawns.
        string[] pack = MirrorBlight.Blighted(transform.position) && MirrorRoom.Active != null
            ? MirrorBlight.Roster(MirrorRoom.Active) ?? MirrorDwellers.Of(biome)
            : MirrorDwellers.Of(biome);
        if (pack == null || pack.Length == 0)
        {
            return;
        }
        // A few at a time: at least four, or the wave spread over its interval.
        int spawn = Mathf.Min(due, Mathf.Max(4, Mathf.CeilToInt(width / interval)));
        // Up to max(4, ceil(width / interval)) per tick: width 12 and interval 5 give ceil(2.4) =
        // 3, raised to 4. A failed landing still counts against that number.
        for (int i = 0; i < spawn; i++)
        {
            string id = pack[Random.Range(0, pack.Length)];
            if (!Landing(out Vector3 spot))
            {
                continue;
            }
            // Targets rotate through the fighters, so each creature faces and hunts a different
            // player in turn.
            Vector3 target = people[i % people.Count].GetPosition();
            if (i < 6)
            {
                // The first ones are announced by a spit before they arrive.
                Spit(id, spot, false);
                // The first six are staggered 1.35 s plus 0.12 s each after their spit, and the
                // rest appear at once.
                StartCoroutine(Arrive(id, spot, target, 1.35f + i * 0.12f));
            }
            else
            {
                SendAttacker(id, spot, target);
            }
        }
        // Due drops by the whole batch, including any creature whose landing failed, so a wave
        // never grows past its width.
        z.Set(Due, due - spawn);
    }

    /// <summary>
    ///     A point on dry ground inside the room, at least ten metres from
    ///     the glass where the room allows it.
    /// </summary>
    private bool Landing(out Vector3 at)
    {
        // Falls back to the glass's position, but returns false in that case, so callers skip the
        // spawn.
        at = transform.position;
        // Four metres inside the room's radius. The minimum distance is ten metres, or the whole
        // room radius when that is smaller, so a small room still has a valid range.
        float room = MirrorRoom.RadiusOf(this) - 4f;
        for (int attempt = 0; attempt < 8; attempt++)
        {
            Vector3 dir = Quaternion.Euler(0f, Random.value * 360f, 0f) * Vector3.forward;
            Vector3 p = transform.position + dir * Random.Range(Mathf.Min(10f, room), room);
            // Rejects points with no known ground, or more than half a metre below the water
            // level.
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(p, out float h) ||
                h < ZoneSystem.instance.m_waterLevel - 0.5f)
            {
                continue;
            }
            // Lifted 0.2 m above the ground, so the creature does not spawn into the terrain.
            p.y = h + 0.2f;
            at = p;
            return true;
        }
        // Eight random tries failed; the caller counts this creature as spent.
        return false;
    }
    private System.Collections.IEnumerator Arrive(string id, Vector3 at, Vector3 target, float after)
    {
        // Waits out the spit before sending the creature through.
        yield return new WaitForSeconds(after);
        // Checked again after the wait: the glass may be destroyed (Unity's null), or the trial
        // won, lost or cleared while the spit played.
        if (this != null && Great && Running && !Cleared && nview != null && nview.IsValid())
        {
            SendAttacker(id, at, target);
        }
    }

    /// <summary>
    ///     The trial is lost: the forged item is gone, the two laid items fall
    ///     back where the mirror stood if the tunable says so, and the mirror
    ///     breaks.
    /// </summary>
    private void Fail()
    {
        // Owner only, through TickForge. Writes the record into its broken, failed end state.
        ZDO? z = Data;
        if (z == null)
        {
            return;
        }
        // At 0.5 or more the laid items come back; below that they are gone.
        bool returns = G("mirror.great.returns") >= 0.5f;
        int returned = 0;
        if (returns)
        {
            // Two point two metres in front of the glass, 0.6 m above the ground where the ground
            // is known.
            Vector3 spot = transform.position + transform.forward * 2.2f;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(spot, out float h))
            {
                spot = new Vector3(spot.x, h + 0.6f, spot.z);
            }
            foreach (string key in new[] { StakeA, StakeB })
            {
                ItemDrop.ItemData? stake = Merchants.Unpack(z.GetString(key));
                if (stake != null &&
                    ItemDrop.DropItem(stake, 1, spot +
                         Quaternion.Euler(0f, returned * 180f, 0f) * Vector3.right * 0.45f, Quaternion.identity) != null)
                {
                    returned++;
                }
            }
        }
        // The strings are blanked so nothing can be dropped again. FailedKey makes every peer's
        // TellFailed speak, and the Broken state hands the glass over to Tick's shatter-and-remove
        // branch.
        z.Set(Reward, "");
        z.Set(StakeA, "");
        z.Set(StakeB, "");
        z.Set(FailedKey, true);
        z.Set("pt.enc.state", Broken);
        ClearAttackers();
        Plugin.Log?.LogInfo($"[Great mirror] nobody is left inside: the trial is lost, the mirror breaks; " +
                            (returns
                                ? $"{returned} of the two laid items lie where it stood"
                                : "what was laid on the anvil is gone"));
    }

    /// <summary>
    /// Found by the record uid stamped on each creature's ZDO at spawn. Players, dead creatures and
    /// creatures without a valid view never count.
    /// </summary>
    private IEnumerable<Character> Attackers() => Character.GetAllCharacters().Where(c =>
        c != null && c is not Player && !c.IsDead() && c.m_nview != null && c.m_nview.IsValid() &&
        c.m_nview.GetZDO().GetZDOID(Mob) == Data!.m_uid);

    /// <summary>
    /// Copied to an array first, because destroying creatures would otherwise change the collection
    /// being enumerated.
    /// </summary>
    private void ClearAttackers()
    {
        foreach (Character c in Attackers().ToArray())
        {
            // Each creature is claimed first, so this peer owns its network object before removing
            // it.
            c.m_nview.ClaimOwnership();
            ZNetScene.instance.Destroy(c.gameObject);
        }
    }

    /// <summary>
    ///     The local copy of the glass's mutable state - nothing here writes.
    /// </summary>
    internal MirrorGlass? OwnGlass => body != null ? body.GetComponent<MirrorGlass>() : null;

    /// <summary>
    ///     The timer-end test's clock: cut the recorded time down to
    ///     <paramref name="seconds" />, reproducing the state the test needs -
    ///     a few seconds left, visibly ticking.
    /// </summary>
    internal void TestShorten(float seconds)
    {
        // Only while a trial runs. Span is also set, so the bar restarts full: 5 seconds gives
        // Ends = Now + 5000 and Span 5.
        ZDO? z = Data;
        if (z == null || !Running)
        {
            return;
        }
        z.Set(Ends, Now + (long)(seconds * 1000f));
        z.Set(Span, Mathf.Max(1, Mathf.RoundToInt(seconds)));
    }

    /// <summary>
    /// Reads for the test driver. AttackersNow scans every character, so it costs a full pass each
    /// call.
    /// </summary>
    internal int PackNow => Data?.GetInt(Width) ?? 0;
    internal int AttackersNow => Data != null ? Attackers().Count() : 0;

    /// <summary>
    ///     The attacker is created here: marked to this glass, levelled from
    ///     the record, set to hunt players, and dressed.
    /// </summary>
    private void SendAttacker(string id, Vector3 at, Vector3 target)
    {
        // An unknown prefab id spawns nothing and is not reported.
        GameObject? prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(id) : null;
        if (prefab == null)
        {
            return;
        }
        // The facing is flattened to the ground plane. A target within 0.1 m gives no usable
        // direction, so the rotation falls back to identity.
        Vector3 face = target - at;
        face.y = 0f;
        GameObject go = Instantiate(prefab, at,
            face.sqrMagnitude > 0.01f ? Quaternion.LookRotation(face.normalized) : Quaternion.identity);
        Character c = go.GetComponent<Character>();
        // An object without a Character or a valid view is removed at once, so a bad prefab leaves
        // nothing behind.
        if (c == null || c.m_nview == null || !c.m_nview.IsValid())
        {
            ZNetScene.instance.Destroy(go);
            return;
        }
        ZDO shadow = c.m_nview.GetZDO();
        // The Mob stamp ties the creature to this record, which Attackers and ClearAttackers rely
        // on. The home position and the room's radius are stored with it.
        shadow.Set(Mob, Data!.m_uid);
        shadow.Set("pt.mirror.of", 1);
        shadow.Set("pt.mirror.home", transform.position);
        shadow.Set("pt.mirror.reach", MirrorRoom.RadiusOf(this));
        // Its own group so the level and spawn spread can never mistake it for
        // ordinary wildlife.
        c.m_group = "pov-mirror";
        // Levelled from the record's level, which during a trial is the struck level.
        CreatureLevels.Set(c, Level, NativeLevel(c), c.IsBoss());
        // Stars are rolled before the difficulty measure, so it knows them.
        RarityRoll.RollStars(c, 3);
        EnemyDifficulty.Ensure(c);
        MonsterAI? ai = c.GetComponent<MonsterAI>();
        if (ai != null)
        {
            // Hunts players, stays through daylight, and does not attack player-built objects.
            ai.SetHuntPlayer(true);
            ai.m_despawnInDay = false;
            ai.m_attackPlayerObjects = false;
        }
        // The blight's dress, or else the current look.
        if (!Env.Headless && MirrorRoom.Active != null && !MirrorBlight.Dress(MirrorRoom.Active, go) &&
            MirrorLooks.Current > 0)
        {
            MirrorLooks.Dress(go);
        }
        // A local puff at the spawn point, skipped on headless peers.
        GameObject? puff = ZNetScene.instance.GetPrefab("vfx_spawn_small");
        if (puff != null && !Env.Headless)
        {
            Instantiate(puff, at, Quaternion.identity);
        }
    }

    /// <summary>
    /// -1 until the first FeedForge, which takes the record's current wave as already told.
    /// </summary>
    private int toldWave = -1;
    private int toldSecond = -1;
    /// <summary>
    /// The local Time.time of the first broken tick; the owner removes the object three seconds
    /// after it.
    /// </summary>
    private float brokenAt = -1f;

    /// <summary>
    /// Process-wide, so the KillScope handler is added once however many Great glasses load.
    /// </summary>
    private static bool lootHooked;

    private static void HookLoot()
    {
        if (lootHooked)
        {
            return;
        }
        lootHooked = true;
        // Kills inside a Great mirror's room drop no higher than the
        // item-mark level cap.
        LootDrops.KillScope += ctx =>
        {
            // Runs on every kill, but acts only while the local player's active room belongs to a
            // Great glass.
            MirrorRoom? room = MirrorRoom.Active;
            MirrorEncounter? glass = room != null ? Of(room.Glass) : null;
            if (glass == null || !glass.Great || ctx == null)
            {
                return;
            }
            // The level is only ever lowered, and a cap of 0 or less means no cap. With a cap of
            // 50, a level 63 kill drops as level 50.
            int cap = ItemMarks.LevelCap;
            if (cap > 0 && ctx.Level > cap)
            {
                ctx.Level = cap;
            }
        };
    }

    /// <summary>
    /// The glass's standing time in seconds from the tunable, at least 1.
    /// </summary>
    public static float Lifetime => Mathf.Max(1f, K("mirror.timer"));

    /// <summary>
    ///     Seconds left on a record's clock, and whether it is held by a
    ///     player inside. A record without the key (made by an older build,
    ///     or by a kind that does not run the timer) reports the full
    ///     lifetime - nobody's clock to be counting down.
    /// </summary>
    internal static float LeftOf(ZDO z, out bool held)
    {
        // Three cases: no stored clock gives the full lifetime, a zero stamp means held at the
        // stored value, and otherwise the elapsed time is subtracted. Stored 600, stamped 1000000,
        // now 1030000 gives 570.
        held = false;
        float stored = z.GetFloat(LeftKey, -1f);
        if (stored < 0f)
        {
            return Lifetime;
        }
        long since = z.GetLong(SinceKey);
        if (since <= 0)
        {
            held = true;
            return stored;
        }
        return Mathf.Max(0f, stored - (Now - since) / 1000f);
    }

    /// <summary>
    /// Zero without a record, so the map clock shows nothing to count.
    /// </summary>
    public float TimeLeft => Data != null ? LeftOf(Data, out _) : 0f;

    /// <summary>
    ///     Whether the clock stands still because somebody is inside.
    /// </summary>
    public bool TimeHeld
    {
        // Held means the stamp is zero; without a record it is never held.
        get
        {
            if (Data == null)
            {
                return false;
            }
            LeftOf(Data, out bool held);
            return held;
        }
    }

    /// <summary>
    /// Reads only the state key; a cleared but standing glass is not over.
    /// </summary>
    public bool Over => Data != null && Data.GetInt("pt.enc.state") == Broken;

    /// <summary>
    ///     Whether this record runs its own clock.
    /// </summary>
    public bool Timed => Data != null && Data.GetFloat(LeftKey, -1f) >= 0f;

    /// <summary>
    /// Owner-side clock bookkeeping. SinceKey set to 0 means the clock is held. Returns true only
    /// when a running clock has reached zero, never on the tick that changes its mode.
    /// </summary>
    private static bool Wind(ZDO z, bool busy)
    {
        long now = Now;
        float left = z.GetFloat(LeftKey, -1f);
        if (left < 0f)
        {
            // The first wind of a clockless record starts the full lifetime, held if somebody is
            // inside, and never expires on that tick.
            z.Set(LeftKey, Lifetime); // made before the clock existed
            z.Set(SinceKey, busy ? 0L : now);
            return false;
        }
        long since = z.GetLong(SinceKey);
        if (busy)
        {
            if (since > 0) // the clock stops: what was left is kept
            {
                // Freezes the clock: with 600 left and 45 s since the stamp, 555 is stored and the
                // stamp cleared.
                z.Set(LeftKey, Mathf.Max(0f, left - (now - since) / 1000f));
                z.Set(SinceKey, 0L);
            }
            return false;
        }
        if (since <= 0)
        {
            // Resumes from the frozen amount, counting from now.
            z.Set(SinceKey, now); // resumed: "left" is what is left now
            return false;
        }
        // Left 10 and stamped 12 s ago gives −2, so the glass closes.
        return left - (now - since) / 1000f <= 0f;
    }

    private void ShowClock(ZDO z, string mark)
    {
        // Runs on every peer from the replicated keys, so the map clock shows on everyone's map.
        Pins.Clock(mark, LeftOf(z, out bool held), held);
    }

    /// <summary>
    ///     The timer: owner-only, reads its own ZDO, and breaks the mirror
    ///     when the clock runs out.
    /// </summary>
    private void TickClock(ZDO z, bool busy)
    {
        // The Broken check comes first, so the clock never closes the same record twice or logs
        // twice.
        if (z.GetInt("pt.enc.state") == Broken || !Wind(z, busy))
        {
            return;
        }
        z.Set("pt.enc.state", Broken);
        // Only logs. The broken state sends the next tick into the branch where Unlaid drops
        // anything on the anvil.
        Plugin.Log?.LogInfo($"[Mirror] the Looking-Glass at {transform.position:0} closes: its " +
                            $"{Lifetime:0} s are up" +
                            (Laid(z) ? "; what lies on its anvil falls where it stood" : ""));
    }

    /// <summary>
    ///     Anything laid on this record's anvil drops where the mirror
    ///     stands, and the cells empty.
    /// </summary>
    private void Unlaid()
    {
        // Reads the cells straight from the record's item data, so it works without the container
        // object.
        ZDO? z = Data;
        if (z == null || !Laid(z))
        {
            return;
        }
        Inventory cells = Cells(z);
        // Copied first, because the cells are emptied afterwards.
        var stakes = new System.Collections.Generic.List<ItemDrop.ItemData>(cells.GetAllItems());
        Vector3 spot = transform.position + transform.forward * 2.2f;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(spot, out float h))
        {
            spot = new Vector3(spot.x, h + 0.6f, spot.z);
        }
        int i = 0;
        foreach (ItemDrop.ItemData stake in stakes)
        {
            // Each stack drops whole, 0.45 m from the spot, turned 137 degrees from the last.
            ItemDrop.DropItem(stake, stake.m_stack,
                spot + Quaternion.Euler(0f, i++ * 137f, 0f) * Vector3.right * 0.45f, Quaternion.identity);
        }
        cells.RemoveAll();
        // The emptied inventory is written back, so Laid reads false next tick and nothing drops
        // twice.
        var package = new ZPackage();
        cells.Save(package);
        z.Set(ZDOVars.s_items, package.GetArray());
        Plugin.Log?.LogInfo($"[Great mirror] the mirror closed with {stakes.Count} item(s) on its anvil: they lie where it stood");
    }

    /// <summary>
    /// A fresh 2×1 inventory filled from the record's item bytes; missing or empty bytes give an
    /// empty inventory.
    /// </summary>
    private static Inventory Cells(ZDO z)
    {
        var cells = new Inventory("anvil", null, 2, 1);
        byte[]? saved = z.GetByteArray(ZDOVars.s_items, null);
        if (saved != null && saved.Length > 0)
        {
            cells.Load(new ZPackage(saved));
        }
        return cells;
    }

    private static bool Laid(ZDO z)
    {
        // The byte check comes first, so an empty record skips building an inventory.
        byte[]? saved = z.GetByteArray(ZDOVars.s_items);
        return saved != null && saved.Length > 0 && Cells(z).NrOfItems() > 0;
    }

    // In-game test support: set the clock directly.
    internal void TestClock(float seconds)
    {
        // Sets a running clock of the given seconds, never negative, starting now.
        ZDO? z = Data;
        if (z == null)
        {
            return;
        }
        z.Set(LeftKey, Mathf.Max(0f, seconds));
        z.Set(SinceKey, Now);
    }

    /// <summary>
    ///     A bare plain record at a spot, for the test driver: the level and
    ///     the clock a fresh placement carries.
    /// </summary>
    internal static ZDO? TestRecordAt(Vector3 at, float seconds)
    {
        // Creates only the record, with no GameObject. It is instanced like any other once its
        // zone is loaded.
        ZDOMan? session = ZDOMan.instance;
        if (session == null || prefab == null)
        {
            return null;
        }
        int prefabHash = PrefabId.GetStableHashCode();
        ZDO? z = session.CreateNewZDO(at, prefabHash);
        if (z == null)
        {
            return null;
        }
        // Persistent and not distant, with the template's object type, matching what Fill writes,
        // plus the plain variant and a running clock.
        z.Persistent = true;
        z.Type = prefab.GetComponent<ZNetView>().m_type;
        z.Distant = false;
        z.SetPrefab(prefabHash);
        z.Set("pt.enc.lvl", LevelFor(at));
        z.Set(Variant, Plain);
        z.Set(LeftKey, seconds);
        z.Set(SinceKey, Now);
        return z;
    }

    // The clocks of records nobody has loaded: the host checks them every
    // five seconds.

    private static readonly System.Collections.Generic.List<ZDO> watched =
        new System.Collections.Generic.List<ZDO>();

    /// <summary>
    /// Piggybacks on the game's update and acts at most once every five seconds of Time.time.
    /// </summary>
    [HarmonyPatch(typeof(Game), nameof(Game.Update))]
    private static class Unwatched
    {
        private static void Postfix()
        {
            // Time.time restarts per session, so nextWatch keeps the cadence within this run only.
            if (Time.time < nextWatch)
            {
                return;
            }
            nextWatch = Time.time + 5f;
            try
            {
                Watch();
            }
            catch (Exception e)
            {
                // Any exception is logged through LogOnce, and the watcher simply tries again five
                // seconds later.
                LogOnce.Say("[Mirror]", $"the clocks of mirrors nobody holds: {e.Message}", true);
            }
        }
    }

    /// <summary>
    ///     The host closes the clock of a mirror nobody has loaded and whose
    ///     owner has left; a record with nothing on its anvil goes at once.
    /// </summary>
    private static void Watch()
    {
        // Host only: clients never close unloaded records.
        ZNet? net = ZNet.instance;
        ZDOMan? session = ZDOMan.instance;
        ZNetScene? scene = ZNetScene.instance;
        if (net == null || !net.IsServer() || session == null || scene == null)
        {
            return;
        }
        // The connected set: this peer plus the user part of each player's character id.
        long here = ZDOMan.GetSessionID();
        var alive = new System.Collections.Generic.HashSet<long> { here };
        foreach (ZNet.PlayerInfo info in net.GetPlayerList())
        {
            alive.Add(info.m_characterID.UserID);
        }
        // The shared buffer is cleared and refilled from the registry of this prefab's records.
        watched.Clear();
        ZdoRegistry.Of(PrefabId, watched);
        foreach (ZDO z in watched)
        {
            // Broken records are done. A record instanced here has its own Tick winding the clock,
            // so counting it here too would double-wind it.
            if (z == null || !z.IsValid() || z.GetInt("pt.enc.state") == Broken ||
                scene.FindInstance(z) != null)
            {
                continue; // spawned here: its own Update is already counting
            }
            long owner = z.GetOwner();
            // A record owned by another connected peer is left to that peer.
            if (owner != 0 && owner != here && alive.Contains(owner))
            {
                continue;
            }
            // Records without a clock are not timed and never close here.
            float stored = z.GetFloat(LeftKey, -1f);
            if (stored < 0f)
            {
                continue;
            }
            bool held = false;
            // Any id in the inside list that is still connected keeps the clock held.
            foreach (string part in z.GetString(InsideKey).Split(','))
            {
                if (long.TryParse(part, out long user) && alive.Contains(user))
                {
                    held = true;
                }
            }
            if (held)
            {
                continue;
            }
            long since = z.GetLong(SinceKey);
            // A held clock whose holders are all gone: the host takes it over, clears the stale
            // inside list, and restarts the count from the frozen amount.
            if (since <= 0)
            {
                if (!z.IsOwner())
                {
                    z.SetOwner(here);
                }
                z.Set(InsideKey, "");
                z.Set(SinceKey, Now); // the stretch starts now
                continue;
            }
            // Still time left on the running clock.
            if (stored - (Now - since) / 1000f > 0f)
            {
                continue;
            }
            if (!z.IsOwner())
            {
                z.SetOwner(here);
            }
            // The host owns the record from here, so its state write stands. The counter is read
            // and reset elsewhere.
            z.Set("pt.enc.state", Broken);
            ++ClosedUnseen; // counted only when the spawn path said "not loaded"
            bool laid = Laid(z);
            // A record with nothing on its anvil is destroyed at once. One with laid items stays
            // broken, so whichever peer loads it next runs Unlaid and drops them.
            if (!laid)
            {
                session.DestroyZDO(z);
            }
            Plugin.Log?.LogInfo(
                $"[Mirror] a Looking-Glass nobody is near closes: its time is up ({z.GetPosition():0})" +
                (laid ? "; its anvil holds things, the record waits to lay them down" : ""));
        }
    }

    /// <summary>
    ///     Closed but not yet visible, summed until the next accounting
    ///     line; reset where it is read.
    /// </summary>
    internal static int ClosedUnseen;

    /// <summary>
    /// The next Time.time at which Watch runs.
    /// </summary>
    private static float nextWatch;

    /// <summary>
    /// LeftKey holds seconds left as of the SinceKey stamp. SinceKey holds network milliseconds,
    /// and zero means the clock is held.
    /// </summary>
    private const string LeftKey = "pt.mirror.left";
    private const string SinceKey = "pt.mirror.since";

    /// <summary>
    /// Both the GameObject name and, through its stable hash, the ZDO prefab id that records and
    /// the registry are keyed by.
    /// </summary>
    public const string PrefabId = "PoV_Mirror";
    /// <summary>
    /// The inactive template built once in RegisterPrefab. Fill, SpawnAt and TestRecordAt do
    /// nothing while it is null.
    /// </summary>
    private static GameObject? prefab;
    private static Transform? shelf;

    /// <summary>
    /// Once set, a cleared record gives no second reward, and with nobody inside it breaks.
    /// </summary>
    private const string ClearedKey = "pt.mirror.cleared";
    /// <summary>
    /// A comma-separated list of the session ids inside, edited only by the owner in RPC_In and the
    /// Tick prune.
    /// </summary>
    private const string InsideKey = "pt.mirror.in";
    /// <summary>
    /// False until the first Update, so the glass's starting open state is set without a sound.
    /// </summary>
    private bool openKnown;
    /// <summary>
    /// Consecutive owner ticks on which a running event had nobody inside.
    /// </summary>
    private int emptyFor;

    /// <summary>
    /// Values of "pt.enc.state". An unset state reads 0, which is Standing.
    /// </summary>
    private const int Standing = 0;
    private const int Broken = 2;

    // The marker's TypeName prefix. Changing it would orphan discovered
    // marks and their saved vectors, so this stays put.
    public const string MarkPrefix = "mirror:";

    /// <summary>
    /// RosterKey is set by the totem, and StageKey is reset when its event begins.
    /// </summary>
    private const string RosterKey = "pt.mirror.roster";
    private const string StageKey = "pt.mirror.stage";
    private const string RunKey = "pt.mirror.run";
    /// <summary>
    /// Only ever raised, by RPC_Dead.
    /// </summary>
    private const string DeadKey = "pt.mirror.dead";

    // The players who have laid hands on this glass's fighters.
    private const string BarredKey = "pt.mirror.barred";

    // When a boss-price mirror rose: a glass that forms within six seconds
    // of it plays its rising.
    internal const string BornKey = "pt.mirror.born";

    // A mirror made as a boss's price: its level and stars are set with it.
    private const string BossOnlyKey = "pt.mirror.bossonly";
    /// <summary>
    /// Stars and gear are written with the record and never changed here.
    /// </summary>
    private const string StarsKey = "pt.mirror.stars";
    private const string GearKey = "pt.mirror.gear";

    /// <summary>
    /// Read with a default of -1, meaning not set.
    /// </summary>
    private const string RestKey = "pt.mirror.rest";

    private const string SizeKey = "pt.mirror.size";

    // The glow of whatever was on before the mirror bent the light,
    // e.g. a rune node's true colour — put back with the mirror.
    private const string BackKey = "pt.mirror.back";

    /// <summary>
    /// A world global key; once set, later plain clears no longer award the first-clear totem.
    /// </summary>
    public const string FirstKey = "pov_mirror_first_totem";

    /// <summary>
    /// Counts every item a beaten plain mirror has dropped in this process; it is only ever added
    /// to here.
    /// </summary>
    public static int TotemsLeft;

    // --- record per mirror ---------------------------------------------------

    private static float K(string id) => Tunables.Of(id);

    /// <summary>
    /// The land's level plus the level-above tunable, rounded. Land 10 with a tunable of 5 gives
    /// 15.
    /// </summary>
    public static int LevelFor(Vector3 at) => Encounter.LevelAt(at) + Mathf.RoundToInt(K("mirror.level-above"));

    /// <summary>
    /// Read through ReadLevel, so it never reads below the land's level except during a running
    /// Great trial.
    /// </summary>
    public int Level => ReadLevel(Data, transform.position);

    // A running Great trial keeps the level its strike set; otherwise the
    // record never reads below the land's own level.
    private static int ReadLevel(ZDO? record, Vector3 position)
    {
        // A running Great trial returns its stored level unchanged: 40 stays 40 on land of 15.
        // Otherwise a stored 8 on land of 15 reads 15.
        int stored = record?.GetInt("pt.enc.lvl") ?? 0;
        if (stored > 0 && record!.GetInt(Variant) == GreatKind && record.GetBool(RunKey))
        {
            return stored;
        }
        return Mathf.Max(stored, LevelFor(position));
    }

    /// <summary>
    /// The map mark's key is built from the record uid, so marks survive the GameObject.
    /// </summary>
    public static string MarkOf(ZDOID id) => Pins.RecordMark(MarkPrefix, id);

    /// <summary>
    /// Requires a valid view; without one a glass is never cleared.
    /// </summary>
    public bool Cleared => nview != null && nview.IsValid() && nview.GetZDO().GetBool(ClearedKey);

    // Every loaded glass.
    private static readonly List<MirrorEncounter> all = new();

    /// <summary>
    /// The list holds only glasses whose Start found a ZDO; OnDestroy removes them.
    /// </summary>
    public static IReadOnlyList<MirrorEncounter> All => all;

    /// <summary>
    /// A linear search over the loaded glasses, matching on the built body. It returns null for a
    /// null glass or a glass with no owner here.
    /// </summary>
    public static MirrorEncounter? Of(MirrorGlass? g)
    {
        if (g != null)
        {
            foreach (MirrorEncounter m in all)
            {
                if (m != null && m.body == g.gameObject)
                {
                    return m;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Every peer that instances the record runs this. Writes are gated on ownership.
    /// </summary>
    private void Start()
    {
        nview = GetComponent<ZNetView>();
        // Without a ZDO the glass is never listed, registers no RPCs and never ticks.
        if (nview == null || nview.GetZDO() == null)
        {
            return;
        }
        all.Add(this);
        // The owner stamps the land's level on a record that has none, such as one made by the
        // zone placement.
        if (nview.IsOwner() && nview.GetZDO().GetInt("pt.enc.lvl") <= 0)
        {
            nview.GetZDO().Set("pt.enc.lvl", LevelFor(transform.position));
        }
        // Every peer registers every handler, because the owner can change. Each handler that
        // writes checks IsOwner itself.
        nview.Register<bool>("PoV_MirrorIn", RPC_In);
        nview.Register("PoV_MirrorCleared", RPC_Cleared); // totem path only
        nview.Register<int>("PoV_MirrorStage", RPC_Stage);
        nview.Register<int>("PoV_MirrorRest", RPC_Rest);
        nview.Register<int>("PoV_MirrorSize", RPC_Size);
        nview.Register<string>("PoV_MirrorBack", RPC_Back);
        nview.Register("PoV_MirrorBegin", RPC_Begin);
        nview.Register<int>("PoV_MirrorDead", RPC_Dead);
        nview.Register<long>("PoV_MirrorBar", RPC_Bar);
        nview.Register<string, Vector3, bool>("PoV_MirrorSpit", RPC_Spit);
        // A broken record builds no glass, so body stays null and the visual branches are skipped.
        if (Encounter.State(nview) != Broken)
        {
            // An unbroken record builds its glass.
            body = MirrorBuild.Create(transform.position, transform.eulerAngles.y);
        }
        // A boss-price mirror that rose within the last six seconds plays
        // its rising.
        if (body != null && ZNet.instance != null)
        {
            // A boss-price glass formed within 6000 ms of its stamp plays its rising; a glass
            // loaded later appears without it.
            long born = nview.GetZDO().GetLong(BornKey);
            MirrorFloat catching = body.GetComponent<MirrorFloat>();
            if (catching != null && born > 0 &&
                ZNet.instance.GetTimeSeconds() * 1000.0 - born < 6000.0)
            {
                catching.Born();
            }
        }

        // Tick runs once a second, first one second after Start; InvokeRepeating calls it by name.
        InvokeRepeating("Tick", 1f, 1f);
    }

    // The glass goes with the record rather than lingering.
    private void OnDestroy()
    {
        // The built glass is a separate object, so it is destroyed here together with the record.
        all.Remove(this);
        if (body != null)
        {
            Destroy(body);
        }
    }

    // --- interaction ---------------------------------------------------------

    public void Inside(bool on)
    {
        // Sent to the view's owner, who edits the inside list; the caller's own state is
        // untouched.
        if (nview != null && nview.IsValid())
        {
            nview.InvokeRPC("PoV_MirrorIn", on);
        }
    }

    public void MarkCleared()
    {
        if (nview != null && nview.IsValid())
        {
            nview.InvokeRPC("PoV_MirrorCleared");
        }
    }

    /// <summary>
    /// Only the owner writes. The sender is the peer that called Inside.
    /// </summary>
    private void RPC_In(long sender, bool on)
    {
        if (!nview!.IsOwner())
        {
            return;
        }
        // Leaving is always allowed, and a player already listed may resend "in" without being
        // refused.
        HashSet<long> who = Who();
        // Once a Great trial runs, nobody new may step in.
        if (on && Great && Closed && !who.Contains(sender))
        {
            return;
        }
        if (on)
        {
            who.Add(sender);
        }
        else
        {
            who.Remove(sender);
        }
        // The set deduplicates. An empty set writes an empty string, which Tick reads as nobody
        // inside.
        nview.GetZDO().Set(InsideKey, string.Join(",", who));
    }

    /// <summary>
    /// Great glasses complete in TickForge instead, and the Cleared check makes repeats do nothing.
    /// </summary>
    private void RPC_Cleared(long sender)
    {
        if (!nview!.IsOwner() || Great || Cleared)
        {
            return;
        }
        // The rewards drop 2.2 m in front of the glass, 0.6 m above the ground when the ground is
        // known.
        Vector3 at = transform.position + transform.forward * 2.2f;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float ground))
        {
            at = new Vector3(at.x, ground + 0.6f, at.z);
        }
        Complete(at, Level);
    }

    /// <summary>
    ///     Marks the record cleared and drops the mirror's rewards, exactly once.
    /// </summary>
    private void Complete(Vector3 at, int rewardLevel)
    {
        // Cleared is set on the record before any drop, so a second call returns without dropping
        // anything.
        if (Cleared)
        {
            return;
        }

        // Marked before anything drops, so a second clear finds it cleared.
        nview!.GetZDO().Set(ClearedKey, true);
        // The event id comes from the record's uid, so the same record always seeds the same
        // rolls.
        string eventId = "mirror-vow:" + Id;
        var rng = new System.Random(LootDrops.SeedOf(eventId));
        var context = EncounterLoot.Context(null, eventId, at, rewardLevel, 0f, 0f, "mirror");
        // The event catalogue's mirror rolls.
        foreach (ItemDrop.ItemData award in LootDrops.Materialize(context, LootDrops.EventRewards("mirror-facet", context, rng), rng))
        {
            ItemDrop.DropItem(award, award.m_stack, at, Quaternion.identity);
        }
    }

    // --- roster --------------------------------------------------------------
    // Set by the totem when it runs a glass: what the glass's fight holds.

    public string Roster
    {
        get
        {
            // Falls back to GetComponent when called before Start; empty without a valid view.
            ZNetView? v = nview != null ? nview : GetComponent<ZNetView>();
            return v != null && v.IsValid() ? v.GetZDO().GetString(RosterKey) : "";
        }
    }

    public void SetRoster(string roster)
    {
        // Writes the ZDO directly, not through an RPC, so it takes effect only where this peer
        // holds the record.
        ZNetView? v = GetComponent<ZNetView>();
        if (v != null && v.IsValid())
        {
            v.GetZDO().Set(RosterKey, roster ?? "");
        }
    }

    /// <summary>
    ///     Sets the record's level, at least one.
    /// </summary>
    public void SetLevel(int level)
    {
        // The level is at least 1, written directly like SetRoster.
        ZNetView? v = GetComponent<ZNetView>();
        if (v != null && v.IsValid())
        {
            v.GetZDO().Set("pt.enc.lvl", Mathf.Max(1, level));
        }
    }

    /// <summary>
    /// Any non-empty roster counts, and makes the glass Plain in GreatDiscovery.
    /// </summary>
    public bool OfTotem => Roster.Length > 0;

    /// <summary>
    ///     Whether this glass is a mirror made as a boss's price.
    /// </summary>
    public bool BossOnly => nview != null && nview.IsValid() && nview.GetZDO().GetBool(BossOnlyKey);

    /// <summary>
    ///     Stars for everything this glass spawns, set with the record.
    /// </summary>
    public int Stars => nview != null && nview.IsValid() ? nview.GetZDO().GetInt(StarsKey) : 0;

    /// <summary>
    ///     True while the event has begun.
    /// </summary>
    public bool Running => nview != null && nview.IsValid() && nview.GetZDO().GetBool(RunKey);

    /// <summary>
    /// Running and not yet cleared: the glass folds shut and a Great trial admits nobody new.
    /// </summary>
    public bool Closed => Running && !Cleared;

    /// <summary>
    ///     How many of the event's creatures have fallen, as reported.
    /// </summary>
    public int Dead
    {
        get
        {
            if (nview == null || !nview.IsValid())
            {
                return 0;
            }
            return nview.GetZDO().GetInt(DeadKey);
        }
    }

    /// <summary>
    ///     Starts a totem's event on the owner.
    /// </summary>
    public void Begin()
    {
        // Sent to the owner, who decides whether the event may start.
        if (nview != null && nview.IsValid())
        {
            nview.InvokeRPC("PoV_MirrorBegin");
        }
    }

    private void RPC_Begin(long sender)
    {
        // Only a plain, totem-run glass that has not yet begun or been cleared. Stage and the dead
        // count are reset before the run flag is raised.
        if (nview!.IsOwner() && !Great && OfTotem && !Running && !Cleared)
        {
            ZDO z = nview.GetZDO();
            z.Set(StageKey, 0);
            z.Set(DeadKey, 0);
            z.Set(RunKey, true); // the presence scan takes it from here
        }
    }

    /// <summary>
    ///     Client-side reports, written by the owner - the record's scan
    ///     reads them.
    /// </summary>
    public void SetDead(int n)
    {
        if (nview != null && nview.IsValid())
        {
            nview.InvokeRPC("PoV_MirrorDead", n);
        }
    }

    private void RPC_Dead(long sender, int n)
    {
        // Only increases are kept: a stored 7 ignores a late report of 5.
        if (nview!.IsOwner() && n > nview.GetZDO().GetInt(DeadKey))
        {
            nview.GetZDO().Set(DeadKey, n);
        }
    }

    /// <summary>
    ///     This player laid hands on one of this glass's fighters: the owner
    ///     records them as barred.
    /// </summary>
    public void Bar(Player p)
    {
        // The player's id is sent to the owner, who keeps the list.
        if (p != null && nview != null && nview.IsValid())
        {
            nview.InvokeRPC("PoV_MirrorBar", p.GetPlayerID());
        }
    }

    private void RPC_Bar(long sender, long who)
    {
        if (!nview!.IsOwner())
        {
            return; // owner-sourced, no competing writers
        }
        // Padding both sides with commas keeps id 12 from matching inside ",123,", and an id
        // already listed is not added again.
        string have = nview.GetZDO().GetString(BarredKey);
        if (("," + have + ",").Contains("," + who + ","))
        {
            return;
        }
        nview.GetZDO().Set(BarredKey, have.Length > 0 ? have + "," + who : who.ToString());
    }

    /// <summary>
    ///     Whether a player has laid hands on this glass's fighters.
    /// </summary>
    public bool Barred(Player? p)
    {
        // The same comma-padded match as RPC_Bar; a null player or record is never barred.
        if (p != null && nview != null && nview.IsValid())
        {
            return ("," + nview.GetZDO().GetString(BarredKey) + ",").Contains("," + p.GetPlayerID() + ",");
        }
        return false;
    }

    /// <summary>
    ///     Sent to every peer; the one whose active room belongs to this
    ///     glass shows the spit in its fight.
    /// </summary>
    public void Spit(string prefab, Vector3 to, bool boss)
    {
        // Goes to every peer, unlike the other RPCs, since each peer shows the spit in its own
        // room.
        if (nview != null && nview.IsValid())
        {
            nview.InvokeRPC(ZNetView.Everybody, "PoV_MirrorSpit", prefab, to, boss);
        }
    }

    private void RPC_Spit(long sender, string prefab, Vector3 to, bool boss)
    {
        MirrorRoom? active = MirrorRoom.Active;
        // Only a peer whose active room belongs to this glass shows the spit.
        if (active == null || active.Glass == null || active.Glass.gameObject != body)
        {
            return;
        }
        MirrorFight? fight = active.GetComponent<MirrorFight>();
        if (fight != null)
        {
            fight.SeeSpit(prefab, to, boss);
        }
    }

    /// <summary>
    ///     A boss mirror's worn suit, stored on the record.
    /// </summary>
    public string Gear
    {
        get
        {
            // Read like Roster, falling back to GetComponent before Start. A non-empty suit makes
            // the glass Plain.
            ZNetView? v = nview != null ? nview : GetComponent<ZNetView>();
            return v != null && v.IsValid() ? v.GetZDO().GetString(GearKey) : "";
        }
    }

    public void SetGear(string raw)
    {
        // Written directly to the ZDO; a null suit is stored as empty.
        ZNetView? v = GetComponent<ZNetView>();
        if (v != null && v.IsValid())
        {
            v.GetZDO().Set(GearKey, raw ?? "");
        }
    }

    /// <summary>
    ///     The record's uid as a number, zero while there is no record.
    /// </summary>
    public int Seed => nview != null && nview.IsValid()
        ? nview.GetZDO().m_uid.GetHashCode()
        : 0;

    /// <summary>
    ///     The record's own uid: pins (marks) that must outlive the ZDO
    ///     are keyed by it.
    /// </summary>
    public ZDOID Id => nview != null && nview.IsValid() ? nview.GetZDO().m_uid : ZDOID.None;

    /// <summary>
    ///     Stamps the moment a boss-price mirror rose, in world time every
    ///     peer agrees on; the rising reads it when the glass forms.
    /// </summary>
    public void SetBorn()
    {
        // Stamped in network milliseconds, the same clock Start compares against.
        ZNetView? v = GetComponent<ZNetView>();
        if (v != null && v.IsValid() && ZNet.instance != null)
        {
            v.GetZDO().Set(BornKey, (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
        }
    }

    // --- ignition ------------------------------------------------------------
    // The glass folds shut while its event runs or its creatures are folded
    // back inside, and opens otherwise; the first frame sets it silently.

    private void Update()
    {
        // Runs every frame on every peer, deriving the open state from the record and this peer's
        // room.
        if (body == null || nview == null || !nview.IsValid())
        {
            return;
        }
        MirrorFloat? glass = body.GetComponent<MirrorFloat>();
        if (glass == null)
        {
            return;
        }
        // Shut (0) while the event runs or while the local room has folded its creatures back
        // inside, and open (1) otherwise.
        float want = Closed || FoldedInside ? 0f : 1f;
        if (glass.Open != want)
        {
            glass.Open = want;
            // The fold sound plays only on a change after the first frame.
            if (openKnown)
            {
                MirrorSound.Play(want > 0f ? MirrorSound.Unfold : MirrorSound.Fold,
                    body.transform.position + Vector3.up * 2f);
            }
        }
        openKnown = true;
    }

    /// <summary>
    ///     Whether the local player's room at this glass has its creatures
    ///     folded back into it.
    /// </summary>
    private bool FoldedInside =>
        MirrorRoom.Active is { Leaving: false } active && active.Glass != null &&
        active.Glass.gameObject == body && active.GetComponent<MirrorFight>() is { Folded: true };

    /// <summary>
    ///     The extent a mirror has reached.
    /// </summary>
    public int Stage => nview != null && nview.IsValid() ? nview.GetZDO().GetInt(StageKey) : 0;

    /// <summary>
    /// Sent to the owner; the next four setters follow the same pattern.
    /// </summary>
    public void SetStage(int stage)
    {
        if (nview != null && nview.IsValid())
        {
            nview.InvokeRPC("PoV_MirrorStage", stage);
        }
    }

    private void RPC_Stage(long sender, int stage)
    {
        // Great glasses never stage; the request is ignored for them.
        if (nview!.IsOwner() && !Great)
        {
            nview.GetZDO().Set(StageKey, stage); // Great mirrors never stage
        }
    }

    /// <summary>
    ///     Where the chosen pieces landed; -1 until set.
    /// </summary>
    public int Rest => nview != null && nview.IsValid() ? nview.GetZDO().GetInt(RestKey, -1) : -1;

    /// <summary>
    /// Sent to the owner, which stores it in RestKey.
    /// </summary>
    public void SetRest(int n)
    {
        if (nview != null && nview.IsValid())
        {
            nview.InvokeRPC("PoV_MirrorRest", n);
        }
    }

    /// <summary>
    /// Owner only; the value is stored as given.
    /// </summary>
    private void RPC_Rest(long sender, int n)
    {
        if (nview!.IsOwner())
        {
            nview.GetZDO().Set(RestKey, n);
        }
    }

    /// <summary>
    ///     How large the half has grown.
    /// </summary>
    public int Size => nview != null && nview.IsValid() ? nview.GetZDO().GetInt(SizeKey) : 0;

    /// <summary>
    /// Sent to the owner, which stores it in SizeKey.
    /// </summary>
    public void SetSize(int n)
    {
        if (nview != null && nview.IsValid())
        {
            nview.InvokeRPC("PoV_MirrorSize", n);
        }
    }

    /// <summary>
    /// Owner only; stored as given.
    /// </summary>
    private void RPC_Size(long sender, int n)
    {
        if (nview!.IsOwner())
        {
            nview.GetZDO().Set(SizeKey, n);
        }
    }

    /// <summary>
    ///     What the mirror bent before it, or unset.
    /// </summary>
    public string? Back => nview != null && nview.IsValid()
        ? nview.GetZDO().GetString(BackKey, null)
        : null;

    /// <summary>
    /// A null list is sent as empty, so the key then reads as set but empty rather than unset.
    /// </summary>
    public void SetBack(string list)
    {
        if (nview != null && nview.IsValid())
        {
            nview.InvokeRPC("PoV_MirrorBack", list ?? "");
        }
    }

    /// <summary>
    /// Owner only; a null list is stored as empty.
    /// </summary>
    private void RPC_Back(long sender, string list)
    {
        if (nview!.IsOwner())
        {
            nview.GetZDO().Set(BackKey, list ?? "");
        }
    }

    /// <summary>
    ///     Players currently inside, counted on the mirror's ZDO.
    /// </summary>
    public int InsideCount => nview != null && nview.IsValid() ? Who().Count : 0;

    /// <summary>
    ///     The lowest id among those inside other than this peer, or zero.
    /// </summary>
    public long Heir()
    {
        // With {30, 12, 55} inside and this peer being 12, the heir is 30. When only this peer, or
        // nobody, is inside, it is 0.
        if (nview == null || !nview.IsValid())
        {
            return 0;
        }
        long mine = ZDOMan.GetSessionID();
        long heir = 0;
        foreach (long who in Who())
        {
            if (who == mine)
            {
                continue;
            }
            if (heir == 0 || who < heir)
            {
                heir = who;
            }
        }
        return heir;
    }

    /// <summary>
    ///     Whether this peer drives the fight: true unless it is inside and
    ///     somebody with a lower id is inside too.
    /// </summary>
    public bool Runs
    {
        // Without a valid view this peer always runs the fight.
        get
        {
            if (nview == null || !nview.IsValid())
            {
                return true;
            }
            long mine = ZDOMan.GetSessionID();
            long low = long.MaxValue;
            bool inside = false;
            foreach (long who in Who())
            {
                low = Math.Min(low, who);
                if (who == mine)
                {
                    inside = true;
                }
            }
            // This peer runs unless it is inside and a lower id is also inside. With {30, 12} and
            // this peer 30, the answer is false; with nobody inside, it is true.
            return !inside || low == mine;
        }
    }

    /// <summary>
    ///     Whether any loaded mirror near a point has somebody inside.
    /// </summary>
    public static bool BusyNear(Vector3 at, float within)
    {
        // Only loaded glasses are checked, measured on the ground plane.
        foreach (MirrorEncounter m in all)
        {
            if (m != null && m.InsideCount > 0 && Utils.DistanceXZ(m.transform.position, at) < within)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Unparsable parts, including the single empty part of an empty string, are skipped, so an
    /// empty key gives an empty set.
    /// </summary>
    private HashSet<long> Who()
    {
        var s = new HashSet<long>();
        foreach (string part in nview!.GetZDO().GetString(InsideKey).Split(','))
        {
            if (long.TryParse(part, out long v))
            {
                s.Add(v);
            }
        }
        return s;
    }

    /// <summary>
    ///     Every second: the map mark and the HUD on every peer; on the owner
    ///     the trial, the presence scan and the clock.
    /// </summary>
    private void Tick()
    {
        // Marks and messages run on every peer; only the owner writes below.
        if (nview == null || !nview.IsValid())
        {
            return;
        }
        ZDO z = nview.GetZDO();
        int state = z.GetInt("pt.enc.state");
        string mark = MarkOf(z.m_uid);
        bool cleared = z.GetBool(ClearedKey);
        // Any text in the inside list marks the glass as occupied for the map overlay and for
        // GreatDiscovery.
        bool within = z.GetString(InsideKey).Length > 0;
        // The map mark, on every peer.
        Pins.Note(BossOnly ? Pins.Kind.BossMirror : Pins.Kind.Mirror, mark, transform.position,
            K("mirror.discover"), Great ? GreatText.Name : L.Id("enc.mirror.name", "Looking-Glass"), cleared, state == Broken,
            cleared ? Pins.Overlay.Check : within ? Pins.Overlay.Combat : Pins.Overlay.None,
            false);

        // A broken glass shatters and stops here, so clock, trial and discovery never run on it
        // again.
        if (state == Broken)
        {
            // The owner lays down what was on the anvil.
            if (nview.IsOwner())
            {
                // The owner drops anything still laid on the anvil before removal.
                Unlaid();
            }
            TellFailed();
            // A broken mirror shatters on every peer that holds it.
            if (body != null)
            {
                MirrorFloat glass = body.GetComponent<MirrorFloat>();
                if (glass != null)
                {
                    glass.Shatter();
                }
            }
            // Stamped once, on this peer's first broken tick.
            if (brokenAt < 0f)
            {
                brokenAt = Time.time;
            }
            // Removal by the owner, after three seconds.
            if (nview.IsOwner() && Time.time - brokenAt > 3f && ZNetScene.instance != null)
            {
                // The owner removes the record three seconds after breaking, once the shatter has
                // played.
                ZNetScene.instance.Destroy(gameObject);
            }
            return;
        }
        // The map clock shows on every peer of a standing glass.
        ShowClock(z, mark);
        // On every peer: the owner may decide the variant, and every peer builds the Great
        // trappings.
        GreatDiscovery(within, cleared);
        MirrorRules.Veil(this, transform.position, within);
        // Peers that do not own the record stop here.
        if (!nview.IsOwner())
        {
            return;
        }
        // Ids of players who have left the world are dropped, and the record is rewritten only
        // when the count changed.
        HashSet<long> who = Who();
        int count = who.Count;
        // Drop the ids of players no longer in this world.
        if (who.Count > 0 && ZNet.instance != null)
        {
            var here = new HashSet<long> { ZDOMan.GetSessionID() };
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                here.Add(info.m_characterID.UserID);
            }
            who.RemoveWhere(id => !here.Contains(id));
            if (who.Count != count)
            {
                z.Set(InsideKey, string.Join(",", who));
            }
        }
        // The trial runs with the pruned list, so players who left no longer count as fighters.
        if (Great && Running && !Cleared)
        {
            TickForge(who);
        }
        // emptyFor counts consecutive ticks of a running, uncleared event with nobody inside, and
        // resets otherwise.
        bool running = z.GetBool(RunKey) && !z.GetBool(ClearedKey);
        emptyFor = running && who.Count == 0 ? emptyFor + 1 : 0;
        // A beaten glass breaks once everybody has left; only a plain one leaves a totem, and
        // since it is now broken that happens once.
        if (z.GetBool(ClearedKey) && who.Count == 0)
        {
            z.Set("pt.enc.state", Broken);
            // A plain mirror beaten leaves its totem.
            if (!Great)
            {
                LeaveTotem();
            }
        }
        else if (emptyFor >= 3)
        {
            // Three empty ticks in a row break a running event with whatever it held.
            z.Set("pt.enc.state", Broken);
            Plugin.Log?.LogInfo("[Mirror] a totem's event is left with nobody inside: " +
                                "the mirror breaks with what it held");
        }
        // The clock is held while anybody is inside and runs otherwise.
        TickClock(z, who.Count > 0);
    }

    /// <summary>
    ///     The world roll for one zone, seeded by the world seed and the
    ///     zone: a chance, then a flat spot on land that is neither ocean nor
    ///     void, then a facing.
    /// </summary>
    public static bool Roll(Vector2s zoneID, out Vector3 at, out float yaw)
    {
        // Deterministic for a world seed and zone, so placement, Count and Fill all agree on which
        // zones are due.
        at = Vector3.zero;
        yaw = 0f;
        WorldGenerator? wg = WorldGenerator.instance;
        if (wg == null)
        {
            return false;
        }
        // Multiplication binds before XOR, so each zone coordinate is scaled before mixing; the
        // same zone always gives the same sequence.
        var rng =
            new System.Random(wg.GetSeed() ^ zoneID.x * 73471 ^ zoneID.y * 51803 ^ 202538);
        // The per-zone chance; the ground search and the facing draw from the same sequence
        // afterwards.
        if (rng.NextDouble() >= K("mirror.per-zone"))
        {
            return false;
        }
        Vector3? spot = Encounter.Ground(ZoneSystem.GetZonePos(zoneID), 30f, 4f, 48, rng, Breath);
        if (spot == null)
        {
            return false; // nothing flat in the zone
        }
        Heightmap.Biome biome = wg.GetBiome(spot.Value);
        // Ocean and unknown biomes never hold a glass.
        if (biome == Heightmap.Biome.Ocean || biome == Heightmap.Biome.None)
        {
            return false;
        }
        at = spot.Value;
        // The facing is drawn last from the same generator, so it is also fixed per zone.
        yaw = (float)rng.NextDouble() * 360f;
        return true;
    }

    /// <summary>
    ///     Whether any record already sits in this zone.
    /// </summary>
    public static bool Holds(Vector2s zoneID)
    {
        // Checks loaded and known records in the zone's sector, matching on the prefab hash and
        // the exact zone of each record's position.
        ZDOMan? session = ZDOMan.instance;
        if (session == null)
        {
            return false;
        }
        int prefab = PrefabId.GetStableHashCode();
        sector.Clear();
        session.FindSectorObjects(zoneID, new SimulationDistance(0, 0, false), sector);
        foreach (ZDO z in sector)
        {
            if (z != null && z.GetPrefab() == prefab && ZoneSystem.GetZone(z.GetPosition()) == zoneID)
            {
                return true;
            }
        }
        return false;
    }
    #region Fill of old worlds

    /// <summary>
    /// A reused buffer for Holds; it is cleared before each search.
    /// </summary>
    private static readonly System.Collections.Generic.List<ZDO> sector =
        new System.Collections.Generic.List<ZDO>();

    /// <summary>
    ///     The accounting of every mirror record in the world.
    /// </summary>
    public sealed class Census
    {
        /// <summary>
        /// Standing excludes Broken, and Beaten counts cleared glasses that still stand. Due is the
        /// number of zones the roll picks, Missing those of them without a record.
        /// </summary>
        public int Records, Standing, Broken, Beaten, Zones, Due, Missing;
        public MirrorEncounter? Near;            // the placed glass nearest the player, if any
        public ZDO? NearRecord;                  // or its record, unplaced
        public float NearDistance;
        public System.Collections.Generic.List<ZDO> List = new System.Collections.Generic.List<ZDO>();
    }

    /// <summary>
    ///     The whole accounting: records by standing, the zone count, and
    ///     which zones are missing theirs.
    /// </summary>
    public static Census Count(Vector3 from)
    {
        // Returns an empty census without a ZDO manager or zone system.
        var c = new Census();
        ZDOMan? session = ZDOMan.instance;
        ZoneSystem? world = ZoneSystem.instance;
        if (session == null || world == null)
        {
            return c;
        }
        {
            // The iterative call appends a slice per call and returns true once it has covered
            // every record.
            int cursor = 0;
            do
            {
            }
            while (!session.GetAllZDOsWithPrefabIterative(PrefabId, c.List, ref cursor));

            // The iteration can repeat a record: keep each glass once.
            {
                // HashSet.Add returns false for a repeat, so only the first copy of each uid is
                // kept, along with dropping null or invalid records.
                var seen = new System.Collections.Generic.HashSet<ZDOID>();
                c.List.RemoveAll(z => z == null || !z.IsValid() || !seen.Add(z.m_uid));
            }
        }

        var zones = new System.Collections.Generic.HashSet<Vector2s>();
        c.NearDistance = float.MaxValue;
        foreach (ZDO z in c.List)
        {
            c.Records++;
            // A missing state counts as Standing.
            int state = z.GetInt("pt.enc.state", Standing);
            bool done = z.GetBool(ClearedKey);
            if (state == Broken)
            {
                c.Broken++;
            }
            else
            {
                c.Standing++;
                if (done)
                {
                    c.Beaten++;
                }
            }
            zones.Add(ZoneSystem.GetZone(z.GetPosition()));
            float d = Utils.DistanceXZ(from, z.GetPosition());
            // The nearest standing record by ground-plane distance; it stays at float.MaxValue
            // when none exists.
            if (state != Broken && d < c.NearDistance)
            {
                c.NearDistance = d;
                c.NearRecord = z;
            }
        }

        // The generated zones the world roll picks, and those of them that
        // hold no record.
        foreach (Vector2s zone in world.m_generatedZones)
        {
            // Re-rolls every generated zone; the seeded Roll gives the same answer placement got.
            c.Zones++;
            if (Roll(zone, out _, out _))
            {
                c.Due++;
                if (!zones.Contains(zone))
                {
                    c.Missing++;
                }
            }
        }

        // The loaded glass, if any, whose record is the nearest one.
        foreach (MirrorEncounter m in All)
        {
            if (m != null && c.NearRecord != null && m.nview != null && m.nview.IsValid() &&
                m.nview.GetZDO() == c.NearRecord)
            {
                c.Near = m;
            }
        }
        return c;
    }

    /// <summary>
    ///     Host only: seeds a record into every generated zone the world roll
    ///     picks that holds none yet.
    /// </summary>
    public static int Fill()
    {
        // Host only, and it needs the template for the object type.
        ZDOMan? session = ZDOMan.instance;
        ZoneSystem? world = ZoneSystem.instance;
        if (session == null || world == null || prefab == null || ZNet.instance == null ||
            !ZNet.instance.IsServer())
        {
            return 0;
        }

        // One pass: the zones already holding a record, by holder location.
        List<ZDO> all = new List<ZDO>();
        int cursor = 0;
        do
        {
        }
        while (!session.GetAllZDOsWithPrefabIterative(PrefabId, all, ref cursor));
        var occupied = new HashSet<Vector2s>();
        // A zone counts as occupied by any valid record in it, broken or not.
        foreach (ZDO z in all)
        {
            if (z != null && z.IsValid())
            {
                occupied.Add(ZoneSystem.GetZone(z.GetPosition()));
            }
        }

        int prefabHash = PrefabId.GetStableHashCode();
        int filled = 0;
        // The object type is copied from the template, so filled records match placed ones.
        ZDO.ObjectType type = prefab.GetComponent<ZNetView>().m_type;
        // The zone list is copied before the loop.
        foreach (Vector2s zone in new List<Vector2s>(world.m_generatedZones))
        {
            if (occupied.Contains(zone) || !Roll(zone, out Vector3 at, out float yaw))
            {
                continue;
            }
            // Only the record is created; the glass is built when a peer loads the zone and Start
            // runs.
            ZDO? z = session.CreateNewZDO(at, prefabHash);
            if (z == null)
            {
                continue;
            }
            z.Persistent = true;
            z.Type = type;
            z.Distant = false;
            z.SetPrefab(prefabHash);
            z.SetRotation(Quaternion.Euler(0f, yaw, 0f));
            z.Set("pt.enc.lvl", LevelFor(at));
            occupied.Add(zone); // one record per zone, even against itself
            filled++;
        }
        if (filled > 0)
        {
            Plugin.Log?.LogInfo($"[Mirror] filled {filled} mirror record(s) into zones made before the mirrors");
        }
        return filled;
    }

    /// <summary>
    ///     Marks the nearest standing mirror's record on the map and pings it.
    /// </summary>
    public static ZDO? MarkNearest(Player p, out float distance)
    {
        // Uses the same census as Count, so the nearest record may be unloaded.
        Census census = Count(p.transform.position);
        distance = census.NearDistance;
        if (census.NearRecord == null)
        {
            return null;
        }
        Vector3 at = census.NearRecord.GetPosition();
        // An unlimited discovery distance, so the mark shows regardless of range.
        Pins.Note(census.NearRecord.GetBool(BossOnlyKey) ? Pins.Kind.BossMirror : Pins.Kind.Mirror,
            MarkOf(census.NearRecord.m_uid), at, float.MaxValue, L.Id("enc.mirror.name", "Looking-Glass"),
            census.NearRecord.GetBool(ClearedKey), false,
            census.NearRecord.GetBool(ClearedKey) ? Pins.Overlay.Check : Pins.Overlay.None, false);
        if (Chat.instance != null)
        {
            Chat.instance.SendPing(at);
        }
        return census.NearRecord;
    }

    /// <summary>
    /// Instantiating the template creates a new record through its ZNetView; null while there is no
    /// template.
    /// </summary>
    public static MirrorEncounter? SpawnAt(Vector3 at, float yaw)
    {
        if (prefab == null)
        {
            return null;
        }
        return Instantiate(prefab, at, Quaternion.Euler(0f, yaw, 0f)).GetComponent<MirrorEncounter>();
    }

    /// <summary>
    ///     A mirror made as a boss's price, with its level and stars set.
    /// </summary>
    public static MirrorEncounter? SpawnBossMirror(Vector3 at, float yaw, int level, int stars)
    {
        // The level, the boss flag and the stars are written right after instantiation.
        MirrorEncounter? mirror = SpawnAt(at, yaw);
        if (mirror == null)
        {
            return null;
        }
        ZNetView view = mirror.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            ZDO z = view.GetZDO();
            // The level is at least 1 and the stars at least 0.
            z.Set("pt.enc.lvl", Mathf.Max(1, level));
            z.Set(BossOnlyKey, true);
            z.Set(StarsKey, Mathf.Max(0, stars));
        }
        return mirror;
    }

    /// <summary>
    /// Only loaded, unbroken boss-price glasses within the ground-plane distance count.
    /// </summary>
    public static bool BossMirrorNear(Vector3 at, float within)
    {
        foreach (MirrorEncounter m in all)
        {
            if (m != null && m.BossOnly && m.nview != null && m.nview.IsValid() &&
                m.nview.GetZDO().GetInt("pt.enc.state") != Broken &&
                Utils.DistanceXZ(m.transform.position, at) < within)
            {
                return true;
            }
        }
        return false;
    }

    private const string FilledKey = "pov_mirrors_filled 1"; // world key; saved with the world

    /// <summary>
    /// Reset on each ZoneSystem start, so every world load gets its own attempt.
    /// </summary>
    private static bool filledTried;

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.Start))]
    private static class WorldStart
    {
        private static void Postfix()
        {
            filledTried = false;
        }
    }

    /// <summary>
    ///     Host's first stretches after load, retrying until the world keys
    ///     and the world are in - then once: the fill.
    /// </summary>
    [HarmonyPatch(typeof(Game), nameof(Game.Update))]
    private static class FillOnce
    {
        /// <summary>
        /// Waits each frame until this peer is the server, the world keys have synced and the world
        /// systems exist.
        /// </summary>
        private static void Postfix()
        {
            if (filledTried || ZNet.instance == null || !ZNet.instance.IsServer() ||
                !WorldKeys.Synced || ZoneSystem.instance == null || WorldGenerator.instance == null)
            {
                return;
            }
            // MayStart may defer the fill; filledTried stays false so it is asked again.
            if (!Encounter.MayStart("Looking-Glasses filled into old land"))
            {
                return;
            }
            // Set before the attempt, so a failing fill is not retried within the same load.
            filledTried = true;
            try
            {
                if (!WorldKeys.Has("pov_mirrors_filled"))
                {
                    Fill();
                    WorldKeys.Set(FilledKey);
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning($"[Mirror] fill: {e.Message}");
            }
        }
    }
    #endregion

    /// <summary>
    /// A one-line debug summary of the record.
    /// </summary>
    public string Report => nview != null && nview.IsValid()
        ? $"state {nview.GetZDO().GetInt("pt.enc.state")}, beaten {Cleared}, inside [{nview.GetZDO().GetString(InsideKey)}]"
        : "no record";

    #region Init, RPCs

    /// <summary>
    /// Runs on the owner when a beaten plain glass breaks. Any exception is caught and logged, so
    /// the break itself still goes through.
    /// </summary>
    private void LeaveTotem()
    {
        try
        {
            ZoneSystem? world = ZoneSystem.instance;
            // Read before any drop; the key is only set after the drops.
            bool first = world != null && !world.GetGlobalKey(FirstKey);
            Vector3 at = transform.position + transform.forward * 2.2f;
            if (world != null && world.GetGroundHeight(at, out float ground))
            {
                at = new Vector3(at.x, ground + 0.6f, at.z);
            }
            // Seeded on the record and the clock.
            string eventId = "mirror-close:" + nview!.GetZDO().m_uid.GetHashCode().ToString() + ":" +
                             (ZNet.instance != null ? ZNet.instance.GetTimeSeconds().ToString("0") : "0");
            // Seeded by the uid's hash and the whole seconds of world time, so the roll differs
            // from one clearing moment to the next, unlike Complete's.
            var rng = new System.Random(LootDrops.SeedOf(eventId));
            // The context uses the glass's level and the biome at the drop spot.
            var context = new LootDrops.Context
            {
                Source = "mirror",
                EventId = eventId,
                Pos = at,
                Level = Level,
                Gate = Player.m_localPlayer,
                Biome = Heightmap.FindBiome(at).ToString(),
            };
            // `first` is read before the world key marks the first clear.
            var awarded = new List<ItemDrop.ItemData>();
            if (first)
            {
                // The world's first clear awards a totem directly, when the
                // ObjectDB carries the item.
                GameObject? totemPrefab = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab("PT_MirrorTotem")
                    : null;
                ItemDrop? totemDrop = totemPrefab != null ? totemPrefab.GetComponent<ItemDrop>() : null;
                if (totemDrop != null)
                {
                    // A clone of the item's template data, with its drop prefab set and a stack of
                    // one.
                    ItemDrop.ItemData first1 = totemDrop.m_itemData.Clone();
                    first1.m_dropPrefab = totemPrefab;
                    first1.m_stack = 1;
                    awarded.Add(first1);
                }
            }
            else
            {
                // Otherwise the catalogue decides, and it may award nothing.
                awarded.AddRange(LootDrops.Materialize(context, LootDrops.EventRewards("mirror-clear", context, rng), rng));
            }
            int slot = 0;
            foreach (ItemDrop.ItemData item in awarded)
            {
                if (MirrorTotem.Is(item))
                {
                    // Any totem among the awards is set to the glass's level.
                    MirrorTotem.Set(item, Level, null);
                }
                // Each award is 0.4 m from the spot, 67 degrees around from the last.
                ItemDrop.DropItem(item, item.m_stack,
                    at + Quaternion.Euler(0f, slot++ * 67f, 0f) * Vector3.forward * 0.4f,
                    Quaternion.identity);
            }
            if (first && world != null)
            {
                // The first-clear key is written only after the drops.
                world.SetGlobalKey(FirstKey);
            }
            if (awarded.Count > 0)
            {
                // Counts every awarded item, whether or not it is a totem.
                TotemsLeft += awarded.Count;
                GameObject? puff = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_spawn_large") : null;
                if (puff != null)
                {
                    Instantiate(puff, at, Quaternion.identity);
                }
            }
            Plugin.Log?.LogInfo($"[Mirror] the mirror breaks beaten at level {Level}: " +
                                (first
                                    ? "the first closed in this world - a totem is left"
                                    : awarded.Count > 0
                                        ? "a totem is left (the catalogue's roll)"
                                        : "no totem this time (the catalogue's roll)"));
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning($"[Mirror] the totem at the mirror's breaking: {e.Message}");
        }
    }
    #endregion

    #region Prefab setup

    /// <summary>
    /// The plain mirror's tunables, read through K.
    /// </summary>
    internal static readonly Tunables.Knob[] Knobs =
    {
        new("mirror.per-zone", Stat.ItemQuantityPct,
            "Chance that a zone is tried for a Looking-Glass (it stands only where a flat clear spot is found - about one try in eight)", 0.015f, false),

        new("mirror.level-above", Stat.ItemQuantityPct,
            "Looking-Glass: levels above the land it stands in (the mirror and everything on its far side)",
            5f, false),
        new("mirror.discover", Stat.ItemQuantityPct,
            "Looking-Glass: discovery distance of the map mark", 60f, false, "m"),

        new("mirror.timer", Stat.ItemQuantityPct,
            "Looking-Glass: seconds it stands after it appears before it closes (the clock stands still while anybody is inside)", 900f, false, "s"),
    };

    internal static int NativeLevel(Character c)
    {
        // A native level stored on the creature wins. Otherwise the level of the land from its
        // defence stage is used, and finally the level for its prefab name.
        int key = CreatureLevels.NativeOf(c);
        if (key > 0)
        {
            return key;
        }
        int biome = BiomeLevels.Of(CreatureLevels.LandOf(EnemyDifficulty.DefenceStage(c)));
        return biome > 0 ? biome : Encounter.NativeLevel(Utils.GetPrefabName(c.gameObject));
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    private static class RegisterPrefab
    {
        /// <summary>
        /// Runs on every ZNetScene.Awake. The template is built once and reused on later awakes.
        /// </summary>
        private static void Postfix()
        {
            try
            {
                if (prefab == null)
                {
                    // Template shelf: keeps the prefab inactive, and keeps ZNetView's
                    // no-parent/no-pose guards quiet about what is only a template.
                    if (shelf == null)
                    {
                        // The shelf is inactive and kept across scene loads, so the template under
                        // it never runs Start.
                        GameObject s = new GameObject("PoV_Mirror_Template");
                        s.SetActive(false);
                        DontDestroyOnLoad(s);
                        shelf = s.transform;
                    }
                    var go = new GameObject(PrefabId);
                    go.transform.SetParent(shelf, false);
                    ZNetView view = go.AddComponent<ZNetView>();
                    // The records persist with the world.
                    view.m_persistent = true;
                    view.m_type = ZDO.ObjectType.Default;
                    go.AddComponent<MirrorEncounter>();
                    prefab = go;
                }
                // The prefab is registered with the scene on every awake; the map binding treats
                // broken records as gone.
                Content.Prefab(prefab);
                Pins.Bind(Pins.Kind.Mirror, MarkPrefix,
                    z => z.GetInt("pt.enc.state", Standing) == Broken);
                // Keep the whole set of this prefab's records indexed.
                ZdoRegistry.Track(PrefabId);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning($"[Mirror] prefab: {e.Message}");
            }
        }
    }
    #endregion

    #region Placement

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PlaceZoneCtrl))]
    private static class Place
    {
        /// <summary>
        /// Runs after the game places a zone's content.
        /// </summary>
        private static void Postfix(Vector2s zoneID, Vector3 zoneCenterPos, ZoneSystem.SpawnMode mode,
            System.Collections.Generic.List<GameObject>? spawnedObjects)
        {
            // Only full and ghost placement passes may add a glass.
            if (mode != ZoneSystem.SpawnMode.Full && mode != ZoneSystem.SpawnMode.Ghost)
            {
                return;
            }
            if (prefab == null || !Encounter.MayStart("Looking-Glass in a new zone"))
            {
                return;
            }
            try
            {
                // The same seeded roll as Count and Fill, so placement and the census agree.
                if (!Roll(zoneID, out Vector3 at, out float yaw))
                {
                    return;
                }
                // A record already in the zone keeps its place - one record
                // per zone.
                if (Holds(zoneID))
                {
                    return;
                }
                // On a Ghost pass the object is made under ghost init.
                if (mode == ZoneSystem.SpawnMode.Ghost)
                {
                    // A ghost pass builds the object under ghost init, and it is handed back
                    // through spawnedObjects.
                    ZNetView.StartGhostInit();
                }

                GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, yaw, 0f));
                if (mode == ZoneSystem.SpawnMode.Ghost)
                {
                    spawnedObjects?.Add(go);
                    ZNetView.FinishGhostInit();
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning($"[Mirror] placement: {e.Message}");
            }
        }
    }
    #endregion
}
