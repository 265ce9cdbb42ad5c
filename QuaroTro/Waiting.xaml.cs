/*
 * Modal progress dialog that runs a caller-supplied action on a thread-pool thread once it has
 * loaded. Meanwhile it spins an image by raising RotationAngel every 200 ms. Callers set theAction
 * before ShowDialog; afterwards, an empty Message means success and anything else is the exception
 * text. The user cannot close it, because only CustomClose lets a close through.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace QuaroTro
{
    /// <summary>
    /// Waiting.xaml 的交互逻辑
    /// </summary>
    public partial class Waiting : Window, INotifyPropertyChanged
    {
        protected void OnPropertyChanged(string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public event PropertyChangedEventHandler? PropertyChanged;
        // 异常信息
        public string Message { get; set; } = "";
        public Action theAction;
        private bool _is_custom_close;
        public Waiting(string title)
        {
            InitializeComponent();
            this.Owner = Application.Current.MainWindow;
            // Centres the dialog on its owner from the owner's position and size.
            this.Left = this.Owner.Left + this.Owner.Width / 2 - this.Width / 2;
            this.Top = this.Owner.Top + this.Owner.Height / 2 - this.Height / 2;
            this.Title = title;
            this.DataContext = this;
            var dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 200);
            dispatcherTimer.Start();
            // The timer would keep ticking, and keep this window alive, after it closes.
            Closed += (sender, e) => dispatcherTimer.Stop();
            RotationAngel = 0;
        }
        public double RotationAngel { get; set; }
        // 让图片动起来异步事件
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // 30 degrees per 200 ms tick makes a full turn every 12 ticks, 2.4 seconds.
            RotationAngel += 30;
            OnPropertyChanged();
        }
        // 后台工作
        private async void DisposeLoaded(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // With no action to run, the dialog closes at once and reports success.
            if (theAction == null)
            {
                CustomClose(true);
                return;
            }
            // 后台工作
            try
            {
                await Task.Run(() =>
                {
                    theAction.Invoke();
                });
            }
            catch (Exception ex)
            {
                // Only the caught exception's own message is kept; the caller treats any non-empty
                // text as failure.
                Message = ex.Message;
                CustomClose(false);
                return;
            }
            // 完成
            CustomClose(true);
        }
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            if (_is_custom_close)
            {
                e.Cancel = false;
                return;
            }
            // Any other close, such as the title bar button, is cancelled while the work runs.
            e.Cancel = true;
        }
        private void CustomClose(bool result)
        {
            // Set before DialogResult, whose close of the modal dialog OnClosing then lets
            // through.
            _is_custom_close = true;
            this.DialogResult = result;
            Mouse.OverrideCursor = Cursors.Arrow;
        }
    }
}
