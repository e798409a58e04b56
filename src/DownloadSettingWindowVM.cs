/*
 * Holds the search type and word chosen for a download.
 */
namespace niconicoSeigaDownloader
{
    public class DownloadSettingWindowVM
    {
        public SearchType SearchType { get; set; }
        public string SearchWord { get; set; }
    }
}
