/*
 * Implements two nested helpers of the staff portal window. The sale-return detail helper confirms
 * each approve, reject or cancel choice with the user and checks that the stored record, register
 * and role still match. It then saves a copy of the return body with its new state and redraws the
 * detail or goes back. The sale screen helper prices cart lines from customer-specific rules that
 * may need cost review, and totals them in rounded thousandths. It reloads products only when the
 * register's record revision changes and hands keyboard focus back to the barcode box whenever the
 * window is active and no dialog is open.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using QRCoder;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using System.Web.UI;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Ink;
using System.Windows.Media.Effects;
using System.Windows.Markup;

namespace RenteRo.External
{
    public partial class StaffPortal:Window, System.Windows.Markup.IComponentConnector
    {
        private sealed partial class SaleReturnDetail
        {
            public StaffPortal portal;
            public RegisterStorage source;
            public JObject record;
            public JObject body;
            public bool ceo;
            public string resolution;
            public Action back;
            public FrameworkElement card;

            internal async Task SaveReturn(string stateAfter, string cancelReason = null)
            {
                // Re-reads the return from the register so the save is checked against stored data
                // rather than against the copy shown on screen.
                JObject latest = portal.ReturnRows(source, null).FirstOrDefault(row => Id(row) == Id(record));
                // Raises record_conflict if the portal closed, the register changed, the CEO role
                // changed since the detail opened, or the stored row is gone. A missing row gives
                // a null id, which does not match the record's id.
                if (portal.closed || portal.register != source || ceo != (portal.registerRole == "CEO")
                    || (string)latest?["id"] != (string)record["id"])
                    throw new PortalError("record_conflict");
                // Works on a deep clone so the displayed body is not changed if the save fails.
                JObject version = (JObject)body.DeepClone();
                version["state"] = stateAfter;
                if (cancelReason != null) version["cancelReason"] = cancelReason;
                await portal.SaveInvoiceOperation("saleReturn", version, record, back);
            }

            internal async Task RefreshDetails()
            {
                await portal.SyncRegister();
                // Stops if the user has moved on while syncing: another register, a closed portal,
                // or this card no longer sits in Fields.
                if (portal.register != source || portal.closed || !portal.Fields.Children.Contains((UIElement)card.Parent)) return;
                JObject latest = portal.ReturnRows(source, null).FirstOrDefault(row => Id(row) == Id(record));
                // Redraws with the fresh row, or goes back when the return no longer exists.
                if (latest != null) portal.SaleReturnDetails(latest, back);
                else back();
            }

            internal async Task ApproveReturn()
            {
                // The approval prompt is given the resolution and the return total. Declining
                // leaves the state untouched.
                if (!portal.ConfirmReturnApproval(resolution, (long)body["total"])) return;
                await SaveReturn("approved");
            }

            internal async Task RejectReturn()
            {
                if (!portal.ConfirmAction("rejectLoan", "saleReturnRejectConfirm", "rejectLoan", "cancel", "saleHistory", true)) return;
                await SaveReturn("rejected");
            }

            internal async Task CancelReturn()
            {
                // A CEO cancels the return outright, while other roles only file a cancel request.
                // The titles and help text follow the same split.
                DeskDialog dialog = new DeskDialog(portal, portal.darkPalette, portal.T(ceo ? "saleReturnCancel" : "saleReturnRequestCancel"), portal.T(ceo ? "saleReturnCancelConfirm" : "saleReturnCancelRequestHelp"), "saleHistory", portal.T("cancel"), 520);
                TextBox field = dialog.AddInput(portal.T("saleReturnCancelReason"), "", false);
                field.MaxLength = 400;
                dialog.FocusOnOpen(field, false);
                string note = null;
                // The submit check returns an error text to keep the dialog open on a blank
                // reason, or null to accept. The trimmed reason is kept in note for the save
                // below.
                dialog.SetFormSubmit(portal.T(ceo ? "saleReturnCancel" : "saleReturnRequestCancel"), () => {
                    note = field.Text.Trim();
                    return note.Length == 0 ? portal.T("invalid_reason") : null;
                });
                // A dismissed dialog saves nothing.
                if (!portal.ShowDeskDialog(dialog)) return;
                await SaveReturn(ceo ? "cancelled" : "cancelRequested", note);
            }

            internal async Task AcceptReturnCancel()
            {
                if (!portal.ConfirmAction("saleReturnApproveCancel", "saleReturnCancelConfirm", "approveLoan", "cancel", "saleHistory", true)) return;
                await SaveReturn("cancelled");
            }

            internal async Task RejectReturnCancel()
            {
                if (!portal.ConfirmAction("rejectLoan", "saleReturnRejectCancelConfirm", "rejectLoan", "cancel", "saleHistory", false)) return;
                // Turning down a cancel request puts the return back to approved.
                await SaveReturn("approved");
            }

            internal string VersionCaption(JObject version, string key)
            {
                // The "g" format gives short date and time in the display culture, followed by the
                // translated state text and the acting user's number.
                return CustomerLedger.Time(version).ToString("g", portal.DisplayCulture) + " · " + portal.T(key)
                    + " · " + portal.F("saleReturnRecordedBy", (long)version["actor"]);
            }

            internal string CancelReasonCaption(JObject step)
            {
                return portal.T("saleReturnCancelReason") + " · " + (string)step["cancelReason"];
            }
        }

        private sealed partial class SaleScreen
        {
            /// <summary>
            /// Cart lines. Each has qty and price, and LinesTotal treats qty as thousandths of a
            /// unit.
            /// </summary>
            public JArray lines;
            public string initialCustomer;
            public StaffPortal portal;
            public List<JObject> products;
            public bool wholesale;
            public ComboBox productBox;
            /// <summary>
            /// Record revision the products list was loaded at, so unchanged registers skip
            /// reloading.
            /// </summary>
            public long productRevision;
            public RegisterStorage saleRegister;
            public Func<JObject> pick;
            public TextBox code;
            public TextBox quantity;
            public Grid root;
            /// <summary>
            /// Kept as one delegate instance so the same handler can be removed from Activated on
            /// unload.
            /// </summary>
            public EventHandler resumeBarcode;
            public TextBlock backText;
            /// <summary>
            /// Quotation the sale was started from, or null for a sale opened from the dashboard.
            /// </summary>
            public JObject quotation;
            public TextBlock modeLabel;
            public TextBlock modeValue;
            public TextBlock cashierLabel;
            public TextBlock cashierValue;
            public string staffName;
            public TextBlock dateLabel;
            public TextBlock buyerLabel;
            public TextBlock buyerValue;
            public JObject customer;
            public TextBlock dateValue;
            public Action tick;
            public DispatcherTimer clock;
            public Button add;
            public Button customerAccount;
            public TextBox buyerIdBox;
            public TextBox memberBox;
            public GridViewColumn actions;
            public GridView grid;
            public TextBlock empty;
            public Button displayToggle;
            public bool continuingCheckout;
            public Button searchProduct;
            public Button clearCart;
            public Grid footer;
            public WrapPanel cartActions;
            public Border alert;
            public Func<long> total;
            public TextBlock alertText;
            public TextBlock mykCountLabel;
            public TextBlock mykAmountLabel;
            public TextBlock nonMykLabel;
            public TextBlock roundingLabel;
            public TextBlock totalCaption;
            public Button pay;
            public ListView list;
            public TextBlock totalLabel;
            public TextBlock mykCount;
            public TextBlock mykAmount;
            public TextBlock nonMyk;
            public TextBlock rounding;
            public Action showBuyer;
            public string draftKey;
            public TextBlock selectedName;
            public TextBlock selectedMath;
            public TextBlock selectedAmount;
            public Action showSelection;
            public Action redraw;
            public Action find;
            public Action addLine;
            public Action<int> remove;
            public Action<int> edit;
            public Func<Task> complete;
            public Border header;
            public Border scan;
            public Border party;
            public ScrollChangedEventHandler fit;
            public Action setBusy;
            public Action setReady;
            public Action readyForScan;
            public Action<JObject, bool> repriceFor;
            public Func<JObject, JObject, bool, JObject, JObject> priceLine;
            public Func<Task> leaveSale;
            public TextBlock quoteNumber;

            internal long LinesTotal()
            {
                // Each line is qty times price divided by 1000, with adding 500 rounding halves up
                // for positive amounts. For example, qty 1500 at price 333 gives 499500, plus 500
                // is 500000, which becomes 500.
                return lines.Sum(l => ((long)l["qty"] * (long)l["price"] + 500) / 1000);
            }

            internal bool IsInitialCustomer(JObject row)
            {
                // A missing enabled flag counts as enabled. Only an explicit false excludes the
                // customer.
                return Id(row) == initialCustomer && (bool?)Body(row)["enabled"] != false;
            }

            internal JObject PriceLine(JObject line, JObject selectedCustomer, bool review, JObject product = null)
            {
                // Manually priced lines are never repriced.
                if ((bool?)line["manualPrice"] == true) return (JObject)line.DeepClone();
                string productId = (string)line["product"];
                JObject price = portal.customerPricingSupported && selectedCustomer != null
                    ? portal.CustomerPrice(Id(selectedCustomer), productId) : null;
                JObject rule = price == null ? null : Body(price);
                string mode = (string)rule?["mode"];
                JObject current = product ?? products.FirstOrDefault(row => Id(row) == productId);
                // An unknown or disabled product, or a weighed/unweighed mismatch with the line,
                // keeps the line as it is, old price included.
                if (current == null || (bool?)Body(current)["enabled"] == false
                    || SaleAmounts.IsWeighed(line) != SaleAmounts.IsWeighed(Body(current)))
                    return (JObject)line.DeepClone();
                // Lines with a current or earlier customer price are rebuilt from the product, so
                // stale fields from that price are dropped. Other lines are copied.
                JObject priced = mode != null || line["customerPrice"] != null
                    ? NewLine(current, (long)line["qty"]) : (JObject)line.DeepClone();
                long listPrice = SalePrice(priced, wholesale, selectedCustomer);
                long cost = (long?)Body(current)["cost"] ?? 0;
                priced["price"] = listPrice;
                priced.Remove("customerPrice");
                priced.Remove("customerPricePending");
                // A fixed price set when cost was lower than it is now needs review. Without
                // review, the line keeps the list price and is flagged pending. With review, the
                // reviewed price record replaces the rule and its mode is read again.
                if (mode == "fixed" && cost > (long)rule["approvedCost"])
                {
                    if (!review)
                    {
                        priced["customerPricePending"] = true;
                        return priced;
                    }
                    price = portal.ReviewCustomerPrice(price, current, selectedCustomer, listPrice);
                    rule = Body(price);
                    mode = (string)rule["mode"];
                }
                if (mode == "fixed" || mode == "percent")
                {
                    long value = (long)rule["value"];
                    // Percent values are in hundredths of a percent over cost, rounded half up.
                    // For example, cost 1000 with value 2500 gives 12,505,000 / 10000, which is
                    // 1250.
                    long unit = mode == "fixed" ? value : (cost * (10000 + value) + 5000) / 10000;
                    if (unit > SaleAmounts.MaxUnitPrice) throw new PortalError("invalid_customer_price");
                    priced["price"] = unit;
                    // Records which customer price record set this line's price.
                    priced["customerPrice"] = price["id"];
                }
                return priced;
            }

            internal void PriceLines(JObject selectedCustomer, bool review)
            {
                // All lines are priced into an array before ReplaceAll, so an exception from any
                // line leaves the cart unchanged.
                JObject[] priced = lines.Cast<JObject>().Select(line => PriceLine(line, selectedCustomer, review)).ToArray();
                lines.ReplaceAll(priced);
            }

            internal JObject SelectedProduct()
            {
                // Null when nothing is selected or the item's Tag is not a JObject.
                return (productBox.SelectedItem as ComboBoxItem)?.Tag as JObject;
            }

            internal void RefreshProducts()
            {
                if (productRevision == saleRegister.RecordRevision) return;
                // The current pick is captured before reloading so PopulateSaleProducts can
                // restore the same product.
                string selected = Id(pick());
                products = saleRegister.Records(new[] { "product" });
                productRevision = saleRegister.RecordRevision;
                PopulateSaleProducts(productBox, products, selected);
            }

            internal void OnRecordsChanged(object sender, EventArgs e)
            {
                RefreshProducts();
            }

            internal void ApplyAutomationNames()
            {
                AutomationProperties.SetName(productBox, portal.T("product"));
                AutomationProperties.SetName(code, portal.T("barcode"));
                AutomationProperties.SetName(quantity, portal.T("quantity"));
            }

            internal void FocusBarcode()
            {
                // Focus moves only while this register's sale screen is loaded in the active, open
                // window and no dialog scrim covers it, so open dialogs keep their focus.
                if (!portal.closed && portal.register == saleRegister && root.IsLoaded && portal.IsActive
                    && portal.DialogScrim.Visibility != Visibility.Visible)
                    Keyboard.Focus(code);
            }

            internal void ResumeBarcode()
            {
                // Queued at Input priority, which runs after pending render and loaded work, so
                // focus is set once layout has settled.
                portal.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(FocusBarcode));
            }

            internal void OnResumeBarcode(object sender, EventArgs e)
            {
                ResumeBarcode();
            }

            internal void OnLoaded(object sender, RoutedEventArgs e)
            {
                // Subscribed on load and removed on unload, so the handler is attached while the
                // screen is in the visual tree.
                portal.Activated += resumeBarcode;
                ResumeBarcode();
            }

            internal void OnUnloaded(object sender, RoutedEventArgs e)
            {
                portal.Activated -= resumeBarcode;
            }

            internal void ApplyBackText()
            {
                backText.Text = portal.T("back");
            }

            internal Task Leave()
            {
                // Passes ShowOrigin to portal.Screen to leave the sale.
                return portal.Screen(ShowOrigin);
            }

            internal void ShowOrigin()
            {
                // A sale without a quotation goes back to the dashboard. Otherwise the quotations
                // view reopens at that quotation's id.
                if (quotation == null)
                {
                    portal.Dashboard();
                    return;
                }
                portal.OpenQuotations(Id(quotation));
            }
        }
    }
}
