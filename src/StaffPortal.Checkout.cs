/*
 * Handles the staff window's checkout input: key, button and row events each hand a named or
 * per-row delegate to portal.RunAction rather than doing the work inline. CompleteSale reads and
 * changes the nested class's shared cart state (lines, customer, products, quotation, wholesale,
 * draftKey) in a fixed order. It checks permissions, revalidates the cart and customer, optionally
 * syncs the register and then asks for payment. The sale is saved before the drawer, display and
 * printing steps, so those steps can fail without undoing the record. The register captured at the
 * start is compared after every await and dialog, and a changed or closed register ends the
 * checkout quietly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace RenteRo.External
{
    public partial class StaffPortal : Window, IComponentConnector
    {
        private sealed partial class SaleScreen
        {
            internal async void OnProductAction()
            {
                // Hands the named screen method to RunAction, as the other handlers do.
                await portal.RunAction(AddClickedScreen);
            }

            internal async void OnCodeKeyDown(KeyEventArgs e)
            {
                if (e.Key != Key.Return)
                {
                    return;
                }
                // Enter is marked handled before the checks below, so ignored presses are still
                // swallowed rather than reaching other handlers.
                e.Handled = true;
                // Auto-repeated Enter is ignored so that holding the key cannot submit again and
                // again; an empty code with nothing picked gives nothing to act on.
                if (e.IsRepeat || (string.IsNullOrWhiteSpace(code.Text) && pick() == null))
                {
                    return;
                }
                await portal.RunAction(AddKeyScreen);
            }

            internal async void OnCartAction()
            {
                await portal.RunAction(ClearCartScreen);
            }

            internal async void OnRowButtonClick(RoutedEventArgs e)
            {
                // Each click gets its own SaleRowClick, so the row captured for the queued action cannot be
                // overwritten by a later click.
                SaleRowClick rowState = new SaleRowClick();
                rowState.screen = this;
                Button button = e.OriginalSource as Button;
                if (button == null)
                {
                    return;
                }
                rowState.row = button.DataContext as SaleRow;
                if (rowState.row == null)
                {
                    return;
                }
                e.Handled = true;
                // Only the tag "delete" takes the RemoveRow path; any other tag, including none, goes
                // to EditRow.
                if ((string)button.Tag == "delete")
                {
                    await portal.RunAction(() => rowState.RemoveRow(rowState.row));
                }
                else
                {
                    await portal.RunAction(() => rowState.EditRow(rowState.row));
                }
            }

            internal async Task CompleteSale()
            {
                CheckoutChecks state = new CheckoutChecks();
                state.screen = this;
                // Permissions are checked here and again just before saving, so the save is gated
                // by the state at that moment and not only at the start.
                portal.RequirePermission("cashiering");
                if (lines.Any(line => ((bool?)line["manualPrice"]).GetValueOrDefault()))
                {
                    portal.RequirePermission("cashierPrice");
                }
                state.current = portal.register;
                if (quotation != null && customer == null)
                {
                    throw new PortalError("invalid_quotation_customer");
                }
                if (!portal.saleManualPriceSupported && lines.Any(line => ((bool?)line["manualPrice"]).GetValueOrDefault()))
                {
                    throw new PortalError("saleManualPriceUnavailable");
                }
                RefreshProducts();
                // A missing "enabled" value counts as enabled, because null != false holds. Keys
                // compare ordinally, and a duplicate product id makes ToDictionary throw.
                state.activeProducts = products
                    .Where(row => (bool?)StaffPortal.Body(row)["enabled"] != false)
                    .ToDictionary(row => StaffPortal.Id(row), row => SaleAmounts.IsWeighed(StaffPortal.Body(row)), StringComparer.Ordinal);
                if (lines.Any(new Func<JToken, bool>(state.IsRetiredProduct)))
                {
                    setReady();
                    throw new PortalError("saleCartInactiveProduct");
                }
                if (lines.Any(new Func<JToken, bool>(state.WeighingChanged)))
                {
                    setReady();
                    throw new PortalError("saleUnitChanged");
                }
                if (customer != null)
                {
                    // Records are matched by StaffPortal.Id, and then the raw "id" fields are
                    // compared. A missing match gives null, which differs from the current id, so
                    // the customer is cleared and the sale is refused.
                    JObject found = state.current.Records(new string[] { "customer" })
                        .FirstOrDefault(CustomerStillEnabled);
                    if ((string)found?["id"] != (string)customer["id"])
                    {
                        customer = found;
                        PriceLines(customer, false);
                        redraw();
                        if (customer == null)
                        {
                            setReady();
                            throw new PortalError("saleCustomerInactive");
                        }
                    }
                }
                // Runs for every checkout, whether or not the customer record was replaced above.
                PriceLines(customer, true);
                redraw();
                if (portal.customerPricingSupported && customer != null)
                {
                    // Only lines without a manual price take part, and each rule id is listed once
                    // however many lines share it.
                    string[] ruleIds = lines
                        .Where(line => !((bool?)line["manualPrice"]).GetValueOrDefault())
                        .Select(CustomerPriceFor)
                        .Where(new Func<JObject, bool>(state.IsSyncPending))
                        .Select(rule => (string)rule["id"])
                        .Distinct()
                        .ToArray();
                    if (ruleIds.Length != 0)
                    {
                        // Syncing awaits, so the register or window may have changed meanwhile; in
                        // that case the checkout stops without an error.
                        await portal.SyncRegister();
                        if (state.current != portal.register || portal.closed)
                        {
                            return;
                        }
                        if (ruleIds.Any(new Func<string, bool>(state.IsUnsynced)))
                        {
                            throw new PortalError("customerPriceNeedsSync");
                        }
                        RefreshProducts();
                        // Products and the customer are checked again after the sync. Unlike the
                        // lookup above, the customer is always reloaded here.
                        if (lines.Any(ProductUnavailable))
                        {
                            throw new PortalError("saleCartInactiveProduct");
                        }
                        customer = state.current.Records(new string[] { "customer" })
                            .FirstOrDefault(CustomerStillListed);
                        PriceLines(customer, false);
                        if (customer == null)
                        {
                            redraw();
                            throw new PortalError("saleCustomerInactive");
                        }
                        redraw();
                        if (lines.Any(line => ((bool?)line["customerPricePending"]).GetValueOrDefault()))
                        {
                            throw new PortalError("customerPriceReview");
                        }
                    }
                }
                JObject party = customer;
                long amount = total();
                // An empty cart or a total above MaximumCountedCash is refused before any payment
                // dialog opens.
                if (lines.Count == 0 || amount > MaximumCountedCash)
                {
                    throw new PortalError("invalid");
                }
                state.policy = portal.loyaltySupported ? state.current.LatestPublished("loyaltyPolicy") : null;
                state.isMember = party != null && ((bool?)StaffPortal.Body(party)["member"]).GetValueOrDefault();
                // The points function goes to the dialog only when a loyalty policy exists and the
                // customer is a member; otherwise the dialog gets null.
                SalePaymentChoice choice = portal.ConfirmSalePayment(amount, party, state.policy != null && state.isMember ? new Func<string, long>(state.EarnedPoints) : null);
                // A null choice means the dialog was cancelled; a changed or closed register also
                // abandons the sale without saving.
                if (choice == null || state.current != portal.register || portal.closed)
                {
                    setReady();
                    return;
                }
                string method = choice.Method;
                JObject sale = new JObject();
                sale["party"] = StaffPortal.Id(party);
                sale["partyName"] = (party == null) ? "" : StaffPortal.RecordName(party);
                // buyerId is filled only when a customer is set and at least one line has book
                // "mykBook"; otherwise it is an empty string.
                sale["buyerId"] = (party == null || !lines.Any(l => (string)l["book"] == "mykBook")) ? "" : (string)StaffPortal.Body(party)["buyerId"];
                sale["method"] = method;
                sale["wholesale"] = wholesale;
                // Lines are deep-cloned so that clearing the cart after saving leaves the saved
                // sale intact.
                sale["lines"] = lines.DeepClone();
                sale["total"] = choice.Total;
                if (party != null)
                {
                    sale["customerVersion"] = party["id"];
                }
                if (quotation != null)
                {
                    sale["quotation"] = StaffPortal.Id(quotation);
                }
                // Points are stored only when positive, together with the policy id they were
                // computed under.
                long points = state.EarnedPoints(method);
                if (points > 0L)
                {
                    sale["loyaltyPolicy"] = state.policy["id"];
                    sale["loyaltyPoints"] = points;
                }
                if (method == "cash")
                {
                    // Example: amount 1047 rounded to a choice.Total of 1050 gives rounding 3;
                    // with 2000 tendered, change is 950.
                    sale["rounding"] = choice.Total - amount;
                    sale["tendered"] = choice.Tendered;
                    sale["change"] = choice.Tendered - choice.Total;
                }
                portal.RequirePermission("cashiering");
                if (lines.Any(line => ((bool?)line["manualPrice"]).GetValueOrDefault()))
                {
                    portal.RequirePermission("cashierPrice");
                }
                // Saving happens before the cart is reset, so a failed save leaves the lines and
                // customer in place.
                JObject saved = state.current.Save("sale", sale, null, draftKey);
                lines.Clear();
                // With a quotation, the customer is kept so that checkout can continue in the
                // finally block below.
                if (quotation == null)
                {
                    customer = null;
                    code.Clear();
                    productBox.SelectedIndex = 0;
                    quantity.Text = "1";
                    redraw();
                }
                // lines is already empty here, so the display shows the paid total with no items;
                // change is passed only for cash.
                portal.UpdateDisplay(
                    lines,
                    choice.Total,
                    wholesale,
                    (party == null) ? portal.T("saleWalkIn") : StaffPortal.RecordName(party),
                    (method == "cash") ? choice.Tendered - choice.Total : (long?)null);
                // The finally block runs even when opening the drawer or printing throws, so the
                // window still moves on after a sale that was already saved.
                try
                {
                    if (method == "cash")
                    {
                        await portal.OpenSaleDrawer();
                    }
                    // Printing is skipped when the customer chose saleNoPrint or when the register
                    // changed or closed during the drawer await.
                    if (choice.Paper != "saleNoPrint" && state.current == portal.register && !portal.closed)
                    {
                        portal.PrintSalesReceipts(new SalesReceipt[]
                        {
                            portal.RenderableReceipt(new SalesInvoiceRecord(saved), (JObject)portal.shop, state.current)
                        }, choice.Paper == "print58", 58.0, null);
                    }
                }
                finally
                {
                    // A quotation checkout reopens the sale cart with continuingCheckout set; any
                    // other checkout calls setReady.
                    if (quotation != null && state.current == portal.register && !portal.closed)
                    {
                        continuingCheckout = true;
                        portal.SaleCart(wholesale);
                    }
                    else
                    {
                        setReady();
                    }
                }
            }

            internal async void OnCompleteClick()
            {
                // Hands complete to RunAction, as the other handlers do with their delegates.
                await portal.RunAction(complete);
            }
        }
    }
}
