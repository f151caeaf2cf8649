/*
 * Second copy of the quotation editor state (closure `QuotationEditorState`, second half), moved unchanged out of
 * StaffPortal.RequestsAndStockBook.cs. Left out of the build: StaffPortal.QuotationsDisplayRequests.cs QuotationEditor is the editor that is built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenteRo.External;

public partial class StaffPortal : Window {
    private sealed partial class QuotationEditorState {
        /// <summary>
        /// A plain Enter in the quantity box is consumed and passed on to sz with the price box.
        /// Auto-repeat events from a held key are also consumed but do nothing, so one press acts
        /// only once.
        /// </summary>
        internal void QuantityKeyDown(object sender, KeyEventArgs e) {
            if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None) {
                return;
            }
            e.Handled = true;
            if (!e.IsRepeat) {
                sz(price);
            }
        }

        /// <summary>
        /// A plain Enter in the price box acts as a click on the add button, but only while that
        /// button is enabled, so the keyboard cannot get past a disabled add. Raising ClickEvent
        /// runs the button's ordinary Click handlers.
        /// </summary>
        internal void PriceKeyDown(object sender, KeyEventArgs e) {
            if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None) {
                return;
            }
            e.Handled = true;
            if (!e.IsRepeat && add.IsEnabled) {
                add.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            }
        }

        internal Task CancelEditClicked() {
            return ajp.Screen(CancelEdit);
        }

        /// <summary>
        /// UpdateButtons runs after ResetEntry so the add caption and the cancel button match whatever
        /// editing state ResetEntry leaves behind.
        /// </summary>
        internal void CancelEdit() {
            ResetEntry();
            UpdateButtons();
        }

        internal Task EditClicked() {
            return ajp.Screen(EditSelected);
        }

        /// <summary>
        /// Loads the selected line into the input boxes and stores its index in editing. Clearing
        /// product means SaveQuotation's unadded-item check then depends only on editing.
        /// Quantities are stored in thousandths, so a qty of 2500 shows as "2.5" and 1000 shows as
        /// "1". Without a selection it does nothing.
        /// </summary>
        internal void EditSelected() {
            if (grid.SelectedIndex < 0) {
                return;
            }
            editing = grid.SelectedIndex;
            product = null;
            JToken line = lines[editing];
            itemName.Text = (string)line["name"];
            quantity.Text = ((long)line["qty"] / 1000m).ToString("0.###");
            price.Text = AmountText((long)line["price"]);
            sz(quantity);
            UpdateButtons();
        }

        internal Task RemoveClicked() {
            return ajp.Screen(RemoveSelected);
        }

        /// <summary>
        /// Removing a row shifts every later index down by one. editing is decremented when it
        /// pointed past the removed row: if editing is 3 and row 1 is removed, it becomes 2 and
        /// still names the same line. If the line being edited is removed, ResetEntry is called instead.
        /// </summary>
        internal void RemoveSelected() {
            if (grid.SelectedIndex < 0) {
                return;
            }
            int index = grid.SelectedIndex;
            lines.RemoveAt(index);
            if (editing == index) {
                ResetEntry();
            } else if (editing > index) {
                editing--;
            }
            ShowLines();
        }

        /// <summary>
        /// The add button's caption switches to the update text while a line is being edited
        /// (editing is 0 or more). Edit and remove are enabled only while the grid has a selection.
        /// </summary>
        internal void UpdateButtons() {
            add.Content = ajp.T(editing < 0 ? "quotationAddItem" : "quotationUpdateItem");
            cancelEdit.Visibility = editing >= 0 ? Visibility.Visible : Visibility.Collapsed;
            edit.IsEnabled = remove.IsEnabled = grid.SelectedIndex >= 0;
        }

        internal void SelectionChanged(object sender, SelectionChangedEventArgs _) {
            UpdateButtons();
        }

        internal Task SaveClicked() {
            return ajp.Screen(SaveQuotation);
        }

        /// <summary>
        /// The checks run in a fixed order. First the window must be open, source must still be the
        /// portal's register, and quotations must be permitted and supported. Next, no item may be
        /// pending in the inputs, lines must be non-empty, and a customer must be chosen. Only
        /// after that are products and the customer re-read from the register.
        /// </summary>
        internal void SaveQuotation() {
            if (ajp.closed || source != ajp.register || !ajp.CanOperate("quotations") || !ajp.quotationsSupported) {
                throw new PortalError("role_required");
            }
            if (product != null || editing >= 0) {
                throw new PortalError("quotationUnaddedItem");
            }
            if (lines.Count == 0) {
                throw new PortalError("invalid_lines");
            }
            if (customer == null) {
                throw new PortalError("invalid_quotation_customer");
            }
            // Every line's product id must be among the product records that pass k.vk.acp.
            // Ordinal comparison means ids must match exactly.
            HashSet<string> active = source.Records(new[] { "product" }).Where(k.vk.acp).Select(Id).ToHashSet(StringComparer.Ordinal);
            if (lines.Any(line => !active.Contains((string)line["product"]))) {
                throw new PortalError("invalid_quotation_product");
            }
            // The customer is looked up again so the saved quotation uses its current record. Only
            // an explicit enabled=false rejects it, because a missing flag casts to null and null
            // is not equal to false.
            JObject current = source.Records(new[] { "customer" }).FirstOrDefault(IsSelectedCustomer);
            if (current == null || (bool?)Body(current)["enabled"] == false) {
                throw new PortalError("invalid_quotation_customer");
            }
            DateTime? validUntil = expires.SelectedDate;
            // Only the date parts are compared, in Malaysia time, so today is allowed and
            // yesterday is not. No expiry date at all is also accepted.
            if (validUntil.HasValue && validUntil.Value.Date < CustomerLedger.MalaysiaTime(DateTimeOffset.UtcNow).Date) {
                throw new PortalError("invalid_date");
            }
            JObject details = Body(current);
            // customerVersion takes the customer record's own "id" field, while party is the value
            // Id derives from the record. Both tie the quotation to the customer as read here.
            JObject quotation = new JObject {
                ["party"] = Id(current),
                ["partyName"] = RecordName(current),
                ["customerVersion"] = current["id"],
            };
            quotation["contact"] = (string)details["contact"] ?? "";
            quotation["address"] = (string)details["address"] ?? "";
            // An expiry is written as yyyy-MM-dd with the invariant culture, so the display
            // culture never changes it; with no expiry it becomes an empty string.
            quotation["validUntil"] = validUntil?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
            quotation["note"] = CustomerText(note, 500);
            quotation["lines"] = lines;
            quotation["total"] = Total();
            ajp.OpenQuotations(Id(source.Save("quotation", quotation, null, null)));
        }

        /// <summary>
        /// Matches by Id, so a freshly read record of the same customer counts as selected.
        /// </summary>
        internal bool IsSelectedCustomer(JObject row) {
            return Id(row) == Id(customer);
        }
    }
}
