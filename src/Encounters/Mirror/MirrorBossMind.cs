/*
 * Runs a boss fight on top of MonsterAI. Every frame Update derives the phase (1 to 3) from the
 * health fraction on every client. Then, only on the ZNetView owner, it starts at most one move
 * per frame, chosen from cool-down timestamps. Most moves are coroutines that hold a busy flag
 * until they finish. State other clients must see is written to the ZDO as absolute MirrorBoss.Now
 * deadlines, and Guarding, Planted and Unseen read those deadlines back on any client. A Harmony
 * prefix on Character.RPC_Damage swallows hits while the guard or plant deadline lies ahead. On
 * death the owner clears the deadlines and removes the boss's images, hazes and raised minions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters.Mirror
{
    // The fight's brain, and the owner of every boss move. MonsterAI chases / holds; on top of that this scheduler
    // picks a signature move and runs it. The phase is read from health; the level comes from the ZDO or
    // CreatureLevels. Every move checks IsDead first, so a killed boss stops at once.
    //
    // Every MOVE runs only on the instance's owner, while the guard (a damage gate) covers anyone hitting it.
    // With no target the scheduler waits. ZDOs carry what everyone must see: the step, the guard, the plant,
    // the hunt and each image's parent.
    public sealed class MirrorBossMind : MonoBehaviour
    {
        /// <summary>
        /// Every instance adds itself in Awake and leaves in OnDestroy. Nearest scans this list.
        /// </summary>
        public static readonly List<MirrorBossMind> All          = new List<MirrorBossMind>();
        /// <summary>
        /// Damage taken on the owner, stamped with Time.time. The guard check sums the entries
        /// younger than GuardWindow, and Guard empties the list so the same hits cannot raise it
        /// twice.
        /// </summary>
        private readonly List<(float time, float dmg)> hits      = new List<(float, float)>();
        /// <summary>
        /// Minions raised by the current plant. Plant clears it when it starts, Materialize appends
        /// to it, PlantedAlive prunes it, and Died destroys what is left.
        /// </summary>
        public readonly List<Character> Raised_                 = new List<Character>();
        /// <summary>
        /// Cached in Awake. h is null when the character is not a Humanoid, and every use of it
        /// checks for that.
        /// </summary>
        private Character me;
        private Humanoid h;
        private ZNetView view;
        private MonsterAI ai;

        // Demo bookkeeping.
        public static int Steps, Guards, ImagesMade, Prisons, Beams, Clouds, Storms, Plants, Raised, Hunts, HuntStrikes;
        /// <summary>
        /// Running total of spirit damage sent back by the guard, across all bosses.
        /// </summary>
        public static float Returned;

        // ---- state shared with MirrorBossShow ----
        public const string LevelKey     = "pt.mirror.boss.level";
        /// <summary>
        /// These ZDO keys hold absolute deadlines in MirrorBoss.Now seconds, stored as floats. A
        /// state is on while its deadline lies after now, and writing 0 turns it off for everyone.
        /// </summary>
        public const string StepUntilKey = "pt.mirror.boss.step";
        public const string GuardUntilKey= "pt.mirror.boss.guard";
        /// <summary>
        /// Each image stores its boss's ZDOID under this key. Died and ImagesOf compare it with the
        /// boss's own id, so one boss never touches another boss's images.
        /// </summary>
        public const string ImageOfKey   = "pt.mirror.image.of";

        /// <summary>
        /// Length of the hidden window written into StepUntilKey. Step waits 30% of it (0.45 s)
        /// before showing the arrival mark. Hunt also uses it as the fog's fade time at the end.
        /// </summary>
        public const float StepHide    = 1.5f;
        /// <summary>
        /// Duration handed to the arrival mark's show.
        /// </summary>
        public const float StepMark    = 0.9f;

        // Timings, cool-downs and triggers.
        public const float GuardSeconds = 3f, GuardEvery = 20f, GuardTrigger = 0.08f, GuardWindow = 4f;
        public const float PrisonEvery  = 25f, PrisonLife = 6f;
        /// <summary>
        /// The beam sweeps BeamArc degrees over BeamSeconds, which is 40 degrees per second.
        /// BeamReach is both the upper range for starting a beam and the reach sent to the show.
        /// </summary>
        public const float BeamEvery    = 18f, BeamWindup = 2.8f, BeamSeconds = 3f, BeamReach = 16f, BeamArc = 120f;
        public const float CloudsEvery  = 22f, CloudRadius = 3.5f, CloudLife = 28f;
        /// <summary>
        /// The storm haze starts at radius StormFrom and grows to StormTo over StormGrow seconds.
        /// The boss holds the beam loop for that whole time.
        /// </summary>
        public const float StormEvery   = 40f, StormFrom = 3f, StormTo = 17.5f, StormGrow = 16f, StormLife = 26f;
        /// <summary>
        /// HuntMost caps a hunt. HuntShow is how long the boss stays visible after each wind-up,
        /// and it is also Plant's opening pause. HuntGap spaces the raised minions.
        /// </summary>
        public const float HuntEvery    = 50f, HuntMost = 120f, HuntWindup = 0.9f, HuntShow = 1.4f, HuntGap = 1.1f;
        /// <summary>
        /// StormDrift and StormAway are passed to the storm's Drift. The hunt also uses StormDrift
        /// as the 4.5 m distance at which the boss appears beside its prey.
        /// </summary>
        public const float StormDrift   = 4.5f, StormAway = 10f;

        /// <summary>
        /// Phase is 0 until the first Update. That first Update calls Entered(ph, 0), which never
        /// queues a plant because was is 0.
        /// </summary>
        private int phase;
        /// <summary>
        /// Each flag is set by a running coroutine. While any of them is true, Update starts no new
        /// move. Beam, plant, hunt and storm also make Update stop the AI from moving each frame.
        /// </summary>
        private bool stepping, beaming, planting, hunting, storming;
        /// <summary>
        /// Set before Images starts, so duplicates are made at most once per boss. The exception is
        /// Force, which can call Images again.
        /// </summary>
        private bool imagesDone;
        private bool sped;                      // phase 3 adds speed once
        private int pendingPlant;               // the plant from a phase just entered, run at the next idle moment

        /// <summary>
        /// Read-only views of the private phase and busy flags for other classes.
        /// </summary>
        public int Phase                 => phase;
        public bool Stepping             => stepping;
        public bool Beaming              => beaming;
        public bool Planting             => planting;
        public bool Hunting              => hunting;
        public bool Storming             => storming;
        /// <summary>
        /// When true, Update returns before the scheduler and Entered queues no plant. Moves then
        /// come only through Force.
        /// </summary>
        public bool Manual;                                                           // The demo drives the moves itself.
        /// <summary>
        /// Set by Hunt and cleared when the hunt ends. The hunt loop keeps running only while this
        /// view is valid.
        /// </summary>
        public ZNetView Anchor           { get; private set; }                       // The fixed point a hunt runs on.
        public Character Me              => me;

        /// <summary>
        /// The ZDO's LevelKey wins when it is positive. Otherwise the level falls back to
        /// CreatureLevels.Of. For example, a ZDO value of 0 or an invalid view uses the fallback.
        /// </summary>
        public int Level
        {
            get
            {
                var z = view != null && view.IsValid() ? view.GetZDO().GetInt(LevelKey, 0) : 0;
                return z > 0 ? z : CreatureLevels.Of(me);
            }
        }

        // When each move may next run.
        private double nextStep = -1, nextGuard = -1, nextPrison = -1, nextBeam = -1, nextClouds = -1, nextStorm = -1, nextHunt = -1;

        /// <summary>
        /// Read from the ZDO, so any client can test it. It is false when the view is missing or
        /// invalid.
        /// </summary>
        public bool Guarding          => view != null && view.IsValid() && view.GetZDO().GetFloat(GuardUntilKey, 0f) > MirrorBoss.Now;
        public const string PlantUntilKey = "pt.mirror.boss.plant";
        /// <summary>
        /// Stores the plant's full length beside its deadline, so the length can be read along with
        /// the deadline.
        /// </summary>
        public const string PlantForKey   = "pt.mirror.boss.plantfor";
        public const float PlantMost      = 120f;
        /// <summary>
        /// True while the plant deadline lies ahead. Died and Plant's end write 0 to turn it off.
        /// </summary>
        public bool Planted           => view != null && view.IsValid() && view.GetZDO().GetFloat(PlantUntilKey, 0f) > MirrorBoss.Now;
        public const string HuntUntilKey    = "pt.mirror.boss.hunt";
        public const string HuntShowUntilKey= "pt.mirror.boss.huntshow";
        /// <summary>
        /// True during a hunt except inside a show window. Example: hunt until 200 and show until
        /// 150. At now 149 the boss is visible, so this is false; at now 151 it is true again.
        /// </summary>
        public bool Unseen            => view != null && view.IsValid() && view.GetZDO().GetFloat(HuntUntilKey, 0f) > MirrorBoss.Now
                                                                        && view.GetZDO().GetFloat(HuntShowUntilKey, 0f) <= MirrorBoss.Now;

        /// <summary>
        /// Registers in All, caches the components and subscribes to damage and death. Both
        /// handlers act only on the owner.
        /// </summary>
        private void Awake()
        {
            All.Add(this);
            me   = GetComponent<Character>();
            h    = me as Humanoid;
            view = GetComponent<ZNetView>();
            ai   = GetComponent<MonsterAI>();
            // Hits are recorded only on the owner, because only the owner runs the guard check in
            // Update.
            if (me != null) me.m_onDamaged += (d, a) =>
            {
                if (view != null && view.IsValid() && view.IsOwner()) hits.Add((Time.time, d));
            };
            // A boss dying takes its moves with it: its images, its hazes and its raised minions.
            if (me != null) me.m_onDeath += Died;
        }
        /// <summary>
        /// Leaving All keeps Nearest from returning a destroyed boss.
        /// </summary>
        private void OnDestroy() => All.Remove(this);
        ///<summary>The boss is dead: on its owner, its hunt, plant and step are cleared, its images are killed,
        ///its hazes destroyed and its raised minions removed, each with a small puff.</summary>
        private void Died()
        {
            // Only the owner writes the ZDO and removes summons. Other clients return here and see
            // the result through the ZDO and the destroyed objects.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            var z = view.GetZDO();
            // With these deadlines at 0, Unseen and Planted read false at once on every client.
            z.Set(HuntUntilKey, 0f);
            z.Set(PlantUntilKey, 0f);
            z.Set(StepUntilKey, 0f);
            var id = me.GetZDOID();
            foreach (var ch in Character.GetAllCharacters())
            {
                // Skips dead characters, characters that are not images, and characters without a
                // valid view.
                if (ch == null || ch.IsDead() || !MirrorBoss.IsImage(ch) || ch.m_nview == null || !ch.m_nview.IsValid()) continue;
                if (ch.m_nview.GetZDO().GetZDOID(MirrorBossMind.ImageOfKey) != id) continue;
                // Ownership is claimed first, so this client is the one that writes the image's
                // health.
                if (!ch.m_nview.IsOwner()) ch.m_nview.ClaimOwnership();
                ch.SetHealth(0f);
            }
            // A copy of MirrorHaze.All is iterated, so the loop does not depend on that list
            // staying unchanged while hazes are destroyed.
            foreach (var fog in new List<MirrorHaze.Haze>(MirrorHaze.All))
            {
                // Only hazes spawned by this boss are removed. Spawn received the boss as `me`,
                // and fog.Boss is compared with its ZDOID.
                if (fog == null || fog.Boss != id) continue;
                var nv = fog.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                if (!nv.IsOwner()) nv.ClaimOwnership();
                ZNetScene.instance.Destroy(fog.gameObject);
            }
            // Raised minions drop too, each with a small puff of its own before it goes.
            foreach (var x in Raised_)
            {
                // Minions that are already dead or have no valid view are skipped. They are still
                // dropped from the list by the Clear below.
                if (x == null || x.IsDead() || x.m_nview == null || !x.m_nview.IsValid() || ZNetScene.instance == null) continue;
                var vfx = ZNetScene.instance.GetPrefab("vfx_spawn_small");
                if (vfx != null) UnityEngine.Object.Instantiate(vfx, x.transform.position, Quaternion.identity);
                if (!x.m_nview.IsOwner()) x.m_nview.ClaimOwnership();
                ZNetScene.instance.Destroy(x.gameObject);
            }
            // Emptied so no later check counts these minions as alive.
            Raised_.Clear();
        }

        private void Update()
        {
            if (view == null || !view.IsValid() || me == null || me.IsDead()) return;

            // Phase is read from health on every client.
            var f  = me.GetHealth() / Mathf.Max(1f, me.GetMaxHealth());
            var ph = f <= 0.35f ? 3 : f <= 0.7f ? 2 : 1;
            // Runs on every client, so the phase 3 speed-up applies everywhere. Healing back up to
            // a lower phase also lands here, but Entered queues a plant only when the phase rises.
            if (ph != phase)
            {
                var was = phase;
                phase = ph;
                Entered(ph, was);
            }
            // Non-owners only track the phase. Everything below schedules moves and runs on the
            // owner alone.
            if (!view.IsOwner()) return;

            var now = MirrorBoss.Now;

            // A guard or a long cast holds the boss still.
            if (Guarding || beaming || planting || hunting || storming) ai?.StopMoving();

            // The demo takes the moves from the owner's hand.
            if (Manual) return;

            // A phase just entered holds its plant until the boss is properly idle.
            var moving = planting || stepping || beaming || hunting || storming;
            // A queued plant waits until no move runs and the boss is not mid-swing. The pending
            // value is cleared before the coroutine starts. The return keeps the same frame from
            // starting a second move.
            if (pendingPlant > 0 && !moving && (h == null || !h.InAttack())) { var to = pendingPlant; pendingPlant = 0; StartCoroutine(Plant(to)); return; }

            // While any move runs, the scheduler does nothing else this frame.
            if (moving) return;

            // Into phase 2, put the duplicates on the floor.
            if (phase >= 2 && !imagesDone && pendingPlant == 0)
            {
                // This waits for pendingPlant to be 0. So when phase 2 is reached by damage, the
                // plant runs first and Plant itself starts the images at its end. This branch
                // covers the cases where no plant was queued.
                imagesDone = true;
                StartCoroutine(Images());
                return;
            }

            // Without a live target no cool-down is checked, so timers already due simply fire
            // later.
            var target = ai != null ? ai.GetTargetCreature() : null;
            if (target == null || target.IsDead()) return;

            // The first frame with a target seeds the cool-downs: step in 6 to 9 s, prison 6,
            // clouds 8, beam 10, storm 14. nextGuard stays -1, so the guard may rise at once. The
            // hunt is seeded separately, 5 s after phase 3 is first reached here.
            if (nextStep < 0) { nextStep = now + UnityEngine.Random.Range(6f, 9f); nextPrison = now + 6; nextBeam = now + 10; nextClouds = now + 8; nextStorm = now + 14; }

            // GUARD: from phase 2, enough damage inside the window raises it.
            if (phase >= 2 && now >= nextGuard && !Guarding && (h == null || !h.InAttack()))
            {
                // Example: with 10000 max health and GuardTrigger 0.08, 800 damage landed within
                // the last 4 s raises the guard.
                hits.RemoveAll(x => Time.time - x.time > GuardWindow);
                var dmg = 0f;
                foreach (var x in hits) dmg += x.dmg;
                if (dmg >= me.GetMaxHealth() * GuardTrigger) { Guard(now); return; }
            }

            // A swing in progress blocks every move below.
            if (h != null && h.InAttack()) return;

            // TELEPORT.
            if (now >= nextStep)
            {
                // Only the horizontal offset counts, so height differences do not affect the reach
                // or facing test.
                var away = target.transform.position - transform.position; away.y = 0f;
                // A step is taken when the target is more than 5 m away, or when the cosine
                // between facing and target is below 0.1, which means about 84 degrees or more
                // off-centre.
                var off  = away.magnitude > 5f || Vector3.Dot(away.normalized, transform.forward) < 0.1f;   // Behind, or out of reach.
                if (off) { StartCoroutine(Step(target)); return; }
                // The target is close and in front, so the step is checked again in 2 s instead of
                // firing.
                nextStep = now + 2;
            }
            // Clouds are available from phase 1.
            if (now >= nextClouds) { CallClouds(now); return; }

            // Phase 2: the storm.
            if (phase < 2) return;
            // The storm needs phase 2 or higher.
            if (now >= nextStorm) { StartCoroutine(Storm()); return; }

            // Phase 3: the hunt, the prison and the beam.
            if (phase < 3) return;
            // The hunt's first cool-down starts only once phase 3 is active here, so the hunt
            // comes 5 s later.
            if (nextHunt < 0) nextHunt = now + 5;
            if (now >= nextHunt) { StartCoroutine(Hunt()); return; }

            // The prison's first timer was seeded at 6 s, so in phase 3 it is usually already due.
            if (now >= nextPrison) { Prison(target, now); return; }
            // nextBeam advances only when the beam finishes. When the range check fails, the beam
            // is tried again the next frame.
            if (now >= nextBeam)
            {
                var d = Utils.DistanceXZ(target.transform.position, transform.position);
                // The beam starts only when the target is between 4 m and BeamReach (16 m) on the
                // ground plane.
                if (d > 4f && d < BeamReach) { StartCoroutine(Beam(target)); return; }
            }
        }

        ///<summary>A phase was just crossed. Phase 3 adds speed once, and a phase entered upwards on the owner
        ///queues a plant for it.</summary>
        private void Entered(int ph, int was)
        {
            // sped keeps the 1.2x multiplier from stacking when the boss drops into phase 3 again
            // after healing.
            if (ph == 3 && !sped)
            {
                sped = true;
                me.m_speed *= 1.2f; me.m_walkSpeed *= 1.2f; me.m_runSpeed *= 1.2f;
            }
            // A plant is queued only on an upward crossing from a real phase, on the owner, and
            // outside Manual. One hit from phase 1 straight to phase 3 queues only the phase 3
            // plant.
            if (was > 0 && ph > was && view != null && view.IsValid() && view.IsOwner() && !Manual) pendingPlant = ph;
        }

        ///<summary>Hide, mark where he is arriving, land 3 m behind the player facing them, swing.</summary>
        private IEnumerator Step(Character target)
        {
            // Any return before the end must clear stepping itself, otherwise the scheduler would
            // stay blocked.
            stepping = true; Steps++;
            var now = MirrorBoss.Now;
            var at  = transform.position;
            // Marks the boss as hidden for StepHide seconds on every client.
            view.GetZDO().Set(StepUntilKey, (float)(now + StepHide));

            MirrorBossShow.Send(MirrorBossShow.Kind.StepDown, me, at, transform.forward, 0.5f, 0f, 0f);
            // Waits 0.45 s hidden before choosing where to arrive.
            yield return new WaitForSeconds(StepHide * 0.3f);

            // If the boss died or the target vanished mid-step, the hidden state is cleared and
            // the move ends early.
            if (me == null || me.IsDead() || target == null)
            {
                if (view != null && view.IsValid()) view.GetZDO().Set(StepUntilKey, 0f);
                stepping = false; yield break;
            }

            // The landing spot is 3 m behind where the target faces. A nearly vertical facing
            // falls back to world forward.
            var back = target.transform.forward; back.y = 0f;
            if (back.sqrMagnitude < 0.01f) back = Vector3.forward; back.Normalize();
            var dest = target.transform.position - back * 3f;
            // Snaps the spot to ground height plus 0.1 m when the zone system can report the
            // ground there.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(dest, out var gh)) dest.y = gh + 0.1f;

            MirrorBossShow.Send(MirrorBossShow.Kind.StepMark, me, dest, back, StepMark, 2.2f, 0f);
            yield return new WaitForSeconds(0.15f);

            // Faces the target on arrival, since Teleport flattens the direction and turns toward
            // it.
            Teleport(dest, target.transform.position - dest);

            yield return new WaitForSeconds(0.1f);
            MirrorBossShow.Send(MirrorBossShow.Kind.StepUp, me, dest, transform.forward, 0.65f, 0f, 0f);
            yield return new WaitForSeconds(0.8f);

            if (view != null && view.IsValid()) view.GetZDO().Set(StepUntilKey, 0f);
            // Swings only if both are still alive after the 0.9 s of waits.
            if (h != null && target != null && !target.IsDead() && !me.IsDead()) h.StartAttack(target, false);

            stepping = false;
            // The cool-down starts from the step's end, 9 to 12 s later.
            nextStep = MirrorBoss.Now + UnityEngine.Random.Range(9f, 12f);
        }

        ///<summary>A teleport writes the new place directly: transform, rigidbody, and the velocity cleared so
        ///the animator does not skate.</summary>
        private void Teleport(Vector3 to, Vector3 face)
        {
            // Only the horizontal part is used to turn, so the boss never tilts. A near-zero
            // direction leaves the rotation unchanged.
            face.y = 0f;
            transform.position = to;
            if (face.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(face);
            var rb = GetComponent<Rigidbody>();
            // The rigidbody's position is set as well, and its velocity zeroed, so physics does
            // not carry the boss back or onward from the old spot.
            if (rb != null) { rb.position = to; rb.velocity = Vector3.zero; }
            // Pushes the new transform into physics immediately, before the next simulation step.
            Physics.SyncTransforms();
        }

        ///<summary>Raise the guard for a few seconds; the recent hits are forgotten.</summary>
        private void Guard(double now)
        {
            // Each guard sets its own cool-down, so the next one is at least GuardEvery (20 s)
            // later.
            Guards++;
            hits.Clear();
            nextGuard = now + GuardEvery;
            // The deadline goes in the ZDO so the damage prefix can see the guard.
            view.GetZDO().Set(GuardUntilKey, (float)(now + GuardSeconds));
            me.m_zanim?.SetTrigger("block");
            MirrorBossShow.Send(MirrorBossShow.Kind.Guard, me, transform.position, transform.forward, GuardSeconds);
        }

        ///<summary>Duplicates on the floor in a ring around the boss, each tagged with its parent, strengthened
        ///to the boss's level and set hunting.</summary>
        private IEnumerator Images()
        {
            // Shows the taunt, waits 0.9 s, then bails out if the boss died or lost its view.
            me.m_zanim?.SetTrigger("taunt");
            MirrorBossShow.Send(MirrorBossShow.Kind.Images, me, transform.position, transform.forward, 1.2f);
            yield return new WaitForSeconds(0.9f);
            if (me == null || me.IsDead() || view == null || !view.IsValid()) yield break;

            // The number of copies comes from MirrorBoss.ImagesFor at the current level.
            var copies = MirrorBoss.ImagesFor(Level);
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("PoV_MirrorImage") : null;
            if (prefab == null) yield break;
            for (var i = 0; i < copies; i++)
            {
                // Spaces the copies evenly but leaves the front empty. With 3 copies the angles
                // are 90, 180 and 270 degrees.
                var ang = (i + 1) * 360f / (copies + 1);
                // Each spot starts 3 m out from the boss, along its facing rotated by the angle,
                // and is then passed through MirrorRules.Keep.
                var at  = MirrorRules.Keep(me, transform.position + Quaternion.Euler(0f, ang, 0f) * transform.forward * 3f, 3f);
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out var gh)) at.y = gh;
                var go = UnityEngine.Object.Instantiate(prefab, at + Vector3.up * 0.2f, transform.rotation);
                var ch = go.GetComponent<Character>();
                var nv = ch != null ? ch.m_nview : null;
                // A spawned object without a valid network view is destroyed, and the loop moves
                // on to the next copy.
                if (nv == null || !nv.IsValid()) { UnityEngine.Object.Destroy(go); continue; }
                nv.GetZDO().Set("pt.mirror.of", 1);
                // This tag is what Died and ImagesOf match against the boss's ZDOID.
                nv.GetZDO().Set(ImageOfKey, me.GetZDOID());
                ch.m_group = "pov-mirror";
                MirrorBoss.Strengthen(ch, Level, null);
                EnemyDifficulty.Ensure(ch);
                // Health is refilled after Strengthen and Ensure have set the new maximum.
                ch.SetHealth(ch.GetMaxHealth());
                var mai = go.GetComponent<MonsterAI>();
                if (mai != null)
                {
                    mai.SetHuntPlayer(true);
                    mai.m_despawnInDay = false;
                    mai.m_attackPlayerObjects = false;
                    mai.SetAlerted(true);
                }
                ImagesMade++;
            }
        }

        ///<summary>The boss's living images right now.</summary>
        public static int ImagesOf(Character boss)
        {
            // Counts living images tagged with this boss's ZDOID. A null boss gives 0.
            var n = 0; if (boss == null) return 0;
            var id = boss.GetZDOID();
            foreach (var c in Character.GetAllCharacters())
                if (c != null && !c.IsDead() && MirrorBoss.IsImage(c) && c.m_nview != null && c.m_nview.IsValid() && c.m_nview.GetZDO().GetZDOID(MirrorBossMind.ImageOfKey) == id) n++;
            return n;
        }

        ///<summary>A prison under the chosen target.</summary>
        private void Prison(Character target, double now)
        {
            // The cool-down is set before the delayed raise, so a death during the 0.6 s wait
            // still uses up the prison.
            Prisons++;
            nextPrison = now + PrisonEvery;
            me.m_zanim?.SetTrigger("taunt");
            var at = target.transform.position;
            // The prison is placed on the ground under the target, at the moment it is chosen.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out var gh)) at.y = gh;
            StartCoroutine(Raise(at));
        }

        ///<summary>Shows the prison's mark, then raises it a moment later.</summary>
        private IEnumerator Raise(Vector3 at)
        {
            // The mark appears at once, and the prison rises 0.6 s later at the same spot. A
            // target that moves in that time escapes it.
            MirrorBossShow.Send(MirrorBossShow.Kind.Prison, me, at, transform.forward, PrisonLife, 4f, 0f);
            yield return new WaitForSeconds(0.6f);
            if (me == null || me.IsDead()) yield break;
            // Raised only if the boss is still alive after the wait.
            MirrorBoss.RaisePrison(at, Level, PrisonLife, 8, 4f, me);
        }

        ///<summary>The BEAM: a wind-up facing the target, then a sweep of BeamArc degrees over BeamSeconds,
        ///then the loop is released and the animator plays its exit.</summary>
        private IEnumerator Beam(Character target)
        {
            // Beams is a running total. beaming must be cleared on every exit path.
            beaming = true; Beams++;
            var dir = target.transform.position - transform.position; dir.y = 0f; dir.Normalize();
            me.m_zanim?.SetTrigger("attack_beam");
            MirrorBossShow.Send(MirrorBossShow.Kind.BeamWindup, me, transform.position, dir, BeamWindup, BeamReach);
            var t = 0f;
            // During the 2.8 s wind-up the boss keeps turning toward the direction captured at the
            // start, not the target's later position.
            while (t < BeamWindup) { t += Time.deltaTime; Face(dir); yield return null; }
            if (me == null || me.IsDead()) { beaming = false; yield break; }

            me.m_zanim?.SetBool("attack_beamloop", true);
            // The sweep: half the arc either side of the target.
            var start = Quaternion.AngleAxis(-BeamArc * 0.5f, Vector3.up) * dir;
            var dmg   = BeamDamage();
            MirrorBossShow.Send(MirrorBossShow.Kind.Beam, me, transform.position, start, BeamSeconds, BeamReach, dmg);

            t = 0f;
            while (t < BeamSeconds)
            {
                t += Time.deltaTime;
                // The angle is 120 × t/3. At t = 1.5 it reaches 60 degrees, which is the original
                // target direction. Face eases toward it, so the body trails the aim slightly.
                Face(Quaternion.AngleAxis(BeamArc * Mathf.Clamp01(t / BeamSeconds), Vector3.up) * start);
                yield return null;
            }

            me.m_zanim?.SetBool("attack_beamloop", false);                              // the loop's own exit does the lowering
            yield return new WaitForSeconds(0.7f);
            beaming = false;
            // The cool-down counts from the end of the beam plus the 0.7 s exit.
            nextBeam = MirrorBoss.Now + BeamEvery;
        }

        // Turns smoothly towards dir.
        private void Face(Vector3 dir)
        {
            dir.y = 0f;
            // Turns by a fraction of Time.deltaTime × 10 each frame, so the turn rate stays the
            // same at any frame rate.
            if (dir.sqrMagnitude > 0.01f) transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir), Time.deltaTime * 10f);
        }

        ///<summary>A fifth of the boss's swing damage, or of 240 when he has no swing.</summary>
        private float BeamDamage()
        {
            // The first default item whose attack animation is attack_swing sets the damage.
            // Example: a 150-damage swing gives a 30-damage beam, and without one the beam does
            // 48.
            var d = 240f;
            if (h != null && h.m_defaultItems != null)
                foreach (var g in h.m_defaultItems)
                {
                    var it = g != null ? g.GetComponent<ItemDrop>() : null;
                    if (it == null || it.m_itemData.m_shared.m_attack == null) continue;
                    if (it.m_itemData.m_shared.m_attack.m_attackAnimation == "attack_swing") { d = it.m_itemData.m_shared.m_damages.GetTotalDamage(); break; }
                }
            return d * 0.2f;
        }

        ///<summary>THE CIRCLE OF CLOUDS: four with North, otherwise three, spaced so they do not overlap.</summary>
        private void CallClouds(double now)
        {
            // The cool-down is set even if no cloud is placed.
            Clouds++;
            nextClouds = now + CloudsEvery;
            me.m_zanim?.SetTrigger("taunt");
            MirrorBossShow.Send(MirrorBossShow.Kind.Clouds, me, transform.position, transform.forward, 0.9f);

            var n = MirrorBoss.North(Level) ? 4 : 3;
            var placed = new List<Vector3>();
            // At most 40 tries. Rejected spots do not advance i, so crowded ground can leave fewer
            // clouds than n.
            for (int i = 0, tries = 0; i < n && tries < 40; tries++)
            {
                var ang = UnityEngine.Random.value * Mathf.PI * 2f;
                // Each spot is 6 to 14 m from the boss in a random direction, then passed through
                // MirrorRules.Keep with 6 m.
                var at  = MirrorRules.Keep(me, transform.position + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * UnityEngine.Random.Range(6f, 14f), 6f);
                var shut = false;
                foreach (var p in placed) if (Utils.DistanceXZ(p, at) < CloudRadius * 2.2f) { shut = true; break; }   // so space them, or two are one.
                if (shut) continue;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out var gh)) at.y = gh;
                // A cloud counts, and blocks later spots, only when Spawn returned a haze.
                if (MirrorHaze.Spawn(at, MirrorHaze.Kind.Cloud, CloudRadius, CloudLife, 0f, 0f, me) != null)
                {
                    placed.Add(at);
                    i++;
                }
            }
        }

        ///<summary>THE STORM: grown around the boss while he holds the beam loop, then sent drifting away.</summary>
        private IEnumerator Storm()
        {
            // The storm is centred where the boss stands, on the ground.
            storming = true; Storms++;
            var at = transform.position;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out var gh)) at.y = gh;
            me.m_zanim?.SetTrigger("attack_swing");
            MirrorBossShow.Send(MirrorBossShow.Kind.Storm, me, at, transform.forward, StormGrow, StormTo, 0f);
            // The haze starts at StormFrom and grows to StormTo over StormGrow.
            var haze = MirrorHaze.Spawn(at, MirrorHaze.Kind.Storm, StormFrom, StormLife, StormTo, StormGrow, me);
            yield return new WaitForSeconds(0.9f);
            me.m_zanim?.SetTrigger("attack_beam");
            yield return new WaitForSeconds(0.4f);
            me.m_zanim?.SetBool("attack_beamloop", true);
            // t starts at 1.3 because the two waits above already took 0.9 + 0.4 s. The hold
            // therefore ends about StormGrow (16 s) after the storm began.
            var t = 1.3f;
            while (t < StormGrow && me != null && !me.IsDead())
            {
                t += Time.deltaTime;
                yield return null;
            }
            // Null-conditional, because the hold loop also ends when the boss is dead or gone.
            me?.m_zanim?.SetBool("attack_beamloop", false);
            if (haze != null)
            {
                // The storm leaves in a random horizontal direction.
                var away = Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f) * Vector3.forward;
                haze.Drift(away, StormDrift, StormAway);
                MirrorBossShow.Send(MirrorBossShow.Kind.StormAway, me, haze.Centre, away, StormAway, 0f, 0f);
            }
            storming = false;
            // The cool-down starts from the storm's end.
            nextStorm = MirrorBoss.Now + StormEvery;
        }

        ///<summary>THE PLANT: the boss holds his pose while minions of the biome are raised around him, and
        ///the plant lasts until all of them are dead or PlantMost has passed. Images follow if not yet made.</summary>
        private IEnumerator Plant(int toPhase)
        {
            // Raised_ is cleared so this round's count covers only this round's minions.
            planting = true; Plants++;
            Raised_.Clear();
            // Six minions with North at this level, otherwise four.
            var n = MirrorBoss.North(Level) ? 6 : 4;
            var began = MirrorBoss.Now;
            var z     = view.GetZDO();
            z.Set(PlantForKey, PlantMost);
            // Both the length and the deadline are written, so the damage prefix swallows hits
            // from here on.
            z.Set(PlantUntilKey, (float)(began + PlantMost));
            me.m_zanim?.SetTrigger("block");
            MirrorBossShow.Send(MirrorBossShow.Kind.Plant, me, transform.position, transform.forward, 12f);

            yield return new WaitForSeconds(HuntShow);                                     // his pose holds while the souls take shape
            // The roster comes from the biome under the boss. An empty or null roster falls back
            // to Greydwarf.
            var roster = MirrorDwellers.Of(Heightmap.FindBiome(transform.position));
            for (var i = 0; i < n && me != null && !me.IsDead(); i++)
            {
                var ang = UnityEngine.Random.value * Mathf.PI * 2f;
                // Each spot is 5 to 13 m out in a random direction, then passed through
                // MirrorRules.Keep with 3 m.
                var at  = MirrorRules.Keep(me, transform.position + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * UnityEngine.Random.Range(5f, 13f), 3f);
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out var gh)) at.y = gh;
                var prefab = roster != null && roster.Length > 0 ? roster[UnityEngine.Random.Range(0, roster.Length)] : "Greydwarf";
                MirrorBossShow.Send(MirrorBossShow.Kind.Soul, me, at, transform.forward, 1.6f, 0f, 0f, prefab);
                // The minion appears 1.6 s later, matching the soul's show time. Spawning stops if
                // the boss dies mid-loop.
                StartCoroutine(Materialize(prefab, at, 1.6f));
                yield return new WaitForSeconds(HuntGap);
            }

            // The last Materialize finishes within these 2 s, because 1.6 s is less than 2 s.
            yield return new WaitForSeconds(2f);       // Let them set.
            // The plant holds until nothing is left of the round.
            while (me != null && !me.IsDead() && MirrorBoss.Now - began < PlantMost)
            {
                // Ends once every raised minion is dead, or after PlantMost. If none spawned, the
                // list is empty and the plant ends here at once.
                Raised_.RemoveAll(x => x == null || x.IsDead());
                if (Raised_.Count == 0) break;
                yield return new WaitForSeconds(0.5f);
            }
            // Clearing the deadline turns off the damage swallow.
            if (view != null && view.IsValid()) view.GetZDO().Set(PlantUntilKey, 0f);
            if (me != null && !me.IsDead())
            {
                me.m_zanim?.SetTrigger("taunt");
                MirrorBossShow.Send(MirrorBossShow.Kind.Images, me, transform.position, transform.forward, 0.5f, 1f);
            }
            planting = false;
            // A plant for phase 2 or above starts the images if they are not made yet. This is the
            // path that follows Update's plant on entering phase 2.
            if (toPhase >= 2 && !imagesDone && !Manual) { imagesDone = true; StartCoroutine(Images()); }
        }

        ///<summary>The minions the boss raised that still stand, dead ones out.</summary>
        public static int PlantedAlive(MirrorBossMind m)
        {
            // A null mind gives 0. Dead or destroyed minions are pruned as a side effect.
            if (m == null) return 0;
            m.Raised_.RemoveAll(x => x == null || x.IsDead());
            return m.Raised_.Count;
        }

        /// <summary>
        /// Spawns one raised minion after the wait, facing the boss, and registers it in Raised_.
        /// </summary>
        private IEnumerator Materialize(string prefab, Vector3 at, float wait)
        {
            yield return new WaitForSeconds(wait);
            if (me == null || me.IsDead() || ZNetScene.instance == null) yield break;
            var pf = ZNetScene.instance.GetPrefab(prefab);
            if (pf == null) yield break;
            var face = transform.position - at; face.y = 0f;
            var go = UnityEngine.Object.Instantiate(pf, at + Vector3.up * 0.2f,
                face.sqrMagnitude > 0.01f ? Quaternion.LookRotation(face) : Quaternion.identity);
            var ch = go.GetComponent<Character>();
            var nv = ch != null ? ch.m_nview : null;
            // An object without a valid view is destroyed and not counted.
            if (nv == null || !nv.IsValid()) { UnityEngine.Object.Destroy(go); yield break; }
            // The active room is passed on only when the spot lies within its radius plus 4 m.
            var room = MirrorRoom.Active != null && Utils.DistanceXZ(MirrorRoom.Active.Centre, at) <= MirrorRoom.Radius + 4f ? MirrorRoom.Active : null;
            MirrorFight.Minion(ch, Level, room);
            Raised++;
            // Only successfully spawned minions join the plant's list.
            Raised_.Add(ch);
        }

        // ---- THE HUNT ----
        // The boss vanishes into a fog, an anchor is raised nearby, and while the anchor stands he comes up
        // behind a player, winds up, closes in, strikes, and waits before the next pass. Destroying the
        // anchor ends the hunt and staggers him.
        private IEnumerator Hunt()
        {
            // hunting blocks the scheduler until the cleanup below.
            hunting = true; Hunts++;
            var now = MirrorBoss.Now;
            var end = now + HuntMost;
            var z   = view.GetZDO();
            // The hunt deadline makes Unseen true on every client, and the show deadline starts at
            // 0 so the boss begins unseen.
            z.Set(HuntUntilKey, (float)end);
            z.Set(HuntShowUntilKey, 0f);

            var at = transform.position;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out var gh)) at.y = gh;
            // A fog of radius 34 m, lasting 3 s longer than the hunt so it outlives the loop.
            var fog = MirrorHaze.Spawn(at, MirrorHaze.Kind.Fog, 34f, HuntMost + 3f, 0f, 0f, me);
            var ang = UnityEngine.Random.value * Mathf.PI * 2f;
            // The anchor stands 12 to 20 m from the fog's centre, in a random direction.
            var anchor = at + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * UnityEngine.Random.Range(12f, 20f);
            Anchor = MirrorBoss.RaiseAnchor(anchor, Level, HuntMost + 3f, me);
            MirrorBossShow.Send(MirrorBossShow.Kind.HuntFog, me, at, transform.forward, HuntMost, 0f, 0f);

            yield return new WaitForSeconds(1.6f);

            // A thrust weapon is looked up in the inventory once. If none exists, sword is null
            // and no equip happens.
            ItemDrop.ItemData sword = h != null ? h.GetInventory().GetAllItems().Find(i => i != null && i.m_shared.m_attack != null && i.m_shared.m_attack.m_attackAnimation == "attack_thrust") : null;
            // Passes continue until 2.5 s before the deadline, until the boss dies, or until the
            // anchor is gone.
            while (MirrorBoss.Now < end - 2.5 && me != null && !me.IsDead() && Anchor != null && Anchor.IsValid())
            {
                // A random living player within 45 m who passes MirrorRules.Together. No such
                // player ends the hunt.
                var pl = Prey(45f);
                if (pl == null) break;                                                 // No one with him.

                // Come up near the player, facing them.
                var to = pl.transform.position + Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f) * Vector3.forward * StormDrift;
                // The arrival spot, 4.5 m from the player in a random direction, is snapped to the
                // ground plus 0.1 m.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(to, out var th)) to.y = th + 0.1f;
                // The boss faces the player's spot as it was at teleport time.
                var toward = pl.transform.position - to; toward.y = 0f; toward.Normalize();
                Teleport(to, toward);
                MirrorBossShow.Send(MirrorBossShow.Kind.HuntWindup, me, to, toward, HuntWindup, 0f, 0f);
                yield return new WaitForSeconds(HuntWindup);
                if (me == null || me.IsDead()) break;

                // Opens the show window, so Unseen is false for HuntShow seconds while the boss
                // closes in and strikes.
                z.Set(HuntShowUntilKey, (float)(MirrorBoss.Now + HuntShow));
                if (sword != null && h != null) h.EquipItem(sword, true);

                // Close in over a few frames.
                for (var s = 0; s < 3; s++)
                {
                    // Up to three 0.8 m hops, one per frame, and only while the player is more
                    // than 2.2 m away.
                    var gap = pl.transform.position - transform.position; gap.y = 0f;
                    if (gap.magnitude > 2.2f) Teleport(transform.position + gap.normalized * 0.8f, gap);
                    yield return null;
                }
                // The strike is skipped if the player died during the wind-up.
                if (h != null && pl != null && !pl.IsDead()) h.StartAttack(pl, false);
                MirrorBossShow.Send(MirrorBossShow.Kind.HuntStrike, me, transform.position, transform.forward, 0.3f, 0f, 0f);
                HuntStrikes++;

                // Waits 2.5 s in 0.2 s steps, so a destroyed anchor cuts the wait short.
                for (var t = 0f; t < 2.5f && Anchor != null && Anchor.IsValid(); t += 0.2f) yield return new WaitForSeconds(0.2f);
            }

            // The hunt counts as lost only when the anchor was destroyed. Timing out or running
            // out of prey is not a loss.
            var lost = Anchor == null || !Anchor.IsValid();
            if (view != null && view.IsValid())
            {
                // Both deadlines are cleared, so the boss is visible everywhere again.
                view.GetZDO().Set(HuntUntilKey, 0f);
                view.GetZDO().Set(HuntShowUntilKey, 0f);
            }
            // An anchor that still stands is removed by this client, which claims ownership first.
            if (Anchor != null && Anchor.IsValid())
            {
                if (!Anchor.IsOwner()) Anchor.ClaimOwnership();
                ZNetScene.instance.Destroy(Anchor.gameObject);
            }
            Anchor = null;
            if (fog != null)
            {
                var nv = fog.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                {
                    if (!nv.IsOwner()) nv.ClaimOwnership();
                    // The fog is handed to Drift with no direction and no speed, over StepHide
                    // seconds.
                    fog.Drift(Vector3.zero, 0f, StepHide);
                }
            }
            // A lost hunt staggers the boss.
            if (lost && me != null && !me.IsDead()) me.Stagger(-transform.forward);
            // The last value tells the show whether the hunt was lost (1) or not (0).
            MirrorBossShow.Send(MirrorBossShow.Kind.HuntEnd, me, transform.position, transform.forward, 0f, lost ? 1f : 0f, 0f);
            hunting = false;
            // The cool-down starts from the hunt's end.
            nextHunt = MirrorBoss.Now + HuntEvery;
        }

        private Player Prey(float within)
        {
            // Builds a fresh list of eligible players and picks one uniformly at random. It
            // returns null when the list is empty.
            var ps = new List<Player>();
            foreach (var p in Player.GetAllPlayers())
                if (p != null && !p.IsDead() && MirrorRules.Together(me, p) && Utils.DistanceXZ(p.transform.position, transform.position) < within)
                    ps.Add(p);
            return ps.Count > 0 ? ps[UnityEngine.Random.Range(0, ps.Count)] : null;
        }

        ///<summary>The demo's door: make one move happen now. Claims ownership first, because the scheduler
        ///would not touch it anywhere else.</summary>
        public string Force(string move)
        {
            // Returns a status string instead of throwing, so callers only need to show the text.
            if (view == null || !view.IsValid() || me == null || me.IsDead()) return "no Reflection";
            // Force takes ownership, so the move runs on this client even if another client owned
            // the boss.
            if (!view.IsOwner()) view.ClaimOwnership();
            var target = ai != null ? ai.GetTargetCreature() : null;
            // With no AI target the local player is used. That can still be null, and then
            // target-based moves would get null.
            if (target == null) target = Player.m_localPlayer;
            var now = MirrorBoss.Now;
            switch (move)
            {
                case "step":   if (stepping) return "stepping already"; StartCoroutine(Step(target)); return "step";
                case "guard":  Guard(now); return "guard";
                // imagesDone is set so the scheduler will not make the images again later.
                case "images": imagesDone = true; StartCoroutine(Images()); return "images";
                case "prison": Prison(target, now); return "prison";
                case "beam":   if (beaming) return "beaming already"; StartCoroutine(Beam(target)); return "beam";
                case "clouds": CallClouds(now); return "clouds";
                case "storm":   if (storming) return "storming already"; StartCoroutine(Storm()); return "storm";
                // The plant is run for at least phase 2, so images follow it if they were not
                // made.
                case "plant":   if (planting) return "planted already"; StartCoroutine(Plant(Mathf.Max(2, phase))); return "plant";
                case "hunt":    if (hunting) return "hunting already"; StartCoroutine(Hunt()); return "hunt";
                default:        return "moves: step, guard, images, prison, beam, clouds, storm, plant, hunt";
            }
        }

        public static MirrorBossMind Nearest(Vector3 at)
        {
            // Compares squared distances to avoid square roots. Dead or empty entries are skipped,
            // and an empty list gives null.
            MirrorBossMind best = null; var d = float.MaxValue;
            foreach (var m in All)
            {
                if (m == null || m.me == null || m.me.IsDead()) continue;
                var x = (m.transform.position - at).sqrMagnitude;
                if (x < d) { d = x; best = m; }
            }
            return best;
        }

        // GUARD and PLANT: while either holds on the owner, incoming damage is swallowed. Under the guard, part
        // of it goes back at the attacker as spirit damage.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class GuardPatch
        {
            /// <summary>
            /// Very high priority makes this prefix run before other patches on the same method.
            /// </summary>
            [HarmonyPriority(Priority.VeryHigh)]
            private static bool Prefix(Character __instance, HitData hit)
            {
                // Returning true lets the game's own damage handling run. That happens for
                // anything that is not this boss.
                if (hit == null || __instance == null || !MirrorBoss.Is(__instance)) return true;
                var nv = __instance.m_nview;
                // Only the owner decides. On other clients the hit passes through untouched.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return true;

                var now = MirrorBoss.Now;
                var zdo = nv.GetZDO();
                var plan = zdo.GetFloat(PlantUntilKey, 0f) > now;
                var door = zdo.GetFloat(GuardUntilKey, 0f) > now;
                // Neither deadline is active, so damage lands normally.
                if (!door && !plan) return true;

                var dmg = hit.GetTotalDamage();
                // A zero-damage hit under the guard or plant is still swallowed, but nothing is
                // reflected.
                if (dmg <= 0f) return false;

                // A share of what would have landed goes back at whoever struck, measured against the
                // difficulty factor the hit already carried.
                var attacker = hit.GetAttacker();
                if (door && attacker != null && attacker != __instance && !attacker.IsDead())
                {
                    // The level is read the same way as the Level property: the ZDO value first,
                    // then CreatureLevels.
                    var level = zdo.GetInt(LevelKey, 0);
                    if (level <= 0) level = CreatureLevels.Of(__instance);
                    var r = MirrorBoss.GuardReturn(level);
                    if (r > 0f)
                    {
                        // The share is divided by the difficulty factor, floored at 0.05. Example:
                        // 500 damage, r = 0.3 and factor 1.5 send back 100.
                        var dealt = dmg * r / Mathf.Max(0.05f, EnemyDifficulty.DamageFactor(__instance));
                        var back = new HitData { m_hitType = HitData.HitType.EnemyHit, m_blockable = false, m_dodgeable = false,
                            m_pushForce = 0f, m_point = attacker.GetCenterPoint(),
                            m_dir = (attacker.transform.position - __instance.transform.position).normalized };
                        // The reflected hit is pure spirit damage, cannot be blocked or dodged,
                        // and has no push.
                        back.m_damage.m_spirit = dealt;
                        back.SetAttacker(__instance);
                        attacker.Damage(back);
                        Returned += dealt;
                    }
                }

                MirrorBossShow.Send(MirrorBossShow.Kind.GuardHit, __instance, hit.m_point, Vector3.up, 0.3f);
                // Returning false skips the original RPC_Damage, so none of the hit reaches the
                // boss.
                return false;
            }
        }
    }
}
