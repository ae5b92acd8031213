/*
 * Holds the talk catalogue read from the schema and data files that DataSaver writes. It exposes
 * the talks and themes tables, saves the catalogue back, and works out a download folder for each
 * theme. Talks and Themes return null until LoadData succeeds.
 */
using System;
using System.Data;
using System.IO;

namespace TED
{
    public class TalkManager
    {
        private DataSet talkData = null;

        public DataTable Talks
        {
            get { return talkData != null ? talkData.Tables[TableNames.talks] : null; }
        }

        public DataTable Themes
        {
            get { return talkData != null ? talkData.Tables[TableNames.themes] : null; }
        }

        /// <summary>
        /// Creates the theme folder under the given root if needed. For example, root D:\Downloads
        /// and theme Design give D:\Downloads\TED\Design. If that path fails, it tries the user's
        /// Videos folder once.
        /// </summary>
        public string GetDownloadPath(string theme, string tryDownloadPath)
        {
            // Create new output path directory if it doesn't already exist
            string outputPath = Path.Combine(tryDownloadPath, @"TED\" + theme);

            bool needsPath = true;

            while (needsPath)
            {
                try
                {
                    if (!Directory.Exists(outputPath))
                    {
                        Directory.CreateDirectory(outputPath);
                    }

                    needsPath = false;
                }
                catch (Exception ex)
                {
                    // Only these two exception types trigger the fallback. Any other exception
                    // propagates to the caller.
                    if (ex is IOException || ex is NotSupportedException)
                    {
                        // Directory was unable to be created

                        // Use videos folder as a backup.

                        string newOutputPath = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
                            @"TED\" + theme);

                        // If the fallback path is the same path that just failed, the loop stops
                        // and returns it without the folder being created.
                        if (newOutputPath != outputPath)
                            outputPath = newOutputPath;
                        else
                            needsPath = false;

                    }
                    else throw ex;
                }
            }

            return outputPath;
        }

        public bool LoadData(string convertedDataPath)
        {
            string xsdPath = Path.Combine(convertedDataPath, TEDConstants.dataSetSchemaFileName);
            string dataPath = Path.Combine(convertedDataPath, TEDConstants.dataSetDataFileName);

            // All three must exist. Otherwise the method returns false and leaves any previously
            // loaded data in place.
            if (Directory.Exists(convertedDataPath) && File.Exists(xsdPath) && File.Exists(dataPath))
            {
                talkData = new DataSet(dataPath);
                // The schema is read first so the column types and the themes-to-talks relation
                // are set before the data is loaded.
                talkData.ReadXmlSchema(xsdPath);
                talkData.ReadXml(dataPath);
                return true;
            }
            return false;
        }

        public bool SaveData(string outputPath)
        {
            return DataSaver.SaveDataSet(talkData, outputPath);
        }
    }
}
