/*
 * Three independent components that act in OnEnable, so they run again whenever the object is
 * re-enabled: one plays a random clip at random pitch, one sets a random yaw and adds an impulse
 * spin, and one stops emission after Delay + Duration seconds.
 */
using UnityEngine;

/// <summary>
/// Small runtime components for spawned shot objects.
/// </summary>
public class PlayRandomSoundOnSpawn : MonoBehaviour {
    public AudioClip[] spawnSounds;
    private AudioSource audioSource;
    public float volume = 1.0f;
    [Header("Pitch Settings")]
    public float minPitch = 0.9f;
    public float maxPitch = 1.1f;

    void OnEnable() {
        // Empty spawnSounds plays nothing; the AudioSource is added once and reused on later
        // enables.
        if (spawnSounds.Length > 0) {
            if (audioSource == null) audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            // Fully 3D, so the sound comes from the object's position.
            audioSource.spatialBlend = 1.0f;
            audioSource.volume = volume;
            AudioClip selectedClip = spawnSounds[Random.Range(0, spawnSounds.Length)];
            audioSource.pitch = Random.Range(minPitch, maxPitch);
            audioSource.PlayOneShot(selectedClip);
        }
    }
}

public class RandomSpinOnSpawn : MonoBehaviour {
    private Rigidbody rb;
    public float spinForce = 0.5f;
    public Vector3 torqueAxis = new Vector3(1, 0, 0);

    void OnEnable() {
        rb = GetComponent<Rigidbody>();
        if (rb != null) {
            transform.rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
            // Torque is applied in world space after the random yaw is set.
            rb.AddTorque(torqueAxis.normalized * spinForce, ForceMode.Impulse);
        }
    }
}

public class SpawnDurationRuntime : MonoBehaviour {
    private ParticleSystem ps;
    public float Delay;
    public float Duration;

    void Awake() {
        ps = GetComponent<ParticleSystem>();
    }

    void OnEnable() {
        // A Duration of zero or less lets emission run on.
        if (Duration > 0f) Invoke("StopEmission", Delay + Duration);
    }

    void StopEmission() {
        // StopEmitting lets particles already alive finish their lifetimes.
        if (ps != null) ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
    }
}
