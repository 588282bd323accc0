/*
 * Lays controls out in a grid built on a WinForms TableLayoutPanel. The row and column collections
 * keep the native styles and the native row and column counts in step. Inserting or removing a row
 * or column first calls Shift, so the other controls keep their place relative to the lines around
 * them. A control added at a cell replaces any control already there, and the native counts grow
 * when the cell lies past them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SWF = System.Windows.Forms;
using Melmedex.UI.Toolkit.Drawing;
using Color = Melmedex.Utilities.Color;

namespace Melmedex.UI.Toolkit
{
    /// <summary>How a table row or column is sized; several names stand for the same kind.</summary>
    public enum TableLayoutSizeType
    {
        /// <summary>A fixed size in pixels (Percentage too: its users give it pixels).</summary>
        Absolute = 0, AbsoluteInPixels = 0, Constant = 0, Fixed = 0, Pixel = 0, Percentage = 0,
        /// <summary>Sized to the content.</summary>
        AutoSize = 1, Automatic = 1, Content = 1, Estimated = 1,
        /// <summary>A share of the room left, weighted by the value.</summary>
        Percent = 2, Relative = 2, Weighted = 2, ScaleWithRemainder = 2, Fill = 2, FillSize = 2, Stretch = 2,
    }

    /// <summary>A grid of rows and columns, each control in one cell (or a span of cells).</summary>
    public class TableLayoutPanel : Control
    {
        internal readonly SWF.TableLayoutPanel Table;
        private BorderStyle _borderStyle;

        /// <summary>
        /// Starts with no rows, no columns, no margin and no padding, so the grid holds only what
        /// callers add.
        /// </summary>
        public TableLayoutPanel() : base(new SWF.TableLayoutPanel { RowCount = 0, ColumnCount = 0, Margin = new SWF.Padding(0), Padding = new SWF.Padding(0) })
        {
            Table = (SWF.TableLayoutPanel)Native;
            Rows = new TableLayoutRowCollection(this);
            Columns = new TableLayoutColumnCollection(this);
            Controls = new TableLayoutControlCollection(this);
        }

        public TableLayoutRowCollection Rows { get; private set; }
        public TableLayoutColumnCollection Columns { get; private set; }
        public TableLayoutControlCollection Controls { get; private set; }

        /// <summary>
        /// Counts styles, so a line that exists only because Controls.Add raised the native count
        /// is not included; the same holds for columns.
        /// </summary>
        public int RowCount { get { return Table.RowStyles.Count; } }
        public int ColumnCount { get { return Table.ColumnStyles.Count; } }

        /// <summary>Room kept around each control in its cell.</summary>
        public Padding CellPadding { get; set; }

        public BorderStyle BorderStyle
        {
            get { return _borderStyle; }
            set
            {
                _borderStyle = value;
                // Cell borders are always turned off; only the outer border follows the value.
                Table.CellBorderStyle = SWF.TableLayoutPanelCellBorderStyle.None;
                Table.BorderStyle = value == BorderStyle.None ? SWF.BorderStyle.None
                    : value == BorderStyle.ThreeDSunken ? SWF.BorderStyle.Fixed3D : SWF.BorderStyle.FixedSingle;
            }
        }

        internal static SWF.SizeType ToNative(TableLayoutSizeType t)
        {
            // The aliases share values, so these three cases cover every name, and every weighted
            // name maps to native Percent.
            switch (t)
            {
                case TableLayoutSizeType.Absolute: return SWF.SizeType.Absolute;
                case TableLayoutSizeType.AutoSize: return SWF.SizeType.AutoSize;
                default: return SWF.SizeType.Percent;
            }
        }

        /// <summary>Moves the controls at or after index by delta along rows or columns.</summary>
        internal void Shift(bool rows, int index, int delta)
        {
            // Loops over a copy because controls may be removed from the collection during the
            // loop.
            foreach (SWF.Control c in Table.Controls.Cast<SWF.Control>().ToList())
            {
                var pos = Table.GetCellPosition(c);
                int at = rows ? pos.Row : pos.Column;
                // A negative delta drops controls in the removed line and moves later ones back.
                // Removing row 1 with controls in rows 0, 1 and 2 drops the row-1 control, moves
                // row 2 to row 1 and leaves row 0 alone. Inserting at row 1 moves rows 1 and 2 to
                // 2 and 3.
                if (delta < 0 && at == index) { Table.Controls.Remove(c); continue; }
                if (at >= index)
                {
                    if (rows) Table.SetRow(c, pos.Row + delta); else Table.SetColumn(c, pos.Column + delta);
                }
            }
        }
    }

    public class TableLayoutRowCollection
    {
        private readonly TableLayoutPanel _panel;
        internal TableLayoutRowCollection(TableLayoutPanel panel) { _panel = panel; }
        public int Count { get { return _panel.Table.RowStyles.Count; } }

        /// <summary>
        /// An auto-sized row; the size value plays no part for that kind.
        /// </summary>
        public void Add() { Add(TableLayoutSizeType.AutoSize, 0); }
        public void Add(TableLayoutSizeType type, float size)
        {
            _panel.Table.RowStyles.Add(new SWF.RowStyle(TableLayoutPanel.ToNative(type), size));
            // After each change the native count is set to the number of styles, so the two agree.
            _panel.Table.RowCount = _panel.Table.RowStyles.Count;
        }
        public void InsertAt(int index, TableLayoutSizeType type, float size)
        {
            // Controls are moved before the style is inserted, so the new row starts empty.
            _panel.Shift(true, index, 1);
            _panel.Table.RowStyles.Insert(index, new SWF.RowStyle(TableLayoutPanel.ToNative(type), size));
            _panel.Table.RowCount = _panel.Table.RowStyles.Count;
        }
        public void RemoveAt(int index)
        {
            // Controls in the row are removed and later ones moved back before its style goes.
            _panel.Shift(true, index, -1);
            _panel.Table.RowStyles.RemoveAt(index);
            _panel.Table.RowCount = _panel.Table.RowStyles.Count;
        }
    }

    /// <summary>
    /// Mirrors the row collection, acting on column styles and column positions.
    /// </summary>
    public class TableLayoutColumnCollection
    {
        private readonly TableLayoutPanel _panel;
        internal TableLayoutColumnCollection(TableLayoutPanel panel) { _panel = panel; }
        public int Count { get { return _panel.Table.ColumnStyles.Count; } }

        public void Add() { Add(TableLayoutSizeType.AutoSize, 0); }
        public void Add(TableLayoutSizeType type, float size)
        {
            _panel.Table.ColumnStyles.Add(new SWF.ColumnStyle(TableLayoutPanel.ToNative(type), size));
            _panel.Table.ColumnCount = _panel.Table.ColumnStyles.Count;
        }
        public void InsertAt(int index, TableLayoutSizeType type, float size)
        {
            _panel.Shift(false, index, 1);
            _panel.Table.ColumnStyles.Insert(index, new SWF.ColumnStyle(TableLayoutPanel.ToNative(type), size));
            _panel.Table.ColumnCount = _panel.Table.ColumnStyles.Count;
        }
        public void RemoveAt(int index)
        {
            _panel.Shift(false, index, -1);
            _panel.Table.ColumnStyles.RemoveAt(index);
            _panel.Table.ColumnCount = _panel.Table.ColumnStyles.Count;
        }
    }

    public class TableLayoutControlCollection
    {
        private readonly TableLayoutPanel _panel;
        internal TableLayoutControlCollection(TableLayoutPanel panel) { _panel = panel; }

        /// <summary>Puts the control in the first cell (row 0, column 0).</summary>
        public void Add(Control control) { Add(control, 0, 0, 1, 1); }

        public void Add(Control control, int row, int column) { Add(control, row, column, 1, 1); }

        /// <summary>Puts the control at row, column (in place of the one there), spanning rowSpan rows and columnSpan columns.</summary>
        public void Add(Control control, int row, int column, int rowSpan, int columnSpan)
        {
            var table = _panel.Table;
            var native = control.Native;
            var pad = _panel.CellPadding;
            // CellPadding replaces only a margin still at the WinForms default of 3 or empty, so a
            // margin set on the control itself is kept.
            if (native.Margin == new SWF.Padding(3) || native.Margin == SWF.Padding.Empty)
                native.Margin = pad.ToNative();
            // Filling lets the control take its whole cell or span.
            native.Dock = SWF.DockStyle.Fill;
            // A cell past the last line grows the native count without adding styles: row 4 in a
            // two-row table makes five rows.
            if (row >= table.RowCount) table.RowCount = row + 1;
            if (column >= table.ColumnCount) table.ColumnCount = column + 1;
            // A control put where another stands takes its place (a wizard shows its next page so).
            var existing = table.GetControlFromPosition(column, row);
            if (existing != null && existing != native) table.Controls.Remove(existing);
            table.Controls.Add(native, column, row);
            // Spans below 1 are raised to 1, so 0 or -2 gives a single cell.
            table.SetRowSpan(native, Math.Max(1, rowSpan));
            table.SetColumnSpan(native, Math.Max(1, columnSpan));
        }

        public void Remove(Control control)
        {
            // Row and column styles stay as they are.
            _panel.Table.Controls.Remove(control.Native);
        }
    }
}
