// Stand-in for UnityEngine's ParticleSystem and its renderer (Unity can't be had here): plain settings holders; the module structs write through to their system as in Unity.
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 7, Circle = 10, Edge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient }

    public partial struct MinMaxCurve
    {
        public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
        public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
        /// <summary>
        /// The multiplier is stored in constantMax, so reading constant or constantMax gives it
        /// back; Unity keeps it apart as curveMultiplier.
        /// </summary>
        public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; constantMax = multiplier; this.curve = curve; }
        public ParticleSystemCurveMode mode { get; set; }
        public float constant { get => constantMax; set => constantMin = constantMax = value; }
        public float constantMin { get; set; }
        public float constantMax { get; set; }
        public AnimationCurve curve { get; set; }
        public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
    }

    public partial struct MinMaxGradient
    {
        public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
        public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
        public ParticleSystemGradientMode mode { get; set; }
        public Color color { get; set; }
        public Gradient gradient { get; set; }
        public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
    }

    public sealed partial class ParticleSystem : Component
    {
        internal struct Settings
        {
            public Settings() { }
            public float duration = 5f, gravityModifier, noiseFrequency = 0.5f, shapeAngle = 25f, shapeRadius = 1f, shapeRadiusThickness = 1f;
            public bool loop = true, playOnAwake = true, prewarm, emissionEnabled = true, shapeEnabled = true, colorEnabled, sizeEnabled, noiseEnabled, noiseDamping = true, rotationEnabled;
            public int maxParticles = 1000, noiseOctaves = 1;
            public MinMaxCurve startDelay = 0f, startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, rateOverTime = 10f, size = 1f, noiseStrength = 1f, noiseScroll = 0f, rotationZ = 0f;
            public MinMaxGradient startColor = Color.white, lifetimeColor = Color.white;
            public ParticleSystemSimulationSpace space;
            public ParticleSystemScalingMode scaling = ParticleSystemScalingMode.Local;
            public ParticleSystemStopAction stopAction;
            public ParticleSystemCullingMode culling;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Vector3 shapePosition, shapeRotation, shapeScale = Vector3.one;
        }

        internal Settings s = new Settings();
        private bool playing = true, paused;
        private float playStart, burstTime;
        private int burst;

        // Unity adds the renderer together with the system; here it comes at the first look at the main module.
        public MainModule main
        {
            get
            {
                if (gameObject != null && GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
                return new MainModule(this);
            }
        }
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);

        public bool isPlaying => playing && !paused;
        private bool isEmitting => playing && !paused && s.emissionEnabled;

        // A plain estimate: what was emitted in the last lifetime, capped by maxParticles.
        public int particleCount
        {
            get
            {
                float life = s.startLifetime.constantMax;
                int n = Time.time - burstTime < life ? burst : 0;
                if (isEmitting) n += (int)(s.rateOverTime.constantMax * (s.prewarm ? life : Math.Min(life, Time.time - playStart)));
                return Math.Min(s.maxParticles, n);
            }
        }

        public void Play() => Play(true);
        /// <summary>
        /// withChildren is ignored here, as in Stop and Clear; Unity also acts on child systems
        /// when it is true. playStart is reset only when the system was stopped, so resuming after
        /// Pause keeps the earlier start for the estimate.
        /// </summary>
        public void Play(bool withChildren) { if (!playing) playStart = Time.time; playing = true; paused = false; }
        public void Stop() => Stop(true);
        /// <summary>
        /// After Stop, the estimate drops the rate-driven share at once and keeps only a recent
        /// burst. Unity's Stop lets particles already emitted live out their lifetime.
        /// </summary>
        public void Stop(bool withChildren) { playing = false; paused = false; }
        public void Pause() => paused = true;
        public void Clear() => Clear(true);
        /// <summary>
        /// With prewarm set, the estimate is a full lifetime's worth again right after Clear, while
        /// emission is on; Unity's Clear leaves no particles.
        /// </summary>
        public void Clear(bool withChildren) { burst = 0; playStart = Time.time; }
        /// <summary>
        /// Unity gives each emitted particle its own age, but here the whole burst is timed from
        /// the last Emit. For example, with a lifetime of 5, Emit(5) at t=0 and Emit(3) at t=2 give
        /// a burst of 8 that counts until t=7.
        /// </summary>
        public void Emit(int count) { burst = (Time.time - burstTime < s.startLifetime.constantMax ? burst : 0) + count; burstTime = Time.time; }

        public partial struct MainModule
        {
            private readonly ParticleSystem ps;
            private ref Settings s => ref ps.s;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public float duration { get => s.duration; set => s.duration = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public bool prewarm { get => s.prewarm; set => s.prewarm = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.space; set => s.space = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scaling; set => s.scaling = value; }
            public ParticleSystemStopAction stopAction { get => s.stopAction; set => s.stopAction = value; }
            public ParticleSystemCullingMode cullingMode { get => s.culling; set => s.culling = value; }
            public MinMaxCurve startDelay { get => s.startDelay; set => s.startDelay = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve startRotation { get => s.startRotation; set => s.startRotation = value; }
            /// <summary>
            /// The setter keeps only value.constant, which is constantMax, so a curve or a
            /// two-constant range is lost; Unity keeps the whole MinMaxCurve.
            /// </summary>
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value.constant; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
        }

        public partial struct EmissionModule
        {
            private readonly ParticleSystem ps;
            private ref Settings s => ref ps.s;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        }

        public partial struct ShapeModule
        {
            private readonly ParticleSystem ps;
            private ref Settings s => ref ps.s;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float angle { get => s.shapeAngle; set => s.shapeAngle = value; }
            public float radius { get => s.shapeRadius; set => s.shapeRadius = value; }
            public float radiusThickness { get => s.shapeRadiusThickness; set => s.shapeRadiusThickness = value; }
            public Vector3 position { get => s.shapePosition; set => s.shapePosition = value; }
            public Vector3 rotation { get => s.shapeRotation; set => s.shapeRotation = value; }
            public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
        }

        public partial struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            private ref Settings s => ref ps.s;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.lifetimeColor; set => s.lifetimeColor = value; }
        }

        public partial struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            private ref Settings s => ref ps.s;
            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => s.sizeEnabled; set => s.sizeEnabled = value; }
            public MinMaxCurve size { get => s.size; set => s.size = value; }
        }

        public partial struct NoiseModule
        {
            private readonly ParticleSystem ps;
            private ref Settings s => ref ps.s;
            internal NoiseModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => s.noiseEnabled; set => s.noiseEnabled = value; }
            public MinMaxCurve strength { get => s.noiseStrength; set => s.noiseStrength = value; }
            public float frequency { get => s.noiseFrequency; set => s.noiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => s.noiseScroll; set => s.noiseScroll = value; }
            public bool damping { get => s.noiseDamping; set => s.noiseDamping = value; }
            public int octaveCount { get => s.noiseOctaves; set => s.noiseOctaves = value; }
        }

        public partial struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            private ref Settings s => ref ps.s;
            internal RotationOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => s.rotationEnabled; set => s.rotationEnabled = value; }
            public MinMaxCurve z { get => s.rotationZ; set => s.rotationZ = value; }
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
    }
}
