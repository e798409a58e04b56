/*
 * Maps a SearchType to one of three processor instances created once in static fields, so every
 * call for the same type returns the same object.
 */
namespace niconicoSeigaDownloader
{
    public static class ProcFactory
    {
        private static KeywordProc keywordProc = new KeywordProc();
        private static TagProc     tagProc     = new TagProc();
        private static AuthorProc  authorProc  = new AuthorProc();

        public static AbstractProc Create(SearchType searchType)
        {
            switch (searchType)
            {
                case SearchType.KEYWORD : return keywordProc;
                case SearchType.TAG     : return tagProc;
                case SearchType.AUTHOR  : return authorProc;
            }
            // Any value outside the three cases yields null.
            return null;
        }
    }
}
