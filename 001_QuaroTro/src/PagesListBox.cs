using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace QuaroTro
{
    /******
     * 
     * 设计时，原来只使用系统的 ListBox，多选时，会出现奇怪的现象
     * 费尽九牛二虎之力，终于：找到 C# 擦屁股的控件，并且添加能够多选后删除的功能
     * 把他们设置为一对一的样板之后，所有问题得以解决
     * 
     ******/

    // 继承它，可以得到一个能够跟 PagesListBox 想匹配的 ListBoxItem
    class MouseUpListBoxItem : ListBoxItem
    {
        bool is_ctrl_pressed;

        /// <summary>
        /// Selection happens on release: the base button-down handling runs here, so a click
        /// selects the item when the button goes up.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
        }

        /// <summary>
        /// Marks the press as handled without calling the base, so a press alone never changes
        /// selection. The Ctrl state recorded here is read by later moves over this item.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                this.is_ctrl_pressed = true;
            }
            else
            {
                this.is_ctrl_pressed = false;
            }
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                //只要鼠标按住不放，进入了这个 item 的范围，就选中 item
                if (!this.IsSelected)
                {
                    // 如果没有按住 Ctrl 键，先把原先的选中项全部清除
                    if (!this.is_ctrl_pressed)
                    {
                        ListBox listBox = ItemsControl.ItemsControlFromItemContainer(this) as ListBox;
                        if (listBox != null)
                        {
                            // Without Ctrl, each newly entered item clears the others, so a plain
                            // drag leaves only the last item selected. With Ctrl held, the items
                            // accumulate.
                            listBox.SelectedItems.Clear();
                        }
                    }
                    this.IsSelected = true;
                }
            }
            base.OnMouseMove(e);
        }
    }

    // 告诉 XAML，如果要使用这个继承，需要每次生成一个 MouseUpListBoxItem 对象
    public class PagesListBox : ListBox
    {
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new MouseUpListBoxItem();
        }

        /// <summary>
        /// Empty on purpose. The base ListBox drag-selection and mouse-capture handling must not
        /// run, which leaves selection to MouseUpListBoxItem.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            ;
        }

        protected override void OnIsMouseCapturedChanged(DependencyPropertyChangedEventArgs e)
        {
            ;
        }
    }
}
