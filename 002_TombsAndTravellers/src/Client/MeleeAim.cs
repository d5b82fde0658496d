using System.Collections.Generic;
using System.Linq;
using Godot;
using TombsAndTravellers.Creatures;
using TombsAndTravellers.Net;
using TombsAndTravellers.Rules.Sim;

namespace TombsAndTravellers.Client;

/// <summary>
/// Shows the shape of the blow the hero's primary would throw right now.
///
/// While the hero can act, a wedge is drawn at the hero's feet: the cone <c>Blow.Hits</c> reaches,
/// swept over the blow's <c>ArcDeg</c> out to its <c>Range</c> and turned toward the aim. The fill
/// shows only when the blow is ready; the rim stays, brighter when ready and dim while the blow is
/// still on cooldown. Readiness is read the same way the engine reads it:
/// <c>Abilities.Primary(hero.Def, near, hero.Controller.TorchLit)</c> for the blow and
/// <c>Cooldowns.IsReady(blow, tick)</c> for the timing.
///
/// One <c>TorusMesh</c> ring marks every enemy from <c>RunClient.DrawnEnemies</c> that the swing
/// would catch, so the picture matches the rule rather than only the enemy under the cursor.
///
/// Nothing is drawn while the hero is missing, dead or fallen, while blocking, or while aiming a
/// jump. Pure line and triangle meshes - no particles, no textures.
/// </summary>
public partial class MeleeAim : Node3D
{
    /// <summary>Height of the overlay above the floor.</summary>
    private const float Lift = 0.09f;
    /// <summary>
    /// The rim strip has ArcSegments + 3 vertices: the vertex, the arc points, then the vertex
    /// again.
    /// </summary>
    private const int ArcSegments = 8;
    private readonly Node3D _wedge;
    private readonly MeshInstance3D _fill;
    private readonly MeshInstance3D _rim;
    private readonly StandardMaterial3D _rimMaterial;
    private readonly List<MeshInstance3D> _rings = new();
    private readonly TorusMesh _ringMesh;
    private Blow _shapeOf;

    public RunClient Client { get; set; }
    public PlayerInput Input { get; set; }
    public Hud Hud { get; set; }

    // The overlay's colour: a pale, slightly warm white.
    private static readonly Color Pale = new(1f, 1f, 0.8f, 1f);

    public MeleeAim()
    {
        _wedge = new Node3D();
        _fill = new MeshInstance3D { MaterialOverride = Material(0.12f) };
        _rim = new MeshInstance3D();
        _rimMaterial = Material(0.5f);
        _ringMesh = new TorusMesh { InnerRadius = 0.40f, OuterRadius = 0.48f };
        _rim.MaterialOverride = _rimMaterial;
        _wedge.AddChild(_fill);
        _wedge.AddChild(_rim);
        AddChild(_wedge);
    }

    /// <summary>The blow the hero would throw and whether it is off cooldown; <c>null</c> when there's
    /// nothing to throw. The blow is the hero's primary (<c>Abilities.Primary</c>); an empty primary,
    /// or one that is not a <c>Blow</c>, has nothing to show. <c>enemyNear</c> is the reach read
    /// <c>Abilities.Primary</c> takes. The off-cooldown read is the engine's.</summary>
    public static (Blow Blow, bool Ready)? Decide(CreatureDef def, bool enemyNear,
        bool torchLit, Cooldowns cooldowns, uint tick)
    {
        string stroke = Abilities.Primary(def, enemyNear, torchLit);
        // An empty primary returns null without calling Abilities.Get.
        if (stroke == "" || Abilities.Get(stroke) is not Blow blow) return null;
        return (blow, cooldowns.IsReady(blow, tick));
    }

    /// <summary>Every enemy the swing would catch - the ids of <paramref name="enemies"/> whose
    /// centre, taken relative to <paramref name="heroCentre"/>, <c>Blow.Hits</c> accepts for the
    /// given <paramref name="facing"/>, in the order they were given.</summary>
    public static List<int> HitIds(Blow blow, System.Numerics.Vector3 heroCentre, System.Numerics.Vector2 facing,
        IEnumerable<(int Id, System.Numerics.Vector3 Centre)> enemies) =>
        enemies.Where(e => blow.Hits(e.Centre - heroCentre, facing))
               .Select(e => e.Id)
               .ToList();

    /// <summary>The facing the swing points, shared by the wedge and the rings: the flat direction
    /// from the hero to the aim point; when that is degenerate, the way the hero's body faces,
    /// flattened onto the ground plane.</summary>
    public static Vector3 Facing(Creature hero, System.Numerics.Vector3 aim)
    {
        Vector3 toAim = new(aim.X - hero.Position.X, 0, aim.Z - hero.Position.Z);
        // Rejects NaN or infinite aims and any flat distance under 0.001, where the direction
        // would be meaningless.
        if (toAim.IsFinite() && toAim.LengthSquared() > 1e-6f) return toAim.Normalized();

        // In Godot, -Z of the basis is the node's forward direction. Y is zeroed so a tilted body
        // still gives a ground-plane facing.
        Vector3 hips = -hero.GlobalBasis.Z;
        hips.Y = 0;
        return hips.Normalized();
    }

