/*
 * Main window; it only loads its XAML-defined content at construction.
 */
using System.Windows;

namespace niconicoSeigaDownloader
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
