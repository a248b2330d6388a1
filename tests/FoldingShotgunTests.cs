/*
 * Checks the Burgess foregrip of a folding shotgun: when touchpad, button or passed input unlocks
 * the fold, how the latch and secondary lever follow that input, and how the grip's rigidbody mass
 * tracks the weapon's alt-hold state. Grip rebuilds the scene objects and resets the shared hand,
 * weapon and body fields, so each test calls it first and calls it again after Host.Reset.
 */
using FistVR;
using GarlaTro.Shotgun.Burgess;
using UnityEngine;
using Xunit;

public class FoldingShotgunTests : Scene
{
    /// <summary>
    /// Overwritten by every Grip call, so references kept across Host.Reset point at the old scene.
    /// </summary>
    FVRViveHand hand;
    FoldingShotgun weapon;
    Rigidbody body;

    BurgessForegrip Grip()
    {
        hand = Hand();
        GameObject go = Build("Folder");
        weapon = go.AddComponent<FoldingShotgun>();
        GameObject gripObject = Build("Foregrip", go.transform);
        body = gripObject.AddComponent<Rigidbody>();
        BurgessForegrip grip = gripObject.AddComponent<BurgessForegrip>();
        grip.Latch = Build("Latch", gripObject.transform).transform;
        grip.SecondaryLever = Build("Lever", gripObject.transform).transform;
        go.SetActive(true);
        return grip;
    }

    static void Touch(FVRViveHand hand, float x, float y)
    {
        // Any nonzero axis counts as pressed, and (0, 0) counts as released.
        hand.Input.TouchpadPressed = x != 0f || y != 0f;
        hand.Input.TouchpadAxes = new Vector2(x, y);
    }

    /// <summary>
    /// A latch at -10° reads 350 in localEulerAngles and comes back as -10; divided by -20, that is
    /// a travel fraction of 0.5.
    /// </summary>
    static float Yaw(Transform t) => t.localEulerAngles.y - 360f;

    [Fact]
    public void BurgessForegrip_NorthPressUnlocksTheFoldAndMovesTheLatch()
    {
        BurgessForegrip grip = Grip();
        Grab(grip, hand);
        Host.Step(Frame);
        Touch(hand, 0f, 0.8f);
        Run(0.05f);
        Assert.True(weapon.IsFoldUnlocked);
        Assert.Single(weapon.AudioEvents, FirearmAudioEventType.Safety);
        // Each angle is divided by its own full swing, -20 for the latch and -30 for the lever, so
        // equal fractions show the lever moving in step with the latch.
        float latch = Yaw(grip.Latch) / -20f, lever = Yaw(grip.SecondaryLever) / -30f;
        Assert.InRange(latch, 0.2f, 0.9f);
        Assert.Equal(latch, lever, 3);
    }

    [Fact]
    public void BurgessForegrip_LatchInputRules()
    {
        BurgessForegrip grip = Grip();
        // A north press that is already held when the grab starts must not unlock the fold.
        Touch(hand, 0f, 0.8f);
        Grab(grip, hand);
        Run(0.1f);
        Assert.False(weapon.IsFoldUnlocked);
        Touch(hand, 0f, 0f);
        Host.Step(Frame);
        // A weak north push, a push leaning east and a south push each leave the fold locked.
        foreach (Vector2 axes in new[] { new Vector2(0f, 0.05f), new Vector2(0.8f, 0.1f), new Vector2(0f, -0.8f) })
        {
            Touch(hand, axes.x, axes.y);
            Host.Step(Frame);
            Assert.False(weapon.IsFoldUnlocked);
        }
        Touch(hand, 0f, 0.8f);
        Host.Step(Frame);
        Assert.True(weapon.IsFoldUnlocked);
        grip.EndInteraction(hand);
        hand.ForceSetInteractable(null);
        Assert.False(weapon.IsFoldUnlocked);

        Host.Reset();
        grip = Grip();
        // In streamlined mode the touchpad is ignored and the BY button unlocks the fold.
        hand.IsInStreamlinedMode = true;
        Grab(grip, hand);
        Host.Step(Frame);
        Touch(hand, 0f, 0.8f);
        Host.Step(Frame);
        Assert.False(weapon.IsFoldUnlocked);
        hand.Input.BYButtonPressed = true;
        Host.Step(Frame);
        Assert.True(weapon.IsFoldUnlocked);
    }

    [Fact]
    public void BurgessForegrip_PassedInputAltHoldAndGripMass()
    {
        BurgessForegrip grip = Grip();
        FVRViveHand other = Hand("Other");
        grip.PassHandInput(other, weapon);
        Touch(other, 0f, 0.8f);
        grip.PassHandInput(other, weapon);
        Assert.True(weapon.IsFoldUnlocked);
        Touch(other, 0f, 0f);
        grip.PassHandInput(other, weapon);
        Grab(grip, hand);
        Host.Step(Frame);
        // Once a hand holds the grip, passed input no longer unlocks the fold.
        Touch(other, 0f, 0.8f);
        grip.PassHandInput(other, weapon);
        Assert.False(weapon.IsFoldUnlocked);

        Host.Reset();
        grip = Grip();
        other = Hand("Other");
        Grab(weapon, other);
        // Alt-hold drops the grip's mass to 0.001; grabbing the grip keeps IsAltHeld set, and
        // clearing IsAltHeld restores a mass of 0.1.
        weapon.IsAltHeld = true;
        Run(0.05f);
        Assert.Equal(0.001f, body.mass);
        Grab(grip, hand);
        Assert.True(weapon.IsAltHeld);
        weapon.IsAltHeld = false;
        Run(0.05f);
        Assert.Equal(0.1f, body.mass);
    }
}
