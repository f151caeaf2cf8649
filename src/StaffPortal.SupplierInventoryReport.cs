/*
 * Builds a per-supplier, per-product inventory and cost report in a single constructor pass.
 * Catalog entries supply product details and opening stock, which becomes either an unowned lot or
 * a shortage. Non-void movements up to the end date are then sorted and replayed: stockIn lines
 * become lots queued per base product, stockReturn lines take quantity out of the named StockIn's
 * lots, and every other kind consumes lots first-in first-out through Consume, splitting revenue
 * and cost across the items whose lots it draws on. Movements before the start date still move
 * stock but add nothing to the totals, and lots left over at the end give each item its remaining
 * quantity and value.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QRCoder;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using PdfSharp.Drawing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using IO = System.IO;

namespace RenteRo.External
{
    public partial class StaffPortal
    {
        // Supplier inventory and cost in one chronological pass. StockIn lots are
        // consumed FIFO; returns that cannot be matched to their StockIn lot and
        // sales not covered by a supplier lot mark the product incomplete.
        private sealed partial class SupplierInventoryReport
        {
            public sealed class Item
            {
                public readonly string Product;
                public readonly string Supplier;
                public readonly string SupplierName;
                public decimal ReceivedQty;
                public decimal ReceivedValue;
                public decimal PurchaseCost;
                public decimal SoldQty;
                public decimal Revenue;
                public decimal SoldCost;
                public decimal RemainingQty;
                public decimal RemainingValue;
                public Item(string product, string supplier, string supplierName)
                {
                    Product = product;
                    Supplier = supplier;
                    SupplierName = supplierName;
                }

                /// <summary>
                /// Zero when nothing was received in the period; otherwise the purchase cost is
                /// scaled by 1000 before being divided by the received quantity.
                /// </summary>
                public decimal AverageCost
                {
                    get { return ReceivedQty == 0 ? 0 : PurchaseCost * 1000 / ReceivedQty; }
                }
            }

            private sealed class Lot
            {
                public Item Source;
                public JToken Line;
                public decimal OriginalQty;
                public decimal OriginalValue;
                public decimal Qty;
                public decimal Value;
                /// <summary>
                /// Value is recomputed from the original quantity and value rather than reduced
                /// step by step, so rounding never drifts. For example, with OriginalQty 3 and
                /// OriginalValue 100, three single removals cost 33, 34 and 33, which adds back to
                /// 100. OriginalQty must be nonzero.
                /// </summary>
                public decimal Remove(decimal qty)
                {
                    Qty -= qty;
                    decimal value = Math.Round(OriginalValue * Qty / OriginalQty, 0, MidpointRounding.AwayFromZero);
                    decimal cost = Value - value;
                    Value = value;
                    return cost;
                }
            }

            private sealed class ProductStock
            {
                /// <summary>
                /// Quantity already taken out beyond the stock on hand; the next receipt of the
                /// product absorbs it before its lot is queued.
                /// </summary>
                public decimal Shortage;
                public readonly Queue<Lot> Lots = new Queue<Lot>();
            }

            public SupplierInventoryReport(IReadOnlyList<JObject> catalog, IEnumerable<JObject> movements, DateTime? from, DateTime to)
            {
                // Keyed by (supplier party, base product).
                Items = new Dictionary<ValueTuple<string, string>, Item>();
                ProductDetails = new Dictionary<string, JToken>();
                ReturnCredits = new Dictionary<string, decimal>();
                IncompleteProducts = new HashSet<string>();
                var stock = new Dictionary<string, ProductStock>();
                // Keyed by StockIn id, with one lot per line in line order, including skipped
                // lines, so that a return's sourceLine index points at the matching lot.
                var lots = new Dictionary<string, List<Lot>>();
                foreach (JObject product in catalog)
                {
                    // Add throws if the catalog holds the same id twice.
                    ProductDetails.Add(Id(product), Body(product));
                }

                foreach (JObject product in catalog)
                {
                    long? opening = (long?)Body(product)["openingQty"];
                    decimal openingQty = opening ?? 0;
                    if (openingQty == 0) continue;
                    // The opening count is multiplied by Item2 and booked under the product id in
                    // Item1.
                    ValueTuple<string, long> unit = StockProductUnit(Id(product), ProductDetails);
                    ProductStock stockAtStart = ProductStockFor(unit.Item1, stock);
                    // Opening lots have no Source and no value, so sales drawn from them cost
                    // nothing and count as unmatched.
                    if (openingQty > 0)
                        stockAtStart.Lots.Enqueue(new Lot
                        {
                            OriginalQty = openingQty * unit.Item2,
                            Qty = openingQty * unit.Item2,
                        });
                    else
                        stockAtStart.Shortage -= openingQty * unit.Item2;
                }

                // Sort order is day, then time of day (only when the timestamp falls on the
                // movement's own day, otherwise midnight), then originalSaleSeq or else seq, with
                // rows that have neither sorted last, and finally the id compared ordinally so
                // that ties always resolve the same way.
                foreach (var entry in movements.Where((JObject row) => !StockVoid(row)).Select((JObject row) => new { Row = row, Day = StockMovementDate(row), Time = CustomerLedger.Time(row) })
                    .Where(entry => entry.Day <= to.Date)
                    .OrderBy(entry => entry.Day).ThenBy(entry => entry.Day == entry.Time.Date ? entry.Time.TimeOfDay : TimeSpan.Zero).ThenBy(entry =>
                    {
                        long? oldSeq = (long?)Body(entry.Row)["originalSaleSeq"];
                        return oldSeq ?? (long?)entry.Row["seq"] ?? long.MaxValue;
                    })
                    .ThenBy(entry => Id(entry.Row), StringComparer.Ordinal))
                {
                    JObject body = Body(entry.Row);
                    string kind = (string)entry.Row["kind"];
                    // With no start date, the whole history counts as in period.
                    bool inPeriod = from == null || entry.Day >= from.Value.Date;
                    var trackedLots = kind == "stockIn" ? new List<Lot>() : null;
                    // Add throws if two stockIn rows share an id.
                    if (trackedLots != null) lots.Add(Id(entry.Row), trackedLots);
                    string party = (string)body["party"];
                    if (kind == "stockReturn" && inPeriod && !string.IsNullOrEmpty(party))
                    {
                        decimal credit;
                        ReturnCredits.TryGetValue(party, out credit);
                        // A missing total counts as zero.
                        ReturnCredits[party] = credit + ((long?)body["total"] ?? 0);
                    }
                    foreach (JToken line in body["lines"] ?? new JArray())
                    {
                        string baseProduct = (string)line["baseProduct"] ?? (string)line["product"];
                        // The line quantity times its factor (default 1); the cast throws if qty
                        // is absent.
                        decimal qty = (decimal)(long)line["qty"] * ((long?)line["factor"] ?? 1);
                        Lot reducedLot = trackedLots == null ? null : new Lot { Line = line };
                        // The lot is listed before the skip test below so that list positions keep
                        // matching line positions.
                        if (reducedLot != null) trackedLots.Add(reducedLot);
                        if (qty <= 0 || string.IsNullOrEmpty(baseProduct)) continue;
                        // A product missing from the catalog takes its details from the first line
                        // that names it.
                        if (!ProductDetails.ContainsKey(baseProduct))
                            ProductDetails.Add(baseProduct, line);
                        ProductStock currentStock = ProductStockFor(baseProduct, stock);
                        if (trackedLots != null)
                        {
                            Item received = null;
                            // With no party, received stays null and the lot has no Source.
                            if (!string.IsNullOrEmpty(party) && !Items.TryGetValue(ValueTuple.Create(party, baseProduct), out received))
                                Items.Add(ValueTuple.Create(party, baseProduct), received = new Item(baseProduct, party, (string)body["partyName"]));
                            long total = StockLineTotal(line);
                            reducedLot.Source = received;
                            reducedLot.OriginalQty = reducedLot.Qty = qty;
                            reducedLot.OriginalValue = reducedLot.Value = total;
                            // Only in-period receipts add to the totals, but the lot is queued
                            // either way, so earlier receipts still supply in-period sales.
                            if (inPeriod && received != null)
                            {
                                received.ReceivedQty += qty;
                                received.ReceivedValue += total;
                                decimal price = (decimal)(long)line["price"] + ((long?)line["costRemainder"] ?? 0) / 1000000m;
                                // Uses the raw line quantity, without the factor.
                                received.PurchaseCost += (price * (long)line["qty"]) / 1000;
                            }
                            // For example, a shortage of 4 against a receipt of 10 leaves a lot of
                            // 6 holding 6/10 of the line total; the cost of the 4 is not assigned
                            // to any item.
                            decimal taken = Math.Min(currentStock.Shortage, qty);
                            if (taken > 0)
                            {
                                currentStock.Shortage -= taken;
                                reducedLot.Remove(taken);
                            }
                            if (reducedLot.Qty > 0) currentStock.Lots.Enqueue(reducedLot);
                        }
                        else if (kind == "stockReturn")
                        {
                            // A line that names its StockIn and source position
                            // is taken out of that lot exactly; otherwise out of
                            // the StockIn's lots with the same cost identity.
                            // Whatever stays unmatched marks the product
                            // Incomplete and leaves the general stock.
                            string invoice = (string)body["invoice"];
                            decimal remaining = qty;
                            List<Lot> invoiceLots;
                            if (!string.IsNullOrEmpty(invoice) && lots.TryGetValue(invoice, out invoiceLots))
                            {
                                // A missing or out-of-range sourceLine falls back to matching on
                                // cost identity across all of that StockIn's lots, in line order.
                                int position = (int?)line["sourceLine"] ?? -1;
                                foreach (Lot row in position >= 0 && position < invoiceLots.Count ? new[] { invoiceLots[position] } : invoiceLots.Where(lot =>
                                {
                                    ValueTuple<string, long, long> identity = StockCostIdentity(lot.Line), target = StockCostIdentity(line);
                                    return identity.Item1 == target.Item1 && identity.Item2 == target.Item2 && identity.Item3 == target.Item3;
                                }))
                                {
                                    decimal taken = Math.Min(remaining, row.Qty);
                                    // These lot objects are also in the product queue, so the
                                    // removal reduces queued stock too; a lot emptied here is
                                    // dequeued the next time Consume reaches it.
                                    if (taken > 0) row.Remove(taken);
                                    remaining -= taken;
                                    if (remaining == 0) break;
                                }
                            }
                            // This is not limited to the period, unlike the sale case.
                            if (remaining > 0) IncompleteProducts.Add(baseProduct);
                            // The unmatched rest leaves stock FIFO from any lot, with nothing
                            // allocated, and turns into shortage if stock runs out.
                            Consume(currentStock, remaining, null);
                        }
                        else
                        {
                            decimal consumed = 0;
                            decimal assignedValue = 0;
                            bool unmatched = false;
                            long lineValue = (long)line["qty"] * (long)line["price"];
                            // Integer division with 500 added rounds half up, for example qty 2 at
                            // price 1250 gives (2500+500)/1000 = 3.
                            decimal value = (decimal)((lineValue + 500) / 1000);
                            Action<Lot, decimal, decimal> recordAllocation = (Lot lot, decimal taken, decimal cost) =>
                            {
                                consumed += taken;
                                // Revenue is allocated cumulatively, and each lot gets the
                                // increase over what earlier lots received, so the shares add up
                                // to value once the whole quantity is covered. For example, with
                                // value 10 and qty 3 taken as 1 then 2, the lots get 3 and 7.
                                decimal allocatedValue = Math.Round(value * consumed / qty, 0, MidpointRounding.AwayFromZero);
                                // An unowned lot's share still advances assignedValue, so that
                                // part of the revenue is not credited to anyone.
                                if (lot.Source == null) unmatched = true;
                                else if (inPeriod)
                                {
                                    lot.Source.SoldQty += taken;
                                    lot.Source.Revenue += allocatedValue - assignedValue;
                                    lot.Source.SoldCost += cost;
                                }
                                assignedValue = allocatedValue;
                            };
                            Consume(currentStock, qty, recordAllocation);
                            // consumed below qty means part of the sale went into Shortage.
                            if (inPeriod && (unmatched || consumed < qty)) { IncompleteProducts.Add(baseProduct); UncostedSaleLines++; }
                        }
                    }
                }
                // Lots still queued after the pass are the closing stock; unowned and emptied lots
                // are skipped.
                foreach (Lot row in stock.Values.SelectMany((ProductStock product) => product.Lots))
                {
                    if (row.Source == null || row.Qty == 0) continue;
                    row.Source.RemainingQty += row.Qty;
                    row.Source.RemainingValue += row.Value;
                }
            }

            /// <summary>
            /// Takes quantity from the front lot, reports each slice and its cost to allocate when
            /// one is given, and dequeues lots that reach zero, including ones already emptied
            /// elsewhere. Whatever the queue cannot cover is added to Shortage.
            /// </summary>
            private static void Consume(ProductStock product, decimal qty, Action<Lot, decimal, decimal> allocate)
            {
                while (qty > 0 && product.Lots.Count > 0)
                {
                    Lot lot = product.Lots.Peek();
                    decimal taken = Math.Min(qty, lot.Qty);
                    if (taken > 0)
                    {
                        decimal cost = lot.Remove(taken);
                        if (allocate != null) allocate(lot, taken, cost);
                        qty -= taken;
                    }
                    if (lot.Qty == 0) product.Lots.Dequeue();
                }
                product.Shortage += qty;
            }

            /// <summary>
            /// Returns the entry for the id, creating an empty one on first use.
            /// </summary>
            private static ProductStock ProductStockFor(string id, Dictionary<string, ProductStock> b)
            {
                ProductStock stock;
                if (!b.TryGetValue(id, out stock)) b.Add(id, stock = new ProductStock());
                return stock;
            }
        }
    }
}
