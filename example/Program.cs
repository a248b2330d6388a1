// The host's part for a short run: builds a flickering light and a burning object from the engine's
// stand-in, steps two seconds of frames and prints, every quarter second, what the components set.
using System;
using UnityEngine;

static class Program
{
    static void Main()
    {
        Host.Reset();

        GameObject fire = new GameObject("Fire");
        fire.SetActive(false);
        Light light = fire.AddComponent<Light>();
        FireLightFlicker flicker = fire.AddComponent<FireLightFlicker>();
        flicker.BaseIntensity = 2f;
        flicker.FlickerMin = 0.6f;
        flicker.FlickerMax = 1.2f;
        flicker.FlickerSpeed = 3f;
        fire.SetActive(true);

        GameObject body = new GameObject("Body");
        body.SetActive(false);
        for (int i = 0; i < 2; i++)
        {
            GameObject part = new GameObject("Part" + i);
            part.transform.SetParent(body.transform);
            part.AddComponent<MeshRenderer>();
        }
        PrisaNorDriver burn = body.AddComponent<PrisaNorDriver>();
        body.SetActive(true);
        burn.BurnOver(1f);

        Console.WriteLine("light range {0:F2}..{1:F2}", flicker.BaseIntensity * flicker.FlickerMin,
            flicker.BaseIntensity * flicker.FlickerMax);
        const int framesPerQuarter = 15;
        for (int frame = 1; frame <= 8 * framesPerQuarter; frame++)
        {
            Host.Step(1f / 60f);
            if (frame % framesPerQuarter != 0) continue;
            Console.WriteLine("t={0:F2}s  light {1:F3}  burn {2:F2}  renderers {3}", Time.time, light.intensity,
                burn.Burn, burn.Renderers[0].enabled && burn.Renderers[1].enabled ? "shown" : "hidden");
        }
    }
}
