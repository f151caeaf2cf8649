/*
 * A customer's account as the shop's own register records it, with the time helpers that
 * the screens share. Record times are stamped in UTC and shown in Malaysia time (UTC+8, no daylight
 * saving).
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RenteRo.External
{
    internal sealed class CustomerLedger
    {
        static readonly TimeSpan MalaysiaOffset = TimeSpan.FromHours(8);

        /// <summary>The wall-clock time in Malaysia at the given instant.</summary>
        public static DateTime MalaysiaTime(DateTimeOffset at) => at.ToOffset(MalaysiaOffset).DateTime;

        /// <summary>When a record was saved (its body's "at"), in Malaysia time.</summary>
        public static DateTime Time(JObject row) => Time(row, "at");

        /// <summary>
        /// A time or date field of a record's body in Malaysia time. The value may be a JSON date or
        /// a string; a string without an offset is read as UTC, and a plain "yyyy-MM-dd" day stays
        /// that day. A missing or unreadable value gives DateTime.MinValue.
        /// </summary>
        public static DateTime Time(JObject row, string key)
        {
            var value = (row?["body"] as JObject ?? row)?[key];
            if (value == null || value.Type == JTokenType.Null) return DateTime.MinValue;
            if (value.Type == JTokenType.Date)
            {
                if (((JValue)value).Value is DateTimeOffset offset) return MalaysiaTime(offset);
                var moment = (DateTime)value;
                return MalaysiaTime(moment.Kind == DateTimeKind.Local ? new DateTimeOffset(moment) : new DateTimeOffset(DateTime.SpecifyKind(moment, DateTimeKind.Utc)));
            }
            var text = (string)value;
            if (DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)) return day;
            return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed) ? MalaysiaTime(parsed) : DateTime.MinValue;
        }

        /// <summary>
        /// Builds the ledger from one customer's unvoided "sale" and "debtPayment" records (the
        /// caller filters by party and voided). Every list is in ledger order, oldest first.
        /// Payments are then tied to debt receipts: first, in payment order, the explicit
        /// allocations of a payment (applied as recorded, so a receipt may be overpaid, which is its
        /// Credit) and a payment for a debt month (to that month's receipts, oldest first, up to
        /// what each still owes); then whatever is left of every payment goes to the oldest
        /// receipts that still owe, in payment order. What still remains is a prepayment.
        /// </summary>
        public CustomerLedger(IEnumerable<JObject> transactions, DateTime now)
        {
            // Records() lists the newest first: reversed, rows of the same second keep the order
            // they were saved or synced in, oldest first.
            var rows = transactions.Reverse().OrderBy(row => Time(row)).ToList();
            Debts = rows.Where(row => Kind(row) == "sale" && Method(row) == "debt").ToList();
            CashPurchases = rows.Where(row => Kind(row) == "sale" && Method(row) != "debt").ToList();
            Payments = rows.Where(row => Kind(row) == "debtPayment").ToList();
            GrossDebt = Debts.Sum(ReceiptGrossDebt);
            Paid = Payments.Sum(Total);
            Today = Debts.Where(debt => Time(debt).Date == now.Date).Sum(ReceiptGrossDebt);
            var debtIds = new HashSet<string>(Debts.Select(EntityId));
            var left = new List<(JObject Payment, long Amount)>();
            foreach (var payment in Payments)
            {
                var body = (JObject)payment["body"];
                var rest = Total(payment);
                var month = (string)body["debtMonth"];
                foreach (var (saleId, amount) in ReceiptAllocations(body))
                {
                    if (!debtIds.Contains(saleId) || amount <= 0) continue;
                    Apply(payment, saleId, amount);
                    rest -= amount;
                }
                if (!string.IsNullOrEmpty(month))
                    rest = ApplyOldestFirst(payment, rest, Debts.Where(debt => Time(debt).ToString("yyyy-MM", CultureInfo.InvariantCulture) == month));
                if (rest > 0) left.Add((payment, rest));
            }
            foreach (var (payment, amount) in left) ApplyOldestFirst(payment, amount, Debts);
        }

        readonly Dictionary<string, long> paidFor = new Dictionary<string, long>();
        readonly Dictionary<JObject, List<string>> appliedTo = new Dictionary<JObject, List<string>>();

        void Apply(JObject payment, string saleId, long amount)
        {
            paidFor[saleId] = PaidFor(saleId) + amount;
            if (!appliedTo.TryGetValue(payment, out var receipts)) appliedTo[payment] = receipts = new List<string>();
            if (!receipts.Contains(saleId)) receipts.Add(saleId);
        }

        long ApplyOldestFirst(JObject payment, long amount, IEnumerable<JObject> debts)
        {
            foreach (var debt in debts)
            {
                if (amount <= 0) break;
                var part = Math.Min(amount, Remaining(debt));
                if (part <= 0) continue;
                Apply(payment, EntityId(debt), part);
                amount -= part;
            }
            return amount;
        }

        static string Kind(JObject row) => (string)row["kind"];
        static string EntityId(JObject row) => (string)row["entity"] ?? "";
        static string Method(JObject row) => (string)row["body"]?["method"];
        static long Total(JObject row) => ((long?)row["body"]?["total"]).GetValueOrDefault();

        /// <summary>Sales on debt, oldest first.</summary>
        public List<JObject> Debts { get; }
        /// <summary>Sales paid at once (any method but debt), oldest first.</summary>
        public List<JObject> CashPurchases { get; }
        /// <summary>Debt payments, oldest first.</summary>
        public List<JObject> Payments { get; }
        /// <summary>The total of every debt receipt.</summary>
        public long GrossDebt { get; }
        /// <summary>The total of every debt payment.</summary>
        public long Paid { get; }
        /// <summary>What the customer owes; below zero it is a credit.</summary>
        public long Balance => GrossDebt - Paid;
        /// <summary>The debt opened on the ledger's day (receipts on debt dated that day).</summary>
        public long Today { get; }
        /// <summary>True when a debt receipt was opened on the ledger's day.</summary>
        public bool OpensDebt => Today > 0;

        /// <summary>What the payments put toward one debt receipt (by its entity id).</summary>
        public long PaidFor(string saleId) => saleId != null && paidFor.TryGetValue(saleId, out var paid) ? paid : 0;

        /// <summary>What a receipt still owes, never below zero; always 0 for a cash purchase.</summary>
        public long Remaining(JObject sale) => Math.Max(0, ReceiptGrossDebt(sale) - PaidFor(EntityId(sale)));

        /// <summary>What was paid toward a receipt beyond its total.</summary>
        public long Credit(JObject sale) => Math.Max(0, PaidFor(EntityId(sale)) - ReceiptGrossDebt(sale));

        /// <summary>The receipt's status key: paid in full, unpaid or partially paid.</summary>
        public string StockPaymentStatus(JObject sale)
        {
            var remaining = Remaining(sale);
            return remaining == 0 ? "customerReceiptPaid" : remaining == ReceiptGrossDebt(sale) ? "customerReceiptUnpaid" : "customerReceiptPartial";
        }

        /// <summary>
        /// Where a payment went: the label of its debt month when it names one, else the numbers of
        /// the receipts it was applied to (from debtNumbers, by receipt id), or null when it applied
        /// to nothing (a prepayment).
        /// </summary>
        public string AppliedTo(JObject payment, Dictionary<string, string> debtNumbers, Func<string, string> monthLabel)
        {
            var month = (string)payment["body"]?["debtMonth"];
            if (!string.IsNullOrEmpty(month)) return monthLabel(month);
            if (!appliedTo.TryGetValue(payment, out var receipts) || receipts.Count == 0) return null;
            return string.Join(", ", receipts.Select(id => debtNumbers != null && debtNumbers.TryGetValue(id, out var number) ? number : SalesInvoiceRecord.DisplayNumber(null, id)));
        }

        /// <summary>
        /// One row per month ("yyyy-MM", oldest first) of debt receipts: their gross total and what
        /// they still owe.
        /// </summary>
        public IEnumerable<(string Month, long Gross, long Outstanding)> MonthlyBalances() =>
            Debts.GroupBy(debt => Time(debt).ToString("yyyy-MM", CultureInfo.InvariantCulture))
                .Select(month => (month.Key, month.Sum(ReceiptGrossDebt), month.Sum(Remaining)));

        /// <summary>The record's effect on the balance: a sale adds its total, a debt payment takes it off.</summary>
        public static long Amount(JObject row) => Kind(row) == "debtPayment" ? -Total(row) : Total(row);

        /// <summary>The debt a sale opens: its total when it went on debt, else 0.</summary>
        public static long ReceiptGrossDebt(JObject sale) => Kind(sale) == "sale" && Method(sale) == "debt" ? Total(sale) : 0;

        /// <summary>
        /// The receipts a debt payment's body names in "allocations" ([{saleId, amount}]), with the
        /// amount put toward each; none when the list is missing.
        /// </summary>
        public static IEnumerable<(string, long)> ReceiptAllocations(JObject body) =>
            (body?["allocations"] as JArray ?? new JArray()).OfType<JObject>()
                .Where(part => (string)part["saleId"] != null)
                .Select(part => ((string)part["saleId"], ((long?)part["amount"]).GetValueOrDefault()));
    }
}
