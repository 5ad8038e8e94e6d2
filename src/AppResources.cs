using System;
using System.IO;
using System.Reflection;

/// <summary>
/// The program's shared resources: its folder, the embedded art, the name hash and the single
/// instances of its windows and of the AT command channel.
/// </summary>
internal class AppResources
{
	/// <summary>
	/// The folder of the settings file, ending in a separator so a file name can be appended.
	/// </summary>
	public static string po = AppPath + Path.DirectorySeparatorChar;

	public static string AppPath
	{
		get { return Path.GetDirectoryName(ResourceAssembly.Location); }
	}

	public static Assembly ResourceAssembly
	{
		get { return typeof(AppResources).Assembly; }
	}

	/// <summary>
	/// Starts at 5381 and takes each character in with h = h * 33 ^ c, in 32-bit arithmetic.
	/// </summary>
	public static int GetHash(string text)
	{
		int hash = 5381;
		for (int i = 0; i < text.Length; i++)
		{
			hash = unchecked(hash * 33) ^ text[i];
		}
		return hash;
	}

	/// <summary>
	/// The AT command channel of the phone session; ModemSession's constructor sets it.
	/// </summary>
	internal static AtCommandSender atSender;

	public static AtCommandSender GetAtSender()
	{
		return atSender;
	}

	public static int GetLanguageID(string name)
	{
		return GetHash(name);
	}
}
