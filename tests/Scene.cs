// The host's part for the tests: an empty scene for each test, objects built inactive so that their fields are
// set before Awake (as the engine does), and frames stepped at 60 a second.
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class Scene
{
    protected const float Frame = 1f / 60f;

    protected Scene() { Host.Reset(); }

    // A root is built inactive; a child goes under its parent and wakes with it.
    protected static GameObject Build(string name, Transform parent = null)
    {
        GameObject go = new GameObject(name);
        if (parent == null) go.SetActive(false);
        else go.transform.SetParent(parent, false);
        return go;
    }

    protected static void Run(float seconds, float frame = Frame)
    {
        for (int i = (int)System.Math.Round(seconds / frame); i > 0; i--) Host.Step(frame);
    }
}
