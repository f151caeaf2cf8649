/*
 * Builds A4 PDFs with MigraDoc. Create lays out one payslip document. SavePages turns each array
 * of text lines into its own page section and hands the result to SaveDocument. SaveDocument
 * renders to a temporary file beside the target before swapping it in, so a render that fails
 * leaves any existing target untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;

namespace RenteRo.External;

internal static class PayslipPdf
{
  internal static Document Create(string title, string[] company,
    List<(string Label, string Value)> info,
    (string Heading, List<(string Label, string Value)> Rows)[] sections,
    string amount, string[] signatures, string balance)
  {
    Document document = new();
    document.Info.Title = title;
    Style normal = document.Styles["Normal"];
    // The named font is used only when the title has a character at or above U+3000 and a font of
    // that name is installed; otherwise the fallback applies.
    normal.Font.Name = title.Any(character => character >= '\u3000') &&
      System.Drawing.FontFamily.Families.Any(family => family.Name == "Microsoft YaHei")
        ? "Microsoft YaHei"
        : "Segoe UI";
    normal.Font.Size = 10;
    Section section = document.AddSection();
    section.PageSetup.PageFormat = PageFormat.A4;
    section.PageSetup.LeftMargin = section.PageSetup.RightMargin = Unit.FromMillimeter(18);
    section.PageSetup.TopMargin = section.PageSetup.BottomMargin = Unit.FromMillimeter(17);
    // The first company line becomes the 18 pt bold name, and later lines stay at 10 pt.
    for (int i = 0; i < company.Length; i++)
    {
      Paragraph paragraph = section.AddParagraph(company[i]);
      paragraph.Format.Alignment = ParagraphAlignment.Center;
      paragraph.Format.SpaceAfter = Unit.FromPoint(3);
      paragraph.Format.Font.Size = i == 0 ? 18 : 10;
      paragraph.Format.Font.Bold = i == 0;
    }
    Paragraph heading = section.AddParagraph(title);
    heading.Format.Alignment = ParagraphAlignment.Center;
    heading.Format.Font.Size = 14;
    heading.Format.Font.Bold = true;
    heading.Format.SpaceBefore = Unit.FromPoint(11);
    heading.Format.SpaceAfter = Unit.FromPoint(14);
    Table infoTable = section.AddTable();
    // Two 87 mm columns fill the 174 mm text width, which is A4's 210 mm less two 18 mm margins.
    infoTable.AddColumn(Unit.FromMillimeter(87));
    infoTable.AddColumn(Unit.FromMillimeter(87));
    // Info entries fill each row in pairs, left then right; with an odd count, the last row's
    // right cell stays empty.
    for (int index = 0; index < info.Count; index += 2)
    {
      Row row = infoTable.AddRow();
      for (int column = 0; column < 2 && index + column < info.Count; column++)
      {
        (string label, string value) = info[index + column];
        Paragraph paragraph = row.Cells[column].AddParagraph();
        paragraph.Format.SpaceAfter = Unit.FromPoint(4);
        paragraph.AddFormattedText(label + "  ", TextFormat.Bold);
        paragraph.AddText(value ?? "");
      }
    }
    foreach ((string sectionHeading, List<(string Label, string Value)> rows) in sections)
    {
      Paragraph title2 = section.AddParagraph();
      title2.Format.Font.Size = 11;
      title2.Format.KeepWithNext = true;
      Table table = section.AddTable();
      table.Borders.Width = Unit.FromPoint(0.5);
      table.Borders.Color = Color.FromRgb(94, 100, 107);
      table.TopPadding = table.BottomPadding = Unit.FromPoint(5);
      table.AddColumn(Unit.FromMillimeter(133));
      table.AddColumn(Unit.FromMillimeter(41));
      Row header = table.AddRow();
      // HeadingFormat repeats this row on each page the table continues onto; the right header
      // cell shows amount for every section.
      header.HeadingFormat = true;
      header.Format.Font.Bold = true;
      header.Shading.Color = Color.FromRgb(230, 233, 237);
      header.Cells[0].AddParagraph(sectionHeading);
      header.Cells[1].AddParagraph(amount).Format.Alignment = ParagraphAlignment.Right;
      for (int index = 0; index < rows.Count; index++)
      {
        (string label, string value) = rows[index];
        Row row = table.AddRow();
        row.Cells[0].AddParagraph(label);
        row.Cells[1].AddParagraph(value).Format.Alignment = ParagraphAlignment.Right;
        // Each section's last row is bolded and shaded; an empty rows list adds no such row.
        if (index == rows.Count - 1)
        {
          row.Format.Font.Bold = true;
          row.Shading.Color = Color.FromRgb(239, 242, 245);
        }
      }
    }
    if (balance != null)
      section.AddParagraph(balance).Format.SpaceBefore = Unit.FromPoint(9);
    Table signatureTable = section.AddTable();
    signatureTable.AddColumn(Unit.FromMillimeter(72));
    signatureTable.AddColumn(Unit.FromMillimeter(30));
    signatureTable.AddColumn(Unit.FromMillimeter(72));
    Row signature = signatureTable.AddRow();
    // Signatures go in columns 0 and 2 around a 30 mm gap, so the array needs at least two
    // entries; the top border above 38 pt of space draws the signing line.
    for (int index = 0; index < 2; index++)
    {
      Paragraph paragraph = signature.Cells[index * 2].AddParagraph(signatures[index]);
      paragraph.Format.SpaceBefore = Unit.FromPoint(38);
      paragraph.Format.Borders.Top.Width = Unit.FromPoint(0.6);
      paragraph.Format.SpaceAfter = Unit.FromPoint(4);
      paragraph.Format.Alignment = ParagraphAlignment.Center;
    }
    return document;
  }

  public static void Save(string[] lines, string target) =>
    SavePages(new[] { lines }, target, "JALROLIA · Payslip");

  public static void SavePages(IReadOnlyList<string[]> pages, string target, string title)
  {
    Document document = new();
    document.Info.Title = title;
    Style normal = document.Styles["Normal"];
    // The check spans every line of every page, so one such character anywhere switches the whole
    // document's font.
    normal.Font.Name = pages.SelectMany(lines => lines).Any(line => line.Any(character => character >= '\u3000')) &&
      System.Drawing.FontFamily.Families.Any(font => font.Name == "Microsoft YaHei") ? "Microsoft YaHei" : "Segoe UI";
    normal.Font.Size = 11;
    normal.ParagraphFormat.SpaceAfter = Unit.FromPoint(7);
    foreach (string[] lines in pages)
    {
      Section section = document.AddSection();
      section.PageSetup.PageFormat = PageFormat.A4;
      // Each page array becomes a section that starts on a new page; its footer shows the page
      // number then the total, e.g. 2 / 5.
      section.PageSetup.SectionStart = BreakType.BreakNextPage;
      section.PageSetup.LeftMargin = section.PageSetup.RightMargin = Unit.FromMillimeter(17);
      section.PageSetup.TopMargin = section.PageSetup.BottomMargin = Unit.FromMillimeter(17);
      Paragraph footer = section.Footers.Primary.AddParagraph();
      footer.Format.Alignment = ParagraphAlignment.Right;
      footer.AddPageField();
      footer.AddText(" / ");
      footer.AddNumPagesField();
      // The first line of each page is its 21 pt bold heading, so every page array must be
      // non-empty.
      Paragraph companyName = section.AddParagraph(lines[0]);
      companyName.Format.Font.Size = 21;
      companyName.Format.Font.Bold = true;
      foreach (string line in lines.Skip(1))
        section.AddParagraph(line);
    }
    SaveDocument(document, target);
  }

  /// Render beside the destination, then replace only after a complete successful PDF write.
  internal static void SaveDocument(Document document, string target)
  {
    // The random name avoids clashing with other saves, and keeping the same directory keeps the
    // replace or move within one volume.
    string stable = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(target))!, ".jalrolia-" + Guid.NewGuid().ToString("N") + ".pdf");
    // The outer finally removes the temporary file if any step fails; after a successful move or
    // replace it no longer exists.
    try
    {
      PdfDocumentRenderer renderer = new() { Document = document };
      try { renderer.RenderDocument(); renderer.Save(stable); } finally { renderer.PdfDocument?.Dispose(); }
      // File.Replace gets no backup path, so the old target is not kept.
      if (File.Exists(target)) File.Replace(stable, target, null); else File.Move(stable, target);
    }
    finally { if (File.Exists(stable)) File.Delete(stable); }
  }
}
