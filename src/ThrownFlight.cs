/*
 * Drives one thrown weapon projectile from release until the item is caught, dropped or handed to
 * another projectile. Initialize takes a one-count clone of the thrown item and tries to lease its
 * inventory slot through ThrownSlots. While the projectile flies, BeforeHit, AfterHit and
 * HitResult bracket each hit and decide whether it pierces, turns back, waits for a kill report or
 * settles. Step, or RecallStep in recall mode, is called each frame to measure range, move the
 * returning projectile toward the owner and damage characters along the way. Settle is the single
 * end point, guarded by the state's TrySettle, and HandOff moves all of this state onto a child
 * projectile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public sealed partial class ThrownFlight : MonoBehaviour
    {
        public Projectile Projectile { get; private set; }
        public Player Owner { get; private set; }
        public ThrownReturnState State { get; private set; }
        /// <summary>
        /// True only when the projectile has a valid network view owned by this peer. Hit handling,
        /// catching, the still flag, the drop in OnDestroy and HandOff all act only on that peer.
        /// </summary>
        public bool Authority => Projectile != null && Projectile.m_nview != null && Projectile.m_nview.IsValid() && Projectile.m_nview.IsOwner();

        /// <summary>
        /// Set by HandOff on the source flight, so a late AfterHit on it does nothing once its
        /// state lives on the child.
        /// </summary>
        private bool handedOff;
        /// <summary>
        /// A one-count, unequipped clone of the thrown weapon. It is nulled once it has been
        /// dropped, given or handed on, so it is used at most once.
        /// </summary>
        private ItemDrop.ItemData item;
        private ItemDrop.ItemData sourceItem;
        /// <summary>
        /// True when ThrownSlots accepted the lease. In that case ThrownSlots finishes or releases
        /// the item, and this class never drops the clone itself.
        /// </summary>
        private bool reserved;
        private HitData original;
        private Vector3 previous;
        /// <summary>
        /// Range is the distance budget, travelled adds up the distance flown, speed is the return
        /// speed, wait counts seconds waiting for a hit result, returnTime counts seconds on the
        /// way back, and ttlLeft is the flight time left, which Pierce resumes with.
        /// </summary>
        private float range, travelled, speed, wait, returnTime, ttlLeft;
        /// <summary>
        /// The victim's identity is captured in BeforeHit. HitResult accepts only a report whose
        /// target id and sender match it.
        /// </summary>
        private Character victim;
        private ZDOID victimId;
        private long victimOwner;
        /// <summary>
        /// inHit is true between BeforeHit and AfterHit. gotResult and killed keep a kill report
        /// that can arrive before or after AfterHit.
        /// </summary>
        private bool inHit, gotResult, killed;
        private int pierce;
        private bool piercing;

        /// <summary>
        /// Example: launch velocity 25 and ttl 2 give speed 25 and range 50. Velocity 5 gives speed
        /// 10 but range 10, because range uses the unclamped velocity.
        /// </summary>
        public void Initialize(Projectile p, Player owner, ItemDrop.ItemData weapon, HitData hit, bool impact, bool kill, bool recall = false)
        {
            Projectile = p; Owner = owner;
            sourceItem = weapon;
            if (weapon != null) { item = weapon.Clone(); item.m_stack = 1; item.m_equipped = false; }
            original = hit.Clone(); State = new ThrownReturnState(impact, kill);
            previous = p.transform.position;
            speed = Mathf.Max(10f, p.GetVelocity().magnitude);
            range = Mathf.Max(1f, p.m_ttl * p.GetVelocity().magnitude);
            ttlLeft = p.m_ttl;
            // A lease is only attempted for a real weapon. When it is refused, the flight falls
            // back to dropping or giving the clone itself.
            reserved = weapon != null && ThrownSlots.Reserve(owner, weapon, this);
            if (weapon != null && !reserved) Plugin.Log?.LogWarning("[Throw] the thrown item's slot was not reserved: " + weapon.m_shared.m_name);

            ProjMods split = p.GetComponent<ProjMods>();
            // When Gems.SkillReach.Shoots holds for the owner's current attack, the charges come
            // from the projectile's ProjMods, or 0 without it. Otherwise they are rolled from the
            // pierce stats.
            pierce = Gems.SkillReach.Shoots(Gems.SkillReach.Of(owner?.m_currentAttack)) ? (split != null ? split.Pierce : 0) : ProjectileMods.Rolled(Progress.Current?.Stats, Stat.ProjectilePierce, Stat.ProjectilePierceChance, WeaponKind.None);
            // The pierce charges move over to this flight.
            if (split != null) split.Pierce = 0;

            // Runs last because RecallInit overrides the pierce, range and ttl set above.
            if (recall) RecallInit();
        }

        /// <summary>
        /// Compares instance ids recorded in BeforeHit. A null object never counts as pierced.
        /// </summary>
        public bool AlreadyPierced(GameObject go) => go != null && pierced.Contains(go.GetInstanceID());

        /// <summary>
        /// Records who is being hit, with owner 0 when there is no ZDO. Spends one pierce charge on
        /// a character and tells ProjMods whether this hit is handled as a pierce. It then enters
        /// the waiting phase with the wait timer at zero.
        /// </summary>
        public void BeforeHit(Character target)
        {
            victim = target;
            victimId = target != null ? target.GetZDOID() : ZDOID.None;
            victimOwner = target?.m_nview?.GetZDO()?.GetOwner() ?? 0;
            inHit = true; gotResult = false; killed = false;
            piercing = target != null && pierce > 0;
            if (piercing)
            {
                pierce--;
                pierced.Add(target.gameObject.GetInstanceID());
            }
            ProjMods split = GetComponent<ProjMods>();
            if (split != null) split.Handled = piercing;
            State.WaitForHit(); wait = 0f;
        }

        public bool IsWaitingFor(Character c) => State.Phase == ThrownPhase.WaitingForHit && victim == c;
        /// <summary>
        /// Return hits are cloned from original, so they scale from the actual impact damage stored
        /// here.
        /// </summary>
        public void RememberImpactDamage(HitData hit) => original.m_damage = hit.m_damage;

        /// <summary>
        /// Order matters: a handed-off flight or a call without BeforeHit does nothing, recall mode
        /// goes its own way, and a pierce flies on. A missed hit with no report resets the state
        /// and keeps flying. Otherwise an impact return starts, or an early kill report is applied.
        /// A hit with no victim or no kill trigger settles. A character hit with a kill trigger
        /// stays waiting for HitResult.
        /// </summary>
        public void AfterHit()
        {
            if (handedOff) return;
            if (!inHit || !Authority) return;
            inHit = false;
            if (recallMode) { RecallAfterHit(); return; }
            if (piercing) { Pierce(); return; }
            if (!Projectile.m_didHit && !gotResult) { State = new ThrownReturnState(State.OnImpact, State.OnKill); victim = null; return; }
            if (State.TryReturn(ThrownTrigger.Impact)) StartReturn();
            else if (gotResult) ApplyResult();
            else if (victim == null || !State.OnKill) Settle(false);
        }

        /// <summary>
        /// Ignored unless this peer has authority, the flight is waiting, and both target and
        /// sender match. If AfterHit already ran, the result is applied now; otherwise AfterHit
        /// applies it.
        /// </summary>
        public void HitResult(long sender, ZDOID target, bool result)
        {
            if (!Authority || State.Phase != ThrownPhase.WaitingForHit || target != victimId || sender != victimOwner) return;
            gotResult = true; killed = result;
            if (!inHit) ApplyResult();
        }

        private void ApplyResult()
        {
            if (killed && State.TryReturn(ThrownTrigger.Kill)) StartReturn();
            else Settle(false);
        }

        // Flies on through the target with the flight time it had left.
        private void Pierce()
        {
            piercing = false;
            State = new ThrownReturnState(State.OnImpact, State.OnKill);
            victim = null; victimId = ZDOID.None; gotResult = killed = false;
            Projectile p = Projectile;
            p.m_didHit = false;
            p.m_attachParent = null; p.m_hitMidFlight = false;
            // The 0.5 s floor gives a nearly spent flight enough time to clear the target.
            p.m_ttl = Mathf.Max(ttlLeft, 0.5f);

            // Clear the target and go the way it was already going; with no
            // velocity left it goes the way it faces.
            Vector3 v = p.m_vel;
            Vector3 dir = v.sqrMagnitude > 0.01f ? v.normalized : transform.forward;
            // The 0.4 m nudge moves it past the victim's collider. Resetting previous keeps this
            // jump out of travelled.
            transform.position += dir * 0.4f;
            previous = transform.position;
        }

        /// <summary>
        /// Clears the hit and the attachment so the projectile can move again, and removes gravity
        /// and drag for a straight homing path. The ttl of 30 s matches Step's own return timeout.
        /// </summary>
        private void StartReturn()
        {
            Projectile.m_didHit = false;
            Projectile.m_attachParent = null;
            Projectile.m_gravity = Projectile.m_drag = 0f; Projectile.m_hitMidFlight = false; Projectile.m_ttl = 30f;
        }

        /// <summary>
        /// Returns true only while the outward flight is within its range and time. Every other
        /// path returns false after moving or settling the projectile itself.
        /// </summary>
        public bool Step(float dt)
        {
            if (State == null || State.Phase == ThrownPhase.Settled) return false;
            if (recallMode) return RecallStep(dt);
            // Only the local player's own flights are driven here; a gone, dead or remote owner
            // settles without a catch.
            if (Owner == null || Owner.IsDead() || Owner != Player.m_localPlayer) { Settle(false); return false; }
            if (State.Phase == ThrownPhase.WaitingForHit)
            {
                wait += dt;
                // With no kill report within 3 s, the item settles where it is.
                if (wait >= 3f) Settle(false);
                return false;
            }
            if (State.Phase == ThrownPhase.Outbound)
            {
                ttlLeft = Projectile.m_ttl;
                travelled += Vector3.Distance(previous, transform.position); previous = transform.position;
                // Example: with range 50, travelled 48 keeps flying. A ttl no larger than this
                // step's dt also ends the flight here.
                if (travelled < range && Projectile.m_ttl > dt) return true;
                if (State.TryReturn(ThrownTrigger.Range)) StartReturn();
                else { Settle(false); return false; }
            }
            returnTime += dt;
            if (returnTime >= 30f) { Settle(false); return false; }

            Vector3 from = transform.position;
            // MoveTowards never overshoots the owner. At speed 25 and dt 0.02 it moves 0.5 m.
            Vector3 to = Vector3.MoveTowards(from, Owner.GetCenterPoint(), speed * dt);
            // The capsule spans the whole step, so a fast return cannot jump past an enemy.
            foreach (Collider c in Physics.OverlapCapsule(from, to, Mathf.Max(0.15f, Projectile.m_rayRadius), Projectile.s_rayMaskSolids))
            {
                Character chr = Projectile.FindHitObject(c)?.GetComponent<Character>();
                if (chr == null || chr == Owner || chr.IsDead() || chr.IsTamed() || !Projectile.IsValidTarget(chr)) continue;
                if (!State.HitOnReturn(chr.GetInstanceID())) continue;
                // The clone is scaled by DamageFraction, and chop and pickaxe damage is zeroed so
                // the return does no harvesting. Backstab bonus stays at 1 and no skill is raised.
                HitData hit = original.Clone(); hit.m_damage.Modify(ThrownReturnState.DamageFraction);
                hit.m_damage.m_chop = hit.m_damage.m_pickaxe = 0f; hit.m_point = c.ClosestPoint(to);
                hit.m_hitCollider = c; hit.m_dir = (to - from).normalized; hit.m_ranged = true; hit.m_backstabBonus = 1f; hit.m_skillRaiseAmount = 0f;
                hit.SetAttacker(Owner); ThrownWeapons.MarkReturnDamage(hit);
                // The gem scope is closed in finally, so it closes even if Damage throws.
                int scope = Gems.GemScope.EnterRaw(CriticalHits.GemOfShot(Projectile));
                try { chr.Damage(hit); }
                finally { Gems.GemScope.Leave(scope); }
                Projectile.m_hitEffects?.Create(hit.m_point, Quaternion.identity, null, 1f, -1, chr.GetZDOID());
            }
            // The dt floor of 0.001 prevents a division by zero when deriving velocity from the
            // step.
            Projectile.m_vel = (to - from) / Mathf.Max(dt, 0.001f); transform.position = to;
            if (Projectile.m_vel.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(Projectile.m_vel);
            // The item is caught within 0.4 m of the owner's center.
            if (Vector3.Distance(to, Owner.GetCenterPoint()) <= 0.4f) Settle(true);
            return false;
        }

        /// <summary>
        /// Forces a catch wherever the projectile is. Returns false if it has already settled or
        /// this peer lacks authority.
        /// </summary>
        public bool CatchHome() { if (State == null || State.Phase == ThrownPhase.Settled || !Authority) return false; Settle(true); return true; }

        /// <summary>
        /// TrySettle makes a second call do nothing. With a lease, ThrownSlots.Finish decides the
        /// item's fate. Without one, the clone drops unless the owner still holds the source item
        /// or a catch's AddItem succeeds; a caught item with a full inventory still drops.
        /// </summary>
        private void Settle(bool catchItem)
        {
            if (!State.TrySettle()) return;
            // The clone is taken and nulled first, so OnDestroy, which the Destroy below triggers,
            // cannot drop it again.
            ItemDrop.ItemData clone = item; item = null;
            if (sourceItem != null) Plugin.Log?.LogInfo($"[Throw] settle {sourceItem.m_shared.m_name}: caught {catchItem}, slot lease {reserved}");
            if (reserved) { ThrownSlots.Finish(Owner, sourceItem, catchItem, transform.position, transform.rotation); ZNetScene.instance.Destroy(gameObject); return; }
            if (clone != null && sourceItem != null && (Owner == null || !Owner.GetInventory().ContainsItem(sourceItem)) && !(catchItem && Owner != null && Owner.GetInventory().AddItem(clone)))
                ItemDrop.DropItem(clone, 1, transform.position, transform.rotation);
            ZNetScene.instance.Destroy(gameObject);
        }

        // Save or death: the slot is released and no item is dropped.
        public void CancelForSaveOrDeath()
        {
            if (State == null || !State.TrySettle()) return;
            ThrownSlots.Release(sourceItem);
            item = null;
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        }

        /// <summary>
        /// Runs however the object is destroyed. It leaves the recall registry, releases a lease,
        /// and otherwise drops an unsettled clone on the authority peer unless the owner still
        /// holds the source item.
        /// </summary>
        private void OnDestroy()
        {
            RecallGone();
            if (reserved) { ThrownSlots.Release(sourceItem); item = null; return; }
            if (State != null && item != null && sourceItem != null && Authority && State.TrySettle() &&
                (Owner == null || !Owner.GetInventory().ContainsItem(sourceItem))) { ItemDrop.DropItem(item, 1, transform.position, transform.rotation); item = null; }
        }

        // ---------------------------- recall ----------------------------

        private readonly HashSet<int> pierced = new HashSet<int>();

        /// <summary>
        /// Flying is the outward trip, Falling is under gravity, Lying is at rest, and Coming is
        /// homing to the hand.
        /// </summary>
        private enum Recall { Flying, Falling, Lying, Coming }
        /// <summary>
        /// recallMode is set by RecallInit or RecallAdopt; free is set by HomeFree.
        /// </summary>
        private bool recallMode, free;
        private Recall rs = Recall.Flying;
        private Vector3 fallVel;
        private Transform hand;
        /// <summary>
        /// True when the owner picked it up by walking close. Such a return deals no damage and
        /// StopRecall cannot halt it.
        /// </summary>
        private bool sucked;
        private RecallMarker marker;
        private bool club;

        /// <summary>
        /// Shared by all flights and incremented for each recall return hit. Nothing shown resets
        /// it.
        /// </summary>
        public static int RecallHits;

        public bool CarriesItem => sourceItem != null && reserved;
        public bool IsRecall => recallMode;
        public string RecallState => rs.ToString();
        public bool Lying => recallMode && rs == Recall.Lying;
        public bool Coming => recallMode && rs == Recall.Coming;
        public bool Falling => recallMode && rs == Recall.Falling;

        private bool IsClub()
        {
            // The projectile's weapon is checked first, with the thrown item as the fallback.
            WeaponProfile w = WeaponAffixes.For(Projectile.m_weapon ?? sourceItem, true);
            return w.Kind == WeaponKind.Clubs;
        }

        // Whether the item was thrown from, and returns to, the left hand.
        internal bool LeftHand =>
            hand != null && Owner != null && Owner.GetComponent<VisEquipment>()?.m_leftHand == hand;

        private void RecallInit()
        {
            // Example: RecallThrow.Range 40 and speed 20 give a ttl of 40/20 + 2 = 4 s. The extra
            // 2 s leave the range check, not the ttl, to end the outward flight.
            recallMode = true; rs = Recall.Flying;
            club = IsClub();
            // Only a club stops on what it hits; anything else pierces through.
            if (!club) pierce = int.MaxValue;
            Projectile.m_gravity = 0f;
            range = Mathf.Max(1f, RecallThrow.Range);
            Projectile.m_ttl = range / Mathf.Max(1f, speed) + 2f;

            VisEquipment vis = Owner != null ? Owner.GetComponent<VisEquipment>() : null;
            // The hand the item came from is kept so HandPoint can home to it.
            if (vis != null) hand = ThrownSlots.ThrownFromLeft(sourceItem) ? vis.m_leftHand : vis.m_rightHand;

            RecallThrow.Add(this);
            // Only the local owner's item-carrying flight gets a marker.
            if (CarriesItem && Owner == Player.m_localPlayer) marker = RecallMarker.Attach(this);
        }

        /// <summary>
        /// The child inherits only the distance left; a parent with range 40 and 15 travelled gives
        /// the child 25. A club keeps a tunable gravity.
        /// </summary>
        internal void RecallAdopt(ThrownFlight f)
        {
            recallMode = true; rs = Recall.Flying;
            club = f.club; pierce = f.pierce; hand = f.hand;
            Projectile.m_gravity = club ? Tunables.Of("throw.recall.club-gravity") : 0f;
            range = Mathf.Max(1f, f.range - f.travelled);
            travelled = 0f;
            Projectile.m_ttl = range / Mathf.Max(1f, Projectile.GetVelocity().magnitude) + 2f;
            RecallThrow.Add(this);
            if (CarriesItem && Owner == Player.m_localPlayer) marker = RecallMarker.Attach(this);
        }

        private void Still(bool still)
        {
            // Only the authority peer writes the still flag to the shared ZDO.
            if (Authority) Projectile.m_nview.GetZDO().Set("pt.still", still);
        }

        private void RecallGone()
        {
            if (!recallMode) return;
            RecallThrow.Remove(this);
            if (marker != null) marker.Gone();
        }

        // Read live each time, so there is no cached position to go stale.
        private Vector3 HandPoint()
            => hand != null ? hand.position : Owner.GetCenterPoint();

        /// <summary>
        /// Non-club items have unlimited charges, but a pierce needs a character. Hitting geometry
        /// therefore ends up here, where they stick.
        /// </summary>
        private void RecallAfterHit()
        {
            if (handedOff) return;
            if (piercing) { Pierce(); return; }
            if (CarriesItem)
            {
                // For item-carrying flights, up to five nearby colliders are logged with their
                // layer, and characters are tagged.
                var near = Physics.OverlapSphere(transform.position, 0.4f, Projectile.s_rayMaskSolids).Select(c =>
                {
                    var o = Projectile.FindHitObject(c);
                    return c.name + "@" + LayerMask.LayerToName(c.gameObject.layer) + (o?.GetComponent<Character>() != null ? "(char)" : "");
                }).Take(5);
                Plugin.Log?.LogInfo($"[Recall] stops: didHit {Projectile.m_didHit}, victim {(victim != null ? victim.name : "-")}, pierce left {pierce}, at {transform.position}, near [{string.Join(", ", near)}]");
            }
            // With no actual hit, the state resets and the flight carries on.
            if (!Projectile.m_didHit) { State = new ThrownReturnState(false, false); victim = null; return; }
            if (club)
            {
                // A club is not drawn to the hand. It takes the hit and
                // comes off: bouncing back and up if it struck a character,
                // otherwise dropping back a little.
                Vector3 v = Projectile.m_vel;
                // Example: velocity (10,0,0) bounces at (-1.5,2,0) off a character, but falls at
                // (-0.8,0,0) off anything else.
                StartFall(victim != null
                    ? -v.normalized * 1.5f + Vector3.up * 2f
                    : -v * 0.08f);
                return;
            }
            Stick();
        }

        // Comes to rest where it stopped.
        private void Stick()
        {
            rs = Recall.Lying;
            // The state is rebuilt in its forced-return form with no triggers. Marking the
            // projectile as hit with zero velocity pins it.
            State = new ThrownReturnState(false, false); State.ForceReturn();
            Projectile.m_didHit = true; Projectile.m_vel = Vector3.zero;
            Still(true); sucked = false;
            if (CarriesItem) WaveFx.Play(WaveFx.Cue.RecallStick, transform.position, Vector3.up, 1f);
        }

        // Falls from where it is, under gravity, until it reaches the ground
        // or water.
        private void StartFall(Vector3 vel)
        {
            rs = Recall.Falling;
            fallVel = vel;

            // A ball thrown into the ground must not start a fall below it,
            // which would bury it.
            ZoneSystem zs = ZoneSystem.instance;
            if (zs != null)
            {
                float g = zs.GetGroundHeight(transform.position);
                if (transform.position.y < g - 0.05f)
                {
                    // It is lifted to 0.3 m above ground with no velocity, so it falls onto the
                    // surface.
                    Vector3 p = transform.position; p.y = g + 0.3f;
                    transform.position = p;
                    fallVel = Vector3.zero;
                }
            }

            // Falling clears the hit flag and the still flag, and a pickup in progress ends.
            State = new ThrownReturnState(false, false); State.ForceReturn();
            Projectile.m_didHit = false;
            Still(false); sucked = false;
        }

        // Heads home to the hand.
        internal void BeginRecall()
        {
            // Ignored outside recall or while already coming home. returnTime restarts for the 30
            // s limit in RecallStep.
            if (!recallMode || rs == Recall.Coming) return;
            rs = Recall.Coming;
            returnTime = 0f;
            State = new ThrownReturnState(false, false); State.ForceReturn();
            Projectile.m_didHit = false;
            // Detach so it does not stay pinned to what it hit.
            Projectile.m_attachParent = null; Projectile.m_hitMidFlight = false;
            Still(false);
            // A walk-up pickup plays no call sound.
            if (CarriesItem && !sucked) WaveFx.Play(WaveFx.Cue.RecallCall, transform.position, Vector3.up, 1f);
        }

        internal void StopRecall()
        {
            // Only a called-back, item-carrying return can be stopped; it falls with a quarter of
            // its speed. Free or walk-up returns cannot be stopped.
            if (!recallMode || free || sucked || rs != Recall.Coming) return;
            StartFall(Projectile.m_vel * 0.25f);
        }

        internal void HomeFree()
        {
            // Only for flights that carry no item. Setting free also blocks a later StopRecall.
            if (!recallMode || CarriesItem || free) return;
            free = true;
            BeginRecall();
        }

        private void SuckIn()
        {
            sucked = true;
            BeginRecall();
        }

        public bool Sucked => sucked;

        private void Caught()
        {
            if (CarriesItem && Owner != null) WaveFx.Play(WaveFx.Cue.RecallCatch, HandPoint(), Vector3.up, 1f);
        }

        private bool RecallStep(float dt)
        {
            // Losing the owner cancels without a drop, and the slot is released.
            if (Owner == null || Owner.IsDead() || Owner != Player.m_localPlayer)
            { CancelForSaveOrDeath(); return false; }

            // An item-carrying flight beyond the leash is caught at once, wherever it is.
            if (CarriesItem && Vector3.Distance(transform.position, Owner.transform.position) > RecallThrow.Leash) { Settle(true); return false; }

            if (State.Phase == ThrownPhase.WaitingForHit)
            {
                wait += dt;
                // Unlike Step, a missing kill report resets the state instead of settling the
                // item.
                if (wait >= 3f) { State = new ThrownReturnState(false, false); wait = 0f; }
                return false;
            }

            switch (rs)
            {
                case Recall.Flying:
                    ttlLeft = Projectile.m_ttl;
                    travelled += Vector3.Distance(previous, transform.position);
                    previous = transform.position;
                    if (travelled < range && Projectile.m_ttl > dt) return true;
                    // At the end of the outward trip it keeps going at 2 m/s in its current
                    // direction and begins falling.
                    StartFall(Projectile.m_vel.normalized * 2f);
                    return false;

                case Recall.Falling:
                {
                    // Gravity is added before the step, so the first frame already drops.
                    fallVel += Physics.gravity * dt;
                    Vector3 from = transform.position;
                    Vector3 to = from + fallVel * dt;
                    // The whole step is checked, so a fast fall cannot step
                    // straight through the ground.
                    if (Physics.Linecast(from, to, out RaycastHit hit, RecallThrow.Solids, QueryTriggerInteraction.Ignore))
                    {
                        transform.position = hit.point;
                        Stick();
                        return false;
                    }
                    // Without a zone system the level is -1000, so only a point below that counts
                    // as water.
                    float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -1000f;
                    if (to.y < water)
                    {
                        to.y = water;
                        transform.position = to;
                        Stick();
                        return false;
                    }
                    transform.position = to;
                    return false;
                }

                case Recall.Lying:
                    // Walking close to it takes it up.
                    if (Owner != null && Vector3.Distance(transform.position, Owner.transform.position) <= RecallThrow.PickupRange)
                        SuckIn();
                    return false;
            }

            // Coming home.
            returnTime += dt;
            Vector3 p0 = transform.position;
            // The speed has a floor of 1, so a zero setting still moves it.
            Vector3 p1 = Vector3.MoveTowards(p0, HandPoint(), Mathf.Max(1f, RecallThrow.Speed) * dt);
            // The return factor is read inside the shot's gem scope.
            int vs = Gems.GemScope.EnterRaw(CriticalHits.GemOfShot(Projectile));
            float homeFactor;
            try { homeFactor = RecallThrow.ReturnFactor(Progress.Current?.Stats); }
            finally { Gems.GemScope.Leave(vs); }

            // A walk-up pickup passes enemies without damaging them.
            if (!sucked)
            foreach (Collider c in Physics.OverlapCapsule(p0, p1, Mathf.Max(0.2f, Projectile.m_rayRadius), Projectile.s_rayMaskSolids))
            {
                Character chr = Projectile.FindHitObject(c)?.GetComponent<Character>();
                if (chr == null || chr == Owner || chr.IsDead() || chr.IsTamed() || !Projectile.IsValidTarget(chr)) continue;
                if (!State.HitOnReturn(chr.GetInstanceID())) continue;
                // The damage is scaled by homeFactor instead of DamageFraction.
                HitData hit = original.Clone(); hit.m_damage.Modify(homeFactor);
                hit.m_damage.m_chop = hit.m_damage.m_pickaxe = 0f; hit.m_point = c.ClosestPoint(p1);
                hit.m_hitCollider = c; hit.m_dir = (p1 - p0).normalized; hit.m_ranged = true; hit.m_backstabBonus = 1f; hit.m_skillRaiseAmount = 0f;
                hit.SetAttacker(Owner); ThrownWeapons.MarkReturnDamage(hit);
                int hs = Gems.GemScope.EnterRaw(CriticalHits.GemOfShot(Projectile));
                try { chr.Damage(hit); }
                finally { Gems.GemScope.Leave(hs); }

                Projectile.m_hitEffects?.Create(hit.m_point, Quaternion.identity, null, 1f, -1, chr.GetZDOID());
                RecallHits++;
            }

            Projectile.m_vel = (p1 - p0) / Mathf.Max(dt, 0.001f);
            transform.position = p1;
            if (Projectile.m_vel.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(Projectile.m_vel);
            // It is caught within 0.6 m of the hand, or after 30 s even if it has not arrived.
            if (Vector3.Distance(p1, HandPoint()) <= 0.6f || returnTime > 30f) { Caught(); Settle(true); }
            return false;
        }

        // The item that left the hand.
        internal ItemDrop.ItemData Item => sourceItem;

        // ---------------------------- handoff ----------------------------

        public static void HandOff(Projectile src, Projectile child)
        {
            // Skipped unless the source flight is live, owned here, not handed off, and not
            // settled or returning. The clone, lease, damage and triggers move to the child,
            // Rebind points the slot at it, and recall state is adopted.
            ThrownFlight owner = src != null ? src.GetComponent<ThrownFlight>() : null;
            if (owner == null || child == null) return;
            if (owner.handedOff || !owner.Authority) return;
            if (owner.State == null || owner.State.Phase == ThrownPhase.Settled || owner.State.Phase == ThrownPhase.Returning) return;

            ThrownFlight tf = child.gameObject.AddComponent<ThrownFlight>();
            tf.Projectile = child;
            tf.Owner = owner.Owner;
            tf.State = new ThrownReturnState(owner.State.OnImpact, owner.State.OnKill);
            tf.item = owner.item; tf.sourceItem = owner.sourceItem;
            tf.reserved = owner.reserved; tf.original = owner.original;
            tf.previous = child.transform.position;
            tf.speed = Mathf.Max(10f, child.GetVelocity().magnitude);
            tf.ttlLeft = child.m_ttl; tf.range = Mathf.Max(1f, child.m_ttl * child.GetVelocity().magnitude);
            if (tf.reserved) ThrownSlots.Rebind(tf.sourceItem, tf);
            if (owner.recallMode) tf.RecallAdopt(owner);

            // The child spawns no item itself and stays in place after hits for 30 s, so this
            // flight controls the item.
            child.m_spawnItem = null; child.m_respawnItemOnHit = child.m_spawnOnTtl = false;
            ThrownWeapons.DropNoItem(child); child.m_hideOnHit = null;
            child.m_stopEmittersOnHit = false;
            child.m_stayAfterHitStatic = child.m_stayAfterHitDynamic = true; child.m_attachToRigidBody = child.m_attachToClosestBone = false; child.m_stayTTL = 30f;

            // The source is emptied before its Destroy, so its OnDestroy neither releases the
            // moved lease nor drops the moved clone.
            owner.handedOff = true; owner.reserved = false; owner.item = null; owner.sourceItem = null;
            owner.State.TrySettle();
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(owner.gameObject);
        }
    }
}
