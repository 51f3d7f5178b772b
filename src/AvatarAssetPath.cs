namespace Calbemex;

/// <summary>
/// Maps (gender, face slug, cloth slug, size) tuples → pre-composited PNG resource path.
/// Matches the asset-side composition policy: clothes fully cover the head.
/// </summary>
public static class AvatarAssetPath
{
    private const string CompositeRoot = "res://assets/ui/avatar/composites/";

    public static string FullBody(AvatarConfiguration config, int size)
    {
        return $"{CompositeRoot}full--{config.Gender}--{config.FaceSlug}--{config.ClothSlug}@{size}.png";
    }

    /// <summary>
    /// Returns the smallest catalog size that is at least the display edge, or the largest size
    /// when none is big enough. Requires at least one size.
    /// </summary>
    public static int PickSize(int displayLongestEdge)
    {
        var sizes = AvatarCatalog.Sizes;
        int maxSize = sizes[0];
        int? smallestAbove = null;
        for (int i = 0; i < sizes.Count; i++)
        {
            if (sizes[i] > maxSize) maxSize = sizes[i];
            if (sizes[i] >= displayLongestEdge && (smallestAbove == null || sizes[i] < smallestAbove))
                smallestAbove = sizes[i];
        }
        return smallestAbove ?? maxSize;
    }
}
