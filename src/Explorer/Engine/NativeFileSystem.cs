/*
 * Serves the file system interface straight from the local disk. Listings and entry info come from
 * NativeUtils, and the other operations call System.IO directly. GetBaseFileName always reports no
 * container, which Reader.IsFileNative takes to mean a native file.
 */
using System;
using System.IO;
using Explorer.Model;

namespace Explorer.Engine
{
    public class NativeFileSystem : FileSystemBase
    {
        public override void Open()
        {
            // Nothing to do.
        }

        public override Entries CreateList(string folder)
        {
            return NativeUtils.CreateList(folder);
        }

        /// <summary>
        /// Any exception from the lookup, such as a malformed path or denied access, becomes null,
        /// which callers read as not found.
        /// </summary>
        public override Entry GetInfo(string entryName)
        {
            try
            {
                return NativeUtils.GetInfo(entryName);
            }
            catch (Exception)
            {
            }
            return null;
        }

        public override void CreateDirectory(string folderName)
        {
            Directory.CreateDirectory(folderName);
        }

        public override void DeleteFile(string fileName)
        {
            File.Delete(fileName);
        }

        public override void DeleteDirectory(string folderName)
        {
            Directory.Delete(folderName);
        }

        public override Stream OpenFile(string fileName, FileMode mode, FileAccess access, FileShare share)
        {
            return File.Open(fileName, mode, access, share);
        }

        public override string GetBaseFileName(string fileName, out IRawFileSystem container)
        {
            container = null;
            return fileName;
        }
    }
}
