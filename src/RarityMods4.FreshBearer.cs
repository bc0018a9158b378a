/*
 * Runs the per-monster side of worn enemy mods from a component on the monster. Each frame Update
 * re-reads the mod flags and undoes everything through Leave when the monster is invalid, dead or
 * wears none. Otherwise only the ZDO owner runs Drive, which lays ground patches, plants banners,
 * holds the guard, sets the hunt mark and raises revenants, writing shared state into the
 * monster's ZDO. Every client reads that state back: HuntState and HuntSight follow the mark, and
 * StoneSight hides the body behind a gravestone while it is down.
 */
using UnityEngine;

namespace PassiveTree
{
    public static partial class RarityMods4
    {
        public static partial class Fresh
        {
            /// <summary>Drives a worn enemy mod on its monster: the owner runs the verbs,
            /// every client draws what the ZDO says.</summary>
            public sealed partial class Bearer : MonoBehaviour
            {
                /// <summary>
                /// Owner-only banner routine, polled at most every half second. Each outcome leaves
                /// a short reason in PlantSaid, and the early exits below back off by different
                /// waits.
                /// </summary>
                private void Plant(Character target)
                {
                    if (Time.time < nextPlant) return;
                    nextPlant = Time.time + 0.5f;
                    // While this bearer's banner still stands, no second one is planted. hadBanner
                    // remembers the banner so the cooldown can start once it falls.
                    if (BannerPost.Standing(me.GetZDOID())) {
                        hadBanner = true;
                        PlantSaid = "standing";
                        return;
                    }
                    // The cooldown counts from the moment the banner is gone, not from planting.
                    // It starts only once per fall because hadBanner is cleared here.
                    if (hadBanner) {
                        hadBanner = false;
                        nextBanner = Time.time + RarityMods3.Cd(me, Tunables.Of("warbanner.every"));
                    }
                    if (target == null) { PlantSaid = "no target"; return; }
                    if (Time.time < nextBanner) { PlantSaid = "waiting"; return; }
                    if (me.IsTamed()) { PlantSaid = "tamed"; return; }
                    if (Vector3.Distance(transform.position, target.transform.position) > Tunables.Of("warbanner.calls")) {
                        PlantSaid = "foe too far";
                        return;
                    }
                    if (me.IsStaggering() || me.InAttack()) { PlantSaid = "busy"; return; }
                    EnsureBannerPrefab();
                    // With no banner prefab to be had, polling slows to once every 30 seconds
                    // instead of every half second.
                    if (bannerPrefab == null) {
                        PlantSaid = "no banner in the game";
                        nextBanner = Time.time + 30f;
                        return;
                    }
                    Vector3 spot;
                    if (!BannerSpot(target, out spot)) {
                        PlantSaid = "no ground";
                        nextBanner = Time.time + 4f;
                        return;
                    }
                    // Facing ignores height so the banner stands upright. When the foe is within
                    // 0.1 units horizontally (sqrMagnitude 0.01), the identity rotation avoids
                    // looking along a near-zero vector.
                    Vector3 facing = target.transform.position - spot;
                    facing.y = 0f;
                    GameObject banner = Object.Instantiate(bannerPrefab, spot,
                        facing.sqrMagnitude > 0.01f ? Quaternion.LookRotation(facing) : Quaternion.identity);
                    ZNetView view = banner.GetComponent<ZNetView>();
                    // A banner without a valid network view cannot carry the ZDO values below, so
                    // it is destroyed and retried after 4 seconds.
                    if (view == null || !view.IsValid()) {
                        Object.Destroy(banner);
                        PlantSaid = "no world object";
                        nextBanner = Time.time + 4f;
                        return;
                    }
                    // Stamps the bearer's id on the banner; Plant passes the same id to
                    // BannerPost.Standing.
                    view.GetZDO().Set(BannerOf, me.GetZDOID());
                    // Banner health is a fraction of the bearer's max health, floored at 20. For
                    // example, 500 max health at 0.1 gives 50, while 100 max health gives 10,
                    // which is raised to 20.
                    view.GetZDO().Set(ZDOVars.s_health, Mathf.Max(20f, me.GetMaxHealth() * Tunables.Of("warbanner.health")));
                    hadBanner = true;
                    Planted++;
                    PlantSaid = "planted";
                    RarityMods2.Habits.Animate(me);
                    Cue(7, spot, Tunables.Of("warbanner.reach"), 1.2f, me.GetZDOID());
                }

