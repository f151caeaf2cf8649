/*
 * Runs the staff portal's attendance, catalogue and job-permission work. Attendance replies from
 * Request are acted on only while the window is open and shop still holds the very company object
 * the request was made for. Phone attendance shows a QR dialog and drives its countdown through a
 * callback. The category and product editors check permissions when they open and again when
 * saving, and write through the RegisterStorage held in register. The product form is laid out by
 * pointing the shared formColumn field at the panel that the next helper calls should fill, so the
 * order of those assignments decides where each control appears.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Printing;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QRCoder;
using WinForms = System.Windows.Forms;
using PrintDialog = System.Windows.Controls.PrintDialog;
using PrintQueue = System.Printing.PrintQueue;

namespace RenteRo.External;

public partial class StaffPortal : Window
{
    /// <summary>
    /// Sends the counter code for the given company and forwards the returned action and name to
    /// Attendance only if the staff context has not changed while the request was in flight.
    /// </summary>
    private async Task RecordAttendance(JToken company, DateTime day, string code)
    {
        JObject scan = await Request("attendance/counter/scan", new JObject
        {
            ["company_id"] = company["id"],
            ["code"] = code
        });
        // ReferenceEquals compares object identity, not content, so the same company loaded again
        // as a new token counts as a different context and the result is dropped.
        if (!closed && ReferenceEquals(shop, company)) await Attendance(day, (string)scan["action"], (string)scan["name"]);
    }

    /// <summary>
    /// The counter attendance page: a scan box sent through RecordAttendance, check-in by phone,
    /// and the day's staff list with each member's current attendance state. action and name
    /// are the outcome of the scan that reopened the page (both null when opened from the
    /// dashboard).
    /// </summary>
    private async Task Attendance(DateTime? day, string action, string name)
    {
        RequirePermission("attendanceUse");
        JToken company = shop;
        DateTime today = day ?? CustomerLedger.MalaysiaTime(DateTimeOffset.UtcNow).Date;
        JArray staff = null; string listError = null;
        try { staff = (await Request("staff", new JObject { ["company_id"] = company["id"] }))["active"] as JArray; }
        catch (PortalError error) { listError = error.Message; }
        if (closed || !ReferenceEquals(shop, company)) return;
        DeskPage("attendanceCounter", Dashboard);
        var scanCard = SettingsCard();
        Caption(() => T("attendanceCounterScan"));
        // The outcome of the last scan stays on the page until the next one.
        Caption(() => action == null ? T("attendanceReady") : name == null ? F("scanRecorded", T(action)) : F("scanStaffRecorded", name, T(action)), true);
        var code = Input("recordAttendance");
        code.KeyDown += async (_, e) =>
        {
            if (e.Key != System.Windows.Input.Key.Enter || code.Text.Trim().Length == 0) return;
            e.Handled = true;
            string scanned = code.Text.Trim();
            await RunAction(() => RecordAttendance(company, today, scanned));
        };
        code.Loaded += (_, _) => code.Focus();
        Caption(() => T("attendanceScannerHelp"));
        var actions = new WrapPanel();
        scanCard.Children.Add(actions);
        SettingsAction(actions, "attendancePhone", async () =>
        {
            string confirmed = await AttendanceByPhone(company);
            if (confirmed != null && !closed && ReferenceEquals(shop, company)) await Attendance(today, confirmed, null);
        });
        SettingsCard("attendanceStaffList");
        var members = (staff ?? new JArray()).OfType<JObject>().OrderBy(member => (string)member["name"]).ToList();
        Caption(() => F("attendanceStaffCount", members.Count));
        var search = Input("attendanceSearchStaff");
        var empty = Caption(() => T(listError ?? (members.Count == 0 ? "attendanceNoStaff" : "attendanceNoMatch")));
        var table = StockTable(FormFields, new[] { "attendanceStaffName", "attendanceCurrent", "attendanceLatest" }, Enumerable.Empty<string[]>());
        void Render()
        {
            string term = search.Text.Trim();
            var rows = members.Select(member => new[] { (string)member["name"] ?? "", AttendanceStatus(member["attendance"] as JObject),
                member["attendance"] is JObject last && last["time"] != null ? AttendanceTime(last).ToString("HH:mm", DisplayCulture) : "—" })
                .Where(row => term.Length == 0 || row.Any(cell => TextMatches(cell, term))).ToList();
            table.ItemsSource = rows;
            empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        search.TextChanged += (_, _) => Render();
        Render();
        formColumn = null;
    }

    /// <summary>
    /// The status text for a member's latest attendance entry: no entry is not clocked in, and a
    /// break or off-site start shows until its end returns the member to the store.
    /// </summary>
    private string AttendanceStatus(JObject attendance)
    {
        switch ((string)attendance?["action"])
        {
            case "clockIn": case "breakEnd": case "outsideEnd": return T("staffInStore");
            case "breakStart": return T("staffOnBreak");
            case "outsideStart": return T("staffOutside");
            case "clockOut": return T("staffClockedOut");
            default: return T("staffNotClocked");
        }
    }

    /// <summary>
    /// Encodes the link as a QR symbol with error-correction level M, renders it to PNG at 10
    /// pixels per module, and decodes that PNG into a WPF bitmap.
    /// </summary>
    private static BitmapImage AttendanceQr(string link)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(link, QRCodeGenerator.ECCLevel.M);
        using var png = new PngByteQRCode(data);
        using var bytes = new MemoryStream(png.GetGraphic(10));
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes all pixels during EndInit, so the MemoryStream can be disposed when the
        // method returns without leaving the image unreadable.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = bytes;
        image.EndInit();
        // A frozen bitmap is immutable and can be used from any thread, which suits a static
        // helper.
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Starts a shared, automatic phone session, checks the reply, and shows the QR dialog. After
    /// the dialog, it may send a cancellation whose reply can still report a confirmation. Returns
    /// the confirmed action, or null when none was confirmed.
    /// </summary>
    private async Task<string> AttendanceByPhone(JToken company)
    {
        JObject session = await Request("attendance/phone/start", new JObject { ["company_id"] = company["id"], ["shared"] = true, ["automatic"] = true });
        // The stopwatch starts as soon as the reply arrives, so time spent before the dialog loads
        // is taken off the countdown: with expiresIn 30 and a load after 1.4 s, the first value
        // shown is 30 - 1 = 29, because the cast truncates.
        var watch = System.Diagnostics.Stopwatch.StartNew();
        string code = (string)session["code"];
        int expiresIn = (int?)session["expiresIn"] ?? 0;
        // The anchors \A and \z require the whole value to be exactly 32 lowercase hex characters,
        // with no trailing newline allowed. The lifetime must be 1 to 45 seconds; a missing
        // expiresIn becomes 0 and is rejected with the generic "error" key.
        if (code == null || !Regex.IsMatch(code, "\\A[a-f0-9]{32}\\z") || expiresIn <= 0 || expiresIn > 45) throw new PortalError("error");
        // A manual start may be answered after the staffer has gone elsewhere.
        if (closed || !ReferenceEquals(shop, company)) return null;
        // The same query object is reused later for the cancellation request.
        var query = new JObject { ["code"] = code };
        string confirmedAction = null;
        bool expired = false;
        Exception failure = null;
        // Cancelled from the dialog's Closed handler; the using disposes it when the method exits.
        using var polling = new CancellationTokenSource();
        var dialog = PhoneAttendanceDialog(code, expiresIn, out var qr, out var countdown);
        // The status poll (PhoneAttendancePoll/AttendancePollStarter) starts when the dialog loads and confirms or closes it.
        var state = new PhoneAttendancePoll { expiresIn = expiresIn, timer = watch, countdown = countdown, portal = this, query = query, dialog = dialog, polling = polling };
        var poller = new AttendancePollStarter { state = state };
        dialog.Loaded += poller.any;
        dialog.Loaded += (_, _) =>
        {
            // Loaded runs once the dialog is shown, so the first countdown value counts the
            // seconds already spent since the session reply.
            countdown(expiresIn - (int)watch.Elapsed.TotalSeconds);
        };
        dialog.Closed += (_, _) =>
        {
            polling.Cancel();
        };
        ShowDeskDialog(dialog);
        await (poller.poll ?? Task.CompletedTask);
        confirmedAction = state.confirmed; expired = state.expired; failure = state.failure;
        // Window closure/shop navigation already tore down the surface. Do not present a confirmed outcome against a newer staff context.
        if (confirmedAction == null && !expired && !closed && ReferenceEquals(shop, company))
        {
            // The cancellation gets at most four seconds, so a slow server cannot hold the closing
            // path open.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            try
            {
                JObject result = await Request("attendance/phone/cancel", query, false, timeout.Token);
                // A phone confirmation can land just before the cancellation, and the server then
                // answers "confirmed" with the action, which is kept instead of being lost.
                if ((string)result["state"] == "confirmed") confirmedAction = (string)result["action"];
            }
            catch (OperationCanceledException) { /* Closing must not stall behind an unreachable cancellation request. */ }
            catch (HttpRequestException) { }
            catch (PortalError) when (failure != null) { }
        }
        // A stored failure is raised only when nothing was confirmed; a confirmed action always
        // wins over an earlier error.
        if (confirmedAction == null && failure != null) throw failure;
        return confirmedAction;
    }

    /// <summary>
    /// Builds the dialog body in a fixed order: the QR code on a plate, the instructions, a big
    /// seconds number with its suffix, a progress track, and a hidden expiry notice. Returns a
    /// countdown callback that redraws all of them from one seconds value.
    /// </summary>
    private DeskDialog PhoneAttendanceDialog(string code, int expiresIn, out Image qr, out Action<int> countdown)
    {
        var dialog = new DeskDialog(this, darkPalette, T("attendancePhone"), T("attendancePhoneHint"), "phone", T("cancel"), 520);
        var qrCode = new Image
        {
            Source = AttendanceQr("https://attendance.example/rentero/attendance-confirm.php#" + code),
            Width = 300,
            Height = 300
        };
        // Nearest-neighbour scaling keeps the module edges sharp when the bitmap is drawn at 300
        // px; smoothing would blur the square edges.
        RenderOptions.SetBitmapScalingMode(qrCode, BitmapScalingMode.NearestNeighbor);
        AutomationProperties.SetName(qrCode, T("attendancePhone"));
        // The plate stays white even in the dark palette, so the code is always dark modules on a
        // light field.
        var plate = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(22),
            Padding = new Thickness(14),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 20, 0, 0),
            Child = qrCode
        };
        // Resource references follow theme changes at run time, unlike a brush copied once.
        plate.SetResourceReference(Border.BorderBrushProperty, "DeskStroke");
        plate.BorderThickness = new Thickness(1);
        dialog.Form.Children.Add(plate);
        var steps = DeskParts.Text(13, false, "DeskMuted");
        steps.Text = T("attendancePhoneSteps");
        steps.TextAlignment = TextAlignment.Center;
        steps.Margin = new Thickness(0, 12, 0, 0);
        dialog.Form.Children.Add(steps);
        var number = new TextBlock
        {
            FontSize = 40,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Bottom,
            FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI")
        };
        number.SetResourceReference(TextBlock.ForegroundProperty, "DeskInk");
        TextFeatures.FontFeatures(number);
        var suffix = DeskParts.Text(14, true, "DeskMuted");
        suffix.Text = T("attendanceSecondsLeft");
        suffix.VerticalAlignment = VerticalAlignment.Bottom;
        suffix.Margin = new Thickness(8, 0, 0, 9);
        var clock = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 14, 0, 0)
        };
        clock.Children.Add(number);
        clock.Children.Add(suffix);
        // Live announcements are off for the number so screen readers are not interrupted every
        // tick; the clock's accessible name carries the count instead.
        AutomationProperties.SetLiveSetting(number, AutomationLiveSetting.Off);
        dialog.Form.Children.Add(clock);
        var track = new Border
        {
            Height = 6,
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(40, 6, 40, 0)
        };
        track.SetResourceReference(Border.BackgroundProperty, "DeskRaised");
        var fill = new Border
        {
            CornerRadius = new CornerRadius(3),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        fill.SetResourceReference(Border.BackgroundProperty, "DeskAccent");
        track.Child = fill;
        dialog.Form.Children.Add(track);
        var expired = DeskParts.StatusPill("warning", out var expiredText);
        expiredText.Text = T("attendancePhoneExpired");
        expiredText.TextWrapping = TextWrapping.Wrap;
        expired.HorizontalAlignment = HorizontalAlignment.Stretch;
        expired.Padding = new Thickness(14, 10, 14, 10);
        expired.Margin = new Thickness(0, 16, 0, 0);
        expired.Visibility = Visibility.Collapsed;
        // Assertive makes screen readers announce the expiry notice at once when it becomes
        // visible.
        AutomationProperties.SetLiveSetting(expired, AutomationLiveSetting.Assertive);
        dialog.Form.Children.Add(expired);
        qr = qrCode;
        countdown = remaining =>
        {
            if (remaining > 0)
            {
                number.Text = remaining.ToString(CultureInfo.InvariantCulture);
                AutomationProperties.SetName(clock, F("attendancePhoneCountdown", remaining));
                // Ten seconds or fewer switches both the number and the bar to the danger colours.
                bool urgent = remaining <= 10;
                number.SetResourceReference(TextBlock.ForegroundProperty, urgent ? "DeskDangerInk" : "DeskInk");
                fill.SetResourceReference(Border.BackgroundProperty, urgent ? "DeskDanger" : "DeskAccent");
                // The bar's width is the remaining fraction of the track: with a 400 px track, 15
                // s left and a 30 s lifetime, the target is 400 * 15 / 30 = 200. Before layout,
                // ActualWidth is 0, so the target is 0; Math.Max(1, ...) keeps the division
                // defined.
                double target = Math.Max(0, track.ActualWidth) * remaining / Math.Max(1, expiresIn);
                // Animates only when Windows client-area animation is on and the bar already has a
                // laid-out width; otherwise the width is set directly.
                if (SystemParameters.ClientAreaAnimation && fill.ActualWidth > 0)
                    fill.BeginAnimation(WidthProperty, new DoubleAnimation(target, TimeSpan.FromMilliseconds(900)));
                else
                {
                    // Remove any running animation before assigning the immediate value; otherwise the animated value keeps precedence.
                    fill.BeginAnimation(WidthProperty, null);
                    fill.Width = target;
                }
            }
            else
            {
                // At zero or below, the QR code, instructions, clock and bar are all collapsed and
                // the expiry notice is shown; the callback never makes them visible again.
                plate.Visibility = Visibility.Collapsed;
                steps.Visibility = clock.Visibility = track.Visibility = Visibility.Collapsed;
                expired.Visibility = Visibility.Visible;
            }
        };
        return dialog;
    }
    /// <summary>
    /// Trims the name and requires 1 to 160 characters: "  Rice  " gives "Rice", and a blank or
    /// whitespace-only entry throws catalogNameInvalid.
    /// </summary>
    private static string CatalogName(string text)
    {
        string name = text.Trim();
        if (name.Length == 0 || name.Length > 160) throw new PortalError("catalogNameInvalid");
        return name;
    }

    /// <summary>
    /// Requires view permission, plus add permission for a new category. Without full access the
    /// name field gets no save callback and the dialog only displays the name. Returns whatever
    /// ShowDeskDialog returns.
    /// </summary>
    private bool EditCategory(JObject original)
    {
        RequirePermission("categoryView");
        if (original == null) RequirePermission("categoryAdd");
        bool fullAccess = CanEditCatalog("category", original == null);
        // The store is captured when the dialog opens, so a save after the register has been
        // switched is refused instead of writing to the other store.
        var db = register;
        // Edits go into a deep copy, so a failed save leaves the original record untouched.
        var body = original == null ? new JObject() : (JObject)Body(original).DeepClone();
        string heading = original == null ? "addCategory" : fullAccess ? "editCategory" : "categoryName";
        var dialog = new DeskDialog(this, darkPalette, T(heading), null, "category", T("cancel"), 520);
        dialog.AddTextField(T("categoryName"), (string)body["name"] ?? "", T("saveLocal"), fullAccess ? text =>
        {
            // The save callback returns an error text to show, or null when the save succeeded.
            if (!ReferenceEquals(db, register) || closed) return T("unauthorized");
            // The permission may have been rolled back while the form was open; do not let a last click restore write access.
            if (!CanEditCatalog("category", original == null)) return T("role_required");
            try
            {
                body["name"] = CatalogName(text);
                CheckCategoryName(db, (string)body["name"], Id(original));
                // A new category is enabled by default; an existing false value is kept.
                if (body["enabled"] == null) body["enabled"] = true;
                db.Save("category", body, original);
                return null;
            }
            catch (PortalError ex) { return T(ex.Message); }
            catch (IOException) { return T("error"); }
        } : null);
        return ShowDeskDialog(dialog);
    }
    /// <summary>
    /// Rejects a name that matches any other category's trimmed name, ignoring case; the record
    /// with the same id is skipped, so renaming a category to its own name passes. For example,
    /// "rice" collides with a stored " Rice ".
    /// </summary>
    private static void CheckCategoryName(RegisterStorage db, string name, string existingId)
    {
        if (db.Records("category").Any(row => Id(row) != existingId && string.Equals(RecordName(row).Trim(), name, StringComparison.OrdinalIgnoreCase)))
            throw new PortalError("category_exists");
    }
    /// <summary>
    /// Matches the trimmed input against enabled products' trimmed barcodes, ignoring case; a
    /// missing enabled flag counts as enabled because null is not false.
    /// </summary>
    private static JObject ProductByBarcode(IEnumerable<JObject> products, string input)
    {
        string barcode = input.Trim();
        var rows = products.Where(row => (bool?)Body(row)["enabled"] != false && string.Equals(((string)Body(row)["barcode"])?.Trim(), barcode, StringComparison.OrdinalIgnoreCase)).ToList();
        // If the matches are "ABC1" and "abc1", the input "abc1" returns the exact-case row, while
        // "Abc1" matches neither exactly and returns null.
        return rows.Count <= 1
            ? rows.FirstOrDefault()
            // Imported catalogues can legitimately carry case-distinct duplicate codes; without an exact match ambiguity cannot be resolved safely.
            : rows.FirstOrDefault(row => string.Equals(((string)Body(row)["barcode"])?.Trim(), barcode, StringComparison.Ordinal));
    }
    /// <summary>
    /// Builds the product page as a two-part grid: general settings in form and cashier and pricing
    /// settings in wrap. The fields are filled from the stored body, and saving builds a complete
    /// new row from the controls.
    /// </summary>
    private void EditProduct(JObject original, Action back)
    {
        RequirePermission("productView");
        if (original == null) RequirePermission("productAdd");
        bool fullAccess = CanEditCatalog("product", original == null);
        DeskPage(original == null ? "addProduct" : (fullAccess ? "editProduct" : "productName"), back);
        // old is read only, for initial values and for the fields that the save carries over
        // unchanged.
        var old = original == null ? new JObject() : Body(original);
        var products = register.Records("product");
        var categories = register.Records("category");
        var form = new StackPanel { Margin = new Thickness(16, 10, 16, 14) };
        var wrap = new StackPanel { Margin = new Thickness(16, 10, 16, 14) };
        // One responsive two-column section: stacking every control made the dialog too long.
        var panels = new Grid { Margin = new Thickness(0, 16, 0, 0), IsEnabled = fullAccess };
        panels.ColumnDefinitions.Add(new ColumnDefinition());
        panels.ColumnDefinitions.Add(new ColumnDefinition());
        panels.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panels.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panels.Children.Add(form);
        panels.Children.Add(wrap);
        // Wide means the window is at least 1020 px (960 + 60); wrap then sits beside form in
        // column 1, and otherwise it drops to row 1 under form.
        void AdaptPanels() { var wide = ActualWidth - 60 >= 960; Grid.SetColumn(form, 0); Grid.SetRow(form, 0); Grid.SetColumn(wrap, wide ? 1 : 0); Grid.SetRow(wrap, wide ? 0 : 1); }
        AdaptPanels();
        panels.SizeChanged += (_, _) => AdaptPanels();
        Fields.Children.Add(panels);
        // From here on, helper calls add their controls to the form column.
        formColumn = form;
        Caption(() => T("productBasic"), true);
        var name = Input("productName", (string)old["name"] ?? "");
        var barcode = Input("barcode", (string)old["barcode"] ?? "");
        if (original == null) Caption(() => T("barcodeAuto"), false).FontSize = 12;
        var category = SearchCatalog("categoryLookup", categories, (string)old["category"]);
        var packRules = new StackPanel();
        form.Children.Add(packRules);
        // The parent product lookup and the pack size go into packRules, nested inside form.
        formColumn = packRules;
        // The product itself is excluded; which packaging may be a parent is set by SetAllowed below.
        var parent = SearchCatalog("parentProduct", products.Where(row => Id(row) != (original == null ? "" : Id(original))).ToList(), (string)old["parent"], true, null);
        var packSize = Input("unitsInPack", ((long?)old["packSize"] ?? 1).ToString());
        formColumn = form;
        var eligible = CatalogFlag("myKasihLabel", (bool?)old["myKasih"] ?? false);
        var active = CatalogFlag("available", (bool?)old["enabled"] != false);
        // earnsPoints is null when loyalty is unsupported, and the save then keeps the stored value.
        var earnsPoints = loyaltySupported ? CatalogFlag("loyaltyEligibleProduct", (bool?)old["earnsPoints"] ?? false) : null;
        formColumn = wrap;
        Caption(() => T("productPricing"), true);
        var saleUnit = CatalogChoice("productSaleUnit", (string)old["saleUnit"] ?? "unit", "unit", "kg");
        var byWeight = Caption(() => T("productKgPricing"), false);
        byWeight.FontSize = 12;
        DeskFieldPair(wrap, out var leftMoney, out var rightMoney);
        formColumn = leftMoney;
        var cost = Input("cost", AmountText((long?)old["cost"] ?? 0));
        formColumn = rightMoney;
        var retail = Input("retail", AmountText((long?)old["retail"] ?? 0));
        formColumn = wrap;
        var packaging = CatalogChoice("packaging", (string)old["packType"] ?? "unit", "unit", "pack", "carton");
        // Pack rules are hidden for single units. A pack may only have a unit as its parent, and a
        // carton a unit or a pack; rows without packType count as units.
        void RefreshPackaging()
        {
            string pack = ChoiceKey(packaging); packRules.Visibility = pack == "unit" ? Visibility.Collapsed : Visibility.Visible;
            parent.SetAllowed(row => { string kind = (string)Body(row)["packType"] ?? "unit"; return kind == "unit" || (pack == "carton" && kind == "pack"); });
        }
        packaging.SelectionChanged += (_, _) => RefreshPackaging();
        RefreshPackaging();
        DeskFieldPair(wrap, out var leftPricing, out var rightPricing);
        formColumn = leftPricing;
        // An existing basis-point discount opens the form in percent mode.
        var pricingMode = CatalogChoice("wholesaleStatus", (long?)old["discountBps"] > 0 ? "percentMode" : "priceMode", "priceMode", "percentMode");
        formColumn = rightPricing;
        var fixedPrice = ConditionalInput("wholesale", AmountText((long?)old["wholesale"] ?? 0), () => pricingMode.SelectedItem == null || (string)((ComboBoxItem)pricingMode.SelectedItem).Tag != "percentMode", pricingMode);
        // Basis points are shown as a percent: 1250 becomes 12.5.
        var percent = ConditionalInput("wholesalePercent", (long?)old["discountBps"] > 0 ? ((decimal)(long)old["discountBps"] / 100).ToString() : "", () => pricingMode.SelectedItem != null && (string)((ComboBoxItem)pricingMode.SelectedItem).Tag == "percentMode", pricingMode);
        DeskFieldPair(wrap, out var leftOffer, out var rightOffer);
        formColumn = leftOffer;
        var offer = CatalogChoice("offerStatus", (long?)old["promo"] > 0 ? "offerOn" : "offerOff", "offerOff", "offerOn");
        formColumn = rightOffer;
        var promoPrice = ConditionalInput("promoPrice", (long?)old["promo"] > 0 ? AmountText((long)old["promo"]) : "", () => offer.SelectedItem != null && (string)((ComboBoxItem)offer.SelectedItem).Tag == "offerOn", offer);
        DeskFieldPair(wrap, out var leftMember, out var rightMember);
        formColumn = leftMember;
        var member = CatalogChoice("memberStatus", (long?)old["memberPrice"] > 0 ? "memberOn" : "memberOff", "memberOff", "memberOn");
        formColumn = rightMember;
        var memberPrice = ConditionalInput("memberPrice", (long?)old["memberPrice"] > 0 ? AmountText((long)old["memberPrice"]) : "", () => member.SelectedItem != null && (string)((ComboBoxItem)member.SelectedItem).Tag == "memberOn", member);
        DeskFieldPair(wrap, out var leftLedger, out var rightLedger);
        formColumn = leftLedger;
        var book = CatalogChoice("ledgerType", (string)old["book"] ?? "generalBook", "generalBook", "bagBook", "mykBook");
        formColumn = rightLedger;
        // The kg field is filled only for bag or MyKasih ledgers, with grams shown as kilograms:
        // 2500 shows as 2.5, and a missing value defaults to 1000 and shows as 1.
        // The kg-per-item field applies only to a weighed book when the item is not sold by kg.
        var kg = ConditionalInput("kgUnit", ((string)old["book"] == "bagBook" || (string)old["book"] == "mykBook") ? ((decimal)((long?)old["kgUnit"] ?? 1000) / 1000).ToString(DisplayCulture) : "", () => ChoiceKey(book) != "generalBook" && ChoiceKey(saleUnit) != "kg", book, saleUnit);
        var bookKg = Caption(() => T("stockBookMeasuredKg"), false);
        bookKg.FontSize = 12;
        // The kg hint needs both a bag or MyKasih ledger and the kg sale unit, so it listens to
        // both choices.
        void RefreshBookKg() { byWeight.Visibility = Equals(((ComboBoxItem)saleUnit.SelectedItem)?.Tag, "kg") ? Visibility.Visible : Visibility.Collapsed; bookKg.Visibility = book.SelectedItem != null && (Equals(((ComboBoxItem)book.SelectedItem).Tag, "bagBook") || Equals(((ComboBoxItem)book.SelectedItem).Tag, "mykBook")) && Equals(((ComboBoxItem)saleUnit.SelectedItem)?.Tag, "kg") ? Visibility.Visible : Visibility.Collapsed; }
        saleUnit.SelectionChanged += (_, _) => RefreshBookKg();
        book.SelectionChanged += (_, _) => RefreshBookKg();
        RefreshBookKg();
        // Cleared so no later helper call adds controls to a column by accident.
        formColumn = null;
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        void ActionButton(string key, Action click, bool primary)
        {
            var button = new Button { Content = T(key), IsDefault = primary, Margin = new Thickness(8, 0, 0, 0) };
            button.Click += (_, _) => click();
            actions.Children.Add(button);
        }
        // The save button exists only with full access.
        if (fullAccess) ActionButton("saveProduct", () =>
        {
            var db = register;
            if (db == null) return;
            // Permission is checked again at click time, because it may have been withdrawn while
            // the page was open.
            if (!CanEditCatalog("product", original == null)) { ShowStatus("role_required"); return; }
            try
            {
                // Checks and the stored row as in the catalogue rules (ProductEditorScope.SaveProduct): fields the form does
                // not touch are kept from a clone of old; any failed check throws before saving.
                var catalog = db.Records("product");
                var row = (JObject)old.DeepClone();
                row["name"] = CatalogName(name.Text);
                // A category is required for new products and for products that already had one.
                if (category.Selected == null && (original == null || !string.IsNullOrEmpty((string)old["category"]))) throw new PortalError("categoryRequired");
                row["category"] = Id(category.Selected);
                // A blank barcode keeps the existing code, or gets one from NewBarcode.
                string code = barcode.Text.Trim();
                if (code.Length > 100) throw new PortalError("invalid");
                if (code.Length == 0) { string existing = (string)old["barcode"]; code = string.IsNullOrEmpty(existing) ? NewBarcode(catalog) : existing; }
                if (catalog.Any(other => Id(other) != Id(original) && string.Equals(((string)Body(other)["barcode"])?.Trim(), code, StringComparison.OrdinalIgnoreCase))) throw new PortalError("barcode_used");
                row["barcode"] = code;
                row["myKasih"] = eligible.IsChecked == true;
                if (earnsPoints != null) row["earnsPoints"] = earnsPoints.IsChecked == true;
                row["enabled"] = active.IsChecked == true;
                row["cost"] = Units(cost.Text, 100, 0, 99999999);
                long retailPrice = Units(retail.Text, 100, 0, 99999999);
                row["retail"] = retailPrice;
                string pack = ChoiceKey(packaging);
                if (pack != "unit" && parent.Selected == null) throw new PortalError("parentRequired");
                // A product that already has children cannot become a carton, nor a pack while a
                // pack lists it as parent.
                if (original != null && pack != "unit" && catalog.Any(other => (string)Body(other)["parent"] == Id(original) && (pack == "carton" || (string)Body(other)["packType"] == "pack"))) throw new PortalError("packUsed");
                row["packType"] = pack;
                row["parent"] = pack == "unit" ? "" : Id(parent.Selected);
                row["packSize"] = pack == "unit" ? 1 : Units(packSize.Text, 1, 1, 10000);
                // A percentage is stored as discountBps (1 to 10000) and the wholesale price is
                // derived from retail, rounding half up.
                long percentage = ChoiceKey(pricingMode) == "percentMode" ? Units(percent.Text, 100, 1, 10000) : 0;
                row["discountBps"] = percentage;
                row["wholesale"] = percentage > 0 ? (retailPrice * (10000 - percentage) + 5000) / 10000 : Units(fixedPrice.Text, 100, 0, 99999999);
                row["promo"] = ChoiceKey(offer) == "offerOn" ? Units(promoPrice.Text, 100, 1, 99999999) : 0;
                row["memberPrice"] = ChoiceKey(member) == "memberOn" ? Units(memberPrice.Text, 100, 1, 99999999) : 0;
                string ledger = ChoiceKey(book);
                string selectedSaleUnit = ChoiceKey(saleUnit);
                row["book"] = ledger;
                row["saleUnit"] = selectedSaleUnit;
                if (selectedSaleUnit != "kg" && ledger != "generalBook" && string.IsNullOrWhiteSpace(kg.Text)) throw new PortalError("stockBookWeightRequired");
                // Items sold by kg always get 1000; a general book keeps the stored kgUnit.
                row["kgUnit"] = selectedSaleUnit == "kg" ? 1000 : ledger == "generalBook" ? (long?)old["kgUnit"] ?? 1000 : Units(kg.Text, 1000, 1, 99999999);
                RequirePermission(original == null ? "productAdd" : "productEdit");
                db.Save("product", row, original);
                // The page is left only after a successful save; on any error the page stays open
                // with its input.
                back();
            }
            // Day-close/alert can flush the same database between validation and write; report the entry failure rather than crashing.
            catch (PortalError ex) { ShowStatus(ex.Message); Status.BringIntoView(); }
            catch (IOException) { ShowStatus("error"); }
        }, true);
        // Cancel leaves the page without saving.
        ActionButton("cancel", back, false);
        Fields.Children.Add(actions);
    }
    /// <summary>
    /// Makes an 11-character code: "2" followed by ten digits taken from the GUID's first eight
    /// bytes modulo 10^10, zero-padded, so a suffix of 42 gives "20000000042". It repeats until the
    /// code matches no existing barcode, ignoring case.
    /// </summary>
    private static string NewBarcode(List<JObject> products)
    {
        var used = new HashSet<string>(products.Select(row => ((string)Body(row)["barcode"])?.Trim()), StringComparer.OrdinalIgnoreCase);
        string code;
        do
        {
            ulong suffix = BitConverter.ToUInt64(Guid.NewGuid().ToByteArray(), 0) % 10000000000UL;
            code = "2" + suffix.ToString("D10", CultureInfo.InvariantCulture);
        } while (used.Contains(code));
        return code;
    }
    /// <summary>
    /// Adds a checkbox with a translated label to the current form panel.
    /// </summary>
    private CheckBox CatalogFlag(string key, bool value)
    {
        var flag = new CheckBox { IsChecked = value, Content = T(key), Margin = new Thickness(0, 10, 0, 0) };
        FormFields.Children.Add(flag);
        return flag;
    }
    /// <summary>
    /// Selects the choice whose tag equals the stored key; an unknown or missing key falls back to
    /// the first choice, so a box never starts empty.
    /// </summary>
    private ComboBox CatalogChoice(string key, string selected, params string[] choices)
    {
        Caption(() => T(key), false);
        var box = new ComboBox { MinHeight = 31 };
        AutomationProperties.SetName(box, T(key));
        // Storage keys stay in the tags; each choice is displayed in the active language.
        foreach (var choice in choices) box.Items.Add(new ComboBoxItem { Content = T(choice), Tag = choice });
        box.SelectedItem = box.Items.Cast<ComboBoxItem>().FirstOrDefault(item => Equals(item.Tag, selected)) ?? box.Items[0];
        FormFields.Children.Add(box);
        return box;
    }

    /// <summary>
    /// Relies on a selection always being present, which CatalogChoice guarantees.
    /// </summary>
    private static string ChoiceKey(ComboBox box) => (string)((ComboBoxItem)box.SelectedItem).Tag!;

    // Conditional fields belong to the column being built; do not let their dynamic visibility leak into the next column.
    private TextBox ConditionalInput(string key, string value, Func<bool> visible, params ComboBox[] triggers)
    {
        // The input is wrapped in its own panel inside the current column, so collapsing the panel
        // hides the field and its caption together; formColumn is then restored for the next
        // sibling.
        var parent = formColumn;
        var field = new StackPanel();
        parent.Children.Add(field);
        formColumn = field;
        var input = Input(key, value);
        formColumn = parent;
        void Refresh() => field.Visibility = visible() ? Visibility.Visible : Visibility.Collapsed;
        // Any of the trigger choices re-evaluates visibility, and Refresh also runs once now to
        // set the initial state.
        foreach (var trigger in triggers) trigger.SelectionChanged += (_, _) => Refresh();
        Refresh();
        return input;
    }
    /// <summary>
    /// Adds a caption and a catalogue lookup over the given rows to the current form panel, with
    /// the stored value preselected; the lookup is returned so the caller can read its Selected
    /// record.
    /// </summary>
    private StaffPortal.CatalogLookup SearchCatalog(string key, List<JObject> rows, string selected, bool barcode = false, Action<JObject> onPicked = null)
    {
        Caption(() => T(key), false);
        var lookup = new StaffPortal.CatalogLookup(rows, selected, barcode, T(key), onPicked);
        FormFields.Children.Add(lookup.View);
        return lookup;
    }
    /// <summary>
    /// A "CEO" role receives every permission in every section. Any other role receives the default
    /// views, plus the permissions of each section whose Source appears among its groups, minus
    /// customerPricing. customerPricing is added only when it is itself one of the groups. For
    /// example, groups A and customerPricing give the defaults, section A's other permissions, and
    /// customerPricing.
    /// </summary>
    private static IEnumerable<string> ExpandLegacyJobPermissions(IEnumerable<string> groups, string role)
    {
        // Older jobs had only coarse section labels; a CEO role receives every section.
        if (role == "CEO") return JobPermissionSections.SelectMany(section => section.Permissions);
        var selected = groups.ToHashSet();
        return DefaultJobViews
            .Concat(JobPermissionSections.Where(section => selected.Contains(section.Source))
                // Pricing controls are granted only through the explicit grouped permission.
                .SelectMany(section => section.Permissions.Where(permission => permission != "customerPricing")))
            .Concat(selected.Contains("customerPricing") ? new[] { "customerPricing" } : Array.Empty<string>());
    }
    /// <summary>
    /// Fetches the company's jobs and hands the list to ShowJobs along with the back action.
    /// </summary>
    private async Task Jobs(JToken company, Action back)
    {
        JObject result = await Request("jobs/list", new JObject
        {
            ["company_id"] = company["id"]
        });
        ShowJobs(company, (JArray)result["jobs"], back);
    }
}

/// <summary>
/// Typography for figures that change in place: tabular lining digits keep a ticking number at a
/// fixed width.
/// </summary>
internal static class TextFeatures
{
    public static void FontFeatures(TextBlock text)
    {
        System.Windows.Documents.Typography.SetNumeralAlignment(text, FontNumeralAlignment.Tabular);
        System.Windows.Documents.Typography.SetNumeralStyle(text, FontNumeralStyle.Lining);
    }
}
