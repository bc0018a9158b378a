/*
 * Turns the local player's combat moments into gem events and runs the effects of the gems that
 * fire. Harmony patches on Character.Damage, Projectile.Setup/OnHit, Humanoid.BlockAttack and the
 * stamina getters build GemEvent objects, and Fire offers each one to every matching trigger gem,
 * where MetaEnergy decides whether the gem actually goes off. Effects such as Run, Echo, Shards,
 * Chain and ChainOn spawn projectiles through Shoot or deal hops through GemHits.Deal, then settle
 * any self-inflicted fire through PaySelf. Thread-static "flying" and "striking" fields are set in
 * prefixes and restored in finalizers, so code nested inside a hit can see which shot or target is
 * current. The struck table, the AilRpc handler and Afflicted together credit ailments that
 * another peer applies, and ZNet shutdown clears all of this per-session state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems
{
    /// <summary>
    /// Gem slot effects: trigger feeding, shots, chains and ailment credit.
    /// </summary>
    public static class GemRuntime
    {
        /// <summary>Diagnostic counters.</summary>
        public static int Fired, Triggered;
        /// <summary>Test control: fire regardless of cooldown/triggers.</summary>
        public static bool ForceProc;
        /// <summary>Test control: ignore recharge holds.</summary>
        public static bool NoRest;
        /// <summary>Gem shots fired and the damage of the last one (diagnostics).</summary>
        public static int Shots;
        public static float LastShotDamage;
        /// <summary>
        /// Counts nested PaySelf damage calls on this thread; SelfHit reads it so Excluded treats
        /// our own self-damage as not creditable.
        /// </summary>
        [ThreadStatic] private static int selfDepth;
        /// <summary>Extra chain heads found by forking.</summary>
        public static int Forked;
        /// <summary>Default range of a chain hop.</summary>
        public const float ChainHop = 8f;
        /// <summary>
        /// Both are written by Shoot for diagnostics: the pierce count given to the last gem shot,
        /// and the total damage the projectile holds after Setup, which can differ from
        /// LastShotDamage taken from the HitData passed in.
        /// </summary>
        public static int LastPierce;
        public static float LastShotCarried;
        /// <summary>
        /// Cached fallback shard prefab, filled by IceShard when no custom looks are loaded; a null
        /// result is retried on the next call.
        /// </summary>
        private static GameObject iceShard;
        /// <summary>What the meta gem fed from (gem id -> times fed).</summary>
        public static readonly Dictionary<string, int> Fed = new Dictionary<string, int>();
        /// <summary>Last meta firing, for the feed readout.</summary>
        public static string Last = "";

        /// <summary>
        /// Scratch list reused by EnemiesNear; callers always get a fresh list, so they can keep it
        /// while this one is refilled.
        /// </summary>
        private static readonly List<Character> near = new List<Character>();
        private static readonly Dictionary<string, float> ready =
            new Dictionary<string, float>();
        /// <summary>
        /// Gem instance id -&gt; the last action id it was offered. Example: one swing with action
        /// 42 hits three foes; a hit gem is offered the first hit and skips the other two.
        /// </summary>
        private static readonly Dictionary<string, int> lastAction =
            new Dictionary<string, int>();
        private static StatSet S => Progress.Current?.Stats;
        /// <summary>
        /// Null until the local player exists; every entry point checks it before doing anything.
        /// </summary>
        private static Player Me => Player.m_localPlayer;

        /// <summary>
        /// Catalog, board and bonuses can each see the scheme changed; push what
        /// rebuilds once.
        /// </summary>
        public static void SchemeChanged()
        {
            GemAuras.SchemeChanged();
            // Progress.Current can be null, in which case only auras and creature bonuses are
            // refreshed.
            Progress.Current?.RecomputeStats();
            CreatureBonuses.PublishSoon();
        }

        /// <summary>Whether a character is a foe of ours: PvP players, untamed non-minion enemies.</summary>
        public static bool Enemy(Character c, Player me)
        {
            // Null, dead or self is never a foe, so callers may pass a possibly null target
            // straight in.
            if (c == null || me == null || c == me || c.IsDead()) return false;
            // Other players count only when both sides have PvP switched on.
            if (c is Player other) return me.IsPVPEnabled() && other.IsPVPEnabled();
            // Tamed creatures and minions are excluded even when BaseAI would call them hostile.
            if (c.IsTamed() || CreatureTags.Minion(c)) return false;
            return BaseAI.IsEnemy(me, c);
        }

        /// <summary>Foes within a radius of a point.</summary>
        public static List<Character> EnemiesNear(Vector3 at, float radius, Player me)
        {
            // Cleared before filling so results from an earlier query don't mix in, and again
            // afterwards so the shared list holds no characters between calls.
            near.Clear();
            AreaReach.AroundBodies(at, radius, near, null);
            var found = new List<Character>();
            foreach (Character c in near)
                if (Enemy(c, me)) found.Add(c);
            near.Clear();
            return found;
        }

        /// <summary>Fire damage from the heart support, with its share paid by ourselves.</summary>
        internal static void Heart(ref HitData.DamageTypes d, SupportMods m, Player me,
            List<float> selfFire)
        {
            // Example: max health 200 and HeartLifeShare 0.1 add 20 fire to the caller's damage;
            // with HeartSelfShare 0.5, 10 is queued for PaySelf. Nothing is paid until the list is
            // settled.
            if (m.HeartLifeShare <= 0f || me == null) return;
            float fire = me.GetMaxHealth() * m.HeartLifeShare;
            d.m_fire += fire;
            selfFire.Add(fire * m.HeartSelfShare);
        }

        /// <summary>
        /// All queued shares become one unblockable, undodgeable fire hit on ourselves. Echo.Mark,
        /// skill None and the raised selfDepth all make Excluded skip it, so paying the cost never
        /// feeds gems or earns ailment credit.
        /// </summary>
        private static void PaySelf(Player me, List<float> selfFire)
        {
            float total = 0f;
            foreach (float f in selfFire) total += f;
            // An empty list, shares summing to zero or a dead player means no hit at all.
            if (total <= 0f || me == null || me.IsDead()) return;
            var hit = new HitData();
            hit.m_damage.m_fire = total;
            hit.m_point = me.GetCenterPoint();
            hit.m_dir = Vector3.up;
            hit.m_skill = Skills.SkillType.None;
            Combat.Echo.Mark(hit);
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            selfDepth++;
            // The finally lowers the depth even if Damage throws, so SelfHit cannot stay stuck on.
            try { me.Damage(hit); }
            finally { selfDepth--; }
        }

        /// <summary>
        /// Offer an event to every working trigger gem, once per unique action.
        /// Returns how many gems were fed.
        /// </summary>
        public static int Fire(GemEvent ev)
        {
            Player me = Me;
            if (me == null || me.IsDead() || ev == null) return 0;
            Scheme scheme = GemPlayer.Scheme;
            // Over capacity, no gem reacts to anything.
            if (scheme.OverCapacity) return 0;
            int fired = 0;
            // A copy of the nodes is walked, so feeding a gem can change Nodes without
            // invalidating this loop.
            foreach (Node e in scheme.Nodes.Values.ToList())
            {
                // Only working nodes whose Role is the default value act as triggers here.
                if (!e.Works || e.Def.Role != default) continue;
                // Custom gems need both the Custom kind and an equal custom name. Otherwise the
                // kinds must be equal, except that a Block gem also takes Parry events; a Parry
                // gem does not take blocks.
                bool match = e.Def.Event == TriggerEvent.Custom
                    ? ev.Kind == TriggerEvent.Custom && ev.Custom == e.Def.CustomEvent
                    : e.Def.Event == ev.Kind
                      || (e.Def.Event == TriggerEvent.Block && ev.Kind == TriggerEvent.Parry);
                if (!match) continue;
                // Killing-blow gems ignore kill events where the kill did not come from the same
                // blow.
                if (e.Def.Kill == KillCredit.KillKind.KillingBlow && IsKill(ev.Kind) && !ev.KillingBlow)
                    continue;
                string iid = e.Gem.Iid;
                // Action 0 carries no identity and is never deduplicated, so every block feeds. A
                // repeat of the last action id is skipped unless ForceProc is set.
                if (!ForceProc && ev.Action != 0
                    && lastAction.TryGetValue(iid, out int previous) && previous == ev.Action)
                    continue;
                if (ev.Action != 0) lastAction[iid] = ev.Action;
                // Counts every offer, whether or not the gem then fires.
                Fed[e.Cell.Id] = (Fed.TryGetValue(e.Cell.Id, out int times) ? times : 0) + 1;
                // MetaEnergy.Feed makes the final decision; only a true result counts as fired.
                if (MetaEnergy.Feed(e, ev, me, ForceProc))
                {
                    Triggered++;
                    fired++;
                }
            }
            return fired;
        }

        /// <summary>
        /// Remembers the prefab name, minus the "(Clone)" suffix, and the weapon of the local
        /// player's last launched shot. Gem shots are already in GemHits.echoes when their Setup
        /// runs, so they never overwrite it.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), "Setup")]
        private static class ShotSetup
        {
            private static void Postfix(Projectile __instance,
                Character owner, ItemDrop.ItemData item)
            {
                if (owner == null || owner != Player.m_localPlayer || __instance == null) return;
                if (GemHits.echoes.TryGetValue(__instance, out _)) return;
                lastShot = __instance.gameObject.name.Replace("(Clone)", "").Trim();
                lastShotWeapon = item;
            }
        }

        /// <summary>
        /// While Projectile.OnHit runs, the flying fields describe the hitting shot, so Damage
        /// patches called from inside it see that shot's weapon and prefab. High priority sets them
        /// before other prefixes run.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static class ShotHit
        {
            /// <summary>
            /// Early: remember the weapon, prefab and flight of the shot that hits.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            private static void Prefix(Projectile __instance,
                out (ItemDrop.ItemData w, string prefab, Vector3 dir) __state)
            {
                // The outer values are saved first; with a null instance the fields stay as they
                // were, and the finalizer restores the same values.
                __state = (flyingWeapon, flyingPrefab, flyingDir);
                if (__instance == null) return;
                flyingWeapon = __instance.m_weapon;
                flyingPrefab = __instance.gameObject.name.Replace("(Clone)", "").Trim();
                flyingDir = __instance.m_vel;
            }

            /// <summary>
            /// Finalizers run even when OnHit throws, so a nested hit always restores the outer
            /// shot's values.
            /// </summary>
            private static void Finalizer((ItemDrop.ItemData w, string prefab, Vector3 dir) __state)
            {
                (flyingWeapon, flyingPrefab, flyingDir) = __state;
            }
        }


        /// <summary>The item behind a hit: worn for swings, flown for shots.</summary>
        public static ItemDrop.ItemData HitWeapon(HitData hit, Player me)
        {
            // Swings use the worn weapon (null without a player). Shots prefer the projectile
            // currently hitting and fall back to the last one launched.
            if (!CriticalHits.IsProjectile(hit))
                return me?.GetCurrentWeapon();
            return flyingWeapon ?? lastShotWeapon;
        }

        /// <summary>Damage we do not credit to keystones: our own sources.</summary>
        private static bool Excluded(HitData hit)
            => GemHits.Ours || SelfHit || ChainLightning.Ours || BossSigilPowers.Ours || Immobilize.Ours
                || Combat.Echo.Is(hit) || Combat.Thorns.IsHit(hit) || Phantoms.Is(hit)
                || hit.m_skill == Skills.SkillType.None;

        /// <summary>Item-built build-up from the base weapon: equipped affixes.</summary>
        internal static void ItemRows(HitData hit, ItemDrop.ItemData w)
        {
            // For each ailment kind, adds the weapon's AilmentBuildPct affix bonus as a row on the
            // hit; zero bonuses add nothing, and a null hit or weapon adds nothing.
            if (hit == null || w == null) return;
            foreach (Subject k in CrossAilments.Kinds)
            {
                float p = ItemAffixes.Bonus(w, Stat.AilmentBuildPct, k);
                if (p != 0f) CrossAilments.Add(hit, Stat.AilmentBuildPct, k, p);
            }
        }

        /// <summary>
        /// The RPC instance the handler was registered on; comparing by reference registers once
        /// per instance and again after a new one is created. Shutdown resets it.
        /// </summary>
        private static ZRoutedRpc registered;

        private static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            registered = ZRoutedRpc.instance;
            // The sender is ignored and the int is cast back to the TriggerEvent that Afflicted
            // sent.
            ZRoutedRpc.instance.Register<ZDOID, int>(AilRpc,
                (sender, id, kind) => AfflictedHere(id, (TriggerEvent)kind));
        }

        internal static bool IsKill(TriggerEvent e)
            => e == TriggerEvent.KillBurning || e == TriggerEvent.KillBleeding;

        /// <summary>Burning kills seen (diagnostics).</summary>
        public static int BurningKills;

        /// <summary>
        /// A reported death: burning and bleeding kills feed the kill gems.
        /// </summary>
        internal static void Killed(KillNews.Death d)
        {
            // Only deaths flagged Own and not BoardHit count; of those, only ignited ones
            // or ones with bleed left go on.
            if (d == null || !d.Is(KillNews.Own) || d.Is(KillNews.BoardHit)) return;
            bool burn = d.Is(KillNews.Burning);
            if (!burn && d.Bleed <= 0f) return;
            // Blow becomes KillingBlow, which gates killing-blow gems in Fire.
            Killed(d.Pos, d.MaxHp, burn, d.Bleed,
                d.Is(KillNews.Boss), d.Is(KillNews.Blow));
        }

        /// <summary>
        /// Sender and receiver use the same name, so every client registers it through Register.
        /// </summary>
        private const string AilRpc = "PT_GemAilment";

        /// <summary>
        /// A death that is both burning and bleeding fires two separate events. The weapon reported
        /// is the one held now.
        /// </summary>
        internal static void Killed(Vector3 pos, float maxHp, bool burning, float bleed,
            bool boss, bool blow = true)
        {
            Player me = Me;
            if (me == null) return;
            // Counted even when no gem ends up fed.
            if (burning) BurningKills++;
            if (burning)
                Fire(new GemEvent { Kind = TriggerEvent.KillBurning,
                    Pos = pos, DeathMaxHp = maxHp, Boss = boss, KillingBlow = blow,
                    Weapon = me.GetCurrentWeapon() });
            if (bleed > 0f)
                Fire(new GemEvent { Kind = TriggerEvent.KillBleeding,
                    Pos = pos, DeathMaxHp = maxHp, BleedLeft = bleed, Boss = boss,
                    KillingBlow = blow, Weapon = me.GetCurrentWeapon() });
        }

        /// <summary>
        /// True only while PaySelf's Damage call is on this thread's stack.
        /// </summary>
        public static bool SelfHit => selfDepth > 0;

        /// <summary>Direct-hit kinds we hang off Character.Damage: mine only.</summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class OnHit
        {
            /// <summary>Late: feed hit and crit gems once the hit has landed.</summary>
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Character __instance, HitData hit)
            {
                // Exceptions are reported here rather than thrown out of Character.Damage.
                try
                {
                    Player me = Me;
                    if (me == null || hit == null || hit.GetAttacker() != me) return;
                    if (Excluded(hit) || !Enemy(__instance, me)) return;
                    // Without any gems, the event is not built.
                    if (GemPlayer.Scheme.Nodes.Count == 0) return;
                    bool projectile = CriticalHits.IsProjectile(hit);
                    // HitDamage is cloned so later changes to the hit do not alter the event.
                    // Action is the blow id used for once-per-action feeding, and the shot fields
                    // come from the projectile hitting now or else the last one launched.
                    GemEvent basic = new GemEvent
                    {
                        Kind = TriggerEvent.Hit,
                        Target = __instance,
                        Pos = hit.m_point,
                        Projectile = projectile,
                        HitDamage = hit.m_damage.Clone(),
                        HasHit = true,
                        Weapon = projectile ? flyingWeapon ?? lastShotWeapon : me.GetCurrentWeapon(),
                        Action = CriticalHits.BlowOf(hit),
                        ShotPrefab = projectile ? (flyingPrefab ?? lastShot) : null,
                        Crit = CriticalHits.CritOf(hit, out _),
                        Boss = __instance.IsBoss(),
                    };
                    Fire(basic);

                    // The same event is sent again as a crit with the same action and target, so
                    // crit gems are fed once per blow as well.
                    if (basic.Crit)
                    {
                        basic.Kind = TriggerEvent.Crit;
                        Fire(basic);
                    }
                }
                catch (Exception e) { Guard.Report("gems: on hit", e); }
            }
        }

        /// <summary>Item build-up rows for our hits.</summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class ItemBuildup
        {
            /// <summary>
            /// Last priority runs this after the other Damage prefixes, just before the original
            /// method.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(HitData hit)
            {
                try
                {
                    Player me = Me;
                    if (me == null || hit == null || hit.GetAttacker() != me) return;
                    if (Excluded(hit)) return;
                    // HitWeapon picks the swung weapon or the shot's weapon, so affixes come from
                    // whichever item delivered the hit.
                    ItemRows(hit, HitWeapon(hit, me));
                }
                catch (Exception e) { Guard.Report("gems: item build-up", e); }
            }
        }

        /// <summary>Run a gem's effect: spell, extension or curse, then pay the self-damage.</summary>
        internal static void Run(Node e, GemEvent ev, Player me)
        {
            GemDef def = e.Def;
            // Feed readout in the form "gem id <- event kind".
            Last = $"{def.Id} <- {ev.Kind}";
            // Cast spells are handled entirely by SpellGems and pay no self-damage here.
            if (def.IsCastSpell) { SpellGems.Run(e, ev, me, true); return; }
            var selfFire = new List<float>();
            // An extension may queue self-fire shares; a curse goes on the struck target if it is
            // a foe, else on the attacker (set by block and parry events), else on no one.
            if (def.Ext != null) def.Ext.Run(e, ev, me, selfFire);
            else if (def.IsCurse)
            {
                Character foe = ev.Target != null && Enemy(ev.Target, me)
                    ? ev.Target : ev.Attacker != null && Enemy(ev.Attacker, me) ? ev.Attacker : null;
                if (foe != null)
                    Curses.Cast(me, foe, e.Gem, e.Mods, Curses.Mode.Timed, 0, GemCast.Own(e));
            }
            // Runs even when nothing was queued, in which case PaySelf does nothing.
            PaySelf(me, selfFire);
        }

        /// <summary>
        /// Lets other gem code settle self-fire shares it collected itself.
        /// </summary>
        internal static void Pay(Player me, List<float> selfFire) => PaySelf(me, selfFire);

        /// <summary>Nearest foe within range, skipping those already taken.</summary>
        internal static Character Nearest(Vector3 at, float range, Player me, HashSet<Character> skip = null)
        {
            // Starts at range squared, so only foes strictly inside range win; on ties the first
            // found is kept. Example: range 8 gives 64; foes at 5 m (25) and 7 m (49) give the 5 m
            // one.
            Character best = null;
            float bestSq = range * range;
            foreach (Character c in EnemiesNear(at, range, me))
            {
                if (skip != null && skip.Contains(c)) continue;
                float sq = (c.transform.position - at).sqrMagnitude;
                if (sq < bestSq)
                {
                    bestSq = sq;
                    best = c;
                }
            }
            return best;
        }

        /// <summary>Chain damage from a first target, forking into extra heads.</summary>
        public static void Chain(Character first, Player me, HitData.DamageTypes dmg, int targets,
            float range, Node e, Vector3? from)
        {
            // One done set is shared by all heads, so no foe is hit twice across forks.
            var done = new HashSet<Character>();
            // With a source point, each head's bolt starts at the same offset from that head as
            // from was from the first target. Example: 3 m above the first target means 3 m above
            // every head. Without one, ChainFrom uses the player's centre and draws no opening
            // bolt.
            foreach (Character c in Forks(first, me, range, e, done))
                ChainFrom(c, me, dmg, targets, range, e,
                    from.HasValue ? c.GetCenterPoint() + (from.Value - first.GetCenterPoint()) : (Vector3?)null,
                    done);
        }

        /// <summary>The first target plus the nearest foes it forks to.</summary>
        public static List<Character> Forks(Character first, Player me, float range, Node e,
            HashSet<Character> done)
        {
            // The first target is always a head. Up to LinkTargets extra heads are the foes
            // nearest to it, and the search stops once none are left in range.
            var heads = new List<Character> { first };
            done.Add(first);
            int forks = SkillReach.LinkTargets(e, true);
            for (int i = 0; i < forks; i++)
            {
                Character next = Nearest(first.transform.position, range, me, done);
                if (next == null) break;
                heads.Add(next);
                done.Add(next);
                Forked++;
            }
            return heads;
        }

        private static void ChainFrom(Character first, Player me, HitData.DamageTypes dmg, int targets,
            float range, Node e, Vector3? from, HashSet<Character> done)
        {
            // The opening bolt is drawn only when a source point was given.
            if (from.HasValue) GemBolts.Show(from.Value, first.GetCenterPoint());
            GemHits.Deal(first, me, dmg, from ?? me.GetCenterPoint(), e, 0f, false);
            done.Add(first);
            // The first target takes full damage; every later hop takes dmg scaled once by
            // ChainMore, so the scaling does not compound.
            HitData.DamageTypes hop = dmg;
            hop.Modify(e.Mods.ChainMore);
            Character at = first;
            // targets counts the first target, so 3 means the first plus two hops. Each hop
            // searches around the last target struck.
            for (int i = 1; i < targets; i++)
            {
                Character next = Nearest(at.transform.position, range, me, done);
                if (next == null) break;
                GemBolts.Show(at.GetCenterPoint(), next.GetCenterPoint());
                GemHits.Deal(next, me, hop, at.GetCenterPoint(), e, 0f, false);
                done.Add(next);
                at = next;
            }
        }

        /// <summary>Chain on from a struck target; returns the hops made.</summary>
        public static int ChainOn(Character at, Player me, HitData.DamageTypes dmg, Node e,
            ICollection<Character> done, float range = ChainHop)
        {
            // Returns 0 with nothing dealt when any argument is missing or the gem has no chains.
            if (at == null || me == null || e == null) return 0;
            int chains = GemCast.LinkChains(e, true);
            if (chains <= 0) return 0;
            // The caller's done set is copied and not modified; its members and the struck target
            // are skipped.
            var taken = new HashSet<Character>(done ?? new Character[0]) { at };
            HitData.DamageTypes hop = dmg;
            hop.Modify(e.Mods.ChainMore);
            int hops = 0;
            for (int i = 0; i < chains; i++)
            {
                Character next = Nearest(at.transform.position, range, me, taken);
                if (next == null) break;
                GemBolts.Show(at.GetCenterPoint(), next.GetCenterPoint());
                GemHits.Deal(next, me, hop, at.GetCenterPoint(), e, 0f, false);
                taken.Add(next);
                at = next;
                hops++;
            }
            return hops;
        }

        /// <summary>Fire a share of a shot's damage again as copies of the same projectile.</summary>
        internal static void Echo(Node e, GemEvent ev, Player me, float share)
        {
            // Only events carrying a shot prefab, meaning projectile hits, can echo; the prefab
            // must still have a Projectile. Example: 40 hit damage at share 0.25 gives copies
            // carrying 10.
            GameObject prefab = ev.ShotPrefab != null ? ZNetScene.instance?.GetPrefab(ev.ShotPrefab) : null;
            if (prefab == null || prefab.GetComponent<Projectile>() == null) return;
            HitData.DamageTypes dmg = ev.HitDamage;
            dmg.Modify(share);
            // Copies fan evenly over -8 to 8 degrees; three copies fly at -8, 0 and 8. Only the
            // first copy counts for ProjectileAdrenaline.
            int count = 1 + GemCast.Projectiles(e);
            Vector3 origin = me.GetCenterPoint() + Vector3.up * 0.4f;
            Vector3 dir = (ev.Target.GetCenterPoint() - origin).normalized;
            WaveFx.Play(WaveFx.Cue.GemEcho, origin + dir * 0.6f, dir, 0.7f);
            // One HitData is built and shared by every copy.
            HitData hit = GemCast.Copy(e, me, dmg, origin, dir, true);
            for (int i = 0; i < count; i++)
            {
                float angle = count > 1 ? Mathf.Lerp(-8f, 8f, (float)i / (count - 1)) : 0f;
                Projectile p = Shoot(prefab, me, origin, Quaternion.AngleAxis(angle, Vector3.up) * dir,
                    e.Def.P("speed"), hit, e, null, ev.Weapon);
                if (i > 0) ProjectileAdrenaline.Suppress(p);
            }
        }

        /// <summary>Spawn and launch a gem projectile with its support modifiers.</summary>
        internal static Projectile Shoot(GameObject prefab, Player me, Vector3 origin, Vector3 dir,
            float speed, HitData h, Node e, GameObject ignore = null, ItemDrop.ItemData source = null)
        {
            SupportMods mods = e.Mods;
            // The projectile spawns 0.4 m ahead of origin along its direction.
            GameObject go = UnityEngine.Object.Instantiate(prefab, origin + dir * 0.4f,
                Quaternion.LookRotation(dir));
            Projectile p = go.GetComponent<Projectile>();
            if (p == null)
            {
                // A prefab without a Projectile is destroyed and null is returned.
                UnityEngine.Object.Destroy(go);
                return null;
            }
            // The echoes entry must exist before Setup below, so ShotSetup recognises a gem shot
            // and does not record it as the player's last shot.
            GemHits.echoes.Remove(p);
            GemHits.echoes.Add(p, new GemHits.EchoShot
            {
                BurstShare = mods.BurstShare,
                BurstRadius = GemHits.BurstRadius(e),
                Mods = mods,
            });
            p.m_respawnItemOnHit = false;
            p.m_spawnItem = null;
            p.m_doOwnerRaytest = false;
            p.m_onlySpawnedProjectilesDealDamage = false;
            // Velocity is direction times speed times the gem's shot-speed factor; for example
            // speed 30 and factor 1.2 give 36.
            p.Setup(me, dir * speed * GemCast.ShotSpeed(e), -1f, h, null, null);
            StarterStaves.FitBlast(p, source);
            Volleys.JoinBoard(p, e);
            Shots++;
            LastShotDamage = h.m_damage.GetTotalDamage();
            LastShotCarried = p.m_damage.GetTotalDamage();
            LastShotFlight = $"{go.name} at {origin} vel {p.m_vel.magnitude:0.#} ttl {p.m_ttl:0.##} owner {(p.m_owner != null ? p.m_owner.name : "none")}";
            int pierce = GemCast.Pierces(e);
            int chain = GemCast.Chains(e);
            int bounce = GemCast.Ricochets(e);
            ProjMods existing = go.GetComponent<ProjMods>();
            // A ProjMods component is added only when there is something to carry, or reused if
            // the prefab already has one. Pierce adds to the existing value, chain and bounce
            // replace it, and ignore is set only when given (shards ignore the foe they burst
            // from).
            if (pierce > 0 || ignore != null || chain > 0 || bounce > 0 || existing != null)
            {
                ProjMods pm = existing ?? go.AddComponent<ProjMods>();
                if (pierce > 0) pm.Pierce += pierce;
                if (ignore != null) pm.Ignore = ignore;
                pm.Chain = chain;
                pm.Bounce = bounce;
            }
            LastPierce = pierce;
            return p;
        }

        /// <summary>The ice shard projectile: custom looks, else the staff's own shot.</summary>
        internal static GameObject IceShard()
        {
            // Custom looks win, then the cached prefab, then the ice staff's attack projectile,
            // then the scene prefab by name.
            GameObject looks = IceShardLooks.Shard;
            if (looks != null) return looks;
            if (iceShard != null) return iceShard;
            ItemDrop staff = ObjectDB.instance?.GetItemPrefab("StaffIceShards")?.GetComponent<ItemDrop>();
            GameObject shot = staff?.m_itemData?.m_shared?.m_attack?.m_attackProjectile;
            iceShard = shot ?? ZNetScene.instance?.GetPrefab("staff_iceshard_projectile");
            return iceShard;
        }

        /// <summary>Burst ice shards from a target toward the nearest foes, fanning the rest.</summary>
        internal static void Shards(Node e, GemEvent ev, Player me, HitData.DamageTypes dmg)
        {
            GameObject shard = IceShard();
            if (shard == null) return;
            GemDef def = e.Def;
            SupportMods mods = e.Mods;
            // Taken before Heart adds fire, for the readout only.
            float baseDamage = dmg.GetTotalDamage();
            Character struckFoe = ev.Target != null && !ev.Target.IsDead() ? ev.Target : null;
            // Shards burst from a living struck foe's centre, otherwise from one metre above the
            // event position, raised a further 0.3 m.
            Vector3 origin = (struckFoe != null ? struckFoe.GetCenterPoint() : ev.Pos + Vector3.up)
                + Vector3.up * 0.3f;
            // At least one shard: the gem's count rounded, plus extra projectiles from supports.
            int count = Mathf.Max(1, Mathf.RoundToInt(def.P("count")) + GemCast.Projectiles(e));
            var selfFire = new List<float>();
            // Heart's fire is added before the hit is built, so every shard carries it.
            Heart(ref dmg, mods, me, selfFire);
            var aims = new List<Vector3>();
            List<Character> foes = EnemiesNear(origin, def.P("range"), me);
            // The struck foe is dropped, then the rest are sorted nearest first and one shard aims
            // at each until count is reached.
            foes.Remove(struckFoe);
            foes.Sort((one, other) => (one.transform.position - origin).sqrMagnitude
                .CompareTo((other.transform.position - origin).sqrMagnitude));
            foreach (Character foe in foes)
            {
                if (aims.Count >= count) break;
                aims.Add((foe.GetCenterPoint() - origin).normalized);
            }
            Vector3 away = origin - me.GetCenterPoint();
            away.y = 0f;
            // Leftover shards fan within -30 to 30 degrees around the horizontal direction away
            // from the player, or the player's facing when origin is almost straight above them.
            // Example: count 5 with two foes aimed gives leftovers at 0, 15 and 30 degrees, since
            // the angle uses the shard's own index.
            away = away.sqrMagnitude > 0.01f ? away.normalized : me.transform.forward;
            for (int i = aims.Count; i < count; i++)
            {
                float angle = count > 1 ? Mathf.Lerp(-30f, 30f, (float)i / (count - 1)) : 0f;
                aims.Add(Quaternion.AngleAxis(angle, Vector3.up) * away);
            }
            // One hit, aimed along the first aim, is shared by every shard.
            HitData built = GemCast.Build(e, me, null, dmg, origin,
                aims.Count > 0 ? aims[0] : away, 0f, true, false);
            LastShards = $"foes {foes.Count}, aims {aims.Count} of {count}, base {baseDamage:0.#}, frost {dmg.m_frost:0.#}, pierce {dmg.m_pierce:0.#}, built {built.m_damage.GetTotalDamage():0.#}, prefab {shard.name}";
            // Shards start outside the struck foe's radius plus half a metre, and also ignore it.
            float clearance = struckFoe != null ? struckFoe.GetRadius() + 0.5f : 0.3f;
            for (int i = 0; i < aims.Count; i++)
            {
                Vector3 aim = aims[i];
                Projectile p = Shoot(shard, me, origin + aim * clearance, aim, def.P("speed"), built, e,
                    struckFoe != null ? struckFoe.gameObject : null);
                // Shards beyond the gem's own count, added by supports, do not count for
                // ProjectileAdrenaline.
                if (i >= Mathf.RoundToInt(def.P("count"))) ProjectileAdrenaline.Suppress(p);
            }
            PaySelf(me, selfFire);
        }

        // Victim ZDO -> the strike that earned it ailments.
        private static readonly Dictionary<ZDOID, Strike> struck = new Dictionary<ZDOID, Strike>();
        /// <summary>
        /// Set by ShotSetup: prefab name of the local player's last launched shot.
        /// </summary>
        private static string lastShot;
        /// <summary>
        /// The flying fields are set only while a projectile's OnHit runs on this thread.
        /// </summary>
        [ThreadStatic] private static string flyingPrefab;
        /// <summary>Last gem shot and shard volley, for diagnostics.</summary>
        public static string LastShotFlight = "", LastShards = "";
        private static ItemDrop.ItemData lastShotWeapon;
        [ThreadStatic] private static ItemDrop.ItemData flyingWeapon;
        [ThreadStatic] private static Vector3 flyingDir;
        /// <summary>
        /// The target and hit of the local player's Character.Damage call currently running on this
        /// thread; Afflicted credits only against these.
        /// </summary>
        [ThreadStatic] private static Character striking;
        [ThreadStatic] private static HitData strikingHit;

        /// <summary>
        /// Blow is the action id, or 0 when the hit earns no credit; At is Time.time, checked
        /// against a 3 second window.
        /// </summary>
        private struct Strike
        {
            public int Blow;
            public float At;
            public ItemDrop.ItemData Weapon;
        }

        /// <summary>
        /// Excluded or indirect hits give 0, which Credit turns down.
        /// </summary>
        private static int StrikeBlow(HitData hit)
            => hit != null && !Excluded(hit) && HitKinds.IsDirect(hit) ? CriticalHits.BlowOf(hit) : 0;

        /// <summary>
        /// Records our hits on characters owned by other peers, so ailments reported back through
        /// AilRpc can be matched to the blow and weapon.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class Striking
        {
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Character __instance, HitData hit,
                out (Character c, HitData h) __state)
            {
                // The outer values are saved first so nested Damage calls restore them in the
                // finalizer.
                __state = (striking, strikingHit);
                Player me = Me;
                if (me == null || hit == null || __instance == null || __instance == me
                    || hit.GetAttacker() != me) return;
                striking = __instance;
                strikingHit = hit;
            }

            private static Exception Finalizer(Exception __exception,
                Character __instance, HitData hit,
                (Character c, HitData h) __state)
            {
                try
                {
                    // Only the call that set striking records anything, and only for targets whose
                    // owner is another peer.
                    if (striking != null && striking == __instance && strikingHit == hit)
                    {
                        ZNetView nv = __instance != null ? __instance.m_nview : null;
                        if (nv != null && nv.IsValid() && !nv.IsOwner())
                        {
                            float now = Time.time;
                            // Past 64 entries, strikes older than the 3 second window are dropped;
                            // the keys are copied first because removing during enumeration would
                            // throw.
                            if (struck.Count > 64)
                                foreach (ZDOID k in struck.Where(kv => now - kv.Value.At > 3f)
                                                          .Select(kv => kv.Key).ToList())
                                    struck.Remove(k);
                            // One entry per target, so its latest strike replaces any earlier one.
                            struck[__instance.GetZDOID()] = new Strike
                            {
                                Blow = StrikeBlow(hit),
                                At = now,
                                Weapon = HitWeapon(hit, GemRuntime.Me),
                            };
                        }
                    }
                }
                catch (Exception e) { Guard.Report("gems: striking", e); }
                (striking, strikingHit) = __state;
                // The original exception, if any, is passed on unchanged.
                return __exception;
            }
        }

        /// <summary>Ailment credits given (diagnostics).</summary>
        public static int Afflictions;

        /// <summary>Base damage of a weapon (sum of its types), at least 5; 10 without one.</summary>
        public static float WeaponBase(Player p, ItemDrop.ItemData w)
        {
            // Example: 30 slash plus 10 fire gives 40; 3 slash plus 1 fire is raised to 5.
            w ??= p?.GetCurrentWeapon();
            if (w == null || w.m_shared.m_tamedOnly) return 10f;
            HitData.DamageTypes t = w.GetDamage();
            return Mathf.Max(5f, t.m_blunt + t.m_slash + t.m_pierce + t.m_fire
                + t.m_frost + t.m_lightning + t.m_poison + t.m_spirit);
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class Exit
        {
            private static void Prefix()
            {
                // Clears per-session state so the next world registers the RPC again and starts
                // with no stale action ids or strikes.
                registered = null;
                ready.Clear();
                lastAction.Clear();
                lastShot = null;
                lastShotWeapon = null;
                struck.Clear();
                MetaEnergy.Clear();
            }
        }

        /// <summary>Register the ailment RPC and gem terms when the local player spawns.</summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Spawn
        {
            private static void Postfix(Player __instance)
            {
                // Registering on spawn makes the handler exist before other peers forward
                // ailments.
                if (__instance != Player.m_localPlayer) return;
                Register();
                GemText.EnsureTerms();
            }
        }

        /// <summary>
        /// An ailment landed on a target: the local player's strike is credited
        /// here, anyone else's is forwarded to the attacker's owner.
        /// </summary>
        public static void Afflicted(Character target, Player from, TriggerEvent kind)
        {
            try
            {
                if (target == null || from == null || target == from || target.IsDead()) return;
                if (from == Player.m_localPlayer)
                {
                    // Our own ailments are credited only while our Damage call on that target is
                    // running, using that hit's blow and weapon.
                    if (striking != target || strikingHit == null) return;
                    Credit(target, StrikeBlow(strikingHit), HitWeapon(strikingHit, from), kind);
                    return;
                }
                // Another player's ailment goes to the owner of that player's ZDO, who matches it
                // against its struck table.
                Register();
                ZNetView mine = from.m_nview, theirs = target.m_nview;
                if (ZRoutedRpc.instance == null || mine == null
                    || !mine.IsValid() || theirs == null || !theirs.IsValid()) return;
                ZRoutedRpc.instance.InvokeRoutedRPC(mine.GetZDO().GetOwner(), AilRpc,
                    target.GetZDOID(), (int)kind);
            }
            catch (Exception e) { Guard.Report("gems: on ailment", e); }
        }

        private static void AfflictedHere(ZDOID id, TriggerEvent kind)
        {
            // Unknown or stale strikes (older than 3 s) are dropped; a target not found in the
            // scene becomes null, which Enemy then rejects.
            if (!struck.TryGetValue(id, out Strike s) || Time.time - s.At > 3f) return;
            GameObject go = ZNetScene.instance != null
                ? ZNetScene.instance.FindInstance(id) : null;
            Credit(go != null ? go.GetComponent<Character>() : null, s.Blow, s.Weapon, kind);
        }

        private static void Credit(Character target, int blow, ItemDrop.ItemData weapon,
            TriggerEvent kind)
        {
            Player me = Me;
            // Blow 0 means an excluded or indirect hit. Enemy also rejects a null target or
            // player.
            if (blow == 0 || !Enemy(target, me)) return;
            if (GemPlayer.Scheme.Nodes.Count == 0) return;
            Afflictions++;
            // Action is the blow id, so an ailment gem is fed once per blow even when that blow
            // afflicts several foes.
            Fire(new GemEvent
            {
                Kind = kind, Target = target, Pos = target.GetCenterPoint(),
                Weapon = weapon ?? me.GetCurrentWeapon(), Action = blow,
                Boss = target.IsBoss(),
            });
        }

        /// <summary>
        /// Carried from the BlockAttack prefix to its postfix; Incoming is cloned before the
        /// original runs.
        /// </summary>
        private struct BlockState
        {
            public bool Mine, Parry;
            public HitData.DamageTypes Incoming;
        }

        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class Block
        {
            [HarmonyPriority(Priority.High)]
            private static void Prefix(Humanoid __instance, HitData hit, out BlockState __state)
            {
                // default leaves Mine false, so the postfix ignores everyone else. blockPaid is
                // reset so the surcharge applies at most once per block.
                __state = default;
                blockPaid = false;
                if (__instance != Player.m_localPlayer || hit == null) return;
                __state = new BlockState
                {
                    Mine = true,
                    Parry = Combat.IsParry((Player)__instance, hit),
                    Incoming = hit.m_damage.Clone(),
                };
            }

            private static void Postfix(Humanoid __instance, HitData hit,
                Character attacker, bool __result, BlockState __state)
            {
                blockPaid = false;
                // Only successful blocks feed gems.
                if (!__state.Mine || !__result) return;
                try
                {
                    Player me = (Player)__instance;
                    // The attacker is both Attacker and Target, so target effects land on it; Pos
                    // falls back to the player. Action 0 means every block feeds.
                    Fire(new GemEvent
                    {
                        Kind = __state.Parry ? TriggerEvent.Parry : TriggerEvent.Block,
                        Attacker = attacker,
                        Target = attacker,
                        Pos = attacker != null ? attacker.transform.position : me.transform.position,
                        Incoming = __state.Incoming,
                        HasIncoming = true,
                        Weapon = me.GetCurrentWeapon(),
                        Action = 0,
                    });
                }
                catch (Exception e) { Guard.Report("gems: on block", e); }
            }
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyBlockStaminaUsage))]
        private static class BlockCost
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(SEMan __instance, ref float staminaUse)
            {
                // Example: 10 stamina with a 0.25 surcharge becomes 12.5. blockPaid stops a second
                // multiplication within the same block; zero or negative costs and other
                // characters are left alone.
                if (blockPaid || staminaUse <= 0f || __instance?.m_character != Player.m_localPlayer) return;
                float pct = GemPlayer.Scheme.BlockSurcharge;
                if (pct <= 0f) return;
                staminaUse *= 1f + pct;
                blockPaid = true;
            }
        }
        /// <summary>
        /// Per-thread flag shared by Block and BlockCost.
        /// </summary>
        [ThreadStatic] private static bool blockPaid;

        [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
        private static class AttackCost
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Attack __instance, ref float __result)
            {
                // Example: 20 stamina with a 0.5 surcharge becomes 30. Only the local player's
                // attacks are changed, and there is no once-only guard, so every call applies it.
                if (__result <= 0f || __instance?.m_character == null
                    || __instance.m_character != Player.m_localPlayer) return;
                float pct = GemPlayer.Scheme.AttackSurcharge;
                if (pct <= 0f) return;
                __result *= 1f + pct;
            }
        }
    }
}
