/*
 * Keeps the main window's download list of search entries and runs the entries in order on a
 * background task. Each entry is handed to a processor chosen by its search type, which reports
 * progress through a callback. The callback sends thumbnail, description and progress to the UI
 * thread and returns the stop flag. IsProcessing blocks a second start until the task's finally
 * block clears it. The stop command sets a shared volatile flag and waits a bounded time for the
 * task.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using THCommon;
using System.Windows.Input;
using THCommon.WPF;
using System.Reflection;
using System.Diagnostics;
using System.Windows;

namespace niconicoSeigaDownloader
{
    public class MainWindowVM : NotifyPropertyChangedBase
    {
        /// <summary>
        /// Backing field, read only through IsProcessing so that every change raises the
        /// notification.
        /// </summary>
        private bool isProcessing;
        public ObservableCollection<ItemInfo> DownloadList { get; set; }
        public bool IsProcessing
        {
            get
            {
                return isProcessing;
            }

            set
            {
                isProcessing = value;
                NotifyPropertyChanged("IsProcessing");
            }
        }
        public ICommand CloseCommand { get; set; }
        public ICommand MinimizeCommand { get; set; }
        public ICommand HelpCommand { get; set; }
        public ICommand AddItemCommand { get; set; }
        public ICommand DeleteItemCommand { get; set; }
        public ICommand DeleteAllItemCommand { get; set; }
        public ICommand OpenWebCommand { get; set; }
        public ICommand DemandCommand { get; set; }
        public ICommand OpenFolderCommand { get; set; }
        public ICommand SelectFolderCommand { get; set; }
        public ICommand EnvironmentCommand { get; set; }
        public ICommand StartDownloadCommand { get; set; }
        public ICommand StopDownloadCommand { get; set; }
        /// <summary>
        /// Thumbnail shown for an entry from when it is added until its processor reports its own
        /// thumbnail.
        /// </summary>
        private readonly string firstImage = "/niconicoSeigaDownloader;component/res/onebit_46.png";
        /// <summary>
        /// Thumbnail put on an entry once its processor has returned and no stop was requested.
        /// </summary>
        private readonly string lastImage = "/niconicoSeigaDownloader;component/res/onebit_44.png";


        public MainWindowVM()
        {
            DownloadList = new ObservableCollection<ItemInfo>();
            // Every window command receives the owning Window as its parameter; any other object
            // makes the cast throw.
            CloseCommand = new Command((arg) =>
            {
                ((Window)arg).Close();
            }, true);
            MinimizeCommand = new Command((arg) =>
            {
                ((Window)arg).WindowState = WindowState.Minimized;
            }, true);
            HelpCommand = new Command((arg) =>
            {
                MessageBox.Show(GlobalParams.APP_NAME + " " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
            }, true);
            AddItemCommand = new Command((arg) =>
            {
                var w = new DownloadSettingWindow();
                w.Owner = (Window)arg;
                var result = w.ShowDialog();
                if (result == true)
                {
                    // The entry is used as dynamic here and in execImpl, so its properties are
                    // bound at run time.
                    dynamic item = new ItemInfo();
                    item.IsSelected = false;
                    // The search type and word come from the dialog's view model, read only after
                    // the dialog returned true.
                    item.SearchType = ((DownloadSettingWindowVM)w.DataContext).SearchType;
                    item.SearchWord = ((DownloadSettingWindowVM)w.DataContext).SearchWord;
                    item.ThumbnailUrl = firstImage;
                    item.Description = "";
                    item.Progress = 0;

                    DownloadList.Add(item);
                }
            }, true);
            DeleteItemCommand = new Command((arg) =>
            {
                // Walking from the end keeps RemoveAt from shifting unvisited entries: with four
                // entries and index 2 removed, index 3 has already been checked.
                for (int i = DownloadList.Count - 1; i >= 0; i--)
                {
                    if (((dynamic)DownloadList[i]).IsSelected == true)
                    {
                        DownloadList.RemoveAt(i);
                    }
                }
            }, true);
            DeleteAllItemCommand = new Command((arg) =>
            {
                DownloadList.Clear();
            }, true);
            OpenWebCommand = new Command((arg) =>
            {
                // Any exception from opening the page is discarded, so a failed open leaves no
                // message.
                try
                {
                    Process.Start(GlobalParams.WEB_PAGE);
                }
                catch (Exception)
                {

                }
            }, true);
            DemandCommand = new Command((arg) =>
            {
                var w = new MailWindow();
                w.AppName = GlobalParams.APP_NAME;
                w.Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                w.Owner = (Window)arg;
                w.ShowDialog();
            }, true);
            OpenFolderCommand = new Command((arg) =>
            {
                try
                {
                    // Opens the storing folder; a missing or invalid path is ignored the same way.
                    Process.Start(GlobalSettings.GetInstance().StoringFolderPath);
                }
                catch (Exception)
                {

                }
            }, true);
            SelectFolderCommand = new Command((arg) =>
            {
                var dlg = new System.Windows.Forms.FolderBrowserDialog();
                dlg.Description = "フォルダを指定してください。";
                dlg.RootFolder = Environment.SpecialFolder.Desktop;
                dlg.SelectedPath = GlobalSettings.GetInstance().StoringFolderPath;
                dlg.ShowNewFolderButton = true;
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The stored path always ends in a backslash added here.
                    GlobalSettings.GetInstance().StoringFolderPath = dlg.SelectedPath + '\\';
                }
            }, true);
            EnvironmentCommand = new Command((arg) =>
            {
                this.OnEnvironmentCommand((Window)arg);
            }, true);
            StartDownloadCommand = new Command((arg) =>
            {
                // A second start while a run is active does nothing, with no message.
                if (IsProcessing == true)
                {
                    return;
                }

                // Both mail address and password must be non-empty. After the settings dialog
                // closes, the command returns without starting, so the user must start again.
                if (string.IsNullOrEmpty(GlobalSettings.GetInstance().MailAddress) || string.IsNullOrEmpty(GlobalSettings.GetInstance().Password))
                {
                    MessageBox.Show("アカウントを設定してください。");
                    this.OnEnvironmentCommand((Window)arg);
                    return;
                }

                Window window = (Window)arg;
                this.IsProcessing = true;
                task = null;
                this.userAborted = false;
                // Credentials and folder are read on the UI thread and passed by value, so changes
                // to the settings during a run do not reach it.
                string mailAddress = GlobalSettings.GetInstance().MailAddress;
                string password = GlobalSettings.GetInstance().Password;
                string folderPath = GlobalSettings.GetInstance().StoringFolderPath;
                // The task runs on the thread pool. IsProcessing is set back to false only from
                // execImpl's finally block.
                task = Task.Factory.StartNew(() => this.execImpl(window, mailAddress, password, folderPath));
            }, true);
            StopDownloadCommand = new Command((arg) =>
            {
                // The worker reads this flag before each entry and after each entry's Execute, and
                // the progress callback returns it to the processor.
                this.userAborted = true;
                if (task != null)
                {
                    // Waits at most 5 seconds on the UI thread for the worker to notice the flag;
                    // if it takes longer, the method returns while the task keeps running and
                    // IsProcessing stays true until it ends. A run that ended in an error has
                    // nothing left to stop.
                    try
                    {
                        this.task.Wait(5000);
                    }
                    catch (AggregateException)
                    {
                    }
                }
            }, true);
            this.task = null;
            this.userAborted = false;
        }

        /// <summary>
        /// Copies the current credentials into the dialog's view model. They are written back only
        /// when ShowDialog returns true, so a cancel keeps the old values.
        /// </summary>
        private void OnEnvironmentCommand(Window owner)
        {
            var editWindow = new EnvironmentWindow();
            editWindow.Owner = owner;
            ((EnvironmentWindowVM)editWindow.DataContext).MailAddress = GlobalSettings.GetInstance().MailAddress;
            ((EnvironmentWindowVM)editWindow.DataContext).Password = GlobalSettings.GetInstance().Password;
            var result = editWindow.ShowDialog();
            if (result == true)
            {
                GlobalSettings.GetInstance().MailAddress = ((EnvironmentWindowVM)editWindow.DataContext).MailAddress;
                GlobalSettings.GetInstance().Password = ((EnvironmentWindowVM)editWindow.DataContext).Password;
            }
        }

        /// <summary>
        /// Task of the latest run, kept so the stop command can wait on it.
        /// </summary>
        private Task task;
        /// <summary>
        /// Volatile because the UI thread writes it while the worker thread reads it.
        /// </summary>
        private volatile bool userAborted;

        /// <summary>
        /// Runs on the worker thread. The list count is read on each pass, so entries added during
        /// a run are processed and removed ones are skipped.
        /// </summary>
        private void execImpl(Window window, string mailAddress, string password, string folderPath)
        {
            try
            {
                for (int i = 0; i < DownloadList.Count; i++)
                {
                    if (userAborted == true)
                    {
                        break;
                    }
                    dynamic item = DownloadList[i];
                    // The processor is picked from the entry's search type and gets the search
                    // word along with the captured credentials and folder.
                    AbstractProc proc = ProcFactory.Create(item.SearchType);
                    proc.Execute(mailAddress, password, folderPath, item.SearchWord, new Func<dynamic, bool>((info) =>
                    {
                        // Values are copied into locals on the worker thread so the queued UI
                        // update uses this call's values.
                        string thumbnailUrl = info.ThumbnailUrl;
                        string description = info.Description;
                        int progress = info.Progress;
                        // BeginInvoke queues the update without waiting, so the processor goes on
                        // while the UI catches up.
                        window.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            item.ThumbnailUrl = thumbnailUrl;
                            item.Description = description;
                            item.Progress = progress.ToString();
                        }));

                        return userAborted;
                    }));

                    // After a stop, the stopped entry keeps its last reported thumbnail rather
                    // than the finished image.
                    if (userAborted == false)
                    {
                        item.ThumbnailUrl = this.lastImage;
                    }
                }
            }
            finally
            {
                // IsProcessing is reset through the dispatcher so the change notification is raised on
                // the UI thread, after every entry is done, the loop broke on a stop or Execute threw.
                window.Dispatcher.BeginInvoke((Action)(() =>
                {
                    this.IsProcessing = false;
                }));
            }
        }
    }
}
