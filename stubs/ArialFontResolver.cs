// Stand-in for Windows' Arial font, which PDFsharp finds by itself on Windows: on Linux the export
// tests register this resolver, which answers "Arial" (regular and bold) with DejaVu Sans from
// fonts-dejavu-core. Not part of the Windows program.
using PdfSharp.Fonts;

namespace BelbeZa.Haushaltsplan.Stubs
{
    public sealed class ArialFontResolver : IFontResolver
    {
        private const string Folder = "/usr/share/fonts/truetype/dejavu/";

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            return string.Equals(familyName, "Arial", StringComparison.OrdinalIgnoreCase)
                ? new FontResolverInfo(isBold ? "DejaVuSans-Bold" : "DejaVuSans") : null;
        }

        public byte[] GetFont(string faceName) => File.ReadAllBytes(Folder + faceName + ".ttf");
    }
}
