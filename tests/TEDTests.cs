using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using SELBEVAN.WindowsForms;
using TED;
using Xunit;

namespace Tests
{
    public class TEDTests
    {
        /// <summary>
        /// A metalink listing with one file element per "theme/name" and its url.
        /// </summary>
        private static string writeMetalink(string folder, params string[] nameThenUrl)
        {
            // Arguments come in name, url pairs. An odd count throws on the last name.
            string files = "";
            for (int i = 0; i < nameThenUrl.Length; i += 2)
            {
                // The url is inserted as raw text, so a caller can add extra url elements, as the
                // mirror case does.
                files += "<file name=\"" + nameThenUrl[i] + "\"><resources><url type=\"http\">"
                    + nameThenUrl[i + 1] + "</url></resources></file>";
            }
            string path = Path.Combine(folder, "talks.metalink");
            File.WriteAllText(path, "<?xml version=\"1.0\"?><metalink version=\"3.0\" xmlns=\"http://www.metalinker.org/\"><files>"
                + files + "</files></metalink>");
            return path;
        }

        private static TalkManager convertAndLoad(params string[] nameThenUrl)
        {
            string folder = TestWeb.NewFolder();
            new MetalinkConverter().ConvertMetaDataFile(writeMetalink(folder, nameThenUrl), folder);
            var talkManager = new TalkManager();
            Assert.True(talkManager.LoadData(folder));
            return talkManager;
        }

        [Fact]
        public void StartDownloadsEachNewTalkIntoItsThemeFolderAndTheNextStartNone()
        {
            // DataFilePath and DownloadFilePath are "." in TED's App.config.
            string folder = TestWeb.NewFolder();
            // "." paths resolve against the process-wide current directory, so it is saved here
            // and restored in finally.
            string before = Environment.CurrentDirectory;
            var files = new Dictionary<string, byte[]>
            {
                { "Kay_2007.mp4", TestWeb.Bytes(200000) }, { "Ng_2009.mp4", TestWeb.Bytes(3000) }, { "Ro_2010.mp4", TestWeb.Bytes(4000) }
            };
            try
            {
                // This is set before Program.Start so TED's "." paths point into the temporary
                // folder.
                Environment.CurrentDirectory = folder;
                using (var web = new TestWeb(files))
                {
                    string metalink = writeMetalink(folder, "Science/Kay_2007.mp4", web.BaseUrl + "Kay_2007.mp4",
                        "Science/Ng_2009.mp4", web.BaseUrl + "Ng_2009.mp4", "Art/Ro_2010.mp4", web.BaseUrl + "Ro_2010.mp4");
                    var saved = new TalkManager();

                    using (frmDownloader first = Program.Start(new[] { metalink }))
                    {
                        // 12 is three talks times four controls per row.
                        Assert.Equal(12, first.Controls[0].Controls.Count);
                        // Polling keeps running until the saved data loads and shows all three
                        // talks downloaded.
                        TestWeb.PumpUntil(() => saved.LoadData(folder)
                            && saved.Talks.Select("Status = " + (int)TalkStatus.Downloaded).Length == 3);
                    }
                    // With every talk already downloaded, a start with no arguments adds no rows.
                    using (frmDownloader second = Program.Start(new string[0]))
                        Assert.Empty(second.Controls[0].Controls);
                }
            }
            finally
            {
                Environment.CurrentDirectory = before;
            }
            // Each file is saved under TED, then its theme, inside the download folder.
            Assert.Equal(files["Kay_2007.mp4"], File.ReadAllBytes(Path.Combine(folder, "TED", "Science", "Kay_2007.mp4")));
            Assert.Equal(files["Ng_2009.mp4"], File.ReadAllBytes(Path.Combine(folder, "TED", "Science", "Ng_2009.mp4")));
            Assert.Equal(files["Ro_2010.mp4"], File.ReadAllBytes(Path.Combine(folder, "TED", "Art", "Ro_2010.mp4")));
        }

        [Fact]
        public void ConverterTakesTheYearFromTheUrlKeepsApostrophesInThemesAndTheFirstMirror()
        {
            TalkManager talkManager = convertAndLoad(
                "Women's Voices/a.mp4", "http://127.0.0.1/talks/a_2009.mp4",
                "Science/b.mp4", "http://127.0.0.1/talks/b.mp4",
                // A file element with two mirror urls.
                "Science/c.mp4", "http://127.0.0.1/talks/c_2010.mp4</url><url type=\"http\">http://127.0.0.1/mirror/c_2010.mp4",
                "Science/notes.txt", "http://127.0.0.1/talks/notes.txt");

            // Themes keep the order in which they first appear. The apostrophe in "Women's Voices"
            // survives.
            Assert.Equal(new[] { "Women's Voices", "Science" }, talkManager.Themes.Rows.Cast<DataRow>().Select(r => r["Theme"]));
            DataRow[] voices = talkManager.Themes.Rows[0].GetChildRows("themes_talks");
            Assert.Equal("a.mp4", voices.Single()["Name"]);
            Assert.Equal(2009, voices.Single()["Year"]);
            DataRow[] science = talkManager.Themes.Rows[1].GetChildRows("themes_talks");
            // b's url has no year part, so its Year is 0, not DBNull.
            Assert.Equal(0, science[0]["Year"]);
            // Only the first of c's two urls is kept.
            Assert.Equal("http://127.0.0.1/talks/c_2010.mp4", science.Single(r => (string)r["Name"] == "c.mp4")["URL"]);
        }

        [Fact]
        public void SavedDataLoadsBackWithItsTypesRelationAndStatus()
        {
            TalkManager talkManager = convertAndLoad("Science/a.mp4", "http://127.0.0.1/a_2009.mp4");
            string folder = TestWeb.NewFolder();
            // A non-default Status is set so the round trip shows that it is kept.
            talkManager.Talks.Rows[0]["Status"] = (int)TalkStatus.Downloaded;
            Assert.True(talkManager.SaveData(folder));

            var loaded = new TalkManager();
            Assert.True(loaded.LoadData(folder));

            Assert.Equal(typeof(int), loaded.Talks.Columns["Year"].DataType);
            Assert.Equal(typeof(int), loaded.Themes.Columns["ThemeId"].DataType);
            Assert.Equal((int)TalkStatus.Downloaded, loaded.Talks.Rows[0]["Status"]);
            Assert.Equal("Science", loaded.Talks.Rows[0].GetParentRow("themes_talks")["Theme"]);
            // New talks default to New.
            Assert.Equal((int)TalkStatus.New, loaded.Talks.Columns["Status"].DefaultValue);
            // An empty folder makes LoadData return false.
            Assert.False(new TalkManager().LoadData(TestWeb.NewFolder()));
        }

        [Fact]
        public void DownloadPathFallsBackToTheVideosFolderWhenItCannotBeMade()
        {
            // A file sits where the download folder would go, so creating the folder fails.
            string blocker = Path.Combine(TestWeb.NewFolder(), "file");
            File.WriteAllText(blocker, "");
            // A random theme makes sure the Videos folder created is new and can be removed.
            string theme = Guid.NewGuid().ToString("N");

            string path = new TalkManager().GetDownloadPath(theme, blocker);
            try
            {
                Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), @"TED\" + theme), path);
                Assert.True(Directory.Exists(path));
            }
            finally
            {
                // Only the empty theme folder is deleted; the TED folder above it stays.
                Directory.Delete(path);
            }
        }
    }
}
