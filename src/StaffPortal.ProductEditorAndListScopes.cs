/*
 * Holds the worker objects behind a staff window, each keeping the controls and callbacks its
 * handlers share. One polls a check-in status once a second until it is confirmed, expires or is
 * cancelled, and closes its dialog with the outcome. Others page and search record lists and route
 * their actions through Screen. Another validates the product editor's fields into a product
 * record before saving. The rest lay out receipts for the printer's area, fill a stock-balance
 * table for a chosen date, and hold a payment dialog's controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Printing;
using Newtonsoft.Json.Linq;

namespace RenteRo.External
{
    public partial class StaffPortal : Window
    {
        private sealed partial class PhoneAttendancePoll {
            /// <summary>
            /// Polls until one of three outcomes: confirmed sets DialogResult true, a failure sets
            /// it false, and expiry returns with the countdown at zero. Cancelling polling ends the
            /// loop quietly at any await and leaves the dialog alone.
            /// </summary>
            internal async Task PollStatus()
            {
                try
                {
                    while (!polling.IsCancellationRequested)
                    {
                        // Seconds left are rounded up, so the display never shows zero early: with
                        // expiresIn 90 and 89.2 seconds elapsed this gives 1, and at 90.3 seconds
                        // it gives 0.
                        int remaining = (int)Math.Ceiling(expiresIn - timer.Elapsed.TotalSeconds);
                        countdown(remaining);
                        // Each attempt gets its own token linked to polling, so a request slower
                        // than 3 seconds is abandoned without stopping the loop, while cancelling
                        // polling still aborts it.
                        CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(polling.Token);
                        try {
                            attempt.CancelAfter(TimeSpan.FromSeconds(3));
                            // The request is sent even when remaining is already 0, so one final
                            // status check happens before giving up.
                            JObject status = await portal.Request("attendance/phone/status", query, false, attempt.Token).ConfigureAwait(true);
                            // A reply that lands after the dialog was cancelled is ignored instead
                            // of closing the dialog.
                            if (polling.IsCancellationRequested) {return;}
                            string state = (string)status["state"];
                            if (state == "confirmed") {
                                confirmed = (string)status["action"];
                                dialog.DialogResult = true;
                                return;
                            }
                            // A server-side expiry or cancellation forces remaining to 0, so the
                            // check below ends the loop even if local time is left.
                            if (state == "expired" || state == "cancelled") {
                                expired = true;
                                remaining = 0;
                            }
                        } catch (OperationCanceledException) when (!polling.IsCancellationRequested) {
                        } catch (HttpRequestException) when (!polling.IsCancellationRequested) {
                        } finally {attempt.Dispose();}
                        // Reached after every attempt, successful or not, so an unreachable server
                        // still ends the loop when the time runs out.
                        if (remaining <= 0) {
                            countdown(0);
                            return;
                        }
                        // Uses the polling token, so cancelling during the one-second pause ends
                        // the loop through the outer catch.
                        await Task.Delay(1000, polling.Token).ConfigureAwait(true);
                    }
                }
                catch (OperationCanceledException) when (polling.IsCancellationRequested) { }
                catch (Exception e)
                {
                    // Only an unexpected error while still active sets failure and closes the
                    // dialog with false. After cancellation the dialog's result is left as it
                    // stands.
                    if (!polling.IsCancellationRequested) {
                        failure = e;
                        dialog.DialogResult = false;
                    }
                }
            }
        }
        private sealed class AttendancePollStarter {
            /// <summary>
            /// The handler stores the polling task in poll, so it can be awaited or inspected after
            /// the loop finishes.
            /// </summary>
            public Task poll; public PhoneAttendancePoll state; internal void any(object b, RoutedEventArgs __) { poll = state.PollStatus(); } }
        private sealed class ActionButtonScope {
            /// <summary>
            /// RefreshLabel rereads the label function on every call, so the button text can be refreshed in
            /// place.
            /// </summary>
            public Button button; public Func<string> label; public StaffPortal portal; public Action action; public Func<Task> aol; internal void RefreshLabel() {
            button.Content = label();
            }
            /// <summary>
            /// The click handler runs action inside Screen through RunAction, while ScreenAction returns the
            /// same Screen task for callers that await it directly.
            /// </summary>
            internal async void RunClicked(object b, RoutedEventArgs __) { await portal.RunAction(() => portal.Screen(action)).ConfigureAwait(true); }
            internal Task ScreenAction() { return portal.Screen(action); }
        }
        private sealed class PagedListScope {
            /// <summary>
            /// ShowPage rebuilds the visible page from rows, the search term and offset, and every
            /// paging and search handler below calls it through refresh.
            /// </summary>
            public TextBox search; public List<JObject> rows; public Func<JObject, string> searchable; public int offset; public List<JObject> page; public ListBox list; public Func<JObject, string> display; public TextBlock count; public Action refresh; public Action<JObject> open; public StaffPortal portal; public Action choose; public Func<Task> aow; public Func<Task> aox; internal void ShowPage() {
            string term = search.Text.Trim();
            // An empty term matches every row. Otherwise a row matches when its searchable text
            // contains the term anywhere, ignoring case under the current culture.
            List<JObject> matches = rows.Where(r => term.Length == 0 || searchable(r).IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
            // An offset past the last match is pulled back to the start of the last full-sized
            // page. With pages of 50 and 120 matches, an offset of 150 becomes (119 / 50) * 50 =
            // 100. With no matches, (-1) / 50 truncates to 0.
            if (offset >= matches.Count) { offset = Math.Max(0, (matches.Count - 1) / SyncBatchCount * SyncBatchCount); }
            page = matches.Skip(offset).Take(SyncBatchCount).ToList();
            list.ItemsSource = page.Select(display).ToList();
            // Shows a 1-based range and total, such as 101–120 / 120. With no matches it shows
            // only 0.
            count.Text = matches.Count == 0 ? "0" : (offset + 1) + "–" + (offset + page.Count) + " / " + matches.Count;
            }
            internal void SearchChanged(object b, TextChangedEventArgs __) {
                // A new search term always starts again from the first page.
                offset = 0; refresh();
            }
            /// <summary>
            /// SelectedIndex counts from the top of the shown page, so it indexes page, not rows.
            /// </summary>
            internal void OpenSelected() { if (list.SelectedIndex >= 0) { open(page[list.SelectedIndex]); } }
            internal async void DoubleClicked(object b, MouseButtonEventArgs __) { await portal.RunAction(() => portal.Screen(choose)).ConfigureAwait(true); }
            internal Task ScreenClickChoice() { return portal.Screen(choose); }
            /// <summary>
            /// Only the Return key triggers choose. Marking it handled stops other handlers from
            /// also acting on that keypress.
            /// </summary>
            internal async void ReturnPressed(object b, KeyEventArgs e) {
            if (e.Key != Key.Return) { return; }
            e.Handled = true;
            await portal.RunAction(() => portal.Screen(choose)).ConfigureAwait(true);
            }
            internal Task ScreenKeyChoice() { return portal.Screen(choose); }
            /// <summary>
            /// Going back stops at offset 0. Going forward has no upper bound here, because ShowPage
            /// clamps an overshoot to the last page.
            /// </summary>
            internal void PreviousPage() { offset = Math.Max(0, offset - SyncBatchCount); refresh(); }
            internal void NextPage() { offset += SyncBatchCount; refresh(); }
        }
        private sealed class ProductEditorScope {
            /// <summary>
            /// AddCard wraps a form section in a rounded card whose border and background brushes come
            /// from the DeskStroke and DeskCard resources, so they follow theme changes.
            /// </summary>
            public Grid panels; public StaffPortal portal; public JObject original; public ComboBox saleUnit; public ComboBox packaging; public StackPanel packRules; public CatalogLookup parent; public ComboBox pricingMode; public ComboBox offer; public ComboBox member; public ComboBox book; public TextBlock byWeight; public TextBlock bookKg; public JObject old; public TextBox name; public CatalogLookup category; public TextBox barcode; public CheckBox eligible; public CheckBox earnsPoints; public CheckBox active; public TextBox cost; public TextBox retail; public TextBox packSize; public TextBox percent; public TextBox fixedPrice; public TextBox promoPrice; public TextBox memberPrice; public TextBox kg; public Action back; public WrapPanel actions; internal void AddCard(StackPanel content) {
        Border section = new Border { Child = content, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 10, 10), CornerRadius = new CornerRadius(22), Padding = new Thickness(4) };
        section.SetResourceReference(Border.BorderBrushProperty, "DeskStroke");
        section.SetResourceReference(Border.BackgroundProperty, "DeskCard");
        panels.Children.Add(section);
        }
        /// <summary>
        /// At 720 pixels or wider, the second card moves into column 1 beside the first. Narrower,
        /// that column shrinks to zero width and the card drops to row 1 under the first.
        /// </summary>
        internal void ArrangeCards(double width) {
            bool wide = width >= 720;
            panels.ColumnDefinitions[1].Width = wide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            Grid.SetColumn(panels.Children[1], wide ? 1 : 0); Grid.SetRow(panels.Children[1], wide ? 0 : 1);
            }
            internal void PanelsResized(object b, SizeChangedEventArgs e) { if (e.WidthChanged) { ArrangeCards(e.NewSize.Width); } }
            internal string BasicTitle() { return portal.T("productBasic"); }
            internal string BarcodeHint() { return portal.T("barcodeAuto"); }
            /// <summary>
            /// Keeps the product being edited out of a lookup, so it cannot be picked as related to
            /// itself.
            /// </summary>
            internal bool IsOtherProduct(JObject r) { return Id(r) != Id(original); }
            internal string PricingTitle() { return portal.T("productPricing"); }
            internal string KgPricingNote() { return portal.T("productKgPricing"); }
            internal bool SellsByKg() { return ChoiceKey(saleUnit) == "kg"; }
            internal void RefreshPackaging() {
            // Pack rules are hidden for single units. A pack may only have a unit as its parent,
            // and a carton may have a unit or a pack. Rows without packType count as units.
            string pack = ChoiceKey(packaging); packRules.Visibility = pack == "unit" ? Visibility.Collapsed : Visibility.Visible;
            parent.SetAllowed(row => { string kind = (string)Body(row)["packType"] ?? "unit"; return kind == "unit" || (pack == "carton" && kind == "pack"); });
            }
            internal void PackagingChanged(object b, SelectionChangedEventArgs __) { RefreshPackaging(); }
            internal bool IsPriceMode() { return ChoiceKey(pricingMode) == "priceMode"; }
            internal bool IsPercentMode() { return ChoiceKey(pricingMode) == "percentMode"; }
            internal bool HasOffer() { return ChoiceKey(offer) == "offerOn"; }
            internal bool HasMemberPrice() { return ChoiceKey(member) == "memberOn"; }
            /// <summary>
            /// The kg-per-item field applies only when a weighed stock book is chosen and the item
            /// is not itself sold by kg.
            /// </summary>
            internal bool NeedsKgPerItem() { return ChoiceKey(book) != "generalBook" && !SellsByKg(); }
            internal string MeasuredKgNote() { return portal.T("stockBookMeasuredKg"); }
            /// <summary>
            /// Shows the by-weight note whenever the item sells by kg. The book note shows only
            /// when it also uses a non-general stock book.
            /// </summary>
            internal void RefreshWeightNotes() {
            byWeight.Visibility = SellsByKg() ? Visibility.Visible : Visibility.Collapsed;
            bookKg.Visibility = SellsByKg() && ChoiceKey(book) != "generalBook" ? Visibility.Visible : Visibility.Collapsed;
            }
            internal void SaleUnitChanged(object b, SelectionChangedEventArgs __) { RefreshWeightNotes(); }
            internal void BookChanged(object b, SelectionChangedEventArgs __) { RefreshWeightNotes(); }
            /// <summary>
            /// Builds the saved record from a clone of old, so stored fields this form does not
            /// touch are kept. Any failed check throws PortalError before the permission check and
            /// save, leaving nothing written.
            /// </summary>
            internal void SaveProduct() {
            List<JObject> catalog = portal.register.Records("product");
            JObject item = (JObject)old.DeepClone();
            item["name"] = CatalogName(name.Text);
            // A category is required for new products and for products that already had one. An
            // existing product with an empty category may be saved without one.
            if (category.Value == null && (original == null || !string.IsNullOrEmpty((string)old["category"]))) { throw new PortalError("categoryRequired"); }
            item["category"] = Id(category.Value);
            string code = barcode.Text.Trim();
            if (code.Length > 100) { throw new PortalError("invalid"); }
            // A blank barcode keeps the product's existing code, or gets one from NewBarcode when
            // it has none.
            if (code.Length == 0) { string existing = (string)old["barcode"]; code = string.IsNullOrEmpty(existing) ? NewBarcode(catalog) : existing; }
            // Barcodes are compared trimmed and ignoring case across all products except the one
            // being edited.
            if (catalog.Any(row => Id(row) != Id(original) && string.Equals(((string)Body(row)["barcode"])?.Trim(), code, StringComparison.OrdinalIgnoreCase))) { throw new PortalError("barcode_used"); }
            item["barcode"] = code;
            item["myKasih"] = eligible.IsChecked == true;
            if (earnsPoints != null) { item["earnsPoints"] = earnsPoints.IsChecked == true; }
            item["enabled"] = active.IsChecked == true;
            item["cost"] = Units(cost.Text, 100, 0, 99999999);
            long retailPrice = Units(retail.Text, 100, 0, 99999999);
            item["retail"] = retailPrice;
            string pack = ChoiceKey(packaging);
            if (pack != "unit" && parent.Value == null) { throw new PortalError("parentRequired"); }
            // A product that already has children cannot become a carton, and cannot become a pack
            // while a pack lists it as parent. This keeps the parent rule enforced by RefreshPackaging.
            if (original != null && pack != "unit" && catalog.Any(row => (string)Body(row)["parent"] == Id(original) && (pack == "carton" || (string)Body(row)["packType"] == "pack"))) { throw new PortalError("packUsed"); }
            item["packType"] = pack;
            item["parent"] = pack == "unit" ? "" : Id(parent.Value);
            item["packSize"] = pack == "unit" ? 1 : Units(packSize.Text, 1, 1, 10000);
            long percentage = ChoiceKey(pricingMode) == "percentMode" ? Units(percent.Text, 100, 1, 10000) : 0;
            item["discountBps"] = percentage;
            // A percentage is read with Units as discountBps, 1 to 10000, and rounds half up:
            // retail 995 with 1000 gives (995 * 9000 + 5000) / 10000 = 896. Without a percentage
            // the fixed price field is used.
            item["wholesale"] = percentage > 0 ? (retailPrice * (10000 - percentage) + 5000) / 10000 : Units(fixedPrice.Text, 100, 0, 99999999);
            // Promo and member prices are stored as 0 when switched off, and must be at least 1
            // when switched on.
            item["promo"] = ChoiceKey(offer) == "offerOn" ? Units(promoPrice.Text, 100, 1, 99999999) : 0;
            item["memberPrice"] = ChoiceKey(member) == "memberOn" ? Units(memberPrice.Text, 100, 1, 99999999) : 0;
            item["book"] = ChoiceKey(book);
            item["saleUnit"] = ChoiceKey(saleUnit);
            if (!SellsByKg() && ChoiceKey(book) != "generalBook" && string.IsNullOrWhiteSpace(kg.Text)) { throw new PortalError("stockBookWeightRequired"); }
            // Items sold by kg always get 1000. A general book keeps the stored kgUnit, or 1000
            // when there is none. Otherwise the entered weight is read with Units at a scale of
            // 1000.
            item["kgUnit"] = SellsByKg() ? 1000 : ChoiceKey(book) == "generalBook" ? (long?)old["kgUnit"] ?? 1000 : Units(kg.Text, 1000, 1, 99999999);
            // The permission checked depends on whether a new product is being added or an
            // existing one edited.
            portal.RequirePermission(original == null ? "productAdd" : "productEdit");
            portal.register.Save("product", item, original);
            back();
            }
            internal async void SaveAndReport() {
            // Validation messages are shown in the status line and scrolled into view, so the form
            // stays open for correction.
            try { await portal.Screen(SaveProduct).ConfigureAwait(true); }
            catch (PortalError p) { portal.ShowStatus(p.Message); portal.Status.BringIntoView(); }
            }
            internal void AddActionButton(string key, Action execute, bool primary) {
        Button button = portal.ActionButton(key, () => portal.Screen(execute), primary);
        // A WPF element can have only one parent, so the button is taken out of Fields before it
        // joins the actions row.
        portal.Fields.Children.Remove(button);
        button.Margin = new Thickness(8, 10, 10, 0); button.MinWidth = 110;
        actions.Children.Add(button);
            }
        }
        private sealed class ProductSaveScope {
            /// <summary>
            /// BarcodeTaken and BlocksPackChange apply the same duplicate-barcode and child-pack tests that SaveProduct uses.
            /// </summary>
            public string code; public string pack; public ProductEditorScope editor; internal bool BarcodeTaken(JObject row) { return Id(row) != Id(editor.original) && string.Equals(((string)Body(row)["barcode"])?.Trim(), code, StringComparison.OrdinalIgnoreCase); }
            internal bool BlocksPackChange(JObject row) { return (string)Body(row)["parent"] == Id(editor.original) && (pack == "carton" || (string)Body(row)["packType"] == "pack"); }
        }
        private sealed class EditorActionScope { public Action execute; public ProductEditorScope editor; internal Task ScreenExecute() { return editor.portal.Screen(execute); } }
        private sealed class ReceiptPaginatorScope {
            /// <summary>
            /// Uses the printer's imageable extent and origin when area is known. Otherwise it
            /// falls back to the dialog's printable size with a zero origin.
            /// </summary>
            public PageImageableArea area; public PrintDialog dialog; public bool thermal; internal DocumentPaginator CreatePaginator(string receipt) { return ReceiptPrintLayout.Create(receipt, area?.ExtentWidth ?? dialog.PrintableAreaWidth, area?.ExtentHeight ?? dialog.PrintableAreaHeight, area?.OriginWidth ?? 0, area?.OriginHeight ?? 0, thermal); }
        }
        private sealed class StockBalanceView {
            /// <summary>
            /// RefreshBalances recomputes every balance as of the picked date, or today when none is picked. It
            /// expects StockBalances to hold an entry for every product's Id.
            /// </summary>
            public List<JObject> products; public List<JObject> movements; public DatePicker date; public DateTime today; public DataGrid table; public StaffPortal portal; internal void RefreshBalances() {
            Dictionary<string, decimal> balances = StockBalances(products, movements, date.SelectedDate ?? today);
            // Each row is name, barcode (empty when missing) and balance, with up to three
            // decimals in the display culture, so 2.5 shows as 2.5 and 3 as 3.
            table.ItemsSource = products.Select(product => new[] {
                RecordName(product), (string)Body(product)["barcode"] ?? "",
                balances[Id(product)].ToString("0.###", portal.DisplayCulture)
            }).ToList();
            }
            internal void DateChanged(object b, SelectionChangedEventArgs __) { RefreshBalances(); }
        }
        private sealed class StockBalanceRows {
            /// <summary>
            /// Builds the same three-column row as RefreshBalances from an already computed balance map.
            /// </summary>
            public Dictionary<string, decimal> balances; public StaffPortal.StockBalanceView view; internal string[] BalanceRow(JObject product) {
            return new[] {
                RecordName(product), (string)Body(product)["barcode"] ?? "",
                balances[Id(product)].ToString("0.###", view.portal.DisplayCulture)
            };
            }
        }
        private sealed partial class SalePaymentScope {
            /// <summary>
            /// Shares the payment dialog's controls and state: subtotal, tender, change and due,
            /// the points lookup pointsFor, the buyer record, the paper choice, and the chosen
            /// result.
            /// </summary>
            public StaffPortal portal; public DeskDialog dialog; public TextBlock error; public Border warning; public ComboBox method; public long subtotal; public TextBox tender; public TextBlock due; public Func<string, long> pointsFor; public TextBlock pointsLabel; public StackPanel cash; public JObject buyer; public TextBlock change; public SalePaymentChoice result; public ComboBox paper;
        }

        /// <summary>
        /// Adds a labelled choice to the payment dialog. Each item shows the translated key and
        /// keeps the key in Tag; the first one is selected.
        /// </summary>
        private void AddPaymentSelect(DeskDialog dialog, ComboBox box, string labelKey, string[] keys)
        {
            TextBlock label = DeskParts.Text(13, true, "DeskMuted");
            label.Text = T(labelKey);
            label.Margin = new Thickness(0, 12, 0, 5);
            dialog.Form.Children.Add(label);
            foreach (string key in keys)
                box.Items.Add(new ComboBoxItem { Content = T(key), Tag = key });
            box.SelectedIndex = 0;
            System.Windows.Automation.AutomationProperties.SetName(box, T(labelKey));
            dialog.Form.Children.Add(box);
        }

        /// <summary>
        /// Cash is due rounded to 5 sen, other methods the exact subtotal. The tendered box and the
        /// change show only for cash; a blank tender means exact cash, so the change is zero. The
        /// points line shows what the chosen method earns, and any earlier warning is cleared.
        /// </summary>
        private void RefreshSalePayment(long subtotal, JObject buyer, Func<string, long> pointsFor, ComboBox method, TextBox tender, TextBlock due, TextBlock pointsLabel, StackPanel cash, TextBlock change, TextBlock error, Border warning)
        {
            string key = ChoiceKey(method);
            bool isCash = key == "cash";
            long amount = isCash ? SaleAmounts.CashTotal(subtotal) : subtotal;
            due.Text = T("saleTotal") + "  " + Rm(amount);
            pointsLabel.Text = pointsFor == null ? "" : F("loyaltyAward", pointsFor(key));
            pointsLabel.Visibility = pointsFor == null ? Visibility.Collapsed : Visibility.Visible;
            cash.Visibility = isCash ? Visibility.Visible : Visibility.Collapsed;
            string text = tender.Text.Trim();
            try { change.Text = Rm(text.Length == 0 ? 0 : Math.Max(0, Units(text, 100, 0, MaximumCountedCash) - amount)); }
            catch (PortalError) { change.Text = "—"; }
            error.Text = "";
            warning.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Returns the chosen payment, or null with the error shown in the warning. Cash totals are
        /// rounded to 5 sen; a blank tender is exact cash and a short one is refused.
        /// </summary>
        private SalePaymentChoice ReadSalePayment(long subtotal, JObject buyer, Func<string, long> pointsFor, ComboBox method, ComboBox paper, TextBox tender, TextBlock error, Border warning)
        {
            string key = ChoiceKey(method);
            long total = key == "cash" ? SaleAmounts.CashTotal(subtotal) : subtotal;
            long tendered = total;
            try
            {
                if (key == "cash" && !string.IsNullOrWhiteSpace(tender.Text))
                {
                    tendered = Units(tender.Text.Trim(), 100, 0, MaximumCountedCash);
                    if (tendered < total) throw new PortalError("saleCashShort");
                }
            }
            catch (PortalError problem)
            {
                error.Text = T(problem.Message);
                warning.Visibility = Visibility.Visible;
                tender.Focus();
                tender.SelectAll();
                return null;
            }
            // A sale on debt must stay within the customer's debt limit; the message comes translated.
            if (key == "debt")
            {
                string limit = DebtLimitMessage(buyer, total);
                if (limit != null) { error.Text = limit; warning.Visibility = Visibility.Visible; return null; }
            }
            return new SalePaymentChoice { Method = key, Paper = ChoiceKey(paper), Total = total, Tendered = tendered };
        }

        /// <summary>
        /// Enter in the tendered box pays, as the dialog's pay button does.
        /// </summary>
        private static void TenderKeyDown(DeskDialog dialog, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || e.IsRepeat) return;
            e.Handled = true;
            dialog.Accept.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        }
    }
}
