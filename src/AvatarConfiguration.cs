using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Calbemex
{
    /// <summary>
    /// A lightweight plain-C# data record that describes a Calbemex chara-style avatar.
    /// Serialisable / deserialisable via the helper methods (no Godot Resource dependency—
    /// safe for headless CLI usage).
    /// </summary>
    /// <param name="Gender">  "male" or "female"</param>
    /// <param name="FaceSlug">  Face slug from the compositor's manifest, e.g. "angry_eyebrows"</param>
    /// <param name="ClothSlug">  Clothing slug, e.g. "armor_blue"</param>
    public class AvatarConfiguration
    {
        public string Gender   { get; set; } = "male";
        /// <summary>
        /// Defaults come from the legacy order, not the manifest, so a new instance may hold a slug
        /// the current catalog lacks.
        /// </summary>
        public string FaceSlug { get; set; } = LegacyFaceOrder[0];
        public string ClothSlug { get; set; } = LegacyClothOrder[0];

        // Pre-slug value mapping, kept for backward compatibility with old
        // saved configs ("male|0|0"). The compositor's manifest defines the
        // current authoritative face / cloth order via AvatarCatalog.
        internal static readonly string[] LegacyFaceOrder = new[]
        {
            "angry_eyebrows", "happy_smile", "serious_eyebrows",
            "sleepy_eyes", "toothy_grin",
        };
        internal static readonly string[] LegacyClothOrder = new[]
        {
            "armor_blue", "business_suit_tie", "cape_yellow", "hoodie_white",
            "jacket_star_shirt", "jacket_star_shirt_alt",
            "safety_vest_orange_alt", "sports_jersey_medal",
        };

        public AvatarConfiguration() { }
        public AvatarConfiguration(string gender, string faceSlug, string clothSlug)
        {
            Gender    = gender;
            FaceSlug  = faceSlug;
            ClothSlug = clothSlug;
        }

        /// <summary>Serialise to a compact "gender|face|cloth" string.</summary>
        public string ToConfigString() => $"{Gender}|{FaceSlug}|{ClothSlug}";

        /// <summary>
        /// Deserialise from a "gender|face|cloth" string.
        /// Falls back to a default configuration if the string is invalid.
        /// Also accepts the legacy "0"/"1"/"2" indexed form (indexing into
        /// the pre-compositor orderings) for save/PlayFab back-compat.
        /// </summary>
        public static AvatarConfiguration FromConfigString(string configString)
        {
            if (string.IsNullOrEmpty(configString))
                return new AvatarConfiguration();

            // Slugs must not contain '|', since any extra separator makes the part count differ
            // from three and the whole string is rejected.
            var parts = configString.Split('|');
            if (parts.Length != 3)
            {
                GD.PushWarning($"AvatarConfiguration: invalid config string '{configString}'");
                return new AvatarConfiguration();
            }

            var gender  = parts[0];
            // An unknown gender is replaced with "male" instead of rejecting the string, so face
            // and cloth still load.
            if (gender != "male" && gender != "female")
            {
                GD.PushWarning($"AvatarConfiguration: unknown gender '{gender}' in '{configString}'");
                gender = "male";
            }

            // Legacy "male|0|0" indexed form -> resolved against the old
            // hard-coded ordering (returns the canonical compositor slug).
            if (int.TryParse(parts[1], out var faceIdx) && int.TryParse(parts[2], out var clothIdx))
            {
                var face  = ResolveLegacyFace(faceIdx);
                var cloth = ResolveLegacyCloth(clothIdx);
                return new AvatarConfiguration(gender, face, cloth);
            }

            // Slugs are not checked against any catalog here; call IsValid to confirm them.
            return new AvatarConfiguration(gender, parts[1], parts[2]);
        }

        /// <summary>Returns true when the slugs exist in the supplied catalog.</summary>
        public bool IsValid(IReadOnlyList<string> faceCatalog, IReadOnlyList<string> clothCatalog)
        {
            if (Gender != "male" && Gender != "female") return false;
            // The catalogs must not be null; Contains is an exact, case-sensitive match.
            if (!faceCatalog.Contains(FaceSlug)) return false;
            if (!clothCatalog.Contains(ClothSlug)) return false;
            return true;
        }

        /// <summary>Return a random configuration drawn from the supplied catalog.</summary>
        public static AvatarConfiguration CreateRandom(IReadOnlyList<string> faceCatalog, IReadOnlyList<string> clothCatalog)
        {
            // Both catalogs must be non-empty, since a count of 0 makes the modulo divide by zero.
            return new AvatarConfiguration
            {
                Gender    = GD.Randf() > 0.5f ? "male" : "female",
                FaceSlug  = faceCatalog[(int)(GD.Randi() % (uint)faceCatalog.Count)],
                ClothSlug = clothCatalog[(int)(GD.Randi() % (uint)clothCatalog.Count)],
            };
        }

        public override string ToString() => $"Avatar({Gender}, {FaceSlug}, {ClothSlug})";

        /// <summary>
        /// Out-of-range indices, including negatives, map to the first entry instead of failing,
        /// e.g. "male|9|0" gives "angry_eyebrows".
        /// </summary>
        private static string ResolveLegacyFace(int idx) =>
            (idx < 0 || idx >= LegacyFaceOrder.Length) ? LegacyFaceOrder[0] : LegacyFaceOrder[idx];

        private static string ResolveLegacyCloth(int idx) =>
            (idx < 0 || idx >= LegacyClothOrder.Length) ? LegacyClothOrder[0] : LegacyClothOrder[idx];
    }
}
