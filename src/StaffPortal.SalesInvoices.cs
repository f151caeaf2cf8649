/*
 * Builds the sales invoice history page as part of StaffPortal, plus the receipt output and
 * settlement helpers it shares. SalesInvoices creates a SalesInvoicesView (its state and handlers
 * live in StaffPortal.SaleShortcutsAndInvoiceBrowser.cs and StaffPortal.InvoiceAndSettlementViews.cs), lays out its filters, paged DataGrid, receipt
 * preview and commands, and wires them. OutputSalesInvoices prints or saves receipts rebuilt from
 * the register's current sales. The settlement helpers gather sales that no settlement lists yet,
 * take a snapshot of their totals and lay that snapshot out as a receipt-style report; Settlement
 * closes the shift with a cash count, and the history pages list and reprint the closings. The
 * delivery-note page and the plain-text receipt paginator are built here too.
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
        /// Opens the sales invoice history: it builds a SalesInvoicesView over the open register,
        /// lays out its filters, grid, pager, preview and commands, wires its handlers and loads
        /// the sales. Commands act on the grid's highlighted invoice or on the ticked ones.
        /// </summary>
        void SalesInvoices()
        {
            RequirePermission("invoiceView");
            DeskPage("saleHistory", Dashboard);
            Card.MaxWidth = 1720;
            Card.Margin = new Thickness(16, 16, 16, 18);
            var view = new SalesInvoicesView
            {
                portal = this, source = register, store = (JObject)shop.DeepClone(),
                selected = new HashSet<string>(StringComparer.Ordinal), pageSize = 10,
                matches = new List<SalesInvoiceRecord>(), filters = new WrapPanel()
            };
            Fields.Children.Add(view.filters);
            view.start = view.DateFilter("invoiceFrom");
            view.end = view.DateFilter("invoiceTo");
            view.method = view.ChoiceFilter("paymentMethod", 140, "invoiceAll", "cash", "qr", "transfer", "debt");
            view.kind = view.ChoiceFilter("saleType", 130, "invoiceAll", "sale", "wholesaleSale");
            view.query = view.TextFilter("invoiceSearch", 220);
            view.amount = view.TextFilter("invoiceExactAmount", 126);
            view.pageLength = new ComboBox { Style = (Style)FindResource("DeskSelect"), MinHeight = 37 };
            foreach (var size in new[] { 10, 20, 50, 100 })
                view.pageLength.Items.Add(size);
            view.pageLength.SelectedIndex = 0;
            view.AddFilter("invoicePageSize", view.pageLength, 125);
            view.myKasih = new CheckBox { Content = T("invoiceHasMyKasih"), Margin = new Thickness(0, 8, 0, 0) };
            view.AddFilter("myKasihLabel", view.myKasih, 175);

            var actions = new WrapPanel { Margin = new Thickness(0, 4, 0, 6) };
            Fields.Children.Add(actions);
            var footer = new WrapPanel { Margin = new Thickness(0, 6, 0, 4) };
            Fields.Children.Add(footer);
            // The preview sits beside the table until Resize stacks it under the table, and the
            // grid fills the window height left below it.
            view.layout = new Grid { ClipToBounds = true };
            view.layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.9, GridUnitType.Star) });
            view.layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            view.layout.RowDefinitions.Add(new RowDefinition());
            view.layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0) });
            Fields.Children.Add(view.layout);
            view.table = new DataGrid
            {
                IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
                CanUserSortColumns = false, CanUserReorderColumns = false, HeadersVisibility = DataGridHeadersVisibility.Column,
                SelectionMode = DataGridSelectionMode.Single, SelectionUnit = DataGridSelectionUnit.FullRow,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal
            };
            view.table.SetResourceReference(Control.ForegroundProperty, "DeskInk");
            view.table.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "DeskStroke");
            AutomationProperties.SetName(view.table, T("saleHistory"));
            ScrollViewer.SetHorizontalScrollBarVisibility(view.table, ScrollBarVisibility.Auto);
            // The tick is enabled only on rows whose invoice can be selected (not voided).
            var tick = RegisterSelectionColumn();
            tick.CellTemplate.VisualTree.SetBinding(UIElement.IsEnabledProperty, new System.Windows.Data.Binding("CanSelect"));
            view.table.Columns.Add(tick);
            var headers = new[] { "receiptNumber", "invoiceDate", "paymentMethod", "saleType", "customer", "itemCount", "amount" };
            var widths = new[] { 108.0, 142, 102, 104, 110, 48, 89 };
            for (var column = 0; column < headers.Length; column++)
            {
                var cell = new System.Windows.Data.Binding("Cells[" + column + "]");
                var style = new Style(typeof(TextBlock));
                style.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("DeskInk")));
                style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
                style.Setters.Add(new Setter(ToolTipService.ToolTipProperty, cell));
                view.table.Columns.Add(new DataGridTextColumn
                {
                    Header = T(headers[column]), Binding = cell, ElementStyle = style,
                    MinWidth = widths[column], Width = new DataGridLength(1, DataGridLengthUnitType.Star)
                });
            }
            view.layout.Children.Add(view.table);
            view.preview = new SalesReceiptPreview(T, false);
            view.previewTitle = DeskParts.Text(15, true, "DeskInk");
            view.previewTitle.Margin = new Thickness(0, 0, 0, 7);
            var previewActions = new WrapPanel();
            var previewPanel = new DockPanel { ClipToBounds = true };
            DockPanel.SetDock(view.previewTitle, Dock.Top);
            DockPanel.SetDock(previewActions, Dock.Top);
            previewPanel.Children.Add(view.previewTitle);
            previewPanel.Children.Add(previewActions);
            previewPanel.Children.Add(view.preview);
            view.previewCard = new Border
            {
                Child = previewPanel, Margin = new Thickness(12, 0, 0, 0), Padding = new Thickness(11, 9, 11, 10),
                CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1)
            };
            view.previewCard.SetResourceReference(Border.BorderBrushProperty, "DeskStroke");
            view.previewCard.SetResourceReference(Border.BackgroundProperty, "DeskCard");
            Grid.SetColumn(view.previewCard, 1);
            view.layout.Children.Add(view.previewCard);
            view.layout.SizeChanged += view.Resize;
            FitPanelHeight(view.layout, view.PreviewHeight);

            view.summary = DeskParts.Text(13, false, "DeskMuted");
            view.summary.Margin = new Thickness(0, 8, 12, 0);
            footer.Children.Add(view.summary);
            view.countLabel = DeskParts.Text(13, false, "DeskMuted");
            view.countLabel.Margin = new Thickness(0, 8, 12, 0);
            footer.Children.Add(view.countLabel);
            view.first = view.PageButton(footer, "firstPage", "«", () => 1);
            view.previous = view.PageButton(footer, "previousPage", "‹", view.PreviousPage);
            view.pageNumbers = new WrapPanel();
            footer.Children.Add(view.pageNumbers);
            view.next = view.PageButton(footer, "nextPage", "›", view.NextPage);
            view.last = view.PageButton(footer, "lastPage", "»", view.PageCount);

            view.ActionButton(actions, "filterList", view.ApplyFiltersAction, true);
            view.ActionButton(actions, "invoiceClearFilters", view.ClearFiltersAction);
            view.ActionButton(actions, "refresh", view.RefreshAction);
            view.view = view.ActionButton(previewActions, "invoiceViewReceipt", view.ViewAction);
            if (CanOperate("invoicePrint"))
            {
                view.print58 = view.ActionButton(actions, "print58", view.Print58Action);
                view.printA4 = view.ActionButton(actions, "printA4", view.PrintA4Action);
                view.savePdf = view.ActionButton(actions, "invoicePdf", view.PdfAction);
            }
            if (CanOperate("deliveryOrder"))
                view.delivery = view.ActionButton(previewActions, "deliveryOrder", view.DeliveryAction);
            if (CanOperate("invoiceRequest"))
            {
                // The CEO adjusts an invoice directly; other roles file a change request.
                view.request = view.ActionButton(previewActions, registerRole == "CEO" ? "invoiceAdjust" : "invoiceNewRequest", view.EditAction);
                if (invoiceAdjustmentSupported)
                    view.deactivate = view.ActionButton(previewActions, "deactivateInvoice", view.DeactivateAction);
                view.ActionButton(actions, "invoiceRequest", view.RequestAction);
            }
            if (registerRole == "CEO")
                view.adjustmentHistory = view.ActionButton(previewActions, "invoiceAdjustmentHistory", view.HistoryAction);
            if (CanOperate("invoiceReturn"))
            {
                view.saleReturn = view.ActionButton(previewActions, "saleReturn", view.SaleReturnAction);
                view.ActionButton(actions, "saleReturns", view.NewSaleReturnAction);
            }

            view.table.SelectionChanged += view.OnGridSelectionChanged;
            view.table.MouseDoubleClick += view.ViewOnDoubleClick;
            // The same delegate instance is removed again by DetachKeyboard when the page unloads.
            view.keyboard = view.RefreshOnF5;
            Fields.PreviewKeyDown += view.keyboard;
            view.layout.Unloaded += view.DetachKeyboard;
            view.pageLength.SelectionChanged += view.ChangePageSize;
            view.query.PreviewKeyDown += view.ApplyOnReturn;
            view.amount.PreviewKeyDown += view.ApplyOnReturn;
            view.reads = view.LoadInvoices();
            view.ApplyFilters();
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
            // Each receipt is rebuilt from the register's current version of its sale; a missing
            // or voided sale stops the whole batch with invoiceDeactivatedUnavailable.
            var output = new InvoiceOutputScope { source = source, invoices = invoices, portal = this, store = store };
            SalesReceipt[] Receipts() => output.RenderReceipts();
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
            // Receipts are built here on the calling thread, and only the layout and file save
            // run on a worker thread.
            output.save = saveDialog;
            output.pages = Receipts();
            await Task.Run(output.SavePdf);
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

        /// <summary>
        /// Builds one settlement report per closing record, in the order given.
        /// </summary>
        SalesReceipt[] SettlementHistoryDocuments(RegisterStorage db, JObject[] records) =>
            records.Select(row => SettlementDocument(Body(row), row)).ToArray();

        /// <summary>
        /// Saves reports as one A4 PDF under a name the user confirms; the file is written on a
        /// worker thread once the window is still open on the same register.
        /// </summary>
        async Task SaveSettlementPdf(RegisterStorage db, SalesReceipt[] reports, string name)
        {
            var file = PdfSaveDialog(name + ".pdf");
            if (file.ShowDialog(this) == true && !closed && ReferenceEquals(register, db))
                await Task.Run(() => SalesReceiptLayout.SavePdf(reports, file.FileName));
        }

        /// <summary>
        /// Closes the shift. The page shows the sales that no settlement lists yet as an open
        /// report, with prints on 58 mm or 85 mm rolls and an A4 PDF. Closing asks for the counted
        /// cash (ed checks it and refuses when the unsettled sales changed since the page opened),
        /// saves a "settlement" record holding the snapshot and the count, shows it and syncs.
        /// </summary>
        void Settlement()
        {
            RequirePermission("settlementView");
            DeskPage("settlement", Dashboard);
            Card.MaxWidth = 900;
            var db = register;
            var sales = UnsettledSales(db);
            var snapshot = SettlementSnapshot(sales);
            var report = SettlementDocument(snapshot, null);
            var close = new SettlementCloseScope { portal = this, db = db, versions = sales.Select(row => (string)row["id"]).ToHashSet() };
            var card = SettingsCard();
            if (sales.Count == 0) Caption(() => T("settlementEmpty"));
            else
            {
                Caption(() => F("settlementSummary", sales.Count,
                    sales.Sum(row => (Body(row)["lines"] as JArray)?.Count ?? 0), Rm((long)snapshot["total"])), true);
                Caption(() => F("settlementExpectedCash", Rm((long)snapshot["salesByMethod"]["cash"])));
            }
            var preview = new SalesReceiptPreview(T, true) { Height = 490, Margin = new Thickness(0, 9, 0, 8) };
            card.Children.Add(preview);
            preview.Show(report);
            var actions = new WrapPanel();
            card.Children.Add(actions);
            if (sales.Count > 0 && CanOperate("settlementClose"))
                SettingsAction(actions, "closeSettlement", async () =>
                {
                    if (closed || !ReferenceEquals(register, db)) return;
                    if (sales.Count > settlementReceiptLimit) throw new PortalError("settlementReceiptLimit");
                    var dialog = new DeskDialog(this, darkPalette, T("closeSettlement"),
                        F("settlementExpectedCash", Rm((long)snapshot["salesByMethod"]["cash"])), "settlement", T("cancel"));
                    close.cash = dialog.AddInput(T("settlementCountedCashInput"), "");
                    dialog.FocusOnOpen(close.cash);
                    dialog.SetFormSubmit(T("closeSettlement"), () => close.CheckCountedCash() ?? (close.SalesUnchanged() ? null : T("settlementSalesChanged")));
                    if (!ShowDeskDialog(dialog) || closed || !ReferenceEquals(register, db)) return;
                    var body = (JObject)snapshot.DeepClone();
                    body["countedCash"] = close.counted;
                    var saved = db.Save("settlement", body);
                    // Both ways out of the closing go to the history, focused on this closing.
                    Action history = () => OpenSettlementHistory(null, null, "", new HashSet<string>(), Id(saved));
                    SettlementDetails(saved, history, history);
                    ShowStatus("settlementSyncPending");
                    await SyncRegister();
                    if (closed || !ReferenceEquals(register, db)) return;
                    var state = db.SyncState((string)saved["id"]);
                    ShowStatus(state == "saleSyncReview" ? "settlementSyncReview" : state == "saleSyncPending" ? "settlementSyncPending" : null);
                }, true);
            SettingsAction(actions, "settlementPrint58", () => Screen(() => PrintSalesReceipts(new[] { report }, true, 58)));
            SettingsAction(actions, "settlementPrint85", () => Screen(() => PrintSalesReceipts(new[] { report }, true, 85)));
            SettingsAction(actions, "settlementSaveA4", () => SaveSettlementPdf(db, new[] { report },
                T("settlementOpenReport") + " " + CustomerLedger.MalaysiaTime(DateTimeOffset.UtcNow).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
            SettingsAction(actions, "settlementHistory", () => Screen(() => OpenSettlementHistory(null, null, "", new HashSet<string>(), null)));
            formColumn = null;
        }

        /// <summary>
        /// Shows one closing as its report, with prints and PDF. back is the page's back action
        /// and history the action behind its history button.
        /// </summary>
        void SettlementDetails(JObject closing, Action back, Action history)
        {
            RequirePermission("settlementView");
            DeskPage("settlementViewClosing", back);
            Card.MaxWidth = 900;
            var db = register;
            var report = SettlementDocument(Body(closing), closing);
            var card = SettingsCard();
            var preview = new SalesReceiptPreview(T, true) { Height = 490, Margin = new Thickness(0, 9, 0, 8) };
            card.Children.Add(preview);
            preview.Show(report);
            var actions = new WrapPanel();
            card.Children.Add(actions);
            SettingsAction(actions, "settlementPrint58", () => Screen(() => PrintSalesReceipts(new[] { report }, true, 58)), true);
            SettingsAction(actions, "settlementPrint85", () => Screen(() => PrintSalesReceipts(new[] { report }, true, 85)));
            SettingsAction(actions, "printA4", () => Screen(() => PrintSalesReceipts(new[] { report }, false)));
            SettingsAction(actions, "settlementSaveA4", () => SaveSettlementPdf(db, new[] { report },
                T("settlement") + " " + SalesInvoiceRecord.DisplayNumber(null, Id(closing))));
            SettingsAction(actions, "settlementHistory", () => Screen(history));
            formColumn = null;
        }

        /// <summary>
        /// Lists the closings newest first with date and text filters. The dates, search text,
        /// ticked ids and focused closing are passed in, so a reopened history keeps them.
        /// </summary>
        void OpenSettlementHistory(DateTime? from, DateTime? to, string search, HashSet<string> selection, string focus)
        {
            RequirePermission("settlementView");
            DeskPage("settlementHistory", Settlement);
            Card.MaxWidth = 1200;
            var view = new SettlementHistoryView { portal = this, db = register, selection = selection, visible = new List<SelectableRegisterRow>() };
            view.card = SettingsCard();
            view.from = CustomerHistoryDate("invoiceFrom", from);
            view.to = CustomerHistoryDate("invoiceTo", to);
            view.search = Input("settlementSearch", search ?? "");
            var actions = new WrapPanel();
            view.card.Children.Add(actions);
            view.open = SettingsAction(actions, "settlementViewClosing", view.ViewClosingAction, true);
            view.roll = SettingsAction(actions, "settlementPrint58", view.Print58Action);
            view.a4 = SettingsAction(actions, "printA4", view.PrintA4Action);
            view.pdf = SettingsAction(actions, "settlementSaveA4", view.PdfAction);
            SettingsAction(actions, "invoiceClearFilters", view.ClearDatesAction);
            SettingsAction(actions, "refresh", view.RefreshAction);
            view.table = new DataGrid
            {
                IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
                HeadersVisibility = DataGridHeadersVisibility.Column, SelectionMode = DataGridSelectionMode.Single,
                SelectionUnit = DataGridSelectionUnit.FullRow, MinHeight = 65, MaxHeight = 460, Margin = new Thickness(0, 9, 0, 0)
            };
            view.table.Columns.Add(RegisterSelectionColumn());
            var headers = new[] { "receiptNumber", "settlementClosedAt", "settlementReceipts" }.Concat(SettlementMethods)
                .Concat(new[] { "settlementTotalSales", "settlementCountedCash" }).ToArray();
            for (var column = 0; column < headers.Length; column++)
                view.table.Columns.Add(new DataGridTextColumn
                {
                    Header = T(headers[column]), Binding = new System.Windows.Data.Binding("Cells[" + column + "]"),
                    MinWidth = 72, Width = new DataGridLength(1, DataGridLengthUnitType.Star)
                });
            view.card.Children.Add(view.table);
            view.status = DeskParts.Text(13, false, "DeskMuted");
            view.status.Margin = new Thickness(0, 8, 0, 0);
            view.card.Children.Add(view.status);
            view.search.TextChanged += view.OnSearchChanged;
            view.from.SelectedDateChanged += view.OnFromChanged;
            view.to.SelectedDateChanged += view.OnToChanged;
            view.table.SelectionChanged += view.OnGridSelectionChanged;
            view.table.MouseDoubleClick += async (_, e) =>
            {
                if (ItemsControl.ContainerFromElement(view.table, e.OriginalSource as DependencyObject) is DataGridRow)
                    await RunAction(view.ViewClosingAction);
            };
            view.records = view.db.Records("settlement").OrderByDescending(CustomerLedger.Time).ThenBy(Id).ToList();
            view.ApplyFilters(focus);
            formColumn = null;
        }

        /// <summary>
        /// Lays out a plain-text receipt for the chosen printer through ReceiptPaginatorScope.
        /// </summary>
        System.Windows.Documents.DocumentPaginator ReceiptPaginator(string receipt, bool thermal, PrintDialog dialog,
            System.Printing.PageImageableArea area) =>
            new ReceiptPaginatorScope { area = area, dialog = dialog, thermal = thermal }.CreatePaginator(receipt);

        /// <summary>
        /// Opens the delivery note of one sale (the record row): recipient, address, contact, date
        /// and note start from the draft saved on this PC, or else from the sale and its customer,
        /// and the preview follows the edits. DeliveryOrderView saves the draft, prints and saves
        /// the PDF.
        /// </summary>
        void DeliveryOrderPage(JObject sale, Action back)
        {
            RequirePermission("deliveryOrder");
            var invoice = new SalesInvoiceRecord(sale);
            if (invoice.Voided) throw new PortalError("invoiceDeactivatedUnavailable");
            DeskPage("deliveryOrder", back);
            Card.MaxWidth = 1320;
            var view = new DeliveryOrderView
            {
                sale = Body(sale), portal = this, invoice = invoice, store = (JObject)shop.DeepClone(),
                source = register, draftKey = "deliveryOrder:" + invoice.Id
            };
            var draft = view.source.Draft(view.draftKey);
            var party = Body(view.source.Records("customer").FirstOrDefault(view.IsParty) ?? new JObject { ["body"] = new JObject() });
            view.panels = new Grid();
            view.panels.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            view.panels.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            view.panels.RowDefinitions.Add(new RowDefinition());
            view.panels.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0) });
            Fields.Children.Add(view.panels);
            var form = new StackPanel();
            view.panels.Children.Add(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            formColumn = form;
            Caption(view.SourceText, true);
            Caption(view.NumberText);
            view.recipient = Input("deliveryRecipient", (string)draft?["recipient"] ?? invoice.Customer);
            view.address = Input("deliveryAddress", (string)draft?["address"] ?? (string)party["address"] ?? "");
            view.contact = Input("contact", (string)draft?["contact"] ?? (string)party["contact"] ?? "");
            view.date = CustomerHistoryDate("deliveryDate", DateTime.TryParseExact((string)draft?["date"], "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ? day : (DateTime?)null);
            view.note = Input("deliveryNote", (string)draft?["note"] ?? "");
            view.note.AcceptsReturn = true;
            view.note.MinHeight = 70;
            view.confirmation = Caption(() => T("deliverySaved"));
            view.confirmation.Visibility = Visibility.Collapsed;
            view.commands = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            form.Children.Add(view.commands);
            // The form ends here; AddCommand moves each command button into the row under it.
            formColumn = null;
            view.AddCommand("deliverySave", view.SaveDraft, true);
            view.AddCommand("printA4", view.Print);
            view.AddCommand("print58", view.PrintAlternate);
            view.AddCommand("invoicePdf", view.SavePdf);
            view.preview = new SalesReceiptPreview(T, false);
            view.previewCard = new Border
            {
                Child = view.preview, Margin = new Thickness(12, 0, 0, 0), Padding = new Thickness(11, 9, 11, 10),
                CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1)
            };
            view.previewCard.SetResourceReference(Border.BorderBrushProperty, "DeskStroke");
            view.previewCard.SetResourceReference(Border.BackgroundProperty, "DeskCard");
            Grid.SetColumn(view.previewCard, 1);
            view.panels.Children.Add(view.previewCard);
            view.panels.SizeChanged += view.OnSizeChanged;
            FitPanelHeight(view.panels, view.PreviewHeight);
            view.previewDelay = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            view.previewDelay.Tick += view.OnPreviewTimer;
            view.textChanged = view.OnTextChanged;
            foreach (var box in new[] { view.recipient, view.address, view.contact, view.note })
                box.TextChanged += view.textChanged;
            view.date.SelectedDateChanged += view.OnSelectionChanged;
            view.panels.Unloaded += view.OnUnloaded;
            view.ShowPreview();
        }
    }
}
