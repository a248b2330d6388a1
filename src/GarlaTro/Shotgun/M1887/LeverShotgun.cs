/*
 * Runs a lever-action shotgun that has a main chamber plus a lifter chamber on a
 * LeverShotgunLifter carrier, fed from a tube magazine. Hand input in UpdateInteraction sets a
 * target lever angle, and FVRFixedUpdate eases the real angle toward it. UpdateLever turns that
 * angle into Rear, Middle and Forward states, and the state changes do the work. Opening cocks the
 * hammer, ejects the chambered shell and schedules the lifter to rise; closing lowers the lifter,
 * moves its round into the chamber and, if the lifter is empty, puts the next magazine round on
 * it. FVRUpdate helpers animate extraction and feeding from the lever angle, raise the lifter once
 * the ejected shell is clear, and return a lifter round to the tube when the tube count grows.
 * Firing needs the lever Rear, the hammer cocked and a trigger pull; an optional spin mode rotates
 * the pose holder from hand velocity.
 */
using FistVR;
using System.Collections.Generic;
using UnityEngine;

namespace GarlaTro.Shotgun.M1887
{
    public class LeverShotgun : FVRFireArm
    {
        /// <summary>
        /// Rear is the closed end at LeverAngleRange.y, Forward the open end at LeverAngleRange.x,
        /// and Middle is anything between. Middle also covers the single frame after the lever
        /// jumps straight from one end to the other.
        /// </summary>
        public enum ZPos
        {
            Forward,
            Middle,
            Rear
        }

        /// <summary>
        /// Up lets the lifter round animate into the main chamber; Down makes the lifter chamber
        /// and the reload trigger reachable.
        /// </summary>
        public enum LifterState
        {
            Down,
            Up
        }

        /// <summary>
        /// Starts at Rear so that, with the lever at its initial angle of 0, the first UpdateLever
        /// sees no closing edge.
        /// </summary>
        ZPos m_curLeverPos = ZPos.Rear;
        /// <summary>
        /// Holds the previous frame's state; every edge in UpdateLever is found by comparing it
        /// with m_curLeverPos.
        /// </summary>
        ZPos m_lastLeverPos = ZPos.Rear;
        public ZPos CurLeverPos { get { return m_curLeverPos; } }

        [Header("LeverAction Config")]
        public FVRFireArmChamber Chamber;
        public Transform Lever;
        public Transform LeverRoot;
        public Transform Hammer;
        public Transform Trigger;
        public Vector2 TriggerRotRange;
        public FVRAlternateGrip ForeGrip;
        bool useLinearRacking = true;
        /// <summary>
        /// x is the fully open angle and y the fully closed one, in degrees about the lever's local
        /// X axis. x must stay below y because the angular mode clamps between them in that order.
        /// </summary>
        public Vector2 LeverAngleRange = new Vector2(-68, 0);
        /// <summary>
        /// x is the cocked angle and y the rest angle; while uncocked, the hammer follows the lever
        /// from y toward x.
        /// </summary>
        public Vector2 HammerAngleRange = new Vector2(-36, 0);
        /// <summary>
        /// Given in gun-local axes and turned into a world vector from transform right, up and
        /// forward at the moment of ejection; EjectionSpin is converted the same way.
        /// </summary>
        public Vector3 EjectionDir = new Vector3(0, 2, 0);
        public Vector3 EjectionSpin = new Vector3(80f, 0, 0);
        /// <summary>
        /// Together with TriggerFiringThreshold this forms a hysteresis band. The cycle latches at
        /// 0.8 or above and clears only at 0.1 or below, so a trigger resting between the two keeps
        /// its previous state.
        /// </summary>
        public float TriggerResetThreshold = 0.1f;
        public float TriggerFiringThreshold = 0.8f;

        [Header("Lever Feel Tuning")]
        [Tooltip("Degrees of tolerance for when the lever's current rotation counts as fully open or fully closed. Within this many degrees of either end, ejection/chambering/hammer-cock trigger. Larger = more forgiving about needing to hit the exact endpoint.")]
        public float LeverPositionTolerance = 1.0f;
        [Tooltip("How far apart (in meters) the player's hands need to move, at minimum, to fully cycle the lever from closed to open. Smaller = a more sensitive/twitchy racking motion, larger = requires a bigger physical pull.")]
        public float RackingDistanceForFullPull = 0.04f;
        [Tooltip("Fraction (0-1) of Racking Distance For Full Pull the player's hands must move apart before the lever starts rotating at all. Prevents tiny hand jitter from nudging the lever open.")]
        [Range(0f, 1f)] public float RackingDeadzoneFraction = 0.125f;
        [Tooltip("Fraction (0-1) of Racking Distance For Full Pull the player needs to reach before the lever snaps the rest of the way open on its own. Lower this to make full cycling easier without requiring a precise, complete pull all the way to the physical limit.")]
        [Range(0f, 1f)] public float RackingSnapFraction = 0.875f;
        [Tooltip("Degrees per second the lever visually rotates toward its target position once a cycle starts. Higher = snappier, more immediate lever movement.")]
        public float LeverRotationSpeed = 700f;

        [Header("Round Positions Config")]
        public Transform ReceiverLowerPathForward;
        public Transform ReceiverLowerPathRearward;
        public Transform ReceiverUpperPathForward;
        public Transform ReceiverUpperPathRearward;
        public Transform ReceiverEjectionPathForward;
        public Transform ReceiverEjectionPathRearward;
        public Transform ReceiverEjectionPoint;

