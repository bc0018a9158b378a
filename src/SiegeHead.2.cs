using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// A ballista that fires from the head instead of standing as a placed piece. The crossbow the player
// carries on the hotbar is the one that fires - same bolt loop, same quiver, same effects as the static piece -
// just smaller, aimed at the nearest enemy in sight, and kicking on every shot.
public static class SiegeHead
{
    private const string KeyXbow = "pt_hb_xb";
    private const string KeyTarget = "pt_hb_t";
    private const string Rpc = "PT_HeadBalShot";
    private static Ballista.Snapshot snap;
    private static ItemDrop.ItemData snapXbow;
    private static float snapAt;
    private static Character target;
    private static double next;
    private static int left;
    private static float lookAt;
    public static int Shots;

    private static float T(string k) { return Tunables.Of(k); }

    public static Ballista.Snapshot Snapshot { get { return snap; } }
    public static Character Target { get { return target; } }
    public static ItemDrop.ItemData Crossbow { get { return snapXbow; } }

    public static void Reset() { snap = null; snapXbow = null; target = null; next = 0; left = 0; Shots = 0; LastRefusal = ""; }

    public static Vector3 Muzzle(Player p)
    {
        return p.GetHeadPoint() + Vector3.up * Mathf.Max(0.1f, T("siege.head-up"));
    }

    private static void Run(Player p)
    {
        var nview = p.m_nview;
        var data = nview != null && nview.IsValid() ? nview.GetZDO() : null;
        // Only the owner of the player's ZDO aims and pays, so each head crossbow fires once no
        // matter how many clients see it.
        if (data == null || !nview.IsOwner()) return;
        var stats = Progress.Current?.Stats;
        if (!Ballista.On || !Ballista.OnHead(stats) || p.IsDead())
        {
            // The shared keys are cleared only when set, so every viewer drops the model without a
            // ZDO write each frame.
            if (data.GetString(KeyXbow, "") != "") { data.Set(KeyXbow, ""); data.Set(KeyTarget, ZDOID.None); }
            snap = null; snapXbow = null; target = null;
            return;
        }

        // The cached crossbow is stale once it leaves hotbar row zero or the inventory, so moving
        // it off the hotbar stops the head firing on the next frame.
        bool stale = snapXbow == null || snapXbow.m_gridPos.y != 0 || !p.GetInventory().ContainsItem(snapXbow);
        // The snapshot is retaken every three seconds even when the crossbow stays, so stat
        // changes reach range, pacing and damage without a restart.
        if (stale || Time.time - snapAt > 3f)
        {
            if (stale) snapXbow = Ballista.SourceCrossbow(p);
            snapAt = Time.time;
            var prev = snap;
            snap = snapXbow != null ? Ballista.Take(p, snapXbow, Ballista.ActiveBolt(p, snapXbow.m_shared.m_ammoType)) : null;
            // The magazine refills only for a new crossbow or the first snapshot; the periodic
            // retake keeps the count, so a refresh never skips a reload.
            if (snap != null && (prev == null || stale)) left = snap.Magazine;
            var id = snap?.Crossbow ?? "";
            if (data.GetString(KeyXbow, "") != id) data.Set(KeyXbow, id);
        }
        if (snap == null) { LastRefusal = "no crossbow on the hotbar"; return; }

        if (Time.time >= lookAt)
        {
            // The target search runs at most four times a second, since it walks every character
            // and linecasts to each candidate.
            lookAt = Time.time + 0.25f;
            target = Find(p, Muzzle(p), snap.Range);
            var id = target != null ? target.GetZDOID() : ZDOID.None;
            if (data.GetZDOID(KeyTarget) != id) data.Set(KeyTarget, id);
        }
        // A target that dies between searches is held until the next search but never fired at.
        if (target == null || target.IsDead()) { LastRefusal = "no enemy in range"; return; }
        if (Time.timeAsDouble < next) return;

        var bolt = Ballista.ActiveBolt(p, snapXbow?.m_shared?.m_ammoType);
        if (bolt == null) { LastRefusal = "no active bolts"; return; }
        var xbow = snapXbow;
        var projectile = bolt.m_shared.m_attack?.m_attackProjectile ?? xbow?.m_shared?.m_attack?.m_attackProjectile;
        if (projectile == null) { LastRefusal = "no projectile on the bolt or the crossbow"; return; }

        float speed = BallistaPiece.SpeedOf(bolt, xbow);
        var muzzle = Muzzle(p);
        float gravity = projectile.GetComponent<Projectile>()?.m_gravity ?? 0f;
        var aim = BallistaPiece.AimAt(muzzle, target, speed, gravity);
        // A shot is free when the Save roll succeeds; otherwise one bolt must be paid before
        // launching, and a refused payment leaves the pacing timer untouched so the next frame
        // retries.
        if (!(snap.Save > 0f && UnityEngine.Random.value < snap.Save) && !Ballista.PayBolt(p, bolt)) { LastRefusal = "the inventory refused the payment"; return; }

        BallistaPiece.Launch(snap, bolt, xbow, projectile, muzzle, aim, speed, 20f, p.GetZDOID(), target, null);
        // Shots count down from Magazine; the last one refills the count and waits Reload, the
        // rest wait Interval. With Magazine 3: two short gaps, then one long.
        left--;
        bool mag = left <= 0;
        if (mag) left = snap.Magazine;
        next = Time.timeAsDouble + (mag ? snap.Reload : snap.Interval);
        Shots++;
        Link.Count("asc.siege.head.shot", 1);
        LastRefusal = null;
        nview.InvokeRPC(ZNetView.Everybody, Rpc);
    }

