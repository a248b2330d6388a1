/*
 * Checks the particle affector coordinator. The tests cover where newborn particles are placed
 * along a beam or by an offset, the velocity they get, how gravity, axis pull, vortex and
 * drag-wind change that velocity, how particles follow a moving emitter, and how rotation and
 * renderer visibility depend on the camera. They also check how a beam line renderer is set up.
 * Coordinator builds a fresh ParticleSystem and coordinator, runs the configure callback before
 * activation and stores the system in ps, which Particles and EmitOne read.
 */
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

public class ParticleTests : Scene
{
    ParticleSystem ps;

    ParticleAffectorCoordinator Coordinator(System.Action<ParticleAffectorCoordinator> configure, Vector3 at = default(Vector3))
    {
        GameObject go = Build("Effect");
        go.transform.position = at;
        ps = go.AddComponent<ParticleSystem>();
        var coordinator = go.AddComponent<ParticleAffectorCoordinator>();
        configure(coordinator);
        go.SetActive(true);
        return coordinator;
    }

    ParticleSystem.Particle[] Particles()
    {
        var buffer = new ParticleSystem.Particle[ps.particleCount];
        ps.GetParticles(buffer);
        return buffer;
    }

    ParticleSystem.Particle EmitOne()
    {
        ps.Emit(1);
        Host.Step(Frame);
        // Last is the newest particle, read after one step.
        return Particles().Last();
    }

    [Fact]
    public void ParticleAffectorCoordinator_SpreadsNewParticlesEvenlyOnTheBeam()
    {
        ParticleAffectorCoordinator beam = Coordinator(c => { c.HasBeam = true; c.Beam.DestOffset = new Vector3(0f, 0f, 1f); });
        // A batch is spread evenly from source to destination: three births land at z 0, 0.5 and
        // 1, and a lone birth lands at the midpoint, 0.5.
        ps.Emit(3);
        Host.Step(Frame);
        ps.Emit(1);
        Host.Step(Frame);
        // Moving the emitter to z 2 puts the next lone birth at 2.5, halfway along its 1-unit
        // offset, while earlier particles stay where they are.
        beam.transform.position = new Vector3(0f, 0f, 2f);
        Assert.Equal(2.5f, EmitOne().position.z);
        Assert.Equal(new[] { 0f, 0.5f, 1f, 0.5f, 2.5f }, Particles().Select(p => p.position.z));
    }

    [Fact]
    public void ParticleAffectorCoordinator_BirthModifiers()
    {
        var offset = new ParticleAffectorCoordinator.LocationOffsetEntry { Direction = Vector3.right, ScaleMin = 0.2f, ScaleMax = 0.2f };
        Coordinator(c => c.LocationOffsets = new[] { offset });
        EmitOne();
        Host.Step(Frame);
        Assert.Equal(0.2f, Particles()[0].position.x, 5);

        Host.Reset();
        CultureInfo culture = CultureInfo.CurrentCulture;
        // Building under a culture with comma decimals checks that the key string still reads as
        // 0.5; in that string, ';' separates keys and ',' separates time from value.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Coordinator(c => { c.LocationOffsets = new[] { offset }; c.LocationOffsetScaleCurveKeysStrs = new[] { "0,0.5;1,0.5" }; });
        }
        finally { CultureInfo.CurrentCulture = culture; }
        // With the scale curve, the offset comes out as 0.5 rather than the 0.2 given by ScaleMin
        // and ScaleMax.
        Assert.Equal(0.5f, EmitOne().position.x, 5);

