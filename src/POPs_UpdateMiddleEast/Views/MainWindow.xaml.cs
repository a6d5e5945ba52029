/*
 * Main window of the updater; it runs the update logic on threads it starts and shows the results.
 * Each Logic event handler goes through Dispatcher.Invoke before touching controls. Loading the
 * window starts an update check. A found update enables the Update button, or starts the update at
 * once when App.AutoUpdate is set. While isRunning is true the window refuses to close, and only
 * the UpdateInstalled result clears it. Static fields share state with other windows;
 * CustomVersionWindow stores itself in customVersionUpdateByNewForm.
 */
using System.ComponentModel;
using System.Threading;
using System.Windows;

namespace POPs_UpdateMiddleEast
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public static CustomVersionWindow customVersionUpdateByNewForm;
        public static int? customVersionOld;
        public static bool isRunning;

        readonly Logic logic = new Logic();

        public MainWindow()
        {
            InitializeComponent();

            logic.StatusChanged += (status) => Dispatcher.Invoke(() => statusText.Text = status);
            logic.ProgressChanged += (p1, p2) => Dispatcher.Invoke(() =>
            {
                progress1.Value = p1;
                progress2.Value = p2;
            });
            // Invoke is synchronous, so the worker thread waits until the handler finishes,
            // including any message box or dialog it shows.
            logic.Success += (handler, data) => Dispatcher.Invoke(() => Logic_Success(handler, data));
            // The error's data is not passed on; only the handler kind reaches Logic_Error.
            logic.Error += (handler, data) => Dispatcher.Invoke(() => Logic_Error(handler));
        }

        private void Logic_Success(Logic.SuccessHandler handler, object data)
        {
            switch (handler)
            {
                case Logic.SuccessHandler.UpdateFound:
                    // UpdateFound data is a string array whose index 0 is the version text and
                    // index 1 the features text.
                    var found = (string[])data;
                    versionText.Text = "Version " + found[0];
                    featuresText.Text = found[1];
                    updateButton.IsEnabled = true;
                    if (App.AutoUpdate)
                        StartUpdate();
                    break;
                case Logic.SuccessHandler.UpgradeExpDate:
                    expDateText.Text = "Subscription ends " + data;
                    break;
                case Logic.SuccessHandler.UpdateInstalled:
                    isRunning = false;
                    MessageBox.Show("The update is installed.");
                    Close();
                    break;
            }
        }

        private void Logic_Error(Logic.ErrorHandler handler)
        {
            // A licence refusal opens the renewal dialog modally; any other error shows its enum
            // name as the message.
            if (handler == Logic.ErrorHandler.LicenseCannotMakeUpdate)
                new RenewSubscribe { Owner = this }.ShowDialog();
            else
                MessageBox.Show(handler.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void StartUpdate()
        {
            // This is set before the thread starts, so closing is refused from this point on.
            isRunning = true;
            // Disabling the button stops a second update thread from being started from it while
            // one runs.
            updateButton.IsEnabled = false;
            new Thread(logic.Update_Process).Start();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            new Thread(logic.CheckForUpdate_Process).Start();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = isRunning;
        }

        private void updateButton_Click(object sender, RoutedEventArgs e)
        {
            StartUpdate();
        }

        private void customButton_Click(object sender, RoutedEventArgs e)
        {
            // Only OK, which gives true, starts another check; cancelling or closing the dialog
            // gives false or null.
            if (new CustomVersionWindow { Owner = this }.ShowDialog() == true)
                new Thread(logic.CheckForUpdate_Process).Start();
        }
    }
}
