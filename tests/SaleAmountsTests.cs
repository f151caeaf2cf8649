/*
 * Checks the sale arithmetic and the loyalty points. Money is in sen and quantities are in
 * thousandths of a unit, so 1000 is one whole unit. AddLine returns the index of the line an item
 * lands on, and Loyalty reads a policy record together with the sale lines.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;
using RenteRo.External;
using Xunit;

namespace RenteRo.Tests
{
    public class SaleAmountsTests
    {
        /// <summary>
        /// Every line built here has the same version; only the product, quantity, price and unit
        /// vary.
        /// </summary>
        static JObject Line(string product, long qty, long price, string unit = null) =>
            new JObject { ["product"] = product, ["version"] = "v1", ["qty"] = qty, ["price"] = price, ["saleUnit"] = unit };

        [Fact]
        public void CashTotalRoundsToTheNearestFiveSen()
        {
            // Two sen over goes down and three sen over goes up: 1002 becomes 1000, 1003 becomes
            // 1005, and 1008 becomes 1010.
            Assert.Equal(1000, SaleAmounts.CashTotal(1002));
            Assert.Equal(1005, SaleAmounts.CashTotal(1003));
            Assert.Equal(1005, SaleAmounts.CashTotal(1007));
            Assert.Equal(1010, SaleAmounts.CashTotal(1008));
        }

        [Fact]
        public void QuantityTextShowsThousandthsAndKilograms()
        {
            // 1500 thousandths with the unit kg print as 1.5 kg, and a whole 3000 with no unit
            // prints as 3.
            Assert.Equal("1.5 kg", SaleAmounts.QuantityText(Line("a", 1500, 100, "kg"), CultureInfo.InvariantCulture));
            Assert.Equal("3", SaleAmounts.QuantityText(Line("a", 3000, 100), CultureInfo.InvariantCulture));
        }

        [Fact]
        public void AddLineMergesWholeUnitsOfTheSameProductAndPrice()
        {
            var lines = new JArray();
            Assert.Equal(0, SaleAmounts.AddLine(lines, Line("a", 1000, 250)));
            // A second whole-unit line of product a at 250 joins the first, giving 3000.
            Assert.Equal(0, SaleAmounts.AddLine(lines, Line("a", 2000, 250)));
            Assert.Equal(3000, (long)lines[0]["qty"]);
            // Another price, a weighed line or a part unit each stand alone.
            Assert.Equal(1, SaleAmounts.AddLine(lines, Line("a", 1000, 300)));
            Assert.Equal(2, SaleAmounts.AddLine(lines, Line("a", 1000, 250, "kg")));
            Assert.Equal(3, SaleAmounts.AddLine(lines, Line("a", 1500, 250)));
            // There are four lines: the merged a at 250, a at 300, the kg line and the part unit.
            Assert.Equal(4, lines.Count);
        }

        [Fact]
        public void AddLineRefusesTooLargeQuantitiesAndTooManyLines()
        {
            // The first line holds the largest whole-unit quantity not above MaxQuantity, so
            // merging one more unit would pass it.
            var lines = new JArray { Line("a", SaleAmounts.MaxQuantity / 1000 * 1000, 1) };
            Assert.Equal("invalid_amount", Assert.Throws<PortalError>(() => SaleAmounts.AddLine(lines, Line("a", 1000, 1))).Message);
            var full = new JArray();
            // One hundred lines fill the sale, so a line for a new product would be the 101st.
            for (var index = 0; index < 100; index++) full.Add(Line("p" + index, 1000, 1));
            Assert.Equal("invalid_lines", Assert.Throws<PortalError>(() => SaleAmounts.AddLine(full, Line("new", 1000, 1))).Message);
        }
    }

    public class LoyaltyTests
    {
        /// <summary>
        /// One point for every 100 sen spent, with wholesale sales excluded.
        /// </summary>
        static readonly JObject Policy = new JObject { ["body"] = new JObject { ["enabled"] = true, ["centsPerPoint"] = 100, ["includeWholesale"] = false } };
        static readonly JArray Lines = new JArray
        {
            new JObject { ["qty"] = 2000, ["price"] = 1250, ["earnsPoints"] = true },
            new JObject { ["qty"] = 1000, ["price"] = 9900, ["earnsPoints"] = false },
        };

        [Fact]
        public void EarnedCountsOnlyEligibleLinesOfAMember()
        {
            // Only the first line earns: 2000 × 1250 / 1000 = 2500 sen, which at 100 sen a point
            // gives 25.
            Assert.Equal(25, Loyalty.Earned(Policy, true, false, "cash", Lines));
        }

        [Fact]
        public void EarnedRefusesNonMembersDebtWholesaleAndADisabledPolicy()
        {
            Assert.Equal(0, Loyalty.Earned(Policy, false, false, "cash", Lines));
            Assert.Equal(0, Loyalty.Earned(Policy, true, false, "debt", Lines));
            // The third argument marks a wholesale sale, which this policy excludes.
            Assert.Equal(0, Loyalty.Earned(Policy, true, true, "cash", Lines));
            Assert.Equal(0, Loyalty.Earned(null, true, false, "cash", Lines));
            // Changing a clone keeps the shared Policy unchanged for the other tests.
            var off = (JObject)Policy.DeepClone(); off["body"]["enabled"] = false;
            Assert.Equal(0, Loyalty.Earned(off, true, false, "cash", Lines));
        }

        [Fact]
        public void BalanceAddsStoredPointsAndTheCustomersUnvoidedSales()
        {
            var customer = new JObject { ["entity"] = "c1", ["body"] = new JObject { ["memberPoints"] = 250 } };
            var sales = new[]
            {
                new JObject { ["body"] = new JObject { ["party"] = "c1", ["loyaltyPoints"] = 10 } },
                new JObject { ["body"] = new JObject { ["party"] = "c1", ["loyaltyPoints"] = 5, ["voided"] = true } },
                new JObject { ["body"] = new JObject { ["party"] = "c2", ["loyaltyPoints"] = 7 } },
            };
            // The 250 stored points count as 2.5, plus the 10 from c1's one unvoided sale; the
            // voided sale and c2's sale are left out.
            Assert.Equal(12.5m, Loyalty.Balance(customer, sales));
        }
    }
}
