/*
 * Lays out a path text box with a browse button and a save button docked to its right. The header
 * raises events for the two button clicks and for Enter in the box, and leaves opening and saving
 * to whoever handles them. The save button starts disabled until the owner turns it on through
 * SaveEnabled.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace ZalveRio.Controls;

// The name of the file in a pane, with a Browse button beside it: a file
// can be opened this way, or typed in and followed with Enter.
public class FileHeader : UserControl
{
  private readonly TextBox pathBox;
  private readonly Button browseButton;
  private readonly Button saveButton;

  public FileHeader()
  {
    pathBox = new TextBox { Dock = DockStyle.Fill };
    browseButton = new Button { Text = "...", Dock = DockStyle.Right, Width = 32 };
    saveButton = new Button { Text = "Save", Dock = DockStyle.Right, Width = 56, Enabled = false };
    browseButton.UseVisualStyleBackColor = true;
    saveButton.UseVisualStyleBackColor = true;
    pathBox.KeyDown += PathBoxKeyDown;
    browseButton.Click += (_, _) => BrowseClicked?.Invoke(this, EventArgs.Empty);
    saveButton.Click += (_, _) => SaveClicked?.Invoke(this, EventArgs.Empty);
    // The box is added first, so its Fill takes only the width the two right-docked buttons leave.
    Controls.Add(pathBox);
    Controls.Add(browseButton);
    Controls.Add(saveButton);
    // One pixel of padding above and one below, set next, surround the box's preferred height.
    Height = pathBox.PreferredHeight + 2;
    Padding = new Padding(0, 1, 0, 1);
  }

  [Browsable(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  public string PathText
  {
    get => pathBox.Text;
    set
    {
      pathBox.Text = value;
      // Puts the caret after the last character of the new text.
      pathBox.SelectionStart = value.Length;
    }
  }

  [Browsable(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  public bool SaveEnabled
  {
    get => saveButton.Enabled;
    set => saveButton.Enabled = value;
  }

  public TextBox PathBox => pathBox;

  public event EventHandler? BrowseClicked;
  public event EventHandler? SaveClicked;
  public event EventHandler? PathEntered;

  private void PathBoxKeyDown(object? sender, KeyEventArgs e)
  {
    if (e.KeyCode != Keys.Return)
      return;
    // Stops the Enter key from going on to the text box as a key press.
    e.SuppressKeyPress = true;
    PathEntered?.Invoke(this, EventArgs.Empty);
  }
}
