/*
 * Builds staff-portal screens for job permissions, customer debt statements, debt payments and
 * per-customer product prices. Job screens read each job's permission keys and post the ticked
 * keys to the business API route "jobs/add". The statement and payment flows read a `CustomerLedger`
 * built from the current `register`, and a payment is saved there as a "debtPayment" record.
 * Price screens read and write "customerPrice" records through `SaveCustomerPrice`.
 * Most flows keep `register` in a local before a modal step and stop if it has changed or the
 * window has `closed`. They also recheck the permission after each modal step, because the user
 * may have changed while the step was open.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace RenteRo.External;

public partial class StaffPortal
{
    /// <summary>
    /// Lists the company's jobs with how many permission keys each holds, and opens
    /// `EditJobPermissions` to add a job or to edit the selected one. `back` is passed through so
    /// the editor can return to whoever opened this list.
    /// </summary>
    void ShowJobs(JToken company, JArray jobs, Action back)
    {
        DeskPage("companyJobs", back);
        Card.MaxWidth = 900;
        SettingsCard("CEO", null);
        Caption(() => T("jobCeoAccess"), false).TextWrapping = TextWrapping.Wrap;
        var section = SettingsCard("jobPermissions", null);
        // The table rows are built from this same snapshot in the same order, so `SelectedIndex`
        // can be used directly as an index into `entries`.
        var entries = jobs.ToList();
        var table = StockTable(section, ["jobName", "jobPermissions"],
            entries.Select(job => new[] { (string)job["title"], F("jobPermissionCount", PositionPermissions(job).Count) }));
        table.SelectionMode = DataGridSelectionMode.Single;
        // Sorting stays off because a sorted view would no longer line up with `entries` by index.
        table.CanUserSortColumns = false;
        table.MaxHeight = 430;
        var actions = new WrapPanel { Margin = new(0, 12, 0, 0) };
        section.Children.Add(actions);
        SettingsAction(actions, "addJob", () => Screen(() =>
            EditJobPermissions(company, jobs, null, back)), true);
        var edit = SettingsAction(actions, "editJobPermissions", () => Screen(() =>
        {
            // Guards against a click that arrives with nothing selected, where `SelectedIndex` is
            // -1.
            if (table.SelectedIndex >= 0) EditJobPermissions(company, jobs, entries[table.SelectedIndex], back);
        }), false);
        // The edit button starts disabled and is enabled only while a row is selected.
        edit.IsEnabled = false;
        table.SelectionChanged += (_, _) => edit.IsEnabled = table.SelectedIndex >= 0;
        formColumn = null;
    }

    /// <summary>
    /// A null job, as in the add flow, yields an empty set. An explicit "detailed_permissions"
    /// array is used as it is. Otherwise the legacy "permissions" list is used, or
    /// `DefaultPermissions(role)` if that list is absent, and it is expanded with the job's
    /// "access_role".
    /// </summary>
    static HashSet<string> PositionPermissions(JToken job)
    {
        if (job is null) return [];
        var role = (string?)job["access_role"];
        return job["detailed_permissions"] is JArray actions
            ? [.. actions.Values<string>()]
            : [.. ExpandLegacyJobPermissions((job["permissions"] as JArray)?.Values<string>() ?? DefaultPermissions(role), role)];
    }

    /// <summary>
    /// Shows one checkbox per action key, grouped into a card per section. A null `job` means a new
    /// job, which gets a name box of at most 80 characters. An existing job shows its name as a
    /// caption and starts with its current keys ticked.
    /// </summary>
    void EditJobPermissions(JToken company, JArray jobs, JToken? job, Action back)
    {
        var cancel = new Action(() => ShowJobs(company, jobs, back));
        DeskPage(job is null ? "addJob" : "editJobPermissions", cancel);
        Card.MaxWidth = 900;
        var details = SettingsCard(null, null);
        TextBox? name = job is null ? Input("jobName", "") : null;
        if (name is not null) name.MaxLength = 80;
        else Caption(() => (string)job!["title"], true);
        Caption(() => T("jobPermissionsIntro"), false).TextWrapping = TextWrapping.Wrap;
        var sections = new WrapPanel { Margin = new(0, 8, 0, 0) };
        details.Children.Add(sections);
        var active = PositionPermissions(job);
        var choices = new Dictionary<string, CheckBox>();
        var hints = new Dictionary<string, TextBlock>();
        foreach (var (section, actions) in JobPermissionSections)
        {
            var card = SettingsCard("jobSection_" + section, null);
            // Each section button sets both the section panel and that section's card to the same
            // maximum width. For example, with `ActualWidth` at 1200 the width is (1200 − 84) / 2
            // = 558. At 860 or less the width is fixed at 860. Above 900 the width is never below
            // 380.
            SettingsAction(sections, "jobSection_" + section, () => Screen(() =>
                sections.MaxWidth = card.MaxWidth = ActualWidth > 900
                    ? Math.Max(380, (ActualWidth - 84) / 2)
                    : 860), false);
            foreach (var key in actions)
            {
                var choice = new CheckBox
                {
                    IsChecked = active.Contains(key),
                    Margin = new(0, 8, 0, 0)
                };
                Bind(() =>
                {
                    choice.Content = T("jobPerm_" + key);
                    choice.ToolTip = T("jobHelp_" + key);
                });
                FormFields.Children.Add(choice);
                // `Dictionary.Add` throws if the same action key appears in two sections, so keys
                // must be unique across `JobPermissionSections`.
                choices.Add(key, choice);
                var text = Caption(() => T("jobHelp_" + key), false);
                text.Margin = new(24, 3, 0, 0);
                text.TextWrapping = TextWrapping.Wrap;
                // An action that depends on another gets a hint naming the parent action.
                // `Refresh` shows the hint only while the dependent checkbox is disabled.
                if (JobPermissionDependencies.TryGetValue(key, out var parent))
                {
                    var hint = Caption(() => F("jobPermissionPrerequisite", T("jobPerm_" + parent)), false);
                    hint.Margin = new(24, 0, 0, 0);
                    hint.TextWrapping = TextWrapping.Wrap;
                    hints.Add(key, hint);
                }
            }
        }
        // Enables each checkbox unless it depends on a parent that is missing from `choices` or is
        // not ticked. Only `IsEnabled` and the hint visibility change here, and `IsChecked` is
        // left as it was.
        void Refresh(object? _, RoutedEventArgs? __)
        {
            foreach (var item in choices)
            {
                item.Value.IsEnabled = !JobPermissionDependencies.TryGetValue(item.Key, out var parent) ||
                choices.TryGetValue(parent, out var requirement) && requirement.IsChecked == true;
                if (hints.TryGetValue(item.Key, out var hint)) hint.Visibility = item.Value.IsEnabled
                    ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        foreach (var choice in choices.Values)
        {
            choice.Checked += Refresh;
            choice.Unchecked += Refresh;
        }
        // Runs once before any click so that the dependency state matches the permissions that
        // were loaded.
        Refresh(null, null);
        var footerCard = SettingsCard(null, null);
        var footer = new WrapPanel();
        footerCard.Children.Add(footer);
        SettingsAction(footer, job is null ? "addJob" : "saveLocal", async () =>
        {
            // Posts the ticked keys in sorted order to "jobs/add", with the trimmed title for a new
            // job and its job_id for an existing one. A key left ticked while its prerequisite is
            // off (so its box is disabled) is not sent. It then returns through `back`, not to the
            // jobs list.
            var request = new JObject { ["company_id"] = company["id"], ["permission_model"] = 2,
                ["permissions"] = new JArray(choices.Where(choice => choice.Value.IsChecked == true && choice.Value.IsEnabled).Select(choice => choice.Key).OrderBy(key => key, StringComparer.Ordinal)) };
            if (job is null) request["title"] = name!.Text.Trim();
            else request["job_id"] = job["id"];
            await Request("jobs/add", request, false);
            if (!closed) back();
        }, true);
        // Cancel goes back to the jobs list, not to the page that opened it.
        SettingsAction(footer, "cancel", () => Screen(cancel), false);
        formColumn = null;
    }

/// <summary>
/// Lets the user choose a statement layout and an output form, then prints the statement or saves
/// it as a PDF. The month checkboxes come from the ledger as it was when the dialog opened. The
/// document itself is rebuilt from a fresh `CustomerAccount` after the choices are made.
/// </summary>
async Task OutputCustomerBalance(JObject customer)
{
RequirePermission("customerDebtView");
var db = register;
var ledger = CustomerAccount(customer);
var months = ledger.MonthlyBalances().ToArray();
var dialog = new DeskDialog(this, darkPalette, T("customerBalanceStatement"), RecordName(customer), "saleHistory", T("cancel"), 560);
var statement = FormatChoice(dialog, "customerBalanceFormat",
    ("receipts", "customerBalanceByReceipt"), ("months", "customerBalanceByMonth"), ("balance", "customerBalanceOnly"));
// Index 2 is the "balance" choice, so the default is a statement with only the balance total.
statement.SelectedIndex = 2;
var monthPanel = new StackPanel { Margin = new(0, 12, 0, 0), Visibility = Visibility.Collapsed };
var monthHint = DeskParts.Text(13, true, "DeskMuted");
// With no months, the panel shows only the "no months" text and no scroll list is added.
monthHint.Text = T(months.Length == 0 ? "customerBalanceNoMonths" : "customerBalanceMonthsHint");
monthPanel.Children.Add(monthHint);
var checks = new StackPanel();
foreach (var month in months)
    checks.Children.Add(new CheckBox
    {
        Tag = month.Month,
        Content = F("customerCurrentDebt", DebtMonthLabel(month.Month), Rm(month.Outstanding)),
        Margin = new(0, 4, 0, 3)
    });
if (months.Length != 0)
    monthPanel.Children.Add(new ScrollViewer { MaxHeight = 132, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = checks });
dialog.Form.Children.Add(monthPanel);
// The month list is visible only while the "months" layout is chosen.
statement.SelectionChanged += (_, _) => monthPanel.Visibility = ChoiceKey(statement) == "months"
    ? Visibility.Visible : Visibility.Collapsed;
var output = FormatChoice(dialog, "customerBalanceOutput", ("pdf", "invoicePdf"), ("a4", "printA4"), ("58", "print58"));
output.SelectedIndex = 0;
dialog.SetConfirmation(T("invoicePdf"), false);
// The confirm label follows the output choice: the PDF label for "pdf" and the print label of the
// chosen paper size.
output.SelectionChanged += (_, _) => dialog.Accept.Content = T(ChoiceKey(output) == "pdf" ? "invoicePdf" : ChoiceKey(output) == "a4" ? "printA4" : "print58");
if (!ShowDeskDialog(dialog) || closed || db != register) return;
RequirePermission("customerDebtView");
var type = ChoiceKey(statement);
// If no month is ticked, `included` is empty, and `CustomerBalanceDocument` then includes every
// month.
var included = checks.Children.OfType<CheckBox>()
    .Where(check => check.IsChecked == true)
    .Select(check => (string)check.Tag!)
    .ToHashSet(StringComparer.Ordinal);
var format = ChoiceKey(output);
if (format != "pdf")
{
    // Any choice other than "pdf" prints. "58" selects the narrow paper mode and "a4" does not.
    PrintSalesReceipts([CustomerBalanceDocument(customer, CustomerAccount(customer), type, included)], format == "58", 58, null);
    return;
}
// The suggested file name ends with today's date in `MalaysiaTime`, formatted yyyy-MM-dd with the
// invariant culture.
var file = PdfSaveDialog(T("customerBalanceStatement") + " " + CustomerLedger.MalaysiaTime(DateTimeOffset.UtcNow).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".pdf");
if (file.ShowDialog(this) != true || closed || db != register) return;
RequirePermission("customerDebtView");
var document = CustomerBalanceDocument(customer, CustomerAccount(customer), type, included);
// The document is built on the UI thread, and only the PDF save runs on the thread pool.
await Task.Run(() => SalesReceiptLayout.SavePdf([document], file.FileName));
}

/// <summary>
/// Adds a muted heading and a select to the dialog form; each item carries its key in Tag and its
/// translated label as content.
/// </summary>
ComboBox FormatChoice(DeskDialog dialog, string label, params (string, string)[] options)
{
    var heading = DeskParts.Text(13, true, "DeskMuted");
    heading.Text = T(label);
    heading.Margin = new Thickness(0, 12, 0, 6);
    dialog.Form.Children.Add(heading);
    var select = new ComboBox() { Style = (Style)dialog.FindResource("DeskSelect") };
    AutomationProperties.SetName(select, T(label));
    foreach (var option in options) select.Items.Add(new ComboBoxItem() { Tag = option.Item1, Content = T(option.Item2) });
    dialog.Form.Children.Add(select);
    return select;
}

/// <summary>
/// Builds the statement as a `SalesReceipt` for one of three layouts. "receipts" lists debts and
/// cash purchases, newest first. "months" lists the chosen months, and the balance becomes the sum
/// of their outstanding amounts. Any other type has no rows and shows only the ledger's balance. In
/// every layout the debt balance is the last total, and the emphasized total points at it.
/// </summary>
SalesReceipt CustomerBalanceDocument(JObject customer, CustomerLedger ledger, string type, ISet<string> included)
{
string title = T("customerBalanceStatement");
var details = new List<(string, string)> { (T("customer"), RecordName(customer)), (T("saleDate"), CustomerLedger.MalaysiaTime(DateTimeOffset.UtcNow).ToString("g", DisplayCulture)) };
string[] headings = [];
string[][] entries = [];
var totals = new List<(string Label, string Value)>();
var balance = ledger.Balance;
if (type == "receipts")
{
    entries = ledger.Debts.Concat(ledger.CashPurchases).OrderByDescending(CustomerLedger.Time).Select(receipt =>
    {
        var total = (long)Body(receipt)["total"];
        var remaining = ledger.Remaining(receipt);
        // A receipt with a total of 5000 and 2000 remaining is shown as partial. With 0 remaining
        // it is paid, and with 5000 remaining it is unpaid.
        var status = remaining == 0 ? "customerReceiptPaid" : remaining == total ? "customerReceiptUnpaid" : "customerReceiptPartial";
        return new[] { SalesInvoiceRecord.DisplayNumber((string)Body(receipt)["reference"], Id(receipt)), Rm(total), T(status) };
    }).ToArray();
    headings = new[] { "receiptNumber", "amount", "stockPaymentStatus" }.Select(T).ToArray();
    if (entries.Length == 0) details.Add((T("customerBalanceByReceipt"), T("customerBalanceNoReceipts")));
}
else if (type == "months")
{
    // An empty `included` set keeps every month. Otherwise only the ticked month keys are kept.
    var rows = ledger.MonthlyBalances().Where(month => included.Count == 0 || included.Contains(month.Month)).ToArray();
    // The paid column is gross minus outstanding. For example, a gross of 10000 with 4000
    // outstanding shows 6000 paid.
    entries = rows.Select(month => new[] { DebtMonthLabel(month.Month), Rm(month.Gross), Rm(month.Gross - month.Outstanding), Rm(month.Outstanding) }).ToArray();
    headings = new[] { "customerDebtMonth", "customerGrossDebt", "customerPaidAmount", "balance" }.Select(T).ToArray();
    balance = rows.Sum(month => month.Outstanding);
    totals.Add((T("customerGrossDebt"), Rm(rows.Sum(month => month.Gross))));
    totals.Add((T("customerPaidAmount"), Rm(rows.Sum(month => month.Gross - month.Outstanding))));
    if (rows.Length == 0) details.Add((T("customerBalanceByMonth"), T("customerBalanceNoMonths")));
}
totals.Add((T("customerDebtBalance"), Rm(balance)));
return new SalesReceipt(SalesInvoiceRecord.StoreHeader((JObject)shop, T, title), details.ToArray(), entries, totals.ToArray(),
    totals.Count - 1, headings, title, null, balanceStatement: true);
}

/// <summary>
/// Gives the same display number that the statement's receipt rows use.
/// </summary>
static string DebtReceiptNumber(JObject sale) =>
    SalesInvoiceRecord.DisplayNumber((string)Body(sale)["reference"], Id(sale));

/// <summary>
/// Lists the customer's debt receipts that still have a balance, lets staff tick some of them and
/// enter an amount, and saves a "debtPayment" record. `selectedReceipt` pre-ticks the receipt
/// with that id. If no receipt has a positive balance, only a message is shown.
/// </summary>
void CustomerPayment(JObject customer, Action back, string? selectedReceipt = null)
{
RequirePermission("customerDebtPay");
DeskPage("customerPayDebt", back);
Card.MaxWidth = 1060;
var ledger = CustomerAccount(customer);
CustomerAccountCard(customer, ledger);
var db = register;
// A receipt is listed only while something remains on it, oldest first as the ledger keeps them.
var rows = ledger.Debts.Where(sale => ledger.Remaining(sale) > 0).Select(sale => new DebtPaymentOption(sale,
    CustomerLedger.Time(sale).ToString("g", DisplayCulture), ledger.Remaining(sale), Id(sale) == selectedReceipt)).ToList();
if (rows.Count == 0)
{
    _ = Caption(() => T("customerNoDebtReceipt"), false);
    formColumn = null;
    return;
}
var receiptsSection = SettingsCard("customerPaymentReceipts", null);
_ = Caption(() => T("customerPaymentOldestFirst"), false);
var search = Input("customerSearchDebtReceipt", "");
var table = StockTable(receiptsSection, ["receiptNumber", "invoiceDate", "balance", "customerReceiptAllocation"], []);
table.CanUserSortColumns = false;
table.MinHeight = 135;
table.MaxHeight = 330;
AutomationProperties.SetName(table, T("customerPaymentReceipts"));
string[] columns = ["Number", "Date", "Balance", "Payment"];
// The four text columns are bound by index before the checkbox column is inserted at position 0,
// because that insert shifts every index by one.
for (var index = 0; index < columns.Length; index++)
    ((DataGridTextColumn)table.Columns[index]).Binding = new Binding(columns[index]);
var selectTemplate = new FrameworkElementFactory(typeof(CheckBox));
selectTemplate.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
selectTemplate.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
selectTemplate.SetBinding(AutomationProperties.NameProperty, new Binding("Number"));
// A two-way binding with `PropertyChanged` writes each tick to `Selected` at once. The row's
// change event then calls `Update(true)`.
selectTemplate.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(DebtPaymentOption.Selected))
{
    Mode = BindingMode.TwoWay,
    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
});
table.Columns.Insert(0, new DataGridTemplateColumn
{
    Header = T("customerReceiptSelect"),
    Width = new DataGridLength(75),
    CellTemplate = new DataTemplate { VisualTree = selectTemplate }
});
var empty = Caption(() => T("customerPaymentSelectionRequired"), false);
var summary = Caption(() => "", true);
var message = Caption(() => "", false);
// The amount box goes in the left column and the method choice in the right. The note then goes
// back to the receipts section.
DeskFieldPair(receiptsSection, out var left, out var right); formColumn = left;
var amount = Input("amount", "");
formColumn = right;
var method = CatalogChoice("paymentMethod", "cash", "cash", "qr", "transfer");
formColumn = receiptsSection;
var note = Input("customerPaymentNote", "");
note.MaxLength = 400;
var confirm = ActionButton("complete", () => Screen(() =>
{
    RequirePermission("customerDebtPay");
    if (closed || db != register) return;
    // Rebuilds the ledger from the stored customer and its current sale and payment records. This
    // means payments made after the page opened are counted. A row is dropped if its receipt is no
    // longer an open debt or has nothing remaining.
    var fresh = db.Records("customer").FirstOrDefault(row => Id(row) == Id(customer)) ?? customer;
    var available = CustomerAccount(fresh);
    var paid = rows.Where(row => row.Selected).Select(row => (Number: row.Number,
        Sale: available.Debts.FirstOrDefault(sale => Id(sale) == Id(row.Receipt)),
        Remaining: available.Remaining(sale: row.Receipt))).Where(row => row.Sale != null && row.Remaining > 0).ToArray();
    // `total` is the sum of what remains on the ticked receipts. For example, receipts with 3000
    // and 2000 remaining give 5000, so 6000 is rejected and 4000 is accepted.
    var total = paid.Sum(row => row.Remaining);
    if (total <= 0)
    {
        message.Text = T("customerPaymentSelectionRequired");
        return;
    }
    var entered = Units(amount.Text, 100, 1, MaximumCountedCash);
    if (entered > total)
    {
        message.Text = T("customerReceiptAllocationAmount");
        return;
    }
    if (paid.Length > 500 || paid.Length > 1 && !customerReceiptAllocationsSupported)
    {
        message.Text = T(paid.Length > 500 ? "customerReceiptAllocationLimit" : "customerReceiptAllocationUnavailable");
        return;
    }
    // The amount goes to the oldest ticked receipt first, each up to what remains on it: 4000 over
    // receipts with 3000 and 2000 remaining puts 3000 on the first and 1000 on the second.
    var allocations = new JArray();
    var left = entered;
    foreach (var row in paid)
    {
        if (left <= 0) break;
        var part = Math.Min(left, row.Remaining);
        allocations.Add(new JObject
        {
            ["saleId"] = Id(row.Sale),
            ["reference"] = Body(row.Sale)["reference"],
            ["receiptNumber"] = row.Number,
            ["amount"] = part
        });
        left -= part;
    }
    // The payment is saved in the register as a "debtPayment", which the ledger reads and the
    // register sync sends; its receipt then opens, and going back reopens the payment page for
    // the refreshed customer.
    var payment = db.Save("debtPayment", new JObject
    {
        ["party"] = Id(fresh),
        ["partyName"] = RecordName(fresh),
        ["method"] = ChoiceKey(method),
        ["total"] = entered,
        ["note"] = note.Text.Trim(),
        ["allocations"] = allocations
    });
    Receipt(payment, () => CustomerPayment(fresh, back), "back");
}), true);
var suggested = "";
// `suggested` holds the last amount filled in automatically. The sum of the ticked balances
// replaces the amount only while the box still holds that value. For example, once the user has
// typed "10.00", ticking another receipt no longer changes it.
void Update(bool suggest)
{
var selected = rows.Where(row => row.Selected).ToList();
var balance = selected.Sum(row => ledger.Remaining(row.Receipt));
if (suggest && amount.Text == suggested)
    amount.Text = suggested = selected.Count == 0 ? "" : AmountText(balance);
long entered;
try { entered = Units(amount.Text, 100, 1, MaximumCountedCash); }
catch (PortalError) { entered = 0; }
// Each ticked row shows what this payment puts on it, oldest first; the others show a dash.
var left = entered > balance ? 0 : entered;
foreach (var row in rows)
{
    var part = row.Selected ? Math.Min(left, ledger.Remaining(row.Receipt)) : 0;
    row.Payment = part > 0 ? Rm(part) : "—";
    left -= part;
}
empty.Visibility = selected.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
summary.Text = selected.Count == 0 ? "" : F("customerPaymentSelectedBalance", selected.Count, Rm(balance));
message.Text = selected.Count == 0 || amount.Text.Trim().Length == 0 ? ""
    : entered <= 0 || entered > balance ? T("customerReceiptAllocationAmount")
    : selected.Count > 500 ? T("customerReceiptAllocationLimit")
    : selected.Count > 1 && !customerReceiptAllocationsSupported ? T("customerReceiptAllocationUnavailable") : "";
}
// Shows rows whose number, date or formatted balance matches the search text. It then refreshes
// the table and reruns `Update(false)`, so filtering never refills the amount.
void Filter(object? _ = null, object? __ = null)
{
table.ItemsSource = rows.Where(row => TextMatches(row.Number, search.Text) || TextMatches(row.Date, search.Text)
    || TextMatches(row.Balance, search.Text)).ToList();
Update(false);
}
foreach (var row in rows) row.PropertyChanged += (_, change) => { if (change.PropertyName == nameof(DebtPaymentOption.Selected)) Update(true); };
amount.TextChanged += (_, _) => Update(false);
search.TextChanged += Filter;
formColumn = null;
// `Filter` fills the table first. `Update(true)` then suggests the amount for any pre-ticked
// receipt.
Filter();
Update(true);
}

/// <summary>
/// Requires both the pricing feature flag and the "customerPricing" operation.
/// </summary>
bool CanManageCustomerPrices => customerPricingSupported && CanOperate("customerPricing");

/// <summary>
/// Returns the first rule for this customer and product, including one whose mode is "removed".
/// </summary>
JObject? CustomerPrice(string customer, string product) => register.Records("customerPrice")
    .FirstOrDefault(row => (string?)row["body"]?["customer"] == customer && (string?)row["body"]?["product"] == product);

/// <summary>
/// Lists this customer's price rules with the product name, barcode, rule label and status. A
/// rule's label shows the regular price for "removed", "value%" for "percent", the money value for
/// other modes, and the disabled text when no mode is set. Rows are sorted by product name,
/// ignoring case, and deleted rules are hidden.
/// </summary>
void CustomerPrices(JObject customer, Action back, string search = "", int offset = 0)
{
RequirePermission("customerPricing");
DeskPage("customerPrices", back);
Caption(() => RecordName(customer), true);
var source = register;
var products = source.Records("product").ToDictionary(Id);
var customerId = Id(customer);
var rules = source.Records("customerPrice").Where(row => (string?)Body(row)["customer"] == customerId).ToArray();
var canManage = CanManageCustomerPrices;
var actions = new Dictionary<string, Func<JObject, Task>>();
// A rule that is already "removed" is left unchanged. Removing saves the rule as "removed" and
// reloads the list with the default search and offset.
if (canManage) actions["customerPriceRemove"] = row => Screen(() =>
{
    if (!ConfirmAction("customerPriceRemove", "customerPriceRemoveHelp", "customerPriceRemove", "cancel", "customer", false) || source != register || closed) return;
    var prior = Body(row);
    if ((string)prior["mode"] == "removed") return;
    SaveCustomerPrice((string)prior["customer"]!, (string)prior["product"]!, "removed", row);
    CustomerPrices(customer, back);
});
// The percent value is kept in hundredths of a percent, so 2500 shows as 25%.
var productRows = rules.Select(row => PriceListRow(
    products.TryGetValue((string?)Body(row)["product"] ?? "", out var product) ? product : null,
    (string?)Body(row)["mode"] is { } mode
        ? (mode == "removed" ? T("customerPriceUseRegular") : mode == "percent"
            ? F("customerPercentSummary", ((long)Body(row)["value"]! / 100m).ToString("0.##", DisplayCulture)) : F("customerFixedSummary", Rm((long)Body(row)["value"]!)))
        : T("inactiveRecord"), row))
    .OrderBy(row => row.Cells[0], StringComparer.CurrentCultureIgnoreCase).ToList();
// Adding and editing are possible only for staff who can manage prices, and only while the
// customer is not marked `enabled` false. The search matches the name or barcode cells.
inventoryList = new InventoryList(T, ["productName", "barcode", "customerPriceLabel", "catalogStatus"],
    productRows, "customerPriceAdd", canManage ? "customerPriceEdit" : null, "customerPrices",
    canManage && (bool?)Body(customer)["enabled"] != false,
    // Add opens with no row: a product is picked first, and only an enabled product goes on to the
    // price form.
    row => row is null ? Screen(() =>
    {
        var product = FindSalesProduct(source.Records("product"), null);
        if (product is null || (bool?)Body(product)["enabled"] == false || source != register || closed) return;
        EditCustomerPrice(customer, product, () => CustomerPrices(customer, back));
    }) : Screen(() => EditCustomerPrice(customer, products[(string)Body(row)["product"]!], () => CustomerPrices(customer, back))),
    // Refresh syncs the register, then rebuilds this list with its search and page unless the
    // user has moved on meanwhile.
    () => RunAction(async () =>
    {
        var list = inventoryList;
        await SyncRegister();
        if (!closed && source == register && list == inventoryList && statusKey == null) CustomerPrices(customer, back, list.Search, list.Offset);
    }), 10,
    search, offset, "customerPriceSearch", (row, term) => TextMatches(row.Cells[0], term) || TextMatches(row.Cells[1], term),
    null, null, null, actions, null, "customerPricesEmpty", row => (bool?)Body(row)["deleted"] != true);
Fields.Children.Add(inventoryList);
}

/// <summary>
/// A price-list row for one rule: the product's name and barcode (the product id when the product
/// is gone), the rule label, and the product's catalogue status.
/// </summary>
InventoryList.Row PriceListRow(JObject? product, string label, JObject rule) => new InventoryList.Row(rule, new[] {
    product is null ? (string)Body(rule)["product"] ?? "" : RecordName(product), product is null ? "" : ProductBarcode(product) ?? "",
    label, T(product is null || (bool?)Body(product)["enabled"] == false ? "inactiveRecord" : "customerActive") });

/// <summary>
/// Opens the price form for one customer and product. A "removed" rule is treated as empty, so the
/// form starts as "fixed" with no value. That rule is still passed to the save as `prior`, so the
/// same record is updated.
/// </summary>
void EditCustomerPrice(JObject customer, JObject product, Action returnToPrices)
{
var rule = CustomerPrice(Id(customer), Id(product));
var prior = rule == null ? null : Body(rule);
var fixedRule = (string?)prior?["mode"] == "removed" ? null : prior;
DeskPage("customerPriceEdit", returnToPrices);
Caption(() => RecordName(customer) + " · " + RecordName(product), true);
SettingsCard(null, null);
var mode = SelectedChoice("customerPriceMode", (string?)fixedRule?["mode"] ?? "fixed",
    "fixed", "percent");
var value = Input("customerPriceValue", fixedRule == null ? "" : AmountText((long)fixedRule["value"]!));
Caption(() => T("customerPriceHelp"), false); formColumn = null;
ActionButton("saveLocal", () => Screen(() =>
{
var selected = mode();
// The percent and fixed modes pass different bounds to `Units` for the entered value.
var price = Units(value.Text, 100, selected == "percent" ? 1 : 0, selected == "percent" ? 100000 : 99999999);
SaveCustomerPrice(Id(customer), Id(product), selected, rule, price, product);
returnToPrices();
}), true);
}

/// <summary>
/// Writes a customer price rule and throws "role_required" for staff who cannot manage prices. A
/// "removed" rule stores no value. A "fixed" rule also stores the product's cost at that moment (0
/// if missing) as "approvedCost" and the product id as "productVersion", so `version` is required
/// for that mode.
/// </summary>
JObject SaveCustomerPrice(string customer, string product, string mode, JObject? prior, long value = 0, JObject? version = null)
{
if (!CanManageCustomerPrices) throw new PortalError("role_required");
var body = new JObject { ["customer"] = customer, ["product"] = product, ["mode"] = mode };
if (mode != "removed") body["value"] = value;
if (mode == "fixed")
{
    body["approvedCost"] = ((long?)Body(version)["cost"]).GetValueOrDefault();
    body["productVersion"] = version!["id"];
}
return register.Save("customerPrice", body, prior);
}

/// <summary>
/// Asks whether to keep a fixed price after the product's cost has risen above the rule's
/// "approvedCost". Only managers are offered "keep" and "remove". A cancel, a changed `register` or
/// a closed window throws, and the error key tells non-managers that a manager is needed. "keep"
/// saves the same price again, which records the current cost as approved. Any other choice saves
/// the rule as "removed". The saved rule is returned.
/// </summary>
JObject ReviewCustomerPrice(JObject rule, JObject product, JObject customer, long normal)
{
var body = Body(rule); var price = (long)body["value"]!;
var dialog = new DeskDialog(this, darkPalette, T("customerPriceCostIncreased"),
    F("customerPriceCostReview", Rm((long)body["approvedCost"]!), Rm(((long?)Body(product)["cost"]).GetValueOrDefault()), Rm(price), Rm(normal)),
    "product", T("cancel"), 640);
var db = register; dialog.SetEyebrow(RecordName(customer) + " · " + RecordName(product));
if (CanManageCustomerPrices)
{
    dialog.AddChoice("keep", F("customerPriceKeep", Rm(price)), "product", "accent");
    dialog.AddChoice("remove", T("customerPriceUseRegular"), "refresh", "warning");
}
if (!ShowDeskDialog(dialog) || db != register || closed) throw new PortalError(CanManageCustomerPrices ? "customerPriceReview" : "customerPriceNeedsManager");
var next = dialog.Selection == "keep" ? "fixed" : "removed";
return SaveCustomerPrice(Id(customer), Id(product), next, rule, price, product);
}
}
