using System;
using System.IO;
using System.Text;
using System.Collections.Specialized;

namespace System.Configuration
{
	/// <summary>
	///   Provides a simple class for handling application settings stored in an INI file.</summary>
	/// <remarks>
	///   <para>
	///     The <see cref="IniFile"/> class replicates the base functionality that
	///     applications expect when reading and writing INI files. This class can
	///     assist applications in porting from Win32 based applications that rely on
	///     the Windows API for INI file functions.</para>
	///   <para>
	///     Item values are always stored without the leading or trailing whitespace (space, tab and so on)
	///     characters. If you want to include these characters, surround the value with quotes, as shown
	///     in the following example:</para>
	///   <para>
	///     [Demo]</para>
	///   <para>
	///     Key = " Value "</para>
	/// </remarks>
	public class IniFile : SettingsIOBase
	{
		/// <summary>
		/// Written from the last entry back to the first and read from the first forward, so "%" is
		/// escaped before the "%0D"/"%0A" sequences it would otherwise corrupt, and is restored
		/// only after them.
		/// </summary>
		private static char[] SpecialUriEscapeCharacters = new char[] {'\r', '\n', '%'};

		private bool Modified;
		private bool pUnreadable;
		private string pFileName;
		private Encoding pEncoding;
		private Sections pSections = new Sections();

		/// <summary>
		/// Maps a section name to its key/value collection; the empty name holds keys found before
		/// any section header.
		/// </summary>
		private class Sections : NameObjectCollectionBase
		{
			/// <summary>
			/// With canCreate false a missing section gives null and nothing is added, so reads
			/// never create empty sections that would later be written out.
			/// </summary>
			public NameValueCollection Get(string key, bool canCreate)
			{
				NameValueCollection collection = (NameValueCollection) BaseGet(key);
				if (collection == null)
					if (canCreate)
					{
						collection = new NameValueCollection();
						BaseSet(key, collection);
					}

				return collection;
			}

			public NameValueCollection Get(string key)
			{
				return Get(key, !IsReadOnly);
			}
			
			public void Clear()
			{
				BaseClear();
			}
		}

		
		/// <summary>
		///   Initializes a new instance of the <see cref="IniFile"/> class and loads the settings from the file.</summary>
		/// <param name="fileName">The path to the file containing persistent application settings, or path to the file to create.</param>
		public IniFile(string fileName) 
		{
			pFileName = fileName;
			pEncoding = null;
			LoadFile();
		}


		/// <summary>
		///   Initializes a new instance of the <see cref="IniFile"/> class and loads the settings from the file.</summary>
		/// <param name="fileName">The path to the file containing persistent application settings, or path to the file to create.</param>
		/// <param name="encoding">The Encoding to use when reading the file.</param>
		public IniFile(string fileName, Encoding encoding)
		{
			pFileName = fileName;
			pEncoding = encoding;
			LoadFile();
		}


		/// <summary>
		///   Initializes a new instance of the <see cref="IniFile"/> class.</summary>
		/// <remarks>
		///   <para>
		///     This constructor does not load any settings; call the <see cref="IniFile.Initialize"/>
		///     method to load them.</para>
		/// </remarks>
		protected IniFile(Encoding encoding)
		{
			pFileName = null;
			pEncoding = encoding;
		}

		
		protected IniFile()
		{
			pFileName = null;
			pEncoding = null;
		}

		
		
		/// <summary>
		///   Initializes the <see cref="IniFile"/> instance to store persistent application settings.</summary>
		/// <remarks>
		///   <para>
		///     This method must only be called if you initialized the <see cref="IniFile"/> instance with
		///     a protected constructor. Call this method from your constructor to load the settings.</para>
		/// </remarks>
		protected void Initialize()
		{
			LoadFile();
		}


