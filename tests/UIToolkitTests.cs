using Melmedex.UI.Toolkit;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    public class UIToolkitTests
    {
        [Fact]
        public void WindowWithTableButtonAndGridView()
        {
            Application.Initialize();
            var window = new Window { Text = "toolkit test", Size = new Melmedex.UI.Toolkit.Drawing.Size(400, 300) };
            var panel = new TableLayoutPanel();
            panel.Columns.Add(TableLayoutSizeType.Percent, 100);
            panel.Rows.Add(TableLayoutSizeType.Absolute, 30);
            panel.Rows.Add(TableLayoutSizeType.Percent, 100);
            var button = new Button("Add row");
            var grid = new GridView { ColumnCount = 2 };
            grid.Columns[0].Text = "Name";
            panel.Controls.Add(button, 0, 0);
            panel.Controls.Add(grid, 1, 0);
            window.SetControl(panel);

            int clicks = 0;
            button.Click += (s, e) =>
            {
                clicks++;
                grid.Cells.SetCell(grid.RowCount, 0, new GridViewTextCell("row " + clicks));
            };
            window.Show();
            Application.ProcessEvents();

            button.PerformClick();
            Application.ProcessEvents();

            Assert.Equal(1, clicks);
            Assert.Equal(1, grid.RowCount);
            Assert.Equal("row 1", ((GridViewTextCell)grid.Cells[0, 0]).Text);
            Assert.True(button.Width > 0 && grid.Height > button.Height);
            window.Close();
        }
    }
}
