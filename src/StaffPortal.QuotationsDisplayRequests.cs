/*
 * Builds and manages customer quotations, the second-monitor price display, the cash drawer kick
 * and invoice change requests for the staff portal. A quotation is edited in QuotationEditor as a
 * JArray of sale lines. In those lines quantities are kept in thousandths and prices in
 * hundredths. The quotation is saved through the register storage, then either printed as a
 * SalesReceipt by QuotationDocument or copied into a cashier draft by LoadQuotationInCashier.
 * ToggleCustomerDisplay opens and closes the display window and UpdateDisplay fills it, with the
 * customerDisplay field as their shared handle. Invoice changes become invoiceAdjustment records
 * for the CEO role, or invoiceRequest/invoiceReturn records that Requests lists for approval and
 * InvoiceAdjustmentHistory later shows. Every save is followed by SyncRegister and a check that
 * the window is still open on the same register before anything is redrawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using Newtonsoft.Json.Linq;

namespace RenteRo.External
{
    public partial class StaffPortal
    {
        /// <summary>
        /// Copies a saved quotation into the cashier's draft cart and opens the cart. The draft is
        /// rebuilt only when no draft with lines already exists under the quotation's key, so
        /// reopening a quotation resumes the cart the cashier left rather than overwriting it.
        /// </summary>
        private void LoadQuotationInCashier(JObject quotation, bool wholesale)
        {
            // Quoted prices go into the cart as manual prices. That is why both the cashier price
            // permission and server support for manual sale prices are checked before anything is
            // read or written.
            RequirePermission("quotations");
            RequirePermission("cashiering");
            RequirePermission("cashierPrice");
            if (!saleManualPriceSupported)
            {
                throw new PortalError("saleManualPriceUnavailable");
            }
            JObject body = Body(quotation);
            string party = (string)body["party"];
            // The quotation's customer must still be among the customer records and must not be
            // explicitly disabled. A missing enabled flag counts as enabled, because only false is
            // rejected.
            if (!register.Records("customer").Any((JObject row) => Id(row) == party && (bool?)Body(row)["enabled"] != false))
            {
                throw new PortalError("invalid_quotation_customer");
            }
            string draftKey = QuotationDraftKey(quotation);
            // A draft counts as empty when it is missing, has no lines array, or has an empty
            // array. In all three cases the cart is built fresh from the quotation.
            JArray draftLines = register.Draft(draftKey)?["lines"] as JArray;
            if (draftLines == null || draftLines.Count == 0)
            {
                // Indexing products by id once turns each line lookup into a dictionary hit.
                // ToDictionary throws if two product records share an id.
                Dictionary<string, JObject> products = register.Records("product").ToDictionary(Id);
                JArray cartLines = new JArray();
                foreach (JObject line in (JArray)body["lines"])
                {
                    // A line whose product is gone or disabled aborts the whole load before
                    // UpdateDraft, so a partial cart is never written.
                    if (!products.TryGetValue((string)line["product"], out var product) || (bool?)Body(product)["enabled"] == false)
                    {
                        throw new PortalError("saleCartInactiveProduct");
                    }
                    // RecordVersion fetches the product as it was when the line was quoted. If
                    // that version is found and its weighed/counted unit differs from today's
                    // product, the stored quantity would mean something else, so the load is
                    // refused. When the old version is not found, the check is skipped.
                    JObject prior = register.RecordVersion("product", (string)line["version"]);
                    if (prior != null && SaleAmounts.IsWeighed(Body(prior)) != SaleAmounts.IsWeighed(Body(product)))
                    {
                        throw new PortalError("quotationSaleUnitChanged");
                    }
                    // Quantities are in thousandths: 1500 means 1.5 units or 1.5 kg.
                    long qty = (long)line["qty"];
                    // CreateSaleLine builds the line from the current product, using the same
                    // dictionary for any product it needs to resolve. The quoted price, name and
                    // barcode then overwrite its values, so the cart matches the quotation rather
                    // than today's catalogue.
                    JObject saleLine = CreateSaleLine(product, qty, wholesale, (string id) => products.TryGetValue(id, out var value) ? value : null);
                    saleLine["price"] = line["price"];
                    saleLine["name"] = line["name"];
                    saleLine["barcode"] = line["barcode"];
                    saleLine["manualPrice"] = true;
                    // For a counted, non-weighed item with a fractional quantity such as qty 2500
                    // (2.5 units), the saleUnit field is dropped. Whole quantities such as 3000
                    // keep it.
                    if (!SaleAmounts.IsWeighed(saleLine) && qty % 1000 != 0)
                    {
                        saleLine.Remove("saleUnit");
                    }
                    cartLines.Add(saleLine);
                }
                // The rebuilt draft is stored under the quotation-specific key together with the
                // quotation's party, where OpenSaleCart can pick it up.
                register.UpdateDraft(draftKey, new JObject
                {
                    ["party"] = party,
                    ["lines"] = cartLines
                });
            }
            // Runs whether the draft was just built or already existed with lines.
            OpenSaleCart(wholesale, quotation);
        }
        /// <summary>
        /// Builds the new-quotation page. It has a card for customer, expiry and note, an item card
        /// with entry fields, a line grid and a running total, and a save action. All editor state
        /// lives in the local variables captured by the handlers below, so every call starts a
        /// fresh, empty quotation.
        /// </summary>
        private void QuotationEditor()
        {
            // The register is captured once. After the save's await, the code compares it with the
            // current register to detect a sign-out or register switch.
            RegisterStorage source = register;
            if (!CanOperate("quotations") || !quotationsSupported || source == null)
            {
                throw new PortalError("role_required");
            }
            JArray lines = new JArray();
            JObject customer = null;
            JObject product = null;
            // Index of the grid row that the next add will replace, or -1 when add appends a new
            // line.
            int editing = -1;
            // Back returns to the quotation list; the lines entered so far are not kept.
            DeskPage("quotationNew", delegate
            {
                Quotations();
            });
            Card.MaxWidth = 1160.0;
            StackPanel details = SettingsCard();
            UniformGrid detailsRow = new UniformGrid
            {
                Columns = 3
            };
            details.Children.Add(detailsRow);
            StackPanel customerColumn = new StackPanel
            {
                Margin = new Thickness(0.0, 0.0, 9.0, 4.0)
            };
            StackPanel expiryColumn = new StackPanel
            {
                Margin = new Thickness(0.0, 0.0, 9.0, 4.0)
            };
            StackPanel noteColumn = new StackPanel();
            detailsRow.Children.Add(customerColumn);
            detailsRow.Children.Add(expiryColumn);
            detailsRow.Children.Add(noteColumn);
            // Column count follows the row width: below 720 one column, below 960 two, otherwise
            // three. For example, a width of 800 gives two columns. Heights are reset to NaN
            // (auto) and margins are recomputed, so stacked columns get vertical spacing instead
            // of the right-hand gap used side by side.
            detailsRow.SizeChanged += delegate(object _, SizeChangedEventArgs e)
            {
                int columns = ((e.NewSize.Width < 720.0) ? 1 : ((e.NewSize.Width < 960.0) ? 2 : 3));
                detailsRow.Columns = columns;
                customerColumn.Height = (expiryColumn.Height = (noteColumn.Height = double.NaN));
                customerColumn.VerticalAlignment = (expiryColumn.VerticalAlignment = (noteColumn.VerticalAlignment = ((columns == 1) ? VerticalAlignment.Top : VerticalAlignment.Stretch)));
                customerColumn.Margin = (expiryColumn.Margin = new Thickness(0.0, 0.0, (columns == 3) ? 9.0 : 0.0, columns == 1 ? 8.0 : 0.0));
                noteColumn.Margin = new Thickness(0.0, (columns == 3) ? 0.0 : 8.0, 0.0, 0.0);
            };
            // Controls created after this assignment are placed into the customer column. The same
            // switch of formColumn places the expiry, note and item controls further down.
            formColumn = customerColumn;
            // With no customer chosen, the label shows walk-in, but saving still refuses a
            // quotation without a customer.
            TextBlock customerName = Caption(() => (customer == null) ? T("saleWalkIn") : (((string)Body(customer)["name"]) ?? ""), heading: true);
            ActionButton("saleSelectAccount", async delegate
            {
                // Cancelling the chooser yields null, which resets the label to walk-in and clears
                // any earlier choice.
                customer = PickSalesCustomer(source.Records("customer"), customer, out JObject picked, false) ? picked : null;
                customerName.Text = ((customer == null) ? T("saleWalkIn") : (((string)Body(customer)["name"]) ?? ""));
            }, primary: false);
            formColumn = expiryColumn;
            Caption(() => T("quotationValidUntil"), heading: false);
            // Today's date in the register's local time sets the earliest selectable expiry. The
            // save check also measures its 90-day upper limit from this date.
            DateTime today = CustomerLedger.MalaysiaTime(DateTimeOffset.UtcNow).Date;
            DatePicker expires = new DatePicker
            {
                MinHeight = 36.0,
                DisplayDate = today,
                DisplayDateStart = today,
                Language = XmlLanguage.GetLanguage(DisplayCulture.IetfLanguageTag)
            };
            AutomationProperties.SetName(expires, T("quotationValidUntil"));
            expires.Loaded += delegate
            {
                expires.Focus();
            };
            // F2 or F3 opens the calendar only when it is closed. While it is open, the key passes
            // through to the picker.
            expires.PreviewKeyDown += delegate(object _, KeyEventArgs e)
            {
                if ((e.Key == Key.F2 || e.Key == Key.F3) && !expires.IsDropDownOpen)
                {
                    expires.IsDropDownOpen = true;
                    e.Handled = true;
                }
            };
            expiryColumn.Children.Add(expires);
            Button clearDate = ActionButton("quotationClearDate", async delegate
            {
                expires.SelectedDate = null;
            }, primary: false);
            clearDate.HorizontalAlignment = HorizontalAlignment.Right;
            clearDate.Padding = new Thickness(10.0, 3.0, 10.0, 3.0);
            clearDate.MinHeight = 28.0;
            // Starts disabled and then tracks whether a date is selected, so it is clickable only
            // when there is something to clear.
            clearDate.IsEnabled = false;
            expires.SelectedDateChanged += delegate
            {
                clearDate.IsEnabled = expires.SelectedDate.HasValue;
            };
            formColumn = noteColumn;
            TextBox note = Input("quotationNote", "");
            note.MaxLength = 500;
            note.TextWrapping = TextWrapping.Wrap;
            note.AcceptsReturn = true;
            note.MinHeight = 54.0;
            note.MaxHeight = 95.0;
            note.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            StackPanel itemCard = SettingsCard("quotationItems");
            DeskFieldPair(itemCard, out var left, out var right);
            formColumn = left;
            TextBox itemName = Input("quotationItemName", "");
            // The item name is filled only by the product chooser, so the box is read-only and
            // skipped by Tab.
            itemName.IsReadOnly = true;
            itemName.IsTabStop = false;
            // Declared early because the chooser handler and Bind below refer to them. Both are
            // assigned further down, before any click can run.
            TextBox quantity = null;
            TextBox price = null;
            Button chooseProduct = ActionButton("quotationChooseProduct", async delegate
            {
                JObject chosen = FindSalesProduct(source.Records("product"));
                if (chosen == null)
                {
                    return;
                }
                product = chosen;
                JObject productBody = Body(chosen);
                itemName.Text = ((string)productBody["name"]) ?? "";
                quantity.Text = "1";
                // Catalogue prices are in hundredths. For example, 1250 is shown as 12.50 and
                // becomes the editable default line price, with 0 when the product has no price.
                price.Text = ((((long?)productBody["retail"]) ?? 0) / 100m).ToString("0.00", DisplayCulture);
                quantity.Focus();
                quantity.SelectAll();
            }, primary: false);
            // Keeps price entry disabled until a product is chosen. The null check covers the
            // moment before price has been created.
            Bind(delegate
            {
                if (price != null)
                {
                    price.IsEnabled = product != null;
                }
            });
            AutomationProperties.SetAcceleratorKey(chooseProduct, "F10");
            // With Alt held, WPF reports the key as Key.System, so SystemKey is compared instead.
            // Alt+K or Alt+F10 clicks the choose-product button from anywhere in the window.
            KeyEventHandler productShortcut = delegate(object _, KeyEventArgs e)
            {
                if (e.Key == Key.System && (e.SystemKey == Key.K || e.SystemKey == Key.F10))
                {
                    chooseProduct.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    e.Handled = true;
                }
            };
            // Removing the handler before adding it means repeated Loaded events never attach it
            // twice. Unloaded detaches it, so the shortcut doesn't outlive the page.
            itemCard.Loaded += delegate
            {
                PreviewKeyDown -= productShortcut;
                PreviewKeyDown += productShortcut;
            };
            itemCard.Unloaded += delegate
            {
                PreviewKeyDown -= productShortcut;
            };
            DeskFieldPair(right, out var quantityColumn, out var priceColumn);
            formColumn = quantityColumn;
            quantity = Input("quantity", "1");
            formColumn = priceColumn;
            price = Input("linePrice", "");
            formColumn = itemCard;
            WrapPanel actionRow = new WrapPanel
            {
                Margin = new Thickness(0.0, 2.0, 0.0, 4.0)
            };
            right.Children.Add(actionRow);
            // The grid starts empty; paint fills it from lines every time the list changes.
            DataGrid grid = StockTable(itemCard, new string[5] { "productName", "barcode", "lineQty", "linePrice", "lineTotal" }, Enumerable.Empty<string[]>());
            grid.CanUserSortColumns = false;
            grid.MinHeight = 120.0;
            grid.MaxHeight = 300.0;
            grid.Columns[0].Width = new DataGridLength(2.0, DataGridLengthUnitType.Star);
            grid.Columns[0].MinWidth = 150.0;
            WrapPanel choiceActions = new WrapPanel();
            DockPanel stockActions = new DockPanel
            {
                Margin = new Thickness(0.0, 4.0, 0.0, 0.0)
            };
            TextBlock total = DeskParts.Text(21.0, true, "DeskInk");
            total.VerticalAlignment = VerticalAlignment.Center;
            total.Margin = new Thickness(10.0, 0.0, 0.0, 0.0);
            DockPanel.SetDock(total, Dock.Right);
            stockActions.Children.Add(total);
            stockActions.Children.Add(choiceActions);
            itemCard.Children.Add(stockActions);
            Button add = null;
            Button cancelEdit = null;
            Button edit = null;
            Button remove = null;
            // Validates the entry fields, builds a sale line and either replaces the row being
            // edited or appends a new one. It then clears the fields and redraws.
            add = SettingsAction(actionRow, "quotationAddItem", async delegate
            {
                // Quantity accepts a comma as the decimal separator by replacing it with a dot and
                // parsing invariantly. A product must be chosen, and both quantity and price must
                // be positive, or a hint is shown and focus returns to quantity.
                if (product == null || !decimal.TryParse(quantity.Text.Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out var qty) || qty <= 0m || !decimal.TryParse(price.Text.Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out var unitPrice) || unitPrice <= 0m)
                {
                    Snack(T("invalid_amount"));
                    quantity.Focus();
                    quantity.SelectAll();
                    return;
                }
                // The decimal quantity becomes thousandths with a floor of 1. For example, 0.25
                // becomes 250, while 0.0001 rounds to 0 and is raised to 1. Retail pricing (false)
                // is requested, and product lookups search the current records.
                JObject line = CreateSaleLine(product, (long)Math.Max(1m, Math.Round(qty * 1000m)), false, (string id) => source.Records("product").FirstOrDefault((JObject row) => Id(row) == id));
                // The price is stored in hundredths with Math.Round's default to-even rounding.
                // For example, 12.345 gives 1234.5, which rounds to 1234.
                line["price"] = (long)Math.Round(unitPrice * 100m);
                line["manualPrice"] = true;
                // The bounds check keeps an editing index that no longer matches a row from
                // writing out of range; such a line is appended instead.
                if (editing >= 0 && editing < lines.Count)
                {
                    lines[editing] = line;
                }
                else
                {
                    lines.Add(line);
                }
                editing = -1;
                product = null;
                itemName.Text = "";
                quantity.Text = "1";
                price.Text = "";
                paint();
                focus(-1);
            }, primary: true);
            // In the quantity box, Enter or the numeric-pad plus key adds the line. Down moves to
            // the price box with its text selected.
            quantity.PreviewKeyDown += delegate(object _, KeyEventArgs e)
            {
                if (e.Key == Key.Enter || e.Key == Key.Add)
                {
                    e.Handled = true;
                    add.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                }
                else if (e.Key == Key.Down)
                {
                    e.Handled = true;
                    price.SelectAll();
                    Keyboard.Focus(price);
                }
            };
            price.PreviewKeyDown += delegate(object _, KeyEventArgs e)
            {
                if (e.Key == Key.Enter)
                {
                    e.Handled = true;
                    add.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                }
            };
            // Cancel leaves edit mode and clears quantity and price. The chosen product and its
            // name stay in place.
            cancelEdit = SettingsAction(actionRow, "cancel", async delegate
            {
                editing = -1;
                quantity.Text = "1";
                price.Text = "";
                paint();
                focus(-1);
            });
            // Loads the selected line back into the entry fields. Because editing holds the row
            // index, the next add replaces that row instead of appending.
            edit = SettingsAction(choiceActions, "quotationEditItem", async delegate
            {
                int row = grid.SelectedIndex;
                if (row < 0 || row >= lines.Count)
                {
                    return;
                }
                editing = row;
                JObject line = (JObject)lines[row];
                // The product is looked up again by id. If it no longer exists, product becomes
                // null and add will refuse the line.
                product = source.Records("product").FirstOrDefault((JObject candidate) => Id(candidate) == (string)line["product"]);
                // Reverses the stored scaling: qty 2500 shows as 2.5 and price 1250 shows as
                // 12.50.
                quantity.Text = (((long)line["qty"]) / 1000m).ToString("0.###", DisplayCulture);
                price.Text = (((long)line["price"]) / 100m).ToString("0.00", DisplayCulture);
                itemName.Text = ((string)line["name"]) ?? "";
                paint();
                quantity.Focus();
            });
            remove = SettingsAction(choiceActions, "saleDelete", async delegate
            {
                int row = grid.SelectedIndex;
                if (row < 0 || row >= lines.Count)
                {
                    return;
                }
                lines.RemoveAt(row);
                editing = -1;
                quantity.Text = "1";
                price.Text = "";
                paint();
                // Selects the row that moved into the removed position, or the new last row. When
                // the list becomes empty, Math.Min gives -1 and focus goes to quantity.
                focus(Math.Min(row, lines.Count - 1));
            });
            grid.SelectionChanged += delegate
            {
                // Row edit and delete appear only when a row is selected and no edit is in
                // progress, so a row can't be deleted while another row is being replaced.
                Visibility rowActions = (editing < 0 && grid.SelectedIndex >= 0) ? Visibility.Visible : Visibility.Collapsed;
                edit.Visibility = rowActions;
                remove.Visibility = rowActions;
            };
            void focus(int row)
            {
                if (row >= 0 && row < lines.Count)
                {
                    grid.SelectedIndex = row;
                    grid.Focus();
                }
                else
                {
                    quantity.Focus();
                }
            }
            // Redraws everything that depends on lines and editing. Every change to either must be
            // followed by a call to this function.
            void paint()
            {
                cancelEdit.Visibility = (editing >= 0) ? Visibility.Visible : Visibility.Collapsed;
                // The grid gets freshly built string rows on each paint, so the JArray stays the
                // single source of the quotation's lines.
                grid.ItemsSource = lines.Select(QuotationItemCells).ToList();
                // The total is the sum of QuoteLineTotal over all lines, the same figure that is
                // saved as the quotation total.
                total.Text = Rm(lines.Sum((JToken line) => QuoteLineTotal(line)));
                Visibility rowActions = (editing < 0 && grid.SelectedIndex >= 0) ? Visibility.Visible : Visibility.Collapsed;
                edit.Visibility = rowActions;
                remove.Visibility = rowActions;
            }
            paint();
            formColumn = null;
            SettingsAction(choiceActions, "quotationSave", async delegate
            {
                // Both a chosen customer and at least one line are required before anything is
                // written.
                if (customer == null || lines.Count == 0)
                {
                    throw new PortalError("saleCartCustomerUnavailable");
                }
                DateTime? validUntil = expires.SelectedDate;
                // An expiry date is optional. When one is set, it must fall between today and 90
                // days ahead, inclusive.
                if (validUntil.HasValue && (validUntil.Value.Date < today || validUntil.Value.Date > today.AddDays(90.0)))
                {
                    throw new PortalError("quotationValidUntilOutOfRange");
                }
                JObject customerBody = Body(customer);
                JObject body = new JObject();
                // Copies customer fields into the quotation under its own field names, so the
                // quotation keeps the details as they were at saving.
                void Copy(string from, string to)
                {
                    body[to] = customerBody[from];
                }
                Copy("name", "partyName");
                Copy("address", "address");
                Copy("contact", "contact");
                Copy("email", "email");
                body["party"] = Id(customer);
                body["note"] = note.Text.Trim();
                if (validUntil.HasValue)
                {
                    // Stored as the chosen day, the form QuotationExpiry reads back.
                    body["validUntil"] = validUntil.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
                // The live lines array becomes part of the saved body as is, since the editor is
                // left or reloaded after a successful save.
                body["lines"] = lines;
                body["total"] = lines.Sum((JToken line) => QuoteLineTotal(line));
                // The window is disabled during save and sync and re-enabled in finally, even when
                // either call throws.
                IsEnabled = false;
                try
                {
                    source.Save("quotation", body, null);
                    await SyncRegister();
                }
                finally
                {
                    IsEnabled = true;
                }
                // Returns to the dashboard only if the window is still open on the same register
                // it saved to.
                if (!closed && register == source)
                {
                    Dashboard();
                }
            }, primary: true);
        }
        /// <summary>
        /// Formats one quotation line for both the editor grid and the printed document. It gives
        /// the name (a dash when missing), the barcode, the quantity converted from thousandths,
        /// the unit price and the line total through Rm.
        /// </summary>
        private string[] QuotationItemCells(JToken line)
        {
            return new string[5]
            {
                ((string)line["name"]) ?? "—",
                ((string)line["barcode"]) ?? "",
                (((long)line["qty"]) / 1000m).ToString("0.###", DisplayCulture),
                Rm((long)line["price"]),
                Rm(QuoteLineTotal(line))
            };
        }
        /// <summary>
        /// Builds the printable quotation. Number, date and customer are always shown; the expiry
        /// appears only if QuotationExpiry finds one; contact, address and note appear only when
        /// not blank. Item rows reuse the grid cells, and the single total row prints the saved
        /// total rather than recomputing it.
        /// </summary>
        private SalesReceipt QuotationDocument(JObject quote, JObject store)
        {
            JObject body = Body(quote);
            List<(string Label, string Value)> details = new List<(string Label, string Value)>
            {
                (T("quotationNumber"), QuotationNumber(quote)),
                (T("saleDate"), CustomerLedger.Time(quote).ToString("d", DisplayCulture)),
                (T("customer"), ((string)body["partyName"]) ?? "")
            };
            DateTime? validTo = QuotationExpiry(quote);
            if (validTo.HasValue)
            {
                details.Add((T("quotationValidTo"), validTo.Value.ToString("d", DisplayCulture)));
            }
            (string Key, string Label)[] fields = new (string Key, string Label)[3]
            {
                ("contact", "contact"),
                ("address", "deliveryAddress"),
                ("note", "quotationNote")
            };
            foreach ((string Key, string Label) field in fields)
            {
                if (!string.IsNullOrWhiteSpace((string)body[field.Key]))
                {
                    details.Add((T(field.Label), (string)body[field.Key]));
                }
            }
            // The lines field is cast to JArray, so a quotation body without a lines array throws
            // here.
            string[][] rows = ((JArray)body["lines"]).Select(QuotationItemCells).ToArray();
            return new SalesReceipt(SalesInvoiceRecord.StoreHeader(store, T, "quotation"), details.ToArray(), rows, new (string, string)[1]
            {
                (T("saleTotal"), Rm((long)body["total"]))
            }, 0, new string[5] { "productName", "barcode", "lineQty", "linePrice", "lineTotal" }.Select((string key) => T(key)).ToArray(), T("quotation"), "", null, true, false);
        }
        /// <summary>
        /// Raised whenever the customer display opens or closes, so listeners can refresh their
        /// toggle state.
        /// </summary>
        private event Action CustomerDisplayChanged;

        /// <summary>
        /// Closing the window fires the Closed handler set in ToggleCustomerDisplay, which clears
        /// customerDisplay.
        /// </summary>
        private void HideDisplay()
        {
            customerDisplay?.Close();
        }
        /// <summary>
        /// Acts as a toggle. An open display is closed; otherwise a new one is created, filled
        /// through populate and shown on a second monitor.
        /// </summary>
        private void ToggleCustomerDisplay(Action populate)
        {
            if (customerDisplay != null)
            {
                HideDisplay();
                return;
            }
            CustomerPriceDisplay display = new CustomerPriceDisplay(this)
            {
                Owner = this
            };
            // The identity check stops a late Closed event from an older window clearing a newer
            // display or raising the change event for it.
            display.Closed += delegate
            {
                if (customerDisplay == display)
                {
                    customerDisplay = null;
                    this.CustomerDisplayChanged?.Invoke();
                }
            };
            // Assigned before populate runs, so any UpdateDisplay call made from populate finds a
            // live display.
            customerDisplay = display;
            try
            {
                populate();
                // When no second monitor is available, the thrown error passes through the catch
                // below, which closes the window before the error reaches the caller.
                if (!display.ShowOnSecondMonitor())
                {
                    throw new PortalError("saleDisplayNoMonitor");
                }
                this.CustomerDisplayChanged?.Invoke();
            }
            catch
            {
                // Any failure closes the half-built window, which resets customerDisplay through
                // its Closed handler, and then rethrows.
                display.Close();
                throw;
            }
        }
        /// <summary>
        /// Pushes the cart's lines and totals to the open customer display. It does nothing when no
        /// display is open.
        /// </summary>
        private void UpdateDisplay(JArray lines, long total, bool wholesale, string buyer, long? change = null)
        {
            if (customerDisplay == null)
            {
                return;
            }
            // Each line amount rounds qty (thousandths) times price (hundredths) to the nearest
            // hundredth. For example, 1500 × 333 = 499500, plus 500, divided by 1000 gives 500,
            // which shows as 5.00. Weighed items get a per-kg suffix on the price.
            CustomerPriceDisplay.Line[] displayLines = (from item in lines
                                                        select new CustomerPriceDisplay.Line
                                                        {
                                                            Name = (string)item["name"],
                                                            Quantity = SaleAmounts.QuantityText(item, null),
                                                            Price = Rm((long)item["price"]) + (SaleAmounts.IsWeighed(item) ? "/kg" : ""),
                                                            Amount = Rm(((long)item["qty"] * (long)item["price"] + 500) / 1000)
                                                        }).ToArray();
            // Lines flagged myKasih are counted and totalled with the same rounding, so the rest
            // of the bill can be shown separately.
            JToken[] myKasihLines = lines.Where((JToken item) => (bool?)item["myKasih"] == true).ToArray();
            long myKasihTotal = myKasihLines.Sum((JToken item) => ((long)item["qty"] * (long)item["price"] + 500) / 1000);
            // The non-myKasih amount is the passed total minus the myKasih sum, and is forced to
            // zero for an empty cart.
            string breakdown = T("saleDisplayItemCount") + " · " + displayLines.Length + Environment.NewLine + T("saleMyKasihItems") + " · " + myKasihLines.Length + Environment.NewLine + T("saleNonMyKasih") + " · " + Rm((lines.Count == 0) ? 0 : (total - myKasihTotal));
            // The cashier shown is the username field, or the signed-in email when that field is
            // blank, or a dash when both are missing.
            string cashier = (string.IsNullOrWhiteSpace(UsernameValue.Text) ? signedInEmail : UsernameValue.Text);
            customerDisplay.Update(wholesale, (string)shop["store_name"], buyer, cashier ?? "—", displayLines, breakdown, Rm(total), change.HasValue ? Rm(change.Value) : null, T);
        }
        /// <summary>
        /// Accepts a printer name only if it is not blank and does not contain PDF, XPS, OneNote or
        /// Fax in any letter case.
        /// </summary>
        private static bool DrawerPrinter(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }
            return !new string[4] { "PDF", "XPS", "OneNote", "Fax" }.Any((string virtualName) => name.IndexOf(virtualName, StringComparison.OrdinalIgnoreCase) >= 0);
        }
        /// <summary>
        /// Kicks the drawer only when the DrawerOnCash setting is exactly yes. A blank or excluded
        /// printer name shows the drawer failure status instead.
        /// </summary>
        private async Task OpenSaleDrawer()
        {
            if (ReadSetting("DrawerOnCash") != "yes")
            {
                return;
            }
            string printer = ReadSetting("RegisterPrinter");
            if (!DrawerPrinter(printer))
            {
                ShowStatus("drawerFailed");
                return;
            }
            try
            {
                // A setting value of 1 selects pin 1; anything else, including an unset value,
                // selects pin 0.
                int pin = ((ReadSetting("RegisterDrawerPin") == "1") ? 1 : 0);
                // The printer call runs on a worker thread, so the window stays responsive while
                // it waits.
                await Task.Run(delegate
                {
                    CashDrawerHelper.OpenTest(printer, pin);
                });
            }
            catch (Exception)
            {
                // A failure is reported only if the window is still open on a register; otherwise
                // it is dropped.
                if (!closed && register != null)
                {
                    ShowStatus("drawerFailed");
                }
            }
        }
        /// <summary>
        /// Opens the store's company page with the dashboard as its return target.
        /// </summary>
        private void EditStore()
        {
            Company(shop, Dashboard);
        }
        /// <summary>
        /// Lists invoice requests of one kind as cards. Loan requests go to their own page instead.
        /// </summary>
        private void Requests(string kind)
        {
            if (kind == "loan")
            {
                StaffLoans();
                return;
            }
            RequirePermission("invoiceRequest");
            DeskPage(kind, SalesInvoices);
            RegisterStorage source = register;
            // Non-CEO users see only requested entries. CEO users also see approved ones and get
            // approve and reject actions on requested ones.
            bool ceo = registerRole == "CEO";
            // The sale lookup lets each card show the invoice number. If the sale isn't loaded,
            // the raw receipt id is shown instead.
            Dictionary<string, JObject> saleById = source.Records("sale").ToDictionary(Id);
            ActionButton("refresh", async delegate
            {
                await SyncRegister();
                if (!closed && register == source) Requests(kind);
            }, primary: false);
            foreach (JObject request in source.Records("invoiceRequest").Where((JObject row) => (string)row["kind"] == kind && ((string)Body(row)["state"] == "requested" || (ceo && (string)Body(row)["state"] == "approved"))))
            {
                JObject body = Body(request);
                StackPanel card = SettingsCard();
                // A missing receipt id is looked up as an empty key, so TryGetValue never receives
                // null.
                saleById.TryGetValue((string)body["receipt"] ?? "", out JObject receipt);
                string number = (receipt == null) ? ((string)body["receipt"]) : new SalesInvoiceRecord(receipt).Number;
                string state = (string)body["state"];
                string action = (string)body["action"];
                Caption(() => T((string)body["action"]) + " · " + number, heading: true);
                Caption(() => T("sale") + ": " + number + ((ceo && action == "editInvoice") ? (" · " + T((string)body["method"])) : ""));
                Caption(() => T("saleQuantity") + ": " + (((long?)body["quantity"]) ?? 0));
                if (body["method"] != null)
                {
                    Caption(() => T((string)body["method"]));
                }
                if (body["party"] != null)
                {
                    JObject customer = source.Records("customer").FirstOrDefault((JObject value) => Id(value) == (string)body["party"]);
                    if (customer != null)
                    {
                        Caption(() => T("customer") + ": " + RecordName(customer));
                    }
                }
                JArray lines = ((receipt == null) ? null : (Body(receipt)["lines"] as JArray));
                if (lines != null)
                {
                    // Each return item points at a sale line index, and indexes outside the sale's
                    // lines are skipped. Quantities are shown after dividing the thousandths, so
                    // 2000 shows as 2.
                    foreach (JToken item in (body["items"] as JArray) ?? new JArray())
                    {
                        int line = (int)item["line"];
                        if (line >= 0 && line < lines.Count)
                        {
                            JToken saleLine = lines[line];
                            Caption(() => saleLine["name"]?.ToString() + " × " + (((long)item["qty"]) / 1000m));
                        }
                    }
                }
                // Approve appears only when adjustments are supported, and only for method changes
                // and deactivations. Reject is offered on every requested entry a CEO sees.
                if (ceo && state == "requested")
                {
                    WrapPanel actions = new WrapPanel();
                    card.Children.Add(actions);
                    if (invoiceAdjustmentSupported)
                    {
                        if (action == "changeMethod" || action == "deactivateInvoice")
                        {
                            SettingsAction(actions, "approveLoan", async delegate
                            {
                                RegisterStorage current = register;
                                // Approving saves an invoiceAdjustment with the request's receipt,
                                // action, reason, method and party. It also carries the receipt version
                                // captured at request time and the request record's own version.
                                JObject adjustment = current.Save("invoiceAdjustment", new JObject
                                {
                                    ["receipt"] = body["receipt"],
                                    ["action"] = action,
                                    ["reason"] = body["reason"],
                                    ["method"] = body["method"],
                                    ["party"] = body["party"],
                                    ["receiptVersion"] = body["receiptVersionAtRequest"],
                                    ["requestVersion"] = request["id"]
                                }, null);
                                // The request itself moves to approved, so it is not offered again.
                                current.Request(kind, request, "approved");
                                string id = (string)adjustment["id"];
                                await SyncRegister();
                                if (closed || register != current)
                                {
                                    return;
                                }
                                // After sync, a rejected record with the new id means the save was
                                // refused, and its issue code becomes the error shown.
                                JObject rejected = current.Rejected().FirstOrDefault((JObject row) => (string)row["id"] == id);
                                if (rejected != null)
                                {
                                    throw new PortalError((string)rejected["issue"]);
                                }
                                // Redraws the list; if the new record is still waiting to sync, a
                                // pending notice is added.
                                Requests(kind);
                                if (current.SyncState(id) == "saleSyncPending")
                                {
                                    ShowStatus("invoiceOperationPending");
                                }
                            }, primary: true);
                        }
                    }
                    SettingsAction(actions, "rejectLoan", async delegate
                    {
                        // Reject writes the new state and redraws at once, without waiting for a
                        // sync.
                        source.Request(kind, request, "rejected");
                        Requests(kind);
                    }, primary: false);
                }
            }
            formColumn = null;
        }
        /// <summary>
        /// Saves one invoice record, syncs, and goes back unless the window closed or the register
        /// changed meanwhile. A rejected record throws its issue code before going back, so the
        /// form stays open. A record still pending sync goes back and shows a notice.
        /// </summary>
        private async Task SaveInvoiceOperation(string kind, JObject body, JObject prior, Action back)
        {
            RegisterStorage source = register;
            JObject operation = source.Save(kind, body, prior);
            string id = (string)operation["id"];
            await SyncRegister();
            if (closed || register != source)
            {
                return;
            }
            JObject rejected = source.Rejected().FirstOrDefault((JObject row) => (string)row["id"] == id);
            if (rejected != null)
            {
                throw new PortalError((string)rejected["issue"]);
            }
            back();
            if (source.SyncState(id) == "saleSyncPending")
            {
                ShowStatus("invoiceOperationPending");
            }
        }
        /// <summary>
        /// CEO-only page listing an invoice's adjustments together with its approved requests,
        /// newest first.
        /// </summary>
        private void InvoiceAdjustmentHistory(JObject receipt, Action back)
        {
            if (registerRole != "CEO")
            {
                throw new PortalError("ceo_required");
            }
            DeskPage("invoiceAdjustmentHistory", back);
            RegisterStorage source = register;
            SalesInvoiceRecord invoice = new SalesInvoiceRecord(receipt);
            Caption(() => invoice.Number, heading: true);
            // Refresh syncs and then rebuilds this page only if the window is still on the same
            // register.
            ActionButton("refresh", async delegate
            {
                await SyncRegister();
                if (!closed && register == source)
                {
                    InvoiceAdjustmentHistory(receipt, back);
                }
            }, primary: false);
            // Adjustments are always shown. Requests appear only once approved, so requested or
            // rejected ones are left out.
            List<JObject> entries = (from row in source.Records("invoiceAdjustment", "invoiceRequest")
                                     where (string)Body(row)["receipt"] == invoice.Id && ((string)row["kind"] == "invoiceAdjustment" || (string)Body(row)["state"] == "approved")
                                     orderby CustomerLedger.Time(row) descending
                                     select row).ToList();
            if (entries.Count == 0)
            {
                Caption(() => T("invoiceAdjustmentEmpty"));
            }
            foreach (JObject entry in entries)
            {
                JObject body = Body(entry);
                SettingsCard();
                // The receipt version saved with the entry gives the payment method before the
                // change, shown as old → new. If that version is missing, only the new method is
                // shown.
                JObject before = source.RecordVersion("sale", (string)body["receiptVersion"]);
                Caption(() => T((string)body["action"]) + ((body["method"] == null) ? "" : (" · " + ((before == null) ? "" : (T((string)Body(before)["method"]) + " → ")) + T((string)body["method"]))), heading: true);
                // Shows the time, the actor number (0 when missing), and a pending marker for
                // entries not yet synced.
                Caption(() => CustomerLedger.Time(entry).ToString("g", DisplayCulture) + " · " + F("invoiceAdjustmentActor", ((long?)entry["actor"]) ?? 0) + ((source.SyncState((string)entry["id"]) == "saleSyncPending") ? (" · " + T("pendingRecord")) : ""));
                if (!string.IsNullOrWhiteSpace((string)body["reason"]))
                {
                    Caption(() => T("invoiceAdjustmentReason") + " · " + body["reason"]?.ToString());
                }
            }
            formColumn = null;
        }
        /// <summary>
        /// Opens the invoice change form with a payment-method change preselected.
        /// </summary>
        private void EditInvoice(JObject receipt, Action back)
        {
            EditInvoiceAction(receipt, back, "changeMethod");
        }
        /// <summary>
        /// Builds the change form for one invoice. CEO users act directly, and their choice is
        /// saved as an invoiceAdjustment. Others file an invoiceRequest or invoiceReturn request,
        /// which requires a reason.
        /// </summary>
        private void EditInvoiceAction(JObject receipt, Action back, string initialAction)
        {
            if (!CanOperate("invoiceRequest"))
            {
                throw new PortalError("role_required");
            }
            RegisterStorage source = register;
            SalesInvoiceRecord invoice = new SalesInvoiceRecord(receipt);
            // Voided invoices can be neither changed nor the subject of a request.
            if (invoice.Voided)
            {
                throw new PortalError("invoiceLocked");
            }
            bool direct = registerRole == "CEO";
            if (direct && !invoiceAdjustmentSupported)
            {
                throw new PortalError("invoiceAdjustmentUnavailable");
            }
            DeskPage(direct ? "invoiceAdjust" : "invoiceNewRequest", back);
            StackPanel card = SettingsCard();
            Caption(() => invoice.Number + " · " + T(invoice.Method), heading: true);
            TextBox reason = Input(direct ? "invoiceAdjustmentReason" : "reason", "");
            // The actions offered depend on role and server support. Direct users get method
            // change and deactivation. For others the list depends on adjustment and return
            // support, and requestReturn is removed below when the user lacks return permission.
            string[] actions = (direct ? new string[2] { "changeMethod", "deactivateInvoice" } : (invoiceAdjustmentSupported ? (saleReturnsSupported ? new string[2] { "changeMethod", "deactivateInvoice" } : new string[3] { "changeMethod", "deactivateInvoice", "requestReturn" }) : new string[2] { "changeMethod", "requestReturn" }));
            if (!CanOperate("invoiceReturn"))
            {
                actions = actions.Where((string key) => key != "requestReturn").ToArray();
            }
            ComboBox action = CatalogChoice(direct ? "invoiceAction" : "requestType", initialAction, actions);
            // The invoice's current method is excluded, so the first remaining method becomes the
            // default replacement.
            string[] paymentMethods = new string[4] { "cash", "qr", "transfer", "debt" }.Where((string method) => invoice.Method != method).ToArray();
            StackPanel paymentSection = new StackPanel();
            card.Children.Add(paymentSection);
            formColumn = paymentSection;
            ComboBox method = CatalogChoice(direct ? "paymentMethod" : "replacementMethod", paymentMethods[0], paymentMethods);
            // A receipt without a party is treated as a walk-in sale.
            bool walkIn = string.IsNullOrEmpty((string)Body(receipt)["party"]);
            StackPanel accountSection = new StackPanel();
            paymentSection.Children.Add(accountSection);
            formColumn = accountSection;
            var account = SearchCatalog("saleSelectAccount", source.Records("customer"), "", false, null);
            StackPanel returnSection = new StackPanel();
            List<TextBox> quantities = new List<TextBox>();
            // One quantity box is created per invoice item, in the same order, so a box's index
            // equals its sale line index.
            if (actions.Contains("requestReturn"))
            {
                card.Children.Add(returnSection);
                formColumn = returnSection;
                Caption(() => T("saleReturnLines"));
                foreach (JToken line in invoice.Items)
                {
                    Caption(() => (string)line["name"]);
                    quantities.Add(Input("quantity", "0"));
                }
            }
            formColumn = card;
            void showSections()
            {
                string key = ChoiceKey(action);
                paymentSection.Visibility = ((key == "changeMethod") ? Visibility.Visible : Visibility.Collapsed);
                // The account search shows only for non-direct users changing a walk-in invoice to
                // debt.
                accountSection.Visibility = ((!direct && walkIn && ChoiceKey(method) == "debt") ? Visibility.Visible : Visibility.Collapsed);
                returnSection.Visibility = ((key == "requestReturn") ? Visibility.Visible : Visibility.Collapsed);
            }
            action.SelectionChanged += delegate
            {
                showSections();
            };
            method.SelectionChanged += delegate
            {
                showSections();
            };
            showSections();
            ActionButton(direct ? "complete" : "newRequest", async delegate
            {
                // Permission and register are checked again at click time, since either may have
                // changed while the form was open.
                RegisterStorage current = register;
                if (!CanOperate("invoiceRequest") || current == null)
                {
                    Snack(T("role_required"));
                    return;
                }
                string selectedAction = ChoiceKey(action);
                if (selectedAction == null)
                {
                    return;
                }
                if (!direct && string.IsNullOrWhiteSpace(reason.Text))
                {
                    Snack(T("saleVoidReasonMissing"));
                    return;
                }
                if (direct && !invoiceAdjustmentSupported)
                {
                    Snack(T("invoiceAdjustmentUnavailable"));
                    return;
                }
                if (selectedAction == "changeMethod" && method.SelectedItem == null)
                {
                    Snack(T("saleMethodInvalid"));
                    return;
                }
                if (selectedAction == "requestReturn")
                {
                    JArray items = new JArray();
                    // Every box must parse as a whole number; one non-numeric box aborts the
                    // request. Counts become thousandths, so 2 becomes 2000. Zero and negative
                    // counts are left out, and at least one line must remain.
                    for (int index = 0; index < quantities.Count; index++)
                    {
                        if (!int.TryParse(quantities[index].Text, out var count))
                        {
                            Snack(T("saleReturnLines"));
                            return;
                        }
                        if (count > 0)
                        {
                            items.Add(new JObject
                            {
                                ["line"] = index,
                                ["qty"] = (long)count * 1000
                            });
                        }
                    }
                    if (items.Count == 0)
                    {
                        Snack(T("saleReturnLines"));
                        return;
                    }
                    // The return request records the receipt version at request time, is synced,
                    // and then the form goes back.
                    current.Request("invoiceReturn", new JObject
                    {
                        ["receipt"] = Id(receipt),
                        ["receiptVersionAtRequest"] = receipt["id"],
                        ["reason"] = reason.Text.Trim(),
                        ["items"] = items
                    });
                    await SyncRegister();
                    back();
                    return;
                }
                string party = null;
                // A party is set for method changes and for non-CEO deactivation requests. Walk-in
                // to debt asks for a customer, other walk-in cases leave it null, and an invoice
                // with a party keeps it.
                if (selectedAction == "changeMethod" || (selectedAction == "deactivateInvoice" && registerRole != "CEO"))
                {
                    if (walkIn && ChoiceKey(method) == "debt")
                    {
                        JObject chosen = PickSalesCustomer(current.Records("customer"), null, out JObject picked, false) ? picked : null;
                        // Cancelling the customer chooser stops the save with a hint and writes
                        // nothing.
                        if (chosen == null)
                        {
                            Snack(T("saleDebtCustomerRequired"));
                            return;
                        }
                        party = Id(chosen);
                    }
                    else if (!walkIn)
                    {
                        party = (string)Body(receipt)["party"];
                    }
                }
                // The direct method change casts the selection; the earlier null check for
                // changeMethod guarantees one exists.
                if (direct && selectedAction == "changeMethod")
                {
                    await SaveInvoiceOperation("invoiceAdjustment", new JObject
                    {
                        ["receipt"] = Id(receipt),
                        ["action"] = selectedAction,
                        ["reason"] = reason.Text.Trim(),
                        ["method"] = ChoiceKey(method),
                        ["party"] = party,
                        ["receiptVersion"] = receipt["id"]
                    }, null, back);
                }
                else if (direct)
                {
                    // Direct deactivation still records whichever method is selected, or null when
                    // none is.
                    await SaveInvoiceOperation("invoiceAdjustment", new JObject
                    {
                        ["receipt"] = Id(receipt),
                        ["action"] = selectedAction,
                        ["reason"] = reason.Text.Trim(),
                        ["method"] = ChoiceKey(method),
                        ["party"] = party,
                        ["receiptVersion"] = receipt["id"]
                    }, null, back);
                }
                else
                {
                    JObject request = new JObject
                    {
                        ["receipt"] = Id(receipt),
                        ["receiptVersionAtRequest"] = receipt["id"],
                        ["action"] = selectedAction,
                        ["reason"] = reason.Text.Trim()
                    };
                    // The replacement method is attached whenever one is selected, whatever the
                    // chosen action.
                    if (method.SelectedItem != null)
                    {
                        request["method"] = ChoiceKey(method);
                    }
                    if (selectedAction == "changeMethod" || (selectedAction == "deactivateInvoice" && registerRole != "CEO"))
                    {
                        request["party"] = party;
                    }
                    // Unlike direct adjustments, the request result is not checked for rejection;
                    // the form goes back right after sync.
                    current.Request("invoiceRequest", request);
                    await SyncRegister();
                    back();
                }
            }, true, false, false);
            formColumn = null;
        }
    }
}