                /// <summary>A spot behind the bearer, away from the foe: a navmesh point in
                /// sight first, then solid ground above the water.</summary>
                private bool BannerSpot(Character target, out Vector3 at)
                {
                    // at starts as the bearer's own position, so the out value is set even when no
                    // spot is found.
                    at = transform.position;
                    Vector3 away = transform.position - target.transform.position;
                    away.y = 0f;
                    // The flat direction from foe to bearer; if the two stand on top of each
                    // other, the bearer's backward direction is used instead.
                    away = away.sqrMagnitude > 0.01f ? away.normalized : -transform.forward;
                    BaseAI ai = me.GetBaseAI();
                    Pathfinding path = Pathfinding.instance;
                    float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -1000f;
                    bool indoors = me.InInterior();
                    // Six random tries, each within ±80° of the away direction at girth plus 1.4
                    // to 2.6 units. A girth of 0.5 therefore places the spot 1.9 to 3.1 units out.
                    for (int tries = 0; tries < 6; tries++) {
                        Vector3 dir = Quaternion.AngleAxis(Random.Range(-80f, 80f), Vector3.up) * away;
                        Vector3 spot = transform.position + dir * (Girth() + Random.Range(1.4f, 2.6f));
                        Vector3 navPoint;
                        // A navmesh point counts if it lies within 2 units of the spot for this
                        // agent type, within 2.5 units of the bearer's height, and above water
                        // unless indoors.
                        if (ai != null && path != null && path.FindValidPoint(out navPoint, spot, 2f, ai.m_pathAgentType)
                            && Mathf.Abs(navPoint.y - transform.position.y) < 2.5f && (indoors || navPoint.y > water)) {
                            // A navmesh point out of sight ends the try at once, without falling
                            // back to terrain height.
                            if (!RarityMods3.InSight(me.GetCenterPoint(), navPoint + Vector3.up)) continue;
                            at = navPoint;
                            return true;
                        }
                        float ground;
                        // The terrain fallback is used only outdoors, and needs solid ground above
                        // water within 2.5 units of the bearer's height.
                        if (!indoors && ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(spot, out ground, 1000)
                            && ground > water && Mathf.Abs(ground - transform.position.y) < 2.5f) {
                            spot.y = ground;
                            at = spot;
                            return true;
                        }
                    }
                    return false;
                }

                internal Character Me { get { return me; } }
                internal RarityMods.Mod Worn { get { return worn; } }

                /// <summary>
                /// Returns the character's existing Bearer or adds one, so each character gets at
                /// most one; a null character gives null.
                /// </summary>
                public static Bearer Ensure(Character c)
                {
                    if (c == null) return null;
                    Bearer br = c.GetComponent<Bearer>();
                    if (br == null) {
                        br = c.gameObject.AddComponent<Bearer>();
                        br.me = c;
                    }
                    return br;
                }

                /// <summary>
                /// Looks the component up only and never adds one.
                /// </summary>
                public static Bearer Of(Character c)
                {
                    return c != null ? c.GetComponent<Bearer>() : null;
                }

                private void Awake()
                {
                    if (me == null) me = GetComponent<Character>();
                }

                /// <summary>
                /// Zeroing nextLook makes the first Update re-read the mods at once. All is kept
                /// free of duplicates.
                /// </summary>
                private void OnEnable()
                {
                    nextLook = 0f;
                    if (!All.Contains(this)) All.Add(this);
                }

                /// <summary>
                /// Leave runs on both disable and destroy. Each of its parts returns early once
                /// undone, so running it twice is harmless.
                /// </summary>
                private void OnDisable()
                {
                    All.Remove(this);
                    Leave();
                }

                private void OnDestroy()
                {
                    All.Remove(this);
                    Leave();
                }

