/*
 * Drives several pages of the staff back-office window: the product editor for the MyKasih list,
 * the monthly payslip flow and the sign-in pages. Each page method rebuilds the window through
 * shared helpers such as DeskPage, Page, SettingsCard, Input and Caption. The shared formColumn
 * field tells those helpers which panel receives the next field, so methods point it at a column
 * before adding inputs and set it back to null when they finish. The payslip flow goes
 * PayslipPicker to either ShowPayslip or EditPayslip, and a saved slip lands in ShowPayslip or the
 * onSaved callback. Sign-in goes Login to Otp or GoogleSignIn, and success passes through
 * SetSession and AfterSignIn.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace RenteRo.External {
    public partial class StaffPortal : Window {
        /// <summary>
        /// Opens one product for adding when row is null, and otherwise for editing or viewing.
        /// Every caller needs myKasihView, and a new product also needs myKasihAdd before anything
        /// is drawn.
        /// </summary>
        private void EditMyKasihProduct(JObject row, Action back) {
            RequirePermission("myKasihView");
            if(row == null)
                RequirePermission("myKasihAdd");
            var editable = CanEditCatalog("myKasih", row == null);
            // Picks the page title: add for a new row, edit when CanEditCatalog allows it,
            // otherwise the plain list title for a read-only view.
            DeskPage(row == null ? "addMyKasihProduct" : editable ? "editMyKasihProduct" : "myKasih", back);
            // A new product starts from an empty object, so every field falls back to an empty
            // string.
            var current = row == null ? new JObject() : Body(row);
            var barcode = Input("barcode", (string)current["barcode"] ?? "");
            var name = Input("productName", (string)current["name"] ?? "");
            var category = Input("myKasihOptionalCategory", (string)current["category"] ?? "");
            barcode.MaxLength = category.MaxLength = 100;
            name.MaxLength = 255;
            // Without edit rights the same three boxes are shown read-only and no save button is
            // added.
            barcode.IsReadOnly = name.IsReadOnly = category.IsReadOnly = !editable;
            if(editable) ActionButton("saveProduct", () => Screen(() => {
                var code = barcode.Text.Trim();
                var productName = name.Text.Trim();
                // Barcode and name are trimmed first, so input made only of spaces counts as empty
                // and is rejected.
                if(code.Length == 0 || productName.Length == 0) throw new PortalError("invalid");
                // Barcodes must be unique across the other stored products, ignoring case, so
                // "abc123" clashes with an existing "ABC123". Id(item) != Id(row) skips the record
                // being edited so it does not clash with itself.
                if(register.Records(MyKasihProductKind).Any(item => Id(item) != Id(row) && string.Equals(Barcode(item), code, StringComparison.OrdinalIgnoreCase))) throw new PortalError("barcode_used");
                // Permission is checked again at save time, with add or edit rights according to
                // whether the row is new.
                RequirePermission(row == null ? "myKasihAdd" : "myKasihEdit");
                // Passes the original row, or null for a new product, together with the new body.
                register.Save(MyKasihProductKind, new JObject { ["barcode"] = code, ["name"] = productName, ["category"] = category.Text.Trim() }, row, null);
                back();
            }));
            Nav("cancel", back, false);
            if(editable) barcode.Focus();
        }
        /// <summary>
        /// Lists the register's MyKasih products ten to a page, searchable by barcode, name or
        /// category. Opening a row edits it (or shows it read-only without edit rights), add opens
        /// an empty editor, and both come back to the same search and page.
        /// </summary>
        private void MyKasihProducts(string search, int offset) {
            RequirePermission("myKasihView");
            DeskPage("myKasih", Dashboard);
            Card.MaxWidth = 1460;
            var db = register;
            InventoryList shown = null;
            var rows = db.Records(MyKasihProductKind).OrderBy(RecordName).Select(row => new InventoryList.Row(row,
                Barcode(row), RecordName(row) ?? "", (string)Body(row)["category"] ?? "",
                T((long?)row["seq"] > 0 ? "syncedRecord" : "pendingRecord"))).ToList();
            // The search and page are read when a row is opened, so back returns to where the
            // user left the list.
            Func<JObject, Task> open = row => Screen(() => {
                string term = shown.Search;
                int start = shown.Offset;
                EditMyKasihProduct(row, () => MyKasihProducts(term, start));
            });
            // Refresh syncs first and redraws at the same search and page only while this list is
            // still the one shown.
            Func<Task> refresh = () => RunAction(async () => {
                await SyncRegister();
                if (ReferenceEquals(db, register) && !closed && ReferenceEquals(shown, inventoryList) && statusKey == null)
                    MyKasihProducts(shown.Search, shown.Offset);
            });
            shown = inventoryList = new InventoryList(T, new[] { "barcode", "productName", "myKasihOptionalCategory", "syncColumn" }, rows,
                "addMyKasihProduct", CanEditCatalog("myKasih", false) ? "editMyKasihProduct" : "viewSelected", "myKasih",
                CanEditCatalog("myKasih", true), open, refresh, 10, search, offset, "myKasihSearch",
                (row, term) => row.Cells.Any(value => TextMatches(value, term)) || TextMatches((string)row.Record["entity"], term));
            inventoryList.FitTableToViewport(Scroll);
            Fields.Children.Add(inventoryList);
        }
        /// <summary>
        /// Reads the trimmed barcode from a record's body and gives an empty string when it is
        /// missing, so the duplicate test never compares against null.
        /// </summary>
        private static string Barcode(JObject row) { return ((string)Body(row)["barcode"] ?? "").Trim(); }
        /// <summary>
        /// Shows the period picker for one staff member. It defaults to today's date in Malaysia
        /// time unless a date is passed back in from a later page.
        /// </summary>
        private void PayslipPicker(
            JToken company,
            JToken member,
            Action back,
            DateTime? date = null,
            Action<JObject> onSaved = null) {
            DeskPage("payslip", back);
            SettingsCard(null);
            StaffIdentity(member);
            var picker = CustomerHistoryDate(
                "payrollPeriod",
                date ?? CustomerLedger.MalaysiaTime(DateTimeOffset.UtcNow).Date);
            // The query reaches the server only as "yyyy-MM" in the invariant culture, so every
            // day of a month names the same period.
            ActionButton("open", async () => {
                if(!picker.SelectedDate.HasValue) throw new PortalError("invalid_period");
                var selected = picker.SelectedDate.Value;
                var query = new JObject {
                    ["company_id"] = company["id"],
                    ["staff_id"] = member["staff_acc_id"],
                    ["period"] = selected.ToString("yyyy-MM", CultureInfo.InvariantCulture)
                };
                // The answer either holds an existing slip for that period, which is shown
                // read-only, or the data needed to prepare a new one.
                var data = await Request("payroll/read", query);
                // Captures the selected date so going back from the next page reopens the picker
                // on the same month.
                Action reopenPicker = () => PayslipPicker(company, member, back, selected, onSaved);
                var existing = data["slip"] as JObject;
                if(existing != null) ShowPayslip(existing, reopenPicker);
                else EditPayslip(member, query, data, reopenPicker, onSaved);
            });
            formColumn = null;
        }
        /// <summary>
        /// Builds the form that prepares a payslip. Server flags in data choose between the
        /// attendance layout, the detail layout and a bare form.
        /// </summary>
        private void EditPayslip(JToken member, JObject query, JObject data, Action back, Action<JObject> onSaved) {
            DeskPage("payslip", back);
            SettingsCard(null);
            StaffIdentity(member);
            // The form's values and handlers live in PayrollPostScope, which Post reads when the
            // post button runs.
            var payroll = new PayrollPostScope { portal = this, query = query, member = member, back = back, onSaved = onSaved };
            // Stops with a notice when the member has no salary or payroll is not enabled for
            // them. Nothing below, including the post button, is built in that case.
            if(data["salary"] == null || data["salary"].Type == JTokenType.Null || !((bool?)data["enabled"] ?? false)) {
                Caption(payroll.SalaryMissingText);
                formColumn = null;
                return;
            }
            payroll.debt = (long)data["debt"];
            payroll.basePay = (long)data["salary"];
            payroll.supportsDetails = (bool?)data["payroll_details_supported"] ?? false;
            payroll.attendanceSupported = (bool?)data["payroll_attendance_supported"] ?? false;
            payroll.rate = (long?)data["ot_rate"] ?? 0;
            Caption(payroll.BaseText, true);
            // Adds an extra notice only for members whose position is not "CEO" and whose base pay
            // is under the fixed figure in this check, and only for periods at or after the one in
            // the check. Periods are compared as "yyyy-MM" strings in ordinal order.
            if((string)member["position"] != "CEO" && payroll.basePay < 170000 && string.CompareOrdinal(payroll.Period(), "2025-08") >= 0) Caption(payroll.MinimumReviewText);
            Caption(payroll.OvertimeRateText);
            // Overtime minutes and the normal minutes they were calculated for start from the
            // server's values. The attendance handlers below overwrite or clear them.
            payroll.otMinutes = (long?)data["ot_minutes"];
            payroll.calculatedFor = (long?)data["normal_minutes"];
            // Exemption is read from the "not_applicable" marker on each statutory scheme.
            var epfExempt = (string)data["kwsp"] == "not_applicable";
            var socsoExempt = (string)data["perkeso"] == "not_applicable";
            if(payroll.supportsDetails) {
                StackPanel identityColumn;
                StackPanel contactColumn;
                DeskFieldPair(SettingsCard(null), out identityColumn, out contactColumn);
                // Points formColumn at each column in turn so the identity box goes to the left
                // column and the phone box to the right.
                formColumn = identityColumn;
                payroll.identity = Input("payrollIdentity", (string)data["identity_no"] ?? "");
                payroll.identity.MaxLength = 32;
                formColumn = contactColumn;
                payroll.phone = Input("payrollPhone", (string)data["phone"] ?? "");
                payroll.phone.MaxLength = 40;
                var hoursCard = SettingsCard("payrollHours");
                StackPanel statutoryColumn;
                StackPanel amountColumn;
                if(payroll.attendanceSupported) {
                    Caption(payroll.AttendanceRuleText).TextWrapping = TextWrapping.Wrap;
                    payroll.normal = Input("payrollNormalMinutes",
                        payroll.calculatedFor?.ToString(CultureInfo.CurrentCulture) ?? "");
                    var overtime = new PayrollOvertimeScope {
                        payroll = payroll, overtime = new TextBlock { Margin = new Thickness(0, 8, 0, 0) },
                        missing = new TextBlock { TextWrapping = TextWrapping.Wrap }
                    };
                    overtime.missing.SetResourceReference(TextBlock.ForegroundProperty, "DeskWarning");
                    hoursCard.Children.Add(overtime.overtime);
                    hoursCard.Children.Add(overtime.missing);
                    var actions = new WrapPanel();
                    hoursCard.Children.Add(actions);
                    // Asks the server for the overtime at the typed normal minutes and stores it
                    // on the scope. This is the only way to set otMinutes again once the normal
                    // minutes have been edited.
                    SettingsAction(actions, "payrollCalculateAttendance", overtime.Calculate, false, false);
                    // Any edit to normal minutes discards the earlier overtime result, so the post
                    // step refuses until the calculation is run again.
                    payroll.normal.TextChanged += overtime.OnNormalChanged;
                    overtime.ShowOvertime(payroll.otMinutes, (long?)data["incomplete_shifts"] ?? 0);
                } else
                    payroll.hours = Input("payrollHours", "0");
                var statutoryCard = SettingsCard("payrollStatutory");
                if(payroll.attendanceSupported) {
                    Caption(payroll.StatutoryReviewText).TextWrapping = TextWrapping.Wrap;
                }
                DeskFieldPair(statutoryCard, out statutoryColumn, out amountColumn);
                formColumn = statutoryColumn;
                // In attendance mode the statutory boxes start blank for the member to fill in,
                // but an exempt scheme is fixed at "0" and disabled. Without attendance both start
                // at "0" and stay editable.
                payroll.epf = Input("payrollEpf", payroll.attendanceSupported && !epfExempt ? "" : "0");
                payroll.epf.IsEnabled = !payroll.attendanceSupported || !epfExempt;
                formColumn = amountColumn;
                payroll.socso = Input("payrollSocso", payroll.attendanceSupported && !socsoExempt ? "" : "0");
                payroll.socso.IsEnabled = !payroll.attendanceSupported || !socsoExempt;
            }
            // Each call returns a live list that the add and remove buttons grow and shrink. It is
            // read only when the post button runs.
            payroll.bonuses = AdjustmentRows("payrollBonus", "payrollAddBonus");
            payroll.deductions = AdjustmentRows("payrollDeduction", "payrollAddDeduction");
            SettingsCard(null);
            Caption(payroll.BalanceText);
            payroll.loan = Input("payrollLoanPayment", "0");
            // Loan repayment can be typed only while the server reports outstanding debt above
            // zero.
            payroll.loan.IsEnabled = payroll.debt > 0;
            if(payroll.attendanceSupported) {
                var paymentCard = SettingsCard("payrollPayment");
                StackPanel paymentColumn;
                StackPanel methodColumn;
                DeskFieldPair(paymentCard, out paymentColumn, out methodColumn);
                formColumn = paymentColumn;
                // Payment date, method and reference are asked for only in the attendance layout.
                // The date defaults to today in Malaysia time.
                payroll.paidOn = CustomerHistoryDate("payrollPaidOn", CustomerLedger.MalaysiaTime(DateTimeOffset.UtcNow).Date);
                formColumn = methodColumn;
                payroll.paymentMethod = CatalogChoice("paymentMethod", "transfer", new[] { "transfer", "cash" });
                formColumn = paymentCard;
                payroll.paymentReference = Input("payrollPaymentReference", "");
                payroll.paymentReference.MaxLength = 100;
            }
            // Made once per form, so every post attempt from this form sends the same
            // request_key.
            payroll.requestKey = Guid.NewGuid().ToString("N");
            ActionButton("payrollPost", payroll.Post, true);
            formColumn = null;
        }
        /// <summary>
        /// Builds a card of reason and amount lines whose add button creates new lines. It returns
        /// the list that tracks them.
        /// </summary>
        private List<Tuple<TextBox, TextBox>> AdjustmentRows(string heading, string addLabel) {
            var card = SettingsCard(heading);
            var entries = new StackPanel();
            card.Children.Add(entries);
            var fields = new List<Tuple<TextBox, TextBox>>();
            var actions = new WrapPanel();
            card.Children.Add(actions);
            SettingsAction(actions, addLabel, () => Screen(() => {
                var group = new StackPanel();
                entries.Children.Add(group);
                StackPanel reasonColumn;
                StackPanel amountColumn;
                DeskFieldPair(group, out reasonColumn, out amountColumn);
                // Redirects formColumn into the new line's two columns and resets it afterwards,
                // so later fields do not land inside this line.
                formColumn = reasonColumn;
                var reason = Input("payrollAdjustmentReason", "");
                reason.MaxLength = 160;
                formColumn = amountColumn;
                var amount = Input("amount", "");
                var row = Tuple.Create(reason, amount);
                fields.Add(row);
                var remove = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
                group.Children.Add(remove);
                // Removing a line drops both its tuple and its panel, so removed lines are never
                // read when posting.
                SettingsAction(remove, "payrollRemoveLine", () => Screen(() => {
                    fields.Remove(row);
                    entries.Children.Remove(group);
                }), false, false);
                formColumn = null;
                reason.Focus();
            }), false, false);
            return fields;
        }
        /// <summary>
        /// Turns the adjustment lines into a JSON array of reason and amount objects. No lines give
        /// an empty array.
        /// </summary>
        private static JArray ReadAdjustments(List<Tuple<TextBox, TextBox>> inputs) {
            var result = new JArray();
            foreach(var input in inputs) {
                var reason = input.Item1.Text.Trim();
                // Each reason must be 1 to 160 characters after trimming. That matches the box's
                // MaxLength, which applies to the untrimmed text.
                if(reason.Length == 0 || reason.Length > 160) throw new PortalError("payroll_line_reason");
                // The lower bound passed to Units is 1 rather than 0, unlike the other amounts on
                // the form.
                result.Add(new JObject { ["reason"] = reason, ["amount"] = Units(input.Item2.Text, 100, 1, 99999999999L) });
            }
            return result;
        }
        /// <summary>
        /// Splits minutes into whole hours and leftover minutes for the "payrollDuration" text. For
        /// example, 135 becomes 2 and 15.
        /// </summary>
        private string OvertimeDuration(long minutes) {
            return F("payrollDuration", minutes / 60, minutes % 60);
        }
        /// <summary>
        /// Shows a confirmed slip read-only and builds one PDF from the same lists, so the screen,
        /// print and saved file all show the same lines.
        /// </summary>
        private void ShowPayslip(JObject slip, Action back) {
            DeskPage("payslip", back);
            Card.MaxWidth = 960;
            // The slip and the lists built from it are kept in a PayslipScope, whose Print and
            // SavePdf draw the same lines as the screen.
            var payslip = new PayslipScope { portal = this, slip = slip };
            // Keeps only the company header lines that are present and not blank, in this fixed
            // order.
            var company = new[] {
                "company", "registration_no", "address1", "address2", "company_phone"
            }.Select(name => (string)slip[name]).Where(line => !string.IsNullOrWhiteSpace(line)).ToArray();
            var info = new List<(string, string)> {
                (T("payrollPeriodShort"), (string)slip["period"]),
                (T("recordName"), (string)slip["staff"]),
                (T("payrollPaidOn"), StaffPayDate(slip)),
                (T("payrollIdentity"), (string)slip["identity_no"] ?? "—"),
                (T("position"), payslip.PositionText()),
                (T("payrollPhone"), (string)slip["phone"] ?? "—")
            };
            if((string)slip["payment_method"] != null)
                info.Add((T("paymentMethod"), T((string)slip["payment_method"])));
            if(!string.IsNullOrWhiteSpace((string)slip["payment_reference"]))
                info.Add((T("payrollPaymentReference"),
                    (string)slip["payment_reference"]));
            var earnings = new List<(string, string)> { (T("payrollBase"), payslip.Money("base")) };
            // Overtime is listed only when the slip has ot_hours. Exact minutes are shown when
            // present. Otherwise ot_hours is read as hundredths, so 250 shows as "2.5".
            if(slip["ot_hours"] != null) {
                var duration = slip["ot_minutes"] != null ? OvertimeDuration((long)slip["ot_minutes"]) :
                    ((decimal)(long)slip["ot_hours"] / 100).ToString("0.##", DisplayCulture);
                earnings.Add((F("payrollOtLine", duration, Rm((long?)slip["ot_rate"] ?? 0)), payslip.Money("ot_pay")));
            }
            // Bonus and deduction lines are prefixed with the translated heading and a middle dot.
            // A missing array adds no lines.
            foreach(var row in (JArray)slip["bonuses"] ?? new JArray()) earnings.Add((T("payrollBonus") + " · " + (string)row["reason"], Rm((long)row["amount"])));
            earnings.Add((T("payrollGross"), payslip.Money("gross")));
            var deductions = new List<(string, string)>();
            if(slip["epf"] != null) deductions.Add((T("payrollEpf"), payslip.Money("epf")));
            if(slip["socso"] != null) deductions.Add((T("payrollSocso"), payslip.Money("socso")));
            foreach(var row in (JArray)slip["deductions"] ?? new JArray()) deductions.Add((T("payrollDeduction") + " · " + (string)row["reason"], Rm((long)row["amount"])));
            // A null loan_payment compares as not greater than zero, so the loan line and the
            // balance line below appear only for a positive repayment.
            if((long?)slip["loan_payment"] > 0) deductions.Add((T("payrollLoanPayment"), payslip.Money("loan_payment")));
            // The total is gross minus net, not a sum of the listed lines. For example, gross
            // 300000 and net 270000 give 30000.
            deductions.Add((T("payrollTotalDeductions"), Rm((long)slip["gross"] - (long)slip["net"])));
            deductions.Add((T("payrollNet"), payslip.Money("net")));
            var signatures = new[] { T("payrollManagerSign"), T("payrollStaffSign") };
            var sections = new[] {
                (T("payrollEarnings"), earnings),
                (T("payrollDeductions"), deductions)
            };
            var balance = (long?)slip["loan_payment"] > 0
                ? F("staffBalance", payslip.Money("loan_balance")) : null;
            var card = SettingsCard(null);
            // Passes true to Caption only for a line equal to the first company line.
            foreach(var line in company) Caption(() => line, line == company.FirstOrDefault()).TextAlignment = TextAlignment.Center;
            Caption(() => T("payslip"), true).TextAlignment = TextAlignment.Center;
            StackPanel column, peerColumn;
            DeskFieldPair(card, out column, out peerColumn);
            for(int index = 0; index < info.Count; index++) {
                var item = info[index];
                // Alternates the info pairs between the two columns: entries 0, 2 and 4 go left,
                // and entries 1, 3 and 5 go right.
                formColumn = (index & 1) == 0 ? column : peerColumn;
                Caption(() => item.Item1 + " · " + item.Item2);
            }
            foreach(var section in sections) {
                formColumn = card;
                Caption(() => section.Item1, true);
                var grid = StockTable(card, new[] { "recordName", "amount" },
                    section.Item2.Select(row => new[] { row.Item1, row.Item2 }));
                grid.CanUserSortColumns = false;
                grid.MaxHeight = 320;
                // Gives the description column four star units so it takes most of the width
                // beside the amount.
                grid.Columns[0].Width = new DataGridLength(4, DataGridLengthUnitType.Star);
            }
            formColumn = card;
            if(balance != null) Caption(() => balance);
            var documentActions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            card.Children.Add(documentActions);
            payslip.company = company;
            payslip.info = info;
            payslip.sections = sections;
            payslip.signatures = signatures;
            payslip.balance = balance;
            payslip.document = PayslipPdf.Create(T("payslip"), company, info, sections,
                T("amount"), signatures, balance);
            SettingsAction(documentActions, "payrollPrint", payslip.PrintAsync, false, false);
            SettingsAction(documentActions, "payrollPdf", payslip.SavePdfAsync, true, false);
            formColumn = null;
        }
        /// <summary>
        /// Builds the sign-in page with browser login, scan sign-in, and email and password.
        /// ShowIdentity(null) clears any account card left from an earlier session.
        /// </summary>
        private void Login() {
            ShowIdentity(null);
            Page("loginTitle", true);
            // The password pair and its reveal toggle keep their state in a LoginScope, so
            // relabelling on a language change never flips the reveal.
            var login = new LoginScope { portal = this };
            Caption(login.LoginHintText, false).SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            ActionButton("google", GoogleSignIn, false, true, false);
            var help = Caption(login.EmailInsteadText);
            help.TextAlignment = System.Windows.TextAlignment.Center;
            help.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            login.email = Input("email", "");
            Caption(login.PasswordText);
            // The right padding of 48 leaves room for the eye button, which sits over the end of
            // the box in the same grid cell.
            var passwordPadding = new Thickness(12, 8, 48, 8);
            login.password = new PasswordBox { Padding = passwordPadding };
            login.visiblePassword = new TextBox {
                Padding = passwordPadding, Visibility = Visibility.Collapsed, IsUndoEnabled = false
            };
            login.eye = new System.Windows.Shapes.Path {
                Width = 20, Height = 20, Stretch = Stretch.Uniform, StrokeThickness = 1.6,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
            };
            login.eye.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Ink");
            login.toggle = new Button {
                Content = login.eye, Width = 36, MinHeight = 32, Padding = new Thickness(0),
                Background = Brushes.Transparent, BorderBrush = Brushes.Transparent,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0)
            };
            // Password box, plain text box and toggle share one grid cell. Only one of the two
            // text boxes is visible at a time.
            var passwordPair = new Grid();
            passwordPair.Children.Add(login.password);
            passwordPair.Children.Add(login.visiblePassword);
            passwordPair.Children.Add(login.toggle);
            Fields.Children.Add(passwordPair);
            login.openEye = Geometry.Parse("M 2,12 C 6,4 18,4 22,12 C 18,20 6,20 2,12 Z M 15,12 A 3,3 0 1 1 9,12 A 3,3 0 1 1 15,12");
            login.crossedEye = Geometry.Parse("M 2,12 C 4,8 8,6 12,6 C 16,6 20,8 22,12 C 21,14 19,16 17,17 M 13,18 C 8,18 4,16 2,12 M 3,3 L 21,21");
            Bind(login.RenderNames);
            login.toggle.Click += login.OnToggleClick;
            ActionButton("login", async () => {
                var data = await Request("auth/login", new JObject {
                    ["email"] = login.email.Text.Trim(),
                    ["password"] = (login.revealed ? login.visiblePassword.Text : login.password.Password)
                        .Normalize(NormalizationForm.FormKC)
                }, true);
                // A server answer of "otp_required" leads to the code page with the challenge id.
                // Any other successful answer is the session itself: it is stored like the
                // other sign-in paths before AfterSignIn.
                if(data["status"]?.ToString() == "otp_required") Otp((string)data["challengeId"]);
                else {
                    SetSession(data);
                    await AfterSignIn();
                }
            }).IsDefault = true;
        }
        /// <summary>
        /// Runs a browser sign-in with a five-minute limit. The token source is kept in
        /// googleAttempt while it runs and cleared in finally.
        /// </summary>
        private async Task GoogleSignIn() {
            var cancelledByUser = false;
            using(var attempt = new CancellationTokenSource(TimeSpan.FromMinutes(5)))
            {
            googleAttempt = attempt;
            try {
                using(var callback = new GoogleBrowserLogin()) {
                    Page("waiting", true);
                    Caption(() => T("waitHint"));
                    ActionButton("cancel", () => {
                        // Records that the user pressed cancel, so the cancellation handler below
                        // can show google_cancelled instead of timeout.
                        cancelledByUser = true;
                        attempt.Cancel();
                        return Task.CompletedTask;
                    }, false, false, true);
                    // The callback object supplies the return address, challenge and state. Only
                    // its verifier is sent later, at the code exchange.
                    var response = await Request("auth/google/gaming/start", new JObject {
                        ["returnUri"] = callback.ReturnUri,
                        ["challenge"] = callback.Challenge,
                        ["clientState"] = callback.State,
                        ["language"] = this.language
                    }, true, attempt.Token);
                    Uri browserUri;
                    // Before any browser opens, the returned address must be an https link to
                    // exactly accounts.google.com on the default port, with no user info and the
                    // path "/o/oauth2/v2/auth". Anything else fails with google_failed.
                    if(!Uri.TryCreate((string)response["authorizationUrl"], UriKind.Absolute, out browserUri)
                        || browserUri.Scheme != "https" || browserUri.Host != "accounts.google.com"
                        || !browserUri.IsDefaultPort || browserUri.UserInfo.Length != 0
                        || browserUri.AbsolutePath != "/o/oauth2/v2/auth")
                        throw new PortalError("google_failed");
                    // Checks for cancellation once more so a cancel pressed during the request
                    // does not still open the browser.
                    attempt.Token.ThrowIfCancellationRequested();
                    Process.Start(new ProcessStartInfo(browserUri.AbsoluteUri) { UseShellExecute = true });
                    // Waits for the browser to return a code to the callback. This ends early on
                    // cancel or after five minutes.
                    var code = await callback.WaitForCode(this.language, attempt.Token);
                    var data = await Request("auth/google/exchange", new JObject {
                        ["code"] = code, ["verifier"] = callback.Verifier
                    }, true, attempt.Token);
                    SetSession(data);
                }
            } catch(OperationCanceledException) {
                // On a cancel or timeout, the login page is rebuilt with a status only if the
                // window is still open. The exception is not passed on.
                if(!closed) {
                    Login();
                    ShowStatus(cancelledByUser ? "google_cancelled" : "timeout");
                }
                return;
            } catch {
                // Any other failure restores the login page when the window is open, then rethrows
                // to the caller.
                if(!closed) Login();
                throw;
            } finally { googleAttempt = null; }
            }
            // Runs after the token source is disposed, and only when sign-in finished without an
            // exception.
            if(!closed) await AfterSignIn();
        }
        /// <summary>
        /// Accepts a session only if it has a non-blank token. The session's deadline is the
        /// earlier of the server's expiresAt and seven days from now, so a three-day expiry stays
        /// three days and a ten-day one is cut to seven.
        /// </summary>
        private void SetSession(JObject session) {
            var nextToken = (string)session["token"];
            if(string.IsNullOrWhiteSpace(nextToken)) throw new PortalError("unauthorized");
            var serverDeadline = session["expiresAt"]?.ToObject<DateTimeOffset?>();
            var deadline = DateTimeOffset.UtcNow.AddDays(7);
            if(serverDeadline != null && serverDeadline < deadline) deadline = serverDeadline.Value;
            // A deadline already past, including a server expiry in the past, is treated as
            // unauthorized and nothing is stored.
            if(deadline <= DateTimeOffset.UtcNow) throw new PortalError("unauthorized");
            // The session is saved and the token, deadline and expiry timer are set before the
            // identity card is updated.
            savedSession = RememberedSession.Save(nextToken, deadline);
            token = nextToken;
            sessionDeadline = deadline;
            ScheduleExpiry();
            ShowIdentity(session);
        }
        /// <summary>
        /// Fills the account card from the session's user name and email. A null session or blank
        /// values hide each row, and the whole card is hidden when both are empty.
        /// </summary>
        private void ShowIdentity(JObject session) {
            var name = ((string)session?.SelectToken("user.name"))?.Trim();
            signedInEmail = ((string)session?.SelectToken("user.email"))?.Trim();
            UsernameValue.Text = name;
            EmailValue.Text = signedInEmail;
            UsernameLabel.Visibility = UsernameValue.Visibility = string.IsNullOrEmpty(name) ? Visibility.Collapsed : Visibility.Visible;
            EmailLabel.Visibility = EmailValue.Visibility = string.IsNullOrEmpty(signedInEmail) ? Visibility.Collapsed : Visibility.Visible;
            AccountCard.Visibility = string.IsNullOrEmpty(name) && string.IsNullOrEmpty(signedInEmail) ? Visibility.Collapsed : Visibility.Visible;
        }
        /// <summary>
        /// Shows the one-time code page for one challenge. A successful verify stores the session
        /// the same way as browser sign-in.
        /// </summary>
        private void Otp(string challenge) {
            Page("otpTitle", true);
            var code = Input("otp", "");
            ActionButton("verify", async () => { var data = await Request("auth/otp/verify", new JObject { ["challengeId"] = challenge, ["code"] = code.Text.Trim() }, true); SetSession(data); await AfterSignIn(); }).IsDefault = true;
            // Resending rebuilds this page with the new challenge id from the server, so later
            // verifies use that id.
            ActionButton("resend", async () => { var data = await Request("auth/otp/resend", new JObject { ["challengeId"] = challenge, ["language"] = this.language }, true); Otp((string)data["challengeId"]); }, false, false, false);
            ActionButton("back", () => { Login(); return Task.CompletedTask; }, false, false, false);
        }
        /// <summary>
        /// Shows the opening-register page with a sign-out button. The try-again button is created
        /// hidden and kept in openingRetry.
        /// </summary>
        private void OpeningRegister(Func<Task> retry) {
            Page("openingRegister", true);
            openingRetry = ActionButton("tryAgain", retry);
            openingRetry.Visibility = Visibility.Collapsed;
            ActionButton("logout", SignOut, false, false, false);
        }
    }
}
