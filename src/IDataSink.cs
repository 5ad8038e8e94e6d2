/// <summary>
/// Receiver of pairs of integers, with Flush pushing out anything held.
/// </summary>
internal interface IDataSink
{
	void Write(int A_0, int A_1);

	void Flush();
}
