/*
 * These nested helpers run the portal's staff screens. Request lists and rows let a CEO review
 * invoice change requests, and an invoice adjustment form either files a request or saves the change directly. A stock book
 * view builds daily, size and movement tables and can print them. Most click handlers hand a
 * synchronous method to Screen, and rule failures are reported by throwing PortalError with a
 * message key. State comes from fields the portal fills in, such as the register source, the line
 * array and the index being edited.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenteRo.External;

public partial class StaffPortal : Window {
    private sealed class RequestList {
        public StaffPortal portal;
        public RegisterStorage source;
        public string kind;
        public bool ceo;

        /// <summary>
        /// After the sync is awaited, the window may have closed or switched registers. The list is
        /// redrawn only if neither happened, so rows are never shown against a different register.
        /// </summary>
        internal async Task Refresh() {
            await portal.SyncRegister();
            if (!portal.closed && portal.register == source) {
                portal.Requests(kind);
            }
        }

        /// <summary>
        /// A CEO sees every request; other users see only rows whose owner equals the source's
        /// user. A row without an owner never matches.
        /// </summary>
        internal bool IsVisible(JObject row) {
            return ceo || (long?)Body(row)["owner"] == source.User;
        }

        internal void Reload() {
            portal.Requests(kind);
        }
    }

    private sealed class RequestRow {
        public JObject request;
        public string action;
        public string number;
        public string state;
        public JObject body;
        public RequestList list;

        internal string TitleText() {
            return list.portal.T(action) + " · " + number;
        }

        /// <summary>
        /// While the request's sync state is saleSyncPending, the pendingRecord text replaces the
        /// row's own state. The time is then shown in the display culture's general short format.
        /// </summary>
        internal string StatusText() {
            return list.portal.T(list.source.SyncState((string)request["id"]) == "saleSyncPending" ? "pendingRecord" : state) + " · " + CustomerLedger.Time(request).ToString("g", list.portal.DisplayCulture);
        }

        /// <summary>
        /// The null-conditional means a missing reason leaves the text empty after the separator.
        /// </summary>
        internal string ReasonText() {
            return list.portal.T("reason") + " · " + body["reason"]?.ToString();
        }

        internal string MethodText() {
            return list.portal.T("paymentMethod") + " · " + list.portal.T((string)body["method"]);
        }

        internal bool IsParty(JObject row) {
            return Id(row) == (string)body["party"];
        }

        /// <summary>
        /// Only a CEO working on this list's register may review. Approval also needs invoice
        /// adjustment support, but rejection does not. The body is deep-cloned so the listed row
        /// stays unchanged if saving fails. The clone is saved together with the original request,
        /// and list.Reload is passed in as well.
        /// </summary>
        internal async Task Review(string decision) {
            if (list.portal.registerRole != "CEO" || list.portal.register != list.source) {
                throw new PortalError("ceo_required");
            }
            if (decision == "approved" && !list.portal.invoiceAdjustmentSupported) {
                throw new PortalError("invoiceAdjustmentUnavailable");
            }
            if (!list.portal.ConfirmAction(decision == "approved" ? "approveLoan" : "rejectLoan", "invoiceReviewConfirm", decision == "approved" ? "approveLoan" : "rejectLoan", "cancel", "saleHistory", decision == "rejected")) {
                return;
            }
            // If the confirmation is declined, nothing is saved.
            JObject reviewed = (JObject)body.DeepClone();
            reviewed["state"] = decision;
            await list.portal.SaveInvoiceOperation("invoiceRequest", reviewed, request, list.Reload);
        }

        internal Task Approve() {
            return Review("approved");
        }

        internal Task Reject() {
            return Review("rejected");
        }
    }

    private sealed class RequestCustomer {
        public JObject customer;
        public RequestRow row;

        internal string CustomerText() {
            return row.list.portal.T("customer") + " · " + RecordName(customer);
        }
    }

    private sealed class InvoiceAdjustment {
        public SalesInvoiceRecord invoice;
        public StaffPortal portal;
        public StackPanel paymentSection;
        public ComboBox action;
        public StackPanel accountSection;
        public bool walkIn;
        public ComboBox method;
        public StackPanel returnSection;
        public RegisterStorage source;
        public bool direct;
        public TextBox reason;
        public CatalogLookup account;
        public JObject receipt;
        public List<TextBox> quantities;
        public Action back;

        internal string TitleText() {
            return invoice.Number + " · " + portal.T(invoice.Method) + " · " + Rm(invoice.Total);
        }

        /// <summary>
        /// True for every method key except the invoice's current method.
        /// </summary>
        internal bool IsOtherMethod(string key) {
            return key != invoice.Method;
        }

        internal string ReturnCaption() {
            return portal.T("chooseReturnItems");
        }

        /// <summary>
        /// The payment section shows only for changeMethod, and the return section only for
        /// requestReturn. The account section shows only for a walk-in invoice with debt chosen as
        /// the method.
        /// </summary>
        internal void UpdateSections() {
            paymentSection.Visibility = ChoiceKey(action) == "changeMethod" ? Visibility.Visible : Visibility.Collapsed;
            accountSection.Visibility = walkIn && ChoiceKey(method) == "debt" ? Visibility.Visible : Visibility.Collapsed;
            returnSection.Visibility = ChoiceKey(action) == "requestReturn" ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void ActionChanged(object sender, SelectionChangedEventArgs _) {
            UpdateSections();
        }

        internal void MethodChanged(object sender, SelectionChangedEventArgs _) {
            UpdateSections();
        }

        /// <summary>
        /// Submit first checks permissions and that the form still fits the session. direct must
        /// equal whether the current role is CEO; if the role changed after the form was built, the
        /// result is record_conflict. The reason is trimmed and must be 1 to 400 characters.
        /// Returns need the extra invoiceReturn permission.
        /// </summary>
        internal async Task Submit() {
            portal.RequirePermission("invoiceRequest");
            if (source != portal.register || direct != (portal.registerRole == "CEO")) {
                throw new PortalError("record_conflict");
            }
            if (direct && !portal.invoiceAdjustmentSupported) {
                throw new PortalError("invoiceAdjustmentUnavailable");
            }
            string why = reason.Text.Trim();
            if (why.Length == 0 || why.Length > 400) {
                throw new PortalError("invalid_reason");
            }
            string kind = ChoiceKey(action);
            if (kind == "requestReturn") {
                portal.RequirePermission("invoiceReturn");
            }
            string payment = ChoiceKey(method);
            // Only a walk-in invoice being changed to debt needs an account. In every other case
            // party stays empty and is left out of the change.
            bool toAccount = walkIn && kind == "changeMethod" && payment == "debt";
            string party = toAccount ? Id(account.Value) : "";
            if (toAccount && party.Length == 0) {
                throw new PortalError("invoiceDebtCustomer");
            }
            // receiptVersion records the receipt's "id" field as it was when the form was opened.
            JObject change = new JObject {
                ["receipt"] = invoice.Id,
                ["receiptVersion"] = receipt["id"],
                ["action"] = kind,
                ["reason"] = why,
            };
            if (kind == "changeMethod") {
                change["method"] = payment;
            }
            if (party.Length > 0) {
                change["party"] = party;
            }
            // Without direct rights, the change is saved as a request in the requested state,
            // owned by the current user. No confirmation is shown, and the request list is redrawn
            // afterwards.
            if (!direct) {
                change["state"] = "requested";
                change["owner"] = source.User;
                if (kind == "requestReturn") {
                    JArray items = new JArray();
                    // quantities[i] pairs with invoice.Items[i] by position. Each entry is read by
                    // Units with a scale of 1000 and limits of 0 and that line's quantity. Only
                    // positive amounts are kept, together with their line index, so at least one
                    // line must be filled in.
                    for (int i = 0; i < quantities.Count; i++) {
                        long qty = Units(quantities[i].Text, 1000, 0L, (long)invoice.Items[i]["qty"]);
                        if (qty > 0L) {
                            items.Add(new JObject { ["line"] = i, ["qty"] = qty });
                        }
                    }
                    if (items.Count == 0) {
                        throw new PortalError("invalid_lines");
                    }
                    change["items"] = items;
                }
                source.Save("invoiceRequest", change, null, null);
                portal.Requests("invoiceRequest");
                return;
            }
            // A direct change is confirmed first. Deactivating a debt invoice has its own
            // confirmation text, and only deactivation passes true as the last argument.
            string message = kind == "deactivateInvoice"
                ? (invoice.Method == "debt" ? "invoiceDeactivateDebtConfirm" : "invoiceDeactivateConfirm")
                : "invoiceReviewConfirm";
            if (!portal.ConfirmAction("invoiceAdjust", message, "complete", "cancel", "saleHistory", kind == "deactivateInvoice")) {
                return;
            }
            await portal.SaveInvoiceOperation("invoiceAdjustment", change, null, back);
        }
    }

    private sealed class StockBookView {
        public StaffPortal portal;
        public DatePicker start;
        public DatePicker end;
        public string book;
        public Action back;
        public bool isOilBook;
        public DateTime first;
        public DateTime last;
        public string[] dailyColumns;
        public List<string[]> dailyRows;
        public List<string[]> sizeRows;
        public string[] sizesColumns;
        public List<string[]> movementRows;
        public string[] movementColumns;
        public DailyStockBook report;

        internal Task ApplyClicked() {
            return portal.Screen(ApplyRange);
        }

        /// <summary>
        /// Both dates are required, and start may not be after end; equal dates give a single day.
        /// The report is rebuilt through StockReport with the same book and back action.
        /// </summary>
        internal void ApplyRange() {
            if (!start.SelectedDate.HasValue || !end.SelectedDate.HasValue) {
                throw new PortalError("invalid_date");
            }
            if (start.SelectedDate > end.SelectedDate) {
                throw new PortalError("invalid_date_range");
            }
            portal.StockReport(book, back, start.SelectedDate, end.SelectedDate);
        }

        internal string BasisCaption() {
            return portal.T("stockBookBasis");
        }

        internal string ShortageCaption() {
            return portal.T("stockBookShortage");
        }

        internal string EmptyCaption() {
            return portal.T("stockBookEmpty");
        }

        /// <summary>
        /// Shows up to three decimals with trailing zeros dropped, so 12.500 shows as "12.5".
        /// </summary>
        internal string Kg(decimal qty) {
            return qty.ToString("0.###", portal.DisplayCulture);
        }

        internal string DateText(DateTime date) {
            return date.ToString("d", portal.DisplayCulture);
        }

        /// <summary>
        /// Amounts are in cents: 123456 becomes "RM 1,234.56" in a culture that groups with commas.
        /// </summary>
        internal string Money(decimal cents) {
            return "RM " + (cents / 100m).ToString("N2", portal.DisplayCulture);
        }

        /// <summary>
        /// The fixed order is opening, received, sold, returned, closing. Daily rows and size rows
        /// both use it, so their column lists must follow the same order.
        /// </summary>
        internal string[] DayCells(BookDay day) {
            return new[] { Kg(day.Opening), Kg(day.Received), Kg(day.Sold), Kg(day.Returned), Kg(day.Closing) };
        }

        /// <summary>
        /// Each row has eight cells: the date, the five quantities, the purchase cost and the sales
        /// value.
        /// </summary>
        internal string[] DailyRow((DateTime Date, BookDay Totals) day) {
            return new[] { DateText(day.Date) }
                .Concat(DayCells(day.Totals))
                .Concat(new[] { Money(day.Totals.PurchaseCost), Money(day.Totals.SalesValue) })
                .ToArray();
        }

        /// <summary>
        /// A size of 0 shows the loose-kg caption. Any other size is followed by kg, so 25 shows as
        /// "25 kg".
        /// </summary>
        internal string[] SizeRow((DateTime Date, decimal Size, BookDay Totals) day) {
            return new[] { DateText(day.Date), day.Size == 0m ? portal.T("stockBookLooseKg") : Kg(day.Size) + " kg" }
                .Concat(DayCells(day.Totals))
                .ToArray();
        }

        /// <summary>
        /// Oil books add a buyer id cell, so movementColumns needs eight entries for oil and seven
        /// otherwise.
        /// </summary>
        internal string[] MovementRow(BookMovement move) {
            string[] cells = { DateText(move.Date), portal.T(move.Kind), move.Reference, move.Name, move.Party, Kg(move.Kg), Money(move.Amount) };
            if (!isOilBook) {
                return cells;
            }
            return cells.Concat(new[] { move.BuyerId }).ToArray();
        }

        /// <summary>
        /// An empty row list shows the empty caption instead of a grid. Sorting is turned off so
        /// rows keep the order they were built in. The height cap and the 94 minimum column width
        /// keep wide books scrollable and readable.
        /// </summary>
        internal void AddTable(string title, string[] columns, List<string[]> rows, double height) {
            StackPanel card = portal.SettingsCard(title, null);
            if (rows.Count == 0) {
                portal.Caption(EmptyCaption, false);
            } else {
                DataGrid table = portal.StockTable(card, columns, rows);
                table.CanUserSortColumns = false;
                table.MaxHeight = height;
                foreach (DataGridColumn column in table.Columns) {
                    column.MinWidth = 94d;
                }
            }
            portal.formColumn = null;
        }

        internal Task PrintClicked() {
            return portal.Screen(Print);
        }

        /// <summary>
        /// Nothing is printed if the dialog is cancelled. PageWidth and ColumnWidth are both set to
        /// the printable width, so the FlowDocument lays out one column across the page instead of
        /// several.
        /// </summary>
        internal void Print() {
            PrintDialog dialog = new PrintDialog();
            if (dialog.ShowDialog() != true) {
                return;
            }
            FlowDocument document = new FlowDocument {
                PageWidth = dialog.PrintableAreaWidth,
                ColumnWidth = dialog.PrintableAreaWidth,
                PagePadding = new Thickness(16d),
                FontSize = 11d,
            };
            document.Blocks.Add(new Paragraph(new Run((string)portal.shop["store_name"] + "  ·  " + portal.T(book))) { FontSize = 16d, FontWeight = FontWeights.Bold });
            document.Blocks.Add(new Paragraph(new Run(DateText(first) + " – " + DateText(last))));
            // The daily section is always printed, even when it has no rows. The size and movement
            // sections are printed only when they have rows.
            PrintSection(document, "stockBookDaily", dailyColumns, dailyRows);
            if (sizeRows.Count > 0) {
                PrintSection(document, "stockBookRiceSizes", sizesColumns, sizeRows);
            }
            if (movementRows.Count > 0) {
                PrintSection(document, "stockBookMovement", movementColumns, movementRows);
            }
            if (report.HasShortage) {
                document.Blocks.Add(new Paragraph(new Run(portal.T("stockBookShortage"))));
            }
            dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, portal.T(book));
        }

        /// <summary>
        /// One TableColumn is added per column name. The translated header row is passed to
        /// AddTableRow with true and each data row with false, all into the same row group.
        /// </summary>
        internal void PrintSection(FlowDocument document, string title, string[] columns, IEnumerable<string[]> rows) {
            document.Blocks.Add(new Paragraph(new Run(portal.T(title))) { FontWeight = FontWeights.Bold });
            Table table = new Table { CellSpacing = 0d };
            foreach (string column in columns) {
                table.Columns.Add(new TableColumn());
            }
            TableRowGroup group = new TableRowGroup();
            table.RowGroups.Add(group);
            AddTableRow(columns.Select(portal.T), true, group);
            foreach (string[] row in rows) {
                AddTableRow(row, false, group);
            }
            document.Blocks.Add(table);
        }
    }

    private sealed partial class PhoneAttendancePoll {
        public int expiresIn;
        public Stopwatch timer;
        public Action<int> countdown;
        public StaffPortal portal;
        public JObject query;
        public string confirmed;
        public DeskDialog dialog;
        public bool expired;
        public Exception failure;
        public CancellationTokenSource polling;

        /// <summary>
        /// Cancels the pairing poll. Its signature fits an EventHandler, so it can be attached
        /// directly to an event such as a window closing.
        /// </summary>
        internal void StopPolling(object sender, EventArgs _) {
            polling.Cancel();
        }
    }
}
