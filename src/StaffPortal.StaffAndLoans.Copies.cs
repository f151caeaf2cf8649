/*
 * LEFT OUT OF THE BUILD (LeftOut group). Second copies moved unchanged out of StaffPortal.StaffAndLoans.cs:
 * OpenStaffProfile's first body (route attendance-entries, missing RenderStaffProfile; the built
 * copy shows StaffProfileView from StaffPortal.SettlementReportsAndStaffProfile.cs), the first StaffLoans (review saved a
 * clone of the whole record with a sha string and loan_payment records; the built copy reviews
 * through LoanCard/LoanDecision in StaffPortal.StaffMenuLoansAndStockIn.cs) and the first ShowStaff (staff-profile,
 * staff/pending, staff/revoke with helpers found nowhere; the built copy wires the handlers of
 * StaffTeamScope/PayrollTerms/PendingInvitation in StaffPortal.StaffMenuLoansAndStockIn.cs).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Newtonsoft.Json.Linq;

namespace RenteRo.External
{
    public partial class StaffPortal : Window
    {
        /// <summary>
        /// Opens a staff member's profile for the owner. Any role other than CEO gets ceo_required.
        /// The register in use is captured first. After the optional attendance load, the profile
        /// is drawn only if the window is still open and the same register is still active.
        /// </summary>
        private async Task OpenStaffProfile(JToken company, JToken member, Action back, Action edit, bool loans, bool history)
        {
            if (registerRole != "CEO") throw new PortalError("ceo_required");
            RegisterStorage source = register;
            JObject query = new JObject { ["company_id"] = company["id"], ["staff_id"] = (long)member["staff_acc_id"] };
            // day starts as today's date as returned by CustomerLedger.MalaysiaTime. The
            // attendance load works on the month that contains it.
            DateTime today = CustomerLedger.MalaysiaTime(DateTimeOffset.UtcNow).Date;
            DateTime day = today;
            JArray attendance = new JArray();
            JArray slips = new JArray();
            string search = "";
            if (history) await RenderStaffAttendance();
            if (!closed && source == register) RenderStaffProfile();

            // Loads one month of attendance. It takes the first of day's month and sends it in
            // year-month form, so any day in the third month is sent as its year followed by -03.
            // The reply's entries array replaces attendance and its ledger array replaces slips.
            async Task RenderStaffAttendance()
            {
                DateTime first = new DateTime(day.Year, day.Month, 1);
                JObject result = await Request("attendance-entries", new JObject {
                    ["company_id"] = company["id"], ["staff_id"] = member["staff_acc_id"],
                    ["month"] = first.ToString("yyyy-MM")
                });
                // A reply without one of these arrays leaves that local null, because a missing
                // token casts to a null JArray.
                attendance = (JArray)result["entries"];
                slips = (JArray)result["ledger"];
            }
        }

        /// <summary>
        /// Lists the register's loan records as cards showing state, amount, any rejection reason,
        /// the reason, and who asked and when. Back leads to the stored staff list for a CEO and to
        /// StaffMenu for others. Only a CEO sees review buttons: requested loans can be approved or
        /// rejected, approved loans can be disbursed, and other states get none.
        /// </summary>
        private void StaffLoans()
        {
            RequirePermission("staffInfo");
            DeskPage("loan", () => { if (registerRole == "CEO") ShowStaffOverview(); else StaffMenu(); });
            Card.MaxWidth = 900;
            WrapPanel header = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            Fields.Children.Add(header);
            SettingsAction(header, "openLoanForm", () => Screen(NewLoan), true);
            // With no records, one muted card says there are no requests, and the loop adds
            // nothing.
            List<JObject> loans = register.Records("loan");
            if (loans.Count == 0)
            {
                SettingsCard();
                TextBlock empty = Caption(() => T("noLoanRequests"));
                empty.Margin = new Thickness(0);
                empty.SetResourceReference(TextBlock.ForegroundProperty, "DeskMuted");
            }
            foreach (JObject row in loans)
            {
                StackPanel panel = SettingsCard();
                JObject body = Body(row);
                string state = (string)body["state"];
                TextBlock chip = new TextBlock { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
                Bind(() => chip.Text = T(state));
                Border badge = new Border {
                    Child = chip, CornerRadius = new CornerRadius(16),
                    Padding = new Thickness(11, 5, 11, 5), Margin = new Thickness(0, 0, 0, 5),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                badge.SetResourceReference(Border.BackgroundProperty, "DeskPrimary");
                panel.Children.Add(badge);
                Caption(() => F("loanAmount", (long)body["total"]), true).Margin = new Thickness(0, 5, 0, 0);
                if (state == "rejected" && !string.IsNullOrWhiteSpace((string)body["rejection_reason"]))
                    Caption(() => F("loanRejected", (string)body["rejection_reason"]));
                Caption(() => F("reason", (string)body["reason"])).Margin = new Thickness(0, 5, 0, 0);
                // The request time is shown in local time with the display culture's short
                // date-time pattern. When it cannot be parsed, the raw string is shown unchanged.
                string date = (string)body["at"];
                DateTimeOffset at;
                if (DateTimeOffset.TryParse(date, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal, out at))
                    date = at.ToLocalTime().ToString("g", DisplayCulture);
                // The requester appears by name when staffNames from the last staff list holds
                // their account id, and by id through loanStaffId otherwise. Before any staff list
                // has been loaded, every loan shows the id.
                string owner = (string)body["owner"], name;
                string staffName = staffNames != null && staffNames.TryGetValue(owner, out name)
                    ? name : F("loanStaffId", owner);
                Caption(() => F("requestedBy", staffName, date))
                    .SetResourceReference(TextBlock.ForegroundProperty, "DeskMuted");
                if (registerRole != "CEO") continue;
                WrapPanel review = new WrapPanel();
                panel.Children.Add(review);
                // Adds a review button that saves a copy of the loan with the target state and
                // then redraws this page. Properties whose names start with __DPOS_ are removed
                // from the copy before saving. The row's current Sha from register.Entry is passed
                // to Save together with the copy.
                void Review(string key, string target, bool primary)
                {
                    SettingsAction(review, key, () => Screen(() => {
                        RequirePermission("staffInfo");
                        JObject record = new JObject(row) { ["state"] = target };
                        foreach (JProperty property in record.Properties().ToArray())
                            if (property.Name.StartsWith("__DPOS_", StringComparison.Ordinal))
                                property.Remove();
                        // Approval sets debt to the full total. After the loan is saved, a
                        // loan_payment record is saved with the total as debit and zero credit,
                        // tied to the loan's identifier and the staff account.
                        if (target == "approved") record["debt"] = record["total"];
                        register.Save("loan", record, (string)register.Entry(row)["Sha"]);
                        if (target == "approved")
                        {
                            JObject current = Body(record);
                            // The staff account id comes from staffAcc.id, or from staff_id when
                            // that is absent, and must parse as an int; otherwise the action fails
                            // with invalid.
                            if (!int.TryParse((string)current.SelectToken("staffAcc.id") ??
                                    (string)current["staff_id"], out int staffAccountId)) throw new PortalError("invalid");
                            register.Save("loan_payment", new JObject {
                                ["loan_id"] = (string)record["identifier"],
                                ["staff_account_id"] = staffAccountId,
                                ["staff_id"] = (string)current["staff_id"],
                                ["debit"] = (long)current["total"], ["credit"] = 0,
                                ["note"] = ""
                            }, null, null);
                        }
                        StaffLoans();
                    }), primary);
                }
                if (state == "requested")
                {
                    Review("approveLoan", "approved", true);
                    Review("rejectLoan", "rejected", false);
                }
                if (state == "approved") Review("disburseLoan", "disbursed", true);
            }
            // Like the other page builders, this one resets formColumn to null when it finishes.
            formColumn = null;
        }

        /// <summary>
        /// Draws the CEO's staff page from an already loaded reply. The page holds loan and refresh
        /// actions, a find-and-invite form, a filterable table of active staff that opens profiles,
        /// and revocable cards for pending invitations. returnToTeam redraws from the same data
        /// with the current filter, while refresh fetches the list again first. The redraw is
        /// stored in staffOverview so other pages can come back here.
        /// </summary>
        private void ShowStaff(JToken company, JObject team, Action back, string profilesFilter = "")
        {
            DeskPage("staffLoans", back);
            Card.MaxWidth = 900;
            Action returnToTeam = () => ShowStaff(company, team, back, profilesFilter);
            Func<Task> refresh = async () => ShowStaff(company, await Request("staff",
                new JObject { ["company_id"] = company["id"] }), back, profilesFilter);
            staffOverview = returnToTeam;
            // Only active members with an account_id go into staffNames, keyed by that id, for
            // StaffLoans to show requester names.
            staffNames = team["active"].Where(member => member["account_id"] != null)
                .ToDictionary(member => (string)member["account_id"], member => (string)member["name"]);
            // A reply without jobs counts as no vacancies: the noVacantJobs caption appears and
            // the find button is disabled.
            JArray jobs = (JArray)team["jobs"] ?? new JArray();
            WrapPanel actions = new WrapPanel();
            Fields.Children.Add(actions);
            SettingsAction(actions, "loan", () => OpenStaffLoanPayments(company,
                team["active"][0], returnToTeam));
            SettingsAction(actions, "refresh", refresh);
            StackPanel form = SettingsCard();
            TextBox email = Input("findEmail", "");
            WrapPanel addActions = new WrapPanel();
            form.Children.Add(addActions);
            if (jobs.Count == 0) Caption(() => T("noVacantJobs"));
            // Looks the email up through staff-profile. A registered user supplies their own name;
            // otherwise the owner is prompted for one, which must be non-blank and at most 200
            // characters. A job already reserved for the person, from their first pending entry or
            // an existing registration, must be the first vacant job, or the invite fails with
            // staff_job_occupied. The prompted monthly gross pay is converted with that job's
            // currency precision (or the Money default) and its minimum whole unit.
            SettingsAction(addActions, "find", () => Screen(async () => {
                RequirePermission("staffInfo");
                JObject result = await Request("staff-profile", new JObject { ["email"] = email.Text.Trim() });
                JObject registration = result["registration"] as JObject;
                bool existing = (bool)result["registered"];
                bool invited = registration != null;
                string reserved = existing ? (string)result.SelectToken("pending[0].job_id") :
                    invited ? (string)registration["job_id"] : null;
                if (reserved != null && reserved != (string)jobs[0]["id"])
                    throw new PortalError("staff_job_occupied");
                string job = (string)jobs[0]["id"];
                string name = existing ? (string)result["name"] : await PromptText("staffName");
                if (string.IsNullOrWhiteSpace(name) || name.Length > 200)
                    throw new PortalError("invalid");
                string pay = await PromptText("monthlyGross");
                JObject terms = new JObject {
                    ["monthly_gross"] = Units(pay, (int)(jobs[0]["pos_cur_precision"] ?? Money().Decimals),
                        (long)jobs[0]["pos_min_whole_unit"], MaximumCountedCash)
                };
                JObject request = new JObject {
                    ["company_id"] = company["id"], ["email"] = email.Text.Trim(),
                    ["name"] = name.Trim(), ["job_id"] = job, ["terms"] = terms,
                    ["request_key"] = PendingAction.CreateKey()
                };
                // The registration key comes from the looked-up registration when there is one.
                // Otherwise a key stored in the staff_invite_reservations preference is sent, and
                // in that case name and terms go out empty.
                string reservations = (string)register.Settings().Records("preference")
                    .FirstOrDefault(null, "key", "staff_invite_reservations")?["value"];
                string registrationKey = (string)registration?["key"];
                if (registrationKey != null) request["registration_key"] = registrationKey;
                else if (reservations != null) {
                    request["registration_key"] = reservations;
                    request["name"] = "";
                    request["terms"] = new JObject();
                }
                // The owner must confirm first, and the confirm text differs for people who are
                // already registered. daysValid of 1 is passed only when a registration exists.
                // Declining ends the flow without sending anything.
                if (!ConfirmAction("staffInvite", "staffInviteConfirm", "staffAdd",
                        existing ? "addActiveStaffLine" : "addStaffLine", email.Text.Trim(),
                        daysValid: registration == null ? (int?)null : 1, back: returnToTeam)) return;
                JObject added = await Request("staff/pending", request);
                // When the reply carries a new registration key, every owned
                // staff_invite_reservations preference row is deleted and one new row with that
                // key is saved, so at most one reservation remains. The list then reloads.
                string created = (string)added.SelectToken("registration.key");
                if (!string.IsNullOrEmpty(created)) {
                    register.OwnedRows(new[] { "preference" }, detachMissing: true)
                        .Where(null, "key", "staff_invite_reservations")
                        .ToList().ForEach(row => register.Delete(row));
                    register.Save("preference", new JObject {
                        ["key"] = "staff_invite_reservations", ["value"] = created });
                }
                await refresh();
            }), true).IsEnabled = jobs.Count > 0;
            formColumn = null;
            StackPanel currentList = SettingsCard("active");
            TextBox profileFilter = Input("attendanceSearchStaff", profilesFilter);
            JToken[] active = team["active"].ToArray();
            // The row arrays themselves are the keys and are compared by reference, so a selected
            // row finds its own member even when two members show identical text.
            Dictionary<string[], JToken> staffRows = new Dictionary<string[], JToken>();
            DataGrid table = StockTable(currentList, new[] { "recordName", "email", "position", "attendanceCurrent" },
                Enumerable.Empty<string[]>());
            table.Margin = new Thickness(0, 10, 0, 0);
            table.MaxHeight = 390;
            table.SelectionMode = DataGridSelectionMode.Single;
            table.Columns[1].MinWidth = 170;               // email
            table.Columns[3].MinWidth = 150;               // current status
            WrapPanel currentActions = new WrapPanel();
            currentList.Children.Add(currentActions);
            // Opens the selected member's profile; it does nothing when no row, or a row not in
            // the map, is selected. Both the back and edit paths return to this list.
            Button profile = SettingsAction(currentActions, "staffOpenProfile", () => Screen(async () => {
                RequirePermission("staffInfo");
                if (!(table.SelectedItem is string[] row) || !staffRows.ContainsKey(row))
                    return;
                JToken member = staffRows[row];
                await OpenStaffProfile(company, member, returnToTeam, returnToTeam, false, false);
            }), true, false);
            TextBlock noStaff = Caption(() => T("noStaff"));
            // The open button is enabled only while a mapped row is selected. A double-click
            // invokes it through its automation peer, which goes through the same click handler as
            // a mouse press.
            table.SelectionChanged += (_, __) => profile.IsEnabled =
                table.SelectedItem is string[] row && staffRows.ContainsKey(row);
            table.MouseDoubleClick += (_, __) => { if (profile.IsEnabled) ((IInvokeProvider)
                    UIElementAutomationPeer.CreatePeerForElement(profile)).Invoke(); };
            profileFilter.TextChanged += (_, __) => Draw();
            // Refills the table with active members whose name, email or job title contains the
            // trimmed filter, ignoring case; name and title use the current culture and email the
            // invariant culture. A blank filter shows everyone. noStaff depends on the whole
            // active list, so a filter with no matches empties the table without showing that
            // caption.
            void Draw()
            {
                table.ItemsSource = active.Where(member =>
                    string.IsNullOrEmpty(profileFilter.Text) ||
                    ((string)member["name"] ?? "").IndexOf(profileFilter.Text.Trim(),
                        StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                    ((string)member["email"] ?? "").IndexOf(profileFilter.Text.Trim(),
                        StringComparison.InvariantCultureIgnoreCase) >= 0 ||
                    ((string)member["job_title"] ?? "").IndexOf(profileFilter.Text.Trim(),
                        StringComparison.CurrentCultureIgnoreCase) >= 0).Select(member => {
                    string[] row = { (string)member["name"], (string)member["email"], (string)member["job_title"],
                        RawStatus((bool)member["registered"]) };
                    staffRows[row] = member;
                    return row;
                }).ToArray();
                noStaff.Visibility = active.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            Bind(Draw);
            formColumn = null;
            if (team["pending"].Any())
                Caption(() => T("request"), true);
            // Each pending invitation gets a card with the person's identity, their terms and a
            // revoke button.
            foreach (JToken pending in team["pending"])
            {
                StackPanel panel = SettingsCard();
                StaffIdentity(pending);
                Terms(pending);
                WrapPanel buttons = new WrapPanel();
                panel.Children.Add(buttons);
                // Revoking needs confirmation. The confirm path posts staff/revoke with refund
                // true and then reloads. The secondary action handed to the dialog posts the same
                // revoke with refund false and then reloads. Declining in any other way sends
                // nothing. Every post gets a fresh request key.
                SettingsAction(buttons, "revoke", () => Screen(async () => {
                    if (!ConfirmAction("revokeStaff", "revokeStaffConfirm", "revokeStaffConfirmAction",
                            "revokeStaffKeep", (string)pending["staff_email"], back: returnToTeam,
                            secondaryAction: async () => await Request("staff/revoke", new JObject {
                                ["company_id"] = pending["company_id"], ["status"] = "pending",
                                ["staff_email"] = pending["staff_email"],
                                ["request_key"] = PendingAction.CreateKey(), ["refund"] = false
                            }).ContinueWith(task => refresh()).Unwrap())) return;
                    await Request("staff/revoke", new JObject {
                        ["company_id"] = pending["company_id"], ["status"] = "pending",
                        ["staff_email"] = pending["staff_email"],
                        ["request_key"] = PendingAction.CreateKey(), ["refund"] = true
                    });
                    await refresh();
                }));
            }
            formColumn = null;
        }
    }
}
