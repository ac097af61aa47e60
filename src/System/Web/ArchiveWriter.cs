/*
 * Writes a MIME multipart/related archive as text: a header naming the start part and a random
 * boundary, then one part per page, then the closing delimiter. Each page is written straight into
 * the shared output, so a page must be finished before the next CreatePage or AddPage call. Close
 * must come last.
 */
using System;
using System.IO;

namespace System.Web
{
	//for information on archive format see:
	//http://www.iana.org/assignments/media-types/multipart/related
	
	public class ArchiveWriter
	{
		/// <summary>
		/// Passes writes straight through to the archive output, but closing or disposing it only
		/// flushes, so finishing one page leaves the output open for the next.
		/// </summary>
		private class PageWriter : TextWriter
		{
			private TextWriter _output;
			
			public PageWriter(TextWriter output) : base()
			{
				_output = output;
			}
			
			public override void Close()
			{
				Flush();
			}
			
			protected override void Dispose(bool disposing)
			{
				if (disposing)
					Close();
			}
	
			public override void Flush()
			{
				_output.Flush();
			}
			
			public override void Write(char value)
			{
				_output.Write(value);
			}
			
			public override void Write(char[] buffer)
			{
				_output.Write(buffer);
			}
			
			public override void WriteLine(char[] buffer, int index, int count)
			{
				_output.WriteLine(buffer, index, count);
			}
			
			public override void WriteLine()
			{
				_output.WriteLine();
			}
			
			public override void WriteLine(string value)
			{
				_output.WriteLine(value);
			}

			public override System.Text.Encoding Encoding
			{
				get { return _output.Encoding; }
			}

			public override string NewLine
			{
				get { return _output.NewLine; }
			}	
		}
		
		private TextWriter _output;
		private bool _closeOutput;
		private int _idSeed;
		private string _boundary;
		private string _mainId;
		
		/// <summary>
		/// Base64 of the 16 Guid bytes, with '+', '/' and '=' removed, leaves at most 22 letters
		/// and digits, usable in the boundary and in the Content-Id.
		/// </summary>
		private string GenUid()
		{
			return 
				Convert.ToBase64String(Guid.NewGuid().ToByteArray()).
					Replace("+", "").
					Replace("=", "").
					Replace("/", "");
		}
		
		public ArchiveWriter(TextWriter output)
		{
			_output = output;
			_boundary = "----------" + GenUid();
			_mainId = String.Format("<archiveWriter.{0}@localhost>", GenUid());
			_output.WriteLine(String.Format("Content-Type: multipart/related; start=\"{0}\"; boundary={1}", _mainId, _boundary));
			_output.WriteLine("MIME-Version: 1.0");
		}
		
		/// <summary>
		/// The file writer belongs to this object, so Close closes it. A writer passed in by the
		/// caller is left open.
		/// </summary>
		public ArchiveWriter(string fileName) : this(new StreamWriter(fileName, false))
		{
			_closeOutput = true;
		}
		
		/// <summary>
		/// The counter is per archive. For example, the first call with ".png" returns "_item1.png"
		/// and the next returns "_item2.png".
		/// </summary>
		public string CreateID(string extension)
		{
			_idSeed++;
			return String.Format("_item{0}{1}", _idSeed, extension);
		}
		
		public void Close()
		{
			_output.WriteLine();
			_output.WriteLine();
			_output.WriteLine("--" + _boundary + "--");
			if (_closeOutput)
				_output.Close();
		}
		
		/// <summary>
		/// Writes the part delimiter and headers, ending with a blank line, so whatever the caller
		/// writes next becomes the body. Setting mainPage adds the Content-Id that the start
		/// parameter names.
		/// </summary>
		public TextWriter CreatePage(string mime, string name, bool mainPage)
		{
			TextWriter result = new PageWriter(_output);
			result.WriteLine();
			result.WriteLine("--" + _boundary);
			result.WriteLine(String.Format("Content-Disposition: inline; filename={0}", name));
			result.WriteLine(String.Format("Content-Type: {0}; name={1}", mime, name));
			if (mainPage)
				result.WriteLine(String.Format("Content-Id: {0}", _mainId));
			result.WriteLine(String.Format("Content-Location: file://temp/{0}", name));
			result.WriteLine("Content-Transfer-Encoding: 8bit");
			result.WriteLine();
			return result;
		}
		
		public TextWriter CreatePage(string name, bool mainPage)
		{
			return CreatePage("text/html", name, mainPage);
		}
		
		public TextWriter CreatePage(string name)
		{
			return CreatePage(name, false);
		}
		
		public void AddPage(string mime, string name, bool mainPage, string contents)
		{
			TextWriter writer = CreatePage(mime, name, mainPage);
			try
			{
				writer.WriteLine(contents);
			}
			finally
			{
				writer.Dispose();
			}
		}
				
		public void AddPage(string name, bool mainPage, string contents)
		{
			AddPage("text/html", name, mainPage, contents);
		}
		
		public void AddPage(string name, string contents)
		{
			AddPage(name, false, contents);
		}
	}
}
