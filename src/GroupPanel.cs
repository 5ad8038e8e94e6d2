using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// A titled group drawn in the theme's tones; its title sits at the left, centre or right of the
/// top border.
/// </summary>
internal class GroupPanel : GroupBox
{
    private HorizontalAlignment titleAlign = HorizontalAlignment.Left;

    public void SetTextAlign(HorizontalAlignment align)
    {
        titleAlign = align;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        Pen pen = ThemeColors.DarkPen;
        int right = Width - 1;
        int bottom = Height - 1;
        // The top border runs through the middle of the title line, as in a standard group box.
        int top = Font.Height / 2;
        graphics.DrawLine(pen, 0, top, 0, bottom);
        graphics.DrawLine(pen, 0, bottom, right, bottom);
        graphics.DrawLine(pen, right, top, right, bottom);
        if (Text.Length == 0)
        {
            graphics.DrawLine(pen, 0, top, right, top);
            return;
        }

        Size title = TextRenderer.MeasureText(graphics, Text, Font);
        int x;
        switch (titleAlign)
        {
            case HorizontalAlignment.Center:
                x = (Width - title.Width) / 2;
                break;
            case HorizontalAlignment.Right:
                x = Width - 6 - title.Width;
                break;
            default:
                x = 6;
                break;
        }
        // The border stops either side of the title, leaving a gap for it.
        graphics.DrawLine(pen, 0, top, x, top);
        graphics.DrawLine(pen, x + title.Width, top, right, top);
        Color color = Enabled ? ThemeColors.DarkestTone : ThemeColors.DarkTone;
        TextRenderer.DrawText(graphics, Text, Font, new Point(x, 0), color);
    }
}
