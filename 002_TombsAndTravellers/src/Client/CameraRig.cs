using Godot;

namespace TombsAndTravellers.Client;

/// <summary>
/// Third-person camera: follows the target at a fixed pitch. The yaw turns with
/// the mouse while rotate_camera is held; the zoom actions change the distance.
/// </summary>
public partial class CameraRig : Node3D
{
    public Node3D Target { get; set; }

    /// <summary>
    /// The hero's sight range in metres. After it the scene fades into fog: a
    /// depth-of-field blur starting at camera distance plus this much further out.
    /// Zero turns the blur off.
    /// </summary>
    public float SightRange { get; set; } = 0;

    public Camera3D Camera { get; } = new() { Current = true };

    private readonly CameraAttributesPractical _attributes = new()
    {
        DofBlurFarEnabled = false, // switched on in _Process when there is a sight range
        DofBlurAmount = BlurAmount, // gentle, but the far forest all goes soft
        DofBlurFarTransition = BlurTransition,
    };

    public const float PitchRadians = 0.9599311f; // 55 degrees, fixed: it is the isometric view
    public float Yaw { get; private set; }
    private float _distance = 16;
    private const float ZoomStep = 1.1f;
    public const float MinDistance = 6f;
    public const float MaxDistance = 30;
    private const float RotateSpeed = 0.006f; // radians per mouse-motion pixel
    private const float FollowSpeed = 10f;    // exponential-approach rate: how fast the camera
                                              // closes on the hero's interpolated transform
    private const float BlurAmount = 0.1f;    // 0.5 is far too much, near and far
    private const float BlurTransition = 4f;  // metres over which the haze builds

    // the point the camera eases toward the target
    private Vector3? _focus;

    /// <summary>
    /// Keeps the distance between 6 and 30 metres.
    /// </summary>
    public static float ClampDistance(float d) => Mathf.Clamp(d, MinDistance, MaxDistance);

    /// <summary>
    /// Spherical offset from the focus. Yaw 0, pitch 55°, distance 16 puts the camera about 13.1 m
    /// up and 9.2 m back along +Z.
    /// </summary>
    public static Vector3 Offset(float yaw, float pitch, float distance) =>
        new Vector3(Mathf.Sin(yaw) * Mathf.Cos(pitch),
                    Mathf.Sin(pitch),
                    Mathf.Cos(yaw) * Mathf.Cos(pitch)) * distance;

    /// <summary>
    /// World movement for camera-relative input: input.X moves to the screen's right,
    /// input.Y toward the viewer (negative Y goes into the screen).
    /// </summary>
    public static Vector2 MoveDirection(float yaw, Vector2 input)
    {
        // The camera looks opposite its offset, so forward on the ground is the negated horizontal
        // part of Offset.
        var forward = new Vector2(-Mathf.Sin(yaw), -Mathf.Cos(yaw));
        var right = new Vector2(Mathf.Cos(yaw), -Mathf.Sin(yaw));
        // At yaw 0 an input of (0, -1) gives (0, -1): into the screen.
        return right * input.X - forward * input.Y;
    }

    public override void _Ready()
    {
        // the rig eases toward the hero itself in _Process, so physics
        // interpolation is off here
        PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off;
        Camera.Attributes = _attributes;
        AddChild(Camera);
    }

    /// <summary>
    /// Where the depth-of-field haze begins: the sight range beyond the focus plane
    /// (the hero), which lies at the camera distance.
    /// </summary>
    public static float BlurStart(float cameraDistance, float sightRange) =>
        cameraDistance + sightRange;

    public override void _UnhandledInput(InputEvent e)
    {
        // One event does one thing; dragging with rotate_camera held never zooms.
        if (e is InputEventMouseMotion motion && Input.IsActionPressed("rotate_camera"))
            Yaw -= motion.Relative.X * RotateSpeed;
        else if (e.IsActionPressed("zoom_in"))
            _distance = ClampDistance(_distance / ZoomStep);
        else if (e.IsActionPressed("zoom_out"))
            _distance = ClampDistance(_distance * ZoomStep);
    }

    public override void _Process(double delta)
    {
        if (Target == null) return;
        // the hero's transform, interpolated between the last two physics
        // ticks; the focus eases toward it, and the offset and rotation are
        // derived from the focus
        var heroTransform = Target.GetGlobalTransformInterpolated();
        // Frame-rate independent: 0.154 of the gap per frame at 60 fps, 0.283 at 30 fps. Either
        // way about 37% is left after 0.1 s.
        float amount = 1 - Mathf.Exp(-FollowSpeed * (float)delta);
        // On the first frame the focus starts at the hero instead of easing in from elsewhere.
        _focus = (_focus ?? heroTransform.Origin).Lerp(heroTransform.Origin, amount);
        Position = _focus.Value + Offset(Yaw, PitchRadians, _distance);
        // Pitching down by the same angle that lifts the offset points the camera's -Z axis
        // straight at the focus.
        Rotation = new Vector3(-PitchRadians, Yaw, 0);
        _attributes.DofBlurFarEnabled = SightRange > 0;
        // With distance 16 and sight range 20, haze starts 36 m from the camera and builds over
        // the next 4 m.
        _attributes.DofBlurFarDistance = BlurStart(_distance, SightRange);
    }
}
