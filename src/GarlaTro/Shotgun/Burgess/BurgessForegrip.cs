/*
 * An alternate grip for a parent FoldingShotgun that also works the fold latch. While a hand holds
 * the grip, or while a hand passes input through it, the latch input is read through
 * FoldingShotgun.IsFoldUnlatchHeld every update and copied into the weapon's IsFoldUnlocked.
 * Unlocking needs the input to be seen released at least once after the grab. FVRFixedUpdate then
 * eases a shared 0..1 value toward the lock state and uses it to rotate the latch and the
 * secondary lever together. It also sets the grip body's mass. EndInteraction and ClearUnlock drop
 * the unlock and re-arm the release requirement.
 */
using System;
using FistVR;
using UnityEngine;

namespace GarlaTro.Shotgun.Burgess
{
    public class BurgessForegrip : FVRAlternateGrip
    {
        [Header("Unlock Input")]
        [Tooltip("Touchpad deadzone for the latch in non-streamlined mode: how far the thumb must be displaced from centre before a north press counts as deliberate. The direction itself is handled by the north quadrant test in FoldingShotgun.IsFoldUnlatchHeld, so this is purely a magnitude floor. Unused in streamlined mode, where the latch is the BY button.")]
        public float UnlockInputThreshold = 0.1f;
        /// <summary>
        /// Not serialized, so these start null unless code assigns them; FVRFixedUpdate skips the
        /// mass change while RB is null.
        /// </summary>
        [NonSerialized] public HingeJoint Hinge;
        [NonSerialized] public Rigidbody RB;

        [Header("Latch Visual")]
        public Transform Latch;
        public Vector3 LatchLockedRotation = Vector3.zero;
        [Tooltip("Local rotation when unlocked (Burgess latch rotates on local Y, negative direction)")]
        public Vector3 LatchUnlockedRotation = new Vector3(0f, -20f, 0f);

        [Header("Secondary Lever (moves in unison with the latch)")]
        public Transform SecondaryLever;
        public Vector3 SecondaryLeverLockedRotation = Vector3.zero;
        [Tooltip("Local rotation when unlocked. The lever arm points the " +
                 "OPPOSITE lateral direction from the latch arm (antiparallel), " +
                 "so the SAME local sign swings both tips the same way (up). " +
                 "Keep the signs matched.")]
        public Vector3 SecondaryLeverUnlockedRotation = new Vector3(0f, -30f, 0f);

        public float LatchSpeed = 12f;

        private FoldingShotgun m_weapon;

        private bool m_isUnlocked;
        private bool m_wasUnlocked;
        private float m_latchLerp;
        /// <summary>
        /// Becomes true once the latch input reads released after BeginInteraction; until then a
        /// held press cannot unlock.
        /// </summary>
        private bool m_hasUnlockUpSinceBegin;

        public bool IsUnlocked => m_isUnlocked;

        public override void Awake()
        {
            base.Awake();
            m_weapon = GetComponentInParent<FoldingShotgun>();
            RB = GetComponent<Rigidbody>();
        }

        public override void BeginInteraction(FVRViveHand hand)
        {
            // When the weapon is alt-held by a different hand, IsAltHeld is cleared only for the
            // base call and restored afterwards, so the base grab logic sees it as false while the
            // flag stays true for all other code.
            if (m_weapon != null && m_weapon.IsAltHeld && m_weapon.m_hand != null && m_weapon.m_hand != hand)
            {
                m_weapon.IsAltHeld = false;
                base.BeginInteraction(hand);
                m_weapon.IsAltHeld = true;
            }
            else
            {
                base.BeginInteraction(hand);
            }
            // Reset on every grab so a press already held while grabbing does not unlock at once.
            m_isUnlocked = false;
            m_wasUnlocked = false;
            m_hasUnlockUpSinceBegin = false;
        }

        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);
            ProcessUnlockHand(hand);
        }

        public override void PassHandInput(FVRViveHand hand, FVRInteractiveObject o)
        {
            base.PassHandInput(hand, o);
            // Input is processed only when this grip is free or held by the same hand, so a hand
            // holding the grip elsewhere is not overridden.
            if (m_hand != null && m_hand != hand) return;
            ProcessUnlockHand(hand);
        }

        public void ClearUnlock()
        {
            m_isUnlocked = false;
            m_wasUnlocked = false;
            m_hasUnlockUpSinceBegin = false;
        }

        private void ProcessUnlockHand(FVRViveHand hand)
        {
            if (m_weapon == null) return;

            bool unlockPressed = FoldingShotgun.IsFoldUnlatchHeld(
                hand, UnlockInputThreshold);

            if (!unlockPressed)
                m_hasUnlockUpSinceBegin = true;

            // Example: the button is held at grab time, so the flag is still false and the grip
            // stays locked. After a release the flag turns true, and the next press unlocks.
            m_isUnlocked = unlockPressed && m_hasUnlockUpSinceBegin;
            // The safety sound plays only on the locked-to-unlocked edge, not on every frame the
            // input is held.
            if (m_isUnlocked && !m_wasUnlocked)
            {
                m_weapon.PlayAudioEvent(FirearmAudioEventType.Safety, 1f);
            }
            m_wasUnlocked = m_isUnlocked;

            // Written on every call, so the weapon's flag always mirrors the latest latch reading.
            m_weapon.IsFoldUnlocked = m_isUnlocked;
        }

        public override void FVRFixedUpdate()
        {
            base.FVRFixedUpdate();

            if (m_weapon == null) return;

            // Mass reduction happens regardless of which visual
            // components resolved — held-by-alt grip needs it for
            // comfortable handling.
            if (RB != null)
            {
                // The body is nearly weightless (0.001) while the weapon is held by its alt grip,
                // and 0.1 otherwise.
                RB.mass = (m_weapon.IsHeld && m_weapon.IsAltHeld) ? 0.001f : 0.1f;
            }

            float targetLerp = m_isUnlocked ? 1f : 0f;
            // Moves a fixed fraction of the remaining gap per call. With a deltaTime of 0.02 and
            // LatchSpeed 12, each step covers 24% of the distance to the target.
            m_latchLerp = Mathf.Lerp(m_latchLerp, targetLerp,
                Time.deltaTime * LatchSpeed);

            if (Latch != null)
            {
                // The latch and lever share m_latchLerp, so they always sit at the same point
                // between their locked and unlocked poses.
                Latch.localRotation = Quaternion.Slerp(
                    Quaternion.Euler(LatchLockedRotation),
                    Quaternion.Euler(LatchUnlockedRotation),
                    m_latchLerp);
            }

            if (SecondaryLever != null)
            {
                SecondaryLever.localRotation = Quaternion.Slerp(
                    Quaternion.Euler(SecondaryLeverLockedRotation),
                    Quaternion.Euler(SecondaryLeverUnlockedRotation),
                    m_latchLerp);
            }
        }

        public override bool IsInteractable()
        {
            // Overrides any base condition so the grip can always be grabbed.
            return true;
        }

        public override void EndInteraction(FVRViveHand hand)
        {
            // The unlock and the weapon flag are cleared before the base release runs, so the
            // weapon is never left unlocked after the hand lets go.
            m_isUnlocked = false;
            m_hasUnlockUpSinceBegin = false;
            if (m_weapon != null)
            {
                m_weapon.IsFoldUnlocked = false;
            }
            base.EndInteraction(hand);
        }
    }
}
