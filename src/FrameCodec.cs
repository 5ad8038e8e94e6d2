using System;
using System.Runtime.InteropServices;

/// <summary>
/// The serial port, on the Win32 calls of NativeMethods. Reads wait up to the comm timeouts.
/// </summary>
internal sealed class FrameCodec
{
	private const int GenericRead=unchecked((int)0x80000000);
	private const int GenericWrite=0x40000000;
	private const int OpenExisting=3;
	// fBinary, DTR and RTS on.
	private const int DcbFlags=0x1011;
	private static readonly IntPtr InvalidHandle=new IntPtr(-1);

	private IntPtr m_Handle=InvalidHandle;
	private byte[] m_ReadBuffer=new byte[0];

	private static IntPtr OpenPort(int Port)
	{
		return NativeMethods.CreateFile("\\\\.\\COM"+Port,GenericRead|GenericWrite,0,0,OpenExisting,0,0);
	}

	/// <summary>
	/// 0 when the port opens, else the Win32 error: 5 busy, 21 or 31 not ready, 2 no such port.
	/// </summary>
	public static int GetPortStatus(int Port)
	{
		IntPtr l_Handle=OpenPort(Port);
		if(l_Handle==InvalidHandle)
			return Marshal.GetLastWin32Error();
		NativeMethods.CloseHandle(l_Handle);
		return 0;
	}

	public bool Open(int Port,int BaudRate)
	{
		Close();
		m_Handle=OpenPort(Port);
		if(m_Handle==InvalidHandle)
			return false;

		// A read returns when its bytes came, 5 s after it started, or 500 ms after the last byte.
		NativeMethods.CommTimeouts l_Timeouts=new NativeMethods.CommTimeouts();
		l_Timeouts.ReadIntervalTimeout=500;
		l_Timeouts.ReadTotalTimeoutMultiplier=1;
		l_Timeouts.ReadTotalTimeoutConstant=5000;
		l_Timeouts.WriteTotalTimeoutMultiplier=1;
		l_Timeouts.WriteTotalTimeoutConstant=5000;
		if(!NativeMethods.SetCommTimeouts(m_Handle,ref l_Timeouts) || !SetBaudRate(BaudRate))
		{
			Close();
			return false;
		}
		return true;
	}

	public bool IsOpen
	{
		get { return m_Handle!=InvalidHandle; }
	}

	public void Close()
	{
		if(m_Handle==InvalidHandle)
			return;
		NativeMethods.CloseHandle(m_Handle);
		m_Handle=InvalidHandle;
	}

	/// <summary>
	/// Sets the rate with 8 data bits, no parity and one stop bit.
	/// </summary>
	public bool SetBaudRate(int BaudRate)
	{
		NativeMethods.DeviceControlBlock l_Dcb;
		if(!NativeMethods.GetCommState(m_Handle,out l_Dcb))
			return false;
		l_Dcb.DcbLength=Marshal.SizeOf(typeof(NativeMethods.DeviceControlBlock));
		l_Dcb.BaudRate=BaudRate;
		l_Dcb.Flags=DcbFlags;
		l_Dcb.ByteSize=8;
		l_Dcb.Parity=0;
		l_Dcb.StopBits=0;
		return NativeMethods.SetCommState(m_Handle,ref l_Dcb);
	}

	public int Write(byte[] Data)
	{
		int l_Written;
		if(!NativeMethods.WriteFile(m_Handle,Data,Data.Length,out l_Written,0))
			return 0;
		return l_Written;
	}

	/// <summary>
	/// Reads up to Count bytes into the buffer ReadBuffer returns; fewer when a timeout ends it.
	/// </summary>
	public int Read(int Count)
	{
		byte[] l_Data=new byte[Math.Max(Count,0)];
		byte[] l_Chunk=new byte[l_Data.Length];
		int l_Total=0,l_Read;
		while(l_Total<Count)
		{
			if(!NativeMethods.ReadFile(m_Handle,l_Chunk,Count-l_Total,out l_Read,0) || l_Read<=0)
				break;
			Buffer.BlockCopy(l_Chunk,0,l_Data,l_Total,l_Read);
			l_Total+=l_Read;
		}
		if(l_Total<l_Data.Length)
			Array.Resize(ref l_Data,l_Total);
		m_ReadBuffer=l_Data;
		return l_Total;
	}

	public byte[] ReadBuffer()
	{
		return m_ReadBuffer;
	}

	/// <summary>
	/// The number of received bytes waiting to be read.
	/// </summary>
	public int BytesAvailable()
	{
		NativeMethods.CommStatus l_Status;
		if(!NativeMethods.ClearCommError(m_Handle,0,out l_Status))
			return 0;
		return l_Status.InputQueueSize;
	}
}
