/*
 * Adds to the sale screen its keyboard shortcuts and quotation number, and the two small helpers
 * it creates per use: SaleRowClick (one row button click) and CheckoutChecks (one checkout's checks over cart lines,
 * products, sync state and loyalty points).
 * SalesInvoicesView builds and drives the sales-invoice browser: LoadInvoices fills reads,
 * ApplyFilters copies the filter inputs into the applied fields, Filter narrows reads into
 * matches, and UpdateSelection cuts one page out of matches. UpdateSelection then calls
 * RefreshPreview, which calls UpdateActions, so every filter or page change also refreshes the
 * table, the pager, the preview and the button states. Every button handler goes through
 * portal.RunAction, and most also go through portal.Screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Printing;
using System.Printing.Interop;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using QRCoder;

namespace RenteRo.External {
    /// <summary>
    /// Interaction logic for StaffPortal.xaml
    /// </summary>
    public partial class StaffPortal : Window {
        private sealed partial class SaleScreen {
        /// <summary>
        /// Handles keys for the whole sale screen: F12 pays and F10 leaves from anywhere, while Up,
        /// Down, Insert and Delete act on cart lines only when the code box or the list has focus.
        /// </summary>
        internal async void SaleKeyDown(object _, KeyEventArgs e) {
            // WPF reports F10, and keys pressed with Alt, as Key.System with the real key in
            // SystemKey, so without this F10 would never match.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.F12) {
                // The key is marked handled even on a repeat or when pay is disabled, so holding
                // F12 never starts a second payment and the key does not reach other controls.
                e.Handled = true;
                if (!e.IsRepeat && pay.IsEnabled)
                    await portal.RunAction(complete);
                return;
            }
            if (key == Key.F10) {
                e.Handled = true;
                if (!e.IsRepeat)
                    await portal.RunAction(leaveSale);
                return;
            }
            if (!code.IsKeyboardFocusWithin && !list.IsKeyboardFocusWithin)
                return;
            // Up and Down typed in the code box move the list selection, clamped to the ends. At
            // index 0, Up stays at 0. With no selection (-1), Down goes to 0.
            if (code.IsKeyboardFocusWithin && (key == Key.Up || key == Key.Down) && lines.Count > 0) {
                e.Handled = true;
                list.SelectedIndex = Math.Max(0, Math.Min(lines.Count - 1,
                    list.SelectedIndex + (key == Key.Up ? -1 : 1)));
                list.ScrollIntoView(list.SelectedItem);
                return;
            }
            // Continues only for Insert or Delete with a SaleRow selected. Delete is left alone
            // while the code box holds text, so it still deletes characters there.
            if (!(list.SelectedItem is SaleRow row)
                || (key != Key.Insert && (key != Key.Delete
                    || (code.IsKeyboardFocusWithin && code.Text.Length > 0))))
                return;
            e.Handled = true;
            if (!e.IsRepeat)
                await portal.RunAction(() => portal.Screen(() => {
                    if (key == Key.Insert)
                        edit(row.Index);
                    else
                        remove(row.Index);
                }));
        }
        internal void ShowQuotationNumber(TextBlock quoteNumber) {
            quoteNumber.Text = portal.T("quotationNumber") + " · "
                + QuotationNumber(quotation);
        }
        internal void Translate(GridViewColumn column, string key) {
            column.Header = portal.T(key);
        }
        }
        /// <summary>
        /// One row button click: the sale screen and the row it was pressed on.
        /// </summary>
        private sealed class SaleRowClick {
            public SaleScreen screen;
            public SaleRow row;
        internal Task RemoveRow(SaleRow row) {
            return screen.portal.Screen(() => screen.remove(row.Index));
        }
        internal Task EditRow(SaleRow row) {
            return screen.portal.Screen(() => screen.edit(row.Index));
        }
        }
        /// <summary>
        /// One checkout's checks: the register it started on, the enabled products (id to weighed),
        /// and the loyalty policy and membership the points are computed from.
        /// </summary>
        private sealed class CheckoutChecks {
            public SaleScreen screen;
            public RegisterStorage current;
            public Dictionary<string, bool> activeProducts;
            public JObject policy;
            public bool isMember;
        /// <summary>
        /// A line counts as retired when its product id is no longer a key of activeProducts.
        /// </summary>
        internal bool IsRetiredProduct(JToken line) {
            return !activeProducts.ContainsKey((string)line["product"]);
        }
        /// <summary>
        /// Looks the product up directly, so it expects a product that IsRetiredProduct has already
        /// found in activeProducts. The stored value is compared with the line's weighed flag.
        /// </summary>
        internal bool WeighingChanged(JToken line) {
            return SaleAmounts.IsWeighed(line) != activeProducts[(string)line["product"]];
        }
        internal bool IsSyncPending(JObject rule) {
            // A null rule counts as not pending.
            return rule != null && current.SyncState((string)rule["id"])
                == "saleSyncPending";
        }
        internal bool IsUnsynced(string id) {
            // Any state other than saleSyncComplete counts as unsynced, including the pending
            // state.
            return current.SyncState(id) != "saleSyncComplete";
        }
        internal long EarnedPoints(string method) {
            return Loyalty.Earned(policy, isMember, screen.wholesale, method, screen.lines);
        }
        }

        private sealed partial class SalesInvoicesView {
            /// <summary>
            /// The applied fields hold the filters in force, while the input controls may hold
            /// edits not yet applied. reads holds every loaded invoice and matches the filtered
            /// ones. offset is the index of the first row on the page, and selected holds the ids
            /// ticked for printing or PDF.
            /// </summary>
            public RegisterStorage source;
            public StaffPortal portal;
            public WrapPanel filters;
            public Grid layout;
            public Border previewCard;
            public int offset;
            public int pageSize;
            public List<SalesInvoiceRecord> matches;
            public List<SalesInvoiceRecord> reads;
            public DataGrid table;
            public TextBlock countLabel;
            public HashSet<string> selected;
            public Button print58;
            public Button printA4;
            public Button savePdf;
            public Button view;
            public Button delivery;
            public Button request;
            public Button deactivate;
            public Button adjustmentHistory;
            public Button saleReturn;
            public TextBlock previewTitle;
            public SalesInvoiceRecord shownInvoice;
            public SalesReceiptPreview preview;
            public JObject store;
            public TextBlock summary;
            public Button first;
            public Button previous;
            public Button last;
            public Button next;
            public WrapPanel pageNumbers;
            public DatePicker start;
            public DatePicker end;
            public TextBox amount;
            public DateTime? appliedStart;
            public DateTime? appliedEnd;
            public string appliedMethod;
            public ComboBox method;
            public string appliedKind;
            public ComboBox kind;
            public string appliedQuery;
            public TextBox query;
            public long? appliedAmount;
            public bool appliedMyKasih;
            public CheckBox myKasih;
            public KeyEventHandler keyboard;
            public ComboBox pageLength;

            /// <summary>
            /// Loads only records of kind "sale", newest first. With the default comparer a null
            /// Date sorts lowest, so undated invoices come last.
            /// </summary>
            internal List<SalesInvoiceRecord> LoadInvoices() {
                return source.Records(new[] { "sale" })
                    .Select(record => new SalesInvoiceRecord(record))
                    .OrderByDescending(invoice => invoice.Date)
                    .ToList();
            }
            /// <summary>
            /// Each input is stacked under a muted label, and the same translated text becomes its
            /// automation name for screen readers.
            /// </summary>
            internal void AddFilter(string key, FrameworkElement input, double width) {
                TextBlock label = DeskParts.Text(13, true, "DeskMuted");
                label.Text = portal.T(key);
                label.Margin = new Thickness(0, 0, 0, 6);
                StackPanel field = new StackPanel {
                    Width = width, Margin = new Thickness(0, 0, 8, 6)
                };
                field.Children.Add(label);
                field.Children.Add(input);
                filters.Children.Add(field);
                AutomationProperties.SetName(input, portal.T(key));
            }
            internal TextBox TextFilter(string key, double width) {
                TextBox input = new TextBox {
                    MinHeight = 0, Height = 40, Padding = new Thickness(10, 5, 10, 5)
                };
                AddFilter(key, input, width);
                return input;
            }
            /// <summary>
            /// Each item shows the translated text and keeps the raw key in Tag. The first key is
            /// selected, so it serves as the default choice.
            /// </summary>
            internal ComboBox ChoiceFilter(string key, double width, params string[] keys) {
                ComboBox input = new ComboBox {
                    Style = (Style)portal.FindResource("DeskSelect"), MinHeight = 37
                };
                foreach (string option in keys)
                    input.Items.Add(new ComboBoxItem { Content = portal.T(option), Tag = option });
                input.SelectedIndex = 0;
                AddFilter(key, input, width);
                return input;
            }
            internal DatePicker DateFilter(string key) {
                DatePicker input = new DatePicker {
                    MinHeight = 37,
                    Language = XmlLanguage.GetLanguage(portal.DisplayCulture.IetfLanguageTag)
                };
                // Makes the inner text box read-only once the template exists, so dates are only
                // picked from the calendar.
                input.Loaded += (_, __) => {
                    if (input.Template?.FindName("PART_TextBox", input) is TextBox text)
                        text.IsReadOnly = true;
                };
                // Delete clears the date, unless the calendar is open and needs the key itself.
                input.PreviewKeyDown += (_, e) => {
                    if (e.Key != Key.Delete || input.IsDropDownOpen)
                        return;
                    input.SelectedDate = null;
                    e.Handled = true;
                };
                AddFilter(key, input, 154);
                return input;
            }
            internal Button ActionButton(Panel panel, string key, Func<Task> action,
                    bool primary = false) {
                Button button = new Button {
                    Content = portal.T(key), MinHeight = 29, MinWidth = 0, FontSize = 13,
                    Padding = new Thickness(9, 3, 9, 3), Margin = new Thickness(0, 0, 5, 4)
                };
                if (primary)
                    button.Style = (Style)portal.FindResource("DeskPrimaryButton");
                // Clicks run through portal.RunAction, like every other action on this view.
                button.Click += async (_, __) => await portal.RunAction(action);
                panel.Children.Add(button);
                return button;
            }
            /// <summary>
            /// Below 1080 pixels wide, the preview card moves from column 1, to the right of the
            /// table, to row 1 under it. The unused column or row is set to size zero.
            /// </summary>
            internal void Resize(object sender, SizeChangedEventArgs e) {
                if (!e.WidthChanged)
                    return;
                bool narrow = e.NewSize.Width < 1080;
                layout.ColumnDefinitions[1].Width = narrow ? new GridLength(0)
                    : new GridLength(1, GridUnitType.Star);
                layout.RowDefinitions[1].Height = narrow
                    ? new GridLength(1.1, GridUnitType.Star) : new GridLength(0);
                Grid.SetColumn(previewCard, narrow ? 0 : 1);
                Grid.SetRow(previewCard, narrow ? 1 : 0);
                previewCard.Margin = narrow ? new Thickness(0, 9, 0, 0)
                    : new Thickness(12, 0, 0, 0);
            }
            internal double PreviewHeight() {
                // Row 1 means the narrow, stacked layout, which gets the taller preview.
                return Grid.GetRow(previewCard) == 1 ? 220 : 170;
            }
            internal void ShowPage(int page) {
                // Page 3 with pageSize 20 gives offset 40. UpdateSelection clamps an offset past
                // the end.
                offset = (page - 1) * pageSize;
                UpdateSelection();
            }
            internal int PageCount() {
                // Rounds up and is never below 1. With 45 matches and pageSize 20 this gives
                // (45+19)/20 = 3, and with 0 matches it gives 1.
                return Math.Max(1, (matches.Count + pageSize - 1) / pageSize);
            }
            internal int CurrentPage() {
                return offset / pageSize + 1;
            }
            /// <summary>
            /// The page is read through a callback when clicked, not when the button is made, so
            /// previous and next use the current page at that moment.
            /// </summary>
            internal Button PageButton(Panel panel, string key, string symbol, Func<int> page) {
                Button button = ActionButton(panel, key,
                    () => portal.Screen(() => ShowPage(page())));
                AutomationProperties.SetName(button, portal.T(key));
                button.ToolTip = portal.T(key);
                // The content becomes a symbol, so the translated key stays available only as the
                // tooltip and the automation name.
                button.Content = symbol;
                button.Padding = new Thickness(10, 5, 10, 5);
                return button;
            }
            internal int PreviousPage() {
                return CurrentPage() - 1;
            }
            internal int NextPage() {
                return CurrentPage() + 1;
            }
            internal Task ApplyFiltersAction() {
                return portal.Screen(ApplyFilters);
            }
            internal Task ClearFiltersAction() {
                return portal.Screen(ClearFilters);
            }
            internal Task ViewAction() {
                return portal.Screen(ViewSelected);
            }
            internal Task DeliveryAction() {
                return portal.Screen(OpenDelivery);
            }
            internal void OpenDelivery() {
                SalesInvoiceRecord invoice = Selected();
                if (invoice != null)
                    portal.DeliveryOrderPage(invoice.Record, portal.SalesInvoices);
            }
            internal Task Print58Action() {
                return PrintSelected("print58");
            }
            internal Task PrintA4Action() {
                return PrintSelected("printA4");
            }
            internal Task PdfAction() {
                return PrintSelected("pdf");
            }
            internal Task RequestAction() {
                return portal.Screen(OpenRequests);
            }
            internal void OpenRequests() {
                portal.Requests("invoiceRequest");
            }
            internal Task NewSaleReturnAction() {
                return portal.Screen(NewSaleReturn);
            }
            internal void NewSaleReturn() {
                portal.SaleReturns(null, portal.SalesInvoices, "");
            }
            internal Task SaleReturnAction() {
                return portal.Screen(OpenSaleReturn);
            }
            internal void OpenSaleReturn() {
                SalesInvoiceRecord invoice = Selected();
                if (invoice != null)
                    portal.SaleReturns(invoice.Record, portal.SalesInvoices, "");
            }
            internal Task EditAction() {
                return portal.Screen(EditSelected);
            }
            internal void EditSelected() {
                SalesInvoiceRecord invoice = Selected();
                if (invoice != null)
                    portal.EditInvoice(invoice.Record, portal.SalesInvoices);
            }
            internal Task DeactivateAction() {
                return portal.Screen(DeactivateSelected);
            }
            internal void DeactivateSelected() {
                SalesInvoiceRecord invoice = Selected();
                if (invoice != null)
                    portal.EditInvoiceAction(invoice.Record, portal.SalesInvoices,
                        "deactivateInvoice");
            }
            internal Task HistoryAction() {
                return portal.Screen(OpenHistory);
            }
            internal void OpenHistory() {
                SalesInvoiceRecord invoice = Selected();
                if (invoice != null)
                    portal.InvoiceAdjustmentHistory(invoice.Record, portal.SalesInvoices);
            }
            /// <summary>
            /// The highlighted grid row, which is separate from the ticked set in selected.
            /// </summary>
            internal SalesInvoiceRecord Selected() {
                return (table.SelectedItem as InvoiceGridRow)?.Invoice;
            }
            internal void UpdateActions() {
                countLabel.Text = portal.F("invoiceOutputCount", selected.Count) + "  ";
                // Print and PDF work on the ticked invoices or, with none ticked, on a highlighted
                // invoice that is not voided.
                if (print58 != null)
                    print58.IsEnabled = printA4.IsEnabled = savePdf.IsEnabled =
                        selected.Count > 0
                        || Selected() is SalesInvoiceRecord current && !current.Voided;
                view.IsEnabled = Selected() != null;
                if (delivery != null)
                    delivery.IsEnabled = Selected()?.Voided == false;
                if (request != null)
                    request.IsEnabled = Selected()?.Voided == false;
                if (deactivate != null)
                    deactivate.IsEnabled = Selected()?.Voided == false;
                if (adjustmentHistory != null)
                    adjustmentHistory.IsEnabled = Selected() != null;
                if (saleReturn != null)
                    saleReturn.IsEnabled = Selected() != null;
            }
            internal void RefreshPreview() {
                SalesInvoiceRecord invoice = Selected();
                previewTitle.Text = invoice == null ? portal.T("invoicePreview")
                    : portal.T("invoicePreview") + " · " + invoice.Number;
                previewTitle.TextWrapping = TextWrapping.Wrap;
                // The receipt is rebuilt only when the highlighted invoice object changes. The
                // title and the button states are refreshed every time.
                if (!ReferenceEquals(shownInvoice, invoice)) {
                    shownInvoice = invoice;
                    preview.Show(invoice == null ? null
                        : portal.RenderableReceipt(invoice, store, source));
                }
                UpdateActions();
            }
            internal void ViewSelected() {
                if (Selected() == null)
                    return;
                RefreshPreview();
                preview.BringIntoView();
                preview.Focus();
            }
            internal void UpdateSelection() {
                // Keeps the id of the highlighted invoice, so it stays highlighted if it is still
                // on the new page.
                string current = Selected()?.Id;
                int total = matches.Count;
                // Clamps offset to the start of the last page. With 45 matches and pageSize 20 the
                // largest offset is (44/20)*20 = 40. With 0 matches, -1/20 truncates to 0.
                offset = Math.Max(0, Math.Min(offset, Math.Max(0,
                    ((total - 1) / pageSize) * pageSize)));
                var rows = matches.Skip(offset).Take(pageSize)
                    .Select(GridRow).ToList();
                table.ItemsSource = rows;
                table.SelectedItem = rows.FirstOrDefault(row =>
                    row.Invoice.Id == current) ?? rows.FirstOrDefault();
                summary.Text = matches.Count == 0 ? portal.T("invoiceNoResults")
                    : portal.F("catalogRange", offset + 1,
                        Math.Min(offset + pageSize, matches.Count), total);
                first.IsEnabled = previous.IsEnabled = CurrentPage() > 1;
                last.IsEnabled = next.IsEnabled = CurrentPage() < PageCount();
                // A window of ten around the current page lets a cashier reach a
                // distant page directly.
                pageNumbers.Children.Clear();
                // Shows at most ten page numbers, starting four before the current page. On page
                // 12 of 30 this is 8 to 17. On page 29 of 30 end is 30, so it shows 21 to 30.
                int end = Math.Min(PageCount(),
                    Math.Max(1, CurrentPage() - 4) + 9);
                for (int number = Math.Max(1, end - 9); number <= end; number++) {
                    int target = number;
                    Button pageButton = ActionButton(pageNumbers, "", () => portal.Screen(()
                        => ShowPage(target)),
                        target == CurrentPage());
                    pageButton.Content = target.ToString();
                    pageButton.Padding = new Thickness(10f, 5f, 10f, 5f);
                    AutomationProperties.SetName(pageButton,
                        portal.F("invoicePageNumber", target));
                    // The current page is drawn as primary and disabled, so it marks the position
                    // instead of acting as a link.
                    pageButton.IsEnabled = target != CurrentPage();
                }
                RefreshPreview();
            }
            internal InvoiceGridRow GridRow(SalesInvoiceRecord invoice) {
                // Missing values get fallbacks: a dash for no date and the walk-in label for a
                // blank customer. A voided invoice shows voided in place of its method.
                return new InvoiceGridRow(invoice, new[] {
                    invoice.Number,
                    invoice.Date?.ToString("g", portal.DisplayCulture) ?? "—",
                    invoice.Voided ? portal.T("voided")
                        : portal.T(invoice.Method),
                    portal.T(invoice.Type),
                    string.IsNullOrWhiteSpace(invoice.Customer)
                        ? portal.T("saleWalkIn") : invoice.Customer,
                    invoice.Items.Count.ToString(), Rm(invoice.Total)
                }, selected, UpdateActions);
            }
            /// <summary>
            /// All inputs are checked before any applied field is set, so a bad date range or
            /// amount leaves the previous filters in force.
            /// </summary>
            internal void ApplyFilters() {
                DateTime? from = start.SelectedDate;
                DateTime? to = end.SelectedDate;
                if (from.HasValue && to.HasValue && from.Value > to.Value)
                    throw new PortalError("invalid_date_range");
                // A blank amount means no minimum. Otherwise it is parsed with factor 100 and
                // capped at MaximumCountedCash.
                long? minimum = string.IsNullOrWhiteSpace(amount.Text) ? (long?)null
                    : Units(amount.Text, 100, 0, MaximumCountedCash);
                appliedStart = from;
                appliedEnd = to;
                appliedMethod = SelectedTag(method);
                appliedKind = SelectedTag(kind);
                appliedQuery = query.Text;
                appliedAmount = minimum;
                appliedMyKasih = myKasih.IsChecked.GetValueOrDefault();
                // Filtering always goes back to the first page.
                offset = 0;
                Filter();
            }
            internal void ClearFilters() {
                start.SelectedDate = end.SelectedDate = null;
                method.SelectedIndex = kind.SelectedIndex = 0;
                query.Clear();
                amount.Clear();
                myKasih.IsChecked = false;
                // Resets every input to its default and then applies, so the applied fields and
                // the table match the cleared controls.
                ApplyFilters();
            }
            internal void Filter() {
                matches = reads.Where(invoice => invoice.Matches(appliedStart, appliedEnd,
                    appliedMethod, appliedKind, appliedQuery, appliedAmount,
                    appliedMyKasih)).ToList();
                // Ticked invoices that the filter hides, or that are voided, are unticked, so
                // output only covers invoices the cashier can see.
                selected.IntersectWith(matches.Where(invoice => !invoice.Voided)
                    .Select(invoice => invoice.Id));
                UpdateSelection();
            }
        }
    }
}
