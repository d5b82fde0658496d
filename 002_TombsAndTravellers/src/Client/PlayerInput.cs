using Godot;
using TombsAndTravellers.Creatures;
using TombsAndTravellers.Rules.Sim;

namespace TombsAndTravellers.Client;

/// <summary>One player's mouse and keyboard → intents</summary>
public partial class PlayerInput: Node
{
    /// <summary>The camera rig this player controls</summary>
    public CameraRig Rig { get; set; }

    /// <summary>The hero creature Node3D, or null when the player has none</summary>
    public System.Func<Node3D> Hero { get; set; } = () => null;

    /// <summary>The next tick, for the check whether the hero can leap</summary>
    public System.Func<uint> NextTick { get; set; } = () => 0u;

    /// <summary>True while the game takes no input</summary>
    public System.Func<bool> Blocked { get; set; } = () => false;

    private const float AimRayLength = 200f;

    // The physics layers of the map and of the creatures
    private const uint WorldLayer = 1;
    private const uint CreatureLayer = 2;

    private System.Numerics.Vector3 _aim = new(float.NaN);
    private bool _torch;
    private bool _aimingJump;
    private bool _jumpHeld;

    // The drawn jump arc
    private readonly JumpAim _jumpAim = new();
    // Where the mouse points on the map - kept from the last frame when the ray meets nothing
    private Godot.Vector3 _jumpProbe = new(float.NaN, 0f, 0f);
    // The landing spot of a charged jump, sent when jump_aim is released
    private System.Numerics.Vector3? _jumpTarget;
    // Presses caught between samples, so a quick click is not lost
    private bool _primaryClick;
    private bool _secondaryClick;
    // A secondary click that ended aiming does not also act until it is released
    private bool _noSecondary;

    public override void _Ready() => AddChild(_jumpAim);

    public override void _UnhandledInput(InputEvent e)
    {
        if (e.IsActionPressed("torch"))
            _torch = true;
        if (e.IsActionPressed("primary"))
            _primaryClick = true;
        if (e.IsActionPressed("secondary"))
            _secondaryClick = true;
    }

    public override void _Notification(int what)
    {
        // Losing window focus while aiming cancels the jump, and no target is sent.
        if (what == NotificationApplicationFocusOut && _aimingJump)
        {
            _aimingJump = false;
            _jumpTarget = null;
            _jumpAim.Hide();
        }
    }

    /// <summary>True while the player aims a jump</summary>
    public bool AimingJump => _aimingJump;

    /// <summary>The spot under the reticle, or NaN while the mouse is off the map</summary>
    public System.Numerics.Vector3 Aim => _aim;

