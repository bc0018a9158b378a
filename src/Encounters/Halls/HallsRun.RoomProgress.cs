/*
 * Runs one hall run's rooms and handles what players ask of the run's owner, keeping all shared
 * state in the run's ZDO as keyed values, comma- or semicolon-joined id lists and 63-bit
 * taken-masks. A client calls Ask, which packs an action with two integers and a ticket and sends
 * it by RPC; the owner's OnAsk decodes it, runs Handle and replies so OnReply can fire the stored
 * callback. Handle covers votes, deaths, quits, retreats, loot, vault, altar and trial actions,
 * and each checks run status and room phase first. Rooms move through StartRoom, then Complete
 * (with Victory on the boss node), then GoThrough to the next door, or Abandon back along the
 * path.
 */
using PassiveTree.Encounters;
using PassiveTree.Loot;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace PassiveTree.Encounters.Halls
{
    // Один забег. Решения принимает владелец записи забега, остальные шлют ему запросы.
    public partial class HallsRun : MonoBehaviour
    {
        // Голоса. Побеждает выбор с наибольшим числом голосов; при ничьей решает
        // голос инициатора, если он среди лидеров, иначе наименьший номер.
        private static int Winner(IEnumerable<int> votes, int initiatorVote)
        {
            // Negative votes are dropped before counting. Example: votes 2,0,2,0,1 with initiator
            // vote 0 give counts 2→2, 0→2, 1→1, so 0 and 2 tie and 0 wins; with initiator vote 1
            // the lowest tied choice, 0, wins. No valid votes gives -1.
            var tally = votes.Where(v => v >= 0)
                .GroupBy(v => v).Select(x => (vote: x.Key, n: x.Count())).ToList();
            if (tally.Count == 0) return -1;
            int top = tally.Max(x => x.n);
            var tied = tally.Where(x => x.n == top).Select(x => x.vote).OrderBy(x => x).ToList();
            return tied.Contains(initiatorVote) ? initiatorVote : tied[0];
        }

        /// <summary>
        /// door is an index into Doors(), not a node id. If deals are on offer, one must be settled
        /// by vote before the party may leave; otherwise payload "oath-first" explains the refusal.
        /// </summary>
        private bool GoThrough(int door, long pid, out string payload)
        {
            payload = "";
            ZDO z = Z;
            var doors = Doors();
            if (door < 0 || door >= doors.Count) return false;

            if (Offered.Count > 0)
            {
                var votes = Votes();
                var living = Living;
                // Only votes from living players whose deal index is within the current offer
                // count are counted.
                var choices = votes.Where(kv => kv.Value.Item1 >= 0 && kv.Value.Item1 < Offered.Count
                                                && living.Contains(kv.Key)).Select(kv => kv.Value.Item1).ToList();
                if (choices.Count == 0) { payload = "oath-first"; return false; }
                int pick;
                pick = Winner(choices,
                             votes.TryGetValue(Initiator, out var boss) ? boss.Item1 : -1);
                if (pick < 0) { payload = "oath-first"; return false; }
                // The winning offer is appended to the run's deal list, which is rewritten in
                // full.
                var dealt = Deals; dealt.Add(Offered[pick]);
                z.Set(KDeals, Deal.Join(dealt));
            }

            // Offers, votes and the go timer are cleared before StartRoom, so the new room begins
            // with no open vote.
            z.Set(KOffers, "");
            z.Set(KVotes, "");
            SetT(KGo, 0);
            StartRoom(doors[door], Present());
            return true;
        }

        // Тестовый прогон: владелец ставит маршрут и сразу запускает
        // отряд из одного игрока в заданную комнату.
        internal void TestStage(Route r, int node, long pid, string name)
        {
            if (Z is not ZDO z) return;
            // The owner writes the run state, so a non-owner claims ownership before rewriting it.
            if (!nview.IsOwner()) nview.ClaimOwnership();
            ClearMobs();
            pending.Clear();
            z.Set(KRoute, r.Encode());
            // Status is set active before StartRoom, so StartRoom skips its branch that forms the
            // party from players in the start lobby and keeps this single-player party.
            z.Set(KStatus, HallsRun.Active);
            // В прогоне только этот игрок.
            z.Set(KParty, pid.ToString(CultureInfo.InvariantCulture));
            z.Set(KNames, pid.ToString(CultureInfo.InvariantCulture) + ":" + name);
            z.Set(KDead, ""); z.Set(KQuit, ""); z.Set(KDeals, ""); z.Set(KOffers, ""); z.Set(KVotes, "");
            z.Set(KWon, false); z.Set(KLeft, ""); z.Set(KGone, "");
            // The node is set to -1 and the path to empty, so StartRoom's path becomes just the
            // test node.
            z.Set("h.path", ""); z.Set(KCharge, 0f);
            z.Set(KNode, -1);
            z.Set(KPhase, HallsRun.PLobby);
            StartRoom(node, Present());
        }

        // Двери из текущей комнаты, кроме уже оставленных комнат.
        public List<int> Doors()
        {
            var route = Route;
            if (route == null) return new List<int>();
            // Rooms the party has already abandoned are never offered again as doors, even from a
            // different room.
            var gone = Ids(Z?.GetString(KGone, "")).Select(x => (int)x).ToList();
            return route.NextOf(Node).Where(n => !gone.Contains(n)).ToList();
        }

        // Комнату покинули все живые: она попадает в список ушедших,
        // отряд возвращается к предыдущему узлу пути.
        private void Abandon()
        {
            // left is the node being given up; it is read before KNode is overwritten.
            ZDO z = Z; int left = Node;
            ClearMobs();
            pending.Clear();
            var path = Ids(z.GetString("h.path", "")).Select(x => (int)x).ToList();
            // StartRoom appends each node to the path, so its last entry is the current room and
            // the one before it is where the party came from. Example: path "3,5,8" gives back 5,
            // adds 8 to the gone list and leaves path "3,5"; a one-entry path gives back -1.
            int back = path.Count >= 2 ? path[path.Count - 2] : -1;
            z.Set(KGone, z.GetString(KGone, "") + (z.GetString(KGone, "").Length > 0 ? "," : "") + left);
            if (path.Count > 0) path.RemoveAt(path.Count - 1);
            z.Set("h.path", string.Join(",", path));
            z.Set(KNode, back);
            z.Set(KPhase, HallsRun.PLobby);
            z.Set(KOffers, "");
            z.Set(KVotes, "");
            SetT(KGo, 0);
            z.Set(KLeft, "");
            // The sequence counter changes on every room entry and every retreat, so each visit
            // gets its own sequence number.
            z.Set(KSeq, z.GetInt(KSeq) + 1);
            // Дверей не осталось - забег проигран.
            if (Doors().Count == 0)
            {
                z.Set(KStatus, HallsRun.Failed);
                Broadcast(HallsRun.FxKind.Message, Vector3.zero, 0, 5f, "no-way-on");
            }
            else Broadcast(HallsRun.FxKind.Message, Vector3.zero, 0, 4f, "room-abandoned");
            // Doors() is evaluated again here after KNode was moved back, so it lists the doors
            // from the previous node.
            Plugin.Log?.LogInfo($"[Чертоги] забег {Id}: комната {left} оставлена всем отрядом, назад к узлу {back}, дверей {Doors().Count}");
        }

        /// <summary>
        /// Enters a room for the present players: it sweeps the last room's leftovers, forms the
        /// party on the first entry, then resets all per-room state and sets up the breakable
        /// count.
        /// </summary>
        private void StartRoom(int node, List<Player> present)
        {
            ZDO z = Z;
            // Перед новой комнатой убираются остатки прежней.
            try
            {
                int reaped = HallsSweep.ClearSet(this, RoomAt, HallsRooms.Kind.Room, mobs: false);
                if (reaped > 0) Plugin.Log?.LogInfo($"[Чертоги] комната убрана перед новой: {reaped}");
            }
            catch (Exception e) { LogOnce.Say("[Чертоги]", "уборка комнаты: " + e.Message); }

            // On an open run only players standing in the start lobby join; if none are there the
            // call returns with the run left unchanged except for the sweep.
            if (Status == HallsRun.Open)
            {
                // В новый забег идут те, кто стоит в стартовом лобби.
                var comers = present.Where(p => InStartLobby(p.transform.position)).ToList();
                if (comers.Count == 0) return;
                z.Set(KParty, Join(comers.Select(p => p.GetPlayerID()))); // один раз, до первой комнаты
                // Semicolons and colons in names are replaced by spaces because they separate the
                // "id:name" entries.
                z.Set(KNames, string.Join(";", comers.Select(p => p.GetPlayerID().ToString(CultureInfo.InvariantCulture) + ":"
                    + p.GetPlayerName().Replace(";", " ").Replace(":", " "))));
                z.Set(KStatus, HallsRun.Active);
                SetT(KStart, Now);
                // If the initiator did not come along, the first comer takes over, which keeps the
                // initiator's tie-break vote tied to a party member.
                if (!comers.Any(p => p.GetPlayerID() == Initiator))
                    z.Set(KInit, comers[0].GetPlayerID());
            }
            ClearMobs();
            GatherLeftovers();
            var living = Living;
            // group counts present living party members, with a minimum of 1 so the stored party
            // size is never zero.
            int group = Mathf.Max(1, present.Count(p => living.Contains(p.GetPlayerID())));

            z.Set(KNode, node);
            z.Set(KPhase, HallsRun.PRoom);
            z.Set(KSeq, z.GetInt(KSeq) + 1);
            // The node is appended to the comma-separated path that Abandon walks back along.
            z.Set("h.path", (z.GetString("h.path", "").Length > 0 ? z.GetString("h.path", "") + "," : "") + node);
            z.Set("h.su", false);
            z.Set(KLeft, "");
            z.Set(KT, 0f); z.Set(KHold, 0f); z.Set(KP, 0); z.Set(KW, 0); z.Set(KSub, 0);
            // KDc keeps the deal count at room entry, and the loot payloads and PlaceSources use
            // it.
            z.Set(KGrp, group); z.Set(KDc, Deals.Count);
            z.Set(KHits, "");
            z.Set(KFill, "");
            SetT(KResume, Now + 3);  // пауза после входа

            // The generator is seeded from the run id and node, so the same run and node give the
            // same counts whichever peer owns the run.
            var rng = new System.Random(LootDrops.SeedOf(Id + ":room:" + node));

            // Число разбиваемых стен ограничено точками в планировке комнаты.
            var ep = new Ledger(DealsInForce);
            int breakN = LayoutOf(KindAt(node), Route[node].Trial).AnchorsOf("breakable").Count;
            // rng.Next(0, 3) adds 0, 1 or 2. Example: a rounded base of 3, trial breakables 2 and
            // one UntouchedStores deal give 9 to 11, capped by the layout's breakable anchors.
            z.Set(R("brk", node), Mathf.Min(breakN,
                Mathf.RoundToInt(HallsDefs.K("halls.breakables-base")) + rng.Next(0, 3)
                + HallsDefs.BaseSources(Route[node].Trial).Breakables
                + 4 * ep.Count(Bonus.UntouchedStores)));
            z.Set(R("brkm", node), 0L);
            z.Set(R("dc", node), Deals.Count);
            Broadcast(FxKind.Go, Vector3.zero, 0, 0, node.ToString(CultureInfo.InvariantCulture));
            // GoRpc sends the node and the living list to every peer.
            nview.InvokeRPC(ZNetView.Everybody, GoRpc, GoPkg(node, Living));
            Plugin.Log?.LogInfo($"[Чертоги] забег {Id}: комната {node} ({Route[node].Trial}), отряд {group}, сделок {Deals.Count}");
        }

        // Комната пройдена: награды, тайники, предложения сделок.
        internal void Complete()
        {
            ZDO z = Z;
            int node = Node;
            Trial tr = CurrentTrial;
            // Только пока комната жива: повторный вызов не засчитывает ее дважды.
            if (Phase != PRoom) return;

            var led = new Ledger(DealsInForce);
            var rng = new System.Random(LootDrops.SeedOf(Id + ":reward:" + node));
            // The boss room gets its floor altar whether or not it is the final boss node; only
            // the final boss node wins the run.
            bool win = node == Route.Boss;
            if (Route[node]?.IsBoss == true) AltarFor(node);

            // Boon hooks get a key of node and the room's sequence number, which is distinct for
            // each visit to a node.
            string seq = node + ":" + z.GetInt(KSeq);
            HallsBoons.OnRoom(this, node, seq);
            if (Route[node]?.IsBoss == true) HallsBoons.OnFloor(this, node, RunFloor(node), win);

            if (win)
            {
                // The win path skips sources and offers in the boss room because Victory sets up
                // the treasury instead.
                Victory();
                return;
            }

            PlaceSources(node, tr, led, rng);
            z.Set(KPhase, PCleared);
            z.Set(KVotes, "");
            SetT(KGo, 0);
            // Если все двери ведут к боссу, сделок не предлагают.
            bool finalDoors = Route.NextOf(node).All(n => n == Route.Boss);
            // All() is also true when the node has no next doors, so a dead-end room offers no
            // deals either.
            z.Set(KOffers, finalDoors ? "" : Deal.Join(MakeOffers(node)));
            Broadcast(FxKind.Message, Vector3.zero, 0, 4f, "cleared");
            Fx("sfx_offering", World(RoomAt, Vector3.up));

            // The extra lobby grant rolls on the whole deal list, while sources use only the deals
            // in force, and it draws from the same generator after PlaceSources.
            float seek = new Ledger(Deals).Get(Bonus.SeekerShare);
            if (seek > 0 && rng.NextDouble() < seek)
            {
                Grant(0, Source.Lobby, node, 0,
                    World(LobbyAt, Anchor(HallsRooms.Kind.Lobby, "safe", Trial.Watch)), null);
            }
        }

        // Тайники комнаты: их число ограничено точками в планировке комнаты.
        internal void PlaceSources(int node, Trial tr, Ledger led, System.Random rng)
        {
            ZDO z = Z;
            var baseS = HallsDefs.BaseSources(tr);
            // The treasury uses its own fixed layout; other nodes use the layout placed at that
            // node.
            Layout lo = node == TreasuryNode
                ? LayoutOf(HallsRooms.Kind.Treasury, Trial.Treasury)
                : LayoutAt(KindAt(node), tr, node);
            var anchored = new HallsDefs.Sources
            {
                Chests = lo.AnchorsOf("chest").Count,
                Racks = lo.AnchorsOf("rack").Count,
                Veins = lo.AnchorsOf("vein").Count,
            };
            // Each count is capped by the anchors its layout provides, so bonuses cannot place
            // more than the room has spots for.
            int chests = Mathf.Min(anchored.Chests, baseS.Chests + led.Count(Bonus.OpenStores));
            int racks = Mathf.Min(anchored.Racks, Mathf.RoundToInt(HallsDefs.K("halls.racks-base")) + baseS.Racks + 2 * led.Count(Bonus.AncestorLamps));
            // A vein is added with the probability given by the VaultVein bonus value. This draw
            // comes before RackItems, so reordering them would change the rack contents for the
            // same seed.
            int veins = Mathf.Min(anchored.Veins,
                baseS.Veins + (rng.NextDouble() < led.Get(Bonus.VaultVein) ? 1 : 0));

            z.Set(R("ch", node), chests);
            // Each source type has a taken-mask that starts empty; vein hit counts start empty as
            // well.
            z.Set(R("chm", node), 0L);
            z.Set(R("vn", node), veins);
            z.Set(R("vnm", node), 0L);
            z.Set(R("vh", node), "");
            z.Set(R("rkm", node), 0L);
            z.Set(R("rk", node), HallsLoot.RackItems(this, node, racks, rng));
            z.Set(R("dc", node), z.GetInt(KDc));
            // The coin flag is only ever set here, never cleared.
            if (baseS.Coins) z.Set(R("coin", node), 1);
        }

        private List<Deal> MakeOffers(int node)
        {
            // Availability is worked out for the local player, which on the owner is the owner's
            // own character.
            Player me = Player.m_localPlayer;
            var ctx = new Offers.Ctx
            {
                Chosen = Deals,
                Route = Route,
                Node = node,
                Theme = Theme,
                Level = Level,
            };
            HallsLoot.Availability(this, me, ctx);
            // Offers are seeded per run and node, so the same room always offers the same deals
            // for the same inputs.
            return Offers.Make(ctx, new System.Random(LootDrops.SeedOf(Id + ":offers:" + node)));
        }

        // Алтарь этажа ждет игрока, который был в боссовой комнате
        // и еще не забрал награду.
        public bool AltarWaits(int floor, long pid)
        {
            // The altar list holds those present when the boss room was cleared; the altgot list
            // records each claim, so each player claims once per floor.
            if (!Ids(Z.GetString("h.alt" + floor)).Contains(pid)) return false;
            return !Ids(Z.GetString("h.altgot" + floor)).Contains(pid);
        }

        private void AltarFor(int node)
        {
            int floor = RunFloor(node);
            var living = Living;
            // Только живые, кто стоит в комнате.
            var present = Present().Where(p => living.Contains(p.GetPlayerID())
                                               && InRoom(p.transform.position)).Select(p => p.GetPlayerID()).ToList();
            // Only living players inside the room when it is cleared are written to the altar
            // list; it is replaced, not merged.
            Z.Set("h.alt" + floor, Join(present));
            if (Tier > 0) Broadcast(FxKind.Message, Vector3.zero, 0, 5f, "floor-altar:" + floor);
        }

        // Победа: открывается сокровищница.
        private void Victory()
        {
            ZDO z = Z;
            // KWon makes the victory run once even if Complete is reached again.
            if (z.GetBool(KWon, false)) return;
            z.Set(KWon, true);
            var deadAt = DeadAt();
            int boss = Route.Boss;
            // Winners are the living plus the dead who fell in the boss room; this list is used
            // only for the log count.
            var winners = Living.Concat(Dead.Where(d => deadAt.TryGetValue(d, out int b) && b == boss))
                .Distinct().ToList();
            ClearMobs();
            z.Set(KPhase, PTreasury);
            // The deal count is saved again so treasury loot payloads reflect every deal of the
            // run.
            z.Set(KDc, Deals.Count);
            var led = new Ledger(Deals);
            PlaceSources(TreasuryNode, Trial.Treasury, led, new System.Random(LootDrops.SeedOf(Id + ":treasury")));
            var ts = HallsDefs.BaseSources(Trial.Treasury); int trN = LayoutOf(HallsRooms.Kind.Treasury, Trial.Treasury).AnchorsOf("breakable").Count;
            // The treasury has a fixed base of 8 breakables and no random term, and it is still
            // capped by its anchors.
            z.Set(R("brk", TreasuryNode), Mathf.Min(trN, 8 + ts.Breakables + 4 * led.Count(Bonus.UntouchedStores)));
            z.Set(R("brkm", TreasuryNode), 0L);
            Broadcast(FxKind.Message, Vector3.zero, 0, 6f, "victory:" + Tier);
            Fx("sfx_Bonemass_death", World(RoomAt, Vector3.up));
            float seek = led.Get(Bonus.SeekerShare);
            var sr = new System.Random(LootDrops.SeedOf(Id + ":seek-final"));
            if (seek > 0 && sr.NextDouble() < seek)
                Grant(0, Source.Lobby, TreasuryNode, 0,
                    World(TreasuryAt, Anchor(HallsRooms.Kind.Treasury, "entry", Trial.Watch) + Vector3.forward * 2f), null);
            Plugin.Log?.LogInfo($"[Чертоги] забег {Id}: победа, ступень {Tier}, очки: {winners.Count} участникам");
        }

        internal Dictionary<long, int> DeadAt()
        {
            var d = new Dictionary<long, int>();
            // Entries have the form "pid@node", for example "12@3,40@7" giving {12:3, 40:7};
            // malformed entries are skipped, a later entry for the same pid overwrites an earlier
            // one, and a missing ZDO gives an empty map.
            foreach (string part in (Z?.GetString(KDeadAt, "") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var f = part.Split('@');
                if (f.Length == 2 && long.TryParse(f[0], out long pid) && int.TryParse(f[1], out int node))
                    d[pid] = node;
            }
            return d;
        }

        // Предметы, оставшиеся в комнате, переносятся к безопасной точке лобби.
        private void GatherLeftovers()
        {
            // The target is a fixed offset from the lobby's safe anchor, so gathered items land in
            // one spot.
            var anchor = World(LobbyAt, Anchor(HallsRooms.Kind.Lobby, "safe", Trial.Watch) + new Vector3(2f, 0.8f, 1f));
            foreach (ItemDrop d in FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (d == null || !InRoom(d.transform.position)) continue;
                var nv = d.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                // Ownership is claimed so the new position is written by this peer.
                nv.ClaimOwnership();
                // A random offset of up to 0.6 keeps the items from stacking at one point, and
                // zeroing velocity stops them from keeping old motion.
                d.transform.position = anchor + UnityEngine.Random.insideUnitSphere * 0.6f;
                var rb = d.GetComponent<Rigidbody>();
                if (rb != null) rb.linearVelocity = Vector3.zero;
            }
        }

        public void Ask(HallsRun.Act act, int a, int b, Action<bool, string> done = null)
        {
            Player me = Player.m_localPlayer;
            // Without a valid run or a local player the callback is called at once with a failure
            // and an empty payload.
            if (!Valid || me == null)
            {
                done?.Invoke(false, "");
                return;
            }
            long ticket = ++nextTicket;
            // A callback is stored under its ticket only when given, so OnReply ignores replies to
            // calls made without one.
            if (done != null) waiting[ticket] = done;
            var pkg = new ZPackage();
            // The write order here must match the read order in OnAsk: act, a, b, ticket, player
            // id, name, position.
            pkg.Write((int)act);
            pkg.Write(a);
            pkg.Write(b);
            pkg.Write(ticket);
            pkg.Write(me.GetPlayerID());
            pkg.Write(me.GetPlayerName());
            pkg.Write(me.transform.position);
            nview.InvokeRPC(AskRpc, pkg);
        }

        private void OnAsk(long sender, ZPackage pkg)
        {
            // Only the owner decides; other peers ignore the request.
            if (!nview.IsOwner()) return;
            bool ok = false; string why = "";
            long ticket = 0;
            try
            {
                var act = (HallsRun.Act)pkg.ReadInt();
                int a = pkg.ReadInt(), b = pkg.ReadInt();
                ticket = pkg.ReadLong();
                long pid = pkg.ReadLong();
                string name = pkg.ReadString();
                Vector3 at = pkg.ReadVector3();
                // A read or handling exception leaves ok false, and a reply is still sent so the
                // caller's callback fires.
                ok = Handle(act, a, b, pid, name, at, out why);
            }
            catch (Exception e) { LogOnce.Say("[Чертоги]", "запрос: " + e.Message); }
            var re = new ZPackage();
            re.Write(ticket);
            re.Write(ok);
            re.Write(why ?? "");
            // The reply goes only to the sender, carrying its own ticket.
            nview.InvokeRPC(sender, ReplyRpc, re);
        }

        private void OnReply(long sender, ZPackage pkg)
        {
            long ticket = pkg.ReadLong();
            bool ok = pkg.ReadBool();
            string payload = pkg.ReadString();
            if (!waiting.TryGetValue(ticket, out var done)) return;
            // The ticket is removed before the callback runs, so a callback that throws is not run
            // again.
            waiting.Remove(ticket);
            try { done(ok, payload); }
            catch (Exception e) { LogOnce.Say("[Чертоги]", "ответ: " + e.Message); }
        }

        // Битовые маски взятого хранятся в ZDO забега.
        private long Mask(string key) => Z.GetLong(key, 0);
        private bool TakeBit(string key, int i)
        {
            long m = Mask(key);
            // Only bits 0 to 62 are used. A set bit means taken, so each index can be taken once.
            // Example: mask 0b101 with i=1 becomes 0b111 and returns true, while i=2 returns
            // false.
            if (i < 0 || i > 62 || (m & (1L << i)) != 0) return false;
            Z.Set(key, m | (1L << i));
            return true;
        }
        public bool Bit(string key, int i) => i >= 0 && i <= 62 && (Mask(key) & (1L << i)) != 0;

        private bool Handle(HallsRun.Act act, int a, int b, long pid, string name, Vector3 at, out string payload)
        {
            payload = "";
            ZDO z = Z;
            int status = Status, phase = Phase;
            // While status is 0 anyone may act; otherwise only living party members count as
            // aboard.
            bool aboard = status == 0 || Living.Contains(pid);
            switch (act)
            {
                case HallsRun.Act.Vote:
                    // Votes are allowed at status 0, or at status 1 in phase 0 or 2; the voter
                    // must also stand in the matching lobby.
                    if ((status != 0 && (status != 1 || (phase != 2 && phase != 0))) || !aboard) return false;
                    if (status == 0 ? !InStartLobby(at) : !InLobby(at)) return false;
                    var votes = Votes();
                    votes.TryGetValue(pid, out var prev);
                    // A player with no stored vote starts from (-1, -1).
                    if (!votes.ContainsKey(pid)) prev = (-1, -1);
                    // While status is 0, an unknown voter's name is appended so later messages can
                    // name them.
                    if (status == 0 && !NameKnown(pid))
                        z.Set(KNames, z.GetString(KNames, "") + ";" + pid.ToString(CultureInfo.InvariantCulture) + ":"
                            + name.Replace(";", " ").Replace(":", " "));
                    // A nonzero a turns the request into a go-through, with b as the door index;
                    // otherwise b is a deal index.
                    if (a != 0)
                        return GoThrough(b, pid, out payload);
                    if (b < 0 || b >= Offered.Count) return false;
                    // Only the deal choice is changed; the second value of the vote is kept.
                    prev.Item1 = b; votes[pid] = prev; SetVotes(votes);
                    return true;

                case HallsRun.Act.Died:
                    // A death is recorded once, only for a party member during status 1.
                    if (status != 1 || !Party.Contains(pid) || Dead.Contains(pid)) return false;
                    var dead = Dead; dead.Add(pid);
                    z.Set(KDead, Join(dead));
                    // The death node is stored as "pid@node", which Victory reads through DeadAt.
                    z.Set(KDeadAt, z.GetString(KDeadAt, "") + (z.GetString(KDeadAt, "").Length > 0 ? "," : "")
                        + pid.ToString(CultureInfo.InvariantCulture) + "@" + Node);
                    var votesLeft = Votes();
                    if (votesLeft.Remove(pid)) SetVotes(votesLeft);
                    Broadcast(FxKind.Message, Vector3.zero, 0, 4f, "fell:" + name);
                    return true;

                case HallsRun.Act.Quit:
                    if (status == 0)
                    {
                        var votesQ = Votes();
                        if (votesQ.Remove(pid)) SetVotes(votesQ);   // в лобби выход лишь снимает голос
                        return true;
                    }
                    // Dead players cannot quit, and a quit is recorded once.
                    if (status != 1 || !Party.Contains(pid) || Quit.Contains(pid) || Dead.Contains(pid)) return false;
                    var quit = Quit; quit.Add(pid);
                    z.Set(KQuit, Join(quit));
                    return true;

                case HallsRun.Act.Open:
                case HallsRun.Act.Take:
                case HallsRun.Act.Break:
                case HallsRun.Act.Hit:
                    // Loot takes the room node in a and the source index in b.
                    return Loot(act, a, b, pid, at, out payload);

                case HallsRun.Act.Vault:
                    return status == 1 && HallsVault.Ask(this, a, b, pid);

                case HallsRun.Act.Altar:
                    {
                        if (Tier <= 0) return false;
                        // Here b is the floor and a is not used.
                        int floor = b;                           // этаж
                        var alt = Ids(z.GetString("h.alt" + floor)); var got = Ids(z.GetString("h.altgot" + floor));
                        if (!alt.Contains(pid) || got.Contains(pid)) return false;
                        got.Add(pid); z.Set("h.altgot" + floor, Join(got));
                        // Points are recorded under a key of run id and floor, and the altgot list
                        // keeps them to one award per player.
                        HallsPoints.Record(Id + "f" + floor, floor, new[] { pid });
                        return true;
                    }

                case HallsRun.Act.Back:
                    {
                        if (status != 1 || !Living.Contains(pid)) return false;
                        // Комната уже пройдена: уходить не нужно.
                        if (phase == 2) return true;
                        if (phase != 1) return false;
                        var left = Ids(z.GetString(KLeft)); // порядок не важен, нужна только принадлежность
                        if (!left.Contains(pid)) { left.Add(pid); z.Set(KLeft, Join(left)); }
                        // The room is abandoned only once every living player has asked to leave.
                        if (Living.All(left.Contains)) Abandon();
                        return true;
                    }

                case HallsRun.Act.Light:
                case HallsRun.Act.Relic:
                case HallsRun.Act.Place:
                case HallsRun.Act.Seal:
                case HallsRun.Act.Lever:
                    // Trial actions need status 1, the room phase and a player who is aboard.
                    if (status != 1 || phase != HallsRun.PRoom || !aboard) return false;
                    return TrialAsk(act, a, b, pid, at, out payload);
            }

            return false;
        }

        /// <summary>
        /// Checks for the "pid:" prefix in the names string.
        /// </summary>
        private bool NameKnown(long pid) => (Z.GetString(KNames, "") ?? "").Contains(pid.ToString(CultureInfo.InvariantCulture) + ":");

        private bool Loot(HallsRun.Act act, int node, int idx, long pid, Vector3 at, out string payload)
        {
            payload = "";
            // Loot targets either the current room in phase 1 or 2, or the treasury in phase 3.
            bool here = (node == Node && (Phase == 2 || Phase == 1)) || (node == TreasuryNode && Phase == 3);
            if (!here) return false;
            if (Status == HallsRun.Won || Status == HallsRun.Failed) return false;
            // Только участники забега.
            if (!Party.Contains(pid)) return false;
            switch (act)
            {
                case HallsRun.Act.Open:
                    {
                        // Chests cannot be opened during phase 1, and each index opens once
                        // through its mask.
                        if (Phase == 1 || idx >= Z.GetInt(R("ch", node))) return false;
                        if (!TakeBit(R("chm", node), idx)) return false;
                        // The payload is the deal count saved for the room when its sources were
                        // placed.
                        payload = Z.GetInt(R("dc", node), 0).ToString(CultureInfo.InvariantCulture);
                        return true;
                    }

                case HallsRun.Act.Take:
                    {
                        if (Phase == 1) return false;
                        // The rack count comes from parsing the stored rack string, not from a
                        // separate counter.
                        var racks = HallsLoot.Racks(Z.GetString(R("rk", node), ""));
                        if (idx >= racks.Count) return false;
                        if (!TakeBit(R("rkm", node), idx)) return false;
                        payload = Z.GetInt(R("dc", node), 0).ToString(CultureInfo.InvariantCulture);
                        return true;
                    }

                case HallsRun.Act.Break:
                    {
                        // Breaking has no phase check, so breakables can be broken while the room
                        // is still in phase 1.
                        if (idx >= Z.GetInt(R("brk", node))) return false;
                        if (!TakeBit(R("brkm", node), idx)) return false;
                        // В сокровищнице - все сделки забега, иначе - сделки на входе в комнату.
                        payload = (node == TreasuryNode ? Deals.Count : Z.GetInt(KDc)).ToString(CultureInfo.InvariantCulture);
                        return true;
                    }

                // Жила: пять ударов.
                case HallsRun.Act.Hit:
                    {
                        // A vein already taken refuses any more hits.
                        if (Phase == 1 || idx >= Z.GetInt(R("vn", node)) || Bit(R("vnm", node), idx)) return false;
                        // Hit counts are stored as "index:count" pairs and rewritten on every hit.
                        var hits = Counts(Z.GetString(R("vh", node)));
                        hits.TryGetValue(idx, out int n); n++;
                        hits[idx] = n;
                        Z.Set(R("vh", node), string.Join(",", hits.Select(kv => kv.Key + ":" + kv.Value)));
                        // Example: a vein with four earlier hits gets its fifth here, so its bit
                        // is set and the payload becomes "done:" plus the room's deal count;
                        // earlier hits return "hit".
                        if (n < 5) { payload = "hit"; return true; }
                        TakeBit(R("vnm", node), idx);
                        payload = "done:" + Z.GetInt(R("dc", node), 0).ToString(CultureInfo.InvariantCulture);
                        return true;
                    }
            }
            return false;
        }
    }
}
