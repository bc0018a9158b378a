/*
 * Swaps flying animations onto players by replacing their animator's jump-loop and stagger clips
 * with clips taken from the JotunWitch prefab's controller. The owning client writes a pose
 * number, plus cloud and rain bits, into the player's ZDO through Drive, Release and DeclareSky.
 * Every client's Tick reads each player's pose and either applies the matching clip or restores
 * the originals. Each player gets a Rig holding an override controller, the clip keys it changes
 * and the clips they had before. The witch clips, the rigs and the pose wish are static and are
 * cleared when ZNetScene is destroyed.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class LevitateAnimation
    {
        /// <summary>
        /// Stored in the ZDO as an int; None is 0, the same as GetInt's default, so a player who
        /// never declared reads as None.
        /// </summary>
        public enum Pose
        {
            None,
            Hover,
            Alert,
            Drift,
            Rush,
            TurnL,
            TurnR
        }

        /// <summary>
        /// In the shown code Hands and Legs only decide, in Report, whether LevitateBody is asked
        /// for its report.
        /// </summary>
        public static bool Hands = true;
        public static bool Legs = true;
        public static bool ForceCloud = true;

        private const string StaggerClip = "player_stagger";
        private const string Witch = "JotunWitch";
        private const string Key = "pt.fly";
        /// <summary>
        /// Holds a bit set: SkyCloud is bit 1 and SkyRain is bit 2, so cloud plus rain is stored as
        /// 3.
        /// </summary>
        private const string SkyKey = "pt.fly.sky";
        private const int SkyCloud = 1;
        private const int SkyRain = 2;

        /// <summary>
        /// Exact names of override keys in the player's controller; every key found with one of
        /// these names gets the same flying clip.
        /// </summary>
        private static readonly string[] AirLoop =
            {
                "Jump Loop", "Pickaxe Jump Loop", "Atgeir Jump Loop", "Battleaxe Jump Loop",
                "Crossbow Jump Loop", "Greatsword Jump Loop", "Magic Item Jump Loop",
                "Feaster Jump Loop", "Scythe Jump Loop"
            };

        /// <summary>
        /// Full-path hash of the base-layer jump loop, used both to cross-fade into it and to check
        /// whether layer 0 is currently in it.
        /// </summary>
        private static readonly int AirState = Animator.StringToHash("Base Layer.Jump Loop");

        /// <summary>
        /// Shared by all players; filled once by Clips from the witch controller.
        /// </summary>
        private static AnimationClip hover, alert, drift, rush, turnL, turnR, stagger;
        /// <summary>
        /// Set on the first Clips call even when the search fails, so the prefab is not searched
        /// again until the scene is destroyed.
        /// </summary>
        private static bool looked;

        /// <summary>
        /// The local owner's latest wish and the time it started, used by Drive to delay pose
        /// changes; one static pair serves every Drive caller.
        /// </summary>
        private static Pose wanted;
        private static float wantedAt;

        private sealed class Rig
        {
            public Animator Anim;
            public AnimatorOverrideController Controller;

            // ключи этого контроллера, которым мы задаём оверрайды
            public readonly List<AnimationClip> AirKeys = new List<AnimationClip>();
            /// <summary>
            /// Parallel to AirKeys: AirBase[i] is the clip AirKeys[i] mapped to before any pose was
            /// pushed, which Clear writes back.
            /// </summary>
            public readonly List<AnimationClip> AirBase = new List<AnimationClip>();
            public AnimationClip StaggerKey;
            public AnimationClip StaggerBase;

            /// <summary>
            /// Last pose pushed into this controller; None means the original clips are in place.
            /// </summary>
            public Pose Current;
        }

        /// <summary>
        /// Returns true only when at least the hover clip was found; every other pose can fall back
        /// to it.
        /// </summary>
        private static bool Clips()
        {
            if (looked)
            {
                return hover != null ;
            }

            looked = true;
            ZNetScene scene = ZNetScene.instance;
            GameObject wit = scene != null ? scene.GetPrefab(Witch) : null;
            Animator anim = wit != null ? wit.GetComponentInChildren<Animator>(true) : null;
            RuntimeAnimatorController controller = anim != null ? anim.runtimeAnimatorController : null;

            if (controller == null)
            {
                Plugin.Log?.LogWarning($"Парение: не нашёл анимаций {Witch}");
                return false;
            }

            // клипы выискиваем по имени
            foreach (AnimationClip clip in controller.animationClips)
            {
                if (clip == null)
                {
                    continue;
                }

                // Exact-name match; if the controller lists a name twice, the later clip wins.
                switch (clip.name)
                {
                    case "Idle Flying": hover = clip; break;
                    case "Idle Alerted Flying": alert = clip; break;
                    case "Flying Forward": drift = clip; break;
                    case "Flying Forward Fast": rush = clip; break;
                    case "Turn L Flying": turnL = clip; break;
                    case "Turn R Flying": turnR = clip; break;
                    case "Stagger": stagger = clip; break;
                }
            }

            if (hover == null)
            {
                Plugin.Log?.LogWarning($"Парение: у {Witch} нет клипа Idle Flying");
            }

            return hover != null;
        }

        // --- замысел позы

        public static void Drive(Player p, bool moving, bool fast, float turn, bool ready)
        {
            // Movement beats turning, and turning beats standing still: moving with fast true
            // gives Rush even if turn is nonzero.
            Pose want;

            if (moving)
            {
                want = fast ? Pose.Rush : Pose.Drift;
            }
            else if (turn > 0f)
            {
                want = Pose.TurnR;
            }
            else if (turn < 0f)
            {
                want = Pose.TurnL;
            }
            else
            {
                want = ready ? Pose.Alert : Pose.Hover;
            }

            // The timer restarts only when the wish changes, so wantedAt marks the start of an
            // unbroken wish.
            if (want != wanted)
            {
                wanted = want;
                wantedAt = Time.time;
            }

            Pose declared = Declared(p);

            if (want == declared)
            {
                return;
            }

            // A turn is held longer before being replaced: declared TurnL with Hover wanted for
            // 0.3 s waits (0.3 < 0.45), while declared Hover with Drift wanted for 0.25 s switches
            // (0.25 ≥ 0.2).
            float settle = declared == Pose.TurnL || declared == Pose.TurnR ? 0.45f : 0.2f;

            // From None the new pose is declared at once, with no delay.
            if (declared != Pose.None && Time.time - wantedAt < settle)
            {
                return;
            }

            Declare(p, want);
        }

        /// <summary>
        /// Clears the wish, the pose and both sky bits; the writes only happen when this client
        /// owns the player's view.
        /// </summary>
        public static void Release(Player p)
        {
            wanted = Pose.None;
            Declare(p, Pose.None);
            DeclareSky(p, false, false);
        }

        // --- облако и ливень

        private static int Sky(Player p)
        {
            // Without a valid view the player reads as having neither cloud nor rain.
            ZNetView nv = p != null ? p.m_nview : null;

            if (nv == null || !nv.IsValid())
            {
                return 0;
            }

            return nv.GetZDO().GetInt(SkyKey, 0);
        }

        public static bool HasCloud(Player p)
        {
            return (Sky(p) & SkyCloud) != 0;
        }

        public static bool HasRain(Player p)
        {
            return (Sky(p) & SkyRain) != 0;
        }

        public static void DeclareSky(Player p, bool cloud, bool rain)
        {
            ZNetView nv = p != null ? p.m_nview : null;

            // Only the owner writes; on other clients the call does nothing.
            if (nv == null || !nv.IsValid() || !nv.IsOwner())
            {
                return;
            }

            ZDO z = nv.GetZDO();

            if (z == null)
            {
                return;
            }

            int value = (cloud ? SkyCloud : 0) | (rain ? SkyRain : 0);

            // Writes only on change, so repeated calls with the same flags leave the ZDO
            // untouched.
            if (z.GetInt(SkyKey, 0) != value)
            {
                z.Set(SkyKey, value);
            }
        }

        public static Pose Declared(Player p)
        {
            ZNetView nv = p != null ? p.m_nview : null;

            if (nv == null || !nv.IsValid())
            {
                return Pose.None;
            }

            int value = nv.GetZDO().GetInt(Key, 0);

            // Any stored number outside 1..6 reads as None.
            if (value <= 0 || value > (int) Pose.TurnR)
            {
                return Pose.None;
            }

            return (Pose) value;
        }

        private static void Declare(Player p, Pose pose)
        {
            ZNetView nv = p != null ? p.m_nview : null;

            if (nv == null || !nv.IsValid() || !nv.IsOwner())
            {
                return;
            }

            ZDO z = nv.GetZDO();

            // Skips the write when the stored pose already matches.
            if (z == null || z.GetInt(Key, 0) == (int) pose)
            {
                return;
            }

            z.Set(Key, (int) pose);
        }

        // --- приём у получателей

        private static readonly Dictionary<Player, Rig> rigs = new Dictionary<Player, Rig>();
        /// <summary>
        /// Reused scratch list for ApplyOverrides, shared by Push and Clear; it is cleared at the
        /// start of each use.
        /// </summary>
        private static readonly List<KeyValuePair<AnimationClip, AnimationClip>> batch =
            new List<KeyValuePair<AnimationClip, AnimationClip>>();
        /// <summary>
        /// Throttles Tick: a sweep runs at most once per 0.1 s of game time.
        /// </summary>
        private static float nextSweep;

        public static void Tick()
        {
            if (Time.time < nextSweep)
            {
                return;
            }

            nextSweep = Time.time + 0.1f;

            List<Player> all = Player.GetAllPlayers();

            if (all == null)
            {
                return;
            }

            foreach (Player p in all)
            {
                if (p == null)
                {
                    continue;
                }

                Pose pose = Declared(p);

                // A player without a pose has their clips restored; the witch clips are only
                // looked up when some player needs a pose, and if they are missing Apply is
                // skipped.
                if (pose == Pose.None)
                {
                    Clear(p);
                }
                else if (Clips())
                {
                    Apply(p, pose);
                }
            }

            // Runs after every sweep, so a rig lives only as long as its player stays in the list.
            Forget(all);
        }

        private static void Forget(List<Player> alive)
        {
            if (rigs.Count == 0)
            {
                return;
            }

            List<Player> gone = null;

            foreach (KeyValuePair<Player, Rig> entry in rigs)
            {
                // A destroyed Player compares equal to null under Unity's == operator, so
                // destroyed players are also pruned.
                if (entry.Key == null || !alive.Contains(entry.Key))
                {
                    (gone ?? (gone = new List<Player>())).Add(entry.Key);
                }
            }

            if (gone == null)
            {
                return;
            }

            foreach (Player key in gone)
            {
                rigs.Remove(key);
            }
        }

        // поза без своего клипа наследует зависание
        private static AnimationClip For(Pose pose)
        {
            switch (pose)
            {
                // Each pose falls back toward hover: with no rush clip Rush uses drift, and with
                // neither it uses hover.
                case Pose.Rush: return rush ?? drift ?? hover;
                case Pose.Drift: return drift ?? hover;
                case Pose.TurnL: return turnL ?? hover;
                case Pose.TurnR: return turnR ?? hover;
                case Pose.Alert: return alert ?? hover;
                default: return hover;
            }
        }

        private static void Apply(Player p, Pose pose)
        {
            Rig rig = Install(p);

            if (rig == null)
            {
                return;
            }

            // Clips are re-pushed only on a pose change; an unchanged pose costs only the
            // LevitateBody.Ensure call.
            bool changed = rig.Current != pose;

            if (changed)
            {
                Push(rig, For(pose), stagger);
                rig.Current = pose;
            }

            // Called on every sweep while a pose is active, not only when it changes.
            LevitateBody.Ensure(p);

            if (changed && rig.Anim != null)
            {
                // Restarts the base-layer air state on layer 0 so the new clip plays; turns blend
                // in 0.15 s, other poses in 0.25 s.
                rig.Anim.CrossFadeInFixedTime(AirState,
                    pose == Pose.TurnL || pose == Pose.TurnR ? 0.15f : 0.25f, 0);
            }
        }

        /// <summary>
        /// Every air key gets the same clip, and the stagger key, if present, gets the witch
        /// stagger clip.
        /// </summary>
        private static void Push(Rig rig, AnimationClip air, AnimationClip hit)
        {
            batch.Clear();

            foreach (AnimationClip key in rig.AirKeys)
            {
                batch.Add(new KeyValuePair<AnimationClip, AnimationClip>(key, air));
            }

            if (rig.StaggerKey != null)
            {
                batch.Add(new KeyValuePair<AnimationClip, AnimationClip>(rig.StaggerKey, hit));
            }

            rig.Controller.ApplyOverrides(batch);
        }

        private static void Clear(Player p)
        {
            if (p == null || !rigs.TryGetValue(p, out Rig rig))
            {
                return;
            }

            // Already restored, so sweeps for a grounded player do no work.
            if (rig.Current == Pose.None)
            {
                return;
            }

            rig.Current = Pose.None;

            if (rig.Controller == null || rig.AirKeys.Count == 0)
            {
                return;
            }

            Animator anim = rig.Anim;
            batch.Clear();

            // Relies on AirKeys and AirBase being filled together in Install, so index i pairs a
            // key with its own original clip.
            for (int i = 0; i < rig.AirKeys.Count; i++)
            {
                batch.Add(new KeyValuePair<AnimationClip, AnimationClip>(rig.AirKeys[i], rig.AirBase[i]));
            }

            if (rig.StaggerKey != null)
            {
                batch.Add(new KeyValuePair<AnimationClip, AnimationClip>(rig.StaggerKey, rig.StaggerBase));
            }

            rig.Controller.ApplyOverrides(batch);

            // Only when layer 0 is in the air state is it re-entered, so the restored clip shows
            // at once.
            if (anim != null && anim.GetCurrentAnimatorStateInfo(0).fullPathHash == AirState)
            {
                anim.CrossFadeInFixedTime(AirState, 0.2f, 0);
            }
        }

        // Заменяем контроллер игрока оверрайд-копией одноразово
        private static Rig Install(Player p)
        {
            Animator anim = p != null ? p.m_animator : null;

            if (anim == null)
            {
                return null;
            }

            // A stored rig is reused only while the same animator still runs that rig's
            // controller; if the animator or its controller changed, a new rig is built.
            if (rigs.TryGetValue(p, out Rig have) && have.Anim == anim
                && have.Controller != null
                && anim.runtimeAnimatorController == have.Controller)
            {
                return have;
            }

            RuntimeAnimatorController source = anim.runtimeAnimatorController;

            if (source == null)
            {
                return null;
            }

            // An animator already running an override controller is reused as is, and its current
            // overrides become the originals that Clear restores.
            AnimatorOverrideController controller = source as AnimatorOverrideController;

            if (controller == null)
            {
                controller = new AnimatorOverrideController(source)
                {
                    name = "PT_Levitate"
                };

                Swap(anim, controller);
            }

            Rig rig = new Rig
            {
                Anim = anim,
                Controller = controller
            };

            // воздушные циклы и удар — по имени
            List<KeyValuePair<AnimationClip, AnimationClip>> overrides =
                new List<KeyValuePair<AnimationClip, AnimationClip>>(controller.overridesCount);
            // Fills the list with every original clip of the controller paired with its current
            // override.
            controller.GetOverrides(overrides);

            foreach (KeyValuePair<AnimationClip, AnimationClip> entry in overrides)
            {
                if (entry.Key == null)
                {
                    continue;
                }

                if (entry.Key.name == StaggerClip)
                {
                    rig.StaggerKey = entry.Key;
                    rig.StaggerBase = entry.Value;
                    continue;
                }

                foreach (string air in AirLoop)
                {
                    if (entry.Key.name == air)
                    {
                        rig.AirKeys.Add(entry.Key);
                        rig.AirBase.Add(entry.Value);
                        break;
                    }
                }
            }

            // No air key means no rig is stored, so every later sweep tries again and logs again.
            if (rig.AirKeys.Count == 0)
            {
                Plugin.Log?.LogWarning("Парение: в аниматоре игрока нет воздушного цикла");
                return null;
            }

            rigs[p] = rig;
            return rig;
        }

        // переносит параметры и состояния слоёв в новый контроллер
        private static void Swap(Animator anim, RuntimeAnimatorController next)
        {
            AnimatorControllerParameter[] parameters = anim.parameters;
            int count = parameters.Length;
            // Indexed like parameters; for each index only the array matching its type is used,
            // and triggers are not carried over.
            bool[] booleans = new bool[count];
            float[] floats = new float[count];
            int[] integers = new int[count];

            for (int i = 0; i < count; i++)
            {
                if (parameters[i].type == AnimatorControllerParameterType.Bool)
                {
                    booleans[i] = anim.GetBool(parameters[i].nameHash);
                }
                else if (parameters[i].type == AnimatorControllerParameterType.Float)
                {
                    floats[i] = anim.GetFloat(parameters[i].nameHash);
                }
                else if (parameters[i].type == AnimatorControllerParameterType.Int)
                {
                    integers[i] = anim.GetInteger(parameters[i].nameHash);
                }
            }

            int layers = anim.layerCount;
            int[] states = new int[layers];
            float[] times = new float[layers];

            for (int i = 0; i < layers; i++)
            {
                AnimatorStateInfo st = anim.GetCurrentAnimatorStateInfo(i);
                states[i] = st.fullPathHash;
                times[i] = st.normalizedTime;
            }

            anim.runtimeAnimatorController = next;

            for (int i = 0; i < count; i++)
            {
                if (parameters[i].type == AnimatorControllerParameterType.Bool)
                {
                    anim.SetBool(parameters[i].nameHash, booleans[i]);
                }
                else if (parameters[i].type == AnimatorControllerParameterType.Float)
                {
                    anim.SetFloat(parameters[i].nameHash, floats[i]);
                }
                else if (parameters[i].type == AnimatorControllerParameterType.Int)
                {
                    anim.SetInteger(parameters[i].nameHash, integers[i]);
                }
            }

            for (int i = 0; i < layers; i++)
            {
                // Layers whose state hash was 0 are left as the new controller starts them.
                if (states[i] != 0)
                {
                    anim.Play(states[i], i, times[i]);
                }
            }

            // Applies the restored parameters and states immediately without advancing time.
            anim.Update(0f);
        }

        /// <summary>
        /// Runs after ZNetScene.OnDestroy and resets all static state, so the next scene searches
        /// the witch clips again and rebuilds every rig.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class Scene_End
        {
            private static void Postfix()
            {
                hover = null;
                alert = null;
                drift = null;
                rush = null;
                turnL = null;
                turnR = null;
                stagger = null;
                looked = false;
                rigs.Clear();
                batch.Clear();
                wanted = Pose.None;
            }
        }

        /// <summary>
        /// Builds a one-line status: which witch clips were found, how many rigs exist and how many
        /// have a pose, plus the local player's pose and the body and storm reports.
        /// </summary>
        public static string Report()
        {
            if (!looked)
            {
                return "поза парения: анимации ещё не искались";
            }

            if (hover == null)
            {
                return "поза парения: анимаций ведьмы нет";
            }

            // Turns are listed only when both turn clips exist.
            string knows = (hover != null ? "зависание " : "")
                + (alert != null ? "настороже " : "")
                + (drift != null ? "полёт " : "")
                + (rush != null ? "быстрый " : "")
                + (turnL != null && turnR != null ? "развороты " : "")
                + (stagger != null ? "удар" : "");

            Player p = Player.m_localPlayer;
            Rig rig = null;

            if (p != null)
            {
                rigs.TryGetValue(p, out rig);
            }

            string mine = Hands || Legs ? LevitateBody.Report(p) : "полёт целиком, деление по костям выключено";
            int flying = 0;

            foreach (KeyValuePair<Player, Rig> entry in rigs)
            {
                if (entry.Value.Current != Pose.None)
                {
                    flying++;
                }
            }

            return $"поза парения: {knows.Trim()}; оснасток {rigs.Count}, в позе {flying}, "
                   + $"у тебя {Declared(p)}, руки: {mine}\n{LevitateStorm.Report(p)}";
        }
    }
}
