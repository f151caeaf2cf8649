/*
 * Nested helpers of the staff portal window behind the delivery-note screen, the device settings
 * cards and the inventory list. DeliveryOrderView holds one delivery note's inputs and rebuilds
 * its preview after a pause in edits. Before every draft save, print or PDF export it re-reads the
 * sale from the register, so a voided or missing invoice, a swapped register or a lost permission
 * stops the action. DeviceSettingsView tracks the chosen printer name, enables tests only for a
 * printer DrawerPrinter accepts, and saves printer and drawer settings. InventoryView turns
 * product or category records into list rows and reopens the list at the same search and offset
 * after an edit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;

namespace RenteRo.External
{
    public partial class StaffPortal : Window
    {
        private sealed partial class RecordTableView
        {
            /// <summary>
            /// Acts only when the double-click lands inside a DataGridRow of table.
            /// ContainerFromElement yields no row for clicks on headers or empty space, so those
            /// clicks do nothing.
            /// </summary>
            private async void table_MouseDoubleClick(object _, MouseButtonEventArgs e)
            {
                if (ItemsControl.ContainerFromElement(table, e.OriginalSource as DependencyObject) is DataGridRow)
                    await portal.RunAction(openRow);
            }
        }

        /// <summary>
        /// A row matches when any cell string from owner.rowCells passes TextMatches against term. Rows
        /// whose kind is "sale" can also match on their record id.
        /// </summary>
        private sealed class RowSearch
        {
            public string term; public RecordTableView owner; public bool Matches(JObject row)
            {
                return owner.rowCells(row).Any(CellMatches)
                    || ((string)row["kind"] == "sale" && TextMatches(Id(row), term));
            }
            /// <summary>
            /// Used as the method group for Any in Matches, so each cell is tested against the same
            /// term.
            /// </summary>
            public bool CellMatches(string cell)
            {
                return TextMatches(cell, term);
            }
        }

        /// <summary>
        /// State and handlers for one delivery note built from a sale. The fields are assigned by
        /// the screen that creates the view, and the handlers below read them directly.
        /// </summary>
        private sealed class DeliveryOrderView
        {
            public JObject sale; public StaffPortal portal;
            public SalesInvoiceRecord invoice; public Grid panels; public Border previewCard;
            public TextBox recipient; public TextBox address; public TextBox contact; public TextBox note; public DatePicker date; public JObject store; public RegisterStorage source; public WrapPanel commands; public string draftKey; public TextBlock confirmation; public DispatcherTimer previewDelay; public SalesReceiptPreview preview; public Action refreshSource; public Action refreshNumber; public Action refreshDate; public TextChangedEventHandler textChanged;
            public bool IsParty(JObject record)
            {
                return Id(record) == (string)sale["party"];
            }
            public string SourceText()
            {
                return portal.T("deliverySource") + " · " + invoice.Number;
            }
            public string NumberText()
            {
                return portal.T("deliveryNumber") + " · " + DeliveryOrder.Number(invoice);
            }
            public string DateText()
            {
                return portal.T("deliveryDate");
            }
            /// <summary>
            /// Switches between side-by-side and stacked layouts. At 860 or more the preview takes
            /// column 1 beside the form. Below that, for example at 800, column 1 collapses to 0,
            /// row 1 gets 1.1 star, and the preview moves to row 1, column 0 with a top margin of
            /// 9.
            /// </summary>
            public void OnSizeChanged(object b, SizeChangedEventArgs e)
            {
                if (!e.WidthChanged)
                    return;
                bool narrow = e.NewSize.Width < 860;
                panels.ColumnDefinitions[1].Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
                panels.RowDefinitions[1].Height = narrow ? new GridLength(1.1, GridUnitType.Star) : new GridLength(0);
                Grid.SetColumn(previewCard, narrow ? 0 : 1); Grid.SetRow(previewCard, narrow ? 1 : 0);
                previewCard.Margin = narrow ? new Thickness(0, 9, 0, 0) : new Thickness(12, 0, 0, 0);
            }
            /// <summary>
            /// Derived from where OnSizeChanged placed the card: 270 when stacked in row 1,
            /// otherwise 210.
            /// </summary>
            public double PreviewHeight()
            {
                return Grid.GetRow(previewCard) == 1 ? 270 : 210;
            }
            /// <summary>
            /// Collects the form into the JSON that is saved as the draft and fed to the document.
            /// A blank or whitespace-only recipient becomes the walk-in label. Other fields are
            /// trimmed. The date uses the invariant yyyy-MM-dd format, or an empty string when no
            /// date is picked.
            /// </summary>
            public JObject Details()
            {
                return new JObject
                {
                    ["recipient"] = string.IsNullOrWhiteSpace(recipient.Text) ? portal.T("saleWalkIn") : recipient.Text.Trim(),
                    ["address"] = address.Text.Trim(), ["contact"] = contact.Text.Trim(), ["note"] = note.Text.Trim(),
                    ["date"] = date.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? ""
                };
            }
            /// <summary>
            /// Product versions referenced by the invoice are resolved through source, the register
            /// this view was opened on.
            /// </summary>
            public SalesReceipt BuildDocument(SalesInvoiceRecord record)
            {
                return DeliveryOrder.Document(record, store, Details(), portal.T, portal.DisplayCulture,
                    version => source.RecordVersion("product", version));
            }
            public JObject ProductVersion(string version)
            {
                return source.RecordVersion("product", version);
            }
            /// <summary>
            /// Guard shared by every output action. If the window is closed, the portal's register
            /// is no longer source, or the deliveryOrder permission is gone, it throws
            /// role_required. If the sale is missing or voided, it throws record_conflict. The
            /// document is built from the freshly read record, not from the cached invoice.
            /// </summary>
            public SalesReceipt CurrentDocument()
            {
                if (portal.closed || !ReferenceEquals(portal.register, source) || !portal.CanOperate("deliveryOrder"))
                    throw new PortalError("role_required");
                JObject record = source.Records(new[] { "sale" }).FirstOrDefault(row => Id(row) == invoice.Id);
                if (record == null || (bool?)Body(record)["voided"] == true)
                    throw new PortalError("record_conflict");
                return BuildDocument(new SalesInvoiceRecord(record));
            }
            public bool IsInvoice(JObject record)
            {
                return Id(record) == invoice.Id;
            }
            /// <summary>
            /// Remove detaches the button from portal.FormFields, where ActionButton put it, because
            /// a WPF element can belong to only one panel at a time. Adding it to commands without
            /// that step would throw.
            /// </summary>
            public void AddCommand(string key, Func<Task> action, bool primary = false)
            {
                Button button = portal.ActionButton(key, action, primary, false, false);
                portal.FormFields.Children.Remove(button);
                button.MinHeight = 34; button.Padding = new Thickness(12, 4, 12, 4); button.Margin = new Thickness(0, 0, 6, 4);
                commands.Children.Add(button);
            }
            /// <summary>
            /// CurrentDocument is called only for its checks and its result is discarded. If it
            /// throws, the draft is not written and no confirmation appears.
            /// </summary>
            public Task SaveDraft()
            {
                return portal.Screen(() =>
                {
                    CurrentDocument();
                    source.UpdateDraft(draftKey, Details());
                    confirmation.Text = portal.T("deliverySaved");
                    confirmation.Visibility = Visibility.Visible;
                });
            }
            /// <summary>
            /// Print and PrintAlternate differ only in the boolean passed to PrintSalesReceipts.
            /// </summary>
            public Task Print()
            {
                return portal.Screen(() => portal.PrintSalesReceipts(new[] { CurrentDocument() }, false, 58, null));
            }
            public Task PrintAlternate()
            {
                return portal.Screen(() => portal.PrintSalesReceipts(new[] { CurrentDocument() }, true, 58, null));
            }
            /// <summary>
            /// The checks run after the user confirms the file name, so they reflect the state at
            /// save time. The document is built on the UI thread, and only the PDF write runs on
            /// Task.Run.
            /// </summary>
            public async Task SavePdf()
            {
                Microsoft.Win32.SaveFileDialog file = portal.PdfSaveDialog(DeliveryOrder.Number(invoice) + ".pdf");
                if (file.ShowDialog(portal) != true)
                    return;
                SalesReceipt document = CurrentDocument();
                await Task.Run(() => SalesReceiptLayout.SavePdf(new[] { document }, file.FileName));
            }
            /// <summary>
            /// Stopping the timer makes it fire once per burst of edits. This path rebuilds from
            /// the cached invoice and skips the checks in CurrentDocument.
            /// </summary>
            public void OnPreviewTimer(object b, EventArgs __)
            {
                previewDelay.Stop();
                preview.Show(BuildDocument(invoice));
            }
            public void SchedulePreview()
            {
                // Stop followed by Start restarts the interval, so a run of keystrokes triggers a
                // single rebuild after the last one. Any edit also hides the saved confirmation.
                confirmation.Visibility = Visibility.Collapsed; previewDelay.Stop(); previewDelay.Start();
            }
            public void OnTextChanged(object b, TextChangedEventArgs __)
            {
                SchedulePreview();
            }
            public void OnSelectionChanged(object b, SelectionChangedEventArgs __)
            {
                SchedulePreview();
            }
            public void OnUnloaded(object b, RoutedEventArgs __)
            {
                // Stops a pending tick so the preview is not rebuilt after the screen has
                // unloaded.
                previewDelay.Stop();
            }
            public void ShowPreview()
            {
                preview.Show(BuildDocument(invoice));
            }
        }

        /// <summary>
        /// Holds a finished document and the chosen file so the save can run later as a
        /// parameterless call.
        /// </summary>
        private sealed class PdfExport
        {
            public SalesReceipt document; public Microsoft.Win32.SaveFileDialog file; public void Save()
            {
                SalesReceiptLayout.SavePdf(new[] { document }, file.FileName);
            }
        }

        /// <summary>
        /// Backs the printer, cash drawer and customer display cards. The printer field is the
        /// single source for the printer name, the test buttons and the drawer checks.
        /// </summary>
        private sealed class DeviceSettingsView
        {
            public UniformGrid cards; public string printer; public StaffPortal portal; public TextBlock checkboxLabel; public CheckBox openOnCash;
            public TextBlock displayOutcome; public Button displayToggle; public DevicePreview printerPicture;
            public TextBlock printerOutcome; public ComboBox pins; public DevicePreview drawerPicture;
            public TextBlock drawerOutcome; public TextBlock printerName; public Button printTest; public Button drawerTest;
            public Action updatePrinterText; public Action updateDrawerText; public Action updateDisplayText; public Action updateToggle;
            public void OnCardsSizeChanged(object b, SizeChangedEventArgs e)
            {
                // Three cards per row at 905 or more, otherwise one per row.
                cards.Columns = e.NewSize.Width >= 905 ? 3 : 1;
            }
            public string PrinterText()
            {
                return string.IsNullOrWhiteSpace(printer) ? portal.T("devicePrinterMissing") : printer;
            }
            public string DrawerHelpText()
            {
                return portal.T("drawerHelp");
            }
            public string DrawerPinText()
            {
                return portal.T("drawerPin");
            }
            public void UpdateCheckboxLabel()
            {
                checkboxLabel.Text = portal.T("drawerOnCash");
                AutomationProperties.SetName(openOnCash, checkboxLabel.Text);
            }
            public string DisplayHelpText()
            {
                return portal.T("deviceDisplayHelp");
            }
            public Task ToggleDisplay()
            {
                return portal.Screen(ToggleDisplayNow);
            }
            public void ToggleDisplayNow()
            {
                portal.RequirePermission("deviceSettings");
                // ResetDisplay is handed over as a callback that shows an empty cart with total 0
                // under the walk-in name.
                portal.ToggleCustomerDisplay(ResetDisplay);
            }
            public void ResetDisplay()
            {
                portal.UpdateDisplay(new JArray(), 0, false, portal.T("saleWalkIn"), null);
            }
            public void ShowDisplayOutcome(string message)
            {
                displayOutcome.Text = message;
            }
            public void UpdateDisplayToggle()
            {
                // The button offers to turn the display on while no customer display is open, and
                // to turn it off otherwise.
                displayToggle.Content = portal.T(portal.customerDisplay == null ? "saleDisplayOn" : "saleDisplayOff");
            }
            public void OnUnloaded(object b, RoutedEventArgs __)
            {
                // Unsubscribing stops the portal from calling UpdateDisplayToggle on this view
                // after it has unloaded.
                portal.CustomerDisplayChanged -= UpdateDisplayToggle;
            }
            /// <summary>
            /// Everything the delegate needs is captured on the UI thread first: printer, heading,
            /// shop name and formatted time. If shop is null or has no store_name, a fixed shop
            /// name is used.
            /// </summary>
            public async Task TestPrinter()
            {
                portal.RequirePermission("deviceSettings");
                string current = printer;
                string heading = portal.T("devicePrintTest");
                string shopName = (string)portal.shop?["store_name"] ?? "RenteRo";
                string time = CustomerLedger.MalaysiaTime(DateTimeOffset.UtcNow).ToString("g", portal.DisplayCulture);
                await portal.TestDevice(printerPicture, printerOutcome, "devicePrintSending", "devicePrintSent",
                    "devicePrintFailed", () => PrintDeviceTest(current, heading, shopName, time));
            }
            public async Task TestDrawer()
            {
                portal.RequirePermission("deviceSettings");
                string current = printer;
                // The pin index is read now, so a later change to the combo box does not affect a
                // test already in progress.
                int pin = pins.SelectedIndex;
                await portal.TestDevice(drawerPicture, drawerOutcome, "deviceDrawerSending", "deviceDrawerSent",
                    "deviceDrawerTestFailed", () => CashDrawerHelper.OpenTest(current, pin));
            }
            public void UpdatePrinter()
            {
                // Both test buttons are enabled only when DrawerPrinter accepts the current
                // printer. Otherwise the printer card shows the prompt to pick a physical printer.
                bool physical = DrawerPrinter(printer);
                printerName.Text = string.IsNullOrWhiteSpace(printer) ? portal.T("devicePrinterMissing") : printer;
                printTest.IsEnabled = drawerTest.IsEnabled = physical;
                portal.SetDeviceStatus(printerOutcome, physical ? null : "deviceSelectPhysicalPrinter", false);
            }
            /// <summary>
            /// Preselects the saved queue in the print dialog. PrintSystemException is swallowed
            /// when that queue cannot be found, so the dialog opens with its default printer.
            /// Cancelling, or confirming with no queue selected, returns before anything is saved
            /// or refreshed.
            /// </summary>
            public Task ChoosePrinter()
            {
                return portal.Screen(() =>
                {
                    using (LocalPrintServer localServer = new LocalPrintServer())
                    {
                        PrintDialog printDialog = new PrintDialog();
                        if (!string.IsNullOrWhiteSpace(printer))
                            try
                            {
                                printDialog.PrintQueue = localServer.GetPrintQueue(printer);
                            }
                            catch (PrintSystemException)
                            {
                            }
                        if (!printDialog.ShowDialog().GetValueOrDefault() || printDialog.PrintQueue == null)
                            return;
                        // Permission is checked after the dialog closes and before the setting is
                        // written, so an unauthorised choice is never saved.
                        portal.RequirePermission("deviceSettings");
                        printer = printDialog.PrintQueue.FullName;
                        portal.SaveSetting("RegisterPrinter", printer);
                    }
                    UpdatePrinter();
                    // Clears any earlier drawer message, which may no longer apply to the new
                    // printer.
                    portal.SetDeviceStatus(drawerOutcome, null, false);
                });
            }
            public Task SaveDrawer()
            {
                return portal.Screen(() =>
                {
                    portal.RequirePermission("deviceSettings");
                    // Enabling open-on-cash without a printer that DrawerPrinter accepts is
                    // refused with an error status, and neither setting is saved.
                    if (openOnCash.IsChecked == true && !DrawerPrinter(printer))
                    {
                        portal.SetDeviceStatus(drawerOutcome, "deviceSelectPhysicalPrinter", true);
                        return;
                    }
                    portal.SaveSetting("DrawerOnCash", openOnCash.IsChecked == true ? "yes" : "no");
                    // Only index 1 is stored as "1". Index 0, or -1 when nothing is selected, is
                    // stored as "0".
                    portal.SaveSetting("RegisterDrawerPin", pins.SelectedIndex == 1 ? "1" : "0");
                    portal.SetDeviceStatus(drawerOutcome, "deviceSettingsSaved", false);
                });
            }
        }

        /// <summary>
        /// Re-reads the translation for key into the combo box item's content.
        /// </summary>
        private sealed class OptionText
        {
            public string key; public ComboBoxItem option; public StaffPortal.DeviceSettingsView view; public void Refresh()
            {
                option.Content = view.portal.T(key);
            }
        }

        /// <summary>
        /// Captured printer test arguments, replayed as a parameterless call.
        /// </summary>
        private sealed class PrintTest
        {
            public string current; public string heading; public string shopName; public string time; public void Run()
            {
                PrintDeviceTest(current, heading, shopName, time);
            }
        }

        /// <summary>
        /// Captured printer name and pin index for a deferred drawer test.
        /// </summary>
        private sealed class DrawerTest
        {
            public string current; public int pin; public void Run()
            {
                CashDrawerHelper.OpenTest(current, pin);
            }
        }

        /// <summary>
        /// Row building and navigation for the inventory list. product decides whether records are
        /// shown as products or categories, and registered maps a category id to its registration
        /// time.
        /// </summary>
        private sealed class InventoryView
        {
            public StaffPortal portal; public bool product; public Dictionary<string, JToken> registered; public string kind;
            public RegisterStorage db;
            public string TimeText(JToken value)
            {
                // A missing value shows as a dash. A JSON date token is converted to local time. A
                // string is parsed with the invariant culture, so one ending in Z is shifted to
                // local time. A string that does not parse is returned unchanged.
                if (value == null)
                    return "—";
                if (value.Type == JTokenType.Date)
                    return value.Value<DateTime>().ToLocalTime().ToString("g", portal.DisplayCulture);
                DateTime at;
                return DateTime.TryParse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out at)
                    ? at.ToLocalTime().ToString("g", portal.DisplayCulture) : (string)value;
            }
            public InventoryList.Row BuildRow(JObject record)
            {
                JObject body = Body(record);
                // A record counts as synced only when seq is greater than 0. A missing or zero seq
                // shows as pending.
                string status = portal.T((long?)record["seq"] > 0 ? "syncedRecord" : "pendingRecord");
                if (product)
                {
                    // The shown price is promo when it is positive, otherwise retail, otherwise 0.
                    // For example, promo 0 with retail 1250 shows AmountText(1250).
                    long promo = (long?)body["promo"] ?? 0;
                    return new InventoryList.Row(record, Id(record), RecordName(record),
                        (string)body["barcode"] ?? "", (bool?)body["myKasih"] == true ? "✓ MyKasih" : "",
                        AmountText(promo > 0 ? promo : (long?)body["retail"] ?? 0), status);
                }
                JToken at;
                // A category missing from registered leaves at null, which TimeText shows as a
                // dash. Only an explicit enabled false marks a category inactive.
                registered.TryGetValue(Id(record), out at);
                return new InventoryList.Row(record, Id(record), RecordName(record), TimeText(at),
                    portal.T((bool?)body["enabled"] == false ? "inactiveRecord" : "available"), TimeText(body["at"]), status);
            }
            public void Reopen(string term, int start)
            {
                portal.OpenInventory(kind, term, start);
            }
            public Task Edit(JObject record)
            {
                InventoryEdit edit = new InventoryEdit { view = this, record = record };
                return portal.RunAction(edit.EditAsync);
            }
            public async Task Add()
            {
                InventoryAdd add = new InventoryAdd { view = this, list = portal.inventoryList };
                await portal.RunAction(add.AddAsync);
            }
        }
        /// <summary>
        /// Runs one edit and returns the user to the list position they left.
        /// </summary>
        private sealed class InventoryEdit
        {
            public JObject record; public StaffPortal.InventoryView view;
            public Task EditAsync()
            {
                return view.portal.Screen(() =>
                {
                    // Search and offset are captured before editing, so back reopens the same
                    // filtered page even though opening the editor may replace the list.
                    string term = view.portal.inventoryList.Search;
                    int start = view.portal.inventoryList.Offset;
                    Action back = () => view.Reopen(term, start);
                    if (view.product)
                    {
                        view.portal.EditProduct(record, back);
                        return;
                    }
                    // For a category, the list is reopened only when EditCategory returns true,
                    // the register is unchanged and the window is still open. A product edit
                    // instead receives back and decides itself when to call it.
                    if (view.portal.EditCategory(record) && ReferenceEquals(view.db, view.portal.register) && !view.portal.closed)
                        back();
                });
            }
        }

        /// <summary>
        /// Captured search term and offset for returning to the list from an edit.
        /// </summary>
        private sealed class ReturnToList
        {
            public string term; public int start; public StaffPortal.InventoryEdit edit;
            public void Run()
            {
                edit.view.Reopen(term, start);
            }
        }
        private sealed partial class InventoryAdd
        {
            public InventoryList list; public StaffPortal.InventoryView view;
            /// <summary>
            /// Adds a product or category and, as an edit does, returns to the list at the search
            /// and offset captured before the editor opened.
            /// </summary>
            internal Task AddAsync()
            {
                return view.portal.Screen(() =>
                {
                    string term = list.Search;
                    int start = list.Offset;
                    Action back = () => view.Reopen(term, start);
                    if (view.product)
                    {
                        view.portal.EditProduct(null, back);
                        return;
                    }
                    if (view.portal.EditCategory(null) && ReferenceEquals(view.db, view.portal.register) && !view.portal.closed)
                        back();
                });
            }
        }
        private sealed partial class RecordTableView
        {
            public DataGrid table; public StaffPortal portal; public Func<Task> openRow; public Func<JObject, IEnumerable<string>> rowCells;
        }
        private sealed partial class InventoryRefresh
        {
            public InventoryView inventory; public InventoryList list;
        }

        /// <summary>
        /// The product or category list: rows from the register built by InventoryView, edit and
        /// add through its Edit/Add, and refresh syncing first and redrawing at the same search and
        /// page if the list is still shown.
        /// </summary>
        private void OpenInventory(string kind, string search, int offset)
        {
            bool product = kind == "product";
            RequirePermission(product ? "productView" : "categoryView");
            DeskPage(kind, Dashboard);
            Card.MaxWidth = 1460;
            var db = register;
            var view = new InventoryView { portal = this, product = product, registered = db.RegistrationTimes("category"), kind = kind, db = db };
            var refresh = new InventoryRefresh { inventory = view };
            string[] columns = product
                ? new[] { "entityId", "productName", "barcode", "myKasihLabel", "listPrice", "syncColumn" }
                : new[] { "entityId", "categoryName", "registeredAt", "catalogStatus", "updatedAt", "syncColumn" };
            inventoryList = new InventoryList(T, columns, db.Records(kind).OrderBy(RecordName).Select(view.BuildRow).ToList(),
                product ? "addProduct" : "addCategory", CanEditCatalog(kind, false) ? (product ? "editProduct" : "editCategory") : "viewSelected",
                kind, CanEditCatalog(kind, true), row => row == null ? view.Add() : view.Edit(row), () => RunAction(refresh.SyncAndRefresh),
                10, search, offset);
            refresh.list = inventoryList;
            inventoryList.FitTableToViewport(Scroll);
            Fields.Children.Add(inventoryList);
        }

        /// <summary>
        /// The device settings page: receipt printer, cash drawer and customer display cards over
        /// one DeviceSettingsView, which holds the chosen printer and saves the settings.
        /// </summary>
        private void Devices()
        {
            RequirePermission("deviceSettings");
            DeskPage("devices", Dashboard);
            Card.MaxWidth = 1180;
            var view = new DeviceSettingsView { portal = this, printer = ReadSetting("RegisterPrinter"), cards = new UniformGrid { Columns = 3 } };
            view.cards.SizeChanged += view.OnCardsSizeChanged;
            view.cards.Unloaded += view.OnUnloaded;
            Fields.Children.Add(view.cards);
            StackPanel DeviceCard(string titleKey, DevicePreview.Type type, out DevicePreview picture)
            {
                var border = DeskParts.Card(out var content);
                border.Margin = new Thickness(0, 16, 10, 0);
                view.cards.Children.Add(border);
                var title = DeskParts.Text(17, true);
                Bind(() => title.Text = T(titleKey));
                content.Children.Add(title);
                picture = new DevicePreview(type);
                content.Children.Add(picture);
                return content;
            }
            TextBlock Note(Panel card)
            {
                var text = DeskParts.Text(13, false, "DeskMuted");
                text.Margin = new Thickness(0, 8, 0, 0);
                card.Children.Add(text);
                return text;
            }
            // Receipt printer.
            var printerCard = DeviceCard("printer", DevicePreview.Type.Printer, out view.printerPicture);
            view.printerName = DeskParts.Text(14, true);
            printerCard.Children.Add(view.printerName);
            view.printerOutcome = Note(printerCard);
            var printerActions = new WrapPanel();
            printerCard.Children.Add(printerActions);
            SettingsAction(printerActions, "choosePrinter", view.ChoosePrinter, true);
            view.printTest = SettingsAction(printerActions, "devicePrintTest", view.TestPrinter);
            view.updatePrinterText = () => view.printerName.Text = view.PrinterText();
            Bind(view.updatePrinterText);
            // Cash drawer: open after a cash sale, and the DK pin it is wired to.
            var drawerCard = DeviceCard("deviceDrawer", DevicePreview.Type.Drawer, out view.drawerPicture);
            var drawerHelp = Note(drawerCard);
            view.checkboxLabel = new TextBlock { TextWrapping = TextWrapping.Wrap };
            view.openOnCash = new CheckBox { Content = view.checkboxLabel, IsChecked = ReadSetting("DrawerOnCash") == "yes", Margin = new Thickness(0, 10, 0, 0) };
            drawerCard.Children.Add(view.openOnCash);
            var pinCaption = Note(drawerCard);
            view.pins = new ComboBox { MinHeight = 32, Margin = new Thickness(0, 4, 0, 0) };
            foreach (string key in new[] { "pin2", "pin5" })
            {
                var option = new OptionText { key = key, option = new ComboBoxItem(), view = view };
                Bind(option.Refresh);
                view.pins.Items.Add(option.option);
            }
            view.pins.SelectedIndex = ReadSetting("RegisterDrawerPin") == "1" ? 1 : 0;
            drawerCard.Children.Add(view.pins);
            view.drawerOutcome = Note(drawerCard);
            var drawerActions = new WrapPanel();
            drawerCard.Children.Add(drawerActions);
            SettingsAction(drawerActions, "saveLocal", view.SaveDrawer, true);
            view.drawerTest = SettingsAction(drawerActions, "deviceDrawerTest", view.TestDrawer);
            view.updateDrawerText = () => { drawerHelp.Text = view.DrawerHelpText(); pinCaption.Text = view.DrawerPinText(); AutomationProperties.SetName(view.pins, pinCaption.Text); view.UpdateCheckboxLabel(); };
            Bind(view.updateDrawerText);
            // Customer display on a second monitor.
            var displayCard = DeviceCard("saleDisplay", DevicePreview.Type.Monitor, out _);
            var displayHelp = Note(displayCard);
            view.displayOutcome = Note(displayCard);
            var displayActions = new WrapPanel();
            displayCard.Children.Add(displayActions);
            view.displayToggle = SettingsAction(displayActions, "saleDisplayOn", view.ToggleDisplay);
            view.updateDisplayText = () => displayHelp.Text = view.DisplayHelpText();
            Bind(view.updateDisplayText);
            view.updateToggle = view.UpdateDisplayToggle;
            Bind(view.updateToggle);
            CustomerDisplayChanged += view.UpdateDisplayToggle;
            // Status messages of this page show under the display card rather than in the shared
            // status line.
            showPageStatus = view.ShowDisplayOutcome;
            formColumn = null;
            view.UpdatePrinter();
        }

        /// <summary>
        /// Shows the sending text and plays the device picture, runs send on a worker thread, then
        /// shows the sent text, or the failed text as an error.
        /// </summary>
        private async Task TestDevice(DevicePreview picture, TextBlock outcome, string sendingKey, string sentKey, string failedKey, Action send)
        {
            SetDeviceStatus(outcome, sendingKey, false);
            picture.Play();
            try
            {
                await Task.Run(send);
                SetDeviceStatus(outcome, sentKey, false);
            }
            catch (Exception)
            {
                SetDeviceStatus(outcome, failedKey, true);
            }
        }

        /// <summary>
        /// Shows the translated key under a device card, in the danger ink for an error; a null key
        /// clears and hides it.
        /// </summary>
        private void SetDeviceStatus(TextBlock outcome, string key, bool error)
        {
            outcome.Text = key == null ? "" : T(key);
            outcome.Visibility = key == null ? Visibility.Collapsed : Visibility.Visible;
            outcome.SetResourceReference(TextBlock.ForegroundProperty, error ? "DeskDangerInk" : "DeskMuted");
        }

        /// <summary>
        /// Prints a short test slip (heading, shop, time, printer) on the named printer through GDI
        /// printing, which may run off the UI thread. Throws when the printer is not installed.
        /// </summary>
        private static void PrintDeviceTest(string printer, string heading, string shopName, string time)
        {
            using (var document = new System.Drawing.Printing.PrintDocument())
            {
                document.PrinterSettings.PrinterName = printer;
                if (!document.PrinterSettings.IsValid) throw new InvalidOperationException("printer_missing");
                document.DocumentName = heading;
                // No progress window: the job is sent from a worker thread.
                document.PrintController = new System.Drawing.Printing.StandardPrintController();
                document.PrintPage += (_, e) =>
                {
                    using (var title = new System.Drawing.Font("Segoe UI", 11, System.Drawing.FontStyle.Bold))
                    using (var body = new System.Drawing.Font("Segoe UI", 9))
                    {
                        // Receipt paper is narrow, so the slip uses the whole page width with a
                        // small inset instead of the default one-inch margins.
                        var area = new System.Drawing.RectangleF(4, 4, Math.Max(1, e.PageBounds.Width - 8), e.PageBounds.Height - 8);
                        foreach (var (text, font) in new[] { (heading, title), (shopName, body), (time, body), (printer, body) })
                        {
                            e.Graphics.DrawString(text, font, System.Drawing.Brushes.Black, area);
                            float used = e.Graphics.MeasureString(text, font, (int)area.Width).Height + 4;
                            area = new System.Drawing.RectangleF(area.X, area.Y + used, area.Width, Math.Max(1, area.Height - used));
                        }
                    }
                    e.HasMorePages = false;
                };
                document.Print();
            }
        }
    }
}
