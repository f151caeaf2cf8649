/*
 * Second copy of the quotation editor state (closure `QuotationEditorState`, first half), moved unchanged out of
 * StaffPortal.QuotationListAndExpenses.cs. Left out of the build: StaffPortal.QuotationsDisplayRequests.cs QuotationEditor is the editor that is built.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace RenteRo.External
{
    public partial class StaffPortal : Window
    {
        private sealed partial class QuotationEditorState
        {
            /// <summary>
            /// Quote lines being built. Each holds product, version, name, barcode, qty and price.
            /// </summary>
            public JArray lines;
            public JObject product;
            public StaffPortal portal;
            public UniformGrid detailsRow;
            public RegisterStorage source;
            public JObject customer;
            public TextBlock customerName;
            public DatePicker expires;
            public Button clearDate;
            public TextBox itemName;
            public TextBox price;
            public TextBox quantity;
            public Button chooseProduct;
            public KeyEventHandler productShortcut;
            public DataGrid grid;
            public TextBlock total;
            /// <summary>
            /// Index of the line being edited, or -1 when a new line is being added.
            /// </summary>
            public int editing;
            public Button add;
            public Button cancelEdit;
            public Button edit;
            public Button remove;
            public TextBox note;

            /// <summary>
            /// Asks for confirmation only when there is something to lose: lines exist or a product
            /// has been picked.
            /// </summary>
            internal void Back()
            {
                if (this.lines.Count > 0 || this.product != null)
                {
                    if (!this.portal.ConfirmAction("quotationDiscard", "quotationDiscardPrompt", "quotationDiscard", "cancel", "quotations", true))
                        return;
                }
                this.portal.Quotations();
            }

            internal void OnDetailsSizeChanged(object sender, SizeChangedEventArgs e)
            {
                if (!e.WidthChanged)
                    return;
                // Example: a width of 600 gives 2 columns, 740 or more gives 3, and below 440
                // gives 1.
                this.detailsRow.Columns = e.NewSize.Width >= 740.0 ? 3 : (e.NewSize.Width >= 440.0 ? 2 : 1);
            }

            internal string CustomerRequiredMessage()
            {
                return this.portal.T("quotationCustomerRequired");
            }

            internal Task ChooseCustomer()
            {
                return this.portal.Screen(new Action(this.PickCustomer));
            }

            /// <summary>
            /// The pick is ignored if the register changed while the picker dialog was open.
            /// </summary>
            internal void PickCustomer()
            {
                JObject picked;
                if (!this.portal.PickSalesCustomer(this.source.Records(new string[] { "customer" }), this.customer, out picked, false) || this.source != this.portal.register)
                    return;
                this.customer = picked;
                this.customerName.Text = StaffPortal.RecordName(this.customer);
            }

            internal string ValidUntilLabel()
            {
                return this.portal.T("quotationValidUntil");
            }

            internal void OnExpiresLoaded(object sender, RoutedEventArgs __)
            {
                // Template is null before the template is applied. Making the text part read-only
                // means a date can only come from the calendar.
                TextBox textBox = this.expires.Template?.FindName("PART_TextBox", this.expires) as TextBox;
                if (textBox == null)
                    return;
                textBox.IsReadOnly = true;
            }

            internal void OnExpiresKeyDown(object sender, KeyEventArgs e)
            {
                // Delete clears the date only while the calendar is closed, so it does not act
                // while the dropdown is open.
                if (e.Key != Key.Delete || this.expires.IsDropDownOpen)
                    return;
                this.expires.SelectedDate = null;
                e.Handled = true;
            }

            internal Task ClearDate()
            {
                return this.portal.Screen(new Action(this.ResetDate));
            }

            internal void ResetDate()
            {
                this.expires.SelectedDate = null;
            }

            internal void OnExpiresChanged(object sender, SelectionChangedEventArgs __)
            {
                this.clearDate.IsEnabled = this.expires.SelectedDate.HasValue;
            }

            internal Task ChooseProduct()
            {
                return this.portal.Screen(new Action(this.PickProduct));
            }

            /// <summary>
            /// Pre-fills the price from the product's retail amount. The user can still edit it
            /// before saving the line.
            /// </summary>
            internal void PickProduct()
            {
                JObject picked = this.portal.FindSalesProduct(this.source.Records(new string[] { "product" }), null);
                if (picked == null || this.source != this.portal.register || this.portal.closed)
                    return;
                this.product = picked;
                this.itemName.Text = StaffPortal.RecordName(this.product);
                this.price.Text = StaffPortal.AmountText((long)StaffPortal.Body(this.product)["retail"]);
                StaffPortal.sz(this.quantity);
            }

            internal void UpdateProductLabel()
            {
                this.chooseProduct.Content = this.portal.T("quotationChooseProduct") + "  ·  F10";
            }

            /// <summary>
            /// Ignores keys while the calendar is open or with modifiers held. A held Enter on the
            /// choose button is swallowed so its repeats do not click it again.
            /// </summary>
            internal void OnProductShortcut(object sender, KeyEventArgs e)
            {
                if (this.expires.IsDropDownOpen || Keyboard.Modifiers != ModifierKeys.None)
                    return;
                if (e.Key == Key.Return && e.IsRepeat && this.chooseProduct.IsKeyboardFocusWithin)
                    e.Handled = true;
                // WPF reports F10 as Key.System, so the real key is read from SystemKey.
                Key key = e.Key != Key.System ? e.Key : e.SystemKey;
                if (key != Key.F10)
                    return;
                // F10 is marked handled even when repeating or disabled, so it never falls through
                // to default handling. Only the first press clicks.
                e.Handled = true;
                if (e.IsRepeat || !this.chooseProduct.IsEnabled)
                    return;
                this.chooseProduct.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }

            /// <summary>
            /// productShortcut is a stored delegate, so DetachShortcut removes the same instance
            /// that was attached.
            /// </summary>
            internal void AttachShortcut(object sender, RoutedEventArgs __)
            {
                this.portal.Fields.PreviewKeyDown += this.productShortcut;
            }

            internal void DetachShortcut(object sender, RoutedEventArgs __)
            {
                this.portal.Fields.PreviewKeyDown -= this.productShortcut;
            }

            internal long Total()
            {
                return this.lines.Sum(new Func<JToken, long>(StaffPortal.QuoteLineTotal));
            }

            internal void ShowLines()
            {
                this.grid.ItemsSource = (IEnumerable)this.lines.Select(line => this.portal.QuotationItemCells(line)).ToList();
                this.total.Text = this.portal.T("saleTotal") + " · " + StaffPortal.Rm(this.Total());
                this.ald();
            }

            internal void ResetEntry()
            {
                this.editing = -1;
                this.product = null;
                this.itemName.Clear();
                this.quantity.Text = "1";
                this.price.Clear();
            }

            internal Task AddLine()
            {
                return this.portal.Screen(new Action(this.SaveLine));
            }

            /// <summary>
            /// Adds a new line or replaces the edited one. The 100-line cap applies only to adding,
            /// so edits still work at the cap.
            /// </summary>
            internal void SaveLine()
            {
                if (this.editing < 0 && this.lines.Count >= 100)
                    throw new PortalError("invalid_lines");
                JObject jobject;
                if (this.product == null)
                {
                    // Without a newly picked product, an edit reuses a clone of the existing line,
                    // so only qty and price change. Adding with no product throws.
                    jobject = this.editing >= 0 ? (JObject)this.lines[this.editing].DeepClone() : null;
                }
                else
                {
                    jobject = new JObject();
                    jobject["product"] = StaffPortal.Id(this.product);
                    jobject["version"] = this.product["id"];
                    jobject["name"] = StaffPortal.RecordName(this.product).Trim();
                    jobject["barcode"] = ((string)StaffPortal.Body(this.product)["barcode"] ?? "").Trim();
                }
                JObject newLine = jobject;
                if (newLine == null)
                    throw new PortalError("invalid_quotation_product");
                // ta gets scale 1000 and bounds 1 to 99999999 for quantity. Price uses scale 100
                // and allows 0.
                newLine["qty"] = StaffPortal.ta(this.quantity, 1000, 1L, 99999999L);
                newLine["price"] = StaffPortal.ta(this.price, 100, 0L, 99999999L);
                // The edited line's old total is subtracted so it is not counted twice. Example: a
                // total of 5000 with an edited line worth 2000 and a new value of 3000 checks 6000
                // against the cap.
                long num = this.editing >= 0 ? StaffPortal.QuoteLineTotal(this.lines[this.editing]) : 0L;
                if (this.Total() - num + StaffPortal.QuoteLineTotal(newLine) > StaffPortal.MaximumCountedCash)
                    throw new PortalError("invalid_amount");
                if (this.editing < 0)
                    this.lines.Add(newLine);
                else
                    this.lines[this.editing] = newLine;
                this.ResetEntry();
                this.ShowLines();
                // Resets the entry fields and returns focus to product choice, ready for the next
                // line.
                this.chooseProduct.Focus();
            }
        }
    }
}