                private void Leave()
                {
                    LeaveShield();
                    LeaveStone();
                    LeaveHunt();
                    LeaveGlide();
                }

                /// <summary>
                /// Clamps the radius to 0.3–4 so spot and patch offsets stay sane; a radius of 6
                /// counts as 4.
                /// </summary>
                internal float Girth()
                {
                    return Mathf.Clamp(me.GetRadius(), 0.3f, 4f);
                }

                private void Update()
                {
                    if (me == null) return;
                    // Mod flags are re-read four times a second rather than every frame.
                    if (Time.time >= nextLook) {
                        nextLook = Time.time + 0.25f;
                        worn = RarityMods.On(me);
                    }
                    ZNetView view = me.m_nview;
                    // Leave runs every frame while any of these hold; this stays cheap because
                    // each of its parts returns early when there is nothing to undo.
                    if (view == null || !view.IsValid() || me.IsDead() || worn == 0) {
                        Leave();
                        return;
                    }
                    ZDO zdo = view.GetZDO();
                    // HuntState runs on every client, not just the owner, so each one rallies the
                    // AIs it controls and tracks the marked id.
                    HuntState(zdo);
                    if (view.IsOwner()) Drive(zdo);
                    // Visuals are skipped on a headless server.
                    if (!Env.Headless) Sight(zdo);
                }

                private void Drive(ZDO zdo)
                {
                    // Stone runs first; while Down reports the bearer down, none of the verbs
                    // after it run.
                    if ((worn & RarityMods.Mod.Revenant) != 0) Stone(zdo);
                    if (Down(zdo)) return;
                    MonsterAI ai = me.GetBaseAI() as MonsterAI;
                    Character target = ai != null ? ai.GetTargetCreature() : null;
                    // A target that is no longer an enemy is dropped, so the verbs below treat the
                    // bearer as having no foe.
                    if (target != null && !BaseAI.IsEnemy(me, target)) target = null;
                    // A bearer wearing both Tarred and Rimewalker runs both trails, each on its
                    // own cooldown.
                    if ((worn & RarityMods.Mod.Tarred) != 0) Trail(target, 1);
                    if ((worn & RarityMods.Mod.Rimewalker) != 0) Trail(target, 2);
                    Glide(target);
                    if ((worn & RarityMods.Mod.Shieldwall) != 0) HoldGuard(zdo);
                    if ((worn & RarityMods.Mod.Huntsman) != 0) SetMark(zdo);
                    else if (zdo.GetZDOID(MarkKey) != ZDOID.None) zdo.Set(MarkKey, ZDOID.None);
                    if ((worn & RarityMods.Mod.Warbanner) != 0) Plant(target);
                }

                private void Sight(ZDO zdo)
                {
                    ShieldSight(zdo);
                    StoneSight(zdo);
                    HuntSight(zdo);
                }

