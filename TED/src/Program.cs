using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Net;
using System.Windows.Forms;
using SELBEVAN.WindowsForms;

namespace TED
{
    public static class Program
    {
        /// <summary>
        /// TED.exe [metalink file]: the Downloads window is the main window.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            frmDownloader downloader = Start(args);
            if (downloader != null)
                Application.Run(downloader);
        }

        /// <summary>
        /// Converts the metalink file when one is given, loads the talk data from DataFilePath and
        /// starts one download for each talk that is still New; null, after a message, when no
        /// data loads.
        /// </summary>
        public static frmDownloader Start(string[] args)
        {
            string dataFilePath = ConfigurationManager.AppSettings[TEDAppSettings.DataFilePathAppSetting];
            string downloadFilePath = ConfigurationManager.AppSettings[TEDAppSettings.DownloadFilePathAppSetting];

            if (args.Length > 0)
                new MetalinkConverter().ConvertMetaDataFile(args[0], dataFilePath);

            TalkManager talkManager = new TalkManager();
            if (!talkManager.LoadData(dataFilePath))
            {
                MessageBox.Show("No talk data found in " + dataFilePath, "TED");
                return null;
            }

            frmDownloader downloader = new frmDownloader();
            string newFilter = string.Format("{0} = {1}", FieldNames.Status, (int)TalkStatus.New);

            foreach (DataRow talk in talkManager.Talks.Select(newFilter))
            {
                string theme = Convert.ToString(talk.GetParentRow(DataRelations.themesToTalks)[FieldNames.Theme]);
                string url = Convert.ToString(talk[FieldNames.URL]);
                string fileName = Path.Combine(talkManager.GetDownloadPath(theme, downloadFilePath),
                    url.Substring(url.LastIndexOf('/') + 1));

                WebClient downer = new WebClient();
                downer.DownloadFileCompleted += (sender, e) =>
                {
                    // Only a finished download counts, so a cancelled or failed one stays New.
                    if (e.Error == null && !e.Cancelled)
                    {
                        talk[FieldNames.Status] = (int)TalkStatus.Downloaded;
                        talkManager.SaveData(dataFilePath);
                    }
                };
                downloader.Download(downer, fileName, url);
            }

            return downloader;
        }
    }
}
