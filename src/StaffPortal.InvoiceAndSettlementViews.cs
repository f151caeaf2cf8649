/*
 * The nested helper classes drive two staff views: the sales-invoice list and the settlement
 * history. To output invoices, the code takes the checked invoices (or the focused one), re-reads
 * each from the register and renders it as a receipt for printing or PDF. To close a shift, it
 * checks the counted cash and confirms that the set of unsettled sales has not changed. The
 * settlement history shares its records list, visible rows and selection set with its rows, and
 * every filter change rebuilds the rows, trims the selection and refreshes the buttons and status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Printing;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QRCoder;
using MigraDoc.DocumentObjectModel;
using MigraDoc.Rendering;
using PdfSharp.Fonts;

namespace RenteRo.External {
    public partial class StaffPortal : Window {
        private sealed partial class SalesInvoicesView {
            /// <summary>
            /// Checked ids decide what is output, and the list keeps the order of matches, not the
            /// order of checking. When nothing is checked, the invoice from Selected is used, so a
            /// focused row can be output without ticking it. If both are empty, an empty list is
            /// still passed on.
            /// </summary>
            internal Task PrintSelected(string format) {
                var selectedInvoices = matches.Where(invoice => selected.Contains(invoice.Id)).ToList();
                if (selectedInvoices.Count == 0) {
                    var focused = Selected();
                    if (focused != null) selectedInvoices.Add(focused);
                }
                return portal.OutputSalesInvoices(selectedInvoices, store, source, format);
            }
            internal bool IsChecked(SalesInvoiceRecord invoice) {
                return selected.Contains(invoice.Id);
            }
            internal void OnGridSelectionChanged(object b, SelectionChangedEventArgs __) {
                RefreshPreview();
            }
            internal void ViewOnDoubleClick(object b, MouseButtonEventArgs e) {
                // Only clicks that land inside a DataGridRow and outside the first column call
                // ViewSelected, so header clicks, empty grid space and the first column do nothing here.
                if (!ReferenceEquals(table.CurrentColumn, table.Columns[0]) && ItemsControl.ContainerFromElement(table, e.OriginalSource as DependencyObject) is DataGridRow) ViewSelected();
            }
            internal async void RefreshOnF5(object b, KeyEventArgs e) {
                if (e.Key == Key.F5) {
                    // Handled is set even for auto-repeat, so a held F5 never reaches other
                    // handlers, while RefreshAction runs only once per physical press.
                    e.Handled = true;
                    if (!e.IsRepeat) await portal.RunAction(RefreshAction);
                }
            }
            internal void DetachKeyboard(object b, RoutedEventArgs __) {
                // Removal needs the same delegate instance that was added to
                // Fields.PreviewKeyDown, otherwise the handler stays attached.
                portal.Fields.PreviewKeyDown -= keyboard;
            }
            internal void ChangePageSize(object b, SelectionChangedEventArgs __) {
                pageSize = (int)pageLength.SelectedItem;
                // Paging restarts at the first page; with offset 40 and a new size of 100, keeping
                // the offset would start mid-page.
                offset = 0;
                UpdateSelection();
            }
            internal async void ApplyOnReturn(object b, KeyEventArgs e) {
                if (e.Key == Key.Return) {
                    e.Handled = true;
                    // The delegate is cached in cachedReturnAction, so every Return press reuses one instance.
                    await portal.RunAction(cachedReturnAction ?? (cachedReturnAction = ReturnKeyAction));
                }
            }
            internal Task ReturnKeyAction() {
                return portal.Screen(ApplyFilters);
            }
            public Func<Task> cachedReturnAction;
            /// <summary>
            /// F5 and the refresh button sync first, then reload the sales and reapply the filters
            /// in force, unless the register, the window or the page changed during the sync.
            /// </summary>
            internal async Task RefreshAction() {
                await portal.SyncRegister();
                if (source != portal.register || portal.closed || !portal.Fields.Children.Contains(layout)) return;
                reads = LoadInvoices();
                Filter();
            }
        }
        private sealed class DateFilterScope {
            public DatePicker input;
            internal void MakeTextReadOnly(object b, RoutedEventArgs __) {
                // The text part is made read-only, so a date can only come from the calendar; if
                // the template has no PART_TextBox, nothing changes.
                if (input.Template?.FindName("PART_TextBox", input) is TextBox text) text.IsReadOnly = true;
            }
            internal void ClearOnDelete(object b, KeyEventArgs e) {
                // While the calendar drop-down is open, Delete is left to the calendar; otherwise
                // it clears the date.
                if (e.Key != Key.Delete || input.IsDropDownOpen) return;
                input.SelectedDate = null;
                e.Handled = true;
            }
        }
        private sealed class InvoiceActionButtonScope {
            public System.Func<Task> action;
            public StaffPortal.SalesInvoicesView view;
            internal async void RunOnClick(object b, RoutedEventArgs __) {
                await view.portal.RunAction(action);
            }
        }
        private sealed class PageButtonScope {
            public System.Func<int> page;
            public StaffPortal.SalesInvoicesView view;
            public System.Action showPage;
            internal Task ShowPageAction() {
                return view.portal.Screen(showPage ?? (showPage = new Action(ShowRequestedPage)));
            }
            internal void ShowRequestedPage() {
                // page is invoked when the action runs, not when the handler was built, so it
                // yields the current page number.
                view.ShowPage(page.Invoke());
            }
        }
        private sealed class SelectionUpdateScope {
            public string current;
            public StaffPortal.SalesInvoicesView view;
            internal bool IsCurrentRow(StaffPortal.InvoiceGridRow row) {
                return row.Invoice.Id == current;
            }
        }
        private sealed class PageNumberScope {
            public int target;
            public StaffPortal.SelectionUpdateScope selectionUpdate;
            public System.Action showPage;
            internal Task ShowPageAction() {
                return selectionUpdate.view.portal.Screen(showPage ?? (showPage = new Action(ShowTargetPage)));
            }
            internal void ShowTargetPage() {
                selectionUpdate.view.ShowPage(target);
            }
        }
        private sealed class InvoiceOutputScope {
            public RegisterStorage source;
            public System.Collections.Generic.IReadOnlyList<SalesInvoiceRecord> invoices;
            public StaffPortal portal;
            public Newtonsoft.Json.Linq.JObject store;
            public SalesReceipt[] pages;
            public Microsoft.Win32.SaveFileDialog save;
            /// <summary>
            /// Sale records are read once and keyed by id, so each receipt is built from the stored
            /// current state rather than the list's copy. A missing or voided invoice throws
            /// PortalError and aborts the whole batch, so no partial set is produced.
            /// </summary>
            internal SalesReceipt[] RenderReceipts() {
                var latest = source.Records("sale").ToDictionary(Id);
                return invoices.Select(invoice => {
                    if (!latest.TryGetValue(invoice.Id, out var current) || StockVoid(current)) throw new PortalError("invoiceDeactivatedUnavailable");
                    return portal.RenderableReceipt(new SalesInvoiceRecord(current), store, source);
                }).ToArray();
            }
            internal void SavePdf() {
                // pages must already be filled, as RenderReceipts fills them; the file goes to the path
                // chosen in save.
                SalesReceiptLayout.SavePdf(pages, save.FileName);
            }
        }
        private sealed class ReceiptRenderScope {
            public System.Collections.Generic.Dictionary<string, Newtonsoft.Json.Linq.JObject> latest;
            public StaffPortal.InvoiceOutputScope output;
            internal SalesReceipt RenderReceipt(SalesInvoiceRecord invoice) {
                // Same availability check as RenderReceipts, applied to one invoice against the shared latest
                // dictionary.
                if (!latest.TryGetValue(invoice.Id, out var current) || StockVoid(current)) throw new PortalError("invoiceDeactivatedUnavailable");
                return output.portal.RenderableReceipt(new SalesInvoiceRecord(current), output.store, output.source);
            }
        }
        private sealed class ConditionalInputScope {
            public System.Windows.Controls.StackPanel @field;
            public System.Func<bool> visible;
            public System.Windows.Controls.SelectionChangedEventHandler triggerHandler;
            internal void Refresh() {
                // visible is re-evaluated on every call, and OnTriggerChanged reruns it after each selection
                // change.
                @field.Visibility = visible() ? Visibility.Visible : Visibility.Collapsed;
            }
            internal void OnTriggerChanged(object b, SelectionChangedEventArgs __) => Refresh();
        }
        private sealed class SettlementCloseScope {
            public StaffPortal portal;
            public RegisterStorage db;
            public System.Collections.Generic.HashSet<string> versions;
            public System.Windows.Controls.TextBox cash;
            public long counted;
            /// <summary>
            /// True only when the unsettled sale ids equal versions exactly; any sale added or
            /// settled since versions was taken makes it false, which blocks settling against a
            /// stale list.
            /// </summary>
            internal bool SalesUnchanged() {
                var current = portal.UnsettledSales(db).Select(row => (string)row["id"]).ToHashSet();
                return current.SetEquals(versions);
            }
            internal string CheckCountedCash() {
                // Returns null when the entry is valid and a translated message otherwise; on
                // success counted holds the parsed value.
                if (string.IsNullOrWhiteSpace(cash.Text)) return portal.T("settlementCashRequired");
                // A PortalError from Units becomes invalid_amount, and counted keeps its previous
                // value.
                try { counted = Units(cash.Text.Trim(), 100, 0, MaximumCountedCash); return null; } catch (PortalError) { return portal.T("invalid_amount"); }
            }
        }
        private sealed partial class SettlementHistoryView {
            public DataGrid table;
            public HashSet<string> selection;
            public List<SelectableRegisterRow> visible;
            public StaffPortal portal;
            public DatePicker from, to;
            public TextBox search;
            public RegisterStorage db;
            public StackPanel card;
            public List<JObject> records;
            public Button open, a4, roll, pdf;
            public TextBlock status;
            public Action bfm;
            public Action clearDates;
            internal JObject FocusedRecord() {
                return (table.SelectedItem as SelectableRegisterRow)?.Record;
            }
            /// <summary>
            /// The grid's current row wins. Otherwise exactly one checked visible row is used, so
            /// with two checked this returns null and Open stays disabled.
            /// </summary>
            internal JObject RecordToOpen() {
                var row = FocusedRecord();
                if (row == null) {
                    if (selection.Count != 1) return null;
                    var selected = visible.FirstOrDefault(item => item.Checked);
                    if (selected == null) return null;
                    row = selected.Record;
                }
                return row;
            }
            internal void Reopen(string focus) {
                // The history is reopened with the current dates, search text and selection,
                // focused on the given id.
                portal.OpenSettlementHistory(from.SelectedDate, to.SelectedDate, search.Text, selection, focus);
            }
            internal Task ViewClosingAction() {
                return portal.Screen(ViewClosing);
            }
            internal void ViewClosing() {
                var row = RecordToOpen();
                if (row != null) {
                    // The same refresh is passed for both callbacks, so either outcome reopens the
                    // history focused on this settlement.
                    Action refresh = () => Reopen(Id(row));
                    portal.SettlementDetails(row, refresh, refresh);
                }
            }
            internal async Task PrintA4Action() {
                // The a4, 58 and pdf handlers differ only in the format string they pass to OutputChecked.
                await OutputChecked("a4");
            }
            internal async Task Print58Action() {
                await OutputChecked("58");
            }
            internal async Task PdfAction() {
                await OutputChecked("pdf");
            }
            internal Task ClearDatesAction() {
                return portal.Screen(clearDates ?? (clearDates = new Action(ClearDates)));
            }
            internal void ClearDates() {
                from.SelectedDate = null;
                to.SelectedDate = null;
            }
            internal async Task RefreshAction() {
                await portal.SyncRegister();
                // The register, the window or the card may have changed during the sync await; in
                // that case the method stops so stale data is not shown.
                if (db != portal.register || portal.closed || !portal.Fields.Children.Contains((UIElement)card.Parent)) return;
                // Newest first, with ties ordered by id so equal times keep a stable order.
                records = db.Records("settlement").OrderByDescending(CustomerLedger.Time).ThenBy(Id).ToList();
                ApplyFilters(Id(FocusedRecord()));
            }
            internal bool RangeValid() {
                // Either bound may be empty; only both set with from after to is invalid, for
                // example from the 10th to the 9th.
                return !from.SelectedDate.HasValue || !to.SelectedDate.HasValue || from.SelectedDate <= to.SelectedDate;
            }
            internal void UpdateActions() {
                open.IsEnabled = RecordToOpen() != null;
                // Output needs at least one checked row and a valid range, but Open only needs RecordToOpen
                // to find a row.
                a4.IsEnabled = roll.IsEnabled = pdf.IsEnabled = selection.Count > 0 && RangeValid();
                // Status precedence: an invalid range first, then no records at all versus no
                // matches, then the visible and selected counts.
                status.Text = !RangeValid() ? portal.T("settlementHistoryRangeInvalid") : visible.Count == 0 ? portal.T(records.Count == 0 ? "settlementNoHistory" : "settlementHistoryNoMatches") : portal.F("settlementHistorySelection", visible.Count, selection.Count);
            }
            internal void ApplyFilters(string focus) {
                var needle = search.Text.Trim();
                var filtered = new List<SelectableRegisterRow>();
                // An invalid range leaves filtered empty, so the grid shows nothing until the
                // dates are corrected.
                if (RangeValid()) foreach (var row in records) {
                    var time = CustomerLedger.Time(row);
                    // Only calendar dates are compared, and both bounds are inclusive: a record at
                    // 14:30 on the to date is kept.
                    if (from.SelectedDate.HasValue && time.Date < from.SelectedDate.Value || to.SelectedDate.HasValue && time.Date > to.SelectedDate.Value) continue;
                    var number = SalesInvoiceRecord.DisplayNumber(null, Id(row));
                    var formatted = time.ToString("g", portal.DisplayCulture);
                    // The search is case-insensitive, and a hit in the display number, the raw id
                    // or the formatted time keeps the row.
                    if (needle.Length > 0 && number.IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0 && Id(row).IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0 && formatted.IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    var body = Body(row);
                    // Column order is number, time, receipt count, one value per settlement
                    // method, total and counted cash; a missing method or counted-cash value shows
                    // a dash.
                    var values = new[] { number, formatted, ((JArray)body["receipts"]).Count.ToString("N0", portal.DisplayCulture) }.Concat(SettlementMethods.Select(method => (long?)body["salesByMethod"]?[method] is long sold ? Rm(sold) : "—")).Concat(new[] { Rm((long)body["total"]), (long?)body["countedCash"] is long counted ? Rm(counted) : "—" }).ToArray();
                    filtered.Add(new SelectableRegisterRow(row, values, selection, UpdateActions));
                }
                visible = filtered;
                // The selection is trimmed to visible rows only when the range is valid, so an
                // invalid range keeps earlier choices until it is fixed.
                if (RangeValid()) selection.IntersectWith(visible.Select(item => Id(item.Record)));
                table.ItemsSource = visible;
                // The previously focused row is reselected by id; if it is filtered out, nothing
                // is selected.
                table.SelectedItem = visible.FirstOrDefault(item => Id(item.Record) == focus);
                UpdateActions();
            }
            /// <summary>
            /// Text and date changes rebuild the rows while keeping the current row's focus; a grid
            /// selection change only refreshes buttons and status.
            /// </summary>
            internal void OnSearchChanged(object b, TextChangedEventArgs __) => ApplyFilters(Id(FocusedRecord()));
            internal void OnFromChanged(object b, SelectionChangedEventArgs __) => ApplyFilters(Id(FocusedRecord()));
            internal void OnToChanged(object b, SelectionChangedEventArgs __) => ApplyFilters(Id(FocusedRecord()));
            internal void OnGridSelectionChanged(object b, SelectionChangedEventArgs __) => UpdateActions();
        }
    }
}
