using System;
using System.IO;
using Explorer.Model;

namespace Explorer.Engine
{
    /// <summary>
    /// Read-only file system shown as a drive, whose folders are held in a name tree and whose
    /// files are leaves filed under the folder nodes. Inner paths are "/a/b", outer ones "Z:\a\b".
    /// </summary>
    public abstract class TreeMappedFileSystem : FileSystemBase
    {
        private char _drive;
        private bool _indexed;

        protected NameTreeRoot Folders;
        protected NameTreeLeafMap Files;

        public TreeMappedFileSystem(char drive)
        {
            _drive = drive;
        }

        protected void InitializeFiles(int count, NameTreeLeafMap.NameProvider getName)
        {
            Files = new NameTreeLeafMap(count);
            Files.GetName = getName;
        }

        protected abstract void BuildIndexes();

        protected abstract void AddFilesToList(NameTree rootTree, Entries result);

        protected abstract Entry GetFileInfo(string innerName, int fileIndex);

        protected abstract Stream OpenFile(Entry info, FileMode mode, FileAccess access, FileShare share);

        protected string InnerToOuter(string path)
        {
            return _drive + ":" + path.Replace('/', '\\');
        }

        protected string OuterToInner(string path)
        {
            return path.Substring(2).Replace('\\', '/');
        }

        /// <summary>
        /// The folder part with a trailing backslash: "Z:\a\b" gives "Z:\a\".
        /// </summary>
        protected string GetPath(string path)
        {
            string folder;
            string name;
            Tools.Split(path, out folder, out name);
            return folder;
        }

        /// <summary>
        /// Reader calls this on every assignment; the indexes are built on the first call only.
        /// </summary>
        public override void Open()
        {
            if (_indexed)
                return;
            Folders = new NameTreeRoot();
            BuildIndexes();
            _indexed = true;
        }

        public override Entries CreateList(string folder)
        {
            Entries entries = new Entries();
            Entry upFolder = new Entry();
            upFolder.Kind = EntryKind.UpFolder;
            upFolder.Path = folder;
            entries.Add(upFolder);
            NameTree tree = Folders.Find(OuterToInner(folder));
            if (tree == null)
                return entries;
            foreach (string name in tree.GetNames())
            {
                Entry entry = new Entry();
                entry.Kind = EntryKind.Folder;
                entry.Name = name;
                entry.Path = folder;
                entries.Add(entry);
            }
            AddFilesToList(tree, entries);
            return entries;
        }

        /// <summary>
        /// A folder is looked up in the tree, a file by its name among the leaves of its folder.
        /// </summary>
        public override Entry GetInfo(string entryName)
        {
            string name = Tools.FolderNameToFileName(entryName);
            if (Folders.Find(OuterToInner(name)) != null)
            {
                Entry entry = new Entry();
                entry.Kind = EntryKind.Folder;
                entry.FullName = name;
                return entry;
            }
            string path;
            string fileName;
            Tools.Split(name, out path, out fileName);
            int fileIndex;
            if (Files.Find(Folders.Find(OuterToInner(path)), fileName, out fileIndex))
                return GetFileInfo(OuterToInner(name), fileIndex);
            return null;
        }

        /// <summary>
        /// Takes a fresh entry, since a disposed one has lost its handle.
        /// </summary>
        public override Stream OpenFile(string fileName, FileMode mode, FileAccess access, FileShare share)
        {
            Entry entry = GetInfo(fileName);
            if (entry == null || entry.Kind != EntryKind.File)
                throw new FileNotFoundException(null, fileName);
            return OpenFile(entry, mode, access, share);
        }

        public override string GetBaseFileName(string fileName, out IRawFileSystem container)
        {
            container = this;
            return fileName;
        }

        public override void CreateDirectory(string folderName)
        {
            throw new NotSupportedException();
        }

        public override void DeleteFile(string fileName)
        {
            throw new NotSupportedException();
        }

        public override void DeleteDirectory(string folderName)
        {
            throw new NotSupportedException();
        }
    }
}