        bool m_isHammerCocked;
        public bool IsHammerCocked { get { return m_isHammerCocked; } }

        [Header("Spinning Config")]
        public Transform PoseSpinHolder;
        public bool CanSpin = false;
        bool m_isSpinning = false;

        /// <summary>
        /// Each piece is blended from PosBack at the closed lever to PosForward at the open lever,
        /// as a position or as Euler angles depending on InterpStyle.
        /// </summary>
        public LeverActuatedPiece[] ActuatedPieces;

        [Header("M1887 Lifter Config")]
        public LeverShotgunLifter Carrier;
        public FVRFireArmChamber LifterChamber;
        public FVRFireArmMagazineReloadTrigger MagazineReloadTrigger;
        public GameObject ReloadTriggerWell;
        /// <summary>
        /// Set on the opening edge and cleared when the carrier rises or the lever closes;
        /// m_ejectedRound is the shell thrown on that edge, whose distance decides when the carrier
        /// may rise.
        /// </summary>
        bool m_lifterRaisePending = false;
        FVRFireArmRound m_ejectedRound = null;
        float m_lifterRaiseTimer = 0f;
        [Header("Lifter Timing")]
        [Tooltip("How far (in meters) the ejected shell must travel from ReceiverEjectionPoint before the lifter raises. The carrier can't rise through a shell that's still in the receiver.")]
        public float LifterRaiseClearDistance = 0.08f;
        [Tooltip("Max seconds to wait for the ejected shell to clear before raising the lifter anyway (shell snagged, grabbed out of the air, etc).")]
        public float LifterRaiseMaxDelay = 0.3f;

        public enum ActuationType
        {
            Lever,
            Hammer
        }

        [System.Serializable]
        public class LeverActuatedPiece
        {
            public Transform Piece;
            public Vector3 PosBack;
            public Vector3 PosForward;
            public FVRPhysicalObject.InterpStyle InterpStyle;
            public ActuationType ActuationType;
        }

        /// <summary>
        /// When set, a shot needs a fresh TriggerDown press; otherwise it needs the latched
        /// m_hasTriggerCycled.
        /// </summary>
        public bool FireOnTriggerDown;
        float m_triggerFloat;
        bool m_hasTriggerCycled;
        /// <summary>
        /// Previous-frame values for edge detection; each pair's init flag makes the first frame
        /// only record a value, with no sound and no absorption.
        /// </summary>
        bool m_lifterWasFullLastFrame = false;
        bool m_hasInitLifterFillTracking = false;
        bool m_suppressNextLifterFillSound = false;
        int m_lastMagazineRoundCount = 0;
        bool m_hasInitMagazineTracking = false;
        /// <summary>
        /// Hand angle about LeverRoot.right captured by SetBaseHandAngle; the angular racking mode
        /// measures from it.
        /// </summary>
        float BaseAngleOffset;
        /// <summary>
        /// Racking progress in meters, kept between 0 and RackingDistanceForFullPull, and mapped
        /// linearly onto the lever angle.
        /// </summary>
        float m_rackingDisplacement;

        /// <summary>
        /// Current and target lever angles in degrees. UpdateLever writes the target, and
        /// FVRFixedUpdate moves the current angle toward it.
        /// </summary>
        float m_curLeverRot;
        float m_tarLeverRot;
        /// <summary>
        /// Set true on the opening edge and false on the closing edge. While true, the chambered
        /// round is not animated along the extraction path, and a repeat arrival at Forward neither
        /// ejects again nor re-arms the lifter raise.
        /// </summary>
        bool m_isActionMovingForward;
        bool m_isLeverReleasePressed;
        /// <summary>
        /// Spin angle and spin speed for PoseSpinHolder, both reset to 0 whenever spinning stops.
        /// </summary>
        float xSpinRot;
        float xSpinVel;

        FVRFirearmMovingProxyRound m_proxy;

        /// <summary>
        /// The proxy stubs are filled in before the chambers are registered. FChambers gets the
        /// main chamber first and then the lifter, the same order GetChamberRoundList reports them
        /// in.
        /// </summary>
        public override void Awake()
        {
            base.Awake();
            EnsureChamberProxyStub(Chamber);
            EnsureChamberProxyStub(LifterChamber);
            FChambers.Add(Chamber);
            if (LifterChamber != null) FChambers.Add(LifterChamber);

            GameObject proxy = new GameObject("m_proxyRound");
            m_proxy = proxy.AddComponent<FVRFirearmMovingProxyRound>();
            m_proxy.Init(transform);

            // Rest pose that racking offsets from and that release and spinning restore;
            // PoseSpinHolder must be assigned or Awake throws here.
            m_baseSpinPosition = PoseSpinHolder.localPosition;
        }

