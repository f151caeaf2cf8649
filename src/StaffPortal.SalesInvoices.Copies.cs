/*
 * Left out of the build (see the README): the first SalesInvoices() of StaffPortal.SalesInvoices.cs,
 * moved here. It reads another sale schema (customerName, postpaidService, items[].code),
 * saves saleAdjustmentRequest records that nothing reads and needs about 40 names found nowhere
 * else. The built page is SalesInvoicesView through SalesInvoices() in StaffPortal.SalesInvoices.cs.
 */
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
        void SalesInvoices()
        {
            // The permission is checked before DeskPage builds anything. Every local below is
            // captured by the local functions and event handlers, so it lives as long as this
            // page's controls do.
            RequirePermission("invoiceView");
            DeskPage("saleHistory", Dashboard);
            Card.MaxWidth = 1720;
            Card.Margin = new Thickness(16, 16, 16, 18);
            // source is fixed for the life of the page. Commands compare it to register with
            // ReferenceEquals, and once the register is replaced they do nothing. store is a deep
            // copy, so previews keep the shop settings as they were when the page opened.
            var source = register;
            var store = (JObject)shop.DeepClone();
            // Holds the ids of checked invoices, compared ordinally. It survives paging and
            // refiltering because each rebuilt row reads Checked from it. Ids stay in the set even
            // when their invoice drops out of matches: the bulk request sends the whole set, while
            // printing, returns and cancellation use only the checked ids that are still in
            // matches.
            var selected = new HashSet<string>(StringComparer.Ordinal);
            var matches = new List<SalesInvoiceRecord>();
            var reads = ActionGuard.Cancellable();
            // offset is the zero-based index of the first row on the page. Every assignment keeps
            // it a multiple of pageSize, and a change of page size resets it to 0.
            var offset = 0;
            var pageSize = 10;
            // These applied values are the ones Matches reads, and Filters commits them only when
            // a load completes, so editing a control has no effect until Filter, Refresh or Enter
            // runs. A null date, empty string, null amount or false flag means that filter is off.
            DateTime? appliedStart = null, appliedEnd = null;
            var appliedMethod = "";
            var appliedKind = "";
            var appliedQuery = "";
            long? appliedAmount = null;
            var appliedMyKasih = false;
            var filters = new WrapPanel();
            Fields.Children.Add(filters);

            // Gives the control an automation name from the key and places it in the filter row at
            // the given width through Separate.
            void Labelled(string key, FrameworkElement control, double width)
            {
                AutomationProperties.SetName(control, T(key));
                Separate(filters, control, width);
            }
            DatePicker DateFilter(string key) => Calendar(filters, key);
            ComboBox ChoiceFilter(string key, double width, string[] options)
            {
                var box = Combo(filters, key, options);
                box.Width = width;
                return box;
            }
            TextBox TextFilter(string key, double width)
            {
                var box = Field(filters, key);
                box.Width = width;
                return box;
            }
            // Wraps run in ActionGuard.Async, together with a check of closed. Only primary
            // commands get the DeskPrimary style.
            Button Command(Panel parent, string key, Func<Task> run, bool primary)
            {
                var button = ButtonIn(parent, key, ActionGuard.Async(run, this, () => closed));
                if (primary) button.Style = (Style)FindResource("DeskPrimary");
                return button;
            }

            var start = DateFilter("invoiceFrom");
            var end = DateFilter("invoiceTo");
            // Filters reads each choice's ComboItem.Value, and Matches treats an empty value as no
            // filter.
            var method = ChoiceFilter("paymentMethod", 140, new[] { "invoiceAll", "cash", "qr", "transfer", "debt" });
            var kind = ChoiceFilter("saleType", 130, new[] { "invoiceAll", "sale", "wholesaleSale" });
            var query = TextFilter("invoiceSearch", 220);
            var amount = TextFilter("invoiceExactAmount", 126);
            // The page sizes are boxed ints that the SelectionChanged handler further down
            // unboxes. Index 0 is set before that handler is attached, so this initial choice does
            // not call Page.
            var pageLength = new ComboBox { Style = (Style)FindResource("DeskSelect"), MinHeight = 37 };
            foreach (var size in new[] { 10, 20, 50, 100 })
                pageLength.Items.Add(size);
            pageLength.SelectedIndex = 0;
            Labelled("invoicePageSize", pageLength, 125);
            var myKasih = new CheckBox
            {
                Content = T("invoiceHasMyKasih"),
                Margin = new Thickness(0, 8, 0, 0)
            };
            Labelled("myKasihLabel", myKasih, 175);

            var actions = new WrapPanel { Margin = new Thickness(0, 4, 0, 6) };
            Fields.Children.Add(actions);
            // The fixed 420-unit grid splits the table and the preview 1.9 : 1. Its second row has
            // zero height, so only the first row takes space.
            var layout = new Grid
            {
                Height = 420,
                ClipToBounds = true
            };
            layout.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1.9, GridUnitType.Star)
            });
            layout.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
            layout.RowDefinitions.Add(new RowDefinition());
            layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0) });
            Fields.Children.Add(layout);
            // Column sorting is turned off, so rows always keep the order Filters gives them.
            // Single full-row selection is what drives the preview.
            var table = new DataGrid
            {
                IsReadOnly = true,
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                CanUserSortColumns = false,
                CanUserReorderColumns = false,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                SelectionMode = DataGridSelectionMode.Single,
                SelectionUnit = DataGridSelectionUnit.FullRow,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal
            };
            table.SetResourceReference(Control.ForegroundProperty, "DeskInk");
            table.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "DeskStroke");
            AutomationProperties.SetName(table, T("saleHistory"));
            ScrollViewer.SetHorizontalScrollBarVisibility(table, ScrollBarVisibility.Auto);
            // The checkbox cell is enabled only when the row's CanSelect is true. Its two-way
            // binding with the PropertyChanged trigger writes each click to the row at once, and
            // the row's PropertyChanged handler in Page picks that up.
            var selection = new FrameworkElementFactory(typeof(CheckBox));
            selection.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            selection.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            selection.SetValue(AutomationProperties.NameProperty, T("select"));
            selection.SetBinding(UIElement.IsEnabledProperty, new System.Windows.Data.Binding("CanSelect"));
            selection.SetBinding(
                ToggleButton.IsCheckedProperty,
                new System.Windows.Data.Binding("Checked")
                {
                    Mode = System.Windows.Data.BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });
            table.Columns.Add(new DataGridTemplateColumn
            {
                Header = T("select"),
                MinWidth = 57,
                Width = DataGridLength.SizeToHeader,
                CellTemplate = new DataTemplate { VisualTree = selection }
            });
            var headers = new[]
            {
                "receiptNumber", "invoiceDate", "paymentMethod", "saleType", "customer", "itemCount", "amount"
            };
            // The widths pair with headers by index, so the two arrays must have the same length.
            // Each column is star-sized, with its width from this array as the minimum.
            var widths = new[] { 108.0, 142, 102, 104, 110, 48, 89 };
            for (var column = 0; column < headers.Length; column++)
            {
                // Each column binds by index into the row's Cells. The tooltip uses the same
                // binding, so text cut off by the ellipsis can still be read in full.
                var cell = new System.Windows.Data.Binding("Cells[" + column + "]");
                var style = new Style(typeof(TextBlock));
                style.Setters.Add(new Setter(
                    TextBlock.ForegroundProperty,
                    new DynamicResourceExtension("DeskInk")));
                style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
                style.Setters.Add(new Setter(ToolTipService.ToolTipProperty, cell));
                table.Columns.Add(new DataGridTextColumn
                {
                    Header = T(headers[column]),
                    Binding = cell,
                    ElementStyle = style,
                    MinWidth = widths[column],
                    Width = new DataGridLength(1, DataGridLengthUnitType.Star)
                });
            }
            layout.Children.Add(table);
            var preview = new SalesReceiptPreview(T, false);
            // The invoice currently in the preview. Page uses it to reselect that invoice's row
            // after a rebuild, and the single-invoice request command acts on it.
            SalesInvoiceRecord shownInvoice = null;
            var previewTitle = DeskParts.Text(15, true, "DeskInk");
            previewTitle.Text = T("invoicePreview");
            previewTitle.Margin = new Thickness(0, 0, 0, 7);
            var previewPanel = new DockPanel { ClipToBounds = true };
            var previewActions = new WrapPanel();
            DockPanel.SetDock(previewTitle, Dock.Top);
            DockPanel.SetDock(previewActions, Dock.Top);
            previewPanel.Children.Add(previewTitle);
            previewPanel.Children.Add(previewActions);
            previewPanel.Children.Add(preview);
            var previewCard = new Border
            {
                Child = previewPanel,
                Margin = new Thickness(12, 0, 0, 0),
                Padding = new Thickness(11, 9, 11, 10),
                CornerRadius = new CornerRadius(14),
                BorderThickness = new Thickness(1)
            };
            previewCard.SetResourceReference(Border.BorderBrushProperty, "DeskStroke");
            previewCard.SetResourceReference(Border.BackgroundProperty, "DeskCard");
            previewCard.SetValue(Grid.ColumnProperty, 1);
            layout.Children.Add(previewCard);
            // Sizes the preview from the layout height. For example, a height of 420 gives a width
            // of 273 and a maximum width of 249. With a title 20 high and actions 40 high, the
            // header is 20+8+40+8 = 76, so the maximum height is 420-76-24 = 320.
            layout.SizeChanged += (_, _) =>
            {
                var layoutHeight = layout.ActualHeight;
                var headerHeight = previewTitle.ActualHeight + 8 +
                    previewActions.ActualHeight + 8;
                var size = Math.Max(0, layoutHeight);
                preview.Width = size * .65;
                preview.Maximum = new Size(Math.Max(0, preview.Width - 24),
                    Math.Max(0, size - headerHeight - 24));
                preview.ResetPage(true);
            };
            FitDeskPanels(layout, () => PreferredContentWidth(72, 780));
            var footer = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            // The footer is created after the layout but inserted just before it in Fields, so the
            // totals and pager appear above the grid.
            Fields.Children.Insert(Fields.Children.IndexOf(layout), footer);
            var summary = DeskParts.Text(13, false, "DeskMuted");
            summary.Margin = new Thickness(0, 8, 12, 0);
            footer.Children.Add(summary);
            var countLabel = DeskParts.Text(13, false, "DeskMuted");
            countLabel.Margin = new Thickness(2, 8, 0, 0);
            footer.Children.Add(countLabel);
            // These buttons are declared as null first because the local functions refer to them
            // before they are created. The pager buttons are assigned before the first Page call.
            // The command buttons stay null when their permission is missing.
            Button first = null, previous = null, next = null, last = null;
            Button print58 = null, printA4 = null, savePdf = null, request = null;
            Button view = null, delivery = null;
            Button adjustmentHistory = null, deactivate = null, saleReturn = null;
            var pageNumbers = new WrapPanel();
            // Each pager button converts a 1-based destination page into an offset. Page then
            // clamps an offset that runs past the end, so a destination that is too high shows the
            // last page.
            Button PageButton(Panel parent, string name, string glyph, Func<int> destination)
            {
                var button = new Button
                {
                    Content = glyph,
                    Style = (Style)FindResource("DeskSecondary"),
                    MinHeight = 37,
                    Width = 44,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0, 8, 6, 0)
                };
                AutomationProperties.SetName(button, T(name));
                button.Click += (_, _) => ActionGuard.Run(() =>
                {
                    offset = (destination() - 1) * pageSize;
                    Page();
                }, this);
                parent.Children.Add(button);
                return button;
            }
            // Page count is the ceiling of matches / pageSize, and never less than 1. For example,
            // 23 matches at 10 per page gives (23+9)/10 = 3, and 0 matches gives 1.
            int LastPage() => Math.Max(1, (matches.Count + pageSize - 1) / pageSize);
            first = PageButton(footer, "firstPage", "«", () => 1);
            // offset / pageSize is the zero-based index of the current page, which is also the
            // 1-based number of the page before it. At offset 20 with size 10 that is page 2, so
            // offset becomes 10. Max keeps the result at page 1 or above.
            previous = PageButton(footer, "previousPage", "‹", () => Math.Max(1, offset / pageSize));
            footer.Children.Add(pageNumbers);
            // At offset 20 with size 10 this asks for page 4, which is offset 30. If that is past
            // the last row, Page clamps it.
            next = PageButton(footer, "nextPage", "›", () => offset / pageSize + 2);
            last = PageButton(footer, "lastPage", "»", LastPage);

            // Applies the committed filters to one invoice. Dates compare by calendar day, so both
            // ends of the range are inclusive. The amount must equal the stored total exactly. The
            // query is a case-insensitive substring match in the current culture against the
            // display number, the customer name, and every item code and name. An empty query
            // accepts the invoice.
            bool Matches(SalesInvoiceRecord invoice)
            {
                var body = invoice.Body;
                var at = invoice.SoldAt;
                if (appliedStart != null &&
                    at.Date < appliedStart.Value.Date) return false;
                if (appliedEnd != null && at.Date > appliedEnd.Value.Date) return false;
                if (appliedMethod.Length > 0 && (string)body["method"] != appliedMethod) return false;
                if (appliedKind.Length > 0 && invoice.DisplayType != appliedKind) return false;
                if (appliedAmount != null && (long)body["total"] != appliedAmount.Value) return false;
                if (appliedMyKasih && (bool?)body["postpaidService"] != true) return false;
                var number = SalesInvoiceRecord.DisplayNumber(body, invoice.Id);
                var customer = (string)body["customerName"] ?? "";
                // Each item contributes its code and its name as separate search texts, with
                // missing values turned into empty strings.
                var items = invoice.Items.SelectMany(row =>
                    new[] { (string)row["code"] ?? "", (string)row["name"] ?? "" });
                return appliedQuery.Length == 0 ||
                    new[] { number, customer }.Concat(items)
                        .Any(text => text.IndexOf(
                            appliedQuery, StringComparison.CurrentCultureIgnoreCase) >= 0);
            }

            // Draws the current slice of matches and rebuilds the pager. Gross sales are summed
            // over all matches, not just the visible page.
            void Page()
            {
                // Pulls an offset that runs past the end back to the start of the last page. For
                // example, with 23 matches, size 10 and offset 30, it becomes (22/10)*10 = 20, so
                // rows 21–23 are shown. With no matches it becomes 0.
                if (offset >= matches.Count)
                    offset = matches.Count == 0
                        ? 0 : ((matches.Count - 1) / pageSize) * pageSize;
                // Setting ItemsSource to null clears the selection and raises SelectionChanged
                // with no row selected. That leaves the preview as it is until the row is
                // reselected below.
                table.ItemsSource = null;
                summary.Text = T("grossSales") + ": " + Rm(matches.Sum(record => (long)record.Body["total"]));
                var end = Math.Min(matches.Count, offset + pageSize);
                // New row objects are built on every call. Each one restores its checkbox state
                // from the selected id set, so checks carry across pages and refilters.
                table.ItemsSource = matches.Skip(offset).Take(pageSize).Select(record =>
                {
                    var body = record.Body;
                    var customer = (string)body["customerName"] ?? "";
                    var items = record.Items;
                    var row = new SalesInvoiceTableRow
                    {
                        Record = record,
                        ReceiptNumber = SalesInvoiceRecord.DisplayNumber(
                            body, record.Id, items.Count),
                        Method = record.DisplayMethod,
                        Type = record.DisplayType,
                        Customer = string.IsNullOrEmpty(customer) ? "-" : customer,
                        Items = CountText(items.Count, "productCount"),
                        Amount = Rm((long)body["total"]),
                        CanSelect = record.CanSelect,
                        Checked = selected.Contains(record.Id)
                    };
                    // A checkbox toggle adds or removes the id in the selected set and then
                    // redraws the whole page, which replaces this row object with a new one.
                    row.PropertyChanged += (_, changed) =>
                    {
                        if (changed.PropertyName != "Checked") return;
                        if (row.Checked) selected.Add(record.Id);
                        else selected.Remove(record.Id);
                        Page();
                    };
                    return row;
                }).ToArray();
                // Reselects the row of the invoice being previewed if it is on this page. That
                // raises SelectionChanged again, which reloads the preview. If the invoice is not
                // on this page, nothing is selected.
                table.SelectedItem = table.ItemsSource?.Cast<SalesInvoiceTableRow>()
                    .FirstOrDefault(row => row.Record.Id == shownInvoice?.Id);
                // For example, with offset 20 and end 23 out of 23 matches, the label reads "21–23
                // / " followed by the invoice count text.
                countLabel.Text = matches.Count == 0
                    ? T("noResults")
                    : (offset + 1).ToString("N0", DisplayCulture) + "–" +
                        end.ToString("N0", DisplayCulture) + " / " +
                        CountText(matches.Count, "invoiceCount");
                var pageCount = Math.Max(1, (matches.Count + pageSize - 1) / pageSize);
                var currentPage = offset / pageSize + 1;
                pageNumbers.Children.Clear();
                // Builds the button for one page number. The current page gets the primary style
                // and an automation id of InvoicePage plus its number. Inside this function,
                // selected is a local bool that hides the id set of the same name.
                ListParts.PageCandidate pageCandidate(int number)
                {
                    var selected = number == currentPage;
                    var button = new Button
                    {
                        Content = number.ToString("N0", DisplayCulture),
                        Style = (Style)FindResource(selected ? "DeskPrimary" : "DeskSecondary"),
                        MinHeight = 37,
                        Width = 44,
                        Padding = new Thickness(0),
                        Margin = new Thickness(0, 8, 6, 0)
                    };
                    AutomationProperties.SetName(
                        button, T("page") + " " + number.ToString("N0", DisplayCulture));
                    if (selected)
                        AutomationProperties.SetAutomationId(button, "InvoicePage" + number);
                    button.Click += (_, _) => ActionGuard.Run(() =>
                    {
                        offset = (number - 1) * pageSize;
                        Page();
                    }, this);
                    return new ListParts.PageCandidate { Number = number, Element = button };
                }

                // Supplies the button factory and an ellipsis factory to
                // ListParts.ReplacePageNumbers, which decides which page numbers appear.
                ListParts.ReplacePageNumbers(pageNumbers, currentPage, pageCount,
                    pageCandidate, () => new TextBlock
                    {
                        Text = "…",
                        Width = 22,
                        Height = 37,
                        Opacity = .55,
                        TextAlignment = TextAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 8, 6, 0)
                    });
                // First and previous are enabled anywhere but on page one. Next and last are
                // enabled only while rows remain beyond end. The PageUp and PageDown handler
                // relies on these flags as its bounds.
                first.IsEnabled = offset > 0;
                previous.IsEnabled = offset > 0;
                last.IsEnabled = end < matches.Count;
                next.IsEnabled = end < matches.Count;
            }

            Task Filters()
            {
                // Reads every control value before the load starts, so the values applied are the
                // ones present when the command ran.
                var cancellation = reads.Next();
                var sourceStart = start.SelectedDate;
                var sourceEnd = end.SelectedDate;
                var sourceMethod = ((ComboItem)method.SelectedItem)?.Value ?? "";
                var sourceKind = ((ComboItem)kind.SelectedItem)?.Value ?? "";
                var sourceQuery = query.Text.Trim();
                long? sourceAmount = null;
                // long.TryParse takes only whole numbers in the current culture. Empty text,
                // "12.50" or "1,000" fail to parse and leave the amount filter off.
                if (long.TryParse(amount.Text.Trim(), out var parsedAmount))
                    sourceAmount = parsedAmount;
                var sourceMyKasih = myKasih.IsChecked == true;
                // The sale records are read synchronously and wrapped in a completed task. The
                // callback then commits the filter values and rebuilds matches.
                return ActionGuard.Bound(this, cancellation,
                    () => Task.FromResult(source.Records("sale")),
                    sales =>
                {
                    reads.Forget(cancellation);
                    appliedStart = sourceStart;
                    appliedEnd = sourceEnd;
                    appliedMethod = sourceMethod;
                    appliedKind = sourceKind;
                    appliedQuery = sourceQuery;
                    appliedAmount = sourceAmount;
                    appliedMyKasih = sourceMyKasih;
                    // Invoices with a long Sequence come first. After that the order is descending
                    // by SequenceText (case-insensitive ordinal), then by SoldAt, then by Id.
                    // DisplayIndex is the zero-based position in this full sorted list, not within
                    // the page.
                    matches = sales.Select(record => new SalesInvoiceRecord(record))
                        .Where(Matches)
                        .OrderByDescending(record => record.Sequence is long)
                        .ThenByDescending(record => record.SequenceText,
                            StringComparer.OrdinalIgnoreCase)
                        .ThenByDescending(record => record.SoldAt)
                        .ThenByDescending(record => record.Id,
                            StringComparer.OrdinalIgnoreCase)
                        .Select((invoice, index) =>
                        {
                            invoice.DisplayIndex = index;
                            return invoice;
                        }).ToList();
                    // Every new load goes back to the first page.
                    offset = 0;
                    Page();
                });
            }

            // Passing null clears the preview. Receipts are always rendered from the shop copy
            // taken when the page opened.
            void ShowInvoice(SalesInvoiceRecord invoice)
            {
                shownInvoice = invoice;
                preview.Receipt = invoice == null ? null : RenderableReceipt(invoice, store, source);
                preview.ResetPage(true);
            }

            Task ViewReceipt()
            {
                // Previews whatever DisplayedSelection returns for the table, or shows a toast
                // when it returns nothing.
                if (DisplayedSelection(matches, table) is { } invoice) ShowInvoice(invoice);
                else toast(T("noInvoicesSelected"));
                return Task.CompletedTask;
            }

            // Takes a fresh register reference and shop copy when the command runs. The batch
            // keeps the sorted order of matches and includes only checked invoices that are still
            // in matches.
            async Task OutputSelected(string format)
            {
                var outputRegister = register;
                var outputStore = (JObject)shop.DeepClone();
                var batch = matches.Where(record => selected.Contains(record.Id))
                    .ToArray();
                if (batch.Length == 0) toast(T("noInvoicesSelected"));
                else await OutputSalesInvoices(batch, outputStore, outputRegister, format);
            }

            async Task CreateDeliveryOrderAsync()
            {
                var outputRegister = register;
                var outputStore = (JObject)shop.DeepClone();
                // Stops quietly when there are no matches, no displayed selection, an invoice that
                // cannot get a delivery order, a closed window, or a replaced register.
                if (matches.Count == 0 ||
                    DisplayedSelection(matches, table) is not { } sale ||
                    !sale.CanCreateDeliveryOrder() || closed ||
                    !ReferenceEquals(outputRegister, register)) return;
                // The deliveryOrderCopies setting must hold an integer string, because int.Parse
                // with the invariant culture accepts nothing else.
                var copies = int.Parse(
                    outputStore["deliveryOrderCopies"].Value<string>(),
                    CultureInfo.InvariantCulture);
                long?[] kept;
                try
                {
                    // If the dialog is cancelled, the method returns without a message; any other
                    // error from the dialog is shown. The chosen copies are turned into the two
                    // values that kept carries into the layout.
                    kept = DeliveryOrderCopyChoice.Selection(
                        await DeliveryOrderDialog.CopiesAsync(
                            this, CurrentLanguage, sale, copies,
                            outputStore.Value<long?>(
                                "deliveryOrderDiscountAmount"), App.Theme),
                        copies);
                }
                catch (OperationCanceledException) { return; }
                catch (Exception error) { ShowFailure(error); return; }
                // Checks again after the dialog, because the window may have closed or the
                // register changed while it was open.
                if (kept == null || closed ||
                    !ReferenceEquals(outputRegister, register)) return;
                var template = DeliveryOrderLayout.Create(
                    outputStore, sale,
                    CultureInfo.GetCultureInfo(LocalizationCatalog.For(
                        outputStore.Value<string>("language")).Tag),
                    DeliveryOrderLayout.Paths(outputStore).Template,
                    kept[0], kept[1]);
                // Printing runs on a worker thread with the printer index taken from
                // deliveryOrderPrinter. The last predicate lets Output.Then skip the outcome once
                // the page has closed or the register has changed.
                await ActionGuard.Bound(this, null, () => Output.Then(
                    outputRegister,
                    () => Task.Run(() => DeliveryOrderPrinting.Print(
                        template, int.Parse(
                            outputStore["deliveryOrderPrinter"].Value<string>(),
                            CultureInfo.InvariantCulture))),
                    _ => ToastNow(T("deliveryOrderPrinted")), ErrorNow,
                    () => closed || !ReferenceEquals(outputRegister, register)));
            }

            Command(actions, "filterList", () => Filters(), true);
            Command(actions, "invoiceClearFilters", () =>
            {
                // Resets every filter control to its default and then reloads, so the cleared
                // values are the ones applied.
                start.SelectedDate = end.SelectedDate = null;
                method.SelectedIndex = kind.SelectedIndex = 0;
                query.Text = amount.Text = "";
                myKasih.IsChecked = false;
                return Filters();
            }, false);
            view = Command(actions, "invoiceViewReceipt", () => ViewReceipt(), false);
            // The delivery order button sits above the preview and is created only with the
            // deliveryOrder permission; otherwise it stays null.
            delivery = CanOperate("deliveryOrder")
                ? Command(previewActions, "deliveryOrder", CreateDeliveryOrderAsync, false)
                : null;
            if (CanOperate("invoicePrint"))
            {
                print58 = Command(actions, "print58", () => OutputSelected("print58"), false);
                printA4 = Command(actions, "printA4", () => OutputSelected("printA4"), false);
                savePdf = Command(actions, "invoicePdf", () => OutputSelected("pdf"), false);
            }
            Command(actions, "refresh", () => Filters(), false);
            // Sends one adjustment request covering every checked id, including ids that are no
            // longer in matches. A CEO's request is of kind invoiceAdjust with a fixed reason, and
            // anyone else's is invoiceRequest with an empty reason. Both kinds are saved as
            // pending.
            if (CanOperate("invoiceRequest"))
                Command(actions, "invoiceRequest", () =>
            {
                if (!ReferenceEquals(register, source)) return Task.CompletedTask;
                if (selected.Count == 0)
                {
                    toast(T("noSelectedInvoices"));
                    return Task.CompletedTask;
                }
                // Once the count of saleAdjustmentRequest records reaches saleDetailLimit, no new
                // request is saved.
                if (source.Count("saleAdjustmentRequest") >= saleDetailLimit)
                {
                    toast(T("invoiceRequestLimit"));
                    return Task.CompletedTask;
                }
                // After the save the page shows a toast and reloads the list. The last predicate
                // skips that outcome if the page has closed or the register has changed.
                return Output.Then(source, () => source.Save("saleAdjustmentRequest", null, new JObject
                {
                    ["receiptIds"] = new JArray(selected.ToArray()),
                    ["kind"] = registerRole == "CEO" ? "invoiceAdjust" : "invoiceRequest",
                    ["reason"] = registerRole == "CEO" ? "Invoice adjust" : "",
                    ["requestedByUserId"] = session.Profile.Id,
                    ["requestedByUsername"] = session.Profile.Username,
                    ["requestedByName"] = session.Profile.Name,
                    ["deviceId"] = session.Profile.DeviceId,
                    ["status"] = "pending", ["decidedAt"] = null
                }), _ =>
                {
                    toast(T("invoiceRequestSent"));
                    Filters();
                }, ErrorNow, () => closed || !ReferenceEquals(register, source));
            }, false);
            if (CanOperate("invoiceReturn") && saleReturnsSupported)
            {
                // Counts billReturn and saleReturn records and passes both counts to
                // AllSaleReturnsPdf, then shows a toast with the message from PdfOutput.
                Command(actions, "saleReturns", () => Output.Bound(this,
                    () => source.Count("billReturn"),
                    () => source.Count("saleReturn"),
                    (returns, refunds) => new PosApi(source, store, session)
                        .AllSaleReturnsPdf(returns, refunds),
                    path =>
                    {
                        toast(PdfOutput.Message("pdfSaved", "pdfSavedHas"));
                        return Task.CompletedTask;
                    }), false);
                saleReturn = Command(previewActions, "saleReturn", () =>
                {
                    // A return needs exactly one checked invoice that is still in matches, and it
                    // must be returnable. The permission and the support flag are checked again at
                    // click time.
                    var selectedInvoices = matches.Where(
                        record => selected.Contains(record.Id)).ToArray();
                    var sale = selectedInvoices.FirstOrDefault(
                        record => record.IsReturnable);
                    if (!ReferenceEquals(register, source) || selectedInvoices.Length != 1 || sale == null ||
                        !CanOperate("invoiceReturn") || !saleReturnsSupported)
                    {
                        toast(T("noInvoicesSelected"));
                        return Task.CompletedTask;
                    }
                    // ReturnDialog receives a callback that runs the return through Output.Bound.
                    // On success it shows a toast with the returned number, but only if the
                    // register is unchanged, and it always reloads the list. A fault from the
                    // dialog task is unwrapped and shown.
                    return ReturnDialog.ShowAsync(
                        this, T, (Func<Func<Task<SaleReturnSettlement>>, Task>)(run => Output.Bound(
                            this, null, () => run(), returned =>
                    {
                        if (ReferenceEquals(register, source))
                            toast(string.Format(DisplayCulture,
                                T("saleReturnSaved"), returned.Value<string>("number")));
                        return Filters();
                    })), sale).AsTask()
                        .ContinueWith(task =>
                        {
                            if (task.IsFaulted) ShowFailure(task.Exception.GetBaseException());
                        }, TaskContinuationOptions.OnlyOnFaulted
                            | TaskContinuationOptions.ExecuteSynchronously);
                }, false);
            }

            // Requests an adjustment for the previewed invoice rather than the checked ones, and
            // the button caption depends on the role. If no reason is entered, the reason defaults
            // to "Invoice adjust", so requests from other roles carry it too.
            request = CanOperate("invoiceRequest")
                ? Command(previewActions, registerRole == "CEO" ? "invoiceAdjust" : "invoiceNewRequest", () =>
                {
                    if (!ReferenceEquals(register, source)) return Task.CompletedTask;
                    if (shownInvoice == null)
                    {
                        toast(T("noInvoicesSelected"));
                        return Task.CompletedTask;
                    }
                    long? sourceDiscount = null, sourceCharge = null;
                    var reasonText = "";
                    if (registerRole == "CEO")
                    {
                        // A CEO may adjust only an invoice that is still the latest among the
                        // sale, void and return records. Cancelling the adjustment dialog stops
                        // the command.
                        if (!RecordIsLatest(shownInvoice.Record,
                                source.Records("sale", "saleVoid", "saleReturn")))
                        {
                            toast(T("invoiceAdjustmentChanged"));
                            return Task.CompletedTask;
                        }
                        if (!InvoiceAdjustmentDialog.Show(this, T, shownInvoice,
                            out sourceDiscount, out sourceCharge, out var submittedReason)) return Task.CompletedTask;
                        reasonText = submittedReason;
                    }
                    // The limit is checked after the dialog, so a CEO who has filled in the dialog
                    // can still receive the limit message.
                    if (source.Count("saleAdjustmentRequest") >= saleDetailLimit)
                    {
                        toast(T("invoiceRequestLimit"));
                        return Task.CompletedTask;
                    }
                    var request = new JObject
                    {
                        ["receiptIds"] = new JArray(shownInvoice.Id),
                        ["kind"] = registerRole == "CEO" ? "invoiceAdjust" : "invoiceRequest",
                        ["reason"] = reasonText.Length > 0 ? reasonText : "Invoice adjust",
                        ["requestedByUserId"] = session.Profile.Id,
                        ["requestedByUsername"] = session.Profile.Username,
                        ["requestedByName"] = session.Profile.Name,
                        ["deviceId"] = session.Profile.DeviceId,
                        ["status"] = "pending", ["decidedAt"] = null
                    };
                    // A CEO's request is saved already approved, with the CEO recorded as both
                    // requester and decider. decidedAt is in UTC, and the chosen discount and
                    // service charge amounts are included.
                    if (registerRole == "CEO")
                    {
                        request["status"] = "approved";
                        request["decidedAt"] = DateTimeOffset.Now.UtcDateTime;
                        request["decidedByUserId"] = session.Profile.Id;
                        request["decidedByUsername"] = session.Profile.Username;
                        request["decidedByName"] = session.Profile.Name;
                        request["decidedByDeviceId"] = session.Profile.DeviceId;
                        request["discountAmount"] = sourceDiscount;
                        request["serviceChargeAmount"] = sourceCharge;
                    }
                    return Output.Then(source,
                        () => source.Save("saleAdjustmentRequest", null, request),
                        _ =>
                        {
                            toast(T("invoiceRequestSent"));
                            Filters();
                        }, ErrorNow, () => closed || !ReferenceEquals(register, source));
                }, false) : null;
            // Cancels one invoice. This needs the CEO role, the invoiceRequest permission and
            // adjustment support, plus exactly one checked invoice that is the latest across
            // sales, voids, returns, adjustments and adjustment requests.
            if (registerRole == "CEO" && CanOperate("invoiceRequest") && invoiceAdjustmentSupported)
                deactivate = Command(previewActions, "deactivateInvoice", async () =>
                {
                    var current = source;
                    var selectedInvoices = matches.Where(
                        record => selected.Contains(record.Id)).ToArray();
                    var invoice = selectedInvoices.Length == 1
                        ? SelectedInvoice(selectedInvoices, current) : null;
                    if (!ReferenceEquals(register, current) || invoice == null ||
                        !RecordIsLatest(invoice.Record, current.Records("sale", "saleVoid",
                            "saleReturn", "saleAdjustment", "saleAdjustmentRequest")))
                    {
                        toast(T("invoiceAdjustmentChanged"));
                        return;
                    }
                    var id = invoice.Id;
                    // When the barrier comes back null, the cancellation ends at once. Otherwise
                    // the barrier is disposed only after the whole gated run has finished.
                    var mutationCloseBarrier = await MutationCloseBarrier.EnterAsync(
                        applicationCloseLargeAction, closed);
                    if (mutationCloseBarrier == null) return;
                    using (mutationCloseBarrier)
                    {
                    // The work runs inside SaleMutationGate under a synchronization key made of
                    // the invoice id and a new Guid, so every attempt has its own key. Because of
                    // ConfigureAwait(false), the barrier may be disposed off the UI thread.
                    await SaleMutationGate.RunAsync(async () =>
                    {
                        var synchronization = await BeginInvoiceSynchronizationThen(null,
                            "invoice-cancellation:" + id + ":" + Guid.NewGuid(), async () =>
                        {
                        if (!ReferenceEquals(register, current)) return;
                        // Invoices whose recorded time is 365 days or more before the local clock
                        // cannot be cancelled. For example, a sale from 400 days ago gets a toast
                        // before the cancel dialog opens.
                        if (DateTime.Now - CustomerLedger.Time(invoice.Record.Row) >=
                            TimeSpan.FromDays(365))
                        {
                            toast(T("invoiceTooOld"));
                            return;
                        }
                        // A null result means the user closed the cancel window, so nothing is
                        // sent.
                        var cancellation = await CancelWindow.InvoiceAsync(this, T, id);
                        if (cancellation == null) return;
                        // Errors from the cancel call are reported only while the register is
                        // unchanged; otherwise no error handler is passed.
                        await ApiAmendLargeAction(current, async api =>
                        {
                            await api.InvoiceCancel(new SaleVoidRequest(
                                id, cancellation.Reason, cancellation.Staff));
                        }, () => ReferenceEquals(register, current) ? ErrorNow : null);
                        var post = PostRestoreAction(current);
                        if ((bool)post["ok"])
                            toast(Trim(T("invoiceCancelled")));
                        if (ReferenceEquals(register, current)) await Filters();
                        }, () => ReferenceEquals(register, current));
                        // Any result other than Saved shows a toast, as long as the register is
                        // unchanged. A BrokenChain result gets its own message, and every other
                        // result gets the generic failure text.
                        if (synchronization != InvoiceSynchronizationResult.Saved &&
                            ReferenceEquals(register, current))
                        {
                            toast(T(synchronization ==
                                InvoiceSynchronizationResult.BrokenChain
                                    ? "invoiceRelationshipBroken"
                                    : "invoiceSynchronizationFailed"));
                        }
                    }).ConfigureAwait(false);
                    }
                }, false);

            // Shows the CEO the approved adjustment batches. Entries with the
            // invoiceAdjustmentApproval operation are ordered by InvoiceAdjustmentBatch and shown
            // with the listed columns. After a restore, a toast names the original requester and
            // the list reloads. Once the register has changed, the restore callback returns null
            // and does nothing.
            adjustmentHistory = registerRole == "CEO"
                ? Command(previewActions, "invoiceAdjustmentHistory", () =>
                    DataDialog.ShowAsync(
                        this, T, T("invoiceAdjustmentHistory"),
                        Output.Bound(this, () => source.RecentBackendBatches(adjustmentBatchLimit +
                            barcodeIdentityBatchLimit, true),
                        source.GetBackendBatches),
                        new[]
                        {
                            "changedAt", "amount", "status", "reason",
                            "requestedByName", "decidedAt", "decidedByName",
                            "decidedByDeviceId", "receiptIds",
                            "billChargeAmount", "discountAmount", "serviceChargeAmount"
                        },
                        history => InvoiceAdjustmentBatch.OrderedForDisplay(history
                            .Where(entry => entry.Operation == "invoiceAdjustmentApproval")
                            .Select(entry => entry.Batch),
                            (long?)null,
                            id => source.Body("saleAdjustmentRequest", id))
                            .Select(row => (System.Collections.Specialized.IOrderedDictionary)row).ToArray(),
                        (_, __, changedId) =>
                        {
                            if (!ReferenceEquals(register, source)) return null;
                            toast(string.Format(DisplayCulture, T("invoiceAdjustmentRestored"),
                                (string)source.Body("saleAdjustmentRequest",
                                    changedId)["requestedByName"]));
                            return Filters();
                        }), false) : null;

            // This also fires when Page reselects a row, so the preview reloads after every
            // redraw. The request button is enabled only while a row is selected.
            table.SelectionChanged += (_, _) =>
            {
                if (request != null) request.IsEnabled = table.SelectedItems.Count > 0;
                if (table.SelectedItem is SalesInvoiceTableRow row) ShowInvoice(row.Record);
            };
            table.MouseDoubleClick += (_, _) => ActionGuard.Run(() => ViewReceipt(), this);
            // PreviewKeyDown tunnels down to the focused control, so PageDown and PageUp change
            // the page before the grid can scroll. Marking the key as handled stops the grid's own
            // scrolling.
            KeyEventHandler keyboard = (_, e) =>
            {
                if (e.Key == Key.PageDown && next.IsEnabled)
                {
                    offset += pageSize;
                    Page();
                    e.Handled = true;
                }
                else if (e.Key == Key.PageUp && previous.IsEnabled)
                {
                    offset = Math.Max(0, offset - pageSize);
                    Page();
                    e.Handled = true;
                }
            };
            Fields.PreviewKeyDown += keyboard;
            // The handler is attached to Fields rather than to a control created here, so it is
            // removed when the layout unloads.
            layout.Unloaded += (_, _) => Fields.PreviewKeyDown -= keyboard;
            // A new page size always goes back to the first page, which keeps offset a multiple of
            // pageSize.
            pageLength.SelectionChanged += (_, _) =>
            {
                pageSize = (int)pageLength.SelectedItem;
                offset = 0;
                Page();
            };
            // Pressing Enter in the search or amount box applies all the filters, just like the
            // Filter command.
            foreach (var box in new[] { query, amount })
                box.PreviewKeyDown += (_, e) =>
                {
                    if (e.Key != Key.Enter) return;
                    e.Handled = true;
                    ActionGuard.Run(() => Filters(), this);
                };

            // The first load runs without being awaited, and fills the table once it completes.
            Filters();
        }
    }
}
