/*
 * Computes the points a sale earns from a JSON policy and the sale's lines, and a customer's
 * balance from stored points plus the points on that customer's unvoided sales.
 */
using System.Linq;
using Newtonsoft.Json.Linq;

namespace RenteRo.External;

internal static class Loyalty
{
  /// Whole points only: integer division floors the eligible spend per point,
  /// e.g. 14710 / 3000 = 4 points.
  internal static long PointsForSpend(long eligibleCents, long centsPerPoint) =>
    eligibleCents / centsPerPoint;

  public static long Earned(JObject policy, bool member, bool wholesale, string method, JArray lines)
  {
    JToken? body = policy?["body"];
    long rate = (long?)body?["centsPerPoint"] ?? 0;
    // Any failed gate returns zero, and rejecting rate <= 0 keeps the later division from dividing
    // by zero.
    if (!member || method == "debt" || (bool?)body?["enabled"] != true || rate <= 0 || (wholesale && (bool?)body?["includeWholesale"] != true))
      return 0;
    long eligible = lines.Where(line => (bool?)line["earnsPoints"] == true)
      .Sum(line => ((long)line["qty"] * (long)line["price"] + 500) / 1000);
    return PointsForSpend(eligible, rate);
  }

  public static decimal Balance(JObject customer, System.Collections.Generic.IEnumerable<JObject> sales)
  {
    string account = (string)customer["entity"]!;
    // Stored points are divided by 100 and sale points are not, so memberPoints 250 plus sales of
    // 4 and 3 gives 9.5.
    return ((long?)customer["body"]?["memberPoints"] ?? 0) / 100m + sales.Where(row => (string?)row["body"]?["party"] == account && (bool?)row["body"]?["voided"] != true)
      .Sum(row => (decimal)((long?)row["body"]?["loyaltyPoints"] ?? 0));
  }
}
