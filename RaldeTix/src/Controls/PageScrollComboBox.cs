/*
 * Ignores the mouse wheel while the drop-down is closed, so wheeling over the box leaves the
 * selection unchanged.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace RaldeTix.Controls;

public sealed class PageScrollComboBox : ComboBox
{
    protected override void OnPointerWheelChanged(PointerRoutedEventArgs e)
    {
        if (IsDropDownOpen)
        {
            base.OnPointerWheelChanged(e);
        }
    }
}
