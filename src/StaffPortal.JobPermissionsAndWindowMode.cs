/*
 * Holds the job permission tables and runs the window-mode logic for the staff portal. (The old
 * sync page SyncMenu now sits, left out, in StaffPortal.SyncMenu.cs; SyncStatus is the sync
 * page.) The window code keeps a restored borderless window
 * inside its monitor's work area and caps how far it can maximise, using queued fits and a native
 * message hook. CatalogLookup is a type-ahead record picker; the remaining helpers build flow
 * tables, read form fields and map sync statuses.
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
        /// Top-level permission groups. The sections table below carries a different set of group
        /// names.
        /// </summary>
        static readonly string[] JobPermissions =
            { "sales", "catalog", "customers", "suppliers", "stock", "settlement", "customerPricing" };

        /// <summary>
        /// Each group name paired with the fine-grained permission keys that belong to it.
        /// </summary>
        static readonly (string Source, string[] Permissions)[] JobPermissionSections =
        {
            ("sales", new[] { "cashiering", "cashierPrice", "quotations", "invoiceView", "invoicePrint",
                "deliveryOrder", "invoiceRequest", "invoiceReturn" }),
            ("catalog", new[] { "productView", "productAdd", "productEdit", "categoryView", "categoryAdd",
                "categoryEdit", "myKasihView", "myKasihAdd", "myKasihEdit" }),
            ("customers", new[] { "customerView", "customerEdit", "customerDebtView", "customerDebtPay",
                "customerPricing" }),
            ("suppliers", new[] { "supplierView", "supplierEdit" }),
            ("stock", new[] { "stockView", "stockAdd", "stockEdit", "stockReturn", "stockPay", "stockBookView" }),
            ("settlement", new[] { "settlementView", "settlementClose" }),
            ("profitLoss", new[] { "profitLossView" }),
            ("settings", new[] { "syncView", "syncManage", "attendanceUse", "staffInfo", "deviceSettings",
                "storeSettings", "loyaltyManage", "accountSettingsView" })
        };

        /// <summary>
        /// Each key needs the permission it maps to, and chains are possible: customerDebtPay needs
        /// customerDebtView, which in turn needs customerView.
        /// </summary>
        static readonly Dictionary<string, string> JobPermissionDependencies = new Dictionary<string, string>
        {
            ["cashierPrice"] = "cashiering",
            ["invoicePrint"] = "invoiceView",
            ["deliveryOrder"] = "invoiceView",
            ["invoiceRequest"] = "invoiceView",
            ["invoiceReturn"] = "invoiceView",
            ["productAdd"] = "productView",
            ["productEdit"] = "productView",
            ["myKasihAdd"] = "myKasihView",
            ["myKasihEdit"] = "myKasihView",
            ["syncManage"] = "syncView",
            ["categoryAdd"] = "categoryView",
            ["categoryEdit"] = "categoryView",
            ["customerEdit"] = "customerView",
            ["customerDebtView"] = "customerView",
            ["customerDebtPay"] = "customerDebtView",
            ["customerPricing"] = "customerView",
            ["supplierEdit"] = "supplierView",
            ["stockAdd"] = "stockView",
            ["stockEdit"] = "stockView",
            ["stockReturn"] = "stockView",
            ["stockPay"] = "stockView",
            ["settlementClose"] = "settlementView"
        };

        /// <summary>
        /// Permission keys that make up the default set of views for a job.
        /// </summary>
        static readonly string[] DefaultJobViews =
        {
            "productView", "categoryView", "customerView", "invoiceView", "supplierView", "myKasihView",
            "syncView", "syncManage", "attendanceUse", "staffInfo", "deviceSettings", "accountSettingsView"
        };

        /// <summary>
        /// Payment method keys used for settlement.
        /// </summary>
        static readonly string[] SettlementMethods = { "cash", "qr", "transfer", "debt" };

        /// <summary>
        /// Reads the saved mode and applies it. It then hooks the native message loop once a handle
        /// exists and queues a work-area fit after load and after every state change.
        /// </summary>
        void InitializeWindowMode()
        {
            fullscreen = ReadSetting(WindowModeSetting) == "fullscreen";
            ApplyWindowMode();
            SourceInitialized += (_, __) => ((HwndSource)PresentationSource.FromVisual(this))
                .AddHook(WindowBoundsMessage);
            Loaded += (_, __) => QueueWorkAreaFit();
            StateChanged += (_, __) =>
            {
                UpdateWindowControls();
                QueueWorkAreaFit();
            };
        }

        void SetFullscreen(bool value)
        {
            // Setting the mode it already has does nothing: no reapply and no save.
            if (fullscreen == value)
            {
                return;
            }
            if (value)
            {
                // On entering fullscreen, the state to return to is remembered. Only Maximized is
                // kept; Normal or Minimized both become Normal.
                windowedState = WindowState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
            }
            fullscreen = value;
            ApplyWindowMode();
            SaveSetting(WindowModeSetting, fullscreen ? "fullscreen" : "borderless");
        }

        /// <summary>
        /// In fullscreen the custom bar and chrome are removed, resizing is disabled and the window
        /// is maximised. Otherwise the windowed chrome returns and the remembered state is
        /// restored.
        /// </summary>
        void ApplyWindowMode()
        {
            // Forcing Normal first means the final assignment below is a real state change, even
            // when the target is Maximized again.
            if (WindowState != WindowState.Normal)
            {
                WindowState = WindowState.Normal;
            }
            WindowBar.Visibility = fullscreen ? Visibility.Collapsed : Visibility.Visible;
            WindowChrome.SetWindowChrome(this, fullscreen ? null : windowedChrome);
            ResizeMode = fullscreen ? System.Windows.ResizeMode.NoResize : System.Windows.ResizeMode.CanResize;
            WindowState = fullscreen ? System.Windows.WindowState.Maximized : windowedState;
            UpdateWindowControls();
            QueueWorkAreaFit();
        }

        /// <summary>
        /// Does nothing in fullscreen, before load, or when not Normal. workAreaFitQueued collapses
        /// several requests into one dispatcher callback.
        /// </summary>
        void QueueWorkAreaFit()
        {
            if (fullscreen || workAreaFitQueued || !IsLoaded || WindowState != System.Windows.WindowState.Normal)
            {
                return;
            }
            workAreaFitQueued = true;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                // The flag is cleared first so that later requests can queue again. The conditions
                // are checked again because the window may have closed or changed state while
                // waiting.
                workAreaFitQueued = false;
                if (closed || fullscreen || WindowState != System.Windows.WindowState.Normal)
                {
                    return;
                }
                var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                MonitorInfo monitor;
                NativeRect window;
                if (!ReadMonitor(handle, out monitor) || !GetWindowRect(handle, out window))
                {
                    return;
                }
                var work = monitor.Work;
                // The window is shrunk to fit the work area, then moved back inside it. Example:
                // work area 0 to 1920 wide and window left 1500, width 800 gives width 800 and
                // left max(0, min(1500, 1120)) = 1120.
                var width = Math.Min(window.Right - window.Left, work.Right - work.Left);
                var height = Math.Min(window.Bottom - window.Top, work.Bottom - work.Top);
                var left = Math.Max(work.Left, Math.Min(window.Left, work.Right - width));
                var top = Math.Max(work.Top, Math.Min(window.Top, work.Bottom - height));
                // SetWindowPos is called only when the rectangle actually changes, which avoids
                // needless repositioning.
                if (left != window.Left || top != window.Top || left + width != window.Right
                    || top + height != window.Bottom)
                {
                    SetWindowPos(handle, IntPtr.Zero, left, top, width, height, 0x10 | 0x04);
                }
            }));
        }

        /// <summary>
        /// Hook for the window's native messages. It always returns zero and marks a message
        /// handled only after rewriting the MinMaxInfo.
        /// </summary>
        IntPtr WindowBoundsMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // In fullscreen the hook stays out of the way and leaves every message unhandled.
            if (fullscreen)
            {
                return IntPtr.Zero;
            }
            // WM_SETTINGCHANGE, WM_DISPLAYCHANGE and WM_EXITSIZEMOVE can change the work area
            // or leave the window outside it.
            if (message == 0x001A || message == 0x007E || message == 0x0232)
            {
                QueueWorkAreaFit();
            }
            MonitorInfo monitor;
            // For the message whose lParam points to a MinMaxInfo, the maximised rectangle becomes
            // the monitor's work area. MaxPosition is relative to the monitor bounds: a work area
            // starting at y 40 on a monitor starting at y 0 gives Y = 40.
            if (message == 0x0024 && ReadMonitor(hwnd, out monitor))
            {
                var bounds = System.Runtime.InteropServices.Marshal.PtrToStructure<MinMaxInfo>(lParam);
                bounds.MaxPosition = new NativePoint
                {
                    X = monitor.Work.Left - monitor.Bounds.Left,
                    Y = monitor.Work.Top - monitor.Bounds.Top
                };
                bounds.MaxSize = new NativePoint
                {
                    X = monitor.Work.Right - monitor.Work.Left,
                    Y = monitor.Work.Bottom - monitor.Work.Top
                };
                // Limiting MaxTrackSize to the same size also stops a manual resize from growing
                // past the work area.
                bounds.MaxTrackSize = bounds.MaxSize;
                System.Runtime.InteropServices.Marshal.StructureToPtr(bounds, lParam, false);
                handled = true;
            }
            return IntPtr.Zero;
        }

        static bool ReadMonitor(IntPtr hwnd, out MonitorInfo monitor)
        {
            // The size field is filled in before the native call, as GetMonitorInfo requires. A
            // zero handle returns false without any native call.
            monitor = new MonitorInfo { Size = System.Runtime.InteropServices.Marshal.SizeOf<MonitorInfo>() };
            return hwnd != IntPtr.Zero && GetMonitorInfo(MonitorFromWindow(hwnd, 2), ref monitor);
        }

        void UpdateWindowControls()
        {
            var maximized = WindowState == System.Windows.WindowState.Maximized;
            // The maximise button glyph switches between two icon characters depending on whether
            // the window is maximised.
            MaximizeControl.Content = maximized ? "\uE923" : "\uE922";
            DescribeControl(FullscreenControl, "toggleFullscreen", "F11");
            DescribeControl(MinimizeControl, "windowMinimize");
            DescribeControl(MaximizeControl, maximized ? "windowRestore" : "windowMaximize");
            DescribeControl(CloseControl, "windowClose");
        }

        void ToggleWindowFullscreen(object sender, RoutedEventArgs e)
        {
            SetFullscreen(!fullscreen);
        }

        void MinimizeWindow(object sender, RoutedEventArgs e)
        {
            WindowState = System.Windows.WindowState.Minimized;
        }

        void ToggleWindowMaximized(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == System.Windows.WindowState.Maximized
                ? System.Windows.WindowState.Normal : System.Windows.WindowState.Maximized;
        }

        void CloseAppWindow(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Writes two-column rows in a 3:2 width ratio into the flow document. Null texts become
        /// empty runs.
        /// </summary>
        static void AddPairTable(IEnumerable<(string, string)> rows, FlowDocument flow)
        {
            var table = new Table { CellSpacing = 0 };
            table.Columns.Add(new TableColumn { Width = new GridLength(3, GridUnitType.Star) });
            table.Columns.Add(new TableColumn { Width = new GridLength(2, GridUnitType.Star) });
            var group = new TableRowGroup();
            table.RowGroups.Add(group);
            foreach (var row in rows)
            {
                var tableRow = new TableRow();
                foreach (var text in new[] { row.Item1, row.Item2 })
                {
                    var paragraph = new Paragraph(new Run(text ?? "")) { Margin = new Thickness(0) };
                    tableRow.Cells.Add(new TableCell(paragraph)
                    {
                        Padding = new Thickness(5),
                        BorderThickness = new Thickness(0.5),
                        BorderBrush = Brushes.LightGray
                    });
                }
                group.Rows.Add(tableRow);
            }
            flow.Blocks.Add(table);
        }

        internal static void FocusField(TextBox field)
        {
            field.Focus();
            field.SelectAll();
        }

        /// <summary>
        /// Relies on Units throwing PortalError for bad input. The field is focused with its text
        /// selected before the error is rethrown, so the user can retype straight away.
        /// </summary>
        internal static long ParseField(TextBox field, int scale, long min, long max)
        {
            try
            {
                return Units(field.Text, scale, min, max);
            }
            catch (PortalError)
            {
                FocusField(field);
                throw;
            }
        }

        /// <summary>
        /// Header rows get a grey background. Each cell has only a bottom border, and null texts
        /// become empty runs.
        /// </summary>
        static void AddTableRow(IEnumerable<string> cells, bool header, TableRowGroup group)
        {
            var row = new TableRow();
            if (header)
            {
                row.Background = Brushes.Gainsboro;
            }
            foreach (var text in cells)
            {
                var paragraph = new Paragraph(new Run(text ?? "")) { Margin = new Thickness(0) };
                row.Cells.Add(new TableCell(paragraph)
                {
                    Padding = new Thickness(3),
                    BorderBrush = Brushes.LightGray,
                    BorderThickness = new Thickness(0, 0, 0, 1)
                });
            }
            group.Rows.Add(row);
        }

        /// <summary>
        /// A missing barcode yields "" rather than null.
        /// </summary>
        internal static string ProductBarcode(JObject row)
        {
            return ((string)Body(row)["barcode"] ?? "").Trim();
        }

        /// <summary>
        /// Returns "" for the first item or for no selection (index -1). Otherwise it returns the
        /// selected item's Tag.
        /// </summary>
        internal static string SelectedTag(ComboBox choice)
        {
            if (choice.SelectedIndex > 0)
            {
                return (string)((ComboBoxItem)choice.SelectedItem).Tag;
            }
            return "";
        }

        /// <summary>
        /// Handler registered elsewhere; it runs a scheduled sync each time it fires.
        /// </summary>
        private async void SyncStateChanged(object sender, EventArgs e)
        {
            await ScheduledSync();
        }

        private void QuoteTick(object sender, EventArgs e)
        {
            ScheduleExpiry();
        }

        private void NotificationTick(object sender, EventArgs e)
        {
            ScheduleExpiry();
        }

        /// <summary>
        /// Runs the card animation only when no dashboard exists.
        /// </summary>
        void AnimateCardButton(object sender, RoutedEventArgs e)
        {
            if (dashboard == null)
            {
                AnimateCard();
            }
        }

        private void ThemeSettingChanged(object sender, EventArgs e)
        {
            ApplyTheme();
        }

        /// <summary>
        /// The closed flag is read by any work-area fit still queued on the dispatcher. Shutdown
        /// stops the sync and the expiry timer, detaches the system preference handler, cancels any
        /// pending sign-in attempt and disposes the HTTP client.
        /// </summary>
        void WindowClosed(object sender, EventArgs e)
        {
            closed = true;
            StopRegister();
            expiryTimer.Stop();
            SystemEvents.UserPreferenceChanged -= SystemPreferenceChanged;
            SystemEvents.TimeChanged -= clockChanged;
            googleAttempt?.Cancel();
            http.Dispose();
        }

        /// <summary>
        /// Only the two exact status strings map to complete or pending. Anything else, including a
        /// missing status, counts as an error row.
        /// </summary>
        internal static string SyncRowStatus(JObject metadata)
        {
            if ((string)metadata["status"] == "saleSyncComplete")
            {
                return "syncRowComplete";
            }
            if ((string)metadata["status"] == "saleSyncPending")
            {
                return "syncRowPending";
            }
            return "syncRowError";
        }

        void DescribeControl(Button control, string key, string shortcut = null)
        {
            var text = T(key);
            // The tooltip appends the shortcut in parentheses, for example "text ( F11 )". The
            // accessible name never includes it.
            control.ToolTip = shortcut == null ? text : text + " ( " + shortcut + " )";
            AutomationProperties.SetName(control, text);
            if (shortcut != null)
            {
                AutomationProperties.SetAcceleratorKey(control, shortcut);
            }
        }

        private sealed partial class CatalogLookup
        {
            /// <summary>
            /// rows is the full list the picker searches. allowed narrows which rows barcode
            /// matching and SetAllowed accept.
            /// </summary>
            private readonly List<JObject> rows;
            private readonly TextBox search;
            private readonly ListBox results;
            private readonly bool barcode;
            private readonly Action<JObject> onPicked;
            /// <summary>
            /// While selecting is true, text changes don't reset Value or rerun the search.
            /// </summary>
            private bool selecting;

            public JObject Value { get; private set; }

            private Func<JObject, bool> allowed = _ => true;

            public StackPanel View { get; } = new StackPanel();

            public CatalogLookup(List<JObject> rows, string selected, bool barcode, string label,
                Action<JObject> onPicked = null)
            {
                this.rows = rows;
                this.barcode = barcode;
                this.onPicked = onPicked;
                // Value starts as the row whose Id equals selected; with no match it is null and
                // the box starts empty.
                Value = rows.FirstOrDefault(row => Id(row) == selected);
                search = new TextBox { Text = Value == null ? "" : RecordName(Value) };
                AutomationProperties.SetName(search, label);
                results = new ListBox { MaxHeight = 112, Visibility = Visibility.Collapsed };
                AutomationProperties.SetName(results, label);
                View.Children.Add(search);
                View.Children.Add(results);
                // On focus, an already picked record searches with empty text; otherwise the typed
                // text is used.
                search.GotKeyboardFocus += (_, __) => Find(Value == null ? search.Text : "");
                search.TextChanged += (_, __) =>
                {
                    if (selecting)
                    {
                        return;
                    }
                    // Any typed edit drops the picked record until a new one is chosen.
                    Value = null;
                    Find(search.Text);
                };
                search.PreviewKeyDown += (_, e) =>
                {
                    // In barcode mode with a pick callback, Enter looks up an allowed product by
                    // the typed barcode. A match is picked at once; no match falls through to
                    // normal key handling.
                    if (onPicked != null && barcode && e.Key == Key.Return && !string.IsNullOrWhiteSpace(search.Text))
                    {
                        var product = ProductByBarcode(rows.Where(row => allowed(row)), search.Text);
                        if (product != null)
                        {
                            Select(product);
                            e.Handled = true;
                            return;
                        }
                    }
                    // Down arrow moves focus into the first result so the list can be used from
                    // the keyboard.
                    if (e.Key == Key.Down && results.Items.Count > 0)
                    {
                        results.SelectedIndex = 0;
                        ((ListBoxItem)results.Items[0]).Focus();
                        e.Handled = true;
                    }
                };
                results.PreviewKeyDown += (_, e) =>
                {
                    if (e.Key == Key.Return)
                    {
                        Choose();
                        e.Handled = true;
                    }
                };
                results.MouseLeftButtonUp += (_, e) =>
                {
                    // The clicked element is walked up to its ListBoxItem, so clicks on blank list
                    // space pick nothing.
                    var item = ItemsControl.ContainerFromElement(results, e.OriginalSource as DependencyObject) as ListBoxItem;
                    if (item != null)
                    {
                        results.SelectedItem = item;
                        Choose();
                    }
                };
                // The result list hides whenever focus leaves both the box and the list.
                View.IsKeyboardFocusWithinChanged += (_, __) =>
                {
                    if (!View.IsKeyboardFocusWithin)
                    {
                        results.Visibility = Visibility.Collapsed;
                    }
                };
            }

            /// <summary>
            /// A picked record the new filter rejects is dropped. Clearing the box also fires
            /// TextChanged, which searches again with empty text.
            /// </summary>
            public void SetAllowed(Func<JObject, bool> filter)
            {
                allowed = filter;
                if (Value != null && !allowed(Value))
                {
                    Value = null;
                    search.Clear();
                }
            }
        }
    }
}
