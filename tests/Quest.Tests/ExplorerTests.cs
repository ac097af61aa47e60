/*
 * Tests the Explorer engine: native folders and zip archives mounted as a drive letter, both read
 * through a Reader. Each test builds its own files in a unique temporary folder, which is removed
 * on Dispose. Zip archives are written by the Zip helper with a fixed entry time, then listed,
 * opened, seeked, decoded and copied. The path and sort helpers in Tools are tested as well.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Explorer.Engine;
using Explorer.Model;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace Quest.Tests
{
	// Explorer paths use "\"; under Mono the tests run with MONO_IOMAP=all, like the program.
	public class ExplorerTests : IDisposable
	{
		readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		/// <summary>
		/// The seconds are even because zip entries store times to two seconds; this lets E6
		/// compare the copied file's time exactly.
		/// </summary>
		readonly DateTime _time = new DateTime(2020, 5, 6, 7, 8, 10);

		public ExplorerTests() { Directory.CreateDirectory(_dir); }

		public void Dispose() { Directory.Delete(_dir, true); }

		/// <summary>
		/// An entry with null data is written with no content, as the folder entry "empty/" needs;
		/// each archive gets a unique name.
		/// </summary>
		string Zip(params (string Name, byte[] Data)[] entries)
		{
			var path = Path.Combine(_dir, Guid.NewGuid() + ".zip");
			using (var zip = new ZipOutputStream(File.Create(path)))
				foreach (var e in entries)
				{
					zip.PutNextEntry(new ZipEntry(e.Name) { DateTime = _time });
					if (e.Data != null)
						zip.Write(e.Data, 0, e.Data.Length);
				}
			return path;
		}

		static byte[] Text(string s) { return Encoding.UTF8.GetBytes(s); }

		static Reader Mount(IFileSystem fs) { return new Reader { FileSystem = fs }; }

		/// <summary>
		/// Records the progress calls a copy makes; Step returns true so the copy goes on.
		/// </summary>
		class Steps : NullProgress
		{
			public ulong Max;
			public List<ulong> Log = new List<ulong>();
			public bool Closed;
			public override void Open(ulong min, ulong max) { Max = max; }
			public override bool Step(ulong value) { Log.Add(value); return true; }
			public override void Close() { Closed = true; }
		}

		[Fact]
		public void E1_NativeFolderListsSubfolderAndFileWithKindAndSize()
		{
			Directory.CreateDirectory(Path.Combine(_dir, "sub"));
			File.WriteAllText(Path.Combine(_dir, "f.txt"), "12345");
			var list = new NativeFileSystem().CreateList(_dir);
			// The listing starts with the up-folder entry, which has an empty name, then lists
			// folders before files.
			Assert.Equal(new[] { "UpFolder ", "Folder sub", "File f.txt" }, list.Select(e => e.Kind + " " + e.Name));
			Assert.Equal(5, list[2].Size);
			Assert.Equal("12345", File.ReadAllText(list[2].FullName));
			// An empty path lists the drives or roots; every one is a folder, and the first must
			// list at least one folder.
			var drives = new NativeFileSystem().CreateList("");
			Assert.All(drives, e => Assert.Equal(EntryKind.Folder, e.Kind));
			Assert.Contains(new NativeFileSystem().CreateList(drives[0].FullName), e => e.Kind == EntryKind.Folder);
		}

		[Fact]
		public void E2_ZipListsFoldersAndFilesAsDrive()
		{
			var reader = Mount(new ZipFileSystem('Z', Zip(("sub/b.txt", Text("b")), ("a.txt", Text("a")))));
			// Member paths written with "/" come back under the drive letter with backslashes.
			Assert.Equal(new[] { @"Z:\a.txt" }, reader.GetFiles(@"Z:\"));
			Assert.Equal(new[] { @"Z:\sub" }, reader.GetDirectories(@"Z:\"));
			Assert.Equal(new[] { @"Z:\sub\b.txt" }, reader.GetFiles(@"Z:\sub"));
		}

		[Fact]
		public void E3_ReaderTellsFilesFromFoldersAndListsThem()
		{
			var file = Path.Combine(_dir, "f.txt");
			File.WriteAllText(file, "abc");
			Directory.CreateDirectory(Path.Combine(_dir, "sub"));
			var reader = Mount(new NativeFileSystem());
			Assert.True(reader.FileExists(file));
			Assert.False(reader.DirectoryExists(file));
			Assert.Equal(3, reader.GetFileInfo(file).Size);
			Assert.True(reader.DirectoryExists(Path.Combine(_dir, "sub")));
			Assert.False(reader.FileExists(file + "x"));
			Assert.Equal(new[] { "f.txt" }, reader.GetFiles(_dir).Select(Path.GetFileName));
			Assert.Equal(new[] { "sub" }, reader.GetDirectories(_dir).Select(Path.GetFileName));
		}

		[Fact]
		public void E4_ZipMemberSeeksBackAndReadsAgain()
		{
			// Values repeat every 251 bytes, so data[5000] is 231 and data[10] is 10; the two
			// reads can tell the positions apart after seeking back inside a compressed member.
			var data = Enumerable.Range(0, 10000).Select(i => (byte)(i % 251)).ToArray();
			var reader = Mount(new ZipFileSystem('Z', Zip(("d/data.bin", data))));
			using (var s = reader.OpenFile(@"Z:\d\data.bin", FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				Assert.Equal(10000, s.Length);
				s.Position = 5000;
				Assert.Equal(data[5000], s.ReadByte());
				s.Seek(10, SeekOrigin.Begin);
				Assert.Equal(data[10], s.ReadByte());
			}
		}

		[Fact]
		public void E5_TextReaderDecodesUtf16()
		{
			var text = "Grüße, мир";
			// UTF-16 LE bytes preceded by their byte order mark; the reader must use the mark to
			// decode.
			var bytes = Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(text)).ToArray();
			var reader = Mount(new ZipFileSystem('Z', Zip(("u.txt", bytes))));
			using (var r = reader.CreateTextReader(@"Z:\u.txt"))
				Assert.Equal(text, r.ReadToEnd());
		}

		[Fact]
		public void E6_CopyOutOfZipStepsAndKeepsTime()
		{
			// The copy must create the missing "out" folder and take the entry's time. Progress
			// runs up to the full length of 10000 over more than one step and is then closed.
			var data = Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray();
			var reader = Mount(new ZipFileSystem('Z', Zip(("d/c.bin", data))));
			var target = Path.Combine(_dir, "out", "c.bin");
			var steps = new Steps();
			reader.CopyFile(@"Z:\d\c.bin", target, steps);
			Assert.Equal(data, File.ReadAllBytes(target));
			Assert.Equal(_time, File.GetLastWriteTime(target));
			Assert.Equal(10000UL, steps.Max);
			Assert.True(steps.Log.Count > 1);
			Assert.Equal(10000UL, steps.Log.Last());
			Assert.True(steps.Closed);
		}

		[Fact]
		public void E7_NativeFileOrZipMember()
		{
			var zip = Zip(("d/e.txt", Text("e")));
			var native = Mount(new NativeFileSystem());
			var zipped = Mount(new ZipFileSystem('Z', zip));
			Assert.True(native.IsFileNative(zip));
			Assert.False(zipped.IsFileNative(@"Z:\d\e.txt"));
			string container, path;
			// A zip member gives its archive as container and its entry name with "/" as path; a
			// native file gives a null container and its path unchanged.
			zipped.GetContainerInfo(@"Z:\d\e.txt", out container, out path);
			Assert.Equal(zip, container);
			Assert.Equal("d/e.txt", path);
			native.GetContainerInfo(zip, out container, out path);
			Assert.Null(container);
			Assert.Equal(zip, path);
		}

		[Fact]
		public void E8_ToolsSortAndSplit()
		{
			var list = new List<Entry> {
				new Entry { Kind = EntryKind.File, Name = "b", LastWriteTime = new DateTime(2020, 1, 1) },
				new Entry { Kind = EntryKind.File, Name = "c" },
				new Entry { Kind = EntryKind.File, Name = "A", LastWriteTime = new DateTime(2021, 1, 1) },
				new Entry { Kind = EntryKind.Folder, Name = "z" },
				new Entry { Kind = EntryKind.UpFolder } };
			// The up folder comes first, then folders, then files by name ignoring case, so "A"
			// comes before "b".
			list.Sort(Tools.NameCompare);
			Assert.Equal(new[] { "", "z", "A", "b", "c" }, list.Select(e => e.Name));
			list.Reverse();
			// After reversing, the date sort restores the same order: newest file first, with A
			// (2021) before b (2020) before c, which has no date.
			list.Sort(Tools.DateCompare);
			Assert.Equal(new[] { "", "z", "A", "b", "c" }, list.Select(e => e.Name));
			string path, name;
			Tools.Split(@"C:\a\b.txt", out path, out name);
			Assert.Equal(new[] { @"C:\a\", "b.txt" }, new[] { path, name });
			// A root has an empty path and is itself the name; elsewhere the path keeps its
			// trailing backslash.
			Tools.Split(@"C:\", out path, out name);
			Assert.Equal(new[] { "", @"C:\" }, new[] { path, name });
			Assert.Equal(@"C:\a", Tools.FolderNameToFileName(@"C:\a\"));
			Assert.Equal(@"C:\", Tools.FolderNameToFileName(@"C:\"));
			Assert.Equal(@"C:\a\", Tools.FileNameToFolderName(@"C:\a"));
			Assert.True(Tools.IsAbsolutePath(@"\a") && Tools.IsAbsolutePath(@"C:\a") && !Tools.IsAbsolutePath(@"a\b"));
		}

		[Fact]
		public void ZipIndexMakesImplicitFoldersKeepsEmptyOnesAndSortsFiles()
		{
			// x and x/y exist only as parts of a member path and must still be listed as folders;
			// "empty/" is kept and the leading "/" of "/a.txt" is dropped. Files come back sorted
			// although b.txt was added first.
			var reader = Mount(new ZipFileSystem('Z', Zip(("x/y/z.txt", Text("z")), ("empty/", null), ("b.txt", Text("b")), ("/a.txt", Text("a")))));
			Assert.Equal(new[] { @"Z:\a.txt", @"Z:\b.txt" }, reader.GetFiles(@"Z:\"));
			Assert.Equal(new[] { @"Z:\empty", @"Z:\x" }, reader.GetDirectories(@"Z:\"));
			// The folder is found although it was asked for as "X"; the result keeps the asked
			// prefix.
			Assert.Equal(new[] { @"Z:\X\y" }, reader.GetDirectories(@"Z:\X\"));
			Assert.True(reader.FileExists(@"Z:\x\y\z.txt"));
			Assert.True(reader.DirectoryExists(@"Z:\empty"));
			Assert.False(reader.FileExists(@"Z:\x\y"));
		}

		[Fact]
		public void ReassigningDropsCacheWhileSharedSystemStaysOpen()
		{
			var a = new ZipFileSystem('Z', Zip(("a.txt", Text("a"))));
			var r1 = Mount(a);
			var r2 = Mount(a);
			Assert.Equal(new[] { @"Z:\a.txt" }, r1.GetFiles(@"Z:\"));
			// Giving r1 a new system drops its cached listing, while r2 can still read from the
			// first system.
			r1.FileSystem = new ZipFileSystem('Z', Zip(("b.txt", Text("b"))));
			Assert.Equal(new[] { @"Z:\b.txt" }, r1.GetFiles(@"Z:\"));
			using (var s = r2.OpenFile(@"Z:\a.txt", FileMode.Open, FileAccess.Read, FileShare.Read))
				Assert.Equal('a', s.ReadByte());
		}

		[Fact]
		public void MissingArchiveOrFileSystemShowsNothing()
		{
			// A missing archive behaves like an empty drive, and so does a reader with no file
			// system; opening a file throws FileNotFoundException in both cases.
			var reader = Mount(new ZipFileSystem('Z', Path.Combine(_dir, "missing.zip")));
			Assert.Empty(reader.GetFiles(@"Z:\"));
			Assert.Empty(reader.GetDirectories(@"Z:\"));
			Assert.Throws<FileNotFoundException>(() => reader.OpenFile(@"Z:\a.txt", FileMode.Open, FileAccess.Read, FileShare.Read));
			reader.FileSystem = null;
			Assert.False(reader.FileExists(@"Z:\a.txt"));
			Assert.Empty(reader.GetFiles(@"Z:\"));
			Assert.Throws<FileNotFoundException>(() => reader.CreateTextReader(@"Z:\a.txt"));
		}
	}
}
