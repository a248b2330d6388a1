using UnityEngine;
using FistVR;

namespace GarlaTro.Shotgun
{
    /// <summary>
    /// External ejector toggle link for a tube-fed shotgun. Rotates around X between the reset angle (0),
    /// the down angle (-13) and the eject angle (15).
    /// Drops while pumping rearward, springs up and ejects at the rear, cocks the hammer, then rotates back forward.
    /// Based on TubeFedShotgunBolt but with self-contained toggle link rotation.
    /// </summary>
    public class ToggleLinkShotgunBolt : TubeFedShotgunBolt
    {
        /// <summary>
        /// Transform that rotates as the toggle link moves.
        /// </summary>
        public Transform ToggleBolt;

        // Pump/handle state for custom phase-based toggle control.
        private TubeFedShotgun parentShotgun;
        private TubeFedShotgunHandle pumpHandle;

        /// <summary>
        /// Transform whose local Z rotation is driven by the pump progress.
        /// </summary>
        public Transform ClipToRotate;
        /// <summary>Cached base X and Y euler angles of ClipToRotate (Z is driven).</summary>
        private float clipEulerX;
        private float clipEulerY;

        /// <summary>Toggle rotation (degrees) while the slide is pumped rearward.</summary>
        public float ToggleDownAngle = -13f;
        /// <summary>Toggle rotation (degrees) when fully at REAR (eject point).</summary>
        public float ToggleEjectAngle = 15f;
        /// <summary>Toggle rotation (degrees) when fully at FORE.</summary>
        public float ToggleResetAngle = 0.0f;

        /// <summary>Progress threshold: slide counts as fully rearward while &lt;= this.</summary>
        public float FullyRearThreshold = 0.05f;
        /// <summary>Progress threshold: slide counts as fully forward while &gt;= this.</summary>
        public float FullyForwardThreshold = 0.99f;

        /// <summary>Progress threshold below which the toggle is fully at ToggleDownAngle.</summary>
        public float ToggleDropThreshold = 0.5f;

        /// <summary>Duration of the spring-up snap when the toggle is at the rear.</summary>
        public float springDuration = 0.08f;

        /// <summary>Random bounce amplitude assigned each rear pump.</summary>
        public float minBounceFactor = 0.3f;

        /// <summary>Maximum random bounce amplitude.</summary>
        public float maxBounceFactor = 0.6f;

        // Internal state: computed from handle progress.
        private float pumpProgress = 1.0f;
        private enum PumpState { Forward, Rearward, SpringUp, AtRear, ForwardMotion }
        private PumpState currentState = PumpState.Forward;

        // Spring-up animation state.
        private float springTimer = 0f;
        private float springStartAngle = 0f;
        private float springBounceFactor = 0f;

        /// <summary>Max local-Z angle (degrees) for ClipToRotate.</summary>
        public float ClipMaxZAngle = 15f;
        /// <summary>Progress point (1 - progress) at and above which the clip is fully rotated.</summary>
        public float ClipRotationBeginProgress = 0.8f;
        /// <summary>Progress point (1 - progress) at and below which the clip is not rotated.</summary>
        public float ClipRotationEndProgress = 0.75f;

        /// <summary>
        /// Rearward pump speed (m/s) needed to eject the round. Below this the chambered shell is
        /// held out instead, so the player can pluck it by hand. Measured from the handle rail and
        /// limited by the rearward velocity of the pumping hand.
        /// </summary>
        [Header("Slow-Pull Shell Hold")]
        [Tooltip("Rearward pump speed (m/s) needed to throw the chambered shell out. Slower than this and the shell is held out on the extractor so the player can pluck it by hand. Same idea as Schofield.MinEjectVelocity.")]
        public float MinEjectSpeed = 1.5f;

        /// <summary>Write the measured pump speed to the log while it is moving, for tuning.</summary>
        [Tooltip("Log the measured pump speed while it is moving, to tune Min Eject Speed.")]
        public bool LogPumpSpeed = false;

        /// <summary>Indicates whether the external toggle link is currently down (locked).</summary>
        private bool isToggleLinkDown = false;

        /// <summary>Progress value at which the current forward motion began.</summary>
        private float forwardStartProgress = 0.0f;

        // Held-shell state (set when the rear is reached with a full chamber).
        private bool shellHeldOut = false;
        private float shellLift = 0f;             // 0..1 loaded→eject-point, driven for the proxy

        // Speed measurement: rearward handle speed in m/s, smoothed.
        private float lastPumpProgress = 1.0f;
        private float pumpSpeed = 0f;

        public override void Start()
        {
            parentShotgun = GetComponentInParent<TubeFedShotgun>();
            if (parentShotgun != null)
            {
                pumpHandle = parentShotgun.Handle;
            }

            if (ToggleBolt != null)
            {
                ToggleBolt.localRotation = Quaternion.Euler(ToggleResetAngle, 0f, 0f);
            }

            if (ClipToRotate != null)
            {
                Vector3 e = ClipToRotate.localEulerAngles;
                clipEulerX = e.x;
                clipEulerY = e.y;
            }

            if (pumpHandle != null)
            {
                pumpProgress = pumpHandle.GetBoltLerpBetweenRearAndFore();
            }

            base.Start();
        }

