/*
 * LEFT OUT OF THE BUILD (LeftOut group). Second copies moved unchanged out of StaffPortal.MyKasihPayslipsSignIn.cs:
 * - EditPayslip's first body: its state is PayrollPostScope/PayrollOvertimeScope (StaffPortal.LoyaltyPayrollPayslipScopes.cs),
 *   whose text keys exist; this one used keys and helpers found nowhere (Confirm, ShowMinutes, Field).
 * - ShowPayslip's first body: its state is PayslipScope (StaffPortal.LoyaltyPayrollPayslipScopes.cs: Money, PositionText, Print,
 *   SavePdf); this one called Rm(string), Catalog(...) as a value, PrintPdf and Save, found nowhere.
 * - Login's first body: the password reveal is LoginScope (StaffPortal.LoyaltyPayrollPayslipScopes.cs), whose keys exist; this
 *   one used absent keys (browserLogin, scanSignInHelp) and a ScanSignIn page found nowhere.
 * The built copies keep these names and signatures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace RenteRo.External {
    public partial class StaffPortal : Window {
        private void EditPayslip(JToken member, JObject query, JObject data, Action back, Action<JObject> onSaved) {
            DeskPage("payslip", back);
            SettingsCard(null);
            StaffIdentity(member);
            Caption(() => T("payrollSetupNotice"));
            // Stops with a notice when the member has no salary or payroll is not enabled for
            // them. Nothing below, including the post button, is built in that case.
            if(data["salary"] == null || data["salary"].Type == JTokenType.Null || !((bool?)data["enabled"] ?? false)) {
                Caption(() => T("payrollNoStaffList"));
                formColumn = null;
                return;
            }
            var debt = (long)data["debt"];
            var basePay = (long)data["salary"];
            var supportsDetails = (bool?)data["payroll_details_supported"] ?? false;
            var attendanceSupported = (bool?)data["payroll_attendance_supported"] ?? false;
            var rate = (long?)data["ot_rate"] ?? 0;
            Caption(() => T("payrollEarningsNotice"), true);
            // Adds an extra notice only for members whose position is not "CEO" and whose base pay
            // is under the fixed figure in this check, and only for periods at or after the one in
            // the check. Periods are compared as "yyyy-MM" strings in ordinal order.
            if((string)member["position"] != "CEO" && basePay < 170000 && string.CompareOrdinal((string)query["period"], "2025-08") >= 0) Caption(() => T("payrollEpfStaffOnly"));
            Caption(() => T("payrollPrerequisiteNotice"));
            // Most inputs exist only in some layouts, so they start as null and are filled only by
            // the branches that use them.
            TextBox identity = null, phone = null, hours = null, epf = null, socso = null, normal = null;
            TextBox paymentReference = null;
            Field paymentMethod = null;
            DatePicker paidOn = null;
            // Overtime minutes and the normal minutes they were calculated for start from the
            // server's values. The attendance handlers below overwrite or clear them.
            long? otMinutes = (long?)data["ot_minutes"], calculatedFor = (long?)data["normal_minutes"];
            // Exemption is read from the "not_applicable" marker on each statutory scheme.
            var epfExempt = (string)data["kwsp"] == "not_applicable";
            var socsoExempt = (string)data["perkeso"] == "not_applicable";
            if(supportsDetails) {
                StackPanel identityColumn;
                StackPanel contactColumn;
                DeskFieldPair(SettingsCard(null), out identityColumn, out contactColumn);
                // Points formColumn at each column in turn so the identity box goes to the left
                // column and the phone box to the right.
                formColumn = identityColumn;
                identity = Input("payrollIdentity", (string)data["identity_no"] ?? "");
                identity.MaxLength = 32;
                formColumn = contactColumn;
                phone = Input("payrollPhone", (string)data["phone"] ?? "");
                phone.MaxLength = 40;
                var hoursCard = SettingsCard("payrollHours");
                Caption(() => T("payrollSystemNotice"));
                StackPanel statutoryColumn;
                StackPanel amountColumn;
                if(attendanceSupported) {
                    normal = Input("payrollNormalMinutes",
                        calculatedFor?.ToString(CultureInfo.CurrentCulture) ?? "");
                    Caption(() => T("payrollCalculatedMinutes"));
                    var overtime = Caption(() => "");
                    var missing = Caption(() => "");
                    var actions = new WrapPanel();
                    hoursCard.Children.Add(actions);
                    // Sends the typed normal minutes to the server and stores the overtime it
                    // returns. This is the only way to set otMinutes again once the normal minutes
                    // have been edited.
                    SettingsAction(actions, "payrollCalculateAttendance", async () => {
                        var calculated = await Request("payroll/calculate", new JObject {
                            ["company_id"] = query["company_id"],
                            ["staff_id"] = query["staff_id"],
                            ["period"] = query["period"],
                            ["normal_minutes"] = Units(normal.Text, 60, 0, 10000L * 60L)
                        });
                        otMinutes = (long)calculated["ot_minutes"];
                        calculatedFor = (long)calculated["normal_minutes"];
                        ShowMinutes(otMinutes, (long?)calculated["incomplete_shifts"] ?? 0);
                    }, false, false);
                    // Any edit to normal minutes discards the earlier overtime result, so the post
                    // step refuses with payroll_overtime_required until the calculation is run
                    // again.
                    normal.TextChanged += (_, __) => {
                        otMinutes = null;
                        calculatedFor = null;
                        ShowMinutes(null, 0);
                    };
                    ShowMinutes(otMinutes, (long?)data["incomplete_shifts"] ?? 0);
                } else
                    hours = Input("payrollHours", "0");
                var statutoryCard = SettingsCard("payrollStatutory");
                if(attendanceSupported) {
                    Caption(() => T("payrollMinimumWageNotice"));
                }
                DeskFieldPair(statutoryCard, out statutoryColumn, out amountColumn);
                formColumn = statutoryColumn;
                // In attendance mode the statutory boxes start blank for the member to fill in,
                // but an exempt scheme is fixed at "0" and disabled. Without attendance both start
                // at "0" and stay editable.
                epf = Input("payrollEpf", attendanceSupported && !epfExempt ? "" : "0");
                epf.IsEnabled = !attendanceSupported || !epfExempt;
                formColumn = amountColumn;
                socso = Input("payrollSocso", attendanceSupported && !socsoExempt ? "" : "0");
                socso.IsEnabled = !attendanceSupported || !socsoExempt;
            }
            // Each call returns a live list that the add and remove buttons grow and shrink. It is
            // read only when the post button runs.
            var bonuses = AdjustmentRows("payrollBonus", "payrollAddBonus");
            var deductions = AdjustmentRows("payrollDeduction", "payrollAddDeduction");
            SettingsCard(null);
            var loan = Input("payrollLoanPayment", "0");
            // Loan repayment can be typed only while the server reports outstanding debt above
            // zero.
            loan.IsEnabled = debt > 0;
            if(attendanceSupported) {
                var paymentCard = SettingsCard("payrollPayment");
                StackPanel paymentColumn;
                StackPanel methodColumn;
                DeskFieldPair(paymentCard, out paymentColumn, out methodColumn);
                formColumn = paymentColumn;
                // Payment date, method and reference are asked for only in the attendance layout.
                // The date defaults to today in Malaysia time.
                paidOn = CustomerHistoryDate("payrollPaidOn", CustomerLedger.MalaysiaTime(DateTimeOffset.UtcNow).Date);
                formColumn = methodColumn;
                paymentMethod = CatalogChoice("paymentMethod", "transfer", new[] { "transfer", "cash" });
                formColumn = paymentCard;
                paymentReference = Input("payrollPaymentReference", "");
                paymentReference.MaxLength = 100;
            }
            // Made once per form, so every post attempt from this form sends the same
            // client_request_id.
            var requestKey = Guid.NewGuid().ToString("N");
            ActionButton("payrollPost", () => Screen(async () => {
                // Refuses to post in attendance mode until overtime has been calculated for the
                // current normal minutes.
                if(attendanceSupported && !otMinutes.HasValue) throw new PortalError("payroll_overtime_required");
                var body = new JObject {
                    ["company_id"] = query["company_id"], ["staff_id"] = query["staff_id"], ["period"] = query["period"],
                    ["bonuses"] = ReadAdjustments(bonuses), ["deductions"] = ReadAdjustments(deductions),
                    ["loan_payment"] = Units(loan.Text, 100, 0, 99999999999L),
                    ["client_request_id"] = requestKey
                };
                if(attendanceSupported) {
                    // The reference must contain at least one letter or digit, so "--" or spaces
                    // alone are rejected.
                    if(!paymentReference.Text.Any(char.IsLetterOrDigit)) throw new PortalError("payroll_payment_reference_required");
                    body["normal_minutes"] = Units(normal.Text, 60, 0, 10000L * 60L);
                    body["ot_minutes"] = otMinutes.Value;
                    body["paid_on"] = paidOn.SelectedDate.Value.ToString("yyyy-MM-dd");
                    body["payment_method"] = paymentMethod.Text;
                    body["payment_reference"] = paymentReference.Text.Trim();
                } else {
                    if(supportsDetails) {
                        body["identity_no"] = identity.Text.Trim();
                        body["phone"] = phone.Text.Trim();
                        body["epf"] = Units(epf.Text, 100, 0, 99999999999L);
                        body["socso"] = Units(socso.Text, 100, 0, 99999999999L);
                    }
                    // Outside the attendance layout, hours are posted with a factor of 100 and
                    // bounds of 0 to 1000000.
                    body["hours"] = Units(hours.Text, 100, 0, 10000L * 100L);
                }
                // The first request only prepares the slip, generate or save depending on the
                // layout. The member then sees the preview notice, and if they decline, nothing
                // more is sent.
                var saved = await Request(attendanceSupported ? "payroll/generate" : "payroll/save", body);
                if(!await Confirm(() => T("payrollPreviewNotice"))) return;
                // The confirmation repeats the posted body, removes paid_on in the attendance
                // layout, and adds the payroll id and confirmed flag.
                var confirmation = new JObject(body);
                if(attendanceSupported) confirmation.Remove("paid_on");
                confirmation["payroll_id"] = saved["payroll_id"];
                // Takes the preview token from the returned slip when there is one. A missing slip
                // or missing property leaves it null.
                confirmation["preview_token"] = ((JObject)saved["slip"])?.Property("preview_token")?.Value;
                confirmation["confirmed"] = true;
                var create = await Request(attendanceSupported ? "payroll/confirm" : "payroll/create", confirmation);
                // Callers that pass onSaved take the confirmed slip themselves. Otherwise the slip
                // is shown, and going back returns to this page's back action.
                if(onSaved == null) ShowPayslip((JObject)create["slip"], back);
                else onSaved((JObject)create["slip"]);
            }));
            formColumn = null;
        }
        private void ShowPayslip(JObject slip, Action back) {
            DeskPage("payslip", back);
            Card.MaxWidth = 960;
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
                (T("position"), Catalog(
                    CatalogValue(slip["staff_position"]),
                    "details_staff_positions")),
                (T("payrollPhone"), (string)slip["phone"] ?? "—")
            };
            if((string)slip["payment_method"] != null)
                info.Add((T("paymentMethod"), T((string)slip["payment_method"])));
            if(!string.IsNullOrWhiteSpace((string)slip["payment_reference"]))
                info.Add((T("payrollPaymentReference"),
                    (string)slip["payment_reference"]));
            var earnings = new List<(string, string)> { (T("payrollBase"), Rm("base")) };
            // Overtime is listed only when the slip has ot_hours. Exact minutes are shown when
            // present. Otherwise ot_hours is read as hundredths, so 250 shows as "2.5".
            if(slip["ot_hours"] != null) {
                var duration = slip["ot_minutes"] != null ? OvertimeDuration((long)slip["ot_minutes"]) :
                    ((decimal)(long)slip["ot_hours"] / 100).ToString("0.##", DisplayCulture);
                earnings.Add((F("payrollOtLine", duration, Rm((long?)slip["ot_rate"] ?? 0)), Rm("ot_pay")));
            }
            // Bonus and deduction lines are prefixed with the translated heading and a middle dot.
            // A missing array adds no lines.
            foreach(var row in (JArray)slip["bonuses"] ?? new JArray()) earnings.Add((T("payrollBonus") + " · " + (string)row["reason"], Rm((long)row["amount"])));
            earnings.Add((T("payrollGross"), Rm("gross")));
            var deductions = new List<(string, string)>();
            if(slip["epf"] != null) deductions.Add((T("payrollEpf"), Rm("epf")));
            if(slip["socso"] != null) deductions.Add((T("payrollSocso"), Rm("socso")));
            foreach(var row in (JArray)slip["deductions"] ?? new JArray()) deductions.Add((T("payrollDeduction") + " · " + (string)row["reason"], Rm((long)row["amount"])));
            // A null loan_payment compares as not greater than zero, so the loan line and the
            // balance line below appear only for a positive repayment.
            if((long?)slip["loan_payment"] > 0) deductions.Add((T("payrollLoanPayment"), Rm("loan_payment")));
            // The total is gross minus net, not a sum of the listed lines. For example, gross
            // 300000 and net 270000 give 30000.
            deductions.Add((T("payrollTotalDeductions"), Rm((long)slip["gross"] - (long)slip["net"])));
            deductions.Add((T("payrollNet"), Rm("net")));
            var signatures = new[] { T("payrollManagerSign"), T("payrollStaffSign") };
            var sections = new[] {
                (T("payrollEarnings"), earnings),
                (T("payrollDeductions"), deductions)
            };
            var balance = (long?)slip["loan_payment"] > 0
                ? F("staffBalance", Rm("loan_balance")) : null;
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
            var payrollDoc = PayslipPdf.Create(T("payslip"), company, info, sections,
                T("amount"), signatures, balance);
            SettingsAction(documentActions, "payrollPrint",
                () => Screen(() => PrintPdf(payrollDoc)), false, false);
            SettingsAction(documentActions, "payrollPdf",
                () => Screen(async () => await Save(payrollDoc, T("payslip"), "payslip.pdf", "PDF|*.pdf")), true, false);
            formColumn = null;
        }
        private void Login() {
            ShowIdentity(null);
            Page("loginTitle", true);
            Caption(() => T("browserLogin"), false).SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            ActionButton("google", GoogleSignIn, false, true, false);
            Nav("scanSignIn", ScanSignIn, false);
            var help = Caption(() => T("scanSignInHelp"));
            help.TextAlignment = System.Windows.TextAlignment.Center;
            help.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            var email = Input("email", "");
            Caption(() => T("password"));
            // The right padding of 48 leaves room for the eye button, which sits over the end of
            // the box in the same grid cell.
            var passwordPadding = new Thickness(12, 8, 48, 8);
            var password = new PasswordBox { Padding = passwordPadding };
            var visiblePassword = new TextBox {
                Padding = passwordPadding, Visibility = Visibility.Collapsed, IsUndoEnabled = false
            };
            var eye = new System.Windows.Shapes.Path {
                Width = 20, Height = 20, Stretch = Stretch.Uniform, StrokeThickness = 1.6,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
            };
            eye.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Ink");
            var toggle = new Button {
                Content = eye, Width = 36, MinHeight = 32, Padding = new Thickness(0),
                Background = Brushes.Transparent, BorderBrush = Brushes.Transparent,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0)
            };
            // Password box, plain text box and toggle share one grid cell. Only one of the two
            // text boxes is visible at a time.
            var passwordPair = new Grid();
            passwordPair.Children.Add(password);
            passwordPair.Children.Add(visiblePassword);
            passwordPair.Children.Add(toggle);
            Fields.Children.Add(passwordPair);
            var revealed = false;
            var openEye = Geometry.Parse("M 2,12 C 6,4 18,4 22,12 C 18,20 6,20 2,12 Z M 15,12 A 3,3 0 1 1 9,12 A 3,3 0 1 1 15,12");
            var crossedEye = Geometry.Parse("M 2,12 C 4,8 8,6 12,6 C 16,6 20,8 22,12 C 21,14 19,16 17,17 M 13,18 C 8,18 4,16 2,12 M 3,3 L 21,21");
            // Each toggle copies the hidden password into the visible box, swaps which box is
            // shown, switches the icon and tooltip, and moves focus to the box now shown.
            Action showPassword = () => {
                revealed = !revealed;
                visiblePassword.Text = password.Password;
                password.Visibility = revealed ? Visibility.Collapsed : Visibility.Visible;
                visiblePassword.Visibility = revealed ? Visibility.Visible : Visibility.Collapsed;
                eye.Data = revealed ? crossedEye : openEye;
                toggle.ToolTip = T(revealed ? "hidePassword" : "showPassword");
                (revealed ? (Control)visiblePassword : password).Focus();
            };
            Bind(showPassword);
            toggle.Click += (_, __) => showPassword();
            ActionButton("login", async () => {
                var data = await Request("auth/login", new JObject {
                    ["email"] = email.Text.Trim(),
                    ["password"] = (revealed ? visiblePassword.Text : password.Password)
                        .Normalize(NormalizationForm.FormKC)
                }, true);
                // A server answer of "otp_required" leads to the code page with the challenge id.
                // Any other successful answer goes straight to AfterSignIn.
                if(data["status"]?.ToString() == "otp_required") Otp((string)data["challengeId"]);
                else await AfterSignIn();
            }).IsDefault = true;
        }
    }
}
