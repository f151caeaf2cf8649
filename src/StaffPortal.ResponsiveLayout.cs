/*
 * The window's responsive two-column layout, moved unchanged out of the left-out StaffPortal.JobsAndStock.Copies.cs
 * because it stands nowhere else: ResponsiveLayout with its size handler and the fields layout and side.
 */
using System.Windows;
using System.Windows.Controls;

namespace RenteRo.External {
  public partial class StaffPortal : Window {
    Grid layout;
    Border side;
    /// <summary>
    /// At 730 pixels or wider the side panel sits in column 1, 268 wide, beside the content with a
    /// 14-pixel left gap; narrower, column 1 collapses to zero and the panel moves to row 1 beneath
    /// the content with the gap on top. It relies on layout having a second column definition.
    /// </summary>
    void ResponsiveLayout(double width) {
      var wide = width >= 730;
      layout.ColumnDefinitions[1].Width = new GridLength(wide ? 268d : 0d);
      Grid.SetColumn(side, wide ? 1 : 0);
      Grid.SetRow(side, wide ? 0 : 1);
      side.Margin = wide ? new Thickness(14, 0, 0, 0) : new Thickness(0, 14, 0, 0);
    }
    /// <summary>
    /// Height-only resizes do not touch the layout.
    /// </summary>
    void ResponsiveLayoutChanged(object sender, SizeChangedEventArgs e) {
      if (e.WidthChanged) ResponsiveLayout(e.NewSize.Width);
    }
  }
}
