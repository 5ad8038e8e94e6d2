using System;

public partial struct EmbeddedMedia
{
	static string[] WMaFStart;
	static string[] WMaFEnd; 
	
	public byte length;
	public byte[] data;

	static EmbeddedMedia()
	{
		System.Drawing.Bitmap firstbitmap = new System.Drawing.Bitmap( AppResources.ResourceAssembly.GetManifestResourceStream("FF946691"));
		System.IO.Stream tempStream;
		System.Drawing.Bitmap secondbitmap;

		string part1 = @"{\pict\wmetafile8\picwgoal900\pichgoal900 0100090000035315000000003915000000000400000003010800050000000c02c4ff3c00050000000b020000000039150000410b2000cc003c003c0000000000c4ff3c0000000000";
		string part2;

		System.Drawing.Imaging.ImageCodecInfo[] codecs = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders();
		WMaFEnd = new string[15];
			int g = 0;
			while (g<15) 
			{	
				// The strip image is cut into 15 frames, each 60x60, from x = 0 up to x = 840.
				secondbitmap = firstbitmap.Clone( new System.Drawing.Rectangle(g*60, 0, 60,60), System.Drawing.Imaging.PixelFormat.Format24bppRgb);

				// Each frame is saved into a stream of its own, so its hex holds that frame alone.
				tempStream = new System.IO.MemoryStream();
				secondbitmap.Save(tempStream, codecs[0], null );
				WMaFEnd[g] = part1+PduCodec.StreamToHexString(tempStream)+"020000000000}";
				secondbitmap.Dispose();
				g++;
			}

			part1 =@"{\pict\wmetafile8\picwgoal240\pichgoal240 010009000003bb0100000000a101000000000400000003010800050000000c02f0ff1000050000000b0200000000a1010000410b2000cc001000100000000000f0ff100000000000";
			firstbitmap.Dispose();
			firstbitmap = new System.Drawing.Bitmap( AppResources.ResourceAssembly.GetManifestResourceStream("3D73C1E7"));

			tempStream = new System.IO.MemoryStream();
			firstbitmap.Save(tempStream, codecs[0], null );
			part2 = part1+PduCodec.StreamToHexString(tempStream)+"030000000000} ";
			firstbitmap.Dispose();

			WMaFStart = new string[] { "(" + part2 + "- Chimes high)",
										   "(" + part2 + "- Chimes low)",
										   "(" + part2 + "- Ding)",
										   "(" + part2 + "- TaDa)",
										   "(" + part2 + "- Notify)",
										   "(" + part2 + "- Drum)",
										   "(" + part2 + "- Claps)",
										   "(" + part2 + "- FanFar)",
										   "(" + part2 + "- Chord high)",
										   "(" + part2 + "- Chord low)"};
	}

	public void Read(System.IO.BinaryReader binaryReader) //load from file...
	{		
		length = binaryReader.ReadByte();
		data = binaryReader.ReadBytes(length);
	}

	public void Clear()
	{
	}

	public bool TryReadEntry(int Index, ref ClipEntry ev)
	{
		int i = 0;
		if (Index > 0)
		{
			// Each record is a type byte, a length byte and then that many bytes, so stepping
			// Index records forward adds 2 plus each length.
			for (int q = 1; q <= Index; q++)
				i += 2 + data[i + 1];
		}

		// A record needs its type and length bytes plus at least one more byte inside data; the
		// copy still throws when the stated length runs past the end.
		if ((i + 2) < data.Length)
		{
			ev.Type = data[i];
			i++;
			ev.Length = data[i];
			i++;
			ev.Value = new byte[ev.Length];
			Array.Copy(data, i, ev.Value, 0, ev.Length);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Finds the first header element of the given type (IEI) and reads it into ev.
	/// </summary>
	public bool FindEntry(int Type, ref ClipEntry ev)
	{
		for (int q = 0; TryReadEntry(q, ref ev); q++)
		{
			if (ev.Type == Type)
				return true;
		}
		return false;
	}

	public string GetSoundName(int Index)
	{
		// There are 10 sound names, so Index must be from 0 to 9.
		return WMaFStart[Index];
	}

	public string GetFrameImage(int Index)
	{
		// There are 15 frames, so Index must be from 0 to 14.
		return WMaFEnd[Index];
	}
}
