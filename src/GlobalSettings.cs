/*
 * Lazily creates one settings object and fills it from a file in the roaming application data
 * folder if that file exists. Save writes it back in the same three-line order: folder, mail,
 * password.
 */
using System;
using System.IO;

namespace niconicoSeigaDownloader
{
    // 設定 (保存フォルダ、アカウント)、設定ファイルに1行ずつ保持する
    public class GlobalSettings
    {
        private static GlobalSettings instance;
        private static readonly string settingsPath =
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + GlobalParams.APP_NAME + ".txt";

        public string StoringFolderPath { get; set; }
        public string MailAddress { get; set; }
        public string Password { get; set; }

        private GlobalSettings()
        {
            // This default is used when no file exists; its trailing backslash lets a subfolder
            // name be appended directly.
            StoringFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + "\\";
        }

        public static GlobalSettings GetInstance()
        {
            if (instance == null)
            {
                instance = new GlobalSettings();
                if (File.Exists(settingsPath))
                {
                    string[] lines             = File.ReadAllLines(settingsPath);
                    instance.StoringFolderPath = lines[0];
                    instance.MailAddress       = lines[1];
                    instance.Password          = lines[2];
                }
            }
            return instance;
        }

        public void Save()
        {
            // A null mail address or password is written as an empty line, so it reads back as an
            // empty string.
            File.WriteAllLines(settingsPath, new[] { StoringFolderPath, MailAddress, Password });
        }
    }
}
