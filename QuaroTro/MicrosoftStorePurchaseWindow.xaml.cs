/*
 * A WPF window, bound to itself, that lists Store products and shows a status line, raising change
 * notifications for its status text and error flag. It opens with a loading message, and on load
 * replaces it with a feature-disabled message. Purchase clicks are ignored while busy or when the
 * button's Tag is not a product view.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace QuaroTro
{
    public partial class MicrosoftStorePurchaseWindow : Window, INotifyPropertyChanged
    {
        string _statusText = string.Empty;
        bool _isStatusError;
        bool _isBusy;

        public MicrosoftStorePurchaseWindow(Window owner)
        {
            InitializeComponent();
            Owner = owner;
            // Language and FlowDirection follow the current UI culture, so bound text formats and
            // right-to-left layout match the user's locale.
            Language = System.Windows.Markup.XmlLanguage.GetLanguage(CultureInfo.CurrentUICulture.IetfLanguageTag);
            FlowDirection = CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            Products = new ObservableCollection<MicrosoftStoreProductView>();
            StatusText = LocalizationManager.GetString("Office_LoadingProducts");
            // The DataContext is assigned after Products and StatusText are set, so the first
            // binding pass reads them already filled.
            DataContext = this;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public ObservableCollection<MicrosoftStoreProductView> Products { get; }

        public string StatusText
        {
            get => _statusText;
            private set
            {
                _statusText = value;
                // Any new status text clears the error flag, so an error flag has to be set after
                // its text or it is lost.
                IsStatusError = false;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusText)));
            }
        }

        public bool IsStatusError
        {
            get => _isStatusError;
            private set
            {
                _isStatusError = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsStatusError)));
            }
        }

        async void WindowLoaded(object sender, RoutedEventArgs e)
        {
            await Task.CompletedTask;
            StatusText = LocalizationManager.GetString("Office_ServerFeatureDisabled");
        }

        async void Purchase(object sender, RoutedEventArgs e)
        {
            // The pattern accepts only a Button whose Tag is a MicrosoftStoreProductView; any
            // other sender returns at once.
            if (_isBusy || sender is not Button { Tag: MicrosoftStoreProductView })
                return;
            await Task.CompletedTask;
        }

        void CloseWindow(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }

    public sealed record MicrosoftStoreProductView(
        string ProductId,
        string Title,
        string Description,
        string Price);
}
