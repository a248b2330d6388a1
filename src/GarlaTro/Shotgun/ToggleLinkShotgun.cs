using System.Reflection;
using UnityEngine;
using FistVR;

namespace GarlaTro.Shotgun
{
    /// <summary>
    /// Tube-fed shotgun whose pump drives an external ejector toggle link.
    /// The chambered shell is moved toward the ejection point as the toggle link lifts it out.
    /// </summary>
    public class ToggleLinkShotgun : TubeFedShotgun
    {
        /// <summary>The external ejector toggle-link bolt. Assign in the prefab.</summary>
        public ToggleLinkShotgunBolt ToggleBolt;

        /// <summary>
        /// Optional rotating part of the cocking handle/trigger. Tilts when the hammer is cocked.
        /// This script drives only the X (pitch) rotation; the part's Y (up) and Z stay 0.
        /// Leave null to disable.
        /// </summary>
        public Transform CockingTrigger;

        /// <summary>Pitch (degrees) applied to the cocking trigger when the hammer is cocked.</summary>
        public float CockedTriggerAngle = 20f;

        /// <summary>Pitch (degrees) applied to the cocking trigger when the hammer is NOT cocked.</summary>
        public float UncockedTriggerAngle = 0f;

        /// <summary>Option to keep the proxy round in the chamber.</summary>
        public bool LockProxyRoundInChamber = true;

        /// <summary>
        /// Creates a grab zone on the lifted shell so the player can pluck it by hand.
        /// </summary>
        [Header("Slow-Pull Shell Grab")]
        [Tooltip("Let the player pluck the chambered shell by hand, by its proxy, while the toggle link lifts it out. Pull the pump slowly (below Min Eject Speed on the bolt) and it is held out instead of thrown.")]
        public bool EnableShellGrab = true;

        /// <summary>Radius (m, gun-local) of the grab zone that follows the lifted shell.</summary>
        [Tooltip("Radius (m, gun-local) of the grab zone that follows the lifted shell.")]
        public float ShellGrabRadius = 0.03f;

        private ToggleLinkShellGrab m_shellGrab;
        private static readonly FieldInfo s_triggerFloatField =
            typeof(TubeFedShotgun).GetField("m_triggerFloat", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        public override void Awake()
        {
            base.Awake();

            // The grab zone is created at runtime on a child object on the chamber's layer.
            if (EnableShellGrab && Chamber != null)
            {
                GameObject grabObj = new GameObject("ShellGrab");
                grabObj.layer = Chamber.gameObject.layer;
                grabObj.transform.SetParent(transform, false);
                m_shellGrab = grabObj.AddComponent<ToggleLinkShellGrab>();
                m_shellGrab.Configure(Chamber, ShellGrabRadius);
            }
        }

        /// <summary>
        /// Sets the extractor state from the pump speed, re-applies the bolt position after the base
        /// update and places the chambered proxy round according to the shell lift.
        /// </summary>
        public override void FVRUpdate()
        {
            // While the slide is mid-cycle with a full chamber, the round counts as on the extractor
            // only when the pump is moved fast enough to eject it.
            if (ToggleBolt != null && Chamber != null && Chamber.IsFull && !ToggleBolt.IsBoltAtRest)
                m_isChamberRoundOnExtractor = ToggleBolt.IsPumpFast;

            base.FVRUpdate();

            if (ToggleBolt == null)
                return;

            // Re-apply the bolt position after the base update.
            ToggleBolt.ApplyCurPos();

            // Place the chambered proxy round between the chamber and the ejection point:
            //   - no lift: rest at the chamber.
            //   - lifted: interpolate toward RoundPos_Ejection by the shell lift.
            bool held = false;
            if (Chamber != null && Chamber.IsFull)
            {
                float lift = ToggleBolt.ShellLift;
                held = lift > 0.02f;
                if (lift <= 0f)
                {
                    Chamber.ProxyRound.position = Chamber.transform.position;
                    Chamber.ProxyRound.rotation = Chamber.transform.rotation;
                }
                else
                {
                    Chamber.ProxyRound.position =
                        Vector3.Lerp(Chamber.transform.position, RoundPos_Ejection.position, lift);
                    Chamber.ProxyRound.rotation =
                        Quaternion.Slerp(Chamber.transform.rotation, RoundPos_Ejection.rotation, lift);
                }
            }

            if (m_shellGrab != null)
                m_shellGrab.Track(held, Chamber != null ? Chamber.ProxyRound : null);
        }

        private void Update()
        {
            if (Handle == null || ToggleBolt == null)
                return;

            // Drive the toggle link and its rotation phase
            ToggleBolt.UpdateBolt();

            // Drive the cocking trigger
            UpdateCockingTrigger();
        }

        /// <summary>
        /// Sets the cocking trigger pitch based on hammer state.
        /// </summary>
        private void UpdateCockingTrigger()
        {
            if (CockingTrigger == null)
                return;

            float pitch = IsHammerCocked ? CockedTriggerAngle : UncockedTriggerAngle;
            CockingTrigger.localRotation = Quaternion.Euler(pitch, 0f, 0f);
        }

        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);

            // While the slide is mid-cycle, reset the trigger value if it is below the break
            // threshold. The field is private in TubeFedShotgun — reflect it.
            if (ToggleBolt != null && !ToggleBolt.IsBoltAtRest && s_triggerFloatField != null)
            {
                float trig = (float)s_triggerFloatField.GetValue(this);
                if (trig < TriggerBreakThreshold)
                {
                    s_triggerFloatField.SetValue(this, 0f);
                }
            }
        }

        public override void FVRFixedUpdate()
        {
            base.FVRFixedUpdate();
            if (ToggleBolt != null)
                IsBreachOpenForGasOut = !ToggleBolt.IsBoltAtRest;
        }
    }
}
