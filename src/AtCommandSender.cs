using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading;

/// <summary>
/// Sends AT command lines over a FrameCodec and gathers each reply up to its final result.
/// </summary>
internal sealed class AtCommandSender
{
	public enum Response
	{
		Ok,
		Error,
		Timeout
	}

	private const int DefaultTimeout=5000;

	private FrameCodec m_Codec;
	private string[] m_Lines=new string[0];

	public AtCommandSender(FrameCodec Codec)
	{
		m_Codec=Codec;
	}

	/// <summary>
	/// Sends a command line and waits for its final result; true when it is OK.
	/// </summary>
	public bool SendCommand(string Command)
	{
		return Execute(Command,DefaultTimeout)==Response.Ok;
	}

	/// <summary>
	/// Sends the command with a CR and reads the reply until OK, ERROR, +CME ERROR or +CMS ERROR,
	/// or until Timeout milliseconds have passed. Bytes left from an earlier reply are dropped.
	/// </summary>
	public Response Execute(string Command,int Timeout)
	{
		m_Lines=new string[0];
		if(!m_Codec.IsOpen)
			return Response.Timeout;
		int l_Queued=m_Codec.BytesAvailable();
		if(l_Queued>0)
			m_Codec.Read(l_Queued);

		m_Codec.Write(Encoding.ASCII.GetBytes(Command+"\r"));
		MemoryStream l_Reply=new MemoryStream();
		int l_Start=Environment.TickCount;
		do
		{
			int l_Count=m_Codec.BytesAvailable();
			if(l_Count<=0)
			{
				Thread.Sleep(10);
				continue;
			}
			m_Codec.Read(l_Count);
			byte[] l_Bytes=m_Codec.ReadBuffer();
			l_Reply.Write(l_Bytes,0,l_Bytes.Length);

			// Only whole lines count, so the text up to the last line feed is split.
			string l_Text=Encoding.UTF8.GetString(l_Reply.GetBuffer(),0,(int)l_Reply.Length);
			m_Lines=SplitLines(l_Text.Substring(0,l_Text.LastIndexOf('\n')+1));
			if(m_Lines.Length>0)
			{
				string l_Last=m_Lines[m_Lines.Length-1];
				if(l_Last=="OK")
					return Response.Ok;
				if(l_Last=="ERROR" || l_Last.StartsWith("+CME ERROR") || l_Last.StartsWith("+CMS ERROR"))
					return Response.Error;
			}
		}
		while(Environment.TickCount-l_Start<Timeout);
		return Response.Timeout;
	}

	/// <summary>
	/// Writes text as it is, without a CR: the "+++" escape out of data mode.
	/// </summary>
	public void SendRaw(string Text)
	{
		m_Codec.Write(Encoding.ASCII.GetBytes(Text));
	}

	/// <summary>
	/// The non-empty lines of the last reply: the echoed command first, the final result last.
	/// </summary>
	public string[] ReadLines()
	{
		return m_Lines;
	}

	private static string[] SplitLines(string Text)
	{
		ArrayList l_Lines=new ArrayList();
		foreach(string l_Line in Text.Split('\r','\n'))
		{
			if(l_Line.Length>0)
				l_Lines.Add(l_Line);
		}
		return (string[])l_Lines.ToArray(typeof(string));
	}
}
