/*
 * A tube-fed shotgun that folds once its foregrip latch is worked. BurgessForegrip copies the latch
 * into IsFoldUnlocked every update, reading the hand through IsFoldUnlatchHeld: in streamlined mode
 * the BY button is held; otherwise the touchpad is pressed in its north quadrant, farther from
 * centre than the threshold.
 */
using FistVR;
using UnityEngine;

namespace GarlaTro.Shotgun.Burgess
{
    public class FoldingShotgun : TubeFedShotgun
    {
        public bool IsFoldUnlocked;

        public static bool IsFoldUnlatchHeld(FVRViveHand hand, float threshold)
        {
            if (hand.IsInStreamlinedMode)
                return hand.Input.BYButtonPressed;

            Vector2 axes = hand.Input.TouchpadAxes;
            return hand.Input.TouchpadPressed
                   && axes.y > Mathf.Abs(axes.x)
                   && axes.magnitude > threshold;
        }
    }
}
