/*
 * Handles where a hall-map run player is placed, how they leave a run, and what each loot source
 * in a cell holds and yields. Everything shared lives on the run's ZDO record: party, dead and
 * quit id lists, status and closed flag, plus per-cell counts, taken-bit masks and vein hit
 * tallies. A leave request goes from AskLeave to the server over LeaveRpc, where ServerLeave
 * updates the record and may fail the run. The server answers over LeftRpc, which fires the stored
 * callback. PlaceRewards writes a cell's counts, Loot checks and claims one slot, and Grant rolls
 * that slot's items locally through a seed built from the run, source, cell and index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using PassiveTree.Encounters.Halls;
using PassiveTree.Loot;

namespace PassiveTree.Encounters.HallMaps
{
    public partial class HallMapRun : MonoBehaviour
    {
        /// <summary>
        /// Tries the cell under the player, then the same cell's position offset 4 units on x and
        /// z, then the entry tries. It does so only while the player is living, the run is in Main
        /// or Lobby and the grid is built. Every other case, or a miss on all of these, falls back
        /// to the lobby tries with the second argument set to true.
        /// </summary>
        internal Vector3? SafePlace(Player me)
        {
            if (Living.Contains(me.GetPlayerID()))
            {
                if (Status == (int)S.Main || Status == (int)S.Lobby)
                {
                    if (gridBuilt)
                    {
                        PlacedCell at = Plan?.CellAt(Local(me.transform.position));
                        Vector3? s = at == null ? null : LandingAt(new[] { at.At, at.At + new Vector3(4f, 0f, 4f) }, false);
                        if (s != null) return s;
                        Vector3? p = LandingAt(Tries(Dest.Entry), false);
                        if (p != null) return p;
                    }
                }
            }
            return LandingAt(Tries(Dest.Lobby), true);
        }

        /// <summary>
        /// Each step of k moves nine slots further. A third party member (index 2) with k = 1 gets
        /// slot 11.
        /// </summary>
        internal Vector3 GraveSpot(long pid, int k) => GraveSpotAt(GravePlace(Party, pid) + k * 9);

        /// <summary>
        /// The first six party members each get their own slot 0–5. Anyone else shares slots 6–8 by
        /// pid modulo 3; the ulong cast keeps the remainder non-negative. A pid of 10 outside the
        /// party lands in slot 7.
        /// </summary>
        internal static int GravePlace(List<long> party, long pid)
        {
            int i = party.IndexOf(pid);
            if (i >= 0 && i < 6) return i;
            return 6 + (int)((ulong)pid % 3UL);
        }

        private Vector3 GraveSpotAt(int i)
        {
            Layout L = LobbyLayout(Theme);
            // Without a "grave" anchor, graves sit 4 units off the safe anchor on x and −4 on z.
            // The safe anchor itself defaults to (0, 0, −28).
            Vector3 anchor = L.Anchors.ContainsKey("grave") ? L.Anchor("grave", Vector3.zero)
                : L.Anchor("safe", new Vector3(0f, 0f, -28f)) + new Vector3(4f, 0f, -4f);
            // Slots form rows of three, 1.4 units apart. Slot 4 is column 1, row 1, giving an
            // offset of (1.4, 0, 1.4); slot 11 is column 2, row 3.
            Vector3 guess = World(HallMapPlan.Lobby + anchor + new Vector3(i % 3 * 1.4f, 0f, i / 3 * 1.4f));
            // Casts down 5 units from 2 above the guess, against SolidMask only and ignoring
            // triggers. A hit puts the grave 0.6 above the ground; a miss raises the guess by 0.8.
            return Physics.Raycast(guess + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 5f, SolidMask, QueryTriggerInteraction.Ignore)
                ? hit.point + Vector3.up * 0.6f : guess + Vector3.up * 0.8f;
        }

        /// <summary>
        /// Built from the theme's lobby layout arrival point, lifted 0.4 so the spawn does not
        /// start inside the floor.
        /// </summary>
        public Vector3 LobbySpawnWorld => World(HallMapPlan.Lobby + Arrive(LobbyLayout(Theme)) + Vector3.up * 0.4f);

        /// <summary>
        /// True only for an open record in Lobby or Main status whose party list holds pid and
        /// whose dead and quit lists do not. A null record counts as finished.
        /// </summary>
        internal static bool Unfinished(ZDO r, long pid)
        {
            if (r == null || r.GetBool(KClosed, false)) return false;
            int v = r.GetInt(KStatus, 0);
            if (v != (int)S.Lobby && v != (int)S.Main) return false;
            return Ids(r.GetString(KParty, "")).Contains(pid) && !Ids(r.GetString(KDead, "")).Contains(pid)
                && !Ids(r.GetString(KQuit, "")).Contains(pid);
        }

        /// <summary>
        /// Needs a non-empty list: theme and level come from the first run only, and the level is
        /// raised to at least 1. Runs "A" and "B" with theme 2 and level 0 give "leave:A,B|2|1".
        /// </summary>
        private static string LeaveAsk(List<ZDO> runs)
        {
            ZDO first = runs[0];
            string ids = string.Join(",", runs.Select(x => x.GetString(KRun, "")));
            return "leave:" + ids + "|" + first.GetInt(KTheme, 0).ToString(CultureInfo.InvariantCulture)
                + "|" + Mathf.Max(1, first.GetInt(KLvl, 1)).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// leave is the comma-separated set of run ids the player has already been asked about.
        /// With open runs A and B at other gates, leave "A" still prompts for B alone. Leave "A,B"
        /// removes the player from both and returns null, as does having no open runs elsewhere.
        /// </summary>
        private static string LeaveOthers(List<ZDO> recs, string gate, long pid, string leave)
        {
            List<ZDO> mine = recs.Where(r => r.GetString(KGateId, "") != gate && Unfinished(r, pid)).ToList();
            if (mine.Count == 0) return null;
            HashSet<string> asked = new HashSet<string>((leave ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            List<ZDO> fresh = mine.Where(r => !asked.Contains(r.GetString(KRun, ""))).ToList();
            if (fresh.Count > 0) return LeaveAsk(fresh);
            foreach (ZDO r in mine) ServerLeave(r, pid, "вход через другие врата " + gate);
            return null;
        }

        /// <summary>
        /// The Unfinished check rejects players who already quit or died, so the quit list never
        /// gets a duplicate. Ownership is taken before any write. Survivors are counted after pid
        /// joins the quit list, so the last survivor leaving fails the run instead of announcing
        /// the departure.
        /// </summary>
        internal static bool ServerLeave(ZDO rec, long pid, string why)
        {
            if (!Unfinished(rec, pid)) return false;
            if (!rec.IsOwner()) rec.SetOwner(ZDOMan.GetSessionID());
            List<long> quit = Ids(rec.GetString(KQuit, "")); quit.Add(pid); rec.Set(KQuit, Join(quit));
            List<long> dead = Ids(rec.GetString(KDead, ""));
            List<long> living = Ids(rec.GetString(KParty, "")).Where(x => !dead.Contains(x) && !quit.Contains(x)).ToList();
            Plugin.Log?.LogInfo($"[Чертоги/карты] забег {rec.GetString(KRun, "")}: {pid} покинул его ({why}), живых осталось {living.Count}");
            if (living.Count == 0) ServerFail(rec, "все живые ушли");
            else Tell(rec, "left:" + NameIn(rec, pid));
            rec.DataRevision += ServerLead;
            return true;
        }

        /// <summary>
        /// Crashed status plus the closed flag make Unfinished false for every player afterwards,
        /// so later leave requests are refused. Purge is skipped when the record has no run id.
        /// </summary>
        private static void ServerFail(ZDO rec, string why)
        {
            string run = rec.GetString(KRun, "");
            rec.Set(KStatus, (int)S.Crashed); rec.Set(KClosed, true);
            if (run.Length > 0) Purge(run);
            RemoveLive(rec);
            Tell(rec, "lost");
            Plugin.Log?.LogInfo($"[Чертоги/карты] забег {run} провален ({why})");
        }

        private static void Tell(ZDO rec, string text)
        {
            if (ZRoutedRpc.instance == null) return;
            // Sent to every peer (target 0) on the record's uid. The write order must match what
            // the FxRpc handler reads, with text last and null turned into an empty string.
            ZPackage p = new ZPackage(); p.Write(0); p.Write(Vector3.zero); p.Write(0f); p.Write(5f); p.Write(text ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, rec.m_uid, FxRpc, p);
        }

        /// <summary>
        /// Entries are split on ';' and then on the first ':' only, so a name may itself contain
        /// colons. Blank names are skipped, and a missing name falls back to NameOf and then to
        /// "?".
        /// </summary>
        private static string NameIn(ZDO rec, long pid)
        {
            string id = pid.ToString(CultureInfo.InvariantCulture);
            foreach (string pair in rec.GetString(KNames, "").Split(';'))
            {
                string[] bits = pair.Split(new[] { ':' }, 2);
                if (bits.Length == 2 && bits[0] == id && bits[1].Trim().Length > 0) return bits[1];
            }
            string shared = NameOf(pid);
            return shared.Length > 0 ? shared : "?";
        }

        /// <summary>
        /// A request from this same session passes when there is no local player or the local
        /// player's id equals pid. Remote senders must have a known peer.
        /// </summary>
        internal static bool SenderIs(long sender, long pid)
        {
            if (!ZNet.instance) return false;
            if (sender == ZDOMan.GetSessionID()) return Player.m_localPlayer == null || Player.m_localPlayer.GetPlayerID() == pid;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null) return false;
            ZDO cz = ZDOMan.instance.GetZDO(peer.m_characterID);
            // The sender fails when their character record can't be found. If it is found, its
            // player id must match.
            return cz != null && cz.GetLong(ZDOVars.s_playerID, 0L) == pid;
        }

        private static void RegisterLeave()
        {
            // Registers at most once per ZRoutedRpc instance. A new instance compares unequal by
            // reference, so the handlers are registered again on it.
            if (ZRoutedRpc.instance == null || ReferenceEquals(leaveRegistered, ZRoutedRpc.instance)) return;
            leaveRegistered = ZRoutedRpc.instance;
            // Runs only on the server, which returns before replying at all when it is not the
            // server. The read order (uid, run id, player id) must match AskLeave's writes. A
            // leave goes through only when the record's run id matches and the sender really is
            // that player.
            ZRoutedRpc.instance.Register<ZPackage>(LeaveRpc, (long sender, ZPackage pkg) =>
            {
                bool done = false;
                try
                {
                    if (!ZNet.instance || !ZNet.instance.IsServer()) return;
                    ZDOID uid = pkg.ReadZDOID();
                    string run = pkg.ReadString();
                    long pid = pkg.ReadLong();
                    ZDO rec = ZDOMan.instance.GetZDO(uid);
                    if (rec != null && rec.GetString(KRun, "") == run && SenderIs(sender, pid))
                        done = ServerLeave(rec, pid, "из лобби");
                }
                catch (Exception e) { LogOnce.Say("[Чертоги/карты]", "уход из забега: " + e.Message, true); }
                // The reply goes back even after an exception, in which case it carries false.
                ZPackage ok = new ZPackage(); ok.Write(done);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, LeftRpc, ok);
            });
            ZRoutedRpc.instance.Register<ZPackage>(LeftRpc, (long sender, ZPackage pkg) =>
            {
                bool stayed = pkg.ReadBool();
                // The callback is taken and cleared before it is invoked, so each request's
                // callback runs at most once; a second reply finds null.
                Action<bool> done = leaveDone; leaveDone = null;
                done?.Invoke(stayed);
            });
        }

        /// <summary>
        /// MayLeave is true only for a valid run in which pid is still an unfinished member.
        /// </summary>
        public bool MayLeave(long pid) => Valid && Unfinished(Z, pid);

        /// <summary>
        /// Handlers are registered first so the LeftRpc reply can be received. Only one callback is
        /// held at a time, so a second call before the reply replaces the first. Invalid state
        /// answers false at once without contacting the server.
        /// </summary>
        public void AskLeave(Action<bool> done)
        {
            RegisterLeave();
            Player me = Player.m_localPlayer;
            if (!Valid || me == null || ZRoutedRpc.instance == null) { done?.Invoke(false); return; }
            leaveDone = done;
            ZPackage p = new ZPackage();
            p.Write(Z.m_uid); p.Write(RunId); p.Write(me.GetPlayerID());
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), LeaveRpc, p);
        }

        /// <summary>
        /// Forge and any source not listed map to "fg". This key prefixes both the per-cell count
        /// and, with "m" added, its taken mask.
        /// </summary>
        internal static string KeyOf(Src s) => s == Src.Breakable ? "brk" : s == Src.Urn ? "urn" : s == Src.Vein ? "vn"
            : s == Src.Rack ? "rk" : s == Src.Chest ? "ch" : "fg";

        internal static string AnchorOf(Src s) => s == Src.Breakable ? "breakable" : s == Src.Urn ? "urn" : s == Src.Vein ? "vein"
            : s == Src.Rack ? "rack" : s == Src.Chest ? "chest" : "forge";

        /// <summary>
        /// Zero when there is no record or the cell has no value for that source.
        /// </summary>
        public int Count(int cell, Src s) => Z?.GetInt(C(cell, KeyOf(s)), 0) ?? 0;
        public bool Taken(int cell, Src s, int i) => Bit(C(cell, KeyOf(s) + "m"), i);

        /// <summary>
        /// Racks in "monoliths" cells use monolith anchors instead of rack anchors. Anchors are
        /// filtered by their tags against the cell's context.
        /// </summary>
        internal List<Layout.AnchorRow> Slots(PlacedCell cell, Src s) => HallMapLayouts.CellOf(cell).AnchorsWhere(
            s == Src.Rack && RuleOf(cell) == "monoliths" ? "monolith" : AnchorOf(s), t => HallMapTags.Anchor(t, cell.Ctx));

        /// <summary>
        /// Seeded from the run id and cell index, so the same cell always gets the same breakable
        /// count of 3–5. For example, a Burial room with a Racks affix of 1.4 gets urn 6 and rack 1
        /// + 1 = 2.
        /// </summary>
        internal void PlaceRewards(PlacedCell cell)
        {
            int Cap(Src s) => Slots(cell, s).Count;
            ZDO r = Z;
            Affx aff = Affixes;
            System.Random ord = new System.Random(PassiveTree.Loot.LootDrops.SeedOf(RunId + ":rewards:" + cell.Index));
            int chest = 0, rack = 0, vein = 0, urn = 0, forge = 0, brk = 3 + ord.Next(0, 3);
            switch (cell.Room.Type)
            {
                case RoomType.Armory: rack = 3; chest = 1; break;
                case RoomType.Treasury: chest = 3; break;
                case RoomType.Forge: forge = 2; chest = 1; break;
                case RoomType.OreHall: vein = 3; break;
                case RoomType.Burial: urn = 6; rack = 1; break;
                case RoomType.BossRoom: chest = 2; break;
                case RoomType.Cartographer: chest = 2 + ord.Next(0, 2); break;
                case RoomType.Gemcutter: chest = 2; break;
                default: chest = 1; break;
            }
            // Blight cells override the room: three chests and no racks or urns.
            if (RuleOf(cell) == "blight")
            {
                chest = 3;
                rack = 0; urn = 0;
            }
            // In blessed cells the chest and rack counts and masks are left untouched, whatever
            // earlier writes put there.
            bool blessed = r.GetInt(C(cell.Index, "pre"), 0) == 1;
            rack += Mathf.RoundToInt(aff.Racks); vein += Mathf.RoundToInt(aff.Veins);
            foreach ((Src s, int want) in new[] { (Src.Chest, chest), (Src.Rack, rack), (Src.Vein, vein), (Src.Urn, urn),
                (Src.Forge, forge), (Src.Breakable, brk) })
            {
                if (blessed && (s == Src.Chest || s == Src.Rack)) continue;
                // Each count is clamped to between 0 and the smaller of 62 and the number of
                // matching anchor slots. Its mask is reset so every slot starts untaken.
                r.Set(C(cell.Index, KeyOf(s)), Mathf.Clamp(want, 0, Mathf.Min(62, Cap(s))));
                r.Set(C(cell.Index, KeyOf(s) + "m"), 0L);
            }
            r.Set(C(cell.Index, "vh"), "");
        }

        /// <summary>
        /// A claim needs pid in the party, a run that has not crashed, a plan, and a Ready cell or
        /// one allowed early by SpecialEarly. The boss cell permits chests only, and idx must be
        /// below the placed count.
        /// </summary>
        private bool Loot(Act act, int cell, int idx, long pid, out string payload)
        {
            payload = "";
            if (!Party.Contains(pid) || Status == (int)S.Crashed) return false;
            HallMapPlan plan = Plan; if (plan == null) return false;
            bool bossCell = cell == plan.BossIndex;
            if (CellState(cell) != (int)Cells.Ready && !SpecialEarly(cell)) return false;
            Src s = act == Act.Hit ? Src.Breakable : act == Act.Urn ? Src.Urn : act == Act.Forge ? Src.Forge
                : act == Act.Take ? Src.Rack : act == Act.Open ? Src.Chest : Src.Vein;
            if (bossCell && s != Src.Chest) return false;
            if (idx < 0 || idx >= Count(cell, s)) return false;
            if (s == Src.Vein)
            {
                if (Taken(cell, s, idx)) return false;
                // Vein hits are kept per cell as "index:count" pairs joined by commas under "vh".
                Dictionary<int, int> hits = HallsRun.Counts(Z.GetString(C(cell, "vh"), ""));
                hits.TryGetValue(idx, out int n); n++; hits[idx] = n;
                Z.Set(C(cell, "vh"), string.Join(",", hits.Select(kv => kv.Key.ToString() + ":" + kv.Value)));
                // A vein takes five hits. Hits one to four return "hit"; the fifth sets the vein's
                // taken bit and returns "done".
                if (n < 5) { payload = "hit"; return true; }
                TakeBit(C(cell, "vnm"), idx);
                payload = "done"; return true;
            }
            // SpecialMay can refuse with a reason, which is handed back as the payload.
            if (!SpecialMay(cell, s, idx, out string why)) { payload = why; return false; }
            // The claim fails when TakeBit reports the slot could not be taken.
            if (!TakeBit(C(cell, KeyOf(s) + "m"), idx)) return false;
            payload = "ok"; return true;
        }

        // предмет с бросового префаба
        private static ItemDrop.ItemData Stack(GameObject go, int n)
        {
            // The clone is changed, not the prefab's own data. The stack is clamped to between 1
            // and the item's maximum, so asking for 6 of a max-5 item gives 5.
            ItemDrop.ItemData it = go.GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = go; it.m_stack = Mathf.Clamp(n, 1, it.m_shared.m_maxStackSize); return it;
        }

        // предметы для сундука, урны или месторождения, материалы с месторождений или монеты
        internal List<ItemDrop.ItemData> Roll(Src s, int cell, int idx, Vector3 at)
        {
            Player player = Player.m_localPlayer;
            Affx aff = Affixes;
            // The map's level is used when a map is set, otherwise the run's Level.
            int lv = Map?.Level ?? Level;
            HallMapPlan P0 = Plan;
            bool boss = P0 != null && cell == P0.BossIndex;
            // The boss cell always rolls as BossRoom. A missing cell or room falls back to the
            // default room type.
            RoomType room = boss ? RoomType.BossRoom : (P0?.Cell(cell)?.Room?.Type ?? default(RoomType));
            // The seed depends only on run, source, cell and index, so the same slot rolls the
            // same items on every client.
            System.Random ord = new System.Random(PassiveTree.Loot.LootDrops.SeedOf(RunId + ":" + s + ":" + cell + ":" + idx));
            string src = "hmap:" + RunId + ":" + s + ":" + cell + ":" + idx;
            // Affix values are percents: a Gold affix of 50 gives a coin multiplier of 1.5.
            float q = aff.ChestQty / 100f, qual = aff.Rarity / 100f, coin = 1f + aff.Gold / 100f;
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
            if (s == Src.Chest)
            {
                EncounterLoot.Kind kind; int count = 1;
                if (boss)
                {
                    // Boss chests cycle weapons, armour, mixed and currency by index. A negative
                    // Tier still leaves a count of 2.
                    kind = new[] { EncounterLoot.Kind.Weapons, EncounterLoot.Kind.Armour, EncounterLoot.Kind.Mixed, EncounterLoot.Kind.Currency }[idx % 4];
                    count = 2 + Mathf.Max(0, Tier);
                    qual += 0.3f;
                }
                else if (RuleAt(cell) == "rare-keeper")
                {
                    kind = idx % 2 == 0 ? EncounterLoot.Kind.Accessories : EncounterLoot.Kind.SkillGems;
                    count = 2; qual += 0.2f; coin *= 2f;
                }
                else if (RuleAt(cell) == "blight")
                {
                    // Blight chests return here with their own corrupted roll. They skip the
                    // shared roll and the coin bonus below, and only chest 0 adds the visage.
                    LootDrops.Context bc = EncounterLoot.Context(player, src, at, lv, q, qual + 0.2f, "dungeon-chest");
                    bc.Corrupted = true;
                    items.AddRange(EncounterLoot.Roll(KindFor(idx % 2 == 0 ? EncounterLoot.Kind.Accessories : EncounterLoot.Kind.Armour, player, lv), bc, 2, ord));
                    LootDrops.Reward unique = LootDrops.SourceUnique("corrupted", lv, ord, K("hmap.blight-unique"));
                    if (unique != null) items.AddRange(LootDrops.Materialize(bc, new List<LootDrops.Reward> { unique }, ord));
                    if (idx == 0)
                    {
                        GameObject vis = LootDrops.ItemPrefab(MonolithBoss.Morgrim.Visage);
                        if (vis != null) items.Add(Stack(vis, 1));
                    }
                    LootDrops.Unfiltered(items);
                    return items;
                }
                else switch (room)
                {
                    case RoomType.BossRoom:
                        kind = new[] { EncounterLoot.Kind.Weapons, EncounterLoot.Kind.Armour, EncounterLoot.Kind.Mixed }[idx % 3];
                        count = 2; qual += 0.2f; break;
                    case RoomType.Treasury:
                        kind = new[] { EncounterLoot.Kind.Mixed, EncounterLoot.Kind.Weapons, EncounterLoot.Kind.Armour, EncounterLoot.Kind.Currency }[idx % 4];
                        count = 2; break;
                    case RoomType.Armory: kind = idx % 2 == 0 ? EncounterLoot.Kind.Weapons : EncounterLoot.Kind.Armour; break;
                    case RoomType.Forge: case RoomType.OreHall: kind = EncounterLoot.Kind.Materials; break;
                    case RoomType.Gemcutter: kind = EncounterLoot.Kind.SkillGems; count = 2; break;
                    case RoomType.Burial: kind = EncounterLoot.Kind.Accessories; break;
                    case RoomType.Cartographer:
                    {
                        // Falls back to the chest's own position when no gate is set, with height
                        // zeroed. The shared roll below then runs with count 0.
                        Vector3 hub = Gate != Vector3.zero ? Gate : at;
                        hub.y = 0f;
                        ItemDrop.ItemData m = EncounterLoot.MapMaker != null ? EncounterLoot.MapMaker(lv, hub, ord) : null;
                        if (m != null) items.Add(m);
                        kind = EncounterLoot.Kind.Mixed; count = 0; break;
                    }
                    default: kind = EncounterLoot.Kind.Mixed; break;
                }
                LootDrops.Context ctx = EncounterLoot.Context(player, src, at, lv, q, qual, "dungeon-chest");
                items.AddRange(EncounterLoot.Roll(KindFor(kind, player, lv), ctx, count, ord));
                // Coins are added for the boss cell, Treasury, BossRoom and rare-keeper cells, at
                // 2× for the boss and 1.5× otherwise, each times the gold multiplier.
                if (boss || room == RoomType.Treasury || room == RoomType.BossRoom || RuleAt(cell) == "rare-keeper")
                {
                    ItemDrop.ItemData gold = EncounterLoot.Coins(lv, (boss ? 2f : 1.5f) * coin, ord);
                    if (gold != null) items.Add(gold);
                }
            }
            else if (s == Src.Rack)
            {
                if (RuleAt(cell) == "monoliths")
                {
                    // Monolith racks give two mixed items, one currency, a chance at a unique and
                    // always try to add the visage.
                    LootDrops.Context mc = EncounterLoot.Context(player, src, at, lv, q, qual + 0.2f, "dungeon-chest");
                    mc.Monolith = true;
                    items.AddRange(EncounterLoot.Roll(KindFor(EncounterLoot.Kind.Mixed, player, lv), mc, 2, ord));
                    items.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Currency, mc, 1, ord));
                    LootDrops.Reward unique = LootDrops.SourceUnique("monolith", lv, ord, Tunables.Of("monolith.unique-chance"));
                    if (unique != null) items.AddRange(LootDrops.Materialize(mc, new List<LootDrops.Reward> { unique }, ord));
                    GameObject vis = LootDrops.ItemPrefab("PT_FirstWardenVisage");
                    if (vis != null) items.Add(Stack(vis, 1));
                }
                else if (RuleAt(cell) == "rune-racks")
                {
                    LootDrops.Context rc = EncounterLoot.Context(player, src, at, lv, q, qual, "dungeon-rack");
                    // One currency item, with a 35% chance of a second; coins come with a further
                    // 50% chance.
                    items.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Currency, rc, 1 + (ord.NextDouble() < 0.35 ? 1 : 0), ord));
                    if (ord.NextDouble() < 0.5)
                    {
                        ItemDrop.ItemData gold = EncounterLoot.Coins(lv, 0.5f * coin, ord);
                        if (gold != null) items.Add(gold);
                    }
                }
                else
                {
                    EncounterLoot.Kind kind = (room == RoomType.Armory || room == RoomType.Burial)
                        ? (idx % 2 == 0 ? EncounterLoot.Kind.Weapons : EncounterLoot.Kind.Armour)
                        : EncounterLoot.Kind.Accessories;
                    // Ordinary racks roll one item with the quantity bonus forced to 0.
                    LootDrops.Context ctx = EncounterLoot.Context(player, src, at, lv, 0f, qual, "dungeon-rack");
                    items.AddRange(EncounterLoot.Roll(KindFor(kind, player, lv), ctx, 1, ord));
                }
            }
            else if (s == Src.Urn)
            {
                // About a 60% chance of anything. Within that, 35% coins, 35% currency and 30%
                // materials.
                if (ord.NextDouble() <= 0.6)
                {
                    LootDrops.Context uc = EncounterLoot.Context(player, src, at, lv, 0f, qual, "dungeon-breakable");
                    double k = ord.NextDouble();
                    if (k < 0.35) { ItemDrop.ItemData gold = EncounterLoot.Coins(lv, 0.6f * coin, ord); if (gold != null) items.Add(gold); }
                    else if (k < 0.7) items.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Currency, uc, 1, ord));
                    else items.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Materials, uc, 1, ord));
                }
            }
            else if (s == Src.Breakable)
            {
                // The drop chance comes from the halls tunable. Within a drop, 45% materials, 25%
                // coins and 30% currency.
                if (ord.NextDouble() < HallsDefs.K("halls.breakable"))
                {
                    LootDrops.Context bc = EncounterLoot.Context(player, src, at, lv, 0f, qual, "dungeon-breakable");
                    double k = ord.NextDouble();
                    if (k < 0.45) items.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Materials, bc, 1, ord));
                    else if (k < 0.7) { ItemDrop.ItemData gold = EncounterLoot.Coins(lv, 0.5f * coin, ord); if (gold != null) items.Add(gold); }
                    else items.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Currency, bc, 1, ord));
                }
            }
            else if (s == Src.Forge)
            {
                // The last alloy the player can forge counts as the best and gives 3–6. When more
                // than one qualifies, a support alloy chosen among the others gives 2–4.
                List<(int, string)> can = Alloys.Where(alloy => CanForge(alloy, player, lv)).ToList();
                if (can.Count > 0)
                {
                    var best = can[can.Count - 1];
                    items.Add(Stack(LootDrops.ItemPrefab(best.Item2), 3 + ord.Next(0, 4)));
                    if (can.Count > 1)
                    {
                        var support = can[ord.Next(can.Count - 1)];
                        items.Add(Stack(LootDrops.ItemPrefab(support.Item2), 2 + ord.Next(0, 3)));
                    }
                }
            }
            else// Src.Vein
            {
                // чем вглубь, тем ценнее жила: свой запас месторождений на каждый уровень
                List<(string, int, int, int)> ores = HallsLoot.Ores(lv);
                // The last ore entry counts as the best. Amounts run inclusively from Item3 to
                // Item4, so (…, 2, 4) gives 2, 3 or 4.
                if (ores.Count > 0)
                {
                    var best = ores[ores.Count - 1];
                    GameObject go = LootDrops.ItemPrefab(best.Item1);
                    if (go != null) items.Add(Stack(go, ord.Next(best.Item3, best.Item4 + 1)));
                    // The 35% support ore is drawn from every entry except the last.
                    if (ores.Count > 1 && ord.NextDouble() < 0.35)
                    {
                        var support = ores[ord.Next(ores.Count - 1)];
                        GameObject go2 = LootDrops.ItemPrefab(support.Item1);
                        if (go2 != null) items.Add(Stack(go2, ord.Next(support.Item3, support.Item4 + 1)));
                    }
                }
            }
            LootDrops.Unfiltered(items);
            return items;
        }

        // дроп локально и сразу
        internal void Grant(Src s, int cell, int idx, Vector3 at)
        {
            // An empty roll plays only the small destruction effect. Otherwise the items spawn 0.6
            // above the source with the spawn effect.
            List<ItemDrop.ItemData> got = Roll(s, cell, idx, at);
            if (got.Count == 0) { Fx("vfx_corpse_destruction_small", at); return; }
            LootDrops.SpawnFresh(at + Vector3.up * 0.6f, got);
            Fx("vfx_spawn_small", at);
        }
    }
}
