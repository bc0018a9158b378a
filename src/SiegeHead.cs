/*
 * Keeps a crossbow turret on the local player's head that fires at the nearest enemy it can see.
 * Each frame, Run decides whether the head ballista is on, keeps a measured snapshot of a hotbar
 * crossbow and picks a target four times a second. It then fires bolts on a magazine-and-reload
 * timer. Owner state lives in static fields. Other clients only need the crossbow prefab name and
 * the target id, so those go into the player's ZDO, and each shot is broadcast by RPC. A View on
 * every player reads those keys in LateUpdate to place, aim and kick its copy of the crossbow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gems;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>The behaviour of 'Ballista on the Head'.
    /// While the gem is active, a ballista rides on the player's head and fires at the enemies around him
    /// with a crossbow from the hotbar and the active bolts.</summary>
    public static partial class SiegeHead
    {
        /// <summary>
        /// Run writes these ZDO keys and View reads them; View.Start registers the RPC name and Run
        /// invokes it. Both sides must keep using the same strings.
        /// </summary>
        private const string KeyXbow = "pt_hb_xb", KeyTarget = "pt_hb_t", Rpc = "PT_HeadBalShot";
        private static Ballista.Snapshot snap;  // the crossbow half: the ballista is driven by it
        private static ItemDrop.ItemData snapXbow;
        /// <summary>
        /// The time of the last snapshot, used for the 3 s re-measure.
        /// </summary>
        private static float snapAt;
        private static Character target;
        /// <summary>
        /// The Time.timeAsDouble value before which no shot is fired.
        /// </summary>
        private static double next;
        /// <summary>
        /// The shots left in the current magazine before the longer reload delay.
        /// </summary>
        private static int left;
        private static float lookAt;
        private static float statusAt;        // the badge is a UI call - once a frame is too much of it
        private static bool statusOn;         // we own a "HeadBallista" badge right now
        public const string StatusKey = "HeadBallista";
        public static int Shots;
        /// <summary>
        /// The reason the last frame did not fire. It is null after a successful shot and empty
        /// after Reset.
        /// </summary>
        public static string LastRefusal = "";

        /// <summary>The gem granted by this behaviour: 'Ballista on the Head'.</summary>
        internal static IEnumerable<GemDef> GrantedGems()
        {
            yield return GemCatalog.Grant("granted-ballista-on-the-head", "Ballista on the Head", Role.Gift, Stat.RidesOnHead, ActionSlot.None, null,
                Tag.Damage | Tag.Hit | Tag.Projectile | Tag.Minion | Tag.Physical | Tag.Construct,
                new[] { Subject.Ballista },
                "v2:asc-ballista-master-own2",
                "Your ballista limit is always 1 and that one ballista rides on your head: it shoots the enemies around you" +
                    " with a crossbow from your hotbar and your active bolts. No ballista can be set up on the ground." +
                    " Ballista rows and the supports beside this gem - projectiles, chains, pierce, constructs, minions - change it.");
        }

        private static float T(string k) => Tunables.Of(k);

        public static Ballista.Snapshot Snapshot => snap;
        public static Character Target => target;
        public static ItemDrop.ItemData Crossbow => snapXbow;
        /// <summary>
        /// Reset does not touch lookAt, statusAt, statusOn or the ZDO keys; Run sets those again on
        /// its next frame.
        /// </summary>
        public static void Reset()
        {
            snap = null; snapXbow = null; target = null; next = 0; left = 0; Shots = 0; LastRefusal = "";
        }

        /// <summary>
        /// View also uses this point to place the copy and the shot effect, so owner and observers
        /// agree. The 0.1 minimum keeps it above the head even if the tunable is zero or negative.
        /// </summary>
        public static Vector3 Muzzle(Player p)
        {
            // The head's top - the mesh does not know where it is, so point up from the head.
            return p.GetHeadPoint() + Vector3.up * Mathf.Max(0.1f, T("siege.head-up"));
        }

        private static void Run(Player p)
        {
            var nv = p.m_nview;
            var zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (zdo == null || !nv.IsOwner()) return;         // everyone sees the ballista; only the owner fires it
            var stats = Progress.Current?.Stats;
            if (!Ballista.On || !Ballista.OnHead(stats) || p.IsDead())
            {
                // The ZDO keys are cleared only when set, so an idle player makes no ZDO write
                // each frame. An empty id makes every View destroy its copy.
                if (zdo.GetString(KeyXbow, "") != "") { zdo.Set(KeyXbow, ""); zdo.Set(KeyTarget, ZDOID.None); }
                snap = null; snapXbow = null; target = null;
                if (statusOn) { statusOn = false; TimedStatus.Hide(StatusKey); }
                return;
            }
            // The badge, refreshed for as long as the ballista is on the head.
            if (Time.time >= statusAt)
            {
                // Each badge call lasts 1.5 s and is renewed every 0.5 s, so it never lapses while
                // the ballista is on.
                statusAt = Time.time + 0.5f;
                statusOn = true;
                var def = PassiveTree.Gems.GemGrants.Of(Stat.RidesOnHead);
                TimedStatus.Show(StatusKey, def != null ? GemCatalog.Name(def) : "Ballista on the Head",
                    L.Id("status.HeadBallista.tip", "Your ballista rides on your head and shoots the enemies around you."),
                    def != null ? GemArt.StatusKey(def) : "v2:asc-ballista-master-own2", 1.5f);
            }
            // The source crossbow is picked again once it has left the hotbar row or the inventory.
            bool moved = snapXbow == null || snapXbow.m_gridPos.y != 0 || !p.GetInventory().ContainsItem(snapXbow);
            // A grid row other than 0 means the crossbow left the hotbar row.
            if (moved || Time.time - snapAt > 3f)
            {
                if (moved) snapXbow = Ballista.SourceCrossbow(p);
                snapAt = Time.time;
                var was = snap;
                // The snapshot is measured again every 3 s, or at once when the source crossbow changed.
                snap = snapXbow != null ? Ballista.Take(p, snapXbow, Ballista.ActiveBolt(p, snapXbow.m_shared.m_ammoType)) : null;
                // The magazine refills only when a snapshot first appears or the crossbow changed.
                // A periodic re-measure keeps the current count, so a half-empty magazine is not
                // topped up every 3 s.
                if (snap != null && (was == null || moved)) left = snap.Magazine;
                var sid = snap?.Crossbow ?? "";
                // Written only on change, since every ZDO write is sent to other clients.
                if (zdo.GetString(KeyXbow, "") != sid) zdo.Set(KeyXbow, sid);
            }
            if (snap == null) { LastRefusal = "no crossbow on the hotbar";  return; }
            // The target is picked again four times a second.
            if (Time.time >= lookAt)
            {
                lookAt = Time.time + 0.25f;
                target = Find(p, Muzzle(p), snap.Range);
                var tid = target != null ? target.GetZDOID() : ZDOID.None;
                if (zdo.GetZDOID(KeyTarget) != tid) zdo.Set(KeyTarget, tid);
            }
            if (target == null || target.IsDead()) { LastRefusal = "no enemy in range"; return; }
            // The shot timer is checked after target selection, so the target and its ZDO id keep
            // updating between shots.
            if (Time.timeAsDouble < next) return;
            // The bolt is looked up again at fire time because the stack seen at snapshot time may
            // be gone.
            var bolt = Ballista.ActiveBolt(p, snapXbow?.m_shared?.m_ammoType);
            if (bolt == null) { LastRefusal = "no active bolts"; return; }
            var xbow = snapXbow;
            // The bolt's own projectile is preferred, and the crossbow's is the fallback.
            var prefab = bolt.m_shared.m_attack?.m_attackProjectile ?? xbow?.m_shared?.m_attack?.m_attackProjectile;
            if (prefab == null) { LastRefusal = "no projectile on the bolt or the crossbow"; return; }
            float speed = BallistaPiece.SpeedOf(bolt, xbow);
            var eye = Muzzle(p);
            // The prefab's gravity lets AimAt lead for drop; with no Projectile the aim uses zero
            // gravity.
            var dir = BallistaPiece.AimAt(eye, target, speed, prefab.GetComponent<Projectile>()?.m_gravity ?? 0f);
            // The save rate spares the BOLT; a real shot that the inventory then refuses is a refusal.
            if (!(snap.Save > 0 && UnityEngine.Random.value < snap.Save) && !Ballista.PayBolt(p, bolt)) { LastRefusal = "the inventory refused the payment"; return; }
            BallistaPiece.Launch(snap, bolt, xbow, prefab, eye, dir, speed, 20f, p.GetZDOID(), target, null);
            // With Magazine 3, Interval 0.5 and Reload 2, shots come at 0, 0.5 and 1.0. After the
            // third, left hits 0 and refills to 3, and the next shot comes at 3.0.
            left--;
            bool reload = left <= 0;
            if (reload) left = snap.Magazine;
            next = Time.timeAsDouble + (reload ? snap.Reload : snap.Interval);
            Shots++;
            Link.Count("asc.siege.head.shot", 1);
            LastRefusal = null;
            // The RPC also reaches the owner, so the local View plays the effect and kick too.
            nv.InvokeRPC(ZNetView.Everybody, Rpc);            // everyone sees the shot effect and the kick
        }

        /// <summary>
        /// These layers block line of sight; triggers are ignored in the linecast.
        /// </summary>
        private static readonly int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        private static Character Find(Player p, Vector3 eye, float range)
        {
            Character best = null;
            // The best distance starts at range squared, which drops anything farther. Each
            // accepted target lowers it, so the result is the nearest visible enemy.
            float bd = range * range;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c == p || c.IsDead() || BallistaPiece.Friendly(c) || !BaseAI.IsEnemy(p, c)) continue;
                var at = c.GetCenterPoint();
                float d = (at - eye).sqrMagnitude;
                // The cheap distance test runs before the linecast.
                if (d > bd || Physics.Linecast(eye, at, mask, QueryTriggerInteraction.Ignore)) continue;  // a wall does not let it fire
                best = c; bd = d;
            }
            return best;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class Tick
        {
            [HarmonyPrepare] private static bool Prepare() => true;
            private static void Postfix(Player __instance)
            {
                // Only the local player runs the turret. Other players' turrets are driven by
                // their own clients and seen here through the ZDO and RPC.
                if (__instance != Player.m_localPlayer) return;
                try { Run(__instance); }
                catch (Exception exc) { Guard.Report("ballista on the head", exc); }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
        private static class Attach
        {
            [HarmonyPrepare] private static bool Prepare() => true;
            private static void Postfix(Player __instance)
            {
                if (Env.Headless) return;   // a headless server shows no meshes
                __instance.gameObject.AddComponent<View>();
            }
        }

        /// <summary>The ballista seen on the head: a copy of the source crossbow, placed at the muzzle point,
        /// turned toward the target and kicked back on every shot.</summary>
        public sealed class View : MonoBehaviour
        {
            private Player p;
            private string shown = "";
            private Transform root;
            private float kick;

            private void Start()
            {
                p = GetComponent<Player>();
                if (p != null && p.m_nview != null && p.m_nview.IsValid())
                    p.m_nview.Register(SiegeHead.Rpc, _ => Fired());
            }

            private void Fired()
            {
                // The kick starts at 1 and decays in LateUpdate.
                kick = 1f;
                var t = Ballista.PiecePrefab != null ? Ballista.PiecePrefab.GetComponent<Turret>() : null;
                if (t != null && p != null)
                    t.m_shootEffect?.Create(Muzzle(p), Quaternion.LookRotation(root != null ? root.forward : p.transform.forward));
            }

            private void LateUpdate()
            {
                if (p == null || p.m_nview == null || !p.m_nview.IsValid()) return;
                var zdo = p.m_nview.GetZDO();
                // A dead player shows no copy even when the ZDO still holds an id.
                string id = p.IsDead() ? "" : zdo.GetString(KeyXbow, "");
                // The copy is rebuilt only when the id changes.
                if (id != shown) { shown = id; Build(id); }
                if (root == null) return;
                // Where the head is RIGHT NOW.
                root.position = Muzzle(p);
                var tid = zdo.GetZDOID(KeyTarget);
                // The synced target id is resolved locally. If that instance is not loaded here,
                // the copy faces the player's forward instead.
                var go = !tid.IsNone() && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(tid) : null;
                var tgt = go != null ? go.GetComponent<Character>() : null;
                var fwd = tgt != null && !tgt.IsDead() ? tgt.GetCenterPoint() - root.position : p.transform.forward;
                if (fwd.sqrMagnitude > 0.0001f)
                    root.rotation = Quaternion.Slerp(root.rotation, Quaternion.LookRotation(fwd), 1 - Mathf.Exp(-12f * Time.deltaTime));
                // The kick decays at 6 per second and is gone about 0.17 s after a shot.
                if (kick > 0f) kick = Mathf.Max(0f, kick - Time.deltaTime * 6f);
                // The offset is squared for an ease-out. A kick of 1 pushes the body 0.12 back,
                // and a kick of 0.5 pushes it 0.03 back.
                if (root.childCount > 0) root.GetChild(0).localPosition = Vector3.back * (0.12f * kick * kick);
            }

            private void Build(string id)
            {
                // The old copy is destroyed before a new one is made, so only one exists at a
                // time.
                if (root != null) { Destroy(root.gameObject); root = null; }
                if (string.IsNullOrEmpty(id)) return;
                var item = ObjectDB.instance?.GetItemPrefab(id);
                if (item == null) return;
                // The copy is scaled to the tuned head length.
                root = new GameObject("PT_HeadBallista").transform;
                var body = BallistaPiece.CrossbowCopy(item, gameObject.layer, Mathf.Max(0.3f, Tunables.Of("siege.head-length")));
                if (body == null) { Destroy(root.gameObject); root = null; return; }
                body.transform.SetParent(root, false);
            }

            private void OnDestroy()
            {
                // The root is not a child of the player, so it would outlive the player without
                // this call.
                if (root != null) Destroy(root.gameObject);
            }
        }
    }
}
