/*
 * Builds three register screens for sale returns: a list filtered by receipt and search text, an
 * editor that creates a return against one receipt, and a details view where the CEO role
 * approves, rejects or cancels. All three read records from the register captured when the screen
 * opens. Before saving, they check that the window is still open and that the register and role
 * have not changed. The editor computes the remaining quantities twice. It does so once to fill
 * the inputs and the live preview, and again when confirming, so that returns saved in the
 * meantime are counted. Quantities are kept in thousandths and shown divided by 1000.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using RenteRo.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QRCoder;

namespace RenteRo.External;
public partial class StaffPortal : Window
{
    void SaleReturnEditor(JObject receipt, Action back)
    {
        // The register and role are captured here and compared again on confirm, so a switch while
        // the screen is open gives record_conflict instead of saving to the wrong register.
        var source = register;
        bool ceo = registerRole == "CEO";
        // This is the stored version of the receipt at the time the screen opened; its id is
        // written as receiptVersion and must still match at confirm time.
        var current = source.Records(new[] { "sale" }).FirstOrDefault(row => Id(row) == Id(receipt));
        var invoice = new SalesInvoiceRecord(receipt);
        Fields.Children.Clear();
        var card = Card("saleReturn", Text(() => string.Concat(T("receiptNumber"), " · ", invoice.Number, string.IsNullOrWhiteSpace(invoice.Customer) ? "" : string.Concat(" · ", invoice.Customer))));
        card.Children.Add(Text(() => T("chooseReturnItems")));
        var inputs = new Dictionary<int, TextBox>();
        // This balance only shapes the inputs and the preview; confirmation recomputes it.
        var initial = ReturnBalance(source, invoice);
        for (int i = 0; i < invoice.Items.Count; i++)
        {
            var line = invoice.Items[i];
            // Quantities are in thousandths, so a line with qty 3000 of which 1000 is already
            // counted leaves 2000, shown as "2". Lines with nothing left get no input.
            long remaining = (long)line["qty"] - initial.Sold[i];
            if (remaining <= 0) continue;
            var weighed = SaleAmounts.IsWeighed(line);
            // Weighed lines are prefilled with the full remaining weight; other lines start at
            // "1".
            var box = new TextBox { Text = weighed ? ((decimal)remaining / new decimal(1000)).ToString("0.###", DisplayCulture) : "1", Width = 120, Margin = new Thickness(0, 6, 12, 6), HorizontalAlignment = HorizontalAlignment.Left };
            inputs[i] = box;
            card.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { box, Text(() => string.Concat((string)line["name"], " · ", F("saleReturnAvailable", string.Concat(((decimal)remaining / new decimal(1000)).ToString("0.###", DisplayCulture), SaleAmounts.IsWeighed(line) ? " kg" : "")))) } });
        }
        var choice = new ComboBox { SelectedIndex = 0, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetName(choice, T("saleReturnResolution"));
        choice.Items.Add(new ComboBoxItem { Content = T("saleReturnRefund"), Tag = "refund" });
        choice.Items.Add(new ComboBoxItem { Content = T("saleReturnExchange"), Tag = "exchange" });
        var preview = Text(""); preview.Margin = new Thickness(0, 8, 0, 0); card.Children.Add(choice); card.Children.Add(preview);
        // The preview is rebuilt on every text or choice change, and a PortalError from parsing
        // shows as its translated message instead of failing.
        void UpdatePreview()
        {
            var tag = Resolution();
            preview.Text = string.Empty;
            if (tag == null) return;
            try
            {
                var lines = ReturnLines(initial.Sold);
                if (lines.Count > 0) preview.Text = tag == "exchange" ? T("saleReturnExchange") : F("saleReturnRefundPreview", Rm(ReturnAmount(invoice, lines, initial, tag)));
            }
            catch (PortalError error) { preview.Text = T(error.Message); }
        }
        foreach (TextBox input in inputs.Values) input.TextChanged += (inputSender, inputArgs) => UpdatePreview();
        choice.SelectionChanged += (choiceSender, choiceArgs) => UpdatePreview();
        var reason = Field(card, "reason");
        card.Children.Add(Actions(Button(T("toSales"), () => Sales()), Button(T("confirmSaleReturn"), async () =>
        {
            // This rejects the save if the window closed or the register or role changed since the
            // editor opened.
            if (closed || source != register || ceo != (registerRole == "CEO")) throw new PortalError("record_conflict");
            var resolution = Resolution();
            var why = reason.Text.Trim();
            if (resolution == null) throw new PortalError("saleReturnChooseResolution");
            if (why.Length == 0) throw new PortalError("invalid_reason");
            // Use one receipt version for eligibility, quantities and idempotency.
            var live = source.Records(new[] { "sale" }).FirstOrDefault(row => Id(row) == invoice.Id);
            // The receipt is reread, and the return is blocked if it is gone, has a different id
            // from the version the editor opened, or is stock-voided.
            if (live == null || (string)live["id"] != (string)current["id"] || StockVoid(live)) throw new PortalError("record_conflict");
            // Only a refund on a debt receipt is checked: the customer must exist and have nothing
            // remaining on this receipt. An exchange skips this check.
            if (resolution != "exchange" && invoice.Method == "debt")
            {
                var customer = source.Records(new[] { "customer" }).FirstOrDefault(row => Id(row) == (string)Body(current)["party"]);
                if (customer == null || CustomerAccount(customer).Remaining(current) > 0) throw new PortalError("returnUnpaidDebt");
            }
            // The balance is recomputed here, not taken from initial, so a request that now
            // exceeds what is left throws returnQuantityChanged.
            var used = ReturnBalance(source, invoice);
            var lines = ReturnLines(used.Sold);
            if (lines.Count == 0) throw new PortalError("invalid_lines");
            long total = ReturnAmount(invoice, lines, used, resolution);
            // The CEO must confirm the amount; declining leaves without saving. A CEO's return is
            // stored as approved, and anyone else's as requested.
            if (ceo && !ConfirmReturnApproval(resolution, total)) return;
            var body = new JObject { ["receipt"] = invoice.Id, ["receiptVersion"] = (string)current["id"], ["items"] = lines, ["owner"] = source.User, ["reason"] = why, ["resolution"] = resolution, ["total"] = total, ["state"] = ceo ? "approved" : "requested" };
            await SaveInvoiceOperation("saleReturn", body, null, back);
        })));
        if (inputs.Count == 0) card.Children.Add(Text(() => T("saleReturnNoQuantity")));
        Fields.Children.Add(card);

        // This gives null when nothing is selected; the confirm handler turns that into
        // saleReturnChooseResolution.
        string Resolution() => (string)((ComboBoxItem)choice.SelectedItem)?.Tag;

        // Turns the inputs into return lines against a given balance. An empty box counts as zero,
        // and lines with zero are left out.
        JArray ReturnLines(long[] used)
        {
            var lines = new JArray();
            foreach (var input in inputs)
            {
                var line = invoice.Items[input.Key];
                var text = input.Value.Text.Trim();
                long remaining = (long)line["qty"] - used[input.Key];
                // The text is converted by Units with factor 1000, with the line's sold quantity
                // as the last argument.
                long requested = text.Length == 0 ? 0 : Units(text, 1000, 0, (long)line["qty"]);
                if (requested > remaining) throw new PortalError("returnQuantityChanged");
                // Unit-sold lines must be whole units, so 1500 thousandths is rejected with
                // saleWholeUnits, while 2000 passes.
                if ((string)line["saleUnit"] == "unit" && requested % 1000 != 0) throw new PortalError("saleWholeUnits");
                if (requested > 0) lines.Add(new JObject { ["line"] = input.Key, ["qty"] = requested });
            }
            return lines;
        }
    }

    void SaleReturns(JObject receipt, Action back, string search)
    {
        var source = register;
        // Rows are keyed by the very string arrays given to the grid, so lookup relies on
        // reference identity.
        var rows = new Dictionary<string[], JObject>();
        var table = new DataGrid
        {
            HeadersVisibility = DataGridHeadersVisibility.Column,
            SelectionMode = DataGridSelectionMode.Single,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            CanUserResizeRows = false,
            AutoGenerateColumns = false,
            IsReadOnly = false,
            RowHeaderWidth = 0,
            Margin = new Thickness(0, 12, 0, 0),
            MaxWidth = 760,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Five read-only columns bind to the indexes 0 to 4 of each row's string array;
        // completedAt and the resolution size to fit, and the others are 130 wide.
        for (int i = 0; i < 5; i++) table.Columns.Add(new DataGridTextColumn { Header = T(new[] { "receiptNumber", "completedAt", "saleReturnResolution", "total", "receiptStatus" }[i]), Binding = new System.Windows.Data.Binding("[" + i + "]"), IsReadOnly = true, Width = i == 1 || i == 2 ? DataGridLength.Auto : 130 });
        UIElement header;
        // Without a receipt the list shows every return and offers no button to create one.
        if (receipt == null) header = Text(() => T("saleReturnApiRequired"));
        else
        {
            var invoice = new SalesInvoiceRecord(receipt);
            header = Text(() => T("receiptNumber") + " · " + invoice.Number);
        }
        var card = Card("saleReturns", header);
        if (receipt != null) card.Children.Add(Actions(Button(T("saleReturn"), () => Screen(() => SaleReturnEditor(receipt, () => SaleReturns(receipt, back, ""))))));
        card.Children.Add(table);
        var search_box = new TextBox { Text = search ?? "", Margin = new Thickness(0, 12, 0, 0), MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetName(search_box, T("saleReturn"));
        var open = Button(T("saleReturnDetails"), () => Screen(() =>
        {
            // SelectedItem is the same array instance stored as a key in rows, so TryGetValue
            // finds the record. Going back reopens the list with the current search text.
            if (table.SelectedItem is string[] key && rows.TryGetValue(key, out var row)) SaleReturnDetails(row, () => SaleReturns(receipt, back, search_box.Text));
        }));
        open.IsEnabled = false;
        var empty = Text(() => T("saleReturnNoRecords")); empty.Visibility = Visibility.Collapsed; card.Children.Add(empty);
        // This syncs in the background and reloads only if the window and register are unchanged
        // and Fields still holds the card.
        async Task Refresh()
        {
            await SyncRegister();
            if (!closed && source == register && Fields.Children.Contains(card)) Reload();
        }
        void Reload()
        {
            var needle = search_box.Text.Trim();
            rows.Clear();
            // A null receipt id makes ReturnRows return returns for all receipts.
            foreach (var row in ReturnRows(source, receipt == null ? (string)null : Id(receipt)))
            {
                var body = Body(row);
                var receipt_no = (string)body["receipt"];
                var receipt_number = SalesInvoiceRecord.DisplayNumber(null, receipt_no);
                // A record still waiting to sync shows as pendingRecord, whatever its stored
                // state.
                var status = source.SyncState((string)row["id"]) == "saleSyncPending" ? "pendingRecord" : ReturnStatusKey((string)body["state"]);
                var values = new[] { receipt_number, CustomerLedger.Time(row).ToString("g", DisplayCulture), T(ReturnResolutionKey((string)body["resolution"])), Rm((long)body["total"]), T(status) };
                // The search matches case-insensitively against the shown values plus the raw
                // receipt number and reason; an empty search keeps every row.
                if (needle.Length > 0 && !values.Concat(new[] { receipt_no, (string)body["reason"] }).Any(value => value?.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                rows.Add(values, row);
            }
            table.ItemsSource = rows.Keys.ToList();
            // Reloading replaces the items, so the details button is disabled until a row is
            // picked again.
            open.IsEnabled = false;
            empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        search_box.TextChanged += (searchSender, searchArgs) => Reload();
        table.SelectionChanged += (tableSender, tableArgs) => open.IsEnabled = table.SelectedItem != null;
        card.Children.Add(search_box);
        // With no back action, the button returns to the shift screen.
        card.Children.Add(Actions(Button(back == null ? T("backShift") : T("toOrders"), back ?? Shift), open));
        // Local records are shown at once, then Refresh runs without being awaited to pull newer
        // data.
        Fields.Children.Clear(); Fields.Children.Add(card); Reload();
        _ = Refresh();
    }

    void SaleReturnDetails(JObject record, Action back)
    {
        var source = register;
        var body = Body(record);
        string receiptNo = (string)body["receipt"];
        string state = (string)body["state"];
        string resolution = (string)body["resolution"];
        // A pending sync hides every CEO action below, because the stored state may not be final.
        bool pending = source.SyncState((string)record["id"]) == "saleSyncPending";
        bool ceo = registerRole == "CEO";
        Fields.Children.Clear();
        var card = Card("saleReturnDetails", Text(() => string.Concat(T("receiptNumber"), " · ", receiptNo)));
        card.Children.Add(Text(() => string.Concat(T("saleReturnStatus"), " · ", T(pending ? "pendingRecord" : ReturnStatusKey(state)))));
        card.Children.Add(Text(() => string.Concat(T("saleReturnResolution"), " · ", ReturnOutcome(resolution, (long)body["total"]))));
        card.Children.Add(Text(() => string.Concat(T("reason"), " · ", (string)body["reason"])));
        if (!string.IsNullOrWhiteSpace((string)body["cancelReason"])) card.Children.Add(Text(() => string.Concat(T("saleReturnCancelReason"), " · ", (string)body["cancelReason"])));
        if (ceo && (pending || state == "requested" || state == "approved")) card.Children.Add(Text(() => T("saleReturnAwaitApproval")));
        // The original sale lines are looked up by receipt number to show names and units; this is
        // null if the receipt is not found.
        var sold = source.Sales().TryGetValue(receiptNo, out var receipt) ? receipt.Sale : null;
        foreach (var values in ((JArray)body["items"]).Select(item =>
        {
            int line = (int)item["line"];
            var purchased = sold != null && line >= 0 && line < sold.Count ? sold[line] : null;
            return new[]
            {
                (string)(purchased != null ? purchased["name"] : null) ?? (line + 1).ToString(DisplayCulture),
                string.Concat(((decimal)(long)item["qty"] / new decimal(1000)).ToString("0.###", DisplayCulture), purchased != null && SaleAmounts.IsWeighed(purchased) ? " kg" : "")
            };
        }))
        {
            card.Children.Add(Text(string.Concat(values[0], " · ", values[1])));
        }
        if (ceo)
        {
            var actions = new List<UIElement>();
            // Approve and reject are offered only for a synced request. Cancel is offered only for
            // a synced approved return that CanCorrectSaleReturn allows.
            if (!pending && state == "requested")
            {
                actions.Add(Button(T("approveSaleReturn"), async () =>
                {
                    // The CEO confirms first; the guards that follow recheck the window, register
                    // and role after the dialog closes.
                    if (!ConfirmReturnApproval(resolution, (long)body["total"])) return;
                    if (closed || source != register || registerRole != "CEO") throw new PortalError("record_conflict");
                    // The stored return is reread, and approval requires it to be synced and still
                    // requested, so two approvals cannot both apply.
                    var checked_body = source.Records(new[] { "return" }).FirstOrDefault(row => Id(row) == Id(record));
                    if (checked_body == null || Id(checked_body) != Id(record) || source.SyncState((string)checked_body["id"]) == "saleSyncPending" || (string)Body(checked_body)["state"] != "requested") throw new PortalError("record_conflict");
                    // The fresh record's body is changed to approved with the approver, and it is
                    // saved with that record passed in.
                    var approved = Body(checked_body);
                    approved["state"] = "approved";
                    approved["approver"] = source.User;
                    await SaveInvoiceOperation("saleReturn", approved, checked_body, back);
                }));
                // Reject and cancel both open EditSaleReturn; reject passes true and cancel passes
                // false.
                actions.Add(Button(T("rejectSaleReturn"), () => EditSaleReturn(record, back, true)));
            }
            else if (!pending && state == "approved" && CanCorrectSaleReturn(record, resolution))
            {
                actions.Add(Button(T("cancelSaleReturn"), () => EditSaleReturn(record, back, false)));
            }
            if (actions.Count > 0) card.Children.Add(Actions(actions.ToArray()));
        }
        // With no back action, the first button returns to the sales screen.
        card.Children.Add(Actions(Button(T("toSales"), back ?? Sales), Button(T("toOrders"), () => Orders(true))));
        Fields.Children.Add(card);
    }
}
