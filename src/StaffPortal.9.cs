/*
 * Builds the sales invoice history page as part of StaffPortal, plus the receipt output and
 * settlement report helpers it shares. SalesInvoices creates filter controls, a paged DataGrid and
 * a receipt preview, and its local functions all share captured state: the filtered matches, the
 * set of checked invoice ids, the page offset and size, and the filter values last applied.
 * Filters copies the control values, reloads sale records from the register, applies Matches and a
 * fixed sort, and then Page draws the current slice and the pager. Every command compares the
 * register captured when the page opened with the current one, both before acting and after each
 * await. The settlement helpers gather sales that no settlement lists yet, take a snapshot of
 * their totals, and lay that snapshot out as a receipt-style report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Newtonsoft.Json.Linq;

namespace RenteRo.External
{
    public partial class StaffPortal
    {
        /// <summary>
        /// Adds a label box and then a value TextBlock to parent, in that order, and returns the
        /// value block; the label block comes back through the out parameter so the caller can set
        /// its text. A highlighted label gets a coloured pill background, and a plain one is dimmed
        /// to 85% opacity instead.
        /// </summary>
        static TextBlock Figure(Panel parent, bool highlight, out TextBlock label)
        {
            label = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center
            };
            var labelBox = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(10, 3, 10, 3),
                Margin = new Thickness(0, 10, 0, 2),
                Child = label
            };
            if (highlight)
            {
                labelBox.Background = DeskPalette.Brush("#FFC83D");
                label.Foreground = DeskPalette.Brush("#5A3B00");
                PillRadius.Keep(labelBox);
            }
            else
            {
                label.Opacity = .85;
            }
            var value = new TextBlock
            {
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center
            };
            TextFeatures.FontFeatures(value);
            parent.Children.Add(labelBox);
            parent.Children.Add(value);
            return value;
        }

        /// <summary>
        /// Builds a row template with two buttons whose captions bind to EditText and DeleteText on
        /// the row's data context. No click handlers are attached here, so the Tag strings "edit"
        /// and "delete" are the only thing that tells the two buttons apart.
        /// </summary>
        DataTemplate RowActions()
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var edit = new FrameworkElementFactory(typeof(Button));
            edit.SetBinding(ContentControl.ContentProperty, new System.Windows.Data.Binding("EditText"));
            edit.SetValue(Button.TagProperty, "edit");
            edit.SetValue(MinHeightProperty, 30.0);
            edit.SetValue(PaddingProperty, new Thickness(12, 4, 12, 4));
            edit.SetValue(FontSizeProperty, 12.0);
            edit.SetValue(MarginProperty, new Thickness(0, 4, 6, 4));
            var delete = new FrameworkElementFactory(typeof(Button));
            delete.SetBinding(ContentControl.ContentProperty, new System.Windows.Data.Binding("DeleteText"));
            delete.SetValue(Button.TagProperty, "delete");
            delete.SetValue(MinHeightProperty, 30.0);
            delete.SetValue(PaddingProperty, new Thickness(12, 4, 12, 4));
            delete.SetValue(FontSizeProperty, 12.0);
            delete.SetValue(MarginProperty, new Thickness(0, 4, 0, 4));
            // Resource references are dynamic, so the delete colours follow later changes to
            // DeskDangerSoft and DeskDangerInk.
            delete.SetResourceReference(BackgroundProperty, "DeskDangerSoft");
            delete.SetResourceReference(ForegroundProperty, "DeskDangerInk");
            panel.AppendChild(edit);
            panel.AppendChild(delete);
            return new DataTemplate { VisualTree = panel };
        }

        /// <summary>
        /// Refills box with a leading "—" entry, followed by the enabled products sorted by
        /// RecordName, each carrying its JObject in Tag. It selects the product whose Id equals
        /// initial; if several match, the last one added wins.
        /// </summary>
        static void PopulateSaleProducts(
            ComboBox box,
            List<JObject> data,
            string initial)
        {
            box.Items.Clear();
            box.Items.Add(new ComboBoxItem { Content = "—" });
            // A product is left out only when "enabled" is explicitly false; a missing or null
            // flag converts to null and the product is kept.
            foreach (var product in data.Where(
                    row => (bool?)Body(row)["enabled"] != false)
                .OrderBy(RecordName))
            {
                var item = new ComboBoxItem { Tag = product, Content = RecordName(product) };
                box.Items.Add(item);
                if (Id(product) == initial) box.SelectedItem = item;
            }
            // After Clear the index is -1, so when initial matches nothing, including when it is
            // null, the "—" entry at index 0 is selected.
            if (box.SelectedIndex < 0) box.SelectedIndex = 0;
        }

        /// <summary>
        /// Prints the receipts or saves them as one PDF. It returns early for an empty list, a
        /// closed window or a replaced register. Receipts are rendered only when needed, so on the
        /// PDF path they are built after the save dialog has been confirmed and everything has been
        /// checked again.
        /// </summary>
        async Task OutputSalesInvoices(
            IReadOnlyList<SalesInvoiceRecord> invoices,
            JObject store,
            RegisterStorage source,
            string format)
        {
            RequirePermission("invoicePrint");
            if (invoices.Count == 0 || closed || !ReferenceEquals(source, register))
                return;
            SalesReceipt[] Receipts() => invoices
                .Select(record => RenderableReceipt(record, store, source))
                .ToArray();
            // The format print58 goes to a thermal printer. Any other format except pdf, printA4
            // included, is printed as a non-thermal page.
            if (format != "pdf")
            {
                PrintSalesReceipts(Receipts(), format == "print58");
                return;
            }
            // The suggested file name is the sale history title, a space, and the local time
            // formatted as yyyyMMdd-HHmmss with the invariant culture.
            var saveDialog = PdfSaveDialog(
                T("saleHistory") + " " +
                DateTime.Now.ToString(
                    "yyyyMMdd-HHmmss",
                    CultureInfo.InvariantCulture) +
                ".pdf");
            if (saveDialog.ShowDialog(this) != true ||
                closed || !ReferenceEquals(source, register))
                return;
            // Receipts are built here on the calling thread, and only the pagination and file save
            // run on a worker thread.
            var pages = Receipts();
            await Task.Run(() => PdfOutput.Save(
                saveDialog.FileName, SalesReceiptLayout.PaginateBatch(
                    pages, false, PdfOutput.Width,
                    PdfOutput.Height)));
        }

        /// <summary>
        /// Renders one invoice, giving it a product version lookup backed by the register. When
        /// source is null, that lookup returns null.
        /// </summary>
        SalesReceipt RenderableReceipt(SalesInvoiceRecord record, JObject store, RegisterStorage source) =>
            record.Receipt(
                store,
                T,
                Rm,
                DisplayCulture,
                version => source?.RecordVersion("product", version));

        /// <summary>
        /// Returns without printing when no printer is chosen. Only thermal output is offset by the
        /// printable area's origin, while page output starts at 0,0. The size comes from the
        /// printable area when the queue reports one, and from the dialog otherwise. With
        /// batchTitle set, everything goes out as one job; otherwise each receipt becomes its own
        /// job named by its Title.
        /// </summary>
        void PrintSalesReceipts(
            IEnumerable<SalesReceipt> receipts,
            bool thermal,
            double rollMillimetres = 58,
            string batchTitle = null)
        {
            var dialog = ChooseReceiptPrinter(thermal, rollMillimetres);
            if (dialog == null) return;
            var area = dialog.PrintQueue?.GetPrintCapabilities(dialog.PrintTicket).PageImageableArea;
            var originX = thermal ? area?.OriginWidth ?? 0 : 0;
            var originY = thermal ? area?.OriginHeight ?? 0 : 0;
            var width = area?.ExtentWidth ?? dialog.PrintableAreaWidth;
            var height = area?.ExtentHeight ?? dialog.PrintableAreaHeight;
            if (batchTitle != null)
            {
                dialog.PrintDocument(
                    SalesReceiptLayout.PaginateBatch(
                        receipts.ToArray(), thermal, width, height,
                        originX, originY, true, rollMillimetres),
                    batchTitle);
                return;
            }
            foreach (var receipt in receipts)
                dialog.PrintDocument(
                    SalesReceiptLayout.Paginate(
                        receipt, thermal, width, height,
                        originX, originY, true, rollMillimetres),
                    receipt.Title);
        }

        /// <summary>
        /// Builds a select column like the one on the invoice page, except that the checkbox is
        /// never disabled per row, it is not centred vertically, and sorting is turned off.
        /// </summary>
        DataGridTemplateColumn RegisterSelectionColumn()
        {
            var check = new FrameworkElementFactory(typeof(CheckBox));
            check.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            check.SetValue(AutomationProperties.NameProperty, T("select"));
            check.SetBinding(
                ToggleButton.IsCheckedProperty,
                new System.Windows.Data.Binding("Checked")
                {
                    Mode = System.Windows.Data.BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });
            return new DataGridTemplateColumn
            {
                Header = T("select"),
                MinWidth = 56,
                Width = DataGridLength.SizeToHeader,
                CanUserSort = false,
                CellTemplate = new DataTemplate { VisualTree = check }
            };
        }

        /// <summary>
        /// Starts every SettlementMethods key at 0 and adds each sale's total to the key for its
        /// method. A sale with no method, or one outside SettlementMethods, adds nothing. For
        /// example, if the methods include cash and qr, cash sales of 500 and 300 and a qr sale of
        /// 200 give cash 800 and qr 200.
        /// </summary>
        static JObject SettlementAmounts(IEnumerable<JObject> sales)
        {
            var amounts = new JObject(SettlementMethods.Select(method => new JProperty(method, 0L)));
            foreach (var sale in sales)
            {
                var body = Body(sale);
                var method = (string)body["method"];
                if (method != null && amounts[method] != null)
                    amounts[method] = (long)amounts[method] + (long)body["total"];
            }
            return amounts;
        }

        /// <summary>
        /// Collects every receipt id listed by any settlement and returns the sales that are
        /// neither stock-voided nor already in that set.
        /// </summary>
        List<JObject> UnsettledSales(RegisterStorage db)
        {
            var closedIds = new HashSet<string>(db.Records("settlement")
                .SelectMany(row => Body(row)["receipts"].Values<string>()));
            return db.Records("sale")
                .Where(row => !StockVoid(row) && !closedIds.Contains(Id(row)))
                .ToList();
        }

        /// <summary>
        /// Sale times are sorted ascending, and the first and last are deep-cloned so the snapshot
        /// shares no tokens with the sale bodies. For an empty list, receipts is empty, total is 0
        /// and both times are null.
        /// </summary>
        static JObject SettlementSnapshot(IReadOnlyList<JObject> sales)
        {
            var times = sales.Select(row => Body(row)["at"])
                .OrderBy(at => (DateTimeOffset)at)
                .ToArray();
            return new JObject
            {
                ["receipts"] = new JArray(sales.Select(row => Id(row))),
                ["total"] = sales.Sum(row => (long)Body(row)["total"]),
                ["salesByMethod"] = SettlementAmounts(sales),
                ["firstSaleAt"] = times.FirstOrDefault()?.DeepClone(),
                ["lastSaleAt"] = times.LastOrDefault()?.DeepClone()
            };
        }

        /// <summary>
        /// Returns "—" when either end is missing or null, a single time when both ends are equal,
        /// and otherwise "first – last". Times are converted with MalaysiaTime and written in the
        /// "g" format of DisplayCulture.
        /// </summary>
        string SettlementPeriod(JObject body)
        {
            string DateText(DateTimeOffset at) =>
                CustomerLedger.MalaysiaTime(at).ToString("g", DisplayCulture);
            var firstToken = body["firstSaleAt"];
            var lastToken = body["lastSaleAt"];
            if (firstToken == null || firstToken.Type == JTokenType.Null ||
                lastToken == null || lastToken.Type == JTokenType.Null)
                return "—";
            var firstAt = (DateTimeOffset)firstToken;
            var lastAt = (DateTimeOffset)lastToken;
            return firstAt == lastAt
                ? DateText(firstAt)
                : DateText(firstAt) + " – " + DateText(lastAt);
        }

        /// <summary>
        /// Lays out a settlement as a receipt. With no closing record, it is titled as an open
        /// report and has no receipt number or closing time. Without salesByMethod, the per-method
        /// rows are replaced by an unavailable note in the details.
        /// </summary>
        SalesReceipt SettlementDocument(JObject body, JObject closing)
        {
            var title = T(closing == null ? "settlementOpenReport" : "settlement");
            var details = new List<(string, string)>();
            if (closing != null)
            {
                details.Add((T("receiptNumber"), SalesInvoiceRecord.DisplayNumber(null, Id(closing))));
                details.Add((T("settlementClosedAt"),
                    CustomerLedger.Time(closing).ToString("g", DisplayCulture)));
            }
            details.Add((T("settlementSalesPeriod"), SettlementPeriod(body)));
            details.Add((T("settlementReceipts"),
                ((JArray)body["receipts"]).Count.ToString("N0", DisplayCulture)));
            var totals = new List<(string, string)>();
            var byMethod = body["salesByMethod"] as JObject;
            if (byMethod != null)
            {
                foreach (var method in SettlementMethods)
                    totals.Add((T(method), Rm((long)byMethod[method])));
            }
            else
            {
                details.Add((T("settlementByMethod"), T("settlementUnavailable")));
            }
            // methodRows is the number of per-method rows. It is counted before the total and the
            // cash lines are added, and then passed to SalesReceipt.
            var methodRows = totals.Count;
            totals.Add((T("settlementTotalSales"), Rm((long)body["total"])));
            if (closing != null)
            {
                // The cash difference is the counted cash minus the cash sales, and it appears
                // only when both are known. For example, 10000 counted against 9500 in cash sales
                // gives 500.
                var counted = (long?)body["countedCash"];
                totals.Add((T("settlementCountedCash"),
                    counted.HasValue ? Rm(counted.Value) : T("settlementUnavailable")));
                if (counted.HasValue && byMethod != null)
                    totals.Add((T("settlementCashDifference"),
                        Rm(counted.Value - (long)byMethod["cash"])));
            }
            return new SalesReceipt(
                SalesInvoiceRecord.StoreHeader((JObject)shop, T, title),
                details.ToArray(),
                Array.Empty<string[]>(),
                totals.ToArray(),
                methodRows,
                Array.Empty<string>(),
                title,
                null,
                null,
                false,
                false);
        }
    }
}
