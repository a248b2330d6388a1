// Stand-in for the game's API (hands, interactive objects, the game manager), written for this project from what
// src/ calls, so that its components run outside the game; not the game's code. The host's part sets a hand's
// Input fields each frame and grabs with BeginInteraction plus ForceSetInteractable; the hand's Buzzes are for
// the host to read.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public enum FirearmAudioEventType
    {
        Safety, TopCoverUp, TopCoverDown, CatchOnSear, HandleBack, HandleBackEmpty, HandleForward,
        HandleForwardEmpty, Prefire, HammerHit
    }

    public enum FVRSoundEnvironment { }

    public class FVRPlayerBody
    {
        public FVRSoundEnvironment GetCurrentSoundEnvironment() => default(FVRSoundEnvironment);
    }

    public class ControlOptions
    {
        public enum LongGunSnipingAssistMode { Off, On }
        public LongGunSnipingAssistMode LongGunSnipingAssist;
    }

    public class GameOptions
    {
        public ControlOptions ControlOptions = new ControlOptions();
    }

    // Made by the first interactive object to wake; calls FVRUpdate of every awake interactive object each frame
    // and FVRFixedUpdate each fixed step.
    public class GM : MonoBehaviour
    {
        public static FVRPlayerBody CurrentPlayerBody = new FVRPlayerBody();
        public static GameOptions Options = new GameOptions();

        static GM s_instance;
        readonly List<FVRInteractiveObject> m_objects = new List<FVRInteractiveObject>();

        internal static void Register(FVRInteractiveObject o)
        {
            if (s_instance == null) s_instance = new GameObject("GM").AddComponent<GM>();
            s_instance.m_objects.Add(o);
        }

        void Update()
        {
            foreach (FVRInteractiveObject o in m_objects.ToArray())
                if (o != null && o.isActiveAndEnabled) o.FVRUpdate();
        }

        void FixedUpdate()
        {
            foreach (FVRInteractiveObject o in m_objects.ToArray())
                if (o != null && o.isActiveAndEnabled) o.FVRFixedUpdate();
        }
    }

    public class HandInput
    {
        public float TriggerFloat;
        public bool TriggerDown, TriggerPressed, TouchpadPressed, TouchpadUp, BYButtonPressed, BYButtonUp;
        public Vector2 TouchpadAxes;
        public Vector3 Pos, VelLinearWorld;
    }

    public class FVRHapticBuzzProfile { }

    public class FVRHapticBuzzer
    {
        public FVRHapticBuzzProfile Buzz_BeginInteraction = new FVRHapticBuzzProfile();
        public FVRHapticBuzzProfile Buzz_OnHoverInteractive = new FVRHapticBuzzProfile();
    }

    public class FVRViveHand : MonoBehaviour
    {
        public HandInput Input = new HandInput();
        public bool IsInStreamlinedMode;
        public Transform PalmTransform, PoseOverride;
        public FVRHapticBuzzer Buzzer = new FVRHapticBuzzer();
        public FVRInteractiveObject CurrentInteractable;
        public readonly List<FVRHapticBuzzProfile> Buzzes = new List<FVRHapticBuzzProfile>();

        void Awake()
        {
            if (PalmTransform == null) PalmTransform = transform;
            if (PoseOverride == null) PoseOverride = transform;
        }

        void Update()
        {
            if (CurrentInteractable != null) CurrentInteractable.UpdateInteraction(this);
        }

        public void Buzz(FVRHapticBuzzProfile profile) => Buzzes.Add(profile);
        public void ForceSetInteractable(FVRInteractiveObject o) { CurrentInteractable = o; }
    }

    public class FVRInteractiveObject : MonoBehaviour
    {
        public FVRViveHand m_hand;
        public bool IsHeld;
        public bool m_hasTriggeredUpSinceBegin;

        public virtual void Awake() { GM.Register(this); }
        public virtual bool IsInteractable() => true;

        public virtual void BeginInteraction(FVRViveHand hand)
        {
            m_hand = hand;
            IsHeld = true;
            m_hasTriggeredUpSinceBegin = false;
        }

        public virtual void UpdateInteraction(FVRViveHand hand)
        {
            if (!hand.Input.TriggerPressed) m_hasTriggeredUpSinceBegin = true;
        }

        public virtual void EndInteraction(FVRViveHand hand)
        {
            m_hand = null;
            IsHeld = false;
        }

        public virtual void PassHandInput(FVRViveHand hand, FVRInteractiveObject o) { }
        public virtual void FVRUpdate() { }

        // The point on the segment from vA to vB closest to vPoint.
        public Vector3 GetClosestValidPoint(Vector3 vA, Vector3 vB, Vector3 vPoint)
        {
            Vector3 ab = vB - vA;
            float length = ab.sqrMagnitude;
            return length > 0f ? vA + ab * Mathf.Clamp01(Vector3.Dot(vPoint - vA, ab) / length) : vA;
        }
        public virtual void FVRFixedUpdate() { }
    }

    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public enum InterpStyle { Translate, Rotation }
        public enum Axis { X, Y, Z }

        public bool IsAltHeld;
        public FVRAlternateGrip AltGrip;

        // Sets the part's local position, or local Euler angle, on one axis.
        public void SetAnimatedComponent(Transform t, float val, InterpStyle interp, Axis axis)
        {
            if (t == null) return;
            Vector3 v = interp == InterpStyle.Translate ? t.localPosition : t.localEulerAngles;
            if (axis == Axis.X) v.x = val;
            else if (axis == Axis.Y) v.y = val;
            else v.z = val;
            if (interp == InterpStyle.Translate) t.localPosition = v;
            else t.localEulerAngles = v;
        }
    }

    // Grabbing it sets its physical object's AltGrip; letting go clears it.
    public class FVRAlternateGrip : FVRInteractiveObject
    {
        public FVRPhysicalObject PrimaryObject;

        public override void Awake()
        {
            base.Awake();
            if (PrimaryObject == null) PrimaryObject = GetComponentInParent<FVRPhysicalObject>();
        }

        public override void BeginInteraction(FVRViveHand hand)
        {
            base.BeginInteraction(hand);
            if (PrimaryObject != null) PrimaryObject.AltGrip = this;
        }

        public override void EndInteraction(FVRViveHand hand)
        {
            if (PrimaryObject != null && PrimaryObject.AltGrip == this) PrimaryObject.AltGrip = null;
            base.EndInteraction(hand);
        }
    }
}
