/*
 * Runs file transfers with a phone over an OBEX-style link. OpenSession switches the modem from AT
 * commands to OBEX and connects; the read, send, delete and path methods then exchange frames;
 * CloseSession disconnects and returns to AT mode. Every request is built in the shared m_Packet
 * and sent by SendPacket, which reads the whole reply into the shared m_ReceivedPacket and parses
 * it, so callers inspect the reply right after each send and only one exchange can run at a time.
 * The maximum packet size agreed at Connect sets how much file data each Put carries, and events
 * let the caller follow progress and cancel through a ref flag.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

internal sealed partial class ModemController
{
	/// <summary>
	/// In each handler, setting Cancel to true asks the running transfer to stop.
	/// </summary>
	public delegate void TransferProgressHandler(int Progress,int Position,ref bool Cancel);
	public delegate void FileEventHandler(string NewDirectory,string Path,ref bool Cancel);
	public delegate void FileDeletedMarker(string FileName,string Path,ref bool Cancel);
	public delegate void ChunkProgressHandler(int Progress,int Position,ref bool Cancel);

	[Flags]
	public enum ModemFlags : byte
	{
		BackUp=1,
		DontCreate=2
	}

	public event TransferProgressHandler ProgressChanged;
	public event FileEventHandler FileSaved;
	public event ChunkProgressHandler ChunkProgress;
	public event FileDeletedMarker FileTransferred;

	private FrameCodec m_ObexTransport;
	private AtCommandSender m_AtSender;
	private ModemMessage m_ReceivedPacket;
	private ModemMessage m_Packet;
	private bool m_ConnectionOpen;
	/// <summary>
	/// Starts at 0x400 and is replaced by the phone's value once Connect succeeds; it bounds every
	/// frame sent afterwards.
	/// </summary>
	private int m_MaxPacketSize;
	private int m_BaudRate;
	private ModemSession.MessageSizeClass m_SizeClass;

	// The folder-browsing service UUID F9EC7BC4-953C-11D2-984E-525400DC9E09, sent as the Target
	// of Connect.
	private static readonly byte[] s_FolderBrowsing={0xF9,0xEC,0x7B,0xC4,0x95,0x3C,0x11,0xD2,0x98,0x4E,0x52,0x54,0x00,0xDC,0x9E,0x09};

	public ModemController(FrameCodec Transport,AtCommandSender AtSender,ModemSession.MessageSizeClass SizeClass,int BaudRate)
	{
		m_ObexTransport=Transport;
		m_AtSender=AtSender;
		m_SizeClass=SizeClass;
		m_BaudRate=BaudRate;
		m_MaxPacketSize=0x400;
		// Both messages are reused for every exchange, so a reply must be read before the next
		// SendPacket overwrites it.
		m_Packet=new ModemMessage(m_MaxPacketSize);
		m_ReceivedPacket=new ModemMessage(m_MaxPacketSize);
	}

	/// <summary>
	/// Switches the phone to OBEX with AT^SQWE=3 and connects to its folder-browsing service. The
	/// phone's maximum packet size from the reply limits the frames sent after it.
	/// </summary>
	public bool OpenSession()
	{
		// An open session is reused as is; no second Connect is sent.
		if(m_ConnectionOpen)
			return true;
		if(!m_AtSender.SendCommand("AT^SQWE=3"))
			return false;

		m_Packet.WriteHeader(ModemMessage.FrameKind.Connect);
		m_Packet.AddByte(0x10);		//OBEX version 1.0
		m_Packet.AddByte(0);			//flags
		m_Packet.AddBigEndian((short)m_MaxPacketSize);
		m_Packet.WritePayload(ModemMessage.CommandCode.Target,s_FolderBrowsing);
		if(SendPacket()!=ModemMessage.ResponseCode.Success)
		{
			// A refused Connect leaves the phone in OBEX mode: escape back to AT commands.
			LeaveDataMode();
			return false;
		}

		// Because SendPacket parsed this reply as a Connect reply, its headers start at byte 7. A
		// missing field reads as 0, and any value below 0xFF keeps the 0x400 default.
		if(m_ReceivedPacket.MaxPacketSize>=0xFF)
			m_MaxPacketSize=m_ReceivedPacket.MaxPacketSize;
		m_ConnectionOpen=true;
		return true;
	}

	public bool CloseSession()
	{
		// The Disconnect reply is ignored and the call returns true whether or not a session was
		// open.
		if(m_ConnectionOpen)
		{
			m_Packet.WriteHeader(ModemMessage.FrameKind.Disconnect);
			SendPacket();
			LeaveDataMode();
		}
		return true;
	}

	private void LeaveDataMode()
	{
		int l_Delay;
		// The pause before and after "+++" is the silence a Hayes-style escape needs; its length
		// depends on the phone's size class.
		if(m_SizeClass==ModemSession.MessageSizeClass.Series55)
			l_Delay=1046;
		else if(m_SizeClass==ModemSession.MessageSizeClass.Series45)
			l_Delay=921;
		else
			l_Delay=1500;

		Thread.Sleep(l_Delay);
		m_AtSender.SendRaw("+++");
		Thread.Sleep(l_Delay);
		// Once back in command mode, the port is reset to the baud rate given to the constructor
		// before AT^SQWE=2 is sent.
		m_ObexTransport.SetBaudRate(m_BaudRate);
		m_AtSender.SendCommand("AT^SQWE=2");
		m_ConnectionOpen=false;
	}

	public bool ReadFile(String Path,Stream OutputStream)
	{
		m_Packet.WriteHeader(ModemMessage.FrameKind.GetFinal);
		m_Packet.WriteString(ModemMessage.CommandCode.Name,Path);
		// The phone must answer the first Get with Continue for data to follow. Success or failure on
		// the first reply both return false.
		if(SendPacket()!=ModemMessage.ResponseCode.Continue)
			return false;

		// Every later request is an empty GetFinal that asks for the next chunk. The loop runs
		// until the reply is no longer Continue.
		m_Packet.WriteHeader(ModemMessage.FrameKind.GetFinal);
		bool l_Cancel;
		do
		{
			// The first pass handles the Body of the first reply; each later pass handles the
			// reply to the previous empty GetFinal.
			byte[] l_RawData=(byte[])m_ReceivedPacket.GetValue(ModemMessage.CommandCode.Body);
			if(l_RawData!=null)
			{
				OutputStream.Write(l_RawData,0,l_RawData.Length);
				if(ChunkProgress!=null)
				{
					l_Cancel=false;
					// The handler receives the bytes written so far and the size of the current
					// reply.
					ChunkProgress((int)OutputStream.Length,m_ReceivedPacket.DataSize(),ref l_Cancel);
					if(l_Cancel)
					{
						// On cancel, an Abort is sent, its reply is ignored and nothing more is
						// read from the phone.
						m_Packet.WriteHeader(ModemMessage.FrameKind.Abort);
						SendPacket();
						return false;
					}
				}
			}
		}
		while(SendPacket()==ModemMessage.ResponseCode.Continue);

		// The last reply carries the final bytes as end-of-body.
		byte[] l_LastData=m_ReceivedPacket.GetValue(ModemMessage.CommandCode.EndOfBody) as byte[];
		if(l_LastData!=null)
			OutputStream.Write(l_LastData,0,l_LastData.Length);

		if(ChunkProgress!=null)
		{
			l_Cancel=false;
			// The call with zeros marks the end of the transfer.
			ChunkProgress(0,0,ref l_Cancel);
		}
		return m_ReceivedPacket.Response==ModemMessage.ResponseCode.Success;
	}

	public bool ReceiveData(string Path,ref byte[] FileData)
	{
		m_Packet.WriteHeader(ModemMessage.FrameKind.GetFinal);
		// The path travels as a Type header of UTF-8 bytes with no terminator, not as a Name.
		m_Packet.WritePayload(ModemMessage.CommandCode.Type,System.Text.Encoding.UTF8.GetBytes(Path));
		if(SendPacket()!=ModemMessage.ResponseCode.Continue)
			return false;

		object l_SizeValue=m_ReceivedPacket.GetValue(ModemMessage.CommandCode.Size);
		int l_Size=(l_SizeValue is int) ? (int)l_SizeValue : 0;
		// A Size header, if the first reply has one, sizes the buffer up to m_MaxPacketSize;
		// without it the buffer starts at m_MaxPacketSize.
		MessageBase l_Data=new MessageBase(l_Size>0 ? Math.Min(l_Size,m_MaxPacketSize) : m_MaxPacketSize);
		m_Packet.WriteHeader(ModemMessage.FrameKind.GetFinal);

		do
		{
			byte[] l_RawData=m_ReceivedPacket.GetValue(ModemMessage.CommandCode.Body) as byte[];
			if(l_RawData!=null)
				l_Data.AddBytes(l_RawData);
		}
		while(SendPacket()==ModemMessage.ResponseCode.Continue);

		// When the last reply is not Success, FileData is left unchanged and any collected bytes
		// are dropped.
		if(m_ReceivedPacket.Response!=ModemMessage.ResponseCode.Success)
			return false;
		// The Success reply carries the last chunk as end-of-body.
		byte[] l_LastData=m_ReceivedPacket.GetValue(ModemMessage.CommandCode.EndOfBody) as byte[];
		if(l_LastData!=null)
			l_Data.AddBytes(l_LastData);
		FileData=l_Data.ToBytes();
		return true;
	}

	public bool DeleteFile(String FileName)
	{
		// A PutFinal with only a Name and no body is the delete request; only a Success reply
		// returns true.
		m_Packet.WriteHeader(ModemMessage.FrameKind.PutFinal);
		m_Packet.WriteString(ModemMessage.CommandCode.Name,FileName);
		return SendPacket()==ModemMessage.ResponseCode.Success;
	}

	public bool SendFiles(FileStream[] Files,DateTime[] Files_Timestamps)
	{
		int l_FilesTotal=Files.Length-1, l_FileCounter=0;
		while(l_FileCounter<=l_FilesTotal)
		{
			byte[] l_RawData;
			int l_PreambleSize,l_BodyMaxSize;
			bool l_Cancel;
			string l_CleanFileName;

			int l_FileWrittenBytes=0;
			l_CleanFileName=System.IO.Path.GetFileName(Files[l_FileCounter].Name);

			l_Cancel=false;
			// Cancelling here stops the batch before this file's first frame, and the method still
			// returns true.
			if(FileTransferred!=null)
				FileTransferred(l_CleanFileName,System.IO.Path.GetDirectoryName(Files[l_FileCounter].Name),ref l_Cancel);
			if(l_Cancel)
				break;

			m_Packet.WriteHeader(ModemMessage.FrameKind.Put);
			m_Packet.WriteString(ModemMessage.CommandCode.Name,l_CleanFileName);
			m_Packet.WritePayload(ModemMessage.CommandCode.Timestamp,PduCodec.EncodeDateTimeAscii(Files_Timestamps[l_FileCounter]));
			m_Packet.WriteInt(ModemMessage.CommandCode.Size,(int)Files[l_FileCounter].Length);

			while(true)
			{
				// This is the room left in the frame once the 3-byte Body header is counted. After
				// WriteHeader(Put) the frame holds 3 bytes, so with 1024 as the limit,
				// 1024-3-3=1018 file bytes fit.
				l_PreambleSize=m_MaxPacketSize-m_Packet.DataSize()-3;
				l_BodyMaxSize=(int)(Files[l_FileCounter].Length-Files[l_FileCounter].Position);

				// When the remaining bytes fill the room exactly, a full Body is sent, and the
				// next pass finds 0 bytes left and sends a PutFinal with an empty EndOfBody.
				if(l_PreambleSize<=l_BodyMaxSize)
				{
					l_RawData=new byte[l_PreambleSize];
				}
				else
				{
					// Switching to PutFinal before the frame is sent marks this chunk as the last
					// one, and the check at the end of the loop ends it after the reply.
					m_Packet.Kind=ModemMessage.FrameKind.PutFinal;
					l_RawData=new byte[l_BodyMaxSize];
				}
				Files[l_FileCounter].Read(l_RawData,0,l_RawData.Length);
				l_FileWrittenBytes+=l_RawData.Length;
				if(l_PreambleSize<=l_BodyMaxSize)
					m_Packet.WritePayload(ModemMessage.CommandCode.Body,l_RawData);
				else
					m_Packet.WritePayload(ModemMessage.CommandCode.EndOfBody,l_RawData);

				// Continue or Success keep the transfer going. Any other reply, including the Abort
				// that SendPacket reports on a short write or read, ends the whole batch with
				// false.
				if(SendPacket()!=ModemMessage.ResponseCode.Continue && m_ReceivedPacket.Response!=ModemMessage.ResponseCode.Success)
					return false;

				if(ChunkProgress!=null)
					ChunkProgress(l_FileWrittenBytes,m_Packet.DataSize(),ref l_Cancel);

				if(l_Cancel)
				{
					// After the Abort, a PutFinal with only the Name (the same request DeleteFile
					// sends) goes out, and both replies are ignored. The outer loop then stops, so
					// later files are skipped.
					m_Packet.WriteHeader(ModemMessage.FrameKind.Abort);
					SendPacket();
					m_Packet.WriteHeader(ModemMessage.FrameKind.PutFinal);
					m_Packet.WriteString(ModemMessage.CommandCode.Name,l_CleanFileName);
					SendPacket();
					break;
				}

				if(m_Packet.Kind==ModemMessage.FrameKind.PutFinal)
					break;
				m_Packet.WriteHeader(ModemMessage.FrameKind.Put);
			}

			if(l_Cancel)
				break;
			l_FileCounter++;
		}

		// The call with zeros marks the end of the batch.
		if(ChunkProgress!=null)
		{
			bool l_Done=false;
			ChunkProgress(0,0,ref l_Done);
		}
		return true;
	}

	/// <summary>
	/// Uses the same chunking as SendFiles for a single stream, with no per-chunk progress and no
	/// cancel.
	/// </summary>
	public bool SendFileWithTime(String FileName,DateTime FileTimeStamp,Stream InputStream)
	{
		m_Packet.WriteHeader(ModemMessage.FrameKind.Put);
		m_Packet.WriteString(ModemMessage.CommandCode.Name,FileName);
		m_Packet.WritePayload(ModemMessage.CommandCode.Timestamp,PduCodec.EncodeDateTimeAscii(FileTimeStamp));
		m_Packet.WriteInt(ModemMessage.CommandCode.Size,(int)InputStream.Length);

		while(true)
		{
			int l_PreambleSize=m_MaxPacketSize-m_Packet.DataSize()-3;
			int l_BodySize=(int)(InputStream.Length-InputStream.Position);
			byte[] l_RawData;
			if(l_PreambleSize<=l_BodySize)
			{
				l_RawData=new byte[l_PreambleSize];
			}
			else
			{
				m_Packet.Kind=ModemMessage.FrameKind.PutFinal;
				l_RawData=new byte[l_BodySize];
			}
			InputStream.Read(l_RawData,0,l_RawData.Length);
			if(l_PreambleSize<=l_BodySize)
				m_Packet.WritePayload(ModemMessage.CommandCode.Body,l_RawData);
			else
				m_Packet.WritePayload(ModemMessage.CommandCode.EndOfBody,l_RawData);

			if(SendPacket()!=ModemMessage.ResponseCode.Continue && m_ReceivedPacket.Response!=ModemMessage.ResponseCode.Success)
				return false;

			if(m_Packet.Kind==ModemMessage.FrameKind.PutFinal)
				break;
			m_Packet.WriteHeader(ModemMessage.FrameKind.Put);
		}

		if(ChunkProgress!=null)
		{
			bool l_Cancel=false;
			ChunkProgress(0,0,ref l_Cancel);
		}
		return true;
	}

	private ModemMessage.ResponseCode SendPacket()
	{
		// The full frame must be written and a 3-byte reply header read; the rest of the reply is
		// then read using the length in that header.
		if(m_ObexTransport.Write(m_Packet.BuildFrame())==m_Packet.DataSize() && m_ObexTransport.Read(3)==3)
		{
			m_ReceivedPacket.WriteBytes(m_ObexTransport.ReadBuffer());
			if(m_ReceivedPacket.Length>3)
			{
				m_ObexTransport.Read(m_ReceivedPacket.Length-3);
				m_ReceivedPacket.AddBytes(m_ObexTransport.ReadBuffer());
			}
		}
		else
		{
			// On a failed write or header read, the reply is faked as Abort so callers see a
			// response that is neither Continue nor Success.
			m_ReceivedPacket.WriteHeader(ModemMessage.FrameKind.Abort);
		}
		// m_Packet.Kind tells Parse whether this is a Connect reply with 4 extra bytes before its
		// headers.
		m_ReceivedPacket.Parse(m_Packet.Kind);
		return m_ReceivedPacket.Response;
	}

	public bool SetPath(string NewDirectory,ModemFlags Flags)
	{
		if(!m_ConnectionOpen)
			return false;

		m_Packet.WriteHeader(ModemMessage.FrameKind.SetPath);
		// The flags byte and the constants byte of 0 come before any header; a null NewDirectory
		// sends no Name at all.
		m_Packet.AddByte((byte)Flags);
		m_Packet.AddByte(0);
		if(NewDirectory!=null)
			m_Packet.WriteString(ModemMessage.CommandCode.Name,NewDirectory);
		return SendPacket()==ModemMessage.ResponseCode.Success;
	}
}
