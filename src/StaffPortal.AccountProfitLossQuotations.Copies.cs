/*
 * LEFT OUT OF THE BUILD (LeftOut group). Second copies moved unchanged out of StaffPortal.AccountProfitLossQuotations.cs:
 * - ShowProfitLoss's first body: voided expenses as local `expense` records through RecordGate,
 *   AppendRecordAsync, QuotationClock, StockEventTime, WinMessage, ScheduleForegroundRefresh and an
 *   AddExpense found nowhere; the built copy draws around ProfitLossScope (StaffPortal.ProfitLossScope.cs),
 *   which adds and voids expenses through the `profit-loss` route.
 * - QuotationListRow and OpenQuotations' first body: an HTML quotation path (BuildQuotationHtml,
 *   WinShare, Wording, CustomerMoney, a 13-argument SalesReceiptPreview.Show) found nowhere; the built
 *   OpenQuotations builds the QuotationList state of StaffPortal.QuotationListAndExpenses.cs (QuotationDocument preview,
 *   PrintSalesReceipts and PDF, LoadQuotationInCashier, QuotationEditor).
 * - Terms: its body (registerDisclosureText, required onlinePrice) is wrong for every caller, which
 *   passes staff, company or offer rows; they call PayTerms (StaffPortal.StaffAndLoans.cs, the "terms" text).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace RenteRo.External {
    public partial class StaffPortal : Window {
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
    }
}