        // Fill in any missing proxy holder, mesh or renderer so the base null checks pass.
        static void EnsureChamberProxyStub(FVRFireArmChamber chamber)
        {
            if (chamber == null) return;
            // The holder is parented without keeping its world pose, so it sits at the chamber
            // origin, the same local pose the per-frame code resets proxies to.
            if (chamber.ProxyRound == null)
            {
                GameObject holderObj = new GameObject("ProxyRoundStub");
                holderObj.transform.SetParent(chamber.transform, false);
                chamber.ProxyRound = holderObj.transform;
            }
            if (chamber.ProxyMesh == null)
            {
                chamber.ProxyMesh = chamber.ProxyRound.gameObject.AddComponent<MeshFilter>();
            }
            if (chamber.ProxyRenderer == null)
            {
                chamber.ProxyRenderer = chamber.ProxyRound.gameObject.AddComponent<MeshRenderer>();
                chamber.ProxyRenderer.enabled = false;
            }
        }

        public override void BeginInteraction(FVRViveHand hand)
        {
            base.BeginInteraction(hand);
            // Captures the starting hand angle so that angular racking does not jump to wherever
            // the hand happens to point.
            SetBaseHandAngle(hand);
        }

        public override void FVRUpdate()
        {
            base.FVRUpdate();

            // Fill detection runs before tube absorption, so a lifter round returned to the tube
            // this frame is seen as a falling edge next frame and plays no sound.
            UpdateLifterManualFillDetection();
            UpdateLifterTubeAbsorption();
            UpdatePendingLifterRaise();
            UpdateChamberExtraction();
            UpdateLifterFeed();
        }

        void UpdateChamberExtraction()
        {
            if (Chamber == null || Chamber.ProxyRound == null || ReceiverEjectionPathForward == null || ReceiverEjectionPathRearward == null) return;

            // Waits while the chamber's own load animation is still running, so it is not
            // overwritten mid-blend.
            if (Chamber.m_animateToLerp < 1.0f) return;

            if (Chamber.IsFull && !m_isActionMovingForward)
            {
                // 0 at the closed angle and 1 at the open one; with the default range, a lever at
                // -17 degrees puts the shell a quarter of the way down the ejection path.
                float extractionLerp = Mathf.InverseLerp(LeverAngleRange.y, LeverAngleRange.x, m_curLeverRot);
                Chamber.ProxyRound.position = Vector3.Lerp(
                    ReceiverEjectionPathForward.position,
                    ReceiverEjectionPathRearward.position,
                    extractionLerp);
                Chamber.ProxyRound.rotation = Quaternion.Slerp(
                    ReceiverEjectionPathForward.rotation,
                    ReceiverEjectionPathRearward.rotation,
                    extractionLerp);
            }
            else
            {
                // Any other case snaps the proxy back to the chamber origin.
                Chamber.ProxyRound.localPosition = Vector3.zero;
                Chamber.ProxyRound.localRotation = Quaternion.identity;
            }
        }

        void UpdatePendingLifterRaise()
        {
            if (!m_lifterRaisePending) return;

            m_lifterRaiseTimer += Time.deltaTime;

            // A shell that no longer exists counts as cleared.
            bool shellCleared = m_ejectedRound == null ||
                                Vector3.Distance(m_ejectedRound.transform.position, ReceiverEjectionPoint.position) >= LifterRaiseClearDistance;

            // The carrier rises on the first of three conditions: the shell is clear, the delay
            // has run out, or the lever has left Forward. This keeps a pending raise from
            // outliving the open lever.
            if (shellCleared || m_lifterRaiseTimer >= LifterRaiseMaxDelay || m_curLeverPos != ZPos.Forward)
            {
                RaisePendingLifter();
            }
        }

        void RaisePendingLifter()
        {
            // The pending state is cleared before raising, so this runs once per opening.
            m_lifterRaisePending = false;
            m_ejectedRound = null;

            if (Carrier != null) Carrier.SetLifterState(LifterState.Up);
        }

        void UpdateLifterFeed()
        {
            if (LifterChamber == null || Chamber == null || LifterChamber.ProxyRound == null) return;

            if (LifterChamber.m_animateToLerp < 1.0f) return;

            // The round only travels when the carrier is up, the lifter holds a round and the main
            // chamber is empty.
            bool canFeedFromLifter = Carrier != null &&
                                     Carrier.GetLifterState() == LifterState.Up &&
                                     LifterChamber.IsFull &&
                                     !Chamber.IsFull;

            if (canFeedFromLifter)
            {
                // The inverse of the lever's open fraction. With defaults, the round sits on the
                // lifter at -68, halfway to the chamber at -34, and at the chamber at 0.
                float feedLerp = 1f - Mathf.InverseLerp(LeverAngleRange.y, LeverAngleRange.x, m_curLeverRot);
                LifterChamber.ProxyRound.position = Vector3.Lerp(
                    LifterChamber.transform.position,
                    Chamber.transform.position,
                    feedLerp);
                LifterChamber.ProxyRound.rotation = Quaternion.Slerp(
                    LifterChamber.transform.rotation,
                    Chamber.transform.rotation,
                    feedLerp);
            }
            else
            {
                // Otherwise the proxy rests at the lifter chamber's origin.
                LifterChamber.ProxyRound.localPosition = Vector3.zero;
                LifterChamber.ProxyRound.localRotation = Quaternion.identity;
            }
        }

