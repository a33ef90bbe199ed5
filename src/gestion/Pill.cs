using System;
using System.Drawing;
using System.Windows.Forms;

// The flat button of the window: side menu, side links, "Actualiser", journal, answer bar and "Lancer".
internal class Pill : Button
{
    private Color fill, ink, border;

    public Pill()
    {
        FlatStyle = FlatStyle.Flat;
        Cursor = Cursors.Hand;
        // An ampersand in a label is shown as is rather than underlining the next letter.
        UseMnemonic = false;
        Font = Theme.Ui(9f, FontStyle.Bold);
        Style(Theme.Dark, Theme.Head, Theme.DarkLine);
    }

    public void Style(Color fill, Color ink, Color border)
    {
        this.fill = fill;
        this.ink = ink;
        this.border = border;
        Apply();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        // The colours are set before the base raises EnabledChanged, so handlers already see the
        // new look.
        Apply();
        base.OnEnabledChanged(e);
    }

    // Disabled, it takes the muted look of the side buttons whatever its style.
    private void Apply()
    {
        BackColor = Enabled ? fill : Theme.Bg2;
        ForeColor = Enabled ? ink : Theme.Muted;
        FlatAppearance.BorderColor = Enabled ? border : Theme.DarkLine;
        // The hover colour is derived from BackColor, so it must come after it; a disabled button
        // lightens Bg2.
        FlatAppearance.MouseOverBackColor = ControlPaint.Light(BackColor, 0.25f);
    }
}
