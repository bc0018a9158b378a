/*
 * Turns a flagged melee hit into a timed mark, and the death of a marked creature into a tamed,
 * timed thrall. The local attacker's Character.Damage prefix sets Flag on the hit. The target
 * owner's RPC_Damage postfix records the mark in a static dictionary keyed by ZDOID. The owner's
 * OnDeath prefix consumes that entry and calls Raise, which trims the keeper's thralls to the cap,
 * spawns a copy and writes its ZDO keys before Make tames it. Awake runs Make again one frame
 * later for thralls loaded from saved ZDOs, and ZNet shutdown empties the dictionary. A mark
 * exists only on the client that recorded it, so the death must be handled by that same owner.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // DOMINATING BLOW (tech-dominating-blow). A melee attack hit with the gem
    //   slotted marks the creature it strikes for a few seconds; if the marked
    //   creature dies in that time it rises as a tamed, timed thrall of the
    //   player who struck it. Thralls are counted per keeper and star level;
    //   past the cap the earliest raised gives way.
    public static class Dominate
    {
        /// <summary>
        /// A single high bit is OR'd into the hit's flags by Outgoing. Incoming tests only this
        /// bit, so any other flags on the hit are kept.
        /// </summary>
        public const int Flag = 1 << 30;
        /// <summary>
        /// These are ZDO keys. SentinelKey tags a raised thrall, StarsKey holds its star bucket
        /// from 0 to 2, KeeperKey holds the keeper's player id, and MarkKey is set on a creature
        /// when it is marked.
        /// </summary>
        public const string SentinelKey = "pt.sentinel";
        public const string StarsKey = "pt.sentinel.stars";
        public const string KeeperKey = "pt.sentinel.keeper";
        public const string MarkKey = "pt.dominated";

        /// <summary>
        /// Running counts of the marks recorded and thralls raised on this client, plus the last
        /// thrall raised.
        /// </summary>
        public static int Marks, Raised;
        public static Character LastSentinel;

        /// <summary>
        /// Both are read from Tunables on every access. Callers floor MarkSeconds at 0.1 and
        /// Seconds at 1.
        /// </summary>
        public static float MarkSeconds { get { return Tunables.Of("dominate.mark"); } }
        public static float Seconds     { get { return Tunables.Of("dominate.seconds"); } }

        /// <summary>How many risen thralls a keeper may keep at a star level
        /// (plain, one star, two stars). 0 = none.</summary>
        public static int Limit(int stars)
        {
            // Any star count of 2 or more shares the two-star key. The tunable is rounded and
            // floored at 0, so 2.6 gives 3 and -1 gives 0, and Raise stops at once on 0.
            return Mathf.Max(0, Mathf.RoundToInt(Tunables.Of(
                stars >= 2 ? "dominate.max-two-star" : stars == 1 ? "dominate.max-one-star" : "dominate.max-plain")));
        }

        /// <summary>
        /// Null when no progress is loaded; Dominates then returns false and LifeFor keeps the base
        /// seconds.
        /// </summary>
        static StatSet S { get { return Progress.Current?.Stats; } }
        // THE BLOW: a melee attack hit of any weapon kind the gem applies to.
        static bool Dominates(HitData hit)
        {
            var s = S;
            if (s == null || hit == null) return false;
            // Only direct attack hits count, so projectiles and phantom hits never mark.
            if (!HitKinds.IsAttackHit(hit) || CriticalHits.IsProjectile(hit) || Phantoms.Is(hit)) return false;
            var p = CriticalHits.WeaponOf(hit);
            if (p.Combat != CombatCategory.Melee || p.Kind == WeaponKind.None) return false;
            // The stat is read under the weapon kind's subjects with slotted gems, so the gem must
            // apply to that kind. Any positive value is enough.
            return s.Get(Stat.DominatingBlow, Subjects.Of(Subjects.OfKind(p.Kind)).Slotted()) > 0f;
        }

        static bool Dominable(Character c)
        {
            // Ownership is required because the mark and the later raise write to this creature's
            // ZDO. An existing thrall is excluded, so it can never be marked again.
            return c != null && !c.IsPlayer() && !c.IsBoss() && !c.IsTamed()
                && !Minions.Is(c) && c.m_nview != null && c.m_nview.IsValid() && c.m_nview.IsOwner()
                && !c.m_nview.GetZDO().GetBool(Dominate.SentinelKey, false);
        }

        static readonly Dictionary<ZDOID, Marked> marks = new Dictionary<ZDOID, Marked>();

        public static bool IsMarked(Character c)
        {
            // An entry past its Until answers false, so a mark counts only within its window.
            if (c != null && c.m_nview != null && c.m_nview.IsValid())
                if (marks.TryGetValue(c.m_nview.GetZDO().m_uid, out var m) && Time.time <= m.Until) return true;
            return false;
        }

        /// <summary>
        /// Keeper is the striking player's id. Until is a Time.time deadline, which is local to
        /// this client.
        /// </summary>
        class Marked { public long Keeper; public float Until; }

        // The player with this id, if loaded.
        static Player PlayerOf(long id)
        {
            // A linear scan of loaded players. It returns null when the keeper isn't loaded, which
            // leaves a thrall with base life and no follow target.
            foreach (var p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == id) return p;
            return null;
        }

        // THE LIFE of a raised thrall: the base seconds, scaled by the effect
        // duration of the keeper when the keeper is this client's player;
        // other keepers get the base seconds.
        static float LifeFor(Player keeper)
        {
            // Example: Seconds 30, EffectDurationPct 0.5 and a multiplier of 1.2 give 30 × 1.5 ×
            // 1.2 = 54 seconds. A percent of -0.95 is floored to a factor of 0.1, giving 3 seconds
            // before the multiplier.
            var life = Mathf.Max(1f, Dominate.Seconds);
            if (keeper != null && keeper == Player.m_localPlayer && S != null)
            {
                var ctx = Subjects.Of(Subject.Melee, Subject.Minion).Slotted();
                // The scope is entered before the stat reads and left in finally, so a throwing
                // read can't leave the row scope open.
                int scope = PassiveTree.Gems.GemScope.EnterRow(Stat.DominatingBlow, null);
                try
                {
                    life *= Mathf.Max(0.1f, 1f + S.Get(Stat.EffectDurationPct, ctx))
                          * S.MulOf(Stat.EffectDurationPct, ctx);
                }
                finally
                {
                    PassiveTree.Gems.GemScope.Leave(scope);
                }
            }
            return life;
        }

        // THE RAISE. Spawn the dead one's prefab, write its thrall values,
        // bind it, then make it. The earliest raised give way first when the
        // count would pass the cap.
        static void Raise(Character dead, long keeperId)
        {
            var zs = ZNetScene.instance;
            if (zs == null) return;
            // The spawn uses the prefab recorded in the dead creature's ZDO. An unknown prefab
            // raises nothing.
            var prefab = zs.GetPrefab(dead.m_nview.GetZDO().GetPrefab());
            if (prefab == null) return;

            // Level 1 gives stars 0, level 3 gives 2, and level 5 is clamped to 2. Make later
            // resets the level to stars + 1, so a level-5 creature rises at level 3.
            int stars = Mathf.Clamp(dead.GetLevel() - 1, 0, 2);
            int max = Limit(stars);
            if (max <= 0) return;                    // none at this star level
            // Thralls are ordered by pt_minion_born ticks, oldest first. A thrall without the key
            // reads 0 and so is dismissed first.
            var existing = Sentinels(keeperId, stars).OrderBy(
                c => c.m_nview.GetZDO().GetLong("pt_minion_born", 0L)).ToList();
            // Example: a cap of 2 with 2 living thralls dismisses the oldest, leaving room for the
            // new one. A cap of 1 with 3 living thralls dismisses all three, so the count after
            // raising is 1.
            while (existing.Count >= max)            // the earliest yields
            {
                var j = existing[0]; existing.RemoveAt(0);
                j.GetComponent<MinionLife>()?.Dismiss();
            }
            var keeper = PlayerOf(keeperId);
            var go = UnityEngine.Object.Instantiate(prefab, dead.transform.position, dead.transform.rotation);
            var nv = go.GetComponent<ZNetView>();
            var ch = go.GetComponent<Character>();
            // A spawn without a valid view or a Character is destroyed at once, and nothing is
            // counted.
            if (nv == null || !nv.IsValid() || ch == null) { UnityEngine.Object.Destroy(go); return; }
            ch.SetLevel(dead.GetLevel());

            var z = nv.GetZDO();
            float life = LifeFor(keeper);
            z.Set(SentinelKey, true);
            z.Set(StarsKey, stars);
            z.Set(KeeperKey, keeperId);
            // The birth time comes from the network clock in ticks, and the cap check sorts on it.
            z.Set("pt_minion_born", ZNet.instance.GetTime().Ticks);
            z.Set("pt_minion_life", life);
            // pt_minion_life0 keeps the unscaled base seconds beside the scaled life.
            z.Set("pt_minion_life0", Mathf.Max(1f, Seconds));
            z.Set("pt_minion_q", 1);
            z.Set("pt_minion_keeper", keeperId);
            z.Set("pt_minion_cost", 0f);             // risen, not summoned
            z.Set("pt_tamer", keeperId);
            // Bind to the gem node holding the row when the keeper is this
            // client's player; otherwise to the technique's definition.
            if (!PassiveTree.Gems.GemGrants.RowsDirect)
            {
                // Only the local player has a gem node to look up. For other keepers, or when no
                // node holds the row, the thrall is bound to the technique definition by keeper
                // id.
                var dgem = keeper == Player.m_localPlayer
                    ? PassiveTree.Gems.GemTechniques.NodeOfRow(Stat.DominatingBlow) : null;
                if (dgem != null) PassiveTree.Gems.SummonBoardLink.Bind(z, keeper, dgem, false);
                else PassiveTree.Gems.SummonBoardLink.BindDefinition(z, keeperId, "tech-dominating-blow");
            }
            CreatureBonuses.MarkGem(z, "tech-dominating-blow");

            // Make runs only after every ZDO key is written, because it reads StarsKey and
            // pt_minion_born from the ZDO.
            Make(go, ch, keeper);
            Raised++;
            LastSentinel = ch;
        }

        // Mark, no drops, a timed life and the spectral look; the owner
        // tames it and has it follow the keeper.
        static void Make(GameObject go, Character c, Player keeper)
        {
            // Components are added only if absent, so Meet can call Make again on a thrall that
            // already has them.
            if (go.GetComponent<Minions.Mark>() == null) go.AddComponent<Minions.Mark>();
            var drop = go.GetComponent<CharacterDrop>();
            // Removing CharacterDrop means the thrall's own death drops no loot.
            if (drop != null) UnityEngine.Object.Destroy(drop);
            if (go.GetComponent<MinionLife>() == null) go.AddComponent<MinionLife>();
            SkillLooks.Spectre(c, c.m_visual != null ? c.m_visual : go,
                c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO().GetLong("pt_minion_born", 0L) : 0L);
            // Non-owners only get the components and the look. Taming, level, follow target, life
            // start and health are written by the owner alone.
            if (c.m_nview != null && c.m_nview.IsValid() && c.m_nview.IsOwner())
            {
                // Tame it, then the keeper as follow target.
                c.SetTamed(true);
                EnemyDifficulty.Ensure(c);            // AFTER SetTamed
                var stars = c.m_nview.GetZDO().GetInt(StarsKey, 0);
                // The level is restored from StarsKey; for example, StarsKey 1 forces level 2.
                if (c.GetLevel() != stars + 1) c.SetLevel(stars + 1);
                var d = go.GetComponent<MonsterAI>();
                if (d != null)
                {
                    d.MakeTame();
                    if (keeper != null) d.SetFollowTarget(keeper.gameObject);
                }
                go.GetComponent<MinionLife>()?.Begin();
                c.SetHealth(c.GetMaxHealth());
            }
        }

        // The living risen thralls of a keeper at a star level.
        public static IEnumerable<Character> Sentinels(long keeperId, int stars)
        {
            foreach (var c in Character.GetAllCharacters())
            {
                // Dead or unsynced characters are skipped, so the cap counts only living thralls
                // whose ZDO can be read.
                if (c == null || c.IsDead() || c.m_nview == null || !c.m_nview.IsValid()) continue;
                var z = c.m_nview.GetZDO();
                if (z.GetBool(SentinelKey, false) && z.GetLong(KeeperKey, 0L) == keeperId
                    && z.GetInt(StarsKey, 0) == stars) yield return c;
            }
        }

        public static bool IsSentinel(Character c)
        {
            // Unlike Dominable, this needs no ownership, so any client can read the tag.
            return c != null && c.m_nview != null && c.m_nview.IsValid()
                && c.m_nview.GetZDO().GetBool(SentinelKey, false);
        }

        // ---------- OUTGOING: a hit that dominates FLAGS itself ----------
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        static class Outgoing
        {
            [HarmonyPriority(Priority.Low)]
            static void Prefix(Character __instance, HitData hit)
            {
                try
                {
                    // Only the local player's own hits on others are flagged. Hits on the player
                    // and hits made by others pass unchanged.
                    var p = Player.m_localPlayer;
                    if (p == null || __instance == null || __instance == p || hit == null
                        || hit.GetAttacker() != p || !Dominate.Dominates(hit)) return;
                    // The hit's damage is untouched; the bit alone carries the trigger to the
                    // Incoming patch.
                    HitFlags.Set(hit, HitFlags.Of(hit) | Flag);   // the trigger's tell.
                }
                catch (Exception ex) { Guard.Report("dominating blow", ex); }
            }
        }

        // ---------- THE MARK: a flagged hit makes the target wavering ----------
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        static class Incoming
        {
            static void Postfix(Character __instance, HitData hit)
            {
                try
                {
                    // This runs after the damage RPC is handled. Dominable's owner check then
                    // limits marking to the target's owner.
                    if (__instance == null || hit == null || (HitFlags.Of(hit) & Dominate.Flag) == 0) return;
                    if (!Dominate.Dominable(__instance)) return;
                    if (!(hit.GetAttacker() is Player keeper)) return;   // only a player's blow raises
                    var z = __instance.m_nview.GetZDO();
                    // A later flagged hit replaces the entry, renewing the deadline and taking the
                    // new striker as keeper.
                    Dominate.marks[z.m_uid] = new Marked { Keeper = keeper.GetPlayerID(), Until = Time.time + Mathf.Max(0.1f, Dominate.MarkSeconds) };
                    z.Set(Dominate.MarkKey, true);
                    Dominate.Marks++;
                    SkillLooks.Dominated(__instance, Mathf.Max(0.1f, Dominate.MarkSeconds));
                }
                catch (Exception ex) { Guard.Report("dominating blow: mark", ex); }
            }
        }

        // ---------- THE KILLING BLOW: the wavering one rises ----------
        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        static class Death
        {
            [HarmonyPriority(Priority.VeryHigh)]
            static void Prefix(Character __instance)
            {
                try
                {
                    // Only the owner recorded the mark in its dictionary, so non-owners return
                    // here.
                    if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
                    var uid = __instance.m_nview.GetZDO().m_uid;
                    if (!Dominate.marks.TryGetValue(uid, out var m)) return;
                    // The entry is removed before the checks, so each mark is consumed once even
                    // when its deadline has passed.
                    Dominate.marks.Remove(uid);
                    // An expired mark raises nothing, and bosses and players never rise.
                    if (Time.time > m.Until || __instance.IsBoss() || __instance.IsPlayer()) return;
                    Dominate.Raise(__instance, m.Keeper);
                }
                catch (Exception ex) { Guard.Report("dominating blow: raise", ex); }
            }
        }

        // ---------- WAKE: a loaded thrall is made again ----------
        // One frame after it wakes, once its values are readable.
        [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
        static class Meet
        {
            static void Postfix(Character __instance)
            {
                try
                {
                    if (__instance != null && __instance.m_nview != null && __instance.m_nview.IsValid()
                        && __instance.m_nview.GetZDO().GetBool(Dominate.SentinelKey, false))
                        __instance.StartCoroutine(Later(__instance));
                }
                catch (Exception ex) { Guard.Report("dominating blow: sentinel", ex); }
            }
            static IEnumerator Later(Character c)
            {
                yield return null;
                // The character may have been destroyed or unsynced during the one-frame wait.
                if (c == null || c.m_nview == null || !c.m_nview.IsValid()) yield break;
                // The keeper id reads 0 when the key is missing. PlayerOf then finds no one, so
                // the thrall gets no follow target.
                Dominate.Make(c.gameObject, c, Dominate.PlayerOf(c.m_nview.GetZDO().GetLong(Dominate.KeeperKey, 0L)));
            }
        }
        /// <summary>
        /// Marks are keyed by ZDOIDs of the session that is ending, so they are dropped on
        /// shutdown.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        static class Exit { static void Prefix() { Dominate.marks.Clear(); } }
    }
}
