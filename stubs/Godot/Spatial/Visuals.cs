// Stand-in for GodotSharp's 3D visuals (meshes, materials, lights, labels, camera, CSG): plain data, nothing is drawn.
namespace Godot;

public class VisualInstance3D : Node3D
{
    public uint Layers { get; set; } = 1;
    public virtual Aabb GetAabb() => default;
}

public class GeometryInstance3D : VisualInstance3D
{
    public Material MaterialOverride { get; set; }
    public float Transparency { get; set; }
}

public class MeshInstance3D : GeometryInstance3D
{
    public Mesh Mesh { get; set; }
    public override Aabb GetAabb() => Mesh?.GetAabb() ?? default;
}

public class Label3D : GeometryInstance3D
{
    public string Text { get; set; } = "";
    public int FontSize { get; set; } = 32;
    public float PixelSize { get; set; } = 0.005f;
    public Color Modulate { get; set; } = Colors.White;
    public int OutlineSize { get; set; } = 12;
    public Color OutlineModulate { get; set; } = Colors.Black;
    public bool NoDepthTest { get; set; }
    public BaseMaterial3D.BillboardModeEnum Billboard { get; set; }
}

public class Light3D : VisualInstance3D
{
    public Color LightColor { get; set; } = Colors.White;
    public float LightEnergy { get; set; } = 1f;
    public bool ShadowEnabled { get; set; }
}

public class OmniLight3D : Light3D
{
    public float OmniRange { get; set; } = 5f;
    public float OmniAttenuation { get; set; } = 1f;
}

public class DirectionalLight3D : Light3D { }

public class CameraAttributes : Resource { }

public class CameraAttributesPractical : CameraAttributes
{
    public bool DofBlurFarEnabled { get; set; }
    public float DofBlurFarDistance { get; set; } = 10f;
    public float DofBlurFarTransition { get; set; } = 5f;
    public bool DofBlurNearEnabled { get; set; }
    public float DofBlurNearDistance { get; set; } = 2f;
    public float DofBlurNearTransition { get; set; } = 1f;
    public float DofBlurAmount { get; set; } = 0.1f;
}

/// A perspective camera over a window of Godot's default size (1152 x 648), keeping the height's field of view.
public class Camera3D : Node3D
{
    /// <summary>
    /// Fixed in this stub, while Godot takes the size from the camera's viewport, so rays here
    /// follow 1152 x 648 whatever the window is.
    /// </summary>
    static readonly Vector2 Screen = new(1152f, 648f);

    public bool Current { get; set; }
    public CameraAttributes Attributes { get; set; }
    public float Fov { get; set; } = 75f;
    public float Near { get; set; } = 0.05f;
    public float Far { get; set; } = 4000f;

    /// <summary>
    /// This stub only sets the flag, unlike Godot, which also makes this the viewport's active
    /// camera in place of any other.
    /// </summary>
    public void MakeCurrent() => Current = true;
    public Vector3 ProjectRayOrigin(Vector2 screenPoint) => GlobalPosition;

    public Vector3 ProjectRayNormal(Vector2 screenPoint)
    {
        var tan = MathF.Tan(Mathf.DegToRad(Fov) * 0.5f);
        var half = Screen * 0.5f;
        var local = new Vector3((screenPoint.X - half.X) / half.Y * tan, -(screenPoint.Y - half.Y) / half.Y * tan, -1f);
        return (GlobalBasis.Orthonormalized() * local).Normalized();
    }
}

public class Material : Resource { }

public class BaseMaterial3D : Material
{
    public enum TransparencyEnum : long { Disabled = 0, Alpha = 1, AlphaScissor = 2, AlphaHash = 3, AlphaDepthPrePass = 4, Max = 5 }
    public enum ShadingModeEnum : long { Unshaded = 0, PerPixel = 1, PerVertex = 2, Max = 3 }
    public enum CullModeEnum : long { Back = 0, Front = 1, Disabled = 2 }
    public enum BillboardModeEnum : long { Disabled = 0, Enabled = 1, FixedY = 2, Particles = 3 }

