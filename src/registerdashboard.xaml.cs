/*
 * Builds a register home screen: a toolbar of pill buttons, a row of section tabs, a grid of
 * permission-filtered tiles and an optional printer picker, all built in code inside a
 * XAML-defined layout. Every user action ends in one of the injected callbacks, mostly the async
 * activate callback, which receives the tool, tile or menu key. Text goes through the injected
 * translate function, and brushes are bound by resource key so palette changes reach them.
 * Switching tabs rebuilds both the tab row and the tiles from the current Section value. Toolbar
 * labels shrink or hide as the control's width changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace RenteRo.External
{
    public partial class RegisterDashboard : UserControl
    {
        /// <summary>
        /// Maps each tile key to the permission name passed to canOperate. AddTile indexes this
        /// table directly, so any tile key added to RenderSection needs an entry here or it throws
        /// KeyNotFoundException. Tab keys such as "settings" are not tiles and have no entry.
        /// </summary>
        private static readonly Dictionary<string, string> TilePermissions =
            new Dictionary<string, string>
            {
                ["cashiering"] = "cashiering",
                ["product"] = "productView",
                ["myKasih"] = "myKasihView",
                ["category"] = "categoryView",
                ["customer"] = "customerView",
                ["saleHistory"] = "invoiceView",
                ["quotations"] = "quotations",
                ["supplier"] = "supplierView",
                ["stockIn"] = "stockView",
                ["stockBook"] = "stockBookView",
                ["syncStatus"] = "syncView",
                ["attendance"] = "attendanceUse",
                ["staffLoans"] = "staffInfo",
                ["devices"] = "deviceSettings",
                ["store"] = "storeSettings",
                ["loyaltySettings"] = "loyaltyManage",
                ["settlement"] = "settlementView",
                ["profitLoss"] = "profitLossView",
                ["accountSettings"] = "accountSettingsView"
            };

        /// <summary>
        /// Stroke path markup in a 24 by 24 coordinate space, keyed by the same keys used for
        /// tiles, tabs, tools and menu items. Icon indexes this table directly, so every key passed
        /// to Icon must exist here.
        /// </summary>
        private static readonly Dictionary<string, string> Icons =
            new Dictionary<string, string>
            {
                ["cashiering"] = "M5 3 L8 5 12 3 16 5 19 3 V21 L16 19 12 21 8 19 5 21 Z M8.5 9 H15.5 M8.5 13 H15.5 M8.5 16 H12",
                ["product"] = "M3 7 L12 3 21 7 12 11 Z M3 7 V17 L12 21 21 17 V7 M12 11 V21 M7.5 5 L16.5 9",
                ["myKasih"] = "M12 20 L4.7 13 C0.4 8.5 6 3.1 10 6.6 L12 8.5 14 6.6 C18 3.1 23.6 8.5 19.3 13 Z M7 12 H10 L12 10 14 14 16 12 H19",
                ["category"] = "M3 7 Q3 5 5 5 H9 L12 8 H20 Q22 8 21.5 10.5 L20 18 Q19.7 20 17.8 20 H5 Q3 20 3 18 Z M4 11 H19",
                ["customer"] = "M11 7.5 A3.5 3.5 0 1 1 4 7.5 A3.5 3.5 0 1 1 11 7.5 M3 20 V18 Q3 14 8 14 Q13 14 13 18 V20 M15 4.6 Q19 4 19 8 Q19 11 16 11 M16 14 Q21 14 21 18 V19",
                ["saleHistory"] = "M6 3 H14 L19 8 V19 Q19 21 17 21 H7 Q5 21 5 19 V5 Q5 3 6 3 M14 3 V8 H19 M8 12 H16 M8 16 H14",
                ["quotations"] = "M6 3 H14 L19 8 V20 H6 Z M14 3 V8 H19 M9 12 H16 M9 16 H14",
                ["supplier"] = "M2.5 6 H14 V17 H2.5 Z M14 9 H18 L21.5 12.5 V17 H14 M8 17 A2 2 0 1 1 4 17 A2 2 0 1 1 8 17 M19 17 A2 2 0 1 1 15 17 A2 2 0 1 1 19 17",
                ["stockIn"] = "M4 11 L2 16 V20 H22 V16 L20 11 M2 16 H8 L10 18 H14 L16 16 H22 M12 3 V13 M8 9 L12 13 16 9",
                ["stockBook"] = "M12 6 Q9 3 3 4 V18 Q9 17 12 20 Q15 17 21 18 V4 Q15 3 12 6 V20 M6 8 L9 9 M15 9 L18 8",
                ["settings"] = "M4 6 H20 M4 12 H20 M4 18 H20 M8 4 V8 M15 10 V14 M10 16 V20",
                ["syncStatus"] = "M3 16 H7 L10 7 14 19 17 11 H21 M3 5 H6 M19 20 H21",
                ["attendance"] = "M5 6 H19 Q21 6 21 8 V19 H3 V8 Q3 6 5 6 M7 3 V8 M17 3 V8 M3 10 H21 M8 15 L11 17 16 13",
                ["staffLoans"] = "M3 6 H18 Q21 6 21 9 V19 H5 Q3 19 3 17 Z M3 6 L16 3 17 6 M21 11 H16 Q12 11 12 14 Q12 17 16 17 H21 M16 14 H17",
                ["devices"] = "M3 9 H21 V17 H17 M7 17 H3 V9 M7 9 V3 H17 V9 M7 14 H17 V21 H7 Z M17.5 12 H18.5",
                ["store"] = "M3 8 L5 3 H19 L21 8 Q21 13 17 11 Q15 13 12 11 Q9 13 7 11 Q3 13 3 8 Z M5 12 V20 H19 V12 M10 20 V15 H14 V20",
                ["loyaltySettings"] = "M12 2 L15 8 L22 9 L17 14 L18 21 L12 18 L6 21 L7 14 L2 9 L9 8 Z",
                ["settlement"] = "M4 6 H20 Q22 6 22 8 V18 H2 V8 Q2 6 4 6 M2 10 H22 M7 14 H11",
                ["profitLoss"] = "M4 19 H21 M5 16 V12 M10 16 V9 M15 16 V11 M20 16 V5 M4 9 L10 5 15 7 20 3",
                ["accountSettings"] = "M12 21 A9 9 0 1 1 12 3 A9 9 0 1 1 12 21 M15 9 A3 3 0 1 1 9 9 A3 3 0 1 1 15 9 M6 18 Q7 14 12 14 Q17 14 18 18",
                ["refresh"] = "M20.5 10 A8 8 0 1 0 19 17 M20.5 4 V10 H14.5",
                ["options"] = "M5 12 H6 M11.5 12 H12.5 M18 12 H19",
                ["toTray"] = "M3 16 V20 H21 V16 M12 3 V15 M8 11 L12 15 16 11",
                ["toggleFullscreen"] = "M3 9 V3 H9 M15 3 H21 V9 M21 15 V21 H15 M9 21 H3 V15",
                ["logout"] = "M10 3 H4 V21 H10 M9 12 H21 M17 8 L21 12 17 16",
                ["arrow"] = "M7 17 L17 7 M9 7 H17 V15",
                ["scan"] = "M3 8 V5 Q3 3 5 3 H8 M16 3 H19 Q21 3 21 5 V8 M21 16 V19 Q21 21 19 21 H16 M8 21 H5 Q3 21 3 19 V16 M7 12 H17",
                ["phone"] = "M8 2.5 H16 Q18 2.5 18 4.5 V19.5 Q18 21.5 16 21.5 H8 Q6 21.5 6 19.5 V4.5 Q6 2.5 8 2.5 M10.5 18.5 H13.5",
                ["clock"] = "M12 21 A9 9 0 1 1 12 3 A9 9 0 1 1 12 21 M12 7 V12 L15.5 14",
                ["calendar"] = "M5 6 H19 Q21 6 21 8 V19 Q21 21 19 21 H5 Q3 21 3 19 V8 Q3 6 5 6 M7.5 3 V8 M16.5 3 V8 M3 11 H21",
                ["staff"] = "M15.5 8 A3.5 3.5 0 1 1 8.5 8 A3.5 3.5 0 1 1 15.5 8 M5 20 Q5 14.5 12 14.5 Q19 14.5 19 20",
                ["clockIn"] = "M14 3 H18 Q20 3 20 5 V19 Q20 21 18 21 H14 M3 12 H14 M10 8 L14 12 10 16",
                ["clockOut"] = "M10 3 H6 Q4 3 4 5 V19 Q4 21 6 21 H10 M9 12 H21 M17 8 L21 12 17 16",
                ["breakStart"] = "M4 9 H16 V14 Q16 19 11 19 H9 Q4 19 4 14 Z M16 10.5 H17.5 Q20 10.5 20 13 Q20 15.5 17.5 15.5 H16 M8 3 Q7 4.5 8 6 M12 3 Q11 4.5 12 6",
                ["breakEnd"] = "M5 4 L19 12 5 20 Z",
                ["outsideStart"] = "M12 21 Q5 14.5 5 10 A7 7 0 1 1 19 10 Q19 14.5 12 21 M14.5 10 A2.5 2.5 0 1 1 9.5 10 A2.5 2.5 0 1 1 14.5 10",
                ["outsideEnd"] = "M3 8 L5 3 H19 L21 8 Q21 13 17 11 Q15 13 12 11 Q9 13 7 11 Q3 13 3 8 Z M5 12 V20 H19 V12 M10 20 V15 H14 V20",
                ["check"] = "M5 12.5 L10 17 19 7"
            };

        private readonly Func<string, string> translate;
        /// <summary>
        /// Receives the key of the pressed tile, tool or menu item. Tiles and the account tool both
        /// pass "accountSettings", so the receiver cannot tell them apart by key.
        /// </summary>
        private readonly Func<string, Task> activate;
        private readonly Func<string> savedPrinter;
        private readonly Action<string> savePrinter;
        /// <summary>
        /// When false, the refresh tool is labelled as a retry, and only the store, devices and
        /// accountSettings tiles stay enabled.
        /// </summary>
        private readonly bool ready;
        private readonly Func<string, bool> canOperate;
        private readonly Button account;
        private readonly Button options;
        /// <summary>
        /// Appended in brackets to the account settings tile label when greater than zero.
        /// </summary>
        private readonly int offerCount;
        private readonly string language;
        private readonly Action<string> changeLanguage;
        private readonly Action<string> changeTheme;
        /// <summary>
        /// The only mutable option field: a theme pick updates it, so the next options menu checks
        /// the new choice. The language field is fixed for the life of the control.
        /// </summary>
        private string theme;
        /// <summary>
        /// Selects which tiles RenderSection builds. Any value other than "supplier" or "settings"
        /// renders the customer tiles.
        /// </summary>
        public string Section { get; private set; }
        /// <summary>
        /// The supplier tab appears when at least one of its three tile permissions is granted.
        /// </summary>
        private bool HasSupplierSection =>
            canOperate("supplierView") || canOperate("stockView") || canOperate("stockBookView");

        /// <summary>
        /// Returns null for keys with no tile permission instead of throwing like the indexer used
        /// in AddTile.
        /// </summary>
        internal static string PermissionFor(string key) => TilePermissions.TryGetValue(key, out var p) ? p : null;

        public RegisterDashboard(string store, string role, string jobTitle, Func<string, bool> canOperate,
            string staff, int offers, bool ready, string section, Func<string, string> translate,
            Func<string, Task> activate, Func<string> savedPrinter, Action<string> savePrinter, string language,
            Action<string> changeLanguage, string theme = null, Action<string> changeTheme = null)
        {
            // Runs first so the named XAML elements used below exist.
            InitializeComponent();
            this.translate = translate;
            this.activate = activate;
            this.ready = ready;
            this.savedPrinter = savedPrinter;
            this.savePrinter = savePrinter;
            this.language = language;
            this.changeLanguage = changeLanguage;
            this.theme = theme ?? "system";
            this.changeTheme = changeTheme;
            offerCount = offers;
            // Must be assigned before Section is computed, because HasSupplierSection calls
            // canOperate.
            this.canOperate = canOperate;
            // A requested supplier section without any supplier permission falls back to customer,
            // so the user never lands on a section with no tab.
            Section = section == "supplier" && !HasSupplierSection ? "customer" : section;
            StoreLabel.Text = store;
            PrinterStatus.Text = translate("loadingPrinters");
            RoleLabel.Text = jobTitle;
            // Tools are appended in call order, so the toolbar reads refresh, account, options
            // from left to right.
            AddTool(ready ? "refresh" : "retryRegister", "refresh", () => activate("refresh"));
            // This is the only tool created with a label, so its content always has the icon and a
            // TextBlock that WidthChangedForToolbar reaches by index. Without a staff name the
            // translated account title is shown.
            account = AddTool("accountSettings", "accountSettings",
                () => activate("accountSettings"), string.IsNullOrWhiteSpace(staff) ? translate("accountSettings") : staff);
            account.Visibility = canOperate("accountSettingsView") ? Visibility.Visible : Visibility.Collapsed;
            // Created without a label, so the button shows only its icon, and its tooltip and
            // automation name carry the translated text.
            options = AddTool("dashboardOptions", "options", ShowOptions);
            PrinterIcon.Content = Icon("devices", null, 18, "DeskMuted");
            PrinterLabel.Text = translate("printer");
            AutomationProperties.SetName(Printers, PrinterLabel.Text);
            SavePrinter.Content = translate("savePrinter");
            // Saves the chosen entry's Name. For the default-printer entry that name is the empty
            // string, which FindPrinters later treats as no saved printer.
            SavePrinter.Click += (_, __) =>
            {
                if (Printers.SelectedItem is PrinterChoice choice && canOperate("deviceSettings"))
                {
                    savePrinter(choice.Name);
                    PrinterStatus.Text = translate("printerSaved");
                }
            };
            PrinterSettingsPanel.Visibility = canOperate("deviceSettings") ? Visibility.Visible : Visibility.Collapsed;
            // Printers are listed only for users who may change device settings. The search starts
            // after the control loads so construction never waits for the spooler.
            if (canOperate("deviceSettings")) Loaded += FindPrinters;
            // Keeps the decorative glows a fixed distance from the right edge: a 1000 wide hero
            // puts GlowC at 500, GlowA at 700 and GlowB at 830.
            Hero.SizeChanged += (_, e) =>
            {
                Canvas.SetLeft(GlowA, e.NewSize.Width - 300);
                Canvas.SetLeft(GlowB, e.NewSize.Width - 170);
                Canvas.SetLeft(GlowC, e.NewSize.Width - 500);
            };
            // Applies the width rules once now, because SizeChanged only reports later changes.
            WidthChangedForToolbar();
            SizeChanged += (_, e) => { if (e.WidthChanged) WidthChangedForToolbar(); };
            // Passes false so the first tile animation adds the extra 60 ms start delay.
            RenderSection(false);
        }

        /// <summary>
        /// Builds a pill button, adds it to the toolbar and returns it. With a label, the visible
        /// text is the label and the translated key becomes the tooltip. The automation name then
        /// joins both, as in "S · " plus the translated account title for staff text S.
        /// </summary>
        private Button AddTool(string key, string icon, Func<Task> run, string label = null)
        {
            var button = new Button { Style = (Style)FindResource("Pill"), Margin = new Thickness(6, 0, 0, 0) };
            var text = label ?? translate(key);
            AutomationProperties.SetName(button, label == null ? text : text + " · " + translate(key));
            button.ToolTip = label == null ? text : translate(key);
            button.Content = DotLabel(icon, label, null, "DeskInk");
            // Awaits the callback inside the async handler, so an exception from run surfaces on
            // the UI thread rather than being dropped with the task.
            button.Click += async (_, __) => await run();
            Tools.Children.Add(button);
            return button;
        }

        /// <summary>Keeps labels on roomy screens while still moving narrow windows to icons.</summary>
        private void WidthChangedForToolbar()
        {
            // An ActualWidth of 0 means layout has not run yet, so every rule treats that case as
            // wide. A 400 wide control is narrow, hides the brand name and keeps the account label
            // at a 105 maximum width.
            var narrow = ActualWidth > 0 && ActualWidth < 630;
            BrandName.Visibility = ActualWidth > 0 && ActualWidth < 425 ? Visibility.Collapsed : Visibility.Visible;
            // Child 0 is the icon Viewbox and child 1 is the label TextBlock, in the order
            // DotLabel adds them.
            var accountLabel = (TextBlock)((StackPanel)account.Content).Children[1];
            accountLabel.MaxWidth = narrow ? 105 : 200;
            accountLabel.Visibility = ActualWidth > 0 && ActualWidth < 390
                ? Visibility.Collapsed : Visibility.Visible;
            ((StackPanel)account.Content).Children[0].SetValue(FrameworkElement.MarginProperty,
                accountLabel.Visibility == Visibility.Visible ? new Thickness(0, 0, 7, 0) : new Thickness(0));
            // Narrow windows below 630 also shrink the store name from 36 to 26.
            StoreLabel.FontSize = narrow ? 26 : 36;
        }

        /// <summary>
        /// Builds a fresh menu on each opening, so check marks always reflect the current language
        /// and theme fields. It returns a completed task only to fit the Func&lt;Task&gt; that
        /// AddTool expects.
        /// </summary>
        private Task ShowOptions()
        {
            var menu = new ContextMenu { PlacementTarget = options, Placement = PlacementMode.Bottom };
            menu.SetResourceReference(Control.BackgroundProperty, "DeskCard");
            menu.SetResourceReference(Control.ForegroundProperty, "DeskInk");
            var languageMenu = new MenuItem { Header = translate("language") };
            // Each language item is checkable, but only the code equal to the constructor's
            // language starts checked.
            foreach (var code in PortalText.LanguageOptions)
            {
                var languageItem = new MenuItem
                {
                    Header = translate("language_" + code), IsCheckable = true, IsChecked = code == language
                };
                languageItem.Click += (_, __) => changeLanguage(code);
                languageMenu.Items.Add(languageItem);
            }
            menu.Items.Add(languageMenu);
            // Appearance: follow Windows, or keep light or dark.
            if (changeTheme != null)
            {
                var themeMenu = new MenuItem { Header = translate("theme") };
                foreach (var code in new[] { "system", "light", "dark" })
                {
                    var themeItem = new MenuItem { Header = translate(code), IsCheckable = true, IsChecked = code == theme };
                    // Records the pick before calling back, so the next opening checks it.
                    themeItem.Click += (_, __) => { theme = code; changeTheme(code); };
                    themeMenu.Items.Add(themeItem);
                }
                menu.Items.Add(themeMenu);
            }
            // Adds a menu item with an icon that sends its key to activate, in the same way as
            // tiles.
            void Item(string key)
            {
                var item = new MenuItem { Header = translate(key), Icon = Icon(key, null, 16, "DeskMuted") };
                item.SetResourceReference(Control.ForegroundProperty, "DeskInk");
                item.Click += async (_, __) => await activate(key);
                menu.Items.Add(item);
            }

            Item("toTray");
            Item("toggleFullscreen");
            // The separator keeps logout apart from the window actions above it.
            menu.Items.Add(new Separator());
            Item("logout");
            menu.IsOpen = true;
            return Task.CompletedTask;
        }

        // Three cells on wide workspaces, but two or one wide cells in narrow windows.
        private void ArrangeTiles(object sender, SizeChangedEventArgs e) =>
            Tiles.Columns = e.NewSize.Width < 450 ? 1 : e.NewSize.Width < 700 ? 2 : 3;

        /// <summary>
        /// Rebuilds tabs and tiles from scratch on each call. AddTile skips tiles the user may not
        /// open, so a section can show fewer tiles than listed here. The animate flag only shortens
        /// the start delay.
        /// </summary>
        private void RenderSection(bool animate)
        {
            Tabs.Children.Clear();
            AddTab("customer");
            if (HasSupplierSection) AddTab("supplier");
            AddTab("settings");
            Tiles.Children.Clear();
            switch (Section)
            {
                case "supplier":
                    AddTile("supplier", "#4F80FF", "#3F50DA");
                    AddTile("stockIn", "#16A58B", "#117B72");
                    AddTile("stockBook", "#FE985A", "#C4522E");
                    break;
                case "settings":
                    AddTile("syncStatus", "#6786FD", "#3857CC");
                    AddTile("attendance", "#19AC8D", "#087C67");
                    AddTile("staffLoans", "#B063E4", "#8235A8");
                    AddTile("devices", "#5372A9", "#344E7C");
                    AddTile("store", "#ED884F", "#BD4B26");
                    AddTile("loyaltySettings", "#DB68A6", "#A73383");
                    AddTile("settlement", "#50A859", "#24763D");
                    AddTile("profitLoss", "#31A685", "#167558");
                    AddTile("accountSettings", "#4B89E6", "#3855BA");
                    break;
                default:
                    AddTile("cashiering", "#8064F9", "#5036C7", true);
                    AddTile("product", "#578CFF", "#3255C9");
                    AddTile("myKasih", "#19AA8B", "#087B6D");
                    AddTile("category", "#EA8B4F", "#C1512D");
                    AddTile("customer", "#DB68A6", "#A73383");
                    AddTile("saleHistory", "#5487E6", "#3C5FAD");
                    AddTile("quotations", "#8B6CF1", "#6342C7");
                    break;
            }

            // With client-area animation turned off, tiles keep their default opacity and
            // position, because the fade setup below never runs.
            if (!SystemParameters.ClientAreaAnimation) return;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var i = 0;
            foreach (UIElement child in Tiles.Children)
            {
                // Tiles start one after another, 28 ms apart. The third tile (i = 2) waits 56 ms
                // after a tab switch and 116 ms on first render.
                var delay = TimeSpan.FromMilliseconds((animate ? 0 : 60) + 28 * i++);
                const double duration = 300;
                var lift = new TranslateTransform(0, 12);
                // Each tile fades from 0 to 1 and rises 12 pixels over 300 ms with a cubic
                // ease-out.
                child.RenderTransform = lift;
                child.Opacity = 0;
                child.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(duration))) { BeginTime = delay, EasingFunction = ease });
                lift.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(12, 0, new Duration(TimeSpan.FromMilliseconds(duration))) { BeginTime = delay, EasingFunction = ease });
            }
        }

        /// <summary>
        /// Builds one tab. The active tab gets the card background, a soft shadow and ink text,
        /// while the others are transparent with muted text.
        /// </summary>
        private void AddTab(string key)
        {
            bool active = Section == key;
            var label = translate(key);
            var button = new Button
            {
                Style = (Style)FindResource("Pill"),
                Content = DotLabel(key, label, null, active ? "DeskInk" : "DeskMuted"),
                Padding = new Thickness(16, 7, 16, 7), MinHeight = 36,
                Margin = new Thickness(1, 0, 1, 0)
            };
            if (active)
            {
                button.SetResourceReference(Control.BackgroundProperty, "DeskCard");
                button.Effect = new DropShadowEffect
                { BlurRadius = 8, ShadowDepth = 1, Direction = 270, Opacity = .12, Color = Colors.Black };
            }
            else button.Background = Brushes.Transparent;
            AutomationProperties.SetName(button, label);
            // Screen readers hear an "active" status only on the current tab. The others get an
            // empty status.
            AutomationProperties.SetItemStatus(button, active ? translate("activeTab") : "");
            button.Click += (_, __) =>
            {
                // Clicking the active tab does nothing, so it neither rebuilds nor replays the
                // animation.
                if (Section == key) return;
                Section = key;
                RenderSection(true);
                // The clicked button was cleared by RenderSection, so focus moves to the rebuilt
                // tab found by its automation name. This keeps keyboard focus on the tab row.
                Tabs.Children.Cast<Button>().First(tab => AutomationProperties.GetName(tab) == label).Focus();
            };
            Tabs.Children.Add(button);
        }

        /// <summary>
        /// Adds nothing when canOperate denies the tile's permission. Otherwise it builds a tile
        /// with a gradient icon badge and a corner arrow in the top row and the wrapping label in
        /// the bottom row.
        /// </summary>
        private void AddTile(string key, string light, string dark, bool primary = false)
        {
            if (!canOperate(TilePermissions[key])) return;
            var label = translate(key);
            // With 3 offers the label becomes the translated title followed by " (3)".
            if (key == "accountSettings" && offerCount > 0) label += " (" + offerCount + ")";
            // Store, devices and account settings stay usable even when the register is not ready.
            // Every other tile is disabled until ready is true.
            var tile = new Button { Style = (Style)FindResource("Tile"), IsEnabled = ready || key == "store" || key == "devices" || key == "accountSettings" };
            AutomationProperties.SetName(tile, label);
            if (primary)
            {
                tile.SetResourceReference(Control.BackgroundProperty, "DeskPrimary");
                tile.SetResourceReference(Control.BorderBrushProperty, "DeskPrimaryStroke");
            }
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var badge = new Border
            {
                Width = 47, Height = 47, CornerRadius = new CornerRadius(15),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Background = new LinearGradientBrush(Tone(light), Tone(dark), 60),
                Child = Icon(key, Brushes.White, 24, "DeskInk")
            };
            grid.Children.Add(badge);
            var corner = Icon("arrow", null, 16, "DeskMuted");
            corner.HorizontalAlignment = HorizontalAlignment.Right;
            corner.VerticalAlignment = VerticalAlignment.Top;
            grid.Children.Add(corner);
            var text = new TextBlock
            {
                Text = label, FontSize = 17, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0)
            };
            Grid.SetRow(text, 1);
            grid.Children.Add(text);
            tile.Content = grid;
            tile.Click += async (_, __) => await activate(key);
            Tiles.Children.Add(tile);
        }

        /// <summary>
        /// Updates the detail text and the connection chip together. Brushes are bound by resource
        /// key so they follow later palette changes.
        /// </summary>
        public void SetStatus(string detail, bool online)
        {
            var label = translate(online ? "onlineState" : "offlineState");
            DetailLabel.Text = detail;
            ConnectionLabel.Text = label;
            ConnectionChip.SetResourceReference(Border.BackgroundProperty,
                online ? "DeskSuccessSoft" : "DeskWarningSoft");
            ConnectionDot.SetResourceReference(Shape.FillProperty, online ? "DeskSuccess" : "DeskWarning");
            ConnectionLabel.SetResourceReference(TextBlock.ForegroundProperty, online ? "DeskSuccess" : "DeskWarning");
        }

        /// <summary>
        /// Swaps the colours in this control's own resources. Brushes bound with
        /// SetResourceReference look up their key dynamically, so they follow the swap.
        /// </summary>
        public void ApplyPalette(bool dark) => DeskPalette.Apply(Resources, dark);

        // Printer enumeration may wait for Windows' spooler; keep the register screen already usable.
        private async void FindPrinters(object sender, RoutedEventArgs e)
        {
            // Unsubscribes before the first await so a later Loaded event, for example after the
            // control is re-added to a window, does not start a second search.
            Loaded -= FindPrinters;
            try
            {
                // Enumeration runs on a worker thread. The continuation returns to the UI thread
                // through WPF's synchronization context, so the controls below can be touched
                // directly.
                var installed = await Task.Run(() => System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().ToArray());
                // The control may have been unloaded while the spooler answered, in which case the
                // result is dropped.
                if (!IsLoaded) return;
                // Entry 0 is always the default printer with an empty name. It is the fallback
                // selection when nothing saved matches.
                var choices = new List<PrinterChoice> { new PrinterChoice("", translate("defaultPrinter")) };
                choices.AddRange(installed.Select(name => new PrinterChoice(name, name)));
                Printers.ItemsSource = choices;
                string saved = savedPrinter() ?? "";
                Printers.SelectedItem = choices.FirstOrDefault(choice => choice.Name == saved) ?? choices[0];
                // A saved printer that is no longer installed leaves the default selected and asks
                // the user to choose again. An empty saved name shows no message.
                PrinterStatus.Text = saved.Length > 0 && !choices.Any(choice => choice.Name == saved) ? translate("choosePrinter") : "";
                SavePrinter.IsEnabled = true;
            }
            catch (SystemException)
            {
                // Failures during enumeration or listing keep the save button in its earlier state
                // and only ask the user to choose.
                if (IsLoaded) PrinterStatus.Text = translate("choosePrinter");
            }
        }

        /// <summary>
        /// Pairs the stored printer name with its display text. ToString returns Label, so the list
        /// shows the label without an item template.
        /// </summary>
        private sealed class PrinterChoice
        {
            public PrinterChoice(string name, string label) { Name = name; Label = label; }
            public string Name { get; }
            public string Label { get; }
            public override string ToString() => Label;
        }

        private static Color Tone(string hex) => (Color)ColorConverter.ConvertFromString(hex);
        private static Brush Solid(string hex) => new SolidColorBrush(Tone(hex));

        /// <summary>
        /// Builds an icon with an optional ellipsis-trimmed label beside it. With no label only the
        /// icon is added, so the panel has one child instead of two. A non-null ink overrides the
        /// brush key for both parts.
        /// </summary>
        private static StackPanel DotLabel(string key, string label, Brush ink, string brushKey = "DeskInk")
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            var icon = Icon(key, ink, 17, brushKey);
            panel.Children.Add(icon);
            if (label != null)
            {
                icon.Margin = new Thickness(0, 0, 7, 0);
                var text = new TextBlock
                {
                    Text = label, VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 13
                };
                if (ink != null) text.Foreground = ink;
                else text.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
                panel.Children.Add(text);
            }
            return panel;
        }

        /// <summary>
        /// Draws the path on a 24 by 24 canvas, the coordinate space of the Icons table, and lets
        /// the Viewbox scale it. A size of 16 scales both the shape and its 1.65 stroke by 16/24.
        /// With a null ink the stroke comes from the brushKey resource, so it follows palette
        /// changes.
        /// </summary>
        internal static Viewbox Icon(string key, Brush ink, double size, string brushKey = "DeskInk")
        {
            var canvas = new Canvas { Width = 24, Height = 24 };
            var path = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(Icons[key]), Stroke = ink, StrokeThickness = 1.65,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round
            };
            if (ink == null) path.SetResourceReference(Shape.StrokeProperty, brushKey);
            canvas.Children.Add(path);
            return new Viewbox { Width = size, Height = size, Child = canvas };
        }
    }
}
