/*
 * Turns plain receipt text into a paginator whose pages start at a given printer origin, with one
 * paragraph per text line. Thermal mode clips the width to the 58 mm roll and uses a smaller inset
 * and font. Both the page size and the padding include the origin, so the text area sits inside
 * the requested region.
 */
using System;

namespace RenteRo.External
{
    internal static class ReceiptPrintLayout
    {
        // Exactly 58 mm.
        public const double ThermalWidth = 219.21259842519686;

        public static System.Windows.Documents.DocumentPaginator Create(
            string receipt,
            double width,
            double height,
            double originX,
            double originY,
            bool thermal)
        {
            // For example, an originX of 20 clips the width to at most 199.2. An origin past the
            // roll edge gives zero, which the check below rejects.
            if (thermal)
                width = Math.Min(width, Math.Max(0, ThermalWidth - originX));
            var inset = thermal ? 6d : 16d;
            // The minimum size is two insets plus 25: 37 units for thermal and 57 for paper.
            if (double.IsNaN(width) || double.IsInfinity(width) ||
                double.IsNaN(height) || double.IsInfinity(height) ||
                width < inset * 2 + 25 || height < inset * 2 + 25)
                throw new PortalError("receiptPaperInvalid");
            var document = new System.Windows.Documents.FlowDocument
            {
                PageWidth = originX + width,
                PageHeight = originY + height,
                // Any unused left space is part of the requested x margin.
                PagePadding = new System.Windows.Thickness(
                    originX + inset,
                    originY + inset,
                    inset,
                    inset),
                ColumnWidth = width - inset * 2,
                ColumnGap = 0,
                FontSize = thermal ? 10 : 12
            };
            // Windows line endings are reduced to \n before splitting. Each line, blank ones
            // included, then becomes its own paragraph with a 2-unit gap below it.
            foreach (var source in receipt.Replace("\r\n", "\n").Split('\n'))
                document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(source))
                {
                    Margin = new System.Windows.Thickness(0, 0, 0, 2)
                });
            var paginator = ((System.Windows.Documents.IDocumentPaginatorSource)document).DocumentPaginator;
            // The paginator gets the full page size, origin included, so it matches the document's
            // own page dimensions.
            paginator.PageSize = new System.Windows.Size(document.PageWidth, document.PageHeight);
            return paginator;
        }
    }
}
