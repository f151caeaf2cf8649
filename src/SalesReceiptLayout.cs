/*
 * Turns sales receipts into a MigraDoc document with one section per receipt, laid out either for
 * A4 or for a narrow thermal roll. SavePdf builds the A4 form and passes it to
 * PayslipPdf.SaveDocument. Paginate and PaginateBatch build, prepare a renderer and wrap it in
 * Pages, a WPF paginator that rasterises each page at a chosen dpi for printing or preview. The
 * layout helpers all route text through AddText, which breaks long unbroken runs so narrow columns
 * can wrap them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;

namespace RenteRo.External
{
    static class SalesReceiptLayout
    {
        /// <summary>
        /// Always passes thermal as false, so saved PDFs use the A4 layout and the size arguments
        /// are unused.
        /// </summary>
        public static void SavePdf(IReadOnlyList<SalesReceipt> receipts, string path) => PayslipPdf.SaveDocument(Build(receipts, false, 0, 0), path);
        /// <summary>
        /// Width and height are in WPF units (96 per inch) and only cap the thermal page; x and y
        /// offset the rendered image inside each page.
        /// </summary>
        public static Pages Paginate(SalesReceipt receipt, bool thermal, double width = 0, double height = 0, double x = 0, double y = 0, bool printing = false, double rollMillimetres = 58)
        { return PaginateBatch(new[] { receipt }, thermal, width, height, x, y, printing, rollMillimetres); }
        internal static Pages PaginateBatch(IReadOnlyList<SalesReceipt> receipts, bool thermal, double width, double height, double x, double y, bool printing, double rollMillimetres)
        {
            // PrepareDocument must run before Pages is constructed, because its constructor reads
            // page 1 from FormattedDocument to fix the page size.
            DocumentRenderer renderer = new DocumentRenderer(Build(receipts, thermal, width, height, rollMillimetres));
            renderer.PrepareDocument();
            return new Pages(renderer, thermal, x, y, printing);
        }

        static Document Build(IReadOnlyList<SalesReceipt> receipts, bool thermal, double width, double height, double rollMillimetres = 58)
        {
            Document document = new Document();
            document.Info.Title = "RenteRo";
            document.Info.Author = "RenteRo";
            Style style = document.Styles["Normal"];
            // Scans header lines, column titles, every item cell, detail values and total labels
            // for characters from 0x3400 to 0x9fff; detail labels, total values, the title, thanks
            // and signature labels are not scanned.
            bool chinese = receipts.SelectMany(r => r.Header.Concat(r.Columns).Concat(r.Items.SelectMany(i => i)).Concat(r.Details.Select(x => x.Item2)).Concat(r.Totals.Select(x => x.Item1))).Any(text => text.Any(c => c >= 0x3400 && c <= 0x9fff));
            // Switches to the CJK-capable font only if it is installed; otherwise thermal receipts
            // get a monospaced font and A4 gets a proportional one.
            style.Font.Name = chinese && System.Drawing.FontFamily.Families.Any(f => f.Name == "Microsoft YaHei") ? "Microsoft YaHei" : thermal ? "Courier New" : "Arial";
            style.Font.Size = thermal ? 8 : 9;
            foreach (SalesReceipt receipt in receipts)
            {
                Section section = document.AddSection();
                PageSetup setup = section.PageSetup;
                // Each receipt starts on a fresh page, so a batch prints one receipt per page.
                setup.SectionStart = BreakType.BreakNextPage;
                if (thermal)
                {
                    // Converts the WPF width to millimetres and caps it at the roll width; e.g.
                    // width 300 gives 300/96*25.4 = 79.4 mm, so a 58 mm roll stays 58.
                    double w = width > 0 ? Math.Min(rollMillimetres, width / 96 * 25.4) : rollMillimetres;
                    // Height follows the same conversion with a 230 mm cap; e.g. 800 gives 211.7
                    // mm.
                    double h = height > 0 ?
 Math.Min(230, height / 96 * 25.4) : 230;
                    // Sizes below 38 mm wide or 75 mm tall are rejected with this error key
                    // instead of being laid out.
                    if (w < 38 || h < 75) throw new PortalError("receiptPaperInvalid");
                    setup.PageWidth = Unit.FromMillimeter(w);
                    setup.PageHeight = Unit.FromMillimeter(h);
                    setup.LeftMargin = setup.RightMargin = Unit.FromMillimeter(2.5);
                    setup.TopMargin = setup.BottomMargin = Unit.FromMillimeter(3);
                    // Passes the content width: the page width less the two 2.5 mm side margins.
                    Thermal(section, receipt, w - 5);
                }
                else
                {
                    setup.PageFormat = PageFormat.A4;
                    setup.LeftMargin = setup.RightMargin = Unit.FromMillimeter(15);
                    setup.TopMargin = setup.BottomMargin = Unit.FromMillimeter(16);
                    A4(section, receipt);
                }
            }
            return document;
        }
        /// <summary>
        /// Header[0] is read unconditionally, so every receipt needs at least one header line. A
        /// non-null Signatures array marks a delivery note, which replaces the totals and thanks
        /// with signature lines.
        /// </summary>
        static void A4(Section section, SalesReceipt receipt)
        {
            Paragraph title = section.AddParagraph(receipt.Header[0]);
            title.Format.Alignment = ParagraphAlignment.Center;
            title.Format.Font.Size = 18;
            title.Format.Font.Bold = true;
            title.Format.SpaceAfter = Unit.FromPoint(5);
            foreach (string line in receipt.Header.Skip(1)) AddText(section.AddParagraph(), line, 88).Format.Alignment = ParagraphAlignment.Center;
            Paragraph label = section.AddParagraph(receipt.Title);
            label.Format.Borders.Top.Width = Unit.FromPoint(.7);
            label.Format.SpaceBefore = Unit.FromPoint(11);
            label.Format.SpaceAfter = Unit.FromPoint(5);
            label.Format.Font.Bold = true;
            label.Format.Font.Size = 12;
            foreach (var line in receipt.Details) { Paragraph p = section.AddParagraph(); p.AddFormattedText(line.Item1 + "  ", TextFormat.Bold); AddText(p, line.Item2, 80); }
            // Small empty paragraphs like this one only add vertical space between blocks.
            Paragraph buffer = section.AddParagraph();
            buffer.Format.SpaceAfter = Unit.FromPoint(3);
            buffer.Format.Font.Size = 3;
            bool signatures = receipt.Signatures != null;
            // The item table is skipped when there are no columns; the following spacer is added
            // either way.
            if (receipt.Columns.Length > 0) A4Table(section, receipt, signatures);
            Paragraph tableFooterBuffer = section.AddParagraph();
            tableFooterBuffer.Format.Font.Size = 6;
            tableFooterBuffer.Format.SpaceAfter = Unit.FromPoint(4);
            if (signatures) AddSignatures(section, receipt.Signatures, 180, false);
            else
            {
                // 180 mm is the A4 width less both 15 mm margins; the labels get 142 mm and the
                // amounts the remaining 38 mm.
                Summary(section, receipt, 180, 142, 2, false);
                if (!string.IsNullOrWhiteSpace(receipt.Thanks)) { Paragraph thanks = AddText(section.AddParagraph(), receipt.Thanks, 88); thanks.Format.SpaceBefore = Unit.FromPoint(11); thanks.Format.Alignment = ParagraphAlignment.Center; }
            }
            Paragraph footer = section.Footers.Primary.AddParagraph();
            footer.Format.Alignment = ParagraphAlignment.Right;
            footer.Format.Font.Size = 8;
            // Produces a "page / total" footer on every page of the section.
            footer.AddPageField();
            footer.AddText(" / ");
            footer.AddNumPagesField();
        }
        static void A4Table(Section section, SalesReceipt receipt, bool delivery)
        {
            Table table = section.AddTable();
            table.Rows.LeftIndent = Unit.Zero;
            table.Format.Font.Size = 8.5;
            table.Borders.Width = Unit.FromPoint(.4);
            table.Borders.Color = Color.FromRgb(204, 215, 214);
            table.TopPadding = table.BottomPadding = Unit.FromMillimeter(1.5);
            bool balanceStatement = receipt.IsBalanceStatement && receipt.Columns.Length == 3;
            // Each width set adds up to the 180 mm text width, e.g. 52+31+15+20+21+21+20. The
            // number of widths must cover every column title and every item cell, since cells are
            // indexed by position.
            double[] widths = receipt.IsBalanceStatement ? balanceStatement ? new double[] { 82, 49, 49 } : new double[] { 54, 42, 42, 42 } : delivery ? new double[] { 13, 99, 43, 25 } : receipt.IsQuotation ? new double[] { 77, 39, 16, 24, 24 } : new double[] { 52, 31, 15, 20, 21, 21, 20 };
            for (int i = 0; i < widths.Length; i++)
            {
                Column column = table.AddColumn(Unit.FromMillimeter(widths[i]));
                // Right-aligns the amount columns: only column 1 in a three-column balance
                // statement, columns 1 to 3 in other balance statements, column 3 on delivery
                // notes, and columns 2 onward otherwise.
                if (receipt.IsBalanceStatement ? i > 0 && (!balanceStatement || i == 1) : delivery ? i == 3 : i >= 2) column.Format.Alignment = ParagraphAlignment.Right;
            }
            Row header = table.AddRow();
            // Heading rows repeat at the top of each page when the table breaks.
            header.HeadingFormat = true;
            header.Format.Font.Bold = true;
            header.Shading.Color = Color.FromRgb(230, 241, 240);
            for (int i = 0; i < receipt.Columns.Length; i++) header.Cells[i].AddParagraph(receipt.Columns[i]);
            foreach (string[] item in receipt.Items)
            {
                Row row = table.AddRow();
                for (int i = 0; i < item.Length; i++)
                {
                    Paragraph p = row.Cells[i].AddParagraph();
                    string text = item[i];
                    // Run limits roughly match each column width, so the wider name or description
                    // columns accept longer unbroken words than the numeric ones.
                    if (receipt.IsBalanceStatement) AddText(p, text, 30);
                    else if (delivery) AddText(p, text, i == 2 ? 22 : 42);
                    else AddText(p, text, i == 1 ? 15 : i == 0 ? 24 : 18);
                }
            }
        }
        /// <summary>
        /// The width is the content width in millimetres. Balance statements and delivery notes
        /// return early with their own item formats, and everything else falls through to the
        /// priced item list.
        /// </summary>
        static void Thermal(Section section, SalesReceipt receipt, double width)
        {
            Paragraph title = AddText(section.AddParagraph(), receipt.Header[0], 21);
            title.Format.Alignment = ParagraphAlignment.Center;
            title.Format.Font.Bold = true;
            title.Format.Font.Size = 10;
            foreach (string line in receipt.Header.Skip(1)) AddText(section.AddParagraph(), line, 24).Format.Alignment = ParagraphAlignment.Center;
            Paragraph label = section.AddParagraph(receipt.Title);
            label.Format.Alignment = ParagraphAlignment.Center;
            label.Format.SpaceBefore = Unit.FromPoint(3);
            label.Format.Font.Bold = true;
            Rule(section);
            foreach (var line in receipt.Details) { Paragraph p = section.AddParagraph(); p.AddFormattedText(line.Item1 + "  ", TextFormat.Bold); AddText(p, line.Item2, 21); }
            Rule(section);
            if (receipt.IsBalanceStatement)
            {
                foreach (string[] item in receipt.Items)
                {
                    // Each balance item prints its first cell as a bold heading, then one "column:
                    // value" line per remaining cell. KeepWithNext holds all but the last line
                    // together so an item does not split across pages.
                    Paragraph heading = AddText(section.AddParagraph(), item[0], 23);
                    heading.Format.Font.Bold = true;
                    heading.Format.KeepWithNext = true;
                    for (int i = 1; i < item.Length; i++)
                    {
                        Paragraph row = AddText(section.AddParagraph(), receipt.Columns[i] + "  " + item[i], 23);
                        row.Format.KeepWithNext = i < item.Length - 1;
                        if (i == item.Length - 1) row.Format.SpaceAfter = Unit.FromPoint(5);
                    }
                }
                // Skips the second rule when there were no items, so two rules never sit back to
                // back.
                if (receipt.Items.Length > 0) Rule(section);
                Summary(section, receipt, width, width * .57, 0, true);
                return;
            }
            if (receipt.Signatures != null)
            {
                foreach (string[] item in receipt.Items)
                {
                    // Delivery items need at least four cells: number, description, an optional
                    // third cell shown only when non-empty, and the fourth, which is always
                    // printed.
                    Paragraph header = AddText(section.AddParagraph(), item[0] + ". " + item[1], 23);
                    header.Format.KeepWithNext = true;
                    header.Format.Font.Bold = true;
                    if (item[2].Length > 0) AddText(section.AddParagraph(), receipt.Columns[2] + "  " + item[2], 23).Format.KeepWithNext = true;
                    AddText(section.AddParagraph(), receipt.Columns[3] + "  " + item[3], 23).Format.SpaceAfter = Unit.FromPoint(4);
                }
                Rule(section);
                AddSignatures(section, receipt.Signatures, width, true);
                return;
            }
            foreach (string[] item in receipt.Items)
            {
                Paragraph name = AddText(section.AddParagraph(), item[0], 23);
                name.Format.KeepWithNext = true;
                name.Format.Font.Bold = true;
                // Cell 1 is printed only on quotations, and only when it is non-empty.
                if (receipt.IsQuotation && item[1].Length > 0) AddText(section.AddParagraph(), receipt.Columns[1] + "  " + item[1], 23).Format.KeepWithNext = true;
                Table table = section.AddTable();
                table.Rows.LeftIndent = Unit.Zero;
                table.AddColumn(Unit.FromMillimeter(width * .59));
                table.AddColumn(Unit.FromMillimeter(width * .41)).Format.Alignment = ParagraphAlignment.Right;
                Row row = table.AddRow();
                // Quotations keep quantity × price and total in cells 3 and 4; other receipts keep
                // them in cells 5 and 6, matching their seven-column A4 layout.
                AddText(row.Cells[0].AddParagraph(), item[2] + " × " + item[receipt.IsQuotation ? 3 : 5], 14);
                AddText(row.Cells[1].AddParagraph(), item[receipt.IsQuotation ? 4 : 6], 11);
                row.BottomPadding = Unit.FromPoint(3);
            }
            Rule(section);
            Summary(section, receipt, width, width * .56, 0, true);
            if (!string.IsNullOrWhiteSpace(receipt.Thanks)) { Rule(section); AddText(section.AddParagraph(), receipt.Thanks, 24).Format.Alignment = ParagraphAlignment.Center; }
        }
        /// <summary>
        /// Each signature is an empty paragraph whose bottom border draws the line, with its label
        /// beneath. KeepWithNext keeps the line on the same page as its label.
        /// </summary>
        static void AddSignatures(Section section, string[] labels, double width, bool thermal)
        {
            Table table = section.AddTable();
            table.Rows.LeftIndent = Unit.Zero;
            // A4 puts two signatures side by side in 44% columns with a 12% gap column between
            // them; thermal uses one full-width column.
            table.AddColumn(Unit.FromMillimeter(thermal ? width : width * .44));
            if (!thermal) { table.AddColumn(Unit.FromMillimeter(width * .12)); table.AddColumn(Unit.FromMillimeter(width * .44)); }
            Row row = table.AddRow();
            for (int i = 0; i < labels.Length; i++)
            {
                    // On A4, label i goes to cell i*2, skipping the gap column; on thermal, each
                    // label after the first gets a new row.
                    Cell cell = (thermal && i > 0 ? table.AddRow() : row).Cells[thermal ? 0 : i * 2];
                    Paragraph line = cell.AddParagraph();
                    line.Format.SpaceBefore = Unit.FromMillimeter(thermal ? 7 : 14);
                    line.Format.Borders.Bottom.Width = Unit.FromPoint(.55);
                    line.Format.KeepWithNext = true;
                    cell.AddParagraph(labels[i]).Format.SpaceBefore = Unit.FromPoint(3);
            }
        }
        /// <summary>
        /// Builds a two-column totals table of label and value whose column widths add up to width.
        /// The pad value sets the top and bottom row padding in points.
        /// </summary>
        static void Summary(Section section, SalesReceipt receipt, double width, double labelWidth, double pad, bool thermal)
        {
            Table table = section.AddTable();
            table.Rows.LeftIndent = Unit.Zero;
            table.AddColumn(Unit.FromMillimeter(labelWidth)).Format.Alignment = thermal ? ParagraphAlignment.Left : ParagraphAlignment.Right;
            table.AddColumn(Unit.FromMillimeter(width - labelWidth)).Format.Alignment = ParagraphAlignment.Right;
            for (int i = 0; i < receipt.Totals.Length; i++)
            {
                Row row = table.AddRow();
                // Each row keeps with all rows after it, so the totals block never splits; with
                // three totals the KeepWith values are 2, 1 and 0.
                row.KeepWith = receipt.Totals.Length - i - 1;
                row.TopPadding = row.BottomPadding = Unit.FromPoint(pad);
                // Only the row at EmphasizedTotal gets bold text and a top rule; an index outside
                // the range emphasises nothing.
                if (i == receipt.EmphasizedTotal)
                {
                    row.Format.Font.Bold = true;
                    row.Borders.Top.Width = Unit.FromPoint(.5);
                    if (!thermal) row.Shading.Color = Color.FromRgb(230, 241, 240);
                }
                AddText(row.Cells[0].AddParagraph(), receipt.Totals[i].Item1, thermal ? 16 : 56);
                AddText(row.Cells[1].AddParagraph(), receipt.Totals[i].Item2, thermal ? 14 : 32);
            }
        }
        /// <summary>
        /// Draws a dashed separator as a 2 pt paragraph with a bottom border. KeepWithNext stops a
        /// rule from ending a page on its own.
        /// </summary>
        static void Rule(Section section)
        {
            Paragraph p = section.AddParagraph();
            p.Format.Font.Size = 2;
            p.Format.Borders.Bottom.Width = Unit.FromPoint(.6);
            p.Format.Borders.Bottom.Style = BorderStyle.DashSmallGap;
            p.Format.SpaceBefore = Unit.FromPoint(3);
            p.Format.SpaceAfter = Unit.FromPoint(4);
            p.Format.KeepWithNext = true;
        }
        /// <summary>
        /// Splits any run of non-whitespace longer than maximumRun into chunks joined by newlines,
        /// then turns every newline into a line break. For example, with maximumRun 4, "ABCDEFGHIJ"
        /// matches \S{5,} and (10+3)/4 = 3 chunks give ABCD, EFGH and IJ. Null text adds an empty
        /// run.
        /// </summary>
        static Paragraph AddText(Paragraph p, string text, int maximumRun)
        {
            string[] paragraphs = Regex.Replace(text ?? "", @"\S{" + (maximumRun + 1) + ",}", m => string.Join("\n", Enumerable.Range(0, (m.Length + maximumRun - 1) / maximumRun).Select(i => m.Value.Substring(i * maximumRun, Math.Min(maximumRun, m.Length - i * maximumRun))))).Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < paragraphs.Length; i++)
            {
                if (i > 0) p.AddLineBreak();
                p.AddText(paragraphs[i]);
            }
            return p;
        }
        /// <summary>
        /// Wraps a prepared renderer as a WPF paginator. Every page is reported at the first page's
        /// size plus the x/y offset, and the PageSize setter ignores assignments.
        /// </summary>
        internal sealed class Pages : System.Windows.Documents.DocumentPaginator
        {
            readonly DocumentRenderer renderer;
            readonly bool thermal;
            readonly bool printing;
            readonly double x, y;
            readonly System.Windows.Size size;
            public Pages(DocumentRenderer renderer, bool thermal, double x, double y, bool printing)
            {
                this.renderer = renderer;
                this.thermal = thermal;
                this.x = x;
                this.y = y;
                this.printing = printing;
                var firstPage = renderer.FormattedDocument.GetPageInfo(1);
                // Converts points to WPF units at 96/72 and adds the offset, so the reported size
                // includes the margin the image is shifted by.
                size = new System.Windows.Size(firstPage.Width.Point * 96 / 72 + x, firstPage.Height.Point * 96 / 72 + y);
            }
            public override bool IsPageCountValid => true;
            public override int PageCount => renderer.FormattedDocument.PageCount;
            public override System.Windows.Documents.IDocumentPaginatorSource Source => null;
            public override System.Windows.Size PageSize { get => size; set { } }
            /// <summary>
            /// Picks the raster dpi: 203 for thermal printing, 240 for A4 printing, and 144 when
            /// not printing.
            /// </summary>
            public override System.Windows.Documents.DocumentPage GetPage(int pageNumber) { return RenderPage(pageNumber, printing ? (thermal ? 203 : 240) : 144); }
            public System.Windows.Media.DrawingImage PreviewImage(int pageNumber, int dpi)
            {
                // Freezing the DrawingImage makes it read-only, so WPF can use it from other
                // threads.
                var image = new System.Windows.Media.DrawingImage(((System.Windows.Media.DrawingVisual)RenderPage(pageNumber, dpi).Visual).Drawing);
                image.Freeze();
                return image;
            }
            System.Windows.Documents.DocumentPage RenderPage(int pageNumber, int dpi)
            {
                // pageNumber is zero-based as WPF expects, while MigraDoc numbers pages from 1;
                // out-of-range requests get the Missing page.
                if (pageNumber < 0 || pageNumber >= PageCount) return System.Windows.Documents.DocumentPage.Missing;
                int page = pageNumber + 1;
                PageInfo info = renderer.FormattedDocument.GetPageInfo(page);
                double height = info.Height.Point;
                if (thermal)
                {
                    var blocks = renderer.FormattedDocument.GetRenderInfos(page);
                    // Trims thermal pages to 12 pt below the lowest rendered block, never taller
                    // than the page; e.g. content ending at 400 pt on a 652 pt page yields 412 pt,
                    // so the roll is not fed blank paper.
                    if (blocks.Length > 0) height = Math.Min(height, blocks.Max(delegate (RenderInfo block) { return block.LayoutInfo.ContentArea.Y.Point + block.LayoutInfo.ContentArea.Height.Point; }) + 12);
                }
                double pageWidth = info.Width.Point;
                // Pixel size is points × dpi / 72, rounded up; a 58 mm (164.4 pt) page at 203 dpi
                // is 464 pixels wide.
                using (var bitmap = new System.Drawing.Bitmap((int)Math.Ceiling(pageWidth * dpi / 72), (int)Math.Ceiling(height * dpi / 72), System.Drawing.Imaging.PixelFormat.Format32bppPArgb))
                {
                    bitmap.SetResolution(dpi, dpi);
                    using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                    {
                        graphics.Clear(System.Drawing.Color.White);
                        // Thermal printing renders text at one bit per pixel; all other output
                        // uses antialiasing.
                        graphics.TextRenderingHint = thermal && printing ? System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit : System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                        using (var xGraphics = XGraphics.FromGraphics(graphics, new XSize(pageWidth, height)))
                        {
                            // MigraDoc draws in points, so scaling by dpi/72 maps its output onto
                            // bitmap pixels.
                            xGraphics.ScaleTransform(dpi / 72D);
                            renderer.RenderPage(xGraphics, page);
                        }
                    }
                    var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, bitmap.PixelFormat);
                    try
                    {
                        // The bitmap's premultiplied 32-bit ARGB format has the same byte layout
                        // as Pbgra32, so the locked scan lines can be used directly with the
                        // bitmap's own stride.
                        var source = System.Windows.Media.Imaging.BitmapSource.Create(bitmap.Width, bitmap.Height, dpi, dpi, System.Windows.Media.PixelFormats.Pbgra32, null, data.Scan0, data.Stride * bitmap.Height, data.Stride);
                        source.Freeze();
                        var visual = new System.Windows.Media.DrawingVisual();
                        // The image is drawn at the x/y offset with its size converted back to WPF
                        // units, so the dpi changes sharpness but not the displayed size.
                        var bounds = new System.Windows.Rect(x, y, pageWidth * 96 / 72, height * 96 / 72);
                        using (var context = visual.RenderOpen()) context.DrawImage(source, bounds);
                        // The page size is measured to the bounds' right and bottom edges, so it
                        // includes the offset.
                        return new System.Windows.Documents.DocumentPage(visual, new System.Windows.Size(bounds.Right, bounds.Bottom), bounds, bounds);
                    }
                    finally { bitmap.UnlockBits(data); }
                }
            }
        }
    }
}
