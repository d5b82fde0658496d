using System.Numerics;
using Godot;
using TombsAndTravellers.Rules;
using TombsAndTravellers.Rules.Net;
using TombsAndTravellers.Rules.Sim;
using TombsAndTravellers.World;

namespace TombsAndTravellers.Client;

/// <summary>The local combat feedback: damage numbers rising where a hit
/// lands, the hit flashes, the noise marker. Driven by the sim's events, so
/// it owns no client state.</summary>
public partial class Feedback : Node3D {
    /// Seconds a number floats up for.
    const float NumberSeconds = 1f;
    /// Seconds a hit flash shows for.
    const float FlashSeconds = 0.2f;
    /// How far a flash lifts off the ground (metres).
    const float FlashLift = 0.05f;

    /// What a sim event looks like, as Godot feedback: damage rises where it
    /// lands, a heal rises too, a noise event draws its marker. Local UI only
    /// — the authoritative sim never sees any of it.
    public void OnEvent(Event e, Node3D user) {
        // Arm order matters: an AbilityUsed with a null user skips the inner switch and falls to
        // the empty arm below. Neither switch has a catch-all arm.
        System.Action show = e switch {
            Damaged t => () => FloatNumber($"-{t.Amount}", ToGodot(t.At), new Color(1, 0.9f, 0.3f)),
            Healed h => () => FloatNumber($"+{h.Amount}", ToGodot(h.At), new Color(1, 1, 1)),
            AbilityUsed u when user != null => u.Ability switch {
                // the cast down at the feet.
                HolyBurst hb => () => Flash(new CylinderMesh { TopRadius = hb.Range, BottomRadius = hb.Range, Height = FlashLift }, user.GlobalPosition),
                // the player's cone along the swing.
                Blow b => () => Flash(Wedge(new Godot.Vector3(u.Aim.X - user.GlobalPosition.X, 0, u.Aim.Z - user.GlobalPosition.Z),
                    -user.GlobalBasis.Z, b.Range, b.ArcDeg), user.GlobalPosition),
                // the arrow shows itself in flight.
                Bow => () => { },
            },
            // the unit's arrival/departure shows it; an ability without a
            // user shows nothing.
            Spawned or Despawned or Died or AbilityUsed => () => { },
            // the sight reveal is visibility, so it lives
            // in the room's Reveal control.
            Reveal => () => { },
            NoiseMark n => () => ShowNoise(ToGodot(n.At)),
        };
        // Each arm yields its work as an action, so the arms with nothing to show just run an
        // empty one.
        show();
    }

    void ShowNoise(Godot.Vector3 at) {
        var marker = GD.Load<PackedScene>("res://Client/NoiseMark.tscn").Instantiate<Godot.Node3D>();
        marker.Position = at;
        AddChild(marker);
    }

    static Godot.Vector3 ToGodot(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);

    /// A number floating up and fading where a hit lands.
    void FloatNumber(string text, Godot.Vector3 at, Color colour) {
        var label = new Label3D {
            Text = text, Modulate = colour, Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            FontSize = 64, PixelSize = 0.006f, NoDepthTest = true, Position = at + Godot.Vector3.Up * 1.2f,
        };
        AddChild(label);
        // SetParallel makes the rise and the fade run together over NumberSeconds. Chain holds the
        // free until both finish.
        var tw = label.CreateTween().SetParallel();
        tw.TweenProperty(label, "position:y", label.Position.Y + 1.0f, NumberSeconds);
        tw.TweenProperty(label, "modulate:a", 0f, NumberSeconds);
        // Without Chain, the free would run in parallel with the fade and drop the label at once.
        tw.Chain().TweenCallback(Callable.From(label.QueueFree));
    }

    /// A daggerfall-style tag above a creature: the name and
    /// HP, with `?` while it searches blind.
    public static void Tag(Node3D creature, CreatureDef def, int hp, bool investigating = false, string? name = null) {
        // Reuses the existing "Tag" child, so calling this again updates one label rather than
        // stacking new ones.
        var tag = creature.GetNodeOrNull<Label3D>("Tag");
        if (tag == null) {
            tag = new Label3D {
                Name = "Tag", Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
                FontSize = 48, PixelSize = 0.005f, NoDepthTest = true, TopLevel = true,
            };
            creature.AddChild(tag);
        }
        tag.Text = TagText(def, hp, investigating, name);
        // Because the tag is top-level, it only follows the creature when this is called again.
        // The interpolated origin keeps it in step with the drawn creature.
        tag.GlobalPosition = creature.GetGlobalTransformInterpolated().Origin + Godot.Vector3.Up * 1.5f;
    }

