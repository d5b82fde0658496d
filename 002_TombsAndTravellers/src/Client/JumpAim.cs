using Godot;
using TombsAndTravellers.Rules.Sim;
namespace TombsAndTravellers.Client;
/// <summary>A jump's arc and landing spot: a ring where a legal leap lands, a cross where it cannot.</summary>
public partial class JumpAim : Node3D {
	private const int ArcSegments = 16;
	private readonly ImmediateMesh _arc;
	private readonly StandardMaterial3D _material;
	private readonly MeshInstance3D _ring;
	private readonly Node3D _cross;
	public JumpAim() {
		_arc = new();
		_material = new() { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, NoDepthTest = true };
		_ring = new() { Mesh = new TorusMesh { InnerRadius = 0.35f, OuterRadius = 0.5f } };
		_cross = new();
		// The arc hangs in world space from the feet to the landing. TopLevel so a turn of the parent does not swing it round.
		AddChild(new MeshInstance3D { Mesh = _arc, MaterialOverride = _material, TopLevel = true });
		_ring.MaterialOverride = _material;
		AddChild(_ring);
		// Two crossed boxes mark a landing that is not allowed.
		foreach (float degrees in new float[] { 45, -45 }) {
			_cross.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(1.0f, 0.05f, 0.12f) }, MaterialOverride = _material, RotationDegrees = new Vector3(0, degrees, 0) });
		}
		AddChild(_cross);
		Hide();
	}
	public void Draw(Vector3 feet, Vector3 landing, bool ok, Leap leap) {
		Visible = true;
		// One material is shared by the arc, ring and cross, so this one assignment recolours all
		// three.
		_material.AlbedoColor = ok ? OkColor : NotOkColor;
		_ring.Visible = ok;
		_cross.Visible = !ok;
		_ring.GlobalPosition = _cross.GlobalPosition = landing + Vector3.Up * 0.05f;
		_arc.ClearSurfaces();
		// A refused jump shows only the cross, and no arc is drawn because the old one was cleared
		// above.
		if (!ok) return;
		_arc.SurfaceBegin(Mesh.PrimitiveType.LineStrip);
		for (int i = 0; i <= ArcSegments; i++) {
			// t runs from 0 to leap.Seconds over 17 points. Down is half of 9.8 times t squared,
			// so at t = 1 the drop is 4.9.
			float t = leap.Seconds * i / (float)ArcSegments, down = JumpRules.Gravity / 2 * t * t;
			// Horizontal is two-dimensional, and its Y goes to world Z.
			_arc.SurfaceAddVertex(feet + new Vector3(leap.Horizontal.X * t, leap.Up * t - down, leap.Horizontal.Y * t));
		}
		_arc.SurfaceEnd();
	}
	// Green for a legal jump, red for one that is not.
	private static readonly Color OkColor = new(0.3f, 0.9f, 0.4f, 1f), NotOkColor = new(0.95f, 0.3f, 0.25f, 1f);
}
