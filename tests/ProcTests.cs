/*
 * Runs each search type end to end against one local stub site, reached through a process-wide
 * proxy whose certificate is accepted by hash. Run starts a job through ProcFactory and records
 * every callback value. AssertSaved then compares each saved file with the gallery bytes and
 * checks the progress messages in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using niconicoSeigaDownloader.Stubs;
using Xunit;

namespace niconicoSeigaDownloader.Tests
{
    // 全テストで1つのスタブ (プロキシ設定はプロセス全体にかかるため)
    public static class Site
    {
        // 記号入りのアカウント (フォームで URL エンコードされて届くこと)
        public const string Mail     = "user+seiga@example.com";
        public const string Password = "p&ss+word%1";

        /// <summary>
        /// Seven hand-picked items cover the small cases. The 21 cat items (user 5000) are one more
        /// than a keyword page, and the 41 sky items (user 5002) are one more than a tag or user
        /// page, forcing a second page in each case.
        /// </summary>
        public static readonly List<SeigaStub.Illust> Gallery = new List<SeigaStub.Illust>
        {
            Illust(1000001, "夕焼けの海", "5000", "someone", "海"),
            Illust(1000002, "赤い夕焼け", "5000", "someone"),
            Illust(1000003, "山", "5000", "someone", "風景"),
            Illust(1000004, "川", "5000", "someone", "風景", "水"),
            Illust(1000005, "花", "5001", "山田花子"),
            Illust(1000006, "木", "5001", "山田花子"),
            Illust(1000007, "C#入門", "5003", "someone", "C#"),
        }
        .Concat(Enumerable.Range(2000001, 21).Select(id => Illust(id, "cat " + id, "5000", "someone")))
        .Concat(Enumerable.Range(3000001, 41).Select(id => Illust(id, "blue " + id, "5002", "空", "sky")))
        .ToList();

        private static SeigaStub.Illust Illust(int id, string title, string userId, string userName, params string[] tags)
        {
            var data = new byte[10000];
            // Seeding Random with the id gives each item its own fixed bytes, so a file saved
            // under the wrong id fails the content check; at 10000 bytes, a download needs more
            // than one 8192-byte read.
            new Random(id).NextBytes(data);
            return new SeigaStub.Illust { Id = id.ToString(), Title = title, UserId = userId, UserName = userName, Tags = tags, Data = data };
        }

        // 静的コンストラクタなので、最初の Run の前にスタブへ向ける
        static Site()
        {
            var seiga = new SeigaStub(Gallery, Mail, Password);
            WebRequest.DefaultWebProxy = new WebProxy(seiga.Address);
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) =>
                cert != null && cert.GetCertHashString() == seiga.Certificate.GetCertHashString();
        }

        // execImpl と同じく ProcFactory から起動し、呼び戻しを記録する (stopAfter 件目で中止を返す)
        public static List<dynamic> Run(SearchType searchType, string word, string password, out string folder, int stopAfter = 0)
        {
            folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(folder);
            var infos = new List<dynamic>();
            ProcFactory.Create(searchType).Execute(Mail, password, folder, word, info =>
            {
                infos.Add(info);
                // With the default stopAfter of 0 this is never true, because the count is at
                // least 1 after Add.
                return infos.Count == stopAfter;
            });
            return infos;
        }

        // 当たった画像がすべてスタブの内容で保存され、メッセージが順に届いたこと
        public static void AssertSaved(string folder, string word, List<dynamic> infos, string prefix, params SeigaStub.Illust[] hits)
        {
            Assert.Equal(hits.Length, infos.Count);
            for (int i = 0; i < hits.Length; i++)
            {
                // Images are expected under a subfolder named after the search word, with the
                // illustration id as the file name.
                Assert.Equal(hits[i].Data, File.ReadAllBytes(folder + word + "\\" + hits[i].Id + ".jpg"));
                // For two hits, the messages are [保存画像数:1 / 画像総数:2] and then [保存画像数:2 / 画像総数:2],
                // each after any prefix.
                Assert.Equal(prefix + "[保存画像数:" + (i + 1) + " / 画像総数:" + hits.Length + "]", (string)infos[i].Description);
            }
            Assert.Equal(100, (int)infos.Last().Progress);
        }

        public static SeigaStub.Illust[] Ids(params int[] ids)
        {
            // Single throws when an id is not in the gallery, so a mistyped id fails the test.
            return ids.Select(id => Gallery.Single(illust => illust.Id == id.ToString())).ToArray();
        }
    }

    public class ProcTests
    {
        [Fact]
        public void KeywordJobSavesEveryHit()
        {
            string folder;
            List<dynamic> infos = Site.Run(SearchType.KEYWORD, "夕焼け", Site.Password, out folder);

            Site.AssertSaved(folder, "夕焼け", infos, "", Site.Ids(1000001, 1000002));
            Assert.Equal(new[] { 50, 100 }, infos.Select(info => (int)info.Progress));
            // The stub's thumbnail link ends in q?, so the job is expected to drop the trailing
            // question mark.
            Assert.Equal("http://lohas.nicoseiga.jp/thumb/1000001q", (string)infos[0].ThumbnailUrl);
        }

        [Fact]
        public void TagJobSavesEveryHit()
        {
            string folder;
            List<dynamic> infos = Site.Run(SearchType.TAG, "風景", Site.Password, out folder);

            Site.AssertSaved(folder, "風景", infos, "", Site.Ids(1000003, 1000004));
            Assert.Equal(new[] { 50, 100 }, infos.Select(info => (int)info.Progress));
        }

        [Fact]
        public void AuthorJobSavesEveryIllustWithIllustratorName()
        {
            string folder;
            List<dynamic> infos = Site.Run(SearchType.AUTHOR, "5001", Site.Password, out folder);

            // The prefix comes from the name the stub puts in the user_info block for user 5001.
            Site.AssertSaved(folder, "5001", infos, "[絵師:山田花子] ", Site.Ids(1000005, 1000006));
            Assert.Equal(new[] { 50, 100 }, infos.Select(info => (int)info.Progress));
        }

        [Fact]
        public void WrongPasswordSavesNothing()
        {
            string folder;
            List<dynamic> infos = Site.Run(SearchType.KEYWORD, "夕焼け", "wrong", out folder);

            // The stub sets no session cookie for a wrong password, so image pages answer
            // login_required and nothing is saved.
            Assert.Empty(infos);
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Theory]
        [InlineData(SearchType.KEYWORD, "nothing")]
        [InlineData(SearchType.TAG, "nothing")]
        [InlineData(SearchType.AUTHOR, "9999")]
        public void WordWithoutHitsCreatesNothing(SearchType searchType, string word)
        {
            string folder;
            List<dynamic> infos = Site.Run(searchType, word, Site.Password, out folder);

            Assert.Empty(infos);
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }

        [Theory]
        [InlineData(SearchType.KEYWORD)]
        [InlineData(SearchType.TAG)]
        public void WordWithHashIsSentWhole(SearchType searchType)
        {
            string folder;
            // The # must arrive percent-encoded; otherwise it would start a URL fragment and the
            // stub would see only C.
            List<dynamic> infos = Site.Run(searchType, "C#", Site.Password, out folder);

            Site.AssertSaved(folder, "C#", infos, "", Site.Ids(1000007));
        }

        [Fact]
        public void CallbackReturningTrueStopsAfterThatImage()
        {
            string folder;
            // stopAfter 1 makes the first callback return true, so only one of the two hits is
            // saved.
            List<dynamic> infos = Site.Run(SearchType.KEYWORD, "夕焼け", Site.Password, out folder, 1);

            Assert.Single(infos);
            Assert.Single(Directory.GetFiles(folder));
        }
    }

    // ページ送り (1件ごとに1～2秒待つので別クラスで並行に走らせる)
    public class PagingTests
    {
        [Fact]
        public void KeywordSearchOverTwentyHitsReadsPageTwo()
        {
            string folder;
            // Page 1 lists 20 of the 21 hits and links page 2 because 1 × 20 < 21; page 2 holds
            // 2000021 and ends the search.
            List<dynamic> infos = Site.Run(SearchType.KEYWORD, "cat", Site.Password, out folder);

            Site.AssertSaved(folder, "cat", infos, "", Site.Ids(Enumerable.Range(2000001, 21).ToArray()));
        }

        [Theory]
        [InlineData(SearchType.TAG, "sky", "")]
        [InlineData(SearchType.AUTHOR, "5002", "[絵師:空] ")]
        public void PagerLeadsToTheLastPage(SearchType searchType, string word, string prefix)
        {
            string folder;
            List<dynamic> infos = Site.Run(searchType, word, Site.Password, out folder);

            // Page 1 shows 40 items with next enabled because 40 < 41; page 2 shows 3000041 with
            // next disabled because 80 ≥ 41.
            Site.AssertSaved(folder, word, infos, prefix, Site.Ids(Enumerable.Range(3000001, 41).ToArray()));
        }
    }
}
