// Stand-in for Unity's particle system (UnityEngine.ParticleSystem and its renderer): it keeps
// its settings and the particles emitted into it, so a host can see what an effect would show.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemShapeType { Sphere }

    public enum ParticleSystemSimulationSpace { Local, World }

    public enum ParticleSystemRenderMode { Billboard }

    public sealed class ParticleSystem : Component
    {
        public MainModule main { get; } = new MainModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public bool isPlaying { get; private set; }

        /// <summary>Where each live particle started; never more than main.maxParticles.</summary>
        public List<Vector3> particlePositions { get; } = new List<Vector3>();

        public int particleCount => particlePositions.Count;

        /// <summary>
        /// Here withChildren is ignored and nothing is simulated: only isPlaying is set, whereas
        /// Unity's Play also plays child systems when asked.
        /// </summary>
        public void Play(bool withChildren) => isPlaying = true;

        public void Emit(int count) => Emit(new EmitParams { position = transform.position }, count);

        public void Emit(EmitParams emitParams, int count)
        {
            // These particles never move or expire, so the count only grows until
            // main.maxParticles; in Unity they die after their start lifetime.
            for (var i = 0; i < count && particlePositions.Count < main.maxParticles; i++) particlePositions.Add(emitParams.position);
        }

        public sealed class MainModule
        {
            public float duration = 5f;
            public bool loop = true;
            public bool playOnAwake = true;
            public ParticleSystemSimulationSpace simulationSpace;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public MinMaxCurve startSize = 1f;
            public Color startColor = Color.white;
            public MinMaxCurve gravityModifier = 0f;
            public int maxParticles = 1000;
        }

        public sealed class ShapeModule
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType;
            public float radius = 1f;
            public float radiusThickness = 1f;
        }

        public sealed class EmissionModule
        {
            public bool enabled = true;
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) : this(constant, constant)
            {
            }

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
            }

            public float constantMin;
            public float constantMax;

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct EmitParams
        {
            public Vector3 position;
            public Vector3 velocity;
        }
    }

    public sealed class ParticleSystemRenderer : Component
    {
        public ParticleSystemRenderMode renderMode;
        public Material sharedMaterial;
    }
}
