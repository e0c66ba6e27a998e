using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace BitMap.Protocol
{
    /// <summary>
    /// Dialog editor of the gas compensation table's cells, with import from and export to Excel
    /// through the clipboard.
    /// </summary>
    public class Table4GasEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        /// <summary>
        /// Opens the table in a dialog; OK returns the edited cells, Cancel the value unchanged
        /// </summary>
        /// <param name="context">IType context, whose instance is the Table4Gas</param>
        /// <param name="provider">gives the editor service of the grid</param>
        /// <param name="value">the table's cells, row by row</param>
        /// <returns>the cells</returns>
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            Table4Gas table = context == null ? null : context.Instance as Table4Gas;
            Int32[] data = value as Int32[];
            // A table with no size has nothing to edit.
            if (table == null || data == null)
                return value;

            using (Form form = new Form())
            {
                DataGridView grid = CreateGrid(table.wRow, table.wColumn, data);
                grid.Dock = DockStyle.Fill;

                Button btnImport = new Button() { Text = "Import from Excel", AutoSize = true };
                btnImport.Click += delegate { PasteText(grid, Clipboard.GetText()); };
                Button btnExport = new Button() { Text = "Export to Excel", AutoSize = true };
                btnExport.Click += delegate { Clipboard.SetText(CopyText(grid)); };
                Button btnOK = new Button() { Text = "OK", DialogResult = DialogResult.OK };
                Button btnCancel = new Button() { Text = "Cancel", DialogResult = DialogResult.Cancel };

                FlowLayoutPanel buttons = new FlowLayoutPanel() { Dock = DockStyle.Bottom, AutoSize = true };
                buttons.Controls.AddRange(new Control[] { btnImport, btnExport, btnOK, btnCancel });

                form.Text = "Data";
                form.Width = 640;
                form.Height = 400;
                form.AcceptButton = btnOK;
                form.CancelButton = btnCancel;
                form.Controls.Add(grid);
                form.Controls.Add(buttons);

                IWindowsFormsEditorService edSvc = provider == null ? null :
                    (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
                DialogResult result = edSvc != null ? edSvc.ShowDialog(form) : form.ShowDialog();
                if (result != DialogResult.OK)
                    return value;

                grid.EndEdit();
                return ReadCells(grid);
            }
        }

        #region Grid
        /// <summary>
        /// A grid of whole numbers, cell [r, c] filled from data[r * columns + c]
        /// </summary>
        public static DataGridView CreateGrid(int rows, int columns, Int32[] data)
        {
            DataGridView grid = new DataGridView();
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            // A cell that is no whole number keeps the user in it until it is mended.
            grid.DataError += delegate(object sender, DataGridViewDataErrorEventArgs e) { e.Cancel = true; };
            for (int c = 0; c < columns; c++)
            {
                int index = grid.Columns.Add("C" + (c + 1), (c + 1).ToString());
                grid.Columns[index].ValueType = typeof(Int32);
                grid.Columns[index].SortMode = DataGridViewColumnSortMode.NotSortable;
            }
            for (int r = 0; r < rows; r++)
            {
                grid.Rows.Add();
                grid.Rows[r].HeaderCell.Value = (r + 1).ToString();
                for (int c = 0; c < columns; c++)
                    grid.Rows[r].Cells[c].Value = data[r * columns + c];
            }
            return grid;
        }

        /// <summary>
        /// The cells, row by row
        /// </summary>
        public static Int32[] ReadCells(DataGridView grid)
        {
            int columns = grid.Columns.Count;
            Int32[] data = new Int32[grid.Rows.Count * columns];
            for (int r = 0; r < grid.Rows.Count; r++)
                for (int c = 0; c < columns; c++)
                    data[r * columns + c] = Convert.ToInt32(grid.Rows[r].Cells[c].Value);
            return data;
        }

        /// <summary>
        /// The cells as tab-separated rows, as Excel pastes them
        /// </summary>
        public static string CopyText(DataGridView grid)
        {
            StringBuilder sb = new StringBuilder();
            foreach (DataGridViewRow row in grid.Rows)
            {
                for (int c = 0; c < grid.Columns.Count; c++)
                {
                    if (c > 0) sb.Append('\t');
                    sb.Append(row.Cells[c].Value);
                }
                sb.Append("\r\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Fills the cells from the top left with tab-separated rows, as Excel copies them. Text
        /// beyond the grid, and text that is no whole number, is passed over.
        /// </summary>
        public static void PasteText(DataGridView grid, string text)
        {
            string[] lines = text.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
            for (int r = 0; r < lines.Length && r < grid.Rows.Count; r++)
            {
                string[] cells = lines[r].Split('\t');
                for (int c = 0; c < cells.Length && c < grid.Columns.Count; c++)
                {
                    int cell;
                    if (int.TryParse(cells[c].Trim(), out cell))
                        grid.Rows[r].Cells[c].Value = cell;
                }
            }
        }
        #endregion
    }
}
