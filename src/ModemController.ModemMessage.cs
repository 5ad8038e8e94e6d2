/*
 * Builds and reads OBEX-style frames for ModemController. A request starts with WriteHeader, gets
 * headers from the Write methods, and becomes bytes through BuildFrame, which patches the final
 * length into bytes 1 and 2. A reply is loaded with WriteBytes and AddBytes, then Parse splits its
 * headers into a table that GetValue reads by code. The top two bits of each code choose the
 * header layout: 0 is a length-prefixed UTF-16BE string, 1 a length-prefixed byte array, 2 a
 * single byte and 3 a four-byte big-endian integer.
 */
using System;
using System.Collections;
using System.Text;

internal sealed partial class ModemController
{
	private partial class ModemMessage : MessageBase
	{
		/// <summary>
		/// The top two bits give each code's layout, so Offset, Header, Size, Checksum and Footer
		/// are four-byte integers, Cancel is a single byte, Name and Status are strings and the
		/// rest are byte arrays.
		/// </summary>
		public enum CommandCode : byte
		{
			Name		=1,
			Status		=5,
			Type		=66,
			Timestamp	=68,
			Offset		=196,
			Target		=70,
			Part		=71,
			Body		=72,
			EndOfBody	=73,
			ChunkEnd	=74,
			Ack			=76,
			Nack		=77,
			Reset		=78,
			Open		=80,
			Close		=81,
			Sync		=82,
			Cancel		=147,
			Header		=192,
			Size		=195,
			Checksum	=207,
			Footer		=203
		}

		/// <summary>
		/// Read from byte 0 of a reply through Response.
		/// </summary>
		public enum ResponseCode : byte
		{
			Pending		=192,
			Continue	=144,
			Retry		=195,
			Success		=160,
			Failure		=255
		}

		/// <summary>
		/// Written to byte 0 of a request by WriteHeader or the Kind setter.
		/// </summary>
		public enum FrameKind : byte
		{
			Put			=2,
			Connect		=128,
			Disconnect	=129,
			PutFinal	=130,
			GetFinal	=131,
			SetPath		=133,
			Abort		=255
		}

		private enum ParseState : int
		{
			Start		=0,
			ReadHeader	=1,
			ReadBody	=2,
			End			=3
		}

		/// <summary>
		/// Reply headers keyed by their code byte, filled only by Parse; each value is a string,
		/// byte[], byte or int, depending on the code's class.
		/// </summary>
		private Hashtable m_Elements;

		public ModemMessage():base()
		{
			m_Elements=new Hashtable();
		}

		public ModemMessage(int Capacity):base(Capacity)
		{
			m_Elements=new Hashtable();
		}

		public void WritePayload(ModemMessage.CommandCode Type,Byte[] Element)
		{
			// Only class-1 codes are written; any other code is dropped without a trace.
			if(((byte)Type>>6)!=1)
				return;

			AddByte((byte)Type);
			// The length counts the code byte and both length bytes, so the 16-byte Target gives
			// 19.
			AddBigEndian((short)(Element.Length+3));
			AddBytes(Element);
		}

		public void WriteInt(ModemMessage.CommandCode Type,int Element)
		{
			AddByte((byte)Type);
			// Class 2 keeps only the low byte of Element; for classes 0 and 1 only the code byte
			// is written.
			switch((byte)Type>>6)
			{
				case 2:
					AddByte((byte)Element);			//byte-1-value
					break;
				case 3:							//4 byte value
					AddBigEndian(Element);
					break;
			}
		}

		public void WriteString(ModemMessage.CommandCode Type,String Element)
		{
			if(((byte)Type>>6)!=0)
				return;

			AddByte((byte)Type);
			// An empty string goes out as a bare 3-byte header with no two-byte NUL terminator.
			if(Element.Length<=0)
			{
				AddBigEndian((Int16)3);
				return;
			}

			Byte[] l_RawData=Encoding.BigEndianUnicode.GetBytes(Element);
			// For example, "ab" encodes to 4 bytes, so the length is 4+3+2=9: data, code plus
			// length field, and terminator.
			AddBigEndian((Int16)(l_RawData.Length+5));	//length in bytes
			AddBytes(l_RawData);
			AddShort(0);
		}

