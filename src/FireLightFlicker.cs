/*
 * Each frame, sets the light's intensity to BaseIntensity times a smooth Perlin value mapped into
 * FlickerMin..FlickerMax.
 */
using UnityEngine;

public class FireLightFlicker : MonoBehaviour
{
    public Light Light;
    public float BaseIntensity = 1f;
    public float FlickerMin = 1f;
    public float FlickerMax = 1f;
    public float FlickerSpeed = 1f;

    private float noiseOffset;

    void Awake()
    {
        if (Light == null) Light = GetComponent<Light>();
        // A random noise offset keeps several lights from flickering in step.
        noiseOffset = UnityEngine.Random.value * 1000f;
    }

    void Update()
    {
        if (Light == null) return;
        float t = Mathf.PerlinNoise(Time.time * FlickerSpeed + noiseOffset, 0f);
        Light.intensity = BaseIntensity * Mathf.Lerp(FlickerMin, FlickerMax, t);
    }
}
