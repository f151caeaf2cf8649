/*
 * Builds several staff screens on this window: a supplier stock invoice detail page with its void
 * and reactivate toggle, the dashboard and its action dispatch, the checkout column layout, the
 * store selection and invitation page, tray hiding, and the F11 and Escape shortcuts. Page
 * builders share the formColumn field: SettingsCard and BuildCheckoutColumns point it at the panel
 * they create, and callers reset it to null once a card is done. Actions that follow a modal
 * dialog check permissions and the open register again afterwards, because either can change while
 * the dialog is open.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace RenteRo.External;

public partial class StaffPortal : Window
{
    /// <summary>
    /// Shows one stock invoice with its totals, product lines, payments and returns, then offers
    /// only the actions its state allows. Editing and voiding need an invoice with no related
    /// payments or returns, and reactivation also needs stockInvoicesSupported.
    /// </summary>
    private void StockInvoiceDetails(JObject view, Action back)
    {
        RequirePermission("stockView");
        // Prefers the stored record with the same Id so the page shows the register's current
        // state, and falls back to the passed view when the register has no such row.
        JObject invoice = register.Records("stockIn").FirstOrDefault(row => Id(row) == Id(view)) ?? view;
        JObject body = Body(invoice);
        var related = StockActivity(invoice);
        var totals = new StockTotals(invoice, related);
        DeskPage("stockDetails", back);
        formColumn = SettingsCard(); Caption(() => (string)body["reference"] + " · " + (string)body["partyName"], true);
        Caption(() => T("invoiceDate") + " · " + StockDate(invoice, "invoiceDate").ToString("d", DisplayCulture) + "     " + T("stockReceivedDate") + " · " + StockDate(invoice, "receivedDate").ToString("d", DisplayCulture));
        Caption(() => T("stockRecordStatus") + " · " + T(StockVoid(invoice) ? "inactiveRecord" : "customerActive"));
        string[] keys = { "stockGross", "stockReturned", "stockNet", "stockPaid", "balance" };
        // Zip pairs each label with the amount in the same position and stops at the shorter
        // sequence, so labels beyond the amounts StockTotals returns are dropped.
        Caption(() => string.Join("     ", keys.Zip(totals.Amounts(), (key, amount) => T(key) + " " + amount)), true);
        if (!string.IsNullOrWhiteSpace((string)body["note"])) Caption(() => (string)body["note"]);
        formColumn = null;
        var products = SettingsCard(); formColumn = products; Caption(() => T("product"), true);
        // Quantities are stored as whole thousandths: a stored 2500 is shown as "2.5" and 1000 as
        // "1", because "0.###" drops trailing zeros.
        StockTable(products, new[] { "product", "barcode", "quantity", "unitCost", "amount" }, body["lines"].Select(line => new[] { (string)line["name"], (string)line["barcode"] ?? "—",
            ((decimal)(long)line["qty"] / 1000M).ToString("0.###"), StockUnitCost(line), Rm(StockLineTotal(line)) }));
        formColumn = null;
        var payments = SettingsCard(); formColumn = payments; Caption(() => T("supplierPayment"), true);
        var paymentRows = related.Where(row => (string)row["kind"] == "supplierPayment").Select(row => new[] { StockDate(row, "paymentDate").ToString("d", DisplayCulture),
            T((string)Body(row)["method"]), Rm((long)Body(row)["total"]), (string)Body(row)["note"] ?? "" }).ToList();
        // A payment made when the invoice was created is kept on the invoice rather than as a
        // related row, so it is appended here with the invoice date, using initialMethod and
        // falling back to method.
        if (InitialStockPaid(invoice) > 0) paymentRows.Add(new[] { StockDate(invoice, "invoiceDate").ToString("d", DisplayCulture), T((string)body["initialMethod"] ?? (string)body["method"]), Rm(InitialStockPaid(invoice)), "" });
        StockTable(payments, new[] { "invoiceDate", "paymentMethod", "amount", "customerPaymentNote" }, paymentRows);
        formColumn = null;
        var returns = SettingsCard(); formColumn = returns; Caption(() => T("stockReturn"), true);
        StockTable(returns, new[] { "entityId", "invoiceDate", "amount", "customerPaymentNote" }, related.Where(row => (string)row["kind"] == "stockReturn").Select(row => new[] {
            Id(row), CustomerLedger.Time(row).ToString("g", DisplayCulture), Rm((long)Body(row)["total"]), (string)Body(row)["note"] ?? "" }));
        formColumn = null;
        // Printing is offered for voided and active invoices alike.
        Nav("print58", () => PrintReceipts(new[] { ReceiptText(invoice) }, true, "receipt")); Nav("printA4", () => PrintReceipts(new[] { ReceiptText(invoice) }, false, "receipt"));
        if (!StockVoid(invoice))
        {
            if (totals.Due > 0 && CanOperate("stockPay")) Nav("stockAddPayment", () => PayInvoice(invoice, back));
            if (CanOperate("stockReturn")) Nav("stockReturn", () => StockReturnEditor(invoice, back));
            if (related.Count == 0 && CanOperate("stockEdit"))
            {
                Nav("editInvoice", () => StockInvoiceEditor(invoice, back));
                Nav("voidInvoice", () => ToggleStockInvoice(invoice, back));
            }
        }
        else if (stockInvoicesSupported && related.Count == 0 && CanOperate("stockEdit"))
            Nav("stockReactivate", () => ToggleStockInvoice(invoice, back));
    }

    /// <summary>
    /// Flips the invoice's voided flag after confirmation. The permission and activity checks run
    /// again after the dialog, so a change made while it was open still blocks the toggle.
    /// </summary>
    private void ToggleStockInvoice(JObject invoice, Action back)
    {
        RequirePermission("stockEdit");
        CurrentStockInvoice(invoice);
        bool voided = StockVoid(invoice);
        // Any related activity locks both directions, and a voided invoice also stays locked when
        // stockInvoicesSupported is false.
        if (HasStockActivity(invoice) || voided && !stockInvoicesSupported) throw new PortalError("invoiceLocked");
        if (!ConfirmAction(voided ? "stockReactivate" : "voidInvoice", voided ? "stockConfirmActivate" : "confirmVoid", voided ? "stockReactivate" : "deactivate", "cancel", "stockIn", !voided)) return;
        RequirePermission("stockEdit"); CurrentStockInvoice(invoice);
        if (HasStockActivity(invoice)) throw new PortalError("invoiceLocked");
        // A clone of the body is edited, so the current invoice object is left unchanged and is
        // passed to Save together with the new body.
        var next = (JObject)Body(invoice).DeepClone(); next["voided"] = !voided; register.Save("stockIn", next, invoice);
        back();
    }

    /// <summary>
    /// Hides the window behind a notification area icon. The null check keeps a second icon from
    /// being created while one is already shown.
    /// </summary>
    private void MinimizeToTray()
    {
        if (trayIcon != null) return;
        var icon = new System.Windows.Forms.NotifyIcon { Icon = System.Drawing.Icon.ExtractAssociatedIcon(typeof(StaffPortal).Assembly.Location), Text = "JALROLIA × RenteRo" };
        // The click only queues RestoreFromTray on the WPF dispatcher rather than running it
        // inside the Windows Forms event.
        icon.MouseClick += (_, _) => Dispatcher.InvokeAsync(RestoreFromTray);
        icon.Visible = true; trayIcon = icon; Hide();
    }
    private void RestoreFromTray()
    {
        if (trayIcon == null) return;
        // The icon image is captured before the NotifyIcon is disposed so it can be released too,
        // and Visible is cleared first so the entry leaves the notification area.
        var icon = trayIcon.Icon; trayIcon.Visible = false; trayIcon.Dispose(); trayIcon = null; icon?.Dispose();
        // The window is shown again only if it has not been closed and is still loaded.
        if (!closed && IsLoaded) { Show(); Activate(); }
    }
    private void CloseClassicView()
    {
        var host = ClassicHost.Child; if (host == null) return;
        // The catalog reference and host child are cleared before the control is disposed, so
        // nothing keeps pointing at a disposed control.
        classicCatalog = null; ClassicHost.Child = null; ClassicHost.Visibility = Visibility.Collapsed;
        if (!host.IsDisposed) host.Dispose();
    }

    /// <summary>
    /// Handles F11 and Escape only when no modifier is held and nothing earlier handled the key.
    /// Escape does the first applicable step in order: swallow repeats, leave an open dialog alone,
    /// close an open dropdown, skip during mouse capture, click the page back button, step back in
    /// the classic catalog, then leave fullscreen.
    /// </summary>
    protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        if (e.Handled || Keyboard.Modifiers != ModifierKeys.None) return;
        if (e.Key == Key.F11)
        {
            if (DialogScrim.Visibility == Visibility.Visible || Mouse.Captured != null) return;
            // Holding F11 marks the repeats as handled without toggling, so one press changes
            // fullscreen only once.
            e.Handled = true; if (!e.IsRepeat) SetFullscreen(!fullscreen); return;
        }
        if (e.Key != Key.Escape) return;
        if (e.IsRepeat) { e.Handled = true; return; }
        if (DialogScrim.Visibility == Visibility.Visible) return;
        if (CloseKeyboardPopup(this)) { e.Handled = true; return; }
        if (Mouse.Captured != null) return;
        if (pageBackButton?.IsVisible == true && pageBackButton.IsEnabled)
        {
            e.Handled = true; pageBackButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); return;
        }
        if (classicCatalog != null && ClassicHost.IsVisible) { e.Handled = true; classicCatalog.GoBack(); return; }
        if (fullscreen) { e.Handled = true; SetFullscreen(false); }
    }
    private void HideDashboard()
    {
        if (dashboard == null) return;
        // The current section is remembered so the next Dashboard call reopens the same section.
        dashboardSection = dashboard.Section;
        DashboardHost.Visibility = Visibility.Collapsed; DashboardHost.Content = null; Scroll.Visibility = Visibility.Visible; dashboard = null;
    }
    private void Dashboard()
    {
        Page(dashboardSection, false, null, false, false);
        // The display name falls back to signedInEmail when the username field is blank, and the
        // printer setter saves only while the deviceSettings permission is held.
        dashboard = new RegisterDashboard((string)shop["store_name"], registerRole, PortalText.Position(registerRole, registerJobTitle, language), CanOperate,
            string.IsNullOrWhiteSpace(UsernameValue.Text) ? signedInEmail : UsernameValue.Text, pendingOffers, register != null, dashboardSection, T,
            key => RunAction(() => DashboardAction(key)), () => ReadSetting("RegisterPrinter"), name => { if (CanOperate("deviceSettings")) SaveSetting("RegisterPrinter", name); }, language, SetLanguage,
            ReadSetting(ThemeSetting), SetTheme);
        dashboard.ApplyPalette(darkPalette); DashboardHost.Content = dashboard; Scroll.Visibility = Visibility.Collapsed; AccountHeader.Visibility = Visibility.Collapsed;
        DashboardHost.Visibility = Visibility.Visible; RefreshClassicStatus(); ShowStartupWindow();
    }
    private void RefreshClassicStatus()
    {
        // The classic catalog always gets a status string: empty when there is no statusKey.
        if (classicCatalog != null) classicCatalog.Status = statusKey == null ? "" : T(statusKey);
        if (dashboard == null) return;
        // The dashboard counts as ready only with an open register, sync online and no pending
        // status message.
        bool ready = register != null && !syncOffline && statusKey == null;
        // Status text takes the first that applies: register unavailable (with its reference if
        // known), the statusKey message, offline, then the pending and rejected queue counts.
        string status = register == null ? T("registerUnavailable") + (registerReference == null ? "" : " (" + registerReference + ")") : statusKey != null ? T(statusKey)
            : syncOffline ? T("syncOffline") : F("queueState", register.PendingCount, register.RejectedCount);
        dashboard.SetStatus(status, ready);
    }
    private async Task DashboardAction(string key)
    {
        // The section is saved before dispatch, and a key with a mapped permission must pass
        // RequirePermission first. Keys not listed in the switch do nothing.
        dashboardSection = dashboard.Section; string permission = RegisterDashboard.PermissionFor(key); if (permission != null) RequirePermission(permission);
        switch (key)
        {
            case "accountSettings": await AccountOptions(); break; case "logout": await SignOut(); break;
            // Refresh opens the register when none is open and otherwise syncs the open one.
            case "refresh": if (register == null) await OpenRegister(shop); else await SyncRegister(); break;
            case "toTray": MinimizeToTray(); break; case "toggleFullscreen": SetFullscreen(!fullscreen); break;
            case "cashiering": CashieringMenu(); break;
            case "product": case "customer": case "category": case "supplier": Catalog(key, "", 0); break;
            case "myKasih": MyKasihProducts("", 0); break; case "saleHistory": SalesInvoices(); break;
            case "quotations": Quotations(); break;
            case "stockIn": StockInvoices("", 0, null, null, "invoiceAll", "invoiceAll", false); break;
            case "stockBook": StockBook(); break;
            case "syncStatus": SyncStatus(); break; case "attendance": await Attendance(null, null, null); break;
            case "staffLoans": await StaffInformation(); break; case "devices": Devices(); break;
            case "settlement": Settlement(); break; case "profitLoss": await OpenProfitLoss(); break; case "store": EditStore(); break; case "loyaltySettings": LoyaltySettings(); break;
        }
    }
    /// <summary>
    /// Keeps the classic host at least 1024 by 530. Each side is reduced by a scrollbar's thickness
    /// when the other side is below its threshold. For example, at 1200 by 500 the width becomes
    /// 1200 minus the vertical scrollbar width, while the height stays at 530.
    /// </summary>
    private void SizeClassicView(object sender, SizeChangedEventArgs e)
    {
        ClassicHost.Width = Math.Max(1024, e.NewSize.Width - (e.NewSize.Height < 550 ? System.Windows.SystemParameters.VerticalScrollBarWidth : 0));
        ClassicHost.Height = Math.Max(530, e.NewSize.Height - (e.NewSize.Width < 1024 ? System.Windows.SystemParameters.HorizontalScrollBarHeight : 0));
    }
    /// <summary>
    /// Lays out the checkout as an entry column holding the scan bar beside, or above, a gradient
    /// side panel. The entry column becomes formColumn, and the side panel is returned for the
    /// caller to fill.
    /// </summary>
    private StackPanel BuildCheckoutColumns(bool wholesale, out WrapPanel scanBar)
    {
        AccountHeader.Visibility = Visibility.Collapsed;
        Card.MaxWidth = double.PositiveInfinity; Card.Margin = new Thickness(12); Card.Padding = new Thickness(16);
        var layout = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        layout.ColumnDefinitions.Add(new ColumnDefinition()); layout.ColumnDefinitions.Add(new ColumnDefinition());
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var entry = new StackPanel();
        scanBar = new WrapPanel { Margin = new Thickness(4, 8, 4, 2) };
        var scanSurface = new Border { Child = scanBar, CornerRadius = new CornerRadius(18), Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 0, 6) };
        scanSurface.SetResourceReference(Border.BackgroundProperty, "DeskCanvas");
        entry.Children.Add(scanSurface);
        var side = new StackPanel();
        var gradient = new Border { Padding = new Thickness(18, 14, 18, 18), Child = side, CornerRadius = new CornerRadius(22), Background = wholesale ? DeskPalette.BrandGradient() : AccentGradient() };
        // These implicit styles are scoped to the gradient border, so only text and buttons inside
        // the side panel turn white.
        gradient.Resources.Add(typeof(TextBlock), new Style(typeof(TextBlock)) { Setters = { new Setter(TextBlock.ForegroundProperty, Brushes.White), new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap) } });
        gradient.Resources.Add(typeof(Button), new Style(typeof(Button), (Style)FindResource("Pill")) { Setters =
            { new Setter(Control.BackgroundProperty, DeskPalette.Brush("#33FFFFFF")),
            new Setter(Control.ForegroundProperty, Brushes.White), new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left) } });
        layout.Children.Add(entry); layout.Children.Add(gradient);
        void columns(double width)
        {
            // At 1050 or wider the side panel sits in column 1, row 0. Narrower, it drops to row 1
            // under the entry column and column 1 collapses to zero width.
            bool beside = width >= 1050; Grid.SetColumn(entry, 0); Grid.SetColumn(gradient, beside ? 1 : 0); Grid.SetRow(gradient, beside ? 0 : 1);
            // The side column takes 34% of the width, clamped to 360–440. At 1200 that is 408; at
            // 1050, 357 rises to 360; at 1400, 476 falls to 440.
            layout.ColumnDefinitions[1].Width = beside ? new GridLength(Math.Max(360, Math.Min(440, width * 0.34))) : new GridLength(0);
            gradient.Margin = beside ? new Thickness(0, 0, 0, 12) : new Thickness(0, 10, 0, 12);
        }
        // The first layout uses the window width less 24, matching the card's 12-pixel margin on
        // each side, before any SizeChanged event arrives.
        columns(ActualWidth - 24);
        layout.SizeChanged += (_, width) => columns(width.NewSize.Width);
        Fields.Children.Add(layout); formColumn = entry; return side;
    }
    /// <summary>
    /// Builds a frozen diagonal blue gradient. The tones follow darkPalette as it stands at the
    /// moment of the call.
    /// </summary>
    private Brush AccentGradient()
    {
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        brush.GradientStops.Add(new GradientStop(DeskPalette.Tone(darkPalette ? "#0A84FF" : "#0077ED"), 0));
        brush.GradientStops.Add(new GradientStop(DeskPalette.Tone(darkPalette ? "#0059C1" : "#0058B8"), 1));
        brush.Freeze(); return brush;
    }
    private StackPanel ScanField(WrapPanel scanBar, double width)
    { var field = new StackPanel { Width = width, Margin = new Thickness(6, 0, 6, 8) }; scanBar.Children.Add(field); return field; }
    private ListView SaleLines()
    {
        var grid = new GridView(); var lines = new ListView { View = grid, MinHeight = 230, MaxHeight = 460 };
        var keys = new[] { "recordName", "linePrice", "lineQty", "lineTotal" }; var fields = new[] { "Name", "Price", "Quantity", "Amount" };
        for (int index = 0; index < keys.Length; index++)
        {
            // Each header is set through Bind so it is translated again when T's output changes.
            // Each row's value comes from the Name, Price, Quantity and Amount properties.
            var column = new GridViewColumn { DisplayMemberBinding = new Binding(fields[index]) }; string key = keys[index]; Bind(() => column.Header = T(key)); grid.Columns.Add(column);
        }
        lines.SizeChanged += (_, size) =>
        {
            // The ratios add up to 1 over the width less 24, which is never below 240. A 624-wide
            // list gives 600, split into columns of 252, 132, 90 and 126.
            if (!size.WidthChanged) return; double width = Math.Max(240, size.NewSize.Width - 24); double[] ratios = { .42, .22, .15, .21 };
            for (int index = 0; index < ratios.Length; index++) grid.Columns[index].Width = width * ratios[index];
        }; return lines;
    }
    private void CashieringMenu()
    {
        // The register is captured so a sale starts only if the same register is still open after
        // the modal choice.
        RegisterStorage openRegister = register;
        if (openRegister == null) return;
        var dialog = new DeskDialog(this, darkPalette, T("chooseCashierMode"), null, "cashiering", T("closeMode"), 520);
        dialog.AddChoice("retail", T("sale"), "cashiering", "accent"); dialog.AddChoice("wholesale", T("wholesaleSale"), "product", "info");
        // The window must still be open and the cashiering permission still held after the dialog
        // closes.
        if (ShowDeskDialog(dialog) && ReferenceEquals(register, openRegister) && !closed && CanOperate("cashiering")) SaleCart(dialog.Selection == "wholesale");
    }
    /// <summary>
    /// Adds a rounded card to destination, or to Fields when none is given, makes the card the
    /// current formColumn, and adds an optional bold section caption.
    /// </summary>
    private StackPanel SettingsCard(string section = null, Panel destination = null)
    {
        var card = new StackPanel();
        var surface = new Border { Child = card, CornerRadius = new CornerRadius(22), BorderThickness = new Thickness(1), Padding = new Thickness(24, 20, 24, 22), Margin = new Thickness(0, 16, 0, 0) };
        surface.SetResourceReference(Border.BackgroundProperty, "DeskCard"); surface.SetResourceReference(Border.BorderBrushProperty, "DeskStroke");
        (destination ?? Fields).Children.Add(surface); formColumn = card;
        if (section != null) Caption(() => T(section), true).Margin = new Thickness(0, 0, 0, 5);
        return card;
    }
    private Button SettingsAction(Panel destination, string key, Func<Task> run, bool primary = false, bool interrupt = false)
    {
        // ActionButton places its button in FormFields, so it is taken out here and put into
        // destination instead.
        var button = ActionButton(key, run, primary, false, interrupt); FormFields.Children.Remove(button); button.Margin = new Thickness(0, 7, 8, 0); destination.Children.Add(button); return button;
    }
    /// <summary>
    /// Builds the store page. The title and content depend on whether a store is active and whether
    /// the user belongs to any companies. The page lists the active store, other stores to switch
    /// to, pending invitations, and general actions.
    /// </summary>
    private void ShowAccountOptions(JObject overview, JToken active)
    {
        JArray companies = (JArray)overview["companies"]; JArray invitations = (JArray)overview["invitations"];
        DeskPage(active != null ? "accountSettings" : companies.Count > 0 ? "selectStore" : "joinStore", null);
        AccountHeader.Visibility = Visibility.Visible; Card.MaxWidth = 900;
        if (active != null)
        {
            var settings = SettingsCard();
            var header = new DockPanel { Margin = new Thickness(0, 1, 0, 10) };
            var mark = DeskParts.IconBadge("store", "accent", 46); mark.Margin = new Thickness(0, 0, 14, 0); header.Children.Add(mark);
            var identity = new StackPanel();
            identity.Children.Add(new TextBlock { Text = (string)active["store_name"], FontSize = 23, FontWeight = FontWeights.SemiBold });
            var role = new TextBlock { FontSize = 13, Margin = new Thickness(0, 3, 0, 0) }; role.SetResourceReference(TextBlock.ForegroundProperty, "DeskMuted");
            Bind(() => role.Text = PortalText.Position((string)active["position"], (string)active["job_title"], language)); identity.Children.Add(role);
            header.Children.Add(identity); settings.Children.Add(header);
            if (active.Value<string>("monthly_salary") != null) PayTerms(active);
            var actions = new WrapPanel(); settings.Children.Add(actions); SettingsAction(actions, "returnDashboard", () => Screen(Dashboard), true);
            // Only the CEO position gets the staff button, and it returns to this same page.
            if ((string)active["position"] == "CEO") SettingsAction(actions, "staff", () => Staff(active, () => ShowAccountOptions(overview, active)));
        }
        else if (companies.Count == 0)
        {
            SettingsCard(); Caption(() => T("homeGuide")).Margin = new Thickness(0);
        }
        // The active store is excluded. When active is null, every company is listed except one
        // whose id is also null.
        var usable = companies.Where(company => (string)company["id"] != (string)active?["id"]).ToList();
        if (usable.Count > 0)
        {
            SettingsCard(active != null ? "switchStore" : null);
            foreach (JToken company in usable)
            {
                var button = ActionButton("open", () => OpenRegister(company), false);
                button.HorizontalAlignment = HorizontalAlignment.Left;
                Bind(() => button.Content = (string)company["store_name"] + " · " + PortalText.Position((string)company["position"], (string)company["job_title"], language));
                if (company.Value<string>("monthly_salary") != null) PayTerms(company);
            }
        }
        for (int index = 0; index < invitations.Count; index++)
        {
            JToken offer = invitations[index];
            // Each invitation gets its own card, and only the first carries the section heading.
            var row = SettingsCard(index == 0 ? "storeInvites" : null);
            Caption(() => F("invitedBy", offer["store_name"]), true).Margin = new Thickness(0, 5, 0, 0);
            PayTerms(offer);
            var actions = new WrapPanel(); row.Children.Add(actions);
            SettingsAction(actions, "accept", () => Decide("accept", offer, Home), true);
            // Accepting always returns Home. Declining returns to the account options when a store
            // is active and otherwise goes Home.
            SettingsAction(actions, "decline", () => Decide("decline", offer, active == null ? Home : AccountOptions));
        }
        formColumn = null;
        var buttons = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) }; Fields.Children.Add(buttons);
        // New company is offered only to users who are not CEO of any company, and it is the
        // primary button when they belong to no company at all.
        if (!companies.Any(company => (string)company["position"] == "CEO")) SettingsAction(buttons, "newCompany", () => Screen(() => Company(null, () => ShowAccountOptions(overview, active))), companies.Count == 0);
        SettingsAction(buttons, "refresh", active == null ? Home : AccountOptions);
        SettingsAction(buttons, "logout", SignOut);
    }

}
