/*
 * Shows log lines newest first, capped at 300 entries, and forwards export and upload clicks as
 * parameterless events.
 */
namespace NORVALOR.Host
{
    public partial class LogView : System.Windows.Controls.UserControl
    {
        public LogView() => InitializeComponent();

        public void Append(string line)
        {
            LogBox.Items.Insert(0, line);
            // The oldest lines sit at the end, so the 301st append drops index 300.
            while (LogBox.Items.Count > 300)
                LogBox.Items.RemoveAt(LogBox.Items.Count - 1);
        }

        public event System.Action ExportRequested;

        private void ExportBtn_Click(object sender, System.Windows.RoutedEventArgs e) => ExportRequested?.Invoke();

        public event System.Action UploadRequested;

        private void UploadBtn_Click(object sender, System.Windows.RoutedEventArgs e) => UploadRequested?.Invoke();
    }
}
