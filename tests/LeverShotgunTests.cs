/*
 * Drives a lever-action shotgun by moving a fore hand along z while another hand holds the gun.
 * The tests check lever travel and the dead zone, ejection and feeding from tube to lifter to
 * chamber, trigger modes, spinning, which chambers and the reload trigger are reachable at each
 * lever position, and the lifter's timing and response to hand pushes. Gun wires every part before
 * activation, puts three class-3 rounds in the tube, loads classes 1 and 2, grabs with both hands
 * and steps once. Rack then moves the fore hand, and that motion throws the lever.
 */
using System.Collections.Generic;
using FistVR;
using GarlaTro.Shotgun.M1887;
using UnityEngine;
using Xunit;

public class LeverShotgunTests : Scene
{
    /// <summary>
    /// The right hand holds the gun and the left hand holds the fore grip; both are replaced by
    /// every Gun call.
    /// </summary>
    FVRViveHand hand, fore;

    LeverShotgun Gun(System.Action<LeverShotgun> configure = null)
    {
        hand = Hand("Right");
        fore = Hand("Left");
        fore.transform.position = new Vector3(0f, 0f, 0.3f);
        GameObject go = Build("Lever");
        LeverShotgun gun = go.AddComponent<LeverShotgun>();
        Transform Part(string name) => Build(name, go.transform).transform;
        gun.Chamber = Part("Chamber").gameObject.AddComponent<FVRFireArmChamber>();
        gun.LifterChamber = Part("LifterChamber").gameObject.AddComponent<FVRFireArmChamber>();
        gun.Lever = Part("Lever");
        gun.LeverRoot = Part("LeverRoot");
        gun.Trigger = Part("Trigger");
        gun.PoseSpinHolder = Part("Pose");
        gun.ActuatedPieces = new LeverShotgun.LeverActuatedPiece[0];
        gun.ReceiverEjectionPathForward = Part("PathFore");
        gun.ReceiverEjectionPathRearward = Part("PathRear");
        gun.ReceiverEjectionPoint = Part("Ejection");
        gun.ReceiverEjectionPoint.localPosition = new Vector3(0f, 0.05f, 0.1f);
        gun.ForeGrip = Part("ForeGrip").gameObject.AddComponent<FVRAlternateGrip>();
        gun.Carrier = Part("Lifter").gameObject.AddComponent<LeverShotgunLifter>();
        gun.Carrier.ShellCatch = Part("ShellCatch");
        gun.Magazine = Part("Tube").gameObject.AddComponent<FVRFireArmMagazine>();
        gun.MagazineReloadTrigger = Part("Reload").gameObject.AddComponent<FVRFireArmMagazineReloadTrigger>();
        // Runs before activation, so settings such as FireOnTriggerDown or CanSpin are in place
        // from the first frame.
        if (configure != null) configure(gun);
        go.SetActive(true);
        for (int i = 0; i < 3; i++) gun.Magazine.AddRound(Round(3), false, false, false);
        // Class 1 goes to Chamber and class 2 to LifterChamber, in the order GetChamberRoundList
        // reports.
        gun.SetLoadedChambers(new List<FireArmRoundClass> { (FireArmRoundClass)1, (FireArmRoundClass)2 });
        Grab(gun, hand);
        Grab(gun.ForeGrip, fore);
        Host.Step(Frame);
        return gun;
    }

    // Brings the fore hand toward the gun hand (or away, for a negative distance) over some frames.
    void Rack(float distance, int frames = 5, float settle = 0.1f)
    {
        // A positive distance moves the hand toward -z; a distance of 0.04 over 5 frames is a step
        // of -0.008 per frame.
        Vector3 step = new Vector3(0f, 0f, -distance / frames);
        // The reported velocity matches the motion (the step divided by Frame) and is zeroed
        // before settling.
        fore.Input.VelLinearWorld = step / Frame;
        for (int i = 0; i < frames; i++)
        {
            fore.transform.position += step;
            Host.Step(Frame);
        }
        fore.Input.VelLinearWorld = Vector3.zero;
        Run(settle);
    }

