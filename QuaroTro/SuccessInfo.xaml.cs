/*
 * Small modal notice owned by the main window. Its Check button passes the stored argument string
 * to explorer.exe, and DoConvertAsync supplies a /select switch so the converted file is
 * highlighted.
 */
using System.Diagnostics;
using System.Windows;

namespace QuaroTro
{
    /// <summary>
    /// SuccessInfo.xaml 的交互逻辑
    /// </summary>
    public partial class SuccessInfo : Window
    {
        string theFolder;
        public SuccessInfo(string folder)
        {
            InitializeComponent();
            theFolder = folder;
            this.Owner = Application.Current.MainWindow;
        }
        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        private void Check(object sender, RoutedEventArgs e)
        {
            Process.Start("explorer.exe", theFolder);
        }
    } // end of class
}
