/*
 * Holds the fixed table of file signatures that deep scanning (carving) recognises. Each entry
 * pairs a numeric Id with the magic bytes expected HeaderOffset bytes into a file, and with a size
 * cap in megabytes. The table is built once, on first use of the class, with each header given
 * either as hex digits or as ASCII text. StructuralValidators compares carved bytes against Header
 * at HeaderOffset, and FileCategoryHelper.MatchesSigId maps the same Ids to categories.
 */
using System.Collections.Generic;
using System.Text;

namespace WinRecovery.Carving
{
    /// <summary>
    /// Derin taramanın (carving) tanıdığı dosya imzaları. Id'ler arayüzdeki uzantı tablosuyla aynıdır.
    /// </summary>
    public static class SignatureLibrary
    {
        public sealed class Signature
        {
            /// <summary>
            /// Nothing is checked here, so header must not be null, because EvaluateCarvedRecovery
            /// reads Header.Length.
            /// </summary>
            public Signature(ushort id, string name, byte[] header, int headerOffset, int maxSizeMB)
            {
                Id = id;
                Name = name;
                Header = header;
                HeaderOffset = headerOffset;
                MaxSizeMB = maxSizeMB;
            }

            public ushort Id { get; }
            public string Name { get; }
            /// <summary>Dosyanın başından HeaderOffset bayt sonra duran sihirli baytlar.</summary>
            public byte[] Header { get; }
            public int HeaderOffset { get; }
            /// <summary>Yapıdan boyut okunamadığında kullanılan üst sınır.</summary>
            public int MaxSizeMB { get; }
        }

        /// <summary>
        /// Ids run from 1 to 29 with no repeats. MatchesSigId switches on these numbers, so adding
        /// or renumbering an entry means updating that switch, where unlisted Ids fall to Other. An
        /// entry with an offset, such as an ftyp one at 4, needs 4 + 8 = 12 header bytes before it
        /// can be compared.
        /// </summary>
        public static IReadOnlyList<Signature> BuiltIn { get; } = new List<Signature>
        {
            new Signature(1, "JPEG", Hex("FFD8FF"), 0, 20),
            new Signature(2, "PNG", Hex("89504E470D0A1A0A"), 0, 20),
            new Signature(3, "PDF", Ascii("%PDF-"), 0, 100),
            new Signature(4, "GIF87a", Ascii("GIF87a"), 0, 10),
            new Signature(5, "GIF89a", Ascii("GIF89a"), 0, 10),
            new Signature(6, "BMP", Ascii("BM"), 0, 50),
            new Signature(7, "TIFF (II)", Hex("49492A00"), 0, 50),
            new Signature(8, "TIFF (MM)", Hex("4D4D002A"), 0, 50),
            new Signature(9, "ZIP", Hex("504B0304"), 0, 500),
            new Signature(10, "RAR4", Hex("526172211A0700"), 0, 500),
            new Signature(11, "RAR5", Hex("526172211A070100"), 0, 500),
            new Signature(12, "7-Zip", Hex("377ABCAF271C"), 0, 500),
            new Signature(13, "MP4 (isom)", Ascii("ftypisom"), 4, 2048),
            new Signature(14, "MP4 (mp42)", Ascii("ftypmp42"), 4, 2048),
            new Signature(15, "AVI", Ascii("AVI LIST"), 8, 2048),
            new Signature(16, "Matroska (MKV)", Hex("1A45DFA3"), 0, 2048),
            new Signature(17, "SQLite", Ascii("SQLite format 3\0"), 0, 500),
            new Signature(18, "OLE2 (DOC)", Hex("D0CF11E0A1B11AE1"), 0, 100),
            new Signature(19, "Outlook PST", Ascii("!BDN"), 0, 2048),
            new Signature(20, "E-posta (EML)", Ascii("Return-Path:"), 0, 10),
            new Signature(21, "HEIC", Ascii("ftypheic"), 4, 50),
            new Signature(22, "BigTIFF", Hex("49492B00"), 0, 50),
            new Signature(23, "FLAC", Ascii("fLaC"), 0, 200),
            new Signature(24, "MP3 (ID3)", Ascii("ID3"), 0, 50),
            new Signature(25, "Ogg", Ascii("OggS"), 0, 200),
            new Signature(26, "WAV", Ascii("WAVEfmt "), 8, 500),
            new Signature(27, "ELF", Hex("7F454C46"), 0, 100),
            new Signature(28, "EXE (MZ)", Ascii("MZ"), 0, 100),
            new Signature(29, "ICO", Hex("00000100"), 0, 1)
        };

        /// <summary>
        /// Convert.FromHexString needs an even count of hex digits. A malformed literal throws
        /// during type initialization, and every later use of the class then fails.
        /// </summary>
        private static byte[] Hex(string hex)
        {
            return System.Convert.FromHexString(hex);
        }

        /// <summary>
        /// Each character becomes one byte, and an escaped \0 is kept, so the SQLite header is 16
        /// bytes.
        /// </summary>
        private static byte[] Ascii(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }
    }
}
