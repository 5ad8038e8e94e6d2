/// <summary>
/// Receiver of pairs of integers, with Flush pushing out anything held and Step advancing one
/// step of the work.
/// </summary>
internal interface IDataSink
{
	void Write(int stage, int count);

	void Flush();

	/// <summary>
	/// Advances one step; true means the user cancelled.
	/// </summary>
	bool Step();
}