		private void LoadStream(Stream input)
		{
			// The previous contents are dropped even when the stream is null or unreadable, so a
			// missing file yields an empty, unmodified settings set.
			pSections.Clear();
			TextReader reader = null;
			if (input != null)
				try
				{
					// A reader that cannot be created is treated the same as a missing file rather
					// than as an error.
					reader = System.Text.FileStream.CreateReader(input, pEncoding);
				}
				catch (Exception)
				{
					reader = null;
				}

			if (reader != null)
			{
				try
				{
					NameValueCollection section = null;
					while (true)
					{
						string s = reader.ReadLine();
						if (s == null)
							break;
						
						// Both ends are trimmed, so leading and trailing whitespace never survives
						// in a value unless quoted; StringToObject strips the quotes on read.
						s = s.Trim();

						if (s == "")
							continue;

						// Only ';' starts a comment, and only at the start of a trimmed line.
						if (s[0] == ';')
							continue;
						// Comment - ignore.


						if (s[0] == '[')
						{
							// Section.
							string sectionName = s.Substring(1, s.Length - 2);
							// The text between the first and last characters is taken without
							// checking for ']', so "[Demo]" gives "Demo" and "[Demo" gives "Dem".
							section = pSections.Get(sectionName);
							continue;
						}

						// Key[=Value].
						if (section == null)
							section = pSections.Get("");
						// Only the first '=' splits, so "a=b=c" gives the key "a" and the value
						// "b=c".
						int pos = s.IndexOf('=');
						if (pos < 0)
						{
							// the key + no value.
							section.Set(s, "");
							continue;
						}

						string key = s.Substring(0, pos).Trim();
						// Values are unescaped on read to reverse EscapeDataString, so a stored
						// "%0D%0A" becomes a CR LF pair again.
						string val = UnescapeDataString(s.Remove(0, pos + 1).Trim());
						section.Set(key, val);
					}
				}
				finally
				{
					reader.Close();
				}
			}

			// The state now matches the file, so a later Dispose writes nothing unless something
			// was changed in between.
			Modified = false;
		}

		
		protected virtual Stream CreateOutputStream()
		{
			if (string.IsNullOrEmpty(pFileName))
				throw new ArgumentException();
			return new System.IO.FileStream(pFileName, FileMode.Create, FileAccess.Write);
		}

		protected virtual Stream CreateInputStream()
		{
			if (string.IsNullOrEmpty(pFileName))
				throw new ArgumentException();
			// A missing file is not an error: null makes LoadStream start empty, and the file is
			// created on the first save.
			if (!File.Exists(pFileName))
				return null;
			return new System.IO.FileStream(pFileName, FileMode.Open, FileAccess.Read);
		}
		
		
		private void LoadFile()
		{
			Stream fs;
			try
			{
				// Any failure opening the input, including a missing file name, is swallowed and
				// leads to an empty settings set; an existing file that failed is not saved over.
				fs = CreateInputStream();
			}
			catch (Exception)
			{
				fs = null;
				pUnreadable = File.Exists(pFileName);
			}

			try
			{
				LoadStream(fs);
			}
			finally
			{
				if (fs != null)
					fs.Dispose();
			}
		}

		
		/// <summary>
		/// Writes the whole file again, and only when something has changed since the last load or
		/// save, and the file could be read.
		/// </summary>
		private void UpdateFile()
		{
			if (!Modified || pUnreadable)
				return;

			// FileMode.Create truncates the file, so every section is rewritten in memory order
			// and comments from the old file are lost.
			Stream fs = CreateOutputStream();
			try
			{
				UpdateStream(fs);
			}
			finally
			{
				fs.Dispose();
			}
			
			Modified = false;
		}
		
		
		private static string StringLeft(string str, int length)
		{
			// Zero is allowed and gives an empty string; only negative lengths throw.
			if (length < 0)
			{
				throw new ArgumentOutOfRangeException("Left::length",
				                                      length,
				                                      "length must be > 0");
			}

			if (str == null)
				return String.Empty;

			return str.Substring(0, Math.Min(str.Length, length));
		}