        void UpdateLifterManualFillDetection()
        {
            if (LifterChamber == null) return;

            bool isFull = LifterChamber.IsFull;
            if (!m_hasInitLifterFillTracking)
            {
                m_lifterWasFullLastFrame = isFull;
                m_hasInitLifterFillTracking = true;
                return;
            }

            // Sounds only on an empty-to-full change that the code did not cause itself; the
            // closing-edge magazine pop and SetLoadedChambers set the suppression flag just before
            // filling.
            if (isFull && !m_lifterWasFullLastFrame && !m_suppressNextLifterFillSound)
            {
                PlayAudioEvent(FirearmAudioEventType.CatchOnSear);
            }

            m_lifterWasFullLastFrame = isFull;
            // The suppression covers only this one frame's check.
            m_suppressNextLifterFillSound = false;
        }

        void UpdateLifterTubeAbsorption()
        {
            if (Magazine == null || LifterChamber == null) return;

            int currentMagazineRoundCount = Magazine.m_numRounds;
            if (!m_hasInitMagazineTracking)
            {
                m_lastMagazineRoundCount = currentMagazineRoundCount;
                m_hasInitMagazineTracking = true;
                return;
            }

            // If the tube count grew since the last frame while the lifter holds a round and the
            // tube still has room, the lifter round goes back into the tube. For example, 3 rounds
            // going to 4 with a full lifter moves the lifter round in, making 5.
            if (currentMagazineRoundCount > m_lastMagazineRoundCount && LifterChamber.IsFull && !Magazine.IsFull())
            {
                FVRFireArmRound round = LifterChamber.GetRound();
                if (round != null)
                {
                    Magazine.AddRound(round, true, true, false);
                    LifterChamber.SetRound(null, false);
                    // Re-reads the count after the add, so the round moved here is not taken as a
                    // new increase next frame.
                    currentMagazineRoundCount = Magazine.m_numRounds;
                }
            }

            m_lastMagazineRoundCount = currentMagazineRoundCount;
        }

        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);

            UpdateLever();

            // The trigger model follows the raw input even when the pull is not counted for
            // firing.
            Trigger.localEulerAngles = new Vector3(Mathf.Lerp(TriggerRotRange.x, TriggerRotRange.y, hand.Input.TriggerFloat), 0, 0);

            // When the pull is not counted, m_triggerFloat keeps its last value instead of
            // dropping to zero.
            if (m_hasTriggeredUpSinceBegin && !IsAltHeld)
                m_triggerFloat = hand.Input.TriggerFloat;
            
            if (!m_hasTriggerCycled)
            {
                if (m_triggerFloat >= TriggerFiringThreshold)
                    m_hasTriggerCycled = true;
            }
            else
            {
                if (m_triggerFloat <= TriggerResetThreshold)
                    m_hasTriggerCycled = false;
            }

            // A shot also needs an empty or unspent chamber. With an empty chamber, Fire still
            // drops the hammer and plays the hammer hit but does not shoot.
            if (m_curLeverPos == ZPos.Rear && !IsAltHeld && m_hasTriggeredUpSinceBegin && m_isHammerCocked && ((FireOnTriggerDown && hand.Input.TriggerDown) || (!FireOnTriggerDown && m_hasTriggerCycled))
                && (!Chamber.IsFull || !Chamber.IsSpent))
            {
                Fire();
                if (!FireOnTriggerDown) m_hasTriggerCycled = true;
            }

