/*
 * Checks two tube-fed shotguns. The first is fully automatic, and its firing depends on the
 * hammer, trigger reset, fire rate, safety, bolt locking and alt-hold. The second is a toggle-link
 * pump whose handle stroke moves the toggle, opens the breach, ejects, cocks and feeds, with an
 * optional zone that holds a slowly extracted shell out for another hand. Gun builds either type
 * with handle rail points at z 0.5 (forward) and 0.2 (rear), starts the handle forward, runs
 * configure before activation and autochambers a round afterwards.
 */
using FistVR;
using GarlaTro.Shotgun;
using GarlaTro.ShotgunMod;
using UnityEngine;
using Xunit;

public class PumpShotgunTests : Scene
{
    FVRViveHand hand;

    T Gun<T, TBolt>(System.Action<T> configure = null) where T : TubeFedShotgun, new() where TBolt : TubeFedShotgunBolt, new()
    {
        hand = Hand();
        GameObject go = Build("Shotgun");
        T gun = go.AddComponent<T>();
        gun.Chamber = Build("Chamber", go.transform).AddComponent<FVRFireArmChamber>();
        gun.Chamber.ProxyRound = Build("Proxy", gun.Chamber.transform).transform;
        gun.Bolt = Build("Bolt", go.transform).AddComponent<TBolt>();
        gun.Handle = Build("Handle", go.transform).AddComponent<TubeFedShotgunHandle>();
        gun.Handle.Point_Bolt_Forward = Build("Fore", go.transform).transform;
        gun.Handle.Point_Bolt_Forward.localPosition = new Vector3(0f, 0f, 0.5f);
        gun.Handle.Point_Bolt_Rear = Build("Rear", go.transform).transform;
        gun.Handle.Point_Bolt_Rear.localPosition = new Vector3(0f, 0f, 0.2f);
        gun.Handle.transform.localPosition = new Vector3(0f, 0f, 0.5f);
        gun.Magazine = Build("Tube", go.transform).AddComponent<FVRFireArmMagazine>();
        gun.RoundPos_Ejection = Build("Ejection", go.transform).transform;
        gun.RoundPos_Ejection.localPosition = new Vector3(0.1f, 0.05f, 0.3f);
        gun.Trigger = Build("Trigger", go.transform).transform;
        // TriggerHeld (0.01) is the trigger's x offset when pulled, which the first firing test
        // checks.
        gun.TriggerHeld = 0.01f;
        if (configure != null) configure(gun);
        go.SetActive(true);
        gun.Chamber.Autochamber(default(FireArmRoundClass));
        Host.Step(Frame);
        return gun;
    }

    FullyAutomaticShotgun Auto(System.Action<FullyAutomaticShotgun> configure = null, float triggerAtGrab = 0f)
    {
        FullyAutomaticShotgun gun = Gun<FullyAutomaticShotgun, TubeFedShotgunBolt>(configure);
        gun.CockHammer();
        // The trigger value is set before the grab, so a test can start with the trigger already
        // held.
        Pull(hand, triggerAtGrab);
        Grab(gun, hand);
        return gun;
    }

    [Fact]
    public void FullyAutomaticShotgun_FiresWhenCockedAndTriggerPulled()
    {
        FullyAutomaticShotgun gun = Auto();
        Host.Step(Frame);
        Pull(hand, 1f);
        Host.Step(Frame);
        Assert.Equal(1, gun.ShotsFired);
        Assert.False(gun.IsHammerCocked);
        Assert.True(gun.Chamber.IsSpent);
        // A full pull puts the trigger at its TriggerHeld offset of 0.01.
        Assert.Equal(0.01f, gun.Trigger.localPosition.x, 5);
    }

