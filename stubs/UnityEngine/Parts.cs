// Stand-in for the game engine's API (lights, rendering, audio, physics, cameras), written for this project from
// what src/ calls, so that its components run outside their host; not the engine's code. Nothing is drawn or
// heard: the host reads what was set (AudioSource.Played, a renderer's property block, LineRenderer.Positions).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Light : Behaviour
    {
        public float intensity = 1f;
    }

    public class Material : Object { }

    public static class Shader
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
        public void SetFloat(int nameID, float value) { m_floats[nameID] = value; }
        public float GetFloat(int nameID) => m_floats.TryGetValue(nameID, out float v) ? v : 0f;

        internal void CopyTo(MaterialPropertyBlock dest)
        {
            dest.m_floats.Clear();
            foreach (KeyValuePair<int, float> kv in m_floats) dest.m_floats[kv.Key] = kv.Value;
        }
    }

    public class Renderer : Component
    {
        readonly MaterialPropertyBlock m_block = new MaterialPropertyBlock();
        public bool enabled = true;
        public Material sharedMaterial;

        public void GetPropertyBlock(MaterialPropertyBlock dest) => m_block.CopyTo(dest);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyTo(m_block);
    }

    public class MeshRenderer : Renderer { }
    public class MeshFilter : Component { }

    public enum AudioRolloffMode { Logarithmic }

    public class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = (float)lengthSamples / frequency };
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend;
        public bool playOnAwake = true;
        public AudioRolloffMode rolloffMode;

        // What PlayOneShot played, for the host: clip, volume scale, source volume and pitch.
        public readonly List<(AudioClip clip, float volumeScale, float volume, float pitch)> Played =
            new List<(AudioClip, float, float, float)>();

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) => Played.Add((clip, volumeScale, volume, pitch));
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
    }

    public enum ForceMode { Impulse }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public Vector3 angularVelocity;

        /// <summary>
        /// Torque is divided by mass alone and applied at once whatever the mode, while Unity
        /// scales it by the inverse inertia tensor.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode) { angularVelocity += torque / mass; }
    }

    public class HingeJoint : Component { }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        // Hits the enabled sphere colliders on the mask's layers; a ray starting inside a sphere does not hit it.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default(RaycastHit);
            Vector3 dir = direction.normalized;
            float best = maxDistance;
            bool hit = false;
            foreach (GameObject go in Host.s_objects)
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (SphereCollider sphere in go.m_components.OfType<SphereCollider>())
                {
                    if (!sphere.enabled) continue;
                    Vector3 center = sphere.transform.position;
                    Vector3 toOrigin = origin - center;
                    float c = toOrigin.sqrMagnitude - sphere.radius * sphere.radius;
                    float b = Vector3.Dot(toOrigin, dir);
                    float disc = b * b - c;
                    if (c <= 0f || disc < 0f) continue;
                    float distance = -b - Mathf.Sqrt(disc);
                    if (distance < 0f || distance > best) continue;
                    best = distance;
                    hit = true;
                    hitInfo.point = origin + dir * distance;
                    hitInfo.normal = (hitInfo.point - center).normalized;
                    hitInfo.distance = distance;
                }
            }
            return hit;
        }
    }

    public class LineRenderer : Renderer
    {
        public Material material;
        public bool useWorldSpace;
        public int positionCount;
        public readonly Dictionary<int, Vector3> Positions = new Dictionary<int, Vector3>();
        /// <summary>
        /// Any index is stored here, even one at or beyond positionCount, where Unity reports an
        /// out-of-bounds error.
        /// </summary>
        public void SetPosition(int index, Vector3 position) { Positions[index] = position; }
    }

    public class Camera : Behaviour
    {
        // The first enabled camera.
        public static Camera main => allCameras.FirstOrDefault();
        // Set only while a camera renders, which never happens here.
        public static Camera current => null;
        public static Camera[] allCameras =>
            Host.s_objects.SelectMany(go => go.m_components.OfType<Camera>()).Where(c => c.isActiveAndEnabled).ToArray();
    }
}
