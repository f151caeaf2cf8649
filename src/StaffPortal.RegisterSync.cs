/*
 * A point-of-sale window that shows a stock book report for a date range, works out what the
 * signed-in staff role may do, and keeps the local register store in step with the server.
 * OpenRegister resets state through StopRegister, loads the role and feature flags, then starts a
 * sync. ExchangeRecords sends pending local changes, either in size-limited batches or one at a
 * time, applies the server's records, and loops until both sides are drained or a limit is hit.
 * Every step after an await first checks that the same register is still open and the window is
 * not closed. Shared helpers build pickers and paged lists, parse amounts, and record supplier
 * invoice payments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Interop;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace RenteRo.External {
    public partial class StaffPortal : Window {
        /// <summary>
        /// Needs stockBookView. With no dates given, the range runs from the first of the current
        /// month to today, both in Malaysia time.
        /// </summary>
        void StockReport(string book, Action back, DateTime? from = null, DateTime? to = null)
        {
            RequirePermission("stockBookView");
            var today = CustomerLedger.MalaysiaTime(DateTimeOffset.UtcNow).Date;
            var first = from ?? new DateTime(today.Year, today.Month, 1);
            var last = to ?? today;
            if (last < first) throw new PortalError("invalid_date_range");
            var report = new DailyStockBook(book, first, last, register);
            DeskPage(book, back); Card.MaxWidth = 1460;
            var filter = SettingsCard(); DeskFieldPair(filter, out var left, out var right);
            formColumn = left;
            var start = CustomerHistoryDate("stockBookFrom", first);
            formColumn = right;
            var end = CustomerHistoryDate("stockBookTo", last);
            formColumn = filter;
            // The page's state lives in StockBookView, which builds the rows, the tables and the
            // print.
            var view = new StockBookView { portal = this, start = start, end = end, book = book, back = back, first = first, last = last, report = report };
            var buttons = new WrapPanel { Margin = new Thickness(0, 7, 0, 0) };
            filter.Children.Add(buttons);
            SettingsAction(buttons, "viewReport", async () => {
                // Empty pickers keep the previous dates. The assignments inside Compare update the
                // captured first and last, and the page is rebuilt for them.
                if (DateTime.Compare((first = start.SelectedDate ?? first).Date, (last = end.SelectedDate ?? last).Date) > 0) throw new PortalError("invalid_date_range");
                if (last.Date > today) throw new PortalError("future_date_not_allowed");
                StockReport(book, back, first, last);
            }, true, false);
            Caption(view.BasisCaption);
            if (report.HasShortage) Caption(view.ShortageCaption);
            // With no days there are no tables and no print button, and formColumn is cleared
            // before the early return so later fields are not added to the filter card.
            if (report.Days.Count == 0) { Caption(view.EmptyCaption); formColumn = null; return; }
            var dayStockColumns = new[] { "openingStock", "stockReceived", "stockSold", "stockReturned", "closingStock" };
            // Eight headers that must line up with the eight cells built for each day below.
            var dailyColumns = new[] { "invoiceDate" }.Concat(dayStockColumns).Concat(new[] { "stockBookPurchaseCost", "stockBookSalesValue" }).ToArray();
            var dailyRows = report.Days.Select(v => view.DailyRow(v)).ToList();
            var sizesColumns = new[] { "invoiceDate", "stockBookBagSize" }.Concat(dayStockColumns).ToArray();
            var sizeRows = report.Sizes.Select(v => view.SizeRow(v)).ToList();
            // Only mykBook gets the extra buyer column, and the row builder adds a matching
            // BuyerId cell under the same flag so row and header lengths agree.
            var oil = book == "mykBook"; var movementColumns = new[] { "invoiceDate", "stockBookMovementType", "stockBookReference", "productName", "stockBookParty", "stockBookWeight", "amount" };
            if (oil) movementColumns = movementColumns.Concat(new[] { "saleBuyerId" }).ToArray();
            view.isOilBook = oil; var movementRows = report.Movements.Select(view.MovementRow).ToList();
            view.dailyColumns = dailyColumns; view.dailyRows = dailyRows; view.sizesColumns = sizesColumns; view.sizeRows = sizeRows; view.movementColumns = movementColumns; view.movementRows = movementRows;
            view.AddTable("stockBookDaily", dailyColumns, dailyRows, 400);
            if (sizeRows.Count > 0) view.AddTable("stockBookRiceSizes", sizesColumns, sizeRows, 320);
            view.AddTable("stockBookMovement", movementColumns, movementRows, 320);
            // The print button is added to the same button row as viewReport, after the tables are
            // built, so it appears only when the report has days.
            formColumn = filter; SettingsAction(buttons, "stockBookPrint", view.PrintClicked, false, false);
            formColumn = null;
        }
        /// <summary>
        /// Roles other than CEO, Manager and Supervisor fall back to just sales and customers.
        /// Supervisor gets everything except customerPricing.
        /// </summary>
        static string[] DefaultPermissions(string role) => role == "CEO" || role == "Manager" ? JobPermissions : role == "Supervisor" ? JobPermissions.Where(p => p != "customerPricing").ToArray() : new[] { "sales", "customers" };
        /// <summary>
        /// CEO always receives every permission from every section, whatever the server lists.
        /// Other roles use detailed_permissions when present, otherwise the legacy list expanded,
        /// or the role defaults if neither array is sent.
        /// </summary>
        static IEnumerable<string> ReadPermissions(JObject response) => string.Equals((string)response["role"], "CEO", StringComparison.Ordinal) ? JobPermissionSections.SelectMany(section => section.Permissions) : ((JArray)response["detailed_permissions"])?.Values<string>() ?? ExpandLegacyJobPermissions(((JArray)response["permissions"])?.Values<string>() ?? DefaultPermissions((string)response["role"]), (string)response["role"]);
        /// <summary>
        /// Returns false while no permission set is loaded, so every check fails before a register
        /// is opened.
        /// </summary>
        bool CanOperate(string permission) => registerPermissions?.Contains(permission) == true;
        void RequirePermission(string permission) { if (!CanOperate(permission)) throw new PortalError("role_required"); }
        /// <summary>
        /// For example, kind "product" with creating true checks the permission "productAdd".
        /// </summary>
        bool CanEditCatalog(string kind, bool creating) => CanOperate(kind + (creating ? "Add" : "Edit"));
        bool CanEditContact(string kind) => CanOperate(kind + "Edit");
        bool CanPayCustomerDebt => CanOperate("customerDebtPay");
        /// <summary>
        /// Gives an empty string for a null token or a missing entity, so comparisons with it never
        /// throw.
        /// </summary>
        static string Id(JToken r) => r?.Value<string>("entity")??"";
        static JObject Body(JToken r) => (JObject)r["body"];
        static string RecordName(JToken r) => (string)Body(r)["name"];
        /// <summary>
        /// Uses the current culture's grouping, so 123456 cents becomes "RM 1,234.56" in a culture
        /// that groups with commas.
        /// </summary>
        static string Rm(long cents) => "RM " + (cents / 100m).ToString("N2");
        /// <summary>
        /// Has no thousands grouping, so the text can be parsed back by Units. For example, 123456
        /// becomes "1234.56".
        /// </summary>
        static string AmountText(long cents) => (cents / 100m).ToString("0.00", CultureInfo.CurrentCulture);
        /// <summary>
        /// Only digits and a decimal point are accepted. Checking v against max/scale before
        /// multiplying keeps v*scale within range. With scale 100, "12.34" gives 1234, while
        /// "12.345" fails because 1234.5 is not whole, and "0" fails when min is 1.
        /// </summary>
        static long Units(string s,int scale,long min,long max) { if (!decimal.TryParse(s, NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out var v) || v < 0 || v > max / (decimal)scale || v * scale < min || decimal.Truncate(v * scale) != v * scale) throw new PortalError("invalid_amount"); return (long)(v * scale); }
        /// <summary>
        /// Clears every per-register setting so that the next OpenRegister starts from defaults
        /// instead of the previous company's flags.
        /// </summary>
        void StopRegister() {
            // Unsubscribes before disposing so that outbox changes from the old store cannot
            // schedule a sync.
            if (register != null) register.OutboxChanged -= SchedulePendingSync;
            registerBatchSupported = syncCatchUp = syncDrainRequested = syncPaused = syncRunning = false;
            saleManualPriceSupported = false;
            customerReceiptAllocationsSupported = customerDebtLimitSupported = invoiceAdjustmentSupported = saleReturnsSupported = false;
            // 250 is also the fallback used when the server omits settlement_receipts_limit.
            settlementReceiptLimit = 250;
            syncIntervalSeconds = syncFailures = idleSyncs = 0;
            loyaltySupported = customerPricingSupported = quotationsSupported = stockInvoicesSupported = false; HideDashboard();
            CloseClassicView();
            inventoryList = null;
            staffOverview = null; staffNames = null;
            syncOffline = false;
            RestoreFromTray();
            // The timer is stopped and register is set to null, so a sync that fires or resumes
            // later sees no store and returns.
            registerReference = null; dashboardSection = "customer"; HideDisplay(); registerTimer.Stop(); register?.Dispose(); register = null; shop = null; refreshSyncPage = null;
        }
        /// <summary>
        /// A company-specific pause setting takes priority. Without one, the global AutoSync value
        /// of "off" pauses syncing.
        /// </summary>
        async Task OpenRegister(JToken company) {
            StopRegister();
            OpeningRegister(() => EnterBusinesses((string)company["id"], false));
            // The opening page's retry button marks this attempt: once the window closes or any
            // other page replaces it, the reply is dropped and no store is created.
            var opening = openingRetry;
            var id = (long)company["id"];
            var paused = ReadSetting(SyncPauseSetting(id));
            syncPaused = paused == null ? ReadSetting("AutoSync") == "off" : paused == "yes";
            JObject response;
            // When the server is unavailable, the dashboard still opens, using the company's
            // position and the default permissions. register stays null, so the sync methods do
            // nothing.
            try { response = await Request("register", new JObject { ["company_id"] = id, ["cursor"] = syncPaused ? long.MaxValue : 0 }, false); } catch (PortalError error) when (error.Message == "pos_unavailable") { if (closed || !ReferenceEquals(openingRetry, opening)) return; registerReference = error.Data["reference"] as string; shop = company; registerRole = (string)company["position"]; registerJobTitle = (string)company["job_title"]; registerPermissions = new HashSet<string>(ExpandLegacyJobPermissions(DefaultPermissions(registerRole), registerRole)); Dashboard(); return; }
            if (closed || !ReferenceEquals(openingRetry, opening)) return;
            registerRole = (string)response["role"]; registerJobTitle = (string)response["job_title"]; registerPermissions = new HashSet<string>(ReadPermissions(response));
            loyaltySupported = (bool?)response["loyalty_supported"] == true; customerPricingSupported = (bool?)response["customer_pricing_supported"] == true; quotationsSupported = (bool?)response["quotations_supported"] == true; stockInvoicesSupported = (bool?)response["stock_invoices_supported"] == true;
            registerBatchSupported = (bool?)response["register_batch_supported"] == true;
            saleManualPriceSupported = (bool?)response["sale_manual_price_supported"] == true;
            customerReceiptAllocationsSupported = (bool?)response["customer_receipt_allocations_supported"] == true;
            customerDebtLimitSupported = (bool?)response["customer_debt_limit_supported"] == true;
            invoiceAdjustmentSupported = (bool?)response["invoice_adjustment_supported"] == true;
            saleReturnsSupported = (bool?)response["sale_returns_supported"] == true;
            settlementReceiptLimit = (int?)response["settlement_receipts_limit"] ?? 250;
            register = new RegisterStorage(id, (long)response["account_id"], registerRole);
            register.OutboxChanged += SchedulePendingSync;shop = company;
            SaveSetting("RecentRegister", id.ToString());
            // The first response's records are applied only to a fresh store (cursor 0) that is
            // not paused. "more" marks that further catch-up pages remain.
            if (!syncPaused && register.Cursor == 0) { register.Apply(response, null); syncCatchUp = (bool?)response["more"] == true; }
            Dashboard(); ApplyRegisterSchedule(); await SyncRegister(); }
        Task SyncRegister() { return StartRegisterSync(false); }
        /// <summary>
        /// A second call for the same store while a sync is running returns the running task
        /// instead of starting another. A manual call also sets syncDrainRequested, which lifts the
        /// request cap in the running loop.
        /// </summary>
        Task StartRegisterSync(bool automatic) {
            var db = register; if (db == null || syncPaused) return Task.CompletedTask;
            if (ReferenceEquals(syncingStore, db) && activeSync?.IsCompleted == false) { if (!automatic) syncDrainRequested = true; return activeSync; }
            registerTimer.Stop();
            syncingStore = db; syncDrainRequested = !automatic; syncRunning = true; UpdateQueue(); activeSync = ExchangeRecords(db); return activeSync;
        }
        /// <summary>
        /// When the window is busy, the sync is pushed back by 5 instead of running. Errors are
        /// shown only if the same register is still open and the window is not closed.
        /// </summary>
        async Task ScheduledSync() {
            registerTimer.Stop();
            var db = register;if (db == null || syncPaused || syncIntervalSeconds == 0) return;
            if (busy) { ScheduleRegisterSync(5); return; }
            try { await StartRegisterSync(true); } catch (PortalError error) { if (ReferenceEquals(register, db) && !closed) ShowStatus(error.Message); } catch (Exception) { if (ReferenceEquals(register, db) && !closed) ShowStatus("error"); } }
        /// <summary>
        /// Each round sends either a batch or one pending change. A change the server rejects for
        /// validation is marked rejected locally and skipped. Network, timeout and unavailable
        /// errors become the offline state. Membership and subscription errors are logged and
        /// handed to their own flows. Other errors are logged and rethrown.
        /// </summary>
        async Task ExchangeRecords(RegisterStorage db) {
            var receivedChanges = false;
            var requests = 0;
            var batchTooLarge = false;
            try {
                var more = true;
                do {
                    requests++;
                    var request = new JObject { ["company_id"] = (long)shop["id"], ["cursor"] = db.Cursor };
                    // Batching is used only while the server reports support and no batch in this
                    // exchange has come back too large. After that, changes go one at a time.
                    var batch = registerBatchSupported && !batchTooLarge ? AddRegisterBatch(db, request) : null;
                    var sent = batch == null ? db.Next() : null;
                    if (batch == null) request["change"] = sent;
                    JObject response;
                    try { response = await Request("register", request, false); }
                    catch (PortalError error) when (batch != null && error.Message == "request_too_large") { if (!ReferenceEquals(register, db) || closed) return; batchTooLarge = true; more = true; continue; }
                    catch (PortalError error) when (sent != null && (error.Message.StartsWith("invalid_", StringComparison.Ordinal) || new[] { "barcode_used", "category_exists", "missing_reference", "record_conflict", "balance_changed", "customer_debt_limit_exceeded", "settled", "attendance_changed", "invalid_rejection_reason", "scan_required", "invoiceLocked", "invoiceDebtHasPayments", "invoiceDebtCustomer", "role_required", "ceo_required", "returnUnpaidDebt", "returnQuantityChanged", "returnAmountChanged", "invoiceHasReturn" }.Contains(error.Message))) { if (!ReferenceEquals(register, db) || closed) return; db.Reject(sent, error.Message); more = true; continue; }
                    // The await may have finished after another register was opened or the window
                    // closed. In that case the response is dropped without being applied.
                    if (!ReferenceEquals(register, db) || closed) return;
                    // A changed role or account means the stored data belongs to a different
                    // membership, so syncing stops and the membership is reviewed.
                    if ((string)response["role"] != registerRole || (long)response["account_id"] != db.User) { await ReviewMembership(); return; }
                    var supported = (bool?)response["register_batch_supported"] == true;
                    // The server stopped accepting batches, so the same changes are sent again as
                    // single changes in the next round.
                    if (batch != null && !supported) { registerBatchSupported = false; more = true; continue; }
                    registerBatchSupported = supported;
                    if (batch == null) db.Apply(response, sent); else db.ApplyBatch(response, batch);
                    // Counts as activity if anything was sent or any record came back. This
                    // decides whether idleSyncs is reset.
                    receivedChanges |= sent != null || (batch?.Count ?? 0) > 0 || ((JArray)response["records"]).Count > 0;
                    loyaltySupported = (bool?)response["loyalty_supported"] == true;
                    customerPricingSupported = (bool?)response["customer_pricing_supported"] == true;quotationsSupported = (bool?)response["quotations_supported"] == true;stockInvoicesSupported = (bool?)response["stock_invoices_supported"] == true;
                    saleManualPriceSupported = (bool?)response["sale_manual_price_supported"] == true;
                    customerReceiptAllocationsSupported = (bool?)response["customer_receipt_allocations_supported"] == true;
                    customerDebtLimitSupported = (bool?)response["customer_debt_limit_supported"] == true;
                    invoiceAdjustmentSupported = (bool?)response["invoice_adjustment_supported"] == true;
                    saleReturnsSupported = (bool?)response["sale_returns_supported"] == true;
                    settlementReceiptLimit = (int?)response["settlement_receipts_limit"] ?? 250;
                    var jobTitle = (string)response["job_title"]; var permissions = ReadPermissions(response);
                    // The dashboard is rebuilt only when the job title or the permission set
                    // actually changed.
                    if (jobTitle != registerJobTitle || !registerPermissions.SetEquals(permissions)) { registerJobTitle = jobTitle; registerPermissions = new HashSet<string>(permissions); Dashboard(); }
                    more = (bool)response["more"];
                } while ((more || db.HasPendingChanges) && !syncPaused && !(!syncDrainRequested && requests >= 8));
                // Stays true when the cap ended the loop early, marking that another round is
                // still needed.
                syncCatchUp = more;
                // idleSyncs counts up to 3 runs in a row with no activity and resets to 0 on any
                // exchange. The offline status is cleared only if that status is the one showing.
                syncFailures = 0; idleSyncs = receivedChanges ? 0 : Math.Min(idleSyncs + 1, 3); syncOffline = false; if (statusKey == "syncOffline") ShowStatus(null); }
            catch (PortalError error) when (error.Message == "member_required" || error.Message == "subscription_required") { if (!ReferenceEquals(register, db) || closed) return; db.LogSyncError(error.Message, error.Data["reference"] as string); if (error.Message == "member_required") await ReviewMembership(); else SubscriptionRequired(); }
            catch (PortalError error) when (error.Message == "pos_unavailable") { ShowSyncOffline(db, error.Message, error.Data["reference"] as string); }
            catch (HttpRequestException) { ShowSyncOffline(db, "syncNetworkError"); }catch (OperationCanceledException) { ShowSyncOffline(db, "syncTimeout"); }
            catch (PortalError error) { if (ReferenceEquals(register, db) && !closed) db.LogSyncError(error.Message, error.Data["reference"] as string); throw; }
            catch (Exception) { if (ReferenceEquals(register, db) && !closed) db.LogSyncError("syncUnexpectedError"); throw; }
            finally { if (ReferenceEquals(register, db) && !closed) { syncRunning = false; ScheduleRegisterSync(0); UpdateQueue(); } }
        }

        /// <summary>
        /// The size starts from the request with an empty array. Each record adds its length plus
        /// one for the separating comma. For example, with a limit of 1000, a 60-byte request plus
        /// records of 500 and 400 bytes fits (961), and a third record would end the batch. If even
        /// the first record does not fit, the array is removed and null is returned, so the caller
        /// sends that change on its own.
        /// </summary>
        /// <summary>
        /// At most 50 pending changes and 256 KB of JSON go out in one batch request; 50 is also
        /// the page size of the record lists.
        /// </summary>
        const int SyncBatchCount = 50, SyncBatchBytes = 256 * 1024;
        static JArray AddRegisterBatch(RegisterStorage db, JObject request) {
            var batch = new JArray(); request["changes"] = batch;
            var size = Encoding.UTF8.GetByteCount(request.ToString(Formatting.None));
            foreach (var record in db.PendingChanges(SyncBatchCount)) {
                size += Encoding.UTF8.GetByteCount(record.ToString(Formatting.None)) + (batch.Count == 0 ? 0 : 1);
                if (size > SyncBatchBytes) { if (batch.Count != 0) break; request.Remove("changes"); return null; }
                batch.Add(record);
            }
            return batch;
        }
        /// <summary>
        /// The failure count stops at 6, and the error is logged only for the register still in
        /// use.
        /// </summary>
        void ShowSyncOffline(RegisterStorage db, string code, string reference = null) { if (!ReferenceEquals(register, db) || closed) return; db.LogSyncError(code, reference); syncOffline = true; syncFailures = Math.Min(syncFailures + 1, 6); ShowStatus("syncOffline"); }
        void UpdateQueue() { RefreshClassicStatus(); refreshSyncPage?.Invoke(); refreshSaleReceipt?.Invoke(); }

        /// <summary>
        /// Wraps a synchronous page builder in a completed task so it can be used as a button
        /// action.
        /// </summary>
        Task Screen(Action page) { page(); return Task.CompletedTask; }
        void Nav(string key, Action page, bool primary = false) { ActionButton(key, () => Screen(page), primary); }
        /// <summary>
        /// The label is read through Bind so that the button text follows later changes, such as a
        /// language switch.
        /// </summary>
        Button Named(Func<string> label, Action action) {
            var button = new Button { Margin = new Thickness(0, 6, 0, 0) };Bind(() =>button.Content = label());
            button.Click += (sender, args) => action(); Fields.Children.Add(button); return button;
        }
        /// <summary>
        /// The first item "—" has no Tag, so choosing it yields null. Disabled records are hidden
        /// unless one is the initial choice, so an existing selection still shows. The returned
        /// function reads the selection at the time it is called.
        /// </summary>
        Func<JObject> Pick(string key, List<JObject> data, string initial = "", Action<JObject> changed = null) {
            Caption(() => T(key)); var box = new ComboBox { MinHeight = 32, IsTextSearchEnabled = true }; box.Items.Add(new ComboBoxItem { Content = "—" });
            foreach (var row in data.Where(r => (bool?)Body(r)["enabled"] != false || Id(r) == initial).OrderBy(RecordName)) {
                var item = new ComboBoxItem { Tag = row, Content = RecordName(row) }; box.Items.Add(item); if (Id(row) == initial) box.SelectedItem = item;
            } if (box.SelectedIndex < 0) box.SelectedIndex = 0;box.SelectionChanged += (sender, args) => changed?.Invoke((box.SelectedItem as ComboBoxItem)?.Tag as JObject);
            FormFields.Children.Add(box); return () => (box.SelectedItem as ComboBoxItem)?.Tag as JObject;
        }
        /// <summary>
        /// Pages hold 50 rows. The search matches the display text ignoring case in the current
        /// culture, or the record id ignoring case ordinally.
        /// </summary>
        void BrowseRecords(List<JObject> rows, Func<JObject, string> display, Func<JObject, string> searchable, Action<JObject> open) {
            var search = Input("filterList", ""); var list = new ListBox { MinHeight = 56, MaxHeight = 420 }; Fields.Children.Add(list);
            var count = Caption(() => ""); var offset = 0; var page = new List<JObject>(); Action refresh = null;
            bool match(JObject row) => searchable(row).IndexOf(search.Text.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0 || Id(row).IndexOf(search.Text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
            // An offset past the end snaps back to the start of the last page. For example, total
            // 120 and offset 150 give (119/50)*50 = 100, and total 0 gives 0.
            refresh = () => {var total = rows.Where(match).Count(); if (offset >= total) offset = Math.Max(0, (total - 1) / 50 * 50); page = rows.Where(match).Skip(offset).Take(50).ToList(); list.ItemsSource = page.Select(display).ToList(); count.Text = total == 0 ? "0" : (offset + 1) + "–" + (offset + page.Count) + " / " + total;};
            // Each new search goes back to the first page. Enter and double-click both open the
            // selected row from the current page.
            Bind(refresh); search.TextChanged += (sender, args) => {offset = 0; refresh();}; Action choose = () => {if (list.SelectedIndex >= 0) open(page[list.SelectedIndex]);}; list.MouseDoubleClick += (sender, args) => choose();
            list.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; choose(); } };Nav("viewSelected", choose); Nav("previousPage", () => {offset -= 50;refresh();}); Nav("nextPage", () => {offset += 50;refresh();});
        }
        /// <summary>
        /// Product and category go to inventory. Any kind not handled here does nothing.
        /// </summary>
        void Catalog(string kind, string search = "", int start = 0) {
            if (kind == "product" || kind == "category") { OpenInventory(kind, search, start); return; }
            if (kind == "customer") { Customers(search, start, null); return; }
            if (kind == "supplier") Suppliers(search, start);
        }
        /// <summary>
        /// The wholesale price is returned as is. Otherwise the retail price is lowered by a
        /// positive promo and, for member customers, by a positive member price. For example,
        /// retail 1000, promo 900 and member 950 give 900.
        /// </summary>
        static long SalePrice(JObject item,bool wholesale,JObject customer) { if (wholesale) return (long)item["wholesale"]; var price=(long)item["retail"]; if ((long?)item["promo"]>0) price=Math.Min(price,(long)item["promo"]); if (customer!=null && (bool?)Body(customer)["member"]==true && (long?)item["memberPrice"]>0) price=Math.Min(price,(long)item["memberPrice"]); return price; }
        /// <summary>
        /// True when any stock return or supplier payment refers to this invoice's id.
        /// </summary>
        bool HasStockActivity(JObject invoice) => register.Records("stockReturn","supplierPayment").Any(r=>(string)Body(r)["invoice"]==Id(invoice));
        /// <summary>
        /// The balance due is worked out from the invoice and its stock activity. A zero balance
        /// means it was settled elsewhere, so the page is refused. The amount field starts at the
        /// full balance due.
        /// </summary>
        void PayInvoice(JObject invoice, Action back) {
            RequirePermission("stockPay"); var db = register; var body=Body(CurrentStockInvoice(invoice)); var due=new StockTotals(invoice,StockActivity(invoice)).Due; if (due == 0) throw new PortalError("balance_changed");
            DeskPage("stockAddPayment", () => StockInvoiceDetails(invoice, back)); var card=SettingsCard(); formColumn=card; Caption(() => (string)body["partyName"] + " · " + (string)body["reference"], true); Caption(() => T("stockOutstanding") + " · " + Rm(due), true); var entry=Input("amount", AmountText(due)); var method=CatalogChoice("paymentMethod", "cash", "cash", "qr", "transfer"); var date=StockDateInput("invoiceDate",CustomerLedger.MalaysiaTime(DateTimeOffset.UtcNow).Date); var note=Input("customerPaymentNote","");note.MaxLength=400;formColumn=null;
            // The checks run again on completion because the register, the void state or the
            // permissions may have changed while the page was open. The balance is recomputed, so
            // the entered amount must be at least one cent and no more than the latest balance
            // due. The date is stored in invariant yyyy-MM-dd form.
            Nav("complete", () => { RequirePermission("stockPay"); if (!ReferenceEquals(db,register) || StockVoid(CurrentStockInvoice(invoice))) throw new PortalError("invoiceLocked"); if (!date.SelectedDate.HasValue) throw new PortalError("invalid_date"); var totals=new StockTotals(invoice,StockActivity(invoice)); var saved=db.Save("supplierPayment",new JObject{["party"]=body["party"],["partyName"]=body["partyName"],["invoice"]=Id(invoice),["method"]=ChoiceKey(method),["total"]=Units(entry.Text,100,1,totals.Due),["paymentDate"]=date.SelectedDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),["note"]=note.Text.Trim()}); Receipt(saved, () => StockInvoiceDetails(invoice, back), "back"); }, true);
        }
    }
}
