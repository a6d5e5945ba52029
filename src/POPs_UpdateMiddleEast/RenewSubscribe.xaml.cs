/*
 * A notice window for subscription renewal. Pressing the left mouse button anywhere drags the
 * window, and the close button closes it. For retail installs, "Restaurant" in the notice text is
 * replaced by "Retail" at construction, so the check depends on clsConfig.appType already being
 * set.
 */
using ZENMETOR.Util;
using System.Windows;
using System.Windows.Input;

namespace POPs_UpdateMiddleEast
{
    /// <summary>
    /// Interaction logic for RenewSubscribe.xaml
    /// </summary>
    public partial class RenewSubscribe : Window
    {
        public RenewSubscribe()
        {
            InitializeComponent();
            this.MouseDown += Window_MouseDown;

            if(clsConfig.appType == clsConfig.AppType.POPs_RETAIL)
            {
                noticeText.Text = noticeText.Text.Replace("Restaurant", "Retail");
            }
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is down, and calling it otherwise
            // throws, hence the button check.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void textBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {

        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
