// Stand-in for the Unity engine: ParticleSystem and its modules (they keep what is set; nothing is simulated).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemMeshShapeType { Vertex, Edge, Triangle }
    public enum ParticleSystemAnimationMode { Grid, Sprites }
    public enum ParticleSystemAnimationTimeMode { Lifetime, Speed, FPS }
    public enum ParticleSystemAnimationType { WholeSheet, SingleRow }
    public enum ParticleSystemCustomData { Custom1, Custom2 }
    public enum ParticleSystemCustomDataMode { Disabled, Vector, Color }
    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront }

    public sealed class ParticleSystem : Component
    {
        readonly Dictionary<string, Dictionary<string, object>> m_store = new Dictionary<string, Dictionary<string, object>>();
        Dictionary<string, object> Store(string n) { if (!m_store.TryGetValue(n, out var d)) m_store[n] = d = new Dictionary<string, object>(); return d; }
        internal override Object CloneObject(Transform parent)
        {
            var c = (ParticleSystem)base.CloneObject(parent);
            var f = typeof(ParticleSystem).GetField("m_store", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var copy = new Dictionary<string, Dictionary<string, object>>();
            foreach (var p in m_store) copy[p.Key] = new Dictionary<string, object>(p.Value);
            f.SetValue(c, copy);
            return c;
        }
        public MainModule main => new MainModule { s = Store("main") };
        public EmissionModule emission => new EmissionModule { s = Store("emission") };
        public ShapeModule shape => new ShapeModule { s = Store("shape") };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { s = Store("colorOverLifetime") };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { s = Store("sizeOverLifetime") };
        public NoiseModule noise => new NoiseModule { s = Store("noise") };
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule { s = Store("velocityOverLifetime") };
        public CollisionModule collision => new CollisionModule { s = Store("collision") };
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule { s = Store("colorBySpeed") };
        public ExternalForcesModule externalForces => new ExternalForcesModule { s = Store("externalForces") };
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule { s = Store("forceOverLifetime") };
        public InheritVelocityModule inheritVelocity => new InheritVelocityModule { s = Store("inheritVelocity") };
        public LightsModule lights => new LightsModule { s = Store("lights") };
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule { s = Store("limitVelocityOverLifetime") };
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule { s = Store("rotationOverLifetime") };
        public SubEmittersModule subEmitters => new SubEmittersModule { s = Store("subEmitters") };
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule { s = Store("textureSheetAnimation") };
        public TrailModule trails => new TrailModule { s = Store("trails") };
        public TriggerModule trigger => new TriggerModule { s = Store("trigger") };
        public CustomDataModule customData => new CustomDataModule { s = Store("customData") };
        /// <summary>
        /// Playback state is fixed here. The system never reads as playing or emitting and always
        /// holds no particles, even with playOnAwake set, unlike Unity.
        /// </summary>
        public bool isPlaying => false;
        public bool isEmitting => false;
        public bool isStopped => true;
        public bool isPaused => false;
        public int particleCount => 0;
        /// <summary>
        /// time is a plain stored value that nothing advances. In Unity it follows the playback
        /// position.
        /// </summary>
        public float time { get; set; }
        public uint randomSeed { get; set; }
        public bool useAutoRandomSeed { get; set; } = true;
        /// <summary>
        /// Play, Stop, Pause, Clear and Emit do nothing in this stub, so none of them changes the
        /// fixed playback state. In Unity they drive the simulation.
        /// </summary>
        public void Play() { }
        public void Play(bool withChildren) { }
        public void Stop() { }
        public void Stop(bool withChildren) { }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }
        public void Pause() { }
        public void Pause(bool withChildren) { }
        public void Clear() { }
        public void Clear(bool withChildren) { }
        public void Emit(int count) { }
        public void Emit(EmitParams emitParams, int count) { }
        /// <summary>
        /// Simulate does no work here. In Unity it advances the system by the given time.
        /// </summary>
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true) { }
        /// <summary>
        /// Always false, even right after Play. Unity reports true while the system is emitting or
        /// has live particles.
        /// </summary>
        public bool IsAlive() => false;
        public bool IsAlive(bool withChildren) => false;
        /// <summary>
        /// Leaves the array untouched and returns 0. Unity copies out the live particles and
        /// returns how many it copied.
        /// </summary>
        public int GetParticles(Particle[] particles) => 0;
        public int GetParticles(Particle[] particles, int size) => 0;
        /// <summary>
        /// Particles passed in are dropped. Unity replaces the system's particles with them.
        /// </summary>
        public void SetParticles(Particle[] particles) { }
        public void SetParticles(Particle[] particles, int size) { }

        public struct MainModule
        {
            internal Dictionary<string, object> s;
            T G<T>(string n, T d) => s != null && s.TryGetValue(n, out var v) ? (T)v : d;
            void S(string n, object v) { if (s != null) s[n] = v; }
            public float duration { get => G<float>("duration", 5f); set => S("duration", value); }
            public bool loop { get => G<bool>("loop", true); set => S("loop", value); }
            public bool prewarm { get => G<bool>("prewarm", false); set => S("prewarm", value); }
            public MinMaxCurve startDelay { get => G<MinMaxCurve>("startDelay", 0f); set => S("startDelay", value); }
            public MinMaxCurve startLifetime { get => G<MinMaxCurve>("startLifetime", 5f); set => S("startLifetime", value); }
            /// <summary>
            /// Each multiplier is stored apart from its curve, so with defaults startLifetime reads
            /// 5 while startLifetimeMultiplier reads 1, and setting one leaves the other alone. In
            /// Unity the multiplier is tied to its curve and, for a constant curve, reads and
            /// writes that constant.
            /// </summary>
            public float startLifetimeMultiplier { get => G<float>("startLifetimeMultiplier", 1f); set => S("startLifetimeMultiplier", value); }
            public MinMaxCurve startSpeed { get => G<MinMaxCurve>("startSpeed", 5f); set => S("startSpeed", value); }
            public float startSpeedMultiplier { get => G<float>("startSpeedMultiplier", 1f); set => S("startSpeedMultiplier", value); }
            public MinMaxCurve startSize { get => G<MinMaxCurve>("startSize", 1f); set => S("startSize", value); }
            public float startSizeMultiplier { get => G<float>("startSizeMultiplier", 1f); set => S("startSizeMultiplier", value); }
            public bool startSize3D { get => G<bool>("startSize3D", false); set => S("startSize3D", value); }
            public MinMaxCurve startRotation { get => G<MinMaxCurve>("startRotation", 0f); set => S("startRotation", value); }
            public float startRotationMultiplier { get => G<float>("startRotationMultiplier", 1f); set => S("startRotationMultiplier", value); }
            public MinMaxGradient startColor { get => G<MinMaxGradient>("startColor", Color.white); set => S("startColor", value); }
            public MinMaxCurve gravityModifier { get => G<MinMaxCurve>("gravityModifier", 0f); set => S("gravityModifier", value); }
            public float gravityModifierMultiplier { get => G<float>("gravityModifierMultiplier", 1f); set => S("gravityModifierMultiplier", value); }
            public ParticleSystemSimulationSpace simulationSpace { get => G<ParticleSystemSimulationSpace>("simulationSpace", ParticleSystemSimulationSpace.Local); set => S("simulationSpace", value); }
            public Transform customSimulationSpace { get => G<Transform>("customSimulationSpace", null); set => S("customSimulationSpace", value); }
            public float simulationSpeed { get => G<float>("simulationSpeed", 1f); set => S("simulationSpeed", value); }
            public ParticleSystemScalingMode scalingMode { get => G<ParticleSystemScalingMode>("scalingMode", ParticleSystemScalingMode.Local); set => S("scalingMode", value); }
            public bool playOnAwake { get => G<bool>("playOnAwake", true); set => S("playOnAwake", value); }
            public int maxParticles { get => G<int>("maxParticles", 1000); set => S("maxParticles", value); }
            public ParticleSystemStopAction stopAction { get => G<ParticleSystemStopAction>("stopAction", ParticleSystemStopAction.None); set => S("stopAction", value); }
            public bool useUnscaledTime { get => G<bool>("useUnscaledTime", false); set => S("useUnscaledTime", value); }
            public float startSizeXMultiplier { get => G<float>("startSizeXMultiplier", 1f); set => S("startSizeXMultiplier", value); }
            public float startSizeYMultiplier { get => G<float>("startSizeYMultiplier", 1f); set => S("startSizeYMultiplier", value); }
            public float startSizeZMultiplier { get => G<float>("startSizeZMultiplier", 1f); set => S("startSizeZMultiplier", value); }
            public MinMaxCurve startSizeX { get => G<MinMaxCurve>("startSizeX", 1f); set => S("startSizeX", value); }
            public MinMaxCurve startSizeY { get => G<MinMaxCurve>("startSizeY", 1f); set => S("startSizeY", value); }
            public MinMaxCurve startSizeZ { get => G<MinMaxCurve>("startSizeZ", 1f); set => S("startSizeZ", value); }
        }
        public struct EmissionModule
        {
            internal Dictionary<string, object> s;
            T G<T>(string n, T d) => s != null && s.TryGetValue(n, out var v) ? (T)v : d;
            void S(string n, object v) { if (s != null) s[n] = v; }
            public bool enabled { get => G<bool>("enabled", true); set => S("enabled", value); }
            public MinMaxCurve rateOverTime { get => G<MinMaxCurve>("rateOverTime", 10f); set => S("rateOverTime", value); }
            /// <summary>
            /// As in the main module, rateOverTimeMultiplier reads 1 while rateOverTime defaults to
            /// 10, and the two never affect each other, unlike Unity.
            /// </summary>
            public float rateOverTimeMultiplier { get => G<float>("rateOverTimeMultiplier", 1f); set => S("rateOverTimeMultiplier", value); }
            public MinMaxCurve rateOverDistance { get => G<MinMaxCurve>("rateOverDistance", 0f); set => S("rateOverDistance", value); }
            public float rateOverDistanceMultiplier { get => G<float>("rateOverDistanceMultiplier", 1f); set => S("rateOverDistanceMultiplier", value); }
            /// <summary>
            /// burstCount is only what was last assigned to it, and SetBursts leaves it unchanged.
            /// In Unity it always equals the number of bursts set.
            /// </summary>
            public int burstCount { get => G<int>("burstCount", 0); set => S("burstCount", value); }
            public void SetBursts(Burst[] bursts) => S("bursts", bursts);
            /// <summary>
            /// SetBurst drops its burst, and GetBurst returns a default Burst for any index. Unity
            /// writes and reads the burst at that index.
            /// </summary>
            public void SetBurst(int index, Burst burst) { }
            public Burst GetBurst(int index) => default;
        }
        public struct ShapeModule
        {
            internal Dictionary<string, object> s;
            T G<T>(string n, T d) => s != null && s.TryGetValue(n, out var v) ? (T)v : d;
            void S(string n, object v) { if (s != null) s[n] = v; }
            public bool enabled { get => G<bool>("enabled", true); set => S("enabled", value); }
            public ParticleSystemShapeType shapeType { get => G<ParticleSystemShapeType>("shapeType", ParticleSystemShapeType.Cone); set => S("shapeType", value); }
            public float radius { get => G<float>("radius", 1f); set => S("radius", value); }
            public float radiusThickness { get => G<float>("radiusThickness", 1f); set => S("radiusThickness", value); }
            public float angle { get => G<float>("angle", 25f); set => S("angle", value); }
            public float arc { get => G<float>("arc", 360f); set => S("arc", value); }
            public float length { get => G<float>("length", 5f); set => S("length", value); }
            public Vector3 position { get => G<Vector3>("position", Vector3.zero); set => S("position", value); }
            public Vector3 rotation { get => G<Vector3>("rotation", Vector3.zero); set => S("rotation", value); }
            public Vector3 scale { get => G<Vector3>("scale", Vector3.one); set => S("scale", value); }
            public Vector3 boxThickness { get => G<Vector3>("boxThickness", Vector3.zero); set => S("boxThickness", value); }
            public Mesh mesh { get => G<Mesh>("mesh", null); set => S("mesh", value); }
            public MeshRenderer meshRenderer { get => G<MeshRenderer>("meshRenderer", null); set => S("meshRenderer", value); }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => G<SkinnedMeshRenderer>("skinnedMeshRenderer", null); set => S("skinnedMeshRenderer", value); }
            public bool alignToDirection { get => G<bool>("alignToDirection", false); set => S("alignToDirection", value); }
            public float randomDirectionAmount { get => G<float>("randomDirectionAmount", 0f); set => S("randomDirectionAmount", value); }
            public float sphericalDirectionAmount { get => G<float>("sphericalDirectionAmount", 0f); set => S("sphericalDirectionAmount", value); }
            public float donutRadius { get => G<float>("donutRadius", 0.2f); set => S("donutRadius", value); }
            public ParticleSystemMeshShapeType meshShapeType { get => G<ParticleSystemMeshShapeType>("meshShapeType", ParticleSystemMeshShapeType.Vertex); set => S("meshShapeType", value); }
        }
        public struct ColorOverLifetimeModule
        {
            internal Dictionary<string, object> s;
            T G<T>(string n, T d) => s != null && s.TryGetValue(n, out var v) ? (T)v : d;
            void S(string n, object v) { if (s != null) s[n] = v; }
            public bool enabled { get => G<bool>("enabled", false); set => S("enabled", value); }
            public MinMaxGradient color { get => G<MinMaxGradient>("color", Color.white); set => S("color", value); }
        }
        public struct SizeOverLifetimeModule
        {
            internal Dictionary<string, object> s;
            T G<T>(string n, T d) => s != null && s.TryGetValue(n, out var v) ? (T)v : d;
            void S(string n, object v) { if (s != null) s[n] = v; }
            public bool enabled { get => G<bool>("enabled", false); set => S("enabled", value); }
            public MinMaxCurve size { get => G<MinMaxCurve>("size", 1f); set => S("size", value); }
            public float sizeMultiplier { get => G<float>("sizeMultiplier", 1f); set => S("sizeMultiplier", value); }
            public bool separateAxes { get => G<bool>("separateAxes", false); set => S("separateAxes", value); }
        }
        public struct NoiseModule
        {
            internal Dictionary<string, object> s;
            T G<T>(string n, T d) => s != null && s.TryGetValue(n, out var v) ? (T)v : d;
            void S(string n, object v) { if (s != null) s[n] = v; }
            public bool enabled { get => G<bool>("enabled", false); set => S("enabled", value); }
            public MinMaxCurve strength { get => G<MinMaxCurve>("strength", 1f); set => S("strength", value); }
            public float strengthMultiplier { get => G<float>("strengthMultiplier", 1f); set => S("strengthMultiplier", value); }
            public float frequency { get => G<float>("frequency", 0.5f); set => S("frequency", value); }
            public MinMaxCurve scrollSpeed { get => G<MinMaxCurve>("scrollSpeed", 0f); set => S("scrollSpeed", value); }
            public int octaveCount { get => G<int>("octaveCount", 1); set => S("octaveCount", value); }
            public bool damping { get => G<bool>("damping", true); set => S("damping", value); }
            public bool separateAxes { get => G<bool>("separateAxes", false); set => S("separateAxes", value); }
            public float strengthXMultiplier { get => G<float>("strengthXMultiplier", 1f); set => S("strengthXMultiplier", value); }
            public float strengthYMultiplier { get => G<float>("strengthYMultiplier", 1f); set => S("strengthYMultiplier", value); }
            public float strengthZMultiplier { get => G<float>("strengthZMultiplier", 1f); set => S("strengthZMultiplier", value); }
        }
        public struct VelocityOverLifetimeModule
        {
            internal Dictionary<string, object> s;
            T G<T>(string n, T d) => s != null && s.TryGetValue(n, out var v) ? (T)v : d;
            void S(string n, object v) { if (s != null) s[n] = v; }
            public bool enabled { get => G<bool>("enabled", false); set => S("enabled", value); }
            public MinMaxCurve x { get => G<MinMaxCurve>("x", 0f); set => S("x", value); }
            public MinMaxCurve y { get => G<MinMaxCurve>("y", 0f); set => S("y", value); }
            public MinMaxCurve z { get => G<MinMaxCurve>("z", 0f); set => S("z", value); }
            public MinMaxCurve speedModifier { get => G<MinMaxCurve>("speedModifier", 1f); set => S("speedModifier", value); }
            public MinMaxCurve radial { get => G<MinMaxCurve>("radial", 0f); set => S("radial", value); }
            public MinMaxCurve orbitalY { get => G<MinMaxCurve>("orbitalY", 0f); set => S("orbitalY", value); }
            public ParticleSystemSimulationSpace space { get => G<ParticleSystemSimulationSpace>("space", ParticleSystemSimulationSpace.Local); set => S("space", value); }
            public float orbitalOffsetXMultiplier { get => G<float>("orbitalOffsetXMultiplier", 0f); set => S("orbitalOffsetXMultiplier", value); }
            public float orbitalOffsetYMultiplier { get => G<float>("orbitalOffsetYMultiplier", 0f); set => S("orbitalOffsetYMultiplier", value); }
            public float orbitalOffsetZMultiplier { get => G<float>("orbitalOffsetZMultiplier", 0f); set => S("orbitalOffsetZMultiplier", value); }
            public MinMaxCurve orbitalX { get => G<MinMaxCurve>("orbitalX", 0f); set => S("orbitalX", value); }
            public MinMaxCurve orbitalZ { get => G<MinMaxCurve>("orbitalZ", 0f); set => S("orbitalZ", value); }
            public float radialMultiplier { get => G<float>("radialMultiplier", 1f); set => S("radialMultiplier", value); }
            public float xMultiplier { get => G<float>("xMultiplier", 1f); set => S("xMultiplier", value); }
            public float yMultiplier { get => G<float>("yMultiplier", 1f); set => S("yMultiplier", value); }
            public float zMultiplier { get => G<float>("zMultiplier", 1f); set => S("zMultiplier", value); }
        }

        public struct CollisionModule
        {
            internal Dictionary<string, object> s;
            T G<T>(string n, T d) => s != null && s.TryGetValue(n, out var v) ? (T)v : d;
            void S(string n, object v) { if (s != null) s[n] = v; }
            public bool enabled { get => G<bool>("enabled", false); set => S("enabled", value); }
        }
        public struct ColorBySpeedModule
        {
            internal Dictionary<string, object> s;
            T G<T>(string n, T d) => s != null && s.TryGetValue(n, out var v) ? (T)v : d;
            void S(string n, object v) { if (s != null) s[n] = v; }
            public bool enabled { get => G<bool>("enabled", false); set => S("enabled", value); }
            public MinMaxGradient color { get => G<MinMaxGradient>("color", Color.white); set => S("color", value); }
        }
        public struct ExternalForcesModule
        {
            internal Dictionary<string, object> s;
            T G<T>(string n, T d) => s != null && s.TryGetValue(n, out var v) ? (T)v : d;
            void S(string n, object v) { if (s != null) s[n] = v; }
            public bool enabled { get => G<bool>("enabled", false); set => S("enabled", value); }
        }
        public struct ForceOverLifetimeModule
        {
            internal Dictionary<string, object> s;
            T G<T>(string n, T d) => s != null && s.TryGetValue(n, out var v) ? (T)v : d;
            void S(string n, object v) { if (s != null) s[n] = v; }
            public bool enabled { get => G<bool>("enabled", false); set => S("enabled", value); }
            public MinMaxCurve x { get => G<MinMaxCurve>("x", 0f); set => S("x", value); }
            public MinMaxCurve y { get => G<MinMaxCurve>("y", 0f); set => S("y", value); }
            public MinMaxCurve z { get => G<MinMaxCurve>("z", 0f); set => S("z", value); }
            public float xMultiplier { get => G<float>("xMultiplier", 1f); set => S("xMultiplier", value); }
            public float yMultiplier { get => G<float>("yMultiplier", 1f); set => S("yMultiplier", value); }
            public float zMultiplier { get => G<float>("zMultiplier", 1f); set => S("zMultiplier", value); }
            public ParticleSystemSimulationSpace space { get => G<ParticleSystemSimulationSpace>("space", ParticleSystemSimulationSpace.Local); set => S("space", value); }
        }
        public struct InheritVelocityModule
        {
            internal Dictionary<string, object> s;
            T G<T>(string n, T d) => s != null && s.TryGetValue(n, out var v) ? (T)v : d;
            void S(string n, object v) { if (s != null) s[n] = v; }
            public bool enabled { get => G<bool>("enabled", false); set => S("enabled", value); }
        }
        public struct LightsModule
        {
            internal Dictionary<string, object> s;
            T G<T>(string n, T d) => s != null && s.TryGetValue(n, out var v) ? (T)v : d;
            void S(string n, object v) { if (s != null) s[n] = v; }
            public bool enabled { get => G<bool>("enabled", false); set => S("enabled", value); }
        }
        public struct LimitVelocityOverLifetimeModule
        {
            internal Dictionary<string, object> s;
            T G<T>(string n, T d) => s != null && s.TryGetValue(n, out var v) ? (T)v : d;
            void S(string n, object v) { if (s != null) s[n] = v; }
            public bool enabled { get => G<bool>("enabled", false); set => S("enabled", value); }
            public MinMaxCurve limit { get => G<MinMaxCurve>("limit", 1f); set => S("limit", value); }
            public float limitMultiplier { get => G<float>("limitMultiplier", 1f); set => S("limitMultiplier", value); }
            public float limitXMultiplier { get => G<float>("limitXMultiplier", 1f); set => S("limitXMultiplier", value); }
            public float limitYMultiplier { get => G<float>("limitYMultiplier", 1f); set => S("limitYMultiplier", value); }
            public float limitZMultiplier { get => G<float>("limitZMultiplier", 1f); set => S("limitZMultiplier", value); }
            public float dampen { get => G<float>("dampen", 0f); set => S("dampen", value); }
            public float dragMultiplier { get => G<float>("dragMultiplier", 0f); set => S("dragMultiplier", value); }
            public bool multiplyDragByParticleSize { get => G<bool>("multiplyDragByParticleSize", false); set => S("multiplyDragByParticleSize", value); }
            public bool multiplyDragByParticleVelocity { get => G<bool>("multiplyDragByParticleVelocity", false); set => S("multiplyDragByParticleVelocity", value); }
        }
        public struct RotationOverLifetimeModule
        {
            internal Dictionary<string, object> s;
            T G<T>(string n, T d) => s != null && s.TryGetValue(n, out var v) ? (T)v : d;
            void S(string n, object v) { if (s != null) s[n] = v; }
            public bool enabled { get => G<bool>("enabled", false); set => S("enabled", value); }
            public MinMaxCurve x { get => G<MinMaxCurve>("x", 0f); set => S("x", value); }
            public MinMaxCurve y { get => G<MinMaxCurve>("y", 0f); set => S("y", value); }
            public MinMaxCurve z { get => G<MinMaxCurve>("z", 0f); set => S("z", value); }
            public float zMultiplier { get => G<float>("zMultiplier", 1f); set => S("zMultiplier", value); }
        }
        public struct SubEmittersModule
        {
            internal Dictionary<string, object> s;
            T G<T>(string n, T d) => s != null && s.TryGetValue(n, out var v) ? (T)v : d;
            void S(string n, object v) { if (s != null) s[n] = v; }
            public bool enabled { get => G<bool>("enabled", false); set => S("enabled", value); }
        }
        public struct TextureSheetAnimationModule
        {
            internal Dictionary<string, object> s;
            T G<T>(string n, T d) => s != null && s.TryGetValue(n, out var v) ? (T)v : d;
            void S(string n, object v) { if (s != null) s[n] = v; }
            public bool enabled { get => G<bool>("enabled", false); set => S("enabled", value); }
            public int numTilesX { get => G<int>("numTilesX", 1); set => S("numTilesX", value); }
            public int numTilesY { get => G<int>("numTilesY", 1); set => S("numTilesY", value); }
            public ParticleSystemAnimationMode mode { get => G<ParticleSystemAnimationMode>("mode", ParticleSystemAnimationMode.Grid); set => S("mode", value); }
            public ParticleSystemAnimationTimeMode timeMode { get => G<ParticleSystemAnimationTimeMode>("timeMode", ParticleSystemAnimationTimeMode.Lifetime); set => S("timeMode", value); }
            public ParticleSystemAnimationType animation { get => G<ParticleSystemAnimationType>("animation", ParticleSystemAnimationType.WholeSheet); set => S("animation", value); }
            public MinMaxCurve frameOverTime { get => G<MinMaxCurve>("frameOverTime", 0f); set => S("frameOverTime", value); }
            public MinMaxCurve startFrame { get => G<MinMaxCurve>("startFrame", 0f); set => S("startFrame", value); }
            public int cycleCount { get => G<int>("cycleCount", 1); set => S("cycleCount", value); }
        }
        public struct TrailModule
        {
            internal Dictionary<string, object> s;
            T G<T>(string n, T d) => s != null && s.TryGetValue(n, out var v) ? (T)v : d;
            void S(string n, object v) { if (s != null) s[n] = v; }
            public bool enabled { get => G<bool>("enabled", false); set => S("enabled", value); }
            public MinMaxGradient colorOverLifetime { get => G<MinMaxGradient>("colorOverLifetime", Color.white); set => S("colorOverLifetime", value); }
            public MinMaxGradient colorOverTrail { get => G<MinMaxGradient>("colorOverTrail", Color.white); set => S("colorOverTrail", value); }
            public MinMaxCurve lifetime { get => G<MinMaxCurve>("lifetime", 1f); set => S("lifetime", value); }
            public MinMaxCurve widthOverTrail { get => G<MinMaxCurve>("widthOverTrail", 1f); set => S("widthOverTrail", value); }
            public float ratio { get => G<float>("ratio", 1f); set => S("ratio", value); }
        }
        public struct TriggerModule
        {
            internal Dictionary<string, object> s;
            T G<T>(string n, T d) => s != null && s.TryGetValue(n, out var v) ? (T)v : d;
            void S(string n, object v) { if (s != null) s[n] = v; }
            public bool enabled { get => G<bool>("enabled", false); set => S("enabled", value); }
        }
        public struct CustomDataModule
        {
            internal Dictionary<string, object> s;
            T G<T>(string n, T d) => s != null && s.TryGetValue(n, out var v) ? (T)v : d;
            void S(string n, object v) { if (s != null) s[n] = v; }
            public bool enabled { get => G<bool>("enabled", false); set => S("enabled", value); }
            public void SetMode(ParticleSystemCustomData stream, ParticleSystemCustomDataMode mode) => S("mode" + stream, mode);
            public ParticleSystemCustomDataMode GetMode(ParticleSystemCustomData stream) => G("mode" + stream, ParticleSystemCustomDataMode.Disabled);
            public void SetColor(ParticleSystemCustomData stream, MinMaxGradient gradient) => S("color" + stream, gradient);
            public MinMaxGradient GetColor(ParticleSystemCustomData stream) => G("color" + stream, new MinMaxGradient(Color.white));
            public void SetVector(ParticleSystemCustomData stream, int component, MinMaxCurve curve) => S("vec" + stream + component, curve);
            public MinMaxCurve GetVector(ParticleSystemCustomData stream, int component) => G("vec" + stream + component, new MinMaxCurve(0f));
            public void SetVectorComponentCount(ParticleSystemCustomData stream, int count) => S("n" + stream, count);
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; }
            public float Evaluate(float time) => Evaluate(time, 1f);
            public float Evaluate(float time, float lerpFactor) => mode switch
            {
                ParticleSystemCurveMode.Constant => constantMax,
                ParticleSystemCurveMode.TwoConstants => Mathf.Lerp(constantMin, constantMax, lerpFactor),
                ParticleSystemCurveMode.Curve => (curveMax?.Evaluate(time) ?? 0f) * curveMultiplier,
                _ => Mathf.Lerp(curveMin?.Evaluate(time) ?? 0f, curveMax?.Evaluate(time) ?? 0f, lerpFactor) * curveMultiplier,
            };
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public Color Evaluate(float time) => Evaluate(time, 1f);
            public Color Evaluate(float time, float lerpFactor) => mode switch
            {
                ParticleSystemGradientMode.Color => colorMax,
                ParticleSystemGradientMode.TwoColors => Color.Lerp(colorMin, colorMax, lerpFactor),
                ParticleSystemGradientMode.Gradient => gradientMax?.Evaluate(time) ?? Color.white,
                _ => Color.Lerp(gradientMin?.Evaluate(time) ?? Color.white, gradientMax?.Evaluate(time) ?? Color.white, lerpFactor),
            };
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public short minCount { get; set; }
            public short maxCount { get; set; }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
            public float probability { get; set; }
            public Burst(float _time, short _count) : this() { time = _time; count = _count; minCount = maxCount = _count; cycleCount = 1; probability = 1f; }
            public Burst(float _time, short _minCount, short _maxCount) : this() { time = _time; count = new MinMaxCurve(_minCount, _maxCount); minCount = _minCount; maxCount = _maxCount; cycleCount = 1; probability = 1f; }
            public Burst(float _time, short _minCount, short _maxCount, int _cycleCount, float _repeatInterval) : this(_time, _minCount, _maxCount) { cycleCount = _cycleCount; repeatInterval = _repeatInterval; }
            public Burst(float _time, MinMaxCurve _count) : this() { time = _time; count = _count; cycleCount = 1; probability = 1f; }
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            /// <summary>
            /// Returns startSize unchanged, ignoring the size-over-lifetime settings that Unity
            /// applies to the current size.
            /// </summary>
            public float GetCurrentSize(ParticleSystem system) => startSize;
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public bool applyShapeToPosition { get; set; }
            public float rotation { get; set; }
            public float angularVelocity { get; set; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float cameraVelocityScale { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float sortingFudge { get; set; }
        public Vector3 pivot { get; set; }
        /// <summary>
        /// This is an int here, whereas Unity types this property as ParticleSystemRenderSpace.
        /// </summary>
        public int alignment { get; set; }
    }
}
