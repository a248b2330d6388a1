/*
 * Plays a random cooldown clip after a random number of shots from one burst. Update watches the
 * weapon's chamber each frame and counts a shot whenever the round turns spent. Shots more than
 * resetTime apart start a new burst. When the count reaches a threshold drawn from
 * minShots..maxShots, a coroutine waits a random delay and plays one clip. The count and threshold
 * are then redrawn.
 */
using System.Collections;
using UnityEngine;
using FistVR;

public class CooldownSound : MonoBehaviour
{
    public ClosedBoltWeapon weapon; // The weapon to monitor
    public AudioClip[] audioClips; // Sounds to pick from after a burst
    public float volume = 1.0f; // Volume adjustment for the audio playback
    public int minShots = 5; // Minimum shots before sound triggers
    public int maxShots = 10; // Maximum shots before sound triggers
    public float minDelay = 0.5f; // Minimum delay before playing the sound
    public float maxDelay = 2.0f; // Maximum delay before playing the sound
    public float resetTime = 1.5f; // Time before shots count reset

    private AudioSource audioSource; // AudioSource component
    private int shotCounter = 0; // Counter for shots fired
    private float lastShotTime; // Time since last shot was fired
    private bool lastRoundSpent;
    private int nextShotThreshold; // Stores randomized shot count
    private bool isPlayingSound = false; // Prevent continuous playback

    void Start()
    {
        // Ensure weapon is set
        if (weapon == null)
        {
            weapon = GetComponent<ClosedBoltWeapon>();
        }

        if (weapon == null)
        {
            Debug.LogError("CooldownSound: Weapon reference is missing. Attach this script to a ClosedBoltWeapon.");
            return;
        }

        // Get the weapon's existing AudioSource or create a new one
        audioSource = weapon.gameObject.GetComponent<AudioSource>();
        if (audioSource == null)
        {
            audioSource = weapon.gameObject.AddComponent<AudioSource>();
        }

        audioSource.spatialBlend = 1.0f; // 3D sound effect
        audioSource.playOnAwake = false;
        audioSource.rolloffMode = AudioRolloffMode.Logarithmic;

        // Use the weapon's current chamber state as the baseline.
        lastRoundSpent = weapon.Chamber.IsSpent;
        SetNewShotThreshold(); // Set initial shot threshold
    }

    void Update()
    {
        if (weapon == null) return;
        DetectFiring();
    }

    void DetectFiring()
    {
        // A shot is detected when the chambered round turns from not spent to spent.
        if (weapon.Chamber.IsFull && weapon.Chamber.IsSpent && !lastRoundSpent)
        {
            OnWeaponFired();
        }
        lastRoundSpent = weapon.Chamber.IsSpent;
    }

    void OnWeaponFired()
    {
        // Reset shot counter if there's been a significant gap since last shot
        if (Time.time - lastShotTime > resetTime)
        {
            shotCounter = 0;
            SetNewShotThreshold();
        }

        shotCounter++;
        lastShotTime = Time.time;

        if (shotCounter >= nextShotThreshold)
        {
            // The count resets even if the coroutine exits early because a sound is still pending,
            // so that trigger is dropped rather than queued.
            StartCoroutine(PlaySoundWithDelay());
            shotCounter = 0;
            SetNewShotThreshold(); // Set a new randomized shot count
        }
    }

    private IEnumerator PlaySoundWithDelay()
    {
        if (isPlayingSound) yield break;
        isPlayingSound = true;

        float delay = Random.Range(minDelay, maxDelay);
        yield return new WaitForSeconds(delay);

        if (audioClips.Length > 0)
        {
            // Pick a random clip from the array
            int index = Random.Range(0, audioClips.Length);
            audioSource.clip = audioClips[index];
            
            // Play the new clip once
            audioSource.PlayOneShot(audioSource.clip, volume);
            
            // Wait for the audio to finish playing
            yield return new WaitForSeconds(audioSource.clip.length);
        }

        isPlayingSound = false;
    }

    private void SetNewShotThreshold()
    {
        // Random.Range with ints excludes the upper bound, so the +1 makes maxShots reachable. For
        // example, 5 and 10 give a value from 5 to 10.
        nextShotThreshold = Random.Range(minShots, maxShots + 1);
    }
}
