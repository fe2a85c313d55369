/*
 * Decides whether a file belongs to a chosen category, either from the extension of its name or
 * from a carving signature Id. The static constructor registers extensions in a case-insensitive
 * dictionary, keyed with a leading dot as Path.GetExtension returns them. Anything not registered
 * falls to Other, and All matches everything.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WinRecovery.Core
{
    /// <summary>Tür filtresi; sıra, arayüzdeki açılır listelerin sırasıyla aynıdır.</summary>
    public enum FileCategory
    {
        All,
        Images,
        Documents,
        Videos,
        Archives,
        Other
    }

    public static class FileCategoryHelper
    {
        private static readonly Dictionary<string, FileCategory> ByExtension = new Dictionary<string, FileCategory>(StringComparer.OrdinalIgnoreCase);

        static FileCategoryHelper()
        {
            Add(FileCategory.Images, "jpg", "jpeg", "png", "gif", "bmp", "tif", "tiff", "heic", "ico", "webp");
            Add(FileCategory.Documents, "pdf", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "rtf", "odt", "ods", "odp", "txt", "csv", "pst", "eml");
            Add(FileCategory.Videos, "mp4", "m4v", "mov", "avi", "mkv", "wmv", "flv", "mpg", "mpeg", "3gp", "webm");
            Add(FileCategory.Archives, "zip", "rar", "7z", "gz", "tar", "bz2", "xz", "cab");
        }

        private static void Add(FileCategory category, params string[] extensions)
        {
            // A repeated extension would overwrite its earlier category. None repeats in the lists
            // above.
            foreach (string ext in extensions) ByExtension["." + ext] = category;
        }

        /// <summary>Dosya adının uzantısına göre kategori eşleşmesi; Other, diğer kategorilerin hiçbirine girmeyenlerdir.</summary>
        public static bool MatchesCategory(string fileName, FileCategory category)
        {
            if (category == FileCategory.All) return true;
            // Only the last extension counts: "backup.tar.gz" gives ".gz" (Archives), and
            // "photo.JPG" matches Images through the comparer. A name with no extension gives an
            // empty string, which maps to Other.
            string ext = string.IsNullOrEmpty(fileName) ? string.Empty : Path.GetExtension(fileName);
            return (ByExtension.TryGetValue(ext, out FileCategory found) ? found : FileCategory.Other) == category;
        }

        /// <summary>Derin taramadaki imza kimliğine (SignatureLibrary Id) göre kategori eşleşmesi.</summary>
        public static bool MatchesSigId(ushort sigId, FileCategory category)
        {
            if (category == FileCategory.All) return true;
            FileCategory found;
            switch (sigId)
            {
                case 1: case 2: case 4: case 5: case 6: case 7: case 8: case 21: case 22: case 29:
                    found = FileCategory.Images; break;
                case 3: case 18: case 19: case 20:
                    found = FileCategory.Documents; break;
                case 13: case 14: case 15: case 16:
                    found = FileCategory.Videos; break;
                case 9: case 10: case 11: case 12:
                    found = FileCategory.Archives; break;
                // Ids not listed above, such as 17 and 23 to 28, end up here.
                default:
                    found = FileCategory.Other; break;
            }

            return found == category;
        }
    }
}
