/*
 * Two sides of a file transfer: IFileFeeder lists files and supplies their write times, lengths,
 * input streams and chunking, while IFileWriter creates directories, accepts files and opens
 * output streams.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace System.IO.Compression
{
	public interface IFileWriter
	{
		void CreateDirectory(string folder);
		bool AddFile(string compressedName);
		Stream GetOutputStream(string file, long length);
		string CompressedNameToInternalName(string compressedName);
		void SetLastWriteTime(string file, DateTime stamp);
	}

	public interface IFileFeeder
	{
		string[] GetFiles();
		DateTime GetLastWriteTime(string file);
		long GetLength(string file);
		Stream GetInputStream(string file);
		string InternalNameToCompressedName(string file);
		long GetChunkSize(string file);
		/// <summary>
		/// Builds the name of a chunk from the file name, the chunk's offset and its length.
		/// </summary>
		string GetChunkName(string file, long offset, long length);
	}
}
