// Stand-ins for Unity's ParticleSystem and ParticleSystemRenderer: particles kept in a plain array.
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        Custom = 2
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        Stretch = 1
    }

    public class ParticleSystem : Component
    {
        private Particle[] particles = new Particle[0];
        private ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
        private Transform customSimulationSpace;

        public int particleCount => particles.Length;

        public MainModule main => new MainModule(this);

        /// <summary>
        /// Copies as many live particles as fit and returns how many were copied.
        /// </summary>
        public int GetParticles(Particle[] buffer)
        {
            int count = Math.Min(buffer.Length, particles.Length);
            Array.Copy(particles, buffer, count);
            return count;
        }

        /// <summary>
        /// Replaces the live particles with the first size entries of the buffer.
        /// </summary>
        public void SetParticles(Particle[] buffer, int size)
        {
            particles = new Particle[size];
            Array.Copy(buffer, particles, size);
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system)
            {
                this.system = system;
            }

            /// <summary>
            /// Has no setter here, so it always reads Local; Unity's can be set.
            /// </summary>
            public ParticleSystemSimulationSpace simulationSpace
            {
                get => system.simulationSpace;
            }

            public Transform customSimulationSpace
            {
                get => system.customSimulationSpace;
                set => system.customSimulationSpace = value;
            }
        }

        public struct Particle
        {
            private Vector3 size;

            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            /// <summary>
            /// Equals velocity in this stub; Unity adds the animated velocity.
            /// </summary>
            public Vector3 totalVelocity => velocity;
            public Color32 startColor { get; set; }
            public uint randomSeed { get; set; }

            public float startSize
            {
                get => size.x;
                set => size = new Vector3(value, value, value);
            }

            public Vector3 startSize3D
            {
                get => size;
                set => size = value;
            }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
    }
}
