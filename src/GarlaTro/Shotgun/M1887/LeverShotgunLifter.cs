using FistVR;
using UnityEngine;

namespace GarlaTro.Shotgun.M1887 {
    public class LeverShotgunLifter : FVRInteractiveObject
    {
        public LeverShotgun Gun;
        [Header("Shell Catch")]
        public Transform ShellCatch;

        private float m_lifterLerp;
        private bool m_isBeingHeld;
        private float m_hapticTimer;
        private float m_lastLifterLerp;

        // Maximum rotation angle when the lifter is down/up
        public float RotUp = -24f;
        public float RotDown = 0f;

        // Seconds for the carrier (and ShellCatch) to travel fully between Down and Up when not
        // hand-held. Constant speed with a hard stop - mechanical, not springy.
        [Tooltip("Seconds for the carrier (and ShellCatch) to travel fully between Down and Up when not hand-held. Constant speed with a hard stop - mechanical, not springy.")]
        public float TravelTime = 0.07f;
        public float HandLerpSpeed = 90f;
        public float HapticFrequency = 0.1f;
        public float HandUpDistance = 0.01f;   // Distance when hand is close to the lifter (lifter up)
        public float HandDownDistance = 0.045f;    // Distance when hand is far from the lifter (lifter down)
        public float ShellCatchRotUp = 23.5f;   // Maximum rotation angle when the shell catch is up
        public float ShellCatchRotDown = 0f;   // Maximum rotation angle when the shell catch is down

        // Initialize the lifter state to be Down by default
        private LeverShotgun.LifterState m_currentState = LeverShotgun.LifterState.Down;

        public override void Awake()
        {
            base.Awake();
            if (Gun == null) Gun = GetComponentInParent<LeverShotgun>();
            m_lifterLerp = 0f;
        }

        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);

            // Without a gun, or with the lever in the middle position, disable the lifter interaction
            if (Gun == null || Gun.CurLeverPos == LeverShotgun.ZPos.Middle)
            {
                m_isBeingHeld = false;
                return;
            }

            if (hand.Input.TriggerFloat > 0.5f)
            {
                m_isBeingHeld = true;
                Vector3 handPos = hand.Input.Pos;
                Vector3 handOnTravel = GetClosestValidPoint(transform.position - transform.up * HandUpDistance,
                    transform.position - transform.up * HandDownDistance, handPos);
                float t = Mathf.InverseLerp(HandDownDistance, HandUpDistance, Vector3.Distance(handOnTravel, transform.position));

                // Only proceed if the new lifter lerp is lower than the current one
                if (t < m_lifterLerp)
                {
                    // Apply smoothing while manipulating (no overshoot because HandLerpSpeed is high)
                    m_lifterLerp = Mathf.Lerp(m_lifterLerp, t, Time.deltaTime * HandLerpSpeed);
                    UpdateStateFromLerp();
                    

                    bool lifterHasMoved = Mathf.Abs(m_lifterLerp - m_lastLifterLerp) > 0.001f;
                    m_lastLifterLerp = m_lifterLerp;

                    if (lifterHasMoved) {
                        m_hapticTimer += Time.deltaTime;
                        if (m_hapticTimer >= HapticFrequency)
                        {
                            hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
                            m_hapticTimer = 0f;
                        }
                    }
                    
                }
            }
            else
            {
                m_isBeingHeld = false;
            }

        }

        public float GetLifterLerp() => m_lifterLerp;
        public bool IsLifterBeingHeld() => m_isBeingHeld;
        public LeverShotgun.LifterState GetLifterState() => m_currentState;

        public void SetLifterState(LeverShotgun.LifterState state)
        {
            if (state != m_currentState && Gun != null)
            {
                if (state == LeverShotgun.LifterState.Up)

                {
                    Gun.PlayAudioEvent(FirearmAudioEventType.TopCoverUp);
                    Gun.NotifyLifterRaised();
                }
                else
                {
                    Gun.PlayAudioEvent(FirearmAudioEventType.TopCoverDown);
                    Gun.NotifyLifterLowered();
                }
            }
            m_currentState = state;
        }

        private void UpdateStateFromLerp()
        {
            // Determine state based on lerp value:
            // If lerp < 0.5 then the lifter is down; if >= 0.5, it is up.
            LeverShotgun.LifterState newState = (m_lifterLerp < 0.5f) ? LeverShotgun.LifterState.Down : LeverShotgun.LifterState.Up;
            if (newState != m_currentState)
            {
                SetLifterState(newState);
            }
        }

        public override void FVRFixedUpdate()
        {
            base.FVRFixedUpdate();

            // Non-ratcheting, non-springy animation: the target position snaps to the Up (1) or
            // Down (0) extreme based on the current state, and the actual lifter lerp is driven
            // toward that target at a constant rate, hitting a hard stop on arrival.
            float target = (m_currentState != LeverShotgun.LifterState.Up) ? 0f : 1f;
            if (!m_isBeingHeld) {
                m_lifterLerp = Mathf.MoveTowards(m_lifterLerp, target,
                    Time.deltaTime / Mathf.Max(TravelTime, 0.001f));
            }

            transform.localEulerAngles = new Vector3(Mathf.Lerp(RotDown, RotUp, m_lifterLerp), 0f, 0f);

            if (ShellCatch != null)
            {
                ShellCatch.localEulerAngles = new Vector3(
                    Mathf.Lerp(ShellCatchRotDown, ShellCatchRotUp, m_lifterLerp),
                    0f,
                    0f
                );
            }
        }
    }
}
