using System;
using System.IO;
using System.Threading;
using Explorer.Model;

namespace Explorer.Engine
{
    /// <summary>
    /// Counts the references taken by readers and closes the file system when the last one is
    /// released.
    /// </summary>
    public abstract class FileSystemBase : IFileSystem
    {
        private int _refCount;

        public void AddRef()
        {
            Interlocked.Increment(ref _refCount);
        }

        public void Release()
        {
            if (Interlocked.Decrement(ref _refCount) == 0)
                Close();
        }

        protected virtual void Close()
        {
        }

        public abstract void Open();

        public abstract Entries CreateList(string folder);

        public abstract Entry GetInfo(string entryName);

        public abstract void CreateDirectory(string folderName);

        public abstract void DeleteFile(string fileName);

        public abstract void DeleteDirectory(string folderName);

        public abstract Stream OpenFile(string fileName, FileMode mode, FileAccess access, FileShare share);

        public abstract string GetBaseFileName(string fileName, out IRawFileSystem container);

        /// <summary>
        /// No container by default: the path itself is the path.
        /// </summary>
        public virtual void GetContainerInfo(string path, out string container, out string containerPath)
        {
            container = null;
            containerPath = path;
        }
    }
}
