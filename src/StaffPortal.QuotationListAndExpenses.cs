/*
 * Runs the staff screens for quotations and expenses. A quotation list filters register records by
 * search text, shows them ten per page, keeps ticked record ids in a shared set, previews the
 * focused row, and prints, saves or loads quotes into the cashier. An expense entry (ExpenseForm)
 * posts to the profit-loss endpoint. The list refreshes through Reload → ApplyFilter
 * → ShowPage → ShowFocused → UpdateStatus. Most actions check again that the source register is
 * still the portal's register, because a dialog or await may let it change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace RenteRo.External
{
    public partial class StaffPortal : Window
    {
        private sealed partial class ExpenseForm
        {
            /// <summary>
            /// Returns silently unless scope.owner still has scope.source as its register, is open, and
            /// has the CEO role. It then validates the description and date, posts an "add"
            /// request, and redraws the profit-loss view from the response.
            /// </summary>
            internal async Task SaveExpense()
            {
                if (scope.owner.register != scope.source || scope.owner.closed || scope.owner.registerRole != "CEO")
                    return;
                string text = description.Text.Trim();
                if (text.Length == 0)
                    throw new PortalError("invalid_description");
                if (!expenseDate.SelectedDate.HasValue)
                    throw new PortalError("profitLossExpenseDate");
                // Works on a deep clone so the added fields never leak into scope.query, which is
                // passed unchanged to ShowProfitLoss afterwards.
                JObject request = (JObject)scope.query.DeepClone();
                request["action"] = "add";
                request["expense_key"] = (JToken)key;
                request["description"] = text;
                // Uses the invariant culture so the date sent is always year-month-day, whatever
                // the display culture.
                request["expense_date"] = expenseDate.SelectedDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // Units gets a scale of 100 and bounds from 1 to MaximumCountedCash for the cost
                // text.
                request["amount"] = StaffPortal.Units(cost.Text.Trim(), 100, 1L, MaximumCountedCash);
                JObject response = await scope.owner.Request("profit-loss", request);
                // Checked again after the await, because the window may have closed or the
                // register changed while the request was pending.
                if (!scope.owner.closed && scope.owner.register == scope.source)
                    scope.owner.ShowProfitLoss(scope.source, scope.month, scope.mode, scope.query, response, scope.trading);
            }
        }

        /// <summary>
        /// Holds the quotation list screen state. rows holds all quotation records, matches holds
        /// the filtered subset, and offset is the index of the first row on the current page.
        /// </summary>
        private sealed class QuotationList
        {
            public StaffPortal portal;
            public Grid panels;
            public Border previewCard;
            public RegisterStorage source;
            /// <summary>
            /// All quotation records of source, newest first. Filled by Reload.
            /// </summary>
            public List<JObject> rows;
            /// <summary>
            /// Index of the first shown match. ShowPage clamps it to a multiple of 10 within range.
            /// </summary>
            public int offset;
            public DataGrid table;
            /// <summary>
            /// Ids of ticked quotations. Each page's rows share this set, so ticks survive paging.
            /// </summary>
            public HashSet<string> selection;
            /// <summary>
            /// Rows of rows that pass the current search, in the same newest-first order.
            /// </summary>
            public List<JObject> matches;
            public TextBlock count;
            public Button a4;
            public Button roll;
            public Button pdf;
            public Button retail;
            public Button wholesale;
            public Button previous;
            public Button next;
            public TextBlock title;
            public SalesReceiptPreview preview;
            /// <summary>
            /// One-shot id to focus on the next ApplyFilter/ShowPage. ShowPage clears it after use.
            /// </summary>
            public string focusedId;
            public TextBox search;

            internal string ApiRequiredMessage()
            {
                return this.portal.T("quotationApiRequired");
            }

            /// <summary>
            /// Below 950 pixels wide, the preview card moves from column 1 to row 1, so it stacks
            /// under the table instead of sitting beside it.
            /// </summary>
            internal void OnPanelsSizeChanged(object sender, SizeChangedEventArgs e)
            {
                if (!e.WidthChanged)
                    return;
                bool narrow = e.NewSize.Width < 950.0;
                this.panels.ColumnDefinitions[1].Width = narrow ? new GridLength(0.0) : new GridLength(1.0, GridUnitType.Star);
                this.panels.RowDefinitions[1].Height = narrow ? new GridLength(1.1, GridUnitType.Star) : new GridLength(0.0);
                Grid.SetColumn(this.previewCard, !narrow ? 1 : 0);
                Grid.SetRow(this.previewCard, narrow ? 1 : 0);
                this.previewCard.Margin = narrow ? new Thickness(0.0, 9.0, 0.0, 0.0) : new Thickness(12.0, 0.0, 0.0, 0.0);
            }

            /// <summary>
            /// Gives the preview more height when it is stacked in row 1 than when it sits beside
            /// the table.
            /// </summary>
            internal double PreviewHeight()
            {
                return Grid.GetRow(this.previewCard) == 1 ? 220.0 : 170.0;
            }

            internal Task NewQuotation()
            {
                return this.portal.Screen(new Action(this.portal.QuotationEditor));
            }

            /// <summary>
            /// After syncing, it stops if the register changed, the window closed, or the panels
            /// are no longer on screen, so a late sync never redraws a screen that has been
            /// replaced.
            /// </summary>
            internal async Task Reload()
            {
                await this.portal.SyncRegister();
                if (this.source != this.portal.register || this.portal.closed || !this.portal.Fields.Children.Contains(this.panels))
                    return;
                this.rows = this.source.Records(new string[] { "quotation" })
                    .OrderByDescending<JObject, DateTime>(CustomerLedger.Time)
                    .ToList();
                this.ApplyFilter();
            }

            internal Task PrintA4()
            {
                return this.Export("A4");
            }

            internal Task PrintRoll()
            {
                return this.Export("58");
            }

            internal Task SavePdf()
            {
                return this.Export("pdf");
            }

            internal Task UseRetail()
            {
                return this.portal.Screen(new Action(this.ApplyRetail));
            }

            internal void ApplyRetail()
            {
                this.LoadInCashier(false);
            }

            internal Task UseWholesale()
            {
                return this.portal.Screen(new Action(this.ApplyWholesale));
            }

            internal void ApplyWholesale()
            {
                this.LoadInCashier(true);
            }

            internal Task PreviousPage()
            {
                return this.portal.Screen(new Action(this.GoPrevious));
            }

            /// <summary>
            /// May leave offset negative. ShowPage clamps it back to 0.
            /// </summary>
            internal void GoPrevious()
            {
                this.offset -= 10;
                this.ShowPage();
            }

            internal Task NextPage()
            {
                return this.portal.Screen(new Action(this.GoNext));
            }

            /// <summary>
            /// May step past the last page. ShowPage clamps it to the last page start.
            /// </summary>
            internal void GoNext()
            {
                this.offset += 10;
                this.ShowPage();
            }

            internal JObject FocusedQuotation()
            {
                return (this.table.SelectedItem as StaffPortal.SelectableRegisterRow)?.Record;
            }

            /// <summary>
            /// With any ticks, it returns a row only when exactly one is ticked, so two or more
            /// ticks give null and the retail and wholesale buttons stay disabled. With no ticks,
            /// it falls back to the focused row. It searches matches, so a ticked id outside
            /// matches also gives null.
            /// </summary>
            internal JObject SingleQuotation()
            {
                if (this.selection.Count != 0)
                    return this.selection.Count == 1 ? this.matches.FirstOrDefault(row => this.selection.Contains(StaffPortal.Id(row))) : null;
                else
                    return this.FocusedQuotation();
            }

            /// <summary>
            /// Unlike Export, a lost role or register throws role_required instead of returning
            /// silently. No single quotation means nothing happens.
            /// </summary>
            internal void LoadInCashier(bool bulk)
            {
                if (this.source != this.portal.register || this.portal.closed || !this.portal.CanOperate("quotations"))
                    throw new PortalError("role_required");
                JObject row = this.SingleQuotation();
                if (row == null)
                    return;
                this.portal.LoadQuotationInCashier(row, bulk);
            }

            /// <summary>
            /// Example: with 23 matches and offset 20, the range covers 21 to 23 of 23. Previous is
            /// enabled, and next is disabled because 30 is not below 23.
            /// </summary>
            internal void UpdateStatus()
            {
                string range = this.matches.Count == 0
                    ? this.portal.T("catalogEmpty")
                    : this.portal.F("catalogRange", this.offset + 1, Math.Min(this.offset + 10, this.matches.Count), this.matches.Count);
                this.count.Text = range + " · " + this.portal.F("quotationSelection", this.selection.Count);
                bool canPrint = this.selection.Count > 0 || this.FocusedQuotation() != null;
                this.a4.IsEnabled = this.roll.IsEnabled = this.pdf.IsEnabled = canPrint;
                // retail can be null. wholesale is only touched inside this check, together with
                // retail.
                if (this.retail != null)
                {
                    bool canLoad = this.SingleQuotation() != null;
                    this.retail.IsEnabled = this.wholesale.IsEnabled = canLoad;
                }
                this.previous.IsEnabled = this.offset > 0;
                this.next.IsEnabled = this.offset + 10 < this.matches.Count;
            }

            internal void ShowFocused()
            {
                JObject focused = this.FocusedQuotation();
                this.title.Text = focused == null ? this.portal.T("quotation") : StaffPortal.QuotationNumber(focused);
                this.preview.Show(focused == null ? null : this.portal.QuotationDocument(focused, (JObject)this.portal.shop));
                this.UpdateStatus();
            }

            /// <summary>
            /// Gives the five table columns. ApplyFilter also searches these same strings. An
            /// absent expiry shows as "—".
            /// </summary>
            internal string[] Cells(JObject row)
            {
                return new string[]
                {
                    StaffPortal.QuotationNumber(row),
                    (string)StaffPortal.Body(row)["partyName"] ?? "",
                    CustomerLedger.Time(row).ToString("d", this.portal.DisplayCulture),
                    StaffPortal.QuotationExpiry(row)?.ToString("d", this.portal.DisplayCulture) ?? "—",
                    StaffPortal.Rm((long)StaffPortal.Body(row)["total"])
                };
            }

            /// <summary>
            /// Keeps the focused id before ItemsSource is replaced, because a new source clears the
            /// grid selection.
            /// </summary>
            internal void ShowPage()
            {
                string id = StaffPortal.Id(this.FocusedQuotation());
                // Example: with 23 matches, the last page starts at (22/10)*10 = 20, so offset 30
                // becomes 20 and -10 becomes 0. With 0 matches, (-1)/10 truncates to 0.
                this.offset = Math.Max(0, Math.Min(this.offset, Math.Max(0, (this.matches.Count - 1) / 10 * 10)));
                // Each row gets the shared selection set and UpdateStatus as its callback.
                List<StaffPortal.SelectableRegisterRow> list = this.matches.Skip(this.offset).Take(10).Select(row => new StaffPortal.SelectableRegisterRow(row, this.Cells(row), this.selection, new Action(this.UpdateStatus))).ToList();
                this.table.ItemsSource = list;
                // Focus goes to the pending focusedId, otherwise the previously focused id,
                // otherwise the first row on the page.
                this.table.SelectedItem = list.FirstOrDefault(row => StaffPortal.Id(row.Record) == (this.focusedId ?? id)) ?? list.FirstOrDefault();
                this.focusedId = null;
                this.ShowFocused();
            }

            /// <summary>
            /// A row matches when the term is empty, any of its cells matches, or any of its lines
            /// matches by name or barcode.
            /// </summary>
            internal void ApplyFilter()
            {
                string term = this.search.Text.Trim();
                this.matches = this.rows.Where(row => term.Length == 0
                    || this.Cells(row).Any(cell => StaffPortal.TextMatches(cell, term))
                    || ((JArray)StaffPortal.Body(row)["lines"]).Any(line => StaffPortal.TextMatches((string)line["name"], term) || StaffPortal.TextMatches((string)line["barcode"], term))).ToList();
                // Drops ticks on rows the filter now hides, so exports and loads only act on
                // visible matches.
                this.selection.IntersectWith(this.matches.Select(new Func<JObject, string>(StaffPortal.Id)));
                if (this.focusedId != null)
                {
                    // Moves offset to the page that holds the pending focus. Example: index 37
                    // gives offset 30.
                    int index = this.matches.FindIndex(new Predicate<JObject>(this.IsFocused));
                    if (index >= 0)
                        this.offset = index / 10 * 10;
                }
                this.ShowPage();
            }

            internal bool IsFocused(JObject row)
            {
                return StaffPortal.Id(row) == this.focusedId;
            }

            /// <summary>
            /// Exports the ticked matches in list order. With no ticks it exports the focused row,
            /// and with neither it does nothing. "58" prints on roll, "A4" prints on page, and
            /// "pdf" asks for a file.
            /// </summary>
            internal async Task Export(string format)
            {
                if (this.portal.closed || this.source != this.portal.register || !this.portal.CanOperate("quotations"))
                    return;
                List<JObject> quotes = this.matches.Where(row => this.selection.Contains(StaffPortal.Id(row))).ToList();
                if (quotes.Count == 0)
                {
                    JObject focused = this.FocusedQuotation();
                    if (focused != null)
                        quotes.Add(focused);
                }
                if (quotes.Count == 0)
                    return;
                // The shop is cloned once, so every document in one export uses the same store
                // snapshot.
                JObject store = (JObject)this.portal.shop.DeepClone();
                List<SalesReceipt> documents = quotes.Select(quote => this.portal.QuotationDocument(quote, store)).ToList();
                if (format != "pdf")
                {
                    this.portal.PrintSalesReceipts(documents, format == "58", 58.0, null);
                    return;
                }
                // Suggests the quote number as the file name for a single quote, and a generic
                // name for several.
                SaveFileDialog dialog = this.portal.PdfSaveDialog((quotes.Count == 1 ? StaffPortal.QuotationNumber(quotes[0]) : "RenteRo " + this.portal.T("quotations")) + ".pdf");
                // Checked again after the modal dialog, because the register may change while it
                // is open.
                if (!dialog.ShowDialog(this.portal).GetValueOrDefault() || this.portal.closed || this.source != this.portal.register)
                    return;
                // Documents are built on the UI thread above. Only the PDF writing runs on the
                // thread pool.
                await Task.Run(() => SalesReceiptLayout.SavePdf(documents, dialog.FileName));
            }

            internal bool IsSelected(JObject row)
            {
                return this.selection.Contains(StaffPortal.Id(row));
            }

            internal void OnTableSelectionChanged(object sender, SelectionChangedEventArgs __)
            {
                this.ShowFocused();
            }

            /// <summary>
            /// Only clicks inside a data row move focus to the preview. Clicks on headers and empty
            /// space are ignored.
            /// </summary>
            internal void OnTableClick(object sender, MouseButtonEventArgs e)
            {
                if (!(ItemsControl.ContainerFromElement(this.table, e.OriginalSource as DependencyObject) is DataGridRow))
                    return;
                this.preview.BringIntoView();
                this.preview.Focus();
            }

            internal void OnSearchChanged(object sender, TextChangedEventArgs __)
            {
                // A new search starts again at the first page. A pending focusedId still overrides
                // this in ApplyFilter.
                this.offset = 0;
                this.ApplyFilter();
            }
        }
    }
}
