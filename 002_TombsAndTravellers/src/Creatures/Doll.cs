using Godot;
using System.Collections.Generic;
using TombsAndTravellers.Rules.Sim;

namespace TombsAndTravellers.Creatures;

// The animated body at the centre of a creature node. Everything here is
// reached through paths that name the scene's tree exactly, so such
// paths live in one place, here.
public partial class Doll : Node3D
{
    // The clips a creature plays, by their names in the model.
    public const string Idle = "Idle";
    public const string Walk = "Walk";
    public const string Jog = "Jog_Fwd";
    public const string Jump = "Jump";
    public const string JumpStart = "Jump_Start";
    public const string JumpLand = "Jump_Land";
    public const string Kneel = "Fixing_Kneeling";
    public const string Sword = "Sword_Regular_A";
    public const string Rapier = "Sword_Regular_B";
    public const string Pistol = "Pistol_Shoot";
    public const string Spell = "Spell_Simple_Shoot";

    // Clips started by Animate and Act blend over this many seconds.
    private const float Blend = 0.15f;

    // Below this flat speed the body counts as standing; above it, moving.
    private const float StandingSpeed = 0.3f;
    // Up to this multiple of the quiet speed the creature walks; above it,
    // it jogs.
    private const float WalkUpTo = 1.2f;
    // Moving more than about 110° away from where the body faces plays the
    // clip backwards.
    private const float BackwardsCos = -0.342f;
    // What one repetition of each clip covers.
    private const float WalkStride = 1f;
    private const float JogStride = 4f;
    // The range a clip's playing speed is held to.
    private const float MinClipSpeed = 0.5f;
    private const float MaxClipSpeed = 2f;

    // Where Jump_Start is entered from.
    public const float TakeOff = 0.3f;
    // Where the kneeling clip is held.
    private const float KneelHold = 1.3f;

    [Export] public float LegScale { get; set; } = 1f;

    private AnimationPlayer _player;
    private MeshInstance3D _mesh;
    // Whether the last Animate was leaping.
    private bool _wasLeaping;
    // What Animate last set and has not been superseded by Act since.
    private string _shown = "";

    /// <summary>
    /// The node is looked up on first use and then cached.
    /// </summary>
    private AnimationPlayer Player =>
        _player ??= GetNode<AnimationPlayer>("Body/AnimationPlayer");

    // The skinned mesh node the clips drive.
    private MeshInstance3D Mesh =>
        _mesh ??= GetNode<MeshInstance3D>(new NodePath("Body/Armature/Skeleton3D/Mannequin"));

    // A playing animation's name, or "" off.
    private string Playing => Player.IsPlaying() ? (string)Player.CurrentAnimation : "";

    // Set on the mesh alone, not on the whole body.
    public float Transparency
    {
        get { return Mesh.Transparency; }
        set { Mesh.Transparency = value; }
    }

    public Material MaterialOverride
    {
        get { return Mesh.MaterialOverride; }
        set { Mesh.MaterialOverride = value; }
    }

    // {Clip} is what the model plays and {Speed} how fast.
    public readonly record struct Choice(string Clip, float Speed);

    // The clip for a body's state and how fast it plays; a negative speed
    // plays it backwards.
    public static Choice Pick(Vector3 velocity, float yaw, bool airborne, bool leaping, bool kneeling,
        float quietSpeed, string playing, bool wasLeaping, float legScale = 1f)
    {
        if (kneeling)
            return new Choice(Kneel, 1f);
        if (airborne)
            return new Choice(leaping && (playing == JumpStart || !wasLeaping) ? JumpStart : Jump, 1f);

        var flat = new Vector3(velocity.X, 0f, velocity.Z);
        float speed = flat.Length();
        bool moving = speed > StandingSpeed;
        // Coming down from a jump while standing plays the landing. Moving straight out of a jump
        // goes on to walk or jog.
        if (playing == Jump || playing == JumpStart || playing == JumpLand)
        {
            if (!moving)
                return new Choice(JumpLand, 1f);
        }
        if (!moving)
            return new Choice(Idle, 1f);

        // For example, speed 3 with quiet speed 2 is above 2.4, so the creature jogs at 3 / 4 =
        // 0.75, which is inside 0.5 to 2.
        bool walking = speed <= quietSpeed * WalkUpTo;
        float rate = Mathf.Clamp(speed / (walking ? WalkStride : JogStride),
            MinClipSpeed / legScale, MaxClipSpeed / legScale);
        var direction = new Vector3(-Mathf.Sin(yaw), 0f, -Mathf.Cos(yaw));
        // The dot product is speed times the cosine of the angle to facing, so comparing it with
        // BackwardsCos times speed needs no normalising.
        return new Choice(walking ? Walk : Jog, flat.Dot(direction) < BackwardsCos * speed ? -rate : rate);
    }

    // Called every tick with the body's velocity and state.
    public void Animate(Vector3 velocity, float yaw, bool airborne, bool leaping, bool kneeling, float quietSpeed)
    {
        var was = _wasLeaping;
        // This is kept current even while an ability plays, so the next Pick sees the previous
        // tick's state.
        _wasLeaping = leaping;

        // An ability's clip plays out before movement takes over again.
        if (_acting)
        {
            if (Player.IsPlaying())
                return;
            _acting = false;
        }

        // Dividing velocity and quiet speed by LegScale makes longer legs play clips slower for
        // the same ground speed.
        var (clip, speed) = Pick(velocity / LegScale, yaw, airborne, leaping, kneeling,
                quietSpeed / LegScale, Playing, was, LegScale);
        // This is set before the early-out, so a clip that is already playing still follows the
        // current speed.
        Player.SpeedScale = speed;

        // An unchanged clip is not played again. It only gets the kneel hold check.
        if (clip == _shown || clip == Playing) { HoldKneel(); return; }
        _shown = clip;
        Player.Play(clip, Blend);
        if (clip != JumpStart)
            return;
        // This skips the opening of Jump_Start, and Jump follows once it ends.
        Player.Seek(TakeOff, true);
        Player.Queue(Jump);
    }

    // Hold the kneeling pose at its frame instead of looping Fixing_Kneeling.
    private void HoldKneel()
    {
        if (_shown == Kneel && Player.IsPlaying()
            && Player.CurrentAnimationPosition >= KneelHold)
            Player.Pause();
    }

    // A cast, a blow, firing.
    public void Act(AbilityDef ability)
    {
        // Animate may have left a negative or clamped scale, so an ability clip is reset to normal
        // speed.
        Player.SpeedScale = 1.0f;
        var clip = ClipFor(ability);
        Player.Play(clip, Blend);
        _acting = true;
        _shown = ""; //The next Animate re-decides instead of early-outing
    }

    // True while an ability's clip plays; Animate waits until it ends.
    private bool _acting;

    // The clip an ability plays.
    public static string ClipFor(AbilityDef ability) => ability switch
    {
        Blow blow => blow == Abilities.Rapier ? Rapier : Sword,
        Bow => Pistol,
        HolyBurst => Spell,
    };

    public void Resume() => Player.Play();

    public void Freeze()
    {
        // When no clip has been shown yet, the body is posed on Idle's first frame before pausing.
        if (_shown == "" && !_acting)
        {
            Player.Play(Idle);
            Player.Seek(0, true);
        }
        Player.Pause();
    }
}