		public void WriteBytes(byte[] Buffer)
		{
			Clear();
			AddBytes(Buffer);
		}

		public void WriteHeader(ModemMessage.FrameKind Code)
		{
			// Clearing first makes each request start empty; the length 3 is a placeholder that
			// BuildFrame overwrites.
			Clear();
			AddByte((byte)Code);
			AddBigEndian((short)3);
		}

		/// <summary>
		/// A code that Parse did not find gives null, since Hashtable returns null for a missing
		/// key.
		/// </summary>
		public object GetValue(ModemMessage.CommandCode Code)
		{
			return m_Elements[(byte)Code];
		}

		/// <summary>
		/// Reads the reply's headers into m_Elements by code: strings without their NUL
		/// terminator, byte arrays, bytes and ints. A reply to Connect has 4 more bytes (version,
		/// flags, maximum packet size) before its headers. A header cut short ends the reading.
		/// </summary>
		public void Parse(ModemMessage.FrameKind SentKind)
		{
			m_Elements.Clear();
			// Bytes past either the received count or the declared length are ignored; the ushort
			// cast turns a declared length above 32767, which Length reads back as negative, into
			// its unsigned value.
			int l_End=Math.Min(m_TotalLength,(ushort)Length);
			int l_Pos=(SentKind==ModemMessage.FrameKind.Connect) ? 7 : 3;
			while(l_Pos<l_End)
			{
				byte l_Code=m_Header[l_Pos];
				int l_Size;
				switch(l_Code>>6)
				{
					case 0:
					case 1:
						if(l_Pos+3>l_End)
							return;
						l_Size=m_Header[l_Pos+1]<<8 | m_Header[l_Pos+2];
						// A size below 3 cannot even cover its own header, and stopping there also
						// keeps l_Pos from moving backwards or standing still.
						if(l_Size<3 || l_Pos+l_Size>l_End)
							return;
						byte[] l_Data=new byte[l_Size-3];
						Buffer.BlockCopy(m_Header,l_Pos+3,l_Data,0,l_Data.Length);
						if((l_Code>>6)==0)
							m_Elements[l_Code]=Encoding.BigEndianUnicode.GetString(l_Data).TrimEnd('\0');
						else
							m_Elements[l_Code]=l_Data;
						break;
					case 2:
						l_Size=2;
						if(l_Pos+l_Size>l_End)
							return;
						m_Elements[l_Code]=m_Header[l_Pos+1];
						break;
					default:
						l_Size=5;
						if(l_Pos+l_Size>l_End)
							return;
						m_Elements[l_Code]=m_Header[l_Pos+1]<<24 | m_Header[l_Pos+2]<<16 | m_Header[l_Pos+3]<<8 | m_Header[l_Pos+4];
						break;
				}
				l_Pos+=l_Size;
			}
		}

		/// <summary>
		/// The maximum packet size in bytes 5 and 6 of a reply to Connect.
		/// </summary>
		public int MaxPacketSize
		{
			get
			{
				// A reply shorter than 7 bytes has no such field and gives 0.
				if(m_TotalLength<7)
					return 0;
				return m_Header[5]<<8 | m_Header[6];
			}
		}

		public byte[] BuildFrame()
		{
			// The frame's byte count goes into bytes 1 and 2 big-endian, so the length field
			// matches the bytes actually returned.
			m_Header[1]=(byte)(m_TotalLength>>8);
			m_Header[2]=(byte)m_TotalLength;
			return ToBytes();
		}

		public ModemMessage.FrameKind Kind
		{
			get
			{
				return (ModemMessage.FrameKind)m_Header[0];
			}
			set
			{
				m_Header[0]=(byte)value;
			}
		}

		public short Length
		{
			get
			{
				// Read as a signed short, so values above 32767 come back negative.
				return (short)(m_Header[1]<<8 | m_Header[2]);
			}
			set
			{
				m_Header[1]=(byte)(value>>8);
				m_Header[2]=(byte)value;
			}
		}

		/// <summary>
		/// Reads the same byte 0 as Kind: it is the opcode on a request and the response code on a
		/// reply.
		/// </summary>
		public ModemMessage.ResponseCode Response
		{
			get
			{
				return (ModemMessage.ResponseCode)m_Header[0];
			}
		}
	}
}
