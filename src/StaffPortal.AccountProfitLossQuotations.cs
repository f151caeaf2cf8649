/*
 * Runs the staff desk's account flow, its monthly profit-and-loss page and its quotation list.
 * After sign-in, EnterBusinesses fetches the account overview. It then either opens a register for
 * one chosen company or falls back to the account options page, and the subscription prompt and
 * sign-out both lead back into that path. The profit-and-loss page joins server figures for
 * expenses and payroll with a month of locally synced sales, returns and costs, which
 * CalculateTradingMonth works out on a worker thread; its state and expense actions live in
 * ProfitLossScope. The quotation page builds a QuotationList, which pages the local quotation
 * records ten at a time. Async paths recheck `closed` and whether `register` is still the same storage
 * object after each await, and drop their result if either changed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;
using Controls = System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenteRo.External {
    public partial class StaffPortal {
        /// <summary>
        /// Cost bases of the profit-and-loss page; each is also the text key of its option.
        /// </summary>
        private const string CatalogCost = "profitLossProductCost", StockInvoiceCost = "profitLossStockCost";
        /// <summary>
        /// Hands itself to OpeningRegister before loading the overview, and returns the overview
        /// task so callers can await the landing step.
        /// </summary>
        private Task AfterSignIn() {
            OpeningRegister(AfterSignIn);
            return EnterBusinesses();
        }
        private async Task SignOut() {
            // The token is captured before the confirmation dialog opens. If it changes or the
            // portal closes while the dialog is up, sign-out stops, so an old dialog cannot end a
            // newer session.
            var generation = token;
            if (!ConfirmAction("logout", "signOutQuestion", "logout",
                    "stay", "logout", true)
                || generation != token || closed) return;
            // The remembered session is dropped before the server call. The finally block runs
            // EndSession even when the logout request throws, so the desk always leaves the
            // session locally.
            RememberedSession.Forget(savedSession);
            try { await Request("auth/logout", new JObject(), true); }
            finally { EndSession(); }
        }
        /// <summary>
        /// Stops the register and shows the plan page. It offers three buttons: open the plan page,
        /// check again (a fresh overview load with no selected company), and sign out.
        /// </summary>
        private void SubscriptionRequired() {
            StopRegister();
            Page("planNeeded", false, null, false, false);
            // The signed-in line is shown only when an email is known and not blank.
            if (!string.IsNullOrWhiteSpace(signedInEmail))
                Caption(() => F("signedInAs", signedInEmail), false);
            Caption(() => T("planTerms"), false);
            Caption(() => T("planSteps"), false);
            // UseShellExecute is needed for Process.Start to hand a web address to the system's
            // default handler instead of treating it as an executable.
            ActionButton("viewPlan", () => { Process.Start(new ProcessStartInfo(
                "https://vendor.example/dashboard.php#plans") {
                    UseShellExecute = true
                });
                return Task.CompletedTask;
            }, true, false, false);
            ActionButton("checkPlan", () => EnterBusinesses(), false, false, false);
            ActionButton("logout", SignOut, false, false, false);
        }
        /// <summary>
        /// An explicit selection always wins, and when its id is not found the result is null with
        /// no fallback. Without one, a single company is used. Otherwise the recent id is matched.
        /// Example: two companies and no recent id give null, which leads to the options page.
        /// </summary>
        private static JToken LandingShop(JObject overview,
                                          string selectedId, string recentId) {
            var companies = (JArray)overview["companies"];
            if (selectedId != null)
                return companies.FirstOrDefault(c => (string)c["id"] == selectedId);
            if (companies.Count == 1) return companies[0];
            return companies.FirstOrDefault(c => (string)c["id"] == recentId);
        }
        private async Task EnterBusinesses(string selectedId = null, bool resume = false) {
            var overview = await Request("overview");
            // The last register is used only when the caller asks to resume and the ResumeRegister
            // setting is exactly "yes".
            var recentId = resume && ReadSetting("ResumeRegister") == "yes"
                ? ReadSetting("RecentRegister") : null;
            var selected = LandingShop(overview, selectedId, recentId);
            // The invitation count is refreshed on every overview load, whichever page follows.
            pendingOffers = overview["invitations"].Count();
            if (selected != null) {
                await OpenRegister(selected);
                return;
            }
            // No landing company was found, so any open register is stopped before the options
            // page is shown.
            StopRegister();
            ShowAccountOptions(overview, null);
        }
        private Task Home() { return EnterBusinesses(); }
        /// <summary>
        /// Always stops the current register first, even if it is still valid, so the options page
        /// is shown without a current company.
        /// </summary>
        private async Task ReviewMembership() {
            StopRegister();
            OpeningRegister(ReviewMembership);
            var overview = await Request("overview");
            pendingOffers = overview["invitations"].Count();
            ShowAccountOptions(overview, null);
        }
        /// <summary>
        /// Compares the overview's entry for the open shop with the role the register was opened
        /// under. If the shop still exists but the role changed, the register is stopped and
        /// reopened with the new position. If the shop is gone, the register is stopped and the
        /// options page has no company. Only an unchanged role keeps the register running.
        /// </summary>
        private async Task AccountOptions() {
            var overview = await Request("overview");
            pendingOffers = overview["invitations"].Count();
            var company = ((JArray)overview["companies"]).FirstOrDefault(c =>
                (string)c["id"] == (string)shop?["id"]);
            if (company == null || (string)company["position"] != registerRole) {
                StopRegister();
                if (company != null) {
                    await OpenRegister(company);
                    return;
                }
            }
            ShowAccountOptions(overview, company);
        }
        /// <summary>
        /// Posts the invitation id to the given route. The continuation runs only after the request
        /// succeeds, because a thrown request error skips `next`.
        /// </summary>
        private async Task Decide(string route, JToken invitation,
                                  Func<Task> next) {
            await Request(route, new JObject { ["id"] = invitation["id"] });
            await next();
        }
        /// <summary>
        /// Covers the half-open window from `from` up to one month later. Sales sums the `total` of
        /// every sale that is not voided and is dated in that window (PeriodFilter.IsSaleInPeriod). Refunds come from the returns, and cost follows
        /// `mode`: the stock report for StockInvoiceCost, otherwise per-line catalog costs.
        /// </summary>
        private static TradingMonth CalculateTradingMonth(
            DateTime from, string mode,
            IReadOnlyList<JObject> products,
            IReadOnlyList<JObject> movements,
            IReadOnlyDictionary<string, JObject> versions,
            IEnumerable<JObject> returns) {
            var until = from.AddMonths(1);
            // The end bound is exclusive. A month starting on the 1st includes every day up to,
            // but not including, the 1st of the next month.
            bool InMonth(DateTime time) {
                return time >= from && time < until;
            }
            bool Date(JObject row) {
                return InMonth(CustomerLedger.Time(row).Date);
            }
            var sales = movements.Where(new PeriodFilter { from = from, until = until }.IsSaleInPeriod).ToList();
            var report = new TradingMonth {
                Sales = sales.Sum(row => (long)Body(row)["total"])
            };
            // `reversed` holds the ids of returns currently in effect. A consuming return adds its
            // total only the first time its id is seen. A non-consuming record subtracts only when
            // that id was in effect. Example: return R for 2000, a duplicate of R, then a reversal
            // of R, all in the month, gives +2000, 0, -2000, so refunds net to 0. The set is
            // updated for every row before the date check, so earlier events still shape this
            // month, and the result depends on the order of `returns`.
            var reversed = new HashSet<string>();
            foreach (var row in returns) {
                var body = Body(row);
                var id = Id(row);
                var direction = ReturnConsumesQuantity(body)
                    ? reversed.Add(id) ? 1 : 0
                    : reversed.Remove(id) ? -1 : 0;
                if (direction != 0
                    && InMonth(CustomerLedger.Time(row).Date))
                    report.Refunds += direction * (long)body["total"];
            }
            // In stock-invoice mode the inventory report covers the first through the last day
            // inclusive, which is why one day is taken off `until`. The early return leaves
            // EstimatedLines at 0.
            if (mode == StockInvoiceCost) {
                var stock = new SupplierInventoryReport(
                    products, movements, from, until.AddDays(-1));
                report.Cost = (long)stock.Items.Values.Sum(
                    row => row.SoldCost);
                report.UncostedLines = stock.UncostedSaleLines;
                return report;
            }
            // Catalog mode: a line with a version is costed from that stored product version. A
            // line without one uses the current product, and that line is counted as estimated.
            // ToDictionary throws if two products share an id.
            var productById = products.ToDictionary(Id);
            foreach (var item in sales.SelectMany(
                     row => (JArray)Body(row)["lines"])) {
                var version = (string)item["version"];
                var latest = string.IsNullOrEmpty(version);
                JObject reference;
                if (latest)
                    productById.TryGetValue(
                        (string)item["product"] ?? string.Empty, out reference);
                else versions.TryGetValue(version, out reference);
                // A line whose reference or cost is missing is counted as uncosted and adds
                // nothing to Cost.
                var unitCost = (long?)reference?["body"]?["cost"];
                if (unitCost == null) {
                    report.UncostedLines++;
                    continue;
                }
                if (latest) report.EstimatedLines++;
                // The quantity-times-cost product is scaled down by 1000 and rounded half up for
                // non-negative values. Example: qty 1500 and cost 333 give (499500 + 500) / 1000 =
                // 500.
                report.Cost += (((long)item["qty"] * unitCost.Value) + 500) / 1000;
            }
            return report;
        }
        /// <summary>
        /// Opens on the first day of the current month by MalaysiaTime, using the catalog cost
        /// basis.
        /// </summary>
        private async Task OpenProfitLoss() {
            RequirePermission("profitLossView");
            var today = CustomerLedger.MalaysiaTime(
                DateTimeOffset.UtcNow).Date;
            await LoadProfitLoss(new DateTime(today.Year, today.Month, 1),
                CatalogCost);
        }

        private async Task LoadProfitLoss(DateTime month, string mode) {
            RequirePermission("profitLossView");
            var source = register;
            if (source == null) throw new PortalError("registerUnavailable");
            // The period is sent as year-month in the invariant culture, so the server key does
            // not depend on the desk's locale.
            var query = new JObject {
                ["company_id"] = shop["id"],
                ["period"] = month.ToString("yyyy-MM",
                    CultureInfo.InvariantCulture)
            };
            JObject accounts;
            // When the server has no profit-and-loss route, the page shows an explanatory caption
            // instead of a report. Any other error propagates.
            try { accounts = await Request("profit-loss", query); }
            catch (PortalError error)
                when (error.Message == "route_not_found") {
                DeskPage("profitLoss", Dashboard);
                Caption(() => T("profitLossApiRequired"), false)
                    .TextWrapping = TextWrapping.Wrap;
                return;
            }
            // Each await is followed by this check, so a result is thrown away if the portal
            // closed or another register was opened meanwhile.
            if (closed || !ReferenceEquals(register, source)) return;
            // Syncing before reading local records makes the calculation include the latest synced
            // sales and returns.
            await SyncRegister();
            if (closed || !ReferenceEquals(register, source)) return;
            var products = source.Records("product");
            // Stock-invoice costing also needs stock-in and stock-return records. Catalog costing
            // needs only sales.
            var movements = mode == StockInvoiceCost
                ? source.Records("sale", "stockIn", "stockReturn")
                : source.Records("sale");
            // Catalog mode collects the version ids of non-voided rows dated in the month, so
            // CalculateTradingMonth can look them up. Stock mode passes null, which it never
            // reads.
            var versions = mode == CatalogCost
                ? source.ProductVersions(movements.Where(row =>
                    !StockVoid(row) && CustomerLedger.Time(row).Date >= month &&
                    CustomerLedger.Time(row).Date < month.AddMonths(1))
                    .SelectMany(row => Body(row)["lines"])
                    .Select(item => (string)item["version"]))
                : null;
            var returns = source.SyncedSaleReturns();
            // The calculation runs off the UI thread and works only on the lists gathered above.
            var trading = await Task.Run(() => CalculateTradingMonth(
                month, mode, products, movements, versions, returns));
            if (closed || !ReferenceEquals(register, source)) return;
            ShowProfitLoss(source, month, mode, query, accounts, trading);
        }

        private void ShowProfitLoss(RegisterStorage source, DateTime month,
                                    string mode, JObject query,
                                    JObject accounts, TradingMonth trading) {
            DeskPage("profitLoss", Dashboard);
            // The view's state and its actions (month reload, add and void expense) live in a
            // ProfitLossScope, which redraws through this method.
            var scope = new ProfitLossScope {
                owner = this, source = source, month = month, mode = mode, query = query,
                accounts = accounts, trading = trading
            };
            var settings = SettingsCard();
            DeskFieldPair(settings, out var first, out var second);
            // formColumn is pointed at each half of the field pair in turn, so the month picker
            // and the basis choice land side by side. It is reset to null on every exit path.
            formColumn = first;
            scope.picker = CustomerHistoryDate("profitLossMonthPicker", month);
            formColumn = second;
            scope.basis = CatalogChoice("profitLossBasis", mode,
                CatalogCost, StockInvoiceCost);
            var actions = new WrapPanel();
            settings.Children.Add(actions);
            // The whole page is rebuilt by LoadProfitLoss for the chosen month and basis.
            SettingsAction(actions, "viewReport", scope.LoadSelectedMonth, true, false);
            var report = SettingsCard();
            var heading = Caption(scope.MonthTitle, true);
            heading.Margin = new Thickness(0, 0, 0, 4);
            Caption(scope.Explanation, false).TextWrapping =
                TextWrapping.Wrap;
            var expenseList = (JArray)accounts["expenses"];
            var expenses = expenseList.Sum(row => (long)row["amount"]);
            var payroll = (long)accounts["payroll"];
            // Net sales take refunds out of gross sales. Example: 10000 in sales and 500 in
            // refunds give 9500.
            var netSales = trading.Sales - trading.Refunds;
            // Net is computed only when every line was costed, otherwise it is null. Example: net
            // sales 9500, cost 4000, payroll 3000 and expenses 1000 give 1500, shown in the
            // success colour. A negative result uses the danger colour, and null uses the warning
            // colour.
            scope.net = trading.UncostedLines <= 0 ? netSales - trading.Cost -
                payroll - expenses : (long?)null;
            string[][] values = {
                new[] { T("settlementTotalSales"), Rm(trading.Sales) },
                new[] { T("profitLossRefund"), Rm(trading.Refunds) },
                new[] { T("profitLossNetSales"), Rm(netSales) },
                new[] { T("profitLossCogs"),
                    trading.UncostedLines == 0 ? Rm(trading.Cost)
                        : F("profitLossKnownCost", Rm(trading.Cost)) },
                new[] {
                    F("profitLossPaidWages", (long)accounts["payroll_count"]),
                    Rm(payroll)
                },
                new[] { T("profitLossExpenses"), Rm(expenses) }
            };
            var summary = StockTable(report, new[] {
                "recordName", "amount"
            }, values);
            summary.Margin = new Thickness(0, 9, 0, 0);
            summary.Columns[0].Width = new DataGridLength(
                3, DataGridLengthUnitType.Star);
            summary.MaxHeight = 330;
            var netLabel = Caption(scope.NetLine, true);
            netLabel.TextWrapping = TextWrapping.Wrap;
            netLabel.SetResourceReference(TextBlock.ForegroundProperty,
                scope.net == null ? "DeskWarning" : scope.net >= 0 ? "DeskSuccess"
                    : "DeskDangerInk");
            if (trading.UncostedLines > 0)
                Caption(scope.MissingCostNote, false).TextWrapping =
                    TextWrapping.Wrap;
            if (trading.EstimatedLines > 0)
                Caption(scope.LegacyCostsNote, false).TextWrapping =
                    TextWrapping.Wrap;
            // The nullable cast makes a missing legacy_payroll_count field show no caption instead
            // of throwing.
            if ((int?)accounts["legacy_payroll_count"] > 0)
                Caption(scope.LegacyPayNote, false).TextWrapping =
                    TextWrapping.Wrap;
            // Warns whenever sync is paused, offline or catching up, or local events are still
            // pending or rejected, since the local sales may then be incomplete.
            if (syncPaused || syncOffline || syncCatchUp
                || source.PendingCount > 0 || source.RejectedCount > 0)
                Caption(scope.SyncPendingNote, false).TextWrapping =
                    TextWrapping.Wrap;
            if (trading.Refunds != 0)
                Caption(scope.RefundNote, false).TextWrapping =
                    TextWrapping.Wrap;
            var expenseCard = SettingsCard("profitLossExpenses", null);
            // `entries` keeps the table's row order, and the void action maps SelectedIndex back
            // into it. That is why column sorting is turned off.
            scope.entries = expenseList.Cast<JObject>().ToList();
            scope.expenseTable = StockTable(expenseCard, new[] {
                "invoiceDate", "profitLossExpenseDescription", "amount"
            }, scope.entries.Select(scope.ExpenseRow));
            scope.expenseTable.SelectionMode = DataGridSelectionMode.Single;
            scope.expenseTable.CanUserSortColumns = false;
            scope.expenseTable.Columns[1].Width = new DataGridLength(
                3, DataGridLengthUnitType.Star);
            if (scope.entries.Count == 0) {
                Caption(scope.NoExpensesText, false);
            }
            formColumn = null;
            // Only the CEO role gets the add and void actions. formColumn was already cleared
            // above for the early return.
            if (registerRole != "CEO") return;
            var actionsRow = new WrapPanel();
            expenseCard.Children.Add(actionsRow);
            SettingsAction(actionsRow, "profitLossAddExpense",
                scope.OpenAddExpense, true, false);
            // The void posts to the profit-loss route and redraws from its reply.
            scope.remove = SettingsAction(actionsRow,
                "profitLossVoidExpense", scope.VoidSelectedExpense, false, false);
            // The void button stays disabled until a row is selected.
            scope.remove.IsEnabled = false;
            scope.expenseTable.SelectionChanged += scope.OnExpenseSelectionChanged;
            formColumn = null;
        }
        /// <summary>
        /// Builds the number from QT- and the first 20 characters of the id in upper case. An id
        /// shorter than 20 characters makes Substring throw.
        /// </summary>
        private static string QuotationNumber(JObject row) {
            return "QT-" + Id(row).Substring(0, 20).ToUpperInvariant();
        }
        /// <summary>
        /// Uses the same half-up rounding as sale-line costs. Example: qty 2000 and price 1250 give
        /// (2500000 + 500) / 1000 = 2500.
        /// </summary>
        private static long QuoteLineTotal(JToken item) {
            return ((long)item["qty"] * (long)item["price"] + 500) / 1000;
        }
        /// <summary>
        /// Reads the saved validUntil: a stored date string comes back from the register as a
        /// date token, whose day is taken; a string must be exactly yyyy-MM-dd in the invariant
        /// culture. A missing, empty or malformed validUntil gives null.
        /// </summary>
        private static DateTime? QuotationExpiry(JObject row) {
            DateTime value;
            var saved = Body(row)["validUntil"];
            if (saved?.Type == JTokenType.Date) return ((DateTime)saved).Date;
            return DateTime.TryParseExact((string)saved,
                "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out value) ? value : (DateTime?)null;
        }
        private void Quotations() { OpenQuotations(); }

        /// <summary>
        /// Builds the quotation list page around a QuotationList: the toolbar, the pager, the
        /// table with its tick column beside the receipt preview, and the handlers that the list
        /// state carries. focusedId, when given, is the quotation selected on the first page.
        /// </summary>
        private void OpenQuotations(string focusedId = null) {
            if (!CanOperate("quotations")) throw new PortalError("role_required");
            DeskPage("quotations", Dashboard);
            var source = register;
            if (source == null) return;
            Card.MaxWidth = 1720; Card.Margin = new Thickness(16, 16, 16, 18);
            var list = new QuotationList {
                portal = this, source = source, focusedId = focusedId,
                selection = new HashSet<string>(StringComparer.Ordinal)
            };
            list.search = Input("filterList", "");
            var toolbar = new WrapPanel { Margin = new Thickness(0, 7, 0, 4) };
            var pager = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            Fields.Children.Add(toolbar);
            Fields.Children.Add(pager);
            if (!quotationsSupported)
                Caption(list.ApiRequiredMessage, false);
            // The table and the preview sit side by side in a 1.75 to 1 split; the second row is
            // used only when the list is narrow and the preview stacks under the table.
            list.panels = new Grid {
                Height = 420, ClipToBounds = true
            };
            list.panels.ColumnDefinitions.Add(new ColumnDefinition {
                Width = new GridLength(1.75, GridUnitType.Star)
            });
            list.panels.ColumnDefinitions.Add(new ColumnDefinition {
                Width = new GridLength(1, GridUnitType.Star)
            });
            list.panels.RowDefinitions.Add(new RowDefinition());
            list.panels.RowDefinitions.Add(new RowDefinition {
                Height = new GridLength(0)
            });
            Fields.Children.Add(list.panels);
            var table = new DataGrid {
                IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false,
                CanUserDeleteRows = false, CanUserSortColumns = false,
                CanUserReorderColumns = false,
                SelectionMode = DataGridSelectionMode.Single,
                SelectionUnit = DataGridSelectionUnit.FullRow,
                HeadersVisibility = DataGridHeadersVisibility.Column
            };
            list.table = table;
            AutomationProperties.SetName(table, T("quotations"));
            ScrollViewer.SetHorizontalScrollBarVisibility(
                table, ScrollBarVisibility.Auto);
            table.Columns.Add(RegisterSelectionColumn());
            var details = new[] {
                "quotationNumber", "customer", "saleDate", "quotationValidTo",
                "amount"
            };
            // Each column binds to Cells[c] and shows the same text as a tooltip, so trimmed
            // values can still be read in full. The first two columns get 1.3 star widths, and the
            // minimum widths are indexed by column.
            for (var c = 0; c < details.Length; c++) {
                var binding = new System.Windows.Data.Binding(
                    "Cells[" + c + "]");
                var style = new Style(typeof(TextBlock));
                style.Setters.Add(new Setter(TextBlock.ForegroundProperty,
                    new DynamicResourceExtension("DeskInk")));
                style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty,
                    TextTrimming.CharacterEllipsis));
                style.Setters.Add(new Setter(ToolTipService.ToolTipProperty,
                    binding));
                table.Columns.Add(new DataGridTextColumn {
                    Header = T(details[c]), Binding = binding,
                    ElementStyle = style,
                    Width = new DataGridLength(c <= 1 ? 1.3 : 1, DataGridLengthUnitType.Star),
                    MinWidth = new[] { 175.0, 110, 88, 88, 90 }[c]
                });
            }
            list.panels.Children.Add(table);
            var preview = new DockPanel();
            list.title = DeskParts.Text(14, true, "DeskInk");
            list.title.Margin = new Thickness(0, 0, 0, 5);
            DockPanel.SetDock(list.title, Dock.Top);
            preview.Children.Add(list.title);
            list.preview = new SalesReceiptPreview(T, false);
            preview.Children.Add(list.preview);
            list.previewCard = new Border {
                Child = preview, Margin = new Thickness(12, 0, 0, 0),
                Padding = new Thickness(10), CornerRadius = new CornerRadius(14),
                BorderThickness = new Thickness(1), ClipToBounds = true
            };
            list.previewCard.SetResourceReference(Border.BorderBrushProperty, "DeskStroke");
            list.previewCard.SetResourceReference(Border.BackgroundProperty, "DeskCard");
            Grid.SetColumn(list.previewCard, 1);
            list.panels.Children.Add(list.previewCard);
            list.panels.SizeChanged += list.OnPanelsSizeChanged;
            FitPanelHeight(list.panels, list.PreviewHeight);
            list.count = DeskParts.Text(13, false, "DeskMuted");
            list.count.Margin = new Thickness(0, 8, 12, 0);
            pager.Children.Add(list.count);
            if (quotationsSupported)
                SettingsAction(toolbar, "quotationNew", list.NewQuotation, true, false);
            SettingsAction(toolbar, "refresh", list.Reload, false, false);
            list.a4 = SettingsAction(toolbar, "quotationPrintA4", list.PrintA4, false, false);
            list.roll = SettingsAction(toolbar, "quotationPrint58", list.PrintRoll, false, false);
            list.pdf = SettingsAction(toolbar, "quotationPdf", list.SavePdf, false, false);
            // Loading into the till is offered only when the role can use both the cashier and
            // cashier pricing; otherwise retail and wholesale stay null.
            if (CanOperate("cashiering") && CanOperate("cashierPrice")) {
                list.retail = SettingsAction(toolbar, "quotationToRetail", list.UseRetail, false, false);
                list.wholesale = SettingsAction(toolbar, "quotationToWholesale", list.UseWholesale, false, false);
            }
            list.previous = SettingsAction(pager, "previousPage", list.PreviousPage, false, false);
            list.next = SettingsAction(pager, "nextPage", list.NextPage, false, false);
            list.search.TextChanged += list.OnSearchChanged;
            table.SelectionChanged += list.OnTableSelectionChanged;
            table.PreviewMouseLeftButtonUp += list.OnTableClick;
            // Quotations are listed newest first by their record time; the first page is drawn
            // once the handlers are attached.
            list.rows = source.Records("quotation").OrderByDescending<JObject, DateTime>(
                CustomerLedger.Time).ToList();
            list.ApplyFilter();
        }
        /// <summary>
        /// The key is built from the quotation id, so each quotation maps to a single sale draft.
        /// </summary>
        private static string QuotationDraftKey(JObject quotation) {
            return "quotation-sale-" + Id(quotation);
        }
    }
}
