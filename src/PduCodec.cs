/*
 * Converts between .NET values and compact byte forms: BCD timestamps with swapped nibbles, a
 * fixed-layout ASCII timestamp, packed 7-bit GSM text, semi-octet digit strings, hex text, and
 * length counts based on bit width. The members shown are static and keep no state between calls,
 * so no call order is needed. EncodeBcdDateTime and DecodeBcdDateTime are inverses:
 * DateTime.MinValue is written as seven zero bytes, and a zero month or day byte reads back as
 * MinValue. BytesToHexString and HexStringToBytes also pair up, using "0" for an empty array.
 * DecodeBcdDateTime and DecodeGsm7Text both use the static scratchValue as a temporary.
 */
using System;
using System.IO;
using System.Text;

public class PduCodec
{
	/// <summary>
	/// Reads six bytes; a seventh is not read. Each byte holds the tens digit in its low nibble and
	/// the units digit in its high nibble, so swapping the nibbles puts tens on top: 0x42 becomes
	/// 0x24, then 2*10+4 = 24. Values out of range for a date make the DateTime constructor throw.
	/// </summary>
	public static DateTime DecodeBcdDateTime(byte[] data)
	{
		int year;
		int month;
		if (data == null)
		{
			return DateTime.MinValue;
		}
		if (data[1] == 0)
		{
			return DateTime.MinValue;
		}
		if (data[2] == 0)
		{
			return DateTime.MinValue;
		}
		PduCodec.scratchValue = data[0];
		year = (PduCodec.scratchValue << 4 | PduCodec.scratchValue >> 4) & byte.MaxValue;
		year = (year >> 4) * 10 + (year & 15);
		// Two-digit years 00-79 map to the 2000s and 80-99 to the 1900s, so a year byte of 0x79
		// gives 97 and then 1997.
		if (year < 80)
		{
			year += 2000;
		}
		else
		{
			year += 1900;
		}
		PduCodec.scratchValue = data[1];
		month = (PduCodec.scratchValue << 4 | PduCodec.scratchValue >> 4) & byte.MaxValue;
		month = (month >> 4) * 10 + (month & 15);
		PduCodec.scratchValue = data[2];
		int day = (PduCodec.scratchValue << 4 | PduCodec.scratchValue >> 4) & byte.MaxValue;
		day = (day >> 4) * 10 + (day & 15);
		PduCodec.scratchValue = data[3];
		int hour = (PduCodec.scratchValue << 4 | PduCodec.scratchValue >> 4) & byte.MaxValue;
		hour = (hour >> 4) * 10 + (hour & 15);
		PduCodec.scratchValue = data[4];
		int minute = (PduCodec.scratchValue << 4 | PduCodec.scratchValue >> 4) & byte.MaxValue;
		minute = (minute >> 4) * 10 + (minute & 15);
		PduCodec.scratchValue = data[5];
		int second = (PduCodec.scratchValue << 4 | PduCodec.scratchValue >> 4) & byte.MaxValue;
		second = (second >> 4) * 10 + (second & 15);
		return new DateTime(year, month, day, hour, minute, second);
	}

	/// <summary>
	/// Reads digits at fixed positions: yyyy at 0, MM at 4, dd at 6, HH at 9, mm at 11 and ss at
	/// 13. The character at index 8 is skipped and anything after index 14 is ignored. Text shorter
	/// than 15 characters, or non-digits in these fields, throw.
	/// </summary>
	public static DateTime ParseCompactDateTime(string text)
	{
		return new DateTime(int.Parse(text.Substring(0, 4)), int.Parse(text.Substring(4, 2)), int.Parse(text.Substring(6, 2)), int.Parse(text.Substring(9, 2)), int.Parse(text.Substring(11, 2)), int.Parse(text.Substring(13, 2)));
	}

