/*
 * Shows the sync screen: run state and queue counts with PIN-guarded start and stop buttons, and a
 * log of sync records that can be searched, narrowed to errors and inspected. The records are read
 * once when the screen is built. ApplyFilter turns them into string-array rows mapped back to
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

namespace RenteRo.External
{
    partial class StaffPortal
    {
        void SyncStatus()
        {
            var db = register;

            // The register reference is added in brackets only when one is known.
            string UnavailableText() => T("registerUnavailable") + (registerReference == null ? "" : " (" + registerReference + ")");

            if (db == null)
            {
                Panel(T("syncRecordStatus"), new TextBlock { Text = UnavailableText(), Foreground = Negative, TextWrapping = TextWrapping.Wrap });
                return;
            }

            var authorization = new PasswordBox { Width = 160 };
            (JObject, JObject) selected = default((JObject, JObject));
            var barcode = new TextBox { Width = 240 };
            var categoryName = new TextBox { Width = 240 };
            var table = Grid(new[] { "syncTime", "syncDirection", "syncRecordKind", "syncRecordReference", "syncRecordStatus", "syncErrorCode" });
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
            details.Children.Add(recordIds);
            details.Children.Add(error);
            details.Children.Add(correction);
            var detailsBorder = new Border { Child = details, Visibility = Visibility.Collapsed };
            var search = SearchBox();
            var statusFilter = new ComboBox { MinWidth = 150 };
            // The Tag is the value compared with each row's status; invoiceAll turns the status
            // filter off.
            statusFilter.Items.Add(new ComboBoxItem { Content = T("invoiceAll"), Tag = "invoiceAll" });
            statusFilter.Items.Add(new ComboBoxItem { Content = T("syncRowError"), Tag = "syncRowError" });
            statusFilter.SelectedIndex = 0;
            // One snapshot; the log, and the state and queue texts built below, do not change
            // while the screen stays open.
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
                // Correction fields appear only for a user allowed syncManage, on an errored row
                // whose record exists and can be retried. The kind must be category, product,
                // customer or supplier, or the error code missing_reference.
                bool correctable = CanOperate("syncManage") && record != null && CanRetryRecord(record, db) && SyncRowStatus(entry) == "syncRowError" &&
                    (new[] { "category", "product", "customer", "supplier" }.Contains(kind) || code == "missing_reference");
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
            var start = Button("syncStart", () => RunAction(() => { VerifyPin(); return SetSyncPaused(false); }));
            var stop = Button("syncStop", () => RunAction(() => { VerifyPin(); return SetSyncPaused(true); }));

            search.TextChanged += (_, __) => ApplyFilter();
            statusFilter.SelectionChanged += (_, __) => ApplyFilter();
            table.SelectionChanged += (_, __) => ShowDetails();

            Panel(T("syncRecordStatus"), state, queue, Row(start, stop));
            Panel(T("syncPin"), authorization);
            Panel(T("syncRecordStatus"), Row(search, statusFilter), count, table, detailsBorder);
            // The first filter pass fills the table and the count; the handlers above keep them in
            // step with the search box, the status filter and the selection.
            ApplyFilter();
        }
    }
}
