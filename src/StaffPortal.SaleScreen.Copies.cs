/*
 * Second copies of sale-screen helpers from StaffPortal.SaleShortcutsAndInvoiceBrowser.cs, kept unchanged and out of the
 * build: IsProduct and ReviewLine (the PriceLines lambda, StaffPortal.SaleReturnDetailAndPricing.cs), ReadQuantity (the weight
 * validator in AddProduct, StaffPortal.SaleScreen.cs) and Apply (the EditLine submit lambda, StaffPortal.SaleScreen.cs).
 */
using System.Windows.Controls;
using Newtonsoft.Json.Linq;

namespace RenteRo.External {
    public partial class StaffPortal {
        private static bool IsProduct(JObject row, string productId) {
            return Id(row) == productId;
        }
        /// <summary>
        /// Passes null as the fourth argument of Catalog, so the review goes through the same path
        /// as an ordinary catalog lookup.
        /// </summary>
        private JObject ReviewLine(JObject line,
                JObject selectedCustomer, bool review) {
            return Catalog(line, selectedCustomer, review, null);
        }
        /// <summary>
        /// Stores the parsed quantity in the qty field and returns null on success. On a
        /// PortalError it returns the translated message instead, so the caller treats a non-null
        /// result as the error to show.
        /// </summary>
        private string ReadQuantity(string value) {
            try { qty = Units(value.Trim(), 1000, 1, 99999999); }
            catch (PortalError e) { return T(e.Message); }
            return null;
        }
        /// <summary>
        /// Checks both dialog fields and writes them into the cart line. It returns null on success
        /// or a translated error, and never changes the line when any check fails.
        /// </summary>
        private string Apply(TextBox qtyField, JObject line, TextBox priceField,
                long priorPrice) {
            // Tracks which field is being parsed, so the catch can focus and select the field that
            // failed.
            TextBox invalid = qtyField;
            try {
                long qty = ReadSaleQuantity(qtyField.Text,
                    (string)line["saleUnit"]);
                invalid = priceField;
                // The price is parsed with factor 100 and bounds 0 to 99999999. An empty or
                // out-of-range entry raises PortalError, which the catch turns into a message.
                long price = Units(priceField.Text, 100, 0, 99999999);
                // Keeping the prior price needs no permission. Any change needs both the
                // manual-price feature and the cashierPrice operation. The check runs before qty
                // is written, so a refused price leaves the quantity unchanged as well.
                if (price != priorPrice
                    && (!saleManualPriceSupported
                        || !CanOperate("cashierPrice")))
                    return T("role_required");
                line["qty"] = qty;
                // A changed price marks the line as manual and drops the customer-price keys, so a
                // customer price can no longer replace the typed one.
                if (price != priorPrice) {
                    line["price"] = price;
                    line["manualPrice"] = true;
                    line.Remove("customerPrice");
                    line.Remove("customerPricePending");
                }
                return null;
            } catch (PortalError error) {
                invalid.Focus();
                invalid.SelectAll();
                return T(error.Message);
            }
        }
    }
}
