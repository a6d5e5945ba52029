/*
 * Code-behind for a modal agreement dialog: Agree sets DialogResult to true, which closes the
 * window so ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;

namespace POPsVersionConverterTool
{
    /// <summary>
    /// Interaction logic for AgrementWindow.xaml
    /// </summary>
    public partial class AgrementWindow : Window
    {
        public AgrementWindow()
        {
            InitializeComponent();
        }

        private void btn_agree_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
        private void btn_cancel_Click(object sender, RoutedEventArgs e)
        {
            // Closing without setting DialogResult makes ShowDialog return false, so callers read
            // this as a refusal.
            Close();
        }
    }
}