        private void RunToggleUpdate()
        {
            if (pumpHandle == null || ToggleBolt == null)
            {
                return;
            }

            pumpProgress = Mathf.Clamp01(pumpHandle.GetBoltLerpBetweenRearAndFore());
            MeasurePumpSpeed();

            // Reset toggle angle at start of each update; will be overridden based on state and phase
            float angle = ToggleResetAngle;

            switch (currentState)
            {
                case PumpState.Forward:
                    angle = ToggleResetAngle;
                    isToggleLinkDown = false;

                    if (pumpProgress < FullyForwardThreshold)
                    {
                        currentState = PumpState.Rearward;
                    }
                    break;

                case PumpState.Rearward:
                    if (pumpProgress >= ToggleDropThreshold)
                    {
                        angle = Mathf.Lerp(ToggleResetAngle, ToggleDownAngle, (1f - pumpProgress) / (1f - ToggleDropThreshold));
                    }
                    else
                    {
                        angle = ToggleDownAngle;
                    }

                    if (pumpProgress < ToggleDropThreshold)
                    {
                        isToggleLinkDown = true;
                    }

                    if (pumpProgress <= FullyRearThreshold)
                    {
                        springBounceFactor = Random.Range(minBounceFactor, maxBounceFactor);

                        shellHeldOut = parentShotgun != null
                                       && parentShotgun.Chamber != null
                                       && parentShotgun.Chamber.IsFull;

                        currentState = PumpState.SpringUp;
                        springTimer = 0f;
                        springStartAngle = ToggleDownAngle;

                        BoltEvent_SmackRear();
                        BoltEvent_ExtractRoundFromMag();
                        BoltEvent_EjectRound();
                    }
                    else if (pumpProgress >= FullyForwardThreshold)
                    {
                        currentState = PumpState.Forward;
                        angle = ToggleResetAngle;
                        isToggleLinkDown = false;
                    }
                    break;

                case PumpState.SpringUp:
                    springTimer += Time.deltaTime;
                    float tSpring = Mathf.Clamp01(springTimer / springDuration);

                    float elasticT = ElasticBounce(tSpring, springBounceFactor);
                    angle = Mathf.Lerp(springStartAngle, ToggleEjectAngle, elasticT);

                    if (springTimer > 0f)
                    {
                        isToggleLinkDown = false;
                    }

                    if (tSpring >= 1f)
                    {
                        currentState = PumpState.AtRear;
                        angle = ToggleEjectAngle;

                        // Spring-up complete: cock the hammer.
                        if (parentShotgun != null)
                            parentShotgun.CockHammer();
                    }
                    break;

                case PumpState.AtRear:
                    angle = ToggleEjectAngle;

                    if (1f - pumpProgress <= ClipRotationEndProgress + 0.12f)
                    {
                        forwardStartProgress = pumpProgress;
                        currentState = PumpState.ForwardMotion;
                    }
                    break;

                case PumpState.ForwardMotion:
                    float fwdRange = FullyForwardThreshold - forwardStartProgress;
                    float t = (fwdRange > 0f) ? Mathf.Clamp01((pumpProgress - forwardStartProgress) / fwdRange) : 1f;
                    angle = Mathf.Lerp(ToggleEjectAngle, ToggleResetAngle, t);

                    if (pumpProgress >= FullyForwardThreshold)
                    {
                        currentState = PumpState.Forward;
                        angle = ToggleResetAngle;

                        // Full forward arrival: fire the arrive event, and the caught event if the
                        // shotgun's bolt is locked.
                        BoltEvent_ArriveAtFore();
                        if (parentShotgun != null && parentShotgun.Bolt != null
                            && parentShotgun.Bolt.m_isBoltLocked)
                            BoltEvent_BoltCaught();
                    }
                    break;
            }

            ToggleBolt.localRotation = Quaternion.Euler(angle, 0f, 0f);

            // Mirror the pump state into CurPos.
            ApplyCurPos();

            // How far the shell has travelled from chambered to eject point.
            UpdateShellLift();

            float progress = 1f - pumpProgress;
            if (ClipToRotate != null)
            {
                float zAngle = 0f;

                if (progress >= ClipRotationBeginProgress)
                    zAngle = ClipMaxZAngle;
                else if (progress <= ClipRotationEndProgress)
                    zAngle = 0f;
                else
                {
                    float t = (progress - ClipRotationEndProgress) / (ClipRotationBeginProgress - ClipRotationEndProgress);
                    zAngle = Mathf.Lerp(0f, ClipMaxZAngle, t);
                }

                ClipToRotate.localRotation = Quaternion.Euler(clipEulerX, clipEulerY, zAngle);
            }
        }

        /// <summary>Mirror the custom phase into TubeFedShotgunBolt.CurPos: forward only while at rest forward.</summary>
        public void ApplyCurPos()
        {
            CurPos = currentState != PumpState.Forward
                     ? TubeFedShotgunBolt.BoltPos.ForwardToMid
                     : TubeFedShotgunBolt.BoltPos.Forward;
        }

