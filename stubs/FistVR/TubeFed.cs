// Stand-in for the game's tube-fed shotgun API (shotgun, bolt, pump handle), written for this project from what
// src/ calls, so that its components run outside the game; not the game's code. It has no pump cycle of its own:
// the host moves the handle along its rail, and the bolt's events run only when a subclass calls them.
using UnityEngine;

namespace FistVR
{
    public class TubeFedShotgun : FVRFireArm
    {
        public FVRFireArmChamber Chamber;
        public TubeFedShotgunBolt Bolt;
        public TubeFedShotgunHandle Handle;
        public Transform RoundPos_Ejection;
        public Transform Trigger;
        public float TriggerUnheld, TriggerHeld;
        public InterpStyle TriggerInterp;
        public Axis TriggerAxis;
        public float TriggerBreakThreshold = 0.8f;
        public float TriggerResetThreshold = 0.4f;
        public bool m_isSafetyEngaged;
        public bool m_isChamberRoundOnExtractor;
        protected float m_triggerFloat;
        protected bool m_isHammerCocked;

        public bool IsHammerCocked => m_isHammerCocked;
        public bool IsSafetyEngaged => m_isSafetyEngaged;

        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);
            m_triggerFloat = hand.Input.TriggerFloat;
            if (m_triggerFloat >= TriggerBreakThreshold && m_isHammerCocked && !IsSafetyEngaged
                && Bolt.CurPos == TubeFedShotgunBolt.BoltPos.Forward)
                ReleaseHammer();
        }

        public override void FVRUpdate()
        {
            base.FVRUpdate();
            SetAnimatedComponent(Trigger, Mathf.Lerp(TriggerUnheld, TriggerHeld, m_triggerFloat), TriggerInterp, TriggerAxis);
        }

        public void CockHammer() { m_isHammerCocked = true; }

        // Uncocks the hammer and fires the chambered round.
        public void ReleaseHammer()
        {
            m_isHammerCocked = false;
            PlayAudioEvent(FirearmAudioEventType.HammerHit);
            if (!Chamber.Fire()) return;
            Fire(Chamber, GetMuzzle(), true, 1f, -1f);
            PlayAudioGunShot(Chamber.GetRound(), GM.CurrentPlayerBody.GetCurrentSoundEnvironment());
        }
    }

    public class TubeFedShotgunBolt : FVRInteractiveObject
    {
        public enum BoltPos { Forward, ForwardToMid }

        public TubeFedShotgun Shotgun;
        public BoltPos CurPos;
        public bool UsesLateralLocking;
        public bool m_isLateralLocked;
        public bool m_isBoltLocked;
        FVRFireArmRound m_carriedRound;

        public bool GetIsLateralLocked() => m_isLateralLocked;

        public virtual void Start()
        {
            if (Shotgun == null) Shotgun = GetComponentInParent<TubeFedShotgun>();
        }

        void BoltEvent_SmackRear()
        {
            Shotgun.PlayAudioEvent(FirearmAudioEventType.HandleBack);
        }

        // A round leaves the tube and rides on the bolt.
        void BoltEvent_ExtractRoundFromMag()
        {
            if (m_carriedRound != null || Shotgun.Magazine == null || !Shotgun.Magazine.HasARound()) return;
            m_carriedRound = Shotgun.Magazine.RemoveRound(false).GetComponent<FVRFireArmRound>();
            m_carriedRound.gameObject.SetActive(false);
        }

        // The chambered round is thrown out only while it sits on the extractor.
        void BoltEvent_EjectRound()
        {
            if (!Shotgun.Chamber.IsFull || !Shotgun.m_isChamberRoundOnExtractor) return;
            Transform at = Shotgun.RoundPos_Ejection != null ? Shotgun.RoundPos_Ejection : Shotgun.Chamber.transform;
            Shotgun.Chamber.EjectRound(at.position, Shotgun.transform.right, Vector3.zero);
        }

        // The carried round goes into an empty chamber.
        void BoltEvent_ArriveAtFore()
        {
            if (m_carriedRound != null && !Shotgun.Chamber.IsFull)
            {
                Shotgun.Chamber.SetRound(m_carriedRound);
                m_carriedRound = null;
            }
            Shotgun.PlayAudioEvent(FirearmAudioEventType.HandleForward);
        }

        void BoltEvent_BoltCaught()
        {
            Shotgun.PlayAudioEvent(FirearmAudioEventType.CatchOnSear);
        }
    }

    // The host moves it along its rail; 0 at Point_Bolt_Rear, 1 at Point_Bolt_Forward.
    public class TubeFedShotgunHandle : FVRInteractiveObject
    {
        public Transform Point_Bolt_Forward, Point_Bolt_Rear;

        public float GetBoltLerpBetweenRearAndFore()
        {
            Vector3 rail = Point_Bolt_Forward.position - Point_Bolt_Rear.position;
            float length = rail.sqrMagnitude;
            return length > 0f ? Mathf.Clamp01(Vector3.Dot(transform.position - Point_Bolt_Rear.position, rail) / length) : 1f;
        }
    }
}
