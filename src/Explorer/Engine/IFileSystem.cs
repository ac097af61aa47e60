using System;
using System.IO;
using Explorer.Model;

namespace Explorer.Engine
{
    /// <summary>
    /// A file system that may hold the files of a path; Reader only passes it on as the container.
    /// </summary>
    public interface IRawFileSystem
    {
    }

    public interface IFileSystem : IRawFileSystem
    {
        void AddRef();

        void Release();

        void Open();

        Entry GetInfo(string entryName);

        Stream OpenFile(string fileName, FileMode mode, FileAccess access, FileShare share);

        Entries CreateList(string folder);

        string GetBaseFileName(string fileName, out IRawFileSystem container);

        void GetContainerInfo(string path, out string container, out string containerPath);
    }
}
