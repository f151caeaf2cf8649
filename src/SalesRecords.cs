/*
 * Wraps stored sale invoice records held as JSON, derives their display number, date, amounts and
 * search matching, and formats them for printing. SalesInvoiceRecord reads the record's "body"
 * once in its constructor and computes totals from its "lines", where qty is in thousandths and
 * prices in hundredths. Output goes either to ReceiptLines as flat text lines or to Receipt as a
 * SalesReceipt, with labels from the caller's translate function and amounts from its money
 * function.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace RenteRo.External
{
    /// <summary>
    /// An immutable print model: each Items row has one cell per Columns entry in the same order,
    /// and EmphasizedTotal is the index in Totals of the sale total.
    /// </summary>
    internal sealed class SalesReceipt
    {
        public readonly string[] Header, Columns, Signatures;
        public readonly (string Label, string Value)[] Details, Totals;
        public readonly string[][] Items;
        public readonly string Title, Thanks;
        public readonly int EmphasizedTotal;
        public readonly bool IsQuotation, IsBalanceStatement;
        public SalesReceipt(string[] header, (string Label, string Value)[] details, string[][] items,
            (string Label, string Value)[] totals, int emphasizedTotal, string[] columns,
            string title, string thanks, string[] signatures = null, bool quotation = false, bool balanceStatement = false)
        { Header = header; Details = details; Items = items; Totals = totals; EmphasizedTotal = emphasizedTotal;
            Columns = columns; Title = title; Thanks = thanks; Signatures = signatures; IsQuotation = quotation; IsBalanceStatement = balanceStatement; }
    }

    internal sealed class SalesInvoiceRecord
    {
        private readonly JObject body;
        public JObject Record { get; }
        public string Id { get { return (string)Record["entity"]; } }
        public string Number { get; }
        public string Customer { get { return (string)body["partyName"] ?? ""; } }
        public string Method { get { return (string)body["method"] ?? ""; } }
        public bool Voided { get { return ((bool?)body["voided"]).GetValueOrDefault(); } }
        public bool Wholesale { get { return ((bool?)body["wholesale"]).GetValueOrDefault(); } }
        public string Type { get { return Wholesale ? "wholesaleSale" : "sale"; } }
        public DateTime? Date { get; }
        public JArray Items { get; }
        public long Subtotal { get { return Items.Sum(LineTotal); } }
        /// <summary>
        /// Uses the stored body total when it is present and falls back to the sum of rounded line
        /// totals.
        /// </summary>
        public long Total { get { var total = (long?)body["total"]; return total ?? Subtotal; } }
        public bool HasMyKasihItems { get { return Items.Any(item => ((bool?)item["myKasih"]).GetValueOrDefault()); } }
        public SalesInvoiceRecord(JObject record)
        {
            Record = record;
            body = (JObject)record["body"];
            Number = DisplayNumber((string)body["reference"], Id);
            // A missing or non-array "lines" becomes empty, so Subtotal is 0 and item searches
            // find nothing.
            Items = body["lines"] as JArray ?? new JArray();
            // The timestamp may be a JSON date or a string, and a string without an offset is read
            // as UTC. Either form goes through CustomerLedger.MalaysiaTime, and a missing or
            // unparseable value leaves Date null.
            var at = body["at"];
            if (at != null && at.Type == JTokenType.Date) Date = CustomerLedger.MalaysiaTime((DateTimeOffset)at);
            else if (DateTimeOffset.TryParse((string)at, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed))
                Date = CustomerLedger.MalaysiaTime(parsed);
        }
        /// <summary>
        /// A reference that differs from the id, compared ignoring case, is shown as is. Otherwise
        /// a 32-hex-digit id is reduced to its last 15 hex digits, which is 60 bits. These are
        /// written most significant first as 12 base-32 characters from an alphabet without I, L, O
        /// or U. Any other id is returned unchanged.
        /// </summary>
        public static string DisplayNumber(string reference, string id)
        {
            if (!string.IsNullOrWhiteSpace(reference) && !string.Equals(reference, id, StringComparison.OrdinalIgnoreCase)) return reference;
            if (!Guid.TryParseExact(id, "N", out var guid)) return id;
            var value = ulong.Parse(guid.ToString("N").Substring(17), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            const string alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
            var chars = new char[12];
            for (var index = chars.Length - 1; index >= 0; index--) { chars[index] = alphabet[(int)(value & 31)]; value >>= 5; }
            return new string(chars);
        }
        /// <summary>
        /// Every filter must pass. Date bounds compare calendar days inclusively and reject records
        /// with no date, an empty method or type means any, and a total must match exactly. The
        /// trimmed keyword must then appear, ignoring case in the current culture, in the number,
        /// id, customer, buyer id or any item name; a blank keyword matches all.
        /// </summary>
        public bool Matches(DateTime? from, DateTime? to, string method, string type, string keyword, long? total, bool myKasih)
        {
            if ((from.HasValue && (!Date.HasValue || Date.Value.Date < from.Value.Date))
                || (to.HasValue && (!Date.HasValue || Date.Value.Date > to.Value.Date))
                || method != "" && !string.Equals(Method, method, StringComparison.OrdinalIgnoreCase)
                || type != "" && Type != type || total.HasValue && Total != total.Value || myKasih && !HasMyKasihItems) return false;
            var term = keyword.Trim();
            return term.Length == 0 || Includes(Number, term) || Includes(Id, term) || Includes(Customer, term)
                || Includes((string)body["buyerId"], term) || Items.Any(item => Includes((string)item["name"], term));
        }
        /// <summary>
        /// A plain-text receipt: the store name and non-blank shop lines, then sale details, two
        /// lines per item and the totals block, with empty strings as separators.
        /// </summary>
        public string[] ReceiptLines(JObject shop, Func<string, string> translate, Func<long, string> money, CultureInfo culture = null)
        {
            var lines = new List<string> { Label((string)shop["store_name"], translate("receipt")) };
            foreach (var key in new[] { "registration_no", "address1", "address2", "phone" })
                if (!string.IsNullOrWhiteSpace((string)shop[key])) lines.Add((string)shop[key]);
            string Line(string key, string value) { return translate(key) + " · " + value; }
            lines.Add("");
            lines.Add(Line("receiptNumber", Number));
            if (Voided) lines.Add(translate("voided"));
            lines.Add(Line("saleDate", Date?.ToString("g", culture) ?? "—"));
            lines.Add(Line("customer", Label(Customer, translate("saleWalkIn"))));
            if (Record["actor"] != null) lines.Add(Line("saleCashier", "#" + Record["actor"]));
            lines.Add(Line("saleType", translate(Type)));
            if (!string.IsNullOrWhiteSpace(Method)) lines.Add(Line("paymentMethod", translate(Method)));
            lines.Add("");
            foreach (var item in Items)
            {
                var quantity = SaleAmounts.QuantityText(item, culture);
                lines.Add(Label((string)item["name"], "—"));
                lines.Add(quantity + " × " + money((long)item["price"]) + " = " + money(LineTotal(item)));
            }
            lines.Add("");
            lines.Add(Line("lineTotal", money(Subtotal)));
            // Optional amounts appear only when the body has them; a null loyaltyPoints compares
            // false against 0 and is skipped.
            if (body["rounding"] != null) lines.Add(Line("rounding", money((long)body["rounding"])));
            lines.Add(Line("saleTotal", money(Total)));
            if (body["tendered"] != null) lines.Add(Line("receiptCashReceived", money((long)body["tendered"])));
            if (body["change"] != null) lines.Add(Line("changeDue", money((long)body["change"])));
            if ((long?)body["loyaltyPoints"] > 0) lines.Add(Line("loyaltyEarned", ((long)body["loyaltyPoints"]).ToString()));
            return lines.ToArray();
        }
        /// <summary>
        /// productVersion looks up a product version record by id and may return null, in which
        /// case the line's own or fallback values are used.
        /// </summary>
        public SalesReceipt Receipt(JObject shop, Func<string, string> translate, Func<long, string> money,
            CultureInfo culture, Func<string, JObject> productVersion)
        {
            var header = StoreHeader(shop, translate, "receipt");
            var details = new List<(string Label, string Value)>
            {
                (translate("receiptNumber"), Number), (translate("saleDate"), Date?.ToString("g", culture) ?? "—"),
                (translate("customer"), Label(Customer, translate("saleWalkIn"))), (translate("saleType"), translate(Type)) };
            // Inserted at index 3, so the cashier sits just before the sale type.
            if (Record["actor"] != null) details.Insert(3, (translate("saleCashier"), "#" + Record["actor"]));
            if (!string.IsNullOrWhiteSpace(Method)) details.Add((translate("paymentMethod"), translate(Method)));
            if (Voided) details.Add((translate("stockRecordStatus"), translate("inactiveRecord")));
            var items = Items.Select(item =>
            {
                // The normal price is what was charged. The published price comes from the line's
                // retail or wholesale field, else from the product version, else from the charged
                // price. The discount is published minus charged and never below zero, so
                // published 550 and charged 500 print 5.50, 0.50 and 5.00.
                var normal = (long)item["price"];
                var version = productVersion((string)item["version"])?["body"];
                var value = (long?)item[Wholesale ? "wholesale" : "retail"];
                var published = value ?? ((long?)version?[Wholesale ? "wholesale" : "retail"]).GetValueOrDefault(normal);
                var barcode = Label((string)item["barcode"], (string)version?["barcode"] ?? "");
                var quantity = SaleAmounts.QuantityText(item, culture);
                return new[] { Label((string)item["name"], "—"), barcode, quantity,
                    (published / 100m).ToString("0.00", culture), (Math.Max(0, published - normal) / 100m).ToString("0.00", culture),
                    (normal / 100m).ToString("0.00", culture), (LineTotal(item) / 100m).ToString("0.00", culture) };
            }).ToArray();
            var totals = new List<(string Label, string Value)> { (translate("lineTotal"), money(Subtotal)) };
            if (body["rounding"] != null) totals.Add((translate("rounding"), money((long)body["rounding"])));
            // Records the index of the sale total before the optional tendered, change and loyalty
            // rows are appended.
            totals.Add((translate("saleTotal"), money(Total))); var emphasized = totals.Count - 1;
            if (body["tendered"] != null) totals.Add((translate("receiptCashReceived"), money((long)body["tendered"])));
            if (body["change"] != null) totals.Add((translate("changeDue"), money((long)body["change"])));
            if ((long?)body["loyaltyPoints"] > 0) totals.Add((translate("loyaltyEarned"), ((long)body["loyaltyPoints"]).ToString(culture)));
            return new SalesReceipt(header, details.ToArray(), items, totals.ToArray(), emphasized,
                new[] { "productName", "barcode", "lineQty", "receiptNormal", "receiptDiscount", "receiptNet", "receiptLineTotal" }.Select(translate).ToArray(),
                translate("receipt"), string.Format(culture, translate("receiptThanks"), header[0]));
        }
        /// <summary>
        /// Builds the name or translated fallback, then registration, addresses and a labelled
        /// phone, dropping blank entries, so the array length varies.
        /// </summary>
        public static string[] StoreHeader(JObject shop, Func<string, string> text, string fallback)
        {
            return new[] { Label((string)shop["store_name"], text(fallback)), (string)shop["registration_no"], (string)shop["address1"],
                (string)shop["address2"], string.IsNullOrWhiteSpace((string)shop["phone"]) ? null : text("phone") + " · " + (string)shop["phone"] }
                .Where(line => !string.IsNullOrWhiteSpace(line)).ToArray();
        }
        /// <summary>
        /// Takes the line's own barcode, else the product version's, else empty, which is the same
        /// rule Receipt applies per item.
        /// </summary>
        public static string ItemBarcode(JToken item, Func<string, JObject> productVersion)
        {
            var version = productVersion((string)item["version"])?["body"];
            return Label((string)item["barcode"], (string)version?["barcode"] ?? "");
        }
        private static string Label(string value, string fallback) { return !string.IsNullOrWhiteSpace(value) ? value : fallback; }
        private static bool Includes(string value, string term) { return (value ?? "").IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0; }
        /// <summary>
        /// qty is in thousandths, so the product is divided by 1000 after adding 500 to round
        /// halves up: 1500 × 333 + 500 = 500000, and 500000 / 1000 = 500.
        /// </summary>
        private static long LineTotal(JToken item) { return ((long)item["qty"] * (long)item["price"] + 500) / 1000; }
    }

    /// <summary>
    /// A delivery note for one sale: numbered items with barcode and quantity but no prices, the
    /// recipient details typed on the delivery-note page, and two signature lines.
    /// </summary>
    internal static class DeliveryOrder
    {
        public static string Number(SalesInvoiceRecord invoice) { return "DO-" + invoice.Number; }
        /// <summary>
        /// details holds recipient, address, contact, note and a yyyy-MM-dd date, each possibly
        /// empty; blank ones are left out except the recipient.
        /// </summary>
        public static SalesReceipt Document(SalesInvoiceRecord invoice, JObject shop, JObject details, Func<string, string> translate,
            CultureInfo culture, Func<string, JObject> productVersion)
        {
            var info = new List<(string Label, string Value)> { (translate("deliveryNumber"), Number(invoice)), (translate("deliverySource"), invoice.Number) };
            if (DateTime.TryParseExact((string)details["date"], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                info.Add((translate("deliveryDateLabel"), date.ToString("d", culture)));
            info.Add((translate("deliveryRecipient"), (string)details["recipient"]));
            foreach (var (key, label) in new[] { ("address", "deliveryAddress"), ("contact", "contact"), ("note", "deliveryNote") })
                if (!string.IsNullOrWhiteSpace((string)details[key])) info.Add((translate(label), (string)details[key]));
            var items = invoice.Items.Select((item, index) => new[] { (index + 1).ToString(culture),
                string.IsNullOrWhiteSpace((string)item["name"]) ? "—" : (string)item["name"],
                SalesInvoiceRecord.ItemBarcode(item, productVersion), SaleAmounts.QuantityText(item, culture) }).ToArray();
            return new SalesReceipt(SalesInvoiceRecord.StoreHeader(shop, translate, "deliveryOrder"), info.ToArray(), items,
                new (string, string)[0], -1, new[] { "deliveryLine", "productName", "barcode", "deliveryQty" }.Select(translate).ToArray(),
                translate("deliveryOrder"), null, new[] { translate("deliveryPrepared"), translate("deliveryReceived") });
        }
    }
}
