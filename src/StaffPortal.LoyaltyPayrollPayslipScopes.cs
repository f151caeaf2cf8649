/*
 * Nested helper classes of StaffPortal each hold the controls and state of one back-office screen,
 * along with the handlers wired to them. They cover an inventory redraw after sync, the loyalty
 * policy editor, payroll posting with an overtime calculation step, payslip printing and PDF
 * saving, and the login password toggle. Each scope keeps a reference to the portal and calls back
 * into it for text, requests, dialogs, register sync and navigation. Amounts are long integers
 * read through Units with a scale and bounds, so all arithmetic here is integer. Several async
 * handlers recheck that the portal is still open and on the same register or view before touching
 * the screen, because the user may have moved on.
 */
using MediaColor = System.Windows.Media.Color;
using MigraDoc.DocumentObjectModel.Shapes;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace RenteRo.External
{
    public partial class StaffPortal : Window, System.Windows.Markup.IComponentConnector
    {
        private sealed partial class InventoryRefresh
        {
            /// <summary>
            /// Reuses the list's current Search and Offset, so a redraw after sync keeps the user's
            /// filter and page.
            /// </summary>
            internal async Task SyncAndRefresh()
            {
                // The sync runs to completion before the check below, so the check sees where the
                // portal is after the await, not before it.
                await inventory.portal.SyncRegister();
                // An automatic sync may refresh data already loaded;
                // never fetch/render again when the portal has left those views or the work is terminal.
                if (inventory.db == inventory.portal.register && list == inventory.portal.inventoryList &&
                    inventory.portal.statusKey == null)
                    inventory.Reopen(list.Search, list.Offset);
            }
        }

        /// <summary>
        /// Loyalty policy editor: the earning settings of the local loyaltyPolicy record beside
        /// a worked example and the help texts. The save goes through LoyaltySettingsScope.Save.
        /// </summary>
        private void LoyaltySettings()
        {
            RequirePermission("loyaltyManage");
            DeskPage("loyaltySettings", Dashboard);
            Card.MaxWidth = 1100;
            var settings = new LoyaltySettingsScope { portal = this, db = register };
            if (!loyaltySupported || settings.db == null)
            {
                Caption(settings.ApiRequiredText).TextWrapping = TextWrapping.Wrap;
                return;
            }
            settings.existing = settings.db.Records(new[] { "loyaltyPolicy" }).FirstOrDefault();
            JObject policy = settings.existing == null ? new JObject() : Body(settings.existing);
            settings.layout = new UniformGrid { Columns = 1 };
            settings.layout.SizeChanged += settings.OnLayoutSizeChanged;
            Fields.Children.Add(settings.layout);
            CheckBox Flag(Panel parent, string key, bool value)
            {
                var label = new TextBlock { TextWrapping = TextWrapping.Wrap };
                var box = new CheckBox { Content = label, IsChecked = value, Margin = new Thickness(0, 10, 0, 0) };
                var flag = new FlagLabel { flag = (box, key), label = label, settings = settings };
                Bind(flag.Refresh);
                parent.Children.Add(box);
                return box;
            }
            StackPanel form = SettingsCard(null, settings.layout);
            settings.Card(form, "loyaltyConfiguration", "loyaltySettings");
            settings.enabled = Flag(form, "loyaltyEnabled", (bool?)policy["enabled"] == true);
            settings.Text(form, "loyaltyThreshold").Margin = new Thickness(0, 12, 0, 5);
            long? rate = (long?)policy["centsPerPoint"];
            settings.threshold = new TextBox { Text = rate == null ? "" : AmountText(rate.Value) };
            Bind(() => System.Windows.Automation.AutomationProperties.SetName(settings.threshold, T("loyaltyThreshold")));
            form.Children.Add(settings.threshold);
            settings.wholesale = Flag(form, "loyaltyWholesale", (bool?)policy["includeWholesale"] == true);
            settings.Text(form, "loyaltySyncHelp", 13, false, "DeskMuted").Margin = new Thickness(0, 12, 0, 0);
            settings.status = DeskParts.Text(13, true, "DeskWarning");
            settings.status.Margin = new Thickness(0, 8, 0, 0);
            form.Children.Add(settings.status);
            var actions = new WrapPanel();
            form.Children.Add(actions);
            SettingsAction(actions, "saveLocal", settings.Save, true);
            StackPanel help = SettingsCard(null, settings.layout);
            settings.Card(help, "loyaltyCalculation", "loyaltySettings");
            settings.Text(help, "loyaltyCalculationHelp", 13, false, "DeskMuted").TextWrapping = TextWrapping.Wrap;
            settings.Text(help, "loyaltyExample", 14, true).Margin = new Thickness(0, 12, 0, 4);
            settings.exampleInput = DeskParts.Text(13, false, "DeskInk");
            settings.equation = DeskParts.Text(15, true, "DeskInk");
            help.Children.Add(settings.exampleInput);
            help.Children.Add(settings.equation);
            settings.Text(help, "loyaltyEligibleTitle", 14, true).Margin = new Thickness(0, 12, 0, 4);
            settings.Text(help, "loyaltyEligibilityHelp", 13, false, "DeskMuted").TextWrapping = TextWrapping.Wrap;
            settings.Text(help, "loyaltyUseTitle", 14, true).Margin = new Thickness(0, 12, 0, 4);
            settings.Text(help, "loyaltyUseHelp", 13, false, "DeskMuted").TextWrapping = TextWrapping.Wrap;
            settings.threshold.TextChanged += settings.OnThresholdChanged;
            Bind(settings.UpdateExample);
            settings.RenderStatus();
            formColumn = null;
        }

        /// <summary>
        /// Holds the loyalty policy editor: its controls, the record being edited (existing) and
        /// the id of a save from this screen (savingId), which together decide the status line.
        /// </summary>
        private sealed class LoyaltySettingsScope
        {
            /// <summary>
            /// Upper bound passed to Units for the threshold field, shared by Save and
            /// UpdateExample so the preview and the save accept the same range.
            /// </summary>
            private const long maximumPointRate = 1000000L;
            public StaffPortal portal;
            public UniformGrid layout;
            public string savingId;
            public JObject existing;
            public RegisterStorage db;
            public TextBlock status;
            public TextBox threshold;
            public CheckBox enabled;
            public CheckBox wholesale;
            public TextBlock exampleInput;
            public TextBlock equation;

            internal string ApiRequiredText()
            {
                return portal.T("loyaltyApiRequired");
            }

            internal void OnLayoutSizeChanged(object sender, SizeChangedEventArgs e)
            {
                // Switches the card grid to two columns once the layout is at least 820 wide: 819
                // gives one column and 820 gives two.
                layout.Columns = e.NewSize.Width >= 820 ? 2 : 1;
            }

            internal TextBlock Text(Panel parent, string key, double font = 14, bool bold = false,
                string color = "DeskInk")
            {
                var text = DeskParts.Text(font, bold, color);
                portal.Bind(() => text.Text = portal.T(key));
                parent.Children.Add(text);
                return text;
            }

            internal void Card(Panel panel, string title, string icon)
            {
                var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
                var badge = DeskParts.IconBadge(icon, "accent", 40);
                badge.Margin = new Thickness(0, 0, 12, 0);
                DockPanel.SetDock(badge, Dock.Left);
                header.Children.Add(badge);
                // The title is vertically centred against the 40-wide badge docked on the left.
                Text(header, title, 19, true).VerticalAlignment = VerticalAlignment.Center;
                panel.Children.Add(header);
            }

            internal void RenderStatus()
            {
                // A save from this screen takes priority over the loaded record's id; with
                // neither, no state is read and the status stays hidden.
                string id = savingId ?? (string)existing?["id"];
                string state = id == null ? null : db.SyncState(id);
                // The saved message appears only after a save from this screen; a loaded record
                // that is already complete shows nothing.
                string key = state == "saleSyncReview" ? "loyaltyPolicyReview"
                    : state == "saleSyncPending" ? "loyaltyPolicyPending"
                    : savingId != null && state == "saleSyncComplete" ? "loyaltyPolicySaved" : null;
                // Colour falls back to the warning brush for pending or unknown states; when no
                // key applies, the block is collapsed anyway.
                status.SetResourceReference(TextBlock.ForegroundProperty,
                    state == "saleSyncReview" ? "DeskDangerInk"
                    : state == "saleSyncComplete" ? "DeskSuccess" : "DeskWarning");
                status.Text = key == null ? "" : portal.T(key);
                status.Visibility = key == null ? Visibility.Collapsed : Visibility.Visible;
            }

            internal async Task Save()
            {
                portal.RequirePermission("loyaltyManage");
                // Parses the threshold before anything is written, so an invalid rate throws from
                // Units and nothing is saved.
                long rate = Units(threshold.Text.Trim(), 100, 1, maximumPointRate);
                // The first stored loyaltyPolicy record must still have the id this screen loaded.
                // If another record appeared or it was removed, the screen is rebuilt from current
                // data and the save is refused with record_conflict.
                if ((string)db.Records(new[] { "loyaltyPolicy" }).FirstOrDefault()?["id"] != (string)existing?["id"])
                {
                    portal.LoyaltySettings();
                    throw new PortalError("record_conflict");
                }
                var body = new JObject
                {
                    ["enabled"] = enabled.IsChecked == true, ["centsPerPoint"] = rate,
                    ["includeWholesale"] = wholesale.IsChecked == true
                };
                // savingId is set right after the local save, so RenderStatus can show pending now
                // and saved once the sync completes.
                var saved = db.Save("loyaltyPolicy", body, existing);
                savingId = (string)saved["id"];
                RenderStatus();
                try
                {
                    // Sync failures still propagate to the caller; the finally block only
                    // refreshes the status.
                    await portal.SyncRegister();
                }
                finally
                {
                    // Re-reads the record and status only if the portal is open, on the same
                    // register and still showing this layout; otherwise these controls are stale
                    // and are left alone.
                    if (db == portal.register && !portal.closed && portal.Fields.Children.Contains(layout))
                    {
                        existing = db.Records(new[] { "loyaltyPolicy" }).FirstOrDefault();
                        RenderStatus();
                    }
                }
            }

            internal void UpdateExample()
            {
                try
                {
                    long rate = Units(threshold.Text.Trim(), 100, 1, maximumPointRate);
                    // The example spend is 2.7 times the rate, with integer division: a rate of
                    // 500 gives 500 * 27 / 10 = 1350, shown beside a fixed 400.
                    long spend = rate * 27 / 10;
                    exampleInput.Text = portal.F("loyaltyExampleInputs", new object[] { Rm(spend), Rm(400) });
                    equation.Text = portal.F("loyaltyExamplePoints",
                        new object[] { Rm(spend), Rm(rate), Loyalty.PointsForSpend(spend, rate) });
                    equation.Visibility = Visibility.Visible;
                }
                catch (PortalError)
                {
                    // Any PortalError from parsing or formatting replaces the example with a
                    // prompt and hides the equation, so typing an invalid rate never throws out of
                    // the text-changed handler.
                    exampleInput.Text = portal.T("loyaltyExampleNeedsRate");
                    equation.Visibility = Visibility.Collapsed;
                }
            }

            internal void OnThresholdChanged(object sender, TextChangedEventArgs e)
            {
                // Runs on every edit of the threshold box, so the example always follows the
                // current text.
                UpdateExample();
            }
        }

        /// <summary>
        /// Pairs a checkbox with its label text key, so both can be refreshed together.
        /// </summary>
        private sealed class FlagLabel
        {
            public (CheckBox, string) flag;
            public TextBlock label;
            public LoyaltySettingsScope settings;

            internal void Refresh()
            {
                label.Text = settings.portal.T(flag.Item2);
                // Gives the checkbox the same accessible name as the visible label, so screen
                // readers announce the current text.
                System.Windows.Automation.AutomationProperties.SetName(flag.Item1, label.Text);
            }
        }

        /// <summary>
        /// Holds the payroll entry form for one staff member and period. It keeps the query sent to
        /// the server, the expected base pay, overtime rate and loan debt, the input boxes, and the
        /// attendance calculation result that Post relies on.
        /// </summary>
        private sealed class PayrollPostScope
        {
            public JObject query;
            public StaffPortal portal;
            public long basePay;
            public long debt;
            public long rate;
            public TextBox normal;
            public Action<JObject> onSaved;
            public Action back;
            /// <summary>
            /// calculatedFor and otMinutes record which normal-minutes value the last attendance
            /// calculation used and its overtime result; Post refuses to proceed if they no longer
            /// match the form.
            /// </summary>
            public long? calculatedFor;
            public long? otMinutes;
            public TextBox loan;
            public List<Tuple<TextBox, TextBox>> bonuses;
            public List<Tuple<TextBox, TextBox>> deductions;
            public string requestKey;
            public bool supportsDetails;
            public bool attendanceSupported;
            public TextBox epf;
            public TextBox socso;
            public TextBox identity;
            public TextBox phone;
            public DatePicker paidOn;
            public ComboBox paymentMethod;
            public TextBox paymentReference;
            public TextBox hours;
            public JToken member;

            internal string Period()
            {
                return (string)query["period"];
            }

            internal string SalaryMissingText()
            {
                return portal.T("payroll_salary_missing");
            }

            internal string BaseText()
            {
                return portal.T("payrollBase") + " · " + Rm(basePay);
            }

            internal string MinimumReviewText()
            {
                return portal.T("payrollMinimumReview");
            }

            internal string BalanceText()
            {
                return portal.F("staffBalance", new object[] { Rm(debt) });
            }

            internal string OvertimeRateText()
            {
                return portal.T("ot") + " · " + Rm(rate);
            }

            internal string AttendanceRuleText()
            {
                return portal.T("payrollAttendanceRule");
            }

            internal string StatutoryReviewText()
            {
                return portal.T("payrollStatutoryReview");
            }

            internal async Task Post()
            {
                // Starts from a copy of the query, so adding posting fields never changes the
                // query reused by later reads.
                var body = (JObject)query.DeepClone();
                // Loan repayment is bounded by the current debt, so it can never exceed what is
                // owed.
                long loanPayment = Units(loan.Text, 100, 0, debt);
                body["loan_payment"] = loanPayment;
                body["bonuses"] = ReadAdjustments(bonuses);
                body["deductions"] = ReadAdjustments(deductions);
                body["request_key"] = requestKey;
                body["expected_base"] = basePay;
                long overtimePay = 0;
                long contributions = 0;
                if (supportsDetails)
                {
                    // With attendance support, both contribution fields must be filled; blank
                    // boxes are rejected here with their own error.
                    if (attendanceSupported &&
                        (string.IsNullOrWhiteSpace(epf.Text) || string.IsNullOrWhiteSpace(socso.Text)))
                        throw new PortalError("payroll_contributions_required");
                    long epfAmount = Units(epf.Text, 100, 0, MaximumCountedCash);
                    long socsoAmount = Units(socso.Text, 100, 0, MaximumCountedCash);
                    body["identity_no"] = identity.Text.Trim();
                    body["phone"] = phone.Text.Trim();
                    body["expected_ot_rate"] = rate;
                    body["epf"] = epfAmount;
                    body["socso"] = socsoAmount;
                    if (attendanceSupported)
                    {
                        if (string.IsNullOrWhiteSpace(identity.Text))
                            throw new PortalError("invalid_identity_no");
                        // Blocks posting when no calculation has run or the normal-minutes box now
                        // differs from the value last calculated for, for example calculated for
                        // 480 and then edited to 540.
                        if (!otMinutes.HasValue || Units(normal.Text, 1, 1, 1440) != calculatedFor)
                            throw new PortalError("payroll_attendance_changed");
                        if (!paidOn.SelectedDate.HasValue)
                            throw new PortalError("invalid_date");
                        body["normal_minutes"] = calculatedFor.Value;
                        body["expected_ot_minutes"] = otMinutes.Value;
                        body["paid_on"] = paidOn.SelectedDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                        body["payment_method"] = ChoiceKey(paymentMethod);
                        body["payment_reference"] = paymentReference.Text.Trim();
                        // Overtime from minutes rounds to the nearest unit: rate 1000 and 45
                        // minutes give (45000 + 30) / 60 = 750. The on-screen preview uses the
                        // same formula.
                        overtimePay = (rate * otMinutes.Value + 30) / 60;
                    }
                    else
                    {
                        // Without attendance, hours are entered at scale 100 and capped at 74400
                        // by Units.
                        long overtimeHours = Units(hours.Text, 100, 0, 74400);
                        body["ot_hours"] = overtimeHours;
                        // Rounds to the nearest unit: rate 1000 and 150 at scale 100 give (150000
                        // + 50) / 100 = 1500.
                        overtimePay = (rate * overtimeHours + 50) / 100;
                    }
                    contributions = epfAmount + socsoAmount;
                }
                // Worked example: base 200000, overtime 1500 and bonuses 5000 give gross 206500.
                // Deductions 1000, contributions 25000 and loan 10000 then leave net 170500.
                long gross = basePay + overtimePay + body["bonuses"].Sum(line => (long)line["amount"]);
                long net = gross - body["deductions"].Sum(line => (long)line["amount"]) - contributions - loanPayment;
                // A negative net stops here, before any dialog or request.
                if (net < 0)
                    throw new PortalError("payroll_net_negative");
                var dialog = new DeskDialog(portal, portal.darkPalette, portal.T("payrollPost"),
                    portal.T("payrollGross") + "  " + Rm(gross) + "\n" + portal.T("payrollNet") + "  " + Rm(net) +
                    "\n\n" + portal.T("payrollConfirm"),
                    "staffLoans", portal.T("cancel"), 520);
                dialog.SetConfirmation(portal.T("payrollPost"), false, null);
                // Cancelling the confirmation ends quietly with nothing posted, as does the portal
                // closing or losing its register while the dialog was open.
                if (!portal.ShowDeskDialog(dialog) || portal.closed || portal.register == null)
                    return;
                // The first request prepares the slip (generate with attendance, save without);
                // the second repeats the body with the payroll id, the preview token and the
                // confirmed flag to make it final.
                var saved = await portal.Request(attendanceSupported ? "payroll/generate" : "payroll/save", body, false, System.Threading.CancellationToken.None);
                var confirmation = (JObject)body.DeepClone();
                if (attendanceSupported) confirmation.Remove("paid_on");
                confirmation["payroll_id"] = saved["payroll_id"];
                confirmation["preview_token"] = ((JObject)saved["slip"])?.Property("preview_token")?.Value;
                confirmation["confirmed"] = true;
                var response = await portal.Request(attendanceSupported ? "payroll/confirm" : "payroll/create", confirmation, false, System.Threading.CancellationToken.None);
                var slip = (JObject)response["slip"];
                // The member's debt is replaced with the balance returned on the slip, so later
                // screens show the balance after this repayment.
                member["debt"] = slip["loan_balance"];
                onSaved?.Invoke(slip);
                portal.ShowPayslip(slip, back);
            }
        }

        /// <summary>
        /// Drives the attendance step of the payroll form. It asks the server for overtime at the
        /// entered normal minutes, stores the result on the PayrollPostScope and shows it, then
        /// clears it whenever the input changes.
        /// </summary>
        private sealed class PayrollOvertimeScope
        {
            public TextBlock overtime;
            public TextBlock missing;
            public PayrollPostScope payroll;

            internal void ShowOvertime(long? minutes, long missingShifts)
            {
                // Uses the same rounding as Post, so the preview equals the overtime pay that will
                // be posted.
                overtime.Text = minutes.HasValue
                    ? payroll.portal.OvertimeDuration(minutes.Value) + " · " + Rm((payroll.rate * minutes.Value + 30) / 60)
                    : payroll.portal.T("payrollCalculateAttendance");
                missing.Text = missingShifts == 0 ? "" : payroll.portal.F("payrollIncompleteShifts", new object[] { missingShifts });
                missing.Visibility = missingShifts == 0 ? Visibility.Collapsed : Visibility.Visible;
            }

            internal async Task Calculate()
            {
                long normalMinutes = Units(payroll.normal.Text, 1, 1, 1440);
                var body = (JObject)payroll.query.DeepClone();
                body["normal_minutes"] = normalMinutes;
                JObject result = await payroll.portal.Request("payroll/calculate", body, false, System.Threading.CancellationToken.None);
                // A returned slip is shown in place of the form.
                if (result["slip"] is JObject slip)
                {
                    payroll.onSaved?.Invoke(slip);
                    payroll.portal.ShowPayslip(slip, payroll.back);
                    return;
                }
                // If the server's salary or overtime rate differs from what the form was built
                // with, the figures on screen are stale and the calculation is rejected.
                if ((long?)result["salary"] != payroll.basePay || (long?)result["ot_rate"] != payroll.rate)
                    throw new PortalError("payroll_salary_changed");
                // Stores the minutes used alongside the result, so Post can detect a later edit.
                payroll.calculatedFor = normalMinutes;
                payroll.otMinutes = (long?)result["ot_minutes"];
                ShowOvertime(payroll.otMinutes, ((long?)result["incomplete_shifts"]).GetValueOrDefault());
            }

            internal void OnNormalChanged(object sender, TextChangedEventArgs e)
            {
                // Any edit invalidates the previous calculation, so Calculate must run again
                // before Post can succeed.
                payroll.otMinutes = null;
                ShowOvertime(null, 0);
            }
        }

        /// <summary>
        /// Holds one posted slip and the pieces derived from it: company lines, info rows, titled
        /// sections, signature captions and a prepared MigraDoc document. Printing and PDF saving
        /// draw on these same pieces.
        /// </summary>
        private sealed class PayslipScope
        {
            public JObject slip;
            public StaffPortal portal;
            public string balance;
            public string[] company;
            public List<(string, string)> info;
            public (string, List<(string, string)>)[] sections;
            public string[] signatures;
            public MigraDoc.DocumentObjectModel.Document document;

            internal string PositionText()
            {
                return PortalText.Position((string)slip["position"], null, portal.language);
            }

            internal string Caption(string key)
            {
                return portal.T(key);
            }

            internal string Money(string key)
            {
                // A missing or null field shows as zero rather than failing.
                return Rm(((long?)slip[key]).GetValueOrDefault());
            }

            internal string Value(string key)
            {
                return (string)slip[key];
            }

            internal string TitleText()
            {
                return Caption("payslip");
            }

            internal string BalanceText()
            {
                return balance;
            }

            internal Task PrintAsync()
            {
                return portal.Screen(Print);
            }

            internal void Print()
            {
                var dialog = new PrintDialog();
                // Sets the paper to ISO A4 before the dialog opens; the user may still change it
                // there.
                if (dialog.PrintTicket != null)
                    dialog.PrintTicket.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.ISOA4);
                // Returns without printing when the dialog is cancelled.
                if (dialog.ShowDialog() != true)
                    return;
                // A column width equal to the printable width keeps the flow document in a single
                // column.
                var flow = new FlowDocument
                {
                    ColumnWidth = dialog.PrintableAreaWidth, PageWidth = dialog.PrintableAreaWidth,
                    PageHeight = dialog.PrintableAreaHeight, PagePadding = new Thickness(26), FontSize = 12
                };
                foreach (string line in company.Concat(new[] { Caption("payslip") }))
                    flow.Blocks.Add(new Paragraph(new Run(line))
                    {
                        TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 3, 0, 3)
                    });
                AddPairTable(info, flow);
                foreach (var section in sections)
                {
                    flow.Blocks.Add(new Paragraph(new Run(section.Item1)) { FontWeight = FontWeights.Bold });
                    AddPairTable(section.Item2, flow);
                }
                // The balance line is left out when balance is null.
                if (balance != null)
                    flow.Blocks.Add(new Paragraph(new Run(balance)));
                // Signature captions print as one row, with a row of underscores beneath as
                // signing lines.
                AddPairTable(new[]
                {
                    (signatures[0], signatures[1]),
                    ("________________________", "________________________")
                }, flow);
                dialog.PrintDocument(((IDocumentPaginatorSource)flow).DocumentPaginator, Caption("payslip"));
            }

            internal Task SavePdfAsync()
            {
                return portal.Screen(SavePdf);
            }

            internal void SavePdf()
            {
                // The suggested file name includes the slip's period; nothing is written if the
                // dialog is cancelled.
                var dialog = portal.PdfSaveDialog((string)portal.shop?["store_name"] + " " + portal.T("payslip") + " " + (string)slip["period"] + ".pdf");
                if (dialog.ShowDialog(portal) == true)
                    PayslipPdf.SaveDocument(document, dialog.FileName);
            }
        }

        private sealed partial class LoginScope
        {
            /// <summary>
            /// Holds the login form's password controls: a PasswordBox and a plain TextBox take
            /// turns showing the same password, and revealed tells which one is active.
            /// </summary>
            public StaffPortal portal;
            public bool revealed;
            public Button toggle;
            public System.Windows.Shapes.Path eye;
            public Geometry crossedEye;
            public Geometry openEye;
            public PasswordBox password;
            public TextBox visiblePassword;
            public TextBox email;

            internal string LoginHintText()
            {
                return portal.T("loginHint");
            }

            internal string EmailInsteadText()
            {
                return portal.T("emailInstead");
            }

            internal string PasswordText()
            {
                return portal.T("password");
            }

            internal void RenderToggle()
            {
                // Label and icon follow the current state: while revealed, the button offers hide
                // and shows the crossed eye.
                string label = portal.T(revealed ? "hidePassword" : "showPassword");
                toggle.ToolTip = label;
                System.Windows.Automation.AutomationProperties.SetName(toggle, label);
                eye.Data = revealed ? crossedEye : openEye;
            }

            internal void RenderNames()
            {
                // Both password controls get the same accessible name, so whichever is visible is
                // announced the same way.
                System.Windows.Automation.AutomationProperties.SetName(password, portal.T("password"));
                System.Windows.Automation.AutomationProperties.SetName(visiblePassword, portal.T("password"));
                RenderToggle();
            }

            internal void OnToggleClick(object sender, RoutedEventArgs e)
            {
                if (revealed)
                {
                    // The password is moved, not copied: the outgoing control is cleared, so only
                    // the visible control holds it.
                    password.Password = visiblePassword.Text;
                    visiblePassword.Clear();
                    visiblePassword.Visibility = Visibility.Collapsed;
                    password.Visibility = Visibility.Visible;
                    password.Focus();
                }
                else
                {
                    visiblePassword.Text = password.Password;
                    password.Clear();
                    password.Visibility = Visibility.Collapsed;
                    visiblePassword.Visibility = Visibility.Visible;
                    visiblePassword.Focus();
                    // Puts the caret after the last character, so typing continues at the end.
                    visiblePassword.CaretIndex = visiblePassword.Text.Length;
                }
                // revealed flips only after the swap, so RenderToggle reads the new state.
                revealed = !revealed;
                RenderToggle();
            }
        }
    }
}
