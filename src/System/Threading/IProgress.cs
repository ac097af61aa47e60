/*
 * A progress sink that is opened with a range, receives messages and steps, can be aborted, and is
 * then closed.
 */
using System;

using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

namespace System.Threading
{
	public interface IProgress
	{
		void Open(ulong min, ulong max);

		void Write(string message);
		
		bool Step(ulong value);
		
		void Abort();

		bool Aborted { get; }

		void Close();
	}
}
