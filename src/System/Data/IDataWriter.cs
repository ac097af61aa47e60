/*
 * A disposable sink that writes data table rows one row at a time.
 */
using System;

namespace System.Data
{
	public interface IDataWriter : IDisposable
	{
		void Write(DataRow row);
	}
}
