using System.Drawing;
using System.Windows.Forms;

// The panel behind the status, the journal and each action: a background and a thin outline.
internal class Card : Panel
{
    private Color border = Theme.Line;

    public Card()
    {
        BackColor = Theme.Panel;
        DoubleBuffered = true;
        // Without ResizeRedraw, a resize would repaint only the new strip and leave the old
        // outline inside.
        ResizeRedraw = true;
    }

    public Color Fill
    {
        get { return BackColor; }
        set { BackColor = value; }
    }

    public Color Border
    {
        get { return border; }
        set { border = value; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // DrawRectangle draws one pixel wider and taller than the size it is given, so the minus
        // ones keep the right and bottom edges visible.
        using (Pen pen = new Pen(border))
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }
}
