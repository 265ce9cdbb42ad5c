// Part of the Aspose stand-in: the one PDFsharp font resolver of the process. PDFsharp lets a
// resolver be set only once, so it serves Debian's DejaVu faces and any face registered from bytes
// (such as a watermark font read by WatermarkFontFile).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using PdfSharp.Fonts;

namespace Aspose.Pdf
{
    internal sealed class StubFonts : IFontResolver
    {
        /// <summary>The family every converter draws its text with.</summary>
        public const string DefaultFamily = "DejaVu Sans";

        private const string FontFolder = "/usr/share/fonts/truetype/dejavu";
        private static readonly object Gate = new();
        private static readonly ConcurrentDictionary<string, byte[]> Registered = new();

        /// <summary>Installs the resolver once for the whole process.</summary>
        public static void Ensure()
        {
            lock (Gate)
            {
                if (GlobalFontSettings.FontResolver is not StubFonts)
                {
                    GlobalFontSettings.FontResolver = new StubFonts();
                }
            }
        }

        /// <summary>Registers a font file's bytes and returns the family name that draws with it.</summary>
        public static string Register(byte[] data)
        {
            Ensure();
            var name = "Embedded-" + Convert.ToHexString(SHA256.HashData(data))[..16];
            Registered.TryAdd(name, data);
            return name;
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            if (Registered.ContainsKey(familyName))
            {
                return new FontResolverInfo(familyName);
            }
            var face = familyName.StartsWith("DejaVu Serif", StringComparison.OrdinalIgnoreCase) ? "DejaVuSerif"
                : familyName.StartsWith("DejaVu Sans Mono", StringComparison.OrdinalIgnoreCase) ? "DejaVuSansMono"
                : "DejaVuSans";
            var style = (bold, italic, face) switch
            {
                (true, true, "DejaVuSerif") => "-BoldItalic",
                (true, true, _) => "-BoldOblique",
                (true, false, _) => "-Bold",
                (false, true, "DejaVuSerif") => "-Italic",
                (false, true, _) => "-Oblique",
                _ => "",
            };
            return new FontResolverInfo(face + style);
        }

        public byte[] GetFont(string faceName)
        {
            return Registered.TryGetValue(faceName, out var data)
                ? data
                : File.ReadAllBytes(Path.Combine(FontFolder, faceName + ".ttf"));
        }
    }
}
