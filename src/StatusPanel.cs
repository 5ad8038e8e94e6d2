using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// A status line: an image from an image list at the left and a text after it. The public
/// members are also called from worker threads; such calls run on the control's thread.
/// </summary>
internal class StatusPanel : Control
{
    private ImageList images;
    private int imageIndex = -1;

    public StatusPanel()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    public override string Text
    {
        get { return base.Text; }
        set
        {
            if (!InvokeOnOwner(new Action<string>(SetText), value))
                base.Text = value;
        }
    }

    public void SetImageList(ImageList list)
    {
        if (InvokeOnOwner(new Action<ImageList>(SetImageList), list))
            return;
        images = list;
        Invalidate();
    }

    public void SetImageIndex(int index)
    {
        if (InvokeOnOwner(new Action<int>(SetImageIndex), index))
            return;
        imageIndex = index;
        Invalidate();
    }

    public void SetStatus(int image, string text)
    {
        if (InvokeOnOwner(new Action<int, string>(SetStatus), image, text))
            return;
        imageIndex = image;
        base.Text = text;
        Invalidate();
    }

    /// <summary>
    /// The busy state ends: the image goes, the text stays.
    /// </summary>
    public void EndProgress()
    {
        SetImageIndex(-1);
    }

    public void Reset()
    {
        SetStatus(-1, string.Empty);
    }

    private void SetText(string text)
    {
        Text = text;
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

    protected override void OnTextChanged(EventArgs e)
    {
        Invalidate();
        base.OnTextChanged(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        int x = 3;
        // The image's place is kept when no image shows, so the text does not move.
        if (images != null)
        {
            if (imageIndex >= 0 && imageIndex < images.Images.Count)
                images.Draw(graphics, x, (Height - images.ImageSize.Height) / 2, imageIndex);
            x += images.ImageSize.Width + 3;
        }
        Rectangle textBounds = new Rectangle(x, 0, Width - x - 2, Height);
        TextRenderer.DrawText(graphics, Text, Font, textBounds, ThemeColors.DarkestTone,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        graphics.DrawRectangle(ThemeColors.DarkPen, 0, 0, Width - 1, Height - 1);
    }
}
