/*
 * The one StaffPortal member that classes outside the window call (DeskDialog's Escape key), kept in
 * its own file so that those classes build on their own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RenteRo.External;

public partial class StaffPortal
{
    /// <summary>
    /// Walks the visual tree depth-first and closes the first open ComboBox or DatePicker dropdown
    /// it finds, returning true so Escape is consumed. Subtrees under hidden elements are skipped.
    /// </summary>
    internal static bool CloseKeyboardPopup(DependencyObject root)
    {
        if (root is ComboBox combo && combo.IsDropDownOpen) { combo.IsDropDownOpen = false; return true; }
        if (root is DatePicker date && date.IsDropDownOpen) { date.IsDropDownOpen = false; return true; }
        if (root is UIElement element && !element.IsVisible) return false;
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
            if (CloseKeyboardPopup(VisualTreeHelper.GetChild(root, index))) return true;
        return false;
    }
}