                /// <summary>Lays a tar (type 1) or ice (type 2) patch under the bearer.</summary>
                private void Trail(Character target, int type)
                {
                    // If the tunable has shrunk, the pending time is pulled in to at most one
                    // interval from now. A stored wait 60 s away with an interval of 5 becomes
                    // now+5.
                    bool tar = type == 1;
                    float soonest = Time.time + Tunables.Of(tar ? "tarred.every" : "rimewalker.every");
                    if (tar) nextTar = Mathf.Min(nextTar, soonest);
                    else nextIce = Mathf.Min(nextIce, soonest);
                    if (Time.time < (tar ? nextTar : nextIce)) return;
                    // The full cooldown is spent before the checks below, so a skipped lay (tamed,
                    // asleep, in water) still waits it out.
                    float wait = RarityMods3.Cd(me, Tunables.Of(tar ? "tarred.every" : "rimewalker.every"));
                    if (tar) nextTar = Time.time + wait;
                    else nextIce = Time.time + wait;
                    if (me.IsTamed()) { TrailSaid = "tamed"; return; }
                    BaseAI ai = me.GetBaseAI();
                    // The bearer counts as awake with a target, when its AI is alerted, or with
                    // any player within 30 units.
                    bool awake = target != null || (ai != null && ai.IsAlerted())
                        || Player.GetClosestPlayer(transform.position, 30f) != null;
                    if (!awake) { TrailSaid = "asleep"; return; }
                    if (!me.IsOnGround() || me.IsSwimming()) { TrailSaid = "not on the ground"; return; }
                    Vector3 pos = transform.position;
                    // Outdoors, a bearer standing more than 0.2 below water level counts as in the
                    // water.
                    if (!me.InInterior() && ZoneSystem.instance != null && pos.y < ZoneSystem.instance.m_waterLevel - 0.2f) {
                        TrailSaid = "in the water";
                        return;
                    }
                    // Patch radius is the tunable plus half the girth; a radius of 2 with girth 1
                    // gives 2.5.
                    float radius = Tunables.Of(tar ? "tarred.radius" : "rimewalker.radius") + Girth() * 0.5f;
                    ZDOID id = me.GetZDOID();
                    // No new patch is laid while the bearer stands on its own working, unlit patch
                    // of the same type. Near means within 90% of the radius for tar and 50% for
                    // ice, so at radius 2.5 that is 2.25 and 1.25; ice is laid more densely.
                    float near = radius * (tar ? 0.9f : 0.5f);
                    foreach (Ground.Patch patch in Ground.Patches) {
                        if (patch.Bearer == id && patch.Type == type && patch.Works && !patch.Lit
                            && Utils.DistanceXZ(patch.Centre, pos) < near) {
                            TrailSaid = "on its own patch";
                            return;
                        }
                    }
                    Ground.Lay(me, type, pos, radius, Tunables.Of(tar ? "tarred.lasts" : "rimewalker.lasts"));
                    TrailSaid = "laid";
                }

                private void Glide(Character target)
                {
                    // Polled five times a second; the state only changes when on differs from
                    // gliding.
                    if (Time.time < nextGlide) return;
                    nextGlide = Time.time + 0.2f;
                    // Gliding needs Rimewalker, ice underfoot and the Glidefoot fusion, all three
                    // at once.
                    bool on = (worn & RarityMods.Mod.Rimewalker) != 0 && Ground.OnIce(me)
                        && RarityFusion.Has(me, RarityFusion.Fuse.Glidefoot);
                    if (on == gliding) return;
                    if (!on) {
                        LeaveGlide();
                        return;
                    }
                    gliding = true;
                    // The sign comes from the parity of the ZDO id, so every client gets the same
                    // value for the same monster: even ids give 1, odd ids give -1.
                    Gliding[me] = (me.GetZDOID().ID & 1u) == 0u ? 1f : -1f;
                    // The turn speeds are saved so LeaveGlide can restore them. gliding is already
                    // true at this point, so LeaveGlide will act.
                    turnWas = me.m_turnSpeed;
                    runTurnWas = me.m_runTurnSpeed;
                    // The turn factor is clamped to 0.05–1, so turning can only slow; a factor of
                    // 0.3 on a turn speed of 300 gives 90.
                    float turn = Mathf.Clamp(Tunables.Of("glidefoot.turn"), 0.05f, 1f);
                    me.m_turnSpeed = turnWas * turn;
                    me.m_runTurnSpeed = runTurnWas * turn;
                }

                private void LeaveGlide()
                {
                    if (!gliding) return;
                    gliding = false;
                    // The null check covers Leave running while the character is being torn down.
                    if (me != null) {
                        Gliding.Remove(me);
                        me.m_turnSpeed = turnWas;
                        me.m_runTurnSpeed = runTurnWas;
                    }
                }

                internal bool IsGliding { get { return gliding; } }
                internal ZDOID MarkedId { get { return markedId; } }
                internal bool Hunts
                {
                    get { return (worn & RarityMods.Mod.Huntsman) != 0 && me != null && !me.IsDead(); }
                }

