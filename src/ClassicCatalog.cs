/*
 * Shows a list of JObject records as a paged, searchable grid and connects its buttons, keys and
 * optional checkbox column to delegates supplied by the caller. The constructor reads records()
 * once into a local list. The local loadCatalog function then filters that list again after every
 * search, filter or page change, clamps Offset, refills the grid, and updates the button states
 * and the status line. Each grid row keeps its JObject in Tag, and the open, row-action and
 * invoice-output paths read the record back from there. Ticked rows are kept in the shared
 * selected set, keyed by each record's "entity" value, so ticks survive paging and reloads.
 */
using Newtonsoft.Json;
using RenteRo;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenteRo.External
{
    /// <summary>
    /// All building and wiring happens in the constructor; the fields below only hold the controls
    /// and paging state that the public members expose.
    /// </summary>
    internal sealed class ClassicCatalog : UserControl
    {
        /// <summary>
        /// Optional parts depend on which delegates are passed. rowActions decides whether the
        /// first/last buttons, the action bar, the record filter and the extra filters exist, so
        /// recordFilters and extraFilters are ignored when rowActions is null. output decides
        /// whether the checkbox column and the invoice button exist.
        /// </summary>
        public ClassicCatalog(string title, string shop, Func<string, string> t, Func<List<JObject>> records, Func<JObject, string[]> values, string[] columns, Action<JObject> open,
            Action add, Action debt, Action back, Func<Task> sync, string addKey = "addRecord", string editKey = "viewSelected", int pageSize = 25, string search = "", int offset = 0,
            Func<List<JObject>, Task> output = null, ISet<string> selected = null, IReadOnlyDictionary<string, Func<JObject, Task>> rowActions = null,
            IReadOnlyDictionary<string, Predicate<JObject>> recordFilters = null, string filterKey = null, Func<Action, IEnumerable<Control>> extraFilters = null,
            Predicate<JObject> extraMatch = null, Func<List<JObject>, string> matchSummary = null, Func<string, JObject, bool> canRunAction = null)
        {
            // pageSize must be positive, because loadCatalog divides by it. The starting offset is
            // clamped on the first load.
            this.pageSize = pageSize;
            Offset = offset;
            Size = new Size(1024, 700);
            AutoScroll = true;
            Panel surface = new Panel { Dock = DockStyle.Fill, MinimumSize = new Size(680, 340) };
            Controls.Add(surface);
            Panel header = new Panel { Dock = DockStyle.Top, Height = 86 };
            Label heading = new Label { Text = title, Font = new Font("Segoe UI", 18, FontStyle.Bold), ForeColor = Color.White, AutoSize = true };
            leave = new Button { Text = t("back"), Location = new Point(20, 22), Size = new Size(105, 40) };
            ListPageDesign.Button(leave, false); leave.BackColor = Color.White; leave.ForeColor = Color.FromArgb(0, 88, 184);
            leave.FlatAppearance.MouseOverBackColor = Color.FromArgb(235, 243, 255);
            leave.Click += delegate { back(); };
            header.Controls.Add(leave); header.Controls.Add(heading);
            Panel tools = new Panel { Dock = DockStyle.Top }; Panel paging = new Panel { Dock = DockStyle.Bottom, Height = 42, Padding = new Padding(12, 4, 12, 4) };
            prev = new Button { Text = "◀", Dock = DockStyle.Left, Width = 52 }; next = new Button { Text = "▶", Dock = DockStyle.Right, Width = 52 };
            prev.AccessibleName = t("previousPage"); next.AccessibleName = t("nextPage"); paging.Controls.Add(status); paging.Controls.Add(prev); paging.Controls.Add(next);
            // first and last stay null unless rowActions is given; later code checks first != null
            // to decide whether to wire them and SelectionChanged.
            first = null; last = null;
            if (rowActions != null)
            {
                first = new Button { Text = "|◀", AccessibleName = t("firstPage"), Dock = DockStyle.Left, Width = 52 }; last = new Button { Text = "▶|", AccessibleName = t("lastPage"), Dock = DockStyle.Right, Width = 52 };
                ListPageDesign.Button(first, false); ListPageDesign.Button(last, false); paging.Controls.Add(first); paging.Controls.Add(last);
            }
            paging.BackColor = ListPageDesign.Card; paging.Padding = new Padding(16, 6, 16, 6); paging.Height = 50; status.ForeColor = ListPageDesign.Muted;
            ListPageDesign.Button(prev, false); ListPageDesign.Button(next, false); surface.BackColor = ListPageDesign.Canvas; BackColor = ListPageDesign.Canvas;
            if (debt != null) { Button collections = new Button { Text = t("debtPayment"), Width = 220, Dock = DockStyle.Left }; ListPageDesign.Button(collections, false); collections.Click += delegate { debt(); }; paging.Controls.Add(collections); }
            // The fill grid is added first and the header last, because WinForms docks later-added
            // children first. This puts the header at the top, tools below it, paging at the
            // bottom, and the grid in the space left over.
            surface.Controls.Add(table); surface.Controls.Add(paging); surface.Controls.Add(tools); surface.Controls.Add(header);
            Dictionary<string, Button> selectedActions = new Dictionary<string, Button>();
            // These locals are captured by the closures below: rows is the record list, and
            // lastOffset is the start of the final page as computed by the latest load.
            DataGridViewCheckBoxColumn selection = null; List<JObject> rows = null; int lastOffset = 0;
            List<string> filterKeys = null; Action applyExtraFilters = null;
            if (rowActions != null)
            {
                FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(12, 4, 12, 4), BackColor = ListPageDesign.Card };
                if (recordFilters != null)
                {
                    filterKeys = new List<string>(recordFilters.Keys);
                    recordFilter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160, AccessibleName = t("customerDebtFilter"), Margin = new Padding(3, 5, 6, 0) };
                    foreach (string key in filterKeys) recordFilter.Items.Add(t(key));
                    // An unknown or null filterKey falls back to the first key, so recordFilters
                    // needs at least one entry. FilterKey is always a real key from then on.
                    FilterKey = filterKey != null && recordFilters.ContainsKey(filterKey) ? filterKey : filterKeys[0]; recordFilter.SelectedIndex = filterKeys.IndexOf(FilterKey);
                    actions.Controls.Add(recordFilter);
                }
                if (extraFilters != null)
                {
                    FlowLayoutPanel extra = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12, 4, 12, 4), BackColor = ListPageDesign.Card };
                    // The callback passed in calls applyExtraFilters, which is still null here and
                    // only assigned further down. The ?.Invoke turns any early call into a no-op.
                    foreach (Control filterControl in extraFilters(delegate { applyExtraFilters?.Invoke(); })) extra.Controls.Add(filterControl);
                    // Moves the extra strip to tools' position in the child order, which decides
                    // where it stacks among the top-docked panels.
                    surface.Controls.Add(extra); surface.Controls.SetChildIndex(extra, surface.Controls.IndexOf(tools));
                }
                foreach (var action in rowActions)
                {
                    // Action buttons start disabled; syncActions enables them once a row is
                    // current.
                    Button run = new Button { Text = t(action.Key), AutoSize = true, MinimumSize = new Size(92, 36), Enabled = false };
                    ListPageDesign.Button(run, false);
                    // Each action runs on whichever row is current when the button is clicked,
                    // read from its Tag.
                    run.Click += async delegate { JObject row = table.CurrentRow?.Tag as JObject; if (row != null) await action.Value(row); };
                    selectedActions.Add(action.Key, run); actions.Controls.Add(run);
                }
                surface.Controls.Add(actions);
            }
            foreach (string column in columns) table.Columns.Add(column, t(column));
            if (output != null)
            {
                selected = selected ?? new HashSet<string>();
                // The grid becomes editable only so the checkbox can be ticked. Every existing
                // column is set read-only first, and the selection column inserted next stays
                // editable.
                table.ReadOnly = false; foreach (DataGridViewColumn column in table.Columns) column.ReadOnly = true;
                selection = new DataGridViewCheckBoxColumn { Name = "invoiceSelection", HeaderText = t("select"), Width = 74, AutoSizeMode = DataGridViewAutoSizeColumnMode.None, SortMode = DataGridViewColumnSortMode.NotSortable };
                table.Columns.Insert(0, selection); var outputButton = new Button { Text = t("invoiceOutput"), Width = 180, Dock = DockStyle.Left }; ListPageDesign.Button(outputButton, false); paging.Controls.Add(outputButton);
                outputButton.Click += async delegate
                {
                    // EndEdit commits a half-finished tick. selectedRecords calls records() again,
                    // so ids ticked on other pages are included. If nothing is ticked, the current
                    // row is output alone.
                    table.EndEdit(); var invoices = selectedRecords(selected);
                    if (invoices.Count == 0 && table.CurrentRow?.Tag is JObject current) invoices.Add(current);
                    if (invoices.Count > 0) await output(invoices);
                };
                // A checkbox cell raises CellValueChanged only after its edit is committed.
                // Committing as soon as it turns dirty keeps the selected set in step with each
                // click.
                table.CurrentCellDirtyStateChanged += delegate { if (table.IsCurrentCellDirty && table.CurrentCell?.ColumnIndex == selection.Index) table.CommitEdit(DataGridViewDataErrorContexts.Commit); };
                table.CellValueChanged += delegate (object sender, DataGridViewCellEventArgs e)
                {
                    if (e.RowIndex < 0 || e.ColumnIndex != selection.Index || !(table.Rows[e.RowIndex].Tag is JObject row)) return;
                    // Rows that share an "entity" value share one tick state in the set.
                    string id = (string)row["entity"];
                    if (Equals(table.Rows[e.RowIndex].Cells[e.ColumnIndex].Value, true)) selected.Add(id); else selected.Remove(id);
                };
            }
            foreach (DataGridViewColumn column in table.Columns)
            {
                // These widths apply only when the caller's columns use these exact names.
                if (column.Name == "entityId") column.FillWeight = 146;
                if (column.Name == "categoryName" || column.Name == "productName") column.FillWeight = 160;
                if (column.Name == "syncColumn") column.FillWeight = 70;
            }
            filter = new TextBox { Text = search }; Button refresh = new Button { Text = t("refresh") }; Button add_button = new Button { Text = t(addKey), Enabled = add != null };
            edit = new Button { Text = t(editKey) };
            ListPageDesign.Catalog(header, heading, tools, filter, refresh, add_button, edit, table, t("filterList"), shop);
            // rows is read once here; filtering and paging work on this list from now on.
            rows = records();
            // next may push Offset past the last page; loadCatalog clamps it back.
            prev.Click += delegate { Offset = Math.Max(0, Offset - pageSize); loadCatalog(); }; next.Click += delegate { Offset += pageSize; loadCatalog(); };
            if (first != null) { first.Click += delegate { Offset = 0; loadCatalog(); }; last.Click += delegate { Offset = lastOffset; loadCatalog(); }; table.SelectionChanged += delegate { syncActions(); }; }
            // Any change to the search text goes back to the first page.
            filter.TextChanged += delegate { Offset = 0; loadCatalog(); };
            applyExtraFilters = delegate { Offset = 0; loadCatalog(); };
            // The guard skips the moment when no item is selected.
            if (recordFilter != null) recordFilter.SelectedIndexChanged += delegate { if (recordFilter.SelectedIndex < 0) return; FilterKey = filterKeys[recordFilter.SelectedIndex]; Offset = 0; loadCatalog(); };
            edit.Click += delegate { openCurrent(); }; add_button.Click += delegate { add?.Invoke(); }; table.CellDoubleClick += delegate (object sender, DataGridViewCellEventArgs e)
            { if (e.RowIndex >= 0 && (selection == null || e.ColumnIndex != selection.Index)) openCurrent(); };
            table.KeyDown += delegate (object sender, KeyEventArgs e)
            {
                // The condition reads as: not Return, or (a selection column exists and the
                // current cell is in it). Enter opens the current row in every other case.
                if (e.KeyCode != Keys.Return || selection != null && table.CurrentCell?.ColumnIndex == selection.Index) return;
                e.Handled = true; e.SuppressKeyPress = true; openCurrent();
            };
            // The first load runs only after every handler is wired, so its button states are
            // correct.
            refresh.Click += async delegate { await sync(); }; loadCatalog();

            void syncActions()
            {
                JObject row = table.CurrentRow?.Tag as JObject;
                // When canRunAction is null, an action is enabled whenever a row is current.
                foreach (var action in selectedActions) action.Value.Enabled = row != null && (canRunAction?.Invoke(action.Key, row) ?? true);
            }
            void loadCatalog()
            {
                string term = filter.Text.Trim();
                // A record must pass the chosen record filter and extraMatch. It then matches the
                // term through any displayed value (culture-aware, ignoring case), its "id"
                // (ordinal, ignoring case), or body.buyerId. An empty term matches every record
                // because IndexOf("") returns 0.
                List<JObject> matches = rows.Where(recordMatches).Where(r => extraMatch?.Invoke(r) ?? true).Where(r => values(r).Any(v => (v ?? "").IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    || ((string)r["id"] ?? "").IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0
                    || ((string)r["body"]["buyerId"] ?? "").IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
                // Integer division rounds down to a page start. For example, 51 matches with
                // pageSize 25 gives 50/25*25 = 50, and 50 matches gives 49/25*25 = 25. With 0
                // matches, -1/25 truncates to 0.
                lastOffset = Math.Max(0, (matches.Count - 1) / pageSize * pageSize);
                Offset = Math.Min(Offset, lastOffset);
                table.Rows.Clear();
                foreach (JObject row in matches.Skip(Offset).Take(pageSize))
                {
                    string[] value = values(row);
                    // With a selection column, the cell values are prefixed with a tick state
                    // taken from the selected set.
                    int created = selection == null ? table.Rows.Add(value) : table.Rows.Add(new object[] { selected.Contains((string)row["entity"]) }.Concat(value).ToArray());
                    table.Rows[created].Tag = row;
                }
                // next stays enabled only while matches remain beyond this page.
                prev.Enabled = Offset > 0; next.Enabled = Offset + pageSize < matches.Count; edit.Enabled = table.Rows.Count > 0;
                if (first != null) { first.Enabled = prev.Enabled; last.Enabled = next.Enabled; }
                syncActions();
                // With Offset 25, pageSize 25 and 51 matches, this shows "26–50 / 51".
                pageSummary = matches.Count == 0 ? "0" : (Offset + 1) + "–" + Math.Min(Offset + pageSize, matches.Count) + " / " + matches.Count;
                // Setting Status to null makes the label show pageSummary.
                if (matchSummary != null) pageSummary += "    ·    " + matchSummary(matches); Status = null;
            }
            void openCurrent()
            {
                if (table.CurrentRow?.Tag is JObject row) open(row);
            }
            // FilterKey is always a valid key whenever the recordFilter box exists.
            bool recordMatches(JObject row) => recordFilter == null || recordFilters[FilterKey].Invoke(row);
            List<JObject> selectedRecords(ISet<string> ids) => records().Where(row => ids.Contains((string)row["entity"])).ToList();
        }
        readonly DataGridView table = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White };
        readonly Label status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.Maroon };
        string pageSummary;
        /// <summary>
        /// Search, Offset and FilterKey let the host read the current view state but not change it.
        /// </summary>
        readonly TextBox filter; readonly Button leave, prev, next, edit, first, last; readonly int pageSize; public string Search => filter.Text;
        public int Offset { get; private set; }
        public string FilterKey { get; private set; } readonly ComboBox recordFilter;
        /// <summary>
        /// A null or empty value shows the page summary; any other message replaces it until the
        /// next load.
        /// </summary>
        public string Status { set { status.Text = string.IsNullOrEmpty(value) ? pageSummary : value; } }
        /// <summary>
        /// Goes through the button's click, so the back delegate runs the same way as a mouse
        /// click.
        /// </summary>
        public void GoBack() { leave.PerformClick(); }
        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Escape is consumed here and goes back; every other key keeps its default handling.
            if (keyData != Keys.Escape) return base.ProcessDialogKey(keyData);
            GoBack(); return true;
        }
    }
}
