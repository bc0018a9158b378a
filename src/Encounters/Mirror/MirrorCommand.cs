/*
 * Serves the pt_mirror console command. Run reads the first argument and does one of four things:
 * answers it directly, tunes static look settings through Set, spawns a mirror, haze or the boss,
 * or starts a director component (DevEvent, DevFeed, DevEnter, DevShow). A director's Start
 * coroutine moves the player through a scripted run, logging results and capturing frames. Several
 * routes first write MirrorGlass.DumpDir, which the directors later read as their frames folder,
 * so that write must come before the director is added. Clean sweeps the ground before most spawns
 * and refuses to run outside the self-test world. A Harmony postfix on Terminal.InitTerminal
 * registers the command and strips the command word before calling Run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters.Mirror
{
    // ===================================================================
    // pt_mirror - the Looking-Glass mirror's developer command: a local
    // mirror in front of you, the knobs of its look, and scripted
    // demonstrations that write their frames to a directory.
    //   pt_mirror            - a Looking-Glass 6 m in front of you
    //   pt_mirror clear      - remove the copies again
    //   pt_mirror set <name> <value> - change one of the look's knobs:
    //     scale 0.75 | distance 55 | far 45 | detail 0.45 | every 2 |
    //     fog 3.5 | fogfloor 0.05 | farmist 1 | grey 0.85 | shadows 0 |
    //     oblique 1 | path 0 | dwellers 30 | desat 0.78 | ripple 0.007 | split 0.004 |
    //     mist 0.55 | sheen 0.45 | rim 0.9 | flip 0
    // ===================================================================
    public static class MirrorCommand
    {
        /// <summary>
        /// Holds the mirrors made by the plain placement path at the end of Run, so that «clear»
        /// can remove them. These are plain GameObjects from MirrorBuild.Create and are removed
        /// with Object.Destroy, not through ZNetScene. An entry can already be destroyed by the
        /// time «clear» runs; that entry is skipped and not counted.
        /// </summary>
        static readonly List<GameObject> placed = new List<GameObject>();

        /// <summary>
        /// The checks run in a fixed order, and the first match returns. The prefix routes «room:»
        /// and «dump:» overwrite a[0] with "clean", which changes the caller's array in place, so
        /// that they fall through to the sweep and the plain placement at the end. An empty
        /// argument list, or any word no branch knows, also ends in that placement. Every path
        /// returns a message, which the console prints.
        /// </summary>
        internal static string Run(Player p, string[] a)
        {
            // Every route reads the player's position or inventory, so nothing can run without
            // one.
            if (p == null) return "no character";

            // «pt_mirror show» and its kin are answered by the showcase first.
            string showError = MirrorShowcase.Run(p, a);
            // A null from the showcase means it did not take these arguments and this method goes
            // on. Any other string, even an empty one, ends the command here.
            if (showError != null) return showError;

            // Out: every placed mirror of this client.
            if (a.Length > 0 && a[0] == "clear")
            {
                // Only mirrors that still exist are counted. For example, three placed and one
                // already destroyed gives «mirrors removed: 2».
                int n = 0;
                foreach (GameObject g in placed)
                    if (g != null) { UnityEngine.Object.Destroy(g); n++; }
                // The list is emptied whether or not its entries still existed, so later clears
                // start from nothing.
                placed.Clear();
                return "mirrors removed: " + n;
            }

            // Set needs at least a knob name and a value. With fewer arguments it answers with the
            // list of knobs.
            if (a.Length > 0 && a[0] == "set") return Set(a);

            // The glass's price, spoken in the chat (MirrorGlass.Cost).
            if (a.Length > 0 && a[0] == "cost") return MirrorGlass.Cost;

            // The far side's light report (MirrorRoom.Report).
            if (a.Length > 0 && a[0] == "bright")
            {
                // The report is written to the log as well as returned, so it survives after the
                // console scrolls.
                string rep = MirrorRoom.Report();
                Plugin.Log?.LogInfo("[Mirror] bright: " + rep);
                return rep;
            }

            // The mirror's sounds (MirrorSound).
            if (a.Length > 0 && a[0] == "sounds") return MirrorSound.Report();

            // «pt_mirror totemfeed:<dir>» is «totem feed» with its frames in
            // a directory of its own.
            if (a.Length > 0 && a[0].StartsWith("totemfeed:"))
            {
                // The folder is the text after the colon, taken as written and possibly empty. The
                // arguments are then replaced so that the totem branch just below runs in its
                // «feed» form and starts DevFeed. Without that replacement a[0] would still hold
                // the «totemfeed:» text and would never match "totem".
                MirrorGlass.DumpDir = a[0].Substring("totemfeed:".Length);
                a = new string[] { "totem", "feed" };
            }

            if (a.Length > 0 && a[0] == "totem")
            {
                // The sweep's result is ignored here. Outside the self-test world Clean refuses
                // and the totem setup goes on without a sweep.
                Clean(p.transform.position, 60f);
                // The loop runs over a copy, so it is not disturbed if All changes while stands
                // are destroyed. Ownership is claimed first so that this client may destroy each
                // networked stand.
                foreach (MirrorTotemStand s in new List<MirrorTotemStand>(MirrorTotemStand.All))
                    if (s != null && ZNetScene.instance != null)
                    {
                        s.GetComponent<ZNetView>().ClaimOwnership();
                        ZNetScene.instance.Destroy(s.gameObject);
                    }
                // Only the third argument sets the level, and it must parse as an integer.
                // «pt_mirror totem feed 40» uses 40. «pt_mirror totem feed» or «pt_mirror totem x»
                // uses the level LevelFor gives for the player's position.
                int at = a.Length > 2 && int.TryParse(a[2], out int chosen)
                    ? chosen : MirrorEncounter.LevelFor(p.transform.position);

                // With no roster and false, New gives the empty totem item. The same call with a
                // written roster and true makes the shard further down.
                ItemDrop.ItemData totem = MirrorTotem.New(at, null, false);
                if (totem == null) return "no totem item";
                p.GetInventory().AddItem(totem);

                // The tooltip is read before Plant, so the report shows the item as it was first
                // added. Plant gets the inventory the totem was just put into.
                string tooltip = MirrorTotem.Remembered(totem);
                string used = MirrorTotem.Plant(p, p.GetInventory(), totem);

                List<MirrorTotem.One> list = new List<MirrorTotem.One>();
                // Builds a roster of fourteen creatures plus Eikthyr. Indices 0, 3, 6, 9 and 12
                // are Necks, the other nine are Boars, and indices 0, 5 and 10 carry one star. So
                // entry 0 is a one-star Neck, and all fifteen share the chosen level.
                for (int i = 0; i < 14; i++)
                    list.Add(new MirrorTotem.One { Prefab = i % 3 == 0 ? "Neck" : "Boar",
                        Level = at, Stars = i % 5 == 0 ? 1 : 0 });
                list.Add(new MirrorTotem.One { Prefab = "Eikthyr", Level = at, Stars = 0 });
                // If New returns null, the shard is left out without notice, and the report below
                // still goes out.
                ItemDrop.ItemData shard = MirrorTotem.New(at, MirrorTotem.Write(list), true);
                if (shard != null) p.GetInventory().AddItem(shard);

                // Newlines in the tooltip become " | ", so the whole report reads as one logged
                // line per part.
                string report = "tooltip: " + tooltip.Replace("\n", " | ") + "\nused: " + used
                    + "\nstands: " + MirrorTotemStand.All.Count + "\nsounds: " + MirrorSound.Report();
                Plugin.Log?.LogInfo("[Mirror] totem:\n" + report);

                // The feed director only looks for a stand after its first wait, which gives the
                // stand planted above time to appear.
                if (a.Length > 1 && a[1] == "feed")
                    new GameObject("PoV_MirrorDevFeed").AddComponent<DevFeed>();

                return report;
            }

            // «pt_mirror event:<dir>» / «eventdie:<dir>» - the whole event
            // from a finished shard, every frame in the given directory;
            // «eventdie» lets the player fall on the far side.
            if (a.Length > 0 && (a[0].StartsWith("event:") || a[0].StartsWith("eventdie:")))
            {
                // The two prefixes are told apart explicitly, because "eventdie:" does not begin
                // with "event:". For example, «eventdie:shots» gives die = true and a frames
                // folder of "shots".
                bool die = a[0].StartsWith("eventdie:");
                MirrorGlass.DumpDir = a[0].Substring(die ? "eventdie:".Length : "event:".Length);
                // The sweep result is ignored. Outside the self-test world nothing is removed and
                // the event still runs.
                Clean(p.transform.position, 60f);

                // Uses the same roster as the totem branch: five Necks, nine Boars, three one-star
                // entries and Eikthyr, all at the level of the player's place.
                int lvl = MirrorEncounter.LevelFor(p.transform.position);
                List<MirrorTotem.One> list = new List<MirrorTotem.One>();
                for (int i = 0; i < 14; i++)
                    list.Add(new MirrorTotem.One { Prefab = i % 3 == 0 ? "Neck" : "Boar",
                        Level = lvl, Stars = i % 5 == 0 ? 1 : 0 });
                list.Add(new MirrorTotem.One { Prefab = "Eikthyr", Level = lvl, Stars = 0 });
                ItemDrop.ItemData shard = MirrorTotem.New(lvl, MirrorTotem.Write(list), true);
                // Without a shard there is nothing to roll or plant, so the director is never
                // started.
                if (shard == null) return "no shard item";

                // The fresh shard's verdict first: which runes may target it.
                string[] ids = { "PT_RuneOfSpark", "PT_RuneOfWeaving", "PT_RuneOfJarl",
                    "PT_RuneOfAscent", "PT_GreatRuneOfFate", "PT_RuneOfCorruption" };
                // Each rune id is paired with CanTarget's verdict, and all pairs are logged as
                // "id=verdict". This is only a diagnostic of the fresh shard, taken before its
                // rarity is changed.
                List<string> can = new List<string>();
                foreach (string id in ids)
                    can.Add(id + "=" + PassiveTree.Loot.RuneActions.CanTarget(id, shard));
                Plugin.Log?.LogInfo("[Mirror] event: fresh shard - rarity " + Rarity.Of(shard)
                    + ", tags [" + PassiveTree.Loot.ItemTags.Of(shard) + "], sockets "
                    + PassiveTree.Loot.ItemSockets.CanHave(shard) + ", runes " + string.Join(" ", can));

                // Made Rare and rolled up to six affixes on this client.
                var gear = new System.Random(7);
                // The rarity is set to Rare before any affix is rolled, so AddAffix sees a Rare
                // item.
                Rarity.Set(shard, ItemRarity.Rare);
                // The fixed seed makes the six attempts draw the same random sequence on every
                // run. The results can still differ if the item or the affix pools differ.
                int rolled = 0;
                string why = null;
                // Six attempts are made, and rolled counts only the successful ones. why is
                // overwritten on every call, so the log shows the reason from the last attempt
                // only.
                for (int i = 0; i < 6; i++)
                    if (PassiveTree.Loot.LootRoller.AddAffix(shard, null, null, 0f, gear, out why)) rolled++;
                // GearEnvelope.Of may give null. In that case no affix names are listed and the
                // item level is logged as -1.
                var env = PassiveTree.Loot.GearEnvelope.Of(shard);
                var names = new List<string>();
                if (env != null)
                    foreach (var x in env.Affixes)
                    {
                        // Each affix is written as its definition's id (or the raw Def when there
                        // is no definition), its tier, and its first mod's rolled value to two
                        // decimals. An affix with no mods shows "-".
                        var def = x.Definition;
                        names.Add((def != null ? def.Id : x.Def) + " " + x.Tier + " "
                            + (x.Mods.Count > 0 ? x.Mods[0].Rolled.ToString("0.##") : "-"));
                    }
                // The log line ends with how MirrorShard reads the shard's raw data, so the rolled
                // item and its shard reading can be compared side by side.
                Plugin.Log?.LogInfo("[Mirror] event: shard rolled " + rolled + " of 6 (" + why + "), item level "
                    + (env != null ? env.ItemLevel : -1) + ", rarity " + Rarity.Of(shard) + ": "
                    + string.Join("; ", names) + "; reads: " + MirrorShard.Read(MirrorShard.Raw(shard)));

                // The shard must be in the inventory before Plant is called, because Plant is
                // given that inventory together with the item.
                p.GetInventory().AddItem(shard);
                string tooltip = MirrorTotem.Remembered(shard);
                string used = MirrorTotem.Plant(p, p.GetInventory(), shard);
                Plugin.Log?.LogInfo("[Mirror] event: shard " + tooltip.Replace("\n", " | ") + "; set: " + used);

                // Die is set right after AddComponent. Unity calls Start on a later frame, so the
                // coroutine already sees the flag when it begins.
                new GameObject("PoV_MirrorDevEvent").AddComponent<DevEvent>().Die = die;
                return "a shard is set and its event runs: see the log";
            }

            // The Reflections' item halves (jewels) as a test kit, each one
            // rolled with its line; both halves carry the same line.
            if (a.Length > 0 && a[0] == "halves")
            {
                // Without the item database no prefab can be looked up, so nothing is made.
                ObjectDB odb = ObjectDB.instance;
                if (odb == null) return "no item database";
                var report = new StringBuilder();
                string sharedCode = null;
                // Both halves are made in this fixed order. The first is the light half, and its
                // roll becomes the shared one.
                foreach (string id in new[] { "PT_Jewel_ReflectionLight", "PT_Jewel_ReflectionShadow" })
                {
                    GameObject prefabG = odb.GetItemPrefab(id);
                    ItemDrop src = prefabG != null ? prefabG.GetComponent<ItemDrop>() : null;
                    // A missing prefab ends the whole command. If the light half was already
                    // added, it stays in the bag.
                    if (src == null) return id + ": no such item";
                    // Each half is a clone of the prefab's item data, with its drop prefab
                    // restored and its stack set to one, so each works as a separate single item.
                    ItemDrop.ItemData half = src.m_itemData.Clone();
                    half.m_dropPrefab = prefabG;
                    half.m_stack = 1;
                    // The affixes are rolled before the shared code is copied. The first half's
                    // roll is then read from its «pt.loot» entry.
                    LootAffixes.EnsureRolled(half, false);
                    // the first half's roll stands, and the second's code is
                    // overwritten with it.
                    if (sharedCode == null)
                        half.m_customData.TryGetValue("pt.loot", out sharedCode);
                    else
                        half.m_customData["pt.loot"] = sharedCode;
                    // Each line shows the item id, the described affix and its Ref. If the first
                    // half had no «pt.loot» entry, sharedCode stays null and the second half keeps
                    // its own roll, so the two lists can differ.
                    foreach (var one in LootAffixes.Of(half))
                        report.Append(id).Append(": ")
                            .Append(LootAffixes.Describe(half, one, false))
                            .Append(" [").Append(one.Ref).Append("]\n");
                    // The halves go into the bag one at a time, inside the loop. A failure on the
                    // second half leaves the first one already in the bag.
                    p.GetInventory().AddItem(half);
                }
                // An empty report means neither half produced an affix line, and the reply says
                // so.
                string outText = report.Length > 0 ? report.ToString()
                    : "the halves rolled no line";
                Plugin.Log?.LogInfo("[Mirror] halves:\n" + outText);
                return outText;
            }

            // «pt_mirror haze» - one haze form in front, with the melt life;
            // «pt_mirror haze clear» takes them all away.
            if (a.Length > 0 && a[0] == "haze")
            {
                // «haze clear» destroys every haze this client can reach. Entries that are missing
                // or have an invalid network view are skipped and not counted.
                if (a.Length > 1 && a[1] == "clear")
                {
                    int gone = 0;
                    // ToArray takes a snapshot, so the loop is not disturbed if the All list
                    // changes while hazes are destroyed.
                    foreach (MirrorHaze.Haze h in MirrorHaze.All.ToArray())
                    {
                        ZNetView hz = h != null ? h.GetComponent<ZNetView>() : null;
                        // Ownership is claimed before each destroy so that ZNetScene removes the
                        // networked object for everyone.
                        if (hz == null || !hz.IsValid()) continue;
                        hz.ClaimOwnership();
                        ZNetScene.instance.Destroy(h.gameObject);
                        gone++;
                    }
                    return gone + " haze(s) taken away";
                }
                // The kind defaults to a cloud. Only the exact words «storm» and «fog» change it,
                // so «pt_mirror haze 5» makes a cloud and treats 5 as an unknown kind word.
                MirrorHaze.Kind kind = MirrorHaze.Kind.Cloud;
                if (a.Length > 1 && a[1] == "storm") kind = MirrorHaze.Kind.Storm;
                else if (a.Length > 1 && a[1] == "fog") kind = MirrorHaze.Kind.Fog;
                // Default radii: storm 17.5 m, cloud 3.5 m, fog 34 m.
                float radius = kind == MirrorHaze.Kind.Storm ? 17.5f : kind == MirrorHaze.Kind.Cloud ? 3.5f : 34f;
                float life = 90f;
                // The optional radius (third argument) and life (fourth) are parsed with the
                // invariant culture, so a decimal point always works. They are clamped to 1–60 m
                // and 5–900 s. For example, «haze storm 80 2» gives a 60 m storm that lasts 5 s.
                if (a.Length > 2 && float.TryParse(a[2], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float r)) radius = Mathf.Clamp(r, 1f, 60f);
                if (a.Length > 3 && float.TryParse(a[3], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float l)) life = Mathf.Clamp(l, 5f, 900f);
                // The facing is flattened to the ground so the haze is placed level with the
                // player. Looking almost straight up or down leaves a horizontal length under 0.1,
                // and then world forward is used instead.
                Vector3 fwd = p.transform.forward;
                fwd.y = 0f;
                fwd = fwd.sqrMagnitude < 0.01f ? Vector3.forward : fwd.normalized;
                // Fog is centred 2 m ahead, so the player stands inside it. Clouds and storms are
                // centred their radius plus 2.5 m ahead, so their edge starts 2.5 m away: a 3.5 m
                // cloud is centred 6 m out.
                Vector3 at = p.transform.position + fwd * (kind == MirrorHaze.Kind.Fog
                    ? 2f : radius + 2.5f);
                // When the ground height is found, the centre is set down onto it. Otherwise it
                // keeps the player's height.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(
                    at, out float gh)) at.y = gh;
                // A storm starts at 3 m and grows to the chosen radius over 16 s. Clouds and fog
                // take the shorter overload at their full radius from the start.
                MirrorHaze.Haze made = kind == MirrorHaze.Kind.Storm
                    ? MirrorHaze.Spawn(at, kind, 3f, life, radius, 16f, null)
                    : MirrorHaze.Spawn(at, kind, radius, life);
                // Spawn returns null when the haze's prefab is not registered, and the command
                // says so.
                if (made == null) return "the haze's prefab is not registered (see the log)";
                if (kind == MirrorHaze.Kind.Fog)
                    return string.Format("the hunt's fog ({0:0} m) is round you for {1:0} s: " +
                        "it veils the sight from the edges, holds nobody", radius, life);
                // The replies repeat the numbers used above. The cloud's reply also gives
                // MirrorHaze's death and recovery times, so they can be checked against what is
                // seen.
                return kind == MirrorHaze.Kind.Storm
                    ? string.Format("a storm 2.5 m in front grows from {0:0} to {1:0.#} m over " +
                        "{2:0} s, stands {3:0} s; step in and the smoke closes on the sight, " +
                        "step out and it clears; pt_mirror haze clear takes it away",
                        3f, radius, 16f, life)
                    : string.Format("a cloud of {0:0.#} m stands 2.5 m in front for {1:0} s; " +
                        "step in and the smoke closes on the sight ({2:0} s to death), step out " +
                        "and it clears ({3:0} s); pt_mirror haze clear takes it away",
                        radius, life, MirrorHaze.DeathSeconds, MirrorHaze.RecoverSeconds);
            }

            // «pt_mirror film» shoots the fold's film, «film stop» ends it.
            if (a.Length > 0 && a[0] == "film")
                return a.Length > 1 && a[1] == "stop" ? MirrorFilm.Stop() : MirrorFilm.Begin(p);

            // «pt_mirror look <n>» goes straight to one of the looks; without
            // a number it lists them.
            if (a.Length > 0 && a[0] == "look")
            {
                // A number goes straight to Apply, which gives the reply. Anything else, or no
                // second argument, lists the looks and the current one.
                if (a.Length > 1 && int.TryParse(a[1], out int idx))
                    return MirrorLooks.Apply(idx);
                return "pt_mirror look N: " + MirrorLooks.Names()
                    + "; now " + MirrorLooks.Current;
            }

            // «pt_mirror looks:<dir>» - a mirror 6 m in front, and the far
            // side shown in every look, the frames written to the directory.
            if (a.Length > 0 && a[0].StartsWith("looks:"))
            {
                // The sweep's refusal outside the self-test world is ignored, and the mirror is
                // still spawned.
                Clean(p.transform.position, 60f);
                Vector3 anglefwd = p.transform.forward;
                anglefwd.y = 0f; anglefwd.Normalize();
                Vector3 angleAt = p.transform.position + anglefwd * 6f;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(angleAt, out float ggh))
                    angleAt.y = ggh;
                // The yaw of LookRotation(-forward) turns the glass to face back toward the
                // player, who stands 6 m behind it.
                MirrorEncounter gm = MirrorEncounter.SpawnAt(angleAt,
                    Quaternion.LookRotation(-anglefwd).eulerAngles.y);
                if (gm == null) return "the mirror's prefab is not registered";
                // The frames folder is everything after the six characters of «looks:». The
                // DevLooks component is given it right away, before its work begins.
                new GameObject("PoV_MirrorDevLooks").AddComponent<MirrorLooks.DevLooks>()
                    .Shots = a[0].Substring(6);
                return "the far side in every look: frames to " + a[0].Substring(6);
            }

            // «pt_mirror probe» - the glass's diagnostic sequence
            // (MirrorGlass.Probe) over 90 drawn frames.
            if (a.Length > 0 && a[0] == "probe")
            {
                // Probe holds the number of drawn frames to measure. MirrorGlass counts it down on
                // its side. The «dump:» route sets a longer run of 260.
                MirrorGlass.Probe = 90;
                return "the glass is measured in 90 drawn frames: see the log";
            }

            // How many Looking-Glass mirrors the world holds, filling the
            // missing ones, or marking the nearest (World).
            if (a.Length > 0 && (a[0] == "count" || a[0] == "fill" || a[0] == "nearest"))
                return World(p, a[0]);

            // «pt_mirror boss» makes Your Reflection stand in front;
            // «pt_mirror boss <move>» forces a move on the nearest one.
            if (a.Length > 0 && a[0] == "boss") return Boss(p, a.Length > 1 ? a[1] : "");

            // «pt_mirror show» - a mirror 6 m in front, you step through, and
            // the Reflection performs its repertoire (DevShow).
            if (a.Length > 0 && a[0] == "show")
            {
                // The sweep's result is ignored here. The show goes on even where Clean refuses.
                Clean(p.transform.position, 60f);
                Vector3 fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
                // Like the other spawns, the mirror stands 6 m along the flattened facing and
                // drops to the ground when its height is known.
                Vector3 at = p.transform.position + fwd * 6f;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float shg))
                    at.y = shg;
                // spawned facing you, its glass's normal toward you.
                MirrorEncounter m = MirrorEncounter.SpawnAt(at,
                    Quaternion.LookRotation(-fwd).eulerAngles.y);
                if (m == null) return "the mirror's prefab is not registered";
                // DevShow waits before it looks for the nearest glass, which gives this spawned
                // mirror time to appear.
                DevShow show = new GameObject("PoV_MirrorDevShow").AddComponent<DevShow>();
                // optional frames directory - «pt_mirror show shots:DIR».
                if (a.Length > 1 && a[1].StartsWith("shots:"))
                    show.Shots = a[1].Substring("shots:".Length);
                return "the Reflection's showcase: the glass grows, you step through, " +
                    "and it shows every move, phase by phase";
            }

            // «pt_mirror great» - a Looking-Glass 9 m in front, turned into a
            // Great one; «pt_mirror great kit» gives the anvil's test items.
            if (a.Length > 0 && a[0] == "great")
            {
                // host or admin only.
                if (ZNet.instance == null || !ZNet.instance.LocalPlayerIsAdminOrHost())
                    return "pt_mirror great: host or admin only";
                // «great kit» only hands out items. It returns before any mirror is spawned.
                if (a.Length > 1 && a[1] == "kit") return GreatKit(p);
                Vector3 fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
                Vector3 at = p.transform.position + fwd * 9f;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float ggh))
                    at.y = ggh;
                MirrorEncounter spawned = MirrorEncounter.SpawnAt(at,
                    Quaternion.LookRotation(-fwd).eulerAngles.y);
                if (spawned == null) return "the mirror's prefab is not registered";
                // MakeGreat is called on the mirror just spawned, so it turns into the Great form
                // in place, 9 m ahead.
                spawned.MakeGreat();
                return "a Looking-Glass stands 9 m in front and turns into a Great one; " +
                    "«pt_mirror great kit» gives a Rare and a Unique for its anvil";
            }

            // «pt_mirror world» - a real Looking-Glass of the world 6 m in front.
            if (a.Length > 0 && a[0] == "world")
            {
                // host or admin only.
                if (ZNet.instance == null || !ZNet.instance.LocalPlayerIsAdminOrHost())
                    return "pt_mirror world: host or admin only";
                // The same placement as «show», with no director added. The world Looking-Glass is
                // left alone for the player.
                Vector3 fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
                Vector3 at = p.transform.position + fwd * 6f;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float ggh))
                    at.y = ggh;
                MirrorEncounter m = MirrorEncounter.SpawnAt(at,
                    Quaternion.LookRotation(-fwd).eulerAngles.y);
                if (m == null) return "the mirror's prefab is not registered";
                return "a Looking-Glass of the world stands 6 m in front";
            }

            // «pt_mirror enter» / «pt_mirror leave» - cross the nearest glass.
            if (a.Length > 0 && (a[0] == "enter" || a[0] == "leave"))
            {
                // The nearest glass is found from the local player's position. Both «enter» and
                // «leave» make the same Cross call on that glass's passage.
                MirrorGlass near = MirrorGlass.Nearest(Player.m_localPlayer.transform.position);
                MirrorPassage nearest = near != null ? near.GetComponent<MirrorPassage>() : null;
                if (nearest == null) return "no mirror";
                // A glass with no MirrorPassage component counts as no mirror. The command only
                // ever answers «no mirror» or «stepped through».
                nearest.Cross(p);
                return "stepped through the glass";
            }

            // «pt_mirror room:DIR» - the frames directory set, the ground
            // cleaned, and the placed mirror given a director (DevEnter).
            bool roomShot = a.Length > 0 && a[0].StartsWith("room:");
            // Besides setting the frames folder, this route rewrites a[0] to «clean». The sweep
            // and plain placement below then run, and the DevEnter director is added to the mirror
            // placed there.
            if (roomShot)
            {
                MirrorGlass.DumpDir = a[0].Substring("room:".Length);
                a[0] = "clean";
            }

            // «pt_mirror life:DIR» - a Looking-Glass of the world, run through
            // its life by the director (DevEnter), frames to the directory.
            if (a.Length > 0 && a[0].StartsWith("life:"))
            {
                // This route spawns a networked world mirror through MirrorEncounter, not the
                // local MirrorBuild copy. Its director sits on a separate GameObject with World
                // set, so it also clears the record and walks back out.
                MirrorGlass.DumpDir = a[0].Substring("life:".Length);
                Clean(p.transform.position, 60f);
                Vector3 lifeFwd = p.transform.forward; lifeFwd.y = 0f; lifeFwd.Normalize();
                Vector3 lifeAt = p.transform.position + lifeFwd * 6f;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(lifeAt, out float lgh))
                    lifeAt.y = lgh;
                MirrorEncounter lifeMirror = MirrorEncounter.SpawnAt(lifeAt,
                    Quaternion.LookRotation(-lifeFwd).eulerAngles.y);
                if (lifeMirror == null) return "the mirror's prefab is not registered";
                new GameObject("PoV_MirrorDevLife").AddComponent<DevEnter>().World = true;
                return "a Looking-Glass of the world lives its life: see the log";
            }

            // «pt_mirror dump:DIR» - the frames directory and a long probe,
            // then a clean placement.
            string sweep = null;
            // «dump:» sets a long probe of 260 drawn frames, then becomes a plain «clean»
            // placement.
            if (a.Length > 0 && a[0].StartsWith("dump:"))
            {
                MirrorGlass.DumpDir = a[0].Substring("dump:".Length);
                MirrorGlass.Probe = 260;
                a[0] = "clean";
            }
            // Only the clean routes honour the sweep's result. A leading «!» marks a refusal: the
            // «!» is cut off, that message is returned, and nothing is placed.
            if (a.Length > 0 && a[0] == "clean")
            {
                sweep = Clean(p.transform.position, 60f);
                if (sweep.StartsWith("!")) return sweep.Substring(1);
            }

            // From here on is the default placement, reached by the bare command, by any unknown
            // word and by the clean routes.
            Vector3 fwd2 = p.transform.forward;
            fwd2.y = 0f;
            // Looking almost straight up or down leaves too short a horizontal facing, so world
            // forward is used to keep the placement defined.
            fwd2 = fwd2.sqrMagnitude < 0.01f ? Vector3.forward : fwd2.normalized;
            Vector3 at2 = p.transform.position + fwd2 * 6f;

            // Stand it on the ground when the ground is within 8 m of the spot.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at2, out float floor) &&
                Mathf.Abs(floor - at2.y) < 8f)
                at2.y = floor;

            // Create takes the spot and a yaw that turns the glass toward the player. It returns
            // null when the mirror's shader is missing from the bundle.
            GameObject mirror = MirrorBuild.Create(at2,
                Quaternion.LookRotation(-fwd2).eulerAngles.y);
            if (mirror == null) return "the mirror's shader is not in the bundle (see the log)";

            // Only these local copies are tracked for «clear». The networked mirrors of the other
            // routes are not.
            placed.Add(mirror);
            // the room run's director works in the mirror just made.
            if (roomShot) mirror.AddComponent<DevEnter>();
            // When a sweep ran, its report comes first, so the reply shows what was removed before
            // the mirror was placed.
            return (sweep != null ? sweep + "\n" : "")
                + "a Looking-Glass mirror stands 6 m in front; "
                + "pt_mirror clear removes it, pt_mirror set lists the knobs of its look";
        }

        // «pt_mirror boss» - the Reflection 10 m in front, strengthened to the
        // level of the place; with a move name (step | guard | images |
        // prison | beam | clouds | storm | plant | hunt) the nearest one is
        // forced to make that move.
        static string Boss(Player p, string move)
        {
            // An empty move string means no second argument was given, so a new boss is spawned.
            // Any other word is handed to Force on the nearest boss mind, and Force's own reply is
            // returned.
            if (move.Length > 0)
            {
                MirrorBossMind fought = MirrorBossMind.Nearest(p.transform.position);
                return fought != null ? "the Reflection: " + fought.Force(move) : "no Reflection near";
            }
            ZNetScene scene = ZNetScene.instance;
            // Without a running ZNetScene the prefab cannot be looked up, and this is reported the
            // same way as an unregistered prefab.
            GameObject prefab = scene != null ? scene.GetPrefab("PoV_MirrorBoss") : null;
            if (prefab == null) return "the Reflection's prefab is not registered";

            Vector3 fwd = p.transform.forward;
            fwd.y = 0f; fwd.Normalize();
            // The boss stands 10 m out along the flattened facing. This uses Normalize with no
            // fallback for a facing straight up or down.
            Vector3 at = p.transform.position + fwd * 10f;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float ggh))
                at.y = ggh;
            // The boss is lifted 0.2 m above the ground height found and turned to face back along
            // the player's line.
            GameObject made = UnityEngine.Object.Instantiate(
                prefab, at + Vector3.up * 0.2f, Quaternion.LookRotation(-fwd));
            Character boss = made.GetComponent<Character>();
            // Strengthen is applied first, then EnemyDifficulty, and the health is set to the
            // maximum last. That order leaves the boss at full health under the final maximum.
            int level = MirrorEncounter.LevelFor(p.transform.position);
            MirrorBoss.Strengthen(boss, level, null);
            EnemyDifficulty.Ensure(boss);
            // For example, if strengthening raised the maximum health, this fills the boss to that
            // new maximum instead of leaving its old health.
            boss.SetHealth(boss.GetMaxHealth());
            // hunting, alert, and not despawning by day.
            MonsterAI ai = made.GetComponent<MonsterAI>();
            // A boss with no MonsterAI keeps its default behaviour. Otherwise it hunts the player,
            // never leaves by day, ignores the player's buildings and starts alerted.
            if (ai != null)
            {
                ai.SetHuntPlayer(true);
                ai.m_despawnInDay = false;
                ai.m_attackPlayerObjects = false;
                ai.SetAlerted(true);
            }
            return string.Format(
                "the Reflection stands 10 m in front: level {0}, health {1:0}; " +
                "pt_mirror boss step|guard|images|prison|beam|clouds|storm|plant|hunt",
                level, boss.GetMaxHealth());
        }

        // The Looking-Glasses of the world: «count» counts the records,
        // «fill» (host only) puts the ones the seed owes, «nearest» marks the
        // nearest one on the map and reports how far away it is.
        static string World(Player p, string what)
        {
            // Every World mode reads ZNet, so there is nothing to count without a running network.
            if (ZNet.instance == null) return "no world";
            if (what == "fill")
            {
                // «fill» runs only where IsServer is true. A client gets told where to run it
                // instead.
                if (!ZNet.instance.IsServer())
                    return "pt_mirror fill: the host of the world runs this (a dedicated server: in its console)";
                int filled = MirrorEncounter.Fill();
                // After filling, World calls itself with «count», so the reply also shows the
                // census as it stands afterward.
                return "mirrors filled by the seed: " + filled + "\n" + World(p, "count");
            }
            // The census counts records and zones, and the nearest standing mirror measured from
            // the player's position.
            MirrorEncounter.Census census = MirrorEncounter.Count(p.transform.position);
            string text = string.Format("Looking-Glass records in the world: {0} (standing {1}, beaten {2}, " +
                "broken {3}); zones made {4}, of them owed a mirror by the seed {5}, without one {6}",
                census.Records, census.Standing, census.Beaten, census.Broken,
                census.Zones, census.Due, census.Missing)
                + (ZNet.instance.IsServer() ? "" :
                "\n(a client sees only the records it has been sent: ask the host for the full count)")
                + (census.NearRecord != null
                    ? string.Format("\nnearest standing: {0:0} m away", census.NearDistance)
                    : "\nno standing mirror is known");
            // The hint to run «fill» is added only on the server, and only when the census found
            // zones that are missing their mirror.
            if (what == "count")
                return text + (census.Missing > 0 && ZNet.instance.IsServer()
                    ? "\npt_mirror fill puts the missing ones" : "");
            // MarkNearest gives the nearest record together with its distance. When nothing is
            // found, the reply falls back to the full census text.
            ZDO near = MirrorEncounter.MarkNearest(p, out float dist);
            return near != null
                ? string.Format("the nearest Looking-Glass is marked on the map and pinged: {0:0} m away, level {1}",
                    dist, near.GetInt("pt.enc.lvl", 0))
                : text;
        }

        // Out: every copy of one's own build within the radius.
        static string Clean(Vector3 at, float radius)
        {
            // A leading «!» marks a refusal. Run's clean routes test for it and return the message
            // without the «!»; the other callers ignore it.
            if (ZNet.instance == null || ZNetScene.instance == null) return "!no world";
            // It removes everything built around, so it works only in the
            // self-test world.
            if (ZNet.instance.GetWorldName() != "PoVSelfTest")
                return "!pt_mirror clean works only in the self-test world (it removes everything built around)";
            // gone counts how many objects were removed per prefab name, for the report. victims
            // holds each object once, even if it turns up twice in the search.
            var gone = new Dictionary<string, int>();
            var victims = new HashSet<GameObject>();
            // The search collects first and destroys in a second pass, so the set of scene objects
            // does not change while it is being walked.
            foreach (ZNetView v in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (v == null || !v.IsValid()) continue;
                // A player, or anything parented under one, is never removed.
                if (v.GetComponent<Player>() != null || v.GetComponentInParent<Player>() != null) continue;
                Vector3 d = v.transform.position - at;
                d.y = 0f;
                // Distance is measured on the ground plane and compared squared, so the swept area
                // is a vertical cylinder. A 60 m radius compares against 3600.
                if (d.sqrMagnitude > radius * radius) continue;
                string prefab = Utils.GetPrefabName(v.gameObject);
                // An object counts if its prefab name carries one of the four prefixes, or if it
                // is a piece, creature, dropped item, container, ship, cart or trader.
                bool mine = prefab.StartsWith("PT_") ||
                            prefab.StartsWith("PoV_") || prefab.StartsWith("pov_") || prefab.StartsWith("pt_") ||
                            v.GetComponent<Piece>() != null || v.GetComponent<Character>() != null ||
                            v.GetComponent<ItemDrop>() != null || v.GetComponent<Container>() != null ||
                            v.GetComponent<Ship>() != null || v.GetComponent<Vagon>() != null ||
                            v.GetComponent<Trader>() != null;
                if (!mine) continue;
                // Objects that carry a TerrainComp are always kept, even when they match the test
                // above, so terrain edits survive the sweep.
                if (v.GetComponent<TerrainComp>() != null) continue;
                victims.Add(v.gameObject);
                // The counter goes up per prefab name. Three removed objects of one prefab are
                // later reported as «name x3».
                gone[prefab] = gone.TryGetValue(prefab, out int c) ? c + 1 : 1;
            }
            // Each victim is checked again before it is destroyed, because it may have become
            // invalid between the two passes.
            foreach (GameObject v in victims)
            {
                ZNetView nv = v != null ? v.GetComponent<ZNetView>() : null;
                if (nv == null || !nv.IsValid()) continue;
                // Ownership is claimed first so that ZNetScene's Destroy removes the networked
                // object for everyone.
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(v);
            }
            var lines = new List<string>();
            foreach (var kv in gone) lines.Add(kv.Key + (kv.Value > 1 ? " x" + kv.Value : ""));
            // The names are sorted ordinally, so the report lists the same sweep in the same order
            // every time.
            lines.Sort(StringComparer.Ordinal);
            string report = "ground swept, " + radius.ToString("0") + " m: " +
                (lines.Count == 0 ? "nothing to remove" : string.Join(", ", lines.ToArray()));
            Plugin.Log?.LogInfo("[Mirror] " + report);
            return report;
        }

        static string Set(string[] a)
        {
            // The value must parse with the invariant culture, so «0.5» always works. A missing or
            // unreadable value returns the full knob list instead.
            if (a.Length < 3 || !float.TryParse(a[2], NumberStyles.Float,
                CultureInfo.InvariantCulture, out float v))
                return "pt_mirror set <name> <value>: scale 0.75 | distance 55 | far 45 | detail 0.45 | every 2 | fog 3.5 | fogfloor 0.05 | farmist 1 | grey 0.85 | shadows 0 | oblique 1 | path 0 (1 forward, 2 deferred) | dwellers 30 (next mirror) | bright 1.9 | light 1.35 | pull 0.11 | pullspeed 0.55 | height 0.55 | bob 0.13 | turn 16 (m) | roomfog 0.075 | roomclear 5 (m) | roomcontrast 1.2 | roomkeep 0.85 | roomdesat 0.88 | roomvignette 0.38 | roomground 0.32 | roomgrey 0.37 | roomexpose 0.68 | roombright 1 (the whole far side) | roomcaps 1 (0: the grade's gains over 1 let through, as before 05.12) | roomkeyref 0.26 (0 off) | roomkeyfloor 0.45 | roomgain 1 (dev: a brighter input) | roomrim 0.55 | softflip 0 | softdepth 1.6 (haze over the grade) | insiderim 0.55 | insidecore 0.12 (the cloud seen from inside) | desat 0.78 | ripple 0.007 | split 0.004 | mist 0.55 | sheen 0.45 | rim 0.9 | flip 0 | shroud: veil 0.62 | wisps 0.75 | edge 0.9 | puff 0.035";
            // Most knobs are clamped into a range. Boolean knobs are on above 0.5, so «shadows 1»
            // turns them on and «shadows 0» turns them off. «every», «path» and «dwellers» round
            // to whole numbers, so «every 2.6» becomes 3.
            switch (a[1])
            {
                case "scale": MirrorGlass.Scale = Mathf.Clamp(v, 0.25f, 1f); break;
                case "distance": MirrorGlass.MaxDistance = Mathf.Clamp(v, 10f, 200f); break;
                case "far": MirrorGlass.FarClip = Mathf.Clamp(v, 20f, 500f); break;
                // The round happens before the clamp: «every 9» becomes 6 and «every 0.4» becomes
                // 1.
                case "every": MirrorGlass.Every = Mathf.Clamp(Mathf.RoundToInt(v), 1, 6); break;
                case "detail": MirrorGlass.Detail = Mathf.Clamp(v, 0.1f, 1f); break;
                case "fog": MirrorGlass.FogMore = Mathf.Max(0f, v); break;
                case "bright": MirrorGlass.SetLook("_Bright", Mathf.Clamp(v, 0.5f, 4f)); break;
                case "light": MirrorGlass.Light = Mathf.Clamp(v, 0.2f, 4f); break;
                case "pull": MirrorGlass.SetLook("_Pull", Mathf.Clamp(v, 0f, 0.4f)); break;
                case "pullspeed": MirrorGlass.SetLook("_PullSpeed", Mathf.Clamp(v, 0f, 3f)); break;
                case "height": MirrorFloat.Height = Mathf.Clamp(v, 0f, 3f); break;
                case "bob": MirrorFloat.Bob = Mathf.Clamp(v, 0f, 1f); break;
                case "turn": MirrorFloat.TurnRange = Mathf.Clamp(v, 0f, 60f); break;
                case "roomexpose": MirrorRoom.Expose = Mathf.Clamp(v, 0.2f, 2f); break;
                case "roombright": MirrorRoom.Bright = Mathf.Clamp(v, 0.1f, 2f); break;
                // roomcaps is a switch: any value above 0.5 turns it on.
                case "roomcaps": MirrorRoom.Caps = v > 0.5f; break;
                case "roomkeyref": MirrorRoom.KeyRef = Mathf.Clamp(v, 0f, 1f); break;
                case "roomkeyfloor": MirrorRoom.KeyFloor = Mathf.Clamp01(v); break;
                case "roomgain": MirrorRoom.InGain = Mathf.Clamp(v, 0.1f, 4f); break;
                case "softflip": MirrorHaze.SoftFlip = v; break;
                case "roomdebug": MirrorRoom.Debug = v; break;
                case "insiderim": MirrorHaze.InsideRim = Mathf.Clamp01(v); break;
                case "insidecore": MirrorHaze.InsideCore = Mathf.Clamp01(v); break;
                case "softdepth": MirrorHaze.SoftDepth = Mathf.Clamp(v, 0f, 20f); break;
                case "roomrim": MirrorRoom.Rim = Mathf.Clamp(v, 0f, 2f); break;
                case "roomfog": MirrorRoom.Fog = Mathf.Clamp(v, 0f, 0.5f); break;
                case "roomclear": MirrorRoom.Clear = Mathf.Clamp(v, 0f, 20f); break;
                case "roomcontrast": MirrorRoom.Contrast = Mathf.Clamp(v, 0.5f, 2f); break;
                case "roomkeep": MirrorRoom.Keep = Mathf.Clamp01(v); break;
                case "roomdesat": MirrorRoom.Desat = Mathf.Clamp01(v); break;
                case "roomvignette": MirrorRoom.Vignette = Mathf.Clamp01(v); break;
                case "roomground": MirrorRoom.Ground = Mathf.Clamp01(v); break;
                // roomgrey builds a slightly blue-tinted grey from one number. For v = 0.37 the
                // colour is (0.3404, 0.37, 0.4181), so red sits 8% below green and blue 13% above.
                case "roomgrey": MirrorRoom.FogColor = new Color(v * 0.92f, v, v * 1.13f); break;
                case "fogfloor": MirrorGlass.FogFloor = Mathf.Max(0f, v); break;
                // FarMistThick is stored for materials made later, and it is also pushed into
                // every live far-mist material. Without that push, materials that already exist
                // would keep their old strength.
                case "farmist": MirrorBuild.FarMistThick = Mathf.Clamp(v, 0f, 2f);
                    foreach (Material m in MirrorBuild.FarMistMats)
                        if (m != null) m.SetFloat("_Strength", MirrorBuild.FarMistThick);
                    break;
                case "grey": MirrorGlass.FogGrey = Mathf.Clamp01(v); break;
                case "shadows": MirrorGlass.Shadows = v > 0.5f; break;
                case "oblique": MirrorGlass.Oblique = v > 0.5f; break;
                case "path": MirrorGlass.Path = Mathf.Clamp(Mathf.RoundToInt(v), 0, 2); break;
                case "dwellers": MirrorDwellers.Number = Mathf.Clamp(Mathf.RoundToInt(v), 0, 80); break;
                // the look's own colour.
                case "desat": MirrorGlass.SetLook("_Desat", v); break;
                // the story look's knobs.
                case "ripple": MirrorGlass.SetLook("_Ripple", v); break;
                // The SetLook knobs pass the value through unclamped, so any number reaches the
                // shader property.
                case "split": MirrorGlass.SetLook("_Split", v); break;
                case "mist": MirrorGlass.SetLook("_Mist", v); break;
                case "sheen": MirrorGlass.SetLook("_Sheen", v); break;
                case "rim": MirrorGlass.SetLook("_Rim", v); break;
                case "veil": MirrorShroud.SetLook("_Veil", v); break;
                case "wisps": MirrorShroud.SetLook("_Wisps", v); break;
                case "edge": MirrorShroud.SetLook("_Rim", v); break;
                case "puff": MirrorShroud.SetLook("_Puff", v); break;
                case "flip": MirrorGlass.SetLook("_FlipY", v); break;
                // An unknown name returns before any knob changes, so a typo never alters the
                // look.
                default: return "unknown «" + a[1] + "»: scale 0.75 | distance 55 | far 45 | detail 0.45 | every 2 | fog 3.5 | fogfloor 0.05 | farmist 1 | grey 0.85 | shadows 0 | oblique 1 | path 0 (1 forward, 2 deferred) | dwellers 30 (next mirror) | bright 1.9 | light 1.35 | pull 0.11 | pullspeed 0.55 | height 0.55 | bob 0.13 | turn 16 (m) | roomfog 0.075 | roomclear 5 (m) | roomcontrast 1.2 | roomkeep 0.85 | roomdesat 0.88 | roomvignette 0.38 | roomground 0.32 | roomgrey 0.37 | roomexpose 0.68 | roombright 1 (the whole far side) | roomcaps 1 (0: the grade's gains over 1 let through, as before 05.12) | roomkeyref 0.26 (0 off) | roomkeyfloor 0.45 | roomgain 1 (dev: a brighter input) | roomrim 0.55 | softflip 0 | softdepth 1.6 (haze over the grade) | insiderim 0.55 | insidecore 0.12 (the cloud seen from inside) | desat 0.78 | ripple 0.007 | split 0.004 | mist 0.55 | sheen 0.45 | rim 0.9 | flip 0 | shroud: veil 0.62 | wisps 0.75 | edge 0.9 | puff 0.035";
            }
            // The reply echoes the value as typed, before any clamp. «set scale 3» answers «scale
            // = 3», while Scale is stored as 1.
            return a[1] + " = " + v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        // The event's demonstration from a set shard: the glass grows, the
        // player is walked through, wakes the totem on the far side, and the
        // waves and the Reflection are cut down until the record is cleared;
        // then the player walks out. With Die the player falls on the far
        // side instead. Every stage is a frame in MirrorGlass.DumpDir.
        sealed class DevEvent : MonoBehaviour
        {
            /// <summary>
            /// Set by Run before Start runs. When true, the player is killed on the far side after
            /// the first wave, instead of clearing the event.
            /// </summary>
            public bool Die;

            /// <summary>
            /// The waits are fixed so the frames land at the same points of the glass's growth on
            /// every run. Each failure logs a FAIL line and removes this director.
            /// </summary>
            IEnumerator Start()
            {
                Player pl = Player.m_localPlayer;

                // the grow, then the crossing.
                yield return new WaitForSeconds(0.45f);
                Shot("grow-1");                   // the glass rising
                yield return new WaitForSeconds(0.6f);
                Shot("grow-2");                   // half-grown
                yield return new WaitForSeconds(2.2f);
                Shot("grown");
                // The nearest glass is taken to be the one whose shard was just set. The record is
                // looked up through MirrorEncounter.Of on that glass.
                MirrorGlass glass = MirrorGlass.Nearest(Player.m_localPlayer.transform.position);
                MirrorPassage pass = glass != null ? glass.GetComponent<MirrorPassage>() : null;
                MirrorEncounter record = MirrorEncounter.Of(glass);
                // Without a passage or a record there is nothing to step through or to track, so
                // the run stops here.
                if (pass == null || record == null)
                {
                    Plugin.Log?.LogInfo("[Mirror] event: FAIL no mirror stands");
                    Destroy(gameObject);
                    yield break;
                }
                MirrorFloat fl = glass.GetComponent<MirrorFloat>();
                Plugin.Log?.LogInfo("[Mirror] event: mirror level " + record.Level +
                    ", of a totem " + record.OfTotem + ", whole " + (fl != null && fl.Whole) +
                    ", list " + MirrorTotem.Read(record.Roster).Count);
                // The player is set 1.2 m out along the glass's normal. SyncTransforms makes
                // physics see the move before the crossing happens.
                pl.transform.position = glass.transform.position + glass.Normal * 1.2f;
                Physics.SyncTransforms();
                yield return new WaitForSeconds(0.3f);
                pass.Cross(pl);
                yield return new WaitForSeconds(1.5f);

                // The totem on the far side.
                MirrorEventTotem totem = null;
                // The loop keeps the last totem it finds. Any MirrorEventTotem in the scene
                // counts, not just the one on this mirror's far side.
                foreach (MirrorEventTotem t in FindObjectsByType<MirrorEventTotem>(FindObjectsSortMode.None)) totem = t;
                if (totem == null)
                {
                    Plugin.Log?.LogInfo("[Mirror] event: FAIL no totem on the far side");
                    Destroy(gameObject);
                    yield break;
                }
                Vector3 lookDir = totem.transform.position - pl.transform.position;
                lookDir.y = 0f;
                Plugin.Log?.LogInfo("[Mirror] event: the totem stands " + lookDir.magnitude.ToString("0.#")
                    + " m from the player; hover: " + totem.GetHoverText().Replace("\n", " | "));
                // The player's body and view are turned toward the totem, with the view tipped
                // slightly up. This makes the «inside» frame look at it.
                pl.transform.rotation = Quaternion.LookRotation(lookDir);
                pl.SetLookDir(lookDir.normalized + Vector3.up * 0.05f, 0f);
                yield return new WaitForSeconds(1.2f);
                Shot("inside");                    // the crossing, from the far side

                // The player wakes the totem.
                bool woke = totem.Interact(pl, false, false);
                yield return new WaitForSeconds(1.5f);
                Plugin.Log?.LogInfo("[Mirror] event: woken " + woke + "; runs " + record.Running +
                    ", folded " + record.Closed + ", the glass whole " + (fl != null && fl.Whole));

                yield return new WaitForSeconds(2f);
                Shot("spit-1");
                yield return new WaitForSeconds(0.5f);
                Shot("spit-2");
                yield return new WaitForSeconds(2.5f);
                Shot("wave");                      // the first wave

                // The death run ends inside this branch. It never reaches the wave loop or the
                // walk out.
                if (Die)
                {
                    // One blow with godmode off, and the fall.
                    pl.SetGodMode(false);
                    // A single hit of 999999 damage with god mode off is meant to kill at once. If
                    // the player is still on the far side 0.6 s later, the health is set to zero
                    // to finish the fall.
                    HitData blow = new HitData();
                    blow.m_damage.m_damage = 999999f;
                    blow.m_point = pl.transform.position;
                    pl.Damage(blow);
                    yield return new WaitForSeconds(0.6f);
                    // Logs the health left after the blow and whether the player is still on the
                    // far side. This shows whether the blow alone was enough.
                    Plugin.Log?.LogInfo("[Mirror] event: after the blow - health " + pl.GetHealth().ToString("0.#")
                        + ", on the far side " + (MirrorRoom.Active != null));
                    // still on the far side: the fall is finished by hand.
                    if (MirrorRoom.Active != null) pl.SetHealth(0f);
                    yield return new WaitForSeconds(1.5f);
                    Plugin.Log?.LogInfo("[Mirror] event: fell - dead " + pl.IsDead()
                        + ", health " + pl.GetHealth().ToString("0")
                        + ", on the far side " + (MirrorRoom.Active != null)
                        + ", barred " + (record != null && record.Barred(pl))
                        + ", " + Vector3.Distance(pl.transform.position, glass != null
                            ? glass.transform.position : pl.transform.position).ToString("0.#")
                        + " m from the mirror's place");
                    Shot("cast-out");              // cast out, the fall finished

                    // After the fall: how many mirrors and mirror creatures are left.
                    yield return new WaitForSeconds(5f);
                    // After five seconds the remaining mirrors and mirror creatures are counted.
                    // This shows what the fall left behind.
                    int rivals = 0;
                    foreach (Character c in Character.GetAllCharacters())
                        if (MirrorRules.OfMirror(c)) rivals++;
                    Plugin.Log?.LogInfo("[Mirror] event: after the fall - mirrors "
                        + FindObjectsByType<MirrorEncounter>(FindObjectsSortMode.None).Length
                        + ", creatures of the mirror left " + rivals);
                    Plugin.Log?.LogInfo("[Mirror] event: done");
                    Destroy(gameObject);
                    yield break;
                }

                // The waves: every creature of the mirror is cut down, with
                // frames of the second wave, the first boss and the Reflection.
                int stage = 0;
                // t0 is the start of the clearing. Both the 240 s limit and the logged times are
                // measured from it.
                float t0 = Time.time;
                float shotAt = -1f;
                bool shotBoss = false, shotReflection = false;
                // The loop runs until the record is cleared, or for at most 240 s, checking every
                // 0.6 s. A record that never clears ends in a FAIL line.
                while (record != null && !record.Cleared && Time.time - t0 < 240f)
                {
                    // Each new stage is logged once, and a frame is scheduled 1.1 s later so the
                    // new wave has time to appear. Only stage 2 actually takes a frame.
                    if (record.Stage != stage)
                    {
                        stage = record.Stage;
                        Plugin.Log?.LogInfo("[Mirror] event: wave " + stage + " at "
                            + (Time.time - t0).ToString("0.0") + " s, dead " + record.Dead);
                        // shotAt stays -1 when no frame is pending, which is why the check below
                        // first tests for a positive value.
                        shotAt = Time.time + 1.1f;
                    }
                    // The pending frame fires on the first pass at or after its time, then resets
                    // so it fires only once.
                    if (shotAt > 0f && Time.time >= shotAt)
                    {
                        shotAt = -1f;
                        if (stage == 2) Shot("wave-2");
                    }
                    // The loop runs over a copy, because the kills and waits inside it can change
                    // the character list.
                    foreach (Character fg in new List<Character>(Character.GetAllCharacters()))
                    {
                        // Only living creatures of the mirror are hit. Everything else in the
                        // scene is left alone.
                        if (fg == null || fg.IsDead() || !MirrorRules.OfMirror(fg)) continue;
                        // The first Reflection found is filmed three times, 1.2 s apart, after the
                        // player turns to it. It is then hit in the same pass like every other
                        // creature.
                        if (MirrorBoss.Is(fg) && !shotReflection)
                        {
                            // the Reflection on film before it is cut down.
                            shotReflection = true;
                            Vector3 toB = fg.transform.position - pl.transform.position;
                            toB.y = 0f;
                            pl.transform.rotation = Quaternion.LookRotation(toB);
                            pl.SetLookDir(toB.normalized + Vector3.up * 0.08f, 0f);
                            yield return new WaitForSeconds(0.3f);   // the turn, before the exchange
                            Shot("reflection-1");
                            yield return new WaitForSeconds(1.2f);
                            Shot("reflection-2");
                            yield return new WaitForSeconds(1.2f);
                            Shot("reflection-3");
                            Plugin.Log?.LogInfo("[Mirror] event: the Reflection stands - " + fg.m_name
                                + ", health " + fg.GetMaxHealth().ToString("0")
                                + ", stars " + (fg.GetLevel() - 1) + ", level " + CreatureLevels.Of(fg)
                                + ", size " + fg.transform.localScale.x.ToString("0.##"));
                        }
                        else if (fg.IsBoss() && !shotBoss) { shotBoss = true; Shot("boss"); }
                        // Each creature takes a 99999-damage hit with the player as attacker, so
                        // the kill is credited to the player.
                        HitData hit = new HitData();
                        hit.m_damage.m_damage = 99999f;
                        hit.m_point = fg.transform.position;
                        hit.SetAttacker(pl);
                        fg.Damage(hit);
                    }
                    // The 0.6 s pause lets the record count the deaths and move to its next stage
                    // before the next pass.
                    yield return new WaitForSeconds(0.6f);
                }
                // PASS needs a record that was cleared within the limit. The log also shows the
                // time taken, the death count and whether the record folded.
                Plugin.Log?.LogInfo("[Mirror] event: " + (record != null && record.Cleared ? "PASS" : "FAIL")
                    + " cleared in " + (Time.time - t0).ToString("0.0") + " s, dead "
                    + (record != null ? record.Dead : -1) + ", folded " + (record != null && record.Closed));

                yield return new WaitForSeconds(0.8f);
                Shot("won");
                yield return new WaitForSeconds(2.5f);
                Plugin.Log?.LogInfo("[Mirror] event: the glass whole again " + (fl != null && fl.Whole));
                Shot("open");

                // The player walks out through the mirror.
                if (pass != null) pass.Cross(pl);
                // One second after the crossing back, the «break» frame is taken, then a
                // five-second wait before the closing counts.
                yield return new WaitForSeconds(1f);
                Shot("break");
                yield return new WaitForSeconds(5f);

                // Logs whether the player is still on the far side and how many MirrorEncounters
                // remain after walking out.
                Plugin.Log?.LogInfo("[Mirror] event: walked out - on the far side "
                    + (MirrorRoom.Active != null) + ", mirrors left "
                    + FindObjectsByType<MirrorEncounter>(FindObjectsSortMode.None).Length);
                Plugin.Log?.LogInfo("[Mirror] event: done");
                Destroy(gameObject);
            }

            // every frame of the event lands as event-*.png in the run's
            // directory (MirrorGlass.DumpDir).
            static void Shot(string name)
            {
                // The folder is created on every frame, and any exception is swallowed. A null or
                // unusable DumpDir makes CreateDirectory throw, so that frame is skipped without
                // stopping the run.
                try
                {
                    string dir = MirrorGlass.DumpDir;
                    System.IO.Directory.CreateDirectory(dir);
                    ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "event-" + name + ".png"));
                }
                catch { }
            }
        }

        // The totem's demonstration: three plants into the stand (one too
        // heavy for it), the stand filled until it turns, the shard it leaves,
        // a half-full stand taken up, two more stands fed, and the shard set -
        // every frame in the directory of the feed.
        sealed class DevFeed : MonoBehaviour
        {
            /// <summary>
            /// The same frame writer as DevEvent's, but its files are prefixed «totem-» so both
            /// runs can share one folder.
            /// </summary>
            static void Shot(string name)
            {
                try
                {
                    string dir = MirrorGlass.DumpDir;    // the run's feed directory
                    System.IO.Directory.CreateDirectory(dir);
                    ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "totem-" + name + ".png"));
                }
                catch { }
            }

            /// <summary>
            /// The first wait gives the totem planted by Run time to become a stand.
            /// </summary>
            IEnumerator Start()
            {
                yield return new WaitForSeconds(1.5f);
                MirrorTotemStand stand = null;
                // If there are several stands, the last non-null one in All is used.
                foreach (MirrorTotemStand s in MirrorTotemStand.All) if (s != null) stand = s;
                if (stand == null)
                {
                    Plugin.Log?.LogInfo("[Mirror] feed: no stand");
                    Destroy(gameObject);
                    yield break;
                }

                // The stand's figures: the biome's dwellers, their costs, and
                // one body over the stand's level.
                Player pl = Player.m_localPlayer;
                Vector3 at = stand.transform.position;
                int lvl = stand.Level;
                // herd is the dweller list for the stand's biome. herd[0] is the reference
                // creature for the fit and cost checks below.
                string[] herd = MirrorDwellers.Of(Heightmap.FindBiome(at));
                // A body three levels above the stand's level, used to log whether Fits accepts a
                // creature stronger than the stand.
                MirrorTotem.One one = new MirrorTotem.One { Prefab = herd[0], Level = lvl + 3, Stars = 0 };
                Plugin.Log?.LogInfo("[Mirror] feed: totem lvl " + lvl + ", room " + stand.Room.ToString("0")
                    + ", radius " + MirrorTotem.Radius.ToString("0") + "; hover: "
                    + stand.GetHoverText().Replace("\n", " | "));
                // Logs the cost of the reference creature as plain, with one star and with three
                // stars, plus a level-1 Eikthyr, and a plain body 50 levels below the stand. These
                // show how stars, a boss and a level gap change the price.
                Plugin.Log?.LogInfo("[Mirror] feed: " + one.Prefab + " lvl " + one.Level + " fits a lvl " + lvl + " totem: "
                    + MirrorTotem.Fits(one, lvl) + "; costs: plain "
                    + MirrorTotem.Cost(new MirrorTotem.One { Prefab = herd[0], Level = lvl }, lvl).ToString("0.##")
                    + ", 1 star " + MirrorTotem.Cost(new MirrorTotem.One { Prefab = herd[0], Level = lvl, Stars = 1 }, lvl).ToString("0.##")
                    + ", 3 stars " + MirrorTotem.Cost(new MirrorTotem.One { Prefab = herd[0], Level = lvl, Stars = 3 }, lvl).ToString("0.##")
                    + ", Eikthyr " + MirrorTotem.Cost(new MirrorTotem.One { Prefab = "Eikthyr", Level = 1 }, lvl).ToString("0.##")
                    + ", plain 50 below " + MirrorTotem.Cost(new MirrorTotem.One { Prefab = herd[0], Level = lvl - 50 }, lvl).ToString("0.##"));

                // The player stands 9 m out from the totem, a little aside,
                // facing it.
                Vector3 fwd = pl.transform.position - at;
                // The direction from the totem to the player is flattened. If the player stands on
                // the totem, world forward is used.
                fwd.y = 0f;
                fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
                // side is perpendicular to the line from the totem on the ground plane. Moving the
                // player 2.2 m along it sets them off that line, so the camera sees the totem from
                // a slight angle.
                Vector3 side = Vector3.Cross(Vector3.up, -fwd);
                // The player stands 9 m from the totem on their own side, 0.1 m above the ground
                // when the height is known, and faces the totem.
                Vector3 pos = at + fwd * 9f + side * 2.2f;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float gh))
                    pos.y = gh + 0.1f;
                pl.transform.position = pos;
                pl.transform.rotation = Quaternion.LookRotation(-fwd);
                pl.SetLookDir(-fwd, 0f);
                Physics.SyncTransforms();
                yield return new WaitForSeconds(2.5f);
                Shot("stand");
                yield return new WaitForSeconds(0.6f);

                // Three plants, each filmed as it sinks.
                List<MirrorTotem.One> plants = new List<MirrorTotem.One>();
                // The third plant is a level-1 Eikthyr, a boss. A sink time is worked out for each
                // of the three plants in turn.
                plants.Add(new MirrorTotem.One { Prefab = "Greydwarf", Level = lvl, Stars = 0 });
                plants.Add(new MirrorTotem.One { Prefab = "Troll", Level = Mathf.Min(lvl, 5), Stars = 2 });
                plants.Add(new MirrorTotem.One { Prefab = "Eikthyr", Level = 1, Stars = 0 });
                int made = 0;
                foreach (MirrorTotem.One wanted in plants)
                {
                    // made is 0, 1 or 2 here. The spots are side 7 / forward 1, then side −5 /
                    // forward 1, then side 7 / forward −3, so the three bodies sink at separate
                    // places around the totem.
                    Vector3 spot = at + side * (made == 1 ? -5f : 7f) + fwd * (made == 2 ? -3f : 1f);
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(spot, out float sgh))
                        spot.y = sgh;
                    stand.Take(wanted, spot);
                    made++;
                    bool bossy = MirrorTotem.IsBoss(wanted.Prefab);
                    // Bosses sink over 3.4 s and others over 2.3 s. The five frames land at 13%,
                    // 40%, 60%, 80% and 100% of that time, then there is a 1.4 s pause.
                    sinkTime = bossy ? 3.4f : 2.3f;
                    // For a 2.3 s sink the frames fall about 0.3, 0.92, 1.38, 1.84 and 2.3 s after
                    // Take.
                    yield return new WaitForSeconds(sinkTime * 0.13f);
                    Shot("sink" + made + "a");
                    yield return new WaitForSeconds(sinkTime * 0.27f);
                    Shot("sink" + made + "b");
                    yield return new WaitForSeconds(sinkTime * 0.2f);
                    Shot("sink" + made + "c");
                    yield return new WaitForSeconds(sinkTime * 0.2f);
                    Shot("sink" + made + "d");
                    yield return new WaitForSeconds(sinkTime * 0.2f);
                    Shot("sink" + made + "e");
                    yield return new WaitForSeconds(1.4f);
                }

                // The stand is fed until it turns; at the twelfth body the
                // crowd is filmed.
                while (stand != null && !stand.Turning && made < 200)
                {
                    // The angle grows 2.4 radians per body, and the distance is 5 plus (made × 37
                    // mod 11), which spans 5–15 m. For made = 3 that is 111 mod 11 = 1, so 6 m;
                    // for made = 4 it is 148 mod 11 = 5, so 10 m.
                    float ga = made * 2.4f;
                    // Multiplication and modulo are worked out left to right on integers before
                    // the float 5 is added. The spread therefore comes in whole metres.
                    float gd = 5f + made * 37 % 11;
                    Vector3 spot = at + new Vector3(Mathf.Cos(ga), 0f, Mathf.Sin(ga)) * gd;
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(spot, out float sgh))
                        spot.y = sgh;
                    // The creature cycles through the herd. Its level falls by 0–3 from the
                    // stand's level, but never below 1, and every seventh body (made mod 7 = 3)
                    // has one star.
                    MirrorTotem.One wanted = new MirrorTotem.One
                        { Prefab = herd[made % herd.Length], Level = Mathf.Max(1, lvl - made % 4),
                            Stars = made % 7 == 3 ? 1 : 0 };
                    // The 0.001 tolerance lets a body through when Free equals the cost apart from
                    // float rounding. A body that does not fit is swapped for a level-1 herd[0].
                    if (stand.Free >= MirrorTotem.Cost(wanted, lvl) - 0.001f)
                        stand.Take(wanted, spot);
                    else stand.Take(new MirrorTotem.One { Prefab = herd[0], Level = 1, Stars = 0 }, spot);
                    // made already counts the three plants, so the «many» frame comes after the
                    // ninth body of this loop. The loop stops once the stand turns, or after 200
                    // bodies in all.
                    if (++made == 12)
                    {
                        yield return new WaitForSeconds(0.5f);
                        Shot("many");
                    }
                    yield return new WaitForSeconds(0.14f);
                }

                // A 3.4 s wait lets the turn show before its frame, and a further 5 s lets the
                // shard drop.
                yield return new WaitForSeconds(3.4f);
                Shot("turning");
                Plugin.Log?.LogInfo("[Mirror] feed: " + made + " bodies sent; the totem is turning: "
                    + (stand != null && stand.Turning));
                yield return new WaitForSeconds(5f);

                // The shard the turning leaves.
                GameObject shardDrop = null, smallDrop = null;
                // Every item in the scene is checked, and the last full shard found is kept as the
                // one the turn left.
                foreach (ItemDrop it in FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    if (MirrorTotem.IsFull(it.m_itemData)) shardDrop = it.gameObject;
                Plugin.Log?.LogInfo("[Mirror] feed: stands left " + MirrorTotemStand.All.Count
                    + "; a shard lies: " + (shardDrop != null)
                    + (shardDrop != null ? ", level " + MirrorTotem.LevelOf(shardDrop.GetComponent<ItemDrop>().m_itemData)
                        + ", holds " + MirrorTotem.Of(shardDrop.GetComponent<ItemDrop>().m_itemData).Count
                        + ", " + Vector3.Distance(shardDrop.transform.position, at).ToString("0.#")
                        + " m from where the totem stood" : ""));
                Shot("shard");
                yield return new WaitForSeconds(1f);

                // A half-full stand, taken up by the player.
                MirrorTotemStand smallStand = MirrorTotemStand.SpawnAt(at + side * 4f, 0f,
                    lvl, "Boar:3:0;Eikthyr:1:0");
                // A stand spawned with a two-entry roster string is taken up by Interact. The log
                // then shows the totem item it left behind.
                yield return new WaitForSeconds(1f);
                // SpawnAt may return null, and then the take-up is skipped. The log below still
                // reports what lies on the ground.
                if (smallStand != null) smallStand.Interact(pl, false, false);
                yield return new WaitForSeconds(4.5f);
                // Any totem item lying in the scene counts, so an earlier drop could be the one
                // found.
                foreach (ItemDrop it in FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    if (MirrorTotem.Is(it.m_itemData)) smallDrop = it.gameObject;
                Plugin.Log?.LogInfo("[Mirror] feed: taken up half full - stands left "
                    + MirrorTotemStand.All.Count + "; the totem lies: " + (smallDrop != null)
                    + (smallDrop != null ? ", " + MirrorTotem.Remembered(smallDrop.GetComponent<ItemDrop>().m_itemData)
                        .Replace("\n", " | ") : ""));

                // Two more stands fed by picking, then the shard is set.
                MirrorTotemStand second = MirrorTotemStand.SpawnAt(at + side * 3f, 0f, lvl, "");
                // Two empty stands sit 3 m to either side of the first one's place. Pick chooses
                // which stand each boar goes to, so the log shows how twenty bodies were split
                // between them.
                MirrorTotemStand third = MirrorTotemStand.SpawnAt(at - side * 3f, 0f, lvl, "");
                yield return new WaitForSeconds(1f);
                // fed counts only the bodies for which Pick found a stand. Each accepted boar is
                // taken 6 m from the spot at an angle of i radians.
                int fed = 0;
                for (int i = 0; i < 20; i++)
                {
                    MirrorTotem.One body = new MirrorTotem.One { Prefab = "Boar", Level = 1, Stars = 0 };
                    // The out flag from Pick is not used here. Only the chosen stand, or null,
                    // matters.
                    MirrorTotemStand target = MirrorTotemStand.Pick(at, body, out bool _);
                    if (target != null)
                    {
                        target.Take(body, at + new Vector3(Mathf.Cos(i), 0f, Mathf.Sin(i)) * 6f);
                        fed++;
                    }
                    yield return new WaitForSeconds(0.1f);
                }
                yield return new WaitForSeconds(1f);
                Plugin.Log?.LogInfo("[Mirror] feed: two totems, " + fed + " bodies: one holds "
                    + (second != null ? second.Held.Count : -1) + ", the other " + (third != null ? third.Held.Count : -1));
                // The shard on the ground is not picked up. A clone of its item data is made,
                // given the drop prefab, put in the bag and planted, and the mirrors raised are
                // then counted.
                if (shardDrop != null)
                {
                    // The clone keeps the shard's data, but the drop prefab is set again from the
                    // original so the item can be planted and dropped like a real one.
                    ItemDrop.ItemData drag = shardDrop.GetComponent<ItemDrop>().m_itemData.Clone();
                    drag.m_dropPrefab = shardDrop.GetComponent<ItemDrop>().m_itemData.m_dropPrefab;
                    pl.GetInventory().AddItem(drag);
                    string used = MirrorTotem.Plant(pl, pl.GetInventory(), drag);
                    yield return new WaitForSeconds(1.5f);
                    // After 1.5 s every MirrorEncounter in the scene is counted. Only the first
                    // one's level and roster size are logged.
                    MirrorEncounter[] raised = FindObjectsByType<MirrorEncounter>(FindObjectsSortMode.None);
                    Plugin.Log?.LogInfo("[Mirror] feed: shard used: " + used + "; mirrors " + raised.Length
                        + (raised.Length > 0
                            ? ", level " + raised[0].Level + ", list of " + MirrorTotem.Read(raised[0].Roster).Count
                            : ""));
                }
                Plugin.Log?.LogInfo("[Mirror] feed: done");
                Destroy(gameObject);
            }
            /// <summary>
            /// Written before each plant's sink frames and read only in that loop. It holds 3.4 s
            /// for a boss plant and 2.3 s otherwise.
            /// </summary>
            private float sinkTime;
        }

        // «pt_mirror great kit» - a rolled Rare weapon and a Unique of the
        // same kind for the anvil (ReflectionRecipe.DevPair), put in the bag.
        static string GreatKit(Player p)
        {
            // DevPair works at the player's progress level, or 60 when there is no progress. The
            // Random is unseeded, so each call can give a different pair.
            ReflectionRecipe pair = ReflectionRecipe.DevPair(p,
                Progress.Get(p)?.Level ?? 60, new System.Random(),
                out string why);
            if (pair == null) return "no pair of a Rare and a Unique of one kind could be made: " + why;
            Inventory inv = p.GetInventory();
            // two free bag slots are needed.
            if (inv.GetEmptySlots() < 2) return "no room in the bag for two items";
            // The bag is checked for two free slots only after the pair is made. Adding happens
            // only after that check, so both items go in or neither does.
            inv.AddItem(pair.Donor);
            inv.AddItem(pair.Base);
            // Lists the two drop prefab names and how many properties the anvil can offer from the
            // pair.
            return "in the bag: " + pair.Base.m_dropPrefab.name + " (Rare) and " + pair.Donor.m_dropPrefab.name
                + " (Unique), " + pair.Choices.Count + " properties the anvil can take";
        }

        /// <summary>
        /// The command is added in a postfix, after the game's terminal sets up its own commands.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        static class Register
        {
            /// <summary>
            /// This postfix runs on every InitTerminal call, so it has to cope with the command
            /// already existing.
            /// </summary>
            static void Postfix()
            {
                // The DevKits entry is added on every call, before the duplicate check, and it
                // calls Run directly.
                DevKits.Register("mirror", "a Looking-Glass mirror in front of you (pt_mirror)",
                    (p, args) => Run(p, args));
                // the console command may already be registered.
                if (Terminal.commands != null && Terminal.commands.ContainsKey("pt_mirror"))
                    return;
                // The help text lists only some of the subcommands. Run accepts many more words
                // than it names.
                new Terminal.ConsoleCommand("pt_mirror",
                    "[clear | set <name> <value> | haze [cloud|storm|fog] [radius] [life] | haze clear] - a Looking-Glass mirror in front of you (a look only, this client); haze: one cloud/storm/fog in front, to watch the smoke close on the sight",
                    (Terminal.ConsoleEventArgs a) =>
                    {
                        // The console's arguments include the command word. «pt_mirror set scale
                        // 0.5» has four, and rest becomes «set», «scale», «0.5». With no arguments
                        // beyond the word, rest is empty and Run places a plain mirror.
                        string[] rest = new string[Mathf.Max(0, a.Length - 1)];
                        for (int i = 1; i < a.Length; i++) rest[i - 1] = a[i];
                        a.Context?.AddString(Run(Player.m_localPlayer, rest));
                    });
            }
        }

        // The director of the room and life runs: steps the player through
        // the nearest glass, reports the first wave, takes the frames, and
        // in a World run marks the record cleared and walks back out.
        sealed class DevEnter : MonoBehaviour
        {
            /// <summary>
            /// Set for a life run: after the frames, the record is marked cleared and the player
            /// walks back out.
            /// </summary>
            public bool World;
            /// <summary>
            /// When true, the run lists and kills the mirror's creatures in three rounds, then ends
            /// without frames.
            /// </summary>
            public bool Names;

            /// <summary>
            /// Six seconds pass before the step, so the mirror placed by Run can grow first. Each
            /// later wait gives the far side time to fill before it is logged or filmed.
            /// </summary>
            IEnumerator Start()
            {
                yield return new WaitForSeconds(6f);
                MirrorGlass glass = Player.m_localPlayer != null
                    ? MirrorGlass.Nearest(Player.m_localPlayer.transform.position) : null;
                MirrorPassage pass = glass != null ? glass.GetComponent<MirrorPassage>() : null;
                if (pass == null || Player.m_localPlayer == null)
                {
                    Plugin.Log?.LogInfo("[Mirror] dev: no mirror to step through");
                    yield break;
                }
                pass.Cross(Player.m_localPlayer);
                Player pl = Player.m_localPlayer;
                Vector3 look = pl.transform.forward;
                // For one second after the crossing, the largest angle between the body's facing
                // before the step and its facing each frame is tracked. This measures how far the
                // step turned the body.
                float turned = 0f;
                float gazeAt = Time.time;
                while (Time.time - gazeAt < 1f)
                {
                    yield return null;
                    // The loop yields once per frame, so turned is sampled every frame of that
                    // second.
                    turned = Mathf.Max(turned, Vector3.Angle(look, pl.transform.forward));
                }
                Plugin.Log?.LogInfo("[Mirror] dev: body turned at most " + turned.ToString("0.0")
                    + " deg in the second after the step");
                pl = null;         // no live reference across the waits below
                yield return new WaitForSeconds(8f);
                // Lists every mirror creature present eight seconds after the step, by prefab name
                // and creature level.
                System.Text.StringBuilder wave = new System.Text.StringBuilder();
                MirrorEncounter record = MirrorEncounter.Of(glass);
                foreach (Character c in Character.GetAllCharacters())
                    if (MirrorRules.OfMirror(c))
                        wave.Append(Utils.GetPrefabName(c.gameObject)).Append(" lvl")
                            .Append(CreatureLevels.Of(c)).Append("; ");
                // Logs the land's level at the glass beside the mirror's own level. When the
                // record is missing, LevelFor at the glass centre stands in.
                Plugin.Log?.LogInfo("[Mirror] dev: land level " + Encounter.LevelAt(glass.Centre)
                    + ", mirror level " + (record != null ? record.Level : MirrorEncounter.LevelFor(glass.Centre))
                    + ", first wave: " + wave);
                // The three rounds are seven seconds apart. Each first lists the creatures with
                // their stars, then hits each with a million damage and no attacker.
                if (Names)
                {
                    // three rounds: the mirror's creatures listed, then cut down.
                    for (int n = 0; n < 3; n++)
                    {
                        System.Text.StringBuilder inside = new System.Text.StringBuilder();
                        foreach (Character c in Character.GetAllCharacters())
                            if (MirrorRules.OfMirror(c))
                                inside.Append(Utils.GetPrefabName(c.gameObject)).Append(" lvl")
                                    .Append(CreatureLevels.Of(c)).Append(" stars").Append(c.GetLevel() - 1).Append("; ");
                        Plugin.Log?.LogInfo("[Mirror] dev: on the far side now: " + inside);
                        foreach (Character c in new List<Character>(Character.GetAllCharacters()))
                            if (MirrorRules.OfMirror(c))
                            {
                                HitData hit = new HitData();
                                hit.m_damage.m_damage = 1000000f;
                                c.Damage(hit);
                            }
                        yield return new WaitForSeconds(7f);
                    }
                    yield break;
                }
                // Only a room run with a frames folder takes the live frames. The second view
                // turns 110° about the vertical and is pitched down, so the same place is seen
                // looking away.
                if (!World && !string.IsNullOrEmpty(MirrorGlass.DumpDir))
                {
                    ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(MirrorGlass.DumpDir, "live.png"));
                    yield return new WaitForSeconds(0.5f);
                    // the same place, looked away.
                    Player lp = Player.m_localPlayer;
                    // The look direction is rotated 110° about the vertical axis. Its y is then
                    // overwritten with −0.35 before it is applied, which tips the view downward.
                    Vector3 fwd = Quaternion.Euler(0f, 110f, 0f) * lp.GetLookDir();
                    fwd.y = -0.35f;
                    lp.SetLookDir(fwd, 0f);
                    yield return new WaitForSeconds(2.5f);
                    ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(MirrorGlass.DumpDir, "live-away.png"));
                    yield return new WaitForSeconds(0.5f);
                    // ShotSoon hands the room frame to MirrorGlass, which takes it, unlike the
                    // live frames captured directly here.
                    MirrorGlass.ShotSoon(true, "room-away");
                    yield return new WaitForSeconds(0.4f);
                }
                // Both room and life runs ask for the «room» frame. Only a life run goes on past
                // this point.
                MirrorGlass.ShotSoon(true, "room");
                if (!World) yield break;
                // The record is marked cleared, and the player walks back out.
                record = MirrorEncounter.Of(glass);
                // The record is looked up again, because it may have changed during the waits. If
                // it is missing, the run ends after logging that.
                Plugin.Log?.LogInfo("[Mirror] dev: record " +
                    (record != null ? "found, " + record.Report : "MISSING"));
                if (record == null) yield break;
                // Marking the record cleared by hand skips the fight. After three seconds the
                // player is still inside while the record already reports beaten.
                record.MarkCleared();
                yield return new WaitForSeconds(3f);
                Plugin.Log?.LogInfo("[Mirror] dev: beaten, player still inside: " + record.Report);
                // The same passage takes the player back out. The final log eight seconds later
                // shows the record and how many mirrors still stand.
                pass.Cross(Player.m_localPlayer);
                yield return new WaitForSeconds(8f);
                // The logger is read once into a local, and the run ends quietly if there is none.
                BepInEx.Logging.ManualLogSource log = Plugin.Log;
                if (log == null) yield break;
                log.LogInfo("[Mirror] dev: after walking out: " +
                    (record != null ? "record still there, " + record.Report : "record gone")
                    + ", mirrors standing " + MirrorGlass.Count);
            }
        }

        // The Reflection's demonstration: the player steps through, the boss
        // is raised on the far side, and each of its moves is forced in turn
        // with a caption; with Shots set every stage is also a frame.
        sealed class DevShow : MonoBehaviour
        {
            /// <summary>
            /// boss, mind and h are set once the Reflection is raised in Start. The helpers below
            /// test them for null, because the boss can die or be missing.
            /// </summary>
            Character boss;
            MirrorBossMind mind;
            Humanoid h;
            Player pl;
            public string Shots;

            /// <summary>
            /// Shows the text in the middle of the player's screen and also writes it to the log,
            /// so a run without frames can still be followed.
            /// </summary>
            static void Caption(string text)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
                Plugin.Log?.LogInfo("[Mirror] show: " + text);
            }

            // one still for the frames series.
            void Shot(string name)
            {
                // A show without Shots takes no frames at all.
                if (string.IsNullOrEmpty(Shots)) return;
                try
                {
                    System.IO.Directory.CreateDirectory(Shots);
                    ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(Shots, "show-" + name + ".png"));
                    Plugin.Log?.LogInfo("[Mirror] show: frame " + name);
                }
                catch { }
            }

            // The player's body moved (and turned) by levers only.
            void Put(Vector3 at, Vector3 toward)
            {
                // Snaps the player to the ground at the spot and turns them to face the target on
                // the ground plane. If the target is under them, the current facing is kept.
                if (pl == null) return;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float gh))
                    at.y = gh;
                Vector3 dir = toward - at;
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f) dir = pl.transform.forward;
                pl.transform.position = at;
                pl.transform.rotation = Quaternion.LookRotation(dir.normalized);
                pl.SetLookDir(dir.normalized + Vector3.up * 0.06f, 0f);
                // The rigidbody's position is set and its velocity cleared, so physics does not
                // carry the old movement into the new place.
                Rigidbody rb = pl.GetComponent<Rigidbody>();
                if (rb != null) { rb.position = at; rb.velocity = Vector3.zero; }
                Physics.SyncTransforms();
                // the camera follows the new place at once.
                GameCamera cam = GameCamera.instance;
                // The camera's private m_playerPos is set directly, so the camera starts from the
                // new spot instead of easing over from the old one.
                if (cam != null) Traverse.Create(cam).Field("m_playerPos").SetValue(at);
            }

            /// <summary>
            /// A run without Shots returns at once, so it skips the wait as well. Plain runs are
            /// therefore shorter.
            /// </summary>
            IEnumerator Frame(float after, string name, float from = -1f)
            {
                // from > 0 moves the player to that distance from the boss first, keeping the side
                // they stand on. A value of −1 leaves them where they are.
                if (string.IsNullOrEmpty(Shots)) yield break;
                yield return new WaitForSeconds(after);
                // Without a boss the distance move is skipped and the frame is taken from where
                // the player stands.
                if (from > 0f && boss != null)              // a frame at the given distance from the boss
                {
                    Vector3 away = pl.transform.position - boss.transform.position;
                    away.y = 0f;
                    if (away.sqrMagnitude < 0.01f) away = -boss.transform.forward;
                    Put(boss.transform.position + away.normalized * from, boss.transform.position);
                    yield return new WaitForSeconds(0.7f);
                }
                Shot(name);
            }

            // Waits out the planted sword; what it raised is slain when time
            // runs out.
            IEnumerator Slay(float seconds)
            {
                // Checks every 0.5 s whether the planted sword is still up, for at most the given
                // time.
                float t = 0f;
                while (t < seconds && mind != null && mind.Planting)
                {
                    t += 0.5f;
                    yield return new WaitForSeconds(0.5f);
                }
                // If the sword still stands when time runs out, everything it raised that is still
                // alive takes a ten-million-damage hit from the player. The show then waits 2.5 s
                // for the sword to come out.
                if (mind != null && mind.Planting)
                {
                    Caption("The show slays the rest for you");
                    foreach (Character r in new List<Character>(mind.Raised_))
                        if (r != null && !r.IsDead())
                        {
                            HitData hit = new HitData();
                            hit.m_damage.m_damage = 10000000f;
                            hit.m_point = r.transform.position;
                            hit.SetAttacker(pl);
                            r.Damage(hit);
                        }
                    yield return new WaitForSeconds(2.5f);
                }
            }

            /// <summary>
            /// Finds the first item in the boss's inventory that matches the predicate, equips it
            /// and starts an attack at the player. Without a matching item, nothing happens.
            /// </summary>
            void Swing(System.Predicate<ItemDrop.ItemData> which)
            {
                if (h == null || pl == null) return;
                // GetAllItems is searched with the predicate, so the first match in inventory
                // order is used.
                ItemDrop.ItemData held = h.GetInventory().GetAllItems().Find(which);
                if (held == null) return;
                h.EquipItem(held);
                h.StartAttack(pl, false);
            }

            /// <summary>
            /// A dead or missing boss skips the whole move, caption included. A busy boss is waited
            /// on for up to six seconds in 0.2 s steps, then the move goes ahead anyway.
            /// </summary>
            IEnumerator Move(string caption, float seconds, Action act)
            {
                // Once the boss is dead, every remaining Move call passes by with no caption and
                // no wait.
                if (boss == null || boss.IsDead() || mind == null) yield break;
                // A move waits until the previous attack or move is over.
                float waited = 0f;
                // The boss counts as busy while it attacks, steps, beams, plants or hunts.
                while (waited < 6f && ((h != null && h.InAttack())
                    || mind.Stepping || mind.Beaming || mind.Planting || mind.Hunting))
                {
                    waited += 0.2f;
                    yield return new WaitForSeconds(0.2f);
                }
                Caption(caption);
                // An exception from the move is logged as a warning. It does not end the show, and
                // the move's wait still follows.
                try { act?.Invoke(); }
                catch (Exception e) { Plugin.Log?.LogWarning("[Mirror] show: " + e.Message); }
                yield return new WaitForSeconds(seconds);
            }

            /// <summary>
            /// God mode keeps the player alive through the whole show. Each failure shows a caption
            /// and removes this director.
            /// </summary>
            IEnumerator Start()
            {
                pl = Player.m_localPlayer;
                // the demonstration's player is spared.
                if (pl != null) pl.SetGodMode(true);
                // The 3.6 s wait lets the glass placed by Run grow before it is looked up.
                yield return new WaitForSeconds(3.6f);
                MirrorGlass glass = MirrorGlass.Nearest(Player.m_localPlayer.transform.position);
                MirrorPassage pass = glass != null ? glass.GetComponent<MirrorPassage>() : null;
                MirrorEncounter record = MirrorEncounter.Of(glass);
                if (pass == null || record == null)
                {
                    Caption("no mirror stands");
                    Destroy(gameObject);
                    yield break;
                }

                // The player is put before the glass and stepped through.
                pl.transform.position = glass.transform.position + glass.Normal * 1.2f;
                // The player is set 1.2 m out along the glass's normal. SyncTransforms commits the
                // move before the crossing.
                Physics.SyncTransforms();
                yield return new WaitForSeconds(0.3f);
                pass.Cross(pl);
                yield return new WaitForSeconds(1.0f);
                // The far side counts as open only when MirrorRoom.Active is set one second after
                // the crossing.
                MirrorRoom room = MirrorRoom.Active;
                if (room == null)
                {
                    Caption("the far side did not open");
                    Destroy(gameObject);
                    yield break;
                }
                // the room's own fight is switched off while the show runs.
                MirrorFight drill = room.GetComponent<MirrorFight>();
                // The room's own fight is disabled, so it cannot spawn waves while the show forces
                // the Reflection's moves.
                if (drill != null) drill.enabled = false;
                yield return new WaitForSeconds(1.5f);

                // The boss's spot is 6 m from the room centre, against the glass's normal.
                Vector3 at = room.Centre + (room.Glass != null ? room.Glass.Normal * -6f : Vector3.zero);
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float showg))
                    at.y = showg;
                // SeeSpit only plays the visible arrival at the boss's spot. The Reflection itself
                // is raised further down.
                if (drill != null) drill.SeeSpit("PoV_MirrorBoss", at, true);   // the cast, visibly
                // the boss's arrival sound and breath.
                MirrorSound.Play(MirrorSound.Boss, room.Centre);
                MirrorSound.Play(MirrorSound.BossBreath,
                    room.Glass != null ? room.Glass.Centre : room.Centre, 1f, 1f, 0.9f);
                yield return new WaitForSeconds(2f);

                // The Reflection is raised facing the player.
                GameObject prefab = ZNetScene.instance.GetPrefab("PoV_MirrorBoss");
                // The boss faces the player on the ground plane, or uses no rotation when the
                // player stands on its spot.
                Vector3 back = pl.transform.position - at;
                back.y = 0f;
                // The boss is lifted 0.2 m above the spot found.
                GameObject made = UnityEngine.Object.Instantiate(
                    prefab, at + Vector3.up * 0.2f,
                    back.sqrMagnitude > 0.01f ? Quaternion.LookRotation(back) : Quaternion.identity);
                // The Character, its Humanoid form and its MirrorBossMind are kept for the
                // helpers. Its ZDO is then marked with «pt.mirror.of» = 1.
                boss = made.GetComponent<Character>();
                h = boss as Humanoid;
                mind = made.GetComponent<MirrorBossMind>();
                // marked as the mirror's own.
                boss.m_nview.GetZDO().Set("pt.mirror.of", 1);
                // The boss is strengthened to the record's level, not the land's, then difficulty
                // is applied and health filled in that order.
                MirrorBoss.Strengthen(boss, record.Level, null);
                EnemyDifficulty.Ensure(boss);
                boss.SetHealth(boss.GetMaxHealth());
                // hunting, alert, and not despawning by day.
                MonsterAI ai = made.GetComponent<MonsterAI>();
                if (ai != null)
                {
                    ai.SetHuntPlayer(true);
                    ai.m_despawnInDay = false;
                    ai.m_attackPlayerObjects = false;
                    ai.SetAlerted(true);
                }
                // Manual leaves the boss's moves to the Force calls below. Fold(true) turns the
                // far side to its folded shape at once.
                if (mind != null) mind.Manual = true;     // the show owns the moves
                if (drill != null) drill.Fold(true);      // the far side's shape, from the first frame
                Caption(L.Id("enc.mirror.boss", "Your Reflection has found you"));
                // A frames run waits 2.5 s and then takes its opening frames. A plain run waits 5
                // s.
                bool snap = !string.IsNullOrEmpty(Shots);
                yield return new WaitForSeconds(snap ? 2.5f : 5f);
                // The opening frames step MirrorRoom.Debug through stages 1 to 7, skipping 6, with
                // one frame each. Debug is reset to 0 afterward.
                if (snap)
                {
                    yield return Frame(0f, "body-8m", 8f);
                    yield return null;
                    // Each stage gets 0.4 s and then two more frames after its frame, so the
                    // capture is written before the next stage.
                    for (int stage = 1; stage <= 7; stage++)
                    {
                        if (stage == 6) continue;
                        MirrorRoom.Debug = stage;
                        yield return new WaitForSeconds(0.4f);
                        Shot("stage-" + stage);
                        yield return null;
                        yield return null;
                    }
                    // Debug goes back to 0 before the body frames, so they show the normal look.
                    MirrorRoom.Debug = 0f;
                    yield return new WaitForSeconds(0.3f);
                    yield return Frame(0f, "sword-3m", 3f);
                    yield return Frame(0f, "sword-close-1.6m", 1.6f);
                    yield return Frame(0f, "body-12m", 12f);
                }

                // The moves - each its caption, and in a frames run its frames.
                yield return Move("Phase one, Glass: the sword", snap ? 3f : 6f, null);
                // A frames run uses shorter waits and takes its own frames and pauses between the
                // moves.
                yield return Move("Shard Fan: seven mirror shards in a fan", snap ? 1.3f : 6f, () => Swing(MirrorBoss.IsFan));
                yield return Frame(0f, "fan-windup", 9f);                  // its shards in flight
                yield return Frame(1f, "fan-shards", -1f);
                if (snap) yield return new WaitForSeconds(3f);

                // The step is forced through the mind. The fan and the wave are swung with a
                // matching item through Swing.
                yield return Move("Mirror Step: it sinks and rises behind you", snap ? 0.8f : 7f, () => mind.Force("step"));
                yield return Frame(0f, "step-sinking", -1f);
                yield return Frame(1.2f, "step-away", -1f);
                if (snap) yield return new WaitForSeconds(5f);

                // In a frames run, the player is walked into the first cloud found.
                yield return Move("Clouds of haze: walk into one - and out again", snap ? 2.5f : 16f, () => mind.Force("clouds"));
                if (snap)
                {
                    // The first cloud in MirrorHaze.All is used. If there is none, only a log line
                    // is written.
                    MirrorHaze.Haze cloud = null;
                    foreach (MirrorHaze.Haze x in MirrorHaze.All)
                        if (x != null && x.Kind == MirrorHaze.Kind.Cloud) { cloud = x; break; }
                    if (cloud != null)
                    {
                        // The player is placed 9 m from the cloud's centre on their own side, then
                        // 4.5 m, each time facing the centre.
                        Put(cloud.Centre + (pl.transform.position - cloud.Centre).normalized * 9f, cloud.Centre);
                        yield return new WaitForSeconds(0.8f);
                        Shot("cloud-9m");
                        Put(cloud.Centre + (pl.transform.position - cloud.Centre).normalized * 4.5f, cloud.Centre);
                        yield return new WaitForSeconds(0.8f);
                        Shot("cloud-4m");
                        // The player stands at the centre facing the boss. Frames follow at 1.5,
                        // 4, 6.5 and 8.2 s inside, and the log then shows the dread value and the
                        // inside flag.
                        Put(cloud.Centre, cloud.Centre + boss.transform.position - cloud.Centre);
                        yield return new WaitForSeconds(1.5f);
                        Shot("inside-1.5s");
                        yield return new WaitForSeconds(2.5f);
                        Shot("inside-4s");
                        yield return new WaitForSeconds(2.5f);
                        Shot("inside-6.5s");
                        yield return new WaitForSeconds(1.7f);
                        Shot("inside-8.2s");
                        Plugin.Log?.LogInfo("[Mirror] show: inside a cloud 6.5 s - dread " + MirrorHaze.Dread.ToString("0.00")
                            + ", inside " + MirrorHaze.Inside);
                        // The player leaves 9 m from the cloud on the side away from the boss. The
                        // «after» frame comes three seconds later.
                        Put(cloud.Centre + (boss.transform.position - cloud.Centre).normalized * -9f, boss.transform.position);
                        yield return new WaitForSeconds(3f);
                        Shot("after-cloud-3s");
                    }
                    else Plugin.Log?.LogInfo("[Mirror] show: no cloud stood for the frames");
                    yield return new WaitForSeconds(4f);
                }

                // The next two moves repeat the pattern with a second fan. The boss's health is
                // then lowered before the sword is planted.
                yield return Move("Shard Fan again", snap ? 3f : 6f, () => Swing(MirrorBoss.IsFan));
                // Health is set to 60% of the maximum before the first Crack, and to 30% before
                // the second.
                if (boss != null && !boss.IsDead()) boss.SetHealth(boss.GetMaxHealth() * 0.6f);
                // The Crack is followed by Slay, which waits 4 s in a frames run or 25 s
                // otherwise, then kills whatever the sword raised.
                yield return Move("Crack: the sword into the ground - untouchable until what its souls raised is slain", snap ? 2.5f : 12f, () => mind.Force("plant"));
                yield return Frame(0f, "plant-2.5s", 7f);
                yield return Frame(3f, "plant-souls-5.5s", -1f);
                if (snap) yield return new WaitForSeconds(5f);
                // Slay ends at once if the sword has already come out.
                yield return Slay(snap ? 4f : 25f);

                yield return Move("Images of the Reflection: the dim ones are not it", snap ? 2.5f : 6f, () => mind.Force("images"));
                yield return Frame(0f, "images", 10f);
                if (snap) yield return new WaitForSeconds(3f);

                yield return Move("Shatterwave: a ring of glass - jump it or block", snap ? 2.4f : 7f, () => Swing(MirrorBoss.IsWave));
                yield return Frame(0f, "wave-ring", 9f);
                if (snap) yield return new WaitForSeconds(4f);

                yield return Move("Reflection's Guard: strike it now and the blow comes back", snap ? 1.2f : 7f, () => mind.Force("guard"));
                yield return Frame(0f, "guard", 5f);
                if (snap) yield return new WaitForSeconds(5f);

                yield return Move("The Storm: it grows - keep to the edge", snap ? 3f : 24f, () => mind.Force("storm"));
                yield return Frame(0f, "storm-3s", 12f);
                yield return Frame(5f, "storm-8s", 16f);
                yield return Frame(8f, "storm-16s", 17f);
                yield return Frame(4f, "storm-away-20s", 17f);
                if (snap) yield return new WaitForSeconds(4f);

                yield return Move("Mirror Step again", 7f, () => mind.Force("step"));
                if (boss != null && !boss.IsDead()) boss.SetHealth(boss.GetMaxHealth() * 0.3f);
                yield return Move("Shattered: the sword into the ground again", snap ? 3f : 12f, () => mind.Force("plant"));
                // Slay is used after the second Crack as well, so the show never waits on a sword
                // left standing.
                yield return Slay(snap ? 4f : 25f);

                yield return Move("Glass Prison: eight spikes round you - break one", snap ? 1.5f : 9f, () => mind.Force("prison"));
                if (snap)
                {
                    Shot("prison-inside");
                    // Counts the prison spikes within 12 m of the player and logs the count.
                    int standing = MirrorBoss.SpikesStanding(pl.transform.position, 12f);
                    Plugin.Log?.LogInfo("[Mirror] show: prison spikes standing " + standing);
                    // The player is moved 6 m further from the boss, along the boss-to-player
                    // line, and faces back the way they came.
                    Vector3 outside = pl.transform.position
                        + (pl.transform.position - boss.transform.position).normalized * 6f;
                    Put(outside, pl.transform.position);
                    yield return new WaitForSeconds(0.8f);
                    Shot("prison-outside");
                    yield return new WaitForSeconds(5f);
                }

                // The beam gets 3.2 s in a frames run and 8 s otherwise, with a frame taken 10 m
                // from the boss.
                yield return Move("Beam of Glass: a sweep of 120 degrees", snap ? 3.2f : 8f, () => mind.Force("beam"));
                yield return Frame(0f, "beam", 10f);
                if (snap) yield return new WaitForSeconds(4f);

                // The hunt lasts 30 s in a plain run.
                yield return Move("The Hunt in the fog: listen for the swing - and find the spike", snap ? 3f : 30f, () => mind.Force("hunt"));
                if (snap)
                {
                    Shot("fog-3s");
                    // In a frames run the player approaches the anchor spike: 16, 10 and 5 m away,
                    // with a frame at each. The log then shows the distance and the spike's
                    // renderer report.
                    ZNetView anchor = mind != null ? mind.Anchor : null;
                    if (anchor != null && anchor.IsValid())
                    {
                        Vector3 spike = anchor.transform.position;
                        Vector3 step = pl.transform.position - spike;
                        step.y = 0f;
                        step = step.sqrMagnitude > 0.01f ? step.normalized : Vector3.forward;
                        // step points from the spike toward the player on the ground plane. If the
                        // player stands on the spike, world forward is used.
                        Put(spike + step * 16f, spike);
                        yield return new WaitForSeconds(0.8f);
                        Shot("anchor-16m");
                        Put(spike + step * 10f, spike);
                        yield return new WaitForSeconds(0.8f);
                        Shot("anchor-10m");
                        Put(spike + step * 5f, spike);
                        yield return new WaitForSeconds(0.8f);
                        Shot("anchor-5m");
                        MirrorBoss.Spike sp = anchor.GetComponent<MirrorBoss.Spike>();
                        Plugin.Log?.LogInfo("[Mirror] show: anchor at " + Vector3.Distance(pl.transform.position, spike).ToString("0.0")
                            + " m, renderers " + (sp != null ? sp.Report : "-"));
                    }
                    else Plugin.Log?.LogInfo("[Mirror] show: no anchor stood for the frames");
                    yield return new WaitForSeconds(6f);
                    Shot("hunt-9s");
                    yield return new WaitForSeconds(6f);
                }
                // a hunt still running: the spike breaks by itself.
                if (mind != null && mind.Hunting)
                {
                    Caption("The spike breaks by itself now, for the show");
                    // If the hunt is still running, its anchor spike takes a million blunt damage
                    // from the player through Destructible. This ends the hunt so the show can go
                    // on.
                    ZNetView spikeView = mind.Anchor;
                    if (spikeView != null && spikeView.IsValid())
                    {
                        // A spike without Destructible is not hit, and the show still waits 3 s
                        // after the caption.
                        Destructible d = spikeView.GetComponent<Destructible>();
                        HitData hit = new HitData();
                        hit.m_damage.m_blunt = 1000000f;
                        hit.m_point = spikeView.transform.position + Vector3.up;
                        hit.SetAttacker(pl);
                        if (d != null) d.Damage(hit);
                    }
                    yield return new WaitForSeconds(3f);
                }
                // A frame 8 m from the boss, taken once the hunt is over.
                yield return Frame(0f, "after-hunt", 8f);

                // The end: the Reflection falls and the glass is whole behind.
                yield return Move("Shatterwave once more", snap ? 3f : 7f, () => Swing(MirrorBoss.IsWave));
                // The caption shows even when the boss is already dead. The killing hit is given
                // only to a living boss.
                Caption("The end: the Reflection falls");
                // A near-billion-damage hit with the player as attacker ends the boss, whatever
                // its strength.
                if (boss != null && !boss.IsDead())
                {
                    HitData hit = new HitData();
                    hit.m_damage.m_damage = 999999999f;
                    hit.m_point = boss.transform.position;
                    hit.SetAttacker(pl);
                    boss.Damage(hit);
                }
                yield return new WaitForSeconds(snap ? 1.2f : 3f);
                if (snap)
                {
                    Shot("end");
                    yield return new WaitForSeconds(1.8f);
                }
                // Fold(false) puts the glass behind back together, and the last frame is taken 2.5
                // s later.
                if (drill != null) drill.Fold(false);   // the glass whole behind
                // This is the last frame. The director then shows the closing caption and removes
                // itself, so a new «pt_mirror show» starts a fresh one.
                yield return Frame(2.5f, "glass-back", -1f);
                Caption("Walk back out through the glass. pt_mirror show runs it again");
                // The drill stays disabled after the show ends. Only this director is removed.
                Destroy(gameObject);
            }
        }
    }
}
