/*
 * Simulates a point that hangs distanceLimit from this transform, moved by gravity, damping and an
 * optional spring toward rest. Each step constrains the point to a circle around rotationAxis and
 * clamps its angle from the waggle direction to the limits. The hinge graphic is then aimed at it.
 * Execute runs every Update unless ManualExecution is set, in which case the caller must call it
 * each frame. Start places the point at rest.
 */
using UnityEngine;

// Custom waggle joint for the spin up knife.
public class CustomWaggleJoint : MonoBehaviour
{
	public float distanceLimit                 = 0.25f;
	public float angleLimitLeft                = 45f;
	public float angleLimitRight               = 45f;
	public float gravityScale                  = 1f;
	public bool useSpring                      = false;
	public float damping                       = 0f;
	public float springApproachRate            = 0.95f;
	public Transform hingeGraphic;
	public Vector3 hingeGraphicRotationOffset;
	public float onHitLimitCooldown            = 0.05f;
	public bool invertWaggleAxis;
	public bool ManualExecution;
	public Vector3 waggleAxis                  = Vector3.up;
    public Vector3 rotationAxis                = Vector3.up;
    
    [Header("Gizmo Options")]
    public bool debugGizmos = false;
    public bool showRotationExtremes = false;
    public bool showRotationDirectionArrows = false;

	private Vector3 particlePos;
	private Vector3 particleVel;

	private bool leftCatchState;
	private bool rightCatchState;
	private float lastTouchTime  = float.MinValue;

    private Vector3 EffectiveWaggleDir()
    {
        return transform.TransformDirection(!invertWaggleAxis ? waggleAxis : -waggleAxis);
    }

    private void GetEffectiveAngleLimits(out float effectiveAngleMin, out float effectiveAngleMax)
    {
        // Inverting the axis swaps which limit bounds which side. Example: left 30 and right 60
        // give [-60, 30] normally and [-30, 60] inverted.
        if (invertWaggleAxis)
        {
            effectiveAngleMin = -angleLimitLeft;
            effectiveAngleMax = angleLimitRight;
        }
        else
        {
            effectiveAngleMin = -angleLimitRight;
            effectiveAngleMax = angleLimitLeft;
        }
    }

    public void ResetParticlePos()
    {
        // The point lives in world space, so it lags when the object moves. This snaps it back to
        // rest with zero velocity.
        particlePos = transform.position + EffectiveWaggleDir() * distanceLimit;
        particleVel = Vector3.zero;
    }

    private void OnHitLimit(float angularVelocity)
	{
	}

		
	public void Execute()
	{
		float  deltaTime   = Time.deltaTime;

		Transform thisTransform     = transform;
		Vector3   gravity      = Physics.gravity * gravityScale;
		Vector3   lastPos      = particlePos;
		Vector3   newParticlePos, newParticleVel;
		// Damping is a per-second fraction: 0.5 halves the velocity over one second, and 0 leaves
		// it unchanged.
		newParticleVel = particleVel * Mathf.Pow(1f - damping, deltaTime) + gravity * deltaTime;
		newParticlePos = lastPos + newParticleVel * deltaTime;

		Vector3 rotationAxisGlobal = thisTransform.TransformDirection(rotationAxis.normalized);
		Vector3 waggleDir = EffectiveWaggleDir();
		Vector3 hingePivot = thisTransform.position;
		
		if (useSpring)
		{
			// The frame's step toward rest is scaled so that about springApproachRate of the gap
			// closes per second. With 0.95 and deltaTime 0.01, the step is about 3%.
			newParticlePos = Vector3.Lerp(newParticlePos, hingePivot + waggleDir * distanceLimit, 1f - Mathf.Pow(1f - springApproachRate, deltaTime));
		}
		
        GetEffectiveAngleLimits(out float effectiveAngleMin, out float effectiveAngleMax);
        particlePos = ProjectOnHinge(newParticlePos, hingePivot, rotationAxisGlobal, waggleDir, distanceLimit, effectiveAngleMin, effectiveAngleMax);
		// Velocity comes from the constrained move, so motion blocked by the radius or the angle
		// limits is discarded instead of building up.
		particleVel = deltaTime > 0f ? (particlePos - lastPos) / deltaTime : particleVel;
		
		if (hingeGraphic != null)
		{
			// Using the hinge axis as up keeps the graphic rolling only about that axis while its
			// forward tracks the point.
			hingeGraphic.rotation = Quaternion.LookRotation(particlePos - thisTransform.position, rotationAxisGlobal) * Quaternion.Euler(hingeGraphicRotationOffset);
		}
	}
    
    private Vector3 ProjectOnHinge(Vector3 point, Vector3 hingePivot, Vector3 hingeAxis, Vector3 hingeDirection, float distanceLimit, float angleMin, float angleMax)
    {
        float angle = ToHingeAngle(point, hingePivot, hingeAxis, hingeDirection);
        angle = Mathf.Clamp(angle, angleMin, angleMax);
        Vector3 result = Quaternion.AngleAxis(angle, hingeAxis) * hingeDirection;
        // The result always lies exactly distanceLimit from the pivot, at an angle inside
        // [angleMin, angleMax].
        return (result * distanceLimit) + hingePivot;
    }
    
    private float ToHingeAngle(Vector3 point, Vector3 hingePivot, Vector3 hingeAxis, Vector3 hingeDirection)
    {
        Vector3 offsetFromHinge = point - hingePivot;
        // Flattening onto the hinge plane removes any offset along the axis before the angle is
        // measured.
        Vector3 projectedOffset = Vector3.ProjectOnPlane(offsetFromHinge, hingeAxis).normalized;
        return SignedAngle(hingeDirection, projectedOffset, hingeAxis);
    }
    
    private float SignedAngle(Vector3 from, Vector3 to, Vector3 axis)
    {
        float unsignedAngle = Vector3.Angle(from, to);

        // The sign is positive when the cross product of from and to points along the axis, giving
        // a signed angle in -180..180.
        float sign = Mathf.Sign(Vector3.Dot(axis, Vector3.Cross(from, to)));
        float signedAngle = unsignedAngle * sign;
        return signedAngle;
    }

	private void Start()
	{

		ResetParticlePos();
	}

	private void Update()
	{
		if (!ManualExecution)
		{
			Execute();
		}
	}
}
