/*
 * Packs each creditable non-player death into a Death record on the machine that owns the victim,
 * then delivers it to the credited player's machine. The OnDeath prefix builds the record with Of.
 * If the killer is local, it calls Heard directly; otherwise Write serialises the record and sends
 * it as a routed RPC to the killer's owner. There, the handler set up by Register reads it back
 * with Read and calls Heard. Heard finds the victim again if it still exists, passes it on for
 * experience and always hands the record to the gem runtime.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Gems;

namespace PassiveTree
{
    // Does this death count for me
    //
    //   A death is handled once, where the victim's owner is. If the credited player is the local
    // one it is heard right there; otherwise it is sent to the machine that owns that player and
    // heard there.
    //
    // What crosses the wire: which creature, where it died, how large it was, how much bleed was
    // left on it, a few flags and the subjects it carried.
    public static class KillNews
    {
        const string Rpc = "PT_KillNews";
        /// <summary>
        /// The routed-RPC instance the handler was registered on, so registration happens once per
        /// instance and again when a new instance replaces it.
        /// </summary>
        static ZRoutedRpc registered;

        /// <summary>
        /// Bit flags carried in Death.Flags and tested with Death.Is; each is a distinct power of
        /// two, so they combine with |.
        /// </summary>
        public const int Own = 1, Blow = 2, Burning = 4, Boss = 8, Reflected = 16, BoardHit = 32;

        // Counters, for diagnostics.
        public static int Sent, HeardCount, Gone;

        static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            registered = ZRoutedRpc.instance;
            // Errors from a bad package are reported inside the handler instead of escaping into
            // the RPC dispatch.
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, (long sender, ZPackage pkg) => {
            try { Heard(Read(pkg)); } catch (Exception e) { Guard.Report("kill news: heard", e); }
            });
        }

        // Everything a death means, read from the victim at the moment it happens: its last
        // hit and the bleeds, which are all still there. Built here rather than inside the event
        // so the long way round, in a package for someone else, has it the same way.
        internal static Death Of(Character victim, out Player killer)
        {
            killer = null;
            // Players, minions and null victims produce no record.
            if (victim == null || victim.IsPlayer() || RarityMods3.IsMinion(victim)) return null;
            var last = victim.m_lastHit;
            Player own = KillCredit.Own(last, KillCredit.KillKind.Kill);
            // The player's own hit wins; otherwise OfKill's wider credit decides, through a
            // keeper, a ballista builder or a lingering blow.
            killer = own ?? KillCredit.OfKill(victim);
            if (killer == null) return null;
            int flags = 0;
            if (own != null) flags |= Own;
            // Blow is set only when the last hit is the player's own and not a periodic tick.
            if (KillCredit.Own(last, KillCredit.KillKind.KillingBlow) != null) flags |= Blow;
            if (DamageNet.Has(victim, SEMan.s_statusEffectBurning)) flags |= Burning;
            if (victim.IsBoss()) flags |= Boss;
            if ((HitFlags.Of(last) & 8) != 0) flags |= Reflected;
            // BoardHit marks an echo, or a hit that names no skill and is not a periodic tick.
            if (last != null && (Combat.Echo.Is(last) || (last.m_skill == Skills.SkillType.None && !KillCredit.IsTick(last))))
                flags |= BoardHit;
            var d = new Death { Id = victim.GetZDOID(), Pos = victim.GetCenterPoint(),
                MaxHp = victim.GetMaxHealth(), Bleed = Combat.BleedLeft(victim), Flags = flags };
            // Chips lists the victim's subjects as TargetSubjects reports them for this last hit.
            d.Chips.AddRange(TargetSubjects.List(victim, last));
            return d;
        }

        // One death, heard once, wherever it was handed over. Counts happen in the event.
        internal static void Heard(Death d, Character victim = null)
        {
            if (d == null || Player.m_localPlayer == null) return;
            // Counted for every record delivered, including those whose victim is already gone.
            HeardCount++;
            // A remote delivery has no victim reference, so the instance is looked up by ZDOID; a
            // local call passes the victim in directly.
            if (victim == null && ZNetScene.instance != null)
            {
                var go = ZNetScene.instance.FindInstance(d.Id);
                victim = go != null ? go.GetComponent<Character>() : null;
            }
            if (victim != null) XpSources.Killed(victim, d);
            else Gone++; // already destroyed: an instance can be despawned the instant its owner clears it away
            // Runs whether or not the victim was found, with the record alone.
            GemRuntime.Killed(d);
        }

        static ZPackage Write(Death d)
        {
            var p = new ZPackage();
            // Field order must match Read exactly: Chips go last, as a count followed by each
            // subject as an int.
            p.Write(d.Id);
            p.Write(d.Pos);
            p.Write(d.MaxHp);
            p.Write(d.Bleed);
            p.Write(d.Flags);
            p.Write(d.Chips.Count);
            foreach (var s in d.Chips) p.Write((int)s);
            return p;
        }

        static Death Read(ZPackage p)
        {
            var d = new Death { Id = p.ReadZDOID(), Pos = p.ReadVector3(), MaxHp = p.ReadSingle(),
                Bleed = p.ReadSingle(), Flags = p.ReadInt() };
            int n = p.ReadInt();
            // Subjects come back as the ints Write sent, so both ends must number Subject the same
            // way.
            for (int i = 0; i < n; i++) d.Chips.Add((Subject)p.ReadInt());
            return d;
        }

        public sealed class Death
        {
            public ZDOID Id;
            public Vector3 Pos;
            public float MaxHp, Bleed;
            public int Flags;
            public List<Subject> Chips = new List<Subject>();
            public bool Is(int f) => (Flags & f) != 0;
        }

        // The handler registers on Game.Start, once per routed-rpc instance.
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        static class Start
        {
            static void Postfix() => Register();
        }

        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        static class Died
        {
            /// <summary>
            /// High priority, so this runs ahead of default-priority OnDeath prefixes.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            static void Prefix(Character __instance)
            {
                try
                {
                    if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;
                    if (!__instance.m_nview.IsOwner()) return; // one death, heard once, where its owner is
                    Death d = Of(__instance, out Player killer);
                    if (d == null) return;
                    if (killer == Player.m_localPlayer) Heard(d, __instance);
                    else
                    {
                        // The killer's owning peer comes from his ZDO; an invalid view gives 0 and
                        // the death is dropped.
                        long to = killer.m_nview != null && killer.m_nview.IsValid()
                            ? killer.m_nview.GetZDO().GetOwner() : 0L;
                        if (to == 0L || ZRoutedRpc.instance == null) return;
                        // Called again here in case the handler isn't yet registered on the
                        // current RPC instance; it returns at once when it already is.
                        Register();
                        ZRoutedRpc.instance.InvokeRoutedRPC(to, Rpc, Write(d));
                        Sent++;
                    }
                }
                catch (Exception e) { Guard.Report("kill news: death", e); }
            }
        }
    }
}