        Host.Reset();
        var extra = new ParticleAffectorCoordinator.VelocityExtraEntry { Direction = Vector3.forward, ConeAngleDeg = 20f, SpeedMin = 1f, SpeedMax = 2f };
        Coordinator(c => c.VelocityExtras = new[] { extra });
        ps.Emit(50);
        Host.Step(Frame);
        // Each of the 50 extra velocities lies within the 20° cone and has a speed between 1 and
        // 2.
        Assert.All(Particles(), p =>
        {
            Assert.InRange(Vector3.Angle(Vector3.forward, p.velocity), 0f, 20.01f);
            Assert.InRange(p.velocity.magnitude, 0.999f, 2.001f);
        });
    }

    [Fact]
    public void ParticleAffectorCoordinator_Forces()
    {
        Transform target = new GameObject("Target").transform;
        target.position = new Vector3(0f, 5f, 0f);
        Coordinator(c => c.GravityEntries = new[] { new ParticleAffectorCoordinator.GravityEntry { Accel = 10f, Target = target } });
        // From the origin toward a target at y 5, the pull is along +y only.
        Vector3 v = EmitOne().velocity;
        Assert.True(v.y > 0.1f && v.x == 0f && v.z == 0f);

        Host.Reset();
        target = new GameObject("Axis").transform;
        var axisPull = new ParticleAffectorCoordinator.GravityEntry { UseAxis = true, Accel = 10f, Axis = Vector3.up, Target = target };
        Coordinator(c => c.GravityEntries = new[] { axisPull }, new Vector3(1f, 3f, 0f));
        v = EmitOne().velocity;
        // With UseAxis set, the pull is toward the vertical axis through the target: from (1, 3,
        // 0) that is -x, with nothing along y.
        Assert.True(v.x < -0.1f && v.y == 0f && v.z == 0f);

        Host.Reset();
        target = new GameObject("Vortex").transform;
        var vortex = new ParticleAffectorCoordinator.VortexEntry { Speed = 2f, Axis = Vector3.up, Target = target, Drag = 10f };
        Coordinator(c => c.VortexEntries = new[] { vortex }, new Vector3(1f, 0f, 0f));
        v = EmitOne().velocity;
        // At (1, 0, 0), around an up axis, the vortex pushes along -z, which is up × (1, 0, 0),
        // with no radial or axial part.
        Assert.True(v.z < -0.1f && v.x == 0f && v.y == 0f);

        Host.Reset();
        Coordinator(c =>
        {
            c.HasDragCurve = true;
            c.DragCurve = new AnimationCurve(new Keyframe(0f, 5f, 0f, 0f), new Keyframe(1f, 5f, 0f, 0f));
            c.DragWind = new Vector3(3f, 0f, 0f);
        });
        EmitOne();
        Run(1f);
        // A constant drag of 5 toward a wind of 3 in x brings the velocity to within 0.1 of the
        // wind in one second.
        Assert.InRange(Particles()[0].velocity.x, 2.9f, 3f);
    }

    [Fact]
    public void ParticleAffectorCoordinator_EmitterAndCameraParts()
    {
        ParticleAffectorCoordinator c = Coordinator(x => { x.HasMoveRelativeToEmitter = true; x.MoveRelPositionInherit = 0.5f; });
        EmitOne();
        c.transform.position = new Vector3(2f, 0f, 0f);
        ps.Emit(1);
        Host.Step(Frame);
        // With half position inheritance, moving the emitter by 2 shifts the existing particle by
        // 1, while the new particle is born at 2.
        Assert.Equal(new[] { 1f, 2f }, Particles().Select(p => p.position.x));

        Host.Reset();
        Camera camera = new GameObject("Eye").AddComponent<Camera>();
        camera.transform.position = new Vector3(0f, 0f, -20f);
        c = Coordinator(x => { x.HasAlignRotation = true; x.AlignAxisLocal = Vector3.right; x.MaxCameraDistance = 10f; });
        ParticleSystemRenderer renderer = c.gameObject.AddComponent<ParticleSystemRenderer>();
        // A camera 20 units away is beyond the MaxCameraDistance of 10, so the renderer is off. At
        // 5 units and rolled -90°, the renderer turns on and the rotation goes from -90° to 0°.
        Assert.Equal(-90f, EmitOne().rotation, 3);
        Assert.False(renderer.enabled);
        camera.transform.position = new Vector3(0f, 0f, -5f);
        camera.transform.rotation = Quaternion.Euler(0f, 0f, -90f);
        Assert.Equal(0f, EmitOne().rotation, 3);
        Assert.True(renderer.enabled);

        Host.Reset();
        Material material = new Material();
        GameObject dest = new GameObject("Dest");
        dest.transform.position = new Vector3(0f, 2f, 0f);
        GameObject go = Build("Beam");
        go.AddComponent<ParticleSystemRenderer>().sharedMaterial = material;
        go.AddComponent<ParticleSystem>();
        var beam = go.AddComponent<ParticleAffectorCoordinator>();
        beam.HasBeam = true;
        beam.Beam = new ParticleAffectorCoordinator.BeamConfig { DestTransform = dest.transform, SourceOffset = Vector3.right, HasLine = true };
        go.SetActive(true);
        // The coordinator adds a LineRenderer that uses the particle renderer's material, runs in
        // world space from the source offset to the destination, and moves its end with the
        // destination each frame.
        LineRenderer line = go.GetComponent<LineRenderer>();
        Assert.Same(material, line.material);
        Assert.True(line.useWorldSpace);
        Assert.Equal(2, line.positionCount);
        Assert.Equal(Vector3.right, line.Positions[0]);
        Assert.Equal(dest.transform.position, line.Positions[1]);
        dest.transform.position = new Vector3(0f, 3f, 0f);
        Host.Step(Frame);
        Assert.Equal(dest.transform.position, line.Positions[1]);
    }
}
