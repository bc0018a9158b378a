/*
 * Keeps a queue of crafting-work packets on a station, stored as one string in the station's ZDO,
 * until each packet's owner confirms receipt. Give merges new work into the last queued packet or
 * appends a new one. Pump passes packets for online owners to CraftWorkCredit.Give. Ack deletes a
 * packet once the peer that controls that character echoes its token. A Harmony postfix attaches
 * this component to several station types on Awake, and its Update calls Pump every five seconds.
 * Every read and write goes through Z, which yields a ZDO only on the peer that owns it.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public sealed class CraftWorkOutbox : MonoBehaviour
    {
        const string Key = "pt.work.outbox";
        /// <summary>
        /// Game time before which Update skips pumping; it starts at 0, so the first Update pumps
        /// at once.
        /// </summary>
        float next;

        void Update()
        {
            if (Time.time < next)
            {
                return;
            }

            next = Time.time + 5f;
            Pump(this);
        }

        [HarmonyPatch]
        static class Restore
        {
            /// <summary>
            /// Yields Awake for each listed type where it exists; types without an Awake are
            /// skipped instead of becoming a null patch target.
            /// </summary>
            static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                foreach (var type in new[] {typeof(Smelter), typeof(Fermenter), typeof(Beehive), typeof(CookingStation), typeof(Tameable)})
                {
                    var method = AccessTools.Method(type, "Awake");
                    if (method != null)
                    {
                        yield return method;
                    }
                }
            }

            static void Postfix(Component __instance)
            {
                // Give and Move also add this component, so the check keeps one instance per
                // GameObject.
                if (__instance.GetComponent<CraftWorkOutbox>() == null)
                {
                    __instance.gameObject.AddComponent<CraftWorkOutbox>();
                }
            }
        }

        /// <summary>
        /// Returns null unless the view is valid and locally owned; every caller then returns
        /// without touching the queue.
        /// </summary>
        static ZDO Z(Component source)
        {
            var view = source?.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.IsOwner() ? view.GetZDO() : null;
        }

        static List<CraftWorkQueue.Packet> Read(ZDO z)
        {
            return CraftWorkQueue.Parse(z.GetString(Key));
        }

        static void Write(ZDO z, List<CraftWorkQueue.Packet> list)
        {
            z.Set(Key, CraftWorkQueue.Serialize(list));
        }

        /// <summary>
        /// Does nothing for a zero owner or a non-positive amount. If the owner is a loaded player,
        /// context facts from CraftWorkCredit.Context are added before the packet is merged or
        /// queued.
        /// </summary>
        public static void Give(Component source, long owner, CraftWork e)
        {
            var z = Z(source);
            if (z == null || owner == 0 || e.Amount <= 0)
            {
                return;
            }

            var player = Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerID() == owner);
            if (player != null)
            {
                foreach (var f in CraftWorkCredit.Context(player, e.Profession, e.Action, e.Subject, e.Amount, source).Facts)
                {
                    e.Facts.Add(f);
                }
            }

            if (source.GetComponent<CraftWorkOutbox>() == null)
            {
                source.gameObject.AddComponent<CraftWorkOutbox>();
            }

            // Only the first time stamp is kept; merging ignores time facts, so work that differs
            // only in time still combines.
            if (!e.Facts.Any(f => f.StartsWith("time:")))
            {
                e.Facts.Add("time:" + ZNet.instance.GetTimeSeconds().ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            }

            var list = Read(z);
            var last = list.LastOrDefault();
            // Merges only into the newest unsent packet with the same owner, profession, action,
            // subject, station and non-time fact set, capped at 10000 to match Parse's limit. For
            // example, 9990 + 20 = 10010 opens a new packet, and a merged packet keeps its
            // original token and time.
            if (last != null && !last.Sent && last.Owner == owner && last.Work.Profession == e.Profession && last.Work.Action == e.Action && last.Work.Subject == e.Subject && last.Work.Station == e.Station && new HashSet<string>(last.Work.Facts.Where(f => !f.StartsWith("time:"))).SetEquals(e.Facts.Where(f => !f.StartsWith("time:"))) && last.Work.Amount + e.Amount <= 10000)
            {
                last.Work.Amount += e.Amount;
            }
            else
            {
                // The per-station counter lives in the ZDO, so tokens of the form "work:<uid>:<n>"
                // stay distinct across reloads.
                long sequence = z.GetLong("pt.work.sequence", 0) + 1L;
                z.Set("pt.work.sequence", sequence);
                e.Token = "work:" + z.m_uid.ToString() + ":" + sequence;
                // Only the first group fact gets the sequence suffix, e.g. "group:x" becomes
                // "group:x:7".
                var group = e.Facts.FirstOrDefault(f => f.StartsWith("group:"));
                if (group != null)
                {
                    e.Facts.Remove(group);
                    e.Facts.Add(group + ":" + sequence);
                }

                list.Add(new CraftWorkQueue.Packet {Owner = owner, Work = e});
            }

            // Trim drops an owner's oldest packets beyond MaxPerOwner; the count it returns only
            // triggers the log line.
            var pruned = CraftWorkQueue.Trim(list);
            if (pruned > 0)
            {
                LogOnce.Say("[CraftWork] outbox", "station outbox over " + CraftWorkQueue.MaxPerOwner + " packets for one character - the oldest dropped");
            }

            Write(z, list);
            Pump(source);
        }

        /// <summary>
        /// Appends the source's packets after the target's and empties the source; both ZDOs must
        /// be locally owned or nothing moves.
        /// </summary>
        public static void Move(Component source, Component target)
        {
            var from = Z(source);
            var to = Z(target);
            if (from == null || to == null)
            {
                return;
            }

            var list = Read(to);
            list.AddRange(Read(from));
            Write(to, list);
            Write(from, new List<CraftWorkQueue.Packet>());
            if (target.GetComponent<CraftWorkOutbox>() == null)
            {
                target.gameObject.AddComponent<CraftWorkOutbox>();
            }
        }

        public static void Pump(Component source)
        {
            var z = Z(source);
            if (z == null)
            {
                return;
            }

            var list = Read(z);
            if (list.Count == 0)
            {
                return;
            }

            // Player IDs map to the first matching player, so duplicate IDs can't make
            // ToDictionary throw.
            var players = Player.GetAllPlayers().GroupBy(p => p.GetPlayerID()).ToDictionary(g => g.Key, g => g.First());
            // Ready doesn't consult Sent, so a packet is handed over again on each pump until Ack
            // removes it.
            var ready = CraftWorkQueue.Ready(list, new HashSet<long>(players.Keys));
            foreach (var entry in ready)
            {
                entry.Sent = true;
            }

            // Sent flags are stored before delivery, which blocks Give from merging more work into
            // a packet already handed out.
            Write(z, list);
            foreach (var entry in ready)
            {
                // Records the station's ZDOID so Ack can find this queue again.
                entry.Work.SourceUser = z.m_uid.UserID;
                entry.Work.SourceId = z.m_uid.ID;
                CraftWorkCredit.Give(players[entry.Owner], entry.Work);
            }
        }

        /// <summary>
        /// Removes a packet only if this peer owns the station ZDO, the token matches, and sender
        /// owns the ZDO of the character the packet belongs to.
        /// </summary>
        public static void Ack(long sourceUser, uint sourceId, string token, long sender)
        {
            var z = ZDOMan.instance?.GetZDO(new ZDOID(sourceUser, sourceId));
            if (z == null || !z.IsOwner())
            {
                return;
            }

            var list = Read(z);
            var index = list.FindIndex(p => p.Work.Token == token);
            if (index < 0)
            {
                return;
            }

            var player = Player.GetAllPlayers().FirstOrDefault(x => x.GetPlayerID() == list[index].Owner);
            if (player == null || player.m_nview == null || !player.m_nview.IsValid() || player.m_nview.GetZDO().GetOwner() != sender)
            {
                return;
            }

            list.RemoveAt(index);
            Write(z, list);
        }
    }
}
