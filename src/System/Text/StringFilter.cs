/*
 * Accepts or rejects strings by lists of wildcard masks compiled to regular expressions. Masks
 * arrive as comma- or semicolon-separated text; a leading minus marks an exclude, and a leading
 * plus or no sign marks an include. Subclasses adjust the behaviour through the virtual
 * normalization hooks and by rerouting where masks are stored.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace System.Text
{
    /// <summary>
    /// 文本过滤器：用于文件夹或文件过滤
    /// </summary>
    public class StringFilter
    {
        #region Wildcard Regex Conversion

        // Converts a wildcard into a regular expression
        public static string WildcardToRegex(string pattern)
        {
            // Only * and ? are wildcards; everything else is escaped and the result is anchored.
            // So *.txt becomes ^.*\.txt$ and must match the whole text, and a?c matches abc but
            // not abbc.
            return "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
        }

        #endregion

        /// <summary>
        /// Keeps each mask's source text next to its compiled regex. Case sensitivity is fixed when
        /// the list is made and applies to every mask added later.
        /// </summary>
        private class MaskList : List<Regex>
        {
            private List<string> _masks = new List<string>();

            public MaskList(bool caseSensitive)
            {
                _caseSensitive = caseSensitive;
            }

            public void Add(string mask)
            {
                _masks.Add(mask);
                RegexOptions options = (RegexOptions.Compiled | RegexOptions.Singleline);
                if (!_caseSensitive)
                    options |= RegexOptions.IgnoreCase;
                Regex newRegex = new Regex(WildcardToRegex(mask), options);
                this.Add(newRegex);
            }

            public string[] Masks { get { return _masks.ToArray(); } }

            private bool _caseSensitive;
        }

        private MaskList _includeMasks;
        private MaskList _excludeMasks;

        private void Initialize(bool caseSensitive)
        {
            _includeMasks = new MaskList(caseSensitive);
            _excludeMasks = new MaskList(caseSensitive);
        }
		
        public StringFilter(bool caseSensitive)
        {
            Initialize(caseSensitive);
        }

        public StringFilter(string masks, bool caseSensitive)
        {
            Initialize(caseSensitive);
            Add(masks);
        }

        protected string[] IncludeMasks { get { return _includeMasks.Masks; } }
        protected string[] ExcludeMasks { get { return _excludeMasks.Masks; } }

        /// <summary>
        /// Items are trimmed, and empty ones, such as those left by a trailing semicolon, are
        /// dropped by Include and Exclude. Example: '*.cs; -*.tmp,+*.txt' includes *.cs and *.txt
        /// and excludes *.tmp.
        /// </summary>
        public void Add(string masks)
        {
            foreach (string maskItem in masks.Replace(";", ",").Split(','))
            {
                string mask = maskItem.Trim();
                if (mask.StartsWith("-"))
                    Exclude(mask.Substring(1));
                else
                if (mask.StartsWith("+"))
                    Include(mask.Substring(1));
                else
                    Include(mask);
            }
        }

        /// <summary>
        /// Hooks for subclasses: NormalizedMask may change a mask or empty it, and an empty result
        /// is ignored; NormalizedText changes what Accepts matches against.
        /// </summary>
        protected virtual string NormalizedMask(string mask)
        {
            return mask;
        }

        protected virtual string NormalizedText(string text)
        {
            return text;
        }

        protected virtual void AddIncludeMask(string mask)
        {
            _includeMasks.Add(mask);
        }

        protected virtual void AddExcludeMask(string mask)
        {
            _excludeMasks.Add(mask);
        }

        public void Include(string mask)
        {
            mask = NormalizedMask(mask);
            if (!string.IsNullOrEmpty(mask))
                AddIncludeMask(mask);
        }

        public void Exclude(string mask)
        { 
            mask = NormalizedMask(mask);
            if (!string.IsNullOrEmpty(mask))
                AddExcludeMask(mask);
        }

        private static bool Match(string text, MaskList masks)
        {
            foreach (Regex n in masks)
            {
                if (n.IsMatch(text))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Excludes win over includes. With no include masks, everything not excluded is accepted,
        /// so a filter with no masks accepts all text.
        /// </summary>
        public virtual bool Accepts(string text)
        {
            text = NormalizedText(text);
                
            if (Match(text, _excludeMasks))
                return false;
            if (_includeMasks.Count == 0)
                return true;
            return Match(text, _includeMasks);
        }

        /// <summary>
        /// Reports that all text is accepted only when no masks of either kind were added;
        /// PlainFileFilter widens this.
        /// </summary>
        public virtual bool AcceptsAll()
        {
            return (_excludeMasks.Count == 0) && (_includeMasks.Count == 0);
        }        
    }
}
