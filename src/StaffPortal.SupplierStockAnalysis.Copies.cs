/*
 * Builds the stock analysis screen for one supplier. It has a date-range form, four money totals,
 * a searchable per-product table and a cost comparison across suppliers for the selected product.
 * BuildSupplierStockAnalysis produces one report for the range, and every table, total and note on
 * the screen comes from that report. ApplySearch turns report items into string-array rows and
 * keeps a map from each row array back to its item, which ShowComparison reads when the selection
 * changes. Changing the dates does not update the screen in place; ApplyDates rebuilds the whole
 * screen for the new range.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace RenteRo.External
{
    public partial class StaffPortal
    {
        /// <summary>
        /// back is the back button's action, and ApplyDates passes it on unchanged, so the way back
        /// survives every change of dates.
        /// </summary>
        void SupplierStockAnalysis(JObject supplier, Action back, DateTime? from = null, DateTime? to = null)
        {
            Panel(T("supplierAnalysisTitle"), RecordName(supplier), new Button[]
            {
                Button("back", back)
            });

            // The end date defaults to the business date of the server clock, while a null start
            // is passed to the report unchanged.
            var today = BusinessClock.Date(_server.UtcDateTime);
            var start = new DatePicker { SelectedDate = from, Width = 160 };
            var end = new DatePicker { SelectedDate = to ?? today, Width = 160, Margin = new Thickness(12, 0, 0, 0) };

            var report = BuildSupplierStockAnalysis(supplier, from, to ?? today);
            decimal returned = report.ReturnedExportValue;

            // Only this supplier's products with some received, sold or remaining quantity are
            // listed. The list is fixed here, so searching only hides rows, and the totals always
            // cover all of them.
            var rows = report.Items.Where(item => item.Supplier == Id(supplier) && (item.ReceivedQty > 0 || item.SoldQty > 0 || item.RemainingQty > 0))
                .OrderBy(item => (string)report.ProductDetails[item.Product]["name"]).ToList();

            var totals = new UniformGrid { Rows = 1 };
            var table = Grid(new[] { "product", "barcode", "supplierAnalysisReceived", "supplierAnalysisReceivedValue",
                "supplierAnalysisSold", "totalAmount", "supplierAnalysisProfit", "supplierAnalysisRemaining", "balance" });
            table.SelectionMode = DataGridSelectionMode.Single;
            table.IsReadOnly = true;

            var compareTable = Grid(new[] { "purchaseSupplier", "purchaseCost", "received", "purchaseSpent" });
            compareTable.IsReadOnly = true;

            // Keys are the row arrays themselves, compared by reference, so two rows with
            // identical text still map to their own items and the grid's SelectedItem finds its
            // item directly.
            var itemsByCells = new Dictionary<string[], SupplierInventoryReport.Item>();
            var comparedProduct = new TextBlock();
            // Grouped over every supplier in the report, not just this one, so the comparison can
            // show each supplier that delivered the selected product.
            var comparedByProduct = report.Items.ToLookup(item => item.Product);
            var supplierNames = register.Records("supplier").ToDictionary(row => Id(row), row => RecordName(row));
            compareTable.Visibility = Visibility.Collapsed;
            var noPurchases = new TextBlock { Text = T("supplierAnalysisCompareEmpty"), Foreground = Inactive, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
            var empty = new TextBlock { Text = T("supplierAnalysisEmpty"), Foreground = Inactive, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
            var unmatched = new TextBlock { Text = T("supplierAnalysisUnmatched"), Foreground = Inactive, TextWrapping = TextWrapping.Wrap };
            // Shown when any of this supplier's items is listed in IncompleteProducts, including
            // items left out of the table for having no quantities.
            unmatched.Visibility = report.Items.Any(item => item.Supplier == Id(supplier) && report.IncompleteProducts.Contains(item.Product))
                ? Visibility.Visible : Visibility.Collapsed;
            var search = SearchBox();

            void ApplyDates()
            {
                DateTime last = end.SelectedDate ?? today;
                // A null start never compares greater, so an open start is accepted; the check
                // runs before the screen is replaced.
                if (start.SelectedDate > last) throw new PortalError("invalid_date_range");
                // Re-enters this method with the chosen range, rebuilding every control instead of
                // updating the existing ones.
                SupplierStockAnalysis(supplier, back, start.SelectedDate, last);
            }

            // Amounts are in cents: 12345 becomes 123.45 and is shown with two decimals and the
            // display culture's separators.
            string Rm(decimal cents) => "RM " + (cents / 100m).ToString("N2", DisplayCulture);

            // Quantities are stored in thousandths: 1500 shows as 1.5 and 2000 as 2, since the
            // pattern drops trailing zero decimals.
            string Thousandths(decimal thousandths) => (thousandths / 1000m).ToString("#,0.###", DisplayCulture);

            string Quantity(SupplierInventoryReport.Item item, decimal qty) =>
                Thousandths(qty) + " " + (SaleAmounts.IsWeighed(report.ProductDetails[item.Product]) ? "kg" : T("supplierAnalysisQtyUnit"));

            void AddTotal(string key, decimal amount)
            {
                var column = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
                totals.Children.Add(column);
                // The shared formColumn is pointed at the new column before the Caption calls, so
                // the label and the amount are placed inside it.
                formColumn = column;
                Caption(() => T(key), false);
                Caption(() => Rm(amount), true).FontSize = 20;
            }

            void ShowComparison()
            {
                var cells = table.SelectedItem as string[];
                var compared = new List<string[]>();
                // With nothing selected, the heading shows a dash and the comparison list stays
                // empty, which hides the table and shows the no-purchases note.
                comparedProduct.Text = cells?[0] ?? "—";
                // Other suppliers of the same product are listed cheapest average cost first.
                if (cells != null && itemsByCells.TryGetValue(cells, out var current))
                    compared = comparedByProduct[current.Product].OrderBy(other => other.AverageCost)
                        .Select(other =>
                        {
                            // The name comes from the current supplier register when possible,
                            // falling back to the name stored on the report item and then to the
                            // raw supplier id.
                            supplierNames.TryGetValue(other.Supplier, out var name);
                            // Average cost is in cents and may carry fractions; the format keeps
                            // at least two and up to eight decimals, so 1234.5 shows as 12.345.
                            var cost = (other.AverageCost / 100m).ToString("0.00######", DisplayCulture);
                            return new[] { name ?? other.SupplierName ?? other.Supplier, "RM " + cost, Quantity(other, other.ReceivedQty), Rm(other.ReceivedValue) };
                        }).ToList();
                compareTable.ItemsSource = compared;
                compareTable.Visibility = compared.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
                noPurchases.Visibility = compared.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }

            void ApplySearch()
            {
                // The map is rebuilt from scratch each time, so it holds only the arrays currently
                // bound to the table.
                itemsByCells.Clear();
                string query = search.Text.Trim();
                foreach (var item in rows)
                {
                    var product = report.ProductDetails[item.Product];
                    string name = (string)product["name"] ?? item.Product;
                    string barcode = (string)product["barcode"] ?? "";
                    // A product stays when the query matches either its name or its barcode;
                    // products with no name are searched and shown by their id.
                    if (!TextMatches(name, query) && !TextMatches(barcode, query)) continue;
                    // The profit column is revenue minus sold cost, the same figure the profit
                    // total uses.
                    var cells = new[]
                    {
                        name, barcode, Quantity(item, item.ReceivedQty), Rm(item.ReceivedValue), Quantity(item, item.SoldQty),
                        Rm(item.Revenue), Rm(item.Revenue - item.SoldCost), Quantity(item, item.RemainingQty), Rm(item.RemainingValue)
                    };
                    itemsByCells.Add(cells, item);
                }
                table.ItemsSource = itemsByCells.Keys.ToList();
                table.Visibility = itemsByCells.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
                empty.Visibility = itemsByCells.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                // Selecting the first row drives the comparison through SelectionChanged. The
                // explicit call below still refreshes it when no change event fires, such as when
                // the table stays empty.
                table.SelectedIndex = itemsByCells.Count == 0 ? -1 : 0;
                ShowComparison();
            }

            Panel(null,
                Row(new TextBlock { Text = T("startDate"), Width = 160 }, new TextBlock { Text = T("endDate"), Width = 160, Margin = new Thickness(12, 0, 0, 0) }),
                Row(start, end),
                Button("apply", () => RunAction(() => Screen(ApplyDates))));

            // Totals are summed over every listed row, not only those matching the search, so
            // typing in the search box never changes them.
            AddTotal("supplierAnalysisReceived", rows.Sum(item => item.ReceivedValue));
            AddTotal("supplierAnalysisRevenue", rows.Sum(item => item.Revenue));
            AddTotal("supplierAnalysisProfit", rows.Sum(item => item.Revenue - item.SoldCost));
            AddTotal("supplierAnalysisRemaining", rows.Sum(item => item.RemainingValue));

            // The handlers are attached before the first ApplySearch at the end, so that initial
            // fill also triggers the comparison update.
            table.SelectionChanged += (_, __) => ShowComparison();
            search.TextChanged += (_, __) => ApplySearch();

            Panel(T("supplierAnalysisTitle"), totals,
                new TextBlock { Text = T("supplierAnalysisReturns") + " · " + Rm(returned), Foreground = Inactive, FontSize = 13, Margin = new Thickness(0, 6, 0, 8) },
                new TextBlock { Text = T("supplierAnalysisBasis"), Foreground = Inactive, TextWrapping = TextWrapping.Wrap },
                Row(search), empty, unmatched, table,
                new TextBlock { Text = $"{T("purchaseCost")} · {T("supplierAnalysisCompareTitle")}", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 18, 0, 4) },
                new TextBlock { Text = T("supplierAnalysisCompareHelp"), Foreground = Inactive, TextWrapping = TextWrapping.Wrap }, comparedProduct, noPurchases, compareTable);
            ApplySearch();
        }
    }
}
