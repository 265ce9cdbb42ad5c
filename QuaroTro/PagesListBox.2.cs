using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace QuaroTro
{
    public class PagesListBox : ListBox
    {
        /// <summary>
        /// Rows are MouseUpListBoxItem, so selection logic lives in each row.
        /// </summary>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new MouseUpListBoxItem();
        }

        /// <summary>
        /// ListBox drag selection is suppressed here.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Do nothing. Avoid selected mouse up item.
        }

        protected override void OnIsMouseCapturedChanged(DependencyPropertyChangedEventArgs e)
        {
            // Do nothing. Avoid selected mouse up item.
        }
    }
}
