/*
 * Renames this object, and every object under it that holds a collider (inactive ones too), to one
 * fixed ammo name on wake.
 */
using UnityEngine;

public class BloodBondSR : MonoBehaviour
{
    void Awake()
    {
        string name = "Ammo_69_CashMoney_D100(Clone)";

        gameObject.name = name;

        Collider[] cols = GetComponentsInChildren<Collider>(true);
        foreach (Collider col in cols)
        {
            col.gameObject.name = name;
        }
    }
}
