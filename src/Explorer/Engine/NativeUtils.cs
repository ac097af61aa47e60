/*
 * Builds Entry objects from the local disk. An empty folder lists the drives. Any other folder
 * lists an up-folder entry first, then subfolders, then files. GetInfo checks for a file before a
 * directory, and fills Path with the containing folder in backslash form.
 */
using System;
using System.IO;
using Explorer.Model;

namespace Explorer.Engine
{
    public class NativeUtils
    {
        /// <summary>
        /// Each drive becomes a folder entry named by its root, with Path left empty.
        /// </summary>
        public static Entries CreateList()
        {
            Entries entries = new Entries();
            foreach (DriveInfo di in DriveInfo.GetDrives())
            {
                Entry entry = new Entry();
                try
                {
                    entry.Kind = EntryKind.Folder;
                    entry.Name = di.Name;
                    entries.Add(entry);
                }
                catch (Exception)
                {
                }
            }
            return entries;
        }

        public static Entry GetInfo(string entryName)
        {
            if (String.IsNullOrEmpty(entryName))
                return null;
            if (File.Exists(entryName))
                return GetInfo(new FileInfo(entryName));
            if (Directory.Exists(entryName))
                return GetInfo(new DirectoryInfo(entryName));
            return null;
        }

        private static string GetPath(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
                return "";
            // Mono's full names use "/"; under MONO_IOMAP=all the "\" paths made here still open.
            fullName = fullName.Replace(Path.DirectorySeparatorChar, '\\');
            // A drive root has no parent, so its Path stays empty.
            if (fullName.EndsWith(@":\"))
                return "";
            // Dropping the trailing backslash makes the last separator the one before the entry's
            // own name.
            if (fullName.EndsWith(@"\"))
                fullName = fullName.Substring(0, fullName.Length - 1);
            int i = fullName.LastIndexOf(@"\");
            if (i < 0)
                return "";
            return fullName.Substring(0, i + 1);
        }

        public static Entry GetInfo(FileInfo info)
        {
            return new Entry
            {
                Kind = EntryKind.File,
                Name = info.Name,
                Size = info.Length,
                LastWriteTime = info.LastWriteTime,
                Path = GetPath(info.FullName),
                Attributes = info.Attributes
            };
        }

        public static Entry GetInfo(DirectoryInfo info)
        {
            return new Entry
            {
                Kind = EntryKind.Folder,
                Name = info.Name,
                LastWriteTime = info.LastWriteTime,
                Path = GetPath(info.FullName),
                Attributes = info.Attributes
            };
        }

        public static Entries CreateList(string folder)
        {
            if (string.IsNullOrEmpty(folder))
                return CreateList();
            // Ensures a trailing backslash (a trailing "/", as in Mono's root, stays) so the
            // up-folder's Path and DirectoryInfo both see the folder itself.
            if (!folder.EndsWith(@"\") && !folder.EndsWith("/"))
                folder = folder + @"\";
            Entries entries = new Entries();

            // Up folder.
            Entry upFolder = new Entry();
            // The up-folder has no Name, and its Path is the listed folder itself. It is added
            // first, so it gets Index 0 and the list is never empty.
            upFolder.Kind = EntryKind.UpFolder;
            upFolder.Path = folder;
            entries.Add(upFolder);

            // If enumeration fails part way, the entries gathered so far are returned.
            try
            {
                DirectoryInfo di = new DirectoryInfo(folder);

                // Folders.
                foreach (DirectoryInfo subdir in di.GetDirectories())
                    entries.Add(GetInfo(subdir));

                // Files.
                foreach (FileInfo file in di.GetFiles())
                    entries.Add(GetInfo(file));

            }
            catch (Exception)
            {
                // Eat any exceptions and return whatever we have.
            }
            return entries;
        }
    }
}
