using System;
using System.Drawing;
using System.Runtime.InteropServices;

/// <summary>
/// An off-screen buffer for a device context: drawing goes into a memory bitmap of the bounds'
/// size, and Flush copies it to the target at the bounds and frees what the buffer made.
/// </summary>
internal class GraphicsBuffer
{
    // SRCCOPY: the source pixels replace the destination.
    private const int SourceCopy = 0x00CC0020;
    private IntPtr target;
    private Rectangle bounds;
    private IntPtr memoryDc;
    private IntPtr bitmap;
    private IntPtr previousBitmap;
    private Graphics graphics;

    public GraphicsBuffer(IntPtr hdc, Rectangle bounds)
    {
        target = hdc;
        this.bounds = bounds;
        memoryDc = NativeMethods.CreateCompatibleDC(hdc);
        bitmap = NativeMethods.CreateCompatibleBitmap(hdc, bounds.Width, bounds.Height);
        previousBitmap = NativeMethods.SelectObject(memoryDc, bitmap);
    }

    /// <summary>
    /// The memory device context; its point (0, 0) is the bounds' top-left corner.
    /// </summary>
    public IntPtr GetHdc()
    {
        return memoryDc;
    }

    public Graphics GetGraphics()
    {
        if (graphics == null)
            graphics = Graphics.FromHdc(memoryDc);
        return graphics;
    }

    public void Flush()
    {
        // The Graphics is released first so that all its drawing has reached the bitmap.
        if (graphics != null)
        {
            graphics.Dispose();
            graphics = null;
        }
        NativeMethods.BitBlt(target, bounds.X, bounds.Y, bounds.Width, bounds.Height, memoryDc, 0, 0, SourceCopy);
        NativeMethods.SelectObject(memoryDc, previousBitmap);
        NativeMethods.DeleteObject(bitmap);
        DeleteDC(memoryDc);
    }

    // A memory device context is freed with DeleteDC, which NativeMethods does not declare.
    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr hdc);
}
