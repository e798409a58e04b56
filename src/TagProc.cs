/*
 * Runs the base workflow for tag searches and changes only the page URL, which uses the tag path
 * instead of search, and the way the total count is read.
 */
using System.Text;
using System.Net;

namespace niconicoSeigaDownloader
{
    public class TagProc : AbstractProc
    {
        public TagProc()
        { }

        // ニコニコからHTMLを取得
        protected override string GetNiconicoPage(ref CookieContainer cookieContainer, string searchWord, int page)
        {
            string url = string.Format("http://seiga.nicovideo.jp/{0:s}/{1:s}?page={2:d}&target=illust", "tag", System.Web.HttpUtility.UrlEncode(searchWord), page);
            string referer = "";
            Encoding encoding = Encoding.GetEncoding("utf-8");

            return THCommon.HttpUtility.GetHtml(url, referer, ref cookieContainer, encoding.WebName);
        }

        protected override int GetImageNum(string html, string searchWord)
        {
            // The count is captured as any text, not only digits; if TryParse cannot read it as a
            // plain integer, the result is 0 and Execute stops.
            string pattern = "<span class=\"target_name\">一般</span>.*?<span class=\"count \">(.*?)</span>";

            string imageNumStr;
            THCommon.Utility.IsValueExist(html, pattern, out imageNumStr);

            int imageNum; int.TryParse(imageNumStr, out imageNum);
            return imageNum;
        }
    }
}
