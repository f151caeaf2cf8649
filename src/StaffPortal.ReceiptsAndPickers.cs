/*
 * Builds the text and on-screen receipt for every record kind and prints receipts to a saved
 * printer on A4 or a narrow roll. It also runs the background sync timer and derives stock
 * balances for a chosen date. It shows the sale payment dialog and the product and customer
 * pickers. Sales go through SalesInvoiceRecord and a preview control, while other kinds are
 * rendered as plain lines by ReceiptText. ApplyRegisterSchedule, SchedulePendingSync and
 * ScheduleRegisterSync share registerTimer, syncIntervalSeconds, nextScheduledSync and
 * syncFailures, and an interval of zero switches scheduling off. StockBalances replays non-void
 * movements up to a date, adds opening quantities, and folds child products into their top parent
 * product.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using Newtonsoft.Json.Linq;

namespace RenteRo.External
{
    public partial class StaffPortal : Window
    {
        /// <summary>
        /// Sales are delegated entirely to SalesInvoiceRecord. Every other kind gets a shop header,
        /// the translated kind, the id, the time and the cashier, then lines that depend on the
        /// kind, then item lines, then the payment fields that are present. Money values are longs
        /// formatted by Rm.
        /// </summary>
        private string ReceiptText(JObject row)
        {
            if ((string)row["kind"] == "sale")
                return string.Join(Environment.NewLine, new SalesInvoiceRecord(row).ReceiptLines((JObject)shop, T, Rm, DisplayCulture));

            JObject body = Body(row);
            var lines = new List<string>
            {
                (string)shop["store_name"],
                (string)shop["registration_no"],
                (string)shop["address1"],
                (string)shop["address2"],
                (string)shop["phone"],
                T((string)row["kind"]),
                Id(row)
            };
            // The stored "at" value is converted to local time and shown as a short date and time
            // in DisplayCulture.
            lines.Add(body.Value<DateTime>("at").ToLocalTime().ToString("g", DisplayCulture));
            lines.Add(T("Cashier") + " #" + row["actor"]?.ToString());
            // A missing party name still adds an empty line, whereas a missing reference adds no
            // line.
            lines.Add((string)body["partyName"] ?? "");
            if (body["reference"] != null)
                lines.Add((string)body["reference"]);

            string kind = (string)row["kind"];
            if (kind == "stockIn")
            {
                // Both stock-in dates come from StockDate and are shown as short dates.
                lines.Add(T("invoiceDate") + " · " + StockDate(row, "invoiceDate").ToString("d", DisplayCulture));
                lines.Add(T("stockReceivedDate") + " · " + StockDate(row, "receivedDate").ToString("d", DisplayCulture));
                if (StockVoid(row))
                    lines.Add(T("voided"));
            }
            // A supplier payment shows its date only when the body has a paymentDate.
            if (kind == "supplierPayment" && body["paymentDate"] != null)
                lines.Add(StockDate(row, "paymentDate").ToString("d", DisplayCulture));
            if (kind == "stockIn" || kind == "supplierPayment" || kind == "stockReturn")
            {
                // The note is skipped when it is only whitespace. The debt-payment branch below
                // uses IsNullOrEmpty instead, so a whitespace-only note is still printed there.
                if (!string.IsNullOrWhiteSpace((string)body["note"]))
                    lines.Add(T("customerPaymentNote") + " · " + body["note"]?.ToString());
            }

            if ((string)row["kind"] == "debtPayment")
            {
                string debtMonth = (string)body["debtMonth"];
                if (debtMonth != null)
                    lines.Add(T("customerDebtMonth") + " · " + DebtMonthLabel(debtMonth));
                // Each allocation pairs a sale id with the amount applied to it. The
                // id-to-receipt-number map is only built when at least one allocation exists.
                List<(string, long)> allocations = CustomerLedger.ReceiptAllocations(body).ToList();
                if (allocations.Count > 0)
                {
                    Dictionary<string, string> receiptNumbers = register.Records(new[] { "sale" }).ToDictionary(sale => Id(sale), sale => DebtReceiptNumber(sale));
                    lines.Add(T("customerPaymentAppliedTo"));
                    foreach ((string, long) allocation in allocations)
                    {
                        string number;
                        // A sale that is not in the register falls back to a number made from its
                        // id alone.
                        string label = receiptNumbers.TryGetValue(allocation.Item1, out number) ? number : SalesInvoiceRecord.DisplayNumber(null, allocation.Item1);
                        lines.Add(label + "  ·  " + Rm(allocation.Item2));
                    }
                }
                if (!string.IsNullOrEmpty((string)body["note"]))
                    lines.Add(T("customerPaymentNote") + " · " + body["note"]?.ToString());
            }

            // A record with no lines array prints no item lines. Quantities are stored in
            // thousandths, so a qty of 1500 prints as 1.5. Stock-in and stock-return lines show
            // the unit cost from StockUnitCost, and all other kinds show Rm of the line price.
            foreach (JToken line in body["lines"] as JArray ?? new JArray())
            {
                lines.Add(line["name"]?.ToString() + "  × " + ((decimal)(long)line["qty"] / 1000m).ToString() + "  @ " +
                    (kind == "stockIn" || kind == "stockReturn" ? "RM " + StockUnitCost(line) : Rm((long)line["price"])));
            }
            // Each footer field is printed only when its key exists, so a record without tendered
            // or change shows neither.
            if (body["method"] != null)
                lines.Add(T((string)body["method"]));
            if (body["rounding"] != null)
                lines.Add(T("rounding") + " " + Rm((long)body["rounding"]));
            if (body["total"] != null)
                lines.Add(Rm((long)body["total"]));
            if (body["tendered"] != null)
                lines.Add(T("receiptCashReceived") + " " + Rm((long)body["tendered"]));
            if (body["change"] != null)
                lines.Add(T("changeDue") + " " + Rm((long)body["change"]));
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// The page content depends on the record kind. A sale gets a live sync-status caption, a
        /// preview, and print buttons shown only when the sale is not voided and the user may
        /// print. Any other kind gets a text caption, and its print actions rebuild the text at
        /// click time.
        /// </summary>
        private void Receipt(JObject row, Action back = null, string backKey = "back")
        {
            Page("receipt", false, null, false, false);
            if ((string)row["kind"] == "sale")
            {
                RegisterStorage source = register;
                string changeId = (string)row["id"];
                TextBlock syncStatus = Caption(() => "", true);
                // The closure keeps the storage that was open when the page was built. If register
                // is later replaced or cleared, the status caption collapses instead of showing a
                // state from a different register.
                refreshSaleReceipt = () =>
                {
                    string state = source == register && source != null ? source.SyncState(changeId) : null;
                    syncStatus.Visibility = state == null ? Visibility.Collapsed : Visibility.Visible;
                    syncStatus.Text = state == null ? "" : T(state);
                };
                Bind(refreshSaleReceipt);
            }

            if ((string)row["kind"] == "sale")
            {
                var invoice = new SalesInvoiceRecord(row);
                RegisterStorage source = register;
                JObject store = (JObject)shop;
                SalesReceipt receipt = RenderableReceipt(invoice, store, source);
                var preview = new SalesReceiptPreview(T, true) { Height = 490, Margin = new Thickness(0, 9, 0, 8) };
                Fields.Children.Add(preview);
                preview.Show(receipt);
                if (!invoice.Voided && CanOperate("invoicePrint"))
                {
                    ActionButton("print58", () => OutputSalesInvoices(new[] { invoice }, store, source, "print58"), false, false, false);
                    ActionButton("printA4", () => OutputSalesInvoices(new[] { invoice }, store, source, "printA4"), false, false, false);
                }
            }
            else
            {
                Caption(() => ReceiptText(row), false);
                Nav("print58", () => PrintReceipts(new[] { ReceiptText(row) }, true, "receipt"), false);
                Nav("printA4", () => PrintReceipts(new[] { ReceiptText(row) }, false, "receipt"), false);
            }

            // Stock details return to the caller's back action, or to the dashboard when none was
            // given.
            if ((string)row["kind"] == "stockIn")
                Nav("stockDetails", () => StockInvoiceDetails(row, back ?? Dashboard), false);

            // Delivery-order and invoice-edit actions are offered only for sales that StockVoid
            // does not report as voided. Each one also needs its own permission.
            if ((string)row["kind"] == "sale" && !StockVoid(row))
            {
                if (CanOperate("deliveryOrder"))
                    Nav("deliveryOrder", () => DeliveryOrderPage(row, () => Receipt(row, back, backKey)), false);
                if (CanOperate("invoiceRequest"))
                {
                    // CEO gets the adjust action and other roles get a request action. When
                    // editing finishes, the sale is fetched again by id so the receipt shows its
                    // current version. The original row is used if the sale is no longer found.
                    // back and backKey are passed on so the return path is kept.
                    Nav(registerRole == "CEO" ? "invoiceAdjust" : "invoiceNewRequest", () => EditInvoice(row, () =>
                    {
                        JObject current = register.Records(new[] { "sale" }).FirstOrDefault(sale => Id(sale) == Id(row));
                        Receipt(current ?? row, back, backKey);
                    }), false);
                }
            }
            Nav(backKey, back ?? Dashboard, false);
        }

        /// <summary>
        /// Returns null when the user cancels the dialog. A saved printer name that cannot be
        /// opened is ignored and the dialog's default queue stays selected.
        /// </summary>
        private PrintDialog ChooseReceiptPrinter(bool thermal, double rollMillimetres = 58)
        {
            var dialog = new PrintDialog();
            string printer = ReadSetting("RegisterPrinter");
            if (!string.IsNullOrEmpty(printer))
            {
                try
                {
                    dialog.PrintQueue = new PrintQueue(new LocalPrintServer(), printer);
                }
                catch (PrintSystemException)
                {
                }
            }

            if (!thermal)
            {
                // Anything that is not thermal is always printed on ISO A4.
                dialog.PrintTicket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
            }
            else if (dialog.PrintQueue != null)
            {
                // Millimetres are converted to WPF units of 1/96 inch, so a 58 mm roll is about
                // 219.2 units wide. The printer's media size closest to that width, within 12
                // units, is chosen.
                double width = rollMillimetres / 25.4 * 96;
                PageMediaSize roll = dialog.PrintQueue.GetPrintCapabilities().PageMediaSizeCapability
                    .Where(media => media.Width.HasValue && Math.Abs(media.Width.Value - width) <= 12)
                    .OrderBy(media => Math.Abs(media.Width.Value - width))
                    .FirstOrDefault();
                // When no media size matches, a custom size is set only for widths other than 58.
                // A 58 mm request with no match keeps the printer's current media size.
                if (roll != null)
                    dialog.PrintTicket.PageMediaSize = roll;
                else if (rollMillimetres != 58)
                    dialog.PrintTicket.PageMediaSize = new PageMediaSize(width, 869.2913385826771);
            }

            if (!dialog.ShowDialog().GetValueOrDefault())
                return null;
            return dialog;
        }

        private void PrintReceipts(IEnumerable<string> receipts, bool thermal, string title = "receipt")
        {
            // The roll width is always requested as 58. The printable area is null when no print
            // queue was chosen.
            PrintDialog dialog = ChooseReceiptPrinter(thermal, 58);
            if (dialog == null)
                return;
            PageImageableArea area = dialog.PrintQueue?.GetPrintCapabilities(dialog.PrintTicket).PageImageableArea;
            // All paginators are built before printing starts. Each receipt is then sent as a
            // separate print job named with the translated title.
            foreach (DocumentPaginator paginator in receipts.Select(text => ReceiptPaginator(text, thermal, dialog, area)).ToList())
                dialog.PrintDocument(paginator, T(title));
        }

        /// <summary>
        /// The timer is stopped and the interval set to zero first. A missing or paused register
        /// therefore leaves scheduling off, because the other schedulers return early on a zero
        /// interval.
        /// </summary>
        private void ApplyRegisterSchedule()
        {
            registerTimer.Stop();
            syncIntervalSeconds = 0;
            if (register == null || syncPaused)
                return;
            int minutes;
            // SyncMinutes must parse to a value from 1 to 60. Anything else, including a missing
            // setting, falls back to one minute.
            if (!int.TryParse(ReadSetting("SyncMinutes"), out minutes) || minutes < 1 || minutes > 60)
                minutes = 1;
            syncIntervalSeconds = minutes * 60;
            ScheduleRegisterSync(0);
        }

        /// <summary>
        /// Brings a sync forward to about 8 seconds when the timer is off or the next sync is more
        /// than 10 seconds away. It does nothing while failures are being backed off, so the
        /// backoff delay is not shortened.
        /// </summary>
        private void SchedulePendingSync()
        {
            refreshSyncPage?.Invoke();
            if (syncPaused || syncIntervalSeconds == 0 || syncFailures > 0)
                return;
            if (!registerTimer.IsEnabled || nextScheduledSync > DateTime.UtcNow.AddSeconds(10))
                ScheduleRegisterSync(8);
        }

        /// <summary>
        /// An explicit delay is used as given. A delay of 0 picks one from state, as set out in the
        /// comment on the seconds == 0 check.
        /// </summary>
        private void ScheduleRegisterSync(double seconds = 0)
        {
            if (register == null || syncPaused || syncIntervalSeconds == 0)
                return;
            // After failures the delay doubles from 20 seconds (1 failure gives 20, 2 give 40, 3
            // give 80, 4 give 160) and is capped at 300. Pending changes or catch-up mode give 8
            // seconds. When idle, the interval doubles with each idle sync and is capped at the
            // larger of the interval and 300. A 60-second interval gives 60, 120, 240 and then
            // 300, while a 600-second interval stays at 600.
            if (seconds == 0)
            {
                if (syncFailures > 0)
                    seconds = Math.Min(300, 10 * (1 << syncFailures));
                else if (syncCatchUp || register.HasPendingChanges)
                    seconds = 8;
                else
                    seconds = Math.Min(syncIntervalSeconds * (1 << idleSyncs), Math.Max(syncIntervalSeconds, 300));
            }
            // Jitter scales the delay by a random factor from 0.8 to 1.2, so 8 seconds becomes
            // between 6.4 and 9.6.
            TimeSpan delay = TimeSpan.FromSeconds(seconds * (0.8 + syncJitter.NextDouble() * 0.4));
            registerTimer.Stop();
            // The due time is recorded so SchedulePendingSync can tell how far away the next sync
            // is.
            nextScheduledSync = DateTime.UtcNow + delay;
            registerTimer.Interval = delay;
            registerTimer.Start();
        }

        /// <summary>
        /// The setting key includes the shop id, so each shop stores its own PIN entry.
        /// </summary>
        private string PinSetting
        {
            get { return "SyncPin-" + ((long)shop["id"]).ToString(); }
        }

        /// <summary>
        /// Derives 32 bytes with PBKDF2 over SHA-256 using 120000 iterations. The same value and
        /// salt always give the same bytes, so checking a PIN needs the salt that was used when it
        /// was stored.
        /// </summary>
        private static byte[] PinHash(string value, byte[] salt)
        {
            using (var derive = new Rfc2898DeriveBytes(value, salt, 120000, HashAlgorithmName.SHA256))
                return derive.GetBytes(32);
        }

        /// <summary>
        /// Stock-in is dated by the day the goods were received. Every other kind is dated by the
        /// calendar day of its ledger time.
        /// </summary>
        private static DateTime StockMovementDate(JObject row)
        {
            if ((string)row["kind"] != "stockIn")
                return CustomerLedger.Time(row).Date;
            return StockDate(row, "receivedDate");
        }

        /// <summary>
        /// Follows at most two parent links, multiplying the pack sizes it passes, and returns the
        /// top product reached with the combined factor. For example, a product with packSize 12
        /// whose parent has packSize 10 and its own parent returns that grandparent with factor
        /// 120. The walk stops at an empty parent or a parent missing from the catalog. A missing
        /// packSize counts as 1.
        /// </summary>
        private static (string, long) StockProductUnit(string id, IReadOnlyDictionary<string, JToken> catalog)
        {
            long factor = 1;
            for (int level = 0; level < 2; level++)
            {
                JToken product = catalog[id];
                string parent = (string)product["parent"];
                if (string.IsNullOrEmpty(parent) || !catalog.ContainsKey(parent))
                    break;
                factor *= ((long?)product["packSize"]).GetValueOrDefault(1);
                id = parent;
            }
            return (id, factor);
        }

        /// <summary>
        /// Balances for the end of the given day. Movements are summed per base product in
        /// thousandths multiplied by the line factor. Stock-in adds and every other kind subtracts,
        /// and voided rows and rows dated after the day are skipped.
        /// </summary>
        private static Dictionary<string, decimal> StockBalances(IEnumerable<JObject> catalog, IEnumerable<JObject> movements, DateTime through)
        {
            var stock = new Dictionary<string, long>();
            foreach (JObject movement in movements.Where(row => !StockVoid(row) && StockMovementDate(row) <= through.Date))
            {
                long sign = (string)movement["kind"] == "stockIn" ? 1 : -1;
                foreach (JToken line in (JArray)Body(movement)["lines"])
                {
                    // A line's baseProduct wins over product, so movements recorded on pack
                    // products land on their base.
                    string product = (string)line["baseProduct"] ?? (string)line["product"];
                    long current;
                    stock.TryGetValue(product, out current);
                    stock[product] = current + sign * (long)line["qty"] * ((long?)line["factor"]).GetValueOrDefault(1);
                }
            }

            // Opening quantities are also scaled by each product's factor and added to its top
            // product. The checked addition throws on overflow instead of wrapping.
            Dictionary<string, JToken> products = catalog.ToDictionary(row => Id(row), row => (JToken)Body(row));
            var units = new Dictionary<string, (string, long)>();
            foreach (KeyValuePair<string, JToken> product in products)
            {
                (string, long) unit = StockProductUnit(product.Key, products);
                units.Add(product.Key, unit);
                long current;
                stock.TryGetValue(unit.Item1, out current);
                stock[unit.Item1] = checked(current + ((long?)product.Value["openingQty"]).GetValueOrDefault() * unit.Item2);
            }
            // Every top product received an entry above, so this lookup always finds one. Each
            // product's balance is its top product's total divided by 1000 and by its own factor,
            // so a total of 36000 with factor 12 shows 3.
            return units.ToDictionary(row => row.Key, row => (decimal)stock[row.Value.Item1] / 1000m / row.Value.Item2);
        }

        private void StockBook()
        {
            StockBook(Dashboard);
        }

        /// <summary>
        /// Each book action opens StockReport on the given dates (the month to date when none are
        /// given) with a back action that reopens this page with the same outer back and dates.
        /// </summary>
        private void StockBook(Action back, DateTime? from = null, DateTime? to = null)
        {
            RequirePermission("stockBookView");
            DeskPage("stockBook", back);
            StackPanel card = SettingsCard(null, null);
            var actions = new WrapPanel();
            card.Children.Add(actions);
            SettingsAction(actions, "bagBook", () => Screen(() => StockReport("bagBook", () => StockBook(back, from, to), from, to)), true, false);
            SettingsAction(actions, "mykBook", () => Screen(() => StockReport("mykBook", () => StockBook(back, from, to), from, to)), true, false);
            formColumn = null;
        }

        /// <summary>
        /// Products and movements are loaded once. Choosing another date only recomputes the table
        /// from those lists, and the date starts at today's date in CustomerLedger.MalaysiaTime.
        /// </summary>
        private void StockBalanceLookup(Action back)
        {
            DeskPage("stockBalanceLookup", back);
            DateTime today = CustomerLedger.MalaysiaTime(DateTimeOffset.UtcNow).Date;
            DatePicker date = CustomerHistoryDate("stockBalanceDate", today);
            List<JObject> products = register.Records(new[] { "product" }).OrderBy(row => RecordName(row)).ToList();
            // Only stock-in, sales and returns are replayed, and StockBalances counts the last two
            // as outflows.
            var movements = register.Records(new[] { "stockIn", "sale", "stockReturn" });
            var table = StockTable(FormFields, new[] { "productName", "barcode", "closingStock" }, Enumerable.Empty<string[]>());
            table.MinHeight = 180;
            table.MaxHeight = 470;
            Action show = () => ShowStockBalances(table, products, movements, date, today);
            date.SelectedDateChanged += (sender, e) => show();
            show();
        }

        /// <summary>
        /// Returns the payment chosen in the dialog, or null if it was cancelled. The confirm
        /// callback closes the dialog only when ReadSalePayment returns a choice. Otherwise its
        /// error text stays shown in the warning border.
        /// </summary>
        private SalePaymentChoice ConfirmSalePayment(long subtotal, JObject buyer, Func<string, long> pointsFor)
        {
            var dialog = new DeskDialog(this, darkPalette, T("saleConfirmPayment"), buyer == null ? T("saleWalkIn") : RecordName(buyer), "cashiering", T("cancel"), 520);
            var method = new ComboBox { Style = (System.Windows.Style)dialog.FindResource("DeskSelect") };
            var paper = new ComboBox { Style = (System.Windows.Style)dialog.FindResource("DeskSelect") };
            // Debt is offered only when a buyer is selected, never for walk-in sales.
            AddPaymentSelect(dialog, method, "paymentMethod", buyer == null ? new[] { "cash", "qr", "transfer" } : new[] { "cash", "qr", "transfer", "debt" });
            AddPaymentSelect(dialog, paper, "receipt", new[] { "saleNoPrint", "print58", "printA4" });

            TextBlock due = DeskParts.Text(23, true, "DeskInk");
            due.Margin = new Thickness(0, 14, 0, 0);
            dialog.Form.Children.Add(due);
            TextBlock pointsLabel = DeskParts.Text(14, true, "DeskInk");
            pointsLabel.Margin = new Thickness(0, 6, 0, 0);
            dialog.Form.Children.Add(pointsLabel);

            var cash = new StackPanel();
            dialog.Form.Children.Add(cash);
            TextBlock tenderLabel = DeskParts.Text(13, true, "DeskMuted");
            tenderLabel.Text = T("cashTendered");
            tenderLabel.Margin = new Thickness(0, 8, 0, 5);
            cash.Children.Add(tenderLabel);
            var tender = new TextBox { MinHeight = 36 };
            AutomationProperties.SetName(tender, T("cashTendered"));
            cash.Children.Add(tender);

            TextBlock change = DeskParts.Text(32, true, "DeskSuccess");
            change.TextAlignment = TextAlignment.Right;
            AutomationProperties.SetName(change, T("changeDue"));
            TextBlock changeLabel = DeskParts.Text(15, true, "DeskSuccess");
            changeLabel.Text = T("changeDue");
            changeLabel.VerticalAlignment = VerticalAlignment.Center;
            changeLabel.Margin = new Thickness(0, 0, 12, 0);
            var changeGrid = new Grid();
            changeGrid.ColumnDefinitions.Add(new ColumnDefinition());
            changeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MaxWidth = 250 });
            changeGrid.Children.Add(changeLabel);
            Grid.SetColumn(change, 1);
            changeGrid.Children.Add(change);
            var changeBox = new Border
            {
                Margin = new Thickness(0, 10, 0, 0),
                Padding = new Thickness(14, 6, 14, 6),
                CornerRadius = new CornerRadius(12),
                Child = changeGrid
            };
            changeBox.SetResourceReference(Border.BackgroundProperty, "DeskSuccessSoft");
            cash.Children.Add(changeBox);

            TextBlock error = DeskParts.Text(13, false, "DeskDangerInk");
            error.TextWrapping = TextWrapping.Wrap;
            var warning = new Border
            {
                Child = error,
                Padding = new Thickness(12),
                Margin = new Thickness(0, 10, 0, 0),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Visibility = Visibility.Collapsed
            };
            warning.SetResourceReference(Border.BorderBrushProperty, "DeskDangerInk");
            dialog.Form.Children.Add(warning);
            // A polite live region makes screen readers announce error changes without
            // interrupting.
            AutomationProperties.SetLiveSetting(error, AutomationLiveSetting.Polite);

            // Changing the method or the tendered text recomputes the amount due, the points and
            // the change, and runs once here so the dialog opens filled in.
            Action refresh = () => RefreshSalePayment(subtotal, buyer, pointsFor, method, tender, due, pointsLabel, cash, change, error, warning);
            method.SelectionChanged += (sender, e) => refresh();
            tender.TextChanged += (sender, e) => refresh();
            refresh();
            dialog.FocusOnOpen(method, false);
            SalePaymentChoice result = null;
            dialog.SetConfirmation(T("salePay"), false, () =>
            {
                result = ReadSalePayment(subtotal, buyer, pointsFor, method, paper, tender, error, warning);
                return result != null;
            });
            // Key presses in the tender box go to TenderKeyDown with the dialog.
            tender.PreviewKeyDown += (sender, e) => TenderKeyDown(dialog, e);
            if (!ShowDeskDialog(dialog))
                return null;
            return result;
        }

        /// <summary>
        /// Search matches name or barcode as substrings, and an exact barcode match is passed as
        /// the exact-match test. A price column appears only when wholesale is given, true or
        /// false. It reads the wholesale or retail price, shows a dash when that price is missing,
        /// and adds "/kg" for weighed items.
        /// </summary>
        private JObject FindSalesProduct(List<JObject> products, bool? wholesale = null)
        {
            string priceKey = wholesale.GetValueOrDefault() ? "wholesale" : "retail";
            JObject product;
            PickSalesRecord(products, "saleFindProduct", "saleProductSearchHint", "product", "", false,
                row => RecordName(row),
                (row, term) => TextMatches(RecordName(row), term) || TextMatches(ProductBarcode(row), term),
                (row, term) => string.Equals(ProductBarcode(row), term, StringComparison.OrdinalIgnoreCase),
                out product,
                row => ProductBarcode(row),
                true,
                wholesale.HasValue ? new Func<JObject, string>(row =>
                {
                    JObject body = Body(row);
                    long? price = (long?)body[priceKey];
                    if (!price.HasValue)
                        return "—";
                    return Rm(price.Value) + (SaleAmounts.IsWeighed(body) ? "/kg" : "");
                }) : null,
                wholesale.HasValue ? T(priceKey) : null);
            return product;
        }

        /// <summary>
        /// Rows show the name plus contact and member code when those are not blank. Search and
        /// exact match also cover buyerId. The current customer's id is passed so it can be
        /// preselected.
        /// </summary>
        private bool PickSalesCustomer(List<JObject> customers, JObject current, out JObject customer, bool allowWalkIn = true)
        {
            string[] details = { "contact", "memberCode", "buyerId" };
            return PickSalesRecord(customers, "saleSelectAccount", "saleAccountSearchHint", "customer", Id(current), allowWalkIn,
                row => string.Join(" · ", new[] { RecordName(row) }.Concat(details.Take(2).Select(key => (string)Body(row)[key]).Where(value => !string.IsNullOrWhiteSpace(value)))),
                (row, term) => TextMatches(RecordName(row), term) || details.Any(key => TextMatches((string)Body(row)[key], term)),
                (row, term) => details.Any(key => string.Equals((string)Body(row)[key], term, StringComparison.OrdinalIgnoreCase)),
                out customer, null, true, null, null);
        }

        /// <summary>
        /// A null value is treated as empty. The match ignores case by the current culture, and an
        /// empty term matches every value.
        /// </summary>
        private static bool TextMatches(string value, string term)
        {
            return (value ?? "").IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }
    }
}