            // With defaults, a half-open lever at -34 puts the uncocked hammer at -18; once cocked
            // on the opening edge, the hammer stays at the cocked angle whatever the lever does.
            float hammerAnimT = Mathf.InverseLerp(LeverAngleRange.y, LeverAngleRange.x, m_curLeverRot);
            if (Hammer != null)
            {
                if (m_isHammerCocked)
                {
                    Hammer.localEulerAngles = new Vector3(HammerAngleRange.x, 0, 0);
                }
                else
                {
                    Hammer.localEulerAngles = new Vector3(Mathf.Lerp(HammerAngleRange.y, HammerAngleRange.x, hammerAnimT), 0, 0);
                }
            }
        }

        public override void EndInteraction(FVRViveHand hand)
        {
            // The trigger model is returned to rest before the base class releases the hand.
            Trigger.localEulerAngles = new Vector3(0, 0, 0);
            base.EndInteraction(hand);
        }

        void SetBaseHandAngle(FVRViveHand hand)
        {
            // Projects the hand's forward onto the plane normal to LeverRoot.right and takes the
            // signed angle from LeverRoot.forward about that axis; Atan2 of the sine and cosine
            // terms gives a value in -180 to 180. It reads m_hand rather than the hand argument.
            Vector3 perp = Vector3.ProjectOnPlane(m_hand.PoseOverride.forward, LeverRoot.right).normalized;
            Vector3 refDir = LeverRoot.forward;
            float signedAngleDegrees = Mathf.Atan2(Vector3.Dot(LeverRoot.right, Vector3.Cross(refDir, perp)), Vector3.Dot(refDir, perp)) * Mathf.Rad2Deg;
            BaseAngleOffset = signedAngleDegrees;
        }

        Vector3 m_baseSpinPosition = Vector3.zero;
        float curDistanceBetweenGrips = 1f;
        float lastDistanceBetweenGrips = -1f;

        /// <summary>
        /// Runs once per interaction update. It turns input into m_tarLeverRot, classifies the
        /// current angle as Rear, Middle or Forward, acts on state edges, and then updates chamber
        /// access and the actuated pieces.
        /// </summary>
        void UpdateLever()
        {
            bool isTouchPressed = false;
            bool isTouchLifted = false;

            if (IsHeld)
            {
                // Determine the input based on the current interaction mode.
                if (m_hand.IsInStreamlinedMode)
                {
                    isTouchPressed = m_hand.Input.BYButtonPressed;
                    isTouchLifted = m_hand.Input.BYButtonUp;
                }
                else
                {
                    isTouchPressed = m_hand.Input.TouchpadPressed;
                    isTouchLifted = m_hand.Input.TouchpadUp;
                }
            }

            m_isLeverReleasePressed = false;
            bool isPrimaryTriggerPressed = false;

            // The foregrip-held branch sets m_isLeverReleasePressed and measures palm distance.
            // The distance uses AltGrip's hand, not ForeGrip's.
            if (!IsAltHeld && ForeGrip.m_hand != null)
            {
                if (ForeGrip.m_hand.Input.TriggerPressed && ForeGrip.m_hasTriggeredUpSinceBegin && GM.Options.ControlOptions.LongGunSnipingAssist != ControlOptions.LongGunSnipingAssistMode.On)
                {
                    isPrimaryTriggerPressed = true;
                }
                m_isLeverReleasePressed = true;
                curDistanceBetweenGrips = Vector3.Distance(m_hand.PalmTransform.position, AltGrip.m_hand.PalmTransform.position);
                // A value of -1 marks that no earlier distance exists, so the first two-handed
                // frame starts with zero change.
                if (lastDistanceBetweenGrips < 0)
                {
                    lastDistanceBetweenGrips = curDistanceBetweenGrips;
                }
            }
            else
            {
                lastDistanceBetweenGrips = -1f;
            }

            // Holding touch or BY is ignored while the gun is alt-held; when CanSpin is set, it
            // turns on spin mode.
            bool cockIsPressed = !IsAltHeld && isTouchPressed;

            m_isSpinning = false;
            if (cockIsPressed && CanSpin)
            {
                m_isSpinning = true;
            }

            bool shouldGrabLever = false;
            // True holds the lever still and re-baselines the hand measures each frame, so no
            // racking builds up. This happens when the gun is closed and cocked and the spin input
            // is not held, and always when there is no AltGrip. A foregrip trigger press clears
            // it, unless AltGrip is missing.
            if (m_isHammerCocked && !cockIsPressed && m_curLeverPos == ZPos.Rear)
            {
                shouldGrabLever = true;
            }
            if (isPrimaryTriggerPressed)
            {
                shouldGrabLever = false;
            }
            if (AltGrip == null && !IsAltHeld)
            {
                shouldGrabLever = true;
            }

            if (shouldGrabLever && useLinearRacking)
            {
                SetBaseHandAngle(m_hand);
                lastDistanceBetweenGrips = curDistanceBetweenGrips;
            }

            // Releasing touch or BY before the pull passes the deadzone sends the lever back to
            // closed and clears all racking progress; past the deadzone, the lever stays where it
            // is.
            if ((isTouchLifted && m_curLeverPos != ZPos.Forward) && m_rackingDisplacement < RackingDeadzoneFraction * RackingDistanceForFullPull)
            {
                m_tarLeverRot = 0f;
                PoseSpinHolder.localPosition = m_baseSpinPosition;
                lastDistanceBetweenGrips = curDistanceBetweenGrips;
                m_rackingDisplacement = 0f;
            }
            else
            if (m_isLeverReleasePressed && !shouldGrabLever)
            {
                if (useLinearRacking)
                {
                    curDistanceBetweenGrips = Vector3.Distance(m_hand.PalmTransform.position, AltGrip.m_hand.PalmTransform.position);
                    Vector3 relative = m_hand.Input.VelLinearWorld - AltGrip.m_hand.Input.VelLinearWorld;

                    // Limits the per-frame change to twice the distance the relative hand speed
                    // covers in one frame. For example, 1 m/s at 0.011 s allows at most 0.022 m.
                    float range = relative.magnitude * Time.deltaTime * 2f;
                    // Positive when the palms are closer than on the previous frame, so racking
                    // progress grows as the distance shrinks and falls as it widens.
                    float rackingShift = Mathf.Clamp(lastDistanceBetweenGrips - curDistanceBetweenGrips, -range, range);
                    
                    m_rackingDisplacement += rackingShift;
                    m_rackingDisplacement = Mathf.Clamp(m_rackingDisplacement, 0f, RackingDistanceForFullPull);

                    // With defaults, progress under 0.005 m is zeroed each frame, so a pull has to
                    // cross the deadzone within one frame's capped step to start at all.
                    if (m_rackingDisplacement < RackingDeadzoneFraction * RackingDistanceForFullPull)
                    {
                        m_rackingDisplacement = 0f;
                    }

                    // With defaults, passing 0.035 m jumps progress to the full 0.04 m, which
                    // drives the lever to fully open.
                    if (m_rackingDisplacement > RackingSnapFraction * RackingDistanceForFullPull)
                    {
                        m_rackingDisplacement = RackingDistanceForFullPull;
                    }

                    // The pose holder slides forward by twice the racking progress, up to 0.08 m
                    // with defaults.
                    PoseSpinHolder.localPosition = m_baseSpinPosition + Vector3.forward * m_rackingDisplacement * 2f;

                    // 0.02 m of progress with defaults gives a target of -34 degrees.
                    m_tarLeverRot = Mathf.Lerp(LeverAngleRange.y, LeverAngleRange.x, m_rackingDisplacement / RackingDistanceForFullPull);

                    lastDistanceBetweenGrips = curDistanceBetweenGrips;
                }
                else
                {
                    Vector3 perp = Vector3.ProjectOnPlane(m_hand.PoseOverride.forward, LeverRoot.right).normalized;
                    Vector3 refDir = LeverRoot.forward;
                    // Same signed angle as SetBaseHandAngle. The offset from the baseline is
                    // tripled and then clamped, so a hand turned -10 degrees asks for -30, and -30
                    // degrees or more hits the -68 limit.
                    float signedAngleDegrees = Mathf.Atan2(Vector3.Dot(LeverRoot.right, Vector3.Cross(refDir, perp)), Vector3.Dot(refDir, perp)) * Mathf.Rad2Deg;
                    signedAngleDegrees -= BaseAngleOffset;
                    signedAngleDegrees *= 3f;
                    signedAngleDegrees = Mathf.Clamp(signedAngleDegrees, LeverAngleRange.x, LeverAngleRange.y);

                    m_tarLeverRot = signedAngleDegrees;
                }
            }
            else if (m_isSpinning)
            {
                // Hand speed above 1 m/s, capped at 4 m/s, gives up to 360 degrees of lever kick,
                // and the kick can be at most half the current spin angle modulo 360. For example,
                // 2 m/s with a 100-degree spin gives min(120, 50), a target of -50.
                float retoggleSensitivity = Mathf.Clamp(m_hand.Input.VelLinearWorld.magnitude - 1f, 0f, 3f);
                float limiter = retoggleSensitivity * 120f;
                float spinPoseRange = Mathf.Repeat(Mathf.Abs(xSpinRot), 360f);
                limiter = Mathf.Clamp(limiter, 0f, spinPoseRange * 0.5f);
                m_tarLeverRot = Mathf.Clamp(-limiter, LeverAngleRange.x, LeverAngleRange.y);
                PoseSpinHolder.localPosition = m_baseSpinPosition;
            }

            // Within tolerance of an end, the lever counts as that end only if the previous frame
            // was not the opposite end. This forces a Middle frame between ends, so each edge
            // below fires once per arrival.
            if (Mathf.Abs(m_curLeverRot - LeverAngleRange.y) < LeverPositionTolerance)
            {
                // Rear
                if (m_lastLeverPos == ZPos.Forward)
                {
                    m_curLeverPos = ZPos.Middle;
                }
                else
                {
                    m_curLeverPos = ZPos.Rear;
                    // The gas-out flag is cleared only at Rear and set at Forward and Middle.
                    IsBreachOpenForGasOut = false;
                }
            }
            else if (Mathf.Abs(m_curLeverRot - LeverAngleRange.x) < LeverPositionTolerance)
            {
                // Forward
                if (m_lastLeverPos == ZPos.Rear)
                {
                    m_curLeverPos = ZPos.Middle;
                }
                else
                {
                    m_curLeverPos = ZPos.Forward;
                    IsBreachOpenForGasOut = true;
                }
            }
            else
            {
                // Middle
                m_curLeverPos = ZPos.Middle;
                IsBreachOpenForGasOut = true;
            }

            // Closing edge: snaps the angle to closed and lowers the carrier, then feeds the
            // chamber from the lifter and refills the lifter from the tube.
            if (m_curLeverPos == ZPos.Rear && m_lastLeverPos != ZPos.Rear)
            {
                m_tarLeverRot = LeverAngleRange.y;

                // A raise still pending counts as raised, so a quick close before the shell clears
                // still feeds the chamber.
                bool wasRaised = Carrier != null && (Carrier.GetLifterState() == LifterState.Up || m_lifterRaisePending);
                m_lifterRaisePending = false;
                m_ejectedRound = null;

                if (Carrier != null) Carrier.SetLifterState(LifterState.Down);
                m_curLeverRot = LeverAngleRange.y;

                // The lifter round moves in only if the chamber is empty; otherwise the closing
                // plays the empty-handle sound.
                if (wasRaised && !Chamber.IsFull && LifterChamber != null && LifterChamber.IsFull)
                {
                    TransferLifterToChamber();
                }
                else
                {
                    PlayAudioEvent(FirearmAudioEventType.HandleBackEmpty);
                }

                if (LifterChamber != null && !LifterChamber.IsFull && Magazine != null && Magazine.HasARound())
                {
                    // A new round is placed on the lifter only when the lifter is empty and the
                    // tube has one; the round starts at the magazine's ejection pose, or the
                    // magazine transform if none is set, and animates from there.
                    GameObject poppedRound = Magazine.RemoveRound(false);
                    FVRFireArmRound poppedFireArmRound = poppedRound != null ? poppedRound.GetComponent<FVRFireArmRound>() : null;
                    if (poppedFireArmRound != null)
                    {
                        // Stops the fill detection from playing its manual-fill sound for this
                        // automatic fill.
                        m_suppressNextLifterFillSound = true;
                        Transform ejPoint = Magazine.RoundEjectionPos != null ? Magazine.RoundEjectionPos : Magazine.transform;
                        LifterChamber.SetRound(poppedFireArmRound, ejPoint.position, ejPoint.rotation);
                    }
                }

                m_isActionMovingForward = false;
            }
            else if (m_curLeverPos == ZPos.Forward && m_lastLeverPos != ZPos.Forward)
            {
                m_tarLeverRot = LeverAngleRange.x;
                m_curLeverRot = LeverAngleRange.x;
                m_isHammerCocked = true;

                PlayAudioEvent(FirearmAudioEventType.Prefire);

                if (!m_isActionMovingForward && Chamber.IsFull)
                {
                    m_hand.Buzz(m_hand.Buzzer.Buzz_OnHoverInteractive);
                    m_ejectedRound = Chamber.EjectRound(ReceiverEjectionPoint.position, transform.right * EjectionDir.x + transform.up * EjectionDir.y + transform.forward * EjectionDir.z, transform.right * EjectionSpin.x + transform.up * EjectionSpin.y + transform.forward * EjectionSpin.z, ReceiverEjectionPoint.position, ReceiverEjectionPoint.rotation, false);
                    PlayAudioEvent(FirearmAudioEventType.HandleForward);
                }
                else {
                    PlayAudioEvent(FirearmAudioEventType.HandleForwardEmpty);
                }

                if (!m_isActionMovingForward && Carrier != null)
                {
                    m_lifterRaisePending = true;
                    m_lifterRaiseTimer = 0f;
                }

                m_isActionMovingForward = true;
            }

            float leverAnimT = Mathf.InverseLerp(LeverAngleRange.y, LeverAngleRange.x, m_curLeverRot);
            bool allowEjection = m_curLeverPos != ZPos.Rear;
            bool chamberEmpty = Chamber != null && !Chamber.IsFull;
            // The main chamber takes a hand-loaded round only while the lever is off Rear and the
            // chamber is empty.
            Chamber.IsAccessible = allowEjection && chamberEmpty;

            if (LifterChamber != null)
            {
                bool carrierDown = Carrier != null && Carrier.GetLifterState() == LifterState.Down;
                // The lifter accepts a round only while the carrier is down and the lifter is
                // empty; with no Carrier it never does.
                LifterChamber.IsAccessible = carrierDown && !LifterChamber.IsFull;
            }

            // Uses the same 0 at closed to 1 at open fraction as the hammer and the extraction
            // path.
            for (int i = 0; i < ActuatedPieces.Length; i++)
            {
                if (ActuatedPieces[i].InterpStyle == FVRPhysicalObject.InterpStyle.Translate)
                {
                    ActuatedPieces[i].Piece.localPosition = Vector3.Lerp(ActuatedPieces[i].PosBack, ActuatedPieces[i].PosForward, leverAnimT);
                }
                else
                {
                    ActuatedPieces[i].Piece.localEulerAngles = Vector3.Lerp(ActuatedPieces[i].PosBack, ActuatedPieces[i].PosForward, leverAnimT);
                }
            }

            m_lastLeverPos = m_curLeverPos;
        }

        void Fire()
        {
            m_isHammerCocked = false;
            PlayAudioEvent(FirearmAudioEventType.HammerHit);
            // The hammer falls and sounds before the chamber check, so a spent chamber or an empty
            // one still uncocks it.
            if (Chamber.Fire())
            {
                Fire(Chamber, GetMuzzle(), true, 1f, -1f);
                FireMuzzleSmoke();
                bool twoHandStabilized = IsTwoHandStabilized();
                // Counts as foregrip-stabilized whenever an AltGrip exists, whether or not it is
                // held.
                bool foregripStabilized = AltGrip != null;
                bool shoulderStabilized = IsShoulderStabilized();
                Recoil(twoHandStabilized, foregripStabilized, shoulderStabilized);
                PlayAudioGunShot(Chamber.GetRound(), GM.CurrentPlayerBody.GetCurrentSoundEnvironment());
            }
        }

        public override void FVRFixedUpdate()
        {
            base.FVRFixedUpdate();
            CheckMagazineState();

            // Moves at most LeverRotationSpeed degrees per second; at 700, a full 68-degree stroke
            // takes about 0.1 s, so the edges in UpdateLever fire only after the lever has caught
            // up.
            m_curLeverRot = Mathf.MoveTowards(m_curLeverRot, m_tarLeverRot, LeverRotationSpeed * Time.deltaTime);

            Lever.localEulerAngles = new Vector3(m_curLeverRot, 0, 0);

            UpdateSpinning();
        }

        void UpdateSpinning()
        {
            // Spinning stops while the gun is unheld or alt-held, and whenever an AltGrip exists;
            // this overrides the flag UpdateLever set.
            if (!IsHeld || IsAltHeld || AltGrip != null)
            {
                m_isSpinning = false;
            }

            if (m_isSpinning)
            {
                Vector3 spinHandVelocity = Vector3.zero;

                if (m_hand != null)
                {
                    spinHandVelocity = m_hand.Input.VelLinearWorld;
                }

                // Hand motion along the gun's up axis drives the spin; clamping to the hand speed
                // makes a hand moving slower than 1 m/s push less.
                float spinInputAlignment = Vector3.Dot(spinHandVelocity.normalized, transform.up);
                spinInputAlignment = Mathf.Clamp(spinInputAlignment, -spinHandVelocity.magnitude, spinHandVelocity.magnitude);

                // Below 90 deg/s, any push changes the spin; above it, only pushes in the spin's
                // own direction add speed.
                if (Mathf.Abs(xSpinVel) < 90f)
                {
                    xSpinVel += spinInputAlignment * Time.deltaTime * 600f;
                }
                else
                {
                    if (Mathf.Sign(spinInputAlignment) == Mathf.Sign(xSpinVel))
                    {
                        xSpinVel += spinInputAlignment * Time.deltaTime * 600f;
                    }
                }

                // Below 90 deg/s, a small 50 deg/s² bias builds speed in the current spin
                // direction, positive when the gun's up points downward and negative when it
                // points upward.
                if (Mathf.Abs(xSpinVel) < 90f)
                {
                    if (Vector3.Dot(transform.up, Vector3.down) >= 0 && Mathf.Sign(xSpinVel) == 1f)
                    {
                        xSpinVel += Time.deltaTime * 50f;
                    }

                    if (Vector3.Dot(transform.up, Vector3.down) < 0 && Mathf.Sign(xSpinVel) == -1f)
                    {
                        xSpinVel -= Time.deltaTime * 50f;
                    }
                }

                // Speed is capped at 200, turns the angle at five times its value per second, and
                // decays toward 0 each frame.
                xSpinVel = Mathf.Clamp(xSpinVel, -200, 200);

                xSpinRot += xSpinVel * Time.deltaTime * 5f;

                PoseSpinHolder.localEulerAngles = new Vector3(xSpinRot, 0, 0);
                xSpinVel = Mathf.Lerp(xSpinVel, 0, Time.deltaTime * 0.6f);
            }
            else
            {
                // Any frame without spinning zeroes both values and returns the holder to no
                // rotation.
                xSpinRot = 0;
                xSpinVel = 0;

                PoseSpinHolder.localEulerAngles = new Vector3(xSpinRot, 0, 0);
            }
        }

        void TransferLifterToChamber()
        {
            FVRFireArmRound round = LifterChamber.GetRound();
            if (round != null)
            {
                // The round starts from the lifter proxy's current pose. The chamber animation is
                // then marked complete and its proxy zeroed, so the shell appears seated at once.
                Chamber.SetRound(round, LifterChamber.ProxyRound.position, LifterChamber.ProxyRound.rotation);
                Chamber.m_animateToLerp = 1f;
                Chamber.ProxyRound.localPosition = Vector3.zero;
                Chamber.ProxyRound.localEulerAngles = Vector3.zero;
                LifterChamber.SetRound(null, false);
                if (m_hand != null) m_hand.Buzz(m_hand.Buzzer.Buzz_OnHoverInteractive);
                PlayAudioEvent(FirearmAudioEventType.HandleBack);
            }
            else
            {
                // A full lifter that returns no round is still cleared, so it cannot stay full
                // with nothing in it.
                LifterChamber.SetRound(null, false);
            }
        }

        void CheckMagazineState()
        {
            if (Magazine == null) return;

            bool magFull = Magazine.IsFull();
            bool carrierDown = Carrier != null && Carrier.GetLifterState() == LifterState.Down;
            // The reload trigger and its well are active only while the lever is off Rear, the
            // carrier is down and the tube has room; with no Carrier, they stay off.
            bool reloadAccessible = m_curLeverPos != ZPos.Rear && carrierDown && !magFull;

            if (MagazineReloadTrigger != null)
                MagazineReloadTrigger.gameObject.SetActive(reloadAccessible);

            if (ReloadTriggerWell != null)
                ReloadTriggerWell.SetActive(reloadAccessible);
        }

        public void NotifyLifterLowered()
        {
            // Only acts while the lever is off Rear: a lifter round is returned to the tube if the
            // tube has room, and otherwise stays on the lifter.
            if (m_curLeverPos == ZPos.Rear) return;
            if (LifterChamber == null || !LifterChamber.IsFull) return;

            if (Magazine != null && !Magazine.IsFull())
            {
                FVRFireArmRound round = LifterChamber.GetRound();
                if (round != null)
                {
                    Magazine.AddRound(round, true, true, false);
                    LifterChamber.SetRound(null, false);
                }
            }
        }

        public void NotifyLifterRaised()
        {
        }

        /// <summary>
        /// Lists unspent rounds with the main chamber first and the lifter second, matching the
        /// order SetLoadedChambers reads them.
        /// </summary>
        public override List<FireArmRoundClass> GetChamberRoundList()
        {
            List<FireArmRoundClass> list = new List<FireArmRoundClass>();
            if (Chamber.IsFull && !Chamber.IsSpent)
            {
                list.Add(Chamber.GetRound().RoundClass);
            }
            if (LifterChamber != null && LifterChamber.IsFull && !LifterChamber.IsSpent)
            {
                list.Add(LifterChamber.GetRound().RoundClass);
            }

            // An empty result is returned as null, not as an empty list.
            return list.Count > 0 ? list : null;
        }

        public override void SetLoadedChambers(List<FireArmRoundClass> rounds)
        {
            // The first round goes to the main chamber; a second goes to the lifter when one
            // exists, and any beyond that are ignored.
            if (rounds.Count > 0)
            {
                Chamber.Autochamber(rounds[0]);
            }
            if (rounds.Count > 1 && LifterChamber != null)
            {
                m_suppressNextLifterFillSound = true; // Autochamber fires IsFull rising edge via UpdateLifterManualFillDetection on the next FVRUpdate; muting here silences the fill sound
                LifterChamber.Autochamber(rounds[1]);
            }
        }
    }
}
