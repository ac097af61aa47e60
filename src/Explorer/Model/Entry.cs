/*
 * Describes one listing item, which can be a file, a folder or an up-folder, and keeps its folder
 * Path ending in a backslash. Entries is a list that stamps each item with its position and
 * disposes all of them together.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Explorer.Model
{
    public class Entry : IDisposable
    {
        public string Name;
        public long Size;

        public DateTime LastWriteTime;

        public EntryKind Kind;

        private string _path;
        public int Index;

        public Entry()
        {
            Name = "";
            _path = "";
        }

        public FileAttributes Attributes;

        public object InternalHandle;

        public void Dispose()
        {
            InternalHandle = null;
        }

        /// <summary>
        /// Путь с "\" на конце.
        /// </summary>
        public string Path
        {
            get { return _path; }
            // "C:\dir" is stored as "C:\dir\", and null or empty is stored as "".
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    _path = "";
                    return;
                }
                if (!value.EndsWith("\\"))
                    _path = value + "\\";
                else
                    _path = value;
            }
        }

        public string FullName
        {
            get { return Path + Name; }
            // Splits through Tools.Split, so "C:\dir\a.txt" sets Path to "C:\dir\" and Name to
            // "a.txt".
            set
            {
                string path;
                string name;
                Tools.Split(value, out path, out name);
                Path = path;
                Name = name;
            }
        }
    }

    public class Entries : List<Entry>, IDisposable
    {
        /// <summary>
        /// Stamps Index with the position at add time. This hides List.Add rather than overriding
        /// it, so items added through a List&lt;Entry&gt; reference, Insert or AddRange keep their
        /// old Index.
        /// </summary>
        public void Add(Entry item)
        {
            item.Index = Count;
            base.Add(item);
        }

        /// <summary>
        /// Disposing only clears each item's InternalHandle, and then the list is emptied.
        /// </summary>
        public void Dispose()
        {
            foreach (Entry entry in this)
                entry.Dispose();
            this.Clear();
        }
    }
}
