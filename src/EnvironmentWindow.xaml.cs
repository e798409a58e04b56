/*
 * Copies the password from the view model into the box on load and back only on OK, so cancelling
 * leaves it unchanged. DataContext must already be an EnvironmentWindowVM, or the casts throw.
 */
using System.Windows;

namespace niconicoSeigaDownloader
{
    // PasswordBox はバインドできないのでここで受け渡す
    public partial class EnvironmentWindow : Window
    {
        public EnvironmentWindow()
        {
            InitializeComponent();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            passwordBox.Password = ((EnvironmentWindowVM)DataContext).Password;
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            ((EnvironmentWindowVM)DataContext).Password = passwordBox.Password;
            DialogResult = true;
        }
    }
}
