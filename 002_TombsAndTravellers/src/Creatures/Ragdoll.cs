using System;
using Godot;

namespace TombsAndTravellers.Creatures;

/// A downed creature's visual carried by one rigid capsule. Thrown bodies
/// tumble away from the knock; lying ones are frozen in place. After
/// FadeAfterSeconds the visual fades out over FadeSeconds and the body
/// frees itself.
public partial class Ragdoll : RigidBody3D
{
    private const float KnockLift = 2f;
    private const float ToppleSpeed = 3f;

    public const float FadeAfterSeconds = 20f;
    public const float FadeSeconds = 1f;

    public const float CapsuleRadius = 0.2f;
    public const float CapsuleHeight = 1.8f;
    private const uint MapLayer = 1;

    private Doll _visual;

    public float Age { get; set; }

    /// Throws the visual from its transform with the given velocity, lifted
    /// by KnockLift and toppling away from the motion
    public static Ragdoll Throw(Doll visual, Transform3D at, Vector3 velocity)
    {
        var r = Make(visual, at);
        r.LinearVelocity = velocity + Vector3.Up * KnockLift;
        var flat = new Vector3(velocity.X, 0, velocity.Z);
        // Up × horizontal velocity tips the top in the direction of travel. Below 0.01 speed the
        // direction is undefined, so Right is used.
        r.AngularVelocity = (flat.LengthSquared() > 1e-4f
            ? Vector3.Up.Cross(flat).Normalized() : Vector3.Right) * ToppleSpeed;
        return r;
    }

    public static Ragdoll Lie(Doll visual, Transform3D at)
    {
        var r = Make(visual, at);
        r.Freeze = true;
        r.FreezeMode = FreezeModeEnum.Static;
        return r;
    }

    private static Ragdoll Make(Doll visual, Transform3D at)
    {
        var body = new Ragdoll { _visual = visual, Transform = at };
        // Layer 0 means nothing collides with it; it collides with the map only, not with
        // creatures.
        body.CollisionLayer = 0;
        body.CollisionMask = MapLayer;
        // Stops a fast throw tunnelling through thin map geometry.
        body.ContinuousCd = true;
        body.AddChild(new CollisionShape3D
        {
            Shape = new CapsuleShape3D { Radius = CapsuleRadius, Height = CapsuleHeight },
        });
        visual.PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Inherit;
        // Identity places the visual at the capsule's origin, because it becomes a child of the
        // body.
        visual.Transform = Godot.Transform3D.Identity;
        body.AddChild(visual);
        return body;
    }

    public override void _Process(double delta)
    {
        Age += (float)delta;
        if (Age <= FadeAfterSeconds) return;
        // Example: Age 20.5 gives s 0.5, half transparent; at Age 21 the body is freed.
        float s = (Age - FadeAfterSeconds) / FadeSeconds;
        _visual.Transparency = Math.Min(1, s);
        if (s >= 1) QueueFree();
    }
}
