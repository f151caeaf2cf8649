/*
 * Turns a height into a corner radius of half that height, either through binding or by keeping a
 * Border pill-shaped as it resizes.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace RenteRo.External;

/// Pill radius: half the control's own height, or zero when the height is unknown.
public sealed class PillRadius : IValueConverter
{
  public object Convert(object value, Type targetType, object parameter,
    CultureInfo culture) =>
    new CornerRadius(value is double height && height > 0 ? height / 2 : 0);

  public object ConvertBack(object value, Type targetType, object parameter,
    CultureInfo culture) => throw new NotSupportedException();

  /// Keep the border's corner radius at half its current height whenever its size changes.
  public static void Keep(Border border) =>
    border.SizeChanged += (_, e) =>
      border.CornerRadius = new CornerRadius(e.NewSize.Height / 2);
}
