/*
 * Declares Win32 entry points from kernel32, user32, gdi32 and comctl32, together with the structs
 * they exchange. The kernel32 group covers serial-port work: open a handle with CreateFile,
 * configure the port through GetCommState, SetCommState and SetCommTimeouts, move bytes with
 * ReadFile and WriteFile, check the queues with ClearCommError, and release the handle with
 * CloseHandle. The user32 and gdi32 group obtains device contexts, draws into compatible bitmaps
 * and copies them with BitBlt. Every struct relies on the default sequential layout of C# structs,
 * so its field order and field types define what the native side reads.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Drawing;

/// <summary>
/// Skips the runtime's unmanaged-code permission stack walk on each call into these imports.
/// </summary>
[SuppressUnmanagedCodeSecurity]
internal class NativeMethods
{
    // Methods
    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError=true)]
    public static extern IntPtr GetModuleHandle(int moduleName);
    [DllImport("kernel32.dll", SetLastError=true)]
    public static extern int GetLastError();
    [DllImport("kernel32.dll", SetLastError=true)]
    public static extern void SetLastError(int errorCode);
    /// <summary>
    /// CharSet.Auto binds to the Unicode CreateFileW on NT-family Windows. On failure the returned
    /// handle is INVALID_HANDLE_VALUE (-1), not zero, so callers must compare against that value.
    /// </summary>
    [DllImport("kernel32.dll", CharSet=CharSet.Auto, SetLastError=true)]
    public static extern IntPtr CreateFile(string fileName, int desiredAccess, int shareMode, int securityAttributes, int creationDisposition, int flagsAndAttributes, int templateFile);
    /// <summary>
    /// When a serial read timeout expires, this can return true with bytesRead below bytesToRead,
    /// so callers must check the count and not only the result.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError=true)]
    public static extern bool ReadFile(IntPtr file, byte[] buffer, int bytesToRead, out int bytesRead, int overlapped);
    [DllImport("kernel32.dll", SetLastError=true)]
    public static extern bool WriteFile(IntPtr file, byte[] buffer, int bytesToWrite, out int bytesWritten, int overlapped);
    /// <summary>
    /// Call this once for each handle returned by CreateFile; the handle is invalid afterwards.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError=true)]
    public static extern bool CloseHandle(IntPtr handle);
    /// <summary>
    /// Fills status with the byte counts waiting in the driver's queues and clears the port's error
    /// state, so that reads can continue after a line error.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError=true)]
    public static extern bool ClearCommError(IntPtr file, int errors, out NativeMethods.CommStatus status);
    /// <summary>
    /// The function code is a 32-bit DWORD on the native side.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError=true)]
    public static extern bool EscapeCommFunction(IntPtr file, int function);
    [DllImport("kernel32.dll", SetLastError=true)]
    public static extern bool SetCommTimeouts(IntPtr file, ref NativeMethods.CommTimeouts timeouts);
    /// <summary>
    /// Used as read-modify-write: fetch the current block here, change fields, then pass it back to
    /// SetCommState, so untouched fields keep the driver's values.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError=true)]
    public static extern bool GetCommState(IntPtr file, out NativeMethods.DeviceControlBlock dcb);
    [DllImport("kernel32.dll", SetLastError=true)]
    public static extern bool SetCommState(IntPtr file, ref NativeMethods.DeviceControlBlock dcb);
    [DllImport("user32.dll", SetLastError=true)]
    public static extern IntPtr LoadIcon(IntPtr instance, int iconName);
    /// <summary>
    /// Only one window can be locked at a time; passing IntPtr.Zero unlocks it.
    /// </summary>
    [DllImport("user32.dll", SetLastError=true)]
    public static extern bool LockWindowUpdate(IntPtr window);
    /// <summary>
    /// Every DC obtained from GetDC, GetWindowDC or GetDCEx must be returned through ReleaseDC with
    /// the same window handle.
    /// </summary>
    [DllImport("user32.dll", SetLastError=true)]
    public static extern IntPtr GetDC(IntPtr window);
    [DllImport("user32.dll", SetLastError=true)]
    public static extern IntPtr GetWindowDC(IntPtr window);
    [DllImport("user32.dll", SetLastError=true)]
    public static extern IntPtr GetDCEx(IntPtr window, IntPtr clipRegion, int flags);
    /// <summary>
    /// Valid only while handling WM_PAINT, and must be matched by EndPaint with the same
    /// PaintStruct; the call also validates the update region.
    /// </summary>
    [DllImport("user32.dll", SetLastError=true)]
    public static extern IntPtr BeginPaint(IntPtr window, out NativeMethods.PaintStruct paint);
    [DllImport("user32.dll", SetLastError=true)]
    public static extern IntPtr EndPaint(IntPtr window, ref NativeMethods.PaintStruct paint);
    /// <summary>
    /// Only one Point is passed by reference, so pointCount must be 1; a larger count makes the
    /// native side read past it.
    /// </summary>
    [DllImport("user32.dll", SetLastError=true)]
    public static extern int MapWindowPoints(IntPtr windowFrom, IntPtr windowTo, ref Point point, int pointCount);
    [DllImport("user32.dll", SetLastError=true)]
    public static extern int SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll", SetLastError=true)]
    public static extern IntPtr GetParent(IntPtr window);
    [DllImport("gdi32.dll", SetLastError=true)]
    public static extern bool DeleteObject(IntPtr gdiObject);
    [DllImport("gdi32.dll", SetLastError=true)]
    public static extern IntPtr CreateCompatibleDC(IntPtr hdc);
    /// <summary>
    /// Returns the object that was selected before; select it back before the DC is released or the
    /// new object is deleted with DeleteObject.
    /// </summary>
    [DllImport("gdi32.dll", SetLastError=true)]
    public static extern IntPtr SelectObject(IntPtr hdc, IntPtr gdiObject);
    [DllImport("gdi32.dll", SetLastError=true)]
    public static extern int SetTextColor(IntPtr hdc, int color);
    [DllImport("gdi32.dll", SetLastError=true)]
    public static extern int BitBlt(IntPtr hdcDest, int x, int y, int width, int height, IntPtr hdcSource, int sourceX, int sourceY, int rasterOperation);
    [DllImport("user32.dll", SetLastError=true)]
    public static extern int ReleaseDC(IntPtr window, IntPtr hdc);
    [DllImport("gdi32.dll", SetLastError=true)]
    public static extern IntPtr CreateBitmap(int width, int height, int planes, int bitsPerPixel, IntPtr bits);
    [DllImport("gdi32.dll", SetLastError=true)]
    public static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int width, int height);
    /// <summary>
    /// Both origin calls report the prior origin in previous, which lets a caller restore it with
    /// SetWindowOrgEx after drawing.
    /// </summary>
    [DllImport("gdi32.dll", SetLastError=true)]
    public static extern bool OffsetWindowOrgEx(IntPtr hdc, int x, int y, out Point previous);
    [DllImport("gdi32.dll", SetLastError=true)]
    public static extern bool SetWindowOrgEx(IntPtr hdc, int x, int y, out Point previous);
    /// <summary>
    /// Returns the index of the first image added, or -1 on failure.
    /// </summary>
    [DllImport("comctl32.dll", SetLastError=true)]
    public static extern int ImageList_Add(IntPtr imageList, IntPtr image, IntPtr mask);

    // Nested Types
    public struct NativeRect
    {
        // Methods
        public NativeRect(Rectangle rect)
        {
            // Edges are copied as they are, so Right and Bottom are exclusive: Rectangle(10, 20,
            // 30, 40) gives Left 10, Top 20, Right 40, Bottom 60.
            Left = rect.Left;
            Top = rect.Top;
            Right = rect.Right;
            Bottom = rect.Bottom;
        }

        public Rectangle ToRectangle()
        {
            // FromLTRB recomputes the size from the edges, so the example above round-trips to
            // width 30 and height 40.
            return Rectangle.FromLTRB(Left, Top, Right, Bottom);
        }

        // Fields
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
    public struct ExtendedInfo
    {
        // Fields
        public int Id;
        public IntPtr Handle;
        public IntPtr Data;
        public int Mode;
        public int Width;
        public int Height;
    }
    public struct PaintStruct
    {
        // Fields
        public IntPtr Hdc;
        /// <summary>
        /// By default bool marshals as a four-byte Win32 BOOL, which matches the native flag fields
        /// here.
        /// </summary>
        public bool Erase;
        public NativeMethods.NativeRect Rect;
        public bool Restore;
        public bool IncUpdate;
        /// <summary>
        /// The eight ints fill the 32-byte reserved block at the end of PAINTSTRUCT, which the
        /// system writes into; removing them makes the struct smaller than what BeginPaint fills.
        /// </summary>
        public int Reserved1;
        public int Reserved2;
        public int Reserved3;
        public int Reserved4;
        public int Reserved5;
        public int Reserved6;
        public int Reserved7;
        public int Reserved8;
    }
    public struct CommTimeouts
    {
        // Fields
        public int ReadIntervalTimeout;
        /// <summary>
        /// The total read timeout in milliseconds is the multiplier times the bytes requested, plus
        /// the constant: 10 × 100 + 500 gives 1500 ms for a 100-byte read.
        /// </summary>
        public int ReadTotalTimeoutMultiplier;
        public int ReadTotalTimeoutConstant;
        public int WriteTotalTimeoutMultiplier;
        public int WriteTotalTimeoutConstant;
    }
    public struct LayoutRecord
    {
        // Fields
        public int X;
        public int Y;
        public int Cx;
        public int Cy;
        public int Flags;
        public IntPtr Owner;
    }
    public struct CommStatus
    {
        // Fields
        public int StatusFlags;
        /// <summary>
        /// Counts bytes the driver has received but the program has not yet read; OutputQueueSize
        /// counts bytes still waiting to be sent.
        /// </summary>
        public int InputQueueSize;
        public int OutputQueueSize;
    }
    public struct OverlayRecord
    {
        // Fields
        public int Size;
        public int Count;
        public int Offset;
        public int Length;
        public int ItemState;
        public IntPtr Source;
        public IntPtr Hdc;
        public NativeMethods.NativeRect Area;
        public IntPtr Tag;
    }
    public struct HandleRecord
    {
        // Fields
        public IntPtr Handle;
        public int Kind;
        public int Flags;
    }
    public struct DeviceControlBlock
    {
        // Fields
        public int DcbLength;
        public int BaudRate;
        /// <summary>
        /// Packs the native bit fields, such as binary mode, parity checking and flow control, into
        /// one int, so they are set with masks rather than through separate fields.
        /// </summary>
        public int Flags;
        /// <summary>
        /// The shorts and bytes keep the native WORD and BYTE widths; widening any of them would
        /// shift every later field.
        /// </summary>
        public short ReservedWord;
        public short XonLimit;
        public short XoffLimit;
        public byte ByteSize;
        public byte Parity;
        public byte StopBits;
        public byte XonChar;
        public byte XoffChar;
        public byte ErrorChar;
        public byte EofChar;
        public byte EvtChar;
        public short Reserved;
    }
    public struct WindowInfo
    {
        // Fields
        public NativeMethods.HandleRecord Header;
        public int Mode;
        public IntPtr Context;
        public NativeMethods.NativeRect Owner;
        public IntPtr Target;
        public int Flags;
        public IntPtr Parent;
    }
    public struct WindowLayout
    {
        // Fields
        public NativeMethods.WindowInfo Info;
        public int Mode;
        public int Left;
        public int Top;
    }
}
