/*
 * Builds and runs the themed modal dialog whose layout is declared in DeskDialog.xaml. The
 * constructor fills the heading, icon, cancel button and palette, then sizes the card to the
 * owner. Callers add choice tiles, text fields or a confirm button before showing the dialog,
 * because the Loaded handler is what reads the focus request. The dialog always ends through
 * DialogResult: a tile or a passing Accept sets true, while Dismiss or Escape sets false, and
 * Selection records which tile was picked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RenteRo.External
{
    /// <summary>
    /// Premium dialog. Frameless and rounded, rendered in full color like
    /// any other card.
    /// </summary>
    public partial class DeskDialog : Window
    {
        /// <summary>
        /// Holds the key of the clicked choice tile; stays null when the dialog closes through
        /// Dismiss, Escape or Accept.
        /// </summary>
        public string Selection { get; private set; }
        /// <summary>
        /// Read only by the Loaded handler, so FocusOnOpen has to be called before the dialog is
        /// shown to have any effect.
        /// </summary>
        private Control initialFocus;
        private bool selectOnOpen;
        /// <summary>
        /// Kept so SetConfirmation can redraw the same icon in the danger ink.
        /// </summary>
        private readonly string iconKey;

        /// <summary>
        /// owner must not be null, since its Language and ActualWidth are read right away.
        /// </summary>
        public DeskDialog(Window owner, bool dark, string title, string message, string icon, string cancel, double preferredWidth = 520)
        {
            InitializeComponent();
            Owner = owner;
            Language = owner.Language;
            Title = Question.Text = title;
            Description.Text = message;
            // Collapsing an empty description also removes its 8-pixel top margin from the layout.
            Description.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
            iconKey = icon;
            DialogIcon.Content = RegisterDashboard.Icon(icon, null, 25, "DeskAccentInk");
            Dismiss.Content = cancel;
            // Setting DialogResult closes the window, which works only when it was opened with
            // ShowDialog.
            Dismiss.Click += (_, _) => DialogResult = false;
            // The palette goes into this window's own Resources, so the XAML's DynamicResource
            // references resolve to the chosen theme without touching application resources.
            DeskPalette.Apply(Resources, dark);
            // Keeps 20 pixels clear on each side: an owner 500 wide gives min(520, 460) = 460,
            // while an owner not yet laid out (ActualWidth 0) gets the full 520.
            Surface.Width = owner.ActualWidth > 40
                ? Math.Min(preferredWidth, owner.ActualWidth - 40)
                : preferredWidth;
            // Two tile columns fit only from 420 up, so the 460 card above gets two columns and a
            // 400 card gets one.
            Choices.Columns = Surface.Width < 420 ? 1 : 2;

            Loaded += (_, _) =>
            {
                Control focus = initialFocus ?? Dismiss;
                Keyboard.Focus(focus);
                // Selecting all text applies only when the focused control is a TextBox; other
                // controls just get focus.
                if (selectOnOpen && focus is TextBox box) box.SelectAll();

                // Premium open: the card fades in and settles, with a
                // slight size bloom. Skipped for reduced-motion users.
                if (!SystemParameters.ClientAreaAnimation) return;
                // Fades from 0 to 1 while scaling from 0.96 to 1 over 220 ms, about the centre set
                // by RenderTransformOrigin in the XAML.
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                var span = TimeSpan.FromMilliseconds(220);
                Root.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, span) { EasingFunction = ease });
                Zoom.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.96, 1, span) { EasingFunction = ease });
                Zoom.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.96, 1, span) { EasingFunction = ease });
            };

            // The title is the dialog's accessible name.
            System.Windows.Automation.AutomationProperties.SetName(this, title);
        }

        internal void FocusOnOpen(Control control, bool selectAll = false)
        {
            initialFocus = control;
            selectOnOpen = selectAll;
        }

        public void SetEyebrow(string text)
        {
            Eyebrow.Text = text;
            Eyebrow.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Replaces the whole icon frame, so a later destructive SetConfirmation recolours a frame
        /// that is no longer displayed.
        /// </summary>
        public void ShowAvatar(string name)
        {
            Badge.Content = DeskParts.Avatar(name, 52);
        }

        /// <summary>
        /// Each call shows the tile grid and appends one tile; the UniformGrid wraps tiles into the
        /// column count fixed in the constructor.
        /// </summary>
        public void AddChoice(string key, string title, string icon, string kind)
        {
            Choices.Visibility = Visibility.Visible;
            var label = new TextBlock
            {
                Text = title,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0),
            };
            var badge = DeskParts.IconBadge(icon, kind, 40);
            badge.HorizontalAlignment = HorizontalAlignment.Left;
            var content = new StackPanel();
            content.Children.Add(badge);
            content.Children.Add(label);

            var tile = new Button
            {
                Style = (Style)FindResource("Tile"),
                Content = content,
                Padding = new Thickness(16, 14, 16, 14),
                Margin = new Thickness(5),
                MinHeight = 104,
            };
            System.Windows.Automation.AutomationProperties.SetName(tile, title);
            tile.Click += (_, _) =>
            {
                // Selection is written before DialogResult because setting DialogResult closes the
                // window.
                Selection = key;
                DialogResult = true;
            };
            Choices.Children.Add(tile);
        }

        public void SetConfirmation(string label, bool destructive,
                                    Func<bool> canAccept = null)
        {
            Accept.Content = label;
            Accept.Visibility = Visibility.Visible;
            // Both button styles are looked up from this window upward, so one of them must be
            // reachable from here or FindResource throws.
            Accept.Style = (Style)FindResource(destructive ? "DeskDangerButton" : "DeskPrimaryButton");
            Accept.MinHeight = 40;
            Accept.Click += (_, _) =>
            {
                // With no predicate the button accepts unconditionally; otherwise a false result
                // keeps the dialog open.
                if (canAccept == null || canAccept()) DialogResult = true;
            };
            if (destructive)
            {
                IconFrame.SetResourceReference(Border.BackgroundProperty, "DeskDangerSoft");
                DialogIcon.Content = RegisterDashboard.Icon(iconKey, null, 25, "DeskDangerInk");
            }
        }

        /// <summary>
        /// A null validator makes a read-only display field with no Save button; otherwise the
        /// validator returns null to accept or an error message to show.
        /// </summary>
        public void AddTextField(string label, string value, string save,
                                 Func<string, string> validateAndSave)
        {
            var input = AddInput(label, value, validateAndSave is null);
            if (validateAndSave is null) return;
            FocusOnOpen(input);
            SetFormSubmit(save, () =>
            {
                string error = validateAndSave(input.Text);
                // On failure focus returns to the field so the user can correct it at once.
                if (error is not null) input.Focus();
                return error;
            });
        }

        internal TextBox AddInput(string label, string value, bool readOnly = false)
        {
            var input = new TextBox { Text = value, IsReadOnly = readOnly };
            System.Windows.Automation.AutomationProperties.SetName(input, label);
            var caption = new TextBlock
            {
                Text = label,
                Margin = new Thickness(0, 18, 0, 7),
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
            };
            caption.SetResourceReference(TextBlock.ForegroundProperty, "DeskMuted");
            Form.Children.Add(caption);
            Form.Children.Add(input);
            return input;
        }

        /// <summary>
        /// The error line is appended after the fields present at this moment, so it should be
        /// called after the last AddInput to sit below them.
        /// </summary>
        internal void SetFormSubmit(string save, Func<string> validateAndSave)
        {
            var error = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 8, 0, 0),
                Visibility = Visibility.Collapsed,
                FontSize = 13,
            };
            error.SetResourceReference(TextBlock.ForegroundProperty, "DeskDangerInk");
            System.Windows.Automation.AutomationProperties.SetLiveSetting(error,
                System.Windows.Automation.AutomationLiveSetting.Polite);
            Form.Children.Add(error);
            // Marking Accept as default lets Enter in any field run the same validation as a
            // click.
            Accept.IsDefault = true;

            SetConfirmation(save, false, () =>
            {
                string problem = validateAndSave();
                if (problem is null) return true;
                error.Text = problem;
                error.Visibility = Visibility.Visible;
                return false;
            });
        }

        /// <summary>
        /// Escape with no modifier keys cancels the dialog, unless an earlier handler took the key
        /// or a context menu holds mouse capture.
        /// </summary>
        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Handled || e.Key != System.Windows.Input.Key.Escape
                || System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.None) return;
            if (!e.IsRepeat && System.Windows.Input.Mouse.Captured is ContextMenu) return;
            // Repeated Escapes from a held key are swallowed but never close anything, and a true
            // result from StaffPortal.CloseKeyboardPopup keeps the dialog open.
            e.Handled = true;
            if (!e.IsRepeat && !StaffPortal.CloseKeyboardPopup(this)) DialogResult = false;
        }
    }
}
