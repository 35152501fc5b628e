// Stand-in for the Unity engine (not the engine): ParticleSystem keeps its module settings (the
// modules are views that write through to the system, as in the engine), its play state and a
// particle count; nothing is simulated or drawn.
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12, Rectangle = 18 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public class ParticleSystem : Component
    {
        internal sealed class State
        {
            public float duration = 5f, startLifetimeMul = 1f, startSpeedMul = 1f, startSizeMul = 1f, gravityMul = 1f, simulationSpeed = 1f;
            public bool loop = true, playOnAwake = true, prewarm;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravity = 0f, startDelay = 0f;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace space;
            public ParticleSystemScalingMode scaling = ParticleSystemScalingMode.Local;

            public bool emissionOn = true;
            public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f;
            public bool shapeOn = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Vector3 shapeScale = Vector3.one, shapePosition;
            public float shapeRadius = 1f, shapeAngle = 25f;
            public bool noiseOn;
            public MinMaxCurve noiseStrength = 1f;
            public float noiseFrequency = 0.5f;
            public bool trailsOn, subOn, lightsOn;
            public float lightsIntensity = 1f, lightsRange = 1f;
            public bool velOn;
            public ParticleSystemSimulationSpace velSpace;
            public MinMaxCurve velX = 0f, velY = 0f, velZ = 0f;

            public State Copy() => (State)MemberwiseClone();
        }

        State s = new State();
        bool playing, paused, started;

        internal override void AfterClone() => s = s.Copy();

        internal override void Registered()
        {
            if (!started) { started = true; playing = s.playOnAwake; }
        }

        public bool isPlaying => playing && !paused;
        public bool isPaused => paused;
        public bool isStopped => !playing && !paused;
        public bool isEmitting => playing && !paused && s.emissionOn;
        /// <summary>
        /// Never raised in this stub, since nothing is emitted; only Clear and Stop with
        /// StopEmittingAndClear change it, setting it to 0, while Unity's count follows the live
        /// particles.
        /// </summary>
        public int particleCount { get; private set; }
        /// <summary>
        /// A plain stored value here that playback never advances, unlike Unity, where time moves
        /// on while the system plays.
        /// </summary>
        public float time { get; set; }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var p in Systems(withChildren))
            {
                p.playing = p.paused = false;
                p.started = true;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.particleCount = 0;
            }
        }

        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var p in Systems(withChildren)) p.particleCount = 0; }

        ParticleSystem[] Systems(bool withChildren) => withChildren && gameObject != null ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public MainModule main => new MainModule(s);
        public EmissionModule emission => new EmissionModule(s);
        public ShapeModule shape => new ShapeModule(s);
        public NoiseModule noise => new NoiseModule(s);
        public TrailModule trails => new TrailModule(s);
        public SubEmittersModule subEmitters => new SubEmittersModule(s);
        public LightsModule lights => new LightsModule(s);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(s);

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set => colorMin = colorMax = value; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct MainModule
        {
            readonly State s;
            internal MainModule(State s) { this.s = s; }
            public float duration { get => s.duration; set => s.duration = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public bool prewarm { get => s.prewarm; set => s.prewarm = value; }
            public MinMaxCurve startDelay { get => s.startDelay; set => s.startDelay = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public float startLifetimeMultiplier { get => s.startLifetimeMul; set => s.startLifetimeMul = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public float startSpeedMultiplier { get => s.startSpeedMul; set => s.startSpeedMul = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public float startSizeMultiplier { get => s.startSizeMul; set => s.startSizeMul = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public MinMaxCurve gravityModifier { get => s.gravity; set => s.gravity = value; }
            public float gravityModifierMultiplier { get => s.gravityMul; set => s.gravityMul = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public float simulationSpeed { get => s.simulationSpeed; set => s.simulationSpeed = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.space; set => s.space = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scaling; set => s.scaling = value; }
        }

        public struct EmissionModule
        {
            readonly State s;
            internal EmissionModule(State s) { this.s = s; }
            public bool enabled { get => s.emissionOn; set => s.emissionOn = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
            public float rateOverTimeMultiplier { get => s.rateOverTime.curveMultiplier; set { var c = s.rateOverTime; c.curveMultiplier = value; s.rateOverTime = c; } }
            public MinMaxCurve rateOverDistance { get => s.rateOverDistance; set => s.rateOverDistance = value; }
        }

        public struct ShapeModule
        {
            readonly State s;
            internal ShapeModule(State s) { this.s = s; }
            public bool enabled { get => s.shapeOn; set => s.shapeOn = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
            public Vector3 position { get => s.shapePosition; set => s.shapePosition = value; }
            public float radius { get => s.shapeRadius; set => s.shapeRadius = value; }
            public float angle { get => s.shapeAngle; set => s.shapeAngle = value; }
        }

        public struct NoiseModule
        {
            readonly State s;
            internal NoiseModule(State s) { this.s = s; }
            public bool enabled { get => s.noiseOn; set => s.noiseOn = value; }
            public MinMaxCurve strength { get => s.noiseStrength; set => s.noiseStrength = value; }
            public float frequency { get => s.noiseFrequency; set => s.noiseFrequency = value; }
        }

        public struct TrailModule
        {
            readonly State s;
            internal TrailModule(State s) { this.s = s; }
            public bool enabled { get => s.trailsOn; set => s.trailsOn = value; }
        }

        public struct SubEmittersModule
        {
            readonly State s;
            internal SubEmittersModule(State s) { this.s = s; }
            public bool enabled { get => s.subOn; set => s.subOn = value; }
            /// <summary>
            /// Always 0 in this stub, unlike Unity, which counts the sub-emitters set on the
            /// module.
            /// </summary>
            public int subEmittersCount => 0;
        }

        public struct LightsModule
        {
            readonly State s;
            internal LightsModule(State s) { this.s = s; }
            public bool enabled { get => s.lightsOn; set => s.lightsOn = value; }
            public float intensityMultiplier { get => s.lightsIntensity; set => s.lightsIntensity = value; }
            public float rangeMultiplier { get => s.lightsRange; set => s.lightsRange = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly State s;
            internal VelocityOverLifetimeModule(State s) { this.s = s; }
            public bool enabled { get => s.velOn; set => s.velOn = value; }
            public ParticleSystemSimulationSpace space { get => s.velSpace; set => s.velSpace = value; }
            public MinMaxCurve x { get => s.velX; set => s.velX = value; }
            public MinMaxCurve y { get => s.velY; set => s.velY = value; }
            public MinMaxCurve z { get => s.velZ; set => s.velZ = value; }
        }
    }
}