		private static string StringSub(string input, int start)
		{
			if (input == null)
				return null;

			if (input.Length <= start)
				return String.Empty;

			if (input.Length > start)
				input = input.Substring(start);

			return input;
		}


		/// <summary>
		/// The search resumes after the inserted text, so a replacement that contains oldValue is
		/// not scanned again and the loop always ends.
		/// </summary>
		private static string StringReplace(string input, 
		                                      string oldValue,
		                                      string newValue,
		                                      StringComparison comparisonType)
		{
			string result = input;
			int cursor = 0;
			while (true)
			{
				int pos = result.IndexOf(oldValue, cursor, comparisonType);
				if (pos < 0)
					return result;
				
				// For example, replacing "%25" with "%" in "a%25b" leaves the cursor at index 2,
				// just past the inserted "%".
				cursor = pos + newValue.Length;
				result = StringLeft(result, pos) +
				         newValue +
				         StringSub(result, pos + oldValue.Length);
			}
		}
		
		#region Encode/Decode
		/// <summary>Converts a string to a string where special characters are replaced with escape sequences.</summary>
		private static string EscapeDataString(string value)
		{
			if (string.IsNullOrEmpty(value))
				return value;
			
			for (int i = SpecialUriEscapeCharacters.Length - 1; i >= 0; --i)
			{
				char ch = SpecialUriEscapeCharacters[i];
				value = value.Replace(ch.ToString(), 
				                      "%" + ((int)ch).ToString("X2"));
			}

			return value;
		}
		
		
		
		
		/// <summary>Converts a string where special characters are replaced with escape sequences back to its original form.</summary>
		private static string UnescapeDataString(string value)
		{
			if (string.IsNullOrEmpty(value))
				return value;
			
			// Matching ignores case, so "%0d" and "%0D" both decode to '\r'.
			for (int i = 0; i < SpecialUriEscapeCharacters.Length; ++i)
			{
				char ch = SpecialUriEscapeCharacters[i];
				value = StringReplace(value, 
				                      "%" + ((int)ch).ToString("X2"),
				                      ch.ToString(),
				                      StringComparison.InvariantCultureIgnoreCase);
			}

			return value;
		}
		#endregion
		
		
		
		private void UpdateStream(Stream output)
		{
			// With no encoding given the system ANSI code page is used; the reader side picks its
			// encoding in CreateReader.
			var writer = new StreamWriter(output, pEncoding == null ? Encoding.Default : pEncoding);
			try
			{
				foreach (string section in pSections.Keys)
				{
					NameValueCollection values = pSections.Get(section);
					// A section with no keys is still written as a bare header, and the unnamed
					// section is written as "[]".
					writer.WriteLine("[{0}]", section);
					foreach (string key in values.Keys)
					{
						string val = values.Get(key);
						// CR, LF and '%' are escaped so a value always stays on one line and
						// round-trips through LoadStream.
						writer.WriteLine("{0}={1}", key, EscapeDataString(val));
					}
				}
			}
			finally
			{
				writer.Close();
			}

			Modified = false;
		}


		/// <summary>
		/// Splits "section/key" or "section\key" at the first separator; a key with no separator
		/// goes to the unnamed section.
		/// </summary>
		private void Split(out string section, ref string key)
		{
			// For example, "Demo/Sub/Key" gives the section "Demo" and the key "Sub/Key".
			int pos = key.IndexOfAny(new char[] {'/', '\\'});
			if (pos < 0)
			{
				// No pad.
				section = "";
				return;
			}

			section = key.Substring(0, pos);
			key = key.Remove(0, pos + 1);
		}


