/*
 * File names of the saved talk schema and talk data.
 */
namespace TED
{
    internal static class TEDConstants
    {
        public const string dataSetSchemaFileName = "TTTDownloadData.xsd";
        public const string dataSetDataFileName = "TTTDownloadData.xml";
    }
}
