/*
 * A disposable writer of string, boolean, float, integer and string-array settings by key, where
 * the Write overloads match the typed methods and Delete removes a key.
 */
using System;

namespace System.Configuration
{
	public interface ISettingsWriter : IDisposable
	{
		void WriteString(string key, string value);
		void WriteBoolean(string key, bool value);
		void WriteSingle(string key, float value);
		void WriteInt32(string key, int value);
		void Write(string key, string value);
		void Write(string key, string[] value);
		void Write(string key, bool value);
		void Write(string key, float value);
		void Write(string key, int value);
		void Delete(string key);
	}
}
