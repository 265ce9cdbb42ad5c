/*
 * Makes list items select on button release and by dragging: a press only records whether Ctrl was
 * held, the release runs the base press handling, and moving over an unselected item with the left
 * button down selects it.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace QuaroTro
{
    internal class MouseUpListBoxItem : ListBoxItem
    {
        // Shared by all items: the item pressed sets it, and the items the drag enters read it.
        static bool is_ctrl_pressed = false;

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // Handing the release to the base press handler makes selection happen on release
            // rather than on press.
            base.OnMouseLeftButtonDown(e);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                is_ctrl_pressed = true;
            }
            else
            {
                is_ctrl_pressed = false;
            }
            // Marking the press handled keeps the base class from selecting at press time.
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (!IsSelected)
                {
                    // Without Ctrl at the press, dragging onto an item replaces the whole
                    // selection with it; with Ctrl, items are added.
                    if (!is_ctrl_pressed)
                    {
                        var lv = (ItemsControl.ItemsControlFromItemContainer(this) as ListBox);
                        if (lv != null)
                        {
                            lv.SelectedItems.Clear();
                        }
                    }
                    IsSelected = true;
                }
            }

            base.OnMouseMove(e);
        }
    }
}
