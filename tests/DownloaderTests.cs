using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;
using SELBEVAN.WindowsForms;
using Xunit;

namespace Tests
{
    public class DownloaderTests
    {
        [Fact]
        public void EachDownloadGetsARowAndEndsShowingDone()
        {
            string folder = TestWeb.NewFolder();
            // Bytes seeds its generator with the count, so files of different sizes get different
            // contents and a file saved under the wrong name fails the byte comparison.
            var files = new Dictionary<string, byte[]> { { "a.mp4", TestWeb.Bytes(300000) }, { "b.mp4", TestWeb.Bytes(5000) } };
            using (var web = new TestWeb(files))
            using (var downloader = new frmDownloader())
            {
                downloader.Download(Path.Combine(folder, "a.mp4"), web.BaseUrl + "a.mp4");
                downloader.Download(Path.Combine(folder, "b.mp4"), web.BaseUrl + "b.mp4");

                var table = (TableLayoutPanel)downloader.Controls[0];
                // Each download adds four controls, one per column: name, progress bar, status
                // button and the button in column 3. Two downloads make 8.
                Assert.Equal(8, table.Controls.Count);
                var started = new Image[2];
                for (int row = 0; row < 2; row++)
                {
                    Assert.Equal(row == 0 ? "a.mp4" : "b.mp4", table.GetControlFromPosition(0, row).Text);
                    Assert.IsType<ProgressBar>(table.GetControlFromPosition(1, row));
                    Assert.IsType<Button>(table.GetControlFromPosition(3, row));
                    // The status button's first image is kept, because a changed image is the only
                    // sign the test has that a download finished.
                    started[row] = ((Button)table.GetControlFromPosition(2, row)).Image;
                }

                // Completion is reported through the window's messages, so the wait has to pump
                // them rather than sleep.
                TestWeb.PumpUntil(() => ((Button)table.GetControlFromPosition(2, 0)).Image != started[0]
                    && ((Button)table.GetControlFromPosition(2, 1)).Image != started[1]);
                // The files are compared only after both status images changed, so both downloads
                // have finished by then.
                Assert.Equal(files["a.mp4"], File.ReadAllBytes(Path.Combine(folder, "a.mp4")));
                Assert.Equal(files["b.mp4"], File.ReadAllBytes(Path.Combine(folder, "b.mp4")));
            }
        }

        [Fact]
        public void StatusButtonCancelsARunningDownloadOnceAndNeitherItNorAFailedOneShowsDone()
        {
            string folder = TestWeb.NewFolder();
            // Served slowly, this file takes about 977 pieces of 1024 bytes at 50 ms each, roughly
            // 49 seconds. That is past PumpUntil's 30 seconds, so within the wait it can end only
            // by being cancelled.
            var files = new Dictionary<string, byte[]> { { "slow.mp4", TestWeb.Bytes(1000000) } };
            using (var web = new TestWeb(files, slow: true))
            using (var downloader = new frmDownloader())
            using (var downer = new WebClient())
            using (var failing = new WebClient())
            {
                // Stays null until the completed event fires, which tells the wait apart from a
                // finished but uncancelled download.
                bool? cancelled = null;
                bool failed = false;
                downer.DownloadFileCompleted += (sender, e) => cancelled = e.Cancelled;
                failing.DownloadFileCompleted += (sender, e) => failed = e.Error != null;
                // Passing the test's own WebClient lets it subscribe to the completion event.
                downloader.Download(downer, Path.Combine(folder, "slow.mp4"), web.BaseUrl + "slow.mp4");
                // Nothing listens on this port.
                downloader.Download(failing, Path.Combine(folder, "gone.mp4"), "http://127.0.0.1:" + TestWeb.FreePort() + "/gone.mp4");
                var table = (TableLayoutPanel)downloader.Controls[0];
                var status = (Button)table.GetControlFromPosition(2, 0);
                var failedStatus = (Button)table.GetControlFromPosition(2, 1);
                // Both images are kept so the test can check that neither button changes to the
                // finished image.
                Image closeImage = status.Image, failedImage = failedStatus.Image;

                // A click reaches only a button that is on screen.
                downloader.Show();
                status.PerformClick();

                // The button is disabled at once, so a second click cannot cancel again.
                Assert.False(status.Enabled);
                TestWeb.PumpUntil(() => cancelled.HasValue && failed);
                Assert.True(cancelled);
                Assert.Same(closeImage, status.Image);
                Assert.Same(failedImage, failedStatus.Image);
            }
        }
    }
}