    [Fact]
    public void FullyAutomaticShotgun_RateGrabHeldTriggerAndBlocks()
    {
        // A fireRate of 5 allows one shot every 0.2 s. Rechambering and recocking on the next two
        // frames gives no second shot by 0.15 s, and the second shot comes only after about 0.05 s
        // more.
        FullyAutomaticShotgun gun = Auto(g => g.fireRate = 5f);
        Pull(hand, 0f);
        Host.Step(Frame);
        Pull(hand, 1f);
        for (int shot = 0; shot < 2; shot++)
        {
            Host.Step(Frame);
            gun.Chamber.Autochamber(default(FireArmRoundClass));
            gun.CockHammer();
        }
        Run(0.15f);
        Assert.Equal(1, gun.ShotsFired);
        Run(0.05f);
        Assert.Equal(2, gun.ShotsFired);

        Host.Reset();
        // A trigger held through the grab must drop to 0.2 before the gun fires; a dip to 0.5 does
        // not reset it.
        gun = Auto(triggerAtGrab: 1f);
        Run(0.5f);
        Pull(hand, 0.5f);
        Host.Step(Frame);
        Pull(hand, 1f);
        Run(0.5f);
        Assert.Equal(0, gun.ShotsFired);
        Pull(hand, 0.2f);
        Host.Step(Frame);
        Pull(hand, 1f);
        Host.Step(Frame);
        Assert.Equal(1, gun.ShotsFired);

        // An engaged safety, a laterally locking bolt and alt-hold each stop the gun from firing.
        System.Action<FullyAutomaticShotgun>[] blocks =
        {
            g => g.m_isSafetyEngaged = true,
            g => g.Bolt.UsesLateralLocking = true,
            g => g.IsAltHeld = true,
        };
        foreach (var block in blocks)
        {
            Host.Reset();
            gun = Auto(block);
            Host.Step(Frame);
            Pull(hand, 1f);
            Run(0.2f);
            Assert.Equal(0, gun.ShotsFired);
        }
    }

    /// <summary>
    /// Set by Toggle's configure callback to the gun's bolt, cast to the toggle-link type.
    /// </summary>
    ToggleLinkShotgunBolt link;

    ToggleLinkShotgun Toggle(bool shellGrab = true)
    {
        ToggleLinkShotgun gun = Gun<ToggleLinkShotgun, ToggleLinkShotgunBolt>(g =>
        {
            g.ToggleBolt = link = (ToggleLinkShotgunBolt)g.Bolt;
            link.ToggleBolt = Build("Link", g.transform).transform;
            g.CockingTrigger = Build("Cocking", g.transform).transform;
            g.EnableShellGrab = shellGrab;
            // Puts two rounds in the tube, on top of the autochambered one.
            for (int i = 0; i < 2; i++) g.Magazine.AddRound(Round(), false, false, false);
        });
        Run(0.1f);
        return gun;
    }

    // Moves the pump handle along its rail, from one place (1 forward, 0 rear) to another, over some frames.
    void Pump(ToggleLinkShotgun gun, float from, float to, int frames)
    {
        for (int i = 1; i <= frames; i++)
        {
            // Position 1 maps to z 0.5 (the forward point) and 0 maps to 0.2 (the rear), so 0.2
            // maps to 0.26. Steps start at i = 1, so the first frame already moves and the last
            // frame lands exactly on to.
            gun.Handle.transform.localPosition = new Vector3(0f, 0f, 0.2f + 0.3f * Mathf.Lerp(from, to, (float)i / frames));
            Host.Step(Frame);
        }
    }

