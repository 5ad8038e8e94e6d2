using System;
using System.Collections;

/// <summary>
/// The phone's address book as a table of numbers and names, filled when the phone connects.
/// </summary>
internal class TextCodec
{
	private static Hashtable names = new Hashtable();

	public static void Clear()
	{
		names.Clear();
	}

	public static void AddName(string number, string name)
	{
		names[number] = name;
	}

	/// <summary>
	/// Gives the contact's name for a number; a number missing from the book comes back unchanged.
	/// </summary>
	public static string FormatNumber(string number)
	{
		string name = (string)names[number];
		if (name == null)
			return number;
		return name;
	}
}
