/*
 * Summons tamed bats from a modified copy of the game's bat and makes their bites deal a set
 * damage. The ZNetScene Awake postfix builds and registers the bat prefab once. Bats spawns copies
 * near the player, stores each bat's bite and owner on its network object, and keeps them in a
 * shared list capped by the gem's limit. The Character.Damage prefix reads the stored bite back
 * and rescales every hit a bat lands.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems
{
    /// <summary>The first conjuration: Brood Call sends out bats that fight for
    /// you, with gem-scaled life and bite, a cap on how many live at once, and
    /// nothing dropped when they crumble.</summary>
    public static class GemSummons
    {
        public const string BatPrefab = "PT_GemBat";
        const string BiteKey = "pt.gem.bite";
        const string OwnerKey = "pt.gem.owner";

        /// <summary>
        /// Live bats from this client's casts in spawn order, oldest first. Dead or destroyed
        /// entries are pruned before use.
        /// </summary>
        static readonly List<Character> mine = new List<Character>();
        /// <summary>
        /// Time.time at which the next cast may happen; GemRuntime.ForceProc skips this wait.
        /// </summary>
        static float ready;
        static GameObject shelf;

        public static void Bats(Player me, Node e, float weaponBase)
        {
            if (me == null || (Time.time < ready && !GemRuntime.ForceProc)) return;
            var d = e.Def;
            var s = e.Mods;
            var rank = e.Rank;
            ready = Time.time + Cooldowns.Of(d.P("cooldown") * s.CooldownMore, Subject.PassiveEffect);
            mine.RemoveAll(c => c == null || c.IsDead());

            var limit = GemCast.Limit(e, d.P("limit"));
            var count = Mathf.Max(1, Mathf.RoundToInt(d.P("count")));
            var prefab = ZNetScene.instance?.GetPrefab(BatPrefab);
            if (prefab == null) return;
            var life = GemCast.Duration(e, d.P("duration"), GemCast.Scope(d));
            var own = GemCast.Own(e);
            var mm = Subjects.Of(Subject.Minion);
            var scale = own.Total(Stat.MaxHealthPct, mm) + own.Alt(Stat.MaxHealthPct, Form.Inc, mm);
            var hp = GemCatalog.Value(d, "health", rank)
                * Effects.LayerOn(CreatureBonuses.MinionHealthFactor(Progress.Current?.Stats) - 1f, scale)
                * own.MulOf(Stat.MaxHealthPct, mm);
            // Bite is a quarter of the weapon base, scaled by rank and the minion damage
            // multipliers. For example, a base of 40 with all multipliers at 1 gives 10.
            var bite = weaponBase * 0.25f * GemCatalog.Rank(d, 1f, rank)
                * s.MinionDamageMore * own.MulOf(Stat.MinionDamagePct) * own.MulOf(Stat.DamagePct, mm);
            LastLife = hp;
            LastBite = bite;
            LastSeconds = life;
            for (var i = 0; i < count; i++)
            {
                // Before each spawn, the oldest bats are despawned until the list is under the
                // limit. With a limit of 3, three bats alive and a count of 2, the two oldest go.
                while (mine.Count >= limit)
                {
                    var oldest = mine[0];
                    mine.RemoveAt(0);
                    Despawn(oldest);
                }
                // The spawn point is 1.5 units from the player in a random horizontal direction
                // and 1.8 units up.
                var at = me.transform.position
                    + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * 1.5f
                    + Vector3.up * 1.8f;
                var go = Object.Instantiate(prefab, at, Quaternion.identity);
                var c = go.GetComponent<Character>();
                if (c == null)
                {
                    Object.Destroy(go);
                    continue;
                }
                // The ZDO is null when the bat has no valid network view. In that case no bite or
                // owner is stored, and Bite leaves its hits alone.
                var z = c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
                SummonBoardLink.Bind(z, me, e, false);
                z?.Set(BiteKey, bite);
                z?.Set(OwnerKey, me.GetPlayerID());
                c.SetTamed(true);
                EnemyDifficulty.Ensure(c);
                // The health result multiplies the prefab's own max health, with a floor of a
                // tenth of it. Health is then filled to the new maximum.
                EnemyDifficulty.SetScaledMaxHealth(c, c.GetMaxHealth() * Mathf.Max(0.1f, hp));
                c.SetHealth(c.GetMaxHealth());
                var ai = c.GetComponent<MonsterAI>();
                if (ai != null)
                {
                    ai.MakeTame();
                    ai.SetFollowTarget(me.gameObject);
                }
                var timed = go.GetComponent<CharacterTimedDestruction>();
                // The template's timer does not start on awake, so the computed duration starts it
                // here.
                if (timed != null) timed.Trigger(life);
                mine.Add(c);
                Summoned++;
                LastBat = c;
                SpellLooks.Play(SpellLooks.Look.BroodCall, at, Vector3.up, 1f, SpellLooks.Tone.None,
                    null, 0f, default(Vector3), 0f);
            }
        }

        static void Despawn(Character c)
        {
            // Only the network owner destroys the bat; elsewhere it is just dropped from the list
            // and stays alive.
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return;
            if (c.m_nview.IsOwner()) ZNetScene.instance?.Destroy(c.gameObject);
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        static class Bite
        {
            [HarmonyPriority(Priority.High)]
            static void Prefix(HitData hit)
            {
                var a = hit?.GetAttacker();
                if (a == null || a.m_nview == null || !a.m_nview.IsValid()) return;
                // Bats are matched by name prefix, because clones of the prefab carry its name.
                if (!a.gameObject.name.StartsWith(BatPrefab)) return;
                var target = a.m_nview.GetZDO().GetFloat(BiteKey, 0f);
                if (target <= 0f) return;
                var total = hit.m_damage.GetTotalDamage();
                // All damage is scaled by the bite over the hit's total, so a 40-point hit with a
                // bite of 10 is multiplied by 0.25. A hit with no damage becomes pure pierce.
                if (total <= 0f) hit.m_damage.m_pierce = target;
                else hit.m_damage.Modify(target / total);
            }
        }

        // One bat, copied off the game's own and then made into something else.
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class Make
        {
            static void Postfix(ZNetScene __instance)
            {
                try
                {
                    // Awake runs on each scene load, so an already registered bat ends the work
                    // here.
                    if (__instance.GetPrefab(BatPrefab) != null) return;
                    var src = __instance.GetPrefab("Bat");
                    if (src == null) return;
                    if (shelf == null)
                    {
                        shelf = new GameObject("PT_GemSummonShelf");
                        shelf.SetActive(false);
                        Object.DontDestroyOnLoad(shelf);
                    }
                    // Cloning under the inactive shelf keeps the template inactive, so its
                    // components do not wake up as a live bat.
                    var go = Object.Instantiate(src, shelf.transform);
                    go.name = BatPrefab;
                    var c = go.GetComponent<Character>();
                    if (c != null)
                    {
                        c.m_faction = Character.Faction.PlayerSpawned;
                        c.m_name = L.Id("gem.bat.name", "Brood Bat");
                        c.m_boss = false;
                    }
                    // A summon drops nothing when it crumbles.
                    var drop = go.GetComponent<CharacterDrop>();
                    // DestroyImmediate removes the drop component at once, before the template is
                    // registered.
                    if (drop != null) Object.DestroyImmediate(drop);
                    var timed = go.GetComponent<CharacterTimedDestruction>() ?? go.AddComponent<CharacterTimedDestruction>();
                    timed.m_triggerOnAwake = false;
                    timed.m_timeoutMin = timed.m_timeoutMax = 12f;
                    go.AddComponent<Minions.Mark>();
                    Content.Prefab(go);
                }
                catch (System.Exception x)
                {
                    Plugin.Log?.LogError("Gems: bat prefab " + x);
                }
            }
        }

        /// <summary>
        /// Reading this also prunes dead and destroyed bats from the shared list.
        /// </summary>
        public static int Alive
        {
            get { mine.RemoveAll(c => c == null || c.IsDead()); return mine.Count; }
        }
        public static int Summoned;
        public static float LastLife, LastBite, LastSeconds;
        public static Character LastBat;
    }
}
