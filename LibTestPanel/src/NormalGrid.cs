/*
 * Sets up a plain grid whose header cells can carry black borders. The constructor centres header
 * text, sets the grid colour to black and enables both scroll bars. ReplaceColumnHeaderCell swaps
 * each column's header for a ColumnHeaderBorderColorCell that keeps the old caption. That cell
 * paints the default header, then draws a line on each side whose colour is not Empty.
 */
using MelviRix.Test.Panel.Common;
using MelviRix.Controls;
using System.Windows.Forms;

namespace MelviRix.Test.Panel
{
    public class NormalGrid : UserDataGridView
    {
        public NormalGrid() : base()
        {
            this.SetGridProperty();
        }

        protected void SetGridProperty()
        {
            //修改标题行水平方向居中对齐
            this.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            this.GridColor = System.Drawing.Color.Black;

            this.ScrollBars = ScrollBars.Both;
        }

        /// <summary>
        /// 修改标题边框颜色等属性
        /// </summary>
        public void ReplaceColumnHeaderCell()
        {
            // Only columns present at the time of the call are changed, so it must run after
            // columns are added. Columns added later keep the default header cell.
            for (int i = 0; i < base.ColumnCount; ++i)
            {
                ColumnHeaderBorderColorCell headerCell = new ColumnHeaderBorderColorCell();
                // Only the first column gets a left line. Each later column's left edge is already
                // covered by the previous column's right line, so no border is doubled.
                headerCell.LeftBorderColor = i == 0 ? System.Drawing.Color.Black : System.Drawing.Color.Empty;
                headerCell.RightBorderColor = System.Drawing.Color.Black;
                headerCell.TopBorderColor = System.Drawing.Color.Black;
                headerCell.BottomBorderColor = System.Drawing.Color.Black;
                // The caption is copied before the swap because the new cell starts without a
                // value.
                headerCell.Value = base.Columns[i].HeaderCell.Value;
                base.Columns[i].HeaderCell = headerCell;
            }
        }


        public void Grid_SizeChanged(System.Drawing.Size containerSize, float widthRatio = 1)
        {
            base.Grid_SizeChanged(containerSize, widthRatio);
        }








    }


    /// <summary>
    /// Column header cell that draws its own line on each of the four edges in a separate colour.
    /// Color.Empty means that side gets no line.
    /// </summary>
    public class ColumnHeaderBorderColorCell : DataGridViewColumnHeaderCell
    {
        /// <summary>
        /// 上方线条颜色
        /// </summary>
        public System.Drawing.Color TopBorderColor { get; set; }
        /// <summary>
        /// 右侧线条颜色
        /// </summary>
        public System.Drawing.Color RightBorderColor { get; set; }
        /// <summary>
        /// 下方线条颜色
        /// </summary>
        public System.Drawing.Color BottomBorderColor { get; set; }
        /// <summary>
        /// 左侧线条颜色
        /// </summary>
        public System.Drawing.Color LeftBorderColor { get; set; }




        /// <summary>
        /// 构造函数.标题头色色采用图形中的透明颜色，也就是不绘制边框颜色
        /// </summary>
        public ColumnHeaderBorderColorCell() : base()
        {
            this.TopBorderColor = System.Drawing.Color.Empty;
            this.RightBorderColor = System.Drawing.Color.Empty;
            this.BottomBorderColor = System.Drawing.Color.Empty;
            this.LeftBorderColor = System.Drawing.Color.Empty;
        }



        /// <summary>
        /// 复制
        /// </summary>
        /// <returns></returns>
        public override object Clone()
        {
            // The cast relies on base.Clone creating an instance of this derived type. The four
            // colours are copied here because the base copy does not carry them.
            ColumnHeaderBorderColorCell headerCell = (ColumnHeaderBorderColorCell)base.Clone();
            headerCell.TopBorderColor = this.TopBorderColor;
            headerCell.RightBorderColor = this.RightBorderColor;
            headerCell.BottomBorderColor = this.BottomBorderColor;
            headerCell.LeftBorderColor = this.LeftBorderColor;
            return headerCell;
        }

        /// <summary>
        /// 绘制标题
        /// </summary>
        protected override void Paint(System.Drawing.Graphics graphics, System.Drawing.Rectangle clipBounds, System.Drawing.Rectangle cellBounds, int rowIndex, DataGridViewElementStates elementState, object value, object formattedValue, string errorText, DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {
            base.Paint(graphics, clipBounds, cellBounds, rowIndex, elementState, value, formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts);

            // The standard border is still painted when requested, and the coloured lines are
            // drawn over it.
            if ((paintParts & DataGridViewPaintParts.Border) == DataGridViewPaintParts.Border)
            {
                this.PaintBorder(graphics, clipBounds, cellBounds, cellStyle, advancedBorderStyle);
            }

            // A side is skipped only when its colour equals Color.Empty, the constructor default.
            // A transparent colour that is not Empty is still drawn.
            if (this.TopBorderColor != System.Drawing.Color.Empty)
            {
                graphics.DrawLine(new System.Drawing.Pen(TopBorderColor), cellBounds.X, cellBounds.Y, cellBounds.X + cellBounds.Width, cellBounds.Y);
            }
            if (this.RightBorderColor != System.Drawing.Color.Empty)
            {
                // The right and bottom lines sit one pixel inside cellBounds so they fall on the
                // cell's last pixel column or row. For example, a cell at X 0 with width 80 gets
                // its right line at X 79.
                graphics.DrawLine(new System.Drawing.Pen(RightBorderColor), cellBounds.X + cellBounds.Width - 1, cellBounds.Y, cellBounds.X + cellBounds.Width - 1, cellBounds.Y + cellBounds.Height);
            }
            if (this.BottomBorderColor != System.Drawing.Color.Empty)
            {
                graphics.DrawLine(new System.Drawing.Pen(BottomBorderColor), cellBounds.X, cellBounds.Y + cellBounds.Height - 1, cellBounds.X + cellBounds.Width, cellBounds.Y + cellBounds.Height - 1);
            }
            if (this.LeftBorderColor != System.Drawing.Color.Empty)
            {
                graphics.DrawLine(new System.Drawing.Pen(LeftBorderColor), cellBounds.X, cellBounds.Y, cellBounds.X, cellBounds.Y + cellBounds.Height);
            }


        }
    }





}
