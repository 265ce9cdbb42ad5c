/*
 * A modal busy dialog that runs an action on a worker thread while a timer turns a spinner. On
 * load it awaits theAction through Task.Run; an exception stores its message in Message and closes
 * with DialogResult false, while success closes with true. Close attempts from the user are
 * cancelled, and only CustomClose lets the window close.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;


namespace QuaroTro
{
    public partial class Waiting : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Must be set before ShowDialog; it runs off the UI thread, so it cannot touch controls.
        /// </summary>
        public Action? theAction = null;
        bool _is_custom_close;

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Stays empty on success; callers compare it with "" to detect failure.
        /// </summary>
        public string Message { get; set; } = "";

        public Waiting(string title)
        {
            InitializeComponent();

            Owner = Application.Current.MainWindow;

            // Centres the dialog over the main window.
            Left = Owner.Left + Owner.Width / 2 - Width / 2;
            Top = Owner.Top + Owner.Height / 2 - Height / 2;

            Title = title;

            DataContext = this;

            DispatcherTimer dispatcherTimerState = new();
            dispatcherTimerState.Tick += new EventHandler(dispatcherTimer_Tick);
            // Every 200 ms the angle grows by 30 degrees, a full turn every 2.4 seconds.
            dispatcherTimerState.Interval = new TimeSpan(0, 0, 0, 0, 200);
            dispatcherTimerState.Start();
            // The timer would keep ticking, and keep this window alive, after it closes.
            Closed += (sender, e) => dispatcherTimerState.Stop();

            RotationAngel = 0;
        }

        public double RotationAngel { get; set; }

        void dispatcherTimer_Tick(object? sender, EventArgs? e)
        {
            RotationAngel += 30;
            // Null re-reads every binding, including RotationAngel.
            OnPropertyChanged(null);
        }

        private async void DisposeLoaded(object sender, RoutedEventArgs e)
        {
            // CustomClose resets the cursor to the arrow on each outcome.
            Mouse.OverrideCursor = Cursors.Wait;
            if (theAction == null)
            {
                // With no action, the dialog closes at once as a success.
                CustomClose(true);
            }
            else
            {
                try
                {
                    await Task.Run(() => theAction());
                }
                catch (Exception ex)
                {
                    Message = ex.Message;
                    CustomClose(false);
                    return;
                }
                CustomClose(true);
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            if (_is_custom_close)
            {
                e.Cancel = false;
            }
            else
            {
                // Ignore user close action
                e.Cancel = true;
            }
        }

        void CustomClose(bool result)
        {
            // Set before DialogResult, whose close of the modal dialog OnClosing then lets
            // through.
            _is_custom_close = true;
            DialogResult = result;
            Mouse.OverrideCursor = Cursors.Arrow;
        }
    }
}
