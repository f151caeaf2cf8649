/*
 * Handles the staff window's checkout input: key, button and row events each hand a cached or
 * per-row delegate to awe.RunAction rather than doing the work inline. CompleteSale reads and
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
        private sealed partial class cv
        {
            private async void OnProductAction()
            {
                // The delegate is created on first use and cached in awn, so every click passes
                // the same instance to RunAction.
                await awe.RunAction(awn ?? (awn = azb));
            }

            private async void OnCodeKeyDown(KeyEventArgs e)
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
                await awe.RunAction(awo ?? (awo = azd));
            }

            private async void OnCartAction()
            {
                await awe.RunAction(awq ?? (awq = azg));
            }

            private async void OnRowButtonClick(RoutedEventArgs e)
            {
                // Each click gets its own dj, so the row captured for the queued action cannot be
                // overwritten by a later click.
                dj rowState = new dj();
                rowState.bap = this;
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
                // Only the tag "delete" takes the bas path; any other tag, including none, goes to
                // bau.
                if ((string)button.Tag == "delete")
                {
                    await awe.RunAction(new Func<Task>(rowState.bas));
                }
                else
                {
                    await awe.RunAction(new Func<Task>(rowState.bau));
                }
            }

            private async Task CompleteSale()
            {
                dk state = new dk();
                state.baw = this;
                // Permissions are checked here and again just before saving, so the save is gated
                // by the state at that moment and not only at the start.
                awe.RequirePermission("cashiering");
                if (lines.Any(line => ((bool?)line["manualPrice"]).GetValueOrDefault()))
                {
                    awe.RequirePermission("cashierPrice");
                }
                state.current = awe.register;
                if (quotation != null && customer == null)
                {
                    throw new PortalError("invalid_quotation_customer");
                }
                if (!awe.saleManualPriceSupported && lines.Any(line => ((bool?)line["manualPrice"]).GetValueOrDefault()))
                {
                    throw new PortalError("saleManualPriceUnavailable");
                }
                axc();
                // A missing "enabled" value counts as enabled, because null != false holds. Keys
                // compare ordinally, and a duplicate product id makes ToDictionary throw.
                state.activeProducts = products
                    .Where(row => (bool?)StaffPortal.Body(row)["enabled"] != false)
                    .ToDictionary(row => StaffPortal.Id(row), row => SaleAmounts.IsWeighed(StaffPortal.Body(row)), StringComparer.Ordinal);
                if (lines.Any(new Func<JToken, bool>(state.bax)))
                {
                    axg();
                    throw new PortalError("saleCartInactiveProduct");
                }
                if (lines.Any(new Func<JToken, bool>(state.bay)))
                {
                    axg();
                    throw new PortalError("saleUnitChanged");
                }
                if (customer != null)
                {
                    // Records are matched by StaffPortal.Id, and then the raw "id" fields are
                    // compared. A missing match gives null, which differs from the current id, so
                    // the customer is cleared and the sale is refused.
                    JObject found = state.current.Records(new string[] { "customer" })
                        .FirstOrDefault(row => StaffPortal.Id(row) == StaffPortal.Id(customer) && (bool?)StaffPortal.Body(row)["enabled"] != false);
                    if ((string)found?["id"] != (string)customer["id"])
                    {
                        customer = found;
                        axa(customer, false);
                        redraw();
                        if (customer == null)
                        {
                            axg();
                            throw new PortalError("saleCustomerInactive");
                        }
                    }
                }
                // Runs for every checkout, whether or not the customer record was replaced above.
                axa(customer, true);
                redraw();
                if (awe.customerPricingSupported && customer != null)
                {
                    // Only lines without a manual price take part, and each rule id is listed once
                    // however many lines share it.
                    string[] ruleIds = lines
                        .Where(line => !((bool?)line["manualPrice"]).GetValueOrDefault())
                        .Select(aws ?? (aws = azm))
                        .Where(new Func<JObject, bool>(state.baz))
                        .Select(rule => (string)rule["id"])
                        .Distinct()
                        .ToArray();
                    if (ruleIds.Length != 0)
                    {
                        // Syncing awaits, so the register or window may have changed meanwhile; in
                        // that case the checkout stops without an error.
                        await awe.SyncRegister();
                        if (state.current != awe.register || awe.closed)
                        {
                            return;
                        }
                        if (ruleIds.Any(new Func<string, bool>(state.bba)))
                        {
                            throw new PortalError("customerPriceNeedsSync");
                        }
                        axc();
                        // Products and the customer are checked again after the sync. Unlike the
                        // lookup above, the customer is always reloaded here.
                        if (lines.Any(line => !products.Any(row => StaffPortal.Id(row) == (string)line["product"] && (bool?)StaffPortal.Body(row)["enabled"] != false)))
                        {
                            throw new PortalError("saleCartInactiveProduct");
                        }
                        customer = state.current.Records(new string[] { "customer" })
                            .FirstOrDefault(row => StaffPortal.Id(row) == StaffPortal.Id(customer) && (bool?)StaffPortal.Body(row)["enabled"] != false);
                        axa(customer, false);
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
                state.policy = awe.loyaltySupported ? state.current.LatestPublished("loyaltyPolicy") : null;
                state.isMember = party != null && ((bool?)StaffPortal.Body(party)["member"]).GetValueOrDefault();
                // The points function goes to the dialog only when a loyalty policy exists and the
                // customer is a member; otherwise the dialog gets null.
                SalePaymentChoice choice = awe.ConfirmSalePayment(amount, party, state.policy != null && state.isMember ? new Func<string, long>(state.bbb) : null);
                // A null choice means the dialog was cancelled; a changed or closed register also
                // abandons the sale without saving.
                if (choice == null || state.current != awe.register || awe.closed)
                {
                    axg();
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
                long points = state.bbb(method);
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
                awe.RequirePermission("cashiering");
                if (lines.Any(line => ((bool?)line["manualPrice"]).GetValueOrDefault()))
                {
                    awe.RequirePermission("cashierPrice");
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
                awe.UpdateDisplay(
                    lines,
                    choice.Total,
                    wholesale,
                    (party == null) ? awe.T("saleWalkIn") : StaffPortal.RecordName(party),
                    (method == "cash") ? choice.Tendered - choice.Total : (long?)null);
                // The finally block runs even when opening the drawer or printing throws, so the
                // window still moves on after a sale that was already saved.
                try
                {
                    if (method == "cash")
                    {
                        await awe.OpenSaleDrawer();
                    }
                    // Printing is skipped when the customer chose saleNoPrint or when the register
                    // changed or closed during the drawer await.
                    if (choice.Paper != "saleNoPrint" && state.current == awe.register && !awe.closed)
                    {
                        awe.PrintSalesReceipts(new SalesReceipt[]
                        {
                            awe.RenderableReceipt(new SalesInvoiceRecord(saved), (JObject)awe.shop, state.current)
                        }, choice.Paper == "print58", 58.0, null);
                    }
                }
                finally
                {
                    // A quotation checkout reopens the sale cart with continuingCheckout set; any
                    // other checkout calls axg.
                    if (quotation != null && state.current == awe.register && !awe.closed)
                    {
                        continuingCheckout = true;
                        awe.SaleCart(wholesale);
                    }
                    else
                    {
                        axg();
                    }
                }
            }

            private async void OnCompleteClick()
            {
                // Hands complete to RunAction, as the other handlers do with their delegates.
                await awe.RunAction(complete);
            }
        }
    }
}
