/*
 * Supplies the illustrator-specific steps of a download job: fetching a user's illustration list
 * page, reading the illustration count from it and taking the illustrator's name from the same
 * HTML. The cookie container passed by reference carries the login session into each page request.
 */
using System.Text;
using System.Net;

namespace niconicoSeigaDownloader
{
    public class AuthorProc : AbstractProc
    {
        public AuthorProc()
        { }

        // ニコニコからHTMLを取得 (searchWord は絵師のユーザーID)
        protected override string GetNiconicoPage(ref CookieContainer cookieContainer, string searchWord, int page)
        {
            string url = string.Format("http://seiga.nicovideo.jp/{0:s}/{1:s}?page={2:d}&target=illust", "user/illust", System.Web.HttpUtility.UrlEncode(searchWord), page);
            string referer = "";
            Encoding encoding = Encoding.GetEncoding("utf-8");

            return THCommon.HttpUtility.GetHtml(url, referer, ref cookieContainer, encoding.WebName);
        }

        protected override int GetImageNum(string html, string searchWord)
        {
            string imageNumStr;
            THCommon.Utility.IsValueExist(html, "<span class=\"illust_count\">([0-9]+)</span>", out imageNumStr);

            // A page without the count span leaves imageNumStr empty, so TryParse fails and the
            // count is 0.
            int imageNum; int.TryParse(imageNumStr, out imageNum);
            return imageNum;
        }

        // 絵師名を取得 (フォルダは基底と同じ)
        protected override string CreateFolder(string folderPath, string searchWord, string html, out string illustratorName)
        {
            string rootPath = base.CreateFolder(folderPath, searchWord, html, out illustratorName);
            // Overwrites the name set by the base call; when the pattern does not match, the name
            // becomes an empty string.
            THCommon.Utility.IsValueExist(html, "<div class=\"user_info\">.*?<strong>(.*?)</strong>", out illustratorName);

            return rootPath;
        }
    }
}
