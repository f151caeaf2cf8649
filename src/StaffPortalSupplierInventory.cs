/*
 * Lists suppliers in pages of fifty with a text filter, and opens a supplier's editor, statement
 * or stock analysis, each given a way back to the page the list was on. The statement lists
 * records whose party is the supplier. It opens stock-in records as stock invoices and all other
 * records as receipts.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace RenteRo.External
{
    partial class StaffPortal
    {
        void Suppliers(string query, int offset)
        {
            // Any failure while reading or rendering goes to Offline, with a retry that repeats
            // the same search and offset.
            try
            {
                var db = register;
                var registered = db.RegisteredAt("supplier");
                string needle = (query ?? "").Trim();
                // Filtering runs before Skip and Take, so offset counts matching suppliers: offset
                // 50 shows the 51st to 100th matches. An empty or null term matches every
                // supplier; otherwise any of name, contact, city, state, address or location may
                // match.
                var supplierRows = db.Records("supplier").Where(row =>
                {
                    var body = Body(row);
                    return needle.Length == 0 || TextMatches(RecordName(row), needle) ||
                        TextMatches((string)body["contact"], needle) || TextMatches((string)body["city"], needle) || TextMatches((string)body["state"], needle) ||
                        TextMatches((string)body["address"], needle) || TextMatches(SupplierLocation(body), needle);
                }).Skip(offset).Take(50).ToList();

                // Reads the list's search and offset when called, not when the screen was built,
                // so a back action returns to whatever page is showing at that moment.
                Action Refresh()
                {
                    string term = inventoryList.Search;
                    int page = inventoryList.Offset;
                    return () => Suppliers(term, page);
                }

                inventoryList.Render(supplierRows, row =>
                {
                    var body = Body(row);
                    registered.TryGetValue(Id(row), out var at);
                    // The time from RegisteredAt wins; the record's own at value is only a
                    // fallback, and a dash shows when neither exists.
                    at = at ?? body["at"];
                    string registeredAt = at == null ? "—" : CustomerLedger.MalaysiaTime((DateTimeOffset)at).ToString("d", DisplayCulture);
                    // Status reads inactive only when enabled is explicitly false; a missing flag
                    // counts as active.
                    return new InventoryList.Row(row, new[] { RecordName(row),
                        (string)body["contact"] ?? "", (string)body["city"] ?? "", (string)body["state"] ?? "",
                        T((bool?)body["enabled"] == false ? "inactiveRecord" : "customerActive"),
                        (string)body["address"] ?? "", SupplierLocation(body), registeredAt, Id(row) });
                }, T("suppliers"), new[] { T("supplierName"), T("contactLabel"), T("deliveryCity"), T("deliveryState"),
                    T("status"), T("deliveryAddress"), T("deliveryLocation"), T("registeredTime"), T("supplierKey") },
                    () => RunAction(async () =>
                    {
                        // The list and the refresh action are captured before awaiting the sync.
                        // The refresh runs afterwards only if the portal is still open on the same
                        // register and list and statusKey is still null, so a user who moved on is
                        // not pulled back.
                        var list = inventoryList;
                        var refresh = Refresh();
                        await SyncRegister();
                        if (!closed && db == register && list == inventoryList && statusKey == null) refresh();
                    }),
                    row => RunAction(() => Screen(() => SupplierEditor(row, Refresh()))),
                    row => RunAction(() => Screen(() => SupplierStatement(row, Refresh()))),
                    row => RunAction(() => Screen(() => SupplierStockAnalysis(row, Refresh()))));
            }
            catch (Exception e) { Offline(e, () => Suppliers(query, offset)); }
        }

        void SupplierStatement(JObject supplier, Action back)
        {
            // The balance is read once when the statement opens; coming back from a record
            // rebuilds the statement and reads it again.
            long balance = SupplierBalance(supplier);

            // Voided records stay in the list and are marked with a suffix rather than hidden.
            string Label(JObject row) => CustomerLedger.Time(row).ToString("g", DisplayCulture) + " · " + T((string)row["kind"]) + " · " +
                Rm((long)Body(row)["total"]) + (((bool?)Body(row)["voided"]).GetValueOrDefault() ? " · " + T("voided") : "");

            void Reopen() => SupplierStatement(supplier, back);

            void Open(JObject row)
            {
                // Both views get Reopen as their back action, so returning from a record rebuilds
                // the statement instead of reusing the old controls.
                Action reopen = Reopen;
                if ((string)row["kind"] == "stockIn")
                {
                    StockInvoiceDetails(row, reopen);
                    return;
                }
                Receipt(row, reopen, "back");
            }

            // A record belongs to this supplier when its body's party equals the supplier id; the
            // second text function adds the reference and record id to the label.
            RecordList(row => (string)Body(row)["party"] == Id(supplier),
                () => RecordName(supplier),
                () => T("balance") + " · " + Rm(balance),
                Label,
                row => Label(row) + " " + (string)Body(row)["reference"] + " " + Id(row),
                Open, back);
        }
    }
}
