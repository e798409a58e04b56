/*
 * Builds a mailto URI from the app name, version and typed text and hands it to the shell, then
 * closes whether or not that worked.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace THCommon.WPF
{
    // 要望を書いてメールソフトの新規メールで開く
    public partial class MailWindow : Window
    {
        public string AppName { get; set; }
        public string Version { get; set; }

        public MailWindow()
        {
            InitializeComponent();
        }

        private void OnSend(object sender, RoutedEventArgs e)
        {
            try
            {
                // EscapeDataString turns spaces and & into %20 and %26, so the typed text cannot
                // end the body parameter early.
                Process.Start("mailto:?subject=" + Uri.EscapeDataString(AppName + " " + Version) + "&body=" + Uri.EscapeDataString(bodyText.Text));
            }
            catch (Exception)
            {

            }
            Close();
        }
    }
}
