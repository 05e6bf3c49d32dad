using System.Drawing;
using System.Windows.Forms;

namespace TORMETRO.Tools;

/// <summary>
/// The dialog both tools build on: a heading above the body, an optional read-only detail, a
/// progress bar that stays hidden until a job shows it, and two buttons.
/// </summary>
public class ToolForm : Form
{
    public LinkLabel Body { get; }
    public Button Primary { get; }
    public Button Secondary { get; }
    public ProgressBar Progress { get; }

    public ToolForm(string title, string? iconPath, string heading, string body,
        string primaryText, string secondaryText, string? detail)
    {
        Text = title;
        if (!string.IsNullOrEmpty(iconPath))
        {
            Icon = Icon.ExtractAssociatedIcon(iconPath);
        }
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        Controls.Add(new Label
        {
            Text = heading,
            Font = new Font(Font.FontFamily, 12, FontStyle.Bold),
            Bounds = new Rectangle(12, 12, 436, 26),
        });
        // A LinkLabel links its whole text by default; callers set the link they want. Mono's
        // LinkLabel fails on mouse moves until it has held some text, so it starts with a space.
        Body = new LinkLabel { Text = " ", LinkArea = new LinkArea(0, 0), Bounds = new Rectangle(12, 44, 436, 64) };
        Body.Text = body;
        Controls.Add(Body);
        int y = 112;
        if (detail != null)
        {
            Controls.Add(new TextBox
            {
                Text = detail,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Bounds = new Rectangle(12, y, 436, 130),
            });
            y += 138;
        }
        Progress = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Visible = false,
            Bounds = new Rectangle(12, y, 436, 20),
        };
        Primary = new Button { Text = primaryText, Bounds = new Rectangle(240, y + 32, 100, 26) };
        Secondary = new Button { Text = secondaryText, Bounds = new Rectangle(348, y + 32, 100, 26) };
        Controls.AddRange(new Control[] { Progress, Primary, Secondary });
        AcceptButton = Primary;
        ActiveControl = Primary;
        ClientSize = new Size(460, y + 70);
    }
}