    [Fact]
    public void ToggleLinkShotgun_PumpCycleEjectsCocksChambersAndFires()
    {
        ToggleLinkShotgun gun = Toggle();
        // Firing the chamber directly leaves a spent shell and the trigger at its uncocked angle.
        gun.Chamber.Fire();
        FVRFireArmRound spent = gun.Chamber.GetRound();
        Assert.Equal(gun.UncockedTriggerAngle, Pitch(gun.CockingTrigger), 3);

        // Four fifths of the stroke puts the toggle down and the bolt between forward and mid,
        // with the breach open for gas.
        Pump(gun, 1f, 0.2f, 5);
        Assert.Equal(link.ToggleDownAngle, Pitch(link.ToggleBolt), 3);
        Assert.Equal(TubeFedShotgunBolt.BoltPos.ForwardToMid, link.CurPos);
        Assert.True(gun.IsBreachOpenForGasOut);
        // The last fifth ejects the spent shell, draws a round from the tube (2 to 1) and plays
        // HandleBack. The hammer and trigger reach their cocked angles only 0.1 s later.
        Pump(gun, 0.2f, 0f, 1);
        Assert.True(spent.gameObject.activeSelf);
        Assert.False(gun.Chamber.IsFull);
        Assert.Equal(1, gun.Magazine.m_numRounds);
        Assert.Contains(FirearmAudioEventType.HandleBack, gun.AudioEvents);
        Assert.False(gun.IsHammerCocked);
        Run(0.1f);
        Assert.True(gun.IsHammerCocked);
        Assert.Equal(link.ToggleEjectAngle, Pitch(link.ToggleBolt), 3);
        Assert.Equal(gun.CockedTriggerAngle, Pitch(gun.CockingTrigger), 3);

        // Going forward resets the toggle, closes the breach and chambers a fresh round.
        Pump(gun, 0f, 1f, 10);
        Run(0.1f);
        Assert.Equal(link.ToggleResetAngle, Pitch(link.ToggleBolt), 3);
        Assert.Equal(TubeFedShotgunBolt.BoltPos.Forward, link.CurPos);
        Assert.False(gun.IsBreachOpenForGasOut);
        Assert.True(gun.Chamber.IsFull && !gun.Chamber.IsSpent);
        Assert.Contains(FirearmAudioEventType.HandleForward, gun.AudioEvents);

        Grab(gun, hand);
        Host.Step(Frame);
        Pull(hand, 1f);
        Run(0.1f);
        Assert.Equal(1, gun.ShotsFired);
        Assert.True(gun.Chamber.IsSpent);
        Assert.Equal(gun.UncockedTriggerAngle, Pitch(gun.CockingTrigger), 3);
    }

    [Fact]
    public void ToggleLinkShotgun_SlowPumpHoldsTheShellOutForTheHand()
    {
        ToggleLinkShotgun gun = Toggle();
        FVRFireArmRound shell = gun.Chamber.GetRound();
        ToggleLinkShellGrab zone = gun.GetComponentsInChildren<ToggleLinkShellGrab>()[0];
        SphereCollider collider = zone.GetComponent<SphereCollider>();
        Assert.False(collider.enabled);
        // A 120-frame stroke keeps the shell in the chamber, holds its proxy at the ejection point
        // and enables a grab zone there. Grabbing that zone moves the shell from the chamber to
        // the new hand.
        Pump(gun, 1f, 0f, 120);
        Run(0.1f);
        Assert.Same(shell, gun.Chamber.GetRound());
        Assert.Equal(gun.RoundPos_Ejection.position, gun.Chamber.ProxyRound.position);
        Assert.True(collider.enabled);
        Assert.Equal(gun.Chamber.ProxyRound.position, zone.transform.position);
        FVRViveHand other = Hand("Other");
        Grab(zone, other);
        Assert.False(gun.Chamber.IsFull);
        Assert.Same(shell, other.CurrentInteractable);
        Assert.True(shell.IsHeld);

        Host.Reset();
        gun = Toggle();
        shell = gun.Chamber.GetRound();
        collider = gun.GetComponentsInChildren<ToggleLinkShellGrab>()[0].GetComponent<SphereCollider>();
        // Over 6 frames the shell is ejected and the zone stays off.
        Pump(gun, 1f, 0f, 6);
        Assert.True(shell.gameObject.activeSelf);
        Assert.False(collider.enabled);

        Host.Reset();
        gun = Toggle(shellGrab: false);
        // With EnableShellGrab off, no grab zone is created, inactive ones included.
        Assert.Empty(gun.GetComponentsInChildren<ToggleLinkShellGrab>(true));
    }
}
