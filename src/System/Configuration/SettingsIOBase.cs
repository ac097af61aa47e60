/*
 * Base settings reader and writer that sends every typed read through ReadObject and every typed
 * write through WriteString; here ReadObject returns the default and WriteString and Delete do
 * nothing. Subclasses override those members and Dispose(bool) to attach real storage. Floats use
 * the invariant culture both ways, and string lists are stored as one comma-joined string.
 */
using System;

namespace System.Configuration
{
	public class SettingsIOBase : ISettingsReader, ISettingsWriter, IDisposable
	{
		protected SettingsIOBase()
		{
		}

		public void Dispose()
		{
			// Dispose of the managed and unmanaged resources
			Dispose(true);

			// Tell the garbage collector that the object doesn't require any
			// cleanup when collected since Dispose was called explicitly.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Runs only if Dispose was never called, since Dispose suppresses finalization; passes
		/// false.
		/// </summary>
		~SettingsIOBase()
		{
			Dispose(false);
		}

		protected virtual void Dispose(bool disposing)
		{
		}

		#region protected virtual object ReadObject(string key, object defaultValue)
		protected virtual object ReadObject(string key, object defaultValue)
		{
			return defaultValue;
		}
		#endregion

		/// <summary>
		/// Returns null when ReadObject gives null, e.g. a null default with nothing stored.
		/// </summary>
		public string ReadString(string key, string defaultValue)
		{
			object obj = ReadObject(key, defaultValue);
			if (obj != null)
			{
				return Convert.ToString(obj);
			}
			return null;
		}

		/// <summary>
		/// Convert turns a null object into false, 0 and 0.0, so a subclass returning null yields
		/// those rather than the default.
		/// </summary>
		public bool ReadBoolean(string key, bool defaultValue)
		{
			return Convert.ToBoolean(this.ReadObject(key, defaultValue));
		}

		public float ReadSingle(string key, float defaultValue)
		{
			return Convert.ToSingle(this.ReadObject(key, defaultValue), System.Globalization.NumberFormatInfo.InvariantInfo);
		}

		public int ReadInt32(string key, int defaultValue)
		{
			return Convert.ToInt32(this.ReadObject(key, defaultValue));
		}

		/// <summary>
		/// Splits on every comma, trims each item and strips one pair of enclosing double quotes,
		/// e.g. ' "a", b ' gives "a" and "b"; null or empty text gives null. Commas inside quotes
		/// still split.
		/// </summary>
		public string[] ReadStrings(string key)
		{
			string str = ReadString(key, null);
			if (string.IsNullOrEmpty(str))
				return null;
			else
			{
				string[] strs = str.Split(',');
				for (int i = 0; i < strs.Length; i++)
				{
					string item = strs[i].Trim();
					if (item.Length > 1 && item.StartsWith("\"") && item.EndsWith("\""))
						item = item.Substring(1, item.Length - 2);
					strs[i] = item;
				}
				return strs;
			}
		}

		#region public string Read(string key, ref string value)
		/// <summary>
		/// The current value is the default and is replaced by the result, so it survives when
		/// ReadObject returns the default.
		/// </summary>
		public string Read(string key, ref string value)
		{
			value = ReadString(key, value);
			return value;
		}
		#endregion

		#region public bool Read(string key, ref bool value)
		public bool Read(string key, ref bool value)
		{
			value = ReadBoolean(key, value);
			return value;
		}
		#endregion

		#region public float Read(string key, ref float value)
		public float Read(string key, ref float value)
		{
			value = ReadSingle(key, value);
			return value;
		}
		#endregion

		#region public int Read(string key, ref int value)
		public int Read(string key, ref int value)
		{
			value = ReadInt32(key, value);
			return value;
		}
		#endregion

		public virtual void WriteString(string key, string value)
		{
		}

		public void WriteBoolean(string key, bool value)
		{
			WriteString(key, value.ToString());
		}

		public void WriteSingle(string key, float value)
		{
			WriteString(key, value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
		}

		public void WriteInt32(string key, int value)
		{
			WriteString(key, value.ToString());
		}

		#region public void Write(string key, string value)
		public void Write(string key, string value)
		{
			WriteString(key, value);
		}
		#endregion

		#region public void Write(string key, string[] value)
		public void Write(string key, string[] value)
		{
			// Items are joined with a bare comma and no quoting, the form ReadStrings splits.
			WriteString(key, string.Join(",", value));
		}
		#endregion

		#region public void Write(string key, bool value)
		public void Write(string key, bool value)
		{
			WriteBoolean(key, value);
		}
		#endregion

		#region public void Write(string key, float value)
		public void Write(string key, float value)
		{
			WriteSingle(key, value);
		}
		#endregion

		#region public void Write(string key, int value)
		public void Write(string key, int value)
		{
			WriteInt32(key, value);
		}
		#endregion

		public virtual void Delete(string key)
		{
		}
	}
}
