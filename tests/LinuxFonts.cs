using System.IO;
using PdfSharp.Fonts;

namespace RenteRo.Tests
{
    /// <summary>
    /// PDFsharp's core build finds no fonts on Linux by itself. For the tests, the Windows font names
    /// that the program asks for resolve to Debian's Liberation fonts (metric twins of Arial and
    /// Courier New); the program itself keeps Windows' fonts.
    /// </summary>
    sealed class LinuxFonts : IFontResolver
    {
        const string Folder = "/usr/share/fonts/truetype/liberation/";
        static readonly object Gate = new object();

        public static void Install()
        {
            lock (Gate) if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new LinuxFonts();
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            var family = familyName.StartsWith("Courier") ? "LiberationMono" : "LiberationSans";
            var style = bold && italic ? "BoldItalic" : bold ? "Bold" : italic ? "Italic" : "Regular";
            return new FontResolverInfo(family + "-" + style);
        }

        public byte[] GetFont(string faceName) => File.ReadAllBytes(Folder + faceName + ".ttf");
    }
}
