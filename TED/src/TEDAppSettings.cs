/*
 * Names of the application settings that hold the data and download paths.
 */
namespace TED
{
    public static class TEDAppSettings
    {
        public const string DataFilePathAppSetting = "DataFilePath";
        public const string DownloadFilePathAppSetting = "DownloadFilePath";
    }
}