	public static byte[] EncodeBcdDateTime(DateTime date)
	{
		// The seventh byte always stays zero, and DateTime.MinValue leaves all seven bytes zero.
		byte[] result = new byte[7];
		if (date != DateTime.MinValue)
		{
			int value = date.Year;
			// Years from 2000 on are stored as two digits from 00, so 2000 itself is 00.
			if (value >= 2000)
			{
				value -= 2000;
			}
			else
			{
				value -= 1900;
			}
			// Puts the units digit in the high nibble and the tens digit in the low nibble: 24
			// becomes (4<<4)|2 = 0x42, which DecodeBcdDateTime reads back as 24.
			result[0] = (byte)((value % 10 << 4) | value / 10);
			value = date.Month;
			result[1] = (byte)((value % 10 << 4) | value / 10);
			value = date.Day;
			result[2] = (byte)((value % 10 << 4) | value / 10);
			value = date.Hour;
			result[3] = (byte)((value % 10 << 4) | value / 10);
			value = date.Minute;
			result[4] = (byte)((value % 10 << 4) | value / 10);
			value = date.Second;
			result[5] = (byte)((value % 10 << 4) | value / 10);
		}
		return result;
	}

	public static byte[] EncodeDateTimeAscii(DateTime date)
	{
		// 'T' and 'Z' are not format specifiers, so they are copied as literals. This puts 'T' at
		// index 8, the position ParseCompactDateTime skips.
		return Encoding.ASCII.GetBytes(date.ToString("yyyyMMddTHHmmssZ"));
	}

	/// <summary>
	/// Counts the bits and rounds up to whole octets: 10 septets is 70 bits, which is 8 with
	/// remainder 6, so 9 octets.
	/// </summary>
	public static int CalculateOctetCount(int count, PduCodec.EncodingUnit unit)
	{
		if (count * (int)unit % 8 > 0)
		{
			return count * (int)unit / 8 + 1;
		}
		return count * (int)unit / 8;
	}

	/// <summary>
	/// Rounds the bit count up to whole septets: 3 octets is 24 bits, which is 3 with remainder 3,
	/// so 4 septets.
	/// </summary>
	public static int CalculateSeptetCount(int count, PduCodec.EncodingUnit unit)
	{
		if (count * (int)unit % 7 > 0)
		{
			return count * (int)unit / 7 + 1;
		}
		return count * (int)unit / 7;
	}

	public static string DecodeGsm7Text(int septetCount, byte[] data)
	{
		if (data == null || data.Length == 0)
		{
			return string.Empty;
		}
		// -1 takes the whole number of septets the bytes can hold: 7 bytes give 8 septets, 6 bytes
		// give 6.
		if (septetCount == -1)
		{
			septetCount = data.Length * 8 / 7;
		}
		byte[] septets = new byte[septetCount];
		byte[] unicodeBytes = new byte[septetCount * 2];
		int outIndex = 0;
		int inIndex = 0;
		byte current = 0;
		byte septet = 0;
		byte carry = 0;
		int shift = 0;
		// Septets are packed low bits first, each starting where the previous one ended. shift
		// counts how many bits came over from the previous byte in carry. For example, 0xE8 gives
		// 0x68 with carry 1; the next byte 0x32 shifted left by 1 is 0x64, and ORing in the carry
		// gives 0x65.
		while (inIndex < data.Length)
		{
			if (outIndex >= septetCount)
			{
				break;
			}
			current = data[inIndex];
			if (shift > 0)
			{
				septet = (byte)(current << shift);
				septet = (byte)((septet | carry) & 127);
			}
			else
			{
				septet = (byte)(current & 127);
			}
			carry = (byte)(current >> 7 - shift);
			septets[outIndex++] = septet;
			shift++;
			// After seven bytes, the carry holds a whole septet, the top seven bits of the seventh
			// byte. It is emitted without reading another byte and shift restarts. If the count is
			// already reached, shift stays 7 and the next pass breaks out.
			if (shift == 7)
			{
				if (outIndex < septetCount)
				{
					septets[outIndex++] = carry;
					shift = 0;
				}
			}
			inIndex++;
		}
		outIndex = 0;
		inIndex = 0;
		// Maps each septet to a UTF-16 code unit, and codes missing from a table stand for
		// themselves. An escape 27 followed by another septet uses the extension table and
		// consumes both septets. A 27 in the last position goes through the default table.
		while (inIndex < septets.Length)
		{
			if (septets[inIndex] == 27 && inIndex + 1 < septets.Length)
			{
				inIndex++;
				PduCodec.scratchValue = Array.IndexOf(PduCodec.gsmExtensionCodes, septets[inIndex]);
				if (PduCodec.scratchValue == -1)
				{
					PduCodec.scratchValue = septets[inIndex];
				}
				else
				{
					PduCodec.scratchValue = PduCodec.gsmExtensionUnicode[PduCodec.scratchValue];
				}
			}
			else
			{
				PduCodec.scratchValue = Array.IndexOf(PduCodec.gsmDefaultCodes, septets[inIndex]);
				if (PduCodec.scratchValue == -1)
				{
					PduCodec.scratchValue = septets[inIndex];
				}
				else
				{
					PduCodec.scratchValue = PduCodec.gsmDefaultUnicode[PduCodec.scratchValue];
				}
			}
			// The low byte is written first, the order Encoding.Unicode (UTF-16 little-endian)
			// expects.
			unicodeBytes[outIndex++] = (byte)PduCodec.scratchValue;
			unicodeBytes[outIndex++] = (byte)(PduCodec.scratchValue >> 8);
			inIndex++;
		}
		byte[] text = new byte[outIndex];
		Array.Copy(unicodeBytes, 0, text, 0, outIndex);
		return Encoding.Unicode.GetString(text);
	}

