/*
 * Wraps a Windows Forms DataGridView as a toolkit grid view. GridView owns the native grid and
 * hands out collections for rows, columns, cells and the selection; these read the native grid on
 * every call and wrap what they return in new toolkit objects, except that a native cell whose Tag
 * holds its own toolkit cell gets that cell back. Native events are re-raised with toolkit cells
 * and mouse arguments, and a committed edit is reported after the grid has finished ending it, so
 * handlers may change rows or cancel. Mouse and key input reaches the toolkit handlers first; the
 * grid's own handling runs when GridView's base handler calls RunOwn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SD = System.Drawing;
using SWF = System.Windows.Forms;
using Melmedex.UI.Toolkit.Drawing;
using Color = Melmedex.Utilities.Color;

namespace Melmedex.UI.Toolkit
{
    /// <summary>
    /// Toolkit sizing modes; the column property maps them onto the native column modes.
    /// </summary>
    public enum GridViewAutoSizeMode { None, ColumnHeader, AllCells, DisplayedCells, Fill, FillDisplayed, FillToDisplayedCells }
    public enum GridViewHeaderStyle { Standard, Flat, Invisible }
    public enum GridViewHeaderCellClickBehavior { None, Select, Sort }
    /// <summary>Selection marks of a row: None means not selected.</summary>
    public static class CellSelectionStatus { public const int None = 0; }

    /// <summary>
    /// Passed to AfterCellEdit with the cell and its new value; setting CancelEdit puts the value
    /// from before the edit back.
    /// </summary>
    public class GridViewCellEditEventArgs : EventArgs
    {
        internal GridViewCellEditEventArgs(GridViewCell cell, object value) { Cell = cell; Value = value; }
        public GridViewCell Cell { get; private set; }
        /// <summary>The edited value.</summary>
        public object Value { get; private set; }
        /// <summary>Set to reject the edit (the old value stays).</summary>
        public bool CancelEdit { get; set; }
    }

    public class GridViewCellMouseClickEventArgs : EventArgs
    {
        internal GridViewCellMouseClickEventArgs(GridViewCell cell, MouseEventArgs mouse) { Cell = cell; MouseEventArgs = mouse; }
        public GridViewCell Cell { get; private set; }
        public MouseEventArgs MouseEventArgs { get; private set; }
    }

    public class GridViewSelectedCellsChangedEventArgs : EventArgs { }

    public class GridViewColumnHeaderCellClickEventArgs : EventArgs
    {
        /// <summary>
        /// A header stands for exactly one column here, so AssociatedColumns has one entry and
        /// Index is that column's index.
        /// </summary>
        internal GridViewColumnHeaderCellClickEventArgs(GridViewColumn column, MouseEventArgs mouse) { Index = column.Index; MouseEventArgs = mouse; AssociatedColumns = new[] { column }; }
        /// <summary>The column whose header was clicked.</summary>
        public int Index { get; private set; }
        public MouseEventArgs MouseEventArgs { get; private set; }
        /// <summary>The columns under the clicked header.</summary>
        public GridViewColumn[] AssociatedColumns { get; private set; }
    }

    public class ScrollableControlScrolledEventArgs : EventArgs
    {
        /// <summary>
        /// The distance is counted in rows, as computed by the grid's Scroll handler.
        /// </summary>
        internal ScrollableControlScrolledEventArgs(int currentVerticalAtMaximum) { CurrentVerticalAtMaximum = currentVerticalAtMaximum; }
        /// <summary>How far the vertical scroll position is from its maximum (0 at the bottom).</summary>
        public int CurrentVerticalAtMaximum { get; private set; }
    }

    /// <summary>One cell of a grid view. It keeps its own state until placed in a grid.</summary>
    public abstract class GridViewCell
    {
        /// <summary>
        /// The wrapped native cell; the grid shows and stores this object, and the wrapper reads
        /// and writes through it.
        /// </summary>
        internal readonly SWF.DataGridViewCell Native;
        private Font _font;

        internal GridViewCell(SWF.DataGridViewCell native)
        {
            Native = native;
            // The native Tag points back to this wrapper, which is how Wrap returns the same
            // toolkit cell for a native one. So the native Tag is not free for other use.
            Native.Tag = this;
        }

        internal SWF.DataGridView Grid { get { return Native.DataGridView; } }
        /// <summary>The grid view the cell is in (null before it is placed).</summary>
        public GridView ParentGridView { get { return Grid != null ? Grid.Tag as GridView : null; } }

        /// <summary>
        /// Separate from the native cell's Tag, which holds this wrapper.
        /// </summary>
        public object Tag { get; set; }
        public bool ReadOnly { get { return Native.ReadOnly; } set { Native.ReadOnly = value; } }
        public string ToolTipText { get { return Native.ToolTipText; } set { Native.ToolTipText = value ?? ""; } }
        public Color BackColor
        {
            // An unset native colour reads as white.
            get { return Native.Style.BackColor.IsEmpty ? new Color(255, 255, 255) : Color.From(Native.Style.BackColor); }
            // The selection colour is derived from the back colour, so a selected cell still shows
            // a shade of its own colour.
            set { Native.Style.BackColor = value.ToNative(); Native.Style.SelectionBackColor = Darken(value.ToNative()); }
        }
        /// <summary>
        /// Takes red and green to three quarters and blue to three quarters plus 60, capped at 255:
        /// white (255,255,255) becomes (191,191,251), a blue-tinted grey.
        /// </summary>
        private static SD.Color Darken(SD.Color c) { return SD.Color.FromArgb(c.A, c.R * 3 / 4, c.G * 3 / 4, Math.Min(255, c.B * 3 / 4 + 60)); }
        public Color ForeColor
        {
            get { return Native.Style.ForeColor.IsEmpty ? new Color(0, 0, 0) : Color.From(Native.Style.ForeColor); }
            set { Native.Style.ForeColor = value.ToNative(); }
        }
        public Font Font
        {
            // Without a font set here, falls back to the grid's font, or the system default
            // outside a grid; each such read wraps a new Font.
            get { return _font ?? (Grid != null ? new Font(Grid.Font) : new Font(SD.SystemFonts.DefaultFont)); }
            // Null clears the style font, so the cell draws in the grid's font again.
            set { _font = value; Native.Style.Font = value != null ? value.Native : null; }
        }
        public Alignment TextAlignment
        {
            // The cast relies on the grid alignment values and ContentAlignment sharing the same
            // numbers.
            get { return AlignmentExt.FromNative((SD.ContentAlignment)(int)Native.Style.Alignment); }
            set { Native.Style.Alignment = value.ToGrid(); }
        }
        /// <summary>
        /// Both indexes are -1 while the cell is not in a row.
        /// </summary>
        public int StartRowIndex { get { return Native.RowIndex; } }
        public int StartColumnIndex { get { return Native.ColumnIndex; } }
        public bool Selected
        {
            // A cell outside a grid, or not in an indexed row, reads as unselected and ignores
            // writes.
            get { return Grid != null && Native.RowIndex >= 0 && Native.Selected; }
            set { if (Grid != null && Native.RowIndex >= 0) Native.Selected = value; }
        }
        public bool IsEditing { get { return Grid != null && Native.RowIndex >= 0 && Native.IsInEditMode; } }

        /// <summary>Makes this the current cell and starts editing it.</summary>
        public void BeginEdit()
        {
            // Does nothing for a cell not yet placed in a grid row.
            if (Grid == null || Native.RowIndex < 0) return;
            // The grid edits only its current cell, so the cell is made current first;
            // BeginEdit(true) then selects its whole text.
            Grid.CurrentCell = Native;
            Grid.BeginEdit(true);
        }

        /// <summary>Selects the cell (alone).</summary>
        public void Select() { Select(true); }

        /// <summary>Selects the cell; clearOthers replaces the selection, otherwise the cell is added to it.</summary>
        public void Select(bool clearOthers)
        {
            // Cells not in a grid row are ignored, and the selection stays as it is.
            if (Grid == null || Native.RowIndex < 0) return;
            if (clearOthers) Grid.ClearSelection();
            Native.Selected = true;
        }

        /// <summary>
        /// Inside a grid the native preferred size is used; outside, the value's text is measured
        /// in the cell font and 6 pixels are added each way, so text measuring 40 by 13 gives 46 by
        /// 19.
        /// </summary>
        public SizeF GetPreferredSize()
        {
            if (Grid != null && Native.RowIndex >= 0)
            {
                var s = Native.PreferredSize;
                return new SizeF(s.Width, s.Height);
            }
            // A null value gives an empty string, which is then measured as a space.
            var text = Convert.ToString(Native.Value);
            var m = Graphics.MeasureStringWithNonspecificGraphics(string.IsNullOrEmpty(text) ? " " : text, Font);
            return new SizeF(m.Width + 6, m.Height + 6);
        }
    }

    public class GridViewTextCell : GridViewCell
    {
        public GridViewTextCell() : this("") { }
        public GridViewTextCell(string text) : base(new SWF.DataGridViewTextBoxCell()) { Text = text; }
        /// <summary>
        /// Convert.ToString turns a null value into an empty string, so Text never reads as null.
        /// </summary>
        public string Text { get { return Convert.ToString(Native.Value); } set { Native.Value = value; } }
        /// <summary>An image shown before the text.</summary>
        public Image Image { get; set; }
    }

    public class GridViewCheckBoxCell : GridViewCell
    {
        /// <summary>
        /// Starts as false so the native value is a bool from the start.
        /// </summary>
        public GridViewCheckBoxCell() : base(new SWF.DataGridViewCheckBoxCell()) { Native.Value = false; }
        /// <summary>
        /// Any value that is not a bool reads as unchecked.
        /// </summary>
        public bool Checked { get { return Native.Value is bool && (bool)Native.Value; } set { Native.Value = value; } }
    }

    /// <summary>A button drawn inside a grid view button cell.</summary>
    public class GridViewButton
    {
        /// <summary>
        /// The state below lives on the button itself and is read by the painting cell on every
        /// paint.
        /// </summary>
        private bool _visible = true;
        private bool _enabled = true;
        private string _text;
        private Image _image;
        /// <summary>
        /// The default fill is the system control colour.
        /// </summary>
        private Color _color = Color.From(SD.SystemColors.Control);
        public GridViewButton() { }
        public event EventDelegate Click;
        internal void RaiseClick() { var h = Click; if (h != null) h(this, EventArgs.Empty); }

        /// <summary>The cell the button is in.</summary>
        public GridViewCell ParentGridViewCell { get; internal set; }
        /// <summary>
        /// Setters that change the look repaint the cell; ToolTipText, Font and FlatStyle do not,
        /// so their changes show on the next repaint.
        /// </summary>
        public string Text { get { return _text; } set { _text = value; Invalidate(); } }
        public Image Image { get { return _image; } set { _image = value; Invalidate(); } }
        public string ToolTipText { get; set; }
        public Font Font { get; set; }
        public bool Visible { get { return _visible; } set { _visible = value; Invalidate(); } }
        public bool Enabled { get { return _enabled; } set { _enabled = value; Invalidate(); } }
        /// <summary>Drawn flat, like a label.</summary>
        public bool FlatStyle { get; set; }
        public Color Color { get { return _color; } set { _color = value; Invalidate(); } }
        /// <summary>
        /// Repaints only when the button sits in a cell placed in a grid row; otherwise there is
        /// nothing on screen to update.
        /// </summary>
        private void Invalidate()
        {
            var cell = ParentGridViewCell;
            if (cell != null && cell.Grid != null && cell.Native.RowIndex >= 0) cell.Grid.InvalidateCell(cell.Native);
        }
    }

    /// <summary>
    /// Keeps each button's cell link up to date as buttons are added.
    /// </summary>
    public class GridViewButtonList : List<GridViewButton>
    {
        private readonly GridViewButtonCell _cell;
        internal GridViewButtonList(GridViewButtonCell cell) { _cell = cell; }
        /// <summary>
        /// Sets the button's cell before storing it. Being a new method rather than an override, it
        /// runs only when called through a GridViewButtonList reference, not through
        /// List&lt;GridViewButton&gt;.
        /// </summary>
        public new void Add(GridViewButton button) { button.ParentGridViewCell = _cell; base.Add(button); }
    }

    /// <summary>A cell holding one or more buttons side by side.</summary>
    public class GridViewButtonCell : GridViewCell
    {
        public GridViewButtonCell() : this(null, null) { }
        /// <summary>
        /// The native cell is the custom painting cell below; the toolkit cell starts with one
        /// button made from the image and text and is read-only, so it is never edited as text.
        /// </summary>
        public GridViewButtonCell(Image image, string text) : base(new ButtonsCell())
        {
            ((ButtonsCell)Native).Owner = this;
            // Created before the first Add, since Add links each button back to this cell.
            Buttons = new GridViewButtonList(this);
            Buttons.Add(new GridViewButton { Image = image, Text = text });
            ReadOnly = true;
        }
        public GridViewButtonList Buttons { get; private set; }

        /// <summary>
        /// A text cell whose painting and click handling are replaced by buttons drawn side by
        /// side.
        /// </summary>
        internal class ButtonsCell : SWF.DataGridViewTextBoxCell
        {
            /// <summary>
            /// Links back to the toolkit cell whose Buttons are painted and hit-tested.
            /// </summary>
            internal GridViewButtonCell Owner;

            /// <summary>
            /// Splits the bounds into equal slots for the visible buttons, each inset by 1 pixel on
            /// every side: 90 pixels wide with 3 buttons gives slots 30 wide, drawn 28 wide at X+1,
            /// X+31 and X+61. Pixels left over from the division stay empty.
            /// </summary>
            internal IEnumerable<KeyValuePair<GridViewButton, SD.Rectangle>> Layout(SD.Rectangle bounds)
            {
                var visible = Owner.Buttons.Where(b => b.Visible).ToList();
                // With no visible buttons there is nothing to lay out, and painting and clicks do
                // nothing.
                if (visible.Count == 0) yield break;
                int w = bounds.Width / visible.Count;
                for (int i = 0; i < visible.Count; i++)
                    yield return new KeyValuePair<GridViewButton, SD.Rectangle>(visible[i], new SD.Rectangle(bounds.X + i * w + 1, bounds.Y + 1, w - 2, bounds.Height - 2));
            }

            protected override void Paint(SD.Graphics graphics, SD.Rectangle clipBounds, SD.Rectangle cellBounds, int rowIndex,
                SWF.DataGridViewElementStates cellState, object value, object formattedValue, string errorText,
                SWF.DataGridViewCellStyle cellStyle, SWF.DataGridViewAdvancedBorderStyle advancedBorderStyle, SWF.DataGridViewPaintParts paintParts)
            {
                // The base call paints background, borders and selection, but with an empty value,
                // so the stored text is not drawn under the buttons.
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, cellState, null, "", errorText, cellStyle, advancedBorderStyle, paintParts);
                foreach (var pair in Layout(cellBounds))
                {
                    var b = pair.Key; var r = pair.Value;
                    using (var brush = new SD.SolidBrush(b.Color.ToNative()))
                        graphics.FillRectangle(brush, r);
                    // Non-flat buttons get a raised 3D border; flat ones are only a filled
                    // rectangle.
                    if (!b.FlatStyle)
                        SWF.ControlPaint.DrawBorder3D(graphics, r, SWF.Border3DStyle.Raised);
                    int x = r.X + 2;
                    if (b.Image != null)
                    {
                        var img = b.Image.Native;
                        // The image is centred vertically. With no text it is also centred
                        // horizontally; with text it sits at the left, 2 pixels in.
                        int iy = r.Y + Math.Max(0, (r.Height - img.Height) / 2);
                        int ix = string.IsNullOrEmpty(b.Text) ? r.X + Math.Max(0, (r.Width - img.Width) / 2) : x;
                        // Disabled buttons draw their image greyed.
                        if (b.Enabled) graphics.DrawImage(img, ix, iy, img.Width, img.Height);
                        else SWF.ControlPaint.DrawImageDisabled(graphics, img, ix, iy, SD.Color.Transparent);
                        // The text starts 2 pixels after the image.
                        x = ix + img.Width + 2;
                    }
                    if (!string.IsNullOrEmpty(b.Text))
                    {
                        // The text gets what is left of the button, centred, with an ellipsis if
                        // it does not fit.
                        var tr = new SD.Rectangle(x, r.Y, r.Right - x, r.Height);
                        SWF.TextRenderer.DrawText(graphics, b.Text, cellStyle.Font, tr,
                            b.Enabled ? cellStyle.ForeColor : SD.SystemColors.GrayText,
                            SWF.TextFormatFlags.HorizontalCenter | SWF.TextFormatFlags.VerticalCenter | SWF.TextFormatFlags.EndEllipsis);
                    }
                }
            }

            protected override void OnMouseClick(SWF.DataGridViewCellMouseEventArgs e)
            {
                base.OnMouseClick(e);
                // Only left clicks count, and only while the cell is in a grid.
                if (e.Button != SWF.MouseButtons.Left || DataGridView == null) return;
                var bounds = DataGridView.GetCellDisplayRectangle(ColumnIndex, RowIndex, false);
                // The mouse position is relative to the cell while Layout works in grid
                // coordinates, so the point is moved by the cell's display origin before
                // hit-testing.
                var pt = new SD.Point(bounds.X + e.X, bounds.Y + e.Y);
                // Only the first enabled button containing the point is clicked; a click on a
                // disabled button or between slots does nothing.
                foreach (var pair in Layout(bounds))
                    if (pair.Value.Contains(pt) && pair.Key.Enabled) { pair.Key.RaiseClick(); break; }
            }

            /// <summary>
            /// The grid copies cells by cloning them; Owner is copied so the clone paints and
            /// hit-tests the same buttons.
            /// </summary>
            public override object Clone()
            {
                var c = (ButtonsCell)base.Clone();
                c.Owner = Owner;
                return c;
            }

            protected override SD.Size GetPreferredSize(SD.Graphics graphics, SWF.DataGridViewCellStyle cellStyle, int rowIndex, SD.Size constraintSize)
            {
                // Sums the visible buttons' widths and takes the tallest height: one button with a
                // 16 by 16 image and text measuring 30 by 13 gives width 4+8+16+30+4 = 62 and
                // height max(6, 22, 21) = 22.
                int w = 4, h = 0;
                foreach (var b in Owner.Buttons.Where(x => x.Visible))
                {
                    int bw = 8, bh = 6;
                    if (b.Image != null) { bw += b.Image.Native.Width; bh = Math.Max(bh, b.Image.Native.Height + 6); }
                    if (!string.IsNullOrEmpty(b.Text))
                    {
                        var s = SWF.TextRenderer.MeasureText(b.Text, cellStyle.Font);
                        bw += s.Width + 4; bh = Math.Max(bh, s.Height + 8);
                    }
                    w += bw; h = Math.Max(h, bh);
                }
                // Never less than 20 pixels high, even with no visible buttons.
                return new SD.Size(w, Math.Max(h, 20));
            }
        }
    }

    /// <summary>
    /// A wrapper made afresh on every row access. Everything except AutoSizeMode reads and writes
    /// the native row; AutoSizeMode is a plain property of this wrapper and does not reach the
    /// native row.
    /// </summary>
    public class GridViewRow
    {
        internal readonly SWF.DataGridViewRow Native;
        internal GridViewRow(SWF.DataGridViewRow native) { Native = native; }
        public object Tag { get { return Native.Tag; } set { Native.Tag = value; } }
        /// <summary>The row header text.</summary>
        public string Text { get { return Native.HeaderCell.Value as string; } set { Native.HeaderCell.Value = value; } }
        public bool Resizable
        {
            // NotSet counts as resizable; only an explicit False does not.
            get { return Native.Resizable != SWF.DataGridViewTriState.False; }
            set { Native.Resizable = value ? SWF.DataGridViewTriState.True : SWF.DataGridViewTriState.False; }
        }
        /// <summary>True when every cell of the row is selected.</summary>
        public bool Selected
        {
            // A row with no cells reads as unselected; otherwise every cell must be selected.
            get { return Native.Cells.Count > 0 && Native.Cells.Cast<SWF.DataGridViewCell>().All(c => c.Selected); }
            // Selects or deselects each cell in turn.
            set { foreach (SWF.DataGridViewCell c in Native.Cells) c.Selected = value; }
        }
        public int Index { get { return Native.Index; } }
        public int Height { get { return Native.Height; } set { Native.Height = value; } }
        public GridViewAutoSizeMode AutoSizeMode { get; set; }
    }

    public class GridViewColumn
    {
        internal readonly SWF.DataGridViewColumn Native;
        internal GridViewColumn(SWF.DataGridViewColumn native) { Native = native; }
        public string Text { get { return Native.HeaderText; } set { Native.HeaderText = value ?? ""; } }
        public string ToolTipText { get { return Native.ToolTipText; } set { Native.ToolTipText = value ?? ""; } }
        public Alignment TextAlignment
        {
            get { return AlignmentExt.FromNative((SD.ContentAlignment)(int)Native.HeaderCell.Style.Alignment); }
            set { Native.HeaderCell.Style.Alignment = value.ToGrid(); }
        }
        public int Index { get { return Native.Index; } }
        /// <summary>
        /// Widths below MinimumWidth are raised to it.
        /// </summary>
        public int Width { get { return Native.Width; } set { Native.Width = Math.Max(Native.MinimumWidth, value); } }
        /// <summary>
        /// Never below 2, the smallest minimum the native column takes.
        /// </summary>
        public int MinimumWidth { get { return Native.MinimumWidth; } set { Native.MinimumWidth = Math.Max(2, value); } }
        public bool Visible { get { return Native.Visible; } set { Native.Visible = value; } }
        /// <summary>
        /// The inverse of Visible, on the same native flag.
        /// </summary>
        public bool Hidden { get { return !Native.Visible; } set { Native.Visible = !value; } }
        public bool Resizable
        {
            get { return Native.Resizable != SWF.DataGridViewTriState.False; }
            set { Native.Resizable = value ? SWF.DataGridViewTriState.True : SWF.DataGridViewTriState.False; }
        }
        public GridViewAutoSizeMode AutoSizeMode
        {
            get
            {
                // Native modes with no toolkit counterpart read as None.
                switch (Native.AutoSizeMode)
                {
                    case SWF.DataGridViewAutoSizeColumnMode.Fill: return GridViewAutoSizeMode.Fill;
                    case SWF.DataGridViewAutoSizeColumnMode.ColumnHeader: return GridViewAutoSizeMode.ColumnHeader;
                    case SWF.DataGridViewAutoSizeColumnMode.AllCells: return GridViewAutoSizeMode.AllCells;
                    case SWF.DataGridViewAutoSizeColumnMode.DisplayedCells: return GridViewAutoSizeMode.DisplayedCells;
                    default: return GridViewAutoSizeMode.None;
                }
            }
            set
            {
                SWF.DataGridViewAutoSizeColumnMode m;
                switch (value)
                {
                    // All three fill variants become Fill, so FillDisplayed or
                    // FillToDisplayedCells reads back as Fill.
                    case GridViewAutoSizeMode.Fill: case GridViewAutoSizeMode.FillDisplayed: case GridViewAutoSizeMode.FillToDisplayedCells:
                        m = SWF.DataGridViewAutoSizeColumnMode.Fill; break;
                    case GridViewAutoSizeMode.ColumnHeader: m = SWF.DataGridViewAutoSizeColumnMode.ColumnHeader; break;
                    case GridViewAutoSizeMode.AllCells: m = SWF.DataGridViewAutoSizeColumnMode.AllCells; break;
                    case GridViewAutoSizeMode.DisplayedCells: m = SWF.DataGridViewAutoSizeColumnMode.DisplayedCells; break;
                    default: m = SWF.DataGridViewAutoSizeColumnMode.None; break;
                }
                Native.AutoSizeMode = m;
            }
        }
        /// <summary>The width that shows the header and every cell whole.</summary>
        public int GetPreferredWidth()
        {
            // Measures all cells, header included, without resizing the column.
            return Native.GetPreferredWidth(SWF.DataGridViewAutoSizeColumnMode.AllCells, true);
        }
        public void ResizeToContents()
        {
            var grid = Native.DataGridView;
            // Does nothing for a column not in a grid.
            if (grid != null) grid.AutoResizeColumn(Native.Index, SWF.DataGridViewAutoSizeColumnMode.AllCells);
        }
    }

    /// <summary>
    /// Reads the native rows on every call; the indexer wraps each row in a new GridViewRow.
    /// </summary>
    public class GridViewRowCollection : IEnumerable<GridViewRow>
    {
        private readonly GridView _view;
        internal GridViewRowCollection(GridView view) { _view = view; }
        public int Count { get { return _view.Grid.Rows.Count; } }
        public GridViewRow this[int index] { get { return new GridViewRow(_view.Grid.Rows[index]); } }
        public GridViewRow Add()
        {
            // The native grid cannot add rows while it has no columns, so a blank column is made
            // first when needed.
            _view.EnsureColumn();
            int i = _view.Grid.Rows.Add();
            return this[i];
        }
        public GridViewRow InsertAt(int index)
        {
            _view.EnsureColumn();
            // Inserts one row at index; the rows from there on move down by one.
            _view.Grid.Rows.Insert(index, 1);
            return this[index];
        }
        public void RemoveAt(int index) { _view.Grid.Rows.RemoveAt(index); }
        public IEnumerator<GridViewRow> GetEnumerator()
        {
            // Count is read on each step, so rows added or removed during the loop change how far
            // it goes.
            for (int i = 0; i < Count; i++) yield return this[i];
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class GridViewColumnCollection : IEnumerable<GridViewColumn>
    {
        private readonly GridView _view;
        internal GridViewColumnCollection(GridView view) { _view = view; }
        public int Count { get { return _view.Grid.Columns.Count; } }
        public GridViewColumn this[int index] { get { return new GridViewColumn(_view.Grid.Columns[index]); } }
        public GridViewColumn Add(string text)
        {
            // A null header becomes empty text.
            int i = _view.Grid.Columns.Add(null, text ?? "");
            // New columns are not sortable, so a header click does not reorder the rows.
            _view.Grid.Columns[i].SortMode = SWF.DataGridViewColumnSortMode.NotSortable;
            return this[i];
        }
        public IEnumerator<GridViewColumn> GetEnumerator()
        {
            for (int i = 0; i < Count; i++) yield return this[i];
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class GridViewCellCollection
    {
        private readonly GridView _view;
        internal GridViewCellCollection(GridView view) { _view = view; }

        /// <summary>The cell at row, column; null outside the grid.</summary>
        public GridViewCell this[int row, int column]
        {
            get
            {
                var g = _view.Grid;
                // Positions outside the grid give null rather than throwing.
                if (row < 0 || column < 0 || row >= g.Rows.Count || column >= g.Columns.Count) return null;
                // Wrap returns the toolkit cell stored in the native Tag when there is one.
                return GridView.Wrap(g.Rows[row].Cells[column]);
            }
        }

        /// <summary>Puts the cell at row, column, adding rows and columns as needed.</summary>
        public void SetCell(int row, int column, GridViewCell cell)
        {
            var g = _view.Grid;
            while (g.Columns.Count <= column) _view.Columns.Add("");
            while (g.Rows.Count <= row) g.Rows.Add();
            // Removed and inserted rather than set: Mono's cell indexer inserts without replacing.
            var cells = g.Rows[row].Cells;
            // The old cell is removed only if the row already has one at that column.
            if (column < cells.Count) cells.RemoveAt(column);
            cells.Insert(column, cell.Native);
            // Repaints just the new cell.
            g.InvalidateCell(cell.Native);
        }
    }

    public class GridViewSelectedCellCollection : IEnumerable<GridViewCell>
    {
        private readonly GridView _view;
        internal GridViewSelectedCellCollection(GridView view) { _view = view; }
        private List<GridViewCell> Current()
        {
            // Sorted by row, then column, so the order does not depend on how the cells were
            // selected; the list is rebuilt on every call.
            return _view.Grid.SelectedCells.Cast<SWF.DataGridViewCell>()
                .OrderBy(c => c.RowIndex).ThenBy(c => c.ColumnIndex).Select(GridView.Wrap).ToList();
        }
        public int Count { get { return _view.Grid.SelectedCells.Count; } }
        /// <summary>
        /// Each index read rebuilds and sorts the whole list.
        /// </summary>
        public GridViewCell this[int index] { get { return Current()[index]; } }
        public void SelectAll() { _view.Grid.SelectAll(); }
        public void Clear() { _view.Grid.ClearSelection(); }
        public IEnumerator<GridViewCell> GetEnumerator() { return Current().GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>A grid of cells with row and column headers, selection and in-place editing.</summary>
    public class GridView : Control
    {
        /// <summary>
        /// The same object as Native, typed as a grid.
        /// </summary>
        internal readonly SWF.DataGridView Grid;
        /// <summary>
        /// Nesting depth of BeginUpdate calls; layout is suspended while it is above zero.
        /// </summary>
        private int _updateDepth;
        /// <summary>
        /// The cell value when the current edit began, compared with the value once the edit ends.
        /// </summary>
        private object _editedValue;
        private GridViewHeaderStyle _headerStyle = GridViewHeaderStyle.Standard;

        /// <summary>
        /// Edits start only from code, users cannot add, delete or reorder rows and columns,
        /// selection is by cell, and headers and rows size to their contents.
        /// </summary>
        public GridView() : base(new NativeGrid
        {
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToOrderColumns = false,
            EditMode = SWF.DataGridViewEditMode.EditProgrammatically,
            SelectionMode = SWF.DataGridViewSelectionMode.CellSelect,
            BackgroundColor = SD.SystemColors.Window,
            RowHeadersWidthSizeMode = SWF.DataGridViewRowHeadersWidthSizeMode.AutoSizeToAllHeaders,
            ColumnHeadersHeightSizeMode = SWF.DataGridViewColumnHeadersHeightSizeMode.AutoSize,
            AutoSizeRowsMode = SWF.DataGridViewAutoSizeRowsMode.AllCells,
        })
        {
            Grid = (SWF.DataGridView)Native;
            // The collections hold only this view and read the native grid on each use.
            Rows = new GridViewRowCollection(this);
            Columns = new GridViewColumnCollection(this);
            Cells = new GridViewCellCollection(this);
            SelectedCells = new GridViewSelectedCellCollection(this);

            // Any native selection change, whether from the mouse, keys or code, is reported.
            Grid.SelectionChanged += (s, e) => { var h = SelectedCellsChanged; if (h != null) h(this, new GridViewSelectedCellsChangedEventArgs()); };
            Grid.CellMouseDoubleClick += (s, e) =>
            {
                // Clicks on headers, where an index is -1, are not reported as cell clicks.
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                var h = CellMouseDoubleClick;
                if (h != null) h(this, new GridViewCellMouseClickEventArgs(Cells[e.RowIndex, e.ColumnIndex], CellMouse(e)));
            };
            Grid.CellMouseClick += (s, e) =>
            {
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                var h = CellMouseClick;
                if (h != null) h(this, new GridViewCellMouseClickEventArgs(Cells[e.RowIndex, e.ColumnIndex], CellMouse(e)));
            };
            // Header clicks go through the overridable OnColumnHeaderCellClick.
            Grid.ColumnHeaderMouseClick += (s, e) => OnColumnHeaderCellClick(new GridViewColumnHeaderCellClickEventArgs(Columns[e.ColumnIndex], CellMouse(e)));
            // Keeps the value from before the edit so CellEndEdit can tell whether it changed and
            // restore it on cancel.
            Grid.CellBeginEdit += (s, e) => _editedValue = Grid[e.ColumnIndex, e.RowIndex].Value;
            Grid.CellEndEdit += Grid_CellEndEdit;
            Grid.Scroll += (s, e) =>
            {
                var h = Scrolled;
                if (h == null) return;
                // The last possible first row is the row count less the rows shown: 100 rows with
                // 20 shown gives 80, so a first row of 30 reports 50 and the bottom reports 0.
                int maxFirst = Math.Max(0, Grid.RowCount - Grid.DisplayedRowCount(false));
                h(this, new ScrollableControlScrolledEventArgs(maxFirst - Math.Max(0, Grid.FirstDisplayedScrollingRowIndex)));
            };
        }

        private MouseEventArgs CellMouse(SWF.DataGridViewCellMouseEventArgs e)
        {
            // Takes the display rectangle of the clicked cell, or of the column header when the
            // row is -1.
            var r = e.RowIndex >= 0 ? Grid.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, false) : Grid.GetCellDisplayRectangle(e.ColumnIndex, -1, false);
            // The native position is relative to the cell; adding the rectangle origin gives grid
            // coordinates, and MapToGlobal gives the screen point from that.
            var local = new Point(r.X + e.X, r.Y + e.Y);
            return new MouseEventArgs(MouseEventArgs.ToButton(e.Button), local, MapToGlobal(local));
        }

        // An edit is reported once it is committed (Mono raises no CellParsing), after the grid has ended it, so that
        // handlers may change the rows; a cancelled one gets its old value back.
        private void Grid_CellEndEdit(object sender, SWF.DataGridViewCellEventArgs e)
        {
            // Looks up the cell by index, which gives back the toolkit cell stored in the native
            // Tag when there is one.
            var cell = Cells[e.RowIndex, e.ColumnIndex];
            // Copied into a local so a later edit starting before the deferred call runs cannot
            // change the value a cancel restores.
            object old = _editedValue;
            // An unchanged value raises nothing; Equals compares boxed values, so 5 against 5
            // counts as unchanged.
            if (Equals(cell.Native.Value, old)) return;
            // BeginInvoke runs the handler later on the grid's thread, once the grid has returned
            // from ending the edit.
            Grid.BeginInvoke((Action)(() =>
            {
                var args = new GridViewCellEditEventArgs(cell, cell.Native.Value);
                var h = AfterCellEdit;
                if (h != null) h(this, args);
                // A cancel writes the old value back to the native cell.
                if (args.CancelEdit) cell.Native.Value = old;
            }));
        }

        /// <summary>
        /// The native grid. The toolkit's mouse and key handlers come first; the grid's own handling
        /// (current cell, selection, keys) runs where they call the base handler, as overriding views expect.
        /// </summary>
        internal sealed class NativeGrid : SWF.DataGridView
        {
            /// <summary>
            /// The grid's base handler for the input being dispatched; null once it has run or
            /// outside dispatch.
            /// </summary>
            private Action _own;
            protected override void OnMouseDown(SWF.MouseEventArgs e) { Route(() => base.OnMouseDown(e), v => v.OnMouseDown(new MouseEventArgs(this, e))); }
            protected override void OnMouseUp(SWF.MouseEventArgs e) { Route(() => base.OnMouseUp(e), v => v.OnMouseUp(new MouseEventArgs(this, e))); }
            /// <summary>
            /// The grid's key handling runs only if the native event is not marked handled by the
            /// time RunOwn is called.
            /// </summary>
            protected override void OnKeyDown(SWF.KeyEventArgs e) { Route(() => { if (!e.Handled) base.OnKeyDown(e); }, v => v.OnKeyDown(new KeyEventArgs(e))); }
            private void Route(Action own, Action<GridView> toolkit)
            {
                // The outer pending action is saved and restored, so input raised while other
                // input is being handled does not lose it.
                var outer = _own;
                _own = own;
                // The finally drops a pending action nobody ran, so the grid's own handling is
                // skipped when no toolkit handler calls RunOwn.
                try { toolkit((GridView)Tag); } finally { _own = outer; }
            }
            /// <summary>Runs the grid's own handling of the input being handled, once.</summary>
            internal void RunOwn() { var own = _own; _own = null; if (own != null) own(); }
        }

        /// <summary>
        /// Runs the grid's own handling first, so a subclass calling base sees the current cell and
        /// selection already updated; a subclass that does not call base stops the grid's handling
        /// of that press.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { ((NativeGrid)Grid).RunOwn(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { ((NativeGrid)Grid).RunOwn(); base.OnMouseUp(e); }
        protected override void OnKeyDown(KeyEventArgs e) { ((NativeGrid)Grid).RunOwn(); base.OnKeyDown(e); }

        /// <summary>
        /// Returns the toolkit cell for a native one, making a new wrapper when there is none.
        /// </summary>
        internal static GridViewCell Wrap(SWF.DataGridViewCell native)
        {
            var cell = native.Tag as GridViewCell;
            // The stored wrapper is used only if it wraps this very native cell, not another cell
            // with the same Tag.
            if (cell != null && cell.Native == native) return cell;
            // The new wrapper's base constructor sets the native Tag to itself, so later lookups
            // of this native cell return it.
            return new WrappedCell(native);
        }

        private sealed class WrappedCell : GridViewCell
        {
            internal WrappedCell(SWF.DataGridViewCell native) : base(native) { }
        }

        internal void EnsureColumn()
        {
            // Adds a blank column only when there are none.
            if (Grid.Columns.Count == 0) Columns.Add("");
        }

        public event EventHandler<GridViewCellMouseClickEventArgs> CellMouseDoubleClick;
        public event EventHandler<GridViewCellMouseClickEventArgs> CellMouseClick;
        /// <summary>Raised when an edit is committed; handlers may cancel it.</summary>
        public event EventHandler<GridViewCellEditEventArgs> AfterCellEdit;
        public event EventHandler<GridViewSelectedCellsChangedEventArgs> SelectedCellsChanged;
        public event EventHandler<ScrollableControlScrolledEventArgs> Scrolled;
        public event EventHandler<GridViewColumnHeaderCellClickEventArgs> ColumnHeaderCellClick;

        protected virtual void OnColumnHeaderCellClick(GridViewColumnHeaderCellClickEventArgs args)
        {
            var h = ColumnHeaderCellClick; if (h != null) h(this, args);
        }

        public GridViewRowCollection Rows { get; private set; }
        public GridViewColumnCollection Columns { get; private set; }
        public GridViewCellCollection Cells { get; private set; }
        public GridViewSelectedCellCollection SelectedCells { get; private set; }

        public int RowCount { get { return Grid.Rows.Count; } }
        public int ColumnCount
        {
            get { return Grid.Columns.Count; }
            set
            {
                while (Grid.Columns.Count > value) Grid.Columns.RemoveAt(Grid.Columns.Count - 1);
                while (Grid.Columns.Count < value) Columns.Add("");
            }
        }

        public bool MultiSelect { get { return Grid.MultiSelect; } set { Grid.MultiSelect = value; } }
        /// <summary>What a click on a column header does (None: only the click event).</summary>
        public GridViewHeaderCellClickBehavior ColumnHeaderCellClickBehavior { get; set; }
        /// <summary>Colour of the lines between cells.</summary>
        public Color CellBorderColor { get { return Color.From(Grid.GridColor); } set { Grid.GridColor = value.ToNative(); } }
        /// <summary>Default background of the cells.</summary>
        public Color CellBackColor
        {
            get { return Color.From(Grid.DefaultCellStyle.BackColor); }
            // The background behind the rows is set to the same colour, so the area below the last
            // row matches the cells.
            set { Grid.DefaultCellStyle.BackColor = value.ToNative(); Grid.BackgroundColor = value.ToNative(); }
        }
        /// <summary>Arrow keys move between cells while a cell is edited.</summary>
        public bool NavigateOnEditing { get; set; }
        /// <summary>Text is not wrapped while a cell is edited.</summary>
        public bool NoWrapOnEditing { get; set; }
        public bool RowHeadersVisible { get { return Grid.RowHeadersVisible; } set { Grid.RowHeadersVisible = value; } }
        public bool ColumnHeadersVisible { get { return Grid.ColumnHeadersVisible; } set { Grid.ColumnHeadersVisible = value; } }
        public GridViewHeaderStyle ColumnHeaderStyle
        {
            get { return _headerStyle; }
            set
            {
                _headerStyle = value;
                // Invisible hides the headers; Flat and Standard both show them.
                Grid.ColumnHeadersVisible = value != GridViewHeaderStyle.Invisible;
                // Only Standard uses visual styles; Flat and Invisible draw plain headers, Flat
                // with a single-line border and the others raised.
                Grid.EnableHeadersVisualStyles = value == GridViewHeaderStyle.Standard;
                Grid.ColumnHeadersBorderStyle = value == GridViewHeaderStyle.Flat ? SWF.DataGridViewHeaderBorderStyle.Single : SWF.DataGridViewHeaderBorderStyle.Raised;
            }
        }

        /// <summary>The current (keyboard focus) cell; null for none.</summary>
        public GridViewCell FocusedCell
        {
            // Wrap gives back the stored toolkit cell when the current cell has one.
            get { return Grid.CurrentCell != null ? Wrap(Grid.CurrentCell) : null; }
            set
            {
                // The native grid throws InvalidOperationException when it cannot move the current
                // cell; the current cell then stays as it was.
                try { Grid.CurrentCell = value != null ? value.Native : null; }
                catch (InvalidOperationException) { }
            }
        }

        public int HorizontalScrollBarValue
        {
            get { return Grid.HorizontalScrollingOffset; }
            // Negative offsets become 0.
            set { Grid.HorizontalScrollingOffset = Math.Max(0, value); }
        }

        /// <summary>Scrolls so that the cell is shown.</summary>
        public void EnsureCellIsInVisibleRegion(GridViewCell cell)
        {
            // Does nothing for null, for a cell not in a row, or for a cell in another grid.
            if (cell == null || cell.Native.RowIndex < 0 || cell.Native.DataGridView != Grid) return;
            int row = cell.Native.RowIndex;
            // At least 1, so the visible-range test still works when the grid shows no whole rows.
            int shown = Math.Max(1, Grid.DisplayedRowCount(false));
            if (row < Grid.FirstDisplayedScrollingRowIndex || row >= Grid.FirstDisplayedScrollingRowIndex + shown)
            {
                // Scrolls so the row is the last one shown: row 50 with 20 rows shown sets the
                // first displayed row to 31.
                try { Grid.FirstDisplayedScrollingRowIndex = Math.Max(0, row - shown + 1); }
                catch (InvalidOperationException) { }
            }
        }

        /// <summary>Stops repainting until EndUpdate.</summary>
        public void BeginUpdate() { if (_updateDepth++ == 0) Grid.SuspendLayout(); }
        /// <summary>
        /// Extra EndUpdate calls are ignored; only the outermost one resumes layout and repaints.
        /// </summary>
        public void EndUpdate() { if (_updateDepth > 0 && --_updateDepth == 0) { Grid.ResumeLayout(); Grid.Invalidate(); } }

        /// <summary>Removes every row and column.</summary>
        public void Clear()
        {
            // Rows are cleared first, then columns.
            Grid.Rows.Clear();
            Grid.Columns.Clear();
        }
    }
}
