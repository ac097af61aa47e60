/*
 * Wraps one IFileSystem with a small cache for each thread. Each thread has a Context in a thread
 * data slot that remembers its last info lookup and its last listing. A repeat call for the same
 * path reuses the remembered result, while a different path disposes it first. File system calls
 * run under lock(this). Setting FileSystem clears only the calling thread's context, releases the
 * old system, and calls AddRef and Open on the new one.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;
using Explorer.Engine;

namespace Explorer.Model
{
    public class Reader
    {
        private IFileSystem _fileSystem;

        /// <summary>
        /// Caches one info result and one listing, each keyed by its path. Close disposes both,
        /// which clears the entries' InternalHandle.
        /// </summary>
        private class Context
        {
            internal string _getListPath;
            internal Entries _getListResults;
            internal string _getInfoPath;
            internal Entry _getInfoResult;

            public void Close()
            {
                if (_getListResults != null)
                {
                    _getListResults.Dispose();
                    _getListResults = null;
                }
                _getListPath = null;
                if (_getInfoResult != null)
                {
                    _getInfoResult.Dispose();
                    _getInfoResult = null;
                }
                _getInfoPath = null;
            }
        }

        /// <summary>
        /// The slot belongs to this Reader, so neither readers nor threads share contexts.
        /// </summary>
        private LocalDataStoreSlot _contextSlot = Thread.AllocateDataSlot();

        public IFileSystem FileSystem
        {
            get { return _fileSystem; }
            set
            {
                // Clears this thread's cache first, so it never returns entries from the old file
                // system. Other threads' contexts are left as they are.
                DisconnectThread();
                if (_fileSystem != value)
                {
                    if (_fileSystem != null)
                    {
                        _fileSystem.Release();
                    }
                    _fileSystem = value;
                    if (_fileSystem != null)
                    {
                        _fileSystem.AddRef();
                        _fileSystem.Open();
                    }
                }
            }
        }

        private Context GetThreadContext()
        {
            Context context = (Context)Thread.GetData(_contextSlot);
            if (context == null)
            {
                context = new Context();
                Thread.SetData(_contextSlot, context);
            }
            return context;
        }

        /// <summary>
        /// Drops the calling thread's cached results and its context. The next call on that thread
        /// creates a fresh one.
        /// </summary>
        public void DisconnectThread()
        {
            lock (this)
            {
                Context context = (Context)Thread.GetData(_contextSlot);
                if (context != null)
                {
                    context.Close();
                    context = null;
                    Thread.SetData(_contextSlot, null);
                }
            }
        }

        /// <summary>
        /// The cache key is exact string equality, and a null result is cached too. A path asked
        /// about as a file and then as a folder costs one GetInfo call. The returned Entry stays
        /// owned by the context and is disposed once this thread asks about another path.
        /// </summary>
        private Entry InternalGetInfo(Context ctx, string path, EntryKind kind)
        {
            if (_fileSystem == null)
                return null;
            Entry entry = null;
            if (ctx._getInfoPath == path)
            {
                entry = ctx._getInfoResult;
            }
            else
            {
                if (ctx._getInfoResult != null)
                {
                    ctx._getInfoResult.Dispose();
                    ctx._getInfoResult = null;
                }
                ctx._getInfoPath = path;
                ctx._getInfoResult = _fileSystem.GetInfo(path);
                entry = ctx._getInfoResult;
            }
            if (entry == null)
                return null;
            if (entry.Kind != kind)
                return null;
            return entry;
        }

        public Entry GetFileInfo(string path)
        {
            lock (this)
            {
                return InternalGetInfo(GetThreadContext(), path, EntryKind.File);
            }
        }

        public Entry GetDirectoryInfo(string path)
        {
            lock (this)
            {
                return InternalGetInfo(GetThreadContext(), path, EntryKind.Folder);
            }
        }

        /// <summary>
        /// True only when the path is a file: a folder gives false.
        /// </summary>
        public bool FileExists(string path)
        {
            Entry entry = GetFileInfo(path);
            if (entry == null)
                return false;
            else
                return true;
        }

        public bool DirectoryExists(string path)
        {
            Entry entry = GetDirectoryInfo(path);
            if (entry == null)
                return false;
            else
                return true;
        }

        public Stream OpenFile(string path, FileMode mode, FileAccess access, FileShare share)
        {
            if (_fileSystem == null)
                throw new FileNotFoundException();
            lock (this)
            {
                return _fileSystem.OpenFile(path, mode, access, share);
            }
        }

        /// <summary>
        /// The lock is re-entrant, so the nested OpenFile call takes it again. If building the
        /// reader throws, the stream is disposed; otherwise the StreamReader owns it.
        /// </summary>
        public TextReader CreateTextReader(string path)
        {
            if (_fileSystem == null)
                throw new FileNotFoundException();
            lock (this)
            {
                Stream stream = OpenFile(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                try
                {
                    System.Text.Encoding encoding = System.Text.FileStream.GetEncoding(stream);
                    return new StreamReader(stream, encoding);
                }
                catch (Exception)
                {
                    stream.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns FullName strings of the entries of the requested kind. Up-folder entries have
        /// their own kind and are never included.
        /// </summary>
        private ICollection<string> InternalGetEntries(Context ctx, string path, EntryKind kind)
        {
            if (_fileSystem == null)
                return new List<string>();
            Entries entries = null;
            if (ctx._getListPath == path)
            {
                entries = ctx._getListResults;
            }
            else
            {
                if (ctx._getListResults != null)
                {
                    ctx._getListResults.Dispose();
                    ctx._getListResults = null;
                }
                ctx._getListPath = path;
                ctx._getListResults = _fileSystem.CreateList(path);
                entries = ctx._getListResults;
            }
            List<string> results = new List<string>(entries.Count);
            foreach (Entry entry in entries)
            {
                if (entry.Kind == kind)
                    results.Add(entry.FullName);
            }
            return results;
        }

        public ICollection<string> GetFiles(string path)
        {
            lock (this)
            {
                return InternalGetEntries(GetThreadContext(), path, EntryKind.File);
            }
        }

        public ICollection<string> GetDirectories(string path)
        {
            lock (this)
            {
                return InternalGetEntries(GetThreadContext(), path, EntryKind.Folder);
            }
        }

        /// <summary>
        /// Native only when the file system resolves the path to a non-empty base name with no
        /// container.
        /// </summary>
        public bool IsFileNative(string path)
        {
            if (_fileSystem == null)
                return false;
            IRawFileSystem container;
            string resultPath = _fileSystem.GetBaseFileName(path, out container);
            if (String.IsNullOrEmpty(resultPath))
                return false;
            return (container == null);
        }

        /// <summary>
        /// With no container, the resolved path comes back with a null container. Otherwise the
        /// container answers, and one that is not an IFileSystem throws NotSupportedException.
        /// </summary>
        public void GetContainerInfo(string path, out string container, out string containerPath)
        {
            if (_fileSystem == null)
            {
                container = null;
                containerPath = null;
                return;
            }
            IRawFileSystem rawContainer;
            string resultPath = _fileSystem.GetBaseFileName(path, out rawContainer);
            if (rawContainer == null)
            {
                container = null;
                containerPath = resultPath;
                return;
            }
            IFileSystem fileSystem = rawContainer as IFileSystem;
            if (fileSystem != null)
                fileSystem.GetContainerInfo(resultPath, out container, out containerPath);
            else
                throw new NotSupportedException();
        }

        public void CopyFile(string path, string targetNativePath)
        {
            CopyFile(path, targetNativePath, null);
        }

        /// <summary>
        /// Copies in 4096-byte blocks into a native file, creating the target folder first. When an
        /// observer is given it is opened with the source Length, stepped with the cumulative byte
        /// count, and closed even if the copy fails.
        /// </summary>
        public void CopyFile(string path, string targetNativePath, IProgress observer)
        {
            bool observed = observer != null;
            byte[] buffer = new byte[4096];
            using (Stream inStream = OpenFile(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(targetNativePath));
                using (Stream outStream = new System.IO.FileStream(targetNativePath, FileMode.Create, FileAccess.Write))
                {
                    if (observed)
                        observer.Open(0, (ulong)inStream.Length);
                    ulong filePos = 0;
                    try
                    {
                        while (true)
                        {
                            int length = inStream.Read(buffer, 0, buffer.Length);
                            if (length <= 0)
                                break;
                            outStream.Write(buffer, 0, length);
                            if (observed)
                            {
                                filePos += (ulong)length;
                                observer.Step(filePos);
                            }
                        }
                        // The output is closed before the timestamp is set, so the final flush
                        // cannot change the copied last write time.
                        outStream.Close();
                        File.SetLastWriteTime(targetNativePath, GetFileInfo(path).LastWriteTime);
                    }
                    finally
                    {
                        if (observed)
                            observer.Close();
                    }
                }
            }
        }
    }
}
