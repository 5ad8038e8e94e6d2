/// <summary>
/// One element of a user-data header: its type (IEI), its length in bytes and its value.
/// </summary>
public struct ClipEntry
{
	public byte Type;
	public byte Length;
	public byte[] Value;
}
