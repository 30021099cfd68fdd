// Stand-in for UnityEngine (no registry serves it): ParticleSystem (settings, play state, particle count by emission rate and lifetime), its modules, ParticleSystemRenderer and enums.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }

    public partial class ParticleSystem : Component
    {
        public partial struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curveMin, curveMax;
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            // lerp picks between min and max (0..1) for the two-value modes
            public float Evaluate(float time, float lerp = 1f)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: return constantMax;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerp);
                    case ParticleSystemCurveMode.Curve: return (curveMax?.Evaluate(time) ?? 0f) * curveMultiplier;
                    default: return Mathf.Lerp(curveMin?.Evaluate(time) ?? 0f, curveMax?.Evaluate(time) ?? 0f, lerp) * curveMultiplier;
                }
            }
            // The "...Multiplier" view: the constant itself in Constant mode, a scale on both values or the curve otherwise.
            internal float Multiplier => mode == ParticleSystemCurveMode.Constant || mode == ParticleSystemCurveMode.TwoConstants ? constantMax : curveMultiplier;
            internal MinMaxCurve WithMultiplier(float m)
            {
                MinMaxCurve c = this;
                if (mode == ParticleSystemCurveMode.Constant) c.constantMin = c.constantMax = m;
                else if (mode == ParticleSystemCurveMode.TwoConstants) { c.constantMin = constantMax != 0 ? constantMin * m / constantMax : m; c.constantMax = m; }
                else c.curveMultiplier = m;
                return c;
            }
        }

        public partial struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMax;
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        // The settings the modules read and write.
        internal float duration = 5f, simulationSpeed = 1f;
        internal bool loop = true, playOnAwake = true;
        internal int maxParticles = 1000;
        internal ParticleSystemSimulationSpace simulationSpace;
        internal MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, rateOverTime = 10f, sizeCurve = 1f, velocityX = 0f, velocityY = 0f;
        internal MinMaxGradient startColor = Color.white, colorGradient = Color.white;
        internal bool emissionEnabled = true, shapeEnabled = true, sizeEnabled, colorEnabled, velocityEnabled;
        internal ParticleSystemSimulationSpace velocitySpace;

        public partial struct MainModule
        {
            internal ParticleSystem ps;
            public float duration
            {
                get => ps.duration;
                set { if (ps.playing) Debug.LogError("Setting the duration while system is still playing is not supported."); else ps.duration = Math.Max(0.05f, value); }
            }
            public bool loop { get => ps.loop; set => ps.loop = value; }
            public int maxParticles { get => ps.maxParticles; set => ps.maxParticles = Math.Max(0, value); }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.simulationSpace; set => ps.simulationSpace = value; }
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
            public MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value; }
            public MinMaxCurve startSpeed { get => ps.startSpeed; set => ps.startSpeed = value; }
            public MinMaxCurve startSize { get => ps.startSize; set => ps.startSize = value; }
            public float startSizeMultiplier { get => ps.startSize.Multiplier; set => ps.startSize = ps.startSize.WithMultiplier(value); }
        }
        public partial struct EmissionModule
        {
            internal ParticleSystem ps;
            public MinMaxCurve rateOverTime { get => ps.rateOverTime; set => ps.rateOverTime = value; }
            public float rateOverTimeMultiplier { get => ps.rateOverTime.Multiplier; set => ps.rateOverTime = ps.rateOverTime.WithMultiplier(value); }
        }
        public partial struct ShapeModule
        {
            internal ParticleSystem ps;
            public bool enabled { get => ps.shapeEnabled; set => ps.shapeEnabled = value; }
        }
        public partial struct SizeOverLifetimeModule
        {
            internal ParticleSystem ps;
            public bool enabled { get => ps.sizeEnabled; set => ps.sizeEnabled = value; }
            public MinMaxCurve size { get => ps.sizeCurve; set => ps.sizeCurve = value; }
        }
        public partial struct ColorOverLifetimeModule
        {
            internal ParticleSystem ps;
            public bool enabled { get => ps.colorEnabled; set => ps.colorEnabled = value; }
            public MinMaxGradient color { get => ps.colorGradient; set => ps.colorGradient = value; }
        }
        public partial struct VelocityOverLifetimeModule
        {
            internal ParticleSystem ps;
            public bool enabled { get => ps.velocityEnabled; set => ps.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => ps.velocitySpace; set => ps.velocitySpace = value; }
            public MinMaxCurve x { get => ps.velocityX; set => ps.velocityX = value; }
            public MinMaxCurve y { get => ps.velocityY; set => ps.velocityY = value; }
        }

        public MainModule main => new MainModule { ps = this };
        public EmissionModule emission => new EmissionModule { ps = this };
        public ShapeModule shape => new ShapeModule { ps = this };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { ps = this };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { ps = this };
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule { ps = this };

        // Play state and live particles (each kept as its age and lifetime).
        internal bool playing, emitting, awakePlayed;
        float clock, emitCarry;
        /// <summary>
        /// Each particle keeps only its age and lifetime. Start speed, size and color, the shape
        /// and the over-lifetime settings are stored but never simulated, unlike Unity, which
        /// moves, sizes and colors every particle.
        /// </summary>
        List<(float age, float life)> particles = new List<(float, float)>();

        void Awake()
        {
            if (!GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>();
        }
        void OnEnable()
        {
            if (playOnAwake && !awakePlayed) { awakePlayed = true; Play(false); }
        }

        ParticleSystem[] Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (ParticleSystem p in Family(withChildren))
            {
                if (!p.playing) { p.clock = 0f; p.emitCarry = 0f; }
                p.playing = p.emitting = true;
                p.awakePlayed = true;
            }
        }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem p in Family(withChildren))
            {
                p.playing = p.emitting = false;
                p.awakePlayed = true;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.particles = new List<(float, float)>();
            }
        }
        public void Emit(int count)
        {
            for (int i = 0; i < count && particles.Count < maxParticles; i++) particles.Add((0f, startLifetime.Evaluate(clock / duration, (float)Random.value)));
        }

        // Ages particles, drops dead ones, and emits by rate while emitting (a one-shot system stops emitting after its duration).
        void Update()
        {
            float dt = Time.deltaTime * simulationSpeed;
            var next = new List<(float, float)>(particles.Count);
            foreach (var p in particles) if (p.age + dt < p.life) next.Add((p.age + dt, p.life));
            particles = next;
            if (!emitting) { if (particles.Count == 0) playing = false; return; }
            clock += dt;
            if (clock >= duration)
            {
                if (loop) clock %= duration;
                else { emitting = false; playing = particles.Count > 0; return; }
            }
            if (emissionEnabled)
            {
                emitCarry += rateOverTime.Evaluate(clock / duration, (float)Random.value) * dt;
                int n = (int)emitCarry;
                emitCarry -= n;
                Emit(n);
            }
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float cameraVelocityScale { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }
}
