using System;

/// <summary>
/// A growable byte frame. Multi-byte values go in big-endian, the byte order of OBEX.
/// </summary>
internal class MessageBase
{
	protected byte[] m_Header;
	protected int m_TotalLength;

	public MessageBase():this(0x100)
	{
	}

	public MessageBase(int Capacity)
	{
		m_Header=new byte[Math.Max(Capacity,16)];
		m_TotalLength=0;
	}

	private void Reserve(int Count)
	{
		if(m_TotalLength+Count<=m_Header.Length)
			return;
		byte[] l_Bytes=new byte[Math.Max(m_Header.Length*2,m_TotalLength+Count)];
		Buffer.BlockCopy(m_Header,0,l_Bytes,0,m_TotalLength);
		m_Header=l_Bytes;
	}

	public void AddByte(byte Value)
	{
		Reserve(1);
		m_Header[m_TotalLength++]=Value;
	}

	/// <summary>
	/// Writes the same byte order as AddBigEndian(short); the string terminator is its one use.
	/// </summary>
	public void AddShort(short Value)
	{
		AddBigEndian(Value);
	}

	public void AddBigEndian(short Value)
	{
		Reserve(2);
		m_Header[m_TotalLength++]=(byte)(Value>>8);
		m_Header[m_TotalLength++]=(byte)Value;
	}

	public void AddBigEndian(int Value)
	{
		Reserve(4);
		m_Header[m_TotalLength++]=(byte)(Value>>24);
		m_Header[m_TotalLength++]=(byte)(Value>>16);
		m_Header[m_TotalLength++]=(byte)(Value>>8);
		m_Header[m_TotalLength++]=(byte)Value;
	}

	public void AddBytes(byte[] Data)
	{
		Reserve(Data.Length);
		Buffer.BlockCopy(Data,0,m_Header,m_TotalLength,Data.Length);
		m_TotalLength+=Data.Length;
	}

	public void Clear()
	{
		m_TotalLength=0;
	}

	public byte[] ToBytes()
	{
		byte[] l_Bytes=new byte[m_TotalLength];
		Buffer.BlockCopy(m_Header,0,l_Bytes,0,m_TotalLength);
		return l_Bytes;
	}

	public int DataSize()
	{
		return m_TotalLength;
	}
}
