/*
 * A dialog that closes with a true result when OK is pressed, because setting DialogResult ends
 * ShowDialog.
 */
using System.Windows;

namespace niconicoSeigaDownloader
{
    public partial class DownloadSettingWindow : Window
    {
        public DownloadSettingWindow()
        {
            InitializeComponent();
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
