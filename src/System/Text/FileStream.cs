/*
 * Picks the text encoding of a file or stream. A byte order mark decides first, then an XML
 * declaration in the opening bytes, and otherwise the caller's default, with Encoding.Default used
 * when none is given. File overloads open the file with shared access just to probe it, and
 * CreateReader opens it again for a StreamReader with the chosen encoding.
 */
#region Using directives

using System;
using System.Text;
using System.IO;
using System.Xml;

#endregion

namespace System.Text
{
	public class FileStream
	{
		public static Encoding GetEncoding(string fileName)
		{
			return GetEncoding(fileName, null);
		}

		public static Encoding GetEncoding(string fileName, int defaultCodePage)
		{
			Encoding defaultEncoding;
			try
			{
				// A code page that Encoding.GetEncoding rejects falls back to Encoding.Default
				// instead of failing.
				defaultEncoding = Encoding.GetEncoding(defaultCodePage);
			}
			catch (Exception)
			{
				defaultEncoding = Encoding.Default;
			}
			return GetEncoding(fileName, defaultEncoding);
		}

		public static Encoding GetEncoding(Stream stream)
		{
			return GetEncoding(stream, null);
		}

		/// <summary>
		/// Uses an XmlReader to test whether stream is an xml stream. 
		/// Returns null if it is not, or if the encoding cannot be read.
		/// </summary>
		private static Encoding TryGetXmlEncoding(Stream stream)
		{
			long oldPosition = stream.Position;
			try
			{

				// Only read what we need for encoding
				byte[] block = new byte[200];
				// Up to 200 bytes are decoded as ASCII only to look for an XML declaration before
				// a reader is started.
				int count = stream.Read(block, 0, block.Length);
				stream.Position = oldPosition;

				// This first tests that the stream contents starts with 
				// <?xml optionally preceded by some characters.
				string s = Encoding.ASCII.GetString(block, 0, count);
				if (!s.Contains("<?xml"))
					return null;

				using (NonClosingXmlTextReader xml = new NonClosingXmlTextReader(stream))
				{
					// The reader starts from the restored position; moving to content reads past
					// the declaration, so the reader's Encoding reflects it.
					xml.MoveToContent();

					// Note that the encoding may be null
					return xml.Encoding;
				}
			}
			catch (Exception)
			{
				// Any parse failure means no encoding, leaving the caller with its default.
				return null;
			}
			finally
			{
				stream.Position = oldPosition;
			}
		}

		public static Encoding GetEncoding(Stream stream, Encoding defaultEncoding)
		{
			if (defaultEncoding == null)
				defaultEncoding = Encoding.Default;
			if (stream == null)
				return defaultEncoding;

			long startPosition = stream.Position;
			int bom0, bom1, bom2, bom3;
			try
			{
				// The mark is checked at the start of the stream whatever the current position,
				// and the finally block restores that position before the XML check.
				stream.Position = 0;
				try
				{
					bom0 = stream.ReadByte();
					bom1 = stream.ReadByte();
					bom2 = stream.ReadByte();
					bom3 = stream.ReadByte();

					// FF FE 00 00 is tested before FF FE, since the UTF-32 mark begins with the
					// UTF-16 one. Missing bytes read as -1, so a short stream matches only marks
					// it fully holds.
					if (bom0 == 0xFF && bom1 == 0xFE)
					{
						if (bom2 == 0x00 && bom3 == 0x00)
							return Encoding.UTF32;
						return Encoding.Unicode;
					}
					if (bom0 == 0xFE && bom1 == 0xFF)
						return Encoding.BigEndianUnicode;
					if (bom0 == 0xEF && bom1 == 0xBB && bom2 == 0xBF)
						return Encoding.UTF8;

				}
				catch (Exception)
				{
					return defaultEncoding;
				}
			}
			finally
			{
				stream.Position = startPosition;
			}

			Encoding result = TryGetXmlEncoding(stream);
			if (result != null)
				return result;

			return defaultEncoding;
		}

		#region Private classes

		private class NonClosingXmlTextReader : XmlTextReader
		{
			public NonClosingXmlTextReader(Stream stream)
				: base(stream)
			{
				// Only the declaration is wanted: a document type is skipped and nothing outside
				// the stream is loaded.
				DtdProcessing = DtdProcessing.Ignore;
				XmlResolver = null;
			}

			public override void Close()
			{
				// Leaves the base stream open
			}
		}

		private static Stream OpenReaderStream(string fileName)
		{
			// ReadWrite sharing lets a file that another process has open for writing still be
			// probed and read.
			return new System.IO.FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		}

		private class Reader : StreamReader
		{
			public Reader(Stream stream, Encoding encoding)
				: base(stream, encoding)
			{
			}
		}

		#endregion

		public static Encoding GetEncoding(string fileName, Encoding defaultEncoding)
		{
			if (defaultEncoding == null)
				defaultEncoding = Encoding.Default;
			if (!File.Exists(fileName))
				return defaultEncoding;

			Stream stream = OpenReaderStream(fileName);
			try
			{
				return GetEncoding(stream, defaultEncoding);
			}
			finally
			{
				stream.Close();
			}
		}

		/// <summary>
		/// The file is opened twice: once by GetEncoding, closed after probing, and once for the
		/// returned reader, which owns that second stream.
		/// </summary>
		public static TextReader CreateReader(string fileName, Encoding defaultEncoding)
		{
			return new Reader(
					OpenReaderStream(fileName),
					GetEncoding(fileName, defaultEncoding));
		}

		public static TextReader CreateReader(string fileName, int defaultCodePage)
		{
			return new Reader(
					OpenReaderStream(fileName),
					GetEncoding(fileName, defaultCodePage));
		}

		public static TextReader CreateReader(string fileName)
		{
			return CreateReader(fileName, null);
		}

		public static TextReader CreateReader(Stream stream)
		{
			// Detection restores the stream's position, so the reader starts where the caller left
			// the stream.
			return new Reader(
					stream,
					GetEncoding(stream));
		}

		public static TextReader CreateReader(Stream stream, Encoding defaultEncoding)
		{
			return new Reader(
					stream,
					GetEncoding(stream, defaultEncoding));
		}


	}
}
