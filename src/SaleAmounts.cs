/*
 * Amount rules for sale lines whose JSON "qty" is in thousandths, so 1500 means 1.5: cash rounding
 * to 5 sen, quantity display, and adding a line to a sale's line array with identical whole-unit
 * lines merged.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace RenteRo.External
{
    internal static class SaleAmounts
    {
        public const long MaxQuantity = 99999999;
        public const long MaxUnitPrice = 99999999;
        public const long MaxTotal = 99999999999;
        /// <summary>
        /// Rounds to the nearest multiple of 5: 122 gives 124 / 5 * 5 = 120, and 123 gives 125 / 5
        /// * 5 = 125.
        /// </summary>
        public static long CashTotal(long subtotal) { return (subtotal + 2) / 5 * 5; }
        public static bool IsWeighed(JToken item) { return (string)item["saleUnit"] == "kg"; }
        public static string QuantityText(JToken item, CultureInfo culture = null)
        { return ((decimal)(long)item["qty"] / 1000m).ToString("0.###", culture) + (IsWeighed(item) ? " kg" : ""); }
        public static int AddLine(JArray lines, JObject line)
        {
            var quantity = (long)line["qty"];
            // Only counted whole-unit lines merge, and only with a line that matches on product,
            // version, price, manual-price flag, customer price and pack versions. The existing
            // qty grows in place and its index is returned, so adding 2000 to 3000 stores 5000.
            if (!IsWeighed(line) && quantity % 1000 == 0)
                for (var index = 0; index < lines.Count; index++)
                {
                    var item = lines[index];
                    var existing = (long)item["qty"];
                    if (IsWeighed(item) || existing % 1000 != 0
                        || (string)item["product"] != (string)line["product"]
                        || (string)item["version"] != (string)line["version"]
                        || (long)item["price"] != (long)line["price"]
                        || ((bool?)item["manualPrice"]).GetValueOrDefault() != ((bool?)line["manualPrice"]).GetValueOrDefault()
                        || (string)item["customerPrice"] != (string)line["customerPrice"]
                        || !JToken.DeepEquals(item["packVersions"], line["packVersions"])) continue;
                    if (existing + quantity > MaxQuantity) throw new PortalError("invalid_amount");
                    item["qty"] = existing + quantity;
                    return index;
                }
            // A line that did not merge is appended, up to 100 lines.
            if (lines.Count >= 100) throw new PortalError("invalid_lines");
            lines.Add(line);
            return lines.Count - 1;
        }
    }
}