    public Color AlbedoColor { get; set; } = Colors.White;
    public TransparencyEnum Transparency { get; set; }
    public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
    public CullModeEnum CullMode { get; set; }
    public BillboardModeEnum BillboardMode { get; set; }
    public bool NoDepthTest { get; set; }
    public bool VertexColorUseAsAlbedo { get; set; }
    public bool EmissionEnabled { get; set; }
    public Color Emission { get; set; } = Colors.Black;
}

public class StandardMaterial3D : BaseMaterial3D { }

public class Mesh : Resource
{
    public enum PrimitiveType : long { Points = 0, Lines = 1, LineStrip = 2, Triangles = 3, TriangleStrip = 4 }

    internal readonly List<Vector3> Vertices = new();

    public virtual Aabb GetAabb()
    {
        if (Vertices.Count == 0) return default;
        var box = new Aabb(Vertices[0], Vector3.Zero);
        foreach (var v in Vertices) box = box.Expand(v);
        return box;
    }
}

public class ArrayMesh : Mesh { }

public class PrimitiveMesh : Mesh
{
    public Material Material { get; set; }
}

public class BoxMesh : PrimitiveMesh
{
    public Vector3 Size { get; set; } = new(1f, 1f, 1f);
    public override Aabb GetAabb() => new(Size * -0.5f, Size);
}

public class CylinderMesh : PrimitiveMesh
{
    public float TopRadius { get; set; } = 0.5f;
    public float BottomRadius { get; set; } = 0.5f;
    public float Height { get; set; } = 2f;
    public override Aabb GetAabb() { var r = MathF.Max(TopRadius, BottomRadius); return new(new Vector3(-r, -Height / 2f, -r), new Vector3(2f * r, Height, 2f * r)); }
}

public class SphereMesh : PrimitiveMesh
{
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 1f;
    public override Aabb GetAabb() => new(new Vector3(-Radius, -Height / 2f, -Radius), new Vector3(2f * Radius, Height, 2f * Radius));
}

/// <summary>
/// No override here, so GetAabb falls back to the empty vertex list and gives a zero box, unlike
/// Godot, where a torus has real bounds.
/// </summary>
public class TorusMesh : PrimitiveMesh
{
    public float InnerRadius { get; set; } = 0.5f;
    public float OuterRadius { get; set; } = 1f;
}

public class ImmediateMesh : Mesh
{
    public void ClearSurfaces() => Vertices.Clear();
    /// <summary>
    /// Primitive and material are ignored in this stub; the vertices only feed GetAabb, whereas
    /// Godot builds a drawable surface from them.
    /// </summary>
    public void SurfaceBegin(PrimitiveType primitive, Material material = null) { }
    public void SurfaceAddVertex(Vector3 vertex) => Vertices.Add(vertex);
    public void SurfaceEnd() { }
}

public class SurfaceTool : RefCounted
{
    readonly List<Vector3> _vertices = new();

    public void Begin(Mesh.PrimitiveType primitive) => _vertices.Clear();
    public void AddVertex(Vector3 vertex) => _vertices.Add(vertex);

    /// <summary>
    /// Flags are ignored, and vertices are appended to any mesh passed in; Godot would add a new
    /// surface to it instead.
    /// </summary>
    public ArrayMesh Commit(ArrayMesh existing = null, ulong flags = 0)
    {
        var mesh = existing ?? new ArrayMesh();
        mesh.Vertices.AddRange(_vertices);
        return mesh;
    }
}

/// CSG shapes with use_collision set collide as static bodies; CsgBox3D is the one shape the stand-in builds.
public class CsgShape3D : GeometryInstance3D
{
    public enum OperationEnum : long { Union = 0, Intersection = 1, Subtraction = 2 }

    public OperationEnum Operation { get; set; }
    public bool UseCollision { get; set; }
    public uint CollisionLayer { get; set; } = 1;
    public uint CollisionMask { get; set; } = 1;

    public override void _Notification(int what) { base._Notification(what); if (what == NotificationEnterTree) World3D.Changed(); }
}

public class CsgPrimitive3D : CsgShape3D { }

public class CsgBox3D : CsgPrimitive3D
{
    public Vector3 Size { get; set; } = new(1f, 1f, 1f);
    public Material Material { get; set; }
    public override Aabb GetAabb() => new(Size * -0.5f, Size);
}
