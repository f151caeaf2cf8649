/*
 * Builds the staff and stock back-office screens: action tiles that relabel with the language and
 * run their action through RunAction, loan rows that are approved or rejected with a reason, a
 * filterable staff table that opens profiles and payroll terms, and a stock-in invoice editor that
 * turns catalog products into priced lines with pack factors and works out the paid amount and
 * balance. Small holder classes carry the StaffPortal instance, controls and current rows that a
 * screen's handlers share. Their methods are handed out as delegates. Writes check that the
 * register is still the one the screen was built for.
 */
#pragma warning disable IDE1006, CA1062, CA1307, CA1308, CA1512

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WinForms = System.Windows.Forms;

namespace RenteRo.External {
    public partial class StaffPortal {
        private sealed partial class StaffMenuTiles {
            public StaffPortal portal;
            public Panel actions;
            /// <summary>
            /// Builds one tile: icon badge, chevron and a label row. The label text is only set by
            /// Relabel, which is registered through Bind rather than assigned here. Clicks go
            /// through the tile's OnClick so every tile action runs inside RunAction.
            /// </summary>
            internal void AddTile(string title, string icon, string color, Func<Task> open) { ActionTile b = new ActionTile(); b.owner = this; b.title = title; b.open = open; Grid content = new Grid(); content.RowDefinitions.Add(new RowDefinition()); content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); content.Children.Add(new Border { Width = 46, Height = 46, CornerRadius = new CornerRadius(15), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Background = DeskPalette.Brush(color), Child = RegisterDashboard.Icon(icon, Brushes.White, 24, "DeskInk") }); Viewbox chevron = RegisterDashboard.Icon("arrow", null, 15, "DeskMuted"); chevron.HorizontalAlignment = HorizontalAlignment.Right; chevron.VerticalAlignment = VerticalAlignment.Top; content.Children.Add(chevron); b.label = new TextBlock { FontSize = 17, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 0) }; Grid.SetRow(b.label, 1); content.Children.Add(b.label); b.button = new Button { Style = (Style)portal.FindResource("Tile"), Content = content }; portal.Bind(new Action(b.Relabel)); b.button.Click += new RoutedEventHandler(b.OnClick); actions.Children.Add(b.button); }
        }

        /// <summary>
        /// Keeps one tile's label, button and action together so Relabel and OnClick can reach them
        /// after the tile is created.
        /// </summary>
        private sealed class ActionTile {
            public TextBlock label;
            public string title;
            public Button button;
            public Func<Task> open;
            public StaffMenuTiles owner;
            public ActionTile() {
            }
            /// <summary>
            /// The automation name is copied from the translated label so assistive tools read the
            /// same text that is shown.
            /// </summary>
            internal void Relabel() { label.Text = owner.portal.T(title); AutomationProperties.SetName(button, label.Text); }
            /// <summary>
            /// async void because it is a routed event handler; the work itself is awaited inside
            /// RunAction.
            /// </summary>
            internal async void OnClick(object b, RoutedEventArgs __) { await owner.portal.RunAction(open); }
        }
        
        private sealed class LoanCard {
            public JObject row;
            public TextBlock status;
            public string state;
            public JObject body;
            public string name;
            public string date;
            public WrapPanel review;
            public StaffPortal portal;
            public LoanCard() {
            }
            /// <summary>
            /// Shows the translated loan state in the row's status text.
            /// </summary>
            internal void ShowState() { status.Text = portal.T(state); }
            /// <summary>
            /// Expects total to be present and numeric; the cast fails on a missing or non-numeric
            /// value.
            /// </summary>
            internal string TotalText() { return Rm((long)body["total"]); }
            internal string RejectionText() { return portal.F("loanRejectedReason", body["rejection_reason"]); }
            internal string ReasonText() { return (string)body["reason"]; }
            internal string RequesterText() { return name + " · " + date; }
            /// <summary>
            /// Each review button gets its own LoanDecision, so the target state is fixed per
            /// button and never shared between them.
            /// </summary>
            internal void AddReviewButton(string label, string next, bool primary) { LoanDecision b = new LoanDecision(); b.loan = this; b.next = next; portal.SettingsAction(review, label, new Func<Task>(b.Run), primary, false); }
        }

        private sealed class LoanDecision {
            public string next;
            public LoanCard loan;
            public LoanDecision() {
            }
            /// <summary>
            /// Apply is run through Screen rather than called directly.
            /// </summary>
            internal Task Run() { return loan.portal.Screen(new Action(this.Apply)); }
            internal void Apply() {
                // Works on a clone so a cancelled rejection dialog leaves the loaded loan body
                // unchanged.
                JObject body = (JObject)loan.body.DeepClone();
                body["state"] = next;
                if (next == "rejected") {
                    string reason = null;
                    DeskDialog dialog = new DeskDialog(loan.portal, loan.portal.darkPalette, loan.portal.T("rejectLoan"), null, "staffLoans", loan.portal.T("cancel"), 520);
                    // The validator trims the input and accepts 1 to 400 characters by returning
                    // null; otherwise it returns the rejectionRequired message. The trimmed text
                    // reaches reason through the closure.
                    dialog.AddTextField(loan.portal.T("rejectionReason"), "", loan.portal.T("rejectLoan"), new Func<string, string>(delegate (string text) { reason = text.Trim(); if (reason.Length != 0 && reason.Length <= 400) return null; return loan.portal.T("rejectionRequired"); }));
                    // The register is captured before the modal dialog so a switch of register
                    // while it is open can be detected afterwards.
                    RegisterStorage owner = loan.portal.register;
                    // Nothing is saved if the dialog is cancelled, the register changed, or the
                    // portal closed, so a decision never lands in a different register.
                    if (!loan.portal.ShowDeskDialog(dialog) || !object.ReferenceEquals(owner, loan.portal.register) || loan.portal.closed) return;
                    body["rejection_reason"] = reason;
                }
                // Saves the clone with the new state, passing the original row, then reloads the
                // loan list so the change shows.
                loan.portal.register.Save("loan", body, loan.row, null);
                loan.portal.StaffLoans();
            }
        }
        
        /// <summary>
        /// Holds the state shared by the staff team screen's filter, table handlers, search and
        /// profile opening.
        /// </summary>
        private sealed class StaffTeamScope {
            public StaffPortal portal;
            public Newtonsoft.Json.Linq.JToken company;
            public Newtonsoft.Json.Linq.JObject team;
            public Action back;
            public string profilesFilter;
            public TextBox email;
            public Newtonsoft.Json.Linq.JArray jobs;
            public Action returnToTeam;
            public Func<Task> refresh;
            public DataGrid table;
            /// <summary>
            /// Keys are the row arrays themselves, compared by reference, so SelectedItem finds its
            /// member only while the grid shows the same arrays built in ApplyFilter. Two staff with
            /// identical text still get separate entries.
            /// </summary>
            public Dictionary<string[], Newtonsoft.Json.Linq.JToken> staffRows;
            public TextBox profileFilter;
            public Button profile;
            public Newtonsoft.Json.Linq.JToken[] active;
            public TextBlock empty;
            public StaffTeamScope() {
            }
            internal void RedrawTeam() { portal.ShowStaff(company, team, back, profilesFilter); }
            internal Task ReloadTeam() { return portal.Staff(company, back); }
            internal Task OpenLoans() { return portal.Screen(new Action(portal.StaffLoans)); }
            internal string JobsNeededText() { return portal.T("jobsNeeded"); }
            internal async Task FindByEmail() {
                // Searches by the trimmed email within the current company. StaffTerms receives
                // true here, while OpenTerms passes false.
                JObject result = await portal.Request("search", new JObject { ["company_id"] = company["id"], ["email"] = email.Text.Trim() }, false, default(CancellationToken));
                portal.StaffTerms(company, result, jobs, returnToTeam, refresh, true);
            }
            internal async Task OpenSelectedProfile() {
                PayrollTerms payroll = new PayrollTerms();
                payroll.staff = this;
                string[] row = table.SelectedItem as string[];
                // Returns quietly when nothing is selected or the selected array is no longer a
                // key, for example after a rebuild.
                if (row == null || !staffRows.TryGetValue(row, out payroll.member)) return;
                payroll.closeProfile = new Action(ReturnFromProfile);
                // A CEO gets no terms action unless the team reports ceo_payroll_supported.
                // Missing team flags count as false here and in the next call.
                Action ceo = (string)payroll.member["position"] == "CEO" && !((bool?)team["ceo_payroll_supported"]).GetValueOrDefault() ? null : new Action(payroll.OpenTerms);
                await portal.OpenStaffProfile(company, payroll.member, payroll.closeProfile, ceo, ((bool?)team["loan_payments_supported"]).GetValueOrDefault(), ((bool?)team["staff_history_supported"]).GetValueOrDefault());
            }
            /// <summary>
            /// Reopens the list with the current filter text, so the filter survives a return from
            /// a profile.
            /// </summary>
            internal void ReturnFromProfile() { portal.ShowStaff(company, team, back, profileFilter.Text); }
            internal string NoMatchText() { return portal.T("attendanceNoMatch"); }
            internal void OnSelectionChanged(object b, SelectionChangedEventArgs __) { profile.IsEnabled = table.SelectedItem != null; }
            /// <summary>
            /// Only clicks that land inside a DataGridRow open a profile. Clicks on headers or
            /// empty grid space are ignored.
            /// </summary>
            internal async void OnRowDoubleClick(object b, MouseButtonEventArgs e) {
                if (e.OriginalSource is DependencyObject source
                    && ItemsControl.ContainerFromElement(table, source) is DataGridRow)
                {
                    await portal.RunAction(new Func<Task>(OpenSelectedProfile));
                }
            }
            /// <summary>
            /// Rebuilds the rows. Only enabled equal to 0 marks a member as disabled; a missing
            /// value shows attendance instead. A blank term keeps everyone, otherwise a member
            /// stays if any of name, email, position or status matches. Each rebuild clears the
            /// selection, so the profile button is disabled, and the empty notice appears when no
            /// rows remain.
            /// </summary>
            internal void ApplyFilter() { string term = profileFilter.Text.Trim(); staffRows.Clear(); foreach (JToken member in active) { bool disabled = (int?)member["enabled"] == 0; string status = disabled ? portal.T("disabledStaff") : portal.AttendanceStatus(member["attendance"] as JObject); string[] row = new[] { (string)member["name"] ?? "", (string)member["email"] ?? "", PortalText.Position((string)member["position"], (string)member["job_title"], portal.language), status }; if (!(term.Length == 0 || row.Any(delegate (string value) { return TextMatches(value, term); }))) continue; staffRows.Add(row, member); } table.ItemsSource = staffRows.Keys.ToList(); profile.IsEnabled = false; empty.Visibility = staffRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed; }
            /// <summary>
            /// The table is refiltered on every keystroke.
            /// </summary>
            internal void OnFilterChanged(object b, TextChangedEventArgs __) { ApplyFilter(); }
            internal string PendingHeading() { return portal.T("pending"); }
        }

        private sealed class PayrollTerms {
            public Newtonsoft.Json.Linq.JToken member;
            public Action closeProfile;
            public StaffTeamScope staff;
            public PayrollTerms() {
            }
            /// <summary>
            /// Opens the member's terms with closeProfile as the return action, reusing the
            /// screen's jobs and refresh.
            /// </summary>
            internal void OpenTerms() { staff.portal.StaffTerms(staff.company, member, staff.jobs, closeProfile, staff.refresh, false); }
        }
        
        private sealed class PendingInvitation {
            public JToken pending;
            public StaffTeamScope staff;
            public PendingInvitation() {
            }
            /// <summary>
            /// Sends the cancel decision for this pending item and uses the screen's refresh to
            /// reload afterwards.
            /// </summary>
            internal Task Revoke() { return staff.portal.Decide("cancel", pending, staff.refresh); }
        }
        
        private sealed class StockInvoiceEditorScope {
            public TextBox unitCost;
            public StaffPortal portal;
            public JArray lines;
            public ComboBox method;
            public TextBox paid;
            public TextBlock summary;
            public DataGrid table;
            public CatalogLookup product;
            public TextBox quantity;
            public List<JObject> products;
            public RegisterStorage db;
            public JObject source;
            public CatalogLookup supplier;
            public TextBox reference;
            public DatePicker invoiceDate;
            public DatePicker receivedDate;
            public JObject old;
            public TextBox note;
            public Action back;
            public StockInvoiceEditorScope() {
            }
            /// <summary>
            /// The unit-cost box may be absent. When it exists it is filled from the chosen
            /// product's cost, with a missing cost taken as 0.
            /// </summary>
            internal void FillUnitCost(JObject row) { if (unitCost != null) { unitCost.Text = AmountText(((long?)Body(row)["cost"]).GetValueOrDefault()); } }
            internal string UpgradeNoticeText() { return portal.T("stockServerUpgrade"); }
            /// <summary>
            /// Gross is the sum of StockLineTotal over all lines.
            /// </summary>
            internal long GrossTotal() { return lines.Sum(new Func<JToken, long>(StaffPortal.StockLineTotal)); }
            /// <summary>
            /// The debt method pays 0. When stock invoices are supported, the paid text is parsed
            /// by Units at scale 100 within 0..max. Without that support payment is always the full
            /// gross. Units can throw PortalError.
            /// </summary>
            internal long PaidAmount(long max) { return ChoiceKey(method) == "debt" ? 0 : portal.stockInvoicesSupported ? Units(paid.Text.Trim(), 100, 0, max) : max; }
            /// <summary>
            /// Paid is editable only with stockPay permission, invoice support and a non-debt
            /// method. Autofill sets 0 for debt and the gross on reset or without support;
            /// otherwise the typed amount is kept.
            /// </summary>
            internal void RefreshPayment(bool autofill = false, bool reset = false) {
                long gross = GrossTotal();
                paid.IsEnabled = portal.CanOperate("stockPay") && portal.stockInvoicesSupported && ChoiceKey(method) != "debt";
                if (autofill && portal.CanOperate("stockPay")) {
                    if (ChoiceKey(method) == "debt") paid.Text = AmountText(0L);
                    else if (reset || !portal.stockInvoicesSupported) paid.Text = AmountText(gross);
                }
                string text;
                try {
                    long p = PaidAmount(gross);
                    text = portal.T("stockPaid") + " " + Rm(p) + "   ·   " + portal.T("balance") + " " + Rm(gross - p);
                } catch (PortalError) { text = portal.T("invalid_amount"); }
                summary.Text = portal.T("stockGross") + " " + Rm(gross) + "   ·   " + text;
            }
            internal void RefreshLines(bool carryFullPayment) {
                // Quantities are stored in thousandths, so a qty of 1500 shows as "1.5".
                table.ItemsSource = lines.Select(delegate (JToken line) { return new[] { (string)line["name"], (string)line["barcode"] ?? "—", ((decimal)(long)line["qty"] / 1000m).ToString("0.###"), StockUnitCost(line), Rm(StockLineTotal(line)) }; }).ToList();
                // Autofill runs with reset only when the invoice was fully paid before the change,
                // so a full payment follows the new gross.
                RefreshPayment(true, carryFullPayment);
            }
            /// <summary>
            /// True when the current paid amount equals the gross; an invalid amount counts as
            /// false. Callers capture this before changing lines.
            /// </summary>
            internal bool IsFullyPaid() { try { return PaidAmount(GrossTotal()) == GrossTotal(); } catch (PortalError) { return false; } }
            /// <summary>
            /// Cost is held at a finer scale: a blank box takes the catalog cost times 1,000,000,
            /// and the non-supported path multiplies a scale-100 value by 1,000,000. Price keeps
            /// the whole part and costRemainder the rest, so 12,345,678 gives price 12 and
            /// remainder 345,678. Up to two parent links are followed, multiplying packSize
            /// (default 1) with overflow checks. Packs of 4 inside a case of 6 give factor 24. A
            /// parent missing from products throws missing_reference. At most 100 lines are
            /// allowed, and the running total is capped at MaximumCountedCash.
            /// </summary>
            internal void AddItem() { JObject catalogProduct = product.Value; if (catalogProduct == null || lines.Count >= 100) throw new PortalError("invalid_lines"); bool fullPayment = IsFullyPaid(); JObject value = Body(catalogProduct); long qty = Units(quantity.Text, 1000, 1, 99999999); long cost = string.IsNullOrWhiteSpace(unitCost?.Text) ? ((long?)value["cost"]).GetValueOrDefault() * 1000000 : portal.stockInvoicesSupported ? Units(unitCost.Text, StaffPortal.CostScale, 0, 99999999999999) : Units(unitCost.Text, 100, 0, 99999999) * 1000000; JObject baseProduct = catalogProduct; long factor = 1; JArray packVersions = new JArray(); for (int level = 0; level < 2 && !string.IsNullOrEmpty((string)Body(baseProduct)["parent"]); level++) { factor = checked(factor * ((long?)Body(baseProduct)["packSize"]).GetValueOrDefault(1)); string parent = (string)Body(baseProduct)["parent"]; baseProduct = products.FirstOrDefault(delegate (JObject row) { return StaffPortal.Id(row) == parent; }) ?? throw new PortalError("missing_reference"); packVersions.Add(baseProduct["id"]); } JObject line = new JObject { ["product"] = StaffPortal.Id(catalogProduct), ["version"] = catalogProduct["id"], ["name"] = RecordName(catalogProduct), ["barcode"] = value["barcode"], ["qty"] = qty, ["price"] = cost / 1000000, ["book"] = value["book"] ?? "generalBook", ["kgUnit"] = value["kgUnit"] ?? 1000, ["saleUnit"] = value["saleUnit"] ?? "unit", ["baseProduct"] = StaffPortal.Id(baseProduct), ["factor"] = factor, ["packVersions"] = packVersions }; if (cost % 1000000 != 0) line["costRemainder"] = cost % 1000000; if (GrossTotal() + StaffPortal.StockLineTotal(line) > StaffPortal.MaximumCountedCash) throw new PortalError("invalid_amount"); lines.Add(line); quantity.Text = "1"; RefreshLines(fullPayment); table.SelectedIndex = lines.Count - 1; }
            /// <summary>
            /// Full-payment state is read before the removal so the paid amount can follow the
            /// smaller gross.
            /// </summary>
            internal void RemoveItem() { if (table.SelectedIndex < 0) return; bool fullPayment = IsFullyPaid(); lines.RemoveAt(table.SelectedIndex); RefreshLines(fullPayment); }
            internal void OnPaidChanged(object b, TextChangedEventArgs __) { RefreshPayment(); }
            /// <summary>
            /// Changing the method resets the paid amount.
            /// </summary>
            internal void OnMethodChanged(object b, SelectionChangedEventArgs __) { RefreshPayment(true, true); }
            internal void SaveInvoice() {
                // Refuses when the register changed since the editor opened. New invoices need
                // stockAdd and existing ones need stockEdit.
                if (!object.ReferenceEquals(db, portal.register) || !portal.CanOperate(source == null ? "stockAdd" : "stockEdit")) throw new PortalError("role_required");
                // Void invoices and invoices with recorded activity cannot be edited.
                if (source != null && (StaffPortal.StockVoid(portal.CurrentStockInvoice(source)) || portal.HasStockActivity(source))) throw new PortalError("invoiceLocked");
                JObject selectedSupplier = supplier.Value;
                if (selectedSupplier == null || string.IsNullOrWhiteSpace(reference.Text)) throw new PortalError("invalid");
                if (invoiceDate.SelectedDate == null || receivedDate.SelectedDate == null) throw new PortalError("invalid_date");
                if (lines.Count == 0) throw new PortalError("invalid_lines");
                long gross = GrossTotal();
                long initialPaid = PaidAmount(gross);
                string initialMethod = ChoiceKey(method);
                // Starts from a clone of the old body so fields not handled here are carried over.
                JObject body = (JObject)old.DeepClone();
                body["party"] = StaffPortal.Id(selectedSupplier);
                body["partyName"] = RecordName(selectedSupplier);
                body["reference"] = reference.Text.Trim();
                body["invoiceDate"] = invoiceDate.SelectedDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                body["receivedDate"] = receivedDate.SelectedDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                body["note"] = note.Text.Trim();
                body["lines"] = lines;
                body["total"] = gross;
                // Any shortfall turns the method into debt. The chosen method survives only as
                // initialMethod when part was paid.
                body["method"] = initialPaid < gross ? "debt" : initialMethod;
                // Stale initial-payment fields from the clone are removed first, so only a current
                // partial payment keeps them.
                body.Remove("initialPaid");
                body.Remove("initialMethod");
                if (initialPaid > 0 && initialPaid < gross) { body["initialPaid"] = initialPaid; body["initialMethod"] = initialMethod; }
                // Without stockPay the initial paid amount must stay as before. When something was
                // paid, the method and supplier must also stay, with the old method taken from
                // initialMethod or else method.
                if (!portal.CanOperate("stockPay")) {
                    long oldPaid = source == null ? 0 : StaffPortal.InitialStockPaid(source);
                    if (initialPaid != oldPaid || (initialPaid > 0 && (initialMethod != ((string)old["initialMethod"] ?? (string)old["method"]) || StaffPortal.Id(selectedSupplier) != (string)old["party"]))) throw new PortalError("role_required");
                }
                JObject invoice = db.Save("stockIn", body, source, null);
                // After saving, the screen moves to the details of the returned invoice record.
                portal.StockInvoiceDetails(invoice, back);
            }
        }
        
        private sealed partial class StockReturnEditorScope {
            public StaffPortal portal;
            public JObject invoice;
            public Action back;
            public JObject original;
            public JArray lines;
            public ListBox list;
            public TextBlock summary;
            public ComboBox choices;
            public TextBox quantity;
            public RegisterStorage db;
            public TextBox note;
            public Action bmf;
            public StockReturnEditorScope() {
            }
            /// <summary>
            /// Reopens this invoice's details with the same back action.
            /// </summary>
            internal void ReopenDetails() { portal.StockInvoiceDetails(invoice, back); }
        }
    }
}
