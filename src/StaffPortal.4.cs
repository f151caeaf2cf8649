/*
 * Runs the staff desk's account flow, its monthly profit-and-loss page and its quotation list.
 * After sign-in, EnterBusinesses fetches the account overview. It then either opens a register for
 * one chosen company or falls back to the account options page, and the subscription prompt and
 * sign-out both lead back into that path. The profit-and-loss page joins server figures for
 * expenses and payroll with a month of locally synced sales, returns and costs, which
 * CalculateTradingMonth works out on a worker thread. The quotation page pages local records fifty
 * at a time through the local Refresh and Detail functions, which share the search matches and the
 * page offset. Async paths recheck `closed` and whether `register` is still the same storage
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
        /// Missing business, trading or issuer names fall back to the customerFallback text. A
        /// missing compliance id falls back to the formatted trading-entity text. `onlinePrice`
        /// must be present, because it is cast to a non-nullable long.
        /// </summary>
        private void Terms(JToken row) {
            Caption(() => F("registerDisclosureText",
                row["business_name"] ?? T("customerFallback"),
                row["trading_name"] ?? T("customerFallback"),
                row["bill_issuer_name"] ?? T("customerFallback"),
                row["compliance_id_text"] ?? F("tradingEntityIdFallback", T("tradingEntity")),
                row["terms_version"], CustomerMoney((long)row["onlinePrice"])), false);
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
        /// every movement row dated in that window. Refunds come from the returns, and cost follows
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
            var sales = movements.Where(Date).ToList();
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
            var settings = SettingsCard();
            DeskFieldPair(settings, out var first, out var second);
            // formColumn is pointed at each half of the field pair in turn, so the month picker
            // and the basis choice land side by side. It is reset to null on every exit path.
            formColumn = first;
            var picker = CustomerHistoryDate("profitLossMonthPicker", month);
            formColumn = second;
            var basis = CatalogChoice("profitLossBasis", mode,
                CatalogCost, StockInvoiceCost);
            var actions = new WrapPanel();
            settings.Children.Add(actions);
            SettingsAction(actions, "viewReport", async () => {
                // Years outside 1900–2099 reset the picker to the shown month and raise an error.
                // Months are compared by their first day, so any date in the current month is
                // accepted and any later month is rejected.
                var selectedMonth = picker.SelectedDate ?? month;
                if (selectedMonth.Year < 1900 || selectedMonth.Year > 2099) {
                    picker.SelectedDate = month;
                    throw new PortalError("customerLedgerInvalidDate");
                }
                var monthStart = new DateTime(selectedMonth.Year,
                    selectedMonth.Month, 1);
                var currentMonth = CustomerLedger.MalaysiaTime(
                    DateTimeOffset.UtcNow).Date;
                if (monthStart > new DateTime(currentMonth.Year,
                        currentMonth.Month, 1)) {
                    picker.SelectedDate = month;
                    throw new PortalError("customerHistoryFutureDate");
                }
                // The whole page is rebuilt by LoadProfitLoss for the chosen month and basis.
                await LoadProfitLoss(monthStart, WinChoice(basis,
                    CatalogCost, StockInvoiceCost));
            }, true, false);
            var report = SettingsCard();
            var heading = Caption(() => T("profitLossRealisedTitle"), true);
            heading.Margin = new Thickness(0, 0, 0, 4);
            Caption(() => T("profitLossRealisedHelp"), false).TextWrapping =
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
            var net = trading.UncostedLines <= 0 ? netSales - trading.Cost -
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
            var netLabel = Caption(() => T("profitLossNet"), true);
            netLabel.TextWrapping = TextWrapping.Wrap;
            netLabel.SetResourceReference(TextBlock.ForegroundProperty,
                net == null ? "DeskWarning" : net >= 0 ? "DeskSuccess"
                    : "DeskDangerInk");
            if (trading.UncostedLines > 0)
                Caption(() => F("profitLossUncosted",
                    trading.UncostedLines), false).TextWrapping =
                    TextWrapping.Wrap;
            if (trading.EstimatedLines > 0)
                Caption(() => F("profitLossEstimatedCost",
                    trading.EstimatedLines), false).TextWrapping =
                    TextWrapping.Wrap;
            // The nullable cast makes a missing legacy_payroll_count field show no caption instead
            // of throwing.
            if ((int?)accounts["legacy_payroll_count"] > 0)
                Caption(() => F("profitLossLegacyPayroll",
                    (int)accounts["legacy_payroll_count"]), false).TextWrapping =
                    TextWrapping.Wrap;
            // Warns whenever sync is paused, offline or catching up, or local events are still
            // pending or rejected, since the local sales may then be incomplete.
            if (syncPaused || syncOffline || syncCatchUp
                || source.PendingCount > 0 || source.RejectedCount > 0)
                Caption(() => T("profitLossEventsPending"), false).TextWrapping =
                    TextWrapping.Wrap;
            if (trading.Refunds != 0)
                Caption(() => T("profitLossRefundNote"), false).TextWrapping =
                    TextWrapping.Wrap;
            var expenseCard = SettingsCard("profitLossExpenses", null);
            // `entries` keeps the table's row order, and the void action maps SelectedIndex back
            // into it. That is why column sorting is turned off.
            var entries = expenseList.Cast<JObject>().ToList();
            var expenseTable = StockTable(expenseCard, new[] {
                "invoiceDate", "profitLossExpenseDescription", "amount"
            }, entries.Select(row => new[] {
                CustomerLedger.Time(row).ToString("yyyy-MM-dd",
                    CultureInfo.InvariantCulture),
                (string)Body(row)["description"], Rm((long)Body(row)["amount"])
            }));
            expenseTable.SelectionMode = DataGridSelectionMode.Single;
            expenseTable.CanUserSortColumns = false;
            expenseTable.Columns[1].Width = new DataGridLength(
                3, DataGridLengthUnitType.Star);
            if (entries.Count == 0) {
                Caption(() => T("profitLossEmpty"), false);
            }
            formColumn = null;
            // Only the CEO role gets the add and void actions. formColumn was already cleared
            // above for the early return.
            if (registerRole != "CEO") return;
            var actionsRow = new WrapPanel();
            expenseCard.Children.Add(actionsRow);
            SettingsAction(actionsRow, "profitLossAddExpense",
                () => AddExpense(source, month, mode), true, false);
            var removeExpense = SettingsAction(actionsRow,
                "profitLossVoidExpense", async () => {
                    // Guards against no selection and an index outside the loaded entries.
                    var selected = expenseTable.SelectedIndex;
                    if (selected < 0 || selected >= entries.Count) return;
                    var row = entries[selected];
                    var body = Body(row);
                    var expenseDay = DayDate(CustomerLedger.Time(row));
                    // The user must confirm with OK, otherwise nothing is changed.
                    if (WinMessage(F("profitLossExpenseVoidDetail",
                            (string)body["description"],
                            CustomerLedger.Time(row).ToString("yyyy-MM-dd",
                                CultureInfo.InvariantCulture)),
                            "profitLossExpenseVoidTitle",
                            true, "profitLossExpenseVoid") != MessageBoxResult.OK)
                        return;
                    var entryId = Id(row);
                    try {
                        // Under the register's record gate, the expense is re-read from local
                        // records. This catches one that is now missing or already voided since
                        // the page loaded, before anything is appended.
                        using (await source.RecordGate.LockAsync()) {
                            var live = source.Records("expense")
                                .FirstOrDefault(item => Id(item) == entryId);
                            if (live == null) throw new PortalError("notFound");
                            if (StockVoid(live))
                                throw new PortalError("expenseVoided");
                            // The void is a copy of the loaded body with voidedAt, actor and
                            // voidReason added. It is appended under the same id, and its event
                            // time is parsed as UTC from the logical clock value.
                            var voided = new JObject(body);
                            var time = QuotationClock.LogicalTime(
                                source, "expenseVoidedTime");
                            voided["voidedAt"] = time;
                            voided["actor"] = signedInEmail;
                            voided["voidReason"] =
                                T("profitLossExpenseVoidReason");
                            await source.AppendRecordAsync(
                                StockEventTime.ForUtc(XmlConvert.ToDateTime(
                                    time, XmlDateTimeSerializationMode.Utc)),
                                "expense", entryId, voided, 2);
                        }
                        // The refresh is scheduled for the expense's day on both success and
                        // failure, so the page reloads from the current state either way.
                        query["_portal_updated"] = expenseDay;
                        ScheduleForegroundRefresh(query);
                        WinMessage(F("profitLossExpenseVoided",
                            (string)body["description"]));
                    } catch (Exception error) {
                        query["_portal_updated"] = expenseDay;
                        ScheduleForegroundRefresh(query);
                        // An already-voided expense keeps its own message. Every other failure,
                        // including notFound, is reported as unavailable.
                        throw new PortalError(error.Message ==
                            "expenseVoided"
                            ? "expenseVoided" : "unavailable");
                    }
                }, false, false);
            // The void button stays disabled until a row is selected.
            removeExpense.IsEnabled = false;
            expenseTable.SelectionChanged += (sender, args) =>
                removeExpense.IsEnabled = expenseTable.SelectedIndex >= 0;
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
        /// Expects exactly yyyy-MM-dd in the invariant culture. A missing or malformed validUntil
        /// gives null.
        /// </summary>
        private static DateTime? QuotationExpiry(JObject row) {
            DateTime value;
            return DateTime.TryParseExact((string)Body(row)["validUntil"],
                "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out value) ? value : (DateTime?)null;
        }
        private void Quotations() { OpenQuotations(); }

        /// <summary>
        /// One grid row. Cells are bound by index to the text columns, Mark feeds the selection
        /// column, and Record and Company are read by the print, export and convert actions.
        /// </summary>
        private sealed class QuotationListRow {
            public string Mark { get; set; }
            public string[] Cells { get; set; }
            public JObject Record { get; set; }
            public JObject Company { get; set; }
        }

        /// <summary>
        /// Builds the page once. Search, paging and selection then only rebind the grid through
        /// Refresh and Detail, which share `offset`, `matches` and the button variables.
        /// </summary>
        private void OpenQuotations(string focusedId = null) {
            if (!CanOperate("quotations")) throw new PortalError("role_required");
            DeskPage("quotations", Dashboard);
            var source = register;
            if (source == null) return;
            Card.MaxWidth = 1720; Card.Margin = new Thickness(16, 16, 16, 18);
            // Quotations are listed newest first by their record time.
            var rows = source.Records("quotation").OrderByDescending(
                CustomerLedger.Time).ToList();
            var matches = new List<JObject>();
            var selection = new HashSet<string>(StringComparer.Ordinal);
            var offset = 0;
            var search = Input("filterList", "");
            var toolbar = new WrapPanel { Margin = new Thickness(0, 7, 0, 4) };
            var pager = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            Fields.Children.Add(toolbar);
            Fields.Children.Add(pager);
            if (!quotationsSupported)
                Caption(() => T("quotationRouteRequired"), false);
            // A fixed-height grid with the table and the preview in a 1.75 to 1 split. Its second
            // row is kept at zero height, and Detail sets both rows again.
            var horizontal = new Grid {
                Height = 420, ClipToBounds = true
            };
            horizontal.ColumnDefinitions.Add(new ColumnDefinition {
                Width = new GridLength(1.75, GridUnitType.Star)
            });
            horizontal.ColumnDefinitions.Add(new ColumnDefinition {
                Width = new GridLength(1, GridUnitType.Star)
            });
            horizontal.RowDefinitions.Add(new RowDefinition());
            horizontal.RowDefinitions.Add(new RowDefinition {
                Height = new GridLength(0)
            });
            Fields.Children.Add(horizontal);
            var table = new DataGrid {
                IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false,
                CanUserDeleteRows = false, CanUserSortColumns = false,
                CanUserReorderColumns = false,
                SelectionMode = DataGridSelectionMode.Single,
                SelectionUnit = DataGridSelectionUnit.FullRow,
                HeadersVisibility = DataGridHeadersVisibility.Column
            };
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
            horizontal.Children.Add(table);
            var preview = new DockPanel();
            var title = DeskParts.Text(14, true, "DeskInk");
            title.Margin = new Thickness(0, 0, 0, 5);
            DockPanel.SetDock(title, Dock.Top);
            preview.Children.Add(title);
            var paper = new SalesReceiptPreview(T, false);
            preview.Children.Add(paper);
            var previewFrame = new Border {
                Child = preview, Margin = new Thickness(12, 0, 0, 0),
                Padding = new Thickness(10), CornerRadius = new CornerRadius(14),
                BorderThickness = new Thickness(1), ClipToBounds = true
            };
            previewFrame.SetResourceReference(Border.BorderBrushProperty, "DeskStroke");
            previewFrame.SetResourceReference(Border.BackgroundProperty, "DeskCard");
            Grid.SetColumn(previewFrame, 1);
            horizontal.Children.Add(previewFrame);
            // The panels are fitted on every resize and once up front, both using the preview
            // paper's width minus 90.
            horizontal.SizeChanged += (sender, args) => FitDeskPanels(horizontal,
                () => paper.ActualWidth - 90);
            FitDeskPanels(horizontal, () => paper.ActualWidth - 90);
            var count = DeskParts.Text(13, false, "DeskMuted");
            count.Margin = new Thickness(0, 8, 12, 0);
            pager.Children.Add(count);
            // The buttons are declared before the actions because Detail captures them. Buttons
            // not created for this role stay null, and Detail checks for that.
            Button a4 = null, roll = null, pdf = null, previous = null, next = null,
                retail = null, wholesale = null;
            if (quotationsSupported)
                SettingsAction(toolbar, "quotationNew", () => { OpenQuotationEditor(); return Task.CompletedTask; }, true, false);
            SettingsAction(toolbar, "refresh", () => { OpenQuotations(); return Task.CompletedTask; }, false, false);
            // The A4, 58mm and PDF actions differ only in their print CSS variables and file
            // suffix. Company details come from the row's settings company, then the latest
            // companyProfile, then the quotation itself.
            a4 = SettingsAction(toolbar, "quotationPrintA4", () => {
                var selected = (QuotationListRow)table.SelectedItem;
                var quotation = selected.Record;
                WinShare(BuildQuotationHtml(
                    selected.Company
                    ?? source.Latest("companyProfile", "company") ?? quotation,
                    quotation, "--wide-print:210mm;--wide-pad:14mm 13mm;--wide-brand:21px;--wide-company:13px;--wide-table:11px;--wide-compact:10.5px",
                    CustomerMoney((long)Body(quotation)["total"]),
                    Wording.BrowserLanguageForWordingKey((string)Body(quotation)["wordingKey"])), QuotationNumber(quotation),
                    "-quotation-a4.html", false);
                return Task.CompletedTask;
            }, false, false);
            roll = SettingsAction(toolbar, "quotationPrint58", () => {
                var selected = (QuotationListRow)table.SelectedItem;
                var quotation = selected.Record;
                WinShare(BuildQuotationHtml(
                    selected.Company
                    ?? source.Latest("companyProfile", "company") ?? quotation,
                    quotation, "--wide-print:48mm;--wide-pad:1mm;--wide-brand:13px;--wide-company:9px;--wide-table:7.5px;--wide-compact:7px",
                    CustomerMoney((long)Body(quotation)["total"]),
                    Wording.BrowserLanguageForWordingKey((string)Body(quotation)["wordingKey"])), QuotationNumber(quotation),
                    "-quotation-58mm.html", false);
                return Task.CompletedTask;
            }, false, false);
            pdf = SettingsAction(toolbar, "quotationPdf", () => {
                var selected = (QuotationListRow)table.SelectedItem;
                var quotation = selected.Record;
                WinShare(BuildQuotationHtml(
                    selected.Company
                    ?? source.Latest("companyProfile", "company") ?? quotation,
                    quotation, "--wide-print:210mm;--wide-pad:12mm 11mm;--wide-brand:19px;--wide-company:12px;--wide-table:10px;--wide-compact:9.5px",
                    CustomerMoney((long)Body(quotation)["total"]),
                    Wording.BrowserLanguageForWordingKey((string)Body(quotation)["wordingKey"])),
                    QuotationNumber(quotation), ".pdf", false, false);
                return Task.CompletedTask;
            }, false, false);
            // Converting into a sale is offered only when the role can use both the cashier and
            // cashier pricing.
            if (CanOperate("cashiering") && CanOperate("cashierPrice")) {
                retail = SettingsAction(toolbar, "quotationToRetail", () => {
                    var quotation = ((QuotationListRow)table.SelectedItem).Record;
                    return OpenConvertedQuotationSale(".Retail", quotation);
                }, false, false);
                wholesale = SettingsAction(toolbar, "quotationToWholesale", () => {
                    var quotation = ((QuotationListRow)table.SelectedItem).Record;
                    return OpenConvertedQuotationSale(".Wholesale", quotation);
                }, false, false);
            }
            // Pages are 50 rows. Previous clamps at zero, and Next is only enabled while rows
            // remain past the current page.
            previous = SettingsAction(pager, "previousPage", () => { offset = Math.Max(0, offset - 50); Refresh(); return Task.CompletedTask; }, false, false);
            next = SettingsAction(pager, "nextPage", () => { offset += 50; Refresh(); return Task.CompletedTask; }, false, false);
            table.SelectionChanged += (sender, args) => Detail();
            // Double-click opens the editor only when quotations are supported and the record
            // carries a version.
            table.MouseDoubleClick += (sender, args) => {
                if (quotationsSupported
                    && (table.SelectedItem as QuotationListRow)?.Record is JObject quotation
                    && quotation.ContainsKey("version")) OpenQuotationEditor(quotation);
            };
            // A new search always starts again from the first page.
            search.TextChanged += (sender, args) => { offset = 0; Refresh(); };
            // The search text is lowercased and split on whitespace. With no words, `matches`
            // becomes `rows` itself. Otherwise a quotation matches when every word is found in at
            // least one of its number, customer, reference, dates or line names.
            void Refresh() {
                var words = search.Text.Trim().ToLowerInvariant()
                    .Split(new[] { ' ', '\t', '\r', '\n' },
                        StringSplitOptions.RemoveEmptyEntries);
                matches = words.Length > 0 ? new List<JObject>() : rows;
                foreach (var row in rows) {
                    if (words.Length <= 0) break;
                    var body = Body(row);
                    var basis = new[] {
                        QuotationNumber(row), (string)body["customer"],
                        (string)body["reference"],
                        CustomerLedger.Time(row).ToString("yyyy-MM-dd HH:mm",
                            CultureInfo.InvariantCulture),
                        body["validUntil"] == null ? null
                            : CustomerLedger.Time(row, "validUntilDay").ToString(
                                "yyyy-MM-dd", CultureInfo.InvariantCulture)
                    };
                    var lines = ((JArray)body["lines"]).Select(item => (string)item["name"]);
                    var loadedProduct = (JObject)source.Record("product",
                        Id(row))?["body"];
                    if (loadedProduct != null)
                        lines = lines.Concat(new[] {
                            WordingName(loadedProduct),
                            WordingName(StockInLocations.Group(loadedProduct))
                        });
                    if (words.All(word => basis.Concat(lines).Any(text =>
                        CustomerContains(text, word, true))))
                        matches.Add(row);
                }
                var page = new List<QuotationListRow>();
                // A quotation is marked expired when its validUntilDay date is before today's
                // MalaysiaTime date.
                foreach (var row in matches.Skip(offset).Take(50)) {
                    var body = Body(row);
                    var expired = body["validUntil"] != null
                        && CustomerLedger.Time(row,
                            "validUntilDay").Date < CustomerLedger.MalaysiaTime(
                            DateTimeOffset.UtcNow).Date;
                    page.Add(new QuotationListRow {
                        Mark = selection.Contains(Id(row)) ? "\uE73A" : "",
                        Cells = new[] {
                            QuotationNumber(row), (string)body["customer"],
                            CustomerLedger.Time(row).ToString("yyyy-MM-dd HH:mm",
                                CultureInfo.InvariantCulture),
                            body["validUntil"] == null ? T("quotationAlwaysValid")
                                : ((DateTime)body["validUntil"]).ToString("yyyy-MM-dd"),
                            CustomerMoney((long)body["total"]) + (expired ? " · "
                                + T("quotationExpired") : "")
                        },
                        Record = row,
                        Company = source.Records("settings")
                            .FirstOrDefault(item => Id(item) == "company")
                    });
                }
                table.ItemsSource = page;
                // Page numbers round up. Example: 230 matches at offset 100 show page 3 of (230 +
                // 49) / 50 = 5. No matches show 0 of 0.
                count.Text = F("paginationPage",
                    matches.Count == 0 ? 0 : offset / 50 + 1,
                    (matches.Count + 49) / 50);
                Detail();
            }
            // The preview is drawn only for records that carry a version. Otherwise the title
            // resets and the paper is cleared.
            void Detail() {
                var selected = table.SelectedItem as QuotationListRow;
                var quotation = selected?.Record;
                if (quotation != null && quotation.ContainsKey("version")) {
                    var company = selected.Company
                        ?? source.Latest("companyProfile", "company")
                        ?? quotation;
                    title.Text = (string)Body(quotation)["number"]
                        ?? QuotationNumber(quotation);
                    paper.Show(company, quotation, QuotationNumber(quotation),
                        CustomerLedger.Time(quotation).ToString("yyyy-MM-dd HH:mm",
                            CultureInfo.InvariantCulture), 0, 0, 0,
                        CustomerMoney((long)Body(quotation)["total"]),
                        T("quotationDocument"), QuotationExpiry(quotation) is DateTime due
                            ? T("quotationValidUntil") + ": " + due.ToString("yyyy-MM-dd")
                            : T("quotationAlwaysValid"),
                        (string)Body(quotation)["complianceIdText"] ?? T("noTaxIdentifier"),
                        false,
                        Wording.LanguageFromQuotation(quotation));
                    paper.Browser.NavigateToString(BuildQuotationHtml(company,
                        quotation, "", CustomerMoney((long)Body(quotation)["total"]),
                        Wording.LanguageFromQuotation(quotation)));
                } else {
                    title.Text = T("quotations");
                    paper.Clear();
                }
                // The print, export and convert actions need a selected quotation that is still
                // among the current matches.
                var valid = quotation != null
                    && matches.Any(row => Id(row) == Id(quotation));
                if (a4 != null) a4.IsEnabled = valid;
                if (roll != null) roll.IsEnabled = valid;
                if (pdf != null) pdf.IsEnabled = valid;
                if (retail != null) retail.IsEnabled = valid;
                if (wholesale != null) wholesale.IsEnabled = valid;
                previous.IsEnabled = offset > 0;
                // Example: 50 matches at offset 0 leave Next disabled, because 0 + 50 is not below
                // 50.
                next.IsEnabled = offset + 50 < matches.Count;
                title.Visibility = Visibility.Visible;
                previewFrame.Visibility = Visibility.Visible;
                Card.MaxWidth = 1720;
                Card.Margin = new Thickness(16, 16, 16, 18);
                horizontal.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
                horizontal.RowDefinitions[1].Height = new GridLength(0);
            }
            // Draws the first page once the handlers are attached.
            Refresh();
        }
        /// <summary>
        /// The key is built from the quotation id, so each quotation maps to a single sale draft.
        /// </summary>
        private static string QuotationDraftKey(JObject quotation) {
            return "quotation-sale-" + Id(quotation);
        }
    }
}
