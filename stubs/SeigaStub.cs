// Stand-in for the niconico Seiga site, for the tests only: the real site (secure.nicovideo.jp,
// seiga.nicovideo.jp, lohas.nicoseiga.jp) is not reachable here and is a sign-in service. It
// listens on 127.0.0.1 as an HTTP proxy (absolute-form requests, CONNECT to secure.nicovideo.jp
// with a self-signed certificate) and computes every answer from the gallery it is given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace niconicoSeigaDownloader.Stubs
{
    public class SeigaStub
    {
        public class Illust
        {
            public string   Id, Title, UserId, UserName;
            public string[] Tags;
            public byte[]   Data;
        }

        private readonly List<Illust> gallery;
        private readonly string       mail, password;
        private readonly string       session = Guid.NewGuid().ToString("N");
        private readonly TcpListener  listener = new TcpListener(IPAddress.Loopback, 0);

        public Uri              Address { get; }
        public X509Certificate2 Certificate { get; }

        public SeigaStub(List<Illust> gallery, string mail, string password)
        {
            this.gallery  = gallery;
            this.mail     = mail;
            this.password = password;

            using (RSA rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=secure.nicovideo.jp", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
                {
                    Certificate = X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
                }
            }
            listener.Start();
            Address = new Uri("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        // 途中で切れた接続はそのまま捨てる
                        try { Serve(client); } catch (Exception) { }
                    });
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                Stream stream = client.GetStream();
                Dictionary<string, string> headers;
                string[] line = ReadRequest(stream, out headers);
                string host, path;
                // Every CONNECT tunnel is answered with the secure.nicovideo.jp certificate and
                // treated as that host, whatever target the request line names, unlike a real
                // proxy, which tunnels to the named host.
                if (line[0] == "CONNECT")
                {
                    Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n", new byte[0]);
                    var ssl = new SslStream(stream);
                    ssl.AuthenticateAsServer(Certificate);
                    stream = ssl;
                    line   = ReadRequest(stream, out headers);
                    host   = "secure.nicovideo.jp";
                    path   = line[1];
                }
                else
                {
                    var uri = new Uri(line[1]);
                    host    = uri.Host;
                    path    = uri.PathAndQuery;
                }
                Answer(stream, host, line[0], path, headers);
            }
        }

        // リクエスト行とヘッダ、本文があれば headers["body"] に入れる
        private static string[] ReadRequest(Stream stream, out Dictionary<string, string> headers)
        {
            string[] line = ReadLine(stream).Split(' ');
            headers       = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (string header = ReadLine(stream); header != ""; header = ReadLine(stream))
            {
                int colon = header.IndexOf(':');
                headers[header.Substring(0, colon)] = header.Substring(colon + 1).Trim();
            }
            string length;
            // Only a Content-Length body is read; a chunked request body, which an HTTP/1.1 server
            // must accept, is left unread here.
            if (headers.TryGetValue("Content-Length", out length))
            {
                if (headers.ContainsKey("Expect")) { Write(stream, "HTTP/1.1 100 Continue\r\n\r\n", new byte[0]); }
                var body = new byte[int.Parse(length)];
                for (int read = 0; read < body.Length; ) { read += stream.Read(body, read, body.Length - read); }
                headers["body"] = Encoding.UTF8.GetString(body);
            }
            return line;
        }

        private static string ReadLine(Stream stream)
        {
            var bytes = new List<byte>();
            for (int b = stream.ReadByte(); b != '\n' && b >= 0; b = stream.ReadByte()) { bytes.Add((byte)b); }
            return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }

        private static void Write(Stream stream, string head, byte[] body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(head);
            stream.Write(bytes, 0, bytes.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        private void Answer(Stream stream, string host, string method, string path, Dictionary<string, string> headers)
        {
            string[] parts = path.Split('?')[0].Split('/').Select(WebUtility.UrlDecode).ToArray();
            Match    query = Regex.Match(path, "[?&](page|id)=([0-9]+)");
            int      page  = query.Success ? int.Parse(query.Groups[2].Value) : 1;
            string   extra = "";
            string   html  = null;
            byte[]   data  = null;
            string   cookie;
            headers.TryGetValue("Cookie", out cookie);

            if (host == "secure.nicovideo.jp" && method == "POST" && parts[2] == "login")
            {
                Dictionary<string, string> form = headers["body"].Split('&').Select(p => p.Split('='))
                    .ToDictionary(p => p[0], p => WebUtility.UrlDecode(p[1]));
                if (form["mail"] == mail && form["password"] == password)
                {
                    extra = "Set-Cookie: user_session=" + session + "; Domain=.nicovideo.jp; Path=/\r\n";
                }
                html = "<html></html>";
            }
            else if (host == "seiga.nicovideo.jp" && parts[1] == "search")
            {
                html = KeywordPage(parts[2], Hits(i => i.Title.Contains(parts[2]) || i.Tags.Any(t => t.Contains(parts[2]))), page);
            }
            else if (host == "seiga.nicovideo.jp" && parts[1] == "tag")
            {
                List<Illust> hits = Hits(i => i.Tags.Contains(parts[2]));
                html = "<span class=\"target_name\">一般</span><span class=\"count \">" + hits.Count + "</span>" + ListPage(hits, page);
            }
            else if (host == "seiga.nicovideo.jp" && parts[1] == "user")
            {
                List<Illust> hits = Hits(i => i.UserId == parts[3]);
                html = hits.Count == 0 ? "<html></html>"
                     : "<div class=\"user_info\"><strong>" + hits[0].UserName + "</strong></div><span class=\"illust_count\">" + hits.Count + "</span>" + ListPage(hits, page);
            }
            else if (host == "seiga.nicovideo.jp" && parts[1] == "image")
            {
                string id = query.Groups[2].Value;
                html = cookie != null && cookie.Contains("user_session=" + session) && Hits(i => i.Id == id).Any()
                     ? "<div class=\"illust_view_big\" data-id=\"" + id + "\"><img src=\"/priv/" + session + "/" + id + "\" data-watch_url=\"http://seiga.nicovideo.jp/seiga/im" + id + "\"></div>"
                     : "<div class=\"login_required\"></div>";
            }
            else if (host == "lohas.nicoseiga.jp" && parts[1] == "priv" && parts[2] == session)
            {
                data = Hits(i => i.Id == parts[3]).Select(i => i.Data).FirstOrDefault();
            }

            byte[] body = html != null ? Encoding.UTF8.GetBytes(html) : data ?? new byte[0];
            string code = html != null || data != null ? "200 OK" : "404 Not Found";
            Write(stream, "HTTP/1.1 " + code + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n" + extra + "\r\n", body);
        }

        private List<Illust> Hits(Func<Illust, bool> match)
        {
            return gallery.Where(match).ToList();
        }

        // キーワード検索の結果ページ (20件ずつ、最終ページは「次の20件」がリンクなし)
        private static string KeywordPage(string word, List<Illust> hits, int page)
        {
            var html = new StringBuilder("<a href=\"/search/" + WebUtility.UrlEncode(word) + "?target=illust\">一般</a><span class=\"count\">(" + hits.Count + ")</span>\n");
            foreach (Illust illust in hits.Skip((page - 1) * 20).Take(20))
            {
                html.Append("<a href=\"http://seiga.nicovideo.jp/seiga/im" + illust.Id + "?track=seiga_illust_keyword\" ><img src=\"http://lohas.nicoseiga.jp/thumb/" + illust.Id + "q?\" alt=\"\"></a>\n");
            }
            return html + (page * 20 < hits.Count ? "<a href=\"?page=" + (page + 1) + "\">&nbsp;次の20件&gt;&gt;</a>" : "<span class=\"nolink\">&nbsp;次の20件&gt;&gt;</span>");
        }

        // タグ・絵師のページ (40件ずつ、最終ページは pager の next が disabled)
        private static string ListPage(List<Illust> hits, int page)
        {
            var html = new StringBuilder("\n");
            foreach (Illust illust in hits.Skip((page - 1) * 40).Take(40))
            {
                html.Append("<a href=\"/seiga/im" + illust.Id + "\">\n<img src=\"http://lohas.nicoseiga.jp//thumb/" + illust.Id + "i?\"></a>\n");
            }
            return html + "<ul class=\"pager\">\n<li class=\"next" + (page * 40 < hits.Count ? "" : " disabled") + "\"><a>次へ</a></li>\n</ul>";
        }
    }
}
