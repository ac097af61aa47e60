namespace NUnit
{
	/// <summary>
	/// A test that TestBench.Run calls; it returns true when it passes.
	/// </summary>
	public delegate bool TestCase();

	/// <summary>
	/// A test that TestBench.Run calls with the given arguments; it returns true when it passes.
	/// </summary>
	public delegate bool TestCaseWithStrings(string[] arguments);
}