    [Fact]
    public void LeverShotgun_CyclesEjectsChambersAndFires()
    {
        LeverShotgun gun = Gun();
        FVRFireArmRound first = gun.Chamber.GetRound();
        // Throwing the lever forward cocks the hammer and pulls round 1 out of the chamber; that
        // round stays active, 0.01 to 0.15 from the ejection point.
        Rack(0.04f, settle: 0f);
        Run(0.05f);
        Assert.Equal(LeverShotgun.ZPos.Forward, gun.CurLeverPos);
        Assert.True(gun.IsHammerCocked);
        Assert.False(gun.Chamber.IsFull);
        Assert.True(first.gameObject.activeSelf);
        Assert.InRange(Vector3.Distance(first.transform.position, gun.ReceiverEjectionPoint.position), 0.01f, 0.15f);
        Run(0.3f);
        // Closing the lever moves class 2 from the lifter into the chamber and class 3 from the
        // tube onto the lifter, which leaves 2 rounds in the tube.
        Rack(-0.04f);
        Assert.Equal(LeverShotgun.ZPos.Rear, gun.CurLeverPos);
        Assert.Equal((FireArmRoundClass)2, gun.Chamber.GetRound().RoundClass);
        Assert.Equal((FireArmRoundClass)3, gun.LifterChamber.GetRound().RoundClass);
        Assert.Equal(2, gun.Magazine.m_numRounds);
        Pull(hand, 1f);
        Host.Step(Frame);
        Assert.Equal(1, gun.ShotsFired);
        Assert.False(gun.IsHammerCocked);
        Assert.True(gun.Chamber.IsSpent);
    }

    [Fact]
    public void LeverShotgun_DeadZoneSnapAndTriggerModes()
    {
        LeverShotgun gun = Gun();
        // A 0.004 move in one frame stays inside the dead zone, so the lever does not move; the
        // remaining 0.036 carries it to its full -68°.
        Rack(0.004f, 1);
        Assert.Equal(0f, Pitch(gun.Lever), 3);
        Rack(0.036f, 6);
        Assert.Equal(-68f, Pitch(gun.Lever), 3);

        foreach (bool onDown in new[] { false, true })
        {
            Host.Reset();
            gun = Gun(g => g.FireOnTriggerDown = onDown);
            Rack(0.04f);
            Rack(-0.04f);
            // A 0.6 pull fires only with FireOnTriggerDown. A 0.9 pull fires in the other mode,
            // and in down mode it adds no second shot.
            Pull(hand, 0.6f);
            Host.Step(Frame);
            Assert.Equal(onDown ? 1 : 0, gun.ShotsFired);
            Pull(hand, 0.9f);
            Host.Step(Frame);
            Assert.Equal(1, gun.ShotsFired);
        }
    }

    [Fact]
    public void LeverShotgun_SpinAndTouchpadReleaseSnapHome()
    {
        LeverShotgun gun = Gun(g => g.CanSpin = true);
        // With the fore grip released, the touchpad held and the gun hand moving up at 1.2, the
        // pose holder spins and the lever swings partly open, to between -30° and -1°.
        gun.ForeGrip.EndInteraction(fore);
        hand.Input.TouchpadPressed = true;
        hand.Input.VelLinearWorld = new Vector3(0f, 1.2f, 0f);
        Run(0.5f);
        Assert.NotEqual(0f, Pitch(gun.PoseSpinHolder));
        Assert.InRange(Pitch(gun.Lever), -30f, -1f);
        hand.Input.TouchpadPressed = false;
        // A one-frame TouchpadUp ends the spin; within 0.1 s the lever and the pose holder are
        // both back at 0°.
        hand.Input.TouchpadUp = true;
        Host.Step(Frame);
        hand.Input.TouchpadUp = false;
        Run(0.1f);
        Assert.Equal(0f, Pitch(gun.Lever), 3);
        Assert.Equal(0f, Pitch(gun.PoseSpinHolder), 3);
    }

    [Fact]
    public void LeverShotgun_AccessAndReloadFollowLeverAndLifterAndChambersRoundTrip()
    {
        LeverShotgun gun = Gun();
        GameObject reload = gun.MagazineReloadTrigger.gameObject;
        Assert.Equal(new[] { (FireArmRoundClass)1, (FireArmRoundClass)2 }, gun.GetChamberRoundList());
        // With the lifter chamber emptied and the lever closed, only the lifter chamber is
        // reachable and the reload trigger is off.
        gun.LifterChamber.SetRound(null);
        Run(0.05f);
        Assert.False(gun.Chamber.IsAccessible);
        Assert.True(gun.LifterChamber.IsAccessible);
        Assert.False(reload.activeSelf);
        // Just after the forward throw, both chambers are reachable and reload is on. 0.3 s later
        // the lifter chamber and reload are closed off, and closing the lever shuts the main
        // chamber.
        Rack(0.04f, settle: 0.04f);
        Assert.True(gun.Chamber.IsAccessible);
        Assert.True(gun.LifterChamber.IsAccessible);
        Assert.True(reload.activeSelf);
        Run(0.3f);
        Assert.False(gun.LifterChamber.IsAccessible);
        Assert.False(reload.activeSelf);
        Rack(-0.04f);
        Assert.False(gun.Chamber.IsAccessible);
        Assert.False(reload.activeSelf);
    }

