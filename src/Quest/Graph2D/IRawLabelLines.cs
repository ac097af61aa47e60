using System.Collections.Generic;

namespace Quest.Graph2D
{
	public interface IRawLabelLines
	{
		int RawCount { get; }
		string GetRawLine(int index);
		void ResetRawLineDisplayValues();
		bool UsesRawLineDisplayValues();
		/// <summary>
		/// Each raw line index takes a sequence of display strings rather than a single string.
		/// </summary>
		void SetRawLineDisplayValue(int index, IEnumerable<string> value);
	}
}
