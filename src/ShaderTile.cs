/*
 * Loads the shader at ShaderPath when the node is ready, puts it in a new material on the
 * CanvasItem at VariantPath, and lets callers set its uniforms later.
 */
using Godot;

namespace Calbemex;

public partial class ShaderTile : PanelContainer
{
    /// <summary>
    /// Stays null when _Ready stops early, so SetUniform then does nothing.
    /// </summary>
    private ShaderMaterial _material;

    [Export] public string ShaderPath = "";
    [Export] public NodePath VariantPath = new();
    [Export] public string Title = "";
    
    public override void _Ready()
    {
        if (string.IsNullOrEmpty(ShaderPath) || VariantPath.IsEmpty)
        {
            GD.PushWarning($"ShaderTile '{Name}' missing ShaderPath or VariantPath");
            return;
        }

        var shader = GD.Load<Shader>(ShaderPath);
        if (shader == null)
        {
            GD.PushError($"ShaderTile '{Name}' failed to load shader at '{ShaderPath}'");
            return;
        }

        var target = GetNodeOrNull<CanvasItem>(VariantPath);
        if (target == null)
        {
            GD.PushError($"ShaderTile '{Name}' could not resolve VariantPath '{VariantPath}'");
            return;
        }

        // Each tile gets its own material, so uniforms set here don't reach other tiles using the
        // same shader.
        _material = new ShaderMaterial { Shader = shader };
        target.Material = _material;
    }

    public void SetUniform(string uniformName, Variant value)
    {
        // Calls made before _Ready has run are silently dropped.
        _material?.SetShaderParameter(uniformName, value);
    }
}
