/*
 * Modal notice shown after a successful conversion; Check passes the stored string to explorer.exe
 * as its arguments, which DoConvertAsync fills with a /select switch so the output file is
 * highlighted.
 */
using System.Windows;
using System.Diagnostics;

namespace QuaroTro
{
    public partial class SuccessInfo : Window
    {
        string theFolder;
        public SuccessInfo(string folder)
        {
            InitializeComponent();
            theFolder = folder;
            Owner = Application.Current.MainWindow;
        }
        void CloseWindow(object sender, RoutedEventArgs e)
        {
            Close();
        }
        void Check(object sender, RoutedEventArgs e)
        {
            using Process? process = Process.Start("explorer.exe", theFolder);
        }
    }
}