                /// <summary>Keeps or drops the current mark; with none, marks the nearest
                /// hostile player in reach and sight.</summary>
                private void SetMark(ZDO zdo)
                {
                    // Polled every 0.4 seconds on the owner.
                    if (Time.time < nextHunt) return;
                    nextHunt = Time.time + 0.4f;
                    float reach = Tunables.Of("huntsman.reach");
                    bool bloodhound = RarityFusion.Has(me, RarityFusion.Fuse.Bloodhound);
                    ZDOID current = zdo.GetZDOID(MarkKey);
                    // An existing mark is kept until its target is gone, dead or beyond 1.6× reach
                    // (past 32 units at a reach of 20). Returning even after clearing means a new
                    // mark is picked no sooner than the next poll.
                    if (current != ZDOID.None) {
                        Character marked = Find(current);
                        if (marked == null || marked.IsDead()
                            || Vector3.Distance(marked.transform.position, transform.position) > reach * 1.6f)
                            zdo.Set(MarkKey, ZDOID.None);
                        return;
                    }
                    if (me.IsTamed()) { HuntSaid = "tamed"; return; }
                    // MarkNextKey holds a network-time stamp in ms; marking is held off until the
                    // network clock passes it.
                    if (NetMs() < zdo.GetLong(MarkNextKey, 0L)) { HuntSaid = "waiting"; return; }
                    Player best = null;
                    // bestDist starts at reach, so only players strictly inside reach count.
                    // Farther candidates are skipped before the costlier sight test.
                    float bestDist = reach;
                    foreach (Player p in Player.GetAllPlayers()) {
                        if (p == null || p.IsDead() || p.InGhostMode() || !BaseAI.IsEnemy(me, p)) continue;
                        float dist = Vector3.Distance(p.transform.position, transform.position);
                        if (dist >= bestDist) continue;
                        // With the Bloodhound fusion, the sight test is skipped and the nearest
                        // hostile player in reach is marked.
                        if (bloodhound || RarityMods3.InSight(me.GetCenterPoint(), p.GetCenterPoint())) {
                            bestDist = dist;
                            best = p;
                        }
                    }
                    if (best == null) { HuntSaid = "no one in reach and sight"; return; }
                    zdo.Set(MarkKey, best.GetZDOID());
                    Marks++;
                    HuntSaid = "marked";
                    Cue(5, best.transform.position, 1f, 0.9f, best.GetZDOID());
                }

                /// <summary>
                /// Keeps markedId in step with the ZDO on every client and drives rallying and the
                /// dodge message from it.
                /// </summary>
                private void HuntState(ZDO zdo)
                {
                    if ((worn & RarityMods.Mod.Huntsman) == 0) {
                        markedId = ZDOID.None;
                        return;
                    }
                    markedId = zdo.GetZDOID(MarkKey);
                    if (markedId == ZDOID.None) return;
                    Character marked = Find(markedId);
                    if (marked == null || marked.IsDead()) return;
                    // Rallies at most twice a second. The bloodhound flag is refreshed here, and
                    // Rally and HuntSight both read it.
                    if (Time.time >= nextRally) {
                        nextRally = Time.time + 0.5f;
                        hound = RarityFusion.Has(me, RarityFusion.Fuse.Bloodhound);
                        Rally(marked);
                        PruneHounds();
                    }
                    // Only the marked player's own client sends this, while dodging and at most
                    // once per 0.6 s, with the player's position and the bearer's id.
                    if (marked == Player.m_localPlayer && marked.InDodge() && Time.time - shakeSentAt > 0.6f) {
                        shakeSentAt = Time.time;
                        Net.Send(4, marked.transform.position, 0f, 0f, 0f, me.GetZDOID(), 0);
                    }
                }

