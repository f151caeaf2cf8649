/*
 * Stand-in, not the real thing: PDFsharp's GDI build has XGraphics.FromGraphics, which draws on a
 * System.Drawing surface (the print preview and the printer). No registry here serves that build, so
 * this static extension gives the core build the same call. It hands MigraDoc an XGraphics that lays
 * the page out on a throw-away PDF page of the same size; the Graphics raster itself stays blank.
 * PDF files are written by the real PDFsharp and are not affected.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace RenteRo.External
{
    internal static class XGraphicsFromGraphics
    {
        extension(XGraphics)
        {
            public static XGraphics FromGraphics(System.Drawing.Graphics graphics, XSize size)
            {
                var page = new PdfDocument().AddPage();
                page.Width = XUnit.FromPoint(size.Width);
                page.Height = XUnit.FromPoint(size.Height);
                return XGraphics.FromPdfPage(page);
            }
        }
    }
}
