/*
 * Applies a non-empty ButtonSize once the toolbar's window handle exists.
 */
using System;
using System.Windows.Forms;

public class ToolBarButtonSizer : ToolBar
{
    protected override void OnHandleCreated(System.EventArgs e)
    {
        base.OnHandleCreated(e);
        if(!ButtonSize.IsEmpty)
        {
			// Width goes in the low 16 bits and height in the high 16 bits, so 24x22 gives
			// 0x160018.
			Message m = Message.Create(Handle, 1024 + 31, IntPtr.Zero, new IntPtr((ButtonSize.Width | ButtonSize.Height << 0x10)));
			DefWndProc(ref m);
        }
    }
}
