/*
 * Shows a receipt as page images with controls for paper size, paging and zoom. Show stores the
 * receipt, Format paginates it for the chosen paper and returns to the first page, and Draw
 * updates the controls for the current page before calling RenderPaper. RenderPaper sets the
 * page's on-screen width and fetches a bitmap only when the resolution bucket it needs has
 * changed. Viewport width changes, loading and screen DPI changes are collected by a one-shot
 * timer, so RenderPaper runs once after they settle.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace RenteRo.External
{
    internal sealed class SalesReceiptPreview : DockPanel
    {
        private readonly ComboBox paper;
        private readonly ComboBox zoom;
        private readonly ScrollViewer scroll;
        private readonly Image sheet;
        private readonly Button previous;
        private readonly Button next;
        private readonly TextBlock pageNumber;
        private readonly TextBlock empty;
        private readonly Border page;
        private readonly DispatcherTimer previewResize;
        /// <summary>
        /// Entries line up with the zoom items: 0 belongs to the fit-width item, and the rest give
        /// 100%, 125%, 150% and 200%.
        /// </summary>
        private static readonly double[] ZoomLevels = { 0, 1, 1.25, 1.5, 2 };
        private SalesReceiptLayout.Pages pages;
        private SalesReceipt receipt;
        /// <summary>
        /// Zero-based current page; it stays in range only because Draw disables the buttons at
        /// either end.
        /// </summary>
        private int index;
        /// <summary>
        /// Zero means the shown bitmap does not yet match the current page, so the next RenderPaper
        /// always fetches one.
        /// </summary>
        private int renderedDpi;

        public SalesReceiptPreview(Func<string, string> text, bool thermal)
        {
            Focusable = true;
            AutomationProperties.SetName(this, text("invoicePreview"));
            var controls = new WrapPanel { Margin = new Thickness(0, 4, 0, 7) };
            DockPanel.SetDock(controls, Dock.Top);
            Children.Add(controls);
            paper = new ComboBox { MinWidth = 72, Margin = new Thickness(0, 0, 6, 0) };
            paper.Items.Add("A4");
            paper.Items.Add("58 mm");
            // Format treats index 1 as the thermal flag, so the order of these items matters.
            paper.SelectedIndex = thermal ? 1 : 0;
            AutomationProperties.SetName(paper, text("receiptPaper"));
            controls.Children.Add(paper);
            previous = PageButton("‹", text("previousPage"));
            next = PageButton("›", text("nextPage"));
            pageNumber = new TextBlock { VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(7, 0, 7, 0) };
            pageNumber.SetResourceReference(TextBlock.ForegroundProperty, "DeskMuted");
            controls.Children.Add(previous);
            controls.Children.Add(pageNumber);
            controls.Children.Add(next);
            zoom = new ComboBox { MinWidth = 90, Margin = new Thickness(7, 0, 0, 0) };
            zoom.Items.Add(text("receiptFitWidth"));
            // The first level is skipped because the fit-width item was already added.
            foreach (var value in System.Linq.Enumerable.Skip(ZoomLevels, 1))
                zoom.Items.Add((value * 100).ToString("0") + "%");
            zoom.SelectedIndex = 0;
            AutomationProperties.SetName(zoom, text("receiptZoom"));
            controls.Children.Add(zoom);
            // Draw re-renders right away, since the page change resets renderedDpi.
            previous.Click += (_, __) => { index--; Draw(); };
            next.Click += (_, __) => { index++; Draw(); };
            // A new paper size repaginates and goes back to page one.
            paper.SelectionChanged += (_, __) => Format();
            empty = new TextBlock { Text = text("invoiceChoose"),
                Margin = new Thickness(12), TextWrapping = TextWrapping.Wrap };
            empty.SetResourceReference(TextBlock.ForegroundProperty, "DeskMuted");
            var viewer = new Grid();
            viewer.Children.Add(empty);
            sheet = new Image { Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top };
            RenderOptions.SetBitmapScalingMode(sheet, BitmapScalingMode.HighQuality);
            page = new Border { Child = sheet, Background = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(7, 9, 7, 12) };
            scroll = new ScrollViewer { Content = page,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Focusable = false };
            scroll.SetResourceReference(BackgroundProperty, "DeskRaised");
            // Each QueueResize restarts this timer, so a burst of resizes produces a single render
            // 120 ms after the last one.
            previewResize = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(120) };
            // Stopping inside Tick makes the timer fire only once per queue.
            previewResize.Tick += (_, __) => { previewResize.Stop(); RenderPaper(); };
            scroll.ScrollChanged += (_, e) =>
                { if (e.ViewportWidthChange != 0) QueueResize(); };
            zoom.SelectionChanged += (_, __) => RenderPaper();
            Loaded += (_, __) => QueueResize();
            Unloaded += (_, __) => previewResize.Stop();
            viewer.Children.Add(scroll);
            Children.Add(viewer);
            // With no receipt yet, this shows the prompt and disables every control.
            Draw();
        }

        private static Button PageButton(string label, string name)
        {
            var button = new Button { Content = label, MinWidth = 31,
                Padding = new Thickness(8, 2, 8, 2) };
            AutomationProperties.SetName(button, name);
            return button;
        }

        /// <summary>
        /// Passing null clears the preview.
        /// </summary>
        public void Show(SalesReceipt value)
        {
            receipt = value;
            Format();
        }

        private void Format()
        {
            pages = receipt == null ? null : SalesReceiptLayout.Paginate(receipt, paper.SelectedIndex == 1);
            index = 0;
            Draw();
        }

        private void Draw()
        {
            var has = pages != null;
            paper.IsEnabled = has;
            zoom.IsEnabled = has;
            previous.IsEnabled = has && index > 0;
            // When pages is null the && stops before PageCount is read.
            next.IsEnabled = has && index + 1 < pages.PageCount;
            pageNumber.Text = has ? (index + 1) + " / " + pages.PageCount : "";
            empty.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
            scroll.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            // Forces RenderPaper to fetch the new page even if the resolution bucket is unchanged.
            renderedDpi = 0;
            if (has) RenderPaper();
            else sheet.Source = null;
            scroll.ScrollToHome();
        }

        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            // Skips the call when the timer has not been created yet.
            if (previewResize != null) QueueResize();
        }

        private void QueueResize()
        {
            previewResize.Stop();
            // Without pages this only cancels a pending render.
            if (pages != null) previewResize.Start();
        }

        private void RenderPaper()
        {
            if (pages == null) return;
            // SelectedIndex -1 (no selection) is treated as fit width.
            var level = ZoomLevels[Math.Max(0, zoom.SelectedIndex)];
            var fit = level == 0;
            var paperWidth = pages.PageSize.Width;
            // Before the first layout the viewport width can be 0, so the control's width is used
            // instead. If both are 0, fit falls back to the paper width.
            var available = scroll.ViewportWidth > 0
                ? scroll.ViewportWidth
                : scroll.ActualWidth;
            // Example: paper 400, viewport 300 gives 300 − 14 = 286, which is never wider than the
            // paper and never below 1. At 150% zoom the width is 600.
            var width = fit && available > 0
                ? Math.Min(paperWidth, Math.Max(1,
                    available - page.Margin.Left - page.Margin.Right))
                : paperWidth * (fit ? 1 : level);
            page.Width = width;
            scroll.HorizontalScrollBarVisibility = fit
                ? ScrollBarVisibility.Disabled
                : ScrollBarVisibility.Auto;
            // 192 is used at the paper's natural width and scales with the displayed width and the
            // screen scale. Example: 286/400 × 192 × 1.25 = 171.6, which rounds up to 192 in steps
            // of 24 and is then held between 120 and 288.
            var logicalDpi = 192 * width / paperWidth
                * VisualTreeHelper.GetDpi(sheet).DpiScaleX;
            var rounded = (int)Math.Max(120, Math.Min(288,
                Math.Ceiling(logicalDpi / 24.0) * 24));
            // Within the same bucket the current bitmap is kept, and the Uniform stretch resizes
            // it to fit.
            if (renderedDpi == rounded) return;
            sheet.Source = pages.PreviewImage(index, rounded);
            renderedDpi = rounded;
        }
    }
}
