// Stand-in for GodotSharp's CharacterBody3D: MoveAndSlide against the world's colliders, with floor,
// wall and ceiling reports, floor snap and the slide collisions.
namespace Godot;

public class CharacterBody3D : PhysicsBody3D
{
    public enum MotionModeEnum : long { Grounded = 0, Floating = 1 }

    public MotionModeEnum MotionMode { get; set; }
    public Vector3 UpDirection { get; set; } = Vector3.Up;
    public Vector3 Velocity { get; set; }
    public int MaxSlides { get; set; } = 6;
    public float FloorMaxAngle { get; set; } = 0.7853982f;
    public float FloorSnapLength { get; set; } = 0.1f;
    /// <summary>
    /// Not read by MoveAndSlide here, nor are SlideOnCeiling, WallMinSlideAngle and SafeMargin;
    /// Godot uses each of them.
    /// </summary>
    public bool FloorStopOnSlope { get; set; } = true;
    public bool FloorBlockOnWall { get; set; } = true;
    public bool SlideOnCeiling { get; set; } = true;
    public float WallMinSlideAngle { get; set; } = 0.2617994f;
    public float SafeMargin { get; set; } = 0.001f;

    bool _onFloor, _onWall, _onCeiling;
    Vector3 _floorNormal, _wallNormal, _lastMotion, _realVelocity;
    readonly List<KinematicCollision3D> _slides = new();

    public bool IsOnFloor() => _onFloor;
    public bool IsOnFloorOnly() => _onFloor && !_onWall && !_onCeiling;
    public bool IsOnWall() => _onWall;
    public bool IsOnWallOnly() => _onWall && !_onFloor && !_onCeiling;
    public bool IsOnCeiling() => _onCeiling;
    public bool IsOnCeilingOnly() => _onCeiling && !_onFloor && !_onWall;
    public Vector3 GetFloorNormal() => _floorNormal;
    public Vector3 GetWallNormal() => _wallNormal;
    /// <summary>
    /// With no argument this measures from UpDirection, where Godot measures from Vector3.Up.
    /// </summary>
    public float GetFloorAngle(Vector3? upDirection = null) => MathF.Acos(Math.Clamp(_floorNormal.Dot(upDirection ?? UpDirection), -1f, 1f));
    /// <summary>
    /// Gives the whole move of the last MoveAndSlide, where Godot gives only its last slide step.
    /// </summary>
    public Vector3 GetLastMotion() => _lastMotion;
    public Vector3 GetPositionDelta() => _lastMotion;
    public Vector3 GetRealVelocity() => _realVelocity;
    public int GetSlideCollisionCount() => _slides.Count;
    public KinematicCollision3D GetSlideCollision(int slideIdx) => _slides[slideIdx];
    public KinematicCollision3D GetLastSlideCollision() => _slides.Count > 0 ? _slides[^1] : null;

    /// Moves by Velocity over one physics step, sliding along what it hits; true when it hit something.
    public bool MoveAndSlide()
    {
        // Always one physics tick; Godot takes the idle frame's delta when called outside the
        // physics step.
        var delta = 1f / Math.Max(1, Engine.PhysicsTicksPerSecond);
        var up = UpDirection;
        var at = GlobalTransform;
        var start = at.Origin;
        var velocity = Velocity;
        var motion = velocity * delta;
        var wasOnFloor = _onFloor;
        _onFloor = _onWall = _onCeiling = false;
        _slides.Clear();
        var obstacles = Obstacles(at, motion + (wasOnFloor ? -up * FloorSnapLength : Vector3.Zero));
        Recover(ref at, obstacles);
        var normals = new List<Vector3>();
        for (int slide = 0; slide < MaxSlides && motion.LengthSquared() > 1e-12f; slide++)
        {
            var hit = new KinematicCollision3D();
            var collided = Cast(at, motion, obstacles, hit);
            at.Origin += hit.Travel;
            if (!collided) break;
            _slides.Add(hit);
            var n = hit.Normal;
            var angle = MathF.Acos(Math.Clamp(n.Dot(up), -1f, 1f));
            if (MotionMode == MotionModeEnum.Grounded && angle <= FloorMaxAngle + 0.01f) { _onFloor = true; _floorNormal = n; }
            else if (MotionMode == MotionModeEnum.Grounded && MathF.PI - angle <= FloorMaxAngle + 0.01f) _onCeiling = true;
            else { _onWall = true; _wallNormal = n; }
            var rest = hit.Remainder.Slide(n);
            if (_onWall && !_onFloor && wasOnFloor && FloorBlockOnWall && n.Dot(up) > 0f)
                rest -= up * rest.Dot(up);   // a steep slope met while walking does not lift the body
            foreach (var earlier in normals)
                if (rest.Dot(earlier) < 0f)
                {
                    // Caught between two surfaces: go along their crease, or stop in a corner.
                    var crease = earlier.Cross(n);
                    rest = crease.LengthSquared() > 1e-8f ? crease.Normalized() * rest.Dot(crease.Normalized()) : Vector3.Zero;
                }
            normals.Add(n);
            if (velocity.Dot(n) < 0f) velocity = velocity.Slide(n);
            motion = rest;
        }
        if (!_onFloor && wasOnFloor && MotionMode == MotionModeEnum.Grounded && velocity.Dot(up) <= 0f && FloorSnapLength > 0f)
        {
            var snap = new KinematicCollision3D();
            if (Cast(at, -up * FloorSnapLength, obstacles, snap)
                && MathF.Acos(Math.Clamp(snap.Normal.Dot(up), -1f, 1f)) <= FloorMaxAngle + 0.01f)
            {
                at.Origin += snap.Travel;
                _onFloor = true;
                _floorNormal = snap.Normal;
            }
        }
        if (_onFloor && velocity.Dot(up) < 0f) velocity -= up * velocity.Dot(up);
        GlobalPosition = at.Origin;
        _lastMotion = at.Origin - start;
        _realVelocity = _lastMotion / delta;
        Velocity = velocity;
        return _slides.Count > 0;
    }
}
