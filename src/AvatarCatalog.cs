/*
 * Loads the avatar manifest lazily, the first time any public property is read, and caches its
 * results in static fields: the gender, face and cloth lists, the output sizes, the canvas size
 * and three layout rectangles. Each getter calls EnsureLoaded. EnsureLoaded reads the JSON through
 * Godot's FileAccess, deserialises it into ManifestDto and LayoutDto, and accepts it only when all
 * three slug lists are non-empty. Optional values fall back to the Default* values one field at a
 * time. A rejected manifest, a missing file or an exception replaces everything with a fallback
 * set built from AvatarConfiguration's legacy orders.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Godot;

namespace Calbemex
{
    /// <summary>
    /// Runtime view of the avatar compositor's manifest. Replaces the
    /// hardcoded LegacyFaceOrder / LegacyClothOrder arrays for new
    /// configurations.
    ///
    /// On first access this class synchronously loads
    /// res://assets/ui/avatar/composites/avatar-manifest.json (the file the
    /// compositor writes alongside the PNGs). If the manifest is missing
    /// or malformed it falls back to the legacy hard-coded catalog so
    /// existing installs keep working.
    /// </summary>
    public static class AvatarCatalog
    {
        private const string ManifestPath = "res://assets/ui/avatar/composites/avatar-manifest.json";
        // Canvas / layout / sizes have compositor-supplied values. The
        // literals below are used only if the manifest is missing those
        // keys (older compositor versions) and correspond exactly to the
        // 512x768 CalbemexChara avatar output.
        private static readonly int[] DefaultSizes = new[] { 512, 256, 128, 64 };
        /// <summary>
        /// Rectangles are (x, y, width, height). The square crop spans x 64 to 448, which leaves 64
        /// pixels on each side of the 512-wide canvas, and runs 384 pixels down from the top edge.
        /// </summary>
        private static readonly Rect2I DefaultSquareCrop = new(64, 0, 384, 384);
        private static readonly Rect2I DefaultHeadRect = new(65, 0, 384, 471);
        private static readonly Rect2I DefaultFaceRect = new(164, 152, 182, 198);
        /// <summary>
        /// Case-insensitive matching lets keys such as "CanvasWidth" bind as well as the exact
        /// names given in the DTO attributes.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
        };

        private static IReadOnlyList<string> _genders;
        private static IReadOnlyList<string> _faces;
        private static IReadOnlyList<string> _clothes;
        private static IReadOnlyList<int> _sizes;
        private static int _canvasWidth;
        private static int _canvasHeight;
        private static Rect2I _squareCropRect;
        private static Rect2I _headRect;
        private static Rect2I _faceRect;
        /// <summary>
        /// Set to true before loading begins, so later reads skip the load. A failed load is not
        /// retried, and the fallback values remain for the rest of the process.
        /// </summary>
        private static bool _loaded;

        private const int DefaultCanvasWidth = 512;
        private const int DefaultCanvasHeight = 768;

        public static IReadOnlyList<string> Genders { get { EnsureLoaded(); return _genders; } }
        public static IReadOnlyList<string> Faces   { get { EnsureLoaded(); return _faces; } }
        public static IReadOnlyList<string> Clothes { get { EnsureLoaded(); return _clothes; } }
        public static IReadOnlyList<int>     Sizes   { get { EnsureLoaded(); return _sizes; } }
        public static int CanvasWidth   { get { EnsureLoaded(); return _canvasWidth; } }
        public static int CanvasHeight  { get { EnsureLoaded(); return _canvasHeight; } }
        public static Rect2I SquareCropRect { get { EnsureLoaded(); return _squareCropRect; } }
        public static Rect2I HeadRect       { get { EnsureLoaded(); return _headRect; } }
        public static Rect2I FaceRect       { get { EnsureLoaded(); return _faceRect; } }

        private sealed class ManifestDto
        {
            [JsonPropertyName("genders")]  public string[] Genders { get; set; }
            [JsonPropertyName("faces")]    public string[] Faces { get; set; }
            [JsonPropertyName("clothes")]  public string[] Clothes { get; set; }
            [JsonPropertyName("sizes")]    public int[]    Sizes { get; set; }
            /// <summary>
            /// An absent int key deserialises as 0, which EnsureLoaded treats like any non-positive
            /// value and replaces with the default canvas size.
            /// </summary>
            [JsonPropertyName("canvasWidth")]  public int CanvasWidth { get; set; }
            [JsonPropertyName("canvasHeight")] public int CanvasHeight { get; set; }
            [JsonPropertyName("layout")]  public LayoutDto Layout { get; set; }
        }

        private sealed class LayoutDto
        {
            /// <summary>
            /// Each array is expected as [x, y, width, height]; ParseRect rejects any other length.
            /// </summary>
            [JsonPropertyName("squareCrop")] public int[] SquareCrop { get; set; }
            [JsonPropertyName("head")]       public int[] Head { get; set; }
            [JsonPropertyName("face")]       public int[] Face { get; set; }
        }

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;

            try
            {
                using var file = FileAccess.Open(ManifestPath, FileAccess.ModeFlags.Read);
                if (file != null)
                {
                    var json = file.GetAsText();
                    var dto = JsonSerializer.Deserialize<ManifestDto>(json, JsonOptions);
                    // Only the three slug lists are mandatory. A manifest with an empty faces
                    // array is rejected whole, so its sizes, canvas and layout are ignored as
                    // well.
                    if (dto != null
                        && dto.Genders != null && dto.Genders.Length > 0
                        && dto.Faces   != null && dto.Faces.Length > 0
                        && dto.Clothes != null && dto.Clothes.Length > 0)
                    {
                        _genders = dto.Genders;
                        _faces   = dto.Faces;
                        _clothes = dto.Clothes;
                        // Each optional value falls back on its own. For example, canvasWidth 0
                        // with canvasHeight 1024 gives a 512x1024 canvas. A head array of three
                        // numbers gives DefaultHeadRect, while the other rects still come from the
                        // manifest.
                        _sizes   = dto.Sizes != null && dto.Sizes.Length > 0 ? dto.Sizes : DefaultSizes;
                        _canvasWidth  = dto.CanvasWidth  > 0 ? dto.CanvasWidth  : DefaultCanvasWidth;
                        _canvasHeight = dto.CanvasHeight > 0 ? dto.CanvasHeight : DefaultCanvasHeight;
                        _squareCropRect = ParseRect(dto.Layout?.SquareCrop) ?? DefaultSquareCrop;
                        _headRect = ParseRect(dto.Layout?.Head) ?? DefaultHeadRect;
                        _faceRect = ParseRect(dto.Layout?.Face) ?? DefaultFaceRect;
                        return;
                    }
                    GD.PushWarning($"AvatarCatalog: {ManifestPath} parsed but missing required fields; using legacy fallback");
                }
                else
                {
                    GD.PushWarning($"AvatarCatalog: {ManifestPath} not found; run Tools/AvatarCompositor to generate it. Using legacy fallback.");
                }
            }
            catch (Exception ex)
            {
                // Read and JSON errors are logged as errors, unlike the missing-file and
                // missing-field warnings. Execution then falls through to the fallback below.
                GD.PushError($"AvatarCatalog: failed to parse {ManifestPath}: {ex.Message}");
            }

            // Reuses the same arrays AvatarConfiguration uses to decode indexed legacy config
            // strings, so the fallback lists and indexed decoding share one order.
            _genders = new[] { "male", "female" };
            _faces   = AvatarConfiguration.LegacyFaceOrder;
            _clothes = AvatarConfiguration.LegacyClothOrder;
            _sizes   = DefaultSizes;
            _canvasWidth  = DefaultCanvasWidth;
            _canvasHeight = DefaultCanvasHeight;
            _squareCropRect = DefaultSquareCrop;
            _headRect = DefaultHeadRect;
            _faceRect = DefaultFaceRect;
        }

        private static Rect2I? ParseRect(int[] arr)
        {
            // Null tells the caller's ?? to use its default. A missing layout block, a missing key
            // and a wrong-length array therefore all behave the same way.
            if (arr == null || arr.Length != 4)
            {
                return null;
            }

            return new Rect2I(arr[0], arr[1], arr[2], arr[3]);
        }
    }
}
