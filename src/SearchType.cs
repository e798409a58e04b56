/*
 * The three kinds of search a download job can run.
 */
namespace niconicoSeigaDownloader
{
    public enum SearchType
    {
        KEYWORD,
        TAG,
        AUTHOR
    }
}
