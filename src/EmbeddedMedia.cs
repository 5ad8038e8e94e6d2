/*
 * Builds two static tables of RTF picture strings from embedded bitmap resources: fifteen frame
 * images cut from one strip, and ten sound labels that each start with the same small icon. Each
 * instance separately holds one byte block read from a binary stream. That block is treated as a
 * run of type-length-value entries, which TryReadEntry reaches by position and FindEntry scans by
 * type.
 */
using System;

public partial struct EmbeddedMedia
{
	static string[] soundNames;
	static string[] frameImages; 
	
	public byte length;
	public byte[] data;

	static EmbeddedMedia()
	{
		System.Drawing.Bitmap firstbitmap = new System.Drawing.Bitmap( AppResources.ResourceAssembly.GetManifestResourceStream("FF946691"));
		System.IO.Stream tempStream;
		System.Drawing.Bitmap secondbitmap;

		string pictureHeader = @"{\pict\wmetafile8\picwgoal900\pichgoal900 0100090000035315000000003915000000000400000003010800050000000c02c4ff3c00050000000b020000000039150000410b2000cc003c003c0000000000c4ff3c0000000000";
		string soundPicture;

		System.Drawing.Imaging.ImageCodecInfo[] codecs = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders();
		frameImages = new string[15];
			int g = 0;
			while (g<15) 
			{	
				// Frame g is the 60x60 square starting at x = g*60, so the strip must be at least
				// 900 pixels wide; frame 2, for example, starts at x = 120.
				secondbitmap = firstbitmap.Clone( new System.Drawing.Rectangle(g*60, 0, 60,60), System.Drawing.Imaging.PixelFormat.Format24bppRgb);

				// Each frame is saved into a stream of its own, so its hex holds that frame alone.
				tempStream = new System.IO.MemoryStream();
				// codecs[0] is whichever encoder GDI+ lists first, and the icon below is saved
				// with the same encoder.
				secondbitmap.Save(tempStream, codecs[0], null );
				// Each frame string is the shared picture header, then the hex of the encoded
				// frame, then a fixed closing text ending in the group's brace.
				frameImages[g] = pictureHeader+PduCodec.StreamToHexString(tempStream)+"020000000000}";
				secondbitmap.Dispose();
				g++;
			}

			// The header is replaced only after every frame is built, so the frames keep the first
			// header and the icon gets this one.
			pictureHeader =@"{\pict\wmetafile8\picwgoal240\pichgoal240 010009000003bb0100000000a101000000000400000003010800050000000c02f0ff1000050000000b0200000000a1010000410b2000cc001000100000000000f0ff100000000000";
			firstbitmap.Dispose();
			firstbitmap = new System.Drawing.Bitmap( AppResources.ResourceAssembly.GetManifestResourceStream("3D73C1E7"));

			tempStream = new System.IO.MemoryStream();
			firstbitmap.Save(tempStream, codecs[0], null );
			soundPicture = pictureHeader+PduCodec.StreamToHexString(tempStream)+"030000000000} ";
			firstbitmap.Dispose();

			// Every label embeds the same icon string, so entries 0 to 9 differ only in their
			// text.
			soundNames = new string[] { "(" + soundPicture + "- Chimes high)",
										   "(" + soundPicture + "- Chimes low)",
										   "(" + soundPicture + "- Ding)",
										   "(" + soundPicture + "- TaDa)",
										   "(" + soundPicture + "- Notify)",
										   "(" + soundPicture + "- Drum)",
										   "(" + soundPicture + "- Claps)",
										   "(" + soundPicture + "- FanFar)",
										   "(" + soundPicture + "- Chord high)",
										   "(" + soundPicture + "- Chord low)"};
	}

	public void Read(System.IO.BinaryReader binaryReader) //load from file...
	{		
		// The count is one byte, so a block holds at most 255 bytes; ReadBytes returns fewer bytes
		// if the stream ends first, leaving data shorter than length.
		length = binaryReader.ReadByte();
		data = binaryReader.ReadBytes(length);
	}

	public void Clear()
	{
	}

	public bool TryReadEntry(int Index, ref ClipEntry entry)
	{
		int i = 0;
		if (Index > 0)
		{
			// Skips Index entries, each two header bytes plus its own length byte's value: for
			// data {1,3,a,b,c,7,1,x} and Index 1, i becomes 0+2+3 = 5, giving type 7, length 1,
			// value {x}.
			for (int q = 1; q <= Index; q++)
				i += 2 + data[i + 1];
		}

		// Returns false once i + 2 reaches data.Length, which is what ends FindEntry's scan.
		if ((i + 2) < data.Length)
		{
			entry.Type = data[i];
			i++;
			entry.Length = data[i];
			i++;
			entry.Value = new byte[entry.Length];
			Array.Copy(data, i, entry.Value, 0, entry.Length);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Finds the first header element of the given type (IEI) and reads it into entry.
	/// </summary>
	public bool FindEntry(int Type, ref ClipEntry entry)
	{
		// Reads entries in order and stops at the first matching type, leaving it in entry; on
		// false, entry holds the last entry read, if any.
		for (int index = 0; TryReadEntry(index, ref entry); index++)
		{
			if (entry.Type == Type)
				return true;
		}
		return false;
	}

	public string GetSoundName(int Index)
	{
		// Index must be 0 to 9; any other value throws.
		return soundNames[Index];
	}

	public string GetFrameImage(int Index)
	{
		// Index must be 0 to 14; any other value throws.
		return frameImages[Index];
	}
}