                /// <summary>Turns the bearer and its allies in reach onto the marked one.</summary>
                private void Rally(Character marked)
                {
                    // Bloodhound swaps in its own reach for the rally radius.
                    float reach = hound ? Tunables.Of("bloodhound.reach") : Tunables.Of("huntsman.reach");
                    Vector3 from = transform.position;
                    foreach (Character c in Character.GetAllCharacters()) {
                        // Only non-player, living characters that RarityMods2.Owner accepts are
                        // touched, and of those only the bearer itself or its allies.
                        if (c == null || c is Player || c.IsDead() || !RarityMods2.Owner(c)) continue;
                        if (c != me && !RarityMods3.Ally(me, c)) continue;
                        // Distance is compared squared to skip a square root; a reach of 20 admits
                        // up to 400.
                        if ((c.transform.position - from).sqrMagnitude > reach * reach || Down(c)
                            || !BaseAI.IsEnemy(c, marked)) continue;
                        MonsterAI ai = c.GetBaseAI() as MonsterAI;
                        if (ai == null) continue;
                        // Without Bloodhound, each ally needs its own line of sight to the mark.
                        if (!hound && !RarityMods3.InSight(c.GetCenterPoint(), marked.GetCenterPoint())) continue;
                        // Rallied counts only real target changes, not repeats.
                        if (ai.GetTargetCreature() != marked) {
                            ai.m_targetCreature = marked;
                            Rallied++;
                        }
                        if (!ai.IsAlerted()) ai.Alert();
                        if (hound) {
                            // With Bloodhound, the sensed timer is reset so the AI keeps the
                            // target unseen. Hounds stores an expiry 1.2 s ahead for each ally,
                            // which PruneHounds later clears.
                            ai.m_timeSinceSensedTargetCreature = 0f;
                            if (c != me) Hounds[c] = Time.time + 1.2f;
                        }
                    }
                }

                /// <summary>Draws the ring and arrow over the marked one, the thread to it,
                /// and the status row for the marked local player.</summary>
                private void HuntSight(ZDO zdo)
                {
                    Character marked = markedId != ZDOID.None && (worn & RarityMods.Mod.Huntsman) != 0
                        ? Find(markedId) : null;
                    if (marked == null || marked.IsDead()) {
                        if (markRoot != null) markRoot.SetActive(false);
                        return;
                    }
                    // Mark visuals are built lazily, once the soft material exists; until then
                    // nothing is drawn and building is retried the next frame.
                    if (markRing == null) {
                        Material mat = BondFx.SoftMaterial;
                        if (mat == null) return;
                        markRoot = new GameObject("PT_HuntMark");
                        markRing = Line(markRoot.transform, "ring", mat, RingPoints, 0.07f, true);
                        markArrow = Line(markRoot.transform, "arrow", mat, 3, 0.09f, false);
                    }
                    markRoot.SetActive(true);
                    float now = Time.time;
                    // The glow weight is sampled every 0.4 s and scales the ring's alpha.
                    if (now >= nextMarkGlow) {
                        nextMarkGlow = now + 0.4f;
                        markGlow = ModGlow.Of(marked.transform.position, GlowKind.Warn, 1f, 0.2f);
                    }
                    // The ring sits 0.55 above the marked one's height and bobs 0.06 up and down.
                    Vector3 top = marked.transform.position
                        + Vector3.up * (marked.GetHeight() + 0.55f + 0.06f * Mathf.Sin(now * 3.2f));
                    float radius = 0.34f + 0.03f * Mathf.Sin(now * 6f);
                    float spin = now * 1.4f;
                    for (int j = 0; j < RingPoints; j++) {
                        // Points are π/10 radians (18°) apart, so twenty points close a full
                        // circle; spin turns the whole ring over time.
                        float ang = spin + j * 0.31415927f;
                        markRing.SetPosition(j, top + new Vector3(Mathf.Cos(ang) * radius, 0f, Mathf.Sin(ang) * radius));
                    }
                    Camera cam = Utils.GetMainCamera();
                    // The arrow's V is built from the camera's right vector so it faces the
                    // viewer; without a camera, world right is used.
                    Vector3 right = cam != null ? cam.transform.right : Vector3.right;
                    markArrow.SetPosition(0, top + right * 0.17f + Vector3.down * 0.08f);
                    markArrow.SetPosition(1, top + Vector3.down * 0.32f);
                    markArrow.SetPosition(2, top - right * 0.17f + Vector3.down * 0.08f);
                    // Alpha pulses between 0.55 and 0.95, scaled by the glow weight.
                    float alpha = (0.75f + 0.2f * Mathf.Sin(now * 6f)) * markGlow;
                    Tint(markRing, HuntHue, alpha);
                    Tint(markArrow, HuntHue, alpha);
                    // The thread is drawn only when the camera is within 80 units of the bearer
                    // (6400 is 80²), and drawn thicker with Bloodhound.
                    if (cam != null && (cam.transform.position - transform.position).sqrMagnitude < 6400f)
                        Thread(GetInstanceID(), me.GetCenterPoint(), marked.GetCenterPoint() + Vector3.up * 0.3f,
                            HuntHue, hound ? 0.55f : 0.32f);
                    // The status row is refreshed every 0.3 s with a 0.7 s life, so it lapses
                    // shortly after the mark ends. A huntsman.more of 0.25 shows "+25%".
                    if (marked == Player.m_localPlayer && now >= nextHuntRow) {
                        nextHuntRow = now + 0.3f;
                        string more = "+" + Mathf.RoundToInt(Tunables.Of("huntsman.more") * 100f).ToString() + "%";
                        TimedStatus.Show("EnemyHunted", "Hunter's Mark",
                            "A hunter has marked you: it and its allies strike you harder and come for you. A dodge shakes the mark off.",
                            RarityMods.Icon(RarityMods.Mod.Huntsman), 0.7f, true, more, false, false, null, null);
                    }
                }

