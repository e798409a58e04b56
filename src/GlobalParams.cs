/*
 * Application name and site address constants shared across the program.
 */
namespace niconicoSeigaDownloader
{
    public static class GlobalParams
    {
        public const string APP_NAME = "niconicoSeigaDownloader";
        public const string WEB_PAGE = "http://seiga.nicovideo.jp/";
    }
}
