/*
 * Logs in to the Seiga site, pages through illustration search results, downloads each full-size
 * image into a folder, and reports each saved file to a caller callback. Execute drives the run:
 * it logs in once to fill a CookieContainer, then for each page calls GetNiconicoPage,
 * CheckNextPageExist, GetImageNum, GetInfoFromPage and CreateFolder. These steps are virtual, so
 * subclasses can change URL building and HTML parsing. The same container is passed by ref to
 * every request, so the login cookies carry through the run. The loop ends when the total count is
 * zero or less, no next page is found, or the callback returns true.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.IO;
using System.Threading;

namespace niconicoSeigaDownloader
{
    public abstract class AbstractProc
    {
        /// <summary>
        /// Number of results on one keyword search page; KeywordProc builds it into the disabled
        /// next-link text it looks for.
        /// </summary>
        protected readonly int KEYWORD_MAX_IMAGE_NUM_PER_PAGE = 20;
        protected readonly int TAG_MAX_IMAGE_NUM_PER_PAGE     = 40;
        protected readonly int AUTHOR_MAX_IMAGE_NUM_PER_PAGE  = 40;

        protected AbstractProc()
        { }

        // cookieContainerを取得
        protected void GetNiconicoCookieContainer(ref CookieContainer cookieContainer, string mailAddress, string password)
        {
            // ロード
            string url       = "https://secure.nicovideo.jp/secure/login?site=seiga";
            string referer   = "https://secure.nicovideo.jp/secure/login_form";
            // Mail and password are URL-encoded so characters such as & or = cannot split the form
            // body; next_url is sent empty.
            string postData  = string.Format("next_url=&mail={0:s}&password={1:s}", HttpUtility.UrlEncode(mailAddress), HttpUtility.UrlEncode(password));
            Encoding encoding = Encoding.GetEncoding("utf-8");

            // The response body is discarded; the call matters only for what it leaves in
            // cookieContainer for later requests.
            THCommon.HttpUtility.PostHtml(url, referer, ref cookieContainer, postData, encoding.WebName, null);
        }

        // ニコニコからHTMLを取得
        protected virtual string GetNiconicoPage(ref CookieContainer cookieContainer, string searchWord, int page)
        {
            string url    = string.Format("http://seiga.nicovideo.jp/{0:s}/{1:s}?page={2:d}&target=illust", "search", HttpUtility.UrlEncode(searchWord), page);
            string referer = "";
            Encoding encoding = Encoding.GetEncoding("utf-8");

            return THCommon.HttpUtility.GetHtml(url, referer, ref cookieContainer, encoding.WebName);
        }

        // 次ページが存在するかチェック
        protected virtual bool CheckNextPageExist(string html)
        {
            string matchStr;
            // The boolean result is ignored; only the captured text in matchStr is used.
            THCommon.Utility.IsValueExist(html, "<ul class=\"pager\">.*?<li class=\"next( disabled)?\">.*?</ul>", out matchStr);

            // Only a capture equal to " disabled" (case ignored) marks the last page; any other
            // value is read as another page following.
            return (string.Compare(" disabled", matchStr, true) != 0);
        }

        // 総画像数を取得
        protected virtual int GetImageNum(string html, string searchWord)
        {
            // The word is URL-encoded exactly as in the request URL so it matches the href; the
            // digits in brackets are captured, e.g. "(123)" gives "123".
            string pattern =
                string.Format("<a href=\"/search/{0:s}\\?.*?\">一般</a>.*?<span class=\"count\">\\(([0-9]+)\\)</span>",
                    HttpUtility.UrlEncode(searchWord));

            string imageNumStr;
            THCommon.Utility.IsValueExist(html, pattern, out imageNumStr);

            // Text that is not a number leaves imageNum at 0, which makes Execute stop.
            int imageNum ; int.TryParse(imageNumStr, out imageNum);
            return imageNum;
        }

        // htmlからイラスト情報を取得
        protected virtual void GetInfoFromPage(string html, out List<dynamic> infoList)
        {
            infoList = new List<dynamic>();

            // ページ解析
            const string pattern = "<a href=\"(/seiga/im[0-9]{6,8})\">.*?<img src=\"(http://lohas\\.nicoseiga\\.jp//thumb/([0-9]{6,8})[A-Za-z])\\?\"";
            var regex = new Regex(pattern, RegexOptions.Singleline | RegexOptions.IgnoreCase);
            MatchCollection mc = regex.Matches(html);

            foreach (Match match in mc)
            {
                dynamic info = new System.Dynamic.ExpandoObject();

                info.PageUrl      = "http://seiga.nicovideo.jp" + match.Groups[1].Value;
                info.ThumbnailUrl = match.Groups[2].Value;
                info.Id           = match.Groups[3].Value;

                infoList.Add(info);
            }
        }

        // イラストのダウンロードフォルダを作成
        protected virtual string CreateFolder(string folderPath, string searchWord, string html, out string illustratorName)
        {
            illustratorName = "";

            // イラストのダウンロードフォルダを作成
            string rootPath = folderPath + searchWord + "\\";
            Directory.CreateDirectory(rootPath);

            return rootPath;
        }

        // 処理実行
        public void Execute(string mailAddress, string password, string folderPath, string searchWord, Func<dynamic, bool> action)
        {
            // 接続用のCookieContainerを取得
            CookieContainer cookieContainer = new CookieContainer();
            // Login comes first so that every page and image request below carries the session
            // cookies.
            GetNiconicoCookieContainer(ref cookieContainer, mailAddress, password);

            // 繰り返し
            int pageNum       = 1;
            int fileCount     = 0;
            Random rand       = new Random();
            bool cancelFlag   = false;
            while (!cancelFlag)
            {
                // 指定されたワードで検索した結果を取得
                string html = GetNiconicoPage(ref cookieContainer, searchWord, pageNum);

                // 次のページが存在するかチェック
                bool nextPageExist = CheckNextPageExist(html);

                // 総画像数を取得
                int fileNumAll = GetImageNum(html, searchWord);
                // Stopping here also keeps fileNumAll from being zero in the Progress division
                // below.
                if (fileNumAll <= 0) { break; }

                // 取得したHTMLから画像情報を取得
                List <dynamic> infoList;
                GetInfoFromPage(html, out infoList);

                // 画像を取得
                string illustratorName ;
                string rootPath = CreateFolder(folderPath, searchWord, html, out illustratorName);

                string url, referer, fileName;
                fileName = "";

                for (int i = 0; i < infoList.Count; i++)
                {
                    if (cancelFlag) { break; }

                    // The source page is looked up by id, with the illustration page as referer.
                    url     = string.Format("http://seiga.nicovideo.jp/image/source?id={0:s}", (string)infoList[i].Id);
                    referer = (string)infoList[i].PageUrl;

                    Encoding encoding = Encoding.GetEncoding("utf-8");
                    string htmlSource = THCommon.HttpUtility.GetHtml(url, referer, ref cookieContainer, encoding.WebName);

                    string picUrl;
                    // The big image's src is a path that is appended to the lohas host; items with
                    // no match are skipped without a callback but still wait below.
                    if (THCommon.Utility.IsValueExist(htmlSource, "class=\"illust_view_big\".*?<img src=\"(.*?)\" data-watch_url=\".*?\">", out picUrl))
                    {
                        // 画像をダウンロード
                        referer = url;
                        url     = "http://lohas.nicoseiga.jp" + picUrl;
                        // Every image is saved as id plus ".jpg", whatever its real format.
                        fileName = rootPath + (string)infoList[i].Id + ".jpg";

                        var fileSize = 0L;
                        bool downloadResult = THCommon.HttpUtility.DownloadFile(url, referer, ref cookieContainer, fileName,
                            writeSize =>
                            {
                                fileSize += writeSize;
                                return false;
                            });

                        if (downloadResult)
                        {
                            // 通知
                            string message = string.Format("[保存画像数:{0:d} / 画像総数:{1:d}]", fileCount + 1, fileNumAll);

                            // The exact-type check makes only AuthorProc itself, not a subclass,
                            // prefix the illustrator name.
                            if (typeof(AuthorProc) == this.GetType())
                            {
                                message = "[絵師:" + illustratorName + "] " + message;
                            }

                            dynamic info = new System.Dynamic.ExpandoObject();
                            info.ThumbnailUrl = (string)infoList[i].ThumbnailUrl;
                            info.Description  = message;
                            // Integer percentage: with fileCount 4 and 40 in total, (4 + 1) * 100
                            // / 40 gives 12, and fileCount becomes 5.
                            info.Progress = (fileCount++ + 1) * 100 / fileNumAll;
                            // A true return ends the item loop at the next item and the page loop
                            // after it.
                            cancelFlag = action(info);
                        }
                    }

                    // 1 ~ 2 sec wait
                    Thread.Sleep(rand.Next(1000, 2000));
                }

                // 次のページが存在しない場合
                if (!nextPageExist) { break; }

                pageNum++;
            }
        }
    }
}
