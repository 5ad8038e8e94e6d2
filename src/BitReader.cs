using System;

/// <summary>
/// Reads a byte array as a stream of bits, lowest bit of the first byte first.
/// </summary>
public class BitReader
{
	private byte[] data;
	private int position;

	public void Load(byte[] bytes)
	{
		data = bytes;
		position = 0;
	}

	/// <summary>
	/// Drops the next count bits, such as the fill bits after a user-data header.
	/// </summary>
	public void Skip(int count)
	{
		position += count;
	}

	/// <summary>
	/// Returns the bits not yet read, packed again from bit 0 of the first byte.
	/// </summary>
	public byte[] ReadRemaining()
	{
		int bits = data.Length * 8 - position;
		byte[] result = new byte[(bits + 7) / 8];
		for (int i = 0; i < bits; i++)
		{
			int source = position + i;
			if ((data[source >> 3] >> (source & 7) & 1) != 0)
				result[i >> 3] |= (byte)(1 << (i & 7));
		}
		return result;
	}
}
