/*
 * Tests several effect behaviours by building small scenes with the Scene helpers and setting each
 * component's fields before activation. They then advance simulated time with Run or Host.Step.
 * They check renaming at wake and after a delay, grouped random activation over many seeded draws,
 * and light flicker sampled over sixty frames. They also check when particle emission stops, and
 * how the burn driver writes its erosion value into renderer property blocks, including in edit
 * mode.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class EffectTests : Scene
{
    /// <summary>
    /// The collider child is deactivated before the behaviour is added and the root activated, and
    /// it comes first in the returned array.
    /// </summary>
    static GameObject[] RenamerScene<T>(out GameObject root) where T : MonoBehaviour, new()
    {
        root = Build("Shot");
        GameObject hidden = Build("Pellet", root.transform);
        hidden.AddComponent<SphereCollider>();
        hidden.SetActive(false);
        GameObject plain = Build("Wad", root.transform);
        root.AddComponent<T>();
        root.SetActive(true);
        return new[] { hidden, plain };
    }

    [Fact]
    public void BloodBondSR_RenamesOnWakeItsObjectAndChildrenWithColliders()
    {
        GameObject[] children = RenamerScene<BloodBondSR>(out GameObject root);
        Assert.Equal("Ammo_69_CashMoney_D100(Clone)", root.name);
        // The inactive child is renamed because it carries a collider, while the child without one
        // keeps its name.
        Assert.Equal("Ammo_69_CashMoney_D100(Clone)", children[0].name);
        Assert.Equal("Wad", children[1].name);
    }

    [Fact]
    public void HuntDollarSR_RenamesThreeSecondsAfterStart()
    {
        GameObject[] children = RenamerScene<HuntDollarSR>(out GameObject root);
        // The checks at 2.95 s and 3.05 s bracket the three-second mark.
        Run(2.95f);
        Assert.Equal("Shot", root.name);
        Assert.Equal("Pellet", children[0].name);
        Run(0.1f);
        Assert.Equal("CharcoalBriquette(Clone)", root.name);
        Assert.Equal("CharcoalBriquette(Clone)", children[0].name);
        Assert.Equal("Wad", children[1].name);
    }

    [Fact]
    public void ComponentActivateRandomRuntime_TiledWindowsLeaveOneOfAGroupAndCertainOnesStay()
    {
        // The windows 0 to 0.3, 0.3 to 0.6 and 0.6 to 1.0 tile the unit range end to end, which is
        // why exactly one member is expected active for every seed.
        float[] starts = { 0f, 0.3f, 0.6f }, widths = { 0.3f, 0.3f, 0.4f };
        for (int seed = 0; seed < 20; seed++)
            for (int late = 0; late < 3; late++)
            {
                // Each of the 60 runs (20 seeds times 3 late members) starts from a reset host and
                // a seeded random state, so any failure can be replayed.
                Host.Reset();
                Random.InitState(seed);
                GameObject root = Build("Root");
                GameObject[] members = new GameObject[3];
                for (int i = 0; i < 3; i++)
                {
                    members[i] = Build("Member" + i, root.transform);
                    var c = members[i].AddComponent<ComponentActivateRandomRuntime>();
                    c.Group = 1;
                    c.SelectionStart = starts[i];
                    c.Probability = widths[i];
                }
                GameObject always = Build("Always", root.transform);
                var sure = always.AddComponent<ComponentActivateRandomRuntime>();
                sure.Group = 1;
                sure.SelectionStart = 2f;
                sure.Probability = 1f;
                // The late member is off when the root wakes and is switched on afterwards, so the
                // single-active rule must also hold for a member that wakes after the rest.
                members[late].SetActive(false);
                root.SetActive(true);
                members[late].SetActive(true);
                Assert.Equal(1, members.Count(m => m.activeSelf));
                Assert.True(always.activeSelf);
            }
    }

    [Fact]
    public void FireLightFlicker_FlickersWithinRangeOnItsOwnLightOutOfStep()
    {
        Light[] lights = new Light[2];
        for (int i = 0; i < 2; i++)
        {
            GameObject go = Build("Fire" + i);
            lights[i] = go.AddComponent<Light>();
            var flicker = go.AddComponent<FireLightFlicker>();
            flicker.BaseIntensity = 2f;
            flicker.FlickerMin = 0.5f;
            flicker.FlickerMax = 1.5f;
            flicker.FlickerSpeed = 4f;
            go.SetActive(true);
        }
        float[][] seen = { new float[60], new float[60] };
        for (int f = 0; f < 60; f++)
        {
            Host.Step(Frame);
            for (int i = 0; i < 2; i++) seen[i][f] = lights[i].intensity;
        }
        // The bounds are base times flicker range: 2 × 0.5 = 1 and 2 × 1.5 = 3.
        Assert.All(seen.SelectMany(s => s), v => Assert.InRange(v, 1f, 3f));
        Assert.True(seen[0].Max() - seen[0].Min() > 0.1f);
        // Some frame must show the two lights more than 0.1 apart, so they cannot flicker in step.
        Assert.Contains(Enumerable.Range(0, 60), f => System.Math.Abs(seen[0][f] - seen[1][f]) > 0.1f);
    }

    [Fact]
    public void SpawnDurationRuntime_StopsEmittingAfterDelayPlusDuration()
    {
        ParticleSystem[] systems = new ParticleSystem[2];
        for (int i = 0; i < 2; i++)
        {
            GameObject go = Build("Sparks" + i);
            systems[i] = go.AddComponent<ParticleSystem>();
            var timer = go.AddComponent<SpawnDurationRuntime>();
            timer.Delay = 0.5f;
            timer.Duration = i;
            go.SetActive(true);
        }
        // With Delay 0.5 and Duration 1 the second system stops at 1.5 s. It still emits one frame
        // earlier and stops on the frame that reaches 1.5 s.
        Run(1.5f - Frame);
        Assert.True(systems[1].isEmitting);
        Host.Step(Frame);
        Assert.False(systems[1].isEmitting);
        // After 6.5 s the zero-duration system still emits, so a duration of 0 never stops it.
        Run(5f);
        Assert.True(systems[0].isEmitting);
    }

    static readonly int Erosion = Shader.PropertyToID("_ErosionValue");

    static float ErosionOf(Renderer r)
    {
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        r.GetPropertyBlock(block);
        return block.GetFloat(Erosion);
    }

    /// <summary>
    /// Renderers are gathered with includeInactive true, before the body is activated.
    /// </summary>
    static PrisaNorDriver Burnable(out Renderer[] renderers)
    {
        GameObject go = Build("Body");
        for (int i = 0; i < 2; i++) Build("Part" + i, go.transform).AddComponent<MeshRenderer>();
        renderers = go.transform.GetComponentsInChildren<Renderer>(true);
        PrisaNorDriver driver = go.AddComponent<PrisaNorDriver>();
        go.SetActive(true);
        return driver;
    }

    [Fact]
    public void PrisaNorDriver_BurnsAwayOverTheGivenTimeAndHides()
    {
        PrisaNorDriver driver = Burnable(out Renderer[] renderers);
        driver.BurnOver(1f);
        Run(0.5f);
        Assert.Equal(0.5f, ErosionOf(renderers[1]), 2);
        Assert.True(renderers[1].enabled);
        Run(0.55f);
        Assert.Equal(1f, driver.Burn);
        Assert.All(renderers, r => Assert.False(r.enabled));
        // Erosion reads 1 − Burn: 1 − 1 = 0 here, 1 − 0 = 1 after Restore, and 0.7 and 0.4 for
        // Burn 0.3 and 0.6 in edit mode.
        Assert.All(renderers, r => Assert.Equal(0f, ErosionOf(r)));
    }

    [Fact]
    public void PrisaNorDriver_RestoreInstantBurnEditModeAndOtherProperties()
    {
        PrisaNorDriver driver = Burnable(out Renderer[] renderers);
        int tint = Shader.PropertyToID("_Tint");
        MaterialPropertyBlock own = new MaterialPropertyBlock();
        own.SetFloat(tint, 5f);
        // The _Tint value is set by other code on the same block, to check that Restore keeps it.
        renderers[0].SetPropertyBlock(own);
        driver.BurnOver(0f);
        Host.Step(Frame);
        Assert.All(renderers, r => Assert.False(r.enabled));
        driver.Restore();
        Assert.Equal(0f, driver.Burn);
        Assert.All(renderers, r => Assert.True(r.enabled));
        Assert.Equal(1f, ErosionOf(renderers[0]));
        renderers[0].GetPropertyBlock(own);
        Assert.Equal(5f, own.GetFloat(tint));

        // In edit mode time leaves Burn alone, and the 0.6 set by hand reaches the renderers once
        // OnValidate is sent.
        Application.isPlaying = false;
        driver.BurnOver(1f);
        driver.Burn = 0.3f;
        Run(0.5f);
        Assert.Equal(0.3f, driver.Burn);
        Assert.Equal(0.7f, ErosionOf(renderers[1]), 4);
        driver.Burn = 0.6f;
        driver.gameObject.SendMessage("OnValidate");
        Assert.Equal(0.4f, ErosionOf(renderers[1]), 4);
    }
}
