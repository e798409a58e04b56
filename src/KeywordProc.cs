/*
 * Changes the base run for keyword searches: it replaces next-page detection and result parsing,
 * and keeps the base URL building, count parsing and folder creation.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace niconicoSeigaDownloader
{
    public class KeywordProc : AbstractProc
    {
        public KeywordProc()
        { }

        protected override bool CheckNextPageExist(string html)
        {
            string matchStr;
            // A next page exists unless the page has the unlinked "次の20件>>" span, whose number
            // comes from KEYWORD_MAX_IMAGE_NUM_PER_PAGE.
            return
                !THCommon.Utility.IsValueExist(html, string.Format("<span class=\"nolink\">&nbsp;次の{0:d}件&gt;&gt;</span>", KEYWORD_MAX_IMAGE_NUM_PER_PAGE), out matchStr);
        }

        protected override void GetInfoFromPage(string html, out List<dynamic> infoList)
        {
            infoList = new List<dynamic>();

            // ページ解析
            const string pattern = "href=\"(http://seiga\\.nicovideo\\.jp/seiga/im[0-9]{6,8})\\?track=seiga_illust_keyword\" ><img src=\"(http://lohas\\.nicoseiga\\.jp/thumb/([0-9]{6,8})q)\\?([0-9]{10})?\" alt=\"\">";
            var regex = new Regex(pattern, RegexOptions.Singleline | RegexOptions.IgnoreCase);
            MatchCollection mc = regex.Matches(html);

            foreach (Match match in mc)
            {
                dynamic info = new System.Dynamic.ExpandoObject();

                info.PageUrl = match.Groups[1].Value;
                info.ThumbnailUrl = match.Groups[2].Value;
                info.Id = match.Groups[3].Value;

                infoList.Add(info);
            }
        }
    }
}
