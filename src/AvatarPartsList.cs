/*
 * Maps avatar face and clothes choices, picked by index, to PNG textures in one resource folder
 * and to Persian display names, and it also loads the two fixed head textures. The loaders and the
 * display-name lookups use the same index order, so index i in FacePaths or ClothesPaths matches
 * case i of the matching name switch. The counts come straight from the array lengths, so callers
 * can cycle indices from 0 to count minus one.
 */
using Godot;

namespace Calbemex
{
    /// <summary>
    /// لیست فایل‌های بخش‌های کاراکتر
    /// </summary>
    public static class AvatarPartsList
    {
        /// <summary>
        /// This must end with a slash, because the loaders append a file name and ".png" directly
        /// to it.
        /// </summary>
        private const string BasePath = "res://assets/ui/avatar/";

        private const string MaleHeadPath = "head_male";
        private const string FemaleHeadPath = "head_female";

        // فایل‌های چهره — نام واقعی برابر با فایل‌های موجود
        public static readonly string[] FacePaths = new string[]
        {
            "face_angry_eyebrows",
            "face_happy_smile",
            "face_serious_eyebrows",
            "face_sleepy_eyes",
            "face_toothy_grin"
        };

        // فایل‌های لباس — نام واقعی برابر با فایل‌های موجود
        public static readonly string[] ClothesPaths = new string[]
        {
            "clothes_armor_blue",
            "clothes_business_suit_tie",
            "clothes_cape_yellow",
            "clothes_hoodie_white",
            "clothes_jacket_star_shirt",
            "clothes_jacket_star_shirt_alt",
            "clothes_safety_vest_orange_alt",
            "clothes_sports_jersey_medal"
        };

        public static Texture2D LoadFaceSprite(int index)
        {
            if (index < 0 || index >= FacePaths.Length)
                index = 0;
            return GD.Load<Texture2D>(BasePath + FacePaths[index] + ".png");
        }

        public static Texture2D LoadClothesSprite(int index)
        {
            if (index < 0 || index >= ClothesPaths.Length)
                index = 0;
            return GD.Load<Texture2D>(BasePath + ClothesPaths[index] + ".png");
        }

        public static Texture2D LoadMaleHeadSprite()
        {
            return GD.Load<Texture2D>("res://assets/ui/avatar/head_male.png");
        }

        public static Texture2D LoadFemaleHeadSprite()
        {
            return GD.Load<Texture2D>("res://assets/ui/avatar/head_female.png");
        }

        public static int GetFaceCount() => FacePaths.Length;
        public static int GetClothesCount() => ClothesPaths.Length;

        /// <summary>
        /// Unlike the loaders, this does not clamp an out-of-range index, which returns the
        /// fallback label instead. Adding a face means adding a case here at the same position as
        /// its FacePaths entry.
        /// </summary>
        public static string GetFaceDisplayName(int index)
        {
            // Index 3 uses U+200C, the zero-width non-joiner, inside the word so that Persian
            // letters render with the correct joining.
            return index switch
            {
                0 => "عصبانی",
                1 => "خوشحال",
                2 => "جدی",
                3 => "خواب\u200Cآلود",
                4 => "خندان",
                _ => "نامشخص"
            };
        }

        public static string GetClothesDisplayName(int index)
        {
            return index switch
            {
                0 => "زره آبی",
                1 => "کت و شلوار",
                2 => "شنل زرد",
                3 => "سویشرت سفید",
                4 => "ژاکت ستاره",
                5 => "ژاکت ستاره (جایگزین)",
                6 => "جلیقه ایمنی نارنجی",
                7 => "لباس ورزشی",
                _ => "نامشخص"
            };
        }
    }
}
