/*
 * Swings the transform like a pendulum hanging from its position, driven by gravity and pushed
 * opposite to the object's own movement. Start records the rest pose, and each FixedUpdate carries
 * pendulumDirection and angularVelocity forward: it integrates, pushes the direction off any
 * surface hit by a ray along the rope, clamps it to maxDeviationAngle from rest, then applies the
 * result as a rotation over the base rotation.
 */
using UnityEngine;

public class GunStockLace : MonoBehaviour
{
    /// <summary>
    /// Divides the gravity term, so a shorter rope swings faster, and it must be nonzero.
    /// </summary>
    public float length = 0.5f; // length of the rope
    public float gravity = 9.81f;
    public float damping = 0.05f;
    public float maxDeviationAngle = 45f; // deviation in either direction
    public LayerMask collisionMask;
    public bool showGizmos = false;

    /// <summary>
    /// World-space direction from the pivot to the rope's end, carried between physics steps.
    /// </summary>
    private Vector3 pendulumDirection;
    private Vector3 angularVelocity;
    private Quaternion baseRotation;
    /// <summary>
    /// Fixed once in Start as the starting local down, so it is the reference for every clamp.
    /// </summary>
    private Vector3 restDirection;
    /// <summary>
    /// Stored every step, so frameDelta covers exactly one fixed step.
    /// </summary>
    private Vector3 previousPosition;

    void Start()
    {
        baseRotation = transform.rotation;
        restDirection = baseRotation * -Vector3.up;
        pendulumDirection = restDirection;
        previousPosition = transform.position;
    }

void FixedUpdate()
    {
        // Calculate frame-to-frame movement velocity
        Vector3 frameDelta = transform.position - previousPosition;
        previousPosition = transform.position;

        float dt = Time.fixedDeltaTime;

        // --- Simulate gravity torque ---
        Vector3 gravityAccel = Vector3.Cross(pendulumDirection.normalized, Vector3.down) * gravity / length;


        // --- Inject motion from movement ---
        Vector3 motionInfluence = Vector3.Cross(pendulumDirection.normalized, -frameDelta * 10f / dt); // swing opposite to the motion
        // frameDelta / dt is the object's velocity, scaled by 10: a 0.01 m move in a 0.02 s step
        // gives 0.5 m/s, which becomes 5.
        angularVelocity += (gravityAccel + motionInfluence) * dt;

        // --- Apply damping ---
        angularVelocity *= Mathf.Clamp01(1f - damping * dt);

        // --- Integrate direction ---
        Quaternion spin = Quaternion.Euler(angularVelocity * dt * Mathf.Rad2Deg);
        // The per-step rotation is built by treating the angular velocity times dt as Euler
        // angles, converted to degrees.
        pendulumDirection = spin * pendulumDirection;

        // --- Collision logic ---
        HandleCollisionLimits();
        // Runs after the collision step so the final direction stays within the limit even after a
        // rebound.
        ClampToMaxAngle();

        // --- Apply rotation to transform ---
        transform.rotation = Quaternion.FromToRotation(-Vector3.up, pendulumDirection) * baseRotation;
    }

    void HandleCollisionLimits()
    {
        RaycastHit hit;
        // The ray runs only as far as the rope, so only surfaces the rope's end could reach count.
        if (Physics.Raycast(transform.position, pendulumDirection, out hit, length, collisionMask))
        {
            Vector3 normal = hit.normal;
            Vector3 reflected = Vector3.ProjectOnPlane(pendulumDirection, normal).normalized;

            // Rotate back toward reflection (spring-like rebound)
            float reboundAngle = Vector3.Angle(pendulumDirection, reflected);
            // Using the full angle as the step limit makes the direction land right on the surface
            // plane in one step.
            pendulumDirection = Vector3.RotateTowards(pendulumDirection, reflected, reboundAngle * Mathf.Deg2Rad, 0f);

            // Remove the angular velocity component along the surface normal
            angularVelocity = Vector3.ProjectOnPlane(angularVelocity, normal);
        }
    }

    void ClampToMaxAngle()
    {
        float currentAngle = Vector3.Angle(restDirection, pendulumDirection);
        if (currentAngle > maxDeviationAngle)
        {
            // Rotating from rest toward the current direction by the maximum angle keeps the swing
            // plane: a 60° swing with a 45° limit ends at 45° on the same side.
            pendulumDirection = Vector3.RotateTowards(
                restDirection,
                pendulumDirection,
                maxDeviationAngle * Mathf.Deg2Rad,
                0f
            );

            // Dampen rotation force when clamping
            angularVelocity *= 0.5f;
        }
    }

    void OnDrawGizmos()
    {
        if (!showGizmos) return;

        Gizmos.color = Color.yellow;
        Gizmos.DrawLine(transform.position, transform.position + pendulumDirection * length);
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position + pendulumDirection * length, 0.02f);
    }
}
