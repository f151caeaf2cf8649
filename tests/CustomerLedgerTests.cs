/*
 * Checks a customer debt ledger built from stored register rows: debt sales, cash sales and debt
 * payments. Each test builds rows as JSON and passes them to CustomerLedger in mixed order with a
 * fixed clock. It then checks totals, per-receipt remaining amounts and statuses, monthly
 * balances, and the text naming what a payment went to. Cases cover oldest-first payment, recorded
 * allocations, month payments, credits and Malaysia-time conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using RenteRo.External;
using Xunit;

namespace RenteRo.Tests
{
    public sealed class CustomerLedgerTests
    {
        /// <summary>
        /// Fixed clock, so Today is repeatable: s3 falls at 09:00 Malaysia time on this same day,
        /// and Today equals its 1000.
        /// </summary>
        static readonly DateTime Now = new DateTime(2026, 3, 10, 12, 0, 0);

        // Rows as the register stores them: JObject.Parse turns body.at into a date token.
        static JObject Sale(string entity, string method, long total, string at) =>
            JObject.Parse(new JObject { ["id"] = "v-" + entity, ["entity"] = entity, ["kind"] = "sale", ["body"] = new JObject { ["method"] = method, ["total"] = total, ["at"] = at } }.ToString());

        /// <summary>
        /// Extra fields are merged into the body, so allocations or debtMonth sit beside method,
        /// total and at. Reparsing makes at a date token, as in Sale.
        /// </summary>
        static JObject Payment(string entity, long total, string at, JObject extra = null)
        {
            var body = new JObject { ["method"] = "cash", ["total"] = total, ["at"] = at };
            if (extra != null) body.Merge(extra);
            return JObject.Parse(new JObject { ["id"] = "v-" + entity, ["entity"] = entity, ["kind"] = "debtPayment", ["body"] = body }.ToString());
        }

        /// <summary>
        /// Each part becomes one saleId and amount entry in the allocations array read from the
        /// payment body.
        /// </summary>
        static JObject Allocations(params (string Sale, long Amount)[] parts) =>
            new JObject { ["allocations"] = new JArray(parts.Select(part => new JObject { ["saleId"] = part.Sale, ["amount"] = part.Amount })) };

        readonly JObject s1 = Sale("s1", "debt", 3000, "2026-01-05T02:00:00Z");
        readonly JObject s2 = Sale("s2", "debt", 2000, "2026-02-03T02:00:00Z");
        readonly JObject s3 = Sale("s3", "debt", 1000, "2026-03-10T01:00:00Z");
        readonly JObject c1 = Sale("c1", "cash", 700, "2026-02-04T02:00:00Z");
        /// <summary>
        /// Only debt sales get receipt numbers here; AppliedTo turns sale ids into these numbers.
        /// </summary>
        static readonly Dictionary<string, string> Numbers = new Dictionary<string, string> { ["s1"] = "R-s1", ["s2"] = "R-s2", ["s3"] = "R-s3" };

        [Fact]
        public void AnUnallocatedPaymentPaysTheOldestDebtsFirst()
        {
            var p1 = Payment("p1", 4000, "2026-03-01T02:00:00Z");
            // Rows are out of order on purpose: Debts must come back sorted by time, and the cash
            // sale c1 must be left out.
            var ledger = new CustomerLedger(new[] { s3, p1, s1, c1, s2 }, Now);
            Assert.Equal(new[] { "s1", "s2", "s3" }, ledger.Debts.Select(row => (string)row["entity"]));
            // Gross 3000+2000+1000 = 6000 and paid 4000 give a balance of 2000. The 4000 clears
            // s1's 3000, then puts 1000 on s2, leaving s2 and s3 each owing 1000.
            Assert.Equal((6000, 4000, 2000, 1000), (ledger.GrossDebt, ledger.Paid, ledger.Balance, ledger.Today));
            Assert.True(ledger.OpensDebt);
            Assert.Equal((0, "customerReceiptPaid"), (ledger.Remaining(s1), ledger.StockPaymentStatus(s1)));
            Assert.Equal((1000, "customerReceiptPartial"), (ledger.Remaining(s2), ledger.StockPaymentStatus(s2)));
            Assert.Equal("customerReceiptUnpaid", ledger.StockPaymentStatus(s3));
            // Each tuple is month, that month's debt, and what is still owed on it after payments.
            Assert.Equal(new[] { ("2026-01", 3000L, 0L), ("2026-02", 2000L, 1000L), ("2026-03", 1000L, 1000L) }, ledger.MonthlyBalances().ToArray());
            // s3 got nothing from the payment, so only s1 and s2 are named.
            Assert.Equal("R-s1, R-s2", ledger.AppliedTo(ledger.Payments.Single(), Numbers, month => month));
            Assert.Equal(0, ledger.Remaining(c1));
            // Sales count positive and payments negative.
            Assert.Equal((700, -4000), (CustomerLedger.Amount(c1), CustomerLedger.Amount(p1)));
            // Two debt sales of one second, listed newest first as Records() gives them: the older is paid first.
            var older = Sale("s4", "debt", 1000, "2026-03-10T01:00:00Z");
            var newer = Sale("s5", "debt", 1000, "2026-03-10T01:00:00Z");
            // Equal times: the later row in this list counts as older and is paid first.
            var sameSecond = new CustomerLedger(new[] { Payment("p2", 1000, "2026-03-10T02:00:00Z"), newer, older }, Now);
            Assert.Equal((0, 1000), (sameSecond.Remaining(older), sameSecond.Remaining(newer)));
        }

        [Fact]
        public void AllocationsApplyAsRecordedAndTheRestGoesToTheOldestDebt()
        {
            // 500 goes to s2 as recorded, and the other 2000 goes to s1, leaving 1000 on s1.
            var ledger = new CustomerLedger(new[] { s1, s2, Payment("p1", 2500, "2026-03-01T02:00:00Z", Allocations(("s2", 500))) }, Now);
            Assert.Equal(500, ledger.PaidFor("s2"));
            Assert.Equal(1000, ledger.Remaining(s1));
            Assert.Equal("R-s2, R-s1", ledger.AppliedTo(ledger.Payments.Single(), Numbers, month => month));
            // Paying one receipt twice leaves a credit on it; the other receipt stays owed.
            var twice = new CustomerLedger(new[] { s1, s2,
                Payment("p1", 2000, "2026-03-01T02:00:00Z", Allocations(("s2", 2000))),
                Payment("p2", 2000, "2026-03-02T02:00:00Z", Allocations(("s2", 2000))) }, Now);
            // s2 receives 4000 against 2000 and keeps a 2000 credit; nothing moves to s1, which
            // still owes 3000. Balance is 5000 - 4000 = 1000.
            Assert.Equal((0, 2000, 3000, 0), (twice.Remaining(s2), twice.Credit(s2), twice.Remaining(s1), twice.Credit(s1)));
            Assert.Equal(1000, twice.Balance);
            Assert.False(twice.OpensDebt);
            // An allocation to a receipt that is not a debt of this customer goes to the oldest debt.
            var stray = new CustomerLedger(new[] { s1, Payment("p1", 800, "2026-03-01T02:00:00Z", Allocations(("other", 800))) }, Now);
            // The id "other" is not a debt here, so the 800 lands on s1.
            Assert.Equal(800, stray.PaidFor("s1"));
        }

        [Fact]
        public void AMonthPaymentPaysThatMonthAndAnOverpaymentIsACredit()
        {
            // 2000 settles February's s2, and the leftover 500 goes to s1, so s1 owes 3000 - 500 =
            // 2500.
            var ledger = new CustomerLedger(new[] { s1, s2, Payment("p1", 2500, "2026-03-01T02:00:00Z", new JObject { ["debtMonth"] = "2026-02" }) }, Now);
            Assert.Equal((0, 2500), (ledger.Remaining(s2), ledger.Remaining(s1)));
            // For a month payment, AppliedTo shows the formatted month, not receipt numbers.
            Assert.Equal("Feb 2026", ledger.AppliedTo(ledger.Payments.Single(), Numbers, month => month == "2026-02" ? "Feb 2026" : month));
            // A payment with no debts gives a negative balance, no applied-to text and no monthly
            // rows.
            var prepaid = new CustomerLedger(new[] { Payment("p1", 500, "2026-03-01T02:00:00Z") }, Now);
            Assert.Equal((0, 500, -500), (prepaid.GrossDebt, prepaid.Paid, prepaid.Balance));
            Assert.Null(prepaid.AppliedTo(prepaid.Payments.Single(), Numbers, month => month));
            Assert.Empty(prepaid.MonthlyBalances());
        }

        [Fact]
        public void TimesAreShownInMalaysiaAndAllocationsAreReadFromThePaymentBody()
        {
            // 17:30 UTC plus eight hours is 01:30 the next day, crossing into February.
            Assert.Equal(new DateTime(2026, 2, 1, 1, 30, 0), CustomerLedger.MalaysiaTime(new DateTimeOffset(2026, 1, 31, 17, 30, 0, TimeSpan.Zero)));
            Assert.Equal(new DateTime(2026, 1, 5, 10, 0, 0), CustomerLedger.Time(s1));
            // A time with no offset is read as UTC, the same as the Z form.
            Assert.Equal(new DateTime(2026, 1, 5, 10, 0, 0), CustomerLedger.Time(new JObject { ["body"] = new JObject { ["at"] = "2026-01-05T02:00:00" } }));
            // The second argument chooses the body field; a date with no time gives midnight.
            Assert.Equal(new DateTime(2026, 2, 5), CustomerLedger.Time(new JObject { ["body"] = new JObject { ["validUntil"] = "2026-02-05" } }, "validUntil"));
            // A missing field gives DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, CustomerLedger.Time(new JObject { ["body"] = new JObject() }));
            Assert.Equal((0, 3000), (CustomerLedger.ReceiptGrossDebt(c1), CustomerLedger.ReceiptGrossDebt(s1)));
            // The entry without a saleId is dropped.
            Assert.Equal(new[] { ("s1", 300L) }, CustomerLedger.ReceiptAllocations(JObject.Parse("{\"allocations\":[{\"saleId\":\"s1\",\"amount\":300},{\"amount\":5}]}")).ToArray());
        }
    }
}
