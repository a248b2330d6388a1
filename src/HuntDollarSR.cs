/*
 * Three seconds after start, renames this object and the objects of every collider beneath it,
 * inactive ones included, to one fixed name.
 */
using System.Collections;
using UnityEngine;

public class HuntDollarSR : MonoBehaviour
{
    IEnumerator Start()
    {
        yield return new WaitForSeconds(3);
        string name = "CharcoalBriquette(Clone)";
        gameObject.name = name;

        var comps = GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < comps.Length; i++)
        {
            var comp = comps[i];
            comp.gameObject.name = name;
        }
    }
}
