/*
 * Case-insensitive wildcard filters for paths. PlainFileFilter matches masks against the file name
 * alone and PlainFolderFilter against the whole text. FileFilter routes each mask by whether it
 * holds a colon or a separator, and accepts text only when both of its inner filters do.
 */
using System;
using System.Text;

namespace System.IO
{
    public class PlainFileFilter : StringFilter
    {
        public PlainFileFilter() : base(false) { }

        public PlainFileFilter(string masks) : base(masks, false) { }

        /// <summary>
        /// Only the last path part is matched, and a name without an extension gets a trailing dot
        /// so that the mask *. can select extensionless files: C:\src\Makefile becomes Makefile.,
        /// while a.txt stays a.txt.
        /// </summary>
        protected override string NormalizedText(string text)
        {
            string s = Path.GetFileName(text);
            if (String.IsNullOrEmpty(Path.GetExtension(s)))
                return s + ".";
            else
                return s;
        }

        /// <summary>
        /// Besides the base case of no masks, a filter with no excludes accepts everything when any
        /// include is * or *.*; the latter counts because every normalized name contains a dot and
        /// so matches it.
        /// </summary>
        public override bool AcceptsAll()
        {
            if (base.AcceptsAll())
                return true;

            if (ExcludeMasks.Length > 0)
                return false;

            foreach (string n in IncludeMasks)
            {
                if (n == "*")
                    return true;
                if (n == "*.*")
                    return true;
            }

            return false;
        }
    }

    public class PlainFolderFilter : PlainFileFilter
    {
        public PlainFolderFilter() { }

        public PlainFolderFilter(string masks) : base(masks) { }

        protected override string NormalizedText(string text)
        {
            return text;
        }
    }

    public class FileFilter : StringFilter
    {
        private PlainFileFilter _fileFilter = new PlainFileFilter();
        private PlainFolderFilter _folderFilter = new PlainFolderFilter();

        public FileFilter() : base(false) { }

        public FileFilter(string masks) : base(false)
        {
            Add(masks);
        }

        private bool IsFolderMask(string mask)
        {
            return mask.IndexOfAny( new char[] { ':', '\\', '/' }) >= 0;
        }

        protected override void AddIncludeMask(string mask)
        {
            if (IsFolderMask(mask))
                _folderFilter.Include(mask);
            else
                _fileFilter.Include(mask);
        }

        protected override void AddExcludeMask(string mask)
        {
            if (IsFolderMask(mask))
                _folderFilter.Exclude(mask);
            else
                _fileFilter.Exclude(mask);
        }

        /// <summary>
        /// Example with the masks *.cs;-*\obj\*: src\obj\a.cs is rejected by the folder filter's
        /// exclude, src\a.cs passes both filters, and src\a.txt fails the file filter's include.
        /// </summary>
        public override bool Accepts(string text)
        {
            return _folderFilter.Accepts(text) && _fileFilter.Accepts(text);
        }

        public override bool AcceptsAll()
        {
            return _folderFilter.AcceptsAll() && _fileFilter.AcceptsAll();
        }
    }
}
