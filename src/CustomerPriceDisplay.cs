/*
 * The customer-facing price display of the till: a borderless window on a second monitor that shows
 * the store, the sale type, buyer and cashier, the cart lines, the MyKasih breakdown, the total and,
 * after a cash payment, the change. StaffPortal opens and closes it (ToggleCustomerDisplay) and fills
 * it on every cart redraw (UpdateDisplay). Colours follow the application's palette resources.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace RenteRo.External
{
    internal sealed class CustomerPriceDisplay : Window
    {
        /// <summary>
        /// One cart line as shown to the customer, already formatted.
        /// </summary>
        public sealed class Line
        {
            public string Name { get; set; }
            public string Quantity { get; set; }
            public string Price { get; set; }
            public string Amount { get; set; }
        }

        private readonly Window portal;
        private readonly TextBlock store = Label(30, true, "DeskInk");
        private readonly TextBlock mode = Label(18, true, "DeskAccent");
        private readonly TextBlock people = Label(16, false, "DeskMuted");
        private readonly TextBlock empty = Label(24, false, "DeskMuted");
        private readonly TextBlock breakdown = Label(16, false, "DeskMuted");
        private readonly TextBlock totalCaption = Label(20, true, "DeskMuted");
        private readonly TextBlock total = Label(64, true, "DeskInk");
        private readonly TextBlock change = Label(32, true, "DeskSuccess");
        private readonly GridView columns = new GridView();
        private readonly ListView list;

        public CustomerPriceDisplay(StaffPortal portal)
        {
            this.portal = portal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Language = portal.Language;
            SetResourceReference(BackgroundProperty, "DeskCanvas");
            foreach (string field in new[] { "Name", "Quantity", "Price", "Amount" })
                columns.Columns.Add(new GridViewColumn { DisplayMemberBinding = new Binding(field) });
            list = new ListView { View = columns, FontSize = 24, Focusable = false, BorderThickness = new Thickness(0) };
            list.SetResourceReference(BackgroundProperty, "DeskCard");
            list.SetResourceReference(ForegroundProperty, "DeskInk");
            list.SizeChanged += (_, e) =>
            {
                // The name takes half of the width, quantity, price and amount share the rest.
                double width = Math.Max(400, e.NewSize.Width - 40);
                double[] shares = { .5, .14, .18, .18 };
                for (int i = 0; i < shares.Length; i++) columns.Columns[i].Width = width * shares[i];
            };
            total.TextAlignment = totalCaption.TextAlignment = change.TextAlignment = TextAlignment.Right;
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            empty.VerticalAlignment = VerticalAlignment.Center;

            var header = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
            header.Children.Add(store);
            header.Children.Add(mode);
            header.Children.Add(people);
            var lines = new Grid();
            lines.Children.Add(list);
            lines.Children.Add(empty);
            var footer = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
            footer.Children.Add(breakdown);
            footer.Children.Add(totalCaption);
            footer.Children.Add(total);
            footer.Children.Add(change);
            var layout = new DockPanel { Margin = new Thickness(36) };
            DockPanel.SetDock(header, Dock.Top);
            DockPanel.SetDock(footer, Dock.Bottom);
            layout.Children.Add(header);
            layout.Children.Add(footer);
            layout.Children.Add(lines);
            Content = layout;
        }

        /// <summary>
        /// The store name in the header; the company page sets it when the store is renamed.
        /// </summary>
        public string StoreName
        {
            get { return store.Text; }
            set { store.Text = value ?? ""; }
        }

        /// <summary>
        /// Redraws the whole display. change is null until a cash sale is paid; an empty cart
        /// shows the waiting text, or the next-sale text once a sale has been paid.
        /// </summary>
        public void Update(bool wholesale, string store, string buyer, string cashier, Line[] lines, string breakdown,
            string total, string change, Func<string, string> T)
        {
            Title = T("saleDisplay");
            StoreName = store;
            mode.Text = T(wholesale ? "wholesaleSale" : "sale");
            people.Text = T("customer") + " · " + buyer + "     " + T("saleCashier") + " · " + cashier;
            string[] headers = { "productName", "saleDisplayQuantity", "linePrice", "lineTotal" };
            for (int i = 0; i < headers.Length; i++) columns.Columns[i].Header = T(headers[i]);
            list.ItemsSource = lines;
            list.Visibility = lines.Length == 0 ? Visibility.Hidden : Visibility.Visible;
            empty.Text = T(change != null ? "saleNewSale" : "saleDisplayWaiting");
            empty.Visibility = lines.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (lines.Length > 0) list.ScrollIntoView(lines.Last());
            this.breakdown.Text = breakdown;
            totalCaption.Text = T("saleTotal");
            this.total.Text = total;
            this.change.Text = change == null ? "" : T("changeDue") + " · " + change;
            this.change.Visibility = change == null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Shows the window full screen on the first monitor that is not the primary one. Returns
        /// false, leaving it hidden, when only one monitor is connected.
        /// </summary>
        public bool ShowOnSecondMonitor()
        {
            System.Windows.Forms.Screen second = System.Windows.Forms.Screen.AllScreens.FirstOrDefault(screen => !screen.Primary);
            if (second == null) return false;
            // Screen bounds are in device pixels, while Left and Top are in device-independent
            // units at the portal's scale.
            DpiScale dpi = VisualTreeHelper.GetDpi(portal);
            Left = second.Bounds.Left / dpi.DpiScaleX;
            Top = second.Bounds.Top / dpi.DpiScaleY;
            Width = second.Bounds.Width / dpi.DpiScaleX;
            Height = second.Bounds.Height / dpi.DpiScaleY;
            Show();
            // Maximizing after the window is on that monitor fills exactly that monitor.
            WindowState = WindowState.Maximized;
            return true;
        }

        private static TextBlock Label(double size, bool bold, string brush)
        {
            var text = new TextBlock { FontSize = size, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap };
            text.SetResourceReference(TextBlock.ForegroundProperty, brush);
            return text;
        }
    }
}