                /// <summary>
                /// Frees the mark visuals; they are rebuilt on demand by HuntSight.
                /// </summary>
                private void LeaveHunt()
                {
                    markedId = ZDOID.None;
                    if (markRoot != null) {
                        Object.Destroy(markRoot);
                        markRoot = null;
                        markRing = null;
                        markArrow = null;
                    }
                }

                /// <summary>Holds a downed revenant in place until its charge is done, then
                /// raises it with part of its health and sets it on the nearest player.</summary>
                private void Stone(ZDO zdo)
                {
                    // RevKey 1 means down; Stone itself moves the state to 2 on rising. Any other
                    // value just drops the bearer from Downed.
                    if (zdo.GetInt(RevKey, 0) != 1) {
                        Downed.Remove(me);
                        return;
                    }
                    Downed.Add(me);
                    Vector3 at = zdo.GetVec3(RevAtKey, transform.position);
                    // A downed body that drifts more than 0.3 units (0.09 squared) from the stored
                    // spot is snapped back, and its velocity is zeroed every frame.
                    if ((transform.position - at).sqrMagnitude > 0.09f) {
                        transform.position = at;
                        if (me.m_body != null) me.m_body.position = at;
                    }
                    if (me.m_body != null) me.m_body.linearVelocity = Vector3.zero;
                    float charge = Mathf.Max(0.5f, Tunables.Of("revenant.charge"));
                    // Rising waits until the charge, at least 0.5 s, has passed since RevSinceKey
                    // in network ms; a charge of 3 means 3000 ms.
                    if (NetMs() - zdo.GetLong(RevSinceKey, 0L) < (long)(charge * 1000f)) return;
                    zdo.Set(RevKey, 2, false);
                    Downed.Remove(me);
                    // Rises with a clamped 1–100% of max health, never below 1; 400 max health at
                    // 0.5 gives 200.
                    me.SetHealth(Mathf.Max(1f, me.GetMaxHealth() * Mathf.Clamp(Tunables.Of("revenant.health"), 0.01f, 1f)));
                    Rises++;
                    RarityMods.Refresh(me);
                    // Zeroing nextLook makes Update re-read the mods on the next frame, after
                    // Refresh.
                    nextLook = 0f;
                    Cue(4, at, Mathf.Clamp(me.GetRadius() * 2f, 1.4f, 4f), 0.6f, me.GetZDOID());
                    MonsterAI ai = me.GetBaseAI() as MonsterAI;
                    if (ai != null) {
                        Player near = Player.GetClosestPlayer(at, 30f);
                        if (near != null && BaseAI.IsEnemy(me, near)) ai.m_targetCreature = near;
                        ai.Alert();
                    }
                }