        /// <summary>
        /// Rearward speed of the handle along its rail (m/s), limited by the rearward velocity of
        /// the pumping hand along the gun's forward axis, and smoothed over time.
        /// </summary>
        private void MeasurePumpSpeed()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f || parentShotgun == null
                || pumpHandle.Point_Bolt_Forward == null || pumpHandle.Point_Bolt_Rear == null)
            {
                lastPumpProgress = pumpProgress;
                return;
            }

            float travel = Vector3.Distance(pumpHandle.Point_Bolt_Forward.position, pumpHandle.Point_Bolt_Rear.position);
            float rawSpeed = ((lastPumpProgress - pumpProgress) / dt) * travel; // +rearward
            lastPumpProgress = pumpProgress;

            FVRViveHand pumpHand = GetPumpingHand();
            if (pumpHand != null)
            {
                float toRear = Mathf.Max(0f, -Vector3.Dot(pumpHand.Input.VelLinearWorld, parentShotgun.transform.forward));
                rawSpeed = Mathf.Min(rawSpeed, toRear);
            }

            pumpSpeed = Mathf.Lerp(pumpSpeed, rawSpeed, Mathf.Clamp01(dt * 25f));
            if (LogPumpSpeed && Mathf.Abs(pumpSpeed) > 0.1f)
                Debug.Log("[ToggleLinkShotgun] pump speed " + pumpSpeed.ToString("F2") + " m/s (eject at " + MinEjectSpeed.ToString("F2") + ")");
        }

        /// <summary>The hand currently working the action: the hand holding the pump handle, or the
        /// hand alt-holding the gun.</summary>
        private FVRViveHand GetPumpingHand()
        {
            if (pumpHandle.IsHeld) return pumpHandle.m_hand;
            if (parentShotgun.IsAltHeld) return parentShotgun.m_hand;
            return null;
        }

        /// <summary>
        /// 0..1 travel of the shell from chambered (0) to the eject point (1). The hold is released
        /// when the chamber empties, the slide is at rest forward or it passes the drop threshold.
        /// </summary>
        private void UpdateShellLift()
        {
            if (shellHeldOut)
            {
                if (parentShotgun == null || parentShotgun.Chamber == null
                    || !parentShotgun.Chamber.IsFull
                    || currentState == PumpState.Forward
                    || pumpProgress >= ToggleDropThreshold)
                {
                    shellHeldOut = false;
                }
            }

            float span = ToggleDropThreshold - FullyRearThreshold;
            float loaded = (span > 1e-4f) ? Mathf.Clamp01((ToggleDropThreshold - pumpProgress) / span) : 1f;

            shellLift = (isToggleLinkDown || shellHeldOut) ? loaded : 0f;
        }

        /// <summary>0..1 travel of the chambered shell toward the eject point.</summary>
        public float ShellLift
        {
            get { return shellLift; }
        }

        /// <summary>True when the pump moves fast enough to eject.</summary>
        public bool IsPumpFast
        {
            get { return pumpSpeed >= MinEjectSpeed; }
        }

        /// <summary>Elastic easing for the spring-up snap.</summary>
        private float ElasticBounce(float t, float amplitude)
        {
            if (t == 0f) return 0f;
            if (t == 1f) return 1f;

            float c4 = (2f * Mathf.PI) / 3f;
            return Mathf.Pow(2f, -10f * t) * Mathf.Sin((t * 10f - 0.75f) * c4) * amplitude + 1f;
        }

        // Invokes the non-public base bolt event by name; a missing method is skipped.
        private void InvokeBaseMethod(string methodName)
        {
            System.Reflection.MethodInfo m = typeof(TubeFedShotgunBolt).GetMethod(methodName,
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (m != null) m.Invoke(this, null);
        }

        protected void BoltEvent_ArriveAtFore() { InvokeBaseMethod("BoltEvent_ArriveAtFore"); }
        protected void BoltEvent_EjectRound() { InvokeBaseMethod("BoltEvent_EjectRound"); }
        protected void BoltEvent_ExtractRoundFromMag() { InvokeBaseMethod("BoltEvent_ExtractRoundFromMag"); }
        protected void BoltEvent_SmackRear() { InvokeBaseMethod("BoltEvent_SmackRear"); }
        protected void BoltEvent_BoltCaught() { InvokeBaseMethod("BoltEvent_BoltCaught"); }

        /// <summary>Current handle progress between rear (0) and fore (1).</summary>
        public float PumpProgress => pumpProgress;

        /// <summary>True when the slide is at rest in the forward position.</summary>
        public bool IsBoltAtRest => currentState == PumpState.Forward;

        /// <summary>True while the toggle link is down.</summary>
        public bool IsToggleLinkDown => isToggleLinkDown;

        /// <summary>Called by the parent shotgun's Update.</summary>
        public void UpdateBolt()
        {
            RunToggleUpdate();
        }
    }
}
