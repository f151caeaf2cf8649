/*
 * Runs the till's sale screen: it draws the cart, totals and buyer details, adds, edits and
 * removes lines, switches customer account, and lays out and sizes its own controls. Cart lines
 * are JObjects in `lines`, with `qty` in thousandths and `price` in hundredths, and every line
 * amount is worked out as `(qty * price + 500) / 1000`. Handlers change `lines` or `customer` and
 * then call `redraw`, which leads to `DrawCart`. That method rebuilds the rows and totals, feeds
 * the customer display and saves the draft. Clicks and keys go through `portal.RunAction` and
 * `portal.Screen`, and the `setBusy`/`setReady` pair brackets work that opens modal dialogs.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace RenteRo.External {
	public partial class StaffPortal : Window {
		private sealed partial class SaleScreen
		{
			internal void ShowHeaderText()
			{
				modeLabel.Text = portal.T("cashiering");
				modeValue.Text = portal.T(wholesale ? "wholesaleSale" : "sale");
				cashierLabel.Text = portal.T("saleCashier");
				// A null `staffName` shows a dash rather than an empty field.
				cashierValue.Text = staffName ?? "—";
				dateLabel.Text = portal.T("saleDate");
				buyerLabel.Text = portal.T("customer");
				buyerValue.Text = customer == null ? portal.T("saleWalkIn") : RecordName(customer);
			}
			internal void ShowDate()
			{
				dateValue.Text = DateTime.Now.ToString("g", portal.DisplayCulture);
			}
			internal void ClockTicked(object b, EventArgs __)
			{
				tick();
			}
			internal void StopClock(object b, RoutedEventArgs __)
			{
				clock.Stop();
			}
			internal void ShowAddText()
			{
				add.Content = portal.T("addItem");
			}
			internal void ShowBuyerDetails()
			{
				JObject buyer = customer == null ? null : Body(customer);
				string name = customer == null ? portal.T("saleWalkIn") : RecordName(customer);
				// The ▾ marker, meaning the account can be changed, is left off when a quotation
				// is attached.
				customerAccount.Content = quotation == null ? name + "   ▾" : name;
				AutomationProperties.SetName(customerAccount, portal.T("saleSelectAccount") + " · " + name);
				buyerIdBox.Text = (string)buyer?["buyerId"] ?? "";
				string memberCode = (string)buyer?["memberCode"];
				// Shows a dash for walk-ins and non-members, the member code when there is one,
				// and a tick for a member with no code.
				memberBox.Text = ((bool?)buyer?["member"]).GetValueOrDefault() ? string.IsNullOrWhiteSpace(memberCode) ? "✓" : memberCode : "—";
			}
			internal void ShowActionsHeader()
			{
				actions.Header = portal.T("saleActions");
			}
			internal void SizeGridColumns(object b, SizeChangedEventArgs e)
			{
				if (!e.WidthChanged) return;
				// The width never goes below 400, and 30 is kept back. For example, a new width of
				// 1030 gives 1000, split into columns of 380, 150, 120, 150 and 200. The five
				// shares add up to 1, and the grid must have at least five columns.
				double width = Math.Max(400, e.NewSize.Width - 30);
				double[] shares = { 0.38, 0.15, 0.12, 0.15, 0.20 };
				for (int i = 0; i < shares.Length; i++) grid.Columns[i].Width = width * shares[i];
			}
			internal void ShowEmptyText()
			{
				empty.Text = portal.T("saleEmpty");
			}
			internal void ShowDisplayToggle()
			{
				displayToggle.Content = portal.T(portal.customerDisplay == null ? "saleDisplayOn" : "saleDisplayOff");
				displayToggle.SetResourceReference(Control.ForegroundProperty, portal.customerDisplay == null ? "DeskInk" : "DeskSuccess");
			}
			internal void DisplayToggleLoaded(object b, RoutedEventArgs __)
			{
				// Subscribing on load and unsubscribing on unload stops portal events from
				// reaching a screen that is no longer shown.
				portal.CustomerDisplayChanged += ShowDisplayToggle;
				ShowDisplayToggle();
			}
			internal void DisplayToggleUnloaded(object b, RoutedEventArgs __)
			{
				portal.CustomerDisplayChanged -= ShowDisplayToggle;
				// The customer display stays up when the screen unloads for checkout, and is
				// hidden in every other case.
				if (!continuingCheckout)
					portal.HideDisplay();
			}
			internal void ShowCartActionsText()
			{
				searchProduct.Content = portal.T("saleFindProduct");
				clearCart.Content = portal.T("saleClearCart");
			}
			internal void ArrangeActionBar()
			{
				// The bar counts as narrow when the footer can't fit the three buttons' desired
				// widths plus 232. In that case the alert drops to a second row and spans both
				// columns under the buttons. Otherwise it sits beside them in column 1.
				bool narrow = footer.ActualWidth < searchProduct.DesiredSize.Width + displayToggle.DesiredSize.Width + clearCart.DesiredSize.Width + 232;
				Grid.SetColumnSpan(cartActions, narrow ? 2 : 1);
				Grid.SetColumn(alert, !narrow ? 1 : 0);
				Grid.SetColumnSpan(alert, narrow ? 2 : 1);
				Grid.SetRow(alert, narrow != false ? 1 : 0);
				alert.Margin = narrow ? new Thickness(0, 6, 0, 0) : new Thickness(10, 0, 0, 0);
			}
			internal void FooterSizeChanged(object b, SizeChangedEventArgs __)
			{
				ArrangeActionBar();
			}
			internal void SearchSizeChanged(object b, SizeChangedEventArgs __)
			{
				ArrangeActionBar();
			}
			internal void ToggleSizeChanged(object b, SizeChangedEventArgs __)
			{
				ArrangeActionBar();
			}
			internal void ClearSizeChanged(object b, SizeChangedEventArgs __)
			{
				ArrangeActionBar();
			}
			internal async void DisplayToggleClicked(object b, RoutedEventArgs __)
			{
				await portal.RunAction(ToggleDisplay);
				setReady();
			}
			internal Task ToggleDisplay()
			{
				return portal.Screen(ToggleDisplayNow);
			}
			internal void ToggleDisplayNow()
			{
				portal.ToggleCustomerDisplay(RefreshDisplay);
			}
			internal void RefreshDisplay()
			{
				portal.UpdateDisplay(lines, total(), wholesale, customer == null ? portal.T("saleWalkIn") : RecordName(customer));
			}
			internal void ShowAlert(string message)
			{
				// Returning early for an unchanged message stops screen readers from announcing
				// the same alert again.
				if (alertText.Text == (message ?? "")) return;
				alertText.Text = message ?? "";
				// A null message clears the text and collapses the alert.
				alert.Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
				// The live-region event is only raised when an accessibility client is listening,
				// so assistive tech reads out new alerts.
				if (message != null && AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
					UIElementAutomationPeer.CreatePeerForElement(alertText)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
			}
			internal void ShowTotalsText()
			{
				mykCountLabel.Text = portal.T("saleMyKasihItems");
				mykAmountLabel.Text = portal.T("saleMyKasihAmount");
				nonMykLabel.Text = portal.T("saleNonMyKasih");
				roundingLabel.Text = portal.T("saleRounding");
				totalCaption.Text = portal.T("saleTotal").ToUpperInvariant();
			}
			internal void ShowPayText()
			{
				pay.Content = portal.T("salePay") + "  ·  F12";
			}
			internal void DrawCart()
			{
				var rows = new List<SaleRow>();
				for (int i = 0; i < lines.Count; i++)
				{
					var line = lines[i];
					// Each amount is rounded half up to the cent. For example, qty 1500 (1.5 kg)
					// at price 1299 gives (1948500 + 500) / 1000 = 1949.
					long qty = (long)line["qty"], price = (long)line["price"];
					rows.Add(new SaleRow {
						Index = i, Name = (string)line["name"] + (line["customerPrice"] != null ? " · " + portal.T("customerPriceLabel") : ((bool?)line["customerPricePending"]).GetValueOrDefault() ? " · " + portal.T("customerPriceReview") : ""),
						Quantity = SaleAmounts.QuantityText(line), Price = Rm(price) + (SaleAmounts.IsWeighed(line) ? "/kg" : ""), Amount = Rm((qty * price + 500) / 1000),
						EditText = portal.T("saleEdit"), DeleteText = portal.T("saleDelete")
					});
				}
				// The row keeps its selection across redraws. When nothing was selected, the last
				// row is chosen. The index is clamped to the new count, so an empty cart ends with
				// index -1 and no selection.
				int selected = list.SelectedIndex;
				list.ItemsSource = rows;
				list.SelectedIndex = Math.Min(selected < 0 ? rows.Count - 1 : selected, rows.Count - 1);
				empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
				// Clear and Pay are only enabled while the cart has lines.
				clearCart.IsEnabled = pay.IsEnabled = rows.Count > 0;
				long sum = total();
				totalLabel.Text = Rm(sum);
				var myKasihLines = lines.Where(l => ((bool?)l["myKasih"]).GetValueOrDefault()).ToList();
				// The subsidised subtotal uses the same per-line rounding as the rows, so the
				// remainder shown as non-subsidised matches the total.
				long myKasihSum = myKasihLines.Sum(l => ((long)l["qty"] * (long)l["price"] + 500) / 1000);
				mykCount.Text = myKasihLines.Count.ToString();
				mykAmount.Text = Rm(myKasihSum);
				nonMyk.Text = Rm(sum - myKasihSum);
				// The rounding line is the gap between the cash total from `SaleAmounts.CashTotal`
				// and the exact sum.
				rounding.Text = Rm(SaleAmounts.CashTotal(sum) - sum);
				buyerValue.Text = customer == null ? portal.T("saleWalkIn") : RecordName(customer);
				showBuyer();
				portal.UpdateDisplay(lines, sum, wholesale, buyerValue.Text);
				// The draft is saved on every redraw. `DeepClone` stores a separate copy, so later
				// edits to `lines` don't change the saved draft.
				portal.register.UpdateDraft(draftKey, new JObject { ["party"] = Id(customer), ["lines"] = lines.DeepClone() });
			}
			internal void DrawSelection()
			{
				var row = list.SelectedItem as SaleRow;
				selectedName.Text = row == null ? portal.T("saleNoItem") : row.Name;
				selectedMath.Text = row == null ? "" : row.Quantity + "  ×  " + row.Price;
				selectedAmount.Text = row == null ? "" : "=  " + row.Amount;
			}
			internal void ListSelectionChanged(object b, SelectionChangedEventArgs __)
			{
				showSelection();
			}
			internal async void CustomerAccountClicked(object b, RoutedEventArgs __)
			{
				await portal.RunAction(PickCustomer);
			}
			internal Task PickCustomer()
			{
				return portal.Screen(PickCustomerNow);
			}
			internal void PickCustomerNow()
			{
				JObject picked;
				// Once the modal picker closes, the customer only changes if this sale's register
				// is still the active one and the portal hasn't closed.
				if (portal.PickSalesCustomer(saleRegister.Records(new[] { "customer" }), customer, out picked, true) && portal.register == saleRegister && !portal.closed)
				{
					setBusy();
					// Lines are repriced before `customer` is replaced, while the previous
					// customer is still set.
					repriceFor(picked, true);
					customer = picked;
					redraw();
				}
				setReady();
			}
			internal void AddProduct(JObject product)
			{
				long qty;
				// A null product means no match was found. The code text is selected so it can be
				// typed over, and the error key is thrown for the caller to show.
				if (product == null) { readyForScan(); code.SelectAll(); throw new PortalError("saleBarcodeMissing"); }
				if (SaleAmounts.IsWeighed(Body(product)))
				{
					var dialog = new DeskDialog(portal, portal.darkPalette, portal.T("saleEnterWeight"), RecordName(product), "product", portal.T("cancel"), 520);
					qty = 0;
					// The validator parses the weight into thousandths of a kilo, from 1 to
					// 99999999. It returns the translated error so the dialog stays open, or null
					// to accept.
					dialog.AddTextField(portal.T("saleWeightKg"), "", portal.T("addItem"), delegate(string value) {
						try {
							qty = Units(value.Trim(), 1000, 1, SaleAmounts.MaxQuantity);
						} catch (PortalError error) { return portal.T(error.Message); }
						return null;
					});
					// Cancelling the weight dialog, or leaving the screen while it is open, adds
					// nothing and restores the scan state.
					if (!portal.ShowDeskDialog(dialog) || portal.register != saleRegister || portal.closed) { code.SelectAll(); setReady(); return; }
				}
				else qty = ReadSaleQuantity(quantity.Text, "unit");
				JObject line = priceLine(NewLine(product, qty), customer, true, product);
				// `AddLine` returns the index that gets selected and scrolled into view after the
				// redraw.
				int index = SaleAmounts.AddLine(lines, line);
				// The scan inputs are reset to an empty code, the first product and a quantity of
				// 1, ready for the next item.
				code.Clear();
				productBox.SelectedIndex = 0;
				quantity.Text = "1";
				redraw();
				list.SelectedIndex = index;
				list.ScrollIntoView(list.SelectedItem);
				readyForScan();
			}
			internal JObject NewLine(JObject product, long qty)
			{
				return CreateSaleLine(product, qty, wholesale, id => products.FirstOrDefault(row => Id(row) == id));
			}
			internal void AddFromInput()
			{
				string chosen = Id(pick());
				setBusy();
				// With an empty code box and no product picked, nothing is added. Which message is
				// thrown depends on `chosen`.
				if (string.IsNullOrWhiteSpace(code.Text) && pick() == null) { readyForScan(); throw new PortalError(chosen.Length > 0 ? "saleBarcodeMissing" : "saleChooseProduct"); }
				// Typed or scanned code takes priority over the product chosen in the list.
				AddProduct(string.IsNullOrWhiteSpace(code.Text) ? pick() : ProductByBarcode(products, code.Text));
			}
			internal void FindAndAdd()
			{
				setBusy();
				JObject found = portal.FindSalesProduct(products, wholesale);
				// `AddProduct` takes care of the ready state itself, so `setReady` only runs here
				// when the search found nothing.
				if (found != null) { AddProduct(found); return; }
				setReady();
			}
			internal async void SearchProductClicked(object b, RoutedEventArgs __)
			{
				await portal.RunAction(FindScreen);
			}
			internal Task FindScreen()
			{
				return portal.Screen(find);
			}
			internal Task AddClickedScreen()
			{
				return portal.Screen(addLine);
			}
			internal Task AddKeyScreen()
			{
				return portal.Screen(addLine);
			}
			internal void RemoveLine(int index)
			{
				// Indexes outside the cart are ignored.
				if (index >= 0 && index < lines.Count) { lines.RemoveAt(index); redraw(); readyForScan(); }
			}
			internal Task ClearCartScreen()
			{
				return portal.Screen(ClearCart);
			}
			internal void ClearCart()
			{
				// The cart is only cleared after confirmation, and only when it has lines.
				if (lines.Count > 0 && portal.ConfirmAction("saleClearCart", "saleConfirmClearCart", "saleClearCart", "cancel", "cashiering", true)) { lines.Clear(); redraw(); }
				setReady();
			}
			internal void EditLine(int index)
			{
				if (index < 0 || index >= lines.Count) return;
				JObject line = (JObject)lines[index];
				long priorPrice = (long)line["price"];
				bool canPrice = portal.saleManualPriceSupported && portal.CanOperate("cashierPrice");
				var dialog = new DeskDialog(portal, portal.darkPalette, (string)line["name"], portal.saleManualPriceSupported ? null : portal.T("saleManualPriceUnavailable"), "product", portal.T("cancel"), 520);
				bool weighed = SaleAmounts.IsWeighed(line);
				// Shows quantity in natural units with up to three decimals. For example, a stored
				// qty of 1500 shows as "1.5".
				var qtyField = dialog.AddInput(portal.T(weighed ? "saleWeightKg" : "editQty"), ((decimal)(long)line["qty"] / 1000m).ToString("0.###"), false);
				// The price field is read-only when manual pricing isn't supported or the operator
				// lacks the `cashierPrice` right.
				var priceField = dialog.AddInput(portal.T(weighed ? "saleEditKgPrice" : "saleEditUnitPrice"), AmountText(priorPrice), !canPrice);
				dialog.FocusOnOpen(qtyField, true);
				// `field` follows which input is being parsed, so a parse error focuses and
				// selects the input that failed.
				dialog.SetFormSubmit(portal.T("updateItem"), () => { TextBox field = qtyField;
					try {
						long qty = ReadSaleQuantity(qtyField.Text, (string)line["saleUnit"]);
						field = priceField;
						long price = Units(priceField.Text, 100, 0, SaleAmounts.MaxUnitPrice);
						// The permission check is repeated here, so a changed price is refused
						// with `role_required` even if the field was edited.
						if (price != priorPrice && (!portal.saleManualPriceSupported || !portal.CanOperate("cashierPrice"))) return portal.T("role_required");
						line["qty"] = qty;
						// A changed price is flagged as manual and the customer-price markers are
						// removed, so `DrawCart` no longer tags the line. The line is edited in
						// place inside `lines`.
						if (price != priorPrice) { line["price"] = price; line["manualPrice"] = true; line.Remove("customerPrice"); line.Remove("customerPricePending"); }
						return null;
					} catch (PortalError error) { field.Focus(); field.SelectAll(); return portal.T(error.Message); } });
				if (portal.ShowDeskDialog(dialog))
					redraw();
				setReady();
			}
			internal bool CustomerStillEnabled(JObject row)
			{
				// A missing `enabled` flag counts as enabled. Only an explicit false excludes the
				// row.
				return Id(row) == Id(customer) && (bool?)Body(row)["enabled"] != false;
			}
			internal JObject CustomerPriceFor(JToken line)
			{
				return portal.CustomerPrice(Id(customer), (string)line["product"]);
			}
			internal bool ProductUnavailable(JToken line)
			{
				// True when no enabled product has the line's product id. As elsewhere, a missing
				// `enabled` counts as enabled.
				return !products.Any(row => Id(row) == (string)line["product"] && (bool?)Body(row)["enabled"] != false);
			}
			internal bool CustomerStillListed(JObject row)
			{
				return Id(row) == Id(customer) && (bool?)Body(row)["enabled"] != false;
			}
			internal Task FindOnKeyScreen()
			{
				return portal.Screen(find);
			}
			internal void FitHeight()
			{
				// Skipped until the scroll viewer has a real viewport height.
				if (portal.Scroll.ViewportHeight <= 0) return;
				double content = header.DesiredSize.Height + scan.DesiredSize.Height + party.DesiredSize.Height + footer.DesiredSize.Height;
				double viewport = portal.Scroll.ViewportHeight - portal.Card.Padding.Top - portal.Card.Padding.Bottom;
				// The root fills the visible area inside the card padding, and grows past it to
				// the content height plus 48 when there is more content.
				root.Height = Math.Max(content + 48, viewport);
			}
			internal void FitScrollChanged(object b, ScrollChangedEventArgs e)
			{
				// Only changes in viewport height matter. Plain scrolling doesn't resize the root.
				if (e.ViewportHeightChange != 0) FitHeight();
			}
			internal void FitLoaded(object b, RoutedEventArgs __)
			{
				portal.Scroll.ScrollChanged += fit;
				FitHeight();
			}
			internal void FitUnloaded(object b, RoutedEventArgs __)
			{
				portal.Scroll.ScrollChanged -= fit;
			}
			internal void FitSizeChanged(object b, SizeChangedEventArgs __)
			{
				FitHeight();
			}
			internal void RedrawAll()
			{
				redraw();
				showSelection();
			}
		}

		/// <summary>
		/// Cash and sale totals are capped at RM 999,999,999.99, the largest total a sale line
		/// array may reach.
		/// </summary>
		internal const long MaximumCountedCash = SaleAmounts.MaxTotal;

		/// <summary>
		/// Reads a quantity typed in natural units into thousandths (1.5 gives 1500). Items sold by
		/// the unit take whole units only; weighed lines and lines without a sale unit (fractional
		/// quotation lines) take up to three decimals.
		/// </summary>
		private static long ReadSaleQuantity(string text, string saleUnit)
		{
			long qty = Units((text ?? "").Trim(), 1000, 1, SaleAmounts.MaxQuantity);
			if (saleUnit == "unit" && qty % 1000 != 0) throw new PortalError("saleWholeUnits");
			return qty;
		}

		/// <summary>
		/// Builds a cart line for product at its list price. The line keeps the product's prices,
		/// units, stock book and loyalty and MyKasih flags, which pricing, receipts and stock read
		/// from the line. Packs are resolved up to two parent levels through lookup, as stock lines
		/// are, giving the base product, the unit factor and the parent versions.
		/// </summary>
		private static JObject CreateSaleLine(JObject product, long qty, bool wholesale, Func<string, JObject> lookup)
		{
			JObject value = Body(product);
			JObject baseProduct = product;
			long factor = 1;
			JArray packVersions = new JArray();
			for (int level = 0; level < 2 && !string.IsNullOrEmpty((string)Body(baseProduct)["parent"]); level++)
			{
				factor = checked(factor * ((long?)Body(baseProduct)["packSize"]).GetValueOrDefault(1));
				string parent = (string)Body(baseProduct)["parent"];
				baseProduct = lookup(parent) ?? throw new PortalError("missing_reference");
				packVersions.Add(baseProduct["id"]);
			}
			JObject line = new JObject
			{
				["product"] = Id(product), ["version"] = product["id"], ["name"] = RecordName(product), ["barcode"] = value["barcode"],
				["qty"] = qty, ["retail"] = (long?)value["retail"] ?? 0, ["wholesale"] = (long?)value["wholesale"] ?? 0,
				["promo"] = (long?)value["promo"] ?? 0, ["memberPrice"] = (long?)value["memberPrice"] ?? 0,
				["saleUnit"] = value["saleUnit"] ?? "unit", ["book"] = value["book"] ?? "generalBook", ["kgUnit"] = value["kgUnit"] ?? 1000,
				["myKasih"] = (bool?)value["myKasih"] ?? false, ["earnsPoints"] = (bool?)value["earnsPoints"] ?? false,
				["baseProduct"] = Id(baseProduct), ["factor"] = factor, ["packVersions"] = packVersions
			};
			line["price"] = SalePrice(line, wholesale, null);
			return line;
		}

		/// <summary>
		/// Opens the till: a retail or wholesale sale, or the sale of a quotation. The cart comes
		/// back from the register's draft (the quotation's draft, or one draft each for retail and
		/// wholesale), so leaving the till and coming back keeps it. The screen is a header with the
		/// sale type, cashier, date and buyer; the scan row (barcode, product, quantity, add); the
		/// cart with edit and delete on each row; the selected line, buyer and totals with Pay; and
		/// the action bar (find product, customer display, clear cart) with the alert line.
		/// </summary>
		private void OpenSaleCart(bool wholesale, JObject quotation)
		{
			RequirePermission("cashiering");
			var screen = new SaleScreen
			{
				portal = this, saleRegister = register, wholesale = wholesale, quotation = quotation,
				draftKey = quotation != null ? QuotationDraftKey(quotation) : (wholesale ? "wholesale-sale" : "retail-sale"),
				staffName = string.IsNullOrWhiteSpace(UsernameValue.Text) ? signedInEmail : UsernameValue.Text,
				products = register.Records("product"), productRevision = register.RecordRevision
			};
			JObject draft = register.Draft(screen.draftKey);
			screen.lines = draft?["lines"] as JArray ?? new JArray();
			screen.initialCustomer = (string)draft?["party"] ?? (quotation == null ? null : (string)Body(quotation)["party"]);
			screen.customer = register.Records("customer").FirstOrDefault(screen.IsInitialCustomer);
			screen.PriceLines(screen.customer, false);

			DeskPage(wholesale ? "wholesaleSale" : "sale", null);
			Card.MaxWidth = double.PositiveInfinity; Card.Margin = new Thickness(12); Card.Padding = new Thickness(16);
			Border Section(UIElement child)
			{
				var section = new Border { Child = child, CornerRadius = new CornerRadius(18), Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 8), BorderThickness = new Thickness(1) };
				section.SetResourceReference(Border.BackgroundProperty, "DeskCard");
				section.SetResourceReference(Border.BorderBrushProperty, "DeskStroke");
				return section;
			}
			TextBlock Pair(Panel panel, out TextBlock label)
			{
				var pair = new StackPanel { Margin = new Thickness(0, 0, 24, 0) };
				label = DeskParts.Text(12, true, "DeskMuted");
				TextBlock value = DeskParts.Text(15, true, "DeskInk");
				pair.Children.Add(label); pair.Children.Add(value); panel.Children.Add(pair);
				return value;
			}
			screen.root = new Grid();
			foreach (GridLength height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
				screen.root.RowDefinitions.Add(new RowDefinition { Height = height });

			// Header: back, sale type, cashier, date, buyer and the quotation number.
			var headerRow = new DockPanel();
			screen.backText = new TextBlock();
			var back = new Button { Content = screen.backText, Margin = new Thickness(0, 0, 18, 0), MinHeight = 36, Padding = new Thickness(14, 4, 14, 4), VerticalAlignment = VerticalAlignment.Center };
			back.Click += async (_, __) => await RunAction(screen.Leave);
			RegisterPageBack(back);
			DockPanel.SetDock(back, Dock.Left);
			headerRow.Children.Add(back);
			var headerFacts = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
			headerRow.Children.Add(headerFacts);
			screen.modeValue = Pair(headerFacts, out screen.modeLabel);
			screen.cashierValue = Pair(headerFacts, out screen.cashierLabel);
			screen.dateValue = Pair(headerFacts, out screen.dateLabel);
			screen.buyerValue = Pair(headerFacts, out screen.buyerLabel);
			if (quotation != null)
			{
				screen.quoteNumber = DeskParts.Text(15, true, "DeskAccent");
				screen.quoteNumber.VerticalAlignment = VerticalAlignment.Bottom;
				headerFacts.Children.Add(screen.quoteNumber);
			}
			screen.header = Section(headerRow);

			// Scan row: barcode, product pick, quantity and add.
			var scanBar = new WrapPanel();
			TextBox Field(double width, string key, Func<TextBox> create, out StackPanel field)
			{
				field = ScanField(scanBar, width);
				TextBlock caption = DeskParts.Text(12, true, "DeskMuted");
				caption.Margin = new Thickness(0, 0, 0, 4);
				Bind(() => caption.Text = T(key));
				field.Children.Add(caption);
				TextBox box = create?.Invoke();
				if (box != null) field.Children.Add(box);
				return box;
			}
			screen.code = Field(240, "barcode", () => new TextBox { MinHeight = 38 }, out _);
			Field(320, "product", null, out StackPanel productField);
			screen.productBox = new ComboBox { MinHeight = 38, IsEditable = false, Style = (Style)FindResource("DeskSelect") };
			productField.Children.Add(screen.productBox);
			PopulateSaleProducts(screen.productBox, screen.products, null);
			screen.quantity = Field(150, "quantity", () => new TextBox { MinHeight = 38, Text = "1" }, out _);
			screen.add = new Button { MinHeight = 38, Margin = new Thickness(6, 20, 6, 8), Padding = new Thickness(16, 4, 16, 4), Style = (Style)FindResource("DeskPrimaryButton") };
			scanBar.Children.Add(screen.add);
			screen.scan = Section(scanBar);

			// Cart: name, quantity, price, amount and the row buttons, with the empty text over it.
			screen.grid = new GridView();
			foreach (var (field, key) in new[] { ("Name", "productName"), ("Quantity", "lineQty"), ("Price", "linePrice"), ("Amount", "lineTotal") })
			{
				var column = new GridViewColumn { DisplayMemberBinding = new System.Windows.Data.Binding(field) };
				Bind(() => screen.Translate(column, key));
				screen.grid.Columns.Add(column);
			}
			screen.actions = new GridViewColumn { CellTemplate = RowActions() };
			screen.grid.Columns.Add(screen.actions);
			screen.list = new ListView { View = screen.grid, SelectionMode = SelectionMode.Single, Margin = new Thickness(0, 0, 0, 8) };
			screen.empty = DeskParts.Text(15, false, "DeskMuted");
			screen.empty.HorizontalAlignment = HorizontalAlignment.Center;
			screen.empty.VerticalAlignment = VerticalAlignment.Center;
			screen.empty.IsHitTestVisible = false;
			var cart = new Grid();
			cart.Children.Add(screen.list);
			cart.Children.Add(screen.empty);

			// Selected line and buyer on the left; totals and Pay on the right.
			var partyGrid = new Grid();
			partyGrid.ColumnDefinitions.Add(new ColumnDefinition());
			partyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			var buyerColumn = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
			partyGrid.Children.Add(buyerColumn);
			screen.selectedName = DeskParts.Text(17, true, "DeskInk");
			screen.selectedMath = DeskParts.Text(14, false, "DeskMuted");
			screen.selectedAmount = DeskParts.Text(17, true, "DeskInk");
			buyerColumn.Children.Add(screen.selectedName);
			buyerColumn.Children.Add(screen.selectedMath);
			buyerColumn.Children.Add(screen.selectedAmount);
			screen.customerAccount = new Button { MinHeight = 38, Margin = new Thickness(0, 12, 0, 6), HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(14, 4, 14, 4) };
			screen.customerAccount.IsEnabled = quotation == null;
			buyerColumn.Children.Add(screen.customerAccount);
			DeskFieldPair(buyerColumn, out StackPanel buyerIdColumn, out StackPanel memberColumn);
			TextBox Detail(Panel column, string key)
			{
				TextBlock caption = DeskParts.Text(12, true, "DeskMuted");
				Bind(() => caption.Text = T(key));
				var box = new TextBox { IsReadOnly = true, IsTabStop = false, MinHeight = 34 };
				Bind(() => AutomationProperties.SetName(box, T(key)));
				column.Children.Add(caption); column.Children.Add(box);
				return box;
			}
			screen.buyerIdBox = Detail(buyerIdColumn, "saleBuyerId");
			screen.memberBox = Detail(memberColumn, "member");
			var totals = new StackPanel { MinWidth = 260 };
			Grid.SetColumn(totals, 1);
			partyGrid.Children.Add(totals);
			var figures = new UniformGrid { Columns = 2 };
			totals.Children.Add(figures);
			StackPanel Cell() { var cell = new StackPanel { Margin = new Thickness(4, 0, 4, 0) }; figures.Children.Add(cell); return cell; }
			screen.mykCount = Figure(Cell(), false, out screen.mykCountLabel);
			screen.mykAmount = Figure(Cell(), false, out screen.mykAmountLabel);
			screen.nonMyk = Figure(Cell(), false, out screen.nonMykLabel);
			screen.rounding = Figure(Cell(), false, out screen.roundingLabel);
			screen.totalLabel = Figure(totals, true, out screen.totalCaption);
			screen.totalLabel.FontSize = 30;
			screen.pay = new Button { MinHeight = 48, Margin = new Thickness(0, 10, 0, 0), FontSize = 17, Style = (Style)FindResource("DeskPrimaryButton") };
			totals.Children.Add(screen.pay);
			screen.party = Section(partyGrid);

			// Action bar: find product, customer display and clear cart, with the alert beside or below.
			screen.footer = new Grid();
			screen.footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			screen.footer.ColumnDefinitions.Add(new ColumnDefinition());
			screen.footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			screen.footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			screen.cartActions = new WrapPanel();
			screen.footer.Children.Add(screen.cartActions);
			Button BarButton() { var button = new Button { MinHeight = 38, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(14, 4, 14, 4) }; screen.cartActions.Children.Add(button); return button; }
			screen.searchProduct = BarButton();
			screen.displayToggle = BarButton();
			screen.clearCart = BarButton();
			screen.alertText = DeskParts.Text(13, true, "DeskDangerInk");
			screen.alertText.TextWrapping = TextWrapping.Wrap;
			AutomationProperties.SetLiveSetting(screen.alertText, AutomationLiveSetting.Assertive);
			screen.alert = new Border { Child = screen.alertText, Padding = new Thickness(12, 6, 12, 6), CornerRadius = new CornerRadius(12), Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center };
			screen.alert.SetResourceReference(Border.BackgroundProperty, "DeskDangerSoft");
			screen.footer.Children.Add(screen.alert);

			UIElement[] rows = { screen.header, screen.scan, cart, screen.party, screen.footer };
			for (int row = 0; row < rows.Length; row++) { Grid.SetRow(rows[row], row); screen.root.Children.Add(rows[row]); }
			Fields.Children.Add(screen.root);

			// The handlers reach each other through these delegates.
			screen.total = screen.LinesTotal;
			screen.redraw = screen.DrawCart;
			screen.showSelection = screen.DrawSelection;
			screen.showBuyer = screen.ShowBuyerDetails;
			screen.tick = screen.ShowDate;
			screen.find = screen.FindAndAdd;
			screen.addLine = screen.AddFromInput;
			screen.remove = screen.RemoveLine;
			screen.edit = screen.EditLine;
			screen.complete = screen.CompleteSale;
			screen.pick = screen.SelectedProduct;
			screen.resumeBarcode = screen.OnResumeBarcode;
			screen.fit = screen.FitScrollChanged;
			screen.repriceFor = screen.PriceLines;
			screen.priceLine = screen.PriceLine;
			screen.leaveSale = screen.Leave;
			// While a step that opens dialogs runs, the scan row takes no input; ready gives it back
			// and returns focus to the barcode box once layout settles, readyForScan at once.
			screen.setBusy = () => screen.scan.IsEnabled = false;
			screen.setReady = () => { screen.scan.IsEnabled = true; screen.ResumeBarcode(); };
			screen.readyForScan = () => { screen.scan.IsEnabled = true; screen.FocusBarcode(); };
			// Errors of this page show in its alert line, and the scan row is ready again after one.
			showPageStatus = message => { screen.ShowAlert(message); if (message != null) screen.readyForScan(); };

			screen.clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
			screen.clock.Tick += screen.ClockTicked;
			screen.clock.Tick += screen.OnRecordsChanged;
			screen.root.Unloaded += screen.StopClock;
			screen.root.Loaded += screen.OnLoaded;
			screen.root.Unloaded += screen.OnUnloaded;
			screen.root.Loaded += screen.FitLoaded;
			screen.root.Unloaded += screen.FitUnloaded;
			foreach (FrameworkElement part in new FrameworkElement[] { screen.header, screen.scan, screen.party, screen.footer })
				part.SizeChanged += screen.FitSizeChanged;
			screen.displayToggle.Loaded += screen.DisplayToggleLoaded;
			screen.displayToggle.Unloaded += screen.DisplayToggleUnloaded;
			screen.list.SizeChanged += screen.SizeGridColumns;
			screen.list.SelectionChanged += screen.ListSelectionChanged;
			screen.footer.SizeChanged += screen.FooterSizeChanged;
			screen.searchProduct.SizeChanged += screen.SearchSizeChanged;
			screen.displayToggle.SizeChanged += screen.ToggleSizeChanged;
			screen.clearCart.SizeChanged += screen.ClearSizeChanged;
			screen.customerAccount.Click += screen.CustomerAccountClicked;
			screen.searchProduct.Click += screen.SearchProductClicked;
			screen.displayToggle.Click += screen.DisplayToggleClicked;
			screen.add.Click += (_, __) => screen.OnProductAction();
			screen.clearCart.Click += (_, __) => screen.OnCartAction();
			screen.pay.Click += (_, __) => screen.OnCompleteClick();
			screen.code.KeyDown += (_, e) => screen.OnCodeKeyDown(e);
			screen.list.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler((_, e) => screen.OnRowButtonClick(e)));
			screen.root.PreviewKeyDown += screen.SaleKeyDown;

			Bind(screen.ShowHeaderText);
			Bind(screen.ShowDate);
			if (quotation != null) Bind(() => screen.ShowQuotationNumber(screen.quoteNumber));
			Bind(screen.ApplyBackText);
			Bind(screen.ShowAddText);
			Bind(screen.ApplyAutomationNames);
			Bind(screen.ShowActionsHeader);
			Bind(screen.ShowEmptyText);
			Bind(screen.ShowCartActionsText);
			Bind(screen.ShowDisplayToggle);
			Bind(screen.ShowTotalsText);
			Bind(screen.ShowPayText);
			Bind(screen.RedrawAll);
			screen.clock.Start();
		}
	}
}
