/*
 * Draws column headers that span several levels and several columns. OnCellPainting takes over
 * painting of every column header cell and sets the header height to one base row per level. For
 * each level, it draws the HeaderItem covering that column whose EndY is that level. DrawHeader
 * positions and sizes the item from summed column widths and the base row height.
 * baseColumnHeadHeight is only set in SetGridProperty, and Headers must be assigned before headers
 * are painted.
 */
using MelviRix.Test.Logic.Model.Monitor;
using MelviRix.Test.Panel.Common;
using MelviRix.Controls;
using System.Windows.Forms;

namespace MelviRix.Test.Panel
{
    public class MultiLevelHeaderGrid : UserDataGridView
    {

        #region 参数设置

        protected HeaderCollection Headers { get; set; }
        /// <summary>
        /// Height of one header level. All header rows' positions and heights are multiples of it.
        /// </summary>
        protected int baseColumnHeadHeight;

        /// <summary>
        /// 列宽
        /// </summary>
        protected int columnsWidth = 80;

        /// <summary>
        /// 表头高度
        /// </summary>
        protected int columnHeadersHeight = 35;

        /// <summary>
        ///  行头宽度
        /// </summary>
        protected int rowHeadersWidth = 4;

        protected bool isEditable = true;
        #endregion

        public MultiLevelHeaderGrid()
            : base()
        {


        }



        public void Grid_SizeChanged(System.Drawing.Size containerSize, float widthRatio = 1)
        {
            base.Grid_SizeChanged(containerSize, widthRatio);
        }


        public void SetGridEnable(bool gridEnable)
        {
            this.Enabled = gridEnable;
        }

        /// <summary>
        /// 设置表格属性
        /// </summary>
        protected virtual void SetGridProperty()
        {

            //禁止调整表头高度及增删、调整行列
            this.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            this.AllowUserToAddRows = false;
            this.AllowUserToDeleteRows = false;
            this.AllowUserToResizeColumns = false;
            this.AllowUserToResizeRows = false;

            this.RowHeadersWidth = rowHeadersWidth;

            this.ColumnHeadersHeight = columnHeadersHeight;

            this.ScrollBars = ScrollBars.Both;
            // This is captured before OnCellPainting starts multiplying ColumnHeadersHeight.
            // Reading it after that would compound the height on every paint.
            baseColumnHeadHeight = this.ColumnHeadersHeight;

            this.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            this.RowHeadersVisible = true;

            this.GridColor = System.Drawing.Color.Black;

        }





        #region 绘制多级表头
        /// <summary>
        /// 设置是否可编辑
        /// </summary>
        protected void SetIsEditable(bool isEditable)
        {
            this.isEditable = isEditable;


        }

        /// <summary>
        /// 计算列宽
        /// </summary>
        /// <param name="startX">起始列索引号</param>
        /// <param name="endX">结束列索引号</param>
        /// <returns>总宽度</returns>
        protected int ComputeWidth(int startX, int endX)
        {
            // Sums columns startX through endX inclusive, for example three columns of 80 give
            // 240.
            int width = 0;
            for (int x = startX; x <= endX; x++)
                width = width + this.Columns[x].Width;
            return width;
        }
        /// <summary>
        /// 计算行高
        /// </summary>
        /// <param name="startY">表头的起始行</param>
        /// <param name="endY">结束行</param>
        /// <returns>总高度</returns>
        protected int ComputeHeight(int startY, int endY)
        {
            // Every level has the same height, so levels startY..endY inclusive with base 35 and
            // levels 0..1 give 70.
            return baseColumnHeadHeight * (endY - startY + 1);

        }
        /// <summary>
        /// 计算相对偏差
        /// </summary>
        /// <param name="startX">起始坐标</param>
        /// <param name="endX">结束坐标</param>
        /// <returns>偏差</returns>
        protected int GetCellOffset(int startX, int endX)
        {
            // Sums columns from startX up to but not including endX, giving how far the painted
            // column lies from the span's first column. With a span starting at column 2, painting
            // column 4 and columns of 80 gives 160.
            int offset = 0;
            for (int x = startX; x < endX; x++)
                offset = offset + this.Columns[x].Width;
            return offset;
        }
        /// <summary>
        /// 重写DataGridView的OnCellPainting方法来实现多级表头功能
        /// </summary>
        /// <param name="e"></param>
        protected override void OnCellPainting(DataGridViewCellPaintingEventArgs e)
        {
            // The top-left cell and row headers (column -1) and all body cells (row not -1) paint
            // normally. Only column header cells get multi-level drawing.
            if (e.ColumnIndex == -1 || e.RowIndex != -1)
            {
                base.OnCellPainting(e);
            }
            else//开始绘制表头所有单元格
            {

                int headerLevel = Headers.GetHeaderLevels();
                // The loop treats GetHeaderLevels as the highest level index, so a result of 2
                // means three rows: 3 * 35 = 105 pixels.
                this.ColumnHeadersHeight = (headerLevel + 1) * baseColumnHeadHeight;
                for (int level = 0; level <= headerLevel; level++)
                {
                    HeaderItem item = Headers.GetHeaderByLocation(e.ColumnIndex, level);
                    // If an item is returned for several levels, checking EndY draws it only once
                    // per column.
                    if (item != null && level == item.EndY)
                    {
                        DrawHeader(item, e);
                    }

                }
                // Marks the cell handled so default header painting does not draw over the custom
                // header.
                e.Handled = true;
            }
        }

        /// <summary>
        /// 具体化绘图方法
        /// </summary>
        /// <param name="item">表头项</param>
        /// <param name="e">事件变量</param>
        void DrawHeader(HeaderItem item, DataGridViewCellPaintingEventArgs e)
        {
            int headerLevel = Headers.GetHeaderLevels();
            // The variable is reused as the item's top Y, with level 0 as the bottom row. With
            // highest level 2 and base 35, an item ending on level 0 starts at (2 - 0) * 35 = 70,
            // and one ending on level 2 starts at 0.
            headerLevel = (headerLevel - item.EndY) * baseColumnHeadHeight;

            System.Drawing.SolidBrush gridBrush = new System.Drawing.SolidBrush(e.CellStyle.BackColor);
            System.Drawing.StringFormat format = new System.Drawing.StringFormat();
            format.Alignment = System.Drawing.StringAlignment.Center;
            format.LineAlignment = System.Drawing.StringAlignment.Center;

            //right & bottom
            System.Drawing.Rectangle rect = new System.Drawing.Rectangle(e.CellBounds.Left - GetCellOffset(item.StartX, e.ColumnIndex), headerLevel, this.ComputeWidth(item.StartX, item.EndX) - 1, this.ComputeHeight(item.StartY, item.EndY) - 1);
            e.Graphics.FillRectangle(gridBrush, rect);
            // Only bottom and right edges are drawn, so a shared edge between neighbouring items
            // gets a single line.
            e.Graphics.DrawLine(new System.Drawing.Pen(System.Drawing.Color.Black), rect.Left, rect.Bottom, rect.Right, rect.Bottom);
            e.Graphics.DrawString(item.Content, this.ColumnHeadersDefaultCellStyle.Font, System.Drawing.Brushes.Black, rect, format);
            e.Graphics.DrawLine(new System.Drawing.Pen(System.Drawing.Color.Black), rect.Right, rect.Top, rect.Right, rect.Bottom);

        }


        #endregion
    }


}
