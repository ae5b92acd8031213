/*
 * Writes a DataSet as a schema file and a data file into an existing folder. Nothing is written if
 * the folder is missing.
 */
using System.IO;
using System.Data;

namespace TED
{
    public static class DataSaver
    {
        public static bool SaveDataSet(DataSet talkData, string outputFolder)
        {
            // Returns false without writing when the folder is missing.
            if (Directory.Exists(outputFolder))
            {
                talkData.WriteXmlSchema(Path.Combine(outputFolder, TEDConstants.dataSetSchemaFileName));
                talkData.WriteXml(Path.Combine(outputFolder, TEDConstants.dataSetDataFileName));
                return true;
            }
            return false;
        }
    }
}
