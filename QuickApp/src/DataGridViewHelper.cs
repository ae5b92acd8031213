/*
 * Extension methods for a WinForms DataGridView. They read the DataRows behind the selection of a
 * grid bound to a DataTable or DataView, append a read-only filler column named "blankColumn" that
 * takes the leftover width, and size the other columns once to their displayed content.
 * ResizeToFields skips the filler column by name, so it stays in Fill mode while the rest get
 * fixed widths.
 */
using System;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Forms;

namespace QuickApp
{
    public static class DataGridViewHelper
    {
        public static DataRow[] GetSelectedRows(this DataGridView dgv)
        {
            var dType = dgv.DataSource.GetType();
            
            // Each bound item is later cast to DataRowView, so only these two sources are handled;
            // the check compares exact types, so any other source, even a class derived from
            // DataTable, returns null.
            if (dType != typeof (DataTable) && dType != typeof (DataView))
                return null;

            if (dgv.SelectedRows.Count > 0)
            {
                var selRows = new DataRow[dgv.SelectedRows.Count];
                
                for (var i = 0; i < selRows.Length; i++)                
                    selRows[i] = ((DataRowView) dgv.SelectedRows[i].DataBoundItem).Row;
                
                return selRows;
            }
            else
            {
                // With no full-row selection it falls back to the current row and returns a
                // one-element array; it returns null only when there is no current row either.
                if (dgv.CurrentRow == null) return null;
                var selRows = new DataRow[1];
                selRows[0] = ((DataRowView)dgv.CurrentRow.DataBoundItem).Row;
                return selRows;
            }
        }

        public static void AddLastColumnToDataGridView(this DataGridView dgv)
        {
            // The name check means repeated calls add the filler column only once.
            if (!dgv.Columns.Contains("blankColumn"))
            {
                int columnIndex = dgv.Columns.Add("blankColumn", "");
                // Fill lets this empty column absorb whatever width the data columns leave, and
                // ReadOnly keeps it from being edited.
                dgv.Columns[columnIndex].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                dgv.Columns[columnIndex].Resizable = DataGridViewTriState.False;
                dgv.Columns[columnIndex].ReadOnly = true;
            }
        }

        /// <summary>
        /// This sizes the columns to their displayed cells once and then fixes the widths.
        /// DataGridView1.ResizeToFields()
        /// *Note many controls do not autosize at runtime by default 
        /// so it's faster to resize once at the end
        /// </summary>
        public static void ResizeToFields(this DataGridView grid)
        {
            
            foreach (DataGridViewColumn col in grid.Columns)
            {
                if (col.Name !="blankColumn")
                {
                    col.AutoSizeMode = DataGridViewAutoSizeColumnMode.DisplayedCells;//autosize once                   
                }
            }
            // Refresh runs between the two loops so the autosized widths are in place when the
            // second loop reads them.
            grid.Refresh();
            foreach (DataGridViewColumn col in grid.Columns)
            {
                if (col.Name != "blankColumn")
                {
                    // Writing back the width measured in DisplayedCells mode keeps it after
                    // AutoSizeMode becomes None; only rows on screen at this moment are measured.
                    col.Width = col.Width;//Freezeframe!
                    col.AutoSizeMode = DataGridViewAutoSizeColumnMode.None; //restore defaults
                }
            }
        }



        private static void SetGridBackColorAlternatingRowsStyle(this DataGridView grd)
        {
            // Takes the colour the next row would get: with 3 rows the next index is 3, odd, so
            // the alternating colour is used and the empty area below matches the stripe.
            var bc = grd.RowCount % 2 == 1 ?
                grd.AlternatingRowsDefaultCellStyle.BackColor :
                grd.DefaultCellStyle.BackColor;
            if (grd.DataSource == null || bc.IsEmpty) return;
            grd.BackgroundColor = bc;
        }
    }
}
