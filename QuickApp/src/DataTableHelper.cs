/*
 * Builds DataTables from plain objects by reflection, turning public properties into columns, with
 * Nullable<T> properties typed as T. It can also make a copy of a table that holds only the
 * distinct rows over chosen columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows.Forms;

namespace QuickApp
{
    public static class DataTableHelper
    {
        public static DataTable GetTableFromIEnum(IEnumerable<object> objList)
        {
            // using System.Data.DataTable
            var dt = new DataTable();
           
            foreach (var item in objList)
            {
                var objType = item.GetType();

                // using System.Reflection
                var props = objType.GetProperties();

                // Columns come from the first item's properties only, and an empty list gives a
                // table with no columns; later items are matched by property name, so a property
                // not among those columns makes the row indexer throw.
                if (dt.Columns.Count == 0)
                {
                    foreach (var prop in props)
                    {
                        dt.Columns.Add(
                          prop.Name, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);
                    }
                }

                var row = dt.NewRow(); 
                foreach (var prop in props)
                {
                    var val = prop.GetValue(item, null);
                    // A null property value is stored as DBNull.Value, the DataTable form of a
                    // missing value.
                    row[prop.Name] = val ?? DBNull.Value;                    
                }

                dt.Rows.Add(row);
            }
            
            return dt;
        }


        public static DataTable GetTableSchemaFromObject(object obj)
        {
            var dt = new DataTable();

            // Only the columns are built; property values are not read, so the table has no rows.
            var objType = obj.GetType();

            // using System.Reflection
            var props = objType.GetProperties();

            foreach (var prop in props)
            {
                dt.Columns.Add(
                  prop.Name, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);

            }

            return dt;
        }

        /*DataTable Helper Extensions*/
        public static DataTable GetDistinctDataTable(this DataTable dt, params string[] distinctColNames)
        {
            var distinctView = new DataView(dt);
            // Passing true keeps one row per distinct combination of the named columns, and only
            // those columns: rows (A,1), (A,1), (B,2) give (A,1), (B,2).
            return distinctView.ToTable(true, distinctColNames);
        }
    }
}
