/*
 * Turns a metalink XML file that lists talk videos into a two-table DataSet of themes and talks,
 * then saves it as schema and data files. ConvertMetaDataFile drives the work. The document is
 * walked depth-first into a flat table of theme, name, URL and year. Each distinct theme then gets
 * a numbered id, and each flat row is copied into talks with the id of its theme. The flat table
 * and the DataSet are rebuilt on every conversion, while the row being built is carried across
 * node visits in a field.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.Data;
using System.IO;
using System.Security.Cryptography;

namespace TED
{
    public class MetalinkConverter
    {
        private DataTable convertedData = null;
        private DataSet talkData = null;
        /// <summary>
        /// True only while the node visited just before the current one was a url element, so the
        /// next text node can be taken as that url's value.
        /// </summary>
        private bool lastNodeWasUrl = false;

        private void loadDoc(string filePath)
        {
            XmlDocument doc = new XmlDocument();
            // The flat table must exist before the walk, because file elements create their rows
            // from it.
            loadDTSchema();
            doc.Load(filePath);
            recurseNodes(doc.DocumentElement);
        }

        private void loadDTSchema()
        {
            convertedData = new DataTable();
            convertedData.Columns.Add(FieldNames.Theme);
            convertedData.Columns.Add(FieldNames.Name);
            convertedData.Columns.Add(FieldNames.URL);
            convertedData.Columns.Add(FieldNames.Year, typeof(int));
        }

        private void recurseNodes(XmlNode node)
        {
            StringBuilder sb = new StringBuilder();
            recurseNodes(node, 0, sb);
        }

        private void recurseNodes(XmlNode node, int level, StringBuilder sb)
        {
            // Only a text node directly after a url element qualifies, because the flag is reset
            // for every node visited; the row then goes in with the theme and name set by the
            // preceding file element, once, so a file's further mirror urls are skipped.
            if (lastNodeWasUrl && node.Value.EndsWith(".mp4") && currentRow.RowState == DataRowState.Detached)
            {
                addUrlAndDate(node.Value);
                convertedData.Rows.Add(currentRow);
            }

            lastNodeWasUrl = node.Name == "url";

            if (node.Attributes != null)
            {
                foreach (XmlAttribute attribute in node.Attributes)
                {
                    // A file element whose name ends in .mp4 starts a new detached row. Later url
                    // text fills that row in.
                    if ((node.Name == "file") && (attribute.Name == "name")
                        && (attribute.Value.EndsWith(".mp4")))
                    {
                        currentRow = convertedData.NewRow();
                        addThemeAndName(attribute.Value);
                    }
                }
            }

            if (node.ChildNodes != null)
            {
                foreach (XmlNode child in node.ChildNodes)
                {
                    recurseNodes(child, level + 1, sb);
                }
            }
        }

        /// <summary>
        /// Row under construction. It stays Detached until its first .mp4 url adds it to the flat
        /// table.
        /// </summary>
        DataRow currentRow = null;

        private void addUrlAndDate(string value)
        {
            // The year is the first four characters of the last underscore-separated part. For
            // example, SomeTalk_2009X.mp4 gives 2009. A value with no underscore gives 0. A final
            // part shorter than four characters, or one that is not numeric, throws.
            string[] dateSplit = value.Split('_');
            currentRow[FieldNames.URL] = value;
            int year = 0;
            if (dateSplit.Length > 1)
                year = Convert.ToInt32(dateSplit[dateSplit.Length - 1].Substring(0, 4));
            currentRow[FieldNames.Year] = year;
        }

        private void addThemeAndName(string value)
        {
            // Expects the file name to be theme/name. For example, Design/SomeTalk.mp4 gives theme
            // Design and name SomeTalk.mp4. Parts after a second slash are dropped, and a name
            // with no slash throws.
            string[] themeSplit = value.Split('/');
            currentRow[FieldNames.Theme] = themeSplit[0];
            currentRow[FieldNames.Name] = themeSplit[1];
        }

        private void initializeDataSet()
        {
            talkData = new DataSet("talkData");

            // Themes are loaded before talks because each talk copies its ThemeId from an already
            // added theme row. The relation comes last, once both tables exist.
            loadThemesSchema();
            loadThemes();

            loadTalksSchema();
            loadTalks();

            DataRelation relation = new DataRelation(DataRelations.themesToTalks,
                talkData.Tables[TableNames.themes].Columns[FieldNames.ThemeId],
                talkData.Tables[TableNames.talks].Columns[FieldNames.ThemeId]);
            talkData.Relations.Add(relation);
        }

        private void loadThemesSchema()
        {
            DataTable themes = new DataTable(TableNames.themes);
            DataColumn themeId = themes.Columns.Add(FieldNames.ThemeId, typeof(int));
            // Ids are numbered 1, 2, 3 in the order that themes are added.
            themeId.AutoIncrement = true;
            themeId.AutoIncrementSeed = 1;
            themeId.AutoIncrementStep = 1;
            themes.PrimaryKey = new DataColumn[] { themeId };
            themes.Columns.Add(FieldNames.Theme);
            talkData.Tables.Add(themes);
        }

        private void loadTalksSchema()
        {
            DataTable talks = new DataTable(TableNames.talks);
            talks.Columns.Add(FieldNames.Name);
            talks.Columns.Add(FieldNames.URL);
            talks.Columns.Add(FieldNames.Year, typeof(int));
            talks.Columns.Add(FieldNames.ThemeId, typeof(int));
            DataColumn status = talks.Columns.Add(FieldNames.Status, typeof(int));
            // Every converted talk starts as New, because the copy loop never sets Status.
            status.DefaultValue = (int)TalkStatus.New;
            talkData.Tables.Add(talks);
        }

        private void loadThemes()
        {
            // The distinct theme values of the flat table, one row each.
            DataTable dt = new DataView(convertedData)
                .ToTable(true, FieldNames.Theme);

            DataTable themes = talkData.Tables[TableNames.themes];

            foreach (DataRow row in dt.Rows)
            {
                DataRow newRow = themes.NewRow();
                newRow[FieldNames.Theme] = row[FieldNames.Theme];
                themes.Rows.Add(newRow);
            }
        }

        private void loadTalks()
        {
            foreach (DataRow theme in talkData.Tables[TableNames.themes].Rows)
            {
                // Single quotes are doubled for the Select expression. For example, O'Neil becomes
                // Theme = 'O''Neil'.
                string filter = string.Format("{0} = '{1}'", FieldNames.Theme,
                    Convert.ToString(theme[FieldNames.Theme]).Replace("'", "''"));

                DataRow[] talks = convertedData.Select(filter);

                foreach (DataRow talk in talks)
                {
                    DataRow newRow = talkData.Tables[TableNames.talks].NewRow();
                    newRow[FieldNames.Name] = talk[FieldNames.Name];
                    newRow[FieldNames.URL] = talk[FieldNames.URL];
                    newRow[FieldNames.Year] = talk[FieldNames.Year];
                    newRow[FieldNames.ThemeId] = theme[FieldNames.ThemeId];
                    talkData.Tables[TableNames.talks].Rows.Add(newRow);
                }
            }
        }

        public void ConvertMetaDataFile(string metaLinkFile, string outputPath)
        {
            // If the file or the folder is missing, nothing is converted or written.
            if (File.Exists(metaLinkFile) && Directory.Exists(outputPath))
            {
                loadDoc(metaLinkFile);
                initializeDataSet();

                DataSaver.SaveDataSet(talkData, outputPath);
            }
        }


    }
}
