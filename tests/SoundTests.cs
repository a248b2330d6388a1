/*
 * Tests two sound components against the test host: a cooldown hiss that should follow a burst of
 * shots from a closed-bolt rifle, and a spawn sound that picks a random clip. Weapon builds the
 * rifle inactive, so the CooldownSound's shot count and delay are set before Awake. Shoot then
 * fires, steps one frame, rechambers and lets time pass. Each test checks the plays that an
 * AudioSource records in Played.
 */
using System.IO;
using FistVR;
using UnityEngine;
using Xunit;

public class SoundTests : Scene
{
    /// <summary>
    /// The clip has 1000 samples a second, so it lasts the given number of seconds: 1f gives 1000
    /// samples, or one second.
    /// </summary>
    static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, (int)(seconds * 1000), 1, 1000, false);

    static ClosedBoltWeapon Weapon(int shots, float delay)
    {
        GameObject go = Build("Rifle");
        ClosedBoltWeapon weapon = go.AddComponent<ClosedBoltWeapon>();
        weapon.Chamber = Build("Chamber", go.transform).AddComponent<FVRFireArmChamber>();
        CooldownSound cooldown = go.AddComponent<CooldownSound>();
        cooldown.audioClips = new[] { Clip("hiss", 1f) };
        cooldown.volume = 0.7f;
        // With the bounds equal, the burst size and the delay have only one possible value.
        cooldown.minShots = cooldown.maxShots = shots;
        cooldown.minDelay = cooldown.maxDelay = delay;
        go.SetActive(true);
        // The chamber needs a round before the first Shoot, which asserts that Fire returns true.
        weapon.Chamber.Autochamber(default(FireArmRoundClass));
        Host.Step(Frame);
        return weapon;
    }

    static void Shoot(ClosedBoltWeapon weapon, float then)
    {
        Assert.True(weapon.Chamber.Fire());
        Host.Step(Frame);
        weapon.Chamber.Autochamber(default(FireArmRoundClass));
        Run(then);
    }

    [Fact]
    public void CooldownSound_PlaysOneClipAfterABurst()
    {
        ClosedBoltWeapon weapon = Weapon(3, 0.5f);
        for (int i = 0; i < 3; i++) Shoot(weapon, 0.1f);
        AudioSource source = weapon.GetComponent<AudioSource>();
        Assert.Equal(1f, source.spatialBlend);
        Assert.Empty(source.Played);
        // The last shot was 0.1 s ago, so this brings the quiet time to 0.5 s, which is the
        // configured delay.
        Run(0.4f);
        var played = Assert.Single(source.Played);
        Assert.Equal("hiss", played.clip.name);
        Assert.Equal(0.7f, played.volumeScale);
        // Three more seconds without a shot must not play the hiss again.
        Run(3f);
        Assert.Single(source.Played);
    }

    [Fact]
    public void CooldownSound_GapsPendingSoundsAndMissingWeapon()
    {
        ClosedBoltWeapon weapon = Weapon(3, 0.1f);
        Shoot(weapon, 0.1f);
        // The 2 s pause after the second shot breaks the burst, so three shots in all still play
        // nothing.
        Shoot(weapon, 2f);
        Shoot(weapon, 0.1f);
        Run(1f);
        Assert.Empty(weapon.GetComponent<AudioSource>().Played);

        Host.Reset();
        weapon = Weapon(1, 1f);
        Shoot(weapon, 0.3f);
        // The second shot comes 0.3 s into the 1 s wait, yet only one hiss is expected.
        Shoot(weapon, 3f);
        Assert.Single(weapon.GetComponent<AudioSource>().Played);

        Host.Reset();
        GameObject lone = Build("Lone");
        lone.AddComponent<CooldownSound>().audioClips = new[] { Clip("hiss", 1f) };
        lone.SetActive(true);
        // Console.Error is swapped out to capture the logged message, and finally restores it even
        // when the run throws.
        TextWriter error = System.Console.Error;
        StringWriter log = new StringWriter();
        System.Console.SetError(log);
        try { Run(1f); }
        finally { System.Console.SetError(error); }
        Assert.Contains("CooldownSound", log.ToString());
        // Without a weapon, no AudioSource is added.
        Assert.Null(lone.GetComponent<AudioSource>());
    }

    [Fact]
    public void PlayRandomSoundOnSpawn_PlaysOneClipAtARandomPitch()
    {
        GameObject shot = Build("Shot");
        var sound = shot.AddComponent<PlayRandomSoundOnSpawn>();
        AudioClip[] clips = { Clip("a", 1f), Clip("b", 1f) };
        sound.spawnSounds = clips;
        sound.volume = 0.6f;
        shot.SetActive(true);
        Run(0.5f);
        AudioSource source = shot.GetComponent<AudioSource>();
        Assert.Equal(1f, source.spatialBlend);
        Assert.False(source.playOnAwake);
        var played = Assert.Single(source.Played);
        Assert.Contains(played.clip, clips);
        Assert.Equal(0.6f, played.volume);
        Assert.InRange(played.pitch, 0.9f, 1.1f);
        // Deactivating and reactivating the object counts as a new spawn, so it plays a second
        // time on the same source.
        shot.SetActive(false);
        shot.SetActive(true);
        Run(0.5f);
        Assert.Equal(2, source.Played.Count);
        Assert.Same(source, shot.GetComponent<AudioSource>());

        GameObject silent = Build("Silent");
        // An empty clip array leaves the object without an AudioSource.
        silent.AddComponent<PlayRandomSoundOnSpawn>().spawnSounds = new AudioClip[0];
        silent.SetActive(true);
        Run(0.5f);
        Assert.Null(silent.GetComponent<AudioSource>());
    }
}
