/*
 * Shows the sync screen: run state and queue counts with PIN-guarded start and stop buttons, the
 * PIN itself, and a log of sync records that can be searched, narrowed to errors, inspected and
 * retried. The records are read when the screen is built and again whenever the register changes
 * while it is shown (refreshSyncPage). ApplyFilter turns them into string-array rows mapped back to
 * their record and entry pair, and ShowDetails reads that map for the selected row. Both share the
 * selected pair, so refiltering can select the same entry again. Without a register, only an
 * unavailable notice is shown.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace RenteRo.External
{
    partial class StaffPortal
    {
        void SyncStatus()
        {
            RequirePermission("syncView");
            DeskPage("syncStatus", Dashboard);
            var db = register;
            Brush Negative = (Brush)FindResource("DeskDangerInk"), Inactive = (Brush)FindResource("DeskMuted");
            // Each card is a settings card on the page, filled with the given parts in order.
            void Add(Panel card, params UIElement[] parts) { foreach (var part in parts) card.Children.Add(part); }

            // The register reference is added in brackets only when one is known.
            string UnavailableText() => T("registerUnavailable") + (registerReference == null ? "" : " (" + registerReference + ")");

            if (db == null)
            {
                Add(SettingsCard("syncRecordStatus"), new TextBlock { Text = UnavailableText(), Foreground = Negative, TextWrapping = TextWrapping.Wrap });
                return;
            }

            var authorization = new PasswordBox { Width = 160 };
            (JObject, JObject) selected = default((JObject, JObject));
            var barcode = new TextBox { Width = 240 };
            var categoryName = new TextBox { Width = 240 };
            var tableHost = new StackPanel();
            var table = StockTable(tableHost, new[] { "syncTime", "syncDirection", "syncDataType", "syncRecordReference", "syncRecordStatus", "syncErrorCode" }, Enumerable.Empty<string[]>());
            table.IsReadOnly = true;
            table.SelectionMode = DataGridSelectionMode.Single;
            // Keyed by the row arrays by reference, so identical-looking rows stay separate and
            // the grid's SelectedItem finds its own pair.
            var visible = new Dictionary<string[], (JObject, JObject)>();
            var details = new StackPanel();
            var recordIds = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap };
            var error = new TextBlock { Foreground = Negative, TextWrapping = TextWrapping.Wrap };
            var barcodePanel = new StackPanel { Children = { new TextBlock { Text = T("barcode") }, barcode } };
            var categoryPanel = new StackPanel { Children = { new TextBlock { Text = T("categoryName") }, categoryName } };
            var correction = new StackPanel { Children = { barcodePanel, categoryPanel } };
            var retryRow = new WrapPanel();
            details.Children.Add(recordIds);
            details.Children.Add(error);
            details.Children.Add(correction);
            details.Children.Add(retryRow);
            var detailsBorder = new Border { Child = details, Visibility = Visibility.Collapsed };
            var search = new TextBox { MinWidth = 260, Margin = new Thickness(0, 0, 12, 0) };
            var statusFilter = new ComboBox { MinWidth = 150 };
            // The Tag is the value compared with each row's status; invoiceAll turns the status
            // filter off.
            statusFilter.Items.Add(new ComboBoxItem { Content = T("invoiceAll"), Tag = "invoiceAll" });
            statusFilter.Items.Add(new ComboBoxItem { Content = T("syncRowError"), Tag = "syncRowError" });
            statusFilter.SelectedIndex = 0;
            // A snapshot, read again by refreshSyncPage below when the register has changed.
            var records = SyncRecords(db);
            var count = new TextBlock { Foreground = Inactive };

            string StatusKey()
            {
                // Paused while still running shows stopping, and paused and idle shows stopped.
                // Unpaused and idle shows a network error when offline, otherwise ready.
                if (!syncPaused)
                {
                    if (!syncRunning) return syncOffline ? "syncNetworkError" : "syncReady";
                    return "syncRunning";
                }
                return syncRunning ? "syncStopping" : "syncStopped";
            }

            string StatusText() => T(StatusKey());

            // Fills the queue message with the register's pending and rejected counts.
            string QueueText() => F("queueState", db.PendingCount, db.RejectedCount);

            void VerifyPin()
            {
                // With no stored PIN, the check passes without reading the box.
                string stored = ReadSetting(PinSetting);
                if (string.IsNullOrEmpty(stored)) return;
                // The setting holds two base64 parts joined by a dot. The first is passed to
                // PinHash with the typed PIN, and the second is the hash the result must equal.
                string[] parts = stored.Split('.');
                byte[] expected = Convert.FromBase64String(parts[1]);
                byte[] actual = PinHash(authorization.Password, Convert.FromBase64String(parts[0]));
                // The box is emptied before comparing, so every attempt, right or wrong, needs the
                // PIN typed again.
                authorization.Clear();
                int difference = 0;
                // Every byte pair is XORed and the results ORed together, so any difference leaves
                // a nonzero value and the loop never stops early at the first mismatch.
                for (int i = 0; i < expected.Length; i++) difference |= actual[i] ^ expected[i];
                if (difference != 0) throw new PortalError("wrongPin");
            }

            // Codes without their own text fall back to a generic message: invalid for codes
            // starting with invalid_, and a record error otherwise.
            string ErrorText(string code) =>
                PortalText.Get(code, language, code.StartsWith("invalid_", StringComparison.Ordinal) ? T("invalid") : T("syncRecordError"));

            void ShowDetails()
            {
                var cells = table.SelectedItem as string[];
                // Item1 is the stored record and Item2 the log entry; with no matching selection
                // both are null, which hides the detail border.
                selected = cells != null && visible.TryGetValue(cells, out var current) ? current : default((JObject, JObject));
                var entry = selected.Item2;
                var record = selected.Item1;
                ((Border)details.Parent).Visibility = entry == null ? Visibility.Collapsed : Visibility.Visible;
                if (entry == null) return;
                string entity = (string)entry["entity"];
                string id = (string)entry["id"];
                string label = (string)entry["label"];
                string code = (string)entry["code"];
                string kind = (string)entry["kind"];
                // Null lines are dropped, so only known values are listed. The reference appears
                // only when there is no entity id, and the raw kind code only when the kind has no
                // translated label.
                recordIds.Text = string.Join(Environment.NewLine, new[]
                {
                    string.IsNullOrEmpty(entity) ? null : T("entityId") + " · " + entity,
                    string.IsNullOrEmpty(id) ? null : T("syncChangeId") + " · " + id,
                    string.IsNullOrEmpty(entity) && !string.IsNullOrEmpty(label) ? T("syncRecordReference") + " · " + label : null,
                    !string.IsNullOrEmpty(kind) && PortalText.Get(SyncKindLabel(kind), language, string.Empty).Length == 0 ? T("syncRecordKindCode") + " · " + kind : null,
                    string.IsNullOrEmpty(code) ? null : T("syncErrorCode") + " · " + code
                }.Where(value => value != null));
                recordIds.Visibility = recordIds.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
                error.Text = string.IsNullOrEmpty(code) ? string.Empty : ErrorText(code);
                error.Visibility = error.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
                // Retry appears only for a user allowed syncManage, on an errored row whose record
                // exists, is still rejected and can be retried. Correction fields also need the
                // kind category, product, customer or supplier, or the error code missing_reference.
                bool retryable = CanOperate("syncManage") && record != null && CanRetryRecord(record, db) && SyncRowStatus(entry) == "syncRowError" && db.SyncState((string)record["id"]) == "saleSyncReview";
                bool correctable = retryable &&
                    (new[] { "category", "product", "customer", "supplier" }.Contains(kind) || code == "missing_reference");
                retryRow.Visibility = retryable ? Visibility.Visible : Visibility.Collapsed;
                correction.Visibility = correctable ? Visibility.Visible : Visibility.Collapsed;
                barcodePanel.Visibility = kind == "product" ? Visibility.Visible : Visibility.Collapsed;
                categoryPanel.Visibility = kind == "category" ? Visibility.Visible : Visibility.Collapsed;
                // Fields are filled from the record body each time a row is selected, so unsaved
                // edits are replaced when the selection changes.
                barcode.Text = (string)record?["body"]?["barcode"] ?? string.Empty;
                categoryName.Text = (string)record?["body"]?["name"] ?? string.Empty;
            }

            void ApplyFilter()
            {
                // Remembered before rebuilding because the new rows are new arrays, so the old
                // selection can only be found again by comparing entries.
                var previous = selected.Item2;
                visible.Clear();
                string needle = search.Text.Trim();
                string status = (string)((ComboBoxItem)statusFilter.SelectedItem).Tag;
                foreach (var record in records)
                {
                    var entry = record.Item2;
                    string rowStatus = SyncRowStatus(entry);
                    if (status != "invoiceAll" && rowStatus != status) continue;
                    string direction = (string)entry["direction"];
                    string kind = (string)entry["kind"];
                    string code = (string)entry["code"];
                    var at = entry["at"];
                    // Date tokens convert directly. Strings are parsed with the invariant culture
                    // and read as UTC when they carry no offset. Anything else shows a dash.
                    string time = at != null && at.Type == JTokenType.Date
                        ? CustomerLedger.MalaysiaTime((DateTimeOffset)at).ToString("g", DisplayCulture)
                        : DateTimeOffset.TryParse((string)at, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
                            ? CustomerLedger.MalaysiaTime(parsed).ToString("g", DisplayCulture) : "—";
                    var cells = new[]
                    {
                        time, T(direction), kind == null ? "—" : PortalText.Get(SyncKindLabel(kind), language, T("syncRecordOther")),
                        (string)entry["label"] ?? (string)entry["entity"] ?? "—", T(rowStatus), string.IsNullOrEmpty(code) ? "—" : ErrorText(code)
                    };
                    // Besides the shown cells, the search also checks the raw kind, code, entity
                    // and id, which the cells may translate or leave out. It matches
                    // case-insensitively anywhere in the text.
                    if (needle.Length != 0 && !cells.Concat(new[] { kind, code, (string)entry["entity"], (string)entry["id"] })
                        .Any(value => value != null && value.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0))
                        continue;
                    visible.Add(cells, record);
                }
                table.ItemsSource = visible.Keys.ToList();
                if (previous != null)
                {
                    // Entries are compared by JSON content with DeepEquals; if no visible entry
                    // matches, nothing is selected again.
                    var match = visible.FirstOrDefault(item => JToken.DeepEquals(item.Value.Item2, previous));
                    if (match.Key != null) table.SelectedItem = match.Key;
                }
                count.Text = visible.Count == 0 ? T("syncNoRecords") : F("syncLogCount", visible.Count);
                ShowDetails();
            }

            var state = new TextBlock { Text = StatusText() };
            var queue = new TextBlock { Text = QueueText(), Foreground = Inactive };
            // The PIN is checked before the pause state changes, so a wrong PIN raises wrongPin
            // and leaves sync as it was.
            var actions = new WrapPanel();
            var start = SettingsAction(actions, "syncStart", () => { VerifyPin(); SetSyncPaused(false); return Task.CompletedTask; });
            var stop = SettingsAction(actions, "syncStop", () => { VerifyPin(); SetSyncPaused(true); return Task.CompletedTask; });
            // Retry puts the rejected change back in the queue, with the corrected barcode or
            // category name when those fields are shown, and syncs at once.
            SettingsAction(retryRow, "retryChange", async () =>
            {
                RequirePermission("syncManage");
                var record = selected.Item1;
                if (record == null || !ReferenceEquals(db, register)) return;
                JObject corrected = null;
                if (correction.Visibility == Visibility.Visible && barcodePanel.Visibility == Visibility.Visible) corrected = new JObject((JObject)record["body"]) { ["barcode"] = barcode.Text.Trim() };
                if (correction.Visibility == Visibility.Visible && categoryPanel.Visibility == Visibility.Visible) corrected = new JObject((JObject)record["body"]) { ["name"] = categoryName.Text.Trim() };
                // A change refused as record_conflict or missing_reference goes on top of the
                // version of its record that the register now holds.
                var code = (string)selected.Item2["code"];
                db.Retry(record, corrected, code == "record_conflict" || code == "missing_reference" ? (string)db.Records((string)record["kind"]).FirstOrDefault(row => Id(row) == Id(record))?["id"] : null);
                await SyncRegister();
            });
            // The sync settings of this PC, saved behind the same PIN check: automatic sync for
            // stores not paused on their own (AutoSync), the base interval (SyncMinutes, 1 to 60),
            // resuming the last store (ResumeRegister), and the PIN itself. A new PIN has 4 to 20
            // digits and is typed twice; left blank, the PIN stays as it is; removing it leaves the
            // setting empty.
            var autoSync = new CheckBox { IsChecked = ReadSetting("AutoSync") != "off", Margin = new Thickness(0, 10, 0, 0) };
            var interval = new TextBox { Text = ReadSetting("SyncMinutes") ?? "1" };
            var resume = new CheckBox { IsChecked = ReadSetting("ResumeRegister") == "yes", Margin = new Thickness(0, 10, 0, 0) };
            var newPin = new PasswordBox { MaxLength = 20 };
            var repeatPin = new PasswordBox { MaxLength = 20 };
            var removePin = new CheckBox { Margin = new Thickness(0, 10, 0, 0) };
            Bind(() => { autoSync.Content = T("autoSync"); resume.Content = T("resumeRegister"); removePin.Content = T("removePin"); });
            var saveSettings = new WrapPanel();
            SettingsAction(saveSettings, "saveLocal", () =>
            {
                RequirePermission("syncManage");
                string pin = newPin.Password, repeat = repeatPin.Password; bool remove = removePin.IsChecked == true;
                VerifyPin();
                newPin.Clear(); repeatPin.Clear();
                long minutes = Units(interval.Text.Trim(), 1, 1, 60);
                if (!remove && pin.Length > 0 && (pin.Length < 4 || !pin.All(c => c >= '0' && c <= '9'))) throw new PortalError("invalid");
                if (!remove && pin != repeat) throw new PortalError("wrongPin");
                SaveSetting("AutoSync", autoSync.IsChecked == true ? "on" : "off");
                SaveSetting("SyncMinutes", minutes.ToString(CultureInfo.InvariantCulture));
                SaveSetting("ResumeRegister", resume.IsChecked == true ? "yes" : "no");
                if (remove || pin.Length > 0)
                {
                    var salt = new byte[16];
                    using (var random = RandomNumberGenerator.Create()) random.GetBytes(salt);
                    SaveSetting(PinSetting, remove ? "" : Convert.ToBase64String(salt) + "." + Convert.ToBase64String(PinHash(pin, salt)));
                }
                removePin.IsChecked = false;
                // The new interval takes effect at once.
                if (ReferenceEquals(db, register)) ApplyRegisterSchedule();
                return Task.CompletedTask;
            });

            search.TextChanged += (_, __) => ApplyFilter();
            statusFilter.SelectionChanged += (_, __) => ApplyFilter();
            table.SelectionChanged += (_, __) => ShowDetails();

            Add(SettingsCard("syncRecordStatus"), state, queue, actions);
            Add(SettingsCard("syncPin"), authorization);
            Add(SettingsCard("syncSettings"), autoSync);
            Caption(() => T("intervalMinutes")); Add(formColumn, interval, resume);
            Caption(() => T("setSyncPin")); Add(formColumn, newPin); Caption(() => T("repeatPin")); Add(formColumn, repeatPin, removePin, saveSettings);
            SettingsCard("syncRecordStatus");
            Caption(() => T("syncSearch"));
            Add(formColumn, new WrapPanel { Children = { search, statusFilter } }, count, tableHost, detailsBorder);
            formColumn = null;
            // The first filter pass fills the table and the count; the handlers above keep them in
            // step with the search box, the status filter and the selection. Every sync step and
            // every saved change calls refreshSyncPage, which updates the state and queue texts
            // and, when the register's data changed, reads the records again.
            ApplyFilter();
            long revision = db.RecordRevision;
            refreshSyncPage = () =>
            {
                state.Text = StatusText(); queue.Text = QueueText();
                if (db.RecordRevision == revision) return;
                revision = db.RecordRevision; records = SyncRecords(db); ApplyFilter();
            };
        }

        /// <summary>
        /// The queue first (rejected changes, then the newest waiting ones), then the log, newest
        /// first. Each log event is paired with the stored version it names, or null when there is
        /// none or it was rejected.
        /// </summary>
        static List<(JObject, JObject)> SyncRecords(RegisterStorage db) =>
            db.SyncQueue().Select(item => (item.Record, item.Event))
                .Concat(db.SyncHistory().Select(entry => (db.RecordVersion((string)entry["kind"], (string)entry["id"]), entry))).ToList();
    }
}
