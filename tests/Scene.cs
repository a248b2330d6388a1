// The host's part for the tests: an empty scene for each test, objects built inactive so that their fields are
// set before Awake (as the engine does), and frames stepped at 60 a second.
using FistVR;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class Scene
{
    protected const float Frame = 1f / 60f;

    protected Scene() { Host.Reset(); }

    // A root is built inactive; a child goes under its parent and wakes with it.
    protected static GameObject Build(string name, Transform parent = null)
    {
        GameObject go = new GameObject(name);
        if (parent == null) go.SetActive(false);
        else go.transform.SetParent(parent, false);
        return go;
    }

    protected static void Run(float seconds, float frame = Frame)
    {
        for (int i = (int)System.Math.Round(seconds / frame); i > 0; i--) Host.Step(frame);
    }

    protected static FVRViveHand Hand(string name = "Hand")
    {
        GameObject go = Build(name);
        FVRViveHand hand = go.AddComponent<FVRViveHand>();
        go.SetActive(true);
        return hand;
    }

    protected static void Grab(FVRInteractiveObject o, FVRViveHand hand)
    {
        hand.ForceSetInteractable(o);
        o.BeginInteraction(hand);
    }

    protected static void Pull(FVRViveHand hand, float trigger)
    {
        bool pressed = trigger > 0.5f;
        hand.Input.TriggerDown = pressed && !hand.Input.TriggerPressed;
        hand.Input.TriggerPressed = pressed;
        hand.Input.TriggerFloat = trigger;
    }

    protected static FVRFireArmRound Round(int roundClass = 0)
    {
        FVRFireArmRound round = new GameObject("Shell").AddComponent<FVRFireArmRound>();
        round.RoundClass = (FireArmRoundClass)roundClass;
        return round;
    }

    protected static float Pitch(Transform t)
    {
        float x = t.localEulerAngles.x;
        return x > 180f ? x - 360f : x;
    }
}
