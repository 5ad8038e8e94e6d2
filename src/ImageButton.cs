/// <summary>
/// Draws a native button with either an image or centred text and a border that changes with state
/// and hover, and does all of the painting itself. CreateParams creates the window from the native
/// "BUTTON" class, and WndProc intercepts its messages. 0x202B messages go to DrawItem, which uses
/// PaintParentBackground to copy the parent's background into a GraphicsBuffer, then draws the
/// content and border over it and flushes. The mouse enter and leave handlers set the hovered flag,
/// which DrawItem reads to pick the border. The Images and ImageIndex setters decide between image
/// and text.
/// </summary>
public class ImageButton : System.Windows.Forms.Control
{
    private System.Windows.Forms.ImageList images;
    private int imageIndex;
    private bool hovered;

    protected override System.Windows.Forms.CreateParams CreateParams
    {
        get
        {
            System.Windows.Forms.CreateParams cp = base.CreateParams;

            // The window comes from the native "BUTTON" class with bits 0xB ORed into the base
            // style; that window's messages then arrive at WndProc below.
            cp.ClassName = "BUTTON";
            cp.Style |= 0xB;

            return cp;
        }
    }

    /// <summary>
    /// Sets hovered and invalidates without children so the control repaints with the hover border;
    /// base.OnMouseEnter still runs so MouseEnter handlers fire.
    /// </summary>
    protected override void OnMouseEnter (System.EventArgs e)
    {
        hovered = true;
        base.Invalidate(false);
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave (System.EventArgs e)
    {
        hovered = false;
        base.Invalidate(false);
        base.OnMouseLeave(e);
    }

    protected override void WndProc (ref System.Windows.Forms.Message m)
    {
        switch(m.Msg)
        {
            // Goes straight to DefWndProc, which skips the Control-level handling that
            // base.WndProc would apply to 0xF.
            case 0xF : 
            {
                base.DefWndProc (ref m);
            }
            break;

            // Returns 1 without calling base, so nothing is erased here; DrawItem fills the
            // background itself from the parent.
            case 0x14 : 
            {
                m.Result = new System.IntPtr (1);
            }
            break;

            // The LParam of this message is the OverlayRecord pointer that DrawItem reads; the
            // result is set to 1 instead of running base.WndProc.
            case 0x202B : 
            {
                this.DrawItem (ref m);

                m.Result = new System.IntPtr (1);
            }
            break;

            // A zero high word raises Click and returns. For example, WParam 0x00000005 shifts to
            // 0 and clicks, while 0x00010005 shifts to 1 and only breaks. Neither path calls
            // base.WndProc.
            case 0x2111 : 
            {	
                if(m.WParam.ToInt32() >> 0x10 == 0)
                {
                    base.OnClick (System.EventArgs.Empty);
                    return;
                }
            }
            break;

            case 0x85 : 
            {	
                m.Result = System.IntPtr.Zero;
            }
            break;

            default :
            {
                base.WndProc (ref m);
            }
            break;
        }
    }

    private unsafe void DrawItem (ref System.Windows.Forms.Message m)
    {
        // The record's ItemState bits and Hdc drive all of the drawing below, so the pointer must
        // stay valid for the whole call.
        NativeMethods.OverlayRecord* record = (NativeMethods.OverlayRecord*) m.LParam;

        int state = record->ItemState;
        System.Drawing.Rectangle bounds = base.ClientRectangle;
        // The buffer covers the client area over the record's Hdc. The parent background goes into
        // it first so the content lands on top, and Flush runs last.
        GraphicsBuffer buffer = new GraphicsBuffer(record->Hdc, bounds);
        PaintParentBackground(buffer.GetHdc());
        System.Drawing.Graphics g = buffer.GetGraphics();

        // Text is used when either the index is -1 or no ImageList is set; imageIndex starts at 0,
        // so setting only an ImageList draws image 0.
        if (imageIndex == -1 || images == null)
        {
            System.Drawing.StringFormat format = new System.Drawing.StringFormat (System.Drawing.StringFormat.GenericDefault);
            System.Drawing.Brush brush;
            if ((state & 0x0004) == 0)
                brush = System.Drawing.Brushes.Black;
            else
                brush = System.Drawing.Brushes.DarkGray;

            format.Alignment = System.Drawing.StringAlignment.Center;
            format.LineAlignment = System.Drawing.StringAlignment.Center;

            // Centre alignment puts the text's middle on this point; a 40x20 button gives (21,
            // 10), one pixel right of centre.
            g.DrawString(Text, this.Font, brush, base.Width / 2 + 1, base.Height / 2, format);
            format.Dispose();
        } else
        {
            System.Drawing.Size size = images.ImageSize;
            // Centres the image: for a 40x20 button and a 16x16 image, x = 20 - 8 = 12 and y = 10
            // - 8 = 2.
            int x = base.Width / 2 - size.Width / 2;
            int y = base.Height / 2 - size.Height / 2;

            if ((state & 0x0004) != 0)
                System.Windows.Forms.ControlPaint.DrawImageDisabled(g, images.Images[imageIndex], x, y, System.Drawing.Color.WhiteSmoke);
            else
                images.Draw(g, x, y, imageIndex);
        }

        // Bit 0x0004 wins over bit 0x0001 and hover and gets a LightPen outline. Otherwise 0x0001
        // gives dark top-left and white bottom-right edges, hover alone gives the reverse, and
        // neither gives a DarkPen outline.
        if ((state & 0x0004) != 0)
        {
            // DrawRectangle covers Width + 1 pixels, so shrinking by one keeps the right and
            // bottom edges inside the client area.
            bounds.Width--;
            bounds.Height--;
            g.DrawRectangle(ThemeColors.LightPen, bounds);
        } else if ((state & 0x0001) != 0 || hovered)
        {
            System.Drawing.Pen topLeft;
            System.Drawing.Pen bottomRight;

            if ((state & 0x0001) != 0)
            {
                topLeft = ThemeColors.DarkPen;
                bottomRight = System.Drawing.Pens.White;
            } else
            {
                topLeft = System.Drawing.Pens.White;
                bottomRight = ThemeColors.DarkPen;
            }

            g.DrawLine(topLeft, 0, 0, bounds.Width - 1, 0);
            g.DrawLine(topLeft, 0, 0, 0, bounds.Height - 1);

            // The right and bottom edges sit at Width - 1 and Height - 1, for example x = 39 for a
            // width of 40.
            g.DrawLine(bottomRight, bounds.Width - 1, 0, bounds.Width - 1, bounds.Height);
            g.DrawLine(bottomRight, 0, bounds.Height - 1, bounds.Width, bounds.Height - 1);
        } else
        {
            bounds.Width--;
            bounds.Height--;
            g.DrawRectangle(ThemeColors.DarkPen, bounds);
        }

        buffer.Flush();
    }

    /// <summary>
    /// Needs a non-null Parent. The control's origin mapped into parent coordinates, for example
    /// (10, 20), shifts the hdc's window origin so that the parent, sent 0x14 with this hdc, draws
    /// the part of itself under the button at (0, 0). SetWindowOrgEx then restores the origin that
    /// OffsetWindowOrgEx returned.
    /// </summary>
    private void PaintParentBackground (System.IntPtr hdc)
    {
        System.Drawing.Point origin = System.Drawing.Point.Empty;
        NativeMethods.MapWindowPoints(base.Handle, base.Parent.Handle, ref origin, 1);

        NativeMethods.OffsetWindowOrgEx(hdc, origin.X, origin.Y, out origin);
        NativeMethods.SendMessage (base.Parent.Handle, 0x14, hdc, System.IntPtr.Zero);
        NativeMethods.SetWindowOrgEx(hdc, origin.X, origin.Y, out origin);
    }

    /// <summary>
    /// Write-only, and neither setter invalidates, so a change appears at the next repaint.
    /// </summary>
    public System.Windows.Forms.ImageList Images
    {
        set { images = value; }
    }

    public int ImageIndex
    {
        set { imageIndex = value; }
    }
}
