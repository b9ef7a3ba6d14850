using ZalveRio.Controls;
using ZalveRio.Diff;

namespace ZalveRio;

/// <summary>
/// The main window: the toolbar, a file header over each pane, the viewer and, under it, the
/// detail view of the selected row.
/// </summary>
public class MainForm : Form
{
    private readonly DiffViewer viewer = new() { Dock = DockStyle.Fill };
    private readonly FileHeader leftHeader = new() { Dock = DockStyle.Fill, Margin = Padding.Empty };
    private readonly FileHeader rightHeader = new() { Dock = DockStyle.Fill, Margin = Padding.Empty };
    private readonly ToolStripButton previousButton;
    private readonly ToolStripButton nextButton;
    private readonly ToolStripButton copyRightButton;
    private readonly ToolStripButton copyLeftButton;
    private readonly ToolStripButton undoButton;
    private readonly ToolStripButton redoButton;

    public MainForm(string? leftPath, string? rightPath)
    {
        Text = "ZalveRio";
        ClientSize = new Size(1000, 700);

        var toolStrip = new ToolStrip();
        previousButton = AddButton(toolStrip, "Previous difference", viewer.GoToPreviousBlock);
        nextButton = AddButton(toolStrip, "Next difference", viewer.GoToNextBlock);
        copyRightButton = AddButton(toolStrip, "Copy to Right", () => viewer.CopyToOtherSide(Side.Left));
        copyLeftButton = AddButton(toolStrip, "Copy to Left", () => viewer.CopyToOtherSide(Side.Right));
        undoButton = AddButton(toolStrip, "Undo", viewer.Undo);
        redoButton = AddButton(toolStrip, "Redo", viewer.Redo);
        var changesOnlyButton = new ToolStripButton("Changes only") { CheckOnClick = true };
        changesOnlyButton.CheckedChanged += (_, _) => viewer.ChangesOnly = changesOnlyButton.Checked;
        toolStrip.Items.Add(changesOnlyButton);

        // Two pixels over the header's own height: Mono's buttons draw no text in less.
        var headers = new TableLayoutPanel { Dock = DockStyle.Top, Height = leftHeader.Height + 2, ColumnCount = 2 };
        headers.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        headers.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        headers.Controls.Add(leftHeader, 0, 0);
        headers.Controls.Add(rightHeader, 1, 0);
        HookHeader(leftHeader, Side.Left);
        HookHeader(rightHeader, Side.Right);

        var detail = new LineDetailView { Dock = DockStyle.Bottom, Viewer = viewer };
        // The last one added docks first: the toolbar at the very top, then the headers.
        Controls.AddRange(new Control[] { viewer, detail, headers, toolStrip });

        viewer.StateChanged += (_, _) => UpdateState();
        if (leftPath is not null)
            LoadFile(Side.Left, leftPath);
        if (rightPath is not null)
            LoadFile(Side.Right, rightPath);
        UpdateState();
    }

    private static ToolStripButton AddButton(ToolStrip toolStrip, string text, Action action)
    {
        var button = new ToolStripButton(text);
        button.Click += (_, _) => action();
        toolStrip.Items.Add(button);
        return button;
    }

    private FileHeader Header(Side side) => side == Side.Left ? leftHeader : rightHeader;

    private void HookHeader(FileHeader header, Side side)
    {
        header.PathEntered += (_, _) => LoadFile(side, header.PathText);
        header.BrowseClicked += (_, _) =>
        {
            using var dialog = new OpenFileDialog();
            if (dialog.ShowDialog(this) == DialogResult.OK)
                LoadFile(side, dialog.FileName);
        };
        header.SaveClicked += (_, _) =>
        {
            if (Report(() => viewer.Document(side).Save(header.PathText)))
                UpdateState();
        };
    }

    /// <summary>Loads a file into a side; a file that can't be read is reported and changes nothing.</summary>
    private void LoadFile(Side side, string path)
    {
        if (Report(() => viewer.Document(side).Load(path)))
            Header(side).PathText = path;
    }

    /// <summary>Runs a file operation, showing its error in a message box; true when it succeeded.</summary>
    private bool Report(Action operation)
    {
        try
        {
            operation();
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            MessageBox.Show(this, e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    private void UpdateState()
    {
        previousButton.Enabled = viewer.CanGoToPreviousBlock;
        nextButton.Enabled = viewer.CanGoToNextBlock;
        copyRightButton.Enabled = copyLeftButton.Enabled = viewer.CanCopy;
        undoButton.Enabled = viewer.CanUndo;
        redoButton.Enabled = viewer.CanRedo;
        leftHeader.SaveEnabled = viewer.LeftDocument.IsModified;
        rightHeader.SaveEnabled = viewer.RightDocument.IsModified;
    }

    /// <summary>Alt+Right and Alt+Left copy to the other side, as the pane's menu shows.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.Alt | Keys.Right:
                viewer.CopyToOtherSide(Side.Left);
                return true;
            case Keys.Alt | Keys.Left:
                viewer.CopyToOtherSide(Side.Right);
                return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
