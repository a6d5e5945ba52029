/*
 * Dialog that collects a version range and four part checkboxes for a custom update. On OK, both
 * texts must parse as integers; if not, a message is shown and the dialog stays open. Otherwise it
 * copies the values into its properties, stores itself in MainWindow's static field and closes
 * with a true result. The check states are nullable because WPF check boxes can be indeterminate.
 */
using System.Windows;

namespace POPs_UpdateMiddleEast
{
    /// <summary>
    /// Interaction logic for CustomVersionWindow.xaml: the version range and parts of a custom update
    /// </summary>
    public partial class CustomVersionWindow : Window
    {
        public int From { get; private set; }
        public int To { get; private set; }
        public bool? AppFiles { get; private set; }
        public bool? DBSchema { get; private set; }
        public bool? DBData { get; private set; }
        public bool? App { get; private set; }

        public CustomVersionWindow()
        {
            InitializeComponent();
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            int from, to;
            if (!int.TryParse(fromText.Text, out from) || !int.TryParse(toText.Text, out to))
            {
                MessageBox.Show("From and To are versions as numbers, such as 1023.");
                return;
            }

            From = from;
            To = to;
            AppFiles = appFilesCheck.IsChecked;
            DBSchema = dbSchemaCheck.IsChecked;
            DBData = dbDataCheck.IsChecked;
            App = appCheck.IsChecked;

            // This is stored before DialogResult is set, so the field is already filled when
            // ShowDialog returns in MainWindow.customButton_Click.
            MainWindow.customVersionUpdateByNewForm = this;
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
