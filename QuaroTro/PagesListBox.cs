/*
 * A ListBox whose items are wrapped in MouseUpListBoxItem containers. Its mouse-move and
 * capture-change overrides are empty, so the base ListBox handling of these events does not run.
 */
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

    // 告诉 XAML，如果要使用这个继承，需要每次生成一个 MouseUpListBoxItem 对象
    public class PagesListBox : ListBox
    {
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new MouseUpListBoxItem();
        }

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