    /// <summary>
    /// For example, investigating with no name, an Id of rat, hp 3 and def.Hp 5 gives "? rat 3/5".
    /// </summary>
    public static string TagText(CreatureDef def, int hp, bool investigating, string? name = null)
        => $"{(investigating ? "? " : "")}{name ?? def.Id} {hp}/{def.Hp}";

    /// The aim check's shape: a dumb white fan from the
    /// player toward the mouse aim point, a thin sheet on the floor. The arc
    /// and range are the ability's own, so what the player sees is the cut.
    internal static ArrayMesh Wedge(Godot.Vector3 toAim, Godot.Vector3 facing, float range, float arcDeg) {
        Godot.Vector3 forward;
        // An aim point at the player's own spot has no direction, so the wedge falls back to the
        // facing, flattened onto the floor.
        if (toAim.LengthSquared() > 1e-6f) {
            forward = toAim.Normalized();
        } else {
            var flat = facing;
            flat.Y = 0;
            forward = flat.Normalized();
        }

        // i from 0 to 8 sweeps from -arcDeg/2 to +arcDeg/2. With arcDeg 90, the edges run from
        // -45° to +45° in 11.25° steps.
        Godot.Vector3 Edge(int i) => forward.Rotated(Godot.Vector3.Up, Mathf.DegToRad(arcDeg * (i / 8f - 0.5f))) * range;

        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        // Eight triangles fan out from the origin, each sharing an edge with the next.
        for (var i = 0; i < 8; i++) {
            foreach (var v in new[] { Godot.Vector3.Zero, Edge(i), Edge(i + 1) }) {
                st.AddVertex(v);
            }
        }

        return st.Commit();
    }


    /// Lantern sconces on the map's walls: one torch for each index in
    /// `lit`, placed where its marker landed. A torch inside a reveal piece
    /// hangs under that piece's node, so it moves with it; otherwise it hangs
    /// under its marker.
    public static void LightMapTorches(Node slice, int[] lit) {
        var markers = MapInfo.TorchMarkers(slice);            // where each walk landed
        var map = MapInfo.Read(slice);                        // each torch's position in the map
        var reveals = MapInfo.RevealNodes(slice);
        foreach (var i in lit) {
            // The uint cast rejects negative indexes and those past the end in one test.
            if ((uint)i >= markers.Length) continue;
            // The first reveal box holding the torch wins, and -1 means none holds it.
            var piece = System.Array.FindIndex(map.RevealPieces,
                box => box.Contains(map.Torches[i].Position));
            var torch = new Godot.Node3D { Name = $"Torch{i}" };
            (piece >= 0 ? reveals[piece] : markers[i]).AddChild(torch);
            // This is set after parenting, so the torch sits on its marker whatever node it hangs
            // under.
            torch.GlobalPosition = markers[i].GlobalPosition;
            // A height of 0 puts the light at the torch itself.
            ShowTorch(torch, true, 0f);
            torch.AddChild(new MeshInstance3D {
                Name = "Flame",
                Mesh = new SphereMesh { Radius = 0.08f, Height = 0.16f },
                MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(1.0f, 0.7f, 0.3f), ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded },
            });
        }
    }

    /// A lantern: the carried/placed light, a warm local light on the
    /// carrier. One light per carrier: turning off hides it, turning on
    /// shows it.
    public static void ShowTorch(Godot.Node3D carrier, bool on, float height = 1f) {
        var light = carrier.GetNodeOrNull<OmniLight3D>("TorchLight");
        if (light == null) {
            // Turning off a carrier that has no light creates nothing.
            if (!on) return;
            light = new OmniLight3D { Name = "TorchLight", OmniRange = Rules.Senses.Light.TorchReach, LightColor = new Color(1f, 0.8f, 0.5f), Position = Godot.Vector3.Up * height };
            carrier.AddChild(light);
        }
        light.Visible = on;
    }

    /// A short flash at the player.
    void Flash(Mesh mesh, Godot.Vector3 at) {
        var flash = new MeshInstance3D {
            Mesh = mesh,
            MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(1f, 1f, 0.8f, 0.35f), Transparency = BaseMaterial3D.TransparencyEnum.Alpha, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, CullMode = BaseMaterial3D.CullModeEnum.Disabled },
            Position = at + Godot.Vector3.Down * 0.9f,
        };
        AddChild(flash);
        // The flash stays at full strength, then is freed after FlashSeconds. Nothing fades it.
        flash.CreateTween().TweenCallback(Callable.From(flash.QueueFree)).SetDelay(FlashSeconds);
    }
}