    private static Character Find(Player p, Vector3 eye, float range)
    {
        // The best squared distance starts at range squared, so anything beyond range is skipped
        // without a square root.
        Character best = null; float bd = range * range;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c == p || c.IsDead() || BallistaPiece.Friendly(c) || !BaseAI.IsEnemy(p, c)) continue;
            var at = c.GetCenterPoint();
            float d = (at - eye).sqrMagnitude;
            if (d > bd) continue;
            // Any hit on the solid layers between muzzle and centre means no line of sight;
            // triggers are ignored so they never block a target.
            if (Physics.Linecast(eye, at, Mask, QueryTriggerInteraction.Ignore)) continue;
            best = c; bd = d;
        }
        return best;
    }

    public static string LastRefusal = "";
    private static readonly int Mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    private static class Tick
    {
        private static bool Prepare() { return true; }
        private static void Postfix(Player __instance)
        {
            // Only the local player runs the loop; a failure is reported instead of breaking the
            // player's Update.
            if (__instance != Player.m_localPlayer) return;
            try { Run(__instance); } catch (System.Exception e) { Guard.Report("ballista on the head", e); }
        }
    }

    // The model rides the player in its own root, turned toward the target and kicked back on every shot.
    [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
    private static class Attach
    {
        private static bool Prepare() { return true; }
        private static void Postfix(Player __instance) { if (!Env.Headless) __instance.gameObject.AddComponent<View>(); }
    }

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
                p.m_nview.Register<long>(Rpc, _ => Fired());
        }

        private void Fired()
        {
            kick = 1f;
            var g = Ballista.PiecePrefab != null ? Ballista.PiecePrefab.GetComponent<Turret>() : null;
            if (g != null && p != null)
                g.m_shootEffect?.Create(SiegeHead.Muzzle(p), Quaternion.LookRotation(root != null ? root.forward : p.transform.forward), null, 1f);
        }

        private void LateUpdate()
        {
            if (p == null || p.m_nview == null || !p.m_nview.IsValid()) return;
            var zdo = p.m_nview.GetZDO();
            // A dead player shows no model even while the owner has not yet cleared the key.
            string id = p.IsDead() ? "" : zdo.GetString(KeyXbow, "");
            if (id != shown) { shown = id; Build(id); }
            if (root == null) return;

            root.position = Muzzle(p);
            var tid = zdo.GetZDOID(KeyTarget);
            var go = !tid.IsNone() && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(tid) : null;
            var t = go != null ? go.GetComponent<Character>() : null;
            var to = t != null && !t.IsDead() ? t.GetCenterPoint() - root.position : p.transform.forward;
            // The weight 1 - exp(-12 dt) turns the model at the same rate whatever the frame rate;
            // at 60 fps it closes about a fifth of the gap per frame.
            if (to.sqrMagnitude > 0.0001f) root.rotation = Quaternion.Slerp(root.rotation, Quaternion.LookRotation(to), 1f - Mathf.Exp(-12f * Time.deltaTime));

            if (kick > 0f) kick = Mathf.Max(0f, kick - Time.deltaTime * 6f);
            // The kick falls to zero in a sixth of a second and is squared, so the model snaps
            // back 0.12 at the shot and eases in near rest.
            if (root.childCount > 0) root.GetChild(0).localPosition = Vector3.back * 0.12f * kick * kick;
        }

        private void Build(string id)
        {
            // The model root is rebuilt on every change of the shared crossbow id; an empty or
            // unknown id leaves no model.
            if (root != null) { Destroy(root.gameObject); root = null; }
            if (string.IsNullOrEmpty(id)) return;
            var prefab = ObjectDB.instance?.GetItemPrefab(id);
            if (prefab == null) return;
            root = new GameObject("PT_HeadBallista").transform;
            var model = BallistaPiece.CrossbowCopy(prefab, gameObject.layer, Mathf.Max(0.3f, Tunables.Of("siege.head-length")));
            if (model == null) { Destroy(root.gameObject); root = null; return; }
            model.transform.SetParent(root, false);
        }

        private void OnDestroy() { if (root != null) Destroy(root.gameObject); }
    }
}