    /// <summary>Reads this frame's input into an intent</summary>
    /// <returns>Fresh InputCommand</returns>
    public InputCommand Sample()
    {
        if (Blocked())
        {
            // The buffered presses and the jump aim are dropped
            _torch = _aimingJump = _primaryClick = _secondaryClick = false;
            _jumpTarget = null;
            _jumpAim.Hide();
            // A hold from before does not count as a fresh press later
            _jumpHeld = Input.IsActionPressed("jump_aim");
            return InputCommand.Idle(0);
        }

        // The buffered click counts when the press came and went between samples
        bool primary = Input.IsActionPressed("primary") || _primaryClick;
        bool secondary = Input.IsActionPressed("secondary") || _secondaryClick;
        // A buffered click counts for one sample only.
        _primaryClick = _secondaryClick = false;
        Godot.Vector2 move = Input.GetVector("move_left", "move_right", "move_forward", "move_back");
        Godot.Vector2 dir = CameraRig.MoveDirection(Rig.Yaw, move);
        System.Numerics.Vector2 movement = new(dir.X, dir.Y);
        // Only vectors longer than 1 are normalized, so a partial stick push keeps its smaller
        // speed.
        if (movement.LengthSquared() > 1f)
            movement = System.Numerics.Vector2.Normalize(movement);

        Node3D heroNode = Hero();
        if (heroNode != null)
        {
            // Screen → a 3D spot: the map and creature ray first, the torso plane where the ray meets nothing
            Godot.Vector2 mouse = Rig.GetViewport().GetMousePosition();
            Godot.Vector3 origin = Rig.Camera.ProjectRayOrigin(mouse);
            Godot.Vector3 normal = Rig.Camera.ProjectRayNormal(mouse);
            // The hero's own body is excluded so the ray cannot stop on it.
            Godot.Collections.Array<Rid> skip = heroNode is CollisionObject3D own
                ? [own.GetRid()] : [];
            var hit = Rig.GetWorld3D().DirectSpaceState.IntersectRay(
                PhysicsRayQueryParameters3D.Create(origin, origin + normal * AimRayLength, WorldLayer | CreatureLayer, skip));
            Plane floor = new(Godot.Vector3.Up, heroNode.GlobalPosition.Y - Defs.CentreHeight);
            Godot.Vector3? spot = hit.Count > 0
                ? hit["position"].AsVector3()
                : floor.IntersectsRay(origin, normal);
            // A ray that meets nothing keeps last frame's spot
            _jumpProbe = spot ?? _jumpProbe;
            // A creature under the mouse: the jump aims at the floor behind it, not at the body the ray meets
            if (hit.Count > 0 && hit["collider"].AsGodotObject() is CollisionObject3D hitBody && (hitBody.CollisionLayer & WorldLayer) == 0)
            {
                spot = hit["position"].AsVector3() - new Godot.Vector3(0, 1.3f, 0);
                var onFloor = Rig.GetWorld3D().DirectSpaceState.IntersectRay(
                    PhysicsRayQueryParameters3D.Create(origin, origin + normal * AimRayLength, WorldLayer, skip));
                // This second ray sees only the map, and falls back to the plane and then to the
                // last probe.
                _jumpProbe = onFloor.Count > 0 ? onFloor["position"].AsVector3() : floor.IntersectsRay(origin, normal) ?? _jumpProbe;
            }
            if (spot is { } aimSpot)
                _aim = new System.Numerics.Vector3(aimSpot.X, aimSpot.Y, aimSpot.Z);
        }

        System.Numerics.Vector3? jumpTarget = null;
        bool heldNow = Input.IsActionPressed("jump_aim");
        // True only on the frame the hold begins, so a hold carried over from a blocked time never
        // starts aiming.
        bool aimClick = heldNow && !_jumpHeld;
        _jumpHeld = heldNow;
        // A secondary click or cancel drops the jump aim
        bool cancel = secondary || Input.IsActionPressed("ui_cancel");

        // Cancel beats holding, even while jump_aim is still down.
        if (_aimingJump && cancel)
        {
            _aimingJump = false;
            _jumpTarget = null;
            _noSecondary = secondary;
            _jumpAim.Hide();
        }
        else if (heldNow && Hero() is Creature cr && (_aimingJump || aimClick))
        {
            _aimingJump = true;
            // The jump is planned from the hero's chest
            Godot.Vector3 chest = cr.Position - Godot.Vector3.Up * Defs.CentreHeight;
            var (check, target) = Controller.PlanJump(
                cr.GetWorld3D().DirectSpaceState, chest, cr.Def.JumpReach, _jumpProbe);
            // The target is kept only when the plan checks out and the hero can leap; otherwise
            // the release sends no jump.
            bool charged = check.Ok && cr.Controller.CanLeap(NextTick());
            _jumpAim.Draw(chest, target, charged, JumpRules.Launch(
                new(chest.X, chest.Y, chest.Z), new(target.X, target.Y, target.Z), Controller.Gravity, Controller.TickDelta));
            _jumpTarget = charged ? new System.Numerics.Vector3(target.X, target.Y, target.Z) : null;
        }
        else if (_aimingJump)
        {
            _aimingJump = false;
            _jumpAim.Hide();
            jumpTarget = _jumpTarget;
            _jumpTarget = null;
        }

        // The suppression lasts only until secondary is let go.
        if (!secondary)
            _noSecondary = false;
        Buttons buttons = default;
        if (primary) buttons |= Buttons.Primary;
        // Secondary is also withheld while aiming.
        if (secondary && !_noSecondary && !_aimingJump) buttons |= Buttons.Secondary;
        if (Input.IsActionPressed("quiet")) buttons |= Buttons.Quiet;
        // The torch press is sent once and then consumed.
        if (_torch)
        {
            buttons |= Buttons.Torch;
            _torch = false;
        }
        return new InputCommand(0, movement, _aim, buttons, jumpTarget, 0f);
    }
}
