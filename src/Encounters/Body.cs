using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Enemies;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters
{
    /// <summary>
    /// Своя модель NPC — префаб assets/pt/models/имя/имя.prefab из бандла, берётся целиком. Контроллер
    /// анимаций, материал, настройки взгляда и слой берутся у ванильного NPC (Хальдор или Хильдир).
    /// </summary>
    public static class NpcBody
    {
        public sealed class Spec
        {
            public string Dir;
            public string Source;
            public string Tag;
            public float Height, Scale;

            /// <param name="height">желаемый рост в метрах; множитель считается от роста префаба в бандле</param>
            public Spec(string dir, string source, float rawIdle, float height, string tag)
            {
                Dir = dir; Source = source; Height = height;
                // Scale is the wanted height over the prefab's own height, e.g. 1.95 / 0.929 ≈
                // 2.10 for the saga keeper.
                Scale = height / rawIdle; Tag = tag;
            }
        }

        public static readonly Spec Sagas = new Spec("sagakeeper", "Haldor", 0.929f, 1.95f, "Странник");
        public static readonly Spec Oaths = new Spec("oathkeeper", "Hildir", 0.988f, 2.40f, "Хранитель клятв");

        private static readonly Dictionary<string, (RuntimeAnimatorController, Material, LookAt, int)>
            sources = new Dictionary<string, (RuntimeAnimatorController, Material, LookAt, int)>();

        private static bool Source(string prefab, out (RuntimeAnimatorController ctrl, Material mat, LookAt look, int layer) s)
        {
            // A cached entry whose controller was destroyed (e.g. after a scene reload) compares
            // equal to null in Unity, so it is looked up again.
            if (sources.TryGetValue(prefab, out s) && s.ctrl != null) return true;
            GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Animator a = p != null ? p.GetComponentInChildren<Animator>(true) : null;
            // Without a controller the borrowed animations cannot play, so nothing is cached and
            // later calls try again.
            if (a == null || a.runtimeAnimatorController == null) { s = default; return false; }
            SkinnedMeshRenderer r = a.GetComponentInChildren<SkinnedMeshRenderer>(true);
            s = (a.runtimeAnimatorController, r != null ? r.sharedMaterial : null, a.GetComponent<LookAt>(),
                a.gameObject.layer);
            sources[prefab] = s;
            return true;
        }

        public static GameObject Make(Transform parent, Spec spec)
        {
            try
            {
                GameObject prefab = Bundles.Prefab("assets/pt/models/" + spec.Dir + "/" + spec.Dir + ".prefab");
                if (prefab == null) { LogOnce.Say("[" + spec.Tag + "]", "своей модели в бандле нет", true); return null; }
                if (!Source(spec.Source, out var s)) { LogOnce.Say("[" + spec.Tag + "]", "нет аниматора у " + spec.Source, true); return null; }

                GameObject holder = new GameObject("PoV_NpcBody");
                // The holder and every child take the source NPC's layer so the model renders and
                // collides like the stock trader.
                holder.layer = s.layer;
                holder.transform.SetParent(parent, false);
                GameObject body = UnityEngine.Object.Instantiate(prefab, holder.transform, false);
                body.name = spec.Dir;
                body.transform.localPosition = Vector3.zero;
                body.transform.localRotation = Quaternion.identity;
                body.transform.localScale = Vector3.one * spec.Scale;
                foreach (Transform t in body.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = s.layer;

                // A humanoid avatar is required because the borrowed controller is retargeted; a
                // generic rig would not play it.
                Animator an = body.GetComponent<Animator>() ?? body.AddComponent<Animator>();
                if (an.avatar == null || !an.avatar.isHuman)
                {
                    // The whole holder is destroyed immediately so a half-built body never stays
                    // under the parent.
                    UnityEngine.Object.DestroyImmediate(holder);
                    LogOnce.Say("[" + spec.Tag + "]", "у модели нет гуманоидного аватара", true);
                    return null;
                }
                an.runtimeAnimatorController = s.ctrl;
                an.applyRootMotion = true;
                an.cullingMode = AnimatorCullingMode.CullUpdateTransforms;

                LookAt look = body.AddComponent<LookAt>();
                if (s.look != null)
                {
                    look.m_bodyWeight = s.look.m_bodyWeight; look.m_headWeight = s.look.m_headWeight;
                    look.m_eyesWeight = s.look.m_eyesWeight; look.m_smoothTime = s.look.m_smoothTime;
                }
                // Only Haldor's controller turns the body; other sources keep it still.
                body.AddComponent<NpcRig>().TurnBody = spec.Source == "Haldor";

                // One material per model folder is shared by every instance; it is rebuilt only if
                // the cached one was destroyed.
                if (!mats.TryGetValue(spec.Dir, out Material mat) || mat == null)
                {
                    mat = ModelSwap.Material(s.mat, spec.Dir, spec.Tag);
                    RagnModel.Creature(mat);
                    mats[spec.Dir] = mat;
                }
                foreach (SkinnedMeshRenderer r in body.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // Each submesh needs its own slot, at least one, so every part of the mesh
                    // gets the shared material.
                    Material[] mm = new Material[Mathf.Max(1, r.sharedMesh != null ? r.sharedMesh.subMeshCount : 1)];
                    for (int i = 0; i < mm.Length; i++) mm[i] = mat;
                    r.sharedMaterials = mm;
                }
                return holder;
            }
            catch (System.Exception e) { LogOnce.Say("[" + spec.Tag + "]", "модель: " + e.Message, true); return null; }
        }

        private static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();

        public static NpcRig Rig(GameObject holder) => holder != null ? holder.GetComponentInChildren<NpcRig>(true) : null;

        /// <returns>актёр модели, если он на ней есть</returns>
        public static NpcActor Actor(GameObject holder) => holder != null ? holder.GetComponentInChildren<NpcActor>(true) : null;
    }

    /// <summary>Актёрство своей модели: встаёт, завидев игрока, здоровается и прощается, время от времени
    /// говорит; взгляд следит за игроком</summary>
    public class NpcActor : MonoBehaviour
    {
        public float StandRange = 14f, GreetRange = 6f, ByeRange = 12f, TalkEvery = 14f;
        public bool AlwaysStand;
        private Animator an; private LookAt look; private bool greeted;
        private float nextTalk;

        private void Start()
        {
            an = GetComponent<Animator>();
            look = GetComponent<LookAt>();
            // The first idle remark comes sooner than the usual interval, at 60% of it.
            nextTalk = Time.time + TalkEvery * 0.6f;
        }

        private void Update()
        {
            if (an == null || !an.isInitialized) return;
            // The search radius is 3 m beyond the larger range so a player just past ByeRange is
            // still seen and the goodbye can fire.
            Player p = Player.GetClosestPlayer(transform.position, Mathf.Max(StandRange, ByeRange) + 3f);
            // With nobody nearby the distance counts as infinite, which also triggers the goodbye.
            float d = p != null ? Vector3.Distance(p.transform.position, transform.position) : float.MaxValue;
            an.SetBool("Stand", AlwaysStand || d < StandRange);
            if (look != null)
            {
                if (p != null && d < StandRange) look.SetLoockAtTarget(p.GetHeadPoint());
                else look.ResetTarget();
            }
            if (!greeted && d < GreetRange)
            {
                greeted = true; an.SetTrigger("Greet"); nextTalk = Time.time + TalkEvery;
            }
            else if (greeted && d > ByeRange)
            {
                // The same Greet trigger plays as the farewell when the player walks away.
                greeted = false; an.SetTrigger("Greet");
            }
            else if (greeted && d < GreetRange && Time.time > nextTalk)
            {
                // Later remarks are spread between 1 and 1.6 times the interval, e.g. 14–22.4 s,
                // so several NPCs do not speak in step.
                an.SetTrigger("Talk"); nextTalk = Time.time + UnityEngine.Random.Range(TalkEvery, TalkEvery * 1.6f);
            }
        }

        /// <summary>запускает анимацию разговора</summary>
        public void Talk()
        {
            // A scripted remark pushes the next idle remark a full interval away so the two do not
            // overlap.
            if (an != null) { an.SetTrigger("Talk"); nextTalk = Time.time + TalkEvery; }
        }
    }

    /// <summary>
    /// Хранитель клятв в залах получает свою модель вместо прежнего тела.
    /// </summary>
    public static class KeeperModel
    {
        public static GameObject On(Transform prop, GameObject old)
        {
            try
            {
                GameObject holder = NpcBody.Make(prop, NpcBody.Oaths);
                // If the custom model cannot be built, the old body stays in place.
                if (holder == null) return old;
                // The actor goes on the rigged body, where the Animator and LookAt live, not on
                // the holder.
                NpcActor act = NpcBody.Rig(holder).gameObject.AddComponent<NpcActor>();
                act.StandRange = 12f; act.GreetRange = 6f; act.ByeRange = 10f; act.TalkEvery = 16f;
                if (old != null && old != holder) UnityEngine.Object.Destroy(old);
                BoxCollider box = prop.GetComponent<BoxCollider>();
                if (box != null)
                {
                    // The collider is resized to the new height with its base at ground level, so
                    // the center sits at half the height.
                    box.size = new Vector3(1.1f, NpcBody.Oaths.Height, 1.1f);
                    box.center = new Vector3(0f, NpcBody.Oaths.Height / 2f, 0f);
                }
                return holder;
            }
            catch (System.Exception e) { LogOnce.Say("[Хранитель клятв]", "модель: " + e.Message, true); return old; }
        }

        [HarmonyLib.HarmonyPatch(typeof(Halls.HallsProp), "Make")]
        private static class Dress
        {
            private static void Postfix(Halls.HallsProp __result)
            {
                if (__result == null || __result.Kind != Halls.PropKind.Keeper) return;
                // The returned body replaces the stored one, keeping Body pointing at whatever is
                // actually shown.
                __result.Body = On(__result.transform, __result.Body);
            }
        }
    }

    /// <summary>
    /// Общий учёт доступного снаряжения: каждый клиент раз в две минуты шлёт серверу имена своих
    /// кандидатов в лут и известные материалы; сервер держит список каждого игрока и отсеивает пул до
    /// того, что доступно хоть одному из них.
    /// </summary>
    public static class OpenGear
    {
        private const string Rpc = "PoV_OpenGear";
        private const string MatsRpc = "PoV_OpenMats";
        private const float Every = 120f;
        private static readonly Dictionary<long, HashSet<string>> reports = new Dictionary<long, HashSet<string>>();
        private static readonly Dictionary<long, HashSet<string>> mats = new Dictionary<long, HashSet<string>>();
        private static ZRoutedRpc registered;
        private static int sent = -1, matsSent = -1;
        private static float next;

        /// <summary>материал, известный хоть одному игроку</summary>
        internal static bool KnownMaterial(ItemDrop.ItemData it)
        {
            if (it?.m_shared == null) return false;
            string name = it.m_shared.m_name;
            bool heard = false;
            Player me = Player.m_localPlayer;
            // The local player counts as heard even when the material is unknown, so on a host the
            // filter applies from the start while remote reports are still missing.
            if (me != null) { heard = true; if (me.IsMaterialKnown(name)) return true; }
            foreach (HashSet<string> set in mats.Values) { heard = true; if (set.Contains(name)) return true; }
            // пока никто не сообщил — не ограничиваем
            return !heard;
        }

        /// <summary>оставляет в пуле только кандидатов, доступных хоть одному игроку</summary>
        internal static List<GameObject> Keep(List<GameObject> pool)
        {
            HashSet<string> open = new HashSet<string>();
            bool heard = false;
            Player me = Player.m_localPlayer;
            if (me != null)
            {
                heard = true;
                foreach (GameObject g in LootDrops.GearCandidates(me, false) ?? new List<GameObject>()) open.Add(g.name);
            }
            foreach (HashSet<string> set in reports.Values) { heard = true; open.UnionWith(set); }
            // With no local player and no reports there is nothing to filter against, so the whole
            // pool is returned rather than an empty one.
            if (!heard) return pool;
            // Names are matched exactly, so a candidate whose runtime name differs from the
            // reported name (for example an instantiated clone) is dropped.
            return pool.FindAll(g => open.Contains(g.name));
        }

        private static void Register()
        {
            // A new ZRoutedRpc instance means a new session; stored reports and sent counters are
            // reset so stale players are dropped and the first update always sends.
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            registered = ZRoutedRpc.instance;
            reports.Clear(); sent = -1;
            mats.Clear(); matsSent = -1;
            ZRoutedRpc.instance.Register<long, ZPackage>(Rpc, OnReport);
            ZRoutedRpc.instance.Register<long, ZPackage>(MatsRpc, OnMats);
        }

        private static void OnReport(long sender, long player, ZPackage pkg)
        {
            // Only the server keeps reports; a client that somehow receives this call ignores it.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            HashSet<string> set = new HashSet<string>();
            // The count is read first and exactly that many strings follow; the sender writes them
            // in the same order.
            for (int n = pkg.ReadInt(); n-- > 0;) set.Add(pkg.ReadString());
            // A new report replaces the player's previous set rather than merging, so items no
            // longer available stop counting.
            reports[player] = set;
        }

        private static void OnMats(long sender, long player, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            HashSet<string> set = new HashSet<string>();
            for (int n = pkg.ReadInt(); n-- > 0;) set.Add(pkg.ReadString());
            mats[player] = set;
        }

        [HarmonyLib.HarmonyPatch(typeof(Game), "Start")]
        private static class OnGame
        {
            private static void Postfix() => Register();
        }

        [HarmonyLib.HarmonyPatch(typeof(Player), "Update")]
        private static class Tell
        {
            private static void Postfix(Player __instance)
            {
                // The timer is set before the server and connection checks, so a host or a client
                // without routed RPC retries only every two minutes, not every frame.
                if (__instance != Player.m_localPlayer || Time.unscaledTime < next) return;
                next = Time.unscaledTime + Every;
                if (ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
                Register();
                HashSet<string> known = __instance.m_knownMaterial;
                // Change is detected by count alone: materials are only ever learned, so a larger
                // set means something new, and an unchanged count skips the send.
                if (known != null && known.Count != matsSent)
                {
                    matsSent = known.Count;
                    ZPackage pkgm = new ZPackage();
                    pkgm.Write(known.Count);
                    foreach (string m in known) pkgm.Write(m);
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), MatsRpc,
                        __instance.GetPlayerID(), pkgm);
                }
                List<GameObject> mine = LootDrops.GearCandidates(__instance, false);
                // Only the entry count is compared, so swapping one candidate for another of equal
                // count is not resent until the count itself changes.
                if (mine == null || mine.Count == sent) return;
                sent = mine.Count;
                ZPackage pkg = new ZPackage();
                pkg.Write(mine.Count);
                foreach (GameObject g in mine) pkg.Write(g.name);
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Rpc,
                    __instance.GetPlayerID(), pkg);
            }
        }
    }
}
