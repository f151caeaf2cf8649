/*
 * Builds themed UI pieces from code, with every colour given as a palette resource key so it
 * follows whichever palette sits above it. DevicePreview draws a device from rounded rectangles on
 * a fixed 184 by 120 canvas inside a Viewbox, and one shared TranslateTransform slides the receipt
 * or till between a rest and an active offset when Play runs. DeskParts offers static factories
 * for cards, icon badges, status pills, avatars, text and dividers. Its Tone method maps a kind
 * word to a pair of background and ink keys, which IconBadge, StatusPill and DevicePreview all
 * use.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace RenteRo.External
{
    /// <summary>
    /// A centered miniature of a device on the POS — a receipt printer, a
    /// cash drawer, a customer display. Primitives only: theme colors and
    /// zero image assets, so nothing fights the dialog behind it.
    /// </summary>
    internal sealed class DevicePreview : Border
    {
        /// <summary>
        /// The monitor has no moving part, so Play does nothing visible for it.
        /// </summary>
        internal enum Type { Printer, Drawer, Monitor }

        private readonly double rest;   // offset of the moving part at rest
        private readonly double active; // offset of the moving part while acting
        /// <summary>
        /// Shared by whichever moving canvas the constructor builds, so only one part moves per
        /// preview.
        /// </summary>
        private readonly TranslateTransform movement = new();

        /// <summary>
        /// Tone keys: monitor uses success, drawer uses info, printer falls to accent, which gives
        /// DeskPrimary and DeskAccentInk.
        /// </summary>
        internal DevicePreview(Type type)
        {
            Height = 128;
            Margin = new Thickness(0, 5, 0, 3);
            CornerRadius = new CornerRadius(13);
            (string soft, string ink) = DeskParts.Tone(type switch
            {
                Type.Monitor => "success",
                Type.Drawer => "info",
                _ => "accent",
            });
            SetResourceReference(BackgroundProperty, soft);

            // The Border is 128 high and the Viewbox margin takes 4 + 4, leaving exactly 120;
            // DownOnly then shrinks the stage in narrow slots but never enlarges it.
            const double designWidth = 184, designHeight = 120;
            Canvas stage = new() { Width = designWidth, Height = designHeight,
                                   ClipToBounds = true };
            // A Viewbox letterboxes to the stage's own 184:120, so a slot of a
            // different shape keeps every piece legible instead of cropping.
            Child = new Viewbox { Child = stage, StretchDirection = StretchDirection.DownOnly,
                                  Margin = new Thickness(0, 4, 0, 4) };

            if (type == Type.Printer)
            {
                // The printer; the receipt waits hidden in the slot and
                // slides out below it when printing.
                AddRectangle(stage, 58, 13, 68, 38, 4, "DeskCard", "DeskAccentInk");
                AddRectangle(stage, 32, 33, 120, 49, 12, "DeskCard", "DeskAccentInk");
                AddRectangle(stage, 54, 60, 76, 7, 3, "DeskAccentInk");
                AddRectangle(stage, 128, 44, 8, 5, 2, "DeskAccentInk");
                // This clipping window at (57, 66) is what hides the receipt: it shows only paper
                // that has slid below its top edge.
                Canvas window = new() { Width = 70, Height = 53, ClipToBounds = true };
                Canvas.SetLeft(window, 57);
                Canvas.SetTop(window, 66);
                stage.Children.Add(window);
                Canvas paper = new() { RenderTransform = movement };
                window.Children.Add(paper);
                AddRectangle(paper, 3, 0, 64, 40, 4, "DeskCard", "DeskAccentInk");
                AddRectangle(paper, 13, 12, 42, 2, 1, "DeskAccentInk");
                AddRectangle(paper, 13, 20, 34, 2, 1, "DeskMuted");
                AddRectangle(paper, 13, 28, 41, 2, 1, "DeskMuted");
                // The sheet is 40 high, so at -39 all but its last pixel is clipped above the
                // window; at 4 it spans 4 to 44, fully inside the 53-high window.
                rest = -39;
                active = 4;
            }
            else if (type == Type.Drawer)
            {
                // The cash drawer; opening slides the till down out of
                // the cabinet.
                AddRectangle(stage, 26, 23, 132, 57, 10, "DeskCard", ink);
                AddRectangle(stage, 38, 51, 108, 23, 5, ink);
                // The till moves as one group, so its slots and handle travel together.
                Canvas till = new() { RenderTransform = movement };
                stage.Children.Add(till);
                AddRectangle(till, 34, 49, 116, 47, 7, "DeskCard", ink);
                AddRectangle(till, 45, 57, 26, 14, 3, soft, "DeskStroke");
                AddRectangle(till, 79, 57, 26, 14, 3, soft, "DeskStroke");
                AddRectangle(till, 113, 57, 26, 14, 3, soft, "DeskStroke");
                AddRectangle(till, 74, 81, 36, 5, 2, ink);
                // Moving from -1 to 18 lowers the till 19 pixels, taking its bottom edge from 95
                // to 114, still inside the 120-high clipped stage.
                rest = -1;
                active = 18;
            }
            else
            {
                // The customer display with its stand, built from rectangles.
                AddRectangle(stage, 32, 17, 120, 70, 9, "DeskCard", ink);
                AddRectangle(stage, 86, 87, 12, 14, 2, ink);
                AddRectangle(stage, 65, 101, 54, 5, 2, ink);
                AddRectangle(stage, 46, 34, 60, 5, 2, "DeskMuted");
                AddRectangle(stage, 46, 47, 47, 4, 2, "DeskMuted");
                AddRectangle(stage, 105, 59, 33, 10, 3, ink);
                // Rest and active are equal here, so the animation holds the screen still.
                rest = active = 0;
            }
            // Sets the starting pose before any Play, so the printer's receipt begins hidden.
            movement.Y = rest;
        }

        /// <summary>The device acting — the receipt printing, the drawer
        /// opening — then settling back, so a settings page can let the
        /// feature explain itself in motion.</summary>
        internal void Play()
        {
            // Keyframes: rest at 0 ms, eased out to active by 650 ms (20 ms when animations are
            // off), held until 1750 ms, then linear back to rest by 1950 ms. BeginAnimation
            // replaces any running animation, so a second Play restarts from rest.
            DoubleAnimationUsingKeyFrames motion = new();
            motion.KeyFrames.Add(new LinearDoubleKeyFrame(rest, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            motion.KeyFrames.Add(new EasingDoubleKeyFrame(active, KeyTime.FromTimeSpan(
                TimeSpan.FromMilliseconds(SystemParameters.ClientAreaAnimation ? 650 : 20)),
                new CubicEase { EasingMode = EasingMode.EaseOut }));
            motion.KeyFrames.Add(new LinearDoubleKeyFrame(active, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1750))));
            motion.KeyFrames.Add(new LinearDoubleKeyFrame(rest, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1950))));
            movement.BeginAnimation(TranslateTransform.YProperty, motion);
        }

        /// <summary>
        /// fill and stroke are resource keys, not colours. The position uses Canvas attached
        /// properties, so it takes effect only when target is a Canvas, and a null stroke leaves
        /// the thickness at 0.
        /// </summary>
        internal static Rectangle AddRectangle(Panel target, double x, double y, double w, double h,
                                               double radius, string fill, string stroke = null)
        {
            Rectangle shape = new()
            {
                Width = w, Height = h, RadiusX = radius, RadiusY = radius,
                StrokeThickness = stroke is null ? 0 : 2,
            };
            shape.SetResourceReference(Shape.FillProperty, fill);
            if (stroke is not null) shape.SetResourceReference(Shape.StrokeProperty, stroke);
            Canvas.SetLeft(shape, x);
            Canvas.SetTop(shape, y);
            target.Children.Add(shape);
            return shape;
        }
    }

    /// <summary>
    /// Small UI building blocks shared by the modern settings surfaces, so
    /// badges, status pills, avatars and cards stay visually identical
    /// everywhere: Digital Desk parts on the theme's tones (neutral /
    /// accent / success / warning / info / danger), over DeskCard-colored
    /// surfaces.
    /// </summary>
    internal static class DeskParts
    {
        /// <summary>
        /// kind → (soft background key, foreground key).
        /// </summary>
        public static (string Background, string Ink) Tone(string kind)
        {
            // Any unlisted kind, null included, falls to the neutral pair.
            return kind switch
            {
                "success" => ("DeskSuccessSoft", "DeskSuccess"),
                "warning" => ("DeskWarningSoft", "DeskWarning"),
                "info" => ("DeskInfoSoft", "DeskInfo"),
                "danger" => ("DeskDangerSoft", "DeskDangerInk"),
                "accent" => ("DeskPrimary", "DeskAccentInk"),
                _ => ("DeskNeutralSoft", "DeskMuted"),
            };
        }

        /// <summary>The standard grouped card; put content in the returned panel.</summary>
        public static Border Card(out StackPanel content, Thickness? padding = null)
        {
            // The 16-pixel top margin spaces cards stacked one after another.
            content = new StackPanel();
            var card = new Border
            {
                Child = content,
                CornerRadius = new CornerRadius(22),
                Padding = padding ?? new Thickness(24, 20, 24, 22),
                Margin = new Thickness(0, 16, 0, 0),
                BorderThickness = new Thickness(1),
            };
            card.SetResourceReference(Border.BackgroundProperty, "DeskCard");
            card.SetResourceReference(Border.BorderBrushProperty, "DeskStroke");
            return card;
        }

        /// <summary>A rounded tinted square carrying an icon.</summary>
        public static Border IconBadge(string icon, string kind = "accent", double size = 40)
        {
            (string soft, string ink) = Tone(kind);
            // Proportions follow size: at 40 the corners round by 12 and the icon is drawn at
            // 20.8.
            var badge = new Border
            {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(size * 0.3),
                Child = RegisterDashboard.Icon(icon, null, size * 0.52, ink),
                VerticalAlignment = VerticalAlignment.Top,
            };
            badge.SetResourceReference(Border.BackgroundProperty, soft);
            return badge;
        }

        /// <summary>
        /// A tinted pill: a leading dot plus label text. The label is
        /// returned so callers can update it in place. Workflow chips pass
        /// <paramref name="round"/> = false and get a rounded rectangle.
        /// </summary>
        public static Border StatusPill(string kind, out TextBlock label,
                                        double fontSize = 12, bool round = true)
        {
            (string soft, string ink) = Tone(kind);
            var dot = new Ellipse
            {
                Width = 7,
                Height = 7,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            dot.SetResourceReference(Shape.FillProperty, ink);
            label = new TextBlock
            {
                FontSize = fontSize,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap,
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, ink);
            // A chip body can wrap to two lines, where a center-aligned dot
            // floats beside the text: pin it to the first line instead.
            var content = new DockPanel();
            // Round pills keep one line, so the dot is centred; chips pin it to the top with a
            // 6-pixel offset so it lines up with the first line of wrapped text.
            dot.VerticalAlignment = round ? VerticalAlignment.Center : VerticalAlignment.Top;
            if (!round) dot.Margin = new Thickness(0, 6, 8, 0);
            DockPanel.SetDock(dot, Dock.Left);
            content.Children.Add(dot);
            content.Children.Add(label);

            // A radius of 999 exceeds half of any pill height, so the ends come out fully round.
            var pill = new Border
            {
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(10, 4, 11, 4),
                Child = content,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
            };
            pill.SetResourceReference(Border.BackgroundProperty, soft);
            if (round) PillRadius.Keep(pill);
            else pill.CornerRadius = new CornerRadius(14);
            return pill;
        }

        /// <summary>A circular initials avatar in the settings accent tone.</summary>
        public static Border Avatar(string name, double size = 36)
        {
            // Takes the first letter of at most two space-separated words, upper-cased: "north
            // east west" gives "NE", and a null name becomes "?".
            string initials = string.Concat((name ?? "?").Split(new[] { ' ' },
                StringSplitOptions.RemoveEmptyEntries).Take(2).Select(part => char.ToUpperInvariant(part[0])));
            var text = new TextBlock
            {
                Text = initials.Length == 0 ? "?" : initials,
                FontWeight = FontWeights.SemiBold,
                FontSize = size * 0.38,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            text.SetResourceReference(TextBlock.ForegroundProperty, "DeskAccentInk");
            var avatar = new Border
            {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(size / 2),
                Child = text,
            };
            avatar.SetResourceReference(Border.BackgroundProperty, "DeskPrimary");
            return avatar;
        }

        /// <summary>Standard small text block in the theme tone.</summary>
        public static TextBlock Text(double size = 14, bool bold = false,
                                     string brushKey = "DeskInk")
        {
            // Wrapping is always on; bold maps to SemiBold, matching the other parts.
            var block = new TextBlock { FontSize = size, TextWrapping = TextWrapping.Wrap };
            if (bold) block.FontWeight = FontWeights.SemiBold;
            block.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
            return block;
        }

        /// <summary>A hairline divider.</summary>
        public static Border Divider()
        {
            // Only the height is fixed, so the line stretches to the width of its container.
            var divider = new Border { Height = 1 };
            divider.SetResourceReference(Border.BackgroundProperty, "DeskStroke");
            return divider;
        }
    }
}
