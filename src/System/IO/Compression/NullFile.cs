/*
 * Implements ICompressedFile without any archive: the working folder itself is the content, and
 * names map onto it by plain path joins. Without a folder name, Open makes a fresh temporary
 * folder that it owns and deletes on Dispose or finalization. Given a folder, it uses that folder
 * in place and never deletes it. The mode and access arguments are not used.
 */
using System;
using System.IO;
using System.IO.Compression;
using ICSharpCode.SharpZipLib.Zip;

namespace System.IO.Compression
{
	public class NullFile : ICompressedFile
	{
        private bool pFolderOwned;
        private string pFolder;
        private bool pReadOnly;

        public string Folder { get { return pFolder; } }
        public bool ReadOnly { get { return pReadOnly; } set { pReadOnly = value; } }

        public NullFile()
        {
            Open(null, FileMode.Create, FileAccess.ReadWrite);
        }

        public NullFile(string folderName)
        {
            Open(folderName, FileMode.Open, FileAccess.Read);
        }

        public void Open(string ArchiveFile, FileMode mode, FileAccess access)
        {
            // A temporary folder owned from an earlier Open is deleted first.
            Dispose(true);
            if (String.IsNullOrEmpty(ArchiveFile))
            {
                pFolderOwned = true;
                // A unique temporary file name is reserved, the file is removed, and a directory
                // is created under the same name.
                pFolder = Path.GetTempFileName();
                File.Delete(pFolder);

                Directory.CreateDirectory(pFolder);
            }
            else
            { 
                pFolderOwned = false;
                pFolder = Path.GetFullPath(ArchiveFile);
            }
        }

        public string CompressedNameToTemporaryName(string fileName)
        {
            return Path.Combine(pFolder, fileName);
        }

        public string TemporaryNameToCompressedName(string fileName)
        {
            return PathBuilder.GetRelativePath(pFolder, fileName);
        }

        public string CreateFile(string fileName)
        {
            string tempFileName = CompressedNameToTemporaryName(fileName);

            Directory.CreateDirectory(Path.GetDirectoryName(tempFileName));
            // The file is created empty and its handle closed at once, so the caller gets back a
            // path rather than an open stream; missing parent folders are created first.
            File.Create(tempFileName).Dispose();
            return tempFileName;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (pFolder != null)
            {
                if (pFolderOwned)
                {
                    Directory.Delete(pFolder, true);
                }

                pFolder = null;
            }
        }

        ~NullFile()
        {
            Dispose(false);
        }
	}
}
