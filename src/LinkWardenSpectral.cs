using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Spectral Weapon. A linked ally may land a direct hit on an enemy. The bearer's
    // weapon then answers a moment later with a copy of its own attack. The answer is
    // queued on the bearer's machine. A cooldown per ally and a range limit apply.
    public static class LinkWardenSpectral
    {
        // Bounded so a flood of blows cannot queue strikes without end.
        const int MaxQueue = 16;

        /// <summary>
        /// Held only on the bearer's machine and struck by the Tick patch.
        /// </summary>
        private static readonly List<Shot> queue = new List<Shot>();
        /// <summary>
        /// Per ally, the time before which a new answer is refused.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> nextFor = new Dictionary<ZDOID, float>();
        public static int Made, Seen;
        public static float LastDamage;

        // Why the last request was queued, refused or struck.
        public static string Last = "";
        public static float LastFactor;

        public static void Reset() { queue.Clear(); nextFor.Clear(); }

        // Hits that are themselves echoes, transfers, copies or otherwise not direct blows
        // do not answer.
        static bool Ignored(HitData hit)
        {
            // Tags are read both from the surrounding hit context and from the hit itself, so a
            // copy is caught either way and never answers itself.
            return (HitContext.Current & (HitTag.Aftershock | HitTag.Spore | HitTag.Created
                | HitTag.Transferred | HitTag.Repeated | HitTag.Phantom | HitTag.Spectral
                | HitTag.Resonance | HitTag.Gem)) != 0
                || (CriticalHits.TagsOf(hit) & (HitTag.Aftershock | HitTag.Spore | HitTag.Created
                | HitTag.Transferred | HitTag.Repeated | HitTag.Phantom | HitTag.Spectral
                | HitTag.Resonance | HitTag.Gem)) != 0
                || Phantoms.Is(hit) || Combat.Echo.Is(hit) || Combat.Thorns.IsHit(hit) || AllyLinks.IsTransferred(hit)
                || ! HitKinds.IsDirect(hit);
        }

        // A request from the ally's owner, handled on the bearer's machine.
        public static void Asked(long sender, ZDOID allyId, ZDOID targetId)
        {
            Character ally = ZNetScene.instance?.FindInstance(allyId)?.GetComponent<Character>();
            // Only the ally's owner may ask for an answer on his behalf.
            if (ally == null || ! LinkWardenNet.SentByOwner(sender, ally)) return;
            Character target = ZNetScene.instance?.FindInstance(targetId)?.GetComponent<Character>();
            if (target != null) Queue(ally, target);
        }

        // Judged here, at the moment it is asked, under what the bearer holds now.
        private static void Queue(Character ally, Character target)
        {
            Player me = Player.m_localPlayer;
            ++Seen;
            StatSet stats = Progress.Current?.Stats;
            if (me == null || me.IsDead() || stats == null || ! stats.Has(Stat.LinkSpectralWeapon))
            { Last = "no rule"; return; }

            ZDOID allyId = ally.GetZDOID();
            if (! LinkWardenNet.LinkedByMe(allyId)) { Last = "ally not linked"; return; }
            // The target is checked again when struck, since it may die or leave in the delay.
            if (target == null || target == me || target.IsDead() || ! HitBuilder.Hostile(me, target))
            { Last = "target not an enemy"; return; }

            float range = Tunables.Of("linkwarden.spectral-range");
            // Compared squared to avoid a square root; range 20 allows up to 400.
            if ((target.transform.position - me.transform.position).sqrMagnitude > range * range)
            { Last = "target too far"; return; }

            float until;
            // A missing entry means no cooldown for this ally yet.
            if (nextFor.TryGetValue(allyId, out until) && Time.time < until) { Last = "cooldown"; return; }
            // A full queue refuses without spending the cooldown.
            if (queue.Count >= MaxQueue) { Last = "queue full"; return; }
            // Spent when queued, not when struck.
            nextFor[allyId] = Time.time + Cooldowns.Of(Tunables.Of("linkwarden.spectral-cooldown"), Subject.PassiveEffect);

            // Never less than 0.12 seconds, whatever the tunable says.
            float delay = Mathf.Max(0.12f, Tunables.Of("linkwarden.spectral-delay"));
            // Only the target's id is kept; it is looked up again when due, as it may have
            // unloaded.
            queue.Add(new Shot { Target = target.GetZDOID(), When = Time.time + delay });

            ItemDrop.ItemData weapon = me.GetCurrentWeapon();
            // Without a right hand the effect starts 0.4 above the bearer's centre.
            Vector3 launch = me.m_visEquipment != null && me.m_visEquipment.m_rightHand != null
                ? me.m_visEquipment.m_rightHand.position : me.GetCenterPoint() + Vector3.up * 0.4f;
            AscFx.Play(AscFx.Kind.SpectralFlight, launch, target.GetCenterPoint(), delay,
                1f, weapon?.m_dropPrefab != null ? weapon.m_dropPrefab.name : "", target.GetZDOID());
            Last = "queued";
        }

        private sealed class Shot { public ZDOID Target; public float When; }

        private static Character Find(ZDOID id)
        {
            return ZNetScene.instance?.FindInstance(id)?.GetComponent<Character>();
        }

        // Clones the bearer's weapon attack and delivers one hit built from it to the target.
        private static void Strike(Player me, Character target)
        {
            ItemDrop.ItemData weapon = me.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared == null || weapon.m_shared.m_attack == null)
            { Last = "no weapon"; return; }
            if (target == null || target.IsDead() || ! HitBuilder.Hostile(me, target))
            { Last = "target gone"; return; }
            // Cloned so the fields set below do not change the weapon's shared attack.
            Attack attack = weapon.m_shared.m_attack.Clone();
            attack.m_character = me;
            attack.m_weapon = weapon;

            Vector3 toward = target.GetCenterPoint() - me.GetCenterPoint();
            // Example: target radius 1 gives a point 0.6 short of its centre along the line from
            // the bearer.
            Vector3 point = target.GetCenterPoint() - toward.normalized * Mathf.Min(target.GetRadius(), 0.6f);

            // Scaled by the tunable and the link efficiency.
            LastFactor = Mathf.Max(0f, Tunables.Of("linkwarden.spectral-damage")) * Mathf.Max(0f, AllyLinks.Efficiency);
            HitData hit = HitBuilder.Make(attack, target, point, toward, LastFactor, HitTag.Spectral);

            // The copy raises no skill.
            hit.m_ranged = false;
            hit.m_skillRaiseAmount = 0f;
            // The weapon's own hit effect, if it has one.
            weapon.m_shared.m_hitEffect?.Create(point, Quaternion.identity, null, 1f, -1, me.GetZDOID());
            WaveFx.Play(WaveFx.Cue.Phantom, point, toward, 0.8f);
            HitBuilder.Deliver(target, hit, HitTag.Spectral);
            ++Made;
            Link.Count("asc.warden.spectral", 1);
            // Shows the damage recorded by Outgoing as the copy landed.
            Last = "struck " + LastDamage.ToString("0.#");
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class Watch
        {
            static bool Prepare() => true;
            private static void Prefix(Character __instance, HitData hit)
            {
                try
                {
                    if (__instance == null || hit == null || __instance.IsDead()
                        || hit.GetTotalDamage() <= 0f || Ignored(hit)) return;
                    Character attacker = hit.GetAttacker();
                    // Self-inflicted hits do not answer.
                    if (attacker == null || attacker == __instance) return;
                    // Only the attacker's owner asks.
                    if (attacker.m_nview == null || ! attacker.m_nview.IsValid() || ! attacker.m_nview.IsOwner()) return;
                    Player bearer = LinkWardenNet.Bearer(attacker, LinkWardenNet.Spectral);
                    // A bearer is not answered for hitting himself or for his own hits.
                    if (bearer == null || bearer == __instance || bearer == attacker) return;

                    if (bearer == Player.m_localPlayer) Queue(attacker, __instance);
                    else LinkWardenNet.Send(bearer, "PT_LinkSpectral",
                        attacker.GetZDOID(), __instance.GetZDOID());
                }
                catch (Exception e) { Guard.Report("призрачный ответ", e); }
            }
        }

        // Records the damage of the spectral copy as it lands.
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class Outgoing
        {
            static bool Prepare() => true;

            [HarmonyPriority(Priority.Last)]
            private static void Prefix(HitData hit)
            {
                // Runs last among the Damage prefixes to read the total as the others left it.
                if (hit != null && (HitContext.Current & HitTag.Spectral) != 0)
                    LastDamage = hit.GetTotalDamage();
            }
        }

        // Strikes the shots that are due on the bearer's machine; a dead bearer drops them all.
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class Tick
        {
            static bool Prepare() => true;
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || queue.Count == 0) return;
                if (__instance.IsDead()) { queue.Clear(); return; }
                // Walked from the end so RemoveAt does not shift the shots not yet visited.
                for (int index = queue.Count - 1; index >= 0; index--)
                {
                    // A strike can cause Reset or other removals, making this index past the end.
                    if (index >= queue.Count) continue; // the queue may shrink while striking
                    Shot shot = queue[index];
                    if (Time.time < shot.When) continue;
                    queue.RemoveAt(index);
                    // One failing strike is reported and does not stop the others.
                    try { Strike(__instance, Find(shot.Target)); }
                    catch (Exception e) { Guard.Report("призрачный ответ", e); }
                }
            }
        }
    }
}
