/*
 * Keeps a tree of names addressed by separator-delimited paths, where names match without regard
 * to case. Add splits a path at its last separator and creates any missing ancestors by recursing
 * on the folder part. It then creates the leaf under its parent and takes an Id from CreateId,
 * which climbs the Parent chain to the root. Find resolves paths the same way but never creates
 * nodes, and returns null as soon as a level is missing. Children sit in a sorted dictionary keyed
 * by the upper-cased name, while each node keeps its Name as given, which GetNames yields in key
 * order.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Explorer.Engine
{
    public class NameTree
    {
        public char PathSeparator = '/';

        private Names _items; // Folders followed by file names.
        private string _name;

        public int Id;
        private NameTree Parent;

        /// <summary>
        /// Creates the dictionary on first use; Find and SimpleFind read _items directly so that a
        /// lookup on a childless node allocates nothing.
        /// </summary>
        private Names Items
        {
            get
            {
                if (_items == null)
                    _items = new Names();
                return _items;
            }
        }

        protected void Initialize()
        {
            if (_items == null)
                _items = new Names();
        }

        public string Name
        {
            get { return _name; }
            protected set { _name = value; }
        }

        /// <summary>
        /// Splits at the last separator: "a/b/c" gives folder "a/b" and entry "c", "c" gives folder
        /// "" and entry "c", and "a/" gives folder "a" and entry "".
        /// </summary>
        private void Split(string fullName, out string folderName, out string entryName)
        {
            if (String.IsNullOrEmpty(fullName))
            {
                folderName = "";
                entryName = "";
                return;
            }
            int i = fullName.LastIndexOf(PathSeparator);
            if (i < 0)
            {
                folderName = "";
                entryName = fullName;
            }
            else
            {
                folderName = fullName.Substring(0, i);
                entryName = fullName.Substring(i + 1);
            }
        }

        /// <summary>
        /// Upper-casing with the current culture makes "readme" and "README" the same key, so they
        /// resolve to one child.
        /// </summary>
        private static string Normalized(string name)
        {
            return name.ToUpper();
        }

        /// <summary>
        /// Looks only at direct children. An empty name means the node itself.
        /// </summary>
        protected NameTree SimpleFind(string name)
        {
            if (String.IsNullOrEmpty(name))
                return this;
            if (_items == null)
                return null;
            NameTree value;
            if (_items.TryGetValue(Normalized(name), out value))
                return value;
            return null;
        }

        /// <summary>
        /// Recurses on the folder part. For "a/b/c", Find("a/b") calls Find("a"), which is
        /// this.SimpleFind("a"); then "b" is looked up in that node and "c" in the result. The
        /// _items null check applies only to the node the call starts on.
        /// </summary>
        public NameTree Find(string name)
        {
            if (String.IsNullOrEmpty(name))
                return this;
            if (_items == null)
                return null;
            string folderName;
            string entryName;
            Split(name, out folderName, out entryName);
            NameTree folder;
            if (String.IsNullOrEmpty(folderName))
                folder = this;
            else
                folder = Find(folderName);
            if (folder == null)
                return null;
            return folder.SimpleFind(entryName);
        }

        /// <summary>
        /// Goes through Items, so a childless node gets an empty dictionary here.
        /// </summary>
        public IEnumerable<string> GetNames()
        {
            return new NameEnumerator(Items.GetEnumerator());
        }

        /// <summary>
        /// Acts as its own enumerator, so each object from GetNames gives one pass: the foreach's
        /// Dispose drops the wrapped dictionary enumerator.
        /// </summary>
        private class NameEnumerator : IEnumerable<string>, IEnumerator<string>
        {
            private IEnumerator<KeyValuePair<string, NameTree>> _enumerator;

            public NameEnumerator(IEnumerator<KeyValuePair<string, NameTree>> enumerator)
            {
                _enumerator = enumerator;
                _enumerator.Reset();
            }

            public IEnumerator<string> GetEnumerator()
            {
                return this;
            }
            IEnumerator IEnumerable.GetEnumerator()
            {
                return this;
            }

            public string Current
            {
                // Yields the node's Name in its stored case, not the upper-cased key.
                get { return _enumerator.Current.Value.Name; }
            }
            object IEnumerator.Current
            {
                get { return _enumerator.Current.Value.Name; }
            }

            public void Dispose()
            {
                if (_enumerator != null)
                {
                    _enumerator.Dispose();
                    _enumerator = null;
                }
            }
            public bool MoveNext()
            {
                return _enumerator.MoveNext();
            }
            public void Reset()
            {
                _enumerator.Reset();
            }
        }

        /// <summary>
        /// Joins the names from the root down. A root with a null or empty Name and a child "x"
        /// gives "/x".
        /// </summary>
        public string FullName
        {
            get
            {
                if (Parent == null)
                    return Name;
                else
                    return Parent.FullName + PathSeparator.ToString() + Name;
            }
        }

        /// <summary>
        /// A non-root node asks its parent, so the request reaches the root. A plain NameTree root
        /// answers 0, so ids differ only under a root that overrides this.
        /// </summary>
        protected virtual int CreateId()
        {
            if (Parent == null)
                return 0;
            return Parent.CreateId();
        }

        /// <summary>
        /// Returns the existing node for a name already present, in any case. An empty name returns
        /// this node, and "a/" returns node "a" because its empty leaf resolves to the folder
        /// itself.
        /// </summary>
        public NameTree Add(string name)
        {
            string folderName;
            string entryName;
            Split(name, out folderName, out entryName);
            NameTree folder;
            if (String.IsNullOrEmpty(folderName))
                folder = this;
            else
                folder = Add(folderName);
            NameTree entry = folder.SimpleFind(entryName);
            if (entry == null)
            {
                entry = new NameTree();
                // A new child inherits the folder's separator, so FullName and later Splits below
                // it use the same character.
                entry.PathSeparator = folder.PathSeparator;
                entry.Name = entryName;
                entry.Parent = folder;
                entry.Id = folder.CreateId();
                folder.Items.Add(Normalized(entryName), entry);
                return entry;
            }
            return entry;
        }

        /// <summary>
        /// Ordered by the default string comparer over the upper-cased keys.
        /// </summary>
        private class Names : SortedDictionary<string, NameTree>
        {
            public Names()
            {
            }
        }
    }
}
