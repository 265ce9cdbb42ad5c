using System.Windows.Controls;

namespace QuaroTro
{
    /// <summary>
    /// Interaction logic for CloseableHeader.xaml
    /// </summary>
    public partial class CloseableHeader : UserControl
    {
        /// <summary>
        /// All layout lives in the XAML; this only loads it.
        /// </summary>
        public CloseableHeader()
        {
            InitializeComponent();
        }
    }
}
