/*
 * Edits a zip archive through a temporary folder: Open extracts every entry into a fresh temp
 * directory, callers work on plain files there, and Close rebuilds the whole archive from that
 * folder unless the instance is read-only, then deletes the folder. On a case-insensitive file
 * system, two entries whose names differ only in case would collide, so the later one is stored
 * under a generated name and a per-directory table maps it back during the rebuild. Static Extract
 * and Create overloads run the same loops against an IFileWriter or IFileFeeder, reporting to an
 * optional IProgress that can cancel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;

namespace System.IO.Compression
{
    public class ZipFile : ICompressedFile
    {
        /// <summary>
        /// Used by MakeSureFileIsValid to reject existing files that are not zip archives before
        /// extraction. A file shorter than four bytes fails, because ReadByte returns -1 past the
        /// end.
        /// </summary>
        public static bool IsValid(string fileName)
        {
            try
            {
                // Reads only the first four bytes: the local file header signature that starts a
                // zip archive, or the end of central directory signature that starts an empty one;
                // any read or open error means not valid.
                Stream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                try
                {
                    int b1 = stream.ReadByte();
                    int b2 = stream.ReadByte();
                    int b3 = stream.ReadByte();
                    int b4 = stream.ReadByte();

                    if ((b1 == 0x50) && (b2 == 0x4b) && (((b3 == 0x03) && (b4 == 0x04)) || ((b3 == 0x05) && (b4 == 0x06))))
                    {
                        return true;
                    }
                }
                finally
                {
                    stream.Close();
                }
            }
            catch (Exception)
            {

            }
            return false;
        }

        /// <summary>
        /// Prefix of the generated names given to clashing entries, such as _$1.txt; CreateFile
        /// checks it to tell a name that is already a generated one.
        /// </summary>
        private const string TemporaryPrefix = "_$";
        /// <summary>
        /// Progress sink for the extraction in Open and the rebuild in Close; it stays null for the
        /// constructors that take none.
        /// </summary>
        private IProgress _observer;

        public IProgress Observer { get { return _observer; } }

        /// <summary>
        /// OpenOrCreate with read-write access: an existing archive is extracted, and a missing one
        /// leaves an empty folder that Close writes out as a new archive.
        /// </summary>
        public ZipFile(IProgress observer, string ArchiveFile)
        {
            _observer = observer;
            Open(ArchiveFile, FileMode.OpenOrCreate, FileAccess.ReadWrite);
        }

        public ZipFile(IProgress observer, string ArchiveFile, FileMode mode, FileAccess access)
        {
            _observer = observer;
            Open(ArchiveFile, mode, access);
        }

        /// <summary>
        /// Used only by Attach and the static folder Extract, which set the fields themselves
        /// without extracting anything.
        /// </summary>
        private ZipFile()
        {
        }

        /// <summary>
        /// Binds an existing folder to an archive path without extracting. ReadOnly is left false,
        /// so disposing the result writes the folder's files into ArchiveFile and then deletes the
        /// folder; call Detach first to keep both untouched.
        /// </summary>
        public static ZipFile Attach(IProgress observer, string ArchiveFile, string folder)
        {
            ZipFile result = new ZipFile();
            result.pFolder = folder;
            result.pArchiveFile = ArchiveFile;
            result._observer = observer;
            return result;
        }

        public ZipFile(string ArchiveFile)
        {
            Open(ArchiveFile, FileMode.OpenOrCreate, FileAccess.ReadWrite);
        }

        public ZipFile(string ArchiveFile, FileMode mode, FileAccess access)
        {
            Open(ArchiveFile, mode, access);
        }

        /// <summary>
        /// Absolute path of the working folder. It is null once the instance is closed or detached,
        /// which is how Dispose knows there is nothing left to do.
        /// </summary>
        private string pFolder;
        public string Folder { get { return pFolder; } }

        private bool pReadOnly;
        /// <summary>
        /// Set from the access passed to Open. A read-only instance never rewrites the archive on
        /// Close, and the finalizer forces this on so a collected instance never writes.
        /// </summary>
        public bool ReadOnly { get { return pReadOnly; } set { pReadOnly = value; } }
        
        /// <summary>
        /// Checks the existing file's signature, then writes entries into folder through a
        /// FolderWriter that maps clashing names through this instance. Returns false for failures
        /// other than cancellation.
        /// </summary>
        private bool Extract(string archiveFile, string folder, IProgress observer)
        {
            MakeSureFileIsValid(archiveFile);
            return InternalExtract(archiveFile, new FolderWriter(this, folder), observer);
        }

        /// <summary>
        /// Drops one leading slash, so an entry stored as /a/b.txt is treated as the relative path
        /// a/b.txt.
        /// </summary>
        static string CleanZipName(string name)
        {
            if (name.StartsWith("/"))
            {
                return name.Substring(1);
            }
            else
            {
                return name;
            }
        }

        /// <summary>
        /// Entries with a rooted path or any .. segment are refused, so for example dir\..\x.txt
        /// and C:\x.txt are skipped rather than written. Both separator characters are checked.
        /// </summary>
        private static bool IsRelativeEntryName(string fileName)
        {
            if (Path.IsPathRooted(fileName))
                return false;
            foreach (string part in fileName.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            {
                if (part == "..")
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A missing archive passes this check, leaving the open failure to InternalExtract, which
        /// turns it into a false result.
        /// </summary>
        private static void MakeSureFileIsValid(string archiveFile)
        {
            if (File.Exists(archiveFile) && !ZipFile.IsValid(archiveFile))
                throw new FileLoadException("Incorrect file format");
        }

        /// <summary>
        /// Streams entries one by one from the archive, creating directories and copying file data
        /// through writer in 4 KB blocks. Progress is measured in compressed bytes: the observer is
        /// opened with the archive length and stepped with the archive stream's position. A false
        /// return from Step cancels and the OperationCanceledException is rethrown; any other
        /// failure, including a missing archive, yields false.
        /// </summary>
        private static bool InternalExtract(string ArchiveFile, IFileWriter writer, IProgress observer)
        {
            try
            {
                bool isObserve = observer != null;
                Stream archiveStream = File.OpenRead(ArchiveFile);
                if (isObserve)
                    observer.Open(0, (ulong)archiveStream.Length);

                try
                {
                    using (ZipInputStream inputStream = new ZipInputStream(archiveStream))
                    {
                        ZipEntry entry;
                        while ((entry = inputStream.GetNextEntry()) != null)
                        {

                            // Entry names use forward slashes, which are turned into the platform
                            // separator so the Path methods split them; for example /docs/a.txt
                            // becomes docs\a.txt on Windows.
                            string fileName = CleanZipName(entry.Name).Replace("/", Path.DirectorySeparatorChar.ToString());
                            if (!IsRelativeEntryName(fileName))
                                continue;

                            //If the entry is a directory, create the directory structure, otherwise - create the file
                            string sDir;
                            string sFileName;
                            if (entry.IsDirectory)
                            {
                                sDir = fileName;
                                sFileName = null;
                            }
                            else
                            {
                                sDir = Path.GetDirectoryName(fileName);
                                sFileName = Path.GetFileName(fileName);
                            }
                            // A file in the archive root has an empty directory, so nothing is
                            // created. A file in a subfolder creates its parent even when no
                            // directory entry came before it.
                            if (!String.IsNullOrEmpty(sDir))
                                writer.CreateDirectory(sDir);

                            if (!String.IsNullOrEmpty(sFileName) && writer.AddFile(fileName))
                            {
                                // The writer may map the name to a different one; this is where a
                                // case clash gets its generated name.
                                string compressedFileName = writer.CompressedNameToInternalName(fileName);
                                // In SharpZipLib a size not known in advance is negative, so the
                                // stream is pre-sized to no less than zero.
                                using (Stream streamWriter = writer.GetOutputStream(compressedFileName, Math.Max(entry.Size, 0)))
                                {
                                    byte[] data = new byte[4096];
                                    do
                                    {
                                        int size = inputStream.Read(data, 0, data.Length);
                                        if (size > 0)
                                        {
                                            streamWriter.Write(data, 0, size);
                                            if (isObserve)
                                            {
                                                if (!observer.Step((ulong)archiveStream.Position))
                                                    throw new OperationCanceledException();
                                            }
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                    while (true);
                                }

                                // Applied after the using block has closed the stream, so the file
                                // keeps the entry's time rather than the time of the copy.
                                writer.SetLastWriteTime(compressedFileName, entry.DateTime);
                            }
                        }
                    }
                }
                finally
                {
                    // The observer is closed whether the loop ends, is cancelled or fails.
                    if (isObserve)
                        observer.Close();
                }

                return true;
            }
            catch (Exception e)
            {
                if (e is OperationCanceledException)
                    throw;

                return false;
            }
        }

        private string pArchiveFile;
        /// <summary>
        /// Replaces the archive path and makes the working folder a fresh empty directory, reserved
        /// through a temporary file name. For Create, CreateNew, Truncate or any other mode nothing
        /// is extracted, so the archive starts empty and its old content is replaced on Close
        /// unless access is Read.
        /// </summary>
        public void Open(string ArchiveFile, FileMode mode, FileAccess access)
        {
            pArchiveFile = ArchiveFile;
            ReadOnly = (access == FileAccess.Read);

            pFolder = Path.GetTempFileName();
            File.Delete(pFolder);

            Directory.CreateDirectory(pFolder);

            switch (mode)
            {
                case FileMode.Open:
                case FileMode.Append:
                    // With Open or Append a failed extraction is an error; with OpenOrCreate only a
                    // missing archive is not, and leaves the folder empty for a new archive.
                    if (!Extract(pArchiveFile, pFolder, _observer))
                        throw new FileNotFoundException();
                    break;

                case FileMode.OpenOrCreate:
                    // An existing file without a zip signature fails before this point, with the
                    // FileLoadException from MakeSureFileIsValid, in every mode that extracts.
                    if (!Extract(pArchiveFile, pFolder, _observer) && File.Exists(pArchiveFile))
                        throw new FileNotFoundException();
                    break;
            }
        }

        /// <summary>
        /// Splits a path into its name without extension, its extension and its directory; for
        /// example docs\Readme.txt gives Readme, .txt and docs. A missing extension becomes an
        /// empty string rather than null.
        /// </summary>
        private struct NameBuffer
        {
            public string Name;
            public string Extension;
            public string Directory;

            public NameBuffer(string fileName)
            {
                Name = Path.GetFileNameWithoutExtension(fileName);
                Extension = Path.GetExtension(fileName);
                if (String.IsNullOrEmpty(Extension))
                    Extension = "";
                Directory = Path.GetDirectoryName(fileName);
            }
        }

        /// <summary>
        /// Pairs a clashing entry's original name with the generated name it is stored under.
        /// </summary>
        private struct DirectoryName
        {
            public NameBuffer CompressedName;
            public NameBuffer TemporaryName;
        }

        /// <summary>
        /// Holds the renames for one directory. Lookups match on the name without extension,
        /// case-sensitively, and take the extension from the name being looked up. Example:
        /// AddDuplicate(docs\Readme.txt) with the counter at 0 stores _$1. Then
        /// CompressedNameToTemporaryName(docs\Readme.txt) gives docs\_$1.txt, and
        /// TemporaryNameToCompressedName(docs\_$1.txt) gives docs\Readme.txt. Each lookup returns
        /// null when nothing matches.
        /// </summary>
        private class DirectoryNames: List<DirectoryName>
        {
            /// <summary>
            /// Counts renames in this directory only, so the first generated name in every
            /// directory is _$1 plus the extension.
            /// </summary>
            private int pUniqueCounter;

            public void AddDuplicate(string compressedName)
            {
                NameBuffer name = new NameBuffer(compressedName);
                DirectoryName renamed = new DirectoryName();
                renamed.CompressedName = name;
                pUniqueCounter++;
                renamed.TemporaryName = new NameBuffer(string.Format(TemporaryPrefix + "{0}{1}", pUniqueCounter, name.Extension));
                Add(renamed);
            }

            public string CompressedNameToTemporaryName(string fileName)
            {
                NameBuffer name = new NameBuffer(fileName);

                foreach (DirectoryName n in this)
                {
                    if (n.CompressedName.Name == name.Name)
                    {
                        return Path.Combine(n.CompressedName.Directory, n.TemporaryName.Name + name.Extension);
                    }
                }
                return null;
            }

            public string TemporaryNameToCompressedName(string fileName)
            {
                NameBuffer name = new NameBuffer(fileName);

                foreach (DirectoryName n in this)
                {
                    if (n.TemporaryName.Name == name.Name)
                    {
                        return Path.Combine(n.CompressedName.Directory, n.CompressedName.Name + name.Extension);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Keyed by the upper-cased directory part, so docs\a.txt and DOCS\b.txt share one rename
        /// list; names in the root share the empty-string key.
        /// </summary>
        private class Names : Dictionary<string, DirectoryNames>
        {
            /// <summary>
            /// With canCreate false, a directory that has no renames yields null, which the lookups
            /// treat as having no mapping.
            /// </summary>
            public DirectoryNames GetDirectory(string fileName, bool canCreate)
            { 
                string directory = Path.GetDirectoryName(fileName).ToUpper();
                DirectoryNames d;
                if (TryGetValue(directory, out d))
                {
                    return d;
                }
                else
                {
                    if (canCreate)
                    {
                        d = new DirectoryNames();
                        Add(directory, d);
                        return d;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
        }
        /// <summary>
        /// Created on the first clash; while it is null, every name maps straight into the folder.
        /// </summary>
        private Names pNames;
       
        /// <summary>
        /// Writes extracted entries under a folder, resolving each name against that folder and
        /// refusing any name that would land outside it. It records every name seen during this
        /// extraction so it can spot case-only clashes, and asks the owning ZipFile for the
        /// generated names.
        /// </summary>
        private class FolderWriter : IFileWriter
        {
            private string _folder;
            /// <summary>
            /// The folder with a trailing separator; its length is cut from full temporary paths to
            /// get folder-relative names.
            /// </summary>
            private string _prefix;

            private ZipFile _handle;
 
            List<string> _compressedNames = new List<string>();

            public FolderWriter(ZipFile handle, string folder)
            {
                _handle = handle;
                _folder = folder;
                _prefix = folder;
                if (!_prefix.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    _prefix += Path.DirectorySeparatorChar.ToString();
            }

            #region IFileWriter Members

            /// <summary>
            /// Example: with the folder C:\t, a\b.txt resolves to C:\t\a\b.txt, while ..\x.txt
            /// resolves to C:\x.txt, which lacks the C:\t\ prefix and throws IOException. The
            /// prefix comparison ignores case.
            /// </summary>
            private string ResolvePath(string name)
            {
                string full = Path.GetFullPath(Path.Combine(_folder, name));
                if (!full.StartsWith(Path.GetFullPath(_prefix), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Entry is outside of the target folder: " + name);
                return full;
            }

            public void CreateDirectory(string folder)
            {
                Directory.CreateDirectory(ResolvePath(folder));
            }

            /// <summary>
            /// Trace: after Readme.txt has been written, README.txt arrives. duplicate is false,
            /// the file exists on a case-insensitive disk, and a listed name matches ignoring case,
            /// so README.txt gets a generated name. The same exact name seen twice is not renamed
            /// and overwrites. The result is true in every case, so InternalExtract copies every
            /// file entry.
            /// </summary>
            public bool AddFile(string compressedName)
            {
                bool duplicate = _compressedNames.Contains(compressedName);
                // A name already on disk that this extraction wrote in another case clashes with
                // that file; it is renamed instead of overwritten. A file that was in the folder
                // before is overwritten.
                if (File.Exists(ResolvePath(compressedName)) && !duplicate && _compressedNames.Exists(n => String.Compare(n, compressedName, true) == 0))
                {
                    _handle.AddDuplicateFile(compressedName);
                }
                if (!duplicate)
                    _compressedNames.Add(compressedName);
                return true;
            }

            /// <summary>
            /// Pre-sizes the file to the expected length, then rewinds so the copy writes from the
            /// start.
            /// </summary>
            public Stream GetOutputStream(string file, long length)
            {
                Stream result = File.Create(ResolvePath(file));
                result.SetLength(length);
                result.Position = 0;
                return result;
            }

            /// <summary>
            /// Turns an archive name into a folder-relative path, renamed if a clash was recorded,
            /// by cutting the prefix from the full path ZipFile builds. This relies on the owning
            /// instance's folder being the same folder given here.
            /// </summary>
            public string CompressedNameToInternalName(string compressedName)
            {
                return _handle.CompressedNameToTemporaryName(compressedName).Substring(_prefix.Length);
            }

            public void SetLastWriteTime(string file, DateTime stamp)
            {
                File.SetLastWriteTime(ResolvePath(file), stamp);
            }

            #endregion
        }

        /// <summary>
        /// Registers compressedName as renamed in its directory; every call allocates a new
        /// generated name.
        /// </summary>
        internal void AddDuplicateFile(string compressedName)
        {
            if (pNames == null)
            {
                pNames = new Names();
            }
            DirectoryNames d = pNames.GetDirectory(compressedName, true);
            d.AddDuplicate(compressedName);
        }

        /// <summary>
        /// Adds a new empty file for an archive name and returns its full temporary path. First it
        /// scans the target directory. If an existing file maps back to a name that equals this one
        /// ignoring case but differs in case, comparing names without extensions, this name is
        /// given a generated name. A name that already maps to a generated name skips the scan.
        /// </summary>
        public string CreateFile(string compressedName)
        { 
            string tempFileName = CompressedNameToTemporaryName(compressedName);
            if (!Path.GetFileName(tempFileName).StartsWith(TemporaryPrefix))
            { 
                string sWithoutExtension = Path.GetFileNameWithoutExtension(compressedName);
                string directory = Path.GetDirectoryName(tempFileName);
                if (Directory.Exists(directory))
                {
                    string [] files = System.IO.Directory.GetFiles(directory, "*.*", SearchOption.TopDirectoryOnly);
                    foreach (string n in files)
                    {
                        string nCompressedName = Path.GetFileNameWithoutExtension(TemporaryNameToCompressedName(n));
                        // Example: creating readme.txt while Readme.md exists counts as a clash,
                        // because Readme and readme differ only in case. Creating Readme.txt again
                        // does not, since exact equality is excluded.
                        if (String.Compare(sWithoutExtension, nCompressedName, true) == 0 && sWithoutExtension != nCompressedName)
                        {
                            AddDuplicateFile(compressedName);
                            tempFileName = CompressedNameToTemporaryName(compressedName);
                            break;
                        }
                    }
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(tempFileName));
            File.Create(tempFileName).Dispose();
            return tempFileName;
        }

        #region Obsolete Extract
        /// <summary>
        /// Extracts straight into an existing target folder. Calling Detach before Dispose keeps
        /// the extracted files and stops Close from rewriting the archive or deleting the folder. A
        /// failed extraction throws FileNotFoundException, though an existing non-zip file throws
        /// FileLoadException first.
        /// </summary>
        public static void Extract(IProgress observer, string archiveFile, string targetFolder)
        {
            targetFolder = Path.GetFullPath(targetFolder);
            if (!Directory.Exists(targetFolder))
                throw new DirectoryNotFoundException();

            ZipFile zipfile = new ZipFile();
            try
            {
                zipfile.pFolder = targetFolder;
                if (!zipfile.Extract(archiveFile, targetFolder, observer))
                    throw new FileNotFoundException();
            }
            finally
            {
                zipfile.Detach();
                zipfile.Dispose();
            }
        }
        #endregion

        /// <summary>
        /// Here writer decides each name and place. A missing archive or other failure surfaces as
        /// FileNotFoundException, and cancellation as OperationCanceledException.
        /// </summary>
        public static void Extract(IProgress observer, string archiveFile, IFileWriter writer)
        {
            MakeSureFileIsValid(archiveFile);
            if (!InternalExtract(archiveFile, writer, observer))
                throw new FileNotFoundException();
        }

        public static void Extract(string archiveFile, IFileWriter writer)
        {
            Extract(null, archiveFile, writer);
        }

        public static void Extract(string archiveFile, string targetFolder)
        {
            Extract(null, archiveFile, targetFolder);
        }

        /// <summary>
        /// The Create overloads differ only in where the files come from: a folder scanned
        /// recursively, a listed set of files relative to that folder, or a custom feeder.
        /// </summary>
        public static void Create(string archiveFile, string sourceFolder, string[] sourceFiles)
        {
            InternalCreate(archiveFile, new FolderFeeder(sourceFolder, sourceFiles), null);
        }

        public static void Create(IProgress observer, string archiveFile, string sourceFolder, string[] sourceFiles)
        {
            InternalCreate(archiveFile, new FolderFeeder(sourceFolder, sourceFiles), observer);
        }

        public static void Create(IProgress observer, string archiveFile, string sourceFolder)
        {
            InternalCreate(archiveFile, new FolderFeeder(sourceFolder), observer);
        }

        public static void Create(string archiveFile, string sourceFolder)
        {
            InternalCreate(archiveFile, new FolderFeeder(sourceFolder), null);
        }

        public static void Create(IProgress observer, string archiveFile, IFileFeeder feeder)
        {
            InternalCreate(archiveFile, feeder, observer);
        }

        public static void Create(string archiveFile, IFileFeeder feeder)
        {
            InternalCreate(archiveFile, feeder, null);
        }

        /// <summary>
        /// Feeds files from a folder and names them by their paths relative to it; entry names
        /// equal those relative paths, and files are never chunked.
        /// </summary>
        private class FolderFeeder : IFileFeeder
        {
            private string _folder;
            private string _prefix;
            private string[] _files;


            public FolderFeeder(string folder)
            {
                Initialize(folder, null);
            }

            public FolderFeeder(string folder, string[] files)
            {
                Initialize(folder, files);
            }

            private void Initialize(string folder, string[] files)
            {
                _folder = Path.GetFullPath(folder);
                _prefix = _folder;
                if (!_prefix.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    _prefix += Path.DirectorySeparatorChar.ToString();
                _files = files;
            }

            /// <summary>
            /// InnerToOuter turns an absolute path under the folder into a relative one by cutting
            /// the prefix, for example C:\src\a\b.txt into a\b.txt; OuterToInner reverses this by
            /// joining.
            /// </summary>
            protected string InnerToOuter(string fileName)
            {
                return fileName.Substring(_prefix.Length);
            }

            protected string OuterToInner(string fileName)
            {
                return _prefix + fileName;
            }

            #region IFileFeeder Members

            /// <summary>
            /// A list given to the constructor is returned as is. Otherwise the folder is scanned
            /// once, recursively, and the relative list is cached for later calls.
            /// </summary>
            public string[] GetFiles()
            {
                if (_files == null)
                {
                    _files = Directory.GetFiles(_folder, "*.*", SearchOption.AllDirectories);
                    for (int i = 0; i < _files.Length; i++)
                        _files[i] = InnerToOuter(_files[i]);
                }
                return _files;
            }

            public DateTime GetLastWriteTime(string file)
            {
                return File.GetLastWriteTime(OuterToInner(file));
            }

            public long GetLength(string file)
            {
                string fileName = OuterToInner(file);
                FileInfo info = new FileInfo(fileName);
                return info.Length;
            }

            public Stream GetInputStream(string file)
            {
                return File.OpenRead(OuterToInner(file));
            }

            public virtual string InternalNameToCompressedName(string file)
            {
                return file;
            }

            /// <summary>
            /// A zero chunk size means InternalCreate writes each file as one entry and never calls
            /// GetChunkName.
            /// </summary>
            public long GetChunkSize(string file)
            {
                return 0L;
            }

            public string GetChunkName(string file, long offset, long length)
            {
                throw new NotSupportedException();
            }

            #endregion
        }

        /// <summary>
        /// Feeds a ZipFile's working folder back into a new archive, turning generated names such
        /// as _$1.txt back into the original entry names.
        /// </summary>
        private class TemporaryFolderFeeder : FolderFeeder
        {
            private ZipFile _zip;

            public TemporaryFolderFeeder(ZipFile zip) : base(zip.Folder) 
            {
                _zip = zip;
            }

            public override string InternalNameToCompressedName(string file)
            {
                return _zip.TemporaryNameToCompressedName(OuterToInner(file));
            }
        }

        /// <summary>
        /// Writes every file from feeder as entries at the highest compression level with Zip64
        /// off, copying in 4 KB blocks. Progress is counted in kilobytes of source data: the
        /// observer is opened with the total length divided by 1024 and stepped with the bytes
        /// copied so far divided by 1024, so 10,240 bytes in all give a range of 0 to 10. A false
        /// Step cancels by throwing.
        /// </summary>
        private static void InternalCreate(string archiveFile, IFileFeeder feeder, IProgress observer)
        {
            string fullName = Path.GetFullPath(archiveFile);
            // The archive is written beside the old one under a temporary name and replaces it only
            // when complete, so a cancelled or failed run leaves the old archive as it was.
            string temporaryName = Path.Combine(Path.GetDirectoryName(fullName), Path.GetRandomFileName());
            string[] files = feeder.GetFiles();
            bool isObserver = observer != null;
            ulong progress = 0;
            if (isObserver)
            {
                ulong length = 0;
                foreach (string file in files)
                    length += (ulong)feeder.GetLength(file);
                observer.Open(0, length / 1024);
            }	
            try
            {
                using (ZipOutputStream newFile = new ZipOutputStream(File.Create(temporaryName)))
                {
                    newFile.SetLevel(9); // 0 means store only - 1 means fastest compression - 9 means best compression 
                    newFile.UseZip64 = UseZip64.Off;
                    byte[] data = new byte[4096];
                    foreach (string file in files)
                    {
                        string entryName = feeder.InternalNameToCompressedName(file);
                        using (Stream source = feeder.GetInputStream(file))
                        {
                            long len = source.Length;
                            long chunkSize = feeder.GetChunkSize(file);
                            // A file is split only when the feeder gives a positive chunk size
                            // smaller than the file. Example: a 10-byte file with chunk size 4
                            // becomes three entries, named by GetChunkName, at offsets 0, 4 and 8
                            // with lengths 4, 4 and 2.
                            bool isChunk = (chunkSize > 0) && (chunkSize < len);
                            if (isChunk)
                            {
                                long offset = 0;
                                long restCount = len;
                                while (restCount > 0)
                                {
                                    long count = chunkSize;
                                    if (count > restCount)
                                        count = restCount;
                                    ZipEntry entryChunk = new ZipEntry(feeder.GetChunkName(entryName, offset, count).Replace("\\", "/"));
                                    entryChunk.DateTime = feeder.GetLastWriteTime(file);
                                    entryChunk.Size = count;
                                    newFile.PutNextEntry(entryChunk);
                                    offset += count;
                                    restCount -= count;
                                    try
                                    {
                                        int sizeRead;
                                        do
                                        {
                                            // Each read is capped at what is left of the chunk, so
                                            // one chunk's data never spills into the next entry;
                                            // once count reaches zero the loop stops.
                                            int size = data.Length;
                                            if (size > count)
                                            {
                                                size = (int)count;
                                            }
                                            if (size == 0)
                                            {
                                                break;
                                            }
                                            sizeRead = source.Read(data, 0, size);
                                            newFile.Write(data, 0, sizeRead);
                                            if (isObserver)
                                            {
                                                progress += (ulong)sizeRead;
                                                if (!observer.Step(progress / 1024))
                                                    throw new OperationCanceledException();
                                            }
                                            count -= sizeRead;
                                        }
                                        while (sizeRead > 0);
                                    }
                                    catch (Exception)
                                    {
                                        entryChunk.Size = -1;
                                        throw;
                                    }
                                }
                            }
                            else
                            {
                                ZipEntry entry = new ZipEntry(entryName.Replace("\\", "/"));
                                entry.DateTime = feeder.GetLastWriteTime(file);
                                entry.Size = len;
                                newFile.PutNextEntry(entry);
                                try
                                {
                                    int sizeRead;
                                    do
                                    {
                                        // Unlike the chunk loop, this copies the whole source
                                        // until a read returns zero.
                                        sizeRead = source.Read(data, 0, data.Length);
                                        newFile.Write(data, 0, sizeRead);
                                        if (isObserver)
                                        {
                                            progress += (ulong)sizeRead;
                                            if (!observer.Step(progress / 1024))
                                                throw new OperationCanceledException();
                                        }
                                    }
                                    while (sizeRead > 0);
                                }
                                catch (Exception)
                                {
                                    entry.Size = -1;
                                    throw;
                                }
                            }
                        }
                    }
                    newFile.Finish();
                    newFile.Close();
                }
                // File.Delete does nothing when no archive exists yet, so creating a new archive
                // takes the same path.
                File.Delete(fullName);
                File.Move(temporaryName, fullName);
            }
            finally
            {
                // After a successful move the temporary name no longer exists and this delete does
                // nothing; after a failure it removes the partial archive.
                File.Delete(temporaryName);
                if (isObserver)
                    observer.Close();
            }
        }

        /// <summary>
        /// Cuts the instance loose from its folder: with ReadOnly on and no folder, Dispose neither
        /// rewrites the archive nor deletes any files.
        /// </summary>
        public void Detach()
        {
            ReadOnly = true;
            pFolder = null;
        }

        /// <summary>
        /// Rebuilds the archive from the working folder unless the instance is read-only, mapping
        /// generated names back, then deletes the folder. If the rebuild throws, the folder is not
        /// deleted and pFolder stays set.
        /// </summary>
        private void Close()
        {
            if (!ReadOnly)
                InternalCreate(pArchiveFile, new TemporaryFolderFeeder(this), _observer);
            if (pFolder != null)
                Directory.Delete(pFolder, true);
            pFolder = null;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Called from the finalizer with disposing false, it forces ReadOnly so that a collected
        /// instance only deletes its folder and never writes the archive.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposing)
                ReadOnly = true;
            if (pFolder != null)
                Close();
        }

        ~ZipFile()
        {
            Dispose(false);
        }

        /// <summary>
        /// Maps an archive name to a full path in the working folder. It uses the generated name
        /// when the name's directory recorded one for the same base name, and otherwise joins the
        /// name as is.
        /// </summary>
        public string CompressedNameToTemporaryName(string fileName)
        {
            if (pNames != null)
            {
                DirectoryNames d = pNames.GetDirectory(fileName, false);
                if (d != null)
                {
                    string temporaryName = d.CompressedNameToTemporaryName(fileName);
                    if (!String.IsNullOrEmpty(temporaryName))
                    {
                        return Path.Combine(pFolder, temporaryName);
                    }
                }
            }
            return Path.Combine(pFolder, fileName);
        }

        /// <summary>
        /// Works in reverse of CompressedNameToTemporaryName: it makes the path relative to the
        /// folder through PathBuilder.GetRelativePath, then swaps a generated name back to the
        /// original. Other names are returned as GetRelativePath gives them.
        /// </summary>
        public string TemporaryNameToCompressedName(string fileName)
        {
            string afile = PathBuilder.GetRelativePath(pFolder, fileName);
            if (pNames != null)
            {
                DirectoryNames d = pNames.GetDirectory(afile, false);
                if (d != null)
                {
                    string compressedName = d.TemporaryNameToCompressedName(afile);
                    if (!String.IsNullOrEmpty(compressedName))
                    {
                        return compressedName;
                    }
                }
            }
            return afile;
        }
    }
}