    public override void _Process(double delta)
    {
        Creature hero = Client.Hero;
        (Blow Blow, bool Ready)? reads = hero is not null && !hero.Dead && !Client.Fallen
            && !Hud.Blocking && !Input.AimingJump
            ? Decide(hero.Def, Client.EnemyNearHero(hero), hero.Controller.TorchLit,
                Client.Cooldowns, Client.NextTick)
            : null;
        // The rings are children of this node, so hiding it also hides any rings still marked
        // visible from an earlier frame.
        Visible = reads is not null;
        if (reads is not (Blow blow, bool ready) || hero is null) return;

        Vector3 feet = hero.GlobalPosition + Vector3.Down * 0.86f;
        Vector3 forward = Facing(hero, new System.Numerics.Vector3(Input.Aim.X, Input.Aim.Y, Input.Aim.Z));
        ShowWedge(blow, ready, feet, forward);
        ShowRings(blow, hero, ready, forward);
    }

    private void ShowWedge(Blow blow, bool ready, Vector3 feet, Vector3 forward)
    {
        // _shapeOf starts as null, so the first drawn blow always builds the meshes.
        if (_shapeOf != blow)
        {
            // The wedge pivots about its vertex and sweeps the blow's arc out to its range; the
            // meshes are rebuilt only when the blow changes.
            _shapeOf = blow;
            // The wedge is built pointing along Vector3.Forward, and the Y rotation set each frame
            // turns it toward the facing.
            _fill.Mesh = Feedback.Wedge(Vector3.Forward, Vector3.Forward,
                blow.Range, blow.ArcDeg);
            _rim.Mesh = Outline(blow);
        }

        // The fill shows only when ready; the rim dims while the blow is on cooldown.
        _fill.Visible = ready;
        _rimMaterial.AlbedoColor = new Color(Pale.R, Pale.G, Pale.B, ready ? 0.5f : 0.20f);
        _wedge.GlobalPosition = feet;
        // The turn is about Y, toward the facing.
        _wedge.Rotation = new Vector3(0, Mathf.Atan2(-forward.X, -forward.Z), 0);
    }

    private void ShowRings(Blow blow, Creature hero, bool ready, Vector3 forward)
    {
        var heroCentre = hero.GlobalPosition;
        var enemies = Client.DrawnEnemies(hero.Def.Team);
        List<int> hit = HitIds(blow,
            new System.Numerics.Vector3(heroCentre.X, heroCentre.Y, heroCentre.Z),
            new System.Numerics.Vector2(forward.X, forward.Z), enemies);

        for (int i = 0; i < hit.Count; i++)
        {
            if (i == _rings.Count)
            {
                // Rings are pooled and are never freed. They share _ringMesh and _rimMaterial, so
                // each ring dims along with the rim while the blow is on cooldown.
                _rings.Add(new MeshInstance3D { Mesh = _ringMesh, MaterialOverride = _rimMaterial });
                AddChild(_rings[i]);
            }

            _rings[i].Visible = true;
            // Each hit id is looked up again in the same enemies sequence. If ids repeat, the
            // centre of the first match is used.
            System.Numerics.Vector3 inReach = enemies.First(e => e.Id == hit[i]).Position;
            // Uses the same downward offset as the hero's feet, so the rings sit at the wedge's
            // height relative to each centre.
            _rings[i].GlobalPosition = new Vector3(inReach.X, inReach.Y - 0.86f, inReach.Z);
        }

        // Rings left over from a frame with more hits are hidden, not removed, and can be reused
        // later.
        for (int i = hit.Count; i < _rings.Count; i++) _rings[i].Visible = false;
    }

    // The wedge's rim: from the vertex out along one edge, around the arc, and back to the vertex.
    private static ImmediateMesh Outline(Blow blow)
    {
        ImmediateMesh mesh = new();
        mesh.SurfaceBegin(Mesh.PrimitiveType.LineStrip);
        mesh.SurfaceAddVertex(Vector3.Zero);
        for (int i = 0; i <= ArcSegments; i++)
        {
            // Sweeps from +ArcDeg/2 down to -ArcDeg/2 in ArcSegments equal steps. For example,
            // ArcDeg 90 with 8 segments gives 45, 33.75, … -45 degrees, which is 9 points because
            // the loop runs to i == ArcSegments.
            float deg = blow.ArcDeg * (0.5f - i / (float)ArcSegments);
            mesh.SurfaceAddVertex(Vector3.Forward.Rotated(Vector3.Up, Mathf.DegToRad(deg)) * blow.Range);
        }
        // The vertex again - closes the shape.
        mesh.SurfaceAddVertex(Vector3.Zero);
        mesh.SurfaceEnd();
        return mesh;
    }

    // Translucent, unshaded, double-sided.
    private static StandardMaterial3D Material(float alpha) => new()
    {
        AlbedoColor = new Color(Pale.R, Pale.G, Pale.B, alpha),
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        CullMode = BaseMaterial3D.CullModeEnum.Disabled,
    };
}