	/// <summary>
	/// Skips the first 14 bytes and writes two lowercase hex digits for each remaining byte,
	/// directly as UTF-16LE bytes whose high bytes stay zero, hence 4 buffer bytes per input byte.
	/// The stream must be seekable and at least 14 bytes long. A 16-byte stream gives an 8-byte
	/// buffer and a 4-character string.
	/// </summary>
	public static string StreamToHexString(Stream stream)
	{
		byte[] result = new byte[((int)stream.Length - 14) * 4];
		stream.Position = 14L;
		while (stream.Position < (long)stream.Length)
		{
			int value = stream.ReadByte();
			byte nibble = (byte)(value >> 4);
			if (nibble < 10)
			{
				nibble += 48;
			}
			else
			{
				nibble += 87;
			}
			// ReadByte has already advanced Position, so Position - 15 is the zero-based index,
			// counted from offset 14, of the byte just read.
			result[((int)stream.Position - 15) * 4] = nibble;
			nibble = (byte)(value & 15);
			if (nibble < 10)
			{
				nibble += 48;
			}
			else
			{
				nibble += 87;
			}
			result[((int)stream.Position - 15) * 4 + 2] = nibble;
		}
		return Encoding.Unicode.GetString(result);
	}

	public static Stream HexStringToStream(string hex)
	{
		return new MemoryStream(PduCodec.HexStringToBytes(hex));
	}

	public static byte[] HexStringToBytes(string hex)
	{
		// "0" is what BytesToHexString returns for an empty array, so the pair round-trips. A
		// single character also yields an empty array.
		if (hex == "0" || hex.Length < 2)
		{
			return new byte[0];
		}
		byte highNibble = 0;
		int nibbleCount = 0;
		byte[] asciiBytes = Encoding.ASCII.GetBytes(hex);
		byte[] result = new byte[hex.Length / 2];
		int byteIndex = 0;
		for (int charIndex = 0; charIndex < asciiBytes.Length; charIndex++)
		{
			byte character = asciiBytes[charIndex];
			byte value;
			if (character >= 48 && character <= 57)
			{
				value = (byte)(character - 48);
			}
			else if (character >= 65 && character <= 70)
			{
				value = (byte)(character - 55);
			}
			else if (character >= 97 && character <= 102)
			{
				value = (byte)(character - 87);
			}
			else
			{
				// Non-hex characters are skipped; the pairing counts hex digits only, so a
				// separator does not shift the pairs after it.
				continue;
			}
			// Each even-numbered digit is held as a high nibble and the next digit completes the
			// byte, so "1A" gives 1 and then (1<<4)|10 = 0x1A. A final unpaired digit is dropped.
			if ((nibbleCount++ & 1) == 1)
			{
				highNibble = (byte)(highNibble << 4 | value);
				result[byteIndex] = highNibble;
				byteIndex++;
			}
			else
			{
				highNibble = value;
			}
		}
		return result;
	}

