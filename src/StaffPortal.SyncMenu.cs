/*
 * LEFT OUT of the build (second copy of the sync page; SyncStatus in StaffPortalSync.cs is built).
 * SyncMenu, moved unchanged out of StaffPortal.JobPermissionsAndWindowMode.cs: it leans on a sync model found nowhere in the
 * program (API<T>, PortalJson, OrganisationJson, syncTimer, QueueStaffReports, RetrySyncError,
 * RegisterStorage.VerifyPin/QueueCount) and never assigns the refreshSyncPage it invokes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenteRo.External
{
    public partial class StaffPortal : Window
    {
        /// <summary>
        /// Builds the sync page in a fixed order: status, PIN and start/stop, log filters and
        /// table, record details with correction fields, then the advanced reset form. Its handlers
        /// share local state: selectedRows, visibleRows and the controls created here.
        /// </summary>
        void SyncMenu()
        {
            RequirePermission("syncView");
            DeskPage("syncStatus", () => Dashboard());
            var database = register;
            var settingsCard = SettingsCard();
            // With no register database nothing below can work, so the page shows only a notice
            // and stops.
            if (database == null)
            {
                Caption(() => T("registerUnavailable"));
                return;
            }

            var state = Caption(() => T("syncState") + ": " + (syncRunning ? T("syncRunning") : T("syncStopped")), true);
            state.Margin = new Thickness(0, 0, 0, 0);
            var queue = Caption(() => T("syncQueue") + ": " + database.QueueCount());
            var canManage = CanOperate("syncManage");
            // The PIN box and the start/stop buttons are collapsed for users without syncManage.
            // The start action checks the permission again, so hiding them is not the only guard.
            var pinControls = new StackPanel { Visibility = canManage ? Visibility.Visible : Visibility.Collapsed };
            settingsCard.Children.Add(pinControls);
            // formColumn is pointed at the PIN panel around the PIN caption, then set back to the
            // settings card.
            formColumn = pinControls;
            Caption(() => T("authorizationPin"));
            var authorization = new PasswordBox { MaxLength = 20 };
            pinControls.Children.Add(authorization);
            formColumn = settingsCard;
            var syncActions = new WrapPanel { Visibility = canManage ? Visibility.Visible : Visibility.Collapsed };
            settingsCard.Children.Add(syncActions);
            // Start action. It checks permissions, verifies the PIN against the local database and
            // fetches the folder settings. A blank folder aborts with noSyncFolder before any
            // timer or setting changes.
            var start = SettingsAction(syncActions, "syncStart", async () =>
            {
                RequirePermission("syncManage");
                RequirePermission("syncView");
                if (!database.VerifyPin(authorization.Password))
                {
                    throw new PortalError(T("pinInvalid"));
                }

                var configuration = await API<JObject>(HttpMethod.Get, "/api/staff-syncfolder-settings");
                if (string.IsNullOrWhiteSpace((string)configuration["folder"]))
                {
                    throw new PortalError(T("noSyncFolder"));
                }

                var settings = configuration["settings"] as JObject;
                // The server's interval wins when present; otherwise the locally saved SyncMinutes
                // is used. Either value goes through PortalJson.SyncInterval.
                var minutes = settings?["intervalMinutes"] != null
                    ? PortalJson.SyncInterval((int?)settings["intervalMinutes"])
                    : PortalJson.SyncInterval(ReadSetting("SyncMinutes"));
                SaveSetting("SyncMinutes", minutes.ToString());
                OrganisationJson.RememberSyncFolderSettings(database, (string)configuration["folder"], minutes);
                // The timer takes milliseconds, so for example 5 minutes becomes 300000.
                syncTimer.Interval = TimeSpan.FromMinutes(minutes).TotalMilliseconds;
                syncRunning = true;
                // Stopping before starting restarts the countdown from now, even if the timer was
                // already running.
                syncTimer.Stop();
                syncTimer.Start();
                // Any exception from QueueStaffReports is swallowed, so the immediate
                // ScheduledSync below still runs.
                try { await QueueStaffReports(); }
                catch { }
                await ScheduledSync();
            }, true, true);
            var stop = SettingsAction(syncActions, "syncStop", () => { StopRegister(); return Task.CompletedTask; },
                false, true);

            var log = SettingsCard("syncLog");
            var logHeader = new Grid();
            logHeader.ColumnDefinitions.Add(new ColumnDefinition());
            logHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            log.Children.Add(logHeader);
            var filterForm = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
            logHeader.Children.Add(filterForm);
            formColumn = filterForm;
            // Search box and status combo sit side by side: the filter form takes the star column
            // and the status panel takes the auto-width column 1.
            var search = Input("syncSearch", "");
            var statusFilterPanel = new StackPanel { MinWidth = 144 };
            Grid.SetColumn(statusFilterPanel, 1);
            logHeader.Children.Add(statusFilterPanel);
            formColumn = statusFilterPanel;
            Caption(() => T("invoiceStatus"));
            var statusFilter = new ComboBox();
            statusFilterPanel.Children.Add(statusFilter);
            // Index 0 is the first entry, and SelectedTag returns "" for it. Only the other three
            // tags name a row status, which SyncRowStatus produces.
            string[] statusKeys = { "invoiceAll", "syncRowComplete", "syncRowPending", "syncRowError" };
            foreach (var key in statusKeys)
            {
                var option = new ComboBoxItem { Tag = key };
                // Bind re-runs the setter, so the option text follows the current language.
                Bind(() => option.Content = T(key));
                statusFilter.Items.Add(option);
            }
            statusFilter.SelectedIndex = 0;

            formColumn = log;
            string[] columns = { "syncTime", "syncDirection", "syncDataType", "syncRecordReference",
                "syncRecordStatus", "syncRowError" };
            var table = StockTable(log, columns, Enumerable.Empty<string[]>());
            table.Margin = new Thickness(0, 12, 0, 0);
            table.MaxHeight = 390;
            table.SelectionMode = DataGridSelectionMode.Single;
            // Columns 3 and 5 are the record reference and error columns; they get 1.5 and 1.8
            // star shares, against 1 for the others.
            table.Columns[3].Width = new DataGridLength(1.5, DataGridLengthUnitType.Star);
            table.Columns[5].Width = new DataGridLength(1.8, DataGridLengthUnitType.Star);
            var count = Caption(() => string.Empty);
            count.TextWrapping = TextWrapping.Wrap;
            var details = SettingsCard("syncRecordDetails");
            var recordIds = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap };
            details.Children.Add(recordIds);
            var error = Caption(() => string.Empty);
            error.TextWrapping = TextWrapping.Wrap;
            var correction = new StackPanel();
            details.Children.Add(correction);
            formColumn = correction;
            // The barcode and category correction fields each sit in their own panel inside the
            // correction panel.
            var barcodePanel = new StackPanel();
            correction.Children.Add(barcodePanel);
            formColumn = barcodePanel;
            var barcode = Input("barcode", "");
            var categoryPanel = new StackPanel();
            correction.Children.Add(categoryPanel);
            formColumn = categoryPanel;
            var categoryName = Input("categoryName", "");
            formColumn = correction;
            // selectedRows holds the sync record in Item1 and an optional diagnostic in Item2.
            // visibleRows maps each displayed row array to that pair.
            var selectedRows = default((JObject, JObject));
            var visibleRows = new Dictionary<string[], (JObject, JObject)>();
            // Retry action. It needs syncView plus syncManage and a selected record, then sends
            // the record with the edited barcode and category name and rebuilds the page.
            SettingsAction(correction, "retryChange", async () =>
            {
                RequirePermission("syncView");
                if (!CanOperate("syncManage"))
                {
                    throw new PortalError(T("permissionManage"));
                }
                if (selectedRows.Item1 == null)
                {
                    throw new PortalError(T("selectRecord"));
                }

                await RetrySyncError(selectedRows.Item1, selectedRows.Item2, barcode.Text, categoryName.Text);
                Localize(() => { refreshSyncPage(); });
            }, false, false);
            long revision = -1;
            List<(JObject, JObject)> records = new List<(JObject, JObject)>();
            // Fills the details card from the selected table row.
            table.SelectionChanged += (_, __) =>
            {
                var index = table.SelectedIndex;
                // A selection outside the range of visible rows is ignored, so the previous
                // details stay.
                if (index < 0 || index >= visibleRows.Count)
                {
                    return;
                }

                var choice = table.Items[index] as IReadOnlyCollection<string>;
                // visibleRows is keyed by array reference, so the lookup succeeds only when the
                // item is the same string[] instance that was stored.
                if (choice == null
                    || !visibleRows.TryGetValue(choice as string[] ?? choice.ToArray(), out selectedRows))
                {
                    return;
                }
                var diagnostic = selectedRows.Item2;
                // The details box shows the record identifiers. When a diagnostic is attached, its
                // masked content is appended after a blank line and the error caption is left
                // empty.
                recordIds.Text = PortalJson.SyncIdentifiers(Body(selectedRows.Item1))
                    + (diagnostic != null ? "\n\n" + PortalJson.MaskSyncDiagnostics((string)diagnostic["content"]) : "");
                recordIds.MinWidth = 420;
                error.Text = diagnostic != null ? "" : PortalJson.SyncErrorMessage((string)selectedRows.Item1["syncError"]);
                formColumn = barcodePanel;
                // For records without a diagnostic, a barcodeConflict error preloads the record's
                // trimmed barcode into the field for editing. A missing barcode becomes "".
                if (diagnostic == null && ((string)selectedRows.Item1["syncError"]).Contains("barcodeConflict"))
                {
                    barcode.Text = ((string)Body(selectedRows.Item1)["barcode"] ?? "").Trim();
                }
                formColumn = categoryPanel;
                // Likewise, a nameConflict error preloads the trimmed category name.
                if (diagnostic == null && ((string)selectedRows.Item1["syncError"]).Contains("nameConflict"))
                {
                    categoryName.Text = ((string)Body(selectedRows.Item1)["categoryName"] ?? "").Trim();
                }
                formColumn = correction;
            };
            // Any change to the search text or the status filter rebuilds the log view.
            search.TextChanged += (_, __) => refreshSyncPage();
            statusFilter.SelectionChanged += (_, __) => refreshSyncPage();

            var resetCard = SettingsCard();
            var advancedForm = new StackPanel();
            var advancedSettings = new Expander { Content = advancedForm };
            Bind(() => advancedSettings.Header = T("advancedResetSettings"));
            resetCard.Children.Add(advancedSettings);
            formColumn = advancedForm;
            // The checkbox starts ticked only when ResumeRegister is exactly "yes".
            var startup = new CheckBox { IsChecked = ReadSetting("ResumeRegister") == "yes" };
            Bind(() => startup.Content = T("startupSync"));
            advancedForm.Children.Add(startup);
            // When SyncMinutes was never saved, the interval field defaults to "1".
            var interval = Input("intervalMinutes", ReadSetting("SyncMinutes") ?? "1");
            Caption(() => T("storeOntology"));
            var pin = new PasswordBox { MaxLength = 20 };
            advancedForm.Children.Add(pin);
            Caption(() => T("confirmPin"));
            var confirm = new PasswordBox { MaxLength = 20 };
            advancedForm.Children.Add(confirm);
            var remove = new CheckBox();
            Bind(() => remove.Content = T("removeSyncLink"));
            advancedForm.Children.Add(remove);
            var action = new WrapPanel();
            advancedForm.Children.Add(action);
            // Save action for the advanced form. The PIN typed here is verified locally first,
            // then sent with its confirmation in the request body.
            SettingsAction(action, "saveLocal", async () =>
            {
                if (!database.VerifyPin(pin.Password))
                {
                    throw new PortalError(T("pinInvalid"));
                }

                // linkFolder is always the inverse of removeFolder. The interval text is read by
                // Units with scale 1 in the range 1 to 1440 before PortalJson.SyncInterval.
                var body = new JObject
                {
                    ["run"] = startup.IsChecked == true,
                    ["removeFolder"] = remove.IsChecked == true,
                    ["linkFolder"] = remove.IsChecked != true,
                    ["intervalMinutes"] = PortalJson.SyncInterval((int)Units(interval.Text, 1, 1, 1440)),
                    ["pin"] = pin.Password,
                    ["pinConfirm"] = confirm.Password
                };
                // ResumeRegister is written before the POST, so the startup choice is kept locally
                // even if the request then throws.
                SaveSetting("ResumeRegister", body["run"].Value<bool>() ? "yes" : "no");
                var saved = await API<JObject>(HttpMethod.Post, "/api/staff-syncfolder-settings", body);
                var settings = saved["settings"] as JObject;
                var minutes = settings?["intervalMinutes"] != null
                    ? PortalJson.SyncInterval((int?)settings["intervalMinutes"])
                    : PortalJson.SyncInterval(ReadSetting("SyncMinutes"));
                SaveSetting("SyncMinutes", minutes.ToString());

                // Removing the link stops the running sync and clears both the database copy and
                // the local SyncFolder setting. Otherwise the folder the server returned is
                // remembered with the interval.
                if (body["removeFolder"].Value<bool>())
                {
                    StopRegister();
                    OrganisationJson.ClearSyncFolderSettings(database);
                    SaveSetting("SyncFolder", "");
                }
                else
                {
                    OrganisationJson.RememberSyncFolderSettings(database, (string)saved["folder"], minutes);
                }
            }, true, false);
            // formColumn is cleared once the page is built, so later calls do not add to this
            // page's panels.
            formColumn = null;
            refreshSyncPage();
            Bind(() => { refreshSyncPage(); });
        }
    }
}
