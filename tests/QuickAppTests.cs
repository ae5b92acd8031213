/*
 * Exercises QuickApp's DataTableHelper, its DataGridView extensions and General.ChangeAppSetting:
 * building DataTables from objects by their properties, copying a table's distinct values, reading
 * selected rows from a bound grid, adding a filler column, and writing an app setting to the
 * running exe's config. The grid tests put a real DataGridView on a Form and show it through
 * boundGrid before they touch its rows.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using QuickApp;
using Xunit;

namespace Tests
{
    public class QuickAppTests
    {
        /// <summary>
        /// The nullable Year checks that the helpers give the column the underlying int type and
        /// store a null value as DBNull.
        /// </summary>
        public class Talk
        {
            public string Name { get; set; }
            public int? Year { get; set; }
        }

        [Fact]
        public void TableFromObjectsTakesItsColumnsFromTheFirstAndNullsAsDBNull()
        {
            DataTable table = DataTableHelper.GetTableFromIEnum(new object[]
            {
                new Talk { Name = "a", Year = 2009 },
                new Talk { Name = null, Year = null }
            });

            Assert.Equal(new[] { "Name", "Year" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(typeof(int), table.Columns["Year"].DataType);
            Assert.Equal(2009, table.Rows[0]["Year"]);
            Assert.Equal(DBNull.Value, table.Rows[1]["Name"]);
            // An empty sequence gives a table with no columns, since there is no first object to
            // take them from.
            Assert.Empty(DataTableHelper.GetTableFromIEnum(new object[0]).Columns);
        }

        [Fact]
        public void SchemaFromObjectHasColumnsAndNoRows()
        {
            DataTable table = DataTableHelper.GetTableSchemaFromObject(new Talk());

            Assert.Equal(typeof(int), table.Columns["Year"].DataType);
            Assert.Equal(typeof(string), table.Columns["Name"].DataType);
            Assert.Empty(table.Rows);
        }

        [Fact]
        public void DistinctTableKeepsTheNamedColumnsOnce()
        {
            DataTable table = DataTableHelper.GetTableFromIEnum(new object[]
            {
                new Talk { Name = "a", Year = 1 }, new Talk { Name = "a", Year = 2 }, new Talk { Name = "b", Year = 1 }
            });

            // Only Name is kept, and the two rows named a become one, so three rows give a then b
            // in first-seen order.
            DataTable distinct = table.GetDistinctDataTable("Name");

            Assert.Single(distinct.Columns);
            Assert.Equal(new object[] { "a", "b" }, distinct.Rows.Cast<DataRow>().Select(r => r["Name"]));
        }

        private static DataGridView boundGrid(Form form, object source)
        {
            var grid = new DataGridView { Dock = DockStyle.Fill };
            form.Controls.Add(grid);
            grid.DataSource = source;
            // The form is shown before the grid is returned, so every test works on a grid that is
            // on screen with its rows bound.
            form.Show();
            return grid;
        }

        [Fact]
        public void SelectedRowsComeAsDataRowsOrElseTheCurrentRow()
        {
            DataTable table = DataTableHelper.GetTableFromIEnum(new object[]
            {
                new Talk { Name = "a" }, new Talk { Name = "b" }, new Talk { Name = "c" }
            });
            using (var form = new Form())
            {
                DataGridView grid = boundGrid(form, table);

                grid.ClearSelection();
                grid.Rows[1].Selected = true;
                Assert.Same(table.Rows[1], grid.GetSelectedRows().Single());

                grid.CurrentCell = grid.Rows[2].Cells[0];
                // With no row selected, GetSelectedRows falls back to the row of the current cell,
                // here the third.
                grid.ClearSelection();
                Assert.Same(table.Rows[2], grid.GetSelectedRows().Single());
            }
            // A grid bound to a List rather than a DataTable has no DataRows behind its rows, and
            // GetSelectedRows gives null for it.
            using (var form = new Form())
                Assert.Null(boundGrid(form, new List<Talk> { new Talk() }).GetSelectedRows());
        }

        [Fact]
        public void FillerColumnIsAddedOnceAndKeepsFillingAfterResize()
        {
            using (var form = new Form())
            {
                DataGridView grid = boundGrid(form, DataTableHelper.GetTableFromIEnum(new object[] { new Talk { Name = "a" } }));

                grid.AddLastColumnToDataGridView();
                // The second call must not add another filler: Name, Year and one blankColumn make
                // three columns.
                grid.AddLastColumnToDataGridView();
                // After resizing, the filler must still be on Fill while the data columns are on
                // None.
                grid.ResizeToFields();

                Assert.Equal(3, grid.Columns.Count);
                Assert.Equal(DataGridViewAutoSizeColumnMode.Fill, grid.Columns["blankColumn"].AutoSizeMode);
                Assert.Equal(DataGridViewAutoSizeColumnMode.None, grid.Columns["Name"].AutoSizeMode);
            }
        }

        [Fact]
        public void ChangedAppSettingIsSavedInTheRunningExesConfig()
        {
            string key = TED.TEDAppSettings.DownloadFilePathAppSetting;
            string value = Guid.NewGuid().ToString("N");
            // The old value is read first so that the finally block can write it back; the key
            // must already exist in the exe's config, or Settings[key] is null.
            string before = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings[key].Value;
            try
            {
                General.ChangeAppSetting(key, value);

                // Mono's RefreshSection does nothing, so ConfigurationManager.AppSettings keeps what
                // it read first; the exe's config, opened again, has the new value.
                var configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                Assert.Equal(value, configuration.AppSettings.Settings[key].Value);
                // ChangeAppSetting must write to the very config file that the running AppDomain
                // uses.
                Assert.Equal(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, configuration.FilePath);
            }
            finally
            {
                General.ChangeAppSetting(key, before);
            }
        }
    }
}
