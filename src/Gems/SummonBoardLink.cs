/*
 * Keeps summoned creatures, a torch fire stream and a taunting battle cry tied to the local
 * player's gem board. Bind writes owner, gem and item marks into a creature's ZDO, and the Watch
 * postfix on Player.Update reads them four times a second for the local player, dismissing or
 * destroying every creature of theirs whose gem no longer qualifies. TorchBreath runs from a
 * FixedUpdate postfix, charging stamina and durability each physics frame and striking a cone on a
 * paced tick while the looping torch attack is held. InfernalCry taunts hostiles around the player
 * and spreads a mark to every peer by routed RPC; the dying creature's owner reports a marked
 * death back, and only the marking player's client deals the fire burst. The marks dictionary and
 * the registered RPC instance are shared state, reset on game start, network wake and logout.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems
{
    /// Pets and minions follow their summoning gem, the totem invariant, not the printed duration.
    ///
    /// A creature the skill raises is stamped with the gem. While the gem is socketed in an open
    /// cell and the item that carries it is on the player, the creature keeps lasting. The moment the
    /// item is unequipped or the link goes, the creature is dismissed or destroyed on the spot, the way
    /// a totem is. The skills that are not gems raise unlinked creatures and keep their own lives.
    ///
    /// The creature stores owner and gem instance in its own ZDO, for the host that is not the owner
    /// and for the reload after a logout; the Watch sweep claims each creature it ends.
    public static class SummonBoardLink
    {
        /// <summary>
        /// The four ZDO keys that carry a creature's link; Keeps reads all of them back, and Watch
        /// reads Owner to find this player's creatures.
        /// </summary>
        private const string Owner = "pt.summon-gem-owner";
        private const string Instance = "pt.summon-gem-instance";
        private const string Definition = "pt.summon-gem-definition";
        private const string Item = "pt.summon-gem-item";

        /// <summary>
        /// Writes nothing when the ZDO, the owner or the node's gem is missing, so such a creature
        /// never carries an owner mark and Watch never sweeps it. The item uid is stored as an
        /// empty string when UidOf gives null, which later turns off the carried-item check. With
        /// ownRows the definition id is also handed to CreatureBonuses.MarkGem.
        /// </summary>
        public static void Bind(ZDO zdo, Player? owner, Node? node, bool ownRows = false)
        {
            if (zdo == null || owner == null || node?.Gem == null) return;
            if (ownRows) { CreatureBonuses.MarkGem(zdo, node.Def.Id); }
            zdo.Set(Owner, owner.GetPlayerID());
            zdo.Set(Instance, node.Gem.Iid);
            zdo.Set(Definition, node.Def.Id);
            zdo.Set(Item, ItemGrants.UidOf(node.Gem) ?? "");
        }

        /// <summary>
        /// Stores only owner and definition, leaving instance and item empty, so Keeps skips the
        /// carried-item check and accepts any gem of that definition in an open cell.
        /// </summary>
        internal static void BindDefinition(ZDO zdo, long owner, string definition)
        {
            zdo.Set(Owner, owner);
            zdo.Set(Definition, definition);
        }

        /// <summary>
        /// True only while the gem system is on and some open board cell holds a gem of the stored
        /// definition, and of the stored instance when one is recorded. An empty instance id
        /// matches any gem of the definition.
        /// </summary>
        private static bool Keeps(Player player, BoardState board, ZDO zdo)
        {
            if (!GemSystem.On) return false;
            string iid = zdo.GetString(Instance, "");
            string definition = zdo.GetString(Definition, "");
            string uid = zdo.GetString(Item, "");
            // Both item tests must fail before the creature is dropped: with an item uid stored
            // and the item unequipped, the creature still lives if a working scheme node holds the
            // same instance.
            if (uid.Length > 0 && !Holds(player, uid) && !Works(iid)) return false;
            foreach (Cell cell in GemBoard.Cells)
            {
                GemInstance? gem = board.At(cell.Id);
                if (gem == null || gem.Def.Id != definition || !board.IsOpen(cell.Id)) continue;
                if (iid.Length > 0 && iid != gem.Iid) continue;
                // A granted definition that did not come from an item lasts only while
                // GemGrants.Granted agrees for the player's current stats; the first matching cell
                // decides, and later cells are not tried.
                if (gem.Def.IsGranted && !ItemGrants.IsItemGrant(gem)) return GemGrants.Granted(Progress.Peek(player)?.Stats, gem.Def);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Looks through the current scheme for a node that carries this gem instance and has its
        /// Works flag set; with no scheme or an empty id the answer is false.
        /// </summary>
        private static bool Works(string iid)
        {
            Scheme? scheme = GemPlayer.Scheme;
            if (scheme == null || iid.Length == 0) return false;
            foreach (Node node in scheme.Nodes.Values)
                if (node.Gem != null && node.Gem.Iid == iid && node.Works) return true;
            return false;
        }

        /// <summary>
        /// An item counts only when it is in use: equipped, locked in a thrown slot, or assigned to
        /// a skill button set (SetOf not negative). An item merely lying in the bag does not hold
        /// the link.
        /// </summary>
        private static bool Holds(Player player, string uid)
        {
            Inventory inv = player.GetInventory();
            if (inv == null) return false;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (!player.IsItemEquiped(item) && !ThrownSlots.Locked(item) && SkillButtons.SetOf(player, item) < 0) continue;
                if (ItemGrants.UidOf(item) == uid) return true;
            }
            return false;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class Watch
        {
            /// <summary>
            /// Next Time.time at which a sweep may run; only the local player ever gets past the
            /// first check, so one shared timer is enough.
            /// </summary>
            private static float next;

            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || Time.time < next) return;
                if (!GemPlayer.Readable(__instance) || ZNetScene.instance == null) return;
                if (Progress.Peek(__instance)?.Stats == null) return;
                // The timer is moved only after every readiness check passes, so a player who is
                // not yet readable is checked again on the next frame.
                next = Time.time + 0.25f;

                List<Character> all = Character.GetAllCharacters();
                BoardState board = GemPlayer.State;
                // GetPlayerID is 0 before the login finishes; comparing against the zero marks of every
                // other player's leftover creatures would destroy them out there.
                long pid = __instance.GetPlayerID();
                if (pid == 0) return;
                for (int i = all.Count - 1; i >= 0; i--)
                {
                    Character c = all[i];
                    // Players, the dead and characters without a valid net view are skipped; the
                    // ZDO is needed to read the owner mark.
                    if (c == null || c.IsPlayer() || c.IsDead()) continue;
                    ZNetView view = c.m_nview;
                    if (view == null || !view.IsValid()) continue;
                    ZDO zdo = view.GetZDO();
                    // Creatures of other players and unmarked ones (owner 0) are left alone; of
                    // this player's creatures, only those Keeps rejects go on to removal.
                    if (zdo.GetLong(Owner, 0L) != pid || Keeps(__instance, board, zdo)) continue;
                    // The ZDO is claimed before removal, so this client makes the change even when
                    // another peer was simulating the creature.
                    if (!view.IsOwner()) view.ClaimOwnership();
                    // A creature with an active MinionLife leaves through its own Dismiss; any
                    // other linked creature is destroyed through the network scene.
                    MinionLife mine = c.GetComponent<MinionLife>();
                    if (mine != null && mine.Active) mine.Dismiss();
                    else ZNetScene.instance.Destroy(c.gameObject);
                }
            }
        }
    }

    /// A player stream of fire from a channel. Each tick draws stamina and durability first, then
    /// scans a cone along the aim out to the skill's reach and burns everything in it with the
    /// torch's own attack. Running out of stamina or durability stops the stream.
    public static class TorchBreath
    {
        /// <summary>
        /// The technique id; it also selects the gem whose cost multiplier scales the stamina
        /// drain.
        /// </summary>
        private const string Id = "tech-torch-breath";
        internal const string Animation = "staff_rapidfire";
        // test tool: hold the attack with no input, the way a stuck controller would
        public static bool TestHold;
        /// <summary>
        /// Inspection counters: the total ticks struck, the number of victims of the latest tick
        /// and that tick's reach.
        /// </summary>
        public static int Ticks;
        public static int LastStruck;
        public static float LastReach;

        public static bool Is(Attack? a) { return HandSkills.Is(a, Id); }

        /// The stream is running.
        public static bool Breathing { get; private set; }

        /// <summary>
        /// Next Time.time at which a tick may strike; set to now whenever the stream starts or
        /// stops, so the first tick of a breath lands at once.
        /// </summary>
        private static float nextTick;
        /// <summary>
        /// Time.time of the latest start or stop of the stream.
        /// </summary>
        private static float since;
        /// <summary>
        /// Whether the current breath has ticked yet; cleared on every start or stop so the first
        /// tick skips the series pulse.
        /// </summary>
        private static bool breathed;

        /// Runs every physics frame so the stream starts and stops on time even under a slow tick setting.
        private static void Run(Player me, float dt)
        {
            Attack? a = me.m_currentAttack;
            // Channelling needs all of these: the current attack is this technique, the player is
            // still in it, alive and not staggering, and the attack is held or forced by TestHold.
            bool channelling = Is(a) && me.InAttack() && !me.IsDead() && !me.IsStaggering()
                && (me.m_attackHold || TestHold);
            ItemDrop.ItemData? torch = channelling ? a!.m_weapon : null;
            if (channelling)
            {
                // pay for the held time; running out stops it the way blocking breaks
                Attack? own = AltAttacks.OwnPrimary(torch!.m_shared);
                // Stamina for this frame: the torch's own primary attack stamina (10 when there is
                // none), times the tunable and the gem cost, times the frame time. For example, 12
                // stamina, tunable 1, cost 1 and dt 0.02 draw 0.24 this frame.
                float draw = (own != null ? own.m_attackStamina : 10f) * Tunables.Of("firebreath.stamina") * GemCost.OfGem(Id) * dt;
                // When the frame cannot be paid, the stream ends and the bar flashes; a zero or
                // negative draw costs nothing and never ends it.
                if (draw > 0f && !me.HaveStamina(draw))
                {
                    channelling = false;
                    Hud.instance?.StaminaBarEmptyFlash();
                }
                else if (draw > 0f) me.UseStamina(draw);
                if (channelling && torch!.m_shared.m_useDurability)
                {
                    // Durability wears per second of channel, is clamped at 0, and the stream ends
                    // the frame it reaches zero.
                    torch.m_durability -= Tunables.Of("firebreath.durability") * dt;
                    if (torch.m_durability <= 0f) { torch.m_durability = 0f; channelling = false; }
                }
                // Aborting the looping attack means the next frame no longer sees it as
                // channelling.
                if (!channelling) a!.Abort();
            }
            // Acts only on a change of state: it flips Breathing, resets the tick timing and the
            // first-tick flag, and plays the start or end effects once.
            if (channelling != Breathing)
            {
                Breathing = channelling;
                since = Time.time;
                nextTick = Time.time;
                breathed = false;
                HandSkillsFx.Breath(me, channelling ? torch : null, channelling);
                if (channelling) WaveFx.Play(WaveFx.Cue.BreathStart, HandSkills.Tip(me, torch), Vector3.zero, 1f);
                else WaveFx.Play(WaveFx.Cue.BreathEnd, HandSkills.Tip(me, me.GetCurrentWeapon()), Vector3.zero, 0.6f);
            }
            if (!channelling || Time.time < nextTick) return;
            // Ticks follow the tunable but never come closer than 0.05 s; a tick setting of 0.2
            // strikes about five times a second.
            nextTick = Time.time + Mathf.Max(0.05f, Tunables.Of("firebreath.tick"));
            Tick(me, a!, torch!);
        }

        /// <summary>
        /// Pulses the series on every tick but the first, then refills the shared cone list from
        /// the torch tip along the aim and delivers an area, channelled hit built from the
        /// technique's attack to each entry.
        /// </summary>
        private static void Tick(Player me, Attack a, ItemDrop.ItemData torch)
        {
            // the first tick of a breath does not pulse the series; every later one does
            if (breathed) Series.Pulse();
            breathed = true;
            Vector3 dir = HandSkills.Aim(me);
            Vector3 tip = HandSkills.Tip(me, torch);
            float reach = HandSkills.Range(Tunables.Of("firebreath.range"), Subject.Torch, Subject.Channeling);
            LastReach = reach;
            LastStruck = 0;
            Ticks++;
            // Cone fills the shared list; it is cleared after the hits so the next tick starts
            // empty.
            HandSkills.Cone(me, tip, dir, reach, Tunables.Of("firebreath.angle"), cone);
            foreach ((Character victim, Vector3 where) in cone)
            {
                HitData hit = HitBuilder.Make(a, victim, where, dir, 1f, HitTag.Area | HitTag.Channelled);
                HitBuilder.Deliver(victim, hit, HitTag.Area | HitTag.Channelled);
                LastStruck++;
            }
            cone.Clear();
        }

        /// The provider itself: the torch's own attack turned into a looping channel.
        public static readonly AltAttacks.Provider Provider = HandSkills.Technique("tech-torch-breath", true,
            HandSkills.IsTorch, (ItemDrop.ItemData it, Attack own) =>
        {
            // Starts from a plain copy of the torch's own attack and turns it into a looping,
            // non-chaining, non-random animation whose own swing has no range and no terrain hits;
            // the cone in Tick does the striking.
            Attack a = HandSkills.Plain(own);
            a.m_attackAnimation = Animation;
            a.m_attackChainLevels = 0;
            a.m_attackRandomAnimations = 0;
            a.m_loopingAttack = true;
            a.m_attackType = Attack.AttackType.None;
            a.m_attackRange = 0f;
            a.m_hitTerrain = false;
            // The player moves at half speed while breathing and turns at full speed.
            a.m_speedFactor = 0.5f;
            a.m_speedFactorRotation = 1f;
            // the held stream pays per tick, so the attack itself costs half
            a.m_attackStamina = own.m_attackStamina * 0.5f;
            return a;
        });

        /// <summary>
        /// Scratch list of cone victims and their hit points, filled and emptied within each tick.
        /// </summary>
        private static readonly List<(Character, Vector3)> cone = new List<(Character, Vector3)>();

        [HarmonyPatch(typeof(Player), nameof(Player.FixedUpdate))]
        private static class Hold
        {
            private static void Prefix(Player __instance)
            {
                // Sets the hold flag before FixedUpdate reads it, so the attack counts as held
                // with no input.
                if (TestHold && __instance == Player.m_localPlayer) __instance.m_attackHold = true;
            }

            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                // A failure is reported instead of thrown, so an error in the stream cannot
                // interrupt the player's physics update.
                try { Run(__instance, Time.fixedDeltaTime); }
                catch (System.Exception e) { Guard.Report("torch breath", e); }
            }
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        private static class Register
        {
            /// <summary>
            /// Adds the provider each time the object database wakes.
            /// </summary>
            private static void Postfix() { AltAttacks.Add(Provider, true); }
        }

        [HarmonyPatch(typeof(Game), nameof(Game.Logout))]
        private static class Out
        {
            /// <summary>
            /// A new session starts with the stream idle and the test hold off.
            /// </summary>
            private static void Prefix() { Breathing = false; TestHold = false; }
        }
    }

    /// <summary>
    /// Infernal Cry is the battle cry: a roar that provokes the enemies around you and marks them.
    ///
    /// Every hostile creature in the radius is taunted onto the player for the taunt's seconds and
    /// marked for that time plus a window. If a marked enemy dies before its mark runs out, it bursts
    /// with fire worth a share of its maximum health, scaled for bosses, striking what is hostile
    /// around it.
    /// </summary>
    public static class InfernalCry
    {
        private const string Id = "tech-infernal-cry";
        /// <summary>
        /// Routed RPC names: one spreads a mark to every peer, the other spreads a marked enemy's
        /// death.
        /// </summary>
        private const string MarkRpc = "PT_CryMark";
        private const string DeathRpc = "PT_CryDeath";
        /// <summary>
        /// The RPC instance the handlers were registered on; a different instance means they must
        /// be registered again.
        /// </summary>
        private static ZRoutedRpc? registered;

        /// <summary>
        /// Who marked an enemy and until when; each peer keeps its own copy, keyed by the enemy's
        /// ZDOID.
        /// </summary>
        private struct Mark
        {
            public ZDOID By;
            /// Expiry on the shared clock, checked at the moment of death.
            public double Until;
        }

        /// <summary>
        /// A later roar on the same enemy overwrites its earlier mark, so the latest roarer and
        /// expiry win.
        /// </summary>
        private static readonly Dictionary<ZDOID, Mark> marks = ZdoSession.Forget(new Dictionary<ZDOID, Mark>());
        /// <summary>
        /// Scratch list for the area queries in Press and Died, emptied before and after each use.
        /// </summary>
        private static readonly List<Character> near = new List<Character>();
        public static int Roars;
        public static int LastProvoked;
        public static int Explosions;
        public static float LastRadius;

        /// <summary>
        /// Falls back to Time.time when there is no ZNet instance.
        /// </summary>
        private static double Now { get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time; } }

        /// <summary>
        /// The tunable base taunt, scaled by EffectDuration.Factor for the player and the given
        /// effect-duration value.
        /// </summary>
        private static float Taunt(Player p, float specialised)
        {
            return Tunables.Of("cry.taunt") * EffectDuration.Factor(p, specialised);
        }

        /// The taunt seconds the board card shows.
        internal static float CardTaunt(GemDef gem, Node? node)
        {
            // The node's gem scope is entered so stat reads match the card, and it is left in
            // finally even on failure. Without a node, the gem's own EffectDurationPct mods are
            // summed; with one, the slotted torch-area stat is read, or 0 with no stat set.
            int mode = GemScope.Enter(node);
            try
            {
                float effect = node == null
                    ? gem.Own.Where(m => m.Key == Stat.EffectDurationPct).Sum(m => m.Value)
                    : HandSkills.S?.Get(Stat.EffectDurationPct, Subjects.Of(Subject.Torch, Subject.Area).Slotted()) ?? 0f;
                return Taunt(Player.m_localPlayer, effect);
            }
            finally { GemScope.Leave(mode); }
        }

        public static bool Applies(Player? p, ItemDrop.ItemData? item)
        {
            // Only when this torch is the weapon in hand.
            return HandSkills.IsTorch(item) && p != null && p.GetCurrentWeapon() == item;
        }

        /// <summary>
        /// Returns true once the press is handled, including refusals during an emote or for lack
        /// of stamina; false only when the roar emote will not start.
        /// </summary>
        public static bool Press(Node n, Player p, ItemDrop.ItemData torch)
        {
            float cost = Tunables.Of("cry.stamina") * GemCost.Price(n);
            if (p.InEmote()) return true;
            // Asks for 0.1 more than it spends, so a roar always leaves at least 0.1 stamina.
            if (!p.HaveStamina(cost + 0.1f)) { Hud.instance?.StaminaBarEmptyFlash(); return true; }
            if (!p.StartEmote("roar", true)) return false;
            p.UseStamina(cost);
            // Plays the roar at 1.4 times speed for up to one second.
            p.StartCoroutine(Pace(p, 1.4f, 1f));
            StatSet? s = HandSkills.S;
            float radius = HandSkills.Area(Tunables.Of("cry.radius"), Subject.Torch, Subject.Area);
            // Uses the same slotted torch-area stat as CardTaunt, so the card and the roar show
            // the same taunt.
            float taunt = Taunt(p, s?.Get(Stat.EffectDurationPct, Subjects.Of(Subject.Torch, Subject.Area).Slotted()) ?? 0f);
            Roars++;
            LastRadius = radius;
            LastProvoked = 0;
            WaveFx.Area(WaveFx.Cue.CryRoar, p.transform.position + Vector3.up * 0.3f, Vector3.zero, radius);
            near.Clear();
            AreaReach.InRange(p.transform.position, radius, near, null);
            // The handlers are registered before any mark is sent, so this peer also receives its
            // own marks.
            Register();
            foreach (Character c in near)
            {
                // Only hostile non-players with a valid net view are taunted; the ZDOID is needed
                // to key the mark.
                if (!HitBuilder.Hostile(p, c) || c.IsPlayer() || c.m_nview == null || !c.m_nview.IsValid()) continue;
                // the enemy takes the player as its target for the taunt's seconds; players are never touched
                Provoke.Taunt(c, p, taunt);
                LastProvoked++;
                ZDOID id = c.m_nview.GetZDO().m_uid;
                // The mark outlasts the taunt by the window: a 6 s taunt and a 4 s window give a
                // 10 s mark, while the head flame shows 6.
                float left = taunt + Tunables.Of("cry.window");
                // Every peer records the mark against its own clock; with no RPC system it is
                // recorded here directly.
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, MarkRpc, id, p.GetZDOID(), left, taunt);
                else Marked(id, p.GetZDOID(), left, taunt);
            }
            near.Clear();
            return true;
        }

        /// <summary>
        /// Keeps the animator at speed k while the emote lasts, up to the given seconds, then
        /// restores normal speed unless an attack has taken over.
        /// </summary>
        private static System.Collections.IEnumerator Pace(Player p, float k, float seconds)
        {
            float t0 = Time.time;
            while (p != null && Time.time - t0 < seconds && p.InEmote())
            {
                if (p.m_animator != null) p.m_animator.speed = k;
                yield return null;
            }
            if (p != null && p.m_animator != null && !p.InAttack()) p.m_animator.speed = 1f;
        }

        private static void Register()
        {
            // Skips when there is no RPC instance or the handlers are already on this one.
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<ZDOID, ZDOID, float, float>(MarkRpc,
                (long sender, ZDOID target, ZDOID by, float window, float shown) => Marked(target, by, window, shown));
            ZRoutedRpc.instance.Register<Vector3, float, bool, ZDOID>(DeathRpc,
                (long sender, Vector3 pos, float maxHp, bool boss, ZDOID by) => Died(pos, maxHp, boss, by));
            registered = ZRoutedRpc.instance;
        }

        /// <summary>
        /// A none target or a non-positive window is ignored; otherwise the mark is stored with its
        /// expiry on the local clock, and a head flame is shown for the shown seconds if the enemy
        /// is loaded here.
        /// </summary>
        private static void Marked(ZDOID target, ZDOID by, float window, float shown)
        {
            if (target.IsNone() || window <= 0f) return;
            marks[target] = new Mark { By = by, Until = Now + window };
            GameObject? go = ZNetScene.instance?.FindInstance(target);
            Character? c = go != null ? go.GetComponent<Character>() : null;
            if (c != null) HandSkillsFx.HeadFlame(c, shown);
        }

        /// <summary>
        /// Reaches every peer but acts only on the client of the player who marked, and only while
        /// that client has a working cry node and the death-fire definition exists.
        /// </summary>
        private static void Died(Vector3 pos, float maxHp, bool boss, ZDOID by)
        {
            Player me = Player.m_localPlayer;
            if (me == null || me.GetZDOID() != by) return;
            Node? n = HandSkills.Working(Id);
            GemDef? def = GemCatalog.Find("effect-death-fire");
            if (n == null || def == null) return;
            if (maxHp <= 0f) return;
            float radius = GemCast.Radius(n, def.P("radius"));
            // Fire equals max health times the cry gem's share at its rank, times the definition's
            // boss factor for bosses. For example, 500 max health and a share of 0.1 give 50 fire
            // on an ordinary enemy.
            HitData.DamageTypes dmg = new HitData.DamageTypes
            {
                m_fire = maxHp * GemCatalog.Value(n.Def, "share", n.Rank) * (boss ? def.P("boss") : 1f)
            };
            Explosions++;
            WaveFx.Area(WaveFx.Cue.CryBurst, pos, Vector3.up, radius);
            near.Clear();
            AreaReach.InRange(pos, radius, near, null);
            foreach (Character c in near)
            {
                if (!HitBuilder.Hostile(me, c)) continue;
                // Each hostile in the burst radius is hit by the local player through the queued
                // gem-hit path.
                GemHits.Deal(c, me, dmg, pos, n, 0f, area: true);
            }
            near.Clear();
        }

        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        private static class Death
        {
            /// <summary>
            /// Only the ZDO owner of the dying creature decides, and it removes the mark even when
            /// it has lapsed, so each death is handled once.
            /// </summary>
            private static void Prefix(Character __instance)
            {
                try
                {
                    if (__instance == null || __instance.IsPlayer() || __instance.m_nview == null
                        || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
                    ZDOID id = __instance.m_nview.GetZDO().m_uid;
                    if (!marks.TryGetValue(id, out Mark m)) return;
                    marks.Remove(id);
                    // A mark already past its expiry at the moment of death bursts nothing.
                    if (Now > m.Until) return;
                    // Position, max health and boss flag are read before death so they can travel
                    // in the RPC.
                    Vector3 at = __instance.GetCenterPoint();
                    float maxHp = __instance.GetMaxHealth();
                    bool boss = __instance.IsBoss();
                    Register();
                    if (ZRoutedRpc.instance != null)
                        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, DeathRpc, at, maxHp, boss, m.By);
                    else Died(at, maxHp, boss, m.By);
                }
                catch (System.Exception e) { Guard.Report("infernal cry: death", e); }
            }
        }

        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static class HookGame
        {
            /// <summary>
            /// A new game drops all marks and forces the handlers to register again.
            /// </summary>
            private static void Postfix() { registered = null; marks.Clear(); }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
        private static class HookNet
        {
            /// <summary>
            /// A fresh network object brings a new RPC instance, so registration is forced.
            /// </summary>
            private static void Postfix() { registered = null; }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class HookSpawn
        {
            /// <summary>
            /// Registering at spawn lets marks and deaths from other peers arrive before this
            /// player has roared.
            /// </summary>
            private static void Postfix() { Register(); }
        }
    }
}
