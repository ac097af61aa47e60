/*
 * A disposable archive that is opened with a file mode and an access, exposes a Folder and a
 * ReadOnly switch, and maps names between the archive and temporary files.
 */
namespace System.IO.Compression
{
	public interface ICompressedFile : IDisposable
	{
		string Folder
		{
			get;
		}

		bool ReadOnly
		{
			get;
			set;
		}

		void Open(string ArchiveFile, FileMode mode, FileAccess access);

		string CompressedNameToTemporaryName(string fileName);
		string TemporaryNameToCompressedName(string fileName);
		string CreateFile(string fileName);
	}
}
