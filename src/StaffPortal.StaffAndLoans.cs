/*
 * Builds the staff and loan pages of the desk window in code and drives their calls to the
 * business service. Page builders such as ShowStaff, StaffLoans and ShowStaffLoanPayments add
 * controls to the shared panels through Caption, Input, SelectedChoice and ActionButton, and hand
 * their text setters to Bind so labels can follow the display language. Button handlers go through
 * RunAction, which lets only one action run at a time through the shared busy flag and turns
 * failures into status keys shown by ShowStatus. Request sends JSON to the account or business API
 * with the session token and turns failed or expired responses into PortalError codes. Loan
 * requests live as register records, while staff lists, invitations and loan repayments come from
 * the service.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenteRo.External
{
    public partial class StaffPortal : Window
    {
        /// <summary>
        /// Makes the given button the page's back target: it gets the Esc accelerator key as an
        /// automation property and is stored in pageBackButton. ActionButton calls this for every
        /// button keyed "back", so the last such button created on a page wins.
        /// </summary>
        private void RegisterPageBack(Button button)
        {
            AutomationProperties.SetAcceleratorKey(button, "Esc");
            pageBackButton = button;
        }

        /// <summary>
        /// Caps a panel to the window. On each window resize, MaxHeight becomes the larger of the
        /// caller's minimum and the window's height less 2. MaxWidth drops from 900 to 430 once
        /// that height is under 640. For example, a window height of 602 gives 600 available, so
        /// MaxWidth is 430 and MaxHeight is at least 600.
        /// </summary>
        private void FitDeskPanels(FrameworkElement panels, Func<double> minimumHeight)
        {
            SizeChangedEventHandler fit = delegate
            {
                double available = ActualHeight - 2;
                panels.MaxHeight = Math.Max(minimumHeight(), available);
                panels.MaxWidth = available < 640 ? 430 : 900;
            };
            // The handler is attached to the window's SizeChanged only while the panel is loaded
            // and removed on Unloaded, so a panel that has left the tree stops reacting to the
            // window.
            panels.Loaded += (_, __) => SizeChanged += fit;
            panels.Unloaded += (_, __) => SizeChanged -= fit;
        }

        /// <summary>
        /// Redraws whatever page deskBack holds, run through RunAction so the busy guard and status
        /// handling apply. When deskBack is null the click does nothing.
        /// </summary>
        private async void BackFromDesk(object sender, RoutedEventArgs e)
        {
            // Copying to a local means the Screen call uses the back action that was current at
            // click time, even if deskBack is replaced before it runs.
            Action back = deskBack;
            if (back != null) await RunAction(() => Screen(back));
        }

        /// <summary>
        /// Adds a two-column row to destination and returns its left and right stacks, with 6-unit
        /// gutters between them. When the row's width falls under 335 it switches to one column, so
        /// the right stack moves under the left one.
        /// </summary>
        private static void DeskFieldPair(Panel destination, out StackPanel left, out StackPanel right)
        {
            left = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
            right = new StackPanel { Margin = new Thickness(6, 0, 0, 0) };
            UniformGrid row = new UniformGrid { Columns = 2 };
            row.Children.Add(left);
            row.Children.Add(right);
            row.SizeChanged += (_, e) => { if (e.WidthChanged) row.Columns = e.NewSize.Width < 335 ? 1 : 2; };
            destination.Children.Add(row);
        }

        /// <summary>
        /// Moves AccountCard as the header resizes. Under 870 wide it goes to row 1, spanning four
        /// columns with a small top gap; otherwise it sits in row 0, column 2. It returns early
        /// while AccountCard is null.
        /// </summary>
        private void ArrangeBrand(object sender, SizeChangedEventArgs e)
        {
            if (AccountCard == null) return;
            bool stacked = e.NewSize.Width < 870;
            Grid.SetRow(AccountCard, stacked ? 1 : 0);
            Grid.SetColumn(AccountCard, stacked ? 0 : 2);
            Grid.SetColumnSpan(AccountCard, stacked ? 4 : 1);
            AccountCard.Margin = stacked ? new Thickness(0, 6, 0, 0) : new Thickness(20, 0, 8, 0);
        }

        /// <summary>
        /// Plays a 210 ms entrance for Card: it slides up from 7 units below with an ease-out and
        /// fades from 0.55 to full opacity. When the system setting for client-area animation is
        /// off, it does nothing and the card is left as it is.
        /// </summary>
        private void AnimateCard()
        {
            if (!SystemParameters.ClientAreaAnimation) return;
            Duration duration = new Duration(TimeSpan.FromMilliseconds(210));
            TranslateTransform transform = new TranslateTransform();
            // A new transform replaces any earlier one on each call, so a repeated call restarts
            // from the 7-unit offset instead of adding to it.
            Card.RenderTransform = transform;
            transform.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(7, 0, duration) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
            Card.BeginAnimation(OpacityProperty, new DoubleAnimation(0.55, 1, duration));
        }

        /// <summary>
        /// Shows the text for a status key, or clears the status when key is null. If a page has
        /// set showPageStatus, the text goes to that callback and the shared Status line stays
        /// empty and collapsed; otherwise Status shows it. The key is also stored in statusKey for
        /// RefreshClassicStatus, and openingRetry, when present, is visible only while a status is
        /// shown.
        /// </summary>
        private void ShowStatus(string key)
        {
            if (openingRetry != null) openingRetry.Visibility = key == null ? Visibility.Collapsed : Visibility.Visible;
            statusKey = key;
            RefreshClassicStatus();
            string text = key == null ? null : T(key);
            Status.Text = showPageStatus == null ? text : "";
            Status.Visibility = key != null && showPageStatus == null ? Visibility.Visible : Visibility.Collapsed;
            showPageStatus?.Invoke(text);
        }

        /// <summary>
        /// Appends a label to FormFields and returns it so callers can adjust its margin or colour.
        /// Headings get 18-point semibold text and a 20-unit top margin, compared with 14-point
        /// text and 12 units for plain labels. The label function is passed to Bind instead of
        /// being evaluated once.
        /// </summary>
        private TextBlock Caption(Func<string> label, bool heading = false)
        {
            TextBlock text = new TextBlock {
                Margin = new Thickness(0, heading ? 20 : 12, 0, 5),
                FontSize = heading ? 18 : 14,
                FontWeight = heading ? FontWeights.SemiBold : FontWeights.Normal
            };
            FormFields.Children.Add(text);
            Bind(() => text.Text = label());
            return text;
        }

        /// <summary>
        /// Adds a captioned text box to FormFields. The caption and the box's accessible name come
        /// from the same text key, and value seeds the initial text.
        /// </summary>
        private TextBox Input(string key, string value = "")
        {
            Caption(() => T(key));
            TextBox box = new TextBox { Text = value };
            Bind(() => AutomationProperties.SetName(box, T(key)));
            FormFields.Children.Add(box);
            return box;
        }

        /// <summary>
        /// Creates a save dialog without showing it. It accepts only .pdf files, adds the extension
        /// when the user leaves it off, and suggests filename.
        /// </summary>
        private SaveFileDialog PdfSaveDialog(string filename) => new SaveFileDialog {
            Title = T("invoicePdf"),
            Filter = T("pdfFiles") + " (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
            AddExtension = true,
            FileName = filename
        };

        /// <summary>
        /// Same as SelectedChoice with nothing preselected, so the returned getter yields null
        /// until the user picks an option.
        /// </summary>
        private Func<string> Choice(string key, params string[] options) => SelectedChoice(key, null, options);

        /// <summary>
        /// Adds a captioned drop-down button and returns a getter for the current pick, not the
        /// control. The pick is kept in a captured local. A click opens Menu over the options, and
        /// its callback stores the chosen option and refreshes the label. The label shows the
        /// translated option, or the "choose" text while nothing is picked, followed by an arrow.
        /// The accessible name joins the caption and that label. Options and the returned value are
        /// untranslated keys.
        /// </summary>
        private Func<string> SelectedChoice(string key, string initial, params string[] options)
        {
            Caption(() => T(key));
            string selected = initial;
            Button button = new Button { HorizontalContentAlignment = HorizontalAlignment.Left };
            Action refresh = () => {
                button.Content = (selected == null ? T("choose") : T(selected)) + "   ▾";
                AutomationProperties.SetName(button, T(key) + " · " + button.Content);
            };
            Bind(refresh);
            button.Click += (_, __) => Menu(button, options, T, selected, value => { selected = value; refresh(); });
            FormFields.Children.Add(button);
            return () => selected;
        }

        /// <summary>
        /// Adds an action button to FormFields, with the primary style when primary is set. When
        /// the flag after primary is set, the content becomes an 18-pixel icon beside a text block,
        /// so the accessible name is set separately. Clicks normally run through RunAction. With
        /// interrupt, the action is awaited directly, so it gets neither the busy guard nor
        /// RunAction's mapping of errors to status messages.
        /// </summary>
        private Button ActionButton(string key, Func<Task> action, bool primary = false, bool google = false,
            bool interrupt = false)
        {
            Button button = new Button { Margin = new Thickness(0, 10, 0, 0), MinHeight = 40 };
            if (primary) button.Style = (Style)FindResource("DeskPrimaryButton");
            if (google)
            {
                StackPanel content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                content.Children.Add(new System.Windows.Controls.Image {
                    Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Brand/google-g.png")),
                    Width = 18, Height = 18, Margin = new Thickness(0, 0, 8, 0)
                });
                TextBlock txt = new TextBlock();
                content.Children.Add(txt);
                button.Content = content;
                Bind(() => { txt.Text = T(key); AutomationProperties.SetName(button, T(key)); });
            }
            else Bind(() => button.Content = T(key));
            button.Click += async (_, __) => {
                if (interrupt) await action();
                else await RunAction(action);
            };
            FormFields.Children.Add(button);
            // Buttons keyed "back" also become the page's Esc back target.
            if (key == "back") RegisterPageBack(button);
            return button;
        }

        /// <summary>
        /// Runs one user action at a time: while busy is set, further calls return at once without
        /// running anything. The status is cleared first. A cancellation shows "timeout". A
        /// subscription_required error calls SubscriptionRequired instead of showing a status. Any
        /// other PortalError shows its own message as the text key, and any other exception shows
        /// "error". Nothing is shown once the window is closed, and busy is reset in finally
        /// whatever happens.
        /// </summary>
        private async Task RunAction(Func<Task> action)
        {
            if (busy) return;
            busy = true;
            ShowStatus(null);
            try { await action(); }
            catch (OperationCanceledException) { if (!closed) ShowStatus("timeout"); }
            catch (PortalError error) when (error.Message == "subscription_required")
            {
                if (!closed) SubscriptionRequired();
            }
            catch (PortalError error) { if (!closed) ShowStatus(error.Message); }
            catch (Exception) { if (!closed) ShowStatus("error"); }
            finally { busy = false; }
        }

        /// <summary>
        /// Sends one call to the account or business API and returns the parsed JSON body. When
        /// data is null the call is a GET; otherwise data is POSTed as compact UTF-8 JSON. Any
        /// outcome other than a success status with a JSON body ends in an exception.
        /// </summary>
        private async Task<JObject> Request(string route, JObject data = null, bool account = false,
            CancellationToken cancellation = default)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(data == null ? HttpMethod.Get : HttpMethod.Post,
                    (account ? AccountApi : BusinessApi) + Uri.EscapeDataString(route)))
            {
                // The token is read once, so the header and the later checks use the same value.
                // If a token exists but sessionDeadline has passed, the session is ended and
                // "unauthorized" is thrown before anything is sent. Without a token the request
                // goes out with no Authorization header.
                string requestToken = token;
                if (requestToken != null)
                {
                    if (sessionDeadline <= DateTimeOffset.UtcNow) {
                        EndSession(); throw new PortalError("unauthorized"); }
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", requestToken);
                }
                // This app identification header is sent with every request, whether or not it
                // carries a token.
                request.Headers.Add("X-Jalrolia-App", "rentero");
                if (data != null) request.Content = new StringContent(data.ToString(Formatting.None),
                    Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await http.SendAsync(request, cancellation))
                {
                    // Only for the business register route, a 5xx or 429 status counts as the
                    // service being unavailable. A non-JSON body then becomes pos_unavailable
                    // instead of a parse error, and any failure code becomes pos_unavailable
                    // whatever the body says.
                    bool registerUnavailable = !account && route == "register" &&
                        ((int)response.StatusCode >= 500 || response.StatusCode == (HttpStatusCode)429);
                    string text = await response.Content.ReadAsStringAsync();
                    JObject result;
                    // Parse failures on all other calls propagate as JsonReaderException, which
                    // RunAction shows as the generic "error".
                    try { result = JObject.Parse(text); }
                    catch (JsonReaderException) when (registerUnavailable) { throw new PortalError("pos_unavailable"); }
                    // If the token changed while the call was in flight, the reply belongs to the
                    // earlier session. It is dropped as unauthorized without ending the newer
                    // session.
                    if (requestToken != null && requestToken != token) throw new PortalError("unauthorized");
                    // A 401, or a deadline that passed during the call, ends the session before
                    // failing. Calls made without a token skip both checks.
                    if (requestToken != null && (response.StatusCode == HttpStatusCode.Unauthorized ||
                            sessionDeadline <= DateTimeOffset.UtcNow))
                    {
                        EndSession(); throw new PortalError("unauthorized");
                    }
                    if (response.IsSuccessStatusCode) return result;
                    // The failure code is error.code from the body, or "error" when that is
                    // missing. RunAction later uses it as a status text key.
                    string code = registerUnavailable ? "pos_unavailable" :
                        (string)result.SelectToken("error.code") ?? "error";
                    PortalError error = new PortalError(code);
                    // The server reference is kept in the exception's Data only when it matches
                    // the whole pattern: POS, lowercase letters, then two digit groups, joined by
                    // hyphens, such as POS-abc-12-345. Any other value is dropped.
                    string reference = (string)result.SelectToken("error.reference");
                    if (!string.IsNullOrEmpty(reference)
                        && System.Text.RegularExpressions.Regex.IsMatch(reference, @"\APOS-[a-z]+-[0-9]+-[0-9]+\z"))
                        error.Data["reference"] = reference;
                    throw error;
                }
            }
        }

        /// <summary>
        /// Opens a staff member's profile for the owner. Any role other than CEO gets ceo_required.
        /// The register in use is captured first. After the optional attendance load, the profile
        /// is drawn only if the window is still open and the same register is still active.
        /// </summary>
        private async Task OpenStaffProfile(JToken company, JToken member, Action back, Action edit, bool loans, bool history)
        {
            if (registerRole != "CEO") throw new PortalError("ceo_required");
            // The profile's state and drawing live in StaffProfileView; day starts as today's
            // date as returned by CustomerLedger.MalaysiaTime, the day whose attendance is loaded.
            DateTime today = CustomerLedger.MalaysiaTime(DateTimeOffset.UtcNow).Date;
            StaffProfileView view = new StaffProfileView {
                portal = this, company = company, member = member, back = back, edit = edit, loans = loans,
                history = history, source = register, today = today, day = today, search = "",
                query = new JObject { ["company_id"] = company["id"], ["staff_id"] = (long)member["staff_acc_id"] },
                attendance = new JArray(), slips = new JArray()
            };
            // With the history API the payslips and the day's attendance load first; the profile
            // is drawn only if the window is still open and the same register is still active.
            if (history) await view.Reload();
            if (!closed && view.source == register) view.Render();
        }

        /// <summary>
        /// Shows a staff or offer row's pay terms (position, monthly salary, EPF, SOCSO and the
        /// overtime rate) through the "terms" text.
        /// </summary>
        private void PayTerms(JToken row)
        {
            Caption(() => F("terms", PortalText.Position((string)row["position"], (string)row["job_title"], language),
                (string)row["monthly_salary"], T((string)row["kwsp"] ?? "not_applicable"),
                T((string)row["perkeso"] ?? "not_applicable"), (string)row["ot_hourly"] ?? "0")).TextWrapping = TextWrapping.Wrap;
        }

        /// <summary>
        /// Formats when a pay slip was settled. It uses paid_on, or finalized_at when paid_on is
        /// absent, parses it with the invariant culture and treats it as UTC when it has no offset.
        /// The time then goes through CustomerLedger.MalaysiaTime and is printed as a short date in
        /// DisplayCulture. A missing or unparsable value shows an em dash.
        /// </summary>
        private string StaffPayDate(JToken slip)
        {
            DateTimeOffset at;
            return DateTimeOffset.TryParse((string)slip["paid_on"] ?? (string)slip["finalized_at"],
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out at) ?
                CustomerLedger.MalaysiaTime(at).ToString("d", DisplayCulture) : "—";
        }

        /// <summary>
        /// Returns to the staff list that ShowStaff last stored in staffOverview, or to Dashboard
        /// before any list has been shown.
        /// </summary>
        private void ShowStaffOverview() => (staffOverview ?? new Action(Dashboard))();

        /// <summary>
        /// Entry point for staff pages, after the staffInfo permission check. A CEO gets the shop's
        /// staff list from the service, with Dashboard as back; every other role gets StaffMenu.
        /// </summary>
        private Task StaffInformation()
        {
            RequirePermission("staffInfo");
            return registerRole == "CEO" ? Staff(shop, Dashboard) : Screen(StaffMenu);
        }

        /// <summary>
        /// Menu for staff who are not owners: a desk page whose back leads to Dashboard, with an
        /// action grid that drops from two columns to one under 335 wide. Its single entry opens
        /// StaffLoans.
        /// </summary>
        private void StaffMenu()
        {
            RequirePermission("staffInfo");
            DeskPage("staffLoans", Dashboard);
            Card.MaxWidth = 900;
            UniformGrid actions = new UniformGrid { Columns = 2, Margin = new Thickness(-7, 13, -7, 0) };
            actions.SizeChanged += (_, sizeEvent) => actions.Columns = sizeEvent.NewSize.Width < 335 ? 1 : 2;
            Fields.Children.Add(actions);
            // Each tile is built by StaffMenuTiles into the action grid.
            StaffMenuTiles tiles = new StaffMenuTiles { portal = this, actions = actions };
            tiles.AddTile("loan", "staffLoans", "#395AC0", () => Screen(StaffLoans));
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
                // The card's texts and review buttons come from LoanCard, which keeps this row's body,
                // state, requester and date for them.
                LoanCard loan = new LoanCard { row = row, body = Body(row), portal = this };
                loan.state = (string)loan.body["state"];
                TextBlock chip = new TextBlock { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
                loan.status = chip;
                Bind(loan.ShowState);
                Border badge = new Border {
                    Child = chip, CornerRadius = new CornerRadius(16),
                    Padding = new Thickness(11, 5, 11, 5), Margin = new Thickness(0, 0, 0, 5),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                badge.SetResourceReference(Border.BackgroundProperty, "DeskPrimary");
                panel.Children.Add(badge);
                Caption(loan.TotalText, true).Margin = new Thickness(0, 5, 0, 0);
                if (loan.state == "rejected" && !string.IsNullOrWhiteSpace((string)loan.body["rejection_reason"]))
                    Caption(loan.RejectionText);
                Caption(loan.ReasonText).Margin = new Thickness(0, 5, 0, 0);
                // The request time is shown in local time with the display culture's short
                // date-time pattern. When it cannot be parsed, the raw string is shown unchanged.
                string date = (string)loan.body["at"];
                DateTimeOffset at;
                if (DateTimeOffset.TryParse(date, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal, out at))
                    date = at.ToLocalTime().ToString("g", DisplayCulture);
                loan.date = date;
                // The requester appears by name when staffNames from the last staff list holds
                // their account id, and by id through loanStaffId otherwise. Before any staff list
                // has been loaded, every loan shows the id.
                string owner = (string)loan.body["owner"], name = null;
                loan.name = staffNames != null && staffNames.TryGetValue(owner, out name)
                    ? name : F("loanStaffId", owner);
                Caption(loan.RequesterText)
                    .SetResourceReference(TextBlock.ForegroundProperty, "DeskMuted");
                if (registerRole != "CEO") continue;
                loan.review = new WrapPanel();
                panel.Children.Add(loan.review);
                // Each review button saves a clone of the loan body with the target state (a
                // rejection asks for its reason first) and then redraws this page.
                if (loan.state == "requested")
                {
                    loan.AddReviewButton("approveLoan", "approved", true);
                    loan.AddReviewButton("rejectLoan", "rejected", false);
                }
                if (loan.state == "approved") loan.AddReviewButton("disburseLoan", "disbursed", true);
            }
            // Like the other page builders, this one resets formColumn to null when it finishes.
            formColumn = null;
        }

        /// <summary>
        /// Form for a new loan request: an amount and a multi-line reason of up to 400 characters.
        /// Cancel returns to StaffLoans. Submitting saves a loan in the requested state, owned by
        /// the current register user, and shows the list again.
        /// </summary>
        private void NewLoan()
        {
            RequirePermission("staffInfo");
            DeskPage("openLoanForm", StaffLoans);
            Card.MaxWidth = 670;
            StackPanel box = SettingsCard();
            TextBox amount = Input("amount", "");
            TextBox reason = Input("reason", "");
            reason.AcceptsReturn = true;
            reason.TextWrapping = TextWrapping.Wrap;
            reason.MinHeight = 100;
            reason.VerticalContentAlignment = VerticalAlignment.Top;
            reason.MaxLength = 400;
            WrapPanel buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            box.Children.Add(buttons);
            SettingsAction(buttons, "cancel", () => Screen(StaffLoans), false);
            SettingsAction(buttons, "newRequest", () => Screen(() => {
                string description = reason.Text.Trim();
                // The trimmed reason can be empty even when the box is not, so emptiness is
                // checked here. This check runs before the permission recheck, so a bad reason
                // reports invalid first.
                if (description.Length == 0 || description.Length > 400) throw new PortalError("invalid");
                RequirePermission("staffInfo");
                register.Save("loan", new JObject {
                    ["state"] = "requested", ["owner"] = register.User,
                    ["reason"] = description,
                    ["total"] = Units(amount.Text, 100, 1, MaximumCountedCash)
                }, null, null);
                StaffLoans();
            }), true);
            formColumn = null;
        }

        /// <summary>
        /// Loads the company's staff reply (active members, pending invitations and jobs) and draws
        /// it.
        /// </summary>
        private async Task Staff(JToken company, Action back)
        {
            JObject team = await Request("staff", new JObject { ["company_id"] = company["id"] });
            ShowStaff(company, team, back);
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
            // The page's state and handlers live in StaffTeamScope. returnToTeam redraws from the same data
            // with the current filter, while refresh fetches the list again first.
            StaffTeamScope staff = new StaffTeamScope {
                portal = this, company = company, team = team, back = back, profilesFilter = profilesFilter,
                staffRows = new Dictionary<string[], JToken>()
            };
            staff.returnToTeam = staff.RedrawTeam;
            staff.refresh = staff.ReloadTeam;
            staffOverview = staff.returnToTeam;
            // Only active members with an account_id go into staffNames, keyed by that id, for
            // StaffLoans to show requester names.
            staffNames = team["active"].Where(member => member["account_id"] != null)
                .ToDictionary(member => (string)member["account_id"], member => (string)member["name"]);
            // A reply without jobs counts as no vacancies: the jobsNeeded caption appears and
            // the find button is disabled.
            staff.jobs = (JArray)team["jobs"] ?? new JArray();
            WrapPanel actions = new WrapPanel();
            Fields.Children.Add(actions);
            SettingsAction(actions, "loan", staff.OpenLoans);
            SettingsAction(actions, "refresh", staff.refresh);
            StackPanel form = SettingsCard();
            staff.email = Input("findEmail", "");
            WrapPanel addActions = new WrapPanel();
            form.Children.Add(addActions);
            if (staff.jobs.Count == 0) Caption(staff.JobsNeededText);
            // Looks the email up through search and opens the pay terms form that sends the
            // invitation.
            SettingsAction(addActions, "find", staff.FindByEmail, true).IsEnabled = staff.jobs.Count > 0;
            formColumn = null;
            StackPanel currentList = SettingsCard("active");
            staff.profileFilter = Input("attendanceSearchStaff", profilesFilter);
            staff.active = team["active"].ToArray();
            // The row arrays themselves are the keys and are compared by reference, so a selected
            // row finds its own member even when two members show identical text.
            DataGrid table = StockTable(currentList, new[] { "recordName", "email", "position", "attendanceCurrent" },
                Enumerable.Empty<string[]>());
            staff.table = table;
            table.Margin = new Thickness(0, 10, 0, 0);
            table.MaxHeight = 390;
            table.SelectionMode = DataGridSelectionMode.Single;
            table.Columns[1].MinWidth = 170;               // email
            table.Columns[3].MinWidth = 150;               // current status
            WrapPanel currentActions = new WrapPanel();
            currentList.Children.Add(currentActions);
            // Opens the selected member's profile with their pay terms and the team's flags; it
            // does nothing when no mapped row is selected.
            staff.profile = SettingsAction(currentActions, "staffOpenProfile", staff.OpenSelectedProfile, true, false);
            staff.empty = Caption(staff.NoMatchText);
            // The open button is enabled only while a row is selected, and a double-click on a
            // row opens it.
            table.SelectionChanged += staff.OnSelectionChanged;
            table.MouseDoubleClick += staff.OnRowDoubleClick;
            staff.profileFilter.TextChanged += staff.OnFilterChanged;
            Bind(staff.ApplyFilter);
            formColumn = null;
            if (team["pending"].Any())
                Caption(staff.PendingHeading, true);
            // Each pending invitation gets a card with the person's identity, their terms and a
            // button that cancels the invitation.
            foreach (JToken pending in team["pending"])
            {
                StackPanel panel = SettingsCard();
                StaffIdentity(pending);
                PayTerms(pending);
                WrapPanel buttons = new WrapPanel();
                panel.Children.Add(buttons);
                PendingInvitation invitation = new PendingInvitation { pending = pending, staff = staff };
                SettingsAction(buttons, "revoke", invitation.Revoke);
            }
            formColumn = null;
        }

        /// <summary>
        /// Loads one member's loan repayments and balance by posting company and staff ids to
        /// payroll/loan-payments. The same query object is kept for later repayment posts.
        /// </summary>
        private async Task OpenStaffLoanPayments(JToken company, JToken member, Action back)
        {
            JObject query = new JObject { ["company_id"] = company["id"], ["staff_id"] = member["staff_acc_id"] };
            JObject data = await Request("payroll/loan-payments", query);
            ShowStaffLoanPayments(member, query, data, back);
        }

        /// <summary>
        /// Shows a member's outstanding loan balance and recent repayments from a
        /// payroll/loan-payments reply. The balance is also written into member, so other views
        /// holding that token see the new debt. The repayment form appears only when the balance is
        /// positive.
        /// </summary>
        private void ShowStaffLoanPayments(JToken member, JObject query, JObject data, Action back)
        {
            long balance = (long)data["debt"];
            member["debt"] = balance;
            DeskPage("staffLoanPayments", back);
            StackPanel panel = SettingsCard();
            StaffIdentity(member);
            Caption(() => F("staffBalance", Rm(balance)), true);
            if (balance > 0)
            {
                TextBox amount = Input("amount", "");
                TextBox description = Input("customerPaymentNote", "");
                description.MaxLength = 400;
                // One request key is made per drawn form, so posting the same form again reuses
                // it. After a successful post, the page is redrawn and gets a new key.
                string requestKey = Guid.NewGuid().ToString("N");
                ActionButton("staffLoanPost", async () => {
                    // The typed amount is bounded by the smaller of the balance and
                    // MaximumCountedCash. For example, with a balance of 5000 units the bound is
                    // 5000 even when MaximumCountedCash is higher.
                    long value = Units(amount.Text, 100, 1, Math.Min(balance, MaximumCountedCash));
                    if (!ConfirmAction("staffLoanPost", "staffLoanConfirm", "staffLoanPost", "cancel", "staffLoans", false)) return;
                    // The deep copy keeps request_key, amount and note out of the shared query, so
                    // later posts and redraws start from the bare ids.
                    JObject record = (JObject)query.DeepClone();
                    record["request_key"] = requestKey;
                    record["amount"] = value;
                    record["note"] = description.Text.Trim();
                    // The reply carries the new debt and payment list, so the page is redrawn from
                    // it without a second fetch.
                    JObject after = await Request("payroll/loan-payments", record);
                    ShowStaffLoanPayments(member, query, after, back);
                }, true);
            }
            formColumn = null;
            StackPanel recentCard = SettingsCard("staffLoanRecent");
            // Payment times are shown as the service sends them, without reformatting; amounts are
            // passed through Rm.
            DataGrid recent = StockTable(recentCard, new[] { "invoiceDate", "amount", "customerPaymentNote" },
                ((JArray)data["payments"]).Select(row => new[] {
                    (string)row["paid_at"], Rm((long)row["amount"]), (string)row["note"] }));
            recent.Columns[0].MinWidth = 165;               // paid
            recent.Columns[1].MinWidth = 115;               // amount
            recent.Columns[2].MinWidth = 160;               // note
            formColumn = null;
        }

        /// <summary>
        /// Adds a heading with the account's name and a muted email line under it, both through
        /// Caption so they follow bound refreshes.
        /// </summary>
        private void StaffIdentity(JToken account)
        {
            Caption(() => (string)account["name"], true).Margin = new Thickness(0, 0, 0, 4);
            TextBlock email = Caption(() => (string)account["email"]);
            email.Margin = new Thickness(0, 0, 0, 5);
            email.SetResourceReference(TextBlock.ForegroundProperty, "DeskMuted");
        }
    }
}
