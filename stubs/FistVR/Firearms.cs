// Stand-in for the game's firearm API (firearms, chambers, rounds, tube magazines), written for this project from
// what src/ calls, so that its components run outside the game; not the game's code. Nothing is shot or heard:
// a firearm keeps its AudioEvents and ShotsFired for the host to read.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public enum FireArmRoundClass { }

    public class FVRFireArm : FVRPhysicalObject
    {
        public List<FVRFireArmChamber> FChambers = new List<FVRFireArmChamber>();
        public FVRFireArmMagazine Magazine;
        public bool IsBreachOpenForGasOut;
        public readonly List<FirearmAudioEventType> AudioEvents = new List<FirearmAudioEventType>();
        public int ShotsFired;

        public void PlayAudioEvent(FirearmAudioEventType eType, float VolumeMult = 1f) => AudioEvents.Add(eType);
        public void Fire(FVRFireArmChamber chamber, Transform muzzle, bool doBuzz, float velMult, float rangeOverride) => ShotsFired++;
        public Transform GetMuzzle() => transform;
        public void FireMuzzleSmoke() { }
        public bool IsTwoHandStabilized() => AltGrip != null;
        public bool IsShoulderStabilized() => false;
        public void Recoil(bool twoHandStabilized, bool foregripStabilized, bool shoulderStabilized) { }
        public void PlayAudioGunShot(FVRFireArmRound round, FVRSoundEnvironment env) { }
        public virtual List<FireArmRoundClass> GetChamberRoundList() => null;
        public virtual void SetLoadedChambers(List<FireArmRoundClass> rounds) { }
    }

    public class ClosedBoltWeapon : FVRFireArm
    {
        public FVRFireArmChamber Chamber;
    }

    // A loose round travels at its Velocity until a hand holds it.
    public class FVRFireArmRound : FVRPhysicalObject
    {
        public FireArmRoundClass RoundClass;
        public bool IsSpent;
        public Vector3 Velocity;

        internal static FVRFireArmRound Spawn(FireArmRoundClass roundClass, Transform at)
        {
            GameObject go = new GameObject("Round");
            go.transform.position = at.position;
            FVRFireArmRound round = go.AddComponent<FVRFireArmRound>();
            round.RoundClass = roundClass;
            return round;
        }

        public override void FVRUpdate()
        {
            if (!IsHeld) transform.position += Velocity * Time.deltaTime;
        }
    }

    // Holds one round out of sight (its object inactive); the proxy stands for it.
    public class FVRFireArmChamber : MonoBehaviour
    {
        FVRFireArmRound m_round;
        Vector3 m_animFromPos;
        Quaternion m_animFromRot;
        public bool IsAccessible;
        public Transform ProxyRound;
        public MeshFilter ProxyMesh;
        public MeshRenderer ProxyRenderer;
        public float m_animateToLerp = 1f;

        public bool IsFull => m_round != null;
        public bool IsSpent => m_round != null && m_round.IsSpent;
        public FVRFireArmRound GetRound() => m_round;

        public void SetRound(FVRFireArmRound round, bool animate = false)
        {
            m_round = round;
            m_animateToLerp = 1f;
            if (round != null) round.gameObject.SetActive(false);
        }

        // Puts the round in and animates its proxy from the given place to the chamber.
        public void SetRound(FVRFireArmRound round, Vector3 pos, Quaternion rot)
        {
            SetRound(round);
            m_animFromPos = pos;
            m_animFromRot = rot;
            m_animateToLerp = 0f;
        }

        void Update()
        {
            if (m_animateToLerp >= 1f) return;
            m_animateToLerp = Mathf.MoveTowards(m_animateToLerp, 1f, Time.deltaTime * 10f);
            if (ProxyRound == null) return;
            ProxyRound.position = Vector3.Lerp(m_animFromPos, transform.position, m_animateToLerp);
            ProxyRound.rotation = Quaternion.Slerp(m_animFromRot, transform.rotation, m_animateToLerp);
        }

        public FVRFireArmRound EjectRound(Vector3 EjectionPosition, Vector3 EjectionVelocity, Vector3 EjectionAngularVelocity, bool ForceCaseLessEject = false) =>
            EjectRound(EjectionPosition, EjectionVelocity, EjectionAngularVelocity, EjectionPosition, transform.rotation, ForceCaseLessEject);

        // Frees the round at the spawn point, travelling at the ejection velocity.
        public FVRFireArmRound EjectRound(Vector3 EjectionPosition, Vector3 EjectionVelocity, Vector3 EjectionAngularVelocity,
            Vector3 SpawnPos, Quaternion SpawnRot, bool ForceCaseLessEject)
        {
            FVRFireArmRound round = m_round;
            if (round == null) return null;
            m_round = null;
            round.transform.SetParent(null);
            round.transform.position = SpawnPos;
            round.transform.rotation = SpawnRot;
            round.Velocity = EjectionVelocity;
            round.gameObject.SetActive(true);
            return round;
        }

        // Spends a full, unspent round.
        public bool Fire()
        {
            if (!IsFull || IsSpent) return false;
            m_round.IsSpent = true;
            return true;
        }

        public void Autochamber(FireArmRoundClass roundClass) => SetRound(FVRFireArmRound.Spawn(roundClass, transform));
    }

    // A tube of round classes; a round put in is taken out of the world, a round taken out is made anew.
    public class FVRFireArmMagazine : MonoBehaviour
    {
        readonly List<FireArmRoundClass> m_rounds = new List<FireArmRoundClass>();
        public int m_capacity = 5;
        public int m_numRounds;
        public Transform RoundEjectionPos;

        public bool IsFull() => m_numRounds >= m_capacity;
        public bool HasARound() => m_numRounds > 0;

        public void AddRound(FVRFireArmRound round, bool makeSound, bool updateDisplay, bool animate)
        {
            if (IsFull()) return;
            m_rounds.Add(round.RoundClass);
            m_numRounds = m_rounds.Count;
            round.gameObject.SetActive(false);
        }

        public GameObject RemoveRound(bool b)
        {
            if (!HasARound()) return null;
            FireArmRoundClass roundClass = m_rounds[m_rounds.Count - 1];
            m_rounds.RemoveAt(m_rounds.Count - 1);
            m_numRounds = m_rounds.Count;
            return FVRFireArmRound.Spawn(roundClass, RoundEjectionPos != null ? RoundEjectionPos : transform).gameObject;
        }
    }

    public class FVRFireArmMagazineReloadTrigger : MonoBehaviour { }

    public class FVRFirearmMovingProxyRound : MonoBehaviour
    {
        public void Init(Transform t) { transform.SetParent(t, false); }
    }
}
