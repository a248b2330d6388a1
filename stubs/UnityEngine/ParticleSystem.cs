// Stand-in for the game engine's particle system, written for this project from what src/ calls, so that its
// components run outside their host; not the engine's code. The host adds particles with Emit(count) at the
// system's position; each frame, between Update and LateUpdate, they age, move by their velocity and the dead
// are dropped.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmitting }

    public class ParticleSystem : Component
    {
        public struct Particle
        {
            public Vector3 position, velocity;
            public uint randomSeed;
            public float startLifetime, remainingLifetime, rotation;
        }

        readonly List<Particle> m_particles = new List<Particle>();
        uint m_nextSeed = 1;
        public float startLifetime = 5f;
        public bool isEmitting { get; private set; } = true;
        public int particleCount => m_particles.Count;

        public void Emit(int count)
        {
            for (int i = 0; i < count; i++)
                m_particles.Add(new Particle
                {
                    position = transform.position, randomSeed = m_nextSeed++,
                    startLifetime = startLifetime, remainingLifetime = startLifetime
                });
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { isEmitting = false; }

        public int GetParticles(Particle[] particles)
        {
            int n = System.Math.Min(particles.Length, m_particles.Count);
            m_particles.CopyTo(0, particles, 0, n);
            return n;
        }

        public void SetParticles(Particle[] particles, int size)
        {
            m_particles.Clear();
            for (int i = 0; i < size; i++) m_particles.Add(particles[i]);
        }

        internal void Simulate(float deltaTime)
        {
            for (int i = m_particles.Count - 1; i >= 0; i--)
            {
                Particle p = m_particles[i];
                p.remainingLifetime -= deltaTime;
                p.position += p.velocity * deltaTime;
                if (p.remainingLifetime <= 0f) m_particles.RemoveAt(i);
                else m_particles[i] = p;
            }
        }
    }

    public class ParticleSystemRenderer : Renderer { }
}