                private void StoneSight(ZDO zdo)
                {
                    // Runs on every client: down hides the body and shows a gravestone built from
                    // the ZDO's spot and start time.
                    bool down = zdo.GetInt(RevKey, 0) == 1;
                    if (down && !hidden) Hide();
                    else if (!down && hidden) Unhide();
                    if (down) {
                        if (stone == null)
                            stone = Gravestone.Raise(me, zdo.GetVec3(RevAtKey, transform.position), zdo.GetLong(RevSinceKey, 0L));
                        if (stone != null) stone.Health(me.GetHealth());
                    } else if (stone != null) {
                        // Leaving the down state with RevKey 2 shatters the stone; any other value
                        // only releases it.
                        if (zdo.GetInt(RevKey, 0) == 2) stone.Shatter(false);
                        else stone.Release();
                        stone = null;
                    }
                }

                /// <summary>
                /// Only renderers and lights that were enabled are recorded, so Unhide turns back
                /// on just what it turned off. Inactive children are included.
                /// </summary>
                private void Hide()
                {
                    hidden = true;
                    hiddenSkins.Clear();
                    hiddenLights.Clear();
                    foreach (Renderer r in me.GetComponentsInChildren<Renderer>(true)) {
                        if (r != null && r.enabled) {
                            r.enabled = false;
                            hiddenSkins.Add(r);
                        }
                    }
                    foreach (Light l in me.GetComponentsInChildren<Light>(true)) {
                        if (l != null && l.enabled) {
                            l.enabled = false;
                            hiddenLights.Add(l);
                        }
                    }
                }

                private void Unhide()
                {
                    hidden = false;
                    foreach (Renderer r in hiddenSkins)
                        if (r != null) r.enabled = true;
                    foreach (Light l in hiddenLights)
                        if (l != null) l.enabled = true;
                    hiddenSkins.Clear();
                    hiddenLights.Clear();
                }

                /// <summary>
                /// Restores the body, releases any stone without shattering it, and drops the
                /// bearer from Downed.
                /// </summary>
                private void LeaveStone()
                {
                    if (hidden) Unhide();
                    if (stone != null) {
                        stone.Release();
                        stone = null;
                    }
                    if (me != null) Downed.Remove(me);
                }

                internal bool Hidden { get { return hidden; } }
                internal Gravestone StoneNow { get { return stone; } }

                /// <summary>
                /// The guard goes up only after the network time in OpenKey has passed, and never
                /// while staggering or attacking; it is polled five times a second.
                /// </summary>
                private void HoldGuard(ZDO zdo)
                {
                    if (Time.time < nextPose) return;
                    nextPose = Time.time + 0.2f;
                    Pose(NetMs() >= zdo.GetLong(OpenKey, 0L) && !me.IsStaggering() && !me.InAttack());
                }

                /// <summary>Raises or lowers the guard on rigs whose animator has the
                /// blocking bool.</summary>
                private void Pose(bool up)
                {
                    // Does nothing when the pose is unchanged, so the animator is touched only on
                    // a change.
                    if (up == posed || me == null) return;
                    Animator anim = me.m_animator;
                    ZSyncAnimation sync = me.m_zanim;
                    if (anim == null || sync == null || anim.runtimeAnimatorController == null) return;
                    RuntimeAnimatorController ctrl = anim.runtimeAnimatorController;
                    bool hasBlock;
                    // Whether a controller has the blocking bool is found once per controller and
                    // cached, rather than scanned on every change.
                    if (!blockPose.TryGetValue(ctrl, out hasBlock)) {
                        hasBlock = false;
                        foreach (AnimatorControllerParameter prm in anim.parameters) {
                            if (prm.type == AnimatorControllerParameterType.Bool && prm.name == BlockingBool) {
                                hasBlock = true;
                                break;
                            }
                        }
                        blockPose[ctrl] = hasBlock;
                    }
                    // posed is updated even on rigs without the bool, so they do not retry every
                    // poll.
                    posed = up;
                    if (hasBlock) sync.SetBool(BlockingBool, up);
                }

                /// <summary>
                /// A broken guard stamps only brokeAt; any other flash stamps flashAt, both with
                /// the current time.
                /// </summary>
                internal void Flash(bool broke)
                {
                    if (broke) {
                        brokeAt = Time.time;
                        return;
                    }
                    flashAt = Time.time;
                }
            }
        }
    }
}
