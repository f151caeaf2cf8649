/*
 * Checks the sale record built from a JSON register row, and the PDF writers for receipts,
 * delivery notes and payslips. The record tests use one fixed sale whose money is in sen and whose
 * quantities are in thousandths of a unit. From it they read totals, the Malaysia date, filter
 * matches and receipt text. Each PDF test instance gets its own temporary folder and installs the
 * Liberation font resolver before any layout. Every saved file is then checked by its header and
 * its page count.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MigraDoc.DocumentObjectModel;
using Newtonsoft.Json.Linq;
using RenteRo.External;
using Xunit;

namespace RenteRo.Tests
{
    public sealed class SalesInvoiceRecordTests
    {
        /// <summary>
        /// An entity in the 32-hex-digit form, which DisplayNumber shortens to 12 characters when
        /// no reference is given.
        /// </summary>
        static readonly string Entity = "0123456789abcdef0123456789abcdef";

        /// <summary>
        /// The default sale has 2 of Gula at 301 sen and 1.5 kg of Beras at 265 sen marked MyKasih,
        /// with a stored total of 1000, rounding of -2, and 2000 paid in cash for 1000 change. A
        /// passed body replaces all of this, so tests can drop fields to reach the fallbacks.
        /// </summary>
        static SalesInvoiceRecord Sale(JObject body = null) => new SalesInvoiceRecord(new JObject
        {
            ["entity"] = Entity, ["actor"] = 4,
            ["body"] = body ?? new JObject
            {
                ["at"] = "2026-03-01T20:30:00Z", ["method"] = "cash", ["partyName"] = "Kedai Ali", ["buyerId"] = "B77",
                ["rounding"] = -2, ["total"] = 1000, ["tendered"] = 2000, ["change"] = 1000,
                ["lines"] = new JArray(
                    new JObject { ["name"] = "Gula", ["qty"] = 2000, ["price"] = 301 },
                    new JObject { ["name"] = "Beras", ["qty"] = 1500, ["price"] = 265, ["saleUnit"] = "kg", ["myKasih"] = true })
            }
        });

        [Fact]
        public void DisplayNumberKeepsAReferenceAndShortensAGuid()
        {
            // A real reference is shown as it stands.
            Assert.Equal("INV-9", SalesInvoiceRecord.DisplayNumber("INV-9", Entity));
            // With no reference the entity becomes a 12-character number. Passing the entity
            // itself in upper case as the reference gives the same number, so a reference equal to
            // the entity counts as none.
            var number = SalesInvoiceRecord.DisplayNumber(null, Entity);
            Assert.Equal(12, number.Length);
            Assert.Equal(number, SalesInvoiceRecord.DisplayNumber(Entity.ToUpperInvariant(), Entity));
            // The short form uses none of the letters I, L, O or U.
            Assert.DoesNotContain(number, c => "ILOU".IndexOf(c) >= 0);
            // An entity that is not in hex form is shown whole.
            Assert.Equal("plain-id", SalesInvoiceRecord.DisplayNumber("", "plain-id"));
        }

        [Fact]
        public void TotalsAndTheMalaysiaDateComeFromTheBody()
        {
            var sale = Sale();
            // Each line is qty × price / 1000: 2000 × 301 / 1000 = 602, and 1500 × 265 / 1000 =
            // 397.5, which comes out as 398.
            Assert.Equal(602 + 398, sale.Subtotal);
            Assert.Equal(1000, sale.Total);
            // 20:30 UTC on 1 March is 04:30 on 2 March at UTC+8.
            Assert.Equal(new DateTime(2026, 3, 2, 4, 30, 0), sale.Date);
            Assert.True(sale.HasMyKasihItems);
            // Without a stored total, the total comes from the lines: 1000 × 250 / 1000 = 250.
            Assert.Equal(250, Sale(new JObject { ["lines"] = new JArray(new JObject { ["qty"] = 1000, ["price"] = 250 }) }).Total);
            // A body with no time gives no date rather than a default one.
            Assert.Null(Sale(new JObject()).Date);
        }

        [Fact]
        public void MatchesAppliesEveryFilterAndSearchesNumberCustomerBuyerAndItems()
        {
            var sale = Sale();
            // The arguments are a from date and a to date, both inclusive against the Malaysia
            // date, then the payment method matched regardless of case, the sale kind, the search
            // text, an exact total and a MyKasih-only flag.
            Assert.True(sale.Matches(new DateTime(2026, 3, 2), new DateTime(2026, 3, 2), "CASH", "sale", "", 1000, true));
            Assert.False(sale.Matches(new DateTime(2026, 3, 3), null, "", "", "", null, false));
            Assert.False(sale.Matches(null, new DateTime(2026, 3, 1), "", "", "", null, false));
            Assert.False(sale.Matches(null, null, "debt", "", "", null, false));
            Assert.False(sale.Matches(null, null, "", "wholesaleSale", "", null, false));
            // The total must match exactly, so 999 against 1000 fails.
            Assert.False(sale.Matches(null, null, "", "", "", 999, false));
            // Search ignores case and looks at the customer name, buyer id, item names and the
            // display number.
            foreach (var term in new[] { "kedai", "b77", "beras", sale.Number.Substring(0, 4) })
                Assert.True(sale.Matches(null, null, "", "", term, null, false), term);
            Assert.False(sale.Matches(null, null, "", "", "kopi", null, false));
            // With the MyKasih flag set, a sale with no lines has no MyKasih items and is left
            // out.
            Assert.False(Sale(new JObject { ["lines"] = new JArray() }).Matches(null, null, "", "", "", null, true));
        }

        [Fact]
        public void ReceiptLinesListTheShopTheItemsAndTheOptionalAmounts()
        {
            var shop = new JObject { ["store_name"] = "Kedai Runcit", ["phone"] = "03-1234" };
            // Labels come back as [key] and cents as plain decimals, so each expected line can be
            // written out in full.
            var lines = Sale().ReceiptLines(shop, key => "[" + key + "]", cents => (cents / 100m).ToString("0.00", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            Assert.Equal("Kedai Runcit", lines[0]);
            Assert.Equal("03-1234", lines[1]);
            Assert.Contains("[saleCashier] · #4", lines);
            // The weighed line prints its quantity, the unit price and the line amount, rounded as
            // in Subtotal.
            Assert.Contains("1.5 kg × 2.65 = 3.98", lines);
            // The -2 sen rounding shows as -0.02, and the 1000 sen change shows as 10.00.
            Assert.Contains("[rounding] · -0.02", lines);
            Assert.Contains("[changeDue] · 10.00", lines);
            // The body stores no loyalty points, and no loyalty line is printed.
            Assert.DoesNotContain(lines, line => line.StartsWith("[loyaltyEarned]"));
        }
    }

    public sealed class PdfOutputTests : IDisposable
    {
        /// <summary>
        /// Each test instance writes into its own temporary folder, which Dispose removes. A folder
        /// that cannot be deleted is left behind rather than failing the test.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "pdf-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Install sets the resolver only when none is set yet, so running it from every
        /// constructor is harmless.
        /// </summary>
        public PdfOutputTests() { LinuxFonts.Install(); Directory.CreateDirectory(folder); }
        public void Dispose() { try { Directory.Delete(folder, true); } catch (IOException) { } }


        static void AssertPdf(string path, int pages)
        {
            // A PDF file starts with the ASCII bytes %PDF. Opening it again with PdfSharp checks
            // that it parses and gives its page count.
            Assert.Equal("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 4));
            using (var document = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
                Assert.Equal(pages, document.PageCount);
        }

        /// <summary>
        /// Builds a one-item receipt whose seven item columns line up with the seven headings; only
        /// the receipt number changes between calls.
        /// </summary>
        static SalesReceipt Receipt(string number) => new SalesReceipt(
            new[] { "Kedai Runcit", "03-1234" }, new[] { ("Receipt", number), ("Date", "1/3/2026") },
            new[] { new[] { "Gula", "955001", "2", "3.01", "0.00", "3.01", "6.02" } },
            new[] { ("Subtotal", "RM 6.02"), ("Total", "RM 6.00") }, 1,
            new[] { "Item", "Barcode", "Qty", "Normal", "Discount", "Net", "Total" }, "Receipt", "Thank you, {0}");

        [Fact]
        public void SalesReceiptLayoutSavesEveryReceiptOnItsOwnPage()
        {
            var path = Path.Combine(folder, "receipts.pdf");
            SalesReceiptLayout.SavePdf(new[] { Receipt("A1"), Receipt("A2"), Receipt("A3") }, path);
            AssertPdf(path, 3);
            // Saving again replaces the file and leaves no temporary file beside it.
            SalesReceiptLayout.SavePdf(new[] { Receipt("B1") }, path);
            // A page count of 1 shows the three-page file was replaced, not added to.
            AssertPdf(path, 1);
            Assert.Single(Directory.GetFiles(folder));
        }

        [Fact]
        public void ADeliveryNoteListsTheSoldLinesAndOnlyTheGivenDetailsAndPrintsWithSignatures()
        {
            // The first line has no barcode of its own but names a version. The second has an
            // empty name and its own barcode.
            var sale = new SalesInvoiceRecord(new JObject
            {
                ["entity"] = "sale-1",
                ["body"] = new JObject { ["reference"] = "INV-7", ["lines"] = new JArray(
                    new JObject { ["name"] = "Gula", ["qty"] = 2000, ["price"] = 301, ["version"] = "p1" },
                    new JObject { ["name"] = "", ["qty"] = 1500, ["price"] = 265, ["saleUnit"] = "kg", ["barcode"] = "B2" }) }
            });
            // The last argument looks up a product version: p1 gives barcode 955001 and anything
            // else gives null. The whitespace-only address is expected to be dropped.
            var note = DeliveryOrder.Document(sale, new JObject { ["store_name"] = "Kedai Runcit" },
                new JObject { ["date"] = "2026-03-02", ["recipient"] = "Siti", ["address"] = " " },
                key => "[" + key + "]", CultureInfo.InvariantCulture, version => version == "p1" ? new JObject { ["body"] = new JObject { ["barcode"] = "955001" } } : null);
            Assert.Equal("DO-INV-7", DeliveryOrder.Number(sale));
            // An item row holds position, name, barcode and quantity. Here the barcode comes from
            // the version lookup, and 2000 thousandths prints as 2.
            Assert.Equal(new[] { "1", "Gula", "955001", "2" }, note.Items[0]);
            // An empty name shows as a dash, and the line's own barcode is used.
            Assert.Equal(new[] { "2", "—", "B2", "1.5 kg" }, note.Items[1]);
            // The number and source come first, then the date and recipient; the blank address
            // gets no row.
            Assert.Equal(new[] { "[deliveryNumber]", "[deliverySource]", "[deliveryDateLabel]", "[deliveryRecipient]" }, note.Details.Select(detail => detail.Label));
            Assert.Equal(2, note.Signatures.Length);
            var path = Path.Combine(folder, "delivery.pdf");
            SalesReceiptLayout.SavePdf(new[] { note }, path);
            AssertPdf(path, 1);
        }

        [Fact]
        public void PayslipPdfWritesASlipAndTextPages()
        {
            var slip = Path.Combine(folder, "slip.pdf");
            // Create builds the slip from a title, header lines, labelled fields, sections of
            // amounts, the net pay and the signature labels.
            var document = PayslipPdf.Create("Payslip March 2026", new[] { "Kedai Runcit", "Jalan 1" },
                new System.Collections.Generic.List<(string, string)> { ("Name", "Siti"), ("Month", "2026-03"), ("Position", "Cashier") },
                new[] { ("Earnings", new System.Collections.Generic.List<(string, string)> { ("Basic", "RM 1,800.00"), ("Overtime", "RM 120.00") }) },
                "RM 1,920.00", new[] { "Employer", "Employee" }, "RM 0.00");
            PayslipPdf.SaveDocument(document, slip);
            AssertPdf(slip, 1);
            var pages = Path.Combine(folder, "pages.pdf");
            // SavePages writes one page for each array of text lines.
            PayslipPdf.SavePages(new[] { new[] { "Kedai Runcit", "line" }, new[] { "Kedai Runcit", "more" } }, pages, "Payslips");
            AssertPdf(pages, 2);
        }
    }
}
