/*
 * Checks three motion components: a waggle joint that swings a blade graphic about its hinge
 * toward its angle limits; a stock lace that hangs, swings with its carrier and bends around
 * colliders on its mask; and a spawn component that yaws an object and adds spin to its Rigidbody.
 * The builder helpers configure each component before activating its object.
 */
using UnityEngine;
using Xunit;

public class MotionTests : Scene
{
    static CustomWaggleJoint Waggle(out Transform graphic, bool invert = false, bool manual = false)
    {
        GameObject go = Build("Knife");
        graphic = Build("Blade", go.transform).transform;
        var joint = go.AddComponent<CustomWaggleJoint>();
        joint.hingeGraphic = graphic;
        joint.waggleAxis = Vector3.right;
        joint.rotationAxis = Vector3.forward;
        joint.angleLimitLeft = 30f;
        joint.angleLimitRight = 60f;
        joint.damping = 0.9f;
        joint.invertWaggleAxis = invert;
        joint.ManualExecution = manual;
        go.SetActive(true);
        return joint;
    }

    [Fact]
    public void CustomWaggleJoint_FallsToItsLimitOnTheHingePlaneAndResets()
    {
        CustomWaggleJoint joint = Waggle(out Transform graphic);
        Run(0.1f);
        // After 0.1 s the blade is between its start and the 60° right-hand limit. After 3 s it
        // rests at that limit, below horizontal with no z component, so it stays in the hinge
        // plane.
        Assert.InRange(Vector3.Angle(graphic.forward, Vector3.right), 5f, 59f);
        Run(3f);
        Assert.Equal(60f, Vector3.Angle(graphic.forward, Vector3.right), 1);
        Assert.True(graphic.forward.y < 0f);
        Assert.Equal(0f, graphic.forward.z, 4);
        // ResetParticlePos brings the blade back to within 1° of the waggle axis after one tiny
        // step.
        joint.ResetParticlePos();
        Host.Step(0.001f);
        Assert.InRange(Vector3.Angle(graphic.forward, Vector3.right), 0f, 1f);
    }

    [Fact]
    public void CustomWaggleJoint_InvertSwapsLimitsAndManualWaitsForExecute()
    {
        Waggle(out Transform graphic, invert: true);
        Run(3f);
        // Inverting the waggle axis measures the same 60° limit from -right instead of right.
        Assert.Equal(60f, Vector3.Angle(graphic.forward, -Vector3.right), 1);

        Host.Reset();
        CustomWaggleJoint joint = Waggle(out graphic, manual: true);
        // With ManualExecution set, a second of frames leaves the blade untouched, and 30 Execute
        // calls alone move it.
        Run(1f);
        Assert.Equal(Vector3.forward, graphic.forward);
        for (int i = 0; i < 30; i++) joint.Execute();
        Assert.Equal(0f, graphic.forward.z, 4);
        Assert.True(graphic.forward.y < -0.1f);
    }

    static GunStockLace Lace(out Transform lace)
    {
        GameObject go = Build("Lace");
        var component = go.AddComponent<GunStockLace>();
        // The mask holds layer 8 only (bit 1 << 8).
        component.collisionMask = 1 << 8;
        go.SetActive(true);
        lace = go.transform;
        return component;
    }

    [Fact]
    public void GunStockLace_SwingsWithItsCarrierWithinTheMaxAngle()
    {
        Lace(out Transform lace);
        Run(0.5f);
        Assert.Equal(Vector3.down, lace.up * -1f);
        float widest = 0f;
        for (int i = 0; i < 120; i++)
        {
            // The carrier moves +0.01 in x per step for 30 steps, then moves back for 90 steps.
            // The swing peaks between 44° and 45.01°, and early on the lace tilts only in x.
            lace.position += new Vector3(0.01f * (i < 30 ? 1 : -1), 0f, 0f);
            Host.Step(0.02f);
            widest = Mathf.Max(widest, Vector3.Angle(Vector3.down, -lace.up));
            if (i == 5) Assert.True(lace.up.x > 0.01f && Mathf.Abs(lace.up.z) < 0.001f);
        }
        Assert.InRange(widest, 44f, 45.01f);
    }

    [Fact]
    public void GunStockLace_TurnsAlongAColliderOnItsMaskOnly()
    {
        foreach (int layer in new[] { 3, 8 })
        {
            Host.Reset();
            GameObject rock = new GameObject("Rock") { layer = layer };
            rock.transform.position = new Vector3(0.08f, -0.3f, 0f);
            // The rock sits just beside the hanging lace. Only on layer 8, which is inside the
            // mask, does it turn the lace by more than 5°.
            rock.AddComponent<SphereCollider>().radius = 0.1f;
            Lace(out Transform lace);
            Run(0.1f, 0.02f);
            float turned = Vector3.Angle(Vector3.down, -lace.up);
            if (layer == 8) Assert.True(turned > 5f);
            else Assert.Equal(0f, turned, 3);
        }
    }

    [Fact]
    public void RandomSpinOnSpawn_YawsAndSpinsItsRigidbody()
    {
        GameObject shell = Build("Shell");
        Rigidbody body = shell.AddComponent<Rigidbody>();
        body.mass = 2f;
        var spin = shell.AddComponent<RandomSpinOnSpawn>();
        spin.torqueAxis = new Vector3(3f, 0f, 0f);
        shell.SetActive(true);
        Host.Step(Frame);
        Assert.Equal(new Vector3(0.25f, 0f, 0f), body.angularVelocity);
        Assert.Equal(Vector3.up, shell.transform.up);
        Assert.NotEqual(Vector3.forward, shell.transform.forward);
        shell.SetActive(false);
        shell.SetActive(true);
        Host.Step(Frame);
        // Re-enabling adds the same spin again, taking it from 0.25 to 0.5 rather than replacing
        // it, and the yaw keeps up pointing up.
        Assert.Equal(new Vector3(0.5f, 0f, 0f), body.angularVelocity);

        GameObject bare = Build("Bare");
        bare.AddComponent<RandomSpinOnSpawn>();
        bare.SetActive(true);
        Host.Step(Frame);
        // Without a Rigidbody or a set torque axis, the object is left unrotated.
        Assert.Equal(Vector3.forward, bare.transform.forward);
    }
}
