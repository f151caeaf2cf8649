/*
 * Builds a record list panel. The header holds refresh, optional edit and add buttons, a search
 * box with a placeholder overlay, and an optional filter dropdown. Below it are an optional bar of
 * per-row commands, a DataGrid inside a card with an empty-state message laid over it, and a
 * footer with paging buttons and a range summary. Render is the only place the view is recomputed:
 * it filters the full rows list, clamps Offset and shows one page. Search, filter and paging
 * changes all call it. Each render clears the selection, so edit and row commands stay disabled
 * until a row is picked. Search, FilterKey and Offset expose the current view state.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace RenteRo;

internal sealed class InventoryList : StackPanel {
    private readonly TextBox search;
    private readonly DataGrid table;
    private readonly TextBlock empty;
    private readonly TextBlock pageSummary;
    private readonly DockPanel footer;
    private readonly Button previous;
    private readonly Button next;
    private readonly Button edit;
    /// <summary>
    /// Turns a text key into display text; used for every label, header, accessible name and
    /// message.
    /// </summary>
    private readonly Func<string, string> translate;
    /// <summary>
    /// The full, unpaged list; Render reads it on every pass and never changes it.
    /// </summary>
    private readonly List<Row> rows;
    /// <summary>
    /// Optional search override that receives a row and the trimmed term. When it is null, a row
    /// matches if any cell contains the term, ignoring case.
    /// </summary>
    private readonly Func<Row, string, bool> matches;
    private readonly Predicate<JObject> canEditRow;
    /// <summary>
    /// Applied to every row, whatever the dropdown choice.
    /// </summary>
    private readonly Predicate<JObject> rowFilter;
    private readonly Func<IEnumerable<Row>, string> matchSummary;
    private readonly Func<string, JObject, bool> canRunAction;
    private readonly string emptyKey;
    private readonly ComboBox filter;
    /// <summary>
    /// Keyed by text key; each key is also the dropdown item's Tag and the value of FilterKey.
    /// </summary>
    private readonly IReadOnlyDictionary<string, Predicate<JObject>> filters;
    private readonly int pageSize;
    public string Search { get { return search.Text; } }
    public int Offset { get; private set; }
    /// <summary>
    /// Null when there is no filter dropdown; Render then skips dropdown filtering.
    /// </summary>
    public string FilterKey { get { return (filter?.SelectedItem as ComboBoxItem)?.Tag as string; } }
    /// <summary>
    /// Maps each row-command button to its command key so UpdateSelection can check canRunAction
    /// for each button.
    /// </summary>
    private readonly Dictionary<Button, string> recordActions = new Dictionary<Button, string>();
    /// <summary>
    /// Column index that Render orders the whole filtered list by, or -1 for the given order.
    /// </summary>
    private int sortColumn = -1;
    private ListSortDirection sortDirection;

    public InventoryList(Func<string, string> translate, string[] columns, List<Row> rows, string addKey, string editKey,
        string title, bool canAdd, Func<JObject, Task> open, Func<Task> refresh, int pageSize, string query, int offset,
        string searchKey = "catalogSearch", Func<Row, string, bool> matches = null, IReadOnlyDictionary<string, Predicate<JObject>> filters = null,
        string filterLabel = null, string filterKey = null, IReadOnlyDictionary<string, Func<JObject, Task>> rowActions = null,
        Predicate<JObject> canEditRow = null, string emptyKey = "catalogEmpty", Predicate<JObject> rowFilter = null,
        Func<IEnumerable<Row>, string> matchSummary = null, Func<string, JObject, bool> canRunAction = null) {
        this.translate = translate; this.rows = rows; this.pageSize = pageSize;
        this.matches = matches; this.filters = filters; this.canEditRow = canEditRow; this.rowFilter = rowFilter; this.matchSummary = matchSummary; this.canRunAction = canRunAction; this.emptyKey = emptyKey;
        // The given offset is kept as passed; the first Render clamps it to the last page that has
        // rows.
        Offset = offset; Margin = new Thickness(0, 19, 0, 0);
        DockPanel header = new DockPanel { Margin = new Thickness(0, 0, 0, 14), LastChildFill = true };
        WrapPanel actions = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(actions, Dock.Right);
        header.Children.Add(actions);
        actions.Children.Add(Action("refresh", "refresh", refresh));
        if (editKey != null) {
            // Acts only on a selected row that passes CanEdit, and passes that row's record to
            // open.
            edit = Action("edit", editKey, async () => { if (table.SelectedItem is Row row && CanEdit(row)) await open(row.Record); });
            actions.Children.Add(edit);
        }
        // Add calls the same open callback with null instead of a record.
        if (canAdd) actions.Children.Add(Action("add", addKey, () => open(null), primary: true));
        search = new TextBox { Text = query, MinWidth = 170, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(search, translate("filterList"));
        Grid searchEditor = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        searchEditor.Children.Add(search);
        // Placeholder shares the Grid cell with the text box and ignores hits, so clicks reach the
        // box underneath.
        TextBlock hint = new TextBlock {
            Text = translate(searchKey), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 4, 0), IsHitTestVisible = false, TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "DeskMuted");
        searchEditor.Children.Add(hint);
        DockPanel editors = new DockPanel();
        if (filters != null && filters.Count > 0) {
            filter = new ComboBox {
                Width = 212, MinHeight = 37, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 3, 0, 3)
            };
            AutomationProperties.SetName(filter, translate(filterLabel));
            foreach (string key in filters.Keys) filter.Items.Add(new ComboBoxItem { Content = translate(key), Tag = key });
            // Selects the item whose Tag equals filterKey. If filterKey is null or unknown, it
            // falls back to the first filter.
            filter.SelectedItem = filter.Items.OfType<ComboBoxItem>().FirstOrDefault(item => Equals(item.Tag, filterKey)) ?? filter.Items[0];
            DockPanel.SetDock(filter, Dock.Right);
            editors.Children.Add(filter);
        }
        editors.Children.Add(searchEditor); header.Children.Add(editors);
        header.SizeChanged += (_, e) => {
            if (!e.WidthChanged) return;
            // Actions move below the editors when the header is narrower than 670, or than 900
            // with a filter. Below 450 the filter also moves above the search box and takes the
            // full width.
            bool stacked = e.NewSize.Width < (filter == null ? 670 : 900);
            if (filter != null) {
                bool fullWidth = e.NewSize.Width < 450;
                DockPanel.SetDock(filter, fullWidth ? Dock.Top : Dock.Right);
                filter.Width = fullWidth ? double.NaN : 212;
                filter.Margin = fullWidth ? new Thickness(0, 3, 0, 3) : new Thickness(8, 3, 0, 3);
            }
            DockPanel.SetDock(actions, stacked ? Dock.Bottom : Dock.Right);
            actions.Margin = stacked ? new Thickness(0, 8, 0, 0) : new Thickness(9, 0, 0, 0);
        };
        Children.Add(header);
        // Sorting is offered only for the "customer" and "supplierList" titles; the title also
        // picks the minimum height and column widths.
        table = new DataGrid {
            IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false,
            CanUserDeleteRows = false, CanUserSortColumns = title == "customer" || title == "supplierList", CanUserReorderColumns = false,
            SelectionMode = DataGridSelectionMode.Single, SelectionUnit = DataGridSelectionUnit.FullRow,
            HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            BorderThickness = new Thickness(0),
            MinHeight = title == "stockIn" ? 132 : 235, MaxHeight = 462, RowHeaderWidth = 0,
            Background = Brushes.Transparent
        };
        table.SetResourceReference(Control.ForegroundProperty, "DeskInk");
        table.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "DeskStroke");
        ScrollViewer.SetHorizontalScrollBarVisibility(table, ScrollBarVisibility.Auto);
        AutomationProperties.SetName(table, translate(title));
        for (int c = 0; c < columns.Length; c++) {
            string key = columns[c];
            bool identity = key == "categoryName" || key == "productName" || key == "recordName";
            // Columns bind by position, so cell c of each Row must hold the text for columns[c].
            // The same binding feeds the tooltip, so trimmed text can still be read in full.
            Binding binding = new Binding("Cells[" + c + "]");
            Style cellStyle = new Style(typeof(TextBlock));
            cellStyle.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            cellStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("DeskInk")));
            cellStyle.Setters.Add(new Setter(ToolTipService.ToolTipProperty, binding));
            // Debt columns, and the listed columns of the stockIn list, are right-aligned.
            if (key == "customerDebtToday" || key == "customerDebtBalance" || key == "customerDebtLimit" || (title == "stockIn" && (key == "stockGross" || key == "stockReturned" || key == "stockNet" || key == "stockPaid" || key == "stockDueColumn")))
                cellStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
            // Identity, supplier address and the stockIn supplier columns get twice the star share
            // of the others. MinWidth comes from the per-title helpers; otherwise it is 170 for
            // identity and barcode, 120 for entityId and 95 for the rest.
            table.Columns.Add(new DataGridTextColumn {
                 Header = translate(key), Binding = binding, ElementStyle = cellStyle,
                 Width = new DataGridLength(identity || key == "supplierAddress" || (title == "stockIn" && (key == "supplier" || key == "supplierRef")) ? 2 : 1, DataGridLengthUnitType.Star),
                MinWidth = title == "customer" ? CustomerColumnWidth(key) : title == "supplierList" ? SupplierColumnWidth(key) : title == "stockIn" ? StockInvoiceColumnWidth(key) : identity || key == "barcode" ? 170 : key == "entityId" ? 120 : 95
            });
        }
        table.SelectionChanged += (_, __) => UpdateSelection();
        // Sorting orders every filtered row in Render, not just the visible page.
        table.Sorting += (_, e) => {
            e.Handled = true;
            sortDirection = e.Column.SortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            sortColumn = table.Columns.IndexOf(e.Column);
            foreach (DataGridColumn column in table.Columns) column.SortDirection = null;
            Offset = 0;
            Render();
        };
        table.MouseDoubleClick += async (_, e) => {
            // A ghost or gridline occupies a cell too. Only a genuine row can open an editor.
            if (ItemsControl.ContainerFromElement(table, e.OriginalSource as DependencyObject) is DataGridRow item && item.Item is Row row && CanEdit(row)) await open(row.Record);
        };
        // Enter opens the selected row and is marked handled, so the grid does not also move to
        // the next row.
        table.PreviewKeyDown += async (_, e) => { if (e.Key == Key.Return && table.SelectedItem is Row row && CanEdit(row)) { e.Handled = true; await open(row.Record); } };
        Grid tableHost = new Grid();
        tableHost.Children.Add(table);
        // Lies over the grid in the same cell and ignores hits; Render shows it only when no row
        // passes filtering.
        empty = new TextBlock {
            FontWeight = FontWeights.SemiBold, FontSize = 15, TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(18, 45, 18, 0), IsHitTestVisible = false
        };
        empty.SetResourceReference(TextBlock.ForegroundProperty, "DeskMuted");
        tableHost.Children.Add(empty);
        Border listCard = new Border { Child = tableHost, CornerRadius = new CornerRadius(21), Padding = new Thickness(11), BorderThickness = new Thickness(1) };
        listCard.SetResourceReference(Border.BackgroundProperty, "DeskCard");
        listCard.SetResourceReference(Border.BorderBrushProperty, "DeskStroke");
        if (rowActions != null && rowActions.Count > 0) {
            WrapPanel recordCommands = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            foreach (var command in rowActions) {
                // The click checks the current selection and canRunAction again before running the
                // command with the row's record.
                Button button = Action(command.Key, command.Key, async () => { if (table.SelectedItem is Row row && CanRun(command.Key, row)) await command.Value(row.Record); });
                recordCommands.Children.Add(button); recordActions.Add(button, command.Key);
            }
            Children.Add(recordCommands);
        }
        Children.Add(listCard);
        footer = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = true };
        StackPanel paging = new StackPanel { Orientation = Orientation.Horizontal };
        // Previous never goes below 0. Next may overshoot, but Render then clamps Offset back to
        // the last page.
        previous = Action("previousPage", "previousPage", () => { Offset = Math.Max(0, Offset - pageSize); Render(); return Task.CompletedTask; });
        next = Action("nextPage", "nextPage", () => { Offset += pageSize; Render(); return Task.CompletedTask; });
        paging.Children.Add(previous); paging.Children.Add(next); DockPanel.SetDock(paging, Dock.Right); footer.Children.Add(paging);
        pageSummary = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 6, 0) };
        pageSummary.SetResourceReference(TextBlock.ForegroundProperty, "DeskMuted");
        // Filtering and pagination must be populated for screen readers, not only
        // merely visible to sighted users.
        AutomationProperties.SetLiveSetting(pageSummary, AutomationLiveSetting.Polite);
        footer.Children.Add(pageSummary); Children.Add(footer);
        // Any new search or filter choice starts again at the first page.
        search.TextChanged += (_, __) => { Offset = 0; Render(); };
        if (filter != null) filter.SelectionChanged += (_, __) => { Offset = 0; Render(); };
        search.PreviewKeyDown += (_, e) => {
            // Down arrow selects the first visible row, makes its first cell current and moves
            // focus into the grid. It does nothing when the page is empty.
            if (e.Key != Key.Down || table.Items.Count == 0) return;
            table.SelectedIndex = 0;
            DataGridColumn column = table.Columns[0];
            table.CurrentCell = new DataGridCellInfo(table.SelectedItem, column);
            table.Focus();
            e.Handled = true;
        };
        search.TextChanged += (_, __) => hint.Visibility = Search.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Sets the starting state, because the query text was assigned before the TextChanged
        // handler existed.
        hint.Visibility = Search.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        Render();
    }

    /// <summary>
    /// Limits the grid's MaxHeight so the grid and the paging footer fit within the first screen of
    /// the scrolled content. It is recomputed on each layout pass while the panel is loaded.
    /// </summary>
    public void FitTableToViewport(ScrollViewer viewport) {
        var fit = new EventHandler((_, __) => {
            if (viewport.ViewportHeight <= 0 || !table.IsLoaded) return;
            // Adding VerticalOffset turns the grid's visible position into its position in the
            // content, so scrolling does not change the result.
            double tableTop = table.TranslatePoint(new Point(0, 0), viewport).Y + viewport.VerticalOffset;
            double pagingGap = footer.ActualHeight + footer.Margin.Top + 24;
            // Example: viewport 800, grid top 300, footer height 37 plus margin 12 plus 24 gives
            // floor(800 − 300 − 73) = 427. The value is kept between MinHeight and 462.
            double fitted = Math.Min(462, Math.Max(table.MinHeight,
                Math.Floor(viewport.ViewportHeight - tableTop - pagingGap)));
            // Assigning only on change matters: a new MaxHeight causes another layout pass and
            // another LayoutUpdated, and an unchanged value ends that cycle.
            if (table.MaxHeight != fitted) table.MaxHeight = fitted;
        });
        // Runs once as soon as the panel loads, then on each layout pass until it is unloaded.
        Loaded += (_, __) => { LayoutUpdated += fit; fit(this, EventArgs.Empty); };
        Unloaded += (_, __) => LayoutUpdated -= fit;
    }

    /// <summary>
    /// Applies a changed filter without discarding the guarded product search.
    /// </summary>
    public void RefreshFilters() {
        // Goes back to the first page and re-runs all predicates against the current search text,
        // which stays as it is.
        Offset = 0;
        Render();
    }

    /// <summary>
    /// Minimum column widths for the customer list; keys not listed get 75.
    /// </summary>
    private static double CustomerColumnWidth(string key) {
        switch (key) {
        case "recordName": return 145;
        case "phone": return 98;
        case "customerDebtToday":
        case "customerDebtBalance":
        case "customerDebtLimit": return 96;
        default: return 75;
        }
    }

    /// <summary>
    /// Minimum column widths for the supplier list; keys not listed get 85.
    /// </summary>
    private static double SupplierColumnWidth(string key) {
        switch (key) {
        case "supplierAddress": return 150;
        case "recordName": return 150;
        case "contact": return 120;
        case "entityId": return 100;
        case "registeredAt": return 100;
        default: return 85;
        }
    }

    /// <summary>
    /// Minimum column widths for the stockIn list; keys not listed get 92.
    /// </summary>
    private static double StockInvoiceColumnWidth(string key) {
        switch (key) {
        case "supplier": return 120;
        case "supplierRef": return 157;
        case "stockPaymentStatus": return 112;
        case "stockRecordStatus": return 98;
        case "entityId": return 92;
        default: return 92;
        }
    }

    /// <summary>
    /// The button text and accessible name are the translated key, and name becomes the automation
    /// id. Primary buttons use the confirm colour with white text. A click awaits run.
    /// </summary>
    private Button Action(string name, string key, Func<Task> run, bool primary = false) {
        Button button = new Button { Content = translate(key), Margin = new Thickness(3), MinHeight = 37 };
        AutomationProperties.SetName(button, translate(key));
        AutomationProperties.SetAutomationId(button, name);
        if (primary) {
            button.SetResourceReference(Control.BackgroundProperty, "DeskConfirm");
            button.SetResourceReference(Control.BorderBrushProperty, "DeskConfirm");
            button.Foreground = Brushes.White;
        }
        button.Click += async (_, __) => await run();
        return button;
    }

    /// <summary>
    /// No row is editable when the list has no edit button. Otherwise canEditRow decides, and a
    /// null predicate allows every row; a null canRunAction likewise allows every command.
    /// </summary>
    private bool CanEdit(Row row) { return edit != null && (canEditRow?.Invoke(row.Record) ?? true); }
    private bool CanRun(string key, Row row) { return canRunAction == null || canRunAction(key, row.Record); }

    /// <summary>Disables row commands until a genuine row is selected.</summary>
    private void UpdateSelection() {
        Row row = table.SelectedItem as Row;
        if (edit != null) edit.IsEnabled = row != null && CanEdit(row);
        // Each command is checked on its own, so one row can enable some commands and not others.
        foreach (var command in recordActions) command.Key.IsEnabled = row != null && CanRun(command.Value, row);
    }

    private void Render() {
        string term = Search.Trim();
        string key = FilterKey;
        // Filters run in order: the dropdown choice, then rowFilter, then the search term. An
        // empty trimmed term matches every row.
        IEnumerable<Row> matchingRows = key == null ? rows : rows.Where(row => filters[key](row.Record));
        var filtered = matchingRows.Where(row => (rowFilter?.Invoke(row.Record) ?? true) &&
                (term.Length == 0 || (matches?.Invoke(row, term) ?? row.Cells.Any(value =>
                    (value ?? "").IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0)))).ToList();
        if (sortColumn >= 0)
            filtered = (sortDirection == ListSortDirection.Ascending
                ? filtered.OrderBy(row => row.Cells[sortColumn], StringComparer.CurrentCulture)
                : filtered.OrderByDescending(row => row.Cells[sortColumn], StringComparer.CurrentCulture)).ToList();
        // Clamps Offset to the start of the last page. With 45 matches and pageSize 20, (44 / 20)
        // * 20 = 40. With 0 matches, integer division gives (−1 / 20) = 0, so Offset becomes 0.
        Offset = Math.Min(Offset, Math.Max(0, ((filtered.Count - 1) / pageSize) * pageSize));
        table.ItemsSource = filtered.Skip(Offset).Take(pageSize).ToList();
        if (sortColumn >= 0) table.Columns[sortColumn].SortDirection = sortDirection;
        // Clearing the selection lets UpdateSelection disable edit and row commands until a row on
        // the new page is picked.
        table.SelectedIndex = -1;
        UpdateSelection();
        previous.IsEnabled = Offset > 0; next.IsEnabled = Offset + pageSize < filtered.Count;
        empty.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Uses emptyKey when the list itself has no records, and the no-match text when records
        // exist but none passed filtering.
        empty.Text = translate(rows.Count == 0 ? emptyKey : "catalogNoMatch");
        // Example: Offset 40, pageSize 20 and 45 matches give the range 41 to 45 of 45.
        pageSummary.Text = filtered.Count == 0 ? string.Format(translate("catalogCount"), 0) :
            string.Format(translate("catalogRange"), Offset + 1, Math.Min(Offset + pageSize, filtered.Count), filtered.Count);
        // matchSummary gets every filtered row, not just the current page.
        if (matchSummary != null) pageSummary.Text += "    ·    " + matchSummary(filtered);
    }

    /// <summary>
    /// Pairs the record given to open and to row commands with the display strings that the columns
    /// bind to by index.
    /// </summary>
    internal sealed class Row {
        public Row(JObject record, params string[] cells) { Record = record; Cells = cells; }
        public JObject Record { get; }
        public string[] Cells { get; }
    }
}
