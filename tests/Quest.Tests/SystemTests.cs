/*
 * Exercises file, stream, text and process helpers: zip archives with temporary working folders, a
 * persistent slot list, encoding detection, nested progress ranges, seeking on forward-only
 * streams, relative paths, wildcard filters, message boards, MIME archives, C# text tidying, bit
 * arrays and exporting tables through an ODBC data source. Tests that touch the disk work in a
 * fresh temporary folder from NewFolder, or a fresh temporary file, and delete it in finally. The
 * message board tests also remove the board folder under the common application data folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Web;
using Xunit;

namespace Quest.Tests
{
	public class SystemTests
	{
		static string NewFolder()
		{
			var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		[Fact]
		public void S1_ZipFileWorkingFolderRoundTripAndExtractCreate()
		{
			var folder = NewFolder();
			try
			{
				var archive = Path.Combine(folder, "data.zip");
				// CreateFile returns a path in the archive's working folder, and disposing the
				// ZipFile packs what was written there into the archive, keeping the sub folder.
				using (var zip = new ZipFile(archive))
				{
					File.WriteAllText(zip.CreateFile("Table.csv"), "a,b");
					File.WriteAllText(zip.CreateFile(Path.Combine("sub", "note.txt")), "hi");
				}
				Assert.True(ZipFile.IsValid(archive));

				string workFolder;
				// Opened read-only, the archive is unpacked into zip.Folder, and the folder is
				// gone once the ZipFile is disposed.
				using (var zip = new ZipFile(archive, FileMode.Open, FileAccess.Read))
				{
					workFolder = zip.Folder;
					Assert.Equal("a,b", File.ReadAllText(zip.CompressedNameToTemporaryName("Table.csv")));
					Assert.Equal("hi", File.ReadAllText(Path.Combine(workFolder, "sub", "note.txt")));
				}
				Assert.False(Directory.Exists(workFolder));

				var target = Path.Combine(folder, "out");
				Directory.CreateDirectory(target);
				File.WriteAllText(Path.Combine(target, "Table.csv"), "old");
				// Extract overwrites the existing Table.csv that holds "old".
				ZipFile.Extract(archive, target);
				Assert.Equal("hi", File.ReadAllText(Path.Combine(target, "sub", "note.txt")));
				Assert.Equal("a,b", File.ReadAllText(Path.Combine(target, "Table.csv")));

				var copy = Path.Combine(folder, "copy.zip");
				ZipFile.Create(copy, target);
				// NullFile provides a working folder and the same name mapping as ZipFile, here
				// filled by Extract from the archive made by Create.
				using (var zip = new NullFile())
				{
					ZipFile.Extract(copy, zip.Folder);
					Assert.Equal("a,b", File.ReadAllText(zip.CompressedNameToTemporaryName("Table.csv")));
				}
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void ZipFileRenamesCaseClashesAndSkipsEntriesOutsideTheFolder()
		{
			var folder = NewFolder();
			try
			{
				var archive = Path.Combine(folder, "data.zip");
				using (var zip = new ZipFile(archive))
				{
					File.WriteAllText(zip.CreateFile("Data.txt"), "upper");
					// A name that differs only in case gets the temporary name _$1.txt and maps
					// back to data.txt, so after reopening, both entries are kept.
					var clash = zip.CreateFile("data.txt");
					Assert.Equal("_$1.txt", Path.GetFileName(clash));
					Assert.Equal("data.txt", zip.TemporaryNameToCompressedName(clash));
					File.WriteAllText(clash, "lower");
				}
				using (var zip = new ZipFile(archive, FileMode.Open, FileAccess.Read))
					Assert.Equal("lower", File.ReadAllText(zip.CompressedNameToTemporaryName("data.txt")));

				var evil = Path.Combine(folder, "evil.zip");
				// The archive is written directly with SharpZipLib so it can hold an entry whose
				// name climbs out of the target with "..". Extract writes kept.txt and leaves
				// nothing outside the target.
				using (var output = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(File.Create(evil)))
				{
					output.PutNextEntry(new ICSharpCode.SharpZipLib.Zip.ZipEntry("../escaped.txt"));
					output.WriteByte(1);
					output.PutNextEntry(new ICSharpCode.SharpZipLib.Zip.ZipEntry("kept.txt"));
					output.WriteByte(2);
				}
				var target = Path.Combine(folder, "out");
				Directory.CreateDirectory(target);
				ZipFile.Extract(evil, target);
				Assert.True(File.Exists(Path.Combine(target, "kept.txt")));
				Assert.False(File.Exists(Path.Combine(folder, "escaped.txt")));
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void ZipFileKeepsTheOldArchiveWhenRepackingIsCancelledOrExtractionFails()
		{
			var folder = NewFolder();
			try
			{
				var archive = Path.Combine(folder, "data.zip");
				// A fixed seed gives the same 4000 random bytes on every run, so cutting the
				// archive in half below lands inside entry data.
				var data = new byte[4000];
				new Random(1).NextBytes(data);
				using (var zip = new ZipFile(archive))
					File.WriteAllText(zip.CreateFile("Table.csv"), Convert.ToBase64String(data));
				var before = File.ReadAllBytes(archive);

				var progress = new RecordingProgress();
				// This ZipFile reports repacking through progress. Once Step answers false,
				// Dispose throws OperationCanceledException, the archive bytes stay as before and
				// no temporary file is left beside it.
				var open = new ZipFile(progress, archive);
				progress.Cancel = true;
				Assert.Throws<OperationCanceledException>(() => open.Dispose());
				Assert.Equal(before, File.ReadAllBytes(archive));
				Assert.Single(Directory.GetFiles(folder));

				// An archive cut short fails to open instead of being repacked without its data.
				using (var stream = File.OpenWrite(archive))
					stream.SetLength(stream.Length / 2);
				Assert.Throws<FileNotFoundException>(() => new ZipFile(archive));
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void PersistentListReusesFreedSlotsAndPostponesRemovalWhileWalked()
		{
			var file = Path.GetTempFileName();
			// GetTempFileName creates the file; deleting it leaves a fresh path, so the list
			// starts empty.
			File.Delete(file);
			try
			{
				var list = new PersistentList(file, 16);
				uint one = list.Add("one"), two = list.Add("two"), three = list.Add("three");
				// With 16 as the size argument, "three" is accepted but a 10-character string is
				// not.
				Assert.Throws<ArgumentOutOfRangeException>(() => list.Add("nine chars"));

				var walk = list.GetEnumerator();
				Assert.True(walk.MoveNext());
				// While an enumerator is open, Remove still answers true once and false for a slot
				// already removed, and the data reads as null at once. The walk goes on and yields
				// three, skipping the removed slots.
				Assert.True(list.Remove(one));
				Assert.True(list.Remove(two));
				Assert.False(list.Remove(two));
				Assert.Null(list.GetDataAsString(one));
				Assert.True(walk.MoveNext());
				Assert.Equal(three, walk.Current);
				walk.Dispose();

				// After the walk is disposed, freed slots are reused, the last freed first: "four"
				// takes two's slot and the byte data takes one's.
				Assert.Equal(two, list.Add("four"));
				Assert.Equal(one, list.Add(new byte[] { 5 }));
				Assert.Equal(new[] { three, two, one }, new List<uint>(list).ToArray());
				// A second list on the same file reads "four", so the data is on disk. Data added
				// as bytes does not read back as a string.
				Assert.Equal("four", new PersistentList(file, 16).GetDataAsString(two));
				Assert.Null(list.GetDataAsString(one));
				// Opening the same file with a different size argument makes reading throw
				// NotSupportedException.
				Assert.Throws<NotSupportedException>(() => new PersistentList(file, 1040).GetDataAsString(one));
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void S4_FileStreamDetectsEncoding()
		{
			var folder = NewFolder();
			try
			{
				var unicode = Path.Combine(folder, "u.txt");
				File.WriteAllText(unicode, "Grüße", Encoding.Unicode);
				// Text written as UTF-16 carries a byte-order mark, which is what identifies
				// Encoding.Unicode.
				Assert.Equal(Encoding.Unicode, System.Text.FileStream.GetEncoding(unicode));
				using (var reader = System.Text.FileStream.CreateReader(unicode))
					Assert.Equal("Grüße", reader.ReadToEnd());

				var xml = Path.Combine(folder, "x.xml");
				File.WriteAllText(xml, "<?xml version=\"1.0\" encoding=\"iso-8859-1\"?><a>\u00e9</a>", Encoding.GetEncoding(28591));
				// The encoding named in the XML declaration (28591) wins over the fallback code
				// page 1252.
				Assert.Equal(28591, System.Text.FileStream.GetEncoding(xml, 1252).CodePage);

				var plain = Path.Combine(folder, "p.txt");
				File.WriteAllBytes(plain, new byte[] { 0x41, 0xe9 });
				// Without a byte-order mark or a declaration the fallback 1252 is used, and in it
				// byte 0xe9 decodes to é.
				Assert.Equal(1252, System.Text.FileStream.GetEncoding(plain, 1252).CodePage);
				using (var reader = System.Text.FileStream.CreateReader(plain, 1252))
					Assert.Equal("A\u00e9", reader.ReadToEnd());
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}

		/// <summary>Records what a progress passes on; Step answers false once Cancel is set.</summary>
		class RecordingProgress : AbstractProgress
		{
			/// <summary>
			/// Calls keeps every call in order, so the test can compare the whole sequence.
			/// </summary>
			public List<string> Calls = new List<string>();
			public bool Cancel;
			public override void Open(ulong min, ulong max) { Calls.Add("open " + min + ".." + max); }
			public override void Write(string message) { Calls.Add(message); }
			public override bool Step(ulong value) { Calls.Add("step " + value); return !Cancel; }
			public override void Close() { Calls.Add("close"); }
		}

		[Fact]
		public void S5_ProgressPassesStepsIntoParentRange()
		{
			var parent = new RecordingProgress();
			// The range 40..60 is split by weight: two children of 100 each get 40..50 and 50..60.
			var sliced = new SlicedProgress(parent, 40, 60);
			var first = sliced.Add(100);
			var second = sliced.Add(100);

			first.Open(0, 10);
			// First maps 0..10 onto 40..50, so step 5 becomes 40 + 5 / 10 × 10 = 45, and closing
			// moves it to 50.
			Assert.True(first.Step(5));
			first.Close();
			second.Open(0, 5);
			second.Write("half");
			// Second maps 0..5 onto 50..60, so step 2 becomes 54 and step 4 becomes 58. Its close
			// gives 60, and the parent is closed only then.
			Assert.True(second.Step(2));
			parent.Cancel = true;
			// A false answer from the parent's Step reaches the child as false.
			Assert.False(second.Step(4));
			second.Close();

			Assert.Equal(new[] { "open 40..60", "step 45", "step 50", "half", "step 54", "step 58", "step 60", "close" }, parent.Calls.ToArray());
		}

		[Fact]
		public void S6_EnvironmentHelperAnswersMono()
		{
			Assert.True(EnvironmentHelper.EnvironmentSupports(EnvironmentFeature.MonoNetFramework));
			Assert.False(EnvironmentHelper.EnvironmentSupports(EnvironmentFeature.MicrosoftNetFramework));
			// A combination of features is supported only when every flag in it is.
			Assert.False(EnvironmentHelper.EnvironmentSupports(EnvironmentFeature.MonoNetFramework | EnvironmentFeature.WindowsNativeLibraries));
		}

		[Fact]
		public void S7_SeekableInputStreamSeeksBackOverForwardOnlyStream()
		{
			var data = new byte[3000];
			// Taking i % 251 gives bytes that vary and do not repeat in step with typical buffer
			// sizes.
			for (int i = 0; i < data.Length; i++)
				data[i] = (byte)(i % 251);
			var packed = new MemoryStream();
			using (var gzip = new GZipStream(packed, CompressionMode.Compress, true))
				gzip.Write(data, 0, data.Length);
			// The creator opens a new decompressing stream, which is how a seek backwards can
			// start again from the beginning.
			SeekableInputStream.StreamCreator open = () => new GZipStream(new MemoryStream(packed.ToArray()), CompressionMode.Decompress);

			using (var stream = new SeekableInputStream(open(), open, data.Length))
			{
				var buffer = new byte[4];
				// A read at 2500 fills bytes 2500..2503, so buffer[3] holds data[2503]. Seeking
				// -3000 from the end of 3000 bytes gives 0, and after one byte is read, +1499
				// lands on 1500.
				stream.Position = 2500;
				Assert.Equal(4, stream.Read(buffer, 0, 4));
				Assert.Equal(data[2503], buffer[3]);
				stream.Seek(-3000, SeekOrigin.End);
				Assert.Equal(0, stream.ReadByte());
				stream.Seek(1499, SeekOrigin.Current);
				Assert.Equal(data[1500], stream.ReadByte());
				// A seek past the stated length throws ArgumentException.
				Assert.Throws<ArgumentException>(() => stream.Seek(1, SeekOrigin.End));
			}

			// A base stream that ends before the given length stops a forward seek at its end.
			using (var stream = new SeekableInputStream(new MemoryStream(data, 0, 10), null, 20))
			{
				// The seek runs on a task with a ten-second limit, so a seek that never returns
				// fails the test instead of blocking it.
				var seek = System.Threading.Tasks.Task.Run(() => stream.Seek(15, SeekOrigin.Begin));
				Assert.True(seek.Wait(10000));
				Assert.Equal(10, seek.Result);
			}
		}

		[Fact]
		public void S8_PathBuilderGetsRelativePath()
		{
			var root = Path.GetTempPath();
			// From a/b/c to a/x/y.txt the path goes up two levels to a and then down x/y.txt.
			Assert.Equal(Path.Combine("..", "..", "x", "y.txt"), PathBuilder.GetRelativePath(Path.Combine(root, "a", "b", "c"), Path.Combine(root, "a", "x", "y.txt")));
			// Folder names compare without regard to case here, so "a" and "A" match and only "c"
			// is left.
			Assert.Equal("c", PathBuilder.GetRelativePath(Path.Combine(root, "a"), Path.Combine(root, "A", "c")));
			Assert.Equal(Path.Combine("a", "c"), PathBuilder.GetRelativePath(root, Path.Combine(root, "a", "c")));
		}

		[Fact]
		public void S9_FiltersMatchWildcards()
		{
			// Patterns are split at ';' or ',' with spaces allowed. A '-' pattern rejects, so
			// secret.txt fails even though it matches *.txt. read?? needs exactly two more
			// characters, as in readme.
			var filter = new StringFilter("*.txt; -secret*, +read??", false);
			Assert.True(filter.Accepts("Notes.TXT"));
			Assert.True(filter.Accepts("readme"));
			Assert.False(filter.Accepts("secret.txt"));
			Assert.False(filter.Accepts("a.doc"));

			var files = new PlainFileFilter("*.*");
			// "*.*" accepts everything, including a name without a dot such as README.
			Assert.True(files.AcceptsAll());
			Assert.True(files.Accepts("/tmp/README"));

			var both = new FileFilter("/data/*;*.cs");
			Assert.True(both.Accepts("/data/src/a.CS"));
			Assert.False(both.Accepts("/other/a.cs"));
			Assert.False(both.Accepts("/data/a.txt"));
			Assert.False(both.AcceptsAll());
		}

		[Fact]
		public void S10_MessageBoardPassesMessagesBetweenBoards()
		{
			var id = Guid.NewGuid();
			try
			{
				using (var sender = new MessageBoard(id))
				using (var receiver = new MessageBoard(id))
				{
					sender.Send(receiver.Signature, "open", "data.zip\nline 2");
					sender.Send(null, "hello", "all");
					// A board does not receive its own messages, not even one sent to everyone.
					Assert.Null(sender.Receive());

					// Messages come in the order sent, and the body keeps its newline.
					using (var message = receiver.Receive())
					{
						Assert.Equal(sender.Signature, message.From);
						Assert.Equal("open", message.Subject);
						Assert.Equal("data.zip\nline 2", message.Body);
					}
					using (var message = receiver.Receive())
						Assert.Equal(MessageBoard.ToEveryone, message.To);
					Assert.Null(receiver.Receive());

					// The same id written with braces and dashes joins the board instead of clearing it.
					using (var late = new MessageBoard(id.ToString("B")))
					using (var message = late.Receive())
						Assert.Equal("hello", message?.Subject);
				}
			}
			finally
			{
				// The board keeps its files in a folder named by the id without dashes or braces.
				Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "System.Threading.MessageBoard", id.ToString("N")), true);
			}
		}

		[Fact]
		public void MessageBoardTakesTurnsBetweenThreads()
		{
			var id = Guid.NewGuid();
			try
			{
				using (var board = new MessageBoard(id))
				{
					Exception error = null;
					// Each thread records an exception in error, because an exception on another
					// thread would not fail the test. Background threads let the process end if
					// one of them hangs.
					ThreadStart send = () =>
					{
						try
						{
							for (int i = 0; i < 50; i++)
								board.Send(null, "n", "x");
						}
						catch (Exception e)
						{
							error = e;
						}
					};
					var first = new Thread(send) { IsBackground = true };
					var second = new Thread(send) { IsBackground = true };
					first.Start();
					second.Start();
					Assert.True(first.Join(30000) && second.Join(30000));
					Assert.Null(error);
				}
			}
			finally
			{
				Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "System.Threading.MessageBoard", id.ToString("N")), true);
			}
		}

		[Fact]
		public void S11_ArchiveWriterHoldsEachPageWithItsMimeType()
		{
			var output = new StringWriter();
			var archive = new ArchiveWriter(output);
			// The first page is written as text/html, with its name, straight from the given
			// string.
			archive.AddPage("index.html", true, "<img src=\"_item1.png\">");
			// CreateID gives _item1.svg here, which matches the reference in the first page.
			var page = archive.CreatePage("image/svg+xml", archive.CreateID(".svg"), false);
			foreach (char c in "<svg/>")
				page.Write(c);
			page.Close();
			// Closing the archive writes the final boundary, so the text ends with "--" and a
			// newline.
			archive.Close();

			var text = output.ToString();
			Assert.Contains("Content-Type: text/html; name=index.html", text);
			Assert.Contains("<img src=\"_item1.png\">", text);
			Assert.Contains("Content-Type: image/svg+xml; name=_item1.svg", text);
			Assert.Contains("<svg/>", text);
			Assert.EndsWith("--" + Environment.NewLine, text);
		}

		[Fact]
		public void S12_CSharpTextWriterWritesTidiedCodeWithTabs()
		{
			var file = Path.GetTempFileName();
			try
			{
				var writer = new CSharpTextWriter(file);
				// Four-space indents become tabs. Blank lines after "{", between the fields,
				// inside the method and before "}" are dropped, and the two blank lines before the
				// method become one.
				foreach (var line in new[] { "class A", "{", "", "    public int x;", "", "    public int y;", "", "", "    void F()",
					"    {", "        int a = 1;", "", "        int b = 2;", "", "    }", "}" })
					writer.WriteLine(line);
				writer.Close();

				Assert.Equal(new[] { "class A", "{", "\tpublic int x;", "\tpublic int y;", "", "\tvoid F()",
					"\t{", "\t\tint a = 1;", "\t\tint b = 2;", "\t}", "}" }, File.ReadAllLines(file));
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void S13_ProcessIconAndBitArrays()
		{
			var process = new Process();
			process.StartInfo.FileName = "sh";
			process.StartInfo.Arguments = "-c \"echo oops >&2\"";
			// The shell writes "oops" to standard error, and RunWithErrorOutput returns that text.
			Assert.Equal("oops\n", ProcessHelper.RunWithErrorOutput(process));

			using (var bitmap = IconHelper.GetBitmap(SystemIcons.Application))
			{
				Assert.Equal(SystemIcons.Application.Size, bitmap.Size);
				bool drawn = false;
				for (int x = 0; x < bitmap.Width; x++)
					for (int y = 0; y < bitmap.Height; y++)
						drawn |= bitmap.GetPixel(x, y).A != 0;
				// At least one pixel must be non-transparent, so the icon was actually drawn.
				Assert.True(drawn);
			}

			var values = new MultiBitArray(4, 5);
			values[0] = 5;
			values[1] = 2;
			values[3] = 7;
			// Entries that were never set read 0, and the values 5, 2 and 7 read back unchanged.
			Assert.Equal(new[] { 5, 2, 0, 7 }, new[] { values[0], values[1], values[2], values[3] });
			var flags = new NullableBitArray(3);
			flags[0] = true;
			flags[2] = false;
			// A NullableBitArray keeps three states, so an unset entry reads null and differs from
			// one set to false.
			Assert.Equal(new bool?[] { true, null, false }, new[] { flags[0], flags[1], flags[2] });
		}

		[Fact]
		public void S14_XlsSavesAndLoadsThroughOdbcDsn()
		{
			var folder = NewFolder();
			try
			{
				var dsn = Path.Combine(folder, "export.dsn");
				// The data source file names the driver and a database file inside the temporary
				// folder.
				File.WriteAllText(dsn, "[ODBC]\nDRIVER=SQLite3\nDatabase=" + Path.Combine(folder, "export.db") + "\n");
				var table = new DataTable("People");
				table.Columns.Add("Name", typeof(string));
				table.Columns.Add("Age", typeof(int));
				table.Columns.Add("Height", typeof(double));
				table.Columns.Add("Born", typeof(DateTime));
				table.Columns.Add("Pay", typeof(decimal));
				table.Columns.Add("Staff", typeof(bool));
				table.Columns.Add("Phone", typeof(long));
				// Clone is taken before any rows are added, so schema holds only the columns.
				var schema = table.Clone();
				table.Rows.Add("Ann", 31, 1.68, new DateTime(1990, 5, 17), 2500.5m, true, 4930123456L);
				// The second row gives only three values, so its remaining columns stay DBNull;
				// Age is passed as DBNull explicitly.
				table.Rows.Add("Bob", DBNull.Value, 1.5);
				Xls.SaveTable(table, dsn);

				var loaded = Xls.LoadTable(dsn, "People");
				Assert.Equal(2, loaded.Rows.Count);
				Assert.Equal("Ann", loaded.Rows[0]["Name"]);
				// The numeric checks go through Convert, so they compare values whatever boxed
				// type the driver returns.
				Assert.Equal(31, Convert.ToInt32(loaded.Rows[0]["Age"]));
				Assert.Equal(1.68, Convert.ToDouble(loaded.Rows[0]["Height"]));
				Assert.Equal(DBNull.Value, loaded.Rows[1]["Age"]);
				Assert.Equal(new DateTime(1990, 5, 17), loaded.Rows[0]["Born"]);
				Assert.Equal(2500.5m, Convert.ToDecimal(loaded.Rows[0]["Pay"]));
				Assert.Equal(true, loaded.Rows[0]["Staff"]);
				Assert.Equal(4930123456L, Convert.ToInt64(loaded.Rows[0]["Phone"]));

				// Rows from a reader, with a table that holds only the columns
				schema.TableName = "Copy";
				// This overload takes its rows from a data reader and its columns from the empty
				// table, and writes them under the name "Copy".
				Xls.SaveTable(schema, table.CreateDataReader(), dsn, null);
				Assert.Equal("Ann", Xls.LoadTable(dsn, "Copy").Rows[0]["Name"]);
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}
	}
}
