/*
 * Fills a resource dictionary with frozen solid brushes under fixed key names, choosing a light or
 * dark hex value for each key, plus one diagonal brand gradient. DeskDialog applies it to its own
 * resources, and the shared parts look these keys up through resource references, so everything
 * drawn under that dictionary follows the theme. Calling Apply again with the other flag
 * overwrites the same keys, and the dynamic references then pick up the new brushes.
 */
using System.Windows;
using System.Windows.Media;

namespace RenteRo.External
{
    internal static class DeskPalette
    {
        /// <summary>
        /// The Digital Desk palette: neutrals, one restrained confirmation
        /// accent (blue) and a secondary semantic set, for light and dark.
        /// </summary>
        public static void Apply(ResourceDictionary resources, bool dark)
        {
            // Each call writes a new brush over any existing value under the key, which is how
            // switching theme takes effect.
            void Set(string key, string value) => resources[key] = Brush(value);
            // Neutrals & surfaces
            Set("DeskCanvas",       dark ? "#0B0B0C" : "#F5F5F7");
            Set("DeskCard",         dark ? "#1C1C1E" : "#FFFFFF");
            Set("DeskRaised",       dark ? "#2C2C2E" : "#F5F5F7");
            Set("DeskField",        dark ? "#242426" : "#FFFFFF");
            Set("DeskInk",          dark ? "#F5F5F7" : "#1D1D1F");
            Set("DeskMuted",        dark ? "#A1A1A6" : "#6E6E73");
            Set("DeskStroke",       dark ? "#3A3A3C" : "#E3E3E8");
            Set("DeskStrokeStrong", dark ? "#545458" : "#C7C7CC");
            Set("DeskHover",        dark ? "#2C2C2E" : "#F2F2F7");
            // The eight-digit strings use WPF's ARGB order with alpha first, so these brushes are
            // translucent.
            Set("DeskShade",        dark ? "#1AFFFFFF" : "#0D000000");
            Set("DeskSecondary",    dark ? "#2C2C2E" : "#E8E8ED");
            Set("DeskScrim",        dark ? "#99000000" : "#59000000");
            // Accent — blue, used for confirmation and focus.
            // DeskAccentInk is the blue tuned for text on light surfaces.
            Set("DeskAccent",       dark ? "#0A84FF" : "#0071E3");
            Set("DeskAccentHover",  dark ? "#409CFF" : "#0077ED");
            Set("DeskAccentInk",    dark ? "#64B5FF" : "#0066CC");
            Set("DeskPrimary",      dark ? "#0F2A47" : "#EAF3FE");
            Set("DeskPrimaryStroke", dark ? "#1F4F80" : "#BCD8F8");
            Set("DeskFocus",        dark ? "#590A84FF" : "#470071E3");
            // Semantics
            Set("DeskSuccess",     dark ? "#30D158" : "#1F7A35");
            Set("DeskSuccessSoft", dark ? "#12301C" : "#E6F5EA");
            Set("DeskWarning",     dark ? "#FFB340" : "#A64B00");
            Set("DeskWarningSoft", dark ? "#3A2A0E" : "#FFF2E0");
            Set("DeskInfo",        dark ? "#9C9AFF" : "#4F4CC9");
            Set("DeskInfoSoft",    dark ? "#23224A" : "#EEEEFC");
            Set("DeskNeutralSoft", dark ? "#2C2C2E" : "#F0F0F3");
            Set("DeskDangerInk",   dark ? "#FF6961" : "#C4001A");
            Set("DeskDangerSoft",  dark ? "#3B1416" : "#FDECEE");
            Set("DeskDanger",      dark ? "#E5484D" : "#D70015");
            Set("DeskConfirm",     dark ? "#0A84FF" : "#0071E3");
            // Legacy aliases, pointed at the same palette.
            Set("CanvasBrush", dark ? "#0B0B0C" : "#F5F5F7");
            Set("Surface",     dark ? "#1C1C1E" : "#FFFFFF");
            Set("Field",       dark ? "#242426" : "#FFFFFF");
            Set("Ink",         dark ? "#F5F5F7" : "#1D1D1F");
            Set("Muted",       dark ? "#A1A1A6" : "#6E6E73");
            Set("Stroke",      dark ? "#3A3A3C" : "#E3E3E8");
            Set("Accent",      dark ? "#0A84FF" : "#0071E3");
            Set("Danger",      dark ? "#FF6961" : "#C4001A");
            // The brand gradient.
            resources["DeskBrand"] = BrandGradient();
        }

        /// <summary>
        /// Violet → pink → orange: the brand gradient.
        /// </summary>
        public static Brush BrandGradient()
        {
            // Runs from the top-left to the bottom-right corner, with the middle stop placed at
            // 0.55 instead of halfway.
            var gradient = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1),
                GradientStops =
                {
                    new GradientStop(Tone("#7B3FF2"), 0),
                    new GradientStop(Tone("#D6338C"), 0.55),
                    new GradientStop(Tone("#F2700F"), 1),
                },
            };
            // A frozen brush is immutable and can be shared freely; any later attempt to change it
            // throws.
            gradient.Freeze();
            return gradient;
        }

        /// <summary>Parses a hex color string.</summary>
        public static System.Windows.Media.Color Tone(string hex)
        {
            // ColorConverter throws on a string it cannot parse, so a bad key value fails as soon
            // as Apply runs.
            return (System.Windows.Media.Color)ColorConverter.ConvertFromString(hex);
        }

        public static Brush Brush(string hex)
        {
            var brush = new SolidColorBrush(Tone(hex));
            // Frozen for the same reason as the gradient: one immutable instance per key.
            brush.Freeze();
            return brush;
        }
    }
}
