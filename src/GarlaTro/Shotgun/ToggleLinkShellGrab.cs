using FistVR;
using UnityEngine;

namespace GarlaTro.Shotgun
{
    /// <summary>
    /// Grab point for the round held in a chamber: while the chamber holds a round, a trigger
    /// collider is enabled and follows a proxy transform, and grabbing it ejects the round
    /// straight into the player's hand.
    /// </summary>
    public class ToggleLinkShellGrab : FVRInteractiveObject
    {
        public FVRFireArmChamber Chamber;

        private SphereCollider m_collider;

        public override void Awake()
        {
            // The trigger collider is set up before the base setup runs.
            m_collider = GetComponent<SphereCollider>();
            if (m_collider == null)
            {
                m_collider = gameObject.AddComponent<SphereCollider>();
                m_collider.isTrigger = true;
                m_collider.radius = 0.03f;
            }
            base.Awake();
            m_collider.enabled = false; // start off, `Track` enables it once the chamber actually holds a round
        }

        public void Configure(FVRFireArmChamber chamber, float radius)
        {
            Chamber = chamber;
            m_collider.radius = radius;
        }

        /// <summary>Enables the collider and snaps to the proxy transform while grabbable, disables it otherwise.</summary>
        public void Track(bool grabbable, Transform proxy)
        {
            if (m_collider.enabled != grabbable)
                m_collider.enabled = grabbable;
            if (grabbable && proxy != null)
                transform.position = proxy.position;
        }

        public override bool IsInteractable()
        {
            return Chamber != null && Chamber.IsFull && Chamber.GetRound() != null;
        }

        public override void BeginInteraction(FVRViveHand hand)
        {
            if (!IsInteractable()) return;
            FVRFireArmRound round = Chamber.EjectRound(hand.Input.Pos, Vector3.zero, Vector3.zero, false);
            if (round != null)
            {
                round.BeginInteraction(hand);
                hand.ForceSetInteractable(round);
            }
        }
    }
}
