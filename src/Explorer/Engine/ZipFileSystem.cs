/*
 * Exposes a zip archive, read with SharpZipLib, as a tree-mapped file system. BuildIndexes makes
 * two passes over the archive. The first registers every folder path in Folders and counts the
 * files. The second files each file's entry index under its folder node in Files, whose names come
 * from EntryIndexToFileName. Listings and info turn ZipEntry objects into Entry objects and keep
 * the ZipEntry in InternalHandle, which OpenFile reads back. A missing or unreadable archive is
 * replaced by an empty archive in memory.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace Explorer.Engine
{
    public class ZipFileSystem : TreeMappedFileSystem
    {
        /// <summary>
        /// An empty name or a missing file gives an empty in-memory archive. So does an archive
        /// that the ZipFile constructor rejects.
        /// </summary>
        public ZipFileSystem(char drive, string fileName)
            : base(drive)
        {
            bool exists;
            if (String.IsNullOrEmpty(fileName))
                exists = false;
            else
            {
                fileName = Path.GetFullPath(fileName);
                exists = File.Exists(fileName);
            }
            if (exists)
            {
                try
                {
                    _base = new ICSharpCode.SharpZipLib.Zip.ZipFile(Path.GetFullPath(fileName));
                }
                catch
                {
                    _base = ZipFile.Create(new MemoryStream());
                    // With IsStreamOwner set, closing the archive also disposes its memory stream.
                    _base.IsStreamOwner = true;
                }
            }
            else
            {
                _base = ZipFile.Create(new MemoryStream());
                _base.IsStreamOwner = true;
            }
        }

        private ICSharpCode.SharpZipLib.Zip.ZipFile _base;

        /// <summary>
        /// Strips one leading slash: "/a/b.txt" becomes "a/b.txt".
        /// </summary>
        private static string CleanZipName(string name)
        {
            if (name.StartsWith("/"))
                return name.Substring(1);
            else
                return name;
        }

        /// <summary>
        /// Example: for "docs/", "docs/a.txt", "b.txt" and "x/y/z.txt", fileCount ends at 3 because
        /// the "docs/" directory entry is subtracted. "docs" is added twice, which returns the same
        /// node, and adding "x/y" also creates "x".
        /// </summary>
        protected override void BuildIndexes()
        {
            int count = System.Convert.ToInt32(_base.Count);
            int fileCount = count; // If there is an empty string somewhere, we will subtract.
            for (int i = 0; i < count; i++)
            {
                string entryName = CleanZipName(_base[i].Name);
                if (String.IsNullOrEmpty(entryName))
                {
                    fileCount--;
                }
                else if (entryName.EndsWith("/"))
                {
                    fileCount--;
                    Folders.Add(entryName.Substring(0, entryName.Length - 1));
                }
                else
                {
                    int j = entryName.LastIndexOf("/");
                    if (j >= 0)
                        Folders.Add(entryName.Substring(0, j));
                }
            }
            // Folders are all registered before any file is filed, so each Folders.Find in the
            // second pass finds a node added in the first.
            InitializeFiles(fileCount, new NameTreeLeafMap.NameProvider(EntryIndexToFileName));
            for (int i = 0; i < count; i++)
            {
                string entryName = CleanZipName(_base[i].Name);
                // Files are filed under their folder node, or under the root when they have no
                // slash; the leaf id is the archive entry index. Entries not counted above are skipped.
                if (!String.IsNullOrEmpty(entryName) && !entryName.EndsWith("/"))
                {
                    int j = entryName.LastIndexOf("/");
                    if (j >= 0)
                        Files.Add(Folders.Find(entryName.Substring(0, j)), i);
                    else
                        Files.Add(Folders, i);
                }
            }
        }

        /// <summary>
        /// Returns the part after the last slash, so "docs/a.txt" gives "a.txt". This is the name
        /// the leaf map sorts and searches by.
        /// </summary>
        private string EntryIndexToFileName(int index)
        {
            ZipEntry entry = _base[index];
            string name = CleanZipName(entry.Name);
            int i = name.LastIndexOf("/");
            if (i >= 0)
                return name.Substring(i + 1);
            else
                return name;
        }

        /// <summary>
        /// The base class closes first, and then the archive is closed and dropped.
        /// </summary>
        protected override void Close()
        {
            base.Close();
            if (_base != null)
            {
                _base.Close();
                _base = null;
            }
        }

        /// <summary>
        /// ZipToInner and InnerToZip add and remove one leading '/', so "a/b" becomes "/a/b" and
        /// then "a/b" again.
        /// </summary>
        private string ZipToInner(string path)
        {
            return '/' + path;
        }

        private string InnerToZip(string path)
        {
            return path.Substring(1);
        }

        protected override void AddFilesToList(NameTree rootTree, Model.Entries result)
        {
            // Yields the archive indices of the files directly under rootTree, in leaf-name order.
            foreach (int index in Files.GetEnumerator(rootTree))
            {
                ZipEntry entry = _base[index];
                result.Add(GetInfo(entry));
            }
        }

        /// <summary>
        /// Folders keep the default Size and LastWriteTime, and Tools.DateTimeValid treats that
        /// date as absent. The trailing backslash is trimmed so that Path.GetFileName returns the
        /// folder's own name.
        /// </summary>
        private Explorer.Model.Entry GetInfo(ZipEntry entry)
        {
            if (entry == null)
                return null;
            Explorer.Model.Entry result = new Explorer.Model.Entry();
            if (entry.IsDirectory)
            {
                result.Kind = Model.EntryKind.Folder;
            }
            else
            {
                result.Kind = Model.EntryKind.File;
                result.Size = entry.Size;
                result.LastWriteTime = entry.DateTime;
            }
            string entryName = InnerToOuter(ZipToInner(CleanZipName(entry.Name)));
            if (entryName.EndsWith("\\"))
                entryName = entryName.Substring(0, entryName.Length - 1);
            result.Name = Path.GetFileName(entryName);
            result.Path = GetPath(entryName);
            result.InternalHandle = entry;
            return result;
        }

        protected override Model.Entry GetFileInfo(string innerName, int fileIndex)
        {
            return GetInfo(_base[fileIndex]);
        }

        /// <summary>
        /// Holds the archive through a weak reference, so the reopen callback does not keep it
        /// reachable. If the archive has been collected, CreateStream throws
        /// ObjectDisposedException.
        /// </summary>
        private class Rewinder
        {
            private WeakReference _archive;
            private ZipEntry _entry;

            public Rewinder(ZipFile archive, ZipEntry entry)
            {
                _entry = entry;
                _archive = new WeakReference(archive, false);
            }

            public Stream CreateStream()
            {
                ZipFile archive = _archive.Target as ZipFile;
                if (archive == null)
                    throw new ObjectDisposedException("ICSharpCode.SharpZipLib.Zip.ZipFile");
                return archive.GetInputStream(_entry);
            }
        }

        /// <summary>
        /// Ignores mode, access and share and always opens a read-only input stream. InternalHandle
        /// must hold the ZipEntry set by GetInfo. The stream is wrapped with a callback that
        /// reopens the entry, together with the entry's size.
        /// </summary>
        protected override Stream OpenFile(Model.Entry info, FileMode mode, FileAccess access, FileShare share)
        {
            ZipEntry entry = info.InternalHandle as ZipEntry;
            Stream result = _base.GetInputStream(entry);
            if (result == null)
                return result;
            return new SeekableInputStream(result, new SeekableInputStream.StreamCreator(new Rewinder(_base, entry).CreateStream), entry.Size);
        }

        #region Container

        /// <summary>
        /// Reports the archive's name as the container. The inner path is returned without its
        /// leading slash.
        /// </summary>
        public override void GetContainerInfo(string path, out string container, out string containerPath)
        {
            container = _base.Name;
            containerPath = InnerToZip(OuterToInner(path));
        }

        #endregion
    }
}