	/// <summary>
	/// Writes two lowercase digits per byte, high nibble first; 10 + 87 = 97 is 'a'. An empty array
	/// returns "0".
	/// </summary>
	public static string BytesToHexString(byte[] data)
	{
		if (data.Length == 0)
		{
			return "0";
		}
		byte[] result = new byte[data.Length * 2];
		int byteIndex = 0;
		int charIndex = 0;
		while (byteIndex < data.Length)
		{
			byte nibble = (byte)((int)data[byteIndex] >> 4);
			if (nibble >= 10)
			{
				result[charIndex] = (byte)(nibble + 87);
			}
			else
			{
				result[charIndex] = (byte)(nibble + 48);
			}
			charIndex++;
			nibble = (byte)(data[byteIndex] & 15);
			if (nibble >= 10)
			{
				result[charIndex] = (byte)(nibble + 87);
			}
			else
			{
				result[charIndex] = (byte)(nibble + 48);
			}
			charIndex++;
			byteIndex++;
		}
		return Encoding.ASCII.GetString(result);
	}

	/// <summary>
	/// Decodes semi-octet digits: each byte holds two, the low nibble first; a nibble of F ends the
	/// number and A to E stand for '*', '#', 'a', 'b' and 'c'. A count of -1 takes every digit.
	/// </summary>
	public static string DecodeSemiOctets(int count, byte[] data)
	{
		StringBuilder digits = new StringBuilder(data.Length * 2);
		if (count == -1)
		{
			count = data.Length * 2;
		}
		for (int i = 0; i < count && i / 2 < data.Length; i++)
		{
			// Byte 0x21 decodes to "12" because the low nibble comes first. Byte 0xF3 gives "3"
			// and then stops at the F.
			int nibble = (i & 1) == 0 ? data[i / 2] & 15 : data[i / 2] >> 4;
			if (nibble == 15)
			{
				break;
			}
			digits.Append("0123456789*#abc"[nibble]);
		}
		return digits.ToString();
	}

	/// <summary>
	/// A static temporary shared by DecodeBcdDateTime and DecodeGsm7Text; it holds either a byte or
	/// a table lookup result.
	/// </summary>
	private static int scratchValue;

	// GSM 03.38 default alphabet: the codes whose Unicode character differs from the code itself.
	private static byte[] gsmDefaultCodes = new byte[] {
		0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0B, 0x0C, 0x0E, 0x0F,
		0x10, 0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18, 0x19, 0x1A, 0x1B, 0x1C, 0x1D, 0x1E, 0x1F,
		0x24, 0x40, 0x5B, 0x5C, 0x5D, 0x5E, 0x5F, 0x60, 0x7B, 0x7C, 0x7D, 0x7E, 0x7F };

	/// <summary>
	/// Matched to gsmDefaultCodes by index, so both arrays must keep the same length and order.
	/// </summary>
	private static short[] gsmDefaultUnicode = new short[] {
		0x40, 0xA3, 0x24, 0xA5, 0xE8, 0xE9, 0xF9, 0xEC, 0xF2, 0xC7, 0xD8, 0xF8, 0xC5, 0xE5,
		0x394, 0x5F, 0x3A6, 0x393, 0x39B, 0x3A9, 0x3A0, 0x3A8, 0x3A3, 0x398, 0x39E, 0xA0, 0xC6, 0xE6, 0xDF, 0xC9,
		0xA4, 0xA1, 0xC4, 0xD6, 0xD1, 0xDC, 0xA7, 0xBF, 0xE4, 0xF6, 0xF1, 0xFC, 0xE0 };

	// The extension table, reached through the escape code 27.
	private static byte[] gsmExtensionCodes = new byte[] {
		0x0A, 0x14, 0x28, 0x29, 0x2F, 0x3C, 0x3D, 0x3E, 0x40, 0x65 };

	/// <summary>
	/// Matched to gsmExtensionCodes by index, so both arrays must keep the same length and order.
	/// </summary>
	private static short[] gsmExtensionUnicode = new short[] {
		0x0C, 0x5E, 0x7B, 0x7D, 0x5C, 0x5B, 0x7E, 0x5D, 0x7C, 0x20AC };

	/// <summary>
	/// The values are bit widths, which CalculateOctetCount and CalculateSeptetCount multiply by a
	/// count.
	/// </summary>
	public enum EncodingUnit
	{
		Nibble = 4,
		Septet = 7,
		Octet = 8,
		Ucs2Unit = 16
	}
}
