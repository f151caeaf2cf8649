/*
 * Nested helpers for the staff window. A product search filters, sorts and lists up to 30 matches,
 * then reports the one picked. Row models back the debt-payment, invoice and register grids, and
 * the grid rows keep their checkbox state in a shared set. DailyStockBook replays stock-in, sale
 * and return lines to build opening, received, sold, returned and closing amounts for each day.
 * StockTotals nets one supplier invoice against its returns and payments.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RenteRo.External
{
    public partial class StaffPortal : Window
    {
        /// <summary>
        /// Fills the balance table as of the picked date, or today when none is picked (StockBalanceView.RefreshBalances),
        /// from the products and movements loaded once by StockBalanceLookup.
        /// </summary>
        void ShowStockBalances(DataGrid table, List<JObject> products, List<JObject> movements, DatePicker date, DateTime today)
        {
            new StockBalanceView { products = products, movements = movements, date = date, today = today, table = table, portal = this }.RefreshBalances();
        }
        sealed partial class CatalogLookup
        {
            public JObject Selected => Value;
            /// <summary>
            /// Keeps rows that pass allowed and are not disabled, but the current Value stays
            /// listed even if disabled. A name matches case-insensitively by current culture. A
            /// barcode is matched ordinally, and only when barcode is set. Matches are sorted by
            /// name and cut to 30, and the list collapses when nothing matches.
            /// </summary>
            private void Find(string input)
            {
                var filter = input.Trim();
                results.Items.Clear();
                // A missing "enabled" reads as null, and null != false is true, so products
                // without the flag are treated as enabled. Because && binds tighter than ||, the
                // barcode test applies only when barcode is true.
                foreach (var row in rows.Where(row => allowed(row) && ((bool?)Body(row)["enabled"] != false || row == Value)).Where(row => RecordName(row).IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0 || barcode && (((string)Body(row)["barcode"] ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)).OrderBy(RecordName).Take(30))
                    results.Items.Add(new ListBoxItem { Tag = row, Content = barcode ? RecordName(row) + " · " + Body(row)["barcode"] : RecordName(row) });
                results.Visibility = results.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            private void Choose()
            {
                // Nothing happens when no ListBoxItem is selected, for example when the list is
                // empty.
                if (!(results.SelectedItem is ListBoxItem item)) return;
                Select((JObject)item.Tag);
            }
            /// <summary>
            /// Value is assigned before the text changes and before onPicked runs, so both see the
            /// new product. selecting is true only while the search text is replaced and focus
            /// moves, and it is false again when the callback fires.
            /// </summary>
            private void Select(JObject product)
            {
                Value = product;
                selecting = true;
                search.Text = RecordName(Value);
                search.Focus(); results.Visibility = Visibility.Collapsed; selecting = false;
                onPicked?.Invoke(Value);
            }
        }
        /// <summary>
        /// Number and Balance are fixed strings taken from the receipt at construction, so they do
        /// not follow later changes. Only Selected and Payment raise PropertyChanged, and only when
        /// the new value differs.
        /// </summary>
        sealed class DebtPaymentOption : INotifyPropertyChanged
        {
            public JObject Receipt { get; }
            public event PropertyChangedEventHandler PropertyChanged;
            public DebtPaymentOption(JObject receipt, string date, long balance, bool selected)
            {
                Receipt = receipt; Number = DebtReceiptNumber(receipt); Date = date; Balance = Rm(balance); this.selected = selected;
            }
            public string Number { get; }
            public string Date { get; }
            public string Balance { get; }
            private bool selected;
            public bool Selected
            {
                get { return selected; }
                set { if (value == selected) return; selected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected))); }
            }
            /// <summary>
            /// Shows an em dash until a payment is assigned.
            /// </summary>
            private string payment = "—";
            public string Payment
            {
                get { return payment; }
                set { if (value == payment) return; payment = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Payment))); }
            }
        }
        sealed class TradingMonth
        {
            public long Sales { get; set; }
            public long Refunds { get; set; }
            public long Cost { get; set; }
            public int UncostedLines { get; set; }
            public int EstimatedLines { get; set; }
        }
        sealed class BookDay
        {
            public decimal Opening, Received, Sold, Returned, Closing, PurchaseCost, SalesValue;
            public bool Shortage;
            /// <summary>
            /// Returned is subtracted because returns send stock back out. A negative result is
            /// clamped and flagged: opening 2, received 1, sold 5 gives raw -2, so Shortage is true
            /// and Closing is 0.
            /// </summary>
            public void Close()
            {
                var raw = Opening + Received - Sold - Returned;
                Shortage = raw < 0; Closing = Math.Max(0, raw);
            }
            /// <summary>
            /// Quantities are scaled to kilograms while money is added unscaled, so 3 bags with
            /// kgPerUnit 10 add 30. Shortage is sticky: one short day marks the total.
            /// </summary>
            public void Include(BookDay day, decimal kgPerUnit)
            {
                Opening += day.Opening * kgPerUnit; Received += day.Received * kgPerUnit; Sold += day.Sold * kgPerUnit; Returned += day.Returned * kgPerUnit;
                Closing += day.Closing * kgPerUnit; PurchaseCost += day.PurchaseCost; SalesValue += day.SalesValue; Shortage |= day.Shortage;
            }
        }
        sealed class BookMovement
        {
            public DateTime Date;
            public string Kind, Reference, Name, Party, BuyerId;
            public decimal Qty, KgPerUnit, Amount;
            public bool Weighed;
            /// <summary>
            /// Qty 4 with KgPerUnit 25 gives 100 kg.
            /// </summary>
            public decimal Kg { get { return Qty * KgPerUnit; } }
        }
        sealed class DailyStockBook
        {
            /// <summary>
            /// Only looks at Days, which holds days in the requested range, so a shortage before
            /// from is not reported.
            /// </summary>
            public bool HasShortage { get { return Days.Any(day => day.Item2.Shortage); } }
            public readonly List<ValueTuple<DateTime, BookDay>> Days = new List<ValueTuple<DateTime, BookDay>>();
            public readonly List<ValueTuple<DateTime, decimal, BookDay>> Sizes = new List<ValueTuple<DateTime, decimal, BookDay>>();
            public readonly List<BookMovement> Movements;
            /// <summary>
            /// In "bagBook" mode, unweighed stock is kept per bag size, keyed by kilograms per bag
            /// and counted in bags. Weighed stock, and every product in any other book, goes under
            /// key 0 and is counted in kilograms.
            /// </summary>
            public DailyStockBook(string book, DateTime from, DateTime to, RegisterStorage db)
            {
                bool rice = book == "bagBook";
                var unitBalances = new Dictionary<decimal, decimal>();
                foreach (var body in db.Records("product").Select(Body).Where(body => (string)body["book"] == book))
                {
                    // Stored values are thousandths, and a missing kgUnit means 1 kg. openingQty
                    // 5000 with kgUnit 25000 gives 5 bags of 25 kg. That is 5 under key 25 in bag
                    // mode, or 125 kg under key 0 otherwise.
                    decimal quantity = (decimal)((long?)body["openingQty"] ?? 0) / 1000M, size = (decimal)((long?)body["kgUnit"] ?? 1000) / 1000M;
                    decimal bookKey = rice && !SaleAmounts.IsWeighed(body) ? size : 0M;
                    unitBalances.TryGetValue(bookKey, out var currentOpening);
                    unitBalances[bookKey] = currentOpening + (rice && bookKey > 0 ? quantity : quantity * size);
                }
                var movements = new List<BookMovement>();
                var historicalWeighed = new Dictionary<string, bool>();
                // Voided documents are dropped before anything is counted. ToDictionary throws if
                // two stock-ins share an Id.
                var activity = db.Records("stockIn", "sale", "stockReturn").Where(row => !StockVoid(row)).ToList();
                var stockIns = activity.Where(row => (string)row["kind"] == "stockIn").ToDictionary(Id, row => (string)Body(row)["reference"] ?? Id(row));
                foreach (var item in activity)
                {
                    var date = StockMovementDate(item);
                    // Movements after to are skipped. Earlier ones are kept so they can roll the
                    // opening balance forward.
                    if (date > to) continue;
                    string kind = (string)item["kind"];
                    JObject body = Body(item);
                    string reference = (string)body["reference"];
                    // A return that names an invoice takes that stock-in's reference. If the
                    // invoice is unknown, TryGetValue leaves reference null, and the next line
                    // falls back to Id(item).
                    if (kind == "stockReturn" && body["invoice"] != null) stockIns.TryGetValue((string)body["invoice"], out reference);
                    reference = kind == "sale" ? SalesInvoiceRecord.DisplayNumber(reference, Id(item)) : reference ?? Id(item);
                    foreach (var detail in body["lines"].Where(line => (string)line["book"] == book))
                    {
                        decimal size = (decimal)((long?)detail["kgUnit"] ?? 1000) / 1000M;
                        bool weighed = SaleAmounts.IsWeighed(detail); string version = (string)detail["version"];
                        // In bag mode, a 1 kg line without saleUnit gets its weighed flag from the
                        // product version it names. The result is cached per version. On a cache
                        // hit, TryGetValue writes the cached flag into weighed and the block is
                        // skipped.
                        if (rice && size == 1 && detail["saleUnit"] == null && !string.IsNullOrEmpty(version) && !historicalWeighed.TryGetValue(version, out weighed))
                        {
                            var product = db.RecordVersion("product", version);
                            weighed = product != null && SaleAmounts.IsWeighed(Body(product));
                            historicalWeighed.Add(version, weighed);
                        }
                        // qty is in thousandths. A sale amount rounds half up: qty 1500 at price
                        // 333 gives (499500 + 500) / 1000 = 500.
                        long quantity = (long)detail["qty"];
                        movements.Add(new BookMovement
                        {
                            Date = date, Kind = kind, Reference = reference, Name = (string)detail["name"],
                            Party = (string)body["partyName"], BuyerId = (string)body["buyerId"], Qty = quantity / 1000M,
                            KgPerUnit = size, Weighed = weighed, Amount = kind == "sale" ? (quantity * (long)detail["price"] + 500) / 1000 : StockLineTotal(detail)
                        });
                    }
                }
                // The listed movements cover only from..to, ordered by date and then reference.
                // byDay still holds the earlier movements as well.
                Movements = movements.Where(move => move.Date >= from).OrderBy(move => move.Date).ThenBy(move => move.Reference).ToList();
                var byDay = movements.GroupBy(move => move.Date).ToDictionary(group => group.Key, group => group.ToList());
                // Earlier dates that have movements are replayed without output, in date order, so
                // unitBalances holds the closing at the start of from.
                foreach (var date in byDay.Keys.Where(date => date < from).OrderBy(date => date)) AddDay(date, false);
                // With no products and no movements in range, Days and Sizes stay empty.
                if (unitBalances.Count == 0 && Movements.Count == 0) return;
                // Every calendar day in range gets a row, even one with no movements.
                for (var date = from; date <= to; date = date.AddDays(1)) AddDay(date, true);
                void AddDay(DateTime date, bool include)
                {
                    // Each day opens at the previous closing for every unit key. A key first seen
                    // in a movement starts at zero.
                    var days = unitBalances.ToDictionary(pair => pair.Key, pair => new BookDay { Opening = pair.Value });
                    if (byDay.TryGetValue(date, out var moves)) foreach (var move in moves)
                    {
                        decimal unitKey = rice && !move.Weighed ? move.KgPerUnit : 0;
                        if (!days.TryGetValue(unitKey, out var day)) days.Add(unitKey, day = new BookDay());
                        // Bag keys count bags (Qty), while key 0 counts kilograms (Kg).
                        decimal amount = unitKey == 0 ? move.Kg : move.Qty;
                        if (move.Kind == "stockIn") { day.Received += amount; day.PurchaseCost += move.Amount; }
                        else if (move.Kind == "sale") { day.Sold += amount; day.SalesValue += move.Amount; }
                        else if (move.Kind == "stockReturn") { day.Returned += amount; day.PurchaseCost -= move.Amount; }
                    }
                    var total = new BookDay();
                    // Closes the largest bag size first and key 0 last, which sets the order of
                    // each day's Sizes entries. Each closing becomes the next day's opening.
                    foreach (var pair in days.OrderByDescending(pair => pair.Key))
                    {
                        var day = pair.Value; day.Close(); unitBalances[pair.Key] = day.Closing;
                        if (include)
                        {
                            total.Include(day, pair.Key == 0 ? 1M : pair.Key);
                            // Sizes skips a size that has no opening and no movement on that day.
                            if (rice && (day.Opening != 0 || day.Received != 0 || day.Sold != 0 || day.Returned != 0))
                                Sizes.Add(new ValueTuple<DateTime, decimal, BookDay>(date, pair.Key, day));
                        }
                    }
                    if (include) Days.Add(new ValueTuple<DateTime, BookDay>(date, total));
                }
            }
        }
        sealed class SalePaymentChoice { public string Method { get; set; } public string Paper { get; set; } public long Total { get; set; }
            public long Tendered { get; set; } }
        sealed class SaleRow { public int Index { get; set; } public string Name { get; set; } public string Price { get; set; }
            public string Quantity { get; set; } public string Amount { get; set; } public string EditText { get; set; } public string DeleteText { get; set; } }
        sealed class InvoiceGridRow
        {
            private readonly ISet<string> selected;
            private readonly Action update;
            public SalesInvoiceRecord Invoice { get; }
            public string[] Cells { get; }
            /// <summary>
            /// Voided invoices cannot be checked. Setting Checked to true on one removes it from
            /// the set.
            /// </summary>
            public bool CanSelect { get { return !Invoice.Voided; } }
            public InvoiceGridRow(SalesInvoiceRecord invoice, string[] cells, ISet<string> selected, Action update)
            { Invoice = invoice; Cells = cells; this.selected = selected; this.update = update; }
            public bool Checked
            {
                get { return selected.Contains(Invoice.Id); }
                // update runs on every set, even when membership does not change.
                set { if (value && CanSelect) selected.Add(Invoice.Id); else selected.Remove(Invoice.Id); update(); }
            }
        }
        sealed class SelectableRegisterRow
        {
            private readonly ISet<string> selection;
            private readonly Action onSelect;
            public JObject Record { get; }
            public string[] Cells { get; }
            public bool Checked
            {
                get { return selection.Contains(Id(Record)); }
                // Unlike InvoiceGridRow, any record can be checked, and onSelect runs on every
                // set.
                set { if (value) selection.Add(Id(Record)); else selection.Remove(Id(Record)); onSelect(); }
            }
            public SelectableRegisterRow(JObject row, string[] cells, ISet<string> selection, Action onSelect)
            { Record = row; Cells = cells; this.selection = selection; this.onSelect = onSelect; }
        }
        /// <summary>
        /// Gross 1000, Returned 200 and Paid 300 give Net 800 and Due 500, so Status is
        /// "stockPartial". Due is tested first, so a voided, fully paid or overpaid invoice reads
        /// "stockPaid".
        /// </summary>
        sealed class StockTotals
        {
            public long Gross { get; }
            public long Returned { get; }
            public long Net { get { return Gross - Returned; } }
            public long Paid { get; }
            public long Due { get; }
            public string Status { get { return Due == 0 ? "stockPaid" : Paid == 0 ? "stockUnpaid" : "stockPartial"; } }
            public StockTotals(JObject invoice, IEnumerable<JObject> activity)
            {
                Gross = (long)Body(invoice)["total"];
                // Only the stockReturn and supplierPayment kinds in activity count. The (long)
                // casts throw if a total is missing.
                Returned = activity.Where(row => (string)row["kind"] == "stockReturn").Sum(row => (long)Body(row)["total"]);
                Paid = InitialStockPaid(invoice) + activity.Where(row => (string)row["kind"] == "supplierPayment").Sum(row => (long)Body(row)["total"]);
                Due = StockVoid(invoice) ? 0 : Math.Max(0, Net - Paid);
            }
            /// <summary>
            /// Values are in the same order as the properties: gross, returned, net, paid, due.
            /// </summary>
            public string[] Amounts() { return new[] { Rm(Gross), Rm(Returned), Rm(Net), Rm(Paid), Rm(Due) }; }
        }
        sealed partial class SupplierInventoryReport
        {
            public readonly Dictionary<(string Supplier, string Product), Item> Items;
            public readonly Dictionary<string, JToken> ProductDetails;
            public readonly Dictionary<string, decimal> ReturnCredits;
            public readonly HashSet<string> IncompleteProducts;
            /// <summary>
            /// Can be set only from inside SupplierInventoryReport.
            /// </summary>
            public int UncostedSaleLines { get; private set; }
        }
    }
}
