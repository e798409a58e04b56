/*
 * Wraps HttpWebRequest for page fetches, form posts and file downloads that share one cookie
 * container, so a session cookie set by a login post is sent with later requests. Every request is
 * built by CreateRequest, which attaches the container and an optional Referer, and page reads go
 * through ReadHtml. Only WebException is caught; other errors, such as file IO failures, propagate
 * to the caller.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace THCommon
{
    // 失敗したリクエストは "" / false を返す
    public static class HttpUtility
    {
        public static string GetHtml(string url, string referer, ref CookieContainer cookieContainer, string encodingName)
        {
            return ReadHtml(CreateRequest(url, referer, cookieContainer), encodingName);
        }

        // headers: 追加のリクエストヘッダ (null ならなし)
        public static string PostHtml(string url, string referer, ref CookieContainer cookieContainer, string postData, string encodingName, WebHeaderCollection headers)
        {
            HttpWebRequest request = CreateRequest(url, referer, cookieContainer);
            request.Method         = "POST";
            request.ContentType    = "application/x-www-form-urlencoded";
            if (headers != null) { request.Headers.Add(headers); }

            // The form body is encoded with the same encoding that is used to decode the response.
            byte[] data = Encoding.GetEncoding(encodingName).GetBytes(postData);
            try
            {
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            catch (WebException)
            {
                // A failure while sending the body ends the post before any response is read.
                return "";
            }
            return ReadHtml(request, encodingName);
        }

        // onWrite が true を返すと中断、最後まで保存できれば true
        public static bool DownloadFile(string url, string referer, ref CookieContainer cookieContainer, string fileName, Func<long, bool> onWrite)
        {
            try
            {
                // GetResponse throws WebException for error statuses such as 404, so a missing
                // image returns false.
                using (WebResponse response = CreateRequest(url, referer, cookieContainer).GetResponse())
                using (Stream input = response.GetResponseStream())
                using (Stream output = new FileStream(fileName, FileMode.Create))
                {
                    var buffer = new byte[8192];
                    int size;
                    while ((size = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, size);
                        // onWrite gets the byte count of each chunk, at most 8192, not a running
                        // total.
                        if (onWrite(size)) { return false; }
                    }
                }
                return true;
            }
            catch (WebException)
            {
                return false;
            }
        }

        private static HttpWebRequest CreateRequest(string url, string referer, CookieContainer cookieContainer)
        {
            var request             = (HttpWebRequest)WebRequest.Create(url);
            request.CookieContainer = cookieContainer;
            // An empty referer adds no Referer header.
            if (!string.IsNullOrEmpty(referer)) { request.Referer = referer; }

            return request;
        }

        private static string ReadHtml(HttpWebRequest request, string encodingName)
        {
            try
            {
                using (WebResponse response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding(encodingName)))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException)
            {
                // Error statuses also throw WebException in GetResponse, so a 404 page comes back
                // as an empty string.
                return "";
            }
        }
    }
}
