/*
 * The look of the WinForms list pages (ClassicCatalog): page colours, flat buttons, and the layout of
 * the blue header and the search bar above the grid.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RenteRo;

internal static class ListPageDesign
{
    public static readonly Color Canvas = Color.FromArgb(244, 246, 251);
    public static readonly Color Card = Color.White;
    public static readonly Color Muted = Color.FromArgb(107, 115, 144);
    static readonly Color Brand = Color.FromArgb(0, 88, 184);
    static readonly Color Stroke = Color.FromArgb(226, 230, 240);

    /// <summary>A flat button: filled with the brand colour when primary, else outlined on white.</summary>
    public static void Button(Button button, bool primary)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.Font = new Font("Segoe UI", 10, primary ? FontStyle.Bold : FontStyle.Regular);
        button.BackColor = primary ? Brand : Card;
        button.ForeColor = primary ? Color.White : Brand;
        button.FlatAppearance.BorderColor = primary ? Brand : Stroke;
        button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(0, 72, 150) : Color.FromArgb(235, 243, 255);
        button.Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Lays out the header (back button, title and shop name on the brand colour) and the tool bar
    /// (search box with its placeholder, refresh, add and edit), and styles the grid.
    /// </summary>
    public static void Catalog(Panel header, Label heading, Panel tools, TextBox filter, Button refresh, Button add, Button edit, DataGridView table, string placeholder, string shop)
    {
        header.BackColor = Brand;
        heading.Location = new Point(145, 12);
        var shopName = new Label { Text = shop ?? "", ForeColor = Color.FromArgb(220, 232, 250), Font = new Font("Segoe UI", 10), AutoSize = true, Location = new Point(148, 52) };
        header.Controls.Add(shopName);
        tools.Height = 58; tools.BackColor = Card; tools.Padding = new Padding(16, 12, 16, 10);
        filter.Dock = DockStyle.Fill; filter.Font = new Font("Segoe UI", 11); filter.AccessibleName = placeholder;
        SetPlaceholder(filter, placeholder);
        foreach (var button in new[] { edit, add, refresh })
        {
            button.Dock = DockStyle.Right; button.Width = 130; button.Margin = new Padding(8, 0, 0, 0);
            Button(button, button == add);
            tools.Controls.Add(button);
        }
        tools.Controls.Add(filter);
        table.BackgroundColor = Card; table.BorderStyle = BorderStyle.None; table.GridColor = Stroke;
        table.EnableHeadersVisualStyles = false; table.ColumnHeadersDefaultCellStyle.BackColor = Canvas;
        table.ColumnHeadersDefaultCellStyle.ForeColor = Muted; table.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 10, FontStyle.Bold);
        table.DefaultCellStyle.Font = new Font("Segoe UI", 10); table.DefaultCellStyle.SelectionBackColor = Color.FromArgb(220, 232, 250);
        table.DefaultCellStyle.SelectionForeColor = Color.Black; table.RowTemplate.Height = 32;
    }

    // EM_SETCUEBANNER shows grey hint text in an empty TextBox.
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern System.IntPtr SendMessage(System.IntPtr window, int message, System.IntPtr wParam, string lParam);

    static void SetPlaceholder(TextBox box, string text)
    {
        box.HandleCreated += delegate { SendMessage(box.Handle, 0x1501, (System.IntPtr)1, text); };
    }
}
