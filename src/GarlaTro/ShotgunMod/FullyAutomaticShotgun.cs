/*
 * Turns a tube-fed shotgun into one that keeps firing while the trigger is held. Each interaction
 * update fires when the trigger is past the break threshold, the cooldown has passed, the safety
 * is off, the bolt is not laterally unlocked, the hammer is cocked and the bolt is forward. A
 * trigger already squeezed at grab blocks firing until it drops below the reset threshold.
 */
using FistVR;
using UnityEngine;

namespace GarlaTro.ShotgunMod
{
    public class FullyAutomaticShotgun : TubeFedShotgun
    {
        /// <summary>
        /// Must stay above zero, since each shot schedules the next at 1/fireRate seconds: the
        /// default 5 gives 0.2 s.
        /// </summary>
        public float fireRate = 5f; // rounds per second
        private float nextFireTime = 0f;
        private bool m_triggerWasHeldOnGrab = false;

        public override void BeginInteraction(FVRViveHand hand)
        {
            base.BeginInteraction(hand);
            // Lets a gun picked up with the trigger already pulled wait for a release instead of
            // firing at once.
            m_triggerWasHeldOnGrab = hand.Input.TriggerFloat >= TriggerBreakThreshold;
        }

        public override void UpdateInteraction(FVRViveHand hand)
        {
            if (IsAltHeld) return;

            m_triggerFloat = Mathf.Clamp(hand.Input.TriggerFloat, 0f, 1f);
            // True when the bolt uses lateral locking but is not locked at the moment, and that
            // blocks firing.
            bool lockedBack = Bolt.UsesLateralLocking && !Bolt.GetIsLateralLocked();

            if (m_triggerFloat >= TriggerBreakThreshold &&
                Time.time >= nextFireTime &&
                !IsSafetyEngaged &&
                !lockedBack)
            {
                if (!m_triggerWasHeldOnGrab) // Only fire if trigger wasn't already held
                {
                    if (m_isHammerCocked && Bolt.CurPos == TubeFedShotgunBolt.BoltPos.Forward)
                    {
                        ReleaseHammer();
                        // The cooldown starts only when a shot actually happens, so a failed
                        // attempt doesn't delay the next one.
                        nextFireTime = Time.time + 1f / fireRate;
                    }
                }
            }

            // Reset tracking once the trigger fully releases
            if (m_triggerFloat < TriggerResetThreshold)
            {
                // Cleared only below the reset threshold, so a trigger held at grab must come back
                // past reset before any shot.
                m_triggerWasHeldOnGrab = false;
            }

            // Visual animation
            SetAnimatedComponent(
                Trigger,
                Mathf.Lerp(TriggerUnheld, TriggerHeld, m_triggerFloat),
                TriggerInterp,
                TriggerAxis
            );
        }
    
    }
}
