/*
 * Builds the staff screens for customers: a filterable list, a profile editor, a monthly debt
 * summary and dated history tables, plus a debt-limit check that returns a message when a new
 * amount would push a customer over their limit. Every screen rebuilds a CustomerLedger from the
 * register's non-voided sale and debtPayment records whose party is the customer, so balances are
 * always recomputed from stored transactions. Screens are drawn by calls that add controls to
 * whatever panel formColumn points at, so the code moves formColumn between columns and cards
 * before each input and resets it to null when done. Each sub-screen gets a back action that
 * rebuilds the screen it came from with its earlier search, page and filter state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using Newtonsoft.Json.Linq;

namespace RenteRo.External
{
    public partial class StaffPortal : Window
    {
        /// <summary>
        /// Keeps a record unless its body's "voided" flag is true; a missing or null flag counts as
        /// not voided.
        /// </summary>
        private static List<JObject> CustomerTransactions(RegisterStorage db)
        {
            return db.Records("sale", "debtPayment").Where(row => !((bool?)Body(row)["voided"]).GetValueOrDefault()).ToList();
        }

        /// <summary>
        /// Scans every sale and payment in the register on each call and builds the ledger at the
        /// current Malaysia time, so a fresh call reflects saves made since the last one.
        /// </summary>
        CustomerLedger CustomerAccount(JObject customer)
        {
            return new CustomerLedger(CustomerTransactions(register).Where(row => (string)Body(row)["party"] == Id(customer)), CustomerLedger.MalaysiaTime(DateTimeOffset.UtcNow));
        }

        /// <summary>
        /// Groups transactions by party once and builds one ledger per customer, instead of
        /// rescanning the register for each row.
        /// </summary>
        void Customers(string search = "", int start = 0, string debtFilter = null)
        {
            RequirePermission("customerView");
            DeskPage("customer", Dashboard);
            var customers = register.Records("customer").OrderBy(RecordName).ToList();
            var day = CustomerLedger.MalaysiaTime(DateTimeOffset.UtcNow);
            // A customer with no transactions gets an empty group from the lookup, so the ledger
            // below sees no rows rather than a missing key.
            var transactions = CustomerTransactions(register).ToLookup(row => (string)Body(row)["party"]);
            var ledgers = customers.ToDictionary(Id, customer => new CustomerLedger(transactions[Id(customer)], day));
            var canEdit = CanEditContact("customer");
            var canViewDebt = CanOperate("customerDebtView");
            // A customer with a credit (negative) balance falls under "no debt", because that
            // filter is the complement of Balance > 0.
            var filters = new Dictionary<string, Predicate<JObject>> {
                ["customerAll"] = row => true,
                ["customerHasDebt"] = row => ledgers[Id(row)].Balance > 0,
                ["customerHasDebtToday"] = row => { var ledger = ledgers[Id(row)]; return ledger.Balance > 0 && ledger.OpensDebt; },
                ["customerNoDebt"] = row => ledgers[Id(row)].Balance <= 0
            };
            var buttons = new Dictionary<string, Func<JObject, Task>>();
            if (canViewDebt) {
                // Every back action reopens this list with the same search, start position and
                // debt filter, so staff return to where they were.
                buttons["customerMonthlyDebt"] = row => Screen(() => CustomerMonthlyDebt(row, () => Customers(search, start, debtFilter)));
                // The foreach variable is fresh on each pass, so each of the two buttons captures
                // its own mode.
                foreach (var mode in new[] { "customerPaymentHistory", "customerDebtReceipts" }) buttons[mode] = row => Screen(() => CustomerHistory(row, mode, () => Customers(search, start, debtFilter)));
                buttons["customerPrintBalance"] = row => RunAction(() => OutputCustomerBalance(row));
                if (CanPayCustomerDebt) buttons["customerPayDebt"] = row => Screen(() => CustomerPayment(row, () => Customers(search, start, debtFilter)));
            }
            buttons["customerCashHistory"] = row => Screen(() => CustomerHistory(row, "customerCashHistory", () => Customers(search, start, debtFilter)));
            if (CanManageCustomerPrices) buttons["customerPrices"] = row => Screen(() => CustomerPrices(row, () => Customers(search, start, debtFilter)));
            // The cells built below must stay in the same order and count as these columns; the
            // three debt cells are added only when the debt columns are.
            var columns = new List<string> { "entityId", "recordName", "phone", "customerCity" };
            if (canViewDebt) columns.AddRange(new[] { "customerDebtToday", "customerDebtBalance", "customerDebtLimit" });
            columns.Add("catalogStatus");
            // Debt today shows the amount opened today only while a balance is owed, otherwise
            // zero; the limit cell reads "balance / limit", or the unlimited text when the body
            // has no debtLimit.
            inventoryList = new InventoryList(T, columns.ToArray(), customers.Select(row => new InventoryList.Row(row, new[] {
                Id(row), RecordName(row), (string)Body(row)["contact"] ?? "", (string)Body(row)["city"] ?? ""
            }.Concat(canViewDebt ? new[] { ledgers[Id(row)].Balance > 0 ? Rm(ledgers[Id(row)].Today) : Rm(0), Rm(ledgers[Id(row)].Balance), (string)Body(row)["debtLimit"] != null ? Rm(ledgers[Id(row)].Balance) + " / " + Rm((long)Body(row)["debtLimit"]) : T("customerUnlimitedDebt") } : Array.Empty<string>())
            .Concat(new[] { (bool?)Body(row)["enabled"] == false ? T("inactiveRecord") : T("customerActive") }).ToArray())).ToList(), "customerAdd", canEdit ? "customerEdit" : "viewSelected", "customer", canEdit, row => Screen(() => CustomerEditor(row, () => Customers(search, start, debtFilter))), () => Screen(() => Customers()), 10, search, start, "customerListSearch", (row, term) => row.Cells.Any(cell => TextMatches(cell, term)) || TextMatches((string)row.Record["id"], term) || TextMatches((string)Body(row.Record)["buyerId"], term), canViewDebt ? filters : null, "customerDebtFilter", canViewDebt ? debtFilter : null, buttons, null, "catalogEmpty", null, null, null);
            // The list search matches any shown cell, the record id or the buyer id; debt filters
            // are passed only to staff who may view debt.
            Fields.Children.Add(inventoryList);
        }

        /// <summary>
        /// A null original means a new customer, which also needs the edit permission; existing
        /// customers open read-only when the contact cannot be edited.
        /// </summary>
        void CustomerEditor(JObject original, Action back)
        {
            RequirePermission("customerView");
            if (original == null) RequirePermission("customerEdit");
            var canEdit = CanEditContact("customer");
            DeskPage(original == null ? "customerAdd" : canEdit ? "customerEdit" : "customer", back);
            Card.MaxWidth = 760;
            // Edits are read from a deep copy of the stored body, so the record in the register
            // stays untouched until Save runs.
            var body = original == null ? new JObject() : (JObject)Body(original).DeepClone();
            var card = SettingsCard();
            var name = Input("recordName", (string)body["name"] ?? "");
            var phone = Input("phone", (string)body["contact"] ?? "");
            // Each input lands in formColumn, so it is pointed at the left or right half of a
            // field pair before each input and back at the card afterwards.
            DeskFieldPair(card, out var left, out var right);
            formColumn = left;
            var state = Input("customerState", (string)body["state"] ?? "");
            formColumn = right;
            var city = Input("customerCity", (string)body["city"] ?? "");
            formColumn = card;
            var address = Input("customerAddress", (string)body["address"] ?? "");
            var buyerId = Input("buyerId", (string)body["buyerId"] ?? "");
            DeskFieldPair(card, out left, out right);
            formColumn = left;
            // Older records without customerType fall back to "member" when the member flag is
            // set, else "seller"; the option order here must match the array used on save.
            var type = CatalogChoice("customerType", (string)body["customerType"] ?? (((bool?)body["member"]).GetValueOrDefault() ? "member" : "seller"), "seller", "workers", "member");
            formColumn = right;
            // Index 0 is active and index 1 inactive; a missing enabled flag shows as active.
            var status = CatalogChoice("catalogStatus", (bool?)body["enabled"] == false ? "inactiveRecord" : "customerActive", "customerActive", "inactiveRecord");
            // Only a CEO who can edit, on a register that supports limits, sees the limit
            // controls; when they are hidden, save leaves any existing debtLimit in the copied
            // body unchanged.
            var configureLimit = canEdit && registerRole == "CEO" && customerDebtLimitSupported;
            ComboBox limitMode = null;
            TextBox limitAmount = null;
            if (configureLimit) {
                DeskFieldPair(card, out left, out right);
                formColumn = left;
                limitMode = CatalogChoice("customerDebtLimit", (long?)body["debtLimit"] != null ? "customerLimitedDebt" : "customerUnlimitedDebt", "customerUnlimitedDebt", "customerLimitedDebt");
                formColumn = right;
                // The amount box is shown only while the second option (limited) is selected.
                limitAmount = ConditionalInput("customerDebtLimitAmount", (long?)body["debtLimit"] != null ? AmountText((long)body["debtLimit"]) : "", () => limitMode.SelectedIndex == 1, limitMode);
            }
            var membership = new StackPanel();
            card.Children.Add(membership);
            formColumn = membership;
            var memberCode = Input("customerMemberCode", (string)body["memberCode"] ?? "");
            // Points are stored in hundredths: 1250 stored shows as 12.5, and saving 12.5 stores
            // 1250.
            var points = Input("loyaltyStartingPoints", (((long?)body["memberPoints"] ?? 0) / 100M).ToString("0.##"));
            if (original != null) {
                var balance = Loyalty.Balance(original, register.Records("sale"));
                Caption(() => F("loyaltyBalance", balance.ToString("0.##")), false);
            }
            var level = CatalogChoice("customerMemberLevel", (string)body["memberLevel"] ?? "normal", "normal", "silver", "gold", "vip");
            // The membership fields show only for the member type (index 2); the limit choice can
            // be changed only for the seller type (index 0).
            Action toggle = () => {
                var member = type.SelectedIndex == 2;
                membership.Visibility = member ? Visibility.Visible : Visibility.Collapsed;
                if (configureLimit) limitMode.IsEnabled = type.SelectedIndex == 0;
            };
            type.SelectionChanged += (_, __) => toggle();
            toggle();
            card.IsEnabled = canEdit;
            formColumn = null;
            if (original != null && customerPricingSupported) Nav("customerPrices", () => Screen(() => CustomerPrices(original, back)), false);
            // Save builds a second copy of the original body, so any fields this form does not
            // show are kept.
            if (canEdit) Nav("saveLocal", () => { var edited = (JObject)body.DeepClone();
                edited["name"] = CatalogName(name.Text); edited["contact"] = CustomerText(phone, 200); edited["state"] = CustomerText(state, 100);
                edited["city"] = CustomerText(city, 100); edited["address"] = CustomerText(address, 250); edited["buyerId"] = CustomerText(buyerId, 30);
                edited["customerType"] = (new[] { "seller", "workers", "member" })[type.SelectedIndex]; edited["member"] = type.SelectedIndex == 2;
                edited["enabled"] = status.SelectedIndex == 0;
                // Choosing unlimited stores an explicit null, which the list and limit check read
                // as no limit. Only a CEO on a register that supports limits may set one.
                if (configureLimit) {
                    if (registerRole != "CEO" || !customerDebtLimitSupported) throw new PortalError("ceo_required");
                    edited["debtLimit"] = limitMode.SelectedIndex == 0 ? JValue.CreateNull() : new JValue(Units(limitAmount.Text, 100, 0L, MaximumCountedCash));
                }
                // Points are entered in whole and hundredths: 12.5 stores 1250. Non-members always
                // store 0.
                edited["memberCode"] = CustomerText(memberCode, 80); edited["memberPoints"] = type.SelectedIndex == 2 ? Units(points.Text.Trim(), 100, 0L, 999999999L) : 0L;
                edited["memberLevel"] = (new[] { "normal", "silver", "gold", "vip" })[level.SelectedIndex];
                // The permission is checked again at save time; the save passes the original
                // version as prior, so a record changed meanwhile is refused with record_conflict.
                RequirePermission("customerEdit");
                register.Save("customer", edited, original, null);
                back(); }, true);
            Nav("cancel", back, false); }

        string DebtLimitText(JObject body)
        {
            // The stored limit is a whole amount, and Rm formats it; a null or missing limit means
            // unlimited.
            var limit = (long?)body["debtLimit"];
            return limit.HasValue ? Rm(limit.Value) : T("customerUnlimitedDebt");
        }

        /// <summary>
        /// Returns null when the amount may be added and a message when it may not. The stored
        /// record is re-read so a limit changed since the screen opened still applies.
        /// </summary>
        string DebtLimitMessage(JObject customer, long amount)
        {
            if (customer == null || register == null) return null;
            var current = register.Records("customer").FirstOrDefault(row => Id(row) == Id(customer)) ?? customer;
            var limit = (long?)Body(current)["debtLimit"];
            if (limit == null) return null;
            // While the register is catching up with sync, any customer that has a limit is
            // blocked, because the balance may be out of date.
            if (syncCatchUp) return T("customerDebtLimitSync");
            var outstanding = CustomerAccount(current).Balance;
            // Example: outstanding 5000 plus amount 3000 is 8000, more than a limit of 7000, so it
            // is refused; reaching exactly 7000 passes.
            if (outstanding + amount <= limit.Value) return null;
            var text = T("customer_debt_limit_exceeded");
            // Staff without the debt-view permission see only the bare message, without the
            // balance figures.
            if (!CanOperate("customerDebtView")) return text;
            return text + Environment.NewLine + F("customerDebtLimitDetails", Rm(outstanding), Rm(amount), Rm(outstanding + amount), Rm(limit.Value));
        }

        static string CustomerText(System.Windows.Controls.TextBox input, int max)
        {
            // The length is checked after trimming, so surrounding spaces do not count toward max.
            var text = input.Text.Trim();
            if (text.Length > max) throw new PortalError("invalid");
            return text;
        }

        string DebtMonthLabel(string month)
        {
            DateTime parsed;
            // Turns a year-month key such as "yyyy-MM" into the month name and year in the display
            // culture; a value that does not parse is shown as it is.
            return DateTime.TryParseExact(month, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) ? parsed.ToString("MMMM yyyy", DisplayCulture) : month;
        }

        /// <summary>
        /// Shows the account totals and one row per month; selecting a month opens the debt
        /// receipts for that calendar month.
        /// </summary>
        void CustomerMonthlyDebt(JObject customer, Action back)
        {
            RequirePermission("customerDebtView");
            DeskPage("customerMonthlyDebt", back);
            var ledger = CustomerAccount(customer);
            CustomerAccountCard(customer, ledger);
            var months = ledger.MonthlyBalances().ToList();
            // With no months, the empty caption goes into the account card because formColumn
            // still points there, and no table is built.
            if (months.Count == 0) { Caption(() => T("catalogEmpty"), false); formColumn = null; return; }
            var card = SettingsCard();
            // Each month tuple holds the key, the gross debt and the remaining balance; paid is
            // derived as their difference, e.g. gross 500 and balance 200 show 300 paid.
            var table = StockTable(card, new[] { "customerDebtMonth", "customerGrossDebt", "customerPaidAmount", "balance" },
                months.Select(month => new[] { DebtMonthLabel(month.Item1), Rm(month.Item2), Rm(month.Item2 - month.Item3), Rm(month.Item3) }));
            table.MaxHeight = 450; table.CanUserSortColumns = false;
            var actions = new System.Windows.Controls.WrapPanel { Margin = new Thickness(0, 10, 0, 0) }; card.Children.Add(actions);
            var view = SettingsAction(actions, "customerViewMonthReceipts", () => Screen(() => {
                // The selection is checked again here because the button could be clicked while no
                // row is selected.
                if (table.SelectedIndex < 0) return;
                var month = DateTime.ParseExact(months[table.SelectedIndex].Item1, "yyyy-MM", CultureInfo.InvariantCulture);
                // The month's last day is the first of the next month minus one day, so months of
                // any length are covered.
                CustomerHistory(customer, "customerDebtReceipts", () => CustomerMonthlyDebt(customer, back), month, month.AddMonths(1).AddDays(-1));
            }));
            view.IsEnabled = false; table.SelectionChanged += (_, __) => view.IsEnabled = table.SelectedIndex >= 0;
            formColumn = null;
        }

        /// <summary>
        /// Adds a card with the name and three totals, then leaves formColumn on that card so later
        /// captions from the caller land inside it.
        /// </summary>
        void CustomerAccountCard(JObject customer, CustomerLedger ledger)
        {
            var card = SettingsCard();
            Caption(() => RecordName(customer), true).Margin = new Thickness(0, 0, 0, 6);
            var metrics = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new Thickness(0, 8, 0, 0) };
            // Below 440 pixels wide the three totals stack in one column; only width changes
            // trigger this.
            metrics.SizeChanged += (_, e) => { if (e.WidthChanged) metrics.Columns = e.NewSize.Width < 440 ? 1 : 3; };
            card.Children.Add(metrics);
            foreach (var metric in new[] { ("customerGrossDebt", ledger.GrossDebt), ("customerPaidAmount", ledger.Paid), ("customerDebtBalance", ledger.Balance) }) {
                // Each total's captions go into its own box by pointing formColumn at it before
                // calling Caption.
                var box = new StackPanel { Margin = new Thickness(0, 0, 10, 8) }; formColumn = box;
                Caption(() => T(metric.Item1), false).Margin = new Thickness(0, 0, 0, 4);
                var value = Caption(() => Rm(metric.Item2), true); value.FontSize = 23; value.Margin = new Thickness(0);
                metrics.Children.Add(box);
            }
            formColumn = card;
        }

        /// <summary>
        /// The cash history needs only the view permission, while payment and debt receipt views
        /// also need debt view; optional from and to dates limit rows by day, both ends included.
        /// </summary>
        void CustomerHistory(JObject customer, string mode, Action back, DateTime? from = null, DateTime? to = null)
        {
            RequirePermission("customerView");
            if (mode != "customerCashHistory") RequirePermission("customerDebtView");
            DeskPage(mode, back);
            Card.MaxWidth = 1220;
            var ledger = CustomerAccount(customer);
            var debtReceipts = mode == "customerDebtReceipts";
            var paymentHistory = mode == "customerPaymentHistory";
            // Only the payment view needs this map from debt id to receipt number, used to fill
            // the applied-to column.
            var debtNumbers = paymentHistory ? ledger.Debts.ToDictionary(Id, DebtReceiptNumber) : null;
            var allRows = paymentHistory ? ledger.Payments : debtReceipts ? ledger.Debts : ledger.CashPurchases;
            // The totals card is shown only with debt-view permission; otherwise only the customer
            // name is shown.
            if (CanOperate("customerDebtView")) CustomerAccountCard(customer, ledger);
            else Caption(() => RecordName(customer), true);
            var card = SettingsCard();
            DeskFieldPair(card, out var left, out var right);
            formColumn = left;
            var starts = CustomerHistoryDate("invoiceFrom", from);
            formColumn = right;
            var ends = CustomerHistoryDate("invoiceTo", to);
            var actions = new System.Windows.Controls.WrapPanel { Margin = new Thickness(0, 10, 0, 0) }; card.Children.Add(actions);
            // Picking dates does not filter live; this button rebuilds the whole screen with the
            // picked dates, and clearing rebuilds it with none.
            SettingsAction(actions, "viewReport", () => Screen(() => CustomerHistory(customer, mode, back, starts.SelectedDate, ends.SelectedDate)));
            var clearDates = SettingsAction(actions, "customerClearDates", () => Screen(() => CustomerHistory(customer, mode, back)));
            Action syncDates = () => clearDates.IsEnabled = starts.SelectedDate != null || ends.SelectedDate != null;
            starts.SelectedDateChanged += (_, __) => syncDates();
            ends.SelectedDateChanged += (_, __) => syncDates();
            syncDates();
            // Returning from a receipt or payment rebuilds this view with whatever dates the
            // pickers show at that moment.
            Action returnToHistory = () => CustomerHistory(customer, mode, back, starts.SelectedDate, ends.SelectedDate);
            // The pay button appears only while the customer still owes something.
            if (CanPayCustomerDebt && ledger.Balance > 0) SettingsAction(actions, "customerPayDebt", () => Screen(() => CustomerPayment(customer, returnToHistory)), true);
            // Both bounds compare whole days, so a record later on the to-date is still kept; the
            // result is reversed from ledger order.
            var shown = allRows.Where(row => (!from.HasValue || CustomerLedger.Time(row).Date >= from.Value.Date) && (!to.HasValue || CustomerLedger.Time(row).Date <= to.Value.Date)).Reverse().ToList();
            var historyCard = SettingsCard(mode);
            var search = Input("filterList", "");
            var table = StockTable(historyCard, (debtReceipts ? new[] { "invoiceDate", "receiptNumber", "customerGrossDebt", "customerPaidAmount", "balance", "stockPaymentStatus" } : new[] { "invoiceDate", "receiptNumber", "paymentMethod", "amount", "customerPaymentNote" }).Concat(paymentHistory ? new[] { "customerPaymentAppliedTo" } : Array.Empty<string>()).ToArray(), Enumerable.Empty<string[]>());
            table.CanUserSortColumns = false; table.MaxHeight = 510; table.MinHeight = 235;
            ScrollViewer.SetHorizontalScrollBarVisibility(table, ScrollBarVisibility.Auto);

            var actionPanel = new System.Windows.Controls.WrapPanel { Margin = new Thickness(0, 10, 0, 0) }; historyCard.Children.Add(actionPanel);
            // The button handlers read this variable when clicked, and refresh reassigns it, so
            // they always index the list currently shown.
            List<JObject> filtered = new List<JObject>();
            var open = SettingsAction(actionPanel, "invoiceViewReceipt", () => Screen(() => Receipt(filtered[table.SelectedIndex], returnToHistory, "back")));
            var paySelected = debtReceipts && CanPayCustomerDebt ? SettingsAction(actionPanel, "customerPaySelectedReceipt", () => Screen(() => CustomerPayment(customer, returnToHistory, Id(filtered[table.SelectedIndex]))), true) : null;
            // A record whose "voided" flag is true cannot be opened or paid, even when it is
            // selected.
            table.SelectionChanged += (_, __) => { var enabled = table.SelectedIndex >= 0 && (bool?)Body(filtered[table.SelectedIndex])["voided"] != true; open.IsEnabled = enabled; if (paySelected != null) paySelected.IsEnabled = enabled; };
            // Double-clicking acts like the open button, and only while that button is enabled.
            table.MouseDoubleClick += (_, __) => { if (open.IsEnabled) open.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); };
            // The search term is trimmed and lowercased, then matched against every value in the
            // record.
            Action refresh = () => { var needle = search.Text.Trim().ToLowerInvariant();
                filtered = shown.Where(row => string.IsNullOrEmpty(needle) || row.Descendants().OfType<JValue>().Any(value => TextMatches(value.ToString(CultureInfo.InvariantCulture), needle))).ToList();
                // Payment rows show the ledger amount negated. Debt rows show the receipt's gross,
                // what has been paid toward it and the remainder floored at zero: gross 1000 with
                // 1200 paid shows 0. A payment with no receipt it applies to is labelled as a
                // prepayment.
                table.ItemsSource = filtered.Select(row => (paymentHistory ? new[] { CustomerHistoryDateTime(row), HistoryNumber(row), HistoryMethod(row), Rm(-CustomerLedger.Amount(row)), (string)Body(row)["note"] ?? "" } : debtReceipts ? new[] { CustomerHistoryDateTime(row), HistoryNumber(row), Rm(CustomerLedger.ReceiptGrossDebt(row)), Rm(ledger.PaidFor(Id(row))), Rm(Math.Max(0, CustomerLedger.ReceiptGrossDebt(row) - ledger.PaidFor(Id(row)))), T(ledger.StockPaymentStatus(row)) } : new[] { CustomerHistoryDateTime(row), HistoryNumber(row), HistoryMethod(row), Rm(CustomerLedger.Amount(row)), (string)Body(row)["note"] ?? "" }).Concat(paymentHistory ? new[] { ledger.AppliedTo(row, debtNumbers, DebtMonthLabel) ?? T("customerInvoicePrepayment") } : Array.Empty<string>()).ToArray()).ToList();
                // The first row is selected after each refresh; with no rows, both action buttons
                // are disabled.
                if (table.Items.Count > 0) table.SelectedIndex = 0; else { open.IsEnabled = false; if (paySelected != null) paySelected.IsEnabled = false; } };
            search.TextChanged += (_, __) => Screen(refresh);
            refresh();
            formColumn = null;
        }

        /// <summary>
        /// The history's date cell: the record's time in Malaysia, short date and time.
        /// </summary>
        string CustomerHistoryDateTime(JObject row) => CustomerLedger.Time(row).ToString("g", DisplayCulture);

        /// <summary>
        /// The history's number cell: a sale's receipt number, a debt payment's receipt when it has
        /// one, else the reference or the record id.
        /// </summary>
        static string HistoryNumber(JObject row)
        {
            var body = Body(row);
            var reference = (string)body["reference"] ?? Id(row);
            if ((string)row["kind"] == "sale") return SalesInvoiceRecord.DisplayNumber(reference, Id(row));
            return string.IsNullOrEmpty((string)body["receipt"]) ? reference : (string)body["receipt"];
        }

        /// <summary>
        /// The payment method in the display language; an empty method shows as a dash.
        /// </summary>
        string HistoryMethod(JObject row) => string.IsNullOrEmpty((string)Body(row)["method"]) ? "—" : T((string)Body(row)["method"]);

        /// <summary>
        /// Builds a date picker that can be set only from its calendar, defaulting the shown month
        /// to today's Malaysia date, and adds it to FormFields.
        /// </summary>
        DatePicker CustomerHistoryDate(string label, DateTime? selected)
        {
            Caption(() => T(label), false);
            var picker = new DatePicker {
                DisplayDate = selected ?? CustomerLedger.MalaysiaTime(DateTimeOffset.UtcNow).Date,
                SelectedDate = selected,
                Language = XmlLanguage.GetLanguage(DisplayCulture.IetfLanguageTag)
            };
            AutomationProperties.SetName(picker, T(label));
            picker.Cursor = Cursors.Hand;
            // The template's text box exists only once the picker has loaded; making it read-only
            // means typed dates never need parsing.
            picker.Loaded += (_, __) => {
                var text = picker.Template?.FindName("PART_TextBox", picker) as TextBox;
                if (text == null) return;
                text.IsReadOnly = true;
                text.Cursor = Cursors.Hand;
                AutomationProperties.SetName(text, T(label));
            };
            // Registered with handledEventsToo, so clicks the text box already handled still open
            // the calendar; clicks on the built-in button are left to its own handling.
            picker.AddHandler(Mouse.PreviewMouseUpEvent, new MouseButtonEventHandler((_, e) => {
                if (e.ChangedButton != MouseButton.Left || picker.IsDropDownOpen) return;
                var button = picker.Template?.FindName("PART_Button", picker) as Button;
                if (button != null && button.IsMouseOver) return;
                picker.Focus();
                picker.IsDropDownOpen = true;
                e.Handled = true;
            }), true);
            // Space or Return opens the calendar and Delete clears the date, only with no modifier
            // keys and while it is closed; other keys pass through.
            picker.PreviewKeyDown += (_, e) => {
                if (picker.IsDropDownOpen || Keyboard.Modifiers != ModifierKeys.None) return;
                if (e.Key == Key.Space || e.Key == Key.Return) picker.IsDropDownOpen = true;
                else if (e.Key == Key.Delete) picker.SelectedDate = null;
                else return;
                e.Handled = true;
            };
            FormFields.Children.Add(picker);
            return picker;
        }
    }
}
