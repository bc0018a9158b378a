/*
 * Runs seven movement skills, each either pressed by the player or triggered by another gem. A
 * pressed key goes through Press, which casts once per press, skips the cast while the player is
 * dead, already being moved or the skill is resting, and reports any exception. A triggered cast
 * goes through CanRun and then Run, which call the same skill methods with triggered set, so no
 * eitr is paid. Skills move the player with Carry.Begin, a path over normalised time plus a
 * callback at the end, or with coroutines on RavenLooks.Runner for the glide, the flame trail and
 * the hook. Updraft and the SlowFall patch share upSince and upAir to slow the fall after the
 * lift, and the Exit patch clears the shared state when the network shuts down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree.Ravens {
    using Node = PassiveTree.Gems.Node;
    /// <summary>Movement skills in gem form: Lightning Step, Frost Glide,
    /// Updraft, Ember Rush, Bone Swap, Earthshaker Dive, Grapnel Bolt.</summary>
    public static class MovementSkills {
        /// <summary>
        /// When set, Press lets a held key cast again once 1.5 s have passed since that skill's
        /// last cast; the Exit patch clears it on shutdown.
        /// </summary>
        public static bool TestRelease;

        /// <summary>Why the last cast refused, for the status reports.</summary>
        public static string LastWhy = "";

        /// <summary>
        /// Per skill id, the Time.time at which Press last saw its key down; a gap of more than
        /// 0.15 s marks a new press.
        /// </summary>
        private static readonly Dictionary<string, float> held = new Dictionary<string, float>();
        /// <summary>
        /// Per skill id, the Time.time of the last press Press let through; it is stamped before
        /// the dead, Carry and rest checks, so a refused press still counts.
        /// </summary>
        private static readonly Dictionary<string, float> fired = new Dictionary<string, float>();

        /// <summary>The movement spells another gem may trigger: the same
        /// effect as pressing, but the eitr is not paid.</summary>
        private static readonly HashSet<string> spells = new HashSet<string>
            {"tech-raven-flight", "tech-lightning-step", "tech-frost-glide", "tech-bone-swap",
             "tech-ember-rush", "tech-updraft"};

        /// <summary>A gem value at the node's rank.</summary>
        private static float V(Node n, string p) => GemCatalog.Value(n.Def, p, n.Rank);

        /// <summary>
        /// The reason is kept in LastWhy even when there is no player; the centre message is shown
        /// only when there is one.
        /// </summary>
        private static void Refuse(Player p, string why) {
            LastWhy = why;
            if (p != null) p.Message(MessageHud.MessageType.Center, why, 0, null);
        }

        /// <summary>
        /// Returns None without consulting WeaponAffixes when the hand is empty or the item has no
        /// shared data.
        /// </summary>
        private static WeaponKind Kind(ItemDrop.ItemData it) =>
            it?.m_shared != null ? WeaponAffixes.For(it).Kind : WeaponKind.None;

        /// <summary>
        /// False for a null player, and also when no kinds are passed.
        /// </summary>
        public static bool KindIs(Player p, params WeaponKind[] kinds) => p != null && kinds.Contains(Kind(p.GetCurrentWeapon()));

        /// <summary>
        /// Only the elemental and blood magic kinds count as a staff.
        /// </summary>
        private static bool Staff(ItemDrop.ItemData it) {
            var k = Kind(it);
            return k == WeaponKind.ElementalMagic || k == WeaponKind.BloodMagic;
        }

        /// <summary>A magic staff in hand that deals this sort of damage.</summary>
        public static bool StaffOf(Player p, HitData.DamageType type) {
            // The staff's damage goes through StaffSpells.Keep with the asked type, and the staff
            // counts only if some damage is left after that.
            var w = p?.GetCurrentWeapon();
            if (!Staff(w)) return false;
            var d = w.GetDamage();
            StaffSpells.Keep(ref d, type);
            return d.GetTotalDamage() > 0f;
        }

        /// <summary>A magic staff in hand whose primary or secondary attack
        /// summons, or a known summoning staff.</summary>
        public static bool Summoner(Player p) {
            // An attack summons when either its projectile or its spawn-on-trigger prefab carries
            // a SpawnAbility.
            bool Calls(Attack x) => x != null && ((x.m_attackProjectile != null && x.m_attackProjectile.GetComponent<SpawnAbility>() != null) ||
                (x.m_spawnOnTrigger != null && x.m_spawnOnTrigger.GetComponent<SpawnAbility>() != null));
            var w = p?.GetCurrentWeapon();
            if (!Staff(w)) return false;
            var a = w.m_shared.m_attack;
            var b = w.m_shared.m_secondaryAttack;
            // The prefab-name check is a fallback for staffs whose attacks carry no SpawnAbility:
            // a drop prefab named StaffSkeleton, or one whose name contains Troll.
            return Calls(a) || Calls(b) || (w.m_dropPrefab != null &&
                (w.m_dropPrefab.name == "StaffSkeleton" || w.m_dropPrefab.name.Contains("Troll")));
        }

        /// <summary>
        /// True only for a club in either two-handed slot type; one-handed clubs and other kinds
        /// give false.
        /// </summary>
        public static bool TwoHandedClub(Player p) {
            var w = p?.GetCurrentWeapon();
            if (Kind(w) != WeaponKind.Clubs) return false;
            var t = w.m_shared.m_itemType;
            return t == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                   t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        }

        /// <summary>The torch in the player's hands, whichever it holds.</summary>
        public static ItemDrop.ItemData Torch(Player p) {
            if (p == null) return null;
            // The right hand is checked first, so when both hands hold a torch the right one is
            // returned.
            foreach (var w in new[] { p.m_rightItem, p.m_leftItem })
                if (w != null && WeaponAffixes.IsTorch(w)) return w;
            return null;
        }

        /// <summary>A skill's key, repeating: a held key casts only once.</summary>
        public static void Press(Node n, Player p, Func<Node, Player, bool> act) {
            // A held key reports a press every frame. The first check passes when there is no
            // record or the last press is over 0.15 s old. Example: a key down at t = 10.00 and
            // repeating each frame casts only at 10.00. If it is released and pressed again at
            // 10.30, the 0.30 s gap is over 0.15, so it casts again.
            var k = n.Def.Id;
            bool first = !MovementSkills.held.TryGetValue(k, out var last) || Time.time - last > 0.15f;
            MovementSkills.held[k] = Time.time;
            // A repeat from a held key is dropped here, unless TestRelease is on and the last cast
            // is more than 1.5 s old.
            if (!first && !(MovementSkills.TestRelease && MovementSkills.fired.TryGetValue(k, out var f) && Time.time - f > 1.5f)) return;
            MovementSkills.fired[k] = Time.time;
            // No cast while Carry is already moving the player, so two movements cannot overlap.
            if (Carry.Active || p.IsDead()) return;
            if (RavenGems.Resting(k)) {
                Refuse(p, string.Format(L.Id("ravens.rests", "{0} rests"), GemCatalog.Name(n.Def)));
                return;
            }
            // A throwing skill is reported under its key rather than passed to the caller; the
            // skill's bool result is discarded.
            try { act(n, p); } catch (Exception e) { Guard.Report("movement " + k, e); }
        }

        /// <summary>
        /// Running counts of successful casts and their effects; the code here only ever increases
        /// them.
        /// </summary>
        public static int Steps, Glides, Updrafts, Dives, Rushes, Swaps, Grapples, Pulls, Harpoons, Burned, Chilled;

        /// <summary>
        /// Time of the last Updraft. SlowFall acts only within 8 s of it, and -99 switches it off.
        /// </summary>
        private static float upSince;
        /// <summary>
        /// Set by SlowFall once the player is seen off the ground, so a landing is reported only
        /// after being airborne.
        /// </summary>
        private static bool upAir;
        public static float FallClamped;
        /// <summary>
        /// Last Bone Swap's count of foes turned on the minion, and its taunt duration.
        /// </summary>
        public static int LastTurned;
        public static float LastTaunt;
        public static int TriggeredRuns;

        /// <summary>A triggered cast is free; a pressed one pays eitr (PayEitr).</summary>
        private static bool Pay(Node n, Player p, bool triggered) => triggered || PayEitr(n, p);

        /// <summary>The eitr the cast costs.</summary>
        private static bool PayEitr(Node n, Player p) {
            // The cost is read against the weapon now in hand, not the weapon the skill was given.
            float cost = GemCost.Eitr(n, p.GetCurrentWeapon());
            // When short, nothing is spent; the eitr bar flashes and the cast is refused with a
            // message.
            if (!p.HaveEitr(cost)) {
                Hud.instance?.EitrBarEmptyFlash();
                Refuse(p, L.Id("gem.spell.no-eitr", "Not enough eitr"));
                return false;
            }
            p.UseEitr(cost);
            return true;
        }

        /// <summary>
        /// The base cost is scaled by GemCost.Price: a base of 20 at a price of 1.5 costs 30. A
        /// shortfall flashes the bar and sets LastWhy but shows no message.
        /// </summary>
        private static bool PayStamina(Node n, Player p, float st) {
            st *= GemCost.Price(n);
            if (!p.HaveStamina(st)) {
                Hud.instance?.StaminaBarEmptyFlash();
                LastWhy = "stamina";
                return false;
            }
            p.UseStamina(st);
            return true;
        }

        /// <summary>The weapon's damage of one kind, scaled by the share.</summary>
        private static HitData.DamageTypes Typed(ItemDrop.ItemData w, HitData.DamageType type, float share) {
            // With no weapon the damage starts from the all-zero default, so the result deals
            // nothing.
            var d = w != null ? w.GetDamage() : default;
            StaffSpells.Keep(ref d, type);
            // Example: 50 lightning left after Keep with a share of 0.8 gives 40.
            d.Modify(share);
            return d;
        }

        /// <summary>The step's landing, or why there is none: as far as the
        /// range allows, on solid ground and in sight.</summary>
        private static string StepTo(Node n, Player p, out Vector3 to) {
            // The landing is the floor found below a point half a metre above the aim, passed
            // through Carry.Clear from the player's position.
            float range = RavenGems.Range(n, n.Def.P("range"));
            var at = RavenGems.AimPoint(p, range, out _);
            to = Carry.Clear(p.transform.position, Floor.Under(at + Vector3.up * 0.5f, 1.5f, 6f), 0.4f);
            // A landing under 1 m away counts as no step; LightningStep refuses it quietly,
            // without a message.
            if (Vector3.Distance(p.transform.position, to) < 1f) return "no room";
            // Sight is tested from the eyes to 1.2 m above the landing, against solids only.
            if (Physics.Linecast(p.GetEyePoint(), to + Vector3.up * 1.2f, RecallThrow.Solids,
                QueryTriggerInteraction.Ignore)) return L.Id("ravens.step.sight", "Not in sight");
            return null;
        }

        /// <summary>Lightning Step: a blink toward the aim, the foes near the
        /// start and near the landing struck with lightning.</summary>
        public static bool LightningStep(Node n, Player p, ItemDrop.ItemData w, bool triggered = false) {
            var def = n.Def;
            var why = StepTo(n, p, out var to);
            if (why != null) {
                if (why == "no room") LastWhy = why; else Refuse(p, why);
                return false;
            }
            var start = p.transform.position;
            // Paying after the checks means a refused step costs nothing.
            if (!Pay(n, p, triggered)) return false;
            var dmg = Typed(w, HitData.DamageType.Lightning, V(n, "share"));
            float wide = GemCast.Radius(n, def.P("radius"));
            // The start is captured before Carry moves the player; both strikes and effects use
            // it.
            RavenLooks.Play(RavenLooks.Look.StepStart, start + Vector3.up * 0.8f, to - start);
            RavenLooks.Play(RavenLooks.Look.Hide, start, Vector3.up, actor: p, seconds: 0.15f);
            GemBolts.Show(start + Vector3.up * 1f, to + Vector3.up * 1f);
            // Foes at the start are struck at once, before the move; a foe within reach of both
            // spots is struck twice.
            foreach (var c in GemRuntime.EnemiesNear(start, wide, p))
                RavenGems.Blow(n, p, c, dmg, start);
            var begin = start;
            var end = to;
            // The blink lerps from start to landing over 0.1 s. The landing strike uses the
            // player's actual position when Carry finishes, not the planned point.
            Carry.Begin(p, at => Vector3.Lerp(begin, end, at), 0.1f,
                pl => {
                    RavenLooks.Play(RavenLooks.Look.StepEnd, pl.transform.position + Vector3.up * 0.3f, end - begin);
                    foreach (var c in GemRuntime.EnemiesNear(pl.transform.position, wide, pl))
                        RavenGems.Blow(n, pl, c, dmg, pl.transform.position);
                }, true);
            Steps++; LastWhy = ""; return true;
        }

        /// <summary>Frost Glide: the slide turns the way the player steers,
        /// and the ground it crosses chills the foes afterwards with half
        /// the share.</summary>
        public static bool FrostGlide(Node n, Player p, ItemDrop.ItemData w, bool triggered = false) {
            // The ground check comes before paying, so an airborne press costs nothing.
            if (!p.IsOnGround()) { LastWhy = "airborne"; return false; }
            if (!Pay(n, p, triggered)) return false;
            var def = n.Def;
            float length = RavenGems.Range(n, def.P("length"));
            float secs = def.P("time");
            // strip is how long the frozen path lasts after the slide ends.
            float strip = GemCast.Duration(n, def.P("duration"), GemCast.Scope(n));
            var dmg = Typed(w, HitData.DamageType.Frost, V(n, "share") * 0.5f);
            RavenLooks.Play(RavenLooks.Look.GlideStart, p.transform.position + Vector3.up * 0.1f, p.transform.forward);
            // The slide runs as a coroutine, so the cast returns before the slide is over.
            RavenLooks.Runner.Go(Glide(n, p, length, secs, strip, dmg));
            Glides++; LastWhy = ""; return true;
        }

        private static System.Collections.IEnumerator Glide(Node n, Player p, float len, float secs, float strip,
            HitData.DamageTypes dmg) {
            // The direction is flattened to the ground plane so steering only turns it around the
            // vertical.
            var dir = p.transform.forward; dir.y = 0f; dir.Normalize();
            // A breadcrumb of the path, starting where the slide began; the cold phase tests foes
            // against these points.
            var points = new List<Vector3> { p.transform.position };
            float t0 = Time.time;
            float left = len;
            float lastMark = 0f;
            while (Time.time - t0 < secs && p != null && !p.IsDead()) {
                // steer the slide by the sideways part of the movement input
                float steer = Vector3.Dot(p.m_moveDir, Vector3.Cross(Vector3.up, dir));
                // Cross(up, dir) is the slide's right-hand side, so the steer value is the
                // sideways part of the input, from -1 to 1. The slide turns up to 50 degrees a
                // second: at 60 fps with full right input, about 0.83 degrees a frame.
                dir = Quaternion.AngleAxis(Mathf.Clamp(steer, -1f, 1f) * 50f * Time.deltaTime, Vector3.up) * dir;
                // The remaining time is floored at 0.05 s, so the ratio below stays bounded near
                // the end.
                float left0 = Mathf.Max(0.05f, secs - (Time.time - t0));
                // Each frame dashes the share of the remaining length due in the next 0.1 s.
                // Example: 8 m left with 1 s to go gives 0.8 m over 0.1 s. In the last 0.1 s the
                // whole remainder is used.
                Motion.Dash(p, dir, left * Mathf.Min(1f, 0.1f / left0), Mathf.Min(0.1f, left0));
                var now = p.transform.position;
                // The remaining length is measured in a straight line from the start, so a curved
                // slide travels further along its path than len.
                left = Mathf.Max(0f, len - Vector3.Distance(points[0], now) - 0.01f);
                var d = now - points[points.Count - 1];
                // A new breadcrumb and path effect are added every 1.2 m; the effect lasts as long
                // as the cold.
                if (d.magnitude > 1.2f) {
                    points.Add(now);
                    RavenLooks.Play(RavenLooks.Look.GlideStrip, now + Vector3.up * 0.05f, dir, seconds: strip);
                }
                if (Time.time - lastMark > 0.25f) lastMark = Time.time;
                yield return null;
            }
            // the ground left behind keeps the cold, each foe struck at most every 0.5s
            float end = Time.time + strip;
            float width = n.Def.P("width");
            var next = new Dictionary<Character, float>();
            while (Time.time < end && p != null) {
                // A coarse search around the middle breadcrumb comes first: with len 10 and width
                // 1.5 its radius is 7.5 m. The exact test is the flat distance to any breadcrumb
                // within width plus the foe's radius.
                foreach (var c in GemRuntime.EnemiesNear(points[points.Count / 2], len * 0.6f + width, p)) {
                    // Each foe has its own 0.5 s cooldown while the area is checked every 0.25 s,
                    // so a standing foe is struck at most twice a second.
                    if (next.TryGetValue(c, out var ok) && Time.time < ok) continue;
                    var at = c.transform.position;
                    bool hit = points.Any(q => new Vector3(q.x - at.x, 0f, q.z - at.z).magnitude <= width + c.GetRadius());
                    if (!hit) continue;
                    next[c] = Time.time + 0.5f;
                    RavenLooks.Play(RavenLooks.Look.GlideChill, at + Vector3.up * 0.1f, Vector3.up);
                    RavenGems.Blow(n, p, c, dmg, at + Vector3.up, 0f, true);
                    Chilled++;
                }
                yield return new WaitForSeconds(0.25f);
            }
        }

        /// <summary>
        /// The status key for Updraft, shared with the SlowFall patch, which reads it and hides it.
        /// </summary>
        private static string UpKey => "Spell.tech-updraft";

        /// <summary>Updraft: a lift into the air, then the falling is clamped
        /// for the whole hang (SlowFall), and the landing shows.</summary>
        public static bool Updraft(Node n, Player p, bool triggered = false) {
            var def = n.Def;
            if (!Pay(n, p, triggered)) return false;
            float height = RavenGems.Range(n, def.P("height"));
            float ifall = 5f;
            // climb is used only for the status length, where sqrt(2h/g) is the free-fall time
            // from the top. At normal gravity and a 10 m height that adds about 1.43 s.
            float climb = Mathf.Max(ifall, Physics.gravity.magnitude);
            float span = GemCast.Duration(n, def.P("duration"), GemCast.Scope(n));
            var top0 = p.transform.position;
            // The lift time scales with height and is clamped: 3 m gives 0.25 s, 7 m gives 0.5 s,
            // and 8.4 m or more gives 0.6 s.
            float up = Mathf.Clamp(height / 14f, .25f, .6f);
            // Ease-out rise, height·(1-(1-t)²): fast at first and slowing to the top; halfway
            // through the time it is already at 75% of the height.
            Carry.Begin(p, at => top0 + Vector3.up * (height * (1f - (1f - at) * (1f - at))), up,
                pl => {
                    // At the top, leftover velocity is zeroed. upSince is set 0.4 s back so that
                    // SlowFall's lift guard is already past and clamping starts at once.
                    pl.m_body.linearVelocity = Vector3.zero;
                    upSince = Time.time - 0.4f;
                    upAir = false;
                }, false);
            RavenLooks.Play(RavenLooks.Look.UpdraftLaunch, p.transform.position + Vector3.up * 0.1f, Vector3.up);
            RavenGems.Status(UpKey, def, span + Mathf.Sqrt(2f * height / climb),
                L.Id("status." + UpKey + ".tip", "You fall slowly: shoot as you fall."));
            // Stamped at the cast, so SlowFall is active from the start of the lift; its 0.4 s
            // guard keeps the lift from being clamped.
            upSince = Time.time;
            upAir = false;
            // Only the gem's own crit chance mods become a buff, lasting one second past the hang.
            var crit = def.Own.Where(m => m.Key == Stat.CritChance).ToArray();
            if (crit.Length > 0) PassiveTree.Gems.GemAuras.BuffFor(p, n, 0.5f, span + 1f, crit);
            RavenGems.StartRest(n, RavenGems.Rest(n));
            Updrafts++; LastWhy = ""; return true;
        }

        private static string RushKey => "Spell.tech-ember-rush";

        /// <summary>Ember Rush: the player runs faster and running costs less,
        /// and the ground run over burns the foes on it.</summary>
        public static bool EmberRush(Node n, Player p, ItemDrop.ItemData w, bool triggered = false) {
            // A pressed Ember Rush needs a weapon in hand; a triggered one may run without one.
            if (!triggered && w == null) return false;
            var def = n.Def;
            if (!Pay(n, p, triggered)) return false;
            var torch = Torch(p);
            float secs = GemCast.Duration(n, def.P("duration"), GemCast.Scope(n));
            // Move speed is increased by the gem's speed value, and cost is changed by -1 only for
            // the Run subject.
            var mods = new[] { new Mod(Stat.MoveSpeedPct, V(n, "speed")) { Form = Form.Inc },
                new Mod(Stat.CostPct, -1f) { Form = Form.Inc, Overs = new[] { Subject.Run } } };
            PassiveTree.Gems.GemAuras.BuffFor(p, n, 0.5f, secs, mods);
            RavenGems.Status(RushKey, def, secs,
                L.Id("status." + RushKey + ".tip", "You run faster and running costs far less stamina, leaving flames behind."));
            // The start effect follows a torch held in the left hand; otherwise it plays in front
            // of the chest.
            RavenLooks.Play(RavenLooks.Look.RushStart,
                torch != null && torch == p.m_leftItem && p.m_visEquipment?.m_leftHand != null
                    ? p.m_visEquipment.m_leftHand.position
                    : p.GetCenterPoint() + p.transform.forward * 0.4f, Vector3.up, actor: p, seconds: secs);
            // The weapon's full fire damage is taken first. A pressed cast with a torch that has
            // no fire falls back to the weapon's base as fire. Only then is the half share
            // applied.
            var dmg = Typed(w, HitData.DamageType.Fire, 1f);
            if (dmg.GetTotalDamage() <= 0f && !triggered && w != null && WeaponAffixes.IsTorch(w))
                dmg.m_fire = GemRuntime.WeaponBase(p, w);
            dmg.Modify(V(n, "share") * 0.5f);
            GemCast.Periodic(ref dmg, n, HitData.HitType.StatusEffect);
            RavenLooks.Runner.Go(Trail(n, p, secs, dmg));
            // The rest is extended by the duration, so the cooldown effectively runs from the end
            // of the rush: a rest of 8 with 6 s of rushing gives 14 s.
            RavenGems.StartRest(n, RavenGems.Rest(n) + secs);
            Rushes++; LastWhy = ""; return true;
        }

        private static System.Collections.IEnumerator Trail(Node n, Player p, float secs, HitData.DamageTypes fire) {
            var def = n.Def;
            // burn is each flame's lifetime, and every is the distance the player must cover on
            // the ground between flames.
            float burn = def.P("burn");
            float every = def.P("every");
            var flames = new List<(Vector3 at, float till)>();
            var last = p.transform.position;
            float end = Time.time + secs;
            var next = new Dictionary<Character, float>();
            var patch = GemHits.NewPatch(def.Id, 0.5f);
            // The loop keeps dealing damage after the rush ends until the last flame expires, but
            // stops at once if the player dies.
            while (p != null && !p.IsDead() && (Time.time < end || flames.Count > 0)) {
                if (Time.time < end) {
                    var at = p.transform.position;
                    // A flame is laid only on the ground and only once the player has moved every
                    // metres. Example: with every at 1.5 and 9 m/s, about 0.9 m passes per 0.1 s
                    // tick, so a flame every second tick.
                    if ((at - last).magnitude >= every && p.IsOnGround()) {
                        last = at;
                        flames.Add((at, Time.time + burn));
                        RavenLooks.Play(RavenLooks.Look.RushFlame, at + Vector3.up * 0.05f, Vector3.up, seconds: burn);
                    }
                }
                // Expired flames are dropped before the strikes, so they deal no damage on their
                // last tick.
                flames.RemoveAll(f => Time.time > f.till);
                if (fire.GetTotalDamage() > 0f)
                    foreach (var f in flames)
                        foreach (var c in GemRuntime.EnemiesNear(f.at, 1.4f, p)) {
                            // The 0.5 s cooldown is per foe across all flames, so overlapping
                            // flames do not stack damage.
                            if (next.TryGetValue(c, out var ok) && Time.time < ok) continue;
                            next[c] = Time.time + 0.5f;
                            // Burned counts only the hits that DealPatch reports as dealt.
                            if (GemHits.DealPatch(patch, c, p, fire, HitData.HitType.StatusEffect, true)) Burned++;
                        }
                yield return new WaitForSeconds(0.1f);
            }
        }

        /// <summary>
        /// A live, tamed, non-player character with the minion tag or a _Friendly name.
        /// </summary>
        private static bool Mine(Character c, Player p) => c != null && !c.IsDead() && !c.IsPlayer() && c.IsTamed() &&
            (CreatureTags.Minion(c) || c.name.Contains("_Friendly"));

        /// <summary>
        /// Only minions within range of the player are candidates; the winner is the one nearest
        /// the aim point, or null when there is none.
        /// </summary>
        private static Character SwapWith(Node n, Player p) {
            float range = RavenGems.Range(n, n.Def.P("range"));
            var at = RavenGems.AimPoint(p, range, out _);
            Character pick = null;
            float bd = float.MaxValue;
            foreach (var c in Character.GetAllCharacters()) {
                if (!Mine(c, p) || Vector3.Distance(c.transform.position, p.transform.position) > range) continue;
                float d = (c.transform.position - at).sqrMagnitude;
                if (d < bd) { bd = d; pick = c; }
            }
            return pick;
        }

        /// <summary>Bone Swap: the minion nearest the aim comes where the
        /// player stood and the player takes its place; the foes near either
        /// spot are set on the minion. Needs a minion in reach.</summary>
        public static bool BoneSwap(Node n, Player p, bool triggered = false) {
            var def = n.Def;
            var m = SwapWith(n, p);
            // The minion check comes before paying, so no eitr is lost when there is none.
            if (m == null) { Refuse(p, L.Id("ravens.swap.none", "No minion in reach")); return false; }
            if (!Pay(n, p, triggered)) return false;
            var from = p.transform.position;
            var to = m.transform.position;
            RavenLooks.Play(RavenLooks.Look.SwapFlash, from + Vector3.up, Vector3.up);
            RavenLooks.Play(RavenLooks.Look.SwapFlash, to + Vector3.up, Vector3.up);
            RavenLooks.Play(RavenLooks.Look.Hide, from, Vector3.up, actor: p, seconds: 0.12f);
            GemBolts.Show(from + Vector3.up, to + Vector3.up);
            // The minion is moved only with a valid net view; ownership is claimed first when
            // another peer holds it.
            if (m.m_nview != null && m.m_nview.IsValid()) {
                if (!m.m_nview.IsOwner()) m.m_nview.ClaimOwnership();
                m.transform.position = from;
                var rb = m.GetComponent<Rigidbody>();
                // The rigidbody is moved too and its velocity zeroed, so physics does not pull the
                // minion back or fling it.
                if (rb != null) { rb.position = from; rb.linearVelocity = Vector3.zero; }
            }
            var a = from; var b = to;
            // The path holds the start until the very end of the 0.1 s and then snaps to the
            // minion's old spot: a swap, not a glide.
            Carry.Begin(p, at => at < 1f ? a : b, 0.1f, null, true);
            float wide = GemCast.Radius(n, def.P("radius"));
            float wait = GemCast.Duration(n, def.P("taunt"), GemCast.Scope(n));
            int turned = 0;
            // the foes this client owns near either spot turn on the minion
            foreach (var spot in new[] { a, b })
            foreach (var h in GemRuntime.EnemiesNear(spot, wide, p)) {
                // Only MonsterAI foes whose net view this client owns are turned; a foe near both
                // spots is counted twice.
                if (!(h.m_baseAI is MonsterAI ai) || h.m_nview == null || !h.m_nview.IsOwner()) continue;
                ai.SetTarget(m);
                ai.SetAlerted(true);
                turned++;
            }
            LastTurned = turned;
            LastTaunt = wait;
            Swaps++; LastWhy = ""; return true;
        }

        /// <summary>
        /// Spawns a tamed friendly skeleton 4 m to the right and 3 m ahead; returns null when the
        /// prefab is missing.
        /// </summary>
        internal static Character TestMinion(Player p) {
            var prefab = ZNetScene.instance?.GetPrefab("Skeleton_Friendly");
            if (prefab == null) return null;
            var pos = p.transform.position + p.transform.right * 4f + p.transform.forward * 3f;
            var m = UnityEngine.Object.Instantiate(prefab, pos, p.transform.rotation).GetComponent<Character>();
            if (m != null) m.SetTamed(true);
            return m;
        }

        public static bool IsSpell(string id) => id != null && spells.Contains(id);

        /// <summary>Whether a triggered movement spell could go off now.</summary>
        public static bool CanRun(Node e, GemEvent ev, Player me) {
            // Triggered casts run only for the local player and follow the same dead, Carry and
            // rest rules as Press.
            if (me == null || me != Player.m_localPlayer || me.IsDead() || Carry.Active || RavenGems.Resting(e.Def.Id))
                return false;
            switch (e.Def.Id) {
                case "tech-raven-flight":
                    // Each case mirrors the refusal the cast itself would make, so a trigger does
                    // not set off a cast that would fail.
                    return RavenFlight.WhyNot(e, me, RavenFlight.Aim(e, me), true) == null;
                case "tech-lightning-step":
                    return StepTo(e, me, out _) == null;
                case "tech-frost-glide":
                    return me.IsOnGround();
                case "tech-bone-swap":
                    return SwapWith(e, me) != null;
                // Ember Rush and Updraft have no precondition here beyond the shared checks.
                default:
                    return true;
            }
        }

        /// <summary>A movement spell triggered by another gem: no cost paid.</summary>
        public static void Run(Node e, GemEvent ev, Player me) {
            // The weapon carried by the triggering event is preferred over the one in hand.
            var w = ev?.Weapon ?? me.GetCurrentWeapon();
            bool done;
            switch (e.Def.Id) {
                case "tech-raven-flight":
                    done = RavenFlight.Go(e, me, RavenFlight.Aim(e, me), true, w);
                    break;
                case "tech-lightning-step":
                    done = LightningStep(e, me, w, true);
                    break;
                case "tech-frost-glide":
                    done = FrostGlide(e, me, w, true);
                    break;
                case "tech-bone-swap":
                    done = BoneSwap(e, me, true);
                    break;
                case "tech-ember-rush":
                    done = EmberRush(e, me, w, true);
                    break;
                case "tech-updraft":
                    done = Updraft(e, me, true);
                    break;
                default:
                    done = false;
                    break;
            }
            // Only casts that returned true are counted.
            if (done) TriggeredRuns++;
        }

        /// <summary>Earthshaker Dive: the player sinks, travels under the
        /// ground toward the aim and rises there with a blast that strikes
        /// the foes around the landing.</summary>
        public static bool EarthDive(Node n, Player p) {
            // True is returned on every path, including refusals, while another movement is in
            // progress.
            if (Carry.Active) return true;
            var w = p.GetCurrentWeapon();
            var def = n.Def;
            // Stamina is the secondary attack's stamina when it is above zero, else the primary's,
            // else 20 with no weapon.
            float ari = w?.m_shared?.m_secondaryAttack != null && w.m_shared.m_secondaryAttack.m_attackStamina > 0f
                ? w.m_shared.m_secondaryAttack.m_attackStamina
                : w?.m_shared?.m_attack?.m_attackStamina ?? 20f;
            if (!PayStamina(n, p, ari)) return true;
            float reach = RavenGems.Range(n, def.P("range"));
            var from = p.transform.position;
            var at = RavenGems.AimPoint(p, reach, out _);
            // The aim is clamped to reach on the flat, and the height is settled by the floor
            // search after.
            var d = at - from; d.y = 0f;
            if (d.magnitude > reach) at = from + d.normalized * reach;
            at = Floor.Under(at + Vector3.up * 3f, 4f, 12f);
            // Example: 12 m at speed 8 gives 1.5 s underground and a 2.0 s span. The speed is
            // floored at 4.
            float secs = Vector3.Distance(from, at) / Mathf.Max(4f, def.P("speed"));
            float span = 0.3f + secs + 0.2f;
            RavenLooks.Play(RavenLooks.Look.DiveDown, from, d, 1f, seconds: span, to: at);
            RavenLooks.Play(RavenLooks.Look.Hide, from, Vector3.up, actor: p, seconds: span);
            var a = from;
            var b = at;
            // With a 2.0 s span, the first 0.15 of the time sinks 2 m, travel runs to 0.9, and the
            // rest rises at the landing.
            float sink = .3f / span;
            float rise = 1f - .2f / span;
            // sink two metres, travel under the ground, rise at the landing
            System.Func<float, Vector3> step = u =>
                u < sink ? a + Vector3.down * 2f * (u / sink) :
                u < rise ? Vector3.Lerp(a, b, (u - sink) / (rise - sink)) + Vector3.down * 2f : b + Vector3.down * 2f * (1f - (u - rise) / (1f - rise));
            // The counter and LastWhy are skipped when Carry refuses to start; Emerge runs when
            // the carry ends.
            if (!Carry.Begin(p, step, span, pl => Emerge(n, pl, w, b, a), true)) return true;
            Dives++; LastWhy = ""; return true;
        }

        /// <summary>The landing of the dive.</summary>
        private static void Emerge(Node n, Player p, ItemDrop.ItemData w, Vector3 at, Vector3 from) {
            var def = n.Def;
            float wide = GemCast.Radius(n, def.P("radius"));
            RavenLooks.Play(RavenLooks.Look.DiveUp, at + Vector3.up * 0.05f, at - from, wide / 3f);
            RavenLooks.Play(RavenLooks.Look.Hide, at, Vector3.up, actor: p);
            WaveFx.Area(WaveFx.Cue.SlamImpact, at + Vector3.up * 0.05f, Vector3.up, wide);
            // Without a weapon, the blast uses 20 blunt before the share is applied.
            var dmg = w != null ? w.GetDamage() : new HitData.DamageTypes { m_blunt = 20f };
            dmg.Modify(V(n, "share"));
            int hit = 0;
            // Every foe in the radius is struck with the gem's push.
            foreach (var c in GemRuntime.EnemiesNear(at, wide, p)) { RavenGems.Blow(n, p, c, dmg, at, def.P("push")); hit++; }
            LastEmergeHit = hit;
        }

        public static int LastEmergeHit;

        private static int grabMask;

        /// <summary>
        /// The mask is built once on first use; zero marks it as not yet built.
        /// </summary>
        private static int GrabMask {
            get {
                if (grabMask == 0)
                    grabMask = RecallThrow.Solids |
                        LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv");
                return grabMask;
            }
        }

        /// <summary>Grapnel Bolt: the hook flies where the aim points and
        /// catches the first foe or solid in the way.</summary>
        public static bool GrapnelBolt(Node n, Player p) {
            // True is returned on every path, so the caller treats a refusal as handled.
            if (Carry.Active) return true;
            var def = n.Def;
            if (RavenGems.Resting(def.Id)) {
                Refuse(p, string.Format(L.Id("ravens.rests", "{0} rests"), GemCatalog.Name(def)));
                return true;
            }
            if (!PayStamina(n, p, def.P("stamina"))) return true;
            var w = p.GetCurrentWeapon();
            float reach = RavenGems.Range(n, def.P("range"));
            var cam = GameCamera.instance;
            // For the local player the ray starts at the camera. The camera-to-eye distance is
            // added to the reach, so a 3 m offset and a 20 m reach cast 23 m.
            bool own = cam != null && p == Player.m_localPlayer;
            var o = own ? cam.transform.position : p.GetEyePoint();
            var d = own ? cam.transform.forward : p.GetLookDir();
            float off = own ? Vector3.Distance(o, p.GetEyePoint()) : 0f;
            // The hand position is only the hook's visual start and the base for the flight time;
            // the aim ray decides what is hit.
            var from = p.m_visEquipment?.m_rightHand != null
                ? p.m_visEquipment.m_rightHand.position
                : p.GetCenterPoint() + p.transform.forward * 0.5f;
            // the first hit along the aim: a foe or a solid; the player and
            // characters that are not foes are passed through
            Character foe = null;
            // Hits are sorted by distance and the first that is not the player or a non-foe
            // character wins. foe keeps that hit's character, which is null for a solid.
            var block = Physics.RaycastAll(o, d, reach + off, GrabMask, QueryTriggerInteraction.Ignore)
                .OrderBy(h => h.distance)
                .FirstOrDefault(h => {
                    var c = h.collider.GetComponentInParent<Character>();
                    if (c == p || (c != null && !GemRuntime.Enemy(c, p))) return false;
                    foe = c;
                    return true;
                });
            // With nothing to hook, the scaled stamina is given back.
            if (block.collider == null) {
                Refuse(p, L.Id("ravens.grapnel.none", "Nothing to hook within reach"));
                p.AddStamina(GemCost.Of(n, def.P("stamina")));
                return true;
            }
            var end = block.point;
            // Flight time is the distance from the hand over a speed floored at 5.
            float fly = Vector3.Distance(from, end) / Mathf.Max(5f, def.P("speed"));
            RavenLooks.Play(RavenLooks.Look.GrappleFire, from, end - from, 1f, actor: p, seconds: fly, to: end);
            // The rest starts when the hook is fired, not when it arrives.
            Grapples++; LastWhy = ""; RavenGems.StartRest(n, RavenGems.Rest(n)); RavenLooks.Runner.Go(Hooked(n, p, w, foe, end, block.normal, fly)); return true;
        }

        /// <summary>The hook's arrival: a foe takes the weapon's and the
        /// ammo's damage; a solid pulls the player to the spot, and with a
        /// reload bonus a crossbow is loaded on arrival.</summary>
        private static System.Collections.IEnumerator Hooked(Node n, Player p, ItemDrop.ItemData w, Character foe,
            Vector3 end, Vector3 normal, float secs) {
            // The arrival waits for the hook's flight time.
            yield return new WaitForSeconds(secs);
            if (p == null || p.IsDead()) yield break;
            var def = n.Def;
            if (foe != null) {
                // A foe that died while the hook flew takes no hit and causes no pull.
                if (foe.IsDead()) yield break;
                // the weapon's damage with the ammo's added
                var d = w != null ? w.GetDamage() : default;
                var ammo = p.GetAmmoItem();
                // Damage from the loaded ammo is added to the weapon's before the share is
                // applied.
                if (ammo != null) d.Add(ammo.GetDamage());
                d.Modify(V(n, "share"));
                RavenLooks.Play(RavenLooks.Look.GrappleHarpoon, foe.GetCenterPoint(), Vector3.up);
                RavenGems.Blow(n, p, foe, d, p.GetCenterPoint(), 0f, false);
                Harpoons++;
                yield break;
            }
            // stand a little off the struck face
            var to = end + normal * 0.6f;
            // The target is 0.6 m off the struck face along its normal, then passed through
            // Carry.Clear.
            to = Carry.Clear(p.transform.position, to, 0.3f);
            float gap = Vector3.Distance(p.transform.position, to);
            // A pull shorter than 1 m is skipped.
            if (gap < 1f) yield break;
            RavenLooks.Play(RavenLooks.Look.GrapplePull, p.transform.position, end - p.transform.position);
            var a = p.transform.position; var b = to;
            // Smoothstep eases the pull in and out, and the sine adds a 0.6 m arc at the middle.
            Carry.Begin(p, at => Vector3.Lerp(a, b, Mathf.SmoothStep(0f, 1f, at))
                    + Vector3.up * (0.6f * Mathf.Sin(at * Mathf.PI)),
                gap / Mathf.Max(5f, def.P("pull")),
                pl => {
                    // On arrival, a weapon that needs reloading is loaded when the player has a
                    // positive flat Reload stat for Movement.
                    if (w != null && (PassiveTree.Progress.Current?.Stats is StatSet s) &&
                        s.Flat(Stat.Reload, Subjects.Of(Subject.Movement)) > 0f && w.m_shared.m_attack.m_requiresReload) {
                        pl.SetWeaponLoaded(w);
                        Reloaded++;
                    }
                }, false);
            Pulls++;
        }
        public static int Reloaded;

        [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
        private static class SlowFall {
            /// <summary>
            /// Runs after every character's fixed update; only the local player goes on.
            /// </summary>
            private static void Postfix(Character __instance) {
                if (__instance != Player.m_localPlayer) return;
                // Inactive more than 8 s after the last Updraft, or while Carry moves the player.
                if (Time.time - MovementSkills.upSince > 8f || Carry.Active) return;
                var p = (Player)(object)__instance;
                // Needs the Updraft status to be on, except in the first 0.3 s after the cast.
                if (!RavenGems.On(MovementSkills.UpKey) && Time.time - MovementSkills.upSince >= 0.3f) return;
                if (!p.IsOnGround()) {
                    MovementSkills.upAir = true;
                    var ui = GemCatalog.Find("tech-updraft");
                    // Falls back to 2.2 m/s when the gem definition is not found.
                    float fall = ui?.P("fall") ?? 2.2f;
                    var v = p.m_body.linearVelocity;
                    // not during the lift itself, which would read as a fall
                    if (Time.time - MovementSkills.upSince > 0.4f && v.y < -fall) {
                        p.m_body.linearVelocity = new Vector3(v.x, -fall, v.z);
                        MovementSkills.FallClamped++;
                    }
                    // no fall damage builds up
                    p.m_maxAirAltitude = p.transform.position.y;
                } else if (MovementSkills.upAir && Time.time - MovementSkills.upSince > 0.4f) {
                    // The first grounded frame after being airborne ends the hang: upSince -99
                    // switches the patch off and the status is hidden.
                    MovementSkills.upAir = false;
                    MovementSkills.upSince = -99f;
                    RavenLooks.Play(RavenLooks.Look.UpdraftLand, p.transform.position, Vector3.up);
                    TimedStatus.Hide(MovementSkills.UpKey);
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class Exit {
            private static void Prefix() {
                // Clears the per-session press state so a new session starts without stale
                // timestamps or test release.
                MovementSkills.held.Clear();
                MovementSkills.fired.Clear();
                MovementSkills.upSince = -99f;
                MovementSkills.TestRelease = false;
            }
        }
    }
}
