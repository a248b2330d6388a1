/*
 * Rewrites a ParticleSystem's live particles in one pass each LateUpdate. Awake parses the scale
 * curves, caches the inverse shape-aim rotation and captures beam, emitter and align state.
 * LateUpdate reads every particle and treats one whose random seed was absent last frame as
 * newborn. Beam placement, location offsets and extra velocity act only on newborns. Gravity, drag
 * curve and vortex act on all particles, and emitter-following acts only on older ones, before the
 * screen-aligned rotation is set and the buffer is written back. Distance culling runs separately,
 * and the viewer camera is cached in a static shared by all instances.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Unified replacement for Niagara's ScaleLocation / ScaleSpriteSize / VelocityExtra / GravityForce
/// /   VortexVelocity / MoveRelativeToEmitter. One ParticleSystem component and ONE CPU pass per
/// LateUpdate sit between ParticleSystem.Update() and the renderer's own LateUpdate, so modifiers
/// composed in this file all see each other's output in a defined order.
/// </summary>
public class ParticleAffectorCoordinator : MonoBehaviour {
    /// <summary>
    /// Filled from the same GameObject in Awake when left unassigned; LateUpdate does nothing while
    /// it stays null.
    /// </summary>
    public ParticleSystem Ps;

    // Newly born particles are spread evenly along the line between the beam's two points.
    public bool HasBeam;
    /// <summary>
    /// Endpoints are resolved in Awake and again every LateUpdate, so moving either transform moves
    /// both the spawn line and the LineRenderer.
    /// </summary>
    public BeamConfig Beam;

    // position += Direction (in shape-aim space) * Scale, applied once when a particle is born
    public LocationOffsetEntry[] LocationOffsets;
    // Per-channel scale curve for the above, as "time,value;time,value;...", evaluated at a random
    // 0..1 per born particle. Parsed once at Awake.
    public string[] LocationOffsetScaleCurveKeysStrs;
    /// <summary>
    /// Index c pairs with LocationOffsets[c]; where a curve is missing or null, that channel falls
    /// back to a linear ScaleMin..ScaleMax lerp of the same random value.
    /// </summary>
    [System.NonSerialized] private AnimationCurve[] _locationOffsetScaleCurves;
    // velocity += random direction in a cone (shape-aim space) * speed, applied once when born
    public VelocityExtraEntry[] VelocityExtras;
    /// <summary>
    /// Each entry adds acceleration Accel / (1 + d²/Decay²) toward its target every frame, e.g.
    /// Accel 10 and Decay 2 at distance 2 gives 10 / (1 + 1) = 5.
    /// </summary>
    public GravityEntry[] GravityEntries;
    /// <summary>
    /// Each entry steers velocity toward a tangential swirl around an axis through Target, with
    /// swirl speed Speed / (1 + d²/Decay²), blended in at Drag per second.
    /// </summary>
    public VortexEntry[] VortexEntries;
    /// <summary>
    /// Only applied inside the gravity step, so it has an effect only when GravityEntries is
    /// non-empty; each frame velocity loses GravityDrag*dt of itself.
    /// </summary>
    public bool HasGravityDrag;
    public float GravityDrag;         // 1/s
    public bool HasDragCurve;
    /// <summary>
    /// The weight acts as a rate, so larger values pull velocity toward DragWind faster; zero or
    /// negative weight leaves velocity alone.
    /// </summary>
    public AnimationCurve DragCurve;  // normalized lifetime 0..1 -> blend weight
    public Vector3 DragWind;          // velocity the drag blends toward
    // The renderer is disabled while the viewer camera is farther away than this (0 = off).
    public float MaxCameraDistance;
    /// <summary>
    /// Looked up on the first cull check and kept afterwards.
    /// </summary>
    [System.NonSerialized] private ParticleSystemRenderer _cullRenderer;

    // Already-alive particles follow the emitter's movement and rotation by these fractions.
    public bool HasMoveRelativeToEmitter;
    /// <summary>
    /// Replaced with this transform in Awake when null.
    /// </summary>
    public Transform MoveRelEmitter;
    /// <summary>
    /// Applies to position the given fraction of the emitter's translation and rotation each frame;
    /// 1 carries older particles rigidly with the emitter.
    /// </summary>
    public float MoveRelPositionInherit;   // 0..1
    /// <summary>
    /// Applies the given fraction of the emitter's per-frame rotation to each older particle's
    /// velocity direction.
    /// </summary>
    public float MoveRelVelocityInherit;   // 0..1

    // Particle rotation is set so that AlignAxisLocal (in AlignParentTransform's space, captured at
    // Awake) points the same way on screen as seen by the viewer camera.
    public bool HasAlignRotation;
    public Transform AlignParentTransform;
    public Vector3 AlignAxisLocal;
    /// <summary>
    /// Unit length; a zero AlignAxisLocal leaves this zero, which makes LateUpdate skip alignment.
    /// </summary>
    [System.NonSerialized] private Vector3 _alignTargetWorldDir;

    [System.Serializable]
    public struct BeamConfig {
        public Transform SourceTransform;  // null -> this transform
        public Vector3 SourceOffset;       // world-space offset
        public Transform DestTransform;    // null -> this transform
        public Vector3 DestOffset;         // world-space offset
        // Also draw a LineRenderer between the two points.
        public bool HasLine;
    }
    [System.Serializable]
    public struct GravityEntry {
        public bool UseAxis;      // pull toward the axis line through Target instead of the point
        public float Accel;
        /// <summary>
        /// Distance at which the pull drops to half of Accel; zero or negative disables the
        /// falloff, giving constant Accel at any distance.
        /// </summary>
        public float Decay;
        /// <summary>
        /// Normalized before use; a near-zero axis falls back to up in shape-aim space.
        /// </summary>
        public Vector3 Axis;      // shape-aim space
        public Transform Target;  // null -> this transform
    }
    [System.Serializable]
    public struct LocationOffsetEntry {
        /// <summary>
        /// Not normalized, so its length multiplies the chosen scale.
        /// </summary>
        public Vector3 Direction;  // shape-aim space
        public float ScaleMin;
        public float ScaleMax;
    }
    [System.Serializable]
    public struct VelocityExtraEntry {
        /// <summary>
        /// Cone center in shape-aim space; a near-zero vector, or a half-angle of about 180
        /// degrees, gives a direction spread over the whole sphere.
        /// </summary>
        public Vector3 Direction;
        /// <summary>
        /// Half-angle of the cone, in degrees.
        /// </summary>
        public float ConeAngleDeg;
        public float SpeedMin;
        public float SpeedMax;
    }
    [System.Serializable]
    public struct VortexEntry {
        public float Speed;
        /// <summary>
        /// Distance at which swirl speed halves; zero or negative keeps full Speed at any distance.
        /// </summary>
        public float Decay;
        public Vector3 Axis;
        public Transform Target;  // null -> this transform
        /// <summary>
        /// Drag*dt of 1 sets velocity to the swirl target in a single frame.
        /// </summary>
        public float Drag;        // 1/s
    }

    // Rotation of the shape's aim frame relative to this transform; all-zero is treated as identity.
    public Quaternion ShapeAimRotation = Quaternion.identity;
    /// <summary>
    /// Turns shape-aim vectors into world vectors via transform.rotation * this inverse.
    /// </summary>
    [System.NonSerialized] private Quaternion _inverseShapeAim = Quaternion.identity;

    /// <summary>
    /// Reused across frames and grown only when the live count exceeds it, with at least 64 slots.
    /// </summary>
    private ParticleSystem.Particle[] buffer;
    private Vector3 beamSourceWorld, beamDestWorld;
    // Seeds seen last frame, used to detect newly born particles.
    private HashSet<uint> lastFrameSeeds = new HashSet<uint>();
    /// <summary>
    /// Swapped with lastFrameSeeds after each pass, so neither set is reallocated.
    /// </summary>
    private HashSet<uint> currentFrameSeeds = new HashSet<uint>();
    /// <summary>
    /// Emitter pose at the end of the previous LateUpdate, giving the per-frame movement delta.
    /// </summary>
    private Vector3 lastEmitterPos;
    private Quaternion lastEmitterRot;
    /// <summary>
    /// Static, so every instance shares one cached camera and repeats the lookup only when that
    /// camera is no longer active.
    /// </summary>
    private static Camera s_viewerCamera;

    void Awake() {
        if (Ps == null) Ps = GetComponent<ParticleSystem>();
        Quaternion q = ShapeAimRotation;
        // A default Quaternion is all zeros and not a valid rotation, so it is replaced before
        // inverting.
        if (q.x == 0f && q.y == 0f && q.z == 0f && q.w == 0f) q = Quaternion.identity;
        _inverseShapeAim = Quaternion.Inverse(q);

        // One keyframe string per offset channel, parsed once here.
        if (LocationOffsetScaleCurveKeysStrs != null && LocationOffsetScaleCurveKeysStrs.Length > 0) {
            _locationOffsetScaleCurves = new AnimationCurve[LocationOffsetScaleCurveKeysStrs.Length];
            for (int c = 0; c < LocationOffsetScaleCurveKeysStrs.Length; c++)
                _locationOffsetScaleCurves[c] = ParseScaleCurveKeysStr(LocationOffsetScaleCurveKeysStrs[c]);
        }

        if (HasBeam) {
            Vector3 srcBase = Beam.SourceTransform != null ? Beam.SourceTransform.position : transform.position;
            Vector3 dstBase = Beam.DestTransform != null ? Beam.DestTransform.position : transform.position;
            beamSourceWorld = srcBase + Beam.SourceOffset;
            beamDestWorld = dstBase + Beam.DestOffset;

            // One LineRenderer between the two points, using the particles' material.
            if (Beam.HasLine) {
                LineRenderer lr = GetComponent<LineRenderer>();
                if (lr == null) lr = gameObject.AddComponent<LineRenderer>();
                ParticleSystemRenderer psr = GetComponent<ParticleSystemRenderer>();
                // Without a ParticleSystemRenderer the line keeps whatever material it already
                // had.
                if (psr != null) lr.material = psr.sharedMaterial;
                lr.useWorldSpace = true;
                lr.positionCount = 2;
                lr.SetPosition(0, beamSourceWorld);
                lr.SetPosition(1, beamDestWorld);
            }
        }

        if (HasMoveRelativeToEmitter) {
            if (MoveRelEmitter == null) MoveRelEmitter = transform;
            lastEmitterPos = MoveRelEmitter.position;
            lastEmitterRot = MoveRelEmitter.rotation;
        }

        if (HasAlignRotation) {
            // Without a parent the axis is taken as already being in world space.
            Quaternion parentRot = AlignParentTransform != null ? AlignParentTransform.rotation : Quaternion.identity;
            _alignTargetWorldDir = (parentRot * AlignAxisLocal).normalized;
        }
    }

    void LateUpdate() {
        if (Ps == null) return;

        bool hasGravity = GravityEntries != null && GravityEntries.Length > 0;
        bool hasVortex = VortexEntries != null && VortexEntries.Length > 0;
        bool hasOffsets = LocationOffsets != null && LocationOffsets.Length > 0;
        bool hasVel = VelocityExtras != null && VelocityExtras.Length > 0;

        // Runs before the early return, so culling works even when no modifier is enabled.
        if (MaxCameraDistance > 0f)
            UpdateDistanceCull();

        // With nothing to modify, particles are neither read nor written, and the seed set and
        // emitter pose stay as they were.
        if (!HasBeam && !hasOffsets && !hasVel && !hasGravity && !hasVortex
            && !HasMoveRelativeToEmitter && !HasAlignRotation && !HasDragCurve)
            return;

        // Clamped so a zero frame time still gives a small positive step.
        float dt = Mathf.Max(Time.deltaTime, 0.0001f);

        // The beam's points, and its line, follow their transforms.
        if (HasBeam) {
            beamSourceWorld = (Beam.SourceTransform != null ? Beam.SourceTransform.position : transform.position) + Beam.SourceOffset;
            beamDestWorld = (Beam.DestTransform != null ? Beam.DestTransform.position : transform.position) + Beam.DestOffset;
            LineRenderer lr = Beam.HasLine ? GetComponent<LineRenderer>() : null;
            if (lr != null) { lr.SetPosition(0, beamSourceWorld); lr.SetPosition(1, beamDestWorld); }
        }

        // Emitter position and rotation change since last frame, applied to already-alive particles below.
        Vector3 emitterPos = Vector3.zero;
        Quaternion emitterRotDelta = Quaternion.identity;
        if (HasMoveRelativeToEmitter && MoveRelEmitter != null) {
            emitterPos = MoveRelEmitter.position;
            // Rotation applied since last frame: current times the inverse of last.
            emitterRotDelta = MoveRelEmitter.rotation * Quaternion.Inverse(lastEmitterRot);
        }

        int count = Ps.particleCount;
        if (count > 0) {
            if (buffer == null || buffer.Length < count)
                buffer = new ParticleSystem.Particle[Mathf.Max(count, 64)];
            // Only the returned count of copied entries is processed and written back.
            int got = Ps.GetParticles(buffer);
            Quaternion shapeAimWorld = transform.rotation * _inverseShapeAim;
            Vector3 beamDelta = HasBeam ? beamDestWorld - beamSourceWorld : Vector3.zero;
            bool hasAlign = false;
            float alignAngleSignedDeg = 0f;
            Camera alignCamera = HasAlignRotation ? ResolveViewerCamera() : null;
            if (alignCamera != null) {
                Transform ct = alignCamera.transform;
                // Drops the component along camera forward, projecting the target direction onto
                // the view plane.
                Vector3 viewPlaneDir = _alignTargetWorldDir - Vector3.Dot(_alignTargetWorldDir, ct.forward) * ct.forward;
                // A target direction pointing straight into or out of the screen projects to
                // nothing, so no rotation is set.
                if (viewPlaneDir.sqrMagnitude > 1e-6f) {
                    float unsigned = Vector3.Angle(ct.up, viewPlaneDir);
                    // Sign comes from which side of camera up the projection lies around forward,
                    // e.g. a direction along camera right gives -90, since up crossed with right
                    // points against forward.
                    float sign = Mathf.Sign(Vector3.Dot(ct.forward, Vector3.Cross(ct.up, viewPlaneDir)));
                    alignAngleSignedDeg = unsigned * sign;
                    hasAlign = true;
                }
            }

            // Seeds identify particles across frames: one absent from last frame's set counts as
            // born this frame.
            currentFrameSeeds.Clear();
            for (int i = 0; i < got; i++)
                currentFrameSeeds.Add(buffer[i].randomSeed);

            // Newborns are counted first so they can be spaced evenly along the beam.
            int newThisBurst = 0;
            if (HasBeam) {
                for (int c = 0; c < got; c++)
                    if (!lastFrameSeeds.Contains(buffer[c].randomSeed)) newThisBurst++;
            }

            int newIndex = 0;
            for (int i = 0; i < got; i++) {
                bool born = !lastFrameSeeds.Contains(buffer[i].randomSeed);
                Vector3 pos = buffer[i].position;
                Vector3 vel = buffer[i].velocity;

                if (HasBeam && born) {
                    // Newborns are spaced from source (0) to destination (1) in buffer order, and
                    // a single newborn goes to the midpoint; e.g. 3 newborns land at 0, 0.5 and 1.
                    float frac = newThisBurst <= 1 ? 0.5f : (float)newIndex / (newThisBurst - 1);
                    pos = beamSourceWorld + beamDelta * frac;
                    newIndex++;
                }
                if (hasOffsets && born) {
                    // One random value per particle drives every offset channel, so the channels
                    // scale together.
                    float rand = Random.value;
                    for (int c = 0; c < LocationOffsets.Length; c++) {
                        AnimationCurve curve = (_locationOffsetScaleCurves != null && c < _locationOffsetScaleCurves.Length)
                            ? _locationOffsetScaleCurves[c] : null;
                        float scale = curve != null ? curve.Evaluate(rand) : Mathf.Lerp(LocationOffsets[c].ScaleMin, LocationOffsets[c].ScaleMax, rand);
                        // Direction is rotated from shape-aim space into world space before
                        // scaling.
                        pos += shapeAimWorld * LocationOffsets[c].Direction * scale;
                    }
                }
                if (hasVel && born) {
                    for (int c = 0; c < VelocityExtras.Length; c++) {
                        float uDir = Random.value;
                        float uRad = Random.value;
                        float uScale = Random.value;
                        // Three independent uniforms per entry: uDir and uRad pick the direction,
                        // uScale picks the speed between SpeedMin and SpeedMax.
                        Vector3 d = shapeAimWorld * RandomDirectionInCone(VelocityExtras[c].Direction, VelocityExtras[c].ConeAngleDeg, uDir, uRad);
                        float v = Mathf.Lerp(VelocityExtras[c].SpeedMin, VelocityExtras[c].SpeedMax, uScale);
                        vel += d * v;
                    }
                }

                if (hasGravity) {
                    for (int c = 0; c < GravityEntries.Length; c++) {
                        GravityEntry g = GravityEntries[c];
                        Vector3 targetPos = g.Target != null ? g.Target.position : transform.position;
                        Vector3 planeNormal = g.Axis.sqrMagnitude > 1e-6f ? g.Axis.normalized : Vector3.up;
                        Vector3 planeNormalWorld = shapeAimWorld * planeNormal;
                        // 1/Decay² is precomputed; zero when Decay is not positive, so the falloff
                        // term vanishes.
                        float decaySq = g.Decay > 0f ? 1f / (g.Decay * g.Decay) : 0f;
                        Vector3 toward;
                        // Axis mode pulls toward the nearest point on the line through the target
                        // along the axis, so the pull is perpendicular to that line.
                        if (g.UseAxis) {
                            Vector3 apos = pos - targetPos;
                            Vector3 proj = targetPos + planeNormalWorld * Vector3.Dot(planeNormalWorld, apos);
                            toward = proj - pos;
                        } else {
                            toward = targetPos - pos;
                        }
                        float d2 = toward.sqrMagnitude;
                        // A particle already at the target gets no push, which avoids normalizing
                        // a zero vector.
                        if (d2 > 1e-8f) {
                            float mag = g.Accel / (1f + decaySq * d2);
                            vel += toward.normalized * (mag * dt);
                        }
                    }
                    // Applied once per particle after all gravity entries; GravityDrag 5 at dt
                    // 0.02 removes 10% of velocity.
                    if (HasGravityDrag) vel -= vel * (GravityDrag * dt);
                }

                if (HasDragCurve && DragCurve != null) {
                    // Normalized age runs from 0 at birth to 1 at death, e.g. 1.5 s left of a 2 s
                    // lifetime gives 0.25.
                    float lifetimeNormalized = buffer[i].startLifetime > 0f
                        ? Mathf.Clamp01(1f - buffer[i].remainingLifetime / buffer[i].startLifetime) : 0f;
                    float blendWeight = DragCurve.Evaluate(lifetimeNormalized);
                    // Exponential blending never closes more than the full gap at any frame time;
                    // e.g. weight 2 over dt 0.5 closes about 63% of the difference to DragWind.
                    if (blendWeight > 0f) vel += (DragWind - vel) * (1f - Mathf.Exp(-blendWeight * dt));
                }

                if (hasVortex) {
                    for (int c = 0; c < VortexEntries.Length; c++) {
                        VortexEntry v = VortexEntries[c];
                        Vector3 targetPos = v.Target != null ? v.Target.position : transform.position;
                        Vector3 axis = v.Axis.sqrMagnitude > 1e-6f ? v.Axis.normalized : Vector3.up;
                        Vector3 axisWorld = shapeAimWorld * axis;
                        float decaySq = v.Decay > 0f ? 1f / (v.Decay * v.Decay) : 0f;
                        Vector3 apos = pos - targetPos;
                        // proj is the closest point on the axis line, so toward runs perpendicular
                        // from the particle to the axis.
                        Vector3 proj = targetPos + axisWorld * Vector3.Dot(axisWorld, apos);
                        Vector3 toward = proj - pos;
                        float d2 = toward.sqrMagnitude;
                        if (d2 > 1e-8f) {
                            float mag = v.Speed / (1f + decaySq * d2);
                            // Crossing the inward direction with the axis gives a tangent, so the
                            // target velocity circles the axis.
                            Vector3 target = Vector3.Cross(toward.normalized, axisWorld) * mag;
                            vel += (target - vel) * v.Drag * dt;
                        }
                    }
                }

                // Only particles that already existed last frame are carried along with the
                // emitter.
                if (HasMoveRelativeToEmitter && MoveRelEmitter != null && !born) {
                    if (MoveRelPositionInherit > 0f) {
                        // Rotates the particle about last frame's emitter position by the rotation
                        // change, then moves it to the current emitter position; with no rotation
                        // and the emitter moved 1 m right, the particle moves 1 m right.
                        Vector3 shifted = emitterRotDelta * (pos - lastEmitterPos) + emitterPos;
                        pos = Vector3.Lerp(pos, shifted, MoveRelPositionInherit);
                    }
                    if (MoveRelVelocityInherit > 0f) {
                        Vector3 rotated = emitterRotDelta * vel;
                        vel = Vector3.Lerp(vel, rotated, MoveRelVelocityInherit);
                    }
                }

                // One angle for every particle, so all share the same on-screen orientation.
                if (hasAlign) buffer[i].rotation = alignAngleSignedDeg;
                buffer[i].position = pos;
                buffer[i].velocity = vel;
            }
            Ps.SetParticles(buffer, got);

            // This frame's seeds become next frame's reference; the old set is cleared at the
            // start of the next pass.
            var tmp = lastFrameSeeds;
            lastFrameSeeds = currentFrameSeeds;
            currentFrameSeeds = tmp;
        } else {
            // With no particles alive, every particle next frame counts as born.
            lastFrameSeeds.Clear();
        }

        // Stored even on frames without particles, so the next delta spans only one frame.
        if (HasMoveRelativeToEmitter && MoveRelEmitter != null) {
            lastEmitterPos = emitterPos;
            lastEmitterRot = MoveRelEmitter.rotation;
        }
    }

    private void UpdateDistanceCull() {
        if (_cullRenderer == null) _cullRenderer = GetComponent<ParticleSystemRenderer>();
        if (_cullRenderer == null) return;
        Camera cam = ResolveViewerCamera();
        if (cam == null) return;
        float distSqr = (cam.transform.position - transform.position).sqrMagnitude;
        // Compares squared distances, e.g. MaxCameraDistance 50 hides the renderer beyond a
        // squared distance of 2500.
        _cullRenderer.enabled = distSqr <= MaxCameraDistance * MaxCameraDistance;
    }

    private static Camera ResolveViewerCamera() {
        // Falls back from the cached camera to Camera.main, then Camera.current, then the first of
        // Camera.allCameras; that last pick is returned without an active check and may be null.
        if (s_viewerCamera != null && s_viewerCamera.isActiveAndEnabled) return s_viewerCamera;
        s_viewerCamera = Camera.main;
        if (s_viewerCamera != null && s_viewerCamera.isActiveAndEnabled) return s_viewerCamera;
        s_viewerCamera = Camera.current;
        if (s_viewerCamera != null && s_viewerCamera.isActiveAndEnabled) return s_viewerCamera;
        Camera[] all = Camera.allCameras;
        s_viewerCamera = all != null && all.Length > 0 ? all[0] : null;
        return s_viewerCamera;
    }

    /// <summary>
    /// Input is semicolon-separated time,value pairs in invariant-culture numbers, e.g. "0,0;1,2"
    /// rises from 0 to 2 with flat tangents; null or empty gives null, and a pair lacking a comma
    /// or a number throws.
    /// </summary>
    private static AnimationCurve ParseScaleCurveKeysStr(string keysStr) {
        if (string.IsNullOrEmpty(keysStr)) return null;
        string[] points = keysStr.Split(';');
        Keyframe[] keys = new Keyframe[points.Length];
        for (int i = 0; i < points.Length; i++) {
            string[] kv = points[i].Split(',');
            float time = float.Parse(kv[0], CultureInfo.InvariantCulture);
            float value = float.Parse(kv[1], CultureInfo.InvariantCulture);
            keys[i] = new Keyframe(time, value, 0f, 0f);
        }
        return new AnimationCurve(keys);
    }

    /// <summary>
    /// u1 picks cos θ uniformly between cos(halfAngle) and 1, spreading directions evenly over the
    /// cap's area; u2 picks the angle around the axis, and the +Z cone is then rotated onto the
    /// axis.
    /// </summary>
    private static Vector3 RandomDirectionInCone(Vector3 axis, float halfAngleDeg, float u1, float u2) {
        if (halfAngleDeg >= 179.9f || axis.sqrMagnitude < 1e-8f) {
            // Uniform z in -1..1 with a uniform azimuth gives uniform directions over the whole
            // sphere.
            float z = 1f - 2f * u1;
            float sr = Mathf.Sqrt(Mathf.Max(0f, 1f - z * z));
            float a = u2 * 6.28318530718f;
            return new Vector3(sr * Mathf.Cos(a), sr * Mathf.Sin(a), z);
        }
        float halfRad = halfAngleDeg * Mathf.Deg2Rad;
        // e.g. a 60 degree half-angle with u1 0 gives cosT 0.5, the cone's rim, while u1 1 gives
        // the axis itself.
        float cosT = Mathf.Lerp(Mathf.Cos(halfRad), 1f, u1);
        float sinT = Mathf.Sqrt(Mathf.Max(0f, 1f - cosT * cosT));
        float phi = u2 * 6.28318530718f;
        Vector3 local = new Vector3(sinT * Mathf.Cos(phi), sinT * Mathf.Sin(phi), cosT);
        Quaternion rot = Quaternion.FromToRotation(Vector3.forward, axis.normalized);
        return rot * local;
    }
}
