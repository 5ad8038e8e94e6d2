using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The preview pane under the message list: a header line with the peer and the date, and the
/// text below it, read-only and scrollable. ShowMessage and Clear are also called from worker
/// threads.
/// </summary>
internal class MessageViewer : Control
{
    private const int HeaderHeight = 20;
    private TextBox body;
    private string peer = string.Empty;
    private string date = string.Empty;

    public MessageViewer()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        body = new TextBox();
        body.Multiline = true;
        body.ReadOnly = true;
        body.WordWrap = true;
        body.ScrollBars = ScrollBars.Vertical;
        body.BorderStyle = BorderStyle.None;
        body.BackColor = Color.White;
        body.ForeColor = Color.Black;
        Controls.Add(body);
    }

    public void ShowMessage(SmsFile message)
    {
        if (InvokeOnOwner(new Action<SmsFile>(ShowMessage), message))
            return;
        peer = message.GetSegment(0).Address;
        if (AppSettings.GetBool(-1589315514))
            peer = TextCodec.FormatNumber(peer);
        DateTime time = message.GetSegment(-1).Timestamp;
        if (time == DateTime.MinValue)
            time = message.GetTimestamp();
        date = time == DateTime.MinValue ? string.Empty : time.ToString(MessageExporter.HtmlTimeFormat);
        // The text box breaks lines only at CR LF.
        body.Text = message.GetText().Replace("\r\n", "\n").Replace("\n", "\r\n");
        Invalidate();
    }

    public void Clear()
    {
        if (InvokeOnOwner(new MethodInvoker(Clear)))
            return;
        peer = string.Empty;
        date = string.Empty;
        body.Text = string.Empty;
        Invalidate();
    }

    // From another thread, runs the call on the control's thread and returns true; without a
    // handle there is no such thread yet, and the caller acts itself.
    private bool InvokeOnOwner(Delegate method, params object[] args)
    {
        if (!InvokeRequired || !IsHandleCreated)
            return false;
        Invoke(method, args);
        return true;
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        body.SetBounds(4, HeaderHeight + 2, Math.Max(0, Width - 6), Math.Max(0, Height - HeaderHeight - 3));
        base.OnLayout(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        Rectangle header = new Rectangle(0, 0, Width, HeaderHeight);
        using (Brush brush = new SolidBrush(ThemeColors.LightTone))
            graphics.FillRectangle(brush, header);
        using (Brush brush = new SolidBrush(body.BackColor))
            graphics.FillRectangle(brush, 0, HeaderHeight, Width, Height - HeaderHeight);
        header.Inflate(-4, 0);
        TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
        TextRenderer.DrawText(graphics, date, Font, header, ThemeColors.DarkestTone, flags | TextFormatFlags.Right);
        header.Width -= TextRenderer.MeasureText(graphics, date, Font).Width;
        TextRenderer.DrawText(graphics, peer, Font, header, ThemeColors.DarkestTone, flags);
        graphics.DrawLine(ThemeColors.DarkPen, 0, HeaderHeight, Width, HeaderHeight);
        graphics.DrawRectangle(ThemeColors.DarkPen, 0, 0, Width - 1, Height - 1);
    }
}
