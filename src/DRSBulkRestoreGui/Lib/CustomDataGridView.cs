/*
 * Stretches the last visible, unfrozen column so the grid's columns fill its whole width, redoing
 * this on every resize. ForceResize runs the same logic on demand, without a real size change, for
 * example after columns or rows change.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace DRSBulkRestoreGui.Lib
{
    public class CustomDataGridView : DataGridView
    {
        public void ForceResize()
        {
            OnResize(new EventArgs());
        }

        /// <summary>
        /// Raises the System.Windows.Forms.DataGridView.Resize event.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (this.Columns.Count == 0)
                return;

            // The loop keeps overwriting this, so it ends up holding the right-most visible,
            // non-frozen column in column order.
            DataGridViewColumn lastVisableCol = null;
            foreach (DataGridViewColumn col in this.Columns)
            {
                if (false == col.Visible)
                    continue;

                if (true == col.Frozen)
                    continue;

                lastVisableCol = col;
            }

            if (lastVisableCol == null)
                return;
        
            // The column is first sized to fit its content, so the spare width is measured against
            // its natural width.
            lastVisableCol.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            this.AutoResizeColumn(lastVisableCol.Index);

            // get the sum of all colums visable column withs.
            var x = this.Columns.Cast<DataGridViewColumn>().Where(oCol => oCol.Visible).Select(oCol => oCol.Width).Sum();

            // calculate the extra space on the grid.
            int xDiff = this.Size.Width - x - 3;

            if (this.VerticalScrollBar.Visible)
                xDiff -= this.VerticalScrollBar.Width;
           
            // Worked example: grid width 500, visible columns summing to 400, visible scrollbar 17
            // wide gives 500-400-3-17 = 80, so the column grows by 80. When there is no spare
            // width, the column keeps its AllCells auto-size mode.
            if(xDiff > 0)
            {
                int xwidth = lastVisableCol.Width + xDiff;
                lastVisableCol.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                lastVisableCol.Width = xwidth;
            }
        }
    }
}
