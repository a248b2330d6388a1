/*
 * On wake, decides whether its object stays active. Members with a nonzero Group under the same
 * root share one random roll per group and stay active only when that roll falls inside their
 * window from SelectionStart to SelectionStart+Probability. Members whose windows do not overlap
 * therefore behave as mutually exclusive choices. Group 0 rolls on its own.
 */
using System.Collections.Generic;
using UnityEngine;

public class ComponentActivateRandomRuntime : MonoBehaviour
{
    public float Probability;
    public int Group;
    public float SelectionStart;

    // Absolute shared roll for the group.
    // Group 0 keeps the per-instance path below.
    [System.NonSerialized] private bool rollResolved;
    [System.NonSerialized] private float sharedRoll;

    private void Awake()
    {
        if (Probability >= 1f) return; // always-active member of its group

        bool active;
        if (Group != 0)
        {
            if (!rollResolved) ResolveGroupRollsForRoot();
            // Example: shared roll 0.4 with windows [0, 0.3] and [0.3, 0.6] keeps only the second
            // member active.
            active = (sharedRoll >= SelectionStart) &&
                     (sharedRoll <= SelectionStart + Probability);
        }
        else
        {
            active = Random.value <= Probability; // legacy per-instance
        }

        if (!active) gameObject.SetActive(false);
    }

    // Every ComponentActivateRandomRuntime under the same root that shares
    // a Group uses one roll in 0..1. Roll once per group on first Awake and
    // cache it on all members of that group.
    private void ResolveGroupRollsForRoot()
    {
        var all = transform.root.GetComponentsInChildren<ComponentActivateRandomRuntime>(true);
        var byG = new Dictionary<int, float>();
        for (int i = 0; i < all.Length; i++)
        {
            var p = all[i];
            // Members that already have a roll are skipped, so an earlier result is never
            // replaced.
            if (p.Group == 0 || p.rollResolved) continue;
            if (!byG.TryGetValue(p.Group, out float r))
            {
                r = Random.value;
                byG[p.Group] = r;
            }
            p.sharedRoll = r;
            p.rollResolved = true;
        }
    }
}
