// Stand-in for the Unity engine: Animator, Animation, AnimationClip (they keep parameters; nothing plays).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }
    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand, LeftToes, RightToes, LeftEye, RightEye, Jaw, UpperChest = 54, LastBone = 55 }

    public class Motion : Object { }
    public sealed class AnimationClip : Motion
    {
        public float length { get; set; }
        public float frameRate { get; set; } = 60f;
        public bool legacy { get; set; }
        public WrapMode wrapMode { get; set; }
        public AnimationEvent[] events { get; set; } = new AnimationEvent[0];
        public void AddEvent(AnimationEvent evt) { var l = new List<AnimationEvent>(events) { evt }; events = l.ToArray(); }
    }
    public sealed class AnimationEvent
    {
        public string functionName { get; set; } = "";
        public float time { get; set; }
        public string stringParameter { get; set; } = "";
        public float floatParameter { get; set; }
        public int intParameter { get; set; }
        public Object objectReferenceParameter { get; set; }
    }
    /// <summary>
    /// Always empty here, while Unity lists the clips the controller uses.
    /// </summary>
    public class RuntimeAnimatorController : Object { public AnimationClip[] animationClips => new AnimationClip[0]; }
    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        readonly Dictionary<string, AnimationClip> m_o = new Dictionary<string, AnimationClip>();
        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimationClip this[string name] { get => m_o.TryGetValue(name, out var c) ? c : null; set => m_o[name] = value; }
        public AnimationClip this[AnimationClip clip] { get => clip == null ? null : this[clip.name]; set { if (clip != null) this[clip.name] = value; } }
        public int overridesCount => m_o.Count;
        /// <summary>
        /// Only clears the list in this stub, while Unity fills it with each original clip paired
        /// with its override.
        /// </summary>
        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides) { overrides.Clear(); }
        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides) { foreach (var p in overrides) if (p.Key != null) m_o[p.Key.name] = p.Value; }
    }
    public struct AnimatorStateInfo
    {
        public float normalizedTime => 0f;
        public float length => 0f;
        public int fullPathHash => 0;
        public int shortNameHash => 0;
        public int tagHash => 0;
        public bool loop => false;
        public bool IsName(string name) => false;
        public bool IsTag(string tag) => false;
    }
    public struct AnimatorClipInfo { public AnimationClip clip => null; public float weight => 0f; }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> m_params = new Dictionary<int, object>();
        /// <summary>
        /// A multiply-by-31 hash of the characters, so its numbers need not match Unity's hashes
        /// for the same names.
        /// </summary>
        public static int StringToHash(string name) { unchecked { int h = 0; foreach (var c in name) h = h * 31 + c; return h; } }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public bool isInitialized => true;
        public int layerCount => 1;
        public Vector3 deltaPosition => Vector3.zero;
        public Quaternion deltaRotation => Quaternion.identity;
        public Avatar avatar { get; set; }
        public bool isHuman => false;
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool fireEvents { get; set; } = true;
        public Quaternion bodyRotation { get; set; } = Quaternion.identity;
        public AnimatorControllerParameter[] parameters => new AnimatorControllerParameter[0];
        public int parameterCount => 0;
        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];
        T P<T>(int id) => m_params.TryGetValue(id, out var v) && v is T t ? t : default;
        /// <summary>
        /// Any name or id is stored here, whereas Unity ignores parameters the controller lacks and
        /// logs a warning.
        /// </summary>
        public void SetBool(string name, bool value) => m_params[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => m_params[id] = value;
        public bool GetBool(string name) => P<bool>(StringToHash(name));
        public bool GetBool(int id) => P<bool>(id);
        public void SetFloat(string name, float value) => m_params[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => m_params[id] = value;
        /// <summary>
        /// The damping arguments are ignored and the value is set at once, while Unity moves it
        /// toward the value over dampTime.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public void SetFloat(int id, float value, float dampTime, float deltaTime) => SetFloat(id, value);
        public float GetFloat(string name) => P<float>(StringToHash(name));
        public float GetFloat(int id) => P<float>(id);
        public void SetInteger(string name, int value) => m_params[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => m_params[id] = value;
        public int GetInteger(string name) => P<int>(StringToHash(name));
        public int GetInteger(int id) => P<int>(id);
        public void SetTrigger(string name) => m_params[StringToHash(name)] = true;
        public void SetTrigger(int id) => m_params[id] = true;
        public void ResetTrigger(string name) => m_params.Remove(StringToHash(name));
        public void ResetTrigger(int id) => m_params.Remove(id);
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) { }
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) { }
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity) { }
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) { }
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) { }
        public void Rebind() { }
        public void Update(float deltaTime) { }
        /// <summary>
        /// Always an all-zero state here, so no state name, tag or time ever matches, unlike Unity,
        /// which reports the playing state.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];
        public bool IsInTransition(int layerIndex) => false;
        /// <summary>
        /// Every layer weighs 1 and SetLayerWeight changes nothing here, while Unity keeps weights
        /// for layers above the base.
        /// </summary>
        public float GetLayerWeight(int layerIndex) => 1f;
        public void SetLayerWeight(int layerIndex, float weight) { }
        public int GetLayerIndex(string layerName) => -1;
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
        public bool HasState(int layerIndex, int stateID) => false;
    }
    public sealed class Avatar : Object { public bool isValid => false; public bool isHuman => false; }

    public sealed class Animation : Behaviour, System.Collections.IEnumerable
    {
        public AnimationClip clip { get; set; }
        public bool playAutomatically { get; set; } = true;
        public bool isPlaying => false;
        public bool Play() => false;
        public bool Play(string animation) => false;
        public void Stop() { }
        public void CrossFade(string animation) { }
        public void AddClip(AnimationClip clip, string newName) { }
        /// <summary>
        /// Enumerates nothing here, while Unity yields an AnimationState for each clip.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator() => new object[0].GetEnumerator();
    }
}
