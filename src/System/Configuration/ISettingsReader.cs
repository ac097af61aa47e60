/*
 * A disposable reader of string, boolean, float, integer and string-array settings by key; each
 * typed read takes a default value, and each Read overload takes the value by ref.
 */
using System;

namespace System.Configuration
{
	public interface ISettingsReader : IDisposable
	{
		string ReadString(string key, string defaultValue);
		bool ReadBoolean(string key, bool defaultValue);
		float ReadSingle(string key, float defaultValue);
		int ReadInt32(string key, int defaultValue);
		string[] ReadStrings(string key);
		string Read(string key, ref string value);
		bool Read(string key, ref bool value);
		float Read(string key, ref float value);
		int Read(string key, ref int value);
	}
}
