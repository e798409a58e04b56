/*
 * Saves the shared settings singleton to its file whenever the application exits.
 */
using System.Windows;

namespace niconicoSeigaDownloader
{
    public partial class App : Application
    {
        // 終了時に設定を保存
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            GlobalSettings.GetInstance().Save();
        }
    }
}
