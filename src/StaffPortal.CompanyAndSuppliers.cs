/*
 * Builds back-office screens in the staff portal window: a company form, a supplier list and
 * editor, a supplier statement with its balance, and a per-supplier stock and profit analysis. It
 * also holds helpers that pause syncing and decide whether a queued record may be retried. Each
 * screen checks permissions, starts a page with DeskPage and a back action, then places fields by
 * pointing the shared formColumn at a panel before each Input call and setting it back to null
 * afterwards. Screens pass each other closures that rebuild the calling screen with its same
 * arguments, so Back returns to the same search, page or supplier.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Markup;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QRCoder;

namespace RenteRo.External {
	public partial class StaffPortal : Window, System.Windows.Markup.IComponentConnector {
		/// <summary>
		/// A null editing value means a new company: no storeSettings check is made, the account
		/// header is shown and saving enters the new company's businesses instead of going back.
		/// </summary>
		void Company(JToken editing, Action back) {
			if (editing != null) RequirePermission("storeSettings");
			DeskPage(editing == null ? "newCompany" : "store", back);
			if (editing == null) AccountHeader.Visibility = Visibility.Visible;
			Card.MaxWidth = 900;
			// The Jobs screen gets a back closure that rebuilds this same form with the same
			// editing record and back action.
			if (editing != null && registerRole == "CEO") ActionButton("companyJobs", () => Jobs(editing, () => Company(editing, back)), false, false, false);
			var details = SettingsCard("companyDetails");
			StackPanel left; StackPanel right; DeskFieldPair(details, out left, out right);
			formColumn = left;
			var name = Input("name", (string)editing?["store_name"] ?? "");
			formColumn = right;
			var reg = Input("reg", (string)editing?["registration_no"] ?? "");
			StackPanel addressLeft; StackPanel addressRight; DeskFieldPair(details, out addressLeft, out addressRight);
			formColumn = addressLeft;
			var address = Input("address1", (string)editing?["address1"] ?? "");
			formColumn = addressRight;
			var secondLine = Input("address2", (string)editing?["address2"] ?? "");
			formColumn = details;
			var phone = Input("phone", (string)editing?["phone"] ?? "");
			var hours = SettingsCard("storeHours");
			StackPanel hourLeft; StackPanel hourRight; DeskFieldPair(hours, out hourLeft, out hourRight);
			formColumn = hourLeft;
			// Stored times are cut to HH:mm by StoreTime, with 09:00 and 18:00 used when the value
			// is blank.
			var opens = Input("opens", StoreTime((string)editing?["opens"], "09:00"));
			formColumn = hourRight;
			var closes = Input("closes", StoreTime((string)editing?["closes"], "18:00"));
			formColumn = hours;
			var ot = Input("storeOT", (string)editing?["ot_hourly"] ?? "0");
			formColumn = null;
			var actions = new WrapPanel {HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0)};
			Fields.Children.Add(actions);
			SettingsAction(actions, "cancel", () => Screen(back), false, false);
			// A new company saves with the "save" label and an existing one with "saveLocal"; only
			// the edit path attaches company_id.
			SettingsAction(actions, editing == null ? "save" : "saveLocal", async () => {
				var values = new JObject {
					["store_name"] = name.Text.Trim(),
					["registration_no"] = reg.Text.Trim(),
					["address1"] = address.Text.Trim(),
					["address2"] = secondLine.Text.Trim(),
					["phone"] = phone.Text.Trim(),
					["opens"] = opens.Text.Trim(),
					["closes"] = closes.Text.Trim(),
					["ot_hourly"] = ot.Text.Trim()
				};
				if (editing != null) {
					// The permission is checked again when Save is clicked, not only when the form
					// was built.
					RequirePermission("storeSettings");
					values["company_id"] = editing["id"];
				}
				// The window may close while the request is pending, so nothing after the await
				// runs once closed is set.
				var saved = await Request("company", values); if (closed) return;
				// A new company continues into its businesses using the company_id returned by the
				// request, and back is not called.
				if (editing == null) { await EnterBusinesses((string)saved["company_id"], false); return; }
				// If the active shop changed while the request was pending, the cached shop is not
				// overwritten with another company's values.
				if (!ReferenceEquals(shop, editing)) return;
				// Copies every saved field except company_id into the cached shop object, cloning
				// each token so shop and values share no JSON nodes.
				foreach (var property in values.Properties().Where(property => property.Name != "company_id")) shop[property.Name] = property.Value.DeepClone();
				if (customerDisplay != null) customerDisplay.StoreName = (string)shop["store_name"];
				back();
			}, true, false);
		}
		/// <summary>
		/// Returns the fallback for null, empty or blank input, otherwise the first five
		/// characters, e.g. "09:30:00" becomes "09:30" and "9:30" stays as it is.
		/// </summary>
		static string StoreTime(string value, string fallback) {
			if (string.IsNullOrWhiteSpace(value)) return fallback;
			return value.Length > 5 ? value.Substring(0, 5) : value;
		}
		/// <summary>
		/// Takes the first non-blank of location, address, city and state, e.g. a blank location
		/// with address "Lot 5" gives "Lot 5"; all blank gives "—".
		/// </summary>
		static string SupplierLocation(JObject body) => new[] {"location", "address", "city", "state"}.Select(key => (string)body[key]).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "—";
		/// <summary>
		/// search and offset are captured by every closure below, so returning from an editor,
		/// statement or analysis restores the same list position.
		/// </summary>
		void Suppliers(string search = "", int offset = 0) {
			RequirePermission("supplierView");
			DeskPage("supplierList", Dashboard);
			Card.MaxWidth = 1460;
			var db = register;
			var registered = db.RegistrationTimes("supplier");
			var canEdit = CanEditContact("supplier");
			// The column keys must stay in the same order as the cells built for each row below.
			var columns = new[] {"recordName", "contact", "customerCity", "customerState", "catalogStatus", "supplierAddress", "supplierLocation", "registeredAt", "entityId"};
			var extra = new Dictionary<string, Func<JObject, Task>>();
			// Statement and analysis actions are added only for users with stockView, and each one
			// checks the permission again when used.
			if (CanOperate("stockView")) {
				extra["supplierActivity"] = row => RunAction(() => Screen(() => { RequirePermission("stockView"); SupplierStatement(row, () => Suppliers(search, offset)); }));
				extra["supplierStockAnalysis"] = row => RunAction(() => Screen(() => { RequirePermission("stockView"); SupplierStockAnalysis(row, () => Suppliers(search, offset)); }));
			}
			// Rows are sorted by record name, and the status cell is translated from the enabled
			// flag, which counts as true when missing. A supplier with no registration time shows
			// "—". The search predicate matches any shown cell or the raw record id.
			inventoryList = new InventoryList(
				T,
				columns,
				db.Records("supplier").OrderBy(RecordName).Select(row => new InventoryList.Row(row, new[] {
					RecordName(row), (string)Body(row)["contact"] ?? "", (string)Body(row)["city"] ?? "", (string)Body(row)["state"] ?? "", T((bool?)Body(row)["enabled"] ?? true ? "customerActive" : "inactiveRecord"), (string)Body(row)["address"] ?? "", SupplierLocation(Body(row)), registered.TryGetValue(Id(row), out var stamp) && stamp != null && stamp.Type != JTokenType.Null ? ((DateTime)stamp).ToString("dd-MMM-yyyy HH:mm") : "—", Id(row)
				})).ToList(),
				"supplierAdd", canEdit ? "supplierEdit" : "viewSelected", "supplierList", canEdit,
				row => RunAction(() => Screen(() => { if (row == null) RequirePermission("supplierEdit"); SupplierEditor(row, () => Suppliers(search, offset)); })),
				// Refresh syncs, then reopens at the same search and page only if the list is still shown.
				() => RunAction(async () => { var list = inventoryList; await SyncRegister(); if (!closed && ReferenceEquals(db, register) && ReferenceEquals(list, inventoryList) && statusKey == null) Suppliers(list.Search, list.Offset); }),
				10, search, offset, "supplierListSearch",
				(row, term) => row.Cells.Any(value => TextMatches(value, term)) || TextMatches((string)row.Record["id"], term), rowActions: extra, emptyKey: "supplierListEmpty"
			);
			inventoryList.FitTableToViewport(Scroll);
			Fields.Children.Add(inventoryList);
		}
		/// <summary>
		/// Viewing needs supplierView and adding also needs supplierEdit. Users without contact
		/// edit rights get the same form with its panel disabled and no Save button.
		/// </summary>
		void SupplierEditor(JObject original, Action back) {
			RequirePermission("supplierView");
			if (original == null) RequirePermission("supplierEdit");
			var db = register;
			var canEdit = CanEditContact("supplier");
			DeskPage(original == null ? "supplierAdd" : canEdit ? "supplierEdit" : "supplier", back);
			Card.MaxWidth = 780;
			// The body is a deep copy, so edits touch the original only through db.Save, which
			// receives both the new body and the original.
			var body = original == null ? new JObject() : (JObject)Body(original).DeepClone();
			var panel = SettingsCard();
			var name = Input("recordName", (string)body["name"] ?? ""); name.MaxLength = 160;
			var contact = Input("contact", (string)body["contact"] ?? ""); contact.MaxLength = 200;
			StackPanel left; StackPanel right; DeskFieldPair(panel, out left, out right);
			formColumn = left;
			var state = Input("customerState", (string)body["state"] ?? ""); state.MaxLength = 100;
			formColumn = right;
			var city = Input("customerCity", (string)body["city"] ?? ""); city.MaxLength = 100;
			formColumn = panel;
			var address = Input("supplierAddress", (string)body["address"] ?? ""); address.MaxLength = 250;
			var location = Input("supplierLocation", (string)body["location"] ?? ""); location.MaxLength = 250;
			var status = CatalogChoice("catalogStatus", (bool?)body["enabled"] ?? true ? "customerActive" : "inactiveRecord", "customerActive", "inactiveRecord");
			panel.IsEnabled = canEdit;
			formColumn = null;
			if (canEdit) Nav("saveLocal", () => {
				// If the register was swapped or edit rights were lost after the form opened, Save
				// throws role_required before anything is written.
				if (!ReferenceEquals(db, register) || !CanEditContact("supplier")) throw new PortalError("role_required");
				// Each field is cleaned through CatalogName or CustomerText, using the same length
				// limits as the input boxes.
				body["name"] = CatalogName(name.Text);
				body["contact"] = CustomerText(contact, 200);
				body["state"] = CustomerText(state, 100);
				body["city"] = CustomerText(city, 100);
				body["address"] = CustomerText(address, 250);
				body["location"] = CustomerText(location, 250);
				body["enabled"] = ChoiceKey(status) == "customerActive";
				db.Save("supplier", body, original, null);
				back();
			}, true);
			// The statement button appears only for existing suppliers, and its back action leads
			// past the editor to the editor's own caller.
			if (original != null && CanOperate("stockView")) Nav("supplierActivity", () => SupplierStatement(original, back), false);
			Nav("cancel", back, false);
		}
		void SupplierStatement(JObject supplier, Action back) {
			RequirePermission("stockView");
			DeskPage("supplierActivity", back);
			// Gathers stock-in, stock-return and supplier-payment records whose body party
			// matches this supplier, newest first by CustomerLedger.Time.
			var items = register.Records("stockIn", "stockReturn", "supplierPayment")
				.Where(row => (string)Body(row)["party"] == Id(supplier))
				.OrderByDescending(CustomerLedger.Time).ToList();
			// Voided records are skipped. Payments reduce the balance, and non-debt purchases and
			// returns add nothing. A debt return subtracts its total, and a debt stock-in adds its
			// total minus InitialStockPaid. For example, a debt stock-in of 500 with 200 paid up
			// front adds 300, and a later payment of 100 leaves a balance of 200.
			var balance = items.Where(row => (bool?)Body(row)["voided"] != true).Sum(row => {
				var body = Body(row); var kind = (string)row["kind"]; var total = (long)body["total"];
				if (kind == "supplierPayment") return -total;
				if ((string)body["method"] != "debt") return 0L;
				return kind == "stockReturn" ? -total : total - InitialStockPaid(row);
			});
			Caption(() => RecordName(supplier), true);
			Caption(() => T("balance") + " · " + Rm(balance), true);
			// Each row shows its time, kind and total, with voided records marked rather than
			// hidden; the search also matches the reference and record id. Opening a stock-in shows
			// its invoice details, anything else its receipt, and back rebuilds this statement.
			string Label(JObject row) => CustomerLedger.Time(row).ToString("g", DisplayCulture) + " · " + T((string)row["kind"]) + " · " +
				Rm((long)Body(row)["total"]) + (((bool?)Body(row)["voided"]).GetValueOrDefault() ? " · " + T("voided") : "");
			BrowseRecords(items, Label, row => Label(row) + " " + (string)Body(row)["reference"] + " " + Id(row), row => {
				Action reopen = () => SupplierStatement(supplier, back);
				if ((string)row["kind"] == "stockIn") StockInvoiceDetails(row, reopen); else Receipt(row, reopen, "back");
			});
		}
		void SupplierStockAnalysis(JObject supplier, Action back, DateTime? from = null, DateTime? to = null) {
			RequirePermission("stockView");
			var today = CustomerLedger.MalaysiaTime(DateTimeOffset.UtcNow).Date;
			// With neither date given, the range runs from the first day of the current month,
			// taken from CustomerLedger.MalaysiaTime, through today. A given end alone leaves from
			// as null, and end falls back to today.
			if (!from.HasValue && !to.HasValue) from = new DateTime(today.Year, today.Month, 1);
			var end = to ?? today;
			// The report is built from every product and every stock-in, stock-return and sale
			// record; it is filtered to this supplier only further down.
			var report = new SupplierInventoryReport(register.Records("product"), register.Records("stockIn", "stockReturn", "sale"), from, end);
			DeskPage("supplierStockAnalysis", back);
			Card.MaxWidth = 1460;
			Caption(() => RecordName(supplier), true);
			var filters = SettingsCard();
			StackPanel left; StackPanel right; DeskFieldPair(filters, out left, out right);
			formColumn = left; var start = CustomerHistoryDate("invoiceFrom", from);
			formColumn = right; var historyEnd = CustomerHistoryDate("supplierAnalysisThrough", end);
			formColumn = filters;
			var toolbar = new WrapPanel {Margin = new Thickness(0, 6, 0, 0)};
			filters.Children.Add(toolbar);
			// View report rebuilds the whole page with the parsed dates, so if both parse to null
			// the month-to-date default applies again.
			SettingsAction(toolbar, "viewReport", () => { if (start.SelectedDate > historyEnd.SelectedDate) throw new PortalError("invalid_date_range"); SupplierStockAnalysis(supplier, back, start.SelectedDate, historyEnd.SelectedDate); return Task.CompletedTask; }, true, false);
			// Names and barcodes come from the report's product details; amounts are in cents and
			// quantities in thousandths.
			string Name(SupplierInventoryReport.Item item) => item.Product != null && report.ProductDetails.TryGetValue(item.Product, out var details) ? (string)details["name"] ?? "" : "";
			string Barcode(SupplierInventoryReport.Item item) => item.Product != null && report.ProductDetails.TryGetValue(item.Product, out var details) ? (string)details["barcode"] ?? "" : "";
			string ToMoney(decimal cents) => "RM " + (cents / 100m).ToString("N2", DisplayCulture);
			string Qty(decimal thousandths) => (thousandths / 1000m).ToString("#,0.###", DisplayCulture);
			// Only this supplier's products with some received, sold or remaining quantity are listed.
			var rows = report.Items.Values.Where(item => item.Supplier == Id(supplier) && (item.ReceivedQty > 0 || item.SoldQty > 0 || item.RemainingQty > 0)).OrderBy(Name).ToList();
			var totals = SettingsCard(); var grid = new System.Windows.Controls.Primitives.UniformGrid {Columns = 5}; totals.Children.Add(grid);
			// Adds one labelled money cell to the five-column totals grid; the calls below fill
			// exactly five cells.
			void Metric(string key, decimal value) {
				var cell = new StackPanel {Margin = new Thickness(0, 0, 12, 8)};
				cell.Children.Add(new TextBlock {Text = T(key)});
				cell.Children.Add(new TextBlock {Text = ToMoney(value), FontWeight = FontWeights.SemiBold});
				grid.Children.Add(cell);
			}
			Metric("supplierAnalysisReceivedValue", rows.Sum(item => item.ReceivedValue));
			Metric("supplierAnalysisRevenue", rows.Sum(item => item.Revenue));
			Metric("supplierAnalysisSoldCost", rows.Sum(item => item.SoldCost));
			Metric("supplierAnalysisProfit", rows.Sum(item => item.Revenue - item.SoldCost));
			Metric("supplierAnalysisAsset", rows.Sum(item => item.RemainingValue));
			formColumn = totals;
			// The returns-credited line appears only when the report holds a credit entry for this
			// supplier.
			if (report.ReturnCredits.TryGetValue(Id(supplier), out var returned)) Caption(() => T("supplierAnalysisReturns") + " · " + ToMoney(returned));
			Caption(() => T("supplierAnalysisBasis"));
			if (report.Items.Values.Any(item => item.Supplier == Id(supplier) && report.IncompleteProducts.Contains(item.Product))) Caption(() => T("supplierAnalysisUnmatched"));
			var products = SettingsCard("supplierAnalysisProducts", null);
			var search = Input("customerPriceSearch", "");
			var empty = Caption(() => T("supplierAnalysisEmpty"));
			var table = StockTable(products, new[] {"productName", "barcode", "supplierAnalysisReceivedQty", "supplierAnalysisReceivedValue", "supplierAnalysisSoldQty", "supplierAnalysisRevenue", "supplierAnalysisProfit", "closingStock", "supplierAnalysisStockValue"}, Enumerable.Empty<string[]>());
			table.MaxHeight = 410; table.CanUserSortColumns = false;
			table.Columns[0].Width = new DataGridLength(2, DataGridLengthUnitType.Star); table.Columns[0].MinWidth = 145;
			var compare = SettingsCard("supplierAnalysisCompare", null);
			Caption(() => T("supplierAnalysisCompareHelp"));
			var compared = Caption(() => "", true);
			var noPurchases = Caption(() => T("supplierAnalysisCompareEmpty"));
			var compareTable = StockTable(compare, new[] {"supplier", "supplierAnalysisAvgCost", "supplierAnalysisReceivedQty", "supplierAnalysisReceivedValue"}, Enumerable.Empty<string[]>());
			compareTable.CanUserSortColumns = false;
			var supplierNames = register.Records("supplier").ToDictionary(Id, RecordName);
			// Groups report items from all suppliers that received stock by product, so a selected
			// product can be compared across suppliers.
			var comparedByProduct = report.Items.Values.Where(item => item.ReceivedQty > 0).ToLookup(item => item.Product);
			// Keyed by array reference, not contents. Each cell array shown in the table maps back
			// to its report item, which is why the map is cleared and refilled on every render.
			var itemsByCells = new Dictionary<string[], SupplierInventoryReport.Item>();
			void UpdateComparison() {
				// With no row selected, or a selection not found in the current map, the
				// comparison card is collapsed.
				var item = table.SelectedItem is string[] cells && itemsByCells.TryGetValue(cells, out var selected) ? selected : null;
				compare.Visibility = item == null ? Visibility.Collapsed : Visibility.Visible;
				if (item == null) return;
				// The barcode is appended after " / " only when it is non-empty.
				compared.Text = Name(item) + (Barcode(item).Length == 0 ? "" : " / " + Barcode(item));
				// An item with no product compares against nothing, and a supplier id missing from
				// supplierNames is shown as the raw id.
				var purchases = (item.Product == null ? Array.Empty<SupplierInventoryReport.Item>() : comparedByProduct[item.Product])
					.Select(row => new {
						Name = supplierNames.TryGetValue(row.Supplier, out var found) ? found : row.Supplier,
						row.AverageCost,
						row.ReceivedQty,
						row.ReceivedValue
					})
					.OrderBy(row => row.AverageCost)
					.ToArray();
				noPurchases.Visibility = purchases.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
				compareTable.Visibility = purchases.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
				compareTable.ItemsSource = purchases.Select(row => new[] {
					row.Name, ToMoney(row.AverageCost), Qty(row.ReceivedQty), ToMoney(row.ReceivedValue)
				}).ToList();
			}
			void Render() {
				var term = search.Text.Trim();
				// An empty search term shows every row; otherwise a row is kept when its name or
				// barcode matches.
				var matches = term.Length == 0 ? rows : rows.Where(item => TextMatches(Name(item), term) || TextMatches(Barcode(item), term)).ToList();
				itemsByCells.Clear();
				table.ItemsSource = matches.Select(item => {
					var cells = new[] {
						Name(item), Barcode(item), Qty(item.ReceivedQty), ToMoney(item.ReceivedValue), Qty(item.SoldQty), ToMoney(item.Revenue), ToMoney(item.Revenue - item.SoldCost), Qty(item.RemainingQty), ToMoney(item.RemainingValue)
					};
					itemsByCells[cells] = item;
					return cells;
				}).ToList();
				empty.Visibility = matches.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
				table.Visibility = matches.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
				// Refreshing the comparison after each render hides it when the old selection is
				// no longer among the new cell arrays.
				UpdateComparison();
			}
			table.SelectionChanged += (sender, e) => UpdateComparison();
			search.TextChanged += (sender, e) => Render();
			// formColumn is reset before the first render. Afterwards typing in the search box
			// re-renders, and changing the selection refreshes the comparison.
			formColumn = null; Render();
		}
		/// <summary>
		/// The register kind of MyKasih product records.
		/// </summary>
		const string MyKasihProductKind = "myKasihProduct";
		/// <summary>
		/// Keeps one pause flag per company, formatted with the invariant culture, e.g. company 42
		/// gives "SyncPaused-42".
		/// </summary>
		static string SyncPauseSetting(long companyId) => "SyncPaused-" + companyId.ToString(CultureInfo.InvariantCulture);
		/// <summary>
		/// Saves the flag, updates the in-memory state, cancels any pending drain request when
		/// pausing, then reapplies the register schedule and refreshes the queue display.
		/// </summary>
		Task SetSyncPaused(bool paused) {
			SaveSetting(SyncPauseSetting((long)shop["id"]), paused ? "yes" : "no");
			syncPaused = paused;
			if (paused) syncDrainRequested = false;
			ApplyRegisterSchedule();
			UpdateQueue();
			return Task.CompletedTask;
		}

		/// <summary>
		/// Maps a record kind to the text key used for its label; kinds not listed are returned
		/// unchanged as their own key.
		/// </summary>
		static string SyncKindLabel(string kind) {
			switch (kind) {
				case "sale": return "syncSaleRecord";
				case "customerPrice": return "customerPrices";
				case "loyaltyPolicy": return "loyaltySettings";
				case "invoiceRequest": return "invoiceRequest";
				case "invoiceAdjustment": return "invoiceAdjustmentHistory";
				case MyKasihProductKind: return "myKasih";
				default: return kind;
			}
		}
		/// <summary>
		/// A record counts as an edit when its previous field is non-empty; unknown kinds are never
		/// retryable.
		/// </summary>
		bool CanRetryRecord(JObject record, RegisterStorage db) {
			var kind = (string)record["kind"]; var edit = !string.IsNullOrEmpty((string)record["previous"]);
			switch (kind) {
				case "product":
				// For products and categories, the second argument is true when no stored record
				// of that kind shares this record's id.
				case "category": return CanEditCatalog(kind, db.Records(kind).All(row => Id(row) != Id(record)));
				case MyKasihProductKind: return CanEditCatalog("myKasih", !edit);
				case "customer":
				case "supplier": return CanEditContact(kind);
				// A sale needs cashiering, and also cashierPrice when any line has manualPrice
				// set.
				case "sale": return CanOperate("cashiering") && (CanOperate("cashierPrice") || !((JArray)Body(record)["lines"]).Any(line => (bool?)line["manualPrice"] == true));
				case "saleReturn": return CanOperate("invoiceReturn");
				case "invoiceRequest":
				case "invoiceAdjustment": return CanOperate("invoiceRequest");
				case "quotation": return CanOperate("quotations");
				case "debtPayment": return CanPayCustomerDebt;
				case "customerPrice": return CanManageCustomerPrices;
				// Stock-in edits need stockEdit, and new stock-ins need stockAdd.
				case "stockIn": return CanOperate(edit ? "stockEdit" : "stockAdd");
				case "stockReturn": return CanOperate("stockReturn");
				case "supplierPayment": return CanOperate("stockPay");
				case "settlement": return CanOperate("settlementClose");
				case "loyaltyPolicy": return CanOperate("loyaltyManage");
				case "loan": return CanOperate("staffInfo");
				default: return false;
			}
		}
	}
}
