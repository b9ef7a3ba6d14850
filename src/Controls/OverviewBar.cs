/*
 * Draws a scaled map of the whole comparison and scrolls the viewer from it. Each row of each diff
 * block becomes a horizontal band at its view row times height per row, with the left file in the
 * left half and the right file in the right half. A translucent frame marks the rows currently
 * shown, from TopRow over VisibleRows. A left-button press or drag turns the pointer's y into a
 * view row and sets TopRow so that row sits mid-view. The control is not selectable, so clicks
 * leave focus where it is.
 */
using ZalveRio.Diff;
using System.Drawing;
using System.Windows.Forms;

namespace ZalveRio.Controls;

/// <summary>Mini-carte des différences : vue d'ensemble du fichier et aller-retour d'un clic.</summary>
public class OverviewBar : ScaledControl
{
    private readonly DiffViewer viewer;

    public OverviewBar(DiffViewer viewer)
    {
        this.viewer = viewer;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        SetStyle(ControlStyles.Selectable, false);
        BackColor = DiffColors.GutterBack;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        var result = viewer.Result;
        int rows = viewer.ViewRowCount;
        int height = ClientSize.Height;
        if (rows == 0 || height <= 0)
            return;
        int half = ClientSize.Width / 2;
        int padding = LogicalToDeviceUnits(2);
        // Pixels per view row; below 1 for long files.
        float scale = (float)height / rows;
        foreach (var block in result.Blocks)
        {
            // Only rows inside blocks are drawn; rows between blocks keep the background.
            for (int index = block.StartRow; index < block.EndRow; index++)
            {
                var row = result.Rows[index];
                float y = viewer.ViewRowOf(index) * scale;
                // At least one pixel so single-row changes stay visible in long files.
                float h = Math.Max(scale, 1);
                FillColumn(g, row.HasLeft ? DiffColors.Marker(row.Kind) : DiffColors.Filler, padding, y, half - padding, h);
                FillColumn(g, row.HasRight ? DiffColors.Marker(row.Kind) : DiffColors.Filler, half, y, half - padding, h);
            }
        }
        using var fill = new SolidBrush(Color.FromArgb(40, DiffColors.CurrentBlockBorder));
        using var border = new Pen(DiffColors.CurrentBlockBorder);
        float frameTop = viewer.TopRow * scale;
        // Frame kept at least 4 pixels tall.
        float frameHeight = Math.Max(Math.Min(viewer.VisibleRows, rows) * scale, 4);
        g.FillRectangle(fill, 0, frameTop, ClientSize.Width - 1, frameHeight);
        // Border height clamped so its bottom edge stays inside the control.
        g.DrawRectangle(border, 0, frameTop, ClientSize.Width - 1, Math.Min(frameHeight, height - frameTop - 1));
    }

    private static void FillColumn(Graphics g, Color color, float x, float y, float width, float height)
    {
        using var brush = new SolidBrush(color);
        g.FillRectangle(brush, x, y, width, height);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left)
            ScrollTo(e.Y);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (e.Button == MouseButtons.Left)
            ScrollTo(e.Y);
    }

    private void ScrollTo(int y)
    {
        int rows = viewer.ViewRowCount;
        // The pointer's fraction of the height times the row count; e.g. height 400, 2000 rows and
        // y 100 give row 500, and 40 visible rows set TopRow to 480.
        int top = (int)((float)y / Math.Max(1, ClientSize.Height) * rows);
        viewer.TopRow = top - viewer.VisibleRows / 2;
    }
}