    [Fact]
    public void LeverShotgunLifter_RisesOnceTheShellClearsOrAfterTheMaxDelay()
    {
        foreach (bool snagged in new[] { false, true })
        {
            Host.Reset();
            LeverShotgun gun = Gun(g =>
            {
                // The snagged run sets EjectionDir to zero, so the shell never clears the 0.2
                // distance. The lifter then rises between 0.25 and 0.35 s, compared with 0.05 to
                // 0.15 s when the shell clears.
                g.LifterRaiseClearDistance = 0.2f;
                if (snagged) g.EjectionDir = Vector3.zero;
            });
            Rack(0.04f, settle: 0f);
            while (gun.CurLeverPos != LeverShotgun.ZPos.Forward) Host.Step(Frame);
            Run(snagged ? 0.25f : 0.05f);
            Assert.Equal(LeverShotgun.LifterState.Down, gun.Carrier.GetLifterState());
            Run(0.1f);
            Assert.Equal(LeverShotgun.LifterState.Up, gun.Carrier.GetLifterState());
            Assert.Contains(FirearmAudioEventType.TopCoverUp, gun.AudioEvents);
        }
    }

    [Fact]
    public void LeverShotgunLifter_HandPushesDownOnlyAndReturnsTheShellToTheTube()
    {
        LeverShotgun gun = Gun();
        // With the main chamber empty, the forward throw leaves the lifter up and holding its
        // shell.
        gun.Chamber.SetRound(null);
        Rack(0.04f, settle: 0.5f);
        LeverShotgunLifter lifter = gun.Carrier;
        FVRViveHand finger = Hand("Finger");
        Grab(lifter, finger);
        Pull(finger, 1f);
        // The finger pushes 0.01, then 0.025, then back to 0.01 along the lifter's down direction.
        // After it returns to 0.01, the lifter is still Up, with its lerp at 0.571.
        foreach (float distance in new[] { 0.01f, 0.025f, 0.01f })
        {
            finger.Input.Pos = lifter.transform.position - lifter.transform.up * distance;
            Host.Step(Frame);
        }
        Assert.Equal(LeverShotgun.LifterState.Up, lifter.GetLifterState());
        Assert.Equal(0.571f, lifter.GetLifterLerp(), 2);
        Assert.Equal(3, gun.Magazine.m_numRounds);
        // A push to 0.035 drops the lifter, and its shell goes back into the tube, taking the
        // count from 3 to 4.
        finger.Input.Pos = lifter.transform.position - lifter.transform.up * 0.035f;
        Host.Step(Frame);
        Assert.Equal(LeverShotgun.LifterState.Down, lifter.GetLifterState());
        Assert.Contains(FirearmAudioEventType.TopCoverDown, gun.AudioEvents);
        Assert.False(gun.LifterChamber.IsFull);
        Assert.Equal(4, gun.Magazine.m_numRounds);
    }

    [Fact]
    public void LeverShotgunLifter_TravelsInTravelTimeWithItsShellCatch()
    {
        // With a TravelTime of 0.1, 0.04 s of travel is 0.04 / 0.1 = 0.4 of RotUp, and the shell
        // catch sits at the same fraction of its own angle; after another 0.1 s both stop at full
        // travel.
        LeverShotgun gun = Gun(g => g.Carrier.TravelTime = 0.1f);
        gun.Carrier.SetLifterState(LeverShotgun.LifterState.Up);
        Run(0.04f, 0.02f);
        Assert.Equal(0.4f * gun.Carrier.RotUp, Pitch(gun.Carrier.transform), 2);
        Assert.Equal(0.4f * gun.Carrier.ShellCatchRotUp, Pitch(gun.Carrier.ShellCatch), 2);
        Run(0.1f, 0.02f);
        Assert.Equal(gun.Carrier.RotUp, Pitch(gun.Carrier.transform), 2);
        Assert.Equal(gun.Carrier.ShellCatchRotUp, Pitch(gun.Carrier.ShellCatch), 2);
    }
}