	    /// <summary>
	    ///   Retrieves all values from an application settings section.</summary>
	    /// <param name="key">
	    ///   The name of the section from which to retrieve values. Cannot be <see langword="null"/>.</param>
	    /// <returns>
	    ///   A name value collection of all the values stored in the specified application settings section.</returns>
	    public  NameValueCollection ReadSection(string key)
		{
			var ret = new NameValueCollection();

			{
				// Looked up without creating it, so reading an absent section adds nothing and
				// returns an empty collection.
				NameValueCollection section = pSections.Get(key, false);

				if (section == null)
					return ret;

				foreach (string subKey in section.Keys)
					ret.Add(subKey, Convert.ToString(StringToObject(section.Get(subKey))));
			}

			return ret;
		}
		
		
		/// <summary>
		///   Retrieves a settings value from an application settings section after converting it from a string to an object.</summary>
		/// <param name="value">The string value that is to be converted.</param>
		/// <returns>An object populated from the data specified.</returns>
		///	<remarks>
		///		<para>This method uses the standard quoting (apostrophe) rules. A string enclosed in quotes will have those quotes removed when converted.</para>
		///	</remarks>
		protected static object StringToObject(string value)
		{
			if (value == null)
				return null;
			if (value == "")
				return value;
			// Quotes are removed only when the value both starts and ends with '"' and is longer
			// than one character; a lone '"' stays as it is.
			if (value[0] == '\"')
				if (value.EndsWith("\"") && value.Length > 1)
					return value.Substring(1, value.Length - 2);
				else
					return value;
			return value;
		}


		
		
		protected override object ReadObject(string key, object defaultValue)
		{
			string section;
			string keyArg = key;
			Split(out section, ref keyArg);
			
			NameValueCollection collection = pSections.Get(section, false);
			if (collection == null)
				return defaultValue;
			
			string value = collection.Get(keyArg);
			if (value != null)
				return StringToObject(value);

			return defaultValue;
		}


		
		/// <summary>
		///   Writes a string to the specified location in an application settings file.</summary>
		/// <param name="key">The concatenated groupName\itemKey text (delimited by a \ or /) identifying the item.</param>
		/// <param name="value">The string to write to the settings file.</param>
		public override void WriteString(string key, string value)
		{
			string section;
			string keyArg = key;
			Split(out section, ref keyArg);

			// May create the section, because it is looked up with canCreate set to !IsReadOnly; a
			// null result means the collection is read-only and the write is dropped.
			NameValueCollection collection = pSections.Get(section);
			if (collection == null)
				return;
			
			string oldValue = collection.Get(keyArg);
			if (value != oldValue)
			{
				// Values with a leading or trailing space are quoted so the trimming in LoadStream
				// does not strip the spaces.
				if (!string.IsNullOrEmpty(value))
					if ((value.StartsWith(" ") || value.EndsWith(" ")))
						value = "\"" + value + "\"";

				collection.Set(keyArg, value);
				Modified = true;
			}
		}
		
		
		
		/// <summary>Deletes a Key or Entire Group</summary>
		/// <param name="key">A key name will delete that key resulting in a blank value. A section name will delete that section.</param>
		public override void Delete(string key)
		{
			string section;
			string keyArg = key;
			Split(out section, ref keyArg);
			
			// This lookup can create the section, so deleting from an unknown section leaves an
			// empty one behind.
			NameValueCollection collection = pSections.Get(section);
			if (collection == null)
				return;
			
			// "Demo/" leaves an empty key, which clears every key in the section; the section
			// itself stays and is written as an empty header.
			if (string.IsNullOrEmpty(keyArg))
			{
				collection.Clear();
				Modified = true;
				return;
			}
			
			if (collection.Get(keyArg) != null)
			{
				collection.Remove(keyArg);
				Modified = true;
			}
		}
		
		
		
		
		/// <summary>
		/// Unsaved changes are written when the object is disposed; setting pSections to null makes
		/// a second Dispose do nothing.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && pSections != null)
			{
				// Runs only when disposing is true, never from a finalizer, because it touches the
				// file system.
				UpdateFile();

				pSections = null;
			}

			base.Dispose(disposing);
		}
	}
}
