// Stand-in for Godot's 3D nodes and resources (Node3D, camera, lights, meshes, materials, environment):
// they keep their values and render nothing.
using System;

namespace Godot;

public class Node3D : Node
{
    // Rotation and scale are kept as set; the transform's basis is kept as given (no decomposition).
    public Transform3D Transform { get; set; } = new(new Basis(Vector3.Right, Vector3.Up, Vector3.Back), Vector3.Zero);
    public Vector3 RotationDegrees { get; set; }
    public Vector3 Rotation { get => RotationDegrees * (Mathf.Pi / 180f); set => RotationDegrees = value * (180f / Mathf.Pi); }
    public Vector3 Scale { get; set; } = Vector3.One;
    public bool Visible { get; set; } = true;

    public Vector3 Position
    {
        get => Transform.Origin;
        set => Transform = new Transform3D(Transform.Basis, value);
    }

    public void RotateY(float angle)
    {
        var r = RotationDegrees;
        RotationDegrees = new Vector3(r.X, r.Y + angle * (180f / Mathf.Pi), r.Z);
    }

    // Moves to position and turns so that -Z faces target (yaw about Y, then pitch), with no roll.
    public void LookAtFromPosition(Vector3 position, Vector3 target, Vector3? up = null)
    {
        // The up argument is ignored, and only RotationDegrees changes, so Transform's basis is
        // left as it was. Godot builds the basis from up and reports an error when position and
        // target coincide; here no such check is made.
        Position = position;
        float dx = target.X - position.X, dy = target.Y - position.Y, dz = target.Z - position.Z;
        float yaw = MathF.Atan2(-dx, -dz);
        float pitch = MathF.Atan2(dy, MathF.Sqrt(dx * dx + dz * dz));
        RotationDegrees = new Vector3(pitch * (180f / Mathf.Pi), yaw * (180f / Mathf.Pi), 0f);
    }
}

public class VisualInstance3D : Node3D { }

public class GeometryInstance3D : VisualInstance3D
{
    public Material? MaterialOverride { get; set; }
}

public class MeshInstance3D : GeometryInstance3D
{
    public Mesh? Mesh { get; set; }
}

public class Light3D : VisualInstance3D
{
    public Color LightColor { get; set; } = new(1f, 1f, 1f);
    public float LightEnergy { get; set; } = 1f;
    public bool ShadowEnabled { get; set; }
}

public class DirectionalLight3D : Light3D { }

public class OmniLight3D : Light3D
{
    public float OmniRange { get; set; } = 5f;
}

public class Camera3D : Node3D
{
    public float Fov { get; set; } = 75f;
    public bool Current { get; private set; }
    /// <summary>
    /// Cameras know nothing of each other here, so making one current leaves any other still marked
    /// Current, whereas in Godot a viewport has only one current camera.
    /// </summary>
    public void MakeCurrent() => Current = true;
}

public class WorldEnvironment : Node
{
    public Environment? Environment { get; set; }
}

public class Environment : Resource
{
    public enum BGMode { ClearColor, Color, Sky, Canvas, Keep, CameraFeed }
    public enum AmbientSource { Bg, Disabled, Color, Sky }

    public BGMode BackgroundMode { get; set; }
    public Color BackgroundColor { get; set; } = new(0f, 0f, 0f);
    public AmbientSource AmbientLightSource { get; set; }
    public Color AmbientLightColor { get; set; } = new(0f, 0f, 0f);
    public float AmbientLightEnergy { get; set; } = 1f;
}

public class Mesh : Resource { }
public class PrimitiveMesh : Mesh { }

public class BoxMesh : PrimitiveMesh
{
    public Vector3 Size { get; set; } = Vector3.One;
}

public class PlaneMesh : PrimitiveMesh
{
    public Vector2 Size { get; set; } = new(2f, 2f);
}

public class QuadMesh : PlaneMesh
{
    public QuadMesh() => Size = Vector2.One;
}

public class SphereMesh : PrimitiveMesh
{
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 1f;
    public int RadialSegments { get; set; } = 64;
    public int Rings { get; set; } = 32;
}

public class CylinderMesh : PrimitiveMesh
{
    public float TopRadius { get; set; } = 0.5f;
    public float BottomRadius { get; set; } = 0.5f;
    public float Height { get; set; } = 2f;
    public int RadialSegments { get; set; } = 64;
}

public class BaseMaterial3D : Material
{
    public enum TransparencyEnum { Disabled, Alpha, AlphaScissor, AlphaHash, AlphaDepthPrePass }
    public enum CullModeEnum { Back, Front, Disabled }

    public Color AlbedoColor { get; set; } = new(1f, 1f, 1f);
    public Texture2D? AlbedoTexture { get; set; }
    public TransparencyEnum Transparency { get; set; }
    public CullModeEnum CullMode { get; set; }
    public float Metallic { get; set; }
    public float Roughness { get; set; } = 1f;
    public bool RimEnabled { get; set; }
    public float Rim { get; set; } = 1f;
    public float RimTint { get; set; } = 0.5f;
}

public class StandardMaterial3D : BaseMaterial3D { }
